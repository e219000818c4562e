/*
 * Backs a settings dialog for the AI feature: it loads values from a JSON file, two .env files and
 * three nginx config files into a bound model, and on confirmation writes them back. Init fills
 * the model and the grid of extra server-to-site mappings. Ok validates the input, stores the
 * database-side setting and rewrites only the files whose content changed. It then starts, stops
 * or restarts the three services depending on whether the feature was turned on, turned off, or
 * left on with changed files. The nested TextCfgFile edits .env "KEY=value" lines and
 * brace-delimited nginx blocks line by line, so comments and untouched lines survive a save.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ESBasic;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorreRen.Views;

namespace DorreRen.ViewModels
{
    public partial class AiSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// Grid of extra server/site pairs; it is used without a null check, so it must be assigned
        /// before Init or any command runs.
        /// </summary>
        public UC_DataGrid grd;

        /// <summary>
        /// Bound model holding every editable field; Init fills it, Valid trims it in place, and Ok
        /// reads the trimmed values.
        /// </summary>
        [ObservableProperty]
        private AiSettingModel aiSettingModel = new AiSettingModel();

        /// <summary>
        /// All four paths are fixed relative to the application base directory, so the dialog
        /// always edits the copies that ship beside the executable.
        /// </summary>
        private readonly string m_sAicCfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ESWeb", "wwwroot", "aic", "config.json");
        private readonly string m_sAisCfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ais", ".env");
        private readonly string m_sAimCfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aim", ".env");
        private readonly string m_sNginxCfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nginx", "conf", "nginx.conf");

        public AiSettingViewModel()
        {

        }

        /// <summary>
        /// Must run once after grd is assigned: it rebuilds the grid columns and then reads every
        /// config source into the model, with built-in defaults for any file or value that is
        /// missing.
        /// </summary>
        public void Init()
        {
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString("R87407", "ES服务器地址"), true, 0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R87408", "对应AI助手站点"), true, 0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString, null);

            // Whether the feature is enabled comes from the stored database setting, not from any
            // file.
            AiSettingModel.EnableChecked = Global.g_oAiSetting.UseAi;

            string? value = null;
            if (File.Exists(m_sAicCfgPath))
            {
                using (TextReader tr = new StreamReader(m_sAicCfgPath, System.Text.Encoding.UTF8))
                {
                    value = tr.ReadToEnd();
                    tr.Close();
                }
            }
            // A missing or empty config.json falls back to ports 5010/5011, so the deserialize
            // below always gets valid JSON.
            if (string.IsNullOrEmpty(value))
            {
                value = "{ \"port\":5010, \"port_ssl\":5011 }";
            }
            AiCfg oAiCfg = JsonConvert.DeserializeObject<AiCfg>(value);
            // These ports are provisional; the nginx listen values read further down overwrite
            // both of them.
            AiSettingModel.PortOut = oAiCfg.port.ToString();
            AiSettingModel.PortOutSSL = oAiCfg.port_ssl.ToString();

            // A missing .env file yields empty strings here, because the indexer returns
            // string.Empty when no line matches.
            TextCfgFile tcf = new TextCfgFile(m_sAisCfgPath);
            AiSettingModel.AisPort = tcf["PORT"];
            AiSettingModel.FileLimit = tcf["MAX_FILE_SIZE"];

            tcf = new TextCfgFile(m_sAimCfgPath);
            AiSettingModel.AimPort = tcf["PORT"];

            // The stored URL value is either a JSON array of {server,url} objects or a bare URL. A
            // bare URL is wrapped as a one-element array, and an empty value becomes one empty
            // entry, so deserialization always yields at least one item.
            string? aiUrls = Global.g_oAiSetting.AiUrl;
            if (string.IsNullOrEmpty(aiUrls))
            {
                aiUrls = "[{\"server\":\"\",\"url\":\"\" }]";
            }
            else if (aiUrls!.StartsWith("[") == false)
            {
                aiUrls = "[{\"server\":\"\",\"url\":\"" + aiUrls + "\" }]";
            }
            List<AiUrl>? aiUrlList = JsonConvert.DeserializeObject<List<AiUrl>>(aiUrls);
            if (aiUrlList != null && aiUrlList.Count > 0)
            {
                // The first entry is the default site, and its server field is ignored. Any
                // further entries go into the grid, which is why multi mode turns on only when
                // there are two or more.
                AiSettingModel.AiSite = aiUrlList[0].url;
                AiSettingModel.MulitChecked = aiUrlList.Count > 1;
                if (AiSettingModel.MulitChecked)
                {
                    for (int i = 1; i < aiUrlList.Count; i++)
                    {
                        grd.SetRow(grd.RowCount, new object[] { aiUrlList[i].server, aiUrlList[i].url });
                    }
                }
            }
            // Refreshes the Del button state now that the multi flag and the grid rows are set.
            UpdBtnStatus();

            #region Nginx
            tcf = new TextCfgFile(m_sNginxCfgPath);
            AiSettingModel.UseSSLChecked = false;
            // SSL counts as on only if an include line is active; the pattern allows only
            // whitespace before "include", so a "#include" line leaves it off.
            if (tcf.Contains(@"^(\s*)include\s+qzai_https\.conf;"))
            {
                AiSettingModel.UseSSLChecked = true;
            }

            // A missing qzai_http.conf or listen directive gives "", and the default 5010 is used
            // instead.
            tcf = new TextCfgFile(Path.Combine(Path.GetDirectoryName(m_sNginxCfgPath)!, "qzai_http.conf"));
            value = tcf.GetConf("server", "listen");
            if (string.IsNullOrEmpty(value))
            {
                value = "5010";
            }

            AiSettingModel.PortOut = value;

            tcf = new TextCfgFile(Path.Combine(Path.GetDirectoryName(m_sNginxCfgPath)!, "qzai_https.conf"));
            value = tcf.GetConf("server", "listen");
            if (string.IsNullOrEmpty(value))
            {
                value = "5011 ssl";
            }

            // The HTTPS listen value carries an " ssl" flag, so "5011 ssl" is shown as "5011"; Ok
            // appends " ssl" again when it saves.
            AiSettingModel.PortOutSSL = value.Replace(" ssl", "").Trim();

            value = tcf.GetConf("server", "ssl_certificate_key");
            if (string.IsNullOrEmpty(value))
            {
                value = "";
            }

            // nginx stores the path quoted and with forward slashes. The quotes are stripped and
            // the slashes turned into the platform separator for display, the reverse of what Ok
            // writes. Because the key regex needs a space, "{" or ";" right after the name,
            // "ssl_certificate" never matches the "ssl_certificate_key" line.
            AiSettingModel.SSLKeyFile = value.Trim('"').Replace("/", Path.DirectorySeparatorChar.ToString());

            value = tcf.GetConf("server", "ssl_certificate");
            if (string.IsNullOrEmpty(value))
            {
                value = "";
            }

            AiSettingModel.SSLCertFile = value.Trim('"').Replace("/", Path.DirectorySeparatorChar.ToString());
            #endregion
        }

        /// <summary>
        /// Del is enabled only in multi mode with a grid row selected; every command that changes
        /// either of these calls this again.
        /// </summary>
        private void UpdBtnStatus()
        {
            AiSettingModel.DelEnabled = false;
            if (AiSettingModel.MulitChecked && grd.CurrentRowIndex > -1)
            {
                AiSettingModel.DelEnabled = true;
            }
        }

        /// <summary>
        /// Applies the dialog in a fixed order: validate, save the database setting, rewrite the
        /// config files, then control the services and reload the global setting. A failure at any
        /// stage shows a message and leaves the dialog open.
        /// </summary>
        [RelayCommand]
        internal async void Ok()
        {
            try
            {
                if (Valid() == false)
                {
                    return;
                }

                bool bCfgChg = false;

                // Starts from a copy of the current global setting, so when the feature is being
                // disabled only UseAi changes and the stored ports and URLs stay as they were.
                ESAiSetting oESAiSetting = new ESAiSetting() { UseAi = Global.g_oAiSetting.UseAi, AimPort = Global.g_oAiSetting.AimPort, AiUrl = Global.g_oAiSetting.AiUrl, AimPortSSL = Global.g_oAiSetting.AimPortSSL };
                oESAiSetting.UseAi = AiSettingModel.EnableChecked;
                if (oESAiSetting.UseAi)
                {
                    // AimPort is stored from the external HTTP port (PortOut), not from the
                    // internal AimPort field.
                    oESAiSetting.AimPort = int.Parse(AiSettingModel.PortOut);

                    List<AiUrl> aiUrls = new List<AiUrl>();
                    // The default site is stored first with an empty server, matching how Init
                    // reads entry 0 back into AiSite.
                    aiUrls.Add(new AiUrl() { server = "", url = AiSettingModel.AiSite });
                    if (AiSettingModel.MulitChecked)
                    {
                        for (int i = 0; i < grd.RowCount; i++)
                        {
                            aiUrls.Add(new AiUrl() { server = grd.GetValText(i, 1), url = grd.GetValText(i, 2) });
                        }
                    }

                    oESAiSetting.AiUrl = JsonConvert.SerializeObject(aiUrls);
                    oESAiSetting.AimPortSSL = int.Parse(AiSettingModel.PortOutSSL);
                }

                ESSysSettingRepo oRep = new ESSysSettingRepo();
                oRep.Connect(Global.g_connState, "", "");

                // The database write comes before any file is touched, so a rejected setting
                // leaves all config files as they were.
                if (oRep.SetAiSetting(oESAiSetting) == false)
                {
                    ShowErrorMessage(oRep.ErrDescription);
                    return;
                }

                // Files are written only while the feature is enabled; turning it off leaves them
                // in their last written state.
                if (oESAiSetting.UseAi)
                {
                    // 保存配置文件
                    if (!Directory.Exists(Path.GetDirectoryName(m_sAicCfgPath)!))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(m_sAicCfgPath)!);
                    }

                    // OpenOrCreate lets one stream both read the existing JSON and overwrite it in
                    // place.
                    using (FileStream fileStream = new FileStream(m_sAicCfgPath, FileMode.OpenOrCreate))
                    {
                        string? sCfg = null;
                        byte[]? buffer = null;
                        // Existing content is parsed as a generic token so that keys other than
                        // port and port_ssl are kept when the file is rewritten.
                        if (fileStream.Length > 0)
                        {
                            // 需要保存追加的字符串
                            JToken? jo = null;
                            buffer = new byte[fileStream.Length];
                            fileStream.Read(buffer, 0, (int)fileStream.Length);
                            sCfg = System.Text.Encoding.UTF8.GetString(buffer);
                            try
                            {
                                jo = JsonConvert.DeserializeObject<JToken>(sCfg);
                            }
                            catch
                            {
                                // Content that cannot be parsed leaves jo null. The file is then
                                // rewritten anew with only port and port_ssl.
                                bCfgChg = true;
                            }
                            // 清除掉原始字符串
                            sCfg = null;
                            if (jo != null)
                            {
                                // Compares the stored value as text with the parsed port, for
                                // example stored 5010 against "05010" gives "5010" == "5010". Only
                                // a real difference, a missing key or a non-value token sets the
                                // flag and replaces the entry.
                                if (!(jo["port"] is JValue && ((JValue)jo["port"]!).Value != null && ((JValue)jo["port"]!).Value!.ToString() == int.Parse(AiSettingModel.PortOut).ToString()))
                                {
                                    jo["port"] = int.Parse(AiSettingModel.PortOut);
                                    bCfgChg = true;
                                }
                                if (!(jo["port_ssl"] is JValue && ((JValue)jo["port_ssl"]!).Value != null && ((JValue)jo["port_ssl"]!).Value!.ToString() == int.Parse(AiSettingModel.PortOutSSL).ToString()))
                                {
                                    jo["port_ssl"] = int.Parse(AiSettingModel.PortOutSSL);
                                    bCfgChg = true;
                                }
                                // SerializeObject without formatting writes the JSON on one line,
                                // so original indentation is not kept. When nothing differs, the
                                // flag stays false and this text is never written.
                                sCfg = JsonConvert.SerializeObject(jo);
                            }
                        }
                        else
                        {
                            // An empty file counts as a change, so a fresh config.json is always
                            // written the first time.
                            bCfgChg = true;
                        }

                        if (bCfgChg)
                        {
                            // sCfg is empty here only when the old content could not be parsed or
                            // the file was empty; a new object with just the two ports is written
                            // then.
                            if (string.IsNullOrEmpty(sCfg))
                            {
                                sCfg = JsonConvert.SerializeObject(new AiCfg()
                                {
                                    port = int.Parse(AiSettingModel.PortOut),
                                    port_ssl = int.Parse(AiSettingModel.PortOutSSL)
                                });
                            }
                            buffer = System.Text.Encoding.UTF8.GetBytes(sCfg);
                            // Truncating before writing removes leftover bytes when the new JSON
                            // is shorter than the old.
                            fileStream.SetLength(0);
                            fileStream.Write(buffer, 0, buffer.Length);
                        }
                        fileStream.Close();
                    }

                    // Each file's Chg flag is folded into bCfgChg, which later decides whether the
                    // services are restarted.
                    TextCfgFile tcf = new TextCfgFile(m_sAisCfgPath);
                    tcf["PORT"] = AiSettingModel.AisPort;
                    tcf["MAX_FILE_SIZE"] = AiSettingModel.FileLimit;
                    bCfgChg = bCfgChg || tcf.Chg;
                    if (tcf.Chg)
                    {
                        // The .env files are saved through the default Save(), which writes a
                        // UTF-8 BOM.
                        tcf.Save();
                    }

                    tcf = new TextCfgFile(m_sAimCfgPath);
                    tcf["PORT"] = AiSettingModel.AimPort;
                    bCfgChg = bCfgChg || tcf.Chg;
                    if (tcf.Chg)
                    {
                        tcf.Save();
                    }

                    #region Nginx
                    tcf = new TextCfgFile(m_sNginxCfgPath);
                    // Turns the https include inside the http block on or off by commenting or
                    // uncommenting it; Chg is set only if the line actually changes state.
                    tcf.SetConf(AiSettingModel.UseSSLChecked, "http", "include qzai_https.conf");
                    bCfgChg = bCfgChg || tcf.Chg;
                    if (tcf.Chg)
                    {
                        // nginx files are saved with Save(false), so no BOM is written in front of
                        // their first directive.
                        tcf.Save(false);
                    }

                    tcf = new TextCfgFile(Path.Combine(Path.GetDirectoryName(m_sNginxCfgPath)!, "qzai_http.conf"));
                    // The size limit is written in megabytes, for example FileLimit "20" becomes
                    // "client_max_body_size 20M;".
                    tcf.SetConf(AiSettingModel.FileLimit + "M", "server", "client_max_body_size");
                    tcf.SetConf(AiSettingModel.PortOut, "server", "listen");
                    string val = tcf.GetConf("server", @"location ^~ /ais", "proxy_pass");
                    tcf.SetConf(Regex.Replace(val, @":\d+", ":" + AiSettingModel.AisPort), "server", @"location ^~ /ais", "proxy_pass");
                    // "location ^~ /aim/" cannot match the "/aim/socket.io/" header, because the
                    // key regex requires a space, "{" or ";" right after "/aim/". The two blocks
                    // are therefore updated separately.
                    val = tcf.GetConf("server", @"location ^~ /aim/socket.io/", "proxy_pass");
                    tcf.SetConf(Regex.Replace(val, @":\d+", ":" + AiSettingModel.AimPort), "server", @"location ^~ /aim/socket.io/", "proxy_pass");
                    val = tcf.GetConf("server", @"location ^~ /aim/", "proxy_pass");
                    tcf.SetConf(Regex.Replace(val, @":\d+", ":" + AiSettingModel.AimPort), "server", @"location ^~ /aim/", "proxy_pass");
                    bCfgChg = bCfgChg || tcf.Chg;
                    if (tcf.Chg)
                    {
                        tcf.Save(false);
                    }

                    // qzai_https.conf is edited only with SSL on; otherwise it is left as is, and
                    // only its include line in nginx.conf is commented out.
                    if (AiSettingModel.UseSSLChecked)
                    {
                        tcf = new TextCfgFile(Path.Combine(Path.GetDirectoryName(m_sNginxCfgPath)!, "qzai_https.conf"));
                        tcf.SetConf(AiSettingModel.FileLimit + "M", "server", "client_max_body_size");
                        tcf.SetConf(AiSettingModel.PortOutSSL + " ssl", "server", "listen");
                        // Paths are written quoted with forward slashes, for example C:\ssl\a.crt
                        // becomes "C:/ssl/a.crt".
                        tcf.SetConf("\"" + AiSettingModel.SSLCertFile.Trim().Replace("\\", "/") + "\"", "server", "ssl_certificate");
                        tcf.SetConf("\"" + AiSettingModel.SSLKeyFile.Trim().Replace("\\", "/") + "\"", "server", "ssl_certificate_key");
                        val = tcf.GetConf("server", @"location /ais/", "proxy_pass");
                        tcf.SetConf(Regex.Replace(val, @":\d+", ":" + AiSettingModel.AisPort), "server", @"location /ais/", "proxy_pass");
                        val = tcf.GetConf("server", @"location /aim/", "proxy_pass");
                        tcf.SetConf(Regex.Replace(val, @":\d+", ":" + AiSettingModel.AimPort), "server", @"location /aim/", "proxy_pass");
                        bCfgChg = bCfgChg || tcf.Chg;
                        if (tcf.Chg)
                        {
                            tcf.Save(false);
                        }
                    }
                    #endregion
                }

                // The service calls run inside a waiting wrapper that shows progress text. A false
                // result, from a caught exception or a failed reload, keeps the dialog open.
                if (await ExecuteWaitingMethod(async () =>
                {
                    try
                    {
                        // The global setting still holds the old UseAi here, because it is
                        // reloaded only afterwards. That is what lets this branch tell "just
                        // enabled" apart from "still enabled".
                        if (Global.g_oAiSetting.UseAi == false && AiSettingModel.EnableChecked)
                        {
                            UpdteWaitingMsg(ResourceControl.LoadResString("R52798", "正在启动服务，请稍候......"));
                            Service.Start("ES_AIServer", true);
                            Service.Start("ES_AIMsgServer", true);
                            Service.Start("ES_nginx", true);
                        }
                        else if (AiSettingModel.EnableChecked == false)
                        {
                            UpdteWaitingMsg(ResourceControl.LoadResString("R52797", "正在停止服务，请稍候......"));
                            Service.Stop("ES_AIServer");
                            Service.Stop("ES_AIMsgServer");
                            Service.Stop("ES_nginx");
                        }
                        else if (bCfgChg)
                        {
                            UpdteWaitingMsg(ResourceControl.LoadResString("R26310", "正在重启服务，请稍候......"));
                            Service.Restart("ES_AIServer");
                            Service.Restart("ES_AIMsgServer");
                            Service.Restart("ES_nginx");
                        }

                        // The global setting is reloaded from the repository, so the rest of the
                        // program sees the values just stored.
                        Global.g_oAiSetting = oRep.GetAiSetting();
                        if (Global.g_oAiSetting == null)
                        {
                            ShowErrorMessage(oRep.ErrDescription);
                            return false;
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        ShowErrorMessage(ex.Message);
                        return false;
                    }
                }) == false)
                {
                    return;
                }

                // Reached only when every stage succeeded; it closes the dialog with an OK result.
                SendWinMessageOk();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Shape of config.json; the property names match its JSON keys, port and port_ssl,
        /// exactly.
        /// </summary>
        class AiCfg
        {
            public int port { get; set; }

            public int port_ssl { get; set; }
        }

        /// <summary>
        /// Line-oriented editor for two formats. The indexer reads and writes "KEY=value" lines;
        /// GetConf and SetConf walk nested "name {" blocks by counting braces. All edits act on the
        /// in-memory lines, and Save writes them back.
        /// </summary>
        class TextCfgFile
        {
            private string path;

            public TextCfgFile(string path)
            {
                this.path = path;
                ReadFile();
            }

            /// <summary>
            /// Set only when a setter or SetConf really alters a line, and cleared by Save; callers
            /// use it to skip unchanged files and to decide on restarts.
            /// </summary>
            public bool Chg { get; private set; }

            private List<string> lines = new List<string>();

            private Dictionary<string, string> values = new Dictionary<string, string>();

            // 将文件内容读入lines
            private void ReadFile()
            {
                // A missing file leaves the list empty, so every lookup returns empty or null and
                // every SetConf returns false.
                if (File.Exists(path))
                {
                    using (TextReader tw = new StreamReader(path, System.Text.Encoding.UTF8))
                    {
                        string? line = null;
                        while ((line = tw.ReadLine()) != null)
                        {
                            lines.Add(line);
                        }
                        tw.Close();
                    }
                }
            }

            public string this[string key]
            {
                get
                {
                    foreach (string line in lines)
                    {
                        // The key goes into the pattern unescaped and is anchored after leading
                        // whitespace only. "PORT" therefore matches "PORT = 5000" but not
                        // "AIS_PORT=1", "PORT_X=1" or "#PORT=1".
                        Match match = Regex.Match(line, @"^(\s)*" + key + @"(\s)*=(\s)*(?<val>.*?)$");
                        if (match.Success)
                        {
                            // The value is everything after "=" and any spaces, up to the end of
                            // the line, so a trailing comment would be part of it.
                            return match.Result("${val}");
                        }
                    }
                    return string.Empty;
                }
                set
                {
                    for (int i = 0; i < lines.Count; i++)
                    {
                        Match match = Regex.Match(lines[i], @"^(\s)*" + key + @"(\s)*=(\s)*(?<val>.*?)$");
                        if (match.Success)
                        {
                            // Writing the same value returns without setting Chg, so an unchanged
                            // file is not saved.
                            if (match.Groups["val"].Value == value)
                            {
                                return;
                            }
                            // Keeps the original key and spacing and replaces only the value:
                            // "PORT = 5000" set to "6000" becomes "PORT = 6000".
                            lines[i] = lines[i].Substring(0, match.Groups["val"].Index) + value;
                            Chg = true;
                            return;
                        }
                    }
                    // A key not found anywhere is appended as "KEY=value" at the end of the file.
                    string line = string.Format("{0}={1}", key, value);
                    lines.Add(line);
                    Chg = true;
                }
            }

            /// <summary>
            /// Inclusive line range of one block: start is its header line and end is its
            /// closing-brace line.
            /// </summary>
            class Section
            {
                public int start;
                public int end;

                public Section(int start, int end)
                {
                    this.start = start;
                    this.end = end;
                }
            }

            /// <summary>
            /// Finds where the block opened on line start closes. The header line counts as one
            /// open brace already, so the opening brace is expected on the header line itself.
            /// </summary>
            private Section _GetSection(int start)
            {
                Stack<string> stk = new Stack<string>();
                stk.Push("{");
                for (int i = start + 1; i < lines.Count; i++)
                {
                    string line = lines[i].Trim();

                    // Full-line comments are ignored, and trailing comments are cut off, so a
                    // brace inside a comment is not counted.
                    if (line.StartsWith("#"))
                    {
                        continue;
                    }
                    else if (line.IndexOf("#") > 0)
                    {
                        line = line.Substring(0, line.IndexOf("#")).Trim();
                    }

                    // Pushes on a line ending in "{" and pops on a line ending in "}" that has no
                    // "{". A one-line block such as "location / { return 200; }" does neither and
                    // leaves the depth unchanged.
                    if (line.EndsWith("{"))
                    {
                        stk.Push("{");
                    }
                    if (line.EndsWith("}") && !line.Contains("{"))
                    {
                        stk.Pop();
                    }

                    if (stk.Count == 0)
                    {
                        return new Section(start, i);
                    }
                }
                // A block that never closes runs to the last line of the file.
                return new Section(start, lines.Count - 1);
            }

            /// <summary>
            /// Returns the first block whose header matches key between start and end, where end -1
            /// means the end of the file. A match whose block runs past end is rejected.
            /// </summary>
            private Section? GetSection(string key, int start = 0, int end = -1)
            {
                string regex = GetKeyRegex(key);

                for (int i = start, j = (end == -1 ? lines.Count : end); i < j; i++)
                {
                    if (Regex.IsMatch(lines[i], regex))
                    {
                        Section ret = _GetSection(i);
                        if (end != -1 && ret.end > end)
                        {
                            return null;
                        }
                        return ret;
                    }
                }
                return null;
            }

            /// <summary>
            /// Descends one key at a time: each key except the last names a nested block, and the
            /// last key is the directive, so the block that should contain it is returned.
            /// </summary>
            private Section? GetSection(Section sec, params string[] keys)
            {
                List<string> ks = new List<string>(keys);
                if (ks.Count == 1)
                {
                    return sec;
                }

                string k = ks[0];
                ks.RemoveAt(0);
                Section? s = null;
                int start = sec.start;
                // When a matching block lacks the deeper keys, scanning resumes after its closing
                // line, so sibling blocks with the same name, such as several "server" blocks, are
                // each tried.
                while ((s = GetSection(k, start, sec.end)) != null)
                {
                    start = s.end;
                    Section? ret = GetSection(s, ks.ToArray());
                    if (ret != null)
                    {
                        return ret;
                    }
                }
                return null;
            }

            private string GetKeyRegex(string key)
            {
                string ret = Regex.Escape(key);
                // Escaped spaces become one-or-more-whitespace runs, and the key must be followed
                // by a space, "{" or ";". So "location ^~ /ais" matches "location  ^~ /ais {" but
                // "listen" never matches "listen_x".
                ret = @"^(\s*)" + ret.Replace(@"\ ", @"(\s+)") + @"( |{|;)";
                return ret;
            }

            /// <summary>
            /// Searches the block from its header to its closing line inclusive, nested blocks
            /// included, and returns the first matching line or -1.
            /// </summary>
            private int GetLine(Section? sec, string key)
            {
                string regex = GetKeyRegex(key);
                for (int i = sec!.start, j = sec.end; i <= j; i++)
                {
                    if (Regex.IsMatch(lines[i], regex))
                    {
                        return i;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Returns null, not "", when the directive is absent, while GetConf returns "" when
            /// the enclosing block is absent.
            /// </summary>
            private string? GetValue(Section? sec, string key)
            {
                int i = GetLine(sec, key);
                if (i == -1)
                {
                    return null;
                }
                return GetValue(lines[i], key);
            }

            private string GetValue(string line, string key)
            {
                string regex = GetKeyRegex(key);
                Match match = Regex.Match(line, regex);
                // The text after the matched key and its delimiter is the value: "  listen 5011
                // ssl; # tls" gives "5011 ssl". The comment, whitespace and trailing ";" are
                // dropped.
                string ret = line.Substring(match.Length);
                if (ret.IndexOf("#") > -1)
                {
                    ret = ret.Substring(0, ret.IndexOf("#"));
                }
                return ret.Trim().TrimEnd(';').TrimEnd();
            }

            /// <summary>
            /// The path is given as block names ending in the directive name, for example
            /// ("server", "listen").
            /// </summary>
            public string? GetConf(params string[] keys)
            {
                // nginx 的 nginx.conf有效
                if (keys.Length == 0)
                {
                    return "";
                }

                Section? sec = new Section(0, lines.Count - 1);
                Section? keySec = GetSection(sec, keys);
                if (keySec == null)
                {
                    return "";
                }
                return GetValue(keySec, keys[keys.Length - 1]);
            }

            /// <summary>
            /// Makes the last key an active or a commented-out line inside the block found by the
            /// other keys. It returns false without touching Chg when the block is missing or the
            /// line is already in the requested state.
            /// </summary>
            public bool SetConf(bool enable, params string[] keys)
            {
                if (keys.Length == 0)
                {
                    return false;
                }

                Section? sec = new Section(0, lines.Count - 1);
                Section? keySec = GetSection(sec, keys);
                if (keySec == null)
                {
                    return false;
                }

                // A commented form is matched only as "#name" with no space after "#".
                string name = keys[keys.Length - 1];
                int i = GetLine(keySec, name);
                if (i == -1)
                {
                    i = GetLine(keySec, "#" + name);
                }
                if (i == -1)
                {
                    // When neither form exists, the new line takes the indentation of the file's
                    // next-to-last line and is inserted before that line. It is commented out when
                    // enable is false and always ends in ";".
                    string line = (sec.end >= 1 ? lines[sec.end - 1].Substring(0, lines[sec.end - 1].Length - lines[sec.end - 1].TrimStart().Length) : "")
                            + (enable ? "" : "#") + name;

                    if (line.TrimEnd().EndsWith(";") == false)
                    {
                        line += ";";
                    }
                    lines.Insert(Math.Max(sec.end - 1, 0), line);
                }
                else
                {
                    string line = lines[i];
                    // Acts only when the current state differs from the requested one: enabling
                    // removes the first "#", and disabling puts "#" before the first non-space
                    // character, keeping the indentation.
                    if (line.Trim().StartsWith("#") == enable)
                    {
                        if (enable)
                        {
                            lines[i] = line.Substring(0, line.IndexOf("#")) + line.Substring(line.IndexOf("#") + 1);
                        }
                        else
                        {
                            lines[i] = line.Substring(0, line.IndexOf(line.Trim())) + "#" + line.Substring(line.IndexOf(line.Trim()));
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                Chg = true;
                return true;
            }

            /// <summary>
            /// Sets "name value;" inside the block found by the other keys. It returns false when
            /// the block is missing or the value is already equal, so Chg stays false.
            /// </summary>
            public bool SetConf(string value, params string[] keys)
            {
                if (keys.Length == 0)
                {
                    return false;
                }

                Section? sec = new Section(0, lines.Count - 1);
                Section? keySec = GetSection(sec, keys);
                if (keySec == null)
                {
                    return false;
                }
                string name = keys[keys.Length - 1];
                int i = GetLine(keySec, name);
                if (i == -1)
                {
                    // A missing directive is inserted before the block's closing line, indented
                    // like the line just above it.
                    string line = (keySec.end >= 1 ? lines[keySec.end - 1].Substring(0, lines[keySec.end - 1].Length - lines[keySec.end - 1].TrimStart().Length) : "")
                            + name + " " + value;
                    if (line.TrimEnd().EndsWith(";") == false)
                    {
                        line += ";";
                    }
                    lines.Insert(Math.Max(keySec.end, 0), line);
                }
                else
                {
                    // A trailing comment is kept together with the spacing before it, so it can be
                    // put back after the new value.
                    string remark = "";
                    if (lines[i].IndexOf("#") != -1)
                    {
                        remark = lines[i].Substring(lines[i].IndexOf("#"));
                        string s = lines[i].Substring(0, lines[i].IndexOf("#"));
                        remark = s.Substring(s.TrimEnd().Length) + remark;
                    }

                    if (GetValue(lines[i], name) != value)
                    {
                        // Rebuilds the line with its original indentation, for example "    listen
                        // 5010;  # http" with 6010 becomes "    listen 6010;  # http".
                        string line = lines[i].Substring(0, lines[i].Length - lines[i].TrimStart().Length)
                            + name + " " + value;

                        if (line.TrimEnd().EndsWith(";") == false)
                        {
                            line += ";";
                        }

                        line += remark;
                        lines[i] = line;
                    }
                    else
                    {
                        return false;
                    }
                }
                Chg = true;
                return true;
            }

            /// <summary>
            /// True if any line matches the pattern; the caller supplies the full regex.
            /// </summary>
            public bool Contains(string regex)
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    if (Regex.IsMatch(lines[i], regex))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Creates the directory if it is missing and overwrites the whole file. bom chooses
            /// whether a UTF-8 byte order mark is written; nginx files are saved without one.
            /// </summary>
            public void Save(bool bom = true)
            {
                if (!string.IsNullOrEmpty(Path.GetDirectoryName(path)) && !Directory.Exists(Path.GetDirectoryName(path)!))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                }
                using (TextWriter tw = new StreamWriter(path, false, new System.Text.UTF8Encoding(bom)))
                {
                    foreach (string line in lines)
                    {
                        tw.WriteLine(line);
                    }
                    tw.Close();
                }
                // Clearing Chg means a second Save without new edits is still allowed, but
                // callers' change checks will report nothing.
                Chg = false;
            }
        }

        /// <summary>
        /// Runs only when the feature is enabled, and trims each field back into the model so Ok
        /// works with the trimmed text. It stops at the first failure and shows one message.
        /// </summary>
        private bool Valid()
        {
            if (AiSettingModel.EnableChecked)
            {
                AiSettingModel.AisPort = AiSettingModel.AisPort.Trim();
                // A port must be digits only and not zero, so "0", "", "80a" and " " are rejected.
                if (string.IsNullOrEmpty(AiSettingModel.AisPort) || Regex.IsMatch(AiSettingModel.AisPort, "^\\d+$") == false || int.Parse(AiSettingModel.AisPort) == 0)
                {
                    ShowInfoMessage(ResourceControl.LoadResString("R87427", "请输入AI服务内部端口号"));
                    return false;
                }

                AiSettingModel.AimPort = AiSettingModel.AimPort.Trim();
                if (string.IsNullOrEmpty(AiSettingModel.AimPort) || Regex.IsMatch(AiSettingModel.AimPort, "^\\d+$") == false || int.Parse(AiSettingModel.AimPort) == 0)
                {
                    ShowInfoMessage(ResourceControl.LoadResString("R87428", "请输入AI消息服务内部端口号"));
                    return false;
                }

                AiSettingModel.PortOut = AiSettingModel.PortOut.Trim();
                if (string.IsNullOrEmpty(AiSettingModel.PortOut) || Regex.IsMatch(AiSettingModel.PortOut, "^\\d+$") == false || int.Parse(AiSettingModel.PortOut) == 0)
                {
                    ShowInfoMessage(ResourceControl.LoadResString("R87429", "请输入外部端口号"));
                    return false;
                }

                // Certificate, key and HTTPS port are required only when SSL is on. The files are
                // checked on the local disk where this dialog runs.
                if (AiSettingModel.UseSSLChecked)
                {
                    AiSettingModel.SSLCertFile = AiSettingModel.SSLCertFile.Trim();
                    if (string.IsNullOrEmpty(AiSettingModel.SSLCertFile))
                    {
                        ShowInfoMessage(ResourceControl.LoadResString("R87418", "请输入cert文件"));
                        return false;
                    }
                    if (File.Exists(AiSettingModel.SSLCertFile) == false)
                    {
                        ShowInfoMessage(ResourceControl.LoadResString("R87419", "cert文件不存在，请重新输入"));
                        return false;
                    }

                    AiSettingModel.SSLKeyFile = AiSettingModel.SSLKeyFile.Trim();
                    if (string.IsNullOrEmpty(AiSettingModel.SSLKeyFile))
                    {
                        ShowInfoMessage(ResourceControl.LoadResString("R87420", "请输入key文件"));
                        return false;
                    }
                    if (File.Exists(AiSettingModel.SSLKeyFile) == false)
                    {
                        ShowInfoMessage(ResourceControl.LoadResString("R87420", "key文件不存在，请重新输入"));
                        return false;
                    }

                    AiSettingModel.PortOutSSL = AiSettingModel.PortOutSSL.Trim();
                    if (string.IsNullOrEmpty(AiSettingModel.PortOutSSL) || Regex.IsMatch(AiSettingModel.PortOutSSL, "^\\d+$") == false || int.Parse(AiSettingModel.PortOutSSL) == 0)
                    {
                        ShowInfoMessage(ResourceControl.LoadResString("R87430", "请输入外部端口号(SSL)"));
                        return false;
                    }
                }

                // The upload limit follows the same rule as the ports: digits only and not zero.
                AiSettingModel.FileLimit = AiSettingModel.FileLimit.Trim();
                if (string.IsNullOrEmpty(AiSettingModel.FileLimit) || Regex.IsMatch(AiSettingModel.FileLimit, "^\\d+$") == false || int.Parse(AiSettingModel.FileLimit) == 0)
                {
                    ShowInfoMessage(ResourceControl.LoadResString("R87449", "请输入 限制客户端发送内容大小"));
                    return false;
                }

                AiSettingModel.AiSite = AiSettingModel.AiSite.Trim();

                if (string.IsNullOrEmpty(AiSettingModel.AiSite))
                {
                    ShowInfoMessage(ResourceControl.LoadResString("R87413", "请输入AI助手站点"));
                    return false;
                }

                // In multi mode every grid row needs both a server and a site. The first
                // incomplete row is selected, and the message names the first empty column.
                if (AiSettingModel.MulitChecked)
                {
                    for (int i = 0; i < grd.RowCount; i++)
                    {
                        if (string.IsNullOrEmpty(grd.GetValText(i, 1)) || string.IsNullOrEmpty(grd.GetValText(i, 2)))
                        {
                            grd.CurrentRowIndex = i;
                            if (string.IsNullOrEmpty(grd.GetValText(i, 1)))
                            {
                                ShowInfoMessage(ResourceControl.LoadResString("R87414", "请输入ES服务器地址"));
                            }
                            else
                            {
                                ShowInfoMessage(ResourceControl.LoadResString("R87422", "请输入对应AI助手站点"));
                            }
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

        [RelayCommand]
        private void Add()
        {
            // A new row starts with the default site pre-filled and an empty server.
            grd.SetRow(grd.RowCount, new object[] { "", AiSettingModel.AiSite });
            UpdBtnStatus();
        }

        [RelayCommand]
        private void Del()
        {
            // Removes only a selected row; afterwards the button state is recomputed because the
            // selection may be gone.
            if (grd.CurrentRowIndex != -1)
            {
                grd.RemoveAt(grd.CurrentRowIndex);
            }
            UpdBtnStatus();
        }

        [RelayCommand]
        private async void SelCertFile()
        {
            // Closing the picker without a choice gives an empty result and keeps the current
            // path.
            string file = await PubHelper.OpenOneFile(Global.MainWnd, "*.cer|*.crt|*.CER|*.CRT|*.*");
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            AiSettingModel.SSLCertFile = file;
        }

        [RelayCommand]
        private async void SelKeyFile()
        {
            // Same flow as the certificate picker, but for .key files.
            string file = await PubHelper.OpenOneFile(Global.MainWnd, "*.key|*.KEY|*.*");
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            AiSettingModel.SSLKeyFile = file;
        }
    }
}
