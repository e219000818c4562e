/*
 * Looks up localized strings in the assembly's embedded resources under the base name "<assembly
 * name>.Resources.res", using the current thread culture, and formats messages by filling '@'
 * placeholders. Any lookup failure or empty result falls back to the caller's default text.
 */
using System;
using System.Text;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Threading;
using Avalonia.Controls;

namespace DorreRen
{
    /// <summary>
    /// 资源文件管理类
    /// </summary>
    public class ResourceExternal
    {
        /// <summary>
        /// 资源文件对象
        /// </summary>
        static ResourceManager m_oRm = new ResourceManager(Assembly.GetExecutingAssembly().GetName().Name + ".Resources.res", Assembly.GetExecutingAssembly());
        /// <summary>
        /// 获取资源文件名称对应的字符串值
        /// </summary>
        /// <param name="name">资源文件名称</param>
        /// <returns>字符串值</returns>
        public static string LoadResString(string name)
        {
            return LoadResString(name, "");
        }
        /// <summary>
        /// 获取资源文件名称对应的字符串值
        /// </summary>
        /// <param name="name">资源文件名称</param>
        /// <param name="defaultText">默认值</param>
        /// <returns>字符串值</returns>
        public static string LoadResString(string name, string defaultText)
        {
            var oCulture = Thread.CurrentThread.CurrentCulture;
            // A culture named zh-cn, in any letter case, is mapped to zh-Hans so the simplified
            // Chinese resource set is chosen.
            if (string.Compare(oCulture.ToString(), "zh-cn", true) == 0)
            {
                oCulture = new CultureInfo("zh-Hans");
            }
            if (name == "")
                return defaultText;
            string s;
            // Exceptions from the lookup, such as a missing resource set, become an empty string
            // and then defaultText.
            try
            {
                s = m_oRm.GetString(name, oCulture);
            }
            catch (Exception)
            {
                s = "";
            }
            if (string.IsNullOrEmpty(s))
                s = defaultText;
            return s;
        }
        /// <summary>
        /// 获取语言对应的消息提示和【】替换值
        /// </summary>
        /// <param name="msg">资源文件对应的名称</param>
        /// <param name="paras">替换【】内容</param>
        /// <returns>替换后的内容</returns>
        public static string ErrMsg(string msg, params object[] paras)
        {
            string sRetVal = msg;
            int pos = 0;
            for (int i = 0; i < paras.Length; i++)
            {
                pos = sRetVal.IndexOf('@');
                if (pos >= 0)
                {
                    // Works the same way as ResourceControl.GetErrMsg, but takes any objects, and
                    // a null argument gives "[]"; e.g. "@ of @" with (null, 4) gives "[] of [4]".
                    sRetVal = sRetVal.Substring(0, pos) + "[" + paras[i]?.ToString() + "]" + sRetVal.Substring(pos + 1);
                }
            }
            return sRetVal;
        }
    }
}
