/*
 * Holds fill rules. Each item pairs an expression with a destination field, a fill operation, a
 * sort order and a lock flag, and the set collects these items together with settings for the
 * destination table. Items go into the underlying BOList under one of two keys: "F" plus the
 * destination id, or the expression itself. The set can build a multi-line readable description,
 * rewrite table and field names inside the expressions, and write its settings and items as XML
 * attributes.
 */
using System.Xml;

/// <summary>
/// One fill rule. Expr is the source, FldName and RtfIdDest name the destination, and Op and Ord
/// choose the operation and the sort order.
/// </summary>
public class ESRuleQry_FillItem
    {
        public string FldName = "";
        public string Expr = "";
        public int RtfIdDest = 0;
        public Enum_RuleFillOp Op = Enum_RuleFillOp.esFillOpSetVal;
        public CESEnum_OrdType Ord = CESEnum_OrdType.eOrderByNone;
        public int Num = 0;
        public bool Locked = false;
        public string PicType = "";

        public CESEnum_SpecialBaseType SpecialBaseType =
            CESEnum_SpecialBaseType.str;
        public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;

        public int HeadMark = 0;
        public int SheetId = 0;

        /// <summary>
        /// FinalSql and HasGrpFunc are not written by ToXml_ and are not set anywhere in this file.
        /// </summary>
        internal string FinalSql = "";
        internal bool HasGrpFunc = false;
    }
    public class ESRuleQry_FillSet : BOList<ESRuleQry_FillItem>
    {
        /// <summary>
        /// Message codes for GetErrMsg, counted up from cstErrStart; for example, ordByAsc is 35600
        /// + 5 = 35605.
        /// </summary>
        private enum ErrCode
        {
            Undefined = -1,
            setVal = cstErrStart + 0,
            setOption = cstErrStart + 1,
            setFormula = cstErrStart + 2,
            matchWith = cstErrStart + 3,
            setEditableOption = cstErrStart + 4,
            ordByAsc = cstErrStart + 5,
            ordByDesc = cstErrStart + 6,
        }

        private const int cstErrStart = 35600;
        public string DtNameDest = "";
        public bool IfClearDataFld = false;
        public int RttIdDest = 0;
        public bool IfDelRow = false;
        public bool FillIfNotMatch = false;
        public bool FillAtTop = false;
        public bool IfReOrder = false;
        internal bool HasGrpFunc = false;
        public bool FillFirstOp = false;
        public bool UnFilterBeforeClear = false;
        public string Desc = "";
        public CESEnum_OrdType DropdownOrd = CESEnum_OrdType.eOrderByNone;
        public string DropdownOrdBy = "";
        public CESEnum_TabStyle DestTabStyle = CESEnum_TabStyle.simple;

        /// <summary>
        /// True as soon as any item uses MatchWith; an empty set gives false.
        /// </summary>
        public bool HasMatchOp
        {
            get
            {
                for (int i = 0; i < this.Count; i ++)
                {
                    if (Item(i).Op == Enum_RuleFillOp.esFillOpMatchWith)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the HeadMark of the first item that is not a MatchWith, or 0 if there are no
        /// items or all of them are matches. For example, [MatchWith HeadMark 3, SetVal HeadMark 5]
        /// gives 5.
        /// </summary>
        internal int FillRngHeadMark() 
        {
            int headMark = 0;
            int j = 0;
            for(j=0; j<Count; j++)
            {
                if (Item(j).Op != Enum_RuleFillOp.esFillOpMatchWith)
                {
                    headMark = Item(j).HeadMark;
                    break;
                }
            }
            return headMark;
        }

        /// <summary>
        /// Rebuilds Desc with one line per item, in list order: Expr, then an operation label, then
        /// FldName, then an order label, and a lock label only when showLockDesc is set. Operations
        /// and orders not covered by the switches add no label. For example, "a+b", SetVal, "Qty",
        /// Asc gives "a+b  ---&gt;(msg 35600)Qty (msg 35605)".
        /// </summary>
        public void MakeDesc(bool showLockDesc = false)
    {
        Desc = "";
        if (Count == 0) return;
        string buf = "";
        string desc = "";
        ESRuleQry_FillItem curFillItem;
        for (int i = 0; i < this.Count; i++)
        {
           curFillItem = this.Item(i);
           buf = curFillItem.Expr;

           switch(curFillItem.Op)
           {

           case Enum_RuleFillOp.esFillOpSetVal:
                     buf += "  --->(" + GetErrMsg((int)ErrCode.setVal)+")";
                     break;
           case Enum_RuleFillOp.esFillOpSetOption:
                     buf += "  --->(" + GetErrMsg((int)ErrCode.setOption) + ")";
                     break;
           case Enum_RuleFillOp.esFillOpSetFormula:
                     buf += "  --->(" + GetErrMsg((int)ErrCode.setFormula) + ")";
                     break;
           case Enum_RuleFillOp.esFillOpMatchWith:
                    // Matches use "====" instead of the arrow, so they stand out in the text.
                    buf += "  ====(" + GetErrMsg((int)ErrCode.matchWith) + ")";
                    break;
           case Enum_RuleFillOp.esFillOpEditOption:
                    buf += "  --->(" + GetErrMsg((int)ErrCode.setEditableOption) + ")";
                    break;
           }

           buf += curFillItem.FldName;

           switch(curFillItem.Ord)
           {
           case CESEnum_OrdType.eOrderByAsc:
                     buf += " (" + GetErrMsg((int)ErrCode.ordByAsc)+")";
                     break;
           case CESEnum_OrdType.eOrderByDesc:
                     buf += " (" + GetErrMsg((int)ErrCode.ordByDesc) + ")";
                     break;
           }

            if (showLockDesc)
            {
                // The lock state is shown only for SetVal and SetFormula; Locked and unlocked
                // items each get their own message.
                if ((curFillItem.Op == Enum_RuleFillOp.esFillOpSetVal) || (curFillItem.Op == Enum_RuleFillOp.esFillOpSetFormula))
                {
                    if (curFillItem.Locked)
                        buf += " (" + GetErrMsg(35637) + ")";
                    else
                        buf += " (" + GetErrMsg(35638) + ")";
                }
            }
            // "\n" goes only between lines, so the text has no trailing newline.
            if (i > 0)
                desc += "\n";
            desc += buf;
        }
        Desc = desc;
    }

    /// <summary>
    /// Keyed by the expression, with 0 as the third argument, unlike the "F"-keyed Add overloads.
    /// </summary>
    internal void AddProcFill(ESRuleQry_FillItem item)
    {
        Add(item.Expr, item, 0);
    }

    /// <summary>
    /// Linear scan that returns the first item whose Expr is exactly equal to expr, or null if none
    /// is; GetByExpr works the same way.
    /// </summary>
    public ESRuleQry_FillItem GetProcFill(string expr)
    {
        foreach(ESRuleQry_FillItem item in this)
        {
            if (item.Expr == expr)
                return item;
        }
        return null;
    }

    /// <summary>
    /// The key is "F" plus the destination id; for example, RtfIdDest 12 gives "F12".
    /// </summary>
    public void Add(ESRuleQry_FillItem item)
    {
        Add("F" + item.RtfIdDest.ToString(), item, item.RtfIdDest);
    }

    /// <summary>
    /// num defaults to 1 here, although a new item starts with 0; PicType, SpecialBaseType and
    /// SheetId keep their field defaults.
    /// </summary>
    public void Add(int rtfIdDest, string fldName, string expr, Enum_RuleFillOp op = Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType ord = CESEnum_OrdType.eOrderByNone, int num = 1, bool locked = false, CESEnum_BaseType expType = CESEnum_BaseType.esBaseTypeString, int headMark = 0)
    {
        ESRuleQry_FillItem newItem = new ESRuleQry_FillItem();

        newItem.RtfIdDest = rtfIdDest;
        newItem.FldName = fldName;
        newItem.Expr = expr;
        newItem.Op = op;
        newItem.Ord = ord;
        newItem.Num = num;
        newItem.Locked = locked;
        newItem.BaseType = expType;
        newItem.HeadMark = headMark;
        
        Add("F" + newItem.RtfIdDest.ToString(), newItem, newItem.RtfIdDest);
    }

    internal ESRuleQry_FillItem GetByExpr(string expr)
    {
        foreach (ESRuleQry_FillItem item in this)
        {
            if (item.Expr == expr)
                return item;
        }
        return null;
    }

    /// <summary>
    /// Does nothing when both lists are empty. Otherwise it rewrites every Expr and DropdownOrdBy
    /// with both lists, but DtNameDest with the table list only. Desc is rebuilt afterwards, with
    /// lock labels, because it embeds each Expr.
    /// </summary>
    internal void ReplaceName_(string replaceDtNames = "", string replaceFldNames = "")
    {
        if ((string.IsNullOrEmpty(replaceDtNames)) && (string.IsNullOrEmpty(replaceFldNames)))
            return;

        string buf = "";
        for (int i = 0; i < this.Count; i++)
        {
            ESRuleQry_FillItem curFillItem = this.Item(i);
            buf = RulePubFunc.ReplaceNameInExpr(curFillItem.Expr, replaceDtNames, replaceFldNames);
            curFillItem.Expr = buf;
        }

        if (!string.IsNullOrEmpty(DropdownOrdBy))
            DropdownOrdBy = RulePubFunc.ReplaceNameInExpr(DropdownOrdBy, replaceDtNames, replaceFldNames);

        if (!string.IsNullOrEmpty(DtNameDest))
            RulePubFunc.ChangDtNameWithNewOne_(ref DtNameDest, replaceDtNames);

        MakeDesc(true);
    }

    /// <summary>
    /// Writes the set as a "Manners" element with one "Manner" child per item, in list order.
    /// Booleans are written as "1"/"0" and enums as their integer values. RttIdDest, Desc,
    /// RtfIdDest, BaseType, PicType and SheetId are not written.
    /// </summary>
    internal XmlElement ToXml_(XmlDocument xml)
    {
        XmlElement f = xml.CreateElement("Manners");
        f.SetAttribute("DtNameDest", DtNameDest);
        f.SetAttribute("IfClearDataFld", IfClearDataFld == true ? "1" : "0");
        f.SetAttribute("IfDelRow", IfDelRow == true ? "1" : "0");
        f.SetAttribute("FillIfNotMatch", FillIfNotMatch == true ? "1" : "0");
        f.SetAttribute("FillAtTop", FillAtTop == true ? "1" : "0");
        f.SetAttribute("IfReOrder", IfReOrder == true ? "1" : "0");
        f.SetAttribute("DestTabStyle", ((int)DestTabStyle).ToString());
        f.SetAttribute("OrdBySpec", DropdownOrdBy);
        f.SetAttribute("OrdBy", ((int)DropdownOrd).ToString());
        f.SetAttribute("FillFirstOp", FillFirstOp == true ? "1" : "0");
        f.SetAttribute("UnFilterBeforeClear", UnFilterBeforeClear == true ? "1" : "0");

        XmlElement d = null;
        foreach (var item in this)
        {
            d = xml.CreateElement("Manner");
            // The child is appended before its attributes are set; the attributes still land in
            // the output because d is the same element object.
            f.AppendChild(d);
            d.SetAttribute("FldName", item.FldName);
            d.SetAttribute("expr", item.Expr);
            d.SetAttribute("locked", item.Locked == true ? "1" : "0");
            d.SetAttribute("ord", ((int)item.Ord).ToString());
            d.SetAttribute("num", item.Num.ToString());
            d.SetAttribute("Op", ((int)item.Op).ToString());
            d.SetAttribute("HeadMark", item.HeadMark.ToString());
        }

        return f;
    }
}
