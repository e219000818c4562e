/*
 * Provides static helpers for string and number checks, delimited-list set operations, file and
 * path handling, hashing, random or time-based identifiers, XML attribute reads, version
 * comparison and process launching. The static constructor fills the 62-character alphabet that
 * RandomString and RandomNumberStr draw from, and the runtime runs it before any member is used.
 * The list and set helpers wrap both the list and the item in the separator before a
 * case-insensitive IndexOf, so only whole items match, and the set operations are built from the
 * single-item helpers. GetHint keeps the last issued millisecond value in a shared field under a
 * lock, so concurrent callers get strictly increasing prefixes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.Mail;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Text;
using System.Reflection;
using System.Collections;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace Aldetra.EasyShare.PublicFunctions
{
    /// <summary>
    /// esShare 全局方法类,静态函数
    /// </summary>
    public static class Pubfunc
    {
        #region 变量
        /// <summary>
        /// 随机串字符表
        /// </summary>
        private static char[] chars = new char[62];
        
        /// <summary>
        /// 上次唯一ID
        /// </summary>
        private static long m_lLastTimestamp = 0;

        /// <summary>
        /// 多线程互斥锁
        /// </summary>
        private static readonly object m_oLockObj = new();
        #endregion

        /// <summary>
        /// 随机数与随机串初始化
        /// </summary>
        static Pubfunc()
        {
            //生成随机串字符表
            string letters = "abcdefghijklmnopqrstuvwxyz";
            // i is the next free slot across all three loops, so lowercase fills 0-25, uppercase
            // fills 26-51 and digits fill 52-61, which uses all 62 slots of chars.
            int i = 0;
            foreach (char c in letters)
            {
                chars[i] = c;
                i++;
            }
            // The same string is reused in upper case for the second block of 26 slots.
            letters = letters.ToUpper();
            foreach (char c in letters)
            {
                chars[i] = c;
                i++;
            }
            foreach (char c in "0123456789")
            {
                chars[i] = c;
                i++;
            }
        }

        #region 服务器端文件支持扩展内容定义

        /// <summary>
        /// 产品结构文件扩展名
        /// </summary>
        public const string cstProFileTypeExts = ".prt|.asm|.drw|.frm|.lay|.sec|.dgm|.rep|.mrk|.igs|.des|.stl|.wrl|.set|.vda|.stp|.stl|.obj|.PRT|.ASM|.DRW|.FRM|.LAY|.SEC|.DGM|.REP|.MRK|.IGS|.DES|.STL|.WRL|.SET|.VDA|.STP|.STL|.OBJ";

        /// <summary>
        /// 缩略图图像文件扩展名
        /// </summary>
        private const string cstImageFileTypeExts = ".png|.jpg|.jpeg|.bmp|.gif|.tiff|.tga|.exif|.fpx|.ico";

        #endregion

        /// <summary>
        /// 获取不包含非windows文件名非法字符的文件名
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string PureFileName(string fileName)
        {
            // Null and empty input both give an empty string instead of throwing.
            if (string.IsNullOrEmpty(fileName))
            {
                return "";
            }
            // Removes every run of backslash, slash, asterisk, question mark, angle brackets,
            // pipe, both quote kinds, CR and LF. Colon is not in the class, so it survives.
            // Example: "a/b*?c" becomes "abc".
            return Regex.Replace(fileName, @"[\\/\*\?<>\|'""\n\r]+", "");
        }

        /// <summary>
        /// 文件内容转为Base64字符串
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string File2Base64(string path)
        {
            // A missing path, a missing file, a zero-length file and any IO error all return an
            // empty string, so callers cannot tell an empty file from a failed read.
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            if (!File.Exists(path))
            {
                return "";
            }
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    if (fs.Length == 0)
                    {
                        return "";
                    }
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);
                    return Convert.ToBase64String(buffer);
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Base64字符串保存为文件
        /// </summary>
        /// <param name="base64"></param>
        /// <param name="savePath"></param>
        /// <returns></returns>
        public static bool Base642File(string base64, string savePath)
        {
            // Null or empty input returns false without touching the disk.
            if (string.IsNullOrEmpty(base64))
            {
                return false;
            }
            // Decoding happens before any directory or file change. Malformed Base64 therefore
            // throws FormatException and leaves an existing file at savePath untouched.
            byte[] buffer = Convert.FromBase64String(base64);
            // Creates the parent folder, including any missing intermediate folders, before the
            // file is opened.
            if (!Directory.Exists(Path.GetDirectoryName(savePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            }
            // The old file is deleted first so the new bytes replace it completely. Otherwise
            // OpenOrCreate would overwrite only its leading part and leave a longer old tail
            // behind.
            if (File.Exists(savePath))
            {
                File.Delete(savePath);
            }
            using (FileStream fs = new FileStream(savePath, FileMode.OpenOrCreate))
            {
                fs.Write(buffer, 0, buffer.Length);
                fs.Flush();
                fs.Close();
            }
            return true;
        }

        /// <summary>
        /// 判断文件名命名合法性，不支持字符: / : * ? " < > |
        /// </summary>
        private static Regex oReg = new("[\\/\\*\\?<>\\|'\"]+");

        /// <summary>
        /// Uses the same character class as PureFileName without CR and LF, and returns true when
        /// none of those characters appears. Colon is not in the pattern, so a name containing ':'
        /// passes. A null name throws from Regex.IsMatch.
        /// </summary>
        public static bool IsValidName(string name)
        {
            return !oReg.IsMatch(name);
        }

        /// <summary>
        /// 字符串转int
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static int ToInt(string v)
        {
            // Any text that int.TryParse rejects gives 0, including overflow past Int32 and
            // decimals such as "1.5". A result of 0 is therefore ambiguous with a real zero.
            if (string.IsNullOrEmpty(v))
                return 0;

            int result = 0;
            int.TryParse(v, out result);
            return result;
        }

        /// <summary>
        /// 是否整数
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsInt(string val)
        {
            if (string.IsNullOrEmpty(val))
                return false;
            else
            {
                int parsedValue = 0;
                // Surrounding whitespace and a leading sign are accepted, while "12.0" and values
                // outside Int32 are rejected.
                return int.TryParse(val, out parsedValue);
            }
        }

        /// <summary>
        /// 是否数字格式
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsNumeric(string val) {

            if (string.IsNullOrEmpty(val))
                return false;
            else
            {
                double parsedValue = 0;
                // double.TryParse with default styles accepts a decimal point, thousand separators
                // and exponents, so "1e3" counts as numeric here.
                return double.TryParse(val, out parsedValue);
            }
        }

        /// <summary>
        /// 是否数字格式
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsLong(string val)
        {
            if (string.IsNullOrEmpty(val))
                return false;
            else
            {
                long parsedValue = 0;
                // The range is Int64, so "3000000000" passes here but fails IsInt.
                return long.TryParse(val, out parsedValue);
            }
        }

        /// <summary>
        /// 是否数字格式
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsDecimal(string val)
        {
            if (string.IsNullOrEmpty(val))
                return false;
            else
            {
                Decimal parsedValue = 0;
                // Decimal parsing accepts a decimal point and thousand separators but not
                // exponents, so "1e3" is false here while IsNumeric accepts it.
                return Decimal.TryParse(val, out parsedValue);
            }
        }

        /// <summary>
        /// 值是否时间类型
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsDate(string val)
        {
            if (string.IsNullOrEmpty(val))
                return false;
            else
            {
                /* 年份必须合理，2000x等无效*/
                DateTime parsedDate;
                // Parsing follows the current culture's date formats.
                bool f = DateTime.TryParse(val, out parsedDate);
                if (f)
                {
                    // A parse that lands on the day of DateTime.MinValue is accepted outright and
                    // skips the lower-bound test below.
                    if (DateTime.MinValue.Date == parsedDate.Date)
                        return true;

                    // Otherwise only values strictly after the fixed lower bound are dates. A
                    // value exactly at the bound fails because CompareTo must be positive.
                    f = parsedDate.CompareTo(new DateTime(1753, 1, 1)) > 0;
                }
                return f;
            }
        }

        /// <summary>
        /// 百分比字符串，转换为decimal
        /// </summary>
        /// <param name="perc"></param>
        /// <returns></returns>
        public static decimal PercentageToDecimal(string perc)
        {
            try
            {
                // Only whole-number digits with an optional trailing percent sign match, so "50%"
                // and "50" both give 0.5.
                string RegexStr = @"^(?<num>[\d]{1,})(%?)$";
                // When the input does not match, the group is empty and Decimal.Parse("") throws,
                // so the catch returns 1, that is 100%. "12.5%", "abc" and null all give 1.
                return Decimal.Parse(Regex.Match(perc, RegexStr).Groups["num"].Value) / Decimal.Parse("100");
            }
            catch
            {
                return Decimal.One;
            }
        }

        /// <summary>
        /// 获得唯一的文件名，如果有同名的，则名后加数字再判断，直到不同名
        /// </summary> 
        /// <param name="oldPath">文件存储地址</param>
        /// <param name="fileName">源文件名</param>
        /// <returns></returns>
        public static string GetPathNotRepeat(string oldPath, ref string fileName)
        {
            string result = "";
            // If nothing exists at oldPath, it is returned unchanged and fileName is left as it
            // was.
            if (File.Exists(oldPath))
            {
                // For a path without an extension, a counter starting at 0 is appended directly to
                // both the path and the name. Example: if "data" and "data0" both exist, the
                // result is "data1".
                if (!Path.HasExtension(oldPath))
                {
                    int n = 0;
                    while (File.Exists(oldPath + n))
                    {
                        n++;
                    }
                    result = oldPath + n;
                    fileName = fileName + n;
                }
                else
                {
                    // For a path with an extension, the counter starts at 1 and goes before the
                    // extension after an underscore. Example: if "a.txt" exists the result is
                    // "a_1.txt", or "a_2.txt" if that also exists.
                    int n = 0;
                    string fileExt = Path.GetExtension(oldPath);
                    do
                    {
                        n++;
                        result = oldPath.Substring(0, oldPath.LastIndexOf(".")) + "_" + n + fileExt;
                    }
                    while (File.Exists(result));

                    // fileName is rebuilt from the final path, so it takes the last segment of
                    // that path even if the caller's name differed.
                    fileName = Path.GetFileName(result);
                }
            }
            else
            {
                //默认名称
                result = oldPath;
            }
            return result;
        }

        /// <summary>
        /// 产生随机数串:时间函数{秒数1970至今的秒数}+qweqe{随机五位数}
        /// </summary>
        /// <returns></returns>
        public static string GetRndName()
        {
            // The OLE Automation date is a day count with a fractional day. Its text has '.'
            // removed and is then forced to exactly 11 characters, by truncating or by
            // right-padding with zeros.
            string sTimestamp = DateTime.Now.ToOADate().ToString();
            sTimestamp = sTimestamp.Replace(".", "");
            if (sTimestamp.Length > 11)
            {
                sTimestamp = sTimestamp.Substring(0, 11);
            }
            else
            {
                sTimestamp = sTimestamp.PadRight(11, '0');
            }

            // A new Random is created on each call. Next(0, 9999) gives 0 to 9998, which is padded
            // to four digits and joined to the time part with a space, for example "45123678901
            // 0042".
            Random ro = new();
            int i = ro.Next(0, 9999);
            sTimestamp += " " + i.ToString().PadLeft(4, '0');
            return sTimestamp;
        }

        /// <summary>
        /// 计算字符串md5编码
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string MD5_Str(string s)
        {
            string strResult = "";
            // Hashes the UTF-8 bytes of s; a null s throws from GetBytes.
            byte[] tmpByte = Encoding.GetEncoding("utf-8").GetBytes(s);
            MD5CryptoServiceProvider md5 = new();
            byte[] md5Bytes = md5.ComputeHash(tmpByte);

            for (int i = 0; i < md5Bytes.Length; i++)
            {
                // Each of the 16 digest bytes becomes two lowercase hex digits, giving 32
                // characters that are uppercased on return.
                strResult += ((int)(md5Bytes[i])).ToString("x2");
            }
            return strResult.ToUpper();
        }

        /// <summary>
        /// 计算文件MD5码
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string MD5_File(string path, bool toUpper = true)
        {
            string strResult = "";
            MD5 oMD5 = new MD5CryptoServiceProvider();
            // FileShare.ReadWrite lets the hash be taken while another handle has the file open
            // for writing. A missing file throws FileNotFoundException to the caller.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // ComputeHash on a stream reads it to the end in blocks, so the whole file is not
                // held in memory at once.
                byte[] retVal = oMD5.ComputeHash(file);
                file.Close();

                for (int i = 0; i < retVal.Length; i++)
                {
                    strResult += ((int)(retVal[i])).ToString("x2");
                }
            }
            // With toUpper false the lowercase form is returned, which matches MD5_Str1; the
            // default matches MD5_Str.
            if (!toUpper) return strResult;
            return strResult.ToUpper();
        }

        /// <summary>
        /// 计算字符串md5编码
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string MD5_Str1(string s)
        {
            string strResult = "";
            byte[] tmpByte = Encoding.GetEncoding("utf-8").GetBytes(s);
            MD5CryptoServiceProvider md5 = new();
            byte[] md5Bytes = md5.ComputeHash(tmpByte);

            for (int i = 0; i < md5Bytes.Length; i++)
            {
                strResult += ((int)(md5Bytes[i])).ToString("x2");
            }
            // Gives the same digest as MD5_Str, left in lowercase, so the two results differ only
            // in letter case.
            return strResult;
        }

        /// <summary>
        /// Draws len characters uniformly from the 62-character alphabet with the cryptographic
        /// generator. A len of zero or less returns an empty string.
        /// </summary>
        public static string RandomString(int len = 10)
        {
            string result = "";
            int i = 0;
            int cLen = chars.Length;
            for (int j = 0; j < len; j++)
            {
                i = RandomNumberGenerator.GetInt32(cLen);
                result += chars[i].ToString();
            }
            return result;
        }

        /// <summary>
        /// The local digit table shadows the static alphabet, so the output contains only digits
        /// and may start with zeros.
        /// </summary>
        public static string RandomNumber(int len = 10)
        {
            char[] chars = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
            string result = "";
            int i = 0;
            int cLen = chars.Length;
            for (int j = 0; j < len; j++)
            {
                i = RandomNumberGenerator.GetInt32(cLen);
                result += chars[i].ToString();
            }
            return result;
        }

        /// <summary>
        /// 获得时间戳+4数字的唯一字符串
        /// </summary>
        /// <returns></returns>
        public static string RandomNo()
        {
            // Joins the seconds since the fixed base in _GetTimestamp with the first four digits
            // of a random non-negative int.
            return _GetTimestamp() + new Random().Next().ToString().Substring(0, 4);
        }

        /// <summary>
        /// 返回时间戳，自2001-03-27起的秒数
        /// </summary>
        /// <returns></returns>
        private static string _GetTimestamp()
        {
            DateTime dt = new DateTime(2001, 3, 27);
            // The difference is taken in local time, and its seconds are truncated by the cast to
            // int.
            int n = (int)(DateTime.Now - dt).TotalSeconds;
            return n.ToString();
        }

        /// <summary>
        /// 返回时间戳
        /// </summary>
        /// <param name="flag">0:yyyyMMddHHmmssffff，其它值:参考_GetTimestamp()</param>
        /// <returns></returns>
        public static string GetTimestamp(int flag = 0)
        {
            // Flag 0 gives 18 characters of local time: the date, the time and four
            // fractional-second digits. Any other flag returns the whole-second count from
            // _GetTimestamp.
            if (flag == 0)
            {
                return DateTime.Now.ToString("yyyyMMddHHmmssffff");
            }
            else
            {
                return _GetTimestamp();
            }
        }

        /// <summary>
        /// 生成工作目录唯一流水
        /// </summary>
        /// <returns></returns>
        public static string GetHint()
        {
            // Milliseconds are counted from the Unix epoch in UTC, so the value does not depend on
            // the local time zone.
            DateTime dt19700101 = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime d1 = DateTime.UtcNow;
            TimeSpan ts = d1 - dt19700101;

            // The lock serialises every read and write of m_lLastTimestamp, so two threads cannot
            // both be issued the same millisecond.
            lock (m_oLockObj)
            {
                long lTimestamp = (long)ts.TotalMilliseconds;
                // If the clock has not passed the last value issued, the thread spins inside the
                // lock until it does. Each returned prefix is therefore strictly greater than the
                // one before, and a clock set backwards makes callers wait until it catches up.
                if (lTimestamp <= m_lLastTimestamp)
                {
                    while (lTimestamp <= m_lLastTimestamp)
                    {
                        ts = DateTime.UtcNow - dt19700101;
                        lTimestamp = (long)ts.TotalMilliseconds;
                    }
                }
                m_lLastTimestamp = lTimestamp;
                // Three random digits are appended; a millisecond value of 5000 with digits 042
                // gives "5000042".
                return m_lLastTimestamp.ToString() + RandomNumber(3);
            }
        }

        /// <summary>
        /// HMAC-SHA256转成string类型
        /// </summary>
        /// <param name="key"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string Hmac256(string key, string s)
        {
            byte[] hashValue;
            // Both the key and the message are encoded as UTF-8 before hashing.
            using (var hmacsha256 = new HMACSHA256(new UTF8Encoding().GetBytes(key)))
            {
                hashValue = hmacsha256.ComputeHash(new UTF8Encoding().GetBytes(s));
            }
            // BitConverter gives uppercase byte pairs joined by dashes, such as "AB-0C".
            // Lowercasing and removing the dashes leaves 64 lowercase hex characters.
            string sIgnature = BitConverter.ToString(hashValue);
            sIgnature = sIgnature.ToLower();
            sIgnature = sIgnature.Replace("-", "");
            return sIgnature; 
        }


        /// <summary>
        /// 获取时间戳(相对1970-01-01的秒数)
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp()
        {
            // Both operands are local times, with the epoch converted into the local zone first.
            // The difference therefore approximates the UTC seconds since the Unix epoch.
            TimeSpan ts = DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            // Convert.ToInt64 rounds the fractional seconds to the nearest whole number, with ties
            // to even, instead of truncating.
            return Convert.ToInt64(ts.TotalSeconds).ToString();
        }

        /// <summary>
        /// 追加单项到列表字符串中
        /// </summary>
        /// <param name="item">待追加的项</param>
        /// <param name="itemList">列表字符串</param>
        /// <param name="splitChar">分隔符号</param>
        public static void f_appItemToList(string item, ref string itemList, string splitChar = ",", bool ignoreCheckRepeat = false)
        {
            // An empty item is never appended.
            if (string.IsNullOrEmpty(item))
            {
                return;
            }

            // An empty list becomes the item itself, with no leading separator.
            if (string.IsNullOrEmpty(itemList))
            {
                itemList = item;
            }
            else
            {
                int iRlt = -1;
                if (!ignoreCheckRepeat)
                {
                    // Wrapping both sides in the separator makes the search match whole items
                    // only, ignoring case. With the list "ab,c", item "b" is not found, while "AB"
                    // is found and not added again.
                    iRlt = (splitChar + itemList + splitChar).IndexOf((splitChar + item + splitChar), StringComparison.OrdinalIgnoreCase);
                }
                // When ignoreCheckRepeat is true, iRlt stays -1 and the item is appended even if
                // it is already present.
                if (iRlt < 0)
                {
                    itemList = itemList + splitChar + item;
                }
            }
        }

        /// <summary>
        /// 从列表中移除指定的项
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemList"></param>
        public static void f_removeItemFromList(string item, ref string itemList, string splitChar = ",")
        {
            if (string.IsNullOrEmpty(item))
            {
                return;
            }
            if (string.IsNullOrEmpty(itemList))
            {
                return;
            }

            // Wrapping the list and the item lets items at either end be found the same way as
            // inner ones.
            string tmpStringlist = splitChar + itemList + splitChar;
            string subStr = splitChar + item + splitChar;
            if (tmpStringlist.IndexOf(subStr, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Matches are replaced by a single separator, ignoring case, and Regex.Escape
                // keeps separators such as '|' literal. Example: ",a,b,a," with item "a" becomes
                // ",b,".
                tmpStringlist = new Regex(Regex.Escape(subStr), RegexOptions.IgnoreCase).Replace(tmpStringlist, splitChar);
                // When nothing is left, the wrapped string is a single separator and the list
                // becomes empty. Otherwise the outer separators are cut off, so ",b," becomes "b".
                if (tmpStringlist == splitChar)
                    itemList = "";
                else
                    itemList = tmpStringlist.Substring(splitChar.Length, tmpStringlist.Length - 2 * splitChar.Length);
            }

        }

        /// <summary>
        /// 在列表中替换指定值为新值
        /// </summary>
        /// <param name="item"></param>
        /// <param name="newItem"></param>
        /// <param name="itemList"></param>
        public static void f_replaceItemInList(string item, string newItem, ref string itemList, string splitChar = ",")
        {
            if (string.IsNullOrEmpty(item))
            {
                return;
            }
            if (string.IsNullOrEmpty(itemList))
            {
                return;
            }

            string tmpStringlist = splitChar + itemList + splitChar;
            string subStr = splitChar + item + splitChar;
            // An empty newItem maps to a bare separator, so the replacement then acts as a
            // removal.
            string newStr = string.IsNullOrEmpty(newItem) ? splitChar : (splitChar + newItem + splitChar);
            if (tmpStringlist.IndexOf(subStr, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Example: with list "a,b", item "A" and newItem "x", ",a,b," becomes ",x,b," and
                // then "x,b".
                tmpStringlist = new Regex(Regex.Escape(subStr), RegexOptions.IgnoreCase).Replace(tmpStringlist, newStr);
                if (tmpStringlist == splitChar)
                    itemList = "";
                else
                    itemList = tmpStringlist.Substring(1, tmpStringlist.Length - 2);
            }
        }

        /// <summary>
        /// Whether two field names (a hidden field of a list and a column of its data) are the same field; case is not
        /// compared, as in f_itemExists.
        /// </summary>
        public static bool IsSameFldNo(string fld1, string fld2)
        {
            return string.Equals(fld1, fld2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 判断指定值是否存在于列表中
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemList"></param>
        /// <returns></returns>
        public static bool f_itemExists(string item, string itemList, string splitChar = ",")
        {
            if (string.IsNullOrEmpty(itemList))
            {
                return false;
            }
            else
            {
                // Matches whole items, ignoring case. A null item is concatenated as empty text,
                // so it matches only a list that contains an empty entry, such as "a,,b".
                int retVal = (splitChar + itemList + splitChar).IndexOf((splitChar + item + splitChar), StringComparison.OrdinalIgnoreCase);
                return (retVal >= 0);
            }
        }

        /// <summary>
        /// 获取节点的属性值
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attrName"></param>
        /// <param name="dftValue"></param>
        /// <returns></returns>
        public static string getNodeAttr(XmlElement node, string attrName, string dftValue = "")
        {
            string retV = dftValue;
            // Presence is checked through the attribute collection because GetAttribute returns ""
            // for a missing attribute. An attribute that is present but empty therefore returns ""
            // and not dftValue. A null node throws.
            if (node.Attributes.GetNamedItem(attrName) != null)
            {
                retV = node.GetAttribute(attrName);
            }

            return retV;
        }

        /// <summary>
        /// 融合参考坐标集
        /// </summary>
        /// <param name="addSet"></param>
        /// <param name="resultSet"></param>
        public static void f_mergeSet(string addSet, ref string resultSet, char splitChar = ',')
        {
            // When there is nothing to add, resultSet is left untouched whether or not it is
            // empty.
            if (string.IsNullOrEmpty(addSet) && string.IsNullOrEmpty(resultSet))
            {
                return;
            }

            if (string.IsNullOrEmpty(addSet))
            {
                return;
            }

            // An empty resultSet takes addSet verbatim, so duplicates inside addSet are kept in
            // this case only.
            if (string.IsNullOrEmpty(resultSet))
            {
                resultSet = addSet;
                return;
            }

            var items = addSet.Split(splitChar);
            foreach (string item in items)
            {
                // Each piece goes through the duplicate check, so "B,c" merged into "a,b" gives
                // "a,b,c". Empty pieces are skipped by f_appItemToList.
                f_appItemToList(item, ref resultSet, splitChar.ToString(), false);
            }


        }

        /// <summary>
        /// 两个集合的交集
        /// </summary>
        /// <param name="set1"></param>
        /// <param name="set2"></param>
        /// <param name="spliChar"></param>
        /// <returns></returns>
        public static string f_setMixed(string set1, string set2, char spliChar = ',')
        {
            if (string.IsNullOrEmpty(set1) || string.IsNullOrEmpty(set2))
            {
                return "";
            }

            string[] set1Arr = set1.Split(spliChar);
            string set2s = spliChar + set2 + spliChar;
            string rltSet = "";
            for (int i = 0; i < set1Arr.Length; i++)
            {
                // Items of set1 that appear in set2 are collected in set1's order, and duplicates
                // within set1 collapse. The result always uses ',' because f_appItemToList is
                // called with its default separator. Example: "a,b,c" and "C,a" give "a,c".
                if (set2s.IndexOf(spliChar + set1Arr[i] + spliChar, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    f_appItemToList(set1Arr[i], ref rltSet);
                }
            }

            return rltSet;
        }

        /// <summary>
        /// 在集合中移去另外集合的项，如from = a,b,c,to = a-d，则结果 = b，c
        /// </summary>
        /// <param name="fromSet">被相减的集合</param>
        /// <param name="minusSet">减数集合</param>
        /// <param name="splitChar">分隔符号</param>
        public static void f_setMinus(ref string fromSet, string minusSet, char splitChar = ',')
        {
            // When there is nothing to subtract, fromSet is left unchanged.
            if (string.IsNullOrEmpty(minusSet)) //没有减数
            {
                return;
            }

            string[] items = minusSet.Split(splitChar);
            foreach (string sItem in items)
            {
                // Each item of minusSet is removed in turn. "a,b,c" minus "a,d" gives "b,c", and
                // "d" is ignored because it is absent.
                f_removeItemFromList(sItem, ref fromSet, splitChar.ToString());
            }

        }

        /// <summary>
        /// 获取节点的属性值
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attrName"></param>
        /// <param name="dftValue"></param>
        /// <returns></returns>
        public static string getNodeAttr(string xml, string attrName, string dftValue)
        {
            // Empty xml returns "", not dftValue.
            if (string.IsNullOrEmpty(xml))
                return "";

            XmlDocument xmlDoc = new XmlDocument();
            // Malformed XML throws XmlException to the caller. The attribute is read from the root
            // element only.
            xmlDoc.LoadXml(xml);
            return getNodeAttr(xmlDoc.DocumentElement, attrName, dftValue);
        }


        /// <summary>
        /// 获取节点的Xml属性，存在返回属性值，不存在返回dftValue
        /// </summary>
        /// <param name="node">xml节点【不要用type as XMlElenent】</param>
        /// <param name="attrName">属性名称</param>
        /// <param name="dftValue">不存在默认值</param>
        /// <returns></returns>
        public static string getNodeAttr(XmlNode node, string attrName, string dftValue = "")
        {
            // The cast throws InvalidCastException when node is not an element, for example a text
            // or document node.
            return getNodeAttr((XmlElement)node, attrName, dftValue);
        }

        /// <summary>
        /// 获取节点的Xml属性，存在返回属性值，不存在返回dftValue
        /// </summary>
        /// <param name="node">xml节点【不要用type as XMlElenent】</param>
        /// <param name="attrName">属性名称</param>
        /// <param name="dftValue">不存在默认值</param>
        /// <returns></returns>
        public static int getNodeAttr(XmlElement node, string attrName, int dftValue)
        {
            // Reads through the string overload with the default passed as text, so a missing
            // attribute comes back as dftValue.
            var val = getNodeAttr(node, attrName, dftValue.ToString());

            // An attribute that is present but empty also falls back to dftValue.
            if (string.IsNullOrEmpty(val))
                return dftValue;

            // Non-integer text throws FormatException here, whereas GetAttrInt falls back to its
            // default.
            return int.Parse(val);
        }

        /// <summary>
        /// 获取节点的Xml属性，存在返回属性值，不存在返回dftValue
        /// </summary>
        /// <param name="node">xml节点【不要用type as XMlElenent】</param>
        /// <param name="attrName">属性名称</param>
        /// <param name="dftValue">不存在默认值</param>
        /// <returns></returns>
        public static int getNodeAttr(XmlNode node, string attrName, int dftValue)
        {
            return getNodeAttr((XmlElement)node, attrName, dftValue);
        }

        /// <summary>
        /// 获取XML元素下的子节点
        /// </summary>
        /// <param name="root">父节点</param>
        /// <param name="cond">子节点支持的指定条件[cond属性非必须项]</param>
        /// <returns></returns>
        public static XmlElement getNode(XmlElement root, string cond)
        {
            // cond is an XPath expression evaluated relative to root. No match returns null, and a
            // match that is not an element makes the cast throw.
            if (root.SelectSingleNode(cond) == null)
            {
                return null;
            }
            else
            {
                return (XmlElement)root.SelectSingleNode(cond);
            }
        }

        /// <summary>
        /// 日志
        /// </summary>
        /// <param name="msg">日志内容</param>
        /// <param name="logfile">文件名</param>
        public static void debug_log(string msg, string logfile = "")
        {
        }

        /// <summary>
        /// Joins the entries in the dictionary's enumeration order, with split between them; an
        /// empty dictionary yields "".
        /// </summary>
        public static string Set2String_(Dictionary<string, string> set, string split = ",", bool includeKeyInItem = true, string linkKeyAndValueWith = "", bool putKeyFirst = false)
        {
            string rlt = "";
            string itemInList = "";
            string itemVal = "";

            foreach (var fKey in set.Keys)
            {
                // The separator is added only after rlt is non-empty, so a leading empty entry
                // produces no stray separator.
                if (!string.IsNullOrEmpty(rlt))
                    rlt += split;

                itemVal = (string)set[fKey];
                // Key and value are joined only when includeKeyInItem is set, a link string is
                // given and the value differs from the key. Example: key "id", value "Name" and
                // link "=" give "id=Name" with putKeyFirst, otherwise "Name=id". In every other
                // case only the value is written.
                if (includeKeyInItem && linkKeyAndValueWith != "" && itemVal != fKey)
                {
                    if (putKeyFirst)
                        itemInList = fKey + linkKeyAndValueWith + set[fKey];
                    else
                        itemInList = set[fKey] + linkKeyAndValueWith + fKey;
                }
                else
                {
                    itemInList = set[fKey];
                }
                rlt += itemInList;
            }
            return rlt;
        }

        /// <summary>
        /// 获取字典Key
        /// </summary>
        /// <param name="set"></param>
        /// <param name="split"></param>
        /// <returns></returns>
        public static string HashKey2String(Dictionary<string, string> set, string split = ",")
        {
            string rlt = "";
            // Only the keys are joined, in enumeration order.
            foreach (var fKey in set.Keys)
            {
                if (!string.IsNullOrEmpty(rlt))
                    rlt += split;

                rlt += fKey;
            }
            return rlt;
        }

        /// <summary>
        /// Joins the list items in order with split between them.
        /// </summary>
        public static string Set2String_(List<string> set, string split = ",")
        {
            string rlt = "";
            foreach (var fKey in set)
            {
                if (!string.IsNullOrEmpty(rlt))
                    rlt += split;
                rlt += fKey;
            }
            return rlt;
        }

        public static int[] ToIntArray(string s, char seperator = ',')
        {
            // Each piece goes through ToInt, so empty or unparseable pieces become 0: "1,,x,4"
            // gives [1,0,0,4]. A null s throws.
            var strs = s.Split(seperator);
            int[] rlt = new int[strs.Length];
            for (int i = 0; i < strs.Length; i++)
            {
                rlt[i] = ToInt(strs[i]);
            }
            return rlt;
        }

        /// <summary>
        /// 处理特殊字符为可能存在的值替代满足条件的值
        /// </summary>
        /// <param name="str"></param>
        /// <param name="k"></param>
        /// <returns></returns>
        public static string Instead(string str, int k)
        {
            if (string.IsNullOrEmpty(str))
                return "";

            string newstr = str;
            // Trailing whitespace is removed before escaping; leading whitespace is kept.
            newstr = newstr.TrimEnd();
            // k 1 doubles single quotes, k 2 doubles double quotes, and any other value doubles
            // both. Example: "O'Neil " with k 1 gives "O''Neil".
            if (k == 1)
            {
                newstr = newstr.Replace("'", "''");
            }
            else if (k == 2)
            {
                newstr = newstr.Replace("\"", "\"\"");
            }
            else
            {
                newstr = newstr.Replace("'", "''");
                newstr = newstr.Replace("\"", "\"\"");
            }
            return newstr;
        }

        public static bool ItemExists(string itemName, string itemList, string splitChar = ",")
        {
            if (string.IsNullOrEmpty(itemList))
            {
                return false;
            }
            else
            {
                // Uses the same whole-item, case-insensitive test as f_itemExists.
                int retVal = (splitChar + itemList + splitChar).IndexOf((splitChar + itemName + splitChar), StringComparison.OrdinalIgnoreCase);
                return (retVal >= 0);
            }
        }

        /// <summary>
        /// 比较版本号大小，v1<v2返回true
        /// </summary>
        /// <param name="v1">1.0</param>
        /// <param name="v2">1.0.0.0</param>
        /// <returns></returns>
        public static bool verlt(string v1, string v2)
        {
            // checkVersion returns 1 when v1 is lower. The value -1 for unusable input makes this
            // false.
            return checkVersion(v1, v2) == 1;
        }

        public static bool verle(string v1, string v2)
        {
            // Also true when the versions are equal. A result of -1 gives false here and in verge,
            // so incomparable versions count as neither lower nor higher.
            int i = checkVersion(v1, v2);
            return i == 0 || i == 1;
        }

        /// <summary>
        /// 比较版本号大小，v1>v2返回true
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool vergt(string v1, string v2)
        {
            // True only when checkVersion reports that v1 is higher.
            return checkVersion(v1, v2) == 2;
        }

        public static bool verge(string v1, string v2)
        {
            // True when v1 is higher or the two are equal.
            int i = checkVersion(v1, v2);
            return i == 0 || i == 2;
        }

        /// <summary>
        /// 比较版多本，不可比较返回负
        /// 0相同
        /// 1v1<v2
        /// 2v1>v2
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        private static int checkVersion(string v1, string v2)
        {
            // Empty strings are incomparable; a null would throw at Split below.
            if (v1 == "" || v2 == "")
                return -1;

            var v1s = v1.Split('.');
            var v2s = v2.Split('.');
            // At least two dot-separated parts are required, so "1" on its own is incomparable.
            if (v1s.Length < 2 || v2s.Length < 2)
                return -1;

            // Identical text counts as equal before any numeric work.
            if (v1 == v2)
                return 0;

            int k;
            if (v1s.Length > v2s.Length)
                k = v1s.Length;
            else
                k = v2s.Length;

            // Parts are compared as integers, and ToInt turns non-numeric parts into 0.
            for (int i = 0; i < k; i++)
            {
                // The version that runs out of parts first is treated as lower, even when the
                // extra parts are zero: "1.0" against "1.0.0" returns 1.
                if (v1s.Length < i + 1)
                    return 1;

                if (v2s.Length < i + 1)
                    return 2;

                if (Pubfunc.ToInt(v1s[i]) < Pubfunc.ToInt(v2s[i]))
                    return 1;

                if (Pubfunc.ToInt(v1s[i]) > Pubfunc.ToInt(v2s[i]))
                    return 2;
            }
            // Reached when both versions have the same number of parts and every part has the same
            // integer value but the text differs, for example "1.01" and "1.1".
            return 0;
        }

        /// <summary>
        /// 获取项目目录
        /// </summary>
        /// <returns></returns>
        public static string AssemblyDirectory
        {
            get
            {
                // Builds a URI from the executing assembly's code base and unescapes its path, so
                // escaped characters such as spaces become literal before the folder is taken.
                UriBuilder uri = new(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// 验证是否为邮箱
        /// </summary>
        /// <param name="mail"></param>
        /// <returns></returns>
        public static bool IsMail(string mail)
        {
            string mailReg = @"([a-zA-Z0-9_\.\-])+\@(([a-zA-Z0-9\-])+\.)+([a-zA-Z0-9]{2,5})+";
            Regex regex = new(mailReg);
            return regex.IsMatch(mail);
        }

        /// <summary>
        /// 生成由字母和数字组成的随机字符串，可用于验证码、短信内容等的生成
        /// </summary>
        /// <param name="len"></param>
        /// <returns></returns>
        public static string RandomNumberStr(int len = 10)
        {
            // The pool is the 62-character alphabet plus ten more digits, 72 entries in all. Each
            // digit is therefore drawn with probability 2/72 and each letter with 1/72.
            List<char> cli = new(chars);
            char[] numArr = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
            cli.AddRange(numArr);
            string result = "";
            int i = 0;
            int icCli = cli.Count;
            for (int j = 0; j < len; j++)
            {
                i = RandomNumberGenerator.GetInt32(icCli);
                result += cli[i].ToString();
            }
            return result;
        }

        #region 文件操作相
        /// <summary>
        /// 获取不包含路径的文件名
        /// </summary>
        /// <param name="fileSpec"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetPureFileName(string fileSpec, ref string path)
        {
            string name = "";
            // Splits at the last separator of the running OS. On Linux, "dir/sub/f.txt" gives path
            // "dir/sub" and name "f.txt". With no separator, path becomes "" and the whole string
            // is the name.
            int i = fileSpec.LastIndexOf(Path.DirectorySeparatorChar);
            if (i >= 0)
            {
                path = fileSpec.Substring(0, i);
                name = fileSpec.Substring(i + 1);
            }
            else
            {
                path = "";
                name = fileSpec;
            }
            return name;
        }

        /// <summary>
        /// 获取文件路径
        /// </summary>
        /// <param name="fileSpec"></param>
        /// <param name="isWindows"></param>
        /// <returns></returns>
        public static string GetPureFilePath(string fileSpec, bool isWindows)
        {
            // Only an empty string returns early; a null throws at LastIndexOf.
            if (fileSpec == "")
                return "";

            string fpath = "";
            // The separator comes from isWindows, not from the running OS, so paths for another
            // platform can be split. "C:\a\b.txt" with true gives "C:\a".
            int i = fileSpec.LastIndexOf(DirectorySeparatorChar(isWindows));
            if (i >= 0)
            {
                fpath = fileSpec.Substring(0, i);
            }
            else
            {
                fpath = "";
            }
            return fpath;
        }

        /// <summary>
        /// 获取文件扩展名
        /// </summary>
        /// <param name="fileSpec"></param>
        /// <param name="contantPoint">是否返回包含.的扩展名</param>
        /// <param name="defaultV">无扩展名默认情况返回值</param>
        /// <returns></returns>
        public static string GetFileExtend(string fileSpec, bool contantPoint = false, string defaultV = "")
        {
            var rltStr = defaultV;
            var pointIdx = fileSpec.LastIndexOf('.');
            // No dot, or a dot only at index 0 as in ".bashrc", returns defaultV. A trailing dot
            // gives "" (or "." with contantPoint) instead of defaultV.
            if (pointIdx <= 0 || pointIdx > fileSpec.Length - 1)
                return rltStr;

            // Without contantPoint the dot is skipped: "a.tar.gz" gives "gz", and with it ".gz".
            if (!contantPoint)
                pointIdx++;

            rltStr = fileSpec.Substring(pointIdx);
            return rltStr; 
        }

        /// <summary>
        /// {somename} => somename
        /// </summary>
        /// <param name="sysVarCstName"></param>
        /// <param name="leftChar"></param>
        /// <param name="rightChar"></param>
        /// <returns></returns>
        public static string RemoveWrapper(string sysVarCstName, string leftChar, string rightChar)
        {
            if (string.IsNullOrEmpty(sysVarCstName))
            {
                return "";
            }
            string sFieldName = sysVarCstName;
            // One character is stripped from each end only when both ends match leftChar and
            // rightChar. Each is compared against a single character, so only one-character
            // wrappers take effect. "{x}" gives "x", while "{x" is returned unchanged.
            if (sFieldName.Substring(0, 1) == leftChar && sFieldName.Substring(sFieldName.Length - 1) == rightChar)
            {
                sFieldName = sFieldName.Substring(1, sFieldName.Length - 2);
            }
            return sFieldName;
        }

        /// <summary>
        /// The installed version: [main] version of the user's ~/.config/cynoren/excelserver.ini, which
        /// the installer and the upgrade read too ("" without it).
        /// </summary>
        public static string GetESVersion()
        {
            return _ReadESMain("version");
        }

        /// <summary>
        /// The install folder: [main] appPath of the same file.
        /// </summary>
        public static string GetESAppPath()
        {
            return _ReadESMain("appPath");
        }

        private static string _ReadESMain(string key)
        {
            // The path is built under the current user's profile folder, so each OS user reads
            // their own file.
            string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "cynoren", "excelserver.ini");
            // A missing file gives "" instead of an exception.
            if (!File.Exists(f)) return "";
            // The whole file is read and parsed again on every call. A null value for the key in
            // the main section is mapped to "" by ??.
            return new IniParser.StringIniParser().ParseString(File.ReadAllText(f))["main"][key] ?? "";
        }

        /// <summary>
        /// The folder that holds the given file.
        /// </summary>
        public static string GetFullPath(string file)
        {
            // Returns only the directory part of file; a root path or null gives null.
            return Path.GetDirectoryName(file);
        }

        /// <summary>
        /// 拼接路径和带后缀的文件名
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="fileName">带后缀文件名</param>
        /// <returns>带路径的完整文件名称</returns>
        public static string FileSpec(string path, string fileName)
        {
            string p = path;
            // The running OS separator is added only when path is non-empty and does not already
            // end with it, and an empty path returns fileName alone. On Windows, "C:\a" and
            // "b.txt" give "C:\a\b.txt".
            if (!string.IsNullOrEmpty(path) && p.Substring(p.Length - 1, 1) != Path.DirectorySeparatorChar.ToString())
            {
                p = p + Path.DirectorySeparatorChar.ToString();
            }

            p = p + fileName;
            return p;
        }

        /// <summary>
        /// 按指定平台的分隔符拼接路径和带后缀的文件名
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="fileName">带后缀文件名</param>
        /// <param name="isWindows">是否windows平台</param>
        /// <returns>带路径的完整文件名称</returns>
        public static string FileSpec(string path, string fileName, bool isWindows)
        {
            // Joins the same way, but isWindows chooses the separator, so paths for another
            // platform can be built.
            string sSeprator = DirectorySeparatorChar(isWindows);
            string p = path;
            if (!string.IsNullOrEmpty(path) && p.Substring(p.Length - 1, 1) != sSeprator)
            {
                p += sSeprator;
            }
            p += fileName;
            return p;
        }

        /// <summary>
        /// 查询文件操作系统分隔符
        /// </summary>
        /// <param name="isWindows"></param>
        /// <returns></returns>
        public static string DirectorySeparatorChar(bool isWindows)
        {
            if (!isWindows)
                return "/";
            return "\\";
        }

        /// <summary>
        /// 字符串根据匹配字符分割为左右部分
        /// </summary>
        /// <param name="str"></param>
        /// <param name="splitChar"></param>
        /// <param name="leftPart"></param>
        /// <param name="rightPart"></param>
        /// <returns>true： 有匹配项,leftPart/rightPart 有意义; false: 没匹配项, leftPart = rightPart = ""</returns>
        public static bool SplitStr(string str, string splitChar, ref string leftPart, ref string rightPart)
        {
            leftPart = "";
            rightPart = "";

            int i = -1;
            // The first occurrence wins: "a=b=c" split on "=" gives "a" and "b=c". IndexOf with a
            // string argument uses culture-sensitive comparison.
            i = str.IndexOf(splitChar);
            if (i < 0)
            {
                return false;
            }
            else
            {
                leftPart = str.Substring(0, i);
                // The whole separator length is skipped, so "k::v" split on "::" gives "k" and
                // "v".
                rightPart = str.Substring(i + splitChar.Length);
                return true;
            }
        }

        /// <summary>
        /// 字符串根据匹配字符分割为左右部分
        /// </summary>
        /// <param name="str"></param>
        /// <param name="splitChar"></param>
        /// <param name="leftPart"></param>
        /// <param name="rightPart"></param>
        /// <returns>true： 有匹配项,leftPart/rightPart 有意义; false: 没匹配项, leftPart = rightPart = ""</returns>
        public static bool SplitStr(string str, char splitChar, ref string leftPart, ref string rightPart)
        {
            leftPart = "";
            rightPart = "";

            int i = -1;
            // Ordinal search for a single character; the right part starts one position past the
            // match.
            i = str.IndexOf(splitChar);
            if (i < 0)
            {
                return false;
            }
            else
            {
                leftPart = str.Substring(0, i);
                rightPart = str.Substring(i + 1);
                return true;
            }
        }
        #endregion
        #region 解四大类型文件名后缀相关

        /// <summary>
        /// 判断文件是否为图片
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool FileIsImage(string fileName)
        {
            // The extension is taken with its dot and lowercased, then matched as a whole item of
            // the '|' list. ".JPG" therefore counts as an image, while ".jp" does not.
            string sFileExt = GetFileExtend(fileName, true, "");
            if (string.IsNullOrEmpty(sFileExt)) { return false; }

            return Pubfunc.f_itemExists(sFileExt.ToLower(), cstImageFileTypeExts, "|");
        }

        /// <summary>
        /// 获取文件存储空间
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="sizeG"></param>
        /// <param name="sizeM"></param>
        /// <param name="sizeKB"></param>
        public static void GetFileSpace(string filePath, ref long sizeG, ref long sizeM, ref long sizeKB)
        {
            try
            {
                FileInfo fi = new(filePath);
                long size = fi.Length;
                // Each unit is a separate field of the byte count: whole gigabytes, megabytes
                // modulo 1024, and kilobytes rounded up modulo 1024. Example: 1 GiB + 5 MiB + 1500
                // bytes gives G=1, M=5, KB=2.
                sizeG = size / (1024 * 1024 * 1024);
                sizeM = (size / (1024 * 1024)) % 1024;
                sizeKB = (long)(Math.Ceiling(size / 1024.0) % 1024);
            }
            catch
            {
                // A missing file or any other error sets all three values to zero instead of
                // throwing.
                sizeG = 0;
                sizeM = 0;
                sizeKB = 0;
            }
        }

        /// <summary>
        /// 合并文件大小
        /// </summary>
        /// <param name="g"></param>
        /// <param name="m"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static string GetFileSizeSpec(int g, int m, int b)
        {
            // g, m and b are treated as gigabytes, megabytes and kilobytes, and the total is
            // counted in KB.
            long size = g * 1024 * 1024 + m * 1024 + b;
            string spec = "KB";
            double curSize = size * 1.0;
            // The unit steps up at each stage while the value is strictly above 1024. 2048 KB
            // becomes "2.00 MB", while exactly 1024 stays "1024 KB".
            if (curSize > 1024)
            {
                curSize = curSize / 1024.0;
                spec = "MB";
            }
            if (curSize > 1024)
            {
                curSize = curSize / 1024.0;
                spec = "GB";
            }
            // KB is shown with no decimals; MB and GB are shown with two.
            return curSize.ToString(spec == "KB" ? "0" : "0.00") + " " + spec;
        }

        /// <summary>
        /// 将small中满1024的部分进位到large
        /// </summary>
        /// <param name="large"></param>
        /// <param name="small"></param>
        private static void FileSizeMod1024(ref int large, ref int small)
        {
            // Carries whole thousands-and-twenty-fours from small into large. Example: large 1 and
            // small 2050 become large 3 and small 2.
            large = large + small / 1024;
            small = small % 1024;
        }

        /// <summary>
        /// linux下，产品结构文件去除版本号
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string ProFileNameNoVer(string fileName)
        {
            // Names without a dot, or shorter than five characters, are returned unchanged.
            if (fileName.IndexOf(".") < 0) return fileName;
            if (fileName.Length < 5) return fileName;
            // If the last four characters appear anywhere in the extension list, the name is taken
            // to end in a known extension with no version, so "part.prt" stays as it is.
            if (Pubfunc.cstProFileTypeExts.IndexOf(fileName.Substring(fileName.Length - 4, 4)) >= 0)
            {
                return fileName;
            }

            // Otherwise the text after the last dot must parse as a number to count as a version.
            // "part.prt.3" becomes "part.prt", while "notes.txt" stays unchanged.
            if (!Pubfunc.IsNumeric(fileName.Substring(fileName.LastIndexOf(".") + 1)))
                return fileName;

            return fileName.Substring(0, fileName.LastIndexOf("."));
        }

        /// <summary>
        /// 获取文档的真实存储文件名称
        /// </summary>
        /// <param name="caxDocType"></param>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string RealFileName(int caxDocType, string path, string fileName)
        {
            // Only type 2 goes through the numbered-file lookup; every other type returns fileName
            // unchanged.
            if (caxDocType == 2)
            {
                return ProeFileName(path, fileName);
            }
            else
            {
                return fileName;
            }
        }

        /// <summary>
        ///  proe文档的真实存储文件名称，即是通过id方式转换而来的，需要将此转换再重新转换为原有文件名称
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string ProeFileName(string path, string fileName)
        {
            int n = 0;
            string sn = "";
            string tempStr = "";
            string xFileName = "";
            // A name that already ends in a listed extension is used as the base. Otherwise the
            // part after the last dot is dropped, and a name with no dot leaves the base empty.
            if (cstProFileTypeExts.IndexOf(fileName.Substring(fileName.Length - 4, 4)) >= 0)
            {
                xFileName = fileName;
            }
            else
            {
                if (fileName.IndexOf(".") >= 0)
                    xFileName = fileName.Substring(0, fileName.LastIndexOf("."));
            }

            // Matching ignores case because both the directory listing and this path-plus-base
            // prefix are lowercased.
            tempStr = path.ToLower() + Path.DirectorySeparatorChar.ToString() + xFileName.ToLower();
            try
            {
                string[] sarr = Directory.GetFiles(path);
                foreach (string s in sarr)
                {
                    // A file equal to the prefix counts as version 0. A file whose text after the
                    // prefix and one more character is numeric supplies a version, and the highest
                    // one wins. With "a.prt.1" and "a.prt.4" present, the result is "a.prt.4".
                    if (s.Length >= tempStr.Length && s.ToLower().Substring(0, tempStr.Length) == tempStr)
                    {
                        if (s.ToLower() == tempStr)
                        {
                            n = n < 0 ? 0 : n;
                        }
                        else
                        {
                            sn = s.ToLower().Substring(tempStr.Length + 1);
                            if (Pubfunc.IsNumeric(sn))
                            {
                                n = n < int.Parse(sn) ? int.Parse(sn) : n;
                            }
                        }
                    }
                }
                // When no numbered file is found, the base is returned without a suffix.
                if (n == 0)
                {

                    return xFileName;
                }
                return xFileName + "." + n.ToString();
            }
            catch
            {
            }
            // Reached when listing the directory fails, for example for a missing folder, and the
            // original fileName is returned.
            return fileName;
        }
        #endregion

        #region 扩展方法

        /// <summary>
        /// Extension method on XmlElement. Missing, empty or non-integer attributes all give
        /// defaultVal, so bad text does not throw, unlike the int overload of getNodeAttr.
        /// </summary>
        public static int GetAttrInt(this XmlElement node, string name, int defaultVal = 0)
        {
            var val = node.GetAttribute(name);
            if (string.IsNullOrEmpty(val))
                return defaultVal;

            var intV = defaultVal;
            if (int.TryParse(val, out intV))
                return intV;
            return defaultVal;
        }

        #endregion
        /// <summary>
        /// 判断括号是否匹配
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool AreBracketMatched(string input)
        {
            // Empty input counts as balanced.
            if (string.IsNullOrEmpty(input))
            {
                return true;
            }

            XmlDocument Doc = new XmlDocument();
            // input must be XML; malformed text throws XmlException. The v1 attributes of cond
            // elements under a filter root are removed first, so brackets inside those values are
            // not counted.
            Doc.LoadXml(input);
            foreach (var m in Doc.SelectNodes("filter/cond"))
            {
                ((XmlElement)m).RemoveAttribute("v1");
            }
            // The scan runs over the re-serialised document, so brackets anywhere else in it
            // count, including text and other attributes.
            input = Doc.OuterXml;

            Stack stack = new Stack();
            string stl = "(,[,{";
            string closingBrackets = "),],}";
            string ls;
            for (int i = 0; i < input.Length; i++)
            {
                ls = input.Substring(i, 1);
                if (Pubfunc.ItemExists(ls, stl))
                {
                    stack.Push(ls);
                }
                else if (Pubfunc.ItemExists(ls, closingBrackets))
                {
                    // A closing bracket with an empty stack, or with a different opener on top,
                    // fails at once: "(]" is false and "([])" is true.
                    if (stack.Count == 0 || !IsMatchingBracket(stack.Pop().ToString(), ls))
                    {
                        return false;
                    }
                }
            }
            // Openers left on the stack mean the input is unbalanced, as in "((".
            return stack.Count == 0;
        }

        private static bool IsMatchingBracket(string left, string right)
        {
            if ((left == "(" && right == ")") || (left == "[" && right == "]" || (left == "{" && right == "}")))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 执行窗口命令
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="result">执行结果输出</param>
        /// <param name="hide">是否后台运行</param>
        public static bool runCmd(string cmd, ref string result, bool hide = true)
        {
            try
            {
                Process p = new();
                // The command runs through cmd.exe by being written to its standard input followed
                // by "&exit". The shell therefore quits after the command, and ReadToEnd can
                // complete.
                p.StartInfo.FileName = "cmd.exe"; //运行程序名 
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = hide; //是否后台运行
                p.Start();
                // Standard error is read asynchronously with no handler attached. Its output is
                // discarded, but its pipe cannot fill up and stall the process.
                p.BeginErrorReadLine();

                p.StandardInput.WriteLine(cmd + "&exit");
                p.StandardInput.AutoFlush = true;
                // result holds everything the shell wrote to standard output, including its own
                // echoed text as well as the command's output.
                result = p.StandardOutput.ReadToEnd();

                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child while the parent waits for it to exit.
                p.WaitForExit();
                p.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Returns true whenever no exception is thrown; the process exit code is not examined.
            return true;
        }
        /// <summary>
        /// 执行程序
        /// </summary>
        /// <param name="fileName">程序名</param>
        /// <param name="args">程序参数</param>
        /// <param name="result">执行结果输出</param>
        /// <param name="hide">是否后台运行</param>
        public static bool runCmd(string fileName, string args, ref string result, bool hide = true)
        {
            try
            {
                Process p = new();
                p.StartInfo.FileName = fileName; //运行程序名 
                p.StartInfo.Arguments = args; //运行程序参数 
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = hide; //是否后台运行
                p.Start();
                // Standard input is closed straight away, so a program that reads from it sees end
                // of input instead of waiting.
                p.StandardInput.Close();
                p.BeginErrorReadLine();

                // Only standard output is read back into result; standard error is read and dropped.
                result = p.StandardOutput.ReadToEnd();

                // Waits only after the output has been drained, so the order of these steps avoids
                // a pipe deadlock.
                p.WaitForExit();
                p.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Returns true whenever no exception is thrown, whatever the program's exit code.
            return true;
        }


        /// <summary>
        /// 忽略大小写查找字典中的Key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetKeyIgnoreCase(this Dictionary<string, string> dic, string key)
        {
            // Returns the key as spelled in the dictionary. An exact match is tried first, then
            // the first key that is equal ignoring case, and otherwise key itself. With the key
            // "Name" stored, "NAME" returns "Name". An empty dictionary returns key at once.
            if (dic.Count == 0)
                return key;


            // A null key throws from ContainsKey when the dictionary is not empty.
            if (dic.ContainsKey(key))
            {
                return key;
            }

            foreach (var fKey in dic.Keys)
            {
                if (string.Equals(key, fKey, StringComparison.OrdinalIgnoreCase))
                {
                    return fKey;
                }
            }
            return key;
        }

        public static string GetExtFromContentType(string contentType, string defaultExt = "")
        {
            if (string.IsNullOrEmpty(contentType))
                return defaultExt;

            try
            {
                // Parameters after ';' such as charset are dropped, and the type is lowercased and
                // trimmed, so "Image/PNG; q=1" gives ".png".
                var cType = contentType.ToLower().Split(';')[0].Trim();

                switch (cType)
                {
                    case "image/jpeg":
                        return ".jpg";
                    case "image/png":
                        return ".png";
                    case "image/gif":
                        return ".gif";
                    case "image/bmp":
                        return ".bmp";
                    case "image/x-icon":
                        return ".ico";
                    case "image/tiff":
                        return ".tiff";
                }
                // Any type not listed above, such as image/webp, returns defaultExt.
                return defaultExt;
            }
            catch (Exception)
            {
                return defaultExt;
            }
        }

        /// <summary>
        /// 判断im目标客户端是否启用，-1:全部禁用，0:全部启用，其它按位判断
        /// </summary>
        /// <param name="tar"></param>
        /// <param name="itm"></param>
        /// <returns></returns>
        public static bool CheckImTargetEnable(int tar, global::CESEnum_ImQTargetEnable itm)
        {
            // -1 disables every target and 0 enables every target; these are checked before any
            // bit test.
            if (tar == -1)
            {
                return false;
            }
            if (tar == 0)
            {
                return true;
            }
            // Otherwise every bit of itm must be set in tar. With tar 5, itm 4 gives true and itm
            // 2 gives false.
            return (tar & (int)itm) == (int)itm;
        }
    

    }
}
