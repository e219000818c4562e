using System;
using CLDBCommon;
namespace VeltaTra
{
    /// <summary>
    /// class ESRtFldLink describes a link of a field type (different from definition type) and its options
    /// </summary>
    public class ESRtFldLink
    {
        /// <summary>
        /// Rt of object linked to,care EditRecord for datacenter rt, not enternalId, for hop rt, use hopId,orher rt,use otherid
        /// 
        /// </summary>
        public string LinkRtId = "";
        /// <summary>
        /// Rt name of object linked to 
        /// </summary>
        public string LinkRtName = "";
        /// <summary>
        /// url address to whick to link to; the para should be qsted first,use${fldname} for datafield,my{fldname} for my sysfield
        /// fldname is the ename
        /// </summary>
        public string LinkToUrl = "";
        /// <summary>
        /// Display text for LinkToUrl.
        /// </summary>
        public string LinkToUrlDesc = "";
        /// <summary>
        /// the para(together with url) which the target rt/field needed to fill up one or more fields with, 
        /// usular is id,for dataCenterRT are parsed via match of scheme; setting by self-field-name
        /// </summary>
        public string LinkPara = "";

        internal string LinkParaDesc = "";
        /// <summary>
        /// switch of edit Mode
        /// </summary>
        public CESEnum_linkOpenType LinkEditMode; 
        /// <summary>
        /// indicates if ignore following FillManner while filling field with fieldlink result
        /// </summary>
        public bool LinkIgnoreFill;

        /// <summary>
        /// for LinkType=optional,linkRts with opCond for opiton setup, only one or none case has no spec for opiton setup, the same if no-spec got 
        /// </summary>
        public string OpCond="";
        /// <summary>
        /// if link to normal src rt, indicates if the dest rt need to check rt filter-auth for accessing
        /// </summary>
        public bool CheckAuth;
        /// <summary>
        /// indicates if close ori case after successful link open
        /// 
        /// </summary>
        public bool CloseOriCase;

		public bool SaveOriCase;
	}

    /// <summary>
    /// ESRtFldLinks is list of ESRtFldLink
    /// </summary>
    public class ESRtFldLinks:BOList<ESRtFldLink>
    {
        public Enum_LinkType LinkType;
        /// <summary>
        /// get when Linktype=optionalRt, all spec expression of linkrts
        /// </summary>
        /// <returns>all spec expression</returns>
        public string OpCond()
        {
            // Only optional-template links with at least one entry build a spec; anything else
            // returns an empty string.
            if (LinkType != Enum_LinkType.eLinkOptionalRt || Count == 0)
            {
                return "";
            }
            string spec = "";
            string defSpec = "";
            foreach(ESRtFldLink link in this)
            {
                // A link without OpCond is the default; if several links have none, the last one
                // wins.
                if (string.IsNullOrEmpty(link.OpCond))
                {
                    defSpec = link.LinkRtId;
                }
                else
                {
                    // Each conditional link adds its condition followed by its quoted template id,
                    // in list order.
                    Pubfunc.f_appItemToList(string.Format("{0},'{1}'", link.OpCond, link.LinkRtId), ref spec);
                }
            }
            if(!string.IsNullOrEmpty(defSpec))
            {
                // The default template id goes last with no condition. Example: links (c1, A) and
                // (empty, B) give "c1,'A','B'" before wrapping.
                spec += string.Format(",'{0}'", defSpec);
            }
            spec = GetErrMsg(6450) + "(" + spec + ")";
            return spec;
        }

        internal string GetLinkOpSpec_(CESTypeConnState st, string rtId, int rtfId, ref ESType_RuleRelation rela, string replaceDtName = "", string replaceFldNames = "")
        {
            string spec = OpCond();
            if (string.IsNullOrEmpty(spec))
            {
                return "";
            }
            cRuleQry rule = new cRuleQry();
            rule.RuleType = Enum_RuleType.eRuleQrySimple;
            rule.RtId = rtId;
            ESRuleQry_FillSet fill = rule.FillManner;
            fill.Clear();
            // The option spec is used as the set-value expression for field rtfId in a simple
            // query rule, so the rule can build the full spec.
            fill.Add(rtfId, "F" + rtfId.ToString(), spec, Enum_RuleFillOp.esFillOpSetVal
                        , CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString, 0);
            string linkSpec = rule.GetSpec_(st, replaceDtName, replaceFldNames);
            if (string.IsNullOrEmpty(linkSpec))
            {
                // An empty spec from the rule is treated as a failure and raised with the rule's
                // error text.
                throw new Exception(rule.ErrDescription);
            }
            // rela is replaced with the rule's relation rather than merged into it.
            rela = rule.Rela;
            return linkSpec;
        }

	}


}
