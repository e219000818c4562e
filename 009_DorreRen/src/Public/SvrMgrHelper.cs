namespace DorreRen.Public
{
    /// <summary>
    /// The server's administration interface as the console's services list uses it.
    /// </summary>
    public interface IDorreRen
    {
        /// <summary>
        /// Lists the services as records split by ';' with fields split by ','.
        /// </summary>
        void Services_GetList(ref string rs, bool isDebug);
    }

    /// <summary>
    /// Gives the console its administration interface. Plain stand-in for the server-side
    /// administration host: it asks the machine's service manager (Service, systemctl) directly.
    /// </summary>
    public static class SvrMgrHelper
    {
        public static IDorreRen CreateSvrInstance()
        {
            return new LocalSvrAdmin();
        }

        private class LocalSvrAdmin : IDorreRen
        {
            // Service number (ServiceNo), resource id of its name and unit name.
            private static readonly (ServiceNo no, int resId, string unit)[] s_aServices =
            {
                (ServiceNo.sysService, 52733, Service.cstServiceName),
                (ServiceNo.smsService, 52776, Service.cstSMCServiceName),
                (ServiceNo.promptService, 52778, Service.cstIMService),
                (ServiceNo.NFSService, 52863, Service.cstNFSService),
                (ServiceNo.ShareDocService, 52860, Service.cstShareDocService),
                (ServiceNo.AiService, 87307, Service.cstAisService),
                (ServiceNo.ESWebService, 87325, Service.cstESWebService),
                (ServiceNo.ESBIService, 87326, Service.cstESBIService),
            };

            /// <summary>
            /// One record per installed service (every one with isDebug): number, name, resource id
            /// of its state (52779 running, 52782 stopped) and unit name.
            /// </summary>
            public void Services_GetList(ref string rs, bool isDebug)
            {
                var recs = new List<string>();
                foreach (var s in s_aServices)
                {
                    if (!isDebug && !Service.CheckServiceExists(s.unit)) continue;
                    int state = Service.CheckServiceRunning(s.unit) ? 52779 : 52782;
                    recs.Add($"{(int)s.no},{ResourceControl.LoadResString(s.resId, s.unit)},{state},{s.unit}");
                }
                rs = string.Join(";", recs);
            }
        }
    }
}
