/*
 * Gathers static helpers and extension methods used across the web layer. They cover point/pixel
 * conversion, XML attribute access, 1-based cell grid access, string set operations, turning
 * IESRecordset results into DataTables (including a cross-tab layout), the JSON settings shared by
 * API responses, file, image, zip and icon handling, and settings and path lookup. Many DataTable
 * helpers attach metadata through ExtendedProperties under keys such as 'pic', 'pics', 'link',
 * 'links', 'multi', 'fldLinks', 'urls', 'stat', 'fmts' and 'crossFldRngs', which MakeDataPage
 * reads back into the page object sent to clients. _jsonSerializerSettings is built once on first
 * use and shared by ApiResult, MergeJson and ApiDefaultSerializer.
 */
using CLDBCommon;
using EsWeb.Models;
using EsWeb.Resources;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using PaperSize = System.Drawing.Printing.PaperSize;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

namespace EsWeb
{
    static class Util
    {
        private const float kDpi = 96f; //DPI

        private const int kPtPerInch = 72; //1英寸==72磅 1点==1打印磅点(打字数量单位)==0.3528毫米 

        /// <summary>
        /// Parses the text with ConvertHelper.ToFloat and converts; e.g. '12' points gives 12 / 72
        /// × 96 = 16 pixels.
        /// </summary>
        public static int Pt2Px(string v)
        {
            return Pt2Px(ConvertHelper.ToFloat(v));
        }

        /// <summary>
        /// Pixels to points, rounded to two decimals: px × 72 / 96; e.g. 100 px gives 75 pt and 13
        /// px gives 9.75 pt.
        /// </summary>
        public static float Px2Pt(int v)
        {
            return (float)Math.Round(v * 1.0f * kPtPerInch / kDpi, 2);
        }

        /// <summary>
        /// Points to pixels, truncated toward zero by the int cast; e.g. 10 pt is 13.33 and returns
        /// 13, so Px2Pt(Pt2Px(10)) gives 9.75, not 10.
        /// </summary>
        public static int Pt2Px(float v)
        {
            return (int)(v * 1.0f / kPtPerInch * kDpi);
        }

        /// <summary>
        /// 获取属性
        /// </summary>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <param name="defaultVal"></param>
        /// <returns></returns>
        public static int GetAttributeInt(this XmlNode node, string name, int defaultVal = 0)
        {
            // A non-element node, a missing attribute and non-integer text all give defaultVal,
            // because GetAttribute then yields null or an empty string and TryParse fails on both.
            if (!int.TryParse(node.GetAttribute(name), out int v)) return defaultVal;
            return v;
        }

        /// <summary>
        /// Only an XmlElement carries attributes here. Any other node type gives null, while a
        /// missing attribute on an element gives an empty string (XmlElement.GetAttribute).
        /// </summary>
        public static string GetAttribute(this XmlNode node, string name)
        {
            if (!(node is XmlElement e))
            {
                return null;
            }
            return e.GetAttribute(name);
        }


        /// <summary>
        /// Writes the integer's ToString in the current culture and returns the same node, so calls
        /// can chain.
        /// </summary>
        public static XmlNode SetAttribute(this XmlNode node, string name, int val)
        {
            return node.SetAttribute(name, val.ToString());
        }

        /// <summary>
        /// 设置属性
        /// </summary>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static XmlNode SetAttribute(this XmlNode node, string name, string val)
        {
            // On a non-element node nothing is set, yet the node is still returned, so a chain of
            // calls goes on without effect.
            if (node is XmlElement e)
            {
                e.SetAttribute(name, val);
            }
            return node;
        }



        /// <summary>
        /// The enum goes out as its numeric value, not its name; e.g. a member with value 3 gives
        /// '3'.
        /// </summary>
        public static string Val(this editStyle val)
        {
            return ((int)val).ToString();
        }

        public static string Val(this CESEnum_TabStyle val)
        {
            return ((int)val).ToString();
        }

        /// <summary>
        /// Key for the local database. An explicit webLocalDBKey wins. Otherwise the key is the db
        /// name alone when there is no session id or the id equals the fixed one compared below,
        /// and session id, a space and db in every other case; e.g. sesId 'S1' and db 'Main' give
        /// 'S1 Main'.
        /// </summary>
        public static string localDbKey(this CESTypeConnState st)
        {
            if (string.IsNullOrEmpty(st.webLocalDBKey))
            {
                if (string.IsNullOrEmpty(st.loginInfo.sesId) || string.CompareOrdinal(st.loginInfo.sesId, "a00000") == 0)
                {
                    return st.db;
                }
                else
                {
                    return st.loginInfo.sesId + " " + st.db;
                }
            }
            else
            {
                return st.webLocalDBKey;
            }
        }

