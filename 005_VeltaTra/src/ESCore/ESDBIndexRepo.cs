/*
 * Persists index definitions: ES_IdxTable, read through the view ES_v_IdxTable, holds one row per
 * index, and the ES_IdxFld sub-table holds its columns, linked by IdxId. Init_ declares that
 * schema, while _GetBO and _SetBO map rows to ESDBIndex objects and back. _GetList turns every
 * loaded main row into an ESDBIndexs collection. Saving writes the rows and then has DBHelper
 * create the physical index on the data table and, when it exists, on its "_wi" table, and
 * deleting through the collection drops both. Each operation clears the shared table values and
 * filters first, because every call reuses the same table buffers.
 */
using System;
using System.Linq;
using System.Data;
using CLDBCommon;

namespace ESCore
{
    public class ESDBIndexRepo : BOSet
    {
        public ESDBIndexRepo() { Init_(); }
        
        /// <summary>
        /// The alternate key on DtId and IdxName requires each index name to appear only once per
        /// data table.
        /// </summary>
        protected override void Init_()
        {
            SetMainTable("ES_IdxTable", "ES_v_IdxTable");
            AddFldInMain(ID.IdxId.ToString(), ESDataTypes.IntType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, blobIsFile: true);
            AddFldInMain(ID.DtId.ToString(), ESDataTypes.IntType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, blobIsFile: true);
            AddFldInMain("IdxName", ESDataTypes.StringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, blobIsFile: true);
            AddFldInMain(ID.IsClustered.ToString(), ESDataTypes.IntType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, blobIsFile: true);
            AddFldInMain(ID.IsUnique.ToString(), ESDataTypes.IntType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, blobIsFile: true);
            AddFldInMain(ID.IsIndex.ToString(), ESDataTypes.IntType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, blobIsFile: true);
            AddFldInMain(ID.UpdTime.ToString(), ESDataTypes.DateType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, blobIsFile: true);
            AddFldInMain(ID.DtName.ToString(), ESDataTypes.StringType, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, blobIsFile: true);
            MainTable.AddAk("DtId,IdxName");

            AddSubTable("ES_IdxFld", "ES_v_IdxFld", "", "", true, Enum_SaveAction.add_upd);
            AddFldInSub("ES_IdxFld", ID.IdxId.ToString(), ESDataTypes.IntType, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_IdxFld", ID.FldId.ToString(), ESDataTypes.IntType, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_IdxFld", ID.OrderBy.ToString(), ESDataTypes.IntType, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_IdxFld", ID.FldNo.ToString(), ESDataTypes.IntType, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_IdxFld", ID.FldName.ToString(), ESDataTypes.StringType, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            AddFldInSub("ES_IdxFld", ID.UpdTime.ToString(), ESDataTypes.DateType, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            // Links ES_IdxFld rows to their main row by IdxId, with cascade declared as the delete
            // action.
            AddFk("ES_IdxFld", ID.IdxId.ToString(), ID.IdxId.ToString(), BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        }

        /// <summary>
        /// Builds an index from main row "index". Id_0, Name_0 and IsIndex_0 are set to the loaded
        /// values, so the object starts with no pending change. Integer flags count as true only
        /// when they equal exactly 1. Every loaded ES_IdxFld row is scanned, and those whose IdxId
        /// matches are added as columns in sub-table order.
        /// </summary>
        private ESDBIndex _GetBO(int index = 0)
        {
            ESDBIndex x = new ESDBIndex();
            x.ExistsInDB = true;
            x.Id = MainTable.GetFldValue<int>(ID.IdxId.ToString(), index);
            x.Id_0 = x.Id;
            x.DtId = MainTable.GetFldValue<int>(ID.DtId.ToString(), index);
            x.Name = MainTable.GetFldValue<string>("IdxName", index);
            x.Name_0 = x.Name;
            x.IsClustered = MainTable.GetFldValue<int>(ID.IsClustered.ToString(), index) == 1;
            x.IsUnique = MainTable.GetFldValue<int>(ID.IsUnique.ToString(), index) == 1;
            x.IsIndex = MainTable.GetFldValue<int>(ID.IsIndex.ToString(), index) == 1;
            x.IsIndex_0 = x.IsIndex;
            x.DtName = MainTable.GetFldValue<string>(ID.DtName.ToString(), index);
            BOTable idxflds = SubTable("ES_IdxFld");
            CESType_IdxFld idxfld = null;
            for (int i = 0; i < idxflds.RecordNum; i++) {
                if (idxflds.GetFldValue<int>(ID.IdxId.ToString(), i) == x.Id)
                {
                    idxfld = new CESType_IdxFld();
                    idxfld.FldId = idxflds.GetFldValue<int>(ID.FldId.ToString(), i);
                    idxfld.OrderBy = (CESEnum_OrdType)idxflds.GetFldValue<int>(ID.OrderBy.ToString(), i);
                    idxfld.FldNo = idxflds.GetFldValue<int>(ID.FldNo.ToString(), i);
                    idxfld.FldName = idxflds.GetFldValue<string>(ID.FldName.ToString(), i);
                    x.AddFld(idxfld);
                }
            }

            return x;
        }

        /// <summary>
        /// Writes the index into main row "index" and its columns into sub-table rows 0 to
        /// FldCount-1. Id and IdxName are passed together with their saved copies, and DtId passes
        /// itself for both. FldName and UpdTime are not set here.
        /// </summary>
        private void _SetBO(ESDBIndex x, int index = 0)
        {
            MainTable.SetFldValue(ID.IdxId.ToString(), x.Id, x.Id_0, index);
            MainTable.SetFldValue(ID.DtId.ToString(), x.DtId, x.DtId, index);
            MainTable.SetFldValue("IdxName", x.Name, x.Name_0, index);
            MainTable.SetFldValue(ID.IsClustered.ToString(), x.IsClustered, index);
            MainTable.SetFldValue(ID.IsUnique.ToString(), x.IsUnique, index);
            MainTable.SetFldValue(ID.IsIndex.ToString(), x.IsIndex, index);
            BOTable idxflds = SubTable("ES_IdxFld");
            CESType_IdxFld idxfld = null;
            for (int i = 0; i < x.FldCount; i++)
            {
                idxfld = x.IdxFlds.Item(i);
                idxflds.SetFldValue(ID.IdxId.ToString(), x.Id, i);
                idxflds.SetFldValue(ID.FldId.ToString(), idxfld.FldId, i);
                idxflds.SetFldValue(ID.OrderBy.ToString(), (int)idxfld.OrderBy, i);
                idxflds.SetFldValue(ID.FldNo.ToString(), idxfld.FldNo, i);
            }
        }

        /// <summary>
        /// Creates the physical index on DtName from the column list that GetIndexCol_ returns. If
        /// a table named DtName plus "_wi" exists, an index with the same name and columns is also
        /// created there, always non-unique. An index flagged for deletion is skipped. A passed
        /// accessor's transaction is joined first. Unless it throws, the method returns true.
        /// </summary>
        internal bool UpdIndex(ESDBIndex x, CLDBCommon.IDBAccessor dba = null)
        {
            x.DBMSType2 = m_oDba.DBMSType;
            if (dba != null)
                JoinTrans(dba);
            if (!x.IsDelete)
            {
                string cols = x.GetIndexCol_();
                DBHelper.CreateIndex(m_oDba, x.DtName, x.Name, cols, x.IsUnique, x.IsClustered);
                if (DBHelper.TableExists(m_oDba, x.DtName + "_wi"))
                    DBHelper.CreateIndex(m_oDba, x.DtName + "_wi", x.Name, cols, false, x.IsClustered);
            }
            return true;
        }

        /// <summary>
        /// Drops the physical index from DtName only, not from the "_wi" table.
        /// </summary>
        internal void DropIndex_(ESDBIndex x)
        {
            DBHelper.DropIndex(m_oDba, x.DtName, x.Name, x.IsIndex);
        }

        /// <summary>
        /// Loads every index of table dtId. When fldIds is given, it is applied as an IN filter on
        /// FldId, and GetList is asked for less than the whole object. The method returns null when
        /// the load fails or throws, with the error recorded through SetErr.
        /// </summary>
        public ESDBIndexs GetAll(int dtId, string fldIds = "")
        {
            try
            {
                ClearValuesAndFilter();
                MainTable.SetFilter(ID.DtId.ToString(), dtId); 
                bool wholeObject = string.IsNullOrEmpty(fldIds);
                if (!wholeObject)
                    SubTable("ES_IdxFld").SetFilterIn(ID.FldId.ToString(), fldIds);
                if (!GetList(wholeObject))
                    return null;
                return _GetList();
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBIndex.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Adds one ESDBIndex per loaded main row, keyed by its name and Id.
        /// </summary>
        private ESDBIndexs _GetList()
        {
            ESDBIndexs x = new ESDBIndexs();
            ESDBIndex idx = null;
            for (int index = 0; index < MainTable.RecordNum; index++)
            {
                idx = this._GetBO(index);
                x.Add(idx.Name, idx, idx.Id);
            }
            return x;
        }

        /// <summary>
        /// Saves a whole collection in one transaction. First, all index rows in TobeDelete are
        /// removed with a single IN filter, and their physical indexes are dropped on both the
        /// table and its "_wi" table. Each index is then saved with commit false, so it joins this
        /// transaction. Any failure returns false before CommitTrans is called.
        /// </summary>
        public bool Save(ref ESDBIndexs idxs)
        {
            bool trans = false;
            try
            {
                BeginTrans(ref trans);
                if (idxs.TobeDelete.Count > 0)
                {
                    ClearFilter();
                    // For example, TobeDelete Ids 7, 9 and 12 give the filter IdxId in (7, 9, 12):
                    // the first Id starts the filter and the loop appends the rest.
                    MainTable.SetFilter(ID.IdxId.ToString(), idxs.TobeDelete[0].Id, "in");
                    for (int i = 1; i < idxs.TobeDelete.Count; i++)
                        MainTable.AddValue2Filter(ID.IdxId.ToString(), idxs.TobeDelete[i].Id);
                    if (!Delete(true, false, true))
                        return false;
                    foreach (ESDBIndex i in idxs.TobeDelete)
                    {
                        DBHelper.DropIndex(m_oDba, i.DtName, i.Name, i.IsIndex);
                        DBHelper.DropIndex(m_oDba, i.DtName + "_wi", i.Name, i.IsIndex);
                    }
                }

                bool add = false;
                ESDBIndex idx = null;
                for (int i = 0; i < idxs.Count; i++)
                {
                    idx = idxs.Item(i);
                    // An Id_0 of 0 marks an index that was never saved. After Save assigns its new
                    // Id, AddId registers that Id with the collection under the index's name.
                    add = (idx.Id_0 == 0);
                    if (!Save(ref idx, false))
                        return false;
                    if (add)
                    {
                        idxs.AddId(idx.Id, idx.Name);
                    }
                }
                // TobeDelete is cleared and AfterSave_ runs on each index only after a successful
                // commit. When the commit fails, the pending deletions and the "_0" copies stay as
                // they were.
                bool ret = CommitTrans(ref trans);
                if (ret)
                {
                    idxs.TobeDelete.Clear();
                    foreach (ESDBIndex i in idxs)
                        i.AfterSave_();
                }
                return ret;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBIndex.Save: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }

        /// <summary>
        /// An index that is neither changed nor flagged for deletion is left alone and counts as
        /// success. An index flagged for deletion, or left with no columns, has its rows deleted by
        /// Id instead of being written. With commit false the method runs inside the caller's
        /// transaction and leaves AfterSave_ to the caller.
        /// </summary>
        public bool Save(ref ESDBIndex x, bool commit = true)
        {
            if (!x.IsChange && !x.IsDelete) return true;
            bool trans = false;
            try
            {
                if (x.IsDelete || x.FldCount == 0)
                {
                    MainTable.ClearFilter();
                    MainTable.SetFilter(ID.IdxId.ToString(), x.Id);
                    return Delete(true, true, true);
                }
                // A row is added when Id is 0 or ExistsInDB is false, and updated otherwise. A
                // zero Id first gets a fresh number from the SysIdIdxId counter, before _SetBO
                // copies the values into the rows.
                bool add = (x.Id == 0) || (!x.ExistsInDB);
                if (x.Id == 0)
                    x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdIdxId);
                ClearValues();
                this._SetBO(x, 0);
                bool ret = false;
                if (commit)
                    BeginTrans(ref trans);
                if (add)
                    ret = Add(false);
                else
                    ret = Update(false);
                if (!ret)
                    return false;
                if (!this.UpdIndex(x))
                    return false;
                if (commit)
                    ret = CommitTrans(ref trans);
                // The single "&" evaluates both operands. AfterSave_ runs only when this call owns
                // the commit and the commit succeeded.
                if (ret & commit)
                    x.AfterSave_();
                return ret;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBIndex.Save: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }

        /// <summary>
        /// Removes field fldId from every index that uses it. The first load filters ES_IdxFld on
        /// FldId and yields the Ids of the affected indexes. The second load fetches those indexes
        /// whole by Id, so each one has all its columns. Each index then drops the field, loses its
        /// unique flag, is marked changed and is saved without its own commit. An index left with
        /// no columns is deleted by that Save. Any failure throws through ThrowError.
        /// </summary>
        internal void RemoveFldFromIndex_(int fldId)
        {
            ClearValuesAndFilter();
            SubTable("ES_IdxFld").SetFilter(ID.FldId.ToString(), fldId);
            if (!GetList(false))
                ThrowError(this.ErrInfo);
            ESDBIndexs idxs = this._GetList();
            if (idxs.Count == 0)
                return;
            ClearValuesAndFilter();
            MainTable.SetFilter(ID.IdxId.ToString(), idxs.Item(0).Id, "in");
            for (int i = 1; i < idxs.Count; i++)
                MainTable.AddValue2Filter(ID.IdxId.ToString(), idxs.Item(i).Id);
            if (!GetList(true))
                ThrowError(this.ErrInfo);
            idxs = this._GetList();
            foreach (ESDBIndex x in idxs)
            {
                x.RemoveFldId_(fldId);
                if (x.IsUnique)
                    x.IsUnique = false;
                x.IsChange = true;
                ESDBIndex y = x;
                if (!this.Save(ref y, false))
                    this.ThrowError(this.ErrInfo);
            }
        }

        /// <summary>
        /// Deletes the index rows of table dtId without dropping any physical index. On an
        /// exception it records the error and returns false.
        /// </summary>
        internal bool Delete(int dtId)
        {
            try
            {
                ClearValuesAndFilter();
                MainTable.SetFilter(ID.DtId.ToString(), dtId);
                return Delete(true, true, true);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBIndex.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
    }
}
