/*
 * Holds bindable state for editing an expression with a comment, its text selection range, an
 * option visibility flag and an OK enable flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class ExpModel:BaseModel
    {
        [ObservableProperty]
        private bool _TvOptionVisible;

        /// <summary>
        /// Both selection bounds default to 0, an empty range at the start.
        /// </summary>
        [ObservableProperty]
        private int _ExpSelectionStart;

        [ObservableProperty]
        private int _ExpSelectionEnd;

        [ObservableProperty]
        private string _Comment = "";

        [ObservableProperty]
        private string _Exp = "";

        [ObservableProperty]
        private bool _OkEnabled = true;
    }
}
