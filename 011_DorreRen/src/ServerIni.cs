/*
 * Loads and saves a server configuration INI file through the IniHelper base, covering listen
 * settings, database connection, firewall daemon, IM options and optional generic-driver settings.
 * Read first locates the file with _GetIniFile and throws if it isn't found. It then reads each
 * key with a default and may rewrite PWD, PWD2 and PWDType in the file. Read and Write both record
 * the stored password ciphertexts in private snapshots. EncryPwd compares against that snapshot,
 * so it expects one of them to have run first.
 */
using System;
using System.Text;

using System.Resources;
using System.IO;
using System.Diagnostics.Contracts;

using IniParser;
using IniParser.Model;

using CLDBCommon;

/// <summary>
/// 数据库服务器ini文件实现类
/// </summary>
public class ServerIni : IniHelper
{
    public string server;      // sqlservr的运行网卡地址
    public int port;
    public int max_fd_size;
    public string dtcHost;

    public string dbServer;
    public int dbPort;
    public string dbUid;
    public string dbPwd;
    public string dbPwd2;
    public string db;
    public DBMSTypes dbmsType;

    /// <summary>
    /// Snapshot of the encrypted password as it stood after the last Read or Write; EncryPwd uses
    /// it to tell an unchanged ciphertext from a new plain password.
    /// </summary>
    string dbPwd_0;
    string dbPwd2_0;
    public string dbPwdType;  // 密码加密类型

    public int fwInterval;    // 数据库防火墙守护进程的检查间隔(秒)
    public bool fwDisabled;   // 数据库防火墙守护进程是否禁用

    // 命令窗提示
    public int enablePrompt;

    // IM 参数
    public string imPort;
    public int imTargetEnable;
    public int imRemainingAction;

    public void Read(string iniFile)
    {
        string realFile = _GetIniFile(iniFile);
        if (realFile == "")
            throw new Exception(String.Format("The file [{0}] does not exist.", iniFile));

        this.Init(realFile);
        server = this.IniRead("SERVER", "SERVER", "");
        port = this.IniRead_int("SERVER", "PORT", 7777);
        max_fd_size = this.IniRead_int("SERVER", "MAX_FD_SIZE", 400);
        dtcHost = this.IniRead("DB", "DTCHOST", "");
        // No default is passed here, so a missing DBType yields whatever IniRead_int returns
        // without one.
        dbmsType = (DBMSTypes)this.IniRead_int("DB", "DBType");
        dbServer = this.IniRead("DB", "DBServer", "");
        dbPort = this.IniRead_int("DB", "DBPort", 0);
        dbUid = this.IniRead("DB", "UID", "");
        dbPwd = this.IniRead("DB", "PWD", "");
        dbPwdType = this.IniRead("DB", "PWDType", "");
        db = this.IniRead("DB", "DB", "");
        fwInterval = this.IniRead_int("FW", "Interval", 60);
        // Only the exact value 1 disables the daemon; 0, 2 or a missing key all leave it enabled.
        fwDisabled = this.IniRead_int("FW", "Disabled", 0) == 1;
        enablePrompt = this.IniRead_int("IM", "ENABLE_PROMPT", 1);
        imPort = this.IniRead("IM", "IMPORT", "5222");
        imTargetEnable = this.IniRead_int("IM", "IMTARGETENABLE", 0);
        imRemainingAction = this.IniRead_int("IM", "REMAININGACTION", 0);

        // Runs at most twice. With PWDType set and PWD equal to PWD2, it exits at once. If they
        // differ, PWDType is cleared and the next pass takes the first branch. That branch
        // decrypts PWD with the true flag, re-encrypts it, writes PWD, PWD2 and PWDType="1" back
        // to the file, and exits.
        while (true)
        {
            if (String.IsNullOrEmpty(dbPwdType))
            {
                string pwd = DBHelper.DecryptDbPwd_(dbPwd, true);
                dbPwd = DBHelper.EncryptDbPwd_(pwd);
                this.IniWrite("DB", "PWD", dbPwd);
                this.IniWrite("DB", "PWDType", "1");
                dbPwdType = "1";

                dbPwd2 = dbPwd;
                this.IniWrite("DB", "PWD2", dbPwd2);
                break;
            }
            else
            {
                dbPwd2 = this.IniRead("DB", "PWD2", "");
                if (dbPwd == dbPwd2)
                    break;

                // Clearing the type forces the next iteration into the re-encryption branch, which
                // also resynchronises PWD2 with PWD.
                dbPwdType = "";
            }

        }

        // Taken after any re-encryption, so the snapshots hold the ciphertexts now in the file.
        dbPwd_0 = dbPwd;
        dbPwd2_0 = dbPwd2;

        // 通用驱动配置
        driverType = (EnumDriverType)this.IniRead_int("DB", "DriverType");
        if (driverType != EnumDriverType.None)
        {
            driverName = this.IniRead("DB", "Driver", "");
            connStrTemplate = this.IniRead("DB", "ConnStrTemplate", "");
            encoding = this.IniRead("DB", "Encoding", "");
            mainDatabase = this.IniRead("DB", "MainDatabase", "");
            entryDb = this.IniRead("DB", "EntryDb", "");
            // An empty EntryDb falls back by DBMS type: "postgres" for DB_POSTGRES, "security" for
            // every other type.
            if (entryDb == "")
            {
                if (dbmsType == DBMSTypes.DB_POSTGRES)
                    entryDb = "postgres";
                else
                    entryDb = "security";
            }
        }
    }

