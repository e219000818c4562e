/*
 * Holds the state of one error as a number, description, source, category, stack location and
 * method name, with a zero number meaning no error. Callers fill it through the SetError
 * overloads, from raw values, from a message alone, from a caught exception or by copying another
 * instance. They read it back through the read-only properties, IsOk, HasError or ToString. Reset
 * returns every field except NeedRelogin to its initial value, so one instance can be reused
 * across operations.
 */
using System;
using System.Text;

public class CESError
{
    /// <summary>
    /// Only callers set and read this; Reset and SetError(CESError) leave it untouched.
    /// </summary>
    public bool NeedRelogin { set; get; }
    private string m_sErrDesc = "";
    private int m_iErrNumber = 0;
    private string m_sSource = "";      // 错误的来源,如某些DLL。
    private CESEnum_ErrType m_iErrType = CESEnum_ErrType.Customed;
    private string m_sErrLocation = "";
    private string m_sErrMethodName = "";
    public int ErrNumber
    {
        get { return m_iErrNumber; }
    }
    public string ErrDescription
    { get { return m_sErrDesc; } }
    public string ErrSource
    { get { return m_sSource; } }
    public CESEnum_ErrType ErrType { get { return m_iErrType; } }
    public string ErrLocation { get { return m_sErrLocation; } }
    public string ErrMethodName { get { return m_sErrMethodName; } }
    //--------------------------------------------------------------------------
    public override string ToString()
    {
        // Builds "Error from [src]:desc(num)", or "Error :desc(num)" when no source is set; e.g.
        // source "db", description "timeout" and number 5 give "Error from [db]:timeout(5)".
        System.Text.StringBuilder s = new StringBuilder();
        s.Append("Error ");
        if (m_sSource != "")
        {
            s.Append("from [");
            s.Append(m_sSource);
            s.Append("]");
        }
        s.Append(":");
        s.Append(m_sErrDesc);
        s.Append("(");
        s.Append(m_iErrNumber.ToString());
        s.Append(")");
        return s.ToString();
    }
    //--------------------------------------------------------------------------
    public bool IsOk()
    {
        // Only the number decides: a filled description with number 0 still counts as OK.
        return (m_iErrNumber == 0);
    }
    //--------------------------------------------------------------------------
    public bool HasError()
    {
        return (m_iErrNumber != 0);
    }
    //--------------------------------------------------------------------------
    public void Reset()
    {
        m_sErrDesc = "";
        m_iErrNumber = 0;
        m_sSource = "";
        m_iErrType = CESEnum_ErrType.Customed;
        m_sErrLocation = "";
        m_sErrMethodName = "";
    }
    //--------------------------------------------------------------------------
    public void SetError(int errCode, string errMsg, string source = "", CESEnum_ErrType errType = CESEnum_ErrType.Customed)
    {
        m_iErrNumber = errCode;
        m_sErrDesc = errMsg;
        // A null or empty source keeps whatever source an earlier call stored, so call Reset first
        // if an old source must not survive.
        if (!String.IsNullOrEmpty(source))
        {
            m_sSource = source;
        }
        m_iErrType = errType;
    }
    //--------------------------------------------------------------------------
    public void SetError(string errMsg, CESEnum_ErrType errType = CESEnum_ErrType.Customed)
    {
        // Uses -1 so HasError becomes true; source, location and method name keep their previous
        // values.
        m_iErrNumber = -1; 
        m_sErrDesc = errMsg;
        m_iErrType = errType;
    }
    //--------------------------------------------------------------------------
    public void SetError(Exception ex, int errCode = -1, CESEnum_ErrType errType = CESEnum_ErrType.Undefined)
    {
        m_sErrDesc = ex.Message;
        m_sSource = ex.Source;
        // StackTrace is null for an exception that was never thrown.
        m_sErrLocation = ex.StackTrace;
        // TargetSite can be null, in which case an empty method name is stored.
        m_sErrMethodName = ex.TargetSite == null ? "" : ex.TargetSite.Name;
        // The default of -1 makes HasError true for a caught exception.
        m_iErrNumber = errCode;
        m_iErrType = errType;
    }
    //--------------------------------------------------------------------------
    public void SetError(CESError err)
    {
        // Copies every field, empty ones included, so the result matches err exactly apart from
        // NeedRelogin.
        m_sErrDesc = err.ErrDescription;
        m_iErrNumber = err.ErrNumber;
        m_sSource = err.ErrSource;
        m_iErrType = err.ErrType;
        m_sErrLocation = err.ErrLocation;
        m_sErrMethodName = err.ErrMethodName;
    }
    //--------------------------------------------------------------------------
    public string GetErrMsg(string errMsg, params string[] pars)
    {
        // Formats text without changing the instance: each '@' is replaced left to right by the
        // next parameter, e.g. "@ of @" with "3" and "9" gives "3 of 9". The loop breaks when
        // IndexOf returns -1 or 0, so surplus parameters are ignored and surplus '@' stay.
        string td = errMsg;
        for (int i = 0; i < pars.Length; i++)
        {
            int k = td.IndexOf('@');
            if (k <= 0) break;
            td = td.Substring(0, k) + pars[i] + td.Substring(k + 1);
        }
        return td;
    }
    //--------------------------------------------------------------------------
    public void AppendErrMsg(string errMsg)
    {
        // Appends to the description only; the number is untouched, so an OK state stays OK.
        m_sErrDesc += errMsg;
    }
}
