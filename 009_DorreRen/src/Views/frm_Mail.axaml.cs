/*
 * Code-behind for a modal dialog window whose state lives in a MailViewModel. The caller awaits
 * ShowAndReturn to get the result once the window closes. Text-box edits are filtered through
 * PubHelper.RemoveNonNum, and selection changes are passed on to the view model. Incoming messages
 * cause no action.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using DorreRen.Views;
using DorreRen.Public;


namespace DorreRen.Views;

public partial class frm_Mail : frm_Base
{
    public frm_Mail()
    {
        InitializeComponent();
        // OnSelectionChanged casts DataContext to MailViewModel, so another type here would make
        // that cast throw.
        this.DataContext = new MailViewModel();
        Loaded += (s, e) =>
        {
        };
    }

    /// <summary>
    /// 显示窗体获取选择结果
    /// </summary>
    /// <param name="owner"></param>
    /// <returns></returns>
    public async Task<DialogResult> ShowAndReturn(Window owner)
    {
        // ShowDialog completes only when the window closes, so DialogResult is read after closing.
        await ShowDialog(owner);
        return this.DialogResult;
    }

    /// <summary>
    ///  数字输入框内容变化检测
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnNumTextBoxChanged(object? sender, TextChangedEventArgs e)
    {
        TextBox t = (TextBox)sender;
        // Assigning Text can raise TextChanged again, re-entering this handler with the filtered
        // text.
        t.Text = PubHelper.RemoveNonNum(t.Text);
    }
    /// <summary>
    /// 验证方式文字选择变化
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ((MailViewModel)this.DataContext!).SelectionChanged();
    }

    /// <summary>
    /// 消息处理
    /// </summary>
    /// <param name="winMessage"></param>
    protected override async void DoOperate(WinMessage winMessage)
    {
        // A zero delay completes at once, so any WinMessage passes with no effect.
        await Task.Delay(0);
    }
}
