/*
 * Observable state for a waiting display: message text, whether time is shown, and the time text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class WaitingModel : BaseModel
    {
        [ObservableProperty]
        string _Msg = "";
        [ObservableProperty]
        bool _ShowTime = false;
        [ObservableProperty]
        string _TimeStr = "";
    }
}
