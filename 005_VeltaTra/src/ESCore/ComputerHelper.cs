/*
 * Provides helpers for a client/server program in four parts. The first detects whether a server
 * address refers to this machine, lists local addresses and MACs, and matches an IP against a
 * pipe-separated allow list. The second merges login-screen customisation into XML settings files
 * under the application folder, creating the ui/login path as needed. The third classifies the
 * text output of database export, import, physical restore and physical backup runs: the text is
 * normalised once, then checked by static regexes in a fixed priority order, giving a
 * DmCheckResult. The last is an abstract base class that keeps one CESError per instance and
 * offers ways to set, prepend, clear and throw it.
 */
using ESCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net;
using System.Net.NetworkInformation;
using System.Data;

using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net.Mime;
using System.Text.RegularExpressions;
using System.Web;
using System.Net.Http;
using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

namespace ESCore
{
    /// <summary>
    /// Holds no state; the address methods query network interfaces or DNS again on every call, so
    /// their results follow adapters as they come up or go down.
    /// </summary>
    public static class ComputerHelper
    {
        /// <summary>
        /// 获取本地IP地址信息
        /// </summary>
        public static List<string> GetLocalIp()
        {
            // These aliases are added because no interface reports "." or "localhost", yet callers
            // that compare strings expect them to count as local.
            var remoteConst = new[] { "127.0.0.1", "localhost", "." };

            //本地所有IP
            var localIps = from ni in NetworkInterface.GetAllNetworkInterfaces()
                           from ua in ni.GetIPProperties().UnicastAddresses select ua.Address.ToString();

            // The list starts with the three aliases, followed by interface addresses in
            // enumeration order, with each text appearing once. IPv6 link-local addresses keep
            // their scope suffix, for example "fe80::1%12".
            return remoteConst.Union(localIps).Distinct().ToList();
        }


        /// <summary>
        /// 判断一个服务器地址是不是本机(计算机刚启动的情况不能判断为本地)
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public static bool IsLocalHost(string server)
        {
            IPAddress temp;
            // A null or empty server is never treated as local.
            if (string.IsNullOrEmpty(server))
            {
                return false;
            }

            if (server == "." || server == "127.0.0.1" || server.ToLower() == "localhost")
            {
                return true;
            }

            //若果服务器地址属于本机地址之一，也认为是本机
            if (IPAddress.TryParse(server, out temp))
            {
                // IPAddress.Equals compares values, not text, so "::1" and its fully written form
                // both match the loopback entry. A host name other than the aliases fails TryParse
                // and returns false below, with no DNS lookup.
                return NetworkInterface.GetAllNetworkInterfaces()
                                              .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                                              .Select(ua => ua.Address).ToList().Any(a => a.Equals(temp));
            }

            return false;
        }

