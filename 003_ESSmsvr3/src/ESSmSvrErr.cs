/*
 * Records the latest error as a number and a description, and appends each one to ESSmSvr_log.txt
 * in the application's base directory, prefixed with the local time. Numeric codes are turned into
 * text through ResourceExternal2, while exceptions and plain strings get the number -1.
 */
using System;
using System.IO;

namespace ESSmsvr3;internal class RenteRelSvrErr
{
    private string m_sErrDesc = "";

    private int m_iErrNumber;

    public int ErrNumber => m_iErrNumber;

    public string ErrDesc => m_sErrDesc;

    public void SetErr(int errnum)
    {
        m_iErrNumber = errnum;
        m_sErrDesc = ResourceExternal2.Name(errnum);
        PushErr_(m_sErrDesc);
    }

    public void SetErr(Exception ex)
    {
        // -1 marks an error that has no resource code behind it.
        m_iErrNumber = -1;
        m_sErrDesc = ex.Message;
        PushErr_(m_sErrDesc);
    }

    public void SetErr(string msg)
    {
        m_iErrNumber = -1;
        m_sErrDesc = msg;
        PushErr_(m_sErrDesc);
    }

    public void SetErr(int errCode, params string[] paras)
    {
        string empty = "";
        // Each @ in resource R<errCode> is replaced, in order, by the next parameter in brackets.
        empty = ResourceExternal2.ErrMsg(errCode, paras);
        m_iErrNumber = errCode;
        m_sErrDesc = empty;
        PushErr_(m_sErrDesc);
    }

    private void PushErr_(string msg)
    {
        string empty = "";
        DateTime now = DateTime.Now;
        empty = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ESSmSvr_log.txt");
        File.AppendAllText(empty, now.ToString() + " : " + msg);
    }
}
