// A stand-in for the native rule-expression engine behind 013's CESRule.cs (the missing
// CESRulePINVOKE), written from its callers (005 cRule*, cExpressionWrapper, StdMgrAssist,
// ESAttchFieldRepo; 006 ModuleController). It parses the rule language (fields "table.field",
// numbers, "text", #dates#, system variables, functions, + - * / &, comparisons, IN, LIKE,
// IS NULL, NOT/AND/OR, and the words and functions as the program writes them), checks it (Verify), writes it as XML with one element per symbol (its
// ESRuleSymbolType number in @symbol, its source in @text), turns that XML into SQL for a DBMS
// (GetSpec, Compose), and renames tables and fields in expressions. A name of a field of the form
// that SetRt names (its table and field, read through the Connect session from ES_v_Rtfs) is the
// form's own field (kSysvarCaseSymbol, as cRuleBase reads it): unless it is of a table SetDts names,
// "Table.Field" or "<form>.Table.Field". Strings cross as HGlobal wide-char buffers, which
// CDBCommonPINVOKE.FreeWCharBuffer frees.
namespace ClESRule;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using CLDBCommon;

internal static class CDBCommonPINVOKE
{
    public static void FreeWCharBuffer(IntPtr p) { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }
}

internal static class CESRulePINVOKE
{
    static RuleEngine E(HandleRef h) => (RuleEngine)GCHandle.FromIntPtr(h.Handle).Target;
    static IntPtr S(string s) => Marshal.StringToHGlobalUni(s ?? "");
    static void Put(ref IntPtr p, string s) { Marshal.FreeHGlobal(p); p = S(s); }
    static string Get(IntPtr p) => p == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p);

    public static IntPtr new_CESExpresstion() => GCHandle.ToIntPtr(GCHandle.Alloc(new RuleEngine()));
    public static void delete_CESExpresstion(HandleRef h) => GCHandle.FromIntPtr(h.Handle).Free();
    public static int CESExpresstion_errNumber(HandleRef h) => E(h).ErrNo;
    public static IntPtr CESExpresstion_errDescription(HandleRef h) => S(E(h).ErrDesc);
    public static void CESExpresstion_setLanguage(HandleRef h, string lang) => E(h).Lang = lang;
    public static bool CESExpresstion_Verify(HandleRef h, int type, string expr, ref IntPtr parsedXml)
    {
        string xml = "";
        bool ok = E(h).Verify(type, expr, ref xml);
        Put(ref parsedXml, xml);
        return ok;
    }
    public static bool CESExpresstion_GetSpec__SWIG_0(HandleRef h, string parsedXml, int dbms, ref IntPtr finalXml, ref IntPtr target, ref IntPtr having, bool getHaving)
    {
        string f = "", t = "", hv = "";
        bool ok = E(h).GetSpec(parsedXml, (DBMSTypes)dbms, ref f, ref t, ref hv, getHaving);
        Put(ref finalXml, f); Put(ref target, t); Put(ref having, hv);
        return ok;
    }
    public static bool CESExpresstion_GetSpec__SWIG_1(HandleRef h, string parsedXml, int dbms, ref IntPtr finalXml, ref IntPtr target, ref IntPtr having)
        => CESExpresstion_GetSpec__SWIG_0(h, parsedXml, dbms, ref finalXml, ref target, ref having, false);
    public static void CESExpresstion_Connect(HandleRef h, string ip, int port, string proxyInfo, string db, string token, int dbms, int driver, bool isLocal, bool isWeb, string sesId)
    {
        var e = E(h);
        e.Dbms = (DBMSTypes)dbms; e.ConnDbms = (DBMSTypes)dbms;
        e.Conn = () => cDBAccessorCreator.instance().CreateAccessor(ip, port, null, db, token, (DBMSTypes)dbms, (EnumDriverType)driver, isLocal, isWeb, sesId);
        e.Form = null;
    }
    public static IntPtr CESExpresstion_GetDict_operators(HandleRef h)
        => S("<operators>" + string.Concat(RuleEngine.Operators.Select(o => $"<op text=\"{Esc(o)}\"/>")) + "</operators>");
    public static IntPtr CESExpresstion_GetDict_funcs(HandleRef h)
        => S("<funcs>" + string.Concat(RuleEngine.Funcs.Select(f => $"<func name=\"{f}\" ifgrpby=\"{(RuleEngine.GroupFuncs.Contains(f) ? 1 : 0)}\"/>")) + "</funcs>");
    public static IntPtr CESExpresstion_GetDict_sysVar(HandleRef h)
        => S("<sysvars>" + string.Concat(RuleEngine.SysVars.Select(v => $"<v name=\"{v.Key}\" symbol=\"{(int)v.Value.Sym}\" spec=\"{Esc(v.Value.Spec)}\"/>")) + "</sysvars>");
    public static IntPtr CESExpresstion_GetSysTabName(HandleRef h, int symbol, string name) => S(name);
    public static bool CESExpresstion_SetRt(HandleRef h, string rtId) { E(h).RtId = rtId; E(h).Form = null; return true; }
    public static bool CESExpresstion_SetDts(HandleRef h, string dts) { E(h).Dts = dts; return true; }
    public static int CESExpresstion_ReplaceDtOrDfNames(HandleRef h, string tabs, string flds) { E(h).SetNames(tabs, flds); return 0; }
    public static IntPtr CESExpresstion_ChangeExpWithNewDtDfNames(HandleRef h, string tabs, string flds, string expr) => S(E(h).Rename(tabs, flds, expr));
    public static bool CESExpresstion_SetCAXDD(HandleRef h, int docType, string ddXml) { E(h).CaxDD = ddXml; return true; }
    public static int CESExpresstion_Compose__SWIG_0(HandleRef h, string finalXml, ref IntPtr target)
    {
        string t = "", hv = "";
        int r = E(h).Compose(finalXml, ref t, ref hv, false);
        Put(ref target, t);
        return r;
    }
    public static int CESExpresstion_Compose__SWIG_1(HandleRef h, string finalXml, ref IntPtr where, ref IntPtr having)
    {
        string w = "", hv = "";
        int r = E(h).Compose(finalXml, ref w, ref hv, true);
        Put(ref where, w); Put(ref having, hv);
        return r;
    }
    public static void CESExpresstion_AddIsNull(HandleRef h, int type, ref IntPtr text) => Put(ref text, E(h).AddIsNull(type, Get(text)));
    public static void CESExpresstion_RemoveDt(HandleRef h, ref IntPtr expr, string dtNames, int type) => Put(ref expr, E(h).RemoveDt(Get(expr), dtNames));
    public static bool CESExpresstion_IsDtsInExp(HandleRef h, string dtNames, string expr) => E(h).IsDtsInExp(dtNames, expr);
    public static void CESExpresstion_set_formDataIn(HandleRef h, int v) => E(h).FormDataIn = v;
    public static int CESExpresstion_get_formDataIn(HandleRef h) => E(h).FormDataIn;
    public static void CESExpresstion_set_useIsNull(HandleRef h, bool v) => E(h).UseIsNull = v;
    public static bool CESExpresstion_get_useIsNull(HandleRef h) => E(h).UseIsNull;
    public static void CESExpresstion_set_rtId(HandleRef h, string v) { E(h).RtId = v; E(h).Form = null; }
    public static IntPtr CESExpresstion_get_rtId(HandleRef h) => S(E(h).RtId);
    public static bool CESExpresstion_get_thiscaseVarOn1RcId(HandleRef h) => E(h).ThisCaseOn1RcId;
    public static void CESExpresstion_set_thiscaseVarOn1RcId(HandleRef h, bool v) => E(h).ThisCaseOn1RcId = v;

    public static IntPtr kSysVarUserName_get() => S("user_name");
    public static IntPtr kSysVarUserLogin_get() => S("login_name");
    public static IntPtr kSysVarUserDisp_get() => S("display_name");
    public static IntPtr kSysVarUserDept_get() => S("depart_name");
    public static IntPtr kSysVarUserWorkDept_get() => S("depart_for_work");
    public static IntPtr kSysVarUserDeptId_get() => S("depart_id");
    public static IntPtr kSysVarUserOrg_get() => S("org_name");
    public static IntPtr kSysVarCurrentDate_get() => S("current_date");
    public static IntPtr kSysVarCurrentDateTime_get() => S("current_datetime");
    public static IntPtr kSysVarCurrentTask_get() => S("current_task");
    public static IntPtr kSysVarCurrentRcId_get() => S("current_rcid");
    public static IntPtr kSysVarUserDeptFullName_get() => S("depart_for_work_path");
    public static IntPtr kSysVarUserOrgFullName_get() => S("org_for_work_path");
    public static IntPtr kSysVarUserMobilePhone_get() => S("mobile_phone");
    public static IntPtr kSysVarUserAgentName_get() => S("user_agent");
    public static IntPtr kSysVarWebApi_get() => S("web_api");

    static string Esc(string s) => System.Security.SecurityElement.Escape(s);
}

