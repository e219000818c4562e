namespace GaldeNix
{
    using System;
    using System.Runtime.InteropServices;

    public partial class NFS_Cmd {
        /// <summary>
        /// Frees the client object once, when this wrapper owns it; the handle is cleared either way.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            lock(this) {
                if (swigCPtr.Handle != IntPtr.Zero) {
                    if (swigCMemOwn) {
                        swigCMemOwn = false;
                        ESNfsPINVOKE.delete_NFS_Cmd(swigCPtr);
                    }
                    swigCPtr = new HandleRef(null, IntPtr.Zero);
                }
            }
        }
    }

    public partial class ClCLSS {
        /// <summary>
        /// Frees the state object once, when this wrapper owns it; the handle is cleared either way.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            lock(this) {
                if (swigCPtr.Handle != IntPtr.Zero) {
                    if (swigCMemOwn) {
                        swigCMemOwn = false;
                        ESNfsPINVOKE.delete_ClCLSS(swigCPtr);
                    }
                    swigCPtr = new HandleRef(null, IntPtr.Zero);
                }
            }
        }
    }
}
