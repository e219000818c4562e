/*
 * Resolves resource strings by name or number and applies them to windows. LoadResStrings sets a
 * window's title from its Tag, then hands the window content to ShowRes. Numeric names get an R
 * prefix before the lookup in ResourceExternal. GetErrMsg fills each @ placeholder in turn with a
 * bracketed argument, optionally after loading the message text by code.
 */
namespace DorreRen
{
    public partial class ResourceControl
    {
        /// <summary>
        /// 将控件的Tag资源赋值到Text
        /// </summary>
        /// <param name="control">控件集合</param>
        public static void LoadResStrings(Avalonia.Controls.Control control)
        {
            // For a window, the Tag names the title resource; an empty lookup result leaves the
            // existing title unchanged.
            if (control is Avalonia.Controls.Window)
            {
                Avalonia.Controls.Window oFrm = (Avalonia.Controls.Window)control;
                if (oFrm.Tag != null)
                {
                    string strResStr = LoadResString(oFrm.Tag.ToString());
                    if (strResStr != "")
                    {
                        oFrm.Title = strResStr;
                    }
                }

                // Only content that is a control is passed on, so a window whose content is
                // anything else returns here without calling ShowRes.
                if (oFrm.Content is Avalonia.Controls.Control)
                {
                    control = (Avalonia.Controls.Control)oFrm.Content;
                }
                else
                {
                    return;
                }
            }

            ShowRes(control);
        }

        /// <summary>
        /// 将资源字符串加载到Text
        /// </summary>
        /// <param name="name">资源文本名称</param>
        /// <param name="defaultText"></param>
        public static string LoadResString(string name, string defaultText = "")
        {
            // Null or empty names return defaultText without any lookup.
            if (string.IsNullOrEmpty(name))
            {
                return defaultText;
            }

            string strValue = "";

            // Names that parse as int are prefixed, so 12 becomes R12 and LoadResString(12) and
            // LoadResString("12") look up the same key.
            if (IsNumeric(name))
            {
                name = "R" + name;
            }

            //首先加载应用指定的资源字符串
            strValue = ResourceExternal.LoadResString(name, defaultText);

            return strValue;
        }

        /// <summary>
        /// 将资源字符串加载到Text
        /// </summary>
        /// <param name="name">资源文本名称</param>
        public static string LoadResString(string name)
        {
            return LoadResString(name, "");
        }

        /// <summary>
        /// 将资源字符串加载到Text
        /// </summary>
        /// <param name="id">资源文本编号</param>
        public static string LoadResString(int id, string defaultText = "")
        {
            return LoadResString(id.ToString(), defaultText);
        }

        /// <summary>
        /// 字符串是否数字
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool IsNumeric(string value)
        {
            return int.TryParse(value, out _);
        }

        /// <summary>
        /// 返回错误公式信息 args：公式中 @ 的值
        /// </summary>
        /// <param name="errMsg"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string GetErrMsg(string errMsg, params string[] args)
        {
            string strErrMsg = errMsg;
            int iPos = 0;
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument replaces the first remaining @, so "@ is bigger than @" with args
                // a and b gives "[a] is bigger than [b]". Arguments left over after the last @ are
                // ignored, and @ signs left after the last argument stay as they are.
                iPos = strErrMsg.IndexOf('@');
                if (iPos >= 0)
                {
                    strErrMsg = strErrMsg.Substring(0, iPos) + "[" +
                        args[i] + "]" + strErrMsg.Substring(iPos + 1);
                }
            }
            return strErrMsg;
        }

        /// <summary>
        /// 返回错误公式信息 args：公式中 @ 的值
        /// </summary>
        /// <param name="errCode"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string GetErrMsg(int errCode, params string[] args)
        {
            // The code is turned into a numeric name, so it resolves through the R-prefixed key.
            return GetErrMsg(LoadResString(errCode), args);
        }
    }
}
