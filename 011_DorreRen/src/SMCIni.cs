using System.IO;

/// <summary>
/// SMC的Ini文件
/// </summary>
public class SMCIni : IniHelper
{
    /// <summary>
    /// 是否不使用GSM Modem
    /// </summary>
    public bool dontUseGsmModem;

    public void Read(string iniFile)
    {

        // A missing file is not an error here; the GSM modem then stays in use.
        if (!File.Exists(iniFile))
        {
            dontUseGsmModem = false;
            return;
        }

        this.Init(iniFile);

        // 若[General] 节中， 存在 DONT_USE_GSM_MODEM=1 则不使用GSM Modem
        dontUseGsmModem = (this.IniRead_int("GENERAL", "DONT_USE_GSM_MODEM", 0)) == 1;

    }

}
