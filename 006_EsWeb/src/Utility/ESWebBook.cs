/*
 * Creates, re-saves and bulk-initializes workbook cases through a shared connection state `st`.
 * Failures are reported as an error number and text instead of exceptions. A caller first sets
 * `st` with `connect` or `conn`. After that, `NewCase`, `ReSave` and `InitData` switch `st` to the
 * requested database, app and user, and reopen `localDba` when the database changes. `NewCase` and
 * `ReSave` both write sheet data to the local database, run presave rules, save the case and check
 * it in. `InitData` loads imported XML rows into temporary tables, copies them into the real
 * tables in 5000-row batches, and initializes them in 1000-row steps. It then calls `ReSave` on
 * the case ids that step reports. Each public operation returns a bool, and after a false result
 * the caller reads `errNumber` and `errDesc`.
 */
namespace EsWeb.Utility
{
    using CLDBCommon;
    using ESCore;
    using EsWeb.Utility.ESWebCore;
    using Newtonsoft.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Xml;
    using System.Linq;
    using System.Collections.Concurrent;
    using System.ServiceModel.Channels;
    using System.Text;
    using System.Text.RegularExpressions;

    public class ESWebBook
    {
        /// <summary>
        /// Error state read through `errNumber` and `errDesc`. `NewCase` clears it at the start,
        /// while `ReSave` and `InitData` only write it when they fail.
        /// </summary>
        private int _errNumber;
        private string _errDesc;
        public const string ClassId = "A84271BA-84F7-471C-BF60-2DA7B0AAEC18";
        public const string InterfaceId = "E32E9BA4-D99C-49BD-8939-9535E8CBE729";
        public const string EventsId = "DC2CD103-8307-4BC7-960A-0EDD464FFE4D";
        /// <summary>
        /// Local database accessor. It is opened by `connect`, reopened whenever an operation
        /// receives a different `db`, closed by `CloseLocalDba`, and handed to `CheckInBook` during
        /// `ReSave`.
        /// </summary>
        private IDBAccessor localDba;
        /// <summary>
        /// Connection state shared by every operation, which changes its `db`, `appId` and `userId`
        /// in place. If `connect` or `conn` was never called, the first `st.db` read throws inside
        /// each operation's `try` and is returned as error -124.
        /// </summary>
        private CESTypeConnState st;

