using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using EsWeb.Models;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// The web form's formula engine. A
    /// formula (wc_fm) is an expression whose references are its parameters (wc_fm_pa: the cell range
    /// sh, r1..r2, c1..c2 and the text txt that stands for it in the expression). The references are
    /// replaced by the cells' values and the expression is worked out by the formula engine of
    /// ESCal3 (Calculator). Cells are 1-based: cells[sheet-1][row-1][col-1].
    /// </summary>
    public class ESCalculator
    {
        private XmlElement m_oTpRoot;
        private List<List<List<cell>>> m_oCells;
        private ESFormat m_oFormat;
        private ESFormat m_oIfFormat;
        private List<sheet> m_oSheets;
        private ESWebAllFormula m_hAllFormula;
        private XlTables m_oTabs;
        /// <summary>True for tmp, mTemp and anonymous logins.</summary>
        private bool m_bLimitedLogin;

        public IPushResult m_oPushResult;

        public ESCalculator(ref XmlElement tpRoot, ref List<List<List<cell>>> cells, ref ESFormat format, ref ESFormat ifFormat,
            List<sheet> sheets, IPushResult pushResult, ESWebAllFormula allFormula, bool limitedLogin)
        {
            m_oTpRoot = tpRoot;
            m_oCells = cells;
            m_oFormat = format;
            m_oIfFormat = ifFormat;
            m_oSheets = sheets;
            m_oPushResult = pushResult ?? new EsWebPushResult();
            m_hAllFormula = allFormula ?? new ESWebAllFormula();
            m_bLimitedLogin = limitedLogin;
        }

        /// <summary>Zeros are not shown when every sheet says so (sheet.zero 0).</summary>
        public bool DontDisplayZeros
        {
            get { return m_oSheets != null && m_oSheets.Count > 0 && m_oSheets.TrueForAll(s => s.zero == 0); }
        }

        /// <summary>Sheet 1, row 9, column 2 gives "1-9-2", the key of wc_fm and of the result entries.</summary>
        public static string joinId(int sh, int r, int c)
        {
            return sh.ToString() + "-" + r.ToString() + "-" + c.ToString();
        }

        public void SetXlTables(XlTables tabs)
        {
            m_oTabs = tabs;
        }

        public bool cellHasFormula(int sheetId, int r, int c)
        {
            return m_hAllFormula.ContainsKey(joinId(sheetId, r, c));
        }

        /// <summary>Adds to cells every formula that reads the cell, and the formulas that read those, once each.</summary>
        public void getNeedCalCellsByParam(int sh, int r, int c, ESWebAllFormula allFormula, ref Dictionary<string, ESWebFormula> cells)
        {
            Stack<ESWebFormula> todo = new Stack<ESWebFormula>(allFormula.GetFsByParam(sh, r, c));
            while (todo.Count > 0)
            {
                ESWebFormula f = todo.Pop();
                string key = joinId(f.sh, f.r, f.c);
                if (cells.ContainsKey(key)) continue;
                cells.Add(key, f);
                foreach (ESWebFormula d in allFormula.GetFsByParam(f.sh, f.r, f.c)) todo.Push(d);
            }
        }

        /// <summary>The same for every cell of the fields (comma-separated field ids).</summary>
        public void getNeedCalCellsByFlds(string fldIds, ESWebAllFormula allFormula, ref Dictionary<string, ESWebFormula> cells)
        {
            if (m_oTabs == null || string.IsNullOrEmpty(fldIds)) return;
            foreach (string id in fldIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                XlField f = int.TryParse(id, out int fid) ? m_oTabs.GetFld(fid) : m_oTabs.GetFld(id);
                if (f == null) continue;
                XlRng rng = f.Rng;
                for (int r = rng.r1; r <= rng.r2; r++)
                    for (int c = rng.c1; c <= rng.c2; c++)
                        getNeedCalCellsByParam(f.sheetId, r, c, allFormula, ref cells);
            }
        }

        /// <summary>
        /// Works out the formulas, those with fewer levels of dependence (deep) first, writes each value
        /// into its cell and pushes it into result.
        /// </summary>
        public void doCalculate(Dictionary<string, ESWebFormula> cells, ref Dictionary<string, Dictionary<string, object>> result)
        {
            foreach (ESWebFormula f in OrderByDependence(cells.Values.ToList()))
            {
                string v = Evaluate(f);
                cell oCell = GetCell(f.sh, f.r, f.c);
                string txt = v;
                if (oCell != null)
                {
                    if (!string.IsNullOrEmpty(oCell.fid)) m_oFormat?.getValByStyle(oCell.fid, ref v, ref txt, ref oCell.dyns);
                    if (DontDisplayZeros && v == "0") txt = "";
                    oCell.v = v;
                    oCell.txt = txt;
                }
                int fid = oCell != null && int.TryParse(oCell.fid, out int i) ? i : 0;
                m_oPushResult.PushV(ref result, f.sh - 1, f.r, f.c, v, txt, fid);
            }
        }

        /// <summary>Formulas reading another formula of the list come after it (deep, then the order found).</summary>
        private static List<ESWebFormula> OrderByDependence(List<ESWebFormula> fs)
        {
            Dictionary<string, ESWebFormula> byKey = fs.GroupBy(f => joinId(f.sh, f.r, f.c)).ToDictionary(g => g.Key, g => g.First());
            List<ESWebFormula> ordered = new List<ESWebFormula>();
            HashSet<string> done = new HashSet<string>(), busy = new HashSet<string>();
            void Visit(ESWebFormula f)
            {
                string key = joinId(f.sh, f.r, f.c);
                if (done.Contains(key) || !busy.Add(key)) return;
                foreach (ESWebFormulaPa pa in f.pas)
                    for (int r = pa.r1_pc; r <= pa.r2_pc; r++)
                        for (int c = pa.c1_pc; c <= pa.c2_pc; c++)
                            if (byKey.TryGetValue(joinId(pa.sh, r, c), out ESWebFormula d)) Visit(d);
                busy.Remove(key);
                done.Add(key);
                ordered.Add(f);
            }
            foreach (ESWebFormula f in fs.OrderBy(f => f.deep)) Visit(f);
            return ordered;
        }

        private cell GetCell(int sh, int r, int c)
        {
            if (m_oCells == null || sh < 1 || r < 1 || c < 1 || sh > m_oCells.Count) return null;
            var rows = m_oCells[sh - 1];
            if (rows == null || r > rows.Count || rows[r - 1] == null || c > rows[r - 1].Count) return null;
            return rows[r - 1][c - 1];
        }

        private string CellText(int sh, int r, int c)
        {
            return GetCell(sh, r, c)?.v ?? "";
        }

        /// <summary>A value as the expression takes it: a number as it is, anything else quoted.</summary>
        private static string Literal(string v)
        {
            if (string.IsNullOrEmpty(v)) return "0";
            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return v;
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>The expression of the formula with its references replaced by values, longest text first.</summary>
        private string Bind(ESWebFormula f, string self = null)
        {
            string exp = (f.txt ?? "").Trim();
            if (exp.StartsWith("=")) exp = exp.Substring(1);
            foreach (ESWebFormulaPa pa in f.pas.Where(p => !string.IsNullOrEmpty(p.txt)).OrderByDescending(p => p.txt.Length))
            {
                List<string> vals = new List<string>();
                for (int r = pa.r1_pc; r <= pa.r2_pc; r++)
                    for (int c = pa.c1_pc; c <= pa.c2_pc; c++)
                        vals.Add(Literal(CellText(pa.sh, r, c)));
                exp = Regex.Replace(exp, @"(?<![A-Za-z0-9_$])" + Regex.Escape(pa.txt) + @"(?![A-Za-z0-9_])", string.Join(",", vals).Replace("$", "$$"));
            }
            return exp;
        }

        /// <summary>The value of the formula; the engine's error text (#...) when it cannot be worked out.</summary>
        private string Evaluate(ESWebFormula f)
        {
            string exp = Bind(f);
            if (exp == "") return "";
            ESCal3.Calculator cal = new ESCal3.Calculator();
            string v = Convert.ToString(cal.Calculate(exp, 0, false), CultureInfo.InvariantCulture) ?? "";
            if (cal.ErrNumber != 0) return "#VALUE!";
            return v;
        }

        /// <summary>
        /// A formula from its text (=A1+B2) for the cell: each A1-style reference of the same sheet
        /// becomes a parameter. Null when the text is no formula.
        /// </summary>
        public ESWebFormula InsertFormula(string txt, int sh, int r, int c)
        {
            if (string.IsNullOrEmpty(txt) || !txt.StartsWith("=")) return null;
            ESWebFormula f = new ESWebFormula { id = joinId(sh, r, c), t = 0, sh = sh, r = r, c = c, txt = txt };
            int i = 0;
            foreach (Match m in Regex.Matches(txt, @"(?<![A-Za-z0-9_""])\$?([A-Z]{1,3})\$?(\d+)(?::\$?([A-Z]{1,3})\$?(\d+))?(?![A-Za-z0-9_(])"))
            {
                if (f.pas.Any(p => p.txt == m.Value)) continue;
                int c1 = ColNo(m.Groups[1].Value), r1 = int.Parse(m.Groups[2].Value);
                int c2 = m.Groups[3].Success ? ColNo(m.Groups[3].Value) : c1, r2 = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : r1;
                f.pas.Add(new ESWebFormulaPa
                {
                    id = f.id, t = 0, sh = sh, i = ++i, txt = m.Value,
                    r1_pc = r1, c1_pc = c1, r2_pc = r2, c2_pc = c2,
                    r1_pa = r1.ToString(), c1_pa = c1.ToString(), r2_pa = r2.ToString(), c2_pa = c2.ToString(),
                });
            }
            return f;
        }

        private static int ColNo(string letters)
        {
            int n = 0;
            foreach (char ch in letters) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        /// <summary>The value of a validation's or condition's formula, as a number when it is one.</summary>
        private string EvalOrEmpty(ESWebFormula f)
        {
            return f == null ? "" : Evaluate(f);
        }

        /// <summary>Excel's comparison operators (1 between ... 8 less or equal) on numbers, else on texts.</summary>
        private static bool Compare(string v, int op, string a, string b)
        {
            bool num = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double x);
            int Cmp(string y)
            {
                if (num && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return x.CompareTo(d);
                return string.Compare(v, y, StringComparison.Ordinal);
            }
            switch (op)
            {
                case 1: return Cmp(a) >= 0 && Cmp(b) <= 0;
                case 2: return Cmp(a) < 0 || Cmp(b) > 0;
                case 3: return Cmp(a) == 0;
                case 4: return Cmp(a) != 0;
                case 5: return Cmp(a) > 0;
                case 6: return Cmp(a) < 0;
                case 7: return Cmp(a) >= 0;
                case 8: return Cmp(a) <= 0;
                default: return true;
            }
        }

        /// <summary>
        /// Checks the cell of a validation (sheet d.sh, 1-based) with its value, or newVal when given, and
        /// puts the answer under joinId(d.sh - 1, d.r, d.c): dv (valid), em and et (the error message),
        /// re (true when the value could not be checked here, so the client checks it again).
        /// </summary>
        public void calDataValidation(ESWebDv d, ref Dictionary<string, Dictionary<string, object>> arrResult, string newVal)
        {
            arrResult = arrResult ?? new Dictionary<string, Dictionary<string, object>>();
            string v = newVal ?? CellText(d.sh, d.r, d.c);
            bool valid = true, re = false;
            if (!string.IsNullOrEmpty(v))
            {
                string a = EvalOrEmpty(d.fm1), b = EvalOrEmpty(d.fm2);
                if (a.StartsWith("#") || b.StartsWith("#")) re = true;
                else if (d.t == 3) valid = a.Split(',').Select(s => s.Trim().Trim('"')).Contains(v);
                else if (d.t == 6) valid = Compare(v.Length.ToString(), d.op, a, b);
                else if (d.t == 7) valid = a == "True" || a == "1";
                else if (d.t >= 1 && d.t <= 5) valid = Compare(v, d.op, a, b);
            }
            Dictionary<string, object> e = WebBookRepo.PushIn(ref arrResult, d.sh - 1, d.r, d.c);
            e["dv"] = valid;
            e["re"] = re;
            if (!valid)
            {
                e["et"] = d.et;
                e["em"] = d.em;
            }
        }

        /// <summary>Whether the first matching item of the condition holds for its cell; its style (xl) or empty.</summary>
        private string FmtCondStyle(ESWebFmtCond cond)
        {
            string v = CellText(cond.sh, cond.r, cond.c);
            foreach (ESWebFmtCondItem it in cond.fcs.OrderBy(i => i.i))
            {
                bool hit;
                if (it.type == 2)
                {
                    string a = EvalOrEmpty(it.fm1);
                    hit = a == "True" || a == "1";
                }
                else
                {
                    hit = Compare(v, it.op, EvalOrEmpty(it.fm1), EvalOrEmpty(it.fm2));
                }
                if (hit) return it.xl;
            }
            return "";
        }

        /// <summary>The conditional format of a condition's cell into valid (key joinId(sheet - 1, r, c), entry fc).</summary>
        public void calFormatConditions(ESWebFmtCond cond, ref Dictionary<string, Dictionary<string, object>> valid)
        {
            valid = valid ?? new Dictionary<string, Dictionary<string, object>>();
            WebBookRepo.PushIn(ref valid, cond.sh - 1, cond.r, cond.c)["fc"] = FmtCondStyle(cond);
        }

        /// <summary>The conditional formats of the conditions into the result for the client.</summary>
        public void appFmtCondition(Dictionary<string, ESWebFmtCond> conds, ref Dictionary<string, Dictionary<string, object>> result)
        {
            foreach (ESWebFmtCond cond in conds.Values)
            {
                calFormatConditions(cond, ref result);
            }
        }
    }
}
