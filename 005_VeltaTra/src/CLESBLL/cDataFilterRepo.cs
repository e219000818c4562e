/*
 * Reads and writes user data filter rows through the BOSet field machinery, copying them to and
 * from CESType_DataFilter objects. The constructor runs Init_, which registers the main-table
 * fields, an alternate key on FilterName and two one-to-many sub tables whose keys link back to
 * the main table. Every public query first calls ClearValuesAndFilter so filters from an earlier
 * call on the same instance do not carry over, then sets filters and loads rows, copying each one
 * out with _GetBO. Writes go through SetDataFilter, which fills row 0 with _SetBO and then calls
 * Add or Update.
 */
using System;
using CLDBCommon;

namespace CLESBLL
{
    public class cDataFilterRepo : BOSet
    {
        public cDataFilterRepo()
        {
            // Field and table registration must run before any query or save, because every other
            // method relies on MainTable and the sub tables already being set up.
            Init_();
        }

        protected override void Init_()
        {
            SetMainTable("ES_UserDataFilter", "ES_v_UserDataFilter", "", "", "", "");
            AddFldInMain("DfId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UserId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("TvType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("DataFilter", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("FilterDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("FilterName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("DataType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("TId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // ItmType and ObjId pass true in the eighth argument and no display name, unlike the
            // fields above; _SetBO never writes them back, and ObjId is never copied into the
            // object.
            AddFldInMain("ItmType", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("ObjId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            // ExistsName performs the matching check for this FilterName key.
            MainTable.AddAk("FilterName", 0);

            AddSubTable("ES_BannerItem", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_BannerItem", "ObjId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_BannerItem", "BannerId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Links ES_BannerItem.ObjId to the main table's ObjId, so a BannerId filter in GetAll
            // narrows the result to filters whose ObjId appears under that banner.
            AddFk("ES_BannerItem", "ObjId", "ObjId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);

            AddSubTable("ES_v_UserAgent", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_UserAgent", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_UserAgent", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_UserAgent", "AgentUserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // The composite key pairs the columns by position: UserId to UserId and RtId to RtId.
            AddFk("ES_v_UserAgent", "UserId,RtId", "UserId,RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
        }

        /// <summary>
        /// Reads one loaded row into a new object; DfId_ and FilterName_ keep the values as loaded,
        /// so _SetBO can pass both the current and the loaded value for these two fields.
        /// </summary>
        private CESType_DataFilter _GetBO(int index = 0)
        {
            CESType_DataFilter filter = new CESType_DataFilter();
            filter.DfId = MainTable.GetFldValue<int>("DfId", index, false);
            filter.DfId_ = filter.DfId;
            filter.RtId = MainTable.GetFldValue<string>("RtId", index, false);
            filter.UserId = MainTable.GetFldValue<int>("UserId", index, false);
            filter.TvType = MainTable.GetFldValue<int>("TvType", index, false);
            filter.DataFilter = MainTable.GetFldValue<string>("DataFilter", index, false);
            filter.FilterDesc = MainTable.GetFldValue<string>("FilterDesc", index, false);
            filter.FilterName = MainTable.GetFldValue<string>("FilterName", index, false);
            filter.FilterName_ = filter.FilterName;
            filter.DataType = MainTable.GetFldValue<int>("DataType", index, false);
            filter.TId = MainTable.GetFldValue<int>("TId", index, false);
            filter.ItmType = MainTable.GetFldValue<string>("ItmType", index, false);
            return filter;
        }

        private void _SetBO(CESType_DataFilter filter)
        {
            // Always writes row 0, so the BOSet buffer holds one record per SetDataFilter call.
            int row = 0;
            // DfId and FilterName use the overload that also takes the value as loaded; the other
            // fields use the overload without it.
            MainTable.SetFldValue("DfId", filter.DfId, filter.DfId_, row, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("RtId", filter.RtId, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("UserId", filter.UserId, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("TvType", filter.TvType, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("DataFilter", filter.DataFilter, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("FilterDesc", filter.FilterDesc, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("FilterName", filter.FilterName, filter.FilterName_, row, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("DataType", filter.DataType, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("TId", filter.TId, row, false, null, Enum_FldValueState.normal, true, false, true);
        }

        /// <summary>
        /// Builds filters from the arguments, then loads the matching rows into a collection; a
        /// zero or empty argument adds no filter, except tvType.
        /// </summary>
        public ESDataFilters GetAll(int userId, string rtId = "", int tvType = 0, int agentId = 0, int tId = 0, bool isTmp = true, int bannerId = 0)
        {
            ClearValuesAndFilter();
            bool distinct = true;
            // For the tvType filter: tvType 0 with isTmp true filters tvType = 0; tvType -1 with
            // isTmp true filters tvType in 0,3; tvType -1 with isTmp false filters tvType in 1,2.
            // Any other tvType with isTmp false sets both the equality filter and the 1,2 list.
            if (tvType != -1)
                MainTable.SetFilter("tvType", tvType, "=", null, false);

            if (isTmp)
            {
                if (tvType == -1)
                    MainTable.SetFilterIn("tvType", "0,3", false, ',');
            }
            else
            {
                MainTable.SetFilterIn("tvType", "1,2", false, ',');
            }

            // rtId may hold a comma-separated list; when it is given, bannerId and agentId are
            // ignored.
            if (!string.IsNullOrEmpty(rtId))
            {
                MainTable.SetFilterIn("RtId", rtId, false, ',');
            }
            else
            {
                if (bannerId != 0)
                {
                    SubTable("ES_BannerItem").SetFilter("BannerId", bannerId, "=", null, false);
                    // Filtering through a sub table sets distinct to false before the load.
                    distinct = false;
                }
                if (agentId != 0)
                {
                    SubTable("ES_v_UserAgent").SetFilter("AgentUserId", agentId, "=", null, false);
                    distinct = false;
                }
            }

            if (userId != 0)
                MainTable.SetFilter("UserId", userId, "=", null, false);

            // Returns null when the load fails and an empty collection when no rows match.
            if (!_GetMainTable(false, distinct, false, false, "", "", false))
                return null;

            ESDataFilters filters = new ESDataFilters();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                CESType_DataFilter filter = _GetBO(i);
                filters.Add(filter);
            }
            return filters;
        }

        /// <summary>
        /// Stops at the first item that fails. Items before it have already been through Add or
        /// Update, and items after it are not tried.
        /// </summary>
        public bool Save(ref ESDataFilters list)
        {
            if (list.Count == 0)
                return true;

            for (int i = 0; i < list.Count; i++)
            {
                CESType_DataFilter filter = list.Item(i);
                if (!SetDataFilter(ref filter))
                    return false;
            }
            return true;
        }

        public bool SetDataFilter(ref CESType_DataFilter x)
        {
            try
            {
                // A DfId of 0 marks a new record; it gets a fresh id from GetSysId with the
                // SysIdDFId counter.
                bool isNew = x.DfId == 0;
                if (isNew)
                    x.DfId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDFId, 1);

                _SetBO(x);

                bool ok;
                if (isNew)
                    ok = Add(true, "", true);
                else
                    ok = Update(true, "", false, "");

                // AfterSave_ runs only on success. When an insert fails, DfId goes back to 0 so a
                // retry takes a new id and is again treated as an insert.
                if (ok)
                    x.AfterSave_();
                else if (isNew)
                    x.DfId = 0;
                return ok;
            }
            catch (Exception ex)
            {
                SetErr("Error in cDataFilterRepo.SetDataFilter: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Loads only the DataFilter column. It returns an empty string both on a query error,
        /// where the error is also recorded with SetErr, and when no row has that id.
        /// </summary>
        public string GetFilters(int dfId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DfId", dfId, "=", null, false);
            if (!MainTable.GetOne("DataFilter", false))
            {
                SetErr(MainTable.ErrInfo);
                return "";
            }
            if (MainTable.RecordNum == 0)
                return "";
            return MainTable.GetFldText("DataFilter", 0);
        }

        /// <summary>
        /// Returns null both on a query error (recorded with SetErr) and when no row matches dfId.
        /// </summary>
        public CESType_DataFilter GetDataFilter(int dfId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DfId", dfId, "=", null, false);
            if (!MainTable.GetOne("", false))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            if (MainTable.RecordNum == 0)
                return null;
            return _GetBO(0);
        }

        /// <summary>
        /// Excludes the record's own id, so keeping an unchanged name is not a clash. With dfId 0,
        /// every record is checked. A query error also returns false, with the error set.
        /// </summary>
        public bool ExistsName(int dfId, string name)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DfId", dfId, "<>", null, false);
            MainTable.SetFilter("FilterName", name, "=", null, false);
            if (!MainTable.GetOne("DfId", false))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return MainTable.RecordNum > 0;
        }

        /// <summary>
        /// ids is a comma-separated DfId list such as "3,7". When userId is nonzero, only those
        /// rows that belong to that user are deleted.
        /// </summary>
        public bool DeleteFilters(string ids, int userId = 0)
        {
            ClearValuesAndFilter();
            MainTable.SetFilterIn("DfId", ids, false, ',');
            if (userId != 0)
                MainTable.SetFilter("UserId", userId, "=", null, false);
            return Delete(true, true, true);
        }
    }
}
