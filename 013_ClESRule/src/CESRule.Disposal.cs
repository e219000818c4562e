namespace ClESRule;

using System;

public partial class CESExpresstion {
  /// <summary>
  /// Frees the engine object once, when this wrapper owns it; the handle is cleared either way.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CESRulePINVOKE.delete_CESExpresstion(swigCPtr);
        }
        swigCPtr = new System.Runtime.InteropServices.HandleRef(null, IntPtr.Zero);
      }
    }
  }
}
