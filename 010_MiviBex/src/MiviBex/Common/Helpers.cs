// MiviBex.Common: language, log, settings, cache and file helpers.
using System.Collections.Concurrent;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Caching.Memory;

namespace MiviBex.Common
{
    public static class LangHelper
    {
        private static ResourceManager _rm;
        public static void Init(ResourceManager rm) { _rm = rm; }

        /// <summary>The text of a resource id in the current UI language, else def; with no def, the
        /// "Undefined Resource" text that ResourceExternal.LoadResString gives.</summary>
        public static string GetString(string id, string def = "")
        {
            string s = null;
            try { s = _rm?.GetString(id); }
            catch (MissingManifestResourceException) { }
            return s ?? (string.IsNullOrEmpty(def) ? "Undefined Resource " + id : def);
        }

        /// <summary>The current UI language name (e.g. "zh-CN").</summary>
        public static string GetRs() => System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
    }

    public static class LogHelper
    {
        private static readonly object _lock = new();
        private static void Write(string level, object msg, Exception ex)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {(msg is string s ? s : ConvertHelper.ToJson(msg))}{(ex == null ? "" : " " + ex)}";
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(dir);
                lock (_lock) File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
            }
            catch (IOException) { Console.Error.WriteLine(line); }
        }
        public static void Error(object msg, Exception ex = null) => Write("ERROR", msg, ex);
        public static void Info(object msg, Exception ex = null) => Write("INFO", msg, ex);
        /// <summary>Written only when the setting Debug is "true".</summary>
        public static void Debug(object msg, Exception ex = null)
        {
            if (ConfigHelper.GetValue("Debug") == "true") Write("DEBUG", msg, ex);
        }
    }

    /// <summary>The settings of appsettings.cfg (XML, element AppSettings).</summary>
    public static class ConfigHelper
    {
        public interface IAppSettingSection
        {
            string this[string key] { get; }
            string CfgPath { get; }
            event Action Changed;
            void OnChange();
        }

        private static IAppSettingSection _section;
        public static void Init(IAppSettingSection section) { _section = section; }

        /// <summary>The value of a setting; "" when it is missing.</summary>
        public static string GetValue(string key) => _section?[key] ?? "";
        public static string GetValue(string key, string def) { string v = GetValue(key); return string.IsNullOrEmpty(v) ? def : v; }
        public static int GetValue(string key, int def) => int.TryParse(GetValue(key), out int v) ? v : def;
        public static int GetInt32Value(string key) => GetValue(key, 0);

        /// <summary>Writes a setting into the file and reloads the settings.</summary>
        public static void WriteSetting(string key, string value)
        {
            string path = _section.CfgPath;
            XDocument doc = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("configuration"));
            XElement set = doc.Root.Name == "AppSettings" ? doc.Root : doc.Root.Element("AppSettings");
            if (set == null) doc.Root.Add(set = new XElement("AppSettings"));
            XElement e = set.Element(key);
            if (e == null) set.Add(new XElement(key, value ?? "")); else e.Value = value ?? "";
            doc.Save(path);
            _section.OnChange();
        }
    }

    /// <summary>The memory cache of the site; Inner is the IMemoryCache itself.</summary>
    public class WebCache
    {
        public IMemoryCache Inner { get; }
        internal readonly ConcurrentDictionary<string, byte> Keys = new();
        public WebCache(IMemoryCache inner) { Inner = inner; }
    }

    public static class CacheHelper
    {
        public static WebCache WebCache { get; private set; } = new WebCache(new MemoryCache(new MemoryCacheOptions()));
        public static void Init(IMemoryCache cache) { if (cache != null) WebCache = new WebCache(cache); }

        public static object GetCache(string key) => WebCache.Inner.Get(key);

        public static void SetCache(string key, object value, MemoryCacheEntryOptions options = null)
        {
            WebCache.Keys[key] = 0;
            WebCache.Inner.Set(key, value, options ?? new MemoryCacheEntryOptions());
        }

        public static void RemoveCache(string key) { WebCache.Keys.TryRemove(key, out _); WebCache.Inner.Remove(key); }

        /// <summary>Removes every entry whose key starts with prefix.</summary>
        public static void RemoveAllCache(string prefix)
        {
            foreach (string k in WebCache.Keys.Keys.Where(k => k.StartsWith(prefix))) RemoveCache(k);
        }
    }

    /// <summary>Session length in minutes and the handler called when a session expires.</summary>
    public static class AppCache
    {
        public static int SessionTimeout { get; set; } = 20;
        public static event Action<string, object> SessionEnd;
        internal static void OnSessionEnd(string key, object value) => SessionEnd?.Invoke(key, value);
    }

    /// <summary>Values kept for a while across requests (login states, drill and linkage data).</summary>
    public static class QZCache
    {
        public static object Get(string key) => CacheHelper.GetCache("QZ_" + key);
        public static void Set(string key, object value) => CacheHelper.SetCache("QZ_" + key, value);
        public static void Set(string key, object value, DateTime expires) =>
            CacheHelper.SetCache("QZ_" + key, value, new MemoryCacheEntryOptions { AbsoluteExpiration = expires });
        public static void Remove(string key) => CacheHelper.RemoveCache("QZ_" + key);
    }

    public static class FileHelper
    {
        public static void CreateDirectory(string dir) => Directory.CreateDirectory(dir);
        public static bool IsExist(string path) => File.Exists(path);
        public static void DeleteFile(string path) { if (File.Exists(path)) File.Delete(path); }
        public static byte[] GetFileBytes(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;
        public static string ReadFile(string path) => File.Exists(path) ? File.ReadAllText(path) : "";
        /// <summary>Writes the text, replacing the file.</summary>
        public static void UpdateFile(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }
        public static void WriteFile(string path, byte[] data) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, data ?? new byte[0]); }
    }

    /// <summary>Encryption of the stored password and the login files.</summary>
    public static class EncryptHelper
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("MiviBex.Common.EncryptHelper"));

        public static string EncryptMessage(string text)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            byte[] data = aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? ""), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(data).ToArray());
        }

        /// <summary>The plain text; "" for a text that does not decrypt.</summary>
        public static string DecryptMessage(string text)
        {
            try
            {
                byte[] all = Convert.FromBase64String(text ?? "");
                using var aes = Aes.Create();
                aes.Key = Key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(all.Skip(16).ToArray(), all.Take(16).ToArray()));
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException) { return ""; }
        }

        public static string Md5Str(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLower();
    }

    public static class CommonHelper
    {
        public static string GenToken() => Guid.NewGuid().ToString("N");

        public static bool IsMoblie(string userAgent) =>
            System.Text.RegularExpressions.Regex.IsMatch(userAgent ?? "", "android|iphone|ipad|ipod|mobile|windows phone", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>The ODBC drivers this machine has (sections of /etc/odbcinst.ini).</summary>
        public static List<string> GetDBDriver()
        {
            const string ini = "/etc/odbcinst.ini";
            if (!File.Exists(ini)) return new List<string>();
            return File.ReadAllLines(ini).Select(l => l.Trim()).Where(l => l.StartsWith("[") && l.EndsWith("]") && l != "[ODBC]")
                .Select(l => l.Trim('[', ']')).ToList();
        }
    }
}

namespace MiviBex.Common
{
    public static class Resources
    {
        /// <summary>The language texts of the pages: a resource "MiviBex.Resources.res" that this build does
        /// not ship, so LangHelper gives each caller's default text.</summary>
        public class res
        {
            public static ResourceManager ResourceManager { get; } = new ResourceManager("MiviBex.Resources.res", typeof(res).Assembly);
        }
    }
}
