/*
 * Maps data-domain records between the ES_DataDomain table (read through the ES_v_DataDomain view)
 * and ESDataDomain objects, on top of the BOSet table framework. Init_ declares the main columns
 * and three sub tables: match patterns, the data fields that use a domain, and a read-only
 * reference view. Reads set filters, load rows and then copy a row into an object with _GetBO.
 * Saves derive the storage type, assign an id for new domains and write the object back with
 * _SetBO. An update also runs _ChangeFldType, which carries a rename or type change into
 * ES_DataField and alters the physical columns inside one transaction. Most public methods begin
 * by clearing values and filters, because the table state is shared between calls on the same
 * repository.
 */
using System;
using CLDBCommon;
using Enum_ESDataTypes = CLDBCommon.ESDataTypes;

namespace ES.DataAccess
{
    /// <summary>
    /// Repository for data domains; the constructor calls Init_, so every table and field is
    /// declared before any method below sets values or filters on them.
    /// </summary>
    public class ESDataDomainRepo : BOSet
    {
        /// <summary>
        /// Base for this class's error codes; the only code defined here works out as 4400 + 6 =
        /// 4406.
        /// </summary>
        const int cstErrStart = 4400;
        private enum ErrCode
        {
            /// <summary>
            /// Reported through the restrict key on ES_DataField when a domain cannot be deleted
            /// because data fields still use it.
            /// </summary>
            can_not_delete_bcz_been_used_by_field = cstErrStart + 6,
            Undefined = -1,
        }

