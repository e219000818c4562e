/*
 * Serves the module controller's endpoints for Word template parameters, OpenApi access settings
 * and their request log, and designer-side Web API definitions with their folder tree. Each
 * endpoint creates a repository, connects it with the controller's connection state, calls it,
 * passes any repository failure to EchoError, and wraps the outcome with Api. An OpenApi setting
 * stores its allowed api names and object ids as comma-joined strings. The read endpoints split
 * those strings again and match the ids against interface-type lib and cbo objects. Web API field
 * edits arrive as a flat list of WebApiFldModel rows. UpdWebApiTabs and UpdWebApiTab regroup these
 * rows by tab path into tabs and fields, and ToWebApiFldModel flattens them back for the client.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EsWeb.Models;
using Array = System.Array;
using DataTable = System.Data.DataTable;
using ESTmpWord = ES.ESTmpWord;
using ESTmpWordRepo = VeltaTra.ESTmpWordRepo;
using ESWebApiClassItem = VeltaTra.ESWebApiClassItem;
using ESWebApiClassRepo = VeltaTra.ESWebApiClassRepo;
using ESWebApiFld = VeltaTra.ESWebApiFld;
using ESWebApiTabs = VeltaTra.ESWebApiTabs;
using Exception = System.Exception;
using Util = EsWeb.Util;

namespace EsWeb.Controllers
{
public partial class ModuleController : BaseApiController
{
#region Word
public ApiResult SaveWordTmpParams(string rtId, List<WordTmpParamModel> ps)
{
// Replaces the template's parameter list through the _SaveWordTmp callback, which clears Params
// and adds one ESWordParam per incoming model, so a null ps saves the template with no parameters.
return _SaveWordTmp(rtId, it => {
it.Params.Clear();
int j = 0;
if (ps != null)
{
foreach (var x in ps)
{
// ParamNo is 1-based and follows the order of ps: the first model gets 1 and the third gets 3, so
// reordering the input renumbers every parameter.
j++;
it.Params.Add(new ESWordParam() { ParamId = x.Id, ParamName = x.Name, ParamDesc = x.Desc,
ParamType = x.Type, ParamNo = j, RtId = rtId, StdId = x.StdId,
MultiLine = x.Multi, ListFill = x.ListFill
});
}
}
});
}
public ApiResult DeleteWordTmp(string rtId, string rtName, string pwd)
{
// CheckOpPwd gets a selector for the DelTmpNeedPwd setting, so whether a password is demanded
// depends on that setting. A failed check returns code -1 before the repository is touched.
if (!CheckOpPwd(pwd, t => t.DelTmpNeedPwd))
{
return Api(-1, Util.GetString(mRm, "R84325", "密码不正确。"));
}
var repo = new ESTmpWordRepo();
repo.Connect(st);
var bo = repo.GetOne(rtId, CESEnum_KeyName.RtId);
if (bo == null)
EchoError(repo);
if (!repo.Delete(bo))
EchoError(repo);
return Api();
}
#endregion

#region OpenApi相关
/// <summary>
/// 获取所有的OpenApi
/// </summary>
/// <returns></returns>
public ApiResult GetAllOpenApi()
{
var repo = new ESWebApiSettingRepo();
repo.Connect(st);
// Loads all settings, then loads the interface-type lib and cbo objects once, so every setting's
// allowed ids are resolved to names in memory.
var entities = repo.GetList();
if (entities == null)
{
EchoError(repo);
}

var cborepo = new cBORepo();
cborepo.Connect(st);
var list = cborepo.GetAll(new CESType_FilterObj
{
ObjTypes = string.Join(",", (int)CESEnum_objType.lib, (int)CESEnum_objType.cbo),
OpType = (int)CESEnum_ResponeType.Interface
});
if (list == null)
{
EchoError(cborepo);
}

// GiveApis rebuilds Names without empty entries, so "GetToken,,A" becomes "GetToken,A". TmpNames
// maps each non-empty id in AllowObjIds to the first object whose ObjId text matches it. An id
// with no matching object gives null, which string.Join writes as an empty segment.
var lists = entities.Select(x =>
new
{
x.Id,
x.KeyName,
x.Enable,
x.AppKey,
x.AppSecret,
GiveApis = string.Join(",", x.Names.Split(new char[] {
','
}, StringSplitOptions.RemoveEmptyEntries)),
TmpNames = string.Join(",", x.AllowObjIds.Split(',').Where(t => {
return !string.IsNullOrEmpty(t);
}).Select(t =>
list.Where(bo => {
return bo.ObjId.ToString() == t;
}).Select(bo => {
return bo.Name;
}).FirstOrDefault()
))
});
return Api(new {
result = lists
});
}
/// <summary>
/// 删除OpenApi
/// </summary>
/// <returns></returns>
public ApiResult DeleteOpenApi(List<int> ids)
{
var repo = new ESWebApiSettingRepo();
repo.Connect(st);
// Each id is deleted with its own Delete call, in list order.
foreach (var id in ids)
{
if (!repo.Delete(id))
{
EchoError(repo);
}
}

return Api();
}
/// <summary>
/// 获取OpenApi配置
/// </summary>
/// <returns></returns>
public ApiResult GetOpenApi(int id)
{
var repo = new ESWebApiSettingRepo();
repo.Connect(st);
var entity = (ESWebApiSetting)null;
// Id 0 means a new setting. It is not stored here; it only gets a key and secret from the entity's
// own generators so they can be shown before SaveOpenApi stores them.
if (id == 0)
{
entity = new ESWebApiSetting();
entity.AppKey = entity.CreateAppKey();
entity.AppSecret = entity.CreateAppSecret();
}
else
{
entity = repo.GetOne(id);
}
if (entity == null)
{
EchoError(repo);
}

var result = new
{
entity.Id,
entity.KeyName,
entity.Enable,
entity.AppKey,
entity.AppSecret
};
string[] apis = entity.Names.Split(new char[] {
','
}, StringSplitOptions.RemoveEmptyEntries);
var tmpNames = (object)null;
// Objects are looked up only when the setting allows at least one object id; otherwise tmpNames
// stays null in the result.
if (!string.IsNullOrEmpty(entity.AllowObjIds))
{
var cborepo = new cBORepo();
cborepo.Connect(st);
var list = cborepo.GetAll(new CESType_FilterObj
{
ObjTypes = string.Join(",", (int)CESEnum_objType.lib, (int)CESEnum_objType.cbo),
OpType = (int)CESEnum_ResponeType.Interface
});
if (list == null)
{
EchoError(cborepo);
}

string[] ids = entity.AllowObjIds.Split(',');
// Matching against AllowObjIds always uses the ObjId text, but the id sent to the client is RtId
// for lib objects and the ObjId text for other objects.
tmpNames = list.Where(t =>ids.Contains(t.ObjId.ToString())).Select(t => new
{
id = t.ObjType == CESEnum_objType.lib ? t.RtId : t.ObjId.ToString(),
t.RtId,
t.ObjId,
t.Name,
t.ObjType
});
}

return Api(new {
setting = result,
apis,
tmpNames
});
}
/// <summary>
/// 保存OpenApi配置
/// </summary>
/// <returns></returns>
public ApiResult SaveOpenApi(int id, string name, bool enable, string key, string secret, List<string> apis, List<string> tmps)
{
var repo = new ESWebApiSettingRepo();
repo.Connect(st);
var entity = id == 0 ? new ESWebApiSetting() : repo.GetOne(id);
if (entity == null)
{
EchoError(repo);
}

entity.KeyName = name;
entity.Enable = enable;
entity.AppKey = key;
entity.AppSecret = secret;
if (apis == null)
{
apis = new List<string>();
}
// GetToken is always kept among the allowed names and is put first when added, so apis ["A"] is
// stored as "GetToken,A". If GetToken is already present, its position is left as sent.
if (!apis.Contains("GetToken"))
{
apis.Insert(0, "GetToken");
}
if (tmps == null)
{
tmps = new List<string>();
}
entity.Names = string.Join(",", apis);
// tmps is stored as given, so GetOpenApi later splits exactly the ids the client sent.
entity.AllowObjIds = string.Join(",", tmps);
if (!repo.Save(entity))
{
EchoError(repo);
}

return Api();
}
/// <summary>
/// 获取OpenApi请求日志
/// </summary>
/// <param name="page">页数</param>
/// <param name="size">每页大小</param>
/// <param name="sort">排序方式</param>
/// <param name="order">升序还是降序</param>
/// <returns>消息日志</returns>
public ApiResult GetOpenApiRequestLog(int page, int size, string sort, CESEnum_OrdType order = CESEnum_OrdType.Unset, CesEnum_FilterDateType dateType = CesEnum_FilterDateType.All, string kw = "")
{
var filter = new CESType_FilterWebApiRequestLog();
// All, and any value without a case, leaves both dates unset, so no date filter applies.
switch (dateType)
{
case CesEnum_FilterDateType.today:
filter.startDate = DateTime.Now.Date;
filter.endDate = DateTime.Now.Date;
break;
case CesEnum_FilterDateType.yesterday:
filter.startDate = DateTime.Now.Date.AddDays(-1);
filter.endDate = filter.startDate;
break;
case CesEnum_FilterDateType.week:
// A week starts on Monday. DayOfWeek is 0 for Sunday and is treated as 7 here. On a Wednesday (3)
// startDate is today minus 2 days; on a Sunday it is today minus 6 days.
var dw = (int)DateTime.Now.DayOfWeek;//这周
filter.startDate = DateTime.Now.Date.AddDays(1 - (dw == 0 ? 7 : dw));
filter.endDate = DateTime.Now.Date;
break;
case CesEnum_FilterDateType.month:
//这月
filter.startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
filter.endDate = DateTime.Now.Date;
break;
}
if (!string.IsNullOrEmpty(kw))
{
// The keyword is trimmed before use; a null or empty kw sets no text filter.
filter.likeStr = kw.Trim();
}
int count = 0;
var repo = new ESWebApiRequestLogRepo();
// The request log uses the m_stateForBradeTix connection, not st like the rest of this controller.
repo.Connect(thisConn.m_stateForBradeTix);
// GetAll fills count through ref, and count is passed with page and size to MakeDataPage to build
// the paged result.
var rs = repo.GetAll(filter, ref count, size, page, sort, order);
// Failure is read from ErrNumber rather than from a null result.
if (repo.ErrNumber != 0)
{
EchoError(repo);
}

return Api(Util.MakeDataPage(rs.ToDataTable(), page, size, count));
}
/// <summary>
/// 清空OpenApi请求日志
/// </summary>
/// <returns>结果</returns>
public ApiResult ClrOpenApiRequestLog()
{
var repo = new ESWebApiRequestLogRepo();
repo.Connect(thisConn.m_stateForBradeTix);
if (!repo.ClearLog())
{
EchoError(repo);
}

return Api();
}
#endregion

#region WebApi
/// <summary>
/// Web APIs come with the editions above 3, the same cut Core makes for the JSON API reader rules.
/// </summary>
private bool CanUseWebApi()
{
// Compares the login's feature level; only values above 3 pass.
return st.loginInfo.feature > 3;
}

/// <summary>
/// Builds a tree from each class's dotted Path. Each segment becomes a MenuItem whose Id is that
/// segment, created under its parent on first sight and reused afterwards. For the paths "1" and
/// "1.4", the second path reuses node 1 and adds child 4 under it. Only the last node of a path
/// gets the class Name and the full Path as Data.
/// </summary>
private List<MenuItem> _GetWebApiClass(int id=0)
{
var repo = new ESWebApiClassRepo();
repo.Connect(st);
var list = repo.GetAll();
if (repo.ErrNumber != 0)
{
EchoError(repo);
}

var root = new MenuItem();

foreach (var webapiClass in list)
{
var item = root;

// Empty segments are dropped, so "1..4" builds the same nodes as "1.4".
var keys = webapiClass.Path.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
for (int i = 0; i < keys.Length; i++)
{
var key = keys[i];
var subItem = item.Children.Where(m => m.Id == key).FirstOrDefault();
if (subItem == null)
{
subItem = new MenuItem() { Id = key };
item.Children.Add(subItem);
}
item = subItem;
}
item.Name = webapiClass.Name;
item.Data = webapiClass.Path;
}
// Only the children of the nameless synthetic root are returned.
return root.Children;
}
/// <summary>
/// 获取WebApi目录
/// </summary>
/// <param name="id">目录id</param>
/// <returns>目录树</returns>
public ApiResult GetWebApiClass(int id=0)
{
return Api(_GetWebApiClass(id));
}
/// <summary>
/// 保存WebApi目录
/// </summary>
/// <param name="name">目录名</param>
/// <param name="parent">父级目录id</param>
/// <param name="id">目录id</param>
/// <returns>目录树</returns>
public ApiResult SaveWebApiClass(string name, int parent, int id = 0)
{
var repo = new ESWebApiClassRepo();
repo.Connect(st);
var entity = id != 0 ? repo.GetOne(id) : new ESWebApiClassItem();
if (repo.ErrNumber != 0)
{
EchoError(repo);
}

entity.Name = name;
entity.SuperId = parent;
// The uniqueness check runs on the new parent and name after both are set.
if (!repo.CheckUnique(entity.SuperId, entity.Name))
{
EchoError(repo);
}

if (!repo.Save(ref entity))
{
EchoError(repo);
}

// Returns the whole refreshed tree, passing entity.Id as read after Save(ref entity).
return GetWebApiClass(entity.Id);
}
/// <summary>
/// 移动WebApi目录
/// </summary>
/// <param name="id">移动目录id</param>
/// <param name="subs">子节点id数组</param>
/// <param name="parent">父级目录</param>
/// <returns>结果</returns>
public ApiResult SortWebApiClass(int id, string subs, int parent = 0)
{
var repo = new ESWebApiClassRepo();
repo.Connect(st);

var entity = repo.GetOne(id);
if (entity == null)
{
EchoError(repo);
}

// The uniqueness check and save run only when the parent changes. A reorder within the same parent
// only passes the subs string to UpdateSubOrder.
if (entity.SuperId != parent)
{
if (!repo.CheckUnique(parent, entity.Name))
{
EchoError(repo);
}
entity.SuperId = parent;
if (!repo.Save(ref entity))
{
EchoError(repo);
}
}

if (!repo.UpdateSubOrder(id, subs))
{
EchoError(repo);
}

return Api();
}
/// <summary>
/// 获取WebApi列表
/// </summary>
/// <param name="parent">父级目录</param>
/// <returns>数据列表</returns>
public ApiResult GetWebApiList(int parent = 0)
{
// Users listed in DesignAllApiUserIds query with DesignerId "0", and every other user passes their
// own id, so the repository filter decides which apis a designer sees.
string[] userIds = GetDgnGlobalSafe().DesignAllApiUserIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
var isAllApiUser = userIds.Contains(st.loginInfo.userId.ToString());
var repo = new ESWebApiRepo();
repo.Connect(st);
var entitys = repo.GetAll(new CESType_FilterWebApi
{
DesignerId = isAllApiUser ? "0" : st.loginInfo.userId.ToString(),
ClassId = parent
});
if (repo.ErrNumber != 0)
{
EchoError(repo);
}

var result = entitys.Select(t => new
{
t.Id,
t.Name,
t.ClassFullName,
t.CreUName,
t.UpdTime,
t.UpdUName,
t.Path
});

return Api(result);
}
private void ChkWebApiDgnAuth(ESWebApi webapi)
{
// Access passes for a new api (Id 0), for its creator, or when OtherCanDesign is set. Otherwise
// only users listed in DesignAllApiUserIds pass.
if (webapi.Id == 0 || webapi.CreUid == st.loginInfo.userId || webapi.OtherCanDesign)
{
return;
}
string[] userIds = GetDgnGlobalSafe().DesignAllApiUserIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
if (!userIds.Contains(st.loginInfo.userId.ToString()))
{
EchoError(-1, Util.GetString(mRm, "R84053", "权限不足"));
}
}
/// <summary>
/// 另存为webapi
/// </summary>
/// <param name="id">被另存WebApi</param>
/// <param name="name">新名称</param>
/// <returns>结果</returns>
public ApiResult SaveAsWebApi(int id, string name)
{
var repo = new ESWebApiRepo();
repo.Connect(st);
var re = repo.GetOne(id);
// The rights check runs on the source api before the copy is renamed and written through SaveAs.
ChkWebApiDgnAuth(re);

re.Name = name;
if (!repo.SaveAs(ref re))
{
EchoError(repo);
}

return Api();
}
/// <summary>
/// 删除WebApi
/// </summary>
/// <param name="ids">被删除WebApi</param>
/// <returns>结果</returns>
public ApiResult DeleteWebApi(List<int> ids)
{
// A null or empty list returns success without touching the repository.
if (ids == null || ids.Count == 0)
{
return Api();
}
string[] userIds = GetDgnGlobalSafe().DesignAllApiUserIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
var repo = new ESWebApiRepo();
repo.Connect(st);
var webapis = repo.GetAll(new CESType_FilterWebApi
{
DesignerId = userIds.Contains(st.loginInfo.userId.ToString()) ? "0" : st.loginInfo.userId.ToString(),
Ids = string.Join(",", ids)
});
// The fetch applies the same designer filter as GetWebApiList, so ids the user may not design are
// left out. An empty result is reported as insufficient rights; a partial match deletes only the
// permitted apis.
if(webapis.Count == 0)
{
return Api(-1, Util.GetString(mRm, "R84053", "权限不足"));
}
foreach (var webapi in webapis)
{
if (!repo.Delete(webapi.Id, true, true))
{
EchoError(repo);
}
}
return Api();
}
/// <summary>
/// 删除WebApi
/// </summary>
/// <param name="id">WebApi</param>
/// <returns></returns>
public ApiResult DeleteWebApiData(int id)
{
var repo = new ESWebApiRepo();
repo.Connect(st);
var webapi = repo.GetOne(id, true);
ChkWebApiDgnAuth(webapi);
if (!repo.DeleteData(webapi.Id))
{
EchoError(repo);
}

return Api();
}
/// <summary>
/// 获取引用分析
/// </summary>
/// <param name="id">webapiId</param>
/// <returns>引用列表</returns>
public ApiResult GetWebApiRef(int id)
{
var repo = new ESWebApiRepo();
repo.Connect(st);
var rsd = repo.GetRefInfo(id);
if (rsd == null)
{
EchoError(repo);
}

// The result is copied into a DataTable and disposed right after. The column names are sent
// alongside so the client can build columns without reading rows.
var rt = rsd.ToDataTable();
rsd.Dispose();

var cols = rt.Columns.Cast<DataColumn>().Select(c => c.ColumnName);

return Api(new { data = rt, cols });
}
/// <summary>
/// 执行webapi
/// </summary>
/// <param name="id">webapiId</param>
/// <returns></returns>
public ApiResult ExecWebApi(int id)
{
var repo = new ESWebApiRepo();
repo.Connect(st);
var webapi = repo.GetOne(id);
ChkWebApiDgnAuth(webapi);
try {
string requestStr = "";
string responseStr = "";
// The call uses the stored RequestData, an empty first argument and no extra headers. The request
// string filled by ref is discarded and only the response is returned. Any exception becomes code
// -1 with its message.
webapi.Call(string.Empty,webapi.RequestData,new Dictionary<string, string>(),ref responseStr, ref requestStr);
return Api(new { result = responseStr });
}
catch(Exception ex)
{
return Api(-1,ex.Message);
}
}
/// <summary>
/// 获取webapi
/// </summary>
/// <param name="id">webapiId</param>
/// <returns>webapi数据</returns>
public ApiResult GetWebApi(int id)
{
var repo = new ESWebApiRepo();
repo.Connect(st);
// Id 0 yields an empty ESWebApi for a new design, which ChkWebApiDgnAuth always lets through.
var entity = id == 0? new ESWebApi(): repo.GetOne(id, true);
ChkWebApiDgnAuth(entity);
var classes = _GetWebApiClass();

// The offered field types leave out identity domains. They keep strings located Nml, plus decimal,
// datetime and boolean domains.
var baseTypes = GetDataDomains().Where(t => {
if (t.IsIdentity)
{
return false;
}
return (t.BaseType == CESEnum_BaseType.String && t.LocType == CESEnum_LocType.Nml) ||t.BaseType == CESEnum_BaseType.Decimal ||t.BaseType == CESEnum_BaseType.Datetime || t.BaseType == CESEnum_BaseType.Boolean;
}).Select(t => new
{
t.Name,
t.BaseType
});

var re = new
{
entity.Id,
entity.ApiUrl,
entity.ClassId,
entity.IsDataSource,
entity.Method,
entity.Name,
entity.OtherCanDesign,
entity.RequestData,
entity.ResponseData,
RequestHeaders = ToWebApiFldModel(entity.RequestHeaders),
RequestQueryParams = ToWebApiFldModel(entity.RequestQueryParams),
RequestTabs = ToWebApiFldModel(entity.RequestTabs),
ResponseTabs = ToWebApiFldModel(entity.ResponseTabs)
};
return Api(new { result = re, classes, baseTypes });
}

/// <summary>
/// Flattens all tabs into one list of field rows, each row carrying its tab's path, name and type.
/// </summary>
private IEnumerable<WebApiFldModel> ToWebApiFldModel(ESWebApiTabs tabs)
{
var result = new List<WebApiFldModel>();
foreach(var tab in tabs)
{
result.AddRange(ToWebApiFldModel(tab));
}
return result;
}

private IEnumerable<WebApiFldModel> ToWebApiFldModel(ESWebApiTab tab)
{
// A null tab gives null rather than an empty sequence.
if(tab == null)
{
return null;
}

// Select is lazy, so rows are built when the sequence is enumerated; the list overload enumerates
// them at once through AddRange.
return tab.Flds.Select(fld => new WebApiFldModel
{
TabPath = tab.TabPath,
TabName = tab.TabName,
FldPath = fld.FldPath,
FldName = fld.FldName,
DataType = fld.DataType,
DefaultVal = fld.DefaultVal,
IgnoreQuotation = fld.IgnoreQuotation,
SuccCode = ConvertSuccCode(fld.SuccCode),
TabType = tab.TabType
});
}

/// <summary>
/// 解析webapi请求或响应数据
/// </summary>
/// <param name="json">json</param>
/// <param name="flds">字段</param>
/// <param name="isRequest">是否请求</param>
/// <returns>解析后的字段</returns>
public ApiResult WebApiTraverse(string json, List<WebApiFldModel> flds, bool isRequest=false)
{
// The client's current fields are loaded into a new ESWebApi that is never saved.
// JsonValueTraverse then walks the json on the request or response side, and the resulting tabs
// are flattened back for the client.
var webapi = new ESWebApi();
if (flds != null)
{
UpdWebApiTabs(isRequest?webapi.RequestTabs : webapi.ResponseTabs, flds, null, isRequest);
}
webapi.JsonValueTraverse(json, isRequest);
return Api(new { flds = ToWebApiFldModel(isRequest?webapi.RequestTabs : webapi.ResponseTabs) });
}
/// <summary>
/// 更新webapi页签
/// </summary>
/// <param name="tabs">被更新页签</param>
/// <param name="allflds">传入字段</param>
/// <param name="dds">域</param>
/// <param name="isRequest">是否请求</param>
private void UpdWebApiTabs(ESWebApiTabs tabs, List<WebApiFldModel> allflds, ESDataDomains dds = null, bool isRequest = false)
{
// Null fields are treated as an empty list, so every existing tab is removed below.
if (allflds == null)
{
allflds = new List<WebApiFldModel>();
}
//删除传入字段中不存在的页签
var deletedtabs = new List<int>();
// Tab ids are collected first and removed after the loop, since removing inside the foreach would
// change the collection being enumerated.
foreach (var tab in tabs)
{
if (allflds.Exists(t => t.TabPath == tab.TabPath) == false)
{
deletedtabs.Add(tab.ApiTId);
}
}
if (deletedtabs.Count > 0)
{
foreach (var tabid in deletedtabs)
{
tabs.RemoveById(tabid);
}
}


//添加应该存在的
foreach (var fld in allflds)
{
// A tab is created for each TabPath not yet present, taking its name and type from the first field
// that has that path.
var existTab = tabs.GetTabByPath(fld.TabPath);
if (existTab == null)
{
existTab = new ESWebApiTab()
{
TabPath = fld.TabPath,
TabName = fld.TabName,
IsRequest = isRequest,
TabType = fld.TabType
};
tabs.Add(existTab);
}
}

// Each remaining tab then gets exactly the fields that carry its path.
foreach (var tab in tabs)
{
UpdWebApiTab(tab, allflds.Where(f => f.TabPath == tab.TabPath), dds);
}
}
/// <summary>
/// 更新webapi页签
/// </summary>
/// <param name="tab">被更新页签</param>
/// <param name="allflds">传入字段</param>
/// <param name="dds">域</param>
private void UpdWebApiTab(ESWebApiTab tab, IEnumerable<WebApiFldModel> allflds, ESDataDomains dds = null)
{
var existflds = tab.Flds;
ESWebApiFld fld = null;
ESDataDomain dd = null;
// The old fields are kept aside and the tab gets a fresh collection. Fields missing from allflds
// are therefore dropped, and the field order follows allflds. A field matched by FldPath keeps any
// properties not overwritten below.
tab.Flds = new ESWebApiFlds();

foreach (var pf in allflds)
{
fld = existflds.GetFldByPath(pf.FldPath);
if (fld == null)
{
fld = new ESWebApiFld() { FldPath = pf.FldPath };
}
fld.FldName = pf.FldName;
fld.DataType = pf.DataType;
//设置输入域时，要修改fld的域类型
if (dds != null )
{
dd = dds.Item(fld.DataType);
fld.BaseType = dd.BaseType;
fld.InnerType = dd.InnerType;
fld.L = dd.DataLen;
}

fld.DefaultVal = pf.DefaultVal;
fld.IgnoreQuotation = pf.IgnoreQuotation;
// Here ConvertSuccCode gets true as its second argument, while ToWebApiFldModel calls it with the
// code alone.
fld.SuccCode = ConvertSuccCode(pf.SuccCode, true);
tab.Flds.Add(fld);
}
}

#endregion
}
}