        /// <summary>
        /// string 转 string[]
        /// </summary>
        /// <param name="text"></param>
        /// <param name="spliter">分隔符</param>
        /// <returns></returns>
        public static string[] ToArray(this string text, string spliter = ",")
        {
            // Empty pieces are dropped, so 'a,,b,' gives ['a','b'] and an empty string gives an
            // empty array.
            return text.Split(new string[] { spliter }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The column labels of "{label}" items: the braces around each item are dropped.
        /// </summary>
        public static List<string> ArrStr2Lab(string[] arr)
        {
            // Trim removes any run of braces at either end while braces inside stay, e.g. '{{a}}'
            // gives 'a' and '{a}b}' gives 'a}b'.
            return arr.Select(s => s.Trim('{', '}')).ToList();
        }

        /// <summary>
        /// Sheet, row and column are 1-based here, so GetCell(1,1,1) is cells[0][0][0]; a 0 or an
        /// index past the end throws ArgumentOutOfRangeException from the list indexer.
        /// </summary>
        public static cell GetCell(this List<List<List<cell>>> cells, int sh, int r, int c)
        {
            return cells[sh - 1][r - 1][c - 1];
        }
        public static cell GetCell(this List<List<cell>> cells, int r, int c)
        {
            return cells[r - 1][c - 1];
        }

        /// <summary>
        /// Replaces the cell object at the 1-based position in place; no list changes size.
        /// </summary>
        public static void SetCell(this List<List<List<cell>>> cells, int sh, int r, int c, cell cell)
        {
            cells[sh - 1][r - 1][c - 1] = cell;
        }

        public static void SetCell(this List<List<cell>> cells, int r, int c, cell cell)
        {
            cells[r - 1][c - 1] = cell;
        }
        public static List<cell> GetRow(this List<List<cell>> cells, int r)
        {
            return cells[r - 1];
        }

        public static cell GetCell(this List<cell> cells,int c)
        {
            return cells[c - 1];
        }

        /// <summary>
        /// Inserts before the 1-based row r, so r = Count + 1 appends and every row from r on moves
        /// down by one; InsertCell below does the same within a row.
        /// </summary>
        public static void InsertRow(this List<List<cell>> cells, int r, List<cell> row)
        {
            cells.Insert(r - 1, row);
        }

        public static void InsertCell(this List<cell> cells, int c, cell cell)
        {
            cells.Insert(c - 1, cell);
        }

        public static string SesWorkDir(this CESTypeConnState st)
        {
            return st.loginInfo.workDir;
        }

        /// <summary>
        /// Virtual path under chart/ named after the session id, e.g. 'chart/S1'; it is built from
        /// sesId and not from workDir.
        /// </summary>
        public static string SesWorkVirtualDir(this CESTypeConnState st)
        {
            return "chart/" + st.loginInfo.sesId;
        }




        /// <summary>
        /// string转 int
        /// </summary>
        /// <param name="val"></param>
        /// <param name="defaultVal"></param>
        /// <returns></returns>
        public static int IntVal(this string val, int defaultVal = 0)
        {
            // null, empty and non-integer text such as '1.5' or '12a' all give defaultVal; leading
            // and trailing whitespace is accepted by int.TryParse.
            if (val == null)
            {
                return defaultVal;
            }
            if (!int.TryParse(val, out int v)) return defaultVal;
            return v;
        }

        /// <summary>
        /// 深度克隆
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T Clone<T>(this T obj)
        {
            // Deep copy by a JSON round trip: serialized with JsonSerializeObj.JsonSetting, read
            // back with Json.NET's default settings. Anything that does not survive that round
            // trip is not copied.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj, JsonSerializeObj.JsonSetting));
        }



        /// <summary>
        /// List&lt;string&gt; 转 string
        /// </summary>
        /// <param name="list"></param>
        /// <param name="spliter"></param>
        /// <returns></returns>
        public static string ToString(this List<string> list, string spliter = ",")
        {
            // Because instance methods win over extensions, list.ToString() with no argument still
            // calls List's own ToString; a separator must be passed to reach this join.
            return string.Join(spliter, list);
        }

        /// <summary>
        /// 判断字符串是否为日期
        /// </summary>
        public static bool IsDate(this string value)
        {
            // Uses DateTime.TryParse with the thread's current culture, so which strings count as
            // dates depends on that culture.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            return DateTime.TryParse(value, out DateTime result);
        }

        /// <summary>
        /// 判断是否为实数
        /// </summary>
        public static bool IsNumeric(this string input)
        {
            // double.TryParse with its default styles and the current culture, so thousands
            // separators and exponents such as '1e3' also count as numbers.
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }
            return double.TryParse(input, out _);
        }

        /// <summary>
        /// Each piece is split at its first sp2, e.g. 'a:1,b:x:y' gives (a, 1) and (b, x:y). A
        /// piece without sp2 makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static List<KeyValuePair<string, string>> ToKeyValuePair(this string text, string spliter = ",", string sp2 = ":")
        {
            return text.Split(spliter, StringSplitOptions.RemoveEmptyEntries).Select(t => new KeyValuePair<string, string>(t.Substring(0, t.IndexOf(sp2)), t.Substring(t.IndexOf(sp2) + 1))).ToList();
        }

        /// <summary>
        /// 获取xml节点属性值
        /// </summary>        
        public static string GetXmlAttrStr(XmlElement node, string attrName, string valWhenAttrNotExists = "")
        {
            // A null node and a missing attribute both give the fallback; an attribute that is
            // present but empty gives an empty string, not the fallback.
            if (node == null)
            {
                return valWhenAttrNotExists;
            }
            if (!node.HasAttribute(attrName))
            {
                return valWhenAttrNotExists;
            }
            return node.GetAttribute(attrName);
        }

        public static int GetXmlAttrInt(XmlElement node, string attrName, int valWhenAttrNotExists = 0)
        {
            if (node == null)
            {
                return valWhenAttrNotExists;
            }
            if (!node.HasAttribute(attrName))
            {
                return valWhenAttrNotExists;
            }
            // IsNumeric runs first, so non-numeric text gives the fallback instead of reaching
            // ConvertHelper.ToInt32. Numeric text that is not an integer, such as '2.5', passes
            // the check and is left to ToInt32.
            if (!IsNumeric(node.GetAttribute(attrName)))
            {
                return valWhenAttrNotExists;
            }
            return ConvertHelper.ToInt32(node.GetAttribute(attrName));
        }

        public static bool GetXmlAttrBool(XmlElement node, string attrName, bool valWhenAttrNotExists = false)
        {
            if (node == null)
            {
                return valWhenAttrNotExists;
            }
            if (!node.HasAttribute(attrName))
            {
                return valWhenAttrNotExists;
            }
            // Anything other than '0' or an empty value counts as true; e.g. 'false' and 'no' both
            // give true.
            return node.GetAttribute(attrName) != "0" && node.GetAttribute(attrName) != "";
        }

        /// <summary>
        /// 集合差(a-b，先对集合a，b分割得到c，d。差集就是：c-c∩d。)
        /// </summary>        
        public static string Minus(this string a, string b, string spliter = ",")
        {
            // Keeps a's items that are not in b, in a's order and with a's duplicates, e.g.
            // 'a,b,a,c' minus 'b' gives 'a,a,c'. b is split again for every item of a.
            return string.Join(spliter, a.Split(new string[] { spliter }, StringSplitOptions.RemoveEmptyEntries).Where(t => !b.Split(new string[] { spliter }, StringSplitOptions.RemoveEmptyEntries).Contains(t)).ToArray());
        }

        /// <summary>
        /// Insert or overwrite; the result matches h[k] = v.
        /// </summary>
        public static void AppendProp(Dictionary<string, object> h, string k, object v)
        {
            if (h.ContainsKey(k))
            {
                h[k] = v;
            }
            else
            {
                h.Add(k, v);
            }
        }

        /// <summary>
        /// 集合交
        /// </summary>        
        public static bool HasIntersection(this string a, string b, string spliter = ",")
        {
            // True when any non-empty item appears in both lists, compared with ordinal,
            // case-sensitive equality; e.g. 'a,B' and 'b' give false.
            return a.Split(new string[] { spliter }, StringSplitOptions.RemoveEmptyEntries).AsEnumerable().Intersect(b.Split(new string[] { spliter }, StringSplitOptions.RemoveEmptyEntries).AsEnumerable()).Count() > 0;
        }


        /// <summary>
        /// A time-only string gets the base date of the OLE Automation scale in front, so ToOADate
        /// gives just the fraction of a day, e.g. '12:00:00' gives 0.5. Only three-part times match
        /// this. A two-part time such as '12:30' parses with today's date and so gives a large day
        /// number. Unparsable text gives an empty string.
        /// </summary>
        public static string dateToNumStr(this string date)
        {
            if (Regex.IsMatch(date, @"^\d+\:\d+\:\d+$"))
            {
                date = "1899-12-30 " + date;
            }
            if (DateTime.TryParse(date, out DateTime dt))
            {
                return dateToNum(dt).ToString();
            }
            return "";
        }

        public static double dateToNum(this DateTime date)
        {
            return date.ToOADate();
        }

        /// <summary>
        /// Loads the XML and serializes its root element through Json.NET. Empty or malformed input
        /// gives null because load errors are caught.
        /// </summary>
        public static string ToJsonNode(this string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                return JsonConvert.SerializeObject(doc.DocumentElement);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Root element of a new XmlDocument, or null for empty or unparsable input.
        /// </summary>
        public static XmlElement ToXmlNode(this string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                return doc.DocumentElement;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Each non-empty piece goes through Convert.ChangeType, e.g. '1,2,,3'.ToList&lt;int&gt;()
        /// gives [1,2,3]; a piece that does not convert throws FormatException.
        /// </summary>
        public static List<T> ToList<T>(this string str, char spliter = ',')
        {
            return str.Split(spliter, StringSplitOptions.RemoveEmptyEntries).Select(t => (T)Convert.ChangeType(t, typeof(T))).ToList();
        }

        /// <summary>
        /// Wrapping both sides in separators makes this a whole-item, case-insensitive test, e.g.
        /// 'ab,c' contains 'C' but not 'b'. An item that itself contains the separator can match
        /// across two items.
        /// </summary>
        public static bool ItemExists(this string list, string item, string spliter = ",")
        {
            return (spliter + list + spliter).Contains(spliter + item + spliter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes files directly in the folder, not in subfolders, whose last write is two or more
        /// hours old. A failed delete and a missing folder are both caught, so the method does not
        /// throw.
        /// </summary>
        public static void DeleteOldFileInDir(string GIFpath)
        {
            try
            {
                DirectoryInfo theDir = new DirectoryInfo(GIFpath);
                FileInfo[] files = theDir.GetFiles();
                foreach (FileInfo file in files)
                {
                    TimeSpan ts = DateTime.Now - file.LastWriteTime;
                    if (ts.TotalHours >= 2)
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception)
                        {
                        }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces '@' markers left to right with '[p]', one per param, e.g. 'f@,@' with 'a','b'
        /// gives 'f[a],[b]'. The search starts at index 1, so an '@' at position 0 is never
        /// replaced. Params left over once no '@' remains are ignored.
        /// </summary>
        public static string RmFunc(string s, params string[] param)
        {
            foreach (string p in param)
            {
                int end = s.IndexOf('@', 1);
                if (end <= 0)
                {
                    break;
                }
                s = s.Substring(0, end) + '[' + p + ']' + s.Substring(end + 1, s.Length - end - 1);
            }
            return s;
        }


        /// <summary>
        /// Serializes obj and then each prop with ApiDefaultSerializer and adds only properties not
        /// already present, so earlier sources win. E.g. {a:1} mixed with {a:2, b:3} gives {a:1,
        /// b:3}. Names are compared after that serializer camel-cases them.
        /// </summary>
        public static object Mixin(this object obj, params object[] props)
        {
            JObject returnObj = JObject.FromObject(obj, ApiDefaultSerializer);
            foreach (var prop in props)
            {
                JObject target = JObject.FromObject(prop, ApiDefaultSerializer);
                foreach (var item in target)
                {
                    if (returnObj.Property(item.Key) == null)
                    {
                        returnObj.Add(item.Key, item.Value);
                    }
                }
            }
            return returnObj;
        }

        /// <summary>
        /// 将源对象属性值合并到目标对象中，属性值输入目标对象值优先，实际上就是覆盖原有值
        /// </summary>
        /// <param name="json">输入源对象值</param>
        /// <param name="json2">输入目标对象值</param>
        /// <param name="props">输入属性名，用逗号分割</param>
        /// <returns></returns>
        public static string MergeJson(this string json, string json2, params string[] props)
        {
            // Empty input, or a null from ConvertHelper.ToJsonObj, becomes an empty object, so the
            // merge works with either side missing.
            JObject mergedObj = !string.IsNullOrEmpty(json) ? ConvertHelper.ToJsonObj<JObject>(json) : null;
            if (mergedObj == null)
            {
                mergedObj = new JObject();
            }
            JObject overrideObj = !string.IsNullOrEmpty(json2) ? ConvertHelper.ToJsonObj<JObject>(json2) : null;
            if (overrideObj == null)
            {
                overrideObj = new JObject();
            }
            // With no props, every property of json2 is copied over. With props, each listed
            // property is copied from json2 when present there and removed from the result
            // otherwise. E.g. json {a:1, b:2}, json2 {a:5} and props a, b give {a:5}.
            if (props.Length == 0)
            {
                props = overrideObj.Properties().Select(p => p.Name).ToArray(); //获取属性
            }
            foreach (var prop in props)
            {
                if (overrideObj[prop] != null) //查找属性
                {
                    mergedObj[prop] = overrideObj[prop];
                }
                else
                {
                    mergedObj.Remove(prop); //	把不合法的去掉。
                }
            }
            return JsonConvert.SerializeObject(mergedObj, _jsonSerializerSettings);
        }






        /// <summary>
        /// Applies posted cell edits, a JSON list of PostCell, to the workbook's cell array in
        /// place and returns that same array. The posted t, r and c index the lists directly
        /// (0-based), unlike the 1-based GetCell helpers. Edits whose row or column lies outside
        /// the sheet are skipped. Only cells with a non-empty fid are changed. v is always
        /// replaced. txt comes from the post or, with getTxt, from moFormat.getValByStyle. src is
        /// replaced when posted.
        /// </summary>
        public static List<List<List<cell>>> JoinClnArrvToSession(string param, WebBookRepo webBook, bool paramsIsEncoded = false, bool getTxt = false)
        {
            if (string.IsNullOrWhiteSpace(param))
            {
                return webBook.m_oXlBookData.cells;
            }
            
            List<List<List<cell>>> cells = webBook.m_oXlBookData.cells;
            if (string.IsNullOrWhiteSpace(param))
            {
                return cells;
            }
            // Decoded only on request, because decoding already-plain text would turn '+' into
            // spaces and change '%xx' sequences.
            if (paramsIsEncoded)
            {
                param = HttpUtility.UrlDecode(param);
            }

            //解析
            List<PostCell> pCells = ConvertHelper.ToJsonObj<List<PostCell>>(param);
            if (pCells.Count == 0)
            {
                return cells;
            }
            string tempVal = "";
            foreach (var postcell in pCells)
            {
                int sh = postcell.t;
                int r = postcell.r;
                int c = postcell.c;
                string v = postcell.v;
                if (cells[sh].Count > r && cells[sh][r].Count > c) //从web端传过来的值有可能超限
                {
                    cell cll = cells[sh][r][c];
                    if (!string.IsNullOrEmpty(cll.fid))
                    {
                        cll.v = v; //真实值肯定会改
                        if (!string.IsNullOrEmpty(postcell.txt))
                        {
                            cll.txt = postcell.txt;
                        }
                        else if (getTxt)
                        {
                            tempVal = "";
                            webBook.moFormat.getValByStyle(cll.fid, ref v, ref tempVal, ref cll.dyns);
                            cll.txt = tempVal;
                        }
                        if (!string.IsNullOrWhiteSpace(postcell.src))
                        {
                            cll.src = postcell.src;
                        }
                        // s changes only to a smaller number, with the old value kept in sOld;
                        // e.g. an existing '3' and a posted '2' store 2 and keep 3, while a posted
                        // '4' changes nothing. Both values must parse with Convert.ToInt32.
                        if (!string.IsNullOrWhiteSpace(postcell.s) && Convert.ToInt32(postcell.s) < Convert.ToInt32(cll.s))
                        {
                            cll.sOld = cll.s;
                            cll.s = postcell.s;
                        }
                    }
                }
            }
            return cells;
        }

        private static System.Type AdoType(ESDataTypes baseType)
        {
            if (baseType == ESDataTypes.esInt)
                return System.Type.GetType("System.Int32");
            else if (baseType == ESDataTypes.esDate)
                return System.Type.GetType("System.DateTime");
            else if (baseType == ESDataTypes.esDouble)
                return System.Type.GetType("System.Decimal");
            else
                return System.Type.GetType("System.String");
        }

        /// <summary>
        /// Column type by base type: only esDateTime and esNum get typed columns (DateTime and
        /// Decimal); every other base type is stored as String. The ESDataTypes overload above maps
        /// esInt to Int32 in the same way.
        /// </summary>
        public static System.Type AdoType(CESEnum_BaseType baseType)
        {
            if (baseType == CESEnum_BaseType.esDateTime)
                return System.Type.GetType("System.DateTime");
            else if (baseType == CESEnum_BaseType.esNum)
                return System.Type.GetType("System.Decimal");
            else
                return System.Type.GetType("System.String");
        }

        /// <summary>
        /// Reads the value at 0-based row r and column c. The field type is read after MoveLast,
        /// then the cursor walks r steps from the first row. If the end comes first, or anything
        /// throws, the result is an empty string. A record set that was at eof on entry is moved
        /// back to its last row afterwards.
        /// </summary>
        public static object getVal(this IESRecordset rs, int r, int c)
        {
            if (rs == null) return null;
            bool alwaysMoveLast = rs.eof;
            try
            {
                rs.MoveLast();
                var ft = rs.get_fieldType(c);
                rs.MoveFirst();
                // r counts down to -1 when all steps succeed: for r = 2 there are two MoveNext
                // calls and r ends at -1. If eof stops the loop early, the short-circuit skips the
                // decrement and r stays at 0 or more.
                while (!rs.eof && r-- > 0)
                {
                    rs.MoveNext();
                }
                if (r != -1) return string.Empty;
                if (ft == ESDataTypes.esDate) return rs.get_fieldsDate(c);
                else if (ft == ESDataTypes.esInt) return rs.get_fieldsInt(c);
                else if (ft == ESDataTypes.esDouble) return rs.get_fieldsDouble(c);
                else if (ft == ESDataTypes.esText) return rs.get_fieldsText(c);
                else return rs.get_fields(c);
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (alwaysMoveLast) rs.MoveLast();
            }
        }


        /// <summary>
        /// Copies the record set from its current row to eof into a new DataTable and leaves the
        /// cursor at eof. It does not rewind first. Columns come from the fields listed in flds, or
        /// all fields when flds is empty, named through SqlHelper.GetSysFldNameIgnoreCase. Date
        /// values are parsed again one by one, and unparsable ones become DBNull. Columns named in
        /// links get type LinkVal, and their values are converted from text.
        /// </summary>
        public static DataTable ToDataTable(this IESRecordset rs, List<string> links = null, string flds = "")
        {
            if (rs == null) return null;
            DataTable dt = new DataTable();


            //构造表头
            System.Type colType;
            List<int> datefields = new List<int>();
            List<int> linkfields = new List<int>();
            int flNum = 0;
            for (int i = 0; i < rs.fieldCount; i++)
            {
                if(string.IsNullOrEmpty(flds)||Pubfunc.f_itemExists(rs.get_fieldName(i), flds, ","))
                {
                    DataColumn column = new DataColumn(SqlHelper.GetSysFldNameIgnoreCase(rs.get_fieldName(i)));
                    var fftype = rs.get_fieldType(i);
                    colType = AdoType(fftype);
                    column.DataType = colType;
                    if (fftype == ESDataTypes.esDouble)
                    {
                        // One '#' per scale digit gives a format hint in the Caption, e.g. scale 2
                        // gives '0.##' and scale 0 gives an empty caption.
                        string dot = new string('#', rs.get_fieldScale(i));//得到浮点数的小数点后的位数
                        if (string.IsNullOrEmpty(dot))
                        {
                            column.Caption = "";
                        }
                        else
                        {
                            column.Caption = "0." + dot;
                        }
                    }

                    if (fftype == ESDataTypes.esDate)
                    {
                        datefields.Add(i);
                    }

                    column.AllowDBNull = true;
                    if (links != null && links.Contains(column.ColumnName))
                    {
                        column.DataType = typeof(LinkVal);
                        linkfields.Add(i);
                    }
                    dt.Columns.Add(column);
                    flNum++;
                }
            }

            // One buffer is reused for every row; Rows.Add copies its values into the new row, so
            // overwriting it for the next record leaves earlier rows unchanged.
            object[] data = new object[flNum];

            int j = 0;
            while (!rs.eof)
            {       //列
                j = 0;      //列，物理表跟虚拟表结构应该一致
                for (int i = 0; i < rs.fieldCount; i++)
                {
                    // The same flds filter as the header loop keeps j in step with the column
                    // order.
                    if (string.IsNullOrEmpty(flds) || Pubfunc.f_itemExists(rs.get_fieldName(i), flds, ","))
                    {
                        var v = rs.get_fields(i);
                        if (v == null)
                        {
                            v = Convert.DBNull;
                        }
                        if (v != DBNull.Value)
                        {
                            if (datefields.Contains(i))
                            {
                                if (DateTime.TryParse(v.ToString(), out DateTime date))
                                {
                                    v = date;
                                }
                                else
                                {
                                    v = Convert.DBNull;
                                }
                            }
                            if (linkfields.Contains(i))
                            {
                                v = (LinkVal)v.ToString();
                            }
                            data[j] = v;
                        }
                        else
                        {
                            data[j] = null;
                        }
                        j++;
                    }
                }
                dt.Rows.Add(data);
                rs.MoveNext();
            }

            return dt;
        }

        /// <summary>
        /// Lays out a cross-tab record set that carries _rcId, _rn and _cn columns as a grid. Each
        /// distinct _rcId gets a block of rows, the blocks are stacked in record order, and fields
        /// are placed by their HeadMark in tab. The per-field cell range of every block is stored
        /// in ExtendedProperties['crossFldRngs']. The record set is read twice and left on its
        /// first row.
        /// </summary>
        public static DataTable ToDataTable_Cross(this IESRecordset rs, ESRtTable tab)
        {
            if (rs == null) return null;
            int cc = rs.fieldCount;
            int rc = 0;
            int nonShowFldcCnt = 0;
            // First pass: for each _rcId keep its largest _rn, and make nonShowFldcCnt the largest
            // _cn. rc becomes the sum of those maxima, e.g. A up to 3 and B up to 2 give 5.
            Dictionary<string, int> _rcIdValues = new Dictionary<string, int>();
            var _rcIdValue = "";
            int __rn;
            //循环 确定 行数、非头标列数、最大的列数
            while (!rs.eof)
            {
                _rcIdValue = rs.get_fieldsText("_rcId");
                __rn = rs.get_fieldsInt("_rn");
                if (!_rcIdValues.ContainsKey(_rcIdValue)) _rcIdValues.Add(_rcIdValue, 0);
                if (_rcIdValues[_rcIdValue] < __rn) _rcIdValues[_rcIdValue] = __rn;
                if (nonShowFldcCnt < rs.get_fieldsInt("_cn")) nonShowFldcCnt = rs.get_fieldsInt("_cn");
                rs.MoveNext();
            }
            rs.MoveFirst();
            foreach (var k in _rcIdValues.Keys)
            {
                rc += _rcIdValues[k];
            }
            DataTable dt = new DataTable();


            //构造表头
            System.Type colType;
            List<int> datefields = new List<int>();

            DataColumn column = null;
            ESDataTypes sfbt = ESDataTypes.esText, fftype = ESDataTypes.esText;
            string dot = "";
            var fldName = "";
            int onlyHdMarkFldCnt = 0;

            // Maps a field name to 'column:mark', e.g. '4:1' for a HeadMark 1 field in column 4 or
            // '2:-1' for a field not in tab. The 'hm0' entry holds the index of the first extra
            // column.
            Dictionary<string, string> Fld_D_Idx = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ESRtField fld = null;
            string alias = "";

            for (int i = 0; i < cc; i++)
            {
                alias = SqlHelper.GetSysFldNameIgnoreCase(rs.get_fieldName(i));//别名（假名)

                // Fields found by FindAttchFld are left out of both the layout and the data.
                if (tab.FindAttchFld(alias) != null) continue; //过滤掉附件字段
                //如果 名称或者假名 可以找到 取。否则不取
                //简并显示
                fld = tab.Fields.FindByNameOrAlias(alias);
                if (fld == null)
                {
                    Fld_D_Idx.Add(alias, dt.Columns.Count.ToString() + ":-1");
                    column = new DataColumn();
                    column.ColumnName = alias;
                    fftype = rs.get_fieldType(i);
                    colType = AdoType(fftype);
                    column.DataType = colType;
                    if (fftype == ESDataTypes.esDouble)
                    {
                        dot = new string('#', rs.get_fieldScale(i));//得到浮点数的小数点后的位数
                        if (string.IsNullOrEmpty(dot))
                        {
                            column.Caption = "";
                        }
                        else
                        {
                            column.Caption = "0." + dot;
                        }
                    }

                    if (fftype == ESDataTypes.esDate)
                    {
                        datefields.Add(i);
                    }

                    column.AllowDBNull = true;
                    dt.Columns.Add(column);
                }
                else if (fld.HeadMark == 0)
                {
                    // A HeadMark 0 field gets no column of its own; it only forces the extra
                    // columns below, and its values go to the 'hm0' start shifted by _cn.
                    onlyHdMarkFldCnt = 1;
                }
                else if (fld.HeadMark == 1)
                {
                    Fld_D_Idx.Add(alias, dt.Columns.Count.ToString() + ":" + fld.HeadMark.ToString());
                    column = new DataColumn();
                    column.ColumnName = alias;
                    fftype = rs.get_fieldType(i);
                    colType = AdoType(fftype);
                    column.DataType = colType;
                    if (fftype == ESDataTypes.esDouble)
                    {
                        dot = new string('#', rs.get_fieldScale(i));//得到浮点数的小数点后的位数
                        if (string.IsNullOrEmpty(dot))
                        {
                            column.Caption = "";
                        }
                        else
                        {
                            column.Caption = "0." + dot;
                        }
                    }

                    if (fftype == ESDataTypes.esDate)
                    {
                        datefields.Add(i);
                    }

                    column.AllowDBNull = true;
                    dt.Columns.Add(column);
                }
                else if (fld.HeadMark == 2)
                {
                    nonShowFldcCnt++;//交叉有多少动态加了多少列
                }
            }
            // Extra text columns named nonShowColName1, 2, … follow the named ones, one per _cn
            // value plus one per HeadMark 2 field; MakeDataPage shows them with an empty title.
            if (onlyHdMarkFldCnt > 0 || nonShowFldcCnt > 0)
            {
                Fld_D_Idx.Add("hm0", dt.Columns.Count.ToString() + ":0");//0 索引位置对应的序号
                for (int i = 0; i < nonShowFldcCnt; i++)
                {
                    column = new DataColumn();
                    column.ColumnName = "nonShowColName" + (i + 1).ToString();
                    colType = AdoType(ESDataTypes.esText);
                    column.DataType = colType;
                    column.AllowDBNull = true;
                    dt.Columns.Add(column);
                }
            }
            if (rs.eof)
            {
                return dt;
            }
            //数据表的 实际创建

            int colIndex = -1, hdType;
            object data = null;
            // The grid has rc + nonShowFldcCnt × Fld_D_Idx.Count rows, e.g. 5 + 2 × 4 = 13, and
            // one column per DataTable column. Slots never written stay null and become empty
            // cells.
            object[,] clnVsArr = new object[rc + nonShowFldcCnt * Fld_D_Idx.Count, dt.Columns.Count];
            object[] _V;
            string[] idxParts;
            int pageCnt = 0, _rn, _cn;
            var _pWriteRcId = "";
            Dictionary<string, XlRng> fldRng = new Dictionary<string, XlRng>();
            Dictionary<string, List<XlRng>> FldRngs = new Dictionary<string, List<XlRng>>();
            bool firstWriteRcId = true;

            while (!rs.eof)
            {       //列
                colIndex = 0;      //列，物理表跟虚拟表结构应该一致

                _rcIdValue = rs.get_fieldsText("_rcId");
                _rn = rs.get_fieldsInt("_rn");
                // A new _rcId starts the next block after the previous block's largest _rn plus
                // nonShowFldcCnt header rows. The ranges of the finished block are moved into
                // FldRngs and cleared. Rows of one _rcId must therefore be contiguous; an id that
                // comes back later starts another block.
                if (_pWriteRcId != "" && _rcIdValue != _pWriteRcId)
                {
                    pageCnt += _rcIdValues[_pWriteRcId] + nonShowFldcCnt;
                    firstWriteRcId = true;
                    MergeFldRng(fldRng, FldRngs);
                    fldRng.Clear();
                }
                _cn = rs.get_fieldsInt("_cn");
                colIndex = -1;
                for (int i = 0; i < cc; i++)
                {
                    fldName = SqlHelper.GetSysFldNameIgnoreCase(rs.get_fieldName(i));//别名（假名)
                    // _cn itself is never placed; _rn goes through like any other field.
                    if (tab.FindAttchFld(fldName) != null || fldName == "_cn") continue; //过滤掉附件字段

                    data = rs.get_fields(i);
                    if (data == null)
                    {
                        data = Convert.DBNull;
                    }
                    if (data != DBNull.Value)
                    {
                        if (datefields.Contains(i))
                        {
                            if (DateTime.TryParse(data.ToString(), out DateTime date))
                            {
                                data = date;
                            }
                            else
                            {
                                data = Convert.DBNull;
                            }
                        }
                    }
                    // Fields without an entry, those with HeadMark 0 or 2, take the 'hm0' start
                    // column and their mark from tab.
                    if (Fld_D_Idx.ContainsKey(fldName))
                    {
                        idxParts = Fld_D_Idx[fldName].Split(':');
                        hdType = int.Parse(idxParts[1]);
                    }
                    else
                    {
                        idxParts = Fld_D_Idx["hm0"].Split(':');
                        fld = tab.Fields.FindByNameOrAlias(fldName);
                        hdType = fld.HeadMark;
                    }
                    colIndex = int.Parse(idxParts[0]);
                    // One XlRng is kept per field per block for every mark of 0 or above; fields
                    // not in tab get no range.
                    if (hdType > -1 && !fldRng.ContainsKey(fldName)) fldRng.Add(fldName, new XlRng());
                    // A field not in tab is written at row _rn of the block, below its
                    // nonShowFldcCnt header rows. The block's first record (_rn 1, _cn 1) also
                    // copies the value into all header rows, except for the _rn field itself. E.g.
                    // with pageCnt 0 and two header rows, that record fills rows 0, 1 and 2.
                    if (hdType == -1)
                    {
                        if (_rn == 1 && _cn == 1 && fldName != "_rn")
                        {
                            for (int _j = 0; _j < nonShowFldcCnt; _j++) clnVsArr[_j + pageCnt, colIndex] = data;
                        }
                        clnVsArr[_rn + pageCnt - 1 + nonShowFldcCnt, colIndex] = data;
                    }
                    else if (hdType == 1)
                    {
                        // HeadMark 1: same data row, one fixed column; the range starts at the
                        // block's first record and its end row follows each later record.
                        clnVsArr[_rn + pageCnt - 1 + nonShowFldcCnt, colIndex] = data;
                        if (firstWriteRcId)
                        {
                            fldRng[fldName].r1 = _rn + pageCnt - 1 + nonShowFldcCnt;
                            fldRng[fldName].c1 = colIndex;
                            fldRng[fldName].c2 = colIndex;
                        }
                        fldRng[fldName].r2 = _rn + pageCnt - 1 + nonShowFldcCnt;
                    }
                    else if (hdType == 2)
                    {
                        // HeadMark 2: written into the header part at the start column shifted by
                        // _cn - 1, so each _cn value gets its own column; e.g. start 6 and _cn 3
                        // give column 8. Without header rows the value lands in the data rows
                        // instead.
                        if (nonShowFldcCnt == 0)
                        {
                            clnVsArr[_rn + pageCnt - 1, (colIndex == -1 ? 0 : colIndex + _cn - 1)] = data;
                            if (firstWriteRcId)
                            {
                                fldRng[fldName].r1 = _rn + pageCnt - 1;
                                fldRng[fldName].c1 = (colIndex == -1 ? 0 : colIndex + _cn - 1);
                            }
                            fldRng[fldName].r2 = _rn + pageCnt - 1;
                            fldRng[fldName].c2 = (colIndex == -1 ? 0 : colIndex + _cn - 1);
                        }
                        else
                        {
                            if (colIndex == -1)
                            {
                                colIndex = 0;//此时的行号就是 pageCnt+0;
                            }
                            clnVsArr[_rn + pageCnt - 1, colIndex + _cn - 1] = data;
                            if (firstWriteRcId)
                            {
                                fldRng[fldName].r1 = _rn + pageCnt - 1;
                                fldRng[fldName].r2 = _rn + pageCnt - 1;
                                fldRng[fldName].c1 = colIndex + _cn - 1;
                            }
                            fldRng[fldName].c2 = colIndex + _cn - 1;
                        }
                    }
                    else if (hdType == 0)
                    {
                        // HeadMark 0: data row below the header rows, column shifted by _cn - 1,
                        // so the values of one _rn spread across the extra columns.
                        clnVsArr[_rn - 1 + nonShowFldcCnt + pageCnt, colIndex + _cn - 1] = data;
                        if (firstWriteRcId)
                        {
                            fldRng[fldName].r1 = _rn - 1 + nonShowFldcCnt + pageCnt;
                            fldRng[fldName].c1 = colIndex + _cn - 1;
                        }
                        fldRng[fldName].r2 = _rn - 1 + nonShowFldcCnt + pageCnt;
                        fldRng[fldName].c2 = colIndex + _cn - 1;
                    }
                }
                _pWriteRcId = _rcIdValue;
                firstWriteRcId = false;
                rs.MoveNext();
            }
            // The cursor goes back to the first record so callers can read the record set again.
            rs.MoveFirst();//将记录的指针移回首部
            //开始 赋值
            for (int r = 0; r <= clnVsArr.GetUpperBound(0); r++)
            {
                _V = new object[dt.Columns.Count];
                for (int c = 0; c < _V.Length; c++)
                {
                    _V[c] = clnVsArr[r, c];
                }
                dt.Rows.Add(_V);
            }
            // The last block's ranges are stored here, since the loop only moves ranges into
            // FldRngs when the id changes.
            MergeFldRng(fldRng, FldRngs);
            dt.ExtendedProperties["crossFldRngs"] = FldRngs;
            return dt;
        }


        //仅合并标识为数据的列
        private static void MergeFldRng(Dictionary<string, XlRng> fldRng, Dictionary<string, List<XlRng>> fldRngs)
        {
            // Appends each field's range for one block to that field's list, creating the list on
            // first use; a block with no ranges adds nothing.
            if (fldRng.Count == 0) return;
            foreach (var fld in fldRng.Keys)
            {
                if (!fldRngs.ContainsKey(fld))
                {
                    fldRngs.Add(fld, new List<XlRng>());
                }
                fldRngs[fld].Add(fldRng[fld]);
            }
        }

        /// <summary>
        /// 通过搜索得到的查询条件
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ToKeywordFilter(this string text)
        {
            // Turns search text into a LIKE pattern. Text starting with '=' is passed through
            // untouched, and a leading '\=' or '\\' loses one backslash. Text with no '%' at
            // either end is wrapped in '%'. A result that still starts with '=' or '\' gets a
            // backslash in front. E.g. 'abc' gives '%abc%', '\=x' gives '%=x%', '\=x%' gives
            // '\=x%', and '=x' stays '=x'.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            text = text.Trim();
            if (text.StartsWith("="))
            {
                return text;
            }
            else
            {
                if (text.StartsWith("\\=") || text.StartsWith("\\\\"))
                {
                    text = text.Substring(1);
                }
                if (!text.StartsWith("%") && !text.EndsWith("%"))
                {
                    text = string.Format("%{0}%", text);
                }
                if (text.StartsWith("=") || text.StartsWith("\\"))
                {
                    text = "\\" + text;
                }
            }
            return text;
        }

        /// <summary>
        /// Builds conditions from filter XML whose child elements carry rtfId, op1, v1, v2,
        /// itemData, leftBracket, rightBracket and logic. Each rtfId is matched to a field of the
        /// std list, which supplies the real name and base type. Attribute v1 goes to v and v2 goes
        /// to v1. A missing op1 defaults to '=', and a missing or non-digit itemData defaults to 0.
        /// A rtfId with no matching list field makes the lookup below throw.
        /// </summary>
        public static CESType_DataFilterCond ToFilterCond(this string filterXml, ESStdList std)
        {
            CESType_DataFilterCond result = new CESType_DataFilterCond();
            if (!string.IsNullOrEmpty(filterXml))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(filterXml);
                foreach (XmlElement xn in doc.DocumentElement.ChildNodes)
                {
                    int fldId = int.Parse(xn.GetAttribute("rtfId"));
                    CESType_DataFilterCondItem fld = new CESType_DataFilterCondItem();
                    CESType_ListFld listFld = std.GetStdFlds().FirstOrDefault(t => t.FldId == fldId);
                    fld.FName = listFld.RealName;
                    fld.BaseType = (CESEnum_BaseType)listFld.BaseType;
                    fld.op = xn.Attr("op1", "=");
                    fld.v = xn.Attr("v1", "");
                    fld.v1 = xn.Attr("v2", "");
                    fld.DateValueType = (CesEnum_FilterDateType)xn.Attr("itemData", 0);
                    fld.LeftBracket = xn.Attr("leftBracket", "");
                    fld.RightBracket = xn.Attr("rightBracket", "");
                    fld.Logic = xn.Attr("logic", "");
                    result.CondList.Add(fld);
                }
            }
            return result;
        }

        /// <summary>
        /// 获取属性值
        /// </summary>
        /// <param name="ele"></param>
        /// <param name="name"></param>
        /// <param name="_default"></param>
        /// <returns></returns>
        public static string Attr(this XmlElement ele, string name, string _default)
        {
            // An attribute that is present but empty returns empty, not the default.
            if (ele.HasAttribute(name))
            {
                return ele.GetAttribute(name);
            }
            else
            {
                return _default;
            }
        }

        public static int Attr(this XmlElement ele, string name, int _default)
        {
            // Only plain digit strings parse, so '-1' or ' 5' give the default; a digit string
            // beyond the int range throws OverflowException from int.Parse.
            if (ele.HasAttribute(name) && Regex.IsMatch(ele.GetAttribute(name), @"^\d+$"))
            {
                return int.Parse(ele.GetAttribute(name));
            }
            else
            {
                return _default;
            }
        }

        /// <summary>
        /// Lower-case hex MD5 of the UTF-8 bytes, 32 characters. The AppendLinks overloads hash a
        /// value followed by the session id to make per-session tokens.
        /// </summary>
        public static string Md5(this string text)
        {
            MD5 md5Hash = MD5.Create();
            byte[] bytes = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(text));
            string result = string.Join("", bytes.Select(t => t.ToString("x2")));

            return result;
        }

        public static string Md5(this byte[] bytes)
        {
            MD5 md5Hash = MD5.Create();
            bytes = md5Hash.ComputeHash(bytes);
            string result = string.Join("", bytes.Select(t => t.ToString("x2")));

            return result;
        }

        /// <summary>
        /// Parses 'F&lt;id&gt;:&lt;value&gt;' pairs joined by ',F&lt;id&gt;:', e.g. 'F3:a,F5:b
        /// c,F3:d'. Values of the same field are grouped. A single value is used as is, or in
        /// double quotes when it contains a space. Several values are joined by a space, or by a
        /// fixed marker string when any contains one. Each group becomes an '=' condition on the
        /// list field whose id follows 'F'. The example gives F3 = 'a d' and F5 = '"b c"'. A value
        /// containing ',F' plus digits and ':' is split there.
        /// </summary>
        public static CESType_DataFilterCond ToGrpCond(this string text, ESStdList std)
        {
            CESType_DataFilterCond filter = new CESType_DataFilterCond();
            if (string.IsNullOrEmpty(text))
            {
                return filter;
            }
            string reg = @"^(?<f>F\d+):(?<v>.*?\n?)((?<n>,F\d+:)|$)";
            Dictionary<string, List<string>> grp = new Dictionary<string, List<string>>();
            while (text.Length > 0)
            {
                Match m = Regex.Match(text, reg, RegexOptions.Singleline);
                if (!m.Success)
                {
                    break;
                }
                string f = m.Result("${f}");
                string v = m.Result("${v}");
                if (grp.ContainsKey(f))
                {
                    grp[f].Add(v);
                }
                else
                {
                    grp[f] = new List<string>() { v };
                }
                if (!m.Groups["n"].Success)
                {
                    break;
                }
                text = text.Substring(m.Groups["n"].Index + 1);
            }

            foreach (var key in grp.Keys)
            {
                string v = "";
                List<string> vals = grp[key];
                bool has = vals.Exists(t => t.Contains(" "));
                if (vals.Count > 1)
                {
                    v = string.Join(has ? @"|*1+|-0|" : " ", vals);
                }
                else
                {
                    v = has ? "\"" + vals[0] + "\"" : vals[0];
                }
                CESType_DataFilterCondItem fld = new CESType_DataFilterCondItem();
                fld.FName = std.ListFld(key.Substring(1)).RealName;
                fld.op = "=";
                fld.v = v;
                fld.BaseType = (CESEnum_BaseType)std.ListFld(key.Substring(1)).BaseType;
                filter.CondList.Add(fld);
            }

            return filter;

        }

        /// <summary>
        /// Same 'F&lt;id&gt;:&lt;value&gt;' syntax turned into XML: a conds root with one cond (f,
        /// op '=', v) per pair, in input order and with duplicates kept. E.g. 'F3:a,F5:b' gives two
        /// cond elements with f 'F3' and 'F5'; f keeps its 'F'.
        /// </summary>
        public static string ToGroupFilter(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("conds"));
            string reg = @"^(?<f>F\d+):(?<v>.*?)((?<n>,F\d+:)|$)";
            while (text.Length > 0)
            {
                Match m = Regex.Match(text, reg);
                XmlElement e = doc.CreateElement("cond");
                e.SetAttribute("f", m.Result("${f}"));
                e.SetAttribute("op", "=");
                e.SetAttribute("v", m.Result("${v}"));
                doc.DocumentElement.AppendChild(e);
                if (!m.Groups["n"].Success)
                {
                    break;
                }
                text = text.Substring(m.Groups["n"].Index + 1);
            }
            return doc.DocumentElement.OuterXml;
        }

        /// <summary>
        /// Writes DataTables with a plain DefaultContractResolver whenever the serializer's
        /// resolver is a subclass such as the camel-case one. DataTableConverter names columns
        /// through the resolver, so column names keep their case in API output. The original
        /// resolver is put back afterwards.
        /// </summary>
        private class DataTableConverterEx : Newtonsoft.Json.Converters.DataTableConverter
        {
            private static Newtonsoft.Json.Serialization.DefaultContractResolver ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver();

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                Newtonsoft.Json.Serialization.DefaultContractResolver dft = serializer.ContractResolver as Newtonsoft.Json.Serialization.DefaultContractResolver;
                if (dft.GetType() != typeof(Newtonsoft.Json.Serialization.DefaultContractResolver))
                {
                    serializer.ContractResolver = ContractResolver;
                }
                base.WriteJson(writer, value, serializer);
                serializer.ContractResolver = dft;

            }

        }

        /// <summary>
        /// Takes over Dictionary&lt;string, T&gt; and writes each key through a plain
        /// DefaultContractResolver, which leaves names unchanged, so the shared camel-case settings
        /// do not rename dictionary keys. Values still go through the full serializer.
        /// </summary>
        private class DictionaryKeyConverterEx : JsonConverter
        {
            private static Newtonsoft.Json.Serialization.DefaultContractResolver ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver();

            public override bool CanConvert(Type objectType)
            {
                if (objectType.IsGenericType &&
                    objectType.GetGenericTypeDefinition() == typeof(Dictionary<,>) &&
                    objectType.GetGenericArguments()[0] == typeof(string))
                    return true;
                return false;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                IDictionary dic = value as IDictionary;
                foreach (object key in dic.Keys)
                {
                    writer.WritePropertyName(ContractResolver.GetResolvedPropertyName(key.ToString()));
                    serializer.Serialize(writer, dic[key]);
                }
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return null;
            }
        }

        /// <summary>
        /// Built on first use and cached in _jsonSettings. Nulls are left out, property names are
        /// camel-cased, and dates use the 'yyyy-MM-dd HH:mm:ss' pattern with DftFormat.DftCulture.
        /// The two converters above keep DataTable column names and string dictionary keys as
        /// written. Every caller gets the same instance.
        /// </summary>
        internal static JsonSerializerSettings _jsonSerializerSettings
        {
            get
            {
                if (_jsonSettings == null)
                {
                    _jsonSettings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                        Converters = new List<JsonConverter>
                    {
                        new Newtonsoft.Json.Converters.IsoDateTimeConverter
                        {
                            Culture=DftFormat.DftCulture,
                            DateTimeFormat="yyyy-MM-dd HH:mm:ss"
                        },
                        new DataTableConverterEx(),
                        new DictionaryKeyConverterEx()
                    }
                    };
                }
                return _jsonSettings;
            }
        }

        /// <summary>
        /// A new JsonSerializer on each access, built from the shared settings; Mixin uses it so
        /// its JObjects carry the same names as API output.
        /// </summary>
        public static JsonSerializer ApiDefaultSerializer
        {
            get
            {
                return JsonSerializer.Create(_jsonSerializerSettings);
            }
        }

        /// <summary>
        /// 将绝对路径转换为相对于站点根目录的路径
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string MakeRelative(this string path)
        {
            // Relative URI from the content root to path, with '/' separators; e.g. a file under
            // the root's chart folder gives 'chart/…', and a path outside the root gives '../'
            // steps.
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            return new Uri(MapPath("~/")).MakeRelativeUri(new Uri(path)).ToString();
        }

        private static JsonSerializerSettings _jsonSettings = null;
        /// <summary>
        /// Columns shown by default per list type. A 'datatable' entry stands for the table data;
        /// SetDefaultCol writes it as a 'd' element, which GetShowField removes.
        /// </summary>
        private static Dictionary<string, string[]> defaultCol = new Dictionary<string, string[]>(){
            {
                "report",
                "lockstate,datatable".ToArray()
            },
            {
                "works",
                "tName,CreByName,CreDate,wiDesc,dlDate,ComDate,ComByName_A".ToArray()
            },
            {
                "work",
                "CreByName,CreDate,ComDate,datatable".ToArray()
            },
            {
                "workings",
                "tName,CreByName,CreDate,wiDesc,dlDate".ToArray()
            },
            {
                "working",
                "CreByName,CreDate,dlDate,datatable".ToArray()
            },
            {
                "export",
                "datatable".ToArray()
            },
            {
                "word",
                "datatable".ToArray()
            }
            };

        /// <summary>
        /// Every column a user can choose per list type; MakeDefaultDispCols marks the ones also in
        /// defaultCol as shown. The trailing comma in the 'working' list is dropped by ToArray.
        /// </summary>
        private static Dictionary<string, string[]> allCol = new Dictionary<string, string[]>(){            {
                "report",
                "lockstate,datatable,lstFillerName,fillDate,FillUserName,FillDeptName,rcDesc,printTime,lstFillDate,replacerName_lstFill,printFrequency,openState".ToArray()
            },
            {
                "works",
                "tName,CreByName,CreDate,wiDesc,dlDate,ComDate,ComByName_A".ToArray()
            },
            {
                "work",
                "datatable,CreByName,CreDate,wiDesc,dlDate,ComDate,ComByName_A".ToArray()
            },
            {
                "workings",
                "tName,CreByName,CreDate,wiDesc,dlDate".ToArray()
            },
            {
                "working",
                "datatable,CreByName,CreDate,wiDesc,dlDate,".ToArray()
            }
            };

        /// <summary>
        /// Operator text to CESEnum_CompOp. GetOp falls back to opEqual for unknown text, and
        /// GetOpKey scans it in reverse with '=' as the fallback.
        /// </summary>
        private static Dictionary<string, CESEnum_CompOp> opDic = new Dictionary<string, CESEnum_CompOp>(){
            {
                "=",
                CESEnum_CompOp.opEqual
            },
            {
                "<>",
                CESEnum_CompOp.opNotEqual
            },
            {
                ">",
                CESEnum_CompOp.opGreater
            },
            {
                ">=",
                CESEnum_CompOp.opGreaterEqual
            },
            {
                "<",
                CESEnum_CompOp.opLess
            },
            {
                "<=",
                CESEnum_CompOp.opLessEqual
            },
            {
                "between",
                CESEnum_CompOp.opBetween
            },
            {
                "like",
                CESEnum_CompOp.opLike
            },
            {
                "is not null",
                CESEnum_CompOp.opNotNull
            },
            {
                "null",
                CESEnum_CompOp.opNull
            },
            {
                "repeat",
                CESEnum_CompOp.opRepeat
            },
            {
                "count",
                CESEnum_CompOp.opCount
            }
            };

        /// <summary>
        /// Lower-case names of system columns; IsInner and MakeDataPage lower-case a column name
        /// before looking it up, so entries here must stay lower case.
        /// </summary>
        public static List<string> SysCols = new List<string>()
        {
            "_rcid",
            "_lstfiller",
            "_wiid",
            "_lockstate",
            "_dldate",
            "_state1",
            "_upd",
            "_del",
            "_exp",
            "_prt",
            "_first",
            "_noticestate",
            "_lock",
            "_unlock",
            "_lockdeletestate",
            "_canwatchwfproc",
            "_dealprt",
            "_readprt",
            "_rownum",
            "_credate",
            "_comdate",
            "_rn",
            "_cn",
            "_count",
            "_read",
            "_tid",
            "_canreturn",
            "_saveretdata",
            "_todousercandel",
            "_procstate",
            "_ct",
            "_ord",
            "filldate",
            "lstfilldate",
            "printtime"
        };

        /// <summary>A system column of a data list (SysCols), not a field of the form.</summary>
        public static bool IsInner(string colName)
        {
            return SysCols.Contains(colName.ToLower());
        }

        /// <summary>A field (column) name as it stands at pos: in a DataTable.Select expression, in brackets.</summary>
        public static string FormatFldName(FormPos pos, string name)
        {
            // Backslashes are doubled before ']' is escaped, so the added escapes are not doubled
            // again; e.g. 'a]b' gives '[a\]b]' and 'a\b' gives '[a\\b]'.
            return "[" + name.Replace("\\", "\\\\").Replace("]", "\\]") + "]";
        }

        /// <summary>
        /// Fixed client item styles by special base type; GetItemSty checks this map before any
        /// base-type or list-type rule.
        /// </summary>
        public static Dictionary<CESEnum_SpecialBaseType, string> dataItemSty = new Dictionary<CESEnum_SpecialBaseType, string>() {
            {CESEnum_SpecialBaseType.esSbFile,"filebox"},
            {CESEnum_SpecialBaseType.esSbDate,"date"},
            {CESEnum_SpecialBaseType.esSbCalendar,"calendar"},
            {CESEnum_SpecialBaseType.esSbYearMonthDay,"ymd"},
            {CESEnum_SpecialBaseType.esSbTime,"tm"},
            {CESEnum_SpecialBaseType.esSbImg,"img"},
            {CESEnum_SpecialBaseType.esSbCLoc,"loc"},
            {CESEnum_SpecialBaseType.esSBBinary,"file"},
            {CESEnum_SpecialBaseType.esSbCAddr,"addr"},
            {CESEnum_SpecialBaseType.esSbSign,"sign"}
        };

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="esop"></param>
        public static void SendESMsg(CESTypeConnState conn, CESEnum_IMesop esop = CESEnum_IMesop.mesopStopIdle, string wiId = "", string stopSesIds = "")
        {
            // Init points cSendMessage at the connection's server, port, proxy and db before each
            // send, so the message goes to conn's db; the user and session id come from
            // conn.loginInfo.
            cSendMessage.Init(conn.server, conn.port, conn.proxy, conn.db);
            cSendMessage.SendESMsg(esop, "", "", "", "", "", stopSesIds, conn.loginInfo.userId, conn.loginInfo.sesId, null);
        }
        /// <summary>
        /// 计算目录下的文件或ZIP文件中的文件的MD5
        /// </summary>
        /// <param name="path">文件或目录</param>
        /// <param name="isMulti">是否文件，否：则为ZIP文件</param>
        /// <returns></returns>
        public static string ComputeMd5(string path, bool isMulti = false)
        {
            // With isMulti the path is opened as a zip, and the hash covers the bytes of all file
            // entries joined in archive order, so entry names and times do not affect it. Without
            // isMulti it is the MD5 of the file itself. Empty content gives an empty string in
            // both cases. Otherwise the result is 32 lower-case hex characters.
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            byte[] hash;
            using (MD5 md = MD5.Create())
            {
                //压缩文件
                if (isMulti)
                {
                    ZipFile zf = new ZipFile(path, null);
                    MemoryStream all = new MemoryStream();
                    foreach (ZipEntry ze in zf)
                    {
                        if (ze.IsFile)
                        {
                            int readCount = 0;
                            byte[] buffer = new byte[10240];
                            Stream stream = zf.GetInputStream(ze);
                            while ((readCount = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                all.Write(buffer, 0, readCount);
                            }
                            stream.Close();
                        }
                    }
                    if (all.Length == 0)
                    {
                        return string.Empty;
                    }
                    all.Position = 0;
                    hash = md.ComputeHash(all);
                    all.Close();
                }
                else
                {
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (stream.Length == 0)
                        {
                            return string.Empty;
                        }
                        hash = md.ComputeHash(stream);
                        stream.Close();
                    }
                }
                md.Dispose();
            }
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }



        /// <summary>
        /// 把颜色值转为 #RRGGBB 格式的字符串
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string ToRgbString(this string val)
        {
            // The integer is read in ARGB order and only red, green and blue are written, e.g.
            // 16711680 (0xFF0000) gives '#FF0000'; text that is not an integer gives an empty
            // string.
            if (string.IsNullOrEmpty(val))
            {
                return "";
            }
            int colorRef = 0;
            if (!int.TryParse(val, out colorRef))
                return "";
            System.Drawing.Color c = System.Drawing.Color.FromArgb(colorRef);
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        /// <summary>
        /// Creates the child with the given attributes and returns the parent, not the new child,
        /// so further calls chain on the parent; a non-element node gives null and nothing is
        /// added.
        /// </summary>
        public static XmlNode AppendChild(this XmlNode node, string name, params Models.NameValueParam<string, string>[] attrs)
        {
            if (!(node is XmlElement div))
            {
                return null;
            }
            XmlElement _div = div.OwnerDocument.CreateElement(name);
            if (attrs != null)
            {
                foreach (var item in attrs)
                {
                    _div.SetAttribute(item.Name, item.Value);
                }
            }
            div.AppendChild(_div);
            return node;
        }

        /// <summary>
        /// Reads the first number in the text and the unit after it, e.g. '10M' gives 10 × 1024 ×
        /// 1024 = 10485760 and '500' gives 500. Units are case-insensitive single letters. Any
        /// other unit leaves the number as is, e.g. '10MB' gives 10. Empty or digit-less text gives
        /// 0.
        /// </summary>
        public static int GetFileSizeLimit(string size)
        {
            int limit = 0;
            if (!string.IsNullOrEmpty(size))
            {
                Match mac = Regex.Match(size, @"(?<v>\d+)(?<u>.*?)$");
                if (mac.Success)
                {
                    limit = int.Parse(mac.Result("${v}"));
                    switch (mac.Result("${u}").ToUpper())
                    {
                        case "K":
                            limit = limit * 1024;
                            break;
                        case "M":
                            limit = limit * 1024 * 1024;
                            break;
                        case "G":
                            limit = limit * 1024 * 1024 * 1024;
                            break;
                        case "T":
                            limit = limit * 1024 * 1024 * 1024 * 1024;
                            break;
                    }
                }
            }
            return limit;
        }

        /// <summary>
        /// 压缩图片并覆盖
        /// </summary>
        /// <param name="path">图片路径</param>
        /// <param name="fileSizeLimit">要压缩的大小</param>
        /// <param name="dftWidth">最大宽度</param>
        /// <returns></returns>
        public static bool CompressImage(string path, int fileSizeLimit, int dftWidth = 1080)
        {
            // Shrinks an image file in place toward fileSizeLimit bytes and reports whether the
            // limit was met. Only names ending in bmp, jpg, jpeg, png or gif are handled; any
            // other name gives false. A zero limit, or a file already within it, gives true and
            // the file is left untouched.
            if (!Regex.IsMatch(path, @"(bmp|jpg|jpeg|png|gif)$", RegexOptions.IgnoreCase))
            {
                return false;
            }
            if (fileSizeLimit == 0)
            {
                return true;
            }
            long sourceSize = new FileInfo(path).Length;
            if (sourceSize <= fileSizeLimit)
            {
                return true;
            }

            MemoryStream ms = new MemoryStream();//内存流
            Image sourceImg = Image.FromFile(path, false); //读取原始图片
            int w = sourceImg.Width;
            int h = sourceImg.Height;
 
            float hw = h * 1f / w;

            //判断图片大小尝试压缩
            while (w > dftWidth)
            {
                // Step 1 cuts the width by 20% per pass, never below dftWidth, keeps the aspect
                // ratio and encodes the result as JPEG. The first result under the limit
                // overwrites the file. E.g. 3000 px goes 2400, 1920, 1536, 1228, 1080.
                w = Math.Max((int)(w * 0.8), dftWidth);
                h = (int)(w * hw);
                Bitmap img1 = new Bitmap(w, h);
                Graphics g2 = Graphics.FromImage(img1);
                g2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g2.DrawImage(sourceImg, 0, 0, w, h);
                g2.Flush();
                ms.SetLength(0);
                img1.Save(ms, ImageFormat.Jpeg);
                g2.Dispose();
                img1.Dispose();
                if (ms.Length < fileSizeLimit)
                {
                    sourceImg.Dispose();
                    ms.Save(path);
                    return true;
                }

            }
            // An image already at or below dftWidth skips step 1, so the original is encoded once
            // as JPEG to start step 2.
            if (ms.Length == 0)
            {
                sourceImg.Save(ms, ImageFormat.Jpeg);
            }
            sourceImg.Dispose();

            //循环减少质量，如果图片太大
            //将内存流拷贝到流中
            MemoryStream ms2 = new MemoryStream();

            ms.WriteTo(ms2);
            ms2.Position = 0;
            sourceImg = Image.FromStream(ms2);
            var encoder = GetEncoder(ImageFormat.Jpeg);
            // Create an Encoder object based on the GUID  
            // for the Quality paramter category.  
            var myEncoder = System.Drawing.Imaging.Encoder.Quality;
            // Create an EncoderParameters object.  
            // An EncoderParameters object has an array of EncoderParameter  
            // objects. In this case, there is only one  
            // EncoderParameter object in the array.  
            var myEncoderParameters = new EncoderParameters(1);
            long quality = 80;
            // Step 2 re-encodes at falling JPEG quality: 80, 64, 51, 40, 32 …, each 80% of the
            // last rounded down. It stops once the size fits or after quality 1. The final bytes
            // overwrite the file even when still too large, and they are JPEG whatever the file's
            // extension.
            while (sourceSize > fileSizeLimit)
            {
                var myEncoderParameter = new EncoderParameter(myEncoder, quality);
                myEncoderParameters.Param[0] = myEncoderParameter;
                ms.SetLength(0);
                sourceImg.Save(ms, encoder, myEncoderParameters);
                sourceSize = ms.Length;
                if (quality <= 1) break;
                quality = (long)Math.Floor(quality * 0.8);
            }
            sourceImg.Dispose();
            ms2.Dispose();
            ms.Save(path);
            ms.Dispose();
            return sourceSize <= fileSizeLimit;
        }

        /// <summary>
        /// MemoryStream.WriteTo writes the whole buffer regardless of Position. The folder is
        /// created first, and an existing file is truncated before writing.
        /// </summary>
        public static void Save(this MemoryStream ms, string path)
        {
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate))
            {
                fs.SetLength(0);
                ms.WriteTo(fs);
                fs.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// 得到图片格式信息
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Finds the installed codec whose FormatID matches the format's Guid; null when none
            // does. CompressImage uses it with a quality parameter.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces all but the last displength characters with '*', e.g. 'abcdefgh' gives
        /// '****efgh'. Text no longer than displength hides only its first character, e.g. 'abc'
        /// gives '*bc'. When separator occurs in the text, each part is masked separately with the
        /// default length of 4.
        /// </summary>
        public static string Mask(this string txt, int displength = 4, string separator = null)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return txt;
            }
            if (!string.IsNullOrEmpty(separator) && txt.IndexOf(separator) > -1)
            {
                return string.Join(separator, txt.Split(new string[] { separator }, StringSplitOptions.None).Select(t => Mask(t)));
            }
            if (txt.Length <= displength)
            {
                displength = txt.Length - 1;
            }
            return new string('*', txt.Length - displength) + txt.Substring(txt.Length - displength);
        }


        /// <summary>
        /// Called without fmt, it switches the thread's number format to en-US when the currency
        /// decimal separator is not '.'. It returns the previous format, or null when nothing
        /// changed. Passing that returned format in later restores it.
        /// </summary>
        public static NumberFormatInfo ChgDftNumberFormats(NumberFormatInfo fmt = null)
        {

            NumberFormatInfo oldFmt = null;
            if (fmt == null)
            {
                if (Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalSeparator != ".")
                {
                    oldFmt = Thread.CurrentThread.CurrentCulture.NumberFormat;
                    Thread.CurrentThread.CurrentCulture.NumberFormat = CultureInfo.CreateSpecificCulture("en-us").NumberFormat;
                }
            }
            if (fmt != null) Thread.CurrentThread.CurrentCulture.NumberFormat = fmt;
            return oldFmt;
        }

        /// <summary>
        /// NumberStyles.Number with DftFormat.DftCulture allows a sign, thousands separators and a
        /// decimal point but no exponent, so '1e3' gives dftVal.
        /// </summary>
        public static double ParseDftDouble(this string num, double dftVal = 0)
        {
            if (double.TryParse(num, NumberStyles.Number, DftFormat.DftCulture, out double dblNum))
            {
                return dblNum;
            }
            return dftVal;
        }

        public static string DftDoubleString(this double num)
        {
            return num.ToString(DftFormat.DftCulture);
        }

        /// <summary>
        /// A leading '~/' is dropped and each '/' becomes the OS separator. E.g. '~/chart/a.png'
        /// gives ContentRootPath, a separator, 'chart', a separator and 'a.png'. Other input is
        /// appended the same way, and '..' segments are kept as written.
        /// </summary>
        public static string MapPath(string path)
        {
            if (path.StartsWith("~/"))
            {
                path = path.Substring(2);
            }
            path = path.Replace('/', Path.DirectorySeparatorChar);
            return Path.TrimEndingDirectorySeparator(App.ContentRootPath) + Path.DirectorySeparatorChar + path;
        }
        /// <summary>
        /// 不存在的话，取缺省值
        /// </summary>
        /// <param name="rm"></param>
        /// <param name="name"></param>
        /// <param name="defaultVal"></param>
        /// <returns></returns>
        public static string GetString(this ResourceManager rm, string name, string defaultVal = "")
        {
            var res = rm.GetObject(name) as string; // not GetString, which gives a missing string as "Undefined Resource Rnnnnn"
            // An empty resource counts as missing too.
            if (string.IsNullOrEmpty(res))
            {
                return defaultVal;
            }
            else
            {
                return res;
            }
        }

        /// <summary>
        /// A loopback client is replaced by this machine's addresses, link-local ones excluded,
        /// joined by '|', and hostName is set to the machine name. For any other client, hostName
        /// is left as passed in.
        /// </summary>
        public static string GetIp(this HttpRequest request, ref string hostName)
        {
            string ip = request.GetUserHostAddress();
            if (ip == "127.0.0.1" || ip == "::1")
            {
                hostName = Environment.MachineName;
                ip = string.Join("|", Dns.GetHostEntry(Environment.MachineName).AddressList.Where(t => !t.IsIPv6LinkLocal == true).Select(t => t.ToString()).ToArray());
            }
            return ip;
        }

        /// <summary>
        /// Wraps funcName and desc in an ESLogItem tagged with the ESWEB app number and writes it
        /// through ESLogRepo on st's connection.
        /// </summary>
        public static void AddLog(CESTypeConnState st, string funcName, string desc)
        {
            var log = new ESLogItem(funcName, desc, CESEnum_AppNo.esAPPAppserverESWEB);
            AddLog(st, log);
        }

        public static void AddLog(CESTypeConnState st, ESLogItem log)
        {
            var logRepo = new ESLogRepo();
            logRepo.Connect(st);
            logRepo.Add(log);
        }


        /// <summary>
        /// 内嵌返回值中的变量
        /// </summary>
        /// <param name="txt"></param>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static string FmtRes(string txt, params string[] ps)
        {
            // Replaces '@' markers in order, one per argument, e.g. 'from @ to @' with '1','5'
            // gives 'from 1 to 5'. Extra arguments are ignored and extra '@' stay. Arguments are
            // regex replacement strings, so '$' in them is interpreted. An argument that contains
            // '@' is itself hit by the next replacement.
            if (string.IsNullOrEmpty(txt))
            {
                return string.Empty;
            }
            Regex r = new Regex("@");
            foreach (string p in ps)
            {
                txt = r.Replace(txt, p, 1);
            }
            return txt;
        }

        /// <summary>
        /// Returns the user's column layout XML for a list type. It is the field element named
        /// type, or type_rtId when rtId is given (renamed back to type), taken from opt.ShowField.
        /// When none exists, a default from SetDefaultCol is used. Each 'c' child gets a fldName
        /// attribute with its localized caption, and 'd' children are removed.
        /// </summary>
        public static string GetShowField(CESType_UserOption opt, string type, string rtId = "")
        {
            XmlDocument doc = new XmlDocument();
            string _opt = opt.ShowField;
            if (_opt == "")
            {
                doc.AppendChild(doc.CreateElement("fields"));
            }
            else
            {
                doc.LoadXml(_opt);
            }
            XmlNode node = doc.SelectSingleNode("//field[@name='" + (rtId == "" ? type : type + "_" + rtId) + "']");
            if (rtId != "" && node != null)
            {
                node.SetAttribute("name", type);
            }
            // doc is reloaded with the default XML, so node becomes that document's root field
            // element.
            if (node == null)
            {
                doc.LoadXml(SetDefaultCol(Resources.res.ResourceManager, type));
                node = doc.DocumentElement;
            }

            foreach (XmlNode n in node.SelectNodes("./c"))
            {
                n.SetAttribute("fldName", GetColRes(n.InnerText));
            }
            foreach (XmlNode n in node.SelectNodes("./d"))
            {
                node.RemoveChild(n);
            }
            return node.OuterXml;
        }
        /// <summary>
        /// Case-insensitive column name to localized caption. The third argument is the text used
        /// when the resource is missing, and unknown names come back unchanged. rcDesc and wiDesc
        /// share one resource, as do replacerName_lstFill and ComByName_A.
        /// </summary>
        private static string GetColRes(string name)
        {
            switch (name.ToLower())
            {
                case "lockstate":
                    return Util.GetString(Resources.res.ResourceManager, "R84084", "锁状态");
                case "lstfillername":
                    return Util.GetString(Resources.res.ResourceManager, "R84085", "最后修改");
                case "filldate":
                    return Util.GetString(Resources.res.ResourceManager, "R84086", "填报时间");
                case "fillusername":
                    return Util.GetString(Resources.res.ResourceManager, "R84221", "填报人");
                case "filldeptname":
                    return Util.GetString(Resources.res.ResourceManager, "R84087", "填报部门");
                case "rcdesc":
                    return Util.GetString(Resources.res.ResourceManager, "R84115", "表单摘要");
                case "printtime":
                    return Util.GetString(Resources.res.ResourceManager, "R84088", "打印时间");
                case "lstfilldate":
                    return Util.GetString(Resources.res.ResourceManager, "R84089", "最后修改时间");
                case "replacername_lstfill":
                    return Util.GetString(Resources.res.ResourceManager, "R84090", "代理人");
                case "tname":
                    return Util.GetString(Resources.res.ResourceManager, "R84300", "任务");
                case "crebyname":
                    return Util.GetString(Resources.res.ResourceManager, "R84017", "交办人");
                case "credate":
                    return Util.GetString(Resources.res.ResourceManager, "R84018", "交办时间");
                case "widesc":
                    return Util.GetString(Resources.res.ResourceManager, "R84115", "表单摘要");
                case "dldate":
                    return Util.GetString(Resources.res.ResourceManager, "R84119", "截止时间");
                case "comdate":
                    return Util.GetString(Resources.res.ResourceManager, "R84021", "完成时间");
                case "combyname_a":
                    return Util.GetString(Resources.res.ResourceManager, "R84090", "代理人");
                case "printfrequency":
                    return Util.GetString(Resources.res.ResourceManager, "R84091", "打印次数");
                case "openstate":
                    return Util.GetString(Resources.res.ResourceManager, "R84742", "表单状态");
                default:
                    return name;
            }
        }
        /// <summary>
        /// Builds a field element named type with one child per default column: 'd' for
        /// 'datatable', 'c' holding the name for every other column. A type without defaults throws
        /// KeyNotFoundException in GetDefaultCol.
        /// </summary>
        private static string SetDefaultCol(ResourceManager rm, string type)
        {
            var cols = GetDefaultCol(type);
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("field"));
            doc.DocumentElement.SetAttribute("name", type);
            foreach (var col in cols)
            {
                var c = doc.CreateElement(col == "datatable" ? "d" : "c");
                c.InnerText = col;
                doc.DocumentElement.AppendChild(c);
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// Every selectable column of a type, paired with whether it is shown by default. A type
        /// with no allCol entry gives null, e.g. 'export', which only has defaults.
        /// </summary>
        public static List<NameValueParam<string, bool>> MakeDefaultDispCols(string type)
        {
            if (!allCol.ContainsKey(type)) return null;
            var cols = new List<NameValueParam<string, bool>>();
            foreach (var col in allCol[type])
            {
                cols.Add(new NameValueParam<string, bool>(
                    col, defaultCol.ContainsKey(type) ? defaultCol[type].Contains(col) : false));
            }
            return cols;
        }

        private static string[] GetDefaultCol(string type)
        {
            return defaultCol[type];
        }

        /// <summary>
        /// Each piece is split at its first sp2 and turned into NameValueParam&lt;T1,T2&gt; by a
        /// JSON round trip, so Json.NET converts the types; e.g. 'a:1,b:2' with T2 int gives values
        /// 1 and 2.
        /// </summary>
        public static List<NameValueParam<T1, T2>> ToNameValueList<T1, T2>(this string text, string spliter = ",", string sp2 = ":")
        {
            return text.Split(spliter, StringSplitOptions.RemoveEmptyEntries).Select(t =>
            Newtonsoft.Json.JsonConvert.DeserializeObject<NameValueParam<T1, T2>>(
                Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        Name = t.Substring(0, t.IndexOf(sp2)),
                        Value = t.Substring(t.IndexOf(sp2) + 1)
                    }))).ToList();
        }

