/*
 * Drives a GSM or CDMA modem over a serial port with AT commands to send and receive SMS. The
 * public settings (port number, Settings string, modem type, SMSC, region code and validity
 * period) must be filled before Init. Init opens the port, configures the modem and closes the
 * port again. SendMsgToCom and RecvMsg each reopen the port, work through SendAtCmd and close the
 * port in a finally block. SendAtCmd writes one command and polls for the reply. Outgoing text is
 * built as UCS-2 hex by modSms, and received messages come back as an XML string. Failures return
 * false and leave their cause in ErrNumber and ErrDesc.
 */
using System;

using System.Xml;
using System.Threading;
using System.IO.Ports;
using Microsoft.VisualBasic;

namespace RenteRel
{
    public class RenteRel : Base
    {
        /// <summary>
        /// new on an enum gives value 0, so a new instance starts as ismGSM.
        /// </summary>
        public CESEnum_ModemType ModemType = new CESEnum_ModemType();

        /// <summary>
        /// Only the number is stored; _Init turns 3 into the port name "COM3".
        /// </summary>
        public int CommPort;

        /// <summary>
        /// Comma-separated serial settings read by _Init. Field 0 is the baud rate, field 2 the
        /// data bits and field 3 a StopBits name or number. Field 1 is skipped and parity is always
        /// None. "9600,n,8,1" opens at 9600 baud with 8 data bits and StopBits.One.
        /// </summary>
        public string Settings;

        public int Handshaking;

        /// <summary>
        /// Passed to modSms.StrToUnicode as the number of characters per message part.
        /// </summary>
        public int MaxLen;

        public string SMSCCode;

        /// <summary>
        /// Put in front of recipient numbers that do not start with "+", before any "+" is removed.
        /// </summary>
        public string RegionCode;

        private const string cstCr = "\r";

        private TimeOutUnit m_iTimeOutUnit;
        /// <summary>
        /// Two hex digits placed in the PDU validity field. They are filled by the two setters
        /// below and, if still empty, by _Init.
        /// </summary>
        private string m_sTimeOut;
        private long m_lTimeOut;
        private SerialPort m_oSp;

        /// <summary>
        /// Setting the unit overwrites m_sTimeOut with a fixed code, so set the unit before
        /// MessageTimeOut; setting it afterwards discards the encoded value. Any other unit value
        /// leaves m_sTimeOut unchanged.
        /// </summary>
        public TimeOutUnit MessageTimeOutUnit
        {
            get { return m_iTimeOutUnit; }
            set
            {
                if (value == TimeOutUnit.minutes)
                {
                    m_sTimeOut = "00";
                }
                else if (value == TimeOutUnit.days)
                {
                    m_sTimeOut = "A8";
                }

                m_iTimeOutUnit = value;
            }
        }

