/*
 * Backs the form pages that preview a watermark, delete records and import initial data.
 * GetExcelData checks each uploaded sheet against its table definition and keeps it in a cache
 * entry keyed by rtId. GetInitTblData and CheckInitDataNotNull then read that entry. SaveInitData
 * copies the cached rows through batched temporary tables into the real tables, or builds the
 * import from a JSON option, and then runs the import in chunks of 1000. Without a workflow,
 * GetInitTbls resets the cache entry to an empty model.
 */
using CLDBCommon;
using VeltaTra;
using EsWeb.Utility;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EsWeb.Controllers
{
	/// <summary>
	/// 表单接口
	/// </summary>
	public partial class FormController : BaseApiController
	{
		/// <summary>
		/// 获取水印预览图
		/// </summary>
		/// <param name="waterMarkJson"></param>
		/// <returns></returns>
		public ActionResult GetWaterMarkingPreview(string waterMarkJson)
		{
			PostWaterMark option = ConvertHelper.ToJsonObj<PostWaterMark>(waterMarkJson);

			var ws = new ESWaterMarking();
			var wm = ws.WaterMarking;
			wm.Type = option.Type;
			wm.Word = option.Word;
			wm.WordDesc = option.WordDesc;
			wm.FontName = option.FontName;
			wm.FontSize = option.FontSize;
			wm.Angle = option.Angle;
			// Type 0 means a text watermark, so no image is decoded; any other type expects Image
			// to hold base64 picture data.
			wm.Image = option.Type == 0 ? null : PrintHelper.Base64ToImage(option.Image);
			wm.Opacity = option.Opacity;
			wm.Width = option.Width;
			wm.Height = option.Height;
			wm.Position = option.Position;
			wm.ImgWidth = option.ImgWidth;
			wm.ImgHeight = option.ImgHeight;

			//前端传来的字体颜色是XAML色值, 形如 "#FF0066FF" , 后两个数字是A值, 不需要
			//其他三位数分别是R, G, B
			var fontColor = option.FontColor;
			// Only characters 1–6 after the '#' are read, as R, G and B. For "#FF0066FF" that
			// gives red 0xFF = 255, green 0x00 = 0 and blue 0x66 = 102. A string shorter than
			// seven characters makes Substring throw.
			var red = Convert.ToInt32("0x" + fontColor.Substring(1, 2), 16);
			var green = Convert.ToInt32("0x" + fontColor.Substring(3, 2), 16);
			var blue = Convert.ToInt32("0x" + fontColor.Substring(5, 2), 16);
			wm.FontColor = Color.FromArgb(red, green, blue);

			//预览图固定500 * 500
			wm.Width = 500;
			// These overwrite the Width and Height copied from the option a few lines above, so
			// the client's size has no effect on the preview.
			wm.Height = 500;

			//通过工作磁盘目录生成, 文件名固定
			string fileName = st.loginInfo.workDir + Path.DirectorySeparatorChar + "wmPreview.png";
			// Taken before CreatePic, which receives fileName by ref and may change it; the
			// download name stays "wmPreview.png" either way.
			string baseFileName = Path.GetFileName(fileName);

			//由WordProcessor自动生成到示例文件中去
			wm.CreatePic(ref fileName);

			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
			// The content type is built from whatever extension CreatePic leaves on the file, e.g.
			// ".png" becomes "images/png".
			return _File(fileName, "images/" + Path.GetExtension(fileName).TrimStart('.'), baseFileName);
		}

		/// <summary>
		/// 删除
		/// </summary>
		/// <param name="rcId"></param>
		/// <param name="rcIds"></param>
		/// <param name="rtId"></param>
		/// <returns></returns>
		public ApiResult Delete(string rcId, List<string> rcIds, string rtId)
		{
			// A caller may send only the single rcId; it is wrapped in a one-item list so the
			// repository always receives a list.
			if (rcIds == null)
			{
				rcIds = new List<string> { rcId };
			}

			// Repeated ids are collapsed, e.g. ["a","a","b"] becomes ["a","b"].
			rcIds = rcIds.Distinct().ToList();

			var bll = new Utility.ESWebCore.WebBookRepo(st);
			if (!bll.Delete(rcIds, rtId))
			{
				EchoError(bll);
			}

			return Api();
		}

		/// <summary>
		/// 初始化页面应该显示的表
		/// </summary>
		/// <param name="rtId"></param>
		/// <returns></returns>
		public ApiResult GetInitTbls(string rtId)
		{
			var tabs = GetTabDefs(rtId, false, false);
			// A table-style tab is flagged as main when at least one of its fields is a primary
			// key; more than one tab can be flagged.
			foreach (var tab in tabs.Where(t => t.Style == CESEnum_TabStyle.Table && t.Flds.Any(f => f.IsPk)))
			{
				tab.IsMain = true;
			}

			var totalTask = 0;
			var wfBll = new cWorkflowRepo();
			wfBll.Connect(st, "", "");
			var hasWf = wfBll.HasWorkflow(rtId, true);
			if (hasWf)
			{
				var wfTasks = wfBll.GetWfTasks(rtId, ref totalTask);
				// The task string is read as alternating value,key items, e.g. "v1,k1,v2,k2".
				// Empty items are removed before the pairing, so an empty item would shift which
				// items end up paired.
				var arr = wfTasks.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries);
				// Each even index i pairs arr[i] as value with arr[i+1] as key. Odd indices yield
				// null and are then dropped by the index filter, so "v1,k1,v2,k2" gives {k1,v1}
				// and {k2,v2}.
				var ps = arr.Select((a, i) =>
				{
					if (i % 2 != 0)
					{
						return null;
					}

					return new { key = arr[i + 1], value = a };
				}).Where((a, i) => i % 2 == 0);
				return Api(new { tbls = tabs, hasWf = hasWf, waitTasks = ps, total = totalTask });
			}
			else
			{
				// Clears any earlier imported data for this rtId, so a new import starts from an
				// empty model.
				SetInitData(rtId, new InitDataModel());
				return Api(new { tbls = tabs, hasWf = hasWf });
			}
		}
		/// <summary>
		/// Never returns null. A missing cache entry gives a fresh model, which is not stored until
		/// SetInitData is called.
		/// </summary>
		private InitDataModel GetInitData(string rtId)
		{
			var datas = Cache.Get<InitDataModel>("INIT_DATA_" + rtId);
			if (datas == null)
			{
				datas = new InitDataModel();
			}

			return datas;
		}
		private void SetInitData(string rtId, InitDataModel datas)
		{
			Cache.Set<InitDataModel>("INIT_DATA_" + rtId, datas);
		}

		/// <summary>
		/// 获取初始化数据的表格数据
		/// </summary>
		/// <param name="rtId"></param>
		/// <param name="tblId"></param>
		/// <param name="page"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		public ApiResult GetInitTblData(string rtId, int tblId, int page, int size)
		{
			// Reads the sheets that GetExcelData cached. A table that was never uploaded returns
			// an empty result rather than an error.
			var datas = GetInitData(rtId);
			if (!datas.Tables.ContainsKey(tblId))
			{
				return Api();
			}

			var dt = datas.Tables[tblId];
			var recCnt = dt.Rows.Count;
			var retDt = dt.Clone();
			// page is 1-based. With 25 rows and size 10, page 2 copies rows 10–19 and page 3
			// copies rows 20–24; Math.Min stops the last page at the row count.
			for (var i = (page - 1) * size; i < Math.Min(recCnt, page * size); i++)
			{
				retDt.Rows.Add(dt.Rows[i].ItemArray);
			}

			return Api(Util.MakeDataPage(retDt, page, size, recCnt));
		}
		public ApiResult GetExcelData(string rtId, string key, int tblId, int mainId, string fillerFld, List<InitDataRelModel> rels)
		{
			// Keys ending in ".xls" or ".xls_" are read as the 2003 format, and every other key as
			// the 2007 format.
			CESEnum_fileFormat format = key.EndsWith(".xls") || key.EndsWith(".xls_") ? CESEnum_fileFormat.OFFICE2003Excel : CESEnum_fileFormat.OFFICE2007Excel;
			var excelPath = st.loginInfo.workDir + Path.DirectorySeparatorChar + key;
			// Rejects keys that resolve outside the user's work directory, for example ones
			// containing "..".
			if (!IsInsideDir(st.loginInfo.workDir, excelPath))
			{
				return Api(-1, "invalid file");
			}

			// Only the first table of the workbook is used.
			var dt = ExcelHelper.ReadExcel(excelPath, false, format).Tables[0];
			var definedTbls = GetTmpTables(rtId, 0);
			var tbl = definedTbls.Where(t => t.Id == tblId).FirstOrDefault();

			var hasDefPk = !string.IsNullOrEmpty(tbl.PkFlds);

			if (tblId == mainId)
			{ //主表必须要包含外键字段
				if (!string.IsNullOrEmpty(fillerFld))
				{
					if (!dt.Columns.Contains(fillerFld))
					{
						return Api(-1, "not match", new { result = false, cols = new List<string> { fillerFld } });
					}
				}
			}

			var anyMatch = false;
			var noMatchCols = new List<string>();
			foreach (var fld in tbl.Fields)
			{
				// A sheet column matches a field by its alias when one is set, otherwise by its
				// name. The same rule is used everywhere the sheet is read.
				var colName = string.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias;
				if (dt.Columns.Contains(colName))
				{
					anyMatch = true;
				}
				else
				{
					// Absent non-key columns are tolerated; only absent primary-key columns make
					// the match fail.
					if (fld.IsPk)
					{
						noMatchCols.Add(colName);
					}
				}

				if (fld.BaseType == CESEnum_BaseType.DateTime)
				{
					if (dt.Columns.Contains(colName))
					{
						foreach (DataRow row in dt.Rows)
						{
							var str = row[colName].ToString();
							// Excel may hand dates over as serial numbers. Numeric text is read as
							// an OLE Automation date, e.g. "1.5" becomes 1899-12-31 12:00, and
							// written back as a date string.
							if (Regex.IsMatch(str, @"^\d+(\.)?(\d+)?$"))
							{
								if (double.TryParse(str, out var v))
								{
									var date = DateTime.FromOADate(v);
									row[colName] = date.ToString();
								}
							}
						}
					}
				}
				else if (fld.BaseType == CESEnum_BaseType.Number)
				{
					if (dt.Columns.Contains(colName))
					{
						foreach (DataRow row in dt.Rows)
						{
							if (row[colName] == DBNull.Value)
							{
								// Empty numeric cells become 0 instead of staying null.
								row[colName] = 0;
							}
						}
					}
				}
			}

			//外部表主键增加外键字段
			if (tblId != mainId)
			{
				// A sub-table sheet also needs every relation's SubFld column, because later rows
				// are matched to the main table through these columns.
				noMatchCols.AddRange(rels.Where(r => !dt.Columns.Contains(r.SubFld)).Select(r => r.SubFld));
			}

			var allMatch = noMatchCols.Count == 0;

			// Fails when no field matched at all or when a required column is absent. The client
			// gets both flags and the missing names.
			if (!anyMatch || !allMatch)
			{
				return Api(-1, "not match", new { anyMatch, allMatch, cols = noMatchCols });
			}

			//保存InitDataModel
			var datas = GetInitData(rtId);
			// dt is the same object that is stored here, so the column and row removals below
			// change the cached table.
			datas.MainTblId = mainId;
			datas.Tables[tblId] = dt;
			datas.Rels[tblId] = rels;

			//删除不需要的列
			foreach (var colName in datas.Tables[tblId].Columns.Cast<DataColumn>().Where(c => !definedTbls.ItemById(tblId).FldNames.Contains(c.ColumnName))
				.Select(c => c.ColumnName).ToArray())
			{
				datas.Tables[tblId].Columns.Remove(colName);
			}

			//删除关系主表没有的行
			if (mainId != tblId && rels != null && rels.Count > 0)
			{
				var mainDt = datas.Tables[mainId];
				// Builds one filter template with a numbered slot per relation, for example
				// "<main1> = '{0}' and <main2> = '{1}'" for two relations.
				var condform = string.Join(" and ", rels.Select((r, i) => Util.FormatFldName(FormPos.Selecter, r.MainFld) + " = '{" + i + "}'"));
				// Walks backwards so that RemoveAt does not shift rows that have not been visited
				// yet.
				for (var index = dt.Rows.Count - 1; index >= 0; index--)
				{
					var row = dt.Rows[index];
					// Single quotes in the values are doubled to keep the DataTable.Select filter
					// well formed.
					var cond = string.Format(condform, rels.Select(r => row[r.SubFld].ToString().Replace("'", "''")).ToArray());
					if (mainDt.Select(cond).Count() == 0)
					{
						dt.Rows.RemoveAt(index);
					}
				}
			}

			var dups = new List<string>();
			if (hasDefPk)
			{
				var flds = new List<string>();
				var pkList = tbl.Fields.Where(f => f.IsPk).Select(f => string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias);
				var pkNames = tbl.Fields.Where(f => f.IsPk).Select(f => f.Name);
				var keyDatas = new List<string>();
				foreach (DataRow r in dt.Rows)
				{
					// Key values are joined with ", ", e.g. 7 and "A" give "7, A". Keys repeated
					// inside the sheet are collected in flds.
					var vals = string.Join(", ", pkList.Select(n => r[n]).ToArray());
					if (keyDatas.Contains(vals))
					{
						flds.Add(vals);
					}
					else
					{
						keyDatas.Add(vals);
					}
				}

				var allFlds = string.Join(", ", tbl.Fields.Select(f => f.Name));
				var dba = DBHelper.CreateDba(st, "");
				// Reads every existing row of the real table. Keys already present there, or
				// already seen in the sheet, are collected in dups. Database rows are keyed by
				// field Name, while sheet rows are keyed by alias or name.
				foreach (DataRow r in Util.ToDataTable(dba.ExecQuery("select " + allFlds + " from " + tbl.Name, new CLDBCommon.cESParams(), ""), null).Rows)
				{
					var vals = string.Join(", ", pkNames.Select(n => r[n]).ToArray());
					if (keyDatas.Contains(vals))
					{
						dups.Add(vals);
					}
					else
					{
						keyDatas.Add(vals);
					}
				}

				if (dups.Count > 0 || flds.Count > 0)
				{
					var vals = new List<string>();
					var newDt = dt.Clone();
					// Rows whose key is in dups are dropped entirely, and keys repeated within the
					// sheet keep only their first row. Sheet keys 1,2,2,3 with 3 already in the
					// database leave rows 1 and 2.
					foreach (DataRow r in dt.Rows)
					{
						var vals1 = string.Join(", ", pkList.Select(n => r[n]).ToArray());
						if (dups.Contains(vals1))
						{
							continue;
						}

						if (flds.Contains(vals1))
						{
							if (vals.Contains(vals1))
							{
								continue;
							}
							else
							{
								newDt.Rows.Add(r.ItemArray);
								vals.Add(vals1);
							}
						}
						else
						{
							newDt.Rows.Add(r.ItemArray);
						}
					}

					datas.Tables[tblId] = newDt;
				}
			}

			SetInitData(rtId, datas);

			return Api(new { prevDataCnt = datas.Tables[tblId].Rows.Count, dups = dups });
		}

		private static bool IsInsideDir(string dir, string path)
		{
			// Appending the separator stops "/work" from matching "/work2/x". GetFullPath resolves
			// "..", and the length test rejects the directory itself.
			var baseDir = Path.GetFullPath(dir + Path.DirectorySeparatorChar);
			var fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(baseDir, StringComparison.Ordinal) && fullPath.Length > baseDir.Length;
		}

		/// <summary>
		/// Returns a buffer definition for the temp table and, through createSql, its DDL. For
		/// fields Code and Qty that is "create table &lt;name&gt; (Code &lt;InnerType&gt;,Qty
		/// &lt;InnerType&gt;,ExcelServerRn int)".
		/// </summary>
		private BOTable _tempTableDef(string tabName, IEnumerable<ESRtField> flds, ref string createSql, CLDBCommon.DBMSTypes dBMSType)
		{
			var sb = new StringBuilder();
			var tempBo = new BOTable();
			tempBo.SetTableName(SqlHelper.AddSquareBrackets(tabName, dBMSType));
			foreach (var field in flds)
			{
				var name = field.Name;
				// Fields that are neither DateTime nor Number fall back to a Unicode string in the
				// buffer. The DDL uses each field's InnerType instead.
				CLDBCommon.ESDataTypes type = CLDBCommon.ESDataTypes.ESUnicodeStr;
				if (field.BaseType == CESEnum_BaseType.DateTime)
				{
					type = CLDBCommon.ESDataTypes.ESUnicodeDateTime;
				}

				if (field.BaseType == CESEnum_BaseType.Number)
				{
					type = CLDBCommon.ESDataTypes.ESUnicodeNumeric;
				}

				tempBo.AddField(name, type, "", "", 0, field.IsPk, CESEnum_SysId.kernelCommon);
				sb.Append(name).Append(" ").Append(field.InnerType).Append(",");
			}

			// The row-number column is always last. SaveInitData inserts with "select *", so it
			// relies on this column order matching the field list followed by ExcelServerRn.
			tempBo.AddField("ExcelServerRn", CLDBCommon.ESDataTypes.ESLong, "", "", 0, false, CESEnum_SysId.kernelCommon);
			sb.Append("ExcelServerRn int");
			createSql = string.Format("create table {0} ({1})", SqlHelper.AddSquareBrackets(tabName, dBMSType), sb.ToString());

			return tempBo;
		}

		/// <summary>
		/// 检查必填字段是否都有数据
		/// </summary>
		/// <param name="rtId"></param>
		/// <param name="dataSource"></param>
		/// <param name="tName"></param>
		/// <returns></returns>
		public ApiResult CheckInitDataNotNull(string rtId, int dataSource, string tName)
		{
			try
			{
				var tmpTbl = GetTmpTables(rtId, 0).Where(t => t.Name == tName).FirstOrDefault();
				var prevs = new List<object>();
				var fldInfo = new List<object>();

				// dataSource 0 checks rows already in the table named by RefName. Any other value
				// checks the sheet cached by GetExcelData.
				if (dataSource == 0)
				{
					var msg = "";
					var ns = "";
					var initFields = "";
					foreach (var fld in tmpTbl.Fields)
					{
						if (fld.NotNull && !fld.IsIdentity && !fld.IsVirtual)
						{
							// Numeric fields are only tested for null, while other required fields
							// are also tested for the empty string.
							if (fld.BaseType == CESEnum_BaseType.Number)
							{
								msg = "({0} is null)";
							}
							else
							{
								msg = "({0} is null or {0}='')";
							}

							msg = string.Format(msg, fld.RealName);
							Pubfunc.f_appItemToList(msg, ref ns, " or ", false);
						}

						Pubfunc.f_appItemToList(fld.RealName, ref initFields, ",", false);
						fldInfo.Add(new { name = fld.RealName, required = fld.NotNull && !fld.IsIdentity && !fld.IsVirtual });
					}

					// With no required fields nothing can be missing, so the result carries no
					// cols list.
					if (string.IsNullOrEmpty(ns))
					{
						return Api(new { prevs = prevs });
					}

					msg = string.Format("({0} is null or {0}='')", "ExcelServerRCID");
					// Returns at most 200 offending rows, and only rows whose ExcelServerRCID is
					// still empty.
					var sql = string.Format("select top 200 {0} from {1} where ({2}) and ({3})", initFields, tmpTbl.RefName, ns, msg);
					var dba = DBHelper.CreateDba(st, "");
					var rs = dba.ExecQuery(sql, null, "");
					using (rs)
					{
						if (rs.eof)
						{
							return Api(new { prevs = prevs });
						}

						while (!rs.eof)
						{
							object s = null;
							// Column lookups ignore case, and null field values are sent as empty
							// strings.
							var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
							for (var i = 0; i < rs.fieldCount; i++)
							{
								s = rs.get_fields(i, null);
								if (s == null)
								{
									s = "";
								}

								row.Add(rs.get_fieldName(i), s.ToString());
							}

							prevs.Add(row);
							rs.MoveNext();
						}
					}
				}
				else
				{
					var initDatas = GetInitData(rtId);
					var dt = initDatas.Tables[tmpTbl.Id];
					var tblCols = tmpTbl.Fields.Where(f => dt.Columns.Contains(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias))
						.Select(f => string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias);
					// Here a field is required when it is NotNull and not an identity field, and
					// only columns present in the sheet are checked.
					var notNullFlds = tmpTbl.Fields.Where(f => f.NotNull && !f.IsIdentity && dt.Columns.Contains(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias))
						.Select(f => string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias);
					fldInfo.AddRange(tblCols.Select(t => new { name = t, required = notNullFlds.Contains(t) }).ToArray());
					var cols = notNullFlds.ToArray();
					var match = false;
					foreach (DataRow row in dt.Rows)
					{
						match = false;
						foreach (var col in cols)
						{
							if (row[col] == DBNull.Value || string.IsNullOrEmpty(row[col].ToString()))
							{
								match = true;
								break;
							}
						}

						if (match)
						{
							prevs.Add(tblCols.ToDictionary(t => t, t => row[t].ToString()));
							// Collection stops at 200 rows, matching the database branch.
							if (prevs.Count >= 200)
							{
								break;
							}
						}
					}
				}

				return Api(new { prevs = prevs, cols = fldInfo });
			}
			catch (Exception ex)
			{
				// Any exception is returned as code -1 with its message rather than thrown.
				return Api(-1, ex.Message);
			}
		}

		/// <summary>
		/// 保存初始化数据
		/// </summary>
		/// <param name="rtId"></param>
		/// <param name="filler">填充方式</param>
		/// <param name="fillerFld"></param>
		/// <param name="wftType">审批流类型</param>
		/// <param name="wftId">审批流ID</param>
		/// <param name="dataSource">数据来源</param>
		/// <param name="option">导入数据配置</param>
		/// <param name="callByTask">调用方式</param>
		/// <returns></returns>
		public ApiResult SaveInitData(string rtId
			, int filler = 0, string fillerFld = ""
			, int wftType = 0, int wftId = 0
			, int dataSource = 0, string option = ""
			, bool callByTask = false)
		{
			var tbls = GetTmpTables(rtId, 0);
			var ps = new CLDBCommon.cESParams();
			InitDataModel datas = GetInitData(rtId);
			var realInitDataSrc = datas;
			var dba = DBHelper.CreateDba(st, "");
			var cnt = 0;

			if (dataSource == 1)
			{
				// Tables whose cached sheet is empty are skipped.
				foreach (var tblId in datas.Tables.Keys)
				{
					var t = tbls.Where(t => t.Id == tblId).FirstOrDefault();
					var dt = datas.Tables[tblId];
					if (dt.Rows.Count == 0)
					{
						continue;
					}

					var tmpTblName = "";
					// Other database systems get a table name with a random six-digit suffix,
					// which is dropped in finally. SQL Server gets a "#" local temp table.
					if (dba.DBMSType != CLDBCommon.DBMSTypes.MSSQL)
					{
						tmpTblName = t.Name + Pubfunc.RandomNumber(6);
					}
					else
					{
						tmpTblName = "#" + t.Name;
					}

					var createSql = "";
					var fields = t.Fields.Where(f => datas.Tables[tblId].Columns.Contains(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias));
					var tempTblBo = _tempTableDef(tmpTblName, fields, ref createSql, dba.DBMSType);
					tempTblBo.JoinTrans(dba);

					// Copies the temp rows into the target table. The where clause skips keys that
					// already exist and, for sub-tables, keeps only rows whose main record matches
					// on the relation fields and has a null excelserverrcid.
					var insertSql = "insert into {0}({1},ExcelServerRn) select * from {2} as temp";
					insertSql = string.Format(insertSql, t.RefName, string.Join(",", fields.Select(f => f.Name)), tmpTblName);

					var cond = "";
					var pks = fields.Where(f => f.IsPk).Select(f => "dt." + f.Name + " = temp." + f.Name);
					if (pks.Count() > 0)
					{
						cond = " not exists (select 1 from " + t.RefName + " as dt where " + string.Join(" and ", pks) + ")";
					}

					var condMultiSql = "";
					if (realInitDataSrc.MainTblId != tblId)
					{
						var mainTbl = tbls.Where(t => t.Id == realInitDataSrc.MainTblId).FirstOrDefault();
						condMultiSql = string.Join(" and ", realInitDataSrc.Rels[tblId].Select(r => "temp." + SqlHelper.AddSquareBrackets(r.SubFld, dba.DBMSType) + " = main." + SqlHelper.AddSquareBrackets(r.MainFld, dba.DBMSType)));
						condMultiSql += " and main.excelserverrcid Is null";
						cond += (cond.Length > 0 ? " and " : "") + " exists (select 1 from " + SqlHelper.AddSquareBrackets(mainTbl.Name, dba.DBMSType) + " as main where " + condMultiSql + ")";
					}

					insertSql += " where " + cond;
					var m = 0;
					var tmpCreated = false;
					try
					{
						// Rows go in batches of up to 5000. The definition is rebuilt for each
						// batch so row index n restarts at 0, while ExcelServerRn keeps the
						// 1-based sheet row number m + 1.
						while (m <= dt.Rows.Count - 1)
						{
							tempTblBo = _tempTableDef(tmpTblName, fields, ref createSql, dba.DBMSType);
							tempTblBo.JoinTrans(dba);
							for (var n = 0; n < 5000 && m < dt.Rows.Count; n++, m++)
							{
								foreach (var f in fields)
								{
									var v = dt.Rows[m][string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias];
									Util.IgnoreChar(f.IgnoreChar, ref v);
									tempTblBo.SetFldValue(f.Name, v, n, false, null);
								}

								tempTblBo.SetFldValue("ExcelServerRn", m + 1, n, false, null);
							}

							dba.BeginTrans();

							// The temp table is created only inside the first batch's transaction;
							// later batches reuse it after clearing it.
							if (!tmpCreated)
							{
								dba.ExecSql(ref createSql, ps);
								tmpCreated = true;
							}

							if (tempTblBo.RecordNum > 0)
							{
								if (!tempTblBo.Add2DB())
								{
									EchoError(tempTblBo.ErrInfo.ErrNumber, tempTblBo.ErrInfo.ToString());
								}
							}

							dba.ExecSql(ref insertSql, ps);
							// The temp table is emptied in the same transaction, so the next batch
							// does not insert these rows twice.
							var clearSql = "delete from " + tmpTblName;
							dba.ExecSql(ref clearSql, ps);
							try
							{
								dba.CommitTrans();
							}
							catch (Exception ex)
							{
								//超长时, 提示哪个字段超长
								if (ex.Message.IndexOf("8152") > -1)
								{
									var vals = new List<string>();
									foreach (var f in fields)
									{
										if (f.BaseType == CESEnum_BaseType.String && f.L > 0)
										{
											for (var j = m - tempTblBo.RecordNum - 1; j < m; j++)
											{
												var fName = string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias;
												var val = dt.Rows[j][fName].ToString();
												if (val.Length > f.L)
												{
													vals.Add(string.Format(Util.GetString(mRm, "R54965", "字段 {0} 的限定长度是 {1}, 赋值内容 {2} 超长。"), fName, f.L, val));
													break;
												}
											}
										}
									}

									EchoError(-1, string.Join("", vals));
								}
								else
								{
									throw ex;
								}
							}
						}
					}
					catch (Exception ex)
					{
						throw ex;
					}
					finally
					{
						// Only the named physical temp table needs dropping; the "#" table on SQL
						// Server is not dropped here.
						if (dba.DBMSType != CLDBCommon.DBMSTypes.MSSQL)
						{
							DBHelper.DropTable(dba, tmpTblName);
							dba.CommitTrans();
						}
					}
				}
			}
			else
			{
				datas = new InitDataModel();
				var options = ConvertHelper.ToJsonObj<List<InitDataRelsModel>>(option);
				// The first option entry names the main table. The rest become sub-tables with
				// empty DataTables and their relations.
				datas.MainTblId = tbls.Item(options[0].Name).Id;
				for (var k = 0; k < options.Count; k++)
				{
					if (k == 0)
					{
						continue;
					}

					var item = options[k];
					var t = tbls.Item(item.Name);
					datas.Tables.Add(t.Id, new DataTable());
					datas.Rels.Add(t.Id, item.Rels);
				}

				// Without a cached sheet, the number of rows to process comes from the main
				// table's current row count.
				var rs = dba.ExecQuery($"select count(1) from {tbls.Item(options[0].Name).Name}", null, "");
				using (rs)
				{
					if (!rs.eof)
					{
						cnt = int.Parse(rs.get_fields(0, null).ToString());
					}
				}
			}

			var xmlStr = MakeInitXmlPara(rtId, datas, tbls, filler, fillerFld, wftType, wftId, dataSource);
			if (!callByTask)
			{
				var moreResult = "";
				var bo = new cESM();
				bo.Connect(st, "", thisConn.localDBKey);
				if (dataSource == 1)
				{
					cnt = datas.Tables[datas.MainTblId].Rows.Count;
				}

				var lRetCntTt = 0;
				var mainRcIds = "";
				var adtInfo = "";
				// Processes 1000 rows per call. With cnt 2500, the calls start at 0, 1000 and
				// 2000, so there are three. The counter only advances on success.
				while (lRetCntTt < cnt)
				{
					if (!bo.initData(xmlStr, tbls, ref moreResult, ref mainRcIds, ref adtInfo, 1000, 0))
					{
						EchoError(bo);
					}
					else
					{
						lRetCntTt += 1000;
					}
				}

				if (!bo.InitMaxAutoId(rtId))
				{
					EchoError(bo);
				}

				DBHelper.LogAction(st, Util.GetString(mRm, "R80697", "初始化数据") + "("
					+ Util.GetString(mRm, "R81832", "导入数据") + ")",
					Util.GetString(mRm, "R80697", "初始化数据") + "("
					+ Util.GetString(mRm, "R81832", "导入数据") + ")", rtId, "", "", CESEnum_LogType.Common);
				return Api();
			}
			else
			{
				// When run as a task, the same XML is stored as a task setting and only the task
				// id is returned.
				var initTaskId = SaveTaskSetting(dba, xmlStr, tbls);
				return Api(new { taskId = initTaskId });
			}
		}
	}
}
