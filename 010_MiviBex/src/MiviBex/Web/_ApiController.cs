/*
 * Base for API controllers that replaces the MVC Request property with a _Request wrapper, rebuilt
 * at the start of every action.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using System.Threading.Tasks;

namespace MiviBex.Web;

public class _ApiController : Controller
{

    public _Request GetRequest()
    {
        return this.Request;
    }

    /// <summary>
    /// 取得当前请求上下文
    /// </summary>
    /// <returns></returns>
    public HttpContext GetHttpContext()
    {
        return HttpContext;
    }

    /// <summary>
    /// Null until OnActionExecutionAsync runs, so it cannot be used in constructors.
    /// </summary>
    public _Request Request { get; set; }

    public override Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Set before the base call so action filters and the action see the wrapper.
        Request = new _Request(context.HttpContext.Request);
        return base.OnActionExecutionAsync(context, next);
    }
}
