/*
 * Runs as a COM-visible service that loads SMS settings from the ESSystem database, sends queued
 * outgoing messages over HTTP, and processes received command messages. Init must succeed before
 * SendSms, because it opens the connection state, loads the settings and configures the HTTP
 * sender that the later steps reuse. SendSms either handles received commands through DealRecvMsg
 * or repeatedly calls sendOneMsg with a pause between sends. That loop runs until a send reports a
 * stop, a count is reached or terminate is called. Failures are recorded in RenteRelSvrErr and
 * exposed through ErrNumber and ErrDesc.
 */
using CLDBCommon;
using ESSmsvr3;
using EsWeb.Utility;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ESSmsvr3;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
[Guid("D6458D56-7115-440F-B26E-272D189886A1")]
public class RenteRelSvr
{
    private cRenteRelSetting m_oSmsSet;

    private CESTypeConnState m_oState;

    private RenteRelHttpSender m_oSmsHttpSender;

    /// <summary>
    /// Set only by terminate and never cleared, so once stopped, SendSms on this instance sends
    /// nothing more.
    /// </summary>
    private bool m_bStop;

    private RenteRelQ oRenteRelQ;

    private RenteRelSettingRepo m_oRenteRelSettingRepo = new RenteRelSettingRepo();

    private RenteRelSvrErr m_oErr = new RenteRelSvrErr();

    public int ErrNumber => m_oErr.ErrNumber;

    public string ErrDesc => m_oErr.ErrDesc;

    /// <summary>
    /// Sender type 0 means the modem path, which Init rejects; any other type uses the HTTP sender.
    /// </summary>
    private bool IsUseSmsModem()
    {
        return m_oSmsSet.SmsSenderType == 0;
    }

    public bool Init()
    {
        // The connection to the local ESSystem database is opened before login, and every
        // repository in this class reuses this state.
        m_oState = DBHelper.GetConnBeforeLogin("127.0.0.1", 7777, "ESSystem");
        m_oRenteRelSettingRepo.Connect(m_oState);
        bool settingsLoaded = false;
        int failedAttempts = 0;
        // Up to nine reads are tried, with a 20 s pause after each failure but the last, so a
        // database that never answers gives up after eight pauses (about 160 s) with error 1.
        while (!settingsLoaded)
        {
            m_oSmsSet = m_oRenteRelSettingRepo.GetOne();
            if (((ESBaseObj)m_oRenteRelSettingRepo).ErrNumber != 0)
            {
                failedAttempts++;
                if (failedAttempts >= 9)
                {
                    m_oErr.SetErr(1);
                    return false;
                }
                Thread.Sleep(20000);
            }
            else
            {
                settingsLoaded = true;
            }
        }
        // A disabled setting yields error 2, and a modem sender type is rejected with a text
        // message.
        if (!m_oSmsSet.IfUse)
        {
            m_oErr.SetErr(2);
            return false;
        }
        if (IsUseSmsModem())
        {
            m_oErr.SetErr("当前系统环境不支持使用短信猫");
            return false;
        }
        m_oSmsHttpSender = new RenteRelHttpSender();
        m_oSmsHttpSender.SendSmsToUrl = m_oSmsSet.SendSmsToUrl;
        m_oSmsHttpSender.SuccessFlag = m_oSmsSet.SuccessFlag;
        m_oSmsHttpSender.EncodeUrl = m_oSmsSet.EncodeUrl;
        m_oSmsHttpSender.PlatformInfo = m_oSmsSet.PlatformInfo;
        return true;
    }

