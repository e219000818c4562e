/*
 * Data classes describing form layouts for mobile and admin clients. A form layout holds action
 * bars, layouts made of parts and pages, a list spec, triggers, tables with their fields, and
 * tasks. Parts and ranges share BaseRange, and the items inside them share BasePartItem, so grid,
 * list and item settings are declared once. Most members are public fields, and where a default is
 * given an object starts with empty strings or lists instead of null. PartItem has constructors
 * that fill an item from a runtime table field or a query field, and FromLayoutUtils maps the
 * range title-position enum to and from string names.
 */
using System.Collections.Generic;

namespace EsWeb.Models
{
    #region Inventory
    /// <summary>
    /// A button in an action bar; triggers starts as an empty list while assigns stays null until
    /// set.
    /// </summary>
    public class ActBtn
    {
        /// <summary>
        /// Nested under ActBtn and collected in its triggers list; its three strings default to
        /// empty.
        /// </summary>
        public class ActTrigger
        {
            public string fid = "";

            public string fname = "";

            public string v = "";
        }

        public List<object> assigns;

        public bool autoAssign;

        public bool builtIn;

        public string color = "";

        public string fill = "";

        public string icon = "";

        public string id = "";

        public string label = "";

        public List<ActTrigger> triggers = new List<ActTrigger>();

        public string typ = "";
    }

    /// <summary>
    /// Groups buttons for one action bar; dft starts true and btns is null until assigned.
    /// </summary>
    public class ActionBar
    {
        public List<ActBtn> btns;

        public string btnShape = "";

        public bool dft = true;

        public string iconPos = "";

        public string wftid = "";
    }

    /// <summary>
    /// Settings for one displayed item, inherited by PartItem and RangeItem. Defaults are colSpan
    /// 1, fontSize 1.0, sty "text", stdId and stdType 0 and a fresh MbChart, while options,
    /// listSpec, attrs, switchOpt, taOpt and styleFactor start null.
    /// </summary>
    public class BasePartItem
    {
        public string align = "";

        public int bt;

        public int colSpan = 1;

        public bool dynamicHidden;

        public string dynamicLayout = "";

        public double fontSize = 1.0;

        public bool hidden;

        public bool hideLabel;

        public string id = "";

        public string label = "";

        public int mark;

        /// <summary>
        /// Typed as object so it can hold either an ArrayList or a List&lt;object&gt;, as the two
        /// PartItem constructors assign.
        /// </summary>
        public object options;

        public ListSpec listSpec;

        public Enum_MbInventoryItemAdvShowType typ;

        /// <summary>
        /// Nullable, yet initialised to 0 rather than null.
        /// </summary>
        public int? stdId = 0;

        public int? stdType = 0;

        public string sty = "text";

        public int chartId;

        public MbChart chart = new MbChart();

        public string attrs;

        public bool multi;

        public int auto;

        public SwitchOpt switchOpt;

        public TAOpt taOpt;

        public StyleFactor styleFactor;

        public int onlyCamera;

        public bool autoCompress;

        public int sizeLimit;
    }

    public class SwitchOpt
    {
        public string openV = "true";
        public string closeV = "false";
    }

    /// <summary>
    /// Only a two-argument constructor exists, so the field defaults 2 and 10 are always
    /// overwritten; PartItem's table-field constructor passes 1 and 10.
    /// </summary>
    public class TAOpt
    {
        public int min = 2;

        public int max = 10;

        public TAOpt(int min, int max)
        {
            this.min = min;
            this.max = max;
        }
    }

    /// <summary>
    /// Constructor-only as well; st is nullable and takes whatever is passed, null included.
    /// </summary>
    public class StyleFactor
    {
        public int bt;
        public int? st = 0;

        public StyleFactor(int bt, int? st)
        {
            this.bt = bt;
            this.st = st;
        }
    }

    /// <summary>
    /// Item used in layout parts, adding value, text and field-name strings to BasePartItem;
    /// notNull defaults to true.
    /// </summary>
    public class PartItem : BasePartItem
    {
        public string sysVar = "";

        public bool notNull = true;

        public string v = "";

        public string txt = "";

        public string style = "";

        public string fldAliasOrName = "";

        /// <summary>
        /// Keeps every field default, for filling through an object initializer.
        /// </summary>
        public PartItem()
        {
        }

