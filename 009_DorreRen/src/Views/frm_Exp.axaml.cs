/*
 * A modal dialog for editing an expression, with the work done by ExpViewModel. ShowAndReturn sets
 * the dialog up: it attaches the tree view event handlers, passes the tree views and text box to
 * the view model, and calls Init with the caller's arguments. It then shows the window. Each event
 * handler forwards its event to the view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using DorreRen.ViewModels;
using System;
using System.Threading.Tasks;
using DorreRen.Public;
using DorreRen.Messenger;
using DorreRen.Models;

namespace DorreRen.Views
{
    public partial class frm_Exp : frm_Base
    {
        #region 构造函数
        public frm_Exp()
        {
            this.InitializeComponent();

            // Every handler casts DataContext back to ExpViewModel, so this assignment must stay
            // in place for them to work.
            DataContext = new ExpViewModel();
            this.Loaded += (s, e) =>
            {

            };
        }
        #endregion

        #region 外部调用
        public async Task<DialogResult> ShowAndReturn(
            Window owner,
            string exp,
            bool expIsFld,
            Enum_ExpDataType expType,
            string sourceTables,
            string db,
            Enum_esExpUseFor useFor = Enum_esExpUseFor.GetDistcitVals,
            Enum_ExpDataType typeRequried = Enum_ExpDataType.All,
            string hostRtId = "")
        {
            // Handlers are added here, not in the constructor, so events reach the view model only
            // after ShowAndReturn has run.
            this.tvType.AddHandler(UC_TreeView.SelectionChangedEvent, tvType_SelectionChangedHandler, RoutingStrategies.Bubble);
            this.tvOption.AddHandler(UC_TreeView.SelectionChangedEvent, tvOption_SelectionChangedHandler, RoutingStrategies.Bubble);
            this.tvOption.AddHandler(UC_TreeView.DoubleTappedEvent, tvOption_DoubleTappedHandler, RoutingStrategies.Bubble);
            (this.DataContext as ExpViewModel).tvType = this.tvType;
            (this.DataContext as ExpViewModel).tvOption = this.tvOption;
            (this.DataContext as ExpViewModel).txtExp = this.txtExp;
            (this.DataContext as ExpViewModel).Init(exp, expIsFld, expType, sourceTables, db, useFor, typeRequried, hostRtId);
            // Waits until the window closes, then returns the DialogResult held by the base
            // window.
            await base.ShowDialog(owner); // 模态弹窗
            return base.DialogResult;
        }
        /// <summary>
        /// Only the first added node is used, and its Key is forwarded.
        /// </summary>
        private void tvType_SelectionChangedHandler(object sender, SelectionChangedEventArgs e)
        {
            (this.DataContext as ExpViewModel).TvTypeSelectionChanged((e.AddedItems[0] as TreeNode).Key);
        }
        /// <summary>
        /// The option tree forwards the node's NodeName, not its Key.
        /// </summary>
        private void tvOption_SelectionChangedHandler(object sender, SelectionChangedEventArgs e)
        {
            (this.DataContext as ExpViewModel).TvOptionSelectionChanged((e.AddedItems[0] as TreeNode).NodeName);
        }
        private void tvOption_DoubleTappedHandler(object sender, TappedEventArgs e)
        {
            (this.DataContext as ExpViewModel).TvOptionDoubleTapped();
        }
        /// <summary>
        /// Any change to the expression text enables the OK button.
        /// </summary>
        private void OnExpTextChanged(object sender, TextChangedEventArgs e)
        {
            (this.DataContext as ExpViewModel).ExpModel.OkEnabled = true;
        }
        #endregion

        /// <summary>
        /// Incoming window messages are ignored.
        /// </summary>
        protected override async void DoOperate(WinMessage winMessage)
        {
        }
    }
}
