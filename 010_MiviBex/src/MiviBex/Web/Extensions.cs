/*
 * HTTP helpers for request logging, path access, cookies and uploaded files.
 * ApiExceptionFilterAttribute uses the two ToString2 methods, the API auth filter uses GetPath,
 * and AuthMvcAttribute uses AddCookie.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using System;
using System.Linq;
using System.Text;

namespace MiviBex.Web;

public static class Extensions
{

    public static HttpRequest GetRequest(this ExceptionContext ctx)
    {
        return ctx.HttpContext.Request;
    }

    public static string ToString2(this HttpRequest request)
    {
        StringBuilder msg = new StringBuilder();
        msg.Append("Method: "); msg.Append(request.Method);
        msg.Append(", RequestUri: '"); msg.Append(request.Path);
        msg.Append(", Headers:\r\n{");
        foreach (var x in request.Headers)
        {
            msg.Append("\r\n  ");
            msg.Append(x.Key);
            msg.Append(": ");
            // Header names are compared case-insensitively, so "cookie" and "COOKIE" are both
            // masked.
            if (string.Equals(x.Key, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Key, "Cookie", StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Key, "QZToken", StringComparison.OrdinalIgnoreCase))
            {
                msg.Append("***");
            }
            else
            {
                msg.Append(x.Value);
            }
        }
        msg.Append(request.Headers);

        msg.Append("}");
        return msg.ToString();
    }

    public static string ToString2(this IFormCollection form)
    {
        // Produces "a=1&b=2" without URL encoding; a field with several values shows them
        // comma-joined.
        return string.Join("&", form.Keys.Select(t => $"{t}={form[t]}"));
    }

    public static string GetPath(this HttpRequest request)
    {
        return request.Path;
    }

    /// <summary>
    /// add cookie
    /// </summary>
    /// <param name="res"></param>
    /// <param name="cookieName"></param>
    /// <param name="obj"></param>
    /// <param name="minute"></param>
    /// <param name="domain"></param>
    public static void AddCookie(this HttpResponse res, string cookieName, string obj, int minute = 20, string domain = "/")
    {
        // The domain parameter is used as the cookie Path; expiry is the server's local time plus
        // minute, 20 minutes by default.
        res.Cookies.Append(cookieName, obj, new Microsoft.AspNetCore.Http.CookieOptions { Path = domain, Expires = System.DateTime.Now.AddMinutes(minute) });
    }

    public static void AppendCookie(this HttpResponse response, string name, string value)
    {
        // Without options the cookie has no expiry, so it lasts only for the browser session.
        response.Cookies.Append(name, value);
    }

    public static void AppendCookie(this HttpResponse response, string name, string value,string path)
    {
        response.Cookies.Append(name, value,new CookieOptions { Path=path});
    }

    public static void AppendCookie(this HttpResponse response, string name, string value,DateTime expires)
    {
        response.Cookies.Append(name, value, new CookieOptions {  Expires=expires});
    }

    public static string[] GetNames(this IFormFileCollection files)
    {
        // Returns the form field names of the uploads, not the client file names.
        return files.Select(t => t.Name).ToArray();
    }
}
