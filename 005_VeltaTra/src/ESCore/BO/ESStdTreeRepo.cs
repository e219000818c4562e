/*
 * Loads, saves, deletes and imports tree standards, and builds each standard's node table in a
 * local database. Init_ declares the main ES_FillStd table and four sub-tables; _GetBO turns
 * loaded rows into an ESStdTree and _SetBO writes one back into row 0 of those tables. Add and
 * Update write the tables inside one transaction that the data-reference and template helpers
 * join, then record data references and a log entry. CreateLocalData sends fixed values straight
 * to the node table; other standards run their query through _Execute0 and are turned into
 * k/v/fk/flag/id rows by one of three builders, picked by tree style.
 */
using CLDBCommon;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using ESCore;
using ESCore.BO;


namespace ESCore.BO
{
	/// <summary>
	/// Every public operation works on the shared BOSet tables that Init_ declares, so each one
	/// clears values or filters before filling them; one instance should not run two operations at
	/// the same time.
	/// </summary>
	public class ESStdTreeRepo: BOSet
	{
		private const int cstErrStart = (int) ErrCode.not_found;
		/// <summary>
		/// These codes are cast to int and passed to SetErr, GetErrMsg and LogAction; each *_error
		/// code takes the standard name or the exception text as its argument.
		/// </summary>
		private enum ErrCode						//标准化错误代码
		{
			Undefined = - 1,
			not_found = 37100,  //未找到
			add_logFunc = 37107,//LOG标准化-增加标准
			add_logDesc = 37108,
			upd_logFunc = 37109,//LOG标准化-修改标准
			upd_logDesc = 37110,
			del_logFunc = 37109,//LOG标准化-删除标准
			del_logDesc = 37110,
			add_error = 37102,   //error$Add error (标准化)：{0}
			upd_error = 37103,   //error$Update error (标准化)：{0}
			del_error = 37114,	//error$删除标准化失败：{0}
		}

