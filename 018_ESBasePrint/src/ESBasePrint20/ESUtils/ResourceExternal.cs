/*
 * Looks up localized strings in the assembly's embedded resources for the current UI culture,
 * caches each hit by culture and id, and fills the @ markers in message text with arguments. Each
 * id is looked up with a leading R. The int overloads, ErrMsg(int) and Name all go through the
 * cached string lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace ESBasePrint20.ESUtils
{
    /// <summary>
    /// 调用资源文件的方法
    /// </summary>
    internal static class ResourceExternal
    {
        /// <summary>
        /// The base name is the assembly's simple name with any _x64 or _x86 removed, followed by
        /// .Resources.res, so both platform builds share one resource set.
        /// </summary>
        private static ResourceManager rm = new ResourceManager(Assembly.GetExecutingAssembly().FullName.Split(',')[0].Replace("_x64", "").Replace("_x86", "") + ".Resources.res", Assembly.GetExecutingAssembly());
        /// <summary>
        /// The cache is shared and filled from any caller's thread, so each access locks it.
        /// </summary>
        private static Dictionary<string, string> msgDic = new Dictionary<string, string>();

        public static string LoadResString(string msgId, string defaultText = "")
        {
            try
            {
                // Ids are normalized to start with R, so "22617" and "R22617" read the same entry.
                if (!msgId.StartsWith("R"))
                {
                    msgId = "R" + msgId;
                }
                string rtn = "";
                CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
                bool found;
                lock (msgDic)
                {
                    // The cache key joins the culture name and the id, for example zh-CN with
                    // R22617, so a change of UI culture does not return text from another culture.
                    found = msgDic.TryGetValue(ci.Name + msgId, out rtn);
                }
                if (!found)
                {
                    rtn = rm.GetString(msgId, ci);
                    // Misses are not cached, so a missing id is looked up again on every call and
                    // returns defaultText or the Undefined Resource text.
                    if (rtn == null)
                    {
                        if (!string.IsNullOrEmpty(defaultText))
                        {
                            rtn = defaultText;
                        }
                        else
                        {
                            rtn = "Undefined Resource " + msgId;
                        }
                        return rtn;
                    }
                    lock (msgDic)
                    {
                        msgDic[ci.Name + msgId] = rtn;
                    }
                }
                return rtn;
            }
            catch (Exception ex)
            {
                // Any exception, such as one from a null msgId, is written to the console and
                // answered with the Undefined Resource text instead of being rethrown.
                Console.WriteLine(ex.ToString());
                return "Undefined Resource " + msgId;
            }
        }

        internal static string LoadResString(string msgId, CultureInfo ci)
        {

            // This overload adds no R prefix and skips the cache; a missing entry gives an empty
            // string.
            string rtn = rm.GetString(msgId, ci);
            if (rtn == null)
            {
                return string.Empty;
            }

            return rtn;
        }

        public static string LoadResString(int msgId, string defaultText = "")
        {
            // The R is added only once here, because the string overload prefixes only ids that
            // lack it.
            return LoadResString("R" + msgId.ToString(), defaultText);
        }

        public static string ErrMsg(int errCode, params string[] paras)
        {
            return ErrMsg(LoadResString("R" + errCode.ToString(), ""), paras);
        }

        /// <summary>
        /// 替换含参数的错误或资源字符串
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static string ErrMsg(string msg, params string[] paras)
        {
            string m = msg;
            int pos = 0;
            for (int i = 0; i < paras.Length; i++)
            {
                // Each argument replaces the first remaining @ and is wrapped in brackets, so
                // "File @ not found in @" with a and b gives "File [a] not found in [b]".
                // Arguments beyond the number of markers are ignored, and an argument that
                // contains @ is itself hit by the next search.
                pos = m.IndexOf('@');
                if (pos >= 0)
                {
                    m = m.Substring(0, pos) + "[" + paras[i] + "]" + m.Substring(pos + 1);
                }
            }
            return m;
        }

        /// <summary>
        /// 替换含参数的错误或资源字符串
        /// </summary>
        /// <param name="errCode"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static string ErrMsg2(int errCode, params string[] paras)
        {
            string m = LoadResString("R" + errCode.ToString(), "");
            int pos = 0;
            for (int i = 0; i < paras.Length; i++)
            {
                pos = m.IndexOf('@');
                if (pos >= 0)
                {
                    // Same substitution without the brackets, so "@ of @" with 3 and 5 gives "3 of
                    // 5".
                    m = m.Substring(0, pos) + paras[i] + m.Substring(pos + 1);
                }
            }
            return m;
        }

        public static string Name(int recourceId)
        {
            // With no arguments, ErrMsg returns the loaded text unchanged, or the Undefined
            // Resource text when the id is missing.
            return ErrMsg(recourceId);
        }

    }
}