    public void Write(string iniFile)
    {
        string realFile = _GetIniFile(iniFile);
        // Unlike Read, a file that can't be found is not an error; the given path is used as is,
        // so Write can target a file that doesn't exist yet.
        this.Init(realFile == "" ? iniFile : realFile);
        this.IniWrite("SERVER", "SERVER", server);
        // A zero port is stored as 7777, the same default Read applies, so an unset value
        // round-trips to 7777.
        this.IniWrite("SERVER", "PORT", port == 0 ? "7777" : port.ToString());
        this.IniWrite("SERVER", "MAX_FD_SIZE", max_fd_size == 0 ? "400" : max_fd_size.ToString());
        this.IniWrite("DB", "DTCHOST", dtcHost);
        this.IniWrite("DB", "DBType", ((int)dbmsType).ToString());
        this.IniWrite("DB", "DBServer", dbServer);
        this.IniWrite("DB", "DBPort", dbPort.ToString());
        this.IniWrite("DB", "UID", dbUid);
        this.IniWrite("DB", "PWD", dbPwd);   // 加密后的密码
        this.IniWrite("DB", "PWD2", dbPwd2); // 加密后的密码
        this.IniWrite("DB", "PWDType", dbPwdType); // 加密类型
        // An empty or null database name is saved as "ESSystem".
        this.IniWrite("DB", "DB", String.IsNullOrEmpty(db) ? "ESSystem" : db);
        dbPwd_0 = dbPwd;    // 用于重新加密判断
        dbPwd2_0 = dbPwd2;    // 用于重新加密判断

        // 通用驱动配置
        this.IniWrite("DB", "DriverType", ((int)driverType).ToString());
        if (driverType != EnumDriverType.None)
        {
            this.IniWrite("DB", "Driver", driverName);
            this.IniWrite("DB", "ConnStrTemplate", connStrTemplate);
            // Written under "Encoding", the same key that Read reads.
            this.IniWrite("DB", "Encoding", encoding);
            this.IniWrite("DB", "MainDatabase", mainDatabase);
            this.IniWrite("DB", "EntryDb", entryDb);
        }
    }

    /// <summary>
    /// Returns the stored ciphertext untouched when the argument equals the snapshot, so feeding
    /// back the value loaded by Read doesn't encrypt it a second time; any other string is
    /// encrypted.
    /// </summary>
    public string EncryPwd(string pwd)
    {
        string s = "";
        if (pwd != dbPwd_0)
        {
            s = DBHelper.EncryptDbPwd_(pwd);
        }
        else
        {
            s = dbPwd_0;
        }
        return s;
    }

    /// <summary>
    /// Search order: the path as given, then the bare file name in the application base directory,
    /// its parent, its grandparent, and finally each PATH entry. Returns "" when nothing matches.
    /// </summary>
    public static string _GetIniFile(string iniFile)
    {
        try
        {
            if (File.Exists(iniFile))
                return iniFile;

            string fileName = iniFile;
            // Only the platform separator is split on, so a name given with the other slash style
            // is searched with its directory part kept.
            int pos = iniFile.LastIndexOf(Path.DirectorySeparatorChar);
            if (pos >= 0)
                fileName = iniFile.Substring(pos + 1);

            string iniInAppDir = AppDomain.CurrentDomain.BaseDirectory + fileName;
            if (File.Exists(iniInAppDir))
                return iniInAppDir;

            DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent;
            if (di != null)
            {
                string iniInParentDir = di.FullName + Path.DirectorySeparatorChar + fileName;
                if (File.Exists(iniInParentDir))
                    return iniInParentDir;

                if (di.Parent != null)
                {
                    string iniInGrandParentDir = di.Parent.FullName + Path.DirectorySeparatorChar + fileName;
                    if (File.Exists(iniInGrandParentDir))
                        return iniInGrandParentDir;
                }
            }

            String paths = Environment.GetEnvironmentVariable("path");
            if (String.IsNullOrEmpty(paths))
                return "";

            String[] p = paths.Split(';');
            // Walks PATH from the last entry back to the first, so a match in a later entry wins
            // over one earlier in the list.
            for (int i = p.Length - 1; i >= 0; --i)
            {
                string ff = p[i] + Path.DirectorySeparatorChar + fileName;
                if (File.Exists(ff))
                    return ff;
            }

            return "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// 通用驱动类型
    /// </summary>
    public EnumDriverType driverType = EnumDriverType.None;

    /// <summary>
    /// 驱动包名称
    /// </summary>
    public string driverName = "";

    /// <summary>
    /// 连接字符串模板
    /// </summary>
    public string connStrTemplate = "";

    /// <summary>
    /// 数据库编码
    /// </summary>
    public string encoding = "";

    /// <summary>
    /// 主数据库名
    /// </summary>
    public string mainDatabase = "";

    /// <summary>
    /// 入口数据库名
    /// </summary>
    public string entryDb = "";
}
