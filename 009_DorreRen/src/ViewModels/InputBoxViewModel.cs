/*
 * Backs a simple input dialog. Init sets the title, prompt, cancel option and password masking. Ok
 * and Cancel only send window messages, and the entered text stays in Input.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Messenger;
using MsBox.Avalonia.Enums;
using System.Diagnostics.CodeAnalysis;

namespace DorreRen.ViewModels
{
    public partial class InputBoxViewModel : ViewModelBase
    {
        [ObservableProperty]
        [NotNull]
        private string? _Title;
        [ObservableProperty]
        [NotNull]
        private string? _Prompt;
        [ObservableProperty]
        [NotNull]
        private string? _Input;
        /// <summary>
        /// True hides the cancel button.
        /// </summary>
        [ObservableProperty]
        private bool _NoCancel;        //是否显示【取消】按钮
        [ObservableProperty]
        [NotNull]
        private string? _PasswordChar;

        public InputBoxViewModel()
        { }

        /// <summary>
        /// PasswordChar is set to "*" only for password input, and otherwise keeps its default.
        /// </summary>
        public void Init(string prompt, string title, bool isPwd = false, bool noCancel = false)
        {
            Title = title;
            Prompt = prompt;
            NoCancel = noCancel;
            if (isPwd)
            {
                PasswordChar = "*";
            }
        }

        [RelayCommand]
        private void Ok()
        {
            SendWinMessageOk();
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

    }
}
