/*
 * A modal waiting dialog that hands a WaitingModel to the view model made in the constructor,
 * fills in a default message when none is given, and runs the view model's timer only while the
 * dialog is open.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DorreRen.Messenger;
using System;
using System.Threading.Tasks;
using DorreRen.Models;
using DorreRen.ViewModels;

namespace DorreRen.Views
{
    public partial class frm_Waiting : frm_Base
    {
        public frm_Waiting()
        {
            InitializeComponent();
            this.DataContext = new WaitingViewModel();
        }

        public async Task<Public.DialogResult> ShowAndReturn(Window owner, WaitingModel waiting)
        {
            ((WaitingViewModel)this.DataContext).WaitingModel = waiting;
            // A null or empty Msg is overwritten on the caller's model itself, using the resource
            // string or its fallback text.
            if (String.IsNullOrEmpty(((WaitingViewModel)this.DataContext).WaitingModel.Msg))
                ((WaitingViewModel)this.DataContext).WaitingModel.Msg = ResourceControl.LoadResString("R52857", "正在执行, 请稍后...");
            ((WaitingViewModel)this.DataContext).StartTimer();
            // StopTimer runs only after the dialog closes, and the result returned is the one set
            // while it was open.
            await this.ShowDialog(owner);
            ((WaitingViewModel)this.DataContext).StopTimer();
            return this.DialogResult;
        }

        protected override void DoOperate(WinMessage winMessage)
        {

        }
    }
}
