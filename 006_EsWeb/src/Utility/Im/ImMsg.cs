namespace EsWeb.Utility
{
    /// <summary>
    /// Notices to the application server (ES_Server) about work items a save changed.
    /// ES_Server is the native host program, which this build does not
    /// hold: this is its plain stand-in, and the notice goes nowhere.
    /// </summary>
    public static class ImMsg
    {
        public static void SendWiMsg2ESServer(CESTypeConnState st, string wiIds)
        {
        }
    }
}
