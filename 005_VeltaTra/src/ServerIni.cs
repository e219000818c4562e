/*
 * Maps a server INI file onto typed public fields of ServerIni, through the IniHelper base that
 * holds the parsed data in memory and writes the whole file back after every change. Read and
 * Write first locate the file with _GetIniFile and then call Init, which must come before any
 * IniRead or IniWrite because the parsed data stays null until ReadFile runs. Read also migrates
 * the stored database password to type "1" and saves it straight away. EncryPwd compares against
 * the password captured by the last Read or Write so that a value that is already encrypted is not
 * encrypted again.
 */
using System;
using System.IO;
using Newtonsoft.Json;

public class IniHelper
{
    public IniHelper() { }

    /// <summary>
    /// 写入数据
    /// </summary>
    /// <param name="Section"></param>
    /// <param name="Key"></param>
    /// <param name="Value"></param>
    public void IniWrite(string Section, string Key, string Value)
    {
        // With autosave on, which is the default from Init, each single write serializes and
        // rewrites the whole file, so a run of writes rewrites it once per key.
        m_oIniData[Section][Key] = Value;
        if (m_bAutoSave)
            SaveIni();
    }
    /// <summary>
    /// 读取数据
    /// </summary>
    /// <param name="Section"></param>
    /// <param name="Key"></param>
    /// <returns></returns>
    public string IniRead(string Section, string Key, string dftValue="")
    {
        string sValue;
        sValue = m_oIniData[Section][Key];
        // A null from the parsed data means the key is missing, so the caller's default is
        // returned. An empty value is kept as an empty string.
        if (sValue != null)
            return sValue;
        else
            return dftValue;
    }

    /// <summary>
    /// 读取INT数据
    /// </summary>
    /// <param name="section"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    public int IniRead_int(string section, string key, int dftValue = 0)
    {
        string v = m_oIniData[section][key];
        int iv;
        // Missing and non-numeric values both give the default. For example "abc" or a blank PORT
        // turns into 7777 in Read.
        if (v != null && int.TryParse(v, out iv))
            return iv;
        else
            return dftValue;
    }

    /// <summary>
    /// 文件是否存在
    /// </summary>
    /// <returns></returns>
    public bool ExistINIFile()
    {
        return File.Exists(m_sInipath);
    }

    public string m_sInipath = "";
    IniParser.Model.IniData m_oIniData;
    private bool m_bAutoSave = true;

    protected void SaveIni()
    {
        // The second argument false truncates the file, so the text written here replaces
        // everything that was in it.
        using (TextWriter tw = new StreamWriter(m_sInipath, false, new System.Text.UTF8Encoding(false)))//20220224缺陷清单#10 - 新建数据源空白出错, 修改数据库配置文件为UTF-8无BOM格式
        {
            IniParser.StringIniParser parser = new IniParser.StringIniParser();

            tw.Write(parser.WriteString(m_oIniData));
            tw.Close();
        }
    }

    /// <summary>
    /// If the file does not exist, the data starts empty so it can be written and saved.
    /// </summary>
    private void ReadFile()
    {
        IniParser.StringIniParser parser = new IniParser.StringIniParser();
        // A missing file gives empty data, so Write can build a new file from scratch.
        if (!File.Exists(m_sInipath))
        {
            m_oIniData = new IniParser.Model.IniData();
        }
        else
        {
            using (TextReader tr = new StreamReader(m_sInipath, System.Text.Encoding.UTF8))
            {
                m_oIniData = parser.ParseString(tr.ReadToEnd());
                tr.Close();
            }
        }
    }

    protected void Init(string iniFile, bool autoSave = true)
    {
        m_sInipath = iniFile;
        // Loads the data before the autosave setting takes effect, which means loading never saves
        // anything.
        ReadFile();
        m_bAutoSave = autoSave;
    }
}

/// <summary>
/// Server.ini文件封装
/// </summary>
public class ServerIni : IniHelper
{
    public ServerIni() { }

    public string server;
    public int port;
    public int max_fd_size;

    //数据服务信息
    public string dtcHost;
    //基础库信息
    public string dbServer;
    public int dbPort;
    public string dbUid;
    public string dbPwd;
    public string dbPwd2;//传阅库密码
    public string db;

    public CLDBCommon.DBMSTypes dbmsType;

    string dbPwd_0, dbPwd2_0;
    public string dbPwdType;
    
    //国产库配置文件
    public CLDBCommon.EnumDriverType driverType;

