/*
 * Converts between text and the hex strings used in SMS PDUs. Outgoing text is split into UCS-2
 * hex parts, and each part is wrapped into a PDU with recipient digits, validity code and an
 * optional multipart header. Incoming PDUs are read at fixed hex-character offsets for sender,
 * timestamp and text, decoded as UCS-2 or packed 7-bit. All members are static and keep no state.
 */
using System;
using System.Linq;
using Microsoft.VisualBasic;

public class modSms
{
	/// <summary>
	/// One field per PDU piece, concatenated in field order by EncodePdu.
	/// </summary>
	private struct SendMsgType
	{
		public string c_1_lenAdrSMSC;
		public string c_2_C1;
		public string c_3_adrSmsc;
		public string c_4_C2;
		public string c_5_C3;
		public string c_6_lenRecPhone;
		public string c_7_C4;
		public string c_8_recPhone;
		public string c_9_C5;
		public string c_a_C6;
		public string c_b_C7;
		public string c_c_lenMsg;
		public string c_d_UDHI;
		public string c_e_Msg;
	}

	public static byte[] HexStringToByteArray(string str)
	{
		if (string.IsNullOrEmpty(str))
		{
			return null;
		}
		int i_s = 0;
		// "4142" gives {0x41, 0x42, 0x00, 0x1A}, so a zero byte and Ctrl-Z follow the parsed
		// pairs. An odd-length string makes Substring throw, and null or empty returns null.
		long arrCength = str.Length / 2 + 2;
		byte[] ByteArray = new byte[arrCength];
		for (int i = 0; i < str.Length; i += 2)
		{
			ByteArray[i_s] = byte.Parse(Microsoft.VisualBasic.Conversion.Val("&H" + str.Substring(i, 2)).ToString());
			i_s += 1;
		}
		ByteArray[arrCength - 2] = 0;
		ByteArray[arrCength - 1] = 0x1A;
		return ByteArray;
	}

	public static int EncodePdu(string AdrSmsc, string recPhone, string msg, int i, int n, ref string id,
		ref string output, string TimeOut)
	{
		int iFirstSmscLen = 2;

		string udhi;
		SendMsgType typ = default(SendMsgType);
		typ.c_1_lenAdrSMSC = "";
		typ.c_2_C1 = "";
		typ.c_3_adrSmsc = "00";
		// "51" differs from "11" by the 0x40 bit, set only for multipart messages, whose data
		// starts with the header from GetUDHI.
		typ.c_4_C2 = n > 1 ? "51" : "11";
		typ.c_5_C3 = "00";
		// The length is the digit count, not octets.
		typ.c_6_lenRecPhone = FormatHex(recPhone.Length, 2);
		typ.c_7_C4 = "91";
		TransNumbers(recPhone, ref typ.c_8_recPhone);
		typ.c_9_C5 = "00";
		typ.c_a_C6 = "08";
		// TimeOut is the two-digit validity code built by RenteRel.
		typ.c_b_C7 = TimeOut;
		udhi = GetUDHI(i, n, ref id);
		// User data length in octets, counted from the hex characters of text plus header: 8 text
		// and 12 header characters give 10, "0A".
		typ.c_c_lenMsg = FormatHex((msg.Length + udhi.Length) / 2, 2);
		typ.c_d_UDHI = udhi;
		typ.c_e_Msg = msg;

		output = output + typ.c_1_lenAdrSMSC + typ.c_2_C1 + typ.c_3_adrSmsc
			+ typ.c_4_C2 + typ.c_5_C3 + typ.c_6_lenRecPhone + typ.c_7_C4
			+ typ.c_8_recPhone + typ.c_9_C5 + typ.c_a_C6 + typ.c_b_C7 + typ.c_c_lenMsg
			+ typ.c_d_UDHI + typ.c_e_Msg;

		// The count leaves out the leading two characters, the "00" SMSC field; the caller halves
		// it for AT+CMGS.
		return output.Length - iFirstSmscLen;
	}