        /// <summary>
        /// Builds an item from a runtime table and field. The id joins both ids with a dot, e.g.
        /// table 7 and field 15 give "7.15".
        /// </summary>
        public PartItem(int _bt, ESRtTable rtt, ESRtField rtf, string label, int _stdId, Dictionary<int, System.Collections.ArrayList> stdOps, string _sty, Dictionary<int, bool> stdCheckType, string optTxt, string fldAliasOrName)
        {
            this.align = "";
            this.bt = _bt;
            this.colSpan = 1;
            this.dynamicHidden = false;
            this.dynamicLayout = "";
            this.fontSize = 1.0;
            this.hidden = false;
            this.hideLabel = false;
            this.id = $"{rtt.Id}.{rtf.Id}";
            this.label = label;
            // Copies the field's HeadMark, except that a zero HeadMark in a table styled
            // 纵向排列的附属信息表 becomes 3.
            this.mark = ((rtt.Style != CESEnum_TabStyle.纵向排列的附属信息表 || rtf.HeadMark != 0) ? rtf.HeadMark : 3);
            this.notNull = rtf.NotNull;
            // Uses the stdOps list when _stdId is positive and has a non-empty entry; otherwise
            // makes two placeholders by appending 1 and 2 to optTxt, e.g. "Opt" gives "Opt1" and
            // "Opt2".
            this.options = ((_stdId <= 0 || !stdOps.ContainsKey(_stdId) || stdOps[_stdId].Count <= 0) ? new System.Collections.ArrayList { optTxt + 1, optTxt + 2 } : stdOps[_stdId]);
            this.stdId = _stdId;
            this.stdType = (int)rtf.StdType;
            this.sty = _sty;
            this.typ = Enum_MbInventoryItemAdvShowType.文字;
            this.v = "";
            this.txt = "";
            this.chartId = 0;
            this.chart = new MbChart();
            this.attrs = "";
            // Read from stdCheckType only for a positive field id present in it; otherwise false.
            this.multi = ((rtf.Id > 0 && stdCheckType.ContainsKey(rtf.Id)) ? stdCheckType[rtf.Id] : false);
            // This constructor sets taOpt to 1..10, while the query-field constructor leaves it
            // null.
            this.taOpt = new TAOpt(1, 10);
            this.onlyCamera = 0;
            this.style = "";
            this.fldAliasOrName = fldAliasOrName;
        }

        /// <summary>
        /// Builds an item from a query field: id is "DtId.FldId", mark 1, notNull false and an
        /// empty options list. Both label and fldAliasOrName take FldName, and attrs and taOpt stay
        /// null.
        /// </summary>
        public PartItem(cESQryFld ri)
        {
            this.align = "";
            this.bt = (int)ri.BaseType;
            this.colSpan = 1;
            this.dynamicHidden = false;
            this.dynamicLayout = "";
            this.fontSize = 1.0;
            this.hidden = false;
            this.hideLabel = false;
            this.id = $"{ri.DtId}.{ri.FldId}";
            this.label = ri.FldName;
            this.mark = 1;
            this.notNull = false;
            this.options = new List<object>();
            this.stdId = ri.StdId;
            this.stdType = 0;
            this.sty = "";
            this.typ = Enum_MbInventoryItemAdvShowType.文字;
            this.v = "";
            this.chartId = 0;
            this.chart = new MbChart();
            this.txt = "";
            this.fldAliasOrName = ri.FldName;
        }
    }

    /// <summary>
    /// Range settings inherited by Layout.Part and Range. The grid and list string arrays start
    /// empty, the item lists start as empty lists, coln is 1, and totalFlds stays null.
    /// </summary>
    public class BaseRange
    {
        public int dftState;

        public bool fstRowLabel;

        public bool hideFldLabel;

        public bool hideLabel;

        public string id = "";

        public int mark;

        public string name = "";

        public string partLayout = "";

        public List<string> listIconFld = new List<string>();

        public string listTitleFld = "";

        public string listTitleFldName = "";

        public int recLayout;

        public int rttId;

        public int sty;

        public string style = "";

        public bool title;

        public int showType;

        public int leftFixColNum;

        public int coln = 1;

        public string[] fldNamesInGrid = new string[0];

        public string[] fldsInGrid = new string[0];

        public string[] colWidthsInGrid = new string[0];

        public string[] fldNamesInList = new string[0];

        public string[] fldsInList = new string[0];

        public int fldTitlePos;

        public int tabId;

        public string[] totalFlds;

        public int multiFldArrange;

        public bool containTitle;

        public int pageId;

        public List<List<LabelV>> itemsInGrid = new List<List<LabelV>>();

        public List<List<LabelV>> itemsInList = new List<List<LabelV>>();
    }

    /// <summary>
    /// One layout of a form, with button style defaults "solid" and "top"; btns, parts and pages
    /// start null.
    /// </summary>
    public class Layout
    {
        public class Part : BaseRange
        {
            public List<PartItem> items;
        }

        /// <summary>
        /// Holds parts as strings rather than Part objects.
        /// </summary>
        public class Page
        {
            public string title;
            public List<string> parts;
        }

