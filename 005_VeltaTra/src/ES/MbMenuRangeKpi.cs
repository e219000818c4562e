namespace ES
{
    public class MbMenuRangeKpi :MbMenuRange
    {
        public int KPId { get; set; }
    }
}
