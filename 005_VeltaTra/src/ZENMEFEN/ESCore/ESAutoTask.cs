/*
 * Describes one automatic task: its name, description, type, enabled flag and an ESSchedule
 * holding its timing. The AfterSave_ override copies the current Id and Name into Id_0 and Name_0
 * and sets ExistsInDB, so those copies keep the values from the latest AfterSave_ call while Id
 * and Name may later change. GetTaskTypeName is a static lookup that turns a task type into
 * display text from the resource table and needs no instance.
 */
using System.Xml.Serialization;





namespace ZENMEFEN.ESCore
{
    /// <summary>
    /// 自动任务
    /// </summary>
    /// <remarks></remarks>
    public class ESAutoTask: BOItem
    {
        #region 属性
        /// <summary>
        /// 资料ID
        /// </summary>
        /// <value></value>
        /// <returns></returns>
        /// <remarks></remarks>
        public int Id
        {
            // The setter is internal, so only code in this assembly assigns the id; AfterSave_
            // copies it into Id_0.
            get;
            internal set;
        }

        /// <summary>
        /// Copy of Id taken by AfterSave_; until the next such call it keeps the earlier value even
        /// if Id changes.
        /// </summary>
        public int Id_0
        {
            get;
            internal set;
        }
        /// <summary>
        /// 任务名称
        /// </summary>
        /// <value>Name</value>
        /// <remarks></remarks>
        public string? Name = "";

        /// <summary>
        /// Copy of Name taken by AfterSave_; like Name it starts as an empty string.
        /// </summary>
        public string? Name_0 = "";
        /// <summary>
        /// 说明
        /// </summary>
        /// <value>Description</value>
        /// <remarks></remarks>
        public string? Description = "";
        /// <summary>
        /// 执行计划
        /// </summary>
        public ESSchedule? Schedule = new ESSchedule();
        /// <summary>
        /// 任务类型
        /// </summary>
        public CESEnum_AutoTaskType TaskType;
        /// <summary>
        /// 有无计划设置
        /// </summary>
        public bool HasSche;
        /// <summary>
        /// 启用
        /// </summary>
        /// <value>Enable</value>
        /// <returns></returns>
        /// <remarks></remarks>
        public bool Enable = true;
        #endregion

        /// <summary>
        /// Base-class post-save hook: it snapshots Id and Name into their _0 copies and marks the
        /// item as present in the database through ExistsInDB.
        /// </summary>
        internal override void AfterSave_()
        {
            Id_0 = Id;
            Name_0 = Name;
            ExistsInDB = true;
        }
        /// <summary>
        /// 任务类型
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns></returns>
        public static string GetTaskTypeName(CESEnum_AutoTaskType taskType)
        {
            // Every branch below, including default, assigns a value, so this empty start is only
            // returned if a resource lookup itself yields an empty string.
            string taskTypeName = "";
            // Each known type maps to one fixed resource id passed to ResourceExternal.Name;
            // nothing is cached, so every call looks the name up again.
            switch (taskType)
            {
                case CESEnum_AutoTaskType.AutoFill:
                    {
                        //自动赋值
                        taskTypeName = ResourceExternal.Name(53155);
                        break;
                    }

                case CESEnum_AutoTaskType.BackupDB:
                    {
                        //备份数据库
                        taskTypeName = ResourceExternal.Name(53156);
                        break;
                    }

                case CESEnum_AutoTaskType.DelData:
                    {
                        //清理指定数据
                        taskTypeName = ResourceExternal.Name(53157);
                        break;
                    }

                case CESEnum_AutoTaskType.Qry:
                    {
                        //本地数据查询
                        taskTypeName = ResourceExternal.Name(53158);
                        break;
                    }

                // Both LDAP variants share one display name, so the returned text alone cannot
                // tell them apart.
                case CESEnum_AutoTaskType.Ldap:
                case CESEnum_AutoTaskType.LdapNotUpdateDept:
                    {
                        //域人员同步
                        taskTypeName = ResourceExternal.Name(53159);
                        break;
                    }

                case CESEnum_AutoTaskType.AppSync:
                    {
                        //应用监控
                        taskTypeName = ResourceExternal.Name(53160);
                        break;
                    }

                case CESEnum_AutoTaskType.WfDeadline:
                    {
                        //审批单截止日期
                        taskTypeName = ResourceExternal.Name(53151);
                        break;
                    }

                case CESEnum_AutoTaskType.TmpRmd:
                    {
                        //文件续签提醒
                        taskTypeName = ResourceExternal.Name(63018);
                        break;
                    }

                case CESEnum_AutoTaskType.Resave:
                    {
                        //重做
                        taskTypeName = ResourceExternal.Name(53175);
                        break;
                    }

                case CESEnum_AutoTaskType.InitData:
                    {
                        //系统初始化数据
                        taskTypeName = ResourceExternal.Name(53176);
                        break;
                    }

                case CESEnum_AutoTaskType.RepairData:
                    {
                        //修复误删项目
                        taskTypeName = ResourceExternal.Name(53181);
                        break;
                    }

                case CESEnum_AutoTaskType.BackupLog:
                    {
                        //备份日志记录文件
                        taskTypeName = ResourceExternal.Name(53182);
                        break;
                    }

                // Any enum value not listed above yields the literal "unknown" instead of
                // throwing.
                default:
                    {
                        taskTypeName = "unknown";
                        break;
                    }
            }

            return taskTypeName;
        }
    }
}
