/*
 * Holds one report table's definition: its sheet layout and display settings, its current field
 * list, an earlier snapshot of that list, and an owned base-table object that many identity and
 * storage properties simply read and write through. Derived properties and helpers scan the fields
 * to report primary keys, group fields, encrypted columns, picture and autonumber columns.
 * Select-list and ORDER BY text is built from each field's alias, real name and OrdNo, plus the
 * SysFldOrd string. Several builders turn the fields into BOTable definitions with fixed extra
 * columns, and ToXml writes the whole definition out. AfterSave_ copies current ids and names into
 * their _0 counterparts and calls AfterSave_ on each field, so later comparisons such as
 * FldIdsTobeDeleted_ measure change from that saved state.
 */
using CLDBCommon;
using System.Collections;
using System.Data;
using System.Xml;

/// <summary>
/// 报表表集合
/// </summary>
public class ESRtTable : BOItem
{

	#region 属性

	#region 公开

	/// <summary>
	/// 报表表Id
	/// </summary>
	public int Id { get; internal set; } = 0;

	/// <summary>
	/// 原始报表表Id
	/// </summary>
	public int Id_0 { get; internal set; } = 0;

	/// <summary>
	/// 报表名
	/// </summary>
	public string RtId = "";

	/// <summary>
	/// 报表表名
	/// </summary>
	public string RtName = "";

	/// <summary>
	/// 格式表名
	/// </summary>
	public string SheetName = "";

	/// <summary>
	/// 表样式
	/// </summary>
	public CESEnum_TabStyle Style = CESEnum_TabStyle.simple;

	/// <summary>
	/// 数据表Id
	/// </summary>
	public int DtId { get => m_oDBTable.Id; internal set => m_oDBTable.Id = value; }

	/// <summary>
	///原始数据表Id
	/// </summary>
	internal int DtId_0 { get => m_oDBTable.Id_0; set => m_oDBTable.Id_0 = value; }

	/// <summary>
	/// 数据表名(基础表名)
	/// </summary>
	public string Name { get => m_oDBTable.Name; set => m_oDBTable.Name = value; }

	/// <summary>
	/// 原始基础表名
	/// </summary>
	public string Name_0 { get => m_oDBTable.Name_0; internal set => m_oDBTable.Name_0 = value; }

	/// <summary>
	/// 数据表别名
	/// (中文名)
	/// </summary>
	public string Alias = "";

	/// <summary>
	/// 真实表名
	/// </summary>
	public string RealName { get => m_oDBTable.RealName; set => m_oDBTable.RealName = value; }

	/// <summary>
	/// 远程服务器的真实表名
	/// </summary>
	internal string LinkName { get => m_oDBTable.LinkName; set => m_oDBTable.LinkName = value; }

	/// <summary>
	/// 所在数据源Id
	/// </summary>
	internal int DsId { get => m_oDBTable.DsId; set => m_oDBTable.DsId = value; }

	/// <summary>
	/// 获取数据源名,不直连数据源且非本地服务器的,会返回带远程服务器前缀的名称
	/// </summary>
	/// <param name="viaLinkSvr">是否考虑远程服务器数据源</param>
	/// <returns>返回数据源名,不直连数据源且非本地服务器的,会返回带远程服务器前缀的名称</returns>
	public string? DsName(bool viaLinkSvr = false)
	{
		// Passes viaLinkSvr straight to the base table, which builds the name; this class adds
		// nothing to it.
		return m_oDBTable.DsName(viaLinkSvr);
	}

	/// <summary>
	/// 是否在远程服务器存在
	/// </summary>
	public bool InLinkServer => m_oDBTable.InLinkServer;

	/// <summary>
	/// 基础表名(和LinkName的区别是还加上了远程服务器数据源的情况)
	/// </summary>
	public string RefName => m_oDBTable.RefName(true);

	/// <summary>
	/// 是否已创建表
	/// </summary>
	public bool Created { get => m_oDBTable.Created; set => m_oDBTable.Created = value; }

	/// <summary>
	/// 是否隐藏表
	/// </summary>
	public bool Hidden = false;

	/// <summary>
	/// 是否可向下扩展
	/// </summary>
	public bool ExtDownward = false;

	/// <summary>
	/// 是否可向左扩展
	/// </summary>
	public bool ExtRightward = false;

	/// <summary>
	/// 附加属性
	/// </summary>
	public List<ESAttchField> AttchFields = new List<ESAttchField>();

	/// <summary>
	/// 表序号
	/// </summary>
	public int Num = 0;

	/// <summary>
	/// 是否必选
	/// </summary>
	public bool Required = false;

	/// <summary>
	/// 报表表所在Excel工作簿中的Sheet的Id
	/// </summary>
	public int SheetId = 0;

	/// <summary>
	/// 报表表区域起始行
	/// </summary>
	public int Rf => Fields.Where(f => f.Rf > 0).Select(f => f.Rf).DefaultIfEmpty().Min(); // the range its fields span (ES_Rtts keeps none)

	/// <summary>
	/// 报表表区域结束行
	/// </summary>
	public int Rt => Fields.Select(f => f.Rt).DefaultIfEmpty().Max();

	/// <summary>
	/// 报表表区域起始列
	/// </summary>
	public int Cf => Fields.Where(f => f.Cf > 0).Select(f => f.Cf).DefaultIfEmpty().Min();

	/// <summary>
	/// 报表表区域结束列
	/// </summary>
	public int Ct => Fields.Select(f => f.Ct).DefaultIfEmpty().Max();

	/// <summary>
	/// 获取数据表的数据库类型
	/// </summary>
	public DBMSTypes FdsDbmsType { get => m_oDBTable.FdsDbmsType; set => m_oDBTable.FdsDbmsType = value; }

	/// <summary>
	/// 获取或者设置基础表连接数据库的数据库类型
	/// </summary>
	public DBMSTypes DBMSType2 { get => m_oDBTable.DBMSType2; set => m_oDBTable.DBMSType2 = value; }

