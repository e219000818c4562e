/*
 * Defines metadata types for data tables: a per-user table permission record and its list, a table
 * record with mapping strings, and ESDBTables, a list of tables. ESDBTables finds a table by id,
 * or by name with RealName as the fallback. It finds a field by table and field name, or by field
 * id, by scanning every table's Fields. ReplaceName_ re-keys a table so its dictionary key and
 * Name stay equal.
 */
namespace clES {
	/// <summary>
	/// 数据表相关的用户权限
	/// </summary>
	public class CESType_DtDesignerACI
	{
		public int UserId;
		public bool Rewrite;
		public bool Map;
		public int UserId_0 { get; internal set; }
		/// <summary>
		/// Qry starts as true, while the other permissions start as false.
		/// </summary>
		public bool Qry = true;
	}
	public class ESDtDesignerAcl: BOList<CESType_DtDesignerACI> { }

	public class ESDBTable : cPureDt
	{
		public string MapByRtIds = "";
		public string MapByRtNames = "";
	}
	public class ESDBTables: BOList<ESDBTable>
	{
		/// <summary>
		/// A linear scan that returns the first table with this id, or null.
		/// </summary>
		public ESDBTable FindId(int id)
		{
			foreach(var dtA in this)
			{
				if(dtA.Id == id)
				{
					return dtA;
				}
			}
			return null;
		}
        /// <summary>
        /// 按名称查找数据表，找不到时再按RealName查找
        /// </summary>
        public new ESDBTable Item(string key)
        {
			// The key lookup comes first. Only when it fails does a linear pass compare RealName,
			// and the first match wins.
			var dtA = base.Item(key);
			if (dtA==null)
			{
				for (int ii = 0; ii < Count; ii++)
				{
					if (Item(ii).RealName == key)
					{
						dtA = Item(ii);
						break;
					}
				}
			}
			return dtA;
		}

		/// <summary>
		/// 重写此字典对象的Key值后 包括RealName及ES_XXX.Name在内的所有DT BO对象也应修改
		/// </summary>
        internal void ReplaceName_(string oldName, string newName)
        {
            // An unknown old name changes nothing. Otherwise the table is removed and re-added
            // under newName. RealName follows the new name only for tables with DsId 0 that are
            // not BuiltIn.
            if (!ContainsKey(oldName))
				return;
			var dtA = Item(oldName);
			this.Remove(oldName);
			dtA.Name = newName;
			if (dtA.DsId==0 && !dtA.BuiltIn)
				dtA.RealName = newName;
			this.Add(newName,dtA,dtA.Id);
        }

		/// <summary>
		/// 根据DTName FLDName 查找字段ESDBField
		/// </summary>
		public ESDBField FindFld(string dtName,string fldName)
		{
			// An empty table or field name returns null. Otherwise the first matching field is
			// returned.
			if (string.IsNullOrEmpty(dtName) || string.IsNullOrEmpty(fldName))
				return null;
			ESDBField fldA = null;
			foreach(ESDBTable dtA in this)
			{
				if (dtA.Name != dtName)
					continue;
				foreach (ESDBField fld1 in dtA.Fields)
				{
					if (fld1.Name != fldName)
						continue;
					fldA = fld1;
					break;
				}
				if (fldA != null)
					break;
			}
			return fldA;
		}

		public ESDBField FindFld(int fldId)
		{
			foreach (ESDBTable dtA in this)
			{
				foreach (ESDBField fld1 in dtA.Fields)
				{
					if (fld1.Id == fldId)
					{
						return fld1;
					}
				}
			}
			return null;
		}
	}
	public class CESType_FilterTable
	{
		public string fdsName = "";
		public int dsId;
		public bool createdOnly;
		public string dtNames;
		public string rtId = "";
		public string dtIds = "";
		public bool simpleInfo;
		public bool noView;
		public bool canMapOnly;
		public int tableType;
	}

}
