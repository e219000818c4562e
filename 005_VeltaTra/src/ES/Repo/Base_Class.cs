/*
 * Declares the data holders that describe a standard and the StdBase business object, which turns
 * XML condition nodes into parameterised SQL where-fragments. CESType_StdDt describes a standard's
 * data source and can rename its table inside its filter. CESType_FilterDropdown carries the
 * criteria that ESFillStdRepo.GetAll reads. In StdBase, _condNode2WhereExpr reads one condition
 * node and sends named date periods to _DateValue. For other conditions it wraps the column
 * through _AddIsNull and adds <@COND_n> placeholders to the shared cESParams collection, numbered
 * after its current count. The symbol helpers convert between the codes in SymbolCodes and
 * resource-string descriptions.
 */
using System;
using System.Text;
using CLDBCommon;
using System.Xml;
using ES.Base.DataBase.DataStd;
namespace ES.Repo
{
	/// <summary>
	/// @RefType: CESType_StdDt 标准数据类型
	/// @RefType: CESType_FilterDropdown 标准选择类型
	/// </summary>
	public class CESType_StdDt
	{
		/// <summary>
		/// 0数据集 1表 2视图
		/// </summary>
		public int DsType;//0数据集 1表 2视图
		/// <summary>
		/// DtId, UseIsNull and IsDistinct carry no logic in this class; ReplaceName_ only changes
		/// DtName and DtFilter.
		/// </summary>
		public int DtId;
		public bool UseIsNull;
		public bool IsDistinct;
		/// <summary>
		/// 表名或视图名
		/// </summary>
		public string DtName = "";
		/// <summary>
		/// 基本过滤条件
		/// </summary>
		public string DtFilter = "";//基本过滤条件:不要动态处理-该过滤条件在各处引用该标准定义时,均需要进行按当时情况进行过滤
		/// <summary>
		/// 对数据集进行特定过滤
		/// </summary>
		public string DtFilterSpec = "";//对数据集进行特定过滤-使用该过滤条件进行动态处理-它仅在动态编辑该标准定义时才启用
		/// <summary>
		/// 别名
		/// </summary>
		public string Alias = "";


		#region Xml

