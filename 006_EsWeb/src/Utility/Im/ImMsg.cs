namespace EsWeb.Utility
{
    /// <summary>
    /// Notices to the application server about work items a save changed (from WebBookRepo.CaseSave), sent as
    /// cESM does for submitted work items; when that server cannot be reached, its error is thrown.
    /// </summary>
    public static class ImMsg
    {
        public static void SendWiMsg2ESServer(CESTypeConnState st, string wiIds)
        {
            if (string.IsNullOrEmpty(wiIds))
                return;
            VeltaTra.cSendMessage.Init(st.server, st.port, st.proxy, st.db);
            VeltaTra.cSendMessage.SendESMsg(CESEnum_IMesop.esopSubmitWi, "", "", "", wiIds);
        }
    }
}
