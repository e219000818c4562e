/*
 * URL and HTML helpers for views: Action2 lets the controller argument carry a leading segment
 * that becomes a route value, and both Raw2 overloads HTML-encode text before wrapping it as
 * markup.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;

namespace MiviBex.Common;

public static class HelperExtensions
{
    public static string Action2(this IUrlHelper helper,string action, string controller)
    {
        string name = "";
        // Splits at the first slash, so controller "Admin/User" gives name "Admin" and controller
        // "User"; with no slash, name stays empty and is still passed as a route value.
        if (controller.IndexOf("/") > -1)
        {
            name = controller.Substring(0, controller.IndexOf("/"));
            controller = controller.Substring(controller.IndexOf("/") + 1);
        }
        return helper.Action(action, controller, new {name});
    }
    public static IHtmlContent Raw2(this IHtmlHelper<object> helper,string val)
    {
        // Encoding happens before wrapping, so "<b>" is written out as "&lt;b&gt;" text and not as
        // markup.
        return helper.Raw(System.Web.HttpUtility.HtmlEncode(val));
    }
    /// <summary>The same for a text, as the pages call it ("...".Raw2()).</summary>
    public static IHtmlContent Raw2(this string val) => new HtmlString(System.Web.HttpUtility.HtmlEncode(val));
}
