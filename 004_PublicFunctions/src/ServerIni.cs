/*
 * Loads and saves server, database, firewall and IM settings held in an INI file through the
 * IniHelper base methods. Read and Write each resolve the path with _GetIniFile, then call Init on
 * it before any IniRead or IniWrite. Read fills the public fields with defaults for missing keys,
 * and it may write password keys back to the file. Driver-specific keys are read and written only
 * when DriverType is nonzero.
 */
using System;
using System.IO;




public class ServerIni : IniHelper
{
	public string server;

	public int port;

	public int max_fd_size;

	public string dtcHost;

	public string dbServer;

	public int dbPort;

	public string dbUid;

	public string dbPwd;

	public string dbPwd2;

	public string db;

	public CLDBCommon.DBMSTypes dbmsType;

	private string dbPwd_0;

	private string dbPwd2_0;

	public string driverName = "";

	public string connStrTemplate = "";

	public string encoding = "";

	public string mainDatabase = "";

	public string entryDb = "";

	public string dbPwdType;

	public CLDBCommon.EnumDriverType driverType;

	public int fwInterval;

	public bool fwDisabled;

	public int enablePrompt;

	public string imPort;

	public int imTargetEnable;

	public int imRemainingAction;

	public ServerIni()
	{
	}

	public void Read(string iniFile)
	{
		string text = _GetIniFile(iniFile);
		// _GetIniFile returns "" when no candidate exists, so Read fails here rather than reading
		// defaults from an empty source.
		if (text == "")
		{
			throw new Exception($"The file [{iniFile}] does not exist.");
		}
		Init(text);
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
		fwDisabled = IniRead_int("FW", "Disabled") == 1;
		enablePrompt = IniRead_int("IM", "ENABLE_PROMPT", 1);
		imPort = IniRead("IM", "IMPORT", "5222");
		imTargetEnable = IniRead_int("IM", "IMTARGETENABLE");
		imRemainingAction = IniRead_int("IM", "REMAININGACTION");
		// Runs at most twice. An empty PWDType takes the first branch and breaks. Otherwise PWD2
		// is read, and a mismatch clears dbPwdType so the next pass rewrites PWD2 from PWD.
		// Example: PWD "a", PWDType "1", PWD2 "b" ends with PWD2 "a" in the file.
		while (true)
		{
			if (string.IsNullOrEmpty(dbPwdType))
			{
				IniWrite("DB", "PWD", dbPwd);
				IniWrite("DB", "PWDType", "1");
				dbPwdType = "1";
				dbPwd2 = dbPwd;
				IniWrite("DB", "PWD2", dbPwd2);
				break;
			}
			dbPwd2 = IniRead("DB", "PWD2");
			if (!(dbPwd != dbPwd2))
			{
				break;
			}
			dbPwdType = "";
		}
		dbPwd_0 = dbPwd;
		dbPwd2_0 = dbPwd2;
		driverType = (CLDBCommon.EnumDriverType)IniRead_int("DB", "DriverType");
		if (driverType != 0)
		{
			driverName = IniRead("DB", "Driver");
			connStrTemplate = IniRead("DB", "ConnStrTemplate");
			encoding = IniRead("DB", "Encoding");
			mainDatabase = IniRead("DB", "MainDatabase");
			entryDb = IniRead("DB", "EntryDb");
			if (entryDb == "")
			{
				// When EntryDb is missing, the default depends on the DBMS type: "postgres" for
				// OpenGauss and "security" for any other type.
				entryDb = ((dbmsType != CLDBCommon.DBMSTypes.OpenGauss) ? "security" : "postgres");
			}
		}
	}

	public void Write(string iniFile)
	{
		string text = _GetIniFile(iniFile);
		// If no existing file is found, the given path is used as it stands.
		Init((text == "") ? iniFile : text);
		IniWrite("SERVER", "SERVER", server);
		// A zero port or MAX_FD_SIZE is saved as the same default Read uses, so 0 becomes 7777 or
		// 400.
		IniWrite("SERVER", "PORT", (port == 0) ? "7777" : port.ToString());
		IniWrite("SERVER", "MAX_FD_SIZE", (max_fd_size == 0) ? "400" : max_fd_size.ToString());
		IniWrite("DB", "DTCHOST", dtcHost);
		IniWrite("DB", "DBType", ((int)dbmsType).ToString());
		IniWrite("DB", "DBServer", dbServer);
		IniWrite("DB", "DBPort", dbPort.ToString());
		IniWrite("DB", "UID", dbUid);
		IniWrite("DB", "PWD", dbPwd);
		IniWrite("DB", "PWD2", dbPwd2);
		IniWrite("DB", "PWDType", dbPwdType);
		// An empty or null database name is saved as "ESSystem".
		IniWrite("DB", "DB", string.IsNullOrEmpty(db) ? "ESSystem" : db);
		dbPwd_0 = dbPwd;
		dbPwd2_0 = dbPwd2;
		IniWrite("DB", "DriverType", ((int)driverType).ToString());
		if (driverType != 0)
		{
			IniWrite("DB", "Driver", driverName);
			IniWrite("DB", "ConnStrTemplate", connStrTemplate);
			// This writes key Encoding, the key Read takes.
			IniWrite("DB", "Encoding", encoding);
			IniWrite("DB", "MainDatabase", mainDatabase);
			IniWrite("DB", "EntryDb", entryDb);
		}
	}

	public static string _GetIniFile(string iniFile)
	{
		try
		{
			if (File.Exists(iniFile))
			{
				return iniFile;
			}
			string text = iniFile;
			// Only the file name is kept for the fallback locations, so "conf/x.ini" is searched
			// as "x.ini".
			int num = iniFile.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
			if (num >= 0)
			{
				text = iniFile.Substring(num + 1);
			}
			// The search order is the base directory, then its parent, then its grandparent, then
			// the PATH entries.
			string text2 = AppDomain.CurrentDomain.BaseDirectory + text;
			if (File.Exists(text2))
			{
				return text2;
			}
			DirectoryInfo parent = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent;
			if (parent != null)
			{
				text2 = parent.FullName + System.IO.Path.DirectorySeparatorChar + text;
				if (File.Exists(text2))
				{
					return text2;
				}
				if (parent.Parent != null)
				{
					text2 = parent.Parent.FullName + System.IO.Path.DirectorySeparatorChar + text;
					if (File.Exists(text2))
					{
						return text2;
					}
				}
			}
			string environmentVariable = Environment.GetEnvironmentVariable("path");
			if (string.IsNullOrEmpty(environmentVariable))
			{
				return "";
			}
			string[] array = environmentVariable.Split(';');
			// PATH entries are split on ';' and tried from last to first, so a later entry wins
			// over an earlier one.
			for (int num2 = array.Length - 1; num2 >= 0; num2--)
			{
				text2 = array[num2] + System.IO.Path.DirectorySeparatorChar + text;
				if (File.Exists(text2))
				{
					return text2;
				}
			}
			return "";
		}
		catch (Exception)
		{
			return "";
		}
	}
}
