/*
 * Exposes a native database agent to managed code. Each instance method forwards to a
 * CDBCommonPINVOKE entry point using the handle in swigCPtr, and native strings come back as
 * wide-character buffers that are copied and then freed. Overloads of init and initDB with fewer
 * arguments call separate native entry points rather than filling in defaults in managed code.
 * ErrNum and ErrDesc read native error fields through the m_errNumber and m_errDesc properties.
 * Two helpers list installed ODBC drivers without touching the native object: one uses the Windows
 * ODBC installer API and one reads odbcinst.ini files.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace CLDBCommon {

public partial class DBAgent : IDisposable {
  /// <summary>
  /// Handle to the native object. HandleRef keeps this wrapper reachable for the length of each
  /// native call, so the finalizer cannot run in the middle of one. It becomes a zero handle once
  /// disposed.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when disposal must delete the native object. Cleared by swigRelease or by the first
  /// deletion.
  /// </summary>
  protected bool swigCMemOwn;

  internal DBAgent(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper maps to a zero handle, so null can be passed through to native calls.
  /// </summary>
  internal static HandleRef getCPtr(DBAgent obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Same ownership transfer as elsewhere: the flag is cleared before Dispose so the native object
  /// is not deleted. The original handle is returned, and this wrapper is left holding a zero
  /// handle.
  /// </summary>
  internal static HandleRef swigRelease(DBAgent obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  /// <summary>
  /// Finalizer path: passes false to Dispose(bool), which still deletes the native object if this
  /// wrapper owns it.
  /// </summary>
  ~DBAgent() {
    Dispose(false);
  }

  /// <summary>
  /// Each read calls into native code through m_errDesc or m_errNumber; no value is cached here.
  /// </summary>
  public string ErrDesc { get => m_errDesc; }
  public int ErrNum { get => m_errNumber; }
  /// <summary>
  /// Because svr is a string, this call resolves to init(string, ProxyInfo, string, bool), which
  /// uses DBAgent_init__SWIG_4, not the ESSvrInfo overload. The defaults give an empty token and
  /// isLocal false.
  /// </summary>
  public void Init(string svr,ProxyInfo esProxyInfo, string tokenId = "", bool isLocal = false)
    {
        init(svr, esProxyInfo, tokenId, isLocal);
    }
  [DllImport("ODBCCP32.dll", CharSet = CharSet.Unicode)]
  extern static bool SQLGetInstalledDriversW(string lpszBuf, int cbBufMax, out int pcbBufOut);

  /// <summary>
  /// 在Window平台下查询系统安装的SQL驱动
  /// </summary>
  public List<string> GetSQLDriverList()
  {
    List<string> retList = new List<string>();
    int iRetVal;
    // A buffer of 4096 NUL characters that the installer API fills with NUL-separated driver
    // names.
    string retStr = new string('\0', 4096);

    if (SQLGetInstalledDriversW(retStr, 4096, out iRetVal))
    {
      // Splitting on NUL and dropping empty entries discards the unused padding. For example,
      // "A\0B\0\0\0..." becomes ["A", "B"].
      String[] para = retStr.ToString().Split(new Char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
      retList.AddRange(para);
    }
    else
    {
      int iErrCode = Marshal.GetLastWin32Error();
    }
    // On failure the list comes back empty.
    return retList;

  }
  /// <summary>
  /// 在Linux平台下查询系统安装的SQL驱动
  /// </summary>
  public List<string> GetOdbcDriversLinux()
  {
    List<string> retList = new List<string>();
    // The system-wide file is read first, then the per-user file; a name found in both appears
    // twice.
    string[] fileList = {
      "/etc/odbcinst.ini",
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".odbcinst.ini")
      };
    foreach (string ini in fileList)
    {
      if (File.Exists(ini))
      {
        foreach (var line in File.ReadAllLines(ini))
        {
          // Every section header counts. A trimmed line "  [MyDriver]  " yields "MyDriver", while
          // "key=value" lines and "[]" do not match.
          Match m = Regex.Match(line.Trim(), @"^\[(.+)\]$");
          if (m.Success)
          {
            retList.Add(m.Groups[1].Value);
          }
        }
      }
    }
    return retList;
  }
  public DBAgent() : this(CDBCommonPINVOKE.new_DBAgent(), true) {
  }

  public void init(ESSvrInfo svr, ProxyInfo esProxyInfo, string tokenId, bool isLocal) {
    CDBCommonPINVOKE.DBAgent_init__SWIG_0(swigCPtr, ESSvrInfo.getCPtr(svr), ProxyInfo.getCPtr(esProxyInfo),tokenId, isLocal);
    // Errors raised on the native side are queued as a pending exception and rethrown here once
    // the call returns.
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  public void init(ESSvrInfo svr,ProxyInfo esProxyInfo, string tokenId) {
    CDBCommonPINVOKE.DBAgent_init__SWIG_1(swigCPtr, ESSvrInfo.getCPtr(svr), ProxyInfo.getCPtr(esProxyInfo),tokenId);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  public void init(ESSvrInfo svr,ProxyInfo esProxyInfo) {
    CDBCommonPINVOKE.DBAgent_init__SWIG_2(swigCPtr, ESSvrInfo.getCPtr(svr), ProxyInfo.getCPtr(esProxyInfo));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Overloads that take a server name string pass it straight to native code instead of an
  /// ESSvrInfo handle.
  /// </summary>
  public void init(string server,ProxyInfo esProxyInfo, string tokenId, bool isLocal, string defaultDB) {
    CDBCommonPINVOKE.DBAgent_init__SWIG_3(swigCPtr, server, ProxyInfo.getCPtr(esProxyInfo),tokenId, isLocal, defaultDB);
  }

  public void init(string server,ProxyInfo esProxyInfo, string tokenId, bool isLocal) {
    CDBCommonPINVOKE.DBAgent_init__SWIG_4(swigCPtr, server, ProxyInfo.getCPtr(esProxyInfo),tokenId, isLocal);
  }

  public void init(string server,ProxyInfo esProxyInfo, string tokenId) {
    CDBCommonPINVOKE.DBAgent_init__SWIG_5(swigCPtr, server, ProxyInfo.getCPtr(esProxyInfo),tokenId);
  }

  public void init(string server,ProxyInfo esProxyInfo) {
    CDBCommonPINVOKE.DBAgent_init__SWIG_6(swigCPtr, server, ProxyInfo.getCPtr(esProxyInfo));
  }

  public void initDB(DBMSTypes DBMSType, string DBServer, int port, string DB, string Uid, string Pwd, string DTCHostName, bool PwdIsEncrypted) {
    // The enum is passed as its int value.
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_0(swigCPtr, (int)DBMSType, DBServer, port, DB, Uid, Pwd, DTCHostName, PwdIsEncrypted);
  }

  public void initDB(DBMSTypes DBMSType, string DBServer, int port, string DB, string Uid, string Pwd, string DTCHostName) {
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_1(swigCPtr, (int)DBMSType, DBServer, port, DB, Uid, Pwd, DTCHostName);
  }

  public void initDB(DBMSTypes DBMSType, string DBServer, int port, string DB, string Uid, string Pwd) {
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_2(swigCPtr, (int)DBMSType, DBServer, port, DB, Uid, Pwd);
  }

  public void initDB(DBMSTypes DBMSType, string DBServer, int port, string DB, string Uid) {
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_3(swigCPtr, (int)DBMSType, DBServer, port, DB, Uid);
  }

  public void initDB(DBMSTypes DBMSType, string DBServer, int port, string DB) {
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_4(swigCPtr, (int)DBMSType, DBServer, port, DB);
  }

  public void initDB(DBMSTypes DBMSType, string DBServer, int port) {
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_5(swigCPtr, (int)DBMSType, DBServer, port);
  }

  public void initDB(DBMSTypes DBMSType, string DBServer) {
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_6(swigCPtr, (int)DBMSType, DBServer);
  }

  public void initDB(DBMSTypes DBMSType) {
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_7(swigCPtr, (int)DBMSType);
  }

  public void initDB() {
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_8(swigCPtr);
  }

  public void initDB(ESDataSource ds) {
    // A null ds reaches native code as a zero handle through getCPtr. Native errors are rethrown
    // after the call.
    CDBCommonPINVOKE.DBAgent_initDB__SWIG_9(swigCPtr, ESDataSource.getCPtr(ds));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  public void SetDB(string db) {
    CDBCommonPINVOKE.DBAgent_SetDB(swigCPtr, db);
  }

  public bool CanConnect(DBMSTypes DBMSType, string DBServer, int port, string DB, string uid, string pwd, bool PwdIsEncrypted, EnumDriverType driverType, string driverName, string connStrTemplate, string dbEncoding, string mainDataBase) {
    // Both enums are cast to int, and every connection setting is passed in, so the agent's own
    // initDB settings are not used for this call.
    bool ret = CDBCommonPINVOKE.DBAgent_CanConnect(swigCPtr, (int)DBMSType, DBServer, port, DB, uid, pwd, PwdIsEncrypted, (int)driverType, driverName, connStrTemplate, dbEncoding, mainDataBase);
    return ret;
  }

  public bool SendMsg(string s) {
    bool ret = CDBCommonPINVOKE.DBAgent_SendMsg(swigCPtr, s);
    return ret;
  }

  public bool Shakehand() {
    bool ret = CDBCommonPINVOKE.DBAgent_Shakehand(swigCPtr);
    return ret;
  }

  public void CloseConn() {
    CDBCommonPINVOKE.DBAgent_CloseConn(swigCPtr);
  }

  public bool Login(string server, int port, ProxyInfo esProxyInfo, string loginInfo, ref string sesInfo, ref string token) {
    // Each ref string is copied into an unmanaged wide buffer, and the native call may replace
    // these pointers.
    IntPtr sesInfo_p = Marshal.StringToHGlobalUni(sesInfo);
    IntPtr token_p = Marshal.StringToHGlobalUni(token);

    try {
      // The finally block runs whether the call returns or throws. It copies each buffer back into
      // its ref string before freeing it, so the caller sees the updated values.
      bool ret = CDBCommonPINVOKE.DBAgent_Login(swigCPtr, server, port, ProxyInfo.getCPtr(esProxyInfo), loginInfo, ref sesInfo_p, ref token_p);
      return ret;
    } finally { sesInfo = Marshal.PtrToStringUni(sesInfo_p); CDBCommonPINVOKE1.FreeWCharBuffer(sesInfo_p); token = Marshal.PtrToStringUni(token_p); CDBCommonPINVOKE1.FreeWCharBuffer(token_p);}
  }

  public bool VirLogin(string server, int port, ProxyInfo esProxyInfo, string loginInfo, ref string token, ref DBMSTypes DBMSType, ref EnumDriverType dbDriverType) {
    IntPtr token_p = Marshal.StringToHGlobalUni(token);

    try {
      // DBMSType and dbDriverType are passed by reference, so native code can overwrite them along
      // with the token.
      bool ret = CDBCommonPINVOKE.DBAgent_VirLogin(swigCPtr, server, port, ProxyInfo.getCPtr(esProxyInfo), loginInfo, ref token_p, ref DBMSType, ref dbDriverType);
      // Rethrowing here still runs the finally block, so token is updated and its buffer freed
      // even when native code reported an error.
      if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    } finally { token = Marshal.PtrToStringUni(token_p); CDBCommonPINVOKE1.FreeWCharBuffer(token_p);}
  }

  public void VirLogout(string server, int port, ProxyInfo esProxyInfo, string token) {
    CDBCommonPINVOKE.DBAgent_VirLogout(swigCPtr, server, port, ProxyInfo.getCPtr(esProxyInfo), token);
  }

  public void SetIsLocal(bool v) {
    CDBCommonPINVOKE.DBAgent_SetIsLocal(swigCPtr, v);
  }

  public bool isLocal() {
    bool ret = CDBCommonPINVOKE.DBAgent_isLocal(swigCPtr);
    return ret;
  }

  public string token() {
    // Copy first, free second: the buffer is no longer valid after FreeWCharBuffer.
    IntPtr p = CDBCommonPINVOKE.DBAgent_token(swigCPtr);
    string ret = Marshal.PtrToStringUni(p);
    CDBCommonPINVOKE1.FreeWCharBuffer(p);
    return ret;
  }

  public string ServerName() {
    IntPtr p = CDBCommonPINVOKE.DBAgent_ServerName(swigCPtr);
    string ret = Marshal.PtrToStringUni(p);
    CDBCommonPINVOKE1.FreeWCharBuffer(p);
    return ret;
  }

  public string DefaultDB() {
    IntPtr p = CDBCommonPINVOKE.DBAgent_DefaultDB(swigCPtr);
    string ret = Marshal.PtrToStringUni(p);
    CDBCommonPINVOKE1.FreeWCharBuffer(p);
    return ret;
  }

  /// <summary>
  /// No managed copy is kept, so each get or set calls into native code.
  /// </summary>
  public int m_errNumber {
    set {
      CDBCommonPINVOKE.DBAgent_m_errNumber_set(swigCPtr, value);
    } 
    get {
      int ret = CDBCommonPINVOKE.DBAgent_m_errNumber_get(swigCPtr);
      return ret;
    } 
  }

  public string m_errDesc {
    set {
      CDBCommonPINVOKE.DBAgent_m_errDesc_set(swigCPtr, value);
    } 
    get {
      // Same copy-then-free order as the other string getters.
      IntPtr p = CDBCommonPINVOKE.DBAgent_m_errDesc_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(p);
      CDBCommonPINVOKE1.FreeWCharBuffer(p);
      return ret;
    } 
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The lock serialises concurrent Dispose calls. Clearing swigCMemOwn before delete_DBAgent and
  /// zeroing the handle afterwards make any later call do nothing.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_DBAgent(swigCPtr);
        }
        // A wrapper that does not own the object only drops its handle and leaves the native
        // object alone.
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

}

}
