using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using EsWeb.Utility;

namespace EsWeb.Controllers
{
    /// <summary>
    /// The session and role checks of AuthAttribute, then the mobile design right of the controller
    /// (iESWebBaseApiController.HasMobileDgnAuth), as TmpDgnAttribute does for the web designer.
    /// </summary>
    public class MobileDgnAttribute : AuthAttribute
    {
        public MobileDgnAttribute(params string[] roles) : base(roles)
        {
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (context.Controller is iESWebBaseApiController c && !c.HasMobileDgnAuth())
                context.Result = new ApiResult() { ret = -1, code = StatusCodes.Status403Forbidden, msg = Util.GetString(Resources.res.ResourceManager, "R80716", "当前用户没有权限") };
        }
    }
}
