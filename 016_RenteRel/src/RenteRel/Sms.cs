/*
 * Drives a GSM or CDMA modem over a serial port with AT commands to send and receive text
 * messages. Init creates the SerialPort from CommPort and Settings and checks that the modem
 * answers. SendMsgToCom and RecvMsg then reopen that same port, run their command sequences
 * through SendAtCmd, and close it again through Terminate in a finally block. SendAtCmd writes a
 * command and polls the port, turning raw bytes into text with StrConv, until an end marker or
 * ERROR appears. Failures are recorded through SetErr and reported as a false return, and received
 * messages come back as an XML string.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Xml;
using Microsoft.VisualBasic;

namespace RenteRel;

/// <summary>
/// Chooses which command sequence Init, SendMsgToCom and RecvMsg run; their final else branches
/// fail with "unknown modem type." for any other value.
/// </summary>
public enum CESEnum_ModemType
{
    isGSM,
    isCDMA
}

public enum TimeOutUnit
{
    hours,
    days
}

/// <summary>
/// State is shared across calls: the SerialPort is created only by _Init, so Init must run before
/// SendMsgToCom or RecvMsg, which otherwise hit a null port inside SendAtCmd and return false
/// through their catch.
/// </summary>
public class Sms : RenteRel.Base
{
    public CESEnum_ModemType ModemType;
    /// <summary>
    /// Only the number part of the port name; _Init prefixes "COM", so "3" opens COM3.
    /// </summary>
    public string CommPort;
    /// <summary>
    /// Comma-separated line settings; _Init reads field 0 as baud rate, field 2 as data bits and
    /// field 3 as stop bits, so "9600,n,8,1" gives 9600 baud, 8 bits and StopBits.One.
    /// </summary>
    public string Settings;
    public int Handshaking;
    /// <summary>
    /// Passed to modSms.StrToUnicode when SendMsgToCom splits a message into parts.
    /// </summary>
    public int MaxLen;
    /// <summary>
    /// Sent with AT+CSCA= during GSM Init and passed to EncodePdu for every GSM part.
    /// </summary>
    public string SMSCCode;
    /// <summary>
    /// Prefixed to numbers that do not start with "+" in SendMsgToCom.
    /// </summary>
    public string RegionCode;
    

    /// <summary>
    /// Terminator appended to every AT command except message bodies, which end with character 26
    /// instead.
    /// </summary>
    private const string cstCr = "\r";

    /// <summary>
    /// Inside Sms this nested enum is the one MessageTimeOutUnit and MessageTimeOut use.
    /// </summary>
    public enum TimeOutUnit
    {
        hours,
        days
    }

    TimeOutUnit m_iTimeOutUnit;
    public TimeOutUnit MessageTimeOutUnit
    {
        get { return m_iTimeOutUnit; }
        // Setting the unit resets the code to that unit's default, so a MessageTimeOut set earlier
        // is overwritten; set the unit first, then the timeout.
        set
        {
            if (value == TimeOutUnit.hours)
                m_sTimeOut = "00";
            else if (value == TimeOutUnit.days)
                m_sTimeOut = "A8";
            m_iTimeOutUnit = value;
        }
    }

    /// <summary>
    /// Two-character hex code passed to EncodePdu as the last argument for every GSM part.
    /// </summary>
    string m_sTimeOut;
    long m_lTimeOut;

    public long MessageTimeOut
    {
        get { return m_lTimeOut; }
        // Turns the number into the two-character hex code according to the current unit; zero and
        // any value outside a unit's range give "00".
        set
        {
            m_lTimeOut = value;
            if (value == 0)
            {
                m_sTimeOut = "00";
                return;
            }

            switch (m_iTimeOutUnit)
            {
                case TimeOutUnit.hours:
                    if (value >= 1 && value <= 12)
                    {
                        value *= 60L;
                        // Example: 12 hours is 720 minutes, 720 / 5 - 1 = 143, hex "8F"; 1 hour
                        // gives 11, "0B", padded by the "00" prefix and cut to two characters.
                        m_sTimeOut = "00" + Conversion.Hex(value / 5L - 1L);
                        m_sTimeOut = Strings.Right(m_sTimeOut, 2);
                    }
                    else if (value >= 13 && value <= 24)
                    {
                        // Example: 18 hours gives (18 - 12) * 2 + 143 = 155, hex "9B"; 24 hours
                        // gives 167, "A7".
                        value = (value - 12L) * 2L + 143L;
                        m_sTimeOut = "00" + Conversion.Hex(value);
                        m_sTimeOut = Strings.Right(m_sTimeOut, 2);
                    }
                    else
                    {
                        m_sTimeOut = "00";
                    }
                    break;
                case TimeOutUnit.days:
                    if (value is >= 2 and <= 30)
                    {
                        // Example: 7 days gives 7 + 166 = 173, hex "AD"; 30 days gives 196, "C4".
                        m_sTimeOut = "00" + Conversion.Hex(value + 166L);
                        m_sTimeOut = Strings.Right(m_sTimeOut, 2);
                    }
                    else
                    {
                        m_sTimeOut = "00";
                    }
                    break;
            }
        }
    }

    SerialPort m_oSp;

    /// <summary>
    /// The finally block closes the port even on success, so a true result only means the modem
    /// answered; later calls reopen the port through OpenSp.
    /// </summary>
    public bool Init()
    {
        try
        {
            return _Init();
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            Terminate();
        }
    }

    /// <summary>
    /// Runs the modem check in order and stops at the first command that fails, each failure mapped
    /// to its own SetErr code or the modem's reply text.
    /// </summary>
    public bool _Init()
    {
        // Covers the case where neither timeout property was set: the unit field defaults to
        // hours, which gives "00".
        if (string.IsNullOrEmpty(m_sTimeOut))
        {
            switch (m_iTimeOutUnit)
            {
                case TimeOutUnit.hours:
                    m_sTimeOut = "00";
                    break;
                case TimeOutUnit.days:
                    m_sTimeOut = "A8";
                    break;
            }
        }

        m_oSp = new SerialPort();

        Terminate();

        m_oSp.PortName = "COM" + CommPort;
        m_oSp.BaudRate = int.Parse(Settings.Split(',')[0]);
        m_oSp.Parity = Parity.None;
        m_oSp.DataBits = int.Parse(Settings.Split(',')[2]);
        // Enum.Parse accepts either a member name or a number, so "1" and "One" both give
        // StopBits.One.
        m_oSp.StopBits = (StopBits)Enum.Parse(typeof(StopBits), Settings.Split(',')[3]);
        m_oSp.RtsEnable = true;
        OpenSp();

        string sBackMsg = "";
        byte[] readBuffer = null;
        // A bare AT answered with OK shows the modem is present; any other outcome records error 3
        // with the port name.
        if (!SendAtCmd(ref sBackMsg, ref readBuffer, ATCmd: "AT", "", chrs: cstCr, Symbol: "OK"))
        {
            SetErr(3, "COM" + CommPort);
            return false;
        }

        if (!SendAtCmd(ref sBackMsg, ref readBuffer, ATCmd: "AT+CMEE=1", "", chrs: cstCr, Symbol: "OK"))
        {
            SetErr(sBackMsg);
            return false;
        }

        if (ModemType == CESEnum_ModemType.isGSM)
        {
            if (!SendAtCmd(ref sBackMsg, ref readBuffer, ATCmd: "AT+CSCA=", SMSCCode, chrs: cstCr, Symbol: "OK"))
            {
                SetErr(4);
                return false;
            }
        }
        else if (ModemType == CESEnum_ModemType.isCDMA)
        {
            if (!SendAtCmd(ref sBackMsg, ref readBuffer, ATCmd: "AT+CMGF=1", "", chrs: cstCr, Symbol: "OK"))
            {
                SetErr(sBackMsg);
                return false;
            }

            if (!SendAtCmd(ref sBackMsg, ref readBuffer, ATCmd: "AT+CNMI=2,1,0,0,0", "", chrs: cstCr, Symbol: "OK"))
            {
                SetErr(sBackMsg);
                return false;
            }

            // Its result is not checked, so a modem that rejects this command still passes Init.
            SendAtCmd(ref sBackMsg, ref readBuffer, ATCmd: "AT+WSCL=6,4", "", chrs: cstCr, Symbol: "OK");

            if (!SendAtCmd(ref sBackMsg, ref readBuffer, ATCmd: "ATE0Q0V1", "", chrs: cstCr, Symbol: "OK"))
            {
                SetErr(sBackMsg);
                return false;
            }
        }
        else
        {
            SetErr("unknown modem type.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// 透过Com口发送短信猫指令
    /// </summary>
    /// <param name="backMsg">返回短信猫的信息</param>
    /// <param name="bytes">读取COM口缓冲区的信息</param>
    /// <param name="ATCmd">短信猫的指令。AT+CSCA=</param>
    /// <param name="data">短信猫的指令的参数。</param>
    /// <param name="chrs">指令的终结字符。（短信猫通用的转义符：chr(13),cstCr)</param>
    /// <param name="Symbol">判断终止的短信猫的标志符。如果是OK就停止，ERROR也停止。此时需要额外添加一个判断，不符合条件就已返回错误</param>
    /// <returns>处理是否成功</returns>
    bool SendAtCmd(
        ref string backMsg,
        ref byte[] bytes,
        string ATCmd,
        object data = null,
        string chrs = "",
        string Symbol = "OK",
        bool noReturn = false)
    {
        OpenSp();
        m_oSp.DiscardInBuffer();
        // Byte arrays are written raw between the command and terminator; any other data is
        // concatenated as text, so an empty string sends just the command.
        if (data is byte[] dataBytes)
        {
            m_oSp.Write(ATCmd);
            m_oSp.Write(dataBytes, 0, dataBytes.Length);
            m_oSp.Write(chrs);
        }
        else
            m_oSp.Write(ATCmd + data + chrs);

        string sMsg = "";
        TimeSpan ts;
        DateTime Now = DateTime.Now;
        do
        {
            DateTime tNow = DateTime.Now;
            ts = tNow.Subtract(Now);
            // Uses the Minutes part of the elapsed time, so the command gives up with error 2 once
            // three minutes have passed without the marker.
            if (ts.Minutes > 2)
            {
                SetErr(2);
                return false;
            }

            if (m_oSp.IsOpen)
            {
                // For CDMA message reads each polling pass pauses 50 ms before checking for bytes.
                if (ModemType == CESEnum_ModemType.isCDMA && ATCmd.ToUpper().StartsWith("AT+CMGR="))
                {
                    Thread.Sleep(50);
                }

                if (m_oSp.BytesToRead > 0)
                {
                    // For CDMA reads each chunk is added to the text as well, so the whole reply
                    // is kept and checked for the end marker.
                    if (ModemType == CESEnum_ModemType.isCDMA && ATCmd.ToUpper().StartsWith("AT+CMGR="))
                    {
                        sMsg += StrConv(ref bytes);
                    }
                    else
                    {
                        sMsg += StrConv(ref bytes);
                    }
                }
            }

            else
            {
                SetErr(3);
                return false;
            }
        }
        while (!(sMsg.IndexOf(Symbol) > -1 || sMsg.IndexOf("ERROR") > -1 || noReturn));
        backMsg = sMsg;
        if (backMsg.IndexOf("ERROR") > -1)
        {
            SetErr(backMsg);
            return false;
        }

        return true;
    }

    private void _DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
    }

    /// <summary>
    /// Reads every waiting byte into a new array, passed back through readBuffer, and maps each
    /// byte to the character with the same code; bytes 0x4F 0x4B become "4F 4B " and then "OK".
    /// </summary>
    private string StrConv(ref byte[] readBuffer)
    {
        int readCount = m_oSp.BytesToRead;
        if (readCount == 0)
            return "";

        readBuffer = new byte[readCount];
        m_oSp.Read(readBuffer, 0, readBuffer.Length);
        string HexStr = "";
        for (int i = 0; i <= readCount - 1; i++)
        {
            // Single hex digits are padded with a leading zero so every byte takes two characters
            // before splitting on spaces.
            string sHexStr = string.Format("{0:X}", Convert.ToInt32(readBuffer[i]));
            if (sHexStr.Length > 1)
                HexStr = HexStr + sHexStr + " ";
            else
                HexStr = HexStr + "0" + sHexStr + " ";
        }

        // The trailing space leaves an empty last element, which the IsNullOrEmpty check skips.
        string[] strArr = HexStr.Split(' ');
        string s;
        string strHex = "";
        foreach (string str in strArr)
        {
            if (!string.IsNullOrEmpty(str))
            {
                s = char.ConvertFromUtf32(Convert.ToInt32(str, 16));
                strHex += s;
            }
        }

        return strHex;
    }

    /// <summary>
    /// 透过COM口发送短信
    /// </summary>
    /// <param name="recPhone">发送短信猫连接上的手机号码。如果包含+号，那么将加区号</param>
    /// <param name="msg">需要发送的短信内容</param>
    /// <returns>true：发送成功 false：发送失败</returns>
    public bool SendMsgToCom(string recPhone, string msg)
    {
        try
        {
            OpenSp();
            // A leading "+" is dropped; otherwise RegionCode is prefixed and a "+" it brings is
            // dropped, so RegionCode "+12" and number "345" give "12345".
            if (recPhone.StartsWith("+"))
            {
                recPhone = recPhone.Substring(1);
            }
            else
            {
                recPhone = RegionCode + recPhone;
                if (recPhone.StartsWith("+"))
                {
                    recPhone = recPhone.Substring(1);
                }
            }


            int iMsg;
            string[] result = null;
            // iMsg is treated as the last index, so the loop sends iMsg + 1 parts and result must
            // hold that many entries.
            iMsg = modSms.StrToUnicode(msg, MaxLen, ref result);

            string id = "";
            // Parts are sent in order and the first failure stops the loop; parts already sent are
            // not recalled.
            for (int i = 0, loopTo = iMsg; i <= loopTo; i++)
            {
                if (ModemType == CESEnum_ModemType.isGSM)
                {
                    if (!SendMsgToComForGSM(recPhone, result[i], i, iMsg, ref id))
                        return false;
                }
                else if (ModemType == CESEnum_ModemType.isCDMA)
                {
                    if (!SendMsgToComForCDMA(recPhone, result[i]))
                        return false;
                }
                else
                {
                    SetErr("unknown modem type.");
                    return false;
                }
            }

            return true;
        }
        catch (Exception exc)
        {
            SetErr(exc);
            return false;
        }
        finally
        {
            Terminate();
        }
    }

    /// <summary>
    /// Sends one PDU part: i + 1 and iMsg + 1 go to EncodePdu as part number and part count, and id
    /// is carried by ref across the parts of one message.
    /// </summary>
    private bool SendMsgToComForGSM(string recPhone, string msg, int i, int iMsg, ref string id)
    {
        string backMsg = "";
        string sTmp = "";
        byte[] readBuffer = null;

        // AT+CMGF=0 puts the modem in PDU mode before the length and body are sent.
        if (!SendAtCmd(ref sTmp, ref readBuffer, ATCmd: "AT+CMGF=0", "", chrs: cstCr, Symbol: "OK"))
        {
            SetErr(5);
            return false;
        }

        Thread.Sleep(100);
        // EncodePdu fills backMsg with the PDU text and returns a length that is halved and padded
        // to three digits: 58 gives 29, "00029", then "029".
        string len = "000" + (modSms.EncodePdu(SMSCCode, recPhone, msg, i + 1, iMsg + 1, ref id, ref backMsg, m_sTimeOut) / 2).ToString();
        len = Strings.Right(len, 3);
        // The modem answers AT+CMGS with the ">" prompt, so that is the marker waited for before
        // the body is written.
        if (!SendAtCmd(ref sTmp, ref readBuffer, "AT+CMGS=", len, chrs: cstCr, Symbol: ">"))
        {
            SetErr(6);
            return false;
        }

        Thread.Sleep(100);
        // An empty command with the PDU as data and character 26 as terminator sends the body and
        // ends it; the modem then replies OK.
        if (!SendAtCmd(ref sTmp, ref readBuffer, ATCmd: "", backMsg, Convert.ToChar(26).ToString(), Symbol: "OK"))
        {
            SetErr(7);
            return false;
        }

        Thread.Sleep(100);
        return true;
    }

    private bool SendMsgToComForCDMA(string recPhone, string msg)
    {
        string backMsg = "";
        byte[] readBuffer = null;
        // noReturn makes this step return without waiting for the modem, so the body follows
        // immediately.
        if (!SendAtCmd(ref backMsg, ref readBuffer, ATCmd: "AT+CMGS=\"" + recPhone + "\"", "", chrs: cstCr, Symbol: "OK", noReturn: true))
        {
            SetErr(5);
            return false;
        }

        // The message part is a hex string turned into bytes, so SendAtCmd writes it raw before
        // character 26.
        if (!SendAtCmd(ref backMsg, ref readBuffer, ATCmd: "", modSms.HexStringToByteArray(msg), Convert.ToChar(26).ToString(), Symbol: "OK"))
        {
            SetErr(7);
            return false;
        }

        return true;
    }

    /// <summary>
    /// 终止com口短信猫资源
    /// </summary>
    public bool Terminate()
    {
        try
        {
            if (m_oSp == null)
                return true;

            if (m_oSp.IsOpen)
            {
                m_oSp.Close();
            }
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }

        return true;
    }

    /// <summary>
    /// 打开短信猫资源
    /// </summary>
    private void OpenSp()
    {
        try
        {
            if (m_oSp == null)
                return;
            if (!m_oSp.IsOpen)
            {
                m_oSp.Open();
            }
        }
        catch (Exception e)
        {
            throw e;
        }
    }

    /// <summary>
    /// 透过Com口收取短信
    /// </summary>
    /// <param name="resultMsg">返回消息结果。XML格式和工程的其他短信接口保持一致</param>
    /// <returns>True：成功 False：失败</returns>
    /// <remarks>由于Com口对返回值处理不统一，故根据具体应用配置gsm/cdma模式实现</remarks>
    public bool RecvMsg(ref string resultMsg)
    {
        try
        {
            OpenSp();
            if (ModemType == CESEnum_ModemType.isGSM)
            {
                if (!RecvMsgForGSM(ref resultMsg))
                    return false;
            }
            else if (ModemType == CESEnum_ModemType.isCDMA)
            {
                if (!RecvMsgForCDMA(ref resultMsg))
                    return false;
            }
            else
            {
                SetErr("unknown modem type.");
                return false;
            }

            return true;
        }
        catch (Exception exc)
        {
            SetErr(exc);
            return false;
        }
        finally
        {
            Terminate();
        }
    }

    /// <summary>
    /// Reads SIM messages in PDU mode by index from 1 to the stored count, decodes those that look
    /// like a valid read, adds them as msg elements and deletes each kept message from the modem.
    /// </summary>
    private bool RecvMsgForGSM(ref string resultMsg)
    {
        string backMsg = "";
        byte[] readBuffer = null;

        if (!SendAtCmd(ref backMsg, ref readBuffer, ATCmd: "AT+CPMS=\"SM\"", "", chrs: cstCr, Symbol: "OK"))
        {
            SetErr(8);
            return false;
        }

        // Keeps only the +CPMS line of the reply; its third comma field is parsed with Val as the
        // number of messages, and zero or less fails with error 9.
        backMsg = backMsg.Substring(backMsg.IndexOf("+CPMS:"));
        backMsg = backMsg.Substring(0, backMsg.IndexOf("\r\n"));
        int iMsg = Convert.ToInt32(Conversion.Val(backMsg.Split(',')[2]));
        if (iMsg <= 0)
        {
            SetErr(9);
            return false;
        }

        if (!SendAtCmd(ref backMsg, ref readBuffer, ATCmd: "AT+CMGF=0", "", chrs: cstCr, Symbol: "OK"))
        {
            SetErr(10);
            return false;
        }

        XmlDocument objXMLDoc = new();
        XmlElement Item = objXMLDoc.CreateElement("msgs");
        string msgText = "";
        for (int i = 0, loopTo = iMsg - 1; i <= loopTo; i++)
        {
            if (!SendAtCmd(ref backMsg, ref readBuffer, ATCmd: "AT+CMGR=" + (i + 1).ToString(), "", chrs: cstCr, Symbol: "OK"))
            {
                SetErr(8);
                return false;
            }

            Thread.Sleep(50);
            // Replies containing 超时 or ERROR, or lacking +CMGR:, are skipped without being added
            // or deleted.
            if (!backMsg.Contains("超时") && !backMsg.ToUpper().Contains("ERROR") && backMsg.ToUpper().IndexOf("+CMGR:") != -1)
            {
                XmlElement oItem = objXMLDoc.CreateElement("msg");
                oItem.SetAttribute("copy", backMsg);
                Item.AppendChild(oItem);
                // Parsing starts at the first "08" in the reply; if the line from there is 26
                // characters or shorter, the rest of the reply is used with OK and line breaks
                // removed.
                backMsg = backMsg.Substring(backMsg.IndexOf("08"));
                string getstr = backMsg;
                getstr = getstr.Substring(0, getstr.IndexOf("\r\n"));
                if (getstr.Length <= 26)
                {
                    getstr = backMsg;
                    getstr = getstr.ToUpper().Replace("OK", "");
                    getstr = getstr.Replace("\r\n", "");
                }

                backMsg = getstr;
                string MobileNo = modSms.GetDAcode(backMsg);
                // Only the last 11 characters of the decoded number are kept.
                oItem.SetAttribute("num", Strings.Right(MobileNo, 11));
                oItem.SetAttribute("time", modSms.GetSCTS(backMsg));
                // Characters 18 to 19 are kept as the encoding marker. When it is "06" or "02" no
                // text is decoded, and msgText stays empty.
                string sMsgEncode = backMsg.Substring(18, 2);
                msgText = "";
                backMsg = backMsg.Substring(20);
                // The first two hex characters give the number length, rounded up to even: "0D" is
                // 13, becoming 14.
                int iPhoneNumLen = Convert.ToInt32(Conversion.Val("&H" + backMsg.Substring(0, 2)));
                if (iPhoneNumLen % 2 != 0)
                    iPhoneNumLen += 1;
                // The coding code lies six characters past the number; with a length of 14 it is
                // taken from positions 20 and 21.
                string sMsgCode = backMsg.Substring(iPhoneNumLen + 6).Substring(0, 2);
                if (!sMsgEncode.Equals("06") && !sMsgEncode.Equals("02"))
                {
                    // With a length of 14 the text starts 22 characters in, then a further 16
                    // characters are skipped; with a length of zero the hex value at positions 4
                    // and 5, times two, gives how many characters to keep from the end.
                    backMsg = backMsg.Substring(iPhoneNumLen + 8);
                    if (iPhoneNumLen == 0)
                        backMsg = backMsg.Substring(backMsg.Length - Convert.ToInt32(Conversion.Val("&H" + backMsg.Substring(4, 2))) * 2);
                    else
                        backMsg = backMsg.Substring(16);
                    // Codes "08" and "18" are decoded as UCS-2 text, any other code as 7-bit text.
                    if (sMsgCode.Equals("08") || sMsgCode.Equals("18"))
                        msgText = modSms.UCS2GBChr(backMsg, 4);
                    else
                        msgText = modSms.Decode7bit(backMsg);
                }

                oItem.InnerText = msgText;

                // A message is deleted only after its XML entry has been added, so a failed delete
                // stops the loop and the messages already collected are returned in resultMsg.
                if (!SendAtCmd(ref backMsg, ref readBuffer, ATCmd: "AT+CMGD=" + (i + 1).ToString(), "", chrs: cstCr, Symbol: "OK"))
                {
                    resultMsg = Item.OuterXml;
                    SetErr(11);
                    return false;
                }
            }
        }

        // An empty string, not an empty msgs element, is returned when nothing was kept.
        if (Item.ChildNodes.Count > 0)
            resultMsg = Item.OuterXml;
        else
            resultMsg = "";

        return true;
    }

    /// <summary>
    /// Reads CDMA messages from the MT store by index, keeps those whose header parses with at
    /// least eight fields, a positive length and a sixth field of 2, and deletes each kept one.
    /// </summary>
    private bool RecvMsgForCDMA(ref string resultMsg)
    {
        string backMsg = "";
        byte[] readBuffer = null;

        if (!SendAtCmd(ref backMsg, ref readBuffer, ATCmd: "AT+CPMS=\"MT\"", "", chrs: cstCr, Symbol: "OK"))
        {
            SetErr(8);
            return false;
        }

        // The first comma field after +CPMS: is the stored count; zero or less fails with error 9.
        backMsg = backMsg.Substring(backMsg.IndexOf("+CPMS:") + 6);
        backMsg = backMsg.Substring(0, backMsg.IndexOf("\r\n"));
        int iMsg = Convert.ToInt32(Conversion.Val(backMsg.Split(',')[0]));
        if (iMsg <= 0)
        {
            SetErr(9);
            return false;
        }

        XmlDocument objXMLDoc = new();
        XmlElement itemMsgs = objXMLDoc.CreateElement("msgs");
        
        for (int i = 0, loopTo = iMsg - 1; i <= loopTo; i++)
        {
            Thread.Sleep(50);
            // A failed read, 超时 in the reply or a missing OK skips that index without deleting it.
            if (SendAtCmd(ref backMsg, ref readBuffer, ATCmd: "AT+CMGR=" + (i + 1).ToString(), "", chrs: cstCr, Symbol: "OK") && !backMsg.Contains("超时") && backMsg.ToUpper().IndexOf("OK") != -1)
            {
                string backMsgOriginal = backMsg;
                int headerPos = backMsg.IndexOf("+CMGR:");
                if (headerPos >= 0)
                {
                    backMsg = backMsg.Substring(headerPos + 6);
                    headerPos = backMsg.IndexOf("\r\n");

                    if (headerPos >= 0)
                    {
                        string sMsgHeader = backMsg.Substring(0, headerPos);
                        string sMsgBody = backMsg.Substring(headerPos + 2);

                        string[] headerInfo = sMsgHeader.Split(',');
                        if (headerInfo.Length >= 8)
                        {
                            // The last header field is the body length; a non-numeric value throws
                            // and ends RecvMsg through its catch.
                            int lenUnicode = Convert.ToInt32(headerInfo[headerInfo.Length - 1]);
                            if (lenUnicode > 0)
                            {
                                string fromPhone = headerInfo[1];
                                fromPhone = modSms.ReplaceDouble(fromPhone);
                                // Fields 2 and 3 are joined with a space as the time, and
                                // ReplaceDouble is applied to both number and time.
                                string timeStr = headerInfo[2] + " " + headerInfo[3];
                                timeStr = modSms.ReplaceDouble(timeStr);
                                string msgText;
                                // Only messages whose sixth header field equals 2 are kept; others
                                // are skipped by continue and stay on the modem.
                                if (Convert.ToInt32(headerInfo[5]) == 2)
                                {
                                    // The body is cut to the header's length, so a body shorter
                                    // than that length throws and ends RecvMsg through its catch.
                                    msgText = sMsgBody.Substring(0, lenUnicode);
                                }
                                else
                                {
                                    continue;
                                }

                                XmlElement oItem = objXMLDoc.CreateElement("msg");
                                oItem.SetAttribute("copy", backMsgOriginal);
                                oItem.SetAttribute("num", fromPhone);
                                oItem.SetAttribute("time", timeStr);
                                oItem.InnerText = msgText;
                                itemMsgs.AppendChild(oItem);
                                // A failed delete returns the messages collected so far in
                                // resultMsg with error 11.
                                if (!SendAtCmd(ref backMsg, ref readBuffer, ATCmd: "AT+CMGD=" + (i + 1).ToString(), "", chrs: cstCr, Symbol: "OK"))
                                {
                                    resultMsg = itemMsgs.OuterXml;
                                    SetErr(11);
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
        }

        if (itemMsgs.ChildNodes.Count > 0)
            resultMsg = itemMsgs.OuterXml;
        else
            resultMsg = "";

        return true;
    }
}
