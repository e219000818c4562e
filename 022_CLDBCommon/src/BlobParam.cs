/*
 * Wraps a native blob parameter object behind a handle, so that every property and method here
 * forwards to a native call on that handle. The constructor gives the upcast pointer to the Param
 * base and keeps the raw pointer itself, so both layers refer to one native object. Disposal
 * deletes the native object only while this wrapper owns it, then clears the handle and lets the
 * base clean up. The serialization calls turn native errors into managed exceptions once the call
 * returns.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon {
public class BlobParam : Param {
  private HandleRef swigCPtr;

  /// <summary>
  /// The base receives the pointer converted to its own type, and this class stores the original,
  /// so later calls on either layer reach the same native object.
  /// </summary>
  internal BlobParam(IntPtr cPtr, bool cMemoryOwn) : base(CDBCommonPINVOKE.BlobParam_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(BlobParam obj) {
    // A null wrapper becomes a zero handle, so native calls receive a null pointer instead of
    // failing in managed code.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Hands ownership to the caller by clearing the owned flag before Dispose, so Dispose only drops
  /// the handle and leaves the native object alive for the returned pointer.
  /// </summary>
  internal static new HandleRef swigRelease(BlobParam obj) {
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

  protected override void Dispose(bool disposing) {
    // Locking keeps two threads from both seeing a non-zero handle and deleting the native object
    // twice; resetting the handle makes later calls skip the delete.
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_BlobParam(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }


	/// <summary>
	/// Creates a native object for the given index and marks this wrapper as its owner, so
	/// disposing it frees the native memory.
	/// </summary>
	public BlobParam(int index) : this(CDBCommonPINVOKE.new_BlobParam(index), true) {
	}
	
  public int m_iDataStyle {
    set {
      CDBCommonPINVOKE.BlobParam_m_iDataStyle_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.BlobParam_m_iDataStyle_get(swigCPtr);
    } 
  }

  public bool m_isNull {
    set {
      CDBCommonPINVOKE.BlobParam_m_isNull_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.BlobParam_m_isNull_get(swigCPtr);
    } 
  }

  public string m_s_FileName {
    set {
      CDBCommonPINVOKE.BlobParam_m_s_FileName_set(swigCPtr, value);
    } 
    get {
      IntPtr ptr = CDBCommonPINVOKE.BlobParam_m_s_FileName_get(swigCPtr);
      // The string must be copied before the native buffer is freed on the next line, because the
      // pointer is invalid after that.
      string ret = Marshal.PtrToStringUni(ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(ptr);
      return ret;
    } 
  }

  public int m_lFileLength {
    set {
      CDBCommonPINVOKE.BlobParam_m_lFileLength_set(swigCPtr, value);
    } 
    get {
      return CDBCommonPINVOKE.BlobParam_m_lFileLength_get(swigCPtr);
    } 
  }

  public SWIGTYPE_p_void m_aFileCache {
    set {
      CDBCommonPINVOKE.BlobParam_m_aFileCache_set(swigCPtr, SWIGTYPE_p_void.getCPtr(value));
    } 
    get {
      IntPtr cPtr = CDBCommonPINVOKE.BlobParam_m_aFileCache_get(swigCPtr);
      // A zero native pointer is reported as null rather than as a wrapper around nothing.
      return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_void(cPtr, false);
    } 
  }

  public override void Release() {
    CDBCommonPINVOKE.BlobParam_Release(swigCPtr);
  }

  public override void CopyFrom(Param fm) {
    CDBCommonPINVOKE.BlobParam_CopyFrom(swigCPtr, Param.getCPtr(fm));
  }

  public void SetStr(string v) {
    CDBCommonPINVOKE.BlobParam_SetStr(swigCPtr, v);
  }

  public override int toCDR(SWIGTYPE_p_ACE_OutputCDR cdr) {
    int ret = CDBCommonPINVOKE.BlobParam_toCDR(swigCPtr, SWIGTYPE_p_ACE_OutputCDR.getCPtr(cdr));
    // A native failure during serialization is recorded as pending and rethrown here, so the
    // returned count is discarded when an error occurred.
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public override int fromCDR(SWIGTYPE_p_ACE_InputCDR cdr) {
    int ret = CDBCommonPINVOKE.BlobParam_fromCDR(swigCPtr, SWIGTYPE_p_ACE_InputCDR.getCPtr(cdr));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public override uint size() {
    return CDBCommonPINVOKE.BlobParam_size(swigCPtr);
  }

}

}