        /// <summary>
        /// Removes every CR and LF, also in the middle, then trims, e.g. 'a\r\nb ' gives 'ab'.
        /// </summary>
        public static string ClearCrLf(this string text)
        {
            return Regex.Replace(text, @"[\r\n]", "").Trim();
        }

        /// <summary>
        /// 将查询加生成查询字符串 id:v1 替换成 rtfId
        /// </summary>
        /// <param name="cond"></param>
        /// <param name="flds"></param>
        /// <returns></returns>
        public static string ToQryCond(this Dictionary<string, string> cond, List<cESQryFld> flds)
        {
            // Builds a filter element with op 'and' and one cond per key that matches a field by
            // alias, or by FldName when the alias is empty. rtfId is the field id and v1 the
            // value. Keys with no match are dropped. ToFilterCond reads the same rtfId and v1
            // attributes.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("filter");
            root.SetAttribute("op", "and");
            foreach(var key in cond.Keys)
            {
                var fld = flds.Find(m => (!string.IsNullOrEmpty(m.Alias) ? m.Alias : m.FldName) == key);
                if (fld != null)
                {
                    var node = doc.CreateElement("cond");
                    node.SetAttribute("rtfId", fld.FldId.ToString());
                    node.SetAttribute("v1", cond[key]);
                    root.AppendChild(node);
                }
            }
            return root.OuterXml;
        }

