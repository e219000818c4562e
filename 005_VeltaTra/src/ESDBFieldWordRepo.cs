/*
 * Maps a data field and its optional ES_WordStd standard link onto the ES_DataField table and its
 * sub-tables. ESDBFieldWordRepo declares the table layout once, in its constructor. _GetBO builds
 * an ESDBFieldWord from a loaded main-table row plus its matching standard row. _SetBO writes an
 * item into the main table before Save adds or updates it. Save then replaces the standard link
 * through UpdateStd in the same transaction and, only after commit, calls AfterSave_ so the item's
 * _0 snapshot matches what is stored, while Delete and RemoveStds remove field rows or standard
 * links by filter.
 */
using System;
using CLDBCommon;


public class ESDBFieldWord : BOItem
{
	public bool IsIdentity { get; internal set; }
	public int Id { get; internal set; }
	/// <summary>
	/// Id_0, Name_0 and InnerType_0 hold the values last saved; AfterSave_ refreshes them, and
	/// _SetBO passes Id_0 and Name_0 alongside the current values.
	/// </summary>
	public int Id_0 { get; internal set; }
	public int DtId;
	public string DtName = "";
	public string Name = "";
	public string Name_0 { get; internal set; }
	public string DataType = "";
	public int No;
	public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
	public string InnerType = "";
	public string InnerType_0  { get; internal set; }
	public int L;
	public bool NotNull;
	public string RealName { get; set; }
	public bool IsPk;
	public bool IsPk_0 { get; internal set; }
	public string PicType = "";
	public string Expr = "";

	public int StdId;
	public string StdName = "";
	public CESEnum_StdType StdType;
	/// <summary>1: a user-type standard field that a Word form fills with the user's value (FormController.AppendInputFldSysVar);
	/// ES_WordStd has no column for it, so it stays 0.</summary>
	public int StdLoadField;
	public string StdXml_ = "";
	public string ListFill = "";
	public string ListFillDesc = "";

