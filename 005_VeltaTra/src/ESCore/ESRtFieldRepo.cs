using System;
using System.Collections.Generic;
using System.Xml;
using CLDBCommon;

namespace ESCore;

// The repository of template fields, the rows of ES_Rtfs with their standard bindings
// (ES_RTF_STD) and links (ES_RtfLink). It follows its neighbours ESRtFieldWordRepo (the same
// table for Word templates) and ESAttchFieldRepo (links and specs of attached fields).

/// <summary>
/// 表单字段的数据仓库
/// </summary>
public class ESRtFieldRepo : BOSet
{
    private ESDataRef m_oDataRef = new ESDataRef();
    private ClESRule.CESExpresstion m_oExp;

    public ESRtFieldRepo()
    {
        Init_();
    }

    protected override void Init_()
    {
        SetMainTable("ES_Rtfs", "ES_v_Rtfs");
        AddFldInMain("RtfId", ESDataTypes.Int, "", "", 0, true);
        AddFldInMain("RtId", ESDataTypes.String, "", "", 20);
        AddFldInMain("SheetId", ESDataTypes.Int);
        AddFldInMain("FldId", ESDataTypes.Int);
        AddFldInMain("RttId", ESDataTypes.Int);
        AddFldInMain("RtfNo", ESDataTypes.Int);
        AddFldInMain("HeadMark", ESDataTypes.Int);
        AddFldInMain("FldAlias", ESDataTypes.String, "", "", 100);
        AddFldInMain("FldPrompt", ESDataTypes.String, "", "", 500);
        AddFldInMain("FillPrompt", ESDataTypes.String, "", "", 500);
        AddFldInMain("DataRng", ESDataTypes.String, "", "", 20);
        AddFldInMain("Rf", ESDataTypes.Int);
        AddFldInMain("Rt", ESDataTypes.Int);
        AddFldInMain("Cf", ESDataTypes.Int);
        AddFldInMain("Ct", ESDataTypes.Int);
        AddFldInMain("IsIndex", ESDataTypes.Int);
        AddFldInMain("NotNull", ESDataTypes.Int);
        AddFldInMain("NotNullCond", ESDataTypes.String, "", "", -1);
        AddFldInMain("NotNullSpec", ESDataTypes.String, "", "", -1);
        AddFldInMain("NotNullDistinct", ESDataTypes.Int);
        AddFldInMain("IfHidden", ESDataTypes.Int);
        AddFldInMain("NoClear", ESDataTypes.Int);
        AddFldInMain("Locked", ESDataTypes.Int);
        AddFldInMain("IsFindFld", ESDataTypes.Int);
        AddFldInMain("OrdNo", ESDataTypes.Int);
        AddFldInMain("OrdType", ESDataTypes.Int);
        AddFldInMain("GrpNo", ESDataTypes.Int);
        AddFldInMain("GrpOrdType", ESDataTypes.Int);
        AddFldInMain("GrpSortFlds", ESDataTypes.String, "", "", 4000);
        AddFldInMain("Overprint", ESDataTypes.Int);
        AddFldInMain("NotPrint", ESDataTypes.Int);
        AddFldInMain("FldSpecial", ESDataTypes.Int);
        AddFldInMain("IsMerge", ESDataTypes.Int);
        AddFldInMain("MergeDependFld", ESDataTypes.Int);
        AddFldInMain("DFApplyToStdList", ESDataTypes.Int);
        AddFldInMain("DataFormat", ESDataTypes.String, "", "", 1500);
        AddFldInMain("InputFingerPrint", ESDataTypes.Int);
        AddFldInMain("RtnTypeOnFpMatched", ESDataTypes.Int);
        AddFldInMain("RtnOnFpMatched", ESDataTypes.String, "", "", 500);
        AddFldInMain("RtnOnFpMatchFail", ESDataTypes.String, "", "", 500);
        AddFldInMain("ScopeOfFpMatch", ESDataTypes.Int);
        AddFldInMain("RtfIdForFpMatch", ESDataTypes.Int);
        AddFldInMain("FldMeanForFpMatch", ESDataTypes.Int);
        AddFldInMain("FpTmpSource", ESDataTypes.Int);
        AddFldInMain("FpTmpDtId", ESDataTypes.Int);
        AddFldInMain("FpTmpFldId", ESDataTypes.Int);
        AddFldInMain("ShowFldId", ESDataTypes.Int);
        AddFldInMain("LinkType", ESDataTypes.Int);
        AddFldInMain("LinkOpSpec", ESDataTypes.String, "", "", -1);
        AddFldInMain("StdId", ESDataTypes.Int);
        AddFldInMain("StdType", ESDataTypes.Int);
        AddFldInMain("UpdTime", ESDataTypes.DateTime);
        // Columns of the table field, read through the view.
        AddFldInMain("FldName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("RealName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DataType", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("BaseType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("InnerType", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IsIdentity", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IfPk", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("PicType", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("L", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("D", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FldNo", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DtId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FullName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IsVirtual", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DataEncrypt", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DataDecrypt", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        // the limits and formats of the field's data type (ES_DataDomain), as the upload and fill checks read them
        AddFldInMain("IsUrl", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FileSizeLimit", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FileExt", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("TimeFmt", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("AutoCompress", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddAk("RtId,FldId");

        AddSubTable("ES_RTF_STD", "ES_v_RtfStd");
        AddFldInSub("ES_RTF_STD", "RtfId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_RTF_STD", "StdId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_RTF_STD", "RtId", ESDataTypes.String, "", "", 20);
        AddFldInSub("ES_RTF_STD", "No", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "StdType", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "StdMia", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "MultiSel", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "TreeSeparateFill", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "CheckDescendant", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "OpCond", ESDataTypes.String, "", "", -1);
        AddFldInSub("ES_RTF_STD", "Filter", ESDataTypes.String, "", "", -1);
        AddFldInSub("ES_RTF_STD", "FilterSpec", ESDataTypes.String, "", "", -1);
        AddFldInSub("ES_RTF_STD", "FilterSpecListGrp", ESDataTypes.String, "", "", -1);
        AddFldInSub("ES_RTF_STD", "ListFill", ESDataTypes.String, "", "", -1);
        AddFldInSub("ES_RTF_STD", "StdValRefresh", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "FilterNoMatch", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "AutoIdGen", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "NoBindNoId", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "NewIdBindChg", ESDataTypes.Int);
        AddFldInSub("ES_RTF_STD", "UpdTime", ESDataTypes.DateTime);
        AddFldInSub("ES_RTF_STD", "StdName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFk("ES_RTF_STD", "RtfId", "RtfId", Enum_DelAction.cascade);

        AddSubTable("ES_RtfLink", "ES_v_RtfLink");
        AddFldInSub("ES_RtfLink", "RtfId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_RtfLink", "No", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_RtfLink", "RtId", ESDataTypes.String, "", "", 20);
        AddFldInSub("ES_RtfLink", "Url", ESDataTypes.String, "", "", 200);
        AddFldInSub("ES_RtfLink", "Para", ESDataTypes.String, "", "", 1000);
        AddFldInSub("ES_RtfLink", "EditMode", ESDataTypes.Int);
        AddFldInSub("ES_RtfLink", "LinkIgnoreFill", ESDataTypes.Int);
        AddFldInSub("ES_RtfLink", "OpCond", ESDataTypes.String, "", "", -1);
        AddFldInSub("ES_RtfLink", "CheckAuth", ESDataTypes.Int);
        AddFldInSub("ES_RtfLink", "CloseOriCase", ESDataTypes.Int);
        AddFldInSub("ES_RtfLink", "SaveOriCase", ESDataTypes.Int);
        AddFldInSub("ES_RtfLink", "RtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFk("ES_RtfLink", "RtfId", "RtfId", Enum_DelAction.cascade);

        AddSubTable("ES_RTF_IDBIND", "ES_v_RtfIdBind", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "PartId");
        AddFldInSub("ES_RTF_IDBIND", "StdId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_RTF_IDBIND", "RtfId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_RTF_IDBIND", "PartId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_RTF_IDBIND", "BindRtfId", ESDataTypes.Int);
        AddFldInSub("ES_RTF_IDBIND", "BindRttId", ESDataTypes.Int);
        AddFk("ES_RTF_IDBIND", "RtfId", "RtfId", Enum_DelAction.cascade);
    }

    protected override void SetBO_() { }
    protected override void GetBO_() { }

    #region read
    private ESRtField _GetBO(int index = 0)
    {
        BOTable m = MainTable;
        ESRtField x = new ESRtField();
        x.ExistsInDB = true;
        x.BaseFld_.ExistsInDB = true;
        x.Id = m.GetFldValue<int>("RtfId", index);
        x.Id_0 = x.Id;
        x.RtId = m.GetFldValue<string>("RtId", index);
        x.SheetId = m.GetFldValue<int>("SheetId", index);
        x.RttId = m.GetFldValue<int>("RttId", index);
        x.HeadMark = m.GetFldValue<int>("HeadMark", index);
        x.Alias = m.GetFldValue<string>("FldAlias", index);
        x.Prompt = m.GetFldValue<string>("FldPrompt", index);
        x.FillPrompt = m.GetFldValue<string>("FillPrompt", index);
        x.DataRng = m.GetFldValue<string>("DataRng", index);
        x.Rf = m.GetFldValue<int>("Rf", index);
        x.Rt = m.GetFldValue<int>("Rt", index);
        x.Cf = m.GetFldValue<int>("Cf", index);
        x.Ct = m.GetFldValue<int>("Ct", index);
        x.IsIndex = m.GetFldValue<int>("IsIndex", index) == 1;
        x.NotNull = m.GetFldValue<int>("NotNull", index) == 1;
        x.NotNullCond.Cond = m.GetFldValue<string>("NotNullCond", index);
        x.NotNullCond.Spec = m.GetFldValue<string>("NotNullSpec", index);
        x.NotNullCond.Distinct = m.GetFldValue<int>("NotNullDistinct", index) == 1;
        x.Hidden = m.GetFldValue<int>("IfHidden", index) == 1;
        x.NoClear = m.GetFldValue<int>("NoClear", index) == 1;
        x.Locked = m.GetFldValue<int>("Locked", index) == 1;
        x.IsFindFld = m.GetFldValue<int>("IsFindFld", index) == 1;
        x.OrdNo = m.GetFldValue<int>("OrdNo", index);
        x.OrdType = (CESEnum_OrdType)m.GetFldValue<int>("OrdType", index);
        x.GrpNo = m.GetFldValue<int>("GrpNo", index);
        x.GrpOrdType = (CESEnum_OrdType)m.GetFldValue<int>("GrpOrdType", index);
        x.GrpSortFlds = m.GetFldValue<string>("GrpSortFlds", index);
        x.OverPrint = m.GetFldValue<int>("Overprint", index) == 1;
        x.NoPrint = m.GetFldValue<int>("NotPrint", index) == 1;
        x.FldSpecial = m.GetFldValue<int>("FldSpecial", index) == 1;
        x.IsMerge = m.GetFldValue<int>("IsMerge", index) == 1;
        x.MergeDependFld = m.GetFldValue<int>("MergeDependFld", index);
        x.DFApplyToStdList = m.GetFldValue<int>("DFApplyToStdList", index) == 1;
        x.DataFormat = m.GetFldValue<string>("DataFormat", index);
        x.InputFingerPrint = m.GetFldValue<int>("InputFingerPrint", index) == 1;
        x.RtnTypeOnFpMatched = (CESEnum_RtnTypeOnFpMatched)m.GetFldValue<int>("RtnTypeOnFpMatched", index);
        x.RtnOnFpMatched = m.GetFldValue<string>("RtnOnFpMatched", index);
        x.RtnOnFpMatchFail = m.GetFldValue<string>("RtnOnFpMatchFail", index);
        x.ScopeOfFpMatch = (CESEnum_ScopeOfFpMatch)m.GetFldValue<int>("ScopeOfFpMatch", index);
        x.RtfIdForFpMatch = m.GetFldValue<int>("RtfIdForFpMatch", index);
        x.FldMeanForFpMatch = (CESEnum_FldMeanForFpMatch)m.GetFldValue<int>("FldMeanForFpMatch", index);
        x.FpTmpSource = m.GetFldValue<int>("FpTmpSource", index);
        x.FpTmpTable = m.GetFldValue<int>("FpTmpDtId", index);
        x.FpTmpFldId = m.GetFldValue<int>("FpTmpFldId", index);
        x.ShowFld = m.GetFldValue<int>("ShowFldId", index);
        x.OpCondSpecLinkRt = m.GetFldValue<string>("LinkOpSpec", index);
        x.FullName = m.GetFldValue<string>("FullName", index);
        ESDBField fld = x.BaseFld_;
        fld.Id = m.GetFldValue<int>("FldId", index);
        fld.Id_0 = fld.Id;
        fld.Name = m.GetFldValue<string>("FldName", index);
        fld.Name_0 = fld.Name;
        fld.RealName = m.GetFldValue<string>("RealName", index);
        fld.DataType = m.GetFldValue<string>("DataType", index);
        fld.BaseType = (CESEnum_BaseType)m.GetFldValue<int>("BaseType", index);
        fld.InnerType = m.GetFldValue<string>("InnerType", index);
        fld.InnerType_0 = fld.InnerType;
        fld.IsIdentity = m.GetFldValue<int>("IsIdentity", index) == 1;
        fld.IsPk = m.GetFldValue<int>("IfPk", index) == 1;
        fld.IsPk_0 = fld.IsPk;
        fld.PicType = m.GetFldValue<string>("PicType", index);
        fld.L = m.GetFldValue<int>("L", index);
        fld.No = m.GetFldValue<int>("FldNo", index);
        fld.DtId = m.GetFldValue<int>("DtId", index);
        fld.DtName = m.GetFldValue<string>("DtName", index);
        fld.IsVirtual = m.GetFldValue<int>("IsVirtual", index) == 1;
        fld.IsVirtual_0 = fld.IsVirtual;
        fld.DataEncrypt = m.GetFldValue<int>("DataEncrypt", index) == 1;
        fld.DataEncrypt_0 = fld.DataEncrypt;
        fld.DataDecrypt = m.GetFldValue<int>("DataDecrypt", index) == 1;
        fld.DataDecrypt_0 = fld.DataDecrypt;
        x.IsUrl = m.GetFldValue<int>("IsUrl", index) == 1;
        x.FileSizeLimit = m.GetFldValue<string>("FileSizeLimit", index) ?? "";
        x.FileExt = m.GetFldValue<string>("FileExt", index);
        x.TimeFmt = (CESEnum_TimeFmt)m.GetFldValue<int>("TimeFmt", index);
        x.AutoCompress = m.GetFldValue<int>("AutoCompress", index) == 1;
        x.LinkType = (Enum_LinkType)m.GetFldValue<int>("LinkType", index);
        return x;
    }

    /// <summary>
    /// The standard bindings and links of the loaded fields come from the sub tables, which
    /// GetList loads with the main table.
    /// </summary>
    private void _GetBO_Subs(ESRtField x)
    {
        BOTable std = SubTable("ES_RTF_STD");
        for (int j = 0; j < std.RecordNum; j++)
        {
            if (std.GetFldValue<int>("RtfId", j) != x.Id)
                continue;
            ESRtFldStd s = new ESRtFldStd();
            s.No = std.GetFldValue<int>("No", j);
            s.StdId = std.GetFldValue<int>("StdId", j);
            s.StdType = (CESEnum_StdType)std.GetFldValue<int>("StdType", j);
            s.StdMia = std.GetFldValue<int>("StdMia", j) == 1;
            s.MultiSel = std.GetFldValue<int>("MultiSel", j) == 1;
            s.TreeSeparateFill = std.GetFldValue<int>("TreeSeparateFill", j) == 1;
            s.CheckDescendant = std.GetFldValue<int>("CheckDescendant", j) == 1;
            s.OpCond = std.GetFldValue<string>("OpCond", j);
            s.StdFilter = std.GetFldValue<string>("Filter", j);
            s.StdFilterSpec = std.GetFldValue<string>("FilterSpec", j);
            s.ListGrpSpec = std.GetFldValue<string>("FilterSpecListGrp", j);
            s.ListFill = std.GetFldValue<string>("ListFill", j);
            s.StdValRefresh = std.GetFldValue<int>("StdValRefresh", j) == 1;
            s.FilterNoMatch = std.GetFldValue<int>("FilterNoMatch", j) == 1;
            s.AutoIdGen = (CesEnum_AutoIdGen)std.GetFldValue<int>("AutoIdGen", j);
            s.NoBindNoId = std.GetFldValue<int>("NoBindNoId", j) == 1;
            s.NewIdBindChg = std.GetFldValue<int>("NewIdBindChg", j) == 1;
            s.StdName = std.GetFldValue<string>("StdName", j);
            x.FldStdList.Add(s);
        }
        BOTable bind = SubTable("ES_RTF_IDBIND");
        for (int j = 0; j < bind.RecordNum; j++)
        {
            if (bind.GetFldValue<int>("RtfId", j) != x.Id)
                continue;
            foreach (ESRtFldStd s in x.FldStdList)
                if (s.StdId == bind.GetFldValue<int>("StdId", j))
                    _AddBind(s, bind.GetFldValue<int>("PartId", j), bind.GetFldValue<int>("BindRtfId", j), bind.GetFldValue<int>("BindRttId", j));
        }
        BOTable link = SubTable("ES_RtfLink");
        for (int j = 0; j < link.RecordNum; j++)
        {
            if (link.GetFldValue<int>("RtfId", j) != x.Id)
                continue;
            ESRtFldLink l = new ESRtFldLink();
            l.LinkRtId = link.GetFldValue<string>("RtId", j);
            l.LinkToUrl = link.GetFldValue<string>("Url", j);
            l.LinkPara = link.GetFldValue<string>("Para", j);
            l.LinkEditMode = (CESEnum_linkOpenType)link.GetFldValue<int>("EditMode", j);
            l.LinkIgnoreFill = link.GetFldValue<int>("LinkIgnoreFill", j) == 1;
            l.OpCond = link.GetFldValue<string>("OpCond", j);
            l.CheckAuth = link.GetFldValue<int>("CheckAuth", j) == 1;
            l.CloseOriCase = link.GetFldValue<int>("CloseOriCase", j) == 1;
            l.SaveOriCase = link.GetFldValue<int>("SaveOriCase", j) == 1;
            l.LinkRtName = link.GetFldValue<string>("RtName", j);
            x.FldLinks.Add(l.LinkRtId, l, 0);
        }
        if (x.LinkType != Enum_LinkType.enolink && x.FldLinks.Count == 0)
            x.LinkType = Enum_LinkType.enolink;
    }

    private ESRtFields _GetList(bool basicPropOnly = false)
    {
        if (!GetList(true, false, "RttId,OrdNo,RtfNo", false, "", basicPropOnly ? "" : "ES_RTF_STD,ES_RtfLink,ES_RTF_IDBIND"))
            ThrowError(ErrInfo);
        ESRtFields xs = new ESRtFields();
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            ESRtField x = _GetBO(i);
            if (!basicPropOnly)
                _GetBO_Subs(x);
            xs.Add(x);
        }
        return xs;
    }

    private void _SetFilterIds(string fld, string ids)
    {
        string[] a = ids.Split(',');
        MainTable.SetFilter(fld, int.Parse(a[0]), "in");
        for (int i = 1; i < a.Length; i++)
            MainTable.AddValue2Filter(fld, int.Parse(a[i]));
    }

    public ESRtField GetOne(int rtfId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("RtfId", rtfId);
        ESRtFields xs = _GetList();
        return xs.Count == 0 ? null : xs[0];
    }

    /// <summary>
    /// The fields whose ids are listed (comma-separated).
    /// </summary>
    internal ESRtFields GetAll_(string rtfIds)
    {
        ClearValuesAndFilter();
        if (string.IsNullOrEmpty(rtfIds))
            return new ESRtFields();
        _SetFilterIds("RtfId", rtfIds);
        return _GetList();
    }

    internal void GetAll_(ref ESRtTable t, bool basicPropOnly = false)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("RttId", t.Id);
        foreach (ESRtField x in _GetList(basicPropOnly))
            t.Fields.Add(x);
        t.GetGrpFlds_();
    }

    /// <summary>
    /// Loads the fields of every table of ts in one query (and each table's group fields); without withVirtual the virtual
    /// fields stay out.
    /// </summary>
    internal void GetAll_(ref ESRtTables ts, bool basicPropOnly = false, bool withVirtual = true)
    {
        if (ts.Count == 0)
            return;
        ClearValuesAndFilter();
        MainTable.SetFilter("RttId", ts[0].Id, "in");
        for (int i = 1; i < ts.Count; i++)
            MainTable.AddValue2Filter("RttId", ts[i].Id);
        foreach (ESRtField x in _GetList(basicPropOnly))
        {
            if (!withVirtual && x.IsVirtual)
                continue;
            ts.ItemById(x.RttId).Fields.Add(x);
        }
        foreach (ESRtTable t in ts)
            t.GetGrpFlds_();
    }

    /// <summary>
    /// All fields of the template rtId.
    /// </summary>
    public ESRtFields GetAllFldsInTmp(string rtId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("RtId", rtId);
        return _GetList();
    }

    /// <summary>
    /// The fields of rtId that a new case fills by itself (automatic numbers, signatures and
    /// the other standards bound to the field); fldsHasAuth, when given, limits them to the fields
    /// the user may fill ("*": every field). A batch leaves out the standards that read the current values again.
    /// </summary>
    internal List<CESType_FldInitOnNewCase> GetFldsTobeInitialized_(string rtId, string fldsHasAuth, bool isBatch)
    {
        List<CESType_FldInitOnNewCase> re = new List<CESType_FldInitOnNewCase>();
        foreach (ESRtTable t in new ESDCore.ESRtTableRepo().GetAll_Local(rtId, m_oDba))
        foreach (ESRtField f in t.Fields)
        {
            if (f.FldStdList.Count == 0)
                continue;
            if (!string.IsNullOrEmpty(fldsHasAuth) && fldsHasAuth != "*" && !Pubfunc.f_itemExists(f.Id.ToString(), fldsHasAuth, ","))
                continue;
            ESRtFldStd s = f.FldStdList[0];
            if (isBatch && s.StdValRefresh)
                continue;
            re.Add(new CESType_FldInitOnNewCase
            {
                rttId = f.RttId, rtfId = f.Id, stdType = s.StdType, stdName = s.StdName, baseType = f.BaseType,
                builtInId = s.StdId, stdValRefresh = s.StdValRefresh ? 1 : 0, headMark = f.HeadMark, style = (int)t.Style, l = f.L, d = f.D
            });
        }
        return re;
    }

    /// <summary>
    /// Turns the field names of rtId (comma-separated, "Table.Field" or "Field") into their ids.
    /// </summary>
    internal void GetRtfIdsByRtfNames_(string rtId, string rtfNames, ref string rtfIds)
    {
        rtfIds = "";
        if (string.IsNullOrEmpty(rtfNames))
            return;
        ESRtFields all = GetAllFldsInTmp(rtId);
        foreach (string name in rtfNames.Split(','))
        {
            foreach (ESRtField f in all)
            {
                if (f.FullName == name || f.Name == name)
                {
                    Pubfunc.f_appItemToList(f.Id.ToString(), ref rtfIds, ",");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The id of field fldName of table dtName in template rtId; 0 when there is none.
    /// </summary>
    internal int _GetrtfId(string dtName, string fldName, string rtId)
    {
        foreach (ESRtField f in GetAllFldsInTmp(rtId))
        {
            if (f.Name == fldName && (string.IsNullOrEmpty(dtName) || f.DtName == dtName))
                return f.Id;
        }
        return 0;
    }
    #endregion

    #region write
    private void _SetBO(ESRtField x, int index = 0)
    {
        BOTable m = MainTable;
        m.SetFldValue("RtfId", x.Id, x.Id_0, index);
        m.SetFldValue("RtId", x.RtId, index);
        m.SetFldValue("SheetId", x.SheetId, index);
        m.SetFldValue("FldId", x.BaseFldId, x.BaseFld_.Id_0, index);
        m.SetFldValue("RttId", x.RttId, index);
        m.SetFldValue("RtfNo", x.No, index);
        m.SetFldValue("HeadMark", x.HeadMark, index);
        m.SetFldValue("FldAlias", x.Alias, index);
        m.SetFldValue("FldPrompt", x.Prompt, index);
        m.SetFldValue("FillPrompt", x.FillPrompt, index);
        m.SetFldValue("DataRng", x.DataRng, index);
        m.SetFldValue("Rf", x.Rf, index);
        m.SetFldValue("Rt", x.Rt, index);
        m.SetFldValue("Cf", x.Cf, index);
        m.SetFldValue("Ct", x.Ct, index);
        m.SetFldValue("IsIndex", x.IsIndex ? 1 : 0, index);
        m.SetFldValue("NotNull", x.NotNull ? 1 : 0, index);
        m.SetFldValue("NotNullCond", x.NotNullCond.Cond, index);
        m.SetFldValue("NotNullSpec", x.NotNullCond.Spec, index);
        m.SetFldValue("NotNullDistinct", x.NotNullCond.Distinct ? 1 : 0, index);
        m.SetFldValue("IfHidden", x.Hidden ? 1 : 0, index);
        m.SetFldValue("NoClear", x.NoClear ? 1 : 0, index);
        m.SetFldValue("Locked", x.Locked ? 1 : 0, index);
        m.SetFldValue("IsFindFld", x.IsFindFld ? 1 : 0, index);
        m.SetFldValue("OrdNo", x.OrdNo, index);
        m.SetFldValue("OrdType", (int)x.OrdType, index);
        m.SetFldValue("GrpNo", x.GrpNo, index);
        m.SetFldValue("GrpOrdType", (int)x.GrpOrdType, index);
        m.SetFldValue("GrpSortFlds", x.GrpSortFlds, index);
        m.SetFldValue("Overprint", x.OverPrint ? 1 : 0, index);
        m.SetFldValue("NotPrint", x.NoPrint ? 1 : 0, index);
        m.SetFldValue("FldSpecial", x.FldSpecial ? 1 : 0, index);
        m.SetFldValue("IsMerge", x.IsMerge ? 1 : 0, index);
        m.SetFldValue("MergeDependFld", x.MergeDependFld, index);
        m.SetFldValue("DFApplyToStdList", x.DFApplyToStdList ? 1 : 0, index);
        m.SetFldValue("DataFormat", x.DataFormat, index);
        m.SetFldValue("InputFingerPrint", x.InputFingerPrint ? 1 : 0, index);
        m.SetFldValue("RtnTypeOnFpMatched", (int)x.RtnTypeOnFpMatched, index);
        m.SetFldValue("RtnOnFpMatched", x.RtnOnFpMatched, index);
        m.SetFldValue("RtnOnFpMatchFail", x.RtnOnFpMatchFail, index);
        m.SetFldValue("ScopeOfFpMatch", (int)x.ScopeOfFpMatch, index);
        m.SetFldValue("RtfIdForFpMatch", x.RtfIdForFpMatch, index);
        m.SetFldValue("FldMeanForFpMatch", (int)x.FldMeanForFpMatch, index);
        m.SetFldValue("FpTmpSource", x.FpTmpSource, index);
        m.SetFldValue("FpTmpDtId", x.FpTmpTable, index);
        m.SetFldValue("FpTmpFldId", x.FpTmpFldId, index);
        m.SetFldValue("ShowFldId", x.ShowFld, index);
        m.SetFldValue("LinkType", (int)x.LinkType, index);
        m.SetFldValue("LinkOpSpec", x.OpCondSpecLinkRt, index);
        m.SetFldValue("StdId", x.StdId, index);
        m.SetFldValue("StdType", (int)x.StdType, index);
        m.SetFldValueCurrentTime("UpdTime", index);
    }

    /// <summary>
    /// Saves a field and, unless baseNoChg, its table field; a new column is added to the data
    /// table when it exists (tabCreated), a changed one is altered.
    /// </summary>
    public bool Save(ref ESRtField x, bool baseNoChg, bool tabCreated)
    {
        bool trans = false;
        try
        {
            ClearValues();
            bool isNew = x.Id == 0 || !x.ExistsInDB;
            if (isNew)
            {
                if (x.Id == 0)
                    x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId, 1);
                if (x.BaseFldId == 0)
                    x.BaseFldId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, 1);
            }
            _SetBO(x);
            BeginTrans(ref trans);
            if (!baseNoChg)
            {
                ESDBFieldRepo repo = new ESDBFieldRepo();
                ESDBField fld = x.BaseFld_;
                if (!repo.Save(ref fld, DBMSType2, tabCreated, m_oDba))
                {
                    SetErr(repo.ErrInfo);
                    return false;
                }
            }
            if (!(isNew ? Add() : Update()))
                return false;
            if (!_SaveSubs(x))
                return false;
            bool r = CommitTrans(ref trans);
            if (r && !m_bInTransTriggerByOther)
                x.AfterSave_();
            return r;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtFieldRepo.Save: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    private bool _SaveSubs(ESRtField x)
    {
        BOTable std = SubTable("ES_RTF_STD");
        std.ClearValuesAndFilter();
        std.SetFilter("RtfId", x.Id);
        std.Delete(true);
        std.ClearValuesAndFilter();
        int i = 0;
        foreach (ESRtFldStd s in x.FldStdList)
        {
            std.SetFldValue("RtfId", x.Id, i);
            std.SetFldValue("StdId", s.StdId, i);
            std.SetFldValue("RtId", x.RtId, i);
            std.SetFldValue("No", s.No, i);
            std.SetFldValue("StdType", (int)s.StdType, i);
            std.SetFldValue("StdMia", s.StdMia ? 1 : 0, i);
            std.SetFldValue("MultiSel", s.MultiSel ? 1 : 0, i);
            std.SetFldValue("TreeSeparateFill", s.TreeSeparateFill ? 1 : 0, i);
            std.SetFldValue("CheckDescendant", s.CheckDescendant ? 1 : 0, i);
            std.SetFldValue("OpCond", s.OpCond, i);
            std.SetFldValue("Filter", s.StdFilter, i);
            std.SetFldValue("FilterSpec", s.StdFilterSpec, i);
            std.SetFldValue("FilterSpecListGrp", s.ListGrpSpec, i);
            std.SetFldValue("ListFill", s.ListFill, i);
            std.SetFldValue("StdValRefresh", s.StdValRefresh ? 1 : 0, i);
            std.SetFldValue("FilterNoMatch", s.FilterNoMatch ? 1 : 0, i);
            std.SetFldValue("AutoIdGen", (int)s.AutoIdGen, i);
            std.SetFldValue("NoBindNoId", s.NoBindNoId ? 1 : 0, i);
            std.SetFldValue("NewIdBindChg", s.NewIdBindChg ? 1 : 0, i);
            std.SetFldValueCurrentTime("UpdTime", i);
            i++;
        }
        if (i > 0 && !std.Add2DB())
        {
            SetErr(std.ErrInfo);
            return false;
        }
        BOTable bind = SubTable("ES_RTF_IDBIND");
        bind.ClearValuesAndFilter();
        bind.SetFilter("RtfId", x.Id);
        bind.Delete(true);
        bind.ClearValuesAndFilter();
        i = 0;
        foreach (ESRtFldStd s in x.FldStdList)
            foreach (ESRtFldStd_BindTo b in s.BindList)
            {
                bind.SetFldValue("StdId", s.StdId, i);
                bind.SetFldValue("RtfId", x.Id, i);
                bind.SetFldValue("PartId", b.PartId, i);
                bind.SetFldValue("BindRtfId", b.BindRtfId, i);
                bind.SetFldValue("BindRttId", b.BindRttId, i);
                i++;
            }
        if (i > 0 && !bind.Add2DB())
        {
            SetErr(bind.ErrInfo);
            return false;
        }
        BOTable link = SubTable("ES_RtfLink");
        link.ClearValuesAndFilter();
        link.SetFilter("RtfId", x.Id);
        link.Delete(true);
        link.ClearValuesAndFilter();
        if (x.LinkType == Enum_LinkType.enolink)
            return true;
        i = 0;
        foreach (ESRtFldLink l in x.FldLinks)
        {
            link.SetFldValue("RtfId", x.Id, i);
            link.SetFldValue("No", i + 1, i);
            link.SetFldValue("RtId", l.LinkRtId, i);
            link.SetFldValue("Url", l.LinkToUrl, i);
            link.SetFldValue("Para", l.LinkPara, i);
            link.SetFldValue("EditMode", (int)l.LinkEditMode, i);
            link.SetFldValue("LinkIgnoreFill", l.LinkIgnoreFill ? 1 : 0, i);
            link.SetFldValue("OpCond", l.OpCond, i);
            link.SetFldValue("CheckAuth", l.CheckAuth ? 1 : 0, i);
            link.SetFldValue("CloseOriCase", l.CloseOriCase ? 1 : 0, i);
            link.SetFldValue("SaveOriCase", l.SaveOriCase ? 1 : 0, i);
            i++;
        }
        if (i > 0 && !link.Add2DB())
        {
            SetErr(link.ErrInfo);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Writes only the listed properties of the field(s).
    /// </summary>
    internal void UpdateProp_(ESRtField x, string propFldNames)
    {
        ClearValues();
        _SetBO(x);
        if (!MainTable.Update2DB(-1, "", propFldNames))
            ThrowError(MainTable.ErrInfo);
    }

    internal void UpdateProp_(ESRtFields flds, string propFldNames)
    {
        ClearValues();
        for (int i = 0; i < flds.Count; i++)
            _SetBO(flds[i], i);
        if (flds.Count > 0 && !MainTable.Update2DB(-1, "", propFldNames))
            ThrowError(MainTable.ErrInfo);
    }

    /// <summary>
    /// Deletes the fields (their rows, and their columns where the data table exists); result
    /// lists the names of the dropped columns.
    /// </summary>
    public bool DeleteFlds(ESRtFields flds, ref string result, bool keepColumns)
    {
        if (flds.Count == 0)
            return true;
        bool trans = false;
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RtfId", flds[0].Id, "in");
            for (int i = 1; i < flds.Count; i++)
                MainTable.AddValue2Filter("RtfId", flds[i].Id);
            BeginTrans(ref trans);
            if (!Delete(true))
                return false;
            ESDBFieldRepo dbFlds = new ESDBFieldRepo();
            dbFlds.JoinTrans(this);
            // result lists the ids of the deleted fields (ESRtTableRepo.DeleteFlds drops them from its table by id).
            foreach (ESRtField f in flds)
            {
                Pubfunc.f_appItemToList(f.Id.ToString(), ref result, ",");
                if (keepColumns)
                    continue;
                // What saving the field made goes: its column row and its column in the table and its two copies.
                if (!dbFlds.Delete(f.DtId, f.BaseFldId.ToString()))
                    ThrowError(dbFlds.ErrInfo);
                if (f.IsVirtual || string.IsNullOrEmpty(f.DtName) || !DBHelper.CheckTableExists(m_oDba, f.DtName))
                    continue;
                DBHelper.DeleteFlds(m_oDba, f.DtName, f.Name);
                DBHelper.DeleteFlds(m_oDba, f.DtName + "_wi", f.Name);
                DBHelper.DeleteFlds(m_oDba, f.DtName + "_bak", f.Name);
            }
            return CommitTrans(ref trans);
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtFieldRepo.DeleteFlds: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    private bool _UpdateOnly(ESRtField x, string props, Action<ESRtField> change = null)
    {
        bool trans = false;
        try
        {
            change?.Invoke(x);
            BeginTrans(ref trans);
            UpdateProp_(x, props);
            return CommitTrans(ref trans);
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtFieldRepo: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    public bool SaveDataFormat(ESRtField x) => _UpdateOnly(x, "DataFormat");
    public bool SaveDataFormat(int rtfId, string format)
    {
        ESRtField x = GetOne(rtfId);
        if (x == null)
            return false;
        return _UpdateOnly(x, "DataFormat", f => f.DataFormat = format);
    }
    public bool RemoveDataFormat(ref ESRtField x) => _UpdateOnly(x, "DataFormat", f => f.DataFormat = "");

    /// <summary>
    /// Saves the condition under which the field must be filled, with its spec and the tables and
    /// fields it refers to.
    /// </summary>
    public bool SaveNotNullCond(ref ESRtField x)
    {
        ESType_RuleRelation rela = new ESType_RuleRelation();
        try
        {
            x.NotNullCond.Spec = _MakeSpec(x.NotNullCond.Cond, "", "", ref rela);
            m_oDataRef.JoinTrans(m_oDba);
            if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInNotNullCond, x.Id.ToString(), rela.RelaRtts, rela.RelaRtfs, rela.RelaDataTables, rela.RelaDataFields, x.RtId))
                ThrowError(m_oDataRef.ErrInfo);
        }
        catch (Exception e)
        {
            SetErr(e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        return _UpdateOnly(x, "NotNull,NotNullCond,NotNullSpec,NotNullDistinct");
    }

    public bool RemoveNotNullCond(ref ESRtField x)
    {
        m_oDataRef.JoinTrans(m_oDba);
        m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInNotNullCond, x.Id.ToString());
        return _UpdateOnly(x, "NotNullCond,NotNullSpec,NotNullDistinct", f => { f.NotNullCond.Cond = ""; f.NotNullCond.Spec = ""; });
    }

    /// <summary>
    /// Saves the links of the field and the spec of their open condition.
    /// </summary>
    public bool SaveLink(ref ESRtField x)
    {
        bool trans = false;
        try
        {
            ESType_RuleRelation t = new ESType_RuleRelation();
            x.OpCondSpecLinkRt = x.FldLinks.GetLinkOpSpec_(m_oConnState, x.RtId, x.Id, ref t);
            BeginTrans(ref trans);
            m_oDataRef.JoinTrans(m_oDba);
            if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInOpCondRtLink, x.Id.ToString(), t.RelaRtts, t.RelaRtfs, t.RelaDataTables, t.RelaDataFields, ""))
                ThrowError(m_oDataRef.ErrInfo);
            UpdateProp_(x, "LinkType,LinkOpSpec");
            ClearValues();
            BOTable link = SubTable("ES_RtfLink");
            link.ClearValuesAndFilter();
            link.SetFilter("RtfId", x.Id);
            link.Delete(true);
            link.ClearValuesAndFilter();
            int i = 0;
            foreach (ESRtFldLink l in x.FldLinks)
            {
                link.SetFldValue("RtfId", x.Id, i);
                link.SetFldValue("No", i + 1, i);
                link.SetFldValue("RtId", l.LinkRtId, i);
                link.SetFldValue("Url", l.LinkToUrl, i);
                link.SetFldValue("Para", l.LinkPara, i);
                link.SetFldValue("EditMode", (int)l.LinkEditMode, i);
                link.SetFldValue("LinkIgnoreFill", l.LinkIgnoreFill ? 1 : 0, i);
                link.SetFldValue("OpCond", l.OpCond, i);
                link.SetFldValue("CheckAuth", l.CheckAuth ? 1 : 0, i);
                link.SetFldValue("CloseOriCase", l.CloseOriCase ? 1 : 0, i);
                link.SetFldValue("SaveOriCase", l.SaveOriCase ? 1 : 0, i);
                i++;
            }
            if (i > 0 && !link.Add2DB())
                ThrowError(link.ErrInfo);
            return CommitTrans(ref trans);
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtFieldRepo.SaveLink: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    public bool RemoveLink(ref ESRtField x)
    {
        x.LinkType = Enum_LinkType.enolink;
        x.FldLinks.Clear();
        x.OpCondSpecLinkRt = "";
        return SaveLink(ref x);
    }

    /// <summary>
    /// Saves the standards bound to the field.
    /// </summary>
    public bool SaveStds(ref ESRtField x)
    {
        bool trans = false;
        try
        {
            BeginTrans(ref trans);
            if (!_SaveSubs(x))
                return false;
            UpdateProp_(x, "StdId,StdType");
            return CommitTrans(ref trans);
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtFieldRepo.SaveStds: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    public bool RemoveStds(ref ESRtField x)
    {
        x.FldStdList.Clear();
        return SaveStds(ref x);
    }

    /// <summary>
    /// Fills x with the binding of automatic number stdId (its id parts).
    /// </summary>
    public bool GetIdPart(ref ESRtField x, int stdId)
    {
        return _GetStdPart(ref x, stdId, CESEnum_StdType.stdAutoId);
    }

    /// <summary>
    /// Fills x with the binding of information collection stdId.
    /// </summary>
    public bool GetInfoCollectionPart(ref ESRtField x, int stdId)
    {
        return _GetStdPart(ref x, stdId, CESEnum_StdType.stdInfoCollection);
    }

    /// <summary>
    /// Fills x with the binding of 2D barcode stdId (its parts).
    /// </summary>
    public bool Get2dBarcodePart(ref ESRtField x, int stdId)
    {
        return _GetStdPart(ref x, stdId, CESEnum_StdType.std2dBarcode);
    }

    /// <summary>
    /// The parts of standard stdId that take their value from a field of the case, read from
    /// ES_RTF_IDBIND (for field x when it is saved).
    /// </summary>
    private bool _GetStdPart(ref ESRtField x, int stdId, CESEnum_StdType type)
    {
        try
        {
            BOTable bind = new BOTable();
            bind.SetTableName("ES_RTF_IDBIND");
            bind.AddField("StdId", ESDataTypes.Int);
            bind.AddField("RtfId", ESDataTypes.Int);
            bind.AddField("PartId", ESDataTypes.Int);
            bind.AddField("BindRtfId", ESDataTypes.Int);
            bind.AddField("BindRttId", ESDataTypes.Int);
            bind.Connect(m_oDba);
            bind.SetFilter("StdId", stdId);
            if (x.Id != 0)
                bind.SetFilter("RtfId", x.Id);
            if (!bind.GetList(false, "", "PartId"))
                ThrowError(bind.ErrInfo);
            ESRtFldStd s = new ESRtFldStd { StdId = stdId, StdType = type };
            for (int i = 0; i < bind.RecordNum; i++)
                _AddBind(s, bind.GetFldValue<int>("PartId", i), bind.GetFldValue<int>("BindRtfId", i), bind.GetFldValue<int>("BindRttId", i));
            x.FldStdList.Clear();
            x.FldStdList.Add(s);
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtFieldRepo.GetIdPart: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    /// <summary>
    /// A part of standard s taken from field rtfId of table rttId: an automatic number's part is
    /// the case's variable.
    /// </summary>
    private static void _AddBind(ESRtFldStd s, int partId, int rtfId, int rttId)
    {
        if (s.StdType == CESEnum_StdType.stdAutoId)
            s.BindList.Add(partId, CESEnum_IdPartType.thisCaseVar, bindRtfId: rtfId, bindRttId: rttId);
        else
            s.BindList.Add(partId, "", rtfId, "", rttId);
    }
    #endregion

    #region specs
    /// <summary>
    /// Verifies an expression and builds its spec, with the tables and fields renamed as the
    /// name pairs say; rela gets the tables and fields it uses.
    /// </summary>
    private string _MakeSpec(string expr, string replaceDtNames, string replaceFldNames, ref ESType_RuleRelation rela)
    {
        if (string.IsNullOrEmpty(expr))
            return "";
        if (m_oExp == null)
        {
            m_oExp = new ClESRule.CESExpresstion();
            m_oExp.Connect(st.server, st.port, st.getProxyInfo(), st.db, st.token, (int)st.dbmsType,
                (int)st.dbDriverType, st.isLocal != 0, st.isWeb, st.loginInfo.sesId);
        }
        m_oExp.FormDataIn = 1;
        if (!string.IsNullOrEmpty(replaceDtNames) || !string.IsNullOrEmpty(replaceFldNames))
            m_oExp.ReplaceDtOrDfNames(replaceDtNames, replaceFldNames);
        string norm = "";
        if (!m_oExp.Verify((ClESRule.ESRuleDataType)4, expr, ref norm))
            throw new ESUserInputException(m_oExp.ErrDescription);
        string inner = "", txt = "", spec = "";
        if (!m_oExp.GetSpec(norm, (int)st.dbmsType, ref inner, ref spec, ref txt, true))
            throw new ESUserInputException(m_oExp.ErrDescription);
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(inner);
        foreach (XmlElement node in doc.SelectNodes("//tag"))
        {
            if (node.HasAttribute("dtId"))
                Pubfunc.f_appItemToList(node.GetAttribute("dtId"), ref rela.RelaDataTables, ",");
            if (node.HasAttribute("fldId"))
                Pubfunc.f_appItemToList(node.GetAttribute("fldId"), ref rela.RelaDataFields, ",");
        }
        return spec;
    }

    /// <summary>
    /// Builds again the not-null specs of the fields rtfIds of table rttId, after a rename.
    /// </summary>
    internal void UpdateNotNullCond(int rttId, string rtfIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(rtfIds))
            return;
        foreach (ESRtField f in GetAll_(rtfIds))
        {
            if (rttId != 0 && f.RttId != rttId || string.IsNullOrEmpty(f.NotNullCond.Cond))
                continue;
            ESType_RuleRelation rela = new ESType_RuleRelation();
            f.NotNullCond.Cond = RulePubFunc.ReplaceNameInExpr(f.NotNullCond.Cond, replaceDtName, replaceFldNames);
            f.NotNullCond.Spec = _MakeSpec(f.NotNullCond.Cond, replaceDtName, replaceFldNames, ref rela);
            UpdateProp_(f, "NotNullCond,NotNullSpec");
        }
    }

    /// <summary>
    /// Builds again the open-condition specs of the links of the fields rtfIds after a rename.
    /// </summary>
    internal void UpdateLinkOpCond(string rtfIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(rtfIds))
            return;
        foreach (ESRtField f in GetAll_(rtfIds))
        {
            ESType_RuleRelation rela = new ESType_RuleRelation();
            f.OpCondSpecLinkRt = f.FldLinks.GetLinkOpSpec_(m_oConnState, f.RtId, f.Id, ref rela, replaceDtName, replaceFldNames);
            UpdateProp_(f, "LinkOpSpec");
        }
    }

    /// <summary>
    /// Renames tables and fields in the open conditions of the standards bound to rtfIds.
    /// </summary>
    internal void UpdateStdOpCond(string rtfIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(rtfIds))
            return;
        foreach (ESRtField f in GetAll_(rtfIds))
        {
            foreach (ESRtFldStd s in f.FldStdList)
                s.OpCond = RulePubFunc.ReplaceNameInExpr(s.OpCond, replaceDtName, replaceFldNames);
            if (!_SaveSubs(f))
                ThrowError(ErrInfo);
        }
    }

    /// <summary>
    /// Builds again the specs of the fields rtfIds of ts (links and not-null conditions).
    /// </summary>
    internal bool RefreshSpecOnFlds_(ref ESRtTables ts, string rtfIds)
    {
        try
        {
            if (string.IsNullOrEmpty(rtfIds))
                return true;
            foreach (string id in rtfIds.Split(','))
            {
                ESRtField f = ts.FindFld(int.Parse(id));
                if (f == null)
                    continue;
                if (!string.IsNullOrEmpty(f.NotNullCond.Cond) && !SaveNotNullCond(ref f))
                    return false;
                if (f.LinkType != Enum_LinkType.enolink && !SaveLink(ref f))
                    return false;
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtFieldRepo.RefreshSpecOnFlds_: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    #endregion

    #region encryption
    /// <summary>
    /// Saves the changed encryption setting of a field and turns its stored values into cipher
    /// text or back.
    /// </summary>
    public bool EncryptChange(ref ESRtField x, bool tabCreated = true)
    {
        bool trans = false;
        try
        {
            BeginTrans(ref trans);
            ESDBFieldRepo fac = new ESDBFieldRepo();
            fac.JoinTrans(this);
            fac.UpdateProp_(x.BaseFld_, "DataEncrypt,DataDecrypt");
            if (tabCreated)
            {
                ESRtFields one = new ESRtFields();
                one.Add(x);
                DataEncrypt(x.DtName, one, Enum_DataEncrypt_TriggerType.ByEncryptChange);
            }
            bool r = CommitTrans(ref trans);
            if (r)
            {
                x.DataEncrypt_0 = x.DataEncrypt;
                x.DataDecrypt_0 = x.DataDecrypt;
            }
            return r;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtFieldRepo.EncryptChange: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    /// <summary>
    /// Rewrites the text values of table dtName for the fields that are encrypted: on a change of
    /// the setting the changed fields are encrypted or decrypted, otherwise plain values of the
    /// encrypted fields become cipher text (values already encrypted stay). The rows are those
    /// of the case rcId when it is given, and the work-item and backup copies are done too when
    /// withCopies is set. A cross table keys its rows by row and column.
    /// </summary>
    public void DataEncrypt(string dtName, ESRtFields flds, Enum_DataEncrypt_TriggerType triggerType,
        bool inCase = false, bool isCross = false, string rcId = "", bool withCopies = false, string where = "")
    {
        List<ESRtField> todo = new List<ESRtField>();
        foreach (ESRtField f in flds)
        {
            if (f.IsVirtual || (f.BaseType != CESEnum_BaseType.esBaseTypeString && f.BaseType != CESEnum_BaseType.esBaseTypeNText))
                continue;
            if (triggerType == Enum_DataEncrypt_TriggerType.ByEncryptChange ? f.DataEncrypt != f.DataEncrypt_0 : f.DataEncrypt)
                todo.Add(f);
        }
        if (todo.Count == 0 || string.IsNullOrEmpty(dtName))
            return;
        List<string> tables = new List<string> { dtName };
        if (withCopies)
        {
            foreach (string t in new[] { dtName + "_wi", dtName + "_bak" })
                if (DBHelper.CheckTableExists(m_oDba, t))
                    tables.Add(t);
        }
        string keys = "ExcelServerRcId,ExcelServerRn" + (isCross ? ",ExcelServerCn" : "");
        foreach (string table in tables)
        {
            foreach (ESRtField f in todo)
            {
                string sql = "select " + keys + "," + f.Name + " from " + table;
                cESParams ps = new cESParams();
                if (inCase && !string.IsNullOrEmpty(rcId))
                {
                    sql += " where ExcelServerRcId = ?";
                    ps.SetText(0, "ExcelServerRcId", rcId);
                }
                else if (!string.IsNullOrEmpty(where))
                {
                    sql += " where " + where;
                }
                IESRecordset rs = m_oDba.ExecQuery(sql, ps);
                while (!rs.eof)
                {
                    string v = rs.get_fieldsText(f.Name, "");
                    string nv = f.DataEncrypt ? DBHelper.DataEncryptSM4(v) : DBHelper.DataDecryptSM4(v);
                    if (nv != v)
                    {
                        string upd = "update " + table + " set " + f.Name + " = ? where ExcelServerRcId = ? and ExcelServerRn = ?" + (isCross ? " and ExcelServerCn = ?" : "");
                        cESParams up = new cESParams();
                        up.SetText(0, f.Name, nv);
                        up.SetText(1, "ExcelServerRcId", rs.get_fieldsText("ExcelServerRcId", ""));
                        up.SetInt(2, "ExcelServerRn", rs.get_fieldsInt("ExcelServerRn", 0));
                        if (isCross)
                            up.SetInt(3, "ExcelServerCn", rs.get_fieldsInt("ExcelServerCn", 0));
                        m_oDba.ExecSql(ref upd, up);
                    }
                    rs.MoveNext();
                }
            }
        }
    }
    #endregion

    #region import
    /// <summary>
    /// Reads the properties of a field from its element of an exported template and saves them;
    /// hasErr is set (and the error kept) when the field cannot be saved, so that the import goes
    /// on with the next field.
    /// </summary>
    internal void FldPropFromXml_(XmlElement fldNode, ref ESRtField fld, string tableName, object tabInfo, string folder,
        ref bool hasErr, string replaceDtName = "")
    {
        try
        {
            int id = fld.Id, rttId = fld.RttId, fldId = fld.BaseFldId;
            string rtId = fld.RtId, name = fld.Name, dtName = fld.DtName;
            fld.FromXml(fldNode);
            fld.Id = id;
            fld.RttId = rttId;
            fld.BaseFldId = fldId;
            fld.RtId = rtId;
            fld.Name = name;
            fld.DtName = dtName;
            if (!string.IsNullOrEmpty(replaceDtName))
                fld.NotNullCond.Cond = RulePubFunc.ReplaceNameInExpr(fld.NotNullCond.Cond, replaceDtName, "");
            _FldPropFromXml_link(fldNode, ref fld, tableName, tabInfo);
            UpdateProp_(fld, "FldAlias,FldPrompt,FillPrompt,IfHidden,NoClear,Locked,IsFindFld,NotNull,NotNullCond,NotNullDistinct,OrdNo,OrdType,GrpNo,GrpOrdType,GrpSortFlds,Overprint,NotPrint,FldSpecial,IsMerge,DFApplyToStdList,DataFormat,HeadMark,IsIndex");
            if (fld.LinkType != Enum_LinkType.enolink && !SaveLink(ref fld))
                hasErr = true;
        }
        catch (Exception e)
        {
            hasErr = true;
            PushErr("Error in ESRtFieldRepo.FldPropFromXml_(" + tableName + "." + fld.Name + "): " + e.Message);
        }
    }

    /// <summary>
    /// Reads the links of a field (its FldLinks element, as ESRtField.ToXml_ writes it) into fld;
    /// the linked template is found by its name.
    /// </summary>
    internal void _FldPropFromXml_link(XmlElement fldNode, ref ESRtField fld, string tableName, object tabInfo)
    {
        fld.FldLinks.Clear();
        fld.LinkType = (Enum_LinkType)Pubfunc.getNodeAttr(fldNode, "LinkType", 0);
        XmlElement links = (XmlElement)fldNode.SelectSingleNode("FldLinks");
        if (links == null)
            return;
        foreach (XmlElement n in links.SelectNodes("FldLink"))
        {
            ESRtFldLink l = new ESRtFldLink();
            l.LinkRtName = Pubfunc.getNodeAttr(n, "LinkRtName", "");
            l.LinkToUrlDesc = Pubfunc.getNodeAttr(n, "LinkUrl", "");
            l.LinkToUrl = l.LinkToUrlDesc;
            l.LinkParaDesc = Pubfunc.getNodeAttr(n, "LinkPara", "");
            l.LinkPara = l.LinkParaDesc;
            l.LinkEditMode = (CESEnum_linkOpenType)Pubfunc.getNodeAttr(n, "LinkEditMode", 0);
            l.LinkIgnoreFill = Pubfunc.getNodeAttr(n, "LinkIgnoreFill", 0) == 1;
            l.OpCond = Pubfunc.getNodeAttr(n, "opCond", "");
            l.CheckAuth = Pubfunc.getNodeAttr(n, "CheckAuth", 0) == 1;
            l.CloseOriCase = Pubfunc.getNodeAttr(n, "CloseOriCase", 0) == 1;
            l.SaveOriCase = Pubfunc.getNodeAttr(n, "SaveOriCase", 0) == 1;
            if (!string.IsNullOrEmpty(l.LinkRtName))
            {
                cESParams ps = new cESParams();
                ps.SetText(0, "RtName", l.LinkRtName);
                IESRecordset rs = m_oDba.ExecQuery("select RtId from ES_Tmp where RtName = ?", ps);
                if (!rs.eof)
                    l.LinkRtId = rs.get_fieldsText("RtId", "");
            }
            fld.FldLinks.Add(l.LinkRtName, l, 0);
        }
    }
    #endregion
}
