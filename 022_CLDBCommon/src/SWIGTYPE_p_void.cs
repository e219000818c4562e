/*
 * Holds an untyped native address used by the Param data-vector properties; there is no Dispose or
 * finalizer, so nothing is freed through it.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon;

public class SWIGTYPE_p_void {
  private HandleRef swigCPtr;

  /// <summary>
  /// futureUse is ignored; getCPtr and swigRelease both turn null into a zero handle.
  /// </summary>
  internal SWIGTYPE_p_void(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_void() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_void obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_void obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
