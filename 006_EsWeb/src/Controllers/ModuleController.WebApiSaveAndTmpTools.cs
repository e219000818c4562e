/*
 * Saves web API definitions and rebuilds their parameter tabs, manages the web API call log and
 * its settings, and serves template lists, trees, exports, OCR reads, regex tests and expression
 * checks. SaveWebApi copies the posted settings onto the entity, then UpdWebApiParams rebuilds the
 * request body, header, query, path and response tabs before the uniqueness check and the add or
 * update. The three template-list actions share one pattern: load templates, keep the template
 * classes whose id appears in some template's class path, then return both. Most actions connect a
 * new repository to the session state `st` and report repository failures through EchoError.
 */
using CLDBCommon;
using VeltaTra;
using EsWeb.Models;
using EsWeb.Utility;
using Fleck;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.SS.Formula;
using NPOI.SS.Formula.PTG;
using System.Data;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Data.Common;

namespace EsWeb.Controllers;

public partial class ModuleController : BaseApiController
{
	/// <summary>
	/// Filters the data domains once and reuses that set for every tab group. Body and response
	/// tabs are snapshotted as joined field paths before UpdWebApiTabs runs. RefreshJson is called
	/// only when the paths differ afterwards. Headers and query params are cleared when the
	/// incoming list is null or empty. Otherwise their root tab is created on first use and then
	/// updated.
	/// </summary>
	private void UpdWebApiParams(ESWebApi webapi, string reqUrl, List<WebApiFldModel> reqBody, List<WebApiFldModel> reqQuery, List<WebApiFldModel> reqHeader, List<WebApiFldModel> resBody)
	{
		ESDataDomains eSDataDomains = new ESDataDomains();
		foreach (ESDataDomain item in GetDataDomains())
		{
			// Keeps non-identity domains only: character fields whose LocType is NET, plus every
			// digital, date or time field.
			if (!item.IsIdentity && ((item.BaseType == CESEnum_BaseType.characterfield && item.LocType == CESEnum_LocType.NET) || item.BaseType == CESEnum_BaseType.digitalfield || item.BaseType == CESEnum_BaseType.datefield || item.BaseType == CESEnum_BaseType.timefield))
			{
				eSDataDomains.Add(item.Name, item, 0);
			}
		}
		// The snapshot depends on order. Fields a,b in one tab and c in another give "a,b,c", so
		// reordering fields also counts as a change and triggers RefreshJson.
		string oldFldPaths = string.Join<string>(",", webapi.RequestTabs.Select((ESWebApiTab t) => string.Join<string>(",", (from f in t.Flds
			select f.FldPath))));
		UpdWebApiTabs(webapi.RequestTabs, reqBody, eSDataDomains, isRequest: true);
		if (oldFldPaths != string.Join<string>(",", webapi.RequestTabs.Select((ESWebApiTab t) => string.Join<string>(",", (from f in t.Flds
			select f.FldPath)))))
		{
			List<string> list = new List<string>();
			foreach (ESWebApiTab requestTab in webapi.RequestTabs)
			{
				// RefreshJson receives the flat, ordered path list of every request tab.
				list.AddRange(requestTab.Flds.Select((ESWebApiFld f) => f.FldPath));
			}
			webapi.RefreshJson(list, isRequest: true);
		}
		if (reqHeader == null || reqHeader.Count == 0)
		{
			// Setting the tab to null drops every stored header, rather than leaving an empty tab
			// behind.
			webapi.RequestHeaders = null;
		}
		else
		{
			if (webapi.RequestHeaders == null)
			{
				webapi.RequestHeaders = new ESWebApiTab
				{
					TabType = CESEnum_WebApiTabType.Root,
					IsRequest = true,
					TabName = "headers",
					TabPath = "headers"
				};
			}
			UpdWebApiTab(webapi.RequestHeaders, reqHeader, eSDataDomains);
		}
		if (reqQuery == null || reqQuery.Count == 0)
		{
			webapi.RequestQueryParams = null;
		}
		else
		{
			if (webapi.RequestQueryParams == null)
			{
				webapi.RequestQueryParams = new ESWebApiTab
				{
					TabType = CESEnum_WebApiTabType.Root,
					IsRequest = true,
					TabName = "urlParam",
					TabPath = "urlParam"
				};
			}
			UpdWebApiTab(webapi.RequestQueryParams, reqQuery, eSDataDomains);
		}
		// The braces stay in each match. "/orders/{orderId}/items/{itemId}" yields "{orderId}" and
		// "{itemId}", and those strings become both FldName and FldPath of the path params.
		MatchCollection source = Regex.Matches(reqUrl, "{\\w+}");
		if (source.Count == 0)
		{
			// A URL with no placeholders removes the path-param tab entirely.
			webapi.PathParams = null;
		}
		else
		{
			if (webapi.PathParams == null)
			{
				webapi.PathParams = new ESWebApiTab
				{
					TabType = CESEnum_WebApiTabType.Root,
					IsRequest = true,
					TabName = "pathParam"
				};
			}
			// Every path param gets the same domain, the one whose inner type is nvarchar(100),
			// looked up in the filtered domain set.
			ESDataDomain dd = eSDataDomains.GetByInnerType("nvarchar(100)");
			IEnumerable<WebApiFldModel> source2 = from Match m in source
				select new WebApiFldModel
				{
					DataType = dd.Name,
					FldName = m.Value,
					FldPath = m.Value
				};
			UpdWebApiTab(webapi.PathParams, source2.ToList(), eSDataDomains);
		}
		string value = string.Join<string>(",", webapi.ResponseTabs.Select((ESWebApiTab t) => string.Join<string>(",", (from f in t.Flds
			select f.FldPath))));
		// The response tabs follow the same snapshot-compare pattern. An unchanged path list
		// returns early without rebuilding the response JSON.
		UpdWebApiTabs(webapi.ResponseTabs, resBody, eSDataDomains, isRequest: false);
		if (value == string.Join<string>(",", webapi.ResponseTabs.Select((ESWebApiTab t) => string.Join<string>(",", (from f in t.Flds
			select f.FldPath)))))
		{
			return;
		}
		List<string> list2 = new List<string>();
		foreach (ESWebApiTab responseTab in webapi.ResponseTabs)
		{
			list2.AddRange(responseTab.Flds.Select((ESWebApiFld f) => f.FldPath));
		}
		webapi.RefreshJson(list2, isRequest: false);
	}

