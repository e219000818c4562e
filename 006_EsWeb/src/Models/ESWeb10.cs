using System.Collections;
using System.Collections.Generic;

// The replies the mobile form sends to the client (EsFuncBook, MbTree, MbPopList, ESQryData).
// Member names are the JSON names the client reads.
namespace ESWeb10
{
    /// <summary>A data table of the form: its fields, rows and cells.</summary>
    public class DataTable
    {
        public int id;
        public string title = "";
        public int style, sh, maxRn, countRn, countCn;
        public bool extDownward, extRightward;
        public string rowIndexSpec = "";
        public List<DataField> flds = new List<DataField>();
        public ArrayList rows = new ArrayList();

        public class DataField
        {
            public int id, baseType, timeFmt, locType, r, c, l, mia, specialBaseType, dvt, headMark;
            public string name = "", title = "", notNullPrompt = "", ignoreChar = "", fillPrompt = "", openLinkParam = "";
            public bool notNull, hidden, multiSelList, fpb;
        }

        public class DataRow
        {
            public string indexText = "";
            public List<DataCell> cells = new List<DataCell>();

            public class DataCell
            {
                public int s, sOld, mia, auto;
                public string v = "", txt = "", lnk = "", sn = "", src = "", st = "", xlcss = "";
                public object format;
            }
        }
    }

    /// <summary>A standard tree to pick from.</summary>
    public class DataTreeToMb
    {
        public bool mia, multiSel, leafOnly, distinct, sortByNode;
        public int separateFill, retType;
        public string splitChar = "";
        public ArrayList nodes = new ArrayList();

        public class DataNodeOfTree
        {
            public string k = "", v = "", fk = "", d = "";
        }
    }

    /// <summary>A page of a standard list to pick from.</summary>
    public class DataListToMb
    {
        public bool multi, mergeFill;
        public string name = "", separatorChar = "";
        public int limitNum, page, totalPage, rowCount;
        public DataTreeToMb treeNodes = new DataTreeToMb();
        public ArrayList fillInfo;
        public object fmts, flds;
        public List<int> fIds;
        public Dictionary<string, string> links;
        public ListLayout layout;
        public List<DataItemOfList> items = new List<DataItemOfList>();

        public class DataItemOfList
        {
            public string index = "";
            public List<object> v = new List<object>();
        }

        /// <summary>Which fields show as title, description and icon of an entry.</summary>
        public class ListLayout
        {
            public int TitleFld, IconFld;
            public int[] DescFlds;
        }
    }

    /// <summary>A rule the user may start (by hand or before saving).</summary>
    public class RuleItem
    {
        public string id, name;
        public int type;
        public bool menu;
    }

    /// <summary>What a form sends after a change: the changed cells or whole tables, and the form's state.</summary>
    public class DataCaseToMb
    {
        public string kk = "", title = "", sRtId = "", sUrl = "";
        public bool qryOnly, canDeleteDetails;
        public Enum_LinkType iLinkType;
        public Hashtable treeSpec;
        public List<RuleItem> rulesManual, rulesPreSave;
        public ArrayList tables = new ArrayList();
        public ArrayList resArrV;
        public Dictionary<string, ArrayList> ops;
        public Dictionary<string, EsWeb.Models.FormControlInfo> fcops;
    }

    public class DataRepCaseToMb : DataCaseToMb { }

    public class DataRequestCalToMb : DataCaseToMb { }

    public class DataAddRowToMb : DataCaseToMb { }

    public class DataDelRowToMb : DataCaseToMb { }

    /// <summary>Where a link of the form leads.</summary>
    public class DataOpenLinkToMb : DataCaseToMb
    {
        public Hashtable ToJson()
        {
            return new Hashtable { { "iLinkType", (int)iLinkType }, { "sUrl", sUrl }, { "sRtId", sRtId } };
        }
    }

    /// <summary>The outcome of saving a case.</summary>
    public class DataSaveCaseToMb
    {
        public DataRequestCalToMb dataCal = new DataRequestCalToMb();
        public ArrayList errSpec = new ArrayList();
        public string errDesc = "", okDesc = "", promptMsg = "", tasksInfo = "", updId = "";
        public bool promptNextSilent;
    }

    /// <summary>Users (and their classes) to choose for the next step.</summary>
    public class DataUsersInfoToMb
    {
        public string sClassInfos = "", sUserInfos = "";
    }

    /// <summary>The signatures a user may sign with.</summary>
    public class DataUserSignToMb
    {
        public string UserId = "";
        public ArrayList SignsInfo = new ArrayList();
    }

    /// <summary>The list of a dynamic field.</summary>
    public class DataDynamicListToMb
    {
        public string sn = "", style = "", mia = "";
        public bool bMultiSel;
    }
}
