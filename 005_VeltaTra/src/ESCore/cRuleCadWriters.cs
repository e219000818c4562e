/*
 * Holds cRuleCadWriter rules in a BOList keyed by each rule's RuleId.
 */
using ClESRule;

namespace ESCore
{
    public class cRuleCadWriters : BOList<cRuleCadWriter>
    {

        #region Method
        public new void Add(cRuleCadWriter item)
		{
			Add(item.RuleId, item, 0);
		}

        #endregion
    }
}
