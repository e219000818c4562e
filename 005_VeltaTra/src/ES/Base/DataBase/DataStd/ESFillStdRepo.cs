/*
 * Maps the ES_FillStd table and ES_v_FillStd view onto a BOSet: it declares the main fields, a
 * StdName and StdType key pair and a one-to-many sub-view, then turns loaded main-table rows into
 * StdBase objects. GetAll is the main read path. It resets values and filters, turns a
 * CESType_FilterDropdown into main-table filters, and runs one or two GetList calls. It then
 * copies each row through _GetBO into an ESFillStds keyed "K" plus the Id. GetNoRefInfo collects
 * ids with raw SQL and passes them back into GetAll as a comma list, and GetRefInfo reads the
 * sub-view for one standard. Failures are recorded through SetErr and returned as null.
 */
using CLDBCommon;
using System;
using ES.Repo;

namespace ES.Base.DataBase.DataStd
{
    /// <summary>
    /// 标准仓库
    /// </summary>
    public class ESFillStdRepo : BOSet
    {
        #region 构造函数

        /// <summary>
        /// The constructor runs Init_ so the field layout exists before any filter or query method
        /// touches MainTable.
        /// </summary>
        public ESFillStdRepo() { Init_(); }

        #endregion

        /// <summary>
        /// 设置主表子表
        /// </summary>
        protected override void Init_()
        {
            // The first name passed is the table and the second the view; the remaining four
            // arguments are left empty.
            SetMainTable("ES_FillStd", "ES_v_FillStd", "", "", "", "");

            // StdId is the only main field given true in this position, and it is the field _GetBO
            // reads as the object Id and GetAll filters with an in list.
            AddFldInMain("StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
            AddFldInMain("StdName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100, false, CESEnum_SysId.none);
            AddFldInMain("StdType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("BuiltIn", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("BuiltInId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("DsType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("DtId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("Filter", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
            AddFldInMain("Expr", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("CreUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("CreUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50, false, CESEnum_SysId.none);
            AddFldInMain("CreTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("UpdUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("UpdUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50, false, CESEnum_SysId.none);
            AddFldInMain("UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("OtherCanUpd", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("UseIsNull", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInMain("ClassId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            // ClassName through DtName take an extra trailing true and no display name or length;
            // of these, _GetBO reads ClassFullName, DtName and Path.
            AddFldInMain("ClassName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Path", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("ClassFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Level", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("OrdNum", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("OrdPath", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DtName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);

            // StdName and StdType are passed together as one comma-separated field list.
            MainTable.AddAk("StdName,StdType");

            // The ES_v_StdRef sub-view is added as One2Many with Enum_SaveAction.none; GetRefInfo
            // filters it by its StdId field.
            AddSubTable("ES_v_StdRef", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_StdRef", "ObjType", ESDataTypes.esInt);
            AddFldInSub("ES_v_StdRef", "RtName", ESDataTypes.esString);
            AddFldInSub("ES_v_StdRef", "ObjName", ESDataTypes.esString);
            AddFldInSub("ES_v_StdRef", "StdId", ESDataTypes.esInt);
        }

        /// <summary>
        /// 根据表记录获取StdBase
        /// @2020.11.04
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private StdBase _GetBO(int index = 0)
        {
            // _GetBO reads row index of MainTable, so it is only meaningful after a GetList has
            // filled the table and with 0 <= index < RecordNum; the new object is marked as
            // already stored.
            var bo = new StdBase()
            {
                ExistsInDB = true,
                Id = MainTable.GetFldValue<int>("StdId", index)
            };
            // Id_0 and Name_0 start equal to the loaded values, the same state StdBase.AfterSave_
            // leaves after a save.
            bo.Id_0 = bo.Id;
            bo.Name = MainTable.GetFldValue<string>("StdName", index);
            bo.Name_0 = bo.Name;
            bo.StdType = (CESEnum_StdType)MainTable.GetFldValue<int>("StdType", index);
            // Integer flags become bools by comparing with 1, so 0 or any other value reads as
            // false.
            bo.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", index) == 1;
            bo.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", index);
            bo.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            bo.CreUName = MainTable.GetFldValue<string>("CreUName", index);
            bo.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
            bo.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            bo.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            bo.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            // The OtherCanUpd column maps to the OtherCanDesign property.
            bo.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", index) == 1;
            bo.ClassId = MainTable.GetFldValue<int>("ClassId", index);
            bo.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", index);
            bo.DtName = MainTable.GetFldValue<string>("DtName", index);
            bo.Path = MainTable.GetFldValue<string>("Path", index);
            return bo;
        }
        /// <summary>
        /// GetBO_ and SetBO_ do nothing here; rows are turned into objects by _GetBO instead.
        /// </summary>
        protected override void GetBO_()
        {
        }
        protected override void SetBO_()
        {
        }

        #region 公共
        /// <summary>
        /// 根据过滤条件获取过滤后的标准
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public ESFillStds GetAll(CESType_FilterDropdown filter)
        {
            // Any exception, including a FormatException from int.Parse on a bad Id or StdTypes
            // entry, is caught below and turned into null with the message kept through SetErr.
            try
            {
                ESFillStds list = new ESFillStds();
                // Resets values and filters before building this call's filters, so criteria from
                // an earlier call on the same repo do not carry over.
                ClearValuesAndFilter();
                // stdAll adds no type filter; stdNotQry means every type except stdQryWord; any
                // other type is matched with = or, when StdTypeIsExcludeFilter is set, excluded
                // with <>.
                if (filter.stdType != CESEnum_StdType.stdAll) 
                {
                    if (filter.stdType == CESEnum_StdType.stdNotQry)
                    {
                        MainTable.SetFilter("StdType", (int)CESEnum_StdType.stdQryWord, "<>");
                    }
                    else
                    {
                        MainTable.SetFilter("StdType", (int)filter.stdType, filter.StdTypeIsExcludeFilter ? "<>" : "=");
                    }
                }
                if(!string.IsNullOrEmpty(filter.Name))
                {
                    MainTable.SetFilter("StdName", filter.Name);
                }
                // Id is a comma list: the first entry opens an in filter and the rest are added to
                // it, e.g. "3,7,9" gives StdId in 3, 7 and 9. An empty entry, such as from a
                // trailing comma, makes int.Parse throw.
                if(!string.IsNullOrEmpty(filter.Id))
                {
                    string[] arr = filter.Id.Split(',');
                    MainTable.SetFilter("StdId", int.Parse(arr[0]), "in");
                    for (int i = 1; i < arr.Length; i++)
                    {
                        MainTable.AddValue2Filter("StdId", int.Parse(arr[i]));
                    }
                }
                // StdTypes is handled the same way, building an in filter on StdType.
                if (!string.IsNullOrEmpty(filter.StdTypes))
                {
                    string[] arr = filter.StdTypes.Split(',');
                    MainTable.SetFilter("StdType", int.Parse(arr[0]), "in");
                    for (int i = 1; i < arr.Length; i++)
                    {
                        MainTable.AddValue2Filter("StdType", int.Parse(arr[i]));
                    }
                }

                // DesignerId 0 loads every standard that matches the filters above in a single
                // GetList.
                if (filter.DesignerId == 0)
                {
                    //全部标准
                    if (!GetList()) return null;
                }
                else
                {
                    // With a designer set, rows are loaded in two passes: first those with
                    // OtherCanUpd 1, then those with OtherCanUpd 0 created by that designer. The
                    // second pass is called with (true, true). A false return from any GetList
                    // ends the call with null.
                    MainTable.SetFilter("OtherCanUpd", 1);
                    if (!GetList()) return null;
                    if (filter.DesignerId != 0)
                    {
                        MainTable.SetFilter("OtherCanUpd", 0);
                        MainTable.SetFilter("CreUId", filter.DesignerId);
                    }
                    if (!GetList(true, true)) return null;
                }

                StdBase bo = null;
                // Each row becomes one entry keyed "K" plus its Id, e.g. Id 12 is stored under
                // "K12" with 12 as the third argument.
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    bo = _GetBO(i);
                    list.Add("K" + bo.Id, bo, bo.Id);
                }
                return list;
            }
            catch (Exception ex) 
            {
                SetErr("Error in ESFillStdRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }

        /// <summary>
        /// 获取引用信息
        /// </summary>
        /// <param name="stdId"></param>
        /// <returns></returns>
        public IESRecordset GetRefInfo(int stdId)
        {
            // Uses the ES_v_StdRef sub-table declared in Init_, clearing its previous values and
            // filter before filtering on stdId. Only GetRs is inside the try, so errors from the
            // filter calls are not caught here.
            BOTable rtTable = SubTable("ES_v_StdRef");
            rtTable.ClearValuesAndFilter();
            rtTable.SetFilter("StdId", stdId);
            try
            {
                return rtTable.GetRs();
            }
            catch (Exception ex)
            {
                SetErr("Error in ESFillStdRepo.getRefInfo: " + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }
        /// <summary>
        /// 取未被引用的标准
        /// </summary>
        /// <param name="stdType"></param>
        /// <returns></returns>
        public ESFillStds GetNoRefInfo(CESEnum_StdType stdType)
        {
            // Selects standards whose StdId appears in none of the listed places: es_rtfs
            // directly, ES_RTF_STD joined to es_rtfs, a non-zero TreeId in ES_StdFld, the user and
            // department property settings, or ES_WordParam. Rows with builtin 1 or StdType 6 are
            // also left out.
            string sql = "select StdId from ES_FillStd where not exists (select 1 from es_rtfs where es_rtfs.StdId = ES_FillStd.StdId) ";
            sql += " and not exists (select 1 from ES_RTF_STD join es_rtfs on ES_RTF_STD.rtfId = es_rtfs.rtfId and ES_FillStd.StdId = ES_RTF_STD.StdId) ";
            sql += " and not exists (select 1 from ES_StdFld join ES_FillStd fillStd on fillStd.StdId = ES_StdFld.StdId and ES_StdFld.TreeId = ES_FillStd.StdId and ES_StdFld.TreeId <> 0) ";
            sql += " and not exists (select 1 from ES_UserAddPropSetting where ES_FillStd.StdId = ES_UserAddPropSetting.StdId) ";
            sql += " and not exists (select 1 from ES_DeptAddPropSetting where ES_FillStd.StdId = ES_DeptAddPropSetting.StdId) ";
            sql += " and not exists (select 1 from ES_WordParam where ES_WordParam.StdId = ES_FillStd.StdId ) ";
            sql += " and builtin<>1 and stdtype<>6 ";
            // The type is appended as its integer value; stdAll adds no type clause.
            if (stdType != CESEnum_StdType.stdAll)
            {
                sql += " and StdType = " + ((int)stdType);
            }

            try
            {
                // Each StdId is added to ids through Pubfunc.f_appItemToList, and ids is then used
                // as a filter Id, which GetAll splits on commas.
                var rs = m_oDba.ExecQuery(sql, null, "", 0, 0, 0);
                string ids = "";
                while (!rs.eof)
                {
                    Pubfunc.f_appItemToList(Convert.ToString(rs.get_fieldsInt(0)), ref ids);
                    rs.MoveNext();
                }
                // When nothing qualifies, an empty list is returned rather than null, so null is
                // left for the failure paths.
                if (string.IsNullOrEmpty(ids)) 
                {
                    //没有
                    return new ESFillStds();
                }
                // The full rows are reloaded through GetAll, which clears filters again. Only Id
                // is set on this filter, so DesignerId is 0 and a single GetList is used.
                CESType_FilterDropdown filter = new CESType_FilterDropdown() { Id = ids };
                return GetAll(filter);
            }
            catch (Exception ex) 
            {
                SetErr("Error in ESFillStdRepo.GetNoRefInfo: " + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }
        #endregion
    }
}