	/// <summary>
	/// 是否使用表对应的数据库字段名
	/// </summary>
	public bool UseDataFieldOrder { get => !(Style == CESEnum_TabStyle.cross && ShowType == CESEnum_CrossTabShowType.ByRowCol); }

	/// <summary>
	/// 字段编号的集合(按显示顺序,已按数据库中的字段排序)
	/// </summary>
	public List<int> AllFldIds
	{
		get
		{
			// With no attached fields the ids come back in the Fields collection's own order and
			// No is not consulted. With attached fields, both lists become (Id, No) pairs sorted
			// by No; OrderBy is stable, so on equal No report fields stay ahead of attached
			// fields. Union removes only pairs equal in both Id and No.
			if (AttchFields.Count == 0)
			{
				
				return Fields.Select(f => f.Id).ToList();
			}
			//有附加属性时,按报表字段或附加属性字段对应的Flds的序号排序的Field_ord号进行排序
			return Fields.Select(f => new KeyValuePair<int, int>(f.Id, f.No)).Union(AttchFields.Select(f => new KeyValuePair<int, int>(f.Id, f.No))).OrderBy(f => f.Value).Select(f => f.Key).ToList();
		}
	}

	/// <summary>
	/// 按名称(不区分大小写)查找附加属性字段
	/// </summary>
	/// <param name="name">附加属性字段名</param>
	/// <returns>找到的附加属性字段,未找到时返回null</returns>
	public ESAttchField FindAttchFld(string name)
	{
		// Compares both sides lower-cased, so "Qty" matches "QTY"; Find returns null when nothing
		// matches. The lambda calls ToLower on name and on each Name, so a null there throws once
		// the list has an entry.
		return AttchFields.Find(f => f.Name.ToLower() == name.ToLower());
	}

	#endregion

	#region 私有

	/// <summary>
	/// 字段集合(数据库中的字段列表)
	/// </summary>
	private ESRtFields m_oFlds = new ESRtFields();

	/// <summary>
	/// 原始字段集合(数据库中的字段列表)
	/// </summary>
	private ESRtFields m_oFlds_0 = new ESRtFields();

	/// <summary>
	/// 组字段集合
	/// </summary>
	private ESRtFields m_oGrpFlds = new ESRtFields();

	/// <summary>
	/// 基础表
	/// </summary>
	private ESDBTable m_oDBTable = new ESDBTable();

	/// <summary>
	/// 链接关系集合(数据库中的关联关系)
	/// </summary>
	private ESRtFldLinks m_oLinks = new ESRtFldLinks();

	/// <summary>
	/// 现用户是否有创建/修改权限
	/// </summary>
	internal string UserAuth = "";

	#endregion

	#region 报表定义内容

	/// <summary>
	/// 隐藏字段的逗号分隔字符串，字段Id，Field下标
	/// </summary>
	public string HiddenFlds = "";

	/// <summary>
	/// 工作簿上隐藏列的逗号分隔字符串，为字段Id，含附加属性字段
	/// </summary>
	public string HiddenFldsOnWorkbench = "";

	/// <summary>
	/// 工作簿上列顺序的逗号分隔字符串，为字段Id，含附加属性字段
	/// </summary>
	public string FldsOrdOnWorkbench = "";

	/// <summary>
	/// 系统字段排序内容
	/// </summary>
	public string SysFldOrd = "";

	/// <summary>
	/// 交叉时的显示类型
	/// </summary>
	public CESEnum_CrossTabShowType ShowType = CESEnum_CrossTabShowType.ByRowCol;

	/// <summary>
	/// 统计报表的统计项位置
	/// </summary>
	public CESEnum_StatisticPos StatisticPos = CESEnum_StatisticPos.RowHead;

	/// <summary>
	/// 统计报表的统计类型
	/// </summary>
	public CESEnum_StatisticType StatisticType = CESEnum_StatisticType.Formula;

	/// <summary>
	/// 不保存空记录
	/// </summary>
	public bool NotSaveEmptyVal = false;

	/// <summary>
	/// 报表关联类型
	/// </summary>
	internal CESEnum_JoinType JoinType;

	/// <summary>
	/// 基础表签名颜色（RGB颜色）
	/// </summary>
	public int LabelColor = -1;

	/// <summary>
	/// 基础表签名颜色（html格式颜色：#RRGGBB）
	/// </summary>
	public string LabelColorHtml = "";

	#endregion

	#endregion

	#region 已封装的技术性成员（勿删！）

	/// <summary>
	/// 是否在报表更新时存在（目前没有使用）
	/// </summary>
	internal int UseTrans = 0;

	#endregion

	#region 属性实现（原公开成员的处理）

	/// <summary>
	/// 获取是否包含主键字段
	/// </summary>
	public bool HasPk
	{
		get
		{
			bool Result = false;
			// Stops at the first primary-key field; an empty field list gives false.
			foreach (ESRtField oFld in Fields)
			{
				if (oFld.IsPk)
				{
					Result = true;
					break;
				}
			}
			return Result;
		}
	}

	/// <summary>
	/// 字段集合
	/// </summary>
	public ESRtFields Fields { get { return m_oFlds; } }

	/// <summary>
	/// The fields' names as a list or a sheet of the table heads them: the alias, or the name where there is none.
	/// </summary>
	public System.Collections.Generic.List<string> FldNames
	{
		get
		{
			var names = new System.Collections.Generic.List<string>();
			// One entry per field, in Fields order, hidden fields included; an empty or null Alias
			// falls back to Name.
			foreach (ESRtField oFld in Fields)
			{
				names.Add(string.IsNullOrEmpty(oFld.Alias) ? oFld.Name : oFld.Alias);
			}
			return names;
		}
	}

	/// <summary>
	/// 组字段集合
	/// </summary>
	public ESRtFields GrpFields { get { return m_oGrpFlds; } }