    public bool SendSms(bool dontUseGsmModem = false)
    {
        bool result = true;
        // The queue is created and connected only on the first call, using the state from Init, so
        // Init must have succeeded first.
        if (oRenteRelQ == null)
        {
            oRenteRelQ = new RenteRelQ();
            oRenteRelQ.Connect(m_oState);
        }
        long timeSpace = m_oSmsSet.TimeSpace;
        int maxNum = m_oSmsSet.MaxNum;
        int sendCount = 0;
        // When true, only received command messages are processed and the outgoing queue is left
        // untouched.
        if (dontUseGsmModem)
        {
            DealRecvMsg();
            return true;
        }
        // MaxNum 0 means no limit: sending goes on until sendOneMsg returns false or terminate is
        // called, after which the counted loop below does not run because its first two conditions
        // are already false.
        if (maxNum == 0)
        {
            while (result && !m_bStop)
            {
                result = sendOneMsg();
                // TimeSpace is taken as seconds, so TimeSpace 5 gives a 5000 ms pause.
                Thread.Sleep(TimeSpan.FromMilliseconds(timeSpace * long.Parse("1000")));
            }
        }
        // The count starts at 0 and the test is <=, so MaxNum 3 allows up to four sends.
        while (result && !m_bStop && sendCount <= maxNum)
        {
            result = sendOneMsg();
            sendCount++;
            Thread.Sleep(TimeSpan.FromMilliseconds(timeSpace * long.Parse("1000")));
        }
        // Returns true even when sending stopped on an error; the reason is left in ErrNumber and
        // ErrDesc.
        return true;
    }

    private bool sendOneMsg()
    {
        CESType_SmSend smSend = null;
        // A GetTop result of 0 ends the sending loop without recording an error.
        if (oRenteRelQ.GetTop(ref smSend) == 0)
        {
            return false;
        }
        if (((ESBaseObj)oRenteRelQ).ErrNumber != 0)
        {
            m_oErr.SetErr(((ESBaseObj)oRenteRelQ).ErrDescription);
            return false;
        }
        string mobilePhone = smSend.MobilePhone;
        string smText = smSend.SmText;
        _ = smSend.SmId;
        int errCount = smSend.ErrCount;
        bool removeFromQueue = true;
        long errNumber = 0L;
        string message = "";
        Thread.Sleep(1000);
        // A blank number cannot be sent, so the message is removed as failed, with resource text 3
        // as its message.
        if (string.IsNullOrEmpty(mobilePhone.Trim()))
        {
            errNumber = -1L;
            message = ResourceExternal2.Name(3);
        }
        else if (!IsUseSmsModem() && !m_oSmsHttpSender.SendOneMsg(mobilePhone, smText))
        {
            errNumber = ((ESBaseObj)m_oSmsHttpSender).ErrNumber;
            message = ((ESBaseObj)m_oSmsHttpSender).ErrDescription;
            if (errCount < 4)
            {
                removeFromQueue = false;
            }
        }
        if (removeFromQueue)
        {
            // The second argument flags a failure whenever errNumber is nonzero; successful sends
            // are removed with it false.
            if (!oRenteRelQ.Remove(smSend, errNumber != 0L, message))
            {
                m_oErr.SetErr(((ESBaseObj)oRenteRelQ).ErrDescription);
                return false;
            }
        }
        else if (!oRenteRelQ.UpdateSendSm(smSend))
        {
            m_oErr.SetErr(((ESBaseObj)oRenteRelQ).ErrDescription);
            return false;
        }
        // Sender errors 2 and 3 stop the sending loop, while other failures let it move on to the
        // next message.
        if (errNumber == 2 || errNumber == 3)
        {
            return false;
        }
        return true;
    }

    private bool checkRecvNeeded()
    {
        int cnt = 0;
        ESSmCmdFillRepo eSSmCmdFillRepo = new ESSmCmdFillRepo();
        ((BOSet)eSSmCmdFillRepo).Connect(m_oState);
        // Returns false both when no command exists and when the check fails; only the failure
        // records an error.
        if (!eSSmCmdFillRepo.CheckExistCmd(ref cnt))
        {
            m_oErr.SetErr(((ESBaseObj)eSSmCmdFillRepo).ErrDescription);
            return false;
        }
        return cnt > 0;
    }

    private bool recvMsg()
    {
        // True only for modem sender type 0.
        if (!IsUseSmsModem())
        {
            return false;
        }
        return true;
    }

