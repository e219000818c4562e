/*
 * Sends instant messages through a static cIMA client, using connection settings held in static
 * fields. Init must run first; until then the server is empty, the port is 0 and the proxy is
 * null. SendESMsg builds an ESOP message whose sender id comes from ConJid and turns a failed send
 * into an exception.
 */
using System.Security.Cryptography;




using System.DirectoryServices;

using CLDBCommon;

namespace VeltaTra
{
    /// <summary>
    /// 调用ESOP服务，发送即时消息
    /// </summary>
    public static class cSendMessage
    {
        private static CLDBCommon.ProxyInfo m_proxy;

        /// <summary>
        /// 初始化连接参数
        /// </summary>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="proxy"></param>
        /// <param name="db"></param>
        public static void Init(string server, int port, CLDBCommon.ProxyInfo proxy, string db = "")
        {
            // Overwrites the shared settings, which affects every later SendESMsg call in the
            // process.
            m_sServer = server;
            m_iPort = port;
            m_sDb = db;
            m_proxy = proxy;
        }

        /// <summary>
        /// 发送ESOPE消息
        /// </summary>
        /// <param name="esop"></param>
        public static void SendESMsg(CESEnum_IMesop esop, string subject = "", string body = "",
            string rcId = "", string wiId = "", string backWis = "", string stopSesIds = "",
            int uid = 0, string sesId = "", CLDBCommon.DBAgent dbAgent=null)
        {
            // The sender id uses uid, server, db and sesId, but no ip.
            cMsgInfo oMsg = new cMsgInfo();
            oMsg.MsgType = CESEnum_IMmsgType.msgEsop;
            oMsg.FromJid = VeltaTra.cSendMessage.ConJid(uid, m_sServer, m_sDb, sesId);
            oMsg.ESop = esop;
            oMsg.ESRcId = rcId;
            oMsg.ESWiId = wiId;
            oMsg.Subject = subject;
            oMsg.Body = body;
            oMsg.BackWi = backWis;
            oMsg.StopSesIds = stopSesIds;
            // On failure, the client's error description and number are raised as
            // ESCustomedException, so callers must catch it rather than check a return value.
            if (!m_oIMA.SendMsg(m_sServer, m_iPort, m_proxy, oMsg, dbAgent))
            {
                throw new ESCustomedException(m_oIMA.ErrDescription, m_oIMA.ErrNumber);
            }
        }

        /// <summary>
        /// 构建Jid
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="server"></param>
        /// <param name="db"></param>
        /// <param name="sesId"></param>
        /// <param name="ip"></param>
        /// <param name="localPort"></param>
        /// <returns></returns>
        public static string ConJid(int uid, string server, string db, string sesId = "", string ip = "", int localPort = 0)
        {
            // Builds "uid@server|db/sesId:ip:port". For example, (7, "srv", "db1", "s9", "host",
            // 80) gives "7@srv|db1/s9:host:80". A uid of 0 drops "7@", an empty db drops "|db1",
            // and ip and port are added only when sesId is not empty.
            string sRet = "";
            if (uid != 0)
            {
                sRet = uid.ToString() + "@";
            }
            sRet += server;
            if (db != "")
            {
                sRet += "|" + db;
            }
            if (sesId != "")
            {
                sRet += "/" + sesId;
                if (ip != "")
                {
                    sRet += ":" + ip + ":" + localPort.ToString();
                }
            }
            return sRet;
        }


        private static cIMA m_oIMA = new cIMA();
        private static string m_sServer = "";
        private static int m_iPort = 0;
        private static string m_sDb = "";

    }
}
