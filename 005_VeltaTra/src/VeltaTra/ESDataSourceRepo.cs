/*
 * Stores data source definitions in the ES_DataSource table and lists the tables and columns that
 * each source exposes. Init_ declares three table shapes: the main table, a child table
 * ES_DataTable tied to it by DsId with cascading delete, and a summary view ES_v_DataSource that
 * decides whether a source may be deleted. _SetBO and _GetBO copy values between a cESDataSource
 * and a numbered row of MainTable. The add, update, delete and register methods clear old values,
 * open a transaction, write and commit; on failure they record the error with SetErr and return
 * null or false. The discovery methods send catalog queries through linked servers, turn the rows
 * into DDTables or DDColumns with a base type and a mapped type for each column, and build the
 * qualified name used to reach a table.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;

namespace VeltaTra
{
    public class ESDataSourceRepo:BOSet
    {
        /// <summary>
        /// Helper chosen by the DBMS type of the connection state. Connect creates it, and
        /// CheckValid uses it to ask whether a database or linked server exists, so it stays null
        /// until Connect has run.
        /// </summary>
        private IDBM20 m_oDbm;

        /// <summary>
        /// Calls Init_ in the constructor so the table layout exists before any method sets filters
        /// or reads fields.
        /// </summary>
        public ESDataSourceRepo()
        {
            Init_();
        }

        /// <summary>
        /// The `new` modifier hides BOSet.Connect instead of overriding it. A call made through a
        /// BOSet-typed reference therefore runs only the base version and leaves m_oDbm unset.
        /// </summary>
        public new void Connect(CESTypeConnState st,string otherDB="",string localDbKey="")
        {
            base.Connect(st, otherDB, localDbKey);
            // The base connection is made first, then the helper is built from st.dbmsType and
            // connected with the same state, so both talk to the same server.
            m_oDbm = IDBMFactory.CreateIDBM(st.dbmsType, st);
            m_oDbm.Connect(st);
        }

        #region Table结构初始化，BOset 初始化

        /// <summary>
        /// Declares the field layout that every other method here depends on: the main data source
        /// table, the child table of its tables, and the summary view. The field names given here
        /// are the exact keys used later by SetFldValue, GetFldValue and SetFilter.
        /// </summary>
        protected override void Init_()
        {
            // 基础数据表对象+-------------------------------------------
            this.SetMainTable("ES_DataSource","","","","","");
            // DsId is the only main-table field that gets true in the sixth argument. It is also
            // the column that GetOne(int), Delete and CheckValid use to find a row.
            AddFldInMain("DsId", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("DsName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("DsType", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("DbmsType", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("DataSrc", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Port", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UId", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Pwd", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Db", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("LnkServerName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("SubType", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("SupportTrans", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("CreTime", ESDataTypes.esDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // _SetBO never writes State. Only CheckValid sets it, and _GetBO turns it into
            // InDoubt.
            AddFldInMain("State", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("JoinType", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdTime", ESDataTypes.esDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Provider", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

            // DsName is registered as an alternate key. GetOne(string) looks rows up by it, and
            // CheckUnique checks it through MainTable.CheckUnique.
            MainTable.AddAk("DsName");

            // 基础数据表表对象+-------------------------------------------
            this.AddSubTable("ES_DataTable", "", "","", false,Enum_SaveAction.none,Enum_RelaType.One2Many);
            // ES_DataTable holds one row per table of a data source, linked through its DsId
            // column. It is declared with Enum_SaveAction.none and a one-to-many relation.
            AddFldInSub("ES_DataTable", "DtId", ESDataTypes.esInteger,GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "DsId", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "DtName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "State", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "CreDate", ESDataTypes.esDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "RealName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "Schem", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "Catalog", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "RefName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2500, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "IsView", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "IfReadOnly", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "IfCanMap", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "BuiltIn", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "RefNameBak", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2500, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "CreUId", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "CreUName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "UpdUId", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "UpdUName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_DataTable", "UpdTime", ESDataTypes.esDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            // The foreign key from ES_DataTable.DsId to the main DsId uses Enum_DelAction.cascade
            // as its first action. Deleting a data source row in Delete is therefore declared to
            // cascade to its table rows.
            AddFk("ES_DataTable","DsId","DsId", Enum_DelAction.cascade,Enum_DelAction.none);

            MainTable.AddAk("DtName");

            // 基础数据表表对象+-------------------------------------------
            this.AddSubTable("ES_v_DataSource", "", "","", false,Enum_SaveAction.none,Enum_RelaType.One2Many);
            // The summary view has only DsId, DsName and NumReg. CheckCanDelete filters it by DsId
            // and refuses the delete when NumReg is above zero.
            AddFldInSub("ES_v_DataSource", "DsId", ESDataTypes.esInteger, "", "", 0, false,CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_v_DataSource", "DsName", ESDataTypes.esVarChar, "", "", 50, false,CESEnum_SysId.none, false, "",true, "", false, false, false, false);
            AddFldInSub("ES_v_DataSource", "NumReg", ESDataTypes.esInteger, "", "", 0, false,CESEnum_SysId.none, false, "",true, "", false, false, false, false);

        }

        // BOSet与Bo的转换---------------------------------------------
        private void _SetBO(cESDataSource source,int index = 0)
        {
            // DsId and DsName are written with both the current value and the _0 value that _GetBO
            // saved. Every other field gets only the current value. All values go to the row at
            // index, which defaults to 0.
            MainTable.SetFldValue("DsId", source.Id, source.Id_0, index);
            MainTable.SetFldValue("DsName", source.Name, source.Name_0, index);
            MainTable.SetFldValue("DsType", source.DsType, index);
            MainTable.SetFldValue("DbmsType", source.DbmsType, index);
            MainTable.SetFldValue("DataSrc", source.DataSrc, index);
            MainTable.SetFldValue("Port", source.Port, index);
            MainTable.SetFldValue("UId", source.UId, index);
            MainTable.SetFldValue("Pwd", source.Pwd, index);
            MainTable.SetFldValue("Db", source.Db, index);
            MainTable.SetFldValue("SubType", source.SubType, index);
            // A CreTime still at DateTime.MinValue means the object never got a time. The row then
            // gets the current time instead. This happens on every save path, Update included.
            if (source.CreTime == DateTime.MinValue)
                MainTable.SetFldValueCurrentTime("CreTime", index);
            else
                MainTable.SetFldValue("CreTime", source.CreTime, index);
            // The linked server name is derived here instead of read from the object. If
            // SqlHomeInst is true it is stored as an empty string; otherwise it is the source
            // Name, for example "Sales" gives "Sales". Delete removes a linked server only when
            // this stored value is non-empty.
            MainTable.SetFldValue("LnkServerName", source.SqlHomeInst ? "" : source.Name, index);
            // TransType and JoinType are stored as their integer values. _GetBO casts them back to
            // the enums, so the enum numbering must stay stable for existing rows to read
            // correctly.
            MainTable.SetFldValue("SupportTrans", (int)source.TransType, index);
            MainTable.SetFldValue("JoinType", (int)source.JoinType, index);
            MainTable.SetFldValue("Provider", source.Provider, index);
        }

        /// <summary>
        /// Builds a data source from the row at index. ExistsInDB is set to true, so a later
        /// RegisterFDS on this object takes the Update branch.
        /// </summary>
        private cESDataSource _GetBO(int index = 0)
        {
            cESDataSource source = new cESDataSource()
            {
                ExistsInDB = true,
                Id = MainTable.GetFldValue<int>("DsId", index),
            };
            // Id_0 and Name_0 start equal to the loaded values. _SetBO and CheckUnique later pass
            // them next to the current values.
            source.Id_0 = source.Id;
            source.Name = MainTable.GetFldValue<string>("DsName", index);
            source.Name_0= source.Name;

            source.DsType = (CESEnum_DsType)MainTable.GetFldValue<int>("DsType", index);
            source.Db = MainTable.GetFldValue<string>("Db", index);
            source.DbmsType = (DBMSTypes)MainTable.GetFldValue<int>("DbmsType", index);
            source.DataSrc = MainTable.GetFldValue<string>("DataSrc", index);
            source.Port = MainTable.GetFldValue<int>("Port", index);
            source.UId = MainTable.GetFldValue<string>("UId",index);
            source.Pwd = MainTable.GetFldValue<string>("Pwd",index);
            source.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
            source.SubType = MainTable.GetFldValue<int>("SubType", index);
            // Any State other than CESEnum_JoinState.Normal, including the InDoubt value written
            // by CheckValid, makes InDoubt true.
            source.InDoubt = MainTable.GetFldValue<int>("State", index)!= (int)CESEnum_JoinState.Normal;
            source.TransType = (CESEnum_DBTransType)MainTable.GetFldValue<int>("SupportTrans", index);
            source.JoinType = (CESEnum_JoinType)MainTable.GetFldValue<int>("JoinType", index);
            source.LnkServerName = MainTable.GetFldValue<string>("LnkServerName",index);
            source.Provider = MainTable.GetFldValue<string>("Provider", index);
            return source;
        }
        #endregion


        /// <summary>
        /// Loads one data source by id. On any exception it records the message with SetErr and
        /// returns null, so callers such as Delete(int) must test for null.
        /// </summary>
        public cESDataSource GetOne(int dsId)
        {
            try
            {
                // Clears values and filters left by an earlier call. Without this, an old DsName
                // filter or field value could narrow or change this lookup.
                ClearValuesAndFilter();
                MainTable.SetFilter("DsId", dsId);
                if (!MainTable.GetOne())
                    ThrowError(MainTable.ErrInfo);
                return _GetBO();
            }
            catch(Exception e)
            {
                // Every exception ends up here, whether raised by the lookup or by _GetBO. The
                // caller sees only null and reads the reason from the error state.
                SetErr("Error in ESDataSourceRepo.GetOne:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        // 根据数据源名称返回对象
        public cESDataSource GetOne(string dsName)
        {
            try
            {
                ClearValuesAndFilter();
                // Filters on the alternate key DsName. The single expected row is read at index 0
                // by _GetBO.
                MainTable.SetFilter("DsName", dsName);
                if (!MainTable.GetOne())
                    ThrowError(MainTable.ErrInfo);
                return _GetBO();
            }
            catch(Exception e)
            {
                SetErr("Error in ESDataSourceRepo.GetOne:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        // 删除数据源。
        public bool Delete(cESDataSource ds)
        {
            // bTrans goes to BeginTrans and CommitTrans by reference, and the finally block passes
            // its final value to EndTrans. Every exit closes the transaction this way, including
            // the early return when deletion is refused and the catch path.
            bool bTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);

                // The dependency check runs before the linked server or the row is touched, so a
                // refused delete changes nothing. CheckCanDelete has already recorded message
                // 55020 when it returns false.
                if (!CheckCanDelete(ds.Id))
                    return false;

                // Home-instance sources were saved with an empty LnkServerName by _SetBO, so for
                // them no linked server removal is attempted.
                if (!string.IsNullOrEmpty(ds.LnkServerName))
                    DBHelper.RemoveLinkSvr(m_oDba, ds.LnkServerName);
                // The delete is filtered by DsId only. The ES_DataTable rows are covered by the
                // cascade declared on the foreign key in Init_.
                MainTable.SetFilter("DsId", ds.Id);
                if (!MainTable.Delete())
                    ThrowError(MainTable.ErrInfo);
                // Writes a user-operation log entry from message resources 55002 and 55003,
                // replacing "@" in the second with the bracketed source name, so "Sales" appears
                // as "[Sales]". The session and application number come from st.loginInfo, and the
                // initializer sets LogType to 1.
                DBHelper.LogAction(new ESLogItem(ResourceExternal.Name(55002), ResourceExternal.Name(55003).Replace("@", "[" + ds.Name + "]"), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation)
                {
                    SesId = st.loginInfo.sesId,
                    AppNo = st.loginInfo.appNo,
                    LogType = 1
                },
                m_oDba, st);
                // The result of the commit is the result of the delete. The row removal, linked
                // server removal and log entry all sit inside this one transaction.
                return CommitTrans(ref bTrans);
            }
            catch(Exception e)
            {
                SetErr("Error in ESDataSourceRepo.Delete:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally { EndTrans(bTrans); }
        }


        // 删除整个数据源
        public bool Delete(int dsId)
        {
            // Loads the full record first, because Delete(cESDataSource) needs its Name for the
            // log and its LnkServerName for linked server removal. If no record is found it
            // returns false and keeps the error that GetOne recorded.
            cESDataSource ds = GetOne(dsId);
            if (ds == null)
                return false;
            return Delete(ds);
        }

        /// <summary>
        /// Decides whether a data source can be removed by reading the ES_v_DataSource summary for
        /// dsId. It returns false and records message 55020 with the source name when NumReg in the
        /// first row is above zero. For example, NumReg 3 blocks the delete, while NumReg 0 or no
        /// row allows it.
        /// </summary>
        public bool CheckCanDelete(int dsId = 0)
        { 
            try
            {
                // Uses the sub table's own filter, so the main table's values and filters are left
                // as Delete set them.
                BOTable tDataSourceSum = this.SubTable("ES_v_DataSource");

                tDataSourceSum.SetFilter("DsId", dsId);
                if (!tDataSourceSum.GetList())
                    ThrowError(tDataSourceSum.ErrInfo);

                // RecordNum is tested first, so index 0 is read only when the view returned a row.
                // An id with no summary row counts as deletable.
                if (tDataSourceSum.RecordNum > 0 && tDataSourceSum.GetFldValue<int>("NumReg", 0) > 0)
                {
                    SetErr(55020, new string[1] { tDataSourceSum.GetFldValue<string>("DsName", 0) });

                    return false;
                }
                return true;
            }
            catch(Exception e)
            {
                SetErr("Error in ESDataSourceRepo.CheckCanDetele:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Inserts a new data source and returns the same object, or null on failure. A new id is
        /// always taken from the DsId system sequence and written into the object before the
        /// insert, so a failed insert leaves the object holding an id that was never saved.
        /// </summary>
        public cESDataSource Add(cESDataSource dataSource)
        {
            bool bTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                // The incoming Id is overwritten, so any id already set on the object is ignored
                // when adding.
                dataSource.Id = DBHelper.GetSysId(st, CESEnum_SysId.SysIdDsId, 1);
                _SetBO(dataSource);
                if (!MainTable.Add2DB(-1, "", true))
                    ThrowError(MainTable.ErrInfo);

                if (!CommitTrans(ref bTrans))
                    ThrowError(MainTable.ErrInfo);

                // AfterSave_ runs only after the insert and the commit have both passed, so a
                // failed save leaves the object's saved state unchanged.
                dataSource.AfterSave_();
                return dataSource;
            }
            catch(Exception e)
            {
                SetErr("Error in ESDataSourceRepo.Add:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
            finally { EndTrans(bTrans); }
        }

        /// <summary>
        /// Writes every field of the object into row 0 and updates it in one transaction. It
        /// returns the same object after AfterSave_, or null on any exception.
        /// </summary>
        public cESDataSource Update(cESDataSource dataSource)
        {
            bool bTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                // The row is found from the DsId and DsName values, each passed with its _0 value
                // by _SetBO. Because _SetBO also runs here, a CreTime left at MinValue is replaced
                // with the current time even on update.
                _SetBO(dataSource);
                if (!MainTable.Update2DB())
                    ThrowError(MainTable.ErrInfo);

                if (!CommitTrans(ref bTrans))
                    ThrowError(ErrInfo);

                dataSource.AfterSave_();
                return dataSource;
            }
            catch(Exception e)
            {
                SetErr("Error In ESDataSourceRepo.Update:" + e.Message,CESEnum_ErrType.Customed);
                return null;
            }
            finally { EndTrans(bTrans); }
        }

        /// <summary>
        /// Checks that the name is unique through the table's alternate-key check. On a clash it
        /// copies the table's error description into msg and records message 55009; any exception
        /// gives false.
        /// </summary>
        public bool CheckUnique(cESDataSource dataSource,ref string msg)
        {
            try
            {
                // Only DsName is set before the check, with the current name and Name_0 side by
                // side. Values left from earlier calls are not cleared first.
                MainTable.SetFldValue("DsName", dataSource.Name, dataSource.Name_0);
                bool bL = MainTable.CheckUnique();
                if (!bL)
                {
                    msg = MainTable.ErrDescription;
                    SetErr(55009);
                }
                return bL;
            }
            catch(Exception e)
            {
                SetErr("Error in ESDataSource.CheckUnique:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        // 检查数据源是否可用
        public bool CheckValid(cESDataSource ds)
        {
            // bTrans stays false unless the invalid branch opens a transaction, so EndTrans in
            // finally gets false when the source checks out.
            bool bTrans = false;

            try
            {
                bool valid = false;
                // A home-instance source counts as valid when its database Db exists on the server
                // that m_oDbm is connected to.
                if (ds.SqlHomeInst)
                {
                    valid = m_oDbm.CheckDbExists(ds.Db);
                }
                else
                {
                    DBMSTypes dbmsType = 0;
                    string dataSrc = "";
                    int port = 0;
                    string db = "";

                    // For other sources, the linked server named after the source is looked up,
                    // and its DBMS type, data source, port and database come back through the ref
                    // arguments.
                    if (m_oDbm.CheckLinkSvrExists(ds.Name, ref dbmsType, ref dataSrc, ref port, ref db))
                    {
                        // The types match when they are equal, or when the server reports
                        // ODBCCommon and FdsIsODBC accepts the stored type.
                        if (dbmsType == ds.DbmsType || (dbmsType == DBMSTypes.ODBCCommon && m_oDbm.FdsIsODBC(ds.DbmsType)))
                        {
                            // DataSrc, Port and Db must all match exactly, and string comparison
                            // is case-sensitive. For example, stored host1 port 1433 against a
                            // found host1 port 1434 makes the source invalid.
                            if (dataSrc == ds.DataSrc && port == ds.Port && db == ds.Db)
                            {
                                valid = true;
                            }
                        }
                    }
                }

                // An invalid source is marked InDoubt in the database, and the method returns the
                // commit result. So true means either the source checked out or the InDoubt flag
                // was saved, and false means only that an error occurred.
                if (!valid)
                {
                    ClearValuesAndFilter();
                    BeginTrans(ref bTrans);
                    // The id is written with Id_0 to find the row. The Update2DB call then writes
                    // just the DsId and State columns, leaving every other field of the row
                    // unchanged.
                    MainTable.SetFldValue("DsId", ds.Id, ds.Id_0, 0);
                    MainTable.SetFldValue("State", (int)CESEnum_JoinState.InDoubt);
                    if (!MainTable.Update2DB(-1, "DsId", "State"))
                        ThrowError(MainTable.ErrInfo);
                    // The InDoubt mark is committed on its own. The in-memory object's InDoubt
                    // property is not changed here.
                    return CommitTrans(ref bTrans);
                }
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESDataSourceRepo.CheckValid:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }

        }

        // 获取指定数据库中的FDS
        public cESDataSources GetAppFDS(string appDb = "")
        {
            try
            {
                ClearValuesAndFilter();
                // Points MainTable at the given application database before reading. An empty
                // appDb is passed on unchanged to MainTable.Connect.
                MainTable.Connect(st, appDb);
                if (!MainTable.GetList())
                    ThrowError(MainTable.ErrInfo);
                cESDataSources x = new cESDataSources();
                // Every returned row is turned into an object by _GetBO at its index. No rows
                // gives an empty collection, while an error gives null.
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x.Add(_GetBO(i));
                }
                return x;
            }
            catch(Exception e)
            {
                SetErr("Error in ESDataSourceRepo.GetAppFDS:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        // 获取所有FDS
        public cESDataSources GetAll()
        {
            try
            {
                // With all filters cleared, GetList reads every data source row. The loop below
                // copies each index into the collection.
                ClearValuesAndFilter();
                if (!MainTable.GetList())
                    ThrowError(MainTable.ErrInfo);

                cESDataSources x = new cESDataSources();
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x.Add(_GetBO(i));
                }
                return x;
            }
            catch(Exception e)
            {
                SetErr("Error in ESDataSourceRepo.GetAll:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }


        /// <summary>
        /// Creates or refreshes a data source together with its linked server, in one transaction.
        /// It returns false when the row write fails or any exception occurs.
        /// </summary>
        public bool RegisterFDS(cESDataSource x)
        {
            // A new object, or one whose Id is 0, gets its id from the DsId system sequence before
            // _SetBO copies the values, so the row and the linked server use the same id.
            if (!x.ExistsInDB || x.Id == 0)
                x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDsId, 1);
            _SetBO(x);
            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans);
                // Linked servers exist only for sources that are not home instances. Home-instance
                // sources skip straight to the row write.
                if (!x.SqlHomeInst)
                {
                    if (x.ExistsInDB)
                    {
                        // An existing source's linked server is dropped first, so it can be
                        // created again under the same name with the current host, port, database,
                        // credentials and provider.
                        DBHelper.RemoveLinkSvr(m_oDba, x.Name);
                    }

                    // The statement used to create the linked server depends on the DBMS of the
                    // repository's own connection: DM and KingBaseCom have their own helpers, and
                    // every other type uses AddLinkSvr.
                    if (m_oDba.DBMSType == DBMSTypes.DM)
                    { 
                        DBHelper.AddLinkSvr_DM(m_oDba, x.Name, x.DbmsType, x.DataSrc,
                        x.Port, x.Db, x.UId, x.Pwd, x.Provider);
                    }
                    else if (m_oDba.DBMSType == DBMSTypes.KingBaseCom)
                    {
                        DBHelper.AddLinkSvr_Kingbase(m_oDba, x.Name, x.DbmsType, x.DataSrc,
                        x.Port, x.Db, x.UId, x.Pwd, x.Provider);
                    }
                    else
                    {
                        DBHelper.AddLinkSvr(m_oDba, x.Name, x.DbmsType, x.DataSrc,
                        x.Port, x.Db, x.UId, x.Pwd, x.Provider);
                    }

                }
                // The values already placed in MainTable by _SetBO decide what is written.
                // ExistsInDB chooses between insert and update.
                bool bL = false;
                if (!x.ExistsInDB)
                {
                    // This class declares Add and Update only with a cESDataSource parameter, so
                    // these parameterless calls go to the inherited BOSet members. Those write the
                    // prepared row without taking a new id or calling AfterSave_.
                    bL = Add();
                }
                else
                {
                    bL = Update();
                }
                if (!bL)
                    return false;
                // Logs message 55006 with message 55007 filled in with the source name. The log is
                // written before the commit, so it sits in the same transaction as the row and
                // linked server changes.
                LogAction(55006, GetErrMsg(55007, new string[] { x.Name }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                bL = CommitTrans(ref bTrans);
                return bL;
            }
            catch(Exception e)
            {
                // Any exception is reported as message 55014 with the exception text. The
                // transaction is rolled back here before EndTrans runs in finally.
                SetErr(55014, new string[]{e.Message });
                RollbackTrans(ref bTrans);
                return false;
            }
            finally { EndTrans(bTrans); }

        }

        /// <summary>
        /// Lists the tables and views of a named data source. It returns the source's DBMS type and
        /// database through the ref arguments, and returns null when the name is unknown. Errors
        /// raised further down are not caught here.
        /// </summary>
        public DDTables GetNativeTables(string dsName, ref DBMSTypes dbmsType, ref string db)

        {

            cESDataSource ds = GetOne(dsName);

            if (ds == null)

                return null;

            string linkServer = "";



            // Only ForeignDB sources are read through a linked server named after the source.
            // Every other type gets an empty link name and is listed from the local server.
            if (ds.DsType == CESEnum_DsType.ForeignDB)

            {

                linkServer = dsName;

                // A SqlServer source with SubType 1 is also treated as local. For example, "Sales"
                // of that kind is listed through sp_tables on database Db instead of through a
                // linked server.
                if (ds.DbmsType == DBMSTypes.SqlServer && ds.SubType == 1)

                    linkServer = "";

            }

            // The ref outputs are set only after a source was found, so on a null return they keep
            // the caller's values.
            dbmsType = ds.DbmsType;

            db = ds.Db;

            return _GetNativeTables(linkServer, ds.Db, ds.DbmsType);

        }

        /// <summary>
        /// Routes a table listing: an empty link name goes to the local sp_tables reader. Otherwise
        /// the choice depends on the DBMS of the repository's own connection, not on the remote
        /// one.
        /// </summary>
        private DDTables _GetNativeTables(string linkServer, string db, DBMSTypes dbmsType)
        {
            DDTables x = new DDTables();
            // The local reader connects to db itself, so the remote DBMS type passed in is not
            // used on this path.
            if (string.IsNullOrEmpty(linkServer))
                _GetNativeTable_local(ref x, db);
            else
            {
                // Hosts of other types get ThrowError with an unsupported-database message.
                switch (m_oDba.DBMSType)
                {
                    case DBMSTypes.SqlServer:
                        _GetNativeTable_linkServer(ref x, linkServer, db, dbmsType);
                        break;
                    case DBMSTypes.DM:
                        _GetNativeTable_linkServer_DM(ref x, linkServer, db, dbmsType);
                        break;
                    default:
                        ThrowError("暂不支持此数据库");
                        break;
                }
            }
            return x;
        }

        // 字符串常量中的单引号转义
        private static string _sqlStr(string s)
        {
            // Doubles single quotes so a value can sit inside a SQL string literal, for example
            // it's becomes it''s. Null passes through unchanged. Values inside OPENQUERY are
            // escaped twice, because the inner statement is itself a literal: a'b becomes a''''b.
            return s == null ? s : s.Replace("'", "''");
        }

        // 方括号标识符中的右括号转义
        private static string _sqlBracket(string s)
        {
            // Doubles closing brackets so a name can sit inside [ ], for example x]y becomes
            // [x]]y]. Null passes through unchanged.
            return s == null ? s : s.Replace("]", "]]");
        }

        // MySql反引号标识符
        private static string _mySqlIdent(string s)
        {
            // Wraps a name in backticks and doubles any backtick inside it. A null name becomes
            // two backticks around nothing.
            return "`" + (s ?? "").Replace("`", "``") + "`";
        }

        //获取本地数据表的定义（MSSQL）
        private void _GetNativeTable_local(ref DDTables xs, string db)
        {
            // Builds a second connection to database db from the current connection state, because
            // sp_tables lists the objects of the database it runs in.
            CESTypeConnState st2 = m_oConnState;
            st2.db = db;

            IDBAccessor aDb = DBHelper.CreateDba(st2);
            // sp_tables runs with no parameters, so it lists every table and view of that
            // database. The `using` declaration disposes the recordset when the method returns.
            var sqlcmd = "sp_tables";
            cESParams prms = new cESParams();
            using var rst = aDb.ExecQuery(sqlcmd, prms);
            string tableType, schema, tableName;
            while (!rst.eof)
            {
                tableType = rst.get_fieldsText("TABLE_TYPE");
                schema = rst.get_fieldsText("TABLE_OWNER");
                tableName = rst.get_fieldsText("TABLE_NAME");
                // Rows from schemas SYS and INFORMATION_SCHEMA are skipped. So are types other
                // than TABLE or VIEW, and the three named system tables.
                if (schema != "SYS" && schema != "INFORMATION_SCHEMA")
                {
                    if (tableType == "TABLE" || tableType == "VIEW")
                    {
                        if (tableName != "dtproperties" && tableName != "sysconstraints" && tableName != "syssegments")
                        {
                            // Only the first letter of the type is kept, so TABLE becomes T and
                            // VIEW becomes V, the same codes the linked-server readers produce.
                            // TABLE_QUALIFIER is stored as the catalog.
                            tableType = tableType.Substring(0, 1).ToUpper();
                            xs.Add(tableName, tableType, schema, rst.get_fieldsText("TABLE_QUALIFIER"));
                        }

                    }
                }
                rst.MoveNext();
            }
        }

        //获取链接服务器上数据表的定义
        private void _GetNativeTable_linkServer(ref DDTables xs, string linkServer, string db,
            DBMSTypes dbms = DBMSTypes.SqlServer)
        {
            string sqlcmd;
            // Calls sp_tables_ex for the linked server, with the server name escaped inside an N''
            // literal.
            sqlcmd = string.Format("sp_tables_ex @table_server=N'{0}'", _sqlStr(linkServer));
            if(!string.IsNullOrEmpty(db))
            {
                // The database restriction depends on the remote DBMS. MySql, MariaDB, PostgreSQL,
                // SqlServer and KingBaseCom pass it as the catalog; the Oracle-like types,
                // ODBCCommon, DM, DB2, DB2For400 and SAPHana pass it as the schema. For example,
                // MySql with db "shop" appends ,@table_catalog=N'shop'. Other types get no
                // restriction.
                switch(dbms)
                {
                    case DBMSTypes.MySql:
                    case DBMSTypes.MariaDB:
                    case DBMSTypes.PostgreSQL:
                    case DBMSTypes.SqlServer:
                    case DBMSTypes.KingBaseCom:
                        sqlcmd += string.Format(",@table_catalog=N'{0}'", _sqlStr(db));
                        break;
                    case DBMSTypes.Oracle:
                    case  DBMSTypes.ODBCCommon:
                    case DBMSTypes.DM:
                    case DBMSTypes.esDsOracle11g:
                        sqlcmd += string.Format(",@table_schema=N'{0}'", _sqlStr(db));
                        break;
                    case DBMSTypes.DB2:
                    case DBMSTypes.DB2For400:
                    case DBMSTypes.SAPHana:
                        sqlcmd += string.Format(",@table_schema=N'{0}'", _sqlStr(db));
                        break;
                }
            }
            // rs starts as null so the finally block closes it only if the query actually returned
            // a recordset.
            IESRecordset rs = null;
            try
            {
                var p = new cESParams();
                rs = m_oDba.ExecQuery(sqlcmd, p);
                string tableType;
                while (!rs.eof)
                {
                    // The type is upper-cased before the test, so a provider that reports table or
                    // view in lower case still matches. Rows of other types are skipped.
                    tableType = rs.get_fieldsText("TABLE_TYPE").ToUpper();
                    if (tableType == "TABLE" || tableType == "VIEW")
                    {
                        // TABLE_NAME, TABLE_SCHEM and TABLE_CAT are the result columns of
                        // sp_tables_ex, stored as name, schema and catalog.
                        tableType = tableType.Substring(0, 1);
                        xs.Add(rs.get_fieldsText("TABLE_NAME"), tableType, rs.get_fieldsText("TABLE_SCHEM"), rs.get_fieldsText("TABLE_CAT"));
                    }
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }

        //获取链接达梦服务器上数据表的定义
        private void _GetNativeTable_linkServer_DM(ref DDTables xs, string linkServer, string db,
            DBMSTypes dbms = DBMSTypes.SqlServer)
        {
            // Lists remote tables when the host connection is DM, through dblink syntax
            // (object@link), with one catalog query per remote DBMS. In every branch the type
            // column is aliased as tableType, so the loop below reads one layout.
            string sqlcmd = "";
            switch (dbms)
            {
                // For a DM remote, db is the schema name: rows of type UTAB or VIEW are kept when
                // their SCHID matches the sysobjects row of type sch with that name. The link name
                // is placed without quotes or escaping, while db is escaped.
                case DBMSTypes.DM:
                    // sys.tables对应的系统视图是sysobjects.subtype$    主键列名SCHID
                    sqlcmd = "select name,subtype$ as tableType,'{1}' as schem,'' as cat";
                    sqlcmd += " from sysobjects@{0} ";
                    sqlcmd += " where subtype$ in ('UTAB','VIEW') ";
                    sqlcmd += " and SCHID=(select ID from sysobjects@{0} where type$='sch' and name='{1}')";
                    sqlcmd = string.Format(sqlcmd, linkServer, _sqlStr(db));
                    break;
                case DBMSTypes.SqlServer:
                    // For a SqlServer remote, user tables and views come from sysobjects with
                    // category 0. Schema is fixed as dbo, and db is only echoed back as the
                    // catalog.
                    sqlcmd = "select name,xtype as tableType,'dbo' as schem,'{0}' as cat from sysobjects@\"{1}\" where xtype in ('U','V') and category=0 order by name";
                    sqlcmd = string.Format(sqlcmd, _sqlStr(db), linkServer);
                    break;
                case DBMSTypes.Oracle:
                case DBMSTypes.Kingbase:
                    // Oracle and Kingbase remotes read ALL_TABLES, so only tables are listed, each
                    // labelled U. Views are not listed. An owner filter is added only when db is
                    // non-empty.
                    sqlcmd = "select table_name name,'U' tableType,owner schem,'' cat from ALL_TABLES@\"{0}\"";
                    sqlcmd = string.Format(sqlcmd, linkServer);
                    if (!string.IsNullOrEmpty(db))
                        sqlcmd += string.Format(" where owner='{0}'", _sqlStr(db));
                    sqlcmd += " order by table_name";
                    break;
                case DBMSTypes.SAPHana:
                    // For SAPHana, db is the schema name, and OBJECT_TYPE is kept only for TABLE
                    // and VIEW.
                    sqlcmd = "select OBJECT_NAME name,OBJECT_TYPE as tableType,'{1}' as schem,'' as cat";
                    sqlcmd += " from SYS.OBJECTS@\"{0}\"";
                    sqlcmd += " where schema_name='{1}' and OBJECT_TYPE in ('TABLE','VIEW')";
                    sqlcmd = string.Format(sqlcmd, linkServer, _sqlStr(db));
                    break;
                default:
                    ThrowError("暂不支持此数据库");
                    break;
            }

            IESRecordset rs = null;
            try
            {
                var p = new cESParams();
                rs = m_oDba.ExecQuery(sqlcmd, p);
                string tableType;
                while (!rs.eof)
                {
                    // Types are normalised to T or V: UTAB, U and TABLE become T, and everything
                    // else becomes V. Trim handles fixed-width codes, so a SqlServer xtype of "U "
                    // still counts as a table.
                    tableType = rs.get_fieldsText("tableType").ToUpper().Trim();
                    if (tableType == "UTAB" || tableType=="U" || tableType == "TABLE")
                    {
                        tableType = "T";
                    }
                    else
                    {
                        tableType = "V";
                    }
                    xs.Add(rs.get_fieldsText("name"), tableType, rs.get_fieldsText("schem"), rs.get_fieldsText("cat"));
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }


        // 获取Native Tab的定义
        public DDColumns GetNativeTabDef(string linkServer, DBMSTypes dbmsType, string db, string table, string schem,
            ref string linkName, ref bool canMap)
        {
            // Builds the column list of one remote table and, through the ref arguments, its
            // qualified link name and whether it can be mapped. Remote types with no case below
            // leave the list empty, but link name and mapping are still worked out.
            DDColumns x = new DDColumns();

            // Dispatch is by the remote DBMS. The link name further down, by contrast, depends on
            // DBMSType2 of the host connection.
            switch (dbmsType)
            {
                case DBMSTypes.SqlServer:
                    // A SqlServer source with no link name is read locally through
                    // sp_MShelpcolumns in db. Otherwise sp_columns_ex or the DM catalog is used.
                    if (string.IsNullOrEmpty(linkServer))
                        _GetTableDef_sqlserver_local(ref x, db, table);
                    else
                        _GetTableDef_sqlserver(ref x, linkServer, db, table,schem);
                    break;
                case DBMSTypes.Oracle:
                case DBMSTypes.Kingbase:
                    _GetTableDef_oracle(ref x, linkServer, schem, table);
                    break;
                case DBMSTypes.Access:
                    _GetTableDef_access(ref x, linkServer, table);
                    break;
                case DBMSTypes.MySql:
                    _GetTableDef_mySql(ref x, linkServer, db, table);
                    break;
                case DBMSTypes.DB2:
                    _getTableDef_DB2(ref x, linkServer, table, schem);
                    break;
                case DBMSTypes.DB2For400:
                    _getTableDef_DB2For400(ref x, linkServer, table, schem, db);
                    break;
                case DBMSTypes.DM:
                    _GetTableDef_DM(ref x, linkServer, schem, table);
                    break;
                case DBMSTypes.PostgreSQL:
                    _GetTableDef_PostgreSQL(ref x, linkServer, db, table);
                    break;
                case DBMSTypes.Sybase:
                case DBMSTypes.Sybase_Openquery:
                    _GetTableDef_sybase(ref x, linkServer, table, schem);
                    break;
                case DBMSTypes.SAPHana:
                    _getTableDef_SAPHana(ref x, linkServer, table, schem);
                    break;
            }
            // SqlServer hosts build bracketed four-part or OPENQUERY names. DM hosts build dblink
            // names with @. Any other host gets ThrowError before the mapping check.
            if (DBMSType2 == DBMSTypes.SqlServer)
                linkName = _getLinkName(dbmsType, linkServer, table, schem, db);
            else if (DBMSType2 == DBMSTypes.DM)
                linkName = _getLinkName_DM(dbmsType, linkServer, table, schem, db);
            else
            {
                ThrowError("暂不支持此数据库");
            }
            #region 可映射的设置
            // 判断节点是否可映射，规则：
            // 1. 在数据源是SqlServer时，表同时包含了EXCELSERVERRCID,EXCELSERVERRC1（可缺省）,
            // EXCELSERVERRTID,EXCELSERVERWIID,EXCELSERVERRN,EXCELSERVERCN,EXCELSERVERCHG这7个列时，可映射


            bool b = false;
            // n counts the marker columns found with the expected base type: four string columns
            // and three numeric columns.
            int n = 0;
            CESType_DDColumn aDDCol = null;
            List<int> nDels = new List<int>();
            // The loop runs from the last column to the first, so nDels collects indexes in
            // falling order. The removal below then deletes from the back and never shifts an
            // index still waiting to be removed. For example, markers at 2, 5 and 9 are removed in
            // the order 9, 5, 2.
            for (int i = x.Count - 1; i >= 0; i--)
            {
                aDDCol = x.Item(i);
                b = false;
                // Names are compared in upper case, so ExcelServerRcId matches. A marker with the
                // wrong base type does not count, and it also stays in the list.
                switch (aDDCol.columnName.ToUpper())
                {
                    case "EXCELSERVERRCID":
                        b = aDDCol.baseType == CESEnum_BaseType.esBaseTypeString;
                        break;

                    case "EXCELSERVERRC1":
                        b = aDDCol.baseType == CESEnum_BaseType.esBaseTypeString;
                        break;

                    case "EXCELSERVERRTID":
                        b = aDDCol.baseType == CESEnum_BaseType.esBaseTypeString;
                        break;

                    case "EXCELSERVERWIID":
                        b = aDDCol.baseType == CESEnum_BaseType.esBaseTypeString;
                        break;

                    case "EXCELSERVERRN":
                        b = aDDCol.baseType == CESEnum_BaseType.esBaseTypeNum;
                        break;
                    case "EXCELSERVERCN":
                        b = aDDCol.baseType == CESEnum_BaseType.esBaseTypeNum;
                        break;

                    case "EXCELSERVERCHG":
                        b = aDDCol.baseType == CESEnum_BaseType.esBaseTypeNum;
                        break;
                }
                if (b)
                {
                    n++;
                    nDels.Add(i);
                }
            }

            // All seven names must be present with the right base type, EXCELSERVERRC1 included,
            // for n to reach 7. With six or fewer the table can't be mapped and no column is
            // removed.
            canMap = n == 7;

            //只有表包含了全部7个列才可映射，而且所有的映射区列必须移除
            if (canMap)
            {
                // When the table can be mapped, the seven marker columns are removed from the list
                // that is returned, so callers see only the table's own data columns.
                for (int i = 0; i < nDels.Count; i++)
                {
                    x.RemoveAt(nDels[i]);
                }
            }
            #endregion
            return x;
        }

        // 获取表的定义（本地上）
        private void _GetTableDef_sqlserver_local(ref DDColumns xs, string db, string table)
        {
            // Connects to database db, because sp_MShelpcolumns describes a table of the database
            // it runs in. The table name is passed as a bound parameter, not placed in the SQL
            // text.
            CESTypeConnState st2 = m_oConnState;
            st2.db = db;

            IDBAccessor aDb = DBHelper.CreateDba(st2);
            // The ? marker is filled from the tablename parameter set below.
            var sqlcmd = "exec sp_MShelpcolumns @tablename=?";
            cESParams prms = new cESParams();
            prms.SetValue("tablename", new ESField()
            {
                value = table,
                dbFldName = "tablename",
                dbType = ESDataTypes.esVarChar
            });

            using var rst = aDb.ExecQuery(sqlcmd, prms);
            CESType_DDColumn x;
            while (!rst.eof)
            {
                x = new CESType_DDColumn();
                x.columnName = rst.get_fieldsText("col_name");
                x.typeName = rst.get_fieldsText("col_basetypename");
                x.baseType = _getBaseType(DBMSTypes.SqlServer, x.typeName);

                // Length is taken from col_prec. When that is 0, as happens for types without
                // precision, col_len is used instead. For example, precision 0 and length 50 give
                // Length 50.
                x.Length = rst.get_fieldsInt("col_prec");
                if (x.Length == 0)
                {
                    x.Length = rst.get_fieldsInt("col_len");
                }
                x.scale = rst.get_fieldsInt("col_scale");
                // Base type and mapped type both use SqlServer rules, so char types keep their
                // name with the length, and numeric or decimal keep precision and scale.
                x.mapType = _getMapType(DBMSTypes.SqlServer, x.typeName, x.Length, x.scale);
                xs.Add(x);
                rst.MoveNext();
            }
        }


        // 获取表的定义
        private void _GetTableDef_sqlserver(ref DDColumns xs, string linkServer, string db, string table, string schem)
        {
            // Runs on the repository's own connection, because the remote table is reached through
            // the link from the host.
            IDBAccessor aDb;
            aDb = m_oDba;
            string sqlcmd = "";

            cESParams prms = new cESParams();
            // SqlServer hosts call sp_columns_ex with four bound parameters: server, catalog,
            // table and schema. A DM host instead reads INFORMATION_SCHEMA.columns over the
            // dblink, with the table name escaped into the text and no parameters.
            if (DBMSType2 == DBMSTypes.SqlServer)
            {
                sqlcmd = "exec sp_columns_ex @table_server=?";
                sqlcmd += ",@table_catalog=?";
                sqlcmd += ",@table_name=?";
                sqlcmd += ",@table_schema=?";

                prms.SetValue("table_server", new ESField()
                {
                    value = linkServer,
                    dbFldName = "table_server",
                    dbType = ESDataTypes.esVarChar
                });
                prms.SetValue("table_catalog", new ESField()
                {
                    value = db,
                    dbFldName = "table_catalog",
                    dbType = ESDataTypes.esVarChar
                });
                prms.SetValue("table_name", new ESField()
                {
                    value = table,
                    dbFldName = "table_name",
                    dbType = ESDataTypes.esVarChar
                });
                prms.SetValue("table_schema", new ESField()
                {
                    value = schem,
                    dbFldName = "table_schema",
                    dbType = ESDataTypes.esVarChar
                });
            }
            else if (DBMSType2 == DBMSTypes.DM)
            {
                // The aliases make the DM result look like the sp_columns_ex layout: type_name,
                // decimal_digits and a length source chosen in the loop.
                sqlcmd = "select COLUMN_NAME, DATA_TYPE as type_name,";
                sqlcmd += " character_maximum_length,numeric_precision,";
                sqlcmd += " numeric_scale as decimal_digits,IS_NULLABLE as NULLANLE";
                sqlcmd += " from INFORMATION_SCHEMA.columns@\"{0}\" where table_name='{1}'";
                sqlcmd = string.Format(sqlcmd, linkServer, _sqlStr(table));
            }
            else
            {
                ThrowError("暂不支持此数据库");
            }

            IESRecordset rs = null;
            CESType_DDColumn x;
            try
            {
                rs = aDb.ExecQuery(sqlcmd, prms);
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    // DATA_TYPE holds the numeric type code only in the sp_columns_ex result.
                    // Under DM it is the type name, so typeNumber is set to 0 there.
                    if (DBMSType2 == DBMSTypes.SqlServer)
                    {
                        x.typeNumber = rs.get_fieldsInt("DATA_TYPE");
                    }
                    else
                    {
                        x.typeNumber = 0;
                    }
                    x.typeName = rs.get_fieldsText("TYPE_NAME");
                    x.baseType = _getBaseType(DBMSTypes.SqlServer, x.typeName);
                    // On DM, character_maximum_length is NULL for numeric types, so
                    // numeric_precision is used instead. For example, a varchar(40) gives 40, and
                    // a numeric(10,2) gives 10 from precision.
                    if (DBMSType2 == DBMSTypes.SqlServer)
                        x.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    else
                    {
                        if (rs.get_fieldIsNull("character_maximum_length"))
                        {
                            x.Length = rs.get_fieldsInt("numeric_precision");
                        }
                        else
                        {
                            x.Length = rs.get_fieldsInt("character_maximum_length");
                        }
                    }
                    x.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    // Mapping always uses SqlServer rules here, whatever the host.
                    x.mapType = _getMapType(DBMSTypes.SqlServer, x.typeName, x.Length, x.scale);
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }


        // 取表的定义
        private void _GetTableDef_sybase(ref DDColumns xs, string linkServer, string table, string schema)
        {
            // Uses sp_columns_ex on the host connection with bound parameters for server, table
            // and schema, and no catalog.
            IDBAccessor aDb;
            aDb = m_oDba;

            // The ? markers are filled in the order table_server, table_name, table_schema.
            string sqlcmd = "exec sp_columns_ex @table_server=?";
            sqlcmd += ",@table_name=?";
            sqlcmd += ",@table_schema=?";

            cESParams prms = new cESParams();
            prms.SetValue("table_server", new ESField()
            {
                value = linkServer,
                dbFldName = "table_server",
                dbType = ESDataTypes.esVarChar
            });
            prms.SetValue("table_name", new ESField()
            {
                value = table,
                dbFldName = "table_name",
                dbType = ESDataTypes.esVarChar
            });
            prms.SetValue("table_schema", new ESField()
            {
                value = schema,
                dbFldName = "table_schema",
                dbType = ESDataTypes.esVarChar
            });

            IESRecordset rs = null;
            CESType_DDColumn x;
            try
            {
                rs = aDb.ExecQuery(sqlcmd, prms);
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    x.typeNumber = rs.get_fieldsInt("DATA_TYPE");
                    x.typeName = rs.get_fieldsText("TYPE_NAME");
                    // Base types follow the shared substring rules, so the SqlServer argument
                    // matters only for LONG types.
                    x.baseType = _getBaseType(DBMSTypes.SqlServer, x.typeName);
                    x.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    x.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    // The Sybase argument goes to _getMapType, which sends Sybase to the same
                    // SqlServer mapper used above.
                    x.mapType = _getMapType(DBMSTypes.Sybase, x.typeName, x.Length, x.scale);
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }

        // 获取表的定义
        private void _GetTableDef_oracle(ref DDColumns xs, string linkServer, string db, string table)
        {
            // Reads columns of a table reached through an Oracle-family link. Here db is the owner
            // or schema. The caller passes schem into it from GetNativeTabDef.
            IDBAccessor aDb;
            aDb = m_oDba;
            string sqlcmd = "";

            // On a SqlServer host the remote statement runs inside OPENQUERY. The table and owner
            // sit in a literal inside the OPENQUERY string, so they are escaped twice, and the
            // link name is bracket-escaped.
            if (DBMSType2 == DBMSTypes.SqlServer)
            {
                if (string.IsNullOrEmpty(db))
                {
                    sqlcmd = "select * from OPENQUERY([{0}], 'select COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, NULLABLE from all_tab_columns where table_name = ''{1}''')";
                    // Without an owner, every owner's table with that name is listed, so
                    // same-named tables in several schemas all add their columns.
                    sqlcmd = string.Format(sqlcmd, _sqlBracket(linkServer), _sqlStr(_sqlStr(table)));
                }
                else
                {
                    sqlcmd = "select * from OPENQUERY([{0}], 'select COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, NULLABLE from all_tab_columns where table_name = ''{1}'' and owner= ''{2}''')";
                    sqlcmd = string.Format(sqlcmd, _sqlBracket(linkServer), _sqlStr(_sqlStr(table)), _sqlStr(_sqlStr(db)));
                }
            }
            else if (DBMSType2 == DBMSTypes.DM)
            {
                // On a DM host the columns come from ES_V_TRANS_ALL_TAB_COLUMNS over the dblink,
                // with the table escaped once. The owner condition is appended only when a schema
                // is given.
                sqlcmd = string.Format("select TABLE_NAME,OWNER,COLUMN_NAME,DATA_TYPE,DATA_LENGTH,DATA_PRECISION,DATA_SCALE,NULLABLE from ES_V_TRANS_ALL_TAB_COLUMNS@\"{0}\" WHERE TABLE_NAME='{1}'", linkServer, _sqlStr(table));
                // 有指定schemal要附加条件
                if (!string.IsNullOrEmpty(db))
                {
                    sqlcmd += string.Format(" and OWNER='{0}'", _sqlStr(db));
                }
            }
            else
            {
                ThrowError("暂不支持此数据库");
            }

            cESParams prms = new cESParams();

            IESRecordset rs = null;
            CESType_DDColumn x;
            try
            {
                rs = aDb.ExecQuery(sqlcmd, prms);
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    x.typeName = rs.get_fieldsText("DATA_TYPE");
                    x.baseType = _getBaseType(DBMSTypes.Oracle, x.typeName);
                    // A NULL DATA_PRECISION, as for character columns, makes DATA_LENGTH the
                    // length. Each value is read according to the type the recordset reports:
                    // integer, double, or text parsed with "0" as the default. For example, a
                    // VARCHAR2(40) gives 40, and a NUMBER(10,2) gives precision 10.
                    if (rs.get_fields(("DATA_PRECISION"), null) == null)
                    {
                        //ACCESS数据库将会带此字段,此处可不严格判断类型
                        if (rs.get_fieldType("DATA_LENGTH") == ESDataTypes.esInteger)
                        {
                            x.Length = rs.get_fieldsInt("DATA_LENGTH");
                        }
                        else if (rs.get_fieldType("DATA_LENGTH") == ESDataTypes.esDouble)
                        {
                            x.Length = (int)rs.get_fieldsDouble("DATA_LENGTH");
                        }
                        else
                        {
                            x.Length = int.Parse(rs.get_fieldsText("DATA_LENGTH", "0"));
                        }
                    }
                    else if (rs.get_fieldType("DATA_PRECISION") == ESDataTypes.esInteger)
                        x.Length = rs.get_fieldsInt("DATA_PRECISION");
                    else if (rs.get_fieldType("DATA_PRECISION") == ESDataTypes.esDouble)
                        x.Length = (int)rs.get_fieldsDouble("DATA_PRECISION");
                    else
                        x.Length = int.Parse(rs.get_fieldsText("DATA_PRECISION", "0"));

                    // Scale is read in the same three ways, so a NUMBER(10,2) gets scale 2.
                    if (rs.get_fieldType("DATA_SCALE") == ESDataTypes.esInteger)
                        x.scale = rs.get_fieldsInt("DATA_SCALE");
                    else if (rs.get_fieldType("DATA_SCALE") == ESDataTypes.esDouble)
                        x.scale = (int)rs.get_fieldsDouble("DATA_SCALE");
                    else
                        x.scale = int.Parse(rs.get_fieldsText("DATA_SCALE", "0"));
                    // Only the exact text Y makes the column nullable.
                    x.nullable = rs.get_fieldsText("NULLABLE") == "Y";
                    // Kingbase is routed to the Oracle mapper, so VARCHAR2, NUMBER and the other
                    // Oracle names become host types here.
                    x.mapType = _getMapType(DBMSTypes.Kingbase, x.typeName, x.Length, x.scale);
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }

        /// <summary>
        /// Reads columns of a table on an Access-type link through sp_columns_ex. It passes only
        /// server and table, since no catalog or schema is used.
        /// </summary>
        private void _GetTableDef_access(ref DDColumns xs, string linkServer, string table)
        {
            IDBAccessor aDb;
            aDb = m_oDba;

            // The ? markers are filled from table_server and table_name in that order.
            string sqlcmd = "exec sp_columns_ex @table_server=?";
            sqlcmd += ",@table_name=?";

            cESParams prms = new cESParams();
            prms.SetValue("table_server", new ESField()
            {
                value = linkServer,
                dbFldName = "table_server",
                dbType = ESDataTypes.esVarChar
            });
            prms.SetValue("table_name", new ESField()
            {
                value = table,
                dbFldName = "table_name",
                dbType = ESDataTypes.esVarChar
            });
            IESRecordset rs = null;
            CESType_DDColumn x;
            try
            {
                rs = aDb.ExecQuery(sqlcmd, prms);
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    x.typeNumber = rs.get_fieldsInt("DATA_TYPE");
                    x.typeName = rs.get_fieldsText("TYPE_NAME");
                    // The DBMS argument to _getBaseType changes only how LONG types are treated.
                    x.baseType = _getBaseType(DBMSTypes.Sybase, x.typeName);
                    x.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    x.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    x.mapType = _getMapType(DBMSTypes.Access, x.typeName, x.Length, x.scale);
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }

        // 取表的定义
        private void _GetTableDef_mySql(ref DDColumns xs, string linkServer, string db, string table)
        {
            // Reads columns of a table on a MySql link. It first asks for the server version and
            // then picks one of two column queries based on it.
            IDBAccessor aDb = m_oDba;
            IESRecordset rs = null;
            try
            {
                string sqlcmd = "";
                // 判断版本
                cESParams prms = new cESParams();
                bool ver502Pre = false;
                // The version comes from 'show variables like ''version''' run through OPENQUERY.
                // If no row comes back, version stays empty and the newer information_schema query
                // is used.
                sqlcmd = "select Value";
                sqlcmd += " FROM OPENQUERY([<linkServer>],  'show variables like ''version''')";
                sqlcmd = sqlcmd.Replace("<linkServer>", _sqlBracket(linkServer));

                rs = aDb.ExecQuery(sqlcmd, prms);
                string version = "";
                if (!rs.eof)
                {
                    version = rs.get_fieldsText("Value");
                    // A version before 5.0.2 switches to SHOW COLUMNS and marks every length as 0.
                    // Those versions are read without information_schema.
                    ver502Pre = _checkVersionPre502_(version);
                }

                // 取列定义
                if (ver502Pre)
                {
                    // SHOW COLUMNS returns Field and Type. Type already includes the size, so the
                    // mapper passes it through unchanged, and nullable is fixed to 1.
                    sqlcmd = "select Field as COLUMN_NAME,Type as type_name  ,1 as nullable";
                    sqlcmd += " FROM OPENQUERY([<linkServer>],  'show columns from <db>.<table>')";
                    sqlcmd = sqlcmd.Replace("<linkServer>", _sqlBracket(linkServer));
                    // Database and table are wrapped in backticks and then quote-escaped once,
                    // because they sit inside the OPENQUERY string literal.
                    sqlcmd = sqlcmd.Replace("<db>", _sqlStr(_mySqlIdent(db)));
                    sqlcmd = sqlcmd.Replace("<table>", _sqlStr(_mySqlIdent(table)));
                }
                else
                {
                    // The newer query reads information_schema.COLUMNS and uses isnull so
                    // character length is 0 for non-character types. Database and table are
                    // escaped twice because they sit in a literal within a literal.
                    sqlcmd = "SELECT COLUMN_NAME,DATA_TYPE as type_name,isnull(CHARACTER_MAXIMUM_LENGTH,0) as COLUMN_SIZE, ";
                    sqlcmd += "     NUMERIC_PRECISION as numeric_size ,NUMERIC_SCALE as decimal_digits,IS_NULLABLE as nullable ";
                    sqlcmd += " FROM OPENQUERY([<linkServer>], ";
                    sqlcmd += "    'select COLUMN_NAME,DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, ";
                    sqlcmd += "         NUMERIC_PRECISION, NUMERIC_SCALE,IS_NULLABLE";
                    sqlcmd += "     from information_schema.COLUMNS";
                    sqlcmd += "     where information_schema.COLUMNS.TABLE_SCHEMA=''<db>'' ";
                    sqlcmd += "         and information_schema.COLUMNS.TABLE_NAME=''<table>''' )";
                    sqlcmd = sqlcmd.Replace("<linkServer>", _sqlBracket(linkServer));
                    sqlcmd = sqlcmd.Replace("<db>", _sqlStr(_sqlStr(db)));
                    sqlcmd = sqlcmd.Replace("<table>", _sqlStr(_sqlStr(table)));
                }
                // The version recordset is closed and cleared before the second query reuses rs,
                // so the finally block closes only the column recordset.
                rs.Close();
                rs = null;
                rs = aDb.ExecQuery(sqlcmd, prms);
                CESType_DDColumn x;
                double v;
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    x.typeName = rs.get_fieldsText("TYPE_NAME");
                    x.baseType = _getBaseType(DBMSTypes.MySql, x.typeName);
                    // The older query has no size or scale columns, so Length is forced to 0 and
                    // scale is not read.
                    if (ver502Pre)
                    {
                        x.Length = 0;
                    }
                    else
                    {
                        // longtext and longblob skip the size read, so their Length stays at the
                        // value the new column object starts with.
                        if (x.typeName.ToLower() != "longtext" && x.typeName.ToLower() != "longblob")
                        {
                            v = rs.get_fieldsDouble("COLUMN_SIZE");

                            // Sizes above int.MaxValue (2147483647) are stored as 0 instead of
                            // being converted. For example, 4294967295 gives 0, while 16777215 is
                            // kept.
                            if (v > 2147483647)
                            {
                                x.Length = 0;
                            }
                            else
                            {
                                x.Length = Convert.ToInt32(v);
                            }

                        }
                        x.scale = Convert.ToInt32(rs.get_fieldsDouble("DECIMAL_DIGITS"));
                    }

                    // The real version flag is passed so the mapper returns raw type text for old
                    // servers. _getMapType, by contrast, always passes true for MySql.
                    x.mapType = _getMapType_mySql(ver502Pre, x.typeName, x.Length, x.scale);
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }

        /// <summary>
        /// 小于5.0.2
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        private bool _checkVersionPre502_(string version)
        {
            // Returns true for versions before 5.0.2. The suffix after '-' is cut off, the rest is
            // split on dots, and missing parts count as 0. For example, 5.0.1-log gives 5,0,1 and
            // returns true, 5.0.2 returns false, 4.1.22 returns true and 8.0.33 returns false.
            int main = 0;
            int minor = 0;
            int revision = 0;
            // Drops build tags such as "-log" so the last part parses as a number.
            int idx = version.IndexOf('-');
            if (idx >= 0)
                version = version.Substring(0, idx);
            // The first part must be numeric, because int.Parse throws on anything else. Later
            // parts that don't parse become 0.
            var items = version.Split('.');
            main = int.Parse(items[0]);

            int.TryParse(items[0], out main);

            if (items.Length >= 2)
            {
                int.TryParse(items[1], out minor);
            }
            if (items.Length >= 3)
            {
                int.TryParse(items[2], out revision);
            }

            // Any major version below 5 counts as older. For major 5, only minor 0 with revision 0
            // or 1 counts.
            return main < 5 || (main == 5 && minor == 0 && revision < 2);
        }

        // 取表的定义-DB2 
        private void _getTableDef_DB2(ref DDColumns xs, string linkServer, string tableName, string schem)
        {
            // Reads DB2 columns from SYSIBM.SYSCOLUMNS. The full name of that catalog table, as
            // seen through the link, comes from DBHelper.GetTableName using the DBMS type of the
            // current connection.
            IDBAccessor aDb = m_oDba;
            IESRecordset rs = null;
            try
            {
                string sqlcmd = "";
                // GetTableName decides how the catalog table is qualified through the link, so
                // this query works only where that name resolves.
                string syscoltable = DBHelper.GetTableName("SYSIBM.SYSCOLUMNS", linkServer, m_oConnState.dbmsType);

                sqlcmd = "select name as COLUMN_NAME, ";
                sqlcmd += "typename as [type_name],";
                sqlcmd += "length as COLUMN_SIZE";
                sqlcmd += ",length as numeric_size";
                sqlcmd += ",scale as decimal_digits";
                sqlcmd += ",1 as nullable";
                // Table name and creator are bound parameters in the order table_name, tabcretor.
                // Rows come out in column order (colno), and nullable is fixed to 1.
                sqlcmd += " from " + syscoltable + " where TBNAME=? and TBCREATOR=?";
                sqlcmd += " order by colno ";

                cESParams prms = new cESParams();
                prms.SetValue("table_name", new ESField { value = tableName, dbFldName = "table_name", dbType = ESDataTypes.esVarChar });
                prms.SetValue("tabcretor", new ESField { value = schem, dbFldName = "tabcretor", dbType = ESDataTypes.esVarChar });
                rs = aDb.ExecQuery(sqlcmd, prms);
                CESType_DDColumn x;
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    x.typeName = rs.get_fieldsText("TYPE_NAME");
                    x.baseType = _getBaseType(DBMSTypes.DB2, x.typeName);
                    x.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    x.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    x.mapType = _getMapType(DBMSTypes.DB2, x.typeName, x.Length, x.scale);
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }


        // 取表的定义-DB2for400 
        private void _getTableDef_DB2For400(ref DDColumns xs, string linkServer, string tableName, string schem, string db)
        {
            // Reads DB2 for i columns from the same catalog name as the DB2 reader. Here the
            // column names already follow the sp_columns layout: COLUMN_NAME, type_name,
            // COLUMN_SIZE, decimal_digits.
            IDBAccessor aDb = m_oDba;
            IESRecordset rs = null;
            try
            {
                string sqlcmd = "";
                string syscoltable = DBHelper.GetTableName("SYSIBM.SYSCOLUMNS", linkServer, m_oConnState.dbmsType);

                sqlcmd = "select COLUMN_NAME, ";
                sqlcmd += "[type_name],";
                sqlcmd += "COLUMN_SIZE";
                sqlcmd += ",COLUMN_SIZE as numeric_size";
                sqlcmd += ",decimal_digits";
                sqlcmd += ",nullable";
                // Filters by table_name and table_schem using bound parameters in that order.
                sqlcmd += " from " + syscoltable + " where table_name=? and table_schem=?";

                cESParams prms = new cESParams();
                prms.SetValue("table_name", new ESField
                {
                    value = tableName,
                    dbFldName = "table_name",
                    dbType = ESDataTypes.esVarChar
                });
                prms.SetValue("table_schem", new ESField
                {
                    value = schem,
                    dbFldName = "table_schem",
                    dbType = ESDataTypes.esVarChar
                });

                rs = aDb.ExecQuery(sqlcmd, prms);
                CESType_DDColumn x;
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    x.typeName = rs.get_fieldsText("TYPE_NAME");
                    x.baseType = _getBaseType(DBMSTypes.DB2For400, x.typeName);
                    x.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    x.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    x.mapType = _getMapType(DBMSTypes.DB2For400, x.typeName, x.Length, x.scale);
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }

        /// <summary>
        /// Reads columns of a table on a DM link from SYS.ALL_TAB_COLUMNS. isnull turns a missing
        /// DATA_LENGTH into 0.
        /// </summary>
        private void _GetTableDef_DM(ref DDColumns xs, string linkServer, string schem, string table)
        {
            IDBAccessor aDb = m_oDba;
            IESRecordset rs = null;
            try
            {
                string sqlcmd = "";

                // On a SqlServer host the catalog query runs inside OPENQUERY with table and
                // schema escaped twice. On a DM host it runs over the dblink with them escaped
                // once.
                if (DBMSType2 == DBMSTypes.SqlServer)
                {
                    sqlcmd = "SELECT COLUMN_NAME,DATA_TYPE as type_name,isnull(DATA_LENGTH,0) as COLUMN_SIZE, ";
                    sqlcmd += "     DATA_PRECISION as numeric_size ,DATA_SCALE as decimal_digits,NULLABLE  ";
                    sqlcmd += " FROM OPENQUERY([<linkServer>], ";
                    sqlcmd += "    'select  COLUMN_NAME,DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE,NULLABLE ";
                    sqlcmd += "     from SYS.ALL_TAB_COLUMNS ";
                    sqlcmd += "     where table_name = ''<table>'' and OWNER = ''<schem>''')";
                    sqlcmd = sqlcmd.Replace("<linkServer>", _sqlBracket(linkServer));
                    sqlcmd = sqlcmd.Replace("<table>", _sqlStr(_sqlStr(table)));
                    sqlcmd = sqlcmd.Replace("<schem>", _sqlStr(_sqlStr(schem)));
                }
                else if (DBMSType2 == DBMSTypes.DM)
                {

                    // Aliases match the other readers, so the loop reads TYPE_NAME, COLUMN_SIZE
                    // and DECIMAL_DIGITS.
                    sqlcmd = "select  COLUMN_NAME,DATA_TYPE as type_name, isnull(DATA_LENGTH,0) as COLUMN_SIZE, DATA_PRECISION as numeric_size, DATA_SCALE as decimal_digits,NULLABLE";
                    sqlcmd += " from SYS.ALL_TAB_COLUMNS@{0}";
                    sqlcmd += " where table_name = '{1}' and OWNER = '{2}'";
                    sqlcmd = string.Format(sqlcmd, linkServer, _sqlStr(table), _sqlStr(schem));
                }
                else
                {
                    ThrowError("暂不支持此数据库");
                }

                cESParams prms = new cESParams();

                rs = aDb.ExecQuery(sqlcmd, prms);
                CESType_DDColumn x;
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    x.typeName = rs.get_fieldsText("TYPE_NAME");

                    x.baseType = _getBaseType(DBMSTypes.DM, x.typeName);
                    // longtext skips the length read. Other types take DATA_LENGTH, which is 0
                    // when it was NULL.
                    if (x.typeName.ToLower() != "longtext")
                    {
                        x.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    }
                    x.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    x.mapType = _getMapType(DBMSTypes.DM, x.typeName, x.Length, x.scale);
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }

        /// <summary>
        /// Reads PostgreSQL columns from information_schema through OPENQUERY. Database and table
        /// are escaped twice, and a missing character length becomes 0.
        /// </summary>
        private void _GetTableDef_PostgreSQL(ref DDColumns xs, string linkServer, string db, string table)
        {
            IDBAccessor aDb = m_oDba;
            IESRecordset rs = null;
            try
            {
                string sqlcmd = "";
                // 取列定义

                sqlcmd = "SELECT COLUMN_NAME,DATA_TYPE ,isnull(CHARACTER_MAXIMUM_LENGTH,0) as COLUMN_SIZE, ";
                sqlcmd += "     NUMERIC_PRECISION as NUMERIC_SIZE ,NUMERIC_SCALE ,IS_NULLABLE  ";
                sqlcmd += " FROM OPENQUERY([<linkServer>], ";
                sqlcmd += "   'select COLUMN_NAME,DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, ";
                sqlcmd += "         NUMERIC_PRECISION, NUMERIC_SCALE,IS_NULLABLE";
                sqlcmd += "     from information_schema.COLUMNS";
                // The database is matched against TABLE_CATALOG and the table against TABLE_NAME.
                // There is no schema filter, so same-named tables in different schemas all add
                // their columns.
                sqlcmd += "     where information_schema.COLUMNS.TABLE_CATALOG=''<db>'' ";
                sqlcmd += "         and information_schema.COLUMNS.TABLE_NAME=''<table>''' )";
                sqlcmd = sqlcmd.Replace("<linkServer>", _sqlBracket(linkServer));
                sqlcmd = sqlcmd.Replace("<db>", _sqlStr(_sqlStr(db)));
                sqlcmd = sqlcmd.Replace("<table>", _sqlStr(_sqlStr(table)));

                cESParams prms = new cESParams();

                rs = aDb.ExecQuery(sqlcmd, prms);
                CESType_DDColumn x;
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    x.typeName = rs.get_fieldsText("DATA_TYPE");
                    x.baseType = _getBaseType(DBMSTypes.PostgreSQL, x.typeName);
                    if (x.typeName.ToLower() != "longtext")
                    {
                        x.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    }
                    // Scale comes from NUMERIC_SCALE, which is passed through under its own name
                    // instead of the DECIMAL_DIGITS alias used elsewhere.
                    x.scale = rs.get_fieldsInt("NUMERIC_SCALE");
                    x.mapType = _getMapType(DBMSTypes.PostgreSQL, x.typeName, x.Length, x.scale);
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }



        /// <summary>
        /// Sorts a type name into string, date or number by looking for substrings in the
        /// upper-cased name. The first match wins, and any name that matches nothing is treated as
        /// string.
        /// </summary>
        private CESEnum_BaseType _getBaseType(DBMSTypes dbms, string typeName)
        {
            CESEnum_BaseType n = CESEnum_BaseType.esBaseTypeString;
            var typeUpper = typeName.ToUpper();

            // Order decides overlaps. CHAR, TEXT and BINARY are tested before the rest, so
            // NVARCHAR2 and LONGTEXT are strings. DATETIME hits DATE and TIMESTAMP hits TIME, so
            // both are dates. BIGINT hits INT and is a number. A bare LONG is a string only when
            // DBHelper.IsOracle accepts the DBMS.
            if (typeUpper.IndexOf("CHAR") >= 0)
                n = CESEnum_BaseType.esBaseTypeString;
            else if (typeUpper.IndexOf("TEXT") >= 0)
                n = CESEnum_BaseType.esBaseTypeString;
            else if (typeUpper.IndexOf("BINARY") >= 0)
                n = CESEnum_BaseType.esBaseTypeString;
            else if (typeUpper.IndexOf("DATE") >= 0)
                n = CESEnum_BaseType.esBaseTypeDate;
            else if (typeUpper.IndexOf("TIME") >= 0)
                n = CESEnum_BaseType.esBaseTypeDate;
            else if (typeUpper.IndexOf("INT") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("NUMERIC") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("MONEY") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("NUMBER") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("FLOAT") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("REAL") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("BIT") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("DECIMAL") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("LONG") >= 0)
                if (DBHelper.IsOracle(dbms))
                    n = CESEnum_BaseType.esBaseTypeString;
                else
                    n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("SHORT") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("SINGLE") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("DOUBLE") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("BYTE") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else if (typeUpper.IndexOf("GUID") >= 0)
                n = CESEnum_BaseType.esBaseTypeNum;
            else
                n = CESEnum_BaseType.esBaseTypeString;

            return n;
        }


        /// <summary>
        /// Picks the mapper for the remote DBMS. Informix, DB2, DB2For400, DM and PostgreSQL share
        /// the PostgreSQL mapper, MySql always takes the newer-version path, and any type not
        /// listed maps to "".
        /// </summary>
        private string _getMapType(DBMSTypes dbmsType, string typeName, int length, int dec)
        {
            string x = "";
            // Each branch returns a column type string for the host database. The string for a
            // reported type also depends on its length and scale.
            switch (dbmsType)
            {
                case DBMSTypes.SqlServer:
                case DBMSTypes.Sybase:
                    x = _getMapType_sqlserver(typeName, length, dec);
                    break;
                case DBMSTypes.Oracle:
                case DBMSTypes.Kingbase:
                    x = _getMapType_oracle(typeName, length, dec);
                    break;
                // Informix is routed to _getMapType_PostgreSQL, not to _getMapType_informix.
                case DBMSTypes.Informix:
                case DBMSTypes.DB2:
                case DBMSTypes.DB2For400:
                case DBMSTypes.DM:
                case DBMSTypes.PostgreSQL:
                    x = _getMapType_PostgreSQL(typeName, length, dec);
                    break;
                case DBMSTypes.Access:
                    x = _getMapType_access(typeName, length, dec);
                    break;
                case DBMSTypes.MySql:
                    x = _getMapType_mySql(true, typeName, length, dec);
                    break;
                case DBMSTypes.SAPHana:
                    x = _getMapType_SAPHana(typeName, length, dec);
                    break;
            }
            return x;
        }

        /// <summary>
        /// Maps Oracle type names by exact, case-sensitive match. A name with no rule and no
        /// TIMESTAMP in it maps to "".
        /// </summary>
        private string _getMapType_oracle(string typeName, int length, int dec)
        {
            string tp = "";
            // CHAR, VARCHAR, VARCHAR2 and NCHAR keep the given length. NVARCHAR2 halves it, so
            // length 100 becomes nvarchar(50). DATE becomes datetime.
            if (typeName == "CHAR")
                tp = string.Format("char({0})", length);
            else if (typeName == "VARCHAR")
                tp = string.Format("varchar({0})", length);
            else if (typeName == "VARCHAR2")
                tp = string.Format("varchar({0})", length);
            else if (typeName == "NCHAR")
                tp = string.Format("char({0})", length);
            else if (typeName == "NVARCHAR2")
                tp = string.Format("nvarchar({0})", length / 2);
            else if (typeName == "DATE")
                tp = "datetime";
            else if (typeName == "NUMBER")
            {
                // A NUMBER with scale 0 keeps only precision, so NUMBER(10) becomes numeric(10),
                // while (10,2) becomes numeric(10,2). LONG maps to text, RAW and LONG RAW to
                // image, and ROWID to nvarchar(18).
                if (dec == 0)
                    tp = string.Format("numeric({0})", length);
                else
                    tp = string.Format("numeric({0},{1})", length, dec);
            }
            else if (typeName == "LONG")
                tp = "text";
            else if (typeName == "RAW")
                tp = "image";
            else if (typeName == "LONG RAW")
                tp = "image";
            else if (typeName == "ROWID")
                tp = "nvarchar(18)";
            else if (typeName.IndexOf("TIMESTAMP") >= 0)
                tp = "TIMESTAMP";
            return tp;
        }

        /// <summary>
        /// Maps SqlServer and Sybase types. Shared names are tried first; after that, char types
        /// get their length, and numeric or decimal get a clamped precision.
        /// </summary>
        private string _getMapType_sqlserver(string typeName, int length, int dec)
        {
            string tp = "";
            // A non-empty result from the shared table wins outright, so DATE, TIME and any name
            // containing DATE map to datetime.
            tp = _getMapType_public(typeName);
            if (!string.IsNullOrEmpty(tp))
                return tp;
            // Any type containing CHAR keeps its own name plus the length, for example nvarchar
            // with 50 gives nvarchar(50).
            if (typeName.ToUpper().IndexOf("CHAR") >= 0)
                tp = string.Format("{0}({1})", typeName, length);
            else if (typeName.ToUpper() == "NUMERIC" || typeName.ToUpper() == "DECIMAL")
            {
                // Precision below 0 or above 50 is replaced by 50. So decimal at length 60 gives
                // decimal(50), or decimal(50,4) with scale 4. Every other type name is returned
                // unchanged.
                if (length < 0 || length > 50)
                    length = 50;
                if (dec == 0)
                    tp = string.Format("{0}({1})", typeName, length);
                else
                    tp = string.Format("{0}({1},{2})", typeName, length, dec);
            }
            else
            {
                tp = typeName;
            }
            return tp;
        }

        /// <summary>
        /// Holds the type names every mapper shares. It matches exact upper-case names, and an
        /// empty result tells the caller to apply its own rules.
        /// </summary>
        private string _getMapType_public(string typeName)
        {
            string tp = "";
            // SHORT, INTEGER and LONG map to int. DATE and TIME map to datetime. SINGLE, DOUBLE
            // and SMALLFLOAT map to float.
            switch(typeName)
            {
                case "SHORT":
                case "INTEGER":
                case "LONG":
                    tp = "int";
                    break;
                case "DATE":
                case "TIME":
                    tp = "datetime";
                    break;
                case "SINGLE":
                case "DOUBLE":
                case "SMALLFLOAT":
                    tp = "float";
                    break;
                default:
                    // Any other name containing upper-case DATE, such as DATETIME or
                    // SMALLDATETIME, maps to datetime. Lower-case names don't match this test.
                    if (typeName.IndexOf("DATE") >= 0)
                        tp = "datetime";
                    break;
            }
            return tp;
        }

        /// <summary>
        /// Same rules as the PostgreSQL mapper without the timestamp rule: shared names first, then
        /// CHAR, then numeric types, with other names returned as they are.
        /// </summary>
        private string _getMapType_informix(string typeName, int length, int dec)
        {
            string tp = "";
            tp = _getMapType_public(typeName);
            if (!string.IsNullOrEmpty(tp))
                return tp;
            if (typeName.IndexOf("CHAR") >= 0)
            {
                // A char type longer than 8000 becomes text, for example length 10000. Shorter
                // ones keep their name and length.
                if (length > 8000)
                    tp = "text";
                else
                    tp = string.Format("{0}({1})", typeName, length);
            }
            else if (typeName == "NUMERIC" || typeName == "DECIMAL" || typeName == "MONEY")
            {
                // MONEY is renamed NUMERIC before formatting, so MONEY with length 19 and scale 4
                // becomes NUMERIC(19,4). Precision is clamped to 50 as elsewhere.
                if (typeName == "MONEY")
                    typeName = "NUMERIC";
                if (length < 0 || length > 50)
                    length = 50;
                if (dec == 0)
                    tp = string.Format("{0}({1})", typeName, length);
                else
                    tp = string.Format("{0}({1},{2})", typeName, length, dec);
            }
            else
            {
                tp = typeName;
            }
            return tp;
        }

        /// <summary>
        /// Maps types for PostgreSQL and the other DBMS types routed here. All tests match case
        /// exactly, so lower-case information_schema names such as integer or character varying
        /// pass through unchanged. The only exception is a name containing lower-case timestamp,
        /// which becomes TIMESTAMP.
        /// </summary>
        private string _getMapType_PostgreSQL(string typeName, int length, int dec)
        {
            string tp = "";
            tp = _getMapType_public(typeName);
            if (!string.IsNullOrEmpty(tp))
                return tp;
            // Upper-case char types over 8000 become text. Otherwise they keep their name plus the
            // length.
            if (typeName.IndexOf("CHAR") >= 0)
            {
                if (length > 8000)
                    tp = "text";
                else
                    tp = string.Format("{0}({1})", typeName, length);
            }
            else if (typeName == "NUMERIC" || typeName == "DECIMAL" || typeName == "MONEY")
            {
                // MONEY becomes NUMERIC, and precision outside 0 to 50 is set to 50 before
                // formatting with or without scale.
                if (typeName == "MONEY")
                    typeName = "NUMERIC";
                if (length < 0 || length > 50)
                    length = 50;
                if (dec == 0)
                    tp = string.Format("{0}({1})", typeName, length);
                else
                    tp = string.Format("{0}({1},{2})", typeName, length, dec);
            }
            else if (typeName.IndexOf("timestamp") >= 0)
                tp = "TIMESTAMP";
            else
            {
                // Names that match no rule are returned exactly as reported.
                tp = typeName;
            }
            return tp;
        }

        /// <summary>
        /// Maps Access types. It uses the shared names first, then keeps char types with their
        /// length.
        /// </summary>
        private string _getMapType_access(string typeName, int length, int dec)
        {
            string tp = "";
            tp = _getMapType_public(typeName);
            if (!string.IsNullOrEmpty(tp))
                return tp;
            // NUMERIC and DECIMAL always become float, whatever their length or scale. Other names
            // pass through.
            if (typeName.IndexOf("CHAR") >= 0)
                tp = string.Format("{0}({1})", typeName, length);
            else if (typeName == "NUMERIC" || typeName == "DECIMAL")
                tp = "float";
            else
            {
                tp = typeName;
            }
            return tp;
        }

        /// <summary>
        /// Maps MySql types to host types for one server version.
        /// </summary>
        private string _getMapType_mySql(bool ver502Pre, string typeName, int length, int dec)
        {
            // Old servers report the full type text from SHOW COLUMNS, for example varchar(20), so
            // it is returned unchanged.
            if (ver502Pre)
                return typeName;
            // Names are upper-cased first, so the exact-match rules below also work for lower-case
            // information_schema names.
            typeName = typeName.ToUpper();
            string tp = "";
            tp = _getMapType_public(typeName);
            if (!string.IsNullOrEmpty(tp))
                return tp;
            // char types keep their length, so varchar with 50 becomes VARCHAR(50). LONGTEXT has
            // no CHAR in its name and reaches its own rule, which maps it to NTEXT. Numeric and
            // decimal are clamped to 50 as in the other mappers.
            if (typeName.IndexOf("CHAR") >= 0)
                tp = string.Format("{0}({1})", typeName, length);
            else if (typeName == "NUMERIC" || typeName == "DECIMAL")
            {
                if (length < 0 || length > 50)
                    length = 50;
                if (dec == 0)
                    tp = string.Format("{0}({1})", typeName, length);
                else
                    tp = string.Format("{0}({1},{2})", typeName, length, dec);
            }
            else if (typeName == "LONGTEXT")
                tp = "NTEXT";
            else
            {
                tp = typeName;
            }
            return tp;
        }

        /// <summary>
        /// Builds the name that reaches a remote table from a SqlServer host. Depending on the
        /// remote DBMS this is a bracketed multi-part name or an OPENQUERY expression. Names go in
        /// as given, without bracket or quote escaping.
        /// </summary>
        private string _getLinkName(DBMSTypes dbms, string linkServer, string tableName, string schem, string catalog)
        {
            string linkName = "";
            switch (dbms)
            {
                // The link part is left out when the link name is empty. For example, link L,
                // catalog db, schema dbo and table t give [L].[db].[dbo].[t]. With no link and no
                // schema the result is [db]..[t].
                case DBMSTypes.SqlServer:
                    if (!string.IsNullOrEmpty(linkServer))
                        linkName = "[" + linkServer + "].";
                    linkName = linkName + "[" + catalog + "].";
                    if (!string.IsNullOrEmpty(schem))
                        linkName = linkName + "[" + schem + "]";
                    linkName = linkName + ".[" + tableName + "]";
                    break;
                case DBMSTypes.MySql:
                    //对于MySql只能使用完整格式。
                    linkName = string.Format("OPENQUERY([{0}], 'select * from  `{1}`.`{2}` ')", linkServer, catalog, tableName);
                    break;
                case DBMSTypes.DM:
                    linkName = string.Format("OPENQUERY([{0}], 'select * from  {1}.{2} ')", linkServer, catalog, tableName);
                    break;
                case DBMSTypes.PostgreSQL:
                    linkName = string.Format("OPENQUERY([{0}], 'select * from {1} ')", linkServer, tableName);
                    break;
                case DBMSTypes.Oracle:
                case DBMSTypes.Kingbase:
                    // Oracle and Kingbase use the link with an empty catalog part, so link L,
                    // schema S and table T give [L]..[S].[T].
                    linkName = "[" + linkServer + "].." ;
                    if (!string.IsNullOrEmpty(schem))
                        linkName = linkName+ "[" + schem + "]";
                    linkName = linkName + ".[" + tableName + "]";
                    break;
                case DBMSTypes.DB2:
                    linkName = "[" + linkServer + "]..";
                    if (!string.IsNullOrEmpty(schem))
                        linkName = linkName + "[" + schem + "]";
                    linkName = linkName + ".[" + tableName + "]";
                    break;
                case DBMSTypes.DB2For400:
                    linkName = string.Format("[{0}].[{1}]", linkServer, catalog);
                    if (!string.IsNullOrEmpty(schem))
                        linkName = linkName + "[" + schem + "]";
                    linkName = linkName + ".[" + tableName + "]";
                    break;
                case DBMSTypes.Sybase_Openquery:
                    linkName = string.Format("OPENQUERY([{0}], 'select * from {1} ')", linkServer, tableName);
                    break;
                case DBMSTypes.SAPHana:
                    linkName = string.Format("OPENQUERY([{0}], 'select * from  {1}.{2} ')", linkServer, catalog, SqlHelper.AddSquareBrackets(tableName, DBMSTypes.SAPHana));
                    break;
                default:
                    // Remote types with no rule of their own use the generic four-part form. The
                    // catalog is replaced by an empty part when it is missing.
                    linkName = "[" + linkServer + "].";
                    if (string.IsNullOrEmpty(catalog))
                        linkName += ".";
                    else
                        linkName = linkName + "[" + catalog + "]";
                    if (!string.IsNullOrEmpty(schem))
                        linkName = linkName + ".[" + schem + "]";
                    linkName = linkName + ".[" + tableName + "]";
                    break;
            }
            return linkName;
        }

        /// <summary>
        /// Builds the access text for a remote table from a DM host using dblink syntax. SqlServer
        /// and DM remotes get a full select statement. Oracle, Kingbase and SAPHana remotes get
        /// only an object name.
        /// </summary>
        private string _getLinkName_DM(DBMSTypes dbms, string linkServer, string tableName, string schem, string catalog)
        {
            string linkName = "";
            switch (dbms)
            {
                case DBMSTypes.SqlServer:
                    
                    // SqlServer remotes get the table name with the link in double quotes, for
                    // example select * from t@"L".
                    linkName = string.Format("select * from {0}@\"{1}\"", tableName, linkServer);
                    
                    break;

                case DBMSTypes.DM:

                    // DM remotes use catalog.table@link with the link unquoted, for example select
                    // * from C.T@L.
                    linkName = string.Format("select * from {0}.{1}@{2}", catalog, tableName, linkServer);

                    break;

                case DBMSTypes.Oracle:
                case DBMSTypes.Kingbase:
                    // The table name is upper-cased and the schema prefixed when given, so schema
                    // S, table orders and link L give S.ORDERS@"L".
                    linkName = string.Format("{0}@\"{1}\"", tableName.ToUpper(), linkServer);
                    if (!string.IsNullOrEmpty(schem))
                        linkName = schem + "." + linkName;
                    break;
                case DBMSTypes.SAPHana:
                    linkName = string.Format("{0}.{1}@\"{2}\"", schem, tableName, linkServer);
                    break;
                default:
                    linkName = "[" + linkServer + "].";
                    if (string.IsNullOrEmpty(catalog))
                        linkName += ".";
                    else
                        linkName = linkName + "[" + catalog + "]";
                    if (!string.IsNullOrEmpty(schem))
                        linkName = linkName + ".[" + schem + "]";
                    linkName = linkName + ".[" + tableName + "]";
                    break;
            }
            return linkName;
        }

        /// <summary>
        /// Reads SAPHana columns for both tables and views by joining the column lists of
        /// SYS.TABLE_COLUMNS and SYS.VIEW_COLUMNS with UNION. Missing length and scale become 0.
        /// </summary>
        private void _getTableDef_SAPHana(ref DDColumns xs, string linkServer, string tableName, string schem)
        {
            IDBAccessor aDb = m_oDba;
            IESRecordset rs = null;
            try
            {
                string sqlcmd = "";

                // On a SqlServer host the whole UNION runs inside OPENQUERY with schema and name
                // escaped twice. On a DM host both halves run over the dblink with them escaped
                // once.
                if (DBMSType2 == DBMSTypes.SqlServer)
                {
                    sqlcmd = "SELECT COLUMN_NAME, DATA_TYPE_NAME as TYPE_NAME,isnull(LENGTH,0) as COLUMN_SIZE, isnull(SCALE,0) as DECIMAL_DIGITS, IS_NULLABLE as NULLABLE";
                    sqlcmd += " from OPENQUERY([<linkServer>],  'SELECT COLUMN_NAME,DATA_TYPE_NAME,LENGTH, SCALE,IS_NULLABLE  FROM SYS.TABLE_COLUMNS WHERE SCHEMA_NAME=''<schem>''  AND TABLE_NAME=''<tableName>'' UNION SELECT COLUMN_NAME,DATA_TYPE_NAME,LENGTH, SCALE,IS_NULLABLE  FROM SYS.VIEW_COLUMNS WHERE SCHEMA_NAME=''<schem>''  AND VIEW_NAME=''<tableName>''')";
                    sqlcmd = sqlcmd.Replace("<linkServer>", _sqlBracket(linkServer));
                    sqlcmd = sqlcmd.Replace("<tableName>", _sqlStr(_sqlStr(tableName)));
                    sqlcmd = sqlcmd.Replace("<schem>", _sqlStr(_sqlStr(schem)));
                }
                else if (DBMSType2 == DBMSTypes.DM)
                {

                    sqlcmd = "SELECT COLUMN_NAME, DATA_TYPE_NAME as TYPE_NAME,isnull(LENGTH,0) as COLUMN_SIZE, isnull(SCALE,0) as DECIMAL_DIGITS, IS_NULLABLE as NULLABLE";
                    sqlcmd += " FROM SYS.TABLE_COLUMNS@\"{0}\" WHERE SCHEMA_NAME='{1}' AND TABLE_NAME='{2}'";
                    sqlcmd += " UNION ";
                    sqlcmd += "SELECT COLUMN_NAME, DATA_TYPE_NAME as TYPE_NAME,isnull(LENGTH,0) as COLUMN_SIZE, isnull(SCALE,0) as DECIMAL_DIGITS, IS_NULLABLE as NULLABLE";
                    sqlcmd += " FROM SYS.VIEW_COLUMNS@\"{0}\" WHERE SCHEMA_NAME='{1}' AND VIEW_NAME='{2}'";
                    sqlcmd = string.Format(sqlcmd, linkServer, _sqlStr(schem), _sqlStr(tableName));
                }

                
                cESParams prms = new cESParams();

                rs = aDb.ExecQuery(sqlcmd, prms);
                CESType_DDColumn x;
                while (!rs.eof)
                {
                    x = new CESType_DDColumn();
                    x.columnName = rs.get_fieldsText("COLUMN_NAME");
                    x.typeName = rs.get_fieldsText("TYPE_NAME");
                    // Base and mapped types are worked out with the DB2 argument. _getMapType
                    // sends DB2 to the PostgreSQL mapper, not to _getMapType_SAPHana.
                    x.baseType = _getBaseType(DBMSTypes.DB2, x.typeName);
                    x.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    x.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    x.mapType = _getMapType(DBMSTypes.DB2, x.typeName, x.Length, x.scale);
                    // Only the exact text TRUE makes the column nullable.
                    x.nullable = rs.get_fieldsText("NULLABLE")=="TRUE";
                    xs.Add(x);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }

        /// <summary>
        /// Maps SAPHana type names. Shared names are tried first, then the SAPHana string, decimal,
        /// date and large-object names.
        /// </summary>
        private string _getMapType_SAPHana(string typeName, int length, int dec)
        {
            string tp = "";
            tp = _getMapType_public(typeName);
            if (!string.IsNullOrEmpty(tp))
                return tp;
            // ALPHANUM and SHORTTEXT become nvarchar with the length. DECIMAL and SMALLDECIMAL
            // keep their own name with precision clamped to 50, so DECIMAL with 18 and 2 becomes
            // DECIMAL(18,2). SECONDDATE becomes DATE. BLOB, CLOB, NCLOB and VARBINARY become BLOB.
            if (typeName == "ALPHANUM" || typeName == "SHORTTEXT")
                tp = string.Format("nvarchar({0})", length);
            else if (typeName == "DECIMAL" || typeName == "SMALLDECIMAL")
            {
                tp = string.Format("DECIMAL({0})", length);
                if (length < 0 || length > 50)
                    length = 50;
                if (dec == 0)
                    tp = string.Format("{0}({1})", typeName, length);
                else
                    tp = string.Format("{0}({1},{2})", typeName, length, dec);
            }
            else if (typeName == "SECONDDATE")
            {
                tp = "DATE";
            }
            else if (typeName == "BLOB" || typeName== "CLOB" ||typeName== "NCLOB" || typeName== "VARBINARY")
                tp = "BLOB";
            else
            {
                tp = typeName;
            }
            return tp;
        }
    }
}
