/*
 * Maps rows of the ES_Location table to ESLocation objects and back. Init_ registers the table's
 * columns, and the private _GetBO and _SetBO copy values between the row at a given index and an
 * object. SaveLocation_, GetLocation and both GetLocations overloads each clear earlier values and
 * filters, set their own filters, fetch, and report a failed fetch through ThrowError. A row is
 * identified by the triple ExcelServerRCID, ExcelServerRN and RtfId: SaveLocation_ inserts when
 * that triple has no row and updates the row when it does. GetData does not use the column
 * mapping; it runs a hand-built joined query and returns the raw recordset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ESDebug.ESClasses
{
    public class ESLocationRepo : BOSet
    {
        /// <summary>
        /// Init_ runs here so the column map exists before any filter, fetch or write touches
        /// MainTable.
        /// </summary>
        public ESLocationRepo()
        {
            Init_();
        }

        protected override void Init_()
        {
            SetMainTable("ES_Location", "", "", "", "", "");
            // The three key columns (ExcelServerRCID, RtfId, ExcelServerRN) are the only ones
            // registered with true in the sixth argument. ExcelServerRCID holds up to 20
            // characters, and Address and Name hold up to 100 each. All nine columns pass the same
            // display-name value.
            AddFldInMain("ExcelServerRCID", CLDBCommon.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none);
            AddFldInMain("RtfId", CLDBCommon.ESDataTypes.Integer, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("ExcelServerRN", CLDBCommon.ESDataTypes.Integer, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("Address", CLDBCommon.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false);
            AddFldInMain("RealLat", CLDBCommon.ESDataTypes.Double, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("RealLon", CLDBCommon.ESDataTypes.Double, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("Latitude", CLDBCommon.ESDataTypes.Double, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("Longitude", CLDBCommon.ESDataTypes.Double, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("Name", CLDBCommon.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false);

        }

        /// <summary>
        /// These overrides do nothing. Mapping happens in the private _GetBO and _SetBO, which take
        /// a row index.
        /// </summary>
        protected override void GetBO_()
        {
        }

        /// <summary>
        /// Builds a new ESLocation from row index of the last fetch, where the default 0 is the
        /// single row that GetOne loads. ExistsInDB is set because the data came from the table.
        /// RtfId and ExcelServerRN are read but not copied, because ESLocation has no fields for
        /// them.
        /// </summary>
        private ESLocation _GetBO(int index = 0)
        {
            ESLocation img = new ESLocation();
            img.ExistsInDB = true;
            img.RcId = MainTable.GetFldValue<string>("ExcelServerRCID", index, false);
            img.Address = MainTable.GetFldValue<string>("Address", index, false);
            img.RealLatitude = MainTable.GetFldValue<double>("RealLat", index, false);
            img.RealLongitude = MainTable.GetFldValue<double>("RealLon", index, false);
            img.Latitude = MainTable.GetFldValue<double>("Latitude", index, false);
            img.Longitude = MainTable.GetFldValue<double>("Longitude", index, false);
            img.Name = MainTable.GetFldValue<string>("Name", index, false);

            return img;
        }

        protected override void SetBO_()
        {
        }

        /// <summary>
        /// Key columns are written from the arguments rather than from x, so x.RcId is never what
        /// gets stored. Data columns come from x. Everything goes into row index, which is 0 by
        /// default, the row that SaveLocation_'s lookup just loaded.
        /// </summary>
        private void _SetBO(ESLocation x, string rcId, int rtfId, int rn, int index = 0)
        {
            MainTable.SetFldValue("ExcelServerRCID", rcId, rcId, index, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("RtfId", rtfId, rtfId, index, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("ExcelServerRN", rn, rn, index, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("Address", x.Address, index, false, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("RealLat", x.RealLatitude, index, false, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("RealLon", x.RealLongitude, index, false, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("Latitude", x.Latitude, index, false, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("Longitude", x.Longitude, index, false, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("Name", x.Name, index, false, null, Enum_FldValueState.normal, true, false);
        }

        /// <summary>
        /// Upsert on the key triple. For example, with rcId "RC001", rtfId 5 and rn 0, the first
        /// call finds no row and calls Add2DB; a second call with the same triple finds that row
        /// and calls Update2DB. The lookup has to run before _SetBO, because _SetBO writes into row
        /// 0 of that fetched result.
        /// </summary>
        internal void SaveLocation_(ESLocation x, string rcId, int rtfId, int rn = 0)
        {
            // Without this, filters left from an earlier call would narrow the key lookup below.
            this.ClearValuesAndFilter();

            MainTable.SetFilter("ExcelServerRCID", rcId, "=");
            MainTable.SetFilter("ExcelServerRN", rn, "=");
            MainTable.SetFilter("RtfId", rtfId, "=");

            if (!MainTable.GetOne())
            {
                ThrowError(MainTable.ErrInfo);
            }

            // RecordNum 0 means no stored row has this key, so the values must be inserted, not
            // updated.
            bool bNew = MainTable.RecordNum == 0;

            this._SetBO(x, rcId, rtfId, rn);
            bool bOK = false;
            if (bNew)
            { 
                bOK = MainTable.Add2DB();
            }
            else
            {
                bOK = MainTable.Update2DB();
            }

            // A failure from either Add2DB or Update2DB is raised with the table's error info.
            if (!bOK)
            {
                ThrowError(MainTable.ErrInfo);
            }
        }

        /// <summary>
        /// Two-step lookup. It first tries the exact key triple. If nothing matches, it tries the
        /// first row whose Address equals address, whatever its key. It returns null only when both
        /// fail, for example when the key is unknown and the address was never stored.
        /// </summary>
        public ESLocation GetLocation(string rcId, int rtfId, int rn, string address)
        {
            this.ClearValuesAndFilter();

            MainTable.SetFilter("ExcelServerRCID", rcId, "=");
            MainTable.SetFilter("ExcelServerRN", rn, "=");
            MainTable.SetFilter("RtfId", rtfId, "=");

            if (!MainTable.GetOne())
            {
                ThrowError(MainTable.ErrInfo);
            }

            if (MainTable.RecordNum > 0)
            {
                return _GetBO();
            }

            // The filters are reset again so that only Address applies. Otherwise the key filters
            // from the first query would still narrow this one.
            this.ClearValuesAndFilter();
            MainTable.SetFilter("Address", address, "=");

            if (!MainTable.GetOne())
            {
                ThrowError(MainTable.ErrInfo);
            }

            if (MainTable.RecordNum > 0)
            {
                return _GetBO();
            }

            return null;
        }
        /// <param name="rcIds">rcId的带半角逗号的字符串，例如“RC001,RC002”</param>
        public Dictionary<string, ESLocation> GetLocations( string rcIds, int rtfId)
        {
            // Loads every row for rtfId whose ExcelServerRCID appears in the comma-separated
            // rcIds, and keys the result by RcId. Several rows can share an rcId with different
            // ExcelServerRN values; only the first one returned is kept.
            this.ClearValuesAndFilter();
            MainTable.SetFilterIn("ExcelServerRCID", rcIds, false);
            MainTable.SetFilter("RtfId", rtfId, "=");

            if (!MainTable.GetList())
            {
                ThrowError(MainTable.ErrInfo);
            }

            Dictionary<string, ESLocation> dic = new Dictionary<string, ESLocation>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ESLocation x = this._GetBO(i);
                // This check keeps a repeated RcId from making Dictionary.Add throw.
                if (!dic.ContainsKey(x.RcId))
                {
                    dic.Add(x.RcId, x);
                }
            }

            return dic;
        }

        /// <summary>
        /// Returns every row for rcId across all RtfId and ExcelServerRN values, one object per row
        /// in fetch order. The list is empty when nothing matches.
        /// </summary>
        public List<ESLocation> GetLocations(string rcId)
        {
            this.ClearValuesAndFilter();
            MainTable.SetFilter("ExcelServerRCID", rcId, "=");
            if (!MainTable.GetList())
            {
                ThrowError(MainTable.ErrInfo);
            }

            List<ESLocation> list = new List<ESLocation>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ESLocation x = this._GetBO(i);
                list.Add(x);
            }

            return list;
        }

        /// <summary>
        /// Joins ES_Location with ES_v_Rtfs on RtfId for every row whose RtId equals rtId, and
        /// returns the raw recordset. If an exception occurs, the error is recorded with SetErr and
        /// null is returned, so callers must check for null.
        /// </summary>
        public CLDBCommon.IESRecordset GetData(string rtId)
        {
            CLDBCommon.cESParams oParams = new CLDBCommon.cESParams();
            DBHelper.SetCol(ref oParams, "RtId", rtId, CLDBCommon.ESDataTypes.Varchar, false);
            try
            {
                 this.AddFldInMain("ExcelServerRCID", CLDBCommon.ESDataTypes.Varchar,
                        this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none);
                AddFldInMain("RtfId", CLDBCommon.ESDataTypes.Integer, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
                AddFldInMain("ExcelServerRN", CLDBCommon.ESDataTypes.Integer, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
                AddFldInMain("Address", CLDBCommon.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false);
                AddFldInMain("RealLat", CLDBCommon.ESDataTypes.Double, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
                AddFldInMain("RealLon", CLDBCommon.ESDataTypes.Double, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
                AddFldInMain("Latitude", CLDBCommon.ESDataTypes.Double, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
                AddFldInMain("Longitude", CLDBCommon.ESDataTypes.Double, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
                AddFldInMain("Name", CLDBCommon.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false);

                string sFlds = "";
                // Building RtfName as "DtName.FldName" needs different syntax per DBMS: the +
                // operator for Access, fCONCAT for postgre, and CONCAT for any other DBMS.
                if (this.dba.DBMSType == CLDBCommon.DBMSTypes.Access)
                {
                    sFlds = "l.ExcelServerRcId,l.ExcelServerRn,rtfs.DtName + '.' + rtfs.FldName as RtfName,l.Address,l.RealLat,l.RealLon,l.Latitude,l.Longitude,l.Name";
                }
                else if (this.dba.DBMSType == CLDBCommon.DBMSTypes.postgre)
                { 
                    sFlds = "l.ExcelServerRcId,l.ExcelServerRn,fCONCAT(rtfs.DtName, '.', rtfs.FldName) as RtfName,l.Address,l.RealLat,l.RealLon,l.Latitude,l.Longitude,l.Name";
                }
                else
                {
                    sFlds = "l.ExcelServerRcId,l.ExcelServerRn,CONCAT(rtfs.DtName, '.', rtfs.FldName) as RtfName,l.Address,l.RealLat,l.RealLon,l.Latitude,l.Longitude,l.Name";
                }
                string sTables = "ES_Location l, ES_v_Rtfs rtfs";
                // The ? placeholder is bound to the RtId parameter built at the top of the method.
                // The second condition is the join.
                string sFilters = "rtfs.RtId=? and l.RtfId = rtfs.RtfId";

                string CMD_FORMAT = "select {0} from {1} where {2}";
                CMD_FORMAT = string.Format(CMD_FORMAT, sFlds, sTables, sFilters);
                return this.dba.ExecQuery(CMD_FORMAT, oParams);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESLocation.GetData: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }
    }
}
