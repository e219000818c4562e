/*
 * Loads and saves the file server settings, all kept as keys of the SERVER section, through
 * IniHelper. Read requires the file to exist and gives each property a default when its key is
 * missing. Write reloads the file and sets every key; because Init leaves auto-save on, each
 * IniWrite saves the whole file again. Flags are stored as "1" or "0".
 */
using System;
using System.IO;

/// <summary>
/// 文件服务器的Ini文件
/// </summary>
public class NFSServerIni : IniHelper
{
    public int CmdPort { get; set; }
    public int DataPort { get; set; }

    /// <summary>
    /// 数据库服务器IP是否被固定
    /// </summary>
    public bool EsServerFixed { get; set; }

    /// <summary>
    /// 固定的数据库服务器IP
    /// </summary>
    public string FixedEsServerIP { get; set; }

    /// <summary>
    /// 固定的数据库服务器Port
    /// </summary>
    public int FixedEsServerPort { get; set; }

    /// <summary>
    /// 安全的数据库服务器IP和端口列表定义
    /// </summary>
    public string SafeEsServerList { get; set; }

    /// <summary>
    /// 是否使用Windows身份验证
    /// </summary>
    public bool UseWindowsAuthentication { get; set; }

    public string IpTransList { get; set; }

    public void Read(string iniFile)
    {

        if (!File.Exists(iniFile))
        {
            // A missing file is an error here, whereas IniHelper on its own would start from empty
            // data.
            throw new Exception(String.Format("The file [{0}] does not exist.", iniFile));
        }

        this.Init(iniFile);

        CmdPort = IniRead_int("SERVER", "CMDPORT", 0);
        DataPort = IniRead_int("SERVER", "DATAPORT", 0);
        // Any nonzero integer counts as true, and non-numeric text reads as false through the
        // default 0.
        EsServerFixed = IniRead_int("SERVER", "ESSERVER_CFN_FIXED", 0) != 0;
        FixedEsServerIP = IniRead("SERVER", "ESSERVER_IP", "127.0.0.1");
        FixedEsServerPort = IniRead_int("SERVER", "ESSERVER_PORT", 7777);
        SafeEsServerList = IniRead("SERVER", "SAFE_ESSERVER_LIST", "");
        UseWindowsAuthentication = IniRead_int("SERVER", "USE_WINDOWS_AUTHENTICATION", 0) != 0;
        IpTransList = IniRead("SERVER", "IPTRANS_LIST", "");
    }

    public void Write(string iniFile)
    {
        // Init re-reads the existing file, so keys not written here are preserved; a missing file
        // starts from empty data.
        this.Init(iniFile);

        IniWrite("SERVER", "CMDPORT", CmdPort.ToString());
        IniWrite("SERVER", "DATAPORT", DataPort.ToString());
        IniWrite("SERVER", "ESSERVER_CFN_FIXED", EsServerFixed ? "1" : "0");
        IniWrite("SERVER", "ESSERVER_IP", FixedEsServerIP);
        IniWrite("SERVER", "ESSERVER_PORT", FixedEsServerPort.ToString());
        IniWrite("SERVER", "SAFE_ESSERVER_LIST", SafeEsServerList);
        IniWrite("SERVER", "USE_WINDOWS_AUTHENTICATION", UseWindowsAuthentication ? "1" : "0");
        IniWrite("SERVER", "IPTRANS_LIST", IpTransList);
    }

}
