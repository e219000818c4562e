/*
 * Holds application-wide configuration and startup wiring, and runs hosted lifecycle work for
 * sessions and temporary files. App rebuilds Config from the XML file appsettings.cfg each time
 * LoadCfg runs, exposes the AppSettings section, chooses Redis or in-memory caching, and applies
 * the app-name path base. The startup order matters: AddCache sets UseRedis during service
 * registration, and Init later reads it to initialise CacheHelper; likewise, the ApplicationName
 * set by LoadAppName feeds WxAppRoot. AppLifetime hooks host start and stop to build that root
 * URL, poll every five seconds for ended Redis sessions, log sessions out and clear temporary
 * chart files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EsWeb;
using EsWeb.Models;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Task = System.Threading.Tasks.Task;

public static class App {
	public static string ContentRootPath;
	public static string ApplicationName;
	public static IConfigurationRoot Config;
	public static int SessionTimeout;

	public static bool UseRedis { get; private set; }

	public static event Action<string, Object> SessionEnd;

	/// <summary>
	/// Cached wrapper over the "AppSettings" section. It is created on the first read of
	/// AppSettings and replaced by ReloadCfg.
	/// </summary>
	public static AppSettingSection _appSettings;
	public static AppSettingSection AppSettings { get {
			if (_appSettings == null) {
				_appSettings = new AppSettingSection(Config.GetSection("AppSettings"));
			}
			return _appSettings;

		} }

	public class AppSettingSection {
		IConfigurationSection _section;
		public AppSettingSection(IConfigurationSection section) {
			_section = section;
		}
		/// <summary>
		/// Returns the raw string value of the key within the section. A missing key yields null.
		/// </summary>
		public string this[string key] {
			get {
				return _section[key];
			}
		}
	}

	public static void OnSessionEnd(string key, Object val)
	{
		if (SessionEnd != null)
		{
			SessionEnd(key, val);
		}
	}

	public static void ReloadCfg() {
		LoadCfg();

	
		// The wrapper is rebuilt after LoadCfg because the cached one still holds a section of the
		// previous Config and would keep returning old values.
		_appSettings = new AppSettingSection(Config.GetSection("AppSettings"));
	}

	public static void LoadAppName(this WebApplication app) {
		LoadCfg();
		var raw = Util.GetSetting("AppName", "");
		// If AppName is "es", a request to /es/home reaches the app as /home with path base /es.
		// An empty AppName leaves paths unchanged and ApplicationName empty.
		if (!string.IsNullOrEmpty(raw)) {
			app.UsePathBase("/" + raw);
		}
		ApplicationName = raw;
		Console.WriteLine("LoadAppName:" + raw);
	}

	public static void AddCache(this IServiceCollection services) {
		LoadCfg();
		 
		string redis = Util.GetSetting("RedisCache", "");
		// Any non-empty RedisCache value switches Redis on and is used as its connection string.
		// Cache entries are then prefixed with "_session_".
		UseRedis = !string.IsNullOrEmpty(redis);
		if (UseRedis) { 
			services.AddStackExchangeRedisCache(opt => {
				opt.InstanceName = "_session_";
				opt.Configuration = redis;
			});
		}
		else {
			services.AddMemoryCache();
		}
		 
	    
		Console.WriteLine("RedisCache:" + redis);
	}


	/// <summary>
	/// Builds a fresh configuration from appsettings.cfg on every call, and callers replace Config
	/// wholesale. The file is not marked optional, so Build throws if it is missing.
	/// </summary>
	static void LoadCfg() {
		Config =
			new ConfigurationManager()
		.AddXmlFile("appsettings.cfg")
		.Build();
	}
	public static void Init(this WebApplication app) {
		ContentRootPath = app.Environment.ContentRootPath;
		// Depends on AddCache having set UseRedis beforehand. Until then the flag is false, and
		// the memory-cache branch would be taken.
		if (UseRedis) {
			CacheHelper.Init(Util.GetSetting("RedisCache", ""));
		}
		else {
			CacheHelper.Init(app.Services.GetService(typeof(IMemoryCache)) as IMemoryCache);
		}
		// The code-pages provider must be registered first, because without it GetEncoding("GBK")
		// throws on .NET. ZipStrings.CodePage then makes SharpZipLib use that code page for zip
		// entry names.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		ZipStrings.CodePage = Encoding.GetEncoding("GBK").CodePage;
	}
}

public class AppLifetime : IHostedService, IDisposable {
	/// <summary>
	/// Session-monitor timer. It is created in OnStart and disposed by OnStop and Dispose.
	/// </summary>
	Timer t;

	private readonly IHostApplicationLifetime _lifetime;


	public AppLifetime(IHostApplicationLifetime lifetime) {
		_lifetime = lifetime;
	}
	public void Dispose() {

		t?.Dispose();
	}

	void StartSessionMonitor() {
		// The timer fires immediately and then every five seconds. Exceptions inside are
		// swallowed, so one failed pass does not stop the later ones.
		t = new Timer(a => {
			try {
				if (App.UseRedis) {

					// "_online_" maps a Redis key to a session id, and an entry whose key no
					// longer exists in Redis marks an ended session. The keys are copied with
					// ToArray so entries can be removed during the loop.
					var list = CacheHelper.WebCache.Get<Dictionary<string, string >>("_online_");
					if (list != null && list.Count > 0) {
						List<string> deleted = new List<string>();
						foreach (var key in list.Keys.ToArray()) { 
							if (!CacheHelper.WebCache.InnerRedisCache.KeyExists(key)) {
								deleted.Add(list[key]);
								list.Remove(key);
							}
						}
						if (deleted.Count > 0) {
							// Writes the trimmed map back before logging sessions out. It then
							// points the shared StaticConn at the ESSystem database so the
							// repository reads session records from there.
							CacheHelper.WebCache.Set("_online_", list);
							var repo = new ESSessionRepo();
							var conn = StateManager.StaticConn;
							conn.db = "ESSystem";
							repo.Connect(StateManager.StaticConn);
							foreach (var sesId in deleted) 
							{ 
								if (!string.IsNullOrEmpty(sesId)) {
									Console.WriteLine("SesionEnd." + sesId);
									var sesInfo = repo.GetOne(sesId);
									if (sesInfo != null) {
										WebCore.Logout(StateManager.StaticConn, null, sesInfo, "Session End");
										SessionState.CloseIm(sesId);
									}
								}
							}
						}
					}
				}
				else {
					var val = CacheHelper.WebCache.Get<string>("_");
				}
			}
			catch {

			}
		}, null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
	}

	/// <summary>
	/// Acts only when the ending value is a Dictionary&lt;string, Object&gt; that holds a ConnInfo
	/// under "thisConn". Anything else is ignored.
	/// </summary>
	private void App_SessionEnd(string key, Object obj) {
		Console.WriteLine("App_SessionEnd:" + key);
		if (!(obj is Dictionary<string, Object>)) {
			return;
		}
		var dic = obj as Dictionary<string, Object>;
		if (!dic.ContainsKey("thisConn")) {
			return;
		}
		var conn = dic["thisConn"] as ConnInfo;
		if (conn == null) {
			return;
		}
		WebCore.Logout(conn.m_stateForBradeTix, conn.localDba, null, "Session End");
		SessionState.CloseIm(conn.m_stateForBradeTix.loginInfo.sesId);
	}

	/// <summary>
	/// Deletes each subfolder of the chart path except one named static, and each file except those
	/// whose names end in web.config. It then ensures the static folder exists. The first error
	/// stops the whole pass and is only printed.
	/// </summary>
	internal static void ClearTempFile() {
		try {
			var vPath = Util.GetChartPath();
			if (Directory.Exists(vPath)) {
				var dirs = Directory.GetDirectories(vPath);
				foreach (var dir in dirs) {
					if (!dir.EndsWith(Path.DirectorySeparatorChar + "static")) {
						Directory.Delete(dir, true);
					}
				}
				var files = Directory.GetFiles(vPath);
				foreach (var file in files) {
					if (!file.EndsWith("web.config")) {
						File.Delete(file);
					}
				}
			}
			vPath = Util.GetChartPath("static");

			
		    if(!Directory.Exists(vPath)) {
				Directory.CreateDirectory(vPath);
			}

		}
		catch (Exception e) {
			Console.WriteLine(e.Message);

		}
	}

	void InitWxAppRoot() {
		if (string.IsNullOrEmpty(StateManager.ServerInfo.WebUrl)) {
			StateManager.WxAppRoot = "";
			return;
		}
		var rawUrl = "";
		if (!StateManager.ServerInfo.WebUrl.ToLower().Contains("http"))
		{
			rawUrl = "http://";
		}
		
		if (string.IsNullOrEmpty(App.ApplicationName)) {
			StateManager.WxAppRoot = rawUrl + StateManager.ServerInfo.WebUrl + "/";
		}
		else {
			StateManager.WxAppRoot = rawUrl + StateManager.ServerInfo.WebUrl + "/" + App.ApplicationName + "/";
		}
	}

	public Task StartAsync(CancellationToken cancellationToken) {
		// The work is deferred to lifetime callbacks, so OnStart runs only after the host has
		// fully started.
		_lifetime.ApplicationStarted.Register(OnStart);
		_lifetime.ApplicationStopping.Register(OnStopping);
		_lifetime.ApplicationStopped.Register(OnStop);
		
		return Task.CompletedTask;
	}
	public void OnStart() {

		Console.WriteLine("OnStart");
		InitWxAppRoot();

		StartSessionMonitor();
		ClearTempFile();
		WebSocketConfig.Init();
		App.SessionTimeout = Util.GetSetting("SessionTimeout", 20);

		// The handler is subscribed here, so session-end events raised before start get no
		// handling from this class.
		App.SessionEnd += App_SessionEnd;
	}

	public void OnStopping() {
		Console.WriteLine("OnStopping");
		// In Redis mode, the online map and its sessions outlive the process, so nothing is logged
		// out and the method returns before ClearTempFile. In memory mode the map would be lost,
		// so each listed session is logged out and the map is removed.
		if (App.UseRedis) {
			return;
		}
		else {
			var list = CacheHelper.WebCache.Get<Dictionary<string, string>>("_online_");
			if (list != null && list.Count > 0) {
				var repo = new ESSessionRepo();
				var conn = StateManager.StaticConn;
				conn.db = "ESSystem";
				repo.Connect(StateManager.StaticConn);
				foreach (var key in list.Keys) {
					var sesId = list[key];
					if (!string.IsNullOrEmpty(sesId)) {
						Console.WriteLine("OnStopping." + sesId);
						var sesInfo = repo.GetOne(sesId);
						if (sesInfo != null) {
							WebCore.Logout(StateManager.StaticConn, null, sesInfo, "Application End");
							SessionState.CloseIm(sesId);
						}
					}
				}
				CacheHelper.WebCache.Remove<Dictionary<string, string>>("_online_");
			}
		}

		ClearTempFile();
		Console.WriteLine("OnStopping end");
	}
	public void OnStop() {
		Console.WriteLine("OnStop");
		t?.Change(0, 0);
		t?.Dispose();
	}
	public Task StopAsync(CancellationToken cancellationToken) {
		return Task.CompletedTask;
	}
}
