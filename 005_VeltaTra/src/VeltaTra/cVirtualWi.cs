/*
 * Plain holder of a work item's id, type, state and two sub-item counters, defaulting to zero or
 * empty.
 */
namespace VeltaTra
{
    public class cVirtualWi
    {
        public string WiId = "";
        public CESEnum_wiType WiType = 0;
        public int SubWiNum = 0;
        public int SubWiComp = 0;
        public CESEnum_wiState State = 0;

        public cVirtualWi(){
        }
    }
}