	private static string GetUDHI(int i, int n, ref string id)
	{
		//The UDH Structure
		//byte First: Length of UserDataHeader
		//Second: Information Element Identifier, equal to 00 (Concatenated short messages,
		//                  8-bit reference number)
		//              01 (Nation language locking shift tables)
		//              02 (Nation language single shift tables)
		//Third: Length of the rest Information Element
		//Fourth: In this instance, 8-bit reference number. It usually is set with a value ranging from 0 to 100.
		//Fifth: The total message count
		//Sixth: The first, second, third, etc element, usually starts with 01
		if (n <= 1)
		{
			return "";
		}
		else
		{
			// A random reference is drawn for part 1 and kept in id, so later parts reuse it when
			// the caller passes the same variable. With i 2, n 3 and id "2A" the result is
			// "0500032A0302".
			if (i == 1)
			{
				id = FormatHex(new Random().Next(0, 100), 2);
			}

			return "" + "05" + "00" + "03" + id + FormatHex(n, 2) + FormatHex(i, 2);
		}
	}

	private static int TransNumbers(string oldStr, ref string newStr)
	{
		newStr = "";
		if (string.IsNullOrEmpty(oldStr))
		{
			return 0;
		}

		int len;

		len = oldStr.Length;
		int i = 0;
		// Digits are swapped in pairs, and an odd count is padded with F: "12345" gives "2143F5".
		while (i < len)
		{
			string strTmpHigh = oldStr.Substring(i, 1);
			i++;
			string strTmpLow = (i == len) ? "F" : oldStr.Substring(i, 1);
			i++;
			newStr = newStr + strTmpLow + strTmpHigh;
		}
		return newStr.Length;
	}

	private static string FormatHex(int num, int len = 0)
	{
		string strTmp = Microsoft.VisualBasic.Conversion.Hex(num);
		if (len > 0)
		{
			// PadLeft never shortens, so larger values keep all their digits.
			strTmp = strTmp.PadLeft(len, '0');
		}
		return strTmp;
	}

	public static int StrToUnicode(string oldStr, int len, ref string[] arr)
	{
		int index;
		index = -1;
		if (string.IsNullOrEmpty(oldStr))
		{
			return index;
		}

		int arrLen = oldStr.Length;
		// Longer text leaves 3 characters per part for the header. len 70 with 150 characters
		// gives parts of 67, 67 and 16 and returns 2. Empty input returns -1 and leaves arr
		// unchanged.
		if (arrLen > len)
		{
			len = len - 3;
		}
		int totalCount = (int)Math.Ceiling((double)arrLen / len);

		arr = new string[totalCount];

		string hexStr = "";
		int i = 0;  //0 based
		while (i < arrLen)
		{
			// Each UTF-16 code unit becomes four hex digits: "A" gives "0041".
			string strTemp = Microsoft.VisualBasic.Conversion.Hex(Microsoft.VisualBasic.Strings.AscW(oldStr.Substring(i, 1)));

			if (strTemp.Length < 4)
			{
				strTemp = strTemp.PadLeft(4, '0');
			}
			hexStr = hexStr + strTemp;

			// A part closes when one more character would exceed len characters, or at the last
			// character.
			if (hexStr.Length + 4 > len * 4 || i == (arrLen - 1))
			{
				index++;
				arr[index] = hexStr;
				hexStr = "";
			}
			i++;
		}
		return index;
	}

	public static string GetDAcode(string msg)
	{
		string strReturn = "";

		int sAdr_Len;
		string sAdr;
		int i;
		string sTmp;
		string sAdrStr;

		// For types 06 and 02, the address length is read at 22, its type at 24 and its digits
		// from 26, and the last 13 digits are kept.
		if ((msg.Substring(18, 2) == "06") || (msg.Substring(18, 2) == "02"))
		{
			sAdr_Len = System.Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val("&H" + msg.Substring(22, 2)));
			sAdr_Len = sAdr_Len % 2 != 0 ? (sAdr_Len + 1) : sAdr_Len;
			sAdr = msg.Substring(26, sAdr_Len);

			sAdrStr = "";
			for (i = 0; i < sAdr.Length; i += 2)
			{
				sAdrStr += Microsoft.VisualBasic.Strings.StrReverse(sAdr.Substring(i, 2));
			}

			sAdrStr = sAdrStr.Replace("F", "");
			sAdrStr = sAdrStr.Substring(Math.Max(0, sAdrStr.Length - 13));
			if (msg.Substring(24, 2) == "91")
			{
				sAdrStr = "+" + sAdrStr;
			}
			strReturn = sAdrStr;
			return strReturn;
		}
		else
		{
			sAdr_Len = System.Convert.ToInt32(msg.Substring(0, 2));
			sTmp = msg.Substring(4, (sAdr_Len - 1) * 2); //SMSC
			// The SMSC length is read as decimal, so "08" skips to offset 18. Dropping two more
			// characters leaves the sender length, then its type, then the digits at offset 4.
			sAdr = msg.Substring((sAdr_Len * 2) + 3 - 1, msg.Length - ((sAdr_Len * 2) + 2));

			sAdrStr = "";
			sAdr = sAdr.Substring(2, sAdr.Length - 2);
			int iTmp = Hex2Dec(sAdr.Substring(0, 2));
			if (iTmp % 2 != 0)
			{
				iTmp += 1;
			}
			for (i = 0; i <= (iTmp - 2); i += 2)
			{
				sTmp = sAdr.Substring(i + 5 - 1, 2);
				sTmp = Microsoft.VisualBasic.Strings.StrReverse(sTmp);
				sAdrStr += sTmp;
			}
		}

