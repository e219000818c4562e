/*
 * Wraps a native data-source record reached through CDBCommonPINVOKE: the wrapper keeps only a
 * handle to the native object, and each property and method passes that handle, with its arguments
 * converted, to a native entry point, so no field value is kept on the managed side. Constructors
 * and init overloads fill the connection settings, initDriver fills the driver settings, and
 * makeConnStr, enlist and delist act on that native state. swigCMemOwn records whether this
 * wrapper must delete the native object, and Dispose, the finalizer or swigRelease ends that,
 * leaving a zero handle.
 */
namespace CLDBCommon {
using System;
using System.Runtime.InteropServices;

public partial class ESDataSource : IDisposable {
  /// <summary>
  /// Handle to the native object. HandleRef is built with this wrapper as its owner, so the wrapper
  /// stays alive until each native call using it returns. Dispose sets it to a zero handle, and any
  /// member called afterwards passes that zero handle to native code.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper must delete the native object. Dispose and swigRelease clear it, so
  /// this wrapper deletes the object at most once.
  /// </summary>
  protected bool swigCMemOwn;

  /// <summary>
  /// Adopts an existing native pointer, and cMemoryOwn decides whether Dispose will delete it.
  /// Every public constructor below passes true.
  /// </summary>
  internal ESDataSource(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Gives native calls the handle of obj, or a zero handle when obj is null, so a null wrapper
  /// reaches native code as a null pointer.
  /// </summary>
  internal static HandleRef getCPtr(ESDataSource obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Hands the native object to the caller. Only a wrapper that owns its object may do this;
  /// otherwise ApplicationException is thrown. Ownership is cleared before Dispose, so Dispose only
  /// zeroes the handle without deleting, and the saved handle still points to the live object. A
  /// null argument yields a zero handle.
  /// </summary>
  internal static HandleRef swigRelease(ESDataSource obj) {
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
  /// Runs only when Dispose was not called, because Dispose suppresses finalization. It deletes the
  /// native object if this wrapper still owns it.
  /// </summary>
  ~ESDataSource() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Locks on this so that an explicit Dispose and the finalizer cannot both delete the object. A
  /// zero handle means it is already disposed, so a repeat call does nothing. The disposing flag is
  /// not read, so both paths free the object the same way.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_ESDataSource(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Creates a native object with no arguments and takes ownership of it.
  /// </summary>
  public ESDataSource() : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_0(), true) {
  }

  /// <summary>
  /// Each constructor from here on calls a native factory that takes exactly its arguments, with
  /// DBMSTypes converted to its int value, so trailing parameters are simply left out. In this
  /// overload and the next, a native error comes back as a pending exception, which is thrown after
  /// the handle has been stored.
  /// </summary>
  public ESDataSource(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid, string pwd, bool PwdIsEncrypted, string dtcHost, int SupportTrans) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_1(name, (int)DBMSType, dbServer, port, DB, uid, pwd, PwdIsEncrypted, dtcHost, SupportTrans), true) {
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  public ESDataSource(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid, string pwd, bool PwdIsEncrypted, string dtcHost) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_2(name, (int)DBMSType, dbServer, port, DB, uid, pwd, PwdIsEncrypted, dtcHost), true) {
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// From this overload on, no pending-exception check follows the factory call.
  /// </summary>
  public ESDataSource(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid, string pwd, bool PwdIsEncrypted) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_3(name, (int)DBMSType, dbServer, port, DB, uid, pwd, PwdIsEncrypted), true) {
  }

  public ESDataSource(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid, string pwd) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_4(name, (int)DBMSType, dbServer, port, DB, uid, pwd), true) {
  }

  public ESDataSource(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_5(name, (int)DBMSType, dbServer, port, DB, uid), true) {
  }

  public ESDataSource(string name, DBMSTypes DBMSType, string dbServer, int port, string DB) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_6(name, (int)DBMSType, dbServer, port, DB), true) {
  }