    public int fwInterval;
    public bool fwDisabled;
    public int enablePrompt;
    public string imPort;
    public int imTargetEnable;
    public int imRemainingAction;

    /// <summary>
    /// 读取Server.ini文件
    /// </summary>
    /// <param name="iniFile"></param>
    public void Read(string iniFile)
    {
        // An empty result means none of the searched locations had the file, so reading fails with
        // an exception instead of returning defaults.
        string f = _GetIniFile(iniFile);
        if (f == "") throw new Exception(string.Format("The file [{0}] does not exist.", iniFile));
        Init(f);

        server = IniRead("SERVER", "SERVER");
        port = IniRead_int("SERVER", "PORT", 7777);
        max_fd_size = IniRead_int("SERVER", "MAX_FD_SIZE", 400);
        dtcHost = IniRead("DB", "DTCHOST");
        dbmsType = (CLDBCommon.DBMSTypes)IniRead_int("DB", "DBType");
        dbServer = IniRead("DB", "DBServer");
        db = IniRead("DB", "DB");
        dbPort = IniRead_int("DB", "DBPort");
        dbUid = IniRead("DB", "UID");
        dbPwd = IniRead("DB", "PWD");
        dbPwdType = IniRead("DB", "PWDType");

        fwInterval = IniRead_int("FW", "Interval", 60);
        fwDisabled = IniRead_int("FW", "Disabled", 0) == 1;

        //消息服务配置
        enablePrompt = IniRead_int("IM", "ENABLE_PROMPT", 1);
        imPort = IniRead("IM", "IMPORT", "5222");
        //解耦版本走待办主动提醒功能，业务不触发。
        imTargetEnable = IniRead_int("IM", "IMTARGETENABLE", 0);
        //剩余处理人后续动作
        imRemainingAction = IniRead_int("IM", "REMAININGACTION", 0);
        // Runs at most twice. A PWD2 mismatch clears dbPwdType, and the next pass takes the first
        // branch, which always reaches break.
        while (true)
        {
            if (string.IsNullOrEmpty(dbPwdType))
            {
                // Decrypts the stored PWD and encrypts it again. PWD, PWDType "1" and a copy in
                // PWD2 are then saved, each through its own autosave.
                string sPwd = DBHelper.DecryptDbPwd_(dbPwd, true);
                dbPwd = DBHelper.EncryptDbPwd_(sPwd);
                IniWrite("DB", "PWD", dbPwd);

                IniWrite("DB", "PWDType", "1");
                dbPwdType = "1";

                dbPwd2 = dbPwd;
                IniWrite("DB", "PWD2", dbPwd2);
            }
            else
            {
                dbPwd2 = IniRead("DB", "PWD2");
                // PWD and PWD2 must hold identical encrypted text. Any difference sends the
                // password back through re-encryption.
                if (dbPwd != dbPwd2) //PWD2的加密方式出错时
                {
                    dbPwdType = ""; //从新加密
                    continue;
                }
            }
            break;
        }
        // Holds the final encrypted values so EncryPwd can recognize them later.
        dbPwd_0 = dbPwd;
        dbPwd2_0 = dbPwd2;

        //国产库配置文件
        driverType = (CLDBCommon.EnumDriverType)IniRead_int("DB", "DriverType");
        // The Driver, ConnStrTemplate, Encoding, MainDatabase and EntryDb keys are read only when
        // DriverType is non-zero. Otherwise those fields keep their empty-string initial values.
        if (driverType != 0)
        {
            driverName = IniRead("DB", "Driver");
            connStrTemplate = IniRead("DB", "ConnStrTemplate");
            encoding = IniRead("DB", "Encoding");
            mainDatabase = IniRead("DB", "MainDatabase");
            entryDb = IniRead("DB", "EntryDb");
            // With no EntryDb set, PostgreSQL falls back to "postgres" and every other DBMS type
            // falls back to "security".
            if (entryDb == "")
            {
                if (dbmsType == CLDBCommon.DBMSTypes.PostgreSQL)//PostgreSQL用来连接的库名
                    entryDb = "postgres";
                else
                    entryDb = "security";
            }
        }

    }

