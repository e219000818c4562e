// Stand-in for Karambolo.AspNetCore.Bundling and Karambolo.AspNetCore.Bundling.NUglify, which NuGet
// does not serve here. Written from its callers (010's Program.cs: AddBundling().UseNUglify(),
// UseBundling(); Common/Scripts.cs and Styles.cs: ViewHelpers.Scripts/Styles.RenderAsync(paths)).
// RenderAsync writes one tag for a bundle of the given files ("~/..." paths under the web root); the
// UseBundling middleware answers that bundle's address with the files joined and minified by NUglify.
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NUglify;

namespace Karambolo.AspNetCore.Bundling
{
    public class BundlingConfigurer
    {
        internal bool Minify;
    }

    public static class BundlingExtensions
    {
        internal const string Prefix = "/bundles/";
        internal static BundlingConfigurer Config = new BundlingConfigurer();
        internal static IHttpContextAccessor Accessor;

        public static BundlingConfigurer AddBundling(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            return Config = new BundlingConfigurer();
        }

        /// <summary>Answers GET /bundles/{js|css}?f=a,b with the files joined (and minified).</summary>
        public static IApplicationBuilder UseBundling(this IApplicationBuilder app)
        {
            Accessor = app.ApplicationServices.GetService<IHttpContextAccessor>();
            var env = app.ApplicationServices.GetRequiredService<IWebHostEnvironment>();
            return app.Use(async (ctx, next) =>
            {
                string path = ctx.Request.Path.Value ?? "";
                if (!path.StartsWith(Prefix) || !HttpMethods.IsGet(ctx.Request.Method)) { await next(); return; }
                bool js = path.EndsWith("js");
                var text = new StringBuilder();
                foreach (string f in ctx.Request.Query["f"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var file = env.WebRootFileProvider.GetFileInfo(f.TrimStart('~'));
                    if (!file.Exists) continue;
                    using var rd = new StreamReader(file.CreateReadStream());
                    text.AppendLine(await rd.ReadToEndAsync());
                }
                string body = text.ToString();
                if (Config.Minify)
                {
                    var r = js ? Uglify.Js(body) : Uglify.Css(body);
                    if (!r.HasErrors) body = r.Code;
                }
                ctx.Response.ContentType = js ? "text/javascript" : "text/css";
                await ctx.Response.WriteAsync(body);
            });
        }

        internal static IHtmlContent Tag(string kind, string[] paths)
        {
            string b = Accessor?.HttpContext?.Request.PathBase.Value ?? "";
            string url = b + Prefix + kind + "?f=" + UrlEncoder.Default.Encode(string.Join(",", paths.Select(p => p.TrimStart('~'))));
            return new HtmlString(kind == "js" ? $"<script src=\"{url}\"></script>" : $"<link href=\"{url}\" rel=\"stylesheet\" />");
        }
    }
}

namespace Karambolo.AspNetCore.Bundling.NUglify
{
    public static class NUglifyExtensions
    {
        public static BundlingConfigurer UseNUglify(this BundlingConfigurer c) { c.Minify = true; return c; }
    }
}

namespace Karambolo.AspNetCore.Bundling.ViewHelpers
{
    public static class Scripts
    {
        public static Task<IHtmlContent> RenderAsync(params string[] paths) => Task.FromResult(BundlingExtensions.Tag("js", paths));
    }

    public static class Styles
    {
        public static Task<IHtmlContent> RenderAsync(params string[] paths) => Task.FromResult(BundlingExtensions.Tag("css", paths));
    }
}
