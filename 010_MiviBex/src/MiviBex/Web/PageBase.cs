/*
 * Razor page base with an object model whose ExecuteAsync writes nothing, and whose Request
 * property builds a new _Request wrapper on each access.
 */
using Microsoft.AspNetCore.Mvc.Razor;
using System.Threading.Tasks;

namespace MiviBex.Web;

public class PageBase:RazorPage<object>
{

    public override Task ExecuteAsync()
    {
        return Task.CompletedTask;
    }

    public _Request Request
    {
        get
        {
            return new _Request(Context.Request);
        }
    }

}