        /// <summary>
        /// 判断一个服务器地址是不是本机
        /// </summary>
        /// <param name="server"></param>
        /// <param name="computerName">如果本机,则切换出计算机名</param>
        /// <param name="ips">如果本机，则切换出ip地址，以逗号分割</param>
        public static bool IsLocalHost(string server, ref string computerName, ref string ips)
        {
            // Both outputs are cleared first, so the early false return leaves them empty rather
            // than stale.
            computerName = "";
            ips = "";

            // After the early exit, the name and address list are filled in whether or not server
            // turns out to be local.
            string myName = System.Net.Dns.GetHostName();
            System.Net.IPAddress[] myIps = System.Net.Dns.GetHostAddresses(myName);
            // The method bails out only when both the name and the address list are empty; with a
            // name but no addresses it continues.
            if (string.IsNullOrEmpty(myName) && myIps.Length == 0)
            {
                return false;
            }

            computerName = myName;

            StringBuilder sbIps = new StringBuilder();
            string[] strIps = new string[myIps.Length];
            for (int i = 0; i < myIps.Length; i++)
            {
                strIps[i] = myIps[i].ToString();
                if (i > 0)
                {
                    sbIps.Append(",");
                }

                sbIps.Append(strIps[i]);
            }
            ips = sbIps.ToString();

            if (server == "." || server == "127.0.0.1" || server.ToLower() == "localhost")
            {
                return true;
            }

            string sTemp = server;
            // Anything after the first backslash is dropped, so an instance-qualified name such as
            // "MYPC\INST" is checked as "MYPC".
            int i1 = server.IndexOf('\\');
            if (i1 >= 0)
            {
                sTemp = server.Substring(0, i1);
            }

            // Repeats the alias test on the stripped form, so ".\INST" or "localhost\INST" count
            // as local. The host name comparison ignores case.
            if (sTemp.ToLower() == myName.ToLower() || sTemp.ToLower() == "." || sTemp == "127.0.0.1" || sTemp.ToLower() == "localhost")
            {
                return true;
            }

            // This is a plain string comparison against the DNS-returned texts, so another
            // spelling of the same address, such as one with leading zeros, does not match.
            for (int i = 0; i < strIps.Length; i++)
            {
                if (sTemp == strIps[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 获取当前计算机名
        /// </summary>
        /// <returns></returns>
        public static string GetComputerName()
        {
            return System.Net.Dns.GetHostName();
        }

        /// <summary>
        /// 获取所有可用IP
        /// </summary>
        /// <returns></returns>
        public static string GetIps()
        {
            System.Net.IPAddress[] myIps = System.Net.Dns.GetHostAddresses(ComputerHelper.GetComputerName());
            var l = new List<string>();

            for (int i = 0; i < myIps.Length; i++)
            {
                if (!myIps[i].IsIPv6LinkLocal)
                    l.Add(myIps[i].ToString());
            }

            return string.Join("|", l.ToArray());
        }
        /// <summary>
        /// 获取MAC地址
        /// </summary>
        /// <returns></returns>
        public static string GetMacAddr()
        {
            var l = new List<string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only Ethernet-type adapters that are up are included, so wireless and loopback
                // adapters are skipped. Each MAC is written as colon-separated hex pairs, for
                // example "00:1A:2B:3C:4D:5E", and several MACs are joined with "|".
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.OperationalStatus == OperationalStatus.Up)
                {
                    l.Add(string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(t => t.ToString("X2"))));
                }
            }

            return string.Join("|", l);
        }

        /// <summary>
        /// 验证当前IP是否是可用的指定可用IP
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="patternList">指定的可用IP，以竖线分割，每个IP的最后一段允许使用通配符*表示任意值，或者中划线表示一个范围</param>
        /// <returns></returns>
        public static bool CheckIpValid(string ip, string patternList)
        {
            // Patterns are tried in order and the first match wins. An empty list splits into one
            // empty pattern, which matches only an ip that is empty after spaces are removed.
            string[] aPattern = patternList.Split('|');
            foreach (string sPattern in aPattern)
            {
                if (CheckIpValid_1(ip, sPattern))   //一个ip一个ip的匹配
                {
                    return true;
                }
            }

            return false;
        }

        private static bool CheckIpValid_1(string ip, string pattern)
        {
            string str1 = ip.Replace(" ", "");
            string str2 = pattern.Replace(" ", "");

            bool ret;

            if (str1 == str2)
            {
                return true;
            }

            ret = false;

            int s = 0;
            string s1, s2;
            {
                // The split is at the last dot, so an address without dots, such as most IPv6
                // text, can only pass by exact match.
                s = str1.LastIndexOf(".");
                if (s < 0)
                {
                    return false;
                }

                s1 = str1.Substring(0, s);
                s2 = str1.Substring(s + 1);
            }

            string sPattern1, sPattern2;
            {
                s = str2.LastIndexOf(".");
                if (s < 0)
                {
                    return false;
                }

                sPattern1 = str2.Substring(0, s);
                sPattern2 = str2.Substring(s + 1);
            }
            // Wildcards and ranges are honoured only in the last segment. In "192.168.*.*" the
            // prefix "192.168.*" is compared literally and matches no real address.
            if (s1 != sPattern1)
            {
                return false;
            }

            if (sPattern2 == "*")
            {
                ret = true;
            }
            else if ((s = sPattern2.IndexOf('-')) >= 0)
            {
                // Splits at the first '-'. Both bounds are inclusive and converted with
                // Pubfunc.ToInt, so a reversed range such as "30-10" matches nothing.
                string s3 = sPattern2.Substring(0, s);
                string s4 = sPattern2.Substring(s + 1);
                if (Pubfunc.ToInt(s2) >= Pubfunc.ToInt(s3) && Pubfunc.ToInt(s2) <= Pubfunc.ToInt(s4))
                {
                    ret = true;
                }
            }

            return ret;
        }
    }

 

