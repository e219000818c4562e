/*
 * Holds one field of a row type: where it sits on a sheet (a cell rectangle plus sheet and
 * row-type ids), how it behaves on input, sorting, grouping, printing and fingerprint matching,
 * and its attached standards and links. The data-table column side (name, types, key flag, length,
 * virtual and encryption flags) is not stored here but passed through to a private ESDBField,
 * which is also exposed internally as BaseFld_. ToXml_ writes all of this into one element,
 * nesting the base field's own XML, and FromXml reads back the field attributes plus those of its
 * Field child. AfterSave_ copies the current Id, name, inner type, key and virtual flags into
 * their _0 counterparts.
 */
using System.Xml;

namespace ESCore;

/// <summary>
/// 打印机模板行类型中的一个字段
/// 必知:
///	1 在打印机模板行类型中使用的字段都是给字段编了号的(而不是名称),而且编号是自动增加的(尽管实际上可以改).
/// 2 字段整个是给打印机模板行类型用的，但是(字段的定义部分)却是放在数据表中的 
/// 3 放在数据表中的好处是,这样整条完整的字段信息可以同时写入(而不像放到程序之外,那样需要分开写到多处去)
/// 4 但是在数据表中保存的都是单个的字段属性，理解字段的方法是把它们联合起来的，就是说作为一个整体来看待
/// </summary>
public class ESRtField : BOItem
{
    // Fields
    private ESRtFldStds m_oFldStdList = new();
    /// <summary>
    /// Backs LinkType and FldLinks; ToXml_ writes one FldLink element for each item it yields.
    /// </summary>
    private ESRtFldLinks m_oFldLinks = new();
    /// <summary>
    /// Single backing object for every pass-through property below and for BaseFld_; it is created
    /// with the field and not replaced, so changes through either path land in the same object.
    /// </summary>
    private ESDBField m_oBaseFld = new();
    public string RtId = "";
    public int D;//所在表单套红文版
    public int SheetId;//所在表单套红sheet
    public int RttId;//所在行类型
    public int HeadMark;//表头标记
    public bool NotNull;
    public ESRtFldNotNullCond NotNullCond = new();
    /// <summary>
    /// OverlapWith treats Rf..Rt as an inclusive row range and Cf..Ct as an inclusive column range
    /// of one rectangle on the sheet.
    /// </summary>
    public int Rf;
    public int Rt;
    public int Cf;
    public int Ct;
    public bool IsIndex;
    public string DataRng = "";
    public bool Hidden;
    public bool NoClear;
    public bool Locked;
    /// <summary>
    /// Starts as true here, but FromXml sets it to false when the IsFindFld attribute is absent,
    /// because its default there is 0.
    /// </summary>
    public bool IsFindFld = true;
    public string Alias = "";
    public string Prompt = "";
    public string FillPrompt = "";
    public int OrdNo;
    public CESEnum_OrdType OrdType;
    public int GrpNo;
    public CESEnum_OrdType GrpOrdType;
    public string GrpSortFlds = "";
    public bool OverPrint;
    public bool NoPrint;
    public bool FldSpecial;//特殊字段
    public bool IsMerge;
    public int MergeDependFld;
    /// <summary>
    /// ToXml_ writes this name, not the int MergeDependFld, under the attribute "MergeDependFld",
    /// and FromXml reads it back into this string.
    /// </summary>
    public string MergeDependFldName = "";
    public bool DFApplyToStdList;
    public string DataFormat = "";
    public string IgnoreChar = "";
    public bool InputFingerPrint;//是否比对
    public CESEnum_RtnTypeOnFpMatched RtnTypeOnFpMatched;
    public CESEnum_ScopeOfFpMatch ScopeOfFpMatch;
    public int RtfIdForFpMatch;
    public CESEnum_FldMeanForFpMatch FldMeanForFpMatch;
    /// <summary>
    /// Only when this is 1 does ToXml_ write the FpTmpTableName, FpTmpFldName and ShowFldName
    /// strings; the int fields below are not written.
    /// </summary>
    public int FpTmpSource;  //暂定 0-本表单 1-自定义临时表 2-数据字典表
    public int FpTmpTable;  //字段对应的临时表id
    public int FpTmpFldId;  //关键全匹配字段
    public int ShowFld;  //用于展示的字段
    public string RtnOnFpMatched = "";
    public string RtnOnFpMatchFail = "";
    public bool FilterNoMatch;
    public bool ChgLinkOpCond;
    public bool DateAutoPopup = true;
    public bool DispTotal = true;