		/// <summary>
		/// 替换名字
		/// </summary>
		/// <param name="replaceDtName">以:分隔</param>
		/// <param name="replaceFldNames">以:分隔</param>
		internal void ReplaceName_(string replaceDtName = "", string replaceFldNames = "")
		{
			//主表标准替换
			if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames)) return;
			// replaceDtName is "old:new", and DtName changes only on an exact match, e.g. "T1:T2"
			// turns "T1" into "T2" but leaves "T10" alone. A value without a colon makes arr[1]
			// throw IndexOutOfRangeException.
			if (!string.IsNullOrEmpty(replaceDtName))
			{
				var arr = replaceDtName.Split(":");
				if (DtName == arr[0]) DtName = arr[1];
			}
			// The filter expression is rewritten with both replacement strings, even when only
			// field names were given; DtFilterSpec is left unchanged.
			if (!string.IsNullOrEmpty(DtFilter))
			{
				DtFilter = RulePubFunc.ReplaceNameInExpr(DtFilter, replaceDtName, replaceFldNames);
			}
		}

		#endregion
	}

	/// <summary>
	/// Criteria read by ESFillStdRepo.GetAll: Id and StdTypes are comma lists, stdType stdAll means
	/// no type filter, and DesignerId 0 means no designer restriction. GetAll does not read Ids,
	/// FromDbOnly, NotMultiFlds, ClassId or Names.
	/// </summary>
	public class CESType_FilterDropdown
	{
		public string Id = "";
		public string Name = "";
		/// <summary>
		/// 多个id,分隔
		/// </summary>
		public string Ids = "";
		public CESEnum_StdType stdType;
		public string StdTypes = "";
		public int DesignerId;
		public bool FromDbOnly;
		public bool NotMultiFlds;
		public bool StdTypeIsExcludeFilter;
		public int ClassId;
		public string Names = "";
	}

	/// <summary>
	/// 标准类 
	/// </summary>
	public class StdBase : BOItem
	{
		/// <summary>
		/// 控制字符对应的资源号
		/// </summary>
		private static readonly int[] SymbolResIds = { 70100, 70101, 70102, 70103, 70104, 70105 };

		/// <summary>
		/// 控制字符编码
		/// </summary>
		private static readonly byte[] SymbolCodes = { 9, 10, 13, 28, 29, 30 };

		/// <summary>
		/// 标准Id
		/// </summary>
		public int Id { get; internal set; }

		/// <summary>
		/// 原标准Id
		/// </summary>
		public int Id_0 { get; internal set; }

		/// <summary>
		/// 标准名
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// 原标准名
		/// </summary>
		public string Name_0 { get; internal set; }

		/// <summary>
		/// 标准类型
		/// </summary>
		public CESEnum_StdType StdType { get; set; }

		/// <summary>
		/// 分类ID
		/// </summary>
		public int ClassId { get; set; }

		/// <summary>
		/// 分类路径
		/// </summary>
		public string Path { get; internal set; }

		/// <summary>
		/// 全路径
		/// </summary>
		public string ClassFullName { get; set; }

		/// <summary>
		/// 内建标准 
		/// </summary>
		public bool BuiltIn { get; internal set; }

		/// <summary>
		/// 内建标准Id
		/// </summary>
		public int BuiltInId { get; internal set; }

		/// <summary>
		/// 其他人能编辑
		/// </summary>
		public bool OtherCanDesign { get; set; }

		/// <summary>
		/// 主表
		/// </summary>
		public string DtName { get; set; }

		/// <summary>
		/// 引用数量
		/// </summary>
		public int RefByFldNum { get; internal set; }

		/// <summary>
		/// After a save, marks the object as stored and makes the current Id and Name the new
		/// originals.
		/// </summary>
		internal override void AfterSave_()
		{
			ExistsInDB = true;
			Id_0 = Id;
			Name_0 = Name;
		}

		#region 其他方法
		/// <summary>
		/// 将条件子节点部分构造成NxLdbTableColumn字段集合,
		/// 并返回该部分的Sql条件文本
		/// </summary>
		/// <param name="condNode"></param>
		/// <param name="arrW"></param>
		/// <param name="lineOp"></param>
		/// <returns></returns>
		internal string _condNode2WhereExpr(XmlElement condNode, ref CLDBCommon.cESParams arrW, string lineOp, DateTime currentDate,
			CLDBCommon.DBMSTypes dbms)
		{
			string fName = "";
			CESEnum_CompOp op = CESEnum_CompOp.opEqual;
			CESEnum_BaseType iType = CESEnum_BaseType.esBaseTypeNum;
			string op1 = "";
			string v1 = "";
			string v2 = "";
			CesEnum_FilterDateType itemData = CesEnum_FilterDateType.CesUserDefined;
			string col = "";

			// The column becomes table.column, with each part passed through
			// SqlHelper.AddSquareBrackets for the given dbms.
			string rtTName = Pubfunc.getNodeAttr(condNode, "rtTName");
			fName = Pubfunc.getNodeAttr(condNode, "rtfName");
			fName = SqlHelper.AddSquareBrackets(rtTName, dbms) + "." + SqlHelper.AddSquareBrackets(fName, dbms);
			iType = (CESEnum_BaseType)Pubfunc.getNodeAttr(condNode, "type", 0);
			op = (CESEnum_CompOp)Pubfunc.getNodeAttr(condNode, "op", 0);
			op1 = Pubfunc.getNodeAttr(condNode, "op1");
			itemData = (CesEnum_FilterDateType)(Pubfunc.getNodeAttr(condNode, "itemData", 0));
			v1 = Pubfunc.getNodeAttr(condNode, "v1");
			v2 = Pubfunc.getNodeAttr(condNode, "v2");

			// Only a date field with a non-zero itemData goes to _DateValue; a date field with
			// itemData 0 falls through to the ordinary operators and compares against v1 and v2 as
			// given.
			if (iType == CESEnum_BaseType.esBaseTypeDate && (int)itemData != 0)
			{
				//处理日期-非自定义
				_DateValue(fName, op1, itemData, ref arrW, ref col, currentDate);
				return col;
			}
			else
			{
				//处理自定义日期，非日期类型
				int count = arrW.count;
				// Placeholder numbers start after arrW.count, so fragments built one after another
				// against the same arrW get distinct names.
				string p1 = "";
				string p2 = "";
				switch (op)
				{
					// Between adds two placeholders. For example, with arrW.count 4 it builds "(f
					// >= <@COND_5> and f <= <@COND_6>)", bound to v1 and v2 with the field's base
					// type.
					case CESEnum_CompOp.opBetween:
						fName = _AddIsNull(iType, fName, dbms, true);
						count += 2;//需要添加2个参数
						p1 = string.Format("<@COND_{0}>", count - 1);
						p2 = string.Format("<@COND_{0}>", count);
						col = string.Format(" ({0} >= {1} and {2} <= {3})", fName, p1, fName, p2);
						DBHelper.SetCol(ref arrW, p1, v1, DBHelper.BaseType2DataType(iType, 0, 0),false);
						DBHelper.SetCol(ref arrW, p2, v2, DBHelper.BaseType2DataType(iType, 0, 0),false);
						break;
					// For strings, not null also excludes the empty string; other types only test
					// is not null, and no parameter is added.
					case CESEnum_CompOp.opNotNull:
						if (iType == CESEnum_BaseType.esBaseTypeString)
							col = string.Format(" ({0} is not null and {0} <> '')", fName, fName);
						else
							col = string.Format(" {0} is not null", fName);
						break;
					// For strings, null also matches the empty string; other types only test is
					// null, and no parameter is added.
					case CESEnum_CompOp.opNull:
						if (iType == CESEnum_BaseType.esBaseTypeString)
							col = string.Format(" ({0} is null or {0} = '')", fName, fName);
						else
							col = string.Format(" {0} is null", fName);
						break;
					case CESEnum_CompOp.opEqual:
					case CESEnum_CompOp.opNotEqual:
					case CESEnum_CompOp.opGT:
					case CESEnum_CompOp.opGE:
					case CESEnum_CompOp.opLT:
					case CESEnum_CompOp.opLE:
					case CESEnum_CompOp.opLike:
						// The column is wrapped through _AddIsNull so a NULL compares as 0 or ''
						// instead of falling out of the result; the SQL operator text comes from
						// op1, not op.
						fName = _AddIsNull(iType, fName, dbms, true);
						count++;
						p1 = "<@COND_" + count + ">";
							// A value of fewer than two characters is not treated as quoted. A value in double quotes is
							// treated as a single literal, and for like it is wrapped in % unless
							// either end already has one.
							if (v1.Length > 1 && v1.Substring(0, 1) == "\"" && v1.Substring(v1.Length - 1) == "\"")
							{
								v1 = v1.Substring(1, v1.Length - 2);//去除"
								if (op == CESEnum_CompOp.opLike && !v1.StartsWith('%') && !v1.EndsWith('%')) 
								{
									v1 = "%" + v1 + "%";
								}
								// For example, v1 "abc" in double quotes with like gives "(f like
								// <@COND_n>)" bound to %abc%; the break skips the splitting below.
								col = string.Format(" ({0} {1} {2})", fName, op1, p1);
								DBHelper.SetCol(ref arrW, p1, v1,DBHelper.ConvertExpType2DataType(iType),false,op1,false);
								break;
							}
				
						//可以查找多个值，但数字1的查询会连带"10"，因此会查到100上去
						string[] arr2;
						// Otherwise v1 is split on the multi-select separator, or else on single
						// spaces, and each piece gets its own comparison joined by lineOp. For
						// example, with arrW.count 4 and lineOp "or", v1 "a b" gives (f =
						// <@COND_5>) or (f = <@COND_6>). Consecutive spaces produce empty pieces
						// that are still compared.
						if (v1.IndexOf("|*1+|-0|") >= 0)
						{
							//存在多选情况
							arr2 = v1.Split("|*1+|-0|");
						}
						else
						{
							arr2 = v1.Split(' ');
						}

						string colValue = "";
						col += "(";
						for (int i = 0; i < arr2.Length; i++)  
						{
							colValue = arr2[i];
							p1 = "<@COND_" + (count + i) + ">";
							if (i > 0)
							{
								col += lineOp;
							}
							col += $" ({fName} {op1} {p1}) ";
							DBHelper.SetCol(ref arrW, p1, colValue, DBHelper.ConvertExpType2DataType(iType), false, op1, false);
						}
						col += ")";
						break;
				}
				// An operator not listed in the switch returns an empty string.
				return col;
			}
		}
		/// <summary>
		/// 将日期字段类型，与操作符，数据类型组合成自身+操作符+自定义符<# #>
		/// </summary>
		/// <param name="fName"></param>
		/// <param name="op"></param>
		/// <param name="dateType"></param>
		/// <param name="arrW"></param>
		/// <param name="col"></param>
		/// <param name="currentDate"></param>
		private void _DateValue(string fName, string op, CesEnum_FilterDateType dateType, ref CLDBCommon.cESParams arrW, ref string col, DateTime currentDate)
		{
			// Turns a named period into a half-open range [date1, date2) around currentDate, then
			// expresses op as comparisons against those bounds. The time of day in currentDate
			// carries into the today, yesterday and week bounds, while month, quarter and year
			// bounds start at midnight.
			var datetime_ = currentDate;
			DateTime date1 = datetime_, date2 = datetime_;
			// A dateType not listed leaves both bounds at currentDate.
			switch (dateType)
			{
				case CesEnum_FilterDateType.CesToday:
					date1 = datetime_;
					date2 = date1.AddDays(1);
					break;
				case CesEnum_FilterDateType.CesYesterday:
					date2 = datetime_;
					date1 = date2.AddDays(-1);
					break;
				case CesEnum_FilterDateType.CesWeek:
					// The week starts on Monday, since (DayOfWeek + 6) % 7 is the number of days
					// since Monday, e.g. Sunday (0) gives 6 and Wednesday (3) gives 2.
					date1 = datetime_.AddDays(-(((int)datetime_.DayOfWeek + 6) % 7));
					date2 = date1.AddDays(7);
					break;
				case CesEnum_FilterDateType.CesMonth:
					date1 = new DateTime(datetime_.Year, datetime_.Month, 1);
					date2 = date1.AddMonths(1);
					break;
				case CesEnum_FilterDateType.CesQuarter:
					// The quarter index is 0 to 3, e.g. August (8) gives 2, so the range runs from
					// 1 July up to 1 October.
					var quarter = (datetime_.Month - 1) / 3;
					date1 = new DateTime(datetime_.Year, quarter * 3 + 1, 1);
					date2 = date1.AddMonths(3);
					break;
				case CesEnum_FilterDateType.CesYear:
					date1 = new DateTime(datetime_.Year, 1, 1);
					date2 = new DateTime(datetime_.Year + 1, 1, 1);
					break;
			}

            // Placeholders are numbered after arrW.count, as in _condNode2WhereExpr.
            var count = arrW.count;
            string fv1;
            string fv2;
            switch (op)
			{
				// = means inside the period, e.g. CesMonth in March gives f >= 1 March and f < 1
				// April.
				case "=":
					count += 2;
					fv1 = $"<@COND_{count - 1}>";
					fv2 = $"<@COND_{count}>";
					col = $"({fName} >= {fv1} and {fName} < {fv2})";
                    DBHelper.SetCol(ref arrW, fv1, date1, CLDBCommon.ESDataTypes.esDateTime, false, ">=");
                    DBHelper.SetCol(ref arrW, fv2, date2, CLDBCommon.ESDataTypes.esDateTime, false, "<");
					break;
				case ">=":
					count ++;
					fv1 = $"<@COND_{count}>";
					col = $"({fName} >= {fv1})";
					DBHelper.SetCol(ref arrW, fv1, date1, CLDBCommon.ESDataTypes.esDateTime, false, ">=");
					break;
				// > means after the period, so it tests >= the exclusive end date2; <= likewise
				// tests < date2, and < tests before date1.
				case ">":
					count++;
					fv1 = $"<@COND_{count}>";
					col = $"({fName} >= {fv1})";
					DBHelper.SetCol(ref arrW, fv1, date2, CLDBCommon.ESDataTypes.esDateTime, false, ">=");
					break;
				case "<=":
					count++;
					fv1 = $"<@COND_{count}>";
					col = $"({fName} < {fv1})";
					DBHelper.SetCol(ref arrW, fv1, date2, CLDBCommon.ESDataTypes.esDateTime, false, "<");
					break;
				case "<":
					count++;
					fv1 = $"<@COND_{count}>";
					col = $"({fName} < {fv1})";
					DBHelper.SetCol(ref arrW, fv1, date1, CLDBCommon.ESDataTypes.esDateTime, false, "<");
					break;
				// <> is the complement of =: before date1 or from date2 onward. An op not listed
				// leaves col as it was passed.
				case "<>":
					count += 2;
					fv1 = $"<@COND_{count - 1}>";
					fv2 = $"<@COND_{count}>";
					col = $"({fName} < {fv1} or {fName} >= {fv2})";

                    DBHelper.SetCol(ref arrW, fv1, date1, CLDBCommon.ESDataTypes.esDateTime, false, "<");
                    DBHelper.SetCol(ref arrW, fv2, date2, CLDBCommon.ESDataTypes.esDateTime, false, ">=");
					break;
			}
		}
		/// <summary>
		/// 添加Isnull避免查询时空对象被忽略
		/// </summary>
		/// <param name="iType"></param>
		/// <param name="txt"></param>
		/// <returns></returns>
		private string _AddIsNull(CESEnum_BaseType iType, string txt, CLDBCommon.DBMSTypes dbmstype, bool useIsNull = true)
		{
			// With useIsNull false the text is returned unchanged. Numbers are wrapped with the
			// dbms null function and 0, string and NText columns with '', and other types are left
			// as they are.
			if (!useIsNull) return txt;
			// The last five characters are compared case-insensitively, so a txt shorter than five
			// characters makes Substring throw; an rcid column of string type is not wrapped.
			var isRecId = (txt.Substring(txt.Length - 5).ToLower() == ".rcid");
			
			var tmptxt = txt;
			switch (iType)
			{
				case CESEnum_BaseType.esBaseTypeNum:
					tmptxt = SqlHelper.IsNullFunc(dbmstype) + $"({txt},0)";
					break;
				case CESEnum_BaseType.esBaseTypeString:
				case CESEnum_BaseType.esBaseTypeNText:
					if (!isRecId) tmptxt = SqlHelper.IsNullFunc(dbmstype) + $"({txt},'')";
					break;
			}
			return tmptxt;
		}

		/// <summary>
		/// 将分隔符中的控制字符转换为描述文本
		/// </summary>
		/// <param name="symbolChars"></param>
		/// <returns></returns>
		public string MakeSymbolCharsDesc(string symbolChars)
		{
			// Each character is ASCII-encoded; a single byte found in SymbolCodes is replaced by
			// the resource string at the same position in SymbolResIds, and any other character is
			// kept. The two arrays must stay the same length and order.
			if (string.IsNullOrEmpty(symbolChars)) return "";
			string desc = "";
			foreach (char ch in symbolChars)
			{
				string s = ch.ToString();
				byte[] bytes = Encoding.ASCII.GetBytes(s);
				int idx = bytes.Length == 1 ? Array.IndexOf(SymbolCodes, bytes[0]) : -1;
				if (idx >= 0)
					desc += ResourceExternal.LoadResString(SymbolResIds[idx], "");
				else
					desc += s;
			}
			return desc;
		}

		/// <summary>
		/// 将描述文本还原为控制字符
		/// </summary>
		/// <param name="desc"></param>
		/// <returns></returns>
		public string MakeSymbolCharsSpec(string desc)
		{
			if (string.IsNullOrEmpty(desc)) return "";
			// Reverses MakeSymbolCharsDesc by replacing every occurrence of each description, so
			// the same text written as ordinary characters is converted too.
			foreach (int resId in SymbolResIds)
			{
				ReplaceSymbol(ref desc, ResourceExternal.LoadResString(resId, ""));
			}
			return desc;
		}

		/// <summary>
		/// 将描述文本替换为对应的控制字符
		/// </summary>
		/// <param name="s"></param>
		/// <param name="replace"></param>
		private void ReplaceSymbol(ref string s, string replace)
		{
			// Finds the position of this description and replaces all its occurrences with the
			// matching code; only the first matching position is used.
			for (int i = 0; i < SymbolResIds.Length; i++)
			{
				if (replace == ResourceExternal.LoadResString(SymbolResIds[i], ""))
				{
					s = s.Replace(replace, Encoding.ASCII.GetString(new byte[] { SymbolCodes[i] }));
					return;
				}
			}
		}
		#endregion
	}

	/// <summary>
	/// The typed list that GetAll and GetNoRefInfo in the repo return.
	/// </summary>
	public class ESFillStds : BOList<StdBase> { };
}