    /// <summary>
    /// 集团客户端界面定制读写类
    /// </summary>
    public static class CustomSetting
    {
        /// <summary>
        /// Writes the login branding into IESWeb/Settings.xml under the application base directory.
        /// Existing attributes are overwritten and other content of the file is kept.
        /// </summary>
        public static void SetMbUiSetting(cTpCustomSetting customSetting)
        {
            XmlDocument xDoc = new XmlDocument();

            string sDirPath = AppDomain.CurrentDomain.BaseDirectory;
            // Adds a separator only when the base directory lacks one; for example, "C:\App\"
            // becomes "C:\App\IESWeb\Settings.xml".
            sDirPath += sDirPath.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? @"IESWeb" + Path.DirectorySeparatorChar + "Settings.xml"
                : Path.DirectorySeparatorChar + @"IESWeb" + Path.DirectorySeparatorChar + "Settings.xml";

            XmlElement root = null;
            if (File.Exists(sDirPath))
            {
                try //打开xml文件
                {
                    // On a parse failure the exception is swallowed and root stays null, so a new
                    // Settings root is built below and then saved over this path.
                    xDoc.Load(sDirPath);
                    root = xDoc.DocumentElement;
                }
                catch (Exception ex)
                {
                    ex.Source = "";
                }
            }

            if (root == null)
            {
                root = xDoc.CreateElement("Settings");
                xDoc.AppendChild(root);
            }

            // Returns the existing Settings/ui/login element or creates it. Only the attributes
            // set next are changed; its other attributes and children stay.
            XmlElement node = GetLoginNode(root, xDoc);

            node.SetAttribute("newsUrl", customSetting.NewsUrl);

            node.SetAttribute("title", customSetting.WindowCaption);

            node.SetAttribute("name", customSetting.Title);

            // Booleans are stored as "1" or "0" throughout these settings.
            node.SetAttribute("savePwd", customSetting.ShowSavePwd ? "1" : "0");

            node.SetAttribute("newsImg", customSetting.CustomNewsImg ? "1" : "0");

            node.SetAttribute("version", customSetting.Version);

            // Save needs the IESWeb folder to exist. A missing file only leads to a new document;
            // the folder is not created here.
            xDoc.Save(sDirPath);
        }

        /// <summary>
        /// Writes Settings.xml in the base directory. Shared login attributes go on the login
        /// element, while the server argument selects which per-server option entry is updated.
        /// </summary>
        public static void SetUiSetting(cTpCustomSetting customSetting,string server)
        {
            XmlDocument xDoc = new XmlDocument();

            string sDirPath = AppDomain.CurrentDomain.BaseDirectory;
            sDirPath += sDirPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? @"Settings.xml" : Path.DirectorySeparatorChar + @"Settings.xml";

            XmlElement root = null;
            if (File.Exists(sDirPath))
            {
                try //打开xml文件
                {
                    xDoc.Load(sDirPath);
                    root = xDoc.DocumentElement;
                }
                catch (Exception ex)
                {
                    // If Settings.xml exists but cannot be parsed, the path switches to
                    // Settings.dat in the same folder and that file is tried. The final save then
                    // goes to the .dat path whether or not it loaded. If Settings.xml is absent,
                    // the .dat file is never tried.
                    sDirPath = Path.GetDirectoryName(sDirPath) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(sDirPath) + ".dat";
                    try
                    {
                        xDoc.Load(sDirPath);
                        root = xDoc.DocumentElement;
                    }
                    catch
                    {
                    }

                    ex.Source = "";
                }
            }

            if (root == null)
            {
                root = xDoc.CreateElement("Settings");
                xDoc.AppendChild(root);
            }

            XmlElement node = GetLoginNode(root, xDoc);

            node.SetAttribute("newsUrl", customSetting.NewsUrl);

            node.SetAttribute("title", customSetting.WindowCaption);

            node.SetAttribute("HasLoginTitle", customSetting.HasLoginTitle?"1":"0");

            node.SetAttribute("name", customSetting.Title);

            node.SetAttribute("newsImg", customSetting.CustomNewsImg ? "1" : "0");
            node.SetAttribute("headerImg", customSetting.CustomHeaderImg ? "1" : "0");
            node.SetAttribute("customIcon", customSetting.CustomIcon ? "1" : "0");
            node.SetAttribute("ads", customSetting.Ads);
            node.SetAttribute("regEmailRequired", customSetting.RegEmailRequired ?"1":"0");
            node.SetAttribute("adminCantViewLog", customSetting.AdminCantViewLog ? "1" : "0");
            node.SetAttribute("adminCantDelLog", customSetting.AdminCantDelLog ? "1" : "0");

            // Merges login types first, then the options for this server, so both child elements
            // end up under the same login element.
            AppendLoginTypes(node, xDoc, customSetting.LoginTypes);
            AppendLoginUiOpts(node, xDoc, customSetting,server);
            xDoc.Save(sDirPath);
        }

