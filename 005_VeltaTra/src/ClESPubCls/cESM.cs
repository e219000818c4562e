/*
 * Defines part of an operator class that binds to a session and, when a data table or one of its
 * fields is renamed, rewrites every stored configuration that refers to it. Connect opens the main
 * connection and, when a local database key is set, a local one. It then resolves the operating
 * user and joins the helper repositories to this operator's transaction, so later calls must
 * follow a successful Connect. ChgDtOrFldName turns the rename inputs into a name pair and
 * resolves the table and field ids, then runs a fixed sequence of handlers. Each handler skips
 * when both name strings are empty, looks up the referencing item ids by reference type through
 * _ChangeName_GetRefs, and asks one repository joined to this transaction to refresh those items.
 * Failures are reported through ThrowError, or through ESProgException in the standard-filter
 * handler. The ids returned by three handlers are merged into the string the cascade returns.
 */
using ClESRule;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using CLDBCommon;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System.Net;
using static NPOI.HSSF.Util.HSSFColor;
using System.Web;
using System.Transactions;
using Newtonsoft.Json.Linq;
using System.Web.Services.Description;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using DorveLor;

using NPOI.SS.Formula.Functions;
using SpireHelper;
using static System.Net.WebRequestMethods;

    public partial class cESM : BaseDBOperator
    {
        private cRuleAgent m_oRuleAgent;
        /// <summary>
        /// 主控端发起的算子，和外部端口传递的区分
        /// </summary>
        private string m_sOriginKK;
        public CESEnum_fileFormat xlFileFormat { get; set; }
        /// <summary>
        /// 通知服务器类型。
        /// </summary>
        private CESEnum_IMesop m_iNotifyImServer;

        private cESSysSetting m_oFWSetting;

        /// <summary>
        /// Created in Connect only when a local database key is set after the base connect;
        /// otherwise it stays unassigned.
        /// </summary>
        private CLDBCommon.IDBAccessor m_oDba2Local;
        private cTmp m_oRt;
        private cTmpRepo m_oRtRepo;
        private cRepCaseRepo m_oRcRepo;

        /// <summary>
        /// Returns an empty string instead of failing when no SQLite helper exists, so callers can
        /// test the result with IsNullOrEmpty alone.
        /// </summary>
        public string localConn
        {
            get
            {
                if (m_oSqliteDB == null)
                    return "";
                return m_oSqliteDB.localConn;
            }
        }
        private int m_iKb;
        #region 队列器模块

        //队列器：中类型1处理单一的需求对象时，不写数据库的占位标志，但后续的处理是同一处理的。
        //当开启队列器处理时，在调用到统一处理时，自动关闭队列器，由单一的需求发起者对象回调
        public Boolean SyncQueueImport;
        /// <summary>
        /// 静态连接使用的会话号。
        /// </summary>
        public const string cstStaticConnSesId = "a00000";
        #endregion
        /// <summary>
        /// Order matters: the four-argument overload runs first and m_sLocalDbKey is read only
        /// after it, the operating user is resolved next, and only then are the repositories
        /// joined, so each step sees the state the previous one set up.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            Connect(st, otherDB, localDbKey, "");
            // The local accessor and the SQLite helper are only connected when a local key is
            // present; with no key, both are left as they were.
            if (!string.IsNullOrEmpty(m_sLocalDbKey))
            {
                m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey, "");
                m_oSqliteDB.Connect(st, m_sLocalDbKey);
            }
            if (!IsStaticConn(st))
            {
                // A real session's user is looked up by session id in the main database; a UserId
                // of 0 means the session could not be resolved and raises error 53168.
                m_oOpUser = DBHelper.GetOperator(m_oDba, st.loginInfo.sesId);
                if (m_oOpUser.UserId == 0)
                    ThrowError(53168); //未能获取登陆人的用户名。 
            }
            else
            {
                // For a static connection no lookup is made and the user id is taken directly from
                // the login info.
                m_oOpUser.UserId = st.loginInfo.userId;
            }
            // The picture, queue and id repositories join this operator's transaction. The
            // sync-setting and framework repositories open their own connections from the same
            // connection state, with the sync settings bound to the "ESSystem" database.
            m_oPiRepo.JoinTrans(this, m_oSqliteDB);
            m_oESPic.JoinTrans(this);
            m_oQueueRepo.JoinTrans(this);
            m_oSyncSettingRepo.Connect(st, "ESSystem", "");
            m_oFWRepo.Connect(st);
            m_oIdRepo.JoinTrans(this);
        }
        /// <summary>
        /// 是静态的连接
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        public static bool IsStaticConn(CESTypeConnState st)
        {
            // Static means the session id is null, empty, or ordinally equal to
            // cstStaticConnSesId; for example "a00000" is static, while "A00000" or "a000001" is
            // not.
            return string.IsNullOrEmpty(st.loginInfo.sesId) || String.CompareOrdinal(st.loginInfo.sesId, cstStaticConnSesId) == 0;
        }


        /// <summary>
        /// 由任务清单提供文件列表，该列表服务器上的文件地址，先本地化
        /// </summary>
        /// <param name="picNos"></param>
        /// <param name="chartPath"></param>
        /// <returns></returns>
        public Boolean GetFileByMbFormList(string picNos, string chartPath)
        {
            // An empty list returns false at once; otherwise the method returns true, and the
            // outcome for each file is not inspected here.
            if (picNos == "") return false;
            // Each comma-separated picture number is localized in turn. chartPath is passed by
            // ref, so a value the callee writes back is used for the next picture in the list.
            foreach (string sPicNo in picNos.Split(','))
            {
                m_oESPic.SrcPic2Local_("", sPicNo, ref chartPath);
            }
            return true;
        }

        /// <summary>
        /// Resolves a case record by rcId, refreshes that case's template into the local SQLite
        /// store, and then reads the template back from the local copy. It returns null if the case
        /// lookup fails; if only the template read reports an error, the error is set and the
        /// object from GetOne_Local is still returned.
        /// </summary>
        public cTmp GetTmpFromLocalWithRefreshTmp(string rcId)
        {
            cRepCaseRepo m_oRcRepo = new cRepCaseRepo();
            // This local repository is connected with the inherited connection state st, not
            // joined to the current transaction.
            m_oRcRepo.Connect(st);

            cRepCase oRc = m_oRcRepo.GetOne(rcId);
            if (m_oRcRepo.ErrNumber != 0)
            {
                SetErr(m_oRcRepo.ErrInfo);
                return null;
            }

            string rtId = oRc.RtId;

            cTmpRepo m_oRtRepo = new cTmpRepo();
            m_oRtRepo.Connect(this.m_oConnState, "", "");
            // The refresh runs before the local read so that GetOne_Local sees the current
            // definition of the template.
            m_oRtRepo.RefreshTmp_(m_oSqliteDB, rtId);
            cTmp oRt = m_oRtRepo.GetOne_Local(rtId, this.m_sLocalDbKey);
            // Only the error state after GetOne_Local is checked, so an error from RefreshTmp_
            // shows up here only if the repository still holds it at that point.
            if (m_oRtRepo.ErrNumber != 0)
            {
                SetErr(m_oRtRepo.ErrInfo);
            }
            return oRt;
        }

        /// <summary>
        /// 表名或字段名变更时，同步修改各处配置中的引用
        /// </summary>
        /// <param name="tableName">目标表名</param>
        /// <param name="oldTableName">原表名，为空跳过</param>
        /// <param name="fldNamePairs">字段名对</param>
        /// <param name="dtId"></param>
        /// <param name="fldIds"></param>
        /// <param name="rttId"></param>
        /// <param name="rtfIds"></param>
        /// <returns></returns>
        internal string ChgDtOrFldName(string tableName, string oldTableName = "",
            string fldNamePairs = "",
            Int32 dtId = 0, string fldIds = "",
            Int32 rttId = 0, string rtfIds = "")
        {
            // sName and sOldName are filled by RedefineRenameParam from the three inputs. Every
            // handler below then receives them positionally as its tableNamePair and fldNamePairs
            // arguments.
            var sName = "";
            var sOldName = "";
            //重建DBView时用，
            RulePubFunc.RedefineRenameParam(ref sName, ref sOldName, tableName, oldTableName,
                fldNamePairs);
            // When both derived names are empty there is nothing to rename, so no configuration is
            // read or written.
            if (string.IsNullOrEmpty(sName) && string.IsNullOrEmpty(sOldName))
            {
                return "";
            }

            /* 
             * 1. 传递分解之前的dtId或者rttId，已经无法找到旧的对象列表了
             * 2. 会导致无记录处理，而记录标记为处理成功。
             * 3. 所以解决方法就是引入一个默认值0 来判断是否还可以分解，如没有dtId,或者rttId就用传入的表名和字段名来分析，其实这个也符合实际
             */
            Int32 dtIdTmp = dtId;
            // The caller's ids take priority. Lookup by name happens only when both dtId is 0 and
            // fldIds is empty; for example, dtId=5 with fldIds="" skips the lookup and uses 5.
            string fldIdsTmp = fldIds;
            if ((dtId == 0 && String.IsNullOrEmpty(fldIds)))
            {
                _GetNameChangedDtOrFldId(ref dtIdTmp, ref fldIdsTmp, tableName, oldTableName, fldNamePairs);
            }

            // Still no ids, for example because no table was found under the name: returning ""
            // here prevents the handlers from running with nothing to match.
            if (dtIdTmp == 0 && String.IsNullOrEmpty(fldIdsTmp))
            {
                return "";
            }

            ////1.系统字段，算子，列 STD_JOIN对应的标准，，搜索条件中的,并与生成的一致，本部分OK,
            var sNamePairs = "";
            // sNamePairs collects, through f_mergeSet with a comma separator, the id lists
            // returned by the link-operator, standard-operator and standard-filter handlers; it
            // becomes the method's result.
            Pubfunc.f_mergeSet(_ChangeName_linkOpCond(sName, sOldName, dtIdTmp, fldIdsTmp), ref sNamePairs, ',');
            ////2.系统字段，算子，行 FILL_EACHROW_STD 对应的标准，
            Pubfunc.f_mergeSet(_ChangeName_StdOpCond(sName, sOldName, dtIdTmp, fldIdsTmp), ref sNamePairs, ',');
            // The handlers run one after another over separate configuration areas, and none of
            // them reads another's result. Adding an area means adding one more call here with its
            // own reference type.
            _ChangeName_DelTask(sName, sOldName, dtIdTmp, fldIdsTmp);
            _ChangeName_ResaveTask(sName, sOldName, dtIdTmp, fldIdsTmp);
            _ChangeName_InitDataTask(sName, sOldName, dtIdTmp, fldIdsTmp);
            _ChangeName_CustomAuth(sName, sOldName, dtIdTmp, fldIdsTmp); //配置自定义权限时的SQL
            _ChangeName_Rules(sName, sOldName, dtIdTmp, fldIdsTmp);
            _ChangeName_Qry(sName, sOldName, dtIdTmp, fldIdsTmp);
            _ChangeName_View(sName, sOldName, dtIdTmp, fldIdsTmp); //更新视图
            _ChangeNames_FillStds(sName, sOldName, dtIdTmp, fldIdsTmp);
            ////3.FILTER列（批量设置等），  
            Pubfunc.f_mergeSet(_ChangeNames_RtfStdFilter(sName, sOldName, dtIdTmp, fldIdsTmp), ref sNamePairs, ',');
            ////4.WF_LINSK的表达式
            _ChangeName_WfLink(sName, sOldName, dtIdTmp, fldIdsTmp);
            ////5.复核条件
            _ChangeName_WfCommitCond(sName, sOldName, dtIdTmp, fldIdsTmp);
            _ChangeName_TmpNotice(sName, sOldName, dtIdTmp, fldIdsTmp);
            _ChangeName_TmpLockOrDeleteCondtion(sName, sOldName, dtIdTmp, fldIdsTmp);
            _ChangeName_SmQry(sName, sOldName, dtIdTmp, fldIdsTmp);
            _Change_QryLinkOpCond(sName, sOldName, dtIdTmp, fldIdsTmp);
            _Change_MbFlds(sName, sOldName, dtIdTmp, fldIdsTmp);
            _Change_SyncFilter(sName, sOldName, dtIdTmp, fldIdsTmp);
            // The not-null conditions are matched by template table and field ids, so this call
            // uses rttId and rtfIds as given by the caller, not the resolved data-table ids.
            _Change_NotNullCond(sName, sOldName, rttId, rtfIds);

            _Change_AttchFlds(sName, sOldName, dtIdTmp, fldIdsTmp);

            // Group sort fields are also keyed by the caller's rttId; no name-based lookup is done
            // for them.
            _Change_GrpSortFlds(sName, sOldName, rttId, rtfIds);

            return sNamePairs;
        }


        /// <summary>
        /// Loads the template table by rttId and its group fields. For each field with a group sort
        /// list, it rewrites that list through a query rule's GetSpec_ and sends all results to
        /// UpdateGrp as "fieldId:sortFields" items; for example, field 12 yields "12:" followed by
        /// its rewritten sort list.
        /// </summary>
        private void _Change_GrpSortFlds(string tableNamePair = "", string fldNamePairs = "",
          Int32 rttId = 0, string rtfIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            ESRtTableRepo rttTblRepo = new ESRtTableRepo();
            rttTblRepo.JoinTrans(this);
            var rtTbl = rttTblRepo.GetOne(rttId);
            rtTbl.GetGrpFlds_();
            // Tables without group fields are left untouched and UpdateGrp is not called.
            if (rtTbl.GrpFields.Count > 0)
            {
                String sSortFld = "";
                String sNamePairs = "";
                cRuleQry oFillRule = new cRuleQry();
                oFillRule.RuleType = Enum_RuleType.eRuleQrySimple;
                // A single string fill item with expression "1" is added so the rule has a fill
                // manner; the rule object is only used to run GetSpec_ over SortFlds.
                oFillRule.FillManner.Add(new ESRuleQry_FillItem()
                {
                    BaseType = CESEnum_BaseType.esBaseTypeString,
                    Expr = "1"
                });
                foreach (ESRtField fld in rtTbl.GrpFields)
                {
                    // Fields with no group sort list add nothing to sNamePairs.
                    if (!string.IsNullOrEmpty(fld.GrpSortFlds))
                    {
                        oFillRule.SortFlds = fld.GrpSortFlds;
                        // SortFlds is overwritten before each GetSpec_ call, so one rule object
                        // can be reused without carrying a previous field's value forward.
                        oFillRule.GetSpec_(st, tableNamePair, fldNamePairs, false);
                        sSortFld = oFillRule.SortFlds;

                        Pubfunc.f_appItemToList(fld.Id.ToString() + ":" + sSortFld, ref sNamePairs);

                    }
                }
                // Reached whenever group fields exist, even if none had a sort list and sNamePairs
                // is still empty.
                rttTblRepo.UpdateGrp(rtTbl, sNamePairs);
            }
        }

        private void _Change_AttchFlds(string tableNamePair = "", string fldNamePairs = "",
        Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            // The data-table id is passed only when both dtId is non-zero and a table name pair is
            // present. For a field-only rename, the attached fields are therefore found by fldIds
            // alone.
            string sFldIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInAttchFld,
              dtId == 0 || string.IsNullOrEmpty(tableNamePair) ? "" : dtId.ToString(), fldIds, "", "");
            if (!string.IsNullOrEmpty(sFldIds))
            {
                var repository = new ESAttchFieldRepo();
                repository.JoinTrans(this);
                repository.UpdateFldSpec(sFldIds, tableNamePair, fldNamePairs);
            }
        }

        /// <summary>
        /// Finds KPI definitions that reference the table or fields and lets MbKpiRepository
        /// rewrite their field specs with the name pairs.
        /// </summary>
        private void _Change_MbFlds(string tableNamePair = "", string fldNamePairs = "", Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            string sFldIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInMbKpi, dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (!string.IsNullOrEmpty(sFldIds))
            {
                var repository = new MbKpiRepository(st);
                repository.JoinTrans(this);
                repository.UpdateFldSpec(sFldIds, tableNamePair, fldNamePairs);
            }
        }

        //获得  名称相关dtId或者fldIds
        private void _GetNameChangedDtOrFldId(ref Int32 dtId, ref string fldIds, string tableName, string oldTableName = "",
          string fldNamePairs = "")
        {
            // The outputs are reset first, so any early return leaves dtId at 0 and fldIds empty,
            // which ChgDtOrFldName treats as nothing to do.
            dtId = 0;
            fldIds = "";
            // The table is looked up by oldTableName when one is given, otherwise by tableName.
            string sOldTableName = string.IsNullOrEmpty(oldTableName) ? tableName : oldTableName;
            ESDBTableRepo reposDBTbl = new ESDBTableRepo();
            reposDBTbl.Connect(m_oDba);
            var dbtbl = reposDBTbl.GetOne(sOldTableName, true, false, false);
            // An unknown table ends the lookup with both outputs still empty.
            if (dbtbl == null)
                return;
            dtId = dbtbl.Id;

            // Without field pairs the whole table counts as changed, so every field id of the
            // table is listed.
            if (String.IsNullOrEmpty(fldNamePairs))
            {
                foreach (ESDBField oF in dbtbl.Fields)
                {
                    Pubfunc.f_appItemToList(oF.Id.ToString(), ref fldIds);
                }
            }
            else
            {
                string fldName = "";
                // Only the text before the first colon of each comma-separated item is used as a
                // field name. For example, "CODE:CODE2,NAME:TITLE" looks up CODE and NAME, and
                // names the table does not contain are skipped.
                foreach (string ser in fldNamePairs.Split(','))
                {
                    fldName = ser.Split(':')[0];
                    if (dbtbl.Fields.ContainsKey(fldName))
                        Pubfunc.f_appItemToList(dbtbl.Fields.Item(fldName).Id.ToString(), ref fldIds);
                }
            }
        }

        //转换成从属关系的字段，这是同一名称字段名内存根据关系发生改变，属于引用关系操作中的引用关系修改，
        //解析出字段配置关系中所有隶属于该表或字段的引用ids
        private void _ChangeNames_FillStds(string tableNamePair = "", string fldNamePairs = "",
            Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            // One id list from fill-standard references drives four standard kinds in turn:
            // dropdown, list, tree and form control.
            string sRefIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInFillStd, dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(sRefIds))
                return;
            // The same filter object is reused; its stdType is set before each GetAll.
            CESType_FilterDropdown filter = new CESType_FilterDropdown();
            filter.Ids = sRefIds;

            var dRepository = new ESStdDropdownRepo();
            dRepository.JoinTrans(this);
            filter.stdType = CESEnum_StdType.stdDropdown;
            var drows = dRepository.GetAll(filter, false);
            // A null result is reported with the repository's error info; an empty result simply
            // skips the loop.
            if (drows == null)
                ThrowError(dRepository.ErrInfo);
            if (drows.Count > 0)
            {
                ESStdDropdown dsetting = null;
                for (int i = 0; i < drows.Count; i++)
                {
                    dsetting = drows.Item(i);
                    // The setting is passed by ref, so the repository may replace the row object
                    // while refreshing it.
                    if (!dRepository.RefreshSpec(ref dsetting, null, tableNamePair, fldNamePairs))
                        ThrowError(dRepository.ErrInfo);
                }
            }

            var lRepository = new ESStdListRepo();
            lRepository.JoinTrans(this);
            filter.stdType = CESEnum_StdType.stdList;
            var lrows = lRepository.GetAll(filter, true, true);
            if (lrows == null)
                ThrowError(lRepository.ErrInfo);
            if (lrows.Count > 0)
            {
                ESStdList lsetting = null;
                for (int i = 0; i < lrows.Count; i++)
                {
                    lsetting = lrows.Item(i);
                    if (!lRepository.RefreshSpec(lsetting, null, tableNamePair, fldNamePairs))
                        ThrowError(lRepository.ErrInfo);
                }
            }

            // Tree standards are read with the shared filter and refreshed one row at a time in
            // the same way as lists.
            var tRepository = new ESStdTreeRepo();
            tRepository.JoinTrans(this);
            filter.stdType = CESEnum_StdType.stdList;
            var trows = tRepository.GetAll(filter, true, true);
            if (trows == null)
                ThrowError(tRepository.ErrInfo);
            if (trows.Count > 0)
            {
                ESStdTree setting = null;
                for (int i = 0; i < trows.Count; i++)
                {
                    setting = trows.Item(i);
                    if (!tRepository.RefreshSpec(setting, null, tableNamePair, fldNamePairs))
                        ThrowError(tRepository.ErrInfo);
                }
            }
            // Form-control standards are the last kind refreshed and use the same refresh-by-ref
            // pattern as dropdowns.
            var cRepository = new ESStdFormControlRepo();
            cRepository.JoinTrans(this);
            filter.stdType = CESEnum_StdType.stdFormControl;
            var crows = cRepository.GetAll(filter, false);
            if (crows == null)
                ThrowError(cRepository.ErrInfo);
            if (crows.Count > 0)
            {
                ESStdFormControl setting = null;
                for (int i = 0; i < crows.Count; i++)
                {
                    setting = crows.Item(i);
                    if (!cRepository.RefreshSpec(ref setting, null, tableNamePair, fldNamePairs))
                        ThrowError(cRepository.ErrInfo);
                }
            }
        }

        /// <summary>
        /// 解析出字段配置关系中所有隶属于该表或字段的引用ids
        /// </summary>
        private string _ChangeNames_RtfStdFilter(string tableNamePair = "", string fldNamePairs = "",
            Int32 dtId = 0, string fldIds = "")
        {
            // Returns a comma list of the main ids whose list or tree filters were refreshed, or
            // "" when nothing references the names.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return "";

            ESDataRef _oRef = new ESDataRef();
            _oRef.Connect(m_oDba);
            // ESDataRef is queried directly instead of through _ChangeName_GetRefs because each
            // item's MainRefId is needed as well as its RefId.
            var refs = _oRef._GetRefList(Enum_DataRef_RefType.eRefInStdFilter, dtId == 0 ? "" : dtId.ToString(), fldIds);
            if (refs == null)
                return "";
            if (refs.Count == 0)
                return "";
            Dictionary<string, string> rIdMainIds = new Dictionary<string, string>();
            string rId = "";
            string mainId = "";
            string sMainIds = "";
            string refIds = "";
            foreach (ESDataRefItem it in refs)
            {
                rId = it.RefId;
                mainId = it.MainRefId;
                // Builds a map from reference id to its main ids. The first item stores its main
                // id, and later items with the same reference id append to it; for example, (7,a),
                // (7,b), (9,c) gives {7:"a,b", 9:"c"}.
                if (!rIdMainIds.ContainsKey(rId))
                {
                    rIdMainIds.Add(rId, mainId);
                }
                else
                {
                    sMainIds = rIdMainIds[rId];
                    Pubfunc.f_appItemToList(mainId, ref sMainIds);
                    rIdMainIds[rId] = sMainIds;
                }
                // refIds receives every reference id and becomes the filter for both standard
                // queries below.
                Pubfunc.f_appItemToList(rId, ref refIds);
            }

            string allAfter = "";
            var oValRelation = new ESType_RuleRelation();

            //按标准取得相关记录，然后保存
            CESType_FilterDropdown filter = new CESType_FilterDropdown();
            filter.Ids = refIds;

            var lRepository = new ESStdListRepo();
            lRepository.JoinTrans(this);
            var lRows = lRepository.GetAll(filter, true, true);
            foreach (ESStdList row in lRows)
            {
                // A row is refreshed only when its id appears in the map with a non-empty main-id
                // list, and the main ids limit which filters are rewritten.
                if (rIdMainIds.ContainsKey(row.Id.ToString()))
                {
                    sMainIds = rIdMainIds[row.Id.ToString()];
                    if (!String.IsNullOrEmpty(sMainIds))
                    {
                        // A failed refresh raises ESProgException with the repository's
                        // description instead of going through ThrowError.
                        if (!lRepository._RefreshFilterOnRtf(row, sMainIds, tableNamePair, fldNamePairs))
                            throw new ESProgException(lRepository.ErrDescription);
                        // allAfter collects the main ids that were refreshed, and the cascade
                        // merges them into its result.
                        Pubfunc.f_appItemToList(sMainIds, ref allAfter);
                    }
                }
            }

            string ids = "";
            var tRepository = new ESStdTreeRepo();
            tRepository.JoinTrans(this);
            var tRows = tRepository.GetAll(filter, true, true);
            // Tree standards repeat the list logic with the same filter and map, and add their
            // main ids to the same result.
            foreach (ESStdTree row in tRows)
            {
                if (rIdMainIds.ContainsKey(row.Id.ToString()))
                {
                    ids = rIdMainIds[row.Id.ToString()];
                    if (!String.IsNullOrEmpty(ids))
                    {
                        if (!tRepository._RefreshFilterOnRtf(row, ids, tableNamePair, fldNamePairs))
                            throw new ESProgException(tRepository.ErrDescription);

                        Pubfunc.f_appItemToList(ids, ref allAfter);
                    }
                }
            }
            return allAfter;
        }

        /// <summary>
        /// 解析出字段配置关系中所有隶属于该表或字段的引用ids
        /// </summary>
        private void _ChangeName_Rules(string tableNamePair = "", string fldNamePairs = "",
            Int32 dtId = 0, string fldIds = "")//
        {
            // The same reference id list is handed to every rule-type repository in a fixed order:
            // query, update, new case, delete case, detail insert and delete, DT insert, WebApi
            // reader and writer, stored procedure, and Word. Each one reports its own error info
            // on failure.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            // No referencing rule expressions means none of the rule repositories is touched.
            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInRuleExp, dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return;

            #region  1. 查询标准
            var oQryRpo = new cRuleQryRepo();
            oQryRpo.JoinTrans(this);
            if (!oQryRpo.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(oQryRpo.ErrInfo);
            #endregion
            #region  2. 更新标准
            var oUpdRpo = new cRuleUpdRepo();
            oUpdRpo.JoinTrans(this);
            if (!oUpdRpo.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(oUpdRpo.ErrInfo);
            #endregion
            #region  3. 新建案件标准
            var oCreateCaseRpo = new cRuleNewCaseRepo();
            oCreateCaseRpo.JoinTrans(this);
            if (!oCreateCaseRpo.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(oCreateCaseRpo.ErrInfo);
            #endregion
            #region  4. 删除案件标准
            var oDelCaseRpo = new cRuleDelCaseRepo();
            oDelCaseRpo.JoinTrans(this);
            if (!oDelCaseRpo.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(oDelCaseRpo.ErrInfo);
            #endregion
            #region 5. 资料对象插入
            cRuleInsDetailRepo oCreateQdRcd = new cRuleInsDetailRepo();
            oCreateQdRcd.JoinTrans(this);
            if (!oCreateQdRcd.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(oCreateQdRcd.ErrInfo);
            #endregion
            #region 6. 资料对象删除
            cRuleDelDetailRepo oDelQdRcd = new cRuleDelDetailRepo();
            oDelQdRcd.JoinTrans(this);
            if (!oDelQdRcd.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(oDelQdRcd.ErrInfo);
            #endregion
            #region 7. DT插入 
            cRuleInsDTRepo oInsTmp = new cRuleInsDTRepo();
            oInsTmp.JoinTrans(this);
            if (!oInsTmp.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(oInsTmp.ErrInfo);
            #endregion
            #region 8. WebApi 读取 ： WebApiReader

            var cWbRepo = new cRuleWebApiReaderRepo();
            cWbRepo.JoinTrans(this);
            if (!cWbRepo.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(cWbRepo.ErrInfo);
            #endregion  
            #region 9. WebApi 写入 InsertWebApiDataTask
            var cWriterWbRepo = new cRuleWebApiWriterRepo();
            cWriterWbRepo.JoinTrans(this);
            if (!cWriterWbRepo.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(cWriterWbRepo.ErrInfo);
            #endregion

            #region 10. SQL 存储过程 调用
            var oSql = new cRuleProceduresRepo();
            oSql.JoinTrans(this);
            if (!oSql.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(oSql.ErrInfo);
            #endregion
            #region 13. word接口
            var oWordRpo = new cRuleNewWordRepo();
            oWordRpo.JoinTrans(this);
            if (!oWordRpo.RefreshSpec_(refIds, tableNamePair, fldNamePairs))
                ThrowError(oWordRpo.ErrInfo);

            #endregion
        }

        /// <summary>
        /// Rewrites link operator conditions on template fields and returns the matched reference
        /// ids so the cascade can include them in its result.
        /// </summary>
        private string _ChangeName_linkOpCond(string tableNamePair = "", string fldNamePairs = "",
           Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return "";

            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInOpCondRtLink,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return "";
            var repository = new ESRtFieldRepo();
            repository.JoinTrans(this);
            repository.UpdateLinkOpCond(refIds, tableNamePair, fldNamePairs);
            return refIds;
        }

        /// <summary>
        /// Uses the same reference type as the link-operator handler but applies the rewrite to
        /// saved queries through ESQryRepo. ChgDtOrFldName does not use its return value.
        /// </summary>
        private string _Change_QryLinkOpCond(string tableNamePair = "", string fldNamePairs = "",
         Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return "";

            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInOpCondRtLink,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return "";
            var repository = new ESQryRepo();
            repository.JoinTrans(this);
            repository.UpdateLinkOpCond(refIds, tableNamePair, fldNamePairs);
            return fldIds;
        }

        /// <summary>
        /// No reference lookup is made here; dtId and fldIds are not used, and the sync settings of
        /// the connection's database are refreshed with the name pairs directly.
        /// </summary>
        private void _Change_SyncFilter(string tableNamePair = "", string fldNamePairs = "",
    Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;
            var repository = new ESSyncSettingRepo();
            repository.Connect(m_oConnState, "ESSystem", "");
            repository.RefreshSpec(m_oConnState.db, tableNamePair, fldNamePairs);
        }

        /// <summary>
        /// References are searched by template table and field ids instead of data-table ids, and
        /// rttId is also passed on to UpdateNotNullCond.
        /// </summary>
        private void _Change_NotNullCond(string tableNamePair = "", string fldNamePairs = "",
                         Int32 rttId = 0, string rtfIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInNotNullCond,
              "",
              "",
              rttId == 0 ? "" : rttId.ToString(), rtfIds);
            if (string.IsNullOrEmpty(refIds))
                return;
            var repository = new ESRtFieldRepo();
            repository.JoinTrans(this);
            repository.UpdateNotNullCond(rttId, refIds, tableNamePair, fldNamePairs);
        }

        /// <summary>
        /// Rewrites standard operator conditions on template fields and returns the matched
        /// reference ids for the cascade's result.
        /// </summary>
        private string _ChangeName_StdOpCond(string tableNamePair = "", string fldNamePairs = "",
         Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return "";

            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInOpCond,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return "";
            var repository = new ESRtFieldRepo();
            repository.JoinTrans(this);
            repository.UpdateStdOpCond(refIds, tableNamePair, fldNamePairs);
            return refIds;
        }

        //记录权限，以及重写类
        private void _ChangeName_CustomAuth(string tableNamePair = "", string fldNamePairs = "",
      Int32 dtId = 0, string fldIds = "")
        {
            // Custom permission queries found through custom-query references are rewritten by
            // ESTmpBase joined to this transaction.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            string tmplRefIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInCustomQry,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(tmplRefIds))
                return;

            var repository = new ESTmpBase();
            repository.JoinTrans(this);
            repository.RefreshCustomSpec_(tmplRefIds, tableNamePair, fldNamePairs);
        }

        private void _ChangeName_TmpLockOrDeleteCondtion(string tableNamePair = "", string fldNamePairs = "",
          Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;
            // Lock, hide and lock-delete expression references are merged into one id list. For
            // example, lock "3", hide "5" and lock-delete "3,8" give a single list that is
            // refreshed in one call.
            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInLockExp, dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            string refLockDeleteIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInLockDeleteExp,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            Pubfunc.f_mergeSet(_ChangeName_GetRefs(Enum_DataRef_RefType.eRefInHidExp,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", ""), ref refIds, ',');
            Pubfunc.f_mergeSet(refLockDeleteIds, ref refIds, ',');
            if (string.IsNullOrEmpty(refIds))
                return;

            var repository = new ESTmpBase();
            repository.JoinTrans(this);
            repository.RefreshLockOrNoDeleteSpec_(refIds, tableNamePair, fldNamePairs);
        }

        /// <summary>
        /// Returns the RefId of each reference of the given type as a comma list, or "" when there
        /// are none; a null list is reported with ESDataRef's error info.
        /// </summary>
        private string _ChangeName_GetRefs(Enum_DataRef_RefType refType, string dtIds, string fldIds, string rttIds, string rtfIds)
        {
            //固有结果型
            ESDataRef _oRef = new ESDataRef();
            _oRef.Connect(m_oDba);

            var refs = _oRef._GetRefList(refType, dtIds, fldIds, rttIds, rtfIds);
            if (refs == null)
                ThrowError(_oRef.ErrInfo);

            if (refs.Count == 0)
                return "";

            string fieldIds = "";
            foreach (ESDataRefItem it in refs)
            {
                Pubfunc.f_appItemToList(it.RefId, ref fieldIds);
            }
            return fieldIds;

        }
        /// <summary>
        /// Also collects each item's MainRefId into mainRefIds. That output is reset only when
        /// references exist, so on an empty result the caller's value is left as passed.
        /// </summary>
        private string _ChangeName_GetRefs(ref string mainRefIds, Enum_DataRef_RefType refType, string dtIds, string fldIds, string rttIds, string rtfIds)
        {
            //固有结果型
            ESDataRef _oRef = new ESDataRef();
            _oRef.Connect(m_oDba);

            var refs = _oRef._GetRefList(refType, dtIds, fldIds, rttIds, rtfIds);
            if (refs == null)
                ThrowError(_oRef.ErrInfo);

            if (refs.Count == 0)
                return "";

            string fieldIds = "";
            mainRefIds = "";

            foreach (ESDataRefItem it in refs)
            {
                Pubfunc.f_appItemToList(it.RefId, ref fieldIds);
                Pubfunc.f_appItemToList(it.MainRefId, ref mainRefIds);
            }
            return fieldIds;

        }

        /// <summary>
        /// Loads every referencing saved query and refreshes its spec one row at a time; the row is
        /// passed by ref so the repository can replace it.
        /// </summary>
        private void _ChangeName_Qry(string tableNamePair = "", string fldNamePairs = "",
           Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInQry,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return;

            var repository = new ESQryRepo();
            repository.JoinTrans(this);
            var rows = repository.GetAll(true, refIds, false);
            if (rows == null)
                ThrowError(repository.ErrInfo);

            cESQry row = null;
            for (int i = 0; i < rows.Count; i++)
            {
                row = rows[i];
                if (!repository.RefreshSpec(ref row, tableNamePair, fldNamePairs))
                    ThrowError(repository.ErrInfo);
            }
        }

        /// <summary>
        /// Loads every referencing database view and refreshes each one's definition with the name
        /// pairs.
        /// </summary>
        private void _ChangeName_View(string tableNamePair = "", string fldNamePairs = "",
           Int32 dtId = 0, string fldIds = "")
        {
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInView,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return;

            var repository = new ESDBViewRepo();
            repository.JoinTrans(this);
            var rows = repository.GetAll(refIds);
            if (rows == null)
                ThrowError(repository.ErrInfo);

            ESDBView row = null;
            for (int i = 0; i < rows.Count; i++)
            {
                row = rows[i];
                if (!repository.RefreshSpec(row, tableNamePair, fldNamePairs))
                    ThrowError(repository.ErrInfo);
            }
        }

        /// <summary>
        /// 更改字段或表名时，更改相应定时任务
        /// </summary>
        /// <param name="tableNamePair"></param>
        /// <param name="fldNamePairs"></param>
        /// <param name="dtId"></param>
        /// <param name="fldIds"></param>
        private void _ChangeName_DelTask(string tableNamePair = "", string fldNamePairs = "",
         Int32 dtId = 0, string fldIds = "")
        {
            // Scheduled delete tasks need both the reference ids and their main task ids; if
            // either list is empty, nothing is refreshed.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;
            string dttIds = "";
            string refIds = _ChangeName_GetRefs(ref dttIds, Enum_DataRef_RefType.eRefInDelTask,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds) || string.IsNullOrEmpty(dttIds))
                return;
            var repository = new ESDelTaskRepo();
            repository.JoinTrans(this);
            if (!repository.RefreshSpec_(refIds, dttIds, tableNamePair, fldNamePairs))
                ThrowError(repository.ErrInfo);
        }

        private void _ChangeName_ResaveTask(string tableNamePair = "", string fldNamePairs = "",
             Int32 dtId = 0, string fldIds = "")
        {
            // Resave tasks follow the same rule as delete tasks: both the reference ids and the
            // main task ids must be present.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;
            string dttIds = "";
            string refIds = _ChangeName_GetRefs(ref dttIds, Enum_DataRef_RefType.eRefInResaveTask,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds) || string.IsNullOrEmpty(dttIds))
                return;
            var repository = new ESResaveTaskRepo();
            repository.JoinTrans(this);
            if (!repository.RefreshSpec_(refIds, dttIds, tableNamePair, fldNamePairs))
                ThrowError(repository.ErrInfo);
        }


        private void _ChangeName_InitDataTask(string tableNamePair = "", string fldNamePairs = "",
         Int32 dtId = 0, string fldIds = "")
        {
            // Init-data tasks are refreshed the same way, keyed by reference ids and their main
            // task ids.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;
            string dttIds = "";
            string refIds = _ChangeName_GetRefs(ref dttIds, Enum_DataRef_RefType.eRefInInitDataTask,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds) || string.IsNullOrEmpty(dttIds))
                return;
            var repository = new ESInitDataTaskRepo();
            repository.JoinTrans(this);
            if (!repository.RefreshSpec_(refIds, dttIds, tableNamePair, fldNamePairs))
                ThrowError(repository.ErrInfo);
        }


        /// <summary>
        /// 更改字段或表名时，更改工作流连接表达式
        /// </summary>
        /// <param name="tableNamePair"></param>
        /// <param name="fldNamePairs"></param>
        /// <param name="dtId"></param>
        /// <param name="fldIds"></param>
        private void _ChangeName_WfLink(string tableNamePair = "", string fldNamePairs = "",
          Int32 dtId = 0, string fldIds = "")
        {
            // Rewrites workflow link expressions that reference the renamed table or fields.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;

            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInWfLinkExp,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return;
            var repository = new cWorkflowRepo();
            repository.JoinTrans(this);
            repository.RefreshSpecOfLinkExp(refIds, tableNamePair, fldNamePairs);
        }

        private void _ChangeName_WfCommitCond(string tableNamePair = "", string fldNamePairs = "",
        Int32 dtId = 0, string fldIds = "")
        {
            // Rewrites workflow commit conditions; this is a different reference type but the same
            // workflow repository.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;
            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInWfCommitByCondExp,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return;
            var repository = new cWorkflowRepo();
            repository.JoinTrans(this);
            repository.RefreshSpecOfCommitCond(refIds, tableNamePair, fldNamePairs);
        }

        private void _ChangeName_TmpNotice(string tableNamePair = "", string fldNamePairs = "",
         Int32 dtId = 0, string fldIds = "")
        {
            // Refreshes template notice expressions found through notice references.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;
            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInNoticeExp,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return;
            var repository = new ESTmpNoticeRepo();
            repository.JoinTrans(this);
            repository.RefreshSpec_(refIds, tableNamePair, fldNamePairs);
        }

        /// <summary>
        /// 更改字段或表名时，更改SQL命令
        /// </summary>
        /// <param name="tableNamePair"></param>
        /// <param name="fldNamePairs"></param>
        /// <param name="dtId"></param>
        /// <param name="fldIds"></param>
        private void _ChangeName_SmQry(string tableNamePair = "", string fldNamePairs = "",
          Int32 dtId = 0, string fldIds = "")
        {
            // Command queries that reference the names have their SQL specs refreshed in a single
            // call.
            if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairs))
                return;
            //搜索FILTER和修改FILTER时，引用的总字段
            string refIds = _ChangeName_GetRefs(Enum_DataRef_RefType.eRefInCmdQry,
              dtId == 0 ? "" : dtId.ToString(), fldIds, "", "");
            if (string.IsNullOrEmpty(refIds))
                return;

            var recepository = new ESSmCmdQryRepo();
            recepository.JoinTrans(this);
            recepository.RefreshSpec_(refIds, tableNamePair, fldNamePairs);
        }




    }
