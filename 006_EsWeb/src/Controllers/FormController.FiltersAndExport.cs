using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EsWeb.Models;
using EsWeb.Utility;

namespace EsWeb.Controllers {
	public partial class FormController : BaseApiController {

		public ApiResult QryDetail(int id, int dtId = 0, int page = 1, int size = 0, string sort = "",
			int order = 0, string grp = "", Dictionary<string, string> cond = null, string kw = "") {
			var repo = new ESQryRepo();
			repo.Connect(st);
			var qry = repo.GetOne(id, true, UserId);
			var rc = 0;
			var fdname = "";
			var flds = qry.GetMainTabConfFld(dtId);
			var queryCond = Util.ToQryCond(cond, flds);
			var refRcId = cond != null && cond.ContainsKey("_rcId") ? cond["_rcId"] : "";
			var dt = Util.AppendLinks(Util.ToDataTable(repo.GetData(qry, ref rc, ref fdname, size, page, queryCond, "", false, sort, (CESEnum_OrdType)order, Util.ToKeywordFilter(kw), 0, dtId, "", refRcId), null, ""), st, qry.GetSubTabByDtId(dtId).Flds);
			if (repo.ErrNumber != 0) {
				EchoError(repo);
			}
			return Api(Util.MakeDataPage(dt, page, size, rc, fdname));
		}

		List<TblDef> GetTabDefs(string rtId, bool isQry = false, bool isWord = false, bool isStdList = false, int stdId = 0, bool withAttch = false) {
			var defs = new List<TblDef>();
			if (isQry) {
				var repo2 = new ESQryRepo();
				repo2.Connect(st);
				var qry = repo2.GetOne(int.Parse(rtId), true, 0);
				defs.Add(new TblDef {
					Name = qry.Ds.DtName,
					Id = qry.Ds.DtId,
					IsMain = true,
					Flds = new List<FldDef>(qry.Flds.Where(f => f.IsFilter && !f.Hidden).Select(f => new FldDef {
						Name = string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias,
						Id = f.FldId,
						Type = (int)f.BaseType
					}))
				});
				if (qry.SubTabs.Count > 0) {
					defs.AddRange(qry.SubTabs.Select(t => new TblDef {
						Name = t.DtName,
						Id = t.DtId,
						Flds = new List<FldDef>(t.Flds.Where(f => f.IsFilter && !f.Hidden).Select(f => new FldDef {
							Name = string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias,
							Id = f.FldId,
							Type = (int)f.BaseType
						}))
					}));
				}
				return defs;
			}
			if (isStdList) {
				var repo = new ESStdListRepo();
				repo.Connect(st);
				var stdList = repo.GetOne(stdId);
				defs.Add(new TblDef {
					Name = stdList.Ds.DtName,
					Id = stdList.Ds.DtId,
					Flds = new List<FldDef>(stdList.Flds.Select(f => new FldDef {
						Name = f.DispName,
						Id = f.FldId,
						Type = f.BaseType,
					}))
				});
				return defs;
			}
			var tbs = isWord ? GetWordTmpTables(rtId) : GetTmpTables(rtId);
			defs.AddRange(tbs.Select(t => new TblDef {
				Name = t.Name,
				Id = t.Id,
				Style = t.Style,
				Flds = new List<FldDef>(
					t.Fields.Select(f => new FldDef {
						Id = f.Id,
						Name = string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias,
						Type = (int)f.BaseType,
						StdType = (int)f.StdType,
						StdId = f.StdId,
						IsPk = f.IsPk
					}).Union(!withAttch ? new List<FldDef>(t.AttchFields.Where(f1 => false).Select(f1 => new FldDef())) : t.AttchFields.Select(f1 => new FldDef {
						Id = f1.Id,
						Name = f1.Name,
						Type = (int)f1.BaseType,
					}))
				)
			}));
			return defs;
		}

