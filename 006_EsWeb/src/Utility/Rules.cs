using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using EsWeb.Models;
using EsWeb.Utility.ESWebCore;

namespace EsWeb.Utility
{
    /// <summary>A value the user gives to a rule's input variable (ApplyRules, WpsRules).</summary>
    public class RuleInputParam
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Runs the template's rules on an open web form.
    /// The form's cells go to the case's local store first
    /// (XlCaseBook.xl_2_localDb), the rules run there through the rule agent of the business layer
    /// (cRuleAgent: the rule's condition, then its query and fill, as cESM runs the rules before
    /// save), and the form then shows the filled tables again.
    /// </summary>
    public class Rules : ESBaseObj
    {
        protected WebBookRepo m_oBook;
        protected CESTypeConnState m_conn;

        /// <summary>What a field change sets off: rules, bar codes and automatic numbers (table.field names).</summary>
        public Triggers TriggerList = new Triggers();

        public override CLDBCommon.DBMSTypes DBMSType2 { get; set; }

        public Rules(WebBookRepo book, CESTypeConnState st)
        {
            m_oBook = book;
            m_conn = st;
        }

        protected cRuleAgent NewAgent()
        {
            cRuleAgent agent = new cRuleAgent();
            agent.Connect(m_conn, "", Util.localDbKey(m_conn));
            agent.InitForApp(m_oBook.thisBook.RtId, m_conn.loginInfo.userId, m_oBook.thisBook.RcId, m_oBook.thisBook.kk, m_oBook.thisBook.wftName);
            return agent;
        }

        /// <summary>
        /// Applies the rules (ids) to the form, with the user's input values (a List of RuleInputParam)
        /// when given. hasOps is set when a rule filled anything, expanded when a table grew; openIds
        /// and referTables keep what they were given. False, with the error, when a rule fails.
        /// </summary>
        public bool Rule_Apply(string useBy, List<string> ruleIds, object inputs, ref bool hasOps, ref bool expanded, ref string openIds, ref string referTables,
            bool byWorker, int sh = -1, int r = -1, int c = -1, int r2 = -1, int c2 = -1, bool fromCell = false)
        {
            ClearErr();
            string ids = string.Join(",", (ruleIds ?? new List<string>()).Where(i => !string.IsNullOrWhiteSpace(i)));
            if (ids == "") return true;
            try
            {
                if (!m_oBook.moBaseBook.xl_2_localDb())
                {
                    m_err = m_oBook.moBaseBook.ErrInfo;
                    return false;
                }
                cRuleAgent agent = NewAgent();
                if (inputs is List<RuleInputParam> ins)
                {
                    foreach (RuleInputParam i in ins) agent.AppendInputVar(i.name, i.value);
                }
                agent.AppendRules(ids);
                bool needFill = false, fillNotMatched = false, grew = false;
                string insBatch = "";
                int total = 0;
                while (!agent.IsEmpty)
                {
                    cRuleBase rule = null;
                    agent.Pop(ref rule);
                    if (rule is not cRuleQry q) continue;
                    if (q.ExecConSpec.Length > 0 && !agent.AnswerIsTrue(q.ExecConSpec, m_oBook.thisBook.RtId, m_oBook.thisBook.RcId, m_oBook.thisBook.kk, m_oBook.thisBook.wftName))
                        continue;
                    if (!agent.ApplyQry(false, ref needFill, ref fillNotMatched, ref insBatch, ref grew, ref total))
                    {
                        m_err = agent.ErrInfo;
                        return false;
                    }
                    hasOps = true;
                    expanded |= grew;
                }
                if (hasOps)
                {
                    m_oBook.showDataOnOpenCase_(false, false, false, false);
                }
                return true;
            }
            catch (Exception e)
            {
                m_err.SetError(-1, e.Message, "", CESEnum_ErrType.None);
                return false;
            }
        }

        /// <summary>
        /// Puts the form's values that a query's variables read (repVar) into the local store, those of
        /// table tabId only within rng when limitToRng, so that the query sees the form as it is.
        /// Returns repVar.
        /// </summary>
        public string Rule_GetRepVar(string repVar, int tabId, bool limitToRng, XlRng rng, bool multi = false)
        {
            XlTable t = m_oBook.Tabs?.ItemById(tabId);
            string tabs = t != null && t.Style != CESEnum_TabStyle.TabSheet ? t.LocalName : "";
            if (!m_oBook.moBaseBook.xl_2_localDb(limitToRng ? rng : null, tabs, limitToRng && rng != null))
                m_err = m_oBook.moBaseBook.ErrInfo;
            return repVar;
        }

