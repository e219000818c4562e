/*
 * Shows modal message boxes through MsBox.Avalonia with localized button captions and turns the
 * clicked caption back into a ButtonResult. The public Show*Message wrappers only differ in their
 * default buttons and icon. Each passes through the private ShowMsg overload, which fills a
 * MessageInfo, and then to the public ShowMsg, which builds the dialog from m_dicButtonType and
 * reads the answer from m_dicButtonResult. Both dictionaries are static and filled once, when the
 * class is first used, so their captions come from ResourceControl at that moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace DorreRen.Public
{
    public class ErrorControl
    {
        /// <summary>
        /// Button sets for each supported ButtonEnum: the first button is the default (Enter) and
        /// the last is the cancel button (Escape); with Ok the single button is both. A ButtonEnum
        /// not listed here makes ShowMsg throw KeyNotFoundException when it looks the set up.
        /// </summary>
        private static Dictionary<ButtonEnum, List<ButtonDefinition>> m_dicButtonType = new Dictionary<ButtonEnum, List<ButtonDefinition>>()
        {
            {ButtonEnum.Ok,new List<ButtonDefinition>(){new ButtonDefinition(){Name=ResourceControl.LoadResString("1", "确定"),IsDefault=true,IsCancel=true} }},
            {ButtonEnum.YesNo,new List<ButtonDefinition>(){new ButtonDefinition(){Name=ResourceControl.LoadResString("38515", "是"),IsDefault=true},new ButtonDefinition(){Name=ResourceControl.LoadResString("38516", "否"),IsCancel=true}} },
            {ButtonEnum.OkCancel,new List<ButtonDefinition>(){new ButtonDefinition(){Name=ResourceControl.LoadResString("1", "确定"),IsDefault=true},new ButtonDefinition(){Name=ResourceControl.LoadResString("2", "取消"),IsCancel=true}} },
            {ButtonEnum.OkAbort,new List<ButtonDefinition>(){new ButtonDefinition(){Name=ResourceControl.LoadResString("1", "确定"),IsDefault=true},new ButtonDefinition(){Name=ResourceControl.LoadResString("87323", "放弃"),IsCancel=true}} },
            {ButtonEnum.YesNoCancel,new List<ButtonDefinition>(){new ButtonDefinition(){Name=ResourceControl.LoadResString("38515", "是"), IsDefault=true},new ButtonDefinition(){Name=ResourceControl.LoadResString("38516", "否")}, new ButtonDefinition(){Name=ResourceControl.LoadResString("2", "取消"),IsCancel=true}} },
            {ButtonEnum.YesNoAbort,new List<ButtonDefinition>(){new ButtonDefinition(){Name=ResourceControl.LoadResString("38515", "是"), IsDefault=true},new ButtonDefinition(){Name=ResourceControl.LoadResString("38516", "否")},new ButtonDefinition(){Name=ResourceControl.LoadResString("87323", "放弃"),IsCancel=true}} }
        };

        /// <summary>
        /// Reverse map from caption to result, used on the string the dialog returns. Its keys must
        /// equal the Name values above. The five captions must also differ from one another, since
        /// a duplicate key in this initializer throws.
        /// </summary>
        private static Dictionary<string, ButtonResult> m_dicButtonResult = new Dictionary<string, ButtonResult>()
        {
            { ResourceControl.LoadResString("1", "确定"),ButtonResult.Ok},
            {ResourceControl.LoadResString("38515", "是"),ButtonResult.Yes },
            {ResourceControl.LoadResString("38516", "否"),ButtonResult.No },
            {ResourceControl.LoadResString("87323", "放弃"),ButtonResult.Abort },
            {ResourceControl.LoadResString("2", "取消"),ButtonResult.Cancel }
        };

        #region Message
        /// <summary>
        /// Builds and awaits one dialog centred on owner, returning None when it closes without a
        /// button and otherwise the result mapped from the clicked caption.
        /// </summary>
        public static async Task<ButtonResult> ShowMsg(Window owner, MessageInfo msgData)
        {
            string assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            Uri icoAssets = new Uri($"avares://{assemblyName}/Assets/logo.ico");
            var box = MsBox.Avalonia.MessageBoxManager
                .GetMessageBoxCustom(new MsBox.Avalonia.Dto.MessageBoxCustomParams
                {
                    ContentTitle = msgData.Title,
                    ContentMessage = msgData.Text,
                    ButtonDefinitions = m_dicButtonType[msgData.ButtonType],
                    Icon = msgData.IconType,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    MaxWidth = 600,
                    MaxHeight = 600,
                    WindowIcon = new WindowIcon(new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(icoAssets))),
                    FontFamily = new FontFamily("Segoe UI, Roboto, Ubuntu")
                });
            string ret = await box.ShowWindowDialogAsync(owner);
            // A null result means the window was closed without pressing a button, for instance by
            // its close box.
            if (ret == null)
            {
                return ButtonResult.None;
            }
            else
            {
                // Throws if the returned caption is not one of the keys in m_dicButtonResult.
                return m_dicButtonResult[ret];
            }
        }

        /// <summary>
        /// Only the empty string falls back to the localized default title; a null title is passed
        /// on unchanged. Icon.None is replaced by Info, so a call never produces an icon-less box.
        /// </summary>
        private static async Task<ButtonResult> ShowMsg(Window owner, string text, string title, MsBox.Avalonia.Enums.ButtonEnum buttonType, MsBox.Avalonia.Enums.Icon iconType)
        {
            MessageInfo msgData = new MessageInfo()
            {
                Title = title == "" ? ResourceControl.LoadResString("R14", "提示") : title,
                Text = text,
                ButtonType = buttonType,
                IconType = iconType == MsBox.Avalonia.Enums.Icon.None ? MsBox.Avalonia.Enums.Icon.Info : iconType
            };
            return await ErrorControl.ShowMsg(owner, msgData);
        }

        /// <summary>
        /// Defaults to OK/Cancel with a question icon; the caller compares the result with
        /// ButtonResult.Ok or Cancel.
        /// </summary>
        public static async Task<ButtonResult> ShowConfirmMessage(Window owner, string text, string title = "",
            ButtonEnum buttonType = ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Question)
        {

            return await ShowMsg(owner, text, title, buttonType, iconType);
        }

        /// <summary>
        /// Same path as the other wrappers, with a single OK button and the error icon by default.
        /// </summary>
        public static async Task<ButtonResult> ShowErrorMessage(Window owner, string text, string title = "",
            ButtonEnum buttonType = ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Error)
        {

            return await ShowMsg(owner, text, title, buttonType, iconType);
        }

        /// <summary>
        /// Same path, defaulting to one OK button and the success icon.
        /// </summary>
        public static async Task<ButtonResult> ShowSuccessMessage(Window owner, string text, string title = "",
            ButtonEnum buttonType = ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Success)
        {

            return await ShowMsg(owner, text, title, buttonType, iconType);
        }

        /// <summary>
        /// Same path, defaulting to one OK button and the info icon.
        /// </summary>
        public static async Task<ButtonResult> ShowInfoMessage(Window owner, string text, string title = "",
            ButtonEnum buttonType = ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Info)
        {

            return await ShowMsg(owner, text, title, buttonType, iconType);
        }
        #endregion
    }
}