	/// <summary>
	/// 作为组字段的字段的id清单(字符串)
	/// </summary>
	public string GrpFieldIds
	{
		get
		{
			string sResult = "";
			foreach (ESRtField oFld in Fields)
			{
				if (oFld.GrpNo > 0)
				{
					// Each grouped field's id gets an "F" prefix and is appended with the ","
					// separator, in Fields order rather than GrpNo order: fields 3 and 7 with
					// GrpNo above 0 give "F3,F7".
					Pubfunc.f_appItemToList(string.Format("F{0}", oFld.Id.ToString()), ref sResult, ",", false);
				}
			}
			return sResult;
		}
	}

	/// <summary>
	/// 获取是否包含组字段
	/// </summary>
	public bool HasGrp
	{
		get
		{
			bool bHasGrp = false;
			foreach (ESRtField oFld in Fields)
			{
				if (oFld.GrpNo > 0)
				{
					bHasGrp = true;
					break;
				}
			}
			// Grouping is reported as absent for a cross table shown ByRowCol, the same case in
			// which UseDataFieldOrder is false, even when fields carry a GrpNo.
			return bHasGrp && !(Style == CESEnum_TabStyle.cross && ShowType == CESEnum_CrossTabShowType.ByRowCol);
		}
	}

	/// <summary>
	/// 类属性：获取指定基础表
	/// </summary>
	internal ESDBTable InnerTable { get { return m_oDBTable; } }

	/// <summary>
	/// 关联类型文本
	/// </summary>
	internal string JoinTypeTxt
	{
		get
		{
			string sTxt = "";
			// Any JoinType other than the three listed yields an empty string.
			switch (JoinType)
			{
				case CESEnum_JoinType.mergeJoin:
					sTxt = "merge";
					break;
				case CESEnum_JoinType.hashJoin:
					sTxt = "hash";
					break;
				case CESEnum_JoinType.loopJoin:
					sTxt = "loop";
					break;
			}
			return sTxt;
		}
	}

	/// <summary>
	/// 获取需要加密解密的字段
	/// </summary>
	internal string NeedDecryptFlds
	{
		get
		{
			string sResult = "";
			foreach (ESRtField oFld in Fields)
			{
				// A column is listed only when both DataEncrypt and DataDecrypt are set. Report
				// fields contribute their alias, or their name when there is no alias; attached
				// fields contribute their Name.
				if (oFld.DataEncrypt && oFld.DataDecrypt)
				{
					Pubfunc.f_appItemToList(String.IsNullOrEmpty(oFld.Alias) ? oFld.Name : oFld.Alias, ref sResult, ",", false);
				}
			}
			foreach (ESAttchField oFld in AttchFields)
			{
				if (oFld.DataEncrypt && oFld.DataDecrypt)
				{
					Pubfunc.f_appItemToList(oFld.Name, ref sResult, ",", false);
				}
			}
			return sResult;
		}
	}

	/// <summary>
	/// 类属性：获取自动编号类型的字段（用于批量应用中的临时数据表）
	/// </summary>
	internal List<int> RtfIds_AutoId
	{
		get
		{
			List<int> oRes = new List<int>();
			foreach (ESRtField oFld in Fields)
			{
				// Virtual fields are included here, and Created is not checked, unlike
				// GetStdAutoIdFlds.
				if (oFld.StdType == CESEnum_StdType.stdAutoId)
				{
					oRes.Add(oFld.Id);
				}
			}
			return oRes;
		}
	}

	/// <summary>
	/// 类属性：获取管理员类型的字段（用于批量应用中的临时数据表）
	/// </summary>
	internal List<int> RtfIds_SysVar
	{
		get
		{
			List<int> oRes = new List<int>();
			foreach (ESRtField oFld in Fields)
			{
				// Collects the ids of fields whose StdType is stdSysvar, in Fields order.
				if (oFld.StdType == CESEnum_StdType.stdSysvar)
				{
					oRes.Add(oFld.Id);
				}
			}
			return oRes;
		}
	}

	/// <summary>
	/// 设置组字段集合
	/// </summary>
	/// <returns></returns>
	internal void GetGrpFlds_()
	{
		// Rebuilds GrpFields from scratch. The SortedList is keyed by GrpNo, so GrpFields ends up
		// in ascending GrpNo order: GrpNo 2 on A and 1 on B give B, A. Any non-zero GrpNo counts,
		// so a negative one sorts first. Two fields with the same GrpNo make SortedList.Add throw
		// ArgumentException.
		GrpFields.Clear();
		SortedList<int, ESRtField> oSortFlds = new SortedList<int, ESRtField>();
		foreach (ESRtField oFld in Fields)
		{
			if (oFld.GrpNo != 0)
			{
				oSortFlds.Add(oFld.GrpNo, oFld);
			}
		}
		if (oSortFlds.Count > 0)
		{
			ESRtField oField;
			for (int i = 0; i < oSortFlds.Count; i++)
			{
				oField = oSortFlds.Values[i];
				GrpFields.Add(oField.Name, oField, oField.Id);
			}
		}
	}

	/// <summary>
	/// 检查表的主键是否已改变
	/// </summary>
	/// <param name="pkflds">表的新主键组合字段</param>
	/// <returns></returns>	
	public bool PkChanged(ref string pkflds)
	{
		// A table not yet created cannot have a changed key; pkflds is left as passed.
		if (!Created)
		{
			return false;
		}

		string sPkflds = "";
		bool bPkChanged = false;
		foreach (ESRtField oField in Fields)
		{
			// Only fields that are a key now or were a key before (IsPk_0) are checked. A field
			// counts as a change unless it is a key in both states with the same InnerType. For
			// example, an old key A and a new key A,B flags B, and pkflds becomes "A,B". Fields no
			// longer in Fields are not visited.
			if (oField.IsPk || oField.BaseFld_.IsPk_0)
			{
				if (oField.IsPk)
				{
					Pubfunc.f_appItemToList(oField.Name, ref sPkflds, ",", false);
				}

				if (!(oField.IsPk && oField.BaseFld_.IsPk_0 && oField.InnerType == oField.BaseFld_.InnerType_0))
				{
					bPkChanged = true;
				}
			}
		}
		// pkflds is written only when a change is found, so callers keep their own value
		// otherwise.
		if (bPkChanged)
		{
			pkflds = sPkflds;
		}
		return bPkChanged;
	}

