namespace GartaTra.ES.VeltaTra
{
    /// <summary>
    /// A list of backup plans.
    /// </summary>
    public class cESBKPlans : VeltaTra.BOList<cESBKPlan>
    {
        public cESBKPlans()
        {
        }
    }
}
