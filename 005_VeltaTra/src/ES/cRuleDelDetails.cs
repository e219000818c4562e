using CLDBCommon;
using ClESRule;

namespace ES
{
    ///<summary>
    ///一系列删除单证明细业务规则
    ///</summary>
    public class cRuleDelDetails : BOList<cRuleDelDetail>
    {
        /// <summary>
        /// 构造
        /// </summary>
        public cRuleDelDetails()
        { }
    }
}
