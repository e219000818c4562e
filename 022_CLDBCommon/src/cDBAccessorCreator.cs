/*
 * Wraps a native creator object that hands out database accessors and removes them by server
 * details, session or key. The friendlier overloads build ESSvrInfo and ProxyInfo values from
 * plain arguments and then go through instance(), so they use the native object that instance()
 * returns and not this wrapper's handle. Accessors come back as wrappers that do not own their
 * native objects, and a zero pointer becomes null. A wrapper deletes its native creator only when
 * it owns it, either through Dispose or through the finalizer as a fallback.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon {
public partial class cDBAccessorCreator : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  /// <summary>
  /// The ownership flag decides whether Dispose deletes the native object; wrappers from instance()
  /// pass false.
  /// </summary>
  internal cDBAccessorCreator(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(cDBAccessorCreator obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(cDBAccessorCreator obj) {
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
  /// Frees an owned native object if Dispose was never called; Dispose suppresses this so the
  /// object is not released twice.
  /// </summary>
  ~cDBAccessorCreator() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // The lock and the handle reset make repeated or concurrent disposal delete the native object
    // at most once.
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_cDBAccessorCreator(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public IDBAccessor CreateAccessor(string server, int port, ProxyInfo proxyInfo, string db, string token, DBMSTypes dbmsType, EnumDriverType dbDriverType, bool isLocal, bool isWeb, string sesId, string serverIniInfo = "") {
    	// For example, server "db1", port 5432 and db "main" become a single ESSvrInfo that the
    	// native call uses to identify the target.
    	ESSvrInfo info = new ESSvrInfo(server, port, db);
    	// A ProxyInfo is always passed, default-constructed when the caller gives none, and
    	// otherwise filled with a copy of the caller's type, server, port, user name and password.
    	ProxyInfo proxy = new ProxyInfo();
    	if(proxyInfo != null) {
    	   	proxy.init(proxyInfo.type
       	            , proxyInfo.server
             		, proxyInfo.port
             		, proxyInfo.userName
             		, proxyInfo.userPwd);
    	}
    	// Routed through instance() so every wrapper uses that native creator; an empty
    	// serverIniInfo still selects the overload that takes it.
    	return instance().CreateAccessor(info, proxy, token, dbmsType, dbDriverType, isLocal, isWeb, sesId, serverIniInfo);
    }
  
	public void RemoveAccessor(string server, int port, string db, string sesId)
	{
		// RemoveAccessor rebuilds ESSvrInfo from the same server, port and db triple used when the
		// accessor was created.
		ESSvrInfo info = new ESSvrInfo(server, port, db);
		instance().RemoveAccessor(info,sesId);
	}

  	public IDBAccessor CreateAccessor_Local(string key, string SqliteFileName = "")
  	{
  		return instance().CreateAccessor(key, SqliteFileName);
  	}

  	public void ClearSqlServerConns() 
  	{
  		instance().clearSqlServerConns();
  	}
  
  public cDBAccessorCreator() : this(CDBCommonPINVOKE.new_cDBAccessorCreator(), true) {
  }

  /// <summary>
  /// Each call makes a new wrapper that does not own the native object, so disposing it leaves the
  /// native object in place.
  /// </summary>
  public static cDBAccessorCreator instance() {
    IntPtr cPtr = CDBCommonPINVOKE.cDBAccessorCreator_instance();
    return (cPtr == IntPtr.Zero) ? null : new cDBAccessorCreator(cPtr, false);
  }

  public IDBAccessor CreateAccessor(ESSvrInfo svr, ProxyInfo esProxyInfo, string sToken, DBMSTypes DBMSType, EnumDriverType dbDriverType, bool isLocal, bool isWeb, string sesId, string serverIniInfo) {
    // Enum values cross to native code as their integer values; the pending-exception check comes
    // after wrapping, so a native error throws and the accessor is never returned.
    IntPtr cPtr = CDBCommonPINVOKE.cDBAccessorCreator_CreateAccessor__SWIG_0(swigCPtr, ESSvrInfo.getCPtr(svr), ProxyInfo.getCPtr(esProxyInfo), sToken, (int)DBMSType, (int)dbDriverType, isLocal, isWeb, sesId, serverIniInfo);
    IDBAccessor ret = (cPtr == IntPtr.Zero) ? null : new IDBAccessor(cPtr, false);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public IDBAccessor CreateAccessor(ESSvrInfo svr, ProxyInfo esProxyInfo, string sToken, DBMSTypes DBMSType, EnumDriverType dbDriverType, bool isLocal, bool isWeb, string sesId) {
    IntPtr cPtr = CDBCommonPINVOKE.cDBAccessorCreator_CreateAccessor__SWIG_1(swigCPtr, ESSvrInfo.getCPtr(svr), ProxyInfo.getCPtr(esProxyInfo), sToken, (int)DBMSType, (int)dbDriverType, isLocal, isWeb, sesId);
    IDBAccessor ret = (cPtr == IntPtr.Zero) ? null : new IDBAccessor(cPtr, false);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public void RemoveAccessor(ESSvrInfo svr, string sesId) {
    CDBCommonPINVOKE.cDBAccessorCreator_RemoveAccessor__SWIG_0(swigCPtr, ESSvrInfo.getCPtr(svr), sesId);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  public IDBAccessor CreateAccessor(string key, string SqliteFileName) {
    // Unlike the other overloads, this one does not check for a pending native exception, so a
    // failure shows only as a null result.
    IntPtr cPtr = CDBCommonPINVOKE.cDBAccessorCreator_CreateAccessor__SWIG_2(swigCPtr, key, SqliteFileName);
    return (cPtr == IntPtr.Zero) ? null : new IDBAccessor(cPtr, false);
  }

  public void InitSqlite(IDBAccessor p) {
    CDBCommonPINVOKE.cDBAccessorCreator_InitSqlite(swigCPtr, IDBAccessor.getCPtr(p));
  }

  public int errNumber() {
    return CDBCommonPINVOKE.cDBAccessorCreator_errNumber(swigCPtr);
  }

  public string errDescription() {
    IntPtr ptr = CDBCommonPINVOKE.cDBAccessorCreator_errDescription(swigCPtr);
    // The error text is copied before its native buffer is freed, because the pointer is invalid
    // after the free.
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE.FreeWCharBuffer(ptr);
    return ret;
  }

  public void RemoveAccessor(string key) {
    CDBCommonPINVOKE.cDBAccessorCreator_RemoveAccessor__SWIG_1(swigCPtr, key);
  }

  public bool CheckIsLocal(string server) {
    return CDBCommonPINVOKE.cDBAccessorCreator_CheckIsLocal(swigCPtr, server);
  }

  public void clearSqlServerConns() {
    CDBCommonPINVOKE.cDBAccessorCreator_clearSqlServerConns(swigCPtr);
  }

}
}
