/*
 * Holds a native ACE_OutputCDR address for Param.toCDR without owning it; there is no Dispose or
 * finalizer, so nothing is freed through it.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon;

public class SWIGTYPE_p_ACE_OutputCDR {
  private HandleRef swigCPtr;

  /// <summary>
  /// futureUse is ignored; getCPtr and swigRelease both turn null into a zero handle and otherwise
  /// return the stored one.
  /// </summary>
  internal SWIGTYPE_p_ACE_OutputCDR(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_ACE_OutputCDR() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_ACE_OutputCDR obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_ACE_OutputCDR obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
