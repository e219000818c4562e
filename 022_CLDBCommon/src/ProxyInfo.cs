/*
 * Wraps a native proxy description through CDBCommonPINVOKE, using the same ownership scheme as
 * Param: swigCMemOwn decides whether Dispose or the finalizer deletes the native object, and
 * swigRelease passes ownership out. The properties read and write the native type, server, port,
 * user name and password fields. String getters copy the returned wide-character buffer and then
 * free it with CDBCommonPINVOKE1.FreeWCharBuffer.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon;

public partial class ProxyInfo : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ProxyInfo(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ProxyInfo obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Throws when the wrapper does not own the native object; otherwise it clears ownership before
  /// Dispose, so nothing is deleted, and returns the live address.
  /// </summary>
  internal static HandleRef swigRelease(ProxyInfo obj) {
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

  ~ProxyInfo() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Repeat calls find a zero handle and do nothing, and deletion happens only while the object is
  /// owned.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_ProxyInfo(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Both public constructors create a native object that this wrapper owns.
  /// </summary>
  public ProxyInfo() : this(CDBCommonPINVOKE.new_ProxyInfo__SWIG_0(), true) {
  }

  /// <summary>
  /// user and pwd default to empty strings, so ProxyInfo(ProxyType.esProxyTypeHttp, host, 8080)
  /// sends two empty strings.
  /// </summary>
  public ProxyInfo(ProxyType type, string server, int port, string user = "", string pwd = "") : this(CDBCommonPINVOKE.new_ProxyInfo__SWIG_1((int)type, server, port, user, pwd), true) {
  }

  /// <summary>
  /// Sets all five fields on the existing native object in one call, with no defaults here.
  /// </summary>
  public void init(ProxyType type, string server, int port, string user, string pwd) {
    CDBCommonPINVOKE.ProxyInfo_init(swigCPtr, (int)type, server, port, user, pwd);
  }

  public ProxyType type {
    set {
      CDBCommonPINVOKE.ProxyInfo_type_set(swigCPtr, (int)value);
    } 
    get {
      return (ProxyType)CDBCommonPINVOKE.ProxyInfo_type_get(swigCPtr);
    } 
  }

  public string server {
    set {
      CDBCommonPINVOKE.ProxyInfo_server_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ProxyInfo_server_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public int port {
    set {
      CDBCommonPINVOKE.ProxyInfo_port_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.ProxyInfo_port_get(swigCPtr);
    } 
  }

  public string userName {
    set {
      CDBCommonPINVOKE.ProxyInfo_userName_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ProxyInfo_userName_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string userPwd {
    set {
      CDBCommonPINVOKE.ProxyInfo_userPwd_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ProxyInfo_userPwd_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

}
