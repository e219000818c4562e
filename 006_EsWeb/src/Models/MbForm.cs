using System.Collections.Generic;
using System.IO;
using System.Linq;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using ESWeb10;

namespace EsWeb.Models
{
    /// <summary>
    /// A form open on the mobile client: its state kept in the session
    /// (sesData: properties, scene, function, data, tables, charts) over the form book (innerBook,
    /// with the web form engine's WebBookRepo under it). StateManager keeps and restores it by kk.
    /// </summary>
    public class MbForm
    {
        public MbSessionData sesData = new MbSessionData();
        public EsFuncBook innerBook;
        private HttpContext m_oContext;

        public MbFormProp MbFormProp { get => sesData.MbFormProp; set => sesData.MbFormProp = value; }
        public MbFormData MbFormData { get => sesData.MbFormData; set => sesData.MbFormData = value; }
        public MbFuncInfo MbFuncInfo { get => sesData.MbFuncInfo; set => sesData.MbFuncInfo = value; }
        public MbScenario MbScenarioObj { get => sesData.MbScenario; set => sesData.MbScenario = value; }
        public List<MbChart> Charts { get => sesData.Charts; set => sesData.Charts = value; }

        /// <summary>The form book's engine (null before the form is loaded).</summary>
        public WebBookRepo WebBook => innerBook?.WebBook;

        /// <summary>The form's tables by name (the form data's tables).</summary>
        public Dictionary<string, MbFormTable> Tables => MbFormData.FormTables;

        /// <summary>The session's working folder, where the form's files are put.</summary>
        public string WorkDir => sesData.thisConn.m_stateForBradeTix.SesWorkDir();

        private CESError m_err = new CESError();

        /// <summary>Attachments' size limit of the system (ESHome.AttLimit), for fields that set none.</summary>
        public string AttLimit { get; set; } = "";
        /// <summary>What the list that opened the form allows on it (ShowForm's d, undo, canWatchWfProc) and its last work item.</summary>
        public bool CanDelete { get; set; }
        public bool CanUndo { get; set; }
        public bool CanWatchWfProc { get; set; }
        public string LstWiId { get; set; } = "";

        /// <summary>What the last save left (SaveForm answers them).</summary>
        public int FirstNotNullFId { get; private set; }
        public string TasksInfo { get; private set; } = "";
        public string UpdId { get; private set; } = "";
        public string PromptNextMsg { get; private set; } = "";
        public string OkDesc { get; private set; } = "";
        public bool PromptNextSilent { get; private set; }
        public bool PromptNext { get; private set; }
        public bool PromptPrint { get; private set; }

        public MbForm() { }

        /// <summary>A form of template rtId for the session (conn), not yet opened (NewCase, OpenCase, DoWi open it).</summary>
        public MbForm(string rtId, ConnInfo conn, HttpContext ctx)
        {
            sesData.thisConn = conn;
            sesData.MbFormProp = new MbFormProp { RtId = rtId, ManualRules = new List<RuleItem>(), PreSaveRules = new List<RuleItem>() };
            innerBook = new EsFuncBook(conn, ctx);
            m_oContext = ctx;
        }

        private CESTypeConnState St => sesData.thisConn.m_stateForBradeTix;

        /// <summary>The book with the form's values put into its cells.</summary>
        private WebBookRepo Book => innerBook.GetBaseBook(MbFormProp.kk);

        /// <summary>The last error of the form (its book's, once it has one).</summary>
        public CESError ErrInfo => m_err.ErrNumber != 0 || innerBook == null ? m_err : innerBook.err();

        /// <summary>The value of the field (rtfId) in row index of its table.</summary>
        public void SetFldValue(string v, int rtfId, int index = 0, string source = "")
        {
            MbFormData.GetTableAndFldNameByRtfId(rtfId, out string tableName, out string fldName, out int rttId);
            Tables[tableName].SetFldValue(v, fldName, index, source);
        }

        /// <summary>The form from its session state and the case book kept for it in the session.</summary>
        public static MbForm LoadSesData(MbSessionData data, SessionCaseBook caseBook)
        {
            MbForm fm = new MbForm { sesData = data, innerBook = new EsFuncBook(data.thisConn, null) };
            fm.innerBook.Init(data.MbTables, caseBook);
            return fm;
        }

        /// <summary>The form lives in the session across requests: it works with the request now running.</summary>
        public void BindContext(HttpContext ctx)
        {
            m_oContext = ctx;
        }

