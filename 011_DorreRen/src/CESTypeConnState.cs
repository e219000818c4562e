/*
 * Holds a serializable record of database connection settings, credentials and proxy details, plus
 * a plain class describing the signed-in operator with empty-string and zero defaults.
 */
using System;
using CLDBCommon;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Avalonia.Media;
using Avalonia.Threading;

[Serializable]
public struct CESTypeConnState
{
    public string db, server, dtcHost, dbServer, uid, pwd, token, webLocalDBKey;
    public int isLocal, port, dbPort, dbMajorVersion;
    public short pwdPlain, assigned;
    public bool isWeb;
    public DBMSTypes dbmsType;
    public EnumDriverType dbDriverType;
    public CESTypeConnState_LoginInfo loginInfo;
    public CESTypeConnState_ClientInfo clientInfo;
    public ProxyInfo proxy;
    /// <summary>
    /// Joins the proxy's type cast to int, server, port, user name and password with the "||~~||"
    /// separator, always in that order.
    /// </summary>
    public string getProxyInfo()
    {
        // A null proxy is replaced with a new default instance before its fields are read, so the
        // join never dereferences null.
        if (proxy is null)
            proxy = new();

        return (int)proxy.type + "||~~||" + proxy.server + "||~~||" + proxy.port + "||~~||" + proxy.userName + "||~~||" + proxy.userPwd;
    }
}
public class CESType_Operator
{
    public int UserId = 0;
    public string UserLogin = "", UserName = "";
    public int DeptId = 0;
    public string DeptName = "";
    public int AgentId = 0;
    public string AgentName = "";
    public string OpenId = "";
    public CESType_Operator() { }
}
