/*
 * Stores and runs standard list definitions: an ESStdList is saved across the ES_FillStd main
 * table (read back through the ES_v_StdList view) and three child tables, for its settings, its
 * columns and its per-RTF filters. _SetBO copies an object into the table buffers before base Add,
 * Update and CheckUnique, and _GetBO rebuilds an object from loaded buffers for GetOne and GetAll.
 * Add, Update, Delete and RefreshSpec run in one transaction that m_oDataRef and m_oTmpRef join,
 * and they rewrite the list's data references and template versions alongside the rows. Execute
 * and ExecuteGrp turn group conditions, data filters and keyword search text into a parameterised
 * where clause and pass the stored expression to cRuleAgent.ApplySimple. FromXml_ imports a list
 * from XML unless one with that name already exists.
 */
using System;
using System.Linq;
using System.Xml;

using CLDBCommon;

namespace ES.STDFrame
{
    /// <summary>
    /// Repository for standard lists; Init_ must have declared the table layout before any method
    /// here reads or writes buffers, which the constructor guarantees.
    /// </summary>
    public class ESStdListRepo : BOSet
    {
        /// <summary>
        /// Message ids passed to SetErr, GetErrMsg and LogAction, each offset from cstErrStart; for
        /// example add_logDesc resolves to 36000 + 6 = 36006.
        /// </summary>
        private enum ErrCode
        {
            Undefined = -1,
            not_found = cstErrStart,
            add_logFunc = cstErrStart + 5,
            add_logDesc = cstErrStart + 6,
            upd_logFunc = cstErrStart + 7,
            upd_logDesc = cstErrStart + 8,
            del_logFunc = cstErrStart + 9,
            del_logDesc = cstErrStart + 10,
            add_error = cstErrStart + 12,
            upd_error = cstErrStart + 13,
            del_error = cstErrStart + 14
        }
        /// <summary>
        /// A constant can be used in the enum above before this declaration, because C# resolves
        /// constants regardless of textual order.
        /// </summary>
        private const int cstErrStart = 36000;

