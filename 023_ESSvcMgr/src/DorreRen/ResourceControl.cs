/*
 * Looks up localized strings by name or numeric id and applies them to controls, passing the
 * actual lookup to ResourceExternal. Numeric names get an "R" prefix, so id 12 and the string "12"
 * both resolve the key "R12". LoadResStrings uses a window's Tag as the resource key for its
 * title, then hands the window's content control to ShowRes. Any other control goes to ShowRes
 * directly. GetErrMsg fills '@' placeholders in a message, in order, with bracketed arguments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Resources;
using System.Runtime.InteropServices;
using DorreRen;

namespace DorreRen;
    public partial class ResourceControl
    {
        public static void LoadResStrings(Control control)
        {
            if (control is Window)
            {
                var windowRes = control as Window;
                // The title is replaced only when the Tag lookup returns a non-empty string, so a
                // missing key keeps the existing title.
                if (windowRes.Tag != null)
                {
                    var winRes = LoadResString(windowRes.Tag.ToString());
                    if (winRes != "")
                    {
                        windowRes.Title = winRes;
                    }
                }
                // A window whose content is null or not a Control stops here, and ShowRes is never
                // called.
                if (windowRes.Content != null && windowRes.Content is Control)
                {
                    control = windowRes.Content as Control;
                }
                else
                {
                    return;
                }
            }
            ShowRes(control);
        }

        #region 重要函数说明
        /// <summary>
        /// 获取资源中的字符串。
        /// </summary>
        /// <param name="name">资源名称</param>
        /// <returns>根据系统当前使用的语言，返回对应于字符串文件中的字符串。</returns>
        /// <remarks>调用GetResourceString子例程，返回在名为name的标识符下的字符串表中的字符串值。例如，GetResourceString("ResString1")的返回值为“输入字符串无效”。如果当系统语言设置为简体中文，则返回值为“输入与字符串无效”</remarks>
        #endregion
        public static string LoadResString(string name, string defaultText = "")
        {
            if (string.IsNullOrEmpty(name))
            {
                return defaultText;
            }
            // Example: "105" becomes "R105". "R105" is not numeric and is used unchanged. Because
            // int.TryParse accepts a sign, "-3" becomes "R-3".
            if (IsNumeric(name))
            {
                name = "R" + name;
            }
            return ResourceExternal.LoadResString(name, defaultText);
        }
        public static string LoadResString(string name)
        {
            return LoadResString(name, "");
        }

        public static string LoadResString(int id, string defaultText = "")
        {
            return LoadResString(id.ToString(), defaultText);
        }
    
        private static bool IsNumeric(string value)
        {
            return int.TryParse(value, out _);
        }

        #region 重要函数说明
        /// <summary>
        /// 格式化错误代码
        /// </summary>
        /// <param name="errMsg">资源消息文本</param>
        /// <param name="args">参数值</param>
        /// <returns>资源格式的信息</returns>
        /// <remarks>返回格式化资源错误字符串</remarks>
        #endregion
        public static string GetErrMsg(string errMsg, params string[] args)
        {
            var msg = errMsg;
            var iPos = 0;
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument replaces the first remaining '@'. Example: "File @ in @" with
                // ("a","b") gives "File [a] in [b]". Arguments beyond the number of '@' marks are
                // dropped.
                iPos = msg.IndexOf('@');
                if (iPos >= 0)
                {
                    msg = msg.Substring(0, iPos) + "[" + args[i] + "]" + msg.Substring(iPos + 1);
                }
            }
            return msg;
        }

        public static string GetErrMsg(int errCode, params string[] args)
        {
            // The code is looked up as "R" plus its digits. A missing key yields "", so the result
            // is "" whatever the arguments.
            return GetErrMsg(LoadResString(errCode, ""), args);
        }
    }
