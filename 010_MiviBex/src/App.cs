/*
 * Extension methods on WebApplication handle app-wide setup. They read the AppSettings section of
 * the XML file appsettings.cfg into an AppSettingSection handed to ConfigHelper, and apply an
 * optional path base. They also initialize the cache, session timeout, text encodings and language
 * resources, and serve extra static directories. Program calls LoadAppName before Init, so
 * ConfigHelper is ready when Init reads SessionTimeout. Session-end events from AppCache are
 * routed to App_SessionEnd, which logs off any stored login.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.AspNetCore.Http;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Configuration;
using MiviBex.Common;
using Microsoft.Extensions.Caching.Memory;
using MiviBex.BLL;
using MiviBex.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

public static class App
{
    /// <summary>
    /// Keys are lowercase culture ids matched by LangMiddleware; zh ids keep their region
    /// ("zh-tw"), others are reduced to the language part, so "en-US" is checked as "en". Values
    /// are display names.
    /// </summary>
    public static Dictionary<string, string> supports_langs = new() { { "zh-cn", "中文(简体)" }, { "en", "English" }, { "zh-tw", "中文(繁體)" }
        , { "ja", "日语にほんご" }, { "ko", "韩语한국어" }, { "th", "泰语ภาษาไทย" }, { "vi", "越南语Tiếng Việt" }
        , { "ar","阿拉伯语 Arabisht"}, { "da", "丹麦语 Danish" }, { "de", "德语 Deutsch" }, { "fr", "法语 Français" },{ "id", "印尼语 Indonesian" }
        ,{ "it", "意大利语 Italiano" }, { "pt", "葡萄牙语 Português" }, { "es", "西班牙语 Español" }, { "sv", "瑞典语 Svenska" }
        ,{ "ru","俄语 Русский"}};

    /// <summary>
    /// Adapts an IConfigurationSection to ConfigHelper's interface; the write-only Section setter
    /// lets the wrapped section be swapped, so later indexer reads see the replacement.
    /// </summary>
    public class AppSettingSection : ConfigHelper.IAppSettingSection
    {
        private IConfigurationSection _section;
        public AppSettingSection(IConfigurationSection section, string cfgPath) { _section = section;CfgPath=cfgPath; }
        public IConfigurationSection Section { set { _section = value; } }
        public string this[string key] { get { return _section[key]; } }

        public string CfgPath { get; }

        public event Action? Changed;

        public void OnChange() { Changed?.Invoke(); }
    }

    /// <summary>
    /// 加载程序命名空间，以与其它网站进行区分cookie
    /// </summary>
    /// <param name="app"></param>
    public static void LoadAppName(this WebApplication app)
    {
        var tmp = LoadCfg();
        var cfg = new AppSettingSection(tmp, AppDomain.CurrentDomain.BaseDirectory + "appsettings.cfg");
        // On Changed, the file is re-read and the section replaced, so lookups after a change
        // return the new values.
        cfg.Changed += () => cfg.Section = LoadCfg();
        ConfigHelper.Init(cfg);
        var name = ConfigHelper.GetValue("AppName");
        if (!string.IsNullOrEmpty(name))
        {
            // For example AppName "bi" makes the site answer under /bi, with the prefix moved from
            // Path into PathBase for later middleware.
            app.UsePathBase("/" + name);
        }
    }

    public static void Init(this WebApplication app)
    {
        CacheHelper.Init(app.Services.GetService(typeof(IMemoryCache)) as IMemoryCache);
        // Falls back to 20 when SessionTimeout is missing.
        AppCache.SessionTimeout = ConfigHelper.GetValue("SessionTimeout", 20); ;
        AppCache.SessionEnd += App_SessionEnd;
        // Registering the code-pages provider is what lets GetEncoding("GBK") on the next line
        // succeed; without it that call throws on .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ZipStrings.CodePage = Encoding.GetEncoding("GBK").CodePage;
        LangHelper.Init(Resources.res.ResourceManager);
    }

     private static IConfigurationSection LoadCfg()
     {
         // AddXmlFile is not optional here, so Build throws if appsettings.cfg is missing; only
         // the AppSettings child section is returned.
         IConfigurationRoot con = (new ConfigurationManager()).AddXmlFile("appsettings.cfg").Build();
         return con.GetSection("AppSettings");
     }

    /// <summary>
    /// 配置需要启用静态文件访问服务的目录，访问地址相对于根目录
    /// </summary>
    /// <param name="app"></param>
    /// <param name="subdirs"></param>
    public static void UseStaticDir(this WebApplication app, params string[] subdirs)
    {// Enable middleware to serve static files 
        // This is the content root, so for "UpFiles" files under <content root>/UpFiles are served
        // at /UpFiles/....
        var webRootPath = app.Environment.ContentRootPath;
        
        foreach (var path in subdirs)
        {
            var webPath = Path.Combine(webRootPath, path);
            // PhysicalFileProvider needs an existing root directory, so a missing one is created
            // first.
            if (!Directory.Exists(webPath))
            {
                Directory.CreateDirectory(webPath);
            }
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(webPath),
                RequestPath = "/" + path
            });
            Console.WriteLine($"UseStaticFiles {path}: {webPath}");
        }
    }

    /// <summary>
    /// obj is expected to be the session dictionary; any other type, or a missing or null
    /// "LoginSession" entry, is ignored.
    /// </summary>
    private static void App_SessionEnd(string key, object obj)
    {
        var dc = obj as Dictionary<string, object>;
        if (dc != null && dc.ContainsKey("LoginSession") && dc["LoginSession"] != null)
        {
            ES_SesLogBLL.LogOff(dc["LoginSession"] as ES_SesLogModel);
        }
    }
}
