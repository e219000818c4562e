/*
 * Applies user add, update, delete, disable and enable requests to every application database.
 * Each operation parses the JSON into UMInput, gets the database list from GetAllAppDb, and for
 * each database connects a fresh ESUserRepo through GetSt. Each change runs inside its own try
 * block, so one database's failure is recorded and the rest still run. Per-database outcome texts
 * are joined with "|" and become resultInfo.Message in CreateResponse, which marks the whole call
 * failed if any database failed. The request and response are then logged.
 */
using EsWeb.Resources;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Resources;
using System.Text;

namespace EsWeb.WebService
{
    public class UserManageCore
    {
        /// <summary>
        /// The path is built once, when the type is initialized, so all later calls log to that
        /// day's file.
        /// </summary>
        public static Log log = new Log(AppDomain.CurrentDomain.BaseDirectory + "/log/Log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
        static Dictionary<string, CESTypeConnState?> g_st = new Dictionary<string, CESTypeConnState?>();
        private ResourceManager mRm;

        public UserManageCore()
        {
            // Every lookup passes a resource key and a Chinese default text to Util.GetString.
            mRm = res.ResourceManager;
        }

        private CESTypeConnState GetSt(string db)
        {
            // Every repository here connects through this shared state, with db switched,
            // userId forced to 1 and the application of db (its id is written with the user's IM row).
            var st = Models.StateManager.StaticConn;
            st.db = db;
            st.loginInfo.userId = 1;
            // Fills appId and appName of the shared login info by reference for the chosen db.
            DBHelper._GetLoginDb(db, st, ref st.loginInfo.appId, ref st.loginInfo.appName);
            return st;
        }

        /// <summary>
        /// Returns the databases as a comma-separated string, read through the ESSystem database.
        /// When the WSUserManageIncludeDb setting is non-empty, the list is combined with it by
        /// Pubfunc.f_setMixed using ','. A repository error or an empty result throws, which
        /// callers turn into a whole-call failure.
        /// </summary>
        private string GetAllAppDb()
        {
            ESApplicationRepo oRepo = new ESApplicationRepo();
            oRepo.Connect(GetSt("ESSystem"));
            var sDbs = oRepo.GetAllAppDb();
            if (oRepo.ErrNumber != 0)
            {
                throw new Exception(oRepo.ErrDescription);
            }

            var dbIncludes = Util.GetSetting("WSUserManageIncludeDb", "");
            if (!string.IsNullOrEmpty(dbIncludes))
            {
                sDbs = Pubfunc.f_setMixed(sDbs, dbIncludes, ',');
            }

            if (string.IsNullOrEmpty(sDbs))
            {
                throw new Exception(Util.GetString(mRm, "R83250", "没找到需要处理的数据库"));
            }

            return sDbs;
        }

        public string AddUser(string json)
        {
            //1、参数检查
            //2、查询状态
            //3、创建
            //4、返回结果
            string sRes = "";
            var startTime = DateTime.Now;
            UMInput input = null;
            bool hasErr = false;
            try
            {
                // Malformed JSON throws here, and a body that deserializes to null is rejected.
                // Either way the call fails before any database is touched.
                input = JsonConvert.DeserializeObject<UMInput>(json);
                if (input == null)
                {
                    throw new Exception(Util.GetString(mRm, "R83251", "请求报文解析失败"));
                }

                // Each entry of the split list gets its own isolated iteration, in GetAllAppDb
                // order.
                var dbs = this.GetAllAppDb().Split(',');
                for (int i = 0; i < dbs.Length; i++)
                {
                    try
                    {
                        ESUserRepo oRepo = new ESUserRepo();
                        oRepo.Connect(this.GetSt(dbs[i]));
                        // All users are loaded so GetNewName can avoid name clashes.
                        var users = oRepo.GetAll();
                        if (users == null)
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }
                        var user = new ESUser();
                        user.Login = input.requestInfo.UserLogin;
                        // If another login already uses this name, digits are appended (see
                        // GetNewName).
                        user.Name = GetNewName(input.requestInfo.UserName, user.Login, users);
                        user.DispName = user.Name;
                        user.MobilePhone = input.requestInfo.MobilePhone;
                        user.Email = input.requestInfo.Email;
                        // Runs after GetNewName, so an empty login or name is reported as this
                        // database's failure, inside its try.
                        this.Valid(user);
                        string sMessage = "";
                        // The repository's uniqueness message becomes this database's failure
                        // text.
                        if (!oRepo.CheckUnique(user, ref sMessage))
                        {
                            throw new Exception(sMessage);
                        }
                        if (!oRepo.Save(ref user))
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }

                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83252", "用户 {0} 在数据库 {1} 中处理成功。"), input.requestInfo.UserLogin, dbs[i]), ref sRes, "|", false);

                    }
                    catch (Exception exc)
                    {
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83253", "用户 {0} 在数据库 {1} 中处理失败：{2}"), input.requestInfo.UserLogin, dbs[i], exc.Message), ref sRes, "|", false);
                        // One failing database turns the whole response into an error, even if
                        // others succeeded.
                        hasErr = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for parse or database-list errors; that message alone is returned.
                sRes = ex.Message;
                hasErr = true;
            }
            // input may still be null here, in which case CreateResponse leaves instId and attr1
            // empty.
            var response = this.CreateResponse(input, startTime, hasErr, sRes);
            // Logged after the response is built, so the log line shows exactly what is returned.
            log.log(string.Format(Util.GetString(mRm, "R83254", "调用接口:{0},请求:{1},返回:{2}"), "AddUser", json, response));
            return response;
        }


        public string UpdateUser(string json)
        {
            //1、参数检查
            //2、查询状态
            //3、更新
            //4、返回结果
            string sRes = "";
            var startTime = DateTime.Now;
            UMInput input = null;
            bool hasErr = false;
            try
            {
                input = JsonConvert.DeserializeObject<UMInput>(json);
                if (input == null)
                {
                    throw new Exception(Util.GetString(mRm, "R83251", "请求报文解析失败"));
                }

                var dbs = this.GetAllAppDb().Split(',');
                for (int i = 0; i < dbs.Length; i++)
                {
                    try
                    {
                        ESUserRepo oRepo = new ESUserRepo();
                        oRepo.Connect(this.GetSt(dbs[i]));
                        var users = oRepo.GetAll();
                        if (users == null)
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }
                        // Looks the user up by UserLogin. A user missing from one database fails
                        // only that database.
                        var user = oRepo.GetOne(input.requestInfo.UserLogin, CESEnum_KeyName.name, null, false, false, false, false);
                        if (user == null)
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }
                        // Passing the stored login means the user's own current name is not
                        // treated as a clash. DispName keeps its stored value.
                        user.Name = GetNewName(input.requestInfo.UserName, user.Login, users);
                        user.MobilePhone = input.requestInfo.MobilePhone;
                        user.Email = input.requestInfo.Email;
                        this.Valid(user);
                        string sMessage = "";
                        if (!oRepo.CheckUnique(user, ref sMessage))
                        {
                            throw new Exception(sMessage);
                        }
                        if (!oRepo.Save(ref user))
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }

                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83252", "用户 {0} 在数据库 {1} 中处理成功。"), input.requestInfo.UserLogin, dbs[i]), ref sRes, "|", false);

                    }
                    catch (Exception exc)
                    {
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83253", "用户 {0} 在数据库 {1} 中处理失败：{2}"), input.requestInfo.UserLogin, dbs[i], exc.Message), ref sRes, "|", false);
                        hasErr = true;
                    }
                }
            }
            catch (Exception ex)
            {
                sRes = ex.Message;
                hasErr = true;
            }
            var response = this.CreateResponse(input, startTime, hasErr, sRes);
            log.log(string.Format(Util.GetString(mRm, "R83254", "调用接口:{0},请求:{1},返回:{2}"), "UpdateUser", json, response));
            return response;
        }
        public string DeleteUser(string json)
        {
            //1、参数检查
            //2、查询状态
            //3、删除
            //4、返回结果
            string sRes = "";
            var startTime = DateTime.Now;
            UMInput input = null;
            bool hasErr = false;
            try
            {
                input = JsonConvert.DeserializeObject<UMInput>(json);
                if (input == null)
                {
                    throw new Exception(Util.GetString(mRm, "R83251", "请求报文解析失败"));
                }

                var dbs = this.GetAllAppDb().Split(',');
                for (int i = 0; i < dbs.Length; i++)
                {
                    try
                    {
                        ESUserRepo oRepo = new ESUserRepo();
                        oRepo.Connect(this.GetSt(dbs[i]));
                        // Deletion needs no user list because no name is computed.
                        var user = oRepo.GetOne(input.requestInfo.UserLogin, CESEnum_KeyName.name, null, false, false, false, false);
                        if (user == null)
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }
                        // Removes the user by id; the repository's error text becomes this
                        // database's failure message.
                        if (!oRepo.Delete(user.Id))
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83252", "用户 {0} 在数据库 {1} 中处理成功。"), input.requestInfo.UserLogin, dbs[i]), ref sRes, "|", false);

                    }
                    catch (Exception exc)
                    {
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83253", "用户 {0} 在数据库 {1} 中处理失败：{2}"), input.requestInfo.UserLogin, dbs[i], exc.Message), ref sRes, "|", false);
                        hasErr = true;
                    }
                }
            }
            catch (Exception ex)
            {
                sRes = ex.Message;
                hasErr = true;
            }
            var response = this.CreateResponse(input, startTime, hasErr, sRes);
            log.log(string.Format(Util.GetString(mRm, "R83254", "调用接口:{0},请求:{1},返回:{2}"), "DeleteUser", json, response));
            return response;
        }
        public string DisableUser(string json)
        {
            //1、参数检查
            //2、查询是否存在
            //3、设置为禁用状态
            //4、返回结果
            string sRes = "";
            var startTime = DateTime.Now;
            UMInput input = null;
            bool hasErr = false;
            try
            {
                input = JsonConvert.DeserializeObject<UMInput>(json);
                if (input == null)
                {
                    throw new Exception(Util.GetString(mRm, "R83251", "请求报文解析失败"));
                }

                var dbs = this.GetAllAppDb().Split(',');
                for (int i = 0; i < dbs.Length; i++)
                {
                    try
                    {
                        ESUserRepo oRepo = new ESUserRepo();
                        oRepo.Connect(this.GetSt(dbs[i]));
                        var user = oRepo.GetOne(input.requestInfo.UserLogin, CESEnum_KeyName.name, null, false, false, false, false);
                        if (user == null)
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }
                        // Marks the user disabled by id, and the user record itself is kept.
                        if (!oRepo.UpdateUserState(user.Id.ToString(), CESEnum_UserState.disabled))
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83252", "用户 {0} 在数据库 {1} 中处理成功。"), input.requestInfo.UserLogin, dbs[i]), ref sRes, "|", false);

                    }
                    catch (Exception exc)
                    {
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83253", "用户 {0} 在数据库 {1} 中处理失败：{2}"), input.requestInfo.UserLogin, dbs[i], exc.Message), ref sRes, "|", false);
                        hasErr = true;
                    }
                }
            }
            catch (Exception ex)
            {
                sRes = ex.Message;
                hasErr = true;
            }
            var response = this.CreateResponse(input, startTime, hasErr, sRes);
            log.log(string.Format(Util.GetString(mRm, "R83254", "调用接口:{0},请求:{1},返回:{2}"), "DisableUser", json, response));
            return response;
        }

        public string EnableUser(string json)
        {
            //1、参数检查
            //2、查询是否存在
            //3、设置为正常状态
            //4、返回结果
            string sRes = "";
            var startTime = DateTime.Now;
            UMInput input = null;
            bool hasErr = false;
            try
            {
                input = JsonConvert.DeserializeObject<UMInput>(json);
                if (input == null)
                {
                    throw new Exception(Util.GetString(mRm, "R83251", "请求报文解析失败"));
                }

                var dbs = this.GetAllAppDb().Split(',');
                for (int i = 0; i < dbs.Length; i++)
                {
                    try
                    {
                        ESUserRepo oRepo = new ESUserRepo();
                        oRepo.Connect(this.GetSt(dbs[i]));
                        var user = oRepo.GetOne(input.requestInfo.UserLogin, CESEnum_KeyName.name, null, false, false, false, false);
                        if (user == null)
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }
                        // Sets the state of the same user back to normal.
                        if (!oRepo.UpdateUserState(user.Id.ToString(), CESEnum_UserState.normal))
                        {
                            throw new Exception(oRepo.ErrDescription);
                        }
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83252", "用户 {0} 在数据库 {1} 中处理成功。"), input.requestInfo.UserLogin, dbs[i]), ref sRes, "|", false);

                    }
                    catch (Exception exc)
                    {
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(mRm, "R83253", "用户 {0} 在数据库 {1} 中处理失败：{2}"), input.requestInfo.UserLogin, dbs[i], exc.Message), ref sRes, "|", false);
                        hasErr = true;
                    }
                }
            }
            catch (Exception ex)
            {
                sRes = ex.Message;
                hasErr = true;
            }
            var response = this.CreateResponse(input, startTime, hasErr, sRes);
            log.log(string.Format(Util.GetString(mRm, "R83254", "调用接口:{0},请求:{1},返回:{2}"), "EnableUser", json, response));
            return response;
        }
        /// <summary>
        /// Builds the JSON reply. The nested initializers assign into esbInfo and resultInfo
        /// objects that UMOutput must already create. When hasErr is true, the reply has
        /// returnStatus "E", returnCode "E0001" and Result "False"; otherwise it has "S", "A0001"
        /// and "True". Times use yyyy-MM-dd HH:mm:ss.fff, with requestTime taken when the call
        /// started.
        /// </summary>
        private string CreateResponse(UMInput input, DateTime startTime, bool hasErr, string msg)
        {
            return JsonConvert.SerializeObject(new UMOutput()
            {
                esbInfo =
                {
                    instId = input==null?"":input.esbInfo.instId,
                    returnStatus = hasErr?"E":"S",
                    returnCode = hasErr?"E0001":"A0001",
                    returnMsg = hasErr?Util.GetString(mRm, "R83255", "处理失败"):Util.GetString(mRm, "R83256", "处理成功"),
                    requestTime = startTime.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    responseTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    attr1=input==null?"":input.esbInfo.attr1
                },
                resultInfo =
                {
                    Result = hasErr?"False":"True",
                    Message =msg
                }
            });
        }

        /// <summary>
        /// The login is checked before the name, so when both are empty only the login error is
        /// reported.
        /// </summary>
        private void Valid(ESUser u)
        {
            if (string.IsNullOrEmpty(u.Login))
            {
                throw new Exception(string.Format(Util.GetString(mRm, "R83257", "{0}不能为空。"), "UserLogin"));
            }
            if (string.IsNullOrEmpty(u.Name))
            {
                throw new Exception(string.Format(Util.GetString(mRm, "R83257", "{0}不能为空。"), "UserName"));
            }
        }

        /// <summary>
        /// Appends "1" until no user with a different login has the same name, ignoring case. For
        /// example, if another login holds "Li" and also "Li1", the result is "Li11". A null
        /// userName throws here, which surfaces as that database's failure.
        /// </summary>
        private string GetNewName(string userName, string userLogin,ESUsers oUsers)
        {
            foreach (ESUser item in oUsers)
            {
                if (item.Name.ToLower() == userName.ToLower()&&item.Login.ToLower()!=userLogin.ToLower())
                {
                    return GetNewName(userName + "1", userLogin, oUsers);//有重名处理
                }
            }
            return userName;
        }

        /// <summary>
        /// Failure reply used when header credentials are refused. The JSON is parsed only to echo
        /// instId and attr1, and a parse exception is not caught here.
        /// </summary>
        internal string EnableErr(string json)
        {
            UMInput input = JsonConvert.DeserializeObject<UMInput>(json);
            return this.CreateResponse(input, DateTime.Now, true, Util.GetString(mRm, "R83258", "请检查WebServiceConfig.config，1、是否已开启WebService 功能。2、密码是否设置正确。"));
        }
    }
}
