/*
 * Declares the table layout behind the BI dashboard repository and connects it, together with its
 * helper repositories, to one database handle. Init_ registers ES_BIDashBoard and a tree of child
 * tables beneath it. Each child gets its columns and a cascade foreign key to its parent, so the
 * base repository can load and save them as sub tables of the main object row. Connect must run
 * before any load or save. It builds the database handle from the connection state and hands that
 * same handle to the main table, to every registered sub table, and to the class, view, data table
 * and fill-standard repositories used during import.
 */
using System;
using CLDBCommon;
using Newtonsoft.Json;


public partial class ESBIDashBoardRepo : cBORepo
{
	//定义实现仓库的相关子表对象
	ESDBTables m_oDBTables;
	/// <summary>
	/// Holds every BI table that already exists in the database plus each one the import adds. The
	/// GetNewTableId, GetNewTableFieldId, GetNewTableGroupId and GetNewTableNodeId lookups search
	/// only this collection when they turn ids recorded in the XML into ids of this database.
	/// </summary>
	ESBITables m_oBITables;
	/// <summary>
	/// Dashboards created by the current FromXml call, added one by one after each board and its
	/// components are written. UpdateComponentNewId, GetNewCId, GetNewDesBoardId, GetNewDrillId and
	/// GetNewActionAFId search it to map old ids from the XML to the ids just assigned.
	/// </summary>
	ESBIDashBoards m_oDashBoards;
	/// <summary>
	/// Fill standards loaded once per FromXml call. GetStdId matches drill settings against them by
	/// standard type and name, and returns 0 while this is still null.
	/// </summary>
	ESFillStds m_oFillStds;
	/// <summary>
	/// Import_ on this repository turns a class full name from the XML into a class id; it is used
	/// both for imported dashboards and for imported BI tables.
	/// </summary>
	ESTmpClassRepo m_oRtClassRepo = new ESTmpClassRepo();//分类仓库
    /// <summary>
    /// FromXml_BITable_ looks up an existing view by name here before saving the view definition of
    /// a BI table that generates one, so an existing view is reused rather than created twice.
    /// </summary>
    ESDBViewRepo m_oESDBViewRepo = new ESDBViewRepo();//视图仓库
    /// <summary>
    /// Supplies the list of data tables (simple info) that FromXml_BITableField_ searches to find
    /// each imported field by table name and field name.
    /// </summary>
    ESDBTableRepo m_oESDBTableRepo = new ESDBTableRepo();//数据表仓库
    /// <summary>
    /// Source of the fill standards that FromXml loads into m_oFillStds.
    /// </summary>
    ESFillStdRepo m_oFillStdRepo = new ESFillStdRepo();//填报字段仓库
    /// <summary>
    /// SaveView on this object stores the view definitions built for imported BI tables; when it
    /// fails, its ErrInfo is raised through ThrowError.
    /// </summary>
    cESM m_oCESM = new cESM();
	/// <summary>
	/// FromXml sets this with any trailing directory separator removed, and FromXml_Pic appends
	/// picture paths to it directly to find the source files.
	/// </summary>
	string m_sPath;//解析的文件路径

	//(14.3.1)实现数据库的连接
	public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
	{
		// st1 is the state actually used from here on. When otherDB is given, its db replaces the
		// one from st, so the same server settings can reach another database.
		var st1 = st;
		if (otherDB != "")
		{
			st1.db = otherDB;
		}
		// Every table and helper repository below receives this one handle, so they all work
		// against the same database connection.
		this.m_oDba = DBHelper.CreateDba(st1);
		this.m_bInTransTriggerByOther = false;

		this.m_oConnState = st1;
		m_sLocalDbKey = string.IsNullOrEmpty(localDbKey) ? st.db : localDbKey;
		// MainTable and the sub tables registered in Init_ must have the handle before any GetOne,
		// GetList, Add2DB or Update2DB runs on them.
		this.MainTable.Connect(this.m_oDba);
		foreach (var subTable in this.m_hSubTables.Values)
		{
			subTable.Connect(this.m_oDba);
		}
		// These helper repositories are used by the import without being connected again, so they
		// are wired here. The role, home and view repositories that are created inside FromXml,
		// FromXml_BITable and GetDependTmps are connected on the spot instead.
		m_oRtClassRepo.Connect(m_oDba);
        m_oCESM.Connect(m_oDba);
        m_oESDBViewRepo.Connect(m_oDba);
        m_oESDBTableRepo.Connect(m_oDba);
        m_oFillStdRepo.Connect(m_oDba);
	}

