/*
 * Exposes anonymous endpoints that push workflow reminders to users through up to three messaging
 * channels (WeChat Work, DingTalk, Feishu), looked up per database name, plus an auto-submit
 * trigger and a URL self-check. Each public action logs its input and delegates to a private
 * method, which returns either an error text or an empty string on success. The action then wraps
 * that text in an HttpResponseMessage built with OK, so callers find failures only in the body.
 * The private senders first resolve each channel's app id from StateManager and get a helper for
 * it. They then load the user or work item through a repository on StateManager.StaticConn with
 * its db switched, and send one JSON message per enabled channel.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Mvc;
using CLDBCommon;
using ESBasic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Mail;
using System.Data;
using System.Threading;
using EsWeb.Models;

namespace ESWeb2.Controllers
{
    /// <summary>
    /// 为移动应用开发的WebApi接口。
    /// </summary>
    [AllowAnonymous]
    public class MbOpenInterfaceController: Controller
    {
        #region 内部接口
        /// <summary>
        /// Sends a plain text reminder to one user and returns an empty string on success or an
        /// error text. Three cases come back as text rather than exceptions: no channel configured
        /// for db, no helper obtainable, and any exception. Each channel is gated twice, by its bit
        /// in targetEnable (Pubfunc.CheckImTargetEnable) and by the user having an id on that
        /// channel. A call can therefore return success while sending nothing.
        /// </summary>
        [HttpPost]
        /// <summary>
        /// 发送提醒
        /// </summary>
        /// <param name="db">源数据库</param>
        /// <param name="uid">接收消息的用户，工作流的uid，或者企业微信账号</param>
        /// <param name="msgTxt">发送的消息文本</param>
        /// <param name="targetEnable">使用targetEnable判断是否发微信消息，微信消息使用bit1标识，钉钉消息用bit2标识，飞书消息用bit3标识</param>
        private string _SendReminder(string db, string uid, string msgTxt, int targetEnable)
        {
            string msgErr; 
            try
            {
                // A negative id or an empty Feishu app id is treated as "no app on that channel";
                // the early return fires only when all three are missing for db.
                int agentId = StateManager.AllWxApps.GetAgentId(db); // 获取微信应用编号
                long dingAgentId = StateManager.AllDingApps.GetAgentId(db); //  获取钉钉应用编号
                string fsAppId = StateManager.AllFsApps.GetFsAppId(db);
                if (agentId < 0 && dingAgentId < 0L && string.IsNullOrEmpty(fsAppId))
                {
                    msgErr = string.Format("{0} 对应的微信应用不存在。", db);
                    StateManager.log.log(msgErr);
                    return msgErr;
                }

                string err = "";
                IWxHelper wxhelper = null;
                // Helpers are requested only for ids above zero, so an id of exactly 0 neither
                // triggers the early return above nor yields a helper. All three calls write into
                // the same err, and that string is what the error below reports.
                if (agentId > 0)
                {
                    wxhelper = StateManager.GetWxHelper(agentId, ref err);
                }
                IDingHelper dinghelper = null;
                if (dingAgentId > 0)
                {
                    dinghelper = StateManager.GetDingHelper(dingAgentId, ref err);
                }
                IFsHelper fshelper = null;
                if (!string.IsNullOrEmpty(fsAppId))
                {
                    fshelper = StateManager.GetFsHelperByAppId(fsAppId, ref err);
                }
                if (wxhelper == null && dinghelper == null && fshelper == null)
                {
                    msgErr = string.Format("Error in _SendReminder({0}): {1}", -1, err);
                    StateManager.log.log(msgErr);
                    return msgErr;
                }

                // The db field is set on the state returned by StateManager.StaticConn before
                // connecting, so the repository reads users from the requested database.
                CESTypeConnState conn = StateManager.StaticConn;
                conn.db = db;
                ESUserRepo repo = new ESUserRepo();
                repo.Connect(conn);

                // The user is looked up by login name; its WxUserId, DingUserId and FsUserId
                // decide which of the three channels below can be reached.
                ESUser user = repo.GetOne(uid, CESEnum_UserFilterType.LoginName);

                // The text arrives URL-encoded and is decoded once as UTF-8, then reused for every
                // channel; e.g. 'a+b%2Cc' becomes 'a b,c'.
                string msgContent_Dec = System.Web.HttpUtility.UrlDecode(msgTxt, System.Text.Encoding.UTF8);

                //发微信消息
                if (wxhelper != null && Pubfunc.CheckImTargetEnable(targetEnable, CESEnum_ImQTargetEnable.Weixin) && !string.IsNullOrEmpty(user.WxUserId))
                {
                    // Anonymous payloads are serialized with Newtonsoft's default settings, so
                    // property names go out exactly as written here (touser, agentid, …), not
                    // camel-cased.
                    object objWxMsg = new
                    {
                        touser = user.WxUserId,
                        toparty = "",
                        totag = "",
                        msgtype = "text",
                        agentid = agentId,
                        textcard = new
                        {
                            content = msgContent_Dec,
                        },
                        safe = 0,
                    };

                    wxhelper.SendWxMessage(agentId, JsonConvert.SerializeObject(objWxMsg));
                }
                //发钉钉消息
                if (dinghelper != null && Pubfunc.CheckImTargetEnable(targetEnable, CESEnum_ImQTargetEnable.Dingding) && !string.IsNullOrEmpty(user.DingUserId))
                {
                    var obj = new
                    {
                        touser = user.DingUserId,
                        agentid = dingAgentId,
                        msg = new
                        {
                            msgtype = "text",
                            text = new
                            {
                                content = msgContent_Dec
                            }
                        }
                    };
                    dinghelper.SendDingMessage(dingAgentId, JsonConvert.SerializeObject(obj));
                }
                //发飞书消息
                if (fshelper != null && Pubfunc.CheckImTargetEnable(targetEnable, CESEnum_ImQTargetEnable.Feishu) && !string.IsNullOrEmpty(user.FsUserId))
                {
                    // Feishu expects content as a JSON string, so the text object is serialized on
                    // its own first and then embedded as a string inside the outer message, which
                    // is serialized a second time.
                    var text = new
                    {
                        text = msgContent_Dec
                    };
                    var objFsMsg = new
                    {
                        receive_id = user.FsUserId,
                        msg_type = "text",
                        content = JsonConvert.SerializeObject(text)
                    };
                    fshelper.SendFsMessage(fsAppId, JsonConvert.SerializeObject(objFsMsg));
                    StateManager.log.log("飞书消息发送完毕。");
                }

                StateManager.log.log(string.Format("Send reminder message to {0}: {1}", uid, msgContent_Dec));
                return "";
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by a helper while sending, is logged and
                // returned as text. Messages already sent on earlier channels stay sent.
                msgErr = "Error in SendReminder: " + ex.Message;
                StateManager.log.log(msgErr);
                return msgErr;
            }
        }
     
        /// <summary>
        /// Reads the prompt template from the db's mobile settings through MbSettingRepository. A
        /// read failure is only logged. A missing or empty template falls back to the built-in text
        /// carrying the two placeholders that both formatters below replace.
        /// </summary>
        private string _GetWorkItemPrompt(string db)
        {
            string prompt = "";
            try
            {
                CESTypeConnState conn = StateManager.StaticConn;
                conn.db = db;
                MbSettingRepository repo = new MbSettingRepository(conn);
                prompt = repo.GetMbSetting().WorkItemPrompt;
            } 
            catch (Exception ex)
            {
                StateManager.log.log("_GetWorkItemPrompt:" + db + "," + ex.Message);
            }
            if (string.IsNullOrEmpty(prompt))
            {
                prompt = "有一项新的 {系统变量.模板名称} 等待您 {系统变量.节点名称}：";
            }
            return prompt;
        }
        
        /// <summary>
        /// Fills the template-name and node-name placeholders from wi.RtName and wi.TaskName and
        /// then appends wi.WiDesc after a CRLF. The result is used as the DingTalk body and as the
        /// Feishu card markdown. E.g. with RtName 'Leave' and TaskName 'Approve', the default
        /// prompt gets those words in place of its placeholders, followed by the description on the
        /// next line.
        /// </summary>
        private string _FormatWorkItemPrompt_ding(string s, TodoItem wi)
        {
            s = s.Replace("{系统变量.模板名称}", wi.RtName).Replace("{系统变量.节点名称}", wi.TaskName);
        
            return string.Format("{0}\r\n{1}", s, wi.WiDesc);
        }

       
        /// Encoding.UTF8.GetByteCount计算utf8长度
        private int Utf8Length(string txt)
        {
            // Lengths here are UTF-8 bytes, not chars, because maxLen in the formatter below is a
            // byte budget; a Chinese character counts 3, an ASCII letter 1.
            return System.Text.Encoding.UTF8.GetByteCount(txt);
        }

        /// <summary>
        /// Builds the HTML description of the WeChat text card within maxLen UTF-8 bytes. The
        /// filled prompt goes in a gray div, then each CRLF-separated line of WiDesc goes in a
        /// normal div until the next one would not fit. The overflowing line is shortened character
        /// by character and ended with '...'. When not even an empty div fits, the last one or two
        /// kept divs are removed and the text of the last removed one is shortened instead. Nothing
        /// after the shortened line is shown.
        /// </summary>
        private string _FormatWorkItemPrompt_Wx(string s, TodoItem wi, int maxLen = 512)
        {
            s = s.Replace("{系统变量.模板名称}", wi.RtName).Replace("{系统变量.节点名称}", wi.TaskName);
            List<string> lstWords = new List<string>();
            lstWords.Add(string.Format("<div class=\"gray\">{0}</div>", s));
            int curUtf8Length = Utf8Length(lstWords[0]);
            string[] rows = System.Text.RegularExpressions.Regex.Split(wi.WiDesc, "\r\n", RegexOptions.IgnoreCase);
            string _strtmp = "<div class=\"normal\">{0}</div>";
            // _lentmp is the wrapper's byte length including the three characters of '{0}', so
            // each row costs its own bytes plus _lentmp - 3 bytes of markup. The wrapper is 29
            // bytes, so a 10-byte row costs 36.
            int _lentmp = Utf8Length(_strtmp);
            foreach (string row in rows)
            {
                // Would this row, wrapped, push the total past maxLen? E.g. with maxLen 512, a
                // running total of 480 and a 10-byte row: 480 + 10 + 26 = 516 > 512, so this row
                // is where the text is cut.
                if (curUtf8Length + Utf8Length(row) + _lentmp - 3 > maxLen)
                {
                    //内容长度超限，在本行截断，若剩余空间不足则向前缩减
                    string strLast = "";
                    // Even an empty wrapper plus '...' has no room, e.g. 490 + 29 > 512. The last
                    // kept div is removed, and the one before it too if the total still does not
                    // leave room.
                    if (curUtf8Length + _lentmp > maxLen)
                    {
                        strLast = lstWords.Last(); //顶掉上一行
                        lstWords.RemoveAt(lstWords.Count - 1);
                        curUtf8Length -= Utf8Length(strLast);
                        if (curUtf8Length + _lentmp > maxLen)
                        {
                            strLast = lstWords.Last(); //顶掉上上一行
                            lstWords.RemoveAt(lstWords.Count - 1);
                            curUtf8Length -= Utf8Length(strLast);
                        }
                        // Strips the wrapper from the removed div: the text starts at index 20,
                        // where '{0}' sits, and has Length - 29 + 3 characters; e.g. a
                        // 35-character div yields its 9 inner characters.
                        strLast = strLast.Substring(_strtmp.IndexOf("{0}"), strLast.Length - _strtmp.Length + 3);
                    }
                    else
                    {
                        strLast = row;
                    }
                    //strLast.Length - _strtmp.Length+3 为转换回原来字符串，即剥去<div>
                    int maxLenWM = maxLen - curUtf8Length - _lentmp; //剩余可用长度
                    // The budget subtracts the full 29-byte wrapper although only 26 bytes are
                    // markup. That leaves exactly 3 bytes for the '...' added next, so the final
                    // HTML never exceeds maxLen.
                    while (Utf8Length(strLast) > maxLenWM)
                    {
                        strLast = strLast.Substring(0, strLast.Length - 1); //逐步递减
                    }
                    lstWords.Add(string.Format(_strtmp, strLast + "..."));
                    // Stop after the shortened row; every later row of WiDesc is dropped.
                    break;
                }
                else
                {
                    // The row fits: keep it and add its full wrapped byte length to the running
                    // total.
                    lstWords.Add(string.Format(_strtmp, row));
                    curUtf8Length += Utf8Length(lstWords[lstWords.Count - 1]);
                }
            }

            // Divs are joined with no separator, e.g. a prompt and two short rows give one gray
            // div followed by two normal divs.
            return string.Join("", lstWords.ToArray());
        }

        #endregion

        #region 接口
        /// <summary>
        /// Runs _AutoSubmit for db and returns its error description, empty or not, as the response
        /// content.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage AutoSubmit(string db)
        {
            string ret = _AutoSubmit(db);
            return new HttpResponseMessage(HttpStatusCode.OK) {
            Content = new StringContent(ret)
            };
        }

        /// <summary>
        /// Body fields Db, UserLogin, ImBody and TargetEnable map to _SendReminder's db, uid,
        /// msgTxt and targetEnable. ImBody is URL-decoded there, so a literal '+' in it arrives as
        /// a space.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage SendReminder(CESType_Im imq)
        {
            StateManager.log.log("调用webservice SendReminder，参数：" + JsonConvert.SerializeObject(imq));
            string ret = _SendReminder(imq.Db, imq.UserLogin, imq.ImBody, imq.TargetEnable);
            return new HttpResponseMessage(HttpStatusCode.OK) {
                    Content = new StringContent(ret)
            };
        }

        /// <summary>
        /// Accepts GET and POST. PostSubmitWi is the POST-only twin with its own log label; both
        /// run _SubmitWi with the same CESType_Im.
        /// </summary>
        [HttpGet,HttpPost]
        public HttpResponseMessage SubmitWi(CESType_Im imq)
        {
            StateManager.log.log("调用webservice SubmitWi，参数："+  JsonConvert.SerializeObject(imq));
            string ret = _SubmitWi(imq);
            return new HttpResponseMessage(HttpStatusCode.OK) {
            Content = new StringContent(ret)
            };
        }

       
        [HttpPost]
        public HttpResponseMessage PostSubmitWi(CESType_Im imq)
        {
            StateManager.log.log("调用webservice PostSubmitWi，参数：" + JsonConvert.SerializeObject(imq));
            string ret = _SubmitWi(imq);
            return new HttpResponseMessage(HttpStatusCode.OK) {
                Content = new StringContent(ret)
            };
        }

        /// <summary>
        /// Fixed 'ok' answer; StartTLS fetches this action through the app's configured root URL to
        /// see whether that URL reaches this server.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage ValidUrl()
        {
            return new HttpResponseMessage(HttpStatusCode.OK) {
                Content = new StringContent("ok")
            };
        }

        /// <summary>
        /// Requests this server's validurl action under StateManager.WxAppRoot through
        /// WebUtility.GetData and returns whatever text comes back, which is 'ok' when the root URL
        /// leads here.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage StartTLS()
        {
            CESError err = new CESError();
            string urlRoot = StateManager.WxAppRoot;
            string ret = EsWeb.Models.WebUtility.GetData(ref err, urlRoot + "api/MbOpenInterface/validurl");
            return new HttpResponseMessage(HttpStatusCode.OK) {
                Content = new StringContent(ret)
            };
        }

        /// <summary>
        /// Notifies the assignees of one work item (imq.SourceId) on each enabled channel, with a
        /// link back to it. The steps run in order: reload apps if they are not ready, resolve ids
        /// and helpers, read the prompt template, fetch the work item with retries, and only then
        /// build one message per channel from its own formatter. Returns an empty string on
        /// success, otherwise a logged error text.
        /// </summary>
        [HttpPost]
        private string _SubmitWi(CESType_Im imq)
        {
            StateManager.log.log("call SendMessage");
            try
            {
                // Apps are reloaded on demand the first time they are not ready, before any agent
                // id is read from them.
                if (!StateManager.AppsReady)
                {
                    StateManager.Reload();
                    StateManager.log.log("执行StateManager.Reload()");
                }
                int wxAgentId = StateManager.AllWxApps.GetAgentId(imq.Db); // 获取微信应用编号
                long dingAgentId = StateManager.AllDingApps.GetAgentId(imq.Db); // 获取钉钉应用编号
                string fsAppId = StateManager.AllFsApps.GetFsAppId(imq.Db); // 获取飞书应用编号
                StateManager.log.log($"WxAgentId={wxAgentId}, DingAgentId={dingAgentId}, FsAppId={fsAppId}");
                if (wxAgentId < 0 && dingAgentId < 0L && string.IsNullOrEmpty(fsAppId))
                {
                    string msgNotExist = string.Format("{0} 对应的微应用不存在。", imq.Db);
                    StateManager.log.log(msgNotExist);
                    return msgNotExist;
                }

                string err = "";
                IWxHelper wxHelper = null;
                if (wxAgentId > 0)
                {
                    wxHelper = StateManager.GetWxHelper(wxAgentId, ref err);
                }
                IDingHelper dingHelper = null;
                if (dingAgentId > 0)
                {
                    dingHelper = StateManager.GetDingHelper(dingAgentId, ref err);
                }
                IFsHelper fsHelper = null;
                if (!string.IsNullOrEmpty(fsAppId))
                {
                    fsHelper = StateManager.GetFsHelperByAppId(fsAppId, ref err);
                }
                if (wxHelper == null && dingHelper == null && fsHelper == null)
                {
                    string msgWxExpired = string.Format("Error in _SubmitWi({0}): {1}", -1, err);
                    StateManager.log.log(msgWxExpired);
                    return msgWxExpired;
                }

                string prompt = _GetWorkItemPrompt(imq.Db);
                CESError errWi = null;
                TodoItem wi = null;
                int cnt = 0; // 重试次数
                // Only an error containing '连接不存在。' is retried, after a growing sleep and a
                // refresh of the static connection; any other error returns at once. Four failed
                // tries block the request thread for 50 seconds in total and then fall through to
                // the 'no message' reply below.
                while (wi == null && cnt < 4)
                {
                    wi = _GetWiInfo(imq.Db, imq.SourceId, imq.UserLogin, out errWi);
                    if (null == wi)
                    {
                        if (errWi.ToString().Contains("连接不存在。"))
                        {
                            cnt++;
                            Thread.Sleep(5000 * cnt); // 5, 10, 15, 20 秒
                            StateManager.GetStaticConn();
                        }
                        else
                        {
                            string msgErrWi = string.Format("查询 {0} 中的 {1} 的相关信息出错了：\r\n {2}", imq.Db, imq.SourceId, errWi.ToString());
                            StateManager.log.log(msgErrWi);
                            return msgErrWi;
                        }
                    }
                }
                if (wi == null)
                {
                    string msgNoSendError = "没有要发送的消息。";
                    StateManager.log.log(msgNoSendError);
                    return msgNoSendError;
                }
                // The stored description is replaced by the posted ImBody, so every channel shows
                // the caller's text under the prompt.
                wi.WiDesc = imq.ImBody;

                string msgContent = "";
                string wxUrl = "";
                string msgContent_ding = "";
                string dingUrl = "";
                string msgContent_feishu = "";
                string feishuUrl = "";

                string receiver = "";
                //发微信消息
                if (wxHelper != null && Pubfunc.CheckImTargetEnable(imq.TargetEnable, CESEnum_ImQTargetEnable.Weixin))
                {
                    // The WeChat link carries imq.SourceId, while the DingTalk and Feishu links
                    // below carry wi.WiId. The card body is the byte-capped HTML from
                    // _FormatWorkItemPrompt_Wx with its default budget of 512 bytes.
                    wxUrl = string.Format("{0}wxlink/dowi/{1}/{2}", StateManager.WxAppRoot, wxAgentId,
                          imq.SourceId);
                    msgContent = _FormatWorkItemPrompt_Wx(prompt, wi);
                    // receiver is shared by the three branches; each one overwrites it with its
                    // own channel's assignee id before using it.
                    receiver = wi.AssignedToWxUserId;
                    object objWxMsg = new
                    {
                        touser = receiver,
                        toparty = "",
                        totag = "",
                        agentid = wxAgentId,
                        msgtype = "textcard",
                        textcard = new
                        {
                            title = "工作流提醒",
                            description = msgContent,
                            url = wxUrl,
                            btntxt = "办理"
                        },
                    };
                    wxHelper.SendWxMessage(wxAgentId, JsonConvert.SerializeObject(objWxMsg));
                    StateManager.log.log("微信消息发送完毕。");
                }
                //发钉钉消息
                if (dingHelper != null && Pubfunc.CheckImTargetEnable(imq.TargetEnable, CESEnum_ImQTargetEnable.Dingding))
                {
                    // The DingTalk link path is WxAppRoot + 'dinglink/' + agent id + '/' + work
                    // item id.
                    dingUrl = string.Format("{0}dinglink/{1}/{2}", StateManager.WxAppRoot, dingAgentId,
                           wi.WiId);
                    msgContent_ding = _FormatWorkItemPrompt_ding(prompt, wi);
                    receiver = wi.AssignedToDingUserId;
                    // Assignees are stored '|'-separated and go out comma-separated in a single
                    // message, e.g. 'u1|u2' becomes 'u1,u2'.
                    object objDingMsg = new
                    {
                        touser = receiver.Replace('|', ','),
                        agentid = dingAgentId,
                        msg = new
                        {
                            msgtype = "oa", //oa pc交互卡
                            oa = new
                            {
                                message_url = dingUrl, //手机端WEB
                                pc_message_url = dingUrl, //PC端WEB 
                                head = new
                                {
                                    bgcolor = "FFBBBBBB",
                                    text = "工作流提醒",
                                },
                                body = new
                                {
                                    content = msgContent_ding,
                                }
                            }
                        }
                    };
                    dingHelper.SendDingMessage(dingAgentId, JsonConvert.SerializeObject(objDingMsg));
                    StateManager.log.log("钉钉消息发送完毕。");
                }
                //发飞书消息
                if (fsHelper != null && Pubfunc.CheckImTargetEnable(imq.TargetEnable, CESEnum_ImQTargetEnable.Feishu))
                {
                    feishuUrl = string.Format("{0}FsLink?appId={1}&&wiId={2}", StateManager.WxAppRoot, fsAppId,
                           wi.WiId);
                    // Feishu reuses the DingTalk text (prompt, CRLF, description) as the markdown
                    // of an interactive card, built and serialized once for all receivers.
                    msgContent_feishu = _FormatWorkItemPrompt_ding(prompt, wi);
                    receiver = wi.AssignedToFsUserId;
                    string card = JsonConvert.SerializeObject(_CreateWiMsgCard(msgContent_feishu, feishuUrl));
                    // Feishu takes one receive_id per message, so the '|' list is split and the
                    // same card is sent once per assignee; e.g. 'a|b|c' sends three messages.
                    for (int i = 0; i < receiver.Split('|').Length; i++)
                    {
                        var objFsMsg = new
                        {
                            receive_id = receiver.Split('|')[i],
                            msg_type = "interactive",
                            content = card
                        };
                        fsHelper.SendFsMessage(fsAppId, JsonConvert.SerializeObject(objFsMsg));
                    }
                    StateManager.log.log("飞书消息发送完毕。");
                }
                return "";
            }
            catch (Exception ex)
            {
                // Exceptions are logged and returned as text; messages already sent on earlier
                // channels or to earlier Feishu receivers stay sent.
                string msgErr = "Error in SendMessage: " + ex.Message;
                StateManager.log.log(msgErr);
                return msgErr;
            }
        }
        /// <summary>
        /// 提交表单
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        private string _AutoSubmit(string db)
        {
            CESError err;
            try
            {
                CESTypeConnState conn = StateManager.StaticConn;
                conn.db = db;
                cESM m = new cESM();
                m.Connect(conn);
                string msg = "";
                m.CommitDataWriterWorkItems(ref msg, false, true);
                err = m.ErrInfo;
                return err.ErrDescription;
            }
            catch (System.Exception ex)
            {
                err = new CESError(); err.SetError(ex, -1);
                StateManager.log.log("_GetWiInfo:" + ex.Message);
            }
             return err.ErrDescription;
        }

        private TodoItem _GetWiInfo(string db, string wiId, string userLogin, out CESError err)
        {
            try
            {
                CESTypeConnState conn = StateManager.StaticConn;
                conn.db = db;
                TodoRepository repo = new TodoRepository(conn);
                TodoItem wi = repo.GetWiInfo(wiId, userLogin);
                err = repo.ErrInfo;
                return wi;
            } catch (System.Exception ex)
            {
                err = new CESError(); err.SetError(ex, -1);
                StateManager.log.log("_GetWiInfo:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Builds the Feishu interactive card as an anonymous object for the caller to serialize.
        /// It holds a markdown block with the description and one full-width button that opens
        /// wiUrl on mobile. On desktop the button goes through a fixed opener address that takes
        /// wiUrl, URL-encoded, as its url parameter.
        /// </summary>
        private object _CreateWiMsgCard(string wiDesc, string wiUrl)
        {
            var card = new
            {
                schema = "2.0",
                config = new
                {
                    wide_screen_mode = true
                },
                body = new
                {
                    direction = "vertical",
                    elements = new object[]{
                        new
                        {
                            tag = "markdown", //markdown 类型组件
                            content = wiDesc,
                            text_align = "normal", // 文本对齐方式
                            margin = "0px 0px 0px 0px"//组件间距
                        },
                        new
                        {
                            tag = "button",
                            text =new
                            {
                                tag = "plain_text",
                                content = "立即办理",
                            },
                            type = "primary_filled",
                            width = "fill",
                            behaviors = new object[]{
                                new
                                {
                                    type = "open_url",
                                    default_url = wiUrl,
                                    pc_url = "https://applink.feishu.cn/client/web_url/open?mode=appCenter&url=" + System.Web.HttpUtility.UrlEncode(wiUrl),
                                    ios_url = wiUrl,
                                    android_url = wiUrl
                                }
                            },
                            margin = "4px 0px 4px 0px"
                        }
                    }
                },
                header = new
                {
                    title = new
                    {
                        tag = "plain_text",
                        content = "工作流",
                    },
                    subtitle = new
                    {
                        tag = "plain_text",
                        content = ""
                    },
                    template = "blue",
                    padding = "12px 8px 12px 8px"
                 }

            };
            return card;
        }
        #endregion

        public class submitInfo
        {
            public string wiId { get; set; }
            public string db { get; set; }
        }
    }
}
