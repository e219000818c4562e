/*
 * Sends notifications to an IM server and defines the XML messages exchanged with it. cIMA sends
 * either synchronously through a DBAgent (SendMsg, errors reported through SetErr) or through a
 * raw TCP socket on a background thread (the static SendTerminateSessionMsg2ESImServer and
 * SendMsgNotify methods). The static senders first record a proxy from the connection state into
 * shared static fields, then resolve the server to an IPv4 address and read the IM port from
 * system settings. cMsgInfo writes and reads an older message layout. cMsgInfoNew carries UserInfo
 * and MsgInfo parts under a Message root, and SyncMsg carries a sync operation with DistServer
 * details. Socket sends are fire-and-forget: their errors are dropped.
 */
using CLDBCommon;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace ESService
{
    #region 与ESImServer通信

    public class cIMA : ESBaseObj
    {
        /// <summary>
        /// Shared by every static send. The proxy is recorded once, from the first connection state
        /// with an enabled proxy; later states cannot change it while m_setProxyDone stays true.
        /// </summary>
        private static bool m_setProxyDone = false;
        private static ProxyInfo m_proxy = new ProxyInfo(ProxyType.Disable, "", 0);

        public override DBMSTypes DBMSType2 { get; set; }

        public bool SendMsg(string server, int port, ProxyInfo proxy, cMsgInfo msg, DBAgent dbAgent = null)
        {
            // A caller-supplied agent is used as is, but the finally block disposes it as well, so
            // it cannot be reused after this call.
            DBAgent oCli = dbAgent != null ? dbAgent : new DBAgent();
            try
            {
                oCli.Init(server + ":" + port.ToString(), proxy);

                if (!oCli.SendMsg(msg.ToXml()))
                {
                    // A failed send becomes an exception so that the single catch below records
                    // it.
                    throw new ESCustomedException(oCli.ErrDesc, oCli.ErrNum);
                }

                return true;
            }
            catch (Exception e)
            {
                // Error 39300 carries both the exception text and the message XML; the method then
                // reports false instead of throwing.
                SetErr(39300, new string[] { e.Message + ", " + msg.ToXml() });
                return false;
            }
            finally
            {
                oCli?.Dispose();
            }
        }

        /// <summary>
        /// 通知ES-IM Server 某个会话终止事件
        /// </summary>
        /// <param name="st"></param>
        /// <param name="sesIds"></param>
        public static void SendTerminateSessionMsg2ESImServer(CESTypeConnState st, string sesIds)
        {
            // Only an enabled proxy is recorded; a disabled proxy leaves any earlier recorded
            // value in place.
            if (st.proxy != null && st.proxy.type != ProxyType.Disable && !m_setProxyDone)
            {
                lock (m_proxy)
                {
                    m_proxy = st.proxy;
                    m_setProxyDone = true;
                }
            }

            // Only the session IDs and the terminate operation are set; the UserInfo fields stay
            // at their defaults.
            cMsgInfoNew oMsg = new cMsgInfoNew();
            oMsg.MsgInfo.StopSesIds = sesIds.ToString();
            oMsg.MsgInfo.ESop = CESEnum_IMesop.esopSesTerminate;

            // DBAgent不允许嵌套使用，必须使用socket进行通信
            Thread thrd = new Thread(new ParameterizedThreadStart(Send2Server));
            // As a background thread it does not keep the process alive if the send is still
            // pending at exit.
            thrd.IsBackground = true;
            // A thread start takes one object, so IP, port and XML are joined with "|" for
            // Send2Server to split. GetIp and GetPort run on the calling thread, so DNS or
            // settings exceptions reach this method's caller.
            object pa = GetIp(st.server) + "|" + GetPort(st).ToString() + "|" + oMsg.ToXml();
            thrd.Start(pa);
        }
        
        public static void SendMsgNotify(CESTypeConnState st, CESEnum_IMesop msgType)
        {
            // As in SendTerminateSessionMsg2ESImServer, a null st.proxy is treated as no proxy.
            if (st.proxy != null && st.proxy.type != ProxyType.Disable && !m_setProxyDone)
            {
                lock (m_proxy)
                {
                    m_proxy = st.proxy;
                    m_setProxyDone = true;
                }
            }

            cMsgInfoNew oMsg = new cMsgInfoNew();
            // Only the operation code is set; the receiver learns nothing else from this message.
            oMsg.MsgInfo.ESop = msgType;

            // DBAgent不允许嵌套使用，必须使用socket进行通信
            Thread thrd = new Thread(new ParameterizedThreadStart(Send2Server));
            thrd.IsBackground = true;
            object pa = GetIp(st.server) + "|" + GetPort(st).ToString() + "|" + oMsg.ToXml();
            thrd.Start(pa);
        }

        public static void SendMsgNotify(CESTypeConnState st, cMsgInfoNew m)
        {
            if (st.proxy != null && st.proxy.type != ProxyType.Disable && !m_setProxyDone)
            {
                lock (m_proxy)
                {
                    m_proxy = st.proxy;
                    m_setProxyDone = true;
                }
            }

            // DBAgent不允许嵌套使用，必须使用socket进行通信
            Thread thrd = new Thread(new ParameterizedThreadStart(Send2Server));
            thrd.IsBackground = true;
            // The caller's message is sent as given, with no fields added.
            object pa = GetIp(st.server) + "|" + GetPort(st).ToString() + "|" + m.ToXml();
            thrd.Start(pa);
        }

        public static string GetIp(string server)
        {
            if (ComputerHelper.IsLocalHost(server))
            {
                return "127.0.0.1";
            }
            if (!IPAddress.TryParse(server, out var _))
            {
                return GetIPAddress(server);
            }
            return server;
        }

        private static int GetPort(CESTypeConnState st)
        {
            // Opens a settings repository on the caller's connection state each time; a missing IM
            // setting raises ErrInfo through ThrowError1.
            ESSysSettingRepo obj = new ESSysSettingRepo();
            obj.Connect(st);
            ESImSetting imsetting = obj.GetIm();
            if (imsetting == null)
            {
                ThrowError1(obj.ErrInfo);
            }
            // The port depends on the server name, so different servers in the same settings can
            // use different ports.
            return imsetting.GetConnPort(st.server);
        }

        private static void Send2Server(object param)
        {
            // At most three pieces are split off, so a "|" inside the XML payload stays in the
            // message.
            string[] pa = param.ToString().Split(new char[] { '|' }, 3);
            // The port text comes from GetPort and is parsed back to an int.
            _Send2Server(pa[0], int.Parse(pa[1]), pa[2]);
        }

        #region 处理IMServer发出的通知和帮助
        private static string GetIPAddress(string hostname)
        {
            // Dns.GetHostEntry throws for a name it cannot resolve, and that exception goes to the
            // caller of GetIp.
            IPHostEntry iphe = Dns.GetHostEntry(hostname);
            foreach (IPAddress ip in iphe.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return hostname;
        }


        /// <summary>
        /// Uses the recorded proxy when one is set, otherwise a direct IPv4 TCP connection. Any
        /// exception is dropped, so the caller never learns whether delivery worked.
        /// </summary>
        private static void _Send2Server(string ip, int port, string msg)
        {
            try
            {
                Socket so;
                //经过代理才能INET访问
                if (m_proxy.type != ProxyType.Disable)
                {
                    so = HttpSocket.connectViaHTTPProxy(ip, port, m_proxy.server, m_proxy.port, m_proxy.userName, m_proxy.userPwd);
                }
                else
                {
                    IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ip), port); // define ip address and port
                    so = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); // socket declaration
                    so.Connect(ep); // connect agent to specified server port number
                }
                // The message is UTF-8 with no length prefix or delimiter; only the shutdown that
                // follows marks its end.
                byte[] bt = System.Text.Encoding.UTF8.GetBytes(msg); // encode string to byte
                so.Send(bt); // server can receive the byte and decode the byte to string correctly
                so.Shutdown(SocketShutdown.Both);
            }
            catch (Exception) { }
        }
        #endregion

    }

    /// <summary>
    /// Fields of the older IM message layout. ToXml writes them as attributes and child elements of
    /// a root named by Tag, and FromXml reads them back.
    /// </summary>
    public class cMsgInfo : ESBaseObj
    {
        public override DBMSTypes DBMSType2 { get; set; }

        #region 属性
        public string Tag = "";
        public string FromJid = "";
        public string FromDisp = "";
        public string ToJid = "";
        public string Subject = "";
        public string Body = "";
        public CESEnum_IMmsgType MsgType;  //chat/groupchat
        public CESEnum_IMesop ESop;        //esopGlobalMeetingCreate
        public string ESRcId = "";
        public string ESWiId = "";  //workitem id
        public string BackWi = "";  //（催办时没有工作项，工作项处理结果为通过或者回退，并将下一环节的工作项设为BackWi)
        public string StopSesIds = "";  //要终止的会话ID,逗号分隔, 会话管理使用
        public CESEnum_IMmsgOp Op;   //cap_imMsgOp
        public string Id = "";   //会话目标ID
        #endregion

        /// <summary>
        /// Used only as a factory and parser; the elements ToXml creates are never appended to it,
        /// so repeated calls do not accumulate content.
        /// </summary>
        private XmlDocument m_oXml = new XmlDocument();

        public cMsgInfo()
        {
            this.Tag = "message";
        }

        public string ToXml()
        {
            try
            {
                // Output shape: <message type from fromDisp to><esop rcId wiId backWi
                // stopSesIds>op</esop><subject/><body/></message>. Op and Id are not written here,
                // though FromXml reads them from an op element.
                XmlElement oRoot = this.m_oXml.CreateElement(this.Tag);
                oRoot.SetAttribute("type", ((int)MsgType).ToString());
                oRoot.SetAttribute("from", this.FromJid);
                oRoot.SetAttribute("fromDisp", this.FromDisp);
                oRoot.SetAttribute("to", this.ToJid);

                XmlElement esop = this.m_oXml.CreateElement("esop");
                esop.SetAttribute("rcId", this.ESRcId);
                esop.SetAttribute("wiId", this.ESWiId);
                esop.InnerText = ((int)ESop).ToString();
                esop.SetAttribute("backWi", this.BackWi);
                esop.SetAttribute("stopSesIds", this.StopSesIds);
                oRoot.AppendChild(esop);

                XmlElement oElem = this.m_oXml.CreateElement("subject");
                oElem.InnerText = this.Subject;
                oRoot.AppendChild(oElem);

                XmlElement oElem2 = this.m_oXml.CreateElement("body");
                oElem2.InnerText = this.Body;
                oRoot.AppendChild(oElem2);

                return oRoot.OuterXml;

            }
            catch (Exception e)
            {
                // Failures are recorded through SetErr and reported as an empty string.
                SetErr(e);
                return "";
            }
        }

        public bool FromXml(string s)
        {
            try
            {
                // Returns false for an empty string, for unparsable XML, or when any step throws,
                // such as a missing or non-numeric type attribute.
                if (string.IsNullOrEmpty(s))
                {
                    return false;
                }

                //----------载入XML对象----------
                try
                {
                    this.m_oXml.LoadXml(s);
                }
                catch (Exception e)
                {
                    SetErr(e);
                    return false;
                }
                XmlElement oRoot = this.m_oXml.DocumentElement;
                                
                this.Tag = oRoot.Name;
                MsgType = (CESEnum_IMmsgType)(int.Parse(oRoot.GetAttribute("type")));
                // An empty or missing attribute leaves the field's earlier value, so reusing one
                // instance can carry values over from a previous message.
                if (!string.IsNullOrEmpty(oRoot.GetAttribute("from"))) FromJid = oRoot.GetAttribute("from");
                if (!string.IsNullOrEmpty(oRoot.GetAttribute("fromDisp"))) FromDisp = oRoot.GetAttribute("fromDisp");
                if (!string.IsNullOrEmpty(oRoot.GetAttribute("to"))) ToJid = oRoot.GetAttribute("to");

                if (oRoot.SelectSingleNode("esop") != null)
                {
                    var esop = (XmlElement)oRoot.SelectSingleNode("esop");
                    // When an esop element is present, its text must be an integer or the whole
                    // read fails.
                    ESop = (CESEnum_IMesop)(int.Parse(esop.InnerText));
                    if (!string.IsNullOrEmpty(esop.GetAttribute("rcId"))) ESRcId = esop.GetAttribute("rcId");
                    if (!string.IsNullOrEmpty(esop.GetAttribute("wiId"))) ESWiId = esop.GetAttribute("wiId");
                    if (!string.IsNullOrEmpty(esop.GetAttribute("backWi"))) BackWi = esop.GetAttribute("backWi");
                    if (!string.IsNullOrEmpty(esop.GetAttribute("stopSesIds"))) StopSesIds = esop.GetAttribute("stopSesIds");
                }

                XmlNode oSubject = oRoot.SelectSingleNode("subject");
                if (oSubject != null)
                {
                    Subject = oSubject.InnerText;
                }

                XmlNode oBody = oRoot.SelectSingleNode("body");
                if (oBody != null)
                {
                    Body = oBody.InnerText;
                }

                if (oRoot.SelectSingleNode("op") != null)
                {
                    var op = (XmlElement)oRoot.SelectSingleNode("op");
                    // An empty op element keeps the previous Op value; only the id attribute fills
                    // Id.
                    if (!string.IsNullOrEmpty(op.InnerText)) Op = (CESEnum_IMmsgOp)(int.Parse(op.InnerText));
                    if (!string.IsNullOrEmpty(op.GetAttribute("id"))) Id = op.GetAttribute("id");
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
        }

    }


    /// <summary>
    /// Identifies one connected client session.
    /// </summary>
    public class UserInfo
    {
        public string SessionId;
        public string Uid;
        public string Server;
        public string Db;
        public string ClientIp;
        public int ClientPort;
        public string UserLogin;
        public string UserName;
        public bool IsIm;
        public string ToJid;

        public string Addr()
        {
            return this.ClientIp + ":" + this.ClientPort.ToString();
        }

        public string Jid()
        {
            // Example: Uid "u1", Server "s", Db "d", SessionId "x", ClientIp "ip", ClientPort 5000
            // gives "u1|s|d|x|ip|5000".
            return Uid + "|" + Server + "|" + Db + "|" + SessionId + "|" + ClientIp + "|" + ClientPort.ToString();
        }

        public string UserKey()
        {
            // Example: Uid "U1", Db "Main" gives "u1:main", so keys ignore case.
            return (this.Uid + ":" + this.Db).ToLower();
        }

        public UserInfo()
        {
        }

        public UserInfo(string sessionId, string uid, string server, string db, string clientIp, int clientPort, string userLogin, string userName, bool isIm)
        {
            SessionId = sessionId;
            Uid = uid;
            Server = server;
            Db = db;
            ClientIp = clientIp;
            ClientPort = clientPort;
            UserLogin = userLogin;
            UserName = userName;
            IsIm = isIm;
        }
    }

    public class MsgInfo
    {
        public string Body;
        public CESEnum_IMesop ESop;
        public string StopSesIds;
        public CESEnum_ImQSourceType SourceType;
        public string SourceId;
        public string FromDisp;

        public MsgInfo()
        {
        }
    }

    /// <summary>
    /// Newer message layout: &lt;Message&gt;&lt;UserInfo …/&gt;&lt;MsgInfo
    /// …&gt;&lt;Body/&gt;&lt;/MsgInfo&gt;&lt;/Message&gt;. Unlike cMsgInfo, errors are rethrown to
    /// the caller.
    /// </summary>
    public class cMsgInfoNew
    {
        public UserInfo UserInfo = new UserInfo();
        public MsgInfo MsgInfo = new MsgInfo();

        private XmlDocument m_oXml = new XmlDocument();

        public cMsgInfoNew()
        {
            
        }

        public string ToXml()
        {
            try
            {
                XmlElement oRoot = this.m_oXml.CreateElement("Message");

                // ClientIp and ClientPort are not written here, although FromXml reads them when
                // they are present.
                XmlElement userInfo = this.m_oXml.CreateElement("UserInfo");
                userInfo.SetAttribute("SessionId", this.UserInfo.SessionId);
                userInfo.SetAttribute("Uid", this.UserInfo.Uid);
                userInfo.SetAttribute("Server", this.UserInfo.Server);
                userInfo.SetAttribute("Db", this.UserInfo.Db);
                userInfo.SetAttribute("UserLogin", this.UserInfo.UserLogin);
                userInfo.SetAttribute("UserName", this.UserInfo.UserName);
                userInfo.SetAttribute("IsIm", this.UserInfo.IsIm ? "1" : "0");
                userInfo.SetAttribute("ToJid", this.UserInfo.ToJid);
                oRoot.AppendChild(userInfo);

                XmlElement msgInfo = this.m_oXml.CreateElement("MsgInfo");
                msgInfo.SetAttribute("ESop", ((int)this.MsgInfo.ESop).ToString());
                msgInfo.SetAttribute("StopSesIds", this.MsgInfo.StopSesIds);
                msgInfo.SetAttribute("SourceType", ((int)this.MsgInfo.SourceType).ToString());
                msgInfo.SetAttribute("SourceId", this.MsgInfo.SourceId);
                msgInfo.SetAttribute("FromDisp", this.MsgInfo.FromDisp);
                oRoot.AppendChild(msgInfo);

                XmlElement body = this.m_oXml.CreateElement("Body");
                body.InnerText = this.MsgInfo.Body;
                // Body is nested inside MsgInfo, not under the root, and FromXml looks for it
                // there.
                msgInfo.AppendChild(body);

                return oRoot.OuterXml;

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool FromXml(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s))
                {
                    return false;
                }

                //----------载入XML对象----------
                try
                {
                    this.m_oXml.LoadXml(s);
                }
                catch (Exception e)
                {
                    throw e;
                }
                XmlElement oRoot = this.m_oXml.DocumentElement;

                // Fresh instances are made so that values from an earlier message do not survive.
                // Both the UserInfo and the MsgInfo elements must exist, or the attribute checks
                // below throw.
                UserInfo = new UserInfo();
                MsgInfo = new MsgInfo();
                XmlElement userInfo = (XmlElement)oRoot.SelectSingleNode("UserInfo");
                XmlElement msgInfo = (XmlElement)oRoot.SelectSingleNode("MsgInfo");
                if (userInfo.HasAttribute("SessionId"))UserInfo.SessionId = userInfo.GetAttribute("SessionId");
                if (userInfo.HasAttribute("Uid")) UserInfo.Uid = userInfo.GetAttribute("Uid");
                if (userInfo.HasAttribute("Server")) UserInfo.Server = userInfo.GetAttribute("Server");
                if (userInfo.HasAttribute("Db")) UserInfo.Db = userInfo.GetAttribute("Db");
                if (userInfo.HasAttribute("ClientIp")) UserInfo.ClientIp = userInfo.GetAttribute("ClientIp");
                // ClientPort, ESop and SourceType must be integers when present, or int.Parse
                // throws to the caller.
                if (userInfo.HasAttribute("ClientPort")) UserInfo.ClientPort = int.Parse(userInfo.GetAttribute("ClientPort"));
                if (userInfo.HasAttribute("UserLogin")) UserInfo.UserLogin = userInfo.GetAttribute("UserLogin");
                if (userInfo.HasAttribute("UserName")) UserInfo.UserName = userInfo.GetAttribute("UserName");
                if (userInfo.HasAttribute("IsIm")) UserInfo.IsIm = userInfo.GetAttribute("IsIm") == "1";
                if (userInfo.HasAttribute("ToJid")) UserInfo.ToJid = userInfo.GetAttribute("ToJid");

                if (msgInfo.HasAttribute("ESop")) MsgInfo.ESop = (CESEnum_IMesop)int.Parse(msgInfo.GetAttribute("ESop"));
                if (msgInfo.HasAttribute("StopSesIds")) MsgInfo.StopSesIds = msgInfo.GetAttribute("StopSesIds");
                if (msgInfo.HasAttribute("SourceType")) MsgInfo.SourceType = (CESEnum_ImQSourceType)int.Parse(msgInfo.GetAttribute("SourceType"));
                if (msgInfo.HasAttribute("SourceId")) MsgInfo.SourceId = msgInfo.GetAttribute("SourceId");
                if (msgInfo.HasAttribute("FromDisp")) MsgInfo.FromDisp = msgInfo.GetAttribute("FromDisp");
                XmlNode oBody = msgInfo.SelectSingleNode("Body");
                if (oBody != null)
                {
                    MsgInfo.Body = oBody.InnerText;
                }
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }

    public class DistServer
    {
        public string DistServerName { get; set; }
        public string DistServerIp { get; set; }
        public int DistServerPort { get; set; }
        public string WinLogin { get; set; }
        public string WinPwd { get; set; }
        public string RootPath { get; set; }
    }


    /// <summary>
    /// Message for a synchronization operation; ToXml and FromXml use the same layout, with the
    /// sync fields on a Message root and the server details in a DistServer child element.
    /// </summary>
    public class SyncMsg
    {
        public DistServer DistServer = new DistServer();

        public string Db;
        public string ClientIp;
        public int ClientPort;
        public CESEnum_Syncop Op;

        public string SubServerName;
        public string SubServerNo;
        public string Err;

        public string Addr()
        {
            return this.ClientIp + ":" + this.ClientPort.ToString();
        }

        public string ToXml()
        {
            try
            {
                XmlElement oRoot = this.m_oXml.CreateElement("Message");
                // The operation is written as its integer value and read back through the same
                // integer cast in FromXml.
                oRoot.SetAttribute("Op", ((int)Op).ToString());
                oRoot.SetAttribute("Db", this.Db);

                oRoot.SetAttribute("SubServerName", this.SubServerName);
                oRoot.SetAttribute("SubServerNo", this.SubServerNo);
                oRoot.SetAttribute("Err", this.Err);

                XmlElement distServer = this.m_oXml.CreateElement("DistServer");
                distServer.SetAttribute("DistServerName", this.DistServer.DistServerName);
                distServer.SetAttribute("DistServerIp", this.DistServer.DistServerIp);
                distServer.SetAttribute("DistServerPort", this.DistServer.DistServerPort.ToString());
                distServer.SetAttribute("WinLogin", this.DistServer.WinLogin);
                distServer.SetAttribute("WinPwd", this.DistServer.WinPwd);
                distServer.SetAttribute("RootPath", this.DistServer.RootPath);
                oRoot.AppendChild(distServer);

                return oRoot.OuterXml;

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool FromXml(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s))
                {
                    return false;
                }

                //----------载入XML对象----------
                try
                {
                    this.m_oXml.LoadXml(s);
                }
                catch (Exception e)
                {
                    throw e;
                }
                XmlElement oRoot = this.m_oXml.DocumentElement;

                // DistServer is replaced before reading, and missing attributes fall back to "" or
                // 0 through getNodeAttr's defaults.
                this.DistServer = new DistServer();
                XmlElement oDs = (XmlElement)oRoot.SelectSingleNode("DistServer");
                this.Op = (CESEnum_Syncop)Pubfunc.getNodeAttr(oRoot, "Op", 0);
                this.Db = Pubfunc.getNodeAttr(oRoot, "Db", "");

                SubServerName = Pubfunc.getNodeAttr(oRoot, "SubServerName", "");
                SubServerNo = Pubfunc.getNodeAttr(oRoot, "SubServerNo", "");
                Err = Pubfunc.getNodeAttr(oRoot, "Err", "");

                DistServer.DistServerName = Pubfunc.getNodeAttr(oDs, "DistServerName", "");
                DistServer.DistServerIp = Pubfunc.getNodeAttr(oDs, "DistServerIp", "");
                DistServer.DistServerPort = Pubfunc.getNodeAttr(oDs, "DistServerPort", 0);
                DistServer.WinLogin = Pubfunc.getNodeAttr(oDs, "WinLogin", "");
                DistServer.WinPwd = Pubfunc.getNodeAttr(oDs, "WinPwd", "");
                DistServer.RootPath = Pubfunc.getNodeAttr(oDs, "RootPath", "");

                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Shared by ToXml and FromXml; a FromXml call replaces its content, while ToXml only
        /// creates elements from it.
        /// </summary>
        private XmlDocument m_oXml = new XmlDocument();
    }
    #endregion
}