	internal override void AfterSave_()
	{
		Id_0 = Id;
		Name_0 = Name;
		InnerType_0 = InnerType;
		ExistsInDB = true;
	}
	/// <summary>
	/// True when Name, InnerType or IsPk differs from its _0 counterpart, for example a field
	/// renamed from "Code" to "Code2" since the last save.
	/// </summary>
	internal bool DefChanged_ { get { return Name != Name_0 || InnerType != InnerType_0 || IsPk != IsPk_0; } }
}
public class ESDBFieldsWord: BOList<ESDBFieldWord>
{
	/// <summary>
	/// Registers the field under both its Name and its Id so it can be found by either;
	/// Add_NotAddKey adds it with no key.
	/// </summary>
	public void Add(ESDBFieldWord f) { base.Add(f.Name, f, f.Id); }
	public void Add_NotAddKey(ESDBFieldWord f) { base.Add(f); }
}
public class ESDBFieldWordRepo: BOSet
{
	public ESDBFieldWordRepo()
	{
		Init_();
	}
	protected override void Init_()
	{
		// The field's row is stored in ES_DataField and read through ES_v_DataField; the columns
		// added below are the ones _GetBO reads and _SetBO writes.
		SetMainTable("ES_DataField", "ES_v_DataField", "", "", "", "");
		AddFldInMain("FldId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
		AddFldInMain("DataType", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
		AddFldInMain("DtId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("FldName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
		AddFldInMain("FldNo", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("BaseType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("InnerType", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
		AddFldInMain("IsIdentity", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("NotNull", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("RealName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);   // SQL Server尽管此字段允许空，但实际存进去NULL也是返回空
		AddFldInMain("IfPk", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("PicType", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 8);
		AddFldInMain("L", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("Expr", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000);
		AddFldInMain("UpdTime", ESDataTypes.esDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
		// These three columns are added with a trailing true argument, unlike the stored columns
		// above, and _GetBO reads none of them.
		AddFldInMain("FldRealName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("IsPk", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("DtName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		// DtId and FldName form an alternate key, so a field name is meant to be unique within one
		// data table.
		MainTable.AddAk("DtId,FldName");

		// One standard row per field, joined on FldId; deleting the field cascades to it.
		AddSubTable("ES_WordStd", "ES_v_WordStd", "", "", true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One);
		AddFldInSub("ES_WordStd", "FldId", ESDataTypes.esInt);
		AddFldInSub("ES_WordStd", "StdId", ESDataTypes.esInt);
		AddFldInSub("ES_WordStd", "ListFill", ESDataTypes.esString, "", "", 4000);
		AddFldInSub("ES_WordStd", "UpdTime", ESDataTypes.esDate);
		// StdName and StdType also carry the trailing true flag; _GetBO reads them, but neither
		// _SetBO nor UpdateStd writes them.
		AddFldInSub("ES_WordStd", "StdName", ESDataTypes.esString, "", "", 100, false, CESEnum_SysId.none, true);
		AddFldInSub("ES_WordStd", "StdType", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
		AddFk("ES_DataField", "ES_WordStd", "FldId", "FldId", BOSet.Enum_DelAction.cascade);

		AddSubTable("ES_IdxFld");
		AddFldInSub("ES_IdxFld", "IdxId", ESDataTypes.esInt);
		AddFldInSub("ES_IdxFld", "FldId", ESDataTypes.esInt);
		AddFk("ES_IdxFld", "FldId", "FldId", BOSet.Enum_DelAction.cascade);

		AddSubTable("ES_v_DataFieldRef");
		AddFldInSub("ES_v_DataFieldRef", "ObjId", ESDataTypes.esInt);
		AddFldInSub("ES_v_DataFieldRef", "RefType", ESDataTypes.esInt);
		AddFldInSub("ES_v_DataFieldRef", "RefId", ESDataTypes.esInt);
		AddFldInSub("ES_v_DataFieldRef", "RefName", ESDataTypes.esInt);
		AddFldInSub("ES_v_DataFieldRef", "RtId", ESDataTypes.esString);
		AddFldInSub("ES_v_DataFieldRef", "RtName", ESDataTypes.esString);
		// Field references and rule relations use the restrict action, unlike the cascades above,
		// so they are not removed together with the field.
		AddFk("ES_v_DataFieldRef", "FldId", "ObjId", BOSet.Enum_DelAction.restrict);

		AddSubTable("ES_RuleRel_DtFld");
		AddFldInSub("ES_RuleRel_DtFld", "RuleId", ESDataTypes.esString, "", "", 20);
		AddFldInSub("ES_RuleRel_DtFld", "FldId", ESDataTypes.esInt);
		AddFk("ES_RuleRel_DtFld", "FldId", "FldId", BOSet.Enum_DelAction.restrict);
	}
	/// <summary>
	/// Reads row index of the loaded main table. Integer flags become true only when exactly 1, so
	/// a stored 2 reads as false.
	/// </summary>
	private ESDBFieldWord _GetBO(int index = 0)
	{
		var x = new ESDBFieldWord();
		x.ExistsInDB = true;
		x.Id = MainTable.GetFldValue<int>("FldId", index);
		x.DataType = MainTable.GetFldValue<string>("DataType", index);
		x.DtId = MainTable.GetFldValue<int>("DtId", index);
		x.Name = MainTable.GetFldValue<string>("FldName", index);
		x.No = MainTable.GetFldValue<int>("FldNo", index);
		x.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", index);
		x.InnerType = MainTable.GetFldValue<string>("InnerType", index);
		x.IsIdentity = MainTable.GetFldValue<int>("IsIdentity", index) == 1;
		x.NotNull = MainTable.GetFldValue<int>("NotNull", index) == 1;
		x.RealName = MainTable.GetFldValue<string>("RealName", index);
		x.IsPk = MainTable.GetFldValue<int>("IfPk", index) == 1;
		x.PicType = MainTable.GetFldValue<string>("PicType", index);
		x.L = MainTable.GetFldValue<int>("L", index);
		x.Expr = MainTable.GetFldValue<string>("Expr", index);
		// 获取标准
		BOTable t = null;
		t = SubTable("ES_WordStd");
		// Takes the first standard row with the same FldId; if none matches, StdId stays 0 and the
		// other standard fields keep their defaults.
		for (int i = 0; i < t.RecordNum; i++)
		{
			if (x.Id == t.GetFldValue<int>("FldId", i))
			{
				x.StdId = t.GetFldValue<int>("StdId", i);
				x.StdName = t.GetFldValue<string>("StdName", i);
				x.StdType = (CESEnum_StdType)t.GetFldValue<int>("StdType", i);
				x.ListFill = t.GetFldValue<string>("ListFill", i);
				break;
			}
		}
		return x;
	}
	private void _SetBO(ESDBFieldWord x)
	{
		// RefreshDesigner_ runs before any value is written.
		x.RefreshDesigner_(m_oConnState);
		int index = 0;

		// FldId and FldName are written with their saved values as a second argument, while DtId
		// passes the same value twice.
		MainTable.SetFldValue("FldId", x.Id, x.Id_0, index);
		MainTable.SetFldValue("DataType", x.DataType);
		MainTable.SetFldValue("DtId", x.DtId, x.DtId, index);
		MainTable.SetFldValue("FldName", x.Name, x.Name_0, index);
		MainTable.SetFldValue("FldNo", x.No);
		MainTable.SetFldValue("BaseType", x.BaseType);
		MainTable.SetFldValue("InnerType", x.InnerType);
		MainTable.SetFldValue("IsIdentity", x.IsIdentity ? 1 : 0);
		MainTable.SetFldValue("NotNull", x.NotNull ? 1 : 0);
		// RealName is stored wrapped by SqlHelper.AddSquareBrackets for the current DBMS type.
		MainTable.SetFldValue("RealName", SqlHelper.AddSquareBrackets(x.RealName, m_oDba.DBMSType));
		MainTable.SetFldValue("IfPk", x.IsPk ? 1 : 0);
		MainTable.SetFldValue("PicType", x.PicType);
		MainTable.SetFldValue("L", x.L);
		MainTable.SetFldValue("Expr", x.Expr);
		// 保存关联标准
		if (x.StdId > 0)
		{
			var t = SubTable("ES_WordStd");
			t.SetFldValue("StdId", x.StdId);
			t.SetFldValue("FldId", x.Id);
			t.SetFldValue("ListFill", x.ListFill);
		}
	}
	/// <summary>
	/// When dba is given, the repository joins that transaction. x is passed by ref and receives
	/// its new Id on insert.
	/// </summary>
	public bool Save(ref ESDBFieldWord x, CLDBCommon.IDBAccessor dba = null)
	{
		bool ownTrans = false;
		try
		{
			if (dba != null)
				JoinTrans(dba);
			// An item counts as new when it is not in the database or has Id 0. Only a new item
			// with Id 0 takes an Id from the FldId system sequence, so a preset Id on a new item
			// is kept.
			bool bAdd = !x.ExistsInDB || x.Id == 0;
			if (bAdd && x.Id == 0)
			{
				if (x.Id == 0)
					x.Id = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdFldId);
			}
			// 先填入自己的属性值再开事务.
			_SetBO(x);
			// BeginTrans sets ownTrans, which is then handed to CommitTrans and to EndTrans in
			// finally.
			BeginTrans(ref ownTrans);
			if (bAdd)
			{
				if (!Add())
					return false;
			}
			else
			{
				if (!Update())
					return false;
			}

			// A failed link update fails the save, so the column is not committed without it.
			if (!UpdateStd(x))
				return false;

			if (!CommitTrans(ref ownTrans))
				return false;
			// AfterSave_ runs only after a successful commit; on any false return the item keeps
			// its previous snapshot and ExistsInDB.
			x.AfterSave_();
			return true;
		}
		catch (Exception e)
		{
			SetErr("Error in ESDBFieldWord.Save: " + e.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			EndTrans(ownTrans);
		}
	}
	/// <summary>
	/// Replaces rather than updates the link. All ES_WordStd rows for x.Id are deleted, then one
	/// row is added when StdId &gt; 0, so StdId 0 leaves the field with no standard.
	/// </summary>
	public bool UpdateStd(ESDBFieldWord x)
	{
		bool ownTrans = false;
		try
		{
			BeginTrans(ref ownTrans);
			var tblStd = SubTable("ES_WordStd");
			tblStd.ClearFilter();
			tblStd.SetFilter("FldId", x.Id);
			if (!tblStd.Delete())
				return false;
			if (x.StdId > 0)
			{
				tblStd.ClearValuesAndFilter();
				tblStd.SetFldValue("StdId", x.StdId);
				tblStd.SetFldValue("FldId", x.Id);
				tblStd.SetFldValue("ListFill", x.ListFill);
				if (!tblStd.Add2DB())
					return false;
			}
			if (!CommitTrans(ref ownTrans))
				return false;
			return true;
		}
		catch (Exception e)
		{
			SetErr("Error in ESDBFieldWord.UpdateStd: " + e.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			EndTrans(ownTrans);
		}
	}
	/// <summary>
	/// An empty fldIds deletes every field of data table dtId. Otherwise, "5,7" filters FldId in
	/// (5), then adds 7 to that filter, still limited to dtId. A non-numeric id makes int.Parse
	/// throw, and the exception is not caught here.
	/// </summary>
	public bool Delete(int dtId, string fldIds="")  // 多个Id以逗号分隔
	{
		MainTable.ClearFilter();
		MainTable.SetFilter("DtId", dtId);
		if (!string.IsNullOrEmpty(fldIds))
		{
			var ss = fldIds.Split(',');
			MainTable.SetFilter("FldId", int.Parse(ss[0]), "in");
			for (int i=1; i<ss.Length; i++)
			{
				MainTable.AddValue2Filter("FldId", int.Parse(ss[i]));
			}
		}
		return Delete();
	}
	/// <summary>
	/// Deletes every standard link of fldId on the repository's connection, copying the sub-table's
	/// error if the delete fails.
	/// </summary>
	public bool RemoveStds(int fldId)
	{
		bool ownTrans = false;
		try
		{
			BeginTrans(ref ownTrans);
			var sb = SubTable("ES_WordStd");
			sb.Connect(m_oDba);
			sb.SetFilter("FldId", fldId);
			if (!sb.Delete())
			{
				SetErr(sb.ErrInfo);
				return false;
			}
			return CommitTrans(ref ownTrans);
		}
		catch (Exception e)
		{
			SetErr("Error in ESDBFieldWord.RemoveStds: " + e.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			EndTrans(ownTrans);
		}
	}
}
