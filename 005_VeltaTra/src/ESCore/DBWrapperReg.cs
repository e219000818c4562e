/*
 * Declares the native entry points of the ESDBWrapper library and wraps them in cESDBWrapperReg,
 * which turns each native result into a return value plus two public fields, errNumber and
 * errDescription. Every wrapper allocates a Unicode HGlobal string and passes the pointer by ref
 * as errDesc, so the native side may write into it or replace it. The wrapper then reads the text
 * back with Marshal.PtrToStringUni. Callers check the returned bool or pointer first and then read
 * the error fields on the same instance, because those fields keep whatever the latest call left
 * in them. DBPub separately maps system-field enum values to fixed column names.
 */
using System;
using System.Runtime.InteropServices;
using CLDBCommon;

namespace ESCore
{
    /// <summary>
    /// Raw native signatures. Every string argument is marshalled as a UTF-16 pointer. Every
    /// function except FreeWCharBuffer reports errors through a trailing errNum and errDesc pair,
    /// where errDesc is an in/out pointer.
    /// </summary>
    class LibWrapper
    {
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool CC241([MarshalAs(UnmanagedType.LPWStr)] string name, bool unlimited, int userNum, [MarshalAs(UnmanagedType.LPWStr)] string contract, [MarshalAs(UnmanagedType.LPWStr)] string tel, [MarshalAs(UnmanagedType.LPWStr)] string fax, [MarshalAs(UnmanagedType.LPWStr)] string email, [MarshalAs(UnmanagedType.LPWStr)] string address, [MarshalAs(UnmanagedType.LPWStr)] string zipcode, [MarshalAs(UnmanagedType.LPWStr)] string remark, bool isCluster, [MarshalAs(UnmanagedType.LPWStr)] string cax, [MarshalAs(UnmanagedType.LPWStr)] string version, int feature, [MarshalAs(UnmanagedType.LPWStr)] string fileFullPath, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool BD26C4CC(ref int feature, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool F0A1F4([MarshalAs(UnmanagedType.LPWStr)] string serverIniInfo, [MarshalAs(UnmanagedType.LPWStr)] string db, [MarshalAs(UnmanagedType.LPWStr)] string clnVersion, [In] [Out] ref IntPtr info ,ref int errNum, [In] [Out] ref IntPtr errDesc);
        /// <summary>
        /// Returns a native wide-string pointer instead of a bool; the managed wrapper converts it
        /// with PtrToStringUni.
        /// </summary>
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern IntPtr FD40978D([MarshalAs(UnmanagedType.LPWStr)] string ses, ref int errNum, [In] [Out] ref IntPtr errDesc);
        
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool BD26C4([MarshalAs(UnmanagedType.LPWStr)] string fileFullPath, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool FD40978([MarshalAs(UnmanagedType.LPWStr)] string server, int port, [MarshalAs(UnmanagedType.LPWStr)] string proxyInfo, [MarshalAs(UnmanagedType.LPWStr)] string db, [MarshalAs(UnmanagedType.LPWStr)] string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, [MarshalAs(UnmanagedType.LPWStr)] string language,
            [MarshalAs(UnmanagedType.LPWStr)] string sesId, [MarshalAs(UnmanagedType.LPWStr)] string clnVersion, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool A1F34FD4([MarshalAs(UnmanagedType.LPWStr)] string server, int port,[MarshalAs(UnmanagedType.LPWStr)] string db, [MarshalAs(UnmanagedType.LPWStr)] string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, [MarshalAs(UnmanagedType.LPWStr)] string sesId, [MarshalAs(UnmanagedType.LPWStr)] string clnVersion,ref int feature, ref int un,ref int licType, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool ESLMWRegister2([MarshalAs(UnmanagedType.LPWStr)] string server, int port, [MarshalAs(UnmanagedType.LPWStr)] string db, [MarshalAs(UnmanagedType.LPWStr)] string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, [MarshalAs(UnmanagedType.LPWStr)] string sesId, [MarshalAs(UnmanagedType.LPWStr)] string clnVersion, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool D6D7BD26(ref int i1, ref int i2, ref int i3, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool B2F8176([MarshalAs(UnmanagedType.LPWStr)] string server, int port, [MarshalAs(UnmanagedType.LPWStr)] string db, [MarshalAs(UnmanagedType.LPWStr)] string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, [MarshalAs(UnmanagedType.LPWStr)] string sesId, [MarshalAs(UnmanagedType.LPWStr)] string clnVersion, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool D26C4CC2([MarshalAs(UnmanagedType.LPWStr)] string server, int port, [MarshalAs(UnmanagedType.LPWStr)] string proxyInfo, [MarshalAs(UnmanagedType.LPWStr)] string db, [MarshalAs(UnmanagedType.LPWStr)] string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, [MarshalAs(UnmanagedType.LPWStr)] string language, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool A1F34FD(ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool D7BD26C4C([MarshalAs(UnmanagedType.LPWStr)] string server, int port, [MarshalAs(UnmanagedType.LPWStr)] string proxyInfo, [MarshalAs(UnmanagedType.LPWStr)] string db, [MarshalAs(UnmanagedType.LPWStr)] string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, [MarshalAs(UnmanagedType.LPWStr)] string language,
            [MarshalAs(UnmanagedType.LPWStr)] string sesId, [MarshalAs(UnmanagedType.LPWStr)] string clnVersion, int handle1, int handle2, ref int errNum, [In] [Out] ref IntPtr errDesc);
        /// <summary>
        /// Returns a native pointer together with two out integers, w and h. D7BD26C4C3 below adds
        /// a third out integer, size.
        /// </summary>
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern IntPtr D7BD26C4C2([MarshalAs(UnmanagedType.LPWStr)] string server, int port, [MarshalAs(UnmanagedType.LPWStr)] string proxyInfo, [MarshalAs(UnmanagedType.LPWStr)] string db, [MarshalAs(UnmanagedType.LPWStr)] string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, [MarshalAs(UnmanagedType.LPWStr)] string language,
            [MarshalAs(UnmanagedType.LPWStr)] string sesId, [MarshalAs(UnmanagedType.LPWStr)] string clnVersion, out int w, out int h, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern IntPtr D7BD26C4C3([MarshalAs(UnmanagedType.LPWStr)] string server, int port, [MarshalAs(UnmanagedType.LPWStr)] string proxyInfo, [MarshalAs(UnmanagedType.LPWStr)] string db, [MarshalAs(UnmanagedType.LPWStr)] string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, [MarshalAs(UnmanagedType.LPWStr)] string language,
            [MarshalAs(UnmanagedType.LPWStr)] string sesId, [MarshalAs(UnmanagedType.LPWStr)] string clnVersion, out int w, out int h, out int size, ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern bool GetErr(ref int errNum, [In] [Out] ref IntPtr errDesc);
        [DllImport("ESDBWrapper", CharSet = CharSet.Unicode)]
        public static extern void FreeWCharBuffer(IntPtr v);

    }
    /// <summary>
    /// Reports failures through public fields rather than exceptions, so a caller must read
    /// errNumber and errDescription on the same instance right after a false or pointer result.
    /// </summary>
    public class cESDBWrapperReg
    {
        /// <summary>
        /// Text read from the native error buffer. Most wrappers write it only on failure, so after
        /// a success it can still hold an earlier message. D6D7BD26 and FD40978D overwrite it on
        /// every call.
        /// </summary>
        public String errDescription;
        /// <summary>
        /// A6D7BD26, ESLMWRegister2, D26C4CC2, D6D7BD26, F0A1F4 and the int-flag B2F8176 pass this
        /// field itself by ref, so every call updates it. FD40978D copies a local into it, A1F34FD
        /// copies a local only on failure, and the remaining wrappers keep the code in a local.
        /// </summary>
        public Int32 errNumber;

        /// <summary>
        /// The result is a pointer, not a bool, so failure is detected from a nonzero native error
        /// number. The out values w and h come straight from the native call.
        /// </summary>
        public IntPtr D7BD26C4C2(String server, int port, string proxyInfo, String db, String token, int DBMSType, int dbDriverType, bool isLocal, Boolean isWeb, String language, String sesId, String clnVersion, out int w, out int h)
        {
            int errNum = 0;

            // Seeds errDesc with a freshly allocated empty Unicode string so the native code
            // receives a valid pointer. Because it is passed by ref, the text read afterwards is
            // whatever the pointer holds once the call returns.
            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.D7BD26C4C2(server, port, proxyInfo, db, token, DBMSType, dbDriverType, isLocal, isWeb, language, sesId, clnVersion, out w, out h, ref errNum, ref errDesc);
            if (errNum != 0)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }


        /// <summary>
        /// Works like D7BD26C4C2 but also passes through the native out value size.
        /// </summary>
        public IntPtr D7BD26C4C3(String server, int port, string proxyInfo, String db, String token, int DBMSType, int dbDriverType, bool isLocal, Boolean isWeb, String language, String sesId, String clnVersion, out int w, out int h, out int size)
        {
            int errNum = 0;

            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.D7BD26C4C3(server, port, proxyInfo, db, token, DBMSType, dbDriverType, isLocal, isWeb, language, sesId, clnVersion, out w, out h, out size,  ref errNum, ref errDesc);
            if (errNum != 0)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }
        /// <summary>
        /// isLocal and isWeb arrive as ints and become bools through == 1, so 1 gives true while 0,
        /// 2 or -1 give false. The three results are staged in locals because an unassigned out
        /// parameter cannot be passed to the native ref parameters.
        /// </summary>
        public bool A1F34FD4(String server, int port, String db, String token, int dbmsType, int dbDriverType, int isLocal, int isWeb, String sesId, String clnVersion, out int feature, out int un, out int licType)
        {
            int errNum = 0;
            int fea = 0;
            int lic_un = 0;
            int lic_type = 0;
            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.A1F34FD4(server, port, db, token, dbmsType, dbDriverType,  isLocal == 1, isWeb == 1, sesId, clnVersion, ref fea, ref lic_un,ref lic_type, ref errNumber, ref errDesc);
            // The outputs are copied even when rt is false, so the caller gets whatever the native
            // call left in them, or 0 if it wrote nothing.
            feature = fea;
            un = lic_un;
            licType = lic_type;
            if (rt == false)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }
        // The system administrator's registration check of the web login (UserController.SysAdminLogin).
        public bool ESLMWRegister2(String server, int port, String db, String token, int dbmsType, int dbDriverType, int isLocal, int isWeb, String sesId, String clnVersion)
        {
            // The error code goes straight into errNumber by ref; the description is read only on
            // a false result.
            IntPtr errDesc = Marshal.StringToHGlobalUni("");
            var rt = LibWrapper.ESLMWRegister2(server, port, db, token, dbmsType, dbDriverType, isLocal == 1, isWeb == 1, sesId, clnVersion, ref errNumber, ref errDesc);
            if (rt == false)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);
            }
            return rt;
        }
        /// <summary>
        /// Int-flag overload: isLocal and isWeb count as true only when they equal 1. A bool
        /// overload with the same name appears further down.
        /// </summary>
        public bool B2F8176(String server, int port, String db, String token, int dbmsType, int dbDriverType, int isLocal,int isWeb, String sesId, String clnVersion)
        {
            


            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.B2F8176(server, port, db, token, dbmsType, dbDriverType, isLocal == 1, isWeb == 1, sesId, clnVersion, ref errNumber, ref errDesc);
           
            if (rt == false)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }
        public bool D26C4CC2(String server, int port, string proxyInfo, String db, String token, int dbmsType, int dbDriverType, int isLocal, int isWeb, String lang)
        {
          


            // The description buffer starts as 200 spaces instead of an empty string, so if the
            // native side leaves it untouched, a failure yields 200 spaces in errDescription.
            IntPtr errDesc = Marshal.StringToHGlobalUni(new string(' ',200));


            var rt = LibWrapper.D26C4CC2(server, port, proxyInfo,db, token, dbmsType, dbDriverType, isLocal == 1, isWeb == 1, lang, ref errNumber, ref errDesc);
            if (rt == false)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }
        /// <summary>
        /// Takes no inputs and returns three integers through staged locals. errDescription is read
        /// on every call, so after a success it may be an empty string.
        /// </summary>
        internal bool D6D7BD26(out int i1, out int i2, out int i3)
        {
            int i_1 = 0;
            int i_2 = 0;
            int i_3 = 0;
            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.D6D7BD26( ref i_1, ref i_2, ref i_3, ref errNumber, ref errDesc);
            i1= i_1;
            i2= i_2;
            i3= i_3;
                errDescription = Marshal.PtrToStringUni(errDesc);

            return rt;
        }
        /// <summary>
        /// Uses two native string pointers: the one named errDesc carries the information text
        /// returned through sInfo, and errErr carries the error description.
        /// </summary>
        internal bool F0A1F4(string serverIniInfo,string sDb,string clnVersion,out string sInfo)
        {
            string sData="";
            string sErr = "";
            IntPtr errDesc = Marshal.StringToHGlobalUni(sData);
            IntPtr errErr = Marshal.StringToHGlobalUni(sErr);
           
            bool rt = LibWrapper.F0A1F4(serverIniInfo, sDb,clnVersion,ref errDesc, ref errNumber, ref errErr);
          
            if(rt == false)
            {
                errDescription = Marshal.PtrToStringUni(errErr);
            }
            // sInfo is read whether or not the call succeeded.
            sInfo = Marshal.PtrToStringUni(errDesc);
            return rt;
        }

        /// <summary>
        /// Returns the native string result, or null when the native pointer is IntPtr.Zero. Both
        /// the error code and the description are refreshed on every call.
        /// </summary>
        internal string FD40978D(string sSes)
        {
            IntPtr errDesc = Marshal.StringToHGlobalUni("");

            int er=0;
            var rt=LibWrapper.FD40978D(sSes,ref er,ref errDesc);
            errNumber = er;
                errDescription = Marshal.PtrToStringUni(errDesc);

            return Marshal.PtrToStringUni(rt);
        }

        /// <summary>
        /// Bool overload of B2F8176: the flags pass through unchanged, the error code stays in a
        /// local, and only the description is recorded on failure.
        /// </summary>
        public bool B2F8176(String server, int port, String db, String token, int DBMSType, int dbDriverType, bool isLocal, Boolean isWeb, String sesId, String clnVersion)
        {
            int errNum = 0;
            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.B2F8176(server, port, db, token, DBMSType, dbDriverType, isLocal, isWeb, sesId, clnVersion, ref errNum, ref errDesc);
            if (rt == false)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }
        /// <summary>
        /// Passes the two integer handles through unchanged along with the connection values; only
        /// the description is recorded on failure.
        /// </summary>
        public bool D7BD26C4C(String server, int port, string proxyInfo, String db, String token, int DBMSType, int dbDriverType, bool isLocal, Boolean isWeb, String language, String sesId, String clnVersion, int handle1, int handle2)
        {
            int errNum = 0;
            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.D7BD26C4C(server, port, proxyInfo, db, token, DBMSType, dbDriverType, isLocal, isWeb, language, sesId, clnVersion, handle1, handle2, ref errNum, ref errDesc);
            if (rt == false)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }
        /// <summary>
        /// Forwards the contact strings, user count, flags, feature value and a file path to the
        /// native call as they are, recording only the description on failure.
        /// </summary>
        public bool CC241(String name, bool unlimited, int userNum, String contract, String tel, String fax, String email, String address, String zipcode, String remark, Boolean isCluster, String cax, String version, int feature, String fileFullPath)
        {
            int errNum = 0;
            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.CC241(name, unlimited, userNum, contract,tel, fax, email, address, zipcode,remark, isCluster,cax, version, feature, fileFullPath, ref errNum, ref errDesc);
            if (rt == false)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }
        /// <summary>
        /// Sends only a file path; on failure, errDescription gets the native text and errNumber is
        /// left unchanged.
        /// </summary>
        public bool BD26C4(String fileFullPath)
        {
            int errNum = 0;
            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.BD26C4(fileFullPath, ref errNum, ref errDesc);
            if (rt == false)
            {
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }
        /// <summary>
        /// Takes no inputs and, on failure, copies the local error code into errNumber as well as
        /// reading the description.
        /// </summary>
        public bool A1F34FD()
        {
            int errNum = 0;
            IntPtr errDesc = Marshal.StringToHGlobalUni("");


            var rt = LibWrapper.A1F34FD(ref errNum, ref errDesc);
            if (rt == false)
            {
                errNumber = errNum;
                errDescription = Marshal.PtrToStringUni(errDesc);

            }
            return rt;
        }

       
    }
    /// <summary>
    /// Maps each CESEnum_SysFld value to the fixed column name used for that system field.
    /// </summary>
    public static class DBPub
    {
        /// <summary>
        /// Unlisted enum values fall to the else branch and return an empty string. For example,
        /// sysChanged yields ExcelServerCHG, and sysRtId yields ExcelServerRTID.
        /// </summary>
        public static string GetSysFldName(CESEnum_SysFld fldName)
        {
            String rt = "";
            if (fldName == CESEnum_SysFld.sysRcId)//主键
            {
                rt = "ExcelServerRCID";
            }
            else if (fldName == CESEnum_SysFld.sysWiId)//工作流
            {
                rt = "ExcelServerWIID";
            }
            else if (fldName == CESEnum_SysFld.sysRn)//记录名称
            {
                rt = "ExcelServerRN";
            }
            else if (fldName == CESEnum_SysFld.sysCn)//编号
            {
                rt = "ExcelServerCN";
            }
            else if (fldName == CESEnum_SysFld.sysRc1)//首字母拼音码
            {
                rt = "ExcelServerRC1";
            }
            else if (fldName == CESEnum_SysFld.sysChanged)
            {
                rt = "ExcelServerCHG";
            }
            else if (fldName == CESEnum_SysFld.sysRtId)
            {
                rt = "ExcelServerRTID";
            }
            else
            {
                rt = "";
            }
            return rt;
        }

    }


}