/// <summary>One engine object: settings, the last error, and the parse/compose work.</summary>
internal class RuleEngine
{
    public int ErrNo; public string ErrDesc = "";
    public string Lang = "", RtId = "", Dts = "", CaxDD = "";
    public int FormDataIn; public bool UseIsNull, ThisCaseOn1RcId;
    public DBMSTypes Dbms = DBMSTypes.esDsSqlServer;
    /// <summary>The database Connect names, whose brackets a data field's table takes; none before Connect.</summary>
    public DBMSTypes? ConnDbms;
    public Func<IDBAccessor> Conn;
    /// <summary>The fields of the form RtId names, by "Table.Field"; read once when first needed.</summary>
    public Dictionary<string, FormFld> Form;
    public record FormFld(int RttId, int RtfId, string Dt, string Fld, int BaseType, bool Created);
    Dictionary<string, string> m_tabs = new(StringComparer.OrdinalIgnoreCase), m_flds = new(StringComparer.OrdinalIgnoreCase);

    public static readonly string[] Operators = { "+", "-", "*", "/", "&", "=", "<>", ">", ">=", "<", "<=", "and", "or", "not", "in", "like", "is null" };
    public static readonly HashSet<string> GroupFuncs = new(StringComparer.OrdinalIgnoreCase) { "SUM", "COUNT", "AVG", "MAX", "MIN", "合计", "平均", "最大值", "最小值", "计数" };
    /// <summary>The rule language's words as the program writes them (ResourceExternal 6304-6309, 6330 and their
    /// defaults), read as the keywords below; "有值" is "is not null", "x 介于 a 并且 b" is BETWEEN.</summary>
    public static readonly Dictionary<string, string> Words = new() { ["并且"] = "and", ["或者"] = "or", ["不满足"] = "not", ["形如"] = "like", ["属于"] = "in", ["介于"] = "between", ["有值"] = "is not null" };
    /// <summary>The functions as the program writes them (MbKpi), each with its SQL for PostgreSQL/openGauss
    /// ({0}, {1}... its arguments) and its result's type; a date part (dd, mm...) stands as its name.</summary>
    public static readonly Dictionary<string, (string Sql, char Type)> Fn = new()
    {
        ["合计"] = ("SUM({0})", 'n'), ["平均"] = ("AVG({0})", 'n'), ["最大值"] = ("MAX({0})", '?'), ["最小值"] = ("MIN({0})", '?'), ["计数"] = ("COUNT({0})", 'n'),
        ["转文字"] = ("TO_CHAR({0},{1})", 's'), ["年份值"] = ("EXTRACT(YEAR FROM {0})", 'n'), ["月份值"] = ("EXTRACT(MONTH FROM {0})", 'n'),
        ["季度值"] = ("EXTRACT(QUARTER FROM {0})", 'n'), ["星期"] = ("EXTRACT(DOW FROM {0})", 'n'), ["日期值"] = ("CAST({0} AS DATE)", 'd'),
        ["日期加减"] = ("({2}+({1})*INTERVAL '1 {0}')", 'd'),
    };
    static readonly Dictionary<string, string> DateParts = new(StringComparer.OrdinalIgnoreCase) { ["yy"] = "year", ["qq"] = "quarter", ["mm"] = "month", ["wk"] = "week", ["dd"] = "day", ["hh"] = "hour", ["mi"] = "minute", ["ss"] = "second" };
    public static readonly string[] Funcs = new[] { "SUM", "COUNT", "AVG", "MAX", "MIN", "LEN", "LEFT", "RIGHT", "MID", "UPPER", "LOWER", "TRIM", "ROUND", "ABS", "YEAR", "MONTH", "DAY", "ISNULL" }.Concat(Fn.Keys).ToArray();
    public static readonly Dictionary<string, (ESRuleSymbolType Sym, string Spec)> SysVars = new(StringComparer.OrdinalIgnoreCase)
    {
        ["user_name"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vUserName}"), ["login_name"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vUserLogin}"),
        ["display_name"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vUserDisp}"), ["depart_name"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vDept}"),
        ["depart_for_work"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vUserWorkDept}"), ["depart_id"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vDeptNo}"),
        ["org_name"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vOrg}"), ["depart_for_work_path"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vDeptFullName}"),
        ["org_for_work_path"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vOrgFullName}"), ["mobile_phone"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vUserMobilePhone}"),
        ["user_agent"] = (ESRuleSymbolType.esRsymReverTypeIns, "{vUserAgentName}"), ["current_date"] = (ESRuleSymbolType.kConstantSymbol, "{vDate}"),
        ["current_datetime"] = (ESRuleSymbolType.kConstantSymbol, "{vNow}"), ["web_api"] = (ESRuleSymbolType.kSysvarSymbol, "{vWebApi}"),
        ["current_task"] = (ESRuleSymbolType.kSysvarCaseSymbol, "{vTask}"), ["current_rcid"] = (ESRuleSymbolType.kSysvarCaseSymbol, "<rcid>"),
        ["系统变量.当前日期"] = (ESRuleSymbolType.kConstantSymbol, "{vDate}"),
    };

    class RuleException : Exception { public RuleException(string m) : base(m) { } }
    record Tok(char K, string T, int P);   // K: n number, s text, d date, w name, o operator, ( ) , e end

    // ---------- tokens ----------
    static List<Tok> Lex(string s)
    {
        var r = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            int p = i;
            if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                r.Add(new Tok('n', s[p..i], p));
            }
            else if (c == '"' || c == '\'')
            {
                var sb = new StringBuilder(); i++;
                while (true)
                {
                    if (i >= s.Length) throw new RuleException($"Unclosed text starting at position {p + 1}.");
                    if (s[i] == c) { if (i + 1 < s.Length && s[i + 1] == c) { sb.Append(c); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                r.Add(new Tok('s', sb.ToString(), p));
            }
            else if (c == '#')
            {
                int e = s.IndexOf('#', i + 1);
                if (e < 0) throw new RuleException($"Unclosed date starting at position {p + 1}.");
                if (!DateTime.TryParse(s[(i + 1)..e], out _)) throw new RuleException($"Not a date: {s[p..(e + 1)]}");
                r.Add(new Tok('d', s[(i + 1)..e], p)); i = e + 1;
            }
            else if (c == '(' || c == ')' || c == ',') { r.Add(new Tok(c, c.ToString(), p)); i++; }
            else if ("<>!=".IndexOf(c) >= 0)
            {
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                string op = two is "<>" or ">=" or "<=" or "!=" ? two : c.ToString();
                if (op == "!") throw new RuleException($"Unknown operator at position {p + 1}.");
                r.Add(new Tok('o', op == "!=" ? "<>" : op, p)); i += op.Length;
            }
            else if ("+-*/&".IndexOf(c) >= 0) { r.Add(new Tok('o', c.ToString(), p)); i++; }
            else if (char.IsLetter(c) || c == '_' || c == '@' || c == '[' || c == '{')
            {
                while (i < s.Length)
                {
                    char d = s[i];
                    if (d == '[') { int e = s.IndexOf(']', i); if (e < 0) throw new RuleException($"Unclosed [ at position {i + 1}."); i = e + 1; }
                    else if (d == '{') { int e = s.IndexOf('}', i); if (e < 0) throw new RuleException($"Unclosed {{ at position {i + 1}."); i = e + 1; }
                    else if (char.IsLetterOrDigit(d) || d == '_' || d == '@' || d == '.') i++;
                    else break;
                }
                r.Add(new Tok('w', s[p..i], p));
            }
            else throw new RuleException($"Unexpected character '{c}' at position {p + 1}.");
        }
        r.Add(new Tok('e', "", s.Length));
        return r;
    }

    // ---------- parser: builds the XML tree ----------
    List<Tok> m_t; int m_i; XmlDocument m_doc;
    Tok Peek => m_t[m_i];
    static string Kw(Tok t) => t.K != 'w' ? null : Words.TryGetValue(t.T, out var k) ? k : t.T.ToLowerInvariant();
    bool IsWord(string w) => Kw(Peek) == w;
    XmlElement Node(string name, ESRuleSymbolType sym, string text, char type, params XmlElement[] kids)
    {
        var e = m_doc.CreateElement(name);
        e.SetAttribute("symbol", ((int)sym).ToString());
        e.SetAttribute("text", text);
        e.SetAttribute("type", type.ToString());
        foreach (var k in kids) e.AppendChild(k);
        return e;
    }
    static char T(XmlElement e) => e.GetAttribute("type")[0];
    static void Want(XmlElement e, string what, params char[] ok)
    {
        if (T(e) != '?' && !ok.Contains(T(e))) throw new RuleException($"{what} expected: {e.GetAttribute("text")}");
    }

    XmlElement Or()
    {
        var l = And();
        while (IsWord("or")) { m_i++; var r = And(); Want(l, "A condition", 'b'); Want(r, "A condition", 'b'); l = Node("op", ESRuleSymbolType.kConditionOperator, "or", 'b', l, r); }
        return l;
    }
    XmlElement And()
    {
        var l = Not();
        while (IsWord("and")) { m_i++; var r = Not(); Want(l, "A condition", 'b'); Want(r, "A condition", 'b'); l = Node("op", ESRuleSymbolType.kConditionOperator, "and", 'b', l, r); }
        return l;
    }
    XmlElement Not()
    {
        if (!IsWord("not")) return Cmp();
        m_i++;
        var x = Not(); Want(x, "A condition", 'b');
        return Node("op", ESRuleSymbolType.kNotOperator, "not", 'b', x);
    }
    XmlElement Cmp()
    {
        var l = Cat();
        if (Peek.K == 'o' && Peek.T is "=" or "<>" or ">" or ">=" or "<" or "<=")
        {
            string op = m_t[m_i++].T;
            return Node("op", ESRuleSymbolType.kComparisonOperator, op, 'b', l, Cat());
        }
        if (IsWord("is"))
        {
            m_i++;
            bool neg = IsWord("not"); if (neg) m_i++;
            if (!IsWord("null")) throw new RuleException($"NULL expected at position {Peek.P + 1}.");
            m_i++;
            return Node("op", ESRuleSymbolType.kIsNullOperator, neg ? "is not null" : "is null", 'b', l);
        }
        if (IsWord("is not null")) { m_i++; return Node("op", ESRuleSymbolType.kIsNullOperator, "is not null", 'b', l); }
        if (IsWord("between"))
        {
            m_i++; var a = Cat();
            if (!IsWord("and")) throw new RuleException($"AND expected at position {Peek.P + 1}.");
            m_i++;
            return Node("op", ESRuleSymbolType.kComparisonOperator, "between", 'b', l, a, Cat());
        }
        bool not = IsWord("not") && m_i + 1 < m_t.Count && Kw(m_t[m_i + 1]) is "in" or "like";
        if (not) m_i++;
        if (IsWord("like")) { m_i++; return Node("op", ESRuleSymbolType.kComparisonOperator, not ? "not like" : "like", 'b', l, Cat()); }
        if (IsWord("in"))
        {
            m_i++;
            var n = Node("op", ESRuleSymbolType.kInOperator, not ? "not in" : "in", 'b', l);
            foreach (var a in Args()) n.AppendChild(a);
            return n;
        }
        return l;
    }
    XmlElement Cat()
    {
        var l = Add();
        while (Peek.K == 'o' && Peek.T == "&") { m_i++; l = Node("op", ESRuleSymbolType.kComposeStrOperator, "&", 's', l, Add()); }
        return l;
    }
    XmlElement Add()
    {
        var l = Mul();
        while (Peek.K == 'o' && Peek.T is "+" or "-")
        {
            string op = m_t[m_i++].T; var r = Mul();
            Want(l, "A number", 'n', 'd'); Want(r, "A number", 'n', 'd');
            l = Node("op", op == "+" ? ESRuleSymbolType.kSumOperator : ESRuleSymbolType.kMinusOperator, op, T(l) == 'd' ? 'd' : 'n', l, r);
        }
        return l;
    }
    XmlElement Mul()
    {
        var l = Unary();
        while (Peek.K == 'o' && Peek.T is "*" or "/")
        {
            string op = m_t[m_i++].T; var r = Unary();
            Want(l, "A number", 'n'); Want(r, "A number", 'n');
            l = Node("op", ESRuleSymbolType.kMulticationOperator, op, 'n', l, r);
        }
        return l;
    }
    XmlElement Unary()
    {
        if (Peek.K == 'o' && Peek.T == "-") { m_i++; var x = Unary(); Want(x, "A number", 'n'); return Node("op", ESRuleSymbolType.kMinusOperator, "-", 'n', x); }
        return Prim();
    }
    List<XmlElement> Args()
    {
        if (Peek.K != '(') throw new RuleException($"( expected at position {Peek.P + 1}.");
        m_i++;
        var r = new List<XmlElement>();
        if (Peek.K == ')') { m_i++; return r; }
        while (true)
        {
            r.Add(Or());
            if (Peek.K == ',') { m_i++; continue; }
            if (Peek.K == ')') { m_i++; return r; }
            throw new RuleException($", or ) expected at position {Peek.P + 1}.");
        }
    }
    XmlElement Prim()
    {
        var t = Peek;
        switch (t.K)
        {
            case 'n': m_i++; return Node("const", ESRuleSymbolType.kConstantSymbol, t.T, 'n');
            case 's': m_i++; return Node("const", ESRuleSymbolType.kConstantSymbol, t.T, 's');
            case 'd': m_i++; return Node("const", ESRuleSymbolType.kConstantSymbol, t.T, 'd');
            case '(':
                m_i++;
                var x = Or();
                if (Peek.K != ')') throw new RuleException($") expected at position {Peek.P + 1}.");
                m_i++;
                x.SetAttribute("paren", "1");
                return x;
            case 'w':
                m_i++;
                if (Peek.K == '(')
                {
                    string f = Fn.ContainsKey(t.T) ? t.T : t.T.ToUpperInvariant();
                    var n = Node("func", ESRuleSymbolType.kFuncSymbol, f, Fn.TryGetValue(f, out var fn) ? fn.Type : f is "COUNT" or "SUM" or "AVG" or "LEN" or "ROUND" or "ABS" or "YEAR" or "MONTH" or "DAY" ? 'n' : '?');
                    if (GroupFuncs.Contains(f)) n.SetAttribute("ifgrpby", "1");
                    foreach (var a in Args()) n.AppendChild(a);
                    return n;
                }
                return Name(t);
        }
        throw new RuleException(t.K == 'e' ? "The expression ends too early." : $"Unexpected '{t.T}' at position {t.P + 1}.");
    }
    XmlElement Name(Tok t)
    {
        string w = t.T, lw = w.ToLowerInvariant();
        if (lw is "true" or "false") return Node("const", ESRuleSymbolType.kConstKeywordSymbol, lw, 'b');
        if (lw == "null") return Node("const", ESRuleSymbolType.kConstKeywordSymbol, "null", '?');
        // The date and time are constants, the user's variables reserved words, by their specs ("{vDate}", "{vUserName}")
        // with their data type, as cRuleBase finds the parameters a rule needs.
        if (SysVars.TryGetValue(w, out var sv))
        {
            var v = Node("sysvar", sv.Sym, sv.Sym is ESRuleSymbolType.kConstantSymbol or ESRuleSymbolType.esRsymReverTypeIns ? sv.Spec : lw, sv.Spec is "{vDate}" or "{vNow}" ? 'd' : 's');
            v.SetAttribute("dataType", T(v) == 'd' ? "3" : "2");
            return v;
        }
        if (DateParts.ContainsKey(w)) return Node("const", ESRuleSymbolType.kConstKeywordSymbol, lw, 'u');
        // An input is its placeholder in the SQL, as cRuleBase (_addParam_input) reads it: its name and type tag ("@@input.item[S]") and data type.
        if (lw.StartsWith("@@input."))
        {
            var i = Node("var", ESRuleSymbolType.kInputSymbol, w, '?');
            i.SetAttribute("content", w);
            i.SetAttribute("dataType", lw.EndsWith("[n]") ? "1" : lw.EndsWith("[d]") ? "3" : "2");
            return i;
        }
        if (lw.StartsWith("@@sms.")) return Node("var", ESRuleSymbolType.kSmsSymbol, w, '?');
        if (w.StartsWith("{") && w.EndsWith("}")) return Node("const", ESRuleSymbolType.kConstantSymbol, w, '?');
        int dot = DotAt(w);
        if (dot <= 0 || dot == w.Length - 1) throw new RuleException($"Unknown name '{w}' at position {t.P + 1}.");
        string full = MapField(w, m_tabs, m_flds);
        var ff = FormField(full);
        if (ff != null)
        {
            var p = full.Split('.');
            var f = Node("form", ESRuleSymbolType.kSysvarCaseSymbol, "{F" + ff.RtfId + "}", ff.BaseType switch { 1 => 'n', 2 or 8 => 's', 3 => 'd', _ => '?' });
            f.SetAttribute("content", (p.Length == 3 ? p[0] : "") + "." + ff.Dt + "." + ff.Fld);
            f.SetAttribute("created", ff.Created ? "1" : "0");
            f.SetAttribute("rttId", ff.RttId.ToString()); f.SetAttribute("rttName", ff.Dt);
            f.SetAttribute("rtfId", ff.RtfId.ToString()); f.SetAttribute("rtfName", ff.Fld);
            f.SetAttribute("dataType", (ff.BaseType is 1 or 2 or 3 or 8 ? ff.BaseType : 2).ToString());
            return f;
        }
        // A data field's text is its SQL: the table in the connected database's brackets, as cRuleBase
        // (getFrom_DTs_) finds a table's fields and cGetData an attached field's table.
        dot = DotAt(full);
        var n = Node("fld", ESRuleSymbolType.kDataFieldSymbol, (ConnDbms == null ? full[..dot] : SqlHelper.AddSquareBrackets(full[..dot], ConnDbms.Value)) + full[dot..], '?');
        n.SetAttribute("dt", full[..dot]);
        n.SetAttribute("df", full[(dot + 1)..]);
        return n;
    }
    /// <summary>The form's own field a name gives: "Table.Field" of a table the rule does not read as data (SetDts), or "&lt;form&gt;.Table.Field".</summary>
    FormFld FormField(string w)
    {
        var p = w.Split('.');
        if (p.Length is < 2 or > 3 || string.IsNullOrEmpty(RtId) || Conn == null) return null;
        if (p.Length == 2 && Names(Dts).Contains(p[0])) return null;
        if (Form == null)
        {
            Form = new(StringComparer.OrdinalIgnoreCase);
            var ps = new cESParams();
            DBHelper.SetCol(ref ps, "RtId", RtId);
            var rs = Conn().ExecQuery("select f.RttId, f.RtfId, f.DtName, f.FldName, f.BaseType, f.IsVirtual, t.State from ES_v_Rtfs f join ES_v_Rtts t on t.RttId = f.RttId where f.RtId = ?", ps);
            for (; rs != null && !rs.eof; rs.MoveNext())
                Form[rs.get_fieldsText("DtName") + "." + rs.get_fieldsText("FldName")] = new FormFld(rs.get_fieldsInt("RttId"), rs.get_fieldsInt("RtfId"), rs.get_fieldsText("DtName"),
                    rs.get_fieldsText("FldName"), rs.get_fieldsInt("BaseType"), rs.get_fieldsInt("State") == 1 && rs.get_fieldsInt("IsVirtual") == 0);
        }
        return Form.TryGetValue(p[^2] + "." + p[^1], out var f) ? f : null;
    }
    /// <summary>The first "." outside brackets: it parts the table from the field.</summary>
    static int DotAt(string w)
    {
        int depth = 0;
        for (int i = 0; i < w.Length; i++)
        {
            if (w[i] == '[') depth++; else if (w[i] == ']') depth--; else if (w[i] == '.' && depth == 0) return i;
        }
        return -1;
    }

    XmlElement Parse(string expr)
    {
        m_doc = new XmlDocument();
        m_t = Lex(expr ?? ""); m_i = 0;
        if (Peek.K == 'e') throw new RuleException("The expression is empty.");
        var root = Or();
        if (Peek.K != 'e') throw new RuleException($"Unexpected '{Peek.T}' at position {Peek.P + 1}.");
        return root;
    }

    bool Fail(Exception ex) { ErrNo = ex is RuleException ? 1 : 2; ErrDesc = ex.Message; return false; }
    void Ok() { ErrNo = 0; ErrDesc = ""; }

    public bool Verify(int type, string expr, ref string parsedXml)
    {
        try
        {
            var x = Parse(expr);
            if (type == (int)ESRuleDataType.esDTypeBool) Want(x, "A condition", 'b');
            if (type == (int)ESRuleDataType.esRuleDTypeNum) Want(x, "A number", 'n');
            var root = m_doc.CreateElement("expr");
            root.SetAttribute("type", type.ToString());
            root.SetAttribute("text", expr);
            root.AppendChild(x);
            m_doc.AppendChild(root);
            parsedXml = m_doc.OuterXml;
            Ok();
            return true;
        }
        catch (Exception ex) { parsedXml = ""; return Fail(ex); }
    }

    // ---------- SQL ----------
    bool PlusJoins => Dbms is DBMSTypes.esDsSqlServer or DBMSTypes.esDsAccess or DBMSTypes.esDsSybase or DBMSTypes.esDsSqlAnywhere;
    string Sql(XmlElement e)
    {
        string t = e.GetAttribute("text");
        var k = e.ChildNodes.OfType<XmlElement>().ToList();
        string s;
        switch (e.Name)
        {
            case "const":
                s = T(e) switch { 'n' => t, 's' => "'" + t.Replace("'", "''") + "'", 'd' => "'" + t + "'", 'b' => t == "true" ? "1" : "0", 'u' => DateParts[t], _ => t == "null" ? "NULL" : t };
                break;
            case "sysvar":
                s = SysVars.TryGetValue(t, out var v) ? v.Spec : t;
                if (T(e) == 'd' && !PlusJoins) s = "CAST(" + s + " AS TIMESTAMP)";   // the rule agent gives the date as its text
                break;
            case "fld": case "var": s = t; break;
            // The form's own field: its column in the form's table when the form's data is in the
            // database (FormDataIn) and the field is created there, else its parameter.
            case "form":
                s = FormDataIn != 0 && e.GetAttribute("created") == "1"
                    ? RulePubFunc.GetTabAlias_(enum_fromTableType.tbThisFormData, RtId, int.Parse(e.GetAttribute("rttId"))) + "." + e.GetAttribute("rtfName") : t;
                break;
            case "func":
                var a = k.Select(Sql).ToList();
                string f = t;
                if (Fn.TryGetValue(t, out var fn)) { s = string.Format(fn.Sql, a.ToArray()); break; }
                if (!PlusJoins) f = t switch { "LEN" => "LENGTH", "MID" => "SUBSTRING", "ISNULL" => "COALESCE", _ => t };
                else if (t == "MID") f = "SUBSTRING";
                s = f + "(" + string.Join(",", a) + ")";
                break;
            case "op":
                var ks = k.Select(c => OperandSql(e, c)).ToList();
                switch (t)
                {
                    case "and": case "or": s = ks[0] + " " + t.ToUpperInvariant() + " " + ks[1]; break;
                    case "not": s = "NOT " + ks[0]; break;
                    case "is null": case "is not null": s = ks[0] + " " + t.ToUpperInvariant(); break;
                    case "in": case "not in": s = ks[0] + " " + t.ToUpperInvariant() + " (" + string.Join(",", ks.Skip(1)) + ")"; break;
                    case "like": case "not like": s = ks[0] + " " + t.ToUpperInvariant() + " " + ks[1]; break;
                    case "between": s = ks[0] + " BETWEEN " + ks[1] + " AND " + ks[2]; break;
                    case "&": s = Dbms == DBMSTypes.esDsMySql ? "CONCAT(" + ks[0] + "," + ks[1] + ")" : ks[0] + (PlusJoins ? "+" : "||") + ks[1]; break;
                    case "-" when ks.Count == 1: s = "-" + ks[0]; break;
                    default: s = ks[0] + t + ks[1]; break;
                }
                break;
            default: throw new RuleException("Unknown node " + e.Name);
        }
        if (e.GetAttribute("paren") == "1") s = "(" + s + ")";
        e.SetAttribute("finalSql", s);
        return s;
    }
    /// <summary>With UseIsNull a field compared to a value reads as that value's empty form when it is NULL.</summary>
    string OperandSql(XmlElement op, XmlElement c)
    {
        string s = Sql(c);
        if (!UseIsNull || c.Name is not ("fld" or "form") || op.GetAttribute("symbol") != ((int)ESRuleSymbolType.kComparisonOperator).ToString()) return s;
        var other = op.ChildNodes.OfType<XmlElement>().FirstOrDefault(o => o != c);
        return other == null ? s : NullOf(s, T(other));
    }
    string NullOf(string s, char type)
    {
        string d = type == 'n' ? "0" : type == 's' ? "''" : null;
        return d == null ? s : (Dbms == DBMSTypes.esDsSqlServer ? "ISNULL(" : "COALESCE(") + s + "," + d + ")";
    }
    static bool HasGroup(XmlElement e) => e.SelectSingleNode("descendant-or-self::*[@ifgrpby='1']") != null;
    static void Conjuncts(XmlElement e, List<XmlElement> r)
    {
        if (e.Name == "op" && e.GetAttribute("text") == "and" && e.GetAttribute("paren") != "1")
            foreach (XmlElement c in e.ChildNodes) Conjuncts(c, r);
        else r.Add(e);
    }
    void Split(XmlElement x, ref string where, ref string having)
    {
        var parts = new List<XmlElement>();
        Conjuncts(x, parts);
        where = string.Join(" AND ", parts.Where(p => !HasGroup(p)).Select(p => p.GetAttribute("finalSql")));
        having = string.Join(" AND ", parts.Where(HasGroup).Select(p => p.GetAttribute("finalSql")));
    }

    public bool GetSpec(string parsedXml, DBMSTypes dbms, ref string finalXml, ref string target, ref string having, bool getHaving)
    {
        try
        {
            // Database 0 is the rule's own database (cRuleQry's eDBMSnull): the one Connect names.
            Dbms = dbms == DBMSTypes.esDsSqlServer && ConnDbms != null ? ConnDbms.Value : dbms;
            var doc = new XmlDocument();
            doc.LoadXml(parsedXml);
            var x = (XmlElement)doc.DocumentElement.FirstChild;
            target = Sql(x);
            having = "";
            if (getHaving) Split(x, ref target, ref having);
            doc.DocumentElement.SetAttribute("finalSql", target);
            doc.DocumentElement.SetAttribute("havingSql", having);
            finalXml = doc.OuterXml;
            Ok();
            return true;
        }
        catch (Exception ex) { return Fail(ex); }
    }

    public int Compose(string finalXml, ref string where, ref string having, bool split)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(finalXml);
            var x = (XmlElement)doc.DocumentElement.FirstChild;
            where = Sql(x);
            if (split) Split(x, ref where, ref having);
            Ok();
            return 0;
        }
        catch (Exception ex) { Fail(ex); return ErrNo; }
    }

    public string AddIsNull(int type, string text) => NullOf(text, type == 1 ? 'n' : type == 2 ? 's' : '?');

    // ---------- names ----------
    static Dictionary<string, string> Pairs(string s)
    {
        var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in (s ?? "").Split(',', ';'))
        {
            int c = p.IndexOf(':');
            if (c > 0) r[p[..c].Trim()] = p[(c + 1)..].Trim();
        }
        return r;
    }
    public void SetNames(string tabs, string flds) { m_tabs = Pairs(tabs); m_flds = Pairs(flds); }

    /// <summary>"T.F" with the field pairs ("T.F:G" or "T.F:U.G") first, then the table pairs ("T:U") unless the field pair named the table.</summary>
    static string MapField(string w, Dictionary<string, string> tabs, Dictionary<string, string> flds)
    {
        int dot = DotAt(w);
        if (flds.TryGetValue(w, out var nf))
        {
            if (DotAt(nf) > 0) return nf;
            w = w[..dot] + "." + nf;
        }
        return tabs.TryGetValue(w[..dot], out var nt) ? nt + w[dot..] : w;
    }
    static bool IsField(List<Tok> ts, int i)
    {
        var t = ts[i];
        return t.K == 'w' && ts[i + 1].K != '(' && DotAt(t.T) > 0 && !t.T.StartsWith("@@") && !t.T.StartsWith("{");
    }

    public string Rename(string tabs, string flds, string expr)
    {
        try
        {
            var ts = Lex(expr);
            var tm = Pairs(tabs); var fm = Pairs(flds);
            var sb = new StringBuilder(expr);
            for (int i = ts.Count - 2; i >= 0; i--)
            {
                if (!IsField(ts, i)) continue;
                sb.Remove(ts[i].P, ts[i].T.Length).Insert(ts[i].P, MapField(ts[i].T, tm, fm));
            }
            Ok();
            return sb.ToString();
        }
        catch (Exception ex) { Fail(ex); return expr; }
    }

    static HashSet<string> Names(string dtNames) => new((dtNames ?? "").Split(',', ';').Select(s => s.Trim()).Where(s => s != ""), StringComparer.OrdinalIgnoreCase);
    static bool Uses(XmlElement e, HashSet<string> dts) => e.SelectNodes("descendant-or-self::fld").OfType<XmlElement>().Any(f => dts.Contains(f.GetAttribute("dt")));

    public bool IsDtsInExp(string dtNames, string expr)
    {
        try { var x = Parse(expr); Ok(); return Uses(x, Names(dtNames)); }
        catch (Exception ex) { return Fail(ex); }
    }

    /// <summary>Drops from the AND/OR chains of a condition each part that reads one of the tables.</summary>
    public string RemoveDt(string expr, string dtNames)
    {
        try
        {
            var x = Parse(expr);
            var dts = Names(dtNames);
            x = Drop(x, dts);
            Ok();
            return x == null ? "" : Text(x);
        }
        catch (Exception ex) { Fail(ex); return expr; }
    }
    static XmlElement Drop(XmlElement e, HashSet<string> dts)
    {
        if (!Uses(e, dts)) return e;
        if (e.Name != "op" || e.GetAttribute("text") is not ("and" or "or")) return null;
        var l = Drop((XmlElement)e.ChildNodes[0], dts); var r = Drop((XmlElement)e.ChildNodes[1], dts);
        if (l == null || r == null) return l ?? r;
        e.RemoveAll0(); e.AppendChild(l); e.AppendChild(r);
        return e;
    }
    /// <summary>Writes a parsed node back in the rule language.</summary>
    static string Text(XmlElement e)
    {
        string t = e.GetAttribute("text");
        var k = e.ChildNodes.OfType<XmlElement>().Select(Text).ToList();
        string s = e.Name switch
        {
            "const" => T(e) switch { 's' => "\"" + t.Replace("\"", "\"\"") + "\"", 'd' => "#" + t + "#", _ => t },
            "func" => t + "(" + string.Join(",", k) + ")",
            "form" => e.GetAttribute("content").TrimStart('.'),
            "fld" => e.GetAttribute("dt") + "." + e.GetAttribute("df"),
            "op" => t switch
            {
                "not" => "not " + k[0],
                "is null" or "is not null" => k[0] + " " + t,
                "between" => k[0] + " between " + k[1] + " and " + k[2],
                "in" or "not in" => k[0] + " " + t + " (" + string.Join(",", k.Skip(1)) + ")",
                "-" when k.Count == 1 => "-" + k[0],
                _ => k[0] + " " + t + " " + k[1],
            },
            _ => t,
        };
        return e.GetAttribute("paren") == "1" ? "(" + s + ")" : s;
    }
}

internal static class XmlElementExt
{
    /// <summary>Removes the child elements, keeping the attributes.</summary>
    public static void RemoveAll0(this XmlElement e) { while (e.HasChildNodes) e.RemoveChild(e.FirstChild); }
}
