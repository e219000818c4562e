/*
 * Base for API controllers: before each action it resolves the current session, first from the
 * cache and then by reviving it from the QZToken value, and stores the user id, token, platform
 * and session model in BaseInfo for the action to read.
 */
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;
using System.Threading.Tasks;

namespace MiviBex.Web;

public class BaseApiController:_ApiController
{
    public BaseModel BaseInfo { get; private set; }

    /// <summary>
    /// UserID and Token return 0 and "" until InitBaseParam has run for the current request.
    /// </summary>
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

    public void InitBaseParam(Microsoft.AspNetCore.Http.HttpRequest req)
    {
        HttpHelper.GetRefer(isClearSign:true,req);
        // Only whether a token is present is logged; its value is replaced with "***".
        LogHelper.Debug("QZToken:" + (string.IsNullOrEmpty(req.Get("QZToken")) ? "" : "***"),null);
        var sesLogModel = ES_SesLogBLL.GetByCache();
        // The token lookup runs only when the cache has no session and a QZToken value exists;
        // otherwise UID stays 0.
        if (sesLogModel == null && req.Get("QZToken") != null)
        {
            //token awaken
            sesLogModel = ES_SesLogBLL.GetByAuthToken(ConvertHelper.ToString(req.Get("QZToken")), true);
        }
        // Without a session, Token falls back to the raw request value, so it can be set while UID
        // is 0.
        BaseInfo = new BaseModel {
            UID = sesLogModel == null ? 0 : sesLogModel.UserId,
            Token = sesLogModel == null ? ConvertHelper.ToString(req.Get("QZToken")) : sesLogModel.AuthToken.SafeToString()
            ,Platform=ConvertHelper.ToInt32(req.Get("Platform"))
            ,UserModel=sesLogModel
        };
        LogHelper.Debug(BaseInfo,null);
    }

    public override Task OnActionExecutionAsync(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context, Microsoft.AspNetCore.Mvc.Filters.ActionExecutionDelegate next)
    {
        // BaseInfo is filled before the base call, which sets the Request wrapper and then runs
        // the action.
        InitBaseParam(context.HttpContext.Request);
        return base.OnActionExecutionAsync(context, next);
    }
}