		public ApiResult GetUserDataFilter(string rtId, int tvType) {
			var res = new List<object>();
			var repo = new cDataFilterRepo();
			repo.Connect(st);
			var flts = repo.GetAll(UserId, rtId, tvType);
			var op = "";
			var doc = new System.Xml.XmlDocument();
			var cond = new Dictionary<string, object>();
			var conds = new List<Dictionary<string, object>>();
			foreach (var item in flts) {
				conds = new List<Dictionary<string, object>>();
				if (!string.IsNullOrEmpty(item.DataFilter)) {
					doc.LoadXml(item.DataFilter);
					var node = (System.Xml.XmlElement)doc.SelectSingleNode("//filter");
					op = node.GetAttribute("op");
					foreach (System.Xml.XmlElement node1 in doc.SelectNodes("//cond")) {
						if (Pubfunc.IsNumeric(node1.GetAttribute("rtfId"))) {
							cond = new Dictionary<string, object>();
							cond.Add("tid", int.Parse(node1.GetAttribute("rttId")));
							cond.Add("fid", int.Parse(node1.GetAttribute("rtfId")));
							cond.Add("op", node1.GetAttribute("op1"));
							var val1 = node1.GetAttribute("v1");
							var val2 = node1.GetAttribute("v2");
							var opt = (int)Util.GetOp(node1.GetAttribute("op1"));
							if (int.Parse(node1.GetAttribute("dataType")) == 3 && opt <= 6) {
								if (node1.GetAttribute("itemData") == "" || node1.GetAttribute("itemData") == "0") {
									val1 = Util.GetString(mRm, "R84748", "自定义");
								}
							}
							cond.Add("val", val1);
							cond.Add("val2", val2);
							cond.Add("itemData", node1.GetAttribute("itemData"));
							cond.Add("leftBracket", node1.GetAttribute("leftBracket"));
							cond.Add("rightBracket", node1.GetAttribute("rightBracket"));
							cond.Add("logic", Pubfunc.getNodeAttr(node1, "logic",  op == "" ? "and" : op));
							conds.Add(cond);
						}
					}
				}
				res.Add(new {
					a = item.DfId,
					b = item.DataFilter,
					c = item.FilterName,
					d = item.FilterDesc,
					e = item.DataType,
					f = op == "and" ? 1 : 0,
					g = conds
				});
			}
			return Api(new {
				a = res
			});
		}

		public ApiResult DelUserDataFilter(string ids) {
			var repo = new cDataFilterRepo();
			repo.Connect(st);
			if (!repo.DeleteFilters(ids, UserId)) {
				EchoError(repo);
			}
			return Api();
		}

