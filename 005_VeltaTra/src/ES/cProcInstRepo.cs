/*
 * Turns workflow task steps into work items and queues their reminders. _NewWi builds one item in
 * memory, and _CreateParaWI, _CreateMultiWI and _CreateJointWi decide how many items a step gets
 * and which case each uses. When a parallel branch needs its own case, the case rows are copied
 * with _CloneRepCase and _CopyRc. The batch _CreateWi_Notice merges the to-do users of a set of
 * items and hands each item to the single-item overload, which fills the rule agent's
 * CurrentWiInfo_, expands notice templates and writes queue rows through the SMS, mail, news and
 * Wx and Ding writers.
 */
using CLDBCommon;
using ES;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

    public partial class cProcInstRepo : BOSet1
    {
        #region 核心函数
        /// <summary>
        /// 创建待办，根据配置信息自动发送（邮件、短信、微信、钉钉、系统消息）提醒
        /// </summary>
        /// <param name="opUser">发起待办的用户（当前用户）</param>
        /// <param name="wft">任务环节对象</param>
        /// <param name="wi">拟发送的待办</param>
        /// <param name="kk">业务数据键值</param>
        /// <param name="rcDesc">发起事项描述</param>
        /// <param name="ra">默认关联环境对象</param>
        /// <param name="users">已缓存的用户对象列表</param>
        public void _CreateWi_Notice(CESType_Operator opUser, cWfTask wft, ref cWorkItem wi
            , string kk, string rcDesc,
            cRuleAgent ra=null, ESUsers users = null,
            IESRecordset rs = null, Dictionary<int, string> autoIds = null, CESEnum_ImQSourceType op= CESEnum_ImQSourceType.wfTodo)
        {
            // Nothing is loaded when no channel is switched on; each channel below also needs its
            // own entry in wft.Notices (4 for SMS, 1 for mail, 5 for news, 6 for Wx and Ding).
            if (!wft.IfSendSms && !wft.IfSendEmail && !wft.IfSendNews && !wft.IfSendWxAndDing) return;
            // When a user list is passed in, tousers is a new list of the cached users that are
            // this item's to-do users; the caller's list is left as it is.
            ESUsers tousers = users;
            if (users == null)
            {
                var ovUsers = new ESUserRepo(); ovUsers.Connect(m_oDba);

                tousers = ovUsers.GetContactInfo_(wi.TodoUserIds);
                if (tousers == null) ThrowError(ovUsers.ErrInfo);
            }
            else
            {
                // Only ids present in the cached list are kept, so an id missing there gets no
                // notice at all; tousers is keyed by user name.
                var arrIds = Pubfunc.ToIntArray(wi.TodoUserIds);
                tousers = new ESUsers();
                ESUser user = null;
                foreach (int i in arrIds)
                {
                    if (users.ContainsId(i))
                    {
                        user = users.ItemById(i);
                        tousers.Add(user.Name, user);
                    }
                }
            }
            // No recipients means no rule agent is created and no queue row is written.
            if (tousers.Count == 0) return;
            var users_s = "";
            // users_s lists the names of non-expired recipients for the to-do users variable;
            // expired accounts still stay in tousers, and each channel below skips them itself.
            foreach (ESUser user in tousers)
            {
                if (user.AccState != CESEnum_AccountState.expired)
                    Pubfunc.f_appItemToList(user.Name, ref users_s);
            }
            // A passed-in agent is reused as it is, so a batch caller initialises it once;
            // otherwise one is created and initialised for this item's case.
            var va = ra;
            if (va == null)
            {
                va = new cRuleAgent(); va.Connect(m_oConnState, "", m_sLocalDbKey);
                va.InitForApp(wft.RtId, opUser.UserId, wi.RcId, kk, wft.TName);
            }
            //更新公共变量
            va.CurrentWiInfo_.Clear();
            // CurrentWiInfo_ is cleared and refilled on every call, so values a caller stored on a
            // passed-in agent are replaced by these before any template is expanded.
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_tmpName, wft.RtName);
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_currentTask, wft.TName);
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_caseDesc, rcDesc);
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_CreBy, wi.CreByName);
            // A deadline not after 1900-01-01 counts as unset: default(DateTime), the _NewWi
            // default, is year 1, so such items show message 35543 instead of a date.
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_DlDate, wi.DlDate > new DateTime(1900, 1, 1) ? wi.DlDate.ToString() : GetErrMsg(35543));
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_userTodo, users_s);
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_ComBy, opUser.UserName);

            // GetSpec_ refills strTo and strCc for each channel; strCc feeds the body and strTo
            // the mail title, and each GetIndexSpec_ call also gets a message built from
            // wft.TName.
            var strTo = "";
            var strCc = "";
            var strTitle = "";
            var strTxt = "";
            // 待办通知
            if (wft.IfSendSms && wft.Notices.ContainsId(4))
            {
                wft.Notices.GetSpec_(CESEnum_wftNoticeType.sms, ref strTo, ref strCc);
                // The SMS text gets no field-tag replacement, unlike the mail title and body.
                strTxt = va.GetIndexSpec_(strCc, ResourceExternal.ErrMsg(35550,wft.TName));
                _CreateWi_Notice_Sms(wi.WiId, tousers, strTxt);
            }
            // 待办邮件  
            if (wft.IfSendEmail)
            {
                // mailto joins the non-empty addresses of non-expired recipients;
                // _CreateWi_Notice_Mail splits it on commas into one queue row each.
                string mailto = "";
                foreach (ESUser user in tousers)
                {
                    if (!string.IsNullOrEmpty(user.Email) && user.AccState!=CESEnum_AccountState.expired)
                    {
                        Pubfunc.f_appItemToList(user.Email, ref mailto
                            );
                    }
                }
                if (!string.IsNullOrEmpty(mailto) && wft.Notices.ContainsId(1))
                {
                    wft.Notices.GetSpec_(CESEnum_wftNoticeType.Todo, ref strTo, ref strCc);
                    strTxt = va.GetIndexSpec_(strCc, ResourceExternal.ErrMsg(35551, wft.TName));
                    strTitle = va.GetIndexSpec_(strTo, ResourceExternal.ErrMsg(35552, wft.TName));
                    // Field tags in the expanded texts are filled only when a recordset was
                    // supplied; without one the tags stay in the text.
                    if(rs!=null)
                    {
                        ReplaceFieldSpec(ref strTxt, rs, autoIds);
                        ReplaceFieldSpec(ref strTitle, rs, autoIds);

                    }
                    _CreateWi_Notice_Mail(wi.WiId, mailto, strTitle, strTxt, wi.RcId);
                }
            }
            // 待办通知（新闻）
            if (wft.IfSendNews && wft.Notices.ContainsId(5))
            {
                wft.Notices.GetSpec_(CESEnum_wftNoticeType.news, ref strTo, ref strCc);
                // wi is passed by reference, so RemindText set here stays on the caller's item;
                // _CreateWi_Notice_News reads it as the message body.
                wi.RemindText = va.GetIndexSpec_(strCc, ResourceExternal.ErrMsg(35555, wft.TName));
                _CreateWi_Notice_News(wi, tousers, op);
                // With deadline reminding on, a second row is queued with source type wfDeadLine,
                // which is scheduled at the item's RmdTime.
                if (wft.DLType.IfRemind != CESEnum_DLRemindType.NoRemind)
                {
                    _CreateWi_Notice_News(wi, tousers, CESEnum_ImQSourceType.wfDeadLine);
                }
            }
            // 待办通知（微信）
            if (wft.IfSendWxAndDing && wft.Notices.ContainsId(6) && CheckExistsWxApp())
            {
                // RemindText is overwritten with the Wx and Ding text, so when both news and this
                // channel run, the item keeps this one.
                wft.Notices.GetSpec_(CESEnum_wftNoticeType.wxAndding, ref strTo, ref strCc);
                wi.RemindText = va.GetIndexSpec_(strCc, ResourceExternal.ErrMsg(35558, wft.TName));
                _CreateWi_Notice_WxAndDing(wi, tousers, op);
                if (wft.DLType.IfRemind != CESEnum_DLRemindType.NoRemind)
                {
                    _CreateWi_Notice_WxAndDing(wi, tousers, CESEnum_ImQSourceType.wfDeadLine);
                }
            }
        }

        /// <summary>
        /// Replaces tags such as &lt;T2.F7&gt; in s. Only the digits after F count, so this tag
        /// looks up recordset field F7, then key 7 in autoIds, and is removed when neither has it.
        /// A null field value becomes an empty string. String.Replace swaps every copy of a tag at
        /// once, so a repeated tag is dealt with on its first match. A digit group too large for
        /// int makes int.Parse throw.
        /// </summary>
        private void ReplaceFieldSpec(ref string s,IESRecordset rs, Dictionary<int, string> autoIds=null)
        {
            var regT = new Regex(@"<T\d+.F(\d+)>");
            var ms = regT.Matches(s);
            object objV = null;
            string strV = "";
            foreach (Match m1 in ms)
            {
                // A field index above -1 means the recordset has the field, and it wins over
                // autoIds.
                if (rs.TryGetFieldIndex("F" + m1.Groups[1].Value) > -1)
                {
                    objV = rs.fields["F" + m1.Groups[1].Value];
                    strV = objV == null ? "" : objV.ToString();
                    s = s.Replace(m1.Value, strV);
                }
                else if(autoIds!=null && autoIds.ContainsKey(int.Parse(m1.Groups[1].Value)))
                {
                    s = s.Replace(m1.Value, autoIds[int.Parse(m1.Groups[1].Value)]);
                }
                else
                    s = s.Replace(m1.Value, "");
            }
        }


        /// <summary>
        /// Queues notices for a set of items of one step. Creator, deadline and case id come from
        /// the first item, and all to-do user ids are merged to check that at least one contact
        /// exists. Then one rule agent is built and the single-item overload is called for each
        /// item with it.
        /// </summary>
        private void _CreateWi_Notice(CESType_Operator opUser, cWfTask wft, ref cWorkItems wis, string kk, string rcDesc)
        {
            if (!wft.IfSendSms && !wft.IfSendEmail && !wft.IfSendNews && !wft.IfSendWxAndDing) return;
            if (wis.Count == 0) return;

            var tousersid = "";
            var creBy = wis.Item(0).CreByName;
            var dlDate = wis.Item(0).DlDate;
            var rcId = wis.Item(0).RcId;
            foreach (cWorkItem item in wis)
            {
                // f_mergeSet unions the comma lists, so a user shared by several items is looked
                // up once here.
                Pubfunc.f_mergeSet(item.TodoUserIds, ref tousersid
                    );
            }

            var ovUsers = new ESUserRepo(); ovUsers.Connect(m_oDba);
            var tousers = ovUsers.GetContactInfo_(tousersid);
            if (tousers == null) ThrowError(ovUsers.ErrInfo);
            // tousers only decides whether to go on; the per-item calls pass no user list, so each
            // call loads its own recipients.
            if (tousers.Count == 0) return;

            var va = new cRuleAgent(); va.Connect(m_oConnState, "", m_sLocalDbKey);
            // The agent is initialised once with the first item's case id and reused for every
            // item.
            va.InitForApp(wft.RtId, opUser.UserId, rcId, kk, wft.TName);
            //更新公共变量
            va.CurrentWiInfo_.Clear();
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_tmpName, wft.RtName);
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_currentTask, wft.TName);
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_caseDesc, rcDesc);
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_CreBy, creBy);
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_DlDate, dlDate > new DateTime(1900, 1, 1) ? dlDate.ToString() : GetErrMsg(35543));
            va.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_userTodo, "");
            cWorkItem wi = null;
            for (int i = 0; i < wis.Count; i++)
            {
                wi = wis.Item(i);
                va.CurrentWiInfo_[RulePubFunc.cst_SysVar_userTodo] = wi.TodoUserIds;
                _CreateWi_Notice(opUser, wft, ref wi, kk, rcDesc, ra:va);
            }

        }

        /// <summary>
        /// Writes one ES_SmQSend row per phone number. MobilePhone is split on spaces, so a user
        /// with two numbers gets two rows with the same text, priority 1 and state 1. Expired users
        /// and users without a phone are skipped, and nothing is stored when no row was filled.
        /// </summary>
        private void _CreateWi_Notice_Sms(string wiId, ESUsers users, string txt)
        {
            BOTable oDs = SubTable("ES_SmQSend");
            oDs.ClearValues();
            int iRow = 0;
            string[] tels = null;
            foreach (ESUser user in users)
            {
                if (!string.IsNullOrEmpty(user.MobilePhone) && user.AccState!=CESEnum_AccountState.expired)
                {
                    tels = user.MobilePhone.Split(' ');
                    for(int i = 0; i < tels.Length; i++)
                    {
                        oDs.SetFldValue("MobilePhone",tels[i], iRow);
                        oDs.SetFldValue("AppId", m_oConnState.loginInfo.appId, iRow);
                        oDs.SetFldValue("SmType", CESEnum_SmType.smWi, iRow);
                        oDs.SetFldValueCurrentTime("CreTime", iRow);
                        oDs.SetFldValue("SmText", txt, iRow);
                        oDs.SetFldValue("RelaId", wiId, iRow);
                        oDs.SetFldValue("UserId", user.Id, iRow);
                        oDs.SetFldValue("UserName", user.Name, iRow);
                        oDs.SetFldValue("Pri", 1, iRow);
                        // The post-increment moves to the next row only after the last field of
                        // the current row is set.
                        oDs.SetFldValue("state", 1, iRow++);
                    }
                }
            }
            if (iRow == 0) return;
            // Add2DB gets the list of columns to insert; if it fails, the table's ErrInfo is
            // passed to ThrowError.
            var tmp1 = "AppId,SmType,CreTime,MobilePhone,SmText,RelaId,UserId,UserName,Pri,state";
            if (!oDs.Add2DB(-1, tmp1))
            {
                ThrowError(oDs.ErrInfo);
            }
        }

        /// <summary>
        /// Queues one ES_MailQ row per address in the comma list mailTo, each with its own id from
        /// GetSysId_s. For "a@x,b@y", two ids are reserved and row i takes ids[i]. A title over 200
        /// characters throws before any id is reserved.
        /// </summary>
        private void _CreateWi_Notice_Mail(string wiId, string mailTo, string title, string body, string rcId)
        {
            if (title.Length > 200) throw new Exception(ResourceExternal.Name(53174));
            string[] sArr = mailTo.Split(',');
            int iCount = sArr.Length;
            // The reserved ids come back as a comma list with as many entries as addresses, which
            // keeps ids and sArr index-aligned.
            string strIds = DBHelper.GetSysId_s(m_oConnState, CESEnum_SysId.SysIdEmailId, iCount, "ESSystem");
            string[] ids = strIds.Split(',');

            BOTable oDs = SubTable("ES_MailQ");
            oDs.ClearValues();
            for (int i = 0; i < sArr.Length; i++)
            {
                oDs.SetFldValue("EmId", ids[i], i);
                oDs.SetFldValue("AppId", m_oConnState.loginInfo.appId, i);
                oDs.SetFldValueCurrentTime("CreTime", i);
                oDs.SetFldValue("EmType", CESEnum_mailType.emWi, i);
                oDs.SetFldValue("MailTo", sArr[i], i);
                oDs.SetFldValue("EmSubject", title, i);
                oDs.SetFldValue("EmBody", body, i);
                oDs.SetFldValue("WiId", wiId, i);
                oDs.SetFldValue("State", CESEnum_mailState.mailWait, i);
                oDs.SetFldValue("RcId", rcId, i);
            }
            if (!oDs.Add2DB(-1, "EmId,AppId,CreTime,EmType,MailTo,EmSubject,EmBody,WiId,State,rcId"))
            {
                ThrowError(oDs.ErrInfo);
            }
        }

        /// <summary>
        /// Queues one inbox row in ES_ImQ per non-expired user. The body is RemindText, or the task
        /// name when that is empty. A wfBack source gets resource text 53137 in front. A wfDeadLine
        /// source gets a message with the deadline in front and is scheduled at RmdTime instead of
        /// now. Other source types send the plain body now.
        /// </summary>
        private void _CreateWi_Notice_News(cWorkItem wi, ESUsers users, CESEnum_ImQSourceType sourceType)
        {
            BOTable oDs = SubTable("ES_ImQ");
            oDs.ClearValues();

            var sendTime = DateTime.Now;
            var expireTime = sendTime;
            var txt = string.IsNullOrEmpty(wi.RemindText) ? wi.TName : wi.RemindText;
            if (sourceType == CESEnum_ImQSourceType.wfBack)
            {
                txt = ResourceExternal.Name(53137) + txt;
            }
            else if (sourceType == CESEnum_ImQSourceType.wfDeadLine)
            {
                txt = ResourceExternal.ErrMsg(53138,wi.DlDate.ToString()) + txt;
                // For deadline reminders only SendTime takes RmdTime; CreTime stays the current
                // time.
                expireTime = wi.RmdTime;
            }
            int i = 0;
            foreach (ESUser user in users)
            {
                if (user.AccState != CESEnum_AccountState.expired)
                {
                    oDs.SetFldValue("CreTime", sendTime, i);
                    oDs.SetFldValue("UserId", user.Id, i);
                    oDs.SetFldValue("TaskId", 0, i);
                    oDs.SetFldValue("AppId", st.loginInfo.appId, i);
                    oDs.SetFldValue("ImBody", txt, i);
                    oDs.SetFldValue("UserName", user.Name, i
                        );
                    oDs.SetFldValue("UserLogin", user.Login, i
                        );
                    oDs.SetFldValue("SendTime", expireTime, i
                        );
                    oDs.SetFldValue("SourceType", (int)sourceType, i
                        );
                    oDs.SetFldValue("SourceId", wi.WiId, i
                        );
                    oDs.SetFldValue("State", (int)CESEnum_ImQ_SendState.imqSendWait, i);
                    oDs.SetFldValue("ErrDesc", "", i);
                    oDs.SetFldValue("Target", (int)CESEnum_ImQSource.inbox, i);
                    oDs.SetFldValue("FromDisp", wi.CreByName, i);
                    // i counts filled rows, so it is also the row index for the next non-expired
                    // user.
                    i++;
                }
            }
            // When every user is expired, nothing is written.
            if (i == 0) return;
            if (!oDs.Add2DB())
            {
                ThrowError(oDs.ErrInfo);
            }
        }
        /// <summary>
        /// Builds the same rows as _CreateWi_Notice_News in the same ES_ImQ table, with the same
        /// prefixes and scheduling. Only Target differs (wxAndDing instead of inbox), so both kinds
        /// share one queue and are told apart by Target.
        /// </summary>
        private void _CreateWi_Notice_WxAndDing(cWorkItem wi, ESUsers users, CESEnum_ImQSourceType sourceType)
        {
            BOTable oDs = SubTable("ES_ImQ");
            oDs.ClearValues();

            var sendTime = DateTime.Now;
            var expireTime = sendTime;
            var txt = string.IsNullOrEmpty(wi.RemindText) ? wi.TName : wi.RemindText;
            if (sourceType == CESEnum_ImQSourceType.wfBack)
            {
                txt = ResourceExternal.Name(53137) + txt;
            }
            else if (sourceType == CESEnum_ImQSourceType.wfDeadLine)
            {
                txt = ResourceExternal.ErrMsg(53138, wi.DlDate.ToString()) + txt;
                expireTime = wi.RmdTime;
            }
            int i = 0;
            foreach (ESUser user in users)
            {
                if (user.AccState != CESEnum_AccountState.expired)
                {
                    oDs.SetFldValue("CreTime", sendTime, i);
                    oDs.SetFldValue("UserId", user.Id, i);
                    oDs.SetFldValue("TaskId", 0, i);
                    oDs.SetFldValue("AppId", st.loginInfo.appId, i);
                    oDs.SetFldValue("ImBody", txt, i);
                    oDs.SetFldValue("UserName", user.Name, i
                        );
                    oDs.SetFldValue("UserLogin", user.Login, i
                        );
                    oDs.SetFldValue("SendTime", expireTime, i
                        );
                    oDs.SetFldValue("SourceType", (int)sourceType, i
                        );
                    oDs.SetFldValue("SourceId", wi.WiId, i
                        );
                    oDs.SetFldValue("State", (int)CESEnum_ImQ_SendState.imqSendWait, i);
                    oDs.SetFldValue("ErrDesc", "", i);
                    oDs.SetFldValue("Target", (int)CESEnum_ImQSource.wxAndDing, i);
                    oDs.SetFldValue("FromDisp", wi.CreByName, i);
                    i++;
                }
            }
            if (i == 0) return;
            if (!oDs.Add2DB())
            {
                ThrowError(oDs.ErrInfo);
            }
        }

        /// <summary>
        /// 根据当前任务环节，创建待办或标记该环节已完成
        /// </summary>
        /// <param name="opUser">当前用户</param>
        /// <param name="wft">当前任务环节</param>
        /// <param name="newWiId">新的待办Id</param>
        /// <param name="todoUserIds">处理人Id列表，以逗号分开</param>
        /// <param name="piId">所属流程实例Id</param>
        /// <param name="rcId">所属附属信息（稿件）Id</param>
        /// <param name="prevWiId">前驱待办Id</param>
        /// <param name="dlDate">期限日期</param>
        /// <param name="rcDesc">附属信息描述</param>
        private cWorkItem _NewWi(CESType_Operator opUser, cWfTask wft, string newWiId, string piId,
            string rcId, string prevWiId, string todoUserIds = "", DateTime dlDate = default(DateTime), DateTime rmdTime = default(DateTime), string rcDesc = "", bool isJoint = false,string subWiIds="",bool transInto=false)
        {
            // Builds the item in memory only; callers store it through m_oWiRepo.Add_. It starts
            // waiting and normal, and its description reads "task name: rcDesc".
            cWorkItem wi = new cWorkItem();
            wi.WiId = newWiId;
            wi.CreBy = opUser.UserId;
            wi.CreByName = opUser.UserName;
            wi.CreBy_A = opUser.AgentId;
            wi.CreByName_A = opUser.AgentName;
            wi.State = CESEnum_wiState.wiState_Wait;
            wi.State1 = CESEnum_wiState1.wiState_Normal;
            wi.DlDate = dlDate;
            wi.RmdTime = rmdTime;
            wi.Desc = wft.TName + ": " + rcDesc;
            wi.RtId = wft.RtId;
            wi.RtName = wft.RtName;
            wi.RcId = rcId;
            wi.PId = wft.PId;
            wi.TId = wft.TId;
            wi.TName = wft.TName;
            wi.PiId = piId;
            wi.PrevWiIds = prevWiId;
            wi.TodoUserIds = todoUserIds;
            wi.SubWiIds = subWiIds;
            // Items of transfer and in steps are created already completed by opUser, agent fields
            // included, and with no to-do users, so they also have no notice recipients.
            if (wft.TType == CESEnum_wfTaskType.transTask || wft.TType== CESEnum_wfTaskType.InTask)
            {
                wi.State = CESEnum_wiState.wiState_Com;
                wi.ComBy = opUser.UserId;
                wi.ComByName = opUser.UserName;
                wi.ComBy_A = opUser.AgentId;
                wi.ComByName_A = opUser.AgentName;
                wi.TodoUserIds = "";//无需处理待办
            }
            // First is 1 only when transInto is set.
            wi.First = transInto ? 1 : 0;
            wi.WiType = CESEnum_wiType.NormalWi;
            // The item type follows the step type; a normal step gives NormalWi unless its Flag is
            // MultiFill or parallel. For example, a MultiFill step gives MultiWi for each member
            // and joinTree for the group item built with isJoint.
            switch (wft.TType)
            {
                case CESEnum_wfTaskType.normalTask:
                    switch (wft.Flag)
                    {
                        case CESEnum_wftaskCoManner.MultiFill:
                            wi.WiType = isJoint ? CESEnum_wiType.joinTree : CESEnum_wiType.MultiWi;
                            break;
                        case CESEnum_wftaskCoManner.parallel:
                            wi.WiType = CESEnum_wiType.ParallelWi;
                            break;
                    }
                    break;
                case CESEnum_wfTaskType.JointTask:
                    wi.WiType = CESEnum_wiType.JointWi;
                    break;
                case CESEnum_wfTaskType.transTask:
                    wi.WiType = CESEnum_wiType.TransWi;
                    break;
                case CESEnum_wfTaskType.InTask:
                    wi.WiType = CESEnum_wiType.InWi;
                    break;
            }
            return wi;
        }
        /// <summary>
        /// 为并行环节创建待办
        /// </summary>
        /// <param name="wft">并行环节</param>
        /// <param name="opUser">当前处理人</param>
        /// <param name="todoUsers">并发下一环节的处理人，逗号分离多人</param>
        /// <param name="piId">流程实例Id</param>
        /// <param name="prevWiId">并发环节的触发待办</param>
        /// <param name="rcId">相关附属信息的编号</param>
        /// <param name="kk">事项标识</param>
        /// <param name="rcDesc">事项描述</param>
        /// <param name="dlDate">计划完成日期</param>
        /// <param name="rmdTime">提醒时间</param>
        /// <param name="parallelNewRc">是否所有并发任务生成新的事项</param>
        private string _CreateParaWI(cWfTask wft, CESType_Operator opUser, string todoUsers, string piId, string prevWiId
            , string rcId,string kk="", string rcDesc = "", DateTime dlDate = default(DateTime), DateTime rmdTime = default(DateTime),bool parallelNewRc=false)
        {
            // Gives each comma-separated owner one item. With three owners and parallelNewRc
            // false, three item ids and two case ids are reserved: owner 0 keeps rcId, and owners
            // 1 and 2 take rcIds[0] and rcIds[1]. With parallelNewRc true, three case ids are
            // reserved and every owner gets a new case. A read-only step reserves none and all
            // owners share rcId.
            string[] arrOwners = todoUsers.Split(',');
            int iCount = arrOwners.Length;
            string strWiIds = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId, iCount);
            string[] wiIds = strWiIds.Split(',');
            string newRcIds = "";
            if ((iCount > 1 || parallelNewRc) && !wft.IfReadOnly)
                newRcIds = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId,parallelNewRc?iCount: iCount - 1);
            string[] rcIds = newRcIds.Split(',');

            cWorkItem wi = null;
            var wis = new cWorkItems();
            string newRcId = "";
            // _InitPic is called before the loop because _CopyRc copies pictures and links through
            // m_oESPic.
            _InitPic();
            for (int i = 0; i < arrOwners.Length; i++)
            {
                if ((i == 0 && !parallelNewRc) || wft.IfReadOnly)
                    newRcId = rcId;
                else
                {
                    newRcId = rcIds[parallelNewRc ? i : i - 1];
                    // The case header row is copied first, then its table data, both from rcId
                    // into newRcId.
                    _CloneRepCase(rcId, wft.RtId, prevWiId, newRcId, rcDesc);
                    _CopyRc(wft.RtId, newRcId, rcId, kk);
                }
                wi = _NewWi(opUser, wft, wiIds[i], piId, newRcId, prevWiId, arrOwners[i],  dlDate, rmdTime, rcDesc: rcDesc);
                wis.Add(wi.WiId, wi);
            }
            // Notices are queued before the items are stored, and the batch overload initialises
            // its rule agent with the first item's case.
            if (wft.IfSendSms || wft.IfSendEmail || wft.IfSendNews || wft.IfSendWxAndDing)
            {
                _CreateWi_Notice(opUser, wft, ref wis, kk, rcDesc);
            }
            // All owner items are stored in one Add_ call; the return value is the comma list of
            // their ids.
            m_oWiRepo.Add_(wis);

            return strWiIds;
        }

        /// <summary>
        /// Copies the ES_RepCase row of sourceRcId into a new case with the given template, state
        /// rcState_Use, WiId and description; the fill and last-fill columns in fieldN are carried
        /// over as they are. A new case id is reserved when none is passed, and that id is
        /// returned. When no row has sourceRcId, the INSERT ... SELECT inserts nothing.
        /// </summary>
        private string _CloneRepCase(string sourceRcId,string rtId,string lastWiId,string newRcId="",string rcDesc="")
        {
            //复制报表
            if (string.IsNullOrEmpty(newRcId))
                newRcId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId);
            var strSql = "";
            var arrPara = new cESParams();
            string fieldN = "fillDept,fillUser,fillDate,fillDeptName,fillUserName,lstFiller,lstFillerName,lstFillDate,replacerId_fill,replacerName_fill,replacerId_lstFill,replacerName_lstFill";
            strSql = "insert into ES_RepCase(RcId,RtId,State,WiId,RcDesc,{0}) select ?,?,?,?,?,{0} from ES_RepCase where RcId=?";
            strSql = string.Format(strSql, fieldN);
            // The parameters are positional, so their order must follow the ? marks: the five
            // values of the select list, then the RcId of the WHERE clause.
            DBHelper.SetCol(ref arrPara, "NewRcId", newRcId, ESDataTypes.esString);
            DBHelper.SetCol(ref arrPara, "RtId", rtId, ESDataTypes.esString);
            DBHelper.SetCol(ref arrPara, "State", (int)CESEnum_rcState.rcState_Use, ESDataTypes.esInt);
            DBHelper.SetCol(ref arrPara, "WiId", lastWiId, ESDataTypes.esString);
            DBHelper.SetCol(ref arrPara, "RcDesc", rcDesc, ESDataTypes.esString);
            DBHelper.SetCol(ref arrPara, "RcId", sourceRcId, ESDataTypes.esString);
            m_oDba.ExecSql(ref strSql, arrPara);
            return newRcId;

        }

        /// <summary>
        /// Copies the case data of fromRcId to toRcId for every created table of the template,
        /// keeping row and column positions and the source WiId; only ExcelServerRcId changes.
        /// Pictures, links and ES_CaseFormat cells are copied afterwards when HasSpecialFld reports
        /// them.
        /// </summary>
        private void _CopyRc(string rtId,string toRcId,string fromRcId="",string kk="")
        {
            ESRtTables rtts = _GetRtts(rtId);
            //跳过特殊列
            var strSql="";
            var arrPara = new cESParams();
            string fieldN = "";
            // toRcId is bound first and fromRcId second, matching the ? in the select list and
            // then the one in the WHERE clause. The same pair serves the ES_CaseFormat insert,
            // which has the same order.
            DBHelper.SetCol(ref arrPara, "toRcId", toRcId, ESDataTypes.esString);
            DBHelper.SetCol(ref arrPara, "fromRcId", fromRcId, ESDataTypes.esString);

            foreach (ESRtTable rtt in rtts)
            {
                if (!rtt.Created) continue;
                fieldN = rtt.FldRealNames_(true);
                strSql = "insert into {0}({1},ExcelServerRtId,ExcelServerRcId,ExcelServerWiId,ExcelServerRn,ExcelServerCn) select {1},ExcelServerRtId,?,ExcelServerWiId,ExcelServerRn,ExcelServerCn from {0} where ExcelServerRcId=?";
                strSql = string.Format(strSql, rtt.RefName, fieldN);
                m_oDba.ExecSql(ref strSql, arrPara);

            }
            
            //特殊列的处理
            bool ifHaveP = false, ifHaveL = false, ifHaveCF = false, ifHaveF1 = false, ifHaveF2 = false;
            string f1 = "", f2 = "";
            rtts.HasSpecialFld(ref ifHaveP, ref ifHaveL, ref ifHaveF1, ref f1,
                ref ifHaveCF, ref f2, ref ifHaveF2);
            if (ifHaveP)
            {
                // Pictures and links go through m_oESPic, which callers set up with _InitPic.
                m_oESPic.CopyPic_(fromRcId, toRcId, rtId,kk,  CESEnum_PicOrLink.ePic);
            }
            if (ifHaveL)
            {
                m_oESPic.CopyPic_(fromRcId, toRcId, rtId,kk, CESEnum_PicOrLink.eLink);
            }
            if (ifHaveCF)
            {
                strSql = "insert into ES_CaseFormat(rcId,rtfId,r,c,sh,data,UpdTime) select ?,rtfId,r,c,sh,data,getdate() from ES_CaseFormat where rcId=?";
                // getdate() is the SQL Server form; MySQL and MariaDB get now() instead.
                if (m_oDba.DBMSType == DBMSTypes.mysql || m_oDba.DBMSType == DBMSTypes.mariadb)
                    strSql = strSql.Replace("getdate()", "now()");
                m_oDba.ExecSql(ref strSql, arrPara);
            }

        }

        private string _CreateMultiWI(cWfTask wft, CESType_Operator opUser, string todoUsers, string piId, string prevWiId
            , string rcId,string kk="", string rcDesc = "", DateTime dlDate = default(DateTime), DateTime rmdTime = default(DateTime))
        {
            // Creates one item per comma-separated owner, all sharing rcId, then a group item
            // whose PrevWiIds and SubWiIds are the member ids. For example, two owners give two
            // member items, and the group item lists both of their ids.
            string[] arrOwners = todoUsers.Split(',');
            int iCount = arrOwners.Length;
            string strWiIds = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId, iCount);
            string[] wiIds = strWiIds.Split(',');

            cWorkItem wi = null;
            var wis = new cWorkItems();
            for (int i = 0; i < arrOwners.Length; i++)
            {
                wi = _NewWi(opUser, wft, wiIds[i], piId, rcId, prevWiId, arrOwners[i].ToString(), dlDate, rmdTime, rcDesc: rcDesc);
                wis.Add(wi.WiId, wi);

            }
            if (wft.IfSendSms || wft.IfSendEmail || wft.IfSendNews || wft.IfSendWxAndDing)
            {
                // Notices go out for the member items only; the group item is built afterwards and
                // has no to-do users.
                _CreateWi_Notice(opUser, wft, ref wis, kk, rcDesc);
            }
            //构造分组的待办
            wi = new cWorkItem();
            string newWiId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId);
            // isJoint makes a MultiFill step give this item the type joinTree.
            wi = _NewWi(opUser, wft, newWiId, piId, rcId, strWiIds, isJoint: true,subWiIds: strWiIds);
            wis.Add(wi.WiId, wi);

            //处理环节
            m_oWiRepo.Add_(wis);

            return strWiIds;
        }

        private string _CreateJointWi(cWfTask wft, CESType_Operator opUser, string piId, string prevWiId, ref string nextTIds
            , ref cWorkflow wf, string rcId, string kk = "", string rcDesc = "",cWfTask prevWft=null)
        {
            // Only join steps get a join item; for any other step an empty string is returned and
            // nothing is done.
            if (wft.TType != CESEnum_wfTaskType.JointTask)
                return "";

            bool ifNewWi = false;
            cWorkItem nWi = null;

            // _GetVirtualWis gives the candidate join items for this step and process instance and
            // sets ifNewWi; from here on, ifNewWi true means an existing join item is reused.
            cWorkItems wis = m_oWiRepo._GetVirtualWis(wft, piId, ref ifNewWi);
            // _TmpJointTask keeps join items created by earlier calls on this object. When the
            // repository gives none, the matching ones are used, and the first one's finished
            // count goes up by one for the arriving branch.
            if (wis.Count == 0 && _TmpJointTask.Exists(t => t.PiId == piId && t.TId == wft.TId))
            {
                wis.AddRange(_TmpJointTask.FindAll(t => t.PiId == piId && t.TId == wft.TId));
                wis[0].SubWiFinishedNum++;
            }


            // Without data merging, any candidate is reused and the first one is taken.
            if (!wft.IfJointData)
            {
                ifNewWi = wis.Count > 0;
                if (ifNewWi)
                    nWi = wis.Item(0);
            }
            else
            {
                //汇合待办的数据合并，需要检查是否已经存在，方式改为检查之前分组是否已经被合并（待办上的当前审批结果和分支流程配置是否匹配）
                string strDatarows = "";
                string strPrevWiIds = "";
                // With data merging, a candidate is reused when prevWiId is already among its sub
                // items. It is also reused when _CheckJoinData finds rows to merge, in which case
                // the branch data is first merged through _MergerInTransForm.
                foreach (cWorkItem t in wis)
                {
                    if (Pubfunc.f_itemExists(prevWiId, t.SubWiIds))
                    {
                        ifNewWi = true;
                        nWi = t;
                        break;
                    }
                    _CheckJoinData(wft, prevWiId, rcId, kk, t.SubWiIds, ref strDatarows, ref strPrevWiIds);
                    if (!string.IsNullOrEmpty(strDatarows))
                    {
                        _MergerInTransForm(wft.RtId, strPrevWiIds, rcId, prevWiId,prevWft);
                        nWi = t;
                        ifNewWi = true;
                        break;
                    }
                }
            }
            string newWiId = "";
            // When no item is reusable, a new join item is created whose sub items are the
            // possible earlier branches plus prevWiId. It is stored at once and remembered in
            // _TmpJointTask for later calls.
            if (!ifNewWi)
            {
                //查找出可能的分组子待办
                string possibleSubids = _FindPossibleSubOfJoint(wft, piId, prevWiId, rcId, kk,prevWft);
                Pubfunc.f_appItemToList(prevWiId, ref possibleSubids);
                //创建新汇合待办
                newWiId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId);
                nWi = _NewWi(opUser, wft, newWiId, piId, rcId, possibleSubids);
                nWi.SubWiIds = possibleSubids;
                m_oWiRepo.Add_(nWi);

                _TmpJointTask.Add(nWi);
            }
            else
            {
                newWiId = nWi.WiId;
                // The branch is added only when it is not already listed, so the same item is not
                // recorded twice. A listed branch is already among the finished (_GetVirtualWis), and
                // _CheckJointOk counts the arriving branch, so it is taken off here.
                if (!Pubfunc.f_itemExists(prevWiId, nWi.SubWiIds))
                {
                    m_oWiRepo.AddSubWi2Group_(ref nWi, prevWiId);
                }
                else
                    nWi.SubWiFinishedNum--;
            }
            // _CheckJointOk runs for new and reused items alike and may change nextTIds and wf.
            m_oWiRepo._CheckJointOk(opUser, wft, nWi, ref nextTIds, ref wf, kk);


            // The returned id is the join item's, whether it is new or reused.
            return nWi.WiId;
        }
        #endregion
    }
