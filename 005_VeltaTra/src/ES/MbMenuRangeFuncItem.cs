/*
 * Holds one function item of a menu range, linked by MRId; AfterSave_ copies ItemId into ItemId_0
 * and sets ExistsInDB, so a repository Save then takes its update path.
 */
using System;

namespace ES
{
    public class MbMenuRangeFuncItem : BOItem
    {
        internal int ItemId_0;
        public int ItemId { get; set; }
        public int MRId { get; set; }
        public string RtId { get; set; }
        public string Name { get; set; }
        public string IconProp { get; set; }
        public int OrdNum { get; set; }
        public string Icon { get; set; }
        public int Act { get; set; }
        public String Link { get; set; }
        public String Style { get; set; }
        internal override void AfterSave_()
        {
            ItemId_0 = ItemId;
            ExistsInDB = true;
        }

    }
}
