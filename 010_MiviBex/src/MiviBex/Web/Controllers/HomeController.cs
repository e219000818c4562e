/*
 * Serves the home area's pages: the dashboard home in a PC or pad layout, the guided setup steps,
 * an about page and public viewing of a shared dashboard. Index and Embed carry
 * AuthMvcAttribute(true), and the three step actions send users who are neither admins nor pass
 * the data analysis check to a message view. Share decrypts its key into a board id and an app id,
 * and creates a share session when no cached one exists. It then checks that the board is
 * published, not expired and, if required, that the password matches before rendering the Board
 * view with its components and linkages.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace MiviBex.Web.Controllers
{
    public class HomeController : BaseController
    {
        [AuthMvcAttribute(true)]
        public ActionResult Index()
        {
            // A share session, which Share creates, is sent to the login view instead of the home
            // dashboard.
            if (this.BaseInfo.UserModel.IsShare)
            {
                return View("~/Views/Account/Login.cshtml");
            }
            // The user agent decides the layout: mobile agents get IndexPad and all others get
            // IndexPC.
            ViewBag.IsMobile = CommonHelper.IsMoblie(this.Request.UserAgent);
            ViewBag.ZNodes = ES_BIDashBoardBLL.GetHomeZNode(this.BaseInfo.UserModel);
            ViewBag.User = this.BaseInfo.UserModel;
            ViewBag.Token = this.BaseInfo.Token;
            return View(ViewBag.IsMobile ? "IndexPad" : "IndexPC");
        }

        [AuthMvcAttribute(true)]
        public ActionResult Embed()
        {
            // Index is called only to fill ViewBag; its returned view is discarded and the default
            // Embed view renders with that data.
            Index();
            return View();
        }

        public ActionResult Step()
        {
            // StepTmp and StepTmpFld use the same gate: being an admin or passing
            // CheckDataAnalysis is enough.
            if (!ES_DtDesignAclBLL.IsAdmin(this.BaseInfo.UserModel) && !ES_SesLogBLL.CheckDataAnalysis(this.BaseInfo.UserModel))
            {
                ViewBag.Msg = LangHelper.GetString("R65536", "");
                return View("~/Views/Help/Msg.cshtml");
            }
            ES_BIGuideModel gModel = ES_BIGuideBLL.Get(new ES_BIGuideModel
            {
                UserId = this.BaseInfo.UID
            });
            // On a user's first visit, a guide record is created with both flags true, so the
            // guide shows.
            if (gModel == null)
            {
                gModel = new ES_BIGuideModel
                {
                    UserId = this.BaseInfo.UID,
                    ShowDesignGuide = true,
                    ShowGuide = true
                };
                gModel.UserId = ES_BIGuideBLL.Add(gModel);
            }
            // Users whose ShowGuide flag is off skip the guide and are redirected to StepTmp.
            if (!gModel.ShowGuide)
            {
                return this.Redirect("~/Home/StepTmp");
            }
            ViewBag.User = this.BaseInfo.UserModel;
            ViewBag.DSList = ES_DataSourceBLL.GetList();
            return View();
        }

        public ActionResult StepTmp()
        {
            if (!ES_DtDesignAclBLL.IsAdmin(this.BaseInfo.UserModel) && !ES_SesLogBLL.CheckDataAnalysis(this.BaseInfo.UserModel))
            {
                ViewBag.Msg = LangHelper.GetString("R65536", "");
                return View("~/Views/Help/Msg.cshtml");
            }
            ViewBag.ZNodes = ES_BITableBLL.GetZNode(this.BaseInfo.UserModel);
            ViewBag.User = this.BaseInfo.UserModel;
            return View();
        }

        public ActionResult StepTmpFld()
        {
            if (!ES_DtDesignAclBLL.IsAdmin(this.BaseInfo.UserModel) && !ES_SesLogBLL.CheckDataAnalysis(this.BaseInfo.UserModel))
            {
                ViewBag.Msg = LangHelper.GetString("R65536", "");
                return View("~/Views/Help/Msg.cshtml");
            }
            int tableId = ConvertHelper.ToInt32(this.Request["tableId"]);
            ViewBag.BITable = ES_BITableBLL.Get(new ES_BITableModel
            {
                TableId = tableId
            });
            ViewBag.User = this.BaseInfo.UserModel;
            return View();
        }

        public ActionResult About()
        {
            ViewBag.Message = LangHelper.GetString("R65002", "");
            return View();
        }

        public ActionResult Share()
        {
            this.GetRequest();
            string key = ConvertHelper.ToString(this.Request["key"]);
            string sharePwd = ConvertHelper.ToString(this.Request["sharePwd"]);
            // An empty key and a key that decrypts to an empty string both get the same
            // expired-link message.
            if (string.IsNullOrEmpty(key))
            {
                ViewBag.Msg = LangHelper.GetString("R65838", "链接不存在或已过期");
                return View("~/Views/Help/Msg.cshtml");
            }
            string shareCode = DBHelper.DecryptSM4(key);
            if (string.IsNullOrEmpty(shareCode))
            {
                ViewBag.Msg = LangHelper.GetString("R65838", "链接不存在或已过期");
                return View("~/Views/Help/Msg.cshtml");
            }
            // The decrypted code must be two name=value pairs joined by '&', the first holding the
            // board ObjId and the second the AppId. For example, "o=12&a=3" gives objId 12 and
            // AppId 3. int.Parse throws on a non-numeric value, and a missing '&' or '=' throws
            // IndexOutOfRangeException.
            string[] codeArry = shareCode.Split('&');
            int objId = int.Parse(codeArry[0].Split('=')[1]);
            int AppId = int.Parse(codeArry[1].Split('=')[1]);
            ES_SesLogModel sesModel = ES_SesLogBLL.GetByCache();
            // With no cached session, an anonymous share session (UserId -99, IsShare, two-hour
            // expiry) is serialised to JSON, encrypted and written under UpFiles/Temp as "user_"
            // plus the session id.
            if (sesModel == null)
            {
                sesModel = new ES_SesLogModel();
                sesModel.AuthTokenExpire = DateTime.Now.AddHours(2.0);
                ((CESType_Session)sesModel).AppId = AppId;
                ((CESType_Session)sesModel).UserId = -99;
                sesModel.IsShare = true;
                var context = GetHttpContext();
                string dir = RequestExtensions.ServerMapPath(context, "~/UpFiles/Temp/");
                if (!System.IO.Directory.Exists(dir))
                {
                    FileHelper.CreateDirectory(dir);
                }
                FileHelper.UpdateFile(dir + "user_" + RequestExtensions.GetSessionID(context.Session), EncryptHelper.EncryptMessage(ConvertHelper.ToJson(sesModel)));
            }
            ES_BIDashBoardModel board = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel
            {
                ObjId = objId
            });
            if (board == null)
            {
                ViewBag.Msg = LangHelper.GetString("R65274", "");
                return View("~/Views/Help/Msg.cshtml");
            }
            if (!board.SharePublish)
            {
                ViewBag.Msg = LangHelper.GetString("R65838", "链接不存在或已过期");
                return View("~/Views/Help/Msg.cshtml");
            }
            // A date of 1900-01-01 means the share never expires. Otherwise the link fails only
            // once its date is before today, so it still works on the expiry day itself.
            if (board.ShareExpDate != new DateTime(1900, 1, 1))
            {
                if (board.ShareExpDate < DateTime.Now.Date)
                {
                    ViewBag.Msg = LangHelper.GetString("R65838", "链接不存在或已过期");
                    return View("~/Views/Help/Msg.cshtml");
                }
            }
            // A protected board with no password given shows the password form and keeps the key
            // for the retry.
            if (!string.IsNullOrEmpty(board.SharePwd) && string.IsNullOrEmpty(sharePwd))
            {
                ViewBag.Key = key;
                return View("SharePwd");
            }
            // The stored password is compared with EncryptSM4_2 of the input; on a mismatch the
            // form is shown again with an error.
            if (!string.IsNullOrEmpty(board.SharePwd) && board.SharePwd != DBHelper.EncryptSM4_2(sharePwd))
            {
                ViewBag.Msg = LangHelper.GetString("R65525", "密码错误");
                ViewBag.Key = key;
                return View("SharePwd");
            }
            List<ES_BIComponentModel> componentList = ES_BIComponentBLL.GetList(new ES_BIComponentModel
            {
                ObjId = objId
            }, true);
            ViewBag.Board = board;
            ViewBag.ComponentList = componentList;
            ViewBag.IsShare = "1";
            ViewBag.LinkageList = ES_BILinkageBLL.GetListByObjId(objId);
            // For share sessions, ShareCIds maps the board id to its component ids joined by
            // commas, for example "4,9" for components 4 and 9. The entry is replaced on every
            // visit.
            if (sesModel.IsShare)
            {
                if (!sesModel.ShareCIds.ContainsKey(objId))
                {
                    sesModel.ShareCIds.Add(objId, "");
                }
                sesModel.ShareCIds[objId] = string.Join(",", componentList.Select((ES_BIComponentModel o) => o.CId.ToString()));
            }
            return View("Board");
        }
    }
}