	/// <summary>
	/// 类属性：获取逗号分隔的报表表的主键字段名列表字符串
	/// </summary>
	public string PkFlds
	{
		get
		{
			string sPkflds = "";
			// Same key test as HasPk, but it joins every key field's Name with "," in Fields
			// order; it gives "" when there are none.
			foreach (ESRtField oField in Fields)
			{
				if (oField.IsPk)
				{
					Pubfunc.f_appItemToList(oField.Name, ref sPkflds, ",", false);
				}
			}
			return sPkflds;
		}
	}

	/// <summary>
	/// 按照指定的字段编号集合，返回图片类型的字段编号逗号分隔字符串(如果rtfIds为空则返回"")
	/// </summary>
	/// <param name="rtfIds">指定的字段编号集合，逗号分隔</param>
	public string PicFlds(string rtfIds)
	{
		// An empty or null id list returns "" before any field is scanned.
		if (string.IsNullOrEmpty(rtfIds))
		{
			return "";
		}

		string sPicFlds = "";
		foreach (ESRtField oField in Fields)
		{
			// The result is the intersection of picture-type fields and rtfIds, in Fields order:
			// rtfIds "5,9", with 9 a picture and 5 not, gives "9".
			if (oField.BaseType == CESEnum_BaseType.esBaseTypePic)
			{
				if (Pubfunc.f_itemExists(oField.Id.ToString(), rtfIds, ","))
				{
					Pubfunc.f_appItemToList(oField.Id.ToString(), ref sPicFlds, ",", false);
				}
			}
		}
		return sPicFlds;
	}

	#endregion

	#region 方法

	/// <summary>
	/// 获取排序部分的语句
	/// </summary>
	/// <param name="tableName">表名</param>
	/// <param name="selectPart">select列部分SQL语句，函数会更新该值</param>
	/// <param name="addedColsNum">添加的列数</param>
	/// <returns></returns>
	internal string GetOrderBy(string tableName, ref string selectPart, ref int addedColsNum)
	{
		// ORDER BY is assembled in numbered slots. Slots 1..max OrdNo are for fields, extended by
		// one slot per SysFldOrd entry. Each entry reads as position:direction:name, where the
		// position is 1-based, direction 1 means asc and anything else desc, and the name goes
		// through AddSquareBrackets.
		string sOrderBy = "";
		//排序
		int nLen = GetOrderNum_();//没有报表字段排序时应为0

		if (!String.IsNullOrEmpty(SysFldOrd))//系统字段排序
		{
			nLen += SysFldOrd.Split(',').Length;
		}

		// Example: fields with OrdNo 1 and 3 plus SysFldOrd "2:0:X" give nLen 4. Slots 1 and 3 get
		// the fields, slot 2 gets X desc, and slot 4 stays null and is skipped in the join.
		string[] sOrder = new string[nLen];

		// Each step i asks GetOrderBy_ to fill slot i-1 from the field whose OrdNo is i, so a gap
		// in OrdNo leaves an empty slot.
		for (int i = 1; i <= nLen; i++)
		{
			GetOrderBy_(tableName, ref sOrder, i, ref selectPart, ref addedColsNum);
		}

		if (!String.IsNullOrEmpty(SysFldOrd))//系统字段排序
		{
			// This runs after the field pass, so a system entry aimed at a slot a field already
			// holds replaces it. A position above nLen, or a non-numeric one, throws.
			foreach (string item in SysFldOrd.Split(','))
			{
				string[] s = item.Split(':');
				sOrder[Int32.Parse(s[0]) - 1] = SqlHelper.AddSquareBrackets(s[2], DBMSType2) + (Int32.Parse(s[1]) == 1 ? " asc" : " desc");
			}
		}

		// Only non-empty slots are joined with ",", in slot order; if no field and no system entry
		// sorts, the result is "".
		for (int i = 0; i < nLen; i++)
		{
			if (!String.IsNullOrEmpty(sOrder[i]))
			{
				Pubfunc.f_appItemToList(sOrder[i], ref sOrderBy, ",", false);
			}
		}

		return sOrderBy;
	}

	/// <summary>
	/// Returns the highest positive OrdNo, or 0 when no field sorts. Gaps count: OrdNo 1 and 5 give
	/// 5 slots.
	/// </summary>
	private int GetOrderNum_()
	{
		int nNum = 0;
		foreach (ESRtField oFld in Fields)
		{
			if (oFld.OrdNo > 0 && oFld.OrdNo > nNum)
			{
				nNum = oFld.OrdNo;
			}
		}
		return nNum;
	}

	private void GetOrderBy_(string tableName, ref string[] sOrderBy, int step, ref string selectPart, ref int addedColsNum)
	{
		string sFld, sRealName, sName;
		string sFdsName;
		// A non-empty tableName becomes a "name." prefix on the column reference added to
		// selectPart.
		if (tableName != "")
		{
			sFdsName = tableName + ".";
		}
		else
		{
			sFdsName = "";
		}

		// Only the first field whose OrdNo equals step is used; the early return ignores any other
		// field with the same number.
		foreach (ESRtField oField in Fields)
		{
			if (oField.OrdNo == step)
			{
				sRealName = oField.RealName;
				SqlHelper.AddSquareBrackets(sRealName, DBMSType2);
				sFld = sFdsName + sRealName;
				if (oField.Alias != "")//排序优先用别名
				{
					sName = oField.Alias;
				}
				else
				{
					sName = oField.Name;
				}
				SqlHelper.AddSquareBrackets(sName, DBMSType2);


				sFld = sRealName;
				// The column is added to selectPart only when " as <name>" is not already in it.
				// Each addition increments addedColsNum, so the caller learns how many extra
				// columns were appended.
				if (!selectPart.Contains(" as " + sFld))
				{
					selectPart += "," + sFdsName + sRealName + " as " + sFld;
					addedColsNum = addedColsNum + 1;
				}
				// Any OrdType other than eOrderByDesc sorts ascending.
				sFld = sFld + (oField.OrdType == CESEnum_OrdType.eOrderByDesc ? " Desc" : " Asc");
				sOrderBy[step - 1] = sFld;
				return;
			}
		}
		return;
	}

