/*
 * Reads and writes work items and the tables around them, and turns their rows into cWorkItem
 * objects. Init_ declares the ES_WorkItem main table, its alternate key, and the sub tables and
 * views joined to it. Query methods set filters on these shared table buffers, load rows, build
 * objects with _GetBO, and then fill in links, predecessor dates and to-do users through the
 * _GetBO_* helpers. All methods share the same MainTable and sub-table buffers, so most of them
 * start with ClearValuesAndFilter, and each result must be read before the next query overwrites
 * it. Write paths mix buffered updates with raw SQL whose syntax changes by DBMS type; they cover
 * check-out and check-in, completion, undo, and the sub-item counters of virtual work items.
 * GetSchedule renders a process instance as an XML graph, which can be cut down to the current
 * user's items and the items next to them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CLDBCommon;


namespace CoreRes.Data
{
    /// <summary>
    /// 工作项repository\n
    /// 相应的数据库表\n
    /// 1.ES_WorkItem\n
    /// 2.ES_WiTodo\n
    /// 3.ES_WiTodo_Done\n
    /// 4.ES_WiLink\n
    /// 5.ES_VWiGroup\n
    /// 6.ES_VirtualWi\n
    /// 7.ES_WftNotices\n
    /// 8.ES_v_PrevWiLstComDate\n
    /// 9.ES_v_Wi_todo\n
    /// 10.ES_v_Wi_done\n
    /// 11.ES_v_Wi_open
    /// </summary>
    public class cWorkItemRepo : BOSet
    {
        /// <summary>
        /// Builds the schema when the repository is created, so the table buffers and field
        /// definitions exist before any query, filter or write touches them.
        /// </summary>
        public cWorkItemRepo()
        {
            Init_();
        }

        /// <summary>
        /// Declares the whole schema on the base set. Writable tables are registered with
        /// Enum_SaveAction.add, while the views are registered with Enum_SaveAction.none or the
        /// defaults. The field names declared here are the names every filter, GetFldValue and
        /// SetFldValue call in this class relies on. Renaming a field here means renaming each
        /// string use below.
        /// </summary>
        protected override void Init_()
        {
            // ES_WorkItem is the main table. Most sub tables below are tied to it by AddFk on
            // WiId, TId, RcId or PiId, and a cascade delete action is used only where the child
            // rows belong to one work item. All main fields reuse the same display-name entry.
            SetMainTable("ES_WorkItem");

            // 工作项ID
            AddFldInMain("WiId", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
            // 报工单ID
            AddFldInMain("RcId", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            // 工作任务ID
            AddFldInMain("TId", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 作业ID
            AddFldInMain("PiId", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            // 工作项类型
            AddFldInMain("WiType", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 状态
            AddFldInMain("State", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 创建者ID
            AddFldInMain("CreBy", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 创建者名称
            AddFldInMain("CreByName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            // 创建by代理人id
            AddFldInMain("CreBy_A", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 创建by代理人名称
            AddFldInMain("CreByName_A", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            // 创建时间
            AddFldInMain("CreDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 要求完成时间
            AddFldInMain("DlDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 描述
            AddFldInMain("WiDesc", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            // 完成者ID
            AddFldInMain("ComBy", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 完成名称
            AddFldInMain("ComByName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            // 完成by代理人id
            AddFldInMain("ComBy_A", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 完成by代理人名称
            AddFldInMain("ComByName_A", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            // 完成时间
            AddFldInMain("ComDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // open-by用户id
            AddFldInMain("CheckoutBy", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // open-by用户名称
            AddFldInMain("CheckoutByName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            // chekout by的session
            AddFldInMain("CheckoutBySesId", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            // 状态1（0:正常, 1:暂存 2:退回发起人手工编辑, 3代办任务消失 ）
            AddFldInMain("State1", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 退回人ID
            AddFldInMain("RtnBy", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 退回人姓名
            AddFldInMain("RtnByName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            // 退回时间
            AddFldInMain("RtnTime", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 提醒时间
            AddFldInMain("RmdTime", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 是否为作业的第一个任务
            AddFldInMain("IsFirst", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 临时字段
            AddFldInMain("Temp1", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 是否自动完成
            AddFldInMain("AutoCommit", ESDataTypes.ES_Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // 任务提醒文本
            AddFldInMain("RemindText", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // 添之前要判断此唯一键是否存在
            MainTable.AddAk("WiType,State,TId,WiId,RcId", 0);

            // 待办人表
            AddSubTable("ES_WiTodo", "","","",false,Enum_SaveAction.add,Enum_RelaType.One2Many);
            // 工作项ID
            AddFldInSub("ES_WiTodo", "WiId", ESDataTypes.ES_Text, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 用户ID
            AddFldInSub("ES_WiTodo", "UserId", ESDataTypes.ES_Long, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 阅读标志（0:未读，1:已读）
            AddFldInSub("ES_WiTodo", "HaveRead", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_WiTodo", "WiId", "WiId", Enum_DelAction.cascade);

            // 待办人完成表
            AddSubTable("ES_WiTodo_Done");
            // 工作项ID
            AddFldInSub("ES_WiTodo_Done", "WiId", ESDataTypes.ES_Text, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 用户ID
            AddFldInSub("ES_WiTodo_Done", "UserId", ESDataTypes.ES_Long, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_WiTodo_Done", "WiId", "WiId", Enum_DelAction.cascade);

            // 工作项连接表
            AddSubTable("ES_WiLink", "","","",false,Enum_SaveAction.add,Enum_RelaType.One2Many);
            // 上步工作项ID
            AddFldInSub("ES_WiLink", "PrevWiId", ESDataTypes.ES_Text, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作项ID
            AddFldInSub("ES_WiLink", "WiId", ESDataTypes.ES_Text, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_WiLink", "WiId", "WiId", Enum_DelAction.cascade);
            // The second foreign key also ties PrevWiId to the main WiId. Deleting a work item
            // therefore cascades to its link rows whether it is the later item or the predecessor,
            // and leaves no dangling edge on either side.
            AddFk("ES_WiLink", "WiId", "PrevWiId", Enum_DelAction.cascade);

            // 虚拟工作项
            AddSubTable("ES_VirtualWi", "ES_v_VirtualWi","","",false,Enum_SaveAction.add,Enum_RelaType.One2One);
            // 工作项ID
            AddFldInSub("ES_VirtualWi", "WiId", ESDataTypes.ES_Text, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作项类型
            AddFldInSub("ES_VirtualWi", "WiType", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 下级工作项数目
            AddFldInSub("ES_VirtualWi", "SubWiNum", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 下级工作项完成数目
            AddFldInSub("ES_VirtualWi", "SubWiComp", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作项状态
            AddFldInSub("ES_VirtualWi", "State", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作项任务ID
            AddFldInSub("ES_VirtualWi", "TId", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_VirtualWi", "WiId", "WiId", Enum_DelAction.cascade);
            
            // 虚拟工作项分组
            AddSubTable("ES_VWiGroup", "ES_v_VWiGroup","","",false,Enum_SaveAction.add,Enum_RelaType.One2Many);
            // 下级工作项ID
            AddFldInSub("ES_VWiGroup", "SubWiId", ESDataTypes.ES_Text, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作项ID
            AddFldInSub("ES_VWiGroup", "WiId", ESDataTypes.ES_Text, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作项任务ID
            AddFldInSub("ES_VWiGroup", "TId", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            // 下级工作项状态
            AddFldInSub("ES_VWiGroup", "SubState", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_VWiGroup", "WiId", "WiId", Enum_DelAction.cascade);
            // As with ES_WiLink, the group row is keyed from both ends. Removing either the
            // virtual item or one of its sub items removes the group row through the cascade.
            AddFk("ES_VWiGroup", "WiId", "SubWiId", Enum_DelAction.cascade);

            // 工作项任务
            AddSubTable("ES_WfTask");
            // 工作任务ID
            AddFldInSub("ES_WfTask", "TId", ESDataTypes.ES_Long, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 报工规则ID
            AddFldInSub("ES_WfTask", "RtId", ESDataTypes.ES_Text, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 流程ID
            AddFldInSub("ES_WfTask", "PId", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 任务类型
            AddFldInSub("ES_WfTask", "TType", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 任务名称
            AddFldInSub("ES_WfTask", "TName", ESDataTypes.ES_Text, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 任务说明
            AddFldInSub("ES_WfTask", "TDesc", ESDataTypes.ES_Text, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 会签标志
            AddFldInSub("ES_WfTask", "Flag", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 是否只读
            AddFldInSub("ES_WfTask", "IfReadOnly", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 允许退回
            AddFldInSub("ES_WfTask", "CanReturn", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 任务处理完成提醒
            AddFldInSub("ES_WfTask", "SavePrompt", ESDataTypes.ES_Text, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 删除权限
            AddFldInSub("ES_WfTask", "DelFlag", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 提交后退出表单
            AddFldInSub("ES_WfTask", "LogoutAfterCommit", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 保存返回表数据
            AddFldInSub("ES_WfTask", "SaveRetData", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 保存或提交后回到第一个待办任务
            AddFldInSub("ES_WfTask", "BackData", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_WfTask", "TId", "TId", Enum_DelAction.none);

            // 工作项任务通知类型
            AddSubTable("ES_WftNotices");
            // 工作项任务TId
            AddFldInSub("ES_WftNotices", "TId", ESDataTypes.ES_Long, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 通知类型
            AddFldInSub("ES_WftNotices", "NoticeType", ESDataTypes.ES_Long, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_WftNotices", "TId", "TId", Enum_DelAction.none);

            // 某工作项的的上级工作项最后一个工作项的完成时间
            AddSubTable("ES_v_PrevWiLstComDate");
            // 工作项ID
            AddFldInSub("ES_v_PrevWiLstComDate", "WiId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 最后一条上级工作项完成时间
            AddFldInSub("ES_v_PrevWiLstComDate", "PrevLstComDate", ESDataTypes.ES_DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_v_PrevWiLstComDate", "WiId", "WiId", Enum_DelAction.none);

            // 每个工作项的待办人
            AddSubTable("ES_v_Witodo","","","",false,Enum_SaveAction.none,Enum_RelaType.One2Many,"","OrdNum");
            // 工作项ID
            AddFldInSub("ES_v_Witodo", "WiId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 待办用户ID
            AddFldInSub("ES_v_Witodo", "UserId", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 待办用户名称
            AddFldInSub("ES_v_Witodo", "UserName", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 用户状态（0：启用, 1:禁用, 2:临时删除）
            AddFldInSub("ES_v_Witodo", "AccState", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 邮箱
            AddFldInSub("ES_v_Witodo", "Email", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 排序序号
            AddFldInSub("ES_v_Witodo", "OrdNum", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_v_Witodo", "WiId", "WiId", Enum_DelAction.none);
            
            // 工作项里程碑
            AddSubTable("ES_v_WiLinkRc");
            // 作业ID
            AddFldInSub("ES_v_WiLinkRc", "PiId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 起点工作项ID
            AddFldInSub("ES_v_WiLinkRc", "FromRcId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 终点工作项ID
            AddFldInSub("ES_v_WiLinkRc", "ToRcId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // 报工单
            AddSubTable("ES_RepCase");
            // 报工单ID
            AddFldInSub("ES_RepCase", "RcId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 报工规则ID
            AddFldInSub("ES_RepCase", "RtId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_RepCase", "RcId", "RcId", Enum_DelAction.none);

            // ES_CasePrtLog
            AddFk("ES_CasePrtLog", "WiId", "WiId", Enum_DelAction.cascade);

            // ES_WfCase
            AddSubTable("ES_WfCase");
            // 作业ID
            AddFldInSub("ES_WfCase", "PiId", ESDataTypes.ES_Text, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 作业发起人
            AddFldInSub("ES_WfCase", "PId", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 添加外键
            AddFk("ES_WfCase", "PiId", "PiId", Enum_DelAction.none);
        }

        /// <summary>
        /// Adds the to-do, done and opened list views that only GetList reads, and GetList calls
        /// this method at the start of every request. Columns with a display name can be chosen by
        /// the caller's column XML. Columns whose names start with an underscore are always added
        /// to the select list by _GetSelectFlds. The JoinTrans calls at the end enroll the three
        /// view tables in this repository's transaction.
        /// </summary>
        private void _Init_root()
        {
            // 待办项
            AddSubTable("ES_v_Wi_todo");
            // 任务名称
            AddFldInSub("ES_v_Wi_todo", "TName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_TNAME), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 创建人姓名
            AddFldInSub("ES_v_Wi_todo", "CreByName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_CREBYNAME), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 创建时间
            AddFldInSub("ES_v_Wi_todo", "CreDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ColName_CREDATE), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 描述
            AddFldInSub("ES_v_Wi_todo", "WiDesc", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_RCDESC), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 要求完成时间
            AddFldInSub("ES_v_Wi_todo", "DlDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ColName_DLDATE), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 待办人ID
            AddFldInSub("ES_v_Wi_todo", "TodoUserId", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // 报工单单号
            AddFldInSub("ES_v_Wi_todo", "_rcId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作项ID
            AddFldInSub("ES_v_Wi_todo", "_wiId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 状态1（0:正常, 1:暂存 2:退回发起人手工编辑, 3代办任务消失 ）
            AddFldInSub("ES_v_Wi_todo", "_state1", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 要求完成时间
            AddFldInSub("ES_v_Wi_todo", "_dlDate", ESDataTypes.ES_DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 第一个
            AddFldInSub("ES_v_Wi_todo", "_First", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 缺省是否允许删除完成人
            AddFldInSub("ES_v_Wi_todo", "_lockState", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 完成的报工单删除控制
            AddFldInSub("ES_v_Wi_todo", "_lockDeleteState", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 是否允许替代完成
            AddFldInSub("ES_v_Wi_todo", "_lstFiller", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 删除权限
            AddFldInSub("ES_v_Wi_todo", "_del", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 办理过程是否允许查看
            AddFldInSub("ES_v_Wi_todo", "_canWatchWfProc", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 是否已读
            AddFldInSub("ES_v_Wi_todo", "_read", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作任务
            AddFldInSub("ES_v_Wi_todo", "_tId", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 退回
            AddFldInSub("ES_v_Wi_todo", "_canReturn", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 保存返回表数据
            AddFldInSub("ES_v_Wi_todo", "_saveRetData", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 待办人是否可删除
            AddFldInSub("ES_v_Wi_todo", "_todoUserCanDel", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // 办理过项
            AddSubTable("ES_v_Wi_done");
            // 任务名称
            AddFldInSub("ES_v_Wi_done", "TName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_TNAME), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 创建人姓名
            AddFldInSub("ES_v_Wi_done", "CreByName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_CREBYNAME), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 创建时间
            AddFldInSub("ES_v_Wi_done", "CreDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ColName_CREDATE), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 描述
            AddFldInSub("ES_v_Wi_done", "WiDesc", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_RCDESC), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 要求完成时间
            AddFldInSub("ES_v_Wi_done", "DlDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ColName_DLDATE), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 完成时间
            AddFldInSub("ES_v_Wi_done", "ComDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ColName_COMDATE), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 代理人姓名
            AddFldInSub("ES_v_Wi_done", "ComByName_A", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_REPLACERNAME_LSTFILL), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 完成者id
            AddFldInSub("ES_v_Wi_done", "ComBy", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // 报工单单号
            AddFldInSub("ES_v_Wi_done", "_rcId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作项ID
            AddFldInSub("ES_v_Wi_done", "_wiId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 状态1（0:正常, 1:暂存 2:退回发起人手工编辑, 3代办任务消失 ）
            AddFldInSub("ES_v_Wi_done", "_state1", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 要求完成时间
            AddFldInSub("ES_v_Wi_done", "_dlDate", ESDataTypes.ES_DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 第一个
            AddFldInSub("ES_v_Wi_done", "_First", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 缺省是否允许删除完成人
            AddFldInSub("ES_v_Wi_done", "_lockState", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 完成的报工单删除控制
            AddFldInSub("ES_v_Wi_done", "_lockDeleteState", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 是否允许替代完成
            AddFldInSub("ES_v_Wi_done", "_lstFiller", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 删除权限
            AddFldInSub("ES_v_Wi_done", "_del", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 办理过程是否允许查看
            AddFldInSub("ES_v_Wi_done", "_canWatchWfProc", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // open-by 表单
            AddSubTable("ES_v_Wi_open");
            // 任务名称
            AddFldInSub("ES_v_Wi_open", "TName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_TNAME), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 创建人姓名
            AddFldInSub("ES_v_Wi_open", "CreByName", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_CREBYNAME), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 创建时间
            AddFldInSub("ES_v_Wi_open", "CreDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ColName_CREDATE), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 描述
            AddFldInSub("ES_v_Wi_open", "WiDesc", ESDataTypes.ES_Text, GetDisplayName(Enum_DispName.ColName_RCDESC), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 要求完成时间
            AddFldInSub("ES_v_Wi_open", "DlDate", ESDataTypes.ES_DateTime, GetDisplayName(Enum_DispName.ColName_DLDATE), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 打开人
            AddFldInSub("ES_v_Wi_open", "CheckoutBy", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // 报工单单号
            AddFldInSub("ES_v_Wi_open", "_rcId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 工作项ID
            AddFldInSub("ES_v_Wi_open", "_wiId", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 状态1（0:正常, 1:暂存 2:退回发起人手工编辑, 3代办任务消失 ）
            AddFldInSub("ES_v_Wi_open", "_state1", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 要求完成时间
            AddFldInSub("ES_v_Wi_open", "_dlDate", ESDataTypes.ES_DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 第一个
            AddFldInSub("ES_v_Wi_open", "_First", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 缺省是否允许删除完成人
            AddFldInSub("ES_v_Wi_open", "_lockState", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 完成的报工单删除控制
            AddFldInSub("ES_v_Wi_open", "_lockDeleteState", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 是否允许替代完成
            AddFldInSub("ES_v_Wi_open", "_lstFiller", ESDataTypes.ES_Text, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 删除权限
            AddFldInSub("ES_v_Wi_open", "_del", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // 办理过程是否允许查看
            AddFldInSub("ES_v_Wi_open", "_canWatchWfProc", ESDataTypes.ES_Long, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            ((BaseDBOperator)SubTable("ES_v_Wi_todo")).JoinTrans((BaseDBOperator)this);
            ((BaseDBOperator)SubTable("ES_v_Wi_done")).JoinTrans((BaseDBOperator)this);
            ((BaseDBOperator)SubTable("ES_v_Wi_open")).JoinTrans((BaseDBOperator)this);
        }

        /// <summary>
        /// Turns one loaded MainTable row into a cWorkItem. Only the main fields that were included
        /// in the last query's field list carry data. Task attributes are taken from the ES_WfTask
        /// sub table, so that table must have been loaded in the same call for RtId, TName and the
        /// task flags to be set.
        /// </summary>
        private cWorkItem _GetBO(int index = 0)
        {
            var x = new cWorkItem();
            // Marks the object as already stored, unlike objects built by callers and passed to
            // Add_.
            x.ExistsInDB = true;
            x.WiId = MainTable.GetFldValue<string>("WiId", index);
            x.RcId = MainTable.GetFldValue<string>("RcId", index);
            x.TId = MainTable.GetFldValue<int>("TId", index);
            x.PiId = MainTable.GetFldValue<string>("PiId", index);
            // The integer columns are cast directly to their enums. A stored value the enum does
            // not define is kept as a raw number rather than rejected.
            x.WiType = (CESEnum_wiType)MainTable.GetFldValue<int>("WiType", index);
            x.State = (CESEnum_wiState)MainTable.GetFldValue<int>("State", index);
            x.CreBy = MainTable.GetFldValue<int>("CreBy", index);
            x.CreByName = MainTable.GetFldValue<string>("CreByName", index);
            x.CreBy_A = MainTable.GetFldValue<int>("CreBy_A", index);
            x.CreByName_A = MainTable.GetFldValue<string>("CreByName_A", index);

            x.CreDate = MainTable.GetFldValue<DateTime>("CreDate", index);
            x.DlDate = MainTable.GetFldValue<DateTime>("DlDate", index);
            x.Desc = MainTable.GetFldValue<string>("WiDesc", index);
            x.ComBy = MainTable.GetFldValue<int>("ComBy", index);
            x.ComByName = MainTable.GetFldValue<string>("ComByName", index);
            x.ComBy_A = MainTable.GetFldValue<int>("ComBy_A", index);
            x.ComByName_A = MainTable.GetFldValue<string>("ComByName_A", index);

            x.ComDate = MainTable.GetFldValue<DateTime>("ComDate", index);
            x.CheckOutBy = MainTable.GetFldValue<int>("CheckoutBy", index);
            x.CheckOutByName = MainTable.GetFldValue<string>("CheckoutByName", index);
            x.State1 = (CESEnum_wiState1)MainTable.GetFldValue<int>("State1", index);
            x.RtnBy = MainTable.GetFldValue<int>("RtnBy", index);
            x.RtnByName = MainTable.GetFldValue<string>("RtnByName", index);
            x.RtnTime = MainTable.GetFldValue<DateTime>("RtnTime", index);
            x.RmdTime = MainTable.GetFldValue<DateTime>("RmdTime", index);
            x.First = MainTable.GetFldValue<int>("IsFirst", index);
            x.RemindText = MainTable.GetFldValue<string>("RemindText", index);

            x.AutoCommitType = (Enum_AutoCommitType)MainTable.GetFldValue<int>("AutoCommit", index);
            // selfRelated first becomes true when the current login completed the item.
            // _GetBO_Todo can later set it for listed to-do users, and GetSchedule uses it to
            // decide which nodes to show.
            if (x.ComBy == this.m_oConnState.loginInfo.userId)
                x.selfRelated = true;

            BOTable table = null;
            // Scans the whole loaded task table for the item's TId instead of doing a keyed
            // lookup. If no row matches, the task fields keep their defaults, and if several rows
            // match, the last one wins.
            table = SubTable("ES_WfTask");
            for (int i = 0; i < table.RecordNum; i++)
            {
                if (table.GetFldValue<int>("TId", i) == x.TId)
                {
                    x.RtId = table.GetFldValue<string>("RtId", i);
                    x.TName = table.GetFldValue<string>("TName", i);
                    x.WftFlag = (CESEnum_wftaskCoManner)table.GetFldValue<int>("Flag", i);
                    // Flags stored as integers become booleans by the rule zero means false and
                    // anything else means true. The same rule applies to LogoutAfterCommit,
                    // SaveRetData and BackData.
                    x.IfReadOnly = (table.GetFldValue<int>("IfReadOnly", i) == 0 ? false : true);
                    x.LogoutAfterCommit = (table.GetFldValue<int>("LogoutAfterCommit", i) == 0 ? false : true);
                    x.SaveRetData = (table.GetFldValue<int>("SaveRetData", i) == 0 ? false : true);
                    x.ReturnType = (CESEnum_wfTaskReturnType)table.GetFldValue<int>("CanReturn", i);
                    x.SavePrompt = table.GetFldValue<string>("SavePrompt", i);
                    x.BackData= (table.GetFldValue<int>("BackData", i) == 0 ? false : true);
                }
            }
            return x;
        }

        /// <summary>
        /// Fills the NextWiIds and PrevWiIds strings from the loaded ES_WiLink rows. An edge is
        /// recorded only when both ends are in the collection. For example, the row PrevWiId=A,
        /// WiId=B appends B to A.NextWiIds and A to B.PrevWiIds, while an edge to an item outside
        /// the set is dropped.
        /// </summary>
        private void _GetBO_WftLink(ref cWorkItems wis)
        {
            BOTable wiLinkTable = null;
            wiLinkTable = SubTable("ES_WiLink");
            cWorkItem w = null;
            string wiId = "", prevWiId = "";
            for (int j = 0; j < wiLinkTable.RecordNum; j++)
            {
                prevWiId = wiLinkTable.GetFldValue<string>("PrevWiId", j);
                wiId = wiLinkTable.GetFldValue<string>("WiId", j);
                // Both ends must be present because wis.Item would otherwise be asked for a key it
                // does not hold. Items outside the set simply do not show that neighbour.
                if (wis.ContainsKey(prevWiId) && wis.ContainsKey(wiId))
                {
                    w = wis.Item(prevWiId);
                    Pubfunc.f_appItemToList(wiId, ref w.NextWiIds, ",");
                    w = wis.Item(wiId);
                    Pubfunc.f_appItemToList(prevWiId, ref w.PrevWiIds, ",");
                }
            }
        }

        /// <summary>
        /// Copies the predecessor's last completion date from the ES_v_PrevWiLstComDate view onto
        /// each matching item. View rows for items outside the collection are ignored.
        /// </summary>
        private void _GetBO_PrevLstComDate(ref cWorkItems wis)
        {
            BOTable pLstDtTable = null;
            pLstDtTable = SubTable("ES_v_PrevWiLstComDate");
            string wiId;
            for (int j = 0; j < pLstDtTable.RecordNum; j++)
            {
                wiId = pLstDtTable.GetFldValue<string>("WiId", j);
                if (wis.ContainsKey(wiId))
                    wis.Item(wiId).PrevLstComDate = pLstDtTable.GetFldValue<DateTime>("PrevLstComDate", j);
            }
        }

        /// <summary>
        /// Builds the to-do user name list and mail list for each item from the ES_v_Witodo view.
        /// It also sets selfRelated when the current login is among the listed users. The view must
        /// be in the field set of the preceding GetList for RecordNum to be non-zero.
        /// </summary>
        private void _GetBO_Todo(ref cWorkItems wis)
        {
            string todoUserName = "";
            string wiId = "";

            cWorkItem w = null;
            BOTable todoTable = null;

            todoTable = SubTable("ES_v_Witodo");
            for (int j = 0; j < todoTable.RecordNum; j++)
            {
                wiId = todoTable.GetFldText("WiId", j);
                if (wis.ContainsKey(wiId))
                {
                    todoUserName = todoTable.GetFldText("UserName", j);
                    w = wis.Item(wiId);
                    // By operator precedence this reads as (state is neither Wait nor Open) OR
                    // (account not deleted). A user whose account state is deleted is still listed
                    // on items that are completed or in other states, but left out of waiting or
                    // opened items.
                    if (w.State != CESEnum_wiState.wiState_Wait && w.State != CESEnum_wiState.wiState_Open ||
                        todoTable.GetFldValue<int>("AccState", j) != (int)CESEnum_UserState.UserState_Deleted)
                    {
                        Pubfunc.f_appItemToList(todoUserName, ref w.TodoUsers, ",");
                        Pubfunc.f_appItemToList(todoTable.GetFldText("Email", j), ref w.MailTo, ",");
                        if (todoTable.GetFldValue<int>("UserId", j) == m_oConnState.loginInfo.userId)
                            w.selfRelated = true;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a new work item into buffer row index, together with its link, to-do,
        /// virtual-item and group rows appended after the rows already in each sub table. Add_ then
        /// saves everything in one call. The method changes x.Desc in place when it truncates it.
        /// </summary>
        private void _SetBO_NewWi(cWorkItem x, int index = 0)
        {
            // The WiId overload passes the id twice, which differs from the normal-state overload
            // used for the other fields. The other fields are all written with
            // Enum_FldValueState.normal.
            MainTable.SetFldValue("WiId", x.WiId, x.WiId, index);
            MainTable.SetFldValue("RcId", x.RcId, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("TId", x.TId, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("PiId", x.PiId, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("WiType", x.WiType, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("State", x.State, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("CreBy", x.CreBy, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("CreByName", x.CreByName, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("CreBy_A", x.CreBy_A, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("CreByName_A", x.CreByName_A, index, false, null, Enum_FldValueState.normal);
            // 创建时间的处理
            MainTable.SetFldValueCurrentTime("CreDate", index);
            // Dates more than a year older than the current year are stored as NULL. In year N,
            // any DlDate before January of year N-1, including the default DateTime of year 1,
            // becomes NULL instead of a real value.
            if (x.DlDate.Year < DateTime.Now.Year - 1)
                MainTable.SetFldValue("DlDate", null, index, false, null, Enum_FldValueState.isNull);
            else
                MainTable.SetFldValue("DlDate", x.DlDate, index, false, null, Enum_FldValueState.normal);
            // 描述的处理
            if (x.Desc.Length > 500)
                x.Desc = x.Desc.Substring(0, 500);
            // The description was cut to 500 characters just above, which matches the 500 width
            // declared for WiDesc in Init_.
            MainTable.SetFldValue("WiDesc", x.Desc, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("ComBy", x.ComBy, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("ComByName", x.ComByName, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("ComBy_A", x.ComBy_A, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("ComByName_A", x.ComByName_A, index, false, null, Enum_FldValueState.normal);

            // 只有完成时，完成时间不能为空
            if (x.State == CESEnum_wiState.wiState_Com) {
                // Only a completed item gets a ComDate. An unset or stale date (year older than
                // last year) is replaced with the database's current time, while other states
                // leave ComDate unwritten.
                if (x.ComDate.Year < DateTime.Now.Year - 1)
                {
                    MainTable.SetFldValueCurrentTime("ComDate", index);
                }
                else
                {
                    MainTable.SetFldValue("ComDate", x.ComDate, index, false, null, Enum_FldValueState.normal);
                }
            }

            MainTable.SetFldValue("State1", x.State1, index, false, null, Enum_FldValueState.normal);
            // RmdTime follows the same rule as DlDate, so an unset reminder time is stored as
            // NULL. GetAllRemindWithMail then skips it through its RmdTime <= now filter.
            if (x.RmdTime.Year < DateTime.Now.Year - 1)
                MainTable.SetFldValue("RmdTime", null, index, false, null, Enum_FldValueState.isNull);
            else
                MainTable.SetFldValue("RmdTime", x.RmdTime, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("IsFirst", x.First, index, false, null, Enum_FldValueState.normal);
            MainTable.SetFldValue("RemindText", x.RemindText, index, false, null, Enum_FldValueState.normal);

            // 是否自动完成
            MainTable.SetFldValue("AutoCommit", (int)x.AutoCommitType, index, false, null, Enum_FldValueState.normal);

            // Wi link 
            // contruct _prevWis
            BOTable table = null;
            // Sub-table rows are placed at RecordNum + i, so several work items written in one
            // batch by Add_(list) append rows after each other instead of overwriting earlier
            // ones.
            int j = 0, jj = 0;
            table = SubTable("ES_WiLink");
            j = table.RecordNum;
            // Each comma-separated predecessor id becomes one ES_WiLink row pointing at this item,
            // so a work item with PrevWiIds "A,B" gets two rows.
            string[] ws = x.PrevWiIds.Split(',');
            for (int i = 0; i < ws.Length; i++)
            {
                jj = j + i;
                table.SetFldValue("PrevWiId", ws[i], jj);
                table.SetFldValue("WiId", x.WiId, jj);
            }

            // l_todo
            if (!string.IsNullOrEmpty(x.TodoUserIds))
            {
                // To-do users are written only when the list is not empty. Each comma-separated
                // user id becomes one ES_WiTodo row, with the text id passed as the UserId value.
                table = SubTable("ES_WiTodo");
                j = table.RecordNum;
                ws = x.TodoUserIds.Split(',');
                for (int i = 0; i < ws.Length; i++)
                {
                    jj = j + i;
                    table.SetFldValue("WiId", x.WiId, jj);
                    table.SetFldValue("UserId", ws[i], jj);
                }
            }

            // build a list of virtual wi 
            if (x.WiType == CESEnum_wiType.JointWi || x.WiType == CESEnum_wiType.MultiFillVWi)
            {
                // Joint and multi-fill virtual items get one ES_VirtualWi row holding the total
                // and finished sub-item counts, plus one ES_VWiGroup row for each sub item in
                // SubWiIds.
                string[] subWis = x.SubWiIds.Split(',');

                table = SubTable("ES_VirtualWi");
                j = table.RecordNum;
                // The virtual row is always appended at the current end of ES_VirtualWi, because
                // each work item has at most one such row.
                jj = j;
                table.SetFldValue("WiId", x.WiId, jj);
                table.SetFldValue("WiType", x.WiType, jj);
                table.SetFldValue("SubWiNum", x.SubWiNum, jj);
                table.SetFldValue("SubWiComp", x.SubWiFinishedNum, jj);

                table = SubTable("ES_VWiGroup");
                j = table.RecordNum;
                for (int i = 0; i < subWis.Length; i++)
                {
                    jj = j + i;
                    table.SetFldValue("SubWiId", subWis[i], jj);
                    table.SetFldValue("WiId", x.WiId, jj);
                }
            }
        }

        /// <summary>
        /// 检查工作项是否是被openBy了
        /// </summary>
        /// <param name="wiId"></param>
        /// <param name="sesId">用户的sessionId</param>
        /// <param name="checkBycurrentUser"></param>
        internal void CheckoutState_(string wiId, string sesId, ref bool checkBycurrentUser)
        {
            // Answers whether the work item counts as checked out by the caller. A first match
            // through the read-only task filter sets the flag at once. Otherwise the flag depends
            // on whether the stored check-out session equals sesId. A failed query raises an error
            // rather than returning.
            ClearValuesAndFilter();
            MainTable.SetFilter("WiId", wiId);
            // 有打开过的工作项，一定有只读权限
            SubTable("ES_WfTask").SetFilter("IfReadOnly", 1);
            // The ES_WfTask filter IfReadOnly=1 is applied to the whole-set load. If the main row
            // comes back, the item's task is read-only, which the comment above treats as already
            // opened.
            if (!GetOne(true, "", "", false, false)) ThrowError(this.MainTable.ErrInfo);

            if (MainTable.RecordNum > 0)
            {
                checkBycurrentUser = true;
                return;
            }
            // 按当前session查找
            MainTable.SetFilter("CheckOutBysesId", sesId);
            if (!MainTable.GetOne("WiId")) ThrowError(this.MainTable.ErrInfo);

            checkBycurrentUser = (MainTable.RecordNum > 0 ? true : false);
        }

        /// <summary>
        /// 作业的运行时结构的定义，由 builtWfXmlTree 调用
        /// </summary>
        /// <param name="piId">作业Id</param>
        /// <param name="stateSpec">返回的xml数据</param>
        /// <param name="showSelfOnly">无关的不显示</param>
        /// <param name="startWiId">返回起点Id</param>
        /// <returns></returns>
        internal bool GetSchedule(string piId, ref string stateSpec, ref string startWiId, bool showSelfOnly = false)
        {
            // Any exception, including those raised by ThrowError in the helpers, is turned into
            // an error message on this object and a false return.
            try
            {
                ClearValuesAndFilter();
                MainTable.SetFilter("PiId", piId);
                // Loads the links, task, to-do view and predecessor-date view together with the
                // main rows. The _GetBO_* helpers below read these sub tables without running
                // their own queries.
                string flds = "ES_WiLink,ES_WfTask,ES_v_Witodo,ES_v_PrevWiLstComDate";
                string showFlds = "WiId,WiDesc,TId,State,State1,ComDate,ComBy,ComByName,CreDate";
                showFlds += ",RtnByName,CheckOutBy,CheckOutByName,WiType,RcId,AutoCommit";
                // Rows are loaded ordered by CreDate. The final order still comes from wis.Sort
                // after the auto items are removed.
                if (!GetList(true, false, "CreDate", false, showFlds, flds)) return false;

                // 先读取任务的数据
                cTmpRepo c = new cTmpRepo();
                // The template repository is read once to map each item's RtId to a display name.
                // Items whose RtId is empty or unknown keep an empty RtName.
                c.Connect(st);
                cTmps ts = c.GetAll("", 0, "", true);

                // 构建工作项集合
                cWorkItems wis = new cWorkItems();
                cWorkItem w = null;
                for (int j = 0; j < MainTable.RecordNum; j++)
                {
                    w = _GetBO(j);
                    if (!string.IsNullOrEmpty(w.RtId))
                    {
                        if (ts.ContainsKey(w.RtId))
                            w.RtName = ts.Item(w.RtId).RtName;
                    }
                    wis.Add(w.WiId, w);
                }
                // The link lists must be filled before _RemoveAutoWis, which walks PrevWiIds and
                // NextWiIds to reconnect visible items across removed ones.
                _GetBO_WftLink(ref wis);
                // 上级工作项最后一个工作项的完成时间
                _GetBO_PrevLstComDate(ref wis);
                // _GetBO_Todo can set selfRelated, so it must run before the show attribute is
                // computed in the XML loop.
                _GetBO_Todo(ref wis);

                // 还需要构建一个删除不可视表单后的工作项列表
                _RemoveAutoWis(ref wis);
                // 依靠上一步的连接依赖关系来排序，不依靠deadline或后台添加数据库的顺序
                wis.Sort();

                // 运行time
                XmlDocument doc = new XmlDocument();
                // Each remaining work item becomes one wi element under a wis root, with short
                // attribute names such as i for WiId, s for state and s1 for State1.
                XmlElement root = doc.CreateElement("wis");
                XmlElement n = null;
                DateTime maxComDate = DateTime.MinValue;
                Dictionary<string, int> _dict = new Dictionary<string, int>();

                for (int j = 0; j < wis.Count; j++)
                {
                    w = wis.Item(j);

                    n = doc.CreateElement("wi");
                    root.AppendChild(n);
                    // Count is the item's 1-based position in sorted order. _dict keeps that same
                    // position per WiId so that prevwiCount can later refer to predecessors by
                    // number.
                    n.SetAttribute("Count", (j + 1).ToString());
                    _dict.Add(w.WiId, j + 1);

                    // With showSelfOnly, items unrelated to the current user start hidden as
                    // show=0. The loop after this one may switch them back on.
                    n.SetAttribute("show", showSelfOnly && !w.selfRelated ? "0" : "1");
                    n.SetAttribute("name", w.TName);
                    n.SetAttribute("rtId", w.RtId);
                    n.SetAttribute("rtName", w.RtName);

                    n.SetAttribute("credate", w.CreDate.ToString("G"));
                    n.SetAttribute("state", w.StateDesc);
                    n.SetAttribute("type", ((int)w.WiType).ToString());
                    n.SetAttribute("comname", w.ComByName);
                    n.SetAttribute("comby", w.ComBy.ToString());
                    // maxComDate is not changed inside the loop, so the date is written for any
                    // completed item whose ComDate is later than DateTime.MinValue, and left empty
                    // for all others.
                    if (w.State == CESEnum_wiState.wiState_Com && w.ComDate > maxComDate)
                        n.SetAttribute("comdate", w.ComDate.ToString("G"));
                    else
                        n.SetAttribute("comdate", "");

                    n.SetAttribute("desc", w.Desc);
                    n.SetAttribute("i", w.WiId);
                    n.SetAttribute("s", ((int)w.State).ToString());
                    n.SetAttribute("fg", ((int)w.WftFlag).ToString());
                    n.SetAttribute("s1", ((int)w.State1).ToString());

                    n.SetAttribute("rtn", w.RtnByName);
                    n.SetAttribute("touser", w.TodoUsers);
                    n.SetAttribute("prevwi", w.PrevWiIds);
                    n.SetAttribute("nextwi", w.NextWiIds);
                    n.SetAttribute("NextCount", w.NextCount.ToString());
                    n.SetAttribute("prevCount", w.PrevCount.ToString());         // wfrtImage.dll 用
                    // The attribute is created empty here so every node has it, and the pass below
                    // fills it with predecessor positions.
                    n.SetAttribute("prevwiCount", "");                          // wfrtImage.dll 用
                    n.SetAttribute("rcId", w.RcId);

                    n.SetAttribute("autoCommitTypeDesc", w.AutoCommitTypeDesc);
                }

                string[] ss = null;
                if (showSelfOnly)
                {
                    // 若 show = false,它的后续流程也可能是显示的，
                    // 因此还需要再向前回溯，直到前面没有隐藏的
                    int pre = 0, now = 0;
                    // Despite its name, hides selects the nodes currently shown. Each round marks
                    // as shown every predecessor and successor of a shown node, and the loop stops
                    // when the shown count no longer grows.
                    XmlNodeList hides = root.SelectNodes("wi[@show=1]");
                    now = hides.Count;

                    string prewis = "", rootIds = "", nextWis = "";
                    // This is a fixed-point loop. For example, if A→B→C and only C is the user's
                    // item, the first round shows B and the next round shows A. The following
                    // round adds nothing, so pre equals now and the loop ends.
                    while (now != pre)
                    {
                        pre = now;
                        foreach (XmlElement hide in hides)
                        {
                            nextWis = hide.GetAttribute("i");
                            // rootIds collects ids already expanded or already marked, so each
                            // node is handled at most once over all rounds. This also keeps link
                            // cycles from repeating work.
                            if (Pubfunc.f_itemExists(nextWis, rootIds, ","))
                                continue;
                            else
                                Pubfunc.f_appItemToList(nextWis, ref rootIds, ",");

                            prewis = hide.GetAttribute("prevwi");
                            // Previous and next ids are merged into one set, because both
                            // neighbours of a shown node must become visible.
                            Pubfunc.f_mergeSet(hide.GetAttribute("nextwi"), ref prewis);
                            // 这些节点都要显示
                            ss = prewis.Split(',');
                            for (int i = 0; i < ss.Length; i++)
                            {
                                if (!Pubfunc.f_itemExists(ss[i], rootIds, ","))
                                {
                                    // The id is matched through an XPath attribute test. Ids
                                    // linked to items removed by _RemoveAutoWis give no node and
                                    // are still recorded in rootIds.
                                    n = (XmlElement)root.SelectSingleNode(string.Format("wi[@i='{0}']", ss[i]));
                                    if (n != null)
                                        n.SetAttribute("show", "1");
                                    Pubfunc.f_appItemToList(ss[i], ref rootIds, ",");
                                }
                            }
                        }
                        hides = root.SelectNodes("wi[@show=1]");
                        now = hides.Count;
                    }

                    // 把隐藏的都删除了
                    hides = root.SelectNodes("wi[@show=0]");
                    // Hidden nodes are removed only after the expansion has settled, so a node
                    // that was made visible in a later round survives.
                    foreach (XmlNode hide in hides)
                    {
                        root.RemoveChild(hide);
                    }
                }

                // 计算每个工作项的的真实的前一步，用于显示前任的处理意见
                string prevNs = "", size = "";
                int idx = 0;
                // Changes prevwi ids into the 1-based Count positions of the predecessors. For
                // example, prevwi "W7,W9" with W7 at position 2 and W9 at position 5 gives
                // prevwiCount "2,5". Ids missing from _dict are skipped.
                foreach (XmlElement x in root.ChildNodes)
                {
                    prevNs = Pubfunc.getNodeAttr(x, "prevwi", "");
                    if (prevNs == "")
                        continue;
                    size = "";
                    ss = prevNs.Split(',');
                    for (int i = 0; i < ss.Length; i++)
                    {
                        if (_dict.ContainsKey(ss[i]))
                        {
                            idx = _dict[ss[i]];
                            Pubfunc.f_appItemToList(idx.ToString(), ref size, ",");
                        }
                    }
                    x.SetAttribute("prevwiCount", size);
                }

                // 返回
                if (root.ChildNodes.Count > 0)
                {
                    // The first remaining node in sort order is reported as the start item. If
                    // every node was removed, startWiId keeps the value the caller passed in.
                    n = (XmlElement)root.ChildNodes.Item(0);
                    startWiId = n.GetAttribute("i");
                }
                stateSpec = root.OuterXml;
                return true;
            }
            catch (Exception e)
            {
                this.SetErr("Error in cProcInst.GetSchedule: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 去掉自动流转的工作项，并把它们的前后连接接到可视的工作项上
        /// </summary>
        /// <param name="wis"></param>
        private void _RemoveAutoWis(ref cWorkItems wis)
        {
            // Computes, for each auto-flow item (trans, joint, in and parallel-trans types), the
            // visible items before and after it. The computation uses the untouched link lists, so
            // every replacement is decided before any list is rewritten.
            string str = "", nextWis = "";
            Dictionary<string, string> _prevDict = new Dictionary<string, string>();
            Dictionary<string, string> _nextDict = new Dictionary<string, string>();
            foreach (cWorkItem wi in wis)
            {
                if (wi.WiType == CESEnum_wiType.TransWi || wi.WiType == CESEnum_wiType.JointWi ||
                    wi.WiType == CESEnum_wiType.InWi || wi.WiType == CESEnum_wiType.ParallelTransWi)
                {
                    HashSet<string> tree = null;
                    // Each search gets a fresh visited set, so the prev and next walks do not
                    // block each other.
                    str = _FindRealPrev(wis, wi, ref tree);
                    _prevDict.Add(wi.WiId, str);
                    tree = null;
                    nextWis = _FindRealNext(wis, wi, ref tree);
                    _nextDict.Add(wi.WiId, nextWis);
                }
            }
            // Replaces each removed item's id in the other items' PrevWiIds with its visible
            // predecessors. For example, if A→T→B and T is a trans item, B.PrevWiIds changes from
            // "T" to "A".
            foreach (string key in _prevDict.Keys)
            {
                foreach (cWorkItem wi in wis)
                {
                    if (Pubfunc.f_itemExists(key, wi.PrevWiIds, ","))
                    {
                        Pubfunc.f_removeItemFromList(key, ref wi.PrevWiIds, ",");
                        Pubfunc.f_mergeSet(_prevDict[key], ref wi.PrevWiIds);
                    }
                }
            }
            // Does the same for successor lists, so that A.NextWiIds changes from "T" to "B" in
            // the same example.
            foreach (string key in _nextDict.Keys)
            {
                foreach (cWorkItem wi in wis)
                {
                    if (Pubfunc.f_itemExists(key, wi.NextWiIds, ","))
                    {
                        Pubfunc.f_removeItemFromList(key, ref wi.NextWiIds, ",");
                        Pubfunc.f_mergeSet(_nextDict[key], ref wi.NextWiIds);
                    }
                }
            }
            // Items are dropped from the collection only after both rewrite passes, because the
            // lookups above still need them.
            foreach (string key in _prevDict.Keys)
            {
                wis.Remove(key);
            }
        }

        /// <summary>
        /// Walks predecessor links until it reaches visible items and returns them as a comma list.
        /// Invisible predecessors are passed through recursively, and ids not in the list are
        /// ignored. wisTree is shared through the recursion, so each item is entered at most once
        /// and a cycle of invisible items ends the walk.
        /// </summary>
        private string _FindRealPrev(cWorkItems list, cWorkItem wi, ref HashSet<string> wisTree)
        {
            string prevWis = wi.PrevWiIds;
            if (string.IsNullOrEmpty(prevWis)) return "";

            string str = "";
            string[] wiIds = prevWis.Split(',');
            cWorkItem w = null;

            if (wisTree == null)
                wisTree = new HashSet<string>();
            // The current item is recorded before its predecessors are visited, so a loop that
            // leads back here stops at the Contains check.
            wisTree.Add(wi.WiId);

            for (int i = 0; i < wiIds.Length; i++)
            {
                if (list.ContainsKey(wiIds[i]))
                {
                    w = list.Item(wiIds[i]);
                    // Visible items end the walk on this branch. Only invisible ones are followed
                    // further back.
                    if (w.IsVisible)
                    {
                        Pubfunc.f_appItemToList(w.WiId, ref str, ",");
                        continue;
                    }
                    else if (!wisTree.Contains(w.WiId))
                        Pubfunc.f_mergeSet(_FindRealPrev(list, w, ref wisTree), ref str);
                }
            }
            return str;
        }

        /// <summary>
        /// Mirror of _FindRealPrev that follows NextWiIds instead. It uses the same visited-set
        /// rules, the same handling of unknown ids and the same stop at visible items.
        /// </summary>
        private string _FindRealNext(cWorkItems list, cWorkItem wi, ref HashSet<string> wisTree)
        {
            string nextWis = wi.NextWiIds;
            if (string.IsNullOrEmpty(nextWis)) return "";

            string str = "";
            string[] wiIds = nextWis.Split(',');
            cWorkItem w = null;

            if (wisTree == null)
                wisTree = new HashSet<string>();
            wisTree.Add(wi.WiId);

            for (int i = 0; i < wiIds.Length; i++)
            {
                if (list.ContainsKey(wiIds[i]))
                {
                    w = list.Item(wiIds[i]);
                    if (w.IsVisible)
                    {
                        Pubfunc.f_appItemToList(w.WiId, ref str, ",");
                        continue;
                    }
                    else if (!wisTree.Contains(w.WiId))
                        Pubfunc.f_mergeSet(_FindRealNext(list, w, ref wisTree), ref str);
                }
            }
            return str;
        }

        /// <summary>
        /// 获取某工作项的下游工作项集合
        /// 注意：wiTree 包含 wiId 自己
        /// </summary>
        /// <param name="wiId"></param>
        /// <param name="wiTree"></param>
        internal void  _GetNextSteps(string wiId, ref cWorkItems wiTree)
        {
            // The start item is loaded through _GetOne only if it is not yet in the tree. _GetOne
            // throws when the id does not exist.
            if (!wiTree.ContainsKey(wiId))
            {
                // 加到列表中去
                cWorkItem w = this._GetOne(wiId);
                wiTree.Add(wiId, w);
            }
            // 获取所有后继工作项信息
            this.ClearValuesAndFilter();
            SubTable("ES_WiLink").SetFilter("PrevWiId", wiId);
            if (!GetList(false, false, "", false, "WiId,WiType,State,State1,ComByName,IsFirst,WiType,TId,RcId,ComDate", "ES_WiLink,ES_WfTask"))
                ThrowError(ErrInfo);
            // Successors are copied into nextWis before recursing, because each recursive call
            // clears and reloads MainTable. Iterating the buffer directly would read rows from a
            // different query.
            cWorkItems nextWis = new cWorkItems();
            cWorkItem w2 = null;
            for (int j = 0; j < MainTable.RecordNum; j++)
            {
                w2 = _GetBO(j);
                // Items already in the tree are skipped, so diamond-shaped or cyclic links do not
                // add duplicates or recurse forever.
                if (wiTree.ContainsKey(w2.WiId))
                    continue;
                nextWis.Add(w2.WiId, w2);
                wiTree.Add(w2.WiId, w2);
            }
            // Links are rebuilt over the whole tree after each level, so the neighbour lists
            // include edges found at this depth.
            _GetBO_WftLink(ref wiTree);

            foreach (cWorkItem w3 in nextWis)
            {
                // The walk continues past bridge items, and past completed items of read-only
                // tasks, because such items do not stop the flow. Other successors are returned
                // but not expanded.
                if (w3.IsBridge)
                    this._GetNextSteps(w3.WiId, ref wiTree);

                if (w3.IfReadOnly && w3.State == CESEnum_wiState.wiState_Com)
                    this._GetNextSteps(w3.WiId, ref wiTree);
            }
        }

        /// <summary>
        /// Collects every work item of the case form rcId in dependency order and returns the
        /// form's rule id through rtId. It throws if the form has no ES_RepCase row. When the form
        /// has no work items, it returns with wiTree unchanged.
        /// </summary>
        internal void _GetAllNext(string rcId, ref string rtId, ref cWorkItems wiTree)
        {
            // 先获取报工规则ID
            this.ClearValuesAndFilter();
            BOTable rt = this.SubTable("ES_RepCase");
            rt.SetFilter("RcId", rcId);
            // Only RtId is read from ES_RepCase here, and the second ClearValuesAndFilter resets
            // the buffers before the main query.
            if (!rt.GetOne("RtId")) ThrowError(rt.ErrInfo);
            if (rt.RecordNum == 0)
                ThrowError(string.Format("Cannot find the rtId of '{0}'", rcId));
            rtId = rt.GetFldText("RtId", 0);
            // 
            this.ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);
            if (!GetList(false, false, "", false, "WiId,WiType,State,State1,ComByName,IsFirst,WiType,TId,RcId,ComDate,PiId", "ES_WiLink,ES_WfTask,ES_v_PrevWiLstComDate")) ThrowError(ErrInfo);
            if (MainTable.RecordNum == 0) return;

            cWorkItems allWis = new cWorkItems();
            cWorkItem w = null;
            for (int j = 0; j < MainTable.RecordNum; j++)
            {
                w = this._GetBO(j);
                allWis.Add(w.WiId, w);
            }
            // Links and predecessor dates must be attached before Sort, because the ordering is
            // based on those link dependencies.
            _GetBO_WftLink(ref allWis);
            _GetBO_PrevLstComDate(ref allWis);

            // 依靠上一步的连接依赖关系来排序，不依靠deadline或后台添加数据库的顺序
            allWis.Sort();

            /// 倒叙转正序
            for (int i = allWis.Count - 1; i >= 0; i--)
            {
                w = allWis.Item(i);
                wiTree.Add(w.WiId, w);
            }
        }

        /// <summary>
        /// Follows ES_v_WiLinkRc edges from the given case ids and adds every form reachable from
        /// them to toRcIds. For example, with edges R1→R2 and R2→R3, starting from "R1" gives "R2"
        /// on the first call and "R2,R3" after the recursion.
        /// </summary>
        internal void _GetTrans2RcIds(string fromRcIds, ref string toRcIds)
        {
            BOTable toRcs = this.SubTable("ES_v_WiLinkRc");
            toRcs.ClearValuesAndFilter();
            toRcs.SetFilterIn("fromRcId", fromRcIds);
            if (!toRcs.GetList(true, "toRcId")) ThrowError(toRcs.ErrInfo);
            if (toRcs.RecordNum == 0) return;

            string newFromIds = "";
            string curRcId = "";
            for (int i = 0; i < toRcs.RecordNum; i++)
            {
                curRcId = toRcs.GetFldText("toRcId", i);
                // Only ids not yet in toRcIds are followed again. This is what ends the recursion
                // on cycles such as R1→R2→R1.
                if (!Pubfunc.f_itemExists(curRcId.ToString(), toRcIds, ","))
                {
                    Pubfunc.f_appItemToList(curRcId, ref toRcIds, ",");
                    Pubfunc.f_appItemToList(curRcId, ref newFromIds, ",");
                }
            }
            if (string.IsNullOrEmpty(newFromIds))
                return;

            // 递归调用
            _GetTrans2RcIds(newFromIds, ref toRcIds);
        }

        /// <summary>
        /// Finds the case ids of parallel work items in the same process instances as the given
        /// forms. The PiIds of fromRcIds are read first, and then every ParallelWi item in those
        /// instances is listed. The results are appended to toRcIds in WiId order.
        /// </summary>
        internal void _GetParalleRcIds(string fromRcIds, ref string toRcIds)
        {
            /// 分两步进行，第一步获取作业的ID
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilterIn("RcId", fromRcIds);
            if (!MainTable.GetList(true, "PiId")) ThrowError(MainTable.ErrInfo);
            if (MainTable.RecordNum == 0) return;

            // 第二步
            string piIds = MainTable.LinkFldValue("PiId", "", ",");
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilterIn("PiId", piIds);
            MainTable.SetFilter("WiType", CESEnum_wiType.ParallelWi);
            // 按 wiId 排序
            if (!MainTable.GetList(false, "RcId", "wiId")) ThrowError(MainTable.ErrInfo);
            if (MainTable.RecordNum == 0) return;

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(MainTable.GetFldText("RcId", i), ref toRcIds, ",");
            }
        }

        /// <summary>
        /// 获取工作项内容，没有权限控制
        /// </summary>
        /// <param name="wiId"></param>
        internal cWorkItem _GetOne(string wiId)
        {
            // Loads one work item with its task row. It throws both on query failure and when no
            // row matches, so callers never get null.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("WiId", wiId);
            // The explicit field list is the set _GetBO reads. A field left out here comes back as
            // its default in the returned object.
            if (!this.GetOne(false, "ES_WfTask", "WiId,RcId,TId,PiId,WiType,State,CreBy,CreByName,CreBy_A,CreByName_A,CreDate,DlDate,WiDesc,ComBy,ComByName,ComBy_A,ComByName_A,COmDate,CheckoutBY,CheckoutByName,State1,RtnBy,RtnByName,RtnTime,RmdTime,IsFirst,RemindText", true, false))
                this.ThrowError(this.ErrInfo);

            if (this.MainTable.RecordNum == 0)
            {
                this.ThrowError(string.Format("Workitem {0} does not exist.", wiId));
            }

            return this._GetBO(0);
        }

        /// <summary>
        /// Public entry point for _GetOne. It keeps the same throwing behaviour when the item is
        /// missing.
        /// </summary>
        public cWorkItem GetOne(string wiId)
        {
            return this._GetOne(wiId);
        }

        /// <summary>
        /// 获取一个不可视工作项任务
        /// </summary>
        /// <param name="piId"></param>
        /// <param name="rcId">报工单ID</param>
        /// <param name="tId">任务ID</param>
        /// <param name="state">工作项状态</param>
        /// <returns></returns>
        internal cWorkItem _GetStartTask(string piId, string rcId, int tId, CESEnum_wiState state)
        {
            // Finds the most recently completed first-flagged item (IsFirst > 0) of one task in a
            // case, or returns null. The sort ComDate Desc makes row 0 the newest.
            this.ClearValues();
            this.ClearFilter();
            this.MainTable.SetFilter("PiId", piId);
            this.MainTable.SetFilter("RcId", rcId);
            this.MainTable.SetFilter("TId", tId);
            this.MainTable.SetFilter("State", (int)state);
            this.MainTable.SetFilter("IsFirst", 0, ">");
            if (!GetList(true, false, "ComDate Desc", true, "WiId,WiType,State,State1,ComByName,IsFirst,WiType,RcId,TId,PiId,ComBy"))
                ThrowError(this.ErrInfo);

            return MainTable.RecordNum == 0 ? null : this._GetBO(0);
        }

        /// <summary>
        /// 获取会签任务在作业中待办的虚拟工作项
        /// </summary>
        internal cWorkItems _GetVirtualWis(cWfTask jointWft, string piId, ref bool exists)
        {
            // Returns the waiting virtual items of one joint task in a process instance, together
            // with their predecessor ids, sub-item ids and finished-sub counts. exists reports
            // whether any item was found, and an empty collection is returned when none was.
            ClearValuesAndFilter();
            MainTable.SetFilter("PiId", piId);
            MainTable.SetFilter("TId", jointWft.TId);
            MainTable.SetFilter("State", CESEnum_wiState.wiState_Wait);
            if (!GetList(true, false, "", false, "WiId,WiType,State,State1,ComByName,IsFirst,WiType,RcId,TId,PiId,ComBy", "ES_WfTask"))
                ThrowError(ErrInfo);

            cWorkItems wis = new cWorkItems();
            exists = (MainTable.RecordNum > 0);
            if (!exists)
                return wis;

            cWorkItem w = null;
            // Builds a comma list of the loaded ids for the IN filters below. The separator is
            // added before every id except the first.
            string inWiIds = "";
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                w = this._GetBO(i);
                wis.Add(w.WiId, w);
                if (i > 0)
                    inWiIds += ",";
                inWiIds += w.WiId;
            }

            // 构造前驱边的信息
            BOTable wiLinkTable = this.SubTable("ES_WiLink");
            wiLinkTable.ClearValuesAndFilter();
            wiLinkTable.SetFilterIn("WiId", inWiIds);
            if (!wiLinkTable.GetList(false, "WiId,PrevWiId")) ThrowError(wiLinkTable.ErrInfo);

            string _curWiId = "";
            for (int i = 0; i < wiLinkTable.RecordNum; i++)
            {
                _curWiId = wiLinkTable.GetFldText("WiId", i);
                w = wis.Item(_curWiId);
                Pubfunc.f_appItemToList(wiLinkTable.GetFldText("PrevWiId", i), ref w.PrevWiIds, ",");
            }

            BOTable grpTable = this.SubTable("ES_VWiGroup");
            grpTable.ClearValuesAndFilter();
            grpTable.SetFilterIn("WiId", inWiIds);
            if (!grpTable.GetList(false, "WiId,SubWiId,SubState")) ThrowError(grpTable.ErrInfo);
            for (int i = 0; i < grpTable.RecordNum; i++)
            {
                _curWiId = grpTable.GetFldText("WiId", i);
                w = wis.Item(_curWiId);
                Pubfunc.f_appItemToList(grpTable.GetFldText("SubWiId", i), ref w.SubWiIds, ",");
                // A sub item counts as finished only when its group SubState equals the completed
                // state. Other states leave the counter unchanged.
                if (grpTable.GetFldValue<int>("SubState", i) == (int)CESEnum_wiState.wiState_Com)
                    w.SubWiFinishedNum++;
            }

            return wis;
        }

        /// <summary>
        /// 获取会签任务在作业中待办的虚拟工作项
        /// </summary>
        internal cWorkItem _GetVirtualWi(cWfTask jointWft, string piId, ref bool exists)
        {
            // Single-item form of _GetVirtualWis. Only the first waiting virtual item is returned,
            // together with its predecessors, sub items and finished count, or null with exists
            // set to false.
            ClearValuesAndFilter();
            MainTable.SetFilter("PiId", piId);
            MainTable.SetFilter("TId", jointWft.TId);
            MainTable.SetFilter("State", CESEnum_wiState.wiState_Wait);
            if (!GetList(true, false, "", false, "WiId,WiType,State,State1,ComByName,IsFirst,WiType,RcId,TId,PiId,ComBy", "ES_WfTask")) ThrowError(ErrInfo);

            exists = (MainTable.RecordNum > 0);
            if (!exists) return null;

            cWorkItem w = this._GetBO(0);

            // 构造前驱边的信息
            BOTable wiLinkTable = this.SubTable("ES_WiLink");
            wiLinkTable.ClearValuesAndFilter();
            wiLinkTable.SetFilter("WiId", w.WiId);
            if (!wiLinkTable.GetList(false, "PrevWiId")) ThrowError(wiLinkTable.ErrInfo);
            for (int i = 0; i < wiLinkTable.RecordNum; i++)
                Pubfunc.f_appItemToList(wiLinkTable.GetFldText("PrevWiId", i), ref w.PrevWiIds, ",");

            BOTable grpTable = this.SubTable("ES_VWiGroup");
            grpTable.ClearValuesAndFilter();
            grpTable.SetFilter("WiId", w.WiId);
            if (!grpTable.GetList(false, "SubWiId,SubState")) ThrowError(grpTable.ErrInfo);
            for (int i = 0; i < grpTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(grpTable.GetFldText("SubWiId", i), ref w.SubWiIds, ",");
                if (grpTable.GetFldValue<int>("SubState", i) == (int)CESEnum_wiState.wiState_Com)
                    w.SubWiFinishedNum++;
            }
            return w;
        }

        /// <summary>
        /// 取消会签工作项发起一方的提交动作
        /// </summary>
        /// <param name="wi">虚拟工作项</param>
        internal void UndoJointWi_(cWorkItem wi)
        {
            // Reverses a submission on a virtual item. Only joint and multi-fill types are
            // handled, and any other type returns at once without SQL.
            if (wi.WiType != CESEnum_wiType.JointWi && wi.WiType != CESEnum_wiType.MultiFillVWi) return;

            string s = "";
            cESParams ps = new CLDBCommon.cESParams();
            DBHelper.SetCol(ref ps, "WiId", wi.WiId, ESDataTypes.ES_Text, false, null);
            /// 当待完成会签任务重新回到Open状态时，会订阅所有下级工作项
            s = "insert into ES_WiTodo(WiId,UserId) select d.WiId,d.UserId from ES_WiTodo_Done d, ES_WorkItem wi, ES_VWiGroup g where g.WiId=? and wi.State=3 and g.SubWiId=wi.WiId and wi.WiId=d.WiId";
            this.m_oDba.ExecSql(ref s, ps);
            // 删除待办人完成表
            s = "delete d from ES_WiTodo_Done d, ES_WorkItem wi, ES_VWiGroup g where g.WiId=? and wi.State=3 and g.SubWiId=wi.WiId and wi.WiId=d.WiId";
            // SQL Server accepts the alias form delete d from ... join. Other DBMS types get an
            // EXISTS subquery with the same conditions.
            if (this.m_oDba.DBMSType != DBMSTypes.SQLServer)
                s = "delete from ES_WiTodo_Done d where exists( select * from ES_WorkItem wi, ES_VWiGroup g where g.WiId=? and wi.State=3 and g.SubWiId=wi.WiId and wi.WiId=d.WiId)";
            this.m_oDba.ExecSql(ref s, ps);

            // 待完成会签的下级工作项 - 虚拟状态“已完成”的关闭
            s = "update wi set State=0 from ES_WorkItem wi,ES_VWiGroup g where g.WiId=? and wi.State=3 and wi.WiId=g.SubWiId";
            if (this.m_oDba.DBMSType != DBMSTypes.SQLServer)
                s = "update ES_WorkItem wi set State=0 from ES_VWiGroup g where g.WiId=? and wi.State=3 and wi.WiId=g.SubWiId";
            this.m_oDba.ExecSql(ref s, ps);

            // 重置状态
            s = "update ES_WorkItem set State=0,ComBy=0,ComByName='',ComBy_A=0,ComByName_A='' where WiId=?";
            this.m_oDba.ExecSql(ref s, ps);
            
            if (wi.WiType == CESEnum_wiType.JointWi)
            {
                // 再删除不再使用的下级工作项
                s = "delete {0} from ES_WorkItem wi where wi.WiId=? and not exists(select 1 from ES_VWiGroup g, ES_WorkItem swi                where g.WiId=wi.WiId and g.SubWiId=swi.WiId and swi.State>=2)";
                s = string.Format(s, this.m_oDba.DBMSType == DBMSTypes.SQLServer ? "wi" : "");
                this.m_oDba.ExecSql(ref s, ps);

                // 再删除虚拟工作项的分组信息与虚拟工作项本身
                s = "delete from ES_VWiGroup where WiId not in (select WiId from ES_WorkItem)";
                this.m_oDba.ExecSql(ref s, ps);

                s = "delete from ES_VirtualWi where WiId not in (select WiId from ES_WorkItem)";
                this.m_oDba.ExecSql(ref s, ps);
            }
        }

        /// <summary>
        /// 取消会签发起人一方的任何工作项都会设开放状态，而开放状态的工作项是允许再报工的。
        /// 因此，需要删除会签发起人一方不再有分组的工作项
        /// </summary>
        /// <param name="piId">作业ID</param>
        internal void UndoMultiFillVWi_(string piId)
        {
            // Deletes the multi-fill work items of a process instance that no longer belong to any
            // group, and their ES_VirtualWi rows. An empty piId, or an instance with no such
            // items, returns without changes.
            if (string.IsNullOrEmpty(piId))
                return;

            string s = "", wiIds = "";
            cESParams ps = new CLDBCommon.cESParams();
            IESRecordset _rs = new IESRecordset();

            DBHelper.SetCol(ref ps, "PiId", piId, ESDataTypes.ES_Text, false, null);
            DBHelper.SetCol(ref ps, "WiType", (int)CESEnum_wiType.MultiFillWi, ESDataTypes.ES_Long, false, null);
            s = "select wiId from ES_WorkItem wi where wi.PiId = ? and WiType = ?";
            _rs = m_oDba.ExecQuery(s, ps);
            if (_rs.eof)
                return;
            if (_rs.rowCount == 0)
                return;
            while (!_rs.eof)
            {
                // Each id is quoted and passed through SqlHelper._insteadQuotes before it joins
                // the IN list. The list is concatenated into the statements below instead of being
                // bound as a parameter.
                Pubfunc.f_appItemToList("'" + SqlHelper._insteadQuotes(_rs.get_fieldsText(0)) + "'", ref wiIds, ",");
                _rs.MoveNext();
            }
            // 删除会签发起人一方的的工作项
            s = "delete {0} from ES_WorkItem wi where wi.WiId in (" + wiIds + ") and not exists(select 1 from ES_VWiGroup g                where g.WiId = wi.WiId)";
            // Only items without any ES_VWiGroup row are deleted. Multi-fill items still grouped
            // under a virtual item stay.
            s = string.Format(s, this.m_oDba.DBMSType == DBMSTypes.SQLServer ? "wi" : "");
            this.m_oDba.ExecSql(ref s, ps);

            s = "delete {0} from ES_VirtualWi wi where wi.WiId in (" + wiIds + ") and not exists(select 1 from ES_VWiGroup g                where g.WiId = wi.WiId)";
            s = string.Format(s, this.m_oDba.DBMSType == DBMSTypes.SQLServer ? "wi" : "");
            this.m_oDba.ExecSql(ref s, ps);
        }

        /// <summary>
        /// 工作项的删除，目前不支持虚拟工作项的删除
        /// </summary>
        /// <param name="wi">工作项结构</param>
        /// <param name="delIds">已删除的工作项ID列表</param>
        internal bool DeleleWi_(cWorkItem wi, ref string delIds)
        {
            // 不要删除joint类型
            if (wi.IsJoint)
                return true;

            // 其他类型可删除时，需要检查
            if (!wi.IsBridge)
            {
                // Non-bridge items are refused when they are completed, opened, or waiting in
                // saved draft state, and the reason goes through ThrowError. Bridge items skip
                // these checks and are always deleted, while joint items are never deleted and
                // still return true.
                if (wi.State == CESEnum_wiState.wiState_Com)            // 已办理的不可删除
                    ThrowError("已完成，不可删。");
                if (wi.State == CESEnum_wiState.wiState_Open)           // open状态的不可删
                    ThrowError("被打开");
                if (wi.State == CESEnum_wiState.wiState_Wait && wi.State1 == CESEnum_wiState1.wiState_Save)        // 待办且已暂存的不可删
                    ThrowError("被暂存");
            }

            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("WiId", wi.WiId);
            // The main row is deleted by filter. Child rows depend on the cascade foreign keys
            // declared in Init_, and the id is added to delIds only after the delete succeeds.
            if (!this.Delete(true, true, true)) return false;

            Pubfunc.f_appItemToList(wi.WiId, ref delIds, ",");
            return true;
        }

        /// <summary>
        /// 撤销工作项的办理，工作项回到待办状态
        /// </summary>
        /// <param name="x">工作项</param>
        /// <param name="wiSet">相关工作项集合</param>
        /// <param name="rtn">是否为退回</param>
        internal bool UndoWi_(cWorkItem x, ref cWorkItems wiSet, bool rtn = false)
        {
            // Puts a finished item back into Wait and updates only the columns named in flds. For
            // a first item (First == 2), it keeps the completer and sets State1 to saved draft.
            // Other items have their completer and agent fields cleared.
            this.ClearValues();
            string flds = "State";
            this.MainTable.SetFldValue("WiId", x.WiId, x.WiId, 0);
            this.MainTable.SetFldValue("State", (int)CESEnum_wiState.wiState_Wait);
            if (x.First == 2)
            {
                this.MainTable.SetFldValue("State1", (int)CESEnum_wiState1.wiState_Save);
                flds += ",State1";
            }
            else
            {
                this.MainTable.SetFldValue("ComBy", 0);
                this.MainTable.SetFldValue("ComByName", "");
                this.MainTable.SetFldValue("ComBy_A", 0);
                this.MainTable.SetFldValue("ComByName_A", "");
                flds += ",ComBy,ComByName,ComBy_A,ComByName_A";
            }
            if (rtn)
            {
                // For a return, a login with userId 0 is recorded as user 1 named Admin. Otherwise
                // the current user is recorded, and State1 is set to the value the nearby comment
                // calls returned to the initiator for manual editing.
                if (this.m_oConnState.loginInfo.userId == 0)
                {
                    this.MainTable.SetFldValue("RtnBy", 1);
                    this.MainTable.SetFldValue("RtnByName", "Admin");
                }
                else
                {
                    this.MainTable.SetFldValue("RtnBy", this.m_oConnState.loginInfo.userId);
                    this.MainTable.SetFldValue("RtnByName", this.m_oConnState.loginInfo.userName);
                }
                this.MainTable.SetFldValueCurrentTime("RtnTime", 0);
                // 退回发起人手工编辑
                this.MainTable.SetFldValue("State1", 2);
                flds += ",RtnBy,RtnByName,RtnTime";
                // State1 is appended through f_appItemToList instead of string concatenation. For
                // a first item flds already holds State1, and this avoids listing it twice if that
                // helper skips items already present.
                Pubfunc.f_appItemToList("State1", ref flds, ",");
            }
            if (!this.MainTable.Update2DB(-1, "", flds))
                this.ThrowError(this.MainTable.ErrInfo);

            // To-do users are restored only after the row update succeeded. The in-memory object
            // is then changed to match.
            this._RecallTodo(x.WiId);
            x.State = CESEnum_wiState.wiState_Wait;
            // In memory, any positive First marks the draft state, while the database update above
            // does so only when First == 2.
            if (x.First > 0)
                x.State1 = CESEnum_wiState1.wiState_Save;

            // 后继的会签工作项完成数减一
            if (!string.IsNullOrEmpty(x.NextWiIds))
            {
                // Decrements the finished-sub counter of each following joint item in wiSet, both
                // in the object and in ES_VirtualWi. A CASE expression in plain text keeps the
                // stored value from going below zero.
                BOTable vwiTable = this.SubTable("ES_VirtualWi");
                vwiTable.ClearValues();
                vwiTable.SetFilter("SubWiComp", 0, ">");
                cWorkItem w = null;
                string[] nextIds = x.NextWiIds.Split(',');
                int row = -1;
                for (int i = 0; i < nextIds.Length; i++)
                {
                    if (!wiSet.ContainsKey(nextIds[i]))
                        continue;
                    w = wiSet.Item(nextIds[i]);
                    if (!w.IsJoint)
                        continue;
                    if (w.SubWiFinishedNum > 0)
                        w.SubWiFinishedNum--;
                    // row counts only the joint successors found, so each update targets its own
                    // buffer row. Update2DB runs only when at least one row was written.
                    row++;
                    vwiTable.SetFldValue("WiId", w.WiId, w.WiId, row);
                    vwiTable.SetFldValue("SubWiComp", "case when SubWiComp>0 then SubWiComp-1 else 0 end", row, false, null, Enum_FldValueState.plainText);
                }
                if (row >= 0 && !vwiTable.Update2DB(-1, "", "SubWiComp"))
                    this.ThrowError(vwiTable.ErrInfo);
            }
            return false;
        }

        /// <summary>
        /// 把待办人完成表中的用户恢复到待办人表中
        /// </summary>
        /// <param name="wiId"></param>
        private void _RecallTodo(string wiId)
        {
            // Moves a work item's finished users back to the to-do table as unread (HaveRead 0).
            // The insert runs before the delete so that the users are copied before their done
            // rows disappear.
            string s = "insert into ES_WiTodo(WiId,UserId,HaveRead)";
            s += " select WiId,UserId,0 from ES_WiTodo_Done where WiId=?";
            cESParams ps = new cESParams();
            DBHelper.SetCol(ref ps, "WiId", wiId, ESDataTypes.ES_Text, false, null);
            this.m_oDba.ExecSql(ref s, ps);
            s = "delete from ES_WiTodo_Done where WiId=?";
            this.m_oDba.ExecSql(ref s, ps);
        }

        /// <summary>
        /// 锁定工作项记录，已办理完成的工作项不可再办理
        /// </summary>
        /// <param name="wftId">任务ID</param>
        /// <param name="wiId">工作项ID</param>
        internal void LockWi_(int wftId, string wiId)
        {
            // Guards against completing an item twice. The item's current State is read, and
            // completed or later items are rejected with error 53121. A missing item returns
            // without locking.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("WiId", wiId);
            this.MainTable.SetFilter("TId", wftId);
            if (!this.MainTable.GetOne("State")) ThrowError(this.MainTable.ErrInfo);
            if (this.MainTable.RecordNum == 0)
                return;
            if (this.MainTable.GetFldValue<int>("State", 0) >= (int)CESEnum_wiState.wiState_Com)
                this.ThrowError(53121);

            string s = "";
            cESParams ps = new cESParams();
            string safeWiId = SqlHelper._insteadQuotes(wiId);
            // On SQL Server the row is selected with rowlock and updlock, holding an update lock
            // for the rest of the surrounding transaction. Other DBMS types run a plain select.
            if (this.DBMSType2 != DBMSTypes.SQLServer)
                s = "select 1 from ES_WorkItem where WiId='{0}'";
            else
                s = "select 1 from ES_WorkItem with (rowlock,updlock) where WiId='{0}'";
            s = string.Format(s, safeWiId);
            this.m_oDba.ExecSql(ref s, ps);

            // The DBMS-specific block runs a second check of the stored state inside the database.
            // If a matching row exists, it raises the same 53121 message; DB2 and Postgres use
            // RAISE_APPLICATION_ERROR, GBase uses RAISE EXCEPTION, and SQL Server uses raiserror.
            if (this.DBMSType2 == DBMSTypes.IBMDB2 || this.DBMSType2 == DBMSTypes.Postgre)
            {
                s = "BEGIN";
                s += " IF (SELECT COUNT(*) FROM ES_WorkItem where state=2 and WiId='{0}') > 0 THEN";
                s += "  RAISE_APPLICATION_ERROR(-20001, '{1}');";
                s += " END IF;";
                s += "END;";
            }
            else if (this.DBMSType2 == DBMSTypes.GBase)
            {
                s = "DECLARE ";
                s += "BEGIN";
                s += " IF (SELECT COUNT(*) FROM ES_WorkItem where state=2 and WiId='{0}') > 0 THEN";
                s += "  RAISE EXCEPTION '{1}' USING ERRCODE = '20001';";
                s += " END IF;";
                s += "END;";
            }
            else
                s = "select 1 from ES_WorkItem with(rowlock,updlock) where state=2 and WiId='{0}'; if @@rowcount>0 raiserror(N'{1}',11,1)";
            // Both the work item id and the error text pass through _insteadQuotes, because they
            // are placed inside quoted literals in the SQL.
            s = string.Format(s, safeWiId, SqlHelper._insteadQuotes(GetErrMsg(53121)));
            this.m_oDba.ExecSql(ref s, ps);
        }

        /// <summary>
        /// 对于打开权限，业务上定了一个规则，要么有当前任务的办理权限，要么有只读权限
        /// </summary>
        /// <param name="wiId"></param>
        /// <param name="userId"></param>
        /// <param name="readOnly"></param>
        /// <param name="wi"></param>
        /// <returns></returns>
        internal bool CheckOpenAuth_(string wiId, int userId, bool readOnly, ref cWorkItem wi)
        {
            // Checks whether a user may open an item and, if so, loads it into wi. In read-only
            // mode, the item must be completed by that user. Otherwise, the item must be at most
            // in Open state and have the user in ES_WiTodo. False means no matching row.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("WiId", wiId);
            if (readOnly)
            {
                this.MainTable.SetFilter("State", (int)CESEnum_wiState.wiState_Com);
                this.MainTable.SetFilter("ComBy", userId);
            }
            else
            {
                this.MainTable.SetFilter("State", (int)CESEnum_wiState.wiState_Open, "<=");
                this.SubTable("ES_WiTodo").SetFilter("UserId", userId);
            }
            if (!this.GetOne(false, "ES_WfTask", "PiId,TId,State,State1,CheckoutBy,ComBy,IsFirst", false, true))
                this.ThrowError(this.ErrInfo);

            if (this.MainTable.RecordNum == 0)
                return false;
            wi = this._GetBO(0);
            return true;
        }

        /// <summary>
        /// 下级工作项完成后，累加其所属虚拟工作项的完成数，并检查虚拟工作项是否已完成
        /// </summary>
        /// <param name="wiId">下级工作项ID</param>
        /// <param name="opUser">操作用户</param>
        /// <param name="vwiId">返回已完成的虚拟工作项ID</param>
        /// <param name="nextTIds">返回后继任务ID</param>
        /// <param name="wf">返回后继流程</param>
        /// <param name="rcId">报工单ID</param>
        /// <param name="kk"></param>
        /// <returns></returns>
        internal bool _CheckParaOk(string wiId, CESType_Operator opUser, ref string vwiId, ref string nextTIds, ref cWorkflow wf, string rcId, string kk = "")
        {
            // Handles completion of one sub item. It finds the item's group, increments the
            // finished counter of the virtual item, and marks the virtual item completed when the
            // workflow rules allow. It returns false only when no group, virtual row or usable
            // state is found, and true otherwise, whether or not the virtual item was completed.
            BOTable groupTable = SubTable("ES_VWiGroup");
            groupTable.ClearValuesAndFilter();
            groupTable.SetFilter("SubWiId", wiId);
            if (!groupTable.GetList(false, "WiId,TId"))
                ThrowError(groupTable.ErrInfo);

            if (groupTable.RecordNum == 0)
                return false;
            // Only the first group row is used, so a sub item is expected to belong to one virtual
            // item.
            string vWiId = groupTable.GetFldText("WiId", 0);
            int vwiTId = groupTable.GetFldValue<int>("TId", 0);

            this.MainTable.ClearValuesAndFilter();
            this.MainTable.SetFilter("WiId", vWiId);
            if (!this.GetOne(true, "", "State", true, true))
                this.ThrowError(this.MainTable.ErrInfo);

            if (this.MainTable.RecordNum == 0)
                return false;

            // 虚拟完成
            if (this.MainTable.GetFldValue<int>("State", 0) == 3)
                return false;

            BOTable p = this.SubTable("ES_VirtualWi");
            p.ClearValuesAndFilter();
            p.SetFilter("WiId", vWiId);
            if (!p.GetOne("SubWiNum,SubWiComp")) ThrowError(p.ErrInfo);
            if (p.RecordNum == 0) return false;

            int completedNum = 0, num = 0;
            num = p.GetFldValue<int>("SubWiNum", 0);
            completedNum = p.GetFldValue<int>("SubWiComp", 0);
            // A negative stored count is treated as 0 before it is used in the completion test.
            if (completedNum < 0)
                completedNum = 0;
            // update
            p = this.SubTable("ES_VirtualWi");
            p.ClearValuesAndFilter();
            p.SetFilter("WiId", vWiId);
            // The stored counter is raised by a plain-text expression in the database. The
            // completion test uses the value read earlier plus one, not a fresh read after the
            // update.
            p.SetFldValue("SubWiComp", "SubWiComp+1", 0, false, null, Enum_FldValueState.plainText);
            if (!p.UpdateByFilter("SubWiComp", -1)) ThrowError(p.ErrInfo);

            // Example: with SubWiNum 3 and 2 sub items already finished, completedNum+1 = 3. This
            // satisfies an all-required link, so _MarkCompleted closes the virtual item and vwiId
            // returns its id.
            bool ret = this._CheckVirtualWiCompleted(rcId, kk, vwiTId, vWiId, num, completedNum + 1, ref nextTIds, ref wf);

            vwiId = "";
            if (ret)
            {
                this._MarkCompleted(vWiId, opUser, false, Enum_AutoCommitType.None, 0, "", true);
                vwiId = vWiId;
            }
            return true;
        }

        /// <summary>
        /// Variant for callers that already hold the virtual item. It increments the stored counter
        /// and tests with the in-memory SubWiFinishedNum + 1. The return value is the completion
        /// result itself.
        /// </summary>
        internal bool _CheckParaOk(CESType_Operator opUser, cWorkItem vwi, ref string nextTIds, ref cWorkflow wf, string rcId, string kk = "")
        {
            BOTable p = this.SubTable("ES_VirtualWi");
            p.ClearValuesAndFilter();
            p.SetFilter("WiId", vwi.WiId);
            p.SetFldValue("SubWiComp", "SubWiComp+1", 0, false, null, Enum_FldValueState.plainText);
            if (!p.UpdateByFilter("SubWiComp", -1)) ThrowError(p.ErrInfo);

            bool ret = this._CheckVirtualWiCompleted(rcId, kk, vwi.TId, vwi.WiId, vwi.SubWiNum, vwi.SubWiFinishedNum + 1, ref nextTIds, ref wf);
            if (ret)
                this._MarkCompleted(vwi.WiId, opUser, false, Enum_AutoCommitType.None, 0, "", true);

            return ret;
        }

        /// <summary>
        /// 各种工作项办理完成后，都需要将此工作项标为完成，此方将实现该功能
        /// </summary>
        /// <param name="wiId"></param>
        /// <param name="opUser"></param>
        /// <param name="tempSave"></param>
        /// <param name="autoCommitType"></param>
        /// <param name="isFirst"></param>
        /// <param name="rcDesc"></param>
        /// <param name="wiIsVirtual"></param>
        internal void _MarkCompleted(string wiId, CESType_Operator opUser, bool tempSave = false, Enum_AutoCommitType autoCommitType = Enum_AutoCommitType.None, int isFirst = 0, string rcDesc = "", bool wiIsVirtual = false)
        {
            // Closes a work item. It sets the completer and agent, the completion time, the
            // auto-commit type and State/State1, and clears the check-out fields, all in one
            // UpdateByFilter. With tempSave, the item instead stays in Wait with State1 set to
            // saved draft, and its to-do users are kept.
            string flds = "ComBy,ComByName,ComBy_A,ComByName_A,ComDate,AutoCommit,CheckOutBy,CheckOutByName,CheckOutBySesId,State,State1";
            /// 设置“完成”状态
            this.MainTable.ClearValuesAndFilter();
            this.MainTable.SetFilter("WiId", wiId);
            this.MainTable.SetFldValue("ComBy", opUser.UserId);
            this.MainTable.SetFldValue("ComByName", opUser.UserName);
            this.MainTable.SetFldValue("ComBy_A", opUser.AgentId);
            this.MainTable.SetFldValue("ComByName_A", opUser.AgentName);
            this.MainTable.SetFldValueCurrentTime("ComDate", 0);
            this.MainTable.SetFldValue("AutoCommit", (int)autoCommitType);
            this.MainTable.SetFldValue("CheckOutBy", 0);
            this.MainTable.SetFldValue("CheckOutByName", "");
            this.MainTable.SetFldValue("CheckOutBySesId", "");
            if (tempSave)
            {
                this.MainTable.SetFldValue("State", CESEnum_wiState.wiState_Wait);
                this.MainTable.SetFldValue("State1", CESEnum_wiState1.wiState_Save);
            }
            else
            {
                this.MainTable.SetFldValue("State", CESEnum_wiState.wiState_Com);
                this.MainTable.SetFldValue("State1", CESEnum_wiState1.wiState_Normal);
            }
            // 对于第一个工作项的完成，要更新工作项的描述
            if (isFirst == 2)
            {
                this.MainTable.SetFldValue("WiDesc", rcDesc);
                flds += ",WiDesc";
            }
            if (!this.MainTable.UpdateByFilter(flds))
                this.ThrowError(this.MainTable.ErrInfo);

            /// 若是正式完成报工，则要把待办人表中的用户挪到待办完成表中
            cESParams ps = new cESParams();
            string s = "";
            if (!tempSave)
            {
                string safeWiId = SqlHelper._insteadQuotes(wiId);
                // To-do users are copied to ES_WiTodo_Done only if the item has no done rows yet.
                // This stops a second call from doubling them, and the to-do rows are deleted in
                // either case.
                s = "insert into ES_WiTodo_Done(WiId,UserId) select WiId,UserId from ES_WiTodo where WiId='{0}' and not exists(select 1 from ES_WiTodo_Done where WiId='{0}')";
                s = string.Format(s, safeWiId);
                this.m_oDba.ExecSql(ref s, ps);
                s = "delete from ES_WiTodo where WiId='{0}'";
                s = string.Format(s, safeWiId);
                this.m_oDba.ExecSql(ref s, ps);

                /// 删除信息队列数据
                ESImQ im = new ESImQ();
                im.JoinTrans(this);
                im.Delete(this.st.loginInfo.appId, wiId);
            }

            /// 若是虚拟工作项，则需要做额外的动作
            if (!wiIsVirtual)
                return;

            // For a virtual item, ES_VirtualWi gets the completed state. Its sub items still below
            // State 2 are set to State 3 and State1 0, which UndoJointWi_ later looks for when it
            // reverses this step.
            s = "update ES_VirtualWi set State=? where WiId=?";
            ps.Clear();
            DBHelper.SetCol(ref ps, "State", (int)CESEnum_wiState.wiState_Com, ESDataTypes.ES_Long, false, null);
            DBHelper.SetCol(ref ps, "WiId", wiId, ESDataTypes.ES_Text, false, null);
            this.m_oDba.ExecSql(ref s, ps);

            s = "update wi set State=3, State1=0 from ES_WorkItem wi, ES_VWiGroup g where g.WiId=? and g.SubWiId=wi.WiId and wi.State<2";
            if (this.m_oDba.DBMSType != DBMSTypes.SQLServer)
                s = "update ES_WorkItem wi set State=3, State1=0 from ES_VWiGroup g where g.WiId=? and g.SubWiId=wi.WiId and wi.State<2";
            ps.Clear();
            DBHelper.SetCol(ref ps, "WiId", wiId, ESDataTypes.ES_Text, false, null);
            this.m_oDba.ExecSql(ref s, ps);
        }

        internal bool CheckWiExists_(string rcId, string wftIds)
        {
            // True if the form rcId already has a work item for any of the comma-separated task
            // ids.
            this.MainTable.ClearValuesAndFilter();
            this.MainTable.SetFilter("RcId", rcId);
            this.MainTable.SetFilterIn("TId", wftIds);
            if (!this.MainTable.GetOne("WiId")) ThrowError(MainTable.ErrInfo);
            return (this.MainTable.RecordNum > 0);
        }

        /// <summary>
        /// Clears the buffers, writes the one item through _SetBO_NewWi, and saves main and sub
        /// rows in one Add call. It throws on failure.
        /// </summary>
        internal void Add_(cWorkItem x)
        {
            this.ClearValues();
            this._SetBO_NewWi(x);
            if (!this.Add(true, "", true)) ThrowError(this.ErrInfo);
        }

        /// <summary>
        /// Batch form. Item i goes to main row i, and its sub rows are appended after those of the
        /// earlier items, so all items are inserted by a single Add.
        /// </summary>
        internal void Add_(cWorkItems list)
        {
            this.ClearValues();
            for (int i = 0; i < list.Count; i++)
            {
                this._SetBO_NewWi(list.Item(i), i);
            }
            if (!this.Add(true, "", true)) ThrowError(this.ErrInfo);
        }

        /// <summary>
        /// 增加一条虚拟工作项分组记录
        /// </summary>
        /// <param name="vwi">虚拟工作项</param>
        /// <param name="subWiId">待加入的下级工作项的ID</param>
        internal void AddSubWi2Group_(ref cWorkItem vwi, string subWiId)
        {
            // Adds a sub item to a virtual item's group if it is not already in vwi.SubWiIds. Each
            // insert guards itself with NOT EXISTS, so repeated calls do not create duplicate
            // rows.
            if (Pubfunc.f_itemExists(subWiId, vwi.SubWiIds, ","))
                return;
            Pubfunc.f_appItemToList(subWiId, ref vwi.SubWiIds, ",");
            string ss = "";
            cESParams ps = new cESParams();
            string safeWiId = SqlHelper._insteadQuotes(vwi.WiId);
            string safeSubWiId = SqlHelper._insteadQuotes(subWiId);

            ss = "insert into ES_VWiGroup(WiId,SubWiId) select '{0}','{1}' where not exists(select 1 from ES_VWiGroup where wiId='{0}' and SubWiId='{1}')";
            ss = string.Format(ss, safeWiId, safeSubWiId);
            this.m_oDba.ExecSql(ref ss, ps);

            // SubWiNum is set to the value the caller already holds in vwi.SubWiNum, not counted
            // here. The EXISTS condition applies the update only once the group row is present.
            ss = "update ES_VirtualWi set SubWiNum={0}";
            ss += " where WiId='{1}'";
            ss += " and exists(select 1 from ES_VWiGroup where wiId='{1}' and SubWiId='{2}')";
            ss = string.Format(ss, vwi.SubWiNum, safeWiId, safeSubWiId);
            this.m_oDba.ExecSql(ref ss, ps);

            // The sub item is stored as a predecessor of the virtual item in ES_WiLink, so the
            // link helpers see the group as normal graph edges.
            ss = "insert into ES_WiLink(WiId,PrevWiId) select '{0}','{1}' where not exists(select 1 from ES_WiLink where wiId='{0}' and PrevWiId='{1}')";
            ss = string.Format(ss, safeWiId, safeSubWiId);
            this.m_oDba.ExecSql(ref ss, ps);
        }

        /// <summary>
        /// Returns the task name of a predecessor of wiId. Only the first row is read when there
        /// are several predecessors, and the result is empty when there are none. The recordset is
        /// always disposed.
        /// </summary>
        internal string getLastTasks_(string wiId)
        {
            IESRecordset _rs = null;
            try
            {
                string s = "";
                cESParams ps = new cESParams();
                s = "select wft.TName from ES_WorkItem wi, ES_WfTask wft, ES_WiLink l where l.WiId=? and l.PrevWiId=wi.WiId and wi.TId=wft.TId";
                // The single ? placeholder binds wiId to l.WiId; the parameter name prevWiId does
                // not change what it matches.
                DBHelper.SetCol(ref ps, "prevWiId", wiId, ESDataTypes.ES_Text, false, null);
                _rs = this.m_oDba.ExecQuery(s, ps);
                if (_rs.eof) return "";
                return _rs.get_fieldsText(0);
            }
            finally
            {
                if (_rs != null)
                    _rs.Dispose();
            }
        }

        private bool _CheckVirtualWiCompleted(string rcId, string kk, int vtId, string vWiId, int totalSubNum, int completedSubNum, ref string nextTIds, ref cWorkflow wf)
        {
            // Decides whether a virtual item of task vtId may complete, and collects in nextTIds
            // the target task ids of every link whose condition passes. It returns true at once
            // when the task has no following steps.
            nextTIds = "";
            bool ret = false;

            var wfm = new cWorkflowRepo();
            wfm.Connect(m_oDba);
            wf = wfm.GetNextSteps_("", vtId);
            //若无后继连接，则表示就是要完成上及任务
            if (wf.TaskCount == 0)
                return true;
            // Without outgoing links, completion needs every sub item to be finished; for example,
            // 3 of 4 returns false and 4 of 4 returns true.
            if (wf.Links.Count == 0)
            {
                //由于此工作项没有后继连接，所以它可能是工作流的最后一个节点
                //所以这个时候能往下一步走的只能是此工作项的完成数等于总数，则完成上及任务；
                //完成数小于总数，则继续等待完成
                if (completedSubNum == totalSubNum)
                    return true;
                return false;
            }
            /// 计算规则表达式的时候需要用到，判断当前工作项是不是
            string curTaskRtId = wf.Tasks.Item(0).RtId;
            /// 需要计算规则表达式，所以先连接
            cRuleAgent ruData = new cRuleAgent();
            // The rule agent evaluates link expressions against the first task's RtId, the form
            // rcId and kk. Links without an expression always count as passing.
            ruData.Connect(this.m_oConnState, "", this.m_sLocalDbKey);

            foreach (cWfLink wl in wf.Links)
            {
                //没有连接表达式，总认为真，去回答规则
                //存在连接表达式，则去回答连接表达式
                if (!wl.HasExp || ruData.AnswerIsTrue(wl.ExpSpec, curTaskRtId, rcId, kk, wl.FromTaskName))
                {

                    // Join mode 0 requires all sub items to be finished. Otherwise, number mode 0
                    // compares the finished count with JointNum, and any other number mode
                    // compares a percentage.
                    if ((int)wl.JointType == 0)
                    {
                        // 100 == 100 
                        if (completedSubNum == totalSubNum)
                        {
                            ret = true;
                            Pubfunc.f_appItemToList(wl.TTId.ToString(), ref nextTIds, ",");
                        }
                    }
                    else if ((int)wl.JointNumType == 0)
                    {
                        // 90 >= 100 
                        if (completedSubNum >= wl.JointNum)
                        {
                            ret = true;
                            Pubfunc.f_appItemToList(wl.TTId.ToString(), ref nextTIds, ",");
                        }
                    }
                    else
                    {
                        // The percentage uses integer division. With 2 of 3 finished, 100*2/3 =
                        // 66, which fails a threshold of 70. With 3 of 4 finished, the result is
                        // 75, which passes.
                        if (100 * completedSubNum / totalSubNum >= wl.JointNum)
                        {
                            ret = true;
                            Pubfunc.f_appItemToList(wl.TTId.ToString(), ref nextTIds, ",");
                        }
                    }
                }
            }
            return ret;
        }

        internal bool _CheckJointOk(CESType_Operator opUser, cWfTask wft, cWorkItem vwi, ref string nextTIds, ref cWorkflow wf, string kk)
        {
            // Completes one branch of a joint. It raises the stored counter, counts how many
            // branch routes into the joint this instance can actually reach, and uses that count
            // as a lower bound for the total before running the completion test.
            BOTable p = this.SubTable("ES_VirtualWi");
            p.ClearValuesAndFilter();
            p.SetFilter("WiId", vwi.WiId);
            p.SetFldValue("SubWiComp", "SubWiComp+1", 0, false, null, Enum_FldValueState.plainText);
            if (!p.UpdateByFilter("SubWiComp", -1)) ThrowError(p.ErrInfo);

            int fromJointCount = 0;
            List<string> startRoutes = new List<string>();
            cWorkflowRepo wfrep = new cWorkflowRepo();
            wfrep.Connect(this.m_oDba);
            // FindStartOfJoint_ returns routes as comma lists of task ids. The code below treats
            // the second-to-last id as the branch that enters the joint, so each route needs at
            // least two ids.
            if (!wfrep.FindStartOfJoint_(wft.TId, ref startRoutes))
                ThrowError(string.Format("Can not find branch point of joint point {0}", wft.TName));

            List<string> fromTIds = new List<string>();
            foreach (string sr in startRoutes)
            {
                if (this._CanReach(vwi.PiId, sr))
                {
                    // 如果中间有join，就可能导致走到一个分支，有两个路径都有同一个节点
                    string[] tids2 = sr.Split(',');
                    string tid2 = tids2[tids2.Length - 2];
                    // Distinct entering tasks are counted once. Two reachable routes that share
                    // the same last branch task add only one to fromJointCount.
                    if (!fromTIds.Contains(tid2))
                        fromTIds.Add(tid2);
                }
            }
            fromJointCount = fromTIds.Count;
            int totalSubNum = vwi.SubWiNum;
            // For example, if the group holds 1 sub item but 2 reachable branches lead into the
            // joint, the total used is 2. The joint then waits for the second branch instead of
            // completing after the first.
            if (totalSubNum < fromJointCount)
                totalSubNum = fromJointCount;

            bool ret = this._CheckVirtualWiCompleted(vwi.RcId, kk, vwi.TId, vwi.WiId, totalSubNum, vwi.SubWiFinishedNum + 1, ref nextTIds, ref wf);
            if (ret)
                this._MarkCompleted(vwi.WiId, opUser, false, Enum_AutoCommitType.None, 0, "", true);

            return ret;
        }

        /// <summary>
        /// 验证待办的会签对应的下级工作项之间是否有先后的连接关系（先希望从节点出发获取节点，有先后关系的可以找到，
        /// 没有先后关系的，只要两个点中间经过一个断链都可以过滤掉）
        /// </summary>
        /// <param name="piId"></param>
        /// <param name="route"></param>
        /// <returns></returns>
        private bool _CanReach(string piId, string route)
        {
            // Tests whether a route of task ids is open in instance piId. Step 0 takes the newest
            // work item of the first task. Each later step needs a work item of the next task that
            // is linked from the previous step's item and created after the first one. True means
            // the whole route matched, or it stopped early at a step whose last found item is not
            // completed.
            if (string.IsNullOrEmpty(route))
                return false;
            string[] ids = route.Split(',');

            cESParams ps = new cESParams();
            string s = "";
            IESRecordset _rs = null;
            bool ret = true;
            string _curWiId = "";
            CESEnum_wiState _curState = CESEnum_wiState.wiState_Wait;
            int _count = ids.Length;
            bool find = false;
            bool found = false;
            DateTime startDt = new DateTime();
            for (int i = 0; i < _count; i++)
            {
                ps.Clear();
                DBHelper.SetCol(ref ps, "piId", piId, ESDataTypes.ES_Text, false, null);
                DBHelper.SetCol(ref ps, "tId", int.Parse(ids[i]), ESDataTypes.ES_Long, false, null);
                s = "select wiId,state,creDate from ES_WorkItem where piId=? and tId=?";
                if (i > 0)
                {
                    s += " and wiId in (select wiId from ES_WiLink where prevWiId=?)";
                    DBHelper.SetCol(ref ps, "prevWiId", _curWiId, ESDataTypes.ES_Text, false, null);
                    s += " and creDate > ?";
                    DBHelper.SetCol(ref ps, "creDate", startDt, ESDataTypes.ES_DateTime, false, null);
                }
                else
                    s += " order by creDate desc";
                _rs = this.m_oDba.ExecQuery(s, ps);

                if (_rs.eof)
                    break;

                found = true;
                // Reaching the last id means every link along the route exists, and the route
                // counts as reachable whatever the state of its final item.
                if (i == _count - 1)
                {
                    find = true;
                    break;
                }
                if (i == 0)
                    startDt = _rs.get_fieldsDate("creDate");
                _curWiId = _rs.get_fieldsText("wiId", "");
                _curState = (CESEnum_wiState)(_rs.get_fieldsInt("state", 0));
            }
            // A route that stops partway counts only if something was found and the last matched
            // item is not completed. A route that fails at step 0 always returns false.
            if (!find)
            {
                if (!found)//没找到的情况也不存在
                    ret = false;
                if (_curState == CESEnum_wiState.wiState_Com || !found)//存在但是已经办理完成
                    ret = false;
            }
            return ret;
        }

        internal void CheckIn_(string wiIds, bool ignoreSesId = false)
        {
            // Releases check-outs for a comma list of ids. Items in state -1 are deleted together
            // with their process instance. Opened items are set back to Wait and have their
            // check-out fields cleared. Opened items held by another session are left alone unless
            // ignoreSesId is true.
            this.ClearValuesAndFilter();
            string wiId = "";
            string checkindIds = "";
            string delIds = "";
            string delCasesInfoIds = "";
            this.MainTable.SetFilterIn("WiId", wiIds);
            if (!this.MainTable.GetList(false, "WiId,PiId,State,CheckOutBySesId"))
                ThrowError(this.MainTable.ErrInfo);

            if (this.MainTable.RecordNum <= 0)
                return;
            int state = 0;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                wiId = this.MainTable.GetFldValue<string>("WiId", i);
                state = this.MainTable.GetFldValue<int>("State", i);
                // State -1 marks rows that the nearby comment calls newly generated. Their ids and
                // PiIds are collected for deletion after the loop, because the deletes below reuse
                // MainTable.
                if (state == -1)
                {
                    // 删除新生成的工作项及其流程实例
                    Pubfunc.f_appItemToList(wiId, ref delIds, ",");
                    Pubfunc.f_appItemToList(this.MainTable.GetFldValue<string>("PiId", i), ref delCasesInfoIds, ",");
                }
                else if (state == (int)CESEnum_wiState.wiState_Open)
                {
                    // 重置原生成的工作项
                    if (ignoreSesId || (!ignoreSesId && this.m_oConnState.loginInfo.sesId == this.MainTable.GetFldValue<string>("CheckOutBySesId", i)))
                        Pubfunc.f_appItemToList(wiId, ref checkindIds, ",");
                }
            }

            BOTable tb = null;

            // 删除流程实例
            if (!string.IsNullOrEmpty(delCasesInfoIds))
            {
                tb = this.SubTable("ES_WfCase");
                tb.ClearValuesAndFilter();
                tb.SetFilterIn("PiId", delCasesInfoIds);
                // Process instances are deleted first, then to-do rows, and then each main row one
                // at a time by its own WiId filter.
                if (!tb.Delete(true, 0, -1))
                    ThrowError(tb.ErrInfo);
            }

            // 删除工作项
            if (!string.IsNullOrEmpty(delIds))
            {
                tb = this.SubTable("ES_WiTodo");
                tb.ClearValuesAndFilter();
                tb.SetFilterIn("WiId", delIds);
                if (!tb.Delete(true, 0, -1))
                    this.ThrowError(tb.ErrInfo);

                string[] wiDelId = delIds.Split(',');
                for (int i = 0; i < wiDelId.Length; i++)
                {
                    this.MainTable.ClearValuesAndFilter();
                    this.MainTable.SetFilter("WiId", wiDelId[i]);
                    if (!this.MainTable.Delete(true, 0, -1))
                        this.ThrowError(this.MainTable.ErrInfo);
                }
            }
            // check into 
            if (!string.IsNullOrEmpty(checkindIds))
            {
                string[] wiCheckId = checkindIds.Split(',');
                for (int i = 0; i < wiCheckId.Length; i++)
                {
                    // ClearFilter is used here instead of ClearValuesAndFilter, so the field
                    // values set in one pass are set again in the next one before each
                    // UpdateByFilter.
                    this.MainTable.ClearFilter();
                    this.MainTable.SetFilter("WiId", wiCheckId[i]);
                    this.MainTable.SetFldValue("State", (int)CESEnum_wiState.wiState_Wait);
                    this.MainTable.SetFldValue("CheckoutBy", 0);
                    this.MainTable.SetFldValue("CheckoutByName", "");
                    this.MainTable.SetFldValue("CheckoutBySesId", "");
                    if (!this.MainTable.UpdateByFilter("State,CheckoutBy,CheckoutByName,CheckoutBySesId"))
                        this.ThrowError(this.MainTable.ErrInfo);
                }
            }
        }

        /// <summary>
        /// 获取当前用户当前报工单在待办中的工作项ID
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="rcId">报工单ID</param>
        /// <param name="wiId">返回参数</param>
        /// <returns></returns>
        public bool GetWiId(int userId, string rcId, ref string wiId)
        {
            // Finds a work item of form rcId whose to-do list includes userId. It returns false
            // only if the query fails. When no item matches, wiId is set to an empty string and
            // true is returned.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RcId", rcId);
            this.SubTable("ES_WiTodo").SetFilter("UserId", userId);
            if (!this.GetOne(false, "", "WiId", false, true)) return false;
            if (this.MainTable.RecordNum == 0) wiId = ""; else wiId = this.MainTable.GetFldText("WiId", 0);
            return true;
        }

        public bool GetWiId(string rcId, int tId, CESEnum_wiState state, ref string wiId)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RcId", rcId);
            this.MainTable.SetFilter("TId", tId);
            this.MainTable.SetFilter("State", state);
            // Takes only the newest row by CreDate for the given form, task and state. Otherwise
            // it behaves like the other overload: empty wiId when nothing matches, false on query
            // failure.
            if (!this.MainTable.GetList(false, "WiId", "CreDate desc", false, 1)) return false;
            if (MainTable.RecordNum == 0) wiId = ""; else wiId = this.MainTable.GetFldText("WiId", 0);
            return true;
        }

        public string GetTodoWiId(string rcId)
        {
            string s = "";
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RcId", rcId);
            // Builds two IN filters: WiType in Normal, In or Trans, and state in Wait or Open.
            // AddValue2Filter adds the extra values to the filter opened with "in". The result is
            // a comma list of ids, and it is empty on failure.
            this.MainTable.SetFilter("WiType", (int)CESEnum_wiType.NormalWi, "in");
            this.MainTable.AddValue2Filter("WiType", (int)CESEnum_wiType.InWi);
            this.MainTable.AddValue2Filter("WiType", (int)CESEnum_wiType.TransWi);
            this.MainTable.SetFilter("state", (int)CESEnum_wiState.wiState_Wait, "in");
            this.MainTable.AddValue2Filter("state", (int)CESEnum_wiState.wiState_Open);
            if (!this.GetList(true, false, "", true, "WiId"))
                return s;

            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(this.MainTable.GetFldText("WiId", i), ref s, ",");
            }
            return s;
        }

        /// <summary>
        /// 标记一个工作项为已经打开过了
        /// </summary>
        /// <param name="wiId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        internal bool SetWiOpened(string wiId, int userId)
        {
            // Marks one user's to-do row as read inside its own transaction. Errors come back as
            // false with a message. EndTrans in finally always runs with the bTrans flag from
            // BeginTrans.
            bool bTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                this.BeginTrans(ref bTrans);
                BOTable p = this.SubTable("ES_WiTodo");
                p.SetFldValue("WiId", wiId, wiId);
                p.SetFldValue("UserId", userId, userId, 0);
                p.SetFldValue("HaveRead", 1);
                // Update2DB matches on WiId and UserId and writes only HaveRead, so other users'
                // rows for the same item stay unread.
                if (!p.Update2DB(-1, "WiId,UserId", "HaveRead")) this.ThrowError(p.ErrDescription);
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception e)
            {
                this.SetErr("Error in cWorkItemRepo.SetWiOpened:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        public IESRecordset GetList(int userId, CESEnum_wiState state, ref int rowCount, ref string sortName,
            int pageSize = 0, int pageNo = 0, string showField = "",
            CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string doneTimeScope = "", string likeStr = "",
            int agentId = 0, int bannerId = 0, string rtId = "", CESType_UserOption userOption = null, bool withProcState = false)

        {
            try
            {
                // Adds the three list views to this repository on each call before their field
                // lists are read.
                this._Init_root();

                string flds = _GetSelectFlds(state, showField, ref sortName);
                // 作业状态
                string procFld = withProcState ? string.Format(",{0}(wfc.state,0) AS _procState ", SqlHelper.IsNullFunc(this.m_oDba.DBMSType)) : "";
                string procJoin = withProcState ? " left join ES_WfCase wfc on wfc.piId = a._piId " : "";
                string sql = "";
                cESParams ps = new CLDBCommon.cESParams();

                if ((int)state == 0)
                    sql = "select " + flds + ",CreDate AS _creDate from ES_v_Wi_todo a WITH(NOLOCK) where TodoUserId=<userId>";
                else if (state == CESEnum_wiState.wiState_Com)
                    sql = "select " + flds + ",_comDate " + procFld + " from ES_v_Wi_done a WITH(NOLOCK) " + procJoin + " where ComBy=<userId>";
                else if (state == CESEnum_wiState.wiState_Open)
                    sql = "select " + flds + ",CreDate AS _creDate from ES_v_Wi_open a where CheckoutBy=<userId>";
                DBHelper.SetCol(ref ps, "<userId>", userId, ESDataTypes.ES_Long, false, null);
                if (!string.IsNullOrEmpty(rtId))
                {
                    sql += " and rtId=<rtId>";
                    DBHelper.SetCol(ref ps, "<rtId>", rtId, ESDataTypes.ES_Text, false, null);
                }
                //查询面板条件
                if (bannerId != 0)
                {
                    // Banner filtering limits results to rule ids reachable from the banner's
                    // items through ES_v_BO rows with the objType value written in the SQL.
                    sql += " and rtId in (select rtId from es_banneritem itm,es_v_bo bo              where bannerId=<bannerId> and itm.objId=bo.objId and bo.objType=1)";
                    DBHelper.SetCol(ref ps, "<bannerId>", bannerId, ESDataTypes.ES_Long, false, null);
                }
                //代理报工
                if (agentId != 0)
                {
                    // Agent filtering keeps only rule ids for which userId has agentId recorded as
                    // agent in ES_v_UserAgent. userId is bound a second time under its own
                    // placeholder.
                    sql += " and exists(select 1 from ES_v_UserAgent           where userId=<userId1> and agentUserId=<agentId>               and rtId=a.rtId)";
                    DBHelper.SetCol(ref ps, "<userId1>", userId, ESDataTypes.ES_Long, false, null);
                    DBHelper.SetCol(ref ps, "<agentId>", agentId, ESDataTypes.ES_Long, false, null);
                }
                if (!string.IsNullOrEmpty(likeStr))
                {
                    string s = SqlHelper.MakeFldLike("a.wiDesc", likeStr, this.m_oConnState.dbmsType);
                    if (!string.IsNullOrEmpty(s))
                        sql += " and " + s;
                }
                if (state == CESEnum_wiState.wiState_Com && !string.IsNullOrEmpty(doneTimeScope))
                {
                    string dtStr = "", dtEnd = "";
                    // The completion time range is used only for the done list and only when
                    // doneTimeScope splits into two parts. Each part is converted with
                    // Convert.ToDateTime, so text that cannot be parsed throws and is reported
                    // through the catch below.
                    if (Pubfunc.SplitStr(doneTimeScope, ",", ref dtStr, ref dtEnd))
                    {
                        sql += " and a.comDate>=<startDate> and a.comDate<=<endDate>";
                        DBHelper.SetCol(ref ps, "<startDate>", Convert.ToDateTime(dtStr), ESDataTypes.ES_DateTime, false, null);
                        DBHelper.SetCol(ref ps, "<endDate>", Convert.ToDateTime(dtEnd), ESDataTypes.ES_DateTime, false, null);
                    }
                }
                string ss = "";
                if (string.IsNullOrEmpty(sortName))
                {
                    if ((int)state == 0)
                    {
                        ss = "_creDate desc";
                        if (userOption != null && userOption.TodoOrd == 0)
                            ss = "_creDate asc";
                    }
                    else if (state == CESEnum_wiState.wiState_Com)
                        ss = "_comDate desc";
                }
                else if (_IsSafeSortName(sortName))
                    ss = sortName + (sortType == CESEnum_OrdType.eOrderByDesc ? " desc" : "");
                if (!string.IsNullOrEmpty(ss))
                    sql += " order by " + ss;

                // DB2 drops the SQL Server hint WITH(NOLOCK) and uses WITH UR for uncommitted
                // reads instead. Postgres and GBase simply drop the hint.
                if (this.m_oDba.DBMSType == DBMSTypes.IBMDB2)
                    sql = sql.Replace("WITH(NOLOCK)", "") + " WITH UR";
                else if (this.m_oDba.DBMSType == DBMSTypes.Postgre || this.m_oDba.DBMSType == DBMSTypes.GBase)
                    sql = sql.Replace("WITH(NOLOCK)", "");
                sql = SqlHelper.MakeSql(sql, ps, this.m_oConnState.dbmsType);
                // Paging is left to getPageData. rowCount is filled there, and pageSize 0 with
                // pageNo 0 is passed through unchanged.
                return SqlHelper.getPageData(this.m_oDba, sql, pageSize, pageNo, ref rowCount, st.dbMajorVersion, false, false, null);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in cWorkItemRepo.GetList: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// 排序字段只允许由字母、数字、下划线和点组成
        /// </summary>
        private static bool _IsSafeSortName(string name)
        {
            // Accepts only letters, digits, underscores and dots. For example, "a.CreDate" passes
            // and "CreDate desc" fails because of the space.
            foreach (char ch in name)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the select list for the chosen view. If showField holds column XML, the list
        /// becomes the requested columns plus every underscore-prefixed column. sortName is cleared
        /// unless it matches the fldName attribute or the display name of a requested column.
        /// </summary>
        private string _GetSelectFlds(CESEnum_wiState state, string showField, ref string sortName)
        {
            // Any state other than Wait, Com or Open falls back to the to-do view.
            BOTable bo = this.SubTable("ES_v_Wi_todo");
            switch (state)
            {
                case CESEnum_wiState.wiState_Wait:
                    bo = this.SubTable("ES_v_Wi_todo");
                    break;
                case CESEnum_wiState.wiState_Com:
                    bo = this.SubTable("ES_v_Wi_done");
                    break;
                case CESEnum_wiState.wiState_Open:
                    bo = this.SubTable("ES_v_Wi_open");
                    break;
            }

            string flds = bo.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
            if (!string.IsNullOrEmpty(showField))
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(showField);
                XmlElement _root = xml.DocumentElement;

                flds = "";
                bool exist = false, findSortFld = false;
                string sortCol = "";
                foreach (XmlElement col in _root.ChildNodes)
                    Pubfunc.f_appItemToList(col.InnerText.ToLower(), ref flds, ",");
                foreach (string name in bo.Flds.Keys)
                {
                    // Underscore-prefixed columns are always selected, because list consumers read
                    // keys such as _wiId and _rcId from them whatever columns the user chose.
                    if ((name.Substring(0, 1) == "_"))
                        Pubfunc.f_appItemToList(name, ref flds, ",");
                    else
                    {
                        exist = false;
                        foreach (XmlElement col in _root.ChildNodes)
                        {
                            if ((col.InnerText.ToLower() == name.ToLower()))
                            {
                                exist = true;
                                if (col.HasAttribute("fldName"))
                                    sortCol = col.GetAttribute("fldName");
                                else
                                    sortCol = bo.Flds[name].FldNameDisp;
                                // The sort column is kept only the first time a requested column's
                                // sort label equals sortName, ignoring case. Later matches do not
                                // change findSortFld.
                                if (string.IsNullOrEmpty(sortName) || sortCol.ToLower() != sortName.ToLower() || findSortFld)
                                    break;
                                findSortFld = true;
                                break;
                            }
                        }
                        if (exist)
                            Pubfunc.f_appItemToList(name, ref flds, ",");
                    }
                }
                if (!findSortFld)
                    sortName = "";
            }

            string result = bo.FldNames(EnumFldPrefix.none, true, false, false, false, flds, true, false, false, false, false, true);
            if ((int)state == 0)
            {
                // In the to-do list, WiDesc is replaced by an expression that puts a message
                // before the description: message 23807 when _state1 is 1, message 23806 when it
                // is 2. Concatenation uses + on SQL Server and || elsewhere.
                string _t = "(case a._state1 when 1 then '{0}' when 2 then '{1}' else '' end){2}a.wiDesc";
                _t = string.Format(_t, GetErrMsg(23807), GetErrMsg(23806), this.dba.DBMSType == DBMSTypes.SQLServer ? "+" : "||");
                result = result.Replace("WiDesc", _t);
            }
            return result;
        }


        private bool _getOpenState(string wiId, ref CESEnum_wiState state, ref int openState, ref string OpenByName, ref bool ifReadOnly, ref int OpenById, ref CESEnum_wiType wiType)
        {
            string sql = "";
            // Reads the open state of one item from ES_v_WiOpenState, joined to the session log in
            // the ESSystem database. SQL Server uses the db..table form, and other DBMS types use
            // db.table.
            sql = "select a.state,a.openstate,a.openByName,a.openById,a.IfReadOnly,b.sesId,a.WiType from ES_v_WiOpenState a left join ESSystem..ES_SesLog b on b.sesId = a.checkoutBySesId where wiId = ?";

            if (m_oDba.DBMSType != DBMSTypes.SQLServer)
            {
                sql = sql.Replace("ESSystem..", "ESSystem.");
            }
            cESParams ps = new CLDBCommon.cESParams();
            DBHelper.SetCol(ref ps, "wiId", wiId, ESDataTypes.ES_Text, false, null);
            IESRecordset _rs = null;
            try
            {
                _rs = this.m_oDba.ExecQuery(sql, ps);
                if (_rs == null) this.ThrowError(this.m_oDba.errDescription);
                // A missing item raises error 34500. The catch turns it into a false return with a
                // message.
                if (_rs.eof) this.ThrowError(34500, wiId);

                wiType = (CESEnum_wiType)_rs.get_fieldsInt("WiType");
                state = (CESEnum_wiState)_rs.get_fieldsInt("state");
                openState = _rs.get_fieldsInt("openState");
                OpenByName = _rs.get_fieldsText("openByName");
                OpenById = _rs.get_fieldsInt("openById");

                string _sesId = _rs.get_fieldsText("sesId");
                // An item recorded as Open whose check-out session is no longer in the session log
                // is reported as Wait and not opened, so a check-out whose session no longer
                // exists does not block others.
                if (state == CESEnum_wiState.wiState_Open && string.IsNullOrEmpty(_sesId))
                {
                    openState = 0;

                    OpenByName = "";

                    state = CESEnum_wiState.wiState_Wait;
                }
                ifReadOnly = (_rs.get_fieldsInt("IfReadOnly") != 0);
                return true;
            }
            catch (Exception e)
            {
                this.SetErr("Error in cWorkItemRepo.getOpenState: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                if (_rs != null) _rs.Dispose();
            }
        }

        internal bool MarkOpen_(string id, int userId, bool readOnly, bool enableShareDoc, ref bool ifReadOnly)
        {
            int openState = (int)CESEnum_wiOpenState.wiOpenState_NotOpen;
            string openByName = "";
            int openById = 0;
            CESEnum_wiState _state = CESEnum_wiState.wiState_Wait;
            CESEnum_wiType wiType = CESEnum_wiType.NormalWi;
            // Decides whether the caller may open the item for editing. A read-only open passes
            // once the state has been read. Editing is refused for completed items (34502) and for
            // items in state No (34504).
            if (!this._getOpenState(id, ref _state, ref openState, ref openByName, ref ifReadOnly, ref openById, ref wiType))
                return false;

            if (readOnly) return true;

            // 工作项已办理完成
            if (_state == CESEnum_wiState.wiState_Com) this.ThrowError(34502, openByName);

            //工作项没有待办权限
            if (_state == CESEnum_wiState.wiState_No)
                this.ThrowError(34504, openByName);

            // 除了会签发起方打开自行任务时，可允许其他情况下打开自行任务
            if (!ifReadOnly && wiType == CESEnum_wiType.MultiFillWi)
                return true;

            //判断是否能被打开
            if (_state == CESEnum_wiState.wiState_Wait && !ifReadOnly)
            {
                // Reads as openState > 1, or openState == 1 with a named holder who is a different
                // user. For example, state 1 held by the same userId passes, and state 1 held by
                // another user raises 34503.
                if (openState > 1 || openState == 1 && !string.IsNullOrEmpty(openByName) && openById != userId)
                    this.ThrowError(34503, openByName);
            }
            if (_state == CESEnum_wiState.wiState_Open && !ifReadOnly)
                this.ThrowError(34503, openByName);
            return true;
        }

        /// <summary>
        /// 获取当前用户在指定任务上的下一个待办工作项
        /// </summary>
        /// <param name="tId"></param>
        /// <returns></returns>
        internal string getNextWi_(int tId, string wiIds, int userId, ref string rcId, int order = 1)
        {
            // Returns the next waiting item of task tId in this user's to-do list, skipping draft
            // rows (State1 1), items with WiType above 2, ids in wiIds and items without a form
            // id. order 0 picks the oldest and any other value picks the newest. The case form id
            // is returned through rcId.
            ClearValuesAndFilter();
            MainTable.SetFilter("WiType", 2, "<=");
            MainTable.SetFilter("State", 0, "=");
            MainTable.SetFilter("State1", 1, "<>");
            MainTable.SetFilter("TId", tId, "=");
            ///工作项不在指定的工作项列表中
            if (!string.IsNullOrEmpty(wiIds))
            {
                // The third argument true turns the filter into an exclusion, per the comment
                // above it, so items the caller has already visited are skipped.
                MainTable.SetFilterIn("WiId", wiIds, true);
            }

            SubTable("ES_WiTodo").SetFilter("UserId", userId, "=");

            SubTable("ES_RepCase").SetFilter("RcId", "", "<>");

            string s = "CreDate " + (order == 0 ? "asc" : "desc");

            if (!this._GetMainTable(true, false, false, false, s, "WiId,RcId"))
                return "";

            if (MainTable.RecordNum == 0)
                return "";

            rcId = MainTable.GetFldText("RcId", 0);
            return MainTable.GetFldText("WiId", 0);
        }

        /// <summary>
        /// 该工作项对应作业若没有办理完的返回true
        /// </summary>
        /// <param name="wiId"></param>
        /// <returns></returns>
        public bool HasUnComWi(string wiId)
        {
            // Self-join on PiId: counts every item with State below 2 in the same process instance
            // as wiId, including wiId itself. A query failure returns false after recording the
            // error.
            string sql = "select count(1) from ES_WorkItem a left join ES_WorkItem b on b.piId = a.piId where a.State<2 and b.wiId=? ";
            cESParams ps = new CLDBCommon.cESParams();
            DBHelper.SetCol(ref ps, "wiId", wiId, ESDataTypes.ES_Text, false, null);
            IESRecordset _rs = null;
            try
            {
                _rs = this.m_oDba.ExecQuery(sql, ps);
                if (_rs == null) this.ThrowError(this.m_oDba.errDescription);
                return _rs.get_fieldsInt(0) > 0;
            }
            catch (Exception e)
            {
                this.SetErr("Error in cWorkItemRepo.getOpenState: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                if (_rs != null) _rs.Dispose();
            }
        }

        /// <summary>
        /// 获取有一条提醒记录，RmdTime字段不为空，且提醒时间小于当前时间，待办用户发送提醒邮件
        /// </summary>
        /// <returns></returns>
        internal cWorkItems GetAllRemindWithMail()
        {
            // Collects waiting items whose reminder time has passed, whose task has an email
            // notice and whose task has DelFlag off. A quick check returns an empty set when no
            // email notice exists at all. A failed main query returns null.
            cWorkItems wis = new cWorkItems();
            this.ClearValuesAndFilter();
            BOTable notices = SubTable("ES_WftNotices");
            notices.SetFilter("NoticeType", (int)CESEnum_wftTaskNoticeType.wftNoticeType_Email);
            notices.GetOne("1");
            if (notices.RecordNum == 0)
                return wis;

            ClearValuesAndFilter();
            MainTable.SetFilter("State", (int)CESEnum_wiState.wiState_Wait);
            MainTable.SetFilter("RmdTime", DateTime.Now, "<=");
            //该通知类型为邮件
            SubTable("ES_WftNotices").SetFilter("NoticeType", (int)CESEnum_wftTaskNoticeType.wftNoticeType_Email);
            SubTable("ES_WfTask").SetFilter("DelFlag", (int)CESEnum_wftDelFlag.wftDelFlag_Off);
            string flds = "WiId,WiDesc,TId,State,State1,ComDate,ComBy,ComByName,CreDate,RtnByName,CheckOutBy,CheckOutByName,WiType";
            flds += ",RcId,DlDate,CreByName,RmdTime";
            flds += ",CreBy,RcId";
            if (!GetList(true, false, "", false, flds, "ES_v_Witodo,ES_WftNotices"))
                return null;

            if (this.MainTable.RecordNum == 0)
                return wis;
            cWorkItem w = null;
            // 缓存下
            for (int j = 0; j < MainTable.RecordNum; j++)
            {
                w = _GetBO(j);
                wis.Add(w.WiId, w);
            }
            _GetBO_Todo(ref wis);
            return wis;
        }

        internal bool CheckUniqueComWi(cWorkItem wi, int userId)
        {
            // True when userId has not completed any other item of the same instance, form and
            // task. The current item is excluded by the WiId <> filter.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("PiId", wi.PiId);
            this.MainTable.SetFilter("ComBy", userId);
            this.MainTable.SetFilter("RcId", wi.RcId);
            this.MainTable.SetFilter("TId", wi.TId);
            this.MainTable.SetFilter("State", (int)CESEnum_wiState.wiState_Com);
            this.MainTable.SetFilter("WiId", wi.WiId, "<>");
            if (!this.MainTable.GetOne("wiId"))
                this.ThrowError(this.ErrInfo);
            return (this.MainTable.RecordNum == 0);
        }

        /// <summary>
        /// 将用户符合条件的待办批量标记为已读
        /// </summary>
        public void SetRead(int userId, string likeStr = "", int agentId = 0, int bannerId = 0, string lastWi = "")
        {
            // Marks as read all unread to-do rows of userId on items whose case form has HidState
            // 0. The optional filters for description text, agent, banner and lastWi are the same
            // ones GetList uses.
            cESParams oESParams = new CLDBCommon.cESParams();

            string sql = "update ES_WiTodo set HaveRead=1 ";
            sql += " from ES_WorkItem wi inner join ES_RepCase rc on wi.rcId=rc.rcId and rc.HidState=0 ";
            sql += " where ES_WiTodo.wiId = wi.wiId and HaveRead = 0 ";
            sql += " and ES_WiTodo.userId =<userId>";
            DBHelper.SetCol(ref oESParams, "<userId>", userId, ESDataTypes.ES_Long, false, null);

            if (!string.IsNullOrEmpty(likeStr))
            {
                string s = SqlHelper.MakeFldLike("wiDesc", likeStr, this.m_oConnState.dbmsType);
                if (!string.IsNullOrEmpty(s))
                    sql += " and " + s;
            }

            if (agentId != 0)
            {
                sql += " and exists(select 1 from ES_v_UserAgent           where userId=<userId1> and agentUserId=<agentId>               and rtId=rc.rtId)";
                DBHelper.SetCol(ref oESParams, "<userId1>", userId, ESDataTypes.ES_Long, false, null);
                DBHelper.SetCol(ref oESParams, "<agentId>", agentId, ESDataTypes.ES_Long, false, null);
            }

            if (bannerId != 0)
            {
                sql += " and rc.rtId in (select rtId from es_banneritem itm,es_v_bo bo               where bannerId=<bannerId> and itm.objId=bo.objId and bo.objType=1)";
                DBHelper.SetCol(ref oESParams, "<bannerId>", bannerId, ESDataTypes.ES_Long, false, null);
            }

            if (!string.IsNullOrEmpty(lastWi))
            {
                // lastWi limits the update to items created no later than that item, so items that
                // arrived after the list was shown stay unread.
                sql += " and CreDate <= (select CreDate from ES_WorkItem where WiId = <lastWi>)";
                DBHelper.SetCol(ref oESParams, "<lastWi>", lastWi, ESDataTypes.ES_Text, false, null);
            }

            sql = SqlHelper.MakeSql(sql, oESParams, this.m_oConnState.dbmsType);
            // The update runs in its own transaction on the connection. An exception from ExecSql
            // escapes before CommitTrans.
            this.m_oDba.BeginTrans();
            this.m_oDba.ExecSql(ref sql);
            this.m_oDba.CommitTrans();
        }

        internal string getToDoWi_(string piId)
        {
            // Lists the waiting items of a process instance as comma-separated TId:WiId pairs, for
            // example "12:W1,15:W2" for two waiting items.
            ClearValuesAndFilter();
            this.MainTable.SetFilter("PiId", piId);
            this.MainTable.SetFilter("State", (int)CESEnum_wiState.wiState_Wait);
            if (!this.MainTable.GetList())
                ThrowError(this.MainTable.ErrInfo);

            string s = "";
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(string.Format("{0}:{1}", this.MainTable.GetFldValue<int>("TId", i), this.MainTable.GetFldValue<string>("WiId", i)), ref s, ",");
            }

            return s;
        }
    }
}
