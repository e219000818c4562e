/*
 * Holds rules keyed by rule ID, finds a rule by ID or else by name, reports whether any rule has a
 * non-empty exec condition or spec parameter, and bulk-adds rules while skipping IDs already
 * present.
 */
using System.Collections.Generic;


public class cRules : BOList<cRuleBase>
{
    public cRuleBase Item(string key)
    {
        // 키가 있으면 키로 찾아서 반환
        if (ContainsKey(key))
        {
            return base.Item(key);
        }
        // 명칭으로 찾아서 반환
        cRuleBase result = null;
        // A key that isn't an ID is matched against RuleName. The first matching rule wins, and
        // null is returned if none match.
        foreach(cRuleBase rule in this)
        {
            if(rule.RuleName == key)
            {
                result = rule;
                break;
            }
        }
        return result;
    }
    public bool HasExecCondSpec()
    {
        foreach (cRuleBase rule in this)
        {
            // Null and empty strings both count as absent.
            if (!string.IsNullOrEmpty(rule.ExecCondSpec)) return true;
        }
        return false;
    }
    public bool HasSpecParam()
    {
        foreach(cRuleBase rule in this)
        {
            if (!string.IsNullOrEmpty(rule.RuleSpecParam)) return true;
        }
        return false;
    }
    public void AddRange(IEnumerable<cRuleBase> collection)
    {
        foreach (cRuleBase rule in collection)
        {
            // Duplicate RuleIds, including repeats within the collection itself, are skipped, so
            // the first occurrence is kept.
            if(!ContainsKey(rule.RuleId)) Add(rule.RuleId, rule, 0); 
        }
    }
}
