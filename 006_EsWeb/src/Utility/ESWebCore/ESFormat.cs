using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// The number formats of a web form. Each format is an st entry of the
    /// template's WebContent/sts node, or a row of wc_ifsts for the data-interface formats, as
    /// ModGetWebContent writes them: id, nf (Excel format), nfl (local format), t (1 number, 2 percent,
    /// 3 date or time), flds (the field ids using it), d (decimals), c (thousands separator), m.
    /// </summary>
    public class ESFormat
    {
        private class St
        {
            public string id = "", nf = "", nfl = "", m = "";
            public int t, d, c;
        }

        private readonly Dictionary<string, St> m_hFldSt = new Dictionary<string, St>();

        public ESFormat(XmlElement stsRoot)
        {
            if (stsRoot == null) return;
            foreach (XmlElement node in stsRoot.SelectNodes("st"))
            {
                Add(new St
                {
                    id = node.GetAttribute("id"),
                    nf = node.GetAttribute("nf"),
                    nfl = node.GetAttribute("nfl"),
                    m = node.GetAttribute("m"),
                    t = ToInt(node.GetAttribute("t")),
                    d = ToInt(node.GetAttribute("d")),
                    c = ToInt(node.GetAttribute("c")),
                }, node.GetAttribute("flds"));
            }
        }

        public ESFormat(CLDBCommon.IESRecordset rs)
        {
            if (rs == null) return;
            while (!rs.eof)
            {
                Add(new St
                {
                    id = rs.get_fieldsText("id", ""),
                    nf = rs.get_fieldsText("nf", ""),
                    nfl = rs.get_fieldsText("nfl", ""),
                    m = rs.get_fieldsText("m", ""),
                    t = ToInt(rs.get_fieldsText("t", "0")),
                    d = ToInt(rs.get_fieldsText("d", "0")),
                    c = ToInt(rs.get_fieldsText("c", "0")),
                }, rs.get_fieldsText("flds", ""));
                rs.MoveNext();
            }
        }

        private static int ToInt(string s)
        {
            return int.TryParse(s, out int i) ? i : 0;
        }

        private void Add(St st, string flds)
        {
            foreach (string f in (flds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                m_hFldSt[f.Trim()] = st;
            }
        }

        /// <summary>The field's text of v in its format (txt); v and the third value stay as they are.</summary>
        public void getValByStyle(string fid, ref string v, ref string txt, ref string dyns)
        {
            txt = v;
            if (string.IsNullOrEmpty(v) || fid == null || !m_hFldSt.TryGetValue(fid, out St st)) return;
            switch (st.t)
            {
                case 1:
                    if (double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out double n))
                        txt = n.ToString((st.c > 0 ? "N" : "F") + st.d, CultureInfo.InvariantCulture);
                    break;
                case 2:
                    if (double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out double p))
                        txt = (p * 100).ToString("F" + st.d, CultureInfo.InvariantCulture) + "%";
                    break;
                case 3:
                    DateTime dt;
                    if (double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out double oa))
                        dt = DateTime.FromOADate(oa);
                    else if (!DateTime.TryParse(v, out dt))
                        break;
                    if (!string.IsNullOrEmpty(st.nfl))
                    {
                        try { txt = dt.ToString(st.nfl); } catch (FormatException) { txt = dt.ToString(); }
                    }
                    break;
            }
        }

        /// <summary>The local format of the field (rtfId), empty when it has none.</summary>
        public string getValFormat(string rtfId)
        {
            return rtfId != null && m_hFldSt.TryGetValue(rtfId, out St st) ? st.nfl : "";
        }

        /// <summary>
        /// The Excel number format of the field whose range in the template (ts/t/f: sh, r1..r2,
        /// c1..c2) holds the cell; "General" when it has none.
        /// </summary>
        public string getCellNumberFormat(XmlElement tpRoot, int sheetIdx, int r, int c, ref string numberFormatLocal)
        {
            numberFormatLocal = "";
            XmlElement f = tpRoot?.SelectSingleNode("ts/t/f[@sh='" + sheetIdx + "' and @r1<=" + r + " and @r2>=" + r + " and @c1<=" + c + " and @c2>=" + c + "]") as XmlElement;
            if (f != null && m_hFldSt.TryGetValue(f.GetAttribute("i"), out St st))
            {
                numberFormatLocal = st.nfl;
                return st.nf;
            }
            return "General";
        }

        /// <summary>True when the field's format carries items (m) that add sheets by themselves.</summary>
        public bool HasAutos(string fldId)
        {
            return fldId != null && m_hFldSt.TryGetValue(fldId, out St st) && !string.IsNullOrEmpty(st.m);
        }
    }
}
