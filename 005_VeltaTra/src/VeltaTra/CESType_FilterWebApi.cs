/*
 * Plain data holder with public fields only: string fields default to empty, except DesignerId,
 * which defaults to "0".
 */
using CLDBCommon;
using ESBasic;

namespace VeltaTra
{
    public class CESType_FilterWebApi
    {
        public int Id;
        public int ClassId;
        public string Name = "";
        public string DesignerId = "0";
        public string Ids = "";
        public string Names = "";        
        public string IsDataSource = "";
    }
}
