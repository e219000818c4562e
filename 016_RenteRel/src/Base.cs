/*
 * Keeps the last error for derived classes as a numeric code and a text. Each SetErr overload
 * overwrites both values, which ErrNumber and ErrDesc read back.
 */
using System;

using RenteRel;
using System.Resources;

public class Base
{
    int m_iErrNumber = 0;
    string m_sErrDesc = "";

    public int ErrNumber
    {
        get { return m_iErrNumber; }
    }

    public string ErrDesc
    {
        get { return m_sErrDesc; }
    }

    protected void SetErr(int errnum)
    {
        m_iErrNumber = errnum;
        m_sErrDesc = ResourceExternal.Name(errnum);
    }

    protected void SetErr(Exception ex)
    {
        // Exceptions and free-text messages have no code of their own, so they record -1.
        m_iErrNumber = -1;
        m_sErrDesc = ex.Message;
    }

    protected void SetErr(string msg)
    {
        m_iErrNumber = -1;
        m_sErrDesc = msg;
    }

    protected void SetErr(int errCode, params string[] paras)
    {
        string strMsg = "";

        strMsg = ResourceExternal.ErrMsg(errCode, paras);
        m_iErrNumber = errCode;
        m_sErrDesc = strMsg;
    }
}
