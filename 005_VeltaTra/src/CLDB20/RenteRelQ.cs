/*
 * Keeps the short-message queues in the ESSystem database: a pending-send main table, a sent
 * backup, a receive queue with its backup, a combined view and a command table, all declared by
 * Init_ when the object is built. Public methods enqueue outgoing or incoming messages, hand out
 * the next one to process, move processed rows into the backups, parse received texts against the
 * command table, re-queue failed sends, delete by filter and list or export messages by state.
 * Every call reuses the same table objects, so each public entry first clears their values and
 * filters, and writing methods run inside a BeginTrans/CommitTrans/EndTrans bracket. In the send
 * backup a failed message is stored with State smwait, so every "failed" lookup filters on smwait
 * there.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace CLDB20 {
    /// <summary>
    /// 短信队列操作
    /// </summary>
    public class RenteRelQ : BOSet {
        /// <summary>
        /// Document used only by CreateGrid; it is created once per instance, so whatever
        /// CreateGrid appends stays in it for the object's lifetime.
        /// </summary>
        private System.Xml.XmlDocument m_oDoc = new();

        /// <summary>
        /// Operation-log repository; Push, Remove and Parse add an entry to it, so Connect must
        /// have been called on it before those methods run.
        /// </summary>
        private ESSysLogRepo m_oESSysLogRepo = new();
        /// <summary>
        /// 短信队列操作
        /// </summary>
        public RenteRelQ() {
            // Declares all tables and fields up front; every query, filter and row conversion
            // below looks fields up by the names registered there.
            Init_();
        }
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "") {
            // The base connection always targets "ESSystem" and ignores otherDB and localDbKey,
            // matching the database name passed to every SetMainTable and AddSubTable call in
            // Init_.
            base.Connect(st, "ESSystem", "");

            // The log repository gets the same connection state, so log entries go through the
            // same connection settings as the queue tables.
            m_oESSysLogRepo.Connect(st, "", "");
        }
        protected override void Init_() {
            // The main table is the pending-send queue; MainTable in the methods below always
            // refers to it, while the other tables are reached through SubTable by name.
            SetMainTable("ES_SmQSend", "", "", "", "", "ESSystem");
            // SmId is registered with extra flags the other fields lack; SmId is also the key that
            // Remove, SendAgain and the Delete helpers filter on.
            AddFldInMain("SmId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, true);
            AddFldInMain("SmType", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("CreTime", CLDBCommon.ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_v_SmQ_CreTime), "");
            AddFldInMain("MobilePhone", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_v_SmQ_MobilePhone), "", 500);
            AddFldInMain("SmText", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_SmQRecv_SmText), "", 500);
            AddFldInMain("AppId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("RelaId", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("UserId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("UserName", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_v_SmQ_UserName), "", 300);
            AddFldInMain("Pri", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("State", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("SendTime", CLDBCommon.ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("ErrCount", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("ErrDesc", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);

            // Send backup with the same columns as the main table, so a pending row can be copied
            // across field by field in _SetBO_SmQSend_Bak and copied back by SendAgain.
            AddSubTable("ES_SmQSend_bak", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem");
            AddFldInSub("ES_SmQSend_bak", "SmId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_SmQSend_bak", "SmType", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQSend_bak", "CreTime", CLDBCommon.ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_v_SmQ_CreTime), "");
            AddFldInSub("ES_SmQSend_bak", "MobilePhone", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_v_SmQ_MobilePhone), "", 500);
            AddFldInSub("ES_SmQSend_bak", "SmText", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_SmQRecv_SmText), "", 500);
            AddFldInSub("ES_SmQSend_bak", "AppId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQSend_bak", "RelaId", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInSub("ES_SmQSend_bak", "UserId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQSend_bak", "UserName", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_v_SmQ_UserName), "", 300);
            AddFldInSub("ES_SmQSend_bak", "Pri", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQSend_bak", "State", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQSend_bak", "SendTime", CLDBCommon.ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_MailQ_sendTime), "");
            AddFldInSub("ES_SmQSend_bak", "ErrCount", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQSend_bak", "ErrDesc", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_MailQ_sendResult), "", 500);

            // Builds a SQL CASE expression that turns each numeric receive-queue state into a
            // localized label, for example "case State when <n> then '<text>' ... else '' end";
            // any state without a branch yields an empty string. Each label comes from
            // ResourceExternal with the given fallback text.
            string sql = "case State when " + ((int)Enum_SmState.notStandard).ToString() + " then '" + ResourceExternal.LoadResString(55214, "不符合格式") + "'";
            sql = sql + " when " + ((int)Enum_SmState.smwait).ToString() + " then '" + ResourceExternal.LoadResString(55215, "待处理") + "'";
            sql = sql + " when " + ((int)Enum_SmState.smParsed).ToString() + " then '" + ResourceExternal.LoadResString(55216, "已解析") + "'";
            sql = sql + " when " + ((int)Enum_SmState.smFinished).ToString() + " then '" + ResourceExternal.LoadResString(55217, "处理完毕") + "'";
            sql = sql + " when " + ((int)Enum_SmState.smFail).ToString() + " then '" + ResourceExternal.LoadResString(55218, "处理失败") + "'";
            // The closing else keeps the expression well formed for unlisted states; it must stay
            // last, after every when branch.
            sql += " else '' end";

            // Receive queue; only its State field is given the CASE expression, which is passed as
            // the final argument of AddFldInSub.
            AddSubTable("ES_SmQRecv", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem");
            AddFldInSub("ES_SmQRecv", "SmId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, true);
            AddFldInSub("ES_SmQRecv", "MobilePhone", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_SmQRecv_MobilePhone), "", 50);
            AddFldInSub("ES_SmQRecv", "SmText", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_SmQRecv_SmText), "", 500);
            AddFldInSub("ES_SmQRecv", "Pdu", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 800);
            AddFldInSub("ES_SmQRecv", "RecvTime", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_SmQRecv_RecvTime), "", 50);
            AddFldInSub("ES_SmQRecv", "CmdId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQRecv", "AppId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            // Passing sql here ties the label expression to this table's State column; the backup
            // table's State field below is declared without it.
            AddFldInSub("ES_SmQRecv", "State", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_SmQRecv_State), "", 0, false, CESEnum_SysId.none, false, sql);
            AddFldInSub("ES_SmQRecv", "GetTime", CLDBCommon.ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

            AddSubTable("ES_SmQRecv_bak", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem");
            AddFldInSub("ES_SmQRecv_bak", "SmId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_SmQRecv_bak", "MobilePhone", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInSub("ES_SmQRecv_bak", "SmText", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_SmQRecv_bak", "Pdu", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 800);
            AddFldInSub("ES_SmQRecv_bak", "RecvTime", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInSub("ES_SmQRecv_bak", "CmdId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQRecv_bak", "AppId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQRecv_bak", "State", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_SmQRecv_bak", "GetTime", CLDBCommon.ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");


            // Read-only combined view used by the "all" export paths; GetAllForExport and
            // WriteAllSmQ read it but nothing writes to it.
            AddSubTable("ES_v_SmQ", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem");
            AddFldInSub("ES_v_SmQ", "SmId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_v_SmQ", "CreTime", CLDBCommon.ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_v_SmQ_CreTime), "");
            AddFldInSub("ES_v_SmQ", "UserName", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_v_SmQ_UserName), "", 300);
            AddFldInSub("ES_v_SmQ", "MobilePhone", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_v_SmQ_MobilePhone), "", 50);
            AddFldInSub("ES_v_SmQ", "SmText", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_SmQRecv_SmText), "", 500);
            AddFldInSub("ES_v_SmQ", "SendTime", CLDBCommon.ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_MailQ_sendTime), "");
            AddFldInSub("ES_v_SmQ", "ErrDesc", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_MailQ_sendResult), "", 500);
            AddFldInSub("ES_v_SmQ", "RecvTime", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_SmQRecv_RecvTime), "", 50);
            // State is a string of up to 8 characters in this view, unlike the integer State of
            // the queue tables, which is why WriteAllSmQ reads it with GetFldValue<string>.
            AddFldInSub("ES_v_SmQ", "State", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_v_SmQ_State), "", 8);
            AddFldInSub("ES_v_SmQ", "AppId", CLDBCommon.ESDataTypes.Int, "", "", 0);

            // Command table read by Parse; CmdName is the text matched against the start of each
            // received message.
            AddSubTable("ES_SmCmd", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem");
            AddFldInSub("ES_SmCmd", "CmdId", CLDBCommon.ESDataTypes.Int, "", "");
            AddFldInSub("ES_SmCmd", "CmdName", CLDBCommon.ESDataTypes.Str, "", "");
            AddFldInSub("ES_SmCmd", "AppId", CLDBCommon.ESDataTypes.Int, "", "");
            AddFldInSub("ES_SmCmd", "CmdType", CLDBCommon.ESDataTypes.Int, "", "");
            AddFldInSub("ES_SmCmd", "CmdDesc", CLDBCommon.ESDataTypes.Str, "", "");
        } //end Init_

        /// <summary>
        /// Left empty: conversions are done by the _GetBO_ and _SetBO_ helpers, which take an
        /// explicit row index so several rows can be handled in one call.
        /// </summary>
        protected override void GetBO_() {
        }
        protected override void SetBO_() {
        }

        /// <summary>
        /// 将待发消息表的一条记录转换为消息对象
        /// </summary>
        protected CESType_SmSend _GetBO_WaitSend(int index = 0) {

            // SmId_0 is filled with the same value as SmId; _SetBO_SmQSend_Bak later passes both
            // to SetFldValue when copying the row, and ExistsInDB marks the object as read from a
            // stored row.
            CESType_SmSend waitSm = new() {
                SmId = (this.MainTable.GetFldValue<int>("SmId", index)),
                SmId_0 = (this.MainTable.GetFldValue<int>("SmId", index)),
                ExistsInDB = true,
                SmType = (CESEnum_SmType)(this.MainTable.GetFldValue<int>("SmType", index)),
                CreTime = (this.MainTable.GetFldValue<DateTime>("CreTime", index)),
                MobilePhone = (this.MainTable.GetFldValue<string>("MobilePhone", index)),
                SmText = (this.MainTable.GetFldValue<string>("SmText", index)),
                AppId = (this.MainTable.GetFldValue<int>("AppId", index)),
                RelaId = (this.MainTable.GetFldValue<string>("RelaId", index)),
                UserId = (this.MainTable.GetFldValue<int>("UserId", index)),
                UserName = (this.MainTable.GetFldValue<string>("UserName", index)),
                Pri = (this.MainTable.GetFldValue<int>("Pri", index)),
                State = (CESEnum_SmState)(this.MainTable.GetFldValue<int>("State", index)),
                SendTime = (this.MainTable.GetFldValue<DateTime>("SendTime", index)),
                ErrCount = (this.MainTable.GetFldValue<int>("ErrCount", index)),
                ErrDesc = this.MainTable.GetFldValue<string>("ErrDesc", index)
            };
            return waitSm;
        } //end _GetBO_WaitSend
        /// <summary>
        /// 将  已发队列备份 中的一条记录转换为消息对象
        /// </summary>
        protected CESType_SmSend _GetBO_SendBak(int index = 0) {
            // Reads a row of the send backup already loaded by GetList; the index must be below
            // that table's RecordNum.
            BOTable oT = this.SubTable("ES_SmQSend_bak");

            // State is collapsed to two values: smSucc stays smSucc and any other stored value,
            // including the smwait used for failures, becomes smFail. SmId_0 and ExistsInDB are
            // not set here, unlike _GetBO_WaitSend.
            CESType_SmSend sm = new() {
                SmId = (oT.GetFldValue<int>("SmId", index)),
                SmType = (CESEnum_SmType)(oT.GetFldValue<int>("SmType", index)),
                CreTime = (oT.GetFldValue<DateTime>("CreTime", index)),
                MobilePhone = (oT.GetFldValue<string>("MobilePhone", index)),
                SmText = (oT.GetFldValue<string>("SmText", index)),
                AppId = (oT.GetFldValue<int>("AppId", index)),
                RelaId = (oT.GetFldValue<string>("RelaId", index)),
                UserId = (oT.GetFldValue<int>("UserId", index)),
                UserName = (oT.GetFldValue<string>("UserName", index)),
                Pri = (oT.GetFldValue<int>("Pri", index)),
                State = (CESEnum_SmState)((oT.GetFldValue<int>("State", index) == (int)CESEnum_SmState.smSucc) ? CESEnum_SmState.smSucc : CESEnum_SmState.smFail),
                SendTime = (oT.GetFldValue<DateTime>("SendTime", index)),
                ErrCount = (oT.GetFldValue<int>("ErrCount", index)),
                ErrDesc = oT.GetFldValue<string>("ErrDesc", index)
            };
            return sm;
        } //end _GetBO_SendBak
        /// <summary>
        /// 将短信接收队列中的一条记录转换为 短信接收消息对象
        /// </summary>
        protected CESType_SmRecv _GetBO_SmRecv(int index = 0) {
            CESType_SmRecv recv = new();
            // Reads one loaded row of the receive queue by index; SmId_0 is not filled here.
            BOTable oT = this.SubTable("ES_SmQRecv");

            recv.SmId = (oT.GetFldValue<int>("SmId", index));
            recv.MobilePhone = (oT.GetFldValue<string>("MobilePhone", index));
            recv.SmText = (oT.GetFldValue<string>("SmText", index));
            recv.Pdu = (oT.GetFldValue<string>("Pdu", index));
            recv.RecvTime = (oT.GetFldValue<string>("RecvTime", index));
            recv.CmdId = (oT.GetFldValue<int>("CmdId", index));
            recv.AppId = (oT.GetFldValue<int>("AppId", index));
            recv.State = (CESEnum_SmState)(oT.GetFldValue<int>("State", index));
            recv.GetTime = (oT.GetFldValue<DateTime>("GetTime", index));
            return recv;
        } //end _GetBO_SmRecv
        /// <summary>
        /// 将待发消息存入待发队列中的一条记录
        /// </summary>
        protected void _SetBO_WaitSend(CESType_SmSend waitSm, int index = 0) {

            // SmId is not written, so rows added from this method get their SmId from the main
            // table's own handling; Push and SendAgain both rely on that and write several rows by
            // passing increasing indexes.
            MainTable.SetFldValue("SmType", (int)waitSm.SmType, index);
            MainTable.SetFldValue("CreTime", waitSm.CreTime, index);
            MainTable.SetFldValue("MobilePhone", waitSm.MobilePhone, index);
            MainTable.SetFldValue("SmText", waitSm.SmText, index);
            MainTable.SetFldValue("AppId", waitSm.AppId, index);
            MainTable.SetFldValue("RelaId", waitSm.RelaId, index);
            MainTable.SetFldValue("UserId", waitSm.UserId, index);
            MainTable.SetFldValue("UserName", waitSm.UserName, index);
            MainTable.SetFldValue("Pri", waitSm.Pri, index);
            MainTable.SetFldValue("State", (int)waitSm.State, index);
            MainTable.SetFldValue("SendTime", waitSm.SendTime, index);
            MainTable.SetFldValue("ErrCount", waitSm.ErrCount, index);
            MainTable.SetFldValue("ErrDesc", waitSm.ErrDesc, index);
        }  //end _SetBO_WaitSend
        /// <summary>
        /// 将待发消息存入已发备份队列中的一条记录
        /// </summary>
        protected void _SetBO_SmQSend_Bak(CESType_SmSend waitSm, int index = 0) {
            // Copies a pending message into row index of the send backup; Remove calls it with
            // index 0 and then adds the row.
            BOTable bot = SubTable("ES_SmQSend_bak");
            // Both SmId and SmId_0 are passed, so the backup row keeps the identifier the message
            // had in the pending queue.
            bot.SetFldValue("SmId", waitSm.SmId, waitSm.SmId_0, index);
            bot.SetFldValue("SmType", (int)waitSm.SmType, index);
            bot.SetFldValue("CreTime", waitSm.CreTime, index);
            bot.SetFldValue("MobilePhone", waitSm.MobilePhone, index);
            bot.SetFldValue("SmText", waitSm.SmText, index);
            bot.SetFldValue("AppId", waitSm.AppId, index);
            bot.SetFldValue("RelaId", waitSm.RelaId, index);
            bot.SetFldValue("UserId", waitSm.UserId, index);
            bot.SetFldValue("UserName", waitSm.UserName, index);
            bot.SetFldValue("Pri", waitSm.Pri, index);
            bot.SetFldValue("State", (int)waitSm.State, index);
            // SendTime is stamped with the current time instead of copying waitSm.SendTime, so the
            // backup records when the message left the queue.
            bot.SetFldValueCurrentTime("SendTime", index);
            bot.SetFldValue("ErrCount", waitSm.ErrCount, index);
            bot.SetFldValue("ErrDesc", waitSm.ErrDesc, index);
        } //_SetBO_SmQSend_Bak
        /// <summary>
        /// 将 短信接收中的一条记录写入接收短信备份队列
        /// </summary>
        protected void _SetBO_SmQRecv_Bak(CESType_SmRecv recvSm, int index = 0) {
            // Copies a received message into the receive backup, keeping its SmId via SmId and
            // SmId_0; Remove(CESType_SmRecv) uses row 0.
            BOTable oT = this.SubTable("ES_SmQRecv_bak");

            oT.SetFldValue("SmId", recvSm.SmId, recvSm.SmId_0, index);
            oT.SetFldValue("MobilePhone", recvSm.MobilePhone, index);
            oT.SetFldValue("SmText", recvSm.SmText, index);
            oT.SetFldValue("Pdu", recvSm.Pdu, index);
            oT.SetFldValue("RecvTime", recvSm.RecvTime, index);
            oT.SetFldValue("CmdId", recvSm.CmdId, index);
            oT.SetFldValue("AppId", recvSm.AppId, index);
            oT.SetFldValue("State", (int)recvSm.State, index);
            oT.SetFldValue("GetTime", recvSm.GetTime, index);
        } //end _SetBO_SmQRecv_Bak
        /// <summary>
        /// 将 短信接收消息 存入短信接收队列表的一条记录
        /// </summary>
        protected void _SetBO_SmRecv(CESType_SmRecv recvSm, int index = 0) {
            // SmId is not written; Push(CESType_SmRecv) adds the row with an explicit column list
            // that also leaves SmId out.
            BOTable oT = this.SubTable("ES_SmQRecv");

            oT.SetFldValue("MobilePhone", recvSm.MobilePhone, index);
            oT.SetFldValue("SmText", recvSm.SmText, index);
            oT.SetFldValue("Pdu", recvSm.Pdu, index);
            oT.SetFldValue("RecvTime", recvSm.RecvTime, index);
            oT.SetFldValue("CmdId", recvSm.CmdId, index);
            oT.SetFldValue("AppId", recvSm.AppId, index);
            oT.SetFldValue("State", (int)recvSm.State, index);
            oT.SetFldValue("GetTime", recvSm.GetTime, index);
        } //end _SetBO_SmRecv
        /// <summary>
        /// 取指定状态的所有短信(通过对象)<br></br>
        /// 平台显示界面中“待发短信”和“已发短信”按钮对应的业务处理函数
        /// </summary>
        /// <param name="state">待发、已发、已收短信状态</param>
        /// <param name="appId">应用id</param>
        public CESType_Sms GetAll(CESEnum_SmState state, int appId = 0) {
            // Object-returning variant: any exception, including one raised by the Get helpers, is
            // caught and turned into a null result with the error recorded.
            try {
                ClearErr();
                // Clears values and filters left on the shared tables by an earlier call, so the
                // helpers below start from unfiltered tables.
                ClearValuesAndFilter();
                CESType_Sms sms = new();

                // Unlisted states fall through every branch and return the empty collection
                // created above.
                if (state == CESEnum_SmState.smwait) {
                    sms = GetAllWaitSend(appId);
                }
                else if (state == CESEnum_SmState.smSucc) {
                    sms = GetAllSendBak(appId, CESEnum_SmState.smSucc);
                }
                else if (state == CESEnum_SmState.smFail) {
                    // Failed messages are the send-backup rows stored with State smwait (Remove
                    // writes smwait when isError is true), so the failure list queries smwait
                    // rather than smFail.
                    sms = GetAllSendBak(appId, CESEnum_SmState.smwait);
                }
                else if (state == CESEnum_SmState.smRecv) {
                    sms = GetAllRecv(appId);
                }
                return sms;
            }
            catch (Exception e) {
                SetErr("Error in RenteRelQ.GetAll:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        } //end GetAll

        /// <summary>
        /// 取指定状态的所有短信(通过结果集)<br></br>
        /// 短信服务中“查看发送”、“查看接收”、“查看未发送”按钮对应的业务处理函数
        /// </summary>
        /// <param name="state">待发、已发、已收短信状态</param>
        /// <param name="appId">应用id</param>
        public IESRecordset GetAll(CESEnum_SmState state, ref int rowCount,
                int appId = 0, int pageSize = 0, int pageNo = 0, string sortName = "", int sortType = 0) {
            // Recordset variant for paged views: rowCount receives the total row count, pageNo may
            // be adjusted by GetRsOnePage, and a pageSize of 0 is passed through as given.
            ClearErr();
            ClearValuesAndFilter();
            string fldNames = "";
            string sortSql = "";

            BOTable bot = null;
            // Sent and failed messages both come from the send backup and differ only by the State
            // filter.
            if (state == CESEnum_SmState.smFail || state == CESEnum_SmState.smSucc) {
                bot = SubTable("ES_SmQSend_bak");
                if (state == CESEnum_SmState.smFail) {
                    // The requested failure state is rewritten to smwait before filtering, because
                    // failures are stored as smwait in the backup.
                    state = CESEnum_SmState.smwait;
                }
                bot.SetFilter("State", (int)state);
                fldNames = "SmId,CreTime,UserName,MobilePhone,SmText,SendTime";
                // Runs after the rewrite, so a smFail request (now smwait) gets ErrDesc appended
                // while smSucc gets only the six base columns.
                if (state != CESEnum_SmState.smSucc) {
                    fldNames += ",ErrDesc";
                }

                // Default sort applies only when neither a column nor a sort type is given: the
                // bracketed resource text for the creation time column, with sortType 2 meaning
                // descending.
                if (string.IsNullOrEmpty(sortName) && sortType == 0) {
                    sortName = SqlHelper.AddSquareBrackets(ResourceExternal.LoadResString(55308, "产生时间"), st.dbmsType);
                    sortType = 2;
                }
            }
            else if (state == CESEnum_SmState.smRecv) {
                bot = SubTable("ES_SmQRecv");
                fldNames = "SmId,RecvTime,MobilePhone,SmText,State";

                if (string.IsNullOrEmpty(sortName) && sortType == 0) {
                    sortName = SqlHelper.AddSquareBrackets(ResourceExternal.LoadResString(55211, "接收时间"), st.dbmsType);
                    sortType = 2;
                }
            }
            else if (state == CESEnum_SmState.smwait) {
                bot = MainTable;
                bot.SetFilter("State", (int)state);
                fldNames = "SmId,CreTime,UserName,MobilePhone,SmText";

                if (string.IsNullOrEmpty(sortName) && sortType == 0) {
                    sortName = SqlHelper.AddSquareBrackets(ResourceExternal.LoadResString(55308, "产生时间"), st.dbmsType);
                    sortType = 2;
                }
            }

            // AppId 0 means no application filter; any other value restricts whichever table the
            // state selected.
            if (appId != 0) {
                bot.SetFilter("AppId", appId);
            }
            // Every non-empty sort column, default or caller supplied, passes through
            // QuoteSortName; a name it rejects ends the call with an error and a null result
            // before any query runs.
            if (!string.IsNullOrEmpty(sortName)) {
                sortName = QuoteSortName(sortName);
                if (sortName == null) {
                    SetErr("Error in RenteRelQ.GetAll: invalid sort column", CESEnum_ErrType.Customed);
                    return null;
                }
            }
            // sortSql is the quoted column alone, or the column plus " desc" when sortType is 2;
            // any other sortType gives the default order of the query.
            sortSql = sortName;
            if (sortType == 2) {
                sortSql += " desc";
            }
            // The short column list chosen above is expanded by the table's FldNames into the form
            // GetRsOnePage expects.
            fldNames = bot.FldNames(EnumFldPrefix.none, true, true, false, false, fldNames, true);
            int rowsInOnePage = 0;
            // rowsInOnePage is filled by the call but not returned; on a null recordset the
            // table's error is copied onto this object.
            IESRecordset rs = bot.GetRsOnePage(pageSize, ref pageNo, ref rowsInOnePage, ref rowCount, fldNames, sortSql);
            if (rs == null) {
                SetErr(bot.ErrInfo);
            }
            return rs;
        } //end GetAll

        /// <summary>
        /// 将排序列名作为单个带定界符的列名返回，列名不合规时返回 null
        /// </summary>
        private string QuoteSortName(string sortName) {
            // Trims spaces, then strips any leading or trailing [ ] " ` delimiters and trims
            // again, so " [CreTime] " becomes CreTime.
            string name = sortName.Trim().Trim('[', ']', '"', '`').Trim();
            // An empty result or a delimiter left inside the name rejects it: "a]b" returns null,
            // while "CreTime" is rebracketed for the database type in st.
            if (name.Length == 0 || name.IndexOfAny(new[] { '[', ']', '"', '`' }) >= 0) {
                return null;
            }
            return SqlHelper.AddSquareBrackets(name, st.dbmsType);
        }

        /// <summary>
        /// 取得要导出的所有记录结果集<br></br>
        /// 平台显示界面中“待发短信”和“已发短信”按钮对应的文件导出功能
        /// </summary>
        public IESRecordset GetAllForExport(CESEnum_SmState state, int appId = 0) {
            ClearErr();
            ClearValuesAndFilter();
            BOTable bot;

            // The "all" export reads the combined view and applies no AppId filter, whatever appId
            // is passed.
            if (state == CESEnum_SmState.all) {
                bot = SubTable("ES_v_SmQ");
                return bot.GetRs(true, "SmId,CreTime,UserName,MobilePhone,SmText,State,AppId", "CreTime desc");
            }
            else if (state == CESEnum_SmState.smwait) {
                bot = MainTable;
                if (appId != 0) {
                    bot.SetFilter("AppId", appId);
                }
                bot.SetFilter("State", (int)CESEnum_SmState.smwait);
                return bot.GetRs(true, "SmId,CreTime,UserName,MobilePhone,SmText,State,AppId", "CreTime desc");
            }
            else if (state == CESEnum_SmState.smSucc || state == CESEnum_SmState.smFail) {
                // Sent and failed exports both read the send backup; as in GetAll, smFail is
                // rewritten to smwait before the State filter is applied.
                bot = SubTable("ES_SmQSend_bak");
                if (state == CESEnum_SmState.smFail) {
                    state = CESEnum_SmState.smwait;
                }
                if (appId != 0) {
                    bot.SetFilter("AppId", appId);
                }
                bot.SetFilter("State", (int)state);
                return bot.GetRs(true, "SmId,CreTime,UserName,MobilePhone,SmText,SendTime,ErrDesc,State,AppId", "CreTime desc");
            }
            else if (state == CESEnum_SmState.smRecv) {
                bot = SubTable("ES_SmQRecv");
                if (appId != 0) {
                    bot.SetFilter("AppId", appId);
                }
                // Received messages are exported newest first by RecvTime, with no State filter,
                // so every state of the receive queue is included.
                return bot.GetRs(true, "SmId,RecvTime,MobilePhone,SmText,State,AppId", "RecvTime desc");
            }
            else {
                // Any state outside the four handled values ends here with an error naming the
                // state.
                ThrowError("unknown state " + state.ToString());
                return null;
            }

        } //end GetAllForExport
        /// <summary>
        /// 取出 待发队列中的全部 Sm
        /// </summary>
        private CESType_Sms GetAllWaitSend(int appId) {
            // Loads pending rows (State smwait) newest first; a load failure goes through
            // ThrowError and is handled by GetAll's catch.
            if (appId != 0) {
                MainTable.SetFilter("AppId", appId);
            }
            MainTable.SetFilter("State", (int)CESEnum_SmState.smwait);
            if (!MainTable.GetList(true, "SmId,CreTime,UserName,MobilePhone,SmText,State", "CreTime desc")) {
                ThrowError(MainTable.ErrInfo);
            }

            CESType_Sms sms = new CESType_Sms();
            // Converts each loaded row in order, so the collection keeps the CreTime descending
            // order of the query.
            for (int i = 0; i < MainTable.RecordNum; i++) {
                sms.Add(_GetBO_WaitSend(i));
            }
            return sms;
        } //end GetAllWaitSend
        /// <summary>
        /// 取出 指定状态(已发送成功、已发送失败)的Sm
        /// </summary>
        /// <param name="appId">指定应用Id</param>
        private CESType_Sms GetAllSendBak(int appId, CESEnum_SmState state) {
            // Loads send-backup rows for one stored state; GetAll passes smSucc or smwait, and
            // every row comes back as smSucc or smFail through _GetBO_SendBak.
            BOTable oT = this.SubTable("ES_SmQSend_bak");

            if (appId != 0) {
                oT.SetFilter("AppId", appId);
            }
            oT.SetFilter("State", (int)state);
            if (!oT.GetList(true, "SmId,CreTime,UserName,MobilePhone,SmText,SendTime,ErrDesc,State", "CreTime desc")) {
                ThrowError(oT.ErrInfo);
            }
            CESType_Sms sms = new CESType_Sms();
            for (int i = 0; i < oT.RecordNum; i++) {
                sms.Add(_GetBO_SendBak(i));
            }
            return sms;
        } //end GetAllSendBak
        /// <summary>
        /// 从短信接收队列表中取出所有记录,“查看接收”按钮对应的业务处理函数
        /// </summary>
        private CESType_Sms GetAllRecv(int appId) {
            // Loads the whole receive queue, newest first, optionally limited to one application;
            // no State filter is applied.
            BOTable oT = this.SubTable("ES_SmQRecv");

            if (appId != 0) {
                oT.SetFilter("appId", appId);
            }
            if (!oT.GetList(true, "SmId,RecvTime,MobilePhone,SmText,State", "RecvTime desc")) {
                ThrowError(oT.ErrInfo);
            }
            CESType_Sms sms = new CESType_Sms();
            for (int i = 0; i < oT.RecordNum; i++) {
                sms.Add(_GetBO_SmRecv(i));
            }
            return sms;
        } //end GetAllRecv

        #region ExportToGrid //导完文件
        /// <summary>
        /// 导完文件后绘树绘明细
        /// </summary>
        public CESType_Sms ExportToGrid(CESEnum_SmState state, int appId = 0) {
            // Only clears errors before delegating, so the result and error handling are exactly
            // those of the object-returning GetAll.
            ClearErr();
            return GetAll(state, appId);
        } //end ExportToGrid
        /// <summary>
        /// 根据客户端短信来源，创建明细
        /// </summary>
        /// <param name="state">客户端短信类型</param>
        private System.Xml.XmlElement CreateGrid(CESEnum_SmState state) {
            // Builds a grid element with a head of column definitions and an empty records
            // element, and makes it the document element of m_oDoc. An XmlDocument accepts one
            // document element, so this works once per instance.
            System.Xml.XmlElement oRoot = m_oDoc.CreateElement("grid");
            m_oDoc.AppendChild(oRoot);

            System.Xml.XmlElement oHead = m_oDoc.CreateElement("head");
            oRoot.AppendChild(oHead);
            // ChkMultiSelect "1" is set on the head for every state.
            oHead.SetAttribute("ChkMultiSelect", "1");

            System.Xml.XmlElement oRecords = m_oDoc.CreateElement("records");
            oRoot.AppendChild(oRecords);

            // Any state other than smRecv gets the send layout: a hidden SmId column (width 0)
            // followed by four resource-named columns.
            if (state != CESEnum_SmState.smRecv) {
                System.Xml.XmlElement oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", "SmId");
                oCol.SetAttribute("width", "0");
                oHead.AppendChild(oCol);

                oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", ResourceExternal.Name(55308));
                oCol.SetAttribute("width", "200");
                oHead.AppendChild(oCol);

                oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", ResourceExternal.Name(55309));
                oCol.SetAttribute("width", "150");
                oHead.AppendChild(oCol);

                oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", ResourceExternal.Name(55310));
                oCol.SetAttribute("width", "150");
                oHead.AppendChild(oCol);

                oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", ResourceExternal.Name(55311));
                oCol.SetAttribute("width", "150");
                oHead.AppendChild(oCol);

                // Sent and failed grids add one more column, and failed grids one more after it,
                // so a failed grid has seven columns and a pending one five.
                if (state == CESEnum_SmState.smSucc || state == CESEnum_SmState.smFail) {
                    oCol = m_oDoc.CreateElement("col");
                    oCol.SetAttribute("name", ResourceExternal.Name(55119));
                    oCol.SetAttribute("width", "200");
                    oHead.AppendChild(oCol);
                }
                if (state == CESEnum_SmState.smFail) {
                    oCol = m_oDoc.CreateElement("col");
                    oCol.SetAttribute("name", ResourceExternal.Name(55120));
                    oCol.SetAttribute("width", "300");
                    oHead.AppendChild(oCol);
                }


            }
            else {
                // The receive layout also starts with a hidden SmId column, followed by four
                // resource-named columns.
                System.Xml.XmlElement oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", "SmId");
                oCol.SetAttribute("width", "0");
                oHead.AppendChild(oCol);


                oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", ResourceExternal.Name(55211));
                oCol.SetAttribute("width", "200");
                oHead.AppendChild(oCol);

                oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", ResourceExternal.Name(55212));
                oCol.SetAttribute("width", "150");
                oHead.AppendChild(oCol);

                oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", ResourceExternal.Name(55311));
                oCol.SetAttribute("width", "200");
                oHead.AppendChild(oCol);

                oCol = m_oDoc.CreateElement("col");
                oCol.SetAttribute("name", ResourceExternal.Name(55213));
                oCol.SetAttribute("width", "200");
                oHead.AppendChild(oCol);
            }

            return oRoot;
        } //end CreateGrid
        #endregion
        #region WriteAllSmQ
        /// <summary>
        /// 将所有短信写入文件
        /// </summary>
        public void WriteAllSmQ(string fileName, int appId = 0) {
            // Both handles start as null so the catch block can tell which of them were opened
            // before an error.
            Stream fs = null;
            StreamWriter sw = null;
            try {
                ClearErr();
                ClearValuesAndFilter();
                BOTable oT = this.SubTable("ES_v_SmQ");
                if (appId != 0) {
                    oT.SetFilter("AppId", appId);
                }
                // Reads the combined view before the file is opened, so a query failure leaves any
                // existing file untouched.
                if (!oT.GetList()) {
                    ThrowError(oT.ErrInfo);
                }

                // Builds the whole output in memory: a header of resource names, then one
                // space-separated line per row, each field followed by a space.
                StringBuilder oBuf = new StringBuilder();
                oBuf.Append("SmId ");
                oBuf.Append(ResourceExternal.Name(55308) + " ");
                oBuf.Append(ResourceExternal.Name(55309) + " ");
                oBuf.Append(ResourceExternal.Name(55310) + " ");
                oBuf.Append(ResourceExternal.Name(55311) + " ");
                oBuf.Append(ResourceExternal.Name(55119) + " ");
                oBuf.Append(ResourceExternal.Name(55120) + " ");
                oBuf.Append(ResourceExternal.Name(55211) + " ");
                oBuf.Append(ResourceExternal.Name(55121) + " ");
                oBuf.Append(Environment.NewLine);
                // FileMode.Create creates the file or truncates an existing one, and
                // FileShare.None keeps other openers out until it is closed.
                fs = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
                sw = new StreamWriter(fs);
                // Row values are appended to the same buffer that already holds the header, so the
                // file is written with a single Write call.
                for (int i = 0; i < oT.RecordNum; i++) {
                    oBuf.Append(oT.GetFldValue<int>("SmId", i) + " ");
                    oBuf.Append(oT.GetFldValue<DateTime>("CreTime", i) + " ");
                    oBuf.Append(oT.GetFldValue<string>("UserName", i) + " ");
                    oBuf.Append(oT.GetFldValue<string>("MobilePhone", i) + " ");
                    oBuf.Append(oT.GetFldValue<string>("SmText", i) + " ");
                    oBuf.Append(oT.GetFldValue<DateTime>("SendTime", i) + " ");
                    oBuf.Append(oT.GetFldValue<string>("ErrDesc", i) + " ");
                    oBuf.Append(oT.GetFldValue<string>("RecvTime", i) + " ");
                    oBuf.Append(oT.GetFldValue<string>("State", i) + " ");
                    oBuf.Append(Environment.NewLine);
                }
                // The writer is closed before the underlying stream on both the normal and the
                // error path.
                sw.Write(oBuf.ToString());
                sw.Close();
                fs.Close();
            }
            catch (Exception oEx) {
                // Errors are recorded with SetErr and not rethrown, so callers must check the
                // error state to learn of a failed write.
                if (sw != null) {
                    sw.Close();
                }
                if (fs != null) {
                    fs.Close();
                }
                SetErr("Error in RenteRelQ.GetAllSmQ:" + oEx.Message, CESEnum_ErrType.Customed);
            }
        } //end WriteAllSmQ
        #endregion
        #region WriteSms
        /// <summary>
        /// 将指定状态下所有短信写入文件
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="state">短信状态</param>
        /// <param name="appId">应用Id</param>
        public void WriteSms(string fileName, CESEnum_SmState state, int appId = 0) {
            try {
                ClearErr();
                // The "all" state goes through the view-based writer; every other state is listed
                // through GetAll and written by the collection's ExportToTxt.
                if (state == CESEnum_SmState.all) {
                    WriteAllSmQ(fileName, appId);
                }
                else {
                    // When GetAll returns null after an error, calling ExportToTxt on it throws,
                    // and that exception lands in the catch below.
                    GetAll(state, appId).ExportToTxt(fileName);
                }

            }
            catch (Exception oEx) {
                SetErr("Error in RenteRelQ.WriteSms:" + oEx.Message, CESEnum_ErrType.Customed);
            }

        } //end WriteSms 
        #endregion
        #region UpdateSendSm
        /// <summary>
        /// Records another send attempt for a pending message: SendTime becomes the database server
        /// time, ErrCount goes up by one and ErrDesc is replaced, inside one transaction; returns
        /// false on any failure.
        /// </summary>
        public bool UpdateSendSm(CESType_SmSend waitSendSm) {
            bool bTrans = false;
            try {
                ClearErr();
                ClearValuesAndFilter();
                // BeginTrans sets bTrans, CommitTrans may change it, and the finally block always
                // hands it to EndTrans, including on the early return after a failed update.
                BeginTrans(ref bTrans);

                // Row 0 carries the key as both SmId and SmId_0, taken from the message object
                // rather than reloaded from the table.
                MainTable.SetFldValue("SmId", waitSendSm.SmId, waitSendSm.SmId_0, 0);
                DateTime dtOracle = DateTime.MinValue;
                DateTime dtServer = DateTime.MaxValue;
                // The two dates start at MinValue and MaxValue and are filled by GetSysDate; only
                // the server value is stored.
                DBHelper.GetSysDate(this.m_oDba, ref dtOracle, ref dtServer);
                MainTable.SetFldValue("SendTime", dtServer, 0);
                // ErrCount is computed from the caller's object, not read back from the table: an
                // object holding 2 writes 3.
                MainTable.SetFldValue("ErrCount", waitSendSm.ErrCount + 1, 0);
                MainTable.SetFldValue("ErrDesc", waitSendSm.ErrDesc, 0);
                // Names SmId as the key column and lists only SendTime, ErrCount and ErrDesc as
                // columns to write.
                if (!MainTable.Update2DB(-1, "SmId", "SendTime,ErrCount,ErrDesc")) {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                return CommitTrans(ref bTrans);
            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.Update:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally {
                EndTrans(bTrans);
            }
        }
        #endregion
        #region Push
        /// <summary>
        /// 发送短信到 平台短信发送队列
        /// </summary>
        public bool Push(CESType_SmSend waitSend) {
            // Writes one pending row per phone number in waitSend.MobilePhone and adds them in one
            // transaction; the log entry is written only after the commit succeeds.
            bool bTrans = false;
            try {
                ClearErr();
                ClearValuesAndFilter();

                BeginTrans(ref bTrans);

                // Numbers are split on single spaces: "A B" gives rows 0 and 1 with identical
                // other fields. Split keeps empty entries, so two adjacent spaces produce a row
                // with an empty number.
                string[] phones = waitSend.MobilePhone.Split(' ');
                for (int i = 0; i < phones.Length; i++) {
                    // The caller's object is modified: after the loop its MobilePhone holds only
                    // the last number of the list.
                    waitSend.MobilePhone = phones[i];
                    _SetBO_WaitSend(waitSend, i);
                }

                // Add2DB is called once for all rows set above; any failure raises an error that
                // the catch turns into false.
                if (!MainTable.Add2DB()) {
                    ThrowError(MainTable.ErrInfo);
                }
                if (!CommitTrans(ref bTrans)) {
                    ThrowError(ErrInfo);
                }
                // The log text is built from waitSend.SmText, which the loop left unchanged.
                ESLogItem log = new ESLogItem(ResourceExternal.Name(55300), ResourceExternal.ErrMsg(55301, waitSend.SmText), CESEnum_AppNo.ExcelClient,
                     CESEnum_LogType.UserOperation);
                this.m_oESSysLogRepo.Add(log);
                return true;
            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.Push:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally {
                EndTrans(bTrans);
            }
        } //end Push
        /// <summary>
        /// 收到了短信平台提交的短信并存入了短信接收队列
        /// </summary>
        public bool Push(CESType_SmRecv recvSm) {
            // Stores one received message in the receive queue inside a transaction and logs it
            // after the commit.
            bool bTrans = false;
            try {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                BOTable oT = this.SubTable("ES_SmQRecv");

                // Fills row 0 of the receive queue; the SmId field is not written.
                this._SetBO_SmRecv(recvSm, 0);

                // The explicit column list omits SmId, so the inserted row's SmId is left to the
                // table.
                if (!oT.Add2DB(-1, "MobilePhone,SmText,Pdu,RecvTime,CmdId,AppId,State,GetTime")) {
                    ThrowError(oT.ErrInfo);
                }
                if (!CommitTrans(ref bTrans)) {
                    ThrowError(this.ErrInfo);
                }
                // The log entry uses fixed resource texts and carries no message details.
                ESLogItem log = new ESLogItem(ResourceExternal.Name(55200), ResourceExternal.Name(55201), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                this.m_oESSysLogRepo.Add(log);
                return true;
            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.Push:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally {
                EndTrans(bTrans);
            }
        } //end Push
        #endregion
        #region GetOneWaitSm
        /// <summary>
        /// 获取指定的 待发队列中的短信
        /// </summary>
        public CESType_SmSend GetOneWaitSm(int smId) {
            // Returns the pending message with the given SmId, or null with the error recorded
            // when the lookup or the conversion fails.
            try {
                ClearErr();
                ClearValuesAndFilter();
                // Filtering on SmId means GetOne works on at most one matching row, which
                // _GetBO_WaitSend then reads at index 0.
                this.MainTable.SetFilter("SmId", smId);

                if (!MainTable.GetOne()) {
                    ThrowError(MainTable.ErrInfo);
                }
                return _GetBO_WaitSend(0);
            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.GetOneWaitSm:" + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }
        /// <summary>
        /// Returns the received message with the given SmId from the receive queue, or null with
        /// the error recorded when anything fails.
        /// </summary>
        public CESType_SmRecv GetOneRecvSm(int smId) {
            try {
                ClearErr();
                ClearValuesAndFilter();
                BOTable oT = this.SubTable("ES_SmQRecv");
                oT.SetFilter("SmId", smId);

                if (!oT.GetOne()) {
                    ThrowError(oT.ErrInfo);
                }
                return _GetBO_SmRecv(0);
            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.GetOneRecvSm:" + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        } //end GetOneRecvSm
        #endregion
        #region Remove
        /// <summary>
        /// 将发送队列中的此短信记录移到发送队列备份表中
        /// </summary>
        /// <param name="isError">是否是失败短信</param>
        public bool Remove(CESType_SmSend sendSm, bool isError = false, string errDesc = "") {
            // Copies the message into the send backup and deletes it from the pending queue in one
            // transaction; the flags decide which State is stored.
            bool bTrans = false;
            try {
                ClearErr();
                ClearValuesAndFilter();

                BeginTrans(ref bTrans);
                // A failure is stored with ErrCount 5, the given errDesc and State smwait; a
                // success gets smSucc. Both changes are made on the caller's object.
                if (isError) {
                    sendSm.ErrCount = 5;
                    sendSm.ErrDesc = errDesc;
                    sendSm.State = CESEnum_SmState.smwait;
                }
                else {
                    sendSm.State = CESEnum_SmState.smSucc;
                }

                BOTable oT = SubTable("ES_SmQSend_bak");

                // Fills row 0 of the send backup and stamps its SendTime with the current time.
                _SetBO_SmQSend_Bak(sendSm);
                if (!oT.Add2DB()) {
                    ThrowError(oT.ErrInfo);
                }

                // The pending row is deleted only after the backup row is added; if the add fails
                // nothing is deleted.
                MainTable.SetFilter("SmId", sendSm.SmId);
                if (!MainTable.Delete()) {
                    ThrowError(MainTable.ErrInfo);
                }

                // The log entry is added before the commit, unlike in Push where it follows the
                // commit.
                ESLogItem log = new ESLogItem(ResourceExternal.Name(55302), ResourceExternal.ErrMsg(55303, sendSm.SmId.ToString()), CESEnum_AppNo.ExcelClient,
                     CESEnum_LogType.UserOperation);
                this.m_oESSysLogRepo.Add(log);
                // The method's result is the commit result, so a failed commit returns false after
                // both table operations have run.
                return CommitTrans(ref bTrans);

            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.Remove:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally {
                EndTrans(bTrans);
            }
        }
        /// <summary>
        /// 将接收队列的此短信记录移到 短信接收备份队列中
        /// </summary>
        public bool Remove(CESType_SmRecv recvSm) {
            bool bTrans = false;
            try {
                ClearErr();
                ClearValuesAndFilter();

                BeginTrans(ref bTrans);
                BOTable oT = SubTable("ES_SmQRecv_bak");

                // Copies the received message into its backup at row 0, keeping its SmId.
                _SetBO_SmQRecv_Bak(recvSm);
                if (!oT.Add2DB()) {
                    ThrowError(oT.ErrInfo);
                }

                // Switching oT to the receive queue before deleting keeps the backup row's values
                // apart from the delete filter set on the other table.
                oT = SubTable("ES_SmQRecv");
                oT.SetFilter("SmId", recvSm.SmId);
                if (!oT.Delete()) {
                    ThrowError(oT.ErrInfo);
                }

                ESLogItem log = new ESLogItem(ResourceExternal.Name(55202), ResourceExternal.ErrMsg(55203, recvSm.SmId.ToString()), CESEnum_AppNo.ExcelClient,
                     CESEnum_LogType.UserOperation);
                this.m_oESSysLogRepo.Add(log);
                return CommitTrans(ref bTrans);
            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.Remove:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally {
                EndTrans(bTrans);
            }
        }
        #endregion
        #region Delete
        /// <summary>
        /// Deletes messages in the queue chosen by filter.State, inside one transaction; the
        /// state-specific helpers apply either an Ids list or the other filter fields.
        /// </summary>
        public bool Delete(cCESType_FilterSmQ filter) {
            bool bTrans = false;
            try {
                ClearErr();
                ClearValuesAndFilter();
                this.BeginTrans(ref bTrans);

                // States without a case delete nothing, and the method still returns the commit
                // result.
                switch (filter.State) {
                    case CESEnum_SmState.smwait:
                        this.DeleteWaitSm(filter);
                        break;
                    case CESEnum_SmState.smSucc:
                    case CESEnum_SmState.smFail:
                        this.DeleteSendSmBak(filter);
                        break;
                    case CESEnum_SmState.smRecv:
                        this.DeleteRecvSm(filter);
                        break;
                }
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ex) {
                this.SetErr("Error in RenteRelQ.Delete:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally {
                this.EndTrans(bTrans);
            }
        }
        /// <summary>
        /// 删除短信接收队列中的数据
        /// </summary>
        private bool DeleteRecvSm(cCESType_FilterSmQ filter) {
            BOTable oT = this.SubTable("ES_SmQRecv");
            // A non-empty Ids list deletes exactly those SmIds and skips every other filter field.
            if (!string.IsNullOrEmpty(filter.Ids)) { //有Ids情况下，说明是单独的记录
                oT.SetFilterIn("SmId", filter.Ids);
                if (!oT.Delete()) {
                    ThrowError(oT.ErrInfo);
                }
                return true;
            }
            if (filter.AppId != 0) {
                oT.SetFilter("AppId", filter.AppId);
            }
            if (!string.IsNullOrEmpty(filter.ReceiverNumber)) {
                oT.SetFilter("MobilePhone", filter.ReceiverNumber);
            }
            // DateTime.MinValue marks an unset bound. With both bounds set, start at 10:15 on day
            // D and end on day E give D 00:00:00 to E 23:59:59 inclusive on GetTime.
            if (filter.StartTime != DateTime.MinValue && filter.EndTime != DateTime.MinValue) {
                oT.SetFilter("GetTime", filter.StartTime.Date, "between", filter.EndTime.Date.AddDays(1).AddSeconds(-1));
            }
            else if (filter.StartTime != DateTime.MinValue && filter.EndTime == DateTime.MinValue) {
                // With only a start, rows from midnight of the start day onward match.
                oT.SetFilter("GetTime", filter.StartTime.Date, ">=");
            }
            else if (filter.StartTime == DateTime.MinValue && filter.EndTime != DateTime.MinValue) {
                // With only an end, rows before midnight after the end day match, so the whole end
                // day is included.
                oT.SetFilter("GetTime", filter.EndTime.Date.AddDays(1), "<");
            }

            if (!string.IsNullOrEmpty(filter.Content)) {
                // Content is passed to the table filter with the "like" operator as given.
                oT.SetFilter("SmText", filter.Content, "like");
            }

            if (!oT.Delete()) {
                ThrowError(oT.ErrInfo);
            }

            return true;
        }
        /// <summary>
        /// 删除待发短信
        /// </summary>
        private bool DeleteWaitSm(cCESType_FilterSmQ filter) {
            // As in DeleteRecvSm, an Ids list deletes only those pending rows and ignores the
            // other filter fields; the date range here applies to CreTime.
            if (!string.IsNullOrEmpty(filter.Ids)) { //有Ids情况下，说明是单独的记录
                this.MainTable.SetFilterIn("SmId", filter.Ids);
                if (!this.MainTable.Delete()) {
                    this.ThrowError(MainTable.ErrInfo);
                }
                return true;
            }
            if (filter.AppId != 0) {
                this.MainTable.SetFilter("AppId", filter.AppId);
            }
            if (!string.IsNullOrEmpty(filter.ReceiverNumber)) {
                this.MainTable.SetFilter("MobilePhone", filter.ReceiverNumber);
            }
            if (filter.StartTime != DateTime.MinValue && filter.EndTime != DateTime.MinValue) {
                this.MainTable.SetFilter("CreTime", filter.StartTime.Date, "between", filter.EndTime.Date.AddDays(1).AddSeconds(-1));
            }
            else if (filter.StartTime != DateTime.MinValue && filter.EndTime == DateTime.MinValue) {
                this.MainTable.SetFilter("CreTime", filter.StartTime.Date, ">=");
            }
            else if (filter.StartTime == DateTime.MinValue && filter.EndTime != DateTime.MinValue) {
                this.MainTable.SetFilter("CreTime", filter.EndTime.Date.AddDays(1), "<");
            }

            if (!string.IsNullOrEmpty(filter.Content)) {
                this.MainTable.SetFilter("SmText", filter.Content, "like");
            }

            if (!this.MainTable.Delete()) {
                this.ThrowError(MainTable.ErrInfo);
            }
            return true;
        }
        /// <summary>
        /// 删除已发送的短信
        /// </summary>
        private bool DeleteSendSmBak(cCESType_FilterSmQ filter) {
            BOTable oT = this.SubTable("ES_SmQSend_bak");
            // The State filter is set before the Ids check, so even an Ids delete removes only
            // rows in the requested state; smFail maps to the stored smwait.
            oT.SetFilter("State", filter.State == CESEnum_SmState.smFail ? (int)CESEnum_SmState.smwait : (int)filter.State);
            if (!string.IsNullOrEmpty(filter.Ids)) { //有Ids情况下，说明是单独的记录
                oT.SetFilterIn("SmId", filter.Ids);
                if (!oT.Delete()) {
                    this.ThrowError(oT.ErrInfo);
                }
                return true;
            }
            if (filter.AppId != 0) {
                oT.SetFilter("AppId", filter.AppId);
            }
            if (!string.IsNullOrEmpty(filter.ReceiverNumber)) {
                oT.SetFilter("MobilePhone", filter.ReceiverNumber);
            }
            if (filter.StartTime != DateTime.MinValue && filter.EndTime != DateTime.MinValue) {
                // The date range for sent messages applies to SendTime, with the same whole-day
                // bounds as the other delete helpers.
                oT.SetFilter("SendTime", filter.StartTime.Date, "between", filter.EndTime.Date.AddDays(1).AddSeconds(-1));
            }
            else if (filter.StartTime != DateTime.MinValue && filter.EndTime == DateTime.MinValue) {
                oT.SetFilter("SendTime", filter.StartTime.Date, ">=");
            }
            else if (filter.StartTime == DateTime.MinValue && filter.EndTime != DateTime.MinValue) {
                oT.SetFilter("SendTime", filter.EndTime.Date.AddDays(1), "<");
            }

            if (!string.IsNullOrEmpty(filter.Content)) {
                oT.SetFilter("SmText", filter.Content, "like");
            }

            if (!oT.Delete()) {
                this.ThrowError(oT.ErrInfo);
            }
            return true;
        }
        #endregion

        #region GetTop
        /// <summary>
        /// 从发送短信队列取出优先级最高的一条<br></br>
        /// 0:没有短信可以发送
        /// 1:短信可以发送，并且也获取到了
        /// -1:获取报了异常
        /// </summary>
        /// <param name="sm">获取到短信信息</param>
        public int GetTop(ref CESType_SmSend sm) {
            try {
                ClearErr();
                ClearValuesAndFilter();

                // Returns 1 with sm filled when a pending row exists, 0 when the queue is empty
                // and -1 on error. The single row taken is ordered by Pri descending, then
                // ErrCount and CreTime ascending, so among equal priorities fewer failures and
                // older messages come first.
                if (!MainTable.GetList(false, "", "Pri desc,errCount,creTime",
                        false, 1)) {
                    ThrowError(MainTable.ErrInfo);
                }
                // When the queue is empty, sm is left as the caller passed it.
                if (MainTable.RecordNum == 0) {
                    return 0;
                }
                else {
                    sm = _GetBO_WaitSend(0);
                    return 1;
                }
            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.GetTop:" + ex.Message, CESEnum_ErrType.Customed);
                return -1;
            }
        } //end GetTop
        /// <summary>
        /// 从 短信接收队列 中取出一条
        /// </summary>
        public int GetTop(ref CESType_SmRecv recvSm) {
            try {
                ClearErr();
                ClearValuesAndFilter();

                BOTable oT = this.SubTable("ES_SmQRecv");
                // Takes the oldest received message by RecvTime; it returns 0, 1 or -1 like the
                // send variant and reads no State filter.
                if (!oT.GetList(false, "", "recvTime asc", false, 1)) {
                    ThrowError(oT.ErrInfo);
                }
                if (oT.RecordNum == 0) {
                    return 0;
                }
                else {
                    recvSm = _GetBO_SmRecv(0);
                    return 1;
                }
            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.GetTop:" + ex.Message, CESEnum_ErrType.Customed);
                return -1;
            }
        } //end GetTop
        #endregion
        #region Parse
        /// <summary>
        /// 短信解析
        /// </summary>
        public bool Parse() {
            bool bTrans = false;
            try {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                BOTable oT = this.SubTable("ES_SmQRecv");
                // Only received rows still waiting (State smwait of Enum_SmState) are parsed;
                // Enum_SmState is the enum also used for the state labels in Init_.
                oT.SetFilter("State", (int)Enum_SmState.smwait);
                if (!oT.GetList()) {
                    ThrowError(oT.ErrInfo);
                }
                // With nothing to parse the method returns true without committing; EndTrans still
                // runs in finally.
                if (oT.RecordNum == 0) {
                    return true;
                }
                // Maps each command name to its CmdId and AppId; when several rows share a name,
                // the first one loaded is kept.
                Dictionary<string, int[]> oCmd = new Dictionary<string, int[]>();
                int[] iArr;
                BOTable oT2 = this.SubTable("ES_SmCmd");
                if (!oT2.GetList()) {
                    ThrowError(oT2.ErrInfo);
                }
                for (int i = 0; i < oT2.RecordNum; i++) {
                    iArr = new int[] { oT2.GetFldValue<int>("CmdId", i), oT2.GetFldValue<int>("AppId", i) };
                    if (!oCmd.ContainsKey(oT2.GetFldValue<string>("cmdName", i))) {
                        oCmd.Add(oT2.GetFldValue<string>("cmdName", i), iArr);
                    }
                }
                string sId = "";
                string sText = "";
                for (int i = 0; i < oT.RecordNum; i++) {
                    sText = oT.GetFldValue<string>("SmText", i);
                    // Collects every parsed SmId into sId for the log entry written after the
                    // commit.
                    Pubfunc.f_appItemToList(oT.GetFldValue<int>("SmId", i).ToString(), ref sId);
                    int iCmdId = 0;
                    int iAppId = 0;
                    if (!string.IsNullOrEmpty(sText)) {
                        // The command name is the text before the first '#': "ABC#123" looks up
                        // "ABC", and a text without '#' is looked up whole.
                        string[] sTextArr = sText.Split('#');
                        if (oCmd.ContainsKey(sTextArr[0])) {
                            iCmdId = oCmd[sTextArr[0]][0];
                            iAppId = oCmd[sTextArr[0]][1];
                        }
                    }
                    oT.SetFldValue("CmdId", iCmdId, i);
                    oT.SetFldValue("AppId", iAppId, i);
                    // Unmatched or empty texts get CmdId 0, AppId 0 and notStandard; a match gets
                    // smParsed, except that a command whose CmdId is 0 is also marked notStandard.
                    oT.SetFldValue("State", iCmdId == 0 ? (int)Enum_SmState.notStandard : (int)Enum_SmState.smParsed, i);
                }
                // Writes back only CmdId, AppId and State for every loaded row, keyed by SmId.
                if (!oT.Update2DB(-1, "SmId", "CmdId,AppId,State")) {
                    this.ThrowError(oT.ErrInfo);
                }
                // A failed commit returns false before the log entry is written.
                if (!this.CommitTrans(ref bTrans)) {
                    return false;
                }

                ESLogItem log = new ESLogItem(ResourceExternal.Name(55204), ResourceExternal.ErrMsg(55205, sId), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                this.m_oESSysLogRepo.Add(log);
                return true;
            }
            catch (Exception ex) {
                SetErr("Error in RenteRelQ.Parse:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally {
                this.EndTrans(bTrans);
            }


        }
        #endregion
        #region SendAgain
        /// <summary>
        /// 指定的“已发送失败”短信，"再发一次"对应的业务处理函数
        /// </summary>
        public bool SendAgain(string ids) {
            bool bTrans = false;
            try {
                ClearErr();
                ClearValuesAndFilter();
                this.BeginTrans(ref bTrans);

                // Moves the listed send-backup rows back into the pending queue in one
                // transaction; the ids string is applied with SetFilterIn on SmId.
                BOTable oT = this.SubTable("ES_SmQSend_bak");
                oT.SetFilterIn("SmId", ids);
                if (!oT.GetList()) {
                    this.ThrowError(oT.ErrInfo);
                }
                CESType_Sms sms = new CESType_Sms();
                CESType_SmSend sm;
                // Each row is converted before anything is deleted, and its State, ErrCount and
                // ErrDesc are reset so it re-enters the queue as a fresh pending message; CreTime,
                // Pri and the rest are kept.
                for (int i = 0; i < oT.RecordNum; i++) {
                    sm = this._GetBO_SendBak(i);
                    sm.State = CESEnum_SmState.smwait;
                    sm.ErrCount = 0;
                    sm.ErrDesc = "";
                    sms.Add(sm);
                }
                // Delete uses the same SmId filter as the load, so it removes exactly the rows
                // just converted.
                if (!oT.Delete()) {
                    this.ThrowError(oT.ErrInfo);
                }

                for (int i = 0; i < sms.Count; i++) {

                    // _SetBO_WaitSend writes no SmId, so the re-queued rows do not carry their
                    // backup SmIds; row i matches the i-th converted message.
                    this._SetBO_WaitSend(sms[i], i);
                }
                if (!this.MainTable.Add2DB()) {
                    this.ThrowError(this.MainTable.ErrInfo);
                }

                // Both the delete and the insert become permanent only through this commit; on any
                // earlier failure the method returns false and EndTrans runs in finally.
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ex) {
                this.SetErr("Error in RenteRelQ.SendAgain:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally {
                this.EndTrans(bTrans);
            }
        }
        #endregion
    }
}