        /// <summary>Withdraws the form's work item (its book saved and checked in first), as the web form does.</summary>
        public bool BackWorkItem(ISession session)
        {
            int errNum = 0;
            string errDesc = "";
            if (innerBook.BackWorkItem(innerBook.GetBaseBook(MbFormProp.kk), session, ref errNum, ref errDesc))
                return true;
            innerBook.err().SetError(errNum, errDesc);
            return false;
        }

        /// <summary>
        /// Puts the file at path into the cell of field rtfId, row index, of the case book (a picture for an image
        /// field, else a file), shown as displayName (the file's own name when empty).
        /// </summary>
        public bool SetFile2Fld(string path, int rtfId, int index, string des, string displayName)
        {
            MbFormData.GetTableAndFldNameByRtfId(rtfId, out string tableName, out string _, out int rttId);
            RtFld fld = Tables[tableName].Flds().First(f => f.RtfId == rtfId);
            WebBookRepo book = innerBook.GetBaseBook(MbFormProp.kk);
            int r = 0, c = 0;
            innerBook.GetRCByFldId(book.xlTables, rttId, rtfId, index, ref r, ref c);
            XlTable tab = book.xlTables.Tables.First(t => t.TabId == rttId);
            int sh = tab.Fld(XlField.MakeLocalName(rtfId)).Rng.sheetIdx - 1;
            string name = string.IsNullOrEmpty(displayName) ? Path.GetFileName(path) : displayName;
            book.UpdateFile(fld.BaseType == CESEnum_BaseType.图像 ? "pic" : "file", sh, r - 1, c - 1, name, path, name);
            SetFldValue(name, rtfId, index);
            return book.ErrNumber == 0;
        }
    
        /// <summary>A new case of the template; hasTransData takes the values another form left in the session, copyFrom
        /// gives the values of the case copied.</summary>
        public bool NewCase(bool addRecent, bool hasTransData, string tk, string lastKK, cUserTmpAcl ta, MbForm copyFrom = null)
        {
            string rcId = "", wiId = "";
            return Make(ref rcId, ref wiId, false, copyFrom == null ? "newOne" : "copy", addRecent, hasTransData, lastKK, !string.IsNullOrEmpty(tk), false, ta, copyFrom?.Book);
        }

        /// <summary>Opens the case rcId (readOnly: to look at); prtOnly tells that it may only be printed.</summary>
        public bool OpenCase(string rcId, ref bool prtOnly, bool readOnly, bool hasFunc, string tk, bool ignoreNfsErr, bool asVisitor = false)
        {
            string wiId = "";
            bool isLink = !string.IsNullOrEmpty(tk) && innerBook.IsOpenByLink(rcId, tk);
            if (!Make(ref rcId, ref wiId, readOnly, "", true, false, "", isLink, ignoreNfsErr, null, null, asVisitor))
            {
                prtOnly = !hasFunc;
                return false;
            }
            return true;
        }

        /// <summary>Opens the work item wiId of case rcId, to do it or only to look at it (ShowForm has marked it open
        /// unless notMarked).</summary>
        public bool DoWi(string wiId, string rcId, bool notMarked, bool readOnly)
        {
            return Make(ref rcId, ref wiId, readOnly, "", true, false, "", false, false, null, null);
        }

