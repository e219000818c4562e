/// <summary>
/// Holds string constants: four internal key values and a public list of executable file names
/// separated by commas.
/// </summary>
internal class modComst
{
    internal const string cstKey_tmpPwd = "<TMP_PWD_KEY>";
    internal const string esEncryptKey = "<ENCRYPT_KEY>";
    internal const string cstKey_esUserPwd = "<USER_PWD_KEY>";
    internal const string cstWinUserPwdKey = "<WIN_USER_PWD_KEY>";

    /// <summary>
    /// The names are separated by commas with no spaces between them.
    /// </summary>
    public const string cstKillApps = "ESAutoUpg_1.exe,ESClientAuto.exe,ESAdmin.exe,ESIMC.exe,ESSvcMgr.exe,DorreRen.exe,IMSys.exe,ES2012.exe,ES_Server.exe,ES_Server_Sec.exe,ES_SMCServer.exe,NFS_Server.exe,IM_Server.exe,EXCEL.exe,et.exe,aspnet_wp.exe,w3wp.exe,ESEnvironMonitorTool.exe,ESWindowsSecurity.exe";
    
}
