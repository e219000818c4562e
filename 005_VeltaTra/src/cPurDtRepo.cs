/*
 * Maps a data-table definition between rows of a main table and a cPureDt object, keeping the
 * table's fields and per-user design rights in child tables. Init_ declares the main table
 * ES_DataTable (with ES_v_DataTable as its second name), its columns, a unique DtName, and four
 * child tables tied to it by DtId. _GetBO0 copies one loaded main row into a cPureDt and then
 * pulls the matching field and ACL child rows by x.Id. _SetBO0 goes the other way and appends
 * child rows. For a new object, _GenId fills the zero ids first, so that _SetBO0 writes real DtId
 * and FldId values into the child rows.
 */
using System;

public class cPurDtRepo : BOSet
{

	protected override void Init_()
	{

		// Registers ES_DataTable as the main table and ES_v_DataTable as its second name; the last
		// four arguments are left empty.
		SetMainTable("ES_DataTable", "ES_v_DataTable", "", "", "", "");

		//在基表中加字段
		AddFldInMain("DtId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		// DtId, declared above, is the only main-table field with the sixth argument set to true.
		// Every field from DtId to UpdTime uses the same display-name lookup, and only string
		// fields get a non-zero length.
		AddFldInMain("DsId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("DtName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("State", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("CreDate", CLDBCommon.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("RealName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("Schem", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("Catalog", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("RefName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("IsView", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("IfReadOnly", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("IfCanMap", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("BuiltIn", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("CreUId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("CreUName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("UpdUId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("UpdUName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("UpdTime", CLDBCommon.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
		// From FDsId down, fields have an empty display name, no length, and true as the eighth
		// argument. _GetBO0 reads all of them except SupportTrans, and _SetBO0 writes none of
		// them.
		AddFldInMain("FDsId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("FDsName", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("DbmsType", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("SupportTrans", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("Path", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("DataSrc", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("IsWebApi", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
		AddFldInMain("WebApiClassPath", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);

		//---名称不能重复
		MainTable.AddAk("DtName", 0);

		//加子表
		AddSubTable("ES_DataField", "ES_v_DataField", "", "", true, BOSet.Enum_SaveAction.add, BOSet.Enum_RelaType.One2Many, "", "DtId,FldNo");
		//在子表中加字段
		AddFldInSub("ES_DataField", "FldId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.SysIdFldId, false, "", true, "", false, false, false, false);
		// FldId, declared above, is the only field here whose seventh argument is true and whose
		// id source is SysIdFldId. That is the same source _GenId draws new field ids from.
		AddFldInSub("ES_DataField", "DataType", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "DtId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "FldName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		// FldNo, together with DtId, is named in the last argument of the AddSubTable call for
		// this child.
		AddFldInSub("ES_DataField", "FldNo", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "BaseType", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "InnerType", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "IsIdentity", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "NotNull", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "RealName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "IfPk", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "IdxId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "PicType", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 8, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "L", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "Expr", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "IsVirtual", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "UpdTime", CLDBCommon.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		// IsVirtual, DataEncrypt and DataDecrypt are read by _GetBO_Flds but are not among the
		// columns _SetBO0 writes.
		AddFldInSub("ES_DataField", "DataEncrypt", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "DataDecrypt", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "DataFormat", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

		// These two fields pass true as the eighth argument, like the trailing main-table fields,
		// and this class neither reads nor writes them.
		AddFldInSub("ES_DataField", "DtName", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
		AddFldInSub("ES_DataField", "FldFullName", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);


		//设置子表和基表的关系
		AddFk("ES_DataField", "DtId", "DtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

		//加子表
		AddSubTable("ES_DtDesignAcl", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
		//在子表中加字段
		AddFldInSub("ES_DtDesignAcl", "UserId", CLDBCommon.ESDataTypes.Int32, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		// UserId and DtId both pass true as the seventh argument. This child saves with add_upd,
		// where ES_DataField uses add.
		AddFldInSub("ES_DtDesignAcl", "DtId", CLDBCommon.ESDataTypes.Int32, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DtDesignAcl", "Qry", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DtDesignAcl", "ReWrite", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DtDesignAcl", "Map", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_DtDesignAcl", "UpdTime", CLDBCommon.ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

		//设置子表和基表的关系
		AddFk("ES_DtDesignAcl", "DtId", "DtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

		//加子表
		AddSubTable("ES_IdxTable", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
		//在子表中加字段
		AddFldInSub("ES_IdxTable", "DtId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

		//设置子表和基表的关系
		AddFk("ES_IdxTable", "DtId", "DtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

		//加子表
		AddSubTable("ES_v_DataTableRef", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
		//在子表中加字段
		AddFldInSub("ES_v_DataTableRef", "ObjId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataTableRef", "RefType", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataTableRef", "RefId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataTableRef", "RefName", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataTableRef", "RtId", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		AddFldInSub("ES_v_DataTableRef", "RtName", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
		// Unlike the other three child tables, this one gets no AddFk with cascade; its ObjId is
		// tied to the main DtId through AddRestrictFk instead.
		AddRestrictFk("ES_v_DataTableRef", 10120, "DtId", "ObjId");
	}

	/// <summary>
	/// Fills x from main-table row index, by default the first row, and then loads its fields and
	/// ACL entries from the child tables already loaded in this set.
	/// </summary>
	protected void _GetBO0(ref cPureDt x, int index = 0)
	{
		// Marks x as loaded. Because of this flag, _SetBO0 later keeps x.CreTime instead of
		// stamping server time.
		x.ExistsInDB = true;
		x.Id = MainTable.GetFldValue<int>("DtId", index, false);
		// Id_0 and Name_0 keep the loaded values. _SetBO0 passes them next to the current Id and
		// Name when writing DtId and DtName.
		x.Id_0 = x.Id;
		x.DsId = MainTable.GetFldValue<int>("DsId", index, false);
		x.Name = MainTable.GetFldValue<string>("DtName", index, false);
		x.Name_0 = x.Name;
		// An int flag becomes true only on exactly 1; 0, 2 or -1 all give false. The same rule
		// holds for every "== 1" below.
		x.Created = MainTable.GetFldValue<int>("State", index, false) == 1;
		x.CreTime = MainTable.GetFldValue<DateTime>("CreDate", index, false);
		x.RealName = MainTable.GetFldValue<string>("RealName", index, false);
		x.Schem = MainTable.GetFldValue<string>("Schem", index, false);
		x.Catalog = MainTable.GetFldValue<string>("Catalog", index, false);
		x.LinkName = MainTable.GetFldValue<string>("RefName", index, false);
		x.IsView = MainTable.GetFldValue<int>("IsView", index, false) == 1;
		x.ReadOnly = MainTable.GetFldValue<int>("IfReadOnly", index, false) == 1;
		x.CanMap = MainTable.GetFldValue<int>("IfCanMap", index, false) == 1;
		x.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", index, false) == 1;
		x.CreUid = MainTable.GetFldValue<int>("CreUId", index, false);
		x.CreUName = MainTable.GetFldValue<string>("CreUName", index, false);
		x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index, false);
		x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index, false);
		x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index, false);
		// x.DsId is assigned a second time here, from FDsId, so the object keeps this value rather
		// than the one read from DsId.
		x.DsId = MainTable.GetFldValue<int>("FDsId", index, false);
		x.FdsName = MainTable.GetFldValue<string>("FDsName", index, false);
		// The stored int is cast directly to CLDBCommon.DBMSTypes, without any range check.
		x.FdsDbmsType = (CLDBCommon.DBMSTypes)MainTable.GetFldValue<int>("DbmsType", index, false);
		x.ViewClassPath = MainTable.GetFldValue<string>("Path", index, false);
		x.DataSrc = MainTable.GetFldValue<string>("DataSrc", index, false);
		x.IsWebApi = MainTable.GetFldValue<int>("IsWebApi", index, false) == 1;
		x.WebApiClassPath = MainTable.GetFldValue<string>("WebApiClassPath", index, false);

		// Records the DBMS type of dba, the current connection, next to the stored FdsDbmsType.
		x.DBMSType2 = dba.DBMSType;

		// Both helpers filter child rows by x.Id, so they have to run after x.Id is set above.
		_GetBO_Flds(ref x);//查分类中字段信息
		_GetBO_Acl(ref x);
	}

	/// <summary>
	/// Rebuilds x.Fields and x.Fields_0 from the ES_DataField rows whose DtId equals x.Id.
	/// </summary>
	protected void _GetBO_Flds(ref cPureDt x)
	{
		// Clearing both collections first means a reload of the same object does not keep fields
		// left over from an earlier load.
		x.Fields.Clear();
		x.Fields_0.Clear();
		ESDBField oField;
		BOTable m = SubTable("ES_DataField");
		for (var i = 0; i < m.RecordNum; i++)
		{
			// Scans every loaded child row and skips those belonging to other tables. With several
			// tables loaded, each call walks the whole child table.
			if (m.GetFldValue<int>("DtId", i, false) == x.Id)
			{
				oField = new ESDBField();
				oField.ExistsInDB = true;
				oField.DtId = m.GetFldValue<int>("DtId", i, false);
				oField.Id = m.GetFldValue<int>("FldId", i, false);
				oField.Id_0 = oField.Id;
				oField.Name = m.GetFldValue<string>("FldName", i, false);
				oField.Name_0 = oField.Name;
				oField.RealName = m.GetFldValue<string>("RealName", i, false);
				oField.No = m.GetFldValue<int>("FldNo", i, false);
				oField.DataType = m.GetFldValue<string>("DataType", i, false);
				oField.BaseType = (CESEnum_BaseType)m.GetFldValue<int>("BaseType", i, false);
				oField.InnerType = m.GetFldValue<string>("InnerType", i, false);
				oField.IsIdentity = m.GetFldValue<int>("IsIdentity", i, false) == 1;
				oField.NotNull = m.GetFldValue<int>("NotNull", i, false) == 1;
				oField.IsPk = m.GetFldValue<int>("IfPk", i, false) == 1;
				// These _0 copies record the loaded Id, Name, IsPk and encrypt/decrypt flags, so
				// they can later be compared with the edited values.
				oField.IsPk_0 = oField.IsPk;
				oField.PicType = m.GetFldValue<string>("PicType", i, false);
				oField.L = m.GetFldValue<int>("L", i, false);
				oField.Expr = m.GetFldValue<string>("Expr", i, false);
				oField.IsVirtual = m.GetFldValue<int>("IsVirtual", i, false) == 1;
				oField.DataEncrypt = m.GetFldValue<int>("DataEncrypt", i, false) == 1;
				oField.DataEncrypt_0 = oField.DataEncrypt;
				oField.DataDecrypt = m.GetFldValue<int>("DataDecrypt", i, false) == 1;
				oField.DataDecrypt_0 = oField.DataDecrypt;
				oField.DataFormat = m.GetFldValue<string>("DataFormat", i, false);
				// The same oField is added to both collections, keyed by its name and its id.
				x.Fields.Add(oField.Name, oField, oField.Id);
				x.Fields_0.Add(oField.Name, oField, oField.Id);
			}
		}
	}
	/// <summary>
	/// Rebuilds x.Acl from the ES_DtDesignAcl rows whose DtId equals x.Id, creating one entry per
	/// row.
	/// </summary>
	private void _GetBO_Acl(ref cPureDt x)
	{
		BOTable m = SubTable("ES_DtDesignAcl");

		x.Acl.Clear();
		CESType_DtDesignerACI Acl_1;
		for (var i = 0; i < m.RecordNum; i++)
		{
			if (m.GetFldValue<int>("DtId", i, false) == x.Id)
			{
				Acl_1 = new CESType_DtDesignerACI();

				Acl_1.UserId = m.GetFldValue<int>("UserId", i, false);
				Acl_1.UserId_0 = Acl_1.UserId;
				Acl_1.Qry = m.GetFldValue<int>("Qry", i, false) == 1;
				Acl_1.Rewrite = m.GetFldValue<int>("ReWrite", i, false) == 1;
				Acl_1.Map = m.GetFldValue<int>("Map", i, false) == 1;

				// The entry key is the user id as text, so user 42 is stored under "42", and 0 is
				// passed as the third argument instead of an id.
				x.Acl.Add(Acl_1.UserId.ToString(), Acl_1, 0);
			}
		}
	}

	/// <summary>
	/// Writes x into main-table row index and appends its fields and ACL entries as new rows in the
	/// two saved child tables.
	/// </summary>
	protected void _SetBO0(cPureDt x, int index = 0)
	{
		MainTable.SetFldValue("DtId", x.Id, x.Id_0, index);
		MainTable.SetFldValue("DsId", x.DsId, index);
		MainTable.SetFldValue("DtName", x.Name, x.Name_0, index);
		// Created is stored as 1 or 0 in State, which matches _GetBO0 reading State == 1.
		MainTable.SetFldValue("State", x.Created ? 1 : 0, index);
		MainTable.SetFldValue("RealName", x.RealName, index);
		MainTable.SetFldValue("Schem", x.Schem, index);
		MainTable.SetFldValue("Catalog", x.Catalog, index);
		MainTable.SetFldValue("RefName", x.LinkName, index);
		// IsView here, and BuiltIn below, pass the bool itself, while the neighbouring flags are
		// converted to 1 or 0.
		MainTable.SetFldValue("IsView", x.IsView, index);
		MainTable.SetFldValue("IfReadOnly", x.ReadOnly ? 1 : 0, index);
		MainTable.SetFldValue("IfCanMap", x.CanMap ? 1 : 0, index);
		MainTable.SetFldValue("BuiltIn", x.BuiltIn, index);
		MainTable.SetFldValue("CreUId", x.CreUid, index);
		MainTable.SetFldValue("CreUName", x.CreUName, index);
		// A new object gets the database's system datetime function as CreDate, marked plainText.
		// A loaded object writes back its CreTime.
		if (!x.ExistsInDB)
		{
			MainTable.SetFldValue("CreDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), index, false, null, Enum_FldValueState.plainText);
		}
		else
		{
			MainTable.SetFldValue("CreDate", x.CreTime, index);
		}
		MainTable.SetFldValue("UpdUId", x.UpdUid, index);
		MainTable.SetFldValue("UpdUName", x.UpdUName, index);
		// UpdTime is always set to the system datetime function, so x.UpdTime is never written.
		MainTable.SetFldValue("UpdTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), index, false, null, Enum_FldValueState.plainText);


		//保存数据表中的字段
		BOTable m = SubTable("ES_DataField");
		// k is the number of rows already present, so fields go into rows after them. For example,
		// with 3 existing rows and 2 fields, the fields land in rows 3 and 4.
		var k = m.RecordNum;
		var j = 0;

		ESDBField oField;
		for (var i = 0; i < x.Fields.Count; i++)
		{
			oField = x.Fields[i];
			j = k + i;
			m.SetFldValue("FldId", oField.Id, oField.Id_0, j);
			m.SetFldValue("DataType", oField.DataType, j);
			// Each field row takes DtId from x.Id, so _GenId must have replaced a zero Id before
			// this point, or the rows get DtId 0.
			m.SetFldValue("DtId", x.Id, j);
			m.SetFldValue("FldName", oField.Name, oField.Name_0, j);
			m.SetFldValue("FldNo", oField.No, j);
			m.SetFldValue("BaseType", oField.BaseType, j);
			m.SetFldValue("InnerType", oField.InnerType, oField.InnerType_0, j);
			m.SetFldValue("IsIdentity", oField.IsIdentity ? 1 : 0, j);
			m.SetFldValue("NotNull", oField.NotNull ? 1 : 0, j);
			// RealName is wrapped according to m_oDba's DBMS type before it is stored, while
			// _GetBO_Flds reads RealName back exactly as stored.
			m.SetFldValue("RealName", SqlHelper.AddSquareBrackets(oField.RealName, m_oDba.DBMSType), j);
			m.SetFldValue("IfPk", oField.IsPk ? 1 : 0, j);
			m.SetFldValue("PicType", oField.PicType, j);
			m.SetFldValue("L", oField.L, j);
			m.SetFldValue("Expr", oField.Expr, j);
			m.SetFldValue("DataFormat", oField.DataFormat, j);
		}


		// ACL rows are appended in the same way, after the k rows already present in
		// ES_DtDesignAcl.
		m = SubTable("ES_DtDesignAcl");
		k = m.RecordNum;

		for (var i = 0; i < x.Acl.Count; i++)
		{
			j = k + i;
			var Acl_1 = x.Acl[i];
			m.SetFldValue("UserId", Acl_1.UserId, Acl_1.UserId_0, j);
			// DtId is written with both x.Id and x.Id_0, just as the main table's DtId is.
			m.SetFldValue("DtId", x.Id, x.Id_0, j);
			m.SetFldValue("Qry", Acl_1.Qry ? 1 : 0, j);
			m.SetFldValue("ReWrite", Acl_1.Rewrite ? 1 : 0, j);
			m.SetFldValue("Map", Acl_1.Map ? 1 : 0, j);
		}
	}

	/// <summary>
	/// Gives x a table id when its Id is 0, and gives every field whose Id is 0 an id taken from
	/// one block of field ids.
	/// </summary>
	protected void _GenId(ref cPureDt x)
	{
		if (x.Id == 0)
		{
			// A single id is taken from the SysIdDtId source; a non-zero Id is left unchanged.
			x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDtId, 1);
		}

		// The first pass counts the fields that still need an id, so all of them can be requested
		// in one call.
		var ifsId = 0;
		foreach (ESDBField f in x.Fields)
		{
			if (f.Id == 0)
			{
				ifsId++;
			}
		}

		int fldSysId;
		// The call is made even when the count is 0, and its result is used as the first of the
		// ifsId ids.
		fldSysId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, ifsId);

		var j = 0;
		foreach (ESDBField f in x.Fields)
		{
			if (f.Id == 0)
			{
				// The second pass visits the same collection in the same order. For example, with
				// field Ids 0, 57 and 0 and a block starting at 1000, the first field gets 1000
				// and the third gets 1001.
				f.Id = fldSysId + j;
				j++;
			}
		}
	}
}
