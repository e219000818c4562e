/*
 * Wrapper over HttpRequest that gives controllers and pages URL, client address, user agent, keyed
 * value, file and application path accessors, each read from the live request on every call.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using MiviBex.Common;
using System;
using System.Linq;

namespace MiviBex.Web;

public class _Request
{
    private HttpRequest req { get; }
    public _Request(Microsoft.AspNetCore.Http.HttpRequest req)
    {
        this.req= req;
    }
    public Uri Url { get { return this.RequestUri; } }

    public string UserHostName { get { return UserHostAddress; } }

    /// <summary>
    /// Built from scheme, host, path base, path and query on every access.
    /// </summary>
    public Uri RequestUri { get { return this.req.GetUri(); } }

    public string UserHostAddress { get {
            // The forwarded header is used only when the setting is exactly "true"; otherwise, or
            // when the header is absent, the connection's remote address is used.
            if (ConfigHelper.GetValue("X-Forwarded") == "true")
            {
                if (req.Headers.ContainsKey("X-Forwarded-For"))
                {
                   return req.Headers["X-Forwarded-For"].FirstOrDefault();
                }
            }
            return req.HttpContext.Connection.RemoteIpAddress.ToString();
        }
    }

    /// <summary>
    /// Path only, with no query string and no path base.
    /// </summary>
    public string RawUrl { get { return this.req.Path; } }

    public string UserAgent { get { return this.req.Headers.UserAgent.FirstOrDefault(); } }

    public string this[string key]
    {
        get
        {
            return this.req.Get(key);
        }
    }

    /// <summary>
    /// Reading Form requires a form content type; other requests throw here.
    /// </summary>
    public IFormFileCollection Files { get { return req.Form.Files; } }

    public string ApplicationPath()
    {
        // AppName "mivi" gives "/mivi"; an empty AppName gives "/".
        return "/" + ConfigHelper.GetValue("AppName", "");
    }
}
