using CLDBCommon;
using System;

namespace VeltaTra
{
    /// <summary>
    /// 模板操作组的Rule。
    /// </summary>
    public class cTmpOpGroupRule
    {
        /// <summary>
        /// 操作组Id。
        /// </summary>
        public int OpGroupId;
        /// <summary>
        /// Rule的类型。
        /// </summary>
        public int RuleType;
        /// <summary>
        /// Rule类型下的顺序值。
        /// </summary>
        public int OrdNo;
        /// <summary>
        /// Update时间。
        /// </summary>
        public DateTime UpdTime;
        /// <summary>
        /// 规则Id。
        /// </summary>
        public string RuleId = "";
    }

    /// <summary>
    /// 模板操作组的Rules。
    /// </summary>
    public class cTmpOpGroupRules : BOList<cTmpOpGroupRule>
    {

    }

    /// <summary>
    /// 模板操作组。
    /// </summary>
    public class cTmpOpGroup : BOItem
    {
        /// <summary>
        /// 在DB中的操作组Id。
        /// </summary>
        internal int OpGroupId_0;
        /// <summary>
        /// 模板操作组Id。
        /// </summary>
        public int OpGroupId;
        /// <summary>
        /// 模板操作组名称。
        /// </summary>
        public string OpGroupName = "";
        /// <summary>
        /// 在DB中的操作组名称。
        /// </summary>
        internal string OpGroupName_0 = "";
        /// <summary>
        /// 运行的类型。
        /// </summary>
        public int RunType;
        /// <summary>
        /// 表单里面操作小组
        /// </summary>
        public string FormOp = "000000";
        /// <summary>
        /// 规则Id列表。
        /// </summary>
        public cTmpOpGroupRules Rules = new cTmpOpGroupRules();
        /// <summary>
        /// 模板No。
        /// </summary>
        public string RtId = "";
        /// <summary>
        /// 隐藏模式。
        /// </summary>
        public bool Hide;

        /// <summary>
        /// Keeps the DB key in step with OpGroupId after a save, and marks the group as stored so
        /// later saves take the update path.
        /// </summary>
        internal override void AfterSave_()
        {
            OpGroupId_0 = OpGroupId;
            ExistsInDB = true;
        }
    }
}
