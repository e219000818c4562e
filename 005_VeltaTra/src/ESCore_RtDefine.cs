/*
 * Holds a field's runtime lookup ("standard") settings and the collections built from them. Each
 * ESRtFldStd owns one ID-part bind list and one sign-settings object. ESRtFldStds keys entries by
 * name and type and derives a combined standard type and an operator-condition string from all of
 * its entries. ESRtFldStdBindList turns part arguments into bind entries, storing the part's
 * setting as text in Content.
 */
using System;

public class ESRtFldStd
{
    public int No;
    public int StdId;
    public CESEnum_StdType StdType;
    public bool StdMia;
    public bool MultiSel;
    public bool TreeSeparateFill;
    public bool CheckDescendant;
    public string StdName = "";
    public string DtName = "";
    public string OpCond = "";
    public string StdFilter = "";
    public string StdFilterSpec = "";
    public string ListGrpSpec = "";
    public bool StdValRefresh;
    public CesEnum_AutoIdGen AutoIdGen;

    /// <summary>
    /// The getter has no setter and the list is created with the instance, so callers fill this
    /// list rather than replace it.
    /// </summary>
    public ESRtFldStdBindList BindList { get { return m_oBindList; } }

    private ESRtFldStdBindList m_oBindList = new ESRtFldStdBindList();
    public bool NoBindNoId;
    public bool NewIdBindChg;
    public bool FilterNoMatch;
    public int TreeRtnType;
    /// <summary>
    /// Starts at -1 rather than 0, so an unset value can be told apart from an explicit 0.
    /// </summary>
    public int AutoPopup = -1;
    public string ListFill = "";
    internal string ListFillDesc = "";
    public CesEnum_UseTypeOf2dBarcode UseTypeOf2dBarcode;
    public bool BarcodeMia;
    public bool BarcodeContainFldName;
    public string SeparatorChar = "";
    public bool DistinctFromSelf;
    public bool LimitExpand;
    public bool MergeFill;
    public bool SortByNode;

    /// <summary>
    /// Unlike BindList, this can be replaced, but it starts as a fresh empty object so reads work
    /// without setup.
    /// </summary>
    public ESRtFldSign FldSign { get { return m_oFldSign; } set { m_oFldSign = value; } }
    private ESRtFldSign m_oFldSign = new ESRtFldSign();

    public string LinkRtId = "";
    public string LinkRtName = "";
    public CesEnum_2dBarcodeLinkType LinkType;
    public bool DropdownMode;
    public CesEnum_FillDirect FillDirect;

    internal string StdXml_ = "";
}

public class ESRtFldSign
{
    public string BindRtfIds;
    public string BindRtfNames = "";
    public bool UseSignPad;
    public bool UseHW;
    public bool Float;
    public string Style;
}

public class ESRtFldStds : BOList<ESRtFldStd>
{
    /// <summary>
    /// With no entries this is unknown, with exactly one it is that entry's type, and with two or
    /// more it is stdDynamic whatever the entries' own types are.
    /// </summary>
    public CESEnum_StdType StdType
    {
        get
        {
            if (Count == 0)
                return CESEnum_StdType.unknown;
            else if (Count == 1)
                return Item(0).StdType;
            return CESEnum_StdType.stdDynamic;
        }
    }
    public void Add(ESRtFldStd item)
    {
        // The key joins the name and the enum's name with "_", so two entries with the same
        // StdName but different StdType get different keys.
        Add(item.StdName + "_" + item.StdType.ToString(), item, item.StdId);
    }
    public string OpCond(CESEnum_StdType baseStdType = CESEnum_StdType.unknown)
    {
        // Builds text only when the set is dynamic, either by its own count or by the caller's
        // baseStdType, and has entries; otherwise it returns "".
        if (((this.StdType == CESEnum_StdType.stdDynamic) || (baseStdType == CESEnum_StdType.stdDynamic)) && this.Count > 0)
        {
            string str = "";
            int stdId = 0;
            foreach (ESRtFldStd s in this)
            {
                // Entries without a condition are not listed; only the StdId of the last such
                // entry is kept, as a fallback.
                if (string.IsNullOrEmpty(s.OpCond))
                {
                    stdId = s.StdId;
                }
                else
                {
                    // Each conditioned entry adds a "cond,id" pair to the comma-separated list.
                    Pubfunc.f_appItemToList(string.Format("{0},{1}", s.OpCond, s.StdId), ref str, ",", false);
                }
            }
            // A StdId of 0 counts as no fallback. For example, list text "x,1" with fallback id 2
            // becomes "x,1,2".
            if (stdId != 0)
            {
                str = str + "," + stdId.ToString();
            }

            // The list is put in parentheses after the text of message 6450.
            str = GetErrMsg(6450) + "(" + str + ")";

            return str;
        }
        return "";
    }
}

public class ESRtFldStd_BindTo
{
    public int PartId;
    public int BindRttId;
    public int BindRtfId;
    public string BindRtfName = "";
    internal string BindDtName = "";
    public CESEnum_IdPartType Type;
    public string Content = "";
    public int OCRPartType;
}

public class ESRtFldStdBindList : BOList<ESRtFldStd_BindTo>
{
    public void Add(int partId, CESEnum_IdPartType partType, string fixText = "", int sysVar = 0, int ymdStyle = 0, int numLen = 0,
        int bindRtfId = 0, string bindRtfName = "", int bindRttId = 0, int ocrPartType = 0)
    {
        ESRtFldStd_BindTo item = new ESRtFldStd_BindTo();
        item.PartId = partId;
        item.BindRtfId = bindRtfId;
        item.BindRtfName = bindRtfName;
        item.BindRttId = bindRttId;
        item.OCRPartType = ocrPartType;

        item.Type = partType;
        // Only these four part types set Content; any other type leaves it "" and ignores the
        // extra arguments. Numbers are stored as text, so numLen 6 gives "6".
        switch (item.Type)
        {
            case CESEnum_IdPartType.FixText: item.Content = fixText; break;
            case CESEnum_IdPartType.sysVar: item.Content = sysVar.ToString(); break;
            case CESEnum_IdPartType.dateVar: item.Content = ymdStyle.ToString(); break;
            case CESEnum_IdPartType.Num: item.Content = numLen.ToString(); break;
        }
        base.Add(item);
    }
    /// <summary>
    /// This overload never sets Type, so it keeps the enum's default value, and Content holds the
    /// part name instead of a setting.
    /// </summary>
    public void Add(int partId, string partName,
        int bindRtfId = 0, string bindRtfName = "", int bindRttId = 0, int ocrPartType = 0)
    {
        ESRtFldStd_BindTo item = new ESRtFldStd_BindTo();
        item.PartId = partId;
        item.BindRtfId = bindRtfId;
        item.BindRtfName = bindRtfName;
        item.BindRttId = bindRttId;
        item.Content = partName;
        item.OCRPartType = ocrPartType;
        base.Add(item);
    }
}

public class ESRtFldNotNullCond
{
    public bool Distinct;
    public string Cond = "";
    public string Spec = "";
}

public class ESRtFldPropBind
{
    public FldPropType Type { get; set; }
    public int BindRtfId { get; set; }
    public string BindRtfName { get; set; }
}

public class ESRtFldPropBinds : BOList<ESRtFldPropBind> { }
