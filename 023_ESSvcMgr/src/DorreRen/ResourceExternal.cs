/*
 * Reads strings from an embedded resource set through one static ResourceManager. The culture
 * comes from the current thread, and the result falls back to a caller-supplied default. ErrMsg
 * performs the same '@' placeholder filling as ResourceControl.GetErrMsg, but accepts object
 * arguments.
 */
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Globalization;
using System;

namespace DorreRen;
    public class ResourceExternal
    {
        /// <summary>
        /// The base name is built from the executing assembly's name. An assembly named X therefore
        /// looks up "X.Resources.res" inside itself.
        /// </summary>
        private static ResourceManager m_oRm = new ResourceManager(Assembly.GetExecutingAssembly().GetName().Name + ".Resources.res", Assembly.GetExecutingAssembly());
        #region 重要函数说明
        /// <summary>
        /// 获取资源中的字符串。
        /// </summary>
        /// <param name="name">资源名称</param>
        /// <returns>根据系统当前使用的语言，返回对应于字符串文件中的字符串。</returns>
        /// <remarks>调用GetResourceString子例程，返回在名为name的标识符下的字符串表中的字符串值。
        /// 例如，GetResourceString("ResString1")的返回值为“输入字符串无效”。
        /// 如果当系统语言设置为简体中文，则返回值为“输入与字符串无效”</remarks>
        #endregion
        public static string LoadResString(string name)
        {
            return LoadResString(name, "");
        }
        public static string LoadResString(string name, string defaultText)
        {
            CultureInfo oCult = Thread.CurrentThread.CurrentCulture;
            // The comparison ignores case. Any other culture, such as zh-TW, is passed through
            // unchanged.
            if (string.Compare(oCult.ToString(), "zh-cn", true) == 0)
            {
                //Avalonia use CSClass style defined:Chinese Name class to define chinese vocabulary
                //See:https://learn.microsoft.com/en-us/globalization/locale/standard-locale-names#chinese
                //Use zh-Hans would *Better,Also Preferably
                oCult = new CultureInfo("zh-Hans");
            }
            // A null name is not caught here. ResourceManager.GetString then throws
            // ArgumentNullException, and the catch below turns it into the default.
            if (name == "")
            {
                return defaultText;
            }
            string sResult;
            try
            {
                sResult = m_oRm.GetString(name, oCult);
            }
            catch (Exception)
            {
                // A missing resource set throws and lands here, while a missing key returns null.
                // Both cases end as defaultText below.
                sResult = "";
            }
            if (string.IsNullOrEmpty(sResult))
            {
                sResult = defaultText;
            }
            return sResult;
        }

        #region 重要函数说明
        /// <summary>
        /// 格式化错误代码
        /// </summary>
        /// <param name="msg">资源消息文本,使用"@"防止消息</param>
        /// <param name="paras">替换参数值</param>
        /// <returns>资源格式的信息</returns>
        /// <remarks>返回格式化资源错误字符串</remarks>
        #endregion
        public static string ErrMsg(string msg, params object[] paras)
        {
            var res = msg;
            int pos = 0;
            for (int i = 0; i < paras.Length; i++)
            {
                pos = res.IndexOf('@');
                if (pos >= 0)
                {
                    // A null parameter is inserted as "[]" because of the null-conditional
                    // ToString.
                    res = res.Substring(0, pos) + "[" + paras[i]?.ToString() + "]" + res.Substring(pos + 1);
                }
            }
            return res;
        }


    }
