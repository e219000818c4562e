/*
 * Holds one location row (address, name, a real and a stored coordinate pair, and its record id)
 * that ESLocationRepo reads and writes. ESLocations is the list type for these rows.
 */
namespace ESDebug.ESClasses
{
    public class ESLocation : BOItem
    {
        public string Address = "";

        public double Latitude;

        public double Longitude;

        public double RealLatitude;

        public double RealLongitude;

        public string Name = "";

        public string RcId = "";

        internal override void AfterSave_()
        {
        }
    }

    public class ESLocations : BOList<ESLocation>
    {

    }
}
