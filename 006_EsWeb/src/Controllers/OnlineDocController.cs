/*
 * Turns a stored document into an online preview link for anonymous callers. OnlineRead decodes
 * the signed request through Valid, which checks the timestamp and then points the shared state
 * field st at the requested database. Every later helper builds its repositories from st, so Valid
 * must succeed first. For platform 1 the steps are GenToken, then a local copy of the document,
 * then UploadFile, then GetPreviewUrl; each returns an ESOnlineDocResp, and a nonzero Errcode
 * stops the chain. Api serializes whichever response ends the request as JSON, and the temporary
 * download folder is removed on every exit.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CLDBCommon;
using EsWeb.Models;
using EsWeb.Utility;
using Microsoft.AspNetCore.Authorization;

namespace EsWeb.Controllers
{
    /// <summary>
    /// 要先确保Db2RootFolder设置正确
    /// </summary>
    [AllowAnonymous]
    public class OnlineDocController : Controller
    {
        /// <summary>
        /// Connection state set by connect and read by every repository created later in the same
        /// request; it stays unassigned when Valid fails the timestamp check.
        /// </summary>
        private CESTypeConnState st;

        /// <summary>
        /// Builds the request object from the Sign header value and hands it back through req,
        /// replacing whatever object the caller passed in. Error 100 means the timestamp was
        /// rejected; the database is connected only after the timestamp passes.
        /// </summary>
        private ESOnlineDocResp Valid(string sign, ref ESOnlineDocReq req)
        {
            req = new ESOnlineDocReq(sign);
            if (!Valid_Timestamp(req.Timestamp))
            {
                return new ESOnlineDocResp(100, WebApiBaseController.errCodeDic[100]);
            }

            connect(req.Db);
            return new ESOnlineDocResp(0, WebApiBaseController.errCodeDic[0]);
        }

        /// <summary>
        /// Accepts only a 10-character timestamp in Unix seconds that is less than ten minutes
        /// older than the server's local clock. For example, a value 599 seconds old gives 9.98
        /// minutes and passes, while 600 seconds gives exactly 10 and is rejected. A value that
        /// converts to 0 is rejected outright.
        /// </summary>
        private bool Valid_Timestamp(string timestamp)
        {
            if (string.IsNullOrEmpty(timestamp) || timestamp.Length != 10)
            {
                return false;
            }
            long seconds = ConvertHelper.ToInt64(timestamp);
            if (seconds == 0)
            {
                return false;
            }
            DateTime now = DateTime.Now;
            // The epoch is built in UTC and converted to local time, so it can be subtracted from
            // DateTime.Now without a time-zone offset skewing the age.
            DateTimeOffset time = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
            DateTimeOffset epoch = time.AddSeconds(seconds);
            DateTime reqTime = epoch.LocalDateTime;
            TimeSpan ts = now.Subtract(reqTime);
            if (ts.TotalMinutes >= 10)
            {
                return false;
            }
            return true;
        }

        private void connect(string db)
        {
            // Switches st to the connection state held by StateManager and selects the requested
            // database on it.
            st = StateManager.StaticConn;
            st.db = db;
        }

       [HttpPost]
        public IActionResult OnlineRead()
        {
            // Declared outside the try so the finally block can delete it. It stays empty unless
            // the platform-1 branch runs, and Directory.Exists returns false for an empty path.
            string tDocFolder = "";
            try
            {
                string strHeaderSign = this.Request.GetHeader("Sign");
                ESOnlineDocReq req = new ESOnlineDocReq();
                ESOnlineDocResp res = Valid(strHeaderSign, ref req);
                if (res.Errcode != 0)
                {
                    return Api(res);
                }

                if (!req.Setting.Url.ToLower().StartsWith("http"))
                {
                    req.Setting.Url = "http://" + req.Setting.Url;
                }
                if (!req.Setting.Url.EndsWith("/"))
                {
                    req.Setting.Url += "/";
                }

                if (req.Setting.PlatformId == 1)
                {
                    string strToken = "";
                    res = GenToken(req.Setting, ref strToken);
                    if (res.Errcode != 0)
                    {
                        return Api(res);
                    }
                    // GenToken only returns the token, so it is written back here. UploadFile and
                    // GetPreviewUrl read the bearer token from Setting.AccessToken, so this
                    // assignment must come before them.
                    req.Setting.AccessToken = strToken;

                    //将该文件下载到临时文件夹中，然后上传到WPS在线文档
                    ESDmDocRepo oDmDocRepo = new ESDmDocRepo(st);
                    ESDmDoc oDmDoc = oDmDocRepo.GetOne(req.DocId);
                    if (oDmDoc == null)
                    {
                        return Api(new ESOnlineDocResp(oDmDocRepo.ErrDescription));
                    }
                    string tLocalPath = "";
                    // A fresh random subfolder of the login work directory for each request, used
                    // as the download target.
                    tDocFolder = Extensions.PathCombine(st.loginInfo.workDir, Pubfunc.RandomString(10));
                    // The document is fetched again only when no local file exists or the local
                    // revision differs from the stored one. Otherwise the existing local copy is
                    // used.
                    if (!System.IO.File.Exists(oDmDoc.LocalPath)
                        || oDmDoc.Revision != oDmDoc.LocalRevision)
                    {
                        if (!oDmDocRepo.DownLoad(oDmDoc, tDocFolder))
                        {
                            return Api(new ESOnlineDocResp(oDmDocRepo.ErrDescription));
                        }
                    }
                    // Read after the optional download, so it uses the path the document object
                    // holds at this point.
                    tLocalPath = oDmDoc.LocalPath;
                    bool fileIsImg = Pubfunc.FileIsImage(tLocalPath);
                    string fileId = "";
                    // The file is uploaded on every call, even when the local copy was reused.
                    res = UploadFile(req.Setting, tLocalPath, ref fileId);
                    if (res.Errcode != 0)
                    {
                        return Api(res);
                    }
                    string onlineReadUrl = "";
                    res = GetPreviewUrl(req.Setting, fileId, fileIsImg, ref onlineReadUrl);
                    if (res.Errcode != 0)
                    {
                        return Api(res);
                    }
                    res.OnlineReadUrl = onlineReadUrl;
                }
                else
                {
                    return Api(new ESOnlineDocResp("Invalid PlatformId."));
                }

                return Api(res);
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying the exception message, returned
                // with status 200.
                return Api(new ESOnlineDocResp(ex.Message));
            }
            finally
            {
                // Runs on every exit path, including the early returns, and deletes the folder
                // together with its contents.
                if (System.IO.Directory.Exists(tDocFolder))
                {
                    System.IO.Directory.Delete(tDocFolder, true);
                }
            }
        }

        /// <summary>
        /// Reuses the stored token while it is non-empty and not expired. Otherwise it logs in with
        /// a signed request and saves the new token and its expiry through ESDmOnlineRepo. For any
        /// platform other than 1 it returns success with an empty token.
        /// </summary>
        private ESOnlineDocResp GenToken(ESDmOnline dmOnline,ref string token)
        {
            token = "";
            if (!string.IsNullOrEmpty(dmOnline.AccessToken) //非空
                && !dmOnline.TokenIsExpired()) //未过期
            {
                token = dmOnline.AccessToken;
                return new ESOnlineDocResp(0, WebApiBaseController.errCodeDic[0]);
            }

            //post Url获取token
            string url = dmOnline.Url;
            Dictionary<string, string> headers = new Dictionary<string, string>();
            string nonce = "";
            ESDmOnlineRepo repo = new ESDmOnlineRepo();
            repo.Connect(st);
            if (dmOnline.PlatformId == 1) //金山云文档
            {
                // The nonce is the current Unix time in milliseconds. It is sent as the timestamp
                // parameter and signed with MD5 over AppKey, Account, nonce and AppSecret, in that
                // order.
                long timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                nonce = timestamp.ToString();
                headers.Add("Content-Type", "application/x-www-form-urlencoded");
                string sign = Pubfunc.MD5_Str(dmOnline.AppKey + dmOnline.Account + nonce + dmOnline.AppSecret);
                string parameters = $"appId={dmOnline.AppKey}&account={dmOnline.Account}&timestamp={nonce}&sign={sign}";
                url = $"{url}server/services2/login/getAccessTokenByAppKey?{parameters}";
                string res = ESHttpHelper.Call(url, "", "", headers, "post", true);
                try
                {
                    // The login counts as successful only when result.result equals "-1". Any
                    // other value is treated as failure, and the raw reply is appended to the
                    // message.
                    if (ESJsonHelper.JsonSelectToken_1_String(res, "result.result") != "-1")
                    {
                        return new ESOnlineDocResp(Util.GetString(Resources.res.ResourceManager, "84746", "获取云文档Token失败。")
                            + $"res:{res}");
                    }
                    token = ESJsonHelper.JsonSelectToken_1_String(res,"tokenInfo.accessToken");
                    // expiresIn is read as an absolute time in milliseconds since the Unix epoch,
                    // not as a duration. A non-numeric value makes long.Parse throw, which the
                    // catch below turns into an error response.
                    long millisecondsTokenExpired = long.Parse(ESJsonHelper.JsonSelectToken_1_String(res, "tokenInfo.expiresIn"));
                    DateTime dateTimeExpired = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(millisecondsTokenExpired);
                    DateTime localDateTime = dateTimeExpired.ToLocalTime();
                    repo.UpdateToken(dmOnline.PlatformId, token, localDateTime);
                }
                catch (Exception ex)
                {
                    return new ESOnlineDocResp(Util.GetString(Resources.res.ResourceManager, "84746", "获取云文档Token失败。")
                        + $"{ex.Message}。res:{res}");
                }
            }

            return new ESOnlineDocResp(0, WebApiBaseController.errCodeDic[0]);
        }

        /// <summary>
        /// Posts the file as the multipart field "file" with a fixed folderId. The raw response
        /// body is taken as the file id without parsing, and this helper always reports success.
        /// </summary>
        private ESOnlineDocResp UploadFile(ESDmOnline dmOnline, string filePath, ref string fileId)
        {
            string url = dmOnline.Url;
            Dictionary<string, string> headers = new Dictionary<string, string>();
            Dictionary<string, string> data = new Dictionary<string, string>();
            ESDmOnlineRepo repo = new ESDmOnlineRepo();
            repo.Connect(st);

            if (dmOnline.PlatformId == 1)
            {
                headers.Add("Authorization", $"Bearer {dmOnline.AccessToken}");
                data.Add("folderId", "14773");
                url = $"{url}server/UploadServlet";
                string res = ESHttpHelper.UploadFile(url, filePath, "file", headers, data);
                fileId = res;
            }

            return new ESOnlineDocResp(0, WebApiBaseController.errCodeDic[0]);
        }

        private ESOnlineDocResp GetPreviewUrl(ESDmOnline dmOnline, string fileId,bool fileIsImg, ref string onlineReadUrl)
        {
            string url = dmOnline.Url;
            Dictionary<string, string> headers = new Dictionary<string, string>();
            if (dmOnline.PlatformId == 1)
            {
                headers.Add("Authorization", $"Bearer {dmOnline.AccessToken}");
                string parameters = "";
                if (!fileIsImg)
                {
                    parameters = $"fileId={fileId}";
                    url = $"{url}server/services2/preview2/getPreviewDocURI?{parameters}";
                }
                else
                {
                    parameters = $"fileId={fileId}&width=0&height=0";
                    url = $"{url}server/services2/preview2/getPreviewImageURI?{parameters}";
                }
                string res = ESHttpHelper.Call(url, "", "", headers, "get", true);
                try
                {
                    if (ESJsonHelper.JsonSelectToken_1_String(res, "result") != "-1")
                    {
                        return new ESOnlineDocResp(Util.GetString(Resources.res.ResourceManager, "84747", "获取云文档预览Url失败。")
                            + $"res:{res}");
                    }
                    string uri = ESJsonHelper.JsonSelectToken_1_String(res, "data.uri");
                    string previwUrl = ESJsonHelper.JsonSelectToken_1_String(res, "data.url");
                    if (!string.IsNullOrEmpty(previwUrl))
                    {
                        onlineReadUrl = previwUrl;
                    }
                    else
                    {
                        onlineReadUrl = dmOnline.Url + (uri.StartsWith("/") ? uri.Substring(1) : uri);
                    }
                }
                catch (Exception ex)
                {
                    return new ESOnlineDocResp(Util.GetString(Resources.res.ResourceManager, "84747", "获取云文档预览Url失败。")
                        + $"{ex.Message}。res:{res}");
                }
            }
            return new ESOnlineDocResp(0, WebApiBaseController.errCodeDic[0]);
        }

        /// <summary>
        /// 接口外壳
        /// </summary>
        /// <param name="res"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        private IActionResult Api(ESOnlineDocResp res,
            System.Net.HttpStatusCode code = System.Net.HttpStatusCode.OK)
        {
            // Every response, success or failure, is JSON text. The status is 200 unless a code is
            // passed, and no caller in this class passes one.
            this.Response.StatusCode = (int)code;
            return Content(JsonConvert.SerializeObject(res));
        }
    }
}