        /// <summary>
        /// Merges entries into login/loginTypes keyed by server, port and appName. Matching entries
        /// get only their types attribute replaced, and entries not in the list are left untouched.
        /// </summary>
        private static void AppendLoginTypes(XmlElement node, XmlDocument doc, List<LoginType> types)
        {
            XmlElement typesNode = (XmlElement)node.SelectSingleNode("./loginTypes");
            if (typesNode == null)
            {
                typesNode = doc.CreateElement("loginTypes");
                node.AppendChild(typesNode);
            }

            foreach (var t in types)
            {
                var n = typesNode.SelectSingleNode(string.Format("./loginType[@server='{0}' and @port='{1}' and @appName='{2}']", t.Server, t.Port, t.AppName));
                XmlElement eLoginType;
                if (n == null)
                {
                    eLoginType = doc.CreateElement("loginType");
                    eLoginType.SetAttribute("server", t.Server);
                    eLoginType.SetAttribute("port", t.Port.ToString());
                    eLoginType.SetAttribute("appName", t.AppName);
                    typesNode.AppendChild(eLoginType);
                }
                else
                {
                    eLoginType = (XmlElement)n;
                }

                // Runs for both new and existing entries, so a repeated call updates types instead
                // of adding a duplicate.
                eLoginType.SetAttribute("types", t.Types);
            }
        }


        /// <summary>
        /// Keeps one opt element per server under login/uiopts, found by its server attribute, and
        /// overwrites its four flags. Options stored for other servers are not touched.
        /// </summary>
        private static void AppendLoginUiOpts(XmlElement node, XmlDocument doc, cTpCustomSetting customSetting, string server)
        {
            XmlElement uioptsNode = (XmlElement)node.SelectSingleNode("./uiopts");
            if (uioptsNode == null)
            {
                uioptsNode = doc.CreateElement("uiopts");
                node.AppendChild(uioptsNode);
            }

            var n = uioptsNode.SelectSingleNode(string.Format("./opt[@server='{0}']", server));
            XmlElement eUiOpt;
            if (n == null)
            {
                eUiOpt = doc.CreateElement("opt");
                eUiOpt.SetAttribute("server", server);
                uioptsNode.AppendChild(eUiOpt);
            }
            else
            {
                eUiOpt = (XmlElement)n;
            }

            eUiOpt.SetAttribute("savePwd", customSetting.ShowSavePwd ? "1" : "0");

            eUiOpt.SetAttribute("regUser", customSetting.RegUseEnabled ? "1" : "0");

            eUiOpt.SetAttribute("resetPwd", customSetting.ResetPwd ? "1" : "0");

            eUiOpt.SetAttribute("showAutoLogin", customSetting.ShowAutoLogin ? "1" : "0");
        }

        /// <summary>
        /// Uses the first ui child of root and the first login child under it, creating each if
        /// absent, so repeated saves keep reusing one element.
        /// </summary>
        private static XmlElement GetLoginNode(XmlElement root, XmlDocument doc)
        {
            XmlElement n = (XmlElement)root.SelectSingleNode("ui");
            if (n == null)
            {
                n = doc.CreateElement("ui");
                root.AppendChild(n);
            }

            XmlElement cn = (XmlElement)n.SelectSingleNode("login");
            if (cn == null)
            {
                cn = doc.CreateElement("login");
                n.AppendChild(cn);
            }

            return cn;
        }
    }

    /// <summary>
    /// 达梦命令执行结果判定结果
    /// </summary>
    public sealed class DmCheckResult
    {
        /// <summary>
        /// 判定种类
        /// </summary>
        public DmResultKind Kind
        {
            get;
            set;
        }

        /// <summary>
        /// 判定说明（面向用户展示）
        /// </summary>
        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// 解析出来的失败对象数，-1 表示未在输出中找到相应统计
        /// </summary>
        public int FailedObjectCount
        {
            // Holds -1 after physical restore or backup checks, since only export and import look
            // for a count line.
            get;
            set;
        }

        /// <summary>
        /// 是否同时命中成功标志
        /// </summary>
        public bool HasSuccessBanner
        {
            // For a physical restore this is true only when all three step lines were found; for a
            // backup, when the backup success line was found.
            get;
            set;
        }

        /// <summary>
        /// 是否同时命中警告标志
        /// </summary>
        public bool HasWarningBanner
        {
            get;
            set;
        }

        /// <summary>
        /// 是否同时命中“没有出现警告”类的否定警告表达
        /// </summary>
        public bool HasNoWarningPhrase
        {
            get;
            set;
        }

        /// <summary>
        /// 命中的关键文本，便于调试/输出
        /// </summary>
        public string MatchedText
        {
            // When both are present, the failed-count line takes priority over the banner text. It
            // stays empty for the physical operations.
            get;
            set;
        }

        /// <summary>
        /// The -1 default lets Check tell "no count line found" apart from a count of 0, and the
        /// two lead to different outcomes.
        /// </summary>
        public DmCheckResult()
        {
            Kind = DmResultKind.Unknown;
            Message = string.Empty;
            FailedObjectCount = -1;
            MatchedText = string.Empty;
        }

        public bool IsSuccess
        {
            get
            {
                // A Warning result is not a success, so IsExportSuccess and IsImportSuccess return
                // false when warnings appear.
                return Kind == DmResultKind.Success;
            }
        }
    }

