/*
 * Wraps the LibWrapper native calls in instance methods: each prepares an error buffer, makes the
 * call and turns the returned error pointer into text with LibWrapper.Str. Results are left in the
 * public errNumber and errDescription fields for the caller to read after a failed call.
 * errDescription is not cleared on success, so it can still hold an older message. Some methods
 * pass errNumber straight to the native call, while others use a local errNum and leave the field
 * unchanged. Overloads that take int isLocal and isWeb treat only 1 as true.
 */
using System.Runtime.InteropServices;
using System;

public class cESDBWrapperReg
{
    /// <summary>
    /// Written after a failed call (errNum != 0 for the pointer-returning methods); D6D7BD26 and
    /// FD40978D set it after every call.
    /// </summary>
    public String errDescription;
    /// <summary>
    /// Filled by A1F34FD4, the int-flag B2F8176, D26C4CC2, D6D7BD26 and F0A1F4, which pass it by
    /// ref, and by FD40978D; the other methods keep their code in a local.
    /// </summary>
    public Int32 errNumber;

    public IntPtr D7BD26C4C2(String server, int port, String proxyInfo, String db, String token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, String language, String sesId, String clnVersion, out int w, out int h)
    {
        Int32 errNum = 0;
        String tempFrom = "";
        // StringToHGlobalUni of an empty string allocates only the 2-byte terminator; the native
        // call receives this pointer and may replace it.
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);


        IntPtr r = LibWrapper.D7BD26C4C2(server, port, proxyInfo, db, token, DBMSType, dbDriverType,
                                  isLocal, isWeb, language,
                                    sesId, clnVersion, out w, out h, ref errNum, ref tempTo);

        // This method returns a pointer, so errNum decides failure, and errNumber itself is not
        // updated.
        if (errNum != 0)
            this.errDescription = LibWrapper.Str(tempTo);