  public ESDataSource(string name, DBMSTypes DBMSType, string dbServer, int port) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_7(name, (int)DBMSType, dbServer, port), true) {
  }

  public ESDataSource(string name, DBMSTypes DBMSType, string dbServer) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_8(name, (int)DBMSType, dbServer), true) {
  }

  public ESDataSource(string name, DBMSTypes DBMSType) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_9(name, (int)DBMSType), true) {
  }

  public ESDataSource(string name) : this(CDBCommonPINVOKE.new_ESDataSource__SWIG_10(name), true) {
  }

  /// <summary>
  /// String properties copy the native wide-character buffer with PtrToStringUni before
  /// FreeWCharBuffer releases it. Doing these in the other order would read freed memory. A zero
  /// pointer gives null. Setters hand the managed string straight to native code.
  /// </summary>
  public string m_sName {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sName_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sName_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Stored natively as an int. The getter casts it back without checking that the value is a
  /// defined DBMSTypes member.
  /// </summary>
  public DBMSTypes m_DBMSType {
    set {
      CDBCommonPINVOKE.ESDataSource_m_DBMSType_set(swigCPtr, (int)value);
    } 
    get {
      return (DBMSTypes)CDBCommonPINVOKE.ESDataSource_m_DBMSType_get(swigCPtr);
    } 
  }

  public string m_sDBServer {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sDBServer_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sDBServer_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string m_sDB {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sDB_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sDB_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string m_sUid {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sUid_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sUid_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string m_sPwd {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sPwd_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sPwd_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Value properties like this one read and write the native field directly, with no conversion
  /// and no exception check.
  /// </summary>
  public int m_lDBPort {
    set {
      CDBCommonPINVOKE.ESDataSource_m_lDBPort_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.ESDataSource_m_lDBPort_get(swigCPtr);
    } 
  }

  public bool m_bPwdIsEncrypted {
    set {
      CDBCommonPINVOKE.ESDataSource_m_bPwdIsEncrypted_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.ESDataSource_m_bPwdIsEncrypted_get(swigCPtr);
    } 
  }

  public int m_iSupportTrans {
    set {
      CDBCommonPINVOKE.ESDataSource_m_iSupportTrans_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.ESDataSource_m_iSupportTrans_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Unlike the other string properties, this one receives a string already marshaled by the
  /// interop layer and checks for a pending native exception after both set and get.
  /// </summary>
  public string m_sDTCHostName {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sDTCHostName_set(swigCPtr, value);
      if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    } 
    get {
      string ret = CDBCommonPINVOKE.ESDataSource_m_sDTCHostName_get(swigCPtr);
      if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    } 
  }

  public string splitToken {
    set {
      CDBCommonPINVOKE.ESDataSource_splitToken_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_splitToken_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Converted to and from int like m_DBMSType, so whatever int the native side holds comes back as
  /// an EnumDriverType, defined member or not.
  /// </summary>
  public EnumDriverType m_iDBDriverType {
    set {
      CDBCommonPINVOKE.ESDataSource_m_iDBDriverType_set(swigCPtr, (int)value);
    } 
    get {
      return (EnumDriverType)CDBCommonPINVOKE.ESDataSource_m_iDBDriverType_get(swigCPtr);
    } 
  }

  public string m_sDBDriverName {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sDBDriverName_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sDBDriverName_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string m_sDBDriver {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sDBDriver_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sDBDriver_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string m_sDBConnStrTemplate {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sDBConnStrTemplate_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sDBConnStrTemplate_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string m_sDBConnStr {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sDBConnStr_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sDBConnStr_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string m_sDBEncoding {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sDBEncoding_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sDBEncoding_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public bool m_bIsGB {
    set {
      CDBCommonPINVOKE.ESDataSource_m_bIsGB_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.ESDataSource_m_bIsGB_get(swigCPtr);
    } 
  }

  public string m_sMainDataBase {
    set {
      CDBCommonPINVOKE.ESDataSource_m_sMainDataBase_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_m_sMainDataBase_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  /// <summary>
  /// The init overloads reset an existing native object with the same argument sets the
  /// constructors take, and keep the current handle and ownership. Only this overload and the next
  /// one check for a pending native exception.
  /// </summary>
  public void init(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid, string pwd, bool PwdIsEncrypted, string dtcHost, int SupportTrans) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_0(swigCPtr, name, (int)DBMSType, dbServer, port, DB, uid, pwd, PwdIsEncrypted, dtcHost, SupportTrans);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  public void init(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid, string pwd, bool PwdIsEncrypted, string dtcHost) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_1(swigCPtr, name, (int)DBMSType, dbServer, port, DB, uid, pwd, PwdIsEncrypted, dtcHost);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  public void init(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid, string pwd, bool PwdIsEncrypted) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_2(swigCPtr, name, (int)DBMSType, dbServer, port, DB, uid, pwd, PwdIsEncrypted);
  }

  public void init(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid, string pwd) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_3(swigCPtr, name, (int)DBMSType, dbServer, port, DB, uid, pwd);
  }

  public void init(string name, DBMSTypes DBMSType, string dbServer, int port, string DB, string uid) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_4(swigCPtr, name, (int)DBMSType, dbServer, port, DB, uid);
  }

  public void init(string name, DBMSTypes DBMSType, string dbServer, int port, string DB) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_5(swigCPtr, name, (int)DBMSType, dbServer, port, DB);
  }

  public void init(string name, DBMSTypes DBMSType, string dbServer, int port) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_6(swigCPtr, name, (int)DBMSType, dbServer, port);
  }

  public void init(string name, DBMSTypes DBMSType, string dbServer) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_7(swigCPtr, name, (int)DBMSType, dbServer);
  }

  public void init(string name, DBMSTypes DBMSType) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_8(swigCPtr, name, (int)DBMSType);
  }

  public void init(string name) {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_9(swigCPtr, name);
  }

  public void init() {
    CDBCommonPINVOKE.ESDataSource_init__SWIG_10(swigCPtr);
  }

  /// <summary>
  /// Sets all five driver fields in one native call, with driverType sent as its int value.
  /// </summary>
  public void initDriver(EnumDriverType driverType, string driverName, string connStrTemplate, string dbEncoding, string mainDataBase) {
    CDBCommonPINVOKE.ESDataSource_initDriver(swigCPtr, (int)driverType, driverName, connStrTemplate, dbEncoding, mainDataBase);
  }

  /// <summary>
  /// Copies the native wide-character result into a managed string and only then frees the native
  /// buffer. A zero pointer from the native side gives null.
  /// </summary>
  public string enlist() {
    IntPtr cPtr = CDBCommonPINVOKE.ESDataSource_enlist(swigCPtr);
    string ret = Marshal.PtrToStringUni(cPtr);
    CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
    return ret;
  }

  /// <summary>
  /// Passes serverIniInfo to native code unchanged, and no pending-exception check follows.
  /// </summary>
  public void delist(string serverIniInfo) {
    CDBCommonPINVOKE.ESDataSource_delist(swigCPtr, serverIniInfo);
  }

  /// <summary>
  /// Takes no arguments and returns nothing, so it acts only on state already stored in the native
  /// object.
  /// </summary>
  public void makeConnStr() {
    CDBCommonPINVOKE.ESDataSource_makeConnStr(swigCPtr);
  }

}

}
