/*
 * Loads menu trees for users from the ES_v_UserMenu view and related tables and returns them as
 * cMenus collections keyed by item type and id. The constructor calls Init_, which registers the
 * main table and sub tables. GetAllOfDesigner reads through the registered ES_v_DesignerMenu sub
 * table, while both GetAll overloads and GetWiTree build SQL text with ? placeholders and read
 * rows through m_oDba. Each query method reports failure through SetErr and returns null instead
 * of throwing, so callers must test the result. cMenus.Add derives each item's key, and GetAll for
 * several users and GetAllOfDesigner repeat that rule when checking for duplicates.
 */
namespace ESCore;

/// <summary>
/// One menu node as read by the queries below. Not every query fills every field: only GetWiTree
/// sets ReadCount, only GetAll with a banner sets IsStart, and only GetAll with icons sets
/// IconPath.
/// </summary>
public class CESType_ESMenuItem
{
    /// <summary>
    /// Decides the collection key in cMenus.Add: "M" and "V" are prepended to Id, and any other
    /// value leaves Id as the key.
    /// </summary>
    public string ItmType = "";
    public string Id = "";
    public string Name = "";
    public string Menu = "";
    public string MenuPath = "";
    /// <summary>
    /// Filled from the Path column by GetAllOfDesigner, but GetWiTree stores the template name
    /// (RtName) here and puts rt.Path into MenuIdPath.
    /// </summary>
    public string Path = "";
    public string IconPath = "";
    /// <summary>
    /// For table ES_v_UserMenu: Means has sub menu groups
    /// </summary>
    public bool HasGrp;
    public int ObjType;
    public int ObjId;
    public bool IsStart;
    /// <summary>
    /// For adding reading count of record in Menu Tree
    /// </summary>
    public int ReadCount;
    public string MenuIdPath = "";
}

/// <summary>
/// Keyed list of menu items. Callers that may meet the same key twice check ContainsKey first, as
/// the multi-user GetAll and GetAllOfDesigner do.
/// </summary>
public class cMenus : BOList<CESType_ESMenuItem>
{
    /// <summary>
    /// Prefixes the key with the type, so a menu with Id "12" gets key "M12" and a view with Id
    /// "12" gets "V12", keeping them apart. Other types use the bare Id.
    /// </summary>
    public void Add(CESType_ESMenuItem item)
    {
        if (item.ItmType == "M")
        {
            Add("M" + item.Id, item, 0);
        }
        else if (item.ItmType == "V")
        {
            Add("V" + item.Id, item, 0);
        }
        else
        {
            Add(item.Id, item, 0);
        }
    }
}

public class cMenuRepo : BOSet
{
    public cMenuRepo()
    {
        Init_();
    }

