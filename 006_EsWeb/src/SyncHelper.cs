/*
 * Performs a one-shot exchange with a sync main server over TCP. NotifyMainServer resolves the
 * host, connects, sends the UTF-8 message, and reads until the peer closes or a receive fails.
 * RecMsg collects the decoded text, and UnPack cuts out each complete Message block and hands it
 * to DealMsg. DealMsg records success or error and, for a fetchConfig reply, fills the
 * distribution-server fields of m_oESSyncSetting. NotifyMainServer returns that object, and its
 * finally block shuts the socket down on every path.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EsWeb
{
    public class SyncHelper
    {
        private Socket m_oSocket;
        private bool m_bConnSucc;
        /// <summary>
        /// Filled in by DealMsg while RecMsg reads. NotifyMainServer returns it, or sets it to null
        /// when no DistServerIp was received.
        /// </summary>
        private ESSyncSetting m_oESSyncSetting = new ESSyncSetting();
        private ESSyncSettingRepo m_oESSyncSettingRepo = new ESSyncSettingRepo();
        public string ErrMsg = "";
        private ManualResetEvent m_oTimeoutObject = new ManualResetEvent(false);
        /// <summary>
        /// Holds succ or fail from the last message that DealMsg handled.
        /// </summary>
        private CESEnum_ServerValid m_iServerValid = CESEnum_ServerValid.notValid;

        enum CESEnum_ServerValid
        {
            notValid = 1,
            succ = 2,
            fail = 3,
        }
        public SyncHelper(ESSyncSettingRepo settingRepo)
        {
            m_oESSyncSettingRepo = settingRepo;
        }

        /// <summary>
        /// Returns the first IPv4 address that DNS gives for hostname, or hostname unchanged if
        /// there is none.
        /// </summary>
        private static string GetIPAddress(string hostname)
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(hostname);
            foreach (IPAddress item in hostEntry.AddressList)
            {
                if (item.AddressFamily == AddressFamily.InterNetwork)
                {
                    return item.ToString();
                }
            }
            return hostname;
        }

        /// <summary>
        /// Passes each complete message in orgStr to DealMsg in order and returns the unconsumed
        /// tail, so a partial message waits for the next chunk. The closing tag "&lt;/Message&gt;"
        /// is 10 characters, hence the +10. For example, "&lt;Message
        /// a/&gt;x&lt;/Message&gt;&lt;Mess" hands over the first block and returns "&lt;Mess". Text
        /// lacking either tag is returned whole.
        /// </summary>
        private string UnPack(string orgStr)
        {
            var head = orgStr.IndexOf("<Message");
            var tail = orgStr.IndexOf("</Message>");
            if (head == -1 || tail == -1)
            {
                return orgStr;
            }

            while (head != -1 && tail != -1)
            {
                var cutedStr = orgStr.Substring(head, tail - head + 10);
                DealMsg(cutedStr);
                orgStr = orgStr.Substring(tail + 10);
                head = orgStr.IndexOf("<Message");
                tail = orgStr.IndexOf("</Message>");
            }
            return orgStr;
        }

        /// <summary>
        /// Shuts the socket down in both directions only when it is connected. Errors are ignored
        /// so this can run from catch and finally blocks.
        /// </summary>
        public void DisposeSocket()
        {
            try
            {
                if (m_oSocket == null)
                {
                    return;
                }
                if (m_oSocket.Connected)
                {
                    m_oSocket.Shutdown(SocketShutdown.Both);
                }
            }
            catch (Exception)
            {
            }
        }

        public void SendMsg(string msg)
        {
            try
            {
                // Does nothing, without error, when there is no connected socket.
                if (m_oSocket == null || !m_oSocket.Connected)
                {
                    return;
                }

                var outMsg = msg;
                byte[] outBuffer = Encoding.UTF8.GetBytes(outMsg);

                m_oSocket.Send(outBuffer);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// An Err in the message marks the server as failed and stores the error text; otherwise
        /// the server is marked succ. For fetchConfig, the local id is copied only when a server
        /// with the reply's name already exists. Name, address, port, Windows login, password and
        /// root path always come from the reply.
        /// </summary>
        private void DealMsg(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            var oMsg = new SyncMsg();
            oMsg.FromXml(msg);
            if (!string.IsNullOrEmpty(oMsg.Err))
            {
                m_iServerValid = CESEnum_ServerValid.fail;
                this.ErrMsg = oMsg.Err;
                return;
            }

            m_iServerValid = CESEnum_ServerValid.succ;
            if (oMsg.Op == CESEnum_Syncop.fetchConfig)
            {
                var oServer = new ESDistServer();
                if (m_oESSyncSettingRepo.DistServerExists(oMsg.DistServer.DistServerName, ref oServer))
                {
                    m_oESSyncSetting.DistServer.DistServerId = oServer.DistServerId;
                }
                m_oESSyncSetting.DistServer.DistServerName = oMsg.DistServer.DistServerName;
                m_oESSyncSetting.DistServer.DistServerIp = oMsg.DistServer.DistServerIp;
                m_oESSyncSetting.DistServer.DistServerPort = oMsg.DistServer.DistServerPort;
                m_oESSyncSetting.DistServer.WinLogin = oMsg.DistServer.WinLogin;
                m_oESSyncSetting.DistServer.WinPwd = oMsg.DistServer.WinPwd;
                m_oESSyncSetting.DistServer.RootPath = oMsg.DistServer.RootPath;
            }
        }

        /// <summary>
        /// Reads until Receive returns 0 (peer closed). With the 1000 ms ReceiveTimeout, a silent
        /// peer makes Receive throw, which ends the loop through the catch. One decoder is kept
        /// across reads, so a UTF-8 character split between chunks still decodes. Returns only the
        /// text UnPack left unparsed.
        /// </summary>
        private string RecMsg()
        {
            string str = "";
            Decoder decoder = Encoding.UTF8.GetDecoder();
            try
            {
                while (true)
                {
                    byte[] outBuffer = new byte[1024 * 1024 * 2];
                    int iRead = m_oSocket.Receive(outBuffer);
                    if (iRead == 0)
                    {
                        break;
                    }
                    char[] chars = new char[decoder.GetCharCount(outBuffer, 0, iRead)];
                    string recv = new string(chars, 0, decoder.GetChars(outBuffer, 0, iRead, chars, 0));
                    str += recv;
                    str = UnPack(str);
                }
            }
            catch (Exception)
            {
                DisposeSocket();
            }
            return str;
        }

        /// <summary>
        /// Records whether the asynchronous connect left the socket connected, and always signals
        /// m_oTimeoutObject, even on error.
        /// </summary>
        private void CallBackConn(IAsyncResult res)
        {
            try
            {
                if (res != null)
                {
                    Socket oClient = (Socket)res.AsyncState;
                    m_bConnSucc = oClient.Connected;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_oTimeoutObject.Set();
            }
        }

        /// <summary>
        /// 只Get一次，然后释放socket
        /// </summary>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public ESSyncSetting NotifyMainServer(string server, int port, string msg)
        {
            try
            {
                // Host names are resolved first because IPAddress.Parse accepts only literal
                // addresses.
                var isIP = IPAddress.TryParse(server, out _);
                if (!isIP)
                {
                    server = GetIPAddress(server);
                }
                IPEndPoint ipe = new IPEndPoint(IPAddress.Parse(server), port);
                m_oSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // One-second limits bound each send and receive. The receive limit is also what
                // ends RecMsg when the server keeps the connection open.
                m_oSocket.ReceiveTimeout = 1000;
                m_oSocket.SendTimeout = 1000;
                m_bConnSucc = false;
                m_oTimeoutObject.Reset();
                m_oSocket.Connect(ipe as EndPoint);
                if (m_oSocket == null)
                {
                    this.ErrMsg = "connect socket error";
                    return null;
                }
                SendMsg(msg);
                this.RecMsg();
                // Checked after RecMsg because DealMsg writes the reply into m_oESSyncSetting
                // during reading.
                if (string.IsNullOrWhiteSpace(m_oESSyncSetting.DistServer.DistServerIp))
                {
                    m_oESSyncSetting = null;
                }

                return m_oESSyncSetting;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                DisposeSocket();
            }
        }
    }
}
