/*
 * Holds bindable state for a waiting display; the toolkit generates change-notifying properties
 * Msg, ShowTime and TimeStr from these fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using DorreRen.Messenger;
using OxyPlot;

namespace DorreRen.Models
{
    public partial class WaitingModel : BaseModel
    {
        /// <summary>
        /// Message text, empty until a caller assigns it.
        /// </summary>
        [ObservableProperty]
        string _Msg = "";

        /// <summary>
        /// 是否显示计时
        /// </summary>
        [ObservableProperty]
        bool _ShowTime = false;
        /// <summary>
        /// Time text, empty by default.
        /// </summary>
        [ObservableProperty]
        string _TimeStr = "";


    }
}
