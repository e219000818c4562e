/*
 * Fills the text of a window and its control tree from localized resource strings, using each
 * control's Tag as the resource key. LoadResStrings sets the window title and hands the content to
 * ShowRes, which walks containers, menus, trees, tabs and named user controls recursively. Keys go
 * through LoadResString, which prefixes purely numeric keys with "R" and defers to
 * ResourceExternal. GetErrMsg builds messages by filling '@' placeholders.
 */
using Avalonia.Controls;
using System.Resources;
using System;

namespace DorreRen
{
    public class ResourceControl
    {
        public ResourceControl()
        {

        }
        /// <summary>
        /// Non-window controls go straight to ShowRes; a window whose Content is not a Control gets
        /// at most its title changed.
        /// </summary>
        public static void LoadResStrings(Control control)
        {
            if (control is Window)
            {
                Window win = (Window)control;
                if (win.Tag != null)
                {
                    string s = LoadResString(win.Tag.ToString());
                    if (s != "")
                        win.Title = s;
                }
                if (win.Content is Control)
                {
                    control = (Control)win.Content;
                }
                else
                {
                    return;
                }
            }
            ShowRes(control);
        }
        static void ShowRes(Control ctl)
        {
            if (ctl == null)
                return;
            string txt = "";
            if (ctl.Tag != null)
            {
                txt = LoadResString(ctl.Tag.ToString());
            }
            // Dispatch is on the exact runtime type name, so a subclass with another name, or any
            // unlisted type, is neither changed nor descended into.
            switch (ctl.GetType().Name)
            {
                case "Button":
                case "Label":
                case "CheckBox":
                case "RadioButton":
                    // A key that resolves to nothing keeps the control's existing text; the same
                    // holds in every case below.
                    if (!string.IsNullOrEmpty(txt))
                        ((ContentControl)ctl).Content = txt;
                    break;
                case "TextBox":
                    if (!string.IsNullOrEmpty(txt))
                        ((TextBox)ctl).Watermark = txt;
                    break;
                case "TextBlock":
                    if (!string.IsNullOrEmpty(txt))
                        ((TextBlock)ctl).Text = txt;
                    break;
                case "Grid":
                case "DockPanel":
                case "StackPanel":
                case "Panel":
                    foreach (Control c in ((Panel)ctl).Children)
                    {
                        ShowRes(c);
                    }
                    break;
                case "Menu":
                    foreach (var mi in ((Menu)ctl).Items)
                    {
                        ShowRes((Control)mi);
                    }
                    break;
                case "MenuItem":
                    // A menu item takes its own header and then recurses into its sub-items.
                    if (!string.IsNullOrEmpty(txt))
                        ((MenuItem)ctl).Header = txt;
                    foreach (var mi in ((MenuItem)ctl).Items)
                    {
                        ShowRes((Control)mi);
                    }
                    break;

                case "TreeView":
                    foreach (var item in ((TreeView)ctl).Items)
                    {
                        ShowRes((Control)item);
                    }
                    break;
                case "TreeViewItem":
                    if (!string.IsNullOrEmpty(txt))
                        ((TreeViewItem)ctl).Header = txt;
                    foreach (var item in ((TreeViewItem)ctl).Items)
                    {
                        ShowRes((Control)item);
                    }
                    break;
                case "Border":
                    ShowRes(((Border)ctl).Child);
                    break;
                case "TabControl":
                    foreach (var item in ((TabControl)ctl).Items)
                    {
                        ShowRes((Control)item);
                    }
                    break;
                case "TabItem":
                    if (!string.IsNullOrEmpty(txt))
                        ((TabItem)ctl).Header = txt;
                    // The tab's header comes from its Tag, and its content is walked for further
                    // keys.
                    ShowRes((Control)((TabItem)ctl).Content);
                    break;
                case "UC_ImageButton":
                    if (!string.IsNullOrEmpty(txt))
                    {
                        // The caption lives in an inner TextBlock named btnTxt, not in the control
                        // itself.
                        TextBlock btnTxt = ctl.FindControl<TextBlock>("btnTxt");
                        btnTxt.Text = txt;
                    }
                    break;
                case "UC_Page":
                    if (!string.IsNullOrEmpty(txt))
                    {
                        // A page is descended into only when its own Tag resolves to text, and
                        // then only its first child is walked.
                        ShowRes(((Panel)ctl).Children[0]);
                    }
                    break;
                case "UC_GroupBox":
                    ShowRes((Control)((ContentControl)ctl).Content);
                    break;
                // Data grids are matched, but nothing inside them is changed.
                case "UC_DataGrid":
                    break;
            }

        }
        /// <summary>
        /// 获取资源文件字符串---调用资源管理类
        /// </summary>
        /// <param name="name">资源文件名称</param>
        /// <param name="defaultText">默认值</param>
        /// <returns>值</returns>
        public static string LoadResString(string name, string defaultText = "")
        {
            // Null or empty keys return defaultText without touching the resources.
            if (string.IsNullOrEmpty(name))
                return defaultText;
            // Numeric keys get an "R" prefix, e.g. "105" looks up "R105"; int.TryParse also
            // accepts a sign, so "-5" becomes "R-5".
            if (IsNumeric(name))
            {
                name = "R" + name;
            }
            return ResourceExternal.LoadResString(name, defaultText);
        }
        /// <summary>
        /// 获取资源文件字符串---调用资源管理类
        /// </summary>
        /// <param name="name">资源文件名称</param>
        /// <returns>值</returns>
        public static string LoadResString(string name)
        {
            return LoadResString(name, "");
        }
        /// <summary>
        /// 获取资源文件字符串---调用资源管理类
        /// </summary>
        /// <param name="id">资源文件名称ID</param>
        /// <returns>值</returns>
        public static string LoadResString(int id, string defaultText = "")
        {
            // Shares the numeric rule above, so id 105 is looked up as "R105".
            return LoadResString(id.ToString(), defaultText);
        }
        /// <summary>
        /// 判断是否是数字
        /// </summary>
        /// <param name="value"></param>
        /// <returns>是数字true，不是false</returns>
        private static bool IsNumeric(string value)
        {
            int i;

            // Only values that fit in an int count as numeric, so a digit string too long for int
            // is used as the key unchanged.
            return int.TryParse(value, out i);
        }
        /// <summary>
        /// 错误提示
        /// </summary>
        /// <param name="errMsg"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string GetErrMsg(string errMsg, params string[] args)
        {
            string sRetVal = errMsg;
            int pos = 0;
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument replaces the first remaining '@' with the argument in brackets.
                // The search restarts from the beginning each time, so an '@' inside an earlier
                // argument is filled next. Example: "Row @ of @" with "3", "7" gives "Row [3] of
                // [7]". Arguments beyond the last '@' are ignored.
                pos = sRetVal.IndexOf('@');
                if (pos >= 0)
                {
                    sRetVal = sRetVal.Substring(0, pos) + "[" + args[i] + "]" + sRetVal.Substring(pos + 1);
                }
            }
            return sRetVal;
        }
        /// <summary>
        /// 错误提示
        /// </summary>
        /// <param name="errCode"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string GetErrMsg(int errCode, params string[] args)
        {
            // A missing code yields an empty message, which stays empty whatever the arguments.
            var errMsg = LoadResString(errCode, "");
            return GetErrMsg(errMsg, args);
        }
    }
}
