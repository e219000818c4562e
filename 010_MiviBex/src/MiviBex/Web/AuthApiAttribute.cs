/*
 * Authorization filter for API actions: unless it is constructed with false, it passes the request
 * path, QZToken and the ObjId, TableId, CId and srcCId values, converted to integers, to the
 * session check, and on any result other than Normal it short-circuits with an error response.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using MiviBex.BLL;
using MiviBex.Common;

namespace MiviBex.Web;

public class AuthApiAttribute:ActionFilterAttribute,IAuthorizationFilter
{
    private bool NeedAuth = true;
    public AuthApiAttribute(bool needAuth=true)
    {
        NeedAuth = needAuth;
    }

    /// <summary>
    /// Runs at the authorization stage, so setting Result here stops the request before any action
    /// filter or the action itself runs.
    /// </summary>
    void IAuthorizationFilter.OnAuthorization(AuthorizationFilterContext filterContext)
    {
        if (!NeedAuth)
        {
            return;
        }
        var request = filterContext.HttpContext.Request;
        ErrCode res = ES_SesLogBLL.CheckAuth(request.GetPath(), request.Get("QZToken"), ConvertHelper.ToInt32(request.Get("ObjId")), ConvertHelper.ToInt32(request.Get("TableId")), ConvertHelper.ToInt32(request.Get("CId")), ConvertHelper.ToInt32(request.Get("srcCId")));

        if (res != ErrCode.Normal)
        {
            //response
            filterContext.Result = ConvertHelper.ToResMsg(new RetInfo(res));
        }
    }
}