        return r;
    }

    public IntPtr D7BD26C4C3(String server, int port, String proxyInfo, String db, String token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, String language, String sesId, String clnVersion, out int w, out int h, out int size)
    {
        Int32 errNum = 0;
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);


        IntPtr r = LibWrapper.D7BD26C4C3(server, port, proxyInfo, db, token, DBMSType, dbDriverType,
                                  isLocal, isWeb, language,
                                    sesId, clnVersion, out w, out h, out size, ref errNum, ref tempTo);

        // As in D7BD26C4C2, errNum decides failure and errNumber keeps its old value.
        if (errNum != 0)
            this.errDescription = LibWrapper.Str(tempTo);

        return r;
    }

    public bool A1F34FD4(String server, int port, String db, String token, int dbmsType, int dbDriverType, int isLocal, int isWeb, String sesId, String clnVersion, out int feature, out int un, out int licType)
    {
        // The out values go through locals because the native signature needs ref arguments; they
        // are copied out even when the call fails.
        Int32 t1 = 0;
        Int32 t2 = 0;
        Int32 t3 = 0;
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);

        // Only 1 maps to true for isLocal and isWeb; 2, for example, becomes false.
        bool r = LibWrapper.A1F34FD4(server, port, db, token, dbmsType, dbDriverType, (isLocal == 1), (isWeb == 1), sesId, clnVersion, ref t1, ref t2, ref t3, ref this.errNumber, ref tempTo);

        feature = t1;
        un = t2;
        licType = t3;

        // errNumber was filled by ref during the call, so both fields are current after a failure.
        if (!r)
            this.errDescription = LibWrapper.Str(tempTo);

        return r;
    }

    public bool B2F8176(String server, int port, String db, String token, int dbmsType, int dbDriverType, int isLocal, int isWeb, String sesId, String clnVersion)
    {
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);

        bool r = LibWrapper.B2F8176(server, port, db, token, dbmsType, dbDriverType, (isLocal == 1), (isWeb == 1), sesId, clnVersion, ref this.errNumber, ref tempTo);

        if (!r)
            this.errDescription = LibWrapper.Str(tempTo);

        return r;
    }

    public bool D26C4CC2(String server, int port, String proxyInfo, String db, String token, int dbmsType, int dbDriverType, int isLocal, int isWeb, String lang)
    {
        // 200 spaces give a 402-byte buffer, 201 UTF-16 characters with the terminator, instead of
        // the 2 bytes the other methods pass.
        String tempFrom = new String(' ', 200);
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);  // 默认值

        bool r = LibWrapper.D26C4CC2(server, port, proxyInfo, db, token, dbmsType, dbDriverType, (isLocal == 1), (isWeb == 1), lang, ref this.errNumber, ref tempTo);
        if (!r)
            this.errDescription = LibWrapper.Str(tempTo);
        return r;
    }

    internal bool D6D7BD26(out Int32 i1, out Int32 i2, out Int32 i3)
    {
        Int32 t1 = 0;
        Int32 t2 = 0;
        Int32 t3 = 0;
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);

        bool r = LibWrapper.D6D7BD26(ref t1, ref t2, ref t3, ref this.errNumber, ref tempTo);

        i1 = t1;
        i2 = t2;
        i3 = t3;
        // Converted after every call, whether it succeeded or not.
        this.errDescription = LibWrapper.Str(tempTo);
        return r;

    }

    internal bool F0A1F4(string serverIniInfo, string sDb, string clnVersion, out string sInfo)
    {
        String tempFrom = "";
        String tempInfo = "";

        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);
        // A second empty buffer is prepared for info in the same way as for errDesc.
        IntPtr tempInfoPtr = Marshal.StringToHGlobalUni(tempInfo);

        bool r = LibWrapper.F0A1F4(serverIniInfo, sDb, clnVersion, ref tempInfoPtr, ref this.errNumber, ref tempTo);
        if (!r)
            this.errDescription = LibWrapper.Str(tempTo);

        // sInfo is read whether the call succeeded or not.
        sInfo = LibWrapper.Str(tempInfoPtr);
        return r;
    }

    internal String FD40978D(String sSes)
    {
        Int32 errNum = 0;
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);


        // The returned pointer is converted to text before either error field is written.
        String result = LibWrapper.Str(LibWrapper.FD40978D(sSes, ref errNum, ref tempTo));

        // Both fields are overwritten after every call, unlike the bool methods, which write only
        // the description and only on failure.
        this.errNumber = errNum;
        this.errDescription = LibWrapper.Str(tempTo);

        return result;
    }


    /// <summary>
    /// Calls the same native function as the int-flag overload but takes bool flags directly and
    /// does not update errNumber.
    /// </summary>
    public bool B2F8176(String server, int port, string db, string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, string sesId, string clnVersion)
    {
        Int32 errNum = 0;
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);

        bool r = LibWrapper.B2F8176(server, port, db, token, DBMSType, dbDriverType, isLocal, isWeb, sesId, clnVersion, ref errNum, ref tempTo);
        if (!r)
            this.errDescription = LibWrapper.Str(tempTo);
        return r;
    }

    /// <summary>
    /// handle1 and handle2 pass straight through to the native call.
    /// </summary>
    public bool D7BD26C4C(String server, int port, String proxyInfo, String db, String token, Int32 DBMSType, Int32 dbDriverType, bool isLocal, bool isWeb, String language, String sesId, String clnVersion, Int32 handle1, Int32 handle2)
    {
        Int32 errNum = 0;
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);

        bool r = LibWrapper.D7BD26C4C(server, port, proxyInfo, db, token, DBMSType, dbDriverType,
                                     isLocal, isWeb, language,
                                        sesId, clnVersion, handle1, handle2, ref errNum, ref tempTo);

        if (!r)
            this.errDescription = LibWrapper.Str(tempTo);
        return r;

    }



    /// <summary>
    /// Forwards every argument unchanged; only the description is kept on failure.
    /// </summary>
    public bool CC241(String name, bool unlimited, Int32 userNum, String contract, String tel, String fax, String email, String address, String zipcode, String remark, bool isCluster, String cax, String version, Int32 feature, String fileFullPath)
    {
        Int32 errNum = 0;
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);

        bool r = LibWrapper.CC241(name, unlimited, userNum, contract, tel, fax, email, address, zipcode, remark, isCluster, cax, version, feature, fileFullPath, ref errNum, ref tempTo);

        if (!r)
            this.errDescription = LibWrapper.Str(tempTo);
        return r;
    }

    public bool BD26C4(String fileFullPath)
    {
        Int32 errNum = 0;
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);

        // As in CC241, the error code stays in a local and only the description reaches the
        // fields.
        bool r = LibWrapper.BD26C4(fileFullPath, ref errNum, ref tempTo);

        if (!r)
            this.errDescription = LibWrapper.Str(tempTo);
        return r;
    }

    public bool A1F34FD()
    {
        Int32 errNum = 0;
        String tempFrom = "";
        IntPtr tempTo = Marshal.StringToHGlobalUni(tempFrom);

        // Passes only the error slots to the native call.
        bool r = LibWrapper.A1F34FD(ref errNum, ref tempTo);

        if (!r)
            this.errDescription = LibWrapper.Str(tempTo);
        return r;
    }
}
