/*
 * Dialog window bound to a new SafePwdViewModel. Unchecking the error-limit checkbox also clears
 * AwakeAutomatically on the model, and numeric text boxes are passed through
 * PubHelper.RemoveNonNum on every change. ShowAndReturn shows the dialog modally and returns its
 * DialogResult.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ESBasic;
using ESBasic.Loggers;
using DorreRen.Messenger;
using Avalonia.Interactivity;
using DorreRen.ViewModels;
using Avalonia.Data;
using DorreRen.Public;

namespace DorreRen.Views
{
    public partial class frm_SafePwd : frm_Base
    {
        public frm_SafePwd()
        {
            InitializeComponent();

            DataContext = new SafePwdViewModel();
			
			Loaded += delegate { };
        }

		
		private void OnErrTimesAllowedCheckedChanged(object sender, RoutedEventArgs e)
        {
			// Only unchecking clears AwakeAutomatically; checking the box leaves the model's flag
			// as it was.
			if(!((CheckBox)sender).IsChecked.Value)
			{
				((SafePwdViewModel)DataContext).SafePwdModel.AwakeAutomatically = false;
			}
        }
		
		private void OnNumTextBoxChanged(object sender, TextChangedEventArgs e)
        {
			var tb= (TextBox)sender;
			tb.Text=PubHelper.RemoveNonNum( tb.Text);
        }

        public new async Task<DialogResult> ShowAndReturn(Window owner)
        {
            // The awaited ShowDialog finishes only when the window closes, so DialogResult is read
            // after the user has chosen.
            await this.ShowDialog(owner);
            return this.DialogResult;
        }

        protected override async void DoOperate(WinMessage winMessage)
        {

        }
    }
}
