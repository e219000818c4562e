/*
 * Holds a native ACE_InputCDR address for Param.fromCDR without owning it; there is no Dispose or
 * finalizer, so nothing is freed through it.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon;

public class SWIGTYPE_p_ACE_InputCDR {
  private HandleRef swigCPtr;

  /// <summary>
  /// futureUse is ignored; getCPtr and swigRelease both turn null into a zero handle and otherwise
  /// return the stored one.
  /// </summary>
  internal SWIGTYPE_p_ACE_InputCDR(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_ACE_InputCDR() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_ACE_InputCDR obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_ACE_InputCDR obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
