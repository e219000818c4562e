/*
 * Shows a modal dialog for choosing subsystems. The window builds its own SelAppViewModel, and
 * ShowAndReturn hands it the grid plus the incoming ids and names before showing the dialog. The
 * caller gets back DialogResult once the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    /// <summary>
    /// 子系统设置窗口
    /// </summary>
    public partial class frm_SelApp : frm_Base
    {
        /// <summary>
        /// 初始化页面
        /// </summary>
        public frm_SelApp()
        {
            InitializeComponent(true, true);

            // ShowAndReturn casts DataContext back to SelAppViewModel, so it must not be replaced
            // before that call.
            DataContext = new ViewModels.SelAppViewModel();

            Loaded += (s, e) =>
            {
            };
        }

        /// <summary>
        /// 执行窗口显示
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="appIds"></param>
        /// <param name="appNames"></param>
        public async Task<Public.DialogResult> ShowAndReturn(Window owner, string appIds, string appNames)
        {
            (DataContext as ViewModels.SelAppViewModel).grd = grd;
            (DataContext as ViewModels.SelAppViewModel).Init(appIds, appNames);

            // Awaiting ShowDialog suspends here until the window is closed.
            await ShowDialog(owner);

            // Read only after closing, so it holds whatever result was set while the dialog was
            // open.
            return DialogResult;
        }

        /// <summary>
        /// 执行子窗口内业务
        /// </summary>
        /// <param name="winMessage"></param>
        protected override async void DoOperate(WinMessage winMessage)
        {
        }
    }
}
