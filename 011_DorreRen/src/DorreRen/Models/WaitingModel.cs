/*
 * Observable state for a waiting window, holding the message text, whether to show the time, and
 * the time text; frm_Base copies only Msg into an open waiting window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Messenger;

namespace DorreRen.Models;

public partial class WaitingModel : BaseModel
{
    [ObservableProperty]
    private string _Msg = "";

    [ObservableProperty]
    private bool _ShowTime = false;

    [ObservableProperty]
    private string _TimeStr = "";
}
