// MiviBex.Common: the request, session and site helpers of the BI pages (System.Web-style
// HttpContext.Current over ASP.NET Core).
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Caching.Memory;

namespace MiviBex.Common
{
    /// <summary>The current request, reached from code that has no controller (HttpContext.Current).</summary>
    public class HttpContext
    {
        private static IHttpContextAccessor _accessor;
        public static void Configure(IHttpContextAccessor accessor) { _accessor = accessor; }

        /// <summary>null outside a request.</summary>
        public static HttpContext Current
        {
            get
            {
                var c = _accessor?.HttpContext;
                return c == null ? null : new HttpContext(c);
            }
        }

        public Microsoft.AspNetCore.Http.HttpContext Inner { get; }
        public HttpContext(Microsoft.AspNetCore.Http.HttpContext inner) { Inner = inner; }
        public SessionState Session => new SessionState(Inner.Session);
        public HttpRequest Request => Inner.Request;
        public HttpResponse Response => Inner.Response;
        public ConnectionInfo Connection => Inner.Connection;
        public string ServerMapPath(string path) => Inner.ServerMapPath(path);
    }

    /// <summary>The objects of one browser session, kept in the site's memory cache under the ASP.NET
    /// session id; they expire after AppCache.SessionTimeout idle minutes, which calls AppCache.SessionEnd.</summary>
    public class SessionState
    {
        private readonly ISession _session;
        public SessionState(ISession session) { _session = session; }

        public string GetSessionID() => _session.GetSessionID();
        private string Key => "Session_" + _session.Id;

        private Dictionary<string, object> Items(bool create)
        {
            if (CacheHelper.GetCache(Key) is Dictionary<string, object> d) return d;
            if (!create) return null;
            d = new Dictionary<string, object>();
            // A value in the ASP.NET session makes it keep its id (and send its cookie).
            _session.SetString("_", "1");
            var opt = new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(Math.Max(1, AppCache.SessionTimeout)) };
            opt.RegisterPostEvictionCallback((k, v, reason, _) => { if (reason == EvictionReason.Expired) AppCache.OnSessionEnd(k.ToString(), v); });
            CacheHelper.SetCache(Key, d, opt);
            return d;
        }

        public object Get(string key) { var d = Items(false); return d != null && d.TryGetValue(key, out object v) ? v : null; }
        public T Get<T>(string key) => Get(key) is T t ? t : default;
        public void Set(string key, object value) { var d = Items(true); lock (d) d[key] = value; }
        public void Abandon() { CacheHelper.RemoveCache(Key); _session.Clear(); }
    }

    public static class RequestExtensions
    {
        /// <summary>A value of the query string, else of the posted form.</summary>
        public static string Get(this HttpRequest req, string key)
        {
            if (req.Query.TryGetValue(key, out var q)) return q.ToString();
            if (req.HasFormContentType && req.Form.TryGetValue(key, out var f)) return f.ToString();
            return null;
        }

        public static Uri GetUri(this HttpRequest req) => new Uri(req.GetDisplayUrl());

        public static string GetSessionID(this ISession session) => session.Id;

        /// <summary>An object of the session (see SessionState).</summary>
        public static T Get<T>(this ISession session, string key) => new SessionState(session).Get<T>(key);

        /// <summary>A "~/" path under the program's folder.</summary>
        public static string ServerMapPath(this Microsoft.AspNetCore.Http.HttpContext context, string path)
        {
            string rel = (path ?? "").TrimStart('~').TrimStart('/', '\\');
            string full = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel.Replace('/', Path.DirectorySeparatorChar));
            return path != null && path.EndsWith("/") && !full.EndsWith(Path.DirectorySeparatorChar) ? full + Path.DirectorySeparatorChar : full;
        }
    }

    public static class HttpHelper
    {
        /// <summary>A post whose Referer names another host, unless the setting AllCrossSitePost is "true".</summary>
        public static bool IsCrossSitePost()
        {
            if (ConfigHelper.GetValue("AllCrossSitePost").ToLower() == "true") return false;
            var req = HttpContext.Current?.Request;
            string refer = req?.Headers.Referer.ToString();
            if (req == null || string.IsNullOrEmpty(refer)) return false;
            return !Uri.TryCreate(refer, UriKind.Absolute, out Uri u) || !string.Equals(u.Authority, req.Host.Value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The Referer of the request; with isClearSign, without its query string.</summary>
        public static string GetRefer(bool isClearSign, HttpRequest req)
        {
            string refer = req?.Headers.Referer.ToString() ?? "";
            return isClearSign && refer.Contains('?') ? refer.Substring(0, refer.IndexOf('?')) : refer;
        }
    }
}
