/*
 * Controller actions for template administration. Reminders are saved and deleted, with their
 * conditions and texts converted to spec form against the template's tables. Template property
 * flags are updated one template at a time or in batch, and the template cache is cleared
 * afterwards. Template workbooks go through a cycle: WpsGetTmpFile checks a file out into the
 * user's work directory, WpsSaveTmp writes it back, can extract pictures into ES_TmpPic, then
 * checks it in. Names passed by the client are resolved through WorkDirPath, and failures are
 * reported through EchoError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using CLDBCommon;
using System.IO;
using Spire.Xls;
using Spire.Xls.Core;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using EsWeb.Utility;

namespace EsWeb.Controllers
{
	public partial class TmpDesignController : BaseApiController
	{
		/// <summary>
		/// Adds a numeric Id and a mapped field name to ESRtField; MapFld starts as an empty
		/// string, not null.
		/// </summary>
		public class DefFld : ESRtField
		{
			public int Id;
			public string MapFld = "";
		}
		/// <summary>
		/// Posted field-style options; the table names default to empty strings, simple to true,
		/// style, optType and optCreate to 1, and fldsOverlap to -1.
		/// </summary>
		public class PostStyleFlds
		{
			public bool simple = true;
			public int mapTableId;
			public List<DefFld> defFlds;
			public string rtId;
			public string tableName = "";
			public string newTableName = "";
			public string mapTableName = "";
			public int style = 1;
			public int optType = 1;
			public int optCreate = 1;
			public int fldsOverlap = -1;
			public bool extDownward;
			public bool extRightward;
			public bool extDownward2;
			public bool extRightward2;
			public int sheetId;
		}

		/// <summary>
		/// A RmdId above zero edits a stored reminder, otherwise the posted object is inserted.
		/// Both paths then force the task type, sync the name onto task and reminder, convert
		/// conditions and texts to spec form, save the task, then check uniqueness and save the
		/// reminder.
		/// </summary>
		public ApiResult SaveTmpRmd()
		{
			var rtId = Request["RtId"];
			var md = ConvertHelper.ToJsonObj<cTmpRmd>(Request["postJson"]);
			var taskRepo = new ESAutoTaskRepo();
			taskRepo.Connect(thisConn.m_stateForBradeTix);
			var repo = new cTmpRmdRepo();
			repo.Connect(thisConn.m_stateForBradeTix);

			cTmpRmd tmpRmd = new cTmpRmd();
			if (md.RmdId > 0)//edit
			{
				// Only the listed fields are copied from the post; anything else on the stored
				// reminder keeps its saved value.
				tmpRmd = repo.GetOne(md.RmdId);
				if(tmpRmd == null) EchoError(repo);

				tmpRmd.RmdTimeType = md.RmdTimeType;
				tmpRmd.RmdTimeNum = md.RmdTimeNum;
				tmpRmd.RmdTimeUnit = md.RmdTimeUnit;
				tmpRmd.RmdTimeVal = md.RmdTimeVal;
				tmpRmd.RtfId = md.RtfId;
				tmpRmd.Expr = md.Expr;
				tmpRmd.Cond = md.Cond;

				tmpRmd.TriggerExpr = md.TriggerExpr;
				tmpRmd.TriggerCond = md.TriggerCond;
				tmpRmd.TriggerType = md.TriggerType;
				tmpRmd.Title = md.Title;
				tmpRmd.Body = md.Body;

				tmpRmd.UpdTime = DateTime.Now;
				tmpRmd.UpdUid = thisConn.m_stateForBradeTix.loginInfo.userId;
				tmpRmd.UpdUName = thisConn.m_stateForBradeTix.loginInfo.userName;
				// The task is reloaded from storage by TaskId, so Schedule is the only task field
				// taken from the posted data.
				tmpRmd.Task = taskRepo.GetOne(tmpRmd.TaskId);
				tmpRmd.Task.Schedule = md.Task.Schedule;
			}
			else//add
			{
				tmpRmd = md;
				tmpRmd.CreTime = DateTime.Now;
				tmpRmd.CreUid = thisConn.m_stateForBradeTix.loginInfo.userId;
				tmpRmd.CreUName = thisConn.m_stateForBradeTix.loginInfo.userName;
			}

			tmpRmd.Task.TaskType = CESEnum_AutoTaskType.TMP_REMIND;
			tmpRmd.Task.Name = md.RmdName;
			tmpRmd.RmdName = md.RmdName;

			var rttRepo = new ESRtTableRepo();
			rttRepo.Connect(thisConn.m_stateForBradeTix);
			var rtTables = rttRepo.GetAll(new CESType_FilterRtTable { RtId = rtId });
			// Table names of this RtId joined by commas, e.g. tables A and B give "A,B", used by
			// GetSpec to resolve the conditions.
			var rttStr = string.Join(",", rtTables.Select(o => o.Name));
			tmpRmd.Expr = repo.GetSpec(rttStr, rtTables, tmpRmd.Cond);
			tmpRmd.TriggerExpr = repo.GetSpec(rttStr, rtTables, tmpRmd.TriggerCond);
			// Title and Body go through the same conversion with the table list, so field
			// references in the texts match the conditions.
			tmpRmd.Title = TmpRmdDesc2Spec(tmpRmd.Title, true, rtTables);
			tmpRmd.Body = TmpRmdDesc2Spec(tmpRmd.Body, true, rtTables);

			// The task is saved first because its new Id is what the reminder stores as TaskId
			// below.
			if (!taskRepo.Save(ref tmpRmd.Task, true)) 
					EchoError(taskRepo);
			tmpRmd.TaskId = tmpRmd.Task.Id;
			tmpRmd.RtId = rtId;
			if (!repo.CheckUnique(tmpRmd)) EchoError(repo);
			if (!repo.Save(ref tmpRmd)) EchoError(repo);
			return Api(tmpRmd);
		}

		public ApiResult DelTmpRmd()
		{
			// Outer commas are trimmed, so ",3,5," becomes "3,5"; an empty or blank list deletes
			// nothing and still returns success.
			var ids = Request["rmdIds"].Trim(',');
			var repo = new cTmpRmdRepo();
			repo.Connect(thisConn.m_stateForBradeTix);
			if(!string.IsNullOrWhiteSpace(ids))
			{
				foreach(var orgId in StringExtensions.ToIntArray(ids))
				{
					// Ids are deleted one at a time, and a failed delete is passed to EchoError.
					if (!repo.Delete(orgId)) EchoError(repo);
				}
			}
			return Api();
		}
		/// <summary>
		/// Copies a fixed set of Prop flags from the posted JSON onto the stored template; Prop
		/// fields not listed keep their stored values.
		/// </summary>
		public ApiResult SaveTmpPop()
		{
			var rtId = Request["RtId"];
			var postedProp = ConvertHelper.ToJsonObj<cTmpProp>(Request["rolesJson"]);

			var repo = new cTmpRepo();
			repo.Connect(thisConn.m_stateForBradeTix);
			var tmpObj = repo.GetOne(rtId, CESEnum_KeyName.RtId);
			if (tmpObj == null) EchoError(repo);
			tmpObj.Prop.NoPaste = postedProp.NoPaste;
			tmpObj.Prop.PasteVOnly = postedProp.PasteVOnly;
			tmpObj.Prop.MakeThumbnail = postedProp.MakeThumbnail;
			
			tmpObj.Prop.CheckValid = postedProp.CheckValid;
			tmpObj.Prop.CheckDataType = postedProp.CheckDataType;
			tmpObj.Prop.PopWinOnSave = postedProp.PopWinOnSave;
			tmpObj.Prop.NoPromptAfterSave = postedProp.NoPromptAfterSave;
			tmpObj.Prop.CloseAfterSave = postedProp.CloseAfterSave;
			tmpObj.Prop.PromptNextSilent = postedProp.PromptNextSilent;
			tmpObj.Prop.PromptNext = postedProp.PromptNext;
			tmpObj.Prop.TimingSave = postedProp.TimingSave;
			tmpObj.Prop.TimingSaveInterval = postedProp.TimingSaveInterval;
			tmpObj.Prop.TimingSaveIntervalUnit = postedProp.TimingSaveIntervalUnit;
			tmpObj.Prop.PromptPrint = postedProp.PromptPrint;
			tmpObj.Prop.NoSaveNoPrint = postedProp.NoSaveNoPrint;

			tmpObj.Prop.ExportFileType = postedProp.ExportFileType;
			tmpObj.Prop.InheritNFS = postedProp.InheritNFS;
			tmpObj.Prop.SaveFileInNFS = postedProp.SaveFileInNFS;
			tmpObj.Prop.AutoSaveFillRtfIds = postedProp.AutoSaveFillRtfIds;
			tmpObj.Prop.ExportSysCol = postedProp.ExportSysCol;

			if (!repo.UpdateProp(ref tmpObj))
				EchoError(repo);
			// Clearing the cache after the update makes later reads load the new properties.
			CacheHelper.ClearTmpCache(rtId, st, Cache);
			return Api();
		}

		/// <summary>
		/// Templates are fetched by the posted names, and each property is written only when its
		/// matching Enable flag is set. A template with no enabled flag is neither updated nor
		/// removed from the cache.
		/// </summary>
		public ApiResult BatchSaveTmpPop()
		{
			var rtNames = ConvertHelper.ToString(Request["rtNames"]);
			var md = ConvertHelper.ToJsonObj<EsWeb.Models.TmpPropModel>(Request["prop"]);
			var repo = new cTmpRepo();
			repo.Connect(thisConn.m_stateForBradeTix);
			var tmpObjs = repo.GetAll(rtNames);
			if (tmpObjs == null) EchoError(repo);

			for (int i = 0; i < tmpObjs.Count; i++)
			{
				var tmpObj = tmpObjs[i];
				var change = false;
				if(md.WebFillableEnable){change = true; tmpObj.Prop.WebFillable = md.WebFillable;}
				if (md.CanDownloadEnable) { change = true; tmpObj.Prop.CanDownload = md.CanDownload; }
				if (md.WebFormCenterEnable) { change = true; tmpObj.Prop.WebFormCenter = md.WebFormCenter; }

				var makeWeb = false;//打包网表
				// Changing MbEnable is the only case that passes makeWeb as true to UpdateProp.
				if(md.MbEnableChecked) 
				{
					makeWeb = true;
					change = true; 
					tmpObj.MbEnable = md.MbEnable; 
				}
				if (change)
				{
					if (!repo.UpdateProp(ref tmpObj, false, false, false, makeWeb))
						EchoError(repo);
					CacheHelper.ClearTmpCache(tmpObj.RtId, st, Cache);
				}
			}
			return Api();
		}
		/// <summary>
		/// Returns whether any report case of the template is checked out, with userNames filled by
		/// the repository; on a repository error it calls EchoError and returns false.
		/// </summary>
		private bool TmpHasCheckoutRC(string rtId, ref string userNames)
		{
			var RcRepo = new cRepCaseRepo();
			RcRepo.Connect(st);
			var hasCheckout = RcRepo.HasCheckoutRC(rtId, ref userNames);
			if (RcRepo.ErrNumber != 0)
			{
				EchoError(RcRepo);
				return false;
			}
			return hasCheckout;
		}

		public ApiResult WpsGetTmpFile(string rtId, bool igCheckout = false)
		{
			var userNames = "";
			// Unless igCheckout is set, a template with checked-out report cases returns only the
			// user names and no file.
			if(! igCheckout && TmpHasCheckoutRC(rtId, ref userNames))
			{
				return Api(new { userNames });
			}

			var tmpRepo = new cTmpRepo();
			tmpRepo.Connect(st);
			// The template is checked in before it is checked out again.
			tmpRepo.CheckIn(rtId); //模板检入
			// Work folder named from rtId with dots replaced, e.g. "a.b" gives workDir/a_b;
			// CheckOut can change both path and file through ref.
			var path = st.loginInfo.workDir + Path.DirectorySeparatorChar + rtId.Replace(".", "_");
			var tmpObj = tmpRepo.GetOne(rtId);
			string file = "";
			int checkoutFileFormat = 0;
			if (!tmpRepo.CheckOut(rtId, ref file, rtId != "", st.loginInfo.workDir, ref path, ref checkoutFileFormat))
				EchoError(tmpRepo);
			if (tmpRepo.ErrNumber != 0)
				EchoError(tmpRepo);

			ESRtTables rtTables = GetRtTables(rtId);
			return Api(new
			{
				rtId,
				file,
				path = Util.MakeRelative(path),
				rttreeJson = rtTables, 
				tmp = new {
					sheets = tmpObj.Sheets.ToArray(),
					prop = tmpObj.Prop,
					rtId = tmpObj.RtId,
					rtName = tmpObj.RtName,
					rtNo = tmpObj.RtNo,
					fileFormat = tmpObj.FileFormat,
					sesId = st.loginInfo.sesId
				},
			});
		}

		//刷新模板统计
		public ApiResult WpsRefreshTmpTable(string rtId, bool valid = false)
		{
			var esmRepo = new cESM();
			esmRepo.Connect(st);
			// Statistics are refreshed first, and the table list is then read from the local
			// database.
			if (!esmRepo.refreshTmpTable(rtId))
			{
				EchoError(esmRepo);
			}

			var rttRepo = new ESRtTableRepo();
			rttRepo.ConnectLocal(Util.localDbKey(st));
			var rtTables = rttRepo.GetAll(rtId);

			object data = new { rtTables };
			// With valid set, each table's field ranges are checked; the first failure stops the
			// loop and adds success=false and the message to the response.
			if (valid)
			{
				foreach (var tb in rtTables)
				{
					if (!rttRepo.ValidFldsRng(tb))
					{
						data = Util.Mixin(data, new { success = false, message = rttRepo.ErrDescription });
						break;
					}
				}
			}
			return Api(data);
		}

		//同步保存模板到数据库
		public ApiResult WpsSaveTmp(string rtId, string shXml, List<string> dtSheet, List<string> fldRng,
			CESEnum_fileFormat xlFileFormat, string file, bool makeWeb = false)
		{
			var tmpRepo = new cTmpRepo();
			tmpRepo.Connect(st);
			var tmp = tmpRepo.GetOne(rtId);

			// The client's file name is resolved inside the work directory, and WorkDirPath throws
			// if it points outside.
			var path = WorkDirPath(file);
			if (!tmpRepo.SaveFile(rtId, path, shXml, xlFileFormat))
				EchoError(tmpRepo);

			// Sheet protection is updated from the template as it was loaded before the file was
			// saved.
			if (!tmpRepo.UpdateSheetsProtect(tmp))
				EchoError(tmpRepo);

			Dictionary<string, string> picNames = null;
			if (makeWeb)
			{
				// Picture extraction renames the pictures and saves the workbook before TmpSave
				// reads the file.
				picNames = _WpsSaveTmpPic(rtId, path);
			}

			var esmRepo = new cESM();
			esmRepo.Connect(st);
			var tmpPath = "";

			// Null lists are passed on as empty strings.
			var dtSheetStr = dtSheet == null ? "" : string.Join(",", dtSheet);
			var fldRngStr = fldRng == null ? "" : string.Join(",", fldRng);
			if (!esmRepo.TmpSave(ref tmpPath, rtId, path, shXml, dtSheetStr, fldRngStr, xlFileFormat))
			{
				EchoError(esmRepo);
			}
			// The makeWeb flag is stored on every save, so saving without it clears it.
			if (!tmpRepo.UpdatePropMakeWeb(rtId, makeWeb))
				EchoError(tmpRepo);

			// The template is checked in whether or not TmpSave returned a path; url is included
			// only when it did.
			tmpRepo.CheckIn(rtId);
			return !string.IsNullOrEmpty(tmpPath)
				? Api(new { url = tmpPath, picNames })
				: Api(new { picNames });
		}
		/// <summary>
		/// Existing ES_TmpPic rows of the template are deleted first, so the table then holds only
		/// this save's pictures. Each picture shape whose name lacks the skipped prefixes gets a
		/// new system id, is renamed to it, exported as a .bmp into the work directory and recorded
		/// with geometry converted by Px2Pt, its sheet number and its anchor row and column.
		/// </summary>
		private Dictionary<string, string> _WpsSaveTmpPic(string rtId, string path)
		{
			var picNames = new Dictionary<string, string>();
			var workbook = new Workbook();
			workbook.LoadFromFile(path);
			var dba = DBHelper.CreateDba2Local(Util.localDbKey(st));
			var cols = new cESParams();
			DBHelper.SetCol(ref cols, "RtId", rtId, ESDataTypes.STRING);
			var sql = "delete from ES_TmpPic where RtId=?";
			dba.ExecSql(ref sql, cols);
			cols.Clear();
			IDBAccessor idDba = null;
			foreach (Worksheet sheet in workbook.Worksheets)
			{
				var pics = sheet.Pictures;
				if (pics.Count > 0)
				{
					foreach (ExcelPicture pic in pics.Where(o => !o.Name.StartsWith("图片 ") && !o.Name.StartsWith("P")))
					{
						if (pic.ShapeType == ExcelShapeType.PICTURE)
						{
							if (idDba == null)
								idDba = DBHelper.CreateDba(st);
							var id = DBHelper.GetSysId_s(idDba, CESEnum_SysId.ESTmpPic);
							// The key uses the 1-based sheet number and the picture's old name,
							// e.g. a picture "Logo" on the second sheet gives "2_Logo", mapped to
							// its new id.
							var key = (sheet.Index + 1).ToString() + '_' + pic.Name;
							var filePath = st.loginInfo.workDir + Path.DirectorySeparatorChar + id + ".bmp";
							picNames.Add(key, id);
							pic.Name = id;
							pic.SaveToImage(filePath);

							DBHelper.SetCol(ref cols, "PicNo", id, CLDBCommon.ESDataTypes.STRING);
							DBHelper.SetCol(ref cols, "RtId", rtId, CLDBCommon.ESDataTypes.STRING);
							DBHelper.SetCol(ref cols, "filetype", ".bmp", CLDBCommon.ESDataTypes.STRING);
							DBHelper.SetCol(ref cols, "h", Util.Px2Pt(pic.Height), CLDBCommon.ESDataTypes.DOUBLE);
							DBHelper.SetCol(ref cols, "w", Util.Px2Pt(pic.Width), CLDBCommon.ESDataTypes.DOUBLE);
							DBHelper.SetCol(ref cols, "l", Util.Px2Pt(pic.Left), CLDBCommon.ESDataTypes.DOUBLE);
							DBHelper.SetCol(ref cols, "t", Util.Px2Pt(pic.Top), CLDBCommon.ESDataTypes.DOUBLE);
							DBHelper.SetCol(ref cols, "sh", sheet.Index + 1, CLDBCommon.ESDataTypes.INT);
							DBHelper.SetCol(ref cols, "r", pic.TopRow, CLDBCommon.ESDataTypes.INT);
							DBHelper.SetCol(ref cols, "c", pic.LeftColumn, CLDBCommon.ESDataTypes.INT);
							DBHelper.SetCol(ref cols, "isNew", 0, CLDBCommon.ESDataTypes.INT);
							DBHelper.SetCol(ref cols, "useType", 1, CLDBCommon.ESDataTypes.INT);//1-网表
							dba.InsertTable("ES_TmpPic", cols);
							// Columns are cleared after each insert so that no value carries over
							// to the next row.
							cols.Clear();
						}
					}
				}
			}
			workbook.Save();
			workbook.Dispose();
			return picNames;
		}

		public ApiResult WpsSaveTmpCss(string rtId, string css)
		{
			var tmpRepo = new cTmpRepo();
			tmpRepo.Connect(st);
			if (!tmpRepo.SaveCss(rtId, css))
				EchoError(tmpRepo);
			return Api();
		}

		public ApiResult WpsCheckInTmp(string rtId)
		{
			var tmpRepo = new cTmpRepo();
			tmpRepo.Connect(st);
			if (!tmpRepo.CheckIn(rtId))
				EchoError(tmpRepo);
			return Api();
		}

		public ApiResult WpsGetSheetProp(string rtId)
		{
			var repo = new ESSheetPropRepo();
			repo.Connect(st);
			repo.Init(rtId);
			repo.Load();
			return Api(new { xml = repo.Prop() });
		}

		/// <summary>
		/// Exports every picture shape of every sheet, with no name filter, to a .bmp named after
		/// the picture, then saves the workbook.
		/// </summary>
		public ApiResult WpsSaveTmpPic(string rtId, string file)
		{
			var path = WorkDirPath(file);
			var workbook = new Workbook();
			workbook.LoadFromFile(path);
			foreach (Worksheet sheet in workbook.Worksheets)
			{
				var pics = sheet.Pictures;
				if (pics.Count > 0)
				{
					foreach (ExcelPicture pic in pics)
					{
						if (pic.ShapeType == ExcelShapeType.PICTURE)
						{
							var saveName = WorkDirPath(string.Concat(pic.Name, ".bmp"));
							pic.SaveToImage(saveName);
						}
					}
				}
			}
			workbook.Save();
			workbook.Dispose();
			return Api();
		}


		/// <summary>
		/// Rejects names that resolve outside the work directory by comparing full paths without
		/// regard to case, e.g. "..\x.xlsx" throws ArgumentException. The returned path is the
		/// joined path, not the normalized one.
		/// </summary>
		private string WorkDirPath(string name)
		{
			var baseDir = Path.GetFullPath(st.loginInfo.workDir + Path.DirectorySeparatorChar);
			var path = st.loginInfo.workDir + Path.DirectorySeparatorChar + name;
			if (!Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Invalid file name.", nameof(name));
			return path;
		}

		public ApiResult WpsSaveSheetProp(string rtId, string xml)
		{
			var repo = new ESSheetPropRepo();
			repo.Connect(st);
			repo.Init(rtId);
			repo.Save(xml);
			return Api();
		}

		#region for analysis

		/// <summary>
		/// Lists the paper forms of the default printer; if the printer can't be opened or the
		/// second enumeration fails, an empty result is returned.
		/// </summary>
		public ApiResult WpsGetPapers()
		{
			var prtInfo = new System.Drawing.Printing.PrintDocument();
			System.Func<IntPtr, string> getStr = i =>
			{
				var b = new System.Text.StringBuilder(100);
				lstrcpyA(b, i);
				return b.ToString();
			};

			IntPtr hPrinter = IntPtr.Zero;
			if (OpenPrinterA(prtInfo.PrinterSettings.PrinterName, ref hPrinter, 0) != 0)
			{
				var cbNeeded = 0;
				var pcReturned = 0;
				FORM_INFO_1[] structarray = new FORM_INFO_1[1];
				// The first call passes a zero-size buffer only to learn the byte count needed in
				// cbNeeded.
				EnumFormsA(hPrinter, 1, ref structarray[0], 0, ref cbNeeded, ref pcReturned);
				// The array is sized as the byte count divided by the struct size, and pcReturned
				// limits how many entries are read.
				structarray = new FORM_INFO_1[cbNeeded / Marshal.SizeOf(typeof(FORM_INFO_1))];
				if (EnumFormsA(hPrinter, 1, ref structarray[0], cbNeeded, ref cbNeeded, ref pcReturned) != 0)
				{
					var data = structarray.Take(pcReturned).Select(t => new
					{
						name = getStr(t.pName),
						width = t.Size.cx / 100,
						height = t.Size.cy / 100,
					});
					ClosePrinter(hPrinter);
					return Api(new { data });
				}
				ClosePrinter(hPrinter);
			}
			return Api();
		}

		public ApiResult WpsGetFonts()
		{
			// Returns the names of the font families installed on the server.
			var data = new System.Drawing.Text.InstalledFontCollection().Families.Select(t => t.Name);
			return Api(new { data });
		}
		#endregion
	}
}