        public string abBtnStyle = "solid";

        public string abIconPosition = "top";

        public List<object> btns;

        public bool customActionBar;

        public List<Part> parts;

        public int ShowType;

        public string wftid = "";

        public bool chg;

        public bool isDefault;

        public List<Page> pages;
    }

    /// <summary>
    /// List-view settings. All collections start empty, coln is 1, and typ is the string "0" rather
    /// than a number.
    /// </summary>
    public class ListSpec
    {
        public bool hideLabel;

        public int multiFldArrange;

        public bool containTitle;

        public int coln = 1;

        public List<string> descFlds = new List<string>();

        public string iconFld = "";

        public string locFld = "";

        public string id = "";

        public List<PartItem> items = new List<PartItem>();

        public string name = "";

        public string partLayout = "";

        public string titleFld = "";

        public string typ = "0";
        public List<FilterFld> filterFlds = new List<FilterFld>();
        public List<string> totalFlds = new List<string>();
    }

    /// <summary>
    /// Uses auto-properties instead of fields; FldId starts null and UseText false.
    /// </summary>
    public class FilterFld
    {
        public string FldId { get; set; }
        public bool UseText {  get; set; }
    }

    /// <summary>
    /// A table with its field list; flds is null until assigned, and each Fld defaults notNull to
    /// true and its name strings to empty.
    /// </summary>
    public class Rtts
    {
        public class Fld
        {
            public int bt;
            public int headMark;
            public int id;
            public List<object> options;
            public int stdId;
            public int stdType;
            public int tSty;
            public int tid;

            public string fullName = "";

            public string longId = "";

            public string name = "";

            public bool notNull = true;
        }

        public List<Fld> flds;

        public int id;

        public string name;

        public int sty;
    }

    /// <summary>
    /// A task with its field list; each Fld starts with editable true.
    /// </summary>
    public class Task
    {
        public class Fld
        {
            public int tid;
            public string tname;

            public bool editable = true;

            public int fid = 2289;

            public string fname = "";
        }

        public List<Fld> flds;

        public int id;

        public string name;
    }

    /// <summary>
    /// A label and value pair with optional text; all four strings default to empty, and Trigger
    /// extends it.
    /// </summary>
    public class LabelV
    {
        public string id = "";

        public string label = "";

        public string v = "";

        public string txt = "";
    }

    /// <summary>
    /// Adds a comparison op defaulting to "=", plus field and hidden-field strings and a scenario
    /// type.
    /// </summary>
    public class Trigger : LabelV
    {
        public int scenarioType;

        public string fid = "";

        public string hiddenFldNames = "";

        public string hiddenFlds = "";

        public string wftid = "";

        public string op = "=";
    }
    #endregion

    #region For Mobile and Admin Client
    /// <summary>
    /// Inherits icon and iconProp from IconProp. dftAct defaults to 1, while actionBars, layouts,
    /// rtts, tasks, triggers and waterMarking all start null.
    /// </summary>
    public class MbFormLayout : IconProp
    {
        public string autoActiveFld = "";

        public int dftAct = 1;

        public string grp = "";

        public string id = "";

        public string name = "";

        public List<ActionBar> actionBars;

        public List<object> asTriggerFld;

        public bool autoNext;

        public bool autoSave;

        public List<Layout> layouts;

        public ListSpec listSpec;

        public bool outerFill;

        public List<Rtts> rtts;

        public List<Task> tasks;

        public string title;

        public List<Trigger> triggers;

        public ESWaterMarking waterMarking;

        public string waterMarkingUseRange;

        public int waterMarkingUseType;

        public string prtCfg;
    }

    /// <summary>
    /// useThemeColor defaults to true; color and theme default to empty.
    /// </summary>
    public class IconColorProp
    {
        public string color = "";

        public string theme = "";

        public bool useThemeColor = true;
    }

    /// <summary>
    /// Base of MbFormLayout, TmpProp and TmpClassProp; iconProp is an auto-property left null,
    /// while icon is a field defaulting to empty.
    /// </summary>
    public class IconProp
    {
        public IconColorProp iconProp { get; set; }
        public string icon = "";
    }

    /// <summary>
    /// Unlike MbFormLayout, this creates a fresh ESWaterMarking and types asTriggerFld as a list of
    /// strings instead of objects; dftAct also defaults to 1.
    /// </summary>
    public class TmpProp : IconProp
    {
        public string id = "";

        public string title = "";


        public List<string> asTriggerFld;

        public string autoActiveFld;

        public bool outerFill;

        public bool visitor;

        public bool autoNext;

        public int dftAct = 1;

        public int LinkUserId;

        public bool enable;

