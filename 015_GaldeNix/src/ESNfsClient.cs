/*
 * Wraps a native object from a library that works on remote files and folders, given a host, a
 * port and Windows credentials. Each lowercase method passes the native handle in swigCPtr to a
 * P/Invoke entry point and returns its result. The PascalCase helpers turn the integer status into
 * a bool, where zero means success. An instance either owns its native object (parameterless
 * constructor) or only points at one (Instance, GetLoadState). Text results are copied from UTF-16
 * native buffers and then handed to FreeWCharBuffer.
 */
namespace GaldeNix
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Holds the one import used to give string buffers back to the native library once their text
    /// has been copied into managed strings.
    /// </summary>
    internal class CDBCommonPINVOKE1
    {
        /// <summary>
        /// The text must be read with Marshal.PtrToStringUni before the buffer is passed here,
        /// because the pointer is not read again after this call.
        /// </summary>
        [DllImport("NFS_Client20_x64", EntryPoint="FreeWCharBuffer")]
        public static extern void FreeWCharBuffer(IntPtr v);
    }

    public partial class NFS_Cmd : IDisposable {
        /// <summary>
        /// A HandleRef keeps this wrapper reachable for the whole native call, so the finalizer
        /// cannot run while native code still uses the pointer.
        /// </summary>
        private HandleRef swigCPtr;
        /// <summary>
        /// True only when this wrapper created the native object through the parameterless
        /// constructor; wrappers built by Instance() and GetLoadState() set it to false.
        /// </summary>
        protected bool swigCMemOwn;
        /// <summary>
        /// Stores the pointer as given, with no check for zero; the factory methods return null
        /// instead of calling this with a zero pointer.
        /// </summary>
        internal NFS_Cmd(IntPtr cPtr, bool cMemoryOwn) {
            this.swigCMemOwn = cMemoryOwn;
            this.swigCPtr = new HandleRef(this, cPtr);
        }

        /// <summary>
        /// A null wrapper maps to a zero handle, so native code gets a null pointer instead of
        /// managed code throwing; for example, Release(null) passes IntPtr.Zero.
        /// </summary>
        internal static HandleRef getCPtr(NFS_Cmd obj) {
            if (obj != null) {
                return obj.swigCPtr;
            }
            return new HandleRef(null, System.IntPtr.Zero);
        }

        /// <summary>
        /// Hands ownership of the native object to the caller. The flag is cleared before Dispose
        /// so that disposing this wrapper leaves the returned pointer alone. A wrapper that never
        /// owned its object throws instead.
        /// </summary>
        internal static HandleRef swigRelease(NFS_Cmd obj) {
            if (obj != null) {
                if (!obj.swigCMemOwn)
                    throw new ApplicationException("Cannot release ownership as memory is not owned");
                HandleRef ptr = obj.swigCPtr;
                obj.swigCMemOwn = false;
                obj.Dispose();
                return ptr;
            } else {
                return new HandleRef(null, System.IntPtr.Zero);
            }
        }

        /// <summary>
        /// Runs only when Dispose() was not called, because Dispose suppresses finalization.
        /// </summary>
        ~NFS_Cmd() {
            Dispose(false);
        }

        /// <summary>
        /// Suppressing finalization after Dispose(true) keeps the finalizer from running cleanup a
        /// second time.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Queried afresh from the native object on every read; nothing is cached in managed code.
        /// </summary>
        public Int32 ErrNumber
        {
            get
            {
                return GetErrorNumber();
            }
        }

        /// <summary>
        /// Each read copies a new native string and frees it, so repeated reads are independent
        /// copies.
        /// </summary>
        public String ErrDesc
        {
            get
            {
                return GetLastError1();
            }
        }

        /// <summary>
        /// The native overload expects index before asynchronous and finishedFileCount last, so the
        /// arguments are reordered here. The bool is true only for status 0, and index is passed by
        /// reference so the native call can write it back.
        /// </summary>
        public bool DownloadFolder(String ip, Int32 port, String winUser, String winUserPwd, String remoteFolder, String localFolder, bool asynchronous, Int32 finishedFileCount, ref Int32 index)
        {
            return (0 == downLoadFolder(ip, port, winUser, winUserPwd, remoteFolder, localFolder, ref index, asynchronous, finishedFileCount));
        }

        /// <summary>
        /// Same reordering as DownloadFolder, with localFolder as the source and remoteFolder as
        /// the target.
        /// </summary>
        public bool UploadFolder(String ip, Int32 port, String winUser, String winUserPwd, String localFolder, String remoteFolder, bool asynchronous, Int32 finishedFileCount, ref Int32 index)
        {
            return (0 == upLoadFolder(ip, port, winUser, winUserPwd, localFolder, remoteFolder, ref index, asynchronous, finishedFileCount));
        }

        /// <summary>
        /// Always calls the upload overload that takes the asynchronous flag; a pending native
        /// exception propagates out of upload.
        /// </summary>
        public bool Upload(String ip, Int32 port, String winUser, String winUserPwd, String local_path, String remote_path, bool asynchronous, ref Int32 index)
        {
            return 0 == upload(ip, port, winUser, winUserPwd, local_path, remote_path, ref index, asynchronous);
        }

        /// <summary>
        /// Always calls the nine-argument download overload, with index moved ahead of
        /// asynchronous.
        /// </summary>
        public bool Download(String ip, Int32 port, String winUser, String winUserPwd, String remote_path, String localFolder, String localFileName, bool asynchronous, ref Int32 index)
        {
            return 0 == download(ip, port, winUser, winUserPwd, remote_path, localFolder, localFileName, ref index, asynchronous);
        }

        //登录域服务器
        public bool LogIn(String LoginServer, Int32 port, String proxyInfo, String sessionId, String user, String pwd)
        {
            // logIn returns void, so this wrapper reports true whenever the call returns without
            // throwing.
            logIn(LoginServer, port, proxyInfo, sessionId, user, pwd);
            return true;
        }

        /// <summary>
        /// Passing batch picks the mk overload bound to NFS_Cmd_mk__SWIG_0.
        /// </summary>
        public bool Mk(String ip, Int32 port, String winUser, String winUserPwd, String path, bool batch)
        {
            return 0 == mk(ip, port, winUser, winUserPwd, path, batch);
        }

        public bool DelFile(String ip, Int32 port, String winUser, String winUserPwd, String path)
        {
            return 0 == delFile(ip, port, winUser, winUserPwd, path);
        }

        public bool Rm(String ip, Int32 port, String winUser, String winUserPwd, String path)
        {
            return 0 == rm(ip, port, winUser, winUserPwd, path);
        }

        public bool Copy(String ip, Int32 port, String winUser, String winUserPwd, String from, String to)
        {
            return 0 == copy(ip, port, winUser, winUserPwd, from, to);
        }

        public bool RenameFile(String ip, Int32 port, String winUser, String winUserPwd, String old_name, String new_name)
        {
            return 0 == renameFile(ip, port, winUser, winUserPwd, old_name, new_name);
        }

        public bool RenameFolder(String ip, Int32 port, String winUser, String winUserPwd, String old_name, String new_name)
        {
            return 0 == renameFolder(ip, port, winUser, winUserPwd, old_name, new_name);
        }

        public bool CopyFolder(String ip, Int32 port, String winUser, String winUserPwd, String sourceFolder, String toPath)
        {
            return 0 == copyFolder(ip, port, winUser, winUserPwd, sourceFolder, toPath);
        }

        /// <summary>
        /// A zero pointer gives null. Otherwise the wrapper does not own the native object, so
        /// swigRelease on it throws; the object is handed back through Release.
        /// </summary>
        public static NFS_Cmd Instance() {
            IntPtr cPtr = ESNfsPINVOKE.NFS_Cmd_Instance();
            return (cPtr == System.IntPtr.Zero) ? null : new NFS_Cmd(cPtr, false);
        }

        /// <summary>
        /// Passes the wrapper's handle to native code, or a zero handle when lpObject is null.
        /// </summary>
        public static void Release(NFS_Cmd lpObject) {
            ESNfsPINVOKE.NFS_Cmd_Release(NFS_Cmd.getCPtr(lpObject));
        }

        public void logIn(string LoginServer, int port, string proxyInfo, string sessionId, string user, string pwd) {
            ESNfsPINVOKE.NFS_Cmd_logIn(swigCPtr, LoginServer, port, proxyInfo, sessionId, user, pwd);
        }

        /// <summary>
        /// When the native pointer is zero, PtrToStringUni returns null, so callers can receive
        /// null here.
        /// </summary>
        public string Dir(string ip, int port, string winUser, string winUserPwd, string path) {
            IntPtr lpszResult = ESNfsPINVOKE.NFS_Cmd_Dir(swigCPtr, ip, port, winUser, winUserPwd, path);
            string retString = Marshal.PtrToStringUni(lpszResult);
            CDBCommonPINVOKE1.FreeWCharBuffer(lpszResult);
            return retString;
        }

        /// <summary>
        /// Same copy-then-free sequence as Dir, using the ListFile entry point.
        /// </summary>
        public string ListFile(string ip, int port, string winUser, string winUserPwd, string path) {
            IntPtr lpszResult = ESNfsPINVOKE.NFS_Cmd_ListFile(swigCPtr, ip, port, winUser, winUserPwd, path);
            string retString = Marshal.PtrToStringUni(lpszResult);
            CDBCommonPINVOKE1.FreeWCharBuffer(lpszResult);
            return retString;
        }

        /// <summary>
        /// Returns the raw native status; the bool wrappers treat 0 as success and anything else as
        /// failure.
        /// </summary>
        public int delFile(string ip, int port, string winUser, string winUserPwd, string filename) {
            int ret = ESNfsPINVOKE.NFS_Cmd_delFile(swigCPtr, ip, port, winUser, winUserPwd, filename);
            return ret;
        }

        public int renameFile(string ip, int port, string winUser, string winUserPwd, string old_name, string new_name) {
            int ret = ESNfsPINVOKE.NFS_Cmd_renameFile(swigCPtr, ip, port, winUser, winUserPwd, old_name, new_name);
            return ret;
        }

        public int renameFolder(string ip, int port, string winUser, string winUserPwd, string old_name, string new_name) {
            int ret = ESNfsPINVOKE.NFS_Cmd_renameFolder(swigCPtr, ip, port, winUser, winUserPwd, old_name, new_name);
            return ret;
        }

        /// <summary>
        /// Bound to NFS_Cmd_mk__SWIG_0, which takes batch; the five-argument overload below calls a
        /// different entry point without it.
        /// </summary>
        public int mk(string ip, int port, string winUser, string winUserPwd, string path, bool batch) {
            int ret = ESNfsPINVOKE.NFS_Cmd_mk__SWIG_0(swigCPtr, ip, port, winUser, winUserPwd, path, batch);
            return ret;
        }

        /// <summary>
        /// Bound to NFS_Cmd_mk__SWIG_1, which receives no batch argument.
        /// </summary>
        public int mk(string ip, int port, string winUser, string winUserPwd, string path) {
            int ret = ESNfsPINVOKE.NFS_Cmd_mk__SWIG_1(swigCPtr, ip, port, winUser, winUserPwd, path);
            return ret;
        }

        /// <summary>
        /// Returns the native status unchanged; Rm maps 0 to true.
        /// </summary>
        public int rm(string ip, int port, string winUser, string winUserPwd, string path) {
            int ret = ESNfsPINVOKE.NFS_Cmd_rm(swigCPtr, ip, port, winUser, winUserPwd, path);
            return ret;
        }

        /// <summary>
        /// Needs no path argument; the result is copied and the native buffer freed, as in Dir.
        /// </summary>
        public string ListDisk(string ip, int port, string winUser, string winUserPwd) {
            IntPtr lpszResult = ESNfsPINVOKE.NFS_Cmd_ListDisk(swigCPtr, ip, port, winUser, winUserPwd);
            string retString = Marshal.PtrToStringUni(lpszResult);
            CDBCommonPINVOKE1.FreeWCharBuffer(lpszResult);
            return retString;
        }

        /// <summary>
        /// The pending-exception check must come straight after the native call, so an error raised
        /// in native code surfaces as a managed exception instead of a status.
        /// </summary>
        public int upload(string ip, int port, string winUser, string winUserPwd, string local_path, string remote_path, ref int index, bool asynchronous) {
            int ret = ESNfsPINVOKE.NFS_Cmd_upload__SWIG_0(swigCPtr, ip, port, winUser, winUserPwd, local_path, remote_path, ref index, asynchronous);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        /// <summary>
        /// Same check as above; this overload calls the entry point without the asynchronous flag.
        /// </summary>
        public int upload(string ip, int port, string winUser, string winUserPwd, string local_path, string remote_path, ref int index) {
            int ret = ESNfsPINVOKE.NFS_Cmd_upload__SWIG_1(swigCPtr, ip, port, winUser, winUserPwd, local_path, remote_path, ref index);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        /// <summary>
        /// localFolder and localFileName travel as separate arguments; a pending native exception
        /// is rethrown before the status is returned.
        /// </summary>
        public int download(string ip, int port, string winUser, string winUserPwd, string remote_path, string localFolder, string localFileName, ref int index, bool asynchronous) {
            int ret = ESNfsPINVOKE.NFS_Cmd_download__SWIG_0(swigCPtr, ip, port, winUser, winUserPwd, remote_path, localFolder, localFileName, ref index, asynchronous);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        public int download(string ip, int port, string winUser, string winUserPwd, string remote_path, string localFolder, string localFileName, ref int index) {
            int ret = ESNfsPINVOKE.NFS_Cmd_download__SWIG_1(swigCPtr, ip, port, winUser, winUserPwd, remote_path, localFolder, localFileName, ref index);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        /// <summary>
        /// The three downLoadFolder overloads call separate native entry points: with
        /// finishedFileCount, with asynchronous only, or with neither.
        /// </summary>
        public int downLoadFolder(string ip, int port, string winUser, string winUserPwd, string remoteFolder, string localFolder, ref int index, bool asynchronous, int finishedFileCount) {
            int ret = ESNfsPINVOKE.NFS_Cmd_downLoadFolder__SWIG_0(swigCPtr, ip, port, winUser, winUserPwd, remoteFolder, localFolder, ref index, asynchronous, finishedFileCount);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        public int downLoadFolder(string ip, int port, string winUser, string winUserPwd, string remoteFolder, string localFolder, ref int index, bool asynchronous) {
            int ret = ESNfsPINVOKE.NFS_Cmd_downLoadFolder__SWIG_1(swigCPtr, ip, port, winUser, winUserPwd, remoteFolder, localFolder, ref index, asynchronous);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        public int downLoadFolder(string ip, int port, string winUser, string winUserPwd, string remoteFolder, string localFolder, ref int index) {
            int ret = ESNfsPINVOKE.NFS_Cmd_downLoadFolder__SWIG_2(swigCPtr, ip, port, winUser, winUserPwd, remoteFolder, localFolder, ref index);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        /// <summary>
        /// Same pattern as downLoadFolder, with local and remote roles swapped, and the same
        /// pending-exception rethrow.
        /// </summary>
        public int upLoadFolder(string ip, int port, string winUser, string winUserPwd, string localFolder, string remoteFolder, ref int index, bool asynchronous, int finishedFileCount) {
            int ret = ESNfsPINVOKE.NFS_Cmd_upLoadFolder__SWIG_0(swigCPtr, ip, port, winUser, winUserPwd, localFolder, remoteFolder, ref index, asynchronous, finishedFileCount);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        public int upLoadFolder(string ip, int port, string winUser, string winUserPwd, string localFolder, string remoteFolder, ref int index, bool asynchronous) {
            int ret = ESNfsPINVOKE.NFS_Cmd_upLoadFolder__SWIG_1(swigCPtr, ip, port, winUser, winUserPwd, localFolder, remoteFolder, ref index, asynchronous);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        public int upLoadFolder(string ip, int port, string winUser, string winUserPwd, string localFolder, string remoteFolder, ref int index) {
            int ret = ESNfsPINVOKE.NFS_Cmd_upLoadFolder__SWIG_2(swigCPtr, ip, port, winUser, winUserPwd, localFolder, remoteFolder, ref index);
            if (ESNfsPINVOKE.SWIGPendingException.Pending) throw ESNfsPINVOKE.SWIGPendingException.Retrieve();
            return ret;
        }

        /// <summary>
        /// Backs the ErrNumber property.
        /// </summary>
        public int GetErrorNumber() {
            int ret = ESNfsPINVOKE.NFS_Cmd_GetErrorNumber(swigCPtr);
            return ret;
        }

        /// <summary>
        /// Backs the ErrDesc property, with the same copy-then-free sequence as the other string
        /// results.
        /// </summary>
        public string GetLastError1() {
            IntPtr lpszResult = ESNfsPINVOKE.NFS_Cmd_GetLastError1(swigCPtr);
            string retString = Marshal.PtrToStringUni(lpszResult);
            CDBCommonPINVOKE1.FreeWCharBuffer(lpszResult);
            return retString;
        }

        /// <summary>
        /// Returns the native integer unchanged.
        /// </summary>
        public int GetDataPort() {
            int ret = ESNfsPINVOKE.NFS_Cmd_GetDataPort(swigCPtr);
            return ret;
        }

        /// <summary>
        /// Wraps the native pointer without taking ownership, or returns null when the pointer is
        /// zero.
        /// </summary>
        public ClCLSS GetLoadState(int index) {
            IntPtr cPtr = ESNfsPINVOKE.NFS_Cmd_GetLoadState(swigCPtr, index);
            return (cPtr == System.IntPtr.Zero) ? null : new ClCLSS(cPtr, false);
        }

        public int copy(string ip, int port, string winUser, string winUserPwd, string from, string to) {
            int ret = ESNfsPINVOKE.NFS_Cmd_copy(swigCPtr, ip, port, winUser, winUserPwd, from, to);
            return ret;
        }

        public int copyFolder(string ip, int port, string winUser, string winUserPwd, string sourceFolder, string toPath) {
            int ret = ESNfsPINVOKE.NFS_Cmd_copyFolder(swigCPtr, ip, port, winUser, winUserPwd, sourceFolder, toPath);
            return ret;
        }

        /// <summary>
        /// pVal is copied into a UTF-16 buffer, and that pointer is passed by reference so native
        /// code may replace it. The finally block reads whatever the pointer then holds back into
        /// pVal and passes it to FreeWCharBuffer, even when the native call throws.
        /// </summary>
        public int folderSize(string ip, int port, string winUser, string winUserPwd, string path, ref string pVal) {
            IntPtr stringHandle = Marshal.StringToHGlobalUni(pVal);
            try {
                int returnValue = ESNfsPINVOKE.NFS_Cmd_folderSize(swigCPtr, ip, port, winUser, winUserPwd, path, ref stringHandle);
                return returnValue;
            }
            finally {
                pVal = Marshal.PtrToStringUni(stringHandle);
                CDBCommonPINVOKE1.FreeWCharBuffer(stringHandle);
            }
        }

        /// <summary>
        /// Returns nothing to the caller; any result stays on the native side.
        /// </summary>
        public void getSpace(string ip, int port, string winUser, string winUserPwd, string path) {
            ESNfsPINVOKE.NFS_Cmd_getSpace(swigCPtr, ip, port, winUser, winUserPwd, path);
        }

        /// <summary>
        /// Allocates a new native object and marks this wrapper as its owner.
        /// </summary>
        public NFS_Cmd() : this(ESNfsPINVOKE.new_NFS_Cmd(), true) {
        }
    }
}
