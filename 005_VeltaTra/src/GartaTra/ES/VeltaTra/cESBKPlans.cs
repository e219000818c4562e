/*
 * Typed list of cESBKPlan backup task items, with no added behaviour.
 */
namespace GartaTra.ES.VeltaTra
{
    public class cESBKPlans : BOList<cESBKPlan>
    {
        public cESBKPlans()
        {
        }
    }
}
