using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EsWeb.Models
{
    // Request and reply classes that the controllers bind and return.

    public class NameValueParam<TName, TValue>
    {
        public TName Name { get; set; }
        public TValue Value { get; set; }

        public NameValueParam() { }

        public NameValueParam(TName name, TValue value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>A node of a menu or tree (folders "F", templates "T" and the like).</summary>
    public class MenuItem
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public object Data { get; set; }
        public string DataAllowEmpty { get; set; }
        public string Icon { get; set; }
        public string Badge { get; set; }
        public string RtId { get; set; }
        public int ClassId { get; set; }
        public int InsIdx { get; set; }
        public List<MenuItem> Children { get; set; } = new List<MenuItem>();
    }

    public class SignatureModel
    {
        public int id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public string path { get; set; }
    }

    /// <summary>The result of an external (single sign-on) call, kept a few minutes for the page that shows it.</summary>
    public class ExternalModel
    {
        public int code { get; set; }
        public string msg { get; set; }
        public object obj { get; set; }
        public object ps { get; set; }
    }

    /// <summary>
    /// The application's web settings (ESHome.WebSetting, JSON): login page, portal home, layout and ads.
    /// The parts that only the front end reads keep what it sends (JsonExtensionData).
    /// </summary>
    public class WebSetting
    {
        public LoginSetting Login { get; set; }
        public HomeLayout Home { get; set; }
        public WebSettingLayout Layout { get; set; } = new WebSettingLayout();
        public List<Ad> Ads { get; set; }
    }

    /// <summary>A CSS rule of the login page or the frame: a selector and its properties as JSON.</summary>
    public class WebSettingStyle
    {
        public string Selecter { get; set; }
        public string Content { get; set; }
        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; }
    }

    public class LoginSetting
    {
        public string Title { get; set; }
        public List<WebSettingStyle> Styles { get; set; }
        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; }
    }

    public class WebSettingLayout
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public string MenuPosition { get; set; }
        public string TodoPosition { get; set; }
        public List<WebSettingStyle> Styles { get; set; }
        public DateTime LastUpdTime { get; set; }
    }

    /// <summary>The portal home layout: stored and returned as the designer of the front end makes it, posted as its
    /// JSON text in the route's form field (HomeLayoutBinder).</summary>
    [ModelBinder(typeof(HomeLayoutBinder))]
    public class HomeLayout
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Items { get; set; }
    }

    /// <summary>Reads a HomeLayout from the JSON text of its form field.</summary>
    public class HomeLayoutBinder : IModelBinder
    {
        public System.Threading.Tasks.Task BindModelAsync(ModelBindingContext c)
        {
            string json = c.ValueProvider.GetValue(c.ModelName).FirstValue;
            c.Result = ModelBindingResult.Success(json == null ? null : JsonConvert.DeserializeObject<HomeLayout>(json));
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    /// <summary>A node of a standard tree: key, shown name, parent key and children.</summary>
    public class StdTreeItemParam
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Parent { get; set; }
        public List<StdTreeItemParam> Children { get; set; }
    }

    /// <summary>A file kept in the user's cache under a token: its content or path, and the progress of the job making it.</summary>
    public class CacheFile
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public byte[] Content { get; set; }
        public int Process { get; set; }
        public string Msg { get; set; }
        public string Err { get; set; }

        public CacheFile() { }

        public CacheFile(string name, string contentType, string path, int process)
        {
            Name = name;
            ContentType = contentType;
            Path = path;
            Process = process;
        }
    }

    /// <summary>One file of an unpacked zip.</summary>
    public class MultiFile
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// The display format of a field (DataFormat): the XML root/numeral with class, digits, thousand,
    /// dataType, timeType and customType, as the form and Word code read it.
    /// </summary>
    public class DataFmtParam
    {
        public int Class { get; set; }
        public int Digits { get; set; }
        public bool Thousand { get; set; }
        public int DataType { get; set; }
        public int TimeType { get; set; }
        public string CustomType { get; set; } = "";

        /// <summary>Reads a DataFormat; an empty one (no format set) gives null, and with strict false so does a text that is no such XML.</summary>
        public static DataFmtParam FromXmlString(string xml, bool strict = true)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            try
            {
                var d = new System.Xml.XmlDocument();
                d.LoadXml(xml);
                var e = (System.Xml.XmlElement)d.DocumentElement.SelectSingleNode("numeral");
                return new DataFmtParam
                {
                    Class = Pubfunc.ToInt(Pubfunc.getNodeAttr(e, "class", "0")),
                    Digits = Pubfunc.ToInt(Pubfunc.getNodeAttr(e, "digits", "0")),
                    Thousand = Pubfunc.ToInt(Pubfunc.getNodeAttr(e, "thousand", "0")) == 1,
                    DataType = Pubfunc.ToInt(Pubfunc.getNodeAttr(e, "dataType", "0")),
                    TimeType = Pubfunc.ToInt(Pubfunc.getNodeAttr(e, "timeType", "0")),
                    CustomType = Pubfunc.getNodeAttr(e, "customType", "")
                };
            }
            catch when (!strict)
            {
                return null;
            }
        }

        public string ToXmlString()
        {
            var d = new System.Xml.XmlDocument();
            var e = d.CreateElement("numeral");
            e.SetAttribute("class", Class.ToString());
            e.SetAttribute("digits", Digits.ToString());
            e.SetAttribute("thousand", Thousand ? "1" : "0");
            e.SetAttribute("dataType", DataType.ToString());
            e.SetAttribute("timeType", TimeType.ToString());
            e.SetAttribute("customType", CustomType ?? "");
            d.AppendChild(d.CreateElement("root")).AppendChild(e);
            return d.OuterXml;
        }

        /// <summary>An OLE colour number (red in the low byte) as "#rrggbb"; a negative or empty one (no colour) as "".</summary>
        public static string ToRgbString(string color)
        {
            int c = Pubfunc.ToInt(color);
            if (string.IsNullOrEmpty(color) || c < 0) return "";
            return "#" + (c & 0xFF).ToString("x2") + ((c >> 8) & 0xFF).ToString("x2") + ((c >> 16) & 0xFF).ToString("x2");
        }

        /// <summary>"#rrggbb" as an OLE colour number; "" as -1 (no colour).</summary>
        public static int FromRgbString(string rgb)
        {
            if (string.IsNullOrEmpty(rgb)) return -1;
            int v = Convert.ToInt32(rgb.TrimStart('#'), 16);
            return ((v >> 16) & 0xFF) | (v & 0xFF00) | ((v & 0xFF) << 16);
        }
    }

    /// <summary>A data set of a query, standard or rule as the designer posts it (CESType_StdDt's fields and the sub-table's label colour).</summary>
    public class DsParam
    {
        public int DsType { get; set; }
        public int DtId { get; set; }
        public string DtName { get; set; }
        public string DtFilter { get; set; }
        public string DtFilterSpec { get; set; }
        public bool UseIsNull { get; set; }
        public bool IsDistinct { get; set; }
        public string Alias { get; set; }
        public string LabelColorHtml { get; set; }
    }

    /// <summary>One join condition "left op right" (table.field); stored as XML, each child element with left/op/right attributes, as the query and rule code read it.</summary>
    public class LinkCondParam
    {
        public string Left { get; set; }
        public string Op { get; set; }
        public string Right { get; set; }

        public static string ToXml(List<LinkCondParam> conds)
        {
            if (conds == null || conds.Count == 0) return ""; // no join: the rules test an empty JoinCond
            var d = new System.Xml.XmlDocument();
            var root = d.AppendChild(d.CreateElement("conds"));
            foreach (var c in conds)
            {
                var e = d.CreateElement("cond");
                e.SetAttribute("left", c.Left ?? "");
                e.SetAttribute("op", c.Op ?? "");
                e.SetAttribute("right", c.Right ?? "");
                root.AppendChild(e);
            }
            return d.OuterXml;
        }

        public static List<LinkCondParam> FromXml(string xml)
        {
            var list = new List<LinkCondParam>();
            if (string.IsNullOrEmpty(xml)) return list;
            var d = new System.Xml.XmlDocument();
            d.LoadXml(xml);
            foreach (System.Xml.XmlNode n in d.DocumentElement.ChildNodes)
            {
                if (n is System.Xml.XmlElement e)
                    list.Add(new LinkCondParam { Left = e.GetAttribute("left"), Op = e.GetAttribute("op"), Right = e.GetAttribute("right") });
            }
            return list;
        }
    }

    /// <summary>A sort field (table.field, descending or not); stored as &lt;sorts&gt;&lt;sort fld desc="1"/&gt;&lt;/sorts&gt;.</summary>
    public class SortFldParam
    {
        public string Fld { get; set; }
        public bool Desc { get; set; }

        public static string ToXml(List<SortFldParam> sorts)
        {
            if (sorts == null || sorts.Count == 0) return "";
            var d = new System.Xml.XmlDocument();
            var root = d.AppendChild(d.CreateElement("sorts"));
            foreach (var t in sorts)
            {
                var e = d.CreateElement("sort");
                e.SetAttribute("fld", t.Fld ?? "");
                if (t.Desc) e.SetAttribute("desc", "1");
                root.AppendChild(e);
            }
            return d.OuterXml;
        }

        public static List<SortFldParam> FromXml(string xml)
        {
            var list = new List<SortFldParam>();
            if (string.IsNullOrEmpty(xml)) return list;
            var d = new System.Xml.XmlDocument();
            d.LoadXml(xml);
            foreach (System.Xml.XmlElement e in d.DocumentElement.SelectNodes("//sort"))
            {
                list.Add(new SortFldParam { Fld = e.GetAttribute("fld"), Desc = e.GetAttribute("desc") == "1" });
            }
            return list;
        }
    }

    /// <summary>A value of a standard list, or a part of a 2D barcode (its name and id).</summary>
    public class ValSetParam
    {
        public int Id { get; set; }
        public string Val { get; set; }
    }

    /// <summary>A part of an automatic number, as CESType_IdPart holds it.</summary>
    public class IdPartParam
    {
        public CESEnum_IdPartType PartType { get; set; }
        public string FixText { get; set; }
        public CESEnum_IdSysVar SysVar { get; set; }
        public CESEnum_YmdStyle YmdStyle { get; set; }
        public int NumLen { get; set; }
        public int PartId { get; set; }
    }

    /// <summary>A grade field of a multi-level standard tree.</summary>
    public class StdTreeGradeFldParam
    {
        public int FldId { get; set; }
        public string FldName { get; set; }
        public CESEnum_OrdType OrdType { get; set; }
    }

    /// <summary>A field of a standard list (CESType_ListFld) as the designer shows and posts it.</summary>
    public class StdListFldParam
    {
        public int FldId { get; set; }
        public string FldName { get; set; }
        public string DispName { get; set; }
        public CESEnum_OrdType OrdType { get; set; }
        public bool IsReturnText { get; set; }
        public bool Hidden { get; set; }
        public bool DispTotal { get; set; }
        public bool IsGrp { get; set; }
        public int TreeId { get; set; }
        public int TreeFldId { get; set; }
        public string TreeName { get; set; }

        public static StdListFldParam Parse(CESType_ListFld f)
        {
            return new StdListFldParam
            {
                FldId = f.FldId, FldName = f.FldName, DispName = f.DispName, OrdType = f.OrdType, IsReturnText = f.IsReturnText,
                Hidden = f.Hidden, DispTotal = f.DispTotal, IsGrp = f.IsGrp, TreeId = f.TreeId, TreeFldId = f.TreeFldId, TreeName = f.TreeName
            };
        }
    }

    /// <summary>A standard to delete: its kind and id.</summary>
    public class DeleteStdParam
    {
        public CESEnum_StdType Type { get; set; }
        public int Id { get; set; }
    }

    /// <summary>A result field of a DB view as the designer posts it (Name_0: its name before the edit, empty when new).</summary>
    public class ViewFldParam
    {
        public string Name_0 { get; set; }
        public string Name { get; set; }
        public string Expr { get; set; }
        public int BaseType { get; set; }
        public DataFmtParam Fmt { get; set; }
    }

    /// <summary>A table or view of a data source to register (Type "V": a view; TblId: its registration, 0 when new; Disp: the name it gets).</summary>
    public class DsTableParam
    {
        public int TblId { get; set; }
        public string TblName { get; set; }
        public string Scheme { get; set; }
        public string Type { get; set; }
        public string Disp { get; set; }
    }

    /// <summary>An index of a data table with its fields, as GetDtIndex returns it.</summary>
    public class DBIndexModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsUnique { get; set; }
        public bool IsClustered { get; set; }
        public List<DBIndexFldModel> IdxFlds { get; set; } = new List<DBIndexFldModel>();
    }

    public class DBIndexFldModel
    {
        public int FldId { get; set; }
        public CESEnum_OrdType OrderBy { get; set; }
    }

    /// <summary>A group of a data table with its sort fields (SaveGrpList posts them as JSON).</summary>
    public class GrpFldParam
    {
        public int Id { get; set; }
        public List<SortFldParam> GrpSortFlds { get; set; }
    }

    /// <summary>A picture placed on a sheet for printing: anchored at a cell, offsets and size in points.</summary>
    public class EsShape
    {
        public string Sheet { get; set; }
        public int TopLeftCellRow { get; set; }
        public int TopLeftCellCol { get; set; }
        public int BottomRightCellRow { get; set; }
        public double Top { get; set; }
        public double Left { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string src { get; set; }
    }

    /// <summary>A printed page as a picture (base64 PNG) with its size and the sheet's margin and orientation.</summary>
    public class PreviewImage
    {
        public int Height { get; set; }
        public int Width { get; set; }
        public string src { get; set; }
        public string Margin { get; set; }
        public string Orientation { get; set; }
    }

    /// <summary>The row heights and column widths of a sheet as the print page measures them (pixels).</summary>
    public class SheetSize
    {
        public List<SheetRow> Rows { get; set; } = new List<SheetRow>();
        public List<SheetCol> Columns { get; set; } = new List<SheetCol>();
    }

    public class SheetRow
    {
        public int rowIndex { get; set; }
        public double rowHeight { get; set; }
    }

    public class SheetCol
    {
        public int colIndex { get; set; }
        public double colHeight { get; set; }
    }

    /// <summary>The size in the sheet of a (barcode) field's cell, as the WPS form reports it.</summary>
    public class FldCellSize
    {
        public int fid { get; set; }
        public int w { get; set; }
        public int h { get; set; }
    }

    /// <summary>The style of the work-section prompt (the template's or the portal's WorkSectionPromptStyle xml): the
    /// attributes of its root, none when it is empty.</summary>
    public static class WorkSectionPromptStyle
    {
        public static Dictionary<string, string> FromXml(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement.Attributes.Cast<System.Xml.XmlAttribute>().ToDictionary(a => a.Name, a => a.Value);
        }
    }

    /// <summary>A property of a field bound to another field (ESRtFldPropBind).</summary>
    public class PropBindModel
    {
        public FldPropType Type { get; set; }
        public int BindRtfId { get; set; }
    }

    /// <summary>The order and find flag of an attached column of a data table.</summary>
    public class AttchFldInfo
    {
        public int Id { get; set; }
        public int No { get; set; }
        public bool IsFindFld { get; set; }
    }

    /// <summary>An attached column of a join group: its name, expression and the field it is bound to (0: none).</summary>
    public class AttchFldParam
    {
        public string Name { get; set; }
        public string Expr { get; set; }
        public int BindRtfId { get; set; }
    }

    /// <summary>A right given to a role (AuthBy 0) or a user (AuthBy 1): its id and name.</summary>
    public class AuthParam
    {
        public int AuthBy { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A work item of a case (the case id and the item id).</summary>
    public class WiItemParam
    {
        public string RcId { get; set; }
        public string WiId { get; set; }
    }

    /// <summary>A field a batch of work items is filled with: what GetWiFlds shows, and its value (Val) as posted back.</summary>
    public class InputFldParam
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool NotNull { get; set; }
        public bool Mia { get; set; }
        public CESEnum_StdType StdType { get; set; }
        public int StdId { get; set; }
        public CESEnum_BaseType BaseType { get; set; }
        public string Val { get; set; }
    }

    /// <summary>Work items of one template done (or sent back) together with the same field values.</summary>
    public class BatchDoWiParam
    {
        public string RtId { get; set; }
        public List<WiItemParam> Items { get; set; } = new List<WiItemParam>();
        public List<InputFldParam> Flds { get; set; } = new List<InputFldParam>();

        /// <summary>The values as cESM.DealWis reads them: one child element per field with its Id and value (v).</summary>
        public string ToXml()
        {
            var d = new System.Xml.XmlDocument();
            var root = d.AppendChild(d.CreateElement("datas"));
            foreach (var f in Flds ?? new List<InputFldParam>())
            {
                var e = d.CreateElement("data");
                e.SetAttribute("Id", f.Id.ToString());
                e.SetAttribute("v", f.Val ?? "");
                root.AppendChild(e);
            }
            return d.OuterXml;
        }
    }

    /// <summary>Cases of one template (RcIds, comma separated) whose fields are set to the same values (Flds, as
    /// GetBacthUpdFlds lists them, with Val).</summary>
    public class BatchUpdParam
    {
        public string RtId { get; set; }
        public string RcIds { get; set; }
        public List<InputFldParam> Flds { get; set; } = new List<InputFldParam>();

        /// <summary>The values by field id, as ESRtTableRepo.BatchUpdCaseData takes them.</summary>
        public Dictionary<int, string> ToDic()
        {
            return (Flds ?? new List<InputFldParam>()).ToDictionary(f => f.Id, f => f.Val ?? "");
        }
    }

    /// <summary>A line of a case's print log.</summary>
    public class PrintLogModel
    {
        public int PrtId { get; set; }
        public DateTime PrtTime { get; set; }
        public string UserName { get; set; }
        public string Client { get; set; }
        public string TName { get; set; }
    }

    /// <summary>A user's list options of one table (SetDataOption): hidden fields and field order (field ids, comma
    /// separated) and the sort fields.</summary>
    public class DataOptionParam
    {
        public int Id { get; set; }
        public string HiddenFlds { get; set; }
        public string FldsOrd { get; set; }
        public List<DataOptionOrd> Ords { get; set; } = new List<DataOptionOrd>();
    }

    /// <summary>A sort field of a list: its id, OrdType 2 descending.</summary>
    public class DataOptionOrd
    {
        public int Id { get; set; }
        public int OrdType { get; set; }
    }

    /// <summary>The user's list options (ES_UserOption.DataOption) as cESM and cGetData read them:
    /// &lt;root&gt;&lt;rtt id hidden fldsord&gt;&lt;ord id ordType/&gt;...&lt;/rtt&gt;&lt;/root&gt;, one rtt a table.</summary>
    public class XmlDataOption
    {
        readonly System.Xml.XmlDocument _doc = new System.Xml.XmlDocument();

        public XmlDataOption(string xml)
        {
            _doc.LoadXml(string.IsNullOrEmpty(xml) ? "<root/>" : xml);
        }

        /// <summary>The options of table id, null when it has none.</summary>
        public RttOption this[int id]
        {
            get
            {
                var e = _doc.DocumentElement.SelectSingleNode("rtt[@id='" + id + "']") as System.Xml.XmlElement;
                return e == null ? null : new RttOption(e);
            }
        }

        public RttOption Add(int id)
        {
            var e = _doc.CreateElement("rtt");
            e.SetAttribute("id", id.ToString());
            _doc.DocumentElement.AppendChild(e);
            return new RttOption(e);
        }

        public string Xml => _doc.OuterXml;

        public class RttOption
        {
            readonly System.Xml.XmlElement _e;
            public RttOption(System.Xml.XmlElement e) { _e = e; }

            public string HiddenFlds { get => _e.GetAttribute("hidden"); set => _e.SetAttribute("hidden", value ?? ""); }
            public string FldsOrd { get => _e.GetAttribute("fldsord"); set => _e.SetAttribute("fldsord", value ?? ""); }
            public List<DataOptionOrd> Ords
            {
                get => _e.ChildNodes.OfType<System.Xml.XmlElement>().Select(o => new DataOptionOrd
                {
                    Id = int.TryParse(o.GetAttribute("id"), out var i) ? i : 0,
                    OrdType = int.TryParse(o.GetAttribute("ordType"), out var t) ? t : 0
                }).ToList();
                set
                {
                    while (_e.HasChildNodes) _e.RemoveChild(_e.FirstChild);
                    foreach (var o in value ?? new List<DataOptionOrd>())
                    {
                        var c = _e.OwnerDocument.CreateElement("ord");
                        c.SetAttribute("id", o.Id.ToString());
                        c.SetAttribute("ordType", o.OrdType.ToString());
                        _e.AppendChild(c);
                    }
                }
            }
        }
    }

    /// <summary>The users of an application that the session time-out leaves alone; stored as
    /// &lt;root&gt;&lt;user appId userIds/&gt;&lt;/root&gt;, as the server's time-out check reads it.</summary>
    public class TimeOutExceptionUsersParam
    {
        public int AppId { get; set; }
        public string UserIds { get; set; }

        public static string ToXml(List<TimeOutExceptionUsersParam> list)
        {
            var d = new System.Xml.XmlDocument();
            var root = d.AppendChild(d.CreateElement("root"));
            foreach (var t in list ?? new List<TimeOutExceptionUsersParam>())
            {
                var e = d.CreateElement("user");
                e.SetAttribute("appId", t.AppId.ToString());
                e.SetAttribute("userIds", t.UserIds ?? "");
                root.AppendChild(e);
            }
            return d.OuterXml;
        }

        public static List<TimeOutExceptionUsersParam> FromXml(string xml)
        {
            var list = new List<TimeOutExceptionUsersParam>();
            if (string.IsNullOrEmpty(xml)) return list;
            var d = new System.Xml.XmlDocument();
            d.LoadXml(xml);
            foreach (System.Xml.XmlElement e in d.SelectNodes("root/user"))
            {
                int.TryParse(e.GetAttribute("appId"), out int appId);
                list.Add(new TimeOutExceptionUsersParam { AppId = appId, UserIds = e.GetAttribute("userIds") });
            }
            return list;
        }
    }

    /// <summary>The ESB header of a master-data (MDM) push and of its reply.</summary>
    public class MDMEsbInfo
    {
        public string instId { get; set; }
        public string requestTime { get; set; }
        public string target { get; set; }
        public string responseTime { get; set; }
        public string returnStatus { get; set; }
        public string returnCode { get; set; }
        public string returnMsg { get; set; }
    }

    /// <summary>The body of an MDM push or reply: ESB.DATA.DATAINFOS holds the items (DATAINFO); ESB.RESULT/DESC the outcome.</summary>
    public class MDMInfo<T>
    {
        public MDMEsb<T> ESB { get; set; } = new MDMEsb<T>();
    }

    public class MDMEsb<T>
    {
        public MDMData<T> DATA { get; set; } = new MDMData<T>();
        public string RESULT { get; set; }
        public string DESC { get; set; }
    }

    public class MDMData<T>
    {
        public MDMDataInfos<T> DATAINFOS { get; set; } = new MDMDataInfos<T>();
    }

    /// <summary>The items of a push (PUUID: the push's id; NOTDELNOGIVE 1: departments not sent are kept).</summary>
    public class MDMDataInfos<T>
    {
        public string PUUID { get; set; }
        public string SYNCODE { get; set; }
        public int NOTDELNOGIVE { get; set; }
        public List<T> DATAINFO { get; set; } = new List<T>();
    }

    /// <summary>A push of MDM users (POST /MDMUser).</summary>
    public class MDMInputUser
    {
        public MDMEsbInfo esbInfo { get; set; } = new MDMEsbInfo();
        public MDMInfo<MDMUser> requestInfo { get; set; } = new MDMInfo<MDMUser>();
    }

    /// <summary>A push of MDM departments (POST /MDMDept).</summary>
    public class MDMInputDept
    {
        public MDMEsbInfo esbInfo { get; set; } = new MDMEsbInfo();
        public MDMInfo<MDMDept> requestInfo { get; set; } = new MDMInfo<MDMDept>();
    }

    /// <summary>The reply to an MDM push: one ResInfo per item.</summary>
    public class MDMOutput
    {
        public MDMEsbInfo esbInfo { get; set; } = new MDMEsbInfo();
        public MDMInfo<ResInfo> resultInfo { get; set; } = new MDMInfo<ResInfo>();
    }

    /// <summary>The outcome of one pushed item (SYNSTATUS "0" done, "1" failed with SYNRESULT).</summary>
    public class ResInfo
    {
        public string CODE { get; set; }
        public string UUID { get; set; }
        public string SYNSTATUS { get; set; }
        public string SYNRESULT { get; set; }
    }

    /// <summary>A user of an MDM push: CODE its master code, DESC1..DESC24 its data (DESC4 name, DESC6 account, DESC9 state...).</summary>
    public class MDMUser
    {
        public string CODE { get; set; }
        public string UUID { get; set; }
        public string DESC1 { get; set; }
        public string DESC2 { get; set; }
        public string DESC3 { get; set; }
        public string DESC4 { get; set; }
        public string DESC5 { get; set; }
        public string DESC6 { get; set; }
        public string DESC8 { get; set; }
        public string DESC9 { get; set; }
        public string DESC10 { get; set; }
        public string DESC11 { get; set; }
        public string DESC12 { get; set; }
        public string DESC13 { get; set; }
        public string DESC14 { get; set; }
        public string DESC15 { get; set; }
        public string DESC16 { get; set; }
        public string DESC17 { get; set; }
        public string DESC18 { get; set; }
        public string DESC19 { get; set; }
        public string DESC20 { get; set; }
        public string DESC21 { get; set; }
        public string DESC22 { get; set; }
        public string DESC23 { get; set; }
        public string DESC24 { get; set; }
    }

    /// <summary>A department of an MDM push: DESC1 its number, DESC3 its name, DESC7/8/9 the superior by the level in DESC11, DESC12 "true" when dissolved.</summary>
    public class MDMDept
    {
        public string CODE { get; set; }
        public string UUID { get; set; }
        public string DESC1 { get; set; }
        public string DESC3 { get; set; }
        public string DESC7 { get; set; }
        public string DESC8 { get; set; }
        public string DESC9 { get; set; }
        public string DESC11 { get; set; }
        public string DESC12 { get; set; }
    }

    /// <summary>A field of an outbound WebApi definition flattened with its tab (path, name, kind), as the designer edits it.</summary>
    public class WebApiFldModel
    {
        public string TabPath { get; set; }
        public string TabName { get; set; }
        public CESEnum_WebApiTabType TabType { get; set; }
        public string FldPath { get; set; }
        public string FldName { get; set; }
        public string DataType { get; set; }
        public string DefaultVal { get; set; }
        public bool IgnoreQuotation { get; set; }
        public string SuccCode { get; set; }
    }

    /// <summary>A designer of a template and what he may design (cBODesignAci's rights); ReadOnly marks one no longer a designer.</summary>
    public class DgnAuthParam
    {
        public int DesignerId { get; set; }
        public string DesignerName { get; set; }
        public bool Dgn { get; set; }
        public bool Qry { get; set; }
        public bool Rewrite { get; set; }
        public bool Map { get; set; }
        public bool ReadOnly { get; set; }
    }

    /// <summary>A data table of a template copied under a new name (Name to Name2).</summary>
    public class TmpCopyTabModel
    {
        public string Name { get; set; }
        public string Name2 { get; set; }
        /// <summary>Whether the copied table is created in the database (ESRtTableRepo.FromXml).</summary>
        public bool Created { get; set; }
    }
    /// <summary>One right on a template as the page posts it (ModuleController.SaveTmpAuth): AuthBy 0 a role, 1 a user.</summary>
    public class TmpAuth
    {
        public int AuthBy { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int DeptScope { get; set; }
        public string DeptIds { get; set; }
        public string DeptNames { get; set; }
        public bool C { get; set; }
        public bool U { get; set; }
        public bool D { get; set; }
        public bool R { get; set; }
        public bool Prt { get; set; }
        public bool CanLock { get; set; }
        public bool CanUnlock { get; set; }
        public bool SaveLocal { get; set; }
        public bool Export { get; set; }
        public bool ExportList { get; set; }
        public bool InitData { get; set; }
        public bool DeleteDetails { get; set; }
        public bool InitPic { get; set; }
        public bool CanWatchWfProc { get; set; }
        public bool RelaDoc { get; set; }
        public bool BatchUpd { get; set; }
        public int ReadScope { get; set; }
        public bool PartInProc { get; set; }
        public bool FillBySub { get; set; }
        public string ByFlds { get; set; } = "";
        public string ExpDesc { get; set; }
        public string ExpSpec { get; set; }
        public string ExpDts { get; set; }
        /// <summary>The join conditions as a JSON list of LinkCondParam.</summary>
        public string ExpJoinCond { get; set; }
        public string FillFlds { get; set; }
        public string HiddenFlds { get; set; }
        public bool SelfUpd { get; set; }
    }
    /// <summary>A template whose cases miss data rows (CheckTmpMissingData) or are to be repaired (RepairRepCase).</summary>
    public class RepairParam
    {
        public string RtId { get; set; }
        /// <summary>The case ids, comma separated.</summary>
        public string RcIds { get; set; }
    }

    /// <summary>A design object moved to another class (UpdObjClass): its kind and id (RtId, or the query id).</summary>
    public class ObjModel
    {
        public CESEnum_objType ObjType { get; set; }
        public string RtId { get; set; }
    }
    /// <summary>One right as the pages post it: AuthBy 0 a role, 1 a user (Id and Name are the role's or the user's),
    /// limited to the departments DeptIds when given.</summary>
    public class AuthModel
    {
        public int AuthBy { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string DeptIds { get; set; }
        public string DeptNames { get; set; }
    }

    /// <summary>A right on a query (SaveQryAuth): read, with print and export.</summary>
    public class QryAuthModel : AuthModel
    {
        public bool Prt { get; set; }
        public bool Export { get; set; }
    }

    /// <summary>A right on a Word template (SaveWordTmpAuth).</summary>
    public class WordTmpAuthModel : AuthModel
    {
        public bool CreateWord { get; set; }
        public bool D { get; set; }
    }
    /// <summary>An expression to check (VerifyExps): its text and the kind cExpressionWrapper.Verify takes.</summary>
    public class ExpType
    {
        public string Exp { get; set; }
        public int Type { get; set; }
    }

    /// <summary>A parameter of a Word template as the page posts it (SaveWordTmpParams, into ESWordParam).</summary>
    public class WordTmpParamModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public int Type { get; set; }
        public int StdId { get; set; }
        public bool Multi { get; set; }
        public string ListFill { get; set; }
    }
    /// <summary>A table of a Word template as the designer shows and posts it (its data table, its template table and fields).</summary>
    public class WordTmpTblModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RttId { get; set; }
        public CESEnum_TabStyle Style { get; set; }
        /// <summary>The name after the template's name ("_part" of "Rt_part").</summary>
        public string PartName { get; set; }
        public bool Created { get; set; }
        public List<WordTmpFldModel> Flds { get; set; } = new List<WordTmpFldModel>();
    }

    /// <summary>A field of a Word template's table; Type is the id of its data domain.</summary>
    public class WordTmpFldModel
    {
        public int Id { get; set; }
        public int RtfId { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string StdName { get; set; }
        public CESEnum_StdType StdType { get; set; }
        public int StdId { get; set; }
        public bool Hidden { get; set; }
        public CESEnum_BaseType BaseType { get; set; }
        public string ListFill { get; set; }
        /// <summary>The display format as camel-case JSON of DataFmtParam.</summary>
        public string DataFormat { get; set; }
        public bool DFApplyToStdList { get; set; }
    }
    /// <summary>A fill item of a query rule as the designer posts it (into ESRuleQry_FillItem): the expression filling
    /// field FldId, with its sort order, fill operation and base type as numbers.</summary>
    public class RuleFillModel
    {
        public string Exp { get; set; }
        public int Ord { get; set; }
        public int Op { get; set; }
        public int Type { get; set; }
        public int FldId { get; set; }
        public string FldName { get; set; }
        public bool Lock { get; set; }
    }
    /// <summary>
    /// The input parameters of an SMS query or a Word-template formula: name → base type (CESEnum_BaseType as a
    /// number). As XML (ESSmCmdQry.QryParams) one element per parameter whose syntax ends in its type tag:
    /// &lt;params name=".."&gt;&lt;param name="no" syntax="no[N]"/&gt;&lt;/params&gt;, [N] number, [D] date, [S] text.
    /// </summary>
    public class ExpParamModel
    {
        public string Name { get; set; } = "";
        public Dictionary<string, string> Items { get; set; } = new Dictionary<string, string>();

        public string ToXml()
        {
            var doc = new System.Xml.XmlDocument();
            var root = doc.CreateElement("params");
            root.SetAttribute("name", Name ?? "");
            foreach (var it in Items)
            {
                var e = doc.CreateElement("param");
                e.SetAttribute("name", it.Key);
                string tag = it.Value == ((int)CESEnum_BaseType.esBaseTypeNum).ToString() ? "[N]"
                    : it.Value == ((int)CESEnum_BaseType.esBaseTypeDate).ToString() ? "[D]" : "[S]";
                e.SetAttribute("syntax", it.Key + tag);
                root.AppendChild(e);
            }
            return root.OuterXml;
        }

        public static ExpParamModel FromXml(string xml)
        {
            var m = new ExpParamModel();
            if (string.IsNullOrEmpty(xml)) return m;
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            m.Name = doc.DocumentElement.GetAttribute("name");
            foreach (System.Xml.XmlElement e in doc.DocumentElement.ChildNodes)
            {
                string syntax = e.GetAttribute("syntax");
                string tag = syntax.Length >= 3 ? syntax.Substring(syntax.Length - 3) : "";
                var type = tag == "[N]" ? CESEnum_BaseType.esBaseTypeNum : tag == "[D]" ? CESEnum_BaseType.esBaseTypeDate : CESEnum_BaseType.esBaseTypeString;
                m.Items[e.GetAttribute("name")] = ((int)type).ToString();
            }
            return m;
        }
    }

    /// <summary>
    /// What an SMS query fills: variable name → expression. As XML (ESSmCmdQry.FillManner) one element per variable,
    /// the expression as its text: &lt;fills&gt;&lt;fill name="v"&gt;expr&lt;/fill&gt;&lt;/fills&gt;.
    /// </summary>
    public class SmQryFillMannerModel
    {
        public Dictionary<string, string> Items { get; set; } = new Dictionary<string, string>();

        public string ToXml()
        {
            var doc = new System.Xml.XmlDocument();
            var root = doc.CreateElement("fills");
            foreach (var it in Items)
            {
                var e = doc.CreateElement("fill");
                e.SetAttribute("name", it.Key);
                e.InnerText = it.Value ?? "";
                root.AppendChild(e);
            }
            return root.OuterXml;
        }

        public static SmQryFillMannerModel FromXml(string xml)
        {
            var m = new SmQryFillMannerModel();
            if (string.IsNullOrEmpty(xml)) return m;
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            foreach (System.Xml.XmlElement e in doc.DocumentElement.ChildNodes)
                m.Items[e.GetAttribute("name")] = e.InnerText;
            return m;
        }
    }
    /// <summary>The fields of one table of a query as the designer posts them (keyed "t" + table id).</summary>
    public class QryTabFldsParam
    {
        public List<QryFldParam> Flds { get; set; } = new List<QryFldParam>();
    }

    /// <summary>A field of a query (cESQryFld) as the designer shows and posts it, links included.</summary>
    public class QryFldParam
    {
        public int FldId { get; set; }
        public string FldName { get; set; }
        public string Alias { get; set; }
        public string RealName { get; set; }
        public CESEnum_OrdType OrdType { get; set; }
        public CESEnum_BaseType BaseType { get; set; }
        public CESEnum_SpecialBaseType SpecialBaseType { get; set; }
        public bool IsFilter { get; set; }
        public bool IsGrp { get; set; }
        public bool Hidden { get; set; }
        public int Num { get; set; }
        public string DataFormat { get; set; }
        public bool DispTotal { get; set; }
        public int StdId { get; set; }
        public Enum_LinkType LinkType { get; set; }
        public string OpCondSpecLinkRt { get; set; }
        public List<cQryFldLink> Links { get; set; } = new List<cQryFldLink>();

        public static QryFldParam FromQryFld(cESQryFld f)
        {
            return new QryFldParam
            {
                FldId = f.FldId, FldName = f.FldName, Alias = f.Alias, RealName = f.RealName, OrdType = f.OrdType, BaseType = f.BaseType,
                SpecialBaseType = f.SpecialBaseType, IsFilter = f.IsFilter, IsGrp = f.IsGrp, Hidden = f.Hidden, Num = f.Num,
                DataFormat = f.DataFormat, DispTotal = f.DispTotal, StdId = f.StdId, LinkType = f.LinkType,
                OpCondSpecLinkRt = f.OpCondSpecLinkRt, Links = f.FldLinks.ToList()
            };
        }

        /// <summary>The field of table dtId (the main table, or a sub table when isSub).</summary>
        public cESQryFld ToQryFld(int dtId, bool isSub)
        {
            var f = new cESQryFld
            {
                FldId = FldId, FldName = FldName ?? "", Alias = Alias ?? "", RealName = RealName ?? "", OrdType = OrdType, BaseType = BaseType,
                SpecialBaseType = SpecialBaseType, IsFilter = IsFilter, IsGrp = IsGrp, Hidden = Hidden, Num = Num,
                DataFormat = DataFormat ?? "", DispTotal = DispTotal, StdId = StdId, DtId = dtId, OpCondSpecLinkRt = OpCondSpecLinkRt ?? ""
            };
            f.LinkType = LinkType;
            for (int i = 0; i < Links.Count; i++)
                f.FldLinks.Add(Links[i].LinkRtId + "|" + i, Links[i]);
            return f;
        }
    }

    /// <summary>A document's new name and file name (DMController.RenameDoc).</summary>
    public class DmDocRenameModel
    {
        public int DocId { get; set; }
        public string DocName { get; set; }
        public string FilenameUser { get; set; }
    }

    /// <summary>A column of the document list as the user sets it (DMController.SaveDispCols).</summary>
    public class DmCol
    {
        public string ColKey { get; set; }
        public bool ShowCol { get; set; }
        public int Sorting { get; set; }
    }

    /// <summary>Where the system columns of a case list stand in its recordset.</summary>
    public class colIndex
    {
        public int rcId, lstFiller, wiId, lockState, dlDate, state1, canUpdate, CanDelete, canExport, canPrint, isFirst, noticeState,
            canLock, canUnlock, lockDeleteState, canWatchWfProc, canPrintDeal, canPrintRead, read, tId, canReturn, saveRetData;
    }

    /// <summary>The mobile login's form (MbLoginController.IESWebLogin, posted as JSON in "login").</summary>
    public class LoginInfoParam
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string AppServer { get; set; }
        public string Db { get; set; }
        public string Uid { get; set; }
        public string Pwd { get; set; }
        public bool RememberPwd { get; set; }
        public string VerCode { get; set; }
        public int WxAgentId { get; set; }
        public long DingAgentId { get; set; }
        public bool BindWxUid { get; set; }
        public string WxUid { get; set; }
        public bool BindWxOpenId { get; set; }
        public string MiniOpenId { get; set; }
        public string FromMenuId { get; set; }
        public CESEnum_LoginErrResult LoginErr { get; set; }
    }
}
