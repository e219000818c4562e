/*
 * Declares P/Invoke entry points into the native ESDBWrapper library, all with CharSet.Unicode so
 * string arguments cross as UTF-16. Most return a bool and take an errNum and errDesc pair, which
 * the native side fills. Each declaration must match its native export's parameter order and types
 * exactly, because arguments are passed by position.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Static-only holder; nothing here keeps state between calls, so any pairing or ordering of calls
/// is up to the managed callers.
/// </summary>
class CoESDBWrapperPINVOKE {

    /// <summary>
    /// CC231 returns nothing and takes no errNum or errDesc, so its caller gets no status back from
    /// it.
    /// </summary>
    [DllImport("ESDBWrapper", EntryPoint="CC231", CharSet=CharSet.Unicode)]
    public static extern void CC231(string name, bool unlimited, int userNum, string contract, string tel, string fax, string email, string address, string zipcode, string remark, bool isCluster, string cax, string version, int feature);

    /// <summary>
    /// errDesc is a by-value IntPtr here, so the native side can write into the memory it points at
    /// but cannot hand back a different pointer; the caller must supply that memory.
    /// </summary>
    [DllImport("ESDBWrapper", EntryPoint="F34FD409", CharSet=CharSet.Unicode)]
    public static extern bool F34FD409(string fileFullPath, ref int errNum, [In][Out] IntPtr errDesc);

    /// <summary>
    /// errDesc is passed by ref, so the native side may replace the pointer itself and the caller
    /// must read the value left in errDesc after the call.
    /// </summary>
    [DllImport("ESDBWrapper", EntryPoint="BD26C4CC", CharSet=CharSet.Unicode)]
    public static extern bool BD26C4CC(ref int feature, ref int errNum, [In][Out] ref IntPtr errDesc);

    /// <summary>
    /// info and errDesc are both ref IntPtr outputs, so either may point at native memory after the
    /// call.
    /// </summary>
    [DllImport("ESDBWrapper", EntryPoint="F0A1F4", CharSet=CharSet.Unicode)]
    public static extern bool F0A1F4(string serverIniInfo, string db, string clnVersion, [In][Out] ref IntPtr info, ref int errNum, [In][Out] ref IntPtr errDesc);

    /// <summary>
    /// Returns a raw pointer instead of a bool, so the caller has no separate success flag and must
    /// judge the result from errNum or the pointer.
    /// </summary>
    [DllImport("ESDBWrapper", EntryPoint="FD40978D", CharSet=CharSet.Unicode)]
    public static extern IntPtr FD40978D(string ses, ref int errNum, [In][Out] ref IntPtr errDesc);

    [DllImport("ESDBWrapper", EntryPoint="BD26C4", CharSet=CharSet.Unicode)]
    public static extern bool BD26C4(string fileFullPath, ref int errNum, [In][Out] IntPtr errDesc);

    /// <summary>
    /// Its bool parameters, such as isLocal and isWeb, marshal as 4-byte Win32 BOOL by default, so
    /// the native export must declare them that way.
    /// </summary>
    [DllImport("ESDBWrapper", EntryPoint="FD40978", CharSet=CharSet.Unicode)]
    public static extern bool FD40978(string server, int port, string proxyInfo, string db, string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, string language, string sesId, string clnVersion, ref int errNum, [In][Out] IntPtr errDesc);

    /// <summary>
    /// feature, un and licType are ref ints, so values written natively come back in the caller's
    /// variables.
    /// </summary>
    [DllImport("ESDBWrapper", EntryPoint="A1F34FD4", CharSet=CharSet.Unicode)]
    public static extern bool A1F34FD4(string server, int port, string db, string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, string sesId, string clnVersion, ref int feature, ref int un, ref int licType, ref int errNum, [In][Out] IntPtr errDesc);

    [DllImport("ESDBWrapper", EntryPoint="D6D7BD26", CharSet=CharSet.Unicode)]
    public static extern bool D6D7BD26(ref int i1, ref int i2, ref int i3, ref int errNum, [In][Out] IntPtr errDesc);

    [DllImport("ESDBWrapper", EntryPoint="B2F8176", CharSet=CharSet.Unicode)]
    public static extern bool B2F8176(string server, int port, string db, string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, string sesId, string clnVersion, ref int errNum, [In][Out] IntPtr errDesc);

    [DllImport("ESDBWrapper", EntryPoint="D26C4CC2", CharSet=CharSet.Unicode)]
    public static extern bool D26C4CC2(string server, int port, string proxyInfo, string db, string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, string language, ref int errNum, [In][Out] IntPtr errDesc);

    [DllImport("ESDBWrapper", EntryPoint="A1F34FD", CharSet=CharSet.Unicode)]
    public static extern bool A1F34FD(ref int errNum, [In][Out] IntPtr errDesc);

    [DllImport("ESDBWrapper", EntryPoint="D7BD26C4C", CharSet=CharSet.Unicode)]
    public static extern bool D7BD26C4C(string server, int port, string proxyInfo, string db, string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, string language, string sesId, string clnVersion, int handle1, int handle2, ref int errNum, [In][Out] IntPtr errDesc);

    /// <summary>
    /// Like BD26C4CC, the native side may replace the errDesc pointer.
    /// </summary>
    [DllImport("ESDBWrapper", EntryPoint="GetErr", CharSet=CharSet.Unicode)]
    public static extern bool GetErr(ref int errNum, [In][Out] ref IntPtr errDesc);

    /// <summary>
    /// Takes a pointer and returns nothing.
    /// </summary>
    [DllImport("ESDBWrapper", EntryPoint="FreeWCharBuffer", CharSet=CharSet.Unicode)]
    public static extern void FreeWCharBuffer(IntPtr v);
    
}
