/*
 * A modal dialog for editing AI model parameters. The constructor binds a fresh view model, and
 * ShowAndReturn loads the entry for the given id, shows the window over its owner and returns the
 * result once it closes. Handlers pass name selections and typed names to the view model and
 * toggle masking of the API key.
 */
using Avalonia.Controls;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Messenger;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DorreRen.Views
{
    public partial class frm_AiModelParam : frm_Base
    {
        public frm_AiModelParam()
        {
            InitializeComponent();
            DataContext = new AiModelParamViewModel();
            this.Loaded += (s, e) => { };
        }

        /// <summary>
        /// Init runs before ShowDialog so the fields are filled when the window first appears. The
        /// await resumes only after the window closes, so DialogResult is the closing value.
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Window owner, string id)
        {
            ((AiModelParamViewModel)DataContext).Init(id);
            await this.ShowDialog(owner);
            return DialogResult;
        }

        private void OnPlaintextClick(object sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint((Image)sender);
            // Only a left-button press toggles. Other buttons do nothing.
            if (point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
            {
                // A PasswordChar of '\0' shows the key as plain text. Each click switches between
                // that and '*'.
                txtApiKey.PasswordChar = txtApiKey.PasswordChar == '\0' ? '*' : '\0';
            }
        }

        private void OnNameSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((AiModelParamViewModel)DataContext).NameSelectionChanged();
        }

        private void OnComboBoxInputLostFocus(object? sender, RoutedEventArgs e)
        {
            // 失去焦点时，将输入框的值添加到name_list中
            ((AiModelParamViewModel)DataContext).AddNameList(((TextBox)sender!).Text);
        }

        protected override async void DoOperate(WinMessage winMessage)
        {            
        }
    }
}
