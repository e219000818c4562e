/*
 * Describes a table and its fields at run time, built from an ESRtTable and its ESRtField entries,
 * plus each field's UI input settings. RtTable copies the table and wraps each source field in an
 * RtFld, whose constructor also creates empty Location and UiProp objects. FldUiProp decides how a
 * field is edited: Refresh maps an edit-style code to an input type and source name. Init runs
 * Refresh and then lets the special base type override it, and InputDsName, Hidden and Locked are
 * read back from the resulting type.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Models
{    
    public class RtTable
    {
        public RtTable()
        {
            this.Fields = new RtFlds();
        }

        /// <summary>
        /// Chains to the parameterless constructor so Fields exists before the loop adds to it;
        /// fields keep the source order.
        /// </summary>
        public RtTable(ESRtTable tbl) : this()
        {
            this.Name = tbl.Name;
            // Only a Style value above 1 counts as multi-record.
            this.MultiRecords = (int)tbl.Style > 1;            
            foreach (ESRtField fld in tbl.Fields)
            {
                this.Fields.Add(new RtFld(fld));
            }
            this.RttId = tbl.Id;
        }

        public RtFlds Fields { get; set; }

        /// <summary>
        /// Returns the first field whose name matches exactly, or null when none does.
        /// </summary>
        public RtFld Flds(string fldName)
        {
            return this.Fields.Where(m => m.FldName == fldName).FirstOrDefault();
        }

        /// <summary>
        /// Returns the live list, so changes to the result change this table.
        /// </summary>
        public List<RtFld> Flds()
        {
            return this.Fields;
        }

        /// <summary>
        /// An index outside 0 to FldCount - 1 throws, as the List indexer does.
        /// </summary>
        public RtFld Flds(int index)
        {
            return this.Fields[index];
        }

        public int FldCount { get { return this.Fields.Count; } }

        public bool MultiRecords { get; set; }

        public int RttId { get; set; }

        public void AddFld(RtFld f)
        {
            this.Fields.Add(f);
        }

        public string Name { get; set; }
    }

    public class RtFlds : List<RtFld>
    {
        public RtFlds() : base() { }
    }
    public class RtFld
    {
        public RtFld()
        {
            this.Location = new RtLocation();
            this.UiProp = new FldUiProp();
        }
        /// <summary>
        /// Required, MultiSelList and RequiredPrompt are not set here and keep their defaults, and
        /// UiProp keeps the empty object from the chained constructor.
        /// </summary>
        public RtFld(ESRtField f) : this()
        {
            this.RtfId = f.Id;
            this.FldName = f.Name;
            this.StrLen = f.L;
            // A null or empty alias falls back to the field name.
            this.FldAlias = string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias;
            this.BaseType = f.BaseType;
            this.SpecialBaseType = f.SpecialBaseType;
            this.TimeFmt = f.TimeFmt;
            this.StdType = (int)f.StdType;
            this.StdId = f.StdId;
            this.HeadMark = f.HeadMark;
            this.IsPk = f.IsPk; 
            this.StdName = f.StdName;
            // Only the first FldStdList entry counts; an empty list gives the enum's default
            // value.
            this.UseTypeOf2dBarcode = f.FldStdList.Select(m => m.UseTypeOf2dBarcode).FirstOrDefault();
            this.IsVirtual = f.IsVirtual;
            this.IgnoreChar = f.IgnoreChar;
            this.FillPrompt = f.FillPrompt;
        }
        public int RtfId { get; set; }
        public string FldName { get; set; }
        public int StrLen { get; set; }
        public bool Required { get; set; }
        public FldUiProp UiProp { get; set; }

        public string FldAlias { get; set; }
        public RtLocation Location { get; set; }

        public CESEnum_BaseType BaseType { get; set; }
        public CESEnum_SpecialBaseType SpecialBaseType { get; set; }
        public CESEnum_TimeFmt TimeFmt { get; set; }
        public int StdType { get; set; }
        public int StdId { get; set; }
        public string StdName { get; set; }
        public CesEnum_UseTypeOf2dBarcode UseTypeOf2dBarcode { get; set; }
        public bool MultiSelList { get; set; }
        public string RequiredPrompt { get; set; }
        public int HeadMark { get; set; }
        public bool IsPk { get; set; }
        public bool IsVirtual { get; set; }
        public string IgnoreChar { get; set; }
        public string FillPrompt { get; set; }
    }
    /// <summary>
    /// InputDsType is the state that Refresh and Init change; InputDsTypeUnlock keeps the type that
    /// applied before the field was locked.
    /// </summary>
    public class FldUiProp
    {
        public string Xlcss;
        public int ControlType { get; set; }        
        public int Trigger { get; set; }
        public string DropdownName { get; set; }
        public CESEnum_InputDsType InputDsType { get; set; }
        public CESEnum_InputDsType InputDsTypeUnlock { get; set; }
        /// <summary>
        /// 输入数据源名称
        /// </summary>
        public string InputDsName
        {
            // DropdownName for dropdown, StdName for tree and list (possibly null), StdName or ""
            // for signature, and "" for every other type.
            get
            {
                string inputDsName = "";
                switch (InputDsType)
                {
                    case CESEnum_InputDsType.dropdown:
             
                        inputDsName = DropdownName;
                        break;
                    case CESEnum_InputDsType.tree:
                    case CESEnum_InputDsType.list:
                        inputDsName = StdName;
                        break;
                    case CESEnum_InputDsType.signature:

                        inputDsName = StdName ?? "";
                        break;
                    default:
                        inputDsName = "";
                        break;
                }
                return inputDsName;
            }
        }
        /// <summary>
        /// 下拉框名称
        /// </summary>
        public string StdName { get; set; }
        //隐藏
        public bool Hidden { get { return this.InputDsType == CESEnum_InputDsType.hidden; } }
        /// <summary>
        /// Hidden and Locked have no setters and change only through InputDsType.
        /// </summary>
        public bool Locked { get { return this.InputDsType == CESEnum_InputDsType.locked; } }
        public bool Readonly { get; set; }
        public int format { get; set; }
        public int Dvt { get; set; }
        public string Link { get; set; }
        public bool Fpb { get; set; }

        public string Txt { get; set; }
        public string St { get; set; }
        public FldUiProp() { }
        /// <summary>
        /// baseType reaches Init as a special base type code with sOld 0, so s = -1 here locks on
        /// top of edit style 0.
        /// </summary>
        public FldUiProp(int baseType, int s, string sn = "")
        {
            this.Init(baseType, s, sn);
        }
        /// <summary>
        /// Copies only Trigger, InputDsType, both names, Readonly, format, Txt and St; the other
        /// members, and all of them for a null source, keep defaults.
        /// </summary>
        public FldUiProp(FldUiProp uiprop)
        {
            if (uiprop != null)
            {
                this.Trigger = uiprop.Trigger;
                this.InputDsType = uiprop.InputDsType;
                this.DropdownName = uiprop.DropdownName;
                this.StdName = uiprop.StdName;
                this.Readonly = uiprop.Readonly;
                this.format = uiprop.format;
                this.Txt = uiprop.Txt;
                this.St = uiprop.St;
            }
        }
        /// <summary>
        /// Updates only the name that belongs to the current type and never the type; other types
        /// ignore sn.
        /// </summary>
        public void Refresh(string sn)
        {
            switch (InputDsType)
            {
                case CESEnum_InputDsType.dropdown:
                    this.DropdownName = sn;
                    break;
                case CESEnum_InputDsType.tree:
                case CESEnum_InputDsType.list:
                    // Tree and list names keep only the text before the first comma, e.g. "org,2"
                    // becomes "org".
                    if (sn.IndexOf(",") == -1)
                    {
                        this.StdName = sn;
                    }
                    else
                    {
                        this.StdName = sn.Substring(0, sn.IndexOf(","));
                    }
                    break;
                case CESEnum_InputDsType.signature:
                case CESEnum_InputDsType.infoCollection:
                    this.StdName = sn;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Below -1 hides the field and stops, -1 reapplies sOld and then locks, and 0 or more is
        /// applied as given.
        /// </summary>
        public void Refresh(int s, string sn, int sOld)
        {
            if (s < -1)
            {//-1表示不修改
                this.InputDsType = CESEnum_InputDsType.hidden;
                return;
            }
            bool bLocked = s == -1;            
            if (bLocked)
            {
                // Applying the previous style first records the type the field returns to once
                // unlocked.
                s = sOld;
            }
            switch ((CESEnum_ESWebCoreEditStyle)s)
            {
                  case CESEnum_ESWebCoreEditStyle.dropdown:
                    this.InputDsType = CESEnum_InputDsType.dropdown;
                    this.DropdownName = sn;
                    break;
                case CESEnum_ESWebCoreEditStyle.tree:
                    this.InputDsType = CESEnum_InputDsType.tree;
                    if (sn.IndexOf(",") == -1)
                    {
                        this.StdName = sn;
                    }
                    else
                    {
                        this.StdName = sn.Substring(0, sn.IndexOf(","));
                    }
                    break;
                case CESEnum_ESWebCoreEditStyle.list:
                    this.InputDsType = CESEnum_InputDsType.list;
                    if (sn.IndexOf(",") == -1)
                    {
                        this.StdName = sn;
                    }
                    else
                    {
                        this.StdName = sn.Substring(0, sn.IndexOf(","));
                    }
                    break;
                case CESEnum_ESWebCoreEditStyle.dynamic:
                    this.InputDsType = CESEnum_InputDsType.dynamic;
                    break;
                case CESEnum_ESWebCoreEditStyle.k2dBarcodeUseTypeDecode:
                    this.InputDsType = CESEnum_InputDsType.qrcode;
                    break;
                case CESEnum_ESWebCoreEditStyle.k2dBarcodeUseTypeEncode:
                    this.InputDsType = CESEnum_InputDsType.qrEncode;
                    break;
                case CESEnum_ESWebCoreEditStyle.sign:
                    this.InputDsType = CESEnum_InputDsType.signature;
                    this.StdName = sn;
                    break;
                case CESEnum_ESWebCoreEditStyle.infoCollection:
                    this.InputDsType = CESEnum_InputDsType.infoCollection;
                    this.StdName = sn;
                    break;
                case CESEnum_ESWebCoreEditStyle.formControl:
                    this.InputDsType = CESEnum_InputDsType.formControl;
                    break;
                // A textbox style only turns a locked field back into general input; otherwise, as
                // for unlisted styles, the type stays as it is.
                case CESEnum_ESWebCoreEditStyle.textbox:
                    if (this.InputDsType == CESEnum_InputDsType.locked)
                    {
                        this.InputDsType = CESEnum_InputDsType.general;
                    }
                    break;
                default:
                    break;
            }
            // Example: s = -1 with sOld the dropdown style sets type dropdown and DropdownName =
            // sn, then moves dropdown into InputDsTypeUnlock and sets InputDsType to locked.
            if (bLocked)
            {
                this.InputDsTypeUnlock = this.InputDsType;
                this.InputDsType = CESEnum_InputDsType.locked;
            }
        }
        /// <summary>
        /// Refresh runs first because, for s of 0 or more, a listed special base type below
        /// overwrites the type it chose; unlisted special types keep it.
        /// </summary>
        public void Init(int specialBaseType, int s, string sn = "", int sOld = 0)
        {
            this.Refresh(s, sn, sOld);
            // A negative s has already hidden or locked the field, and the special base type must
            // not replace that.
            if (s < 0)
            {//-1表示不修改，此时返回
                return;
            }
            switch ((CESEnum_SpecialBaseType)specialBaseType)
            {
                case CESEnum_SpecialBaseType.location:
                    this.InputDsType = CESEnum_InputDsType.location;
                    break;
                case CESEnum_SpecialBaseType.addr:
                    this.InputDsType = CESEnum_InputDsType.address;
                    break;                
                case CESEnum_SpecialBaseType.img:
                    this.InputDsType = CESEnum_InputDsType.img;
                    break;
                case CESEnum_SpecialBaseType.file:
                    this.InputDsType = CESEnum_InputDsType.file;
                    break;
                case CESEnum_SpecialBaseType.qrCode:
                    this.InputDsType = CESEnum_InputDsType.qrcode;
                    break;
                case CESEnum_SpecialBaseType.cardDecode:
                    // Card decoding reuses the signature type; StdName stays as Refresh or an
                    // earlier call left it.
                    this.InputDsType = CESEnum_InputDsType.signature;
                    break;
                case CESEnum_SpecialBaseType.files:
                    this.InputDsType = CESEnum_InputDsType.files;
                    break;


            }
        }
    }
    /// <summary>
    /// 字段位置信息
    /// </summary>
    public class RtLocation
    {
        public int SheetId { get; set; }
        public int R1 { get; set; }
        public int C1 { get; set; }
        public int R2 { get; set; }
        public int C2 { get; set; }
    }

    /// <summary>
    /// 操作人
    /// </summary>
    public class OperateUser
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int DeptId { get; set; }
        public string DeptName { get; set; }
    }

    /// <summary>
    /// 附加信息
    /// </summary>
    public class RCInfo
    {
        public string RcId { get; set; }
        public string RtId { get; set; }
        public string RcDesc { get; set; }
        /// <summary>
        /// Operator starts as null; this class never creates it.
        /// </summary>
        public OperateUser Operator { get; set; }
    }
}