    // Properties
    public int DtId
    {
        // The setter is internal, so code outside the assembly can read but not change the table
        // id.
        get => m_oBaseFld.DtId;
        internal set => m_oBaseFld.DtId = value;
    }

    public string DtName
    {
        get => m_oBaseFld.DtName;
        set => m_oBaseFld.DtName = value;
    }

    public string DtRefName
    {
        get => m_oBaseFld.DtRefName;
        set => m_oBaseFld.DtRefName = value;
    }

    public int BaseFldId
    {
        get => m_oBaseFld.Id;
        set => m_oBaseFld.Id = value;
    }

    public CESEnum_BaseType BaseType
    {
        get => m_oBaseFld.BaseType;
        set => m_oBaseFld.BaseType = value;
    }

    public string DataType
    {
        get => m_oBaseFld.DataType;
        set => m_oBaseFld.DataType = value;
    }

    public string InnerType
    {
        get => m_oBaseFld.InnerType;
        set => m_oBaseFld.InnerType = value;
    }

    public bool IsIdentity
    {
        get => m_oBaseFld.IsIdentity;
        set => m_oBaseFld.IsIdentity = value;
    }

    public string Name
    {
        get => m_oBaseFld.Name;
        set => m_oBaseFld.Name = value;
    }

    /// <summary>
    /// Read-only here; AfterSave_ updates it through BaseFld_.Name_0.
    /// </summary>
    public string Name_0 => m_oBaseFld.Name_0;

    public string RealName
    {
        get => m_oBaseFld.RealName;
        set => m_oBaseFld.RealName = value;
    }

    public bool IsPk
    {
        get => m_oBaseFld.IsPk;
        set => m_oBaseFld.IsPk = value;
    }

    public string PicType
    {
        get => m_oBaseFld.PicType;
        set => m_oBaseFld.PicType = value;
    }

    public int L
    {
        get => m_oBaseFld.L;
        set => m_oBaseFld.L = value;
    }

    /// <summary>
    /// Kept on this object, unlike BaseFldId which lives in the base field; LocalName and the "Id"
    /// XML attribute are built from it.
    /// </summary>
    public int Id
    {
        get;
        internal set;
    }

    /// <summary>
    /// Set from Id in AfterSave_, so it holds the Id seen at the last AfterSave_ call.
    /// </summary>
    public int Id_0
    {
        get;
        internal set;
    }

    public int No
    {
        get => m_oBaseFld.No;
        set => m_oBaseFld.No = value;
    }

    public string FullName
    {
        get;
        internal set;
    }

    /// <summary>
    /// 是否虚字段
    /// </summary>
    public bool IsVirtual
    {
        get => BaseFld_.IsVirtual;
        set => BaseFld_.IsVirtual = value;
    }

    public bool IsVirtual_0 => BaseFld_.IsVirtual_0;

    /// <summary>
    /// 是否是附件绑定字段
    /// </summary>
    public bool IsBindAttch { get; set; }

    /// <summary>
    /// 本地化名字
    /// </summary>
    public string LocalName => "F" + Id;

    /// <summary>
    /// 是否已加密
    /// </summary>
    public bool DataEncrypt
    {
        get => BaseFld_.DataEncrypt;
        set => BaseFld_.DataEncrypt = value;
    }

    public bool DataEncrypt_0
    {
        get => BaseFld_.DataEncrypt_0;
        set => BaseFld_.DataEncrypt_0 = value;
    }

    public bool DataDecrypt
    {
        get => BaseFld_.DataDecrypt;
        set => BaseFld_.DataDecrypt = value;
    }

    public bool DataDecrypt_0
    {
        get => BaseFld_.DataDecrypt_0;
        set => BaseFld_.DataDecrypt_0 = value;
    }

    public bool IsUrl { get; set; }

    public string FileSizeLimit
    {
        get;
        internal set;
    } = "";

    public string FileExt
    {
        get;
        internal set;
    }

    public CESEnum_TimeFmt TimeFmt
    {
        get;
        internal set;
    }

    public int LocType
    {
        get;
        internal set;
    }

    public bool Is2dBarcode { get; set; }

    public bool IsSignature { get; set; }

    public bool IsOCR { get; set; }

    public CESEnum_SpecialBaseType SpecialBaseType
    {
        get;
        internal set;
    }

    /// <summary>
    /// 导出XML通用规范时FILES特殊数据类型时会用到
    /// </summary>
    public bool AutoCompress
    {
        get;
        internal set;
    }

    public CESEnum_StdType StdType
    {
        // Derived from the standards list: none gives unknown, more than one gives stdDynamic, a
        // single standard with a non-empty OpCond also gives stdDynamic, and only a single
        // unconditioned standard reports its own StdType.
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return CESEnum_StdType.unknown;
            }

