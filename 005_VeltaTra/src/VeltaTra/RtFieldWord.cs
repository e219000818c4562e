/*
 * Maps report fields between objects and the ES_Rtfs table and ES_v_Rtfs view, and keeps the
 * physical report table's columns in step when fields are saved or deleted. ESRtFieldWord holds
 * report-specific values itself and forwards its column-definition properties to an embedded
 * ESDBFieldWord. ESRtFieldWordRepo fills objects from MainTable rows in _GetBO_Basic and writes
 * them back in _SetBO. Save writes the embedded field first, then the report-field row, then adds
 * or alters the physical column, all in one transaction. Snapshot values (Id_0, Name_0,
 * InnerType_0, IsPk_0) are set on load and refreshed by AfterSave_, and later updates compare
 * against or pass them as the old values.
 */
using System;
using System.Xml;

namespace VeltaTra
{
    #region the data object
    public class ESRtFieldWord : BOItem
    {
        /// <summary>
        /// Holds the column definition behind this report field; the forwarding properties below
        /// read and write it, so both objects always see the same values.
        /// </summary>
        private ESDBFieldWord m_oBaseFld = new();
        /// <summary>
        /// These public fields are the report-specific columns of ES_Rtfs; _SetBO writes each of
        /// them and _GetBO_Basic reads them back, with the booleans stored as 1 or 0.
        /// </summary>
        public string RtId = "";
        public int D;
        public int SheetId;
        public int RttId;
        public int RtfNo;
        public int OrdNo;
        public CESEnum_OrdType OrdType;
        public int GrpNo;
        public CESEnum_OrdType GrpOrdType;
        public string GrpSortFlds = "";
        public bool Hidden;
        public string DataFormat = "";
        public bool DFApplyToStdList;

        /// <summary>
        /// The setter is internal, so code outside the assembly can read the table id but cannot
        /// move a field to another table.
        /// </summary>
        public int DtId
        {
            get => m_oBaseFld.DtId;
            internal set => m_oBaseFld.DtId = value;
        }
        public string DtName
        {
            get => m_oBaseFld.DtName;
            set => m_oBaseFld.DtName = value;
        }
        public int BaseFldId
        {
            get => m_oBaseFld.Id;
            set => m_oBaseFld.Id = value;
        }
        public CESEnum_BaseType BaseType
        {
            get => m_oBaseFld.BaseType;
            set => m_oBaseFld.BaseType = value;
        }
        public string DataType
        {
            get => m_oBaseFld.DataType;
            set => m_oBaseFld.DataType = value;
        }
        public string InnerType
        {
            get => m_oBaseFld.InnerType;
            set => m_oBaseFld.InnerType = value;
        }
        public string InnerType_0
        {
            get => m_oBaseFld.InnerType_0;
            set => m_oBaseFld.InnerType_0 = value;
        }
        public bool DefChanged_
        {
            get => m_oBaseFld.DefChanged_;
        }
        public bool IsIdentity
        {
            get => m_oBaseFld.IsIdentity;
            set => m_oBaseFld.IsIdentity = value;
        }
        public string Name
        {
            get => m_oBaseFld.Name;
            set => m_oBaseFld.Name = value;
        }
        public string Name_0
        {
            get => m_oBaseFld.Name_0;
        }
        public string RealName
        {
            get => m_oBaseFld.RealName;
            set => m_oBaseFld.RealName = value;
        }
        public bool IsPk
        {
            get => m_oBaseFld.IsPk;
            set => m_oBaseFld.IsPk = value;
        }
        public string PicType
        {
            get => m_oBaseFld.PicType;
            set => m_oBaseFld.PicType = value;
        }
        public int L
        {
            get => m_oBaseFld.L;
            set => m_oBaseFld.L = value;
        }
        /// <summary>
        /// Id is the RtfId row key, and Id_0 is its value at load or last save; _SetBO passes both
        /// to SetFldValue, so the row keeps its old key next to the new one.
        /// </summary>
        public int Id
        {
            get;
            internal set;
        }
        public int Id_0
        {
            get;
            internal set;
        }
        public int No
        {
            get => m_oBaseFld.No;
            set => m_oBaseFld.No = value;
        }
        internal ESDBFieldWord BaseFld_ { get => m_oBaseFld; }