        /// <summary>
        /// Declares the schema once per instance: the main table with its fields and alternate key,
        /// then the three child tables, each with its fields and a foreign key on StdId. The field
        /// names here are the exact strings that _GetBO, _SetBO, RefreshSpec and the filters use,
        /// so a rename must be made in all of them.
        /// </summary>
        protected override void Init_()
        {
            // ==========================================================
            base.SetMainTable("ES_FillStd", "ES_v_StdList", "", "", "", "");

            // StdId is the only main field passed true in the sixth argument, and it is the value
            // Add fills from the system id sequence. Most fields borrow the ES_HomeInfo_Id display
            // name; only StdName, CreUName, UpdUName and UpdTime get their own.
            base.AddFldInMain("StdId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true);
            base.AddFldInMain("StdName", ESDataTypes.adChar, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100, false);
            base.AddFldInMain("StdType", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("BuiltIn", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("BuiltInId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("DsType", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("DtId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("Filter", ESDataTypes.adChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false);
            base.AddFldInMain("Expr", ESDataTypes.adChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("CreUId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("CreUName", ESDataTypes.adChar, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50, false);
            base.AddFldInMain("CreTime", ESDataTypes.adDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("UpdUId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("UpdUName", ESDataTypes.adChar, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50, false);
            base.AddFldInMain("UpdTime", ESDataTypes.adDate, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "", 0, false);
            base.AddFldInMain("OtherCanUpd", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("GrpExpr", ESDataTypes.adChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("UseIsNull", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("ClassId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // These last main fields carry an extra true flag and _SetBO never writes them on the
            // main table; the setting columns among them (HasGrp, IsDistinct, ShowByFilter,
            // NoPage, RepeatSel, PageSize, QryType, ThumbShowInGrid, MouseEnterShowPic) are
            // written through the ES_StdList child table instead.
            base.AddFldInMain("Path", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("ClassFullName", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("HasGrp", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("IsDistinct", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("DtName", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("ShowByFilter", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("NoPage", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("RepeatSel", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("PageSize", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("QryType", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("ThumbShowInGrid", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("MouseEnterShowPic", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            // The pair StdName plus StdType forms the alternate key; CheckUnique tests the row
            // that _SetBO writes against it, so two lists may share a name only if their StdType
            // differs.
            base.MainTable.AddAk("StdName,StdType", 0);


            // ==========================================================
            base.AddSubTable("ES_StdList", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
            base.AddFldInSub("ES_StdList", "StdId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            base.AddFldInSub("ES_StdList", "HasGrp", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            base.AddFldInSub("ES_StdList", "IsDistinct", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            base.AddFldInSub("ES_StdList", "ShowByFilter", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            base.AddFldInSub("ES_StdList", "NoPage", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            base.AddFldInSub("ES_StdList", "UpdTime", ESDataTypes.adDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            base.AddFldInSub("ES_StdList", "RepeatSel", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdList", "PageSize", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdList", "QryType", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdList", "ThumbShowInGrid", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdList", "MouseEnterShowPic", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // The first delete action is cascade, so deleting the main row in Delete also removes
            // this row; the same applies to the other two child tables.
            base.AddFk("ES_StdList", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);


            //==========================================================
            base.AddSubTable("ES_StdFld", "ES_v_StdFld", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "StdId,Num");
            base.AddFldInSub("ES_StdFld", "FldId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            base.AddFldInSub("ES_StdFld", "StdId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            base.AddFldInSub("ES_StdFld", "Op", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            base.AddFldInSub("ES_StdFld", "IsReturn", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdFld", "OrdType", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdFld", "GrpInList", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdFld", "HiddenInList", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdFld", "DispName", ESDataTypes.adChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            base.AddFldInSub("ES_StdFld", "Num", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdFld", "TreeId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdFld", "TreeFldId", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdFld", "DispTotal", ESDataTypes.adInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInSub("ES_StdFld", "UpdTime", ESDataTypes.adDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // FldName, BaseType, RealName and TreeName carry the extra true flag, are never
            // written by _SetBO, and feed _GetBO and the keyword search.
            base.AddFldInSub("ES_StdFld", "FldName", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInSub("ES_StdFld", "BaseType", ESDataTypes.adInteger, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInSub("ES_StdFld", "RealName", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInSub("ES_StdFld", "TreeName", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFk("ES_StdFld", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);
            

            //==========================================================
            base.AddSubTable("ES_RTF_STD", "ES_v_RtfStd", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            base.AddFldInSub("ES_RTF_STD", "StdId", ESDataTypes.adInteger, "", "", 0, true);
            base.AddFldInSub("ES_RTF_STD", "RtfId", ESDataTypes.adInteger, "", "", 0, true);
            base.AddFldInSub("ES_RTF_STD", "Filter", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            base.AddFldInSub("ES_RTF_STD", "FilterSpec", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            base.AddFldInSub("ES_RTF_STD", "FilterSpecListGrp", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            base.AddFldInSub("ES_RTF_STD", "RtId", ESDataTypes.adChar, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            base.AddFldInSub("ES_RTF_STD", "UpdTime", ESDataTypes.adDate, "", "", 0, false, CESEnum_SysId.none, false,"",true);
            // Filter, FilterSpec, FilterSpecListGrp and UpdTime here carry a trailing true like
            // the settings written with the long SetFldValue form, while RtId also has the extra
            // flag that marks the view-only columns.
            base.AddFk("ES_RTF_STD", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);
        }

        /// <summary>
        /// Builds one ESStdList from main-table row index, then scans the loaded child rows.
        /// Because GetAll can load many lists at once, every child row is matched on StdId rather
        /// than assumed to belong to this list.
        /// </summary>
        private ESStdList _GetBO(int index = 0)
        {
            ESStdList x = new ESStdList();
            // Set because the object comes from loaded rows; Id_0 and Name_0 below record the
            // values as read, and _SetBO passes them as the original values.
            x.ExistsInDB = true;
            x.Id = MainTable.GetFldValue<int>("StdId", index);
            x.Id_0 = x.Id;
            x.Name = MainTable.GetFldValue<string>("StdName", index);
            x.Name_0 = x.Name;
            // Integer flags become bools by testing for zero, so any nonzero value such as 2 reads
            // as true.
            x.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", index) == 0 ? false : true;
            x.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", index);
            x.Ds.DsType = MainTable.GetFldValue<int>("DsType", index);
            x.Ds.DtId = MainTable.GetFldValue<int>("DtId", index);
            x.Ds.DtName = MainTable.GetFldValue<string>("DtName", index);
            x.Ds.DtFilter = MainTable.GetFldValue<string>("Filter", index);
            x.Ds.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", index) == 0 ? false : true;
            x.ExpSpec = MainTable.GetFldValue<string>("Expr", index);
            x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            x.CreUName = MainTable.GetFldValue<string>("CreUName", index);
            x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
            x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            x.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", index) == 0 ? false : true;
            // IsDistinct is the exception: only exactly 1 counts as true, so a stored 2 gives
            // false here while the same value gives true for the other flags.
            x.Distinct = MainTable.GetFldValue<int>("IsDistinct", index) == 1 ? true : false;
            x.GrpSpec = MainTable.GetFldValue<string>("GrpExpr", index);
            // The stored integer is cast straight to the enum with no range check, so an unknown
            // number is kept as is.
            x.GrpType = (CESEnum_ListGrpType)MainTable.GetFldValue<int>("HasGrp", index);
            x.ClassId = MainTable.GetFldValue<int>("ClassId", index);
            x.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", index);
            x.ShowByFilter = MainTable.GetFldValue<int>("ShowByFilter", index) == 0 ? false : true;
            x.NoPage = MainTable.GetFldValue<int>("NoPage", index) == 0 ? false : true;
            x.RepeatSel = MainTable.GetFldValue<int>("RepeatSel", index) == 0 ? false : true;
            x.PageSize = MainTable.GetFldValue<int>("PageSize", index);
            x.QryType = (CESEnum_StdListQryType)MainTable.GetFldValue<int>("QryType", index);
            x.ThumbShowInGrid = MainTable.GetFldValue<int>("ThumbShowInGrid", index) == 0 ? false : true;
            x.MouseEnterShowPic = MainTable.GetFldValue<int>("MouseEnterShowPic", index) == 0 ? false : true;
            BOTable stb = null;
            stb = base.SubTable("ES_RTF_STD");
            // RefByFldNum ends as the number of loaded ES_RTF_STD rows carrying this list's id;
            // for example, three such rows give 3.
            x.RefByFldNum = 0;
            for (int r = 0; r < stb.RecordNum; r++)
            {
                if (stb.GetFldValue<int>("StdId", r) == x.Id)
                {
                    x.RefByFldNum++;
                }
            }

            stb = base.SubTable("ES_StdFld");
            CESType_ListFld fld = null;
            bool hasTree = false;
            for (int i = 0; i < stb.RecordNum; i++)
            {
                // Rows that belong to other loaded lists are skipped.
                if (stb.GetFldValue<int>("StdId", i) != x.Id)
                {
                    continue;
                }
                fld = new CESType_ListFld();
                fld.FldId = stb.GetFldValue<int>("FldId", i);
                fld.IsReturnText = stb.GetFldValue<int>("IsReturn", i) == 0 ? false : true;
                fld.OrdType = (CESEnum_OrdType)stb.GetFldValue<int>("OrdType", i);
                fld.IsGrp = stb.GetFldValue<int>("GrpInList", i) == 0 ? false : true;
                fld.Hidden = stb.GetFldValue<int>("HiddenInList", i) == 0 ? false : true;
                fld.DispName = stb.GetFldValue<string>("DispName", i);
                fld.TreeId = stb.GetFldValue<int>("TreeId", i);
                // TreeFldId is forced to 0 whenever TreeId is 0, even if the row stores another
                // value.
                fld.TreeFldId = fld.TreeId == 0 ? 0 : stb.GetFldValue<int>("TreeFldId", i);
                fld.DispTotal = stb.GetFldValue<int>("DispTotal", i) == 0 ? false : true;
                fld.FldName = stb.GetFldValue<string>("FldName", i);
                fld.BaseType = stb.GetFldValue<int>("BaseType", i);
                fld.RealName = stb.GetFldValue<string>("RealName", i);
                fld.TreeName = stb.GetFldValue<string>("TreeName", i);
                // Records whether at least one column of this list is tied to a tree.
                if (fld.TreeId != 0)
                {
                    hasTree = true;
                } 
                x.AddListFld(fld);
            }
            // GrpOther survives only if some column has a tree; otherwise the object reports
            // GrpNone even though the stored HasGrp value is unchanged.
            if (!hasTree && x.GrpType == CESEnum_ListGrpType.GrpOther)
            {
                x.GrpType = CESEnum_ListGrpType.GrpNone;
            }


            return x;
        }

        /// <summary>
        /// Fills the buffers from x: main row 0, ES_StdList row 0, and ES_StdFld rows 0 to
        /// CountListFld-1. Callers run it right before base Add, Update or CheckUnique, which act
        /// on these buffers.
        /// </summary>
        private void _SetBO(ESStdList x)
        {
            // Clears every buffered value first so rows left from an earlier load or save cannot
            // mix with x.
            base.ClearValues();
            int i = 0;
            // StdId and StdName use the overload that takes a new and an original value, so a
            // renamed list is written from Name against Name_0.
            base.MainTable.SetFldValue("StdId", x.Id, x.Id_0, i);
            base.MainTable.SetFldValue("StdName", x.Name, x.Name_0, i);
            // StdType is passed as both new and original value, so it never looks changed here.
            base.MainTable.SetFldValue("StdType", x.StdType, x.StdType, i);
            // Every other field uses the long form with the same trailing flags, including audit
            // columns such as CreTime and UpdTime, which are written from whatever x holds.
            base.MainTable.SetFldValue("DsType", x.Ds.DsType, i, false, null, Enum_FldValueState.normal, true, false, true);
            base.MainTable.SetFldValue("DtId", x.Ds.DtId, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("Filter", x.Ds.DtFilter, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("Expr", x.ExpSpec, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("CreUId", x.CreUid, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("CreUName", x.CreUName, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("CreTime", x.CreTime, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("UpdUId", x.UpdUid, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("UpdUName", x.UpdUName, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("UpdTime", x.UpdTime, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("OtherCanUpd", x.OtherCanDesign ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("UseIsNull", x.Ds.UseIsNull ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("GrpExpr", x.GrpSpec, i, false, null, Enum_FldValueState.normal, true, false,true);
            base.MainTable.SetFldValue("ClassId", x.ClassId, i, false, null, Enum_FldValueState.normal, true, false,true);
            BOTable stb = null;
            stb = base.SubTable("ES_StdList");
            stb.SetFldValue("StdId", x.Id, x.Id_0, i);
            // GrpType and QryType are passed as enum values, while the bool settings are turned
            // into 1 or 0.
            stb.SetFldValue("HasGrp", x.GrpType, i, false, null, Enum_FldValueState.normal, true, false,true);
            stb.SetFldValue("IsDistinct", x.Distinct ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false,true);
            stb.SetFldValue("ShowByFilter", x.ShowByFilter ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false,true);
            stb.SetFldValue("NoPage", x.NoPage ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false,true);
            stb.SetFldValue("RepeatSel", x.RepeatSel ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false,true);
            stb.SetFldValue("PageSize", x.PageSize, i, false, null, Enum_FldValueState.normal, true, false,true);
            stb.SetFldValue("QryType", x.QryType, i, false, null, Enum_FldValueState.normal, true, false,true);
            stb.SetFldValue("ThumbShowInGrid", x.ThumbShowInGrid ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false,true);
            stb.SetFldValue("MouseEnterShowPic", x.MouseEnterShowPic ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false,true);

            // One row per list column in the object's order; the row index j doubles as the buffer
            // index.
            stb = base.SubTable("ES_StdFld");
            CESType_ListFld fld = null;
            for (int j = 0; j < x.CountListFld; j++)
            {
                fld = x.ListFld(j);
                stb.SetFldValue("FldId", fld.FldId, j, false, null, Enum_FldValueState.normal, true, false, true);
                stb.SetFldValue("StdId", x.Id, j, false, null, Enum_FldValueState.normal, true, false, true);
                // Op is always sfList for columns saved by this repository.
                stb.SetFldValue("Op", CESEnum_StdFldOp.sfList, j, false, null, Enum_FldValueState.normal, true, false, true);
                stb.SetFldValue("IsReturn", fld.IsReturnText ? 1 : 0, j, false, null, Enum_FldValueState.normal, true, false, true);
                stb.SetFldValue("OrdType", fld.OrdType, j, false, null, Enum_FldValueState.normal, true, false, true);
                stb.SetFldValue("GrpInList", fld.IsGrp ? 1 : 0, j, false, null, Enum_FldValueState.normal, true, false, true);
                stb.SetFldValue("HiddenInList", fld.Hidden ? 1 : 0, j, false, null, Enum_FldValueState.normal, true, false, true);
                stb.SetFldValue("DispName", fld.DispName, j, false, null, Enum_FldValueState.normal, true, false, true);
                // Num is the 1-based position: the third column (j = 2) is stored with Num 3.
                stb.SetFldValue("Num", j + 1, j, false, null, Enum_FldValueState.normal, true, false, true);
                stb.SetFldValue("TreeId", fld.TreeId, j, false, null, Enum_FldValueState.normal, true, false, true);
                stb.SetFldValue("TreeFldId", fld.TreeFldId, j, false, null, Enum_FldValueState.normal, true, false, true);
                stb.SetFldValue("DispTotal", fld.DispTotal ? 1 : 0, j, false, null, Enum_FldValueState.normal, true, false, true);
            }
        }

        /// <summary>
        /// Writes and clears the data-reference entries for a list and its filters; it must share
        /// this repository's transaction, which Connect and JoinTrans arrange.
        /// </summary>
        private ESDataRef m_oDataRef = new ESDataRef();
        /// <summary>
        /// Refreshes version data under eRefInFillStd for a list id in Update and RefreshSpec; it
        /// joins the same transaction as m_oDataRef.
        /// </summary>
        private ESTmpBase m_oTmpRef = new ESTmpBase();
        /// <summary>
        /// One XmlDocument per instance; each _filterXml2Expression call loads over its previous
        /// content.
        /// </summary>
        private XmlDocument m_oXml = new XmlDocument();

        /// <summary>
        /// Runs Init_ so the schema exists before Connect or any query.
        /// </summary>
        public ESStdListRepo()
        {
            Init_();
        }

        /// <summary>
        /// After the base connects, both helpers join m_oDba so their writes commit or roll back
        /// with the list rows. These members are declared new, not override, so a call made through
        /// a BOSet-typed reference reaches the base method and leaves the helpers unjoined.
        /// </summary>
        public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
            m_oDataRef.JoinTrans(this.m_oDba);
            m_oTmpRef.JoinTrans(this.m_oDba);
        }

        /// <summary>
        /// Same joining as Connect when the repository is attached to an outer accessor.
        /// </summary>
        public new void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            m_oDataRef.JoinTrans(this.m_oDba);
            m_oTmpRef.JoinTrans(this.m_oDba);
        }
        /// <summary>
        /// Overload for joining another operator; the helpers join x directly rather than m_oDba.
        /// </summary>
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            m_oDataRef.JoinTrans(x);
            m_oTmpRef.JoinTrans(x);
        }

        /// <summary>
        /// Saves a new list: builds its expression, takes a new id, writes the buffers, inserts,
        /// records data references, commits. x is passed by ref and comes back with the new Id and
        /// whatever AfterSave_ sets. Any exception is reported through add_error and returns false.
        /// </summary>
        public bool Add(ref ESStdList x)
        {
            bool bLocalTrans = false;
            try
            {
                // GetSpec_ runs before the id is taken and before _SetBO, so the Expr, GrpExpr and
                // Rela values it produces are in place when the buffers are filled.
                x.GetSpec_(m_oConnState);
                // The id comes from the SysIdStdId sequence through m_oDba and is assigned to x
                // before _SetBO, so the main row and every child row carry it.
                int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId);
                x.Id = id;
                x.RefreshDesigner_(m_oConnState);
                _SetBO(x);
                // bLocalTrans is passed by reference to BeginTrans and CommitTrans, and EndTrans
                // in finally gets it on every exit path, including the early false returns and the
                // catch.
                BeginTrans(ref bLocalTrans);
                if (!base.Add(false))
                {
                    return false;
                }
                // Records which tables, fields, rtts and rtfs the new expression uses, under
                // eRefInFillStd and keyed by the id as text; a failure here returns false before
                // the commit.
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(),
                    x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields))
                {
                    SetErr(m_oDataRef.ErrInfo);
                    return false;
                }

                // AfterSave_ and the log entry run only once the commit has succeeded, and the log
                // text is message add_logDesc filled with the list name.
                bool ret = CommitTrans(ref bLocalTrans);
                if (ret)
                {
                    x.AfterSave_();
                }
                if (ret)
                {
                    LogAction((int)ErrCode.add_logFunc, GetErrMsg((int)ErrCode.add_logDesc, new string[] { x.Name }));
                }
                return ret;
            }
            catch (Exception ex)
            {
                // The error carries both the exception text and the list name.
                SetErr((int)ErrCode.add_error, CESEnum_ErrType.Customed, new string[] { ex.Message, x.Name });
                return false;
            }
            finally
            {
                EndTrans(bLocalTrans);
            }
        }

        // 生成表达式
        private string _getSpec(ESStdList x, ref ESType_RuleRelation rela,
            bool isGrp = false, string rtId = "", string filterAppend = "", string replaceDtName = "", string replaceFldNames = "")
        {
            // Builds a simple query rule from the list and returns its expression, passing back
            // the rule's relations through rela. With isGrp set, only grouping columns are
            // included and the rule is made distinct.
            cRuleQry o = new cRuleQry();
            // 标准列表主动传入rtId
            if (!string.IsNullOrEmpty(rtId))
            {
                // An empty rtId leaves the rule's own RtId value alone.
                o.RtId = rtId;
            }
            o.RuleName = x.Name;
            o.RuleType = Enum_RuleType.eRuleQrySimple;
            o.FilterCond = x.Ds.DtFilter;
            // The extra filter is wrapped in brackets and joined to the existing filter with the
            // text of message 6306; with DtFilter "A>1" and filterAppend "B<2" the result is "A>1
            // " + that text + " (B<2)", and with an empty DtFilter it is just "(B<2)".
            if (!string.IsNullOrEmpty(filterAppend))
            {
                if (!string.IsNullOrEmpty(o.FilterCond))
                {
                    o.FilterCond += " " + GetErrMsg(6306) + " ";
                }
                o.FilterCond += "(" + filterAppend + ")";
            }
            o.Dts = x.Ds.DtName;
            o.UseIsNull = x.Ds.UseIsNull;
            // Grouping forces distinct rows even when the list itself is not distinct.
            o.IsDistinct = isGrp || x.Distinct;

            o.FillManner.Clear();
            CESType_ListFld fld = null;
            // In group mode columns without IsGrp are skipped, but each added entry still gets its
            // original index i, so the numbers can have gaps.
            for (int i = 0; i < x.CountListFld; i++)
            {
                //分组时取分组字段，非分组无效
                fld = x.ListFld(i);
                if (!isGrp || fld.IsGrp)
                {
                    // Each entry maps a field id and display name to the qualified name
                    // DtName.FldName as a set-value fill, with the column's order type.
                    o.FillManner.Add(fld.FldId, fld.DispName, x.Ds.DtName + "." + fld.FldName, Enum_RuleFillOp.esFillOpSetVal, fld.OrdType, i);
                }
            }

            // The replacement names are passed through so the expression can be generated for a
            // renamed table or renamed fields.
            string retExpr = o.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);
            rela = o.Rela;
            Pubfunc.f_appItemToList(o.Rela.RelaDataTables, ref rela.RelaDataTables);
            Pubfunc.f_appItemToList(o.Rela.RelaDataFields, ref rela.RelaDataFields);
            Pubfunc.f_appItemToList(o.Rela.RelaRtts, ref rela.RelaRtts);
            Pubfunc.f_appItemToList(o.Rela.RelaRtfs, ref rela.RelaRtfs);
            return retExpr;
        }

        /// <summary>
        /// Saves changes to an existing list. If its expression text changes, the per-RTF filter
        /// specs are regenerated first. Data references and template versions are then refreshed,
        /// all in one transaction, with errors reported through upd_error.
        /// </summary>
        public bool Update(ref ESStdList x)
        {
            bool bLocalTrans = false;
            try
            {
                // Captures the stored expression before GetSpec_ overwrites ExpSpec, so the two
                // can be compared after the update.
                string oldSpec = x.ExpSpec;
                x.GetSpec_(m_oConnState);
                x.RefreshDesigner_(m_oConnState);
                _SetBO(x);
                BeginTrans(ref bLocalTrans);
                if (!base.Update(false))
                {
                    return false;
                }
                // Only a changed expression triggers the filter refresh; an edit that leaves
                // ExpSpec equal skips it.
                if (x.ExpSpec != oldSpec)
                {
                    string dtName = x.Ds.DtName;
                    // _RefreshFilterOnRtf runs GetSpec_ once per filtered row and so leaves x's
                    // ExpSpec, GrpSpec and Rela describing the last filter row.
                    if (!_RefreshFilterOnRtf(x))
                    {
                        return false;
                    }
                    // Restores DtName, then rebuilds Rela and the spec without a filter so the
                    // references saved next describe the list itself, not the last RTF filter.
                    x.Ds.DtName = dtName;
                    x.Rela.Clear();
                    x.GetSpec_(m_oConnState);
                }
                // Rewrites the list's eRefInFillStd references in full from x.Rela.
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(),
                    x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields))
                {
                    SetErr(m_oDataRef.ErrInfo);
                    return false;
                }
                // Template version data for this list id is refreshed inside the same transaction,
                // so a failure here also undoes the row update.
                if (!m_oTmpRef.RefreshVer(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
                {
                    SetErr(m_oTmpRef.ErrInfo);
                    return false;
                }
                // As in Add, AfterSave_ and the log run only after a successful commit.
                bool ret = CommitTrans(ref bLocalTrans);
                if (ret)
                {
                    x.AfterSave_();
                }
                if (ret)
                {
                    LogAction((int)ErrCode.upd_logFunc, GetErrMsg((int)ErrCode.upd_logDesc, new string[] { x.Name }));
                }
                return ret;
            }
            catch (Exception ex)
            {
                SetErr((int)ErrCode.upd_error, CESEnum_ErrType.Customed, new string[] { ex.Message, x.Name });
                return false;
            }
            finally
            {
                EndTrans(bLocalTrans);
            }
        }

        /// <summary>
        /// Regenerates the stored filter specs in ES_RTF_STD for list x, optionally only for the
        /// comma-separated rtfIds, and optionally renaming a table or fields inside each filter
        /// first. It opens no transaction of its own, so it uses whatever the caller began. It
        /// changes x.Ds.DtName, ExpSpec, GrpSpec and Rela as it goes, so callers must rebuild them
        /// afterwards, as Update does.
        /// </summary>
        internal bool _RefreshFilterOnRtf(ESStdList x, string rtfIds = "",
            string chgDtName = "", string chgFldNames = "")
        {
            try
            {
                BOTable stb = SubTable("ES_RTF_STD");
                // Clears earlier values and filters on this child table so only this list's rows
                // are loaded.
                stb.ClearValuesAndFilter();
                stb.SetFilter("StdId", x.Id);
                // rtfIds such as "4,7,9" become RtfId in (4, 7, 9): the first value sets the in
                // filter and the rest are added to it. A non-numeric part makes int.Parse throw,
                // which the catch turns into false.
                if (!string.IsNullOrEmpty(rtfIds))
                {
                    string[] rtfIdArr = rtfIds.Split(',');
                    stb.SetFilter("RtfId", int.Parse(rtfIdArr[0]), "in");
                    for (int jj = 1; jj < rtfIdArr.Length; jj++)
                    {
                        stb.AddValue2Filter("RtfId", int.Parse(rtfIdArr[jj]));
                    }
                }
                // A failed load copies the table's error and returns false.
                if (!stb.GetList())
                {
                    SetErr(stb.ErrInfo);
                    return false;
                }

                // Joins m_oDataRef again here because this method is internal and may be reached
                // without Update's Connect or JoinTrans path.
                m_oDataRef.JoinTrans(this.m_oDba);

                string filter, spec, listgrp, rtId;
                int rtfId = 0;
                spec = "";
                filter = "";
                listgrp = "";
                rtId = "";
                rtfId = 0;
                // td holds the table name so each row starts from the same value, whatever
                // GetSpec_ did to it on the previous row.
                string td = x.Ds.DtName;
                for (int i = 0; i < stb.RecordNum; i++)
                {
                    x.Ds.DtName = td;
                    rtId = stb.GetFldText("RtId", i);
                    filter = stb.GetFldText("Filter", i);
                    rtfId = stb.GetFldValue<int>("RtfId", i);
                    // A row with no filter gets empty FilterSpec and FilterSpecListGrp, and no
                    // reference is written for it.
                    if (string.IsNullOrEmpty(filter))
                    {
                        spec = "";
                        listgrp = "";
                    }
                    else
                    {
                        // When a table or field rename is given, the filter text itself is
                        // rewritten and written back into the Filter column before the spec is
                        // regenerated from it.
                        if (!string.IsNullOrEmpty(chgDtName) || !string.IsNullOrEmpty(chgFldNames))
                        {
                            filter = RulePubFunc.ReplaceNameInExpr(filter, chgDtName, chgFldNames);
                            stb.SetFldValue("Filter", filter, i);
                        }
                        // GetSpec_ with this row's rtId and filter refreshes x.ExpSpec and
                        // x.GrpSpec, which are then copied into the row.
                        x.GetSpec_(m_oConnState, rtId, filter, chgDtName, chgFldNames);
                        spec = x.ExpSpec;
                        listgrp = x.GrpSpec;
                        // References for each filter are stored under eRefInStdFilter, keyed by
                        // list id with the rtfId as the extra key; the call's result is not
                        // checked.
                        m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInStdFilter, x.Id.ToString(),
                            x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields,
                            rtfId.ToString());
                    }
                    // Runs for every row, so a row whose filter was cleared also has its old specs
                    // emptied.
                    stb.SetFldValue("FilterSpec", spec, i);
                    stb.SetFldValue("FilterSpecListGrp", listgrp, i);
                }
                // Only FilterSpec, FilterSpecListGrp and Filter are written, for all loaded rows
                // (-1), so other columns of these rows are untouched.
                if (!stb.Update2DB(-1, "", "FilterSpec,FilterSpecListGrp,Filter"))
                {
                    SetErr(stb.ErrInfo);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in StdList.RefreshFilterOnRtf: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Deletes list id with its child rows (cascade) and clears both kinds of data references
        /// in one transaction; exceptions are reported through del_error and return false.
        /// </summary>
        public bool Delete(int id)
        {
            bool bLocalTrans = false;
            try
            {
                // Filters are cleared first so only the StdId filter set next decides which rows
                // the base delete removes.
                ClearFilter();
                MainTable.SetFilter("StdId", id);

                BeginTrans(ref bLocalTrans);
                // After the rows go, both reference kinds are cleared by passing empty lists:
                // eRefInFillStd for the list and eRefInStdFilter for its filters. Either failure
                // returns false before the commit.
                if (!base.Delete(true, false, true))
                {
                    return false;
                }
                // 删除数据引用
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, id.ToString(), "", "", "", ""))
                {
                    SetErr(m_oDataRef.ErrInfo);
                    return false;
                }
                // 删除过滤条件引用
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInStdFilter, id.ToString(), "", "", "", ""))
                {
                    SetErr(m_oDataRef.ErrInfo);
                    return false;
                }

                // The log entry is written only when the commit succeeds, and its message gets an
                // empty name because the list object is not loaded here.
                if (CommitTrans(ref bLocalTrans))
                {
                    LogAction((int)ErrCode.del_logFunc, GetErrMsg((int)ErrCode.del_logDesc, new string[] { "" }));
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr((int)ErrCode.del_error, CESEnum_ErrType.Customed, new string[] { ex.Message });
                return false;
            }
            finally
            {
                EndTrans(bLocalTrans);
            }
        }

        /// <summary>
        /// Loads one list by id; returns null when the load fails or finds no row, and the base
        /// error then holds the reason for a failed load.
        /// </summary>
        public ESStdList GetOne(int id)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("StdId", id);
            if (!base.GetOne())
            {
                return null;
            }
            if (MainTable.RecordNum == 0)
            {
                return null;
            }
            return _GetBO();
        }

        /// <summary>
        /// Same as the id lookup but filters on StdName. The alternate key is StdName plus StdType,
        /// so a name alone can match more than one row; only row 0 becomes the result.
        /// </summary>
        public ESStdList GetOne(string name)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("StdName", name);
            if (!base.GetOne())
            {
                return null;
            }
            if (MainTable.RecordNum == 0)
            {
                return null;
            }
            return _GetBO();
        }

        public IESRecordset Execute(ESStdList x, ref int totalRowCount,
            int pageSize = 0, int pageNo = 1, CESType_DataFilterCond grpCond = null, CESType_DataFilterCond dataFilter = null,
            string keyword = "", string sortFld = "", CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone,
            string rtId = "", string kk = "", string localDbKey = "")
        {
            try
            {
                // The where clause is built in three optional parts, joined with " and " in this
                // order: group conditions, the data filter, then the keyword search. Any part that
                // comes out empty is left out.
                string grpWhereCau = "";
                if (grpCond != null)
                {
                    grpWhereCau = _filter2WhereClause(grpCond);
                }
                if (dataFilter != null)
                {
                    string dataWhereCau = _filter2WhereClause(dataFilter);
                    if (!string.IsNullOrEmpty(dataWhereCau))
                    {
                        if (!string.IsNullOrEmpty(grpWhereCau))
                        {
                            grpWhereCau += " and ";
                        }
                        grpWhereCau += dataWhereCau;
                    }
                }
                // Keyword text becomes an OR across the list's searchable columns; see
                // _keyword2LikeWhereClause.
                if (!string.IsNullOrEmpty(keyword))
                {
                    string kwWhereCau = _keyword2LikeWhereClause(x, keyword);
                    if (!string.IsNullOrEmpty(kwWhereCau))
                    {
                        if (!string.IsNullOrEmpty(grpWhereCau))
                        {
                            grpWhereCau += " and ";
                        }
                        grpWhereCau += kwWhereCau;
                    }
                }

                string orderBy = "";
                // An explicit sort column is bracketed for the database type and sorted ascending
                // unless eOrderByDesc is given.
                if (!string.IsNullOrEmpty(sortFld))
                {
                    orderBy = SqlHelper.AddSquareBrackets(sortFld, st.dbmsType);
                    if (ordType == CESEnum_OrdType.eOrderByDesc)
                    {
                        orderBy = orderBy + " desc ";
                    }
                }
                else if (x.ExpSpec.ToLower().Contains(" distinct ") && pageSize != 0 && !(x.ExpSpec.ToLower().Contains(" order by ")))
                {
                    // With no sort column, a paged distinct expression without its own order by is
                    // ordered by the first bracketed name after the first " as "; for "select
                    // distinct t.a as [Name], ..." this gives "[name]", lowercase because the text
                    // was lowercased.
                    int idx = x.ExpSpec.ToLower().IndexOf(" as ", 0, x.ExpSpec.Length);
                    string restStr = x.ExpSpec.ToLower().Substring(idx, x.ExpSpec.Length - idx);
                    int idx1 = restStr.IndexOf('[');
                    int idx2 = restStr.IndexOf(']');
                    if ((idx1 != -1) && (idx2 != -1))
                    {
                        orderBy = restStr.Substring(idx1, idx2 - idx1 + 1);
                    }
                }
                IESRecordset ret = null;
                // A new cRuleAgent connects with this repository's connection state and the
                // localDbKey given to this call.
                cRuleAgent o = new cRuleAgent();
                o.Connect(m_oConnState, "", localDbKey);
                // ApplySimple fills totalRowCount through the ref parameter; a null result copies
                // the agent's error and returns null.
                ret = o.ApplySimple(x.ExpSpec, ref totalRowCount, pageSize, pageNo, grpWhereCau, orderBy, rtId, kk, true);

                if (ret == null)
                {
                    SetErr(o.ErrInfo);
                    return null;
                }
                // Results for a list whose DsType is 1 are decrypted with the SM4 helper before
                // being returned.
                if (x.Ds.DsType == 1) // 加密
                {
                    ret = DBHelper.DataDecryptSM4_rs(ret);
                }
                return ret;
            }
            catch (Exception ex)
            {
                SetErr("Error in StdList.Execute: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        private string _keyword2LikeWhereClause(ESStdList x, string keyword)
        {
            // Turns search text into a where fragment. A leading "=" switches to exact matching,
            // text in double quotes is searched as one phrase, and several words are searched one
            // at a time. For example, red car gives (A and B), where A is the clause for %red% and
            // B the clause for %car%, while =red car gives the clauses for =red and =car joined by
            // " or ".
            if (string.IsNullOrEmpty(keyword))
            {
                return "";
            }
            string ret = "";
            string kw = keyword;
            bool isDef = true;
            // The "=" is removed before the quote test, so ="red car" is an exact search for the
            // phrase red car.
            if (kw.StartsWith("="))
            {
                isDef = false;
                kw = kw.Substring(1);
            }
            // In the default mode, % signs at either end of the text are stripped, since they are
            // added back later.
            if(isDef)
            {
                kw = kw.Trim('%');
            }

            // Quotes only count when they open and close the text; they are trimmed off and the
            // rest is taken as one phrase even if it contains spaces.
            bool lit = false;
            // 有双引号，则双引号内按整体进行查询，双引号去掉，
            if (kw.StartsWith("\"") && kw.EndsWith("\""))
            {
                lit = true;
                kw = kw.Trim('"');
            }

            // Text that is empty after trimming, such as "" or "%%", yields no clause at all.
            kw = kw.Trim();
            if (string.IsNullOrEmpty(kw))
            {
                return "";
            }

            // One word, or a quoted phrase, becomes a single column search; "=" is put back on
            // exact searches so the helper sees the mode.
            if (lit || kw.Split(' ').Length == 1)
            {
                // 单字段搜索
                if (isDef)
                {
                    kw = "%" + kw + "%";
                }
                else
                {
                    kw = "=" + kw;
                }
                ret = __keyword2LikeWhereClause(x, kw);
            }
            else
            {
                // 多词搜索
                string[] arr = kw.Split(' ');
                // Repeated spaces make empty pieces, which are skipped. Default words are joined
                // with " and ", so every word must match somewhere; exact words use " or ". The
                // result is wrapped in brackets.
                for (int i = 0; i < arr.Length; i++)
                {
                    string keystr = arr[i].Trim();
                    if (!string.IsNullOrEmpty(keystr))
                    {
                        if (isDef)
                        {
                            keystr = "%" + keystr + "%";
                        }
                        else
                        {
                            keystr = "=" + keystr;
                        }
                        // 默认是以and的形式
                        if (isDef)
                            Pubfunc.f_appItemToList(__keyword2LikeWhereClause(x, keystr), ref ret, " and ");
                        else
                            Pubfunc.f_appItemToList(__keyword2LikeWhereClause(x, keystr), ref ret, " or ");
                    }
                }
                if (!string.IsNullOrEmpty(ret))
                {
                    ret = "(" + ret + ")";
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds one bracketed OR over the list's columns for a single keyword, as text with its
        /// parameters merged in by SqlHelper.MakeSql. Returns an empty string when no column fits
        /// the keyword.
        /// </summary>
        private string __keyword2LikeWhereClause(ESStdList x, string keyword)
        {
            if (string.IsNullOrEmpty(keyword))
            {
                return "";
            }
            // A leading "=" marks an exact search, as written by the caller above.
            bool isDef = true;
            if (keyword.StartsWith("="))
            {
                isDef = false;
                keyword = keyword.Substring(1);
            }
            // One escape backslash before "=" or "\" is dropped. This only applies when no % comes
            // first, as in exact mode: =\=5 searches exactly for =5.
            if (keyword.StartsWith("\\=")||keyword.StartsWith("\\\\"))
            {
                keyword = keyword.Substring(1);
            }
            string kw = keyword;
            // kw, stripped of its % signs, is what gets tested for date or number and compared
            // with date and number columns; text columns get keyword with its % signs.
            if (isDef)
            {
                kw = kw.Trim('%');
            }
            bool isDate = Pubfunc.IsDate(kw);
            bool isNum = Pubfunc.IsNumeric(kw);
            // Parameters are collected here and merged into the condition text by
            // SqlHelper.MakeSql at the end.
            CLDBCommon.cESParams parameters = new CLDBCommon.cESParams();
            string dt = SqlHelper.AddSquareBrackets(x.Ds.DtName, st.dbmsType);
            string fld = "";
            CESEnum_BaseType bt;
            CESType_ListFld listFld = null;
            string condTemp = "";
            string paramName = "";
            int paramNum = 0;
            for (int i = 0; i < x.CountListFld; i++)
            {
                listFld = x.ListFld(i);
                bt = (CESEnum_BaseType)listFld.BaseType;
                // Hidden, link and picture columns are never searched. Date columns are used only
                // when the keyword parses as a date, and number columns only when it parses as a
                // number.
                if (listFld.Hidden || bt == CESEnum_BaseType.esBaseTypeLink || bt == CESEnum_BaseType.esBaseTypePic)
                {
                    continue;
                }
                // 时间列和数字列过滤
                if ((bt == CESEnum_BaseType.esBaseTypeDate && !isDate) || (bt == CESEnum_BaseType.esBaseTypeNum && !isNum))
                {
                    continue;
                }
                // Placeholders are numbered from 1 only for columns actually used, for example
                // <@COND_1> and <@COND_2> for two searchable columns.
                paramNum++;
                paramName = $"<@COND_{paramNum}>";

                listFld = x.ListFld(i);
                fld = dt + "." + SqlHelper.AddSquareBrackets(listFld.RealName, st.dbmsType);

                if (!string.IsNullOrEmpty(condTemp))
                {
                    condTemp += " or ";
                }
                // Date and number columns always use "=" against the stripped value, even in the
                // default like mode.
                if (bt == CESEnum_BaseType.esBaseTypeDate && isDate)
                {
                    condTemp += $"{fld} = {paramName}";
                    DBHelper.SetCol(ref parameters, paramName, kw, CLDBCommon.ESDataTypes.adDate);
                }
                else if (bt == CESEnum_BaseType.esBaseTypeNum && isNum)
                {
                    condTemp += $"{fld} = {paramName}";
                    DBHelper.SetCol(ref parameters, paramName, kw, CLDBCommon.ESDataTypes.adNumeric);
                }
                else
                {
                    // Text columns use like with the %-wrapped keyword, or "=" in exact mode.
                    condTemp += $"{fld} {(isDef ? "like" : "=")} {paramName}";
                    DBHelper.SetCol(ref parameters, paramName, keyword, CLDBCommon.ESDataTypes.adChar);
                }
            }
            // With at least one column the clause is wrapped in brackets; otherwise the caller
            // gets an empty string and adds nothing.
            if (!string.IsNullOrEmpty(condTemp))
            {
                condTemp = "(" + SqlHelper.MakeSql(condTemp, parameters, m_oConnState.dbmsType) + ")";
            }
            return condTemp;
        }

        private string _filter2WhereClause(CESType_DataFilterCond filter)
        {
            // Today's date is taken from the database through GetSysDate, with local time as the
            // starting value, and passed to each condition.
            DateTime dtToday = DateTime.Today;
            DateTime dtNow = DateTime.Now;
            DBHelper.GetSysDate(m_oDba, ref dtToday, ref dtNow);
            string condTemp = "";
            int cond = 0;
            int condNum = filter.CondList.Count;

            CLDBCommon.cESParams Parameters = new CLDBCommon.cESParams();

            string whereCause = "";


            string itemCond = "";
            foreach (CESType_DataFilterCondItem c in filter.CondList)
            {
                // An item with no logic is set to "and"; this changes the caller's filter object.
                if (string.IsNullOrEmpty(c.Logic))
                {
                    c.Logic = "and";
                }
                // Each item is turned into SQL by Cond2WhereExpr with " or " as its join text, and
                // its parameters go into the shared Parameters set.
                condTemp = " or ";
                itemCond = SqlHelper.Cond2WhereExpr(c, ref Parameters, condTemp, dtToday, st.dbmsType);

                // The item's own brackets wrap its expression, so grouping such as (A or B) and C
                // comes from the items' LeftBracket and RightBracket.
                whereCause += c.LeftBracket;
                whereCause += itemCond;
                whereCause += c.RightBracket;
                // An item's logic joins it to the next item and is skipped after the last; items A
                // (and), B (or), C give "A and B or C".
                if (cond != condNum - 1)
                {
                    whereCause += " " + (c.Logic == "" ? "and" : c.Logic) + " ";
                }
                cond++;
            }
            // An empty condition list gives an empty string, and Execute then adds no clause for
            // it.
            if (string.IsNullOrEmpty(whereCause))
            {
                return "";
            }
            // Parameters are merged into the text for the connection's database type, and the
            // result is bracketed so it can be joined with " and ".
            whereCause = "(" + SqlHelper.MakeSql(whereCause, Parameters, m_oConnState.dbmsType) + ")";
            return whereCause;
        }
        // 转化表达式
        private string _filterXml2Expression(ESStdList x, string filter)
        {
            // Turns an XML filter into a bracketed where clause: the root's op attribute is read,
            // and each child element is converted by x._condNode2WhereExpr with the shared
            // parameters and the database date.
            if (string.IsNullOrEmpty(filter))
            {
                return "";
            }
            // LoadXml replaces any document held from an earlier call and throws on malformed
            // text.
            m_oXml.LoadXml(filter);
            XmlElement root = m_oXml.DocumentElement;
            string logi = root.GetAttribute("op");
            // The join text handed to each child is the opposite of the root op: " or " when op is
            // "and", otherwise " and ".
            string logiDefault = logi == "and" ? " or " : " and ";

            CLDBCommon.cESParams parameters = new CLDBCommon.cESParams();

            string exprWhere = "";
            string condTemp = "";
            DateTime dtToday = DateTime.Today;
            DateTime dtNow = DateTime.Now;
            DBHelper.GetSysDate(m_oDba, ref dtToday, ref dtNow);

            // Every child node is cast to XmlElement, so the root is expected to hold only
            // elements.
            foreach (XmlElement cond in root.ChildNodes)
            {
                condTemp = x._condNode2WhereExpr(cond, ref parameters, logiDefault, dtToday, st.dbmsType);
                if (string.IsNullOrEmpty(exprWhere))
                {
                    exprWhere += logi;
                }
                exprWhere += condTemp;
            }
            exprWhere = "(" + SqlHelper.MakeSql(exprWhere, parameters, m_oConnState.dbmsType) + ")";

            return exprWhere;
        }

        public IESRecordset ExecuteGrp(ESStdList x,
            int pageSize = 0, int pageNo = 1, CESType_DataFilterCond grpCond = null, string orderBy = "",
            string rtId = "", string kk = "")
        {
            try
            {
                // Group queries take only group conditions; there is no data filter or keyword
                // search here.
                string grpWhereCau = "";
                if (grpCond != null)
                {
                    grpWhereCau = _filter2WhereClause(grpCond);
                }

                IESRecordset ret = null;
                cRuleAgent o = new cRuleAgent();
                // Connects with the instance's m_sLocalDbKey rather than a per-call key as Execute
                // does.
                o.Connect(m_oConnState, "", m_sLocalDbKey);
                // This ApplySimple overload takes no row-count reference and runs GrpSpec instead
                // of ExpSpec.
                ret = o.ApplySimple(x.GrpSpec, pageSize, pageNo, grpWhereCau, orderBy, rtId, kk, null, true);
                if (ret == null)
                {
                    SetErr(o.ErrInfo);
                    return null;
                }
                // The result is decrypted whatever DsType is, while Execute decrypts only when
                // DsType is 1.
                ret = DBHelper.DataDecryptSM4_rs(ret);
                return ret;
            }
            catch (Exception ex)
            {
                SetErr("Error in StdList.ExecuteGrp: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        public bool CheckUnique(ESStdList x, ref string msg)
        {
            // _SetBO replaces all buffered values with x, so rows loaded earlier on this instance
            // are lost after this call.
            _SetBO(x);
            // Returns what MainTable.CheckUnique gives for row 0 against the StdName plus StdType
            // key; on false, msg receives the table's error description.
            bool isExists = MainTable.CheckUnique(0);
            if (!isExists)
            {
                msg = MainTable.ErrDescription;
            }
            return isExists;
        }

        //replaceDtName：修改滤表时对应
        public bool RefreshSpec(ESStdList x, IDBAccessor dba = null, string replaceDtName="", string replaceFldNames="")
        {
            // Regenerates the expression of a saved list, optionally for a renamed table or
            // fields, and writes only Filter, Expr and GrpExpr plus a template version refresh.
            // Step failures are thrown and end in the catch, which returns false.
            bool bLocalTrans = false;
            try
            {
                // A supplied accessor is joined first so this update runs in the caller's
                // transaction, together with both helpers.
                if (dba != null)
                {
                    JoinTrans(dba);
                }
                // GetSpec_ gets the replacement names, so the saved expression and filter already
                // carry the new names.
                x.GetSpec_(m_oConnState, "", "", replaceDtName, replaceFldNames);
                // Only the main table's values are cleared; the child tables are not touched by
                // this method.
                MainTable.ClearValues();
                // The id is passed as both value and original value; the object cast keeps it from
                // binding to an int row-index parameter like the one in SetFldValue(name, value,
                // i) calls.
                MainTable.SetFldValue("StdId", x.Id, (object)x.Id);
                MainTable.SetFldValue("Filter", x.Ds.DtFilter, 0, false, null, Enum_FldValueState.normal, true, false, true);
                MainTable.SetFldValue("Expr", x.ExpSpec, 0, false, null, Enum_FldValueState.normal, true, false, true);
                MainTable.SetFldValue("GrpExpr", x.GrpSpec, 0, false, null, Enum_FldValueState.normal, true, false, true);
                BeginTrans(ref bLocalTrans);
                // The column list limits the write to the three regenerated columns, for all
                // buffered rows (-1).
                if (!MainTable.Update2DB(-1, "", "Filter,Expr,GrpExpr"))
                {
                    // ThrowError is used instead of returning so the catch records the message and
                    // finally still ends the transaction.
                    ThrowError(MainTable.ErrInfo);
                }
                if (!m_oTmpRef.RefreshVer(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
                {
                    ThrowError(m_oTmpRef.ErrInfo);
                }
                return CommitTrans(ref bLocalTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in StdList.RefreshSpec: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bLocalTrans);
            }
        }

        public ESStdLists GetAll(CESType_FilterDropdown filter, bool withDetail = false, bool isEdit = true)
        {
            try
            {
                // Loads lists for a dropdown, narrowed by class and by a list of ids. In edit mode
                // only lists others may change are loaded, plus, for a given designer, that
                // designer's own other lists. Returns null on a failed load or exception.
                ESStdLists x = new ESStdLists();
                ESStdList tod = null;

                ClearValuesAndFilter();
                // ClassId 5 becomes the pattern "%.5.%", which matches every Path containing
                // ".5.".
                if (filter.ClassId != 0)
                {
                    MainTable.SetFilter("Path", $"%.{filter.ClassId}.%", "like");
                }
                // Ids such as "3,8" become StdId in (3, 8); a non-numeric part throws and the
                // catch returns null.
                if (!string.IsNullOrEmpty(filter.Ids))
                {
                    string[] Ids = filter.Ids.Split(',');
                    MainTable.SetFilter("StdId", int.Parse(Ids[0]), "in");
                    for (int jj = 1; jj < Ids.Length; jj++)
                    {
                        MainTable.AddValue2Filter("StdId", int.Parse(Ids[jj]));
                    }
                }

                // Outside edit mode every list passing the class and id filters is loaded;
                // withDetail is passed inverted as GetList's last argument in every call here.
                if (!isEdit)
                {
                    if (!GetList(true, false, "", !withDetail))
                    {
                        return null;
                    }
                }
                else
                {
                    // In edit mode the first query loads only lists with OtherCanUpd = 1.
                    MainTable.SetFilter("OtherCanUpd", 1);
                    if (!GetList(true, false, "", !withDetail))
                    {
                        return null;
                    }
                    // With a designer id, a second query loads that designer's lists with
                    // OtherCanUpd = 0 and passes true as GetList's second argument, where the
                    // first query passed false.
                    if(filter.DesignerId != 0)
                    {
                        MainTable.SetFilter("OtherCanUpd", 0);
                        MainTable.SetFilter("CreUId", filter.DesignerId);
                        if (!GetList(true, true, "", !withDetail))
                        {
                            return null;
                        }
                    }
                }
                // Every loaded main row becomes an object added under its name and id; _GetBO
                // matches child rows to each list by StdId.
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    tod = _GetBO(i);
                    x.Add(tod.Name, tod, tod.Id);
                }
                return x;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESStdListRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        internal new int FromXml_(XmlElement node, string stdName, ref ESStdList stdList)
        {
            // An existing list with this name wins: it is returned through stdList and nothing is
            // imported. Without a match, the XML node is imported and saved with Add.
            ESStdList x = GetOne(stdName);
            if (x != null)
            {
                stdList = x;
                return x.Id;
            }
            // The object is built from node attributes; attribute names are matched exactly, so
            // spellings such as "dsType", "Distinct" and "showByFilter" must be kept as they are.
            x = new ESStdList();

            // The new list's name comes from the node's Name attribute, not from the stdName used
            // for the lookup above.
            x.Name = Pubfunc.getNodeAttr(node, "Name", "");
            // The otherCanDesign attribute maps to OtherCanDesign, which _SetBO stores in the
            // OtherCanUpd column; only the value 1 counts as true.
            x.OtherCanDesign = Pubfunc.getNodeAttr(node, "otherCanDesign", 0) == 1;
            x.BuiltIn = Pubfunc.getNodeAttr(node, "BuiltIn", 0) == 1;
            x.BuiltInId = Pubfunc.getNodeAttr(node, "BuiltInId", 0);
            x.Ds.DtName = Pubfunc.getNodeAttr(node, "DTName", "");
            x.Ds.DsType = Pubfunc.getNodeAttr(node, "dsType", 0);
            x.Ds.DtFilter = Pubfunc.getNodeAttr(node, "dtFilter", "");
            x.Ds.UseIsNull = Pubfunc.getNodeAttr(node, "useIsNull", 0) == 1;
            x.Distinct = Pubfunc.getNodeAttr(node, "Distinct", 0) == 1;
            x.GrpType = (CESEnum_ListGrpType)Pubfunc.getNodeAttr(node, "hasGrp", 0);
            x.ShowByFilter = Pubfunc.getNodeAttr(node, "showByFilter", 0) == 1;
            x.NoPage = Pubfunc.getNodeAttr(node, "NoPage", 0) == 1;
            x.RepeatSel = Pubfunc.getNodeAttr(node, "RepeatSel", 0) == 1;
            x.PageSize = Pubfunc.getNodeAttr(node, "PageSize", 0);
            x.QryType = (CESEnum_StdListQryType)Pubfunc.getNodeAttr(node, "QryType", 0);
            x.ThumbShowInGrid = Pubfunc.getNodeAttr(node, "ThumbShowInGrid", 0) == 1;
            x.MouseEnterShowPic = Pubfunc.getNodeAttr(node, "MouseEnterShowPic", 0) == 1;
            
            // The data table is looked up by the DTName attribute through this repository's
            // accessor; if it is not found the table repository's error is thrown.
            ESDBTableRepo dtS = new ESDBTableRepo();
            dtS.Connect(m_oDba);
            ESDBTable dt = dtS.GetOne(x.Ds.DtName);
            if (dt == null)
            {
                ThrowError(dtS.ErrInfo);
            }
            // The table id is stored on the list, and the table's Fields resolve column names
            // below.
            x.Ds.DtId = dt.Id;


            // A class path, when present, is imported through ESStdClassRepo and its id kept; an
            // empty classFullName leaves ClassId at its default.
            x.ClassFullName = Pubfunc.getNodeAttr(node, "classFullName", "");
            if (!string.IsNullOrEmpty(x.ClassFullName))
            {
                ESStdClassRepo classS = new ESStdClassRepo();
                classS.Connect(m_oConnState);
                x.ClassId = classS.Import(x.ClassFullName,CESEnum_StdType.stdList);
            }

            string fldName = "";
            CESType_ListFld fld = null;
            // The columns are read from the ListFlds child element, and each child of it becomes
            // one column.
            XmlElement flds = (XmlElement)node.SelectSingleNode("ListFlds");
            fld = null;
            fldName = "";
            ESDBField fd = null;
            ESStdTreeRepo tree = new ESStdTreeRepo();
            tree.Connect(m_oConnState);
            // Each child is cast to XmlElement, so ListFlds is expected to hold only elements.
            foreach (XmlElement item in flds.ChildNodes)
            {
                fld = new CESType_ListFld();
                fldName = Pubfunc.getNodeAttr(item, "FldName", "");
                fld.FldName = fldName;
                fld.DispName = Pubfunc.getNodeAttr(item, "dispName", "");
                fld.Hidden = Pubfunc.getNodeAttr(item, "Hidden", 0) == 1;
                fld.IsGrp = Pubfunc.getNodeAttr(item, "isGrp", 0) == 1;
                fld.IsReturnText = Pubfunc.getNodeAttr(item, "isReturnText", 0) == 1;
                fld.OrdType = (CESEnum_OrdType)Pubfunc.getNodeAttr(item, "OrdType", 0);

                // The column name is resolved against the data table's fields, and a name not
                // found there gives FldId 0.
                fd = dt.Fields.Item(fldName);
                fld.FldId = fd == null ? 0 : fd.Id;
                fld.DispTotal = Pubfunc.getNodeAttr(item, "dispTotal", 0) == 1;
                fld.TreeName = Pubfunc.getNodeAttr(item, "TreeName", "");
                // A column with a TreeName imports its tree from the node's last child through
                // ESStdTreeRepo.FromXml_, and TreeFldId is read only in that case.
                if (!string.IsNullOrEmpty(fld.TreeName))
                {
                    XmlElement treeXml = (XmlElement)item.LastChild;
                    fld.TreeId = tree.FromXml_(treeXml, fld.TreeName);
                    fld.TreeFldId = Pubfunc.getNodeAttr(item, "TreeFldId", 0);
                }
                // Columns whose field was not found (FldId 0) are dropped rather than saved.
                if (fld.FldId != 0)
                {
                    x.AddListFld(fld);
                }
            }

            // Add assigns the new id and writes everything in its own transaction; a failure is
            // thrown with its error, and there is no catch in this method, so the exception
            // reaches the caller.
            if (!Add(ref x))
            {
                ThrowError(ErrInfo);
            }
            stdList = x;
            return x.Id;
        }
    }
}