        /// <summary>
        /// Exact, case-sensitive lookup, so 'LIKE' or an unknown text gives opEqual.
        /// </summary>
        public static CESEnum_CompOp GetOp(this string opName)
        {
            if (opDic.TryGetValue(opName, out CESEnum_CompOp op))
            {
                return op;
            }
            else
            {
                return CESEnum_CompOp.opEqual;
            }
        }

        /// <summary>
        /// Reverse lookup by scanning opDic; each value appears once there, and an unknown value
        /// gives '='.
        /// </summary>
        public static string GetOpKey(this CESEnum_CompOp opName)
        {
            foreach (var key in opDic.Keys)
            {
                if (opDic[key] == opName)
                {
                    return key;
                }
            }
            return "=";
        }


        /// <summary>
        /// 合并两个列表
        /// </summary>
        /// <param name="l"></param>
        /// <param name="l2"></param>
        /// <returns></returns>
        public static IEnumerable UnionA(this IEnumerable<object> l, IEnumerable<object> l2)
        {
            // Concatenation, not a set union: duplicates are kept, e.g. [1,2] and [2] give
            // [1,2,2].
            var newL = new List<object>();
            newL.AddRange(l);
            newL.AddRange(l2);
            return newL;
        }

        /// <summary>
        /// 获取所有图片及关联字段的 有效名称（先假名，后名称）
        /// </summary>
        /// <param name="flds"></param>
        /// <returns></returns>
        public static List<string> GetLinkFldNames(this ESRtFields flds)
        {
            return flds.Where(f => f.BaseType == CESEnum_BaseType.esImage || f.BaseType == CESEnum_BaseType.esLongTextHTML)
                .Select(f => (string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias)).ToList();
        }

