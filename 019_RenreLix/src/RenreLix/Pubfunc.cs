/*
 * String and file-name helpers for the workbook reader: filtering characters, joining a folder and
 * file name, testing text for a number or date, reading an extension and appending to a delimited
 * list without repeats.
 */
using RenreLix.Public;
using System;

namespace RenreLix
{
    public static class Pubfunc
    {
        /// <summary>
        /// Keeps each character of oldString that is absent from invalidChars, so with the default
        /// set "a-b,c" becomes "abc". An empty invalidChars selects that default, so filtering
        /// can't be turned off.
        /// </summary>
        public static string pureString(string oldString, string invalidChars = "")
        {
            if (string.IsNullOrEmpty(invalidChars))
            {
                invalidChars = "~!@#$%^&*()+|\\=-`:'<>?;[]/.,{}：！，。（）？“”《》\"\"　";
            }
            int pLen = oldString.Length;
            string c = ""; ;
            string newString = "";
            for (int i = 0; i < pLen; i++)
            {
                c = oldString.Substring(i, 1);
                if (invalidChars.IndexOf(c) == -1)
                {
                    newString += c;
                }
            }
            return newString;
        }
        /// <summary>
        /// 文件路径String
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="fileName">文件名</param>
        /// <returns></returns>
        public static string FileSpec(string path, string fileName)
        {
            if (path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                //以'\'结尾的目录名时,直接返回
                return path + fileName;
            }
            else
            {
                return System.IO.Path.Combine(path, fileName);
            }
        }
        public static bool IsNumeric(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return false;
            }
            double res = 0;
            return double.TryParse(val, out res);
        }
        public static bool IsDate(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return false;
            }
            DateTime dt;
            return DateTime.TryParse(val, out dt);
        }
        public static bool IsExcel2003(string ext)
        {
            if (string.IsNullOrEmpty(ext)) { return false; }
            // Only ".xls", in any letter case, returns true; ".xlsx" and an empty extension return
            // false.
            return ext.ToLower().Equals(".xls");
        }
        public static string GetFileExt(string fileName)//得到文件后缀名
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return "";
            }
            int cnt = -1;
            cnt = fileName.LastIndexOf('.');
            if (cnt < 0) { return ""; }
            // The dot is kept and only the last one counts: "data.v2.xlsx" gives ".xlsx", and a
            // name without a dot gives "".
            return fileName.Substring(cnt);
        }
        public static void f_appItemToList(string item, ref string itemList, string splitChar = ",", bool ignoreCheckRepeat = false)
        {
            //var itemList 会被改动

            if (string.IsNullOrEmpty(item)) { return; }
            if (string.IsNullOrEmpty(itemList))
            {
                itemList = item;
                return;
            }
            // Wrapping in splitChar matches whole items only: list "a,bc" with item "b" has no
            // ",b," inside ",a,bc,", so "b" is appended. The non-short-circuit | lets
            // ignoreCheckRepeat force the append.
            if ((splitChar + itemList + splitChar).IndexOf(splitChar + item + splitChar) < 0 | ignoreCheckRepeat)
            {
                itemList = itemList + splitChar + item;
            }
        }
    }

}