		sAdrStr = sAdrStr.Replace("F", "");
		sAdrStr = sAdrStr.Substring(Math.Max(0, sAdrStr.Length - 11));
		// An address type of "91" at offset 22 adds a leading "+".
		if (msg.Substring(22, 2) == "91")
		{
			sAdrStr = "+" + sAdrStr;
		}
		strReturn = sAdrStr;

		return strReturn;
	}

	public static string GetSCTS(string msg)
	{
		string sSms = "";
		int iSca_Len;
		string sSca_Len;
		int iADDR_DA, NewADDR_DA_Renamed;
		int i;
		string[] oADDR_DA_Head = new string[15];
		string sHead;
		sHead = msg;

		if ((msg.Substring(18, 2) == "06") || (msg.Substring(18, 2) == "02"))
		{
			return "";
		}
		iSca_Len = System.Convert.ToInt32(sHead.Substring(0, 2));
		// Skips the SMSC part, the first byte, the sender length and type, the address and two
		// further bytes, so NewADDR_DA_Renamed is the address characters plus 8.
		sSca_Len = sHead.Substring(iSca_Len * 2 + 3 - 1, sHead.Length - (iSca_Len * 2 + 2));
		sSca_Len = sSca_Len.Substring(2, sSca_Len.Length - 2);
		iADDR_DA = System.Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val("&H" + sSca_Len.Substring(0, 2)));
		if (iADDR_DA % 2 != 0)
		{
			iADDR_DA += 1;
		}
		NewADDR_DA_Renamed = iADDR_DA + 9 - 1;
		sSca_Len = sSca_Len.Substring(NewADDR_DA_Renamed);

		for (i = 0; i <= 14; i += 2)
		{

			oADDR_DA_Head[i] = Microsoft.VisualBasic.Strings.StrReverse(sSca_Len.Substring(i, 2));
		}

		// The seven swapped pairs are read as year, month, day, hour, minute, second and a zone in
		// quarter hours. Zone "32" prints "[GMT8]".
		sSms = "20" + oADDR_DA_Head[0] + "/" + oADDR_DA_Head[2] + "/" + oADDR_DA_Head[4];
		sSms = sSms + " --" + oADDR_DA_Head[6] + ":" + oADDR_DA_Head[8] + ":" + oADDR_DA_Head[10];
		sSms = sSms + " - [GMT" + ((Microsoft.VisualBasic.Conversion.Val(oADDR_DA_Head[12]) * 15.0) / 60.0) + "]";
		return sSms;
	}

	/// <summary>
	/// Turns each group of step hex digits into one character: "00410042" with step 4 gives "AB".
	/// </summary>
	public static string UCS2GBChr(string msg, int step)
	{
		string sRet = "";
		for (int i = 0; i < msg.Length; i += step)
		{
			sRet += Microsoft.VisualBasic.Strings.ChrW(System.Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val("&H" + msg.Substring(i, step)))).ToString();
		}
		return sRet;
	}

	/// <summary>
	/// Reads exactly two hex digits, uppercase only: "1A" gives 26, and a lowercase letter counts
	/// as 0.
	/// </summary>
	private static int Hex2Dec(string dhex)
	{
		double iRet = 0.0;
		string StrTmp;
		string s = Microsoft.VisualBasic.Strings.StrReverse(dhex);
		for (int k = 0; k < 2; k++)
		{
			StrTmp = s.Substring(k, 1);
			if (IsNumeric(StrTmp))
			{
				iRet += (Microsoft.VisualBasic.Conversion.Val(StrTmp) * Math.Pow(16.0, k));
			}
			else
			{
				switch (StrTmp)
				{
				case "A":
					StrTmp = "10";
					break;
				case "B":
					StrTmp = "11";
					break;
				case "C":
					StrTmp = "12";
					break;
				case "D":
					StrTmp = "13";
					break;
				case "E":
					StrTmp = "14";
					break;
				case "F":
					StrTmp = "15";
					break;
				default:
					break;
				}

				iRet += (Microsoft.VisualBasic.Conversion.Val(StrTmp) * Math.Pow(16.0, k));
			}
		}
		return Convert.ToInt32(iRet);
	}

	/// <summary>
	/// Octet k keeps its low 8-k bits for character k and passes its high k bits on to character
	/// k+1. After every seventh octet, an extra slot makes a character from the carry alone.
	/// "E8329BFD06" gives "hello". Code values become characters directly; 0, 10, 19, 20, 22, 24
	/// and 25 are dropped.
	/// </summary>
	public static string Decode7bit(string PduString)
	{
		string sRetMsg = "";

		string[,] tmp2Bin;
		tmp2Bin = new string[256, 2];
		string decim;
		int operat;
		int isevenoradd;
		operat = 0;
		isevenoradd = 0;
		string code;
		string code2;

		for (int cut = 0; cut <= PduString.Length - 2; cut += 2)
		{
			operat++;
			isevenoradd++;

			decim = PduString.Substring(cut, 2);
			decim = Microsoft.VisualBasic.Conversion.Val("&H" + decim).ToString();
			decim = Dec2Bin(decim, true);
			tmp2Bin[operat, 0] = decim.Substring(0, isevenoradd);
			tmp2Bin[operat, 1] = decim.Substring(isevenoradd, decim.Length - isevenoradd);
			if (isevenoradd == 7)
			{
				operat++;
				isevenoradd = 0;
			}
		}
		for (int i = 1; i <= operat; i++)
		{
			code = tmp2Bin[i, 1];
			code2 = tmp2Bin[i - 1, 0];
			code = code + code2;
			switch (Bin2Dec(code))
			{
			case 10:
			case 19:
			case 20:
			case 22:
			case 24:
			case 25:
				break;
			default:
				if (Bin2Dec(code) != 0)
				{
					sRetMsg = sRetMsg + Microsoft.VisualBasic.Strings.ChrW(Bin2Dec(code)).ToString();
				}
				break;
			}
		}

		return sRetMsg;
	}

	private static string Dec2Bin(string decim, bool flag)
	{
		string binary = "";
		int deci = System.Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(decim));
		while (deci > 0)
		{
			if (deci % 2 != 0)
			{
				binary = binary + "1";
			}
			else
			{
				binary = binary + "0";
			}
			deci = deci / 2;
		}
		binary = Microsoft.VisualBasic.Strings.StrReverse(binary);

		if (binary.Length < 8)
		{
			// With flag, byte values always come back 8 digits long, and 0 gives "00000000", which
			// the splits in Decode7bit rely on.
			binary = (flag ? binary.PadLeft(8, '0') : (binary.Length != 7 ? "0" + binary : binary));
		}

		return binary;
	}

	private static int Bin2Dec(string bina)
	{
		string StrTmp;
		int iRet = 0;
		string s = Microsoft.VisualBasic.Strings.StrReverse(bina);
		for (int k = 0; k < (bina.Length); k++)
		{
			StrTmp = s.Substring(k, 1);
			iRet = iRet + System.Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(StrTmp)) * (1 << k);
		}
		return iRet;
	}

	private static bool IsNumeric(string val)
	{
		int result;
		if (string.IsNullOrEmpty(val))
		{
			return false;
		}

		return int.TryParse(val, out result);
	}

	public static string ReplaceDouble(string s)
	{
		string ret = s;
		// A value quoted at both ends loses both quotes; anything else is returned unchanged.
		if ((ret.Length >= 2) && ret.StartsWith("\"") && ret.EndsWith("\""))
		{
			ret = ret.Substring(1);
			ret = ret.Substring(0, (ret.Length - 1));
		}
		return ret;
	}
}
