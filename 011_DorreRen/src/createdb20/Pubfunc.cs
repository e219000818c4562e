/*
 * Static helpers shared across the program: random and time-based identifiers, MD5 and HMAC-SHA256
 * hex digests, list and set operations on delimited strings, XML attribute readers, type checks,
 * path and file-name handling, version comparison, base64 file conversion and child-process
 * launching. Most members stand alone. The only shared mutable state is the last timestamp used by
 * GetHint, which is guarded by a lock. The static constructor also builds a 62-character pool once
 * for the random-string helpers. The set helpers (merge, intersect, minus) call the single-item
 * append and remove routines, and all of these compare whole items without regard to case by
 * wrapping both the list and the item in separators. File-name helpers for the ProE document type
 * check names against cstProFileTypeExts and scan the directory for numbered copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace createdb20
{
    /// <summary>
    /// Must stay static and non-generic because it declares extension methods (GetKeyIgnoreCase,
    /// GetAttrInt); every member is static.
    /// </summary>
    public static class Pubfunc
    {
        /// <summary>
        /// Pool of 62 characters (a-z, A-Z, 0-9), filled once by the static constructor and read by
        /// RandomString and RandomNumberStr.
        /// </summary>
        private static char[] lcLetterCharArray;

        /// <summary>
        /// Last value handed out by GetHint, in milliseconds since the Unix epoch. It is only read
        /// and written inside the lock on m_oLockObj, so successive hints within the process never
        /// repeat or go backwards.
        /// </summary>
        private static long m_lLastTimestamp = 0;
        private static readonly object m_oLockObj = new object();
        /// <summary>
        /// Character class used by IsValidName: a name containing any of / * ? &lt; &gt; | ' or "
        /// fails. Backslash is not in this class, unlike the pattern in PureFileName.
        /// </summary>
        private static Regex oReg = new Regex(@"[\/\*\?<>\|'""]+");

        /// <summary>
        /// Pipe-separated extension list with each entry in lower and upper case. Callers test it
        /// with string.Contains on the last four characters of a name, so a match is a plain
        /// substring test, not a split-and-compare.
        /// </summary>
        public const string cstProFileTypeExts = ".prt|.asm|.drw|.frm|.lay|.sec|.dgm|.rep|.mrk|.igs|.des|.stl|.wrl|.set|.vda|.stp|.stl|.obj|.PRT|.ASM|.DRW|.FRM|.LAY|.SEC|.DGM|.REP|.MRK|.IGS|.DES|.STL|.WRL|.SET|.VDA|.STP|.STL|.OBJ";
        /// <summary>
        /// Pipe-separated lowercase image extensions with a leading dot; FileIsImage lowercases the
        /// extension before checking membership.
        /// </summary>
        private const string cstImageFileTypeExts = ".png|.jpg|.jpeg|.bmp|.gif|.tiff|.tga|.exif|.fpx|.ico";

        /// <summary>
        /// Runs once before the class is first used and fills the pool in the order lowercase,
        /// uppercase, digits. So index 0 is 'a', 26 is 'A' and 52 is '0', and i ends at 62, exactly
        /// the array length.
        /// </summary>
        static Pubfunc()
        {
            lcLetterCharArray = new char[62];
            string spareChar = "abcdefghijklmnopqrstuvwxyz";
            int i = 0;
            foreach (var j in spareChar)
            {
                lcLetterCharArray[i] = j;
                i++;
            }
            spareChar = spareChar.ToUpper();
            foreach (var j in spareChar)
            {
                lcLetterCharArray[i] = j;
                i++;
            }
            spareChar = "0123456789";
            for (int j = 0; j < spareChar.Length; j++)
            {
                char k = spareChar[j];
                lcLetterCharArray[i] = k;
                i++;
            }
        }

        public static string RandomString(int len = 10)
        {
            string lsRetV = "";
            // Each pick takes an index 0..61 from random.Next(mod), so every pool character is
            // equally likely; a len of 3 might yield "aZ7". A fresh Random is created on each
            // call.
            Random random = new Random();
            int lnValue = 0;
            int mod = lcLetterCharArray.Length;
            for (int i = 0; i < len; i++)
            {
                lnValue = random.Next(mod);
                lsRetV += lcLetterCharArray[lnValue].ToString();
            }
            return lsRetV;
        }

        public static string RandomNumber(int len = 10)
        {
            // Same loop as RandomString but over digits only. The result may start with '0', so it
            // is a digit string rather than a number, and a len of 0 returns "".
            char[] numCharArray = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

            string lsRetV = "";
            Random random = new Random();
            int lnValue = 0;
            int mod = numCharArray.Length;
            for (int i = 0; i < len; i++)
            {
                lnValue = random.Next(mod);
                lsRetV += numCharArray[lnValue].ToString();
            }
            return lsRetV;
        }

        public static string RandomNo()
        {
            // The result is the seconds count from _GetTimestamp followed by the first four digits
            // of a non-negative random int; seconds 123456 and random 98765432 give "1234569876".
            string s = _GetTimestamp();
            s += new Random().Next().ToString().Substring(0, 4);
            return s;
        }

        private static string _GetTimestamp()
        {
            // Fixed reference point. The difference to local now is truncated to whole seconds by
            // the int cast, so the string is a decimal count of seconds.
            DateTime dt = new DateTime(2001, 3, 27);
            TimeSpan ts = DateTime.Now - dt;

            return ((int)ts.TotalSeconds).ToString();
        }

        public static string GetTimestamp(int flag = 0)
        {
            // Flag 0 gives an 18-digit local-time string down to ten-thousandths of a second; any
            // other flag gives the whole-seconds count from _GetTimestamp.
            if (flag == 0) return DateTime.Now.ToString("yyyyMMddHHmmssffff");
            else return _GetTimestamp();
        }

        public static string GetPathNotRepeat(string oldPath, ref string fileName)
        {
            string newPath = "";

            // A path that does not yet exist is returned unchanged, and fileName is left as it is.
            if (!File.Exists(oldPath))
            {
                return oldPath;
            }

            // Without an extension, a bare counter starting at 0 is appended: if "data" exists,
            // "data0", "data1", ... are tried in turn, and the same digits are appended to the
            // caller's fileName.
            if (!Path.HasExtension(oldPath))
            {
                int i = 0;
                while (File.Exists(oldPath + i.ToString()))
                {
                    i++;
                }
                newPath = oldPath + i.ToString();
                fileName = fileName + i.ToString();
                return newPath;
            }
            // With an extension, the counter starts at 1 and goes before the extension: "a.txt"
            // becomes "a_1.txt", then "a_2.txt", until a free name is found. fileName is then
            // replaced by the new file part rather than appended to.
            int counter = 0;
            string ext = Path.GetExtension(oldPath);
            do
            {
                counter++;
                newPath = oldPath.Substring(0, oldPath.LastIndexOf(".")) + "_" + (counter).ToString() + ext;
            }
            while (File.Exists(newPath));

            fileName = Path.GetFileName(newPath);

            return newPath;
        }

        // 获取不重复文件名
        public static string GetRndName()
        {
            // 用当前时间转化成OA日期数值
            string oadatestr = DateTime.Now.ToOADate().ToString();
            // 去掉时间里的小数点
            oadatestr = oadatestr.Replace(".", "");
            // 如果长于11位就截取，否则右侧补0至11位
            if (oadatestr.Length > 11) oadatestr = oadatestr.Substring(0, 11);
            else oadatestr = oadatestr.PadRight(11, '0');
            // 从0至9999生成1个随机数
            int rndnum = new Random().Next(0, 9999);
            // 合并此2数值
            oadatestr = oadatestr + " " + rndnum.ToString().PadLeft(4, '0');
            // The format is 11 digits taken from the OLE Automation date of local now with dots
            // removed (cut, or right-padded with zeros), then a space, then a zero-padded number
            // 0..9998. For example, OADate 45000.5 becomes "45000500000 0042".
            return oadatestr;
        }

        /// <summary> 
        /// 32位MD5加密 ,返回大写形式的MD5值
        /// </summary> 
        public static string MD5_Str(string s)
        {
            // Hashes the UTF-8 bytes and writes each of the 16 digest bytes as two lowercase hex
            // digits, then uppercases the result, giving 32 characters.
            string MD5str = "";
            byte[] b = Encoding.GetEncoding("utf-8").GetBytes(s);
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            b = md5.ComputeHash(b);
            for (int i = 0; i < b.Length; i++)
            {
                MD5str += b[i].ToString("x2");
            }
            return MD5str.ToUpper();
        }

        /// <summary>
        /// MD5值刻画文件属性
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string MD5_File(string path, bool toUpper = true)
        {
            string s = "";
            byte[] bytes;
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // Opens the file read-only but lets other processes keep writing to it
            // (FileShare.ReadWrite), so a file held open elsewhere can still be hashed. The hash
            // streams the file instead of loading it whole, and a missing file throws from the
            // FileStream constructor.
            using (System.IO.FileStream stream = new System.IO.FileStream(path, FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                bytes = md5.ComputeHash(stream);
                for (int p = 0; p < bytes.Length; p++)
                {
                    s += bytes[p].ToString("x2");
                }
                stream.Close();
            }
            if (toUpper) return s.ToUpper();
            return s;
        }
        public static string MD5_Str1(string s)
        {
            // Lowercase counterpart of MD5_Str: same UTF-8 input and digest, giving 32 lowercase
            // hex characters.
            string MD5str = "";
            byte[] b = Encoding.GetEncoding("utf-8").GetBytes(s);
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            b = md5.ComputeHash(b);
            for (int i = 0; i < b.Length; i++)
            {
                MD5str += b[i].ToString("x2");
            }
            return MD5str;
        }

        public static string GetHint()
        {
            DateTime currentTime = DateTime.UtcNow;
            DateTime jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            TimeSpan diffFor1970 = currentTime - jan1st1970;
            // The lock makes the read-compare-store of m_lLastTimestamp atomic. When two calls
            // fall in the same millisecond, the second busy-waits until the clock moves on, so the
            // millisecond part strictly increases. Three random digits are then appended, such as
            // "045".
            lock (m_oLockObj)
            {
                long nowTimestamp = (long)diffFor1970.TotalMilliseconds;
                if (nowTimestamp <= m_lLastTimestamp)
                {
                    while (nowTimestamp <= m_lLastTimestamp)
                    {
                        nowTimestamp = (long)(DateTime.UtcNow - jan1st1970).TotalMilliseconds;
                    }
                }
                m_lLastTimestamp = nowTimestamp;
                return m_lLastTimestamp.ToString() + RandomNumber(3);
            }
        }

        public static string Hmac256(string key, string s)
        {
            byte[] hash;
            // Key and message are both encoded as UTF-8. BitConverter gives "AB-CD-...", so
            // lowercasing and stripping the dashes yields 64 lowercase hex characters.
            using (var hmac = new System.Security.Cryptography.HMACSHA256(new UTF8Encoding().GetBytes(key)))
            {
                hash = hmac.ComputeHash(new UTF8Encoding().GetBytes(s));
            }
            return BitConverter.ToString(hash).ToLower().Replace("-", "");
        }

        public static string GetTimeStamp()
        {
            // The epoch is converted to local time so both sides of the subtraction are local
            // times. The value is whole seconds, despite the variable name millis.
            DateTime dt = System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            long millis = (long)(System.DateTime.Now - dt).TotalSeconds;
            return Convert.ToInt64(millis).ToString();
        }

        /// <summary>
        /// 往列表里面添加内容，默认逗号分隔
        /// </summary>
        /// <param name="itemList"></param>
        /// <param name="splitChar"></param>
        public static void f_appItemToList(string item, ref string itemList, string splitChar = ",", bool ignoreCheckRepeat = false)
        {
            // Empty items are ignored, and an empty list simply becomes the item.
            if (string.IsNullOrEmpty(item)) return;
            if (string.IsNullOrEmpty(itemList))
            {
                itemList = item;
            }
            else
            {
                int nPos = -1;
                // Wrapping both sides in separators means only whole items match: for list "ab,c"
                // and item "b", ",ab,c," does not contain ",b,", so "b" is appended. The match
                // ignores case, so adding "B" to "a,b" changes nothing. ignoreCheckRepeat skips
                // the check and always appends.
                if (!ignoreCheckRepeat) nPos = (splitChar + itemList + splitChar).IndexOf(splitChar + item + splitChar, StringComparison.OrdinalIgnoreCase);
                if (nPos < 0)
                {
                    itemList += splitChar + item;
                }
            }

        }

        /// <summary>
        /// 删除列表里的内容
        /// </summary>
        /// <param name="v"></param>
        /// <param name="logicValue"></param>
        /// <param name="splitChar"></param>
        public static void f_removeItemFromList(string item, ref string itemList, string splitChar = ",")
        {
            if (string.IsNullOrEmpty(item)) return;
            if (string.IsNullOrEmpty(itemList)) return;
            // Uses the same wrapping. Removing "b" from "a,b,c" turns ",a,b,c," into ",a,c," (the
            // match is replaced by one separator), and the outer separators are then cut to give
            // "a,c". Removing the only item leaves just the separator, which maps to "".
            string tmpList = splitChar + itemList + splitChar;
            string tmpItem = splitChar + item + splitChar;
            if ((tmpList).IndexOf(tmpItem, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Regex.Escape makes separators such as "|" or "." count literally. The replace
                // ignores case and affects every match, not just the first.
                tmpList = new Regex(Regex.Escape(tmpItem), RegexOptions.IgnoreCase).Replace(tmpList, splitChar);
                if (tmpList == splitChar) itemList = ""; else itemList = tmpList.Substring(splitChar.Length, tmpList.Length - splitChar.Length * 2);
            }
        }

        /// <summary>
        /// 替换列表里的内容
        /// </summary>
        /// <param name="item"></param>
        /// <param name="newItem"></param>
        /// <param name="itemList"></param>
        /// <param name="splitChar"></param>
        public static void f_replaceItemInList(string item, string newItem, ref string itemList, string splitChar = ",")
        {
            if (string.IsNullOrEmpty(item)) return;
            if (string.IsNullOrEmpty(itemList)) return;
            string tmpList = splitChar + itemList + splitChar;
            string tmpItem = splitChar + item + splitChar;
            // An empty newItem collapses the match to a single separator, so the item is removed
            // instead of replaced.
            string newItem1 = string.IsNullOrEmpty(newItem) ? splitChar : splitChar + newItem + splitChar;
            if ((tmpList).IndexOf(tmpItem, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tmpList = new Regex(Regex.Escape(tmpItem), RegexOptions.IgnoreCase).Replace(tmpList, newItem1);
                // Replacing "b" with "x" in "a,b,c" goes ",a,b,c," → ",a,x,c," → "a,x,c"; the trim
                // drops one character from each end.
                if (tmpList == splitChar) itemList = ""; else itemList = tmpList.Substring(1, tmpList.Length - 2);
            }

        }

        /// <summary>
        /// 是否在列表中存在
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemList"></param>
        /// <param name="splitChar"></param>
        /// <returns></returns>
        public static bool f_itemExists(string item, string itemList, string splitChar = ",")
        {
            // Membership is by whole item and ignores case. An empty list never contains anything,
            // while a null or empty item matches only a list with an empty entry, such as "a,,b".
            if (string.IsNullOrEmpty(itemList)) return false;
            string tmpList = splitChar + itemList + splitChar;
            return (tmpList).IndexOf(splitChar + item + splitChar, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// 读取节点属性
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attrName"></param>
        /// <param name="dftValue"></param>
        public static string getNodeAttr(XmlElement node, string attrName, string dftValue)
        {
            // The default is used only when the attribute is absent; an attribute that is present
            // with an empty value returns "" rather than dftValue.
            string result = dftValue;
            if (node.Attributes.GetNamedItem(attrName) != null)
            {
                result = node.GetAttribute(attrName);
            }
            return result;
        }



        /// <summary>
        /// 合并集合
        /// </summary>
        /// <param name="addSet"></param>
        /// <param name="resultSet"></param>
        /// <param name="splitChar"></param>
        public static void f_mergeSet(string addSet, ref string resultSet, char splitChar = ',')
        {
            if (string.IsNullOrEmpty(addSet) && string.IsNullOrEmpty(resultSet)) return;
            if (string.IsNullOrEmpty(addSet)) return;
            if (string.IsNullOrEmpty(resultSet))
            {
                resultSet = addSet;
            }
            else
            {
                // Each piece of addSet goes through f_appItemToList, so items already in resultSet
                // (ignoring case) are skipped: merging "a,b" into "b,c" gives "b,c,a". Empty
                // pieces from ",," are dropped by the append.
                var addItems = addSet.Split(splitChar);
                for (int i = 0; i < addItems.Length; i++)
                {
                    f_appItemToList(addItems[i], ref resultSet, splitChar.ToString());
                }
            }

        }

        /// <summary>
        /// 交叉集合
        /// </summary>
        /// <param name="set1"></param>
        /// <param name="set2"></param>
        /// <param name="split"></param>
        /// <returns></returns>
        public static string f_setMixed(string set1, string set2, char spliChar = ',')
        {
            // Keeps, in set1's order, the items of set1 that are whole items of set2, ignoring
            // case: "a,b,c" with "B,c,d" gives "b,c". The result is joined with f_appItemToList's
            // default comma whatever spliChar is, and duplicates in set1 are kept once.
            if (string.IsNullOrEmpty(set1) || string.IsNullOrEmpty(set2)) return "";
            string[] p = set1.Split(spliChar);
            string nSet = spliChar + set2 + spliChar;
            string ret = "";
            for (int i = 0; i < p.Length; i++)
            {
                if (nSet.IndexOf(spliChar + p[i] + spliChar, StringComparison.OrdinalIgnoreCase) == -1) continue;
                f_appItemToList(p[i], ref ret);
            }
            return ret;
        }

        /// <summary>
        /// 去除集合
        /// </summary>
        /// <param name="fromSet"></param>
        /// <param name="minusSet"></param>
        /// <param name="splitChar"></param>
        public static void f_setMinus(ref string fromSet, string minusSet, char splitChar = ',')
        {
            // Removes each item of minusSet from fromSet in turn; an empty fromSet stays unchanged
            // because the remove returns early.
            if (string.IsNullOrEmpty(minusSet)) return;
            var minusItems = minusSet.Split(splitChar);
            for (int i = 0; i < minusItems.Length; i++)
            {
                f_removeItemFromList(minusItems[i], ref fromSet, splitChar.ToString());
            }
        }

        /// <summary>
        /// 读取节点属性
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attrName"></param>
        /// <param name="dftValue"></param>
        public static string getNodeAttr(string xml, string attrName, string dftValue)
        {
            // An empty string returns "" rather than dftValue. Otherwise the attribute is read
            // from the document's root element, and malformed XML throws from LoadXml.
            if (string.IsNullOrEmpty(xml)) return "";
            XmlDocument xmlDom = new XmlDocument();
            xmlDom.LoadXml(xml);
            XmlElement root = xmlDom.DocumentElement;
            return getNodeAttr(root, attrName, dftValue);
        }

        /// <summary>
        /// 读取节点属性 XmlElement/XmlNode
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attrName"></param>
        /// <param name="dftValue"></param>
        public static string getNodeAttr(XmlNode node, string attrName, string dftValue)
        {
            // The cast throws InvalidCastException when the node is not an element, such as a text
            // or attribute node.
            return getNodeAttr((XmlElement)node, attrName, dftValue);
        }

        /// <summary>
        /// XmlElement/XmlNode;
        /// int
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attrName"></param>
        /// <param name="dftValue"></param>
        /// <returns></returns>
        public static int getNodeAttr(XmlElement node, string attrName, int dftValue)
        {
            // A missing attribute gives dftValue back through its string form. A present but
            // non-integer value makes int.Parse throw, unlike GetAttrInt, which falls back to the
            // default.
            string retVal = getNodeAttr(node, attrName, dftValue.ToString());
            if (string.IsNullOrEmpty(retVal)) return dftValue;
            return int.Parse(retVal);
        }


        public static int getNodeAttr(XmlNode node, string attrName, int dftValue)
        {
            return getNodeAttr((XmlElement)node, attrName, dftValue);
        }

        public static XmlElement getNode(XmlElement root, string cond)
        {
            // Evaluates the XPath once to test and again for the result. A match that is not an
            // element (such as an attribute) also yields null through the as cast.
            if (root.SelectSingleNode(cond) == null) return null;
            XmlElement ret = root.SelectSingleNode(cond) as XmlElement;
            return ret;
        }

        public static void debug_log(string msg, string logfile = "")
        {
           
        }

        /// <summary>
        /// 文件有效性验证,防止通过命名产生文件管理的问题
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsValidName(string name)
        {
            // True when name contains none of the characters in oReg; Regex.IsMatch throws for
            // null input.
            return !oReg.IsMatch(name);
        }

        /// <summary>
        /// 字符串转换为int类型
        /// <param name="v"></param>
        /// <returns></returns>
        public static int ToInt(string v)
        {
            if (string.IsNullOrEmpty(v))
            {
                return 0;
            }
            // Unparseable or out-of-range input gives 0, because TryParse sets the out value to 0
            // on failure; "12.5" therefore also gives 0.
            int _v = 0;
            int.TryParse(v, out _v);
            return _v;
        }

        /// <summary>
        /// 判断一个字符串是否为合法数字（指不带小数点的数字）
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsInt(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return false;
            }
            int ret = 0;
            // Only whole numbers within int range pass; "12.5" and "3000000000" are false, while
            // surrounding whitespace and a leading sign are accepted.
            return int.TryParse(val, out ret);
        }

        /// <summary>
        /// 判断一个字符串是否为合法数字
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsNumeric(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return false;
            }
            double ret = 0;
            // Uses the current culture with the default float style, so signs, decimals, thousands
            // separators and exponents such as "1e3" are accepted.
            return double.TryParse(val, out ret);
        }

        /// <summary>
        /// 判断一个字符串是否为日期格式
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsDate(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return false;
            }
            DateTime dt;
            bool b = DateTime.TryParse(val, out dt);
            if (b)
            {
                //由于DateTime.TryParse(val);会把"-"解释为日期，导致输入数字如12-01出来，后期不好处理
                if (DateTime.MinValue.Date == dt.Date)
                    return true;
                // Apart from dates equal to DateTime.MinValue's date, a parsed value is accepted
                // only when it is strictly after the fixed lower bound; a parse failure stays
                // false.
                b = dt.CompareTo(new DateTime(1753, 1, 1)) > 0;
            }
            return b;
        }


        /// <summary>
        /// "90%" 则返回 0.9 ,"90" 则返回 0.9,"0.9"则返回 1
        /// </summary>
        /// <param name="perc"></param>
        /// <returns></returns>
        public static decimal PercentageToDecimal(string perc)
        {
            try
            {
                // Only whole digits with an optional trailing percent sign match: "90%" and "90"
                // both give 0.9, and "150%" gives 1.5. Anything else, such as "0.9", "-5" or null,
                // leaves the group empty or throws, and the catch returns 1.
                string pattern = @"^(?<num>[\d]{1,})(%?)$";
                decimal retV = decimal.Parse(Regex.Match(perc, pattern).Groups["num"].Value);
                return retV / 100;
            }
            catch
            {
                return decimal.One;
            }

        }

        public static string GetPureFileName(string fileSpec, ref string path)
        {
            string fileName = "";

            // Splits at the last platform separator: on Windows, "C:\a\b.txt" sets path to "C:\a"
            // and returns "b.txt". With no separator, path becomes "" and the whole string is the
            // name.
            int pos = fileSpec.LastIndexOf(Path.DirectorySeparatorChar);
            if (pos >= 0)
            {
                path = fileSpec.Substring(0, pos);
                fileName = fileSpec.Substring(pos + 1);
            }
            else
            {
                path = "";
                fileName = fileSpec;
            }
            return fileName;

        }

        public static string GetPureFilePath(string fileSpec, bool isWindows)
        {
            if (fileSpec == "") return "";
            string path = "";
            // Uses the separator chosen by isWindows rather than the running platform's. It
            // returns everything before the last separator, without that separator, or "" when
            // there is none.
            int pos = fileSpec.LastIndexOf(DirectorySeparatorChar(isWindows));
            if (pos >= 0)
            {
                path = fileSpec.Substring(0, pos);
            }
            else
            {
                path = "";
            }
            return path;
        }

        // 获取文件扩展名
        public static string GetFileExtend(string fileSpec, bool contantPoint = false, string defaultV = "")
        {
            string ret = defaultV;
            int n = fileSpec.LastIndexOf('.');
            // A dot at index 0, or no dot at all, returns defaultV, so ".gitignore" has no
            // extension. "a.tar.gz" gives "gz", or ".gz" with contantPoint, and "a." gives "".
            if (n <= 0 || n > fileSpec.Length - 1) return ret;
            if (!contantPoint) n++;
            ret = fileSpec.Substring(n);
            return ret;
        }

        /// <summary>
        /// param示例：{ComName},{User},{UseDataTime}
        /// </summary>
        /// <param name="sysVarCstName"></param>
        /// <param name="leftChar"></param>
        /// <param name="rightChar"></param>
        /// <returns></returns>
        public static string RemoveWrapper(string sysVarCstName, string leftChar, string rightChar)
        {
            if (string.IsNullOrEmpty(sysVarCstName)) return "";
            string ret = sysVarCstName;
            // Strips one leading and one trailing character only when they equal leftChar and
            // rightChar: "{User}" becomes "User", while "{User" is unchanged. The comparison is
            // against single characters, so multi-character markers never match.
            if (ret.Substring(0, 1) == leftChar && ret.Substring(ret.Length - 1) == rightChar)
            {
                ret = ret.Substring(1, ret.Length - 2);
            }
            return ret;
        }

        /// <summary>
        /// 将路径和文件名组合起来返回全路径信息
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string FileSpec(string path, string fileName)
        {
            string res = path;
            if (!string.IsNullOrEmpty(path))
            {
                // Adds the platform separator only when path does not already end with one:
                // ("C:\dir", "a.txt") gives "C:\dir\a.txt". An empty path returns fileName
                // unchanged.
                if (res.Substring(res.Length - 1, 1) != Path.DirectorySeparatorChar.ToString())
                    res += Path.DirectorySeparatorChar.ToString();
            }
            res += fileName;
            return res;
        }

        /// <summary>
        /// 将路径和文件名组合起来返回全路径信息
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string FileSpec(string path, string fileName, bool isWindows)
        {
            // Same as the two-argument FileSpec, except the separator comes from isWindows, so
            // paths for the other platform can be built.
            string mark = DirectorySeparatorChar(isWindows);
            string res = path;
            if (!string.IsNullOrEmpty(path))
            {
                if (res.Substring(res.Length - 1, 1) != mark)
                    res += mark;
            }
            res += fileName;
            return res;
        }


        public static string DirectorySeparatorChar(bool isWindows)
        {
            return isWindows ? @"\" : "/";
        }

        public static bool SplitStr(string str, string splitChar, ref string leftPart, ref string rightPart)
        {
            leftPart = "";
            rightPart = "";
            int pos = -1;
            // Splits at the first occurrence only: "k=v=w" with "=" gives "k" and "v=w". When the
            // separator is absent, both parts are "" and false is returned.
            pos = str.IndexOf(splitChar);
            if (pos < 0) return false;
            leftPart = str.Substring(0, pos);
            rightPart = str.Substring(pos + splitChar.Length);
            return true;
        }

        public static bool SplitStr(string str, char splitChar, ref string leftPart, ref string rightPart)
        {
            leftPart = "";
            rightPart = "";
            int pos = -1;
            // Char overload with the same first-occurrence rule.
            pos = str.IndexOf(splitChar);
            if (pos < 0) return false;
            leftPart = str.Substring(0, pos);
            rightPart = str.Substring(pos + 1);
            return true;
        }

        /// <summary>
        /// m_customNameValCouples
        /// 控制输出格式
        /// </summary>
        /// <param name="set"></param>
        /// <param name="split"></param>
        /// <param name="includeKeyInItem"></param>
        /// <param name="linkKeyAndValueWith"></param>
        /// <param name="putKeyFirst"></param>
        /// <returns></returns>
        public static string Set2String_(Dictionary<string, string> set, string split = ",", bool includeKeyInItem = true, string linkKeyAndValueWith = "", bool putKeyFirst = false)
        {
            string str = "";
            string nameVal = "";
            string val = "";
            // Items follow the dictionary's enumeration order. With a link string set, {"a":"1"}
            // gives "1=a" by default or "a=1" with putKeyFirst. A value equal to its key, an empty
            // link, or includeKeyInItem false emits the value alone.
            foreach (var name in set.Keys)
            {
                if (!string.IsNullOrEmpty(str)) str += split;
                val = set[name];
                if (includeKeyInItem && linkKeyAndValueWith != "" && val != name)
                {
                    if (putKeyFirst) nameVal = name + linkKeyAndValueWith + set[name];
                    else nameVal = set[name] + linkKeyAndValueWith + name;
                }
                else
                    nameVal = set[name];
                str += nameVal;
            }
            return str;
        }

        /// <summary>
        /// m_customNameValCouples
        /// 输出格式 关键值1,关键值2,....
        /// 原有框架方法，慎用，可能修改需求
        /// </summary>
        /// <param name="set"></param>
        /// <param name="split"></param>
        /// <returns></returns>
        public static string HashKey2String(Dictionary<string, string> set, string split = ",")
        {
            // Joins only the keys, in enumeration order.
            string str = "";
            foreach (var name in set.Keys)
            {
                if (!string.IsNullOrEmpty(str)) str += split;
                str += name;
            }
            return str;
        }

        public static string Set2String_(List<string> set, string split = ",")
        {
            // A separator is added only once str is non-empty, so leading empty strings are
            // dropped without separators: ["", "a"] gives "a", while ["a", ""] gives "a,".
            string str = "";
            foreach (var name in set)
            {
                if (!string.IsNullOrEmpty(str)) str += split;
                str += name;
            }
            return str;
        }

        public static int[] ToIntArray(string s, char seperator = ',')
        {
            // Each piece goes through ToInt, so non-numeric pieces become 0: "1,x,3" gives
            // [1,0,3]. A null s throws.
            var sitem = s.Split(seperator);
            int[] retV = new int[sitem.Length];
            for (int i = 0; i < sitem.Length; i++)
            {
                retV[i] = ToInt(sitem[i]);
            }
            return retV;
        }

        /// <summary>
        /// 二进制的值说明从左到右 默认2
        /// 1.不对"进行处理
        /// 2.不对'进行处理
        /// 3.不对两者处理
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Instead(string str, int k)
        {
            if (string.IsNullOrEmpty(str)) return "";
            string _str = str;
            // Trailing whitespace is trimmed first, then the chosen quotes are doubled: with k=1,
            // "it's " becomes "it''s". k values other than 1 and 2 double both kinds of quote.
            _str = _str.TrimEnd();
            if (k == 1)
            {
                _str = _str.Replace("'", "''");
            }
            else if (k == 2)
            {
                _str = _str.Replace("\"", "\"\"");
            }
            else
            {
                _str = _str.Replace("'", "''");
                _str = _str.Replace("\"", "\"\"");
            }
            return _str;
        }

        /// <summary>
        /// 是否在列表中存在
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemList"></param>
        /// <param name="splitChar"></param>
        /// <returns></returns>
        public static bool ItemExists(string itemName, string itemList, string splitChar = ",")
        {
            if (string.IsNullOrEmpty(itemList)) return false;
            // Same whole-item, case-insensitive check as f_itemExists.
            return (splitChar + itemList + splitChar).IndexOf(splitChar + itemName + splitChar, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// 判断v1版本是否小于v2
        /// </summary>
        public static bool verlt(string v1, string v2)
        {
            // checkVersion returns -1 for invalid input, and that makes all four comparisons
            // false.
            int res = checkVersion(v1, v2);
            return res == 1;
        }

        /// <summary>
        /// 判断v1版本是否小于等于v2
        /// </summary>
        public static bool verle(string v1, string v2)
        {
            int res = checkVersion(v1, v2);
            return res == 0 || res == 1;
        }

        /// <summary>
        /// 判断v1版本是否大于v2
        /// </summary>
        public static bool vergt(string v1, string v2)
        {
            int res = checkVersion(v1, v2);
            return res == 2;
        }

        /// <summary>
        /// 判断v1版本是否大于等于v2
        /// </summary>
        public static bool verge(string v1, string v2)
        {
            int res = checkVersion(v1, v2);
            return res == 0 || res == 2;
        }

        /// <summary>
        /// -1 输入值不合理,返回0是v1==v2,返回1是v1小于v2,返回2是v1大于v2
        /// </summary>
        private static int checkVersion(string v1, string v2)
        {
            if (v1 == "" || v2 == "")
                return -1;
            // Both versions need at least two dot-separated parts, so "1" is rejected with -1.
            var a1 = v1.Split('.');
            var a2 = v2.Split('.');
            if (a1.Length < 2 || a2.Length < 2)
            {
                return -1;
            }
            // Identical strings short-circuit to equal. Otherwise parts are compared numerically
            // from left to right through ToInt: "1.10" vs "1.9" gives 2 (10 > 9), and "1.2" vs
            // "1.2.3" gives 1 because v1 runs out first. Non-numeric parts count as 0, and "1.02"
            // vs "1.2" reach the end and give 0.
            if (v1 == v2)
                return 0;
            int lenMax;
            if (a1.Length > a2.Length)
                lenMax = a1.Length;
            else
                lenMax = a2.Length;
            for (int i = 0; i < lenMax; i++)
            {
                if (a1.Length < i + 1)
                {
                    return 1;
                }
                else if (a2.Length < i + 1)
                {
                    return 2;
                }
                else if (ToInt(a1[i]) < ToInt(a2[i]))
                {
                    return 1;
                }
                else if (ToInt(a1[i]) > ToInt(a2[i]))
                {
                    return 2;
                }
            }
            //完全一致
            return 0;
        }

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI. UriBuilder.Path returns its escaped path, which is
                // unescaped (e.g. %20 to a space) before the directory is taken.
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// 判断邮箱格式是否正确
        /// </summary>
        /// <param name="mail"></param>
        /// <returns></returns>
        public static bool IsMail(string mail)
        {
            Regex re = new Regex(@"([a-zA-Z0-9_\.\-])+\@(([a-zA-Z0-9\-])+\.)+([a-zA-Z0-9]{2,5})+");
            return re.IsMatch(mail);
        }

        public static string RandomNumberStr(int len = 10)
        {
            // The pool is the 62 letters and digits plus the ten digits again, 72 entries in all,
            // so each digit is twice as likely to be drawn as each letter.
            List<char> list = new List<char>(lcLetterCharArray);
            char[] NumSpareChar = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
            list.AddRange(NumSpareChar);
            string lsRetV = "";
            Random random = new Random();
            int lnValue = 0;
            int mod = list.Count;
            for (int i = 0; i < len; i++)
            {
                lnValue = random.Next(mod);
                lsRetV += list[lnValue].ToString();
            }
            return lsRetV;
        }

        /// <summary>
        /// 判断一个字符串是否为合法数字（指整数Long）
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsLong(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return false;
            }
            long ret = 0;
            return long.TryParse(val, out ret);
        }

        /// <summary>
        /// 判断一个字符串是否为合法数字（指整数decimal）
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsDecimal(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return false;
            }
            decimal ret = 0;
            // Accepts fractional values such as "1.5" under the current culture.
            return decimal.TryParse(val, out ret);
        }

        /// <summary>
        /// 将字符串转换为合法的名字（文件名之类）
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string PureFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";
            // Removes runs of \ / * ? < > | ' " and line breaks: "a/b?c" becomes "abc".
            return Regex.Replace(fileName, @"[\\/\*\?<>\|'""\n\r]+", "");
        }

        /// <summary>
        /// 文件转base64
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string File2Base64(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            if (!File.Exists(path)) return "";
            try
            {
                using (FileStream bmpFile = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // An empty file returns "", as do a missing file and any read error. The whole
                    // file is read into memory in one Read call.
                    if (bmpFile.Length == 0) return "";
                    byte[] bmpBytes = new byte[bmpFile.Length];
                    bmpFile.Read(bmpBytes, 0, bmpBytes.Length);
                    return Convert.ToBase64String(bmpBytes);
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// base64转文件
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool Base642File(string base64, string savePath)
        {
            if (string.IsNullOrEmpty(base64)) return false;
            // Invalid base64 throws FormatException here, before anything is written. Missing
            // parent directories are then created, and any existing file is deleted so that
            // leftover bytes from a longer old file cannot remain after the OpenOrCreate write.
            byte[] buffer = Convert.FromBase64String(base64);
            // 写入文件
            if (!Directory.Exists(Path.GetDirectoryName(savePath))) Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            if (File.Exists(savePath)) File.Delete(savePath);
            using (FileStream fs = new FileStream(savePath, FileMode.OpenOrCreate))
            {
                fs.Write(buffer, 0, buffer.Length);
                fs.Flush();
                fs.Close();
            }
            return true;
        }

        public static bool AreBracketMatched(string input)
        {
            if (string.IsNullOrEmpty(input)) return true;
            XmlDocument xmlDom = new XmlDocument();
            // Input must be XML. The v1 attributes of cond elements under a root named filter are
            // removed first, so brackets inside those values are ignored. The check then runs over
            // the re-serialized XML text, including all other attributes and text.
            xmlDom.LoadXml(input);
            foreach (XmlElement xn in xmlDom.SelectNodes(@"filter/cond"))
            {
                xn.RemoveAttribute("v1");
            }
            input = xmlDom.OuterXml;
            Stack stackList = new Stack();
            string leftBrackets = "(,[,{";
            string rightBrackets = "),],}";
            // Stack scan: each opening bracket is pushed, and each closing bracket must match the
            // popped top. "a(b[c])" passes; "([)]" fails when ')' meets '['; "((" fails at the end
            // because the stack is not empty.
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];

                // 如果是左括号，压入栈中
                if (ItemExists(c.ToString(), leftBrackets, ","))
                {
                    stackList.Push(c);
                }
                // 如果是右括号，判断是否与栈顶的左括号匹配
                else if (ItemExists(c.ToString(), rightBrackets, ","))
                {
                    if (stackList.Count == 0 || !IsMatchingBracket(stackList.Pop().ToString(), c.ToString()))
                    {
                        return false;
                    }
                }
            }
            return stackList.Count == 0;
        }

        // 判断左右括号是否匹配
        private static bool IsMatchingBracket(string left, string right)
        {
            return (left == "(" && right == ")") ||
                   (left == "[" && right == "]") ||
                   (left == "{" && right == "}");
        }


        /// <summary>
        /// 通过函数调用CMD
        /// </summary>
        /// <param name="cmd">Cmd命令</param>
        public static bool runCmd(string cmd, ref string result, bool hide = true)
        {
            try
            {
                //实例化一个Process类，启动一个独立进程
                Process p = new Process();

                //设置要启动的应用程序
                p.StartInfo.FileName = "cmd.exe";

                //是否使用操作系统的shell启动
                p.StartInfo.UseShellExecute = false;

                //接受来自调用程序的输入信息
                p.StartInfo.RedirectStandardInput = true;

                //输出信息
                p.StartInfo.RedirectStandardOutput = true;

                //输出错误
                p.StartInfo.RedirectStandardError = true;

                //不显示DOS窗口
                p.StartInfo.CreateNoWindow = hide;

                //启动程序
                p.Start();
                // Standard error is read asynchronously with no handler attached, so its lines are
                // drained and discarded; only standard output reaches result.
                p.BeginErrorReadLine();

                // Appending "&exit" makes cmd.exe quit after the command, which closes its output
                // so that ReadToEnd can return.
                p.StandardInput.WriteLine(cmd + "&exit");

                //刷新缓冲区
                p.StandardInput.AutoFlush = true;

                //获取命令行输出
                result = p.StandardOutput.ReadToEnd();

                //等待程序执行完退出进程
                p.WaitForExit();
                // Returns true whenever no exception occurs, whatever the command's exit code;
                // exceptions are rethrown to the caller.
                p.Close();
            }
            catch (Exception ex)
            {
                throw ex;

            }
            return true;
        }

        /// <summary>
        /// 直接执行命令行
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="args"></param>
        public static bool runCmd(string fileName, string args, ref string result, bool hide = true)
        {
            try
            {
                //实例化一个Process类，启动一个独立进程
                Process p = new Process();

                //设置要启动的应用程序
                p.StartInfo.FileName = fileName;

                // args is passed as one command-line string, so any quoting has to be done by the
                // caller.
                p.StartInfo.Arguments = args;

                //是否使用操作系统的shell启动
                p.StartInfo.UseShellExecute = false;

                //接受来自调用程序的输入信息
                p.StartInfo.RedirectStandardInput = true;

                //输出信息
                p.StartInfo.RedirectStandardOutput = true;

                //输出错误
                p.StartInfo.RedirectStandardError = true;

                //不显示DOS窗口
                p.StartInfo.CreateNoWindow = hide;

                //启动程序
                p.Start();
                // Closing standard input at once tells the child there is no input, so a program
                // waiting on stdin cannot hold up the ReadToEnd below.
                p.StandardInput.Close();
                p.BeginErrorReadLine();

                //获取命令行输出
                result = p.StandardOutput.ReadToEnd();

                //等待程序执行完退出进程
                p.WaitForExit();
                p.Close();
            }
            catch (Exception ex)
            {
                throw ex;

            }
            return true;
        }

        /// <summary>
        /// Returns the dictionary's own spelling of key when one matches ignoring case, and
        /// otherwise returns key unchanged: with "Name" stored, "NAME" yields "Name". An exact
        /// match is tried first; the fallback scan is linear.
        /// </summary>
        public static string GetKeyIgnoreCase(this Dictionary<string, string> dic, string key)
        {
            //如果是空的话，直接返回
            if (dic.Count == 0) return key;
            //如果key存在，直接返回
            if (dic.ContainsKey(key)) return key;
            //如果Key不存在，但是不区分大小写的情况下具有相同的key。
            foreach (var k in dic.Keys)
            {
                if (string.Equals(key, k, StringComparison.OrdinalIgnoreCase))
                {
                    return k;
                }
            }
            return key;
        }

        /// <summary>
        /// 从ContentType 获取 .后缀
        /// </summary>
        /// <param name="contentType"></param>
        /// <param name="defaultExt"></param>
        /// <returns></returns>
        public static string GetExtFromContentType(string contentType, string defaultExt = "")
        {
            if (string.IsNullOrEmpty(contentType)) return defaultExt;
            try
            {
                // Only the media type before any ';' is compared, lowercased and trimmed:
                // "Image/JPEG; charset=x" gives ".jpg". Unlisted types give defaultExt.
                return contentType.ToLower().Split(';')[0].Trim() switch
                {
                    "image/jpeg" => ".jpg",
                    "image/png" => ".png",
                    "image/gif" => ".gif",
                    "image/bmp" => ".bmp",
                    "image/x-icon" => ".ico",
                    "image/tiff" => ".tiff",
                    _ => defaultExt
                };
            }
            catch (Exception)
            {

                return defaultExt;
            }
        }


        /// <summary>
        /// 获取文件明细
        /// </summary>
        /// <param name="filePath">表示要获取文件的文件名，及路径。</param>
        /// <param name="sizeG">结果中的G级单位</param>
        /// <param name="sizeM">结果中的M级单位</param>
        /// <param name="sizeKB">结果中的KB级单位，以1024为单位进位。最小值1</param>
        public static void GetFileSpace(string filePath, ref long sizeG, ref long sizeM, ref long sizeKB)
        {
            try
            {
                // Splits the length into parts: G and M by truncating division, and KB as a
                // remainder rounded up. 1500 bytes gives G 0, M 0, KB 2 (1.46 rounded up). A
                // missing file or any other error sets all three to zero.
                FileInfo fileinfo = new FileInfo(filePath);
                long lenByte = fileinfo.Length;
                sizeG = lenByte / 1024 / 1024 / 1024;
                sizeM = lenByte / 1024 / 1024 % 1024;
                sizeKB = (long)(Math.Ceiling(lenByte / 1024.0) % 1024);
            }
            catch
            {
                sizeG = 0; sizeM = 0; sizeKB = 0;
            }
        }

        /// <summary>
        ///  将参数转为显示的实际大小
        /// </summary>
        /// <param name="g"></param>
        /// <param name="m"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static string GetFileSizeSpec(int g, int m, int b)
        {
            // Treats the inputs as GB, MB and KB and totals them in KB, then moves up a unit while
            // the value exceeds 1024: g 0, m 2, b 512 gives 2560 KB, shown as "2.50 MB". KB
            // results are shown without decimals.
            long fileSize = g * 1024 * 1024 + m * 1024 + b;
            string unit = "KB";
            double size = fileSize * 1.0;
            if (size > 1024)
            {
                size = size / 1024;
                unit = "MB";
            }
            if (size > 1024)
            {
                size = size / 1024;
                unit = "GB";
            }
            return size.ToString(unit == "KB" ? "0" : "0.00") + " " + unit;
        }

        private static void FileSizeMod1024(ref int large, ref int small)
        {
            // Carries whole multiples of 1024 from small into large: (1, 2500) becomes (3, 452).
            large = large + small / 1024;
            small = small % 1024;
        }

        /// <summary>
        /// 获取Pro-e文件的文件名,不带扩展名和版本的可能
        /// </summary>
        public static string ProFileNameNoVer(string fileName)
        {
            // "a.prt.3" has last four characters "rt.3", which are not listed, and the text after
            // its last dot, "3", is numeric, so it returns "a.prt". "a.prt" comes back unchanged
            // because ".prt" is in the list. Names with no dot or shorter than five characters are
            // returned as they are.
            if (!fileName.Contains(".")) return fileName;
            if (fileName.Length < 5) return fileName;//a.prt.1
            if (cstProFileTypeExts.Contains(fileName.Substring(fileName.Length - 4, 4))) return fileName;//带扩展名
            if (!IsNumeric(fileName.Substring(fileName.LastIndexOf(".") + 1))) return fileName;
            return fileName.Substring(0, fileName.LastIndexOf("."));
        }

        /// <summary>
        /// 根据系统的不同获取真实的文件名，包含扩展名，pro-e编码漏洞，需要特殊处理
        /// </summary>
        public static string RealFileName(int caxDocType, string path, string fileName)
        {
            // Only the ProE value gets a directory lookup; every other type returns fileName
            // untouched.
            switch ((CESEnum_CAXType)caxDocType)
            {
                case CESEnum_CAXType.ProE:
                    return ProeFileName(path, fileName);
                default:
                    return fileName;
            }
        }

        private static string ProeFileName(string path, string fileName)
        {
            int maxV = 0;
            string s = "";
            string srcName = "";
            string fileTitle = "";
            //如果未带扩展名则失败处理
            if (cstProFileTypeExts.Contains(fileName.Substring(fileName.Length - 4, 4)))
            {
                fileTitle = fileName;
            }
            else if (fileName.Contains("."))
            {
                fileTitle = fileName.Substring(0, fileName.LastIndexOf("."));

            }
            // fileTitle is fileName when its last four characters match a listed extension;
            // otherwise it is fileName without the part after its last dot, so "a.prt.2" gives
            // "a.prt". The search prefix is the lowercased path, one separator and the lowercased
            // title. The match relies on Directory.GetFiles returning each entry as path joined to
            // the name by a single separator.
            srcName = path.ToLower() + Path.DirectorySeparatorChar + fileTitle.ToLower();
            try
            {
                foreach (string f in Directory.GetFiles(path))
                {
                    if (f.Length < srcName.Length)
                    {
                        continue;
                    }
                    // Keeps files whose lowercased full path starts with the prefix. For prefix
                    // ".../a.prt" and files a.prt.1, a.prt.5 and a.prt.12, the suffixes after one
                    // extra character are "1", "5" and "12", so maxV ends at 12 and the result is
                    // "a.prt.12". A file equal to the prefix itself sets maxV back to 0.
                    if ((f.ToLower()).Substring(0, srcName.Length) != srcName)
                    {
                        continue;
                    }
                    if (f.ToLower() == srcName)
                    {
                        maxV = 0;
                    }
                    else
                    {
                        s = (f.ToLower()).Substring(srcName.Length + 1);
                        if (IsNumeric(s))
                        {
                            maxV = maxV < int.Parse(s) ? int.Parse(s) : maxV;
                        }
                    }
                }
                // With no numbered copy the bare title is returned; a directory error returns the
                // original fileName instead.
                if (maxV == 0)
                {
                    return fileTitle;
                }
                else
                {
                    return fileTitle + "." + maxV.ToString();
                }
            }
            catch
            {
                return fileName;
            }
        }

        /// <summary>
        /// 获取XmlElement属性为int类型的值
        /// </summary>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static int GetAttrInt(this XmlElement node, string name, int defaultVal = 0)
        {
            // An absent, empty or non-integer attribute gives defaultVal, so bad text never throws
            // here, unlike the int overload of getNodeAttr.
            string val = node.GetAttribute(name);
            if (string.IsNullOrEmpty(val)) return defaultVal;
            int ret = defaultVal;
            if (int.TryParse(val, out ret)) return ret;
            else return defaultVal;
        }

        public static bool FileIsImage(string fileName)
        {
            // The extension is taken with its dot and lowercased, so "photo.PNG" becomes ".png"
            // and is found in the pipe list. Names without an extension are not images.
            string ext = Pubfunc.GetFileExtend(fileName, true, "");
            if (string.IsNullOrEmpty(ext)) return false;
            return f_itemExists(ext.ToLower(), Pubfunc.cstImageFileTypeExts, "|");
        }

        public static bool CheckImTargetEnable(int tar, CESEnum_ImQTargetEnable itm)
        {
            // tar works as a bit mask: -1 disables everything, 0 enables everything, and otherwise
            // every bit of itm must be set. With tar 5, itm 4 gives true and itm 2 gives false.
            if (tar == -1) return false;
            if (tar == 0) return true;
            return (tar & (int)itm) == (int)itm;
        }

    }
}
