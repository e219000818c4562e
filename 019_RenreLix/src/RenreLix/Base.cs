/*
 * Holds a last-error code and message that derived classes set through SetErr and callers read
 * back through ErrNumber and ErrDesc. It also reads one cell of an NPOI sheet as text. Nothing
 * here resets the error fields, so a value stays until the next SetErr call.
 */
using System;
using NPOI.XWPF;
using NPOI.XWPF.UserModel;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;


namespace RenreLix
{
  public class Base
  {
    #region 錯誤代碼及其存取函式
    private int m_iErrNumber;
    private string m_sErrDesc = "";
    /// <summary>
    /// 回傳錯誤代碼
    /// </summary>
    public int ErrNumber
    {
      get { return (m_iErrNumber); }
    }

    /// <summary>
    /// 回傳錯誤訊息
    /// </summary>
    public string ErrDesc
    {
      get { return (m_sErrDesc); }
    }

    /// <summary>
    /// 記錄錯誤訊息
    /// </summary>
    /// <param name="ex"></param>
    protected void SetErr(Exception ex)
    {
      // Every exception is recorded with the code -1 and only its message text.
      m_iErrNumber = -1;
      m_sErrDesc = ex.Message;
    }

    /// <summary>
    /// 記錄錯誤訊息
    /// </summary>
    /// <param name="errnum"></param>
    /// <param name="errDesc"></param>
    protected void SetErr(int errnum, string errDesc)
    {
      m_iErrNumber = errnum;
      m_sErrDesc = errDesc;
    }
    #endregion

    #region 共用函式
    /// <summary>
    /// 取得 Excel 儲存格內容
    /// </summary>
    /// <param name="sh"></param>
    /// <param name="r"></param>
    /// <param name="c"></param>
    /// <param name="bt"></param>
    /// <returns></returns>
    protected string GtCellValue(ISheet sh, int r, int c, int bt = 0)
    {
      // A missing row or cell returns an empty string instead of throwing, whatever bt is.
      string rvalue = "";
      var row = sh.GetRow(r);
      if (row is null)
      {
        return "";
      }
      var cell = row.GetCell(c);
      if (cell is null)
      {
        return "";
      }

      switch (cell.CellType)
      {
        case CellType.Unknown:
        case CellType.Blank:
          // With bt set to 1, a blank or unknown cell reads as "0", giving numeric columns a
          // parseable value; otherwise it stays empty.
          if (bt == 1)
          { rvalue = "0"; }
          break;
        case CellType.Numeric:
          // double.ToString() uses the current culture, so 3.5 can come out as "3,5" under some
          // cultures.
          rvalue = cell.NumericCellValue.ToString();
          break;
        case CellType.String:
          rvalue = cell.StringCellValue;
          break;
        case CellType.Formula:
          // Formula cells yield their cached result, not the formula text; blank, error or
          // formula-typed results give an empty string.
          switch (cell.CachedFormulaResultType)
          {
            case CellType.Numeric:
              rvalue = cell.NumericCellValue.ToString();
              break;
            case CellType.String:
              rvalue = cell.StringCellValue;
              break;
            case CellType.Formula:
              break;
            case CellType.Blank:
              break;
            case CellType.Boolean:
              rvalue = cell.BooleanCellValue ? "true" : "false";
              break;
            case CellType.Error:
              rvalue = "";
              break;
          }
          break;
        case CellType.Boolean:
          rvalue = cell.BooleanCellValue ? "true" : "false";
          break;
        default:
          break;
      }
      return rvalue;

    }



    #endregion


  }




}
