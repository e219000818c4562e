/*
 * Maps the SERVER section of an INI file to typed properties. Read loads the file and fills each
 * property, using defaults for absent keys, and Write loads the file again and stores every
 * property back. Flags are stored as 1 and 0, and Read treats any nonzero value as true.
 */
using System;
using System.IO;
using IniParser;
using IniParser.Model;

public class NFSServerIni : IniHelper
{
	public int CmdPort
	{
		get;
		set;
	}

	public int DataPort
	{
		get;
		set;
	}

	public bool EsServerFixed
	{
		get;
		set;
	}

	public string FixedEsServerIP
	{
		get;
		set;
	}

	public int FixedEsServerPort
	{
		get;
		set;
	}

	public string SafeEsServerList
	{
		get;
		set;
	}

	public bool UseWindowsAuthentication
	{
		get;
		set;
	}

	public string IpTransList
	{
		get;
		set;
	}

	public void Read(string iniFile)
	{
		if (!File.Exists(iniFile))
		{
			throw new Exception($"The file [{iniFile}] does not exist.");
		}
		Init(iniFile);
		// Missing integer keys read as 0, so CmdPort and DataPort become 0 when absent.
		CmdPort = IniRead_int("SERVER", "CMDPORT");
		DataPort = IniRead_int("SERVER", "DATAPORT");
		EsServerFixed = IniRead_int("SERVER", "ESSERVER_CFN_FIXED") != 0;
		FixedEsServerIP = IniRead("SERVER", "ESSERVER_IP", "127.0.0.1");
		FixedEsServerPort = IniRead_int("SERVER", "ESSERVER_PORT", 7777);
		SafeEsServerList = IniRead("SERVER", "SAFE_ESSERVER_LIST");
		UseWindowsAuthentication = IniRead_int("SERVER", "USE_WINDOWS_AUTHENTICATION") != 0;
		IpTransList = IniRead("SERVER", "IPTRANS_LIST");
	}

	public void Write(string iniFile)
	{
		// Loading first keeps any keys in the file that these properties do not cover; with Init's
		// default auto-save, each IniWrite saves the whole file.
		Init(iniFile);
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
