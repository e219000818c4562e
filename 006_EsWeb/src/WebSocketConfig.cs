/*
 * Runs an optional Fleck WebSocket server through which the server pushes messages to browser
 * pages and logs out sessions whose page was closed. Two maps under one lock link a session id to
 * a client address and a client address to its live connection. Clients register with
 * '0|sessionId' and leave with '1|…'. When a socket closes, a 20-second timer checks whether the
 * session is back on a live connection and logs it out through WebCore.Logout if not.
 * SendMsg2Client follows both maps to reach a session.
 */
using System.Collections.Generic;
using System.Linq;
using Fleck;
using Microsoft.AspNetCore.Http;
using EsWeb.Models;
using EsWeb.Utility;

namespace EsWeb
{
    public class WebSocketConfig
    {
        /// <summary>
        /// ws://0.0.0.0:5224
        /// </summary>
        private static WebSocketServer wss;

        /// <summary>
        /// key:userName or hostname, value: host
        /// </summary>
        static Dictionary<string, string> m_oUserAddr = new Dictionary<string, string>();

        /// <summary>
        /// key:host, value: socket
        /// </summary>
        static Dictionary<string, IWebSocketConnection> m_oUserSocket = new Dictionary<string, IWebSocketConnection>();

        /// <summary>
        /// Guards both dictionaries; every read and write of them in this class takes this lock.
        /// </summary>
        private static readonly object m_oLock = new object();

