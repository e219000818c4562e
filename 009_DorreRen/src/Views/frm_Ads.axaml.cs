/*
 * Avalonia dialog for editing ads through an AdsViewModel. ShowAndReturn gives the grid and a JSON
 * string to the view model, shows the window modally and returns its DialogResult after it closes.
 * Each radio button pair calls one view model method, with the second button passing the negated
 * checked state, and grid selection changes refresh button enablement.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Controls;

namespace DorreRen.Views;

public partial class frm_Ads : frm_Base
{
    public frm_Ads()
    {
        InitializeComponent();

        DataContext = new ViewModels.AdsViewModel();

        this.Loaded += (s, e) =>
        {
            // The grid's selection event bubbles up as a routed event, so the handler is attached
            // with Bubble routing once the window has loaded.
            grd.AddHandler(UC_DataGrid.SelectionChangedEvent, grd_SelectionChangedHandler, RoutingStrategies.Bubble);
        };
    }

    public async Task<Public.DialogResult> ShowAndReturn(Window owner, string json)
    {
        ((ViewModels.AdsViewModel)DataContext).grd = grd;
        ((ViewModels.AdsViewModel)DataContext).Init(json);
        // Init runs first, so the view model holds the grid and JSON data before the window
        // appears.
        await ShowDialog(owner);
        return DialogResult;
    }

    /// <summary>
    /// 窗口使用改变
    /// </summary>
    private void OnWinCheckedChanged(object sender, RoutedEventArgs e)
    {
        ((ViewModels.AdsViewModel)DataContext).WinCheckedChanged(((RadioButton)sender).IsChecked!.Value);
    }

    /// <summary>
    /// 网页使用改变
    /// </summary>
    private void OnWebCheckedChanged(object sender, RoutedEventArgs e)
    {
        ((ViewModels.AdsViewModel)DataContext).WinCheckedChanged(!((RadioButton)sender).IsChecked!.Value);
    }

    /// <summary>
    /// 图文选择
    /// </summary>
    private void OnImgAndTextChecked(object sender, RoutedEventArgs e)
    {
        ((ViewModels.AdsViewModel)DataContext).ImgAndTextCheckedChanged(((RadioButton)sender).IsChecked!.Value);
    }

    /// <summary>
    /// 图片选择
    /// </summary>
    private void OnImgChecked(object sender, RoutedEventArgs e)
    {
        ((ViewModels.AdsViewModel)DataContext).ImgAndTextCheckedChanged(!((RadioButton)sender).IsChecked!.Value);
    }

    /// <summary>
    /// grd选择改变事件
    /// </summary>
    private void grd_SelectionChangedHandler(object sender, SelectionChangedEventArgs e)
    {
        ((ViewModels.AdsViewModel)DataContext).SetBtnEnable();
    }

    protected async override void DoOperate(Messenger.WinMessage winMessage)
    {

    }
}
