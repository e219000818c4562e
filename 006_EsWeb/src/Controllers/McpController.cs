/*
 * Exposes an HTTP API for MCP clients. Three login entry points either verify a session string or
 * user credentials and then issue a signed JWT; the remaining endpoints read the token from
 * HttpContext.Items and list templates, describe template structure, read form or custom-query
 * data, or create forms. Every repository call connects through McpSt, which points the shared
 * static connection at the token's es_db, so the database chosen at login applies to every later
 * call until a new login. Parameters flow through ReadJsonBody and then GetParam, and every result
 * is an McpResult carrying a per-request hint. Image and attachment values are resolved to file
 * names through a temporary directory that is removed in a finally block.
 */
using CLDBCommon;
using ESCore;
using EsWeb.Models;
using EsWeb.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace EsWeb.Controllers
{
	/// <summary>
	/// MCP 专用入口: 登录签发 JWT, 模板列表/模板结构/表单数据/自定义查询的只读端点, 以及新建表单.
	/// 输出统一走 McpResult; 连接状态一律取自 token 的 es_db(McpSt).
	/// </summary>
	[AllowAnonymous]
    public class McpController : BaseApiController
    {
        /// <summary>
        /// Operators accepted in cond items, matched as a comma-separated list through
        /// Pubfunc.f_itemExists. An empty or unlisted operator, such as "!=", becomes "=". "like"
        /// and "between" are also formatted specially in GetWhere.
        /// </summary>
        private const string McpParamOp = "=,>,<,>=,<=,<>,like,between";

        /// <summary>
        /// A single static lock for the whole process. It is held around cESM template-structure
        /// reads and around the whole of NewForm, so these never run at the same time across
        /// requests.
        /// </summary>
        private static readonly object McpEsmLock = new object();

		/// <summary>
		/// Exchanges an existing session string for a JWT without a password. The lifetime comes
		/// only from McpTokenExpiresIn (default 7200) and is clamped to 60..86400 seconds: a
		/// setting of 30 becomes 60 and 100000 becomes 86400. The token's dotnetSesId, client_id
		/// and client_name are always empty here.
		/// </summary>
		[AllowAnonymous]
		[HttpPost]
		public async Task<McpResult> LoginBySes()
		{
            // One hint per request is attached to every success and error result, so a client can
            // match the two.
            string s_hint = NewHint();
            try
            {
                if (IsLogin)
                    ReleaseConnNoSessionAbandon(); //已登录则先释放当前连接

                Dictionary<string, string> jsonPs = await ReadJsonBody();

                string ses = GetParam(jsonPs, "ses");
                
                // The static connection is created lazily. When assigned is 0, GetStaticConn
                // builds it and StaticConn is read again to pick up the new state.
                CESTypeConnState oSt = StateManager.StaticConn;
                if (oSt.assigned == 0)
                {
                    StateManager.GetStaticConn();
                    oSt = StateManager.StaticConn;
                }
                

                // The database is the text before the first ':' of ses, so "demo:xyz" targets
                // "demo". A ses without ':' uses the whole string.
                oSt.db = ses.Split(':')[0];
                ESSessionRepo oSs = new ESSessionRepo(); //< 会话管理
                oSs.Connect(oSt);

                // Verification must report loginOk. Otherwise the repository's error text is
                // returned when ErrNumber is set, else "ses not exists", and in both cases no
                // token is issued.
                CESTypeConnState_LoginInfo oLi = oSs.VerifySes(ses);
                if (!oLi.loginOk)
                {
                    if (oSs.ErrNumber != 0)

                        return McpResult.Err(999, oSs.ErrDescription, s_hint);
                    else
                        return McpResult.Err(999, "ses not exists", s_hint);
                }  

                //然后创建一个JWT

                //1️⃣ 取 Token 有效期
                int expiresInSeconds = 0;

                //2️⃣ 兜底：从配置读
                if (expiresInSeconds <= 0)
                {
                    // 默认 7200 秒 = 2 小时
                    expiresInSeconds = ToInt(Util.GetSetting("McpTokenExpiresIn", "7200"), 7200);
                }

                //3️⃣ 防呆限制
                // 最小 60 秒（1分钟）
                if (expiresInSeconds < 60)
                    expiresInSeconds = 60;

                // 最大 86400 秒（24小时）
                if (expiresInSeconds > 86400)
                    expiresInSeconds = 86400;

                // The issuer falls back to the host URL when McpIssuer is empty. The audience
                // comes from McpResource and may stay empty.
                string sIssuer = Util.GetSetting("McpIssuer", "");
                if(string.IsNullOrEmpty(sIssuer))
                {
                    sIssuer = GetHostUrl();
                }
                string sResource = Util.GetSetting("McpResource", "");

                // iat is the current local time as Unix seconds, and exp adds the clamped
                // lifetime: iat 1000000 with 7200 gives exp 1007200, which is also returned as
                // expires_at.
                long iat = McpTime.ToUnixTime(DateTime.Now);
                long exp = iat + expiresInSeconds;

                // Roles and scopes come from the verified login info; the scopes are joined with
                // spaces into the scope claim.
                List<string> lRoles = GetRoles(oLi);
                List<string> lScopes = GetScopes(oLi);

                //4️⃣ 生成 JWT
                string sToken = JwtHelper.CreateToken(new McpJwtUser
                {
                    iss = sIssuer,  //发令单位,写SSO服务器
                    aud = sResource, //接受服务器
                    sub = oLi.userLogin, //Self Unique ID 用登陆名可免去查表
                    es_uid = oLi.userId,
                    es_db = oSt.db, //显式维护Db,登陆成功后不变,如果要变需重新登陆
                    scope = string.Join(" ", lScopes.ToArray()), //OAuth2 规范里 scope 是空格分隔字符串
                    iat = iat,
                    exp = exp,

                    jti = Guid.NewGuid().ToString("N"),
                    dotnetSesId = "",
                    es_name = oLi.userName,
                    es_roles = lRoles.ToArray(),
                    client_id = "",
                    client_name =""
                });

                //5️⃣ 返回 token + expires_in

                return McpResult.Ok(s_hint)
                    .Set("access_token", sToken)
                    .Set("token_type", "Bearer")
                    .Set("expires_in", expiresInSeconds)
                    .Set("expires_at", exp);
            }
            catch (Exception x)
            {
                ReleaseConnNoSessionAbandon(); //登录失败不签发 token,关掉已建会话连接
                return McpResult.Err(999, x.Message, s_hint);
            }
        }

		/// <summary>
		/// Credential login with an optional image-code check. The check runs when
		/// verifyCodeAtLogin, with spaces removed and leading/trailing commas trimmed, starts with
		/// "1". A setting of "1, 0" becomes "1,0", so a code is required and compared ignoring
		/// case. The credentials then go to DoLogin2.
		/// </summary>
		[AllowAnonymous]
        [HttpPost]
        public async Task<McpResult> Login2()
        {
            Dictionary<string, string> jsonPs = await ReadJsonBody();

            string imgCode = GetParam(jsonPs, "imgCode");

            //如果配置要求验证码,则验证
            String s_verifyCode = (Util.GetSetting("verifyCodeAtLogin", "") ?? "").Replace(" ","").Trim(new char[] { ' ', ',' });
            if (s_verifyCode.StartsWith("1"))
            {
                // A missing session code or a missing input code fails the same way as a wrong
                // code, with -99.
                string s_imgCode = Session.GetString("ImgCode");

                // When true, string.Compare's third argument makes it ignore case, so "AbC"
                // matches "abc". With the setting "1" or "1,1" the match must be exact.
                bool casesensitive = s_verifyCode.EndsWith(",0"); //是否忽略大小写

                if (string.IsNullOrEmpty(s_imgCode) || string.IsNullOrEmpty(imgCode) || string.Compare(imgCode, s_imgCode, casesensitive) != 0)
                {
                    string s_hint = NewHint();
                    return McpResult.Err(-99, Util.GetString(mRm, "R84306", "验证码输入错误"), s_hint);
                }
                // The code is removed only after a match, so each generated code logs in once. A
                // wrong entry leaves it in the session for another try.
                Session.Remove("ImgCode");
            }

            // An expiresIn that is absent or unreadable falls back to 0 via ToInt, and DoLogin2
            // then uses the configured default lifetime.
            return DoLogin2(
                GetParam(jsonPs, "uid"),
                GetParam(jsonPs, "pw"),
                GetParam(jsonPs, "db"),
                GetParam(jsonPs, "verCode"),
                GetParam(jsonPs, "resource"),
                ToInt(GetParam(jsonPs, "expiresIn"), 0),
                GetParam(jsonPs, "clientId"),
                GetParam(jsonPs, "clientName")
            );
        }

		/// <summary>
		/// Same login as Login2 except that no image-code check runs here, whatever
		/// verifyCodeAtLogin says.
		/// </summary>
		[AllowAnonymous]
		[HttpPost]
        public async Task<McpResult> GetToken()
        {
             //和login2不同第1个参数名是loginName
            //所有的参数都从param中获取,不再从header头取
            Dictionary<string, string> jsonPs = await ReadJsonBody();
            return DoLogin2(
                GetParam(jsonPs, "loginName"),
                GetParam(jsonPs, "pw"),
                GetParam(jsonPs, "db"),
                GetParam(jsonPs, "verCode"),
                GetParam(jsonPs, "resource"),
                ToInt(GetParam(jsonPs, "expiresIn"), 0),
                GetParam(jsonPs, "clientId"),
                GetParam(jsonPs, "clientName")
            );
        }

        /// <summary>
        /// Reports the identity carried by the token. Roles come from es_roles (an empty list when
        /// absent). The scopes are rebuilt from those roles rather than read from the scope claim:
        /// four base scopes, plus es:template:write when the roles include Admin or Designer
        /// (case-sensitive List.Contains). For roles ["Designer"] that gives five scopes and
        /// isAdmin false.
        /// </summary>
        [McpAuth]
        [HttpGet]
        public McpResult WhoAmI()
        {
            string s_hint = NewHint();
            McpJwtUser oU = McpUser;
            List<string> lRoles = oU.es_roles != null ? new List<string>(oU.es_roles) : new List<string>();
            // 角色 -> 可用 MCP 能力(scopes),仅作提示
            bool bAdmin = lRoles.Contains("Admin");
            List<string> lScopes = new List<string> { "es:form:read", "es:template:read", "es:query:read", "es:form:write" };
            if (bAdmin || lRoles.Contains("Designer"))
                lScopes.Add("es:template:write");
            return McpResult.Ok(s_hint).Set("data", new
            {
                uid = oU.es_uid,
                loginName = oU.sub,
                name = oU.es_name,
                db = oU.es_db,
                roles = lRoles,
                isAdmin = bAdmin,
                clientId = oU.client_id ?? "",
                clientName = oU.client_name ?? "",
                scopes = lScopes
            });
        }

        #region Tmp / Form / Report / Qry 四个只读端点 ----------------------

        /// <summary>
        /// 取当前用户可见的表单(1)/自定义查询(2)列表, 解决代理端瞎猜 tmpName 的问题.
        /// 入参 keyword: 可选, 模糊匹配 Name; mode: queryable(默认, 表单含 R 权限及自定义查询) 或 newable(表单含 C 权限)
        /// </summary>
        [McpAuth]
        [HttpPost]
        public async Task<McpResult> GetTmpList()
        {
            // A mode other than newable or queryable (compared ignoring case) matches none of the
            // branches below and returns an empty list with count 0.
            string s_hint = NewHint();
            Dictionary<string, string> jsonPs = await ReadJsonBody();
            string s_keyword = (GetParam(jsonPs, "keyword") ?? "").Trim();
            string s_mode = (GetParam(jsonPs, "mode") ?? "").Trim();
            if (s_mode.Length == 0) s_mode = (GetParam(jsonPs, "mode") ?? "").Trim();
            // An absent mode defaults to queryable.
            if (s_mode.Length == 0) s_mode = "queryable";

            try
            {
                cMenuRepo oMenu = new cMenuRepo();
                oMenu.Connect(McpSt());
                //newable 只取表单(1), 否则表单与自定义查询(1,2)
                string s_objTypes = "1,2";
                // newable narrows the menu query to object type 1, so custom queries are not even
                // fetched.
                if (string.Equals(s_mode, "newable", StringComparison.OrdinalIgnoreCase))
                    s_objTypes = "1";
                // GetAll is asked for the token user's menu items. A null result is an error and
                // is reported as "ErrNumber:ErrDescription".
                cMenus oMenus = oMenu.GetAll(McpUser.es_uid.ToString(), false, s_objTypes);
                if (oMenus == null)
                    return McpResult.Err(999, oMenu.ErrNumber + ":" + oMenu.ErrDescription, s_hint);

                List<object> list = new List<object>();
                foreach (CESType_ESMenuItem item in oMenus)
                {
                    string s_name = item.Name ?? "";
                    // The keyword is a case-insensitive substring test on Name, so "order" matches
                    // "Sales Order". An empty keyword keeps every item.
                    if (s_keyword.Length > 0 && s_name.IndexOf(s_keyword, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (item.ObjType == 1) //表单
                    {
                        // The ItmType flag test is a case-sensitive Contains. A form is listed in
                        // newable mode only with "C" and in queryable mode only with "R".
                        if (((string.Equals(s_mode, "newable", StringComparison.OrdinalIgnoreCase) && item.ItmType.Contains("C")) ||
                            (string.Equals(s_mode, "queryable", StringComparison.OrdinalIgnoreCase) && item.ItmType.Contains("R"))))
                            list.Add(new { id = item.Id, name = s_name, kind = "template" });

                    }
                    else if (item.ObjType == 2 && string.Equals(s_mode, "queryable", StringComparison.OrdinalIgnoreCase))
                    {
                        //自定义查询
                        list.Add(new { id = item.Id, name = s_name, kind = "customquery" });
                    }
                }
                // The response echoes the effective mode. Each entry has id, name and kind
                // (template or customquery).
                return McpResult.Ok(s_hint).Set("count", list.Count).Set("mode", s_mode).Set("data", list);
            }
            catch (Exception x)
            {
                return McpResult.Err(999, x.Message + "（读取模板列表）", s_hint);
            }
        }

        /// <summary>
        /// 取某 rtName(或 rtId) 的表/字段结构, 供 MCP 拼 fields/records.
        /// cTmpRepo.GetOne 定位 rtId; 再由 GetTmpTablesForMcp(cESM.GetBenchTmpTable) 取 ESRtTables.
        /// </summary>
        [McpAuth]
        [HttpPost]
        public async Task<McpResult> GetTmpSchema()
        {
            string s_hint = NewHint();
            Dictionary<string, string> jsonPs = await ReadJsonBody();
            string s_rtName = (GetParam(jsonPs, "rtName") ?? "").Trim();
            string s_rtId = (GetParam(jsonPs, "rtId") ?? "").Trim();
            // At least one of rtName and rtId is required; otherwise error 106.
            if (s_rtName.Length == 0 && s_rtId.Length == 0)
                return McpResult.Err(106, McpResult.Text(106), s_hint);

            try
            {
                cTmpRepo oTmp = new cTmpRepo();
                oTmp.Connect(McpSt());
                cTmp oBo=null;
                // rtId is tried first. If it finds nothing and rtName was given, the name is used,
                // so a wrong rtId with a valid name still resolves.
                if (s_rtId.Length > 0)
                    oBo = oTmp.GetOne(s_rtId, CESEnum_KeyName.rtId);
                if (oBo == null && s_rtName.Length > 0)
                    oBo = oTmp.GetOne(s_rtName, CESEnum_KeyName.rtName);
                if (oBo == null)
                    return McpResult.Err(109, McpResult.Text(109) + "," + oTmp.ErrDescription, s_hint);

                // Structure comes through the locked GetTmpTablesForMcp with tId 0. On a reported
                // failure m_err carries the cESM error that is appended to the 206 message.
                ESRtTables oRtts = GetTmpTablesForMcp(oBo.RtId, 0);
                if (oRtts == null || oRtts.Count == 0)
                    return McpResult.Err(206, McpResult.Text(206) + "," + m_err.ErrDescription, s_hint);

                List<object> tables = new List<object>();
                foreach (ESRtTable oRtt in oRtts)
                {
                    List<object> fields = new List<object>();
                    List<string> pkFields = new List<string>();
                    foreach (ESRtField oFld in oRtt.Fields)
                    {
                        // Hidden fields are left out entirely, including from pkFields.
                        if (oFld.Hidden) continue;
                        string sAlias = string.IsNullOrEmpty(oFld.Alias) ? oFld.Name : oFld.Alias;
                        bool bPk = oFld.IsPk;
                        if (bPk) pkFields.Add(oFld.Name);
                        // Identity and virtual fields are never required or writable. A NotNull
                        // identity column gives required false and writable false; a NotNull plain
                        // column gives true and true.
                        fields.Add(new
                        {
                            name = oFld.Name,
                            alias = sAlias,
                            fldType = ToMcpFldType(oFld.BaseType),
                            required = (oFld.NotNull && !oFld.IsIdentity && !oFld.IsVirtual),   //序号, 虚拟字段不填
                            writable = (!oFld.IsIdentity && !oFld.IsVirtual),
                            isPk = bPk
                        });
                    }
                    // isMain marks the table whose Style is Main. pkFields lists real field names,
                    // not aliases.
                    tables.Add(new
                    {
                        name = oRtt.Name,
                        isMain = (oRtt.Style == CESEnum_TabStyle.Main),
                        pkFields = pkFields,
                        fields = fields
                    });
                }

                return McpResult.Ok(s_hint).Set("data", new
                {
                    rtId = oBo.RtId,
                    rtName = oBo.Name ?? "",
                    tables = tables
                });
            }
            catch (Exception x)
            {
                return McpResult.Err(999, x.Message + "（读取模板结构）", s_hint);
            }
        }

        /// <summary>表中是否有主键字段.</summary>
        private static bool HasPkField(ESRtTable tab)
        {
            foreach (ESRtField f in tab.Fields) if (f.IsPk) return true;
            return false;
        }

        /// <summary>
        /// 字段基础类型 -> MCP 约定: 文本 1, 小数 3, 其余 2.
        /// </summary>
        private static int ToMcpFldType(CESEnum_BaseType baseType)
        {
            // Only Text and Double have their own codes, so dates, images, files and every other
            // base type map to 2.
            switch (baseType)
            {
                case CESEnum_BaseType.Text: return 1;
                case CESEnum_BaseType.Double: return 3;
                default: return 2;
            }
        }

        #endregion

        #region GetReportData / GetQryData / NewForm ------------------------
        /// <summary>
        /// 返回表单数据(只读查询).
        /// 主表每行一条 record; 其它表的行按 rcId 挂到对应的主表记录下.
        /// </summary>
        [McpAuth]
        [HttpPost]
        public async Task<McpResult> GetReportData()
        {
            string s_hint = NewHint();
            Dictionary<string, string> jsonPs = await ReadJsonBody();
            string s_rtName = (GetParam(jsonPs, "rtName") ?? "").Trim();
            if (s_rtName.Length == 0)
                return McpResult.Err(106, McpResult.Text(106), s_hint);

            // outerFields and orderBy are passed unchanged to GetReportDataByUser. An absent,
            // empty or unparsable cond means no conditions.
            string outerFields = GetParam(jsonPs, "outerFields") ?? "";
            string orderBy = GetParam(jsonPs, "orderBy") ?? "";
            int pageSize = ToInt(GetParam(jsonPs, "pageSize"), 0);
            int pageNo = ToInt(GetParam(jsonPs, "pageNo"), 0);
            List<_cond> conds = ParseConds(GetParam(jsonPs, "cond"));
            // Empty until files are resolved, so the finally block's Directory.Exists check skips
            // deletion when no file fields were found.
            string tmpDir = ""; //图片/附件落地的临时目录, 结束时删掉
            try
            {
                cTmpRepo oTmp = new cTmpRepo();
                oTmp.Connect(McpSt());
                // Only the template name is accepted here, not rtId.
                cTmp oBo = oTmp.GetOne(s_rtName, CESEnum_KeyName.rtName); //按 name 解析 rtId
                if (oBo == null)
                    return McpResult.Err(109, McpResult.Text(109), s_hint);

                // The token user needs the read ACL (t_r) on the template; otherwise error 202.
                if (!HasAuth(oBo.RtId, Enum_TmpAcl.t_r))
                    return McpResult.Err(202, McpResult.Text(202), s_hint);

                // The structure is used as an existence check and to pick the default main table.
                var oRtts = GetTmpTablesForMcp(oBo.RtId,0);
                if (oRtts == null || oRtts.Count == 0)
                    return McpResult.Err(206, McpResult.Text(206), s_hint);

                // pageSize defaults to 50, and more than 100 is rejected with 108 even when paging
                // is off. A pageNo of 0 or less turns paging off by setting pageSize to 0:
                // pageSize 20 with pageNo 0 returns all rows.
                if (pageSize <= 0) pageSize = 50;
                if (pageSize > 100) return McpResult.Err(108, McpResult.Text(108), s_hint);
                if (pageNo <= 0) pageSize = 0; //不分页

                //序: 主表 = Style==Main 的那张; 退化兜底 = 第一张.
                string mainTableName = FindMainTable(oRtts);

                // The rcId system column links rows of the other tables to main-table rows.
                // ReadFlds leaves it out of the output.
                string RcIdFld = SqlHelper.SysFldName(CESEnum_SysFld.rcId);
                Dictionary<string, string> rcWhere = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> dataWhere = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Both dictionaries are keyed by table name. rcWhere receives every condition,
                // dataWhere only those with filterData 1.
                GetWhere(conds, ref rcWhere, ref dataWhere);

                int totalCount = 0;
                string sPicFlds = "", sLinkFlds = ""; //图片/附件字段(表名.字段)
                cESDbQueryRepo oDbq = new cESDbQueryRepo();
                oDbq.Connect(McpSt());
                string sMasterName = "";
                // Returns one recordset per table name, plus the total, the picture/attachment
                // field lists and a master table name. A non-empty master name replaces the one
                // found from the structure.
                var oDss = oDbq.GetReportDataByUser(oBo.RtId, McpUser.es_uid, rcWhere,
                                                    dataWhere, outerFields, orderBy, pageSize, pageNo, ref totalCount, ref sPicFlds, ref sLinkFlds, ref sMasterName);
                if(!string.IsNullOrEmpty(sMasterName))
                    mainTableName =sMasterName;

                if (oDss == null)
                    return McpResult.Err(999, oDbq.ErrDescription, s_hint);
                // Records are built only from main-table rows, so a non-empty result without the
                // main table cannot be organised and is rejected.
                if (oDss.Count > 0 && !oDss.ContainsKey(mainTableName))
                    return McpResult.Err(999, "outerFields 里没有主表（" + mainTableName + "）的字段，无法组织记录", s_hint);

                string sPicNos = "", sLinkNos = "";
                List<KeyValuePair<_fld, string>> fileFlds = new List<KeyValuePair<_fld, string>>();//序: 图片/附件字段及其数据库存值

                var records = new List<_record>();

                // rcId lookup ignores case. If two main rows share an rcId, the later one takes
                // the mapping and the earlier record stays in the list without sub rows.
                var byRcId = new Dictionary<string, _record>(StringComparer.OrdinalIgnoreCase); //rcId -> 顶层记录

                if (oDss.ContainsKey(mainTableName))
                {
                    // Each recordset is disposed by its using block once read.
                    using (CLDBCommon.IESRecordset rs = oDss[mainTableName])
                    {
                        while (!rs.eof)
                        {
                            string rcId = rs.get_fieldsText(RcIdFld, "");
                            _record theRec = new _record();
                            theRec.rcId = rcId;

                            _dt oDt = new _dt();
                            oDt.dtName = mainTableName;
                            _data oData = new _data();
                            // ReadFlds adds the row's fields to oData, skipping rcId and _rowNum,
                            // and collects picture/attachment numbers for later resolution.
                            ReadFlds(rs, mainTableName, RcIdFld, oData, fileFlds, ref sPicNos, ref sLinkNos, sPicFlds, sLinkFlds);

                            oDt.datas.Add(oData);
                            theRec.dts.Add(oDt);
                            records.Add(theRec);
                            byRcId[rcId] = theRec;
                            rs.MoveNext();
                        }
                    }
                }

                // Second pass: every non-main table is attached to the records already built from
                // the main table.
                foreach (string dtName in oDss.Keys)
                {
                    if (dtName == mainTableName)
                        continue;

                    //序: 非主表的行按 rcId 挂到主表记录下, 找不到主表记录的行不输出
                    using (CLDBCommon.IESRecordset subRs = oDss[dtName])
                    {
                        while (!subRs.eof)
                        {
                            string rcId = subRs.get_fieldsText(RcIdFld, "");
                            _record theRec;
                            // A sub row whose rcId is "R1" goes under the record built from main
                            // row R1, in a _dt for this table created on the first such row. Rows
                            // with no matching main record are dropped.
                            if (byRcId.TryGetValue(rcId, out theRec))
                            {
                                _dt oDt = theRec.dts.Find(o => o.dtName == dtName);
                                if (oDt == null)
                                {
                                    oDt = new _dt();
                                    oDt.dtName = dtName;
                                    theRec.dts.Add(oDt);
                                }
                                _data oData = new _data();
                                ReadFlds(subRs, dtName, RcIdFld, oData, fileFlds, ref sPicNos, ref sLinkNos, sPicFlds, sLinkFlds);

                                oDt.datas.Add(oData);
                            }

                            subRs.MoveNext();
                        }
                    }
                }

                // tmpDir is assigned before FillFileNames runs, so the finally block removes the
                // directory even if resolution throws.
                if (fileFlds.Count > 0) {
                    tmpDir = MakeTempDir();
                     FillFileNames(fileFlds, sPicNos, sLinkNos, tmpDir);
                }

                // pageNo is echoed as requested, and total comes from the query rather than from
                // the number of records.
                return McpResult.Ok(s_hint).Set("pageNo", pageNo).Set("total", totalCount).Set("records", records);
            }
            catch (Exception x)
            {
                return McpResult.Err(999, x.Message + "（查询表单数据）", s_hint);
            }
            finally
            {
                // Deletes the directory and everything written into it.
                if (Directory.Exists(tmpDir))
                    Directory.Delete(tmpDir, true);
            }
        }

        /// <summary>
        /// 返回"自定义查询"的数据(只读).
        ///
        /// 与 GetReportData 的不同:
        ///   - 字段别名、图片/附件字段取自自定义查询的 Flds / SubTabs.
        ///   - cond 是 cond[] 数组 {name,op,value,value1}.
        ///   - 关联表的行按关联键分组, 挂到关联键相同的主表记录下.
        /// </summary>
        [McpAuth]
        [HttpPost]
        public async Task<McpResult> GetQryData()
        {
            string s_hint = NewHint();
            Dictionary<string, string> jsonPs = await ReadJsonBody();
            string s_qryName = (GetParam(jsonPs, "qryName") ?? "").Trim();
            if (s_qryName.Length == 0)
                return McpResult.Err(106, McpResult.Text(106), s_hint);

            string outerFields = GetParam(jsonPs, "outerFields") ?? "";
            string orderBy = GetParam(jsonPs, "orderBy") ?? "";
            int pageSize = ToInt(GetParam(jsonPs, "pageSize"), 0);
            int pageNo = ToInt(GetParam(jsonPs, "pageNo"), 0);
            // cond is deserialised straight into the query's own condition type. Invalid JSON
            // means no conditions.
            List<CESType_ESQryCond> conds = ParseQryConds(GetParam(jsonPs, "cond"));
            string tmpDir = "";
            try
            {
                ESQryRepo oQ = new ESQryRepo();
                oQ.Connect(McpSt());
                // A query that is not found gives error 111. Menu read permission on the query's
                // Id is checked next.
                cESQry oQry = oQ.GetOne(s_qryName, true, 0, false);
                if (oQry == null)
                    return McpResult.Err(111, McpResult.Text(111), s_hint);

                // 序: 菜单权限(菜单的 ItmType 必须含 R)
                if (!HasMenuPerm(oQry.Id.ToString(), "R"))
                    return McpResult.Err(202, McpResult.Text(202), s_hint);

                // Same paging limits as GetReportData, except that paging is turned off only when
                // pageNo is exactly 0; a negative pageNo keeps pageSize.
                if (pageSize <= 0) pageSize = 50;
                if (pageSize > 100) return McpResult.Err(108, McpResult.Text(108), s_hint);
                if (pageNo == 0) pageSize = 0;//不分页

                int totalCount = 0;
                cESDbQueryRepo oDbq = new cESDbQueryRepo();
                oDbq.Connect(McpSt());
                // queryIdFilter receives "table.field" names that must not be output. joinMainFlds
                // receives, per join table, a map from main-table field to join-table field.
                List<string> queryIdFilter = new List<string>(); //不输出的字段(表名.字段)
                Dictionary<string, Dictionary<string, string>> joinMainFlds = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase); //关联表 -> {主表字段: 关联表字段}
                var oDss = oDbq.GetQryData(oQry, conds, outerFields, orderBy, pageSize, pageNo, ref totalCount, ref queryIdFilter, ref joinMainFlds);
                if (oDss == null)
                    return McpResult.Err(999, oDbq.ErrDescription, s_hint);

                var records = new List<ResponeQryData._record>();
                // For each main record, the join-key value it expects from each join table.
                var subByKey = new Dictionary<ResponeQryData._record, Dictionary<string, string>>(); //主表记录 -> {关联表: 关联键值}
                // For each join table, its rows grouped by join-key value.
                var joinData = new Dictionary<string, Dictionary<string, List<ResponeQryData._data>>>(StringComparer.OrdinalIgnoreCase); //关联表 -> {关联键值: 行}
                List<KeyValuePair<ResponeQryData._fld, string>> fileFlds = new List<KeyValuePair<ResponeQryData._fld, string>>();//序: 图片/附件字段及其数据库存值
                string sPicNos = "",sLinkNos="";

                foreach (string dtName in oDss.Keys)
                {
                    // The main table is the one named in oQry.Ds; other tables take their field
                    // definitions from the matching SubTabs entry.
                    bool isMain = dtName == oQry.Ds.DtName;
                    cESQryFlds oFlds = isMain ? oQry.Flds : oQry.SubTabs.FirstOrDefault(t => t.DtName == dtName).Flds;

                    // Maps a field name to its output name: the alias, or the field name when the
                    // alias is empty.
                    var fldMap = oFlds.ToDictionary(t => t.FldName,
                                      t => string.IsNullOrEmpty(t.Alias) ? t.FldName : t.Alias,
                                      StringComparer.OrdinalIgnoreCase);

                    // Picture and file fields are identified from the query definition's base
                    // types, not from the recordset.
                    List<string> PicFldNames = oFlds.Where(t => t.BaseType == CESEnum_BaseType.Image).Select(t=>t.FldName).ToList();
                    List<string> LinkFldNames = oFlds.Where(t => t.BaseType == CESEnum_BaseType.File).Select(t=>t.FldName).ToList();

                    if (!isMain)
                        joinData.Add(dtName, new Dictionary<string, List<ResponeQryData._data>>(StringComparer.OrdinalIgnoreCase));

                    using (CLDBCommon.IESRecordset oRs = oDss[dtName])
                    {
                        //序: 主表有要输出的字段时才给记录挂主表 _dt
                        bool hasOutFld = false;
                        // Checks whether the main recordset has any column besides _rowNum and the
                        // filtered ones. If it has none, each main row still yields a record,
                        // which anchors its join rows, but carries no main _dt.
                        if (isMain)
                        {
                            for (int i = 0; i < oRs.fieldCount; i++)
                            {
                                string sName = oRs.get_fieldName(i);
                                if (!string.Equals(sName, "_rowNum", StringComparison.OrdinalIgnoreCase) && !queryIdFilter.Contains(dtName + "." + sName, StringComparer.OrdinalIgnoreCase))
                                {
                                    hasOutFld = true;
                                    break;
                                }
                            }
                        }

                        while (!oRs.eof)//row
                        {
                            var oData = new ResponeQryData._data(); //行

                            if (isMain)
                            {
                                var row = new ResponeQryData._record();
                                records.Add(row);

                                if (hasOutFld)
                                {
                                    var oDt = new ResponeQryData._dt();
                                    oDt.dtName = string.IsNullOrEmpty(oQry.Ds.Alias) ? oQry.Ds.DtName : oQry.Ds.Alias;
                                    row.dts.Add(oDt);
                                    oDt.datas.Add(oData);
                                }

                                //序: 记下这一行对每个关联表的关联键值
                                var oQids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                subByKey.Add(row, oQids);
                                // The main row's key for a join table joins the main-field values
                                // with "_". With the map {A: X, B: Y} and a main row A=1, B=2 the
                                // key is "1_2".
                                foreach (var dtName2 in joinMainFlds.Keys) //表名
                                {
                                    oQids.Add(dtName2, string.Join("_", joinMainFlds[dtName2].Keys.Select(t => oRs.get_fields(t, "").ToString())));
                                }
                            }
                            else
                            {//关联表行按关联键值分组
                                string sKey;
                                // A join row's key joins the mapped join-field values in the same
                                // key order, so X=1, Y=2 also gives "1_2" and matches. Tables
                                // without a mapping use "", which main rows also look up, so such
                                // rows go under every record.
                                if (!joinMainFlds.ContainsKey(dtName))
                                    sKey = "";
                                else
                                     sKey = string.Join("_", joinMainFlds[dtName].Keys.Select(t =>oRs.get_fields(joinMainFlds[dtName][t],"").ToString()));

                                if (!joinData[dtName].ContainsKey(sKey))
                                    joinData[dtName].Add(sKey, new List<ResponeQryData._data>());
                                joinData[dtName][sKey].Add(oData);
                            }

                            for (int i = 0; i < oRs.fieldCount; i++)
                            {
                                // Column names are normalised through GetSysFldNameIgnoreCase
                                // before filtering, alias lookup and file-field checks.
                                var fldName = SqlHelper.GetSysFldNameIgnoreCase(oRs.get_fieldName(i));
                                if (string.Equals(fldName, "_rowNum", StringComparison.OrdinalIgnoreCase)) continue; // 行号列不输出
                                if (queryIdFilter.Contains(dtName + "." + fldName, StringComparer.OrdinalIgnoreCase))
                                    continue;
                                CLDBCommon.ESDataTypes dataType = oRs.get_fieldType(i);
                                // GetV turns the raw value into text according to its data type,
                                // for example a non-numeric integer becomes "0".
                                var data = GetV(oRs.get_fields(i, null), dataType);
                                //序: 优先用 qryFld.Alias(未设 → FldName)
                                var fillName = fldMap.ContainsKey(fldName) ? fldMap[fldName] : fldName;

                                var fld= new ResponeQryData._fld();
                                fld.fldName = fillName;
                                fld.value = data;
                                // fldType is derived from the recordset column type, not from the
                                // query definition.
                                fld.fldType = (int)DBHelper.DataType2BaseType(dataType);
                                oData.flds.Add(fld);

                                bool bPic= PicFldNames.Contains(fldName), bLink= LinkFldNames.Contains(fldName);
                                if (bPic|| bLink)
                                {
                                    // The field object is kept with its stored value, so its
                                    // fileName and value can be replaced after the files are
                                    // fetched. Empty values are kept but add no numbers.
                                    fileFlds.Add(new KeyValuePair<ResponeQryData._fld, string>(fld,data??""));
                                    if(!string.IsNullOrEmpty(data))
                                    {
                                        // Non-empty stored values are collected into
                                        // comma-separated number lists for one bulk fetch each.
                                        if (bPic) Pubfunc.f_appItemToList(data, ref sPicNos,",");
                                        if (bLink) Pubfunc.f_appItemToList(data, ref sLinkNos, ",");
                                    }
                                }

                            }
                            oRs.MoveNext();
                        }
                    }
                }

                //关联表的行按关联键值挂到主表记录下
                foreach(var fc in subByKey.Keys)
                {
                    // For each main record, every non-main table is visited and its rows are
                    // attached when the record's key for that table has a group.
                    foreach (var dtName in oDss.Keys)
                    {
                        if (dtName == oQry.Ds.DtName)
                            continue;
                         string mapKey = subByKey[fc].ContainsKey(dtName)? subByKey[fc][dtName] : "";

                        // The same _data objects go to every main record that shares a key, so
                        // identical rows can appear under several records.
                        if (joinData[dtName].ContainsKey(mapKey))
                        {
                            var oDt = new ResponeQryData._dt();
                            var oQryJoin = oQry.SubTabs.FirstOrDefault(t=>t.DtName==dtName);
                            // The output table name is the join table's alias when set, else its
                            // table name.
                            oDt.dtName =string.IsNullOrEmpty( oQryJoin.Alias) ? oQryJoin.DtName : oQryJoin.Alias;
                            fc.dts.Add(oDt);
                            oDt.datas.AddRange(joinData[dtName][mapKey]);
                        }
                    }
                }

                // File fields are resolved only when any were collected. The finally block removes
                // tmpDir afterwards.
                if (fileFlds.Count > 0)
                {
                    tmpDir = MakeTempDir();
                    FillQryFileNames(fileFlds, sPicNos, sLinkNos, tmpDir);
                }

                return McpResult.Ok(s_hint).Set("pageNo", pageNo).Set("total", totalCount).Set("records", records);
            }
            catch (Exception x)
            {
                return McpResult.Err(999, x.Message + "（执行自定义查询）", s_hint);
            }
            finally
            {
                if (Directory.Exists(tmpDir))
                    Directory.Delete(tmpDir, true);
            }
        }

        /// <summary>
        /// 新建表单: records[] 每条 record 新建一张单据.
        /// 先校验表/字段均存在、主表只有一行、不含图片/附件, 再逐条保存; 返回成功条数及第一张单据的编号.
        /// </summary>
        [McpAuth]
        [HttpPost]
        public async Task<McpResult> NewForm()
        {
            string s_hint = NewHint();
            Dictionary<string, string> jsonPs = await ReadJsonBody();
            string s_rtName = (GetParam(jsonPs, "rtName") ?? "").Trim();
            if (s_rtName.Length == 0)
                return McpResult.Err(106, McpResult.Text(106), s_hint);

            // An absent, empty or invalid records JSON gives error 106 before anything is looked
            // up.
            List<_record> records = ParseRecords(GetParam(jsonPs, "records"));
            if (records.Count == 0)
                return McpResult.Err(106, McpResult.Text(106), s_hint);

            try
            {
                // Lookup, validation and every save run under the process-wide lock, so two
                // NewForm calls never interleave.
                lock (McpEsmLock)
                {
                    cTmpRepo oTmp = new cTmpRepo();
                    oTmp.Connect(McpSt());
                    cTmp oBo = oTmp.GetOne(s_rtName, CESEnum_KeyName.rtName);
                    if (oBo == null)
                        return McpResult.Err(109, McpResult.Text(109), s_hint);

                    // The token user needs the create ACL (t_c) on the template; otherwise error
                    // 202.
                    if (!HasAuth(oBo.RtId, Enum_TmpAcl.t_c))
                        return McpResult.Err(202, McpResult.Text(202), s_hint);

                    ESRtTableRepo oRttRepo = new ESRtTableRepo();
                    oRttRepo.Connect(McpSt());
                    // The structure here comes from ESRtTableRepo, not from the cESM path used by
                    // the read endpoints.
                    ESRtTables oRtts = oRttRepo.GetAll(oBo.RtId, true, false, false, false);
                    if (oRtts == null || oRtts.Count == 0)
                        return McpResult.Err(206, McpResult.Text(206), s_hint);

                    string mainTableName = "";
                    // The main table is the first table whose Style is Main. If there is none,
                    // mainTableName stays "" and the single-row check below is skipped.
                    foreach (ESRtTable oRtt in oRtts)
                    {
                        if (oRtt.Style == CESEnum_TabStyle.Main)
                        {
                            mainTableName = oRtt.Name;
                            break;
                        }
                    }

                    //序: 先整体校验, 有错一条都不保存
                    foreach (_record rec in records)
                    {
                        // All records are checked before any is saved, so one bad table or field
                        // name rejects the whole request.
                        foreach (_dt oDt in rec.dts)
                        {
                            // Table and field names are looked up through Item by name. An unknown
                            // name ends validation with error 999.
                            ESRtTable oRtt = oRtts.Item(oDt.dtName);
                            if (oRtt == null)
                                return McpResult.Err(999, string.Format("数据表 {0} 不存在", oDt.dtName), s_hint);

                            // For example, a second record that gives the main table two rows
                            // fails with a message naming record 2 and 2 rows.
                            if (mainTableName.Length > 0 && string.Equals(oRtt.Name, mainTableName, StringComparison.OrdinalIgnoreCase) && oDt.datas.Count > 1)
                                return McpResult.Err(106, string.Format("主表 {0} 只能有一行数据，第 {1} 条 record 给了 {2} 行", mainTableName, records.IndexOf(rec) + 1, oDt.datas.Count), s_hint);

                            foreach (_data oData in oDt.datas)
                            {
                                foreach (_fld oFld in oData.flds)
                                {
                                    if (oRtt.Fields.Item(oFld.fldName) == null)
                                        return McpResult.Err(999, string.Format("{0} 不是有效的字段", oFld.fldName), s_hint);
                                    // A non-empty fileName is rejected, since only plain field
                                    // values can be saved here.
                                    if (!string.IsNullOrEmpty(oFld.fileName))
                                        return McpResult.Err(999, "新建表单不支持图片/附件字段（fileName 必须为空）：" + oFld.fldName, s_hint);
                                }
                            }
                        }
                    }

                    // One book connection serves all records. oSt carries the token's database.
                    ESWebBook oBook = new ESWebBook();
                    CESTypeConnState oSt = McpSt();
                    oBook.connect(oSt);
                    int count = 0;
                    string sErr = "";
                    string firstCaseNo = "";
                    foreach (_record rec in records)
                    {
                        //字段 Id -> 值(多行时按行依次追加)
                        Dictionary<string, ArrayList> values = new Dictionary<string, ArrayList>();
                        // values is keyed by field Id. A detail table with two rows giving Qty 3
                        // and 5 yields values[QtyId] = ["3", "5"] in row order, and a null value
                        // is stored as "".
                        foreach (_dt oDt in rec.dts)
                        {
                            ESRtTable oRtt = oRtts.Item(oDt.dtName);
                            foreach (_data oData in oDt.datas)
                            {
                                foreach (_fld oFld in oData.flds)
                                {
                                    ESRtField oRtf = oRtt.Fields.Item(oFld.fldName);
                                    string sVal = oFld.value ?? "";
                                    string sFldId = oRtf.Id.ToString();
                                    if (values.ContainsKey(sFldId))
                                        values[sFldId].Add(sVal);
                                    else
                                    {
                                        ArrayList al = new ArrayList();
                                        al.Add(sVal);
                                        values.Add(sFldId, al);
                                    }
                                }
                            }
                        }

                        string caseNo = "";
                        // NewCase fills caseNo on success. A failure does not stop the loop, so
                        // records saved before or after it stay saved.
                        if (!oBook.NewCase(oSt.db, oBo.RtId, McpUser.es_uid, ref caseNo, values, 0, false, false, true, 0))
                        {
                            // Each failure adds "record N: error text" to sErr, with "|" between
                            // entries.
                            Pubfunc.f_appItemToList(string.Format("第 {0} 条数据保存出错：{1}", records.IndexOf(rec) + 1, oBook.errDesc()), ref sErr, "|");
                        }
                        else
                        {
                            count++;
                            // firstCaseNo comes from the first record that saved, not necessarily
                            // record 1.
                            if (count == 1 && !string.IsNullOrEmpty(caseNo))
                                firstCaseNo = caseNo;
                        }
                    }

                    // With any failure the result is error 999, but it still reports how many
                    // records saved and the first case number.
                    if (!string.IsNullOrEmpty(sErr))
                        return McpResult.Err(999, sErr, s_hint).Set("count", count).Set("caseNo", firstCaseNo);
                    return McpResult.Ok(s_hint).Set("count", count).Set("caseNo", firstCaseNo);
                }
            }
            catch (Exception x)
            {
                return McpResult.Err(999, x.Message + "（新建表单）", s_hint);
            }
        }

        #endregion

        #region 帮手 --------------------------------------------------------

        /// <summary>取模板的表/字段结构(cESM.GetBenchTmpTable), 串行执行; 失败返回 null 并记下错误.</summary>
        private ESRtTables GetTmpTablesForMcp(string rtId, int tId = 0)
        {
            // All cESM structure reads are serialised on McpEsmLock, the lock NewForm also holds.
            // An exception returns null without updating m_err.
            lock (McpEsmLock)
            {
                try
                {
                    ESRtTables oRtts = new ESRtTables();
                    cESM oEsm = new cESM();
                    oEsm.Connect(McpSt(), "", "");
                    cUserTmpAcl oAcl = new cUserTmpAcl();
                    // The structure is read for the token user with tId passed through. On a false
                    // result the cESM error is copied into m_err for the caller's message.
                    if (!oEsm.GetBenchTmpTable(ref oRtts, ref oAcl, rtId, McpUser.es_uid, null, tId, true, true))
                    {
                        m_err.SetError(oEsm.ErrInfo);
                        return null;
                    }
                    return oRtts;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>当前用户对菜单项 id 是否有 needFlag 权限(ItmType 含该标志).</summary>
        private bool HasMenuPerm(string id, string needFlag)
        {
            // An empty id never matches. A null menu list, no matching item, an empty ItmType or
            // any exception all mean no permission.
            if (string.IsNullOrEmpty(id))
                return false;
            try
            {
                cMenuRepo oMenu = new cMenuRepo();
                oMenu.Connect(McpSt());
                cMenus oMenus = oMenu.GetAll(McpUser.es_uid.ToString(), false, "1,2");
                if (oMenus == null)
                    return false;
                // The first item with the same id (ignoring case) decides.
                foreach (CESType_ESMenuItem item in oMenus)
                {
                    if (string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrEmpty(item.ItmType))
                            return false;
                        // The flag test is a case-insensitive substring check, so ItmType "cru"
                        // grants "R".
                        return item.ItmType.IndexOf(needFlag, StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>当前用户对模板 rtId 是否有 acl 权限.</summary>
        private bool HasAuth(string rtId, Enum_TmpAcl acl)
        {
            // The ACL check connects with the connection's webLocalDBKey. An error is echoed, but
            // the returned flag is still used as is.
            cESM oEsm = new cESM();
            oEsm.Connect(McpSt(), "", McpSt().webLocalDBKey);
            bool bOk = oEsm.GetTmpAcl_withUser(rtId, McpUser.es_uid, acl);
            if (oEsm.ErrNumber != 0)
                EchoError(oEsm);
            return bOk;
        }

        /// <summary>
        /// 找主表表名(Style==Main), 退化兜底第一张.
        /// </summary>
        private static string FindMainTable(ESRtTables oRtts)
        {
            // Returns the first table whose Style is Main. Without one, item 0 is used, which
            // callers only reach after checking that the collection is not empty.
            foreach (ESRtTable oRtt in oRtts)
            {
                if (oRtt.Style == CESEnum_TabStyle.Main) return oRtt.Name;
            }
            return oRtts.Item(0).Name;
        }

        /// <summary>
        /// cond[](name/op/value/value1) -> filterSetting XML. cond 为空则返回空串.
        /// refName: 加方括号的表名(按连接的数据库类型);
        /// dataType: 字段基础类型;
        /// op 不在允许列表内时按 "=", v1 / v2 原样传递(含 between 的 v1/v2).
        /// 找不到的表/字段跳过.
        /// </summary>
        private string BuildFilterXml(List<_cond> conds, ESRtTables oRtts)
        {
            if (conds == null || conds.Count == 0)
                return "";
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("filter");
            root.SetAttribute("op", "and");
            foreach (_cond oCond in conds)
            {
                ESRtTable tab = oRtts.Item(oCond.dtName);
                if (tab == null) continue;
                ESRtField fld = tab.Fields.Item(oCond.fldName);
                if (fld == null) continue;
                XmlElement c = doc.CreateElement("cond");
                 c.SetAttribute("op1", string.IsNullOrEmpty(oCond.op) || !Pubfunc.f_itemExists(oCond.op, McpParamOp, ",")?"=": oCond.op);
                c.SetAttribute("refName", SqlHelper.AddSquareBrackets(tab.Name, st.dbmsType));
                c.SetAttribute("dataType", ((int)fld.BaseType).ToString());
                c.SetAttribute("v1", oCond.value ?? "");
                c.SetAttribute("v2", oCond.value1 ?? "");
                c.SetAttribute("type", "0");
                c.SetAttribute("rtfId", fld.Id.ToString());
                c.SetAttribute("rttId", tab.Id.ToString());
                c.SetAttribute("rtfName", fld.RealName);
                c.SetAttribute("rtTName", tab.Name);
                root.AppendChild(c);
            }

            return root.OuterXml;
        }

        /// <summary>
        /// 读表单一行的各字段(跳过行号列与 rcId 字段); 图片/附件字段(sPicFlds/sLinkFlds 列出的 表名.字段)
        /// 的数据库存值存入 oFileFlds 并汇集编号.
        /// </summary>
        private void ReadFlds(CLDBCommon.IESRecordset oRs, string dtName, string sRcIdFld,
                              _data oData, List<KeyValuePair<_fld, string>> oFileFlds, ref string sPicNos, ref string sLinkNos,
                              string sPicFlds, string sLinkFlds)
        {
            // Every column except _rowNum and the rcId column is output. The rcId comparison
            // ignores case through ToLower.
            for (int i = 0; i < oRs.fieldCount; i++)
            {
                string fldName = oRs.get_fieldName(i);
                if (string.Equals(fldName, "_rowNum", StringComparison.OrdinalIgnoreCase)) continue; // 行号列不输出
                if ((fldName.ToLower() == sRcIdFld.ToLower()))
                    continue;
                CLDBCommon.ESDataTypes dataType = oRs.get_fieldType(i);
                var data = GetV(oRs.get_fields(i, null), dataType);
                var oFld = new _fld();

                oFld.fldName = fldName;
                oFld.value = data;
                oFld.fldType = (int)DBHelper.DataType2BaseType(dataType);
                oFld.fileName = "";
                oData.flds.Add(oFld);

                // Picture and attachment fields are listed as "table.field", such as "Main.Photo"
                // in "Main.Photo,Sub.Doc", and matched as whole comma-separated items.
                string sKey = dtName + "." + fldName;
                bool bPic = Pubfunc.ItemExists(sKey, sPicFlds, ",");
                bool bLink = Pubfunc.ItemExists(sKey, sLinkFlds, ",");
                if (!(bPic || bLink)) continue;
                // Every file field is recorded, even an empty one, so the same _fld can be updated
                // later. Only non-empty values add numbers to the lists.
                oFileFlds.Add(new KeyValuePair<_fld, string>(oFld, data ?? ""));
                if (string.IsNullOrEmpty(data)) continue;
                if (bPic) Pubfunc.f_appItemToList(data, ref sPicNos, ",");
                if (bLink) Pubfunc.f_appItemToList(data, ref sLinkNos, ",");
            }
        }

        /// <summary>cond[] 反序列化（空/不合法返回空列表, 与"没填 cond"等价）.</summary>
        private static List<_cond> ParseConds(string sJson)
        {
            // Empty input, a JSON null and invalid JSON all give an empty list, which means no
            // conditions.
            if (string.IsNullOrEmpty(sJson)) return new List<_cond>();
            try { return JsonConvert.DeserializeObject<List<_cond>>(sJson) ?? new List<_cond>(); } catch { return new List<_cond>(); }
        }

        /// <summary>records[] 反序列化（空/不合法返回空列表）.</summary>
        private static List<_record> ParseRecords(string sJson)
        {
            // An empty result makes NewForm answer with error 106.
            if (string.IsNullOrEmpty(sJson)) return new List<_record>();
            try { return JsonConvert.DeserializeObject<List<_record>>(sJson) ?? new List<_record>(); } catch { return new List<_record>(); }
        }

        /// <summary>自定义查询 cond[](name/op/value/value1) 反序列化（空/不合法返回空列表）.</summary>
        private static List<CESType_ESQryCond> ParseQryConds(string sJson)
        {
            if (string.IsNullOrEmpty(sJson)) return new List<CESType_ESQryCond>();
            try { return JsonConvert.DeserializeObject<List<CESType_ESQryCond>>(sJson) ?? new List<CESType_ESQryCond>(); } catch { return new List<CESType_ESQryCond>(); }
        }

        /// <summary>图片/附件临时落地目录(工作目录 + WebApiFile + 随机子目录).</summary>
        private string MakeTempDir()
        {
            // Builds the path <work dir>/WebApiFile/<Pubfunc.RandomNumberStr(10)>, so concurrent
            // requests use separate directories under the work directory.
            return DBHelper.GetKKWkDir(McpSt(), "") + Path.DirectorySeparatorChar + "WebApiFile" + Path.DirectorySeparatorChar + Pubfunc.RandomNumberStr(10);
        }

        /// <summary>把图片/附件编号解析为输出文件名(pic->{编号}+后缀, link->原文件名).</summary>
        private void FillFileNames(List<KeyValuePair<_fld, string>> fileFlds, string sPicNos, string sLinkNos, string sPath)
        {
            // After the files are fetched, each resolved field gets its file name and an empty
            // value. Unresolved fields keep the stored value and an empty fileName.
            LoadFileMaps(sPicNos, sLinkNos, sPath, out Dictionary<string, string> hPic, out Dictionary<string, string> hLink, out Dictionary<string, string> hLinkNames);
            foreach (KeyValuePair<_fld, string> item in fileFlds)
            {
                string s = PickFileName(item.Value, hPic, hLink, hLinkNames);
                if (s.Length == 0) continue;
                item.Key.fileName = s;
                item.Key.value = "";
            }
        }

        /// <summary>自定义查询的图片/附件编号解析为输出文件名.</summary>
        private void FillQryFileNames(List<KeyValuePair<ResponeQryData._fld, string>> fileFlds, string sPicNos, string sLinkNos, string sPath)
        {
            // Same resolution as FillFileNames for the custom-query field type, whose fileName is
            // not preset.
            LoadFileMaps(sPicNos, sLinkNos, sPath, out Dictionary<string, string> hPic, out Dictionary<string, string> hLink, out Dictionary<string, string> hLinkNames);
            foreach (KeyValuePair<ResponeQryData._fld, string> item in fileFlds)
            {
                string s = PickFileName(item.Value, hPic, hLink, hLinkNames);
                if (s.Length == 0) continue;
                item.Key.fileName = s;
                item.Key.value = "";
            }
        }

        /// <summary>批量落地图片(GetPicsToLocal)与附件(GetLinksToLocal), key 是编号.</summary>
        private void LoadFileMaps(string sPicNos, string sLinkNos, string sPath, out Dictionary<string, string> hPic, out Dictionary<string, string> hLink, out Dictionary<string, string> hLinkNames)
        {
            // The maps start empty, so PickFileName can look them up even when nothing is fetched.
            hPic = new Dictionary<string, string>();
            hLink = new Dictionary<string, string>();
            hLinkNames = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(sPicNos) && string.IsNullOrEmpty(sLinkNos))
                return;
            ESCasePic oPics = new ESCasePic();
            oPics.Connect(McpSt());
            if (!string.IsNullOrEmpty(sPicNos))
                hPic = oPics.GetPicsToLocal(sPicNos, sPath,true);
            if (!string.IsNullOrEmpty(sLinkNos))
                hLink = oPics.GetLinksToLocal(sLinkNos, sPath, hLinkNames); // hLinkNames: 编号 -> 编号_原文件名
        }

        /// <summary>取编号对应的输出文件名: 图片为 编号+后缀, 附件为去掉"编号_"前缀的原文件名; 未命中返空.</summary>
        private static string PickFileName(string sNo, Dictionary<string, string> hPic, Dictionary<string, string> hLink, Dictionary<string, string> hLinkNames)
        {
            // An empty number gives "", which leaves the field unchanged.
            if (string.IsNullOrEmpty(sNo)) return "";
            if (hPic.ContainsKey(sNo))
                return sNo + Pubfunc.GetFileExtend(hPic[sNo], true); // 根据落地文件名确定扩展名
            if (hLink.ContainsKey(sNo))
            {
                var s = hLinkNames.ContainsKey(sNo) ? hLinkNames[sNo] : "";
                if (string.IsNullOrEmpty(s))
                    return sNo;
                // With hLinkNames["123"] = "123_report.pdf" this returns "report.pdf". Without a
                // name entry it returns the bare number "123".
                return s.Replace(sNo + "_", "");
            }
            return "";
        }

        /// <summary>
        /// 原始值按数据类型标准化:
        /// 文本 -> string; 整数/小数 -> 非数字填 0; 日期/时间 -> yyyy-MM-dd HH:mm:ss;
        /// 空值 -> 类型默认. 其它类型按原样 ToString.
        /// </summary>
        private string GetV(object v, CLDBCommon.ESDataTypes dataType)
        {
            // Every result ends up as text. An int "12" gives "12", an int "abc" or null gives
            // "0", a date value gives "yyyy-MM-dd HH:mm:ss", and a string not recognised as a date
            // passes through unchanged.
            switch (dataType)
            {
                case CLDBCommon.ESDataTypes.VbString:
                    if (v == null) v = "";
                    break;
                case CLDBCommon.ESDataTypes.VbInt:
                    if ((v == null) || (v is string && !Pubfunc.IsNumeric(v.ToString()))) v = 0;
                    else v = Convert.ToInt32(v);
                    break;
                case CLDBCommon.ESDataTypes.VbDouble:
                    if ((v == null) || (v is string && !Pubfunc.IsNumeric(v.ToString()))) v = 0;
                    else v = Convert.ToDouble(v);
                    break;
                case CLDBCommon.ESDataTypes.VbDateTime:
                    // An empty date stays "". A date that IsDate accepts but Convert.ToDateTime
                    // rejects also becomes "".
                    if (v == null || string.IsNullOrEmpty(v.ToString()))
                    {
                        v = "";
                    }
                    else if (Pubfunc.IsDate(v.ToString()))
                    {
                        try { v = Convert.ToDateTime(v).ToString("yyyy-MM-dd HH:mm:ss"); }
                        catch { v = ""; }
                    }
                    else
                        v = v.ToString();//非日期格式原样输出
                    break;
                default:
                    if (v == null) v = ""; else v = v.ToString();
                    break;
            }
            return v.ToString();
        }


        /// <summary>
        /// cond[](name/op/value/value1) -> rcWhere(所有条件) + dataWhere(filterData==1 的条件), 按表名分组并以 and 连接;
        /// 条件格式: [表].[字段] op N'v' / between N'v1' and N'v2', like 前后加 %.
        /// </summary>
        private void GetWhere(List<_cond> conds, ref Dictionary<string, string> rcWhere, ref Dictionary<string, string> dataWhere)
        {
            // Two conditions on table Main, Amount > 100 and Name like ab, produce
            // "[Main].[Amount] > N'100' and [Main].[Name] like N'%ab%'", with values as returned
            // by Pubfunc.Instead and brackets chosen by the DBMS type. between becomes "...
            // between N'v1' and N'v2'".
            if (conds == null || conds.Count == 0)
                return;
            string sOp, sItem, sThis;
            foreach (_cond oCond in conds)
            {
                sOp = oCond.op;
                if (string.IsNullOrEmpty(sOp) || !Pubfunc.f_itemExists(sOp, McpParamOp, ",")) sOp = "=";
                // Both dictionaries get an entry for every table named in a condition, so
                // dataWhere can hold empty strings for tables with no filterData conditions.
                if (!rcWhere.ContainsKey(oCond.dtName))
                    rcWhere.Add(oCond.dtName, "");
                if (!dataWhere.ContainsKey(oCond.dtName))
                    dataWhere.Add(oCond.dtName, "");

                CESTypeConnState oSt = McpSt();
                string lq = SqlHelper.LeftSquareBrackets(oSt.dbmsType).ToString();
                string rq = SqlHelper.RightSquareBrackets(oSt.dbmsType).ToString();
                //表名/字段名里的右括号加倍, 不能跳出括号
                string sDt = (oCond.dtName ?? "").Replace(rq, rq + rq);
                string sFldName = (oCond.fldName ?? "").Replace(rq, rq + rq);

                // The operator is compared in lower case, so "BETWEEN" and "Like" get the special
                // forms while keeping their written spelling elsewhere.
                if (sOp.ToLower() == "between")
                    sItem = string.Format("{4}{0}{5}.{4}{1}{5} between N'{2}' and N'{3}'", sDt, sFldName, Pubfunc.Instead(oCond.value, 1), Pubfunc.Instead(oCond.value1, 1), lq, rq);
                else
                    sItem = string.Format("{5}{0}{6}.{5}{1}{6} {2} N'{3}{4}{3}'", sDt, sFldName, sOp, sOp.ToLower() == "like" ? "%" : "", Pubfunc.Instead(oCond.value, 1), lq, rq);

                sThis = rcWhere[oCond.dtName];
                Pubfunc.f_appItemToList(sItem, ref sThis, " and ");
                rcWhere[oCond.dtName] = sThis;

                // Only conditions with filterData 1 are also copied into dataWhere.
                if (oCond.filterData == 1)
                {
                    sThis = dataWhere[oCond.dtName];
                    Pubfunc.f_appItemToList(sItem, ref sThis, " and ");
                    dataWhere[oCond.dtName] = sThis;
                }
            }
        }

        /// <summary>登录 2 的核心(两个入口共用): loginGrp 固定 3.</summary>
        private McpResult DoLogin2(string uid, string pw, string db, string verCode, string resource,
                                   int expiresIn, string clientId, string clientName, int verifyLevel = 0)
        {
            string s_hint = NewHint();
            uid = (uid ?? "").Trim();
            db = (db ?? "").Trim();
            clientId = (clientId ?? "").Trim();
            clientName = (clientName ?? "").Trim();
            // uid and db are required. An empty password is passed on to the login.
            if (uid.Length == 0 || db.Length == 0)
                return McpResult.Err(106, McpResult.Text(106), s_hint);

            try
            {
                //序: 重新登录时先释放上一次的连接
                if (IsLogin)
                    ReleaseConnNoSessionAbandon();

                //序: verifyLevel 为 0 时按密码前缀 sm3:/md5:/plain: 判定加密方式并去掉前缀
                if (verifyLevel == 0)
                {
                    // With verifyLevel 0 the password prefix picks the level and is stripped:
                    // "sm3:abc" gives "abc" at level 3, "md5:abc" gives level 1, and "plain:abc"
                    // gives level 0. Without a prefix the password stays unchanged at level 0.
                    if (pw.StartsWith("sm3:"))
                    {
                        pw = pw.Substring(4);
                        verifyLevel = 3;
                    }
                    else if (pw.StartsWith("md5:"))
                    {
                        pw = pw.Substring(4);
                        verifyLevel = 1;
                    }
                    else if (pw.StartsWith("plain:"))
                    {
                        pw = pw.Substring(6);
                        verifyLevel = 0;
                    }
                }
				    
                // Performs the login on the current session and connection with the decoded level.
                // Any nonzero ret stops the method before a token is made.
                ApiResult apiResult = _ESWebLogin(uid, pw, db,
                    verifyLevel,
                    "",
                    false //reLogin
                    ,false  //bigGroup
                    ,3 //loginGrp: 固定 3
                    ,true
                    );

				//序: 密码加密方式不匹配的两种错误统一提示
				if (apiResult.ret == -1)
				{
					// Errors 19 and 20 after ret -1 are reported as error 106 with one message.
					// Other failures return the login's own message as 999.
					if (m_err.ErrNumber == 19 || m_err.ErrNumber == 20)
						return McpResult.Err(106, "（密码加密方式不匹配）", s_hint);
				}
				if (apiResult.ret != 0)
                    return McpResult.Err(999, apiResult.msg , s_hint);

                // The .NET session id goes into the token's dotnetSesId and is also returned as
                // sessionId.
                string sesId = Session.Id();//会话标识

                //然后创建一个JWT

                //1️⃣ 取 Token 有效期
                if (expiresIn <= 0)
                {
                    // 默认 7200 秒 = 2 小时
                    expiresIn = ToInt(Util.GetSetting("McpTokenExpiresIn", "7200"), 7200);
                }

                //3️⃣ 防呆限制
                // 最小 60 秒（1分钟）
                if (expiresIn < 60)
                    expiresIn = 60;

                // 最大 86400 秒（24小时）
                if (expiresIn > 86400)
                    expiresIn = 86400;

                string sIssuer = Util.GetSetting("McpIssuer", "");
                if (string.IsNullOrEmpty(sIssuer))
                {
                    sIssuer = GetHostUrl();
                }
                // A resource given in the request overrides McpResource as the audience.
                string sResource = !string.IsNullOrEmpty(resource) ? resource : Util.GetSetting("McpResource", "");

                long iat = McpTime.ToUnixTime(DateTime.Now);
                long exp = iat + expiresIn;

                // Identity, roles and scopes come from the login info the connection holds after
                // _ESWebLogin, and es_db from st.db. A new database therefore needs a new login.
                var oli = thisConn.m_stateForBradeTix.loginInfo;
                List<string> lRoles = BaseApiController.GetRoles(oli);
                List<string> lScopes = BaseApiController.GetScopes(oli);
                // ".AspNetCore.Session" is ASP.NET Core's default session cookie name.
                // McpSessionCookieName can override the name reported to the client.
                string sesCookieName =  ".AspNetCore.Session";

                string sToken = JwtHelper.CreateToken(new McpJwtUser
                {
                    iss = sIssuer,  //发令单位,写SSO服务器
                    aud = sResource, //接受服务器
                    sub = oli.userLogin, //Self Unique ID 用登陆名可免去查表
                    es_uid = oli.userId,
                    es_db = st.db, //显式维护Db,登陆成功后不变,如果要变需重新登陆
                    scope = string.Join(" ", lScopes.ToArray()), //OAuth2 规范里 scope 是空格分隔字符串
                    iat = iat,
                    exp = exp,

                    jti = Guid.NewGuid().ToString("N"),
                    dotnetSesId = sesId,
                    es_name = oli.userName,
                    es_roles = lRoles.ToArray(),
                    client_id = clientId,
                    client_name = clientName
                });

                //4️⃣ 返回 token + expires_in
                return McpResult.Ok(s_hint)
                    .Set("access_token", sToken)
                    .Set("token_type", "Bearer")
                    .Set("expires_in", expiresIn)
                    .Set("expires_at", exp)
                   .Set("sessionId", Session.Id())

                   .Set("sessionCookieName", Util.GetSetting("McpSessionCookieName", sesCookieName))
                   //附带用户信息, 与 WhoAmI 的 data 同构
                   .Set("data", new
                    {
                        uid = oli.userId,
                        loginName = oli.userLogin,
                        name = oli.userName,
                        db = st.db,
                        roles = lRoles,
                        isAdmin = oli.isAdmin,
                        clientId = clientId,
                        clientName = clientName,
                        scopes = lScopes
                    });
            }
            catch (Exception x)
            {
                ReleaseConnNoSessionAbandon(); //登录失败不签发 token,关掉已建会话连接
                return McpResult.Err(999, x.Message, s_hint);
            }
        }

        /// <summary>
        /// The token user is whatever the request stored under "McpJwtUser". The as-cast gives null
        /// when the item is absent or of another type.
        /// </summary>
        private McpJwtUser McpUser => HttpContext.Items["McpJwtUser"] as McpJwtUser;

        /// <summary>
        /// 取静态连接状态的副本, 并把 db 改成 token 的 es_db 库.
        /// </summary>
        private CESTypeConnState McpSt()
        {
            // The static connection is created lazily, as in LoginBySes. db is overwritten with
            // the token's es_db before returning, and stays as it is when there is no token user
            // or its es_db is empty.
            CESTypeConnState oSt = StateManager.StaticConn;
            if (oSt.assigned == 0)//  没建立连接,主动建立
            {
                StateManager.GetStaticConn();
                oSt = StateManager.StaticConn;
            }
            McpJwtUser u = McpUser;
            if (u != null && !string.IsNullOrEmpty(u.es_db))
                oSt.db = u.es_db;
            return oSt;
        }

        /// <summary>
        /// 读 POST 的 JSON body (Content-Type 含 json 时), 顶层属性转为字符串字典.
        /// key 不区分大小写. 非 JSON 或出错时返回空字典(由调用方 GetParam 走 form/query 兜底).
        /// </summary>
        private async Task<Dictionary<string, string>> ReadJsonBody()
        {
            // Keys ignore case, so "RtName" and "rtName" read the same value.
            Dictionary<string, string> ps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Only a Content-Type containing "json", such as "application/json;
                // charset=utf-8", is read. Form or query posts get an empty dictionary.
                string cType = Convert.ToString(Request.Headers["Content-Type"]) ?? "";
                if (string.IsNullOrEmpty(cType) || cType.IndexOf("json", StringComparison.OrdinalIgnoreCase) < 0)
                    return ps;

                string body;
                // The body is read once as UTF-8 to its end.
                using (var reader = new StreamReader(Request.req.Body, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }
                if (string.IsNullOrEmpty(body)) return ps;

                // A body whose top level is not an object makes JObject.Parse throw, and the
                // exception leaves the dictionary empty.
                JObject jo = JObject.Parse(body);
                foreach (JProperty jp in jo.Properties())
                {
                    // Null properties are skipped, so GetParam falls back for them. A number 20
                    // becomes "20", true becomes "true", and an array becomes compact JSON text
                    // that ParseRecords or ParseConds deserialise again.
                    JToken v = jp.Value;
                    if (v == null || v.Type == JTokenType.Null)
                        continue;
                    //字符串按原样, 其余(数字/布尔/对象/数组)用 JSON 文本
                    ps[jp.Name] = v.Type == JTokenType.String ? (string)v : v.ToString(Newtonsoft.Json.Formatting.None);
                }
            }
            catch
            {
                // 解析失败: 由调用方 GetParam 走 form/query 兜底
            }

            return ps;
        }

        /// <summary>参数先看 JSON body, 找不到再 form/query.</summary>
        private string GetParam(Dictionary<string, string> jsonPs, string name)
        {
            // An empty string in the JSON counts as absent and falls back to Request[name]. The
            // result is never null, because "" replaces a null lookup.
            string v = null;
            if (jsonPs != null && jsonPs.ContainsKey(name))
                v = jsonPs[name];
            if (!string.IsNullOrEmpty(v)) return v;
            return Request[name] ?? "";
        }

        #endregion
    }
}