    /// <summary>
    /// 达梦导出/导入执行结果判定器（工具类，无状态）
    /// </summary>
    public static class DmResultChecker
    {
        /// <summary>
        /// The patterns are built once in the static constructor and only read afterwards.
        /// </summary>
        private static readonly Regex ImportFailedCountRegex;

        private static readonly Regex ExportFailedCountRegex;

        private static readonly Regex ImportBannerRegex;

        private static readonly Regex ExportBannerRegex;

        private static readonly Regex NoWarningRegex;

        private static readonly Regex WarningRegex;

        private static readonly Regex FailedBannerRegex;

        private static readonly Regex RestoreOkRegex;

        private static readonly Regex RecoverOkRegex;

        private static readonly Regex DbMagicOkRegex;

        private static readonly Regex RmanFailedRegex;

        private static readonly Regex BackupOkRegex;

        static DmResultChecker()
        {
            // IgnoreCase is added only for the English-bearing patterns; the two count patterns
            // stay case-sensitive.
            RegexOptions options = RegexOptions.Compiled | RegexOptions.CultureInvariant;

            // Captures the digits after the count label, with either an ASCII or a full-width
            // colon; for example, a label followed by ": 3" yields 3.
            ImportFailedCountRegex = new Regex(@"导入失败对象数\s*[:：]\s*(\d+)", options);
            ExportFailedCountRegex = new Regex(@"导出失败对象数\s*[:：]\s*(\d+)", options);

            ImportBannerRegex = new Regex(@"成功(?:终止)?导入|导入成功|Import\s+terminated\s+successfully|terminate\s+import\s+success(?:fully)?|successfully\s+imported", options | RegexOptions.IgnoreCase);

            ExportBannerRegex = new Regex(@"成功(?:终止)?导出|导出成功|Export\s+terminated\s+successfully|terminate\s+export\s+success(?:fully)?|successfully\s+exported", options | RegexOptions.IgnoreCase);

            NoWarningRegex = new Regex(@"没有出现警告|未出现警告|没有警告|without\s+warnings?", options | RegexOptions.IgnoreCase);

            // The last alternative matches "with warning" or "with warnings" anywhere as whole
            // words, not only after "terminated successfully".
            WarningRegex = new Regex(@"(?:但|仍然|还是)出现警告|出现\s*\d+\s*个警告|terminated\s+successfully\s+with\s+warnings?|\bwith\s+warnings?\b", options | RegexOptions.IgnoreCase);

            FailedBannerRegex = new Regex(@"terminate\s+(?:export|import)\s+(?:fail(?:ed|ure)?|abort)|fail(?:ed)?\s+to\s+(?:export|import)", options | RegexOptions.IgnoreCase);

            RestoreOkRegex = new Regex(@"restore\s+successfully", options | RegexOptions.IgnoreCase);
            RecoverOkRegex = new Regex(@"recover\s+successfully", options | RegexOptions.IgnoreCase);
            DbMagicOkRegex = new Regex(@"update\s+db_magic\s+successfully", options | RegexOptions.IgnoreCase);

            // Matches "failed" as a whole word in any case and anywhere in the text. For the
            // physical checks, any such word overrides the success lines.
            RmanFailedRegex = new Regex(@"\bfailed\b", options | RegexOptions.IgnoreCase);

            BackupOkRegex = new Regex(@"backup\s+successfully", options | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 导出是否成功（用于 StartPackDmp 后判定）
        /// </summary>
        public static bool IsExportSuccess(string sResult)
        {
            // These four wrappers check stdout text only; use the three-argument Check to include
            // log file text.
            return Check(sResult, DmOperationType.Export).IsSuccess;
        }

        /// <summary>
        /// 导入是否成功（用于 StartImpDmp 后判定）
        /// </summary>
        public static bool IsImportSuccess(string sResult)
        {
            return Check(sResult, DmOperationType.Import).IsSuccess;
        }

        /// <summary>
        /// 物理恢复（RESTORE+RECOVER+UPDATE DB_MAGIC）是否成功
        /// </summary>
        public static bool IsPhysicalRestoreSuccess(string sResult)
        {
            return Check(sResult, DmOperationType.PhysicalRestore).IsSuccess;
        }

        /// <summary>
        /// 物理备份（BACKUP DATABASE BACKUPSET）是否成功
        /// </summary>
        public static bool IsPhysicalBackupSuccess(string sResult)
        {
            return Check(sResult, DmOperationType.PhysicalBackup).IsSuccess;
        }

        /// <summary>
        /// 综合输出进行详细判定（含 log 全文合并判定）
        /// </summary>
        /// <param name="sResult">stdout 文本</param>
        /// <param name="sLogText">.log 文件中的文本；可传空串</param>
        /// <param name="op">导出/导入/物理恢复</param>
        public static DmCheckResult Check(string sResult, string sLogText, DmOperationType op)
        {
            // The log text is appended after stdout, so the regexes see both as one string.
            return Check(Merge(sResult, sLogText), op);
        }

        /// <summary>
        /// 仅基于 stdout 文本判定
        /// </summary>
        public static DmCheckResult Check(string sResult, DmOperationType op)
        {
            DmCheckResult r = new DmCheckResult();
            // Null, empty or whitespace-only output gives Unknown without running any regex.
            if (string.IsNullOrEmpty(sResult) || sResult.Trim().Length == 0)
            {
                r.Kind = DmResultKind.Unknown;
                r.Message = "输出内容为空，无法判断执行结果。";
                return r;
            }

            // Every pattern runs on the normalised text, where line breaks are spaces, so a phrase
            // broken across lines can still match "\s+".
            string t = Normalize(sResult);

            if (op == DmOperationType.PhysicalRestore)
            {
                return CheckPhysical(t, r);
            }

            if (op == DmOperationType.PhysicalBackup)
            {
                // A backup succeeds only with the success line present and no whole-word "failed";
                // anything else is Failed, never Unknown.
                r.HasSuccessBanner = BackupOkRegex.IsMatch(t);
                if (r.HasSuccessBanner && !RmanFailedRegex.IsMatch(t))
                {
                    r.Kind = DmResultKind.Success;
                    r.Message = "物理备份成功：backup successfully。";
                }
                else
                {
                    r.Kind = DmResultKind.Failed;
                    r.Message = "物理备份未成功，请查看 RMAN 输出的错误号。";
                }

                return r;
            }

            // 导出/导入 通用判定
            Regex failedCountReg = op == DmOperationType.Import ? ImportFailedCountRegex : ExportFailedCountRegex;
            // Any op other than Import uses the export patterns here.
            Match m = failedCountReg.Match(t);
            int failedCount;
            // Only the first count line is used. A number too large for int fails TryParse, and
            // the count stays -1.
            if (m.Success && int.TryParse(m.Groups[1].Value, out failedCount))
            {
                r.FailedObjectCount = failedCount;
                r.MatchedText = m.Value;
            }

            Regex bannerReg = op == DmOperationType.Import ? ImportBannerRegex : ExportBannerRegex;
            Match bm = bannerReg.Match(t);
            r.HasSuccessBanner = bm.Success;
            // Keeps the count line as the matched text if one was found.
            if (bm.Success && r.MatchedText.Length == 0)
            {
                r.MatchedText = bm.Value;
            }

            r.HasNoWarningPhrase = NoWarningRegex.IsMatch(t);
            // 若出现 "没有出现/未出现警告" 这种否定表达，则忽略 WarningRegex 以避免误判
            r.HasWarningBanner = !r.HasNoWarningPhrase && WarningRegex.IsMatch(t);

            bool failedPresent = FailedBannerRegex.IsMatch(t);

            // ---------- 优先级 1: terminate ... failed ---------- 
            if (failedPresent)
            {
                // A failure banner wins even when success banners or a zero count are also
                // present.
                r.Kind = DmResultKind.Failed;
                r.Message = "输出含 terminate ... failed 失败标志，导出/导入未完成。";
                return r;
            }

            // ---------- 优先级 2: 失败对象数 > 0 ---------- 
            if (r.FailedObjectCount > 0)
            {
                r.Kind = DmResultKind.Failed;
                r.Message = string.Format("存在 {0} 个失败对象，请检查日志中的 [WARNING] 与错误行。", r.FailedObjectCount);
                return r;
            }

            // ---------- 优先级 3: 出现警告 ---------- 
            if (r.HasWarningBanner)
            {
                r.Kind = DmResultKind.Warning;
                r.Message = "执行结束但出现警告，部分对象可能未处理，需核对日志。";
                return r;
            }

            // ---------- 优先级 4: 成功标志 / 失败对象数=0 ----------
            // 失败对象数为 0 时，还需 NoWarningRegex 或 SuccessBanner 任一存在，才能放行为 Success。
            if (r.FailedObjectCount == 0 && (r.HasSuccessBanner || r.HasNoWarningPhrase))
            {
                // For example, export output with a count of 0 and a success banner, and no
                // warning or failure line, gives Success. The same output with "with warnings"
                // stopped earlier as Warning, and a count of 2 stopped earlier as Failed.
                r.Kind = DmResultKind.Success;
                r.Message = r.HasNoWarningPhrase
                    ? "执行成功：失败对象数为 0，且提示没有出现警告。"
                    : "执行成功：失败对象数为 0。";
                return r;
            }

            // A banner with no count line (-1) still counts as Success. A count of 0 with neither
            // a banner nor a no-warning phrase falls through to Unknown.
            if (r.HasSuccessBanner)
            {
                r.Kind = DmResultKind.Success;
                r.Message = "提示成功，但未找到失败对象数统计行，建议核对 LOG 文件确认。";
                return r;
            }

            // ---------- 优先级 5: Unknown ----------
            r.Kind = DmResultKind.Unknown;
            // Reached when no banner is found and the count is -1 or 0.
            r.Message = "未找到任何成功标志，疑似执行中断，请检查日志末尾与进程退出码。";
            return r;
        }

        /// <summary>
        /// Each of the three step lines is searched anywhere in the text, in no particular order.
        /// </summary>
        private static DmCheckResult CheckPhysical(string t, DmCheckResult r)
        {
            bool ok1 = RestoreOkRegex.IsMatch(t);
            bool ok2 = RecoverOkRegex.IsMatch(t);
            bool ok3 = DbMagicOkRegex.IsMatch(t);

            r.HasSuccessBanner = ok1 && ok2 && ok3;

            // 优先检查 dmrman 显式 failed
            if (RmanFailedRegex.IsMatch(t))
            {
                // This takes priority even when all three success lines are present.
                r.Kind = DmResultKind.Failed;
                r.Message = "dmrman 返回 failed，请查看 RMAN 输出中的错误号。";
                return r;
            }

            if (r.HasSuccessBanner)
            {
                r.Kind = DmResultKind.Success;
                r.Message = "物理恢复成功：restore / recover / update db_magic 三步均已成功。";
            }
            else
            {
                // Lists each missing step; for example, missing recover and db_magic give
                // "recover; update db_magic;" once Trim has removed the trailing space.
                StringBuilder sb = new StringBuilder();
                if (!ok1)
                {
                    sb.Append("restore; ");
                }

                if (!ok2)
                {
                    sb.Append("recover; ");
                }

                if (!ok3)
                {
                    sb.Append("update db_magic; ");
                }

                r.Kind = DmResultKind.Failed;
                r.Message = "物理恢复步骤不完整，缺少：" + sb.ToString().Trim();
            }

            return r;
        }

        /// <summary>
        /// 合并 stdout 和外部 log 文件文本
        /// </summary>
        private static string Merge(string a, string b)
        {
            // An empty side is dropped. Otherwise a newline joins the two, and Normalize later
            // turns it into a space.
            if (string.IsNullOrEmpty(b))
            {
                return a;
            }

            if (string.IsNullOrEmpty(a))
            {
                return b;
            }

            return a + "\n" + b;
        }

        /// <summary>
        /// 规范化文本：去除零宽字符、半角化括号/标点、把多种连续空白合并为单个空格
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            // 先去除 BOM/零宽字符，并把常见的全角标点转为半角
            StringBuilder sb = new StringBuilder(s.Length);
            // Drops zero-width spaces and BOMs, maps full-width colon, comma, semicolon,
            // parentheses and ideographic full stop to ASCII, and turns non-breaking space, CR, LF
            // and tab into plain spaces.
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\u200B': //零宽字符
                    case '\uFEFF': //BOM
                        continue;
                    case '：':
                        sb.Append(':');
                        continue;
                    case '，':
                        sb.Append(',');
                        continue;
                    case '；':
                        sb.Append(';');
                        continue;
                    case '（':
                        sb.Append('(');
                        continue;
                    case '）':
                        sb.Append(')');
                        continue;
                    case '。':
                        sb.Append('.');
                        continue;
                    case '\u00A0':
                        sb.Append(' ');
                        continue;
                    default:
                        if (c == '\r' || c == '\n' || c == '\t')
                        {
                            sb.Append(' ');
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        continue;
                }
            }

            // Collapses runs of plain spaces but does not trim the ends; for example, "a\r\n  b"
            // becomes "a    b" and then "a b".
            string merged = Regex.Replace(sb.ToString(), @"[ ]{2,}", " ");

            return merged;
        }
    }

