/*
 * Maps the additional-property setting records to and from the ES_DataField main table and one of
 * two per-record setting sub-tables, one for users and one for departments, and applies matching
 * column changes to the ES_UserAddProp or ES_DeptAddProp table. The isUser flag picks the
 * sub-table and the physical table in every public method. Init_ defines the table layout. _GetBO
 * and _GetBO_Setting turn loaded rows into ESAddPropSetting objects, and _SetBO writes one object
 * back into row 0. Save, Delete and GetAll wrap those steps in transactions or list loads.
 * Failures are reported through SetErr and a false or null return, not through exceptions.
 */
using System;
using CLDBCommon;

public class ESAddPropSettingRepo : BOSet
{
	public ESAddPropSettingRepo()
	{
		Init_();
	}

	/// <summary>
	/// Every setting field is a column of ES_DataField. DtName, D and TabRealName differ from the
	/// others: their display name is empty and their eighth argument is true. GetAll filters on
	/// TabRealName, and _GetBO reads DtName and D, but _SetBO never writes any of the three.
	/// </summary>
	protected override void Init_()
	{
		base.SetMainTable("ES_DataField", "ES_v_DataField", "", "", "", "");
		AddFldInMain("FldId", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("DataType", ESDataTypes.String, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("DtId", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("FldName", ESDataTypes.String, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("FldNo", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("BaseType", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("InnerType", ESDataTypes.String, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("IsIdentity", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("NotNull", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("RealName", ESDataTypes.String, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("IfPk", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("IdxId", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("PicType", ESDataTypes.String, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 8, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("L", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("Expr", ESDataTypes.String, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("UpdTime", ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("DtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("D", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("TabRealName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		
		// Registers the DtId and FldName pair with the main table through AddAk.
		this.MainTable.AddAk("DtId,FldName", 0);
		
		// The user sub-table is joined to the main row on FldId as One2One. It is the only
		// sub-table that defines PersonalCanUpd and ShowInList, so the code reads and writes those
		// fields only when isUser is true.
		AddSubTable("ES_UserAddPropSetting", "ES_v_UserAddPropSetting", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
		AddFldInSub("ES_UserAddPropSetting", "FldId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_UserAddPropSetting", "DefaultVal", ESDataTypes.String, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_UserAddPropSetting", "StdId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_UserAddPropSetting", "StdName", ESDataTypes.String, "", "", 100, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
		AddFldInSub("ES_UserAddPropSetting", "PersonalCanUpd", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_UserAddPropSetting", "ShowInList", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_UserAddPropSetting", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFk("ES_UserAddPropSetting", "FldId", "FldId", Enum_DelAction.cascade, Enum_DelAction.none);
		
		// The department sub-table is laid out like the user one but without the two per-person
		// flags.
		AddSubTable("ES_DeptAddPropSetting", "ES_v_DeptAddPropSetting", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
		AddFldInSub("ES_DeptAddPropSetting", "FldId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DeptAddPropSetting", "DefaultVal", ESDataTypes.String, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DeptAddPropSetting", "StdId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DeptAddPropSetting", "StdName", ESDataTypes.String, "", "", 100, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
		AddFldInSub("ES_DeptAddPropSetting", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFk("ES_DeptAddPropSetting", "FldId", "FldId", Enum_DelAction.cascade, Enum_DelAction.none);
		
		// The reference view has an empty second table name and uses Enum_SaveAction.none, so this
		// class only reads it and never saves it.
		AddSubTable("ES_v_DataFieldRef", "", this.GetDisplayName(Enum_DispName.ES_DataRef), "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
		AddFldInSub("ES_v_DataFieldRef", "ObjId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataFieldRef", "RefType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataFieldRef", "RefId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataFieldRef", "RefName", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataFieldRef", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataFieldRef", "RtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddRestrictFk("ES_v_DataFieldRef", 10103, "FldId", "ObjId");
	}
	
	
	/// <summary>
	/// Builds the object from main-table row index. It keeps the loaded Id, Name and InnerType in
	/// the _0 fields. _SetBO passes Id_0 and Name_0 to SetFldValue, and Save compares InnerType
	/// with InnerType_0 to decide whether to alter the physical column.
	/// </summary>
	private ESAddPropSetting _GetBO(int index = 0, bool isUser = true)
	{
		ESAddPropSetting x = new ESAddPropSetting();
		x.ExistsInDB = true;
		x.Id = MainTable.GetFldValue<int>("FldId", index);
		x.Id_0 = x.Id;
		x.DataType = MainTable.GetFldValue<string>("DataType", index);
		x.DtId = MainTable.GetFldValue<int>("DtId", index);
		x.Name = MainTable.GetFldValue<string>("FldName", index);
		x.Name_0 = x.Name;
		x.No = MainTable.GetFldValue<int>("FldNo", index);
		x.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", index);
		x.InnerType = MainTable.GetFldValue<string>("InnerType", index);
		x.InnerType_0 = x.InnerType;
		// The integer flags become true only for the value 1, so 0, 2 or any other value gives
		// false.
		x.IsIdentity = MainTable.GetFldValue<int>("IsIdentity", index) == 1;
		x.NotNull = MainTable.GetFldValue<int>("NotNull", index) == 1;
		x.RealName = MainTable.GetFldValue<string>("RealName", index);
		x.IsPk = MainTable.GetFldValue<int>("IfPk", index) == 1;
		x.PicType = MainTable.GetFldValue<string>("PicType", index);
		x.L = MainTable.GetFldValue<int>("L", index);
		x.Expr = MainTable.GetFldValue<string>("Expr", index);
		x.D = MainTable.GetFldValue<int>("D", index);
		x.DtName = MainTable.GetFldValue<string>("DtName", index);
		
		_GetBO_Setting(ref x, index, isUser);
		
		return x;
	}
	
	
	/// <summary>
	/// Copies the sub-table values that belong to main row index into x. If no sub-table row
	/// matches, the method returns early and DefaultVal, StdId, StdName and the two flags keep
	/// whatever values the new object started with.
	/// </summary>
	private void _GetBO_Setting(ref ESAddPropSetting x, int index, bool isUser = true)
	{
		string subtablename = isUser? "ES_UserAddPropSetting" : "ES_DeptAddPropSetting";
		string rows = LocateInSubTable(subtablename, index);
		if (rows == "")
			return;
		
		// LocateInSubTable returns matching row positions as a comma-separated string, and only
		// the first one is used. For example, "3,7" reads sub-table row 3.
		int i = int.Parse(rows.Split(',')[0]);
		
		BOTable subtable = this.SubTable(subtablename);
		x.DefaultVal = subtable.GetFldValue<string>("DefaultVal", i);
		x.StdId = subtable.GetFldValue<int>("StdId", i);
		x.StdName = subtable.GetFldValue<string>("StdName", i);
		if (isUser)
			x.PersonalCanUpd = subtable.GetFldValue<int>("PersonalCanUpd", i) == 1;
		if (isUser)
			x.ShowInList = subtable.GetFldValue<int>("ShowInList", i) == 1;
	}
	/// <summary>
	/// This override and SetBO_ are left empty. The mapping needs the isUser choice, so it goes
	/// through the private _GetBO and _SetBO instead.
	/// </summary>
	protected override void GetBO_()
	{
		
	}

	
	
	/// <summary>
	/// Clears the loaded values first, so row 0 holds only this object before Add or Update runs.
	/// StdName and the view-only main fields are not written.
	/// </summary>
	private void _SetBO(ESAddPropSetting x, bool isUser = true)
	{
		ClearValues();
		int index = 0;
		
		this.MainTable.SetFldValue("FldId", x.Id, x.Id_0, index);
		this.MainTable.SetFldValue("DataType", x.DataType, index);
		this.MainTable.SetFldValue("DtId", x.DtId, index);
		this.MainTable.SetFldValue("FldName", x.Name, x.Name_0, index);
		this.MainTable.SetFldValue("FldNo", x.No, index);
		this.MainTable.SetFldValue("BaseType", x.BaseType, index);
		this.MainTable.SetFldValue("InnerType", x.InnerType, index);
		this.MainTable.SetFldValue("IsIdentity", x.IsIdentity, index);
		this.MainTable.SetFldValue("NotNull", x.NotNull, index);
		this.MainTable.SetFldValue("RealName", x.RealName, index);
		this.MainTable.SetFldValue("IfPk", x.IsPk, index);
		this.MainTable.SetFldValue("PicType", x.PicType, index);
		this.MainTable.SetFldValue("L", x.L, index);
		this.MainTable.SetFldValue("Expr", x.Expr, index);
		BOTable subtable;
		if (isUser)
		{
			subtable = SubTable("ES_UserAddPropSetting");
			subtable.SetFldValue("PersonalCanUpd", x.PersonalCanUpd, index);
			subtable.SetFldValue("ShowInList", x.ShowInList, index);
		}
		else
		{
			subtable = SubTable("ES_DeptAddPropSetting");
		}
			
		// FldId is written into the sub-table row as well, so the setting row carries the same key
		// as the main row.
		subtable.SetFldValue("FldId", x.Id, x.Id_0, index);
		subtable.SetFldValue("DefaultVal", x.DefaultVal, index);
		subtable.SetFldValue("StdId", x.StdId, index);
	}
	
	
	protected override void SetBO_()
	{
		
	}
	
	/// <summary>
	/// fldIds and realNames are independent comma-separated lists. If both are null or empty, the
	/// method only begins and commits the transaction.
	/// </summary>
	public bool Delete(string fldIds, string realNames, bool isUser = true)
	{
		bool isTransBegun = false;
		try
		{
			this.BeginTrans(ref isTransBegun);
			
			MainTable.ClearFilter();
			
			
			if (!string.IsNullOrEmpty(fldIds))
			{
				string[] ids = fldIds.Split(',');
				// Builds an "in" filter from the first id and adds the rest. For example, "4,9"
				// filters FldId in (4, 9). A non-numeric id makes int.Parse throw, which the catch
				// turns into SetErr and false.
				MainTable.SetFilter("FldId", int.Parse(ids[0]), "in");
				for (int i = 1; i < ids.Length; i++)
				{
					MainTable.AddValue2Filter("FldId", int.Parse(ids[i]));
				}
				
				// On a false result the method returns without committing. The finally block still
				// calls EndTrans with the flag set by BeginTrans.
				if (!base.Delete(true, true, true))
					return false;
			}
			
			if (!string.IsNullOrEmpty(realNames))
			{
				string tableName = isUser? "ES_UserAddProp" : "ES_DeptAddProp";
				// A separate BOTable on the physical property table is joined to the same
				// transaction as the main delete, so the column clearing below is committed
				// together with it.
				BOTable t = new BOTable();
				t.Connect(this.m_oConnState, "", "", "");
				t.SetTableName(tableName);
				t.JoinTrans(this.m_oDba);
				
				string realname = "";
				foreach (string tmp in realNames.Split(','))
				{
					realname = tmp;
					// Each name has its brackets removed, its column altered to nvarchar(50), and
					// is then added as a string field whose value is marked null. The Update2DB
					// call after the loop writes those nulls for the whole list.
					realname = SqlHelper.RemoveBrackets(realname, dba.DBMSType);
					DBHelper.ModifyFldType(this.m_oDba, tableName, realname, realname, "nvarchar(50)");
					t.AddField(realname, ESDataTypes.String, "", "", 0);
					t.SetFldValue(realname, null, 0, false, null, Enum_FldValueState.isNull);
				}
				if (!t.Update2DB(-1, "", realNames))
					return false;
			}
			if (!this.m_oDba.CommitTrans())
				return false;
			
			return true;
		}
		catch (Exception ex)
		{
			SetErr("Error in ESAddPropSetting.Delete: " + ex.Message);
			return false;
		}
		finally
		{
			this.EndTrans(isTransBegun);
		}
	}
	
	
	/// <summary>
	/// When an outside dba is passed, the repository joins that accessor's transaction before
	/// starting its own.
	/// </summary>
	public bool Save(ref ESAddPropSetting x, CLDBCommon.IDBAccessor dba = null, bool isUser = true)
	{
		bool isTransBegun = false;
		try
		{
			if (dba != null)
				JoinTrans(dba);
			
			// A record counts as new when it was never loaded or its Id is 0. A new system id is
			// drawn only when Id is 0, so a new object with a preset Id keeps that Id.
			bool isAdd = !x.ExistsInDB || x.Id == 0;
			if (isAdd)
			{
				if (x.Id == 0)
					x.Id = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdFldId);
			}
			
			// The values are copied into the tables before BeginTrans, so a failure in _SetBO
			// happens before any transaction starts.
			this._SetBO(x, isUser);
			
			this.BeginTrans(ref isTransBegun);
			
			if (isAdd)
			{
				if (!this.Add(false))
					return false;
			}
			else
			{
				if (!this.Update(false))
					return false;
			}
			
			if (x.InnerType != x.InnerType_0)
			{
				// RealName is expected to be wrapped in one character on each side, which is cut
				// off here. For example, "[Age]" becomes "Age". A RealName shorter than two
				// characters makes Substring throw, and the catch returns false.
				string realname = x.RealName.Substring(1, x.RealName.Length - 2);
				DBHelper.ModifyFldType(this.m_oDba, isUser? "ES_UserAddProp" : "ES_DeptAddProp", realname, realname, x.InnerType, x.NotNull);
			}
			
			if (!this.CommitTrans(ref isTransBegun))
				return false;
			
			// AfterSave_ runs only after a successful commit, so the object's state changes only
			// once the data is stored.
			x.AfterSave_();
			return true;
		}
		catch (Exception ex)
		{
			SetErr("Error in ESAddPropSetting.Save: " + ex.Message);
			return false;
		}
		finally
		{
			this.EndTrans(isTransBegun);
		}
	}
	
	
	
	
	/// <summary>
	/// Loads every setting of the user or department view, sorted by FldNo. Returns null if the
	/// load fails.
	/// </summary>
	public ESAddPropSettings GetAll(ref int dtId, bool isUser = true)
	{
		try
		{
			ESAddPropSettings xList = new ESAddPropSettings();
			
			this.ClearValuesAndFilter();
			MainTable.SetFilter("TabRealName", isUser ? "ES_v_User1" : "ES_v_dept");
			
			if (!this.GetList(true, false, "FldNo", false))
				return null;
			
			ESAddPropSetting x;
			for (int i = 0; i < MainTable.RecordNum; i++)
			{
				x = _GetBO(i, isUser);
				xList.Add(x.Name, x, x.Id);
				// dtId ends up as the DtId of the last row loaded. If no rows are found, it keeps
				// the caller's value.
				dtId = x.DtId;
			}
			
			return xList;
		}
		catch (Exception ex)
		{
			SetErr("Error in ESAddPropSettings.GetAll: " + ex.Message);
			return null;
		}
	}
}
