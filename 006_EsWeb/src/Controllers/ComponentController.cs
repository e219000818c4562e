/*
 * Serves the designer and admin web API for configurable "standard" objects (auto numbers,
 * dropdowns, lists, trees, 2D barcodes, form controls), their category trees, user data domains,
 * query views, external data sources and table registration, guiding maps, table indexes and
 * backup rows. Almost every action follows one path: create a repository, connect it with the
 * shared session st, load the item by id or create a new one when the id is 0, copy request values
 * onto it, check uniqueness, then Add, Update or Save, reporting failures through EchoError and
 * answering through Api. The private Fill helpers build unsaved items, so the save actions and the
 * preview (Exec) actions share the same mapping from request to item. The nested parameter classes
 * convert between request shapes and stored objects, including coordinate and colour conversions
 * that must stay the inverse of those done when a map is read.
 */
using CLDBCommon;


using VeltaTra;


using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

using Newtonsoft.Json;


using NPOI.SS.Formula;

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing;

using DorveLor;
using System.Drawing.Text;
using EsWeb.Models;
using EsWeb.Utility;



namespace EsWeb.Controllers
{
	/// <summary>
	/// Actions below that carry their own Auth attribute, such as the guiding-map actions, name
	/// roles that differ from this class-level list.
	/// </summary>
	[Auth("Admin,DeptAdmin,Designer")]
	public class ComponentController : ModuleController
	{
		#region 通用对象树
		/// <summary>
		/// 得到对象分类树
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		private MenuItem GetClassTree(CESEnum_StdType type)
		{
			// The returned root is a synthetic node and callers use only its Children. Each class
			// item carries a dot-separated Path of ids, and walking it creates any missing
			// intermediate node, so the item's own node is always the last one on its path.
			// Example: paths "3" and "3.7" give node 3 with child 7; if "3.7" is read first, node
			// 3 is created without a name and gets its Name and Data when item "3" is read.
			MenuItem root = new MenuItem();

			ESStdClassRepo repo1 = new ESStdClassRepo();
			repo1.Connect(st);
			ESStdClass items = repo1.GetAll(type);
			// The loop below dereferences items, so it relies on EchoError leaving the method when
			// the repository returns null.
			if (items == null) { EchoError(repo1); }

			foreach (ESStdClassItem item in items)
			{
				MenuItem mm = root;
				// RemoveEmptyEntries drops empty segments, so a path such as ".3..7." is walked as
				// ["3", "7"] and never yields a node with an empty id.
				var ids = item.Path.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < ids.Length; i++)
				{
					var key = ids[i];
					var imm = mm.Children.Where(m => m.Id == key).FirstOrDefault();
					if (imm == null)
					{
						// An intermediate node takes its Type from whichever item first passed
						// through it; all items come from one StdType here, so the type is the
						// same for every node.
						imm = new MenuItem()
						{
							Id = key,
							Type = item.StdType.ToString().ToLower()
						};
						mm.Children.Add(imm);
					}
					mm = imm;
				}
				mm.Name = item.Name;
				mm.Data = item.Path;
			}
			return root;
		}
		/// <summary>
		/// 得到对象类型的分类树
		/// </summary>
		/// <param name="stdType"></param>
		/// <returns></returns>
		public ApiResult GetStdClassTree(int stdType = 0)
		{
			// The integer from the request is cast straight to the enum without a range check, and
			// only the root's children are returned.
			var data = GetClassTree((CESEnum_StdType)stdType).Children;
			return Api(new { treeItems = data });
		}
		/// <summary>
		/// 得到标准对象一级目录
		/// </summary>
		/// <returns></returns>
		public ApiResult GetStdMenu()
		{
			// These six top-level menus are always present; the rest are appended by comparing the
			// login's feature level as an integer, which relies on the feature enum values rising
			// with the edition.
			List<string> roots = new List<string>() { nameof(CESEnum_StdType.StdSysVar), nameof(CESEnum_StdType.StdAutoId), nameof(CESEnum_StdType.StdDropDown), nameof(CESEnum_StdType.StdList), nameof(CESEnum_StdType.StdTree), nameof(CESEnum_StdType.StdDynamic) };
			// Feature levels nest: at ESMobile_Asset or above the barcode and info-collection
			// menus are added, then signature at ESMobile_BMS or above and OCR plus form control
			// at ESMobile_Ext or above. A level above ESMobile_Trial but below ESMobile_Asset gets
			// only info collection.
			if (st.loginInfo.feature >= (int)CESEnum_Feature.ESMobile_Asset)
			{
				roots.Add(nameof(CESEnum_StdType.Std2dBarcode));
				roots.Add(nameof(CESEnum_StdType.StdInfoCollection));
				if (st.loginInfo.feature >= (int)CESEnum_Feature.ESMobile_BMS)
				{
					roots.Add(nameof(CESEnum_StdType.StdSignature));
				}
				if (st.loginInfo.feature >= (int)CESEnum_Feature.ESMobile_Ext)
				{
					roots.Add(nameof(CESEnum_StdType.StdOCR));
					roots.Add(nameof(CESEnum_StdType.StdFormControl));
				}
			}
			else if (st.loginInfo.feature > (int)CESEnum_Feature.ESMobile_Trial)
			{
				roots.Add(nameof(CESEnum_StdType.StdInfoCollection));
			}
			var data = new MenuItem();
			foreach (string str in roots)
			{
				// Id keeps the enum member name, and Data holds the parsed enum value, matched
				// case-insensitively, so the client can send it back as a type.
				data.Children.Add(new MenuItem()
				{
					Id= str,
					Type = "ROOT",
					Data = Enum.Parse(typeof(CESEnum_StdType), str, true)
				});
			}
			ESStdClassRepo repo1 = new ESStdClassRepo();
			repo1.Connect(st);
			// All class items of every type are read in one call; each is then attached under the
			// root whose Id matches its StdType name, ignoring case.
			ESStdClass items = repo1.GetAll("");
			if (items == null) { EchoError(repo1); }

			foreach (ESStdClassItem item in items)
			{
				var root = data.Children.Where(m => m.Id.ToLower() == item.StdType.ToString().ToLower()).FirstOrDefault();
				// Classes whose type has no root menu, because the feature level did not add it,
				// are silently left out of the result.
				if (root != null)
				{
					MenuItem mm = root;
					var ids = item.Path.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < ids.Length; i++)
					{
						var key = ids[i];
						var imm = mm.Children.Where(m => m.Id == key).FirstOrDefault();
						if (imm == null)
						{
							imm = new MenuItem()
							{
								Id = key,
								Type = item.StdType.ToString().ToLower()
							};
							mm.Children.Add(imm);
						}
						mm = imm;
					}
					mm.Name = item.Name;
					mm.Data = item.Path;
				}
			}
			return Api(data.Children);
		}
		/// <summary>
		/// 保存标准对象的分类
		/// </summary>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="parent"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public ApiResult SaveStdClass(string name, int parent, int type, int id = 0)
		{
			// The name is validated and normalised before it is compared with the stored name, so
			// the unchanged-item check below uses the cleaned value.
			name = ApiValid.ValidClassName(name);
			ESStdClassRepo repo1 = new ESStdClassRepo();
			repo1.Connect(st);
			// Id 0 creates a new class of the requested type; an existing class keeps its stored
			// StdType, although the request's type is still used for the uniqueness check.
			var item = id != 0 ? repo1.GetOne(id) : new ESStdClassItem() { StdType = (CESEnum_StdType)type };
			if (item == null) { EchoError(repo1); }

			// 地方不变，则无处理
			if (item.Name == name && item.SuperId == parent) { return Api(); }
			// Uniqueness is scoped to the target parent and type, so the same name may exist under
			// another parent.
			if (!repo1.CheckUnique(parent, type, name)) { EchoError(repo1); }

			item.Name = name;
			item.SuperId = parent;
			// Save takes the item by ref, so the repository may hand back a different instance,
			// for example one carrying a newly assigned id.
			if (!repo1.Save(ref item)) { EchoError(repo1); }

			return Api();
		}
		/// <summary>
		/// 同级目录排序
		/// </summary>
		/// <param name="id"></param>
		/// <param name="subs"></param>
		/// <returns></returns>
		public ApiResult SortStdClass(int id, int parent, string subs, int type)
		{
			// Moves the class under the given parent if it is not already there, then hands the
			// sibling order string subs to the repository as received.
			ESStdClassRepo repo1 = new ESStdClassRepo();
			repo1.Connect(st);
			var item = repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }
			// 移动目录
			if (item.SuperId != parent)
			{
				// The name is checked against the new parent only when the class actually moves; a
				// pure reorder skips the check.
				if (!repo1.CheckUnique(parent, type, item.Name)) { EchoError(repo1); }
				item.SuperId = parent;
				if (!repo1.Save(ref item)) { EchoError(repo1); }
			}
			// Reordering runs even after a move, so the moved class is both reparented and
			// positioned in one request.
			if (!repo1.UpdateSubOrder(id, subs, type)) { EchoError(repo1); }
			return Api();
		}
		/// <summary>
		/// 删除一个分类
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public ApiResult DeleteStdClass(int id)
		{
			// Deletion is delegated entirely to the repository; whatever it refuses is reported
			// through EchoError.
			ESStdClassRepo repo1 = new ESStdClassRepo();
			repo1.Connect(st);
			if (!repo1.DeleteItem(id)) { EchoError(repo1); }

			return Api();
		}
		#endregion

		#region 标准管理
		/// <summary>
		/// 得到对象列表根据类型
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public ApiResult GetStdAll(CESEnum_StdType type, int parent)
		{
			// Types with a dedicated repository return their own column set filtered by category;
			// system variables, signatures, OCR and info collection share the generic listing and
			// ignore parent; any other value, including StdDynamic, falls back to the dynamic
			// listing.
			switch (type)
			{
				case CESEnum_StdType.StdAutoId:
					return GetListStdAutoId(parent);
				case CESEnum_StdType.StdDropDown:
					return GetListStdDropdown(parent);
				case CESEnum_StdType.StdTree:
					return GetListStdTree(parent);
				case CESEnum_StdType.StdList:
					return GetListStdList(parent);
				case CESEnum_StdType.Std2dBarcode:
					return GetListStdBarCode(parent);
				case CESEnum_StdType.StdSysVar:
				case CESEnum_StdType.StdSignature:
				case CESEnum_StdType.StdOCR:
				case CESEnum_StdType.StdInfoCollection:
					return GetListStd(type);
				case CESEnum_StdType.StdFormControl:
					return GetListStdFormControl(parent);
				default:
					return GetListStd(CESEnum_StdType.StdDynamic);
			}
		}

		private ApiResult GetListStd(CESEnum_StdType type)
		{
			// The generic repository is filtered by object type and by the current designer's
			// UserId.
			ESFillStdRepo repo1 = new ESFillStdRepo();
			var filter = new CESType_FilterDropdown
			{
				stdType = type,
				DesignerId = UserId,
				StdTypeIsExcludeFilter = false
			};
			repo1.Connect(st);
			var dts = repo1.GetAll(filter);
			if (dts == null) { EchoError(repo1); }

			// Projects each row to a fixed set of columns so that only these properties are
			// serialised to the client.
			var vals = from t in dts select new
			{
				t.Id,
				t.Name,
				t.StdType,
				t.BuiltIn,
				t.BuiltInId,
				t.ClassFullName,
				t.ClassId,
				t.CreUName,
				t.UpdUName,
				t.UpdTime,
				t.DtName,
			};

			return Api(vals);
		}

		/// <summary>
		/// 得到标准自动编号列表
		/// </summary>
		/// <param name="classId">分类Id</param>
		/// <returns></returns>
		private ApiResult GetListStdAutoId(int classId = 0)
		{
			ESStdAutoIdRepo repo1 = new ESStdAutoIdRepo();
			repo1.Connect(st);
			// For auto numbers the row type and built-in flag are not read from the data: StdType
			// is always StdAutoId and BuiltIn always false.
			var vals = from t in repo1.GetList(UserId, classId)
					   select new
					   {
						   t.Id,
						   t.Name,
						   StdType = CESEnum_StdType.StdAutoId,
						   BuiltIn = false,
						   t.Pattern,
						   t.Reuse,
						   t.ClassFullName,
						   t.ClassId,
						   t.CreUName,
						   t.UpdUName,
						   t.UpdTime
					   };
			return Api(vals);
		}


		/// <summary>
		/// 得到标准对话框列表
		/// </summary>
		/// <param name="classId">分类Id</param>
		/// <returns></returns>
		private ApiResult GetListStdDropdown(int classId = 0)
		{
			ESStdDropdownRepo repo1 = new ESStdDropdownRepo();
			repo1.Connect(st);

			var filter = new CESType_FilterDropdown
			{
				DesignerId = UserId,
				StdTypeIsExcludeFilter = false,
				ClassId = classId
			};

			// Dropdown rows have StdType fixed to StdDropDown rather than taken from the stored
			// object.
			var vals = from t in repo1.GetAll(filter, false)
					   select new
					   {
						   t.Id,
						   t.Name,
						   StdType = CESEnum_StdType.StdDropDown,
						   t.BuiltIn,
						   t.DtName,
						   t.ClassFullName,
						   t.ClassId,
						   t.CreUName,
						   t.UpdUName,
						   t.UpdTime
					   };
			return Api(vals);
		}

		/// <summary>
		/// 得到标准目录树列表
		/// </summary>
		/// <param name="classId">分类Id</param>
		/// <returns></returns>
		private ApiResult GetListStdTree(int classId = 0)
		{
			ESStdTreeRepo repo1 = new ESStdTreeRepo();
			repo1.Connect(st);

			var filter = new CESType_FilterDropdown
			{
				DesignerId = UserId,
				StdTypeIsExcludeFilter = false,
				ClassId = classId
			};

			var vals = from t in repo1.GetAll(filter, false)
					   select new
					   {
						   t.Id,
						   t.Name,
						   t.BuiltIn,
						   t.StdType,
						   t.DtName,
						   t.ClassFullName,
						   t.ClassId,
						   t.CreUName,
						   t.UpdUName,
						   t.UpdTime
					   };
			return Api(vals);
		}
		/// <summary>
		/// 得到标准清单列表
		/// </summary>
		/// <param name="classId">分类Id</param>
		/// <returns></returns>
		private ApiResult GetListStdList(int classId = 0)
		{
			ESStdListRepo repo1 = new ESStdListRepo();
			repo1.Connect(st);

			var filter = new CESType_FilterDropdown
			{
				DesignerId = UserId,
				StdTypeIsExcludeFilter = false,
				ClassId = classId
			};

			var vals = from t in repo1.GetAll(filter, false)
					   select new
					   {
						   t.Id,
						   t.Name,
						   t.BuiltIn,
						   t.StdType,
						   t.DtName,
						   t.ClassFullName,
						   t.ClassId,
						   t.CreUName,
						   t.UpdUName,
						   t.UpdTime
					   };
			return Api(vals);
		}

		/// <summary>
		/// 得到标准列表
		/// </summary>
		/// <param name="classId">分类Id</param>
		/// <returns></returns>
		private ApiResult GetListStdBarCode(int classId = 0)
		{
			ESStd2dBarCodeRepo repo1 = new ESStd2dBarCodeRepo();
			repo1.Connect(st);

			var filter = new CESType_FilterDropdown
			{
				DesignerId = UserId,
				StdTypeIsExcludeFilter = false,
				ClassId = classId
			};

			// Besides the common columns, barcode rows expose the part count, a readable
			// description of the split characters built by MakeSymbolCharsDesc, and the
			// pure-barcode flag.
			var vals = from t in repo1.GetAll(filter)
					   select new
					   {
						   t.Id,
						   t.Name,
						   t.CodeType,
						   t.PartNum,
						   CodeValue = t.MakeSymbolCharsDesc(t.SplitChars),
						   t.PartsDesc,
						   t.BuiltIn,
						   t.BuiltInId,
						   t.StdType,
						   t.DtName,
						   t.ClassFullName,
						   t.ClassId,
						   t.CreUName,
						   t.UpdUName,
						   t.UpdTime,
						   t.PureBarcode
					   };
			return Api(vals);
		}
		/// <summary>
		/// 得到标准列表
		/// </summary>
		/// <param name="classId">分类Id</param>
		/// <returns></returns>
		private ApiResult GetListStdFormControl(int classId = 0)
		{
			ESStdFormControlRepo repo1 = new ESStdFormControlRepo();
			repo1.Connect(st);

			var filter = new CESType_FilterDropdown
			{
				DesignerId = UserId,
				StdTypeIsExcludeFilter = false,
				ClassId = classId
			};

			// Form-control rows have StdType fixed to StdFormControl and, unlike the other lists,
			// no BuiltIn column.
			var vals = from t in repo1.GetAll(filter, false)
					   select new
					   {
						   t.Id,
						   t.Name,
						   StdType = CESEnum_StdType.StdFormControl,
						   t.DtName,
						   t.ClassFullName,
						   t.ClassId,
						   t.CreUName,
						   t.UpdUName,
						   t.UpdTime
					   };
			return Api(vals);
		}
		#endregion

		#region 标准自动编号
		/// <summary>
		/// 向前台界面返回标准自动编号
		/// </summary>
		/// <param name="id">自动编号Id，为0则新建</param>
		/// <returns></returns>
		public ApiResult GetStdAutoId(int id = 0)
		{
			// Returns the auto number with its category tree; an existing number also gets its
			// free ids and per-prefix maximum numbers.
			var vals1 = GetClassTree(CESEnum_StdType.StdAutoId).Children;

			ESStdAutoIdRepo repo1 = new ESStdAutoIdRepo();
			repo1.Connect(st);
			var item = id != 0 ? repo1.GetOne(id) : new ESStdAutoId();
			if (item == null) { EchoError(repo1); }

			var dt = new
			{
				item.Id,
				item.Name,
				item.ClassId,
				Sample = item.Sample,
				item.Pattern,
				item.Reuse,
				canUpd = item.Id == 0 || item.OtherCanUpd,
				parts = item.Parts,
			};
			// A new number has no issued values, so the free-id and maximum lookups are skipped.
			if (dt.Id == 0)
			{
				return Api(new { dt, multi_cls = vals1 });
			}

			// Free ids arrive as one comma-separated string; empty segments are dropped and each
			// value is wrapped as { id }. Example: "A001,,A005" gives two entries.
			var ret = repo1.GetFreeIds(ref item);

			var vals2 = from t in ret.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries) select new { id = t };
			var vals3 = new List<object>();
			var xml = repo1.GetMaxNumbers(ref item);
			// A null or empty answer is treated as an error; the literal "fail" is not, and it
			// simply leaves the maximum list empty.
			if (string.IsNullOrEmpty(xml)) { EchoError(repo1); }

			if (xml != "fail" && xml != "")
			{
				var doc = new XmlDocument();
				doc.LoadXml(xml);
				// Every child of the XML root is cast to XmlElement and read for its prefix and
				// maxNum attributes, so the root is expected to hold element children only.
				vals3.AddRange(from XmlElement t in doc.DocumentElement.ChildNodes select new { prefix = t.GetAttribute("prefix"), maxNum = t.GetAttribute("maxNum") });
			}
			return Api(new { dt, multi_cls = vals1, freeIds = vals2, maxBoundary = vals3 });
		}

		/// <summary>
		/// 获取标准自动编号的样本
		/// </summary>
		/// <param name="id">自动编号Id</param>
		/// <param name="parts">编号组成部分</param>
		/// <returns></returns>
		public ApiResult GetStdAutoIdSample(int id, List<IdPartParam> parts)
		{
			// Builds a throw-away number from the submitted parts, in request order, so the client
			// can preview the pattern before saving; nothing is stored.
			ESStdAutoIdRepo repo1 = new ESStdAutoIdRepo();
			repo1.Connect(st);
			var item = new ESStdAutoId();

			if (parts != null)
			{
				foreach (var part in parts)
				{
					item.AddPart(new CESType_IdPart
					{
						PartType = part.PartType,
						FixText = part.FixText,
						NumLen = part.NumLen,
						SysVar = part.SysVar,
						YmdStyle = part.YmdStyle,
						PartId = part.PartId,
					});
				}
			}
			// A null sample means the repository failed; an empty string is returned to the client
			// as a valid sample.
			string sample = repo1.GetSample(ref item);
			if (sample == null) { EchoError(repo1); }

			return Api(new { value = sample });
		}

		/// <summary>
		/// 保存标准自动编号
		/// </summary>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="parent"></param>
		/// <param name="pattern"></param>
		/// <param name="reuse"></param>
		/// <param name="otherCanUpd"></param>
		/// <param name="parts"></param>
		/// <returns></returns>
		public ApiResult SaveStdAutoId(int id, string name, int parent, string pattern, int reuse, bool otherCanUpd, List<IdPartParam> parts)
		{
			// Every editable property is overwritten from the request; the parts are cleared first
			// and re-added in request order, so a null parts list saves the number with no parts
			// at all.
			ESStdAutoIdRepo repo1 = new ESStdAutoIdRepo();
			repo1.Connect(st);

			var item = id != 0 ? repo1.GetOne(id) : new ESStdAutoId();
			if (item == null) { EchoError(repo1); }
			item.Name = Util.ClearCrLf(name);
			item.ClassId = parent;
			item.Reuse = (CESEnum_IdReuse)reuse;
			item.OtherCanUpd = otherCanUpd;
			item.Pattern = pattern;
			item.ClearParts();
			if (parts != null)
			{
				foreach (var part in parts)
				{
					item.AddPart(new CESType_IdPart
					{
						PartType = part.PartType,
						FixText = part.FixText,
						NumLen = part.NumLen,
						SysVar = part.SysVar,
						YmdStyle = part.YmdStyle,
						PartId = part.PartId,
					});
				}
			}
			// Structural validation runs on the item itself before the repository's uniqueness
			// check, and its error is reported from the item.
			if (!item.CheckValid()) { EchoError(item); }
			string errmsg = "";
			if (!repo1.CheckUnique(item, ref errmsg))
			{
				EchoError(-1, errmsg);
			}
			// The choice between Add and Update uses item.Id as loaded, which equals the id
			// argument for both the existing and the new case.
			if (item.Id == 0)
			{ if (!repo1.Add(ref item)) { EchoError(repo1); } }
			else
			{ if (!repo1.Update(ref item)) { EchoError(repo1); } }
			return Api();
		}

		/// <summary>
		/// 删除自动编号的空闲值
		/// </summary>
		/// <param name="id"></param>
		/// <param name="codes"></param>
		/// <returns></returns>
		public ApiResult DeleteStdAutoIdFree(int id, string[] codes)
		{
			ESStdAutoIdRepo repo1 = new ESStdAutoIdRepo();
			repo1.Connect(st);

			// Codes are deleted one at a time; when one fails, the codes before it have already
			// been deleted.
			foreach (var str in codes)
			{
				if (!repo1.DelFreeId(str, id)) { EchoError(repo1); }
			}
			return Api();
		}


		/// <summary>
		/// 设置自动编号最大值边界
		/// </summary>
		/// <param name="id"></param>
		/// <param name="max"></param>
		/// <returns></returns>
		public ApiResult SetStdAutoIdMax(int id, Dictionary<string, int> max)
		{
			// Each key of max is a number prefix, as listed by maxBoundary in GetStdAutoId, and
			// each value is the new starting point passed to ResetStartNo.
			ESStdAutoIdRepo repo1 = new ESStdAutoIdRepo();
			repo1.Connect(st);
			var item = repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }
			foreach (var k in max.Keys)
			{
				if (!repo1.ResetStartNo(item, k, max[k])) { EchoError(repo1); }
			}
			return Api();
		}
		#endregion

		public ApiResult GetDtDef(int id = 0, string name = "", bool withRts = false)
		{
			// Resolves the table by id, or by name when the id is 0, and returns its simplified
			// definition.
			return Api(_GetDtDef(id, name, withRts));
		}

		/// <summary>
		/// 得到一批数据表定义对象
		/// </summary>
		/// <param name="ids">指定数据表Id清单</param>
		/// <param name="names">指定数据表Name清单</param>
		/// <param name="withRts">返回参照数据表列表信息</param>
		/// <returns></returns>
		public ApiResult GetDtsDef(List<int> ids, List<string> names, bool withRts = false)
		{
			// ids takes precedence over names; when both are null an empty result is returned. The
			// queries are lazy, so each _GetDtDef call runs while Api enumerates the result.
			if (ids != null)
			{
				var vals = from t in ids select _GetDtDef(t, "", withRts);
				return Api(vals);
			}
			else if (names != null)
			{
				var vals = from t in names select _GetDtDef(0, t, withRts);
				return Api(vals);
			}
			return Api();
		}

		/// <summary>
		/// 得到一个规整数据表定义对象
		/// </summary>
		/// <param name="id">指定数据表Id</param>
		/// <param name="name">指定数据表名称</param>
		/// <param name="withRts">表Id优于表名，必须确定一个，不能两个都为空</param>
		/// <returns></returns>
		private object _GetDtDef(int id = 0, string name = "", bool withRts = false)
		{
			// A non-zero id wins over name; withRts asks the repository to also load the
			// referencing-table information.
			ESDBTableRepo repo1 = new ESDBTableRepo();
			repo1.Connect(st);
			var tbl = id != 0 ? repo1.GetOne(id, true, withRts) : repo1.GetOne(name, true, withRts);
			if (tbl == null) { EchoError(repo1); }

			// The st property is the comma-separated list of referencing table ids with empty
			// entries and duplicates removed, keeping first-seen order: "4,,7,4" becomes "4,7".
			// Each field also gets preExpr in the form Table.Field for use in expressions.
			return new
			{
				tbl.Name,
				tbl.Id,
				st = string.Join(",", tbl.MapByRtIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Distinct()),
				flds = from f in tbl.Fields
					   select new
					   {
						   f.Id,
						   f.Name,
						   f.BaseType,
						   f.DataType,
						   f.InnerType,
						   f.IsVirtual,
						   preExpr = tbl.Name + "." + f.Name,
					   },
			};
		}
		private ESStdTrees GetTreeList(int classId = 0, bool withDetail = false)
		{
			// Lists the trees visible to the current designer, optionally limited to one category;
			// withDetail is passed through so callers that need style fields can request them.
			ESStdTreeRepo repo1 = new ESStdTreeRepo();
			repo1.Connect(st);

			var filter = new CESType_FilterDropdown
			{
				ClassId = classId,
				DesignerId = UserId,
				NotMultiFlds = false,
			};
			var items = repo1.GetAll(filter, withDetail);
			if (items == null) { EchoError(repo1); }
			return items;
		}
		#region 标准对话框
		/// <summary>
		/// 返回标准对话框
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public ApiResult GetStdDropdown(int id = 0)
		{
			// Returns the dropdown, its category tree and, for table-backed dropdowns (DsType 1),
			// the source table definition; for any other source ds is null.
			var vals1 = GetClassTree(CESEnum_StdType.StdDropDown).Children;

			ESStdDropdownRepo repo1 = new ESStdDropdownRepo();
			repo1.Connect(st);
			var item = id != 0 ? repo1.GetOne(id) : new ESStdDropdown();
			if (item == null) { EchoError(repo1); }
			var ds = item.Ds.DsType == 1 ? _GetDtDef(item.Ds.DtId) : null;
			var dt = new
			{
				item.Id,
				item.Name,
				item.ClassId,
				valSet = item.ValSet,
				orderFldId = item.OrderFldId,
				orderFldName = item.OrderFldName,
				vFldId = item.VFldId,
				vFldName = item.VFldName,
				item.OrderType,
				item.BuiltIn,
				canUpd = item.Id == 0 || item.OtherCanDesign,
				ds = new DsParam
				{
					DsType = item.Ds.DsType,
					UseIsNull = item.Ds.UseIsNull,
					DtName = item.Ds.DtName,
					DtId = item.Ds.DtId,
					DtFilter = item.Ds.DtFilter,
				}
			};

			return Api(new { stStdDropdown = dt, multi_cls = vals1, ds });
		}

		/// <summary>
		/// 保存标准对话框
		/// </summary>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="parent"></param>
		/// <param name="vFldId"></param>
		/// <param name="vFldName"></param>
		/// <param name="orderFldId"></param>
		/// <param name="orderFldName"></param>
		/// <param name="orderType"></param>
		/// <param name="otherCanUpd"></param>
		/// <param name="valSet"></param>
		/// <param name="ds"></param>
		/// <returns></returns>
		public ApiResult SaveStdDropdown(int id, string name, int parent,
			int vFldId, string vFldName, int orderFldId, string orderFldName, int orderType, bool otherCanUpd, List<ValSetParam> valSet, DsParam ds)
		{
			// ValSet is always cleared. A fixed-value dropdown (DsType 0) is refilled from valSet,
			// while a table-backed one takes the field, order and data-source settings, so
			// switching to a table source discards the old fixed values.
			ESStdDropdownRepo repo1 = new ESStdDropdownRepo();
			repo1.Connect(st);
			var item = id != 0 ? repo1.GetOne(id) : new ESStdDropdown();
			if (item == null) { EchoError(repo1); }

			item.Name = Util.ClearCrLf(name);
			item.ClassId = parent;
			item.OtherCanDesign = otherCanUpd;
			item.ValSet.Clear();
			item.Ds.DsType = ds.DsType;
			if (item.Ds.DsType == 0)
			{
				// Fixed values are stored exactly as sent; the form-control save below trims them
				// instead.
				item.ValSet.AddRange(from t in valSet select new CESType_StdValItem { Val = t.Val });
			}
			else
			{
				// These settings are copied only for table-backed sources; saving a fixed-value
				// dropdown leaves the previously stored field and table settings untouched.
				item.VFldId = vFldId;
				item.VFldName = vFldName;
				item.OrderFldId = orderFldId;
				item.OrderFldName = orderFldName;
				item.OrderType = (CESEnum_OrdType)orderType;
				item.Ds.DsType = ds.DsType;
				item.Ds.DtFilter = ds.DtFilter;
				item.Ds.DtId = ds.DtId;
				item.Ds.DtName = ds.DtName;

				item.Ds.DtFilterSpec = ds.DtFilterSpec;
				item.Ds.IsDistinct = ds.IsDistinct;
				item.Ds.UseIsNull = ds.UseIsNull;
			}
			string errmsg = "";
			// A uniqueness failure reports the repository's message with code -1 rather than the
			// repository error.
			if (!repo1.CheckUnique(item, ref errmsg))
			{
				EchoError(-1, errmsg);
			}
			if (item.Id == 0)
			{
				if (!repo1.Add(ref item))
				{ EchoError(repo1); }
			}
			else
			{ if (!repo1.Update(ref item)) { EchoError(repo1); } }
			return Api();
		}
		#endregion

		#region 标准控件列表
		/// <summary>
		/// 得到标准下拉列表对象
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public ApiResult GetStdFormControl(int id = 0)
		{
			// Mirrors GetStdDropdown with the extra control type, row limit and split character;
			// note the result key stAssetCategory, which the client reads.
			var vals1 = GetClassTree(CESEnum_StdType.StdFormControl).Children;
			ESStdFormControlRepo repo1 = new ESStdFormControlRepo();
			repo1.Connect(st);
			var item = id != 0 ? repo1.GetOne(id) : new ESStdFormControl();
			if (item == null) { EchoError(repo1); }
			var ds = item.Ds.DsType == 1 ? _GetDtDef(item.Ds.DtId) : null;
			var dt = new
			{
				item.Id,
				item.Name,
				item.ClassId,
				valSet = item.ValSet,
				orderFldId = item.OrderFldId,
				orderFldName = item.OrderFldName,
				vFldId = item.VFldId,
				vFldName = item.VFldName,
				item.OrderType,
				canUpd = item.Id == 0 || item.OtherCanDesign,
				controlType = item.ControlType,
				maxOfRow = item.MaxOfRow,
				splitChar = item.SplitChar,
				ds = new DsParam
				{
					DsType = item.Ds.DsType,
					UseIsNull = item.Ds.UseIsNull,
					DtName = item.Ds.DtName,
					DtId = item.Ds.DtId,
					DtFilter = item.Ds.DtFilter,
				}
			};

			return Api(new { stAssetCategory = dt, multi_cls = vals1, ds });
		}

		/// <summary>
		/// 保存标准下拉列表
		/// </summary>
		/// <returns></returns>
		public ApiResult SaveStdFormControl(int id, string name, int parent,
			int vFldId, string vFldName, bool otherCanUpd, int controlType, int maxOfRow, List<ValSetParam> valSet, DsParam ds, int orderFldId = 0, string orderFldName = "", int orderType = 0, string splitChar = ",")
		{
			ESStdFormControlRepo repo1 = new ESStdFormControlRepo();
			repo1.Connect(st);
			var item = id != 0 ? repo1.GetOne(id) : new ESStdFormControl();
			if (item == null) { EchoError(repo1); }

			item.Name = Util.ClearCrLf(name);
			item.ClassId = parent;
			item.OtherCanDesign = otherCanUpd;
			// controlType and orderType are cast from plain integers without range checks.
			item.ControlType = (CESEnum_StdFormControlType)controlType;
			item.MaxOfRow = maxOfRow;
			// splitChar defaults to "," when the client omits it.
			item.SplitChar = splitChar;
			item.ValSet.Clear();
			item.Ds.DsType = ds.DsType;
			if (item.Ds.DsType == 0)
			{
				// Fixed values are null-safe and trimmed: " A " is stored as "A" and null as an
				// empty string.
				item.ValSet.AddRange(from t in valSet select new CESType_StdValItem { Val = t.Val == null ? "" : t.Val.Trim() });
			}
			else
			{
				item.VFldId = vFldId;
				item.VFldName = vFldName;
				item.OrderFldId = orderFldId;
				item.OrderFldName = orderFldName;
				item.OrderType = (CESEnum_OrdType)orderType;
				item.Ds.DsType = ds.DsType;
				item.Ds.DtFilter = ds.DtFilter;
				item.Ds.DtId = ds.DtId;
				item.Ds.DtName = ds.DtName;

				item.Ds.DtFilterSpec = ds.DtFilterSpec;
				item.Ds.IsDistinct = ds.IsDistinct;
				item.Ds.UseIsNull = ds.UseIsNull;
			}
			string errmsg = "";
			if (!repo1.CheckUnique(item, ref errmsg))
			{
				EchoError(-1, errmsg);
			}
			if (item.Id == 0)
			{
				if (!repo1.Add(ref item))
				{ EchoError(repo1); }
			}
			else
			{ if (!repo1.Update(ref item)) { EchoError(repo1); } }
			return Api();
		}
		#endregion

		#region 标准统计表
		/// <summary>
		/// Builds a list object from the request without saving it; id 0 creates a new one. The
		/// data source is always forced to a table (DsType 1), and the list fields are cleared and
		/// re-added in request order.
		/// </summary>
		private ESStdList FillStdList(int id, DsParam ds,
			bool otherCanUpd, bool showByFilter, bool distinct, bool byPage, CESEnum_ListGrpType grpType,
			List<StdListFldParam> flds, bool repeatSel, int pageSize, int qryType = 0, bool thumbShowInGrid = false, bool mouseEnterShowPic=false)
		{
			ESStdListRepo repo1 = new ESStdListRepo();
			repo1.Connect(st);

			var item = id == 0 ? new ESStdList() : repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			item.Ds.DtId = ds.DtId;
			item.Ds.DtName = ds.DtName;
			item.Ds.DsType = 1;
			item.Ds.DtFilter = ds.DtFilter;
			item.Ds.UseIsNull = ds.UseIsNull;
			item.OtherCanDesign = otherCanUpd;
			item.Distinct = distinct;
			item.ShowByFilter = showByFilter;
			// The request says byPage while the object stores the inverse, NoPage.
			item.NoPage = !byPage;
			item.GrpType = grpType;
			item.RepeatSel = repeatSel;
			item.PageSize = pageSize;
			item.QryType = (CESEnum_StdListQryType)qryType;
			item.ThumbShowInGrid = thumbShowInGrid;
			item.MouseEnterShowPic = mouseEnterShowPic;
			item.ClearListFld();
			foreach (var f in flds)
			{
				var cc = new CESType_ListFld
				{
					FldId = f.FldId,
					FldName = f.FldName,
					OrdType = f.OrdType,
					Hidden = f.Hidden,
					IsReturnText = f.IsReturnText,
					DispName = f.DispName,
					DispTotal = f.DispTotal
				};
                // Grouping flags are copied only when the list has grouping; tree data only when
                // the group type is STD_TREE_GRP and the field names a tree; otherwise the field
                // carries neither.
                if (item.HasGrp)
                {
					cc.IsGrp = f.IsGrp;
				}
                else if (item.GrpType == CESEnum_ListGrpType.STD_TREE_GRP && f.TreeId != 0)
                {
					cc.TreeId = f.TreeId;
					cc.TreeFldId = f.TreeFldId;
					cc.TreeName = f.TreeName;
				}
				item.AddListFld(cc);
			}
			return item;
		}
		/// <summary>
		/// 得到数据集合SQL
		/// </summary>
		/// <param name="ds"></param>
		/// <param name="otherCanUpd"></param>
		/// <param name="distinct"></param>
		/// <param name="flds"></param>
		/// <returns></returns>
		public ApiResult GetStdListSql(DsParam ds, bool otherCanUpd, bool showByFilter, bool distinct, bool byPage, CESEnum_ListGrpType grpType,
			List<StdListFldParam> flds, bool repeatSel, int pageSize)
		{
			// 执行SQL
			var item = FillStdList(0, ds, otherCanUpd, showByFilter, distinct, byPage, grpType, flds, repeatSel, pageSize);
			var sql = item.GetSql(st);

			// 不返回Ok，因此返回XML，再创建json，xml节点，属性解析会出现混淆
			XmlDocument doc = new XmlDocument();
			// LoadXml throws if GetSql returns something that is not XML; the root's sql attribute
			// is required by the next line.
			doc.LoadXml(sql);
			sql = doc.DocumentElement.Attributes["sql"].Value;

			return Api(new { sql });
		}

		public ApiResult ExecStdList(DsParam ds, bool otherCanUpd, bool showByFilter, bool distinct, bool byPage,
			CESEnum_ListGrpType grpType, List<StdListFldParam> flds, bool repeatSel, int pageSize)
		{
			// 执行SQL
			var item = FillStdList(0, ds, otherCanUpd, showByFilter, distinct, byPage, grpType, flds, repeatSel, pageSize);
			ESStdListRepo repo1 = new ESStdListRepo();
			repo1.Connect(st);
			item.GetSql(st);
			// An unpaged list uses page size 0, and the preview always reports page 1.
			pageSize = item.NoPage ? 0 : pageSize;
			int total = 0;
			var rs = repo1.Execute(item, ref total, pageSize);
			if (rs == null) { EchoError(repo1); }

			var dt = rs.ToDataTable();
			var vals = Util.MakeDataPage(dt, 1, pageSize, total);
			return Api(vals);
		}

		public ApiResult ExecStdDropDown(int stdId)
		{
			// Runs a saved dropdown and returns its rows with its name, for the designer's
			// preview.
			ESStdDropdownRepo repo1 = new ESStdDropdownRepo();
			repo1.Connect(st);
			var item = repo1.GetOne(stdId);
			if (item == null) { EchoError(repo1); }
			var rs = repo1.Execute(item);
			if (rs == null) { EchoError(repo1); }

			return Api(new { dt = rs.ToDataTable(), stName = item.Name });
		}

		public ApiResult ExecStdFormControl(int stdId)
		{
			// Same preview as ExecStdDropDown, for a saved form control.
			ESStdFormControlRepo repo1 = new ESStdFormControlRepo();
			repo1.Connect(st);
			var item = repo1.GetOne(stdId);
			if (item == null) { EchoError(repo1); }
			var rs = repo1.Execute(item);
			if (rs == null) { EchoError(repo1); }

			return Api(new { dt = rs.ToDataTable(), stName = item.Name });
		}

		/// <summary>
		/// 得到标准统计表
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public ApiResult GetStdList(int id = 0)
		{
			// Returns the list, the category tree, the source table definition and every visible
			// tree with the fields a tree-grouped column can bind to.
			var vals1 = GetClassTree(CESEnum_StdType.StdList).Children;

			ESStdListRepo repo1 = new ESStdListRepo();
			repo1.Connect(st);
			var item = id == 0 ? new ESStdList() : repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			var ds = item.Ds.DsType == 1 ? _GetDtDef(item.Ds.DtId) : null;
			var treeItems = new List<object>();
			// All categories are read with detail, because the style-specific field ids below come
			// from the detailed tree objects.
			var treeList = GetTreeList(withDetail: true);

			foreach (ESStdTree tree in treeList)
			{
				var ll = new
				{
					tree.Id,
					tree.Name,
					tree.Style,
					flds = new List<object>(),
				};
				// The fields offered depend on the tree style: TREE_TABLE offers display (f=0) and
				// code (f=1); MULTI_NODE offers only its last grade field (f=2); any other style
				// offers display (f=0) and key (f=3).
				if (tree.Style == CESEnum_TreeStyle.TREE_TABLE)
				{
					ll.flds.Add(new { key = 0, f = 0, f1 = tree.DispFldId, treeF = tree.DispFldName });
					ll.flds.Add(new { key = 1, f = 1, f1 = tree.CodeFldId, treeF = tree.CodeFldName });
				}
				else if (tree.Style == CESEnum_TreeStyle.MULTI_NODE)
				{
					int id2 = 0;
					string name2 = "";
					CESEnum_OrdType ordType = CESEnum_OrdType.OT_ASC;
					// The last grade field is at index count minus one; with three grade fields
					// index 2 is read. With none, id 0 and an empty name are sent.
					if (tree.GradeFldsCount() > 0) { tree.GradeFld(tree.GradeFldsCount() - 1, ref id2, ref name2, ref ordType); }
					ll.flds.Add(new { key = 1, f = 2, f1 = id2, treeF = name2 });
				}
				else
				{
					ll.flds.Add(new { key = 0, f = 0, f1 = tree.DispFldId, treeF = tree.DispFldName });
					ll.flds.Add(new { key = 1, f = 3, f1 = tree.KeyFldId, treeF = tree.KeyFldName });
				}
				treeItems.Add(ll);
			}

			// Several response names are reused from the dropdown editor and do not match their
			// contents: valSet carries !NoPage, orderFldId ShowByFilter, vFldId GrpType,
			// hideExcelSumBar ThumbShowInGrid and parms MouseEnterShowPic. The client and
			// SaveStdList depend on this mapping.
			var dt = new
			{
				item.Id,
				item.Name,
				item.ClassId,
				valSet = !item.NoPage,
				orderFldId = item.ShowByFilter,
				vFldId = item.GrpType,
				canUpd = item.Id == 0 || item.OtherCanDesign,
				distinct = item.Distinct,
				repeatSel = item.RepeatSel,
				pageSize = item.PageSize,
				qryType = (int)item.QryType,
				hideExcelSumBar = item.ThumbShowInGrid,
				parms = item.MouseEnterShowPic,
				ds = new DsParam
				{
					UseIsNull = item.Ds.UseIsNull,
					DtName = item.Ds.DtName,
					DtId = item.Ds.DtId,
					DtFilter = item.Ds.DtFilter,
				},
				flds = new List<StdListFldParam>(),
			};

			for (int i = 0; i < item.CountListFld; i++)
			{
				var fld = item.ListFld(i);
				dt.flds.Add(StdListFldParam.Parse(fld));
			}

			return Api(new { stList = dt, multi_cls = vals1, ds, multi_tree = treeItems });
		}

		public ApiResult SaveStdList(int id, string name, int parent, DsParam ds, bool otherCanUpd, bool showByFilter, bool distinct, bool byPage, CESEnum_ListGrpType grpType, List<StdListFldParam> flds, bool repeatSel, int pageSize, int qryType, bool thumbShowInGrid,bool mouseEnterShowPic)
		{
			// FillStdList applies all settings; only name and category are set here, with line
			// breaks stripped from the name.
			var item = FillStdList(id, ds, otherCanUpd, showByFilter, distinct, byPage, grpType, flds, repeatSel, pageSize, qryType, thumbShowInGrid,mouseEnterShowPic);
			item.Name = Util.ClearCrLf(name);
			item.ClassId = parent;

			ESStdListRepo repo1 = new ESStdListRepo();
			repo1.Connect(st);
			string msg = "";
			if (!repo1.CheckUnique(item, ref msg)) { EchoError(-1, msg); }

			// The Add or Update choice uses the id argument; FillStdList loaded the stored list
			// for a non-zero id, so the two agree.
			if (id == 0)
			{
				if (!repo1.Add(ref item)) { EchoError(repo1); }
			}
			else
			{
				if (!repo1.Update(ref item)) { EchoError(repo1); }
			}
			return Api();
		}
		#endregion


		#region 标准树目录
		/// <summary>
		/// 得到标准树目录对象
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public ApiResult GetStdTree(int id = 0)
		{
			// Returns the tree, the category tree and, for table-backed trees, the source table
			// definition including the referencing-table information.
			var vals1 = GetClassTree(CESEnum_StdType.StdTree).Children;
			ESStdTreeRepo repo1 = new ESStdTreeRepo();
			repo1.Connect(st);
			var item = id == 0 ? new ESStdTree() : repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			var ds = item.Ds.DsType == 1 ? _GetDtDef(item.Ds.DtId, "", true) : null;
			var dt = new
			{
				item.Id,
				item.Name,
				item.ClassId,
				canUpd = item.Id == 0 || item.OtherCanDesign,
				leafOnly = item.LeafOnly,
				splitChar = item.SplitChar,
				distinct = item.Distinct,
				item.BuiltIn,
				style = item.Style,
				valSet = item.ValSet,
				ordBy = item.OrdBy,
				ordType = item.OrdType,
				dispFldId = item.DispFldId,
				dispFldName = item.DispFldName,
				keyFldId = item.KeyFldId,
				fKeyFldId = item.FKeyFldId,
				keyFldName = item.KeyFldName,
				fKeyFldName = item.FKeyFldName,
				codeFldId = item.CodeFldId,
				codeFldName = item.CodeFldName,
				codeLen = item.CodeLen,
				ds = new DsParam
				{
					UseIsNull = item.Ds.UseIsNull,
					DtName = item.Ds.DtName,
					DtId = item.Ds.DtId,
					DtFilter = item.Ds.DtFilter,
                    DsType = item.Ds.DsType
                },
				GradeFlds = new List<StdTreeGradeFldParam>(),
				Items = new List<StdTreeItemParam>(),
				SortFlds = new List<SortFldParam>()
			};
            // A fixed-value tree (DsType 0) stores a flat value set; MakeTree turns it into nested
            // items for the editor.
            if (item.Ds.DsType == 0)
            {
                foreach (var t in Util.MakeTree(item.ValSet))
                {
                    dt.Items.Add(t);
                }
            }
            // Grade fields apply only to MULTI_NODE trees; entries for which GradeFld returns
            // false are skipped.
            if (item.Style == CESEnum_TreeStyle.MULTI_NODE)
			{
				int fldId = 0;
				string fldName = "";
				CESEnum_OrdType ordType = CESEnum_OrdType.OT_ASC;
				for (int i = 0; i < item.GradeFldsCount(); i++)
				{
					if (item.GradeFld(i, ref fldId, ref fldName, ref ordType))
					{
						dt.GradeFlds.Add(new StdTreeGradeFldParam { FldId = fldId, FldName = fldName, OrdType = ordType });
					}
				}
			}
			// Sort fields are stored as an XML string and expanded only when one is present.
			if (!string.IsNullOrWhiteSpace(item.SortFlds))
			{
				dt.SortFlds.AddRange(SortFldParam.FromXml(item.SortFlds));
			}
			return Api(new { stTreeList = dt, multi_cls = vals1, ds });
		}

		private ESStdTree FillStdTree(int id, DsParam ds,
			string codeLen, int codeFldId, int dispFldId, CESEnum_OrdType ordType, CESEnum_TreeOrderBy ordBy, int keyFldId, int fKeyFldId,
			CESEnum_TreeStyle style, bool leafOnly, bool distinct, bool otherCanUpd, string splitChar,
			List<StdTreeGradeFldParam> gradeFlds, List<StdTreeItemParam> items,
			string codeFldName, string dispFldName, string keyFldName, string fKeyFldName, List<SortFldParam> sortFlds
			)
		{
			// Builds a tree from the request without saving it; id 0 creates a new one. ValSet and
			// the grade fields are cleared every time, so a table-backed tree never keeps fixed
			// values.
			ESStdTreeRepo repo1 = new ESStdTreeRepo();
			repo1.Connect(st);

			var item = id == 0 ? new ESStdTree() : repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			item.LeafOnly = leafOnly;
			item.Distinct = distinct;
			item.OtherCanDesign = otherCanUpd;
			item.SplitChar = splitChar;
			item.Style = style;
			item.ValSet.Clear();
			item.ClearGradeFlds();
            item.Ds.DsType = ds.DsType;
            if (item.Ds.DsType == 0)
			{
				// 简易设计列表
				var stack = new System.Collections.Generic.Stack<StdTreeItemParam>();
				if (items != null)
				{
					foreach (var t in items.Reverse<StdTreeItemParam>())
					{
						t.Parent = "";
						stack.Push(t);
					}
				}
				while (stack.Count > 0)
				{
					var t = stack.Pop();
					if (t.Children != null && t.Children.Count > 0)
					{
						foreach (var c in t.Children.Reverse<StdTreeItemParam>())
						{
							c.Parent = t.Id;
							stack.Push(c);
						}
					}
					// A node is added after its children are pushed but before they are popped, so
					// every parent precedes its children in ValSet.
					item.ValSet.Add(t.Name, t.Id, t.Parent);
				}
			}
			else
			{
				// Only the settings of the chosen style are written; fields that belong to the
				// other styles keep their stored values.
				item.Ds.DtId = ds.DtId;
				item.Ds.DtName = ds.DtName;
				item.Ds.DtFilter = ds.DtFilter;
				item.Ds.UseIsNull = ds.UseIsNull;

				item.OtherCanDesign = otherCanUpd;
				item.SortFlds = SortFldParam.ToXml(sortFlds);
				if (item.Style == CESEnum_TreeStyle.MULTI_NODE)
				{
					foreach (var g in gradeFlds)
					{
						// Grade fields are added in request order, each with 0 as the first
						// argument.
						item.AddGradeFld(0, g.FldId, g.FldName, g.OrdType);
					}
				}
				else if (item.Style == CESEnum_TreeStyle.TREE_TABLE)
				{
					item.CodeLen = codeLen;
					item.CodeFldId = codeFldId;
					item.CodeFldName = codeFldName;

					item.DispFldId = dispFldId;
					item.DispFldName = dispFldName;
					item.OrdType = ordType;
					item.OrdBy = ordBy;
				}
				else if (item.Style == CESEnum_TreeStyle.RECUR_TREE)
				{
					item.KeyFldId = keyFldId;
					item.KeyFldName = keyFldName;
					item.FKeyFldId = fKeyFldId;
					item.FKeyFldName = fKeyFldName;
					
					item.DispFldId = dispFldId;
					item.DispFldName = dispFldName;
					item.OrdType = ordType;
					item.OrdBy = ordBy;
				}
			}
			return item;
		}
		/// <summary>
		/// 保存标准树目录
		/// </summary>
		/// <returns></returns>
		public ApiResult SaveStdTree(int id, string name, int parent, DsParam ds,
			string codeLen, int codeFldId, string codeFldName, int dispFldId, string dispFldName, CESEnum_OrdType ordType, CESEnum_TreeOrderBy ordBy, int keyFldId, string keyFldName, int fKeyFldId, string fKeyFldName,
			CESEnum_TreeStyle style, bool leafOnly, bool distinct, bool otherCanUpd, string splitChar,
			List<StdTreeGradeFldParam> gradeFlds, List<StdTreeItemParam> items, List<SortFldParam> sortFlds
			)
		{
			ESStdTreeRepo repo1 = new ESStdTreeRepo();
			repo1.Connect(st);

			// FillStdTree applies every setting; only name and category are added here, and the
			// name is saved as sent.
			var item = FillStdTree(id, ds, codeLen, codeFldId, dispFldId, ordType, ordBy, keyFldId, fKeyFldId, style, leafOnly, distinct, otherCanUpd, splitChar, gradeFlds, items,
				codeFldName, dispFldName, keyFldName, fKeyFldName, sortFlds);
			item.Name = name;
			item.ClassId = parent;

			if (id == 0)
			{
				if (!repo1.Add(ref item)) { EchoError(repo1); }
			}
			else
			{
				if (!repo1.Update(ref item)) { EchoError(repo1); }
			}
			return Api();
		}

		/// <summary>
		/// 执行标准树目录
		/// </summary>
		/// <returns></returns>
		public ApiResult ExecStdTree(DsParam ds,
			string codeLen, int codeFldId, string codeFldName, int dispFldId, string dispFldName, CESEnum_OrdType ordType, CESEnum_TreeOrderBy ordBy, int keyFldId, string keyFldName, int fKeyFldId, string fKeyFldName,
			CESEnum_TreeStyle style, bool leafOnly, bool distinct, bool otherCanUpd, string splitChar,
			List<StdTreeGradeFldParam> gradeFlds, List<StdTreeItemParam> items, List<SortFldParam> sortFlds
		)
		{
			// Previews an unsaved tree: table-backed trees first generate their SQL, then
			// CreateLocalData fills a local table named Tree_ followed by the item's Id, which is
			// read back as k, v and fk columns and nested by key and parent key.
			var item = FillStdTree(0, ds, codeLen, codeFldId, dispFldId, ordType, ordBy, keyFldId, fKeyFldId, style, leafOnly, distinct, otherCanUpd, splitChar, gradeFlds, items,
				codeFldName, dispFldName, keyFldName, fKeyFldName, sortFlds);
			if (item.Ds.DsType == 1)
			{
				item.GetSql(st);
			}

			ESStdTreeRepo repo1 = new ESStdTreeRepo();
			repo1.Connect(st);

			int rows = 0;
			if (!repo1.CreateLocalData(thisConn.localDBKey, item, ref rows, "", "", thisConn.localDba)) { EchoError(repo1); }
            var dt = Util.MakeTree(thisConn.localDba.SelectTable($"Tree_{item.Id}", "k,v,fk").ToDataTable(), "k", "v", "fk");
			return Api(dt);
		}
		#endregion


		#region 标准2D条码
		/// <summary>
		/// 得到一个二维码对象
		/// </summary>
		/// <returns></returns>
		public ApiResult GetStdBarCode(int id = 0)
		{
			// Returns the barcode, its category tree, the font families installed on the server
			// and the configured WebUrl setting.
			var vals1 = GetClassTree(CESEnum_StdType.Std2dBarcode).Children;
			ESStd2dBarCodeRepo repo1 = new ESStd2dBarCodeRepo();
			repo1.Connect(st);
			var item = id == 0 ? new ESStd2dBarCode() : repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			string txtFont = "Arial";
			float fontSize = 9;
			// The text style is XML of the form root/font with fontName and fontSize; an empty
			// style or a missing attribute falls back to Arial at size 9.
			if (!string.IsNullOrEmpty(item.TextStyle))
			{
				var doc = new XmlDocument();
				doc.LoadXml(item.TextStyle);
				var eleFont = (XmlElement)doc.SelectSingleNode("root/font");
				txtFont = Pubfunc.getNodeAttr(eleFont, "fontName", "Arial");
				fontSize = float.Parse(Pubfunc.getNodeAttr(eleFont, "fontSize", "9"));
			}
			var dt = new
			{
				item.Id,
				item.Name,
				item.ClassId,
				item.CodeType,
				item.HasLogo,
				item.LogoName,
				logoPath = Util.DynamicImgPath(item.LogoPath),
				canUpd = item.Id == 0 || item.OtherCanDesign,
				item.SplitChars,
				Parts = new List<ValSetParam>(),
				item.PureBarcode,
				TxtFont = txtFont,
				FontSize = fontSize,
				Ecl = item.ErrorCorrectionLevel,
                protectiveStrip = item.ProtectiveStrip,
                item.BuiltIn,
                weburl=item.WebUrl
			};
			// Parts are read by index and sent with their names and ids; PartNum gives the count.
			for (int i = 0; i < item.PartNum; i++)
			{
				dt.Parts.Add(new ValSetParam { Val = item.Getpart(i).PartName, Id = item.Getpart(i).PartId });
			}
			var fonts = new InstalledFontCollection();
			return Api(new { std2dBarCode = dt, multi_cls = vals1, sysFonts = fonts.Families,webUrl = Util.GetSetting("WebUrl","")});
		}
		/// <summary>
		/// 把站点相对路径映射为站点目录下的物理路径
		/// </summary>
		/// <param name="relPath"></param>
		/// <returns></returns>
		private string MapSitePath(string relPath)
		{
			// Maps a site-relative path and rejects any result outside the site root. The
			// separator is appended to the root so that a sibling directory sharing the prefix,
			// such as "site2" next to "site", fails the comparison, which ignores case. "../x.png"
			// resolves outside the root and fails.
			string mapped = Util.MapPath("~/" + relPath);
			string root = Path.GetFullPath(Util.MapPath("~/"));
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) { root += Path.DirectorySeparatorChar; }
			if (!Path.GetFullPath(mapped).StartsWith(root, StringComparison.OrdinalIgnoreCase))
			{
				EchoError(-1, "图片路径无效");
			}
			return mapped;
		}
		private ESStd2dBarCode FillStdBarCode(int id, string splitChars, CESEnum_CodeType codeType, bool hasLogo, string logoPath, bool otherCanUpd, string splitChar, List<ValSetParam> parts, bool pureBarcode, string fontName, float fontSize, int errorCorrectionLevel,bool protectiveStrip, string webUrl)
		{
			ESStd2dBarCodeRepo repo1 = new ESStd2dBarCodeRepo();
			repo1.Connect(st);

			var item = id == 0 ? new ESStd2dBarCode() : repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			// Copies the barcode settings from the request without saving; id 0 creates a new
			// barcode.
			item.SplitChars = splitChars;
			item.OtherCanDesign = otherCanUpd;
            item.CodeType = codeType;
            item.PureBarcode = pureBarcode;
            item.ErrorCorrectionLevel = (CESEnum_ErrorCorrectionLevel)errorCorrectionLevel;
            item.ProtectiveStrip = protectiveStrip;
            item.WebUrl = webUrl;
            string textstyle = "";
			// A text style is written only for barcodes that show text and whose CodeType is
			// greater than kDataMatrix, which relies on enum order; otherwise an empty style is
			// stored. Size 0 is stored as "9" and an empty font name as Arial.
			if (!pureBarcode && codeType > CESEnum_CodeType.kDataMatrix)
			{
				var doc = new XmlDocument();
				var eleRoot = doc.CreateElement("root");
				doc.AppendChild(eleRoot);
				var eleFont = doc.CreateElement("font");
				eleRoot.AppendChild(eleFont);
				eleFont.SetAttribute("fontName", string.IsNullOrEmpty(fontName) ? "Arial" : fontName);
				eleFont.SetAttribute("fontSize", fontSize == 0 ? "9" : fontSize.ToString());
				textstyle = doc.OuterXml;
			}
			item.TextStyle = textstyle;
			// An empty logo path forces hasLogo off, which clears the stored logo below.
			if (string.IsNullOrEmpty(logoPath))
			{
				hasLogo = false;
				logoPath = "";
			}
			// A path under "imgs/dynamic/" with hasLogo on is left alone, keeping the stored
			// LogoPath and LogoName. Any other path is mapped to a physical path, so
			// "upload/a.png" stores the mapped file and the name "a.png". With hasLogo off both
			// are cleared.
			if (!logoPath.StartsWith("imgs/dynamic/") || !hasLogo)
			{
				item.LogoPath = hasLogo ? MapSitePath(logoPath) : "";
				item.LogoName = hasLogo ? Path.GetFileName(logoPath) : "";
			}
			// Parts are replaced by the request list, numbered from 1 in request order.
			item.SetPartNumber(parts.Count);
			for (int i = 0; i < parts.Count; i++)
			{
				item.SetPart(new CESType_2dBarCodePart { PartName = parts[i].Val, No = i + 1, PartId = parts[i].Id }, i);
			}
			return item;
		}
		/// <summary>
		/// 保存一个二维码对象
		/// </summary>
		/// <returns></returns>
		public ApiResult SaveStdBarCode(int id, string name, int parent, string splitChars, CESEnum_CodeType codeType, bool hasLogo, string logoPath, bool otherCanUpd, string splitChar, List<ValSetParam> parts, bool pureBarcode, string fontName, float fontSize, int errorCorrectionLevel,bool protectiveStrip, string webUrl)
		{
			name = Util.ClearCrLf(name);
			ESStd2dBarCodeRepo repo1 = new ESStd2dBarCodeRepo();
			repo1.Connect(st);

			var item = FillStdBarCode(id, splitChars, codeType, hasLogo, logoPath, otherCanUpd, splitChar, parts, pureBarcode, fontName, fontSize, errorCorrectionLevel, protectiveStrip, webUrl);
			var oldName = item.Name;
			item.Name = name;
			item.ClassId = parent;

			// The name is checked only for a new barcode or a rename; a false result from
			// CheckExists is treated as a conflict and reported with the repository's message.
			if (item.Id == 0 || oldName != name)
			{
				var errMsg = "";
				if (!repo1.CheckExists(item.Name, ref errMsg))
				{
					EchoError(-1, errMsg);
				}
			}
			// One Save call covers both the new and the existing barcode.
			if (!repo1.Save(ref item)) { EchoError(repo1); }
			return Api();
		}

		/// <summary>
		/// 生成一个二维条码
		/// </summary>
		/// <returns></returns>
		public ApiResult EncodeBarCode(CESEnum_CodeType type, string val, string logo = "", int w = 120, int h = 120, bool pureBarcode = false, string fontName = "", float fontSize = 0, int errorCorrectionLevel = 1, bool protectiveStrip = false)
		{
			// Renders a preview image without storing anything and returns it as base64 image
			// data.
			BarcodeHelper helper = new BarcodeHelper();
			if (!string.IsNullOrEmpty(logo))
			{
				// A dynamic image path is converted back with DeDynamicImgPath; any other path
				// goes through MapSitePath, which rejects paths outside the site root.
				logo = logo.StartsWith("imgs/dynamic/") ? Util.DeDynamicImgPath(logo) : MapSitePath(logo);
			}
			string textstyle = "";
			// Builds the same text-style XML as FillStdBarCode, with the same Arial and size-9
			// defaults, so the preview matches what is saved; the two blocks must change together.
			if (!pureBarcode && type > CESEnum_CodeType.kDataMatrix)
			{
				var doc = new XmlDocument();
				var eleRoot = doc.CreateElement("root");
				doc.AppendChild(eleRoot);
				var eleFont = doc.CreateElement("font");
				eleRoot.AppendChild(eleFont);
				eleFont.SetAttribute("fontName", string.IsNullOrEmpty(fontName) ? "Arial" : fontName);
				eleFont.SetAttribute("fontSize", fontSize == 0 ? "9" : fontSize.ToString());
				textstyle = doc.OuterXml;
			}
			var bmp = helper.Encode(val, type, w, h, !string.IsNullOrEmpty(logo), logo, pureBarcode, textstyle, errorCorrectionLevel, protectiveStrip);

			return Api(new { img = Util.ToBase64ImgData(bmp) });
		}
		/// <summary>
		/// 解码一个条码图片
		/// </summary>
		/// <param name="file"></param>
		/// <returns></returns>
		public ApiResult DecodeBarCode(IFormFile file)
		{
			// Returns an empty result when no file is uploaded.
			if (file == null) { return Api(); }

			BarcodeHelper helper = new BarcodeHelper();
			var bmp = new Bitmap(file.OpenReadStream());
			var val = helper.Decode(bmp);
			// The bitmap is disposed right after decoding and before the string is cleaned up.
			bmp.Dispose();
			if (val.EndsWith("\0"))
			{
				val = val.TrimEnd(new char[] { '\0' }); // Decode string has mutiple \0 at the end
			}

			return Api(new { value = val });
		}
		#endregion

		#region 标准对象另存为
		/// <summary>
		/// 标准对象另存为
		/// </summary>
		/// <param name="sourceId"></param>
		/// <param name="stdType"></param>
		/// <param name="name"></param>
		/// <param name="parent"></param>
		/// <returns></returns>
		public ApiResult SaveAsStd(int sourceId, int stdType, string name, int parent = 0)
		{
			// Every branch checks the new name against a blank item carrying only that name, then
			// reloads the source, renames it, moves it to parent and adds it as a new object.
			// Barcodes use CheckExists and SaveAs instead. An unlisted type does nothing and still
			// reports success.
			var err = "";
			switch ((CESEnum_StdType)stdType)
			{
				case CESEnum_StdType.StdList:
					var repo1 = new ESStdListRepo();
					repo1.Connect(st);
					var item1 = new ESStdList
					{
						Name = Util.ClearCrLf(name)
					};
					if (!repo1.CheckUnique(item1, ref err))
					{
						// When the uniqueness check fails because of a repository error rather
						// than a duplicate, the repository's description replaces the message.
						if (repo1.ErrNumber != 0) { err = repo1.ErrDescription; }
						EchoError(-1, err);
					}

					item1 = repo1.GetOne(sourceId);
					if (item1 == null) { EchoError(repo1); }

					item1.Name = Util.ClearCrLf(name);
					item1.ClassId = parent;
					if (!repo1.Add(ref item1)) { EchoError(repo1); }
					break;
				case CESEnum_StdType.StdAutoId:
					var repo2 = new ESStdAutoIdRepo();
					repo2.Connect(st);
					var item2 = new ESStdAutoId();
					item2.Name = Util.ClearCrLf(name);
					if (!repo2.CheckUnique(item2, ref err))
					{
						if (repo2.ErrNumber != 0) { err = repo2.ErrDescription; }
						EchoError(-1, err);
					}
					item2 = repo2.GetOne(sourceId);
					if (item2 == null) { EchoError(repo2); }

					item2.Name = Util.ClearCrLf(name);
					item2.ClassId = parent;
					if (!repo2.Add(ref item2)) { EchoError(repo2); }
					break;
				case CESEnum_StdType.StdDropDown:
					var repo3 = new ESStdDropdownRepo();
					repo3.Connect(st);
					var item3 = new ESStdDropdown();
					item3.Name = Util.ClearCrLf(name);
					if (!repo3.CheckUnique(item3, ref err))
					{
						if (repo3.ErrNumber != 0) { err = repo3.ErrDescription; }
						EchoError(-1, err);
					}
					item3 = repo3.GetOne(sourceId);
					if (item3 == null) { EchoError(repo3); }

					item3.Name = Util.ClearCrLf(name);
					item3.ClassId = parent;
					if (!repo3.Add(ref item3)) { EchoError(repo3); }
					break;
				case CESEnum_StdType.StdTree:
					var repo4 = new ESStdTreeRepo();
					repo4.Connect(st);
					var item4 = new ESStdTree();
					item4.Name = Util.ClearCrLf(name);
					if (!repo4.CheckUnique(item4, ref err))
					{
						if (repo4.ErrNumber != 0) { err = repo4.ErrDescription; }
						EchoError(-1, err);
					}
					item4 = repo4.GetOne(sourceId);
					if (item4 == null) { EchoError(repo4); }

					item4.Name = Util.ClearCrLf(name);
					item4.ClassId = parent;
					if (!repo4.Add(ref item4)) { EchoError(repo4); }
					break;
				case CESEnum_StdType.Std2dBarcode:
					var repo5 = new ESStd2dBarCodeRepo();
					repo5.Connect(st);
					if (!repo5.CheckExists(Util.ClearCrLf(name), ref err))
					{
						if (repo5.ErrNumber != 0) { err = repo5.ErrDescription; }
						EchoError(-1, err);
					}

					var item5 = repo5.GetOne(sourceId);
					if (item5 == null) { EchoError(repo5); }

					item5.Name = Util.ClearCrLf(name);
					item5.ClassId = parent;
					if (!repo5.SaveAs(item5)) { EchoError(repo5); }
					break;
				case CESEnum_StdType.StdFormControl:
					var repo6 = new ESStdFormControlRepo();
					repo6.Connect(st);
					var item6 = new ESStdFormControl();
					item6.Name = Util.ClearCrLf(name);
					if (!repo6.CheckUnique(item6, ref err))
					{
						if (repo6.ErrNumber != 0) { err = repo6.ErrDescription; }
						EchoError(-1, err);
					}
					item6 = repo6.GetOne(sourceId);
					if (item6 == null) { EchoError(repo6); }

					item6.Name = Util.ClearCrLf(name);
					item6.ClassId = parent;
					if (!repo6.Add(ref item6)) { EchoError(repo6); }
					break;
			}
			return Api();
		}
		#endregion

		#region 用户自定义域管理
		/// <summary>
		/// 得到用户自定义域清单
		/// </summary>
		/// <returns></returns>
		public ApiResult GetDataTypeAll()
		{
			// A multi-file domain is stored as FLD_FILE with IsMulti set; the list presents it as
			// FLD_MFILE, the inverse of what SaveDataType does.
			ESDataDomainRepo repo1 = new ESDataDomainRepo();
			repo1.Connect(st);
			var items = repo1.GetAll("");
			if (items == null) { EchoError(repo1); }

			var vals = from t in items
					   select
					   new
					   {
						   t.Id,
						   t.Name,
						   BaseType = t.BaseType == CESEnum_BaseType.FLD_FILE && t.IsMulti ? CESEnum_BaseType.FLD_MFILE : t.BaseType,
						   t.DataLen,
						   t.DataDec,
						   t.MatchPattern,
						   t.PreDefined,
						   t.FileSizeLimit,
						   t.FileExt,
						   t.TimeFmt,
						   t.CreUName,
						   t.UpdUName,
						   t.UpdTime
					   };
			return Api(vals);
		}

		/// <summary>
		/// 得到一个用户自定义域
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public ApiResult GetDataType(int id)
		{
			ESDataDomainRepo repo1 = new ESDataDomainRepo();
			repo1.Connect(st);
			// Id 0 returns a blank domain for the editor; the same FLD_MFILE mapping as in
			// GetDataTypeAll is applied.
			ESDataDomain item = id != 0 ? repo1.GetOne(id) : new ESDataDomain();
			if (item == null) { EchoError(repo1); }

			var vals = new
			{
				item.Id,
				item.Name,
				BaseType = item.BaseType == CESEnum_BaseType.FLD_FILE && item.IsMulti ? CESEnum_BaseType.FLD_MFILE : item.BaseType,
				item.DataLen,
				item.DataDec,
				item.MatchPattern,
				item.PreDefined,
				item.FileSizeLimit,
				item.FileExt,
				item.TimeFmt,
				item.Description,
				item.OtherCanDesign,
				item.IgnoreChar,
				item.AutoCompress
			};
			return Api(vals);
		}

		/// <summary>
		/// 保存用户自定义域
		/// </summary>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="baseType"></param>
		/// <param name="dataLen"></param>
		/// <param name="ignoreChar"></param>
		/// <param name="dataDec"></param>
		/// <param name="matchPattern"></param>
		/// <param name="fileSizeLimit"></param>
		/// <param name="fileExt"></param>
		/// <param name="timeFmt"></param>
		/// <param name="description"></param>
		/// <param name="otherCanDesign"></param>
		/// <param name="autoCompress"></param>
		/// <returns></returns>
		public ApiResult SaveDataType(int id, string name, CESEnum_BaseType baseType, int dataLen, string ignoreChar, int dataDec, string matchPattern, string fileSizeLimit, string fileExt, CESEnum_TimeFmt timeFmt, string description, bool otherCanDesign, bool autoCompress)
		{
			ESDataDomainRepo repo1 = new ESDataDomainRepo();
			repo1.Connect(st);
			ESDataDomain item = id != 0 ? repo1.GetOne(id) : new ESDataDomain();
			if (item == null) { EchoError(repo1); }

			// The uniqueness check runs only when the name changes; a new domain is checked unless
			// the submitted name equals the blank item's default name.
			if (item.Name != name)
			{
				if (!repo1.CheckUnique(name))
				{
					EchoError(-1, $"[{name}] 已存在，请重新输入");
				}
			}
			// Predefined domains keep their name, type and size settings; only IgnoreChar,
			// MatchPattern and Description below can change on them.
			if (!item.PreDefined)
			{
				item.Name = name;
				item.OtherCanDesign = otherCanDesign;
				// AutoCompress is kept only for image and multi-file domains and is reset to false
				// for every other type.
				if (baseType == CESEnum_BaseType.FLD_IMAGE || baseType == CESEnum_BaseType.FLD_MFILE)
				{
					item.AutoCompress = autoCompress;
				}
				else { item.AutoCompress = false; }
				// FLD_MFILE is stored as FLD_FILE with IsMulti on, so the domain list can present
				// it as FLD_MFILE again.
				if (baseType == CESEnum_BaseType.FLD_MFILE)
				{
					baseType = CESEnum_BaseType.FLD_FILE;
					item.IsMulti = true;
				}
				else { item.IsMulti = false; }
				item.BaseType = baseType;
				// Each base type keeps only its own settings: INTNUM gets length and decimals,
				// CHAR a length, DATE its format with length fixed at 8, IMAGE and FILE a size
				// limit and extensions with length fixed at 256. Other types change none of these.
				switch (item.BaseType)
				{
					case CESEnum_BaseType.FLD_INTNUM:
						item.DataLen = dataLen;
						item.DataDec = dataDec;
						break;
					case CESEnum_BaseType.FLD_CHAR:
						item.DataLen = dataLen;
						break;
					case CESEnum_BaseType.FLD_DATE:
						item.TimeFmt = timeFmt;
						item.DataLen = 8;
						break;
					case CESEnum_BaseType.FLD_IMAGE:
					case CESEnum_BaseType.FLD_FILE:
						item.FileSizeLimit = fileSizeLimit;
						item.FileExt = fileExt;
						item.DataLen = 256;
						break;
					default:
						break;
				}
			}
			// IgnoreChar follows the stored base type, which for a predefined domain is its
			// original type rather than the request's.
			if (item.BaseType == CESEnum_BaseType.FLD_CHAR)
			{
				item.IgnoreChar = ignoreChar;
			}
			item.MatchPattern = matchPattern;
			item.Description = description;
			if (!repo1.Save(ref item)) { EchoError(repo1); }
			return Api();
		}

		/// <summary>
		/// 删除用户自定义域
		/// </summary>
		/// <param name="names"></param>
		/// <returns></returns>
		public ApiResult DeleteDataType(List<string> names)
		{
			ESDataDomainRepo repo1 = new ESDataDomainRepo();
			repo1.Connect(st);
			// Domains are deleted by name one at a time; a failure leaves the earlier names
			// already deleted.
			foreach (var t in names)
			{
				if (!repo1.Delete(t))
				{ EchoError(repo1); }
			}
			return Api();
		}

		public ApiResult UdtRef(string name)
		{
			// Returns the references to the named domain as a table for the client.
			ESDataDomainRepo repo1 = new ESDataDomainRepo();
			repo1.Connect(st);
			var rs = repo1.GetRefInfo(name);
			if (rs == null) { EchoError(repo1); }
			var dt = rs.ToDataTable();
			return Api(dt);
		}
		#endregion

		#region 标准对象引用管理
		public ApiResult StdRef(int id, bool noref)
		{
			// With noref set, lists every standard object that has no references, as Name, StdType
			// (as an integer), ClassFullName and Id columns; otherwise lists the references to the
			// object id, disposing the recordset after it is copied.
			ESFillStdRepo repo1 = new ESFillStdRepo();
			repo1.Connect(st);
			DataTable dt;
			if (noref)
			{
				var vals1 = repo1.GetNoRefInfo(CESEnum_StdType.stdAll);
				dt = new DataTable();
				dt.Columns.Add("Name");
				dt.Columns.Add("StdType");
				dt.Columns.Add("ClassFullName");
				dt.Columns.Add("Id");
				for (int i = 0; i < vals1.Count; i++)
				{
					var dr = dt.NewRow();
					dr[0] = vals1[i].Name;
					dr[1] = (int)vals1[i].StdType;
					dr[2] = vals1[i].ClassFullName;
					dr[3] = vals1[i].Id;
					dt.Rows.Add(dr);
				}
			}
			else
			{
				var vals1 = repo1.GetRefInfo(id);
				if (vals1 == null) { EchoError(repo1); }
				dt = vals1.ToDataTable();
				vals1.Dispose();
			}
			return Api(dt);
		}

		/// <summary>
		/// 删除指定标准对象
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		public ApiResult DeleteStd(List<DeleteStdParam> items)
		{
			// Items are grouped by type so that each repository is created once; a type without a
			// branch below is ignored.
			foreach (var g in items.GroupBy(m => m.Type))
			{
				if (g.Key == CESEnum_StdType.StdAutoId)
				{
					var repo1 = new ESStdAutoIdRepo();
					repo1.Connect(st);
					foreach (var item in g)
					{
						if (!repo1.Delete(item.Id)) { EchoError(repo1); }
					}
				}
				if (g.Key == CESEnum_StdType.StdDropDown)
				{
					var repo1 = new ESStdDropdownRepo();
					repo1.Connect(st);
					foreach (var item in g)
					{
						// The dropdown and form-control repositories take an extra empty string
						// argument on Delete.
						if (!repo1.Delete(item.Id, "")) { EchoError(repo1); }
					}
				}

				if (g.Key == CESEnum_StdType.StdTree)
				{
					var repo1 = new ESStdTreeRepo();
					repo1.Connect(st);
					foreach (var item in g)
					{
						if (!repo1.Delete(item.Id)) { EchoError(repo1); }
					}
				}

				if (g.Key == CESEnum_StdType.StdList)
				{
					var repo1 = new ESStdListRepo();
					repo1.Connect(st);
					foreach (var item in g)
					{
						if (!repo1.Delete(item.Id)) { EchoError(repo1); }
					}
				}

				if (g.Key == CESEnum_StdType.Std2dBarcode)
				{
					var repo1 = new ESStd2dBarCodeRepo();
					repo1.Connect(st);
					foreach (var item in g)
					{
						if (!repo1.Delete(item.Id)) { EchoError(repo1); }
					}
				}
				if (g.Key == CESEnum_StdType.StdFormControl)
				{
					var repo1 = new ESStdFormControlRepo();
					repo1.Connect(st);
					foreach (var item in g)
					{
						if (!repo1.Delete(item.Id, "")) { EchoError(repo1); }
					}
				}
			}
			return Api();
		}
		#endregion

		#region 查询结果视图
		/// <summary>
		/// 得到查询结果视图分类
		/// </summary>
		/// <returns></returns>
		private List<MenuItem> GetViewClass()
		{
			// Builds the view category tree with the same dotted-path walk as GetClassTree,
			// without node types, and returns the root's children directly.
			ESViewClassRepo repo1 = new ESViewClassRepo();
			repo1.Connect(st);
			ESViewClass items = repo1.GetAll();
			if (items == null) { EchoError(repo1); }
			var vals1 = new MenuItem();
			foreach (ESViewClassItem item in items)
			{
				MenuItem mm = vals1;
				var ids = item.Path.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < ids.Length; i++)
				{
					var key = ids[i];
					var imm = mm.Children.Where(m => m.Id == key).FirstOrDefault();
					if (imm == null)
					{
						imm = new MenuItem() { Id = key };
						mm.Children.Add(imm);
					}
					mm = imm;
				}
				mm.Name = item.Name;
				mm.Data = item.Path;
			}

			return vals1.Children;
		}
		/// <summary>
		/// 得到查询结果视图相关菜单
		/// </summary>
		/// <returns></returns>
		public ApiResult GetViewMenu()
		{
			var vals1 = GetViewClass();
			return Api(vals1);
		}
		/// <summary>
		/// 得到所有查询结果视图
		/// </summary>
		/// <returns></returns>
		public ApiResult GetViewAll()
		{
			// A user listed in the DesignAllViewUserIds comma list is passed as designer 0 instead
			// of their own id.
			int designer = st.loginInfo.userId;
			if (Pubfunc.f_itemExists(st.loginInfo.userId.ToString(), AclRule.DesignAllViewUserIds, ","))
			{
				designer = 0;
			}

			ESDBViewRepo repo1 = new ESDBViewRepo();
			repo1.Connect(st);

			var vals1 = repo1.GetAllForDesigner(designer);
			if (vals1 == null) { EchoError(repo1); }

			var vals = from t in vals1
					   select new
					   {
						   t.Id,
						   t.Name,
						   t.BaseTables,
						   t.ClassId,
						   t.Remark,
						   t.CreTime,
						   t.UpdTime,
						   t.UpdUName,
						   t.ViewClassPath,
						   t.CreUName,
						   t.ClassFullName
					   };
			return Api(vals);
		}

		/// <summary>
		/// 保存查询结果视图分类
		/// </summary>
		/// <param name="id">待修改的视图分类Id，若新建，Id为0</param>
		/// <param name="name"></param>
		/// <param name="parent"></param>
		/// <returns></returns>
		public ApiResult SaveViewClass(int id, string name, int parent = 0)
		{
			// Mirrors SaveStdClass for view categories: an unchanged name and parent return early,
			// and new categories use AddItem instead of Update.
			name = ApiValid.ValidClassName(name);
			ESViewClassRepo repo1 = new ESViewClassRepo();
			repo1.Connect(st);
			ESViewClassItem item = id == 0 ? new ESViewClassItem() : repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			// 地方不变，则无处理
			if (item.Name == name && item.SuperId == parent) { return Api(); }
			if (!repo1.CheckUnique(parent, name)) { EchoError(repo1); }

			item.Name = name;
			item.SuperId = parent;
			if (id == 0)
			{
				if (!repo1.AddItem(ref item)) { EchoError(repo1); }
			}
			else
			{
				if (!repo1.Update(ref item)) { EchoError(repo1); }
			}
			return Api();
		}
		/// <summary>
		/// 同级目录排序
		/// </summary>
		/// <param name="id"></param>
		/// <param name="subs"></param>
		/// <param name="parent"></param>
		public ApiResult SortViewClass(int id, string subs, int parent = 0)
		{
			// Moves the view category under parent when it differs, checking the name against that
			// parent, then applies the sibling order in subs.
			ESViewClassRepo repo1 = new ESViewClassRepo();
			repo1.Connect(st);
			ESViewClassItem item = repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }
			// 移动目录
			if (item.SuperId != parent)
			{
				if (!repo1.CheckUnique(parent, item.Name)) { EchoError(repo1); }
				item.SuperId = parent;
				if (!repo1.Update(ref item)) { EchoError(repo1); }
			}
			if (!repo1.UpdateSubOrder(id, subs)) { EchoError(repo1); }
			return Api();
		}
		/// <summary>
		/// 删除一个分类
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public ApiResult DeleteViewClass(int id)
		{
			ESViewClassRepo repo1 = new ESViewClassRepo();
			repo1.Connect(st);
			if (!repo1.DeleteItem(id)) { EchoError(repo1); }

			return Api();
		}

		/// <summary>
		/// 得到查询结果视图
		/// </summary>
		/// <returns></returns>
		public ApiResult GetView(int id = 0)
		{
			// Returns the view with its category tree, each base table's definition, the join
			// conditions parsed from JoinCond XML and the home's DirectSql setting.
			var vals1 = GetViewClass();

			ESDBViewRepo repo1 = new ESDBViewRepo();
			repo1.Connect(st);
			ESDBView item = id == 0 ? new ESDBView() : repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			// Base tables are a comma-separated name list; each name is resolved lazily, with
			// referencing-table information, when the result is serialised.
			var vals2 = from t in item.BaseTables.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
						select _GetDtDef(0, t, true);

			var conds = LinkCondParam.FromXml(item.JoinCond);
			var vals = new
			{
				item.Id,
				item.ClassId,
				DefineType = (int)item.DefineType,
				item.UnionDefine,
				item.SelectStmt,
				item.BaseTables,
				item.Filter,
				item.Name,
				item.IsDistinct,
				item.NotAddRcIdRel,
				item.UseIsNull,
				item.Description,
				item.AuthDesigners,
				flds = from f in item.Fields
					   select new
					   {
						   f.Name,
						   f.Name_0,
						   f.BaseType,
						   f.DataType,
						   f.Expr,
						   Fmt = DataFmtParam.FromXmlString(f.DataFormat),
					   },
			};

			ESHome info = GetHome();
			return Api(new
			{
				sysVal = vals,
				refDts = vals2,
				conds,
				multi_cls = vals1,
				multi_union = info.DirectSql
			});
		}
		/// <summary>
		/// Copies the view definition from the request without saving; id 0 creates a new view.
		/// UnionDefine is parsed from JSON, and the empty string is the default when the client
		/// omits it.
		/// </summary>
		private ESDBView FillView(int id, int defineType, string sql, string baseTables, string filter, List<LinkCondParam> conds,
				List<ViewFldParam> flds, bool useIsNull, bool isDistinct, bool notAddRcIdRel = false, string unionDefineJson = "")
		{
			var repo1 = new ESDBViewRepo();
			repo1.Connect(st);
			var item = id == 0 ? new ESDBView() : repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			item.UnionDefine = unionDefineJson.ToJsonObj<UnionDefine>();
			item.DefineType = (CESEnum_ViewDefineType)defineType;
			// A view defined by SQL keeps only its statement; table, join and filter are cleared
			// and the method returns before the field list and the null and distinct flags are
			// applied.
			if (item.DefineType == CESEnum_ViewDefineType.VIEW_BY_SQL)
			{
				item.SelectStmt = sql;
				item.BaseTables = "";
				item.JoinCond = "";
				item.Filter = "";
				return item;
			}

			var newFields = new ESDBFields();
			item.BaseTables = baseTables;
			item.Filter = filter;
			item.JoinCond = LinkCondParam.ToXml(conds);
			// The field list is rebuilt in request order when fields are sent; an empty or null
			// list keeps the stored fields. Example: stored a, b and request [{Name_0 b, Name b2},
			// {Name c}] give b2 (No 0, with b's other properties) and a new c (No 1); a is
			// dropped.
			if (flds != null && flds.Count > 0)
			{
				// 根据界面的变化，修改结果字段的定义
				// 原来如果包含某个字段名，则拷贝属性，若不包含，则加入这个字段
				int no = 0;
				foreach (var f in flds)
				{
					if (!string.IsNullOrEmpty(f.Name_0) && item.Fields.ContainsKey(f.Name_0))
					{
						newFields.Add(item.Fields.Item(f.Name_0));
						newFields.Item(f.Name_0).Expr = f.Expr;
						newFields.Item(f.Name_0).Name = f.Name;
						newFields.Item(f.Name_0).RealName = f.Name;
						newFields.Item(f.Name_0).BaseType = (CESEnum_BaseType)f.BaseType;
						newFields.Item(f.Name_0).DataFormat = f.Fmt == null ? "" : f.Fmt.ToXmlString();
						newFields.Item(f.Name_0).No = no++;
					}
					else
					{
						newFields.Add(new ESDBField
						{
							Expr = f.Expr,
							Name = f.Name,
							RealName = f.Name,
							BaseType = (CESEnum_BaseType)f.BaseType,
							DataFormat = f.Fmt == null ? "" : f.Fmt.ToXmlString(),
							No = no++
						});
					}
				}
				item.Fields.Clear();
				item.Fields = newFields;
			}

			item.UseIsNull = useIsNull;
			item.IsDistinct = isDistinct;
			item.NotAddRcIdRel = notAddRcIdRel;  // 普通视图的默认参照都与缺省主查表Id和Rts的第一个表有关；并包含_Id字段
										  // 为真，则不添加参照，同时不添加_Id字段
										  // 前述处理针对扁平几何视图
			return item;
		}
		/// <summary>
		/// 运行一个所见即所得的查询结果视图
		/// </summary>
		/// <param name="sql"></param>
		/// <param name="baseTables"></param>
		/// <param name="filter"></param>
		/// <param name="conds"></param>
		/// <param name="flds"></param>
		/// <param name="useIsNull"></param>
		/// <param name="isDistinct"></param>
		/// <returns></returns>
		public ApiResult ExecView(int defineType, string sql, string baseTables, string filter, List<LinkCondParam> conds,
							List<ViewFldParam> flds, bool useIsNull = false, bool isDistinct = false, bool notAddRcIdRel = false, int page = 1, int size = 20, string unionDefineJson="")
		{
			// Previews an unsaved view: RefreshSpec builds SelectStmt, which is then run one page
			// at a time (page 1 of 20 rows by default) and returned with the statement used.
			var item = FillView(0, defineType, sql, baseTables, filter, conds, flds, useIsNull, isDistinct, notAddRcIdRel, unionDefineJson);
			if (!item.RefreshSpec(st)) { EchoError(item); }

			var repo1 = new ESDBViewRepo();
			repo1.Connect(st);
			int total = 0;
			var rsdata = SqlHelper.getPageData(repo1.dba, item.SelectStmt, size, page, ref total, st.dbMajorVersion);

			var vals = new
			{
				selectedSql = item.SelectStmt,
				item.Description,
				data = Util.MakeDataPage(rsdata.ToDataTable(), page, size, total),
			};
			return Api(vals);
		}
		/// <summary>
		/// 保存查询结果视图属性
		/// </summary>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="parent"></param>
		/// <param name="useIsNull"></param>
		/// <param name="isDistinct"></param>
		/// <returns></returns>
		public ApiResult SaveViewProp(int id, string name, int parent, bool useIsNull, bool isDistinct)
		{
			// Updates only name, category and the null and distinct flags; the definition itself
			// is untouched.
			var repo1 = new ESDBViewRepo();
			repo1.Connect(st);
			var item = repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			item.Name = name;
			item.ClassId = parent;
			item.UseIsNull = useIsNull;
			item.IsDistinct = isDistinct;
			if (!repo1.Save(ref item))
			{ EchoError(repo1); }

			return Api();
		}
		/// <summary>
		/// 保存查询结果视图权限
		/// </summary>
		/// <param name="id"></param>
		/// <param name="auths"></param>
		/// <returns></returns>
		public ApiResult SaveViewAuth(int id, List<int> auths)
		{
			var repo1 = new ESDBViewRepo();
			repo1.Connect(st);
			var item = repo1.GetOne(id);
			if (item == null) { EchoError(repo1); }

			// The current user is always added and duplicates are removed: auths [5, 9, 5] from
			// user 9 are saved as "5,9".
			if (auths == null) { auths = new List<int>(); }
			auths.Add(UserId);
			item.AuthDesigners = string.Join(",", auths.Distinct().ToArray());
			if (!repo1.Save(ref item))
			{ EchoError(repo1); }

			return Api();
		}

		/// <summary>
		/// 删除查询结果视图
		/// </summary>
		/// <param name="ids">编辑视图时，只传一个id，所以在此采用列表输入格式</param>
		/// <returns></returns>
		public ApiResult DeleteView(List<int> ids)
		{
			// A null or empty id list does nothing and reports success.
			if (ids != null && ids.Count > 0)
			{
				var repo1 = new ESDBViewRepo();
				repo1.Connect(st);
				foreach (var id in ids)
				{
					if (!repo1.Delete(id))
					{ EchoError(repo1); }
				}
			}
			return Api();
		}
		/// <summary>
		/// 保存一个查询结果视图
		/// </summary>
		/// <returns></returns>
		public ApiResult SaveView(int id, string name, int parent,
			int defineType, string sql, string baseTables, string filter, List<LinkCondParam> conds, List<ViewFldParam> flds,
			bool useIsNull = false, bool isDistinct = false, bool notAddRcIdRel = false,
			string desc = "", string remark = "", string unionDefineJson="")
		{
			// The description is HTML-decoded, and AuthDesigners is reset to the current user
			// alone, replacing any list set by SaveViewAuth.
			var item = FillView(id, defineType, sql, baseTables, filter, conds, flds, useIsNull, isDistinct, notAddRcIdRel, unionDefineJson);
			item.Name = name;
			item.ClassId = parent;
			item.Description = desc.ToHtmlDecode();
			item.Remark = remark;
			// 传递用户Id
			item.AuthDesigners = UserId.ToString();

			var repo1 = new cESM();
			repo1.Connect(st);

			if (!repo1.SaveView(ref item)) { EchoError(repo1); }
			return Api();
		}

		/// <summary>
		/// 查询引用
		/// </summary>
		/// <param name="id"></param>
		/// <param name="noref"></param>
		/// <returns></returns>
		public ApiResult ViewRef(int id, bool noref)
		{
			// noref lists the views without references, a positive id lists references to that
			// view with the "0:" prefix, and anything else lists all view references.
			var repo1 = new cESM();
			repo1.Connect(st);
			IESRecordset rs;
			if (noref)
			{
				rs = repo1.getRefInfo2(true);
			}
			else if (id > 0)
			{
				rs = repo1.getRefInfo("0:" + id.ToString(), true);
			}
			else
			{
				rs = repo1.getRefInfo2(false);
			}
			var dt = rs.ToDataTable();
			rs.Dispose();
			return Api(dt);
		}
		#endregion

		#region 企业数据源
		/// <summary>
		/// 得到企业数据源(存储为系统中心库)
		/// </summary>
		/// <param name="id"></param>
		public ApiResult GetDataSource(int id = 0)
		{
			// Id 0 lists every data source as id and name; otherwise the full connection settings
			// of one source are returned. Both answers include the central database type as an
			// integer.
			var vals1 = new ESDataSourceRepo();
			vals1.Connect(st);
			if (id == 0)
			{
				var vals2 = vals1.GetAll();
				if (vals2 == null) { EchoError(vals1); }
				var vals = from t in vals2
						   select new
						   {
							   t.Id,
							   t.Name
						   };
				return Api(new { dsItems = vals, centerType = (int)st.dbmsType });
			}
			else
			{
				var ds = vals1.GetOne(id);
				if (ds == null) { EchoError(vals1); }
				var dt = new
				{
					ds.Id,
					ds.Name,
					ds.DbmsType,
					ds.SqlHomeInst,
					ds.DataSrc,
					ds.Port,
					ds.Db,
					ds.TransType,
					ds.JoinType,
					ds.UId,
					ds.Pwd,
					ds.Provider
				};

				return Api(new { stDs = dt, centerType = (int)st.dbmsType });
			}
		}

		/// <summary>
		/// 测试连接数据源
		/// </summary>
		/// <returns></returns>
		public ApiResult TestDataSource(DBMSTypes type, string host, int port, string db, string uid, string pwd)
		{
			// Only SQLSERVER sources are actually tested; any other type reports success without
			// connecting.
			if (type == DBMSTypes.SQLSERVER)
			{
				var agent = new DBAgent();
				if (!agent.CanConnect(type, host, port, db, uid, pwd, false, EnumDriverType.None, "", "", "", "")) { return Api(-1, agent.ErrDesc); }
			}
			return Api();
		}

		/// <summary>
		/// 保存数据源
		/// </summary>
		/// <returns></returns>
		public ApiResult SaveDataSource(int id, string name, DBMSTypes type, bool sqlHomeInst, string host, int port, string db, CESEnum_DBTransType tran, CESEnum_JoinType join, string uid, string pwd, string provider)
		{
			var repo1 = new ESDataSourceRepo();
			repo1.Connect(st);
			var item = id == 0 ? new cESDataSource() : repo1.GetOne(id);

			// Name, kind and DBMS type are set only when the source is created; an update changes
			// just the connection settings.
			if (id == 0)
			{
				item.DsType = CESEnum_DsType.ESDT_DATABASE;
				item.Name = name;
				item.DbmsType = type;
			}
			item.SqlHomeInst = sqlHomeInst;
			item.DataSrc = host;
			item.Port = port;
			item.Db = db;
			item.TransType = tran;
			item.JoinType = join;
			item.UId = uid;
			item.Pwd = pwd;
			item.Provider = provider;

			// The connection is tested only when both this source and the central database are
			// SQLSERVER; a failure returns its error without saving.
			if (type == DBMSTypes.SQLSERVER)
			{
				if (st.dbmsType == DBMSTypes.SQLSERVER)
				{
					var agent = new DBAgent();
					if (!agent.CanConnect(type, host, port, db, uid, pwd, false, EnumDriverType.None, "", "", "", "")) { return Api(-1, agent.ErrDesc); }
				}
			}

			var errmsg = "";
			if (!repo1.CheckUnique(item, ref errmsg))
			{
				EchoError(-1, errmsg);
			}

			// RegisterFDS stores both new and updated sources.
			if (!repo1.RegisterFDS(item)) { EchoError(repo1); }

			return Api();
		}

		/// <summary>
		/// 注销数据源
		/// </summary>
		/// <returns></returns>
		public ApiResult UnregDs(int dsId)
		{
			var repo1 = new ESDataSourceRepo();
			repo1.Connect(st);
			if (!repo1.Delete(dsId)) { EchoError(repo1); }

			return Api();
		}

		/// <summary>
		/// 得到数据库数据表清单和注册信息, Id=0为未注册，其他为已注册
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public ApiResult GetDsTables(string name)
		{
            DBMSTypes dbtype = DBMSTypes.ANY;
			string dbms = "";
			var repo1 = new ESDataSourceRepo();
			repo1.Connect(st);
			// dbtype and dbms are filled by the repository but not used further here.
			var ddtables = repo1.GetNativeTables(name, ref dbtype, ref dbms);
			if (ddtables == null) { EchoError(repo1); }

			var repo2 = new ESDBTableRepo();
			repo2.Connect(st);

			var tbls = repo2.GetAll(new CESType_FilterTable { fdsName = name }, false, false);
			// A left outer join of the native tables with the registered tables on name and schema
			// against RealName and Schem; an unregistered table gets Id 0, Reg false and an empty
			// DtName.
			var vals = from t in ddtables.GroupJoin(tbls, id => new { id.Name, id.schem }, r => new { Name = r.RealName, schem = r.Schem }, (t, tbls2) => new { t, tbls2 })
							  from tt in t.tbls2.DefaultIfEmpty()
							  select new
							  {
								  Id = tt == null ? 0 : tt.Id,
								  Name = t.t.Name,
								  t.t.type,
								  t.t.schem,
								  Reg = tt != null,
								  DtName= tt == null ? "" : tt.Name
							  };
			// Registered tables come first; OrderByDescending is stable, so each group keeps the
			// native order.
			vals = vals.OrderByDescending(o => o.Reg);
			return Api(vals);
		}

		private ESUsers _GetAllDesigners()
		{
			// Designers are listed in the scope of the current user's id, department and
			// organisation.
			var repo1 = new ESUserRepo();
			repo1.Connect(st);
			var loginItem = repo1.GetOne(UserId);
			return repo1.GetAllDesigner(loginItem.Id, loginItem.DeptId, loginItem.OrgId);
		}

		/// <summary>
		/// 得到数据库表及其字段
		/// </summary>
		/// <returns></returns>
		public ApiResult GetDsTbl(int tblId, string dsName, string scheme, string tblName, string type)
		{
			// Reads the native column list of a table and pre-fills a registration form: display
			// names default to the column names, and every designer starts with no permissions.
			var repo1 = new ESDataSourceRepo();
			repo1.Connect(st);
			var ds = repo1.GetOne(dsName);
			if (ds == null) { EchoError(repo1); }

			string dblink = "";
			bool canMap = false;
			// A source hosted in the central instance (SqlHomeInst) is read with an empty
			// data-source name.
			var db_flds = repo1.GetNativeTabDef(ds.SqlHomeInst ? "" : dsName, ds.DbmsType, ds.Db, tblName, scheme, ref dblink, ref canMap);
			if (db_flds == null) { EchoError(repo1); }

			var flds = db_flds.Select(t => new DsFldParam
			{
				ColumnName = t.columnName,
				MapType = t.mapType,
				Nullable = t.nullable,
				BaseType = t.baseType,
				Length = t.Length,
				DispName = t.columnName,
			}).ToList();

			var vals = _GetAllDesigners();
			var dispName = tblName;
			var auths = vals.Select(u => new DsDesignerAuthParam { Id = u.Id, Name = u.Name, Qry = false, Rewrite = false, Map = false }).ToList();
			// When re-registering, display names, base and picture types and the permissions of
			// the existing registration replace the defaults.
			if (tblId != 0)
			{
				var repo2 = new ESDBTableRepo();
				repo2.Connect(st);
				// 重新注册表，修改原已注册的表属性
				ESDBTable oldtbl = repo2.GetOne(tblId);
				if (oldtbl == null) { EchoError(repo2); }
				dispName = oldtbl.Name;

				foreach (var c in flds)
				{
					// A stored field matches a column by RealName, either as is or wrapped in
					// brackets for the central database type.
					var f = oldtbl.Fields.Find(f => f.RealName == c.ColumnName || f.RealName == SqlHelper.AddSquareBrackets(c.ColumnName, st.dbmsType));
					if (f != null)
					{
						// 已经注册的字段
						c.DispName = f.Name;
						c.FldBaseType = f.BaseType;
						c.FldPicType = f.PicType;
					}
				}

				foreach (var it in auths)
				{
					var o = oldtbl.Acl.Find(t => t.UserId == it.Id);
					if (o != null)
					{
						it.Qry = o != null && o.Qry;
						// sqlserver不能修改视图, 也不能在修改时增加参照（SQL Server视图不能包含大对象类型的参照字段）
						it.Rewrite = o != null && type != "V" && ds.DbmsType != DBMSTypes.SQLSERVER && o.Rewrite;
						it.Map = o != null && canMap && o.Map;
					}
				}
			}

			// canChgRw tells the client whether rewrite can be granted at all, using the same view
			// and SQLSERVER rule.
			var doc2 = new
			{
				canMap,
				canChgRw = type != "V" && ds.DbmsType != DBMSTypes.SQLSERVER,
			};
			var doc = new
			{
				auths,
				report = doc2,
			};

			return Api(new { dispName, flds, dt = doc });
		}

		/// <summary>
		/// 注销已注册的数据库表
		/// </summary>
		/// <param name="ids"></param>
		/// <returns></returns>
		public ApiResult UnregDsTbls(List<int> ids)
		{
			var repo1 = new ESDBTableRepo();
			repo1.Connect(st);

			foreach (var id in ids)
			{
				if (!repo1.Delete(id))
				{
					EchoError(repo1);
				}
			}
			return Api();
		}

		/// <summary>
		/// 注册数据库表
		/// </summary>
		/// <param name="tblId">已注册ID，未注册ID为0</param>
		/// <returns></returns>
		public ApiResult RegDsTbl(int tblId, string dsName, string scheme, string tblName, string type, string dispName,
			List<DsFldParam> flds, List<DsDesignerAuthParam> auths)
		{
			// Registers or re-registers a native table; the native definition is read again to
			// obtain the link name and the canMap flag.
			var repo1 = new ESDataSourceRepo();
			repo1.Connect(st);
			var ds = repo1.GetOne(dsName);
			if (ds == null) { EchoError(repo1); }

			string link = "";
			bool canMap = false;
			var dbflds = repo1.GetNativeTabDef(ds.SqlHomeInst ? "" : dsName, ds.DbmsType, ds.Db, tblName, scheme, ref link, ref canMap);
			if (dbflds == null) { EchoError(repo1); }

			var repo2 = new ESDBTableRepo();
			repo2.Connect(st);
			// Id 0 registers a new table; otherwise the stored registration is updated in place.
			var tbl = tblId != 0 ? repo2.GetOne(tblId) : new ESDBTable();
			tbl.RealName = tblName;
			tbl.FdsName = dsName;
			tbl.DsId = ds.Id;
			tbl.LinkName = link;
			tbl.CanMap = canMap;
			tbl.IsView = type == "V";
			tbl.Schem = scheme;
			tbl.Catalog = ds.Db;
			tbl.FdsDbmsType = ds.DbmsType;
			tbl.Created = true;
			// 重新注册时，删除字段与数据表fName没有对应关系的字段
			foreach (var t in tbl.Fields.Where(
				t => flds.Count(f => f.ColumnName == t.RealName || SqlHelper.AddSquareBrackets(f.ColumnName, st.dbmsType) == t.RealName) == 0).ToList())
			{
				tbl.Fields.Remove(t);
			}

			// 更新表信息
			foreach (var t in flds)
			{
				// Each request field is matched by real name, raw or bracketed; a missing field is
				// created under its display name.
				var c = tbl.Fields.Where(f => f.RealName == t.ColumnName || f.RealName == SqlHelper.AddSquareBrackets(t.ColumnName, st.dbmsType)).FirstOrDefault();
				if (c == null)
				{
					c = new ESDBField();
					c.Name = t.DispName;
					tbl.Fields.Add(c);
				}

				// 原注册对象动态更新字段列表时，修改了DispName，需更新名称，动态监测字段过程中，可能会修改字段名称为原实际DispName，此时需要更新
				if (t.DispName != c.Name)
				{
					// 原来字段已经存在，删除该字段
					tbl.Fields.Remove(c);
					// 采用新的名称作为字段名修改字段
					c.Name = t.DispName;
					// A renamed field is removed and added again after its name changes, so the
					// collection holds it under the new name.
					tbl.Fields.Add(c);
				}

				c.RealName = t.ColumnName;
				c.InnerType = t.MapType;
				c.NotNull = !t.Nullable;
				c.BaseType = t.BaseType;
				c.PicType = t.FldPicType;
				// A CHAR length up to 32767 is copied to L; a longer "ntext" column (compared
				// case-insensitively) becomes FLD_TEXT, and any other longer column stays CHAR
				// with L unchanged. Example: length 40000 with inner type NTEXT becomes FLD_TEXT.
				if (c.BaseType == CESEnum_BaseType.FLD_CHAR)
				{
					if (t.Length <= 32767)
					{
						c.L = t.Length;
					}
					else if (c.InnerType.ToLower() == "ntext")
					{
						c.BaseType = CESEnum_BaseType.FLD_TEXT;
					}
				}
			}
			// Permissions are rebuilt from the request with the same limits as GetDsTbl: no
			// rewrite on views or SQLSERVER sources, and no map unless the table can map.
			tbl.Acl = new ESDtDesignerAcl();
			foreach (var it in auths)
			{
				tbl.Acl.Add(new CESType_DtDesignerACI { UserId = it.Id, Qry = it.Qry, Rewrite = type != "V" && ds.DbmsType != DBMSTypes.SQLSERVER && it.Rewrite, Map = canMap && it.Map });
			}

			var repo = new cESM();
			repo.Connect(st);

			// The previous name is captured before the display name is applied and is passed with
			// the table to saveRegFldsTable.
			var dbname = tbl.Name;
			tbl.Name = dispName;
			if (!repo.saveRegFldsTable(ref tbl, dbname))
			{
				EchoError(repo);
			}

			return Api();
		}

		/// <summary>
		/// 批量注册数据表
		/// </summary>
		/// <param name="dsName"></param>
		/// <param name="tbls"></param>
		/// <param name="auths"></param>
		/// <returns></returns>
		public ApiResult RegDsTbls(string dsName, List<DsTableParam> tbls,
			List<DsDesignerAuthParam> auths)
		{
			// Batch registration: unlike RegDsTbl, the field display names and types come from the
			// existing registration rather than the request, and each table is saved separately,
			// so a failure leaves the earlier tables saved.
			var repo1 = new ESDataSourceRepo();
			repo1.Connect(st);
			var ds = repo1.GetOne(dsName);
			if (ds == null) { EchoError(repo1); }

			var repo2 = new ESDBTableRepo();
			repo2.Connect(st);

			foreach (var tbl in tbls)
			{
				string link = "";
				bool canMap = false;
				var dbflds = repo1.GetNativeTabDef(ds.SqlHomeInst ? "" : dsName, ds.DbmsType, ds.Db, tbl.TblName, tbl.Scheme, ref link, ref canMap);
				if (dbflds == null) { EchoError(repo1); }

				var flds = dbflds.Select(t => new DsFldParam
				{
					ColumnName = t.columnName,
					MapType = t.mapType,
					Nullable = t.nullable,
					BaseType = t.baseType,
					Length = t.Length,
					DispName = t.columnName,
				}).ToList();

				ESDBTable oldtbl;
				oldtbl = tbl.TblId != 0 ? repo2.GetOne(tbl.TblId) : new ESDBTable();
				oldtbl.RealName = tbl.TblName;
				oldtbl.FdsName = dsName;
				oldtbl.DsId = ds.Id;
				oldtbl.LinkName = link;
				oldtbl.CanMap = canMap;
				oldtbl.IsView = tbl.Type == "V";
				oldtbl.Schem = tbl.Scheme;
				oldtbl.Catalog = ds.Db;
				oldtbl.FdsDbmsType = ds.DbmsType;
				oldtbl.Created = true;
				// Only an already registered table has stored fields to copy names from; a new
				// table keeps the column names as display names.
				if (oldtbl.Fields.Count > 0)
				{
					foreach (var t in flds)
					{
						var c = oldtbl.Fields.Find(f => f.RealName == t.ColumnName || f.RealName == SqlHelper.AddSquareBrackets(t.ColumnName, st.dbmsType));
						if (c != null)
						{
							// 已经注册的字段
							t.DispName = c.Name;
							t.FldBaseType = c.BaseType;
							t.FldPicType = c.PicType;
						}
					}
				}
				// 重新注册时，删除字段与数据表fName没有对应关系的字段
				foreach (var t in oldtbl.Fields.Where(
					t => flds.Count(f => f.ColumnName == t.RealName || SqlHelper.AddSquareBrackets(f.ColumnName, st.dbmsType) == t.RealName) == 0).ToList())
				{
					oldtbl.Fields.Remove(t);
				}

				// 更新表信息
				foreach (var t in flds)
				{
					var c = oldtbl.Fields.Where(f => f.RealName == t.ColumnName || f.RealName == SqlHelper.AddSquareBrackets(t.ColumnName, st.dbmsType)).FirstOrDefault();
					if (c == null)
					{
						c = new ESDBField();
						c.Name = t.DispName;
						oldtbl.Fields.Add(c);
					}

					// 原注册对象动态更新字段列表时，修改了DispName，需更新名称，动态监测字段过程中，可能会修改字段名称为原实际DispName，此时需要更新
					if (t.DispName != c.Name)
					{
						// 原来字段已经存在，删除该字段
						oldtbl.Fields.Remove(c);
						// 采用新的名称作为字段名修改字段
						c.Name = t.DispName;
						oldtbl.Fields.Add(c);
					}

					c.RealName = t.ColumnName;
					c.InnerType = t.MapType;
					c.NotNull = !t.Nullable;
					c.BaseType = t.BaseType;
					c.PicType = t.FldPicType;
					if (c.BaseType == CESEnum_BaseType.FLD_CHAR)
					{
						if (t.Length <= 32767)
						{
							c.L = t.Length;
						}
						else if (c.InnerType.ToLower() == "ntext")
						{
							c.BaseType = CESEnum_BaseType.FLD_TEXT;
						}
					}
				}
				oldtbl.Acl = new ESDtDesignerAcl();
				foreach (var it in auths)
				{
					oldtbl.Acl.Add(new CESType_DtDesignerACI { UserId = it.Id, Qry = it.Qry, Rewrite = tbl.Type != "V" && ds.DbmsType != DBMSTypes.SQLSERVER && it.Rewrite, Map = canMap && it.Map });
				}

				var repo = new cESM();
				repo.Connect(st);

				var dbname = oldtbl.Name;
				oldtbl.Name = tbl.Disp;
				if (!repo.saveRegFldsTable(ref oldtbl, dbname))
				{
					EchoError(repo);
				}
			}
			return Api();
		}
		#endregion

		#region 引导图
		/// <summary>
		/// 得到引导图节点属性设置所需的数据
		/// </summary>
		/// <returns></returns>
		[Auth("AuthAdmin")]
		public ApiResult GetMapNodeProp()
		{
			// Collects everything the map-node editor offers: map objects as link targets, the
			// banners, the detail choices of some banners and the application type tree.
			var repo = new cESBannerRepo();
			repo.Connect(st);
			var repo2 = new cBORepo();
			repo2.Connect(st);

			var items2 = repo2.GetAll(new CESType_FilterObj { UserId = 0, OpType = 1, ObjTypes = ((int)CESEnum_objType.jxMap).ToString() });
			var reports = items2.Select(t => new NameValueParam<string, int> { Name = t.Name, Value = t.ObjId }).ToList();

			var banners = (List<cESBanner>)repo.GetAll((int)CESEnum_objType.jxBanner, UserId);
			var banners2 = from t in banners
						   select new { t.BannerId, t.BannerName, t.BuiltIn };
			var banners3 = new Dictionary<int, object>();
			var items3 = repo2.GetAll(new CESType_FilterObj { UserId = 0, OpType = 1, ObjTypes = "1,2,6" });

			var rootDm = new ESDmFolderRepo(st);

			// Panorama banners list the root folders, showing the repository name at folder level
			// 1; graphic-report banners list every object of the types in items3; custom banners
			// list only the objects in their own items. A built-in banner matching neither case
			// adds nothing.
			foreach (var t in banners)
			{
				if (t.BannerId == (int)CESEnum_objType.DESIGNITEM_PANORAMA)
				{
					var rootItems = rootDm.GetAll(0);
					if (rootItems == null) { EchoError(rootDm.ErrNumber, rootDm.ErrDescription); }
					var items = from t2 in rootItems select new NameValueParam<string, int> { Name = t2.FolderLevel == 1 ? t2.RepositoryName : t2.FolderName, Value = t2.FolderId };
					banners3.Add(t.BannerId, items.ToList());
				}
				if (t.BannerId == (int)CESEnum_objType.jxGraphicReport)
				{
					var items = from t2 in items3 select new { name = t2.Name, no = t2.No, path = t2.ClassPath, value = t2.ObjId };
					banners3.Add(t.BannerId, items.ToList());
				}
				if (!t.BuiltIn)
				{
					var rr = repo.GetOne(t.BannerId);
					var items = from t2 in items3.Where(t2 => rr.Items.Exists(bo => bo.ObjId == t2.ObjId)) select new { name = t2.Name, no = t2.No, path = t2.ClassPath, value = t2.ObjId };
					banners3.Add(t.BannerId, items.ToList());
				}
			}

			var tbls = GetTmpClasses();
			var vals1 = MakeTmpClassesForTree(tbls);

			return Api(new { appTypeItems = vals1, bannerItems = banners2, bannerDetailItems = banners3, reportTypeItems = reports });
		}

		/// <summary>
		/// 得到所有引导图
		/// </summary>
		/// <returns></returns>
		[Auth("AuthAdmin")]
		public ApiResult GetGuidingMaps()
		{
			// An auth admin is passed 0 as the user and sees every map; anyone else is passed
			// their own id.
			var items = GetAllBOsForDesigner(-1, IsAuthAdmin ? 0 : UserId, 0, new CESEnum_objType[] { CESEnum_objType.jxMap });

			var vals = from t in items select new { t.ObjId, t.Name, bo = t };
			return Api(vals);
		}

		/// <summary>
		/// 打开一个引导图
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		[Auth("EveryOne")]
		public ApiResult GetGuidingMap(int id)
		{
			// Loads a map for the editor or viewer, converting the stored shape and line XML into
			// attribute dictionaries in client form. Id 0 returns an empty map.
			cESMapRepo repo1 = new cESMapRepo();
			repo1.Connect(st);
			var map = id == 0 ? new cESMap() : repo1.GetOne(id, false);
			if (map == null) { EchoError(repo1); }

			var designers = _GetAllDesigners();

			if (!string.IsNullOrEmpty(map.BGImg))
			{
				map.BGImg = Util.DynamicImgPath(map.BGImg);
			}
			var mapObj = new
			{
				bgcolor = map.BGColor,
				bgimg = map.BGImg,
				bgimgLo = ((int)map.BGImgLayout).ToString(),
				nodes = new List<Dictionary<string, string>>(),
				lines = new List<Dictionary<string, string>>(),
			};

			if (!string.IsNullOrEmpty(map.MapSpec))
			{
				var doc = new XmlDocument();
				doc.LoadXml(map.MapSpec);
				// Each shape and line element becomes a name-to-value dictionary of its
				// attributes.
				var nodes = doc.SelectNodes("//shape").Cast<XmlNode>().Select(n => n.Attributes.Cast<XmlAttribute>().Select(t => new { t.Name, t.Value }).ToDictionary(n1 => n1.Name, n1 => n1.Value)).ToList();
				var lines = doc.SelectNodes("//line").Cast<XmlNode>().Select(n => n.Attributes.Cast<XmlAttribute>().Select(t => new { t.Name, t.Value }).ToDictionary(n1 => n1.Name, n1 => n1.Value)).ToList();
				// 把绘图坐标转换为显示及转换到对话框适应的坐标
				double x, y, w, h;
				foreach (var node in nodes)
				{
					// 把原图像路径修改为真正可显示的路径
					if (node.ContainsKey("imgPath") && !string.IsNullOrEmpty(node["imgPath"]))
					{
						node["imgPath"] = Util.DynamicImgPath(node["imgPath"]);
					}
					if (!node.ContainsKey("textAlign"))
						node.Add("textAlign", "1");
					if (!node.ContainsKey("font"))
						node.Add("font", "1");
					// Missing text align and font default to "1". Colours are stored as signed
					// ARGB integers; the hex string's first two digits (alpha) are dropped.
					// Example: -16776961 is "ff0000ff" in hex and becomes "#0000ff"; "0" means no
					// colour.
					if (!node.ContainsKey("color"))
						node.Add("color", "");
					else if (node["color"] == "0")
						node["color"] = "";
					else
						node["color"] = string.Format("#{0}", Convert.ToString(Convert.ToInt32(node["color"]), 16).Substring(2));
					if (!node.ContainsKey("bgcolor"))
						node.Add("bgcolor", "");
					else if (node["bgcolor"] == "0")
						node["bgcolor"] = "";
					else
						node["bgcolor"] = string.Format("#{0}", Convert.ToString(Convert.ToInt32(node["bgcolor"]), 16).Substring(2));
					// 此代码应与前台 normalizeNode() 函数中的转换互补
					x = Util.ParseDftDouble(node["x"], 0);
					y = Util.ParseDftDouble(node["y"], 0);
					w = Util.ParseDftDouble(node["w"], 0);
					h = Util.ParseDftDouble(node["h"], 0);
					// Stored coordinates are shape centres and the client uses the top-left
					// corner: x 100 with width 40 becomes 80. MapParam.ToXml applies the inverse.
					node["x"] = Util.DftDoubleString(x - w / 2);
					node["y"] = Util.DftDoubleString(y - h / 2);

					// A node's text alignment from the spec is copied onto the map node with the
					// same key.
					if (map.Nodes.ContainsKey(node["key"]))
					{
						var map_node = map.Nodes.Item(node["key"]);
						if (map_node != null)
						{
							map_node.TextAlign = (CESEnum_TextAlign)int.Parse(node["textAlign"]);
						}
					}
				}
				foreach (var line in lines)
				{
					// Line colours use the same conversion, and a non-numeric stored value is also
					// treated as no colour.
					if (!line.ContainsKey("lColor"))
						line.Add("lColor", "");
					else if (line["lColor"] == "0" || !Pubfunc.IsNumeric(line["lColor"]))
						line["lColor"] = "";
					else
						line["lColor"] = string.Format("#{0}", Convert.ToString(Convert.ToInt32(line["lColor"]), 16).Substring(2));
				}

				mapObj.nodes.AddRange(nodes);
				mapObj.lines.AddRange(lines);
			}

			var dt = new
			{
				mapName = map.MapName,
				mapId = map.MapId,
				nodes = from t
							in map.Nodes
						select MapNodeParam.FromESMapNode(t),
				mapPro = mapObj
			};

			// A new map is always designable; otherwise the user must be in the map's design list.
			bool canDgn = id == 0; // 0表示新建，非0时，表示允许设计
			if (map.BaseObj.DesignAcl.Exists(t => t.DesignerId == st.loginInfo.userId)) { canDgn = true; }
			// A user who neither designs the map nor is an auth admin gets the map without any
			// permission data.
			if (!canDgn && !st.loginInfo.isAuthAdmin) { return Api(dt); }

			// 权限
			var vals3 = from t in map.BaseObj.Acl select new { authBy = t.AuthBy, t.Name, t.Id };
			// An auth admin who is not a designer also gets the viewing permissions; designers
			// additionally get every designer, with the current user always checked.
			if (!canDgn) { return Api(dt.Mixin(new { stAcl = vals3 })); }

			// 设计权限
			var vals4 = from t in designers
						select new { dgnId = t.Id, dgnName = t.Name, check = map.BaseObj.DesignAcl.Where(m => m.DesignerId == t.Id).Count() > 0 || t.Id == UserId };

			return Api(dt.Mixin(new { stAcl = vals3, stDesignAci = vals4 }));
		}

		/// <summary>
		/// 保存引导图权限
		/// </summary>
		/// <param name="id"></param>
		/// <param name="auths"></param>
		/// <returns></returns>
		[Auth("AuthAdmin")]
		public ApiResult SaveGuidingMapAuth(int id, List<AuthParam> auths)
		{
			cESMapRepo repo1 = new cESMapRepo();
			repo1.Connect(st);
			cESMap item = repo1.GetOne(id, false);
			if (item == null) { EchoError(repo1); }

			// The viewing permissions are replaced as a whole. AuthBy 0 fills the role fields and
			// 1 the user fields; any other value gets zero ids and empty names.
			item.BaseObj.Acl.Clear();
			foreach (var t in auths)
			{
				// 0角色，1用户
				item.BaseObj.Acl.Add(new cBOAci
				{
					AuthBy = t.AuthBy,
					RoleId = t.AuthBy == 0 ? t.Id : 0,
					RoleName = t.AuthBy == 0 ? t.Name : "",
					UserId = t.AuthBy == 1 ? t.Id : 0,
					UserName = t.AuthBy == 1 ? t.Name : ""
				});
			}
			// UpdAcl writes only the base object's permissions, not the map itself.
			if (!repo1.UpdAcl(ref item.BaseObj))
			{
				EchoError(repo1);
			}

			return Api();
		}
		/// <summary>
		/// 保存引导图
		/// </summary>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="nodes"></param>
		/// <param name="map"></param>
		/// <param name="auths"></param>
		/// <param name="designers"></param>
		/// <returns></returns>
		public ApiResult SaveGuidingMap(int id, string name, List<MapNodeParam> nodes, MapParam map,
			List<AuthParam> auths, List<DgnAuthParam> designers)
		{
			cESMapRepo repo1 = new cESMapRepo();
			repo1.Connect(st);
			cESMap item = id == 0 ? new cESMap() : repo1.GetOne(id, false);
			if (item == null) { EchoError(repo1); }

			// ToXml also rewrites the map's node dictionaries (colours to integers, coordinates to
			// centres), and the same changed map object is returned to the client at the end.
			item.MapSpec = map.ToXml();
			item.Nodes.Clear();
			if (nodes != null)
			{
				foreach (var t in nodes)
				{
					item.Nodes.Add(t.ToESMapNode());
				}
			}

			_GetAllDesigners();

			item.MapName = name;
			item.BGColor = map.BgColor;
			// The background image is stored as a plain path, and an empty layout defaults to
			// ESLO_CENTER.
			item.BGImg = string.IsNullOrEmpty(map.BgImg) ? "" : Util.DeDynamicImgPath(map.BgImg);
			item.BGImgLayout = string.IsNullOrEmpty(map.BgImgLayout) ? CESEnum_BGImgLayout.ESLO_CENTER : (CESEnum_BGImgLayout)int.Parse(map.BgImgLayout);

			// 保存权限以及设计权限
			item.BaseObj.Name = name;
			item.BaseObj.ObjType = CESEnum_objType.jxMap;
			item.BaseObj.OpType = CESEnum_opType.OPT_RW;

			item.BaseObj.Acl.Clear();
			foreach (var t in auths)
			{
				// 0角色，1用户
				item.BaseObj.Acl.Add(new cBOAci
				{
					AuthBy = t.AuthBy,
					RoleId = t.AuthBy == 0 ? t.Id : 0,
					RoleName = t.AuthBy == 0 ? t.Name : "",
					UserId = t.AuthBy == 1 ? t.Id : 0,
					UserName = t.AuthBy == 1 ? t.Name : ""
				});
			}
			// Only designers with Dgn set are kept; the design list is rebuilt from scratch.
			item.BaseObj.DesignAcl.Clear();
			foreach (var t in designers)
			{
				if (t.Dgn)
				{
					item.BaseObj.DesignAcl.Add(new cBODesignAci
					{
						DesignerId = t.DesignerId,
						DesignerName = t.DesignerName,
						Dgn = true
					});
				}
			}
			// A map with MapId 0 is added; any other is updated.
			if (item.MapId == 0)
			{
				if (!repo1.Add(ref item)) { EchoError(repo1); }
			}
			else
			{
				if (!repo1.Update(ref item)) { EchoError(repo1); }
			}
			return Api(map);
		}
		/// <summary>
		/// 删除一个引导图
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public ApiResult DeleteGuidingMap(int id)
		{
			cESMapRepo repo1 = new cESMapRepo();
			repo1.Connect(st);
			cESMap item = repo1.GetOne(id, false);
			if (item == null) { EchoError(repo1); }
			// Deletion requires design rights on the map's base object and otherwise reports code
			// -3 with no message.
			if (!HasDgnAuth(item.BaseObj))
			{ EchoError(-3, ""); }
			if (!repo1.Delete(id)) { EchoError(repo1); }

			return Api();
		}

		public ApiResult GetSysVarList()
		{
			// GetSysVar fills the two variable lists; the function list is a fixed string.
			cExpressionWrapper wrap = new cExpressionWrapper();
			string val1 = "", val2 = "";
			wrap.GetSysVar(ref val1, ref val2, false);
			string val3 = "MD5(),BASE64()";

			return Api(new { values = val1, results = val2, funcs = val3 });
		}


		public ApiResult MakeMapUrlParam(string param)
		{
			var repo1 = new cESMapRepo();
			repo1.Connect(st);
			// MakeParam turns param into the encoded form returned to the client, or reports the
			// repository error.
			string newparam = "";
			if (!repo1.MakeParam(param, ref newparam))
			{
				EchoError(repo1);
			}
			return Api(newparam);
		}
		#endregion

		#region 数据表管理
		public ApiResult GetDbTable(int type)
		{
			// Type 1 reads per-table usage, including size in MB, from a recordset that the using
			// block disposes; any other type lists created tables, with views included only for
			// type 3.
			ESDBTableRepo repo1 = new ESDBTableRepo();
			repo1.Connect(st);
			var vals1 = new List<object>();
			if (type == 1)
			{
				using (IESRecordset rs = repo1.GetUserDBTableInfo())
				{
					// The recordset is walked with eof and MoveNext; each row must call MoveNext
					// or the loop never ends.
					while (!rs.eof)
					{
						vals1.Add(new
						{
							tblId = rs.get_fieldsInt("DtId"),
							tblName = rs.get_fieldsText("DtName"),
							createdDate = rs.get_fieldsDate("CreDate"),
							referenceTbs = rs.get_fieldsText("MapByRtNames"),
							usedMB = rs.get_fieldsDouble("UsedMB")
						});
						rs.MoveNext();
					}
				}
			}
			else
			{
				var rr = new CESType_FilterTable { createdOnly = true, noView = !(type == 3), tableType = type };
				foreach (ESDBTable t in repo1.GetAll(rr, false, false))
				{
					vals1.Add(new
					{
						tblId = t.Id,
						tblName = t.Name,
						createdDate = t.CreTime,
						referenceTbs = t.MapByRtNames,
					});
				}
			}
			return Api(new { adts = vals1 });
		}

		public ApiResult GetDtRef(int id)
		{
			cESM repo1 = new cESM();
			repo1.Connect(st);

			DataTable dt = null;
			// References to a table are requested with the same "0:" prefix as in ViewRef.
			using (IESRecordset rs = repo1.getRefInfo("0:" + id.ToString(), true))
			{
				dt = rs.ToDataTable();
			}
			return Api(dt);
		}

		#region 数据表索引
		public ApiResult GetDtIndex(int id)
		{
			// Returns the table's indexes with their fields and order, plus the fields an index
			// may use; TEXT, IMAGE and FILE fields are excluded.
			var repo1 = new ESDBIndexRepo();
			repo1.Connect(st);
			var vals1 = (from t in repo1.GetAll(id, "")
						 select new
						 {
							 t.Id,
							 t.Name,
							 t.IsUnique,
							 t.IsClustered,
							 flds = from f in t.IdxFlds
									select new
									{
										f.FldId,
										f.OrderBy
									}
						 });

			var repo2 = new ESDBFieldRepo();
			repo2.Connect(st);
			var vals2 = from t in repo2.GetAllSimple(id)
						where t.BaseType != CESEnum_BaseType.FLD_TEXT && t.BaseType != CESEnum_BaseType.FLD_IMAGE && t.BaseType != CESEnum_BaseType.FLD_FILE
						select new { t.Id, t.Name };
			return Api(new { indexItems = vals1, fldItems = vals2 });
		}
		public ApiResult SaveDtIndex(int id, List<DBIndexModel> list)
		{
			var repo1 = new ESDBIndexRepo();
			repo1.Connect(st);
			// Reconciles the stored indexes with the submitted list, marking each index as changed
			// or deleted, and stores all of them in one Save.
			var items = repo1.GetAll(id, "");

			var repo4 = new ESDBTableRepo();
			repo4.Connect(st);
			var tbl = repo4.GetOne(id);

			if (list == null) { list = new List<DBIndexModel>(); }
			// Stored indexes missing from the request are flagged IsDelete before Save.
			foreach (var idx in items.Where(t => !list.Exists(n => n.Id == t.Id)))
			{
				idx.IsDelete = true;
				items.Add(idx);
			}
			ESDBIndex item = null;
			foreach (var t in list)
			{
				// Id 0 creates a new index on this table, marked changed so its fields are
				// written.
				if (t.Id == 0)
				{
					item = new ESDBIndex();
					item.DtId = id;
					item.DtName = tbl.Name;
					item.IsIndex = true;
					item.IsChange = true;
					item.Name = t.Name;
					item.IsClustered = t.IsClustered;
					item.IsUnique = t.IsUnique;
					items.Add(item);
				}
				else
				{
					item = items.ItemById(t.Id);
					if (item.Name != t.Name || item.IsClustered != t.IsClustered || item.IsUnique != t.IsUnique)
					{
						item.Name = t.Name;
						item.IsClustered = t.IsClustered;
						item.IsUnique = t.IsUnique;
						item.IsChange = true;
					}
					// 当前索引项的个数不等，或同一个字段索引的排序方式不同，置isChange为真
					string oldsets = string.Join(",", item.IdxFlds.Select(t => string.Format("{0}:{1}", t.FldId, t.OrderBy)));
					string newsets = string.Join(",", t.IdxFlds.Select(t => string.Format("{0}:{1}", t.FldId, t.OrderBy)));
					item.IsChange = item.IsChange || oldsets != newsets;
				}
				// 需要检测字段
				if (item.IsChange)
				{
					item.IdxFlds.Clear();
					int no = 0;
					foreach (var f in t.IdxFlds)
					{
						item.IdxFlds.Add(new CESType_IdxFld
						{
							FldId = f.FldId,
							FldName = tbl.Fields.Where(t => t.Id == f.FldId).Select(t => t.Name).FirstOrDefault(),
							OrderBy = f.OrderBy,
							FldNo = ++no
						});
					}
				}
			}
			if (!repo1.Save(ref items))
			{ EchoError(repo1); }
			return Api();
		}
		#endregion

		#region 数据表备份
		public ApiResult GetBakData(int dtId, int page = 1, int size = 0, string sort = "", int order = 0)
		{
			// Returns one page of the table's backup rows; a size of 0 means 50 rows, and the
			// reported table name is the table name plus "_bak".
			ESDBTableRepo repo1 = new ESDBTableRepo();
			repo1.Connect(st);
			ESDBTable tbl = repo1.GetOne(dtId);

			cGetData repo2 = new cGetData();
			repo2.Connect(st);
			int total = 0;
			if (size == 0)
				size = 50;
			var rs = repo2.GetDataBak(tbl, ref total, size, page, sort, (CESEnum_OrdType)order);

			var dt = rs.ToDataTable();
			if (rs != null)
			{
				rs.Dispose();
			}
			return Api(Util.Mixin(Util.MakeDataPage(dt, page, size, total), new
			{
				tbName = tbl.Name + "_bak",
			}));
		}
		public ApiResult DelBakData(int dtId, List<Dictionary<string, string>> list)
		{
			var repo1 = new ESDBTableRepo();
			repo1.Connect(st);
			var tbl = repo1.GetOne(dtId);

			// Each dictionary identifies one backup row; the rows are deleted one by one.
			foreach (var r in list)
			{
				if (!repo1.DelBakData(tbl, r))
				{ EchoError(repo1); }
			}
			return Api(new { });
		}

		public ApiResult DelBakDataByDate(int dtId, int type, int num, string date)
		{
			// Type 0 deletes backups older than num days, type 1 older than num months, and type 2
			// older than the given date; other types return the error. Example: type 0 with num 7
			// uses now minus 7 days.
			DateTime bakDate = DateTime.Now;
			if (type == 2)
			{
				if (!DateTime.TryParse(date, out bakDate))
				{
					return Api(-1, mRm.GetString("R84054"));
				}
			}
			else if (type == 0)
			{
				bakDate = bakDate.AddDays(-num);
			}
			else if (type == 1)
			{
				bakDate = bakDate.AddMonths(-num);
			}
			else
			{
				return Api(-1, mRm.GetString("R84054"));
			}
			var repo1 = new ESDBTableRepo();
			repo1.Connect(st);
			var tbl = repo1.GetOne(dtId);

			repo1.DelBakData(tbl, bakDate);
			return Api();
		}

		public ApiResult ClrBakData(int dtId)
		{
			// Deletes all backup rows of the table.
			var repo1 = new ESDBTableRepo();
			repo1.Connect(st);
			var tbl = repo1.GetOne(dtId);
			repo1.DelBakData(tbl);
			return Api();
		}
		#endregion
		#endregion

		#region 参数类
		/// <summary>
		/// 数据源字段注册参数
		/// </summary>
		public class DsFldParam
		{
			/// <summary>
			/// One column of a native table as sent to and from the registration form.
			/// </summary>
			public string ColumnName { get; set; }
			public string MapType { get; set; }
			public bool Nullable { get; set; }
			public CESEnum_BaseType BaseType { get; set; }
			public int Length { get; set; }
			public string DispName { get; set; }
			/// <summary>
			/// FldBaseType and FldPicType carry the values of an already registered field; RegDsTbl
			/// stores FldPicType as the field's PicType.
			/// </summary>
			public CESEnum_BaseType FldBaseType { get; set; }
			public string FldPicType { get; set; }
		}

		/// <summary>
		/// 数据表设计者权限参数
		/// </summary>
		public class DsDesignerAuthParam
		{
			public int Id { get; set; }
			public string Name { get; set; }
			public bool Qry { get; set; }
			public bool Rewrite { get; set; }
			/// <summary>
			/// Map is granted only when the table can be mapped, and Rewrite never for views or
			/// SQLSERVER sources.
			/// </summary>
			public bool Map { get; set; }
		}

		/// <summary>
		/// 引导图节点参数
		/// </summary>
		public class MapNodeParam
		{
			public int Id { get; set; }
			public string Name { get; set; }
			public string Img { get; set; }
			public int Align { get; set; }
			public int Op { get; set; }
			public int ObjId { get; set; }
			public string ObjName { get; set; }
			public int BannerObjId { get; set; }
			public string Url { get; set; }
			public string Path { get; set; }
			public string Key { get; set; }
			public string Params { get; set; }

			/// <summary>
			/// The image path is converted for display only when present; null or empty is passed
			/// through.
			/// </summary>
			public static MapNodeParam FromESMapNode(cESMapNode node)
			{
				return new MapNodeParam
				{
					Id = node.NodeId,
					Name = node.NodeName,
					Img = string.IsNullOrEmpty(node.PicPath) ? node.PicPath : Util.DynamicImgPath(node.PicPath),
					Align = (int)node.TextAlign,
					Op = (int)node.Op,
					ObjId = node.ObjId,
					ObjName = node.ObjName,
					BannerObjId = node.BannerObjId,
					Url = node.ToUrl,
					Path = node.RunProg,
					Key = node.GraNodeKey,
					Params = node.Params
				};
			}

			public cESMapNode ToESMapNode()
			{
				var node = new cESMapNode
				{
					NodeId = Id,
					NodeName = Name,
					TextAlign = (CESEnum_TextAlign)Align,
					PicPath = string.IsNullOrEmpty(Img) ? "" : Util.DeDynamicImgPath(Img),
					Op = (CESEnum_NodeOpType)Op,
					GraNodeKey = Key
				};
				// Which targets are kept depends on the operation: object ops keep the object id
				// and name, and banner ops the banner id; URL ops keep the address and parameters,
				// program ops the program path and parameters, and NODEOP_NONE keeps none.
				if (node.Op != CESEnum_NodeOpType.NODEOP_NONE && node.Op != CESEnum_NodeOpType.NODEOP_URL && node.Op != CESEnum_NodeOpType.NODEOP_PROG)
				{
					node.ObjId = ObjId;
					node.ObjName = ObjName;
					if (node.Op == CESEnum_NodeOpType.NODEOP_BANNER)
					{
						node.BannerObjId = BannerObjId;
					}
				}
				else if (node.Op == CESEnum_NodeOpType.NODEOP_URL)
				{
					node.ToUrl = Url;
					node.Params = Params;
				}
				else if (node.Op == CESEnum_NodeOpType.NODEOP_PROG)
				{
					node.RunProg = Path;
					node.Params = Params;
				}
				return node;
			}
		}

		/// <summary>
		/// 引导图参数
		/// </summary>
		public class MapParam
		{
			/// <summary>
			/// Scratch coordinates used while ToXml converts each node.
			/// </summary>
			private double x;
			private double y;
			private double w;
			private double h;

			public string BgImg { get; set; }
			public string BgImgLayout { get; set; }
			public int BgColor { get; set; }
			public List<Dictionary<string, string>> Nodes { get; set; }
			public List<Dictionary<string, string>> Lines { get; set; }

			/// <summary>
			/// 转换为引导图的XML定义
			/// </summary>
			/// <returns></returns>
			public string ToXml()
			{
				// Without nodes the spec is empty, and any lines are dropped as well. The node
				// dictionaries are modified in place, so the caller's MapParam changes.
				if (Nodes == null || Nodes.Count == 0) { return string.Empty; }

				var doc = new XmlDocument();
				var eleGraphic = doc.AppendChild(doc.CreateElement("graphic"));
				Util.SetAttribute(eleGraphic, "w", "0");
				Util.SetAttribute(eleGraphic, "h", "0");
				var eleShapes = eleGraphic.AppendChild(doc.CreateElement("shapes"));
				foreach (var node in Nodes)
				{
					// Colours are converted from the client's string form to the signed ARGB
					// integer that GetGuidingMap converts back.
					if (node.ContainsKey("color"))
					{
						node["color"] = FromRgbString(node["color"]).ToString();
					}
					if (node.ContainsKey("bgcolor"))
					{
						node["bgcolor"] = FromRgbString(node["bgcolor"]).ToString();
					}
					// 显示坐标转换为绘图坐标
					x = Util.ParseDftDouble(node["x"], 0);
					y = Util.ParseDftDouble(node["y"], 0);
					w = Util.ParseDftDouble(node["w"], 0);
					h = Util.ParseDftDouble(node["h"], 0);
					// Client top-left coordinates become stored centres: x 80 with width 40
					// becomes 100.
					node["x"] = Util.DftDoubleString(x + w / 2);
					node["y"] = Util.DftDoubleString(y + h / 2);

					var eleShape = (XmlElement)eleShapes.AppendChild(doc.CreateElement("shape"));
					// Every key except imgPath becomes an attribute of the shape element.
					foreach (var key in node.Keys.Except(new string[] { "imgPath" }))
					{
						eleShape.SetAttribute(key, node[key]);
					}
				}
				if (Lines != null)
				{
					var eleLines = eleGraphic.AppendChild(doc.CreateElement("lines"));
					foreach (var line in Lines)
					{
						var eleLine = (XmlElement)eleLines.AppendChild(doc.CreateElement("line"));
						foreach (var key in line.Keys)
						{
							eleLine.SetAttribute(key, line[key]);
						}
					}
				}
				return doc.OuterXml;
			}

			/// <summary>
			/// 把 #rrggbb 或 rgba(r,g,b,a) 格式的颜色转换为整数
			/// </summary>
			/// <param name="val"></param>
			/// <returns></returns>
			private int FromRgbString(string val)
			{
				// An empty value gives 0. "#0000ff" becomes an opaque colour whose ARGB is
				// -16776961. For rgba, alpha is the fraction times 255, truncated:
				// "rgba(255,0,0,0.5)" gives alpha 127. Any other format gives 0.
				if (string.IsNullOrEmpty(val)) { return 0; }

				if (val.StartsWith("#"))
				{
					var color = Color.FromArgb(
						int.Parse(val.Substring(1, 2), NumberStyles.HexNumber),
						int.Parse(val.Substring(3, 2), NumberStyles.HexNumber),
						int.Parse(val.Substring(5, 2), NumberStyles.HexNumber));
					return color.ToArgb();
				}
				if (val.StartsWith("rgba("))
				{
					val = val.Trim().Substring(5);
					var parts = val.Substring(0, val.Length - 1).Split(',');
					return Color.FromArgb((int)(float.Parse(parts[3]) * 255), int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2])).ToArgb();
				}
				return 0;
			}
		}
		#endregion
	}
}