		/// <summary>
		/// The constructor calls this once. Field names declared here are the ones _GetBO, _SetBO
		/// and the other methods read and write, so renaming a field means changing every literal
		/// that uses it.
		/// </summary>
		protected override void Init_()
		{
			// Main rows are stored in ES_FillStd and read through ES_v_StdTree, which supplies the
			// extra columns declared further down.
			SetMainTable("ES_FillStd", "ES_v_StdTree", "", "", "", "");
			AddFldInMain("StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("StdName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("StdType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("BuiltIn", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("BuiltInId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("DsType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("DtId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("Filter", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("Expr", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("CreUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("CreUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("CreTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("UpdUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("UpdUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime));
			AddFldInMain("OtherCanUpd", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("UseIsNull", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			//附加字段
			AddFldInMain("ClassId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInMain("SortFlds", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
			// From Path onward, each field passes true in the eighth argument, unlike the stored
			// columns above. Path is used only as a LIKE filter in GetAll.
			AddFldInMain("Path", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("ClassFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("DtName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("Style", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("KeyLen", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("LeafOnly", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("MultiSelect", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("OrdBy", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("Ord", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("SplitChar", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			AddFldInMain("IsDistinct", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
			// CheckUnique relies on this alternate key: a name may repeat across StdType values
			// but not within one.
			MainTable.AddAk("StdName,StdType", 0);
			//标准树存储
			AddSubTable("ES_StdTree", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
			AddFldInSub("ES_StdTree", "StdId", ESDataTypes.esInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdTree", "LeafOnly", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInSub("ES_StdTree", "Style", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInSub("ES_StdTree", "KeyLen", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdTree", "OrdBy", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInSub("ES_StdTree", "Ord", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInSub("ES_StdTree", "SplitChar", ESDataTypes.esString);
			AddFldInSub("ES_StdTree", "UpdTime", ESDataTypes.esDateTime);
			AddFldInSub("ES_StdTree", "IsDistinct", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			// Deleting a standard cascades to its ES_StdTree row. ES_StdFld, ES_StdValSet and
			// ES_RTF_STD declare the same cascade below.
			AddFk("ES_StdTree", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);
			//标准族树字段
			AddSubTable("ES_StdFld", "ES_v_StdFld", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "StdId,Num");
			AddFldInSub("ES_StdFld", "FldId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdFld", "StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdFld", "Op", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdFld", "OrdType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdFld", "Num", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdFld", "TreeId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInSub("ES_StdFld", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFldInSub("ES_StdFld", "FldName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdFld", "BaseType", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdFld", "RealName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
			AddFk("ES_StdFld", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);
			AddFk("ES_StdFld", "StdId", "TreeId", Enum_DelAction.setdefault, Enum_DelAction.none);
			//固定值集表
			AddSubTable("ES_StdValSet", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "VNo");
			AddFldInSub("ES_StdValSet", "StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdValSet", "VNo", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdValSet", "Value", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdValSet", "K", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdValSet", "Fk", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_StdValSet", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			AddFk("ES_StdValSet", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);
			//标准过滤规则表
			AddSubTable("ES_RTF_STD", "ES_v_RtfStd", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2Many);
			AddFldInSub("ES_RTF_STD", "StdId", ESDataTypes.esInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_RTF_STD", "RtfId", ESDataTypes.esInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_RTF_STD", "Filter", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_RTF_STD", "FilterSpec", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_RTF_STD", "FilterSpecListGrp", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFldInSub("ES_RTF_STD", "RtId", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
			AddFldInSub("ES_RTF_STD", "UpdTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
			AddFk("ES_RTF_STD", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);

		}

		/// <summary>
		/// Builds a standard from main-table row index. Sub-table rows are matched by StdId because
		/// a GetAll list load can leave rows of several standards in the same sub-tables.
		/// </summary>
		private ESStdTree _GetBO(int index = 0)
		{
			ESStdTree x = new ESStdTree();
			// Both Id_0 and Name_0 are set to the loaded values here, and _SetBO passes them next
			// to the current values for StdId and StdName.
			x.ExistsInDB = true;
			x.Id = MainTable.GetFldValue<int>("StdId", index);
			x.Id_0 = x.Id;
			x.Name = MainTable.GetFldValue<string>("StdName", index);
			x.Name_0 = x.Name;
			// Integer flags count as true when non-zero. IsDistinct is the exception: only the
			// value 1 counts as true.
			x.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", index) != 0;
			x.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", index);
			x.Ds.DsType = MainTable.GetFldValue<int>("DsType", index);
			x.Ds.DtId = MainTable.GetFldValue<int>("DtId", index);
			x.Ds.DtFilter = MainTable.GetFldValue<string>("Filter", index);
			x.ExpSpec = MainTable.GetFldValue<string>("Expr", index);
			x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
			x.CreUName = MainTable.GetFldValue<string>("CreUName", index);
			x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
			x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
			x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
			x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
			x.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", index) != 0;
			x.Distinct = MainTable.GetFldValue<int>("IsDistinct", index) == 1;
			x.Ds.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", index) != 0;
			x.ClassId = MainTable.GetFldValue<int>("ClassId", index);
			x.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", index);
			x.Ds.DtName = MainTable.GetFldValue<string>("DtName", index);
			x.Style = (CESEnum_TreeStyle) MainTable.GetFldValue<int>("Style", index);
			x.CodeLen = MainTable.GetFldValue<string>("KeyLen", index);
			x.LeafOnly = MainTable.GetFldValue<int>("LeafOnly", index) != 0;
			x.OrdBy = (CESEnum_TreeOrderBy) MainTable.GetFldValue<int>("OrdBy", index);
			x.OrdType = (CESEnum_OrdType) MainTable.GetFldValue<int>("Ord", index);
			x.SplitChar = MainTable.GetFldValue<string>("SplitChar", index);
			x.SortFlds = MainTable.GetFldValue<string>("SortFlds", index);
			//过滤规则存储
			BOTable _tb = null;
			_tb = SubTable("ES_RTF_STD");
			// RefByFldNum counts the loaded filter-rule rows of this standard (by StdId).
			x.RefByFldNum = 0;
			for (int r = 0; r < _tb.RecordNum; r++)
			{
				if (_tb.GetFldValue<int>("StdId", r) == x.Id)
				{
					x.RefByFldNum++;
				}
			}

			// DsType 0 means a fixed value list read from ES_StdValSet; any other value means a
			// database source whose fields come from ES_StdFld.
			if (x.Ds.DsType == 0) //固定值
			{
				_tb = SubTable("ES_StdValSet");
				x.ValSet.Clear();
				for (int i = 0; i < _tb.RecordNum; i++)
				{
					if (_tb.GetFldValue<int>("StdId", i) == x.Id)
					{
						CESType_StdValItem _item2 = new CESType_StdValItem();
						_item2.Key = _tb.GetFldValue<string>("K", i);
						_item2.Fkey = _tb.GetFldValue<string>("Fk", i);
						_item2.Val = _tb.GetFldValue<string>("Value", i);
						x.ValSet.Add(_item2);
					}
				}
			}
			else
			{
				_tb = SubTable("ES_StdFld");
				int _fldId = 0;
				string _fldName = "";
				CESEnum_StdFldOp _op = CESEnum_StdFldOp.sfTreeId;
				CESEnum_OrdType _ordType = CESEnum_OrdType.eOrderByNone;
				int _newGradeNo = - 1;
				//标准字段处理
				x.ClearGradeFlds();
				// Each ES_StdFld row is mapped by tree style and Op. Under multiflds every row
				// becomes the next grade, whatever its Op. Under keylens, sfTreeId gives the code
				// field and sfTreeDisp gives the display field. Under selfprop, sfTreeK, sfTreeFk
				// and sfTreeDisp give the key, parent-key and display fields.
				for (int i = 0; i < _tb.RecordNum; i++)
				{
					if (_tb.GetFldValue<int>("StdId", i) == x.Id)
					{
						_fldId = _tb.GetFldValue<int>("FldId", i);
						_fldName = _tb.GetFldValue<string>("FldName", i);
						_op = (CESEnum_StdFldOp) _tb.GetFldValue<int>("Op", i);
						_ordType = (CESEnum_OrdType) _tb.GetFldValue<int>("OrdType", i);
						// Grades start at 0. For three matching rows, _newGradeNo runs -1 → 0, 1,
						// 2 and each row becomes one grade.
						if (x.Style == CESEnum_TreeStyle.multiflds)
						{
							//编码集合类型
							_newGradeNo++;
							x.AddGradeFld(_newGradeNo, _fldId, _fldName, _ordType);
						}
						else if (x.Style != CESEnum_TreeStyle.multiflds && _op == CESEnum_StdFldOp.sfTreeDisp)
						{
							//显示值
							x.DispFldId = _fldId;
							x.DispFldName = _fldName;
						}
						if (x.Style == CESEnum_TreeStyle.keylens && _op == CESEnum_StdFldOp.sfTreeId)
						{
							//编码本身属性
							x.CodeFldId = _fldId;
							x.CodeFldName = _fldName;
						}
						if (x.Style == CESEnum_TreeStyle.selfprop && _op == CESEnum_StdFldOp.sfTreeK)
						{
							//本身类型
							x.KeyFldId = _fldId;
							x.KeyFldName = _fldName;
						}
						if (x.Style == CESEnum_TreeStyle.selfprop && _op == CESEnum_StdFldOp.sfTreeFk)
						{
							//上层键值
							x.FKeyFldId = _fldId;
							x.FKeyFldName = _fldName;
						}
					}
				}
			}

			return x;
		}


		/// <summary>
		/// Writes the standard into row 0 of the main table and the ES_StdTree table, and into rows
		/// 0..n-1 of the value-set or field sub-table. ClearValues comes first so rows left from an
		/// earlier load or save do not get saved with it.
		/// </summary>
		private void _SetBO(ESStdTree x)
		{
			ClearValues();
			int _r = 0;
			MainTable.SetFldValue("StdId", x.Id, x.Id_0, _r, null);
			MainTable.SetFldValue("StdName", x.Name, x.Name_0, _r, null);
			// StdType, BuiltIn and BuiltInId are not written, apart from StdType passed as both
			// values. BuiltIn stays what the database holds.
			MainTable.SetFldValue("StdType", x.StdType, x.StdType, _r, null);
			MainTable.SetFldValue("DsType", x.Ds.DsType, _r, false, null);
			MainTable.SetFldValue("DtId", x.Ds.DtId, _r, false, null);
			MainTable.SetFldValue("Filter", x.Ds.DtFilter, _r, false, null);
			MainTable.SetFldValue("Expr", x.ExpSpec, _r, false, null);
			MainTable.SetFldValue("CreUId", x.CreUid, _r, false, null);
			MainTable.SetFldValue("CreUName", x.CreUName, _r, false, null);
			MainTable.SetFldValue("CreTime", x.CreTime, _r, false, null);
			MainTable.SetFldValue("UpdUId", x.UpdUid, _r, false, null);
			MainTable.SetFldValue("UpdUName", x.UpdUName, _r, false, null);
			MainTable.SetFldValue("UpdTime", x.UpdTime, _r, false, null);
			MainTable.SetFldValue("OtherCanUpd", x.OtherCanDesign?1:0, _r, false, null);
			MainTable.SetFldValue("UseIsNull", x.Ds.UseIsNull?1:0, _r, false, null);
			MainTable.SetFldValue("ClassId", x.ClassId, _r, false, null);
			MainTable.SetFldValue("SortFlds", x.SortFlds, _r, false, null);
			//标准树存储
			BOTable _tb = null;
			_tb = SubTable("ES_StdTree");
			_tb.SetFldValue("StdId", x.Id, x.Id_0, _r, null);
			_tb.SetFldValue("LeafOnly", x.LeafOnly?1:0, _r, false, null);
			_tb.SetFldValue("Style", x.Style, _r, false, null);
			_tb.SetFldValue("KeyLen", x.CodeLen, _r, false, null);
			_tb.SetFldValue("OrdBy", x.OrdBy, _r, false, null);
			_tb.SetFldValue("Ord", x.OrdType, _r, false, null);
			_tb.SetFldValue("SplitChar", x.SplitChar, _r, false, null);
			_tb.SetFldValue("IsDistinct", x.Distinct?1:0, _r, false, null);

			int _i = 0;
			// Only one detail sub-table is filled: the value set for fixed standards, or the field
			// rows for database standards. This matches the branch _GetBO uses to read them back.
			if (x.Ds.DsType == 0) //固定值
			{
				_tb = SubTable("ES_StdValSet");

				for (_i = 0; _i < x.ValSet.Count; _i++)
				{
					_tb.SetFldValue("StdId", x.Id, x.Id_0, _i, null);
					// VNo is the item's index, so a list of three values is stored as VNo 0, 1, 2.
					_tb.SetFldValue("VNo", _i, _i, false, null);
					_tb.SetFldValue("Value", x.ValSet[_i].Val, _i, false, null);
					_tb.SetFldValue("K", x.ValSet[_i].Key, _i, false, null);
					_tb.SetFldValue("Fk", x.ValSet[_i].Fkey, _i, false, null);
				}
			}
			else //动态值
			{
				_tb = SubTable("ES_StdFld");

				int _fldId = 0;
				string _fldName = "";
				CESEnum_OrdType _ordType = CESEnum_OrdType.eOrderByNone;
				int _newGradeNo = - 1;
				// The number of field rows depends on the style: one per grade for multiflds, two
				// for keylens (code, display) and three for selfprop (key, parent key, display).
				// _newGradeNo is the row index for the fixed-row styles.
				switch(x.Style)
				{
					case CESEnum_TreeStyle.multiflds: 
						//编码集合类型
						for (_i = 0; _i < x.GradeFldsCount(); _i++)
						{
							x.GradeFld(_i, ref _fldId, ref _fldName, ref _ordType);
							_tb.SetFldValue("FldId", _fldId, _i, false, null);
							_tb.SetFldValue("StdId", x.Id, _i, false, null);
							_tb.SetFldValue("Op", CESEnum_StdFldOp.sfTreeGrade, _i, false, null);
							_tb.SetFldValue("OrdType", (int)_ordType, _i, false, null);
							// Num is 1-based. It matches the StdId,Num sort in Init_, so grades
							// load back in the same order.
							_tb.SetFldValue("Num", _i + 1, _i, false, null);
						}
						break;
					case CESEnum_TreeStyle.keylens: 
						//编码属性
						_newGradeNo = _newGradeNo + 1;
						_tb.SetFldValue("FldId", x.CodeFldId, _newGradeNo, false, null);
						_tb.SetFldValue("StdId", x.Id, _newGradeNo, false, null);
						_tb.SetFldValue("Op", CESEnum_StdFldOp.sfTreeId, _newGradeNo, false, null);
						_tb.SetFldValue("OrdType", (x.OrdBy == CESEnum_TreeOrderBy.classFld)?(int)_ordType:0, _newGradeNo, false, null);
						_tb.SetFldValue("Num", 0, _newGradeNo, false, null);
						//显示属性
						_newGradeNo = _newGradeNo + 1;
						_tb.SetFldValue("FldId", x.DispFldId, _newGradeNo, false, null);
						_tb.SetFldValue("StdId", x.Id, _newGradeNo, false, null);
						_tb.SetFldValue("Op", CESEnum_StdFldOp.sfTreeDisp, _newGradeNo, false, null);
						_tb.SetFldValue("OrdType", (x.OrdBy == CESEnum_TreeOrderBy.ShowFld)?(int)_ordType:0, _newGradeNo, false, null);
						_tb.SetFldValue("Num", 0, _newGradeNo, false, null);
						break;
					case CESEnum_TreeStyle.selfprop: 
						//自属性
						_newGradeNo = _newGradeNo + 1;
						_tb.SetFldValue("FldId", x.KeyFldId, _newGradeNo, false, null);
						_tb.SetFldValue("StdId", x.Id, _newGradeNo, false, null);
						_tb.SetFldValue("Op", CESEnum_StdFldOp.sfTreeK, _newGradeNo, false, null);
						_tb.SetFldValue("OrdType", (x.OrdBy == CESEnum_TreeOrderBy.classFld)?(int)_ordType:0, _newGradeNo, false, null);
						_tb.SetFldValue("Num", 0, _newGradeNo, false, null);
						//上层属性
						_newGradeNo = _newGradeNo + 1;
						_tb.SetFldValue("FldId", x.FKeyFldId, _newGradeNo, false, null);
						_tb.SetFldValue("StdId", x.Id, _newGradeNo, false, null);
						_tb.SetFldValue("Op", CESEnum_StdFldOp.sfTreeFk, _newGradeNo, false, null);
						_tb.SetFldValue("OrdType", 0, _newGradeNo, false, null);
						_tb.SetFldValue("Num", 0, _newGradeNo, false, null);
						//显示属性
						_newGradeNo = _newGradeNo + 1;
						_tb.SetFldValue("FldId", x.DispFldId, _newGradeNo, false, null);
						_tb.SetFldValue("StdId", x.Id, _newGradeNo, false, null);
						_tb.SetFldValue("Op", CESEnum_StdFldOp.sfTreeDisp, _newGradeNo, false, null);
						_tb.SetFldValue("OrdType", (x.OrdBy == CESEnum_TreeOrderBy.ShowFld)?(int)_ordType:0, _newGradeNo, false, null);
						_tb.SetFldValue("Num", 0, _newGradeNo, false, null);
						break;
				}
			}
		}

		/// <summary>
		/// Both helpers are joined to this repository's accessor in Connect and JoinTrans, so their
		/// data-reference and version writes take part in the same transaction as the standard
		/// tables.
		/// </summary>
		private ESDataRef m_oDataRef = new ESDataRef();
		private ESTmpBase m_oTmpRef = new ESTmpBase();

		public ESStdTreeRepo()
		{
			Init_();
		}

		/// <summary>
		/// Connects the base first because m_oDba is only usable afterwards; both helpers then join
		/// it. The localDbKey argument is not used here.
		/// </summary>
		public void Connect(CLDBCommon.CESTypeConnState st, string otherDB = "", string localDbKey = "")
		{
			base.Connect(st, otherDB);
			m_oDataRef.JoinTrans(m_oDba);
			m_oTmpRef.JoinTrans(m_oDba);
		}

		/// <summary>
		/// Hides the base JoinTrans so that joining an outside accessor also re-joins the two
		/// helper objects.
		/// </summary>
		public new void JoinTrans(IDBAccessor dba)
		{
			base.JoinTrans(dba);
			m_oDataRef.JoinTrans(m_oDba);
			m_oTmpRef.JoinTrans(m_oDba);
		}

		/// <summary>
		/// Same as the accessor overload, but the helpers join the operator object itself rather
		/// than m_oDba.
		/// </summary>
		public new void JoinTrans(BaseDBOperator x)
		{
			base.JoinTrans(x);
			m_oDataRef.JoinTrans(x);
			m_oTmpRef.JoinTrans(x);
		}

		/// <summary>
		/// The new id is allocated before the transaction starts and is written into x even if
		/// saving later fails. Every early return goes through finally, where EndTrans receives the
		/// in-transaction flag.
		/// </summary>
		public bool Add(ref ESStdTree x)
		{
			bool _Add2Return = false;
			bool _bInTrans = false;
			try
			{
				//生成数值集合表达式
				if (x.Ds.DsType == 1)
				{
					// GetSpec_ runs only for database sources (DsType 1). It must come before
					// _SetBO because _SetBO writes x.ExpSpec into Expr.
					x.GetSpec_(m_oConnState);
				}
				int _id = (int)DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId, 1);
				x.Id = _id;
				x.RefreshDesigner_(m_oConnState);
				_SetBO(x);
				BeginTrans(ref _bInTrans);
				if (! Add(false))
				{
					return _Add2Return; // rollback
				}
				// Records which rule tables, rules, data tables and fields the standard uses. It
				// reads x.Rela, which the preceding GetSpec_ call is expected to have filled.
				if (! m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields, ""))
				{
					SetErr(ErrInfo);
					return _Add2Return;
				}
				// The save is logged only after the commit succeeds. The log description is
				// formatted with the standard name.
				bool _tempVal = CommitTrans(ref _bInTrans);
				_Add2Return = _tempVal;
				if (_tempVal)
				{
					x.AfterSave_();
				}
				//Log
				if (_Add2Return)
				{
					LogAction((int) ErrCode.add_logFunc, GetErrMsg((int) ErrCode.add_logDesc, x.Name));
				}
			}
			catch (Exception _e)
			{
				SetErr((int) ErrCode.add_error, CESEnum_ErrType.Customed, _e.Message, x.Name);
				return _Add2Return;
			}

			finally
			{
				EndTrans(_bInTrans);
			}

			return _Add2Return;
		}
		/// <summary>
		/// Builds a simple query rule over the standard's data table, with one output column per
		/// tree field, and returns its expression text. The rule's relations are passed back
		/// through rela. An empty expression raises ESUserInputException carrying the rule's error
		/// text.
		/// </summary>
		internal string _getSpec(ESStdTree x, ref ESType_RuleRelation rela, string rtId = "", string filterAppend = "")
		{
			string _getSpecReturn = default(string);
			cRuleQry ruleQry = new cRuleQry();
			if (! string.IsNullOrEmpty(rtId))
			{
				ruleQry.RtId = rtId;
			}
			ruleQry.RuleName = x.Name;
			ruleQry.RuleType = Enum_RuleType.eRuleQrySimple;
			ruleQry.Dts = x.Ds.DtName;
			ruleQry.FilterCond = x.Ds.DtFilter;
			//追加的过滤条件
			if (! string.IsNullOrEmpty(filterAppend))
			{
				// An appended filter goes in parentheses after the existing filter, joined by the
				// text GetErrMsg returns for message 6306. Filter "a=1" plus "b=2" gives "a=1" +
				// that text + "(b=2)".
				if (! string.IsNullOrEmpty(ruleQry.FilterCond))
				{
					ruleQry.FilterCond =  ruleQry.FilterCond + " " + GetErrMsg(6306) + " ";
				}
				ruleQry.FilterCond =  ruleQry.FilterCond + "(" + filterAppend + ")";
			}
			ruleQry.UseIsNull = x.Ds.UseIsNull;
			int _fldId = 0;
			string _fldName = "";
			string _realName = x.Ds.DtName;
			CESEnum_OrdType _ordType = CESEnum_OrdType.eOrderByNone;
			ruleQry.FillManner.Clear();
			// Columns are named table.field, using DtName as the table. Under keylens and
			// selfprop, x.OrdType is applied only to the column that OrdBy chooses (classFld or
			// ShowFld); the others get the default order.
			switch(x.Style)
			{
				case CESEnum_TreeStyle.multiflds: 
					//编码集合类型
					for (int _i = 0; _i < x.GradeFldsCount(); _i++)
					{
						x.GradeFld(_i, ref _fldId, ref _fldName, ref _ordType);
						ruleQry.FillManner.Add(_fldId, _fldName, _realName + "." + _fldName, Enum_RuleFillOp.esFillOpSetVal, _ordType, 1, false, CESEnum_BaseType.esBaseTypeString);
					}
					break;
				case CESEnum_TreeStyle.keylens: 
					//编码属性
					ruleQry.FillManner.Add(x.CodeFldId, x.CodeFldName, _realName + "." + x.CodeFldName, Enum_RuleFillOp.esFillOpSetVal, (x.OrdBy == CESEnum_TreeOrderBy.classFld)?x.OrdType:default(CESEnum_OrdType), 1, false, CESEnum_BaseType.esBaseTypeString);
					//显示属性
					ruleQry.FillManner.Add(x.DispFldId, x.DispFldName, _realName + "." + x.DispFldName, Enum_RuleFillOp.esFillOpSetVal, (x.OrdBy == CESEnum_TreeOrderBy.ShowFld)?x.OrdType:default(CESEnum_OrdType), 2, false, CESEnum_BaseType.esBaseTypeString);
					break;
				// For selfprop the columns are named fk, k and v at positions 1 to 3, the names
				// _Execute_self reads from the recordset.
				case CESEnum_TreeStyle.selfprop: 
					//上层键值
					ruleQry.FillManner.Add(1, "fk", _realName + "." + x.FKeyFldName, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString);
					//数值属性
					ruleQry.FillManner.Add(2, "k", _realName + "." + x.KeyFldName, Enum_RuleFillOp.esFillOpSetVal, (x.OrdBy == CESEnum_TreeOrderBy.classFld)?x.OrdType:default(CESEnum_OrdType), 2, false, CESEnum_BaseType.esBaseTypeString);
					//显示属性
					ruleQry.FillManner.Add(3, "v", _realName + "." + x.DispFldName, Enum_RuleFillOp.esFillOpSetVal, (x.OrdBy == CESEnum_TreeOrderBy.ShowFld)?x.OrdType:default(CESEnum_OrdType), 3, false, CESEnum_BaseType.esBaseTypeString);
					break;
			}
			// Only the generated text is checked; an empty result means the rule could not be
			// built.
			string _sRtSpec = ruleQry.GetSpec_(m_oConnState, "", "", false);
			if (string.IsNullOrEmpty(_sRtSpec))
			{
				throw new ESUserInputException(ruleQry.ErrDescription);
			}
			rela = ruleQry.Rela;
			_getSpecReturn = _sRtSpec;
			return _getSpecReturn;
		}

		/// <summary>
		/// Update flows like Add, but the old expression is kept so a change can be detected after
		/// the main save. It also refreshes the template version for this standard.
		/// </summary>
		public bool Update(ref ESStdTree x)
		{
			bool _Update2Return = false;
			bool _bInTrans = false;
			try
			{
				string _sSpecOld = x.ExpSpec;
				if (x.Ds.DsType == 1)
				{
					x.GetSpec_(m_oConnState);
				}
				x.RefreshDesigner_(m_oConnState);
				_SetBO(x);
				BeginTrans(ref _bInTrans);
				if (! Update(false))
				{
					return _Update2Return;
				}
				// When the expression changed, the stored filter rules for this standard are
				// rebuilt. _RefreshFilterOnRtf calls GetSpec_ with each rule's filter and so
				// overwrites x.ExpSpec and x.Rela. The second GetSpec_ call restores the
				// standard's own expression and relations before SetDataRef reads them.
				if (x.ExpSpec != _sSpecOld)
				{
					//数据结构发生变化后，修改RTF
					if (! _RefreshFilterOnRtf(x))
					{
						return _Update2Return;
					}
					x.GetSpec_(m_oConnState);
				}
				if (! m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields, ""))
				{
					SetErr(m_oDataRef.ErrInfo);
					return _Update2Return;
				}
				// RefreshVer runs on the template helper for this standard's id after the data
				// references are saved; a failure stops the update before commit.
				if (! m_oTmpRef.RefreshVer(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
				{
					SetErr(m_oTmpRef.ErrInfo);
					return _Update2Return;
				}
				bool _tempVal = CommitTrans(ref _bInTrans);
				_Update2Return = _tempVal;
				if (_tempVal)
				{
					x.AfterSave_();
				}
				//Log
				if (_Update2Return)
				{
					LogAction((int) ErrCode.upd_logFunc, GetErrMsg((int) ErrCode.upd_logDesc, x.Name));
				}
			}
			catch (Exception _e)
			{
				SetErr((int) ErrCode.upd_error, CESEnum_ErrType.Customed, _e.Message, x.Name);
				return _Update2Return;
			}

			finally
			{
				EndTrans(_bInTrans);
			}

			return _Update2Return;
		}
		/// <summary>
		/// 刷新RTF表中的标准过滤条件
		/// </summary>
		/// <param name="rtfIds">逗号分隔，表示只更新这些Id对应的记录</param>
		internal bool _RefreshFilterOnRtf(ESStdTree x, string rtfIds = "", string chgDtName = "", string chgFldNames = "")
		{
			// Loads this standard's ES_RTF_STD rows, limited to rtfIds when given ("3,7" becomes
			// RtfId in (3,7)), and rebuilds each row's FilterSpec from the current standard plus
			// that row's Filter. Only the Filter and FilterSpec columns are written back. An id in
			// rtfIds that is not numeric makes int.Parse throw, and the method returns false.
			bool _RefreshFilterOnRtfReturn = default(bool);
			try
			{
				BOTable _rtfTb = SubTable("ES_RTF_STD");
				// The sub-table's values and filters are cleared first because the same BOTable
				// holds the rows loaded by _GetBO.
				_rtfTb.ClearValuesAndFilter();
				_rtfTb.SetFilter("StdId", x.Id);
				if (! string.IsNullOrEmpty(rtfIds))
				{
					string[] ids = rtfIds.Split(',');
					_rtfTb.SetFilter("RtfId", int.Parse(ids[0]), "in");
					for (int i = 1; i < ids.Length; i++)
					{
						_rtfTb.AddValue2Filter("RtfId", int.Parse(ids[i]));
					}
				}
				if (! _rtfTb.GetList(false))
				{
					SetErr(_rtfTb.ErrInfo);
					return _RefreshFilterOnRtfReturn;
				}
				// Re-joins the data-reference helper to the current accessor so its writes go into
				// the caller's transaction.
				m_oDataRef.JoinTrans(m_oDba);
				string _filter = "";
				string _exprSpec = "";
				string _rtId = "";
				int _rtfId = 0;
				for (int i = 0; i < _rtfTb.RecordNum; i++)
				{
					_rtId = _rtfTb.GetFldText("RtId", i);
					_filter = _rtfTb.GetFldText("Filter", i);
					_rtfId = _rtfTb.GetFldValue<int>("RtfId", i);
					// A row without a filter gets an empty FilterSpec, and no data-reference
					// record is written for it.
					if (string.IsNullOrEmpty(_filter))
					{
						_exprSpec = "";
					}
					else
					{
						//规则条件中字段名改变时在此传参
						if (! string.IsNullOrEmpty(chgDtName) || ! string.IsNullOrEmpty(chgFldNames))
						{
							// When a data-table or field name is being renamed, the stored filter
							// text is rewritten as well, and the Update2DB below saves it.
							_filter = RulePubFunc.ReplaceNameInExpr(_filter, chgDtName, chgFldNames);
							_rtfTb.SetFldValue("Filter", _filter, i, false, null);
						}
						//标准过滤规则表达式
						x.GetSpec_(m_oConnState, _rtId, _filter, chgDtName, chgFldNames);
						_exprSpec = x.ExpSpec;
						//生成数据分拆记录
						m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInStdFilter, x.Id.ToString(), x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields, _rtfId.ToString());
					}
					_rtfTb.SetFldValue("FilterSpec", _exprSpec, i, false, null);
				}
				//Sub标准RTF更新
				if (! _rtfTb.Update2DB(-1, "", "FilterSpec,Filter"))
				{
					SetErr(_rtfTb.ErrInfo);
					return _RefreshFilterOnRtfReturn;
				}
				_RefreshFilterOnRtfReturn = true;
			}
			catch (Exception ex)
			{
				SetErr("Error in StdTree.RefreshFilterOnRtf: " + ex.Message, CESEnum_ErrType.Customed, "");
				return false;
			}

			return _RefreshFilterOnRtfReturn;
		}

		/// <summary>
		/// Deletes the standard by id; the cascades declared in Init_ cover the sub-tables. Both
		/// kinds of data-reference record for the id are then cleared in the same transaction.
		/// </summary>
		public bool Delete(int id)
		{
			bool _Delete2Return = false;
			bool _bInTrans = false;
			try
			{
				ClearFilter();
				MainTable.SetFilter("StdId", id);
				BeginTrans(ref _bInTrans);
				if (! Delete(true, false))
				{
					return _Delete2Return;
				}
				// Called with only a type and an id, SetDataRef receives no relation lists, which
				// clears the references stored under this standard's id.
				if (! m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, id.ToString()))
				{
					SetErr(m_oDataRef.ErrInfo);
					return _Delete2Return;
				}
				if (! m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInStdFilter, id.ToString()))
				{
					SetErr(m_oDataRef.ErrInfo);
					return _Delete2Return;
				}
				bool _tempVal = CommitTrans(ref _bInTrans);
				// The result of the commit is returned.
				_Delete2Return = _tempVal;
				if (_tempVal)
				{
					// The log description is formatted with an empty name, because only the id is
					// known here.
					LogAction((int) ErrCode.del_logFunc, GetErrMsg((int) ErrCode.del_logDesc, ""));
				}
			}
			catch (Exception _e)
			{
				SetErr((int) ErrCode.del_error, CESEnum_ErrType.Customed, _e.Message);
				return _Delete2Return;
			}
			finally
			{
				EndTrans(_bInTrans);
			}

			return _Delete2Return;
		}

		/// <summary>
		/// Returns null when loading fails or no row has this id. Any other result is a fully built
		/// standard, including its sub-table data.
		/// </summary>
		public ESStdTree GetOne(int id)
		{
			ESStdTree GetOneReturn = default(ESStdTree);
			ClearValuesAndFilter();
			MainTable.SetFilter("StdId", id, "=", null);
			if (! GetOne(false))
			{
				return GetOneReturn;
			}
			if (MainTable.RecordNum == 0)
			{
				return GetOneReturn;
			}
			GetOneReturn = _GetBO(0);
			return GetOneReturn;
		}

		/// <summary>
		/// Matches by StdName only, although the alternate key is StdName plus StdType; when
		/// several rows match, row 0 is used.
		/// </summary>
		public ESStdTree GetOne(string name)
		{
			ESStdTree GetOneReturn = default(ESStdTree);
			ClearValuesAndFilter();
			MainTable.SetFilter("StdName", name, "=", null);
			if (! GetOne(false))
			{
				return GetOneReturn;
			}
			if (MainTable.RecordNum == 0)
			{
				return GetOneReturn;
			}
			GetOneReturn = _GetBO(0);
			return GetOneReturn;
		}

		/// <summary>
		/// Runs the standard's stored expression through a rule agent on the local database key and
		/// returns the recordset. Fixed-value standards return null without setting an error.
		/// </summary>
		private IESRecordset _Execute0(ESStdTree x, string rtId, string kk)
		{
			IESRecordset _Execute0Return = default(IESRecordset);
			if (x.Ds.DsType == 0)
			{
				return _Execute0Return;
			}
			try
			{
				IESRecordset rs = null;
				cRuleAgent ag = new cRuleAgent();
				ag.Connect(m_oConnState, "", m_sLocalDbKey);
				// rtId and kk are passed through from CreateLocalData unchanged.
				rs = ag.ApplySimple(x.ExpSpec, 0, 1, "", "", rtId, kk);
				if (rs == null)
				{
					SetErr(ag.ErrInfo);
					return _Execute0Return;
				}
				_Execute0Return = rs;
			}
			catch (Exception ex)
			{
				SetErr("Error in StdTree.Execute: " + ex.Message, CESEnum_ErrType.Customed, "");
				return _Execute0Return;
			}

			return _Execute0Return;
		}
		/// <summary>
		/// Writes x into the tables and checks the StdName,StdType alternate key. It overwrites any
		/// values currently held, so reload afterwards if they were needed.
		/// </summary>
		public bool CheckUnique(ESStdTree x, ref string msg)
		{
			bool CheckUniqueReturn = default(bool);
			_SetBO(x);
			bool _bOk = MainTable.CheckUnique();
			if (! _bOk)
			{
				msg = MainTable.ErrDescription;
			}
			CheckUniqueReturn = _bOk;
			return CheckUniqueReturn;
		}

		/// <summary>
		/// Recomputes the expression, optionally with renamed table and field names, and saves only
		/// Filter, Expr and SortFlds, then rebuilds all stored filter rules. Each failure is thrown
		/// with ThrowError and ends in the catch, so the caller sees false and the error text.
		/// </summary>
		public bool RefreshSpec(ESStdTree x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
		{
			bool _Add2Return = false;
			bool _bInTrans = false;
			try
			{
				// Joining an outside accessor lets this refresh run in the caller's transaction.
				if (dba != null)
				{
					JoinTrans(dba);
				}
				x.GetSpec_(m_oConnState, "", "", replaceDtName, replaceFldNames);
				MainTable.ClearValues();
				// Only row 0 is filled after ClearValues, and Update2DB is given the column list,
				// so the other columns of the standard keep their stored values.
				MainTable.SetFldValue("StdId", x.Id, x.Id, 0, null);
				MainTable.SetFldValue("Filter", x.Ds.DtFilter, 0, false, null);
				MainTable.SetFldValue("Expr", x.ExpSpec, 0, false, null);
				MainTable.SetFldValue("SortFlds", x.SortFlds, 0, false, null);
				BeginTrans(ref _bInTrans);
				if (! MainTable.Update2DB(-1, "", "Filter,Expr,SortFlds"))
				{
					ThrowError(MainTable.ErrInfo);
				}
				if (! _RefreshFilterOnRtf(x, "", replaceDtName, replaceFldNames))
				{
					ThrowError(ErrInfo);
				}
				if (! m_oTmpRef.RefreshVer(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
				{
					ThrowError(m_oTmpRef.ErrInfo);
				}
				_Add2Return = CommitTrans(ref _bInTrans);
			}
			catch (Exception ex)
			{
				SetErr("Error in StdList.RefreshSpec: " + ex.Message, CESEnum_ErrType.Customed, "");
				return _Add2Return;
			}
			finally
			{
				EndTrans(_bInTrans);
			}

			return _Add2Return;
		}

		/// <summary>
		/// localDbKey is stored in m_sLocalDbKey because _TreeInLocalDb and _Execute0 both use it.
		/// Fixed values skip the try block; a style none of the cases match returns false without
		/// an error.
		/// </summary>
		public bool CreateLocalData(string localDbKey, ESStdTree x, ref int nodeCount, string rtId = "", string kk = "", IDBAccessor localDba = null)
		{
			bool CreateLocalDataReturn = default(bool);
			m_sLocalDbKey = localDbKey;
			if (x.Ds.DsType == 0) //固定值
			{
				return _Execute_fixedVal(x, ref nodeCount, localDba);
			}
			try
			{
				switch(x.Style)
				{
					case CESEnum_TreeStyle.multiflds: 
						CreateLocalDataReturn = _Execute_multiFlds(x, ref nodeCount, rtId, kk, localDba);
						break;
					case CESEnum_TreeStyle.keylens: 
						CreateLocalDataReturn = _Execute_keylen(x, ref nodeCount, rtId, kk, localDba);
						break;
					case CESEnum_TreeStyle.selfprop: 
						CreateLocalDataReturn = _Execute_self(x, ref nodeCount, rtId, kk, localDba);
						break;
				}
			}
			catch (Exception ex)
			{
				SetErr(ex.Message, CESEnum_ErrType.Customed, "");
				return CreateLocalDataReturn;
			}
			return CreateLocalDataReturn;
		}
		/// <summary>
		/// Creates table Tree_&lt;stdId&gt; with columns k, v, fk, flag and id, plus an index on
		/// fk. It uses localDba when given, otherwise the stored local key. Returns null with the
		/// error set if creating the table or the index fails.
		/// </summary>
		private BOTable _TreeInLocalDb(int stdId, IDBAccessor localDba = null)
		{
			BOTable _tb = new BOTable();
			_tb.SetTableName("Tree_" + stdId.ToString());
			_tb.AddField("k", ESDataTypes.esString);
			_tb.AddField("v", ESDataTypes.esString);
			_tb.AddField("fk", ESDataTypes.esString);
			_tb.AddField("flag", ESDataTypes.esInt);
			_tb.AddField("id", ESDataTypes.esInt);
			if (localDba == null)
			{
				_tb.ConnectLocal(m_sLocalDbKey);
			}
			else
			{
				_tb.Connect(localDba);
			}
			if (! _tb.Create())
			{
				SetErr(_tb.ErrInfo);
				return null;
			}
			if (! _tb.CreateIndex("idx_Tree_" + stdId.ToString(), "fk asc"))
			{
				SetErr(_tb.ErrInfo);
				return null;
			}
			return _tb;
		}
		/// <summary>
		/// Writes each fixed value as one row in ValSet order. flag is 0 on every row and id is not
		/// set here. nodeCount is set to the item count whether or not the insert succeeds.
		/// </summary>
		private bool _Execute_fixedVal(ESStdTree x, ref int nodeCount, IDBAccessor localDba = null)
		{
			bool _Execute_fixedValReturn = default(bool);
			try
			{
				BOTable _tb = _TreeInLocalDb(x.Id, localDba);
				_tb.ClearValues();
				for (int i = 0; i < x.ValSet.Count; i++)
				{
					_tb.SetFldValue("v", x.ValSet[i].Val, i, false, null);
					_tb.SetFldValue("k", x.ValSet[i].Key, i, false, null);
					_tb.SetFldValue("fk", x.ValSet[i].Fkey, i, false, null);
					_tb.SetFldValue("flag", 0, i, false, null);
				}
				bool _bOk = _tb.Add2DB();
				if (! _bOk)
				{
					SetErr(_tb.ErrInfo);
				}
				nodeCount = x.ValSet.Count;
				return _bOk;
			}
			catch (Exception ex)
			{
				SetErr("_Execute_fixedVal: " + ex.Message, CESEnum_ErrType.Customed, "");
			}
			return _Execute_fixedValReturn;
		}
		/// <summary>
		/// Builds nodes from grade columns. Each record yields one node per non-empty level, keyed
		/// by the concatenated values down to that level. Values "A","B","C" give keys A, AB and
		/// ABC with parents "", A and AB. Values "A","","C" give A and AC, because the empty level
		/// is skipped but AC still points to A.
		/// </summary>
		private bool _Execute_multiFlds(ESStdTree x, ref int nodeCount, string rtId, string kk, IDBAccessor localDba = null)
		{
			bool _Execute_multiFldsReturn = default(bool);
			try
			{
				IESRecordset rs = _Execute0(x, rtId, kk);
				if (rs == null)
				{
					return _Execute_multiFldsReturn;
				}
				// Values are run through DBHelper.DataDecryptSM4_rs before any key is built; the
				// same step appears in the other two builders.
				rs = DBHelper.DataDecryptSM4_rs(rs);
				BOTable _tb = _TreeInLocalDb(x.Id, localDba);
				if (_tb == null)
				{
					return _Execute_multiFldsReturn;
				}
				// Grade columns are read by position 0..n-1, in the same order _getSpec adds one
				// FillManner column per grade.
				int _n = x.GradeFldsCount();
				string[] _vals = new string[_n];
				//初始化
				for (int i = 0; i < _n; i++)
				{
					_vals[i] = "";
				}
				//数据
				int _nodeNo = - 1;
				string _key = "";//本身属性
				string _val = "";
				string _fKey = "";//上层属性
				System.Collections.Generic.Dictionary<string, int> _idxlist = new System.Collections.Generic.Dictionary<string, int>();
				while (! rs.eof)
				{
					//取值
					for (int i = 0; i < _n; i++)
					{
						 _vals[i] = rs.get_fields(i, "").ToString();
					}
					//串联成上下层关系数据，并过滤重复
					for (int i = 0; i < _n; i++)
					{
						if (i == 0)
						{
							_fKey = "";
							_key = _vals[i];
							_val = _vals[i];
						}
						else
						{
							_fKey = _key;
							_key =  _key + _vals[i];
							_val = _vals[i];
						}
						// Each key is written once, so rows that share upper levels produce a
						// single parent node. The id column is 1-based (_nodeNo + 1).
						if (_key != "" && _val != "" && ! _idxlist.ContainsKey(_key))
						{
							_nodeNo++;
							_idxlist.Add(_key, _nodeNo);
							_tb.SetFldValue("k", _key, _nodeNo, false, null);
							_tb.SetFldValue("v", _val, _nodeNo, false, null);
							_tb.SetFldValue("fk", _fKey, _nodeNo, false, null);
							_tb.SetFldValue("flag", 0, _nodeNo, false, null);
							_tb.SetFldValue("id", _nodeNo + 1, _nodeNo, false, null);
							//设置父节点叶子标志
							if (_idxlist.ContainsKey(_fKey))
							{
								// flag 1 marks a node that has at least one child. A parent always
								// comes before its children here, because it was built at a lower
								// level of the same record or of an earlier one.
								_tb.SetFldValue("flag", 1, _idxlist[_fKey], false, null);
							}
						}
					}
					rs.MoveNext();
				}
				//更新
				bool _bOk = _tb.Add2DB();
				if (! _bOk)
				{
					SetErr(_tb.ErrInfo);
				}
				// nodeCount receives _nodeNo, the 0-based index of the last row written; it is -1
				// when no node was built.
				nodeCount = _nodeNo;
				return _bOk;
			}
			catch (Exception ex)
			{
				SetErr("ESStdTree._Execute_multiFlds: " + ex.Message, CESEnum_ErrType.Customed, "");
				return _Execute_multiFldsReturn;
			}
		}
		/// <summary>
		/// Builds nodes from segmented codes. CodeLen lists segment lengths, and a code whose
		/// length equals a running total is a node at that level, with its parent being the code
		/// minus the last segment. With "2,2,3", code 0101 has length 4, matches at the second
		/// total (2+2), and gets parent 01. A code of length 5 matches no total and is skipped.
		/// </summary>
		private bool _Execute_keylen(ESStdTree x, ref int nodeCount, string rtId, string kk, IDBAccessor localDba = null)
		{
			bool _Execute_keylenReturn = default(bool);
			try
			{
				IESRecordset rs = _Execute0(x, rtId, kk);
				if (rs == null)
				{
					return _Execute_keylenReturn;
				}
				rs = DBHelper.DataDecryptSM4_rs(rs);
				BOTable _tb = _TreeInLocalDb(x.Id, localDba);
				if (_tb == null)
				{
					return _Execute_keylenReturn;
				}
				//值
				string[] _vChar = x.CodeLen.Split(',');
				string _valC = "";
				string _valV = "";
				//编码和值
				int _n1 = 0;
				string _key = "";//本身属性
				string _val = "";
				string _fKey = "";//上层属性
				//编码和值
				int _nodeNo = - 1;
				System.Collections.Generic.Dictionary<string, int> _idxlist = new System.Collections.Generic.Dictionary<string, int>();
				int _n2 = 0;
				//取值
				while (! rs.eof)
				{
					// When the recordset has a v column, k and v are read by name; otherwise the
					// code and display field names are used.
					if (rs.TryGetFieldIndex("v") >= 0)
					{
						_valC = rs.get_fields("k", "").ToString();
						_valV = rs.get_fields("v", "").ToString();
					}
					else
					{
						_valC = rs.get_fields(x.CodeFldName, "").ToString();
						_valV = rs.get_fields(x.DispFldName, "").ToString();
					}
					_n1 = _valC.Length;//编码的长度
					_n2 = 0;
					for (int i = 0; i < _vChar.Length; i++)
					{
						_n2 = _n2 + int.Parse(_vChar[i]);
						if (_n1 == _n2)
						{
							_key = _valC;
							_val = _valV;
							if (i == 0)
							{
								_fKey = "";
							}
							else
							{
								_fKey = _valC.Substring(0, _n1 - int.Parse(_vChar[i]));
							}

							if (! _idxlist.ContainsKey(_key))
							{
								_nodeNo++;
								_idxlist.Add(_key, _nodeNo);
								_tb.SetFldValue("k", _key, _nodeNo, false, null);
								_tb.SetFldValue("v", _val, _nodeNo, false, null);
								_tb.SetFldValue("fk", _fKey, _nodeNo, false, null);
								_tb.SetFldValue("flag", 0, _nodeNo, false, null);
								_tb.SetFldValue("id", _nodeNo + 1, _nodeNo, false, null);
								// The parent is flagged only if it was already written, so a code
								// should come after its parent in the recordset. Once flagged, the
								// parent key is dropped from the index.
								if (_idxlist.ContainsKey(_fKey))
								{
									_tb.SetFldValue("flag", 1, _idxlist[_fKey], false, null);
									_idxlist.Remove(_fKey);
								}
							}
						}
					}
					rs.MoveNext();
				}
				//更新
				bool _bOk = _tb.Add2DB();
				if (! _bOk)
				{
					SetErr(_tb.ErrInfo);
				}
				nodeCount = _nodeNo;
				return _bOk;
			}
			catch (Exception ex)
			{
				SetErr("ESStdTree._Execute_keylen: " + ex.Message, CESEnum_ErrType.Customed, "");
				return _Execute_keylenReturn;
			}
		}
		/// <summary>
		/// Builds nodes from explicit key/parent-key pairs in columns k, v and fk, which may arrive
		/// in any order. A parent that comes before a child is flagged at once; parent keys not yet
		/// seen are remembered and flagged after the loop if they turn up later.
		/// </summary>
		private bool _Execute_self(ESStdTree x, ref int nodeCount, string rtId, string kk, IDBAccessor localDba = null)
		{
			bool _Execute_selfReturn = default(bool);
			try
			{
				IESRecordset rs = _Execute0(x, rtId, kk);
				if (rs == null)
				{
					return _Execute_selfReturn;
				}
				rs = DBHelper.DataDecryptSM4_rs(rs);
				BOTable _tb = _TreeInLocalDb(x.Id, localDba);
				if (_tb == null)
				{
					return _Execute_selfReturn;
				}
				//取值
				string _key = "";
				string _val = "";
				string _fKey = "";
				//上层值
				int _nodeNo = - 1;
				System.Collections.Generic.Dictionary<string, int> _idxlist = new System.Collections.Generic.Dictionary<string, int>();
				System.Collections.Generic.List<string> _noParent = new System.Collections.Generic.List<string>();
				while (! rs.eof)
				{
					_key = rs.get_fields("k", "").ToString();
					_val = rs.get_fields("v", "").ToString();
					_fKey = rs.get_fields("fk", "").ToString();
					// Only the first record with a given key is written.
					if (! _idxlist.ContainsKey(_key))
					{
						_nodeNo++;
						_idxlist.Add(_key, _nodeNo);
						_tb.SetFldValue("k", _key, _nodeNo, false, null);
						_tb.SetFldValue("v", _val, _nodeNo, false, null);
						_tb.SetFldValue("fk", _fKey, _nodeNo, false, null);
						_tb.SetFldValue("flag", 0, _nodeNo, false, null);
						_tb.SetFldValue("id", _nodeNo + 1, _nodeNo, false, null);
						//设置父节点叶子标志
						if (_idxlist.ContainsKey(_fKey))
						{
							// Flagged parents are removed from the index, just as in
							// _Execute_keylen.
							_tb.SetFldValue("flag", 1, _idxlist[_fKey], false, null);
							_idxlist.Remove(_fKey);
						}
						else if (! string.IsNullOrEmpty(_fKey) && ! _noParent.Contains(_fKey))
						{
							// Each missing parent key is recorded once; empty parent keys mean a
							// root node and are not recorded.
							_noParent.Add(_fKey);
						}
					}
					rs.MoveNext();
				}
				//不存在的父节点
				foreach (string __n in _noParent)
				{
					// Parents that appeared after their children are still in the index, so they
					// get flag 1 here.
					if (_idxlist.ContainsKey(__n))
					{
						_tb.SetFldValue("flag", 1, _idxlist[__n], false, null);
						_idxlist.Remove(__n);
					}
				}
				//更新
				bool _bOk = _tb.Add2DB();
				if (! _bOk)
				{
					SetErr(_tb.ErrInfo);
				}
				nodeCount = _nodeNo;
				return _bOk;
			}
			catch (Exception ex)
			{
				SetErr("ESStdTree._Execute_self: " + ex.Message, CESEnum_ErrType.Customed, "");
				return _Execute_selfReturn;
			}
		}

		/// <summary>
		/// 取得某分类下的所有标准
		/// </summary>
		public ESStdTrees GetAll(CESType_FilterDropdown filter, bool withDetail = false, bool isEdit = true)
		{
			// Filters are added before loading. A class id matches any path containing ".<id>.",
			// so ClassId 5 becomes LIKE "%.5.%". NotMultiFlds drops rows whose Style is 0,
			// FromDbOnly keeps DsType 1, and Ids "4,9" becomes StdId in (4,9). An id that is not
			// numeric is caught and the method returns null.
			ESStdTrees GetAllReturn = default(ESStdTrees);
			try
			{
				ESStdTrees stds = new ESStdTrees();
				ESStdTree a = null;
				ClearValuesAndFilter();
				if (filter.ClassId != 0)
				{
					MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like", null);
				}
				if (filter.NotMultiFlds)
				{
					MainTable.SetFilter("Style", 0, "<>", null);
				}
				if (filter.FromDbOnly)
				{
					MainTable.SetFilter("DsType", 1, "=", null);
				}
				if (! string.IsNullOrEmpty(filter.Ids))
				{
					string[] vals = filter.Ids.Split(',');

					MainTable.SetFilter("StdId", int.Parse(vals[0]), "in", null);
					for (int i = 1; i < vals.Length; i++)
					{
						MainTable.AddValue2Filter("StdId", int.Parse(vals[i]));
					}
				}
				// Outside edit mode every matching standard is loaded. In edit mode the first load
				// adds OtherCanUpd = 1. When DesignerId is set, a second load uses OtherCanUpd 0
				// and that creator id, and passes true as its second argument where the first load
				// passed false.
				if (! isEdit)
				{
					// withDetail is passed negated as the fourth argument, and every row is then
					// built by _GetBO, which reads whatever sub-table rows the load brought in.
					if (! GetList(true, false, "", ! withDetail, "", "", false))
					{
						return GetAllReturn;
					}
				}
				else
				{
					MainTable.SetFilter("OtherCanUpd", 1, "=", null);
					if (! GetList(true, false, "", ! withDetail, "", "", false))
					{
						return GetAllReturn;
					}
					if (filter.DesignerId != 0)
					{
						MainTable.SetFilter("OtherCanUpd", 0, "=", null);
						MainTable.SetFilter("CreUId", filter.DesignerId, "=", null);
						//不能修改但是自行创建
						if (! GetList(true, true, "", ! withDetail, "", "", false))
						{
							return GetAllReturn;
						}
					}
				}
				for (int i = 0; i < MainTable.RecordNum; i++)
				{
					a = _GetBO(i);
					// Standards are keyed by "K" plus the id, so id 12 is stored under "K12".
					stds.Add("K" + a.Id.ToString(), a, a.Id);
				}

				GetAllReturn = stds;
			}
			catch (Exception ex)
			{
				SetErr("Error in ESStdListRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed, "");
				return null;
			}
			return GetAllReturn;
		}

		/// <summary>
		/// Imports one standard from an XML node and returns its id. When a standard with that name
		/// already exists, its id is returned and nothing is imported.
		/// </summary>
		internal int FromXml_(System.Xml.XmlElement node, string stdName)
		{
			int FromXml_Return = 0;
			ESStdTree x = GetOne(stdName);
            if (x != null)
            {
                return x.Id;
            }
            // Attributes that are missing fall back to the defaults given here: 0 for numbers and
            // flags, and an empty string where one is passed.
            x = new ESStdTree();
            x.Name = Pubfunc.getNodeAttr(node, "Name");
            x.OtherCanDesign = Pubfunc.getNodeAttr(node, "otherCanDesign", 0) == 1;
            x.BuiltIn = Pubfunc.getNodeAttr(node, "BuiltIn", 0) == 1;
            x.BuiltInId = Pubfunc.getNodeAttr(node, "BuiltInId", 0);
            x.Ds.DtName = Pubfunc.getNodeAttr(node, "DTName");
            x.Ds.DsType = Pubfunc.getNodeAttr(node, "dsType", 0);
            x.Ds.DtFilter = Pubfunc.getNodeAttr(node, "dtFilter");
            x.Ds.UseIsNull = Pubfunc.getNodeAttr(node, "useIsNull", 0) == 1;
            x.LeafOnly = Pubfunc.getNodeAttr(node, "leafOnly", 0) == 1;
            x.OrdBy = (CESEnum_TreeOrderBy)Pubfunc.getNodeAttr(node, "ordBy", 0);
            x.OrdType = (CESEnum_OrdType)Pubfunc.getNodeAttr(node, "OrdType", 0);
            x.Style = (CESEnum_TreeStyle)Pubfunc.getNodeAttr(node, "style", 0);
            x.SplitChar = Pubfunc.getNodeAttr(node, "SplitChar", "");
            x.Distinct = Pubfunc.getNodeAttr(node, "Distinct", 0) == 1;
            x.SortFlds = Pubfunc.getNodeAttr(node, "SortFlds", "");
            if (x.Ds.DsType == 0)//固定值 
            {
                System.Xml.XmlElement e2 = (System.Xml.XmlElement)node.SelectSingleNode("StdVals");
                if (e2 != null)
                {
                    x.ValSet.FromXml_(e2);
                }
            }
            else
            {
                // A database source needs its table to exist by DtName; otherwise ThrowError
                // raises with the table repository's error. Field ids are then looked up by name
                // in that table.
                ESDBTableRepo s = new ESDBTableRepo();
                s.Connect(m_oDba);
                ESDBTable t = s.GetOne(x.Ds.DtName);
                if (t == null)
                {
                    ThrowError(s.ErrInfo);
                }
                x.Ds.DtId = t.Id;
                string _sFldName = "";
                ESDBField td = null;
                switch (x.Style)
                {
                    case CESEnum_TreeStyle.multiflds://编码集合类型
                        // Grade numbers go up only for fields found in the table, so the imported
                        // grades stay consecutive from 0 even when a listed field is skipped.
                        int _newGradeNo = 0;
                        foreach(System.Xml.XmlElement _node in (node.SelectSingleNode("StdVals")))
                        {
                            _sFldName = Pubfunc.getNodeAttr(_node, "FldName");
                            td = t.Fields.Item(_sFldName);
                            if (td != null)
                            {
                                x.AddGradeFld(_newGradeNo, td.Id, _sFldName, (CESEnum_OrdType)Pubfunc.getNodeAttr(_node, "OrdType", 0));
                                _newGradeNo = _newGradeNo + 1;
                            }
                        }
                        break;
                    case CESEnum_TreeStyle.keylens://编码属性类型
                        x.CodeLen = Pubfunc.getNodeAttr(node, "codeLen");
                        x.CodeFldName = Pubfunc.getNodeAttr(node, "codeFldName");
                        td = t.Fields.Item(x.CodeFldName);
                        // Under keylens and selfprop a field name not found in the table is kept
                        // with id 0 rather than stopping the import.
                        x.CodeFldId = td == null ? 0 : td.Id;
                        x.DispFldName = Pubfunc.getNodeAttr(node, "dispFldName");
                        td = t.Fields.Item(x.DispFldName);
                        x.DispFldId = td == null ? 0 : td.Id;
                        break;
                    case CESEnum_TreeStyle.selfprop:
                        x.DispFldName = Pubfunc.getNodeAttr(node, "dispFldName");
                        td = t.Fields.Item(x.DispFldName);
                        x.DispFldId = td == null ? 0 : td.Id;
                        x.FKeyFldName = Pubfunc.getNodeAttr(node, "FkeyFldName");
                        td = t.Fields.Item(x.FKeyFldName);
                        x.FKeyFldId = td == null ? 0 : td.Id;
                        x.KeyFldName = Pubfunc.getNodeAttr(node, "keyFldName");
                        td = t.Fields.Item(x.KeyFldName);
                        x.KeyFldId = td == null ? 0 : td.Id;
                        break;
                }
			}
			// The class is imported by its full name, and the class id it returns is used; without
			// a class name ClassId stays unset.
			x.ClassFullName = Pubfunc.getNodeAttr(node, "classFullName");
			if (! string.IsNullOrEmpty(x.ClassFullName))
			{
				ESStdClassRepo _classrepo = new ESStdClassRepo();
				_classrepo.Connect(m_oConnState);
				x.ClassId = _classrepo.Import(x.ClassFullName, CESEnum_StdType.stdTree);
			}
			// Add allocates the id, builds the expression for database sources and saves. A
			// failure is raised as an exception, so the caller can end its own import transaction.
			if (! Add(ref x))
			{
				ThrowError(ErrInfo);
			}
			FromXml_Return = x.Id;
			return FromXml_Return;
		}
	}
}