    /// <summary>
    /// 关于异常
    /// </summary>
    public abstract class ESBaseObj
    {
        public abstract CLDBCommon.DBMSTypes DBMSType2 { get; set; }

        /// <summary>
        /// The error number recorded when an error has no code of its own.
        /// </summary>
        private const Int32 cstUndefinedError = -1;

        /// <summary>
        /// There is one error object per instance, and most SetErr overloads change it in place.
        /// SetErr(CESError) instead replaces the reference with the caller's object.
        /// </summary>
        protected CESError m_err = new CESError();

        /// <summary>
        /// 是否有错误及对错误的描述
        /// </summary>
        public CESError ErrInfo
        {
            get { return m_err; }
        }

        public int ErrNumber
        {
            get
            {
                return m_err.ErrNumber;
            }
        }
        public string ErrDescription
        {
            get
            {
                return m_err.ErrDescription;
            }

        }
        public string ErrSource
        {
            get
            {
                return m_err.ErrSource;
            }
        }

        /// <summary>
        /// Records the message with number -1, an empty source and the given category.
        /// </summary>
        protected void SetErr(string errMsg, CESEnum_ErrType errType = CESEnum_ErrType.Customed, string errSource = "")
        {
            m_err.SetError(cstUndefinedError, errMsg, "", errType);
        }

