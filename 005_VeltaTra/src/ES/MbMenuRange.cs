/*
 * Holds one menu range record keyed by MRId; AfterSave_ copies the key into MRId_0 and sets
 * ExistsInDB, so later saves update rather than insert.
 */
namespace ES
{
    public class MbMenuRange: BOItem
    {
        internal int MRId_0;
        public int MRId { get; set; }
        public int MenuId { get; set; }
        public MbRangeType RangeType { get; set; }
        public int OrdNum { get; set; }
        public string Title { get; set; }
        public string Prop { get; set; }
        internal override void AfterSave_()
        {
            MRId_0 = MRId;
            ExistsInDB = true;
        }

    }
}
