/*
 * Base for MVC page controllers: on each action it wraps the request, resolves the session the
 * same way as the API base, and either blocks requests that have no session (except login,
 * account, about, share and help pages) with a script redirect, or exposes BaseInfo and StartTime
 * to views through ViewBag.
 */
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;
using System;
using System.Linq;

namespace MiviBex.Web;

public class BaseController:_Controller
{
    public BaseModel BaseInfo { get; private set; }
    /// <summary>
    /// Set when the controller instance is created, which happens once per request, and passed to
    /// views so they can measure elapsed time.
    /// </summary>
    public DateTime StartTime = DateTime.Now;

    public int UserID
    {
        get
        {
            return BaseInfo != null ? BaseInfo.UID : 0;
        }
    }

    public string Token
    {
        get
        {
            return BaseInfo != null ? BaseInfo.Token : "";
        }
    }


    public void InitBaseParam(_Request req)
    {
        var sesLogModel = ES_SesLogBLL.GetByCache();
        if (sesLogModel == null && req["QZToken"] != null)
        {
            //token awaken
            sesLogModel = ES_SesLogBLL.GetByAuthToken(ConvertHelper.ToString(req["QZToken"]), true);
        }
        BaseInfo = new BaseModel
        {
            UID = sesLogModel == null ? 0 : sesLogModel.UserId,
            Token = sesLogModel == null ? ConvertHelper.ToString(req["QZToken"]) : sesLogModel.AuthToken.SafeToString()
            ,
            Platform = ConvertHelper.ToInt32(req["Platform"])
            ,UserModel=sesLogModel
        };
    }

    public _Request Request { get; set; }

    protected _Request GetRequest()
    {
        return this.Request;
    }

    /// <summary>
    /// Controller.OnActionExecutionAsync calls this method after _Controller has already set
    /// Request, so the wrapper is built a second time here.
    /// </summary>
    public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext filterContext)
    {
        Request = new _Request(filterContext.HttpContext.Request);
        var req = Request;
        InitBaseParam(req);

        // Any URL whose path contains these words skips the check, as substrings; the query is
        // not considered.
        if (BaseInfo.UserModel == null && !req.Url.AbsolutePath.ToLower().Contains("login")
            && !req.Url.AbsolutePath.ToLower().Contains("account")
            && !req.Url.AbsolutePath.ToLower().Contains("about")
            && !req.Url.AbsolutePath.ToLower().Contains("/home/share")
            && !req.Url.AbsolutePath.ToLower().Contains("/help/msg")
            )
        {
            // Assigning Result skips the action and leaves ViewBag unset; the script navigates the
            // top window, so pages shown in frames are replaced as a whole.
            filterContext.Result = Content($@"<script>window.top.location.href='../Help/Msg?code=""+ErrCode.WrongToken+""&url=../Account/Login';</script>","text/html");
            return;
        }

        // Reached only when a session exists or the path is one of the exempt ones.
        ViewBag.BaseInfo = BaseInfo;
        ViewBag.StartTime = StartTime;
        base.OnActionExecuting(filterContext);
    }
}
