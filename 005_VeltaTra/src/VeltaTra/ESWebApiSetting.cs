/*
 * Describes one web-API client entry: an enable flag, an app key and secret, the allowed object
 * ids, and the current token with its expiry. AfterSave_ marks the entry as stored and copies Id
 * into Id_0. The two Create methods produce new credential strings from random input.
 */
using CLDBCommon;
using SpireHelper;

namespace VeltaTra;

public class ESWebApiSetting : BOItem
{
    public int Id { get; internal set; }
    public string KeyName = "";
    public bool Enable = true;
    public string AppKey = "";
    public string AppSecret = "";
    public string AllowObjIds = "";
    public string Token = "";
    public DateTime TokenExpDate;
    public string Names = "";
    public int Id_0 { get; internal set; }

    internal override void AfterSave_()
    {
        ExistsInDB = true;
        Id_0 = Id;
    }

    public string CreateAppKey()
    {
        // Passes a fixed prefix and 16 random characters to MD5_Str1, so each call returns a new
        // value.
        return Pubfunc.MD5_Str1($"ESServer_WebApi_AppKey_{Pubfunc.RandomString(16)}");
    }

    public string CreateAppSecret()
    {
        return Pubfunc.MD5_Str1($"ESServer_WebApi_AppSecret_{Pubfunc.RandomString(16)}");
    }
}
