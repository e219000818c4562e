/*
 * Base for MVC controllers: it exposes the session, the HttpContext and a _Request wrapper that
 * replaces the MVC Request property and is set at the start of every action.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Security.Policy;
using System.Threading.Tasks;

namespace MiviBex.Web;

public class _Controller : Controller
{
    /// <summary>
    /// Reads HttpContext.Session on each access, so it is available only while a request is being
    /// handled.
    /// </summary>
    public ISession Session { get { return HttpContext.Session; } }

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

    public _Request Request { get; set; }

    public override Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        Request=new _Request(context.HttpContext.Request);
        return base.OnActionExecutionAsync(context, next);
    }

}
