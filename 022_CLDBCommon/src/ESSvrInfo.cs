/*
 * Wraps a native server-info record holding an IP, a port, a default database and a server name.
 * It uses the same ownership scheme as ESDataSource: a HandleRef to the native object, a
 * swigCMemOwn flag, and Dispose, the finalizer or swigRelease to end ownership. Properties and
 * init overloads forward the handle to CDBCommonPINVOKE, and string getters copy the native
 * wide-character buffer before freeing it.
 */
namespace CLDBCommon {
using System;
using System.Runtime.InteropServices;

public partial class ESSvrInfo : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ESSvrInfo(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ESSvrInfo obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Transfers ownership out. It requires that this wrapper owns the object, clears ownership
  /// before Dispose so the native object survives, and returns the old handle.
  /// </summary>
  internal static HandleRef swigRelease(ESSvrInfo obj) {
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

  ~ESSvrInfo() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The lock and the zero-handle check make a repeated call do nothing. The native object is
  /// deleted only while this wrapper still owns it.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_ESSvrInfo(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ESSvrInfo() : this(CDBCommonPINVOKE.new_ESSvrInfo__SWIG_0(), true) {
  }

  /// <summary>
  /// Each constructor passes only its own arguments to a matching native factory and owns the
  /// result. None of them checks for a pending native exception.
  /// </summary>
  public ESSvrInfo(string ip, int port, string db, string name) : this(CDBCommonPINVOKE.new_ESSvrInfo__SWIG_1(ip, port, db, name), true) {
  }

  public ESSvrInfo(string ip, int port, string db) : this(CDBCommonPINVOKE.new_ESSvrInfo__SWIG_2(ip, port, db), true) {
  }

  public ESSvrInfo(string ip, int port) : this(CDBCommonPINVOKE.new_ESSvrInfo__SWIG_3(ip, port), true) {
  }

  /// <summary>
  /// Copies the native buffer before FreeWCharBuffer releases it, and a zero pointer yields null.
  /// </summary>
  public string ServerIp {
    set {
      CDBCommonPINVOKE.ESSvrInfo_ServerIp_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESSvrInfo_ServerIp_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public int ServerPort {
    set {
      CDBCommonPINVOKE.ESSvrInfo_ServerPort_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.ESSvrInfo_ServerPort_get(swigCPtr);
    } 
  }

  public string DefaultDB {
    set {
      CDBCommonPINVOKE.ESSvrInfo_DefaultDB_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESSvrInfo_DefaultDB_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string ServerName {
    set {
      CDBCommonPINVOKE.ESSvrInfo_ServerName_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESSvrInfo_ServerName_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Re-initializes the existing native object in place, without changing the handle or ownership.
  /// </summary>
  public void init(string ip, int port, string db, string name) {
    CDBCommonPINVOKE.ESSvrInfo_init__SWIG_0(swigCPtr, ip, port, db, name);
  }

  public void init(string ip, int port, string db) {
    CDBCommonPINVOKE.ESSvrInfo_init__SWIG_1(swigCPtr, ip, port, db);
  }

  public void init(string ip, int port) {
    CDBCommonPINVOKE.ESSvrInfo_init__SWIG_2(swigCPtr, ip, port);
  }

}

}
