/*
 * Authorization filter for MVC pages: it runs the same session check as the API filter on the
 * wrapped request. On failure it chooses between a platform message, a message page, or a redirect
 * to setup or login, depending on the error code, the token and the URL, and for embed or board
 * URLs it also records that URL in a cookie.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;
using System;
using System.Linq;

namespace MiviBex.Web;

public class AuthMvcAttribute:ActionFilterAttribute,IAuthorizationFilter
{
    private bool NeedAuth = true;
    public AuthMvcAttribute(bool needAuth = true)
    {
        NeedAuth = needAuth;
    }

    private _Request GetRequest(AuthorizationFilterContext filterContext)
    {
        return new _Request(filterContext.HttpContext.Request);
    }

    void IAuthorizationFilter.OnAuthorization(AuthorizationFilterContext filterContext)
    {
        if (!NeedAuth)
        {
            return;
        }

        var request = GetRequest(filterContext);

        // The token is trimmed and lower-cased before the check, so a whitespace-only token counts
        // as empty in the WrongToken branches below.
        var token = ConvertHelper.ToString(request["QZToken"]).Trim().ToLower();

        var res = ES_SesLogBLL.CheckAuth(request.RawUrl, token, ConvertHelper.ToInt32(request["ObjId"]),
            ConvertHelper.ToInt32(request["TableId"]),
            ConvertHelper.ToInt32(request["CId"]),
            ConvertHelper.ToInt32(request["srcCId"]));

        if (res != ErrCode.Normal)
        {
            // Lower-cased path plus query with any trailing slash removed, used both to choose the
            // redirect and as the cookie value at the end.
            var msg = request.Url.PathAndQuery.ToLower().TrimEnd('/');

            if (res == ErrCode.PlatformNotAllow)
            {
                filterContext.Result = new PartialViewResult
                {
                    ViewName="~/Views/Prepare/_Msg.cshtml", ViewData = new ViewDataDict
                    {
                        {"Msg",res.GetDescription(true) }
                    }
                };
            }
            else
            {
                // ApplicationPath is "/" plus AppName; with AppName "mivi" this becomes "/mivi",
                // but with an empty AppName it becomes "", and EndsWith("") is true for every URL,
                // so every WrongToken request without a token then redirects.
                var app=request.ApplicationPath().ToLower().TrimEnd('/');

                //error
                if (res == ErrCode.WrongToken && !string.IsNullOrWhiteSpace(token))
                {
                    // A token was sent but rejected, so the message page is shown with
                    // ShowLoginUrl set to "0" rather than redirecting.
                    filterContext.Result = new PartialViewResult
                    {
                        ViewName = "~/Views/Help/Msg.cshtml", ViewData = new ViewDataDict {
                                {"Msg",res.GetDescription(true) }
                                    ,{"ShowLoginUrl","0" }
                    }
                    };
                }
                else if (res == ErrCode.WrongToken && (string.IsNullOrWhiteSpace(msg) || msg.EndsWith(app) || msg.EndsWith("/home") || msg.EndsWith("/home/index")))
                {
                    // Reached only with an empty token on the site root or home URLs; a blank
                    // Server setting sends the user to setup instead of login.
                    if (string.IsNullOrWhiteSpace(ConfigHelper.GetValue("Server")))
                    {
                        filterContext.Result = new RedirectResult("~/Setup/Index");
                    }
                    else
                    {
                        filterContext.Result = new RedirectResult("~/Account/Login");
                    }
                }
                else
                {
                    // Every other failure, including WrongToken with no token on any other page,
                    // shows the message page with the error description.
                    filterContext.Result = new PartialViewResult
                    {
                        ViewName = "~/Views/Help/Msg.cshtml", ViewData=new ViewDataDict
                    {
                        {"Msg",res.GetDescription(true) }
                    }
                    };
                }
            }

            // Runs for every failure branch, so the "from" cookie, which expires after 20 minutes
            // with path "/", holds the embed or board URL, for example "/home/embed?id=3".
            if(msg.Contains("/home/embed") || msg.Contains("/home/board"))
            {
                filterContext.HttpContext.Response.AddCookie("from", msg);
            }
        }
    }
}
