// A stand-in for the native file-server client NFS_Client20_x64 behind 015's ESNfsClient.cs and
// ClCLSS.cs (the missing ESNfsPINVOKE), written from its callers (005, 006 NfsHelper and
// DMController, 009 RemoteDirViewModel). The product's file server is not here: this client does
// the file work itself on a local folder, the one named by the ES_NFS_ROOT environment variable
// (default: "nfs" beside the program). A remote path such as "D:\ESData\a.txt" or "/data/a.txt"
// is taken below that folder ("<root>/D/ESData/a.txt", "<root>/data/a.txt"). Listings come back as
// the XML the callers read: directory_list/folder|file (name, path, type, size, ctime, mtime,
// atime as OLE dates) and DiskInfoList/disk (name, totalSpace, freeSpace in bytes). Transfers
// record their progress in a ClCLSS state under the index they return; asynchronous ones run on
// a worker. Strings are returned as HGlobal wide-char buffers, freed by FreeWCharBuffer.
namespace GaldeNix
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    internal static class CDBCommonPINVOKE
    {
        public static void FreeWCharBuffer(IntPtr p) { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }
    }

    /// <summary>The state of one transfer, read through ClCLSS.</summary>
    internal class NfsLoadState
    {
        public string ip = "", local_path = "", remote_path = "", error = "", folderLocalPath = "", folderRemotePath = "";
        public int port, mode, errnum, childrenFileCompletedCount;
        public double percent;
        public uint id;
        public bool batch;
        public long total_size, complete_size;
        public IntPtr handle;
    }

    internal class NfsClient
    {
        public int ErrNo; public string ErrDesc = "";
        public string Server = "", SessionId = "", User = "";
        public int Port;
    }

    internal static class ESNfsPINVOKE
    {
        internal static class SWIGPendingException
        {
            [ThreadStatic] static Exception s_pending;
            public static bool Pending => s_pending != null;
            public static void Set(Exception e) => s_pending = e;
            public static Exception Retrieve() { var e = s_pending; s_pending = null; return e; }
        }

        static readonly ConcurrentDictionary<int, NfsLoadState> s_states = new();
        static int s_lastIndex;
        static IntPtr s_instance;

        static T O<T>(HandleRef h) => (T)GCHandle.FromIntPtr(h.Handle).Target;
        static NfsClient C(HandleRef h) => O<NfsClient>(h);
        static NfsLoadState L(HandleRef h) => O<NfsLoadState>(h);
        static IntPtr S(string s) => Marshal.StringToHGlobalUni(s ?? "");
        static IntPtr New(object o) => GCHandle.ToIntPtr(GCHandle.Alloc(o));
        static void Free(HandleRef h) { if (h.Handle != IntPtr.Zero) GCHandle.FromIntPtr(h.Handle).Free(); }

        static string Root => Environment.GetEnvironmentVariable("ES_NFS_ROOT") is { Length: > 0 } r ? r : Path.Combine(AppContext.BaseDirectory, "nfs");
        /// <summary>The local place of a remote path.</summary>
        static string Local(string remote)
        {
            string rel = (remote ?? "").Replace('\\', '/').Replace(":", "").TrimStart('/');
            return Path.Combine(Root, rel);
        }
        static string Sep(string remote) => (remote ?? "").Contains('\\') && !remote.Contains('/') ? "\\" : "/";

        /// <summary>Runs one file operation: 0 on success, else the error is kept on the client.</summary>
        static int Do(HandleRef h, Action a)
        {
            var c = C(h);
            try { a(); c.ErrNo = 0; c.ErrDesc = ""; return 0; }
            catch (Exception ex) { c.ErrNo = ex is FileNotFoundException or DirectoryNotFoundException ? 2 : 1; c.ErrDesc = ex.Message; return c.ErrNo; }
        }
        static string List(HandleRef h, string path, bool folders)
        {
            string xml = "";
            Do(h, () =>
            {
                var dir = new DirectoryInfo(Local(path));
                if (!dir.Exists) throw new DirectoryNotFoundException("No such file or directory: " + path);
                string sep = Sep(path), pre = path.EndsWith(sep) ? path : path + sep;
                var sb = new StringBuilder("<directory_list>");
                foreach (var i in folders ? dir.GetDirectories().Cast<FileSystemInfo>() : dir.GetFiles())
                    sb.Append($"<{(folders ? "folder" : "file")} name=\"{SecurityElement.Escape(i.Name)}\" path=\"{SecurityElement.Escape(pre + i.Name)}\" type=\"{(folders ? 0 : 1)}\" size=\"{(i is FileInfo f ? f.Length : 0)}\" ctime=\"{i.CreationTime.ToOADate()}\" mtime=\"{i.LastWriteTime.ToOADate()}\" atime=\"{i.LastAccessTime.ToOADate()}\"/>");
                xml = sb.Append("</directory_list>").ToString();
            });
            return xml;
        }

        /// <summary>Copies files (a folder's whole tree when from is a folder), counting the bytes into the state.</summary>
        static int Transfer(HandleRef h, string from, string to, string local, string remote, bool folder, ref int index, bool asynchronous)
        {
            var st = new NfsLoadState { ip = C(h).Server, port = C(h).Port, local_path = local, remote_path = remote, batch = folder };
            index = Interlocked.Increment(ref s_lastIndex);
            st.id = (uint)index;
            if (folder) { st.folderLocalPath = local; st.folderRemotePath = remote; }
            s_states[index] = st;
            var client = C(h);
            void run()
            {
                try
                {
                    if (folder ? !Directory.Exists(from) : !File.Exists(from)) throw new FileNotFoundException("No such file or directory: " + from);
                    var files = folder ? Directory.GetFiles(from, "*", SearchOption.AllDirectories) : new[] { from };
                    st.total_size = files.Sum(f => new FileInfo(f).Length);
                    var buf = new byte[81920];
                    foreach (var f in files)
                    {
                        string dest = folder ? Path.Combine(to, Path.GetRelativePath(from, f)) : to;
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest)));
                        using (var i = File.OpenRead(f))
                        using (var o = File.Create(dest))
                        {
                            int n;
                            while ((n = i.Read(buf, 0, buf.Length)) > 0)
                            {
                                o.Write(buf, 0, n);
                                st.complete_size += n;
                                st.percent = st.total_size == 0 ? 100 : st.complete_size * 100.0 / st.total_size;
                            }
                        }
                        st.childrenFileCompletedCount++;
                    }
                    st.percent = 100;
                }
                catch (Exception ex) { st.errnum = 1; st.error = ex.Message; }
            }
            if (asynchronous) { Task.Run(run); client.ErrNo = 0; client.ErrDesc = ""; return 0; }
            run();
            client.ErrNo = st.errnum; client.ErrDesc = st.error;
            return st.errnum;
        }

        public static IntPtr new_NFS_Cmd() => New(new NfsClient());
        public static void delete_NFS_Cmd(HandleRef h) => Free(h);
        public static IntPtr NFS_Cmd_Instance() => s_instance != IntPtr.Zero ? s_instance : (s_instance = new_NFS_Cmd());
        public static void NFS_Cmd_Release(HandleRef h)
        {
            if (h.Handle == IntPtr.Zero || h.Handle != s_instance) return;
            Free(h); s_instance = IntPtr.Zero;
        }
        /// <summary>The stand-in server asks for no password: the session is recorded as given.</summary>
        public static void NFS_Cmd_logIn(HandleRef h, string server, int port, string proxyInfo, string sessionId, string user, string pwd)
        {
            var c = C(h); c.Server = server; c.Port = port; c.SessionId = sessionId; c.User = user; c.ErrNo = 0; c.ErrDesc = "";
        }
        public static IntPtr NFS_Cmd_Dir(HandleRef h, string ip, int port, string u, string p, string path) => S(List(h, path, true));
        public static IntPtr NFS_Cmd_ListFile(HandleRef h, string ip, int port, string u, string p, string path) => S(List(h, path, false));
        public static IntPtr NFS_Cmd_ListDisk(HandleRef h, string ip, int port, string u, string p)
        {
            string xml = "";
            Do(h, () =>
            {
                Directory.CreateDirectory(Root);
                var d = new DriveInfo(Path.GetFullPath(Root));
                xml = $"<DiskInfoList><disk name=\"/\" totalSpace=\"{d.TotalSize}\" freeSpace=\"{d.AvailableFreeSpace}\"/></DiskInfoList>";
            });
            return S(xml);
        }
        public static int NFS_Cmd_delFile(HandleRef h, string ip, int port, string u, string p, string file) => Do(h, () =>
        {
            if (!File.Exists(Local(file))) throw new FileNotFoundException("No such file or directory: " + file);
            File.Delete(Local(file));
        });
        public static int NFS_Cmd_renameFile(HandleRef h, string ip, int port, string u, string p, string oldName, string newName) => Do(h, () => File.Move(Local(oldName), Local(newName)));
        public static int NFS_Cmd_renameFolder(HandleRef h, string ip, int port, string u, string p, string oldName, string newName) => Do(h, () => Directory.Move(Local(oldName), Local(newName)));
        public static int NFS_Cmd_mk__SWIG_0(HandleRef h, string ip, int port, string u, string p, string path, bool batch) => Do(h, () => Directory.CreateDirectory(Local(path)));
        public static int NFS_Cmd_mk__SWIG_1(HandleRef h, string ip, int port, string u, string p, string path) => NFS_Cmd_mk__SWIG_0(h, ip, port, u, p, path, false);
        public static int NFS_Cmd_rm(HandleRef h, string ip, int port, string u, string p, string path) => Do(h, () =>
        {
            string l = Local(path);
            if (Directory.Exists(l)) Directory.Delete(l, true);
            else if (File.Exists(l)) File.Delete(l);
            else throw new DirectoryNotFoundException("No such file or directory: " + path);
        });
        public static int NFS_Cmd_copy(HandleRef h, string ip, int port, string u, string p, string from, string to) => Do(h, () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Local(to))));
            File.Copy(Local(from), Local(to), true);
        });
        public static int NFS_Cmd_copyFolder(HandleRef h, string ip, int port, string u, string p, string from, string to)
        {
            int i = 0;
            return Transfer(h, Local(from), Local(to), from, to, true, ref i, false);
        }
        public static int NFS_Cmd_folderSize(HandleRef h, string ip, int port, string u, string p, string path, ref IntPtr val)
        {
            long size = 0;
            int r = Do(h, () => size = new DirectoryInfo(Local(path)).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length));
            Marshal.FreeHGlobal(val);
            val = S(r == 0 ? size.ToString() : "");
            return r;
        }
        public static void NFS_Cmd_getSpace(HandleRef h, string ip, int port, string u, string p, string path) => Do(h, () =>
        {
            if (!Directory.Exists(Local(path))) throw new DirectoryNotFoundException("No such file or directory: " + path);
        });

        public static int NFS_Cmd_upload__SWIG_0(HandleRef h, string ip, int port, string u, string p, string local, string remote, ref int index, bool asynchronous)
            => Transfer(h, local, Local(remote), local, remote, false, ref index, asynchronous);
        public static int NFS_Cmd_upload__SWIG_1(HandleRef h, string ip, int port, string u, string p, string local, string remote, ref int index)
            => NFS_Cmd_upload__SWIG_0(h, ip, port, u, p, local, remote, ref index, false);
        public static int NFS_Cmd_download__SWIG_0(HandleRef h, string ip, int port, string u, string p, string remote, string localFolder, string localFileName, ref int index, bool asynchronous)
        {
            string local = Path.Combine(localFolder ?? "", string.IsNullOrEmpty(localFileName) ? Path.GetFileName(Local(remote)) : localFileName);
            return Transfer(h, Local(remote), local, local, remote, false, ref index, asynchronous);
        }
        public static int NFS_Cmd_download__SWIG_1(HandleRef h, string ip, int port, string u, string p, string remote, string localFolder, string localFileName, ref int index)
            => NFS_Cmd_download__SWIG_0(h, ip, port, u, p, remote, localFolder, localFileName, ref index, false);
        public static int NFS_Cmd_downLoadFolder__SWIG_0(HandleRef h, string ip, int port, string u, string p, string remote, string local, ref int index, bool asynchronous, int finishedFileCount)
            => Transfer(h, Local(remote), local, local, remote, true, ref index, asynchronous);
        public static int NFS_Cmd_downLoadFolder__SWIG_1(HandleRef h, string ip, int port, string u, string p, string remote, string local, ref int index, bool asynchronous)
            => NFS_Cmd_downLoadFolder__SWIG_0(h, ip, port, u, p, remote, local, ref index, asynchronous, 0);
        public static int NFS_Cmd_downLoadFolder__SWIG_2(HandleRef h, string ip, int port, string u, string p, string remote, string local, ref int index)
            => NFS_Cmd_downLoadFolder__SWIG_0(h, ip, port, u, p, remote, local, ref index, false, 0);
        public static int NFS_Cmd_upLoadFolder__SWIG_0(HandleRef h, string ip, int port, string u, string p, string local, string remote, ref int index, bool asynchronous, int finishedFileCount)
            => Transfer(h, local, Local(remote), local, remote, true, ref index, asynchronous);
        public static int NFS_Cmd_upLoadFolder__SWIG_1(HandleRef h, string ip, int port, string u, string p, string local, string remote, ref int index, bool asynchronous)
            => NFS_Cmd_upLoadFolder__SWIG_0(h, ip, port, u, p, local, remote, ref index, asynchronous, 0);
        public static int NFS_Cmd_upLoadFolder__SWIG_2(HandleRef h, string ip, int port, string u, string p, string local, string remote, ref int index)
            => NFS_Cmd_upLoadFolder__SWIG_0(h, ip, port, u, p, local, remote, ref index, false, 0);

        public static int NFS_Cmd_GetErrorNumber(HandleRef h) => C(h).ErrNo;
        public static IntPtr NFS_Cmd_GetLastError1(HandleRef h) => S(C(h).ErrDesc);
        /// <summary>Transfers run inside this process, so there is no data port of their own.</summary>
        public static int NFS_Cmd_GetDataPort(HandleRef h) => C(h).Port;
        /// <summary>The state of transfer index; the client keeps owning it.</summary>
        public static IntPtr NFS_Cmd_GetLoadState(HandleRef h, int index)
        {
            if (!s_states.TryGetValue(index, out var st)) return IntPtr.Zero;
            lock (st) { if (st.handle == IntPtr.Zero) st.handle = New(st); }
            return st.handle;
        }

        public static IntPtr new_ClCLSS(string ip, int port, string local, string remote, int mode, bool batch)
            => New(new NfsLoadState { ip = ip, port = port, local_path = local, remote_path = remote, mode = mode, batch = batch });
        public static void delete_ClCLSS(HandleRef h) => Free(h);
        public static void ClCLSS_ip_set(HandleRef h, string v) => L(h).ip = v;
        public static IntPtr ClCLSS_ip_get(HandleRef h) => S(L(h).ip);
        public static void ClCLSS_local_path_set(HandleRef h, string v) => L(h).local_path = v;
        public static IntPtr ClCLSS_local_path_get(HandleRef h) => S(L(h).local_path);
        public static void ClCLSS_remote_path_set(HandleRef h, string v) => L(h).remote_path = v;
        public static IntPtr ClCLSS_remote_path_get(HandleRef h) => S(L(h).remote_path);
        public static void ClCLSS_port_set(HandleRef h, int v) => L(h).port = v;
        public static int ClCLSS_port_get(HandleRef h) => L(h).port;
        public static void ClCLSS_mode_set(HandleRef h, int v) => L(h).mode = v;
        public static int ClCLSS_mode_get(HandleRef h) => L(h).mode;
        public static void ClCLSS_error_set(HandleRef h, string v) => L(h).error = v;
        public static IntPtr ClCLSS_error_get(HandleRef h) => S(L(h).error);
        public static void ClCLSS_errnum_set(HandleRef h, int v) => L(h).errnum = v;
        public static int ClCLSS_errnum_get(HandleRef h) => L(h).errnum;
        public static void ClCLSS_percent_set(HandleRef h, double v) => L(h).percent = v;
        public static double ClCLSS_percent_get(HandleRef h) => L(h).percent;
        public static void ClCLSS_id_set(HandleRef h, uint v) => L(h).id = v;
        public static uint ClCLSS_id_get(HandleRef h) => L(h).id;
        public static void ClCLSS_batch_set(HandleRef h, bool v) => L(h).batch = v;
        public static bool ClCLSS_batch_get(HandleRef h) => L(h).batch;
        public static void ClCLSS_total_size_set(HandleRef h, long v) => L(h).total_size = v;
        public static long ClCLSS_total_size_get(HandleRef h) => L(h).total_size;
        public static void ClCLSS_complete_size_set(HandleRef h, long v) => L(h).complete_size = v;
        public static long ClCLSS_complete_size_get(HandleRef h) => L(h).complete_size;
        public static void ClCLSS_childrenFileCompletedCount_set(HandleRef h, int v) => L(h).childrenFileCompletedCount = v;
        public static int ClCLSS_childrenFileCompletedCount_get(HandleRef h) => L(h).childrenFileCompletedCount;
        public static void ClCLSS_folderLocalPath_set(HandleRef h, string v) => L(h).folderLocalPath = v;
        public static IntPtr ClCLSS_folderLocalPath_get(HandleRef h) => S(L(h).folderLocalPath);
        public static void ClCLSS_folderRemotePath_set(HandleRef h, string v) => L(h).folderRemotePath = v;
        public static IntPtr ClCLSS_folderRemotePath_get(HandleRef h) => S(L(h).folderRemotePath);
    }
}
