/*
 * Declares cRuleUpds, a BOList collection whose items are cRuleUpd rules.
 */
namespace ES
{
    public class cRuleUpds : BOList<cRuleUpd>
    {

    }
}
