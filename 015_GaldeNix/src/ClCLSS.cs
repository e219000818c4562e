/*
 * Wraps a native object whose fields hold an address, port, local and remote paths, mode, batch
 * flag, error text and number, progress and sizes. Each property reads or writes its native field
 * through an ESNfsPINVOKE call on the stored handle, so no values are cached on the managed side.
 * The public constructor creates the native object and owns it; swigRelease can hand that
 * ownership away, and Dispose or the finalizer ends the wrapper.
 */
namespace GaldeNix {

using System;
using System.Runtime.InteropServices;

public partial class ClCLSS : IDisposable {
  /// <summary>
  /// HandleRef keeps this wrapper from being collected while a platform call that receives the
  /// pointer is still running.
  /// </summary>
  private global::System.Runtime.InteropServices.HandleRef swigCPtr;
  /// <summary>
  /// True while this wrapper is responsible for the native object; swigRelease sets it to false
  /// when passing ownership on.
  /// </summary>
  protected bool swigCMemOwn;

  internal ClCLSS(global::System.IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new global::System.Runtime.InteropServices.HandleRef(this, cPtr);
  }

  internal static global::System.Runtime.InteropServices.HandleRef getCPtr(ClCLSS obj) {
    // A null wrapper becomes a zero pointer, so native calls receive a null pointer instead of the
    // managed side throwing.
    return (obj == null) ? new global::System.Runtime.InteropServices.HandleRef(null, global::System.IntPtr.Zero) : obj.swigCPtr;
  }

  internal static global::System.Runtime.InteropServices.HandleRef swigRelease(ClCLSS obj) {
    if (obj != null) {
      // Only an owner can give ownership away; a wrapper that does not own its object throws here
      // and stays unchanged.
      if (!obj.swigCMemOwn)
        throw new global::System.ApplicationException("Cannot release ownership as memory is not owned");
      // The handle is copied before Dispose runs, so the caller still gets the pointer after the
      // wrapper is disposed.
      global::System.Runtime.InteropServices.HandleRef ptr = obj.swigCPtr;
      // Ownership is cleared first, so by the time Dispose runs the wrapper no longer claims the
      // native object.
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new global::System.Runtime.InteropServices.HandleRef(null, global::System.IntPtr.Zero);
    }
  }

  ~ClCLSS() {
    // Passes false to mark that the call comes from the finalizer rather than from Dispose.
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    // The finalizer is skipped once disposal has been done explicitly.
    global::System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Creates the native object from the given values and passes true, so this wrapper owns it.
  /// </summary>
  public ClCLSS(string ip, int port, string local_path, string remote_path, int mode, bool batch) : this(ESNfsPINVOKE.new_ClCLSS(ip, port, local_path, remote_path, mode, batch), true) {
  }

  public string ip {
    set {
      ESNfsPINVOKE.ClCLSS_ip_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = ESNfsPINVOKE.ClCLSS_ip_get(swigCPtr);
      // The native text is copied into a managed string before the next line frees its buffer;
      // swapping the two would read freed memory.
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string local_path {
    set {
      ESNfsPINVOKE.ClCLSS_local_path_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = ESNfsPINVOKE.ClCLSS_local_path_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string remote_path {
    set {
      ESNfsPINVOKE.ClCLSS_remote_path_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = ESNfsPINVOKE.ClCLSS_remote_path_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public int port {
    set {
      ESNfsPINVOKE.ClCLSS_port_set(swigCPtr, value);
    } 
    get {
      int ret = ESNfsPINVOKE.ClCLSS_port_get(swigCPtr);
      return ret;
    } 
  }

  public int mode {
    set {
      ESNfsPINVOKE.ClCLSS_mode_set(swigCPtr, value);
    } 
    get {
      int ret = ESNfsPINVOKE.ClCLSS_mode_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Like every string getter here, this copies the native text and then frees the native buffer.
  /// </summary>
  public string error {
    set {
      ESNfsPINVOKE.ClCLSS_error_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = ESNfsPINVOKE.ClCLSS_error_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public int errnum {
    set {
      ESNfsPINVOKE.ClCLSS_errnum_set(swigCPtr, value);
    } 
    get {
      int ret = ESNfsPINVOKE.ClCLSS_errnum_get(swigCPtr);
      return ret;
    } 
  }

  public double percent {
    set {
      ESNfsPINVOKE.ClCLSS_percent_set(swigCPtr, value);
    } 
    get {
      double ret = ESNfsPINVOKE.ClCLSS_percent_get(swigCPtr);
      return ret;
    } 
  }

  public uint id {
    set {
      ESNfsPINVOKE.ClCLSS_id_set(swigCPtr, value);
    } 
    get {
      uint ret = ESNfsPINVOKE.ClCLSS_id_get(swigCPtr);
      return ret;
    } 
  }

  public bool batch {
    set {
      ESNfsPINVOKE.ClCLSS_batch_set(swigCPtr, value);
    } 
    get {
      bool ret = ESNfsPINVOKE.ClCLSS_batch_get(swigCPtr);
      return ret;
    } 
  }

  public long total_size {
    set {
      ESNfsPINVOKE.ClCLSS_total_size_set(swigCPtr, value);
    } 
    get {
      long ret = ESNfsPINVOKE.ClCLSS_total_size_get(swigCPtr);
      return ret;
    } 
  }

  public long complete_size {
    set {
      ESNfsPINVOKE.ClCLSS_complete_size_set(swigCPtr, value);
    } 
    get {
      long ret = ESNfsPINVOKE.ClCLSS_complete_size_get(swigCPtr);
      return ret;
    } 
  }

  public int childrenFileCompletedCount {
    set {
      ESNfsPINVOKE.ClCLSS_childrenFileCompletedCount_set(swigCPtr, value);
    } 
    get {
      int ret = ESNfsPINVOKE.ClCLSS_childrenFileCompletedCount_get(swigCPtr);
      return ret;
    } 
  }

  public string folderLocalPath {
    set {
      ESNfsPINVOKE.ClCLSS_folderLocalPath_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = ESNfsPINVOKE.ClCLSS_folderLocalPath_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }

  public string folderRemotePath {
    set {
      ESNfsPINVOKE.ClCLSS_folderRemotePath_set(swigCPtr, value);
    } 
    get {
      IntPtr cPtr = ESNfsPINVOKE.ClCLSS_folderRemotePath_get(swigCPtr);
      string ret = Marshal.PtrToStringUni(cPtr);
      CDBCommonPINVOKE.FreeWCharBuffer(cPtr);
      return ret;
    } 
  }
}
}