	/// <summary>
	/// Converts a success condition between two forms: JSON with "op" and "v", and an XML "cond"
	/// element. Empty input returns "" in both directions.
	/// </summary>
	private string ConvertSuccCode(string text, bool json2Xml = false)
	{
		if (string.IsNullOrEmpty(text))
		{
			return "";
		}
		if (json2Xml)
		{
			JObject jObject = JsonConvert.DeserializeObject<JObject>(text);
			string opText = jObject.GetValue("op").Value<string>();
			string value2 = jObject.GetValue("v").Value<string>();
			XmlElement xmlElement = new XmlDocument().CreateElement("cond");
			// The op is written twice: as the numeric compare-op value from Util.GetOp in "op",
			// and as the original text in "op1".
			Util.SetAttribute(xmlElement, "op", (int)Util.GetOp(opText));
			xmlElement.SetAttribute("op1", opText);
			xmlElement.SetAttribute("v", value2);
			return xmlElement.OuterXml;
		}
		XmlDocument xmlDocument = new XmlDocument();
		xmlDocument.LoadXml(text);
		// The reverse direction reads only the numeric "op", defaulting to 1, and maps it back to
		// its key with GetOpKey. Any "op1" attribute is ignored.
		int attributeInt = Util.GetAttributeInt(xmlDocument.DocumentElement, "op", 1);
		string attribute = xmlDocument.DocumentElement.GetAttribute("v");
		return JsonConvert.SerializeObject(new { op = Util.GetOpKey((CESEnum_CompOp)attributeInt), v = attribute });
	}