            if (m_oFldStdList.Count > 1)
            {
                return CESEnum_StdType.stdDynamic;
            }

            if (!string.IsNullOrEmpty(m_oFldStdList.Item(0).OpCond))
            {
                return CESEnum_StdType.stdDynamic;
            }

            return m_oFldStdList.Item(0).StdType;
        }
    }

    public Enum_LinkType LinkType
    {
        get => m_oFldLinks.LinkType;
        set => m_oFldLinks.LinkType = value;
    }

    /// <summary>
    /// Replacing the list changes every value derived from it below (StdType, HasBindFld, StdId and
    /// the rest), since none of them is cached.
    /// </summary>
    public ESRtFldStds FldStdList
    {
        get => m_oFldStdList;
        set => m_oFldStdList = value;
    }

    /// <summary>
    /// True only with exactly one standard: always for 2D barcode, info-collection and OCR
    /// standards, and for an auto-id standard only when at least one of its binds is of type
    /// thisCaseVar.
    /// </summary>
    public bool HasBindFld
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return false;
            }

            if (m_oFldStdList.Count > 1)
            {
                return false;
            }

            var fldStd = m_oFldStdList.Item(0);
            if (fldStd.StdType == CESEnum_StdType.std2dBarcode)
            {
                return true;
            }

            if (fldStd.StdType == CESEnum_StdType.stdInfoCollection)
            {
                return true;
            }

            if (fldStd.StdType == CESEnum_StdType.stdOCR)
            {
                return true;
            }

            if (fldStd.StdType == CESEnum_StdType.stdAutoId)
            {
                foreach (ESRtFldStd_BindTo bind in fldStd.BindList)
                {
                    if (bind.Type == CESEnum_IdPartType.thisCaseVar)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    public ESRtFldStdBindList FldIdBinds
    {
        // With no standards this returns a new empty list each time, so callers can iterate
        // without a check but anything added to it is not kept; with several standards only the
        // first one's binds are used.
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return new ESRtFldStdBindList();
            }

            return m_oFldStdList[0].BindList;
        }
    }

    public string StdName
    {
        // Passes each standard's name to Pubfunc.f_appItemToList with "," as separator; an empty
        // list yields "".
        get
        {
            var re = "";
            foreach (var fldStd in m_oFldStdList)
            {
                Pubfunc.f_appItemToList(fldStd.StdName, ref re, ",", false);
            }

            return re;
        }
    }

    /// <summary>
    /// This and the accessors below read only the first standard; with no standards they fall back
    /// to 0, false or "".
    /// </summary>
    public int StdId
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return 0;
            }

            return m_oFldStdList[0].StdId;
        }
    }

    /// <summary>
    /// Unlike its neighbours, this falls back to true when there are no standards.
    /// </summary>
    public bool StdMia
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return true;
            }

            return m_oFldStdList[0].StdMia;
        }
    }

    public bool TreeSeparateFill
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return false;
            }

            return m_oFldStdList[0].TreeSeparateFill;
        }
    }

    public bool MultiSel
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return false;
            }

            return m_oFldStdList[0].MultiSel;
        }
    }

    public bool CheckDescendant
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return false;
            }

            return m_oFldStdList[0].CheckDescendant;
        }
    }

    public string StdFilter
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return "";
            }

            return m_oFldStdList[0].StdFilter;
        }
    }

    public string StdFilterSpec
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return "";
            }

            return m_oFldStdList[0].StdFilterSpec;
        }
    }

    public string ListFill
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return "";
            }

            return m_oFldStdList[0].ListFill;
        }
    }

    public string ListGrpSpec
    {
        get
        {
            if (m_oFldStdList.Count == 0)
            {
                return "";
            }

            return m_oFldStdList[0].ListGrpSpec;
        }
    }

    public ESRtFldLinks FldLinks => m_oFldLinks;

    /// <summary>
    /// Backed by _propBinds, which is created with the object.
    /// </summary>
    public ESRtFldPropBinds PropBinds => _propBinds;

    // Methods
    internal override void AfterSave_()
    {
        // Marks the field as present in the database after copying the current values into the _0
        // snapshots.
        Id_0 = Id;
        BaseFld_.Name_0 = Name;
        BaseFld_.InnerType_0 = InnerType;
        BaseFld_.IsPk_0 = IsPk;
        BaseFld_.IsVirtual_0 = IsVirtual;
        ExistsInDB = true;
    }

    /// <summary>
    /// Two fields overlap only when they share RtId and SheetId, are not the same field (same Id
    /// and Name), and their cell rectangles intersect on both rows and columns.
    /// </summary>
    public bool OverlapWith(ESRtField f)
    {
        if (RtId != f.RtId)
        {
            return false;
        }

        if (SheetId != f.SheetId)
        {
            return false;
        }

        // 对自己不算
        if (Id == f.Id && Name == f.Name)
        {
            return false;
        }

        // Inclusive intervals meet when one's start lies inside the other, assuming each from is
        // not above its to; e.g. rows 2..5 against 4..8 give 2<=4<=5, so true.
        var bRow = Rf <= f.Rf && f.Rf <= Rt || f.Rf <= Rf && Rf <= f.Rt;
        // Columns 1..1 against 3..3 fail both tests (3 is not <=1, 1 is not >=3), so those two
        // fields would not overlap even if their rows do.
        var bCol = Cf <= f.Cf && f.Cf <= Ct || f.Cf <= Cf && Cf <= f.Ct;
        // The non-short-circuit & gives the same result here because both flags are already
        // computed.
        if (bRow & bCol)
        {
            return true;
        }

        return false;
    }

    internal ESDBField BaseFld_ => m_oBaseFld;

    internal XmlElement ToXml_(XmlDocument xml)
    {
        // Builds one Field element with all settings as attributes, booleans written as "1" or "0"
        // and enums as their int value, then appends child elements for links, the base field,
        // property binds, standards and id parts in that order.
        var fldNode = xml.CreateElement("Field");
        // StdType is computed from FldStdList at this moment, not stored.
        fldNode.SetAttribute("StdType", ((int)StdType).ToString());
        // No comes from the base field, so the row-type field number is written as RtfNo.
        fldNode.SetAttribute("RtfNo", No.ToString());
        fldNode.SetAttribute("SheetId", SheetId.ToString());
        fldNode.SetAttribute("DataRng", DataRng);
        fldNode.SetAttribute("Rf", Rf.ToString());
        fldNode.SetAttribute("Rt", Rt.ToString());
        fldNode.SetAttribute("Cf", Cf.ToString());
        fldNode.SetAttribute("Ct", Ct.ToString());
        fldNode.SetAttribute("IsIndex", IsIndex ? "1" : "0");
        fldNode.SetAttribute("FullName", FullName);
        fldNode.SetAttribute("NotNull", NotNull ? "1" : "0");
        fldNode.SetAttribute("NotNullCond", NotNullCond.Cond);
        fldNode.SetAttribute("NotNullCondSpec", NotNullCond.Spec);
        fldNode.SetAttribute("NotNullCondDistinct", NotNullCond.Distinct ? "1" : "0");
        fldNode.SetAttribute("IfHidden", Hidden ? "1" : "0");
        fldNode.SetAttribute("NoClear", NoClear ? "1" : "0");
        fldNode.SetAttribute("Locked", Locked ? "1" : "0");
        fldNode.SetAttribute("FldAlias", Alias);
        fldNode.SetAttribute("FldPrompt", Prompt);
        fldNode.SetAttribute("FillPrompt", FillPrompt);
        fldNode.SetAttribute("HeadMark", HeadMark.ToString());
        fldNode.SetAttribute("OrdNo", OrdNo.ToString());
        fldNode.SetAttribute("OrdType", ((int)OrdType).ToString());
        fldNode.SetAttribute("GrpNo", GrpNo.ToString());
        fldNode.SetAttribute("GrpOrdType", ((int)GrpOrdType).ToString());
        fldNode.SetAttribute("GrpSortFlds", GrpSortFlds);
        fldNode.SetAttribute("IsFindFld", IsFindFld ? "1" : "0");
        fldNode.SetAttribute("Name", Name);
        fldNode.SetAttribute("LinkType", ((int)LinkType).ToString());
        fldNode.SetAttribute("IsMerge", IsMerge ? "1" : "0");
        fldNode.SetAttribute("MergeDependFld", MergeDependFldName);
        fldNode.SetAttribute("Id", Id.ToString());
        fldNode.SetAttribute("FldSpecial", FldSpecial ? "1" : "0");
        fldNode.SetAttribute("InputFingerPrint", InputFingerPrint ? "1" : "0");
        fldNode.SetAttribute("RtnTypeOnFpMatched", ((int)RtnTypeOnFpMatched).ToString());
        fldNode.SetAttribute("RtnOnFpMatched", RtnOnFpMatched);
        fldNode.SetAttribute("RtnOnFpMatchFail", RtnOnFpMatchFail);
        fldNode.SetAttribute("ScopeOfFpMatch", ((int)ScopeOfFpMatch).ToString());
        fldNode.SetAttribute("RtfIdForFpMatch", RtfIdForFpMatch.ToString());
        fldNode.SetAttribute("FldMeanForFpMatch", ((int)FldMeanForFpMatch).ToString());
        fldNode.SetAttribute("FpTmpSource", FpTmpSource.ToString());
        // Written from L, the base field's length.
        fldNode.SetAttribute("Len", L.ToString());
        fldNode.SetAttribute("FldId", BaseFldId.ToString());
        fldNode.SetAttribute("IsVirtual", IsVirtual ? "1" : "0");
        fldNode.SetAttribute("DateAutoPopup", DateAutoPopup ? "1" : "0");
        fldNode.SetAttribute("DataEncrypt", DataEncrypt ? "1" : "0");
        fldNode.SetAttribute("DataDecrypt", DataDecrypt ? "1" : "0");

        // Only the names are written for source 1; for any other FpTmpSource these three
        // attributes are left out.
        if (FpTmpSource == 1)
        {
            fldNode.SetAttribute("FpTmpTable", FpTmpTableName);
            fldNode.SetAttribute("FpTmpFld", FpTmpFldName);
            fldNode.SetAttribute("ShowFld", ShowFldName);
        }

        fldNode.SetAttribute("DataFormat", DataFormat);
        fldNode.SetAttribute("DFApplyToStdList", DFApplyToStdList ? "1" : "0");
        fldNode.SetAttribute("OverPrint", OverPrint ? "1" : "0");
        fldNode.SetAttribute("NoPrint", NoPrint ? "1" : "0");
        fldNode.SetAttribute("DispTotal", DispTotal ? "1" : "0");
        // The FldLinks element is always appended, even when there are no links.
        var fldLinksNode = xml.CreateElement("FldLinks");
        fldNode.AppendChild(fldLinksNode);
        XmlElement linknode = null;
        foreach (ESRtFldLink link in FldLinks)
        {
            linknode = xml.CreateElement("FldLink");
            fldLinksNode.AppendChild(linknode);
            linknode.SetAttribute("LinkRtName", link.LinkRtName);
            linknode.SetAttribute("LinkUrl", link.LinkToUrlDesc);
            linknode.SetAttribute("LinkEditMode", ((int)(link.LinkEditMode)).ToString());
            linknode.SetAttribute("LinkIgnoreFill", link.LinkIgnoreFill ? "1" : "0");
            linknode.SetAttribute("opCond", link.OpCond);
            linknode.SetAttribute("CheckAuth", link.CheckAuth ? "1" : "0");
            linknode.SetAttribute("LinkPara", link.LinkParaDesc);
            linknode.SetAttribute("CloseOriCase", link.CloseOriCase ? "1" : "0");
            linknode.SetAttribute("SaveOriCase", link.SaveOriCase ? "1" : "0");
        }
        
        // This must run before the dataType lookup below, because that lookup searches beneath
        // fldNode and can only find what this call has appended.
        fldNode.AppendChild(BaseFld_.ToXml_(xml));
        if (!BaseFld_.DataTypePreDefined)
        {
            // The extra attributes are added only if the appended element is named Field and has a
            // dataType child; otherwise this returns null and they are skipped.
            var typenode = fldNode.SelectSingleNode("Field/dataType");
            if (typenode != null)
            {
                typenode.Attributes.Append(xml.CreateAttribute("IgnoreChar")).Value = IgnoreChar;
                typenode.Attributes.Append(xml.CreateAttribute("FileSizeLimit")).Value = FileSizeLimit;
                typenode.Attributes.Append(xml.CreateAttribute("FileExt")).Value = FileExt;
                // IsMulti is "1" only for the files special base type.
                typenode.Attributes.Append(xml.CreateAttribute("IsMulti")).Value =
                    SpecialBaseType == CESEnum_SpecialBaseType.files ? "1" : "0";
                typenode.Attributes.Append(xml.CreateAttribute("AutoCompress")).Value = AutoCompress ? "1" : "0";
            }
        }

        // The fldPropBinds element is written only when there is at least one bind.
        if (PropBinds != null && PropBinds.Count > 0)
        {
            var bindsNode = xml.CreateElement("fldPropBinds");
            fldNode.AppendChild(bindsNode);
            XmlElement bindItemNode = null;
            foreach (ESRtFldPropBind bind in PropBinds)
            {
                bindItemNode = xml.CreateElement("item");
                bindsNode.AppendChild(bindItemNode);
                bindItemNode.SetAttribute("type", ((int)bind.Type).ToString());
                bindItemNode.SetAttribute("bindRtfName", bind.BindRtfName.ToString());
            }
        }

        // StdType is unknown only with an empty standards list, in which case HasBindFld is false
        // too, so returning here skips both FldStds and idParts.
        if (StdType == CESEnum_StdType.unknown)
        {
            return fldNode;
        }

        var stdsNode = xml.CreateElement("FldStds");
        fldNode.AppendChild(stdsNode);
        XmlElement stdNode = null;
        foreach (var fldStd in FldStdList)
        {
            stdNode = xml.CreateElement("FldStd");
            stdsNode.AppendChild(stdNode);
            stdNode.SetAttribute("StdName", fldStd.StdName);
            stdNode.SetAttribute("StdType", ((int)fldStd.StdType).ToString());
            stdNode.SetAttribute("TreeSeparateFill", fldStd.TreeSeparateFill ? "1" : "0");
            stdNode.SetAttribute("StdIsMultiSel", fldStd.MultiSel ? "1" : "0");
            stdNode.SetAttribute("AutoPopup", fldStd.AutoPopup.ToString());
            stdNode.SetAttribute("StdFilter", fldStd.StdFilter);
            stdNode.SetAttribute("stdValRefresh", fldStd.StdValRefresh ? "1" : "0");
            stdNode.SetAttribute("opCond", fldStd.OpCond);
            stdNode.SetAttribute("autoIdGen", ((int)fldStd.AutoIdGen).ToString());
            stdNode.SetAttribute("noBindNoId", fldStd.NoBindNoId ? "1" : "0");
            stdNode.SetAttribute("newIdBindChg", fldStd.NewIdBindChg ? "1" : "0");
            stdNode.SetAttribute("filterNoMatch", fldStd.FilterNoMatch ? "1" : "0");
            stdNode.SetAttribute("treeRtnType", fldStd.TreeRtnType.ToString());
            stdNode.SetAttribute("useTypeOf2dBarcode", ((int)fldStd.UseTypeOf2dBarcode).ToString());
            stdNode.SetAttribute("BarcodeMia", fldStd.BarcodeMia ? "1" : "0");
            stdNode.SetAttribute("BarcodeContainFldName", fldStd.BarcodeContainFldName ? "1" : "0");
            stdNode.SetAttribute("DistinctFromSelf", fldStd.DistinctFromSelf ? "1" : "0");
            stdNode.SetAttribute("CheckDescendant", fldStd.CheckDescendant ? "1" : "0");
            stdNode.SetAttribute("ListFill", fldStd.ListFillDesc);
            stdNode.SetAttribute("StdMia", fldStd.StdMia ? "1" : "0");
            stdNode.SetAttribute("LimitExpand", fldStd.LimitExpand ? "1" : "0");
            stdNode.SetAttribute("MergeFill", fldStd.MergeFill ? "1" : "0");
            stdNode.SetAttribute("SeparatorChar", fldStd.SeparatorChar);
            stdNode.SetAttribute("FillDirect", ((int)fldStd.FillDirect).ToString());
            stdNode.SetAttribute("SortByNode", fldStd.SortByNode ? "1" : "0");
            stdNode.SetAttribute("DropdownMode", fldStd.DropdownMode ? "1" : "0");
            stdNode.SetAttribute("LinkRtName", fldStd.LinkRtName);
            stdNode.SetAttribute("LinkType", ((int)fldStd.LinkType).ToString());
            stdNode.SetAttribute("UseHW", fldStd.FldSign.UseHW ? "1" : "0");
            stdNode.SetAttribute("UseSignPad", fldStd.FldSign.UseSignPad ? "1" : "0");
            stdNode.SetAttribute("BindRtfNames", fldStd.FldSign.BindRtfNames);
            stdNode.SetAttribute("Float", fldStd.FldSign.Float ? "1" : "0");
            stdNode.SetAttribute("Style", fldStd.FldSign.Style);
            // The stored standard XML is parsed into its own document and deep-imported, since a
            // node from another XmlDocument cannot be appended directly; LoadXml throws on
            // malformed text.
            if (!string.IsNullOrEmpty(fldStd.StdXml_))
            {
                var stdDoc = new XmlDocument();
                stdDoc.LoadXml(fldStd.StdXml_);
                stdNode.AppendChild(xml.ImportNode(stdDoc.DocumentElement, true));
            }
        }

        // HasBindFld needs exactly one standard, but a single standard with an OpCond makes
        // StdType stdDynamic, so such a field gets no idParts even when its binds qualify.
        if (HasBindFld)
        {
            if (StdType == CESEnum_StdType.stdAutoId || StdType == CESEnum_StdType.std2dBarcode ||
                StdType == CESEnum_StdType.stdInfoCollection || StdType == CESEnum_StdType.stdOCR)
            {
                var idpartsNode = xml.CreateElement("idParts");
                fldNode.AppendChild(idpartsNode);
                XmlElement idpartNode = null;
                foreach (ESRtFldStd_BindTo bind in FldIdBinds)
                {
                    idpartNode = xml.CreateElement("idPart");
                    idpartsNode.AppendChild(idpartNode);
                    idpartNode.SetAttribute("partId", bind.PartId.ToString());
                    // The table and field names are joined with a dot, e.g. "A" and "B" give
                    // "A.B".
                    idpartNode.SetAttribute("bindRtfName", bind.BindDtName + "." + bind.BindRtfName);
                    // linkRtfName is added only for a 2D barcode field whose first standard's
                    // LinkType is not imStdLink.
                    if (StdType == CESEnum_StdType.std2dBarcode && FldStdList[0].LinkType != Enum_LinkType.imStdLink)
                    {
                        idpartNode.SetAttribute("linkRtfName", bind.Content);
                    }
                }
            }
        }

        return fldNode;
    }

    private void _ParseLinkPara(string linkPara, ref string target, ref int sourceRtfId, ref bool match, ref bool fill)
    {
    }

    /// <summary>
    /// Restores settings from a Field element written by ToXml_; missing attributes take the given
    /// defaults, and flags are true only when the value equals 1.
    /// </summary>
    internal void FromXml(XmlElement fldNode)
    {
        No = Pubfunc.getNodeAttr(fldNode, "RtfNo", 0);
        SheetId = Pubfunc.getNodeAttr(fldNode, "SheetId", 0);
        DataRng = Pubfunc.getNodeAttr(fldNode, "DataRng", "");
        Rf = Pubfunc.getNodeAttr(fldNode, "Rf", 0);
        Rt = Pubfunc.getNodeAttr(fldNode, "Rt", 0);
        Cf = Pubfunc.getNodeAttr(fldNode, "Cf", 0);
        Ct = Pubfunc.getNodeAttr(fldNode, "Ct", 0);
        IsIndex = Pubfunc.getNodeAttr(fldNode, "IsIndex", 0) == 1;
        FullName = Pubfunc.getNodeAttr(fldNode, "FullName", "");
        Hidden = Pubfunc.getNodeAttr(fldNode, "IfHidden", 0) == 1;
        NoClear = Pubfunc.getNodeAttr(fldNode, "NoClear", 0) == 1;
        Locked = Pubfunc.getNodeAttr(fldNode, "Locked", 0) == 1;
        Alias = Pubfunc.getNodeAttr(fldNode, "FldAlias", "");
        Prompt = Pubfunc.getNodeAttr(fldNode, "FldPrompt", "");
        FillPrompt = Pubfunc.getNodeAttr(fldNode, "FillPrompt", "");
        HeadMark = Pubfunc.getNodeAttr(fldNode, "HeadMark", 0);
        OrdNo = Pubfunc.getNodeAttr(fldNode, "OrdNo", 0);
        OrdType = (CESEnum_OrdType)Pubfunc.getNodeAttr(fldNode, "OrdType", 0);
        GrpNo = Pubfunc.getNodeAttr(fldNode, "GrpNo", 0);
        GrpOrdType = (CESEnum_OrdType)Pubfunc.getNodeAttr(fldNode, "GrpOrdType", 0);
        GrpSortFlds = Pubfunc.getNodeAttr(fldNode, "GrpSortFlds", "");
        // When a group number is set but no sort spec was stored, a one-field spec is built from
        // FullName and GrpOrdType, both read above; e.g. FullName "X" with descending order gives
        // <sorts><sort fld="X" desc="1"/></sorts>.
        if (GrpNo != 0 && string.IsNullOrEmpty(GrpSortFlds))
        {
            GrpSortFlds = string.Format("<sorts><sort fld=\"{0}\" {1}/></sorts>", FullName,
                GrpOrdType == CESEnum_OrdType.eOrderByDesc ? "desc=\"1\"" : "");
        }

        IsFindFld = Pubfunc.getNodeAttr(fldNode, "IsFindFld", 0) == 1;
        IsMerge = Pubfunc.getNodeAttr(fldNode, "IsMerge", 0) == 1;
        MergeDependFldName = Pubfunc.getNodeAttr(fldNode, "MergeDependFld", "");
        InputFingerPrint = Pubfunc.getNodeAttr(fldNode, "InputFingerPrint", 0) == 1;
        RtnTypeOnFpMatched = (CESEnum_RtnTypeOnFpMatched)Pubfunc.getNodeAttr(fldNode, "RtnTypeOnFpMatched",
            0);
        RtnOnFpMatched = Pubfunc.getNodeAttr(fldNode, "RtnOnFpMatched", "");
        RtnOnFpMatchFail = Pubfunc.getNodeAttr(fldNode, "RtnOnFpMatchFail", "");
        ScopeOfFpMatch = (CESEnum_ScopeOfFpMatch)Pubfunc.getNodeAttr(fldNode, "ScopeOfFpMatch", 0);
        FldMeanForFpMatch = (CESEnum_FldMeanForFpMatch)Pubfunc.getNodeAttr(fldNode, "FldMeanForFpMatch", 0);
        FpTmpSource = Pubfunc.getNodeAttr(fldNode, "FpTmpSource", 0);
        FpTmpTableName = Pubfunc.getNodeAttr(fldNode, "FpTmpTable", "");
        FpTmpFldName = Pubfunc.getNodeAttr(fldNode, "FpTmpFld", "");
        ShowFldName = Pubfunc.getNodeAttr(fldNode, "ShowFld", "");
        FldSpecial = Pubfunc.getNodeAttr(fldNode, "FldSpecial", 0) == 1;
        DataFormat = Pubfunc.getNodeAttr(fldNode, "DataFormat", "");
        DFApplyToStdList = Pubfunc.getNodeAttr(fldNode, "DFApplyToStdList", 0) == 1;
        BaseFldId = Pubfunc.getNodeAttr(fldNode, "FldId", 0);
        NotNull = Pubfunc.getNodeAttr(fldNode, "NotNull", 0) == 1;
        NotNullCond.Cond = Pubfunc.getNodeAttr(fldNode, "NotNullCond", "");
        NotNullCond.Spec = Pubfunc.getNodeAttr(fldNode, "NotNullCondSpec", "");
        // Defaults to true when the attribute is absent, as do DateAutoPopup and DispTotal below.
        NotNullCond.Distinct = Pubfunc.getNodeAttr(fldNode, "NotNullCondDistinct", 1) == 1;
        OverPrint = Pubfunc.getNodeAttr(fldNode, "OverPrint", 0) == 1;
        NoPrint = Pubfunc.getNodeAttr(fldNode, "NoPrint", 0) == 1;
        
        IsVirtual = Pubfunc.getNodeAttr(fldNode, "IsVirtual", 0) == 1;
        DateAutoPopup = Pubfunc.getNodeAttr(fldNode, "DateAutoPopup", 1) == 1;
        DataEncrypt = Pubfunc.getNodeAttr(fldNode, "DataEncrypt", 0) == 1;
        DataDecrypt = Pubfunc.getNodeAttr(fldNode, "DataDecrypt", 0) == 1;
        DispTotal = Pubfunc.getNodeAttr(fldNode, "DispTotal", 1) == 1;
        // From here on the values come from the Field child element, not from fldNode itself.
        var fldTypeNode = (XmlElement)fldNode.SelectSingleNode("Field");
        DataType = Pubfunc.getNodeAttr(fldTypeNode, "DataType", "");
        BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(fldTypeNode, "BaseType", 0);
        InnerType = Pubfunc.getNodeAttr(fldTypeNode, "InnerType", "");
        IsPk = Pubfunc.getNodeAttr(fldTypeNode, "IfPk", 0) == 1;
        PicType = Pubfunc.getNodeAttr(fldTypeNode, "PicType", "");
        // The same Len attribute is read into both DataLen here and L below.
        BaseFld_.DataLen = Pubfunc.getNodeAttr(fldTypeNode, "Len", 0);
        BaseFld_.Expr = Pubfunc.getNodeAttr(fldTypeNode, "Expr", "");
        IsIdentity = Pubfunc.getNodeAttr(fldTypeNode, "IsIdentity", 0) == 1;
        // The name comes from the FldName attribute of the child element.
        Name = Pubfunc.getNodeAttr(fldTypeNode, "FldName", "");
        RealName = Pubfunc.getNodeAttr(fldTypeNode, "RealName", "");
        BaseFld_.L = Pubfunc.getNodeAttr(fldTypeNode, "Len", 0);
    }

    // Fields
    internal string FpTmpTableName = "";
    internal string FpTmpFldName = "";
    internal string ShowFldName = "";
    public string OpCondSpec = "";
    public string OpCondSpecLinkRt = "";

    /// <summary>
    /// Backing list for PropBinds; ToXml_ writes one item element per entry.
    /// </summary>
    private ESRtFldPropBinds _propBinds = new();
}