        private bool Make(ref string rcId, ref string wiId, bool readOnly, string flag, bool addRecent, bool hasTransData, string lastKK,
            bool isLink, bool ignoreNfsErr, cUserTmpAcl ta, WebBookRepo copyBook, bool noCheckAuth = false)
        {
            MbScenario scenario = null;
            MbFuncInfo func = null;
            List<ESMbTable20> tables = null;
            bool nfsErr = false;
            DataRepCaseToMb data = innerBook.MakeFuncBook(ref scenario, ref func, ref tables, ref rcId, ref wiId, ref nfsErr, MbFormProp.RtId, readOnly, flag,
                addRecent, hasTransData, null, lastKK, isLink, ignoreNfsErr, ta, copyBook, noCheckAuth);
            if (data == null)
                return false;
            CaseBookInfo bk = innerBook.GetCaseBook();
            MbScenarioObj = scenario;
            MbFuncInfo = func;
            sesData.MbTables = tables;
            MbFormProp.kk = data.kk;
            MbFormProp.RcId = bk.RcId;
            MbFormProp.WiId = bk.WiId;
            MbFormProp.RtName = bk.RtName;
            MbFormProp.ReadOnly = bk.IsReadOnly;
            MbFormProp.IsNewForm = bk.IsNew;
            MbFormProp.QryOnly = data.qryOnly;
            MbFormProp.CanDeleteDetails = data.canDeleteDetails;
            MbFormProp.CanSaveTempWi = bk.CanSaveTempWi;
            MbFormProp.ReadOnlyTask = bk.bWiIsReadOnly;
            MbFormProp.ManualRules = data.rulesManual ?? new List<RuleItem>();
            MbFormProp.PreSaveRules = data.rulesPreSave ?? new List<RuleItem>();
            MbFormProp.ScenarioShowType = scenario.ShowType;
            MbFormData = new MbFormData();
            foreach (ESWeb10.DataTable dt in data.tables)
            {
                MbFormTable t = new MbFormTable();
                t.SetTable(dt.id, dt.title, dt.style != (int)CESEnum_TabStyle.Single);
                t.LayoutStyle = dt.style;
                t.MaxRn = dt.maxRn;
                t.CountRn = dt.countRn;
                t.CountCn = dt.countCn;
                foreach (var f in dt.flds)
                    t.AddField(new RtFld { RtfId = f.id, FldName = f.name, FldAlias = f.title, BaseType = (CESEnum_BaseType)f.baseType,
                        SpecialBaseType = (CESEnum_SpecialBaseType)f.specialBaseType, TimeFmt = (CESEnum_TimeFmt)f.timeFmt, Required = f.notNull,
                        RequiredPrompt = f.notNullPrompt, MultiSelList = f.multiSelList, HeadMark = f.headMark, IgnoreChar = f.ignoreChar, FillPrompt = f.fillPrompt });
                for (int i = 0; i < dt.rows.Count; i++)
                    t.AddRow();
                MbFormData.AddTable(t);
            }
            PullData();
            return true;
        }

        /// <summary>The cell (sheet, one-based row and column) of field rtfId, row index, in the book.</summary>
        private void CellOf(WebBookRepo book, int rtfId, int index, out int sh, out int r, out int c)
        {
            int rttId = RttIdOf(rtfId);
            r = 0; c = 0;
            innerBook.GetRCByFldId(book.xlTables, rttId, rtfId, index, ref r, ref c);
            sh = book.xlTables.Tables.First(t => t.TabId == rttId).Fld(XlField.MakeLocalName(rtfId)).Rng.sheetIdx - 1;
        }

        private string ActiveId(WebBookRepo book, int rtfId, int index)
        {
            CellOf(book, rtfId, index, out int sh, out int r, out int c);
            return sh + "_" + r + "_" + c;
        }

        private string ExtraParas(WebBookRepo book, int rtfId, int index)
        {
            CellOf(book, rtfId, index, out int sh, out int r, out int c);
            return "|" + sh + "-" + r + "-" + c + "-" + rtfId;
        }

        /// <summary>Visits the cell of each field and row of the form's tables.</summary>
        private void EachCell(WebBookRepo book, System.Action<MbFormTable, RtFld, int, cell> act)
        {
            foreach (MbFormTable t in Tables.Values)
                foreach (RtFld f in t.Flds())
                    for (int i = 0; i < (t.MultiRecords ? t.RecordNum : 1); i++)
                    {
                        int r = 0, c = 0;
                        innerBook.GetRCByFldId(book.xlTables, t.RttId, f.RtfId, i, ref r, ref c);
                        XlTable xt = book.xlTables.Tables.FirstOrDefault(x => x.TabId == t.RttId);
                        var cells = book.m_oXlBookData.cells;
                        if (xt == null || r < 1 || c < 1) continue;
                        int sh = xt.Fld(XlField.MakeLocalName(f.RtfId)).Rng.sheetIdx - 1;
                        if (sh < cells.Count && r - 1 < cells[sh].Count && c - 1 < cells[sh][r - 1].Count)
                            act(t, f, i, cells[sh][r - 1][c - 1]);
                    }
        }

        /// <summary>The form's values into the book's cells.</summary>
        public void FlushData()
        {
            EachCell(Book, (t, f, i, cl) => { if (!string.IsNullOrEmpty(cl.fid)) cl.v = t.FldValue(f.RtfId, i); });
        }