        /// <summary>
        /// Starts only when WebSocketType is '1', the default, on WebSocketPort, default 5224. With
        /// Ssl set in ws.config it listens as wss with the configured certificate, and falls back
        /// to plain ws if the certificate cannot be loaded. Connections are keyed by socket.Addr(),
        /// so a new connection from the same address replaces the old one in m_oUserSocket.
        /// </summary>
        public static void Init()
        {
            string wsType = Util.GetSetting("WebSocketType", "1");
            if (wsType != "1")
            {
                return;
            }
            string host = "0.0.0.0";
            string wsPort = Util.GetSetting("WebSocketPort", "5224");
            if (string.IsNullOrEmpty(wsPort)) return;

            WebSocketSetting eSWebSocket = WebSocketSetting.FromXmlFile(Util.MapPath("~/ws.config"));
            if (!eSWebSocket.Ssl)
            {
                wss = new WebSocketServer(string.Format("ws://{0}:{1}", host, wsPort));
            }
            else
            {
                wss = new WebSocketServer(string.Format("wss://{0}:{1}", host, wsPort)); //证书对应的是域名
                try
                {
                    wss.Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(eSWebSocket.Cert, eSWebSocket.Pw);
                }
                catch
                {
                    wss = new WebSocketServer(string.Format("ws://{0}:{1}", host, wsPort));
                }
            }

            wss.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    lock (m_oLock)
                    {
                        IWebSocketConnection tempSocket = null;
                        if (m_oUserSocket.TryGetValue(socket.Addr(), out tempSocket))
                        {
                            m_oUserSocket.Remove(socket.Addr());
                        }
                        m_oUserSocket.Add(socket.Addr(), socket);
                    }
                };
                // The connection is dropped, and a logout timer starts for the first session
                // mapped to this address, or none when no session registered. The session mapping
                // stays so CheckTerminate can still find it.
                socket.OnClose = () => {
                    lock (m_oLock)
                    {
                        m_oUserSocket.Remove(socket.Addr());
                        StartTimerWaitTerminate(m_oUserAddr.FirstOrDefault(q => q.Value == socket.Addr()).Key);
                    }
                };
                socket.OnMessage = message => { DealRecMeg(message, socket.Addr()); };
            });

        }

        /// <summary>
        /// 处理客户端发送过来的消息
        /// </summary>
        /// <param name="message">消息格式 0|ning 表示 网页ning加入了监听,1|ning 表示网页ning要退出监听</param>
        /// <param name="addr"></param>
        static void DealRecMeg(string message, string addr)
        {
            // '0|id' maps the session id to this address, replacing an older address. '1|…' from a
            // known connection removes the session mapped to this address and closes the socket.
            // Malformed messages, such as one without '|', throw inside and are ignored.
            try
            {
                string[] temps = message.Split('|', System.StringSplitOptions.None);
                lock (m_oLock)
                {
                    if (temps[0] == "0")
                    {//ning进入监听
                        string sessionId = temps[1];
                        if (m_oUserAddr.ContainsKey(sessionId))
                            m_oUserAddr[sessionId] = addr;
                        else
                            m_oUserAddr.Add(sessionId, addr);
                    }
                    else if (temps[0] == "1" && m_oUserSocket.ContainsKey(addr))
                    {//ning退出监听
                        m_oUserAddr.Remove(m_oUserAddr.FirstOrDefault(q => q.Value == addr).Key);

                        IWebSocketConnection tempSocket = m_oUserSocket[addr];
                        m_oUserSocket.Remove(addr);
                        tempSocket.Close();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One-shot timer: CheckTerminate runs once after 20000 ms with the session id as its
        /// state, and a period of 0 means no repeat.
        /// </summary>
        static void StartTimerWaitTerminate(string sessionId)
        {
            if (sessionId == null || string.IsNullOrEmpty(sessionId.ToString())) return;

            System.Threading.Timer sw = new System.Threading.Timer(
                new System.Threading.TimerCallback(CheckTerminate),
                sessionId, 20000, 0);
        }

        /// <summary>
        /// Logs the session out only if it is still mapped and its address has no connection or an
        /// unavailable one, that is, the page did not reconnect from that address in time. Both
        /// mappings are removed under the lock, and the logout itself runs outside it.
        /// </summary>
        static void CheckTerminate(object sessionId)
        {
            try
            {
                if (sessionId == null || string.IsNullOrEmpty(sessionId.ToString())) return;
                string sessionKey = sessionId.ToString();
                string addr = "";
                lock (m_oLock)
                {
                    if (!m_oUserAddr.TryGetValue(sessionKey, out addr)) return;
                    if (!_CheckNeedTerminate(addr)) return;

                    //终止会话
                    if (m_oUserSocket.ContainsKey(addr)) m_oUserSocket.Remove(addr);
                    m_oUserAddr.Remove(sessionKey);
                }
                TerminateSession(sessionKey);
            }
            catch { }
        }

        private static bool _CheckNeedTerminate(string addr)
        {
            if (!m_oUserSocket.ContainsKey(addr) || (m_oUserSocket[addr] != null && !m_oUserSocket[addr].IsAvailable))
                return true;

            return false;
        }

        /// <summary>
        /// Loads the session from ESSystem through the static connection state, with its db set
        /// there, and logs it out with the reason 'Close Browser,' plus the id. An unknown session
        /// and any error are ignored.
        /// </summary>
        private static void TerminateSession(string sesId)
        {
            if (string.IsNullOrEmpty(sesId)) return;

            try
            {
                CESTypeConnState conn = EsWeb.Models.StateManager.StaticConn;
                conn.db = "ESSystem";
                ESSessionRepo repo = new ESSessionRepo(); repo.Connect(conn);
                CESType_Session ses = repo.GetOne(sesId);
                if (ses == null) return;

                EsWeb.Utility.ESWebCore.WebCore.Logout(conn, null, ses, "Close Browser," + sesId);
            }
            catch { }
        }

        /// <summary>
        /// 发送消息至客户端
        /// </summary>
        /// <param name="sesId"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool SendMsg2Client(string sesId, string msg)
        {
            // Sends msg to the session's mapped connection when it is available and returns true.
            // A missing mapping, an unavailable connection or an exception from Send leads to one
            // more try, and then false.
            for (int i = 1; i <= 2; i++)
            {
                try
                {
                    lock (m_oLock)
                    {
                        if (m_oUserAddr.ContainsKey(sesId))
                        {
                            string addr = m_oUserAddr[sesId];
                            if (m_oUserSocket.ContainsKey(addr) && m_oUserSocket[addr].IsAvailable)
                            {
                                m_oUserSocket[addr].Send(msg);
                                return true;
                            }
                        }
                    }
                }
                catch { }
            }
            return false;
        }

    }
}