        /// <summary>
        /// The rules (ids) that the fields (comma-separated ids or local names Fnnn) set off: each field
        /// node of the template (ts/t/f) lists its rules in its rules attribute.
        /// </summary>
        public static void GetRules(ref string ruleIds, string flds, XmlElement ts)
        {
            if (ts == null || string.IsNullOrEmpty(flds)) return;
            HashSet<string> fs = new HashSet<string>(flds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim().TrimStart('F')));
            foreach (XmlElement n in ts.SelectNodes("t/f[@rules!='']"))
            {
                if (!fs.Contains(n.GetAttribute("i"))) continue;
                foreach (string id in n.GetAttribute("rules").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    Pubfunc.f_appItemToList(id, ref ruleIds, ",", false);
            }
        }

        /// <summary>The rules (ids) that the fields set off, into TriggerList.Rules.</summary>
        public void Rule_TriggerRule(List<string> fldIds, XlTable t)
        {
            Rule_TriggerRule(string.Join(",", fldIds), t);
        }

        public void Rule_TriggerRule(string flds, XlTable t)
        {
            string ids = "";
            GetRules(ref ids, flds, m_oBook.moTsNode);
            foreach (string id in ids.Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (!TriggerList.Rules.Contains(id)) TriggerList.Rules.Add(id);
        }

        /// <summary>The ids of the rules to run when the case opens (Op 1, or 0 for a new case).</summary>
        public static void GetOpenDoRule_(ref cRuleQrys rules, CaseBookInfo book, XmlElement ts, out string doRule, string changedFlds)
        {
            doRule = "";
            if (rules == null) return;
            string op = book.IsNew ? "0" : "1";
            foreach (cRuleQry q in rules)
            {
                if (Pubfunc.f_itemExists(op, q.Op, ","))
                    Pubfunc.f_appItemToList(q.RuleId, ref doRule, ",", false);
            }
        }

        /// <summary>The input variables of the rules ({name}, with the rule ids that ask for them).</summary>
        public static List<object> GetInputParaInRules(cRuleQrys rules)
        {
            List<object> ps = new List<object>();
            if (rules == null) return ps;
            cRuleAgent agent = new cRuleAgent();
            foreach (cRuleQry q in rules)
            {
                string names = agent.getInputVar(q.RuleSpec);
                foreach (string n in (names ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    ps.Add(new { name = n, ruleId = q.RuleId });
            }
            return ps;
        }
    }

    /// <summary>
    /// The rules of a form opened in the WPS add-in:
    /// the rules the changed fields set off or the user starts, run together,
    /// and the changed cells for the add-in.
    /// </summary>
    public class WpsRules : Rules
    {
        private bool m_bHasOps, m_bExpanded;

        public WpsRules(WebBookRepo book, CESTypeConnState st) : base(book, st)
        {
        }

        /// <summary>The rules the fields (ids) set off are added to TriggerList.Rules.</summary>
        public void CalFldChanged(List<int> flds)
        {
            Rule_TriggerRule(string.Join(",", flds), null);
        }

        /// <summary>Runs every rule of TriggerList.Rules with the inputs.</summary>
        public void ExecAll(string useBy, List<RuleInputParam> inputs, int sh = -1, int r1 = -1, int c1 = -1, int r2 = -1, int c2 = -1)
        {
            string openIds = "", referTables = "";
            if (!Rule_Apply(useBy, TriggerList.Rules.Distinct().ToList(), inputs, ref m_bHasOps, ref m_bExpanded, ref openIds, ref referTables, false, sh, r1, c1, r2, c2))
            {
                throw new Exception(ErrDescription);
            }
        }

        /// <summary>Automatic numbers of the fields (ids) before save, as the form takes them.</summary>
        public void CreAutoIdBeforeSave(List<int> fldIds)
        {
            m_oBook.ApplyRulesOnAutoIdsBeforeSave();
        }

        /// <summary>The names of the mail rules (ids) that send the case file, so that it is made first.</summary>
        public List<string> GetRuleNeedRcFile(List<string> ruleIds)
        {
            CESType_FilterRule filter = new CESType_FilterRule();
            filter.rtIds = m_oBook.thisBook.RtId;
            filter.Ids = string.Join(",", ruleIds);
            cRuleInsDTs list = m_oBook.GetRulesMail(filter);
            List<string> files = new List<string>();
            if (list == null) return files;
            foreach (cRuleInsDT rule in list)
            {
                if (rule.AttForm) files.Add(rule.RuleName);
            }
            return files;
        }

        /// <summary>The form shows the case's data as the local store holds it.</summary>
        public void FillDataWithLocalDb(string flds, bool callByOpenCase, bool withMark)
        {
            m_oBook.showDataOnOpenCase_(callByOpenCase, false, false, false);
        }

        /// <summary>The changed cells for the add-in (cells), whether rules filled anything and whether a table grew.</summary>
        public object MakeResult()
        {
            return new
            {
                cells = m_oBook.mhResult?.Values.ToList() ?? new List<Dictionary<string, object>>(),
                hasOps = m_bHasOps,
                expand = m_bExpanded,
            };
        }
    }
}