        /// <summary>The book's values (after its rules and formulas) into the form's tables.</summary>
        private void PullData()
        {
            EachCell(WebBook, (t, f, i, cl) => t.SetFldValue(cl.v, f.RtfId, i, cl.src));
        }

        /// <summary>The table (rttId) of field rtfId; 0 (with the error) when the form has no such field.</summary>
        public int RttIdOf(int rtfId)
        {
            if (MbFormData.RtfIndex.TryGetValue(rtfId, out string[] tf))
                return Tables[tf[0]].RttId;
            m_err.SetError(4, string.Format("No field with the rtfId of {0}", rtfId));
            return 0;
        }

        /// <summary>1 when the table is crossed within (its fixed and repeated parts T{rttId}_1/_2), else 0.</summary>
        public int GetCrossMark(int rttId)
        {
            return WebBook.xlTables.GetByName(XlTable.MakeLocalName(rttId) + "_1") != null ? 1 : 0;
        }

        /// <summary>The rows of a table crossed within, as the client drew them (rowIndex the last).</summary>
        public void UpdCrossRowNum(int rttId, int rowIndex)
        {
            Tables[MbFormData.GetTableNameByRttId(rttId)].RecordNum = rowIndex + 1;
        }

        /// <summary>Whether the form uses the device (location, scan, camera fields).</summary>
        public bool NeedDeviceAccess()
        {
            return Tables.Values.Any(t => t.Flds().Any(f => f.SpecialBaseType == CESEnum_SpecialBaseType.location || f.SpecialBaseType == CESEnum_SpecialBaseType.GIS
                || f.UseTypeOf2dBarcode != default || f.BaseType == CESEnum_BaseType.图像));
        }

        public string GetStsXmlToJson() => innerBook.GetStsXmlToJson();

        /// <summary>The file behind field rtfId, row index (its cell's source).</summary>
        public string GetFldSource(int rtfId, int index)
        {
            MbFormData.GetTableAndFldNameByRtfId(rtfId, out string tableName, out string _, out int _);
            return Tables[tableName].FldSource(rtfId, index);
        }

        /// <summary>A value set in field rtfId, row index: the book recalculates; the answer is what changed.</summary>
        public string FldChanged(string v, int rtfId, int index, bool coerce, bool dv)
        {
            if (RttIdOf(rtfId) == 0)
                return JsonConvert.SerializeObject(new { noErr = 4, err = ErrInfo.ToString() });
            if (coerce || !string.IsNullOrEmpty(v))
                SetFldValue(v ?? "", rtfId, index);
            FlushData();
            WebBookRepo book = WebBook;
            DataRequestCalToMb cal = innerBook.RequestCal(book, dv ? 17 : 1, ActiveId(book, rtfId, index), "");
            if (cal == null)
                return JsonConvert.SerializeObject(new { noErr = -1, err = ErrInfo.ToString() });
            PullData();
            return JsonConvert.SerializeObject(new { noErr = 0, res = cal.resArrV, ops = cal.ops, tables = cal.tables, data = MbFormData.JsonStrDtData() });
        }

        /// <summary>A field's binding changed (its location lat/lng, its value v): the interfaces bound to it run.</summary>
        public Dictionary<string, object> BindChanged(int rtfId, int index, double lat, double lng, string v)
        {
            if (!string.IsNullOrEmpty(v))
                SetFldValue(v, rtfId, index);
            FlushData();
            WebBookRepo book = WebBook;
            DataRequestCalToMb cal = innerBook.BindChange(book, ActiveId(book, rtfId, index), lat, lng);
            PullData();
            return new Dictionary<string, object> { { "changed", cal != null }, { "res", cal?.resArrV }, { "ops", cal?.ops }, { "data", MbFormData.JsonStrDtData() } };
        }

        /// <summary>Runs the rules ruleIds by hand on row index of table rttId.</summary>
        public string ExecRules(string ruleIds, int rttId, int index)
        {
            FlushData();
            WebBookRepo book = WebBook;
            RtFld f = Tables[MbFormData.GetTableNameByRttId(rttId)].Flds().First();
            DataRequestCalToMb cal = innerBook.RequestCal(book, 1, ActiveId(book, f.RtfId, index), ruleIds);
            if (cal == null)
                return JsonConvert.SerializeObject(new { noErr = -1, err = ErrInfo.ToString() });
            PullData();
            return JsonConvert.SerializeObject(new { noErr = 0, res = cal.resArrV, ops = cal.ops, data = MbFormData.JsonStrDtData() });
        }