        /// <summary>
        /// Encodes value under the current unit into two hex digits, while m_lTimeOut keeps the raw
        /// value. Zero and out-of-range values give "00". With a unit other than minutes or days, a
        /// nonzero value leaves m_sTimeOut unchanged.
        /// </summary>
        public long MessageTimeOut
        {
            get { return m_lTimeOut; }
            set
            {
                const int mmin_ = 12;
                const int hhour_ = 24;
                const int ddays_ = 30;

                m_lTimeOut = value;

                if (value == 0)
                {
                    m_sTimeOut = "00";
                }
                else
                {
                    if (m_iTimeOutUnit == TimeOutUnit.minutes)
                    {
                        // 1 to 12 map through value*60/5-1, so 3 gives 35 ("23") and 12 gives 143
                        // ("8F").
                        if (value >= 1 && value <= mmin_)
                        {
                            value = (value * 60) / 5 - 1;
                            m_sTimeOut = "00" + Microsoft.VisualBasic.Conversion.Hex(value);
                            // Prefixing "00" and keeping the last two characters pads the code to
                            // two digits: 11 gives "000B" and then "0B".
                            m_sTimeOut = m_sTimeOut.Substring(m_sTimeOut.Length - 2);
                        }
                        else if (value >= mmin_ + 1 && value <= hhour_)
                        {
                            // 13 to 24 continue from 143 in steps of two, so 13 gives 145 ("91")
                            // and 24 gives 167 ("A7").
                            value = (value - mmin_) * 2 + 143;
                            m_sTimeOut = "00" + Microsoft.VisualBasic.Conversion.Hex(value);
                            m_sTimeOut = m_sTimeOut.Substring(m_sTimeOut.Length - 2);
                        }
                        else
                        {
                            m_sTimeOut = "00";
                        }
                    }
                    else if (m_iTimeOutUnit == TimeOutUnit.days)
                    {
                        if (value >= 2 & value <= ddays_)
                        {
                            // 2 to 30 map to 168..196. So 2 gives "A8", the same code the unit
                            // setter uses for days, and 30 gives "C4".
                            value = value + 166;
                            m_sTimeOut = "00" + Microsoft.VisualBasic.Conversion.Hex(value);
                            m_sTimeOut = m_sTimeOut.Substring(m_sTimeOut.Length - 2);
                        }
                        else
                        {
                            m_sTimeOut = "00";
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Runs _Init and turns any exception into an error. The finally block closes the port, so
        /// Init leaves it closed whether it succeeds or fails, and later calls reopen it.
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

        bool _Init()
        {
            // When neither setter has produced a code, the validity code is taken from the unit
            // here.
            if (string.IsNullOrEmpty(m_sTimeOut))
            {
                if (m_iTimeOutUnit == TimeOutUnit.minutes)
                {
                    m_sTimeOut = "00";
                }
                else if (m_iTimeOutUnit == TimeOutUnit.days)
                {
                    m_sTimeOut = "A8";
                }
            }

            // A new SerialPort is created on each Init and configured from CommPort and Settings.
            m_oSp = new SerialPort();
            Terminate();
            m_oSp.PortName = "COM" + CommPort.ToString();
            // Settings needs at least four comma fields; fewer make the indexing throw, and Init
            // returns false through its catch.
            m_oSp.BaudRate = int.Parse(Settings.Split(',')[0]);
            m_oSp.Parity = Parity.None;
            m_oSp.DataBits = int.Parse(Settings.Split(',')[2]);
            m_oSp.StopBits = (StopBits)Enum.Parse(typeof(StopBits), Settings.Split(',')[3]);
            m_oSp.RtsEnable = true;
            OpenSp();

            string strTmp = "";
            byte[] bytes = null;
            // A plain AT checks that the modem answers. Failure is reported as error 8002 with the
            // port name as the parameter.
            if (!SendAtCmd(ref strTmp, ref bytes, "AT", "", cstCr))
            {
                SetErr(8002, "COM" + CommPort.ToString());
                return false;
            }
            else
            {
                // If AT+CMEE=1 fails, the modem's reply itself becomes the error text.
                if (!SendAtCmd(ref strTmp, ref bytes, "AT+CMEE=1", "", cstCr))
                {
                    SetErr(strTmp);
                    return false;
                }
            }

            if (ModemType == CESEnum_ModemType.ismGSM)
            {
                // The GSM steps below run only when this first AT+CSCA, with the unquoted SMSC,
                // fails. When the modem accepts it, none of them is sent and Init succeeds.
                if (!SendAtCmd(ref strTmp, ref bytes, "AT+CSCA=", SMSCCode, cstCr))
                {
                    // AT+CMGF=0 selects PDU mode. SendMsgToComForGSM and RecvMsgForGSM also send
                    // it again themselves.
                    if (!SendAtCmd(ref strTmp, ref bytes, "AT+CMGF=0", "", cstCr))
                    {
                        SetErr(strTmp);
                        return false;
                    }

                    if (!SendAtCmd(ref strTmp, ref bytes, "AT+CSCS=\"IRA\"", "", cstCr))
                    {
                        SetErr(8007);
                        return false;
                    }

                    if (!SendAtCmd(ref strTmp, ref bytes, "AT+CSMP=17,167,0,0", "", cstCr))
                    {
                        SetErr(8007);
                        return false;
                    }

                    // The SMSC is sent again, now in quotes; failure here gives error 8003.
                    if (!SendAtCmd(ref strTmp, ref bytes, "AT+CSCA=", "\"" + SMSCCode + "\"", cstCr))
                    {
                        SetErr(8003);
                        return false;
                    }

                }
            }
            else if (ModemType == CESEnum_ModemType.isCDMA)
            {
                // The CDMA path uses text mode (AT+CMGF=1), unlike the GSM path.
                if (!SendAtCmd(ref strTmp, ref bytes, "AT+CMGF=1", "", cstCr))
                {
                    SetErr(strTmp);
                    return false;
                }

                if (!SendAtCmd(ref strTmp, ref bytes, "AT+CNMI=2,1,0,0,0", "", cstCr))
                {
                    SetErr(strTmp);
                    return false;
                }

                // The result of AT+WSCL is ignored, so a modem that rejects it still initialises.
                SendAtCmd(ref strTmp, ref bytes, "AT+WSCL=6,4", "", cstCr);

                if (!SendAtCmd(ref strTmp, ref bytes, "ATE0Q0V1", "", cstCr))
                {
                    SetErr(strTmp);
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
        /// Opens the port if needed, clears both buffers and writes ATCmd + data + chrs. It then
        /// polls until the accumulated reply contains Symbol or "ERROR". backMsg receives the whole
        /// reply text, and bytes receives the raw bytes of the last chunk read. It returns false on
        /// timeout, a closed port, an exception or any reply containing "ERROR", and records the
        /// cause with SetErr. Callers often overwrite that cause with their own code.
        /// </summary>
        bool SendAtCmd(ref string backMsg, ref byte[] bytes, string ATCmd, object data = null, string chrs = "",
            string Symbol = "OK", bool noReturn = false)
        {
            try
            {
                OpenSp();
                m_oSp.DiscardInBuffer();
                m_oSp.DiscardOutBuffer();
                // A byte array is written raw between the command and the terminator. Any other
                // data, including null, is joined in as text.
                if (data is byte[])
                {
                    byte[] raw = (byte[])data;
                    m_oSp.Write(ATCmd);
                    m_oSp.Write(raw, 0, raw.Length);
                    m_oSp.Write(chrs);
                }
                else
                {
                    m_oSp.Write(ATCmd + data + chrs);
                }
                string recTxt = "";
                TimeSpan ts;

                DateTime t1 = DateTime.Now;
                while (true)
                {
                    DateTime t2 = DateTime.Now;
                    ts = t2.Subtract(t1);

                    // ts.Minutes is only the minutes part of the elapsed time, so the wait ends
                    // with error 8005 once three full minutes have passed.
                    if (ts.Minutes > 2)
                    {
                        SetErr(8005);
                        return false;
                    }

                    if (m_oSp.IsOpen)
                    {
                        // For CDMA reads, a short pause lets more of the reply arrive before
                        // each chunk is added to the text read so far.
                        if (ModemType == CESEnum_ModemType.isCDMA && ATCmd.ToUpper().StartsWith("AT+CMGR="))
                        {
                            Thread.Sleep(50);
                        }

                        // StrConv reads every byte waiting at that moment. Chunks from several
                        // passes are appended, so Symbol can be found across chunk boundaries.
                        if (m_oSp.BytesToRead > 0)
                        {
                            if (ModemType == CESEnum_ModemType.isCDMA && ATCmd.ToUpper().StartsWith("AT+CMGR="))
                            {
                                recTxt += StrConv(ref bytes);
                            }
                            else
                            {
                                recTxt += StrConv(ref bytes);
                            }
                        }
                    }
                    else
                    {
                        SetErr(8006);
                        return false;
                    }

                    // Either marker ends the wait, wherever it appears in the text. noReturn ends
                    // the wait after the first pass, whatever has arrived.
                    if ((recTxt.IndexOf(Symbol) > -1 || recTxt.IndexOf("ERROR") > -1) || noReturn)
                    {
                        break;
                    }
                }
                backMsg = recTxt;

                // The ERROR test also applies when Symbol was found, so a reply containing both
                // counts as a failure.
                if (backMsg.IndexOf("ERROR") > -1)
                {
                    SetErr(backMsg);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("SendAtCmd error:" + ex.Message);
                return false;
            }
        }

        private void _DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Reads all bytes waiting in the port into a new readBuffer, which replaces the caller's
        /// array. Each byte maps to the character with the same code, so 0x41 gives "A" and 0xE9
        /// gives "é". With nothing waiting, it returns "" and leaves readBuffer as it was.
        /// </summary>
        string StrConv(ref byte[] readBuffer)
        {
            int Length = m_oSp.BytesToRead;

            if (Length == 0)
            {
                return "";
            }

            readBuffer = new byte[Length];
            m_oSp.Read(readBuffer, 0, readBuffer.Length);

            string t = "";

            for (int i = 0; i < Length; i++)
            {
                // Each byte becomes two uppercase hex digits and a space, so 10 gives "0A ". The
                // split below skips the trailing empty entry before parsing each pair back.
                string td = String.Format("{0:X}", Convert.ToInt32(readBuffer[i]));
                if (td.Length > 1)
                {
                    t += td + " ";
                }
                else
                {
                    t += "0" + td + " ";
                }
            }

            string[] hexa = t.Split(' ');
            string s2, s3;
            s3 = "";
            foreach (var s1 in hexa)
            {
                if (!String.IsNullOrEmpty(s1))
                {
                    s2 = Char.ConvertFromUtf32(Convert.ToInt32(s1, 16));
                    s3 += s2;
                }
            }


            return s3;
        }

        /// <summary>
        /// Sends a message to one recipient.
        /// </summary>
        /// <param name="recPhone">P1,P2,P3</param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool SendMsgToCom(string recPhone, string msg)
        {
            try
            {
                OpenSp();

                // A number starting with "+" only loses the "+". Any other number gets RegionCode
                // in front first, so RegionCode "+1" with "5550100" gives "15550100".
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

                int index;
                string[] strSends = null;

                // The text becomes UCS-2 hex parts and index is the last part's index. An empty
                // msg gives -1, so the loop never runs and the method returns true without
                // sending.
                index = modSms.StrToUnicode(msg, MaxLen, ref strSends);
                string id = "";
                for (int i = 0; i <= index; i++)
                {
                    if (ModemType == CESEnum_ModemType.ismGSM)
                    {
                        // i is 0-based here, and the GSM sender turns it into part i+1 of index+1.
                        // id is carried across calls, so every part shares the reference GetUDHI
                        // created for part 1.
                        if (SendMsgToComForGSM(recPhone, strSends[i], i, index, ref id))
                        {
                            continue;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (ModemType == CESEnum_ModemType.isCDMA)
                    {
                        // Each CDMA part first tries the UCS-2 sequence and, if that returns
                        // false, the plain CDMA one. Error values from a failed first attempt stay
                        // set even when the fallback succeeds, and an exception is not retried.
                        if (SendMsgToComForCDMA_4G(recPhone, strSends[i]))
                        {
                            continue;
                        }
                        else if (SendMsgToComForCDMA(recPhone, strSends[i]) )
                        {
                            continue;
                        }
                        else
                        {
                            return false;
                        }

                    }
                    else
                    {
                        SetErr("unknown modem type.");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally
            {
                // The port is closed after every send, successful or not.
                Terminate();
            }
        }

        /// <summary>
        /// Sends one part in PDU mode. It announces the PDU length with AT+CMGS, waits for the
        /// "&gt;" prompt, then sends the hex PDU ended by Ctrl-Z (character 26).
        /// </summary>
        bool SendMsgToComForGSM(string recPhone, string msg, int i, int iMsg, ref string id)
        {
            string output = "";
            string strTmp = "";
            byte[] bytes = null;

            if (!SendAtCmd(ref strTmp, ref bytes, "AT+CMGF=0", "", cstCr))
            {
                SetErr(8007);
                return false;
            }

            Thread.Sleep(100);

            int pduLen = modSms.EncodePdu(SMSCCode, recPhone, msg, i + 1, iMsg + 1, ref id, ref output, m_sTimeOut);
            // pduLen counts hex characters without the leading SMSC field, so halving gives
            // octets, written as three decimal digits. 58 characters give 29 and then "029".
            string pduLenHex = "000" + (pduLen / 2).ToString();
            pduLenHex = pduLenHex.Substring(pduLenHex.Length - 3);

            // Symbol ">" makes SendAtCmd return at the input prompt instead of waiting for OK.
            if (!SendAtCmd(ref strTmp, ref bytes, "AT+CMGS=", pduLenHex, "\r", ">"))
            {
                SetErr(8008);
                return false;
            }
            Thread.Sleep(100);
            // The command is empty, so the modem receives only the hex PDU and Ctrl-Z.
            if (!SendAtCmd(ref strTmp, ref bytes, "", output, Convert.ToChar(26).ToString()))
            {
                SetErr(8009);
                return false;
            }
            Thread.Sleep(100);
            return true;
        }

        /// <summary>
        /// Sends one part as UCS-2. It selects the UCS2 character set and CSMP with coding 8, then
        /// addresses the recipient by the number's own UCS-2 hex form. msg, already UCS-2 hex from
        /// StrToUnicode, follows with Ctrl-Z.
        /// </summary>
        bool SendMsgToComForCDMA_4G(string recPhone, string msg)
        {
            string retMsg = "";
            byte[] bytes = null;
            if (!SendAtCmd(ref retMsg, ref bytes, "AT+CSCS=\"UCS2\"", "", cstCr))
            {
                SetErr(8007);
                return false;
            }
            if (!SendAtCmd(ref retMsg, ref bytes, "AT+CSMP=17,167,0,8", "", cstCr))
            {
                SetErr(8007);
                return false;
            }

            string[] strPhoneTmp = null;
            // Only part 0 is used, so a number longer than MaxLen characters is cut. An empty
            // number leaves strPhoneTmp null, and the indexing throws to SendMsgToCom's catch.
            modSms.StrToUnicode(recPhone, MaxLen, ref strPhoneTmp);

            if (!SendAtCmd(ref retMsg, ref bytes, "AT+CMGS=\"" + strPhoneTmp[0] + "\"", "", "\r", ">"))
            {
                SetErr(8007);
                return false;
            }

            if (!SendAtCmd(ref retMsg, ref bytes, "", msg, Convert.ToChar(26).ToString()))
            {
                SetErr(8009);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one part in text mode: AT+CMGS with the quoted number, then the message hex
        /// converted to raw bytes.
        /// </summary>
        bool SendMsgToComForCDMA(string recPhone, string msg)
        {
            string Msg = "";
            byte[] bytes = null;
            // noReturn makes SendAtCmd return after its first polling pass, without waiting for
            // the prompt.
            if (!SendAtCmd(ref Msg, ref bytes, "AT+CMGS=\"" + recPhone + "\"", "", "\r", "OK", true))
            {
                SetErr(8007);
                return false;
            }
            // HexStringToByteArray already appends 0x00 and 0x1A, and chrs adds one more Ctrl-Z
            // after them.
            if (!SendAtCmd(ref Msg, ref bytes, "", modSms.HexStringToByteArray(msg), Convert.ToChar(26).ToString()))
            {
                SetErr(8009);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the port when one exists and is open; with no port or a closed port it returns
        /// true. A failed Close records the exception and returns false.
        /// </summary>
        public bool Terminate()
        {
            try
            {
                if (m_oSp == null)
                {
                    return true;
                }

                if (m_oSp.IsOpen)
                {
                    m_oSp.Close();
                }
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing before _Init has created a port and opens it only when it is closed. Any
        /// Open exception is passed on to the caller's catch.
        /// </summary>
        void OpenSp()
        {
            try
            {
                if (m_oSp == null)
                {
                    return;
                }

                if (!m_oSp.IsOpen)
                {
                    m_oSp.Open();
                }


            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads and deletes stored messages with the reader for the modem type. resultMsg receives
        /// XML such as &lt;msgs&gt;&lt;msg copy="…" num="…"
        /// time="…"&gt;text&lt;/msg&gt;&lt;/msgs&gt;, or "" when nothing was collected.
        /// </summary>
        public bool RecvMsg(ref string resultMsg)
        {
            try
            {
                OpenSp();

                if (ModemType == CESEnum_ModemType.ismGSM)
                {
                    if (!RecvMsgForGSM(ref resultMsg))
                    {
                        return false;
                    }
                }
                else if (ModemType == CESEnum_ModemType.isCDMA)
                {
                    if (!RecvMsgForCDMA(ref resultMsg))
                    {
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
        /// Reads every slot of SIM storage in PDU mode and decodes the sender, time and text with
        /// modSms. Each message becomes a msg element that keeps the raw reply in copy, and each
        /// parsed message is then deleted.
        /// </summary>
        bool RecvMsgForGSM(ref string resultMsg)
        {
            int maxMem;
            string tmpHead;
            string strTmp = "";
            byte[] bytes = null;
            if (!SendAtCmd(ref strTmp, ref bytes, "AT+CPMS=\"SM\"", "", cstCr))
            {
                SetErr(8013);
                return false;
            }

            // Only the +CPMS line is kept, and its third comma field sets how many slots are read.
            // For "+CPMS: 3,20,3,20,3,20" that field is "3", so slots 1 to 3 are read. A reply
            // without "+CPMS:" or a line break makes Substring throw, which RecvMsg turns into
            // false.
            strTmp = strTmp.Substring(strTmp.IndexOf("+CPMS:"));
            strTmp = strTmp.Substring(0, strTmp.IndexOf("\r\n"));
            maxMem = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(strTmp.Split(',')[2]));

            // A slot count of zero is reported as error 8014 and false, not as an empty result.
            if (maxMem <= 0)
            {
                SetErr(8014);
                return false;
            }

            if (!SendAtCmd(ref strTmp, ref bytes, "AT+CMGF=0", "", cstCr))
            {
                SetErr(10);
                return false;
            }

            XmlDocument myDoc = new XmlDocument();
            XmlElement node = myDoc.CreateElement("msgs");

            string cnMsg = "";
            for (int i = 0; i < maxMem; i++)
            {
                // A failed read of any slot returns false and drops all XML collected so far,
                // including messages already deleted from the modem.
                if (!SendAtCmd(ref strTmp, ref bytes, "AT+CMGR=" + (i + 1).ToString(), "", cstCr))
                {
                    SetErr(8013);
                    return false;
                }

                Thread.Sleep(50);
                // Only replies that contain +CMGR: and contain neither ERROR nor the literal
                // marker string are parsed. Other slots are skipped and not deleted.
                if ((strTmp.IndexOf("超时") <= -1) && (strTmp.ToUpper().IndexOf("ERROR") <= -1)
                    & (strTmp.ToUpper().IndexOf("+CMGR:") != -1))
                {
                    XmlElement node2 = myDoc.CreateElement("msg");
                    node2.SetAttribute("copy", strTmp);
                    node.AppendChild(node2);

                    // The PDU is taken to begin at the first "08" in the reply. If the text up to
                    // the next line break is 26 characters or fewer, the whole rest of the reply
                    // is used instead, uppercased, with "OK" and line breaks removed.
                    strTmp = strTmp.Substring(strTmp.IndexOf("08"));
                    tmpHead = strTmp;
                    tmpHead = tmpHead.Substring(0, tmpHead.IndexOf("\r\n"));

                    if (tmpHead.Length <= 26)
                    {
                        tmpHead = strTmp;
                        tmpHead = tmpHead.ToUpper().Replace("OK", "");
                        tmpHead = tmpHead.Replace("\r\n", "");
                    }
                    strTmp = tmpHead;

                    string Doby = modSms.GetDAcode(strTmp);
                    // The sender keeps at most its last 11 characters.
                    node2.SetAttribute("num", Doby.Length > 11 ? Doby.Substring(Doby.Length - 11) : Doby);

                    node2.SetAttribute("time", modSms.GetSCTS(strTmp));

                    // Characters 18-19 are read as the message type, and the text from 20 starts
                    // with the sender's digit count.
                    string byType = strTmp.Substring(18, 2);
                    strTmp = strTmp.Substring(20);

                    // The count is in digits, so an odd count is rounded up to the number of hex
                    // characters stored: 11 becomes 12.
                    int bySCA_Len = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val("&H" + strTmp.Substring(0, 2)));

                    if (bySCA_Len % 2 != 0)
                    {
                        bySCA_Len = bySCA_Len + 1;
                    }

                    // The coding byte follows the 2-character count, the 2-character address type,
                    // the address and one further byte, so it sits at bySCA_Len + 6. With 12
                    // address characters it starts at 18.
                    string cnDCS = strTmp.Substring(bySCA_Len + 6);

                    string cnDCS2 = cnDCS.Substring(0, 2);

                    // For types 06 and 02 no text is decoded, so cnMsg stays empty.
                    cnMsg = "";
                    if (!byType.Equals("06") && !byType.Equals("02"))
                    {
                        // After the coding byte, a message with a sender drops 16 more characters
                        // to reach the text. With a zero-length sender, the text is the last N*2
                        // characters, where N is read as hex at offset 4.
                        strTmp = strTmp.Substring(bySCA_Len + 8);

                        if (bySCA_Len == 0)
                        {
                            strTmp = strTmp.Substring(strTmp.Length - Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val("&H" + strTmp.Substring(4, 2))) * 2);
                        }
                        else
                        {
                            strTmp = strTmp.Substring(16);
                        }

                        // Codings 08 and 18 are read as UCS-2, four hex digits per character; any
                        // other coding is read as packed 7-bit text.
                        if (cnDCS2.Equals("08") || cnDCS2.Equals("18"))
                        {
                            cnMsg = modSms.UCS2GBChr(strTmp, 4);
                        }
                        else
                        {
                            cnMsg = modSms.Decode7bit(strTmp);
                        }
                    }

                    node2.InnerText = cnMsg;

                    // Deletion happens only after the message is in the XML; a failed delete stops
                    // the loop and returns the results collected so far.
                    if (!SendAtCmd(ref strTmp, ref bytes, "AT+CMGD=" + (i + 1).ToString(), "", cstCr))
                    {
                        SetErr(11);
                        break;
                    }
                }
            }

            if (node.ChildNodes.Count > 0)
            {
                resultMsg = node.OuterXml;
            }
            else
            {
                resultMsg = "";
            }
            return true;
        }

        /// <summary>
        /// Reads message storage in text mode. Each slot's +CMGR header is split on commas for the
        /// number and time, and the body is cut to the length in the last header field. Kept
        /// messages are added to the XML and deleted.
        /// </summary>
        bool RecvMsgForCDMA(ref string resultMsg)
        {
            int maxMem;
            string strTmp = "";
            byte[] bytes = null;

            if (!SendAtCmd(ref strTmp, ref bytes, "AT+CPMS=\"MT\"", "", cstCr))
            {
                SetErr(8013);
                return false;
            }

            // Everything after "+CPMS:" up to the line break is kept, and its first comma field
            // sets the slot count. For " 3,50,3,50" Val skips the space and gives 3.
            strTmp = strTmp.Substring(strTmp.IndexOf("+CPMS:") + 6);
            strTmp = strTmp.Substring(0, strTmp.IndexOf("\r\n"));
            //"+CPMS: "SM-P",0,50,"SM-P",1,50,"SM-P",1,50;"
            maxMem = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(strTmp.Split(',')[0]));

            if (maxMem <= 0)
            {
                SetErr(8014);
                return false;
            }

            XmlDocument myDoc = new XmlDocument();
            XmlElement node = myDoc.CreateElement("msgs");

            for (int i = 0; i < maxMem; i++)
            {
                Thread.Sleep(50);
                // Unlike the GSM reader, a failed read here only skips that slot. A reply must
                // contain OK and lack the marker string to be parsed.
                if (SendAtCmd(ref strTmp, ref bytes, "AT+CMGR=" + (i + 1).ToString(), "", cstCr) && strTmp.IndexOf("超时") <= -1
                    && strTmp.ToUpper().IndexOf("OK") != -1)
                {
                    string recvMem = strTmp;  //the msg copy

                    int start = strTmp.IndexOf("+CMGR:");
                    if (start >= 0)
                    {
                        strTmp = strTmp.Substring(start + 6);
                        start = strTmp.IndexOf("\r\n");

                        if (start >= 0)
                        {
                            // The header runs up to the first line break after "+CMGR:".
                            string strHead = strTmp.Substring(0, start);
                            string strMsg = strTmp.Substring(start + 2);

                            string[] allhead = strHead.Split(',');

                            // At least eight header fields are needed; the last one is the body
                            // length and must be positive.
                            if (allhead.Length >= 8)
                            {
                                int _length = Convert.ToInt32(allhead[allhead.Length - 1]);

                                if (_length > 0)
                                {

                                    // Field 1 gives the number, and fields 2 and 3 joined by a
                                    // space give the time. ReplaceDouble strips one pair of
                                    // surrounding quotes from each result.
                                    string sNum = allhead[1];
                                    sNum = modSms.ReplaceDouble(sNum);
                                    string sTime = allhead[2] + " " + allhead[3];
                                    sTime = modSms.ReplaceDouble(sTime);

                                    string cnMsg;
                                    // Only headers whose field 5 equals 2 are kept; others are
                                    // skipped by continue and stay in storage. A body shorter than
                                    // _length makes Substring throw, which RecvMsg turns into
                                    // false.
                                    if (Convert.ToInt32(allhead[5]) == 2)
                                    {
                                        cnMsg = strMsg.Substring(0, _length);
                                    }
                                    else
                                    {
                                        continue;
                                    }

                                    XmlElement node2 = myDoc.CreateElement("msg");
                                    node2.SetAttribute("copy", recvMem);
                                    node2.SetAttribute("num", sNum);
                                    node2.SetAttribute("time", sTime);

                                    node2.InnerText = cnMsg;
                                    node.AppendChild(node2);

                                    // A failed delete stops reading and returns the messages
                                    // collected so far, as in the GSM reader.
                                    if (!SendAtCmd(ref strTmp, ref bytes, "AT+CMGD=" + (i + 1).ToString(), "", cstCr))
                                    {
                                        SetErr(11);
                                        break;
                                    }

                                }
                            }
                        }
                    }
                }
            }

            if (node.ChildNodes.Count > 0)
            {
                resultMsg = node.OuterXml;
            }
            else
            {
                resultMsg = "";
            }

            return true;
        }
    }

    /// <summary>
    /// Selects the AT sequences used by Init, SendMsgToCom and RecvMsg. Any other value makes them
    /// fail with "unknown modem type.".
    /// </summary>
    public enum CESEnum_ModemType
    {
        ismGSM = 0,
        isCDMA = 1
    }
}
