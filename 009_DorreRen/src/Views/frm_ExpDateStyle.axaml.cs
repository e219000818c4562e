/*
 * Modal dialog whose view model is created in the constructor and initialised just before it is
 * shown over an owner window; the caller awaits it and receives its DialogResult.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;

namespace DorreRen.Views
{
    public partial class frm_ExpDateStyle : frm_Base
    {
        public frm_ExpDateStyle()
        {
            InitializeComponent();
            this.DataContext = new ExpDateStyleViewModel();
            Loaded += (s, e) => { };
        }

        public async Task<DorreRen.Public.DialogResult> ShowAndReturn(Avalonia.Controls.Window owner)
        {
            ((ExpDateStyleViewModel)this.DataContext).Init();

            // ShowDialog's task completes only when the window closes, so the DialogResult
            // returned next reflects the user's final choice.
            await this.ShowDialog(owner);

            return this.DialogResult;
        }

        protected override async void DoOperate(DorreRen.Messenger.WinMessage winMessage)
        {
        }
    }
}
