/*
 * Code-behind for a modal import dialog that builds its view model, hands it the grid once loaded,
 * and forwards source-selection changes to it.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using DorreRen.ViewModels;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_ImportDept : frm_Base
    {
        public frm_ImportDept()
        {
            InitializeComponent();
            this.DataContext = new ImportDeptViewModel();
            // The grid is assigned before Init runs, and only after Loaded, so Init sees a ready
            // control.
            this.Loaded += (s, e) =>
            {
                (DataContext as ImportDeptViewModel).grd = grd;
                (DataContext as ImportDeptViewModel).Init();
            };
        }

        /// <summary>
        /// Returns DialogResult only after the modal dialog closes.
        /// </summary>
        public async Task<Public.DialogResult> ShowAndReturn(Window owner)
        {
            await this.ShowDialog(owner);
            return DialogResult;
        }

        private void OnImportSrcChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as ImportDeptViewModel).ImportSrcChanged();
        }

        protected override async void DoOperate(Messenger.WinMessage winMessage)
        {
        }

    }
}
