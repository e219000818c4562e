/*
 * Turns the raw command-line arguments into one options object. A quiet switch can appear in any
 * of several spellings and at any position. If there is no quiet switch, only the first two
 * arguments count, each at a fixed position. If there is one, every other non-blank argument is
 * taken in order as target path, version and database connection text. DbConnConfig.Parse is the
 * intended consumer of that connection text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DorreRen.Public
{
    /// <summary>
    /// 命令行解析：含静默开关时，其余参数依次为目标路径、版本号、可选数据库连接串（db=...;driver=...;...）。
    /// </summary>
    public class CmdLineOptions
    {
        public const string QuietSwitch = "/quiet";
        /// <summary>静默开关的各种写法（大小写不敏感）</summary>
        public static readonly string[] QuietSwitchAliases = new string[] { "/quiet", "/q", "-q", "-quiet", "--quiet" };

        /// <summary>启动时命中静默模式</summary>
        public bool Quiet { get; private set; }
        /// <summary>目标路径</summary>
        public string TargetPath { get; private set; } = "";
        /// <summary>版本号字面量</summary>
        public string Version { get; private set; } = "";
        /// <summary>db=...;driver=...;... 原始连接片段</summary>
        public string DbConfigRaw { get; private set; } = "";
        /// <summary>是否给出了数据库连接串</summary>
        public bool HasDbConfig => !string.IsNullOrWhiteSpace(DbConfigRaw);

        public static bool IsQuietArg(string s)
        {
            // Null or empty is never a switch. Surrounding spaces are trimmed, so " /Q " matches
            // "/q".
            if (string.IsNullOrEmpty(s)) return false;
            var t = s.Trim();
            foreach (var a in QuietSwitchAliases)
                if (string.Equals(t, a, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // 命令行中任意位置含静默开关时进入静默模式；
        // 否则 args[0]、args[1] 分别为目标路径与版本号。
        public static CmdLineOptions Parse(string[] args)
        {
            var o = new CmdLineOptions();
            // With no arguments, every property keeps its default: Quiet false and empty strings.
            if (args == null || args.Length == 0) return o;

            // 查找静默开关的位置
            int iSw = -1;
            // Only the first matching argument is recorded and later skipped. A second alias later
            // on stays in the list as an ordinary argument.
            for (int i = 0; i < args.Length; i++)
            {
                if (IsQuietArg(args[i]))
                {
                    iSw = i;
                    break;
                }
            }

            // Without the quiet switch, positions are fixed. A blank args[0] leaves TargetPath
            // empty, but args[1] is still read as the version, and anything after it is ignored.
            if (iSw < 0)
            {
                if (args.Length >= 1 && !string.IsNullOrWhiteSpace(args[0]))
                    o.TargetPath = args[0].Trim();
                if (args.Length >= 2 && !string.IsNullOrWhiteSpace(args[1]))
                    o.Version = args[1].Trim();
                return o;
            }

            o.Quiet = true;
            // 其余非空参数按顺序为目标路径、版本号、连接串
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (i == iSw) continue;
                var t = args[i];
                // In quiet mode, blank entries are dropped, so the later values shift forward. For
                // example, {"C:\a", "/Q", "", "1.2"} gives TargetPath "C:\a" and Version "1.2".
                if (t == null || string.IsNullOrWhiteSpace(t)) continue;
                rest.Add(t);
            }
            if (rest.Count >= 1) o.TargetPath = rest[0].Trim();
            if (rest.Count >= 2) o.Version = rest[1].Trim();
            if (rest.Count >= 3)
            {
                // 连接串可能被拆成多个参数，用空格合并。
                var sb = new StringBuilder();
                // Example: rest {"C:\a","1.2","db=x;","driver=y"} gives DbConfigRaw "db=x;
                // driver=y". The inserted space is harmless because DbConnConfig trims keys and
                // values.
                for (int i = 2; i < rest.Count; i++)
                {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(rest[i]);
                }
                o.DbConfigRaw = sb.ToString().Trim();
            }
            return o;
        }
    }
}