        /// <summary>
        /// Declares the schema once, from the constructor: the main table and its columns, then the
        /// sub tables with their fields and keys; the column names used here are the ones _GetBO,
        /// _SetBO and the filters refer to.
        /// </summary>
        protected override void Init_()
        {
            // Rows are stored in ES_DataDomain and read through the ES_v_DataDomain view.
            SetMainTable("ES_DataDomain", "ES_v_DataDomain", "", "", "", "");
            //AddFlds
            AddFldInMain("DomainName", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("DomainId", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("BaseType", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("InnerType", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("L", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("D", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Remark", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("MatchPattern", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("PreDefined", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("CreUId", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("CreUName", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("CreateTime", Enum_ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdUId", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdUName", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdTime", Enum_ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("OtherCanUpd", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("IsIdentity", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("IsUrl", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("FileSizeLimit", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("FileExt", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Is2dBarcode", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("IsSignature", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("IsOCR", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_DataDomain_IsOCR), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("TimeFmt", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("LocType", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("IsMulti", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("IgnoreChar", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("AutoCompress", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // BeenUsed is declared with a different eighth argument and no display name; _GetBO
            // reads it into Used, but _SetBO never writes it.
            AddFldInMain("BeenUsed", Enum_ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            //AddSubTables
            AddSubTable("ES_DomainMatch", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_DomainMatch", "DomainName", Enum_ESDataTypes.DtString, "", "", 100, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_DomainMatch", "Pattern", Enum_ESDataTypes.DtString, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_DomainMatch", "UpdTime", Enum_ESDataTypes.dtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Links match rows to their domain through DomainName, with cascade given for both key
            // actions.
            AddFk("ES_DomainMatch", "DomainName", "DomainName", Enum_DelAction.cascade, Enum_DelAction.cascade);

            // The data fields that use a domain; its save action is none, so it is written only
            // through the explicit Update2DB call in _ChangeFldType.
            AddSubTable("ES_DataField", "ES_v_DataField", GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_DataField", "DataType", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "BaseType", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "InnerType", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "L", Enum_ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "TabRealName", Enum_ESDataTypes.DtString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "FldRealName", Enum_ESDataTypes.DtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "State", Enum_ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "IsView", Enum_ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "BuiltIn", Enum_ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "DsId", Enum_ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "IsPk", Enum_ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "NotNull", Enum_ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataField", "UpdTime", Enum_ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            //AddFKs for AddSubTables
            AddRestrictFk("ES_DataField", (int)ErrCode.can_not_delete_bcz_been_used_by_field, "DomainName", "DataType");

            // A read-only view of where a domain is referenced; only GetRefInfo queries it.
            AddSubTable("ES_v_Rtfs", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_Rtfs", "RtName", Enum_ESDataTypes.DtString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_Rtfs", "DtName", Enum_ESDataTypes.DtString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_Rtfs", "FldName", Enum_ESDataTypes.DtString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_Rtfs", "DataType", Enum_ESDataTypes.DtString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        }

        /// <summary>
        /// Fills m_oPureObj from row 0 of the main table after the framework has loaded a row.
        /// </summary>
        protected override void GetBO_()
        {
            m_oPureObj = _GetBO();
        }

        /// <summary>
        /// Builds a domain object from main-table row index. Integer flags count as true only when
        /// the stored value is exactly 1. Name_0 and InnerType_0 keep the loaded values, so
        /// _ChangeFldType can later tell a rename or type change from an unchanged domain.
        /// </summary>
        private ESDataDomain _GetBO(int index = 0)
        {
            var b = new ESDataDomain
            {
                ExistsInDB = true,
                Name = MainTable.GetFldValue<string>("DomainName", index),
            };
            b.Name_0 = b.Name;
            b.Id = MainTable.GetFldValue<int>("DomainId", index);
            // The integer is cast to the enum without a range check, so a stored value outside the
            // enum still comes through as that number.
            b.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", index);
            b.InnerType = MainTable.GetFldValue<string>("InnerType", index);
            b.InnerType_0 = b.InnerType;
            b.DataLen = MainTable.GetFldValue<int>("L", index);
            b.DataDec = MainTable.GetFldValue<int>("D", index);
            b.Description = MainTable.GetFldValue<string>("Remark", index);

            b.MatchPattern = MainTable.GetFldValue<string>("MatchPattern", index);
            b.PreDefined = MainTable.GetFldValue<int>("PreDefined", index) == 1;
            b.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            b.CreUName = MainTable.GetFldValue<string>("CreUName", index);

            b.CreTime = MainTable.GetFldValue<DateTime>("CreateTime", index);
            b.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            b.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            b.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);

            b.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", index) == 1;
            b.IsIdentity = MainTable.GetFldValue<int>("IsIdentity", index) == 1;
            b.IsUrl = MainTable.GetFldValue<int>("IsUrl", index) == 1;
            b.FileSizeLimit = MainTable.GetFldValue<string>("FileSizeLimit", index);
            b.FileExt = MainTable.GetFldValue<string>("FileExt", index);
            b.Is2dBarcode = MainTable.GetFldValue<int>("Is2dBarcode", index) == 1;
            b.IsSignature = MainTable.GetFldValue<int>("IsSignature", index) == 1;
            b.IsOCR = MainTable.GetFldValue<int>("IsOCR", index) == 1;
            b.TimeFmt = (CESEnum_TimeFmt)MainTable.GetFldValue<int>("TimeFmt", index);
            b.LocType = (CESEnum_LocType)MainTable.GetFldValue<int>("LocType", index);
            b.IsMulti = MainTable.GetFldValue<int>("IsMulti", index) == 1;
            b.Used = MainTable.GetFldValue<int>("BeenUsed", index) == 1;
            b.IgnoreChar = MainTable.GetFldValue<string>("IgnoreChar", index);
            b.AutoCompress = MainTable.GetFldValue<int>("AutoCompress", index) == 1;
            return b;
        }

        protected override void SetBO_()
        {
        }

        /// <summary>
        /// Writes a domain object into row index of the main table, and its match patterns into
        /// ES_DomainMatch. It first clears values and filters, so a pending filter cannot narrow
        /// the save. DomainName and InnerType are passed together with their loaded values.
        /// </summary>
        private void _SetBO(ESDataDomain x, int index = 0)
        {
            ClearValuesAndFilter();
            MainTable.SetFldValue("DomainName", x.Name, x.Name_0, index);
            MainTable.SetFldValue("DomainId", x.Id, index);
            MainTable.SetFldValue("BaseType", (int)x.BaseType, index);
            MainTable.SetFldValue("InnerType", x.InnerType, x.InnerType_0, index);
            MainTable.SetFldValue("L", x.DataLen, index);
            MainTable.SetFldValue("D", x.DataDec, index);
            MainTable.SetFldValue("Remark", x.Description, index);
            MainTable.SetFldValue("PreDefined", x.PreDefined ? 1 : 0, index);
            MainTable.SetFldValue("CreUId", x.CreUid, index);
            MainTable.SetFldValue("CreUName", x.CreUName, index);
            MainTable.SetFldValue("CreateTime", x.CreTime, index);
            MainTable.SetFldValue("UpdUId", x.UpdUid, index);
            MainTable.SetFldValue("UpdUName", x.UpdUName, index);
            MainTable.SetFldValue("UpdTime", x.UpdTime, index);
            MainTable.SetFldValue("OtherCanUpd", x.OtherCanDesign ? 1 : 0, index);
            MainTable.SetFldValue("IsIdentity", x.IsIdentity ? 1 : 0, index);
            MainTable.SetFldValue("IsUrl", x.IsUrl ? 1 : 0, index);
            MainTable.SetFldValue("FileSizeLimit", x.FileSizeLimit, index);
            MainTable.SetFldValue("FileExt", x.FileExt, index);
            MainTable.SetFldValue("Is2dBarcode", x.Is2dBarcode ? 1 : 0, index);
            MainTable.SetFldValue("IsSignature", x.IsSignature ? 1 : 0, index);
            MainTable.SetFldValue("IsOCR", x.IsOCR ? 1 : 0, index);
            MainTable.SetFldValue("TimeFmt", x.TimeFmt, index);
            MainTable.SetFldValue("LocType", x.LocType, index);
            MainTable.SetFldValue("IsMulti", x.IsMulti, index);
            MainTable.SetFldValue("IgnoreChar", x.IgnoreChar, index);
            MainTable.SetFldValue("AutoCompress", x.AutoCompress ? 1 : 0, index);
            MainTable.SetFldValue("MatchPattern", x.MatchPattern, index);
            // An empty pattern writes no match rows; otherwise each comma-separated part becomes
            // one row, e.g. "ab,cd" gives row 0 "%ab%" and row 1 "%cd%".
            if (x.MatchPattern != "")
            {
                var tab = SubTable("ES_DomainMatch");
                var matches = x.MatchPattern.Split(',');
                for (int i = 0; i < matches.Length; i++)
                {
                    tab.SetFldValue("DomainName", x.Name, i);
                    // The % wrappers make each stored pattern match anywhere inside the text
                    // compared with it in GetOne.
                    tab.SetFldValue("Pattern", "%" + matches[i] + "%", i);
                }
            }
            var oDSTab = this.SubTable("ES_DataField");
        }

        /// <summary>
        /// Object filled by GetBO_ from row 0.
        /// </summary>
        ESDataDomain m_oPureObj = new ESDataDomain();
        public ESDataDomainRepo() : base()
        {
            Init_();
        }

        /// <summary>
        /// Puts the name into row 0 and asks the main table whether it is unique; only values are
        /// cleared here, not filters.
        /// </summary>
        public bool CheckUnique(string name)
        {
            ClearValues();
            MainTable.SetFldValue("DomainName", name);
            return MainTable.CheckUnique(0);
        }

        /// <summary>
        /// Looks up a domain by DomainId and returns null when no row is found.
        /// </summary>
        public ESDataDomain GetOne(int id)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DomainId", id);
            return GetOne() ? _GetBO() : null;
        }

        /// <summary>
        /// With byName true, filters the main table on DomainName. Otherwise it filters the
        /// ES_DomainMatch patterns with "relike", so the stored pattern is matched against the
        /// given text, and passes select false to GetOne; returns null when nothing matches.
        /// </summary>
        public ESDataDomain GetOne(string nameOrPattern, bool byName = true)
        {
            ClearValuesAndFilter();
            var select = true;
            if (byName)
            {
                MainTable.SetFilter("DomainName", nameOrPattern);
            }
            else
            {
                //nameOrPattern like Pattern  i.e. 中国666888999888777666南非 like %666888999888777666%
                SubTable("ES_DomainMatch").SetFilter("Pattern", nameOrPattern, "relike");
                select = false;
            }
            return GetOne(false, "", "", select) ? _GetBO() : null;
        }

        /// <summary>
        /// Inserts or updates a domain. x is passed by ref because Save sets InnerType and, for new
        /// domains, Id on it, then calls AfterSave_ on success. Any exception is turned into false
        /// with an error text.
        /// </summary>
        public bool Save(ref ESDataDomain x)
        {
            bool bTran = false;
            try
            {
                // Predefined domains keep their stored InnerType; every other domain gets it
                // recomputed from BaseType, DataLen and DataDec for the connected DBMS.
                if (!x.PreDefined)
                {
                    x.InnerType = DBHelper.TypeSpec(x.BaseType, x.DataLen, x.DataDec, m_oDba.DBMSType);
                }
                // A domain counts as new when it was never loaded from the database or still has
                // Id 0.
                bool bAdd = !x.ExistsInDB || x.Id == 0;
                if (bAdd)
                {
                    // The new id is taken from the system id sequence before _SetBO, so the row
                    // written carries it.
                    int i = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDataDomainId);
                    x.Id = i;
                }
                _SetBO(x);
                bool b = false;
                if (bAdd)
                {
                    // The add path calls Add(true) and does not open a transaction in this method.
                    b = Add(true);
                }
                else
                {
                    // The update and the field changes share one transaction. An early return
                    // false leaves it uncommitted, and the finally block then ends it.
                    BeginTrans(ref bTran);
                    if (!this.Update()) return false;
                    if (!_ChangeFldType(x)) return false;
                    b = CommitTrans(ref bTran);
                }

                if (b)
                {
                    x.AfterSave_();
                }
                return b;
            }
            catch (Exception e)
            {
                this.SetErr($"Error in DataDomain.Save: {e.Message}");
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns and the catch path, so a
                // transaction opened above is always ended.
                EndTrans(bTran);
            }
        }

        /// <summary>
        /// Carries a renamed or retyped domain over to its data fields. It returns true at once
        /// when both the name and InnerType equal their loaded values. Otherwise it updates
        /// DataType, BaseType, InnerType and L in ES_DataField, and, only when InnerType changed,
        /// alters the physical columns.
        /// </summary>
        private bool _ChangeFldType(ESDataDomain x)
        {
            if (x.InnerType == x.InnerType_0 && x.Name == x.Name_0)
            {
                return true;
            }
            try
            {
                //////////更新 ES_DataField 的 DataType, BaseType, L 等
                var oDSTab = this.SubTable("ES_DataField");
                oDSTab.ClearValues();
                const int i = 0;
                // Row 0 holds the new name together with the old one, and Update2DB is keyed on
                // DataType, so the change reaches all field rows of the domain.
                oDSTab.SetFldValue("DataType", x.Name, x.Name_0, i);
                oDSTab.SetFldValue("BaseType", x.BaseType, i);
                oDSTab.SetFldValue("InnerType", x.InnerType, i);
                oDSTab.SetFldValue("L", x.DataLen, i);
                if (!oDSTab.Update2DB(-1, "DataType", "DataType,BaseType,InnerType,L"))
                {
                    this.SetErr(oDSTab.ErrInfo);
                    return false;
                }

                {
                    //执行SQL，并修改相关表中列的数据类型
                    if (x.InnerType == x.InnerType_0) return true;
                    oDSTab.ClearValues();
                    // Runs after the rename above, so it filters on the new name. The column
                    // change is limited to user fields (BuiltIn 0) on tables rather than views,
                    // with State 1 and DsId 0, and only when the domain's InnerType changed.
                    oDSTab.SetFilter("DataType", x.Name);
                    oDSTab.SetFilter("BuiltIn", 0);
                    oDSTab.SetFilter("IsView", 0);
                    oDSTab.SetFilter("State", 1);
                    oDSTab.SetFilter("DsId",0);
                    // Loads only the table name, the column name and the primary-key flag of each
                    // matching field.
                    if (!oDSTab.GetList(false, "TabRealName,FldRealName,IsPk"))
                    {
                        return false;
                    }

                    string strTab = "", strFld = "";
                    bool bPk = false;
                    for (int i1 = 0; i1 < oDSTab.RecordNum; i1++)
                    {
                        strTab = oDSTab.GetFldText("TabRealName", i1);
                        strFld = oDSTab.GetFldText("FldRealName", i1);
                        // Brackets are removed according to the DBMS type before the name is
                        // passed to ModifyFldType.
                        strFld = SqlHelper.RemoveBrackets(strFld, this.dba.DBMSType);
                        bPk = oDSTab.GetFldValue<int>("IsPk", i1)==1;
                        // Each column is altered in the base table and again in its "_wi" and
                        // "_bak" companions, so all three keep the same type.
                        DBHelper.ModifyFldType(m_oDba, strTab, strFld, strFld,x.InnerType,bPk);
                        DBHelper.ModifyFldType(m_oDba, strTab + "_wi", strFld, strFld, x.InnerType, bPk);
                        DBHelper.ModifyFldType(m_oDba, strTab + "_bak", strFld, strFld, x.InnerType, bPk);
                    }
                    return true;
                }


            }
            catch (Exception ex)
            {
                // The error is recorded and false returned, so Save returns false and its
                // transaction is ended without commit.
                SetErr(ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes the domain with this name; the restrict key on ES_DataField blocks the delete
        /// while fields still use it.
        /// </summary>
        public bool Delete(string name)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DomainName", name);
            return Delete();
        }

        /// <summary>
        /// Lists the places that refer to a domain, sorted by RtName. Only the view's own values
        /// and filters are cleared, not those of the main table.
        /// </summary>
        public IESRecordset GetRefInfo(string name)
        {
            var oTab = SubTable("ES_v_Rtfs");
            oTab.ClearValuesAndFilter();
            oTab.SetFilter("DataType", name);
            return oTab.GetRs(true, "RtName,DtName,FldName", "RtName");
        }

        /// <summary>
        /// Loads every domain, or only those whose names appear in the comma-separated names,
        /// ordered by IsIdentity, then Predefined descending, BaseType and DomainId. It returns
        /// null when the query fails, with the error copied from the main table.
        /// </summary>
        public ESDataDomains GetAll(string names = "")
        {
            var domains = new ESDataDomains();
            ClearValuesAndFilter();
            if (!string.IsNullOrEmpty(names))
            {
                MainTable.SetFilterIn("DomainName", names, false, ',');
            }
            // When the login's feature level is below 5, signature domains are left out of the
            // list.
            if (m_oConnState.loginInfo.feature < 5)
            {
                MainTable.SetFilter("IsSignature", 0);
            }
            if (!MainTable.GetList(false, "", "IsIdentity,Predefined desc,BaseType,DomainId"))
            {
                this.SetErr(MainTable.ErrInfo);
                return null;
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                var d = _GetBO(i);
                // Each domain is added under both its name and its id.
                domains.Add(d.Name, d, d.Id);
            }
            return domains;
        }



    }

    /// <summary>
    /// 引用项
    /// </summary>
    class ESDataRefItem
    {
        //构造
        public ESDataRefItem()
        {

        }

        /// <summary>种类ID</summary>
        public int ObjId = 0;
        /// <summary>种类类型</summary>
        public Enum_DataRef_ObjType ObjType = Enum_DataRef_ObjType.eObjIsDT;
        // 种类名称，eObjType = eObjIsDT，则位于ESDataType表的BaseDataType列的值
        // eObjType = eObjIsProcedure，则位于ESBusinessDefine表的dataType列的值 
        /// <summary>种类名称</summary>
        public string ObjName = "";

        //被引用的主体，一般是数据域名称。
        public string RefId = "";
        //被引用的文档或字段，需联系RefType
        public string RefName = "";
        //RefName中，文档所在存储类型名称
        public string MainRefId = "";
        //被引用的类型
        public Enum_DataRef_RefType RefType = 0;
    }

    /// <summary>
    /// DataRef引用项的集合
    /// </summary>
    class ESDataRefList : BOList<ESDataRefItem>
    {
        /// <summary>
        /// A list of ESDataRefItem values built on BOList; it adds no members of its own.
        /// </summary>
        public ESDataRefList() : base() { }
    }
}
