/*
 * Holds the native vector address used by Param.m_vec_Null without owning it; there is no Dispose
 * or finalizer, so nothing is freed.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon;

public class SWIGTYPE_p_std__vectorT_bool_t {
  private HandleRef swigCPtr;

  /// <summary>
  /// The ownership argument is ignored even when Param passes true; getCPtr and swigRelease both
  /// turn null into a zero handle.
  /// </summary>
  internal SWIGTYPE_p_std__vectorT_bool_t(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_std__vectorT_bool_t() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_std__vectorT_bool_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_std__vectorT_bool_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
