/*
 * Base class for objects that report errors through a single CESError held in m_err instead of
 * returning codes. Derived classes record errors with the SetErr overloads, add context with
 * PushErr, and clear the state with ClearErr. ThrowError turns a recorded error or code into an
 * ESCustomedException. Callers read the state back through ErrInfo and the three Err properties.
 */
using System;

/// <summary>
/// Summary description for BaseObj
/// </summary>

public abstract class ESBaseObj
{
    protected CESError m_err = new CESError();    // default init;
    /// <summary>
    /// Used as the error number whenever an overload has no code of its own, such as a plain
    /// message or a non-custom exception.
    /// </summary>
    private const int cstUndefinedError = -1; // 未知的错误

    protected ESBaseObj()
    {
    }

    public CESError ErrInfo
    {
        get
        {
            return m_err;
        }
    }

    public int ErrNumber
    {
        get
        {
            return m_err.ErrNumber;
        }
    }

    public string ErrDescription
    {
        get
        {
            return m_err.ErrDescription;
        }
    }

    public string ErrSource
    {
        get
        {
            return m_err.ErrSource;
        }
    }

    protected void SetErr(string errMsg, CESEnum_ErrType errType = CESEnum_ErrType.Customed,
        string errSource = "")
    {
        m_err.SetError(ESBaseObj.cstUndefinedError, errMsg, "", errType);
    }

    protected void SetErr(string errMsg, int errCode,
        CESEnum_ErrType errType = CESEnum_ErrType.Customed)
    {
        m_err.SetError(errCode, errMsg, "", errType);
    }

    protected void SetErr(int errCode, CESEnum_ErrType errType = CESEnum_ErrType.Customed,
        params string[] paras)
    {
        string errMsg = "";
        errMsg = ResourceExternal.ErrMsg(errCode, paras);
        m_err.SetError(errCode, errMsg, "", errType);
    }

    protected void SetErr(int errCode, params string[] paras)
    {
        string errMsg = "";
        errMsg = ResourceExternal.ErrMsg(errCode, paras);
        m_err.SetError(errCode, errMsg, "", CESEnum_ErrType.Customed);
    }

    protected void SetErr(ESProgException ex)
    {
        // Each exception overload fixes the error type from the exception class. Only
        // ESCustomedException keeps its own errNumber; the others get -1.
        m_err.SetError(ex, ESBaseObj.cstUndefinedError, CESEnum_ErrType.ProgramErr);
    }

    protected void SetErr(ESUserInputException ex)
    {
        m_err.SetError(ex, ESBaseObj.cstUndefinedError, CESEnum_ErrType.UserError);
    }

    protected void SetErr(ESCustomedException ex)
    {
        m_err.SetError(ex, ex.errNumber, CESEnum_ErrType.Customed);
    }

    protected void SetErr(Exception ex)
    {
        m_err.SetError(ex, ESBaseObj.cstUndefinedError, CESEnum_ErrType.Undefined);
    }

    protected void SetErr(CESError e)
    {
        m_err = e;
    }

    protected void PushErr(string errMsg)
    {
        string err = m_err.ErrDescription;
        // The new message goes in front, so pushing "loading config" onto "file not found" gives
        // "loading config file not found".
        m_err.SetError(errMsg + " " + err, CESEnum_ErrType.Customed);
    }

    protected void PushErr(CESError e)
    {
        string err = m_err.ErrDescription;
        m_err.SetError(e.ErrDescription + " " + err, CESEnum_ErrType.Customed);
    }

    protected void ClearErr()
    {
        m_err.Reset();
    }

    protected string GetErrMsg(int errcode, params string[] paras)
    {
        return ResourceExternal.ErrMsg(errcode, paras);
    }

    protected void ThrowError(CESError e)
    {
        // The code is appended in parentheses: description "timeout" with number 5 becomes
        // "timeout(5)", and the same number goes into the exception.
        string errMsg = e.ErrDescription + "(" + e.ErrNumber.ToString() + ")";
        throw new ESCustomedException(errMsg, e.ErrNumber);
    }

    /// <summary>
    /// Same behavior as ThrowError(CESError), but static, so it can be used where there is no
    /// instance.
    /// </summary>
    protected static void ThrowError1(CESError e)
    {
        string errMsg = e.ErrDescription + "(" + e.ErrNumber.ToString() + ")";
        throw new ESCustomedException(errMsg, e.ErrNumber);
    }

    protected void ThrowError(int errcode, params string[] paras)
    {
        string errMsg = ResourceExternal.ErrMsg(errcode, paras) + "(" + errcode.ToString() + ")";
        throw new ESCustomedException(errcode, paras);
    }

    protected void ThrowError(string msg)
    {
        // Messages thrown this way carry error number -1.
        throw new ESCustomedException(msg, ESBaseObj.cstUndefinedError);
    }

    public abstract CLDBCommon.DBMSTypes DBMSType2 { get; set; }
}
