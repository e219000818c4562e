/*
 * Wraps a native parameter object through CDBCommonPINVOKE, and each property and method passes
 * the handle swigCPtr to a native entry point. Strings come back as native wide-character buffers,
 * which are copied with PtrToStringUni and then freed with CDBCommonPINVOKE1.FreeWCharBuffer. Enum
 * values cross the boundary as int. The swigCMemOwn flag decides whether Dispose or the finalizer
 * deletes the native object, and swigRelease hands that ownership to a caller. Calls that can
 * raise native errors check SWIGPendingException right after they return.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon;

public partial class Param : IDisposable {
  /// <summary>
  /// HandleRef ties the native address to this wrapper, so the wrapper stays reachable while a
  /// P/Invoke call using it runs and the finalizer cannot delete the object mid-call.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True only while this wrapper must delete the native object; Dispose and swigRelease clear it.
  /// </summary>
  protected bool swigCMemOwn;

  internal Param(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Param obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Gives ownership away by clearing the flag before Dispose, so Dispose zeroes the handle without
  /// deleting and the caller receives the still-live address. It throws when the wrapper does not
  /// own the object, and null yields a zero handle.
  /// </summary>
  internal static HandleRef swigRelease(Param obj) {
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
  /// Runs the same release path as Dispose, because Dispose(bool) ignores its argument.
  /// </summary>
  ~Param() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The lock serializes explicit and finalizer calls, and the zero-handle check turns repeat calls
  /// into no-ops. The handle is zeroed whether or not the object was owned, so later calls pass
  /// IntPtr.Zero to native code.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_Param(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Creates a new native Param for the given index, owned by this wrapper.
  /// </summary>
  public Param(int index) : this(CDBCommonPINVOKE.new_Param(index), true) {
  }

  public int m_lOrdinal {
    set {
      CDBCommonPINVOKE.Param_m_lOrdinal_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.Param_m_lOrdinal_get(swigCPtr);
    } 
  }

  public string m_sName {
    set {
      CDBCommonPINVOKE.Param_m_sName_set(swigCPtr, value);
    } 
    get {
      // The buffer has to be copied before it is freed; PtrToStringUni returns null for a zero
      // pointer.
      IntPtr cPtr = CDBCommonPINVOKE.Param_m_sName_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Casting back does not validate the value, so an unlisted native value such as 3 comes through
  /// as an unnamed enum value.
  /// </summary>
  public DBPARAMFLAGS_ENUM m_ioFlag {
    set {
      CDBCommonPINVOKE.Param_m_ioFlag_set(swigCPtr, (int)value);
    } 
    get {
      return (DBPARAMFLAGS_ENUM)CDBCommonPINVOKE.Param_m_ioFlag_get(swigCPtr);
    } 
  }

  public ESDataTypes m_DataType {
    set {
      CDBCommonPINVOKE.Param_m_DataType_set(swigCPtr, (int)value);
    } 
    get {
      return (ESDataTypes)CDBCommonPINVOKE.Param_m_DataType_get(swigCPtr);
    } 
  }

  public int m_lMaxLength {
    set {
      CDBCommonPINVOKE.Param_m_lMaxLength_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.Param_m_lMaxLength_get(swigCPtr);
    } 
  }

  public int m_lPrecision {
    set {
      CDBCommonPINVOKE.Param_m_lPrecision_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.Param_m_lPrecision_get(swigCPtr);
    } 
  }

  public int m_lScale {
    set {
      CDBCommonPINVOKE.Param_m_lScale_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.Param_m_lScale_get(swigCPtr);
    } 
  }

  public int m_lRowCount {
    set {
      CDBCommonPINVOKE.Param_m_lRowCount_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.Param_m_lRowCount_get(swigCPtr);
    } 
  }

  public SWIGTYPE_p_void m_p_vec_Data {
    set {
      CDBCommonPINVOKE.Param_m_p_vec_Data_set(swigCPtr, SWIGTYPE_p_void.getCPtr(value));
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.Param_m_p_vec_Data_get(swigCPtr);
      // A zero pointer maps to null; otherwise the wrapper only records the address and frees
      // nothing.
      return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_void(cPtr, false);
    } 
  }

  public SWIGTYPE_p_void m_p_vec_Data_HasNull {
    set {
      CDBCommonPINVOKE.Param_m_p_vec_Data_HasNull_set(swigCPtr, SWIGTYPE_p_void.getCPtr(value));
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.Param_m_p_vec_Data_HasNull_get(swigCPtr);
      return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_void(cPtr, false);
    } 
  }

  public SWIGTYPE_p_std__vectorT_bool_t m_vec_Null {
    set {
      CDBCommonPINVOKE.Param_m_vec_Null_set(swigCPtr, SWIGTYPE_p_std__vectorT_bool_t.getCPtr(value));
      // Native errors are stored as pending and rethrown here, so this check has to come directly
      // after the native call.
      if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    } 
    get {
      // There is no null check, so a zero pointer gives a wrapper holding a zero handle rather
      // than null.
      SWIGTYPE_p_std__vectorT_bool_t ret = new SWIGTYPE_p_std__vectorT_bool_t(CDBCommonPINVOKE.Param_m_vec_Null_get(swigCPtr), true);
      if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    } 
  }

  public int m_lNullCount {
    set {
      CDBCommonPINVOKE.Param_m_lNullCount_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.Param_m_lNullCount_get(swigCPtr);
    } 
  }

  public bool m_bPlainText {
    set {
      CDBCommonPINVOKE.Param_m_bPlainText_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.Param_m_bPlainText_get(swigCPtr);
    } 
  }

  public string m_sOp {
    set {
      CDBCommonPINVOKE.Param_m_sOp_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.Param_m_sOp_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public DBMSTypes m_DBMSType {
    set {
      CDBCommonPINVOKE.Param_m_DBMSType_set(swigCPtr, (int)value);
    } 
    get {
      return (DBMSTypes)CDBCommonPINVOKE.Param_m_DBMSType_get(swigCPtr);
    } 
  }

  public string value() {
    IntPtr cPtr = CDBCommonPINVOKE.Param_value(swigCPtr);
    string ret = Marshal.PtrToStringUni(cPtr);
    CDBCommonPINVOKE1.FreeWCharBuffer(cPtr);
    return ret;
  }

  public virtual void setRowNumber(int rowNumber) {
    CDBCommonPINVOKE.Param_setRowNumber(swigCPtr, rowNumber);
  }

  public virtual void Release() {
    CDBCommonPINVOKE.Param_Release(swigCPtr);
  }

  public virtual bool InitData(ESDataTypes dataType, string name) {
    bool ret = CDBCommonPINVOKE.Param_InitData__SWIG_0(swigCPtr, (int)dataType, name);
    return ret;
  }

  public virtual bool InitData(ESDataTypes dataType) {
    bool ret = CDBCommonPINVOKE.Param_InitData__SWIG_1(swigCPtr, (int)dataType);
    return ret;
  }

  /// <summary>
  /// A null fm is passed as a zero pointer through getCPtr.
  /// </summary>
  public virtual void CopyFrom(Param fm) {
    CDBCommonPINVOKE.Param_CopyFrom(swigCPtr, Param.getCPtr(fm));
  }

  /// <summary>
  /// A null cdr is sent as a zero pointer, and native errors surface through the pending-exception
  /// check.
  /// </summary>
  public virtual int toCDR(SWIGTYPE_p_ACE_OutputCDR cdr) {
    int ret = CDBCommonPINVOKE.Param_toCDR(swigCPtr, SWIGTYPE_p_ACE_OutputCDR.getCPtr(cdr));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int fromCDR(SWIGTYPE_p_ACE_InputCDR cdr) {
    int ret = CDBCommonPINVOKE.Param_fromCDR(swigCPtr, SWIGTYPE_p_ACE_InputCDR.getCPtr(cdr));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual uint size() {
    uint ret = CDBCommonPINVOKE.Param_size(swigCPtr);
    return ret;
  }

  /// <summary>
  /// Each overload calls its own native entry point, and dbmsType is passed as an int.
  /// </summary>
  public virtual void MakeNullDataVector(DBMSTypes dbmsType) {
    CDBCommonPINVOKE.Param_MakeNullDataVector__SWIG_0(swigCPtr, (int)dbmsType);
  }

  public virtual void MakeNullDataVector() {
    CDBCommonPINVOKE.Param_MakeNullDataVector__SWIG_1(swigCPtr);
  }

}