	/// <summary>
	/// An id of 0 creates a new definition; any other id loads the stored one. The
	/// design-permission check runs on the loaded or new object before any field is overwritten.
	/// </summary>
	public ApiResult SaveWebApi(int id, string name, int classId, string apiUrl, string method, string requestData, string responseData, bool otherCanDesign, bool isDataSource, List<WebApiFldModel> reqFlds, List<WebApiFldModel> queryParams, List<WebApiFldModel> headers, List<WebApiFldModel> resFlds)
	{
		ESWebApiRepo eSWebApiRepo = new ESWebApiRepo();
		eSWebApiRepo.Connect(st);
		ESWebApi o = ((id != 0) ? eSWebApiRepo.GetOne(id, true) : new ESWebApi());
		ChkWebApiDgnAuth(o);
		o.Name = name;
		o.ApiUrl = apiUrl;
		o.ClassId = classId;
		o.IsDataSource = isDataSource;
		o.Method = method;
		o.OtherCanDesign = otherCanDesign;
		// The tabs are rebuilt before CheckUnique and the save, so both see the final parameter
		// structure.
		UpdWebApiParams(o, apiUrl, reqFlds, queryParams, headers, resFlds);
		string errDescription = "";
		if (!eSWebApiRepo.CheckUnique(o, ref errDescription))
		{
			EchoError(-1, errDescription);
		}
		// The id, not the loaded object, decides between Add and Update. Add receives the object
		// by ref.
		if (id == 0)
		{
			if (!eSWebApiRepo.Add(ref o))
			{
				EchoError(eSWebApiRepo);
			}
		}
		else if (!eSWebApiRepo.Update(ref o))
		{
			EchoError(eSWebApiRepo);
		}
		return Api();
	}

	/// <summary>
	/// Works on a throwaway ESWebApi and saves nothing. Passing an empty URL and null header and
	/// query lists leaves those tabs null, so only the request and response tabs are normalised and
	/// returned.
	/// </summary>
	public ApiResult WebApiRefreshJson(string name, List<WebApiFldModel> reqFlds, List<WebApiFldModel> resFlds)
	{
		new ESWebApiRepo().Connect(st);
		ESWebApi o = new ESWebApi
		{
			Name = name
		};
		UpdWebApiParams(o, "", reqFlds, null, null, resFlds);
		return Api(new { reqFlds = ToWebApiFldModel(o.RequestTabs), resFlds = ToWebApiFldModel(o.ResponseTabs) });
	}

	public ApiResult GetWebApiLogSetting()
	{
		ESWebApiRepo eSWebApiRepo = new ESWebApiRepo();
		eSWebApiRepo.Connect(st);
		ESWebApiLogSetting logSetting = eSWebApiRepo.GetLogSetting();
		// Returns only the two editable settings: the retention days and whether responses are
		// saved.
		return Api(new { keepTimeDays = logSetting.KeepTimeDays, saveResponse = logSetting.SaveResponse });
	}

	public ApiResult SaveWebApiLogSetting(int keepTimeDays, bool saveResponse)
	{
		ESWebApiRepo eSWebApiRepo = new ESWebApiRepo();
		eSWebApiRepo.Connect(st);
		// Read-modify-write: the stored setting is loaded first, so any fields this action does
		// not touch keep their values when saved.
		ESWebApiLogSetting logSetting = eSWebApiRepo.GetLogSetting();
		logSetting.KeepTimeDays = keepTimeDays;
		logSetting.SaveResponse = saveResponse;
		if (!eSWebApiRepo.SaveLogSetting(logSetting))
		{
			EchoError(eSWebApiRepo);
		}
		return Api();
	}

	public ApiResult GetWebApiLog(int page = 1, int size = 0)
	{
		ESWebApiRepo obj = new ESWebApiRepo();
		obj.Connect(st);
		int recCount = 0;
		// GetLog fills recCount by ref with the total record count. MakeDataPage uses that total
		// for paging.
		return Api(Util.MakeDataPage(Util.ToDataTable(obj.GetLog(ref recCount, size, page)), page, size, recCount));
	}

	public ApiResult ClearWebApiLog()
	{
		ESWebApiRepo eSWebApiRepo = new ESWebApiRepo();
		eSWebApiRepo.Connect(st);
		if (!eSWebApiRepo.ClearLog())
		{
			EchoError(eSWebApiRepo);
		}
		return Api();
	}

