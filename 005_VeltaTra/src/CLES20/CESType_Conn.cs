using System;

namespace CLDBCommon {
  /// <summary>
  /// What a client sends to log in.
  /// </summary>
  [Serializable]
  public struct CESTypeConnApplyInfo {
    public string db, loginName, pwd, clnVersion, ipAddr, hostname, newPwd, verCode, loginAddtional, openId, macAddr, server;
    public CESEnum_AppNo AppNo;
    public int userVerifyLevel, errTimes, uidMatchedByFp, port;
    public bool changePwd, noAuthFromCmd, mustUpgrade;
    public CESEnum_LoginType loginType;
    public ProxyInfo proxy;
  }

  /// <summary>
  /// The login result a client keeps besides the connection state.
  /// </summary>
  [Serializable]
  public struct CESTypeConnRet {
    public int pwdErrTimes, bit;
    public CESEnum_LoginErrResult loginErrResult;
    public string fpTemplates, fpUserIds;
    public bool pwdExpired;
  }

  /// <summary>
  /// The session the application server hands back on login.
  /// </summary>
  [Serializable]
  public struct CESTypeSessionInfo {
    public int e, rd, regState, pwdErrTimes, userId, un, appId, bit;
    public bool pwdExpired, useOTPAuth, htdp, hcw;
    public string otpTokenId, sesId, userLogin, userName, version, db, licUserName, cax, fpTemplates, fpUserIds, dbServer, authToken;
    public CESEnum_UserType uType;
    public CESEnum_LoginErrResult loginErrResult;
    public CESEnum_LoginType loginType;
    public DBMSTypes dbmsType;
    public EnumDriverType dbDriverType;
    public DateTime authTokenExpire;
  }

  /// <summary>Values of CESTypeConnState.assigned (0: not initialised).</summary>
  public static class CESTypeAssigned {
    public const short enNo = 0;
  }
}
