/*
 * Copies editable cell values from one book repository into another, recomputes what each changed
 * cell drives, and prepares WPS-side rule runs, pre-save checks, barcode splitting, print settings
 * and template XML. CopyFrom first widens destination tables to the source record counts, then
 * copies values cell by cell and queues every changed cell that carries an auto flag, and finally
 * feeds each queued cell to ExecCal. ExecCal decodes the flag bits and, in a fixed order,
 * recalculates formulas, makes ids, encodes or decodes, applies rules, re-exports charts, and
 * applies conditional formats and data validation, sharing cell results through mhResult.
 * ApplyRules_Wps, FldChange_Wps and WpsPreSave each build a WpsRules helper when none is passed
 * and return its MakeResult output, which WpsPreSave may merge with extra data. ESWebAllFormula
 * stores formulas by key together with an index from referenced cell positions to formula keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CLDBCommon;
using Microsoft.AspNetCore.Http.Features;
using System.Xml;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Mvc;
using EsWeb.Controllers;
using DorveLor;
using System.Security.Cryptography;

namespace EsWeb.Utility.ESWebCore
{
    public partial class WebBookRepo : ESBaseObj
    {
        /// <summary>
        /// Holds the fill properties that Case_FillPropFromLocal1 loads into m_oFillProp;
        /// GetFillProp hands it out and WpsPreSave reads fldIdsHasAutoIdBeforeSave from it.
        /// </summary>
        internal class CESType_FillProp
        {
            public int tId;
            public string rtId = "";
            public string fldsHasAuth = "";
            public string fldsHasAutoIdBefsave = "";
            public string IndexSpec = "";
            /// <summary>
            /// Comma list of field ids; WpsPreSave splits it, drops empty items and parses each
            /// item as an int, so "3,,7" gives 3 and 7 and a non-numeric item throws.
            /// </summary>
            public string fldIdsHasAutoIdBeforeSave = "";
            public string fldsHasBarcodeBefSave = "";
        }

        /// <summary>
        /// Built on first access from the current thisBook, Tabs, localDba and login info, then
        /// reused, so values assigned to those members later are not picked up by this instance.
        /// </summary>
        internal JsCaseBook JsCaseBook
        {
            get
            {
                if (_JsCaseBook == null)
                {
                    _JsCaseBook = new JsCaseBook
                    {
                        thisBook = thisBook,
                        m_oXlTabs = Tabs,
                        m_oTabs = Tabs,
                        m_oDba = localDba,
                        m_oDbaLocal = localDba,
                        m_oLogin = m_conn.loginInfo
                    };
                }
                return _JsCaseBook;
            }
        }

        /// <summary>
        /// Overwrites this book's editable cells with the matching cells of src, then runs the auto
        /// work of every cell whose value changed, rebuilds the interval rule list and fills bound
        /// properties; tables are matched by LocalName, so each source table needs a same-named
        /// table here.
        /// </summary>
        internal void CopyFrom(WebBookRepo src)
        {
            foreach (XlTable xlTable in src.Tabs)
            {
                XlTable destTable = Tabs.GetByName(xlTable.LocalName);
                // Tables with style 按单元格 have a fixed layout and are never expanded.
                if (destTable.Style != CESEnum_TabStyle.按单元格)
                {
                    // Expansion runs only when the destination has an editable field and fewer
                    // records than the source; 横向大容量 sources add rows, other styles add columns,
                    // and the sheet, row and column are passed 0-based, hence the minus ones.
                    if (destTable.Flds.Exists(f => f.EditStyle >= 0) && xlTable.RecNum > destTable.RecNum)
                    {
                        ExpandRowCol(xlTable.Style == CESEnum_TabStyle.横向大容量 ? "addrow" : "addcol", xlTable.RecNum - destTable.RecNum, destTable.SheetId - 1,
                            destTable.Rng.r1 - 1, destTable.Rng.c1 - 1, true);
                    }
                }
            }
            // Collects the changed cells whose auto work must run after all values are copied, so
            // each calculation sees the whole copied book.
            var needCal = new List<EsWeb.Models.CalParamModel>();
            foreach (XlTable xlTable in src.Tabs)
            {
                XlTable destTable = Tabs.GetByName(xlTable.LocalName);
                if (destTable.Flds.Exists(f => f.EditStyle >= 0))
                {
                    // MaxRn is taken from the source so the destination counts the same rows that
                    // were just expanded in the first pass.
                    destTable.MaxRn = xlTable.MaxRn;
                    foreach (XlField destFld in destTable.Flds)
                    {
                        // Header fields and cells holding a formula are skipped; formula cells get
                        // their values again from the recalculation queued below.
                        if (destFld.StdType != CESEnum_StdType.ColHead && destFld.StdType != CESEnum_StdType.RowHead && !moCalculator.cellHasFormula(destTable.SheetId, destFld.Rng.r1, destFld.Rng.c1) &&
                            destFld.EditStyle >= 0
                            )
                        {
                            XlField srcFld = xlTable.Fld(destFld.LocalName);
                            // Row span is used only for 横向大容量 and 按区域 and column span only for
                            // 纵向大容量 and 按区域; the loops are inclusive, so a source field on rows 3
                            // to 5 gives nRowCnt 2 and visits three rows.
                            int nRowCnt = (destTable.Style == CESEnum_TabStyle.横向大容量 || destTable.Style == CESEnum_TabStyle.按区域) ? srcFld.Rng.r2 - srcFld.Rng.r1 : 0;
                            int nColCnt = (destTable.Style == CESEnum_TabStyle.纵向大容量 || destTable.Style == CESEnum_TabStyle.按区域) ? srcFld.Rng.c2 - srcFld.Rng.c1 : 0;
                            for (int i = 0; i <= nRowCnt; i++)
                            {
                                for (int j = 0; j <= nColCnt; j++)
                                {
                                    EsWeb.Models.cell destCell = Util.GetCell(m_oXlBookData.cells, destFld.sheetId, destFld.Rng.r1 + i, destFld.Rng.c1 + j);
                                    EsWeb.Models.cell cell = Util.GetCell(src.m_oXlBookData.cells, srcFld.sheetId, srcFld.Rng.r1 + i, srcFld.Rng.c1 + j);
                                    // For a merged field the value is read through GetMergeCell on
                                    // the source sheet, whose index is sheetId minus one.
                                    if (destFld.IsMerge)
                                    {
                                        cell = GetMergeCell(cell, src.m_oXlBookData.cells[srcFld.sheetId - 1], srcFld.Rng.r1 + i, srcFld.Rng.c1 + j);
                                    }
                                    // Compared before the overwrite so the change can still be
                                    // detected once destCell holds the new value.
                                    var hasDiff = destCell.v != cell.v;
                                    destCell.v = cell.v;
                                    destCell.txt = cell.txt;
                                    if (!String.IsNullOrEmpty(destCell.v))
                                    {
                                        // The picture is copied only when the source cell
                                        // has a picture file. v becomes a new tick-based key that
                                        // names the copied file.
                                        if (srcFld.BaseType == CESEnum_BaseType.图片 && !String.IsNullOrEmpty(cell.src))
                                        {
                                            // Ticks gives a fresh key per copy, so the destination
                                            // no longer shares the source's picture key.
                                            destCell.v = DateTime.Now.Ticks.ToString();
                                            destCell.src = cell.src;
                                            CopyFile(CESEnum_PicOrLink.图片, Util.MapPath("~/" + System.Web.HttpUtility.UrlDecode(destCell.src)), thisBook.kk,
                                                destCell.v, destFld.fldId, destFld.sheetId, destFld.Rng.r1 + i, destFld.Rng.c1 + j, "");
                                        }
                                        // Hyperlink cells always get a new tick key; the file
                                        // handling below depends on whether the source cell has a
                                        // src path.
                                        if (srcFld.BaseType == CESEnum_BaseType.超链接)
                                        {
                                            destCell.v = DateTime.Now.Ticks.ToString();
                                            destCell.src = cell.src;
                                            if (!String.IsNullOrEmpty(cell.src))
                                            {
                                                // 有附件
                                                var srcFl = Util.MapPath("~/" + System.Web.HttpUtility.UrlDecode(destCell.src));
                                                // The copied file name keeps only the part after the
                                                // first underscore, and the new tick key is put in
                                                // front, e.g. "123_report.pdf" becomes key +
                                                // "_report.pdf" in the work directory.
                                                var destFl = Path.GetFileName(srcFl);
                                                destFl = destFl.Substring(destFl.IndexOf("_") + 1);
                                                var dest = m_conn.loginInfo.workDir + Path.DirectorySeparatorChar + destCell.v + "_" + destFl;
                                                // File.Copy without overwrite throws if a file of
                                                // that name already exists in the work directory.
                                                System.IO.File.Copy(srcFl, dest);
                                                CopyFile(CESEnum_PicOrLink.附件, dest, thisBook.kk, destCell.v, destFld.fldId, destFld.sheetId, destFld.Rng.r1 + i, destFld.Rng.c1 + j, destCell.txt);
                                            }
                                            else if (!String.IsNullOrEmpty(cell.v) && String.IsNullOrEmpty(cell.src))
                                            {
                                                // 无附件，只有文件名
                                                string srcFl = GetPicOrLinkFile(cell.v, CESEnum_PicOrLink.附件);
                                                CopyFile(CESEnum_PicOrLink.附件, srcFl, thisBook.kk, destCell.v, destFld.fldId, destFld.sheetId,
                                                destFld.Rng.r1 + i, destFld.Rng.c1 + j, destCell.txt);
                                                // src is rebuilt from the file located by the cell
                                                // value so the destination cell points at a path it
                                                // can serve.
                                                destCell.src = Util.MakeRelative(srcFl);
                                            }
                                        }
                                    }
                                    // Only cells whose value changed and that carry auto flags are
                                    // queued; an auto string that is not a number makes
                                    // Int32.Parse throw.
                                    if (hasDiff && !String.IsNullOrEmpty(destCell.auto))
                                    {
                                        // Coordinates are stored 0-based because ExecCal adds one
                                        // to t, r and c.
                                        var ps1 = new EsWeb.Models.CalParamModel
                                        {
                                            t = destFld.sheetId - 1,
                                            r = destFld.Rng.r1 + i - 1,
                                            c = destFld.Rng.c1 + j - 1,
                                            auto = Int32.Parse(destCell.auto),
                                        };
                                        needCal.Add(ps1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // Merging runs after all values are copied and before any queued calculation.
            mergeAll();

            // Keeps only rules whose Op list includes the 时间间隔 trigger code.
            var ruleIdsInterval = from r in m_oRuleQrys
                                  where Util.HasIntersection(r.Op, ((byte)ESEnum_RuleTrigger.时间间隔).ToString(), ",")
                                  select new CaseBookRuleInterval
                                  {
                                      // Sec is in seconds: an interval of 2 with unit 分钟 becomes
                                      // 120, any other unit is taken as seconds already.
                                      Id = r.RuleId,
                                      Name = r.RuleName,
                                      Sec = r.IntervalUnit == CESEnum_TimeUnit.分钟 ? r.HInterval * 60 : r.HInterval,
                                      HasStopCond = !String.IsNullOrEmpty(r.StopCondText),
                                      CanStart = String.IsNullOrEmpty(r.StartCondText) || ExecStartCond(r.RuleId)
                                  };
            thisBook.RulesInterval = new List<CaseBookRuleInterval>(ruleIdsInterval);

            // Shared by all queued calls so the ids of interval rules that may start accumulate
            // across cells.
            var startRules = "";
            // Each call passes an empty sUseBy so the auto bits decide the work; the other ref
            // outputs and the chart list are fresh per cell and dropped after the call.
            foreach (var need in needCal)
            {
                var hasOps1 = false;
                var expanded1 = false;
                var openIds1 = "";
                var creWord1 = false;
                var Charts = new System.Collections.ArrayList();
                ExecCal(need, "", Charts, ref hasOps1, ref expanded1, ref openIds1, ref creWord1, ref startRules);
            }


            SetBindFldVal(""); //给本页挂载的属性项赋值                 
        }

        /// <summary>
        /// Runs the automatic work triggered by one cell whose 0-based position and auto bit mask
        /// are in ps; results land in mhResult, chart ids in arrCharts, and the ref parameters
        /// report rule side effects to the caller.
        /// </summary>
        internal void ExecCal(EsWeb.Models.CalParamModel ps, string sUseBy, System.Collections.ArrayList arrCharts,
            ref bool bHasOps, ref bool expanded, ref string openIds, ref bool creWord, ref string startRules,
            int r2 = -1, int c2 = -1, List<string> rules = null, bool ruleBatch = false)
        {
            bool bByWorker = true;
            bool autoCal = false, autoRule = false, autoChart = false;
            bool autoFmt = false, autoDataVal = false, autoAutoId = false, autoEnCode = false, autoDecode = false;
            // The "second" mode ignores the mask and runs only rules, without the worker, and
            // later forces expanded to true.
            if (sUseBy == "second")
            {
                bByWorker = false;
                autoCal = false;
                autoRule = true;
            }
            else
            {
                // Each bit enables one step; for example auto 5 sets the 0x1 and 0x4 bits and so
                // turns on formula calculation and chart export only.
                int iAuto = ps.auto;
                autoCal = (iAuto & 0x0001) == 0x0001;
                autoRule = (iAuto & 0x0002) == 0x0002;
                autoChart = (iAuto & 0x0004) == 0x0004;
                autoFmt = (iAuto & 0x0008) == 0x0008;
                autoDataVal = (iAuto & 0x0010) == 0x0010;
                autoAutoId = (iAuto & 0x0020) == 0x0020;
                autoEnCode = (iAuto & 0x0040) == 0x0040;
                autoDecode = (iAuto & 0x0080) == 0x0080;
            }

            int t = ps.t + 1, r = ps.r + 1, c = ps.c + 1; // 工具里的t,r,c都是从0开始的

            if (autoCal)
            {
                // Collects the formulas that depend on this cell into m_hFormulaCells; CalFormulas
                // runs only when NeedCalFormulas reports work to do.
                moCalculator.getNeedCalCellsByParam(t, r, c, m_hAllFormula, ref m_hFormulaCells);
                if (NeedCalFormulas)
                {
                    CalFormulas();
                }
            }

            if (autoAutoId)
            {
                MakeAutoIdByPosition(t, r, c);
            }

            if (autoEnCode)
            {
                EncodeByPosition(t, r, c);
            }
            if (autoDecode)
            {
                DecodeByPosition(t, r, c);
            }

            #region ====  执行操作规则  ,生成结果,且看是否有继续执行的必要 =============
            if (autoRule)
            {
                var RTIDs = "";
                // Finds the field element on sheet t whose row and column range contains the cell;
                // its rules attribute is a comma list of rule ids.
                var aEls = (GetTsNode().SelectSingleNode("t/f[@sh='" + t + "' and @r1<=" + r + " and @r2>=" + r + " and @c1<=" + c + " and @c2>=" + c + "]")) as XmlElement;
                if (aEls != null && aEls.Attributes.GetNamedItem("rules") != null)
                {
                    RTIDs = aEls.GetAttribute("rules");
                }
                if (RTIDs != "")
                {
                    var array = RTIDs.Split(',');   // 规则by表格位置
                    foreach (var ruleId in array)
                    {
                        var rule = thisBook.RulesAll.Find(o => o.Id == ruleId);
                        if (rule != null)
                        {
                            // Only edit-validation, edit-save-validation and automatic rules are
                            // filtered; rules of other types, or ids missing from RulesAll, stay
                            // in RTIDs unchanged.
                            if (rule.Type == Enum_RuleType.编辑验证 || rule.Type == Enum_RuleType.编辑保存验证 || rule.Type == Enum_RuleType.自动操作)
                            {
                                // An interval rule whose start condition holds is recorded in
                                // startRules without duplicates so the caller can start its timer.
                                if (Pubfunc.f_itemExists(((byte)ESEnum_RuleTrigger.时间间隔).ToString(), rule.Op, ",") && ExecStartCond(ruleId))
                                {
                                    Pubfunc.f_appItemToList(ruleId, ref startRules, ",", false);
                                }
                                // A rule stays in RTIDs only when its Op includes the 手动 or the
                                // Web前端发起 trigger.
                                if (!Pubfunc.f_itemExists(((byte)ESEnum_RuleTrigger.手动).ToString(), rule.Op, ","))
                                {
                                    if (!Pubfunc.f_itemExists(((byte)ESEnum_RuleTrigger.Web前端发起).ToString(), rule.Op, ","))
                                    {
                                        Pubfunc.f_removeItemFromList(ruleId, ref RTIDs, ","); // 如果不手动,会在operate中触发其执行并返回执行结果
                                    }
                                }
                            }

                        }
                    }
                }
                // 此处的rules需要保持单次执行的都一样，如果该表格触发了两个规则，则在单次执行不能使用运算的结果，因为第2个运算结果覆写了第一个运行结果！
                if (rules != null)
                {
                    // Merges this cell's rule ids into the caller's list without duplicates, so
                    // rules shared by several cells are kept once.
                    foreach (var one in RTIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!rules.Contains(one))
                        {
                            rules.Add(one);
                        }
                    }
                    // In batch mode nothing runs here and the accumulated list is left for the
                    // caller; otherwise the whole list runs, e.g. rules ["a"] and RTIDs "b" give
                    // rules ["a","b"] and run "a,b".
                    if (ruleBatch)
                    {
                        RTIDs = "";
                    }
                    else
                    {
                        RTIDs = String.Join(",", rules);
                    }
                }
                if (RTIDs != "")
                {
                    int iRFPrePatchR2 = -1;
                    int iRFPrePatchC2 = -1;
                    // The range end passed in by the caller is forwarded to Rule_Apply together
                    // with the trigger cell.
                    iRFPrePatchR2 = r2;
                    iRFPrePatchC2 = c2;

                    Rules rp = new Rules(this, m_conn);
                    var sOpenId = "";
                    var referTables = "";
                    rp.Rule_Apply(sUseBy, new List<string>(RTIDs.Split(',')), null, ref bHasOps, ref expanded, ref sOpenId, ref referTables, bByWorker, t, r, c, iRFPrePatchR2, iRFPrePatchC2, true);
                    // Any referenced tables returned by the rules mark that a document needs
                    // creating.
                    if (!String.IsNullOrEmpty(referTables))
                    {
                        creWord = true;
                    }
                    // Open ids are appended to the caller's list without duplicates.
                    Pubfunc.f_appItemToList(sOpenId, ref openIds, ",", false);
                    if (sUseBy == "second")
                    {
                        expanded = true;
                    }
                }


            }
            #endregion

            #region ===  重新生成图表 =============

            // maxChartCount is the number of chart definitions; when there is no charts element it
            // stays 0 and both chart blocks are skipped.
            var chartsEl = GetTpRoot().GetElementsByTagName("charts").Item(0);
            Dictionary<string, string> dicAppeared = new Dictionary<string, string>();
            int maxChartCount = 0;
            string tmpChartNo = "";
            if (chartsEl != null)
            {
                maxChartCount = chartsEl.ChildNodes.Count;
            }
            // Re-exports every chart that has a type 0 item covering a cell changed by earlier
            // steps; the t value in mhResult is 0-based, so one is added to match the sheet
            // attribute.
            if (this.mhResult != null && this.mhResult.Count > 0 && dicAppeared.Count < maxChartCount)
            {
                foreach (Dictionary<string, Object> oneRst in this.mhResult.Values)
                {
                    int rstSh = Convert.ToInt32(oneRst["t"]) + 1;
                    int rstR = Convert.ToInt32(oneRst["r"]);
                    int rstC = Convert.ToInt32(oneRst["c"]);
                    var Charts = chartsEl.SelectNodes("chart[descendant::item[@type=0 and @sheet=" + rstSh + " and @r1<=" + rstR + " and @r2>=" + rstR + " and @c1<=" + rstC + " and @c2>=" + rstC + "]]");
                    foreach (XmlElement chart in Charts)
                    {
                        tmpChartNo = chart.GetAttribute("no");
                        // dicAppeared holds chart numbers already exported in this call, so a
                        // chart covering several changed cells is exported once.
                        if (!dicAppeared.ContainsKey(tmpChartNo))
                        {
                            dicAppeared.Add(tmpChartNo, tmpChartNo);

                            ESFormat f = new ESFormat(GetTpRoot().SelectSingleNode("WebContent").SelectSingleNode("sts") as XmlElement);
                            EsMsChart.ExportOneChartImage(chart, m_oXlBookData.cells, f, GetTpRoot());
                            // The returned id has the form "chartImg" + sheet + "_" + no, e.g.
                            // "chartImg1_3".
                            arrCharts.Add("chartImg" + chart.GetAttribute("sheet") + "_" + chart.GetAttribute("no"));

                            // Once every chart has been exported there is nothing left, so both
                            // loops stop early.
                            if (dicAppeared.Count >= maxChartCount) break;
                        }
                    }
                    if (dicAppeared.Count >= maxChartCount) break;
                }
            }
            // With the chart bit set, charts covering the trigger cell itself are exported too,
            // skipping those already done above.
            if (autoChart && dicAppeared.Count < maxChartCount)
            {
                var Charts = chartsEl.SelectNodes("chart[descendant::item[@type=0 and @sheet=" + t + " and @r1<=" + r + " and @r2>=" + r + " and @c1<=" + c + " and @c2>=" + c + "]]");
                foreach (XmlElement chart in Charts)
                {
                    tmpChartNo = chart.GetAttribute("no");
                    if (!dicAppeared.ContainsKey(tmpChartNo))
                    {
                        dicAppeared.Add(tmpChartNo, tmpChartNo);
                        ESFormat f = new ESFormat(GetTpRoot().SelectSingleNode("WebContent").SelectSingleNode("sts") as XmlElement);
                        EsMsChart.ExportOneChartImage(chart, m_oXlBookData.cells, f, GetTpRoot());
                        arrCharts.Add("chartImg" + chart.GetAttribute("sheet") + "_" + chart.GetAttribute("no"));
                    }
                }
            }

            #endregion

            #region=======  条件格式及数据验证 =============

            // Positions are written as "sheet-row-col" with the sheet made 1-based, e.g. t 0, r 4,
            // c 2 in mhResult becomes "1-4-2"; the trigger cell is added only when the format bit
            // is set.
            var conds = m_oWebContentHelper.GetAllFcs(thisBook.kk);
            if (conds != null && conds.Count > 0)
            {
                List<string> paramsDT = new List<string>();
                if (this.mhResult != null && this.mhResult.Count > 0)
                {
                    paramsDT = this.mhResult.Values.Select(one => String.Format("{0}-{1}-{2}", Convert.ToInt32(one["t"]) + 1, one["r"], one["c"])).ToList();
                }
                if (autoFmt)
                {
                    paramsDT.Add(String.Format("{0}-{1}-{2}", t, r, c));
                }
                var fmtConds = m_oWebContentHelper.getFmtConditionByParam(conds, paramsDT);
                if (fmtConds.Count > 0)
                {
                    // Matching conditional formats are applied into mhResult, so they also cover
                    // cells changed by formulas and rules above.
                    moCalculator.appFmtCondition(fmtConds, ref this.mhResult);
                }
            }

            // Runs last so validation sees the values produced by every earlier step.
            if (autoDataVal)
            {
                //对触发导致其它单元格内容改变的单元格或 setValue的单元格设置 数据验证；
                CalDataValidation(ref this.mhResult, t, r, c);
            }
            #endregion

        }

        /// <summary>
        /// Rule ids are appended to the helper's trigger list, so a passed-in helper also reruns
        /// whatever it already held; the range arguments default to -1.
        /// </summary>
        internal object ApplyRules_Wps(string userBy, List<string> rules, List<RuleInputParam> inputs, int sh = -1, int r1 = -1, int c1 = -1, int r2 = -1, int c2 = -1, WpsRules ruleHelper = null)
        {
            if (ruleHelper == null)
            {
                ruleHelper = new WpsRules(this, m_conn);
            }
            ruleHelper.TriggerList.Rules.AddRange(rules);
            ruleHelper.ExecAll(userBy, inputs, sh, r1, c1, r2, c2);
            return ruleHelper.MakeResult();
        }

        /// <summary>
        /// Marks the changed field ids on the helper and then runs everything in "Fill" mode.
        /// </summary>
        internal object FldChange_Wps(List<int> flds, List<RuleInputParam> inputs, int sh = -1, int r1 = -1, int c1 = -1, int r2 = -1, int c2 = -1, WpsRules ruleHelper = null)
        {
            if (ruleHelper == null)
            {
                ruleHelper = new WpsRules(this, m_conn);
            }
            ruleHelper.CalFldChanged(flds);
            ruleHelper.ExecAll("Fill", inputs, sh, r1, c1, r2, c2);
            return ruleHelper.MakeResult();
        }

        /// <summary>
        /// Prepares a save: makes before-save auto ids, writes the sheet data to the local
        /// database, and checks required fields; a failed required check returns early with
        /// valNotNull data.
        /// </summary>
        internal object WpsPreSave(List<RuleInputParam> inputs = null, WpsRules ruleHelper = null, bool tmpSave = false)
        {
            if (ruleHelper == null)
            {
                ruleHelper = new WpsRules(this, m_conn);
            }
            // Reloads m_oFillProp so the before-save id list reflects the current book.
            Case_FillPropFromLocal1();
            object result = null;
            if (!string.IsNullOrWhiteSpace(m_oFillProp.fldIdsHasAutoIdBeforeSave))
            {
                var allFldIds = m_oFillProp.fldIdsHasAutoIdBeforeSave.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => int.Parse(t)).ToList();
                ruleHelper.CreAutoIdBeforeSave(allFldIds);
            }
            // The result is taken right after id creation, before the data is written to the local
            // database.
            result = ruleHelper.MakeResult();

            // xl_2_localDb must succeed before ValidNotNull, which checks the written data.
            if (!this.JsCaseBook.xl_2_localDb())
            {
                EchoErr(this.JsCaseBook);
            }
            var valNotNull = false;
            int fldHasNull = 0;
            ArrayList bmps = new ArrayList();
            if (!ValidNotNull(ref valNotNull, ref fldHasNull, ref bmps))
            {
                EchoErr(moBaseBook);
            }

            // valNotNull false means some required field is empty; the result then carries
            // fldHasNull and bmps, and mail rules are not checked.
            if (!valNotNull)
            {
                result = Util.Mixin(result, new
                {
                    valNotNull = new
                    {
                        fldHasNull = fldHasNull,
                        bmps = bmps
                    },
                });
                return result;
            }

            // Lists the files that save-time mail rules need, added to the result only when there
            // is at least one.
            if (thisBook.MailRulesOnSave != null && thisBook.MailRulesOnSave.Count > 0)
            {
                var ruleIDs = thisBook.MailRulesOnSave.Select(it => it.Id).ToList();
                var files = ruleHelper.GetRuleNeedRcFile(ruleIDs);
                if (files.Count > 0)
                {
                    result = Util.Mixin(result, new
                    {
                        files
                    });
                }
            }
            return result;
        }
        /// <summary>
        /// Returns null for read-only books; otherwise reloads and returns the shared m_oFillProp
        /// instance, not a copy.
        /// </summary>
        internal CESType_FillProp GetFillProp()
        {
            if (thisBook.IsReadOnly)
            {
                return null;
            }
            Case_FillPropFromLocal1();
            return m_oFillProp;
        }

        /// <summary>
        /// Maps each bound field id of fld to one part of the barcode text; given txt is used as
        /// is, otherwise the image at path is decoded and trailing null characters are trimmed.
        /// </summary>
        internal Dictionary<int, string> WpsDecodeBarCode(XlField fld, string path = "", string txt = "")
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            var allText = txt;
            if (String.IsNullOrEmpty(txt))
            {
                try
                {
                    BarcodeHelper helper = new BarcodeHelper();
                    allText = helper.DecodeFile(path);
                    allText = allText.TrimEnd('\0');
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            ESRtField rtFld = m_oESTabs.FindFld(fld.fldId);
            if (!String.IsNullOrEmpty(allText))
            {
                var tp2DRepo = new ESStd2dBarCodeRepo();
                tp2DRepo.Connect(m_conn, "", "");
                var oTp2d = tp2DRepo.GetOne(fld.StdId);
                if (oTp2d == null)
                    EchoErr(tp2DRepo);
                // Parts are split on the template's SplitChars with empty parts removed, so "a||b"
                // split on "|" gives two parts.
                var splitVals = allText.Split(new string[] { oTp2d.SplitChars }, StringSplitOptions.RemoveEmptyEntries);
                int specFlds = rtFld.FldIdBinds.Count;
                var totalFlds = splitVals.Length;
                // Bound fields take parts by position; with three binds and parts "a","b" the
                // third field gets "", and parts beyond the bind count are ignored.
                if (specFlds != 0)
                {
                    for (int i = 0; i < specFlds; i++)
                    {
                        var val = i >= totalFlds ? "" : splitVals[i];
                        // Dictionary.Add throws if two binds share a BindRtfId.
                        result.Add(rtFld.FldIdBinds[i].BindRtfId, val);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Loads print properties only when none are set and printing is allowed; an empty stored
        /// value leaves PrintProp empty.
        /// </summary>
        internal void WpsInitPrintProp()
        {
            if (String.IsNullOrEmpty(thisBook.PrintProp) && thisBook.canPrintCase)
            {
                var repo = new ESSheetPropRepo();
                repo.Connect(m_conn, "", "");
                repo.Init(thisBook.RtId, 0);
                repo.Load(false);
                if (!String.IsNullOrEmpty(repo.Prop()))
                {
                    thisBook.PrintProp = repo.Prop();
                }
            }
        }
        /// <summary>
        /// Can only narrow printing: when canPrintCase is false nothing is checked, and when true
        /// the workflow task decides.
        /// </summary>
        private void WpsInitPrtAcl()
        {
            if (thisBook.canPrintCase)
            {
                cWorkflowRepo repo = new cWorkflowRepo();
                repo.Connect(m_conn, "", "");
                // With a work item the current task by wftId decides, using the read-only flag
                // when the book is read-only.
                if (!String.IsNullOrWhiteSpace(thisBook.WiId))
                {
                    var cwt2 = repo.GetOneTask(thisBook.wftId, false);
                    if (repo.ErrNumber != (int)CESEnum_WorkFlowNo.NoError)
                        EchoErr(repo);
                    if (thisBook.IsReadOnly)
                    {
                        thisBook.canPrintCase = cwt2.PrtReadEnabled;
                    }
                    else
                    {
                        thisBook.canPrintCase = cwt2.PrtEnabled;
                    }
                }
                else
                {
                    repo.Connect(m_conn, "", "");
                    var cwt2 = repo.GetLastCompleteTask(thisBook.RcId); // 由case_rc方式进来的都是查看办件
                    if (repo.ErrNumber != (int)CESEnum_WorkFlowNo.NoError)
                        EchoErr(repo);
                    // When no completed task is found, canPrintCase keeps its current value.
                    if (cwt2 != null) thisBook.canPrintCase = cwt2.PrtReadEnabled;
                }
            }
        }
        /// <summary>
        /// Builds the template root tp with the stored cell settings first and the generated table
        /// settings second, then rewrites it for each expanded large-capacity table; prtXml is
        /// passed on to the expansion and may be changed there.
        /// </summary>
        internal System.Xml.XmlElement WpsMakeTpRoot(ref string prtXml)
        {
            cTmp oTmp = new cTmp();
            var tmpRepo = new cTmpRepo();
            tmpRepo.Connect(m_conn, "", "");
            var scXml = tmpRepo.GetCss(thisBook.RtId);
            // An empty result and the value "a" each record a distinct error.
            if (String.IsNullOrEmpty(scXml))
            {
                m_err.SetError(-1, mRm.GetString("R84216"), "", CESEnum_ErrType.逻辑错);
            }
            if (scXml == "a")
            {
                m_err.SetError(-1, mRm.GetString("R84217"), "", CESEnum_ErrType.逻辑错);
            }
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(scXml);
            }
            catch (Exception e) // 对xml加载可能发生的异常进行特别处理
            {
                m_err.SetError(-1, mRm.GetString("R84218") + e.Message, "", CESEnum_ErrType.逻辑错);
            }
            var root = xmlDoc.DocumentElement;
            // newRoot wraps the loaded settings element so table settings can be added beside it.
            var newRoot = xmlDoc.CreateElement("tp");
            newRoot.AppendChild(root); // 加上一个 ts 表格设置项
            string tsStyle = "";

            {
                var strProp = case_FillPropFromLocal_(thisBook.RtId, thisBook.wftId, ref tsStyle);
                ESRtTableRepo tableRepo = new ESRtTableRepo();
                tableRepo.ConnectLocal(Util.localDbKey(m_conn), "");
                var sTableXml = tableRepo.GenerateXML(m_oESTabs, true, thisBook.wftId, strProp, thisBook.RtId, tsStyle);
                // Parsed into the same document, which lets its root be appended under newRoot
                // without importing it.
                xmlDoc.LoadXml(sTableXml);
                var newRoot2 = xmlDoc.DocumentElement;
                newRoot.AppendChild(newRoot2);
            }
            // The expansions below work on this XML string and each one builds on the previous, so
            // the string is reparsed after every change.
            String sXml = newRoot.OuterXml;
            foreach (XlTable xlTable in xlTables.Tables)
            {
                if (xlTable.Style == CESEnum_TabStyle.横向大容量 || xlTable.Style == CESEnum_TabStyle.纵向大容量)
                {
                    // Difference between current and initial record counts, e.g. 5 records now and
                    // 3 initially gives 2; a table with no difference is left alone.
                    int expanded = xlTable.RecNum - xlTable.RecNum0; // 核查表字段排序错乱问题
                    if (expanded != 0)
                    {
                        // Read from the latest newRoot, so a table expanded earlier is already
                        // reflected.
                        XmlElement tsEle1 = (XmlElement)newRoot.SelectSingleNode("./ts");
                        var tsXx = tsEle1.SelectSingleNode("t[@i='" + xlTable.TabId + "']");
                        int sh = Util.GetAttributeInt(tsXx, "sh", 0);
                        int n = Util.GetAttributeInt(tsXx, "i", 0); // 数据行的第一个字段所在的行列
                        string relDirect = xlTable.Style == CESEnum_TabStyle.横向大容量 ? "r" : "c"; // sVal 为例：横向大容量 -  把缩掉的行都加上

                        int frm;
                        // Header-type tables take the end from the table element itself; others
                        // take it from the first field whose hm is 0.
                        if (Util.GetAttribute(tsXx, "s") == "1" || Util.GetAttribute(tsXx, "s") == "1")
                        { //表头型，虽然存在但未实例化，主要用于界面呈现及操作，业务内容有限
                            frm = Util.GetAttributeInt(tsXx, relDirect + "2", 0);
                        }
                        else
                        {
                            frm = Util.GetAttributeInt(tsXx.SelectSingleNode("f[@hm=0]"), relDirect + "2", 0);
                        }

                        int to;  // 要扩展到的行数或列数，本来就是这么多，则需要加1.因为后面会将 to 减1
                        to = frm - 1;            // 从第i行开始扩展
                        if (to < frm)
                            to++;

                        var newRec = false;
                        string srcFld = "";
                        // Rewrites sXml in place; the XML is then parsed into a fresh document
                        // that becomes the new root.
                        m_oWebContentHelper.ExpandTableForWeb(thisBook.kk, ref sXml, n, ref srcFld, ref prtXml, expanded, relDirect, ref to, to, newRec, "");
                        //生成了新的WcXml，而引擎上的mp还是之前的mp，还得清空原mp生成新的mp给引擎 	
                        XmlDocument tmpDoc = new XmlDocument();
                        tmpDoc.LoadXml(sXml);
                        newRoot = tmpDoc.DocumentElement;
                    }
                }
            }
            return newRoot;
        }
        /// <summary>
        /// Builds preview record XML for sheet sh: one empty t element per table index on that
        /// sheet, trimmed to the sheet and completed with cells outside fields; with the default sh
        /// of -1 only tables whose sh is -1 match.
        /// </summary>
        internal string WpsMakeRcXmlForPreview(XmlElement tpRoot = null, bool topTagIsRc = true, int sh = -1)
        {
            if (tpRoot == null)
            {
                tpRoot = moTpRoot;
            }
            XmlDocument doc = new XmlDocument();
            XmlNodeList allTs = tpRoot.SelectNodes("ts/t[@sh=" + sh + "]");
            XmlElement d = doc.CreateElement("d");
            foreach (XmlNode ele in allTs)
            {
                var tableSh = Util.GetAttributeInt(ele, "sh", 0);
                var ind = Util.GetAttribute(ele, "i");
                // Looks up an existing t element first so a repeated table index is added once.
                XmlNode t = d.SelectSingleNode("t[@i='" + ind + "']");
                if (t == null)
                {
                    t = doc.CreateElement("t");
                    d.AppendChild(t);
                    Util.SetAttribute(t, "i", ind);
                }
            }

            // 只包含当前sheet页的相关数据
            print_cutSheet(ref tpRoot, ref d, sh);

            // Assumes the first child of tpRoot holds a cs element with the cell settings.
            XmlElement cellsNode = (XmlElement)tpRoot.FirstChild.SelectSingleNode("cs");// cellsNode 选出所有不在字段里的单元格

            makeRcXml_getCellNotInFld(cellsNode, sh);

            // The result is wrapped in an rc element unless topTagIsRc is false, in which case the
            // bare d element is returned.
            if (topTagIsRc)
            {
                XmlElement resultNode = doc.CreateElement("rc");
                resultNode.AppendChild(d);
                return resultNode.OuterXml;
            }
            else
            {
                return d.OuterXml;
            }
        }
    }

    /// <summary>
    /// Keeps formulas by key plus maps, an index from each referenced cell position "sheet-row-col"
    /// to the keys of the formulas that read it, filled as formulas are added.
    /// </summary>
    public class ESWebAllFormula : Dictionary<string, ESWebFormula>
    {
        private Dictionary<string, List<string>> maps = new Dictionary<string, List<string>>();
        public ESWebAllFormula() { }
        /// <summary>
        /// Hides the base Add, so only calls through an ESWebAllFormula reference update maps;
        /// adding through a Dictionary reference skips the index.
        /// </summary>
        public new void Add(string key, ESWebFormula value)
        {
            base.Add(key, value);
            AddMapItem(key, value);
        }

        private void AddMapItem(string key, ESWebFormula it)
        {
            // Formulas without parameters read no cells and add no entries.
            if (it.HasPa)
            {
                foreach (ESWebFormulaPa pas in it.pas)
                {
                    // Each parameter range is walked inclusively, e.g. sheet 1, rows 2 to 3,
                    // column 4 adds keys at "1-2-4" and "1-3-4".
                    for (var r = pas.r1_pc; r <= pas.r2_pc; r++)
                    {
                        for (var c = pas.c1_pc; c <= pas.c2_pc; c++)
                        {
                            string pos = String.Format("{0}-{1}-{2}", pas.sh, r, c);
                            // A key is stored at most once per position even when several ranges
                            // of one formula overlap.
                            if (!maps.ContainsKey(pos))
                                maps.Add(pos, new List<string> { key });
                            else if (!maps[pos].Contains(key))
                                maps[pos].Add(key);
                        }
                    }
                }
            }
        }

        public ESWebAllFormula(Dictionary<string, ESWebFormula> dic)
        {
            foreach (string key in dic.Keys)
            {
                ESWebFormula it = dic[key];
                // Add already indexes this formula; the Contains checks below keep each key at
                // most once per position, so the second walk adds no duplicates.
                Add(key, it);
                if (it.HasPa)
                {
                    foreach (ESWebFormulaPa pas in it.pas)
                    {
                        for (var r = pas.r1_pc; r <= pas.r2_pc; r++)
                        {
                            for (var c = pas.c1_pc; c <= pas.c2_pc; c++)
                            {
                                string pos = String.Format("{0}-{1}-{2}", pas.sh, r, c);
                                if (!maps.ContainsKey(pos))
                                    maps.Add(pos, new List<string> { key });
                                else if (!maps[pos].Contains(key))
                                    maps[pos].Add(key);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the formulas whose parameters read the given cell, in insertion order of maps,
        /// or an empty list.
        /// </summary>
        internal List<ESWebFormula> GetFsByParam(int sh, int r, int c)
        {
            List<ESWebFormula> re = new List<ESWebFormula>();
            if (Count == 0) return re;
            string pos = String.Format("{0}-{1}-{2}", sh, r, c);
            if (maps.ContainsKey(pos))
            {
                foreach (string fc in maps[pos])
                {
                    re.Add(this[fc]);
                }
            }
            return re;
        }

        /// <summary>
        /// Unlike GetFsByParam, checks the formula keys themselves, returning the positions in the
        /// inclusive range that appear as keys of this dictionary.
        /// </summary>
        internal List<string> GetFsByRng(int sh, int r1, int c1, int r2, int c2)
        {
            List<string> re = new List<string>();
            if (Count == 0) return re;
            for (var r = r1; r <= r2; r++)
            {
                for (var c = c1; c <= c2; c++)
                {
                    string pos = String.Format("{0}-{1}-{2}", sh, r, c);
                    if (ContainsKey(pos))
                    {
                        re.Add(pos);
                    }
                }
            }
            return re;
        }
    }

}
