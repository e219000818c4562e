/*
 * Exposes native entry points for unmanaged callers. LoginOnServer reads four UTF-8 C strings,
 * runs the login through ESUserConnSvr1Repo and returns its error number. It also writes four
 * newly allocated UTF-8 strings through the caller's pointers: session id, session info,
 * deleted-session info and error text. These strings come from CoTaskMem, so the caller releases
 * each one with ESSm20_FreeString.
 */
using System.Runtime.InteropServices;

public class Exports
{
   [UnmanagedCallersOnly(EntryPoint = "TestFn")]
   public static int TestFn( int a, int b )
   {
      return a + b; 
   }

   [UnmanagedCallersOnly(EntryPoint = "ESSm20_LoginOnServer")]
   public static unsafe int LoginOnServer(nint loginInfo, nint clnIpConnected, nint serverComputerName, nint serverIniInfo, nint* pSesId, nint* pSesInfo, nint* pDelSession, nint* pErrDesc)
   {
      string _loginInfo = Marshal.PtrToStringUTF8(loginInfo);
      string _clnIpConnected = Marshal.PtrToStringUTF8(clnIpConnected);
      string _serverComputerName = Marshal.PtrToStringUTF8(serverComputerName);
      string _serverIniInfo = Marshal.PtrToStringUTF8(serverIniInfo);

      string _sessionId = "";
      string _sessionInfo = "";
      string _delSessionInfo = "";

      ESUserConnSvr1Repo _oUser = new ESUserConnSvr1Repo();
      string _errDesc = "";
      if (!_oUser.LoginOnServer( _loginInfo, _clnIpConnected, _serverComputerName, _serverIniInfo,
                              out _sessionId, out _sessionInfo, out _delSessionInfo) )
      {
         // Error text is filled only on failure. On success an empty string is still allocated and
         // returned.
         _errDesc = _oUser.ErrInfo.ErrDescription;
      }
      *pSesId = Marshal.StringToCoTaskMemUTF8(_sessionId);
      *pSesInfo = Marshal.StringToCoTaskMemUTF8(_sessionInfo);
      *pDelSession = Marshal.StringToCoTaskMemUTF8(_delSessionInfo);
      *pErrDesc = Marshal.StringToCoTaskMemUTF8(_errDesc);
      return _oUser.ErrNumber;
   }


   [UnmanagedCallersOnly(EntryPoint = "ESSm20_FreeString")]
   public static void FreeString(nint p) => Marshal.FreeCoTaskMem(p);
}
