/*
 * Shows modal message boxes over an owner window through the MsBox.Avalonia custom message box.
 * Each caption and its button set come from static tables of localized captions. A MessageInfo
 * supplies the title, text, button set and icon. The box is shown as a dialog of the owner window.
 * The name of the clicked button is then turned back into a ButtonResult through a second table
 * keyed by the same captions. The confirm, error, success and info helpers differ only in their
 * default buttons and icon, and they all go through a private overload that fills in the default
 * title and icon.
 */
using MsBox.Avalonia;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace DorreRen.Public;

/// <summary>
/// 消息框显示
/// </summary>
public class ErrorControl
{
    /// <summary>显示消息框（异步）</summary>
    public static async Task<MsBox.Avalonia.Enums.ButtonResult> ShowMsg(Avalonia.Controls.Window owner, MessageInfo msgData)
    {
        var projectName = Assembly.GetExecutingAssembly().GetName().Name;
        Uri iconSrc = new Uri($"avares://{projectName}/Assets/logo.ico");

        // ButtonType must be one of the six keys in m_dicButtonType; any other value makes the
        // dictionary indexer throw KeyNotFoundException.
        var dataBox = new MsBox.Avalonia.Dto.MessageBoxCustomParams
        {
            ContentTitle = msgData.Title,
            ContentMessage = msgData.Text,
            ButtonDefinitions = m_dicButtonType[msgData.ButtonType],
            Icon = msgData.IconType,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            MaxWidth = 600,
            MaxHeight = 600,
            WindowIcon = new Avalonia.Controls.WindowIcon(new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(iconSrc))),
            FontFamily = new Avalonia.Media.FontFamily("Segoe UI, Roboto, Ubuntu")
        };

        var msbox = MsBox.Avalonia.MessageBoxManager.GetMessageBoxCustom(dataBox);

        // The custom box returns the caption of the clicked button as a string. It returns null
        // when the window is closed without a button.
        var rt = await msbox.ShowWindowDialogAsync(owner);

        // Closing the box without choosing a button is reported as ButtonResult.None.
        if (rt is null) return MsBox.Avalonia.Enums.ButtonResult.None;

        // The caption is looked up in m_dicButtonResult. That works only because both tables build
        // their captions from the same resource keys.
        var ret = m_dicButtonResult[rt];
        return ret;
    }

    /// <summary>按文本构建消息后显示</summary>
    private static async Task<MsBox.Avalonia.Enums.ButtonResult> ShowMsg(Avalonia.Controls.Window owner, string text, string title, MsBox.Avalonia.Enums.ButtonEnum buttonType, MsBox.Avalonia.Enums.Icon iconType)
    {
        // An empty title is replaced by the localized default, and Icon.None is replaced by Info,
        // so a box always has a title and an icon.
        var msgData = new MessageInfo
        {
            Title = title == "" ? ResourceControl.LoadResString("R14", "提示") : title,
            Text = text,
            ButtonType = buttonType,
            IconType = iconType == MsBox.Avalonia.Enums.Icon.None ? MsBox.Avalonia.Enums.Icon.Info : iconType
        };
        return await ShowMsg(owner, msgData);
    }

    /// <summary>
    /// The default is OK/Cancel with a question icon. Compare the result with ButtonResult.Ok to
    /// learn whether the user accepted.
    /// </summary>
    public static async Task<MsBox.Avalonia.Enums.ButtonResult> ShowConfirmMessage(Avalonia.Controls.Window owner, string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Question)
    {
        return await ShowMsg(owner, text, title, buttonType, iconType);
    }

    public static async Task<MsBox.Avalonia.Enums.ButtonResult> ShowErrorMessage(Avalonia.Controls.Window owner, string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Error)
    {
        return await ShowMsg(owner, text, title, buttonType, iconType);
    }


    public static async Task<MsBox.Avalonia.Enums.ButtonResult> ShowSuccessMessage(Avalonia.Controls.Window owner, string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Success)
    {
        return await ShowMsg(owner, text, title, buttonType, iconType);
    }

    public static async Task<MsBox.Avalonia.Enums.ButtonResult> ShowInfoMessage(Avalonia.Controls.Window owner, string text, string title = "", MsBox.Avalonia.Enums.ButtonEnum buttonType = MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon iconType = MsBox.Avalonia.Enums.Icon.Info)
    {
        return await ShowMsg(owner, text, title, buttonType, iconType);
    }

    /// <summary>
    /// Built once when the type is initialized, so the captions are whatever the resources return
    /// at that moment. The single OK button is marked both default and cancel, so it is chosen
    /// either way. In the other sets, the first button is the default and the last is the cancel
    /// button.
    /// </summary>
    private static Dictionary<MsBox.Avalonia.Enums.ButtonEnum, List<MsBox.Avalonia.Models.ButtonDefinition>> m_dicButtonType = new Dictionary<MsBox.Avalonia.Enums.ButtonEnum, List<MsBox.Avalonia.Models.ButtonDefinition>>()
        {
            { MsBox.Avalonia.Enums.ButtonEnum.Ok, new List<MsBox.Avalonia.Models.ButtonDefinition>(){ new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("1", "确定"), IsDefault = true, IsCancel = true} } },
            { MsBox.Avalonia.Enums.ButtonEnum.YesNo, new List<MsBox.Avalonia.Models.ButtonDefinition>(){ new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("38515", "是"), IsDefault = true},
                new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("38516", "否"), IsCancel = true} } },
            { MsBox.Avalonia.Enums.ButtonEnum.OkCancel, new List<MsBox.Avalonia.Models.ButtonDefinition>(){ new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("1", "确定"), IsDefault = true},
                new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("2", "取消"), IsCancel = true} } },
            { MsBox.Avalonia.Enums.ButtonEnum.OkAbort, new List<MsBox.Avalonia.Models.ButtonDefinition>(){ new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("1", "确定"), IsDefault = true},
                new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("87323", "放弃"), IsCancel = true} } },
            { MsBox.Avalonia.Enums.ButtonEnum.YesNoCancel, new List<MsBox.Avalonia.Models.ButtonDefinition>(){ new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("38515", "是"), IsDefault = true},
                new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("38516", "否")},
                new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("2", "取消"), IsCancel = true} } },
            { MsBox.Avalonia.Enums.ButtonEnum.YesNoAbort, new List<MsBox.Avalonia.Models.ButtonDefinition>(){ new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("38515", "是"), IsDefault = true},
                new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("38516", "否")},
                new MsBox.Avalonia.Models.ButtonDefinition(){ Name = ResourceControl.LoadResString("87323", "放弃"), IsCancel = true} } },
        };

    /// <summary>
    /// Maps a localized caption back to its result. Every caption used in m_dicButtonType must
    /// appear here, or the lookup in ShowMsg throws.
    /// </summary>
    private static Dictionary<string, MsBox.Avalonia.Enums.ButtonResult> m_dicButtonResult = new Dictionary<string, MsBox.Avalonia.Enums.ButtonResult>()
        {
            { ResourceControl.LoadResString("1", "确定"), MsBox.Avalonia.Enums.ButtonResult.Ok},
            { ResourceControl.LoadResString("38515", "是"), MsBox.Avalonia.Enums.ButtonResult.Yes},
            { ResourceControl.LoadResString("38516", "否"), MsBox.Avalonia.Enums.ButtonResult.No},
            { ResourceControl.LoadResString("87323", "放弃"), MsBox.Avalonia.Enums.ButtonResult.Abort},
            { ResourceControl.LoadResString("2", "取消"), MsBox.Avalonia.Enums.ButtonResult.Cancel},
        };
}