    /// <summary>
    /// Registers the schema used by the BOSet base: the ES_v_UserMenu main table, ES_BannerItem
    /// tied to it by ObjId, ES_v_UserAgent, and ES_v_DesignerMenu, which GetAllOfDesigner reads.
    /// All sub tables are added with Enum_SaveAction.none.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_v_UserMenu");
        AddFldInMain("ItmType", ESDataTypes.ESString);
        AddFldInMain("UserId", ESDataTypes.ESInt);
        AddFldInMain("ObjId", ESDataTypes.ESInt);
        AddFldInMain("C", ESDataTypes.ESInt);
        AddFldInMain("Name", ESDataTypes.ESString);
        AddFldInMain("Menu", ESDataTypes.ESString);
        AddFldInMain("MenuPath", ESDataTypes.ESString);
        AddFldInMain("Level", ESDataTypes.ESInt);
        AddFldInMain("OrdNum", ESDataTypes.ESInt);
        AddFldInMain("OrdPath", ESDataTypes.ESString);
        AddFldInMain("RtNo", ESDataTypes.ESString);
        AddFldInMain("ObjType", ESDataTypes.ESInt);
        AddFldInMain("Id", ESDataTypes.ESString);
        AddFldInMain("HasGrp", ESDataTypes.ESInt);
        AddFldInMain("R", ESDataTypes.ESInt);
        AddFldInMain("TmpOrdNum", ESDataTypes.ESInt);
        AddFldInMain("BoOrdNum", ESDataTypes.ESInt);
        AddSubTable("ES_BannerItem", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        AddFldInSub("ES_BannerItem", "BannerId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_BannerItem", "ObjId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        // Links ES_BannerItem.ObjId to the main table's ObjId, with no delete action.
        AddFk("ES_BannerItem", "ObjId", "ObjId", Enum_DelAction.none);
        AddSubTable("ES_v_UserAgent", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        AddFldInSub("ES_v_UserAgent", "RtId", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_UserAgent", "UserId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_UserAgent", "AgentUserId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddSubTable("ES_v_DesignerMenu", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        AddFldInSub("ES_v_DesignerMenu", "ItmType", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "UserId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "RtId", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "RtName", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "Menu", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "MenuPath", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "Qry", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "Rewrite", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "Map", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "Level", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "OrdNum", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DesignerMenu", "Path", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false);
    }

    /// <summary>
    /// Maps one row of the main table, by index, into a menu item, reading the RtId and RtName
    /// columns for Id and Name.
    /// </summary>
    private CESType_ESMenuItem _GetBO(int index)
    {
        return new CESType_ESMenuItem
        {
            ItmType = MainTable.GetFldValue<string>("ItmType", index),
            Id = MainTable.GetFldValue<string>("RtId", index),
            Name = MainTable.GetFldValue<string>("RtName", index),
            Menu = MainTable.GetFldValue<string>("Menu", index),
            MenuPath = MainTable.GetFldValue<string>("MenuPath", index),
            Path = MainTable.GetFldValue<string>("Path", index),
        };
    }

    /// <summary>
    /// Rebuilds a comma-separated list, keeping only parts that parse as integers, so the result
    /// can be pasted into an in (...) clause; e.g. " 3, x,5" becomes "3,5". Values are re-printed,
    /// so "007" becomes "7", and input with no integers yields an empty string.
    /// </summary>
    private static string IntList(string list)
    {
        string result = "";
        foreach (string part in list.Split(','))
        {
            if (int.TryParse(part.Trim(), out int value))
            {
                if (result != "")
                {
                    result += ",";
                }
                result += value.ToString();
            }
        }
        return result;
    }

    /// <summary>
    /// Returns one user's menu items in menu order. onlyNewTmp keeps objType 1 rows with c or r
    /// above zero; objTypes restricts to the listed types; bannerId joins ES_BannerItem and adds
    /// its isStart flag. agentId keeps objType 4 rows plus objType 1 or 2 rows that have an
    /// ES_v_UserAgent entry for that agent, and withIcon also writes each object's logo into the
    /// working directory.
    /// </summary>
    public cMenus GetAll(int userId, int agentId = 0, bool onlyNewTmp = false, int bannerId = 0, string objTypes = "", bool withIcon = false)
    {
        string sql = "";
        cESParams ps = new cESParams();
        string cols = "";
        string tables = "";
        string cond = "";
        cols = "a.itmType,a.Id,a.Name,a.Menu,a.menuPath,a.hasGrp,a.objType,a.ObjId,a.MenuIdPath";
        if (withIcon)
        {
            cols += ",LogoImgData";
        }
        tables = "ES_v_UserMenu a";
        cond = "a.UserId=?";
        // Parameters are added in the same order as their ? placeholders appear in cond: userId
        // first, then the onlyNewTmp values, bannerId and finally agentUserId.
        DBHelper.SetCol(ref ps, "userId", userId);
        if (onlyNewTmp)
        {
            cond += " and a.objType=? and ( a.c> ? or a.r > ?)";
            DBHelper.SetCol(ref ps, "objType", 1);
            DBHelper.SetCol(ref ps, "c", 0);
            DBHelper.SetCol(ref ps, "r", 0);
        }
        if (!string.IsNullOrEmpty(objTypes))
        {
            // Inserted as literal text, not as a parameter; IntList keeps only the integer parts
            // of objTypes.
            cond += $" and a.objType in ({IntList(objTypes)})";
        }
        if (bannerId != 0)
        {
            cols += ",b.isStart";
            tables += ",ES_BannerItem b";
            cond += " and a.objId=b.objId and b.bannerId=?";
            DBHelper.SetCol(ref ps, "bannerId", bannerId);
        }
        if (agentId != 0)
        {
            cond += @" and (a.objType=4 or
    ((a.objType=1 or a.objType=2) and exists(select 1 from ES_v_UserAgent 
                          where rtId=a.Id and userId=a.userId 
                          and agentUserId=?)))";
            DBHelper.SetCol(ref ps, "agentUserId", agentId);
        }
        sql = "select {0} from {1} where {2}";
        sql = string.Format(sql, cols, tables, cond);
        // These sort keys give the tree order, and rows are added to the collection in this order.
        sql += " order by a.ordPath,a.ordNum,a.BoOrdNum,a.objType,a.TmpOrdNum,a.rtNo";
        try
        {
            using var rs = m_oDba.ExecQuery(sql, ps);
            // ObjIds whose icon has already been attempted, so each object's blob is written at
            // most once per call.
            List<int> loadIcons = new List<int>();
            bool errOccur = false;
            string iconPath = "";

            // Working directory that receives the icon files.
            string wkDir = DBHelper.GetKKWkDir(m_oConnState);

            CESType_ESMenuItem item=null;

            cMenus Instance = new cMenus();
            while (!rs.eof)
            {
                item = new CESType_ESMenuItem();
                item.ItmType = rs.get_fieldsText("ItmType");
                item.Id = rs.get_fieldsText("Id");
                item.Name = rs.get_fieldsText("Name");
                item.Menu = rs.get_fieldsText("Menu");
                item.MenuPath = rs.get_fieldsText("MenuPath");
                item.HasGrp = rs.get_fieldsInt("HasGrp")!=0;
                item.ObjType = rs.get_fieldsInt("ObjType");
                item.MenuIdPath = rs.get_fieldsText("MenuIdPath");
                if (bannerId != 0)
                {
                    item.IsStart = rs.get_fieldsInt("isStart") != 0;
                }
                item.ObjId = rs.get_fieldsInt("ObjId");

                if (withIcon)
                {
                    // Only the first row for a given ObjId reads the blob and gets IconPath; later
                    // rows with the same ObjId keep an empty IconPath. The ObjId is recorded even
                    // when the read fails, so a failed icon is not retried.
                    if (!loadIcons.Contains(item.ObjId))
                    {
                        // Reset before each read because ReadBlobToFile sets this ref flag, and
                        // IconPath is assigned only when it stays false.
                        errOccur = false;

                        // The file is named after the object id, so ObjId 42 gives 42.png in the
                        // working directory.
                        iconPath = Pubfunc.FileSpec(wkDir, item.ObjId + ".png");
                        rs.ReadBlobToFile("LogoImgData", iconPath, ref errOccur);
                        if (!errOccur)
                        {
                            item.IconPath = iconPath;
                        }
                        loadIcons.Add(item.ObjId);
                    }

                    
                }
                Instance.Add(item);
                rs.MoveNext();
            }

            return Instance;
        }
        catch(Exception exp)
        {
            // Any failure in the query or in reading rows is recorded through SetErr and becomes a
            // null result rather than an exception.
            SetErr("Error in cMenuRepo.GetAll: " + exp.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns only the menu items that every listed user has, each once. A first pass counts rows
    /// per ObjId. A second pass keeps a row only if its ObjId was seen at least as many times as
    /// there are comma-separated parts in userIds and its key is not yet in the result. Example:
    /// "3,7" gives 2; ObjId 10 has a row for each user, so its count is 2, and the first row is
    /// kept while the second is skipped as a duplicate key. ObjId 11, held only by user 3, has
    /// count 1 and is dropped.
    /// </summary>
    public cMenus GetAll(string userIds, bool onlyNewTmp = false, string objTypes = "")
    { 
        // When multiple users, get the common menus
        int userIdLen = userIds.Split(',').Length;
        string sql = "";
        cESParams ps = new cESParams();
        string cols = "";
        string tables = "";
        string cond = "";
        cols = "a.itmType,a.Id,a.Name,a.Menu,a.menuPath,a.hasGrp,a.objType,a.ObjId,a.MenuIdPath";
        tables = "ES_v_UserMenu a";
        // User ids enter the SQL as literal text filtered through IntList; only the onlyNewTmp
        // values are parameters.
        cond = "a.UserId in (" + IntList(userIds) + ")";
        if (onlyNewTmp)
        {
            cond += " and a.objType=? and ( a.c> ? or a.r > ?)";
            DBHelper.SetCol(ref ps, "objType", 1);
            DBHelper.SetCol(ref ps, "c", 0);
            DBHelper.SetCol(ref ps, "r", 0);
        }
        if (!string.IsNullOrEmpty(objTypes))
        {
            cond += $" and a.objType in ({IntList(objTypes)})";
        }
        sql = "select {0} from {1} where {2}";
        sql = string.Format(sql, cols, tables, cond);
        sql += " order by a.ordPath,a.ordNum,a.objType,a.TmpOrdNum,a.rtNo";
        try
        {
            Dictionary<int,int> count = new();
            using var rs = m_oDba.ExecQuery(sql, ps);

            int objId;
            while (!rs.eof)
            {
                objId = rs.get_fieldsInt("ObjId");
                if (count.ContainsKey(objId))
                {
                    count[objId] = count[objId] + 1;
                }
                else
                {
                    count.Add(objId,1);
                }
                rs.MoveNext();
            }

            // Rewinds the recordset so the second pass reads the same rows after counting.
            rs.MoveFirst();

            CESType_ESMenuItem item = null;
            string itemId = "";

            cMenus Instance = new cMenus();
            while (!rs.eof)
            {
                objId = rs.get_fieldsInt("ObjId");
                // The key built here must match the key cMenus.Add builds, so "M" and "V" items get
                // the same prefix here as in Add.
                if (rs.get_fieldsText("ItmType") == "M")
                {
                    itemId = "M" + rs.get_fieldsText("Id");
                }
                else if (rs.get_fieldsText("ItmType") == "V")
                {
                    itemId = "V" + rs.get_fieldsText("Id");
                }
                else
                {
                    itemId = rs.get_fieldsText("Id");
                }
                // Both branches must call MoveNext; the skip branch does it before continue so the
                // loop keeps advancing.
                if (count[objId]< userIdLen || Instance.ContainsKey(itemId))
                {
                    rs.MoveNext();
                    continue;
                }
                else
                {
                    item = new CESType_ESMenuItem();
                    item.ItmType = rs.get_fieldsText("ItmType");
                    item.Id = rs.get_fieldsText("Id");
                    item.Name = rs.get_fieldsText("Name");
                    item.Menu = rs.get_fieldsText("Menu");
                    item.MenuPath = rs.get_fieldsText("MenuPath");
                    item.HasGrp = rs.get_fieldsInt("HasGrp") != 0;
                    item.ObjType = rs.get_fieldsInt("ObjType");
                    item.MenuIdPath = rs.get_fieldsText("MenuIdPath");
                    Instance.Add(item);
                    rs.MoveNext();
                }

            }

            return Instance;
        }
        catch (Exception exp)
        {
            SetErr("Error in cMenuRepo.GetAll: " + exp.Message);
            return null;
        }
    }
        
    /// <summary>
    /// Reads designer menus through the ES_v_DesignerMenu sub table, ordered by Level then OrdNum.
    /// With userId 0 it takes rows of every user with UserId above 0 and keeps the first row per
    /// key, since one item can appear for several users. With a user id it filters to that user
    /// and, when asked, to rows whose Qry, ReWrite or Map is 1. It returns null after SetErr when
    /// the list query fails.
    /// </summary>
    public cMenus GetAllOfDesigner(int userId,bool qry=false,bool rewrite=false,bool map=false)
    {
        // Clears values and filters left by an earlier call before the new filters are set.
        ClearValuesAndFilter();
        var myTable = SubTable("ES_v_DesignerMenu");
        if (userId == 0)
        {
            myTable.SetFilter("UserId", 0, ">");
        }
        else
        {
            myTable.SetFilter("UserId", userId);
            if (qry)
            {
                myTable.SetFilter("Qry", 1);
            }
            if (rewrite)
            {
                myTable.SetFilter("ReWrite", 1);
            }
            if (map)
            {
                myTable.SetFilter("Map", 1);
            }
        }
        if (!myTable.GetList(false, "",SqlHelper.AddSquareBrackets("Level,OrdNum", ',', DBMSType2)))
        {
            SetErr(myTable.ErrInfo);
            return null;
        }
        cMenus Instance = new cMenus();
        CESType_ESMenuItem item = null;
        for(int i = 0; i < myTable.RecordNum; i++)
        {
            item = new CESType_ESMenuItem();
            item.ItmType = myTable.GetFldValue<string>("ItmType",i);
            item.Id = myTable.GetFldValue<string>("RtId", i);
            item.Name = myTable.GetFldValue<string>("RtName", i);
            item.Menu = myTable.GetFldValue<string>("Menu", i);
            item.MenuPath = myTable.GetFldValue<string>("MenuPath", i);
            item.Path = myTable.GetFldValue<string>("Path", i);
            if (userId == 0)
            {
                // Same key rule as cMenus.Add: type "V" with Id "8" gives "V8".
                if(!Instance.ContainsKey(item.ItmType == "M" || item.ItmType == "V" ? item.ItmType + item.Id : item.Id))
                {
                    Instance.Add(item);
                }
            }
            else
            {
                Instance.Add(item);
            }
        }
        return Instance;
    }

    /// <summary>
    /// Builds a work item tree for one user, with one row per task and state, carrying the work
    /// item count and a read count. wiState_Pend selects pending rows (state 0 in the user's to-do
    /// list), wiState_Com selects done rows (state 2 completed by the user), and wiState_No selects
    /// both. The parts are joined with union all and then joined to the task, template and BO
    /// tables. taskId, doneTimeScope, rtId, bannerId and agentId each add a filter when set.
    /// </summary>
    public cMenus GetWiTree(int userId,
            CESEnum_wiState state, 
            int agentId=0,
            int taskId=0,
            string doneTimeScope="",
            string rtId="",
            int bannerId=0
            )
    {
        string sql = "";
        cESParams ps = new cESParams();
        string allSubSql = "";
        string subSql = "";
        //Pending and Due
        if (state == CESEnum_wiState.wiState_Pend || state == CESEnum_wiState.wiState_No)
        {
            // The pending part counts the user's to-do entries per task and sums HaveRead;
            // WITH(NOLOCK) is added only on SQL Server. The columns are aliased menuPath and
            // readcount, matching the done part, so the union lines up.
            subSql = @"select a.tId,state,count(*) as menuPath,
                        sum(b.HaveRead) as readcount 
                        from ES_Workitem a join ES_Witodo b "
                        + (m_oDba.DBMSType== CLDBCommon.DBMSTypes.SqlServer ? "WITH(NOLOCK)": "")
                        + @" on a.wiId = b.wiId and b.UserId = ? 
                        where a.wiType<=2 and (a.state1<>1 or (a.state1=1 and ((a.ComBy = b.UserId and a.tId in (select tId from ES_WfTask wft where wft.OtherVisible = 0)) or a.tId in (select tId from ES_WfTask wft where wft.OtherVisible = 1)))) 
                         and exists (select 1 from ES_RepCase rep where a.rcId=rep.rcId and rep.HidState=0)
                        and a.state=0";
            DBHelper.SetCol(ref ps, "userId", userId);
            if (taskId != 0)
            {
                subSql += " and a.tId=?";
                DBHelper.SetCol(ref ps, "tId", taskId);
            }
            subSql += " group by a.tId,a.state";
            allSubSql = subSql;

        }
        //done and due
        if (state == CESEnum_wiState.wiState_Com || state == CESEnum_wiState.wiState_No)
        {
            // doneTimeScope "no" keeps the done part in the union but makes it return no rows
            // through where 1=2.
            if (state == CESEnum_wiState.wiState_Com && doneTimeScope=="no")
            {
                subSql = @"select tId,state,count(*) as menuPath,0 as readcount 
                        from ES_Workitem a where 1=2 " +
                        " group by a.tId,a.state";
            }
            else
            {
                subSql = @"select tId,state,count(*) as menuPath,0 as readcount 
                        from ES_Workitem a where a.wiType<=2 
                        and exists (select 1 from ES_RepCase rep where a.rcId=rep.rcId and rep.HidState=0)
                        and a.state=2 
                        and a.comBy=?";
                DBHelper.SetCol(ref ps, "comBy", userId);
                if (taskId != 0)
                {
                    subSql += " and a.tId=?";
                    // Each ? needs its own SetCol call, made in placeholder order, so a repeated
                    // value is added again under a new name such as tId1 here or userId1 below.
                    DBHelper.SetCol(ref ps, "tId1", taskId);
                }

                string startDate = "";
                string endDate = "";
                // When doneTimeScope splits on the comma into a start and an end, both are
                // converted with Convert.ToDateTime and bound as an inclusive range on comDate.
                if (Pubfunc.SplitStr(doneTimeScope, ",",ref startDate, ref endDate))
                {
                    subSql += " and a.comDate>=? and a.comDate<=?";
                    DBHelper.SetCol(ref ps, "startDate",Convert.ToDateTime(startDate));
                    DBHelper.SetCol(ref ps, "endDate",Convert.ToDateTime(endDate));
                }

                subSql += " group by a.tId,a.state";
            }
            // Appends the done part to allSubSql with union all as the separator, so for
            // wiState_No both parts are combined.
            Pubfunc.f_appItemToList(subSql, ref allSubSql, " union all ", false);

        }
        // Id is built as rtId, '/', task id, '-', state, using + on SQL Server and || elsewhere;
        // rtId R1, task 5 and state 0 give R1/5-0. The task id is aliased itmType, the state Menu
        // and the count menuPath, which are the names the reading loop expects.
        sql = @"select a.tId as itmType ,wft.rtId" + (m_oDba.DBMSType==CLDBCommon.DBMSTypes.SqlServer ? "+" : "||") + @"'/'" + (m_oDba.DBMSType == CLDBCommon.DBMSTypes.SqlServer ? "+" : "||") + @"cast(a.tId as nvarchar)" + (m_oDba.DBMSType == CLDBCommon.DBMSTypes.SqlServer ? "+" : "||") + @"'-'" + (m_oDba.DBMSType == CLDBCommon.DBMSTypes.SqlServer ? "+" : "||") + @"cast(a.state as nvarchar) as Id 
,rt.rtName as rtName
,wft.tName as "+SqlHelper.AddSquareBrackets("Name",m_oDba.DBMSType)+@" 
,a.state as Menu
,a.menuPath,rt.hasGrp,a.readCount 
,rt.Path
from ("+allSubSql+") a,ES_WfTask wft,ES_v_Tmp rt,ES_BO bo "
+"where a.tId=wft.tId and wft.delFlag=0 and wft.rtId=rt.rtId and bo.objId = rt.objId";

        if (bannerId != 0)
        {
            sql += @" and rt.rtId in (select rtId from ES_BannerItem itm,ES_v_BO bo 
                  where itm.bannerId=?
                      and itm.objId=bo.objId and bo.objType=1)";
            DBHelper.SetCol(ref ps, "bannerId", bannerId);
        }
        if (!string.IsNullOrEmpty(rtId))
        {
            sql += @" and rt.rtId=?";
            DBHelper.SetCol(ref ps, "rtId", rtId);
        }
        if(agentId != 0)
        {
            sql += @" and exists(select 1 from ES_v_UserAgent
           where rtId=rt.rtId 
             and userId=? and agentUserId=?)";
            DBHelper.SetCol(ref ps, "userId1", userId);
            DBHelper.SetCol(ref ps, "agentId", agentId);
        }
        // Sorts by state first, so pending rows (state 0) come before done rows (state 2), then by
        // template order and task name.
        sql += " order by a.state, rt.ordPath, rt.ordNum, bo.BoOrdNum, rt.RtNo, wft.tName";
        try
        {
            using var rs = m_oDba.ExecQuery(sql, ps);
            CESType_ESMenuItem item = null;
            cMenus Instance = new cMenus();
            while (!rs.eof)
            {
                item = new CESType_ESMenuItem();
                // ItmType, Menu and MenuPath come from numeric columns (task id, state, count) and
                // are turned into text with ToString.
                item.ItmType = rs.get_fields("ItmType").ToString();
                item.Id = rs.get_fieldsText("Id");
                item.Name = rs.get_fieldsText("Name");
                item.Menu = rs.get_fields("Menu").ToString();
                item.MenuPath = rs.get_fields("MenuPath").ToString();
                item.HasGrp = rs.get_fieldsInt("HasGrp") != 0;
                item.Path = rs.get_fieldsText("RtName");
                item.ReadCount = rs.get_fieldsInt("ReadCount");
                item.MenuIdPath = rs.get_fieldsText("Path");
                Instance.Add(item);
                rs.MoveNext();
            }

            return Instance;
        }
        catch (Exception exp)
        {
            SetErr("Error in cMenuRepo.GetWiTree: " + exp.Message);
            return null;
        }
    }

}
