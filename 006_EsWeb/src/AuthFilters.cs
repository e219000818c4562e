/*
 * Guards web API actions and shapes JSON replies. McpResult collects an error code, message, hint
 * and any extra properties added through Set, and writes them out as one JSON object.
 * JwtAuthFilter and AuthAttribute both read the ConnInfo stored in the HTTP session. When a check
 * fails, each sets an ApiResult with ret -2403 and HTTP 403 as the filter result. AuthAttribute
 * keeps that ConnInfo in an AsyncLocal so its protected helpers can reuse it later in the same
 * request flow, and so can TmpDgnAttribute, which builds on it. TmpDgnAttribute runs the base
 * check first, then limits access to design objects by the request's rtId.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ESBasic;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using EsWeb.Controllers;
using EsWeb.Utility;
using EsWeb.Models;

namespace EsWeb
{
    /// <summary>
    /// MCP 统一返回体
    /// </summary>
    public class McpResult : ActionResult
    {
        public int errcode;
        public string errmsg = "ok";
        public string hint;
        /// <summary>
        /// Holds the extra properties added by Set. ToJson copies them after the three fixed
        /// fields, so an extra named "errcode", "errmsg" or "hint" replaces that field in the
        /// output.
        /// </summary>
        readonly JObject _ext = new JObject();

        public McpResult Set(string name, object value)
        {
            // A null value is stored as an explicit JSON null, so the key still appears. Other
            // values are converted with the default JSON serializer. Returning this allows
            // chaining, e.g. Ok("done").Set("total", 3).
            _ext[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            return this;
        }

        public static McpResult Ok(string hint)
        {
            return new McpResult { errcode = 0, errmsg = "ok", hint = hint };
        }

        public static McpResult Err(int errcode, string errmsg, string hint = "")
        {
            // A null message or hint becomes an empty string, so ToJson writes strings for both.
            return new McpResult { errcode = errcode, errmsg = errmsg ?? "", hint = hint ?? "" };
        }

        /// <summary>
        /// 错误码 → 文案
        /// </summary>
        public static string Text(int errcode)
        {
            // Codes 200 to 208 have fixed texts here. Any other code falls back to the
            // controller's shared errCodeDic, and a code found in neither yields text such as
            // "errcode=999".
            switch (errcode)
            {
                case 200: return "缺少 token / 未登录";
                case 201: return "token 无效或已过期";
                case 202: return "权限不足";
                case 203: return "应用不存在或当前用户无权访问";
                case 204: return "用户不存在或已停用";
                case 205: return "用户在当前应用无数据权限";
                case 206: return "模板结构不可读";
                case 207: return "ES 连接数已达上限，请稍后重试";
                case 208: return "登录会话已过期，请重新登录";
                default:
                    return WebApiBaseController.errCodeDic.ContainsKey(errcode)
                        ? WebApiBaseController.errCodeDic[errcode]
                        : "errcode=" + errcode;
            }
        }

        public string ToJson()
        {
            JObject o = new JObject();
            o["errcode"] = errcode;
            o["errmsg"] = errmsg;
            o["hint"] = hint;
            foreach (JProperty p in _ext.Properties())
            {
                o[p.Name] = p.Value;
            }
            // Formatting.None writes the object on one line with no indentation.
            return o.ToString(Formatting.None);
        }

        public override System.Threading.Tasks.Task ExecuteResultAsync(ActionContext context)
        {
            // Only the content type is set here; the status code is left as the pipeline already
            // has it.
            context.HttpContext.Response.ContentType = "application/json";
            return context.HttpContext.Response.WriteAsync(ToJson());
        }
    }

    /// <summary>
    /// 新登录认证 JWT；estoken 合法且 Session 内 loginInfo.sesId 与 token.ses 一致才放行
    /// </summary>
    public class JwtAuthFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext filterContext)
        {
            // Actions that allow anonymous access skip the token check entirely.
            if (filterContext.ActionDescriptor.AllowAnonymous())
            {
                return;
            }
            string estoken = filterContext.HttpContext.Request.Headers["estoken"];
            if (!string.IsNullOrEmpty(estoken))
            {
                JwtUser jwtUser = JwtHelper.VefifyToken<JwtUser>(estoken);
                // A null result from token verification is treated as a failed check.
                if (jwtUser != null)
                {
                    ConnInfo ci = filterContext.HttpContext.Session.GetConnInfo();
                    // Passing needs both a verified token and a session whose login sesId equals
                    // the token's ses value, so a token that verifies is still refused with a
                    // different session.
                    if (ci != null && ci.m_stateForBradeTix.loginInfo.sesId == jwtUser.ses)
                    {
                        return;//认证通过
                    }
                }
            }
            // Every failed step ends here with the same result: no header, a bad token, no
            // session, or a mismatched session id.
            filterContext.Result = new ApiResult() { ret = -2403, code = StatusCodes.Status403Forbidden };
        }
    }
    /// <summary>
    /// api认证
    /// 使用Session认证
    /// </summary>
    public class AuthAttribute : ActionFilterAttribute, IAuthorizationFilter
    {
        /// <summary>
        /// This constructor leaves Roles null.
        /// </summary>
        public AuthAttribute(IMemoryCache memoryCache)
        {
            this.Cache = memoryCache;
        }

        protected IMemoryCache Cache { get; set; }

        /// <summary>
        /// Roles are joined with commas, e.g. ("Admin", "LogAdmin") gives "Admin,LogAdmin". With no
        /// arguments Roles stays null.
        /// </summary>
        public AuthAttribute(params string[] roles)
        {
            if ((roles != null) && (roles.Length > 0))
            {
                this.Roles = String.Join(",", roles);
            }
        }
        public bool Clear { get; set; }
        //可访问该资源的角色，以，分割
        public string Roles { get; set; }
        //用户的Session
        private readonly System.Threading.AsyncLocal<ConnInfo> _thisConn = new System.Threading.AsyncLocal<ConnInfo>();
        protected ConnInfo thisConn { get { return _thisConn.Value; } set { _thisConn.Value = value; } }
        public void OnAuthorization(AuthorizationFilterContext filterContext)
        {
            //匿名访问
            if (filterContext.ActionDescriptor.AllowAnonymous())
            {
                return;
            }
            // The role list is read through the action descriptor's GetRoles extension, not from
            // the Roles property.
            string roles = filterContext.ActionDescriptor.GetRoles();
            thisConn = filterContext.HttpContext.Session.GetConnInfo();
            // A user id of 0 counts as not logged in.
            bool loginSuccess = thisConn != null && thisConn.m_stateForBradeTix.loginInfo.userId != 0;
            // When the session's work directory is missing, the operator is looked up again by
            // session id. The login fails only if that lookup returns UserId 0; otherwise the
            // request continues.
            if (loginSuccess && !Directory.Exists(Util.SesWorkDir(thisConn.m_stateForBradeTix)))
            {
                //应用空间发生变化
                var userInfo = DBHelper.GetOperator(DBHelper.CreateDba(thisConn.m_stateForBradeTix), thisConn.m_stateForBradeTix.loginInfo.sesId);
                if (userInfo.UserId == 0)
                    loginSuccess = false;//重新登录
            }
            if (!loginSuccess)
            {
                filterContext.Result = new ApiResult() { ret = -2403, code = StatusCodes.Status403Forbidden };
                return;
            }
            var loginInfo = thisConn.m_stateForBradeTix.loginInfo;
            //判断角色
            if (!string.IsNullOrEmpty(roles))
            {
                var authOk = false;
                // One matching role is enough, and unknown names match nothing. For
                // "Designer,LogAdmin", a user with isDesigner or isLogAdmin passes. SysAdmin
                // additionally needs the connection's database to be "ESSystem", and EveryOne
                // matches any user.
                foreach (string role in roles.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (role == "SysAdmin" && thisConn.m_stateForBradeTix.db == "ESSystem" && loginInfo.isAdmin) authOk = true;
                    if (role == "Admin" && loginInfo.isAdmin) authOk = true;
                    if (role == "AuthAdmin" && loginInfo.isAuthAdmin) authOk = true;
                    if (role == "DeptAdmin" && loginInfo.isDeptAdmin) authOk = true;
                    if (role == "Designer" && loginInfo.isDesigner) authOk = true;
                    if (role == "ProcessAdmin" && loginInfo.isProcessAdmin) authOk = true;
                    if (role == "NoticeAdmin" && loginInfo.isNoticeAdmin) authOk = true;
                    if (role == "LogAdmin" && loginInfo.isLogAdmin) authOk = true;
                    if (role == "NfsAdmin" && loginInfo.isNfsAdmin) authOk = true;
                    if (role == "DeptNfsAdmin" && loginInfo.isDeptNfsAdmin) authOk = true;
                    if (role == "EveryOne") authOk = true;
                }
                if (!authOk)
                {
                    // A role failure uses ret -1 with a localized message, which differs from the
                    // -2403 used for a login failure.
                    filterContext.Result = new ApiResult() { ret = -1, code = StatusCodes.Status403Forbidden, msg = Util.GetString(Resources.res.ResourceManager, "R80716", "当前用户没有权限") };
                    return;
                }
            }
        }
        /// <summary>
        /// Builds the access rule for the current connection through CacheHelper and returns its
        /// DesignAllUserIds. thisConn must already be set by OnAuthorization. A null rule throws
        /// with the repository's error number and description.
        /// </summary>
        protected string GetDesignAllUserIds()
        {
            CESTypeConnState st = thisConn.m_stateForBradeTix;
            CESType_AclRule acl = CacheHelper.Get(() =>
            {
                ESGlobalSafeRepo mRepo = new ESGlobalSafeRepo();
                mRepo.Connect(st);
                CESType_AclRule ruleCurUser = mRepo.GetAclRule();
                if (ruleCurUser == null)
                    throw new Exception(mRepo.ErrNumber + ":" + mRepo.ErrDescription);
                // For a user with a positive userLinkId, the design and read/write scope settings
                // are copied onto the current user's rule from the rule in the ESSystem database.
                // In that case the cache call also gets "_g" instead of an empty string.
                if (st.loginInfo.userLinkId > 0)
                {
                    //如果存在兼职,则从系统库获取公共的授权规则
                    mRepo.Connect(st, "ESSystem");
                    var rulePublic = mRepo.GetAclRule();
                    ruleCurUser.DgnDeptSet = rulePublic.DgnDeptSet;
                    ruleCurUser.DgnRoleSet = rulePublic.DgnRoleSet;
                    ruleCurUser.DgnScope = rulePublic.DgnScope;
                    ruleCurUser.ExcludeAdmin = rulePublic.ExcludeAdmin;
                    ruleCurUser.RWDeptSet = rulePublic.RWDeptSet;
                    ruleCurUser.RWHasDesignAuth = rulePublic.RWHasDesignAuth;
                    ruleCurUser.RWRoleSet = rulePublic.RWRoleSet;
                    ruleCurUser.RWScope = rulePublic.RWScope;
                }
                return ruleCurUser;
            }, st.loginInfo.userLinkId > 0 ? "_g" : "", 20);
            return acl.DesignAllUserIds;
        }
        /// <summary>
        /// Loads, through CacheHelper, the objects the designer filter returns for userId. The
        /// cache key is built from the database, the session's login user id and the session id,
        /// not from the userId argument. The upd flag is passed on to CacheHelper.Get, and
        /// HasTmpDgnAuth passes true on its second try.
        /// </summary>
        protected cBOs GetDgnCbos(int userId,bool upd = false)
        {
            CESTypeConnState st =thisConn.m_stateForBradeTix;
            string cacheName = string.Format("{0}_{1}_{2}_{3}", st.db, st.loginInfo.userId, st.loginInfo.sesId, "cBoDgn");
            return CacheHelper.Get(() =>
            {
                cBORepo mRepo = new cBORepo();
                mRepo.Connect(thisConn.m_stateForBradeTix);
                CESType_FilterObj mFilter = new CESType_FilterObj()
                {
                    OpType = -1,
                    ObjTypes = "1,2,6",
                    UserId = userId,
                    rtClassId = 0
                };
                var cbos = mRepo.GetAllForDesigner(mFilter);
                //表达式--关联数据表
                ESQryRepo qRepo = new ESQryRepo();
                qRepo.Connect(st);
                cESQrys qrys = qRepo.GetAll();

                // Each query object gets its RtId set to the Id of the query with the same ObjId,
                // so HasTmpDgnAuth can compare a request's rtId against it. A query with no match
                // keeps its RtId.
                foreach (var cbo in cbos)
                {
                    if (cbo.ObjType == CESEnum_objType.Qry)
                    {
                        cESQry qry = qrys.Where(it => it.ObjId == cbo.ObjId).FirstOrDefault();
                        if (qry != null)
                            cbo.RtId = qry.Id.ToString();
                    }
                }
                return cbos;
            }, cacheName,20, upd);
        }
    }
    /// <summary>
    /// 无需认证
    /// </summary>
    public class VisitorAttribute : Attribute
    {
    }

    public class TmpDgnAttribute : AuthAttribute, IAuthorizationFilter
    {
        public TmpDgnAttribute(IMemoryCache memoryCache) : base(memoryCache)
        {
        }

        public TmpDgnAttribute(params string[] roles) : base(roles)
        {
        }

        /// <summary>
        /// Declared with new, with IAuthorizationFilter listed again on this class. As a result,
        /// the filter pipeline calls this method through the interface, and the base check runs
        /// first inside it.
        /// </summary>
        public new void OnAuthorization(AuthorizationFilterContext filterContext)
        {
            base.OnAuthorization(filterContext);
            //匿名访问
            if (filterContext.ActionDescriptor.AllowAnonymous())
            {
                return;
            }
            // A -2403 result from the base check is replaced with a message asking the user to log
            // in again.
            if (filterContext.Result != null && filterContext.Result is ApiResult &&
                (filterContext.Result as ApiResult).ret == -2403)
            {
                filterContext.Result = new ApiResult() { ret = -1, code = StatusCodes.Status403Forbidden, msg = Util.GetString(Resources.res.ResourceManager, "R84032", "超时已过期，请重新登录。") };
                return;
            }
            // Any other result already set, such as a role failure, is kept unchanged.
            if (filterContext.Result != null)
                return;
            if (!HasTmpDgnAuth(filterContext.HttpContext))
            {
                filterContext.Result = new ApiResult() { ret = -1, code = StatusCodes.Status403Forbidden, msg = Util.GetString(Resources.res.ResourceManager, "R80716", "当前用户没有权限") };
            }

        }
        /// <summary>
        /// Needs thisConn set by the base OnAuthorization in the same flow. Returns true for the
        /// GetDataFlds path or for a request without rtId. Otherwise rtId must equal the RtId of
        /// some object returned by GetDgnCbos.
        /// </summary>
        internal bool HasTmpDgnAuth(HttpContext context)
        {
            int userId = thisConn.m_stateForBradeTix.loginInfo.userId;
            // When the design-user check passes, userId becomes 0, and that value is what the
            // designer filter receives as UserId.
            if (Pubfunc.f_itemExists(userId.ToString(), GetDesignAllUserIds(),","))
            {
                //拥有设计权限
                userId = 0;
            }
            if (context.Request.Path.ToString().Contains("/TmpDesign/GetDataFlds"))
            {
                return true;
            }
            var request = context.GetRequest();
            if (string.IsNullOrEmpty(request["rtId"]))
            {
                return true;
            }

            cBOs cbos = GetDgnCbos(userId,false);//只允许具有临时设计权限的
            if ((cbos != null) && (cbos.FirstOrDefault(o => o.RtId == request["rtId"]) != null))
                return true;
            // On a miss the list is reloaded with upd set to true and checked once more. A null
            // list is not retried.
            if (cbos != null)//缓存可能不更新
            {
                cbos = GetDgnCbos(userId, true);
                if((cbos != null) && (cbos.FirstOrDefault(o => o.RtId == request["rtId"]) != null))
                    return true;
            }
            return false;
        }
    }
}