        /// <summary>
        /// Copies current values into the snapshot fields after a successful save, so the next save
        /// treats them as the old values. For example, Save passes Name_0 to ModifyFldType as the
        /// old column name, so renaming "A" to "B" and saving moves Name_0 to "B".
        /// </summary>
        internal override void AfterSave_()
        {
            Id_0 = Id;
            BaseFld_.Name_0 = Name;
            BaseFld_.InnerType_0 = InnerType;
            BaseFld_.IsPk_0 = IsPk;
            ExistsInDB = true;
        }
        /// <summary>
        /// Parses DataFormat as XML and reads the "class" attribute of the root's "numeral" child
        /// element; for &lt;f&gt;&lt;numeral class="2"/&gt;&lt;/f&gt; the result is 2, and an empty
        /// DataFormat gives 0.
        /// </summary>
        public int FormatClass
        {
            get
            {
                if (!string.IsNullOrEmpty(DataFormat))
                {
                    XmlDocument xmlDocFormat = new XmlDocument();
                    xmlDocFormat.LoadXml(DataFormat);
                    return int.Parse(((XmlElement)(xmlDocFormat.DocumentElement.SelectSingleNode("numeral"))).GetAttribute("class"));
                }
                return 0;
            }
        }
    }
    /// <summary>
    /// Entries are keyed by field name and also by Id (see Add below), which is why Item and Remove
    /// accept either a name or "F" followed by the id.
    /// </summary>
    public class ESRtFieldsWord : BOList<ESRtFieldWord>
    {
        /// <summary>
        /// get report field by name or by id
        /// </summary>
        /// <param name="key">Field name; Or field identity, in the form of F followed by the id.</param>
        /// <returns>The field found by name or id; null if the part after F is not a number. Throws if key is empty, or is not a field name and does not start with F.</returns>
        public new ESRtFieldWord Item(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ESProgException("The key of field to be find can not be empty.");
            }
            // Name lookup comes first, so a field actually named "F12" is returned by name, not
            // looked up as id 12.
            if (ContainsKey(key))
            {
                return base.Item(key);
            }
            else if (key.ToUpper().Substring(0, 1) != "F")
            {
                throw new ESProgException(string.Format("Field {0} it not in the set of fields.", key));
            }
            // The F check is case-insensitive, so "f12" and "F12" both reach ItemById(12), while
            // "Fx" fails the parse and returns null.
            int iFldId = 0;
            if (int.TryParse(key.Substring(1), out iFldId))
            {
                return ItemById(iFldId);
            }
            return null;
        }
        /// <summary>
        /// remove field by name or by id.<br>If the key is empty, return promptly. If key is not a field name, the part after its first character is taken as identity.</br>
        /// </summary>
        /// <param name="key">Field name; Or field identity, in the form of F followed by the id.</param>
        public new void Remove(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            // Unlike Item, there is no check of the first character, so "X12" also removes id 12;
            // a one-character key leaves an empty string to parse, so nothing is removed.
            if (ContainsKey(key))
            {
                base.Remove(key);
            }
            else
            {
                int id = 0;
                if (int.TryParse(key.Substring(1), out id))
                {
                    RemoveById(id);
                }
            }
        }
        /// <summary>
        /// Registers the field under both its Name and its Id; fields with Id 0 share that id key
        /// until Save assigns one.
        /// </summary>
        public void Add(ESRtFieldWord f)
        {
            Add(f.Name, f, f.Id);
        }
    }
    #endregion

    #region the data repository
    public class ESRtFieldWordRepo : BOSet
    {
        /// <summary>
        /// Holds the column list used when GetAll_ asks for basic properties only; it is filled
        /// once in Init_.
        /// </summary>
        private string m_sBasicFldProp = "";
        public ESRtFieldWordRepo()
        {
            Init_();
        }
        protected override void Init_()
        {
            // ES_Rtfs is the table that gets written and ES_v_Rtfs is the view that gets read, so
            // the view supplies the extra fields declared below.
            SetMainTable("ES_Rtfs", "ES_v_Rtfs", "", "", "", "");
            #region ES_Rtfs
            AddFldInMain("RtfId", CLDBCommon.ESDataTypes.Int32,
                GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                true, CESEnum_SysId.none);
            AddFldInMain("RtId", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("SheetId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("FldId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("RttId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("IfHidden", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("OrdNo", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("OrdType", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("GrpNo", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("GrpOrdType", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("GrpSortFlds", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000);
            AddFldInMain("DataFormat", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInMain("DFApplyToStdList", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            #endregion

            #region ES_v_Rtfs
            // The fields declared with the trailing true come from the view; _SetBO never writes
            // them, and the column definition is saved through ESDBFieldWordRepo instead.
            AddFldInMain("DataType", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DtId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("FldName", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("FldNo", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("BaseType", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("InnerType", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("IsIdentity", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("RealName", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("IfPk", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("PicType", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("L", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("D", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
            // Built at this point, after the view's column-definition fields and before RtfNo and
            // the fields below it are added, so its content depends on declaration order and
            // moving lines across it changes what a basic-only load reads.
            m_sBasicFldProp = MainTable.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
            AddFldInMain("RtfNo", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("DataRng", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("Rf", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("Rt", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("Cf", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("Ct", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("UpdTime", CLDBCommon.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), ""); //For compare, not read
            //Extra fields from joined tables
            AddFldInMain("RtName", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DtId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true); //db table id
            AddFldInMain("DtName", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true); //db table name
            AddFldInMain("State", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Style", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
            #endregion

            //Composition key: RtId,FldId
            MainTable.AddAk("RtId,FldId");

            #region a sub-table for update when setting another field as the source of data
            AddSubTable("ES_v_RtfMatchOnSameFld");
            AddFldInSub("ES_v_RtfMatchOnSameFld", "FldId", CLDBCommon.ESDataTypes.Int32);
            AddFldInSub("ES_v_RtfMatchOnSameFld", "RtfId", CLDBCommon.ESDataTypes.Int32);
            AddFldInSub("ES_v_RtfMatchOnSameFld", "RtId1", CLDBCommon.ESDataTypes.String);
            AddFldInSub("ES_v_RtfMatchOnSameFld", "RtName1", CLDBCommon.ESDataTypes.String);
            #endregion
        }
        /// <summary>
        /// Marks both the report field and its embedded field as existing in the database, so a
        /// later Save on a loaded object takes the update path and does not allocate new ids.
        /// </summary>
        private ESRtFieldWord _GetBO(int index = 0)
        {
            ESRtFieldWord x = new();
            x.ExistsInDB = true;
            x.BaseFld_.ExistsInDB = true;
            _GetBO_Basic(ref x, index);
            return x;
        }
        private void _GetBO_Basic(ref ESRtFieldWord x, int index = 0)
        {
            //table ES_v_rtfs
            x.Id = MainTable.GetFldValue<int>("RtfId", index);
            // The snapshots are set equal to the loaded values, so right after loading nothing
            // counts as changed.
            x.Id_0 = x.Id;
            x.RtId = MainTable.GetFldValue<string>("RtId", index);
            x.SheetId = MainTable.GetFldValue<int>("SheetId", index);
            x.RttId = MainTable.GetFldValue<int>("RttId", index);
            x.RtfNo = MainTable.GetFldValue<int>("RtfNo", index);
            x.BaseFldId = MainTable.GetFldValue<int>("FldId", index);
            x.BaseFld_.Id_0 = x.BaseFldId;
            x.OrdNo = MainTable.GetFldValue<int>("OrdNo", index);
            x.OrdType = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdType", index);
            x.GrpNo = MainTable.GetFldValue<int>("GrpNo", index);
            x.GrpOrdType = (CESEnum_OrdType)MainTable.GetFldValue<int>("GrpOrdType", index);
            x.GrpSortFlds = (string)MainTable.GetFldValue<string>("GrpSortFlds", index);
            // Any stored value other than 1 reads as false.
            x.Hidden = MainTable.GetFldValue<int>("IfHidden", index) == 1;
            x.DataFormat = (string)MainTable.GetFldValue<string>("DataFormat", index);
            x.DFApplyToStdList = MainTable.GetFldValue<int>("DFApplyToStdList", index) == 1;
            ESDBFieldWord fld = x.BaseFld_;
            fld.Id = MainTable.GetFldValue<int>("FldId", index);
            fld.DataType = (string)MainTable.GetFldValue<string>("DataType", index);
            fld.DtId = MainTable.GetFldValue<int>("DtId", index);
            fld.Name = (string)MainTable.GetFldValue<string>("FldName", index);
            // x.Name reads back fld.Name, which was just set, so Name_0 starts equal to the loaded
            // name; the same holds for InnerType_0 and IsPk_0 below.
            fld.Name_0 = x.Name;
            fld.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", index);
            fld.InnerType = (string)MainTable.GetFldValue<string>("InnerType", index);
            fld.InnerType_0 = x.InnerType;
            fld.IsIdentity = MainTable.GetFldValue<int>("IsIdentity", index) == 1;
            fld.RealName = (string)MainTable.GetFldValue<string>("RealName", index);
            fld.IsPk = MainTable.GetFldValue<int>("IfPk", index) == 1;
            fld.IsPk_0 = x.IsPk;
            fld.PicType = (string)MainTable.GetFldValue<string>("PicType", index);
            fld.L = MainTable.GetFldValue<int>("L", index);
            fld.No = MainTable.GetFldValue<int>("FldNo", index);
        }

        /// <summary>
        /// Fills row index of MainTable; only ES_Rtfs columns are written, and RtfId and FldId also
        /// carry their snapshot values.
        /// </summary>
        private void _SetBO(ESRtFieldWord x, int index = 0)
        {
            MainTable.SetFldValue("RtfId", x.Id, x.Id_0, index);
            MainTable.SetFldValue("RtId", x.RtId, index);
            MainTable.SetFldValue("SheetId", x.SheetId, index);       
            MainTable.SetFldValue("FldId", x.BaseFldId, x.BaseFld_.Id_0, index);
            MainTable.SetFldValue("RttId", x.RttId, index);
            MainTable.SetFldValue("RtfNo", x.RtfNo, index);
            MainTable.SetFldValue("OrdNo", x.OrdNo, index);
            MainTable.SetFldValue("OrdType", (int)x.OrdType, index);
            MainTable.SetFldValue("GrpNo", x.GrpNo, index);
            MainTable.SetFldValue("GrpOrdType", (int)x.GrpOrdType, index);
            MainTable.SetFldValue("GrpSortFlds", x.GrpSortFlds, index);
            MainTable.SetFldValue("IfHidden", x.Hidden ? 1 : 0, index);
            MainTable.SetFldValue("DataFormat", x.DataFormat, index);
            MainTable.SetFldValue("DFApplyToStdList", x.DFApplyToStdList ? 1 : 0, index);
        }

        /// <summary>
        /// Clears earlier values and filters, loads every row whose RttId equals the table's id,
        /// and adds each one to t.Fields keyed by name and id. Load errors are raised through
        /// ThrowError, not returned.
        /// </summary>
        internal void GetAll_(ref ESRtTableWord t, bool basicPropOnly = false)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RttId", t.Id);
            string sProps = basicPropOnly ? m_sBasicFldProp : "";
            if (!GetList(true, false, "", basicPropOnly, sProps))
            {
                ThrowError(ErrInfo);
            }
            ESRtFieldWord x = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                t.Fields.Add(x.Name, x, x.Id);
            }
        }
        /// <summary>
        /// An empty set returns before any query, because the filter is seeded from ts[0].
        /// </summary>
        internal void GetAll_(ref ESRtTablesWord ts, bool basicPropOnly = false)
        {
            if(ts.Count == 0)
            {
                return;
            }
            ClearValuesAndFilter();
            // The first id starts an "in" filter and the rest are appended, so ids 3 and 7 give
            // RttId in (3, 7); each loaded row is then attached to its owning table through
            // ItemById(x.RttId).
            MainTable.SetFilter("RttId", ts[0].Id,"in");
            for (int i = 1; i < ts.Count; i++)
            {
                MainTable.AddValue2Filter("RttId", ts[i].Id);
            }
            string sProps = basicPropOnly ? m_sBasicFldProp : "";
            if (!GetList(true, false, "", basicPropOnly, sProps))
            {
                ThrowError(ErrInfo);
            }
            ESRtFieldWord x = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                ts.ItemById(x.RttId).Fields.Add(x.Name, x, x.Id);
            }
        }
        /// <summary>
        /// tabCreated says whether the physical report table exists and must gain or change a
        /// column; baseNoChg skips saving the embedded column definition.
        /// </summary>
        public bool Save(ref ESRtFieldWord x, bool tabCreated, bool baseNoChg = false)
        {
            bool bStartNewTrans = false;
            try
            {
                ClearValues();
                // An object is new if it has no id yet or was never loaded or saved, for example a
                // loaded field with Id 15 takes the update path, while a new object with Id 0 gets
                // an RtfId here.
                bool bIsNew = x.Id == 0 || !x.ExistsInDB;
                if (bIsNew)
                {
                    if (x.Id == 0)
                    {
                        // Ids already set by the caller are kept; only zero ids are drawn from the
                        // system id sequence, one at a time.
                        x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId, 1);
                    }
                    if (x.BaseFldId == 0)
                    {
                        x.BaseFldId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, 1);
                    }
                }
                // Values are staged before the transaction begins, and the embedded field is saved
                // first inside it, so a failure there returns false before the report-field row is
                // written.
                _SetBO(x);
                BeginTrans(ref bStartNewTrans);
                if (!baseNoChg)
                {
                    ESDBFieldWordRepo repo = new();
                    ESDBFieldWord fld = x.BaseFld_;
                    if (!repo.Save(ref fld,m_oDba))
                    {
                        SetErr(repo.ErrInfo);
                        return false;
                    }
                }

                bool r = false;
                if (bIsNew)
                {
                    r = this.Add(true);
                    // The single & evaluates both operands, but the column is added only when the
                    // insert succeeded and the physical table exists.
                    if (r & tabCreated)
                    {
                        DBHelper.AddFld(m_oDba, x.DtName, x.Name, x.InnerType);
                    }
                }
                else
                {
                    r = this.Update();
                    if (r)
                    {
                        if (tabCreated && x.DefChanged_)
                        {
                            // The physical column is altered from its old name Name_0 to the
                            // current name and type, and only when the definition is reported
                            // changed.
                            DBHelper.ModifyFldType(m_oDba, x.DtName, x.Name_0, x.Name, x.InnerType, false);
                        }
                    }
                }

                if (!r)
                {
                    return false;
                }
                r = CommitTrans(ref bStartNewTrans);
                // The snapshots are refreshed only when the commit succeeded and the flag
                // m_bInTransTriggerByOther is false.
                if(r && !m_bInTransTriggerByOther)
                {
                    x.AfterSave_();
                }
                return r;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtFieldWord.Save: " + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                // EndTrans runs on every exit, including the early false returns and the catch
                // path, with the flag set by BeginTrans.
                EndTrans(bStartNewTrans);
            }
        }
        /// <summary>
        /// Deletes report-field rows of table x, and optionally drops columns from the physical
        /// table named x.Name when that table is created. Note that the filter here is cleared with
        /// ClearFilter only, not ClearValuesAndFilter.
        /// </summary>
        public bool Delete(ESRtTableWord x, string fldIds, string fldNames)
        {
            bool bStartNewTrans = false;
            MainTable.ClearFilter();
            MainTable.SetFilter("RttId", x.Id);
            // A list such as "4,9" narrows the delete to RtfId in (4, 9); an empty or null fldIds
            // leaves only the RttId filter, so every field of the table is deleted. Each entry
            // goes through int.Parse, before the try block.
            if (!string.IsNullOrEmpty(fldIds))
            {
                string[] aIds = fldIds.Split(',');
                MainTable.SetFilter("RtfId", int.Parse(aIds[0]), "in");
                for (int i = 1; i < aIds.Length; i++)
                {
                    MainTable.AddValue2Filter("RtfId", int.Parse(aIds[i]));
                }
            }
            try
            {
                BeginTrans(ref bStartNewTrans);
                if (!Delete())
                {
                    return false;
                }
                // The row delete runs first, so the columns are dropped only after it succeeds and
                // within the same transaction.
                if (x.Created && !string.IsNullOrEmpty(fldNames))
                {
                    DBHelper.DeleteFlds(m_oDba, x.Name, fldNames);
                }
                return CommitTrans(ref bStartNewTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtFieldWord.Delete: " + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bStartNewTrans);
            }
        }
        /// <summary>
        /// Writes every field of flds into its own row index, then updates only the columns named
        /// in propFldNames; a failure is raised through ThrowError, not returned as false.
        /// </summary>
        internal void UpdateProp_(ESRtFieldsWord flds, string propFldNames)
        {
            ClearValues();
            for (int i = 0; i < flds.Count; i++)
            {
                _SetBO(flds[i], i);
            }
            if (!MainTable.Update2DB(-1, "", propFldNames))
            {
                ThrowError(MainTable.ErrInfo);
            }
        }
    }
    public class CESType_FilterRtTable
    {
        public bool ExcludeHidden;
        public string RtId = "";
        public bool CreatedOnly;
        public int Style;
        public int SheetId;

    }
    #endregion
}
