/*
 * Opens a modal dialog whose view model receives the window's grid, a caller-supplied string
 * dictionary and a platform id, then returns the dialog's result once the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_SmsTmp : frm_Base
    {
        /// <summary>
        /// Reads through the view model, so it throws if DataContext has been replaced by another
        /// type.
        /// </summary>
        public Dictionary<string, string> Tmps => (DataContext as SmsTmpViewModel).Tmps;

        public frm_SmsTmp()
        {
            this.InitializeComponent();
            DataContext = new SmsTmpViewModel();
            Loaded += delegate (object? s, RoutedEventArgs e)
            {
            };
        }
        public async Task<DialogResult> ShowAndReturn(Window owner, Dictionary<string, string> tmps, int platformId)
        {
            (DataContext as SmsTmpViewModel).grd = grd;
            (DataContext as SmsTmpViewModel).Init(tmps, platformId);
            // DialogResult is read only after ShowDialog completes, so it reflects how the window
            // was closed.
            await ShowDialog(owner);
            return DialogResult;
        }

        protected override async void DoOperate(WinMessage winMessage)
        {

        }
    }
}