	public ApiResult GetWebApiLogDesc(string id)
	{
		ESWebApiRepo eSWebApiRepo = new ESWebApiRepo();
		eSWebApiRepo.Connect(st);
		string oldValue = eSWebApiRepo.GetOpDesc(id);
		return Api(new { oldValue = oldValue });
	}

	/// <summary>
	/// Lists the templates used by the current user, keyed by RtId. The class filter keeps a class
	/// when its id is a segment of any template's ClassPath. ".3.17." trims to "3.17" and splits
	/// into 3 and 17, so both the class and its ancestor are kept.
	/// </summary>
	[Auth(Roles = "EveryOne")]
	public ApiResult GetTmpsForDocUser(bool forMb = false)
	{
		cTmpRepo cTmpRepo = new cTmpRepo();
		cTmpRepo.Connect(thisConn.m_stateForBradeTix);
		cTmps cTmps = cTmpRepo.GetAll_UseByUser(thisConn.m_stateForBradeTix.loginInfo.userId);
		if (cTmps == null)
		{
			EchoError(cTmpRepo);
		}
		// `data` is a lazy projection, so it is enumerated again for every class tested in the
		// loop below.
		var data = cTmps.Select((cTmp t) => new { id = t.RtId, type = t.ObjType, no = t.No, name = t.Name, path = t.ClassPath, classId = t.ClassId });
		ESTmpClasss eSTmpClasss = new ESTmpClasss();
		foreach (ESTmpClass item in GetTmpClasses())
		{
			if (data.FirstOrDefault(o => o.path.Trim('.').Split('.').Contains(item.ClassId.ToString())) != null)
			{
				eSTmpClasss.Add(item);
			}
		}
		// forMb returns a flat class list carrying superId links instead of the tree built by
		// MakeTmpClassesForTree.
		if (forMb)
		{
			var second = eSTmpClasss.Select((ESTmpClass t) => new { id = t.ClassId, superId = t.SuperId, name = t.ClassName });
			return Api(new { tmps = data, classes = second });
		}
		object item2 = MakeTmpClassesForTree(eSTmpClasss);
		return Api(new { tmps = data, classes = item2 });
	}

	[Auth(Roles = "EveryOne")]
	public ApiResult GetTmpsForUser(bool initData = false)
	{
		cTmpRepo cTmpRepo = new cTmpRepo();
		cTmpRepo.Connect(thisConn.m_stateForBradeTix);
		cTmps cTmps = cTmpRepo.GetAll(thisConn.m_stateForBradeTix.loginInfo.userId, 0, !initData, false, initData);
		if (cTmps == null)
		{
			EchoError(cTmpRepo);
		}
		// For ESObb and ESCell templates the id is the RtId. Every other type uses ObjId converted
		// to a string.
		var data = cTmps.Select((cTmp t) => new { id = (t.ObjType == CESEnum_objType.ESObb || t.ObjType == CESEnum_objType.ESCell) ? t.RtId : t.ObjId.ToString(), type = t.ObjType, no = t.No, name = t.Name, path = t.ClassPath, classId = t.ClassId });
		ESTmpClasss eSTmpClasss = new ESTmpClasss();
		foreach (ESTmpClass item in GetTmpClasses())
		{
			if (data.FirstOrDefault(o => o.path.Trim('.').Split('.').Contains(item.ClassId.ToString())) != null)
			{
				eSTmpClasss.Add(item);
			}
		}
		object item2 = MakeTmpClassesForTree(eSTmpClasss);
		return Api(new { tmps = data, classes = item2 });
	}

