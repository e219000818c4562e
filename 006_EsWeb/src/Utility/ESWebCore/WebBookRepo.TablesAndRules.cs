using CLDBCommon;
using EsWeb.Models;
using NPOI.SS.UserModel;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// The members of WebBookRepo that its other parts call and no part holds:
    /// loading the tables, queuing formulas, rules, automatic flags and the case file.
    /// </summary>
    public partial class WebBookRepo
    {
        /// <summary>
        /// The form's tables from the template's tables (m_oESTabs, a cross table as its three parts
        /// 1, 2 and 0), their ranges from the template XML, handed to the calculator.
        /// </summary>
        internal void GetTables()
        {
            m_oTabs = new XlTables();
            if (m_oESTabs != null)
            {
                for (var i = 0; i < m_oESTabs.Count; i++)
                {
                    var oTab = m_oESTabs[i];
                    if (oTab.Style != CESEnum_TabStyle.CrossTab)
                    {
                        var t = new XlTable();
                        initTables_1Tab_(ref t, ref oTab);
                        m_oTabs.Add(t);
                    }
                    else
                    {
                        foreach (int part in new[] { 1, 2, 0 })
                        {
                            var t = new XlTable();
                            initTables_1Tab_(ref t, ref oTab, "", part);
                            m_oTabs.Add(t);
                        }
                    }
                }
                // A field that an automatic number takes a part from makes that number again when it
                // changes (MakeAutoIdByPosition): T{rttId}.F{rtfId} of each such number.
                foreach (ESRtTable oTab in m_oESTabs)
                    foreach (ESRtField rf in oTab.Fields)
                        foreach (ESRtFldStd_BindTo b in rf.FldIdBinds)
                            if (b.Type == CESEnum_IdPartType.thisCaseVar && m_oTabs.GetFld(b.BindRtfId) is XlField src)
                                Pubfunc.f_appItemToList("T" + oTab.Id + ".F" + rf.Id, ref src.TriggerAutoId, ",");
            }
            AdjustXlDtRngFromXml();
            moCalculator?.SetXlTables(m_oTabs);
        }

        /// <summary>
        /// One form table from a template table: its fields, with the sheet and range of each from the
        /// template's field node (ts/t/f[@i]). A part of a cross table (crossPart 1, 2 or 0) is named
        /// after it (T{id}_{part}).
        /// </summary>
        private void initTables_1Tab_(ref XlTable t, ref ESRtTable oTab, string flds = "", int crossPart = -1)
        {
            t.TabId = oTab.Id;
            if (crossPart >= 0) t.LocalName = t.LocalName + "_" + crossPart;
            t.TabName = oTab.Name;
            t.Style = oTab.Style;
            t.SheetId = oTab.SheetId;
            t.Required = oTab.Required;
            t.Created = oTab.Created;
            t.InitRng(oTab.Rf, oTab.Cf, oTab.Rt, oTab.Ct);
            foreach (ESRtField rf in oTab.Fields)
            {
                if (!string.IsNullOrEmpty(flds) && !Pubfunc.f_itemExists(rf.Id.ToString(), flds, ",")) continue;
                XlField f = new XlField
                {
                    fldId = rf.Id,
                    FldName = rf.Name,
                    LocalName = rf.LocalName,
                    BaseType = rf.BaseType,
                    TimeFmt = rf.TimeFmt,
                    LocType = rf.LocType,
                    sheetId = rf.SheetId > 0 ? rf.SheetId : oTab.SheetId,
                    headMark = rf.HeadMark,
                    NotNull = rf.NotNull,
                    notNullPrompt = rf.Prompt,
                    isLock = rf.Locked,
                    isHidden = rf.Hidden,
                    NoClear = rf.NoClear,
                    IsMerge = rf.IsMerge,
                    MergeDependFld = rf.MergeDependFld,
                    IgnoreChar = rf.IgnoreChar,
                    FillPrompt = rf.FillPrompt,
                    StdType = rf.StdType,
                    isUrl = rf.IsUrl,
                    Is2dBarcode = rf.Is2dBarcode,
                    IsSignature = rf.IsSignature,
                    opCondSpec = rf.OpCondSpec,
                    PropBinds = rf.PropBinds,
                    Parent = t,
                };
                f.Rng0.SetRng(rf.Rf, rf.Cf, rf.Rt, rf.Ct, f.sheetId);
                f.Rng.SetRng(rf.Rf, rf.Cf, rf.Rt, rf.Ct, f.sheetId);
                t.AddFld(f);
                t.FldsList = string.IsNullOrEmpty(t.FldsList) ? f.LocalName : t.FldsList + "," + f.LocalName;
            }
        }

        /// <summary>The tables' and fields' ranges as the template XML holds them now (after rows were inserted).</summary>
        private void AdjustXlDtRngFromXml()
        {
            if (m_oTabs == null || moTsNode == null) return;
            foreach (XlTable t in m_oTabs)
            {
                if (moTsNode.SelectSingleNode("t[@i='" + t.TabId + "']") is XmlElement tNode)
                {
                    int sh = Util.GetAttributeInt(tNode, "sh", t.SheetId);
                    if (sh > 0) t.SheetId = sh;
                    t.Rng.SetRng(Util.GetAttributeInt(tNode, "r1", t.Rng.r1), Util.GetAttributeInt(tNode, "c1", t.Rng.c1),
                        Util.GetAttributeInt(tNode, "r2", t.Rng.r2), Util.GetAttributeInt(tNode, "c2", t.Rng.c2), t.SheetId);
                }
                foreach (XlField f in t.Flds)
                {
                    if (moTsNode.SelectSingleNode("t/f[@i='" + f.fldId + "']") is XmlElement fNode)
                    {
                        int sh = Util.GetAttributeInt(fNode, "sh", f.sheetId);
                        if (sh > 0) f.sheetId = sh;
                        f.Rng.SetRng(Util.GetAttributeInt(fNode, "r1", f.Rng.r1), Util.GetAttributeInt(fNode, "c1", f.Rng.c1),
                            Util.GetAttributeInt(fNode, "r2", f.Rng.r2), Util.GetAttributeInt(fNode, "c2", f.Rng.c2), f.sheetId);
                    }
                }
            }
        }

        /// <summary>
        /// Rows or columns for the records of the multi-record tables that the layout has no room for,
        /// before their values are shown (as JsCaseBook does for its tables).
        /// </summary>
        private void InsRCOnOpenCase_()
        {
            if (m_oTabs == null || m_oLocalDba == null) return;
            cESParams c = new cESParams();
            c.SetText(0, "kk", thisBook.kk);
            foreach (XlTable t in m_oTabs)
            {
                if (t.Style != CESEnum_TabStyle.byRow && t.Style != CESEnum_TabStyle.byCol) continue;
                int recNum;
                using (IESRecordset rs = m_oLocalDba.ExecQuery("select count(*) as num from " + t.LocalName + " where kk=? ", c))
                {
                    if (rs == null || rs.eof) continue;
                    recNum = rs.get_fieldsInt(0);
                }
                int diff = recNum - t.RecNum;
                XmlNode tNode = moTsNode?.SelectSingleNode("t[@i='" + t.TabId + "']");
                if (diff <= 0 || tNode == null) continue;
                string flag = t.Style == CESEnum_TabStyle.byRow ? "r" : "c";
                ExpandForm(flag, diff, flag == "r" ? t.Rng.r2 : t.Rng.c2, tNode, true, true);
            }
        }

        /// <summary>Every formula of the form is worked out when the page loads.</summary>
        private void getFomulaCellsOnPageLoad()
        {
            foreach (var kv in m_hAllFormula)
            {
                if (!m_hFormulaCells.ContainsKey(kv.Key)) m_hFormulaCells.Add(kv.Key, kv.Value);
            }
        }

        /// <summary>The formula in the cell (unless onlyDependents) and the formulas that read it are queued.</summary>
        private void GetNeedCalOnRCNode(int sh, int r, int c, bool onlyDependents)
        {
            string key = ESCalculator.joinId(sh, r, c);
            if (!onlyDependents && m_hAllFormula.TryGetValue(key, out ESWebFormula f) && !m_hFormulaCells.ContainsKey(key))
            {
                m_hFormulaCells.Add(key, f);
            }
            moCalculator.getNeedCalCellsByParam(sh, r, c, m_hAllFormula, ref m_hFormulaCells);
        }

        /// <summary>
        /// The cells that formulas read get the formula flag (auto bit 1), so the client asks for a
        /// calculation when one changes; with push each goes into the result as well.
        /// </summary>
        private void getAutoChgByFormulors(bool push)
        {
            HashSet<string> done = new HashSet<string>();
            foreach (ESWebFormula f in m_hAllFormula.Values)
            {
                foreach (ESWebFormulaPa pa in f.pas)
                {
                    for (int r = pa.r1_pc; r <= pa.r2_pc; r++)
                        for (int c = pa.c1_pc; c <= pa.c2_pc; c++)
                        {
                            if (!done.Add(ESCalculator.joinId(pa.sh, r, c))) continue;
                            cell oCell = GetArrVCell(pa.sh, r, c);
                            if (oCell == null) continue;
                            int auto = int.TryParse(oCell.auto, out int a) ? a : 0;
                            if ((auto & 0x0001) == 0x0001) continue;
                            oCell.auto = (auto | 0x0001).ToString();
                            if (push)
                            {
                                mhResult = mhResult ?? new Dictionary<string, Dictionary<string, object>>();
                                PushIn(ref mhResult, pa.sh - 1, r, c)["auto"] = oCell.auto;
                            }
                        }
                }
            }
        }

        /// <summary>The automatic flags of the cells into the form data sent to the client.</summary>
        private void AppendAuto2ArrV()
        {
            getAutoChgByFormulors(false);
        }

        private cell GetArrVCell(int sh, int r, int c)
        {
            var cells = m_oXlBookData?.cells;
            if (cells == null || sh < 1 || sh > cells.Count || r < 1 || r > cells[sh - 1].Count || c < 1 || c > cells[sh - 1][r - 1].Count) return null;
            return cells[sh - 1][r - 1][c - 1];
        }

        /// <summary>
        /// Whether the case is saved by itself after a fill: the template names fields for it
        /// (AutoSaveFillRtfIds) and every one of them has a value now.
        /// </summary>
        public bool CanAutoSaveAfterFill()
        {
            string ids = thisBook?.AutoSaveFillRtfIds;
            if (string.IsNullOrEmpty(ids) || m_oTabs == null) return false;
            foreach (string id in ids.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                XlField f = int.TryParse(id, out int fid) ? m_oTabs.GetFld(fid) : null;
                if (f == null || string.IsNullOrEmpty(GetArrVCell(f.sheetId, f.Rng.r1, f.Rng.c1)?.v)) return false;
            }
            return true;
        }

        /// <summary>The fields the template fills again when the case is saved automatically (template property).</summary>
        internal void GetAutoSaveFillRtfValFromLocal()
        {
            thisBook.AutoSaveFillRtfIds = m_oTmp?.Prop?.AutoSaveFillRtfIds ?? "";
        }

        /// <summary>Whether the rule's start condition holds for the case (no condition: true).</summary>
        private bool ExecStartCond(string ruleId)
        {
            cRuleQry q = m_oRuleQrys?.Cast<cRuleQry>().FirstOrDefault(x => x.RuleId == ruleId);
            if (q == null || string.IsNullOrEmpty(q.StartCondText)) return true;
            cRuleAgent agent = new cRuleAgent();
            agent.Connect(m_conn, "", Util.localDbKey(m_conn));
            return agent.AnswerIsTrue(q.StartCondText, thisBook.RtId, thisBook.RcId, thisBook.kk, thisBook.wftName);
        }

        /// <summary>Whether the rule's stop condition holds for the case now (no condition: false); the client
        /// asks it at the point judgeAt names.</summary>
        internal bool ExecStopCond(string ruleId, CESEnum_RuleQryStopCondJudgeAt judgeAt)
        {
            cRuleQry q = m_oRuleQrys?.Cast<cRuleQry>().FirstOrDefault(x => x.RuleId == ruleId);
            if (q == null || string.IsNullOrEmpty(q.StopCondText) || q.StopCondJudgeAt != judgeAt) return false;
            cRuleAgent agent = new cRuleAgent();
            agent.Connect(m_conn, "", Util.localDbKey(m_conn));
            return agent.AnswerIsTrue(q.StopCondText, thisBook.RtId, thisBook.RcId, thisBook.kk, thisBook.wftName);
        }

        /// <summary>Whether the Word-file rules left files in the session's wordTmpFile folder.</summary>
        internal bool WordFileExist()
        {
            string dir = Path.Combine(m_conn.loginInfo.workDir, "wordTmpFile");
            return Directory.Exists(dir) && Directory.GetFiles(dir).Length > 0;
        }

        /// <summary>The ranges of the tables on sheetId after num rows or columns were inserted (negative: deleted) at
        /// base in the WPS form.</summary>
        internal void AdjustDtRng(CESEnum_TabStyle rcFlag, int sheetId, int @base, int num)
        {
            JsCaseBook.AdjustDtRng(rcFlag, sheetId, @base, num, false);
        }

        /// <summary>
        /// Runs the rules on the form (Rules.Rule_Apply) and gives the client the changed cells (cells),
        /// or the whole form when a table grew (expand).
        /// </summary>
        public object ApplyRules(string useBy, List<string> rules, List<RuleInputParam> inputs = null, int sh = -1, int r = -1, int c = -1, bool byWorker = false, bool opGroup = false)
        {
            mhResult = mhResult ?? new Dictionary<string, Dictionary<string, object>>();
            Rules oRules = new Rules(this, m_conn);
            bool hasOps = false, expanded = false;
            string openIds = "", referTables = "";
            if (!oRules.Rule_Apply(useBy, rules, inputs, ref hasOps, ref expanded, ref openIds, ref referTables, byWorker, sh, r, c))
            {
                EchoErr(oRules);
            }
            if (NeedCalFormulas) CalFormulas();
            if (expanded)
            {
                return Util.Mixin(m_oXlBookData, new { expand = true });
            }
            return new { cells = mhResult.Values, hasOps };
        }

        /// <summary>
        /// Before a save: automatic numbers of the fields that take one before save, the formulas that
        /// read them, and the rules those fields set off.
        /// </summary>
        public void ApplyRulesOnAutoIdsBeforeSave()
        {
            mhResult = mhResult ?? new Dictionary<string, Dictionary<string, object>>();
            CalFormulasOnAutoIdsBeforeSave(new ArrayList());
            string ruleIds = "";
            Rules.GetRules(ref ruleIds, m_oFillProp?.fldIdsHasAutoIdBeforeSave, moTsNode);
            if (!string.IsNullOrEmpty(ruleIds))
            {
                ApplyRules("first", ruleIds.Split(',').ToList());
            }
        }

        /// <summary>
        /// The case file: the template file in tmpFolder filled with the form's values (only the
        /// fields showRtfIds when given), saved in rootPath as fileName. Returns its path, "" on
        /// failure (with the error).
        /// </summary>
        private string _CreateRepCase(XmlElement tpRootOld, string rootPath, string tmpFolder, string showRtfIds, string fileName)
        {
            try
            {
                string tmpFile = Directory.Exists(tmpFolder) ? Directory.GetFiles(tmpFolder).FirstOrDefault() : (File.Exists(tmpFolder) ? tmpFolder : null);
                if (tmpFile == null)
                {
                    m_err.SetError(-1, "no template file in " + tmpFolder, "", CESEnum_ErrType.None);
                    return "";
                }
                HashSet<string> show = new HashSet<string>((showRtfIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
                IWorkbook wb;
                using (FileStream fs = File.OpenRead(tmpFile))
                {
                    wb = WorkbookFactory.Create(fs);
                }
                var cells = m_oXlBookData?.cells ?? new List<List<List<cell>>>();
                for (int s = 0; s < cells.Count && s < wb.NumberOfSheets; s++)
                {
                    ISheet sheet = wb.GetSheetAt(s);
                    for (int r = 0; r < cells[s].Count; r++)
                    {
                        for (int c = 0; c < cells[s][r].Count; c++)
                        {
                            cell oCell = cells[s][r][c];
                            if (oCell == null || string.IsNullOrEmpty(oCell.fid) || oCell.v == null) continue;
                            if (show.Count > 0 && !show.Contains(oCell.fid)) continue;
                            ICell xc = (sheet.GetRow(r) ?? sheet.CreateRow(r)).GetCell(c) ?? (sheet.GetRow(r)).CreateCell(c);
                            if (double.TryParse(oCell.v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) xc.SetCellValue(d);
                            else xc.SetCellValue(oCell.v);
                        }
                    }
                }
                Directory.CreateDirectory(rootPath);
                string path = Path.Combine(rootPath, fileName + Path.GetExtension(tmpFile));
                using (FileStream fs = File.Create(path))
                {
                    wb.Write(fs);
                }
                return path;
            }
            catch (Exception e)
            {
                m_err.SetError(-1, e.Message, "", CESEnum_ErrType.None);
                return "";
            }
        }
    }
}
