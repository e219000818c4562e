/*
 * Moves data-table definitions between database rows and ESDBTable objects, with Rt (template)
 * links, per-user design permissions and size figures held in sub-tables declared by Init_. List
 * and lookup methods set filters on MainTable or on a sub-table, run a base GetOne or GetList, and
 * then build each main row into an ESDBTable through _GetBO. _GetBO also attaches comma-joined Rt
 * ids and names from a map cached per table id. Save, UpdateFlds, Delete and the side-table
 * methods run inside BeginTrans, CommitTrans and EndTrans with an inTrans flag, and field rows go
 * through an ESDBFieldRepo joined to the same transaction. Other helpers build DDL for "_wi" and
 * "_bak" copies of a table, delete rows from the "_bak" copy, and read table definitions from an
 * XML document.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;

using CLDBCommon;

namespace ESTABL.CTTF
{
    /// <summary>
    /// Filters and loaded values live on the repository instance and carry over between calls, so
    /// the query methods clear the values and filters they use before setting new ones.
    /// </summary>
    public class ESDBTableRepo : cPurDtRepo
    {
        /// <summary>
        /// Maps a table id to a two-item list: item 0 holds RtIds and item 1 holds RtNames, each as
        /// a string that starts with a comma, such as ",R1,R2". The map is rebuilt only when
        /// _GetBO_Rt runs for index 0, so list loops must convert row 0 before any later row.
        /// </summary>
        private Dictionary<int, List<string>> m_hRttsMaps;

        #region "-- init -"
        /// <summary>
        /// Runs Init_ so that the sub-table and field definitions exist before any query or save
        /// uses them by name.
        /// </summary>
        public ESDBTableRepo()
        {
            Init_();
        }
        /// <summary>
        /// Calls base.Init_ first, then declares each sub-table, its fields with their data types,
        /// and a foreign key that joins it to the main table on DtId. None of the keys cascade
        /// (Enum_DelAction.none). The sub-table names given here are the strings the query methods
        /// pass later.
        /// </summary>
        protected override void Init_()
        {
            base.Init_();

            // One row per link between a table and an Rt. _GetBO_Rt groups these rows by DtId.
            this.AddSubTable("ES_v_Rtts");
            this.AddFldInSub("ES_v_Rtts", "DtId", CLDBCommon.ESDataTypes.ESDTInt);
            this.AddFldInSub("ES_v_Rtts", "RtId", CLDBCommon.ESDataTypes.ESDTString);
            this.AddFldInSub("ES_v_Rtts", "RtName", CLDBCommon.ESDataTypes.ESDTString);
            this.AddFk("ES_v_Rtts", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);

            // Pairs of tables (side 1 and side 2) linked to the same RtId, each with its name and
            // state. The key joins on DtId1, so filters on DtName1 choose the first table, and
            // DtName2 and State2 describe its partners.
            this.AddSubTable("ES_v_DtOnSameRt");
            this.AddFldInSub("ES_v_DtOnSameRt", "RtId", CLDBCommon.ESDataTypes.ESDTString);
            this.AddFldInSub("ES_v_DtOnSameRt", "DtId1", CLDBCommon.ESDataTypes.ESDTInt);
            this.AddFldInSub("ES_v_DtOnSameRt", "DtName1", CLDBCommon.ESDataTypes.ESDTString);
            this.AddFldInSub("ES_v_DtOnSameRt", "State1", CLDBCommon.ESDataTypes.ESDTInt);
            this.AddFldInSub("ES_v_DtOnSameRt", "DtId2", CLDBCommon.ESDataTypes.ESDTInt);
            this.AddFldInSub("ES_v_DtOnSameRt", "DtName2", CLDBCommon.ESDataTypes.ESDTString);
            this.AddFldInSub("ES_v_DtOnSameRt", "State2", CLDBCommon.ESDataTypes.ESDTInt);
            this.AddFk("ES_v_DtOnSameRt", "DtId", "DtId1", Enum_DelAction.none, Enum_DelAction.none);

            // Per-user permission flags Qry, Rewrite, Map and Dgn, which the GetAllForDesigner_*
            // methods test. UserId and DtId pass true as the last argument, and all six fields
            // reuse the same display name.
            this.AddSubTable("ES_v_DtDesignAcl");
            this.AddFldInSub("ES_v_DtDesignAcl", "UserId", CLDBCommon.ESDataTypes.ESDTInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_v_DtDesignAcl", "DtId", CLDBCommon.ESDataTypes.ESDTInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_v_DtDesignAcl", "Qry", CLDBCommon.ESDataTypes.ESDTInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_v_DtDesignAcl", "Rewrite", CLDBCommon.ESDataTypes.ESDTInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_v_DtDesignAcl", "Map", CLDBCommon.ESDataTypes.ESDTInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_v_DtDesignAcl", "Dgn", CLDBCommon.ESDataTypes.ESDTInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFk("ES_v_DtDesignAcl", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);

            // Size and row-count figures per table, declared with a One2Many relation and no save
            // action. Only GetUserDBTableInfo reads it.
            this.AddSubTable("ES_v_UserDBTableInfo", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "DtName");
            this.AddFldInSub("ES_v_UserDBTableInfo", "DtId", CLDBCommon.ESDataTypes.ESDTInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_v_UserDBTableInfo", "DtName", CLDBCommon.ESDataTypes.ESDTString, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_DtName));
            this.AddFldInSub("ES_v_UserDBTableInfo", "CreDate", CLDBCommon.ESDataTypes.ESDTDate, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_CreDate));
            this.AddFldInSub("ES_v_UserDBTableInfo", "MapByRtNames", CLDBCommon.ESDataTypes.ESDTString, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_MapByRtNames));
            this.AddFldInSub("ES_v_UserDBTableInfo", "RowCount", CLDBCommon.ESDataTypes.ESDTInt, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_RowCount));
            this.AddFldInSub("ES_v_UserDBTableInfo", "TotalKB", CLDBCommon.ESDataTypes.ESDTNumber, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_TotalKB));
            this.AddFldInSub("ES_v_UserDBTableInfo", "TotalMB", CLDBCommon.ESDataTypes.ESDTNumber, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_TotalMB));
            this.AddFldInSub("ES_v_UserDBTableInfo", "UsedKB", CLDBCommon.ESDataTypes.ESDTNumber, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_UsedKB));
            this.AddFldInSub("ES_v_UserDBTableInfo", "UsedMB", CLDBCommon.ESDataTypes.ESDTNumber, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_UsedMB));
            this.AddFldInSub("ES_v_UserDBTableInfo", "UnusedKB", CLDBCommon.ESDataTypes.ESDTNumber, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_UnusedKB));
            this.AddFldInSub("ES_v_UserDBTableInfo", "UnusedMB", CLDBCommon.ESDataTypes.ESDTNumber, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_UnusedMB));
            this.AddFk("ES_v_UserDBTableInfo", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);
        }
        #endregion


        #region "-- transform --
        /// <summary>
        /// Builds an ESDBTable from main-table row index. The object is marked as existing in the
        /// database, the base _GetBO0 fills its cPureDt part, and Rt links are added last. The
        /// extra cPureDt variable is needed because a ref argument must match the parameter type
        /// exactly. It refers to the same object as x.
        /// </summary>
        private ESDBTable _GetBO(int index = 0)
        {
            ESDBTable x = new ESDBTable();
            x.ExistsInDB = true;
            cPureDt dt = x;
            _GetBO0(ref dt, index);
            _GetBO_Rt(ref x, index);

            return x;
        }
        /// <summary>
        /// For index 0 this rebuilds m_hRttsMaps from every loaded ES_v_Rtts row, and later rows
        /// reuse that map. Example: rows (5, R1, Alpha) and (5, R2, Beta) store ",R1,R2" and
        /// ",Alpha,Beta", so table 5 gets MapByRtIds "R1,R2" and MapByRtNames "Alpha,Beta". A table
        /// with no link keeps its MapByRt values unchanged.
        /// </summary>
        private void _GetBO_Rt(ref ESDBTable x, int index)
        {
            List<string> hMapValue;
            if (index == 0)
            {
                var rts = SubTable("ES_v_Rtts");
                int dtId = 0;
                m_hRttsMaps = new Dictionary<int, List<string>>();
                for (int i = 0; i < rts.RecordNum; i++)
                {
                    dtId = rts.GetFldValue<int>("DtId", i);
                    if (m_hRttsMaps.ContainsKey(dtId))
                    {
                        hMapValue = m_hRttsMaps[dtId];
                        // Ids and names are appended in the same loop step, so the nth name always
                        // belongs to the nth id.
                        hMapValue[0] = hMapValue[0] + "," + rts.GetFldText("RtId", i);
                        hMapValue[1] = hMapValue[1] + "," + rts.GetFldText("RtName", i);
                    }
                    else
                    {
                        // First link seen for this DtId: the list gets exactly two items, ids
                        // first and names second, each with a leading comma.
                        hMapValue = new List<string>();
                        hMapValue.Add("," + rts.GetFldText("RtId", i));
                        hMapValue.Add("," + rts.GetFldText("RtName", i));

                        m_hRttsMaps.Add(dtId, hMapValue);
                    }
                }
            }

            if (m_hRttsMaps.ContainsKey(x.Id))
            {
                hMapValue = m_hRttsMaps[x.Id];
                // Substring(1) removes the leading comma that every entry starts with.
                x.MapByRtIds = hMapValue[0].Substring(1);
                x.MapByRtNames = hMapValue[1].Substring(1);
            }
        }
        /// <summary>
        /// Clears the current values before _SetBO0 copies x into row index, so the row holds only
        /// what comes from x.
        /// </summary>
        private void _SetBO(ESDBTable x, int index = 0)
        {
            ClearValues();
            _SetBO0(x, index);
        }
        #endregion


        #region "-- GetOne --"
        /// <summary>
        /// Filters the main table by DtId and hands off to _GetOne. The id text is used only in the
        /// not-found error.
        /// </summary>
        public ESDBTable GetOne(int dtId, bool withFlds = true, bool withRts = false, bool withVirtual = false)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DtId", dtId);
            return _GetOne(withFlds, withRts, dtId.ToString(), withVirtual);
        }
        /// <summary>
        /// Same as the id overload but matches on DtName, and the name goes into the not-found
        /// error.
        /// </summary>
        public ESDBTable GetOne(string name, bool withFlds = true, bool withRts = false, bool withVirtual = false)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DtName", name);
            return _GetOne(withFlds, withRts, name, withVirtual);
        }
        /// <summary>
        /// Builds a comma list of sub-tables to load. withFlds adds ES_DataField, withRts adds
        /// ES_v_Rtts, and when either is set ES_DtDesignAcl is appended. Example: withFlds alone
        /// gives "ES_DataField,ES_DtDesignAcl", and both false give "". Returns null when the base
        /// GetOne fails or when no main row matches.
        /// </summary>
        private ESDBTable _GetOne(bool withFlds = true, bool withRts = false, string key = "", bool withVirtual = false)
        {
            string subTableNames = "";
            if (withFlds)
            {
                subTableNames += ",ES_DataField";
            }
            if(withRts)
            {
                subTableNames += ",ES_v_Rtts";
            }
            // Unless virtual fields are wanted, the field sub-table is limited to IsVirtual 0
            // before the query runs.
            if (withFlds && !withVirtual)
            {
                SubTable("ES_DataField").SetFilter("IsVirtual", 0);
            }
            
            if(!string.IsNullOrEmpty(subTableNames))
            {
                // Drops the leading comma left by the appends above.
                subTableNames = subTableNames.Substring(1);
                subTableNames += ",ES_DtDesignAcl";
            }
            if (!GetOne(false, subTableNames, "", true))
            {
                return null;
            }

            // A query can succeed and still return no row. That case is reported as error 24100
            // with the key rather than as a query failure.
            if (MainTable.RecordNum == 0)
            {
                SetErr(24100, key);
                return null;
            }

            // Converts row 0, which also rebuilds the Rt map.
            return _GetBO();
        }
        #endregion


        #region "-- GetFlds --"
        /// <summary>
        /// Reloads only the field rows for x.Id with FldNo passed for ordering, then lets the base
        /// _GetBO_Flds fill x from them. On a query failure it copies the sub-table error and
        /// returns false.
        /// </summary>
        public bool GetFlds_(ref ESDBTable x)
        {
            var flds = SubTable("ES_DataField");
            flds.ClearValuesAndFilter();
            flds.SetFilter("DtId", x.Id);
            if (!flds.GetList(false, "", "FldNo"))
            {
                SetErr(flds.ErrInfo);
                return false;
            }
            cPureDt dt = x;
            _GetBO_Flds(ref dt);

            return true;
        }
        #endregion

        #region "-- Update Fields --"
        /// <summary>
        /// Gives ids to new fields, saves each field through ESDBFieldRepo, deletes stored fields
        /// no longer in x.Fields, and for a created, non-view local table creates a primary key.
        /// With commit false it neither begins nor commits, so the caller's transaction decides.
        /// newOnly skips saving fields that already exist, but their PK columns still count.
        /// </summary>
        public bool UpdateFlds(ref ESDBTable x, bool newOnly = false, bool commit = true)
        {
            bool inTrans = false;
            try
            {
                int newNum = 0;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    // A field with Id 0 has not been given an id yet.
                    if (x.Fields[i].Id == 0)
                    {
                        newNum += 1;
                    }
                }

                int fldId = 0;
                if (newNum > 0)
                {
                    // Reserves newNum ids in one call and hands them out in field order. Example:
                    // three new fields and a returned 700 give ids 700, 701 and 702.
                    fldId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdFldId, newNum);
                    for (int i = 0; i < x.Fields.Count; i++)
                    {
                        if (x.Fields[i].Id == 0)
                        {
                            x.Fields[i].Id = fldId;
                            // New fields also get this table's id, so their rows point to it.
                            x.Fields[i].DtId = x.Id;
                            fldId += 1;
                        }
                    }
                }
                
                // Runs after the new ids are assigned, so those ids are already in the not-in list
                // and are not mistaken for unused fields. A query failure here throws, and the
                // catch below turns it into false.
                var noExistFldIds = _NoUseFlds(x);
                ESDBFieldRepo repo = new ESDBFieldRepo();
                // The field repository is joined to this repository's transaction before any field
                // is saved or deleted.
                repo.JoinTrans(this);
                if (commit)
                {
                    BeginTrans(ref inTrans);
                }

                var cols = "";
                CLDBCommon.DBMSTypes dbmsType = m_oDba.DBMSType;
                // A table on an external data source (DsId not 0) saves its fields with that
                // source's DBMS type instead of the local connection's type.
                if(x.DsId!=0)
                {
                    dbmsType = x.FdsDbmsType;
                }
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    ESDBField y = x.Fields[i];
                    // PK columns are collected before the newOnly skip, so the key covers every PK
                    // field, saved now or not.
                    if (y.IsPk)
                    {
                        cols += "," + y.RealName;
                    }
                    if (newOnly && y.ExistsInDB)
                    {
                        continue;
                    }
                    // The third argument is true only for a created table on the local database.
                    if (!repo.Save(ref y, dbmsType, x.Created && x.DsId == 0, m_oDba))
                    {
                        SetErr(repo.ErrInfo);
                        return false;
                    }
                }
                if (!string.IsNullOrEmpty(cols))
                {
                    cols = cols.Substring(1);
                }

                if (!string.IsNullOrEmpty(noExistFldIds))
                {
                    // Error 10120 from the field repository is reported as 24103. Any other error
                    // is copied through unchanged.
                    if (!repo.Delete(x.Id, noExistFldIds))
                    {
                        if (repo.ErrNumber == 10120)
                        {
                            SetErr(24103);
                        }
                        else
                        {
                            SetErr(repo.ErrInfo);
                        }
                        return false;
                    }
                }
                // The key is named "pk_" plus the table id, for example pk_42 for table 42. It is
                // created only if the table was created, is not a view, is local and has at least
                // one PK column.
                if (x.Created && !x.IsView && x.DsId == 0 && !string.IsNullOrEmpty(cols))
                {
                    DBHelper.CreatePk(m_oDba, x.Name, "pk_" + x.Id.ToString(), cols);
                }

                bool rtn = true;
                if (commit)
                {
                    rtn = CommitTrans(ref inTrans);
                }

                return rtn;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns made while inTrans is still
                // true.
                EndTrans(inTrans);
            }

        }
        /// <summary>
        /// Returns a comma list of the FldId values stored for x.Id that match no id in x.Fields,
        /// or "" if there are none. Example: stored 1, 2 and 3 with x holding 1 and 3 gives "2".
        /// When x has no fields, no id filter is set and every stored field of the table is
        /// returned.
        /// </summary>
        private string _NoUseFlds(ESDBTable x)
        {
            var flds = SubTable("ES_DataField");
            flds.ClearValuesAndFilter();
            flds.SetFilter("DtId", x.Id);
            if (x.Fields.Count > 0)
            {
                // The first id sets a "not in" filter, and each later id is added to that same
                // filter.
                flds.SetFilter("FldId", x.Fields[0].Id, "not in");
            }
            for (int i = 1; i < x.Fields.Count; i++)
            {
                flds.AddValue2Filter("FldId", x.Fields[i].Id);
            }
            if (!flds.GetList(false, "FldId", ""))
            {
                throw new ESDBException(flds.ErrDescription);
            }
            if (flds.RecordNum == 0)
            {
                return "";
            }
            var fldIds = flds.GetFldText("FldId", 0);
            for (int i = 1; i < flds.RecordNum; i++)
            {
                fldIds += "," + flds.GetFldText("FldId", i);
            }

            return fldIds;
        }
        #endregion

        #region "-- Save --"
        /// <summary>
        /// create or update
        /// </summary>
        public bool Save(ref ESDBTable x, bool withFlds = true, IDBAccessor dba = null)
        {
            // The main row and, on update, the fields are written in one transaction. x.AfterSave_
            // runs only after a successful commit.
            bool inTrans = false;
            try
            {
                // A passed accessor makes this repository join the caller's transaction.
                if(dba != null)
                {
                    JoinTrans(dba);
                }
                // A row counts as new when it is not marked as existing or has no id. Example:
                // ExistsInDB false with Id 15 adds with id 15. ExistsInDB true with Id 0 also
                // adds, after fetching an id.
                bool toAdd = !x.ExistsInDB || x.Id==0;
                if(toAdd && x.Id==0)
                {
                    // The id is fetched before _SetBO, so the row written already carries it.
                    x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDtId, 1);
                }
                _SetBO(x);

                bool rtn = false;
                BeginTrans(ref inTrans);
                if (toAdd)
                {
                    rtn = Add(false);
                }
                else
                {
                    rtn = Update(false);
                    if (!rtn) { return false; }

                    // Fields are saved inside the same transaction, with commit false, only on
                    // update and when withFlds is set. On add, only the main row is written here.
                    if (withFlds)
                    {
                        rtn = UpdateFlds(ref x, false, false);
                    }
                }

                if (!rtn)
                {
                    return false;
                }

                rtn = CommitTrans(ref inTrans);

                if(rtn)
                {
                    x.AfterSave_();
                }

                return rtn;
            }
            catch(Exception ex)
            {
                // Any exception becomes an error message and false. The finally block still ends
                // the transaction.
                SetErr("Error in ESDBTable.Save: " + ex.Message);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }
        #endregion

        #region "-- delete fields ---"
        /// <summary>
        /// Deletes the table's field rows and then its main row in one transaction. Field deletion
        /// error 10120 becomes 24103. If the main-row delete fails with 10120, the bracketed detail
        /// in the error text is rewritten into a message. Every other failure keeps its own error.
        /// </summary>
        public bool Delete(int id)
        {
            bool inTrans = false;
            try
            {
                var fldRp = new ESDBFieldRepo();
                // The field repository joins through the accessor before BeginTrans, so both
                // deletes share the transaction.
                fldRp.JoinTrans(m_oDba);
                BeginTrans(ref inTrans);
                if (!fldRp.Delete(id))
                {
                    if (fldRp.ErrNumber == 10120)
                    {
                        SetErr(24103);
                    }
                    else
                    {
                        SetErr(fldRp.ErrInfo);
                    }
                    return false;
                }

                MainTable.ClearFilter();
                MainTable.SetFilter("DtId", id);
                // The main-table filter is reset to this DtId alone before the delete.
                if (!Delete(true, false, true))
                {
                    if (ErrNumber == 10120)
                    {
                        // transform error message
                        string errText = ErrDescription.Substring(ErrDescription.IndexOf("[") + 1);
                        // Takes the text between the first "[" and the last "]" and splits it on
                        // commas. Example: "...[a,9,b,F,c,T]..." gives item 1 "9", item 3 "F" and
                        // item 5 "T". When item 1 is "9", the message is rebuilt from items 5 and
                        // 3.
                        string[] errInfo = errText.Remove(errText.LastIndexOf("]")).Split(',');
                        if (errInfo[1] == "9")
                        {
                            SetErr(10120, $"模板[{errInfo[5]}]表间公式[{errInfo[3]}]引用");
                        }
                    }
                    return false;
                }
                var rtn = CommitTrans(ref inTrans);

                return rtn;
            }
            catch(Exception ex)
            {
                SetErr("Error in ESDBTable.Delete: " + ex.Message);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// Finds tables that share an Rt with dtName, limited to rtId when it is given, whose
        /// partner State2 is 1. Returns their DtName2 values as LinkFldValue combines them. With no
        /// matching row it returns dtName itself. On an error or exception it returns "" and sets
        /// the error.
        /// </summary>
        public string GetRelaDtNames(string rtId, string dtName)
        {
            try
            {
                var rt = SubTable("ES_v_DtOnSameRt");
                rt.ClearValuesAndFilter();
                if(!string.IsNullOrEmpty(rtId))
                {
                    rt.SetFilter("RtId", rtId);
                }
                rt.SetFilter("DtName1", dtName);
                rt.SetFilter("State2", 1);
                if (!rt.GetList(true, "DtName2"))
                {
                    SetErr(rt.ErrInfo);
                    return "";
                }

                if (rt.RecordNum == 0)
                {
                    return dtName;
                }

                string existDtName = rt.LinkFldValue("DtName2");
                return existDtName;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetRelaDtName: " + ex.Message);
                return "";
            }

        }

        /// <summary>
        /// Returns true when dtName is empty, or when every RtId found for dtName with State2 1 has
        /// no workflow in cWorkflowRepo. Returns false when no such row exists, when any Rt has a
        /// workflow, or on an error.
        /// </summary>
        public bool AllTmpsNotHasWf(string dtName)
        { 
            if (string.IsNullOrEmpty(dtName))
            {
                return true;
            }

            try
            {
                var rt = SubTable("ES_v_DtOnSameRt");
                rt.ClearValuesAndFilter();
                rt.SetFilter("DtName1", dtName);
                rt.SetFilter("State2", 1);
                if (!rt.GetList(true, "RtId"))
                {
                    SetErr(rt.ErrInfo);
                    return false;
                }

                if (rt.RecordNum == 0)
                {
                    // No linked Rt gives false, not true.
                    return false;
                }

                cWorkflowRepo repo = new cWorkflowRepo();
                // The workflow repository connects with this repository's connection state.
                repo.Connect(m_oConnState, "", "");

                for (int i = 0; i < rt.RecordNum; i++)
                {
                    // Stops at the first Rt that has a workflow.
                    var exist = repo.HasWorkflow(rt.GetFldValue<string>("RtId", i));
                    if (exist)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.AllTmpsNotHasWf: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// check dt exist 
        /// </summary>
        /// <param name="dtName"></param>
        /// <returns>true：exist --> msg
        ///          false：non-exist --> passed
        /// </returns>
        public bool CheckDtExist(string dtName)
        {
            // Clears the values first, so only DtName is set when _CheckUnique runs. Its result is
            // then inverted.
            MainTable.ClearValues();
            MainTable.SetFldValue("DtName", dtName);
            // 返回值 0：不存在 --> passed; 1：存在 --> msg
            return !MainTable._CheckUnique("DtName");
        }
        #endregion


        #region "-- GetAll --"
        /// <summary>
        /// Turns each option set in filter into a main-table or sub-table filter, runs one list
        /// query, and converts every row with _GetBO, keyed by name and id. Returns null on a query
        /// failure or an exception.
        /// </summary>
        public ESDBTables GetAll(CESType_FilterTable filter, bool withFlds = true, bool withRts = false)
        {
            /*
             * 获取数据表集合
             * 参数
             *      filter.noView      true--过滤掉视图
             *      filter.simpleInfo   true--只返回dtID,dtName
             * 涉及的表间
             *      ES_v_Rtts  所属模板关系
             *      ES_DataField  字段
             */
            try
            {
                ClearValuesAndFilter();

                ESDBTables xs = new ESDBTables();
                string mainCols = "";
                if (filter.simpleInfo)
                {
                    mainCols = "DtId,DtName";
                }
                if (filter.noView)
                {
                    MainTable.SetFilter("IsView", 0);
                }
                if(filter.createdOnly)
                {
                    MainTable.SetFilter("State", 1);
                }
                if (!string.IsNullOrEmpty(filter.fdsName))
                {
                    MainTable.SetFilter("FDsName", filter.fdsName);
                }
                if (!string.IsNullOrEmpty(filter.rtId))
                {
                    // The rtId filter goes on the ES_v_Rtts sub-table, not on the main table.
                    SubTable("ES_v_Rtts").SetFilter("RtId", filter.rtId);
                }
                if(!string.IsNullOrEmpty(filter.dtNames))
                {
                    // A comma list becomes an "in" filter: the first value sets it and each later
                    // value is added. Example: "A,B,C" gives DtName in A, B and C. dtIds below
                    // works the same way on DtId.
                    var dtNameList = filter.dtNames.Split(',');
                    MainTable.SetFilter("DtName", dtNameList[0], "in");
                    for(int i=1;i<dtNameList.Length; i++)
                    {
                        MainTable.AddValue2Filter("DtName", dtNameList[i]);
                    }
                }
                if(!string.IsNullOrEmpty(filter.dtIds))
                {
                    var dtIdList = filter.dtIds.Split(',');
                    MainTable.SetFilter("DtId", dtIdList[0], "in");
                    for (int i = 1; i < dtIdList.Length; i++)
                    {
                        MainTable.AddValue2Filter("DtId", dtIdList[i]);
                    }
                }
                if(filter.canMapOnly)
                {
                    MainTable.SetFilter("IfCanMap", 1);
                }
                // tableType 1 keeps local non-built-in tables, 2 keeps built-in tables, and 3
                // keeps non-built-in tables with a DsId. Any other value adds no filter.
                switch (filter.tableType)
                {
                    case 1: // normal
                        MainTable.SetFilter("BuiltIn", 0);
                        MainTable.SetFilter("DsId", 0);
                        break;
                    case 2: // sys table
                        MainTable.SetFilter("BuiltIn", 1);
                        break;
                    case 3: // fds table
                        MainTable.SetFilter("BuiltIn", 0);
                        MainTable.SetFilter("DsId", 0, "<>");
                        break;
                }
                // A positive dsId sets DsId again, after the tableType filters.
                if(filter.dsId>0)
                {
                    MainTable.SetFilter("DsId", filter.dsId);
                }

                string subTableNames = "";
                if (withFlds)
                {
                    subTableNames += ",ES_DataField";
                }
                if (withRts)
                {
                    subTableNames += ",ES_v_Rtts";
                }
                if(!string.IsNullOrEmpty(subTableNames))
                {
                    subTableNames = subTableNames.Substring(1);
                }

                // The fourth argument is true only when no sub-table is requested.
                if (!GetList(false, false, "DtName", string.IsNullOrEmpty(subTableNames), mainCols, subTableNames))
                {
                    return null;
                }

                ESDBTable x;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    // Row 0 is converted first, which rebuilds the Rt map that later rows use.
                    x = _GetBO(i);
                    xs.Add(x.Name, x, x.Id);
                }

                return xs;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAll: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Loads the tables whose ES_v_DtDesignAcl row has Qry 1 for userId, or for any user id
        /// above 0 when userId is 0, together with their Rt links. With withSysTable a second query
        /// for built-in tables runs with its first two arguments true. Rows are converted
        /// afterwards, and a name already added is skipped, so the first row with that name is
        /// kept.
        /// </summary>
        public ESDBTables GetAllForDesigner_Qry(int userId, bool withSysTable = true)
        {
            // 获得设计器中的模块的数据表，用来供表查询用
            try
            {
                ESDBTables xs = new ESDBTables();
                ClearValuesAndFilter();

                var acl = SubTable("ES_v_DtDesignAcl");
                if (userId == 0)
                {
                    acl.SetFilter("UserId", 0, ">");
                }
                else
                {
                    acl.SetFilter("UserId", userId);
                }
                acl.SetFilter("Qry", 1);

                if (!GetList(false, false, "", false, "", "ES_v_Rtts", false, true))
                {
                    return null;
                }
                if(withSysTable)
                {
                    // Clears the main-table filters so the built-in query is not narrowed by the
                    // first query's filters.
                    MainTable.ClearFilter();
                    MainTable.SetFilter("BuiltIn", 1);
                    if(!GetList(true, true, "", true))
                    {
                        return null;
                    }
                }


                ESDBTable x;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x = _GetBO(i);
                    // Skips names already present, because the same table can come back more than
                    // once.
                    if (!xs.ContainsKey(x.Name))
                    {
                        xs.Add(x.Name, x);
                    }
                }

                return xs;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAllForDesigner: " + ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Same flow as GetAllForDesigner_Qry, but it tests the Rewrite flag, runs no built-in
        /// query, and with withFds false keeps only tables with DsId 0.
        /// </summary>
        public ESDBTables GetAllForDesigner_Write(int userId, bool withFds = true)
        {
            // 获得设计器中的模块的数据表，用来供表入库 用
            try
            {
                ESDBTables xs = new ESDBTables();
                ClearValuesAndFilter();

                var acl = SubTable("ES_v_DtDesignAcl");
                if (userId == 0)
                {
                    acl.SetFilter("UserId", 0, ">");
                }
                else
                {
                    acl.SetFilter("UserId", userId);
                }
                acl.SetFilter("Rewrite", 1);
                if (!withFds)
                {
                    MainTable.SetFilter("DsId", 0);
                }

                if (!GetList(false, false, "", false, "", "ES_v_Rtts", false, true))
                {
                    return null;
                }

                ESDBTable x;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x = _GetBO(i);
                    if (!xs.ContainsKey(x.Name))
                    {
                        xs.Add(x.Name, x);
                    }
                }

                return xs;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAllForDesigner: " + ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Same flow as GetAllForDesigner_Write, but it tests the Map flag.
        /// </summary>
        public ESDBTables GetAllForDesigner_Map(int userId, bool withFds = true)
        {
            // 获得设计器中的模块的数据表，用来供数据映射 用
            try
            {
                ESDBTables xs = new ESDBTables();
                ClearValuesAndFilter();

                var acl = SubTable("ES_v_DtDesignAcl");
                if (userId == 0)
                {
                    acl.SetFilter("UserId", 0, ">");
                }
                else
                {
                    acl.SetFilter("UserId", userId);
                }
                acl.SetFilter("Map", 1);
                if (!withFds)
                {
                    MainTable.SetFilter("DsId", 0);
                }

                if (!GetList(false, false, "", false, "", "ES_v_Rtts", false, true))
                {
                    return null;
                }

                ESDBTable x;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x = _GetBO(i);
                    if (!xs.ContainsKey(x.Name))
                    {
                        xs.Add(x.Name, x);
                    }
                }

                return xs;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAllForDesigner: " + ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Limits the field sub-table to BaseType esBaseTypeFormProp, lists the main rows with the
        /// fourth argument true, and converts each one. Names are added without a duplicate check.
        /// </summary>
        public ESDBTables GetHaveFpTmpTables()
        {
            // 获得有2维字段的模板数据表
            try
            {
                ESDBTables xs = new ESDBTables();
                ClearValuesAndFilter();

                var flds = SubTable("ES_DataField");
                flds.SetFilter("BaseType", CESEnum_BaseType.esBaseTypeFormProp);

                if (!GetList(false, false, "", true))
                {
                    return null;
                }

                ESDBTable x;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x = _GetBO(i);
                    xs.Add(x.Name, x);
                }

                return xs;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetHaveFpTmpTables: " + ex.Message);
                return null;
            }

        }
        #endregion

        #region "-- other --"
        /// <summary>
        /// Returns true only when dts is not empty and every table is in a linked server, has an
        /// Oracle DBMS type according to DBHelper.IsOracle, and has the same DsId as the first
        /// table. Example: DsIds 4, 4 and 7 fail at the third table.
        /// </summary>
        public bool CheckCanUseOpenquery(ESDBTables dts)
        {
            if (dts.Count == 0)
            {
                return false;
            }

            ESDBTable x;
            int dsId = 0;
            for (int i = 0; i < dts.Count; i++)
            {
                x = dts.Item(i);
                // 必须是oracle，且同一个数据源
                if (!x.InLinkServer)
                {
                    return false;
                }
                if (!DBHelper.IsOracle(x.FdsDbmsType))
                {
                    return false;
                }
                if (i == 0)
                {
                    dsId = x.DsId;
                }
                else
                {
                    if (x.DsId != dsId)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Parses tablesXml and reads tab elements with their flds/fld children into new ESDBTable
        /// and ESDBField objects. Tables are keyed by RealName or by display name, depending on
        /// useRealNameAsKey. Any parse or conversion exception sets an error and returns null.
        /// </summary>
        public ESDBTables GetAllFromXml(string tablesXml, string tabNames = "", bool useRealNameAsKey = false)
        {
            try
            {
                ESDBTables xs = new ESDBTables();
                var tabs = new XmlDocument();
                tabs.LoadXml(tablesXml);

                var dd = tabs.SelectSingleNode("//dd/tabs");
                string xPath = "";
                // Without tabNames it reads the tab children of the first dd/tabs node. With
                // tabNames it builds an XPath that starts at the document root. Example: "T1,T2"
                // gives //tab[@name='T1' or @name='T2'].
                if (string.IsNullOrEmpty(tabNames))
                {
                    xPath = "tab";
                }
                else
                {
                    var arr = tabNames.Split(',');
                    for (int i = 0; i < arr.Length; i++)
                    {
                        if (i > 0)
                        {
                            xPath += " or ";
                        }
                        xPath += $"@name='{arr[i]}'";
                    }
                    xPath = $"//tab[{xPath}]";
                }
                var nodes = dd.SelectNodes(xPath);
                ESDBTable x;
                ESDBField y;
                foreach (XmlElement e in nodes)
                {
                    x = new ESDBTable();
                    x.RealName = e.GetAttribute("name");
                    x.Name = e.GetAttribute("dispName");
                    foreach (XmlElement f in e.SelectNodes("flds/fld"))
                    {
                        y = new ESDBField();
                        y.RealName = f.GetAttribute("name");
                        y.Name = f.GetAttribute("dispName");
                        y.DataType = f.GetAttribute("dt");
                        // The dt attribute must parse as an integer. It is kept as text in
                        // DataType and mapped to a base type.
                        y.BaseType = TransCaxDataTypeToBaseType(Convert.ToInt32(y.DataType));
                        // Only the exact text "1" marks a primary key.
                        y.IsPk = f.GetAttribute("isPK") == "1";

                        // Fields are keyed by their display name.
                        x.Fields.Add(y.Name, y);
                    }

                    if(useRealNameAsKey)
                    {
                        xs.Add(x.RealName, x);
                    }
                    else
                    {
                        xs.Add(x.Name, x);
                    }
                }

                return xs;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAllFromXml: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Codes 1, 2, 3, 6 and 8 map to numeric, 4 maps to date, and every other code maps to
        /// string. Example: 6 gives esBaseTypeNum and 5 gives esBaseTypeString.
        /// </summary>
        private CESEnum_BaseType TransCaxDataTypeToBaseType(int dt)
        {
            CESEnum_BaseType baseType = CESEnum_BaseType.esBaseTypeString;
            switch (dt)
            {
                case 1: // float
                case 2: // long
                case 3: // decimal
                case 6: // bool
                case 8: // int 
                    baseType = CESEnum_BaseType.esBaseTypeNum;
                    break;
                case 4: // date
                    baseType = CESEnum_BaseType.esBaseTypeDate;
                    break;
            }

            return baseType;
        }
        #endregion

        #region "-- create special table --"
        /// <summary>
        /// Loads the table by name with non-virtual fields and no Rt links, then builds the side
        /// table through the object overload. Returns false when the table is not found.
        /// </summary>
        internal bool CreateSpecialTable_(string tableName, int flag, IDBAccessor dba = null)
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            var tab = GetOne(tableName, true, false, false);
            if (tab == null)
            {
                return false;
            }

            return CreateSpecialTable_(tab, flag);
        }

        /// <summary>
        /// flag 1 uses the name plus "_wi", flag 2 the name plus "_bak", and any other value the
        /// name itself. If that table already exists, it returns true and creates nothing.
        /// Otherwise it runs the statement from _CreateSql and adds two indexes, tName_idx1 and
        /// tName_idx2. Any failure is reported as error 24112.
        /// </summary>
        internal bool CreateSpecialTable_(ESDBTable x, int flag, IDBAccessor dba = null)
        {
            bool inTrans = false;
            try
            {
                if (dba != null)
                {
                    JoinTrans(dba);
                }

                BeginTrans(ref inTrans);
                var tName = x.Name;
                if (flag == 1)
                {
                    tName += "_wi";
                }
                else if (flag == 2)
                {
                    tName += "_bak";
                }

                if (DBHelper.TableExists(m_oDba, tName))
                {
                    return true;
                }

                var sql = _CreateSql(x, flag);
                cESParams vls = new cESParams();
                m_oDba.ExecSql(ref sql, vls);

                // 创建索引
                var idx1Cols = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
                // The first index covers the rc-id and wi-id system columns together. The second
                // covers wi-id alone.
                DBHelper.CreateIndex(m_oDba, tName, tName + "_idx1", idx1Cols);
                var idx2Cols = SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
                DBHelper.CreateIndex(m_oDba, tName, tName + "_idx2", idx2Cols);

                return CommitTrans(ref inTrans);
            }
            catch (Exception ex)
            {
                SetErr(24112, CESEnum_ErrType.Undefined, new string[] { "Error in ESDBTable.CreateSpecialTable: " + ex.Message });
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }
        /// <summary>
        /// Builds a CREATE TABLE statement with one column per non-virtual field, followed by the
        /// fixed system columns. The suffix rules match CreateSpecialTable_. Each piece is prefixed
        /// with a comma, and Trim(',') removes the first comma once the head is added.
        /// </summary>
        private string _CreateSql(ESDBTable x, int flag = 0)
        {
            var tName = x.Name;
            if (flag == 1)
            {
                tName += "_wi";
            }
            else if (flag == 2)
            {
                tName += "_bak";
            }

            var dtType = "";
            ESDBField fld = null;
            var sql = "";
            for (int i = 0; i < x.Fields.Count; i++)
            {
                fld = x.Fields[i];
                if (fld.IsVirtual)
                {
                    continue;
                }
                sql += ",";
                // Uses the field's InnerType when it is set. Otherwise it derives a type for the
                // local DBMS from the base type, length and decimal places.
                dtType = string.IsNullOrEmpty(fld.InnerType) ? DBHelper.InnerType(m_oDba.DBMSType, DBHelper.BaseType2DataType(fld.BaseType, fld.L, fld.DataDec), fld.L, fld.DataDec) : fld.InnerType;
                // flag 0 keeps NOT NULL on PK and identity columns. Flags 1 and 2 make every
                // column nullable.
                if (flag == 0)
                {
                    sql += $"{SqlHelper.AddSquareBrackets(fld.Name, DBMSType2)} {dtType} {(fld.IsPk || fld.IsIdentity ? "not null" : "null")}";
                }
                else
                {
                    // Identity fields, and on external tables any field whose InnerType contains
                    // "identity" in any letter case, become plain int columns in the _wi and _bak
                    // copies.
                    if (fld.IsIdentity || (x.DsId != 0 && fld.InnerType.IndexOf("identity", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        dtType = "int";
                    }
                    sql += $"{SqlHelper.AddSquareBrackets(fld.Name, DBMSType2)} {dtType} null";
                }
            }

            sql += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeString, 20);
            sql += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRn) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeNum);
            sql += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysCn) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeNum);
            sql += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRc1) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeString, 20);
            sql += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeString, 20);
            sql += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRtId) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeString, 20);
            sql += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysChanged) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeNum);
            // Only the _bak copy gets a creation-time column. Its default is now() on Dm and
            // PostgreSql and getdate() on every other DBMS type.
            if (flag == 2)
            {
                sql += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysCreTime) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeDate) + " DEFAULT " + (m_oDba.DBMSType == CLDBCommon.DBMSTypes.Dm || m_oDba.DBMSType == CLDBCommon.DBMSTypes.PostgreSql ? "now()" : "getdate()");
            }

            sql += ")";
            sql = "create table " + SqlHelper.AddSquareBrackets(tName, DBMSType2) + "(" + sql.Trim(',');

            return sql;
        }

        /// <summary>
        /// Returns a recordset of all ES_v_UserDBTableInfo rows, with aliases when asAlias is true.
        /// A null result copies the sub-table error, and an exception also returns null.
        /// </summary>
        public IESRecordset GetUserDBTableInfo(bool asAlias = true)
        {
            ClearErr();
            try
            {
                var tab = SubTable("ES_v_UserDBTableInfo");
                tab.ClearValuesAndFilter();
                var rs = tab.GetRs(false, "", "", 0, asAlias);
                if (rs == null)
                {
                    SetErr(tab.ErrInfo);
                }

                return rs;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetUserDBTableInfo: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes rows from dt's "_bak" table that match every condition in conds, joined by "and"
        /// and bound as parameters in key order. The keys _rcId, _wiId, _rn and _cn map to system
        /// columns. Any other key must be a field name of dt, or it is skipped. Failures roll back
        /// and return false.
        /// </summary>
        public bool DelBakData(ESDBTable dt, Dictionary<string, string> conds)
        {
            bool inTrans = false;
            try
            {
                BeginTrans(ref inTrans);

                string sql = $"delete from {SqlHelper.AddSquareBrackets(dt.Name + "_bak", this.dba.DBMSType)}";
                cESParams vls = new cESParams();
                List<string> wheres = new List<string>();
                var colKeys = conds.Keys.ToList();
                // Moves these keys to the front, _wiId first and then _rcId, which leaves _rcId
                // ahead of it. Example: keys a, _wiId, _rcId become _rcId, _wiId, a.
                foreach (var colWi in new string[] { "_wiId", "_rcId" })
                {
                    if (colKeys.Contains(colWi))
                    {
                        colKeys.Remove(colWi);
                        colKeys.Insert(0, colWi);
                    }
                }
                for (int i = 0; i < colKeys.Count; i++)
                {
                    CLDBCommon.ESDataTypes dbType = CLDBCommon.ESDataTypes.ESDTString;

                    string col = colKeys[i];
                    if (col == "_rcId")
                    {
                        col = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId);
                    }
                    else if (col == "_wiId")
                    {
                        col = SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
                    }
                    else if (col == "_rn")
                    {
                        col = SqlHelper.SysFldName(CESEnum_SysFld.sysRn);
                        dbType = CLDBCommon.ESDataTypes.ESDTInt;
                    }
                    else if (col == "_cn")
                    {
                        col = SqlHelper.SysFldName(CESEnum_SysFld.sysCn);
                        dbType = CLDBCommon.ESDataTypes.ESDTInt;
                    }
                    else if (col == "_ct")
                    {
                        // _ct compares the creation time cut to whole seconds, using an expression
                        // suited to the DBMS type.
                        if (dba.DBMSType == CLDBCommon.DBMSTypes.Oracle || dba.DBMSType == CLDBCommon.DBMSTypes.Dm)
                        {
                            col = $"to_date(to_char({SqlHelper.SysFldName(CESEnum_SysFld.sysCreTime)}, 'yyyy-mm-dd hh24:mi:ss'))";
                        }
                        else if (dba.DBMSType == CLDBCommon.DBMSTypes.PostgreSql)
                        {
                            col = $"TO_TIMESTAMP(to_char({SqlHelper.SysFldName(CESEnum_SysFld.sysCreTime)}, 'yyyy-mm-dd hh24:mi:ss'), 'yyyy/MM/dd hh24:mi:ss')";
                        }
                        else
                        {
                            col = $"CONVERT(datetime, CONVERT(varchar, {SqlHelper.SysFldName(CESEnum_SysFld.sysCreTime)}, 120))";
                        }
                        dbType = CLDBCommon.ESDataTypes.ESDTDate;
                    }
                    else
                    {
                        if (!dt.Fields.ContainsKey(col))
                        {
                            continue;
                        }
                        dbType = DBHelper.BaseType2DataType(dt.Fields.Item(col).BaseType);
                        col = SqlHelper.AddSquareBrackets(col, dba.DBMSType);
                    }

                    // Tests the value under the original key, because col may have been rewritten.
                    // An empty value also matches null.
                    if (string.IsNullOrEmpty(conds[colKeys[i]]))
                    {
                        wheres.Add($"({col}=? or {col} is null)");
                    }
                    else
                    {
                        wheres.Add($"{col}=?");
                    }
                    // Adds a parameter only for keys that reached this point, so placeholders and
                    // parameters stay in the same order.
                    DBHelper.SetCol(ref vls, colKeys[i], conds[colKeys[i]], dbType);
                }
                sql += " where " + string.Join(" and ", wheres);

                m_oDba.ExecSql(ref sql, vls);

                return CommitTrans(ref inTrans);
            }
            catch (Exception ex)
            {
                SetErr(ex.Message);
                RollbackTrans(ref inTrans);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// Deletes the _bak rows created strictly before the given time, with that time bound as
        /// the only parameter.
        /// </summary>
        public bool DelBakData(ESDBTable dt, DateTime before)
        {
            bool inTrans = false;
            try
            {
                BeginTrans(ref inTrans);

                string sql = $"delete from {SqlHelper.AddSquareBrackets(dt.Name + "_bak", this.dba.DBMSType)} where {SqlHelper.SysFldName(CESEnum_SysFld.sysCreTime)}<?";
                cESParams vls = new cESParams();
                vls.SetDate(0, "", before);
                m_oDba.ExecSql(ref sql, vls);

                return CommitTrans(ref inTrans);
            }
            catch (Exception ex)
            {
                SetErr(ex.Message);
                RollbackTrans(ref inTrans);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// Deletes every row of dt's _bak table, with no conditions and no parameters.
        /// </summary>
        public bool DelBakData(ESDBTable dt)
        {
            bool inTrans = false;
            try
            {
                BeginTrans(ref inTrans);

                string sql = $"delete from {SqlHelper.AddSquareBrackets(dt.Name + "_bak", this.dba.DBMSType)}";
                m_oDba.ExecSql(ref sql, null);

                return CommitTrans(ref inTrans);
            }
            catch (Exception ex)
            {
                SetErr(ex.Message);
                RollbackTrans(ref inTrans);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }




        #endregion
    }
}
