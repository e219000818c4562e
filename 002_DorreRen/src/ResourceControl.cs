/*
 * Looks up display strings by resource name and applies them to windows, and formats error
 * messages by filling '@' placeholders with arguments.
 */
using CLDBCommon.BaseSet;
using System;
using Avalonia.Controls;

namespace DorreRen
{
    public partial class ResourceControl
    {
        public ResourceControl()
        { }
        public static void LoadResStrings(Control control)
        {
            // For a window, the title comes from the string named by its Tag, and the remaining
            // work goes to its content; a window whose content isn't a Control stops after its
            // title.
            if (control is Avalonia.Controls.Window)
            {
                Avalonia.Controls.Window win = (Avalonia.Controls.Window)control;
                if (win.Tag != null)
                {
                    string sText = LoadResString(win.Tag.ToString());
                    if (sText != "")
                    {
                        win.Title = sText;
                    }
                }
                if (win.Content is Control)
                {
                    control = (Control)win.Content;
                }
                else
                    return;
            }
            ShowRes(control);
        }
        public static string LoadResString(string name, string defaultText = "")
        {
            if (string.IsNullOrEmpty(name))
            {
                return defaultText;
            }
            string retString = "";
            // Purely numeric names get an R prefix before lookup, so "1024" becomes "R1024" and
            // "-5" becomes "R-5"; null or empty names return the default without any lookup.
            if (IsNumeric(name))
            {
                name = ("R" + name);
            }
            retString = ResourceExternal.LoadResString(name, defaultText);
            return retString;
        }
        public static string LoadResString(string name)
        {
            return LoadResString(name, "");
        }
        public static string LoadResString(int id, string defaultText = "")
        {
            return LoadResString(id.ToString(), defaultText);
        }
        static bool IsNumeric(string value)
        {
            int n;
            return int.TryParse(value, out n);// 支持正负整数
        }
        public static string GetErrMsg(string errMsg, params string[] args)
        {
            string result = errMsg;
            int index = 0;
            // Each argument replaces the first '@' still left, wrapped in brackets: "File @ not in
            // @" with "a", "b" gives "File [a] not in [b]"; arguments beyond the number of '@'
            // marks are dropped.
            for (int i = 0; i < args.Length; i++)
            {
                index = result.IndexOf('@');
                if (index >= 0)
                {
                    result = result.Substring(0, index) + "[" + args[i] + "]" + result.Substring(index + 1);
                }
            }

            return result;
        }
        public static string GetErrMsg(int errCode, params string[] args)
        {
            return GetErrMsg(LoadResString(errCode, ""), args);
        }
    }
}