    private bool DealRecvMsg()
    {
        string sql = "";
        // db: the command's application database, where its query, grants and users are.
        sql = "select a.smId,a.mobilePhone,a.smText,b.cmdType,(select c.db from ES_Application c where c.appId = b.appId) as db";
        sql += " from ES_SmQRecv a,ES_SmCmd b";
        // Only received messages in state 1 are read, each joined to its command for the command
        // type and application database.
        sql += " where a.state = ? and b.cmdId = a.cmdId";
        cESParams cESParams = new cESParams();
        DBHelper.SetCol(ref cESParams, "state", 1, ESDataTypes.ESInt);
        IDBAccessor iDBAccessor = DBHelper.CreateDba(m_oState);
        IESRecordset recordset = null;
        try
        {
            recordset = iDBAccessor.ExecQuery(sql, cESParams);
            if (recordset.eof)
            {
                return true;
            }
            if (recordset.rowCount == 0)
            {
                return true;
            }
            while (!recordset.eof)
            {
                int cmdType = recordset.get_fieldsInt("cmdType", -1);
                // Rows without a cmdType are skipped and keep state 1.
                if (cmdType == -1)
                {
                    recordset.MoveNext();
                    continue;
                }
                // cmdType 0 runs a query command against the application's database, and any other
                // type runs a fill command.
                bool handled = ((cmdType == 0) ? DealQueryMsg(recordset.get_fieldsText("smText", ""), recordset.get_fieldsText("mobilePhone", ""), recordset.get_fieldsText("db", "")) : DealFillMsg(recordset.get_fieldsText("smText", ""), recordset.get_fieldsText("mobilePhone", "")));
                sql = "update ES_SmQRecv set state=? where smId=?";
                cESParams.Clear();
                // The row becomes state 2 when handled and 3 when not, and each row's update is
                // committed before the next row is read.
                DBHelper.SetCol(ref cESParams, "state", handled ? 2 : 3, ESDataTypes.ESInt);
                DBHelper.SetCol(ref cESParams, "smId", recordset.get_fieldsInt("smId", 0), ESDataTypes.ESInt);
                iDBAccessor.ExecSql(ref sql, cESParams);
                iDBAccessor.CommitTrans();
                recordset.MoveNext();
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is recorded and reported as false, and the recordset is still disposed
            // in finally.
            m_oErr.SetErr(ex);
            return false;
        }
        finally
        {
            ((IDisposable)recordset)?.Dispose();
        }
    }

    private bool DealQueryMsg(string smText, string mobilePhone, string db)
    {
        // Empty text or an empty phone counts as not handled, so the row gets state 3 without an
        // error being recorded.
        if (string.IsNullOrEmpty(smText) || string.IsNullOrEmpty(mobilePhone))
        {
            return false;
        }
        ESSmCmdQryRepo eSSmCmdQryRepo = new ESSmCmdQryRepo();
        CESTypeConnState st = m_oState;
        // The connection state is pointed at the command's application database before the query
        // repository connects.
        st.db = db;
        eSSmCmdQryRepo.Connect(st);
        if (!eSSmCmdQryRepo.Execute(smText, mobilePhone))
        {
            m_oErr.SetErr(((ESBaseObj)eSSmCmdQryRepo).ErrDescription);
            return false;
        }
        return true;
    }

    private bool DealFillMsg(string smText, string mobilePhone)
    {
        if (string.IsNullOrEmpty(smText) || string.IsNullOrEmpty(mobilePhone))
        {
            return false;
        }
        string initData = "";
        int userId = 0;
        string rtId = "";
        string db = "";
        int appId = 0;
        ESSmCmdFillRepo eSSmCmdFillRepo = new ESSmCmdFillRepo();
        ((BOSet)eSSmCmdFillRepo).Connect(m_oState);
        // Execute fills in the db, rtId, userId and initData that NewCase needs to create the
        // case.
        if (!eSSmCmdFillRepo.Execute(smText, mobilePhone, ref initData, ref userId, ref rtId, ref db, ref appId))
        {
            m_oErr.SetErr(((ESBaseObj)eSSmCmdFillRepo).ErrDescription);
            return false;
        }
        string newCaseObjStr = "";
        ESWebBook eSWebBook = new ESWebBook();
        // NewCase creates the case through ESWebBook on the same server and port as the database
        // connection.
        eSWebBook.conn(m_oState.server, m_oState.port);
        if (!eSWebBook.NewCase(db, rtId, userId, ref newCaseObjStr, initData))
        {
            m_oErr.SetErr(eSWebBook.errDesc());
            return false;
        }
        return true;
    }

    public bool terminate()
    {
        // Only sets the stop flag; a running SendSms loop sees it after its current send and
        // pause.
        m_bStop = true;
        return m_bStop;
    }
}
