/*
 * Shows modal message boxes with MsBox.Avalonia and reports which button was pressed. The public
 * Show*Message helpers call a private overload that fills in defaults and builds a MessageInfo,
 * which the public ShowMsg turns into a custom dialog. Button sets come from m_dicButtonType by
 * ButtonEnum, labelled with localized names. The label the dialog returns is mapped back to a
 * ButtonResult through m_dicButtonResult, so both tables must use the same resource lookups for
 * the round trip to work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace DorreRen.Public
{
    /// <summary>
    /// Carries what one dialog needs; ButtonType must be a key of m_dicButtonType, or ShowMsg
    /// throws when it looks up the button list.
    /// </summary>
    public class MessageInfo
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public ButtonEnum ButtonType { get; set; }
        public Icon IconType { get; set; }
    }

    public class ErrorControl
    {
        public static async Task<ButtonResult> ShowMsg(Window owner, MessageInfo msgData)
        {
            string appname = Assembly.GetExecutingAssembly().GetName().Name;
            Uri uri = new Uri("avares://" + appname + "/Assets/logo.ico");

            var box = MessageBoxManager.GetMessageBoxCustom(new MessageBoxCustomParams
            {
                ContentTitle = msgData.Title,
                ContentMessage = msgData.Text,
                ButtonDefinitions = m_dicButtonType[msgData.ButtonType],
                Icon = msgData.IconType,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                MaxWidth = 600,
                MaxHeight = 600,
                WindowIcon = new WindowIcon(new Bitmap(AssetLoader.Open(uri))),
                FontFamily = new FontFamily("Segoe UI, Roboto, Ubuntu")
            });

            // Waits until the dialog, modal to owner, closes and yields the Name of the clicked
            // button; a null result is reported as ButtonResult.None.
            string result = await box.ShowWindowDialogAsync(owner);
            if (result == null)
            {
                return ButtonResult.None;
            }
            else
            {
                // The returned name is used as a dictionary key, so a name absent from
                // m_dicButtonResult throws KeyNotFoundException.
                return m_dicButtonResult[result];
            }
        }

        /// <summary>
        /// An empty title becomes the localized resource R14 with its fallback, while a null title
        /// passes through unchanged; Icon.None is replaced by Icon.Info.
        /// </summary>
        static async Task<ButtonResult> ShowMsg(Window owner, string text, string title, ButtonEnum buttonType, Icon iconType)
        {
            MessageInfo msgData = new MessageInfo
            {
                Title = title == "" ? ResourceControl.LoadResString("R14", "提示") : title,
                Text = text,
                ButtonType = buttonType,
                IconType = iconType == Icon.None ? Icon.Info : iconType,
            };
            return await ShowMsg(owner, msgData);
        }
        /// <summary>
        /// The four public wrappers differ only in default buttons and icon; e.g.
        /// ShowConfirmMessage(owner, text) shows OK and Cancel with a question icon and returns Ok
        /// or Cancel.
        /// </summary>
        public static async Task<ButtonResult> ShowConfirmMessage(Window owner, string text, string title = "", ButtonEnum buttonType = ButtonEnum.OkCancel, Icon iconType = Icon.Question)
        {
            return await ErrorControl.ShowMsg(owner, text, title, buttonType, iconType);
        }
        public static async Task<ButtonResult> ShowErrorMessage(Window owner, string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = Icon.Error)
        {
            return await ErrorControl.ShowMsg(owner, text, title, buttonType, iconType);
        }
        public static async Task<ButtonResult> ShowSuccessMessage(Window owner, string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = Icon.Success)
        {
            return await ErrorControl.ShowMsg(owner, text, title, buttonType, iconType);
        }
        public static async Task<ButtonResult> ShowInfoMessage(Window owner, string text, string title = "", ButtonEnum buttonType = ButtonEnum.Ok, Icon iconType = Icon.Info)
        {
            return await ErrorControl.ShowMsg(owner, text, title, buttonType, iconType);
        }

        /// <summary>
        /// Button sets per ButtonEnum, built once when the class's static fields are initialized,
        /// so labels reflect the resources at that moment. IsDefault marks the default button and
        /// IsCancel the cancel button; the single Ok button carries both flags.
        /// </summary>
        private static Dictionary<ButtonEnum, List<ButtonDefinition>> m_dicButtonType = new Dictionary<ButtonEnum, List<ButtonDefinition>>
        {
            {
                ButtonEnum.Ok, new List<ButtonDefinition>
                {
                    new ButtonDefinition { Name = ResourceControl.LoadResString("1", "确定"), IsCancel = true, IsDefault = true }
                }
            },
            { 
                ButtonEnum.YesNo, new List<ButtonDefinition>
                { 
                    new ButtonDefinition { Name = ResourceControl.LoadResString("38515", "是"), IsDefault = true }, 
                    new ButtonDefinition { Name = ResourceControl.LoadResString("38516", "否"), IsCancel = true } 
                }
            },
            { 
                ButtonEnum.OkCancel, new List<ButtonDefinition>
                { 
                    new ButtonDefinition { Name = ResourceControl.LoadResString("1", "确定"), IsDefault = true }, 
                    new ButtonDefinition { Name = ResourceControl.LoadResString("2", "取消"), IsCancel = true } 
                }
            },
            { 
                ButtonEnum.OkAbort, new List<ButtonDefinition>
                { 
                    new ButtonDefinition { Name = ResourceControl.LoadResString("1", "确定"), IsDefault = true }, 
                    new ButtonDefinition { Name = ResourceControl.LoadResString("87323", "放弃"), IsCancel = true } 
                }
            },
            { 
                ButtonEnum.YesNoCancel, new List<ButtonDefinition>
                {
                    new ButtonDefinition { Name = ResourceControl.LoadResString("38515", "是"), IsDefault = true },
                    new ButtonDefinition { Name = ResourceControl.LoadResString("38516", "否") },
                    new ButtonDefinition { Name = ResourceControl.LoadResString("2", "取消"), IsCancel = true }
                }
            },
            { 
                ButtonEnum.YesNoAbort, new List<ButtonDefinition>
                {
                    new ButtonDefinition { Name = ResourceControl.LoadResString("38515", "是"), IsDefault = true },
                    new ButtonDefinition { Name = ResourceControl.LoadResString("38516", "否") },
                    new ButtonDefinition { Name = ResourceControl.LoadResString("87323", "放弃"), IsCancel = true }
                }
            },
        };

        /// <summary>
        /// Reverse map from button label to result. Keys are localized strings, so two resources
        /// resolving to the same text would make this initializer throw a duplicate-key exception
        /// and the class would fail to initialize.
        /// </summary>
        private static Dictionary<string, ButtonResult> m_dicButtonResult = new Dictionary<string, ButtonResult> {
            { ResourceControl.LoadResString("1", "确定"), ButtonResult.Ok },
            { ResourceControl.LoadResString("38515", "是"), ButtonResult.Yes },
            { ResourceControl.LoadResString("38516", "否"), ButtonResult.No },
            { ResourceControl.LoadResString("87323", "放弃"), ButtonResult.Abort },
            { ResourceControl.LoadResString("2", "取消"), ButtonResult.Cancel }
        };
    }
}
