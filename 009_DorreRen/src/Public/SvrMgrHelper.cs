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
            /// <summary>
            /// The service node's rows as the console lists them (MainViewModel.DeptAndServiceCommands.cs): number, name,
            /// resource id of the enabled state (52780 enabled, 52781 not enabled, 0 where the row has
            /// none) and the run state that the node's menu compares (运行, 停止, or "-" where the row
            /// runs no service). The SMS, mail, network-drive, AI, ESWeb and ESBI rows need a feature
            /// level above 0; a service's row needs its unit (every one with isDebug).
            /// </summary>
            public void Services_GetList(ref string rs, bool isDebug)
            {
                Global.g_oImSetting ??= Global.GetImSetting();
                Global.g_oShareDocSetting ??= Global.m_oESSysSettingRepo.GetShareDocSetting();
                bool commercial = Global.g_connState.loginInfo.feature > 0;
                bool Has(params string[] units) => isDebug || units.All(Service.CheckServiceExists);
                string Run(params string[] units) => units.All(Service.CheckServiceRunning) ? ResourceControl.LoadResString(52779, "运行") : ResourceControl.LoadResString(52782, "停止");
                int Use(bool on) => on ? 52780 : 52781;
                var recs = new List<(ServiceNo no, string name, int use, string run)>
                {
                    (ServiceNo.sysService, ResourceControl.LoadResString(52733, Service.cstServiceName), 0, Run(Service.cstServiceName)),
                    (ServiceNo.sysOption, ResourceControl.LoadResString(52836, ""), 0, "-"),
                    (ServiceNo.OpInterval, ResourceControl.LoadResString(52837, ""), 0, "-"),
                };
                if (commercial)
                {
                    recs.Add((ServiceNo.smsService, ResourceControl.LoadResString(52776, Service.cstSMCServiceName), Use(Global.GetSmsSetting().IfUse), Run(Service.cstSMCServiceName)));
                    recs.Add((ServiceNo.smtpService, ResourceControl.LoadResString(52777, ""), Use(Global.GetSmtpSetting().UseSmtp), "-"));
                    if (Has(Service.cstNFSService)) recs.Add((ServiceNo.NFSService, ResourceControl.LoadResString(52863, "网盘服务"), 0, Run(Service.cstNFSService)));
                }
                if (Has(Service.cstIMService)) recs.Add((ServiceNo.promptService, ResourceControl.LoadResString(52778, ""), Use(Global.UseImServer()), Run(Service.cstIMService)));
                if (Has(Service.cstShareDocService)) recs.Add((ServiceNo.ShareDocService, ResourceControl.LoadResString(52860, "共享文档服务"), Use(Global.UseShareDocServer()), Run(Service.cstShareDocService)));
                if (commercial)
                {
                    if (Has(Service.cstAisService, Service.cstAimService)) recs.Add((ServiceNo.AiService, ResourceControl.LoadResString(87307, "AI助手"), Use(Global.UseAIServer()),
                        Run(Service.cstAisService, Service.cstAimService, Service.cstNginxService)));
                    if (Has(Service.cstESWebService)) recs.Add((ServiceNo.ESWebService, ResourceControl.LoadResString("87325", "ESWeb服务"), 0, Run(Service.cstESWebService)));
                    if (Has(Service.cstESBIService)) recs.Add((ServiceNo.ESBIService, ResourceControl.LoadResString("87326", "ESBI服务"), 0, Run(Service.cstESBIService)));
                }
                rs = string.Join(";", recs.Select(r => $"{(int)r.no},{r.name},{r.use},{r.run}"));
            }
        }
    }
}
