/*
 * Exposes four native entry points that call into four separate ESSvr3.ESI instances created once
 * in the static constructor. Each entry point writes its results through caller-supplied pointers
 * and returns the instance's ErrNumber, except SS2, which always returns 0. Strings are passed out
 * as UTF-8 buffers allocated with CoTaskMem, which the caller must release through
 * ESSvr20_FreeString.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CLDBCommon;

public unsafe class Exports
{
   /// <summary>
   /// Each instance lives for the whole process, so state such as Log and ErrDescription persists
   /// between native calls.
   /// </summary>
   static ESSvr3.ESI g_ESISS1; 
   static ESSvr3.ESI g_ESISS2;
   static ESSvr3.ESI g_ESIAutoTask;
   static ESSvr3.ESI g_ESIESServerSec;

   static Exports(
   ) {
      g_ESISS1=new ESSvr3.ESI();
      g_ESISS2=new ESSvr3.ESI();
      g_ESIAutoTask = new ESSvr3.ESI();
      g_ESIESServerSec = new ESSvr3.ESI();    
   }


   [UnmanagedCallersOnly(EntryPoint = "ESSvr20_SS1")]
   public static int SS1(
   int* pDelNum
   ,IntPtr* pDeled
   ,IntPtr* pLog
   ,IntPtr* pErrDesc
   )
   {
      int ret;
      {
         // The value returned by SS1 is written to pDelNum. The function's own return value is
         // replaced by ErrNumber.
         ret=g_ESISS1.SS1( );
         *pDelNum=ret;
         *pDeled = Marshal.StringToCoTaskMemUTF8(g_ESISS1.DelSessions);
         *pLog = Marshal.StringToCoTaskMemUTF8(g_ESISS1.Log);
         *pErrDesc = Marshal.StringToCoTaskMemUTF8(g_ESISS1.ErrDescription);
      }
      ret=g_ESISS1.ErrNumber;
      return (int)ret;
   }

   [UnmanagedCallersOnly(EntryPoint = "ESSvr20_SS2")]
   public static int SS2(
   )
   {
      int ret;
      {
         g_ESISS2.SS2( );
         ret=0;
      }
      return (int)ret;
   }

    [UnmanagedCallersOnly(EntryPoint = "ESSvr20_GetFstSch")]
    public static int GetFstSch(
   IntPtr *pExecTime
   ,int *pNum
   ,IntPtr *pErrDesc
   )
   {
      int ret;
      {
         double pTime = 0;
         // The count goes to pNum. A pTime of 0 comes out as "1899-12-30 00:00:00", because 0 is
         // that date in OLE Automation form.
         ret = g_ESIAutoTask.GetFstSch(ref pTime, true);
         string sExecTime = System.DateTime.FromOADate(pTime).ToString("yyyy-MM-dd HH:mm:ss");
         *pExecTime = Marshal.StringToCoTaskMemUTF8(sExecTime);
         *pNum=ret;
         *pErrDesc = Marshal.StringToCoTaskMemUTF8(g_ESIAutoTask.ErrDescription);
      }
      ret=g_ESIAutoTask.ErrNumber;
      return (int)ret;
   }

    [UnmanagedCallersOnly(EntryPoint = "ESSvr20_RefreshScheTimeOnStartSvr")]
    public static int RefreshScheTimeOnStartSvr(
   IntPtr *pLog
   ,IntPtr* pErrDesc
   )
   {
      int ret;
      {
         g_ESIESServerSec.RefreshScheTimeOnStartSvr();
         *pLog = Marshal.StringToCoTaskMemUTF8(g_ESIESServerSec.Log);
         *pErrDesc = Marshal.StringToCoTaskMemUTF8(g_ESIESServerSec.ErrDescription);
      }
      ret=g_ESIESServerSec.ErrNumber;
      return (int)ret;
   }

    /// <summary>
    /// Frees a string returned by any of the entry points above. Each returned pointer should be
    /// passed here exactly once.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "ESSvr20_FreeString")]
   public static void FreeString(
   IntPtr p
   )
   {
      {
         Marshal.FreeCoTaskMem(p);
      }
   }
}