        /// <summary>A row added to table rttId (num rows; at row when given), as the book adds it.</summary>
        public object AddEmptyRow(int rttId, int crossTabInput, int num = 1, int row = -1)
        {
            FlushData();
            DataAddRowToMb res = innerBook.AddRow(WebBook, rttId, crossTabInput, num);
            if (res == null)
                return new { noErr = -1, err = ErrInfo.ToString() };
            for (int i = 0; i < num; i++)
                Tables[MbFormData.GetTableNameByRttId(rttId)].AddRow();
            PullData();
            return new { noErr = 0, tables = res.tables, data = MbFormData.JsonStrDtData() };
        }

        /// <summary>Row index of table rttId removed.</summary>
        public object RemoveRow(int rttId, int index, int crossTabInput)
        {
            FlushData();
            DataDelRowToMb res = innerBook.DeleteRow(WebBook, rttId, index, crossTabInput);
            if (res == null)
                return new { noErr = -1, err = ErrInfo.ToString() };
            MbFormTable t = Tables[MbFormData.GetTableNameByRttId(rttId)];
            if (index < t.RecordNum)
                t.RemoveRow(index);
            PullData();
            return new { noErr = 0, tables = res.tables, data = MbFormData.JsonStrDtData() };
        }

        /// <summary>A detail row entered on its own page (its values already in the table; picFile: its pictures).</summary>
        public object AcceptDetEntry(int rttId, int index, Dictionary<string, string> picFile)
        {
            FlushData();
            PullData();
            MbFormTable t = Tables[MbFormData.GetTableNameByRttId(rttId)];
            return new { noErr = 0, rowIndex = index, desc = t.RecordDesc(index), rec = t.Record2JsonObj(index, ""), pics = picFile };
        }

        /// <summary>The standard tree treeId for field rtfId, row index.</summary>
        public object GetTree(int treeId, int rtfId, int index)
        {
            FlushData();
            WebBookRepo book = WebBook;
            return innerBook.GetPopTreeData(book, ActiveId(book, rtfId, index), treeId);
        }

        /// <summary>A page of the standard list stdId for field rtfId, row index.</summary>
        public object GetList(int stdId, int rtfId, int index, int page, string search, string treeName, string imgFlds, bool first, List<string> imgFldPath, List<MbListFilter> filters)
        {
            FlushData();
            WebBookRepo book = WebBook;
            return innerBook.GetPopListData(book, ActiveId(book, rtfId, index), stdId, page, search, treeName, first, filters);
        }

        /// <summary>The dynamic list of field rtfId, row index: how it is entered now.</summary>
        public bool GetDynamicStdName(int rtfId, int index, ref int newInputStyle, ref string name, ref int listWidth, ref int minLetter)
        {
            FlushData();
            WebBookRepo book = WebBook;
            CellOf(book, rtfId, index, out int sh, out int r, out int c);
            DataDynamicListToMb d = innerBook.GetDynamicInfo(book, rtfId, sh, r, c);
            if (d == null)
                return false;
            name = d.sn;
            int.TryParse(d.style, out newInputStyle);
            return true;
        }

        /// <summary>The users (and their departments or roles, type) to choose for the next step.</summary>
        public System.Collections.Hashtable GetUserList(string type, string cls, int position)
        {
            DataUsersInfoToMb u = innerBook.GetUserList(type, cls, position);
            if (u == null)
                throw new ESProgException(ErrInfo.ToString());
            return new System.Collections.Hashtable { { "userInfos", u.sUserInfos }, { "classInfos", u.sClassInfos } };
        }

        /// <summary>The values read from a VAT invoice put into the fields bound to field rtfId.</summary>
        public string SetOcrInfo(string text, int rtfId, int index, OCRInfo ocrInfo)
        {
            FlushData();
            WebBookRepo book = WebBook;
            DataRequestCalToMb res = innerBook.SetOcrInfo(book, ExtraParas(book, rtfId, index), text, ocrInfo);
            PullData();
            return JsonConvert.SerializeObject(new { noErr = res == null ? -1 : 0, res = res?.resArrV, data = MbFormData.JsonStrDtData() });
        }