        protected void SetErr(string errMsg, Int32 errCode, CESEnum_ErrType errType = CESEnum_ErrType.Customed)
        {
            m_err.SetError(errCode, errMsg, "", errType);
        }
        /// <summary>
        /// The message text is looked up with ResourceExternal.ErrMsg, using paras as its
        /// parameters.
        /// </summary>
        protected void SetErr(int errCode, CESEnum_ErrType errType = CESEnum_ErrType.Customed, params string[] paras)
        {
            string s = "";
            s = ResourceExternal.ErrMsg(errCode, paras);
            m_err.SetError(errCode, s, "", errType);
        }

        protected void SetErr(int errCode, params string[] paras)
        {
            string s = "";
            s = ResourceExternal.ErrMsg(errCode, paras);
            m_err.SetError(errCode, s, "", CESEnum_ErrType.Customed);
        }

        /// <summary>
        /// The exception overloads map each exception type to a category. Only ESCustomedException
        /// keeps its own errNumber; the others record -1.
        /// </summary>
        protected void SetErr(ESProgException ex)
        {
            m_err.SetError(ex, cstUndefinedError, CESEnum_ErrType.ProgramErr);
        }

        protected void SetErr(ESUserInputException ex)
        {
            m_err.SetError(ex, cstUndefinedError, CESEnum_ErrType.UserError);
        }
        protected void SetErr(ESCustomedException ex)
        {
            m_err.SetError(ex, ex.errNumber, CESEnum_ErrType.Customed);
        }