        public int errNumber()
        {
            return _errNumber;
        }
        public string errDesc()
        {
            return _errDesc;
        }
        private void ResetErr_()
        {
            this._errNumber = 0;
            this._errDesc = "";
        }
        private void pushErr_(int num, string desc)
        {
            this._errNumber = num;
            this._errDesc = desc;
        }
        public void connect(CESTypeConnState conn)
        {
            st = conn;
            localDba = ESWebCore.localDB.NewDB(st);
        }
        /// <summary>
        /// Any exception from closing is swallowed, so this never reports a failure.
        /// </summary>
        public void CloseLocalDba()
        {
            try
            {
                if (localDba != null)
                {
                    localDba.CloseConn();
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// 将前台的数据转变为后台的参数
        /// </summary>
        private void MakeTransPara_(Dictionary<string, ArrayList> TransPara, string data)
        {
            // The loops walk exactly three element levels below the root. Each third-level element
            // adds its `v` attribute to the list under its `i` attribute. Every child is cast to
            // `XmlElement`, so a text or comment node at those levels throws.
            XmlDocument myXmlDoc = new XmlDocument();
            myXmlDoc.LoadXml(data);
            XmlElement xmlEle = myXmlDoc.DocumentElement;
            foreach (XmlElement childele in xmlEle.ChildNodes)
            {
                foreach (XmlElement chaeele in childele.ChildNodes)
                {
                    foreach (XmlElement chchele in chaeele.ChildNodes)
                    {
                        string attrname = chchele.GetAttribute("i");
                        string attrvalue = chchele.GetAttribute("v");
                        ArrayList dicvalue;
                        // Repeated keys keep all their values in document order. For example, two
                        // leaves with i="F1" v="a" and i="F1" v="b" give F1 → [a, b].
                        if (TransPara.ContainsKey(attrname))
                            dicvalue = TransPara[attrname];
                        else
                        {
                            dicvalue = new ArrayList();
                            TransPara.Add(attrname, dicvalue);
                        }
                        dicvalue.Add(attrvalue);
                    }
                }
            }
        }
        /// <summary>
        /// 保存数据到工作簿
        /// </summary>
        /// <param name="db">连接字符串</param>
        /// <param name="rtId">表单ID，确定登记的表单</param>
        /// <param name="userId">用户ID</param>
        /// <param name="wiMsgToServer">待办生成消息</param>
        public bool NewCase(string db, string rtId, int userId, ref string wiMsgToServer, string initData = "", int appId = 0, bool validNotNull = false, bool saveTempWi = false, bool isLink = false, int wftId = 0)
        {
            // `TransPara` stays null when `initData` is empty, so the other overload receives null
            // rather than an empty map.
            Dictionary<string, ArrayList> TransPara = null;
            if (!string.IsNullOrEmpty(initData))
            {
                TransPara = new Dictionary<string, ArrayList>();
                MakeTransPara_(TransPara, initData);
            }

            return NewCase(db, rtId, userId, ref wiMsgToServer, TransPara, appId, validNotNull, saveTempWi, isLink, wftId);
        }
        public bool NewCase(string db, string rtId, int userId, ref string wiMsgToServer, Dictionary<string, ArrayList> transPara = null, int appId = 0, bool validNotNull = false, bool saveTempWi = false, bool isLink = false, int wftId = 0)
        {
            this.ResetErr_();

            // The placeholders are filled with the failing step, the database, the template id,
            // the template name and the error description.
            string errMsg = "Error in ESWebBook.NewCase:{0}-{1}-{2}-{3},{4}";

            try
            {
                // `appId` is only applied when the database changes, so it has no effect when `db`
                // already matches `st.db`.
                if (st.db != db)
                {
                    st.db = db;
                    st.loginInfo.appId = appId;
                    localDba = ESWebCore.localDB.NewDB(st);
                }
                st.loginInfo.userId = userId;

                // `wiMsgToServer` is cleared here and not assigned again in this method.
                wiMsgToServer = "";
                if (saveTempWi)
                {
                    cTmpRepo tmpR = new cTmpRepo();
                    tmpR.Connect(st, "", "");
                    // A requested temporary work item is kept only if the template has a workflow.
                    saveTempWi = tmpR.hasWorkflow(rtId, true);
                }

                ESWebCore.WebBookRepo webBook = new ESWebCore.WebBookRepo(st);
                if (!webBook.CaseNew(rtId, "", transPara, isLink, userId, 0, false, null, null, wftId))
                {
                    this.pushErr_(webBook.ErrNumber, string.Format(errMsg, "CaseNew", db, rtId, webBook.thisBook.RtName, webBook.ErrDescription));
                    return false;
                }

                ESWebCore.XlRng ret = null;
                // `ret` is null here. This writes the new case's sheet data into the local
                // database before validation and saving.
                if (!webBook.moBaseBook.xl_2_localDb(ret, "", false))
                {
                    this.pushErr_(-1, webBook.moBaseBook.ErrDescription);
                    return false;
                }
                if (validNotNull)
                {
                    ArrayList NotNullFlds = new ArrayList();
                    int TblId = -1;
                    bool flag = false;
                    // `flag` comes back false when a required field is empty. `TblId` and
                    // `NotNullFlds` are filled by the call but not read here.
                    webBook.ValidNotNull(ref flag, ref TblId, ref NotNullFlds);
                    if (!flag)
                    {
                        this.pushErr_(-1, "valid not null fail");
                        return false;
                    }
                }
                // Presave rules run after auto ids are applied. The sheet data is then written to
                // the local database again, so the rule results are what `CaseSave` stores.
                if (webBook.thisBook.RulesPreSave != null && webBook.thisBook.RulesPreSave.Count > 0)
                {
                    webBook.ApplyRulesOnAutoIdsBeforeSave();
                    webBook.ApplyRules("presave", webBook.thisBook.RulesPreSave.Select(t => t.Id).ToList());
                    if (!webBook.moBaseBook.xl_2_localDb(null, "", false))
                    {
                        this.pushErr_(-1, webBook.moBaseBook.ErrDescription);
                        return false;
                    }
                }
                string wiId = "";
                string errDesc = "";
                // `wiId` is passed for both ref outputs, so both results land in one variable,
                // which is not used afterwards.
                if (!webBook.CaseSave(saveTempWi, "", ref wiId, ref wiId, 0, ref errDesc, userId))
                {
                    this.pushErr_(webBook.ErrNumber, string.Format(errMsg, "CaseSave", db, rtId, webBook.thisBook.RtName, errDesc));
                    return false;
                }

                // This uses the short `CheckInBook` overload, whereas `ReSave` passes true and
                // `localDba`.
                ESWebCore.WebBookRepo.CheckInBook(st, webBook.thisBook);

                return true;
            }
            catch (Exception e)
            {
                // Any exception, including ones from the repository calls, becomes error -124 with
                // its message.
                this.pushErr_(-124, e.Message);
                return false;
            }
        }

        /// <param name="db">连接字符串</param>
        /// <param name="userId">用户</param>
        /// <param name="appId">当前用户的应用Id (应用菜单)</param>
        public bool ReSave(string db, string rcIds, int userId, int appId = 0)
        {
            // Null or empty input counts as success, does no work and leaves the error state
            // untouched.
            if (string.IsNullOrEmpty(rcIds))
            {
                return true;
            }
            string errMsg = "Error in ESWebBook.ReSave:{0}-{1}-{2}-{3},{4}";
            try
            {
                if (st.db != db)
                {
                    st.db = db;
                    st.loginInfo.appId = appId;
                    localDba = ESWebCore.localDB.NewDB(st);
                }
                st.loginInfo.userId = userId;

                // The ids are split on commas without trimming, so "1, 2" passes " 2" to `GetOne`.
                string[] arr = rcIds.Split(',');

                cRepCaseRepo caseR = new cRepCaseRepo();
                caseR.Connect(st, "", "");
                foreach (string rcId in arr)
                {
                    cRepCase aaa = caseR.GetOne(rcId);
                    // A missing case stops the whole run. Cases saved earlier in the loop stay
                    // saved.
                    if (aaa == null)
                    {
                        this.pushErr_(caseR.ErrNumber, string.Format(errMsg, "ReSave", db, rcId, "", caseR.ErrDescription));
                        return false;
                    }
                    // Locked cases are skipped silently and still count toward a true result.
                    if (!aaa.Locked)
                    {
                        ESWebCore.WebBookRepo webBook = new ESWebCore.WebBookRepo(st);
                        if (!webBook.CaseOpen(rcId, "", false, "", null, false, true, false, false))
                        {
                            this.pushErr_(webBook.ErrNumber, string.Format(errMsg, "ReSave", db, rcId, webBook.thisBook != null ? webBook.thisBook.RtName : "", webBook.ErrDescription));
                            return false;
                        }
                        // These receive `CaseSave` outputs that are not read afterwards.
                        string waitTableName = "";
                        string rangeKey = "";
                        string errDesc = "";
                        // The opened case's sheet data is written back to the local database. Then
                        // the presave rules are rerun, the case is saved and it is checked in, in
                        // the same order as in `NewCase`.
                        if (!webBook.moBaseBook.xl_2_localDb(null, "", false))
                        {
                            this.pushErr_(webBook.ErrNumber, string.Format(errMsg, "ReSave", db, rcId, webBook.thisBook.RtName, webBook.moBaseBook.ErrDescription));
                            return false;
                        }
                        if (webBook.thisBook.RulesPreSave != null && webBook.thisBook.RulesPreSave.Count > 0)
                        {
                            webBook.ApplyRulesOnAutoIdsBeforeSave();
                            webBook.ApplyRules("presave", webBook.thisBook.RulesPreSave.Select(t => t.Id).ToList());
                            if (!webBook.moBaseBook.xl_2_localDb(null, "", false))
                            {
                                this.pushErr_(webBook.ErrNumber, string.Format(errMsg, "ReSave", db, rcId, webBook.thisBook.RtName, webBook.moBaseBook.ErrDescription));
                                return false;
                            }
                        }
                        if (!webBook.CaseSave(false, "", ref waitTableName, ref rangeKey, 0, ref errDesc, userId))
                        {
                            this.pushErr_(webBook.ErrNumber, string.Format(errMsg, "ReSave", db, rcId, webBook.thisBook.RtName, errDesc));
                            return false;
                        }
                        ESWebCore.WebBookRepo.CheckInBook(st, webBook.thisBook, true, localDba);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                this.pushErr_(-124, e.Message);
                return false;
            }
        }

        public bool InitData(string db, int userId, string rtId, string xmlData, int appId = 0, bool needResave = false)
        {
            try
            {
                string errMsg = "Error in ESWebBook.InitData:{0}-{1}-{2},{3}";

                if (st.db != db)
                {
                    st.db = db;
                    st.loginInfo.appId = appId;
                    localDba = ESWebCore.localDB.NewDB(st);
                }
                st.loginInfo.userId = userId;

                cESM esm = new cESM();
                // `esm` provides both the template table definitions and the accessor, `esm.dba`,
                // used for every SQL statement below.
                esm.Connect(st, "", Util.localDbKey(st));

                ESRtTables rtts = new ESRtTables();
                cUserTmpAcl acl = new cUserTmpAcl();
                // This fills `rtts` with the template's tables and fields, which every later
                // lookup by table name or id depends on.
                if (!esm.GetBenchTmpTable(ref rtts, ref acl, rtId, st.loginInfo.userId, new CESType_UserOption()))
                {
                    this.pushErr_(esm.ErrNumber, string.Format(errMsg, "InitData", db, rtId, esm.ErrDescription));
                    return false;
                }
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlData);
                XmlElement rootNode = xmlDoc.DocumentElement;
                var paraNode = (XmlElement)rootNode.SelectSingleNode("para");

                // The "ds" attribute equal to 1 enables importing the rows in the "datas" section.
                // Without it, only the initialization step below runs.
                if (Pubfunc.getNodeAttr(paraNode, "ds", 0) == 1)
                {
                    cESParams ps = new cESParams();
                    var init = GetInitData(rtts, rootNode);
                    foreach (var tblId in init.Tables.Keys)
                    {
                        var rtt = rtts.Where(t => t.Id == tblId).FirstOrDefault();
                        var data = init.Tables[tblId];
                        // Tables with no imported rows are skipped entirely.
                        if (data.Rows.Count == 0)
                        {
                            continue;
                        }
                        string table = "";
                        // On SQL Server the staging table is a "#" temporary table. Other systems
                        // get a real table named with a suffix from `Pubfunc.RandomNumber(6)`,
                        // which the `finally` block drops.
                        if (esm.dba.DBMSType != DBMSTypes.SQLServer)
                        {
                            table = rtt.Name + Pubfunc.RandomNumber(6);
                        }
                        else
                        {
                            table = "#" + rtt.Name;
                        }
                        string createSql = "";
                        // Only fields whose name appears as a column in the imported data are
                        // copied.
                        var flds = rtt.Fields.Where(f => init.Tables[tblId].Columns.Contains(f.Name));
                        // `tmptbl` and `createSql` describe the same columns in the same order:
                        // the fields, then `ExcelServerRn`.
                        var tmptbl = _tempTableDef(table, flds, ref createSql, esm.dba.DBMSType);
                        tmptbl.JoinTrans(esm.dba);
                        // `select *` relies on that column order matching the insert list. For
                        // example, fields A and B give "insert into Ref(A,B,ExcelServerRn) select
                        // * from T as temp".
                        string insertSql = "insert into {0}({1},ExcelServerRn) select * from {2} as temp";
                        insertSql = string.Format(insertSql, rtt.RefName, string.Join(",", flds.Select(f => f.Name)), table);

                        string s1 = "";
                        // When the table has primary-key fields, rows whose key already exists in
                        // the target are filtered out. For example, key F1 adds "not exists
                        // (select 1 from Ref as dt where dt.F1 = temp.F1)".
                        var pks = flds.Where(f => f.IsPk);
                        if (pks.Count() > 0)
                        {
                            s1 = $" not exists (select 1 from {rtt.RefName} as dt where {string.Join(" and ", pks.Select(f => $"dt.{f.Name} = temp.{f.Name}"))})";
                        }
                        // A child table's rows are only inserted when a main-table row matches
                        // every field pair and has a null `excelserverrcid`. Such main rows must
                        // already be present, so the main table's import has to have run earlier.
                        if (init.MainTblId != tblId)
                        {
                            var main_tbl = rtts.Where(t => t.Id == init.MainTblId).FirstOrDefault();
                            string rel_sql = string.Join(" and ", init.Rels[tblId].Select(r => $"temp.{SqlHelper.AddSquareBrackets(r.SubFld, esm.dba.DBMSType)} = main.{SqlHelper.AddSquareBrackets(r.MainFld, esm.dba.DBMSType)}"));
                            rel_sql += " and main.excelserverrcid Is null";
                            s1 += $"{(s1.Length > 0 ? " and " : "")} exists (select 1 from {SqlHelper.AddSquareBrackets(main_tbl.Name, esm.dba.DBMSType)} as main where {rel_sql})";
                        }
                        if (s1.Length > 0)
                        {
                            insertSql += $" where {s1}";
                        }
                        int dataIndex = 0;
                        bool tblCreated = false;
                        try
                        {
                            //分区域批量修改导入数据比较大按5000条记录插入处理
                            while (dataIndex <= data.Rows.Count - 1)
                            {
                                tmptbl.ClearValues();
                                // Each batch fills at most 5000 slots, indexed by `i`.
                                // `ExcelServerRn` is the 1-based row number across all batches.
                                // For example, 12000 rows give batches of 5000, 5000 and 2000, and
                                // the last batch numbers its rows 10001–12000.
                                for (int i = 0; i < 5000 && dataIndex < data.Rows.Count; dataIndex++, i++)
                                {
                                    foreach (var fld in flds)
                                    {
                                        var val = data.Rows[dataIndex][fld.Name];
                                        // Characters listed in the field's `IgnoreChar` setting
                                        // are stripped from the value before it is staged.
                                        IgnoreChar(fld.IgnoreChar, ref val);
                                        tmptbl.SetFldValue(fld.Name, val, i);
                                    }
                                    tmptbl.SetFldValue("ExcelServerRn", dataIndex + 1, i);
                                }
                                // The first batch runs the create statement, later ones empty the
                                // table. Each batch runs the bulk add and the insert in one
                                // transaction.
                                esm.dba.BeginTrans();
                                if (!tblCreated)
                                {
                                    esm.dba.ExecSql(ref createSql, ps);
                                    tblCreated = true;
                                }
                                else
                                {
                                    string delSql = $"delete from {table}";
                                    esm.dba.ExecSql(ref delSql, ps);
                                }
                                if (tmptbl.RecordNum > 0 && !tmptbl.Add2DB(-1, "", false, -1, false, true))
                                {
                                    // On SQL Server the open transaction is committed before
                                    // returning. On other systems the `finally` block commits it
                                    // after dropping the staging table.
                                    this.pushErr_(tmptbl.ErrInfo.ErrNumber, string.Format(errMsg, "InitData", db, rtId, tmptbl.ErrInfo.ErrDescription));
                                    if (esm.dba.DBMSType == DBMSTypes.SQLServer)
                                    {
                                        esm.dba.CommitTrans();
                                    }
                                    return false;
                                }

                                esm.dba.ExecSql(ref insertSql, ps);
                                try
                                {
                                    esm.dba.CommitTrans();
                                }
                                catch (Exception e)
                                {
                                    // A commit error whose message contains "8152" is reported as
                                    // a length overflow. Each string field with a positive length
                                    // L is checked against the batch values, and the first value
                                    // longer than L is reported for that field.
                                    if (e.Message.IndexOf("8152") > -1)
                                    {
                                        List<string> asd = new List<string>();
                                        foreach (var item in flds)
                                        {
                                            if (item.BaseType == CESEnum_BaseType.String && item.L > 0)
                                            {
                                                for (int i = dataIndex - tmptbl.RecordNum - 1; i < dataIndex; i++)
                                                {
                                                    string fldName = item.Name;
                                                    string val = data.Rows[i][fldName].ToString();
                                                    if (val.Length > item.L)
                                                    {
                                                        asd.Add($"字段 {fldName} 的限定长度是 {item.L}, 赋值内容 {val} 超长。");
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        // The per-field messages are joined with no separator.
                                        this.pushErr_(-1, string.Format(errMsg, "InitData", db, rtId, string.Join("", asd)));
                                        return false;
                                    }
                                    // Any other commit error is rethrown, and the outer `catch`
                                    // turns it into error -124.
                                    throw e;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            // This also runs on the early false returns inside the loop, so
                            // non-SQL Server staging tables are dropped and their transaction
                            // committed on every path.
                            if (esm.dba.DBMSType != DBMSTypes.SQLServer)
                            {
                                DBHelper.DropTable(esm.dba, table);
                                //这边事务如果忘记提交会影响其他检入检出工作簿的操作，会报出获取不到会话的错误
                                esm.dba.CommitTrans();
                            }
                        }
                    }
                }

                int c1 = 0;
                // The main table named by the "mt" attribute is required even when no data was
                // imported. If it is missing, the error text is just "mt".
                ESRtTable mainRtt = rtts.Item(Pubfunc.getNodeAttr(paraNode, "mt", ""));
                if (mainRtt == null)
                {
                    this.pushErr_(-1, string.Format(errMsg, "InitData", db, rtId, "mt"));
                    return false;
                }
                IESRecordset rs = esm.dba.ExecQuery(string.Format("select count(1) from {0}", SqlHelper.AddSquareBrackets(mainRtt.Name, esm.dba.DBMSType)));
                using (rs)
                {
                    if (!rs.eof)
                    {
                        c1 = int.Parse(rs.fields[0].ToString());
                    }
                }
                // An empty main table returns true straight away, skipping `InitMaxAutoId` and all
                // re-saves.
                if (c1 == 0)
                {
                    return true;
                }
                int num = 0;
                string stIds = "";
                string exIds = "";
                string sqlUp = "";
                // Initialization runs in steps of 1000 rows until the count is covered. For
                // example, a count of 2500 gives three calls. `sqlUp`, `stIds` and `exIds` are
                // passed by ref to every call and read after the loop.
                while (num < c1)
                {
                    if (esm.initData(paraNode.OuterXml, rtts, ref sqlUp, ref stIds, ref exIds, 1000, userId))
                    {
                        num += 1000;
                    }
                    else
                    {
                        this.pushErr_(esm.ErrNumber, string.Format(errMsg, "InitData", db, rtId, esm.ErrDescription));
                        return false;
                    }
                }

                if (!esm.InitMaxAutoId(rtId))
                {
                    this.pushErr_(esm.ErrNumber, string.Format(errMsg, "InitData", db, rtId, esm.ErrDescription));
                    return false;
                }
                // The ids in `exIds` are always re-saved. The ids in `stIds` are re-saved only
                // when `needResave` is true.
                if (!string.IsNullOrEmpty(exIds))
                {
                    if (!ReSave(db, exIds, userId, appId))
                    {
                        return false;
                    }
                }
                //初稿发起检入时重绘初稿失败导致初稿对外工作簿中出现*错误，这边不需要重绘一次
                if (!string.IsNullOrEmpty(stIds) & needResave)
                {
                    if (!this.ReSave(db, stIds, userId, appId))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                this.pushErr_(-124, e.Message);
                return false;
            }
        }

        /// <summary>
        /// One join condition between a child table and the main table: a child field name and the
        /// main field name it must equal.
        /// </summary>
        public class InitDataRelModel
        {
            public string SubFld { get; set; }
            public string MainFld { get; set; }
        }

        /// <summary>
        /// Imported rows keyed by table id, the main table's id, and for each table named under
        /// "para" the field pairs linking it to the main table.
        /// </summary>
        public class InitDataModel
        {
            public InitDataModel()
            {
                Tables = new Dictionary<int, DataTable>();
                Rels = new Dictionary<int, List<InitDataRelModel>>();
            }
            public Dictionary<int, DataTable> Tables { get; set; }
            public int MainTblId { get; set; }
            /// <summary>
            /// 子表表Id对应父表Id
            /// </summary>
            public Dictionary<int, List<InitDataRelModel>> Rels {  get; set; }
        }

        /// <summary>
        /// Each child of "para" names a table, and each element inside it gives a main-table field
        /// ("pk") and a child field ("fk"). Every "para" child adds one `Rels` entry, so naming a
        /// table twice throws on `Dictionary.Add`. Each child of "datas" carries an "rttId" and
        /// holds rows of cells.
        /// </summary>
        private InitDataModel GetInitData(ESRtTables rtts, XmlElement rootNode)
        {
            InitDataModel init = new InitDataModel();
            var paraNode = (XmlElement)rootNode.SelectSingleNode("para");

            var mt = rtts.Item(Pubfunc.getNodeAttr(paraNode, "mt", ""));
            init.MainTblId = mt.Id;
            foreach (XmlElement s in paraNode.ChildNodes)
            {
                ESRtTable rt = rtts.Item(Pubfunc.getNodeAttr(s, "name", ""));
                var rels = new List<InitDataRelModel>();
                foreach (XmlElement p in s)
                {
                    string fld1 = mt.Fields.Item(Pubfunc.getNodeAttr(p, "pk", "")).Name;
                    string fld2 = rt.Fields.Item(Pubfunc.getNodeAttr(p, "fk", "")).Name;
                    rels.Add(new InitDataRelModel
                    {
                        MainFld = fld1,
                        SubFld = fld2
                    });
                }
                init.Rels.Add(rt.Id, rels);
            }

            foreach (XmlElement table in ((XmlElement)rootNode.SelectSingleNode("datas")).ChildNodes)
            {
                int rttId = Pubfunc.getNodeAttr(table, "rttId", 0);
                ESRtTable rt = rtts.ItemById(rttId);
                DataTable dt = new DataTable();
                dt.TableName = rt.Name;
                foreach (XmlElement data_row in table.ChildNodes)
                {
                    // The columns come from the first row's cells only. A later row with a cell
                    // for a field not in the first row makes `dr[f.Name]` throw.
                    if (dt.Columns.Count == 0)
                    {
                        foreach (var cell in data_row.ChildNodes)
                        {
                            // The first character of a cell's "id" is dropped and the rest is
                            // parsed as the field id. For example, "x12" gives field 12.
                            int fldId = int.Parse(Pubfunc.getNodeAttr((XmlElement)cell, "id", "").Substring(1));
                            dt.Columns.Add(rt.Fields.ItemById(fldId).Name);
                        }
                    }
                    DataRow dr = dt.NewRow();
                    foreach (XmlElement fld in data_row.ChildNodes)
                    {
                        int fldId = int.Parse(Pubfunc.getNodeAttr(fld, "id", "").Substring(1));
                        var f = rt.Fields.ItemById(fldId);
                        object v = Pubfunc.getNodeAttr(fld, "v", "");
                        if (f.BaseType == CESEnum_BaseType.DateTable) 
                        {
                            double serialDate;
                            // Plain unsigned numbers in date fields are taken as OLE Automation
                            // date serials and turned into date text. Other text, including
                            // negative numbers, is kept as is.
                            if (Regex.IsMatch(v.ToString(), @"^\d+(\.)?(\d+)?$") && double.TryParse(v.ToString(), out serialDate))
                            {
                                v = DateTime.FromOADate(serialDate).ToString();
                            }
                        }
                        else if(f.BaseType == CESEnum_BaseType.Number)
                        {
                            // An empty number value becomes 0, so the staged numeric column never
                            // receives an empty string.
                            if(v == null || string.IsNullOrEmpty(v.ToString())) 
                            {
                                v = 0;
                            }
                        }
                        dr[f.Name] = v;
                    }
                    dt.Rows.Add(dr);
                }
                init.Tables.Add(rttId, dt);
            }
            return init;
        }

        /// <summary>
        /// The in-memory definition and the create statement are built from the same field
        /// sequence, with `ExcelServerRn` always last. The SQL column types come from each field's
        /// `InnerType`, while the definition maps dates to `esDateTime`, numbers to `esInteger` and
        /// everything else to `esText`.
        /// </summary>
        private BOTable _tempTableDef(string tabName, IEnumerable<ESRtField> flds, ref string createSql, DBMSTypes dBMSType)
        {
            StringBuilder sb = new StringBuilder();
            BOTable table = new BOTable();
            table.SetTableName(SqlHelper.AddSquareBrackets(tabName, dBMSType));
            foreach (var fld in flds)
            {
                string fldName = fld.Name;
                ESDataTypes dataTypes = ESDataTypes.esText;
                if (fld.BaseType == CESEnum_BaseType.DateTable)
                {
                    dataTypes = ESDataTypes.esDateTime;
                }
                if (fld.BaseType == CESEnum_BaseType.Number)
                {
                    dataTypes = ESDataTypes.esInteger;
                }
                table.AddField(fldName, dataTypes, "", "", 0, fld.IsPk);
                sb.Append(fldName).Append(" ").Append(fld.InnerType).Append(",");
            }
            table.AddField("ExcelServerRn", ESDataTypes.esAutoNumber);
            sb.Append("ExcelServerRn int");
            // Only the table name goes through `AddSquareBrackets`; the field names are written as
            // they are.
            createSql = $"create table {SqlHelper.AddSquareBrackets(tabName, dBMSType)} ({sb})";
            return table;
        }

        /// <summary>
        /// `ignoreChar` is a comma-separated list. "CHAR(10)" (in any case) removes newlines,
        /// "CHAR(32)" removes spaces, and any other entry is removed literally. For example,
        /// "char(32),-" turns "12 34-5" into "12345".
        /// </summary>
        private void IgnoreChar(string ignoreChar, ref object v)
        {
            if (string.IsNullOrEmpty(ignoreChar))
            {
                return;
            }
            if (v == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(v.ToString()))
            {
                return;
            }
            // A comma can never be an entry. An empty entry, such as one from a trailing comma,
            // makes `String.Replace` throw.
            var chars = ignoreChar.Split(',');
            foreach (var cs in chars)
            {
                if (cs.ToUpper() == "CHAR(10)")
                {
                    v = v.ToString().Replace("\n", "");
                }
                else if (cs.ToUpper() == "CHAR(32)")
                {
                    v = v.ToString().Replace(" ", "");
                }
                else
                {
                    // After the first replacement the value is always a string, even if it started
                    // as a number.
                    v = v.ToString().Replace(cs, "");
                }
            }
        }


        /// <summary>
        /// 建立与ES基础平台服务器的连接
        /// </summary>
        /// <param name="server">服务器ip，ip与名称任用三种方式</param>
        /// <param name="port">端口</param>
        /// <returns>true成功，false失败</returns>
        public bool conn(string server, int port)
        {
            try
            {
                // This connects before login, unlike `connect`, and does not open `localDba`.
                st = DBHelper.GetConnBeforeLogin(server, port, "", "", null);
                st.loginInfo.appNo = 3;
                st.loginInfo.workDir = AppDomain.CurrentDomain.BaseDirectory + "Temp";
            }
            catch (System.Runtime.InteropServices.COMException ecom)
            {
                // COM errors report their error code and the throwing method's full name. All
                // other errors report -64.
                this.pushErr_(ecom.ErrorCode, ecom.TargetSite.DeclaringType.FullName + "." + ecom.TargetSite.Name + ": " + ecom.Message);
                return false;
            }
            catch (Exception e)
            {
                this.pushErr_(-64, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 打开一个连接（内部程序用，不属于接口）
        /// </summary>
        /// <param name="conn">CESTypeConnState</param>
        /// <returns>bool</returns>
        public bool conn(CESTypeConnState conn)
        {
            // This changes the caller's connection object in place and, unlike `connect`, does not
            // open `localDba`.
            st = conn;
            st.loginInfo.appNo = 3;
            st.loginInfo.workDir = AppDomain.CurrentDomain.BaseDirectory + "Temp";
            return true;
        }
    }
}