	[Auth(Roles = "EveryOne")]
	public ApiResult GetTmpsForDesigner_Qry()
	{
		int userId = st.loginInfo.userId;
		cTmpRepo cTmpRepo = new cTmpRepo();
		cTmpRepo.Connect(thisConn.m_stateForBradeTix);
		// Same class filtering and tree output as GetTmpsForUser, but the templates come from the
		// designer query of the logged-in user.
		cTmps cTmps = cTmpRepo.GetAllForDesigner(userId, false, true, false, false, true, false);
		if (cTmps == null)
		{
			EchoError(cTmpRepo);
		}
		var data = cTmps.Select((cTmp t) => new { id = (t.ObjType == CESEnum_objType.ESObb || t.ObjType == CESEnum_objType.ESCell) ? t.RtId : t.ObjId.ToString(), type = t.ObjType, no = t.No, name = t.Name, path = t.ClassPath, classId = t.ClassId });
		ESTmpClasss eSTmpClasss = new ESTmpClasss();
		foreach (ESTmpClass item in GetTmpClasses())
		{
			if (data.FirstOrDefault(o => o.path.Trim('.').Split('.').Contains(item.ClassId.ToString())) != null)
			{
				eSTmpClasss.Add(item);
			}
		}
		object item2 = MakeTmpClassesForTree(eSTmpClasss);
		return Api(new { tmps = data, classes = item2 });
	}

	public ApiResult GetTmpLog(string rtId, int page = 1, int size = 0, string sort = "", int order = 0)
	{
		ESLogRepo eSLogRepo = new ESLogRepo();
		eSLogRepo.Connect(st);
		// Filters the log to the given template id(s) with emptyRcId set. The integer order is
		// cast straight to CESEnum_OrdType.
		CESType_FilterLog cESType_FilterLog = new CESType_FilterLog
		{
			emptyRcId = true,
			rtIds = rtId
		};
		int recCount = 0;
		IESRecordset eSRecordset = eSLogRepo.GetAll(cESType_FilterLog, ref recCount, size, page, sort, (CESEnum_OrdType)order);
		if (eSRecordset == null)
		{
			EchoError(eSLogRepo);
		}
		return Api(Util.MakeDataPage(Util.ToDataTable(eSRecordset), page, size, recCount, new List<string> { "AppName", "RtName" }));
	}

	/// <summary>
	/// rtId comes from the request rather than from a parameter. The template file is copied into
	/// the user's work directory as RtName plus its extension, overwriting any earlier copy.
	/// </summary>
	public ApiResult ExportWordTmp()
	{
		string rtId = Request["rtId"];
		ESTmpWordRepo eSTmpWordRepo = new ESTmpWordRepo();
		eSTmpWordRepo.Connect(st);
		ESTmpWord oneWithAttach = eSTmpWordRepo.GetOne(rtId, CESEnum_KeyName.RtId, true, "", false, false);
		string strRelativePath = "";
		if (System.IO.File.Exists(oneWithAttach.TmpFile))
		{
			string text = st.loginInfo.workDir + Path.DirectorySeparatorChar + oneWithAttach.RtName + oneWithAttach.FileExt(true);
			System.IO.File.Copy(oneWithAttach.TmpFile, st.loginInfo.workDir + Path.DirectorySeparatorChar + oneWithAttach.RtName + oneWithAttach.FileExt(true), overwrite: true);
			strRelativePath = Util.MakeRelative(text);
		}
		// Returns an empty path when the stored template file does not exist.
		return Api(new { path = strRelativePath });
	}

	public FileResult ExportTmpFile(string rtId)
	{
		cTmpRepo cTmpRepo = new cTmpRepo();
		cTmpRepo.Connect(st);
		cTmp one = cTmpRepo.GetOne(rtId);
		if (one == null)
		{
			EchoError(cTmpRepo);
		}
		string fileNameExt = "";
		// Only the four Excel formats preset an extension; other formats start with "". GetTmpFile
		// receives the extension by ref together with the file path.
		switch ((CESEnum_fileFormat)one.FileFormat)
		{
		case CESEnum_fileFormat.xls:
			fileNameExt = "xls";
			break;
		case CESEnum_fileFormat.xlsx:
			fileNameExt = "xlsx";
			break;
		case CESEnum_fileFormat.xlsm:
			fileNameExt = "xlsm";
			break;
		case CESEnum_fileFormat.xlsb:
			fileNameExt = "xlsb";
			break;
		}
		string filePath = "";
		if (!cTmpRepo.GetTmpFile(rtId, ref filePath, ref fileNameExt, (CESEnum_fileFormat)one.FileFormat))
		{
			EchoError(cTmpRepo);
		}
		// The download name is the template Name plus a dot plus the extension, sent as a generic
		// binary stream.
		return PhysicalFile(filePath, "application/octet-stream", one.Name + "." + fileNameExt);
	}

