/*
 * A modal dialog for HTML content. ShowAndReturn hands the HTML to this window's WebViewViewModel
 * through Init, opens the window over the owner, and returns the dialog result once it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Public;

using System;
using System.Threading.Tasks;
using DorreRen.Models;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using Avalonia.Threading;

namespace DorreRen.Views;

public partial class frm_WebView : frm_Base
{
    #region 构造函数

    public frm_WebView()
    {
        InitializeComponent();
        this.DataContext = new WebViewViewModel();

        this.Loaded += (s, e) =>
        {
        };
    }

    #endregion

    #region 公开方法

    /// <summary>
    /// 显示并返回
    /// </summary>
    public async Task<DialogResult> ShowAndReturn(Window owner, string html)
    {
        (this.DataContext as WebViewViewModel).Init(html);
        // Init is called before this line, so the view model has been given the HTML before the
        // window opens.
        await this.ShowDialog(owner);
        return DialogResult;
    }

    #endregion

    #region 重载方法

    protected override async void DoOperate(WinMessage winMessage)
    {
    }

    #endregion
}
