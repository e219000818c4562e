/*
 * Holds one platform's online document service settings, including its access token and expiry,
 * with a check for whether that token has expired.
 */
using System;

// 在线文档服务配置
public class ESDmOnline : ESDmBase
{
    public int PlatformId;
    public string Url;
    public string AppKey;
    public string AppSecret;
    public string Account;
    public string AccessToken;
    public DateTime TokenExpDate;
    public bool Enable;

    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
    }

    public ESDmOnline()
    {
    }



    public bool TokenIsExpired()
    {
        // Compares against local time, so an unset TokenExpDate, which defaults to
        // DateTime.MinValue, counts as expired.
        return TokenExpDate < DateTime.Now;
    }

}

// 在线文档服务配置集合类
public class ESDmOnlines : BOList<ESDmOnline>
{
    public ESDmOnlines() : base() { }
}