	protected ESHome GetHome()
	{
		ESHomeRepo eSHomeRepo = new ESHomeRepo();
		eSHomeRepo.Connect(st);
		return eSHomeRepo.GetOne();
	}

	public ApiResult GetStdOCRs(int id)
	{
		ESStdOCRRepo eSStdOCRRepo = new ESStdOCRRepo();
		eSStdOCRRepo.Connect(st);
		ESStdOCR one = eSStdOCRRepo.GetOne(id);
		if (one == null)
		{
			EchoError(eSStdOCRRepo);
		}
		return Api(one);
	}

	/// <summary>
	/// Reads a VAT invoice through the OCR helper, using the cloud id and key stored in the home
	/// settings. Missing credentials return -1 with a prompt message before the file is touched.
	/// Any OCR type other than VatInvoice returns -1 naming the type.
	/// </summary>
	public ApiResult VatInvoice(int id, IFormFile file)
	{
		ESStdOCRRepo eSStdOCRRepo = new ESStdOCRRepo();
		eSStdOCRRepo.Connect(st);
		ESStdOCR one = eSStdOCRRepo.GetOne(id);
		if (one == null)
		{
			EchoError(eSStdOCRRepo);
		}
		ESHomeRepo eSHomeRepo = new ESHomeRepo();
		eSHomeRepo.Connect(st);
		ESHome one2 = eSHomeRepo.GetOne();
		string tencentCloudId = one2.TencentCloudId;
		string tencentCloudKey = one2.TencentCloudKey;
		if (string.IsNullOrWhiteSpace(tencentCloudId) || string.IsNullOrWhiteSpace(tencentCloudKey))
		{
			return Api(-1, Util.GetString(mRm, "R84301", "请在系统管理当中设置腾讯云密钥。"));
		}
		if (one.OCRType == CESEnum_OCRType.VatInvoice)
		{
			// File names rejected by Util.IsForbiddonUploadFile get a 403 result and are never
			// written to disk.
			if (Util.IsForbiddonUploadFile(file.FileName))
			{
				return Api(-1, "forbidden 403", null, 403);
			}
			// The "t" prefix plus the current tick count keeps concurrent uploads of the same file
			// name from colliding in the work directory.
			string text = WorkDir + Path.DirectorySeparatorChar + "t" + DateTime.Now.Ticks + Path.GetFileName(file.FileName);
			file.SaveAs(text);
			VatInvoiceOCRHelper vatInvoiceOCRHelper = new VatInvoiceOCRHelper(tencentCloudId, tencentCloudKey);
			// PDF mode is chosen only by a case-insensitive "pdf" ending of the saved path.
			OCRInfo oCRInfo = ((!text.ToLower().EndsWith("pdf")) ? vatInvoiceOCRHelper.ReadVatInvoiceOCR(text, isPdf: false) : vatInvoiceOCRHelper.ReadVatInvoiceOCR(text, isPdf: true));
			// The temporary upload is deleted once the read returns, before the result is
			// inspected.
			if (System.IO.File.Exists(text))
			{
				System.IO.File.Delete(text);
			}
			// A non-empty Error in the OCR result becomes a -1 response carrying that text.
			if (!string.IsNullOrWhiteSpace(oCRInfo.Error))
			{
				return Api(-1, oCRInfo.Error);
			}
			return Api(oCRInfo);
		}
		return Api(-1, "Wrong OCRType :" + one.OCRType.ToString());
	}

