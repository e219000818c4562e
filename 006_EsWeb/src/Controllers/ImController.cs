/*
 * Links a logged-in web session to the instant-messaging service and hands that service's messages
 * to the browser. GetIm opens one IM client per session, stores it in SessionState, signs it in,
 * and subscribes DealImMsg to its messages. The WebSocketType setting decides how DealImMsg
 * delivers each message. With "1" it pushes the message over the session's WebSocket. With "2" it
 * queues the message in the "ImMsg" cache entry, which GetImMsg long-polls and drains.
 * GetWebSocketInfo gives the client the host, port and session id it needs to connect.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using EsWeb.Models;
using EsWeb.Utility;


using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using Microsoft.AspNetCore.Http;

namespace EsWeb.Controllers
{
    [Auth]
    public class ImController : BaseApiController
    {
        public ApiResult GetIm()
        {
            ESSysSettingRepo ss = new ESSysSettingRepo();
            ss.Connect(st, "", "");
            ESImSetting oSetting = ss.GetIm();
            // When the IM settings are missing or UseIm is off, the result is has=false and no
            // client is created.
            if (oSetting == null || !oSetting.UseIm)
            {
                return Api(new { has = false });
            }
            // The client is keyed by "im " plus the session id, so repeat calls in the same
            // session reuse the stored client and do not open a second connection.
            var oExist = SessionState.Instance["im " + st.loginInfo.sesId];
            var exist = oExist != null;
            if (!exist)
            {
                var iport = oSetting.GetConnPort(st.server);
                var imClient = EsWeb.Utility.Im.ImClient.Connect(st.server, iport);
                if (imClient != null)
                {
                    // The handler is subscribed before the login message is sent, so replies to
                    // ALogin are not missed. When Connect returns null, nothing is stored and
                    // exist stays false.
                    imClient.Recv += DealImMsg;
                    imClient.Send(CreateImLoginMsg(CESEnum_IMesop.ALogin).ToXml());
                    SessionState.Instance["im " + st.loginInfo.sesId] = imClient;
                    exist = true;
                }
            }
            return Api(new { has = true, exist = exist, wt = Util.GetSetting("WebSocketType", "0") });
        }

        public ApiResult GetWebSocketInfo()
        {
            string host = EsWeb.Utility.Extensions.GetHost(Request);
            // The port is removed from the host: "srv:8080" becomes "srv". The WebSocket port
            // comes from the WebSocketPort setting instead.
            if (host.Contains(":"))
            {
                host = Util.ToArray(host, ":")[0];
            }
            return Api(new { wt = Util.GetSetting("WebSocketType", "0"), ip = host, port = Util.GetSetting("WebSocketPort", ""), sesId = st.loginInfo.sesId });
        }

        /// <summary>
        /// This long-polls for messages. With wt=15 it reads the cache up to 16 times with a
        /// 1-second sleep between reads, about 15 seconds in the worst case. When messages exist,
        /// the whole dictionary is returned and its cache entry removed; otherwise an empty result
        /// comes back.
        /// </summary>
        public ApiResult GetImMsg(int wt = 15)
        {
            var times = 0;
            var msg = Cache.Get<Dictionary<DateTime, object>>("ImMsg");
            while (msg == null)
            {
                if (times >= wt)
                {
                    break;
                }
                times += 1;
                Thread.Sleep(1000);
                msg = Cache.Get<Dictionary<DateTime, object>>("ImMsg");
            }
            if (msg != null)
            {
                Cache.Remove<Dictionary<DateTime, object>>("ImMsg");
                return Api(msg);
            }
            else
                return Api();
        }

        /// <summary>
        ///     处理待办消息
        /// </summary>
        private void DealImMsg(cMsgInfoNew oMsg)
        {
            // Only Msg-type bodies are cut down: a 250-character body becomes its first 200
            // characters plus "...". originBody always keeps the full text.
            object oMsgModel = new
            {
                time = DateTime.Now.ToLongTimeString(),
                from = oMsg.MsgInfo.FromDisp,
                body = oMsg.MsgInfo.SourceType == CESEnum_ImQSourceType.Msg
                    ? oMsg.MsgInfo.Body.Length > 200
                        ? oMsg.MsgInfo.Body.Substring(0, 200) + "..."
                        : oMsg.MsgInfo.Body
                    : oMsg.MsgInfo.Body,
                originBody = oMsg.MsgInfo.Body,
                sourceId = oMsg.MsgInfo.SourceId,
                sourceType = oMsg.MsgInfo.SourceType,
                esOp = oMsg.MsgInfo.ESop,
                stopSesId = st.loginInfo.sesId,
            };

            if (new List<CESEnum_ImQSourceType>() { CESEnum_ImQSourceType.AddupTodo, CESEnum_ImQSourceType.Todo, CESEnum_ImQSourceType.Untread }.Contains(oMsg.MsgInfo.SourceType))
            {
                var o = new cESM();
                o.Connect(st, "", "");
                var a = o.GetToDoInfo(oMsg.MsgInfo.SourceId, st.loginInfo.userId).Split('_');
                oMsgModel = Util.Mixin(oMsgModel, new { specific = a[0], });
            }

            if (Util.GetSetting("WebSocketType", "0") == "2")
            {
                var msgs = Cache.Get<Dictionary<DateTime, object>>("ImMsg");
                if (msgs == null)
                {
                    msgs = new Dictionary<DateTime, object>();
                }
                var key = DateTime.Now;
                // Keys are arrival times, and a clash is moved forward one tick at a time, so two
                // messages that share DateTime.Now are both kept in order. This store is used only
                // when WebSocketType is "2".
                while (msgs.ContainsKey(key))
                {
                    key = key.AddTicks(1);
                }
                msgs.Add(key, oMsgModel);
                Cache.Set("ImMsg", msgs);
            }
            else if (Util.GetSetting("WebSocketType", "0") == "1")
            {
                var oS = JsonConvert.SerializeObject(oMsgModel, Util._jsonSerializerSettings);
                var bS = WebSocketConfig.SendMsg2Client(st.loginInfo.sesId, oS);
                // A failed push is tried once more after a 5-second wait, on this thread. If
                // WebSocketType is neither "1" nor "2", the message is not delivered at all.
                if (!bS)
                {
                    Thread.Sleep(5000);
                    WebSocketConfig.SendMsg2Client(st.loginInfo.sesId, oS);
                }
            }
        }

        private void test()
        {
            var oImQ = new ESImQ();
            oImQ.Connect(st, "", "");
            var oF = new CESType_ImFilter();
            oF.State = CESEnum_ImQSendState.None;
            oF.Content = "20请及时填报 @ 模板。";
            var cnt = 0;
            var ors = oImQ.GetAll(oF, ref cnt, 0, 0, 0, "", 0, 0);
            if (ors.eof)
            {
                return;
            }

            var oMsg = new cMsgInfoNew();
            oMsg.MsgInfo.FromDisp = "aaa";
            oMsg.MsgInfo.SourceId = "173.1";
            oMsg.MsgInfo.SourceType = (CESEnum_ImQSourceType)21;
            oMsg.MsgInfo.Body = ors.get_fieldsText("内容", "");
            DealImMsg(oMsg);
        }
        /// <summary>
        /// Builds the message that signs the session into the IM service, using the identity held
        /// by the connection. IsIm is false, and StopSesIds is empty unless a caller passes a
        /// value.
        /// </summary>
        private cMsgInfoNew CreateImLoginMsg(CESEnum_IMesop op, string stopSesIds = "")
        {
            var n = new cMsgInfoNew
            {
                UserInfo = new UserInfo
                {
                    SessionId = thisConn.m_stateForBradeTix.loginInfo.sesId,
                    Uid = thisConn.m_stateForBradeTix.loginInfo.userId.ToString(),
                    Server = thisConn.m_stateForBradeTix.server,
                    Db = thisConn.m_stateForBradeTix.db,
                    UserLogin = thisConn.m_stateForBradeTix.loginInfo.userLogin,
                    UserName = thisConn.m_stateForBradeTix.loginInfo.userName,
                    IsIm = false
                },
                MsgInfo = new MsgInfo
                {
                    ESop = op,
                    StopSesIds = stopSesIds
                }
            };
            return n;
        }
    }
}
