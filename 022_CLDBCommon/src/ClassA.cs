/*
 * Wraps a native object behind a HandleRef and forwards Add, aa and bb to native entry points.
 * Strings that native code returns or updates arrive as wide-character buffers; they are copied
 * into managed strings and then released with FreeWCharBuffer. swigRelease passes ownership of the
 * native pointer to the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon {

public partial class ClassA : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ClassA(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ClassA obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Transfers ownership to the caller. The flag is cleared before Dispose so the native object
  /// survives, and the caller gets the original handle. Throws if this wrapper did not own the
  /// object.
  /// </summary>
  internal static HandleRef swigRelease(ClassA obj) {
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

  ~ClassA() {
    Dispose(false);
  }

  public ClassA() : this(CDBCommonPINVOKE.new_ClassA(), true) {
  }

  public int Add(int a, int b) {
    int ret = CDBCommonPINVOKE.ClassA_Add(swigCPtr, a, b);
    return ret;
  }

  public string aa(string in_) {
    // The returned buffer is copied into a managed string before it is freed, because it is no
    // longer valid after FreeWCharBuffer.
    IntPtr p = CDBCommonPINVOKE.ClassA_aa(swigCPtr, in_);
    string ret = Marshal.PtrToStringUni(p);
    CDBCommonPINVOKE1.FreeWCharBuffer(p);
    return ret;
  }

  public void bb(ref string in_) {
    // The string is copied into an unmanaged wide buffer, and native code may replace its pointer.
    // The finally block reads the result back into in_ and frees the buffer even if the native
    // call throws.
    IntPtr in_p = Marshal.StringToHGlobalUni(in_);

    try {
        CDBCommonPINVOKE.ClassA_bb(swigCPtr, ref in_p);
    } finally { in_ = Marshal.PtrToStringUni(in_p); 
        CDBCommonPINVOKE1.FreeWCharBuffer(in_p);}
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

}

}
