/*
 * Reads one flag from an INI file; it is true only when DONT_USE_GSM_MODEM is exactly 1, and false
 * when the file is missing.
 */
using System.ComponentModel.Design;
using System.IO;
using IniParser;
using IniParser.Model;

public class SMCIni : IniHelper
{
	public bool dontUseGsmModem;

	public void Read(string iniFile)
	{
		if (!File.Exists(iniFile))
		{
			dontUseGsmModem = false;
			return;
		}
		Init(iniFile);
		dontUseGsmModem = IniRead_int("GENERAL", "DONT_USE_GSM_MODEM") == 1;
	}
}
