/*
 * Works out what a clicked link field on a form should open, and serves several smaller form
 * endpoints. GetFldLink loads the form's table set and finds the field's link settings. It then
 * reads the current record's values for the fields the link refers to and packs them as LinkPara
 * entries. From these it builds a URL, a network-disk listing path or an open-case descriptor with
 * permission flags. GetFldLinkParam, GetFldLinkOptionRt and GetFldLinkUrl do the same work for
 * query rows held in a name-to-value dictionary. The other actions cover Word template copies and
 * uploads, batch field updates, query-to-banner lookup, AI settings, custom record order and
 * cached global filters, with cache keys made of "t" plus the current ticks.
 */
using CLDBCommon;
using EsWeb.Models;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace EsWeb.Controllers
{
    public partial class FormController : BaseApiController
    {
        /// <summary>
        /// Holds data tables keyed by an integer id, the id of the main table and, per id, the
        /// field relations to it; the constructor creates both dictionaries empty, so callers can
        /// add to them without null checks.
        /// </summary>
        public class InitDataModel
        {
            public InitDataModel()
            {
                Tables = new Dictionary<int, DataTable>();
                Rels = new Dictionary<int, List<InitDataRelModel>>();
            }
            public Dictionary<int, DataTable> Tables { get; set; }
            public int MainTblId { get; set; }
            public Dictionary<int, List<InitDataRelModel>> Rels { get; set; }

        }
        /// <summary>
        /// One field mapping between a sub-side field and a main-side field, with both kept as
        /// strings.
        /// </summary>
        public class InitDataRelModel
        {
            public string SubFld { get; set; }
            public string MainFld { get; set; }
        }
        /// <summary>
        /// A named list of field mappings.
        /// </summary>
        public class InitDataRelsModel
        {
            public string Name { get; set; }
            public List<InitDataRelModel> Rels { get; set; }
        }
        /**
         * 获取外部链接相关的参数
         * rtId 所在链接字段的表单Id
         * rcId 所在链接字段的表单记录Id
         * fid  所在链接的字段Id
         * rn   所在链接的明细行号，若其为0，表示不是明细行链接
         * cn   所在链接的明细列号，若其为0，表示不是明细行链接
         * wiId 所在单据的工作流实例Id
         * 
         */
        public ApiResult GetFldLink(string rtId, string rcId, int fid, int rn = 0, int cn = 0, string wiId = "")
        {
            //初始化封装类
            ESRtTables ESrtTables = GetTmpTables(rtId);

            // This connection reads the record data, then resolves the linked case and checks
            // access rights on the linked form.
            cESM conn = new cESM();
            conn.Connect(st, "", Util.localDbKey(st));
            //基于链接属性的所有字段的值
            Dictionary<int, string> linkKeysValue = new Dictionary<int, string>();

            // Keeps this default value when fid is found in none of the tables; links also stays
            // null in that case.
            Enum_LinkType lType = 0;                     //是否有链接
            ESRtFldLinks links = null;

            //条件规则中在规则中的字段
            string opCondSpecLinkRt = "";

            //找到此字段对应的链接集合
            int iRtId = 0;

            // Searches each table's regular fields first and then its attachment fields, stopping
            // at the first table that holds fid; iRtId keeps that table's id so the record data is
            // read for it.
            foreach (ESRtTable rt in ESrtTables)
            {
                ESRtField fieldInfo = rt.Fields.ItemById(fid);
                if (fieldInfo != null)
                {
                    lType = fieldInfo.LinkType;
                    links = fieldInfo.FldLinks;
                    opCondSpecLinkRt = fieldInfo.OpCondSpecLinkRt;
                    iRtId = rt.Id;
                    break;
                }

                ESAttchField fi = rt.AttchFields.FirstOrDefault(it => it.Id == fid);
                if (fi != null)
                {
                    lType = fi.LinkType;
                    links = fi.FldLinks;
                    opCondSpecLinkRt = fi.OpCondSpecLinkRt;
                    iRtId = rt.Id;
                    break;
                }
            }

            //若没有链接则返回
            if (lType == Enum_LinkType.NoLinkField)
                return Api();//---return good---

            //构造每个字段的值
            //基于链接属性的所有字段的值
            string rcData = "";
            // Fills rcData, which later becomes the data handed to the rule agent and the kk value
            // in each per-table query; rn and wiId pass the detail row and workflow instance
            // through.
            conn.RepCaseData2local(rtId, rcId, ref rcData,
                iRtId, rn, wiId);
            // The first link is the default; a condition-controlled link replaces it below.
            ESRtFldLink oLink = links[0];

            //如果是条件控制的链接，则依据当前行数据，获取该链接属性中的某一个
            //如：op_cond_spec_linkrt
            if (lType == Enum_LinkType.OpCondSpecLinkRt)
            {
                //对opCondSpecLinkRt中的[域]，依据数据行替换相应的域值
                //比如：return case when {F150006}==0 then 1 else 2 end
                //其中的150006是个标准域，需要从标准引擎中取值
                //若其值为0，则前面的数字部分就是链接的链接属性值
                //若其值不为0，则后面的数字部分就是链接的链接属性值

                string calToGetLinkFldName = opCondSpecLinkRt;

                // The rule agent is initialised with this form, user, record and rcData, then
                // evaluates opCondSpecLinkRt; the first column of the first result row names the
                // entry of links to use.
                cRuleAgent ruleAgent = new cRuleAgent();
                ruleAgent.Connect(this.st, "", this.st.webLocalDBKey);
                ruleAgent.InitForApp(rtId, this.st.loginInfo.userId, rcId, rcData,
                    "", null, null, true);
                IESRecordset valRs = ruleAgent.ApplySimple(calToGetLinkFldName);

                // Rule errors are reported through EchoError with the agent's message.
                if (ruleAgent.ErrNumber != 0)
                {
                    EchoError(ruleAgent.ErrInfo);
                }

                // With no result row no link can be chosen, so the method returns null instead of
                // an ApiResult.
                if (valRs == null || valRs.eof) return null;

                //依据所得到的这个值，确定取值来源是linkfid1或linkfid2
                string lType1 = valRs.get_fieldsText(0);

                // Looks up the link by the rule's result as text.
                oLink = links.Item(lType1);
            }

            //如果是URL链接，
            //则依据URL中【{域}】的格式，找到域所在的表
            Dictionary<int, List<int>> attchUrlFldDic = new Dictionary<int, List<int>>();
            // For URL links, each {number} placeholder names a field id; the table holding that
            // field is recorded in attchUrlFldDic so that the value is fetched together with the
            // link parameters.
            if (lType == Enum_LinkType.LinkToUrl)
            {
                foreach (Match m in Regex.Matches(oLink.LinkToUrl, @"\{(?<fid>\d+)\}"))
                {
                    // For a placeholder such as {10003}, the fid group yields 10003.
                    int fldId = int.Parse(m.Result("${fid}"));

                    // Only regular Fields are searched, so a placeholder whose field is in no
                    // table gets no fetched value and is later replaced by an empty string.
                    ESRtTable tb = ESrtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fldId));

                    //找到域所在的表
                    if (tb != null)
                    {
                        //rtId中没有出现tb，则新建对象
                        if (!attchUrlFldDic.ContainsKey(tb.Id))
                            attchUrlFldDic.Add(tb.Id, new List<int>());

                        //rtId中出现了tb，但tb中没有fields，则新建对象
                        if (!attchUrlFldDic[tb.Id].Contains(fldId))
                            attchUrlFldDic[tb.Id].Add(fldId);
                    }
                }
            }

            //各种情况都可能是基于链接属性的字段的值来控制相应的动作
            //找到每个分组键中的，基于链接属性的所有字段
            foreach (string linkStr in oLink.LinkPara.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                //10003:0:0,8014:1:0
                string[] LinkParaRecord = linkStr.Split(':');

                //10003:0
                string[] arrYnLookup = LinkParaRecord[0].Split('=');

                // Each comma-separated entry starts with name=fieldId before the first colon, and
                // the id after '=' is the source field; for example "code=10003:1:0" gives name
                // "code" and field 10003.
                int fldId = int.Parse(arrYnLookup[1]);

                // Grouping by table and skipping ids already listed gives one query per table with
                // no repeated columns; for example, fields 10003 and 10004 of table 10032 give one
                // query selecting F10003,F10004 from T10032.
                ESRtTable tb = ESrtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fldId));
                if (tb != null)
                {
                    if (!attchUrlFldDic.ContainsKey(tb.Id))
                        attchUrlFldDic.Add(tb.Id, new List<int>());

                    if (!attchUrlFldDic[tb.Id].Contains(fldId))
                        attchUrlFldDic[tb.Id].Add(fldId);
                }

            }

            //依据已经去重的键组，检索这些字段的值
            //即：一个rtId代表一个查询查询
            foreach (int rtIdKey in attchUrlFldDic.Keys)
            {
                // Columns are named F plus the field id and tables T plus the table id; single
                // quotes in rcData are doubled so the value stays inside the SQL literal.
                string lSQL1 = string.Format("select {0} from {1} where kk='{2}'",

                    //查询语句的查询列表
                    string.Join(",", attchUrlFldDic[rtIdKey].Select(f => string.Format("F{0}", f))),

                    //查询语句的FROM表名
                    string.Format("T{0}", rtIdKey),
                    rcData.Replace("'", "''"));

                // The query runs on thisConn's local database and only the first row is read; with
                // no row the fields get no entry and fall back to empty strings later.
                using (IESRecordset rs = thisConn.localDba.ExecQuery(lSQL1, null, ""))
                {
                    if (!rs.eof)
                    {
                        //获取的查询语句的查询列表
                        foreach (int itm in attchUrlFldDic[rtIdKey])
                        {
                            //lSQL1 : "select F10003,F10004 from T10032 where kk='20069102000043'"
                            linkKeysValue.Add(itm, rs.get_fields("F" + itm, "").ToString());
                        }
                    }
                }
            }

            //开始处理不同分组的链接属性

            List<LinkPara> linkParams = new List<LinkPara>();

            // A second pass over the same entries builds the LinkPara list in parameter order, now
            // that the values are available; entries whose field id is in no table are dropped.
            foreach (string linkStr in oLink.LinkPara.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                //10003:0:0,8014:1:0
                string[] LinkParaRecord = linkStr.Split(':');

                //10003:0
                string[] arrYnLookup = LinkParaRecord[0].Split('=');

                int lRtfid = int.Parse(arrYnLookup[1]);
                ESRtTable tb = ESrtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == lRtfid));
                if (tb != null)
                {
                    ESRtField cmpField = tb.Fields.FirstOrDefault(f => f.Id == lRtfid);
                    if (cmpField != null)
                    {
                        // Without explicit flags, the defaults come from the open mode: a mode
                        // value below 2 gives cond 1 and fill 0, LinkExplorer gives cond 1 and
                        // fill 1, and any other mode gives cond 0 and fill 1.
                        LinkPara lp = new LinkPara();
                        lp.fld = arrYnLookup[0];
                        lp.bt = cmpField.BaseType;
                        // A field with no fetched value, because no record row or owning table was
                        // found, gets an empty string.
                        lp.val = linkKeysValue.ContainsKey(lRtfid) ? linkKeysValue[lRtfid] : string.Empty;

                        //有条件
                        if (LinkParaRecord.Length >= 2)
                        {
                            // With flags present, an entry of the form name=id:cond:fill sets
                            // both; for example ":1:0" gives cond 1 and fill 0.
                            lp.cond = int.Parse((LinkParaRecord[1]));
                            lp.fill = int.Parse(LinkParaRecord[2]);
                        }
                        //无条件
                        else
                        {
                            //看打开方式
                            if ((int)oLink.LinkEditMode < 2)
                            {
                                //读
                                lp.cond = 1;
                                lp.fill = 0;
                            }
                            else if (oLink.LinkEditMode == CESEnum_linkOpenType.LinkExplorer)
                            {
                                //图片浏览库无条件带出字段到参数
                                lp.cond = 1;
                                lp.fill = 1;
                            }
                            else
                            {
                                //写
                                lp.cond = 0;
                                lp.fill = 1;
                            }

                        }
                        linkParams.Add(lp);
                    }
                }
            }


            //看链接的方式，若是浏览链接
            if (lType == Enum_LinkType.LinkToUrl)
            {
                // Each {fieldId} placeholder is replaced by the fetched value, or by nothing if no
                // value was fetched.
                string finalUrl = oLink.LinkToUrl;
                foreach (Match m in Regex.Matches(finalUrl, @"\{(?<fid>\d+)\}"))
                {
                    int fldId = int.Parse(m.Result("${fid}"));
                    string linkval = linkKeysValue.ContainsKey(fldId) ? linkKeysValue[fldId].ToString() : string.Empty;
                    finalUrl = finalUrl.Replace("{" + fldId + "}", linkval);
                }
                //约定，如果输入的是给定的URL的串中没有出现HTTP，则作加上此串
                if (!finalUrl.ToLower().StartsWith("http")
                    && !finalUrl.ToLower().StartsWith("ftp")
                    && !finalUrl.ToLower().StartsWith("file"))
                {
                    finalUrl = "http://" + finalUrl;
                }
                // A '?' is added when none is present so that parameters can follow; a URL already
                // ending in '?' or '&' gets no extra separator, so "a?x=1" with parameter p=v
                // becomes "a?x=1&p=v".
                if (finalUrl.IndexOf("?") < 0)
                {
                    finalUrl += "?";
                }
                // Parameters are joined as name=value pairs, with the values URL-encoded and the
                // names used as given.
                string linkStr = string.Join<string>("&", linkParams.Select(t => t.fld + "=" + System.Web.HttpUtility.UrlEncode(t.val)));


                //去掉链接属性字串后面有一个&
                if (finalUrl.EndsWith("&") || finalUrl.EndsWith("?"))
                    finalUrl += linkStr;
                else
                    finalUrl += "&" + linkStr;

                return Api(new { url = finalUrl });//---return good---
            }
            else if (lType == Enum_LinkType.NfsIcon)
            {
                // The netdisk path is the link's base text followed by each parameter's name and
                // value, joined with no separators.
                string nfsLinkStr = oLink.LinkToUrl + string.Join("", linkParams.Select(t => t.fld + t.val));

                if (!string.IsNullOrEmpty(nfsLinkStr))
                {
                    // A path with no '|' is resolved through NfsHelper.GetLinkPath; a path that
                    // already contains '|' is used as it is.
                    if (nfsLinkStr.IndexOf("|") == -1)
                    {
                        nfsLinkStr = NfsHelper.GetLinkPath(st, nfsLinkStr);
                    }

                    // The separator is '/' if the path contains one, otherwise a backslash. A
                    // trailing separator marks a folder with no file name; otherwise the text
                    // after the last separator is split off as the file name, so "docs/a.txt"
                    // gives folder "docs" and file "a.txt".
                    string seperator = nfsLinkStr.IndexOf('/') > -1 ? "/" : "\\";
                    string fileName = "";
                    if (nfsLinkStr.EndsWith(seperator))
                    {
                        nfsLinkStr = nfsLinkStr.Substring(0, nfsLinkStr.Length - 1);
                    }
                    else
                    {
                        fileName = nfsLinkStr.Substring(nfsLinkStr.LastIndexOf(seperator) + 1);
                        nfsLinkStr = nfsLinkStr.Substring(0, nfsLinkStr.LastIndexOf(seperator));
                    }
                    // The result is a relative nfs/list query with the folder in name and, when
                    // present, the file in fn, both URL-encoded.
                    nfsLinkStr = "nfs/list/?name=" + System.Web.HttpUtility.UrlEncode(nfsLinkStr);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        nfsLinkStr += "&fn=" + System.Web.HttpUtility.UrlEncode(fileName);
                    }
                }
                return Api(new { netdisk = nfsLinkStr });
            }
            else
            {
                //链接的方式为直接打开链接编辑单据
                //则获取链接的RtId，及基于链接的属性之值
                string link_rtid = oLink.LinkRtId;
                // GetLinkCaseRcId fills these by reference: the record id found, whether the case
                // is read-only, the workflow tab, the row to open, the case form id and whether a
                // pass code grants opening.
                string oRcId = "";

                //以指定的方式打开一个case
                int forRn = 0;

                //是否只允许查看链接体的数据，而不允许编辑链接体
                bool appReadLinkRt = false;

                //指定工作流Tab
                string procTab = "";

                //链接所得的表单Id
                string caseRtId = "";

                //打开单据的权限
                bool isOpenPassAuth = false;

                //
                //将链接字段的值作为链接存取权限，获取链接的rtid和rcid
                //

                object[,] paraPlinkParams = GetFldLinkParamArr(linkParams);

                // Receives the parameter matrix and the index of its last column, which is the
                // parameter count minus 1 (for example, 3 parameters give 2).
                if (!conn.GetLinkCaseRcId(ref caseRtId, ref paraPlinkParams, paraPlinkParams.GetLength(1) - 1,
                        oLink.LinkRtId, ref oRcId, ref appReadLinkRt, ref procTab, ref forRn, ref isOpenPassAuth,
                        (int)oLink.LinkEditMode))
                {
                    // A failed lookup is handed to EchoError together with the connection.
                    EchoError(conn);
                }

                // allowed ends up as the editable flag sent to the client when a record was found.
                bool allowed = false;

                //oRcId为空表示并未找到链接的记录
                if (oLink.LinkEditMode == CESEnum_linkOpenType.NullShow && string.IsNullOrEmpty(oRcId))
                {
                    // For NullShow with no matching record, nothing is opened and an empty result
                    // is returned.
                    return Api();
                }

                //Rt内修改权限
                bool writable = false;
                // Write right on the linked form is checked only when the case is not limited to
                // reading; otherwise writable stays false.
                if (!appReadLinkRt)
                {
                    //判断用户是否拥有Rt的写权
                    writable = conn.GetTmpAcl_withUser(link_rtid, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.Write);
                }

                // && binds tighter than ||, so this branch covers NullShow in every case and
                // LinkExplorer only when a record was found.
                if (oLink.LinkEditMode == CESEnum_linkOpenType.NullShow
                    || oLink.LinkEditMode == CESEnum_linkOpenType.LinkExplorer && oRcId != "")
                {
                    // With CheckAuth set, the user needs some right on the linked form or gets
                    // noauth; passing this check sets allowed.
                    if (oLink.CheckAuth && !conn.GetTmpAcl_withUser(
                        link_rtid,
                        thisConn.m_stateForBradeTix.loginInfo.userId,
                        Enum_TmpAcl.Any))
                    // 对不起，您没有权限访问此功能
                    {
                        return Api("noauth");
                    }
                    allowed = true;
                }
                else if (oLink.LinkEditMode == CESEnum_linkOpenType.NewOnly
                    || oLink.LinkEditMode == CESEnum_linkOpenType.ReadWrite && oRcId == ""
                    || oLink.LinkEditMode == CESEnum_linkOpenType.LinkExplorer && oRcId == "")
                {
                    //需要新建单据时，必须有新建权限
                    if (!conn.GetTmpAcl_withUser(link_rtid, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.Add))
                    {
                        // Creating a record (NewOnly, or ReadWrite or LinkExplorer with no record
                        // found) requires add right, otherwise noauth is returned; editable is
                        // sent as 0 here because oRcId is empty.
                        return Api("noauth");
                    }
                }
                else
                {
                    //没有写权限相当于读权限
                    if (!conn.GetTmpAcl_withUser(link_rtid, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.Write))
                    {
                        // When the user lacks write right, a CheckAuth link also needs some right,
                        // with failures passed to EchoError; allowed is then set, and it is also
                        // set for read-only cases.
                        if (oLink.CheckAuth && !conn.GetTmpAcl_withUser(link_rtid, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.Any))
                        {
                            EchoError(conn);
                        }
                        allowed = true;
                    }
                    if (appReadLinkRt)
                    {
                        allowed = true;
                    }
                }

                //单据加授权码作为打开权限
                allowed |= isOpenPassAuth;

                // A pass code reported by GetLinkCaseRcId also sets allowed before it is turned
                // into 1 or 0.
                int allowedInt = allowed ? 1 : 0;

                //对应sch数据中BaseRtid-BaseRcid的功能
                var part = "opencase";

                // The descriptor for the client: editable is 0 whenever no record was found,
                // closeCur comes from the link, and addSOW needs a pass code, write right,
                // ReadOnly or ReadWrite mode and a record that was found.
                object href = new
                {
                    part = part,
                    rtId = link_rtid,
                    rcId = oRcId,
                    editable = (string.IsNullOrEmpty(oRcId) ? 0 : allowedInt),
                    closeCur = oLink.CloseOriCase,
                    procTab = procTab,
                    writable = writable ? 1 : 0,
                    addSOW = isOpenPassAuth & writable
                        && (oLink.LinkEditMode == CESEnum_linkOpenType.ReadOnly || oLink.LinkEditMode == CESEnum_linkOpenType.ReadWrite)
                        && !string.IsNullOrEmpty(oRcId)
                };

                // Parameters to be transferred are grouped by name; a cache key is made only when
                // at least one exists.
                Dictionary<string, ArrayList> linkTransPara = GetFldLinkTransPara(linkParams);

                string transParaId = "";

                //是否传入动态过滤条件
                if (linkTransPara.Count > 0)
                {
                    //约定是加上t做为头 避免把旧的引用覆盖了
                    transParaId = "t" + DateTime.Now.Ticks;

                    //放入缓存中，5分钟有效
                    WebCache.Set(transParaId, linkTransPara, 5);

                    // Only the cache key goes into the descriptor; Util.Mixin returns the combined
                    // object, which replaces href.
                    href = Util.Mixin(href, new
                    {
                        transPara = transParaId
                    });


                }

                // Links without CheckAuth carry an MD5 of the record id, the cache key and the
                // session id, so the value differs per session; CheckAuth links get no auth value.
                string authMd5 = !oLink.CheckAuth ? Util.Md5(oRcId + transParaId + this.st.loginInfo.sesId
                        ) : null;

                if (authMd5 != null)
                {
                    href = Util.Mixin(href, new { auth = authMd5 });
                }
                return Api(href);
            }
        }


        //GetFldLink
        private List<LinkPara> GetFldLinkParam(cESQryFlds flds, cQryFldLink fldLink, Dictionary<string, object> val)
        {
            // The query-row form of the parameter building in GetFldLink: fields are found among
            // the query fields by FldId, and values are taken from val by alias, or by field name
            // when the alias is empty.
            List<LinkPara> linkParams = new List<LinkPara>();

            foreach (string linkStr in fldLink.LinkPara.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                //10003:0:0,8014:1:0
                string[] LinkParaRecord = linkStr.Split(':');

                //10003:0
                string[] arrYnLookup = LinkParaRecord[0].Split('=');

                //构造每个字段的值
                //基于链接属性的所有字段的值            
                int lRtfid = int.Parse(arrYnLookup[1]);


                // lp is created before the lookup but added only when the field exists in flds;
                // its default cond and fill follow the same open-mode rules as GetFldLink.
                LinkPara lp = new LinkPara();
                cESQryFld uRtField = flds.FirstOrDefault(f => f.FldId == lRtfid);
                if (uRtField != null)
                {
                    lp.fld = arrYnLookup[0];
                    lp.bt = uRtField.BaseType;

                    string fldName = string.IsNullOrEmpty(uRtField.Alias) ? uRtField.FldName : uRtField.Alias;
                    // A missing key and a null value both give an empty string.
                    if (!val.ContainsKey(fldName))
                    {
                        lp.val = "";
                    }
                    else
                    {
                        lp.val = val[fldName] == null ? "" : val[fldName].ToString();
                    }

                    //有条件
                    if (LinkParaRecord.Length >= 2)
                    {
                        // An entry such as "code=10003:1:0" gives cond 1 and fill 0.
                        lp.cond = int.Parse(LinkParaRecord[1]);
                        lp.fill = int.Parse(LinkParaRecord[2]);

                    }
                    //无条件
                    else
                    {
                        //看打开方式
                        if ((int)fldLink.LinkEditMode < 2)
                        {
                            //读
                            lp.cond = 1;
                            lp.fill = 0;
                        }
                        else if (fldLink.LinkEditMode == CESEnum_linkOpenType.LinkExplorer)
                        {
                            //图片浏览库无条件带出字段到参数
                            lp.cond = 1;
                            lp.fill = 1;
                        }
                        else
                        {
                            //写
                            lp.cond = 0;
                            lp.fill = 1;
                        }
                    }
                    linkParams.Add(lp);
                }
            }
            return linkParams;
        }
        private object[,] GetFldLinkParamArr(List<LinkPara> linkParams)
        {
            // The matrix has 6 rows and one column per parameter: rows 0 to 4 hold name, base
            // type, value, cond and fill, and row 5 is left null, so two parameters give a 6×2
            // array.
            object[,] paraPlinkParams = new object[6, linkParams.Count];
            for (int i = 0; i < linkParams.Count; i++)
            {
                paraPlinkParams[0, i] = linkParams[i].fld;
                paraPlinkParams[1, i] = linkParams[i].bt;
                paraPlinkParams[2, i] = linkParams[i].val;

                //如果基于链接属性的来控制动作，则需要其条件值
                paraPlinkParams[3, i] = linkParams[i].cond;

                //如果基于链接属性的来控制动作，则需要其值应该是否需要带出
                paraPlinkParams[4, i] = linkParams[i].fill;
            }
            return paraPlinkParams;
        }

        private cQryFldLink GetFldLinkOptionRt(cESQryFld fld, Dictionary<string, object> val, cESQryFlds flds)
        {
            // Each [x].[name] token in the rule text is replaced by the row's value for name,
            // which is the second bracketed part.
            string opCondSpecLinkRt = fld.OpCondSpecLinkRt;

            foreach (Match m in Regex.Matches(opCondSpecLinkRt, @"\[(\w+)\].\[(\w+)\]"))
            {
                string fldName = m.Groups[2].Value;
                string linkval;
                // A missing key and a null value both give an empty string.
                if (!val.ContainsKey(fldName))
                {
                    linkval = "";
                }
                else
                {
                    linkval = val[fldName] == null ? "" : val[fldName].ToString();
                }
                var fi = flds.Item(fldName);
                // Numeric fields are inserted as they are; other values are quoted, with inner
                // single quotes doubled, so a'b becomes 'a''b'.
                var isNum = fi != null && fi.BaseType == CESEnum_BaseType.NumBT;
                opCondSpecLinkRt = opCondSpecLinkRt.Replace(m.Value, string.Format(
                    isNum ? "{0}" : "'{0}'"
                    , isNum ? linkval : linkval.Replace("'", "''")));
            }

            // The agent is not initialised with a record because the values are already written
            // into the rule text; a rule error throws an exception carrying the error description.
            cRuleAgent ruleAgent = new cRuleAgent();
            ruleAgent.Connect(this.st, "", Util.localDbKey(st));
            IESRecordset valRs = ruleAgent.ApplySimple(opCondSpecLinkRt);
            if (ruleAgent.ErrNumber != 0)
            {
                throw new Exception(ruleAgent.ErrDescription);
            }

            // With no result row, null is returned.
            if (valRs == null || valRs.eof) return null;

            //依据所得到的这个值，确定取值来源是linkfid1或linkfid2
            string lType1 = valRs.get_fieldsText(0);

            // The rule's result as text selects the link from the field's FldLinks.
            return fld.FldLinks.Item(lType1);
        }
        private string GetFldLinkUrl(cESQryFlds flds, cQryFldLink fldLink, Dictionary<string, object> val)
        {
            // Each {fieldId} placeholder is filled from val, using the matching query field's
            // alias or name.
            string linkUrl = fldLink.LinkToUrl;
            string linkval;

            foreach (Match m in Regex.Matches(linkUrl, @"\{(?<fid>\d+)\}"))
            {
                int fldId = int.Parse(m.Result("${fid}"));

                var flq = flds.FirstOrDefault(f => f.FldId == fldId);
                // An id not found in flds looks up the empty name, which yields an empty value
                // unless val holds an empty key.
                string fldName = flq == null ? "" : (string.IsNullOrEmpty(flq.Alias) ? flq.FldName : flq.Alias);
                if (!val.ContainsKey(fldName))
                {
                    linkval = "";
                }
                else
                {
                    linkval = val[fldName] == null ? "" : val[fldName].ToString();
                }
                linkUrl = linkUrl.Replace("{" + fldId + "}", linkval);
            }

            if (!linkUrl.ToLower().StartsWith("http")
                && !linkUrl.ToLower().StartsWith("ftp")
                && !linkUrl.ToLower().StartsWith("file"))
            {
                linkUrl = "http://" + linkUrl;
            }

            // Parameters are built after the prefix is added and appended with the same '?' and
            // '&' handling as GetFldLink.
            List<LinkPara> linkParams = GetFldLinkParam(flds, fldLink, val);

            if (linkUrl.IndexOf("?") < 0)
            {
                linkUrl += "?";
            }
            string linkStr = string.Join<string>("&", linkParams.Select(t => t.fld + "=" + System.Web.HttpUtility.UrlEncode(t.val)));

            //去掉链接属性字串后面有一个&
            if (linkUrl.EndsWith("&") || linkUrl.EndsWith("?"))
                return linkUrl + linkStr;

            return linkUrl + "&" + linkStr;
        }

        //基于【Word/Excel/Txt模板的报表】
        public ApiResult GetWordSubTmp()
        {
            //WORD模板
            string rtId = Request["rtId"];
            // Reads the template record by id, using the rtId request value.
            ESTmpWordRepo ESTmpWordRepo = new ESTmpWordRepo();
            ESTmpWordRepo.Connect(st, "", "");
            ESTmpWord tmp4Down = ESTmpWordRepo.GetOne(rtId, CESEnum_KeyName.Id);

            string wordMainTmp = "";
            string wordSubTmp = "";

            //获取Word模板扩展
            string mainExt = tmp4Down.FileExt(true);

            //构造主要的模板
            if (System.IO.File.Exists(tmp4Down.TmpFile))
            {
                // The main template is copied into the user's work directory as RtName plus the
                // template's extension, overwriting any earlier copy, and returned as a relative
                // path; if the stored file is missing, mainTmp stays empty.
                string mainFile = st.loginInfo.workDir + Path.DirectorySeparatorChar + tmp4Down.RtName + mainExt;
                System.IO.File.Copy(tmp4Down.TmpFile, mainFile, true);

                //构造可用于Down的URL格式的URL（非物理文件）
                wordMainTmp = Util.MakeRelative(mainFile);
            }

            //构造次要的模板
            if (System.IO.File.Exists(tmp4Down.SubTmpFile))
            {
                // The sub template copy adds _sub to the name but reuses the main template's
                // extension.
                string subFile = st.loginInfo.workDir + Path.DirectorySeparatorChar + tmp4Down.RtName + "_sub" + mainExt;
                System.IO.File.Copy(tmp4Down.SubTmpFile, subFile, true);
                //构造可用于SRC的URL格式的URL（非物理文件）
                wordSubTmp = Util.MakeRelative(subFile);
            }

            return Api(new { mainTmp = wordMainTmp, subTmp = wordSubTmp,format= tmp4Down .FileFormat});//---return good---
        }
        //基于【Word万能壳模板的子模板上传】
        public ApiResult UploadWordSubTmp(IFormFile file)
        {
            string rtId = Request["rtId"];
            // File names rejected by Util.IsForbiddonUploadFile get a 403 result before anything
            // is written.
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return Api(-1, "forbidden 403", null, 403);
            }

            //WORD模板
            string tmpDir = st.loginInfo.workDir;

            //创建服务器中上传的目录
            if (!Directory.Exists(tmpDir))
            {
                Directory.CreateDirectory(tmpDir);
            }

            //解析文件名，获取其扩展名
            string fileExt = Pubfunc.GetFileExtend(file.FileName, false);
            // An asp or aspx extension, in any letter case, ends the request with an empty result
            // and no save.
            if (!string.IsNullOrEmpty(fileExt))
            {
                if (fileExt.ToLower() == "asp" || fileExt.ToLower() == "aspx")
                {
                    return Api();
                }
            }

            // Path.GetFileName keeps only the last part of the client's file name, so the file is
            // placed directly in the work directory.
            file.SaveAs(tmpDir + Path.DirectorySeparatorChar + Path.GetFileName(file.FileName));

            //此函数内部为替换
            ESTmpWordRepo ESTmpWord = new ESTmpWordRepo();
            ESTmpWord.Connect(st, "", "");
            // The last argument is true when the template has no sub template yet; it is worked
            // out by reading the template before saving.
            if (!ESTmpWord.SaveSubTmp(rtId, st.loginInfo.userId,
                tmpDir + Path.DirectorySeparatorChar + Path.GetFileName(file.FileName), string.IsNullOrEmpty(ESTmpWord.GetOne(rtId, CESEnum_KeyName.Id).SubTmpFile)))
            {
                EchoError(ESTmpWord);
            }
            return Api();
            
        }

        public ApiResult DeleteWordSubTmp()
        {
            string rtId = Request["rtId"];
            ESTmpWordRepo ESTmpWord = new ESTmpWordRepo();
            ESTmpWord.Connect(st, "", "");
            // Removes the sub template for rtId on behalf of the current user; a failure is handed
            // to EchoError.
            if (!ESTmpWord.DeleteSubTmp(rtId, st.loginInfo.userId))
            {
                EchoError(ESTmpWord);
            }
            return Api();           
        }

        private ESRtTables GetWordTmpTables(string rtId)
        {
            ESRtTables ESrtTables = new ESRtTables();
            cESM conn = new cESM();
            conn.Connect(st, "", Util.localDbKey(st));
            // Loads the Word template's table set into ESrtTables through the ref parameter;
            // failures are handed to EchoError.
            if (!conn.GetBenchTmpTable_Word(ref ESrtTables, rtId, this.st.loginInfo.userId))
            {
                this.EchoError(conn);
            }
            return ESrtTables;
        }

        /// <summary>
        /// 批量填充-获取主从表结构
        /// </summary>
        /// <param name="rtId"></param> 
        public ApiResult GetBacthUpdFlds(string rtId)
        {
            ESRtTables rt = GetTmpTables(rtId);


            //标准设置
            Dictionary<int, object> stds = new Dictionary<int, object>();
            List<InputFldParam> fldParams = new List<InputFldParam>();
            foreach (ESRtTable tb in rt)
            {
                // Only tables with Created set are offered for batch filling.
                if (tb.Created)
                {
                    foreach (ESRtField fld in tb.Fields)
                    {
                        // Identity fields, virtual fields and fields with syb standards are left
                        // out.
                        if ((!fld.IsIdentity)
                            && (!fld.IsVirtual)
                            && fld.StdType != CESEnum_StdType.syb
                            )
                        {
                            var defaultVal = "";


                            // Fields with bys standards start with the system variable for their
                            // StdId; all other fields start empty.
                            if (fld.StdType == CESEnum_StdType.bys)
                            {
                                defaultVal = GetSysVar(fld.StdId).ToString();
                            }
                            // Each rul standard runs once per StdId and its data is kept in stds,
                            // so fields sharing a StdId reuse one result.
                            if (fld.StdType == CESEnum_StdType.rul && !stds.ContainsKey(fld.StdId))
                            {
                                stds.Add(fld.StdId, ExecStd(CESEnum_StdType.rul, fld.StdId).data);
                            }

                            // Name is table.field, with each part preferring its alias; a table
                            // Orders and field Qty with no aliases give "Orders.Qty".
                            fldParams.Add(new InputFldParam
                            {
                                Id = fld.Id,
                                Name = string.Format("{0}.{1}", string.IsNullOrEmpty(tb.Alias) ? tb.Name : tb.Alias, string.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias),
                                NotNull = fld.NotNull,
                                Mia = fld.StdMia,
                                StdType = fld.StdType,
                                StdId = fld.StdId,
                                BaseType = fld.BaseType,
                                Val = defaultVal
                            });
                        }
                    }
                }
            }
            return Api(new { flds = fldParams, stds = stds });//---return good---
        }

        public ApiResult BatchUpdCaseData(BatchUpdParam data)
        {
            ESRtTableRepo ESRtTableRepo = new ESRtTableRepo();
            ESRtTableRepo.Connect(st, "", "");

            //通过数据库获取，取出RT表下的字段属性
            ESRtTables esRtTables = ESRtTableRepo.GetAll(data.RtId);

            // Field definitions are reloaded for data.RtId and passed to the batch update together
            // with the record ids, the user and the values from data.ToDic().
            if (!ESRtTableRepo.BatchUpdCaseData(data.RtId, esRtTables, data.RcIds, this.UserId, UserName, data.ToDic()))
            {

                EchoError(ESRtTableRepo);
            }
            return Api();
        }

        /// <summary>
        /// 根据TaskID获取Qry和Banner
        /// </summary>
        /// <returns></returns>
        public ApiResult GetQry(int taskId)
        {
          
            ESQryRepo ESQryRepo = new ESQryRepo();
            ESQryRepo.Connect(st, "", "");

            //返回QryId
            cESQry oQry = ESQryRepo.GetOneByTaskId(taskId);

            // When no query belongs to the task, an empty result is returned.
            if (oQry != null)
            {
                //是否属于内置Banner

                cESBannerRepo ESBannerRepo = new cESBannerRepo();
                ESBannerRepo.Connect(st, "", "");

                //返回当前用户有权限的所有Banner信息(不带Items)
                cESBanners banners = ESBannerRepo.GetAll(1, this.st.loginInfo.userId);

                //是我的关注
                if (banners.Exists(t => t.BuiltInId == (int)CESEnum_SchPubBanner.myFollow))
                {
                    // If the user's banners include the built-in follow banner, only the query id
                    // is returned, without a banner id.
                    return Api(new { arcId = oQry.Id });
                }
                else
                {
                    // Otherwise, banners that are not built-in are loaded one at a time with their
                    // items, and the first one containing the query's ObjId supplies bhbnId.
                    foreach (cESBanner schPubBanner in banners)
                    {
                        //不是内置Banner
                        if (!schPubBanner.BuiltIn)
                        {
                            //获取单个Banner信息带Items
                            cESBanner schPubBannerBo = ESBannerRepo.GetOne(schPubBanner.BannerId);

                            //该Banner下是否存在指定的Qry
                            if (schPubBannerBo.Items.Exists(t => t.ObjId == oQry.ObjId))
                            {

                                return Api(new { arcId = oQry.Id, bhbnId = schPubBannerBo.BannerId });//---return good---
                            }
                        }
                    }
                }
            }
            return Api();
        }

        /// <summary>
        /// 查询AI配置，自动连接AI服务器
        /// </summary>
        /// <returns></returns>

        public ApiResult GetAiSetting(bool ssl = false)
        {
            ESSysSettingRepo esSysSettingRepo = new ESSysSettingRepo();
            esSysSettingRepo.Connect(st, "", "");
            ESAiSetting aiSetting = esSysSettingRepo.GetAiSetting();
            // Connection details are returned only when AI is enabled and the user is an AI user;
            // ssl is passed on to GetAiWs.
            if (aiSetting.UseAi && st.loginInfo.isAIUser)
            {
                return Api(new { ai = new { needInit = true, url = aiSetting.GetAiWs("", ssl, true) }, sesId = st.loginInfo.sesId, token = st.loginInfo.authToken });//---return good---
            }
            return Api();
        }
        //自定义排序--更新
        public ApiResult CustomOrdUpd(string rtId, List<string> rcIds,bool isTop=false)
        {
            ESCustomOrdRepo ESCustomOrdRepo = new ESCustomOrdRepo();
            ESCustomOrdRepo.Connect( st, "", "");
            // Records are reordered by UpdOrd with isTop passed unchanged; a failure is handed to
            // EchoError.
            if (!ESCustomOrdRepo.UpdOrd(rtId, rcIds, isTop))
            {
                EchoError(ESCustomOrdRepo);
            }

            return Api();//---return good---
        }
        //自定义排序--删除
        public ApiResult CustomOrdDel(string rtId, List<string> rcIds)
        {
            ESCustomOrdRepo ESCustomOrdRepo = new ESCustomOrdRepo();
            ESCustomOrdRepo.Connect( st, "", "");
            // Removes the custom order entries for the given records; a failure is handed to
            // EchoError.
            if (!ESCustomOrdRepo.DeleteOrd(rtId, rcIds))
            {
                EchoError(ESCustomOrdRepo);
            }

            return Api();//---return good---
        }
        //自定义排序--重置
        public ApiResult CustomOrdReset(string rtId)
        {
            ESCustomOrdRepo ESCustomOrdRepo = new ESCustomOrdRepo();
            ESCustomOrdRepo.Connect( st, "", "");
            // Clears the custom order for the whole form; a failure is handed to EchoError.
            if (!ESCustomOrdRepo.ResetOrd(rtId))
            {
                EchoError(ESCustomOrdRepo);
            }

            return Api();//---return good---
        }
        //设置Filter
        public ApiResult SetFilterFill(string rtId, string globalFilter)
        {
            Dictionary<string, ArrayList> filters = new Dictionary<string, ArrayList>();
            // globalFilter is parsed against the first table's RtName.
            ESRtTables tables = GetTmpTables(rtId);

            //获取字段对应的值
            Dictionary<int, string> filterValues = GetGlobalFilter(tables[0].RtName, globalFilter);

            // When parsing gives null, an empty result is returned and nothing is cached.
            if (filterValues == null)
            {
                return Api();
            }
            // Each field id becomes a string key holding a one-element list, so {10003: "x"}
            // becomes "10003" mapped to ["x"], the same type GetFldLink caches.
            foreach (var fitem in filterValues.Keys)
            {
                ArrayList arr = new ArrayList();
                arr.Add(filterValues[fitem]);
                filters.Add(fitem.ToString(), arr);
            }
            // Uses the same key scheme as GetFldLink, "t" plus the current ticks, so the client
            // reads it back through transPara.
            string transParaId = "t" + DateTime.Now.Ticks;

            //放入缓存中，5分钟有效
            WebCache.Set(transParaId, filters, 5);

            return Api(new { transPara = transParaId });//---return good---
        }
    }
}
