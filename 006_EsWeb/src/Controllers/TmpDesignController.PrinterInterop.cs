/*
 * Declares native layouts and Windows imports for reading a printer's paper forms: a printer
 * handle is opened, its forms enumerated into FORM_INFO_1 records, names copied from unmanaged
 * memory, then the handle closed.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Web;
using Microsoft.Extensions.Primitives;
using System.Drawing;
using System.Drawing.Imaging;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.Util;
using NPOI.SS.UserModel;

namespace EsWeb.Controllers
{
    //供流程设计时用
    public partial class TmpDesignController : BaseApiController
    {
   private struct POINTS
  {
    public int x;
    public int y;
  }
  private struct SIZEL
  {
    public int cx;
    public int cy;
  }
  private struct RECTL
  {
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
  }
  /// <summary>
  /// Field order must match the spooler's FORM_INFO_1 layout, since records are marshalled field by
  /// field.
  /// </summary>
  private struct FORM_INFO_1
  {
    public int flags;
    /// <summary>
    /// Points to an ANSI string owned by the enumeration buffer.
    /// </summary>
    public IntPtr pName;
    /// <summary>
    /// Size is in thousandths of a millimetre, so A4 reads 210000 by 297000.
    /// </summary>
    public TmpDesignController.SIZEL Size;
    public TmpDesignController.RECTL ImageableArea;
  }
  // Windows print-spooler and kernel calls of WpsGetPapers (they exist on Windows only).
  [System.Runtime.InteropServices.DllImport("winspool.drv")]
  private static extern int OpenPrinterA(string pPrinterName, ref IntPtr phPrinter, int pDefault);
  /// <summary>
  /// Nonzero return means success; pcbNeeded reports bytes required when cbBuf is too small.
  /// </summary>
  [System.Runtime.InteropServices.DllImport("winspool.drv")]
  private static extern int EnumFormsA(IntPtr hPrinter, int level, ref FORM_INFO_1 pForm, int cbBuf, ref int pcbNeeded, ref int pcReturned);
  [System.Runtime.InteropServices.DllImport("winspool.drv")]
  private static extern int ClosePrinter(IntPtr hPrinter);
  /// <summary>
  /// Copies the ANSI string at lpString2 into the builder, which needs enough capacity.
  /// </summary>
  [System.Runtime.InteropServices.DllImport("kernel32.dll")]
  private static extern IntPtr lstrcpyA(System.Text.StringBuilder lpString1, IntPtr lpString2);
    }
}
