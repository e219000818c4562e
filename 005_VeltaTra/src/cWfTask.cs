/*
 * Holds the definition of one workflow step (cWfTask) and a keyed collection of steps, and
 * converts both to and from XML. cWfTasks.FromXml_ walks the child elements of a Tasks node,
 * reuses a stored step whose name matches or creates a new one, and lets cWfTask.FromXml_ fill in
 * its flags, deadline and child collections. It then flags every stored step with no matching
 * element as deleted, and ToXml_ writes back only unflagged steps. Partner ids live in three
 * private fields: the ...New properties expose them for transfer steps and the ...From properties
 * for incoming steps, so TType must be set before those properties are written. GetNoticeRela
 * scans notice texts for <T..F..> tokens to report which tables and fields each notice refers to.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// One workflow step: scalar options held in public fields, plus owned sub-collections (deadline,
/// auth, fields, data transfer, joint conditions, rules, notices) that are created with the object
/// and exposed read-only.
/// </summary>
public class cWfTask
{
    /// <summary>
    /// 环节主键
    /// </summary>
    public Int32 PId;
    /// <summary>
    /// Only assembly code can set this; cWfTasks.Add passes it along with the key, and Key folds it
    /// in for deleted steps.
    /// </summary>
    public Int32 TId
    {
        get;
        internal set;
    }
    public Int32 TId_0
    {
        get;
        internal set;
    }
    /// <summary>
    /// 环节类型
    /// </summary>
    public CESEnum_wfTaskType TType;

    /// <summary>
    /// Collection key. A live step uses its name, e.g. "Approve". A step with IfDel set gets
    /// ShapeName and TId appended, so ShapeName "S1" and TId 5 give "ApproveS15". That lets it sit
    /// beside a live step of the same name. The key is read once, when cWfTasks.Add stores the
    /// item.
    /// </summary>
    internal string Key
    {
        get
        {
            string vKey = this.TName;
            if (this.IfDel)
            {
                vKey += this.ShapeName + this.TId.ToString();
            }
            return vKey;
        }
    }
    public bool Exist;
    /// <summary>
    /// 办理过程的共同办理方式Enum.
    /// </summary>
    public CESEnum_wftaskCoManner Flag;
    /// <summary>
    /// 当前环节已办理是否可删除
    /// </summary>
    public bool IfDel;
    /// <summary>
    /// Written to XML as ifReadOnly "1"/"0"; the XML comment there describes it as hiding the edit
    /// button.
    /// </summary>
    public bool IfReadOnly;
    /// <summary>
    /// 办理时提交数据
    /// </summary>
    public bool CommitByData;
    /// <summary>
    /// 办理提交数据是否继续判断提交规则。
    /// </summary>
    public bool CommitByDataExecRuleQry;
    /// <summary>
    /// 办理时退回数据
    /// </summary>
    public bool BackData;
    /// <summary>
    /// 允许退回方式（选项描述）
    /// </summary>
    public CESEnum_wfTaskReturnType ReturnType;
    /// <summary>
    /// 保留办理退回时的主数据
    /// </summary>
    public bool SaveRetData;
    /// <summary>
    /// 不允许暂存
    /// </summary>
    public bool NoTempSave;
    /// <summary>
    /// 允许打印
    /// </summary>
    public bool PrtEnabled;
    /// <summary>
    /// 允许从流程查询节点打印。
    /// </summary>
    public bool PrtReadEnabled;
    /// <summary>
    /// 允许打印次数
    /// </summary>
    public int PrintTimes;
    /// <summary>
    /// 允许批量办理未流转的工作事项
    /// </summary>
    public bool CanBatchDealWi;
    /// <summary>
    /// 办理完成后退出系统
    /// </summary>
    public bool LogoutAfterCommit;
    /// <summary>
    /// 办理者可见所有人办理的事项
    /// </summary>
    public bool OtherVisible;
    /// <summary>
    /// 待办人可以删除待办事项
    /// </summary>
    public bool TodoUserCanDel;
    /// <summary>
    /// 办理人就是发起人时自动办结
    /// </summary>
    public bool SenderIsSelfAutoCommit;
    /// <summary>
    /// 按条件自动提交
    /// </summary>
    public bool CommitByCond; 
    /// <summary>
    /// 按条件自动执行为止提交规则。
    /// </summary>
    public bool CommitByCondExecRuleQry;
    /// <summary>
    /// 按条件自动提交描述
    /// </summary>
    public string CommitByCondDesc = "";
    /// <summary>
    /// 按条件自动提交判断式
    /// </summary>
    public string CommitByCondSpec = "";


    /// <summary>
    /// 截止时间方式
    /// </summary>
    private CESType_wftDeadLine m_oDeadline = new CESType_wftDeadLine();
    /// <summary>
    /// Deadline settings object, created with the task and filled in place by FromXml_; there is no
    /// setter, so callers change its members instead of replacing it.
    /// </summary>
    public CESType_wftDeadLine DLType
    {
        get
        {
            return m_oDeadline;
        }
    }

    /// <summary>
    /// Auth, Rules, Notices, Flds, DataTrans and JointConds below each own one collection object
    /// for the life of the task; FromXml_ clears and refills them instead of replacing them.
    /// </summary>
    private cWftAuth m_oWftAuth = new cWftAuth();
    public cWftAuth Auth
    {
        get
        {
            return m_oWftAuth;
        }
    }
    private cWftRules m_oWftRules = new cWftRules();
    public cWftRules Rules
    {
        get
        {
            return m_oWftRules;
        }
    }
    private cWftNotices m_oWftNotices = new cWftNotices();
    public cWftNotices Notices
    {
        get
        {
            return m_oWftNotices;
        }
    }
    private cWftFlds m_oWftFlds = new cWftFlds();
    public cWftFlds Flds
    {
        get
        {
            return m_oWftFlds;
        }
    }
    /// <summary>
    /// Notices are keyed by the notice type's integer value as a string, so this asks whether any
    /// SMS notice is configured, with no separate flag stored.
    /// </summary>
    public bool IfSendSms
    {
        get
        {
            return m_oWftNotices.ContainsKey(((int)CESEnum_wftNoticeType.sms).ToString());
        }
    }
    public bool IfSendNews
    {
        get
        {
            return m_oWftNotices.ContainsKey(((int)CESEnum_wftNoticeType.news).ToString());
        }
    }
    public bool IfSendEmail
    {
        get
        {
            // The email flag is true when either a to-do or a done notice exists; a deadline
            // notice alone does not set it.
            return m_oWftNotices.ContainsKey(((int)CESEnum_wftNoticeType.Todo).ToString())
                || m_oWftNotices.ContainsKey(((int)CESEnum_wftNoticeType.done).ToString());
        }
    }
    public bool IfSendWxAndDing
    {
        get
        {
            return m_oWftNotices.ContainsKey(((int)CESEnum_wftNoticeType.wxAndding).ToString());
        }
    }

    /// <summary>
    /// 任务可退回
    /// </summary>
    public bool CanReturn
    {
        get
        {
            // Any ReturnType other than noReturn allows returning; the detailed mode stays in
            // ReturnType.
            return this.ReturnType != CESEnum_wfTaskReturnType.noReturn;
        }
    }

    /// <summary>
    /// 任务所在的角色ID(角色版本历史)
    /// </summary>
    public String RtId = "";
    /// <summary>
    /// 任务所在的角色名称
    /// </summary>
    public String RtName = "";
    /// <summary>
    /// 任务名称
    /// </summary>
    public String TName = "";
    /// <summary>
    /// 任务的办理目的
    /// </summary>
    public String TDesc = "";
    /// <summary>
    /// 图形绘制时，任务节点的shape名称
    /// </summary>
    public String ShapeName = "";
    /// <summary>
    /// 办理完成后的发布提示信息
    /// </summary>
    public string SavePrompt = "";
    /// <summary>
    /// 暂存时的提示信息
    /// </summary>
    public string SaveCaption = "";
    /// <summary>
    /// 允许办理提交送审自动发邮件
    /// </summary>
    public bool SubmitByMail = true;


    /// <summary>
    /// Shared backing field: RtIdNew uses it for transTask steps and RtIdFrom for InTask steps, so
    /// the two never hold separate values.
    /// </summary>
    private String m_sPairRtId = "";
    /// <summary>
    /// 传递环节伙伴过程ID
    /// </summary>
    public String RtIdNew
    {
        get
        {
            // A step of any other type reads "" here, and its setter drops the value, whatever was
            // stored earlier.
            return this.TType == CESEnum_wfTaskType.transTask ? m_sPairRtId : "";
        }
        set
        {
            if (this.TType == CESEnum_wfTaskType.transTask) m_sPairRtId = value;
        }
    }
    /// <summary>
    /// 传递环节伙伴过程名称
    /// </summary>
    public String RtNameNew
    {
        get;
        internal set;
    }
    /// <summary>
    /// Shared by PIdNew (transTask) and PIdFrom (InTask); the type check in each accessor decides
    /// which view sees it.
    /// </summary>
    private Int32 m_iPairPid;
    /// <summary>
    /// 在传递环节中指定流程的伙伴过程Pid主键编号。
    /// </summary>
    public Int32 PIdNew
    {
        get
        {
            return this.TType == CESEnum_wfTaskType.transTask ? m_iPairPid : 0;
        }
        set
        {
            if (this.TType == CESEnum_wfTaskType.transTask) m_iPairPid = value;
        }
    }
    /// <summary>
    /// Shared by TIdNew (transTask) and TIdFrom (InTask), following the same type-gated pattern as
    /// the other two pair fields.
    /// </summary>
    private Int32 m_iPairTId;

    /// <summary>
    /// 传递环节
    /// </summary>
    public Int32 TIdNew
    {
        get
        {
            return this.TType == CESEnum_wfTaskType.transTask ? m_iPairTId : 0;
        }
        set
        {
            // Setting this before TType is transTask has no effect, which is why FromXml_ assigns
            // TType first.
            if (this.TType == CESEnum_wfTaskType.transTask) m_iPairTId = value;
        }
    }
    /// <summary>
    /// 传递环节
    /// </summary>
    public String TNameNew
    {
        get;
        internal set;
    }
    /// <summary>
    /// 传递环节通用数据传递表格
    /// </summary>
    private cWftDataTrans m_oWftDataTrans = new cWftDataTrans();
    /// <summary>
    /// 传递环节通用数据传递表格
    /// </summary>
    public cWftDataTrans DataTrans
    {
        get
        {
            return this.m_oWftDataTrans;
        }
    }


    /// <summary>
    /// 在传递环节中指定流程的伙伴过程Pid主键编号。
    /// </summary>
    public Int32 PIdFrom
    {
        get
        {
            // The same field as PIdNew, read only for InTask steps; other types read 0.
            return this.TType == CESEnum_wfTaskType.InTask ? m_iPairPid : 0;
        }
        set
        {
            if (this.TType == CESEnum_wfTaskType.InTask) m_iPairPid = value;
        }
    }



    /// <summary>
    /// 传递环节伙伴过程ID
    /// </summary>
    public String RtIdFrom
    {
        get
        {
            // Reads the same field RtIdNew uses, but only for InTask steps.
            return this.TType == CESEnum_wfTaskType.InTask ? m_sPairRtId : "";
        }
        set
        {
            if (this.TType == CESEnum_wfTaskType.InTask) m_sPairRtId = value;
        }
    }


    /// <summary>
    /// Incoming-step view of the shared partner task id; returns 0 for non-InTask steps.
    /// </summary>
    public Int32 TIdFrom
    {
        get
        {
            return this.TType == CESEnum_wfTaskType.InTask ? m_iPairTId : 0;
        }
        set
        {
            if (this.TType == CESEnum_wfTaskType.InTask) m_iPairTId = value;
        }
    }
    /// <summary>
    /// 传递环节触发事件
    /// </summary>
    private cWftJointConds m_oJointConds = new cWftJointConds();
    /// <summary>
    /// Joint trigger conditions; cleared and reloaded from the JointConds element on every
    /// FromXml_.
    /// </summary>
    public cWftJointConds JointConds
    {
        get
        {
            return this.m_oJointConds;
        }
    }
    /// <summary>
    /// 同步开始任务的数据，同时标记是在传递环节中位传入环节
    /// </summary>
    public bool QuickOpen;
    /// <summary>
    /// 会签数据是否需要进行集中。必须要LINK进线来支撑。
    /// </summary>
    public bool IfJointData;

    /// <summary>
    /// Comma-separated ids of linked steps; PrevCount and NextCount count them by splitting.
    /// </summary>
    public String PrevTIds = "";
    public String NextTIds = "";

    public Int32 PrevCount
    {
        get
        {
            // Null or "" counts as zero links. Split alone would return one empty piece for "".
            if (String.IsNullOrEmpty(this.PrevTIds))
            {
                return 0;
            }
            else
            {
                // Counts pieces, not valid ids: "3,7,9" gives 3, but "3," gives 2 because the
                // trailing empty piece is counted.
                return this.PrevTIds.Split(',').Length;
            }
        }
    }

    public Int32 NextCount
    {
        get
        {
            if (String.IsNullOrEmpty(this.NextTIds))
            {
                return 0;
            }
            else
            {
                // Same rule as PrevCount: "4" gives 1 and "4,,5" gives 3.
                return this.NextTIds.Split(',').Length;
            }
        }
    }


    /// <summary>
    /// Builds one Task element from this step. Flags are written as "1"/"0" and enums as their
    /// integer value. A DeadLine child comes first, then the Auth, Flds, DataTrans, JointConds,
    /// Rules and Notices children in that order.
    /// </summary>
    internal XmlElement ToXml_(XmlDocument oXml)
    {
        try
        {
            XmlElement vRoot = oXml.CreateElement("Task");
            //tType 任务类型
            vRoot.SetAttribute("tType", ((Int32)TType).ToString());
            //tName 任务类型名称
            vRoot.SetAttribute("tName", this.TName);
            //tDesc 任务描述
            vRoot.SetAttribute("tDesc", this.TDesc);
            //ShapeName 绘制时，该环节图形对象的唯一性名称
            vRoot.SetAttribute("shapeName", this.ShapeName);
            //flag 共同办理方式
            vRoot.SetAttribute("flag", ((Int32)this.Flag).ToString());
            //ifReadOnly 是否隐藏修改按钮
            vRoot.SetAttribute("ifReadOnly", this.IfReadOnly ? "1" : "0");
            // The ifSend* attributes are derived from Notices at write time; FromXml_ does not
            // read them back, so they follow whatever notices are stored.
            vRoot.SetAttribute("ifSendSms", (this.IfSendSms ? 1 : 0).ToString());
            vRoot.SetAttribute("ifSendEmail", (this.IfSendEmail ? 1 : 0).ToString());
            vRoot.SetAttribute("ifSendNews", (this.IfSendNews ? 1 : 0).ToString());
            vRoot.SetAttribute("IfSendWxAndDing", this.IfSendWxAndDing ? "1" : "0");
            //允许退回详细设置
            vRoot.SetAttribute("canReturn", ((Int32)ReturnType).ToString());

            // rtIdNew and tIdNew carry the partner names, while NewrtId, pIdNew and NewtId below
            // carry the ids; FromXml_ reads the id form only when saveas is true.
            vRoot.SetAttribute("rtIdNew", this.RtNameNew); //传递顺序环节与伙伴过程角色模板
            vRoot.SetAttribute("tIdNew", this.TNameNew);//传递顺序环节与伙伴过程配对的伙伴环节
            // The three Joint* attributes are always written as constant "0", whatever this object
            // holds.
            vRoot.SetAttribute("JointType", "0");//传递或进入环节的触发条件过滤方式0直接出发1条件过滤
            vRoot.SetAttribute("JointNum", "0");//(进入环节)向后传递（出发环节）按数量进行过滤，强制最少数量。出发与传递环节的角色流程配对编号相同。
            vRoot.SetAttribute("JointNumType", "0");//按数量触发的策略
            vRoot.SetAttribute("ifJointData", this.IfJointData ? "1" : "0");//进入环节触发操作数据归集选项

            // For a step that is not transTask these properties read as "" and "0", so the
            // attributes are still written but empty.
            vRoot.SetAttribute("NewrtId", this.RtIdNew); //传递顺序环节与伙伴过程角色模板
            vRoot.SetAttribute("pIdNew", this.PIdNew.ToString());//传递顺序环节与伙伴过程配对的伙伴过程编号
            vRoot.SetAttribute("NewtId", this.TIdNew.ToString());//传递顺序环节与伙伴过程配对的伙伴环节
            vRoot.SetAttribute("saveCaption", this.SaveCaption);
            vRoot.SetAttribute("savePrompt", this.SavePrompt);
            vRoot.SetAttribute("QuickOpen", this.QuickOpen ? "1" : "0");
            vRoot.SetAttribute("commitByData", (this.CommitByData ? "1" : "0"));
            vRoot.SetAttribute("CommitByDataExecRuleQry", this.CommitByDataExecRuleQry ? "1" : "0");
            vRoot.SetAttribute("logoutAfterCommit", (this.LogoutAfterCommit ? "1" : "0"));
            vRoot.SetAttribute("saveRetData", (this.SaveRetData ? "1" : "0"));
            vRoot.SetAttribute("backData", (this.BackData ? "1" : "0"));
            vRoot.SetAttribute("noTempSave", (this.NoTempSave ? "1" : "0"));
            vRoot.SetAttribute("prtEnabled", (this.PrtEnabled ? "1" : "0"));
            vRoot.SetAttribute("CanBatchDealWi", (this.CanBatchDealWi ? "1" : "0"));
            vRoot.SetAttribute("PrtReadEnabled", (this.PrtReadEnabled ? "1" : "0"));
            vRoot.SetAttribute("SubmitByMail", (this.SubmitByMail ? "1" : "0"));
            vRoot.SetAttribute("OtherVisible", (this.OtherVisible ? "1" : "0"));
            // Written as a plain integer; FromXml_ reads it back with default 0.
            vRoot.SetAttribute("PrintTimes", ((int)this.PrintTimes).ToString());
            vRoot.SetAttribute("TodoUserCanDel", (this.TodoUserCanDel ? "1" : "0"));
            vRoot.SetAttribute("SenderIsSelfAutoCommit", (this.SenderIsSelfAutoCommit ? "1" : "0"));
            vRoot.SetAttribute("CommitByCond", (this.CommitByCond ? "1" : "0"));
            vRoot.SetAttribute("CommitByCondDesc", this.CommitByCondDesc);
            vRoot.SetAttribute("CommitByCondExecRuleQry", this.CommitByCondExecRuleQry ? "1" : "0");
            // One DeadLine child holds every DLType member; FromXml_ reads it back through
            // SelectSingleNode("DeadLine").
            XmlElement vDeadLine = null;

            vDeadLine = oXml.CreateElement("DeadLine");
            vRoot.AppendChild(vDeadLine);

            vDeadLine.SetAttribute("ifDeadLine", ((int)this.DLType.IfDeadLine).ToString());
            vDeadLine.SetAttribute("tdUnit", ((int)this.DLType.TdUnit).ToString());
            vDeadLine.SetAttribute("tdNum", this.DLType.TdNum.ToString());
            vDeadLine.SetAttribute("dlDay", this.DLType.DlDay.ToString());
            vDeadLine.SetAttribute("dlWk", this.DLType.DlWk.ToString());
            // DateTime values are written with ToString() and read back by FromXml_ through
            // Convert.ToDateTime, so both sides depend on the current culture's date format.
            vDeadLine.SetAttribute("dlTime", this.DLType.DlTime.ToString());
            vDeadLine.SetAttribute("ifRemind", ((int)this.DLType.IfRemind).ToString());
            vDeadLine.SetAttribute("rmdUnit", ((int)this.DLType.RmdUnit).ToString());
            vDeadLine.SetAttribute("rmdNum", this.DLType.RmdNum.ToString());
            vDeadLine.SetAttribute("reUnit", ((int)this.DLType.ReUnit).ToString());
            vDeadLine.SetAttribute("reNum", this.DLType.ReNum.ToString());
            vDeadLine.SetAttribute("remindWithMail", (this.DLType.RemindWithMail ? "1" : "0"));
            //实现环节的办理提交操作按截止时间的自动提交。
            vDeadLine.SetAttribute("AutoCommit", (this.DLType.AutoCommit ? "1" : "0"));
            vDeadLine.SetAttribute("AutoCommitExecRuleQry", (this.DLType.AutoCommitExecRuleQry ? "1" : "0"));

            // Table and field names are stored rather than DlRtfId; FromXml_ looks the id up again
            // from these names.
            vDeadLine.SetAttribute("dlDtName", this.DLType.DlDtName);//截止时间绑定数体名称，该表格一定是平行表格
            vDeadLine.SetAttribute("dlFldName", this.DLType.DlFldName);//截止时间绑定到数据控件名称，该控件一定是DateTime类型的控件。

            vDeadLine.SetAttribute("ifRmdTime", this.DLType.IfRmdTime ? "1" : "0");
            vDeadLine.SetAttribute("rmdStartTime", this.DLType.RmdStartTime.ToString());
            vDeadLine.SetAttribute("rmdEndTime", this.DLType.RmdEndTime.ToString());

            //授权信息
            vRoot.AppendChild(this.Auth.ToXml_(oXml));

            //环节上的关键表单项，会签使用【保存】工钮 --- 重新定义数据项集合
            vRoot.AppendChild(this.Flds.ToXml_(oXml));

            //数据传递信息
            vRoot.AppendChild(this.DataTrans.ToXml_(oXml));
            vRoot.AppendChild(this.JointConds.ToXml_(oXml));//传递或所有进入的连接线的参与分支会签选择条件

            //提交规则信息
            vRoot.AppendChild(this.Rules.ToXml_(oXml));

            //通知信息
            vRoot.AppendChild(this.Notices.ToXml_(oXml));

            return vRoot;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Rebuilds this step from a Task element. Missing attributes fall back to the defaults shown,
    /// which are mostly 0/false; SubmitByMail defaults to 1, so it stays true when absent. rtId is
    /// stored as RtId, and roles, depts, rtts and rules are passed on to the sub-collection
    /// loaders.
    /// </summary>
    internal void FromXml_(XmlElement taskNode, string rtId, ESRoles roles, ESDepts depts, ESRtTables rtts, cRules rules, bool saveas = false)
    {
        // Read first because the partner-id setters further down only store values once TType is
        // transTask or InTask.
        this.TType = (CESEnum_wfTaskType)Pubfunc.getNodeAttr(taskNode, "tType", (int)CESEnum_wfTaskType.unknown);
        this.TName = Pubfunc.getNodeAttr(taskNode, "tName", "");
        this.TDesc = Pubfunc.getNodeAttr(taskNode, "tDesc", "");
        this.ShapeName = Pubfunc.getNodeAttr(taskNode, "shapeName", "");
        this.Flag = (CESEnum_wftaskCoManner)(Int32)Pubfunc.getNodeAttr(taskNode, "flag", 0);
        this.IfReadOnly = (Int32)Pubfunc.getNodeAttr(taskNode, "ifReadOnly", 0) != 0;
        this.ReturnType = (CESEnum_wfTaskReturnType)Pubfunc.getNodeAttr(taskNode, "canReturn", 0);
        this.IfJointData = (Int32)Pubfunc.getNodeAttr(taskNode, "ifJointData", 0) != 0;
        this.SavePrompt = Pubfunc.getNodeAttr(taskNode, "savePrompt", "");
        this.SaveCaption = Pubfunc.getNodeAttr(taskNode, "saveCaption", "");
        this.QuickOpen = (Int32)Pubfunc.getNodeAttr(taskNode, "QuickOpen", 0) != 0;
        this.CommitByData = (Int32)Pubfunc.getNodeAttr(taskNode, "commitByData", 0) != 0;
        this.CommitByDataExecRuleQry = (Int32)Pubfunc.getNodeAttr(taskNode, "CommitByDataExecRuleQry", 0) != 0;
        this.LogoutAfterCommit = (Int32)Pubfunc.getNodeAttr(taskNode, "logoutAfterCommit", 0) != 0;
        this.SaveRetData = (Int32)Pubfunc.getNodeAttr(taskNode, "saveRetData", 0) != 0;
        this.BackData = (Int32)Pubfunc.getNodeAttr(taskNode, "backData", 0) != 0;
        this.NoTempSave = (Int32)Pubfunc.getNodeAttr(taskNode, "noTempSave", 0) != 0;
        this.PrtEnabled = (Int32)Pubfunc.getNodeAttr(taskNode, "prtEnabled", 0) != 0;
        this.CanBatchDealWi = (Int32)Pubfunc.getNodeAttr(taskNode, "CanBatchDealWi", 0) != 0;
        this.PrtReadEnabled = (Int32)Pubfunc.getNodeAttr(taskNode, "PrtReadEnabled", 0) != 0;
        this.SubmitByMail = ((Int32)Pubfunc.getNodeAttr(taskNode, "SubmitByMail", 1)) != 0;
        this.OtherVisible = (Int32)Pubfunc.getNodeAttr(taskNode, "OtherVisible", 0) != 0;
        this.PrintTimes = Pubfunc.getNodeAttr(taskNode, "PrintTimes", 0);
        this.TodoUserCanDel = (Int32)Pubfunc.getNodeAttr(taskNode, "TodoUserCanDel", 0) != 0;
        this.SenderIsSelfAutoCommit = (Int32)Pubfunc.getNodeAttr(taskNode, "SenderIsSelfAutoCommit", 0) != 0;
        this.CommitByCond = (Int32)Pubfunc.getNodeAttr(taskNode, "CommitByCond", 0) != 0;
        this.CommitByCondDesc = Pubfunc.getNodeAttr(taskNode, "CommitByCondDesc", "");
        this.CommitByCondExecRuleQry = (Int32)Pubfunc.getNodeAttr(taskNode, "CommitByCondExecRuleQry", 0) != 0;

        // Partner data is read only for transfer and incoming steps. With saveas the ids are read;
        // otherwise only the partner process name is, and TNameNew is read in both cases.
        this.RtId = rtId;
        if (this.TType == CESEnum_wfTaskType.transTask || this.TType == CESEnum_wfTaskType.InTask)
        {
            if (saveas)
            {
                // The RtIdNew, PIdNew and TIdNew setters store only for transTask, so for an
                // InTask step these three assignments leave the shared fields unchanged.
                this.RtIdNew = Pubfunc.getNodeAttr(taskNode, "NewrtId", ""); //传递顺序环节与伙伴过程角色模板
                this.PIdNew = Pubfunc.getNodeAttr(taskNode, "pIdNew", 0);//传递顺序环节与伙伴过程配对的伙伴过程编号
                this.TIdNew = Pubfunc.getNodeAttr(taskNode, "NewtId", 0);//传递顺序环节与伙伴过程配对的伙伴环节
            }
            else
            {
                this.RtNameNew = Pubfunc.getNodeAttr(taskNode, "rtIdNew", ""); //传递顺序环节与伙伴过程角色模板
            }
            this.TNameNew = Pubfunc.getNodeAttr(taskNode, "tIdNew", ""); //传递顺序环节与伙伴过程配对的伙伴环节
        }

        // vDeadLine is reused below as a scratch variable for each child element (Auth, Flds,
        // DataTrans, JointConds, Rules, Notices).
        XmlElement vDeadLine = (XmlElement)taskNode.SelectSingleNode("DeadLine");
        this.DLType.IfDeadLine = (CESEnum_wfdlType)Pubfunc.getNodeAttr(vDeadLine, "ifDeadLine", 0);
        this.DLType.TdUnit = (CESEnum_wftimeUnit)Pubfunc.getNodeAttr(vDeadLine, "tdUnit", 0);
        this.DLType.TdNum = Pubfunc.getNodeAttr(vDeadLine, "tdNum", 0);
        this.DLType.DlDay = Pubfunc.getNodeAttr(vDeadLine, "dlDay", 0);
        this.DLType.DlWk = Pubfunc.getNodeAttr(vDeadLine, "dlWk", 0);
        this.DLType.DlTime = Convert.ToDateTime(Pubfunc.getNodeAttr(vDeadLine, "dlTime", ""));
        this.DLType.IfRemind = (CESEnum_wfrmdManner)Pubfunc.getNodeAttr(vDeadLine, "ifRemind", 0);
        this.DLType.RmdUnit = (CESEnum_wftimeUnit)Pubfunc.getNodeAttr(vDeadLine, "rmdUnit", 0);
        this.DLType.RmdNum = Pubfunc.getNodeAttr(vDeadLine, "rmdNum", 0);
        this.DLType.ReUnit = (CESEnum_wftimeUnit)Pubfunc.getNodeAttr(vDeadLine, "reUnit", 0);
        this.DLType.ReNum = Pubfunc.getNodeAttr(vDeadLine, "reNum", 0);
        this.DLType.RemindWithMail = ((Int32)Pubfunc.getNodeAttr(vDeadLine, "remindWithMail", 0) != 0);
        this.DLType.AutoCommit = ((Int32)Pubfunc.getNodeAttr(vDeadLine, "AutoCommit", 0) != 0);
        this.DLType.AutoCommitExecRuleQry = ((Int32)Pubfunc.getNodeAttr(vDeadLine, "AutoCommitExecRuleQry", 0) != 0);
        this.DLType.DlDtName = Pubfunc.getNodeAttr(vDeadLine, "dlDtName", "")!;
        this.DLType.DlFldName = Pubfunc.getNodeAttr(vDeadLine, "dlFldName", "")!;
        // Resolves the bound date field's id from the table and field names; when rtts finds no
        // match, DlRtfId keeps its previous value.
        ESRtField t_Rtf = rtts.FindFld(this.DLType.DlDtName, this.DLType.DlFldName);
        if (t_Rtf != null)
        {
            this.DLType.DlRtfId = t_Rtf.Id;
        }
        this.DLType.IfRmdTime = ((Int32)Pubfunc.getNodeAttr(vDeadLine, "ifRmdTime", 0) != 0);
        // The reminder window defaults to a full day, 00:00:00 to 23:59:59, on a placeholder date,
        // so only the time part matters when the attributes are absent.
        this.DLType.RmdStartTime = Convert.ToDateTime(Pubfunc.getNodeAttr(vDeadLine, "rmdStartTime", "1899-12-31 00:00:00"));
        this.DLType.RmdEndTime = Convert.ToDateTime(Pubfunc.getNodeAttr(vDeadLine, "rmdEndTime", "1899-12-31 23:59:59"));
        // A start step, or any type whose numeric value is 3 or more, gets InAuthScopes
        // authorization and its Auth element is never read. Other types load Auth from XML.
        if (this.TType == CESEnum_wfTaskType.startTask || (Int32)this.TType >= 3)
        {
            this.m_oWftAuth.AuthType = CESEnum_wfAuthType.InAuthScopes;
        }
        else
        {
            vDeadLine = (XmlElement)taskNode.SelectSingleNode("Auth");
            this.Auth.FromXml(vDeadLine, roles, depts, rtts);
        }

        // Each collection is cleared before loading so a repeat load onto a reused task does not
        // pile up entries; a missing child element leaves it empty.
        this.Flds.Clear();
        vDeadLine = (XmlElement)taskNode.SelectSingleNode("Flds");
        if (vDeadLine != null) this.Flds.FromXml_(vDeadLine, rtts);
        this.DataTrans.Clear();//数据传递信息
        // Data-transfer rows are loaded only for transfer steps and are bound to RtIdNew as it
        // stands after the partner block above.
        if (this.TType == CESEnum_wfTaskType.transTask)
        {
            vDeadLine = (XmlElement)taskNode.SelectSingleNode("DataTrans");
            if (vDeadLine != null) this.DataTrans.FromXml_(vDeadLine, this.RtIdNew, rtts, saveas);
        }

        this.JointConds.Clear();//触发条件信息
        vDeadLine = (XmlElement)taskNode.SelectSingleNode("JointConds");
        if (vDeadLine != null) this.JointConds.FromXml_(vDeadLine, rtts);

        this.Rules.Clear();//规则信息
        vDeadLine = (XmlElement)taskNode.SelectSingleNode("Rules");
        // Rules are loaded only when the catalog passed in is non-empty; otherwise the cleared
        // list stays empty even if the element exists.
        if (rules.Count > 0 && vDeadLine != null) this.Rules.FromXml_(vDeadLine, rules);
        this.Notices.Clear();//通知信息
        vDeadLine = (XmlElement)taskNode.SelectSingleNode("Notices");
        if (vDeadLine != null) this.Notices.FromXml_(vDeadLine, rtts);
    }
    /// <summary>
    /// Maps each notice to a reference type plus the tables and fields its title and body mention.
    /// Title and body tokens go into one relation. Two notices of the same type make Dictionary.Add
    /// throw ArgumentException, and a notice type without a case is skipped.
    /// </summary>
    public Dictionary<Enum_DataRef_RefType, ESType_RuleRelation> GetNoticeRela()
    {
        Dictionary<Enum_DataRef_RefType, ESType_RuleRelation> t_Notice = new Dictionary<Enum_DataRef_RefType, ESType_RuleRelation>();
        ESType_RuleRelation t_Rela;
        foreach (CESType_wftNotice t_Item in this.Notices)
        {
            t_Rela = new ESType_RuleRelation();
            GetRela(t_Item.NoticeTitle, ref t_Rela);
            GetRela(t_Item.NoticeSpec, ref t_Rela);
            switch (t_Item.NoticeType)
            {
                case CESEnum_wftNoticeType.Todo:
                    t_Notice.Add(Enum_DataRef_RefType.eRefInToDoEmailNotify, t_Rela);
                    break;
                case CESEnum_wftNoticeType.deadLine:
                    t_Notice.Add(Enum_DataRef_RefType.eRefInDeadLineEmailNotify, t_Rela);
                    break;
                case CESEnum_wftNoticeType.done:
                    t_Notice.Add(Enum_DataRef_RefType.eRefInDoneEmailNotify, t_Rela);
                    break;
                case CESEnum_wftNoticeType.sms:
                    t_Notice.Add(Enum_DataRef_RefType.eRefInToDoSmsNotify, t_Rela);
                    break;
                case CESEnum_wftNoticeType.news:
                    t_Notice.Add(Enum_DataRef_RefType.eRefInToDoNewsNotify, t_Rela);
                    break;
                case CESEnum_wftNoticeType.wxAndding:
                    t_Notice.Add(Enum_DataRef_RefType.eRefInToDoWxAndDingNotify, t_Rela);
                    break;
            }
        }
        return t_Notice;
    }
    /// <summary>
    /// Matches tokens such as "&lt;T12.F34&gt;", capturing table 12 and field 34. The dot is an
    /// unescaped regex wildcard, so "&lt;T12xF34&gt;" matches too.
    /// </summary>
    static Regex oRegex = new Regex(@"<T(\d+).F(\d+)>");
    /// <summary>
    /// Appends the numbers from every token in spec to rela: table numbers to RelaRtts and field
    /// numbers to RelaRtfs. It uses Pubfunc.f_appItemToList, and null or "" spec leaves rela
    /// untouched.
    /// </summary>
    private void GetRela(string spec, ref ESType_RuleRelation rela)
    {
        if (String.IsNullOrEmpty(spec)) return;
        ESType_RuleRelation t_Rela = new ESType_RuleRelation();
        MatchCollection t_MatchC = oRegex.Matches(spec);
        for (int i = 0; i < t_MatchC.Count; i++)
        {
            Pubfunc.f_appItemToList(t_MatchC[i].Groups[1].Value, ref rela.RelaRtts);
            Pubfunc.f_appItemToList(t_MatchC[i].Groups[2].Value, ref rela.RelaRtfs);
        }
    }
}
/// <summary>
/// 流程环节的集合操作类，用于从服务器中提取流程环节的初始化数据。
/// </summary>
public class cWfTasks : BOList<cWfTask>
{
    /// <summary>
    /// Stores the task under its Key, read at this moment, and passes TId to the base Add alongside
    /// it.
    /// </summary>
    public void Add(cWfTask item)
    {
        string t_Key = item.Key;
        this.Add(t_Key, item, item.TId);
    }

    /// <summary>
    /// 获取实际的环节数据数量
    /// </summary>
    public Int32 RealCount
    {
        get
        {
            Int32 vCount = 0;
            foreach (cWfTask t_Knode in this)
            {
                if (!t_Knode.IfDel) vCount++;
            }
            return vCount;
        }
    }

    #region 输出到XML文档和从XML文档中进行恢复的函数
    /// <summary>
    /// Writes a Tasks element holding one Task child per step; steps flagged IfDel are left out.
    /// </summary>
    internal XmlElement ToXml_(XmlDocument oXml)
    {
        try
        {
            XmlElement vRoot = oXml.CreateElement("Tasks");
            //输出环节页面信息
            foreach (cWfTask t_Knode in this)
            {
                if (t_Knode.IfDel == false) //如果设置了绘制时变量环节，则需要删除该属性值为true的环节。
                {
                    vRoot.AppendChild(t_Knode.ToXml_(oXml));
                }
            }
            return vRoot;
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    /// <summary>
    /// Merges XML into the existing list instead of rebuilding it. A stored task whose key equals
    /// the element's tName is reused; it is removed and re-added so it is stored under its
    /// recomputed Key. Tasks the XML no longer mentions are kept but flagged IfDel.
    /// </summary>
    internal void FromXml_(XmlElement root, String rtId, ESRoles roles, ESDepts depts, ESRtTables rtts, cRules rules, bool saveas = false)
    {
        string vKey = "";
        cWfTask t_Knode = null;
        foreach (XmlElement t_Node in root.ChildNodes)
        {
            vKey = Pubfunc.getNodeAttr(t_Node, "tName", "");
            // Lookup is by tName only, so a task already flagged IfDel, whose key has ShapeName
            // and TId appended, is not found here and a new task is created instead.
            if (this.ContainsKey(vKey))
            {
                t_Knode = this.Item(vKey);
                this.Remove(vKey);
            }
            else
            {
                t_Knode = new cWfTask();
            }
            t_Knode.FromXml_(t_Node, rtId, roles, depts, rtts, rules, saveas);
            this.Add(t_Knode);
        }
        // Second pass: any stored task with no Task child carrying its name is flagged deleted, so
        // ToXml_ skips it and RealCount excludes it.
        foreach (cWfTask t_Task in this)
        {
            if (root.SelectSingleNode(String.Format("Task[@tName='{0}']", t_Task.TName)) == null)
            {
                t_Task.IfDel = true;
            }
        }
    }
    #endregion
}

/// <summary>
/// Plain data record with no behaviour; string members start as "" rather than null.
/// </summary>
public class CESType_WFSelfAci
{
    public Int32 AuthBy;
    public Int32 RoleId;
    public Int32 DeptScope;
    public Int32 UserId;

    public String RoleName = "";

    public String DeptIds = "";

    public String DeptNames = "";

    public String UserName = "";
}

/// <summary>
/// Keyed list of CESType_WFSelfAci records; it adds nothing to BOList.
/// </summary>
public class cWfSelfAcl : BOList<CESType_WFSelfAci>
{
}
