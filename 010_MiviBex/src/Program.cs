/*
 * The entry point registers services, builds the app and configures the request pipeline in order.
 * Services include the AppLifetime hosted service, MVC with Newtonsoft JSON and an exception
 * filter, Brotli and Gzip compression, raised upload limits, bundling, session, memory cache and
 * the HttpContext accessor. After Build it sets the path base, error handling, session, bundling,
 * compression, forwarded headers, HTTPS redirection and static files, then routing and
 * authorization. It maps four conventional routes, initializes the shared helpers, adds the
 * language middleware and runs.
 */
#region Using Directives

using System;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.IO.Compression;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore;
using Microsoft.Extensions.Configuration;
using MiviBex.Common;
using Microsoft.Extensions.Caching.Memory;
using MiviBex.Web;
using MiviBex.BLL;
using MiviBex.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.ResponseCompression;
using Karambolo.AspNetCore.Bundling;
using Karambolo.AspNetCore.Bundling.NUglify;
using static App;
#endregion Using Directives

#pragma warning disable

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<IHostedService, AppLifetime>();
        //添加控制器支持。Razor视图默认也需要
        builder.Services.AddMvc().AddNewtonsoftJson().AddMvcOptions(opt => {
            opt.Filters.Add(new ApiExceptionFilterAttribute());
        });
        builder.Services.AddResponseCompression(opt=>
        {
            opt.EnableForHttps = true;
            opt.Providers.Add<BrotliCompressionProvider>();
            opt.Providers.Add<GzipCompressionProvider>();
            // Adds JSON and HTML to the default compressible MIME types.
            opt.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[]{ "application/json","text/html" });
        });
        builder.Services.Configure<BrotliCompressionProviderOptions>(opt =>
        {//最优压缩
            opt.Level = CompressionLevel.Optimal;
        });
        builder.Services.Configure<GzipCompressionProviderOptions>(opt =>
        {//最快压缩
            opt.Level = CompressionLevel.Fastest;
        });
        builder.Services.Configure<FormOptions>(opt =>
        {
            // int.MaxValue (about 2 GB) for multipart bodies, matching the Kestrel body limit
            // below, and no practical cap on form value count.
            opt.MultipartBodyLengthLimit = int.MaxValue;
            opt.ValueCountLimit = int.MaxValue;
        });
        builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(opt =>
        {
            opt.Limits.MaxRequestBodySize = int.MaxValue;
        });
        builder.Services.AddBundling()//JS,css压缩
            .UseNUglify();
        //支持会话
        builder.Services.AddSession(cfg =>
        {
            // Appends ".esbi" to the default session cookie name.
            cfg.Cookie.Name += ".esbi";
            cfg.Cookie.IsEssential = true;
        });
        builder.Services.AddMemoryCache();
        builder.Services.AddHttpContextAccessor();
        //开始构建
        var app = builder.Build();

        // Added first in the pipeline, so the path base is stripped before every later middleware
        // and route sees the request.
        app.LoadAppName();//加载程序命名空间，以与其它网站进行区分cookie

        // Gives the static HttpContext helper in MiviBex.Common the accessor registered above.
        MiviBex.Common.HttpContext.Configure(app.Services.GetService<IHttpContextAccessor>());

        var env1 = app.Services.GetService<IWebHostEnvironment>();

        if (app.Environment.IsDevelopment()) { }
        else
        {
            // Outside Development, unhandled exceptions are re-executed at /Home/Error.
            app.UseExceptionHandler("/Home/Error");
            app.UseHsts(); //HSTS 中间件使用 Strict-Transport-Security 标头。
        }
        app.UseSession();
        app.UseBundling();
        app.UseResponseCompression();

        // Accepts the client address and scheme from a proxy's X-Forwarded headers, so the HTTPS
        // redirection that follows sees the original scheme.
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        });
        app.UseHttpsRedirection();
        app.UseStaticFiles();
        // Serves the UpFiles folder under the content root at /UpFiles, in addition to wwwroot
        // from the line above.
        app.UseStaticDir("UpFiles");

        app.UseRouting();

        app.UseAuthorization();//授权，需要安装microsoft.AspNetCore.Authorization.Policy包
        // Only the empty path matches, sending the site root to Home.Index.
        app.MapControllerRoute(//默认路由
            name: "Index",
            pattern: "",
            new { controller = "Home", action = "Index", id = "" });

        // The area:exists constraint makes this match only names of real areas; controller and
        // action default to Home and Board.
        app.MapControllerRoute(//区域下默认路由
           name: "api",
           pattern:  "{area:exists}/{controller}/{action}/{id?}",
            new {  controller = "Home",  action = "Board" });

        // For example /Board/abc reaches Home.Board with shareurl "abc".
        app.MapControllerRoute(
            name: "Board",
            pattern: "Board/{shareurl?}",
            new { controller = "Home", action = "Board" });

        // For example /Report/List/5 reaches ReportController.List with id 5; a bare path falls
        // back to Home.Board.
        app.MapControllerRoute(
             name: "default",
             pattern: "{controller}/{action}/{id?}",
             new { controller = "Home", action = "Board" }); 
        // Runs after Build because Init takes IMemoryCache, registered by AddMemoryCache, from the
        // built service provider.
        app.Init();

        // WebApplication runs mapped endpoints at the end of the pipeline, so the culture is set
        // before controller actions and views execute.
        app.UseMiddleware<LangMiddleware>();
        // Blocks until shutdown; AppLifetime's start, stopping and stopped callbacks fire during
        // this call.
        app.Run(); 
    }
}