        /// <summary>
        /// 获取所有图片及关联字段的 有效名称（先假名，后名称）
        /// </summary>
        /// <param name="flds"></param>
        /// <returns></returns>
        public static List<string> GetLinkFldNames(this cESQryFlds flds)
        {
            return flds.Where(f => f.BaseType == CESEnum_BaseType.esImage || f.BaseType == CESEnum_BaseType.esLongTextHTML)
                .Select(f => (string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias)).ToList();
        }

        /// <summary>
        /// 为表增加key名为pic的附件字段列表，为pics的 附件字段的值列表
        /// key名为link的关联字段列表，为links的关联字段的值列表
        /// multi 的关联字段列表
        /// </summary>
        /// <returns></returns>
        public static DataTable AppendLinks(this DataTable dt, CESTypeConnState st, cESQryFlds flds)
        {
            // Fills the ExtendedProperties that MakeDataPage sends. 'pic' and 'link' list the
            // image and long HTML columns. 'pics' and 'links' describe their non-empty values,
            // with 'links' resolved through CacheHelper.GetLinks. 'multi' and 'fldLinks' list
            // select and linked fields, and 'stat' lists totalled fields and is always set,
            // possibly empty. Names pass through FldNameToLower so they match the table's columns,
            // and AppendFmt runs last.
            var links = new List<string>();
            //只有图片 文件 关联 需要获取值
            var picfields = flds.Where(f => f.BaseType == CESEnum_BaseType.esImage).Select(f => FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, st.dbmsType));
            if (picfields.Count() > 0)
            {
                // ExtendedProperties.Add throws for an existing key, so each overload may run only
                // once per table. The lazy query itself is stored, so it is evaluated again
                // whenever it is read.
                dt.ExtendedProperties.Add("pic", picfields);
                foreach (var col in picfields)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        // Every listed column must exist in the table; this overload does not
                        // check Columns.Contains before reading row[col].
                        if (!string.IsNullOrEmpty(row[col] as string))
                        {
                            links.Add((string)row[col]!);
                        }
                    }
                }
                if (links.Count > 0)
                {
                    // token is the MD5 of the value followed by the session id, so it matches only
                    // within the same session; one entry is made per non-empty cell, duplicates
                    // included.
                    dt.ExtendedProperties.Add("pics", links.Select(t => new
                    {
                        path = t,
                        token = Md5(t + st.loginInfo.sesId)
                    }).ToArray());
                }
            }
            links.Clear();
            var linkfields = flds.Where(f => f.BaseType == CESEnum_BaseType.esLongTextHTML).Select(f => FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, st.dbmsType));
            if (linkfields.Count() > 0)
            {
                dt.ExtendedProperties.Add("link", linkfields);
                foreach (var col in linkfields)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        if (!string.IsNullOrEmpty(row[col] as string))
                        {
                            links.Add((string)row[col]!);
                        }
                    }
                }
                if (links.Count > 0)
                {
                    var kv = CacheHelper.GetLinks(st, links);
                    dt.ExtendedProperties.Add("links", kv.Keys.Select(t => new
                    {
                        desc = t,
                        token = Md5(t + st.loginInfo.sesId),
                        path = kv[t]
                    }).ToArray());
                }
            }
            var multifields = flds.Where(f => f.SpecialBaseType == CESEnum_SpecialBaseType.esSbSelect).Select(f => FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, st.dbmsType));
            if (multifields.Count() > 0)
            {
                dt.ExtendedProperties.Add("multi", multifields);
            }
            var thelinkfields = flds.Where(f => f.LinkType != Enum_LinkType.linkNone).Select(f => new { fld = FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, st.dbmsType), linkType = f.LinkType });
            if (thelinkfields.Count() > 0)
            {
                dt.ExtendedProperties.Add("fldLinks", thelinkfields);
            }

            var stats = flds.Where(f => f.DispTotal).Select(f => FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, st.dbmsType));
            if (stats.Count() > 0)
            {
                dt.ExtendedProperties.Add("stat", stats);
            }
            else
            {
                dt.ExtendedProperties.Add("stat", new List<string>());
            }
            return dt.AppendFmt(st, flds);
        }

        /// <summary>
        /// 'fmts' lists number and date fields plus any field with a DataFormat, each with its
        /// special base type and its parsed DataFmtParam, null when there is no DataFormat.
        /// </summary>
        public static DataTable AppendFmt(this DataTable dt, CESTypeConnState st, cESQryFlds flds)
        {
            var fmts = flds.Where(t => t.BaseType == CESEnum_BaseType.esNum || t.BaseType == CESEnum_BaseType.esDateTime || !string.IsNullOrEmpty(t.DataFormat))
                .Select(t => new
                {
                    fldName = FldNameToLower(string.IsNullOrEmpty(t.Alias) ? t.FldName : t.Alias, st.dbmsType),
                    spcType = t.SpecialBaseType,
                    fmt = !string.IsNullOrEmpty(t.DataFormat) ? DataFmtParam.FromXmlString(t.DataFormat) : null
                });
            dt.ExtendedProperties.Add("fmts", fmts);
            return dt;
        }

        /// <param name="dt"></param>
        /// <param name="st"></param>
        /// <param name="flds"></param>
        /// <param name="useForList">格式是否用于列表（只有设置了使用格式用于列表）</param>
        /// <returns></returns>
        public static DataTable AppendFmt(this DataTable dt, CESTypeConnState st, ESRtFields flds, bool useForList = false)
        {
            // Same as the query-field overload, except that a general special type is replaced by
            // one derived from the base type (number to esSbInt, date to esSbDate, else esSbText).
            // With useForList, a DataFormat is used only when DFApplyToStdList is set.
            var fmts = flds.Where(t => t.BaseType == CESEnum_BaseType.esNum || t.BaseType == CESEnum_BaseType.esDateTime || !string.IsNullOrEmpty(t.DataFormat))
                .Select(t => new
                {
                    fldName = FldNameToLower(string.IsNullOrEmpty(t.Alias) ? t.Name : t.Alias, st.dbmsType),
                    spcType = (int)(t.SpecialBaseType == CESEnum_SpecialBaseType.esSbGeneral ? SpecialBaseTypeFromBaseType(t.BaseType) : t.SpecialBaseType),
                    fmt = (useForList && t.DFApplyToStdList || !useForList) && !string.IsNullOrEmpty(t.DataFormat) ? DataFmtParam.FromXmlString(t.DataFormat) : null
                });
            dt.ExtendedProperties.Add("fmts", fmts);
            return dt;
        }

        private static CESEnum_SpecialBaseType SpecialBaseTypeFromBaseType(CESEnum_BaseType bt)
        {
            switch (bt)
            {
                case CESEnum_BaseType.esNum:
                    return CESEnum_SpecialBaseType.esSbInt;
                case CESEnum_BaseType.esDateTime:
                    return CESEnum_SpecialBaseType.esSbDate;
                default:
                    return CESEnum_SpecialBaseType.esSbText;
            }
        }

        /// <summary>
        /// Covers the table's fields and its attachment fields; attachment fields are always named
        /// by Name, table fields by alias first.
        /// </summary>
        public static DataTable AppendFmt(this DataTable dt, ESRtTable tab, CESTypeConnState st)
        {
            var fmts = tab.Fields.Where(t => t.BaseType == CESEnum_BaseType.esNum || t.BaseType == CESEnum_BaseType.esDateTime || !string.IsNullOrEmpty(t.DataFormat))
                .Select(t => new
                {
                    fldName = FldNameToLower(string.IsNullOrEmpty(t.Alias) ? t.Name : t.Alias, st.dbmsType),
                    spcType = (int)t.SpecialBaseType,
                    fmt = !string.IsNullOrEmpty(t.DataFormat) ? DataFmtParam.FromXmlString(t.DataFormat) : null
                });
            fmts = fmts.Union(tab.AttchFields.Where(t => t.BaseType == CESEnum_BaseType.esNum || t.BaseType == CESEnum_BaseType.esDateTime || !string.IsNullOrEmpty(t.DataFormat))
                .Select(t => new
                {
                    fldName = FldNameToLower(t.Name, st.dbmsType),
                    spcType = (int)t.SpecialBaseType,
                    fmt = !string.IsNullOrEmpty(t.DataFormat) ? DataFmtParam.FromXmlString(t.DataFormat) : null
                }));
            dt.ExtendedProperties.Add("fmts", fmts);
            return dt;
        }

        /// <summary>
        /// 为表增加key名为pic的附件字段列表，为pics的 附件字段的值列表
        /// key名为link的关联字段列表，为links的关联字段的值列表
        /// multi 的关联字段列表
        /// </summary>
        /// <returns></returns>
        public static DataTable AppendLinks(this DataTable dt, CESTypeConnState st, ESRtTable tbl, bool getPicThumb = false, bool getPicOri = false)
        {
            // Sets the same properties as the query-field overload from visible fields plus
            // attachment fields, and adds 'urls' for URL fields. Listed columns missing from the
            // table are skipped. With getPicThumb, CacheHelper.GetPics supplies thumbnail and
            // original paths, and getPicOri is passed on to it.
            var links = new List<string>();

            //只有图片 文件 关联 需要获取值
            var picfields = tbl.Fields.Where(f => f.BaseType == CESEnum_BaseType.esImage && !f.Hidden).Select(f => FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, st.dbmsType));
            picfields = picfields.Union(tbl.AttchFields.Where(f => f.BaseType == CESEnum_BaseType.esImage).Select(f => FldNameToLower(f.Name, st.dbmsType)));
            if (picfields.Count() > 0)
            {
                dt.ExtendedProperties.Add("pic", picfields);
                foreach (var col in picfields)
                {
                    if (dt.Columns.Contains(col)) //这里如果表是 交叉生成的，有可能没有这一列
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            if (!DBNull.Value.Equals(row[col]) && !string.IsNullOrEmpty(row[col] as string))
                            {
                                links.Add((string)row[col]!);
                            }
                        }
                    }
                }
                if (links.Count > 0)
                {
                    Dictionary<string, Tuple<string, string>> pics = new Dictionary<string, Tuple<string, string>>();
                    //获取缩略图
                    if (getPicThumb)
                    {
                        pics = CacheHelper.GetPics(st, links, getPicOri);
                    }
                    // thumb and ori are site-relative paths, empty for images GetPics did not
                    // return and always empty when getPicThumb is false.
                    dt.ExtendedProperties.Add("pics", links.Select(t => new
                    {
                        path = t,
                        token = Md5(t + st.loginInfo.sesId),
                        thumb = pics.ContainsKey(t) ? MakeRelative(pics[t].Item1) : "",
                        ori = pics.ContainsKey(t) ? MakeRelative(pics[t].Item2) : ""
                    }).ToArray());
                }
            }
            links.Clear();
            var linkfields = tbl.Fields.Where(f => f.BaseType == CESEnum_BaseType.esLongTextHTML && !f.Hidden).Select(f => FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, st.dbmsType));
            linkfields = linkfields.Union(tbl.AttchFields.Where(f => f.BaseType == CESEnum_BaseType.esLongTextHTML).Select(f => FldNameToLower(f.Name, st.dbmsType)));
            if (linkfields.Count() > 0)
            {
                dt.ExtendedProperties.Add("link", linkfields);
                foreach (var col in linkfields)
                {
                    if (dt.Columns.Contains(col))  //这里如果表是 交叉生成的，有可能没有这一列
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            if (!string.IsNullOrEmpty(row[col] as string))
                            {
                                links.Add((string)row[col]!);
                            }
                        }
                    }
                }
                if (links.Count > 0)
                {
                    var kv = CacheHelper.GetLinks(st, links);
                    dt.ExtendedProperties.Add("links", kv.Keys.Select(t => new
                    {
                        desc = t,
                        token = Md5(t + st.loginInfo.sesId),
                        path = kv[t]
                    }).ToArray());
                }
            }
            var multifields = tbl.Fields.Where(f => f.SpecialBaseType == CESEnum_SpecialBaseType.esSbSelect && !f.Hidden).Select(f => FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, st.dbmsType));
            multifields = multifields.Union(tbl.AttchFields.Where(f => f.SpecialBaseType == CESEnum_SpecialBaseType.esSbSelect).Select(f => FldNameToLower(f.Name, st.dbmsType)));
            if (multifields.Count() > 0)
            {
                dt.ExtendedProperties.Add("multi", multifields);
            }
            var thelinkfields = tbl.Fields.Where(f => f.LinkType != Enum_LinkType.linkNone).Select(f => new { fld = FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, st.dbmsType), linkType = f.LinkType, rtfId = f.Id });
            thelinkfields = thelinkfields.Union(tbl.AttchFields.Where(f => f.LinkType != Enum_LinkType.linkNone).Select(f => new { fld = FldNameToLower(f.Name, st.dbmsType), linkType= f.LinkType, rtfId = f.Id }));
            if (thelinkfields.Count() > 0)
            {
                dt.ExtendedProperties.Add("fldLinks", thelinkfields);
            }

            var urls = tbl.Fields.Where(f => f.IsUrl && !f.Hidden).Select(f => FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, st.dbmsType));
            if (urls.Count() > 0)
            {
                dt.ExtendedProperties.Add("urls", urls);
            }

            var stats = tbl.Fields.Where(f => f.DispTotal).Select(f => FldNameToLower(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, st.dbmsType));
            if (stats.Count() > 0)
            {
                dt.ExtendedProperties.Add("stat", stats);
            }
            else
            {
                dt.ExtendedProperties.Add("stat", new List<string>());
            }
            return dt.AppendFmt(tbl, st);
        }

        /// <summary>
        /// 根据字段列表 获取图片等信息
        /// </summary>
        /// <returns></returns>
        public static DataTable AppendLinks(this DataTable dt, CESTypeConnState st, string picColNames)
        {
            // Sets only 'pic' and 'pics', for the columns whose names appear in the comma list
            // picColNames; an empty list leaves the table unchanged.
            if (string.IsNullOrEmpty(picColNames))
            {
                return dt;
            }
            var links = new List<string>();
            var picfields = dt.Columns.Cast<DataColumn>().Where(col => Pubfunc.f_itemExists(col.ColumnName, picColNames, ",")).Select(col => col.ColumnName);
            if (picfields.Count() > 0)
            {
                dt.ExtendedProperties.Add("pic", picfields);
                foreach (var col in picfields)
                {
                    if (dt.Columns.Contains(col)) //这里如果表是 交叉生成的，有可能没有这一列
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            if (!DBNull.Value.Equals(row[col]) && !string.IsNullOrEmpty(row[col] as string))
                            {
                                links.Add((string)row[col]!);
                            }
                        }
                    }
                }
                if (links.Count > 0)
                {
                    dt.ExtendedProperties.Add("pics", links.Select(t => new
                    {
                        path = t,
                        token = Md5(t + st.loginInfo.sesId)
                    }).ToArray());
                }
            }
            return dt;
        }

        /// <summary>
        /// 用于格式化标准列表，列表值的格式优先使用列表值指定的格式
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="st"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public static DataTable AppendFmt(this DataTable dt, CESTypeConnState st, ESStdList list)
        {
            var dbrt = GetFieldsDataFormat(list, st);
            if (dbrt == null || dbrt.Count == 0) return dt;
            return dt.AppendFmt(st, dbrt, true);
        }

        /// <summary>
        /// Without format fields, returns each list field's id and base type. Otherwise it returns
        /// entries for date fields (only those in flds when flds is given), all number fields and
        /// all fields with a DataFormat. The format is applied only when DFApplyToStdList is set.
        /// </summary>
        public static object GetStdListFmtMb(CESTypeConnState st, ESStdList list, List<int> flds = null)
        {
            var dbrt = GetFieldsDataFormat(list, st);
            if (dbrt == null || dbrt.Count == 0) return list.Flds.Select(t => new { fieldId = t.FldId, baseType = t.BaseType });
            return dbrt.Where(t => ((flds == null || flds.Contains(t.Id)) && t.BaseType == CESEnum_BaseType.esDateTime) || t.BaseType == CESEnum_BaseType.esNum || !string.IsNullOrEmpty(t.DataFormat))
                .Select(t => new
                {
                    fieldId = t.BaseFldId,
                    spcType = (int)(t.SpecialBaseType == CESEnum_SpecialBaseType.esSbGeneral ? SpecialBaseTypeFromBaseType(t.BaseType) : t.SpecialBaseType),
                    fmt = t.DFApplyToStdList && !string.IsNullOrEmpty(t.DataFormat) ? DataFmtParam.FromXmlString(t.DataFormat) : null
                });
        }

        /// <summary>
        /// 获取标准列表的格式字段名的格式（会修正MCell的格式问题）
        /// </summary>
        /// <param name="list"></param>
        /// <param name="st"></param>
        /// <returns></returns>
        private static ESRtFields GetFieldsDataFormat(ESStdList list, CESTypeConnState st)
        {
            // Collects format-bearing fields keyed by the list's display name. For a view, each
            // view field the list shows becomes a new ESRtField with DFApplyToStdList forced on.
            // Otherwise the created form tables named in MapByRtIds are loaded, and the fields of
            // those whose DtId is the list's table are used, with Alias overwritten by the display
            // name. The first field per display name wins. null means no mapping or no table.
            ESDBTableRepo dtRepo = new ESDBTableRepo();
            dtRepo.Connect(st);
            var dt = dtRepo.GetOne(list.Ds.DtId, true);//只要关联的字段
            var dbrt = new ESRtFields();
            if (dt.IsView)
            {
                foreach (var f in dt.Fields)
                {
                    CESType_ListFld lf = list.ListFld(f.Id.ToString());
                    if (lf != null && !dbrt.ContainsKey(lf.DispName))
                    {
                        ESRtField bf = new ESRtField();
                        bf.BaseType = f.BaseType;
                        bf.Name = f.Name;

                        bf.Alias = lf.DispName;
                        bf.DataFormat = f.DataFormat;
                        bf.DFApplyToStdList = true;
                        dbrt.Add(lf.DispName, bf);
                    }
                }
            }
            else
            {
                var mapByRtIds = dt.MapByRtIds;
                if (string.IsNullOrEmpty(mapByRtIds)) return null;
                CESType_FilterRtTable cond = new CESType_FilterRtTable();
                cond.CreatedOnly = true;
                cond.RtId = mapByRtIds;
                ESRtTableRepo rtRepo = new ESRtTableRepo();
                rtRepo.Connect(st);
                var rts = rtRepo.GetAll(cond);
                if (rts.Count == 0)
                {
                    return null;
                }

                //一组字段都指向了这个列表，这里的选取要当心！
                foreach (ESRtTable fr in rts)
                {
                    if (fr.DtId == list.Ds.DtId)
                    {
                        foreach (var f in fr.Fields)
                        {
                            CESType_ListFld lf = list.ListFld(f.BaseFldId.ToString());
                            if (lf != null && !dbrt.ContainsKey(lf.DispName))
                            {
                                f.Alias = lf.DispName;
                                dbrt.Add(lf.DispName, f);
                            }
                        }
                    }
                }
            }
            return dbrt;
        }

        /// <summary>
        /// 为ESWeb客户端生成所需要的值（打开表单时使用）
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="st"></param>
        /// <param name="listFlds"></param>
        /// <param name="flds">返回值的列</param>
        /// <returns></returns>
        public static DataTable AppendLinks(this DataTable dt, CESTypeConnState st, ListFlds listFlds, List<int> flds = null, bool getPicThumb = false, bool getPicOri = false)
        {
            var links = new List<string>();
            //只有图片 文件 关联 需要获取值
            var picfields = listFlds.Where(f => f.BaseType == (int)CESEnum_BaseType.esImage && (flds == null || flds.Contains(f.FldId))).Select(f => FldNameToLower(string.IsNullOrEmpty(f.DispName) ? f.FldName : f.DispName, st.dbmsType));
            if (picfields.Count() > 0)
            {
                dt.ExtendedProperties.Add("pic", picfields);
                foreach (var col in picfields)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        if (!DBNull.Value.Equals(row[col]) && !string.IsNullOrEmpty(row[col] as string))
                        {
                            links.Add((string)row[col]!);
                        }
                    }
                }
                if (links.Count > 0)
                {
                    Dictionary<string, Tuple<string, string>> pics = new Dictionary<string, Tuple<string, string>>();
                    //获取缩略图
                    if (getPicThumb)
                    {
                        pics = CacheHelper.GetPics(st, links, getPicOri);
                    }
                    dt.ExtendedProperties.Add("pics", links.Select(t => new
                    {
                        path = t,
                        token = Md5(t + st.loginInfo.sesId),
                        thumb = pics.ContainsKey(t) ? MakeRelative(pics[t].Item1) : "",
                        ori = pics.ContainsKey(t) ? MakeRelative(pics[t].Item2) : ""
                    }).ToArray());
                }
            }

            links.Clear();
            var linkfields = listFlds.Where(f => f.BaseType == (int)CESEnum_BaseType.esLongTextHTML && (flds == null || flds.Contains(f.FldId))).Select(f =>
             FldNameToLower(string.IsNullOrEmpty(f.DispName) ? f.FldName : f.DispName, st.dbmsType));
            if (linkfields.Count() > 0)
            {
                dt.ExtendedProperties.Add("link", linkfields);
                foreach (var col in linkfields)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        if (!string.IsNullOrEmpty(row[col] as string))
                        {
                            links.Add((string)row[col]!);
                        }
                    }
                }
                if (links.Count > 0)
                {
                    dt.ExtendedProperties.Add("links", links.Select(t => new
                    {
                        desc = t,
                        token = Md5(t + st.loginInfo.sesId),
                        path = t
                    }).ToArray());
                }
            }
            return dt;
        }
        /// <summary>
        /// The page that holds data: page beyond the last page gives the last page, below 1 gives 1.
        /// </summary>
        public static int TruePage(int rowCount, int page, int size)
        {
            // last is the page count rounded up and at least 1, e.g. 25 rows of 10 give 3; then
            // page 7 gives 3 and page 0 gives 1. A size of 0 or less gives 1.
            int last = size > 0 ? Math.Max(1, (rowCount + size - 1) / size) : 1;
            return Math.Max(1, Math.Min(page, last));
        }
        /// <summary>
        /// Splits the comma list of hidden columns, dropping empty entries, and calls the list
        /// overload; null hides nothing.
        /// </summary>
        public static object MakeDataPage(this DataTable dt, int pageIndex, int pageSize, int recordCount, string hidenCols)
        {
            return MakeDataPage(dt, pageIndex, pageSize, recordCount, hidenCols != null ? hidenCols.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() : null);
        }

        /// <summary>
        /// 将 图片存放目录尝试转换为可以访问的地址
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string DynamicImgPath(this string filePath)
        {
            // Files under the chart folder become 'imgs/dynamic/' plus an encoded relative path:
            // '_' doubles to '__', the separator becomes '_0' and '.' becomes '_1'. E.g.
            // 'S1/a_b.png' gives 'S1_0a__b_1png'. Paths outside chart give 'img/404'.
            if (string.IsNullOrEmpty(filePath)) return filePath;
            string baseP = Util.MapPath("~/chart/");
            if (filePath.StartsWith(baseP, StringComparison.CurrentCultureIgnoreCase))
            {
                string p = filePath.Substring(baseP.Length);
                p = p.Replace("_", "__").Replace(Path.DirectorySeparatorChar.ToString(), "_0").Replace(".", "_1");
                return "imgs/dynamic/" + p;
            }
            return "img/404";
        }

        /// <summary>
        /// 反
        /// </summary>
        /// <param name="dynamicPath"></param>
        /// <returns></returns>
        public static string DeDynamicImgPath(this string dynamicPath)
        {
            // Reverses DynamicImgPath. '__' is parked as '#' so '_0' and '_1' decode without
            // touching doubled underscores, and then '#' turns back into '_'. E.g. 'S1_0a__b_1png'
            // gives chart/S1/a_b.png. A result outside chart, or not on disk, is tried again
            // relative to the site root. Only a path inside the root is returned, otherwise an
            // empty string. A rooted input is returned as given.
            if (Path.IsPathRooted(dynamicPath)) return dynamicPath;
            if (dynamicPath.StartsWith("imgs/dynamic/")) dynamicPath = dynamicPath.Substring("imgs/dynamic/".Length);
            //找到绝对路径
            string abs = MapPath("~/chart/" + dynamicPath.Replace("__", "#").Replace("_0", Path.DirectorySeparatorChar.ToString()).Replace("_1", ".").Replace("#", "_"));
            if (!IsUnderDir(abs, MapPath("~/chart/")) || !System.IO.File.Exists(abs))
            {
                string other = Util.MapPath("~/" + dynamicPath); //统计图片可能被存储在其他的地方
                if (!IsUnderDir(other, MapPath("~/")))
                {
                    return string.Empty;
                }
                return other;
            }
            return abs;
        }

        /// <summary>
        /// Compares full paths after resolving '..'. The folder gets a trailing separator so a
        /// sibling such as 'chart2' does not count as inside 'chart'. Case is ignored only on
        /// Windows.
        /// </summary>
        private static bool IsUnderDir(string path, string dir)
        {
            string full = Path.GetFullPath(path);
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            return full.StartsWith(baseDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        /// <summary>
        /// base64 字符串
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public static string ToBase64ImgData(this Bitmap img)
        {
            // Encodes the bitmap as PNG and returns it as a data URL string.
            using (MemoryStream ms = new MemoryStream())
            {
                img.Save(ms, ImageFormat.Png); //选择图片格式
                ms.Position = 0;
                byte[] arr = ms.ToArray();
                return "data:image/png;base64," + Convert.ToBase64String(arr);
            }
        }

        /// <summary>
        /// Column type to base type number for MakeDataPage's cellType: DateTime to date, int and
        /// Decimal to number, string to text, and any other type, LinkVal included, to 0.
        /// </summary>
        public static int DataType2BaseType(System.Type type)
        {
            if (type == typeof(DateTime))
            {
                return (int)CESEnum_BaseType.esDateTime;
            }
            else if (type == typeof(int) || type == typeof(Decimal))
            {
                return (int)CESEnum_BaseType.esNum;
            }
            else if (type == typeof(string))
            {
                return (int)CESEnum_BaseType.esText;
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// Builds the page object sent to clients. cols lists the visible columns: not system
        /// columns, and not hidden ones, matched case-insensitively. nonShowColName columns from
        /// the cross-tab get an empty title. data is the whole table. The metadata set by
        /// AppendLinks, AppendFmt and ToDataTable_Cross is copied under client names, null for keys
        /// never set. lock_stat lists every column, hidden ones included.
        /// </summary>
        public static object MakeDataPage(this DataTable dt, int pageIndex, int pageSize, int recordCount, List<string> hidenCols = null)
        {
            var cols = dt.Columns.Cast<DataColumn>()
                .Where(c => !SysCols.Contains(c.ColumnName.ToLower()) && (hidenCols == null || !hidenCols.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase)))
                .Select(c => new
                {
                    title = c.ColumnName.StartsWith("nonShowColName") ? "" : c.ColumnName,
                    field = c.ColumnName,
                    cellType = DataType2BaseType(c.DataType)
                });
            var lock_stat = dt.Columns.Cast<DataColumn>()
                .Select(c => new { field = c.ColumnName });
            return new
            {
                pageIndex = pageIndex,
                pageSize = pageSize,
                recordCount = recordCount,
                data = dt,
                cols = cols,
                linkFields = dt.ExtendedProperties["link"],
                links = dt.ExtendedProperties["links"],
                picFields = dt.ExtendedProperties["pic"],
                pics = dt.ExtendedProperties["pics"],
                fmts = dt.ExtendedProperties["fmts"],
                multiFields = dt.ExtendedProperties["multi"],
                fldLinks = dt.ExtendedProperties["fldLinks"],
                urlFields = dt.ExtendedProperties["urls"],
                statColumns = dt.ExtendedProperties["stat"],
                crossFldMergRng = dt.ExtendedProperties["crossFldRngs"],
                lock_stat = lock_stat
            };
        }

        /// <summary>
        /// 由于菜单和手机客户端菜单格式不同，要做转换
        /// </summary>
        /// <param name="menu"></param>
        /// <returns></returns>
        public static object ToList(this MenuItem menu)
        {
            // Flattens the menu depth-first in pre-order, children in their own order, by pushing
            // each node's children reversed. Each name is indented from its Data: digits are
            // removed and each '.' becomes four spaces, e.g. Data '1.2' gives four spaces plus the
            // separator's four before the name. Each Id must parse as an int.
            List<MenuItem> stack = new List<MenuItem>();

            //反转顺序遍历一下存入stack
            Stack<MenuItem> _stack = new Stack<MenuItem>(menu.Children.Reverse<MenuItem>());

            while (_stack.Count > 0)
            {
                MenuItem tn = _stack.Pop();
                stack.Add(tn);
                //反转顺序遍历一下存入stack
                foreach (var child in tn.Children.Reverse<MenuItem>())
                {
                    _stack.Push(child);
                }
            }
            return stack.Select(t => new
            {
                name = Regex.Replace(t.Data.ToString().Trim('.'), @"\d+", "").Replace(".", "    ") + "    " + t.Name,
                id = int.Parse(t.Id)
            });
        }

        /// <summary>
        /// Copies the pairs in the dictionary's enumeration order.
        /// </summary>
        public static List<KeyValuePair<TKey, TValue>> ToKvPair<TKey, TValue>(this Dictionary<TKey, TValue> dic)
        {
            List<KeyValuePair<TKey, TValue>> pairs = new List<KeyValuePair<TKey, TValue>>();

            pairs.AddRange(dic);

            return pairs;
        }


        /// <summary>
        /// 为返回值提供附加的生成层节点信息
        /// </summary>
        public static List<MenuItem> MakeTree(this System.Data.DataTable dt)
        {
            // Each row is a path from the first column to the last. Equal values under the same
            // parent share a node, so rows (A,X) and (A,Y) give A with children X and Y. An empty
            // cell is skipped, and the next value attaches where it would have gone. Data holds
            // 'col:val' pairs of the non-empty cells so far and DataAllowEmpty also the empty
            // ones. Ids count up from 1 in creation order.
            MenuItem tn = new MenuItem();
            if (dt == null || dt.Rows.Count == 0)
            {
                return tn.Children;
            }

            //如果是同一类的子项，那么就添加当前的item，否则添加子项
            //每查询返回一条记录
            int id = 0;
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                MenuItem nTn = tn;
                var curPath = "";
                var curPath_AllowEmpty = "";
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (dr[i].ToString() == "")
                    {
                        curPath_AllowEmpty = curPath_AllowEmpty + dt.Columns[i].ColumnName + ":" + dr[i].ToString() + ",";
                        continue;
                    }
                    MenuItem nTn1 = nTn.Children.Where(m => m.Name == dr[i].ToString()).FirstOrDefault();
                    curPath = curPath + dt.Columns[i].ColumnName + ":" + dr[i].ToString() + ",";
                    curPath_AllowEmpty = curPath_AllowEmpty + dt.Columns[i].ColumnName + ":" + dr[i].ToString() + ",";
                    if (nTn1 == null)
                    {
                        id++;
                        nTn1 = new MenuItem()
                        {
                            Id = id.ToString(),
                            Name = dr[i].ToString(),
                            Data = curPath.Substring(0, curPath.Length - 1),
                            DataAllowEmpty = curPath_AllowEmpty.Substring(0, curPath_AllowEmpty.Length - 1),
                        };
                        nTn.Children.Add(nTn1);
                    }
                    nTn = nTn1;
                }
            }
            return tn.Children;
        }

        /// <summary>
        /// Reads columns k, v and fk of every row into CESType_StdValItem and builds the tree from
        /// them.
        /// </summary>
        public static List<StdTreeItemParam> MakeTree(this DataTable dt, string key, string value, string fkey)
        {
            return dt.Rows.Cast<DataRow>().Select(t => new CESType_StdValItem()
            {
                Key = t["k"].ToString(),
                Val = t["v"].ToString(),
                Fkey = t["fk"].ToString()
            }).MakeTree();
        }

        /// <summary>
        /// Builds a tree from key and parent-key items. An item whose parent is itself or not among
        /// the keys becomes a root, and its Fkey is cleared on the item. Roots are created in input
        /// order, and a stack attaches each parent's group of children, removing the group once
        /// used. With duplicate keys only the first node popped gets children. Items in a parent
        /// cycle with no root are never reached and are left out.
        /// </summary>
        public static List<StdTreeItemParam> MakeTree(this IEnumerable<CESType_StdValItem> valSet)
        {
            var childItems = new List<StdTreeItemParam>();
            var dict = new Dictionary<string, List<CESType_StdValItem>>();
            var keys = new HashSet<string>();
            foreach (var vi in valSet)
            {
                if (!keys.Contains(vi.Key))
                {
                    keys.Add(vi.Key);
                }
            }
            foreach (CESType_StdValItem vi in valSet)
            {
                if (vi.Key == vi.Fkey)
                {
                    vi.Fkey = "";
                }
                if (!keys.Contains(vi.Fkey))
                {
                    vi.Fkey = "";
                }
                if (!dict.ContainsKey(vi.Fkey))
                {
                    dict.Add(vi.Fkey, new List<CESType_StdValItem>());
                }
                dict[vi.Fkey].Add(vi);
            }
            Stack<StdTreeItemParam> stack = new Stack<StdTreeItemParam>();
            List<string> keyTobeContinue = new List<string>();
            if (dict.ContainsKey(""))
            {
                keyTobeContinue.Add("");
            }
            foreach (var topKey in keyTobeContinue)
            {
                if (keyTobeContinue.Count == 1 && string.IsNullOrEmpty(topKey)) //如果只有一个key 且 为空,则相当于不存在 直接取子节点
                {
                    foreach (var vi in dict[topKey])
                    {
                        StdTreeItemParam ti = new StdTreeItemParam()
                        {
                            Name = vi.Val,
                            Id = vi.Key,
                            
                            Children = new List<StdTreeItemParam>()
                        };
                        stack.Push(ti);
                        childItems.Add(ti);
                    }
                    continue;
                }
                else
                {
                    StdTreeItemParam _ti = new StdTreeItemParam()
                    {
                        Name = topKey,
                        Id = topKey,
                        
                        Children = new List<StdTreeItemParam>()
                    };
                    stack.Push(_ti);
                    childItems.Add(_ti);
                }
            }

            while (stack.Count > 0)
            {
                var curItem = stack.Pop();
                if (dict.ContainsKey(curItem.Id))
                {
                    foreach (var vi in dict[curItem.Id])
                    {
                        StdTreeItemParam childItem = new StdTreeItemParam()
                        {
                            Name = vi.Val,
                            Id = vi.Key,
                            Children = new List<StdTreeItemParam>()
                        };
                        curItem.Children.Add(childItem);
                        stack.Push(childItem);
                    }
                    dict.Remove(curItem.Id);
                }
            }
            return childItems;
        }

        /// <summary>
        /// Items of set1 not found in set2, compared whole and case-sensitive, e.g. 'a,b,c' minus
        /// 'b' gives 'a,c'. The result restarts while still blank, so leading empty items vanish.
        /// </summary>
        public static string F_SetMinus(string set1, string set2, char splitChar = ',')
        {
            string result = "";
            string s2 = splitChar + set2 + splitChar;
            var arr = set1.Split(splitChar);

            foreach (var a in arr)
            {
                if (s2.IndexOf(splitChar + a + splitChar) == -1)
                {
                    if (string.IsNullOrWhiteSpace(result))
                    {
                        result = a;
                    }
                    else
                    {
                        result += splitChar + a;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Reads one sheet of an .xlsx or .xls file into a table of strings: the named sheet, or
        /// the first one when the name is null or not found. With isFirstRowColumn, the first row's
        /// text cells name the columns; otherwise there is one unnamed column per cell of that row.
        /// Each later row becomes cell ToString() values, and rows absent from the file are
        /// skipped. Any failure, including another extension, gives null.
        /// </summary>
        public static DataTable? ExcelToDataTable(string fileName, string? sheetName, bool isFirstRowColumn)
        {
            ISheet sheet = null;
            DataTable data = new DataTable();
            int startRow = 0;
            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    IWorkbook workbook = null;
                    if (fileName.ToLower().EndsWith(".xlsx"))
                    {
                        workbook = new XSSFWorkbook(fs);
                    }
                    else if (fileName.ToLower().EndsWith(".xls"))
                    {
                        workbook = new HSSFWorkbook(fs);
                    }
                    if (sheetName != null)
                    {
                        sheet = workbook.GetSheet(sheetName);
                        if (sheet == null) //如果没有找到指定的sheetName对应的sheet，则尝试获取第一个sheet
                        {
                            sheet = workbook.GetSheetAt(0);
                        }
                    }
                    else
                    {
                        sheet = workbook.GetSheetAt(0);
                    }
                    if (sheet != null)
                    {
                        IRow firstRow = sheet.GetRow(0);
                        int cellCount = firstRow.LastCellNum; //一行最后一个cell的编号 即总的列数
                        if (isFirstRowColumn)
                        {
                            for (int i = firstRow.FirstCellNum; i < cellCount; i++)
                            {
                                ICell headCell = firstRow.GetCell(i);
                                if (headCell != null)
                                {
                                    string cellValue = headCell.StringCellValue;
                                    if (cellValue != null)
                                    {
                                        data.Columns.Add(new DataColumn(cellValue));
                                    }
                                }
                            }
                        }
                        else
                        {
                            for (int i = 0; i < cellCount; i++)
                            {
                                data.Columns.Add(new DataColumn());
                            }
                        }
                        startRow = isFirstRowColumn ? sheet.FirstRowNum + 1 : sheet.FirstRowNum;

                        int rowCount = sheet.LastRowNum;
                        for (int i = startRow; i <= rowCount; i++)
                        {
                            IRow row = sheet.GetRow(i);
                            if (row == null) continue; //没有数据的行默认是null

                            DataRow dataRow = data.NewRow();
                            for (int j = row.FirstCellNum; j < cellCount; j++)
                            {
                                if (row.GetCell(j) != null)
                                {
                                    dataRow[j] = row.GetCell(j).ToString();
                                }
                            }
                            data.Rows.Add(dataRow);
                        }
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                string a = ex.Message;
                return null;
            }


        }
        /// <summary>
        /// The trailing separator is trimmed first so GetParent goes up one level rather than
        /// returning the base directory itself.
        /// </summary>
        public static string GetServerIniPath()
        {
            //保存在 esweb20目录的父目录下
            string parent = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName;
            string serverPath = System.IO.Path.Combine(parent, "server.ini");

            return serverPath;
        }

        /// <summary>
        /// Writes the table into the sheet from 0-based row r and column c, with an optional header
        /// row of column names, and returns the sheet. LinkVal becomes a HYPERLINK formula, numbers
        /// are written as doubles, DateTime values get one shared date style, and null or empty
        /// values become empty strings. The link and date styles are created once, on first use.
        /// Existing rows in that range are replaced by CreateRow.
        /// </summary>
        public static ISheet Fill(this ISheet sheet, int r, int c, bool header, DataTable dt)
        {
            var _r = r;
            var _c = c;
            IRow row;
            ICell cell;
            ICellStyle linkStyle = null, dateStyle = null;
            Action<IEnumerable<object>> a = (list) =>
            {
                row = sheet.CreateRow(_r);
                foreach (var v in list)
                {
                    cell = row.CreateCell(_c);
                    if (v is LinkVal link)
                    {
                        // Doubling quotes keeps a '"' in a path or label from ending the formula
                        // string early, e.g. x"y is written as "x""y".
                        cell.SetCellFormula("HYPERLINK(\"" + link.Path?.Replace("\"", "\"\"") + "\",\"" + link.Disp?.Replace("\"", "\"\"") + "\")");
                        if (linkStyle == null)
                        {
                            linkStyle = sheet.Workbook.CreateCellStyle();
                            IFont font = sheet.Workbook.CreateFont();
                            font.Color = IndexedColors.Blue.Index;
                            font.Underline = FontUnderlineType.Single;
                            linkStyle.SetFont(font);
                        }
                        cell.CellStyle = linkStyle;
                    }
                    else if (v == null || string.IsNullOrEmpty(v.ToString()))
                    {
                        cell.SetCellValue("");
                    }
                    else
                    {
                        if (v is int || v is double || v is float || v is short || v is long || v is decimal)
                        {
                            cell.SetCellValue(Convert.ToDouble(v));
                        }
                        else if (v is DateTime d)
                        {
                            cell.SetCellValue(d);
                            if (dateStyle == null)
                            {
                                dateStyle = sheet.Workbook.CreateCellStyle();
                                dateStyle.DataFormat = sheet.Workbook.CreateDataFormat().GetFormat("yyyy-mm-dd hh:mm:ss");
                            }
                            cell.CellStyle = dateStyle;
                        }
                        else
                        {
                            cell.SetCellValue(v.ToString());
                        }
                    }
                    _c++;
                }
                _c = c;
                _r++;
            };
            if (header)
            {
                var fields = dt.Columns.Cast<DataColumn>().Select(t => t.ColumnName);
                a(fields);
            }
            foreach (DataRow row2 in dt.Rows)
            {
                a(row2.ItemArray);
            }
            return sheet;
        }

        //
        // 摘要:
        //     修改图片大小 注：对图片的宽高没有约束
        //
        // 参数:
        //   img:
        //
        //   width:
        //
        //   height:
        //
        // 返回结果:
        //     System.Drawing.Image
        public static Image Resize(this Image img, int width, int height)
        {
            // Returns a new width × height bitmap on white with the image centered. An image
            // larger than the box is scaled so its longer side equals the box's matching side. A
            // smaller image is drawn at its own size. E.g. 200 × 100 into 16 × 16 is drawn 16 × 8
            // at (0, 4). The same object is returned when the size already matches.
            if (width == img.Width && height == img.Height)
            {
                return img;
            }
            Bitmap bitmap = new Bitmap(width, height);
            int toWidth = img.Width;
            int toHeight = img.Height;
            if (img.Size.Width > width || img.Size.Height > height)
            {
                if (toWidth > toHeight)
                {
                    toHeight = (toHeight * width) / toWidth;
                    toWidth = width;
                }
                else
                {
                    toWidth = (toWidth * height) / toHeight;
                    toHeight = height;
                }
            }

            Graphics g = Graphics.FromImage(bitmap);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.Clear(Color.White);
            //                   (图片的起始位置)    让图片的大小为toWidth*toHeight
            g.DrawImage(img, new Rectangle((width - toWidth) / 2, (height - toHeight) / 2, toWidth, toHeight), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
            g.Flush();
            g.Dispose();
            return bitmap;
        }

        /// <summary>
        /// 为单元格赋值
        /// </summary>
        /// <param name="arrV"></param>
        /// <param name="param"></param>
        /// <param name="val"></param>
        /// <param name="txt"></param>
        public static void SetVal(this List<List<List<cell>>> arrV, string param, string val, string txt)
        {
            // 'sheet:row:col' indexes arrV directly from 0, unlike the 1-based SetCell, e.g.
            // '0:2:3' sets arrV[0][2][3]; text not matching the pattern changes nothing.
            var reg = new Regex(@"^(?<sh>\d+):(?<x>\d+):(?<y>\d+)$");
            if (!reg.IsMatch(param))
            {
                return;
            }
            var m = reg.Match(param);
            var sh = int.Parse(m.Result("${sh}"));
            var x = int.Parse(m.Result("${x}"));
            var y = int.Parse(m.Result("${y}"));

            cell cll = arrV[sh][x][y];
            cll.v = val;
            cll.txt = txt;
        }

        /// <summary>
        /// Reports the cached file's size, name, content type, progress, message and error under
        /// its token; an unknown token is answered from a new placeholder CacheFile instead of
        /// failing.
        /// </summary>
        public static object FileResult(this UserCache cache, string tk)
        {
            var file = cache.Get<CacheFile>(tk);
            if (file == null)
            {
                file = new CacheFile("", "", "", -1);
            }
            return new { token = tk, size = file.Size, name = file.Name, contentType = file.ContentType, process = file.Process, msg = file.Msg, err = file.Err };
        }

        /// <summary>
        /// Creates or updates the cached file record under tk and returns the token. When no token
        /// is given, one is made from 't', the current ticks and a random number below 1000. Only
        /// arguments differing from their defaults overwrite fields, so later calls can report
        /// process, msg or err without resending content. A path sets Size from the file on disk,
        /// overriding a size taken from ms.
        /// </summary>
        public static string SaveFile(this UserCache cache, MemoryStream ms = null, string name = "", string contentType = "", string tk = "", int process = -1, string msg = "", string err = "", string path = "")
        {
            if (string.IsNullOrEmpty(tk))
            {
                tk = "t" + DateTime.Now.Ticks.ToString() + RandomNumberGenerator.GetInt32(1000).ToString();
            }
            var file = cache.Get<CacheFile>(tk);
            if (file == null)
            {
                file = new CacheFile("", "", "", 0);
            }
            if (ms != null)
            {
                file.Content = ms.ToArray();
                file.Size = ms.Length;
            }
            if (!string.IsNullOrEmpty(path))
            {
                FileInfo info = new FileInfo(path);
                file.Size = info.Length;
                file.Path = path;
            }
            if (!string.IsNullOrEmpty(name))
            {
                file.Name = name;
            }
            if (!string.IsNullOrEmpty(contentType))
            {
                file.ContentType = contentType;
            }
            if (process != -1)
            {
                file.Process = process;
            }
            if (!string.IsNullOrEmpty(msg))
            {
                file.Msg = msg;
            }
            if (!string.IsNullOrEmpty(err))
            {
                file.Err = err;
            }
            cache.Set(tk, file);
            return tk;
        }

        /// <summary>
        /// Copies one entry into a new MemoryStream rewound to 0; the caller disposes it.
        /// </summary>
        private static MemoryStream GetEntry(ZipFile zip, ZipEntry ze)
        {
            MemoryStream rs = new MemoryStream();
            byte[] buf = new byte[12040];
            Stream zipStream = zip.GetInputStream(ze);

            int size = 0;
            while ((size = zipStream.Read(buf, 0, buf.Length)) > 0)
            {
                rs.Write(buf, 0, size);
            }
            zipStream.Close();
            rs.Position = 0;
            return rs;
        }

        /// <summary>
        /// Returns every file entry, folders skipped, with its name as stored (folder part
        /// included), its size and its bytes.
        /// </summary>
        public static List<MultiFile> UnZipFile(this MemoryStream stream)
        {
            List<MultiFile> files = new List<MultiFile>();
            ZipFile zip = new ZipFile(stream);
            foreach (ZipEntry ze in zip)
            {
                if (ze.IsFile)
                {
                    MemoryStream rs = GetEntry(zip, ze);
                    files.Add(new MultiFile()
                    {
                        Name = ze.Name,
                        Size = ze.Size,
                        Content = rs.ToArray()
                    });
                    rs.Dispose();
                }
            }
            zip.Close();
            return files;
        }

        /// <summary>
        /// Sets the entry factory to write Unicode names for entries created through this ZipFile,
        /// so non-ASCII names are kept.
        /// </summary>
        public static ZipFile UseUnicodeText(this ZipFile zip)
        {
            ((ZipEntryFactory)zip.EntryFactory).IsUnicodeText = true;
            return zip;
        }
        /// <summary>
        /// Same as the MemoryStream Save: creates the folder, truncates any existing file and
        /// writes all bytes.
        /// </summary>
        public static void Save(this byte[] bytes, string path)
        {
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(path)))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            }
            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate))
            {
                fs.SetLength(0);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// Reads a public instance property by name through reflection; a name that does not exist
        /// makes GetProperty return null and the call throw NullReferenceException.
        /// </summary>
        public static object GetPropertyValue(object obj, string property)
        {
            return obj.GetType().GetProperty(property).GetValue(obj, null);
        }

        /// <summary>
        /// 从参数表 生成一个树
        /// </summary>
        /// <param name="localDba"></param>
        /// <param name="treeId"></param>
        /// <returns></returns>
        public static List<StdTreeItemParam> CreateTreeFromLocal(IDBAccessor localDba, int treeId)
        {
            // Reads the k, v and fk columns of the local table 'Tree_' + treeId, e.g. Tree_7, and
            // builds the tree with MakeTree.
            return ToDataTable(localDba.SelectTable("Tree_" + treeId, "k,v,fk", null)).MakeTree("k", "v", "fk");
        }

        /// <summary>
        /// Missing and empty settings both give defaultVal.
        /// </summary>
        public static string GetSetting(string name, string defaultVal = "")
        {
            var val = App.AppSettings[name];
            if (string.IsNullOrEmpty(val))
            {
                return defaultVal;
            }
            return val;
        }

        /// <summary>
        /// Non-integer text also gives defaultVal.
        /// </summary>
        public static int GetSetting(string name, int defaultVal)
        {
            string val = GetSetting(name);
            if (string.IsNullOrEmpty(val))
            {
                return defaultVal;
            }
            if (!int.TryParse(val, out int v)) return defaultVal;
            return v;
        }


        /// <summary>
        /// Reads the first two bytes, joins their decimal values as text and matches them against
        /// four known pairs for jpg, gif, png or bmp; anything else, or a missing file, gives an
        /// empty string.
        /// </summary>
        public static string ReadImageExt(string path)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            string fileclass = "";
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                string fileCode = fs.ReadByte().ToString() + fs.ReadByte().ToString();
                switch (fileCode)
                {
                    case "255216":
                        fileclass = "jpg";
                        break;
                    case "7173":
                        fileclass = "gif";
                        break;
                    case "13780":
                        fileclass = "png";
                        break;
                    case "6677":
                        fileclass = "bmp";
                        break;
                    default:
                        break;
                }
                fs.Close();
            }
            return fileclass;
        }

        /// <summary>
        /// 写配置文件
        /// </summary>
        public static void WriteSetting(Dictionary<string, string> settings)
        {
            // Stores each setting as an element named after it under cfg/AppSettings in
            // appsettings.cfg, creating the structure when missing. Names must be valid XML
            // element names, and values are assigned as InnerXml, so they must be well-formed XML
            // content. The file is rewritten only when a value changed, but App.ReloadCfg runs on
            // every call.
            string file = System.IO.Path.Combine(App.ContentRootPath, "appsettings.cfg");
            XmlDocument doc = new XmlDocument();
            if (File.Exists(file))
            {
                doc.Load(file);
            }

            if (doc.DocumentElement == null)
            {
                doc.AppendChild(doc.CreateElement("cfg"));
            }
            //取cfg/AppSettings
            var ele = doc.DocumentElement.SelectSingleNode("./AppSettings") as XmlElement;
            if (ele == null)
            {
                ele = doc.DocumentElement.AppendChild(doc.CreateElement("AppSettings")) as XmlElement;
            }
            bool isChanged = false;
            foreach (string name in settings.Keys)
            {
                var eleItem = ele.SelectSingleNode("./" + name) as XmlElement;
                if (eleItem == null)
                {
                    eleItem = ele.AppendChild(doc.CreateElement(name)) as XmlElement;
                }
                if (eleItem.InnerXml != settings[name])
                {
                    eleItem.InnerXml = settings[name];
                    isChanged = true;
                }
            }
            if (isChanged)
            {
                using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true, IndentChars = "    " }))
                {
                    doc.WriteTo(writer);
                    writer.Close();
                }
            }
            //修改 app配置内存里的值
            App.ReloadCfg();

        }
        public static void WriteSetting(string name, string value)
        {
            Util.WriteSetting(new Dictionary<string, string> { { name, value } });
        }

        /// <summary>
        /// Data source name of a field's input control. A locked field is resolved by its unlocked
        /// input type. Dropdowns use DropdownName, trees and lists use StdName, signatures use
        /// StdName or empty, and form controls use the field's RtfId as text. Anything else gives
        /// an empty string.
        /// </summary>
        public static string GetInputDsName(RtFld fld)
        {
            string dsname = "";
            CESEnum_InputDsType inputtype = fld.UiProp.InputDsType;
            if (inputtype == CESEnum_InputDsType.locked)
            {
                inputtype = fld.UiProp.InputDsTypeUnlock;
            }
            switch (inputtype)
            {
                case CESEnum_InputDsType.dropdown:
                    dsname = fld.UiProp.DropdownName;
                    break;
                case CESEnum_InputDsType.tree:
                case CESEnum_InputDsType.list:
                    dsname = fld.UiProp.StdName;
                    break;
                case CESEnum_InputDsType.signature:
                    if (fld.UiProp.StdName != null)
                    {
                        dsname = fld.UiProp.StdName; 
                    }
                    else
                    {
                        dsname = "";
                    }
                    break;
                case CESEnum_InputDsType.formControl:
                    dsname = fld.RtfId.ToString();
                    break;
                default:
                    dsname = "";
                    break;
            }
            return dsname;
        }

        /// <summary>
        /// 将文件名中的非法字符替换为replaceStr
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="replaceStr">替换的字符串</param>
        /// <returns>替换非法字符后的文件名</returns>
        public static string ReplaceFileName(string fileName, string replaceStr)
        {
            // Replaces each of / \ : * ? < > | and " with replaceStr, e.g. 'a/b:c' with '_' gives
            // 'a_b_c'.
            fileName = fileName.Replace("/", replaceStr).
            Replace("\\", replaceStr).
            Replace(":", replaceStr).
            Replace("*", replaceStr).
            Replace("?", replaceStr).
            Replace("<", replaceStr).
            Replace(">", replaceStr).
            Replace("|", replaceStr).
            Replace("\"", replaceStr);            
            return fileName;
        }

        /// <summary>
        /// Removes each comma-separated item from v's text in turn. The tokens CHAR(10) and
        /// CHAR(32), in any case, stand for line feed and space. E.g. 'CHAR(32),-' turns 'a b-c'
        /// into 'abc'. Once an item is processed, v is a string even if nothing was removed; null
        /// or empty v is left alone.
        /// </summary>
        public static void IgnoreChar(string ignoreChar, ref object v)
        {
            if (string.IsNullOrEmpty(ignoreChar))
            {
                return;
            }
            if (v == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(v.ToString()))
            {
                return;
            }
            foreach (var item in ignoreChar.Split(','))
            {
                if (item.ToUpper() == "CHAR(10)")
                {
                    v = v.ToString().Replace("\n", "");
                }
                else if (item.ToUpper() == "CHAR(32)")
                {
                    v = v.ToString().Replace(" ", "");
                }
                else
                {
                    v = v.ToString().Replace(item, "");
                }
            }
        }


        /// <summary>
        /// Chooses the client item style. A special type in dataItemSty wins. Then come the base
        /// type rules (number, link, QR, signature) and then the list type rules. esSbOCR then
        /// gives 'ocr', or 'vatinvoice' when stdId is set. Everything else is 'text'. A dropdown
        /// list gives 'autoComplete' only when mia is set.
        /// </summary>
        public static string GetItemSty(CESEnum_SpecialBaseType dataType, int clnBaseType, CESEnum_StdType stdType = default, int stdId = 0, bool mia = false)
        {
            if (dataItemSty.ContainsKey(dataType))
            {
                return dataItemSty[dataType];
            }
            else
            {
                if (clnBaseType == (int)CESEnum_BaseType.esNum) return "number";
                if (clnBaseType == (int)CESEnum_BaseType.esLink) return "url";
                if (clnBaseType == (int)CESEnum_BaseType.esQROnly) return "qrEncode";
                if (clnBaseType == (int)CESEnum_BaseType.esQRW) return "qrcode";

                if (clnBaseType == (int)CESEnum_BaseType.esSignature) return "sign";

                if (stdType == CESEnum_StdType.stFormFldListTree) return "poptree";
                if (stdType == CESEnum_StdType.stFormFldListList) return "poplist";

                if (stdType == CESEnum_StdType.stFormFldListIDCardImage) return "idcardimg";
                if (stdType == CESEnum_StdType.stFormFldListComb) return "selector";
                if (stdType == CESEnum_StdType.stFormFldListDrop) return mia ? "autoComplete" : "selector";

                //插入后向下兼容处理
                if (dataType == CESEnum_SpecialBaseType.esSbOCR)
                {
                    if (stdId == 0) return "ocr";
                    else return "vatinvoice";
                }
                return "text";
            }
        }

        /// <summary>
        /// Builds an icon file in memory holding 16 × 16 and 32 × 32 PNG images, each resized onto
        /// white and then made transparent where white. A fixed header is written, then each
        /// image's byte length and start offset, then both PNGs. The first offset is 18 + 4 + 16 =
        /// 38, the bytes written before the first image; the second is 34 + 4 + bs1.Length, right
        /// after it. The stream comes back rewound.
        /// </summary>
        public static MemoryStream MakeIco(byte[] bytes)
        {
            Image sImg = Image.FromStream(new MemoryStream(bytes));
            var img1 = sImg.Resize(16, 16);
            MemoryStream rs = new MemoryStream();
            MemoryStream ms = new MemoryStream();
            if (img1 is Bitmap)
            {
                ((Bitmap)img1).MakeTransparent(Color.White);
            }
            img1.Save(ms, ImageFormat.Png); //说明：不直接img1.Save将流拷贝过去，是防止write函数将指针移动
            byte[] bs1 = ms.ToArray();
            var img2 = sImg.Resize(32, 32);
            if (img2 is Bitmap)
            {
                ((Bitmap)img2).MakeTransparent(Color.White);
            }
            ms.SetLength(0);
            img2.Save(ms, ImageFormat.Png);
            byte[] bs2 = ms.ToArray();
            sImg.Dispose();
            ms.Close();
            byte[] prepare = new byte[] { 0, 0, 1, 0, 2, 0,
                16, 16, 0, 0, 1, 0, 32, 0 };
            rs.Write(prepare, 0, prepare.Length);
            rs.Write(BitConverter.GetBytes(bs1.Length), 0, 4);
            rs.Write(BitConverter.GetBytes(rs.Length + 4 + 16), 0, 4);
            prepare = new byte[] { 32, 32, 0, 0, 1, 0, 32, 0 };
            rs.Write(prepare, 0, prepare.Length);
            rs.Write(BitConverter.GetBytes(bs2.Length), 0, 4);
            rs.Write(BitConverter.GetBytes(rs.Length + 4 + bs1.Length), 0, 4);
            rs.Write(bs1, 0, bs1.Length);
            rs.Write(bs2, 0, bs2.Length);
            rs.Position = 0;
            return rs;
        }

        /// <summary>
        /// Builds the favicon at path from the logo style's background-image data URL. The file's
        /// CreationTime is stamped with layout.LastUpdTime and used as a version. A file with the
        /// same time is reused; otherwise it is deleted and rebuilt. An unset LastUpdTime is
        /// replaced on the layout by a fixed time first. Returns the site-relative path, or empty
        /// when there is no style, no image or an error, which is logged.
        /// </summary>
        public static string GetFavIco(WebSettingLayout layout, string path)
        {
            if (layout == null || layout.Styles == null)
            {
                return "";
            }
            try
            {
                var style = layout.Styles.Where(t => t.Selecter == "div.es-mainframe-header .space .logo").FirstOrDefault();
                //div.es-mainframe-header .space .logo 有背景图添加到 favicon.ico
                if (style == null) return "";
                var cfg = JObject.Parse(style.Content);
                if (cfg["background-image"] == null)
                {
                    return "";
                }
                if (layout.LastUpdTime == DateTime.MinValue)
                {
                    layout.LastUpdTime = new DateTime(2000, 1, 1);
                }

                if (System.IO.File.Exists(path))
                {
                    FileInfo info = new FileInfo(path);
                    if (info.CreationTime == layout.LastUpdTime)
                    {
                        return MakeRelative(path);
                    }
                    System.IO.File.Delete(path);
                }
                // Only an inline base64 image matches, such as url(data:image/png;base64,…); a
                // plain file URL builds nothing and the method returns empty.
                string reg = @"^url\(data\:image/(?<ext>.*?);base64,(?<b64>.*?)\)$";
                var m = Regex.Match(cfg["background-image"].ToString(), reg);
                if (m.Success)
                {
                    MemoryStream ms = MakeIco(Convert.FromBase64String(m.Result("${b64}")));
                    ms.Save(path);
                    ms.Close();
                    FileInfo info = new FileInfo(path);
                    info.CreationTime = layout.LastUpdTime;
                    return MakeRelative(path);
                }
            }
            catch(Exception ex)
            {
                StateManager.log.log(ex.ToString());
            }
            return "";
        }

        /// <summary>
        /// Reads the login rule from the ESSystem database and returns its password rule tip, or an
        /// empty string when there is no rule.
        /// </summary>
        public static string GetPwdTip(CESTypeConnState st, string db = "")
        {
            var repo = new ESGlobalSafeRepo();
            repo.Connect(st, "ESSystem");
            var rule = repo.GetLoginRule();
            if (rule != null)
            {
                return rule.GetPwdRuleTip();
            }
            return "";
        }

        /// <summary>
        /// 判断后缀的为Web服务的文件，如果是，返回true
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool IsForbiddonUploadFile(string fileName)
        {
            // True for extensions of server scripts and web pages such as aspx, php or js. The
            // extension is lower-cased first, so 'a.ASPX' is caught. A name without an extension
            // gives false.
            var ext = Path.GetExtension(fileName).Trim();
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }
            if (ext.StartsWith(".")) ext = ext.Substring(1);
            if (!string.IsNullOrEmpty(ext) && Pubfunc.f_itemExists(ext.ToLower(), "asp|aspx|ashx|asmx|cs|vb|vbs|js|jsp|php|htm|html|css|pl|py|shtml|sh|cgi", "|"))
            {
                return true;
            }
            string regex = @"^(asp|aspx|ashx|asmx|cs|vb|vbs|js|jsp|php|htm|html|css|pl|py|shtml|sh|cgi)$";
            var mac = Regex.Match(ext, regex);
            return mac.Success;
        }

        public static string JoinNum4Xml(this float[] arr, IFormatProvider p)
        {
            // The same provider must be used for Split below, and it must not use ',' as its
            // decimal separator, or joined values cannot be split back.
            return string.Join(",", arr.Select(t => t.ToString(p)));
        }
        public static float[] SplitNum4Xml(this string text, IFormatProvider p)
        {
            return text.Split(new char[] { ',' }).Select(t => float.Parse(t, p)).ToArray();
        }
        /// <summary>
        /// out val fill cond fld, flds 是默认带上的
        /// </summary>
        /// <param name="linkParams"></param>
        /// <returns></returns>
        internal static object[,] GetFldLinkParamArr(this List<LinkPara> linkParams)
        {
            // Packs the parameters column by column: rows 0 to 4 hold fld, bt, val, cond and fill,
            // with one column per parameter.
            var arr = new object[6, linkParams.Count];
            for (int i = 0; i < linkParams.Count; i++)
            {
                arr[0, i] = linkParams[i].fld;
                arr[1, i] = linkParams[i].bt;
                arr[2, i] = linkParams[i].val;
                arr[3, i] = linkParams[i].cond;
                arr[4, i] = linkParams[i].fill;
            }
            return arr;
        }

        /// <summary>
        /// 返回
        /// </summary>
        /// <param name="linkParams"></param>
        /// <returns></returns>
        internal static Dictionary<string, ArrayList> GetFldLinkTransPara(this List<LinkPara> linkParams)
        {
            // Groups the val of parameters with fill 1 by fld, keeping order and duplicates, e.g.
            // (f1,a), (f1,b), (f2,c) give f1:[a,b] and f2:[c]; other parameters are left out.
            Dictionary<string, ArrayList> fldLTP = new Dictionary<string, ArrayList>();
            foreach (var p in linkParams)
            {
                //out param 传出去，传入的最好先默认带上
                if (p.fill == 1)
                {
                    if (fldLTP.ContainsKey(p.fld))
                    {
                        fldLTP[p.fld].Add(p.val);
                    }
                    else
                    {
                        ArrayList arr = new ArrayList();
                        arr.Add(p.val);
                        fldLTP.Add(p.fld, arr);
                    }
                }
            }
            return fldLTP;
        }

        /// <summary>
        /// Lower-cases only for dbmsPGWatrix; all AppendLinks and AppendFmt overloads pass their
        /// names through it, so lookups and column names use the same case.
        /// </summary>
        internal static string FldNameToLower(string name, DBMSTypes dbmstype)
        {
            if (dbmstype == DBMSTypes.dbmsPGWatrix)
            {
                return name.ToLower();
            }
            return name;
        }

        /// <summary>
        /// 判断 Session 是否已经登陆
        /// </summary>
        /// <param name="ses"></param>
        /// <returns></returns>
        public static bool IsLogin(ISession ses)
        {
            return false;
        }

        /// <summary>
        /// 路径合并
        /// </summary>
        /// <param name="subs"></param>
        /// <returns></returns>
        public static string GetChartPath(params string[] subs)
        {
            // e.g. ('S1', 'a.png') gives ContentRootPath/chart/S1/a.png; a rooted part replaces
            // everything before it, as in Path.Combine.
            return Path.Combine(App.ContentRootPath, "chart", Path.Combine(subs));
        }

        /// <summary>
        /// Loads paper sizes from papersize.json in the content root, a JSON array of name, width
        /// and height; a missing or empty file gives an empty list. PaperSize takes width and
        /// height in hundredths of an inch.
        /// </summary>
        internal static List<PaperSize> GetPaperSize()
        {
            List<PaperSize> lPs = new List<PaperSize>();
            string settingPath = Util.MapPath("~/papersize.json");
            if (!File.Exists(settingPath))
            {
                return lPs;
            }
            string ps = "";
            using (TextReader tr = new StreamReader(settingPath, Encoding.UTF8))
            {
                ps = tr.ReadToEnd();
                tr.Close();
            }
            if (!string.IsNullOrEmpty(ps))
            {
                var ret = new[] { new { name = "", width = 0, height = 0, kind = 0 } };
                var obj = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(ps, ret);
                foreach (var o in obj)
                {
                    lPs.Add(new PaperSize(o.name, o.width, o.height));
                }
            }
            return lPs;
        }

        /// <summary>
        /// camelCase view of the schedule for clients; cycleDesc comes from Description() only when
        /// Cycle is positive, otherwise it is empty.
        /// </summary>
        internal static object ToJsonObj(this ESSchedule sch)
        {
            return new
            {
                cycle = sch.Cycle,
                cycleNum = sch.CycleNum,
                wks = sch.Wks,
                monthDay = sch.MonthDay,
                timesOneDay = sch.TimesOneDay,//每日执行次数
                startTime = sch.StartTime,
                endTime = sch.EndTime,
                interval = sch.Interval,
                valUnit = sch.ValUnit,
                months = sch.Months,
                cycleDesc = sch.Cycle > 0 ? sch.Description() : "",
                baseTime = sch.BaseTime,
                customInterval = sch.CustomInterval,
                customUnit = sch.CustomUnit
            };

        }
    }
}
