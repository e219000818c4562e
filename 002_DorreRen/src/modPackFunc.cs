/*
 * Reads startup settings and command-line switches for the packer. Arguments are stripped of quiet
 * switches and then read as version, upgrade number and app names. When the arguments don't start
 * with a digit, the version comes instead from a para.ini file in the startup directory. A
 * separate reader pulls the app path, version and product from an ini file in the user's home
 * directory, and a small console writer timestamps lines for silent runs.
 */
using System.IO;
using System;
using System.Collections.Generic;

namespace DorreRen
{
    internal class modPackFunc
    {
        /// <summary>
        /// 获取目录
        /// </summary>
        /// <returns></returns>
        public static string GetTargetPath_()
        {
            // Each call builds a new reader and rereads the file, so nothing is cached.
            LinuxConfigIni cfg = new();
            cfg.Read();
            return cfg.AppPath;
        }

        public static void ReadPara(ref string version, ref string product)
        {
            string file = modInitDBFunc.StartupPath() + (string)Path.DirectorySeparatorChar.ToString() + "para.ini";
            // Without the file, version and product keep whatever the caller passed in.
            if (!File.Exists(file)) return;
            string text;
            string left;
            string right;
            int num;
            StreamReader streamReader = File.OpenText(file);
            while (!streamReader.EndOfStream)
            {
                text = streamReader.ReadLine().Trim();
                if (!string.IsNullOrEmpty(text))
                {
                    // Only the first '=' splits a line, so a value may itself contain '='; lines
                    // without '=' are skipped.
                    num = text.IndexOf("=");
                    if (num == -1)
                    {
                        continue;
                    }
                    left = text.Substring(0, num);
                    right = text.Substring(num + 1);
                    // Keys match in any case but are not trimmed: "Version=3.1" sets version,
                    // while "version = 3.1" matches nothing; a later line for the same key
                    // overwrites an earlier one.
                    if (left.ToLower() == "product")
                    {
                        product = right;
                    }
                    else if (left.ToLower() == "version")
                    {
                        version = right;
                    }
                }
            }
            streamReader.Close();
        }
    }

    // 极简版本的 IniHelper
    internal class LinuxConfigIni : IniHelper
    {
        public string AppPath = "";
        public string Version = "";
        public string Product = "";

        /// <summary>
        /// The settings path is fixed under the user's home directory, e.g.
        /// ~/.config/cynoren/excelserver.ini; absent keys become "".
        /// </summary>
        public void Read()
        {
            // 通常用户HOME目录
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Init(home + "/.config/cynoren/excelserver.ini", true);
            AppPath = IniRead("main", "appPath", "");
            Version = IniRead("main", "version", "");
            Product = IniRead("main", "product", "");
        }
    }

    /// <summary>
    /// 命令行参数处理类
    /// 支持 quiet 模式用于命令行/CI/CD 自动化
    /// </summary>
    internal class CommandLine
    {
        // 静默模式开关（支持多种格式）
        static readonly string[] m_arrQuiet = new string[] { "/quiet", "/q", "--quiet", "-quiet", "-q" };

        /// <summary>
        /// 检查是否为静默模式
        /// </summary>
        public static bool IsQuietMode(string[] args)
        {
            // A null array means no switches; a quiet switch in any position turns silent mode on.
            if (args == null) return false;
            foreach (string arg in args)
            {
                if (IsQuietSwitch_(arg))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 解析命令行参数
        /// </summary>
        public static bool ParseArgs(string[] args, ref string sVersion, ref int iUpg, ref string sAppDbNames)
        {
            // 过滤掉 quiet 开关，只保留业务参数
            List<string> argList = new List<string>();
            if (args != null)
            {
                foreach (string arg in args)
                {
                    if (!IsQuietSwitch_(arg))
                        argList.Add(arg);
                }
            }

            // With no arguments, or only quiet switches, the version comes from para.ini and the
            // product read there is discarded; iUpg and the app names keep their incoming values.
            if (argList.Count == 0)
            {
                string s = "";
                modPackFunc.ReadPara(ref sVersion, ref s);
                return true; // 使用默认值
            }

            string sFirstArg = argList[0];
            // The argument format is chosen by the first character alone, as judged by
            // Pubfunc.IsNumeric.
            bool bFirstIsNumeric = sFirstArg.Length > 0 && Pubfunc.IsNumeric(sFirstArg.Substring(0, 1));

            if (!bFirstIsNumeric)
            {
                // 第一个参数不是数字，可能是旧格式（DB）或直接是产品
                string s = "";
                // In this form iUpg is left as passed in, and any third argument is ignored.
                modPackFunc.ReadPara(ref sVersion, ref s);
                // 第二个参数当作账套名处理(无需升级)
                if (argList.Count > 1)
                    sAppDbNames = argList[1];
            }
            else
            {
                // 解析主程序参数
                sVersion = sFirstArg;
                // For example "2.1.0 1 acc1" gives version "2.1.0", iUpg 1 and app names "acc1"; a
                // second argument that isn't an integer sets iUpg to 0, since TryParse writes its
                // out value on failure.
                if (argList.Count > 1)
                    int.TryParse(argList[1], out iUpg);
                if (argList.Count > 2)
                    sAppDbNames = argList[2];
            }

            return true;
        }

        /// <summary>
        /// 是否为 quiet 静默模式开关
        /// </summary>
        static bool IsQuietSwitch_(string sArg)
        {
            if (string.IsNullOrEmpty(sArg)) return false;
            foreach (string arg in m_arrQuiet)
            {
                // Comparison is ordinal and ignores case, so "/Q" and "--QUIET" also count as
                // quiet switches.
                if (string.Equals(sArg, arg, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 静默模式控制台输出
    /// </summary>
    internal class SilentConsole
    {
        const string cstTimeFormat = "yyyy-MM-dd HH:mm:ss";
        static bool m_bQuiet = false;
        static readonly object m_oLock = new object();

        /// <summary>
        /// 是否为静默模式
        /// </summary>
        public static bool IsQuiet => m_bQuiet;

        /// <summary>
        /// 设置静默模式
        /// </summary>
        public static void SetQuiet(bool bQuiet)
        {
            // The flag is only stored here; the writers below print whether or not it is set.
            m_bQuiet = bQuiet;
        }

        /// <summary>
        /// 输出日志消息（静默模式下也会输出）
        /// </summary>
        public static void WriteMessage(string sMsg)
        {
            WriteLine_(sMsg);
        }

        /// <summary>
        /// 输出错误消息
        /// </summary>
        public static void WriteError(string sMsg)
        {
            WriteLine_("ERROR: " + sMsg);
        }

        static void WriteLine_(string sMsg)
        {
            // The lock keeps lines written from separate threads whole, and each line is flushed
            // as soon as it is written.
            lock (m_oLock)
            {
                Console.WriteLine($"[{DateTime.Now.ToString(cstTimeFormat)}] {sMsg}");
                Console.Out.Flush();
            }
        }
    }
}