    /// <summary>
    /// 写入Server.ini文件
    /// </summary>
    /// <param name="iniFile"></param>
    public void Write(string iniFile)
    {
        string f = _GetIniFile(iniFile);
        // When no existing file is found, the given path is used as it is, and the first autosave
        // creates the file there.
        Init(f == "" ? iniFile : f);

        IniWrite("SERVER", "SERVER", server);
        // A port of 0 is saved as 7777 and a MAX_FD_SIZE of 0 as 400, matching the defaults Read
        // applies.
        IniWrite("SERVER", "PORT", port == 0 ? "7777" : port.ToString());
        IniWrite("SERVER", "MAX_FD_SIZE", max_fd_size == 0 ? "400" : max_fd_size.ToString());
        IniWrite("DB", "DTCHOST", dtcHost);
        IniWrite("DB", "DBType", ((int)dbmsType).ToString());
        IniWrite("DB", "DBServer", dbServer);
        IniWrite("DB", "DBPort", dbPort.ToString());
        IniWrite("DB", "UID", dbUid);
        // The passwords are written exactly as they are held in the fields. Callers are expected
        // to have passed them through EncryPwd already.
        IniWrite("DB", "PWD", dbPwd);
        IniWrite("DB", "PWD2", dbPwd2);
        IniWrite("DB", "PWDType", dbPwdType);
        IniWrite("DB", "DB", string.IsNullOrEmpty(db) ? "ESSystem" : db);
        dbPwd_0 = dbPwd;
        dbPwd2_0 = dbPwd2;

        IniWrite("DB", "DriverType", ((int)driverType).ToString());
        if(driverType != 0)
        {
            IniWrite("DB", "Driver", driverName);
            IniWrite("DB", "ConnStrTemplate", connStrTemplate);
            IniWrite("DB", "Encoding", encoding);
            IniWrite("DB", "MainDatabase", mainDatabase);
            IniWrite("DB", "EntryDb", entryDb);
        }
    }

    /// <summary>
    /// 加密数据库密码
    /// </summary>
    /// <param name="pwd"></param>
    /// <returns></returns>
    public string EncryPwd(string pwd)
    {
        string s = "";
        // If pwd still equals the value from the last Read or Write, it is already encrypted and
        // is returned unchanged. Any other value counts as new plain text and is encrypted.
        if (pwd != dbPwd_0)
            s = DBHelper.EncryptDbPwd_(pwd);
        else
            s = dbPwd_0;
        return s;
    }

    #region
    /// <summary>
    /// 获取Ini文件
    /// </summary>
    /// <param name="iniFile"></param>
    /// <returns></returns>
    public static string _GetIniFile(string iniFile)
    {
        try
        {
            // The search order is the path as given, then the file name alone in the application
            // base directory, then its parent and grandparent, then the PATH entries from last to
            // first. The first match wins.
            if (File.Exists(iniFile))
                return iniFile;
            //已考虑进程主模块所在的 “上级、上上级” 目录查找
            //已考虑 环境变量path 中指定的目录查找
            string f, t = iniFile;
            int p = iniFile.LastIndexOf(Path.DirectorySeparatorChar);
            // Only the file name is kept for the fallback locations. For example,
            // "conf\server.ini" becomes "server.ini" when the separator is a backslash.
            if (p >= 0) t = iniFile.Substring(p + 1);
            // No separator is added here, unlike the parent-directory cases, so the base directory
            // string is joined directly to the file name.
            f = AppDomain.CurrentDomain.BaseDirectory + t;
            if (File.Exists(f))
                return f;

            //上级
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent;
            if (dir != null)
            {
                f = dir.FullName + Path.DirectorySeparatorChar + t;
                if (File.Exists(f))
                    return f;

                //上上级
                if (dir.Parent != null)
                {
                    f = dir.Parent.FullName + Path.DirectorySeparatorChar + t;
                    if (File.Exists(f))
                        return f;
                }
            }

            //从环境变量 path 中查找可用的server.ini
            string paths = Environment.GetEnvironmentVariable("path");
            if (string.IsNullOrEmpty(paths))
                return "";
            
            // PATH is split on semicolons only, and the entries are tried in reverse order.
            string[] p1 = paths.Split(';');
            for (int i = p1.Length - 1; i >= 0; i--)
            {
                f = p1[i] + Path.DirectorySeparatorChar + t;
                if (File.Exists(f))
                    return f;
            }

            return "";
        }
        catch (Exception)
        {
            // Any exception during the search is reported as not found, with the same empty
            // string.
            return "";
        }
    }

    /// <summary>
    /// These fields are read and written only when DriverType is non-zero.
    /// </summary>
    public string driverName="";
    public string connStrTemplate="";
    public string encoding="";
    public string mainDatabase="";
    public string entryDb="";
    #endregion
}
