using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using ESBasic.Loggers;
using DorreRen.Models;
using DorreRen.ViewModels;
using DorreRen.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.ViewModels;
using NPOI.POIFS.Crypt;
using System;

namespace DorreRen.Messenger
{
    /// <summary>
    /// 窗口之间的通讯消息
    /// </summary>
    public class WinMessage 
    {
        /// <summary>
        /// 指令发送者
        /// </summary>
        public WeakReference Sender { get; set; }

        /// <summary>
        /// 指令类型
        /// </summary>
        public CESEnum_WinMessageCommand Command { get; set; }

        /// <summary>
        /// 消息数据。
        /// </summary>
        public object Data { get; set; }
    }
}