        public ESWaterMarking waterMarking = new ESWaterMarking();

        public string waterMarkingUseRange;

        public int waterMarkingUseType;

        public bool applyConditionFormat;

        public bool PromptNextSilent;
    }

    /// <summary>
    /// GrpFld and Target share most string fields, with Target having op where GrpFld has tmCycle.
    /// The grpFlds, targets and joinCond lists start empty.
    /// </summary>
    public class PostKpi
    {
        public class GrpFld
        {
            public string desc = "";

            public string dtName = "";

            public string fldLongId = "";

            public string fldName = "";

            public string fullName = "";

            public int ordType;

            public string spec = "";

            public string tmCycle = "";
        }

        public class Target
        {
            public string desc = "";

            public string dtName = "";

            public string fldLongId = "";

            public string fldName = "";

            public string fullName = "";

            public int ordType;

            public string op = "";

            public string spec = "";
        }

        public string chart = "";

        public string icon = "";

        public int id;

        public string name = "";

        public string rtId = "";

        public string rtName = "";

        public List<GrpFld> grpFlds = new List<GrpFld>();

        public List<Target> targets = new List<Target>();

        public string dataScope = "";

        public string filterDesc = "";

        public string filterSpec = "";

        public string dts = "";

        public List<LinkCondParam> joinCond = new List<LinkCondParam>();
    }

    /// <summary>
    /// Converts between Enum_RangeFldTitlePos and the strings "vertical", "horizontal" and "hide".
    /// </summary>
    public class FromLayoutUtils
    {
        /// <summary>
        /// Any value without a case, such as 栅格布局, gives an empty string.
        /// </summary>
        public static string GetPartLayout(Enum_RangeFldTitlePos fldTitlePos)
        {
            switch (fldTitlePos)
            {
                case Enum_RangeFldTitlePos.垂直布局:
                    return "vertical";
                case Enum_RangeFldTitlePos.水平布局:
                    return "horizontal";
                case Enum_RangeFldTitlePos.无标题:
                    return "hide";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Inverse of GetPartLayout, but any other text, the empty string included, gives 栅格布局, so
        /// 栅格布局 maps to "" and back to 栅格布局.
        /// </summary>
        public static Enum_RangeFldTitlePos SetPartLayout(string partLayout)
        {
            switch (partLayout)
            {
                case "vertical":
                    return Enum_RangeFldTitlePos.垂直布局;
                case "horizontal":
                    return Enum_RangeFldTitlePos.水平布局;
                case "hide":
                    return Enum_RangeFldTitlePos.无标题;
                default:
                    return Enum_RangeFldTitlePos.栅格布局;
            }
        }
    }

    #endregion

    /// <summary>
    /// Range form of BaseRange whose items is typed object, unlike Layout.Part's
    /// List&lt;PartItem&gt;; emptyDetailItem and position-free counters start at null or 0.
    /// </summary>
    public class Range : BaseRange
    {
        public object items;

        public List<RangeItem> emptyDetailItem;

        public int tabExt;

        public bool showDelete;

        public int countRn;

        public int countCn;

        public int maxRn;

        public int rowCount;
    }

    /// <summary>
    /// Latitude and longitude pair, set only through its constructor.
    /// </summary>
    public class Position
    {
        public double lat;
        public double lng;

        public Position(double lat, double lng)
        {
            this.lat = lat;
            this.lng = lng;
        }
    }
    /// <summary>
    /// Range counterpart of PartItem. Here notNull is an int instead of a bool, v defaults to null
    /// instead of empty, and multiChar defaults to ",".
    /// </summary>
    public class RangeItem : BasePartItem
    {
        public int notNull;

        public string name = "";

        public string txt = "";

        public string v;

        public string src = "";

        public string style = "";

        public string xlcss = "";

        public bool readOnly;

        public bool locked;

        public string requiredPrompt;

        public string ignoreChar;

        public int multiSel;

        public string multiChar = ",";

        public string link;

        public bool scanmulti;

        public bool scanprompt;

        public bool mia;

        public string fillPrompt;

        public Position position;

        public int notNullCondSpec;

        public bool fpb;

        public bool dv;

        public string swiper;
    }

    /// <summary>
    /// Adds a class id and a folder name to the icon properties.
    /// </summary>
    public class TmpClassProp : IconProp
    {
        public int classId;

        public string folderName;
    }

    /// <summary>
    /// Pairs a value of any type with a source string.
    /// </summary>
    public class FldV
    {
        public object val;

        public string source;


        /// <summary>
        /// Returns the empty string for a null val, otherwise val's own ToString result.
        /// </summary>
        public override string ToString()
        {
            if (val != null) { return val.ToString(); } else
            {
                return "";
            }
        }
    }

}