	/// <summary>
	/// 保存报表表后更新记录
	/// </summary>
	internal override void AfterSave_()
	{
		// Marks the row as stored and copies the current Id, Name and DtId into their _0
		// snapshots, so the next save compares against this state; each field then updates its own
		// saved state.
		ExistsInDB = true;
		Id_0 = Id;
		Name_0 = Name;
		DtId_0 = DtId;

		foreach (ESRtField fld in Fields)
		{
			fld.AfterSave_();
		}
	}

	/// <summary>
	/// 获取需要删除的字段Ids
	/// </summary>
	internal string FldIdsTobeDeleted_()
	{
		string lists = "";
		// Lists ids from the earlier field snapshot that the current list no longer holds: an
		// original 1,2,3 and a current 1,3 give "2". It gives "" when nothing was removed.
		foreach (ESRtField fld in m_oFlds_0)
		{
			if (!m_oFlds.ContainsId(fld.Id))
			{
				if (!string.IsNullOrEmpty(lists))
				{
					lists += ",";
				}

				lists += fld.Id.ToString();
			}
		}

		return lists;
	}

	/// <summary>
	/// 返回要select的数据列
	/// </summary>
	/// <param name="tableAliasName">表的别名</param>
	/// <param name="sortName">创建视图时指定的排序字段</param>
	/// <param name="tabOrd">创建视图时指定的排序字段如为Alias，tabOrd设置为true</param>
	/// <param name="allAlias">所有显示列的字符串，逗号分隔，函数会追加本表显示列的名称</param>
	/// <param name="dbms">数据库类型</param>
	/// <returns></returns>
	internal string SelectFlds_(string tableAliasName, ref string sortName, ref bool tabOrd, ref string allAlias, DBMSTypes dbms)
	{
		string sFdsName = "";
		// A non-empty table alias is prefixed as "alias." to every column reference.
		if (!String.IsNullOrEmpty(tableAliasName))
		{
			sFdsName = tableAliasName + ".";
		}

		string sField = "";
		string sFields = "";
		string sName = "";
		foreach (ESRtField oFld in Fields)
		{
			sName = String.IsNullOrEmpty(oFld.Alias) ? oFld.Name : oFld.Alias;
			// A field is hidden either through its own Hidden flag or by having its id in the
			// comma list HiddenFlds. A hidden column is left out of both the returned list and
			// allAlias. If it is the requested sort column, sortName is cleared so the caller
			// sorts on nothing.
			if (oFld.Hidden || Pubfunc.f_itemExists(oFld.Id.ToString(), HiddenFlds, ",")) //为了报表定义中header的一致性，已隐藏字段也找出来查询，但不返回到客户端
			{
				if (sortName == sName)
				{
					sortName = "";
				}
			}
			else
			{
				// A visible match only ever sets tabOrd to true; it is never reset to false here.
				if (sortName == sName)
				{
					tabOrd = true;
				}

				sField = sFdsName + SqlHelper.AddSquareBrackets(oFld.RealName, dbms);
				//如果重命名一定要把重命名的语句在where语句中换成重命名后的名字
				if (oFld.RealName != sName)
				{
					sField += " as " + SqlHelper.AddSquareBrackets(sName, dbms);
				}
				Pubfunc.f_appItemToList(sField, ref sFields, ",", false);

				// allAlias gains the display name of every visible column, in Fields order,
				// appended to whatever the caller already had.
				Pubfunc.f_appItemToList(sName, ref allAlias, ",", false);
			}
		}

		return sFields;
	}

	internal CESType_DataFilterCond _DataFilterStr2Object(string filter)
	{
		CESType_DataFilterCond DataFilter;
		DataFilter = new CESType_DataFilterCond();

		// A null or empty filter yields a condition object with an empty CondList.
		if (string.IsNullOrEmpty(filter))
		{
			return DataFilter;
		}

		XmlDocument objXmlDataFilter;
		XmlElement objDataFilterEle;
		int nFldId=0;
		CESType_DataFilterCondItem objItem;
		ESRtField fld;
		
		objXmlDataFilter = new XmlDocument();
		// Malformed XML makes LoadXml throw an XmlException, which is not caught here.
		objXmlDataFilter.LoadXml(filter);
		objDataFilterEle = objXmlDataFilter.DocumentElement;

		objItem=null;
		nFldId = 0;
		fld = null;
		// The loop casts every child node to XmlElement, so a text or comment child under the root
		// throws InvalidCastException.
		foreach (XmlElement xEle in objDataFilterEle.ChildNodes)
		{
			nFldId = Pubfunc.getNodeAttr(xEle, "rtfId", 0);

			objItem = new CESType_DataFilterCondItem();
			// A child whose rtfId is missing (read as 0) or not in Fields is skipped silently, so
			// the condition list can be shorter than the XML.
			if (Fields.ContainsId(nFldId))
			{
				fld = Fields.ItemById(nFldId);
				objItem.FName = fld.RealName;
				objItem.BaseType = fld.BaseType;
				// The attribute names shift: op1 feeds op (default "="), v1 feeds v and v2 feeds
				// v1. A missing per-item logic attribute falls back to the root element's op
				// attribute.
				objItem.op = Pubfunc.getNodeAttr(xEle, "op1", "=");
				objItem.v = Pubfunc.getNodeAttr(xEle, "v1", "");
				objItem.v1 = Pubfunc.getNodeAttr(xEle, "v2", "");
				// itemData is cast straight to the enum, so a number with no matching member is
				// kept as it is.
				objItem.DateValueType = (CesEnum_FilterDateType)Pubfunc.getNodeAttr(xEle, "itemData", 0);
				objItem.LeftBracket = Pubfunc.getNodeAttr(xEle, "leftBracket", "");
				objItem.RightBracket = Pubfunc.getNodeAttr(xEle, "rightBracket", "");
				objItem.Logic = Pubfunc.getNodeAttr(xEle, "logic", objDataFilterEle.GetAttribute("op"));
				DataFilter.CondList.Add(objItem);
			}
		}
		return DataFilter;
	}