		public ApiResult GetCondFilter(string rtId, bool isQry = false, string filter = "", bool isWord = false, bool isStdList = false, int stdId = 0, bool withAttch = false) {
			var name = "";
			var op = "";
			var dataType = 0;
			var filterStr = "";
			var conds = new List<Dictionary<string, object>>();
			if (!string.IsNullOrEmpty(filter)) {
				var match = System.Text.RegularExpressions.Regex.Match(filter, @"^filter:(?<fid>\d+)$");
				if (match.Success) {
					var fid = int.Parse(match.Result("${fid}"));
					var repo = new cDataFilterRepo();
					repo.Connect(st);
					var flt = repo.GetDataFilter(fid);
					if (flt != null) {
						name = flt.FilterName;
						dataType = flt.DataType;
						filterStr = flt.DataFilter;
					}
				} else {
					filterStr = GetFilter(filter);
				}
				if (!string.IsNullOrEmpty(filterStr)) {
					var doc = new System.Xml.XmlDocument();
					doc.LoadXml(filterStr);
					var node = (System.Xml.XmlElement)doc.SelectSingleNode("//filter");
					op = node.GetAttribute("op");
					foreach (System.Xml.XmlElement node1 in doc.SelectNodes("//cond")) {
						if (Pubfunc.IsNumeric(node1.GetAttribute("rtfId"))) {
							var cond = new Dictionary<string, object>();
							cond.Add("tid", int.Parse(node1.GetAttribute("rttId")));
							cond.Add("fid", int.Parse(node1.GetAttribute("rtfId")));
							cond.Add("op", node1.GetAttribute("op1"));
							var val1 = node1.GetAttribute("v1");
							var val2 = node1.GetAttribute("v2");
							var opt = (int)Util.GetOp(node1.GetAttribute("op1"));
							if (int.Parse(node1.GetAttribute("dataType")) == 3 && opt <= 6) {
								if (node1.GetAttribute("itemData") == "" || node1.GetAttribute("itemData") == "0") {
									val1 = Util.GetString(mRm, "R84748", "自定义");
								}
							}
							cond.Add("val", val1);
							cond.Add("val2", val2);
							cond.Add("itemData", node1.GetAttribute("itemData"));
							cond.Add("leftBracket", node1.GetAttribute("leftBracket"));
							cond.Add("rightBracket", node1.GetAttribute("rightBracket"));
							cond.Add("logic", Pubfunc.getNodeAttr(node1, "logic", op == "" ? "and" : op));
							conds.Add(cond);
						}
					}
				}
			}
			return Api(new {
				cond = new {
					a = name,
					b = op == "and" ? 1 : 0,
					c = dataType,
					d = conds
				},
				tbs = GetTabDefs(rtId, isQry, isWord, isStdList, stdId, withAttch)
			});
		}

		public ApiResult SetCondFilter(string filter, string rtId, bool isQry, List<Dictionary<string, string>> data, string name = "", string desc = "", bool isRenct = false, bool isWord = false, bool isStdList = false, int stdId = 0) {
			if (data == null || data.Count == 0) {
				return Api();
			}
			var tbs = GetTabDefs(rtId, isQry, isWord, isStdList, stdId);
			var doc = new System.Xml.XmlDocument();
			var node = doc.CreateElement("filter");
			foreach (var it in data) {
				var tb = tbs.Where(m => m.Id == int.Parse(it["tid"])).FirstOrDefault();
				var fld = tb.Flds.Where(m => m.Id == int.Parse(it["fid"])).FirstOrDefault();
				var node1 = doc.CreateElement("cond");
				node1.SetAttribute("rttId", it["tid"]);
				node1.SetAttribute("rtTName", tb.Name);
				node1.SetAttribute("rtfId", it["fid"]);
				node1.SetAttribute("rtfName", fld.Name);
				node1.SetAttribute("op", ((int)Util.GetOp(it["op"])).ToString());
				node1.SetAttribute("op1", it["op"]);
				node1.SetAttribute("type", "0");
				var opt = Util.GetOp(it["op"]);
				var itemData = it.ContainsKey("itemData") && opt <= CESEnum_CompOp.le ? it["itemData"] : "0";
				node1.SetAttribute("itemData", itemData);
				Util.SetAttribute(node1, "dataType", fld.Type);
				var val1 = it["val"];
				var val2 = it["val2"];
				if (fld.Type == 3) {
					if (opt == CESEnum_CompOp.between || (opt <= CESEnum_CompOp.le && (itemData == "" || itemData == "0"))) {
						if (opt == CESEnum_CompOp.between) {
							if (!Pubfunc.IsDate(val1)) {
								val1 = System.DateTime.Now.ToShortDateString();
							} else {
								val1 = ConvertHelper.ToDateTime(val1).ToShortDateString();
							}
						}
						if (!Pubfunc.IsDate(val2)) {
							val2 = System.DateTime.Now.ToShortDateString();
						} else {
							val2 = ConvertHelper.ToDateTime(val2).ToShortDateString();
						}
						val2 = val2 + (opt == CESEnum_CompOp.between ? " 23:59:59" : "");
					}
				}
				node1.SetAttribute("v1", val1);
				node1.SetAttribute("v2", val2);
				node1.SetAttribute("leftBracket", it["leftBracket"]);
				node1.SetAttribute("rightBracket", it["rightBracket"]);
				node1.SetAttribute("logic", it["logic"] == "" ? "and" : it["logic"]);
				node.AppendChild(node1);
			}
			if (!Pubfunc.AreBracketMatched(node.OuterXml)) {
				return Api(-1, Util.GetString(mRm, "R84730", "查找条件中的括号不匹配"));
			}
			var key = "";
			if (!string.IsNullOrEmpty(name)) {
				var repo = new cDataFilterRepo();
				repo.Connect(st);
				var id = 0;
				if (!string.IsNullOrEmpty(filter) && System.Text.RegularExpressions.Regex.IsMatch(filter, @"^filter:\d+$")) {
					id = int.Parse(System.Text.RegularExpressions.Regex.Match(filter, @"^filter:(?<id>\d+)$").Result("${id}"));
				}
				var flt = id != 0 ? repo.GetDataFilter(id) : null;
				if (flt == null || flt.UserId != UserId) flt = new CESType_DataFilter();
				flt.FilterName = name;
				flt.DataFilter = node.OuterXml;
				flt.FilterDesc = desc;
				flt.RtId = rtId;
				flt.TvType = isQry ? 3 : 0;
				flt.UserId = UserId;
				flt.TId = 0;
				flt.DataType = isRenct ? 1 : 0;
				repo.SetDataFilter(ref flt);
				key = "filter:" + flt.DfId;
			}
			if (string.IsNullOrEmpty(key)) {
				key = "filter:" + Util.Md5(node.OuterXml);
			}
			Cache.Set(key, node.OuterXml);
			return Api(new {
				filter = key
			});
		}

