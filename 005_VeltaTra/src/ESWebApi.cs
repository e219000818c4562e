/*
 * Describes one web API call and runs it. A sample request body and a sample response body in JSON
 * are each broken into tabs of fields, keyed by their JSON paths. GreateRequestData then turns a
 * DataSet into query string, headers, path substitutions and a body; Call sends it through
 * ESHttpHelper and checks the response's return-code field against that field's SuccCode
 * condition. Call needs ApiUrl with the path parameters already substituted, so GreateRequestData
 * has to run first. The _0 backups are snapshotted by AfterSave_ and compared by _ReqRespDataChg.
 * ToXml_ and GetParentRela write the definition out as XML and as join markup.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

/// <summary>
/// Request fields live in two places: RequestTabs, built from the body JSON by MakeTables, and the
/// three optional stand-alone tabs RequestHeaders, RequestQueryParams and PathParams. GetReqFld,
/// AfterSave_, ToXml_ and GreateRequestData all have to walk both.
/// </summary>
public class ESWebApi : BOItem
{
    /// <summary>
    /// 要传递的参数的格式
    /// </summary>
    public string RequestData;
    /// <summary>
    /// 要传递的参数的格式-
    /// </summary>
    public string RequestData_0;
    /// <summary>
    /// 返回的参数的格式
    /// </summary>
    public string ResponseData;
    /// <summary>
    /// 返回的参数的格式-备份用于保存时判断是否发生变更
    /// </summary>
    public string ResponseData_0;
    /// <summary>
    /// http(s)的URL,http请求时使用
    /// </summary>
    public string ApiUrl;
    /// <summary>
    /// 请求Tab
    /// </summary>
    public ESWebApiTabs RequestTabs = new ESWebApiTabs();

    /// <summary>
    /// 请求Header
    /// </summary>
    public ESWebApiTab RequestHeaders;

    /// <summary>
    /// 请求Param
    /// </summary>
    public ESWebApiTab RequestQueryParams;

    /// <summary>
    /// Path上带的参数
    /// </summary>
    public ESWebApiTab PathParams;
    /// <summary>
    /// 返回的结果分类存到ResponseTabs中的
    /// </summary>
    public ESWebApiTabs ResponseTabs = new ESWebApiTabs();
    /// <summary>
    /// http方法：GET、POST
    /// </summary>
    public string Method = "";

    /// <summary>
    /// Maps system field kinds to column names. GetParentRela reads the sysRn and sysPRN entries
    /// with the indexer, so both keys must be present before it runs, or it throws
    /// KeyNotFoundException.
    /// </summary>
    public Dictionary<CESEnum_SysFld_WebApi, string> WepApiSysFld = new Dictionary<CESEnum_SysFld_WebApi, string>();

    /// <summary>
    /// Written to the XML definition as "1" or "0" by ToXml_.
    /// </summary>
    public bool IsDataSource;
    public bool IsDataSource_0;

    /// <summary>
    /// Copied into Id_0 by AfterSave_ after each save.
    /// </summary>
    public int Id { get; internal set; }
    /// <summary>
    /// 备份用于在保存时做更新条件
    /// </summary>
    public int Id_0 { get; internal set; }
    /// <summary>
    /// Used as the prefix of generated tab names, for example "Order_req_t1", and in the message
    /// that Call builds.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 备份用于在保存时做更新条件
    /// </summary>
    public string Name_0 { get; internal set; }
    public int ClassId { get; set; }

    public string Path { get; internal set; }
    /// <summary>
    /// 将代码类存到定义数据中
    /// </summary>
    public string ClassName { get; set; }
    /// <summary>
    /// 将代码类存到定义数据中
    /// </summary>
    public string ClassFullName { get; set; }
    /// <summary>
    /// 自定义流程时是否可以自已设计
    /// </summary>
    public bool OtherCanDesign { get; set; }

    /// <summary>
    /// Copies every current id and name into its _0 twin: on the API, on all request and response
    /// tabs, and on their fields. After this, the _0 values describe what is stored, and
    /// _ReqRespDataChg reports false until RequestData or ResponseData changes again.
    /// </summary>
    internal override void AfterSave_()
    {
        //从保存判断异常直接使用AfterSave_()而没用用AfterSave()
        this.ExistsInDB = true;

        this.Id_0 = this.Id;
        this.Name_0 = this.Name;

        this.RequestData_0 = this.RequestData;
        this.ResponseData_0 = this.ResponseData;

        foreach (ESWebApiTab t in this.RequestTabs)
        {
            t.ApiTId_0 = t.ApiTId;
            t.TabName_0 = t.TabName;
            foreach (ESWebApiFld f in t.Flds)
            {
                f.ApiFId_0 = f.ApiFId;
                f.FldName_0 = f.FldName;
            }
        }
        // The header, query and path tabs are not members of RequestTabs, so they need their own
        // snapshot passes. Each may be null when the API has none.
        if (RequestHeaders != null)
        {
            RequestHeaders.ApiTId_0 = RequestHeaders.ApiTId;
            RequestHeaders.TabName_0 = RequestHeaders.TabName;
            foreach (ESWebApiFld f in RequestHeaders.Flds)
            {
                f.ApiFId_0 = f.ApiFId;
                f.FldName_0 = f.FldName;
            }
        }
        if (RequestQueryParams != null)
        {
            RequestQueryParams.ApiTId_0 = RequestQueryParams.ApiTId;
            RequestQueryParams.TabName_0 = RequestQueryParams.TabName;
            foreach (ESWebApiFld f in RequestQueryParams.Flds)
            {
                f.ApiFId_0 = f.ApiFId;
                f.FldName_0 = f.FldName;
            }
        }
        if (PathParams != null)
        {
            PathParams.ApiTId_0 = PathParams.ApiTId;
            PathParams.TabName_0 = PathParams.TabName;
            foreach (ESWebApiFld f in PathParams.Flds)
            {
                f.ApiFId_0 = f.ApiFId;
                f.FldName_0 = f.FldName;
            }
        }
        foreach (ESWebApiTab t in this.ResponseTabs)
        {
            t.ApiTId_0 = t.ApiTId;
            t.TabName_0 = t.TabName;

            foreach (ESWebApiFld f in t.Flds)
            {
                f.ApiFId_0 = f.ApiFId;
                f.FldName_0 = f.FldName;
            }
        }
    }

    /// <summary>
    /// 查找替换参数时使用
    /// </summary>
    /// <param name="apiFId"></param>
    /// <returns></returns>
    internal ESWebApiFld GetReqFld(int apiFId)
    {
        // Searches RequestTabs first, then headers, query parameters and path parameters, and
        // returns the first field whose ApiFId matches. Response tabs are never searched, and the
        // result is null when nothing matches.
        foreach (ESWebApiTab t in this.RequestTabs)
        {
            foreach (ESWebApiFld f in t.Flds)
            {
                if (f.ApiFId == apiFId)
                {
                    return f;
                }
            }
        }
        if (RequestHeaders != null)
        {
            foreach (ESWebApiFld f in RequestHeaders.Flds)
            {
                if (f.ApiFId == apiFId)
                {
                    return f;
                }
            }
        }
        if (RequestQueryParams != null)
        {
            foreach (ESWebApiFld f in RequestQueryParams.Flds)
            {
                if (f.ApiFId == apiFId)
                {
                    return f;
                }
            }
        }
        if (PathParams != null)
        {
            foreach (ESWebApiFld f in PathParams.Flds)
            {
                if (f.ApiFId == apiFId)
                {
                    return f;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// 请求或返回的数据格式发生变更（如需特殊判断在此增加）
    /// </summary>
    /// <returns></returns>
    internal bool _ReqRespDataChg()
    {
        // Plain string comparison, so any edit counts as a change, including null against "" or a
        // change in whitespace.
        return this.RequestData_0 != this.RequestData ||
            this.ResponseData_0 != this.ResponseData;
    }

    #region json相关
    /// <summary>
    /// 解析json至表列
    /// </summary>
    /// <param name="json"></param>
    public bool JsonValueTraverse(string json, bool isRequest)
    {
        // Parses a request or response sample into tabs. When the text equals the stored sample,
        // it returns true at once without reparsing. On success, every tab without a name gets
        // Name plus "_req_t" or "_resp_t" plus its 1-based position; tNum counts named tabs too,
        // so the third tab becomes "Order_req_t3" even if the first two are named. Unnamed fields
        // get a unique name from their JSON member name. The sample text is stored only on
        // success, so a failed parse keeps both the old text and the old tabs.
        if (isRequest)
        {
            if (json == RequestData)
                return true;

            // RequestTabs goes by ref so that the overload can replace the whole collection.
            // Inside, the old collection is also passed on as the source of saved ids and names.
            var res = JsonValueTraverse(json, ref RequestTabs);
            if (res)
            {
                int tNum = 1;
                int fNum = 1;
                foreach (ESWebApiTab t in this.RequestTabs)
                {
                    t.IsRequest = true;
                    if (string.IsNullOrEmpty(t.TabName))
                    {
                        t.TabName = Name + "_req_t" + tNum.ToString();
                    }
                    tNum++;
                    fNum = 1;
                    foreach (ESWebApiFld f in t.Flds)
                    {
                        if (string.IsNullOrEmpty(f.FldName))
                        {
                            f.FldName = t.MakeUniqueFldName(f, t.GetFldJsonNameByPath(f.FldPath));
                        }
                        fNum++;
                    }
                }
                RequestData = json;
            }
            return res;
        }
        else
        {
            // Same steps as the request branch, with "_resp_t" names and IsRequest set to false.
            if (json == ResponseData)
                return true;

            var res = JsonValueTraverse(json, ref ResponseTabs);
            if (res)
            {
                int tNum = 1;
                int fNum = 1;
                foreach (ESWebApiTab t in this.ResponseTabs)
                {
                    t.IsRequest = false;
                    if (string.IsNullOrEmpty(t.TabName))
                    {
                        t.TabName = Name + "_resp_t" + tNum.ToString();
                    }
                    tNum++;
                    fNum = 1;
                    foreach (ESWebApiFld f in t.Flds)
                    {
                        if (string.IsNullOrEmpty(f.FldName))
                        {
                            f.FldName = t.MakeUniqueFldName(f, t.GetFldJsonNameByPath(f.FldPath));
                        }
                        fNum++;
                    }
                }
                ResponseData = json;
            }
            return res;
        }
    }
    /// <summary>
    /// Builds a fresh tab collection and assigns it to tabs only after MakeTables has finished. An
    /// exception therefore leaves the caller's tabs as they were, records the error through SetErr
    /// and returns false. An empty json string is accepted and clears the tabs.
    /// </summary>
    private bool JsonValueTraverse(string json, ref ESWebApiTabs tabs)
    {
        try
        {
            //返回的表集合（未区分返回什么类型，只是区分了是为哪个表的字段且有结果集的条件下存至结果集合中）
            ESWebApiTabs retTabs = new ESWebApiTabs();

            if (string.IsNullOrEmpty(json))
            {
                tabs = retTabs;
                return true;
            }
            //保存转换后的结果
            List<string> arrJsonPath = new List<string>();
            // ESJsonHelper fills arrJsonPath with one path string per value in the JSON. Each path
            // later becomes one field.
            ESJsonHelper.JsonValueTraverse(json, ref arrJsonPath, true);
            // A result with no paths, or with only one empty path, gives an empty tab collection
            // rather than a tab holding an empty field.
            if (arrJsonPath.Count == 0 || (arrJsonPath.Count == 1 && string.IsNullOrEmpty(arrJsonPath[0])))
            {
                tabs = retTabs;
                return true;
            }
            // The old tabs go in as a template so that ids, names and type settings survive a
            // reparse.
            MakeTables(arrJsonPath, ref retTabs, tabs);

            tabs = retTabs;
            return true;
        }
        catch (Exception ex)
        {
            base.SetErr(ResourceExternal.LoadResString("85819", "读取失败，请确认json数据格式是否正确。") + " " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// 使用于获取返回结果与配置刷新时生成表结构
    /// </summary>
    /// <param name="arrJsonPath"></param>
    /// <param name="newTabs"></param>
    private void MakeTables(List<string> arrJsonPath, ref ESWebApiTabs newTabs, ESWebApiTabs tabs)
    {
        // Sorts each path into a tab by where its "[0]" array markers sit, and makes every path a
        // field of that tab. Worked cases: "code" has no "[0]" and goes to tab "sample" as Simple.
        // "m[0][1]" ends in "[0][n]", so the last index is cut and it goes to "m[0]" as
        // NonObjectArr. "tags[0]" becomes "tags" as NonObjectArr. "orders[0].lines[0].qty" is cut
        // at its last "[0]" and goes to "orders[0].lines" as ObjectArr. The first path that
        // reaches a tab sets that tab's type.
        string tPath;
        string fPath;
        CESEnum_WebApiTabType tType;
        ESWebApiTab t;
        foreach (string path in arrJsonPath)
        {
            if (path.Contains("[0]") == false)
            {
                //表为空的情况（最外层的，如没有对应的tab则新增；如已有固定的）
                tPath = "sample";
                fPath = path;
                tType = CESEnum_WebApiTabType.Simple;
            }
            else
            {
                // Matches paths that end in "[0][digits]", that is, an array whose first element
                // is itself an array.
                Regex regex = new Regex("\\[0\\]\\[\\d+\\]$");
                if (regex.IsMatch(path))
                {
                    //从此截止为表
                    tPath = Regex.Replace(path, "\\[\\d+\\]$", "");
                    //表名字段
                    fPath = path;
                    tType = CESEnum_WebApiTabType.NonObjectArr;
                }
                else
                {
                    if (path.EndsWith("[0]"))
                    {
                        tPath = path.Substring(0, path.Length - 3);
                        fPath = path;
                        tType = CESEnum_WebApiTabType.NonObjectArr;
                    }
                    else
                    {
                        int ndx = path.LastIndexOf("[0]");
                        tPath = path.Substring(0, ndx);
                        fPath = path;
                        tType = CESEnum_WebApiTabType.ObjectArr;
                    }
                }
            }

            // Tabs are looked up by tab path, so every path that shares a prefix lands in one tab.
            t = newTabs.GetTabByPath(tPath);
            if (t == null)
            {
                t = new ESWebApiTab(tPath, tType);
                newTabs.Add(t);
            }
            // The field keeps the full JSON path, which all later lookups and value writes use.
            t.Flds.Add(new ESWebApiFld(fPath));//JSON中的fldname用路径
        }

        //以做完后修改过的为基础，如表名字段名有改变的需要替换，如其它属性已做判断做过赋值处理
        // 相当于刷新可能变更的
        if (tabs != null && tabs.Count >= 0)
        {
            // Each new tab that matches an old tab by TabPath takes over its ids and name. Each
            // field that matches an old field by FldPath takes over its ids, names, default,
            // visibility, success code, types, length and quotation flag. New tabs and fields keep
            // empty names, which the public JsonValueTraverse fills in. Old tabs and fields whose
            // paths are not in the new list are dropped, because only newTabs is kept.
            foreach (ESWebApiTab nt in newTabs)
            {
                var tmpTab = tabs.GetTabByPath(nt.TabPath);
                if (tmpTab != null)
                {
                    //用来实现保存时在定义表中的状态
                    nt.ApiTId = tmpTab.ApiTId;
                    nt.ApiTId_0 = tmpTab.ApiTId_0;

                    nt.TabName = tmpTab.TabName;
                    nt.TabName_0 = tmpTab.TabName;
                    foreach (ESWebApiFld f in nt.Flds)
                    {
                        var tmpFld = tmpTab.Flds.GetFldByPath(f.FldPath);
                        if (tmpFld != null)
                        {
                            f.ApiFId = tmpFld.ApiFId;
                            f.ApiFId_0 = tmpFld.ApiFId_0;
                            f.FldName = tmpFld.FldName;
                            f.FldName_0 = tmpFld.FldName_0;
                            //字典信息
                            f.DefaultVal = tmpFld.DefaultVal;
                            f.IsShow = tmpFld.IsShow;
                            f.SuccCode = tmpFld.SuccCode;

                            f.BaseType = tmpFld.BaseType;
                            f.DataType = tmpFld.DataType;
                            f.InnerType = tmpFld.InnerType;
                            f.InnerType_0 = tmpFld.InnerType_0;

                            f.L = tmpFld.L;
                            f.IgnoreQuotation = tmpFld.IgnoreQuotation;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// 重新给路径赋值，生成新的表结构
    /// </summary>
    /// <param name="jsonPath">路径集合</param>
    /// <param name="isRequest">判断是                  请求参数还是返回结果</param>
    /// <returns></returns>
    public bool RefreshJson(List<string> jsonPath, bool isRequest)
    {
        // The error message is picked before any work, so a failure reports whether the body or
        // the response definition was at fault. A non-empty path list rebuilds both the sample
        // JSON text and the tabs, keeping metadata from the current tabs. Unlike
        // JsonValueTraverse, this does not generate names for unnamed tabs or fields.
        string msg = "";
        try
        {
            if (jsonPath.Count > 0)
            {
                msg = isRequest ? ResourceExternal.LoadResString("85831", "body参数设置不正确。") : ResourceExternal.LoadResString("85832", "返回参数设置不正确。");
                if (isRequest)
                {
                    // CreateJsonByPath turns the edited path list back into sample JSON, so the
                    // stored text and the tabs come from the same list.
                    RequestData = ESJsonHelper.CreateJsonByPath(jsonPath);
                    ESWebApiTabs retTabs = new ESWebApiTabs();
                    MakeTables(jsonPath, ref retTabs, this.RequestTabs);
                    foreach (ESWebApiTab t in retTabs)
                    {
                        t.IsRequest = true;
                    }

                    RequestTabs = retTabs;
                }
                else
                {
                    ResponseData = ESJsonHelper.CreateJsonByPath(jsonPath);
                    ESWebApiTabs retTabs = new ESWebApiTabs();
                    MakeTables(jsonPath, ref retTabs, this.ResponseTabs);
                    foreach (ESWebApiTab t in retTabs)
                    {
                        t.IsRequest = false;
                    }
                    ResponseTabs = retTabs;
                }
            }
            else
            {
                // An empty path list clears both the sample text and the tabs on that side.
                if (isRequest)
                {
                    RequestData = "";
                    RequestTabs = new ESWebApiTabs();
                }
                else
                {
                    ResponseData = "";
                    ResponseTabs = new ESWebApiTabs();
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            base.SetErr(msg + " " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }
    #endregion

    #region URL调用结果接收解析------------
    /// <summary>
    /// 调用web或rest的实际步骤
    /// </summary>
    /// <param name="queryParam"></param>
    /// <param name="body"></param>
    /// <param name="headers"></param>
    /// <param name="resp"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public bool Call(string queryParam, string body, Dictionary<string, string> headers, ref string resp, ref string msg)
    {
        // Builds a readable dump of the request in ss: the query string split on "&", the body,
        // then each header as key=value. headers is read before the try block, so it must not be
        // null. The finally block folds this dump, the API name, the method and the URL into msg,
        // so msg is filled whether the call succeeds or fails.
        string respstr = "";
        string ss = "\r\n";
        ss += "    QueryParam:\r\n";
        if (!string.IsNullOrEmpty(queryParam))
            foreach (string str in queryParam.Split('&'))
                ss += "      " + str + "\r\n";
        ss += "    Body:\r\n";
        if (!string.IsNullOrEmpty(body))
            ss += "      " + body + "\r\n";
        ss += "    Header:\r\n";
        foreach (var ky in headers.Keys)
            ss += "      " + ky + "=" + headers[ky] + "\r\n";
        try
        {
            // This is the message template that ResourceExternal.ErrMsg fills in the finally
            // block.
            msg = ResourceExternal.LoadResString("85820", "调用Api @ \r\n  请求数据： @ ");
            // With no URL, the error raised here ends in the catch: resp receives the message and
            // the method returns false.
            if (string.IsNullOrEmpty(ApiUrl))
                base.ThrowError(ResourceExternal.LoadResString("85821", "请求地址不存在"));
            // The raw response is handed to resp before any checking, so the caller sees it even
            // when the return-code check fails.
            respstr = ESHttpHelper.Call(ApiUrl, queryParam, body, headers, Method, true);
            resp = respstr;
            //解组返回的JSON字段路径与JSON值---------------------------------------
            if (!string.IsNullOrEmpty(ResponseData))
            {
                // The return code is checked only when a response sample is defined. A non-empty
                // result is the failing response text; it goes to base.ThrowError, and any
                // exception lands in the catch, which puts its message into resp and returns
                // false.
                string err = _ParseResult(respstr);
                if (!string.IsNullOrEmpty(err))
                    base.ThrowError(err);
            }
            return true;
        }
        catch (Exception ex)
        {
            resp = ex.Message;
            return false;
        }
        finally
        {
            msg = ResourceExternal.ErrMsg(msg, Name + "(" + Method + " " + ApiUrl + ")", ss);
        }
    }

    /// <summary>
    /// Returns "" when the call counts as successful, and otherwise either a message that no
    /// return-code field exists or the whole response text. The response is parsed as JSON first,
    /// so a response that is not JSON throws out to Call's catch. The field's value, read at its
    /// FldPath, is lowercased before comparison.
    /// </summary>
    private string _ParseResult(string response)
    {
        string err = "";
        //从返回字段集合中找到操作结果字段
        ESWebApiFld fld = ResponseTabs.GetReturnCodeFld();
        if (fld == null)
        {
            err = ResourceExternal.LoadResString("85822", "解析返回结果时，未找到返回码对应的字段。");
            return err;
        }

        //从请求结果中解析出结果字段
        JToken jObject = JToken.Parse(response);
        string tmpstr = ESJsonHelper.JsonSelectToken_1_String(response, fld.FldPath);
        tmpstr = tmpstr.ToLower();

        // SuccCode holds an XML element whose attribute op1 (default "=") is the operator and
        // whose attribute v (default "") is the expected value. An empty or malformed SuccCode
        // throws from LoadXml.
        XmlDocument xmlSuccCode = new XmlDocument();
        xmlSuccCode.LoadXml(fld.SuccCode);
        XmlElement succRoot = xmlSuccCode.DocumentElement;
        string checkOp = Pubfunc.getNodeAttr(succRoot, "op1", "=");
        string checkVal = Pubfunc.getNodeAttr(succRoot, "v", "");
        // One pair of surrounding double quotes is stripped, so v="\"OK\"" compares as ok. Both
        // sides are lowercased, so the match ignores case.
        if (checkVal.StartsWith("\"") && checkVal.EndsWith("\""))
            checkVal = checkVal.Substring(1, checkVal.Length - 2);
        checkVal = checkVal.ToLower();

        //比较 相等 颠倒时表示不存在，
        bool numcp = Pubfunc.IsNumeric(checkVal) && Pubfunc.IsNumeric(tmpstr);
        // operRlt marks failure: each case sets it when the success condition does not hold. With
        // op1 "=" and v "0", a returned "0" gives false and succeeds, while "1" gives true and
        // fails. With ">" and v "0", a returned "5" succeeds because 5 <= 0 is false. An operator
        // not listed leaves operRlt false, so the call counts as successful.
        bool operRlt = false;
        switch (checkOp)
        {
            case "is not null":
                if (string.IsNullOrEmpty(tmpstr)) operRlt = true;
                break;
            case "is null":
                if (!string.IsNullOrEmpty(tmpstr)) operRlt = true;
                break;
            case "=":
                if (tmpstr != checkVal) operRlt = true;
                break;
            case "<>":
                if (tmpstr == checkVal) operRlt = true;
                break;
            // Ordering operators need both sides to be numeric; otherwise the check fails. Numeric
            // values are compared as double.
            case ">":
                if (!numcp) operRlt = true;
                else
                {
                    if (double.Parse(tmpstr) <= double.Parse(checkVal)) operRlt = true;
                }
                break;
            case "<":
                if (!numcp) operRlt = true;
                else
                {
                    if (double.Parse(tmpstr) >= double.Parse(checkVal)) operRlt = true;
                }
                break;
            case ">=":
                if (!numcp) operRlt = true;
                else
                {
                    if (double.Parse(tmpstr) < double.Parse(checkVal)) operRlt = true;
                }
                break;
            case "<=":
                if (!numcp) operRlt = true;
                else
                {
                    if (double.Parse(tmpstr) > double.Parse(checkVal)) operRlt = true;
                }
                break;
        }
        // On failure the whole response body becomes the error text that Call passes on.
        if (operRlt)
        {
            err = response;
        }
        return err;
    }
    #endregion

    #region 生成URL请求参数
    /// <summary>
    /// 生成请求主体部分（queryParam,body,header）
    /// </summary>
    /// <param name="ds"></param>
    /// <param name="queryParam"></param>
    /// <param name="body"></param>
    /// <param name="headers"></param>
    /// <returns></returns>
    public bool GreateRequestData(DataSet ds, ref string queryParam, ref string body, ref Dictionary<string, string> headers)
    {
        // Fills queryParam, body and headers from ds in this order: headers, query parameters,
        // path parameters in ApiUrl, then the body. The content type for the body comes from the
        // headers built here. Any exception is recorded through SetErr(ex) and gives false, and
        // outputs already assigned stay as they are. ApiUrl is rewritten in place, so it
        // afterwards holds the substituted values.
        try
        {
            queryParam = "";
            body = "";
            //HTTP头
            headers = new Dictionary<string, string>();
            // Header values come from row 0 of the table named after the header tab, in the column
            // named by the field id as text, so ApiFId 17 reads column "17". A null result becomes
            // 0 for numbers and "" for strings, text and dates. A DBNull cell is returned as
            // DBNull, which prints as "". A null of any other base type makes vo.ToString() throw
            // into the catch.
            if (this.RequestHeaders != null)
            {
                foreach (ESWebApiFld fld in this.RequestHeaders.Flds)
                {
                    string tName = this.RequestHeaders.TabName;
                    object vo = GetVFromDS(ds, tName, fld.ApiFId.ToString(), 0);
                    switch (fld.BaseType)
                    {
                        case CESEnum_BaseType.esBaseTypeNum:
                            if (vo == null)
                                vo = 0;
                            break;
                        case CESEnum_BaseType.esBaseTypeString:
                        case CESEnum_BaseType.esBaseTypeNText:
                        case CESEnum_BaseType.esBaseTypeDate:
                            if (vo == null)
                                vo = "";
                            break;
                    }
                    // Headers are keyed by the field's path. Two fields with the same path make
                    // Dictionary.Add throw, which ends in the catch.
                    headers.Add(fld.FldPath, vo.ToString());
                }
            }
            //单个参数423423&a=sagsag&tag=dd
            if (this.RequestQueryParams != null)
            {
                foreach (ESWebApiFld fld in this.RequestQueryParams.Flds)
                {
                    string tName = this.RequestQueryParams.TabName;
                    object vo = GetVFromDS(ds, tName, fld.ApiFId.ToString(), 0);
                    switch (fld.BaseType)
                    {

                        case CESEnum_BaseType.esBaseTypeNum:
                            if (vo == null)
                                vo = 0;
                            break;
                        case CESEnum_BaseType.esBaseTypeString:
                        case CESEnum_BaseType.esBaseTypeNText:
                        case CESEnum_BaseType.esBaseTypeDate:
                            if (vo == null)
                                vo = "";
                            break;
                    }
                    // Each parameter is appended as path=value with the value URL-escaped and "&"
                    // as separator. For example, fields a=1 and b="x y" give "a=1&b=x%20y".
                    Pubfunc.f_appItemToList(string.Format("{0}={1}", fld.FldPath, Uri.EscapeDataString(vo.ToString())), ref queryParam, "&", false);
                }
            }
            if (this.PathParams != null)
            {
                foreach (ESWebApiFld fld in this.PathParams.Flds)
                {
                    string tName = this.PathParams.TabName;
                    object vo = GetVFromDS(ds, tName, fld.ApiFId.ToString(), 0);
                    if (vo == null)
                        vo = "";
                    // Every occurrence of the field's name in ApiUrl is replaced by the raw,
                    // unescaped value. With FldName "userId" and value 42, each "userId" in the
                    // URL becomes "42".
                    this.ApiUrl = this.ApiUrl.Replace(fld.FldName, vo.ToString());
                }
            }

            // Without a body sample the body stays "", and only headers, query string and path
            // substitution are produced.
            if (string.IsNullOrEmpty(RequestData))
            {
                return true;
            }
            //body如果是key-value形式的转换
            bool isXWWWForm = false;
            // Only the first header named contenttype or content-type is checked, in any case. If
            // its value contains x-www-form-urlencoded, the body is sent as form data.
            if (headers != null && headers.Count > 0)
            {
                foreach (string key in headers.Keys)
                {
                    if (key.ToLower() == "contenttype" || key.ToLower() == "content-type")
                    {
                        if (headers[key].ToLower().Contains("x-www-form-urlencoded"))
                            isXWWWForm = true;
                        break;
                    }
                }
            }
            if (isXWWWForm)
            {
                // In form mode only the fields of the simple tab are sent, from row 0, with
                // columns found through GetFldJsonName. Array tabs are ignored. Pairs are
                // URL-escaped and joined with "&", as in the query string.
                if (this.RequestTabs.SimpleTab != null)
                {
                    ESWebApiTab t = this.RequestTabs.SimpleTab;
                    foreach (ESWebApiFld fld in t.Flds)
                    {
                        string tName = t.TabName;
                        string fName = t.GetFldJsonName(fld.ApiFId);
                        object vo = GetVFromDS(ds, tName, fName, 0);
                        switch (fld.BaseType)
                        {
                            case CESEnum_BaseType.esBaseTypeNum:
                                if (vo == null)
                                    vo = 0;
                                break;
                            case CESEnum_BaseType.esBaseTypeString:
                            case CESEnum_BaseType.esBaseTypeNText:
                                if (vo == null)
                                    vo = "";
                                break;
                            case CESEnum_BaseType.esBaseTypeDate:
                                if (vo == null)
                                    vo = "";
                                break;
                        }
                        Pubfunc.f_appItemToList(string.Format("{0}={1}", fld.FldPath, Uri.EscapeDataString(vo.ToString())), ref body, "&", false);
                    }
                }
            }
            else
            {
                // The sample is parsed twice. jsonObj stays unchanged as a reference for restoring
                // removed parts, while bodyJSON is emptied and refilled.
                JToken jsonObj = JToken.Parse(this.RequestData);//返回的是jobject
                JToken bodyJSON = JToken.Parse(this.RequestData);//返回的是jobject
                foreach (ESWebApiTab tab in this.RequestTabs)
                {
                    // The simple tab is written after all array tabs, further down.
                    if (tab.TabType == CESEnum_WebApiTabType.Simple)
                        continue;
                    // A tab's array can be missing from bodyJSON after an earlier tab has emptied
                    // an enclosing array. The property that holds it is then copied from the
                    // unchanged sample and added after the last member of the first child of the
                    // enclosing container. It is then selected again in error-raising mode, so a
                    // failed restore throws.
                    var tmptok = bodyJSON.SelectToken(tab.TabPath);//返回的是object
                    if (tmptok == null)//没有则创建---------------------------------
                    {
                        if (bodyJSON.Type == JTokenType.Array)
                        {
                            bodyJSON.First.Last.AddAfterSelf(jsonObj.SelectToken(tab.TabPath).Parent);
                        }
                        else
                        {
                            bodyJSON.SelectToken(jsonObj.SelectToken(tab.TabPath).Parent.Parent.Parent.Path, true).First.Last.AddAfterSelf(jsonObj.SelectToken(tab.TabPath).Parent);
                        }
                        tmptok = bodyJSON.SelectToken(tab.TabPath, true);
                    }
                    // If a member of the array's first element has no field with a matching path,
                    // for example a nested object or array, each element is built from a clone of
                    // the whole body. When every member is a plain field, the DataTable is
                    // serialized directly instead.
                    bool isObjectStruct = false;//数组是以对象存储的
                    if (tab.TabType == CESEnum_WebApiTabType.ObjectArr)
                    {
                        for (JToken j = tmptok.First.First; j != null; j = j.Next)
                        {
                            isObjectStruct = tab.Flds.GetFldByPath(j.Path) == null;
                            if (isObjectStruct)
                                break;
                        }
                    }
                    //直接取逻辑的第一个，以此为基础------------------------------
                    var firstjson = bodyJSON.DeepClone();
                    //清除原有的数据后再做添加操作
                    while (tmptok.First != null)
                        tmptok.First.Remove();
                    // The clone above is taken before the array is emptied, so the sample element
                    // survives as the pattern for new rows. The table named after the tab must be
                    // in ds; with zero rows the array is left empty.
                    if (ds.Tables[tab.TabName].Rows.Count > 0)//有数据时处理
                    {

                        if (tab.TabType == CESEnum_WebApiTabType.ObjectArr)
                        {
                            if (isObjectStruct)
                            {
                                // Each row gets a fresh copy of the sample body. The row's values
                                // are written into it at the fields' paths, which point into
                                // element [0]. That element is then moved into the real array, in
                                // row order.
                                for (int drow = 0; drow < ds.Tables[tab.TabName].Rows.Count; drow++)
                                {
                                    var newJson = firstjson.DeepClone();//返回的是object
                                    foreach (ESWebApiFld fld in tab.Flds)
                                    {
                                        string tName = tab.TabName;
                                        string fName = tab.GetFldJsonName(fld.ApiFId);
                                        //ds必须有两条记录，否则字段存在找不到
                                        object vo = GetVFromDS(ds, tName, fName, drow);
                                        switch (fld.BaseType)
                                        {
                                            case CESEnum_BaseType.esBaseTypeNum:
                                                // Numbers are parsed by InnerType: "int" as int,
                                                // "bigint" as long, anything else as decimal, with
                                                // null read as "0". A value that does not fit, such
                                                // as "12.5" for an int field or a DBNull cell, which
                                                // reads as "", makes the parse throw into the catch.
                                                if (fld.InnerType == "int")
                                                    ESJsonHelper.SetV_1_int(newJson, fld.FldPath, int.Parse(vo == null ? "0" : vo.ToString()), true);
                                                else if (fld.InnerType == "bigint")
                                                    ESJsonHelper.SetV_1_long(newJson, fld.FldPath, long.Parse(vo == null ? "0" : vo.ToString()), true);
                                                else
                                                    ESJsonHelper.SetV_1_decimal(newJson, fld.FldPath, decimal.Parse(vo == null ? "0" : vo.ToString()), true);
                                                break;
                                            case CESEnum_BaseType.esBaseTypeString:
                                            case CESEnum_BaseType.esBaseTypeNText:
                                                // With IgnoreQuotation set, the raw value goes
                                                // through SetV_1_bool instead of being written as a
                                                // JSON string.
                                                if (fld.IgnoreQuotation)
                                                    ESJsonHelper.SetV_1_bool(newJson, fld.FldPath, vo, true);
                                                else
                                                    ESJsonHelper.SetV_1_string(newJson, fld.FldPath, vo == null ? "" : vo.ToString(), true);
                                                break;
                                            case CESEnum_BaseType.esBaseTypeDate:
                                                //日期转字符串才符合实际使用
                                                ESJsonHelper.SetV_1_string(newJson, fld.FldPath, vo == null ? "" : vo.ToString(), true);
                                                break;
                                        }
                                    }
                                    //添加至表中
                                    if (tmptok.First == null)
                                    {
                                        ((JArray)tmptok).AddFirst(newJson.SelectToken(tmptok.Path, true).First);
                                    }
                                    else
                                    {
                                        ((JArray)tmptok).Last.AddAfterSelf(newJson.SelectToken(tmptok.Path, true).First);
                                    }
                                }
                            }
                            else
                            {
                                // Before serializing, each matching DataTable column is renamed
                                // from its field name to the JSON member name taken from the
                                // field's path, so the serialized keys match the sample. This
                                // renames columns in the caller's DataSet.
                                foreach (ESWebApiFld fld in tab.Flds)
                                {
                                    for (int drow = 0; drow < ds.Tables[tab.TabName].Columns.Count; drow++)
                                    {
                                        //表中的字段名与JSON中的相关
                                        if (ds.Tables[tab.TabName].Columns[drow].ColumnName == tab.GetFldJsonName(fld.ApiFId))
                                        {
                                            ds.Tables[tab.TabName].Columns[drow].ColumnName = tab.GetFldJsonNameByPath(fld.FldPath);
                                            break;
                                        }
                                    }
                                }
                                // Json.NET writes a DataTable as an array of row objects. The
                                // first row is put at the head of the array, and each following
                                // row is added after the current last element.
                                string strJson = JsonConvert.SerializeObject(ds.Tables[tab.TabName]);
                                JToken tJson = JToken.Parse(strJson);
                                //循环每一条结果增加（如有非对象结果与其它需求的在此处增加处理）
                                var t = tJson.First;
                                ((JArray)tmptok).AddFirst(t);
                                for (; t.Next != null; t = t.Next)
                                {
                                    ((JArray)tmptok).Last.AddAfterSelf(t.Next);
                                }
                            }
                        }
                        else if (tab.TabType == CESEnum_WebApiTabType.NonObjectArr)
                        {
                            // Arrays of plain values use only the first column. Each row's value
                            // becomes a JValue of that column's type, in row order, so rows 3 and
                            // 5 give [3,5].
                            System.Type dataType = ds.Tables[tab.TabName].Columns[0].DataType;
                            JValue jv;
                            //只有一个字段的情况
                            for (int drow = 0; drow < ds.Tables[tab.TabName].Rows.Count; drow++)
                            {
                                object vo = ds.Tables[tab.TabName].Rows[drow][0];
                                jv = ESJsonHelper.NewJValue(dataType, vo);
                                if (drow == 0)
                                    ((JArray)tmptok).AddFirst(jv);
                                else
                                    ((JArray)tmptok).Last.AddAfterSelf(jv);
                            }
                        }
                    }
                }
                #region simpletab---------------------------------------------------------------
                //固定的不属于任何表的
                if (this.RequestTabs.SimpleTab != null)
                {
                    // Values outside any array come from row 0 and are written straight into
                    // bodyJSON at their paths, with the same type rules as object array rows.
                    ESWebApiTab t = this.RequestTabs.SimpleTab;
                    foreach (ESWebApiFld fld in t.Flds)
                    {
                        string tName = t.TabName;
                        string fName = t.GetFldJsonName(fld.ApiFId);
                        object vo = GetVFromDS(ds, tName, fName, 0);
                        switch (fld.BaseType)
                        {
                            case CESEnum_BaseType.esBaseTypeNum:
                                if (fld.InnerType == "int")
                                    ESJsonHelper.SetV_1_int(bodyJSON, fld.FldPath, int.Parse(vo == null ? "0" : vo.ToString()), true);
                                else if (fld.InnerType == "bigint")
                                    ESJsonHelper.SetV_1_long(bodyJSON, fld.FldPath, long.Parse(vo == null ? "0" : vo.ToString()), true);
                                else
                                    ESJsonHelper.SetV_1_decimal(bodyJSON, fld.FldPath, decimal.Parse(vo == null ? "0" : vo.ToString()), true);
                                break;
                            case CESEnum_BaseType.esBaseTypeString:
                            case CESEnum_BaseType.esBaseTypeNText:
                                if (fld.IgnoreQuotation)
                                    ESJsonHelper.SetV_1_bool(bodyJSON, fld.FldPath, vo, true);
                                else
                                    ESJsonHelper.SetV_1_string(bodyJSON, fld.FldPath, vo == null ? "" : vo.ToString(), true);
                                break;
                            case CESEnum_BaseType.esBaseTypeDate:
                                //JSON中要求字符串就原样，不加更改
                                ESJsonHelper.SetV_1_string(bodyJSON, fld.FldPath, vo == null ? "" : vo.ToString(), true);
                                break;
                        }
                    }
                }
                #endregion
                // The filled body is serialized with Json.NET's default settings, which means no
                // indentation.
                body = JsonConvert.SerializeObject(bodyJSON);
            }
            return true;
        }
        catch (Exception ex)
        {
            base.SetErr(ex);
            return false;
        }
    }
    /// <summary>
    /// Returns null when the DataSet, the table or the column is missing, or when the table has no
    /// rows. A null cell is returned as DBNull.Value, not null. row is not checked against
    /// Rows.Count, so an index past the last row throws.
    /// </summary>
    private object GetVFromDS(DataSet ds, string tName, string fName, int row)
    {
        if (ds == null || ds.Tables == null || ds.Tables.Count == 0)
            return null;
        if (ds.Tables.Contains(tName) == false)
            return null;
        if (ds.Tables[tName].Rows == null)
            return null;
        if (ds.Tables[tName].Rows.Count == 0)
            return null;
        if (ds.Tables[tName].Columns == null)
            return null;
        if (ds.Tables[tName].Columns.Count == 0)
            return null;
        if (ds.Tables[tName].Columns.Contains(fName) == false)
            return null;
        object vo = ds.Tables[tName].Rows[row][fName];
        return vo;
    }
    #endregion

    /// <summary>
    /// 保存xml时使用，将json信息存到xml中
    /// </summary>
    /// <param name="xml"></param>
    /// <returns></returns>
    internal XmlElement ToXml_(XmlDocument xml)
    {
        // Writes the API's main settings as attributes, with booleans as "1" or "0", then appends
        // a "ReqTabs" child and a "ResTabs" child, each only when there is something to write.
        XmlElement node = xml.CreateElement("webApi");
        node.SetAttribute("Name", this.Name);
        node.SetAttribute("OtherCanDesign", this.OtherCanDesign ? "1" : "0");
        node.SetAttribute("RequestData", this.RequestData);
        node.SetAttribute("ResponseData", this.ResponseData);
        node.SetAttribute("ApiUrl", this.ApiUrl);
        node.SetAttribute("IsDataSource", this.IsDataSource ? "1" : "0");
        node.SetAttribute("ClassFullName", ClassFullName);
        node.SetAttribute("Method", this.Method);
        XmlElement sonNode = ToXml_(xml, true);
        if (sonNode != null) node.AppendChild(sonNode);
        sonNode = ToXml_(xml, false);
        if (sonNode != null) node.AppendChild(sonNode);
        return node;
    }
    /// <summary>
    /// Writes one "tab" element per tab, with a "fld" child per field; tab and base types are
    /// stored as their integer values.
    /// </summary>
    private XmlElement ToXml_(XmlDocument xml, bool isRequest)
    {
        ESWebApiTabs tabs = isRequest ? RequestTabs : ResponseTabs;

        // This returns null only when this side has no tabs and all three stand-alone request tabs
        // are null. If the response has no tabs but RequestHeaders exists, an empty "ResTabs"
        // element is still written.
        if (tabs.Count == 0 & RequestHeaders == null & RequestQueryParams == null && PathParams == null)
            return null;

        string nm = isRequest ? "ReqTabs" : "ResTabs";
        XmlElement node = xml.CreateElement(nm);
        foreach (ESWebApiTab t in tabs)
        {
            XmlElement tNode = xml.CreateElement("tab");
            tNode.SetAttribute("TabName", t.TabName);
            tNode.SetAttribute("TabPath", t.TabPath);
            tNode.SetAttribute("TabType", ((int)t.TabType).ToString());
            tNode.SetAttribute("IsRequest", t.IsRequest ? "1" : "0");
            node.AppendChild(tNode);

            foreach (ESWebApiFld c in t.Flds)
            {
                XmlElement cNode = xml.CreateElement("fld");
                cNode.SetAttribute("FldName", c.FldName);
                cNode.SetAttribute("FldPath", c.FldPath);
                cNode.SetAttribute("DefaultVal", c.DefaultVal);
                cNode.SetAttribute("IsShow", c.IsShow ? "1" : "0");
                cNode.SetAttribute("SuccCode", c.SuccCode);

                cNode.SetAttribute("DataType", c.DataType);
                cNode.SetAttribute("BaseType", ((int)c.BaseType).ToString());
                cNode.SetAttribute("InnerType", c.InnerType);
                cNode.SetAttribute("L", c.L.ToString());
                cNode.SetAttribute("D", c.D.ToString());

                cNode.SetAttribute("IgnoreQuotation", c.IgnoreQuotation ? "1" : "0");

                tNode.AppendChild(cNode);
            }
        }

        // The header, query and path tabs go only into "ReqTabs", after the body tabs, in the same
        // tab and fld layout.
        if (RequestHeaders != null & isRequest == true)
        {
            XmlElement tNode = xml.CreateElement("tab");
            tNode.SetAttribute("TabName", RequestHeaders.TabName);
            tNode.SetAttribute("TabPath", RequestHeaders.TabPath);
            tNode.SetAttribute("TabType", ((int)RequestHeaders.TabType).ToString());
            tNode.SetAttribute("IsRequest", RequestHeaders.IsRequest ? "1" : "0");
            node.AppendChild(tNode);

            foreach (ESWebApiFld c in RequestHeaders.Flds)
            {
                XmlElement cNode = xml.CreateElement("fld");
                cNode.SetAttribute("FldName", c.FldName);
                cNode.SetAttribute("FldPath", c.FldPath);
                cNode.SetAttribute("DefaultVal", c.DefaultVal);
                cNode.SetAttribute("IsShow", c.IsShow ? "1" : "0");
                cNode.SetAttribute("SuccCode", c.SuccCode);

                cNode.SetAttribute("DataType", c.DataType);
                cNode.SetAttribute("BaseType", ((int)c.BaseType).ToString());
                cNode.SetAttribute("InnerType", c.InnerType);
                cNode.SetAttribute("L", c.L.ToString());
                cNode.SetAttribute("D", c.D.ToString());

                cNode.SetAttribute("IgnoreQuotation", c.IgnoreQuotation ? "1" : "0");

                tNode.AppendChild(cNode);
            }
        }
        if (RequestQueryParams != null & isRequest == true)
        {
            XmlElement tNode = xml.CreateElement("tab");
            tNode.SetAttribute("TabName", RequestQueryParams.TabName);
            tNode.SetAttribute("TabPath", RequestQueryParams.TabPath);
            tNode.SetAttribute("TabType", ((int)RequestQueryParams.TabType).ToString());
            tNode.SetAttribute("IsRequest", RequestQueryParams.IsRequest ? "1" : "0");
            node.AppendChild(tNode);

            foreach (ESWebApiFld c in RequestQueryParams.Flds)
            {
                XmlElement cNode = xml.CreateElement("fld");
                cNode.SetAttribute("FldName", c.FldName);
                cNode.SetAttribute("FldPath", c.FldPath);
                cNode.SetAttribute("DefaultVal", c.DefaultVal);
                cNode.SetAttribute("IsShow", c.IsShow ? "1" : "0");
                cNode.SetAttribute("SuccCode", c.SuccCode);

                cNode.SetAttribute("DataType", c.DataType);
                cNode.SetAttribute("BaseType", ((int)c.BaseType).ToString());
                cNode.SetAttribute("InnerType", c.InnerType);
                cNode.SetAttribute("L", c.L.ToString());
                cNode.SetAttribute("D", c.D.ToString());

                cNode.SetAttribute("IgnoreQuotation", c.IgnoreQuotation ? "1" : "0");

                tNode.AppendChild(cNode);
            }
        }
        if (PathParams != null & isRequest == true)
        {
            XmlElement tNode = xml.CreateElement("tab");
            tNode.SetAttribute("TabName", PathParams.TabName);
            tNode.SetAttribute("TabPath", PathParams.TabPath);
            tNode.SetAttribute("TabType", ((int)PathParams.TabType).ToString());
            tNode.SetAttribute("IsRequest", PathParams.IsRequest ? "1" : "0");
            node.AppendChild(tNode);

            foreach (ESWebApiFld c in PathParams.Flds)
            {
                XmlElement cNode = xml.CreateElement("fld");
                cNode.SetAttribute("FldName", c.FldName);
                cNode.SetAttribute("FldPath", c.FldPath);
                cNode.SetAttribute("DefaultVal", c.DefaultVal);
                cNode.SetAttribute("IsShow", c.IsShow ? "1" : "0");
                cNode.SetAttribute("SuccCode", c.SuccCode);

                cNode.SetAttribute("DataType", c.DataType);
                cNode.SetAttribute("BaseType", ((int)c.BaseType).ToString());
                cNode.SetAttribute("InnerType", c.InnerType);
                cNode.SetAttribute("L", c.L.ToString());
                cNode.SetAttribute("D", c.D.ToString());

                cNode.SetAttribute("IgnoreQuotation", c.IgnoreQuotation ? "1" : "0");
                tNode.AppendChild(cNode);
            }
        }

        return node;
    }
    /// <summary>
    /// 根据表结构生成拼成的查询列表
    /// </summary>
    /// <param name="tabs"></param>
    /// <returns></returns>
    public string GetParentRela(ESWebApiTabs tabs)
    {
        // For each array tab whose parent tab is found by path, adds one join from the parent's
        // sysRn column to the child's sysPRN column with op "*=". For parent "Order_resp_t1",
        // child "Order_resp_t2" and the columns mapped to rn and prn, this gives
        // left="Order_resp_t1.rn" and right="Order_resp_t2.prn". Simple tabs never take part.
        string sqlRela = "";
        string tmpstr = @"<join left=""{0}.{1}"" op=""*="" right=""{2}.{3}"" leftT=""0"" rightT=""0"" />";
        ESWebApiTab son = null;
        foreach (ESWebApiTab t in tabs)
        {
            if (t.TabType == CESEnum_WebApiTabType.NonObjectArr ||
                t.TabType == CESEnum_WebApiTabType.ObjectArr)
            {
                son = tabs.ParentApiTId(t.TabPath);
                if (son != null)
                {
                    sqlRela += string.Format(tmpstr, son.TabName, WepApiSysFld[CESEnum_SysFld_WebApi.sysRn],
                        t.TabName, WepApiSysFld[CESEnum_SysFld_WebApi.sysPRN]);
                }
            }
        }
        // The joins are wrapped in a "joins" element only when at least one was built; otherwise
        // the result is "".
        if (sqlRela.Length > 0)
            sqlRela = string.Format("<joins>{0}</joins>", sqlRela);
        return sqlRela;
    }
}
