/*
 * Maps banner rows and their item rows between the ES_Banner and ES_BannerItem sub-tables and
 * cESBanner objects, and builds dynamic menus from standard data sources. Init_ declares the
 * sub-tables and their foreign keys. The read methods fill the sub-tables and then let _GetBO copy
 * each row into an object. The write methods number the items, copy the objects back through
 * _SetBO and then call the base save. GetDynamicMenu picks a dropdown, list or tree source by its
 * standard type and turns its rows into a string list or a _TvNode tree, which MakeDynamicMenu
 * converts into DynamicMenu entries. The sub-tables are shared state on the instance, so the read,
 * update, delete and order methods clear values and filters before they use them.
 */
using System.Collections.Generic;

public class cESBannerRepo : cBORepo
{
    #region Init_
    /// <summary>
    /// Declares the banner schema on top of the base setup. base.Init_ runs first so the inherited
    /// configuration is in place before the two banner sub-tables and their keys are attached.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();

        // ES_Banner is One2One with the main object, so each base object has one banner row, saved
        // by add or update.
        AddSubTable("ES_Banner", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        // BannerId carries true in the seventh argument, as do BannerId and No in ES_BannerItem.
        // These are the fields that _SetBO writes together with their loaded (_0) values.
        AddFldInSub("ES_Banner", "BannerId", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "BannerName", CLDBCommon.ESDataTypes.iEsString50, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "BannerNo", CLDBCommon.ESDataTypes.iEsString50, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "MapId", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "StartPoint", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "BuiltIn", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "BuiltInId", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "OrdNo", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "ShowLeftTree", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // AutoExpand and HideFolder are stored as integers. _GetBO reads any nonzero value as
        // true, and _SetBO writes 1 or 0.
        AddFldInSub("ES_Banner", "AutoExpand", CLDBCommon.ESDataTypes.iEsInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "HideFolder", CLDBCommon.ESDataTypes.iEsInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);


        AddFldInSub("ES_Banner", "IsDynamic", CLDBCommon.ESDataTypes.iEsInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Banner", "StdId", CLDBCommon.ESDataTypes.iEsInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // Layout is cast to CESEnum_DynamicLayout when read and is written back as its int value.
        AddFldInSub("ES_Banner", "Layout", CLDBCommon.ESDataTypes.iEsInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);



        AddFldInSub("ES_Banner", "UpdTime", CLDBCommon.ESDataTypes.iEsDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // Ties the banner's BannerId to the main table's ObjId with a cascade delete action, which
        // is what lets Delete filter only on the main table's ObjId.
        AddFk("ES_Banner", "ObjId", "BannerId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // ES_BannerItem is One2Many and names ES_v_BannerItem as its second argument.
        // FilterFldName, ClassId, ClassName and FullName (ninth argument true) are read by
        // _GetBO_BannerItem, but _SetBO_BannerItem never writes them.
        AddSubTable("ES_BannerItem", "ES_v_BannerItem", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_BannerItem", "BannerId", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BannerItem", "No", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BannerItem", "ObjId", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BannerItem", "ObjName", CLDBCommon.ESDataTypes.iEsString50, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BannerItem", "IsStart", CLDBCommon.ESDataTypes.iEsInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BannerItem", "FilterFldId", CLDBCommon.ESDataTypes.iEsInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BannerItem", "FilterFldName", CLDBCommon.ESDataTypes.iEsString50, "", "", 50, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
        AddFldInSub("ES_BannerItem", "ClassId", CLDBCommon.ESDataTypes.iEsInteger, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
        AddFldInSub("ES_BannerItem", "ClassName", CLDBCommon.ESDataTypes.iEsString50, "", "", 50, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);

        AddFldInSub("ES_BannerItem", "FullName", CLDBCommon.ESDataTypes.iEsString50, "", "", 1500, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);


        AddFldInSub("ES_BannerItem", "UpdTime", CLDBCommon.ESDataTypes.iEsDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // Each item row points at its banner through BannerId with a cascade action, so the items
        // follow the banner when it is deleted.
        AddFk("ES_Banner", "ES_BannerItem", "BannerId", "BannerId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    #endregion

    #region GetBO_
    /// <summary>
    /// Builds a cESBanner from row index of the ES_Banner sub-table and from the same index of the
    /// main table. The caller must already have loaded the rows (GetAll, GetDgnAll, GetOne).
    /// ExistsInDB is set because the object comes from stored data.
    /// </summary>
    private cESBanner _GetBO(int index = 0)
    {
        cESBanner objBO = new cESBanner();
        objBO.ExistsInDB = true;
        base._GetBO0(ref objBO.BaseObj, index, true, true);
        BOTable boTable = this.SubTable("ES_Banner");

        objBO.BannerId = boTable.GetFldValue<int>("BannerId", index, false);
        // Keeps the loaded key. _SetBO passes BannerId_0 as the previous value of BannerId, so the
        // row can still be located if the key changes.
        objBO.BannerId_0 = objBO.BannerId;
        objBO.BannerName = boTable.GetFldValue<string>("BannerName", index, false);
        objBO.BannerNo = boTable.GetFldValue<string>("BannerNo", index, false);
        objBO.StartPoint = (CESEnum_StartType)boTable.GetFldValue<int>("StartPoint", index, false);
        objBO.MapId = boTable.GetFldValue<int>("MapId", index, false);
        objBO.BuiltIn = (boTable.GetFldValue<int>("BuiltIn", index, false) != 0);
        objBO.BuiltInId = boTable.GetFldValue<int>("BuiltInId", index, false);
        objBO.AutoExpand = (boTable.GetFldValue<int>("AutoExpand", index, false) != 0);
        objBO.HideFolder = (boTable.GetFldValue<int>("HideFolder", index, false) != 0);
        objBO.IsDynamic = (boTable.GetFldValue<int>("IsDynamic", index, false) != 0);
        objBO.StdId = boTable.GetFldValue<int>("StdId", index, false);
        objBO.Layout = (CESEnum_DynamicLayout)boTable.GetFldValue<int>("Layout", index, false);

        // isChange stays true unless the stored name equals the resource string for that built-in
        // id in one of the three listed cultures. For example, BuiltInId 3 looks up "R22403" in
        // en-us, zh-cn and zh-tw.
        bool isChange = true;
        if (objBO.BuiltIn && objBO.BuiltInId <= 6)
        {
            foreach (string language in new string[] { "en-us", "zh-cn", "zh-tw" })
            {
                if (ResourceExternal.LoadResString($"R{ 22400 + objBO.BuiltInId}", System.Globalization.CultureInfo.GetCultureInfo(language)) == objBO.BannerName)
                {
                    isChange = false;
                }
            }
        }
        // A built-in banner (BuiltInId up to 6) whose name still matches one of those strings has
        // it replaced by LoadResString(22400 + BuiltInId, ""). A name that matches none of them is
        // kept as stored.
        if (objBO.BuiltIn && objBO.BuiltInId <= 6 && (!isChange))
        {
            objBO.BannerName = ResourceExternal.LoadResString(22400 + objBO.BuiltInId, "");
        }

        objBO.OrdNo = boTable.GetFldValue<int>("OrdNo", index, false);
        objBO.ShowLeftTree = (boTable.GetFldValue<int>("ShowLeftTree", index, false) != 0);

        // Walks every row currently in the ES_BannerItem sub-table. Items are keyed "O_" plus
        // ObjId, so an item with ObjId 15 is stored under "O_15".
        cESBannerItem bannerItem;
        for (int i = 0; i < this.SubTable("ES_BannerItem").RecordNum; i++)
        {
            bannerItem = new cESBannerItem();
            if (this.SubTable("ES_BannerItem").GetFldValue<int>("No", 0, false) != 0)
            {
                bannerItem = this._GetBO_BannerItem(i);
                objBO.Items.Add("O_" + bannerItem.ObjId.ToString(), bannerItem, 0);

            }

        }

        return objBO;
    }

    /// <summary>
    /// Copies one ES_BannerItem row into a cESBannerItem. No_0 and BannerId_0 keep the loaded key
    /// pair that _SetBO_BannerItem passes back as the original values when saving.
    /// </summary>
    private cESBannerItem _GetBO_BannerItem(int index = 0)
    {

        cESBannerItem objBO = new cESBannerItem();
        BOTable boTable = this.SubTable("ES_BannerItem");

        objBO.ObjId = boTable.GetFldValue<int>("ObjId", index, false);
        objBO.ObjName = boTable.GetFldValue<string>("ObjName", index, false);
        objBO.ClassId = boTable.GetFldValue<int>("ClassId", index, false);
        objBO.ClassName = boTable.GetFldValue<string>("ClassName", index, false);
        objBO.ClassFullName = boTable.GetFldValue<string>("FullName", index, false);
        objBO.IsStart = (boTable.GetFldValue<int>("IsStart", index, false) != 0);
        objBO.FilterFldId = boTable.GetFldValue<int>("FilterFldId", index, false);
        objBO.FilterFldName = boTable.GetFldValue<string>("FilterFldName", index, false);
        objBO.No = boTable.GetFldValue<int>("No", index, false);
        objBO.No_0 = objBO.No;
        objBO.BannerId = boTable.GetFldValue<int>("BannerId", index, false);
        objBO.BannerId_0 = objBO.BannerId;

        return objBO;

    }

    #endregion

    #region SetBO_
    /// <summary>
    /// Writes a banner into row index of ES_Banner after base._SetBO0 has filled the main table.
    /// BannerId is taken from BaseObj.ObjId rather than banner.BannerId, with BannerId_0 as its
    /// previous value. Add and Update set BaseObj first so that these two agree.
    /// </summary>
    private void _SetBO(cESBanner banner, int index = 0)
    {
        base._SetBO0(ref banner.BaseObj, true, true);

        BOTable boTable = this.SubTable("ES_Banner");

        boTable.SetFldValue("BannerId", banner.BaseObj.ObjId, banner.BannerId_0, index, null, Enum_FldValueState.normal, true, false);
        boTable.SetFldValue("BannerName", banner.BannerName, index, false, null, Enum_FldValueState.normal, true, false, true);
        // StartPoint, MapId, BuiltIn and ShowLeftTree are passed as their own types (enum or
        // bool), while AutoExpand, HideFolder and IsDynamic are converted to 1 or 0 before the
        // call.
        boTable.SetFldValue("StartPoint", banner.StartPoint, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("MapId", banner.MapId, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("BuiltIn", banner.BuiltIn, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("BuiltInId", banner.BuiltInId, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("BannerNo", banner.BannerNo, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("OrdNo", banner.OrdNo, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("ShowLeftTree", banner.ShowLeftTree, index, false, null, Enum_FldValueState.normal, true, false, true);

        boTable.SetFldValue("AutoExpand", banner.AutoExpand ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("HideFolder", banner.HideFolder ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);

        boTable.SetFldValue("IsDynamic", banner.IsDynamic ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("StdId", banner.StdId, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("Layout", (int)banner.Layout, index, false, null, Enum_FldValueState.normal, true, false, true);

        // Item i goes to sub-table row i, and every item gets the banner's ObjId as its BannerId,
        // so the items written here belong to this banner.
        for (int i = 0; i < banner.Items.Count; i++)
        {
            this._SetBO_BannerItem(banner.BaseObj.ObjId, banner.Items[i], i);
        }
    }


    /// <summary>
    /// Writes one item row. BannerId and No use the overload that also takes the loaded values
    /// (BannerId_0, No_0). Only ObjName, ObjId, IsStart, No and FilterFldId are written; the
    /// view-only fields are left alone.
    /// </summary>
    private void _SetBO_BannerItem(int bannerId, cESBannerItem bannerItem, int index)
    {
        BOTable boTable = this.SubTable("ES_BannerItem");

        boTable.SetFldValue("BannerId", bannerId, bannerItem.BannerId_0, index, null, Enum_FldValueState.normal, true, false);
        boTable.SetFldValue("No", bannerItem.No, bannerItem.No_0, index, null, Enum_FldValueState.normal, true, false);
        boTable.SetFldValue("ObjName", bannerItem.ObjName, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("ObjId", bannerItem.ObjId, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("IsStart", bannerItem.IsStart ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTable.SetFldValue("No", bannerItem.No, index, false, null, Enum_FldValueState.normal, true, false, true);

        boTable.SetFldValue("FilterFldId", bannerItem.FilterFldId, index, false, null, Enum_FldValueState.normal, true, false, true);

    }
    #endregion

    /// <summary>
    /// Loads the banners visible to a login, ordered by ordNo. ES_Banner is joined to ES_BO on
    /// BannerId = ObjId to bring in LogoImgData, and only rows with BuiltIn at or below the
    /// argument are kept. A nonzero userId further requires an ES_v_BOAclUser row for that user and
    /// banner. On a load failure the error is set and null is returned.
    /// </summary>
    public cESBanners GetAll(int BuiltIn, int userId = 0)
    {
        string sqlSel = "";
        string sqlFilter = "";
        string sqlOrder = "";
        string sqlFlds = "a.*,c.LogoImgData";

        sqlSel = " ES_Banner a,ES_BO c ";
        // f_appItemToList appends each condition to sqlFilter using " and " as the separator, so
        // the conditions combine as a conjunction.
        Pubfunc.f_appItemToList(" a.BannerId = c.ObjId ", ref sqlFilter, " and ");

        Pubfunc.f_appItemToList(string.Format(" a.BuiltIn <= {0} ", BuiltIn), ref sqlFilter, " and ");
        if (userId != 0)
        {
            Pubfunc.f_appItemToList(string.Format(" exists ( select 1 from ES_v_BOAclUser b Where b.UserId ={0} and a.BannerId =b.ObjId ) ", userId), ref sqlFilter, " and ");
        }
        // A login whose feature value is at or below edition4 loses the DgnInfo built-in banner.
        // One at or below edition2 also loses Design and Engineering.
        if (m_oConnState.loginInfo.feature <= (int)Enum_feature.edition4)
        {
            Pubfunc.f_appItemToList(string.Format(" a.BuiltInId <> {0} ", (int)Enum_BuiltIn_Banner.DgnInfo), ref sqlFilter, " and ");
        }

        if (m_oConnState.loginInfo.feature <= (int)Enum_feature.edition2)
        {
            Pubfunc.f_appItemToList(string.Format(" a.BuiltInId <> {0} ", (int)Enum_BuiltIn_Banner.Design), ref sqlFilter, " and ");
            Pubfunc.f_appItemToList(string.Format(" a.BuiltInId <> {0} ", (int)Enum_BuiltIn_Banner.Engineering), ref sqlFilter, " and ");
        }

        sqlOrder = " ordNo asc ";

        string sql = SqlHelper.MakeSql(sqlFlds, sqlSel, sqlFilter, sqlOrder, false, false, 0, 0, st.dbmsType);
        CLDBCommon.cESParams sp = new CLDBCommon.cESParams();
        // The parameter set is empty because every value is already formatted into the SQL text.
        CLDBCommon.IESRecordset rs = m_oDba.ExecQuery(sql, sp, "", 0, 0);

        ClearValuesAndFilter();
        // The same recordset feeds both the main table and ES_Banner. MoveFirst rewinds the cursor
        // so the second load starts again at the first row, which keeps row i aligned in both
        // tables for _GetBO(i).
        if (!MainTable.GetListFromRs(rs, false))
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        rs.MoveFirst();
        BOTable boTable = this.SubTable("ES_Banner");
        if (!boTable.GetListFromRs(rs, false))
        {
            SetErr(boTable.ErrInfo);
            return null;
        }

        cESBanners banners = new cESBanners();
        cESBanner objBO;
        // Each banner is inserted at position i under the key "B_" plus BannerId, so banner 7
        // becomes "B_7".
        for (int i = 0; i < boTable.RecordNum; i++)
        {
            objBO = this._GetBO(i);
            banners.Insert(i, objBO, "B_" + objBO.BannerId.ToString(), 0);
        }

        return banners;
    }


    /// <summary>
    /// Like GetAll, but reads ES_Banner alone, with no ES_BO join and no edition exclusions. Access
    /// is limited through ES_DesignAcl rows with Dgn = 1 when userId is nonzero. The banners are
    /// appended in OrdNo order.
    /// </summary>
    public cESBanners GetDgnAll(int BuiltIn, int userId = 0)
    {

        string sqlFlds = "a.*";
        string sqlFilter = "";
        string sqlSel = "";
        string sqlOrder = "";

        sqlSel = " ES_Banner a ";
        Pubfunc.f_appItemToList(string.Format(" a.BuiltIn <= {0} ", BuiltIn), ref sqlFilter, " and ");
        if (userId != 0)
        {
            Pubfunc.f_appItemToList(string.Format(" exists ( select 1 from ES_DesignAcl b where b.UserId = {0} and a.BannerId = b.ObjId and Dgn = 1 ) ", userId), ref sqlFilter, " and ");
        }

        sqlOrder = " OrdNo asc ";
        string sql = SqlHelper.MakeSql(sqlFlds, sqlSel, sqlFilter, sqlOrder, false, false, 0, 0, m_oConnState.dbmsType);

        CLDBCommon.cESParams sp = new CLDBCommon.cESParams();
        CLDBCommon.IESRecordset rs = m_oDba.ExecQuery(sql, sp, "", 0, 0);
        ClearValuesAndFilter();

        BOTable boTable = this.SubTable("ES_Banner");
        if (!boTable.GetListFromRs(rs, false))
        {
            // Unlike GetAll, this wraps the description in a custom message naming the method.
            SetErr("Error in cESBannerRepo.GetDgnAll:" + boTable.ErrDescription, CESEnum_ErrType.Customed, "");
            return null;
        }
        cESBanners banners = new cESBanners();
        for (int i = 0; i < boTable.RecordNum; i++)
        {
            banners.Add(this._GetBO(i));
        }

        return banners;
    }

    /// <summary>
    /// Inserts a new banner. The base object's name, type and op type are set from the banner.
    /// OrdNo becomes one past the current highest, so the banner sorts last. Item numbers continue
    /// from the highest No across all banners: with a current maximum of 40, three items get 41, 42
    /// and 43. This makes No unique table-wide rather than per banner.
    /// </summary>
    public bool Add(ref cESBanner banner)
    {
        banner.BaseObj.Name = banner.BannerName;
        banner.BaseObj.ObjType = CESEnum_objType.objBanner;
        banner.BaseObj.OpType = CESEnum_opType.opDisplay;
        banner.OrdNo = GetMaxOrdNo() + 1;

        int maxNo = GetMaxNo();
        foreach (cESBannerItem item in banner.Items)
        {
            maxNo++;
            item.No = maxNo;
        }

        this._SetBO(banner);
        // On failure the base Add leaves its error set and AfterSave_ is skipped. AfterSave_ runs
        // only after a successful insert.
        if (!Add(true, "", true)) return false;
        banner.AfterSave_();

        return true;
    }

    /// <summary>
    /// Reads a single row ordered by No descending, so row 0 holds the largest No. A failed read
    /// raises through ThrowError rather than returning a value.
    /// </summary>
    private int GetMaxNo()
    {
        BOTable boTable = this.SubTable("ES_BannerItem");
        if (!boTable.GetList(false, "No", " No desc ", false, 1, false))
        {
            ThrowError(boTable.ErrDescription);
        }
        return boTable.GetFldValue<int>("No", 0, false);
    }

    /// <summary>
    /// Same approach as GetMaxNo, applied to OrdNo in ES_Banner.
    /// </summary>
    private int GetMaxOrdNo()
    {
        BOTable boTable = this.SubTable("ES_Banner");
        if (!boTable.GetList(false, "OrdNo", " OrdNo desc ", false, 1, false))
        {
            ThrowError(boTable.ErrDescription);
        }
        return boTable.GetFldValue<int>("OrdNo", 0, false);
    }

    /// <summary>
    /// Saves an existing banner. BaseObj.ObjId is taken from BannerId so that _SetBO writes the
    /// right key. Only items whose No is still 0 get fresh numbers from the table-wide maximum;
    /// loaded items keep theirs.
    /// </summary>
    public bool Update(ref cESBanner banner)
    {
        ClearErr();
        ClearValuesAndFilter();

        banner.BaseObj.ObjId = banner.BannerId;
        banner.BaseObj.Name = banner.BannerName;
        banner.BaseObj.ObjType = CESEnum_objType.objBanner;
        banner.BaseObj.OpType = CESEnum_opType.opDisplay;

        int maxNo = GetMaxNo();
        for (int j = 0; j < banner.Items.Count; j++)
        {
            if (banner.Items[j].No == 0)
            {
                maxNo++;
                banner.Items[j].No = maxNo;
            }
        }

        this._SetBO(banner);

        // The uniqueness check on ObjType and ObjName runs only when the name differs from the
        // loaded Name_0. It runs after _SetBO so the main table already holds the new name.
        if (banner.BaseObj.Name != banner.BaseObj.Name_0)
        {
            if (!MainTable._CheckUnique("ObjType,ObjName"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
        }

        if (!Update(true, "", false, "")) return false;

        return true;
    }

    /// <summary>
    /// A zero id returns false without touching the database. Otherwise the main table is filtered
    /// on ObjId, and the banner and its item rows are removed through the cascade keys.
    /// </summary>
    public bool Delete(int bannerId)
    {
        if (bannerId == 0) return false;

        ClearValuesAndFilter();
        MainTable.SetFilter("ObjId", bannerId, "=");
        if (!Delete(true, true, true)) return false;

        return true;
    }

    /// <summary>
    /// Reorders banners from a comma-separated id list inside a transaction. The matching rows are
    /// loaded sorted by their current ordNo, and row i then has its BannerId set to the i-th id.
    /// The sorted OrdNo values are thereby paired with the ids in the given order: loaded OrdNo
    /// 1,2,3 and ids "5,2,9" pair 5 with 1, 2 with 2 and 9 with 3.
    /// </summary>
    public bool SetOrder(string ids)
    {
        bool bTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref bTrans);

            BOTable boTable = this.SubTable("ES_Banner");
            boTable.SetFilterIn("BannerId", ids);
            if (!boTable.GetList(false, "BannerId,OrdNo", "ordNo"))
            {
                ThrowError(boTable.ErrDescription);
            }

            // Returns false when nothing matches or when the row count differs from the id count.
            // Unknown or repeated ids (such as "2,2", which matches one row) trigger this. The
            // finally block still calls EndTrans with the current bTrans.
            if (boTable.RecordNum == 0) return false;

            string[] sIDs = ids.Split(',');
            if (boTable.RecordNum != sIDs.Length) return false;

            for (int i = 0; i < boTable.RecordNum; i++)
            {
                boTable.SetFldValue("BannerId", int.Parse(sIDs[i]), int.Parse(sIDs[i]), i, null, Enum_FldValueState.normal, true, false);
            }

            if (!boTable.Update2DB(-1, "BannerId", "OrdNo"))
            {
                ThrowError(boTable.ErrDescription);
            }

            // The commit result is returned. Exceptions from ThrowError or int.Parse are caught
            // and turned into a custom error, and the method returns false.
            return CommitTrans(ref bTrans);
        }
        catch (System.Exception ex)
        {
            SetErr("Error in cESBannerRepo.SetOrder:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Loads the main object by ObjId through the base GetOne and then maps row 0. Returns null if
    /// the load fails.
    /// </summary>
    public cESBanner GetOne(int bannerId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ObjId", bannerId, "=");
        if (!GetOne(false, "", "", true)) return null;
        return this._GetBO();
    }

    /// <summary>
    /// Turns plain values into menus. In flat mode each value becomes its own entry keyed by the
    /// value. Otherwise a single entry under "" holds one submenu per value. For example, ["A","B"]
    /// gives {"A","B"} flat and {"":[A,B]} nested. Dictionary.Add throws on a repeated value, which
    /// is why the callers skip duplicates.
    /// </summary>
    private Dictionary<string, DynamicMenu> MakeDynamicMenu(List<string> list, bool flat)
    {
        Dictionary<string, DynamicMenu> dics = new Dictionary<string, DynamicMenu>();
        DynamicMenu menuEmptyParent = new DynamicMenu() { SubMenus = new List<DynamicMenu>() };
        if (!flat)
        {
            dics.Add("", menuEmptyParent);
        }
        foreach (string value in list)
        {
            if (flat)
            {
                dics.Add(value, new DynamicMenu() { Name = value });
            }
            else
            {
                menuEmptyParent.SubMenus.Add(new DynamicMenu() { Name = value });
            }
        }
        return dics;
    }

    /// <summary>
    /// Tree node used while building menus. Items holds the children by key. Null Items marks a
    /// leaf value, while an empty Items marks a group with nothing under it, which MakeDynamicMenu
    /// drops.
    /// </summary>
    private class _TvNode
    {
        public string Key;
        public string Name;
        public Dictionary<string, _TvNode> Items;
    }

    /// <summary>
    /// Converts a _TvNode tree into menus. fMkMenu returns a leaf menu for null Items and null for
    /// empty Items. Otherwise it builds the children recursively and returns null when every child
    /// was dropped. Flat mode adds one entry per top-level key; nested mode collects every
    /// surviving top-level menu under a single "" entry, added last.
    /// </summary>
    private Dictionary<string, DynamicMenu> MakeDynamicMenu(Dictionary<string, _TvNode> tree, bool flat)
    {

        Dictionary<string, DynamicMenu> dics = new Dictionary<string, DynamicMenu>();

        DynamicMenu menuEmptyParent = new DynamicMenu() { SubMenus = new List<DynamicMenu>() };

        System.Func<_TvNode, DynamicMenu> fMkMenu = null;

        fMkMenu = node =>
        {
            // Example: a node X with Items {"a": null, "g": node with empty Items} yields X with
            // one submenu, "a". The empty group "g" is discarded, and X itself would be discarded
            // if "a" were absent.
            if (node.Items != null && node.Items.Count == 0) return null;
            DynamicMenu menu = new DynamicMenu() { Name = node.Name, SubMenus = new List<DynamicMenu>() };

            if (node.Items == null)
            {
                return menu;
            }

            foreach (string key in node.Items.Keys)
            {
                _TvNode child = node.Items[key];
                // A null child is a leaf stored by value, so it becomes a node named by its key
                // with null Items.
                if (child == null)
                {
                    child = new _TvNode { Name = key, Items = null };
                }
                DynamicMenu submenu = fMkMenu(child);
                if (submenu != null)
                {
                    menu.SubMenus.Add(submenu);
                }
            }

            if (menu.SubMenus.Count == 0) return null;
            return menu;
        };

        foreach (string key in tree.Keys)
        {
            _TvNode node = tree[key];
            if (node == null)
            {
                node = new _TvNode { Name = key, Items = null };
            }

            DynamicMenu menu = fMkMenu(tree[key]);

            if (menu != null)
            {

                if (flat)
                {
                    // A top-level group is copied into a new menu named after the node. A
                    // top-level leaf becomes an entry with no submenus.
                    if (menu.SubMenus.Count != 0)
                    {
                        List<DynamicMenu> subMenus = new List<DynamicMenu>();
                        foreach (DynamicMenu each in menu.SubMenus)
                        {
                            subMenus.Add(each);
                        }
                        menuEmptyParent = new DynamicMenu() { Name = node.Name, SubMenus = new List<DynamicMenu>() };
                        menuEmptyParent.SubMenus.AddRange(subMenus.ToArray());
                        dics.Add(key, menuEmptyParent);
                    }
                    else
                    {
                        dics.Add(key, new DynamicMenu() { Name = node.Name });
                    }
                }
                else
                {
                    menuEmptyParent.SubMenus.Add(menu);
                }
            }
        }
        if (!flat)
        {
            dics.Add("", menuEmptyParent);
        }

        return dics;
    }

    /// <summary>
    /// Runs the dropdown standard and takes column 0 of each row. Blank and repeated values are
    /// skipped, and first-seen order is kept. An error from GetOne or a null recordset sets the
    /// error and returns null.
    /// </summary>
    private Dictionary<string, DynamicMenu> GetDynamicMenu_Dropdown(int stdId, bool flat)
    {

        ESStdDropdownRepo repo = new ESStdDropdownRepo();
        repo.Connect(this.st, "", "");
        ESStdDropdown model = repo.GetOne(stdId);
        if (repo.ErrNumber != 0)
        {
            SetErr(repo.ErrInfo);
            return null;
        }
        CLDBCommon.IESRecordset rs = repo.Execute(model);
        if (rs == null)
        {
            SetErr(repo.ErrInfo);
            return null;
        }

        List<string> vals = new List<string>();

        while (!rs.eof)
        {

            string val = rs.get_fields(0, null).ToString();
            if (!string.IsNullOrWhiteSpace(val) && (!vals.Contains(val)))
            {
                vals.Add(val);
            }
            rs.MoveNext();
        }

        return MakeDynamicMenu(vals, flat);
    }

    /// <summary>
    /// Builds menus from a list standard. The value column defaults to the first field's DispName
    /// and is replaced by any field marked IsReturnText, the last one winning. Grouping fields are
    /// the IsGrp fields that are not the return field. The last field with a TreeId supplies the
    /// tree id, column name and TreeFldId.
    /// </summary>
    private Dictionary<string, DynamicMenu> GetDynamicMenu_List(int stdId, bool flat)
    {

        ESStdListRepo repo = new ESStdListRepo();
        repo.Connect(this.st, "", "");
        ESStdList model = repo.GetOne(stdId);

        if (model == null)
        {
            SetErr(repo.ErrInfo);
            return null;
        }

        int total = 0;

        CLDBCommon.IESRecordset rs = repo.Execute(model, ref total, 0, 1, null, null, "", "", CESEnum_OrdType.eOrderByNone, "", "", "");
        if (rs == null)
        {
            SetErr(repo.ErrInfo);
            return null;
        }

        string valField = model.Flds[0].DispName;
        int treeId = 0;
        int treeFldId = 0;
        string treeFldName = "";

        List<string> grpFlds = new List<string>();

        foreach (CESType_ListFld field in model.Flds)
        {
            if (field.IsReturnText)
            {
                valField = field.DispName;
            }

            if (field.IsGrp && !field.IsReturnText)
            {
                grpFlds.Add(field.DispName);
            }

            if (field.TreeId != 0)
            {
                treeId = field.TreeId;
                treeFldName = field.DispName;
                treeFldId = field.TreeFldId;
            }
        }

        // GrpSelf with no usable grouping field falls back to GrpNone.
        if (model.GrpType == CESEnum_ListGrpType.GrpSelf && grpFlds.Count == 0)
        {
            model.GrpType = CESEnum_ListGrpType.GrpNone;
        }

        // With no grouping, the distinct non-blank values form a plain list, as in the dropdown
        // case.
        if (model.GrpType == CESEnum_ListGrpType.GrpNone)
        {

            List<string> vals = new List<string>();

            while (!rs.eof)
            {

                string val = rs.get_fields(valField, null).ToString();
                if (!string.IsNullOrWhiteSpace(val) && (!vals.Contains(val)))
                {
                    vals.Add(val);
                }
                rs.MoveNext();
            }

            return MakeDynamicMenu(vals, flat);
        }

        // Builds a tree by walking each row down one level per grouping field, creating nodes as
        // needed, then adds the value as a null leaf. With grouping fields [Region, City], a row
        // (East, Rome, v1) gives East → Rome → {v1}. A row with a blank value leaves its group
        // nodes empty, and MakeDynamicMenu later drops them.
        if (model.GrpType == CESEnum_ListGrpType.GrpSelf)
        {

            Dictionary<string, _TvNode> tree = new Dictionary<string, _TvNode>();

            while (!rs.eof)
            {
                Dictionary<string, _TvNode> node = tree;
                foreach (string fieldName in grpFlds)
                {
                    string fieldVal = rs.get_fields(fieldName, null).ToString();
                    if (node.ContainsKey(fieldVal))
                    {
                        node = node[fieldVal].Items;
                    }
                    else
                    {
                        // 不存在节点
                        _TvNode nodeNew = new _TvNode();
                        nodeNew.Name = fieldVal;
                        nodeNew.Items = new Dictionary<string, _TvNode>();
                        node.Add(fieldVal, nodeNew);
                        node = nodeNew.Items;
                    }
                }

                string leafVal = rs.get_fields(valField, null).ToString();
                if (!string.IsNullOrWhiteSpace(leafVal) && (!node.ContainsKey(leafVal)))
                {
                    // 叶节点
                    node.Add(leafVal, null);
                }

                rs.MoveNext();
            }
            return MakeDynamicMenu(tree, flat);
        }

        // Hangs values on another tree standard. Every tree node is indexed by Name when TreeFldId
        // is 0, otherwise by Key. Each row's tree-field value places its value as a leaf under
        // every node with that index. Values matching no node go under a new top-level node keyed
        // "".
        if (model.GrpType == CESEnum_ListGrpType.GrpOther)
        {

            Dictionary<string, _TvNode> tree = GetDynamicMenu_Tree(treeId);
            if (tree == null) return null;

            Dictionary<string, List<_TvNode>> leafDic = new Dictionary<string, List<_TvNode>>();

            bool bDisplay = treeFldId == 0;

            System.Action<_TvNode, Dictionary<string, List<_TvNode>>> fGetNodes = null;

            fGetNodes = (node, dic) =>
            {
                // Several nodes can share a display name, so the index maps each key to a list and
                // a row's value is added under all of them.
                string key = bDisplay ? node.Name : node.Key;
                if (!dic.ContainsKey(key))
                {
                    dic.Add(key, new List<_TvNode>());
                }
                dic[key].Add(node);

                if (node.Items == null || node.Items.Count == 0)
                {
                    return;
                }
                foreach (string subkey in node.Items.Keys)
                {
                    fGetNodes(node.Items[subkey], dic);
                }
            };

            foreach (string key in tree.Keys)
            {
                fGetNodes(tree[key], leafDic);
            }

            List<string> valNoNodes = new List<string>();

            while (!rs.eof)
            {
                string treeVal = rs.get_fields(treeFldName, null).ToString();
                string val = rs.get_fields(valField, null).ToString();

                if (leafDic.ContainsKey(treeVal))
                {
                    foreach (_TvNode node in leafDic[treeVal])
                    {
                        if (node.Items != null && (!node.Items.ContainsKey(val)))
                        {
                            node.Items.Add(val, null);
                        }
                    }
                }
                else
                {
                    if (!valNoNodes.Contains(val))
                    {
                        valNoNodes.Add(val);
                    }
                }

                rs.MoveNext();
            }
            if (valNoNodes.Count > 0)
            {
                _TvNode noTreeNodes = new _TvNode { Name = "", Items = new Dictionary<string, _TvNode>() };
                foreach (string value in valNoNodes)
                {
                    noTreeNodes.Items.Add(value, null);
                }
                tree.Add("", noTreeNodes);
            }

            return MakeDynamicMenu(tree, flat);
        }
        return null;
    }

    /// <summary>
    /// Loads a tree standard into _TvNode form. CreateLocalData first fills a local store under
    /// m_sLocalDbKey. The table "Tree_" plus the id (Tree_12 for id 12) is then read for its k, v
    /// and fk columns, and MakeTree links them by parent key.
    /// </summary>
    private Dictionary<string, _TvNode> GetDynamicMenu_Tree(int stdId)
    {

        ESStdTreeRepo repo = new ESStdTreeRepo();
        repo.Connect(this.st, "", "");
        ESStdTree model = repo.GetOne(stdId);

        if (model == null)
        {
            SetErr(repo.ErrInfo);
            return null;
        }

        int total = 0;

        if (!repo.CreateLocalData(m_sLocalDbKey, model, ref total, "", "", null))
        {
            SetErr(repo.ErrInfo);
            return null;
        }

        IDBAccessor dba = DBHelper.CreateDba2Local(m_sLocalDbKey, "");

        CLDBCommon.IESRecordset rs = dba.SelectTable("Tree_" + model.Id.ToString(), "k,v,fk", null, "", "", "", false);

        List<CESType_StdValItem> valSet = new List<CESType_StdValItem>();

        while (!rs.eof)
        {
            valSet.Add(new CESType_StdValItem
            {
                Key = rs.get_fields("k", null).ToString(),
                Val = rs.get_fields("v", null).ToString(),
                Fkey = rs.get_fields("fk", null).ToString(),
            });
            rs.MoveNext();
        }

        return MakeTree(valSet);
    }

    /// <summary>
    /// Menus for a tree standard. Nodes without children have their Items set to null so fMkMenu
    /// keeps them as leaf entries instead of dropping them as empty groups.
    /// </summary>
    private Dictionary<string, DynamicMenu> GetDynamicMenu_Tree(int stdId, bool flat)
    {

        Dictionary<string, _TvNode> tree = GetDynamicMenu_Tree(stdId);
        if (tree == null) return null;

        List<_TvNode> leafNodes = new List<_TvNode>();

        System.Action<_TvNode, List<_TvNode>> fGetLeaf = null;

        fGetLeaf = (node, list) =>
        {
            if (node.Items == null || node.Items.Count == 0)
            {
                list.Add(node);
                return;
            }
            foreach (string key in node.Items.Keys)
            {
                fGetLeaf(node.Items[key], list);
            }

        };

        foreach (string key in tree.Keys)
        {
            fGetLeaf(tree[key], leafNodes);
        }

        foreach (_TvNode node in leafNodes)
        {
            node.Items = null;
        }

        return MakeDynamicMenu(tree, flat);
    }

    /// <summary>
    /// Links flat key/value/parent rows into a forest. A parent key that equals the row's own key,
    /// or that names no existing key, is reset to "" so the row becomes a root. Example: (1,A,""),
    /// (2,B,1), (3,C,2), (4,D,4) gives roots 1 and 4, with 1 → 2 → 3.
    /// </summary>
    private Dictionary<string, _TvNode> MakeTree(List<CESType_StdValItem> valSet)
    {

        Dictionary<string, _TvNode> nodesMain = new Dictionary<string, _TvNode>();

        Dictionary<string, List<CESType_StdValItem>> dicSet = new Dictionary<string, List<CESType_StdValItem>>();

        HashSet<string> hsKeys = new HashSet<string>();

        foreach (CESType_StdValItem item in valSet)
        {
            if (!hsKeys.Contains(item.Key))
            {
                hsKeys.Add(item.Key);
            }
        }
        foreach (CESType_StdValItem item in valSet)
        {
            if (item.Key == item.Fkey)
            {
                item.Fkey = "";
            }
            if (!hsKeys.Contains(item.Fkey))
            {
                item.Fkey = "";
            }
            if (!dicSet.ContainsKey(item.Fkey))
            {
                dicSet.Add(item.Fkey, new List<CESType_StdValItem>());
            }
            dicSet[item.Fkey].Add(item);
        }

        Stack<_TvNode> stack = new Stack<_TvNode>();

        List<string> keys = new List<string>();

        // Only the "" group seeds the roots. A row whose chain of parents never reaches a root is
        // left out of the result.
        if (dicSet.ContainsKey(""))
        {
            keys.Add("");
        }

        foreach (string key in keys)
        {
            if (keys.Count == 1 && string.IsNullOrEmpty(key))
            {
                foreach (CESType_StdValItem item in dicSet[key])
                {
                    _TvNode node = new _TvNode { Name = item.Val, Key = item.Key, Items = new Dictionary<string, _TvNode>() };
                    stack.Push(node);
                    nodesMain.Add(node.Key, node);
                }
                continue;
            }
            _TvNode nodeNew = new _TvNode { Name = key, Key = key, Items = new Dictionary<string, _TvNode>() };
            stack.Push(nodeNew);
            nodesMain.Add(key, nodeNew);
        }

        // Depth-first expansion with an explicit stack. Each node takes its children from the
        // group stored under its Key, and a repeated Key among siblings makes Dictionary.Add
        // throw.
        while (stack.Count > 0)
        {
            _TvNode node = stack.Pop();
            if (dicSet.ContainsKey(node.Key))
            {
                foreach (CESType_StdValItem item in dicSet[node.Key])
                {
                    _TvNode child = new _TvNode { Name = item.Val, Key = item.Key, Items = new Dictionary<string, _TvNode>() };
                    node.Items.Add(child.Key, child);
                    stack.Push(child);
                }

                // The group is removed once expanded, so a later node with the same Key gets no
                // children and no subtree is built twice.
                dicSet.Remove(node.Key);
            }
        }

        return nodesMain;
    }

    /// <summary>
    /// Looks up the standard by id and dispatches on its type when exactly one match is found. A
    /// missing or unsupported standard returns an empty dictionary, while a failure inside the
    /// dropdown, list or tree builders returns null with the error set.
    /// </summary>
    public Dictionary<string, DynamicMenu> GetDynamicMenu(int stdId, bool flat)
    {

        Dictionary<string, DynamicMenu> dics = new Dictionary<string, DynamicMenu>();

        ESFillStdRepo repoStd = new ESFillStdRepo();
        repoStd.Connect(this.st, "", "");
        ESFillStds std = repoStd.GetAll(new CESType_FilterDropdown { Id = stdId.ToString() });

        if (std.Count == 1)
        {
            StdBase stdbase = std[0];
            if (stdbase.StdType == CESEnum_StdType.stdDropdown)
            {
                return this.GetDynamicMenu_Dropdown(stdId, flat);
            }
            if (stdbase.StdType == CESEnum_StdType.stdList)
            {
                return this.GetDynamicMenu_List(stdId, flat);
            }
            if (stdbase.StdType == CESEnum_StdType.stdTree)
            {
                return this.GetDynamicMenu_Tree(stdId, flat);
            }
        }
        return dics;

    }
}