		ESDataFilters GetUserFilter() {
			var repo = new cDataFilterRepo();
			repo.Connect(st);
			return repo.GetAll(UserId, "", -1);
		}

		protected string GetFilter(string key) {
			string filter = null;
			if (key.StartsWith("filter:")) {
				filter = Cache.Get<string>(key);
			}
			if (!string.IsNullOrEmpty(filter)) {
				return filter;
			}
			var match = System.Text.RegularExpressions.Regex.Match(key, @"^filter:(?<fid>\d+)$");
			if (match.Success) {
				var fid = int.Parse(match.Result("${fid}"));
				var repo = new cDataFilterRepo();
				repo.Connect(st);
				filter = repo.GetFilters(fid);
				if (!string.IsNullOrEmpty(filter)) {
					Cache.Set(key, filter);
					return filter;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// The page's global filter is one object of the filtered templates and queries, each by its name, with the values
		/// their fields must have by field id: {"name":{"12":"v"}}. Gives the conditions of the one named, null when it has none.
		/// </summary>
		Dictionary<int, string> GetGlobalFilter(string name, string globalFilter) {
			var all = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Dictionary<int, string>>>(globalFilter);
			return all != null && all.ContainsKey(name) ? all[name] : null;
		}

		public ApiResult GetDataList(string id, CESEnum_objType type, int page = 1, int size = 0) {
			if (type == CESEnum_objType.RealTab) {
				return GetData(id, false, 0, page, size);
			}
			if (type == CESEnum_objType.Qry) {
				return QryData(int.Parse(id), page, 0);
			}
			return Api();
		}

		public ApiResult GetExportNameFlds(string rtId) {
			var tabs = GetRtTables(rtId);
			var tab = tabs.Find(t => t.Style == CESEnum_TabStyle.Layout);
			if (tab != null) {
				var flds = tab.Fields.Where(f => f.BaseType != CESEnum_BaseType.Attach && f.BaseType != CESEnum_BaseType.EditPic
					&& f.BaseType != CESEnum_BaseType.MemoPic).Select(f => new { name = f.Name, id = f.Id, alias = tab.Name + "." + f.Name });
				return Api(new {
					flds,
					tabs,
				});
			}
			return Api(new {
				tabs,
			});
		}

		[Microsoft.AspNetCore.Mvc.ActionName("ExportAsync")]
		public ApiResult ExportAsync(string rtId, int type = 1, bool isAll = false, List<string> names = null, List<string> ids = null, string sort = "", int order = 0, string grp = "", string filter = "", string kw = "", bool protect = false,
			bool subdir = false, bool attach = false, string picLinkFlds = "", bool sysCol = false, bool isTodo = false, bool isDone = false, int wftId = 0, CESEnum_ExportFileType exportFileType = CESEnum_ExportFileType.Excel, bool unzip = false, string globalFilter = "") {
			var tk = st.loginInfo.sesId + "_" + DateTime.Now.Ticks + new Random().Next(1000);
			if (ids == null) {
				ids = new List<string>();
			}
			var wait = new System.Threading.ManualResetEvent(false);
			Action<object> act = (obj) => {
				try {
					if (type == 1) {
						var stream = CreateListFileForExport(rtId, DateTime.Now.ToString("yyMMddHHmmss"), isAll, sort, order, grp, filter, kw, ids, attach, sysCol, isTodo, isDone, wftId, globalFilter);
						var file = attach ? "ExportApplication.zip" : DateTime.Now.ToString("yyMMddHHmmss") + ".xlsx";
						Util.SaveFile(Cache, stream, file, attach ? "application/x-zip-compressed" : "application/excel", tk, 100, "", "", "");
						wait.Set();
						return;
					}
					var path = CreateRcFileForExport(rtId, names, isAll, sort, order, grp, filter, kw, ids, null, protect, subdir, attach, exportFileType, globalFilter);
					Util.SaveFile(Cache, null, System.IO.Path.GetFileName(path), "", tk, 100, "", "", path);
					wait.Set();
				}
				catch (Exception ex) {
					Util.SaveFile(Cache, null, "", "", tk, -1, "", ex.Message, "");
					wait.Set();
				}
			};
			Util.SaveFile(Cache, null, "", "", tk, 0, "", "", "");
			var t = new System.Threading.Thread(act.Invoke);
			t.Start(HttpContext);
			wait.WaitOne(2000, false);
			return Api(Util.FileResult(Cache, tk));
		}

		[Microsoft.AspNetCore.Mvc.ActionName("ExportQryAsync")]
		public ApiResult ExportQryAsync(int id, int page = 0, int size = 0, bool isAll = false, bool withFile = false, string sort = "", int order = 0, string grp = "", string filter = "", string kw = "", bool withSub = false, string globalFilter="") {
			var tk = st.loginInfo.sesId + "_" + DateTime.Now.Ticks + new Random().Next(1000);
			var wait = new System.Threading.ManualResetEvent(false);
			Action<object> act = (obj) => {
				try {
					var name = DateTime.Now.ToString("yyMMddHHmmss");
					System.IO.MemoryStream stream = CreateListFileForExportQry(id, isAll, withFile, name, sort, order, grp, filter, kw, page, size, withSub, globalFilter);
					if (withFile) {
						Util.SaveFile(Cache, stream, name + ".zip", "application/x-zip-compressed", tk, 100, "", "", "");
					}
					else {
						Util.SaveFile(Cache, stream, name + ".xlsx", "application/excel", tk, 100, "", "", "");
					}
					wait.Set();
				}
				catch (Exception ex) {
					Util.SaveFile(Cache, null, "", "", tk, -1, "", ex.Message, "");
					wait.Set();
				}
			};
			Util.SaveFile(Cache, null, "", "", tk, 0, "", "", "");
			var t = new System.Threading.Thread(act.Invoke);
			t.Start();
			wait.WaitOne(2000, false);
			return Api(Util.FileResult(Cache, tk));
		}

		private System.IO.MemoryStream CreateListFileForExport(string rtId, string name, bool isAll = false, string sort = "", int order = 0, string grp = "", string filter = "", string kw = "", List<string> ids = null, bool attach = false, bool sysCol = false, bool isTodo = false, bool isDone = false, int wftId = 0, string globalFilter="") {
			var dir = Util.SesWorkDir(st) + System.IO.Path.DirectorySeparatorChar + "t" + DateTime.Now.Ticks;
			dir = System.IO.Path.GetFullPath(dir);
			var ds = new System.Data.DataSet();
			var book = new NPOI.XSSF.UserModel.XSSFWorkbook();
			var tbs = GetTmpTables(rtId);
			var hiddenCol = "";
			var tb = tbs[0];
			var dt = isAll ? GetRcForExport(rtId, ref hiddenCol, sort, order, grp, filter, kw, "", attach ? Util.GetLinkFldNames(tb.Fields) : null, isTodo, isDone, wftId, false, globalFilter) :
				GetRcForExport(rtId, ref hiddenCol, sort, order, grp, filter, kw, string.Join(",", ids), attach ? Util.GetLinkFldNames(tb.Fields) : null, isTodo, isDone, wftId, false, globalFilter);
			if (isAll) {
				ids = dt.Rows.Cast<System.Data.DataRow>().Select(m => m.Field<string>("_rcid")).ToList();
			}
			var redColumns = new List<string>();
			if (sysCol) {
				redColumns.Add("_rcid");
				if (tb.Style != CESEnum_TabStyle.Layout) redColumns.Add("_rn");
				if (tb.Style == CESEnum_TabStyle.Report) {
					redColumns.Add("_cn");
				}
			}
			var hiddenCols = hiddenCol.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			var delCols = dt.Columns.Cast<System.Data.DataColumn>().Where(col => Util.IsInner(col.ColumnName) && !redColumns.Contains(col.ColumnName, StringComparer.CurrentCultureIgnoreCase)
				|| hiddenCols.Contains(col.ColumnName, StringComparer.CurrentCultureIgnoreCase)).Select(col => col.ColumnName).ToList();
			foreach (var item in delCols) {
				dt.Columns.Remove(item);
			}
			DealPicLinkFldForExport(dt, tb.Fields, dir, !attach);
			dt.TableName = !string.IsNullOrEmpty(tb.Alias) ? tb.Alias : tb.Name;
			ds.Tables.Add(dt);
			for (int i = 1; i < tbs.Count; i++) {
				tb = tbs[i];
				dt = GetSubForExport(tb, ids, sysCol, attach);
				DealPicLinkFldForExport(dt, tb.Fields, dir, !attach);
				dt.TableName = !string.IsNullOrEmpty(tb.Alias) ? tb.Alias : tb.Name;
				ds.Tables.Add(dt);
			}
			DBHelper.LogAction(st, Util.GetString(mRm, "R83281", "导出数据清单"), Util.GetString(mRm, "R83281", "导出数据清单"), rtId, "", "", CESEnum_LogType.Normal);
			var stream = EsWeb.Utility.ExportUtil.Export2Excel(ds);
			if (attach) {
				var files = new Dictionary<string, System.IO.MemoryStream>();
				if (System.IO.Directory.Exists(dir)) {
					foreach (var file in System.IO.Directory.GetFiles(dir,"*",System.IO.SearchOption.AllDirectories)) {
						files.Add(file.Substring(dir.Length), EsWeb.Utility.ExportUtil.GetMemoryStream(file));
					}
				}
				files.Add(name + ".xlsx", stream);
				stream = EsWeb.Utility.ExportUtil.Zip(files);
				if (System.IO.Directory.Exists(dir)) {
					System.IO.Directory.Delete(dir, true);
				}
			}
			return stream;
		}



	}
}