	/// <summary>
	/// The password is checked against the DelTmpDataNeedPwd setting. A rejected password logs
	/// "cancel" and deletes nothing. An accepted one logs "start" before the deletion runs.
	/// </summary>
	public ApiResult DeleteTmpData(string rtId, string rtName, string pwd)
	{
		if (!CheckOpPwd(pwd, (ESTmpSafe t) => t.DelTmpDataNeedPwd))
		{
			_AddActLog("deltmpdata", "cancel", rtName);
			return Api(-1, Util.GetString(mRm, "R84325", "密码不正确。"));
		}
		_AddActLog("deltmpdata", "start", rtName);
		cESM cESM = new cESM();
		cESM.Connect(st);
		if (!cESM.DelTmpData(rtId, true, rtName))
		{
			EchoError(cESM);
		}
		return Api();
	}

	/// <summary>
	/// Users with a LinkId above 0 read the safety settings through the "ESSystem" connection; all
	/// others use the session connection. A null result throws the repository error.
	/// </summary>
	public ApiResult GetTmpSafe()
	{
		ESUserRepo eSUserRepo = new ESUserRepo();
		eSUserRepo.Connect(st);
		ESUser one = eSUserRepo.GetOne(st.loginInfo.userId);
		ESTmpSafeRepo eSTmpSafeRepo = new ESTmpSafeRepo();
		if (one.LinkId > 0)
		{
			eSTmpSafeRepo.Connect(st, "ESSystem");
		}
		else
		{
			eSTmpSafeRepo.Connect(st);
		}
		ESTmpSafe one2 = eSTmpSafeRepo.GetOne();
		if (one2 == null)
		{
			throw new Exception(eSTmpSafeRepo.ErrDescription);
		}
		// The stored delete password is never returned, only hasDelPwd as 1 or 0.
		var data = new { delTmpNeedPwd = one2.DelTmpNeedPwd, delTmpDataNeedPwd = one2.DelTmpDataNeedPwd, allowUnprotect = one2.AllowUnprotect, hasDelPwd = (!string.IsNullOrEmpty(one2.DelPwd)) ? 1 : 0, delPwdType = one2.DelPwdType };
		return Api(data);
	}

	/// <summary>
	/// `input` is the pattern, applied with `replacement` to each string in order. Each replace has
	/// a two-second match timeout. A null or empty list returns a plain success with no data.
	/// </summary>
	public ApiResult RegexTest(string input, string replacement, List<string> list)
	{
		if (list == null || list.Count == 0)
		{
			return Api();
		}
		List<string> list2 = new List<string>();
		foreach (string item in list)
		{
			list2.Add(Regex.Replace(item, input, replacement, RegexOptions.None, TimeSpan.FromSeconds(2)));
		}
		return Api(new { list = list2 });
	}

	/// <summary>
	/// Returns one entry per expression, in input order. Empty expressions are reported as valid
	/// without calling Verify. The error details filled by ref are reused across iterations and are
	/// not returned.
	/// </summary>
	public ApiResult VerifyExps(List<ExpType> exps, Enum_esExpUseFor useFor, string rtId, string tabs)
	{
		cExpressionWrapper cExpressionWrapper = InitExp(useFor, rtId, tabs);
		string errItemType = "";
		bool isOpError = false;
		int opErrIdx = 0;
		List<object> list = new List<object>();
		foreach (ExpType exp in exps)
		{
			if (string.IsNullOrEmpty(exp.Exp))
			{
				list.Add(new { exp = exp.Exp, valid = true, err = "" });
			}
			else
			{
				bool flag = cExpressionWrapper.Verify((int)exp.Type, exp.Exp, ref errItemType, ref isOpError, ref opErrIdx);
				list.Add(new { exp = exp.Exp, valid = flag, err = flag ? "" : cExpressionWrapper.ErrDescription });
			}
		}
		return Api(new { list = list });
	}

