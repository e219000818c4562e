/*
 * Reads a "key=value;key=value" connection text into named fields. Several key spellings are
 * accepted for most fields, and keys are case-insensitive. Segments that do not form a key=value
 * pair are skipped, as are keys that are not recognised. Fields that are never given stay empty
 * strings. The result also offers a flag view of the sample setting and a display string with the
 * password masked.
 */
using System;

namespace DorreRen.Public
{
    /// <summary>
    /// db=...;driver=...;...;path=...;... 形式的数据库连接配置。
    /// </summary>
    public class DbConnConfig
    {
        /// <summary>db= / dbtype= / dbms= / type=</summary>
        public string DbType { get; private set; } = "";
        /// <summary>driver=</summary>
        public string Driver { get; private set; } = "";
        /// <summary>server= / host= / dbserver=</summary>
        public string Server { get; private set; } = "";
        /// <summary>port=</summary>
        public string Port { get; private set; } = "";
        /// <summary>user= / uid= / username=</summary>
        public string User { get; private set; } = "";
        /// <summary>pwd= / password= / passwd=</summary>
        public string Pwd { get; private set; } = "";
        /// <summary>path= / dbpath= / datapath=</summary>
        public string DbPath { get; private set; } = "";
        /// <summary>managetool=</summary>
        public string ManageTool { get; private set; } = "";
        /// <summary>sample=，1/true/yes 视为启用</summary>
        public string Sample { get; private set; } = "";
        /// <summary>entrydb=</summary>
        public string Entrydb { get; private set; } = "";

        /// <summary>
        /// The comparison is on the trimmed value. It is true only for "1", "true" or "yes" in any
        /// case, so "0", "no" or any other text gives false.
        /// </summary>
        public bool SampleEnabled
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Sample)) return false;
                return Sample.Trim() == "1" || string.Equals(Sample.Trim(), "true", StringComparison.OrdinalIgnoreCase) || string.Equals(Sample.Trim(), "yes", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>解析 key=value;key2=value2，key 不区分大小写，未知 key 忽略</summary>
        public static DbConnConfig Parse(string raw)
        {
            var c = new DbConnConfig();
            // Null or blank input gives an object whose fields are all empty.
            if (string.IsNullOrWhiteSpace(raw)) return c;
            // The text is split on ';' before any key is read, so a value can never contain ';'.
            var segs = raw.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (var seg in segs)
            {
                if (string.IsNullOrWhiteSpace(seg)) continue;
                int eq = seg.IndexOf('=');
                // A segment with no '=' (eq -1) is skipped, and so is one that starts with '=' (eq
                // 0).
                if (eq <= 0) continue;
                // Only the first '=' separates key from value, so "pwd=a=b" sets Pwd to "a=b".
                var k = seg[..eq].Trim();
                var v = seg[(eq + 1)..].Trim();
                if (k.Length == 0) continue;
                // When the same field is set more than once, the last segment wins. For example,
                // "db=x;type=y" leaves DbType "y".
                switch (k.ToLowerInvariant())
                {
                    case "db":
                    case "dbtype":
                    case "dbms":
                    case "type":
                        c.DbType = v;
                        break;
                    case "driver":
                        c.Driver = v;
                        break;
                    case "server":
                    case "host":
                    case "dbserver":
                        c.Server = v;
                        break;
                    case "port":
                        c.Port = v;
                        break;
                    case "user":
                    case "uid":
                    case "username":
                        c.User = v;
                        break;
                    case "pwd":
                    case "password":
                    case "passwd":
                        c.Pwd = v;
                        break;
                    case "path":
                    case "dbpath":
                    case "datapath":
                        c.DbPath = v;
                        break;
                    case "managetool":
                        c.ManageTool = v;
                        break;
                    case "sample":
                        c.Sample = v;
                        break;
                    case "entrydb":
                        c.Entrydb = v;
                        break;
                }
            }
            return c;
        }

        /// <summary>不含密码的连接描述</summary>
        public string ToSafeString()
        {
            // Pwd is always replaced by "***". ManageTool and Sample do not appear in this string.
            return $"db={DbType};driver={Driver};server={Server};port={Port};user={User};pwd=***;path={DbPath};entrydb={Entrydb}";
        }
    }
}