	//(14.3.2)初始化MainTable和SubTables的结构描述
	protected override void Init_()
	{
		// The sub tables registered below are what SubTable(name) returns throughout the CRUD
		// methods. Each AddFk links a child to its parent with cascade as its first delete action,
		// giving this tree: board to theme and components; component to jumps, linkages, filter,
		// drills, analysed fields and its BI table; linkage to manual rules to rule fields; BI
		// table to fields, logics, groups, nodes and relations; field to geo matches; logic to
		// logic fields; relation to relation fields.
		base.Init_();

		//构造子表ES_BIDashBoard的结构描述
		this.AddSubTable("ES_BIDashBoard", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One,
			"");
		// ES_BIDashBoard has one row per board, keyed by ObjId, which is also the main object id
		// that GetOne filters on. _SetBO_DashBoard writes all thirteen columns to row 0 and
		// _GetBO_DashBoard reads them back. The flag columns Status, SharePublish, OnlinePublish
		// and ReportPublish are stored as integers and become booleans by comparison with 0. The
		// seventh argument is true for ObjId; in the tables below, every key list that the CRUD
		// file passes to Update2DB names only columns marked true in that position.
		this.AddFldInSub("ES_BIDashBoard", "ObjId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BIDashBoard", "BoardName", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "ClassId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "Status", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "SharePublish", ESDataTypes.Int, "",
			"", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "SharePublishUrl", ESDataTypes.Varchar, "",
			"", 1000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "OnlinePublish", ESDataTypes.Int, "",
			"", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "OnlineRefreshSpan", ESDataTypes.Int, "",
			"", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "ReportPublish", ESDataTypes.Int, "",
			"", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "CreateUser", ESDataTypes.Varchar,
			"", "", 50, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "CreateTime", ESDataTypes.DateTime,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "CreateUserId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIDashBoard", "ThemeId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BIDashBoard", "ObjId", "ObjId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITheme的结构描述
		this.AddSubTable("ES_BITheme", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One,
			"");
		// ES_BITheme holds shared themes, and the board's ThemeId column points to ThemeId. The
		// second-to-last argument is true here, as it is for every id column that the import reads
		// back with GetMaxId after inserting a row. _SetBO_Theme does not write ThemeId, so a new
		// row gets its id without the code supplying one. FromXml_Theme reuses an existing row
		// when its ThemeName is already present.
		this.AddFldInSub("ES_BITheme", "ThemeId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);//恒定有id，方便进行匹配
		this.AddFldInSub("ES_BITheme", "BuiltIn", ESDataTypes.Int, "",
			"", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "ThemeName", ESDataTypes.Varchar,
			"", "", 100, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "PreviewPic", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "TopStyle", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "LeftNavStyle", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "PanelStyle", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "WorkZoneStyle", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "BGPic", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "ComponentTitleStyle", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "ComponentContentStyle", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "ComponentBGPic", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "IsDefault", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITheme", "Styles", ESDataTypes.Varchar,
			"", "", 1500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BIDashBoard", "ES_BITheme", "ThemeId", "ThemeId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BIComponent的结构描述
		this.AddSubTable("ES_BIComponent", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// ES_BIComponent has one row per visual component of a board, linked by ObjId. CId is the
		// id that every component-level table below joins on. ParentCId holds another component's
		// CId and is remapped by UpdateComponent after import. FilterTableFldIds and
		// FilterOrderByFlds hold comma lists of BI field ids, which is why FromXml_Component runs
		// them through GetNewTableFieldIds. ChartColor holds JSON whose AFId entries
		// UpdateComponent rewrites. SQLTxt, like DataView in ES_BITable, is declared with length
		// 0.
		this.AddFldInSub("ES_BIComponent", "CId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);//恒定有CId，方便进行匹配
		this.AddFldInSub("ES_BIComponent", "TableId", ESDataTypes.Int, "",
			"",
			0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "ObjId", ESDataTypes.Int, "",
			"",
			0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "Title", ESDataTypes.Varchar,
			"", "", 200, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "TitleHtml", ESDataTypes.Varchar,
			"", "", 3000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "ShowTitle", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "ParentCId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "BGColor", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "HintStyle", ESDataTypes.Varchar,
			"", "", 50, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "Interval", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "SQLTxt", ESDataTypes.Varchar,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "Type", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticTxt", ESDataTypes.Varchar,
			"", "", 2000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticPic", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticPicJump", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticPageURL", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticButtonType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticButtonPic", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticButtonTheme", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticButtonClick", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticButtonJumpUrl", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticButtonJumpWin", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "StaticButtonJumpParam", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "FilterType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "FilterTableId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "FilterTableFldIds", ESDataTypes.Varchar,
			"", "", 200, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "FilterOrderByFlds", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "FillterMultiSelect", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "FilterCond", ESDataTypes.Varchar,
			"", "", 4000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "ChartType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "ChartStyle", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "ChartColor", ESDataTypes.Varchar,
			"", "", 4000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "ChartSize", ESDataTypes.Varchar,
			"", "", 50, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "ChartFontColor", ESDataTypes.Varchar,
			"", "", 50, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "Margin", ESDataTypes.Varchar,
			"", "", 1000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "DTFullData", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "Styles", ESDataTypes.Varchar,
			"", "", 1500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponent", "DefaultVal", ESDataTypes.Varchar,
			"", "", 4000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BIDashBoard", "ES_BIComponent", "ObjId", "ObjId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BIComponentJump的结构描述
		this.AddSubTable("ES_BIComponentJump", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Jump settings of a component. Rows share CId with their component and are keyed together
		// with FilterCId. DesCId and DesBoardId point at a component and a board that may belong
		// to another imported board, so the import fills them only after every board exists. No id
		// is generated for these rows, which lets FromXml_ComponentJump_ insert all of a
		// component's jumps in one batch.
		this.AddFldInSub("ES_BIComponentJump", "CId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BIComponentJump", "FilterCId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BIComponentJump", "DesCId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIComponentJump", "DesBoardId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BIComponent", "ES_BIComponentJump", "CId", "CId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BILinkage的结构描述
		this.AddSubTable("ES_BILinkage", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// One linkage row per pair of source component CId and target component DesCId. When Auto
		// is 0, _GetBO_Linkage also reads manual rules; otherwise it skips them. The pair
		// CId,DesCId is the composite foreign key that ES_BILinkAgeManual rows attach to, and it
		// is also the key UpdateLinkage uses to find rows.
		this.AddFldInSub("ES_BILinkage", "CId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BILinkage", "DesCId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BILinkage", "Auto", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BIComponent", "ES_BILinkage", "CId", "CId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BILinkAgeManual的结构描述
		this.AddSubTable("ES_BILinkAgeManual", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Manual linkage rules, each identified by ManualId and attached to its linkage through
		// CId and DesCId. ActionAFId holds an AFId of ES_BIAnalyseFld, and DesChildCId holds
		// another component's CId; UpdateLinkAgeManual remaps both after import. ManualId is read
		// back with GetMaxId so the rule's field rows can carry it.
		this.AddFldInSub("ES_BILinkAgeManual", "ManualId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);
		this.AddFldInSub("ES_BILinkAgeManual", "ManualName", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BILinkAgeManual", "ActionType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BILinkAgeManual", "ActionAFId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BILinkAgeManual", "DesCId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BILinkAgeManual", "DesChildCId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BILinkAgeManual", "CId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BILinkage", "ES_BILinkAgeManual", "CId,DesCId", "CId,DesCId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BILinkAgeManualFld的结构描述
		this.AddSubTable("ES_BILinkAgeManualFld", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Field pairs of a manual rule: TableFldId on the source side and DesTableFldId on the
		// target side, both ES_BITableField ids. These rows have no id column and no column marked
		// true in the seventh position, so they are found only through ManualId.
		this.AddFldInSub("ES_BILinkAgeManualFld", "ManualId", ESDataTypes.Int,
			"",
			"",
			0, false, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BILinkAgeManualFld", "TableFldId", ESDataTypes.Int,
			"",
			"",
			0, false, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BILinkAgeManualFld", "DesTableFldId", ESDataTypes.Int,
			"",
			"",
			0, false, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		//添加外键信息
		this.AddFk("ES_BILinkAgeManual", "ES_BILinkAgeManualFld", "ManualId", "ManualId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BIAnalyseFilter的结构描述
		this.AddSubTable("ES_BIAnalyseFilter", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One,
			"");
		// Declared One2One with the component. _GetBO_AnalyseFilter takes the first row whose CId
		// matches and ignores any later one, and FromXml_AnalyseFilter_ writes at most one row per
		// component.
		this.AddFldInSub("ES_BIAnalyseFilter", "CId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BIAnalyseFilter", "FilterCond", ESDataTypes.Varchar,
			"", "", 4000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFilter", "RuleSpec", ESDataTypes.Varchar,
			"", "", 4000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BIComponent", "ES_BIAnalyseFilter", "CId", "CId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BIAnalyseDrill的结构描述
		//这里显示一下子表对应的视图名称
		this.AddSubTable("ES_BIAnalyseDrill", "ES_v_BIAnalyseDrill", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Drill definitions of a component. The Level, Code and Key columns hold ES_BITableField
		// ids that are remapped with GetNewTableFieldId on import, and StdId holds a fill standard
		// found by name and type. StdName and StdType pass true in the ninth position, like
		// FullName in ES_BITable and DtName and FldName in ES_BITableField. The _GetBO_ methods
		// read these columns, but no _SetBO_ method writes them.
		this.AddFldInSub("ES_BIAnalyseDrill", "DrillId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "CId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "Name", ESDataTypes.Varchar,
			"", "", 500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "Type", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "Level1TableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "Level2TableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "Level3TableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "Level4TableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "CodeTableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "CodeRange", ESDataTypes.Varchar,
			"", "", 50, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "CodeShowTableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "KeyTableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "KeyParentTableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "KeyShowTableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "Auto", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "StdId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "StdName", ESDataTypes.Varchar,
			"", "", 0, false, CESEnum_SysId.none, true,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseDrill", "StdType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, true,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BIComponent", "ES_BIAnalyseDrill", "CId", "CId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BIAnalyseFld的结构描述
		this.AddSubTable("ES_BIAnalyseFld", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Fields a component analyses, each identified by AFId. AFId is not marked true in the
		// seventh position, yet the import still reads it back with GetMaxId. DrillId ties a field
		// to an ES_BIAnalyseDrill row and TableFldId ties it to an ES_BITableField row. The
		// component's ChartColor JSON and ActionAFId in manual rules both refer to AFId.
		this.AddFldInSub("ES_BIAnalyseFld", "AFId", ESDataTypes.Int, "",
			"",
			0, false, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);
		this.AddFldInSub("ES_BIAnalyseFld", "DrillId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "TableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "CId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "OrderType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "Rename", ESDataTypes.Varchar,
			"", "", 200, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "DateGroupType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "SumMode", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "FastCalMode", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "Axis", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "FormatType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "FormatNum", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "FormatUnit", ESDataTypes.Varchar,
			"", "", 100, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "FormatPrefix", ESDataTypes.Varchar,
			"", "", 100, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "FormatSuffix", ESDataTypes.Varchar,
			"", "", 100, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "ThousandSymbol", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "OrderNum", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "Status", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BIAnalyseFld", "Styles", ESDataTypes.Varchar,
			"", "", 1500, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BIComponent", "ES_BIAnalyseFld", "CId", "CId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITable的结构描述
		this.AddSubTable("ES_BITable", "ES_v_BITable", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One,
			"");
		// BI data tables, read through the ES_v_BITable view. TableId is what components point to,
		// through TableId and FilterTableId, and what every table-level child below carries. DtId
		// links to a data table or view; for an imported table that generates a view, it is the id
		// of the view saved by m_oCESM, and otherwise 0. Tables can be shared between boards,
		// which is why GetDependTables looks for tables a board needs that none of its components
		// own.
		this.AddFldInSub("ES_BITable", "TableId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);
		this.AddFldInSub("ES_BITable", "TableName", ESDataTypes.Varchar,
			"", "", 200, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "ClassId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "BuiltIn", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "DtId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "ObjId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "GenDataView", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "DataView", ESDataTypes.Varchar,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "FilterCond", ESDataTypes.Varchar,
			"", "", 4000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "RuleSpec", ESDataTypes.Varchar,
			"", "", 4000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "DBType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "CreateTime", ESDataTypes.DateTime,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "CreateUserId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "CreateUser", ESDataTypes.Varchar,
			"", "", 50, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITable", "FullName", ESDataTypes.Varchar,
			"", "", 0, false, CESEnum_SysId.none, true,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BIComponent", "ES_BITable", "TableId", "TableId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITableField的结构描述
		this.AddSubTable("ES_BITableField", "ES_v_BITableField", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Fields of a BI table, read through ES_v_BITableField. FldId holds a database field id
		// and is 0 for calculated fields. SrcTableFldId and SrcReNodeId refer to fields and nodes
		// elsewhere among the BI tables, and UpdateBITableField remaps them after import. The
		// collection key chosen in _GetBO_BITableField depends on FldId and on the table's BuiltIn
		// value.
		this.AddFldInSub("ES_BITableField", "TableFldId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);
		this.AddFldInSub("ES_BITableField", "TableId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "FldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "Rename", ESDataTypes.Varchar,
			"", "", 200, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "CalFormula", ESDataTypes.Varchar,
			"", "", 2000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "SumMode", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "OrderNum", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "GeoType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "SrcTableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "SrcReNodeId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "DtName", ESDataTypes.Varchar,
			"", "", 200, false, CESEnum_SysId.none, true,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableField", "FldName", ESDataTypes.Varchar,
			"", "", 100, false, CESEnum_SysId.none, true,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BITable", "ES_BITableField", "TableId", "TableId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITableGeoMatch的结构描述
		this.AddSubTable("ES_BITableGeoMatch", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Maps a user's geographic name to a GeoId for one field. TableFldId and UserGeoName are
		// both marked true in the seventh position. Before each insert, FromXml_BITableGeoMatch_
		// calls CheckUnique and skips rows that fail it.
		this.AddFldInSub("ES_BITableGeoMatch", "TableFldId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BITableGeoMatch", "UserGeoName", ESDataTypes.Varchar, "",
			"",
			200, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BITableGeoMatch", "GeoId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BITableField", "ES_BITableGeoMatch", "TableFldId", "TableFldId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITableLogic的结构描述
		this.AddSubTable("ES_BITableLogic", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Logic links of a BI table from SrcTableId to DesTableId. DesTableId is one of the two
		// columns that GetDependTables and GetDependTmps read to find tables a board relies on.
		this.AddFldInSub("ES_BITableLogic", "LogicId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);
		this.AddFldInSub("ES_BITableLogic", "TableId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableLogic", "SrcTableId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableLogic", "DesTableId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BITable", "ES_BITableLogic", "TableId", "TableId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITableLogicFld的结构描述
		this.AddSubTable("ES_BITableLogicFld", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Field pairs of a logic link, keyed by LogicId together with SrcTableFldId. This is the
		// same pair that UpdateLogicFld gives Update2DB to find rows.
		this.AddFldInSub("ES_BITableLogicFld", "LogicId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BITableLogicFld", "SrcTableFldId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BITableLogicFld", "DesTableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BITableLogic", "ES_BITableLogicFld", "LogicId", "LogicId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITableReGroup的结构描述
		this.AddSubTable("ES_BITableReGroup", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Groups of a BI table. GroupId is read back after insert so that the node and relation
		// rows, which hold groups by their old ids, can be remapped through GetNewTableGroupId.
		this.AddFldInSub("ES_BITableReGroup", "GroupId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);
		this.AddFldInSub("ES_BITableReGroup", "TableId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableReGroup", "FilterCond", ESDataTypes.Varchar,
			"", "", 4000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableReGroup", "RuleSpec", ESDataTypes.Varchar,
			"", "", 4000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableReGroup", "Margin", ESDataTypes.Varchar,
			"", "", 1000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BITable", "ES_BITableReGroup", "TableId", "TableId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITableReNode的结构描述
		this.AddSubTable("ES_BITableReNode", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Nodes inside groups. NodeTableId names another BI table and is the second column
		// GetDependTables reads. NodeId is what SrcReNodeId in ES_BITableField, and LNodeId and
		// RNodeId in relations, point to.
		this.AddFldInSub("ES_BITableReNode", "NodeId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);
		this.AddFldInSub("ES_BITableReNode", "GroupId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableReNode", "TableId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableReNode", "NodeTableId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableReNode", "Margin", ESDataTypes.Varchar,
			"", "", 1000, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BITable", "ES_BITableReNode", "TableId", "TableId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITableRelation的结构描述
		this.AddSubTable("ES_BITableRelation", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Relations between a left group and node and a right group and node, with ReType as a
		// plain integer. UpdateRelation remaps all four group and node ids together.
		this.AddFldInSub("ES_BITableRelation", "ReId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			true, false);
		this.AddFldInSub("ES_BITableRelation", "TableId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableRelation", "LGroupId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableRelation", "LNodeId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableRelation", "ReType", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableRelation", "RGroupId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		this.AddFldInSub("ES_BITableRelation", "RNodeId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BITable", "ES_BITableRelation", "TableId", "TableId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);

		//构造子表ES_BITableReFld的结构描述
		this.AddSubTable("ES_BITableReFld", "", "", "",
			true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many,
			"");
		// Field pairs of a relation, keyed by ReId with LTableFldId, which matches the key list
		// UpdateReFld passes to Update2DB.
		this.AddFldInSub("ES_BITableReFld", "ReId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BITableReFld", "LTableFldId", ESDataTypes.Int, "",
			"",
			0, true, CESEnum_SysId.none, false,
			"", true, "", false, false,
			false, false);
		this.AddFldInSub("ES_BITableReFld", "RTableFldId", ESDataTypes.Int,
			"", "", 0, false, CESEnum_SysId.none, false,
			"", true, "", false, false, false, false);
		//添加外键信息
		this.AddFk("ES_BITableRelation", "ES_BITableReFld", "ReId", "ReId",
			BOSet.Enum_DelAction.cascade,
			BOSet.Enum_DelAction.none);
	}
}
