/*
 * Builds the address strings for instant messaging from a user id, server, database, session and
 * local endpoint.
 */
using CLDBCommon;

namespace DorreRen.Public
{
    public static class ModIm
    {
        #region 变量和常量
        public const string cstIMCtxt = "txtX";
        public const string cstIMCCaption = "ESIMC";
        #endregion

        public static string conJid(string uid, string server, string db = "", string sesId = "", string ip = "", int localPort = 0)
        {
            string sRet = "";
            if (!string.IsNullOrEmpty(uid))
            {
                sRet = uid + "@";
            }
            sRet += server;
            if (!string.IsNullOrEmpty(db))
            {
                sRet += "|" + db;
            }
            if (!string.IsNullOrEmpty(sesId))
            {
                sRet += "/" + sesId;
                if (!string.IsNullOrEmpty(ip))
                {
                    sRet += ":" + ip + ":" + localPort.ToString();
                }
            }
            return sRet;
        }
    }
}
