/*
 * Modal window bound to a new ESBIViewModel, whose text handler rewrites a box's text through
 * PubHelper.RemoveNonNum and which hands its DialogResult back to the caller once closed.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;

namespace DorreRen.Views
{
    public partial class frm_ESBI : frm_Base
    {
        public frm_ESBI()
        {
            InitializeComponent();
            this.DataContext = new ESBIViewModel();
            this.Loaded += delegate
            {
            };
        }

        /// <summary>
        /// The result is read only after ShowDialog completes, so it holds whatever DialogResult
        /// the window set before closing.
        /// </summary>
        public async Task<DorreRen.Public.DialogResult> ShowAndReturn(Window owner)
        {
            await ShowDialog(owner);
            return DialogResult;
        }
        private void OnNumTextBoxChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            textBox.Text = PubHelper.RemoveNonNum(textBox.Text);
        }

        protected override async void DoOperate(WinMessage winMessage)
        {
        }

    }
}