	/// <summary>
	/// 【已弃用】
	/// 从表定义生成数据表对应的BOTable对象
	/// 创建交叉表最后数据对应的临时表的定义(版号4.5新增)
	/// </summary>
	/// <param name="headMark">表头标记,对应ESDataHead的HeadMark</param>
	/// <returns></returns>
	internal BOTable LocalTableDef_(int headMark)
	{
		// Only cross tables split by head mark; every other style gets the single-table
		// definition.
		if (Style != CESEnum_TabStyle.cross)
		{
			return LocalTableDef_();
		}

		// The name is "T" plus Id plus "_" plus headMark: Id 12 with headMark 1 gives "T12_1" with
		// type "R". A headMark outside 0 to 2 leaves the type text empty.
		string sTableName = "T" + Id.ToString();
		string adsType = "";
		sTableName += "_" + headMark.ToString();
		switch (headMark)
		{
			case 0:
				adsType = "D";
				break;
			case 1:
				adsType = "R";
				break;
			case 2:
				adsType = "C";
				break;
		}

		BOTable oTable = new BOTable();
		oTable.SetTableName(sTableName, "", "", adsType, "");
		bool isVarying;
		foreach (ESRtField oFld in Fields)
		{
			// Only fields whose HeadMark equals the requested mark become F<Id> columns.
			if (oFld.HeadMark == headMark)
			{
				// Every base type except number and date is marked as varying.
				isVarying = (oFld.BaseType != CESEnum_BaseType.esBaseTypeNum) && (oFld.BaseType != CESEnum_BaseType.esBaseTypeDate);
				oTable.AddField("F" + oFld.Id.ToString(), DBHelper.BaseType2DataType(oFld.BaseType, oFld.L, oFld.D), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, isVarying, true);
			}
		}
		// kk, rn and mark are added to every part; rn0 or cn follows depending on headMark.
		oTable.AddField("kk", ESDataTypes.esDataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		oTable.AddField("rn", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		oTable.AddField("mark", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);

		// Non-zero marks get rn0; mark 0 gets cn instead.
		if (headMark != 0)
		{
			oTable.AddField("rn0", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		}
		else
		{
			oTable.AddField("cn", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		}
		return oTable;
	}

	/// <summary>
	/// 【20211111废弃】
	/// 从表定义生成数据表对应的BOTable对象
	/// </summary>
	/// <returns></returns>
	internal BOTable LocalTableDef_()
	{
		// Every field becomes an F<Id> column in a table named "T" plus Id, followed by kk, rn and
		// cn.
		string sTableName = "T" + Id.ToString();
		BOTable oTable = new BOTable();
		oTable.SetTableName(sTableName, "", "", "", "");
		bool isVarying;
		foreach (ESRtField oFld in Fields)
		{
			isVarying = (oFld.BaseType != CESEnum_BaseType.esBaseTypeNum) && (oFld.BaseType != CESEnum_BaseType.esBaseTypeDate);
			oTable.AddField("F" + oFld.Id.ToString(), DBHelper.BaseType2DataType(oFld.BaseType, oFld.L, oFld.D), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, isVarying, true);
		}
		oTable.AddField("kk", ESDataTypes.esDataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		oTable.AddField("rn", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		oTable.AddField("cn", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		
		// mark is added only for non-cross styles, the opposite of the head-mark overload, which
		// always adds it.
		if (Style != CESEnum_TabStyle.cross)
		{
			oTable.AddField("mark", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		}

		return oTable;
	}


	/// <summary>
	/// 从表定义生成大批量查询时创建在数据库中的交叉表类型的数据对应的BOTable对象
	/// </summary>
	/// <param name="headMark">表头标记,对应ESDataHead的HeadMark</param>
	/// <param name="prefixName">临时表前缀：#</param>
	/// <returns></returns>
	internal BOTable BigCrossTableDefInDB_(int headMark, string prefixName)
	{
		// The name joins prefix, "_T", Id and headMark: "#", 12 and 2 give "#_T12_2" with type
		// "C".
		string sTableName = prefixName + "_T" + Id.ToString();
		string adsType = "";

		sTableName += "_" + headMark.ToString();

		switch (headMark)
		{
			case 0:
				adsType = "D";
				break;
			case 1:
				adsType = "R";
				break;
			case 2:
				adsType = "C";
				break;
		}

		BOTable oTable = new BOTable();
		oTable.SetTableName(sTableName, "", "", adsType, "");

		foreach (ESRtField oFld in Fields)
		{
			if (oFld.HeadMark == headMark)
			{
				// Unlike the local builders, this passes each field's L, D and InnerType into
				// AddField and always marks the column as varying.
				oTable.AddField("F" + oFld.Id.ToString(), DBHelper.BaseType2DataType(oFld.BaseType, oFld.L, oFld.D), "", "", oFld.L, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", oFld.D, oFld.InnerType, "", false, false, true, true);
			}
		}

		oTable.AddField("kk", ESDataTypes.esDataTypeString, "", "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		oTable.AddField("rn", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);

		// Only head mark 0 gets cn; no mark column is added in any case.
		if (headMark == 0)
		{
			oTable.AddField("cn", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		}

		return oTable;

	}

	/// <summary>
	/// 从表定义生成大批量查询时创建在数据库中的明细/统计类型的数据对应的BOTable对象
	/// </summary>
	/// <param name="prefixName">临时表前缀：#</param>
	/// <returns></returns>
	internal BOTable BigDetailTableDefInDB_(string prefixName)
	{
		// Every field is included regardless of HeadMark, followed only by kk and rn; prefix "#"
		// and Id 12 name it "#_T12".
		string sTableName = prefixName + "_T" + Id.ToString();

		BOTable oTable = new BOTable();
		oTable.SetTableName(sTableName, "", "", "", "");

		foreach (ESRtField oFld in Fields)
		{
			oTable.AddField("F" + oFld.Id.ToString(), DBHelper.BaseType2DataType(oFld.BaseType, oFld.L, oFld.D), "", "", oFld.L, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", oFld.D, oFld.InnerType, "", false, false, true, true);
		}

		oTable.AddField("kk", ESDataTypes.esDataTypeString, "", "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		oTable.AddField("rn", ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		return oTable;

	}
	
	/// <summary>
	/// 从表定义生成数据表对应的BOTable对象(实例化BOTable,将报表表对应数据表对应到BOTable上)
	/// </summary>
	/// <param name="dbms">数据库类型，用于给fld加[]符号</param>
	/// <param name="tail">尾加名，原公开表名基础上增加的字段名后缀</param>
	internal BOTable AppTableDef_(DBMSTypes dbms, string tail = "", bool clearFldSquareBrackets = false)
	{
		BOTable objTable = new BOTable();
		// With no tail the table is named from RefName; otherwise it is Name plus tail, so Name
		// Orders with tail _tmp gives Orders_tmp. In both cases the name passes through
		// AddSquareBrackets for dbms.
		objTable.SetTableName(SqlHelper.AddSquareBrackets(string.IsNullOrEmpty(tail) ? RefName : Name + tail, dbms));
		ESDataTypes oType = ESDataTypes.esDataTypeString;
		bool bIsPk = false;
		bool bIsIdentity = false;
		bool isVarying = false;

		foreach (ESRtField oFld in Fields)
		{
			// Virtual fields produce no column here.
			if (!oFld.IsVirtual)
			{
				oType = DBHelper.BaseType2DataType(oFld.BaseType, oFld.L, oFld.D);
				bIsPk = oFld.IsPk;
				bIsIdentity = oFld.IsIdentity;

				// With a tail, every column loses its key and identity flags, and identity columns
				// are typed Int, so the tail table gets no key or identity constraint from this
				// definition.
				if (tail != "")
				{
					if (oFld.IsIdentity)
					{
						oType = ESDataTypes.esDataTypeInt;
					}
					bIsPk = false;
					bIsIdentity = false;
				}

				isVarying = (oFld.BaseType != CESEnum_BaseType.esBaseTypeNum) && (oFld.BaseType != CESEnum_BaseType.esBaseTypeDate);
				string sName = oFld.RealName;
				// When requested, brackets are stripped from RealName before the column is added.
				if (clearFldSquareBrackets)
				{
					sName = SqlHelper.RemoveBrackets(sName, dbms);
				}
				objTable.AddField(sName, oType, "", "", oFld.L, bIsPk, CESEnum_SysId.none, false, "", "", 0, false, true, "", oFld.D, oFld.InnerType, "", false, bIsIdentity, isVarying, true);
			}
		}

		//加上系统字段
		objTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRcId), ESDataTypes.esDataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		// Seven system columns always follow the data columns in this fixed order: the first four
		// are strings, and sysRn, sysCn and sysChanged are ints.
		objTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRc1), ESDataTypes.esDataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		objTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysWiId), ESDataTypes.esDataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		objTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRtId), ESDataTypes.esDataTypeString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		objTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRn), ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		objTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysCn), ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		objTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysChanged), ESDataTypes.esDataTypeInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
		// The DBMS type on the result comes from the base table; the dbms argument only affects
		// bracketing.
		objTable.FdsDbmsType = this.InnerTable.FdsDbmsType;
		return objTable;
	}

	/// <summary>
	/// 返回报表表列名称嵌在一起的字符串(各部分用逗号分隔)
	/// </summary>
	/// <param name="excludeIdentity">是否排除识别列</param>
	/// <returns></returns>
	internal string FldRealNames_(bool excludeIdentity = true)
	{
		string sNames = "";
		foreach (ESRtField oFld in Fields)
		{
			// Identity columns are left out by default; passing false lists every field's
			// RealName, virtual fields included, joined with ",".
			if (!excludeIdentity || !oFld.IsIdentity)
			{
				Pubfunc.f_appItemToList(oFld.RealName, ref sNames, ",", false);
			}
		}
		return sNames;
	}

	/// <summary>
	/// 获取所有依赖字段的字段名（主要用于应用安全中心批量应用中）
	/// </summary>
	internal void SetMergeDependFldNames_()
	{
		ESRtField oFld = null;
		foreach (ESRtField f in Fields)
		{
			// A non-zero MergeDependFld is looked up by id within this table's own fields. When it
			// is found, its Name is stored on the dependent field; otherwise MergeDependFldName is
			// left as it was.
			if (f.MergeDependFld != 0)
			{
				oFld = Fields.ItemById(f.MergeDependFld);
				if (oFld != null)
				{
					f.MergeDependFldName = oFld.Name;
				}
			}
		}
	}

	#endregion

	#region 输出
	/// <summary>
	/// 导出到xml
	/// </summary>
	/// <param name="xml"></param>
	/// <returns></returns>
	public bool ToXml(ref string xml)
	{
		try
		{
			// The root element is created from doc but never appended to it; OuterXml of the
			// detached element is still the full output.
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			System.Xml.XmlElement root_ele = doc.CreateElement("Table");
			root_ele.SetAttribute("Name", Name);
			root_ele.SetAttribute("Alias", Alias);
			root_ele.SetAttribute("Num", Num.ToString());
			root_ele.SetAttribute("SheetId", SheetId.ToString());
			root_ele.SetAttribute("Style", ((int)Style).ToString());
			// Several XML names differ from the properties: ExtDownward is written as Extendable,
			// ExtRightward as Extendable1, Hidden as IfHidden and Created as state. Booleans are
			// written as "1" or "0" and enums as their integer values.
			root_ele.SetAttribute("Extendable", ExtDownward ? "1" : "0");
			root_ele.SetAttribute("Extendable1", ExtRightward ? "1" : "0");
			root_ele.SetAttribute("IfHidden", Hidden ? "1" : "0");
			root_ele.SetAttribute("RealName", this.RealName);
			root_ele.SetAttribute("state", Created ? "1" : "0");
			root_ele.SetAttribute("DsName", DsName(false));
			root_ele.SetAttribute("Id", Id.ToString());
			root_ele.SetAttribute("Required", Required ? "1" : "0");
			root_ele.SetAttribute("DtId", DtId.ToString());
			root_ele.SetAttribute("SysFldOrd", SysFldOrd);
			root_ele.SetAttribute("ShowType", ((int)ShowType).ToString());
			root_ele.SetAttribute("StatisticPos", ((int)StatisticPos).ToString());
			root_ele.SetAttribute("StatisticType", ((int)StatisticType).ToString());
			root_ele.SetAttribute("LabelColor", LabelColor.ToString());
			root_ele.SetAttribute("NotSaveEmptyVal", NotSaveEmptyVal ? "1" : "0");

			System.Xml.XmlElement tab_ele = doc.CreateElement("BaseTable");
			root_ele.AppendChild(tab_ele);

			// The BaseTable child carries the base table's flags and its Id, which is the same
			// value as DtId above.
			tab_ele.SetAttribute("IsView", this.InnerTable.IsView ? "1" : "0");
			tab_ele.SetAttribute("BuiltIn", this.InnerTable.BuiltIn ? "1" : "0");
			tab_ele.SetAttribute("IfCanMap", InnerTable.CanMap ? "1" : "0");
			tab_ele.SetAttribute("IfReadOnly", InnerTable.ReadOnly ? "1" : "0");
			tab_ele.SetAttribute("Id", InnerTable.Id.ToString());

			//fields
			root_ele.AppendChild(Fields.ToXml_(doc));

			//附加属性
			if (AttchFields.Count > 0)
			{
				// The AttchFields element appears only when at least one attached field exists;
				// each field is given this table while it serialises itself.
				System.Xml.XmlElement attchflds_ele = doc.CreateElement("AttchFields");
				foreach (ESAttchField fld in AttchFields)
				{
					attchflds_ele.AppendChild(fld.ToXml(doc, this));
				}
				root_ele.AppendChild(attchflds_ele);
			}

			// xml is assigned only on success, so a failure leaves the caller's string unchanged.
			xml = root_ele.OuterXml;

			return true;
		}
		catch (Exception ex)
		{
			// Any exception is recorded through SetErr with its full text and reported as false
			// instead of being thrown.
			SetErr("Error in ESRtTable.ToXml: " + ex.ToString(), CESEnum_ErrType.Customed);
			return false;
		}
	}
	#endregion

	#region 工作簿时间顺序筛选部分代码

	/// <summary>
	/// 获取当前表格中指定顺序的字段Id列表,按照【工作簿上：按时间顺序构建新表格上传工作簿】指定的排序
	/// </summary>
	public List<int> OrdFieldsOnWorkbench()
	{
		//把指定序号放进去
		var dic = new Dictionary<int, int>();
		// The dictionary is keyed by id, so a report field and an attached field with the same id
		// make Add throw ArgumentException.
		foreach (ESRtField fld in this.Fields)
		{
			dic.Add(fld.Id, fld.No);
		}

		//把附加属性的配置的序号也放进去
		foreach (ESAttchField fld in this.AttchFields)
		{
			dic.Add(fld.Id, fld.No);
		}

		//如果没有自定义值或不使用数据字段顺序、直接原始Flds的No 排序后返回
		List<int> orderCol = dic.Keys.OrderBy(k => dic[k]).ToList();
		// The default order is ascending No over both lists. It is returned when no workbench
		// order is stored, or when UseDataFieldOrder is false, meaning a cross table shown
		// ByRowCol.
		if (String.IsNullOrEmpty(this.FldsOrdOnWorkbench) || !UseDataFieldOrder) return orderCol;

		var custom = new List<int>();//自定义值
		// Configured ids come first, in configured order, skipping ids this table lacks; the rest
		// follow in No order. For example, No order [4,7,9] with setting "9,5,4" gives [9,4,7].
		int[] fs = Pubfunc.ToIntArray(this.FldsOrdOnWorkbench, ',');
		foreach (int f in fs)
		{
			if (orderCol.Contains(f)) custom.Add(f);
		}
		custom.AddRange(orderCol.Where(t => !custom.Contains(t)));
		return custom;
	}
	#endregion

	/// <summary>
	/// 获取带自动编号类型的字段集合，用于批量应用中是否使用即时读取自动编号值的功能
	/// </summary>
	/// <returns>返回带自动编号类型的字段集合，若未创建数据表则返回空集合</returns>
	public ESRtFields GetStdAutoIdFlds()
	{
		ESRtFields oFields = new ESRtFields();
		// A table not yet created gets an empty collection rather than null.
		if (!Created)
		{
			return oFields;
		}

		for(int f=0;f<this.Fields.Count;f++)
		{
			// Only non-virtual fields with StdType stdAutoId are collected, in Fields order.
			if(!this.Fields[f].IsVirtual&&this.Fields[f].StdType==CESEnum_StdType.stdAutoId)
			{
				oFields.Add(this.Fields[f]);
			}
		}

		return oFields;
	}
	/// <summary>
	/// 获取是否含有自动编号字段
	/// </summary>
	/// <returns></returns>
	public bool HasStdAutoIdFld()
	{
		bool found = false;
		// Uses the same test as GetStdAutoIdFlds but stops at the first match instead of building
		// a collection.
		if (!this.Created)
		{
			return false;
		}

		for(int f=0;f<this.Fields.Count;f++)
		{
			if (!this.Fields[f].IsVirtual && this.Fields[f].StdType==CESEnum_StdType.stdAutoId)
			{
				found = true;
				break;
			}
		}

		return found;
	}
}
