/*
 * Declares the P/Invoke entry points of the native ESDBWrapper library, with strings marshalled as
 * UTF-16 because of CharSet.Unicode. Every function except FreeWCharBuffer reports errors through
 * a ref errNum and a ref errDesc pointer. Most of them return bool for success, while FD40978D,
 * D7BD26C4C2 and D7BD26C4C3 return a raw pointer instead. cESDBWrapperReg calls these and turns
 * the error pointer into text.
 */
using System;
using System.Runtime.InteropServices;

class LibWrapper
{

    /// <summary>
    /// [In, Out] ref IntPtr lets the native side read the pointer passed in and hand back a
    /// different one, so the caller must read errDesc after the call, not the pointer it sent.
    /// </summary>
    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool CC241(String name, bool unlimited, Int32 userNum, String contract, String tel, String fax, String email, String address, String zipcode, String remark, bool isCluster, String cax, String version, Int32 feature, String fileFullPath, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    /// <summary>
    /// Under P/Invoke, bool parameters and returns are marshalled by default as a 4-byte Win32
    /// BOOL.
    /// </summary>
    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool BD26C4CC(ref Int32 feature, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    /// <summary>
    /// info is passed the same way as errDesc, so the native side can return a second string
    /// through it.
    /// </summary>
    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool F0A1F4(String serverIniInfo, String db, String clnVersion, [In, Out] ref IntPtr info, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    /// <summary>
    /// Returns a pointer instead of bool, so a failure can only be seen through errNum.
    /// </summary>
    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern IntPtr FD40978D(String ses, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool BD26C4(String fileFullPath, ref Int32 errNum, [In, Out] ref IntPtr errDesc);
    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool FD40978(String server, Int32 port, String proxyInfo, String db, String token, Int32 DBMSType, Int32 dbDriverType, bool isLocal, bool isWeb, String language, String sesId, String clnVersion, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    /// <summary>
    /// feature, un and licType are ref, so the native call can write values back, and C# requires
    /// the caller to initialise them first.
    /// </summary>
    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool A1F34FD4(String server, Int32 port, String db, String token, Int32 DBMSType, Int32 dbDriverType, bool isLocal, bool isWeb, String sesId, String clnVersion, ref Int32 feature, ref Int32 un, ref Int32 licType, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool D6D7BD26(ref Int32 i1, ref Int32 i2, ref Int32 i3, ref Int32 errNum, [In, Out] ref IntPtr errDesc);


    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool B2F8176(String server, Int32 port, String db, String token, Int32 DBMSType, Int32 dbDriverType, bool isLocal, bool isWeb, String sesId, String clnVersion, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool D26C4CC2(String server, Int32 port, String proxyInfo, String db, String token, Int32 DBMSType, Int32 dbDriverType, bool isLocal, bool isWeb, String language, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool A1F34FD(ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool D7BD26C4C(String server, Int32 port, String proxyInfo, String db, String token, Int32 DBMSType, Int32 dbDriverType, bool isLocal, bool isWeb, String language, String sesId, String clnVersion, Int32 handle1, Int32 handle2, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    /// <summary>
    /// Returns a pointer instead of bool; w and h are out parameters that only the native side
    /// writes.
    /// </summary>
    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern IntPtr D7BD26C4C2(String server, Int32 port, String proxyInfo, String db, String token, Int32 DBMSType, Int32 dbDriverType, bool isLocal, bool isWeb, String language, String sesId, String clnVersion, out Int32 w, out Int32 h, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    /// <summary>
    /// Takes the same arguments as D7BD26C4C2 plus one more out value, size.
    /// </summary>
    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern IntPtr D7BD26C4C3(String server, Int32 port, String proxyInfo, String db, String token, Int32 DBMSType, Int32 dbDriverType, bool isLocal, bool isWeb, String language, String sesId, String clnVersion, out Int32 w, out Int32 h, out Int32 size, ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    /// <summary>
    /// Takes only the error slots and no other input.
    /// </summary>
    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern bool GetErr(ref Int32 errNum, [In, Out] ref IntPtr errDesc);

    [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
    public static extern void FreeWCharBuffer(IntPtr v);
}
