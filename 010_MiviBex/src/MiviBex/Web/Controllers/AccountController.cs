/*
 * Login and logoff pages: both delete the per-session temporary user file and end the session log
 * before showing the login view or a message page. The controller derives from _Controller, so it
 * skips BaseController's session check.
 */
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Common;
using System.Web;

namespace MiviBex.Web.Controllers;

public class AccountController : _Controller
{

    [HttpGet]
    public ActionResult Login()
    {
        // The temporary file path is keyed by the session id, for example ~/UpFiles/Temp/user_
        // plus that id.
        FileHelper.DeleteFile(GetHttpContext().ServerMapPath("~/UpFiles/Temp/user_" + Session.GetSessionID()));
        ES_SesLogBLL.LogOff();
        return View();
    }

    [HttpGet]
    public ActionResult LogOff()
    {
        FileHelper.DeleteFile(GetHttpContext().ServerMapPath("~/UpFiles/Temp/user_" + Session.GetSessionID()));

        var res = ES_SesLogBLL.LogOff();
        // A non-null result from LogOff is shown on the login view; null leads to the message page
        // that links back to login.
        if(res != null)
        {
            ViewBag.Msg= res;
            return View("Login");
        }

        // Both the message text and the return URL are URL-encoded so they survive as query
        // values.
        return Redirect("../Help/Msg?code=none&msg="+HttpUtility.UrlEncode(LangHelper.GetString("R65276", ""))+"&url="+HttpUtility.UrlEncode("../Account/Login"));
    }
    public ActionResult JQTable()
    {
        return View();
    }

}
