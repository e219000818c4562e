/*
 * Sends control messages to the instant-messaging server through cIMA. sendESMsg packs the message
 * type, the current connection fields and the caller's values into attributes of an <x> element.
 * Unregister messages are sent at once; the rest are queued as XML text. A DispatcherTimer flushes
 * the queue every 10 seconds, and sendMsg parses each string back into a cMsgInfo. m_oXml is
 * shared by creating and parsing, and both run on the dispatcher thread.
 */
using System.Xml;

namespace DorreRen.Public
{
    public class SendMsg
    {
        /// <summary>
        /// Pending messages as serialized XML, drained by TimerTick.
        /// </summary>
        private List<string> m_cMsgToSend = new List<string>();
        /// <summary>
        /// True while TimerTick is draining, so that sendESMsg does not turn the timer back on
        /// mid-flush.
        /// </summary>
        private bool m_bWait;
        private Avalonia.Threading.DispatcherTimer Timer;
        private nint Handle;
        private XmlDocument m_oXml = new XmlDocument();
        private cIMA m_oX = new cIMA();

        public SendMsg(nint handle)
        {
            Handle = handle;
            if (Timer == null)
            {
                // Created disabled but started at once; Start enables it, so ticks begin 10
                // seconds after construction.
                Timer = new Avalonia.Threading.DispatcherTimer()
                {
                    Interval = TimeSpan.FromSeconds(10),
                    IsEnabled = false
                };
                Timer.Tick += (s, e) =>
                {
                    TimerTick();
                };
                Timer.Start();
            }
        }

        /// <summary>
        /// An empty queue returns with the timer left running. Otherwise the timer is paused and
        /// the queue is sent from the last item to the first, removing each after it is sent.
        /// Walking backwards keeps the remaining indexes valid, and it means [A, B] is sent as B
        /// then A.
        /// </summary>
        private void TimerTick()
        {
            if (m_cMsgToSend.Count == 0)
            {
                return;
            }
            Timer.IsEnabled = false;
            m_bWait = true;
            for (int i = m_cMsgToSend.Count - 1; i > -1; i--)
            {
                sendMsg(m_cMsgToSend[i]);
                m_cMsgToSend.RemoveAt(i);
            }
            m_bWait = false;
            Timer.IsEnabled = true;
        }

        /// <summary>
        /// imEsReg maps to "reg", imEsUnReg to "unreg" and any other op to "resend". The numeric op
        /// is also stored, so sendMsg can restore the exact enum value.
        /// </summary>
        public void sendESMsg(CESEnum_IMesop esop, string subject = "", string body = "",
            string rcId = "", string wiId = "", string backWis = "", string stopSesIds = "")
        {
            string sMType = "";
            XmlElement elX = m_oXml.CreateElement("x");
            switch (esop)
            {
                case CESEnum_IMesop.imEsReg:
                    sMType = "reg";
                    break;
                case CESEnum_IMesop.imEsUnReg:
                    sMType = "unreg";
                    break;
                default:
                    sMType = "resend";
                    break;
            }
            //类型：reg-登录， unreg-登出，resend-要求服务器重发未签好名的信
            elX.SetAttribute("type", sMType);
            // ToInt32 throws on a 64-bit handle that does not fit in 32 bits.
            elX.SetAttribute("hwnd", Handle.ToInt32().ToString());
            elX.SetAttribute("uid", Global.g_connState.uid);
            elX.SetAttribute("server", Global.g_connState.server);
            elX.SetAttribute("db", Global.g_connState.db);
            elX.SetAttribute("sid", Global.g_connState.loginInfo.sesId);
            elX.SetAttribute("uName", Global.g_connState.loginInfo.userName);
            elX.SetAttribute("Port", Global.g_connState.port.ToString());
            elX.SetAttribute("esop", ((int)esop).ToString());
            elX.SetAttribute("esRcId", rcId);
            elX.SetAttribute("esWiId", wiId);
            elX.SetAttribute("subject", subject);
            elX.SetAttribute("body", body);
            elX.SetAttribute("backWi", backWis);
            elX.SetAttribute("stopSesIds", stopSesIds);
            // Unregister bypasses the queue and is sent immediately, ahead of anything still
            // waiting.
            if (esop == CESEnum_IMesop.imEsUnReg)
            {
                sendMsg(elX.OuterXml);
            }
            else
            {
                m_cMsgToSend.Add(elX.OuterXml);
            }

            // Re-enables the timer so the queued message goes out on a later tick; skipped while a
            // flush is in progress.
            if (!m_bWait)
            {
                Timer.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reloads the shared m_oXml from the queued string and copies its attributes into a
        /// cMsgInfo. The sender address is rebuilt from the current global connection state rather
        /// than from the stored attributes.
        /// </summary>
        private void sendMsg(string msg)
        {
            XmlElement elX = null;
            m_oXml.LoadXml(msg);
            elX = m_oXml.DocumentElement;
            string sMType = elX.GetAttribute("type");
            int hwnd = int.Parse(elX.GetAttribute("hwnd"));
            string uid = elX.GetAttribute("uid");
            string server = elX.GetAttribute("server");
            string db = elX.GetAttribute("db");
            string sid = elX.GetAttribute("sid");
            string uName = elX.GetAttribute("uName");
            int port = int.Parse(elX.GetAttribute("Port"));

            cMsgInfo oMsg = new cMsgInfo();
            oMsg.Tag = "message";
            oMsg.MsgType = CESEnum_IMmsgType.imMsgEs;
            oMsg.FromJid = ModIm.conJid(Global.g_connState.uid, Global.g_connState.server, Global.g_connState.db, Global.g_connState.loginInfo.sesId, "127.0.0.1");
            oMsg.ESop = (CESEnum_IMesop)int.Parse(elX.GetAttribute("esop"));
            oMsg.ESRcId = elX.GetAttribute("esRcId");
            oMsg.ESWiId = elX.GetAttribute("esWiId");
            oMsg.Subject = elX.GetAttribute("subject");
            oMsg.Body = elX.GetAttribute("body");
            // Optional fields are set only when non-empty, so cMsgInfo keeps its own defaults
            // otherwise.
            if (!string.IsNullOrEmpty(elX.GetAttribute("backWi")))
            {
                oMsg.BackWi = elX.GetAttribute("backWi");
            }

            if (!string.IsNullOrEmpty(elX.GetAttribute("stopSesIds")))
            {
                oMsg.StopSesIds = elX.GetAttribute("stopSesIds");
            }

            // A failed send is only logged with cIMA's error number and text; it is not put back
            // in the queue.
            if (!m_oX.SendMsg(Global.g_connState.server, Global.g_connState.port, Global.g_connState.proxy, oMsg))
            {
                BradeTix.Public.CesDebug.UnitTest_DEBUG("SendMsg error:" + m_oX.ErrNumber.ToString() + ", " + m_oX.ErrDescription);
            }
        }
    }
}
