/*
 * Stores and runs SMS query commands: each command is a main-table object plus an ES_SmQry query
 * definition and an ES_SmCmd command row, with ES_v_SmQryAclUser used for phone permission lookups
 * and ES_SmQSend as the outgoing message queue. _SetBO and _GetBO copy an ESSmCmdQry to and from
 * these tables, and Save and Delete wrap that work in one transaction that also rewrites the
 * command's data references through m_oDataRef. Execute takes an incoming "name#param#param" text,
 * resolves and checks the command, runs its query spec through cRuleAgent, fills the reply
 * template once per returned row, and queues one SMS per reply. m_oLastCmd carries the last
 * resolved command from one call to the next.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;



namespace VeltaTra
{
    public class ESSmCmdQryRepo : cBORepo
    {
        /// <summary>
        /// Writer for the data references that Save and Delete update. It has to share this
        /// repository's accessor so its writes commit or roll back with the BO rows, which is why
        /// every Connect and JoinTrans overload below re-joins it after the base call.
        /// </summary>
        private ESDataRef m_oDataRef = new ESDataRef();//local db方式访问
        /// <summary>
        /// Cache of the command last resolved by _Execute_GetSmText. A message naming the same
        /// command skips the GetOne lookup, and Execute stamps its Id into RelaId. Execute_Test
        /// replaces it with the command passed in.
        /// </summary>
        private ESSmCmdQry m_oLastCmd = new ESSmCmdQry();
        public ESSmCmdQryRepo()
        {
            Init_();
        }

        /// <summary>
        /// These overloads hide the base methods with new rather than override them, so m_oDataRef
        /// is re-joined only when the call is made through an ESSmCmdQryRepo-typed reference.
        /// </summary>
        public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
            m_oDataRef.JoinTrans(m_oDba);//将m_oDba作为m_oDataRef的事务
        }
        public new void Connect(IDBAccessor dba)
        {
            base.Connect(dba);
            m_oDataRef.JoinTrans(m_oDba);//将m_oDba作为m_oDataRef的事务
        }
        public new void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
            m_oDataRef.JoinTrans(m_oDba);//将m_oDba作为m_oDataRef的事务
        }
        public new void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            m_oDataRef.JoinTrans(m_oDba);//将m_oDba作为m_oDataRef的事务
        }
        /// <summary>
        /// Unlike the other overloads, this one hands x itself to m_oDataRef rather than m_oDba.
        /// </summary>
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            m_oDataRef.JoinTrans(x);//将x作为m_oDataRef的事务
        }
        protected override void Init_()
        {
            base.Init_();
            this.AddSubTable("ES_SmQry", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One);
            // CmdId is the key of ES_SmQry, and ObjId links each query row to its main-table
            // object, which lets _GetBO and RefreshSpec_ match rows by ObjId.
            AddFldInSub("ES_SmQry", "CmdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
            AddFldInSub("ES_SmQry", "ObjId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_SmQry", "QryParams", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_SmQry", "RtnSyntax", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_SmQry", "DataSrc", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_SmQry", "JoinCond", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000);
            AddFldInSub("ES_SmQry", "Filter", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SmQry", "FillManner", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SmQry", "QryDesc", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SmQry", "QrySpec", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SmQry", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFk("ES_SmQry", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            //自动短信指令定义表
            this.AddSubTable("ES_SmCmd", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One,"ESSystem");
            // ES_SmCmd is registered with the same "ESSystem" argument that Save passes to
            // DBHelper.GetSysId. It holds one command row per query, keyed by the same CmdId.
            AddFldInSub("ES_SmCmd", "CmdId", ESDataTypes.esInt, "", "", 0, true, CESEnum_SysId.none);
            AddFldInSub("ES_SmCmd", "AppId", ESDataTypes.esInt, "", "", 0);
            AddFldInSub("ES_SmCmd", "CmdName", ESDataTypes.esString, "", "", 100);
            AddFldInSub("ES_SmCmd", "CmdType", ESDataTypes.esInt, "", "", 0);
            AddFldInSub("ES_SmCmd", "CmdDesc", ESDataTypes.esString, "", "", 200);

            //注意：将外围表作为子表
            this.AddFk("ES_SmQry", "ES_SmCmd", "CmdId", "CmdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);//主子表关系

            //短信运行用户
            this.AddSubTable("ES_v_SmQryAclUser",
                "",
                "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
            // Read-only lookup (save action none, one-to-many). _CheckAuth filters it by CmdName
            // and MobilePhone to find the user allowed to run a command from that phone.
            AddFldInSub("ES_v_SmQryAclUser", "CmdId", ESDataTypes.esInt);
            AddFldInSub("ES_v_SmQryAclUser", "CmdName", ESDataTypes.esString);
            AddFldInSub("ES_v_SmQryAclUser", "UserId", ESDataTypes.esInt);
            AddFldInSub("ES_v_SmQryAclUser", "UserName", ESDataTypes.esString);
            AddFldInSub("ES_v_SmQryAclUser", "MobilePhone", ESDataTypes.esString);


            //MO SMS表
            this.AddSubTable("ES_SmQSend",
                "","","",false,BOSet.Enum_SaveAction.none,BOSet.Enum_RelaType.One2Many,"ESSystem");
            // Registered with save action none. Execute writes rows here itself through Add2DB,
            // one row per reply text.
            AddFldInSub("ES_SmQSend", "SmId", ESDataTypes.esInt, "", "", 0, true, CESEnum_SysId.none, true);
            AddFldInSub("ES_SmQSend", "AppId", ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "SmType", ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "CreTime", ESDataTypes.esDateTime);
            AddFldInSub("ES_SmQSend", "MobilePhone", ESDataTypes.esString, "", "", 500);
            AddFldInSub("ES_SmQSend", "SmText", ESDataTypes.esString, "", "", 500);
            AddFldInSub("ES_SmQSend", "RelaId", ESDataTypes.esString, "", "", 20);
            AddFldInSub("ES_SmQSend", "UserId", ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "UserName", ESDataTypes.esString, "", "", 300);
            AddFldInSub("ES_SmQSend", "Pri", ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "State", ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "SendTime", ESDataTypes.esDateTime);
            AddFldInSub("ES_SmQSend", "ErrCount", ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "ErrDesc", ESDataTypes.esString, "", "", 500);
        }
        protected override void GetBO_()
        {
            base.GetBO_();
            //扩展属性
        }
        protected override void SetBO_()
        {
            base.SetBO_();
            //扩展属性
        }
        //内部函数
        private ESSmCmdQry _GetBO(int index = 0, bool withAuth = false)
        {
            // Builds the object from main-table row index via _GetBO0, then scans ES_SmQry for the
            // row whose ObjId matches. Matching by ObjId rather than by index is needed because
            // GetAll loads many objects at once. If no row matches, the query fields keep their
            // defaults.
            ESSmCmdQry x = new ESSmCmdQry();
            cBO b = (cBO)x;
            _GetBO0(ref b, index, withAuth, withAuth);

            BOTable t = null;
            t = this.SubTable("ES_SmQry");
            for (int i = 0; i < t.RecordNum; i++)
            {
                if (x.ObjId == t.GetFldValue<int>("ObjId", i))
                {
                    // Id_0 keeps the key as loaded, and _SetBO later passes it as the previous
                    // CmdId value.
                    x.Id = t.GetFldValue<int>("CmdId", i); //初始禁用的主标识为其它属性
                    x.Id_0 = x.Id;
                    x.QryParams = t.GetFldValue<string>("QryParams", i);
                    x.RtnSyntax = t.GetFldValue<string>("RtnSyntax", i);
                    x.DataSrc = t.GetFldValue<string>("DataSrc", i);
                    x.JoinCond = t.GetFldValue<string>("JoinCond", i);
                    x.Filter = t.GetFldValue<string>("Filter", i);
                    x.FillManner = t.GetFldValue<string>("FillManner", i);
                    x.QryDesc = t.GetFldValue<string>("QryDesc", i);
                    x.QrySpec = t.GetFldValue<string>("QrySpec", i);
                    break;
                }
            }
            return x;
        }
        /// <summary>
        /// Writes only row 0 of ES_SmQry and ES_SmCmd, so each save covers a single command.
        /// CmdType is always stored as 0, and AppId is taken from the login, not from the caller.
        /// </summary>
        private void _SetBO(ESSmCmdQry x)
        {
            // No is set from Name before _SetBO0 copies the main fields, so the two always match
            // when stored.
            x.No = x.Name;
            x.AppId = m_oConnState.loginInfo.appId;
            cBO xx = (cBO)x;
            _SetBO0(ref xx, true, true);
            int i = 0;
            BOTable t = this.SubTable("ES_SmQry");
            t.SetFldValue("CmdId", x.Id, x.Id_0, i);
            t.SetFldValue("ObjId", x.ObjId, i);
            t.SetFldValue("QryParams", x.QryParams, i);
            t.SetFldValue("RtnSyntax", x.RtnSyntax, i);
            t.SetFldValue("DataSrc", x.DataSrc, i);
            t.SetFldValue("JoinCond", x.JoinCond, i);
            t.SetFldValue("Filter", x.Filter, i);
            t.SetFldValue("FillManner", x.FillManner, i);
            t.SetFldValue("QryDesc", x.QryDesc, i);
            t.SetFldValue("QrySpec", x.QrySpec, i);

            BOTable tx = this.SubTable("ES_SmCmd");
            tx.SetFldValue("CmdId", x.Id, x.Id_0, i);
            tx.SetFldValue("AppId", x.AppId, i);
            tx.SetFldValue("CmdName", x.Name, i);
            tx.SetFldValue("CmdType", 0, i);
            tx.SetFldValue("CmdDesc", x.CmdDesc, i);
        }

        //api funcs
        public ESSmCmdQry GetOne(string name, bool withAuth = false)
        {
            // Looks up by the main table's ObjName. Returns null when the base GetOne reports
            // failure, leaving any error in ErrInfo.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjName", name);
            if (!GetOne(false, "", "", true)) return null;  //true-Id算法要与Save()中的一致         
            return _GetBO(0, withAuth);
        }
        public ESSmCmdQry GetOne(int cmdId, bool withAuth = false)
        {
            this.ClearValuesAndFilter();
            // Filters through the sub table's CmdId instead of the main table, so the caller
            // passes the command id, not the object id.
            this.SubTable("ES_SmQry").SetFilter("CmdId", cmdId);
            if (!GetOne(false, "", "", false)) return null;
            return _GetBO(0, withAuth);
        }

        public bool Save(ref ESSmCmdQry x)
        {

            bool bTrans = false;
            try
            {
                // bAdd is read before any Id is assigned, so whether this is an add or an update
                // depends only on ExistsInDB.
                bool bAdd = !x.ExistsInDB;
                // An Id of 0 means the command has no key yet, so one new id is drawn from the
                // SysIdSmCmdId sequence.
                if (x.Id == 0) x.Id = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdSmCmdId, 1, "ESSystem");
                // Designer info and the query spec are rebuilt before _SetBO, so the QrySpec and
                // related columns written below are current.
                x.RefreshDesigner_(m_oConnState);
                //更新说明
                x.GetSpec_(m_oConnState);

                _SetBO(x);

                bool b = false;
                BeginTrans(ref bTrans);//不管是否新增都需要数据引用，所以已经启动事务
                if (bAdd)
                    b = Add(true);
                else
                    b = Update(true);

                // Returning here or throwing below still reaches finally, which calls EndTrans
                // with bTrans.
                if (!b) return false;

                //保存数据引用
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInCmdQry, x.ObjId.ToString(), x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields))
                    ThrowError(m_oDataRef.ErrInfo);

                b = CommitTrans(ref bTrans);

                return b;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESSmCmdQry.Save: " + ex.Message);
                return false;
            }
            finally
            {   //防止下面出现错误，始终要结束本过程中启动事务
                EndTrans(bTrans);
            }
        }
        private void _GetSpec(ref ESSmCmdQry x, string replaceDtName = "", string replaceFldNames = "")
        {
            // Builds a simple query rule from x. Each template variable i becomes fill entry i + 1
            // with a set-value operation and no ordering, so the fill entries line up with the
            // variable order.
            cRuleQry rule = new cRuleQry();
            rule.RuleName = x.Name;
            rule.RuleType = Enum_RuleType.eRuleQrySimple;
            rule.Dts = x.DataSrc;
            rule.FilterCond = x.Filter;
            rule.JoinCond = x.JoinCond;
            //fillmannder 与 sql select 的结构体数量完全一至,设置系统自动维护。
            CESType_SmCmdVar cv = null;
            for (int i = 0; i < x.VarCount; i++)
            {
                cv = x.Var(i);
                rule.FillManner.Add(i + 1, cv.VName, cv.Text, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, i + 1);
            }
            rule.GetSpec_(m_oConnState, replaceDtName, replaceFldNames, false);
        }
        //API 内支持的过程
        public bool Delete(int objId)
        {
            bool bTrans = false;
            try
            {
                //删除当前Table table 的M-S表(包含了应用的ClassId 及ObjId)是下属表
                this.ClearFilter();
                // Deletes by object id through the main table. The sub-tables follow through the
                // relations registered in Init_, where ES_SmQry's ObjId key uses the cascade
                // delete action.
                this.MainTable.SetFilter("ObjId", objId);
                BeginTrans(ref bTrans);
                if (!Delete(true, true, true)) return false;

                //保存数据引用
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInCmdQry, objId.ToString(), "", "", "", ""))
                    ThrowError(m_oDataRef.ErrInfo);

                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error In ESSmCmdQry.Delete: " + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }
        public bool CheckUnique(string name)
        {
            // Overwrites ObjName and ObjType in the main table's current values, then checks that
            // pair for uniqueness. Copies MainTable's error into ErrInfo on failure.
            this.MainTable.SetFldValue("ObjName", name);
            this.MainTable.SetFldValue("ObjType", (int)CESEnum_ModelObjType.objTypeQuery);
            bool b = MainTable._CheckUnique("ObjType,ObjName");
            if (!b) SetErr(MainTable.ErrInfo);
            return b;
        }

        //专用支持
        internal void RefreshSpec_(string objIds, string replaceDtName = "", string replaceFldNames = "")
        {
            // Relies on GetAll leaving ES_SmQry loaded with the rows of those objects. Each spec
            // is rebuilt with the optional table and field name replacements, and only the five
            // spec columns are written back in a single Update2DB.
            ESSmCmdQrys oCmds = GetAll(objIds);
            // A null result means GetList failed, and ErrInfo already holds that error.
            if (oCmds == null) this.ThrowError(this.ErrInfo);
            if (oCmds.Count == 0) return;
            BOTable t = this.SubTable("ES_SmQry");
            int objId = 0;
            ESSmCmdQry x = null;
            for (int i = 0; i < t.RecordNum; i++)
            {
                objId = t.GetFldValue<int>("ObjId", i);
                if (!oCmds.ContainsId(objId)) continue;
                x = oCmds.ItemById(objId);

                x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);

                t.SetFldValue("DataSrc", x.DataSrc, i);
                t.SetFldValue("JoinCond", x.JoinCond, i);
                t.SetFldValue("Filter", x.Filter, i);
                t.SetFldValue("FillManner", x.FillManner, i);
                t.SetFldValue("QrySpec", x.QrySpec, i);
            }
            if (!t.Update2DB(-1, "", "DataSrc,JoinCond,Filter,FillManner,QrySpec"))
                this.ThrowError(t.ErrInfo);
        }

        public ESSmCmdQrys GetAll(string objIds = "", int designerId = 0)
        {
            this.ClearValuesAndFilter();
            // Only query-type objects are listed. objIds is passed straight to SetFilterIn as a
            // list string.
            this.MainTable.SetFilter("ObjType", (int)CESEnum_ModelObjType.objTypeQuery);
            if (!string.IsNullOrEmpty(objIds))
            {
                this.MainTable.SetFilterIn("ObjId", objIds);
            }
            bool b = true;
            // A nonzero designerId limits the result to objects whose ES_DesignAcl rows carry that
            // UserId, and switches GetList's first argument to false.
            if (designerId != 0)
            {
                this.SubTable("ES_DesignAcl").SetFilter("UserId", designerId);
                b = false;
            }
            if (!GetList(b, false)) return null;
            ESSmCmdQrys l = new ESSmCmdQrys();
            ESSmCmdQry x = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = this._GetBO(i);
                // Items are keyed by Name and ObjId. RefreshSpec_ looks them up by ObjId through
                // ContainsId and ItemById.
                l.Add(x.Name, x, x.ObjId);
            }
            return l;
        }
        //------自动短信平台支持
        //自动短信平台处理短信指令
        public bool Execute(string msg, string mobilePhone)
        {

            // Errors from _Execute_GetSmText come back as text in list too, so a failed command
            // still queues its error message to the phone. An empty msg produces no texts and
            // returns true without writing anything.
            List<string> list = new List<string>();
            //在过程内部处理 OS/MO SMS TABLE 如果存在错误消息，写入，然后发送
            this._Execute_GetSmText(msg, mobilePhone, ref list);
            if (list.Count == 0) return true;

            bool bTrans = false;
            try
            {
                BOTable t = SubTable("ES_SmQSend");
                // Values are cleared so rows 0 to list.Count - 1 hold only this batch.
                t.ClearValues();

                //公共内容
                int appId = m_oConnState.loginInfo.appId;
                int userId = m_oConnState.loginInfo.userId;
                string userName = m_oConnState.loginInfo.userName;

                // The transaction starts only after the reply texts are built, so the query itself
                // runs outside it.
                this.BeginTrans(ref bTrans);
                for (int i = 0; i < list.Count; i++)
                {
                    t.SetFldValue("AppId", appId, i);
                    t.SetFldValue("SmType", (int)Enum_MoSmType.eSmTypeCmdSend, i);

                    t.SetFldValueCurrentTime("CreTime", i);
                    t.SetFldValue("MobilePhone", mobilePhone, i);
                    t.SetFldValue("SmText", list[i], i);
                    // RelaId is the command last cached by _Execute_GetSmText.
                    t.SetFldValue("RelaId", m_oLastCmd.Id.ToString(), i);//与指令关联的关系键

                    t.SetFldValue("UserId", userId, i);
                    t.SetFldValue("UserName", userName, i);
                    t.SetFldValue("Pri", (int)Enum_MoSmPri.eSmPriOrdinary, i);
                    t.SetFldValue("State", (int)Enum_MoSmState.eSmStateToSend, i);
                }


                if (!t.Add2DB())
                {
                    this.SetErr(t.ErrInfo);
                    return false;
                }
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESSmCmdQry.Execute: " + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }


        public bool Execute_Test(ref ESSmCmdQry x, string msg)
        {
            // Caching x first means a message naming x.Name runs against x's in-memory definition
            // without a database lookup. The empty phone skips the permission check and keeps the
            // logged-in user.
            m_oLastCmd = x;
            List<string> list = new List<string>();
            int rtn = this._Execute_GetSmText(msg, "", ref list);
            if (list.Count > 0)
            {
                // Only the first text is kept. On failure that text is the error message, which is
                // also set as the error.
                x.RtnVars = list[0];
            }
            if (rtn > 0) SetErr(x.RtnVars);
            // True when no exception occurred, including an empty msg, which leaves RtnVars
            // unchanged.
            return rtn == 0;
        }
        private int _Execute_GetSmText(string msg, string mobilePhone, ref List<string> list)//参数结尾不得有，
        {
            // Empty input yields 0 errors and no texts.
            if (string.IsNullOrEmpty(msg)) return 0;
            string str = "";
            int rtn = 0;
            try
            {

                // Split keeps empty parts: "Q#5#" gives ["Q","5",""], so iParaCount is 2, not 1.
                string[] str1 = msg.Split('#');
                //判断指令存在
                string cmdName = str1[0];
                if (string.IsNullOrEmpty(cmdName)) ThrowError(29204);

                //判断参数个数正确
                int iParaCount = str1.Length - 1;

                //如果手机号码不空，则应进行权限检查
                int iUserId = 0;
                string sUserName = "";
                // An empty phone means no permission check; otherwise a phone without an ACL row
                // for this command fails here.
                if (mobilePhone != "" && !_CheckAuth(cmdName, mobilePhone, ref iUserId, ref sUserName))
                {
                    this.ThrowError(29203);//此操作用户无权
                }

                // The cache hit needs an exact, case-sensitive match on the command name.
                if (cmdName != m_oLastCmd.Name)
                {
                    ESSmCmdQry oCmd = GetOne(cmdName);
                    if (oCmd == null)
                    {
                        ThrowError(29204);
                    }
                    m_oLastCmd = oCmd;
                }

                // The number of '#'-separated values must equal the command's ParaCount exactly.
                if (iParaCount != m_oLastCmd.ParaCount) ThrowError(29204);//参数不匹配
                // The spec is built lazily when the stored command has none.
                if (string.IsNullOrEmpty(m_oLastCmd.QrySpec)) m_oLastCmd.GetSpec_(m_oConnState);

                //变量数为零，返回的短信内容没有变量,不需要取值,单句返回值只支持字符串
                if (m_oLastCmd.VarCount == 0)
                {
                    // Without variables, RtnSyntax is returned as a single message and no query
                    // runs.
                    str = m_oLastCmd.RtnSyntax;
                    list.Add(str);
                    return rtn;
                }

                cRuleAgent oRuleAgent = new cRuleAgent();

                //构造成一个新的状态
                CESTypeConnState stx = m_oConnState;
                // When a phone was given, the query runs as the user found by _CheckAuth instead
                // of the logged-in user.
                if (mobilePhone != "")
                {
                    stx.loginInfo.userId = iUserId;
                    stx.loginInfo.userName = sUserName;
                }
                oRuleAgent.Connect(stx, "", m_sLocalDbKey);



                //生成参数列表
                string sInput = "";
                string sNameTemp = "";
                string sPara = "";
                decimal x1 = 0;
                DateTime t1 = new DateTime();
                //代替变量名
                for (int i = 1; i < str1.Length; i++)
                {
                    // Values map to parameters by position: message part i goes to Para(i - 1).
                    // Numeric and date values are only checked for parseability; the raw text is
                    // what gets passed on.
                    CESType_SmCmdPara cpr = m_oLastCmd.Para(i - 1);
                    sNameTemp = cpr.PName;
                    sPara = str1[i];
                    if (cpr.DType == CESEnum_BaseType.esBaseTypeNum)
                    {
                        if (!decimal.TryParse(sPara, out x1))
                        {
                            ThrowError(29204);
                        }
                    }
                    else if (cpr.DType == CESEnum_BaseType.esBaseTypeDate)
                    {
                        if (!DateTime.TryParse(sPara, out t1))
                        {
                            ThrowError(29204);
                        }
                    }
                    // Builds "name:value" pairs joined by commas. For example, "Q#5#abc" with
                    // parameters A and B gives "A:5,B:abc".
                    Pubfunc.f_appItemToList(sNameTemp + ":" + sPara, ref sInput, ",");
                }
                oRuleAgent.InputVar = sInput;

                //获取运行结果
                IESRecordset dt = oRuleAgent.ApplySimple(m_oLastCmd.QrySpec, 0, 1, "", "", "", "", null, true);

                if (dt.eof) this.ThrowError(29206);//没有记录可供发送

                // The query must return exactly one column per template variable.
                if (dt.fieldCount != m_oLastCmd.VarCount) this.ThrowError(29204);//查询返回结果与模板变量定义不一至
                //遍历返回结果，生成多个短消息
                CESType_SmCmdVar var = null;
                // One message is made per returned row, with each ${VName} replaced by that row's
                // column of the same name. RtnSyntax "Qty ${N}" over rows N=3 and N=7 gives "Qty
                // 3" and "Qty 7".
                while (!dt.eof)
                {
                    str = m_oLastCmd.RtnSyntax;
                    for (int i = 0; i < m_oLastCmd.VarCount; i++)
                    {
                        var = m_oLastCmd.Var(i);
                        str = str.Replace("${" + var.VName + "}", dt.get_fields(var.VName, "").ToString());
                    }

                    list.Add(str);

                    dt.MoveNext();//下一个记录
                }

            }
            catch (ESCustomedException ex)
            {
                // Custom exceptions are also recorded through SetErr with their number. In both
                // handlers rtn becomes 1, and the error text is appended after any replies already
                // built.
                this.SetErr(ex.Message, ex.errNumber, CESEnum_ErrType.Customed);
                rtn++;
                str = ex.Message;
                list.Add(str);
            }
            catch (Exception ex)
            {
                rtn++;
                str = ex.Message;
                list.Add(str);
            }
            return rtn;
        }
        private bool _CheckAuth(string cmdName, string mobilePhone, ref int userId, ref string userName)
        {
            // Takes the first matching row as the acting user. Throws if the lookup fails and
            // returns false when no row matches.
            BOTable t = this.SubTable("ES_v_SmQryAclUser");
            t.ClearValuesAndFilter();
            t.SetFilter("CmdName", cmdName);
            t.SetFilter("MobilePhone", mobilePhone);
            if (!t.GetList()) this.ThrowError(t.ErrInfo);
            bool b = t.RecordNum > 0;
            if (b)
            {
                userId = t.GetFldValue<int>("UserId", 0);
                userName = t.GetFldValue<string>("UserName", 0);
            }
            return b;
        }
        private string _Execute_GetResult(ESSmCmdQry x, string msg)
        {
            return "";
        }
    }
}