        /// <summary>The values read from an identity card put into the fields bound to field rtfId (photoRtfId: its photo's field).</summary>
        public string SetIdCardInfo(string text, int rtfId, ref int photoRtfId, int index)
        {
            FlushData();
            WebBookRepo book = WebBook;
            DataRequestCalToMb res = innerBook.SetIdCardInfo(book, ExtraParas(book, rtfId, index), text, ref photoRtfId);
            PullData();
            return JsonConvert.SerializeObject(new { noErr = res == null ? -1 : 0, res = res?.resArrV, data = MbFormData.JsonStrDtData() });
        }

        /// <summary>A scanned code split into the fields bound to field rtfId.</summary>
        public object InterpretQRCode(string text, int rtfId, int index)
        {
            FlushData();
            WebBookRepo book = WebBook;
            DataRequestCalToMb res = innerBook.SplitBarcodeText(book, ExtraParas(book, rtfId, index), text);
            PullData();
            return new { noErr = res == null ? -1 : 0, res = res?.resArrV, data = MbFormData.JsonStrDtData() };
        }

        /// <summary>The user's signature signId set into the sign field rtfId.</summary>
        public bool SetSignContent(int rtfId, int signId, int index)
        {
            return innerBook.SetSignContent(WebBook, rtfId, RttIdOf(rtfId), signId);
        }

        /// <summary>The signatures the user may put into field rtfId.</summary>
        public object GetSigns(int rtfId, int index)
        {
            return innerBook.GetUserSigns();
        }

        /// <summary>Where the link of field rtfId (cell r, c) leads; rtId: the template it opens.</summary>
        public object OpenLink(int rttId, int index, int rtfId, int r, int c, ref string rtId)
        {
            FlushData();
            DataOpenLinkToMb res = innerBook.OpenLink(WebBook, rtfId, r, c, index);
            if (res == null)
                return new { noErr = -1, err = ErrInfo.ToString() };
            rtId = res.sRtId ?? "";
            return res.ToJson();
        }

        /// <summary>Saves the case (selectedUsers: the next step's users, position: where it was filled), and keeps what the
        /// save answers.</summary>
        public bool Save(string selectedUsers, string position, ISession session)
        {
            FlushData();
            DataSaveCaseToMb res = innerBook.SaveCase(WebBook, selectedUsers ?? "", position, false, session);
            if (res == null || !string.IsNullOrEmpty(res.errDesc))
            {
                if (res != null && ErrInfo.ErrNumber == 0)
                    m_err.SetError(-1, res.errDesc);
                if (res != null && res.errSpec.Count > 0 && int.TryParse(res.errSpec[0]?.ToString(), out int fid))
                    FirstNotNullFId = fid;
                return false;
            }
            CaseBookInfo bk = innerBook.GetCaseBook();
            MbFormProp.RcId = bk.RcId;
            MbFormProp.WiId = bk.WiId;
            TasksInfo = res.tasksInfo;
            UpdId = res.updId;
            PromptNextMsg = res.promptMsg;
            OkDesc = res.okDesc;
            PromptNextSilent = res.promptNextSilent;
            PromptNext = bk.PromptNext;
            PromptPrint = bk.PromptPrint;
            return true;
        }

        /// <summary>Keeps the work item's values without sending it on.</summary>
        public bool SaveTempWi(string position)
        {
            FlushData();
            return innerBook.SaveTempWi(WebBook, position);
        }

        /// <summary>Deletes case rcId of the template.</summary>
        public bool Delete(string rcId)
        {
            WebBookRepo book = new WebBookRepo(St);
            if (book.Delete(new List<string> { rcId }, MbFormProp.RtId))
                return true;
            m_err.SetError(book.ErrNumber, book.ErrDescription);
            return false;
        }

        /// <summary>Takes back work item wiId of case rcId.</summary>
        public bool Undo(string wiId, string rcId)
        {
            WebBookRepo book = new WebBookRepo(St);
            if (book.Undo(rcId, wiId))
                return true;
            m_err.SetError(book.ErrNumber, book.ErrDescription);
            return false;
        }

        /// <summary>Closes the form: its case checked in, the form and its book out of the session.</summary>
        public bool Close(ISession session)
        {
            try
            {
                CaseBookInfo bk = innerBook.GetCaseBook();
                if (bk != null)
                    EsFuncBook.CheckInAtLeave(St, bk, session);
                StateManager.RemoveForm(MbFormProp.kk, session);
                return true;
            }
            catch (System.Exception e)
            {
                m_err.SetError(-1, e.Message);
                return false;
            }
        }
}
}