        protected void SetErr(Exception ex)
        {
            m_err.SetError(ex, cstUndefinedError, CESEnum_ErrType.Undefined);
        }

        protected void SetErr(CESError e)
        {
            m_err = e;
        }

        protected void PushErr(string errMsg)
        {
            string s = m_err.ErrDescription;
            // Puts the new text in front of the existing description; for example, "disk full"
            // followed by PushErr("save failed") gives "save failed disk full". The category
            // becomes Customed.
            m_err.SetError(errMsg + " " + s, CESEnum_ErrType.Customed);
        }

        protected void PushErr(CESError e)
        {
            string s = m_err.ErrDescription;
            m_err.SetError(e.ErrDescription + " " + s, CESEnum_ErrType.Customed);
        }

        protected void ClearErr()
        {
            // Resets the shared error object in place, so any holder of the ErrInfo reference sees
            // the cleared state.
            m_err.Reset();
        }

        protected string GetErrMsg(int errcode, params string[] paras)
        {
            return ResourceExternal.ErrMsg(errcode, paras);
        }

        // An error code given as an enum member (its ErrMsg text, else its number's resource).
        protected string GetErrMsg(Enum code, params string[] paras)
        {
            return ErrMsgAttribute.Text(code, paras);
        }

        protected void SetErr(Enum code, params string[] paras)
        {
            // The enum member's integer value becomes the error number, and its text comes from
            // ErrMsgAttribute.Text.
            m_err.SetError(Convert.ToInt32(code), ErrMsgAttribute.Text(code, paras), "", CESEnum_ErrType.Customed);
        }

        protected void ThrowError(CESError e)
        {
            // The number is appended in parentheses; for example, "timeout" with 12 gives the
            // message "timeout(12)".
            throw new ESCustomedException(e.ErrDescription + "(" + e.ErrNumber.ToString() + ")", e.ErrNumber);
        }

        protected static void ThrowError1(CESError e)
        { 
            // Same as ThrowError(CESError), usable from static members.
            throw new ESCustomedException(e.ErrDescription + "(" + e.ErrNumber.ToString() + ")", e.ErrNumber);
        }

        protected void ThrowError(Int32 errcode, params string[] paras)
        {
            String s = ResourceExternal.ErrMsg(errcode, paras) + "(" + errcode.ToString() + ")";
            // The exception is built directly from the code and its parameters.
            throw new ESCustomedException(errcode, paras);
        }

        protected void ThrowError(string msg)
        {
            // A message-only exception carries number -1.
            throw new ESCustomedException(msg, -1);
        }

        /// <summary>
        /// The constructor is protected, so only subclasses can create instances, and each one
        /// starts with a fresh CESError.
        /// </summary>
        protected ESBaseObj() { }
    }
}
