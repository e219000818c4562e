using System;

/// <summary>
/// 统一使用的人员信息。
/// </summary>
public class UserInfo
{
    /// <summary>
    /// 会话ID
    /// </summary>
    public string SessionId;
    /// <summary>
    /// 人员标识
    /// </summary>
    public string Uid;
    /// <summary>
    /// 服务器名
    /// </summary>
    public string Server;
    /// <summary>
    /// 数据库名
    /// </summary>
    public string Db;
    /// <summary>
    /// 客户端IP地址
    /// </summary>
    public string ClientIp;
    /// <summary>
    /// 客户端通信端口
    /// </summary>
    public int ClientPort;
    /// <summary>
    /// 用户登录账号
    /// </summary>
    public string UserLogin;
    /// <summary>
    /// 用户姓名
    /// </summary>
    public string UserName;
    public bool IsIm;
    /// <summary>
    /// 目标Jid
    /// </summary>
    public string ToJid;
    public UserInfo() { }

    public string Addr()
    {
        return ClientIp + ":" + ClientPort.ToString();
    }

    /// <summary>
    /// The pipe-joined key for one connection. Any field that itself contains "|" would shift every
    /// later field.
    /// </summary>
    public string Jid()
    {
        return Uid + "|" + Server + "|" + Db + "|" + SessionId + "|" + ClientIp + "|" + ClientPort.ToString();
    }


    /// <summary>
    /// Lower-cased so that the same user and database match whatever the case.
    /// </summary>
    public string UserKey()
    {
        return (Uid + ":" + Db).ToLower();
    }
    public UserInfo(string sessionId, string uid, string server, string db, string clientIp, int clientPort, string userLogin, string userName, bool isIm)
    {
        SessionId = sessionId;
        Uid = uid;
        Server = server;
        Db = db;
        ClientIp = clientIp;
        ClientPort = clientPort;
        UserLogin = userLogin;
        UserName = userName;
        IsIm = isIm;
    }

}