	/// <summary>
	/// Builds a folder tree from class paths, with templates as leaves under the class whose
	/// ClassId they carry. Only classes that appear in some template's ClassPath are included.
	/// </summary>
	public ApiResult GetTmpTree(string rtIds)
	{
		cTmpRepo cTmpRepo = new cTmpRepo();
		cTmpRepo.Connect(st);
		cTmps cTmps = cTmpRepo.GetAll("", 0, rtIds);
		if (cTmps == null)
		{
			return Api(-1, cTmpRepo.ErrDescription);
		}
		ESTmpClassRepo eSTmpClassRepo = new ESTmpClassRepo();
		eSTmpClassRepo.Connect(st);
		ESTmpClasss all = eSTmpClassRepo.GetAll();
		if (all == null)
		{
			return Api(-1, eSTmpClassRepo.ErrDescription);
		}
		ESTmpClasss eSTmpClasss = new ESTmpClasss();
		foreach (ESTmpClass item in all)
		{
			if (cTmps.FirstOrDefault((cTmp o) => o.ClassPath.Trim('.').Split('.').Contains(item.ClassId.ToString())) != null)
			{
				eSTmpClasss.Add(item);
			}
		}
		MenuItem menuItem = new MenuItem();
		foreach (ESTmpClass item2 in eSTmpClasss)
		{
			MenuItem menuItem2 = menuItem;
			// Path ".3.17." gives segments 3 and 17. The walk finds or creates folder "3" under
			// the root, then folder "17" under it, and the last node reached takes the class name
			// and path.
			string[] array = item2.Path.Split(new string[1] { "." }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < array.Length; i++)
			{
				string name = array[i];
				// Folder Ids are path segments, so a class later met as an ancestor reuses the
				// node already created for it instead of adding a duplicate.
				MenuItem menuItem3 = menuItem2.Children.Where((MenuItem m) => m.Id == name).FirstOrDefault();
				if (menuItem3 == null)
				{
					menuItem3 = new MenuItem
					{
						Id = name,
						Type = "F"
					};
					menuItem2.Children.Add(menuItem3);
				}
				menuItem2 = menuItem3;
			}
			menuItem2.Name = item2.ClassName;
			menuItem2.Data = item2.Path;
			foreach (cTmp item3 in cTmps)
			{
				if (item3.ClassId == item2.ClassId)
				{
					menuItem2.Children.Add(new MenuItem
					{
						Id = item3.RtId,
						Type = "T",
						Name = item3.Name
					});
				}
			}
		}
		// Templates with ClassId 0 go under a localized "other" folder with an empty Id. That
		// folder is appended after the class folders, and only when it has at least one template.
		MenuItem menuItem4 = new MenuItem
		{
			Id = "",
			Type = "F",
			Name = Util.GetString(mRm, "R84751", "其他")
		};
		foreach (cTmp item4 in cTmps)
		{
			if (item4.ClassId == 0)
			{
				menuItem4.Children.Add(new MenuItem
				{
					Id = item4.RtId,
					Type = "T",
					Name = item4.Name
				});
			}
		}
		if (menuItem4.Children.Count > 0)
		{
			menuItem.Children.Add(menuItem4);
		}
		object item5 = menuItem.Children;
		return Api(new { item = item5 });
	}

	/// <summary>
	/// Checks each comma-separated template id for records with missing data. An id is reported
	/// only when DBHelper returns a non-empty rcIds string. Any repository failure stops the loop
	/// and returns -1 with its error.
	/// </summary>
	public ApiResult CheckTmpMissingData(string rtIds)
	{
		ESRtTableRepo eSRtTableRepo = new ESRtTableRepo();
		eSRtTableRepo.Connect(st);
		CESType_FilterRtTable cESType_FilterRtTable = new CESType_FilterRtTable();
		List<RepairParam> list = new List<RepairParam>();
		foreach (string item in rtIds.Split(','))
		{
			// The filter object is shared across iterations, so both of its fields are set again
			// for every id.
			cESType_FilterRtTable.CreatedOnly = true;
			cESType_FilterRtTable.RtId = item;
			ESRtTables eSRtTables = eSRtTableRepo.GetAll(cESType_FilterRtTable);
			if (eSRtTables == null)
			{
				return Api(-1, eSRtTableRepo.ErrDescription);
			}
			string rcIds = "";
			DBHelper.CheckTmpMissingData(st, eSRtTables, ref rcIds);
			if (!string.IsNullOrEmpty(rcIds))
			{
				list.Add(new RepairParam
				{
					RtId = item,
					RcIds = rcIds
				});
			}
		}
		return Api(new { list = list });
	}
}
