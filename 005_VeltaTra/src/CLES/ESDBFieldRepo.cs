/*
 * Keeps the field-definition records of a data table in step with the database through the BOSet
 * base. Init_ declares the main table and its view, the columns, a DtId plus FldName key, and the
 * dependent tables that point at FldId. Readers set filters on the shared MainTable, load rows,
 * and turn each row into an ESDBField through _GetBO. Save and UpdateProp_ go the other way
 * through _SetBO, which fills row 0. When the physical table already exists, Save also adds,
 * drops, retypes or renames columns on that table and on its "_wi" and "_bak" copies, all in one
 * transaction. Filters and values stay on MainTable between calls, so the read, delete and
 * property-update methods clear them first.
 */
using System;
using CLDBCommon;

namespace clES {

    public class ESDBFieldRepo:BOSet
	{
		
		public ESDBFieldRepo()
		{
			// Registering the layout in the constructor means every instance has its tables and
			// columns declared before any read, save or delete runs.
			Init_();
		}
		protected override void Init_()
		{
			// "ES_DataField" is the table that rows are written to, and "ES_v_DataField" is the
			// view name, which GetList later reads from MainTable.ViewName for its hand-built
			// query.
			SetMainTable("ES_DataField", "ES_v_DataField", "", "", "", "");
			// FldId is the only main column with true in the sixth argument, and it is the column
			// the sub-table links below refer to.
			AddFldInMain("FldId", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("DataType", ESDataTypes.DT_String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("DtId", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("FldName", ESDataTypes.DT_String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("FldNo", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("BaseType", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("InnerType", ESDataTypes.DT_String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("IsIdentity", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("NotNull", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("RealName", ESDataTypes.DT_String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("IfPk", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("PicType", ESDataTypes.DT_String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 8, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("L", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("Expr", ESDataTypes.DT_String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("IsVirtual", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("DataEncrypt", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("DataDecrypt", ESDataTypes.DT_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			this.AddFldInMain("UpdTime", ESDataTypes.DT_Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("DataFormat", ESDataTypes.DT_String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			// These last three columns differ from the ones above in two ways: they have an empty
			// display name and true in the eighth argument. _SetBO never writes them.
			this.AddFldInMain("FldRealName", ESDataTypes.DT_String, "", "", 0, false, CESEnum_SysId.none, true, "","", 0, false, true, "", false, false, false);
			this.AddFldInMain("IsPk", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, true, "","", 0, false, true, "", false, false, false);
			this.AddFldInMain("DtName", ESDataTypes.DT_String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			// Both key columns go in as one comma-joined string.
			MainTable.AddAk("DtId,FldName");

			AddSubTable("ES_IdxFld");
			AddFldInSub("ES_IdxFld", "IdxId", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_IdxFld", "FldId", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			// The second argument names the main-table column and the third the sub-table column,
			// as the ES_v_DataFieldRef and ES_URuleFill links show with ObjId and FldIdDest. Only
			// ES_IdxFld and ES_WordStd use cascade. The other links use restrict.
			AddFk("ES_IdxFld", "FldId", "FldId", Enum_DelAction.cascade, Enum_DelAction.none);

			AddSubTable("ES_v_DataFieldRef");
			AddFldInSub("ES_v_DataFieldRef", "ObjId", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_v_DataFieldRef", "RefType", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_v_DataFieldRef", "RefId", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_v_DataFieldRef", "RefName", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_v_DataFieldRef", "RtId", ESDataTypes.DT_String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_v_DataFieldRef", "RtName", ESDataTypes.DT_String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFk("ES_v_DataFieldRef", "FldId", "ObjId", Enum_DelAction.restrict, Enum_DelAction.none);

			AddSubTable("ES_RuleRel_DtFld");
			AddFldInSub("ES_RuleRel_DtFld", "RuleId", ESDataTypes.DT_String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_RuleRel_DtFld", "FldId", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFk("ES_RuleRel_DtFld", "FldId", "FldId", Enum_DelAction.restrict, Enum_DelAction.none);

			this.AddSubTable("ES_URuleFill");
			AddFldInSub("ES_URuleFill", "RuleId", ESDataTypes.DT_String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_URuleFill", "FldIdDest", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFk("ES_URuleFill", "FldId", "FldIdDest", Enum_DelAction.restrict, Enum_DelAction.none);

			AddSubTable("ES_StdFld");
			AddFldInSub("ES_StdFld", "FldId", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdFld", "StdId", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFk("ES_StdFld", "FldId", "FldId", Enum_DelAction.restrict, Enum_DelAction.none);

			// ES_WordStd is the only sub table added with explicit options, including a one-to-one
			// relation and no save action.
			AddSubTable("ES_WordStd", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "", "");
			AddFldInSub("ES_WordStd", "FldId", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_WordStd", "StdId", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFk("ES_WordStd", "FldId", "FldId", Enum_DelAction.cascade, Enum_DelAction.none);
		}
		/// <summary>
		/// Reads row index of MainTable, which must already be loaded by GetList or GetListFromRs.
		/// ExistsInDB is set to true, so a later Save of the result takes the update path unless Id
		/// is 0.
		/// </summary>
		private ESDBField _GetBO(int index=0)
		{
			ESDBField fldA = new ESDBField();
			fldA.ExistsInDB = true;
			fldA.Id = MainTable.GetFldValue<int>("FldId", index, false);
			fldA.DataType = MainTable.GetFldValue<string>("DataType", index, false);
			fldA.DtId = MainTable.GetFldValue<int>("DtId", index, false);
			fldA.Name = MainTable.GetFldValue<string>("FldName", index, false);
			fldA.No = MainTable.GetFldValue<int>("FldNo", index, false);
			// The stored int is cast to the enum without a range check, so any number passes
			// through.
			fldA.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", index, false);
			fldA.InnerType = MainTable.GetFldValue<string>("InnerType", index, false);
			// Flag columns count as true only when equal to 1. A stored 2 reads as false.
			fldA.IsIdentity = MainTable.GetFldValue<int>("IsIdentity", index, false) == 1;
			fldA.NotNull = MainTable.GetFldValue<int>("NotNull", index, false) == 1;
			fldA.RealName = MainTable.GetFldValue<string>("RealName", index, false);
			fldA.IsPk = MainTable.GetFldValue<int>("IfPk", index, false) == 1;
			fldA.PicType = MainTable.GetFldValue<string>("PicType", index, false);
			fldA.L = MainTable.GetFldValue<int>("L", index, false);
			fldA.Expr = MainTable.GetFldValue<string>("Expr", index, false);
			fldA.IsVirtual = MainTable.GetFldValue<int>("IsVirtual", index, false) == 1;
			fldA.DataEncrypt = MainTable.GetFldValue<int>("DataEncrypt", index, false) == 1;
			// The _0 copies record the loaded encryption flags, so later changes to DataEncrypt
			// and DataDecrypt can be compared against them.
			fldA.DataEncrypt_0 = fldA.DataEncrypt;
			fldA.DataDecrypt = MainTable.GetFldValue<int>("DataDecrypt", index, false) == 1;
			fldA.DataDecrypt_0 = fldA.DataDecrypt;
			fldA.DataFormat = MainTable.GetFldValue<string>("DataFormat", index, false);
			return fldA;
		}
		/// <summary>
		/// Writes the object into row 0 only, so callers must have cleared MainTable values first.
		/// FldId, DtId, FldName and IsVirtual use the overload that takes a second value as well as
		/// the current one. The other columns use the overload that has the index third.
		/// </summary>
		private void _SetBO(ref ESDBField x,CLDBCommon.DBMSTypes dBMSTypes)
		{
			int index = 0;
			MainTable.SetFldValue("FldId", x.Id, x.Id_0, index, null, Enum_FldValueState.normal, true, false);
			MainTable.SetFldValue("DataType", x.DataType, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("DtId", x.DtId, x.DtId, index, null, Enum_FldValueState.normal, true, false);
			MainTable.SetFldValue("FldName", x.Name, x.Name_0, index, null, Enum_FldValueState.normal, true, false);
			MainTable.SetFldValue("FldNo", x.No, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("BaseType", x.BaseType, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("InnerType", x.InnerType, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("IsIdentity", x.IsIdentity == true ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("NotNull", x.NotNull == true ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
			// RealName is bracketed for the given DBMS type, and the bracketed text is assigned
			// back to x so the object and the stored value match.
			MainTable.SetFldValue("RealName", SqlHelper.AddSquareBrackets(x.RealName,dBMSTypes), index, false, null, Enum_FldValueState.normal, true, false, true); x.RealName = SqlHelper.AddSquareBrackets(x.RealName,dBMSTypes);
			MainTable.SetFldValue("IfPk", x.IsPk == true ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("PicType", x.PicType, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("L", x.L, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("Expr", x.Expr, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("IsVirtual", x.IsVirtual == true ? 1 : 0, x.IsVirtual_0 == true ? 1 : 0, index, null, Enum_FldValueState.normal, true, false);
			MainTable.SetFldValue("DataEncrypt", x.DataEncrypt == true ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("DataDecrypt", x.DataDecrypt == true ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
			MainTable.SetFldValue("DataFormat", x.DataFormat, index, false, null, Enum_FldValueState.normal, true, false, true);
		}

        /// <summary>
        /// Writes the field row and, when tabCreated is true, changes the physical columns, all
        /// inside one transaction. It returns false on any failure, with the message recorded
        /// through SetErr.
        /// </summary>
        public bool Save(ref ESDBField x, CLDBCommon.DBMSTypes dBMSTypes, bool tabCreated = false, CLDBCommon.IDBAccessor dba = null)
		{
			bool bSelfTrans = false;
			try
			{
				// With a caller-supplied accessor, the save joins that accessor's transaction.
				if (dba != null)
					JoinTrans(dba);
				// A record is added when it is not in the database or has no id. For example,
				// ExistsInDB true with Id 0 is added under a new id, while ExistsInDB false with
				// Id 57 is added keeping 57.
				bool bAdd = (!x.ExistsInDB || x.Id == 0);
				if (bAdd && x.Id==0)
				{
					// The new id is taken before _SetBO so it is written into the FldId column and
					// is visible on x to the caller.
					x.Id = (int)DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdFldId, 1, "");
				}
				_SetBO(ref x, dBMSTypes);
				// bSelfTrans is passed by ref here, to CommitTrans and, in finally, to EndTrans,
				// so all three calls work on the same flag.
				BeginTrans(ref bSelfTrans);
				if (bAdd)
				{
					// Returning here still runs the finally block, so EndTrans is called on the
					// failure path too.
					if (!Add(false))
						return false;
					// Virtual fields get no physical column. A real field gets one in the main
					// table and in the "_wi" and "_bak" copies.
					if (tabCreated && x.IsVirtual == false)
					{
						DBHelper.AddFld(m_oDba, x.DtName, x.Name, x.InnerType);
						// An identity field keeps InnerType in the main table but is added as
						// plain "int" in the two copies.
						string type = x.IsIdentity ? "int" : x.InnerType;
						DBHelper.AddFld(m_oDba, x.DtName + "_wi", x.Name, type);
						DBHelper.AddFld(m_oDba, x.DtName + "_bak", x.Name, type);
					}
				}
				else
				{
                    if (!Update(false))
                        return false;
                    // When the virtual flag has flipped, the columns are created in all three
                    // tables (field became real) or dropped from them (field became virtual).
                    if (tabCreated && x.IsVirtual != x.IsVirtual_0)
					{
						if (x.IsVirtual == false)
						{
							DBHelper.AddFld(m_oDba, x.DtName, x.Name, x.InnerType);
							string type = x.IsIdentity ? "int" : x.InnerType;
							DBHelper.AddFld(m_oDba, x.DtName + "_wi", x.Name, type);
							DBHelper.AddFld(m_oDba, x.DtName + "_bak", x.Name, type);
                        }
						else
						{
							DBHelper.DeleteFlds(m_oDba, x.DtName, x.Name);
							DBHelper.DeleteFlds(m_oDba, x.DtName + "_wi", x.Name);
							DBHelper.DeleteFlds(m_oDba, x.DtName + "_bak", x.Name);
						}
					}
					// Definition changes only touch physical columns of real fields, and only when
					// DefChanged_ is set.
					if (tabCreated && x.DefChanged_ && x.IsVirtual==false)
					{
						if (x.IsIdentity==false)
						{
							// Name_0 is passed so that a rename and a type change happen together.
							// The main table's column is required when NotNull or IsPk is set,
							// while the copies follow NotNull alone.
							DBHelper.ModifyFldType(m_oDba, x.DtName, x.Name_0, x.Name, x.InnerType,(x.NotNull||x.IsPk)==true);
							DBHelper.ModifyFldType(m_oDba, x.DtName+"_wi", x.Name_0, x.Name, x.InnerType, x.NotNull);
							DBHelper.ModifyFldType(m_oDba, x.DtName+"_bak", x.Name_0, x.Name, x.InnerType, x.NotNull);
						}
						// For an identity field, only a rename is applied and only when InnerType
						// is unchanged. An identity field whose type changed gets no physical
						// change here.
						if (x.IsIdentity == true && x.InnerType == x.InnerType_0)
						{
							DBHelper.ModifyFldName(m_oDba, x.DtName, x.Name_0, x.Name);
							DBHelper.ModifyFldName(m_oDba, x.DtName + "_wi", x.Name_0, x.Name);
							DBHelper.ModifyFldName(m_oDba, x.DtName + "_bak", x.Name_0, x.Name);
						}
					}
                }
				if (!CommitTrans(ref bSelfTrans))
					return false;
				if (!m_bInTransTriggerByOther)
					x.AfterSave_();
				return true;

			}
			catch (Exception ex)
			{
				// Exceptions are not rethrown. They become an error message and a false result.
				SetErr("Error in ESDBField.Save: " + ex.Message);
				return false;
			}
			finally
			{
				EndTrans(bSelfTrans);
			}
		}
		/// <summary>
		/// Deletes every field of table dtId, or only those whose ids are listed in fldIds. For
		/// "5,9", the first value starts an "in" filter on FldId and the loop appends 9.
		/// </summary>
		public bool Delete(int dtId,string fldIds="")
		{
			MainTable.ClearFilter();
			MainTable.SetFilter("DtId", dtId, "=");
			if(!string.IsNullOrEmpty(fldIds))
			{
				// Each entry goes through int.Parse with no catch here, so an entry such as "x"
				// throws to the caller before anything is deleted.
				string[] aryValues = fldIds.Split(',');
				MainTable.SetFilter("FldId", int.Parse(aryValues[0]), "in");
				for(int i=1;i <  aryValues.Length; i++)
				 MainTable.AddValue2Filter("FldId",int.Parse(aryValues[i]));
			}
			return this.Delete(true, true, true);
		}
		/// <summary>
		/// Returns the non-virtual fields of one table, keyed by field name and ordered by FldNo.
		/// It gives null on failure and an empty collection when nothing matches.
		/// </summary>
		public ESDBFields GetAllSimple(int dtId)
		{
			try
			{
				ESDBFields x = new ESDBFields();
				ClearValuesAndFilter();
				MainTable.SetFilter("DtId", dtId, "=");

				MainTable.SetFilter("IsVirtual", 0, "=");
				// Only FldId, FldName, BaseType and IsVirtual are listed for loading, so the other
				// properties of each returned field are not read from the database.
				if (!GetList(true,false,"FldNo", true, "FldId,FldName,BaseType,IsVirtual","", false))
					return null;
				for (int ii = 0; ii < MainTable.RecordNum; ii++)
				{
					var y = _GetBO(ii);
					x.Add(y.Name, y, 0);
				}
				return x;
			}
			catch (Exception ex)
			{
				SetErr("Error in ESDBField.GetAllSimple: " + ex.Message);
				return null;
			}
		}
		/// <summary>
		/// Loads the fields whose ids are in a comma list. An empty list returns an empty
		/// collection without a query, and a bad id returns null through the catch.
		/// </summary>
		public ESDBFields GetList(string fldIds)
		{
			try
			{
                ESDBFields x = new ESDBFields();
				if (string.IsNullOrEmpty(fldIds))
					return x;
				ClearValuesAndFilter();
                // The column list comes from MainTable's own definition, so the hand-built query
                // selects the same columns that _GetBO reads.
                var colNames = MainTable.FldNames(EnumFldPrefix.none, true, true, false, false, "", true, false, false, true, false, true);
				var sInnerQry = "select " + colNames;
				sInnerQry += " from " + MainTable.ViewName;

				string strWhere = "";
                var aryValues = fldIds.Split(',');
				for (int i = 0; i < aryValues.Length; i++)				
					Pubfunc.f_appItemToList("FldId = " + int.Parse(aryValues[i]), ref strWhere, " or ", false);      
					
				sInnerQry += " where " + strWhere;
				CLDBCommon.IESRecordset rs = m_oDba.ExecQuery(sInnerQry);

				// The recordset is copied into MainTable so _GetBO can read it by row index like
				// any other list.
				MainTable.GetListFromRs(rs);

				for (int ii = 0; ii < MainTable.RecordNum; ii++)
				{
					ESDBField fldA = _GetBO(ii);
					// Keys combine table id and field id, so field 5 of table 3 is stored as
					// "3.5". This lets the result hold fields from several tables.
					x.Add(fldA.DtId.ToString() + "." + fldA.Id.ToString(), fldA, fldA.Id);
				}
				return x;
			}
			catch (Exception ex)
			{
				SetErr("Error in ESDBField.GetList: " + ex.Message);
				return null;
			}
		}
		public ESDBFields GetAllFpTmpFields()
		{
			try
			{
				ESDBFields x = new ESDBFields();
				ClearValuesAndFilter();
				// Selects fields whose BaseType column equals 11, sorted by FldName. DtId and
				// DtName are loaded so each result can be traced to its table.
				MainTable.SetFilter("BaseType", 11, "=");
				if (!GetList(true,false,"FldName",true, "FldId,FldName,BaseType,DtId,DtName",""))
					return null;
				for (int ii = 0; ii < MainTable.RecordNum; ii++)
				{
					var y = _GetBO(ii);
					// Unlike the other readers, results are added without a key.
					x.Add(y);
				}
				return x;
			}
			catch (Exception ex)
			{
				SetErr("Error in ESDBField.GetAllFpTmpFields: " + ex.Message);
				return null;
			}
		}
        /// <summary>
        /// Writes only the columns named in propFldNames for one field. Failure raises an error
        /// through ThrowError instead of returning false, so callers must catch it.
        /// </summary>
        internal void UpdateProp_(ESDBField fld,string propFldNames)
        {
            ClearValues();
            _SetBO(ref fld, m_oDba.DBMSType);
            if (!MainTable.Update2DB(-1,"",propFldNames))
				ThrowError(MainTable.ErrInfo);
        }
    }
}
