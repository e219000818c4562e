using System.Collections.Generic;
using EsWeb.Models;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// Collects the cells that a call changed (WebBookRepo.mhResult), keyed by sheet_row_column, for the
    /// reply to the client.
    /// </summary>
    public interface IPushResult
    {
        void PushCell(ref Dictionary<string, Dictionary<string, object>> result, int sh, int r, int c, int bt, int fid, string v, string txt,
            bool createDropdown, string st, string sn, int mia, string src, string auto, bool appendUpdStack = false);

        void PushV(ref Dictionary<string, Dictionary<string, object>> result, int sh, int r, int c, string v, string txt, int fid);
    }

    /// <summary>The web form's push result: one entry per changed cell, the last change of a cell wins.</summary>
    public class EsWebPushResult : IPushResult
    {
        protected static Dictionary<string, object> Entry(ref Dictionary<string, Dictionary<string, object>> result, int sh, int r, int c)
        {
            result = result ?? new Dictionary<string, Dictionary<string, object>>();
            string key = ESCalculator.joinId(sh, r, c);
            if (!result.TryGetValue(key, out var e))
            {
                e = new Dictionary<string, object> { { "t", sh }, { "r", r }, { "c", c } };
                result.Add(key, e);
            }
            return e;
        }

        public virtual void PushCell(ref Dictionary<string, Dictionary<string, object>> result, int sh, int r, int c, int bt, int fid, string v, string txt,
            bool createDropdown, string st, string sn, int mia, string src, string auto, bool appendUpdStack = false)
        {
            var e = Entry(ref result, sh, r, c);
            e["bt"] = bt;
            e["fid"] = fid;
            e["v"] = v;
            e["txt"] = txt;
            if (createDropdown) e["dd"] = 1;
            if (!string.IsNullOrEmpty(st)) e["s"] = st;
            if (!string.IsNullOrEmpty(sn)) e["sn"] = sn;
            if (mia != 0) e["mia"] = mia;
            if (!string.IsNullOrEmpty(src)) e["src"] = src;
            if (!string.IsNullOrEmpty(auto)) e["auto"] = auto;
        }

        public virtual void PushV(ref Dictionary<string, Dictionary<string, object>> result, int sh, int r, int c, string v, string txt, int fid)
        {
            var e = Entry(ref result, sh, r, c);
            e["fid"] = fid;
            e["v"] = v;
            e["txt"] = txt;
        }
    }
}

namespace ESWeb10.ESWeb10
{
    /// <summary>The mobile form's push result: the web one, bound to the form's tables.</summary>
    public class IEsWebPushResult : EsWeb.Utility.ESWebCore.EsWebPushResult
    {
        private ESMbTables20 m_oMbTables;
        private EsWeb.Utility.ESWebCore.XlTables m_oXlTables;

        public void Init(ESMbTables20 mbTables, EsWeb.Utility.ESWebCore.XlTables xlTables)
        {
            m_oMbTables = mbTables;
            m_oXlTables = xlTables;
        }
    }
}
