/*
 * Main packing window: the parameterized constructor builds its view model from the parsed
 * arguments, passing the window itself in, and tells that view model when the window has opened.
 */
using Avalonia.Controls;
using DorreRen.ViewModels;
using DorreRen.Messenger;
using DorreRen.Views;
using System;

namespace DorreRen
{
    public partial class frmSys_PackDB : frm_Base
    {
        public frmSys_PackDB()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The Opened handler is attached only here, so a window made with the parameterless
        /// constructor never notifies a view model.
        /// </summary>
        public frmSys_PackDB(string version, int upg, string appNames) : this()
        {
            var vm = new frmSys_PackDBViewModel(version, upg, appNames, this);
            DataContext = vm;
            Opened += Window_Opened;
        }

        protected override void DoOperate(WinMessage winMessage)
        {

        }
        private void Window_Opened(object? sender, EventArgs e)
        {
            if (DataContext is frmSys_PackDBViewModel vm)
            {
                vm.OnWindowOpened();
            }
        }
    }
}
