/*
 * Manages the logged-in user's session record for web requests. The record lives under the
 * "LoginSession" key of the HTTP session and is mirrored as an encrypted JSON file named after the
 * session ID in the temp upload folder. GetByCache reads that file back when the session entry is
 * missing. Lookups by auth token, by connection session ID or by request token all end in the
 * database or that cache, and a record whose token has expired is logged off when read. CheckAuth
 * combines the lookup with share, admin, dashboard and table permission checks, each giving an
 * ErrCode. ResetTokenExpire pushes expiry two hours ahead and rewrites every copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MiviBex.Model;
using MiviBex.Common;
using createdb20;
using MiviBex.DAL;
using CLDBCommon;
namespace MiviBex.BLL 
{
    /// <summary>
    /// 会话记录
    /// </summary>
    public class ES_SesLogBLL
    {
        /// <summary>
        /// 保存到字典
        /// </summary>
        /// <param name="session"></param>
        public static void SaveDict(ES_SesLogModel session)
        {
            // Writes only the HTTP session entry under the key that GetByCache, LogOff and
            // ResetTokenExpire read; the file copy is not touched here.
            HttpContext.Current.Session.Set("LoginSession", session);
        }
        /// <summary>
        /// 获取 Cache 中的登陆用户信息
        /// </summary>
        public static ES_SesLogModel GetByCache()
        {
            // The as cast yields null both when the key is absent and when it holds another type,
            // so either case falls through to the file copy.
            ES_SesLogModel session = HttpContext.Current.Session.Get("LoginSession") as ES_SesLogModel;
            if (session == null)
            {
                string tempPath = "~/UpFiles/Temp/user_";
                // The file name ends with the session ID, so each HTTP session reads only its own
                // copy under the mapped temp folder.
                tempPath = HttpContext.Current.ServerMapPath(tempPath) + HttpContext.Current.Session.GetSessionID();
                if (FileHelper.IsExist(tempPath))
                {
                    // The file holds encrypted JSON in the form ResetTokenExpire writes; it is
                    // decrypted first, then parsed into a record.
                    ES_SesLogModel temp = ConvertHelper.ToJsonObj<ES_SesLogModel>(
                        EncryptHelper.DecryptMessage(FileHelper.ReadFile(tempPath)));
                    if (temp != null)
                    {
                        session = temp;
                        // An expired copy is still assigned to session so that the expiry check
                        // below logs it off; its file is removed, so it is not read again.
                        if (temp.AuthTokenExpire > DateTime.Now)
                        {
                            HttpContext.Current.Session.Set("LoginSession", temp);
                        }
                        else
                        {
                            FileHelper.DeleteFile(tempPath);
                        }
                    }
                    else
                    {
                        // A file that does not parse into a record is deleted, so later reads for
                        // this session skip it.
                        FileHelper.DeleteFile(tempPath);
                    }
                }
            }
            // Applies to records from the session and from the file alike; an expiry exactly equal
            // to now already counts as expired.
            if (null != session && session.AuthTokenExpire <= DateTime.Now)
            {
                // LogOff's result is ignored: null is returned even if the server-side termination
                // failed.
                LogOff(session);
                session = null;
            }
            return session;
        }

        /// <summary>
        /// 获取 Authtoken 的登陆用户信息
        /// </summary>
        public static ES_SesLogModel GetByAuthToken(string authToken, bool useCache = false)
        {
            ES_SesLogModel objAuthToken = ES_SesLogDAL.GetByAuthToken(authToken);
            // The cache is consulted only when the database finds nothing for the token and the
            // caller passed useCache as true.
            if (objAuthToken == null & useCache)
            {
                objAuthToken = GetByCache();
            }

            return objAuthToken;
        }


        /// <summary>
        /// 获取 SessionId 的登陆用户信息
        /// </summary>
        public static ES_SesLogModel GetBySesId(CESTypeConnState conn, ref string errMsg)
        {
            // The record is found by the session ID in the connection's login info, and errMsg is
            // filled by the data layer.
            ES_SesLogModel objSesId = ES_SesLogDAL.GetBySesId(conn.loginInfo.sesId, ref errMsg);
            if (objSesId != null)
            {
                // The connection is attached before caching because LogOff and the repository
                // writes in ES_TmpClassBLL reach the server through the cached record's Conn.
                objSesId.Conn = conn;
                ES_SesLogBLL.SaveDict(objSesId);
            }
            return objSesId;
        }
        /// <summary>
        /// 获取 SessionId 的登陆用户信息(请求中获取)
        /// </summary>
        public static ES_SesLogModel GetBySesId()
        {
            ES_SesLogModel sesId = null;
            string authToken = ConvertHelper.ToString(HttpContext.Current.Request.Get("QZToken"));
            // The literal text "null" is treated the same as a blank or missing QZToken value.
            if (!String.IsNullOrWhiteSpace(authToken) && authToken != "null")
            {
                sesId = ES_SesLogBLL.GetByAuthToken(authToken);
            }
            // Falls back to the cached record both when there was no usable token and when the
            // token matched nothing.
            if (null == sesId)
            {
                sesId = ES_SesLogBLL.GetByCache();
            }
            return sesId;
        }

        /// <summary>
        /// 注销登录
        /// </summary>
        public static CESError LogOff(ES_SesLogModel session = null)
        {
            // With no record passed in, the current HTTP session's record is used; outside a
            // request HttpContext.Current is null, so nothing is looked up.
            if (session == null)
            {
                if (HttpContext.Current != null)
                {
                    session = (ES_SesLogModel)HttpContext.Current.Session.Get("LoginSession");
                }
            }
            if (session != null)
            {
                // Shared records skip server-side termination and connection closing; only the
                // HTTP session is cleared for them.
                if (!session.IsShare)
                {
                    ESSessionRepo repository = new ESSessionRepo();
                    repository.Connect(session.Conn);
                    // On failure the repository's error is returned at once, so the HTTP session
                    // is left as it was.
                    if (!repository.Terminate(session.Conn.loginInfo.sesId, ""))
                    {
                        return repository.ErrInfo;
                    }
                    DBHelper.CloseConnBeforeLogin(session.Conn);
                }
            }
            if (HttpContext.Current != null && HttpContext.Current.Session != null)
            {
                // The key is cleared before Abandon so that later reads in this same request no
                // longer find the record.
                HttpContext.Current.Session.Set("LoginSession", null);
                HttpContext.Current.Session.Abandon();
            }
            // Null is the success result; a CESError is returned only when termination fails.
            return null;
        }

        /// <summary>
        /// 检测看板权限
        /// </summary>
        public static ErrCode CheckDashBoardRights(ES_SesLogModel session, int objId)
        {
            //检测看板权限
            List<ES_AclModel> kbAcls = ES_AclBLL.GetList(
                new ES_AclModel() { ObjId = objId }, false);
            // An ACL entry with AuthBy 1 naming this user returns 100 at once, before the user
            // record is even loaded.
            if (kbAcls != null && kbAcls.FirstOrDefault(o => o.AuthBy == 1 && o.UserId == session.UserId) != null)
            {
                return (ErrCode)100;
            }
            ES_UserModel objUser = ES_UserBLL.GetUserById(session.UserId);
            // A missing user and a null ACL list both give 108.
            if (null == objUser || null == kbAcls)
            { return (ErrCode)108; }
            // Only entries with AuthBy 0 are matched against the user's roles; the first granting
            // entry ends the search.
            foreach (ES_AclModel objAcl in kbAcls.Where(o => o.AuthBy == 0))
            {
                // An entry for RoleId 1 returns 100 whether or not the user holds that role.
                if (objAcl.RoleId == 1)
                {
                    return (ErrCode)100;
                }
                // The inner loop runs only for those of the user's roles whose RoleId equals the
                // entry's.
                foreach (ESUserRole uRole in objUser.Roles.Where(o => o.RoleId == objAcl.RoleId))
                {
                    // DeptScope 0 on the entry grants with no department comparison.
                    if (objAcl.DeptScope == 0)
                    {
                        return (ErrCode)100;
                    }
                    // Department IDs are compared as strings, e.g. role DeptIds "3,7" against
                    // entry DeptIds "7,9" match on "7" and return 100.
                    if (objAcl.DeptScope == 1 && !string.IsNullOrWhiteSpace(objAcl.DeptIds))
                    {
                        foreach (var deptId in uRole.DeptIds.Split(','))
                        {
                            if (objAcl.DeptIds.Split(',').Contains(deptId))
                            {
                                return (ErrCode)100;
                            }
                        }
                    }
                    // A role with DeptScope 2 passes when its UserDeptId is among the entry's
                    // DeptIds parsed as integers.
                    if (uRole.DeptScope == 2 &&
                             objAcl.DeptIds.ToIntArray(',').Contains(uRole.UserDeptId))
                    {
                        //所属机构
                        return (ErrCode)100;
                    }
                }
            }
            // No entry and role combination matched.
            return (ErrCode)108;
        }
        /// <summary>
        /// 检查表权限
        /// </summary>
        /// <returns></returns>
        public static ErrCode CheckTableRights(string url, ES_SesLogModel session, int tableId)
        {
            //检测数据分析角色
            ES_UserModel objUser = ES_UserBLL.GetUserById(session.UserId);
            if (objUser == null)
            {
                return (ErrCode)108;
            }
            // The built-in role with BuiltInId 13 is required: it is missing altogether gives 117,
            // and a user not holding it gives 118.
            ES_RoleModel dataAnalysis = ES_RoleBLL.Get(new ES_RoleModel() { BuiltIn = 1, BuiltInId = 13 });
            if (dataAnalysis == null)
            {
                return (ErrCode)117;
            }
            if (objUser.Roles.FirstOrDefault(o => o.RoleId == dataAnalysis.RoleId) == null)
            {
                return (ErrCode)118;
            }
            // URL tests are case-insensitive substring matches and both can apply, so a URL
            // containing both "analysis" and "prepare/design" must pass both ACL checks.
            if (url.ToLower().Contains("analysis"))
            {
                if (!ES_DtDesignAclBLL.AclOfAnalysis(tableId, session))
                {
                    return (ErrCode)121;
                }
            }
            if (url.ToLower().Contains("prepare/design"))
            {
                if (!ES_DtDesignAclBLL.AclOfDgn(tableId, session))
                {
                    return (ErrCode)122;
                }
            }

            return (ErrCode)100;
        }

        /// <summary>
        /// 检测权限
        /// </summary>
        public static ErrCode CheckAuth(string Url, string token, int objId = 0, int tableId = 0, int CId = 0, int SrcCId = 0)
        {
            // 1用户登录状态 \ 2系统管理员

            var session = (string.IsNullOrWhiteSpace(token) || token == "null"
                ? GetByCache()
                : GetByAuthToken(token, true));
            // A blank or "null" token reads the cached record, otherwise the database is tried
            // first with the cache as fallback; no record or UserId 0 gives 107.
            if (session == null || session.UserId == 0)
            {
                return (ErrCode)107;
            }
            string url = Url.ToLower();
            // Share restrictions apply to every URL except "/".
            if (url != "/" && session.IsShare)
            {
                if (objId > 0)
                {
                    // With an objId, the shared record must hold it as a key in ShareCIds.
                    if (!session.ShareCIds.ContainsKey(objId))
                    {
                        return (ErrCode)108;
                    }
                }
                else
                {
                    //变量+参数共享
                    var tempId = CId;
                    // Without an objId, CId is used, or SrcCId when CId is 0; e.g. CId 0 and
                    // SrcCId 42 checks 42, and both 0 gives 108.
                    if (tempId == 0)
                    {
                        //CId为0取源f_CataLogsId
                        tempId = SrcCId;
                    }
                    if (tempId == 0)
                    {
                        return (ErrCode)108;
                    }
                    bool bPermit = false;
                    // The ID passes if it appears in the comma-separated list of any ShareCIds
                    // value.
                    foreach (var items in session.ShareCIds.Values)
                    {
                        if (Pubfunc.f_itemExists(tempId.ToString(), items, ","))
                        {
                            bPermit = true;
                            break;
                        }
                    }
                    if (!bPermit)
                    {
                        return (ErrCode)108;
                    }
                }
            }
            // Admins, and shared records that got past the share checks, return 100 without
            // dashboard or table checks.
            if (ES_DtDesignAclBLL.IsAdmin(session) || session.IsShare == true)
            {
                return (ErrCode)100;
            }
            // Only IDs above 1 are checked; objId is tested before tableId, so when both are set
            // only dashboard rights are checked.
            if (objId > 1)
            {
                return CheckDashBoardRights(session, objId);
            }
            if (tableId > 1)
            {
                return CheckTableRights(url, session, tableId);
            }
            return (ErrCode)100;
        }

        /// <summary>
        /// 检测数据分析权限
        /// </summary>
        public static bool CheckDataAnalysis(ES_SesLogModel session)
        {
            //检测数据分析角色
            ES_UserModel objUser = ES_UserBLL.GetUserById(session.UserId);
            // Performs the same role test as the start of CheckTableRights, reduced to true or
            // false.
            if (objUser == null)
            {
                return false;
            }
            ES_RoleModel dataAnalysis = ES_RoleBLL.Get(new ES_RoleModel() { BuiltIn = 1, BuiltInId = 13 });
            if (dataAnalysis == null)
            {
                return false; //系统错误
            }
            if (objUser.Roles.FirstOrDefault(o => o.RoleId == dataAnalysis.RoleId) == null)
            {
                return false; //没有权限
            }
            return true;
        }
        /// <summary>
        /// 测试 链接串
        /// </summary>
        public static string TestConnect(DBMSTypes DBMSType, string server = "", int port = 0, string uid = "", string pwd = "",
                                       string dbDriver = "")
        {
            return ES_SesLogDAL.TestConnect(DBMSType, server, port, uid, pwd, dbDriver);
        }
        /// <summary>
        /// 重置Token 时间至两小时后
        /// </summary>
        public static void ResetTokenExpire()
        {
            // Does nothing when no valid record is cached, including when GetByCache has just
            // logged off an expired one.
            ES_SesLogModel session = GetByCache();
            if (session != null)
            {
                // The new expiry is written to the HTTP session, the database and the file, so
                // GetByCache's file fallback also sees it.
                session.AuthTokenExpire = DateTime.Now.AddHours(2);
                HttpContext.Current.Session.Set("LoginSession", session);
                ES_SesLogDAL.UpdateTokenExpire(session);
                string tempPath = HttpContext.Current.ServerMapPath("~/UpFiles/Temp/");
                // The temp folder is created first so that the file write below has a directory to
                // go into.
                if (!System.IO.Directory.Exists(tempPath))
                {
                    FileHelper.CreateDirectory(tempPath);
                }
                // Overwrites the per-session file that GetByCache reads, in the same encrypted
                // JSON form it decrypts.
                FileHelper.UpdateFile(tempPath + "user_" + HttpContext.Current.Session.GetSessionID(),
                    EncryptHelper.EncryptMessage(ConvertHelper.ToJson(session)));
            }
        }
    }
}
