/*
 * Saves the installer's settings and creates the database through two POST actions. Index rejects
 * cross-site posts, reads the form and fills in defaults for optional fields. It then tests the
 * database connection, checks required fields, encrypts the password and writes every value with
 * ConfigHelper. Finally it logs off and removes the per-session temp file. InitBI has
 * ES_ApplicationBLL fill in an error message and returns success only when that message is blank.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Common;

namespace MiviBex.Web.Controllers.Api
{
    [Area("api")]
    public class SetupController : _ApiController
    {
        /// <summary>
        /// 保存安装配置信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public JsonResult Index()
        {
            if (HttpHelper.IsCrossSitePost())
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_403));
            }

            _Request rq = this.GetRequest();
            string dbserver = ConvertHelper.ToString(rq["DBServer"]);
            string dbuser = ConvertHelper.ToString(rq["DBUser"]);
            string dbuserpwd = ConvertHelper.ToString(rq["DBUserPwd"]);
            string esweburl = ConvertHelper.ToString(rq["ESWEBUrl"]).ToLower();
            esweburl = (esweburl.StartsWith("http") || string.IsNullOrWhiteSpace(esweburl)) ? esweburl : "http://" + esweburl;
            string server = ConvertHelper.ToString(rq["Server"]);
            string port = ConvertHelper.ToString(rq["Port"]);
            string pagesize = ConvertHelper.ToString(rq["PageSize"]);
            if (string.IsNullOrEmpty(pagesize))
            {
                pagesize = "10";
            }
            string upload = ConvertHelper.ToString(rq["Upload"]);
            if (string.IsNullOrEmpty(upload))
            {
                // Upload defaults to the UpFiles folder under the site root, resolved to a
                // physical path.
                upload = GetHttpContext().ServerMapPath("~/UpFiles");
            }
            string defaultculture = ConvertHelper.ToString(rq["DefaultCulture"]);
            if (string.IsNullOrEmpty(defaultculture))
            {
                defaultculture = "en-us";
            }
            string cultures = ConvertHelper.ToString(rq["Cultures"]);
            if (string.IsNullOrEmpty(cultures))
            {
                cultures = "|zh-cn|en-us|zh-tw|";
            }
            string allcrosssitepost = ConvertHelper.ToString(rq["AllCrossSitePost"]);
            if (string.IsNullOrEmpty(allcrosssitepost))
            {
                allcrosssitepost = "off";
            }
            string dbproduct = ConvertHelper.ToString(rq["DBProduct"]);
            int dbport = ConvertHelper.ToInt32(rq["DBPort"]);
            string dbdriver = ConvertHelper.ToString(rq["DBDriver"]);

            // The connection is tested with the plaintext password before any field checks run. A
            // non-blank message from TestConnect is sent back as a connect error and nothing is
            // saved.
            string msg = ES_SesLogBLL.TestConnect((CLDBCommon.DBMSTypes)int.Parse(dbproduct), dbserver, dbport, dbuser, dbuserpwd, dbdriver);
            if (!string.IsNullOrWhiteSpace(msg))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_CONNECTDB, msg));
            }
            if (string.IsNullOrWhiteSpace(dbserver))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_PARAMNOTNULL, LangHelper.GetString("R65154") + LangHelper.GetString("R65153")));
            }
            if (string.IsNullOrWhiteSpace(dbuser))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_PARAMNOTNULL, LangHelper.GetString("R65155") + LangHelper.GetString("R65153")));
            }
            if (string.IsNullOrWhiteSpace(dbuserpwd))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_PARAMNOTNULL, LangHelper.GetString("R65156") + LangHelper.GetString("R65153")));
            }
            // When the product code is 15, a driver name is also required.
            if (int.Parse(dbproduct) == 15 && string.IsNullOrWhiteSpace(dbdriver))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_PARAMNOTNULL, LangHelper.GetString("R65825", "数据库驱动") + LangHelper.GetString("R65153")));
            }

            // The web URL, server and port are required only when SetDB is 0 or missing. Any other
            // value checks just the database fields.
            if (ConvertHelper.ToInt32(rq["SetDB"]) == 0)
            {
                if (string.IsNullOrWhiteSpace(esweburl))
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_PARAMNOTNULL, LangHelper.GetString("R65157") + LangHelper.GetString("R65153")));
                }
                if (string.IsNullOrWhiteSpace(server))
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_PARAMNOTNULL, LangHelper.GetString("R65136") + LangHelper.GetString("R65153")));
                }
                if (string.IsNullOrWhiteSpace(port))
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_PARAMNOTNULL, LangHelper.GetString("R65170") + LangHelper.GetString("R65153")));
                }
            }

            // Only the encrypted password is written to config, so whatever reads DBUserPwd back
            // must decrypt it with the same helper.
            dbuserpwd = EncryptHelper.EncryptMessage(dbuserpwd);
            ConfigHelper.WriteSetting("Server", server);
            ConfigHelper.WriteSetting("Port", port);
            ConfigHelper.WriteSetting("DBServer", dbserver);
            ConfigHelper.WriteSetting("DBUser", dbuser);
            ConfigHelper.WriteSetting("DBUserPwd", dbuserpwd);
            ConfigHelper.WriteSetting("ESWEBUrl", esweburl);
            ConfigHelper.WriteSetting("PageSize", pagesize);
            ConfigHelper.WriteSetting("Upload", upload);
            ConfigHelper.WriteSetting("DefaultCulture", defaultculture);
            ConfigHelper.WriteSetting("Cultures", cultures);
            // The form sends a checkbox value, so only "on" becomes "true". The default "off", or
            // any other text, becomes "false".
            ConfigHelper.WriteSetting("AllCrossSitePost", allcrosssitepost == "on" ? "true" : "false");
            ConfigHelper.WriteSetting("DBProduct", dbproduct);
            // A missing or non-numeric DBPort turns into whatever ConvertHelper.ToInt32 returns
            // and is stored as that number.
            ConfigHelper.WriteSetting("DBPort", dbport.ToString());
            ConfigHelper.WriteSetting("DBDriver", dbdriver);
            // The current session is logged off after the new settings are written.
            ES_SesLogBLL.LogOff(null);
            var context = GetHttpContext();
            if (context != null && context.Session != null)//删除登陆使用的文件
            {
                // The path is UpFiles/Temp/user_ followed by the session ID, so only this
                // session's file is affected.
                string _TempFilePath = (GetHttpContext()).ServerMapPath("~/UpFiles/Temp/user_") + context.Session.GetSessionID();
                if (FileHelper.IsExist(_TempFilePath))
                {
                    FileHelper.DeleteFile(_TempFilePath); 
                }
            }
            return ConvertHelper.ToResMsg(true);
        }

        /// <summary>
        /// 创建数据库
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public JsonResult InitBI()
        {
            string msg = "";
            // InitBI reports failure only through msg, so an empty or whitespace message counts as
            // success.
            ES_ApplicationBLL.InitBI(ref msg);
            if (string.IsNullOrWhiteSpace(msg))
            {
                return ConvertHelper.ToResMsg(true);
            }
            else
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.ERR_CONNECTDB, msg));
            }
        }
    }
}
