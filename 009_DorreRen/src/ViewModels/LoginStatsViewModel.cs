/*
 * Drives an online-users chart for one application and one day. A DispatcherTimer created in the
 * constructor redraws every 10 seconds. ShowChart turns the timer off while it loads and back on
 * at the end, and VisibleChanged stops it when the view hides. Each redraw opens fresh
 * repositories, reads the day's session counts and the current login count for the selected
 * application id, and replaces the whole PlotModel. Selection changes, date changes and the
 * refresh command all redraw without the day rollover that timer ticks apply.
 */
using Avalonia.Data;
using Avalonia.Threading;
using MsBox.Avalonia.Enums;
using NPOI.OpenXmlFormats.Dml;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using static System.Formats.Asn1.AsnWriter;
using Avalonia.Media.Imaging;

namespace DorreRen.ViewModels
{
    public partial class LoginStatsViewModel: ViewModelBase
    {
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue>  _AppSource = new ObservableCollection<ComboBoxKeyValue>();
        [ObservableProperty]
        private ComboBoxKeyValue _AppSelected;
        [ObservableProperty]
        private DateTime _CurrDate = DateTime.Now.Date;
        [ObservableProperty]
        private string _NowUserNum;

        private ESLoginStatses m_oList = new ESLoginStatses();
        // 画曲线
        [ObservableProperty]
        private PlotModel _Plot;

        // 定时改chart
        private DispatcherTimer Timer;

        public LoginStatsViewModel():base()
        {
            // Start enables the timer, so ticks begin before VisibleChanged has loaded any
            // application; until then ShowChart returns early because AppSource is empty.
            if(Timer==null)
            {
                Timer = new DispatcherTimer();
                Timer.Interval = TimeSpan.FromSeconds((10));
                Timer.IsEnabled = false;
                Timer.Tick += (s, e) =>
                {
                    ShowChart(true);
                };
                Timer.Start();
            }
        }

        public void VisibleChanged(bool visible)
        {
            // Stopped on every visibility change; when the view is visible, ShowChart turns it
            // back on after redrawing, so a hidden view stops polling.
            Timer.IsEnabled = false;
            if (visible == false)
            {
                return;
            }
            InitCbo();
            ShowChart(true);
        }

        private void InitCbo()
        {
            AppSource.Clear();
            ESApplicationRepo oRepo = new ESApplicationRepo();
            oRepo.Connect(Global.g_connState, "ESSystem");
            cESApplications lst = oRepo.GetList();
            if (oRepo.ErrNumber != 0)
            {
                ShowErrorMessage(oRepo.ErrDescription);
                return;
            }
            for (int i = 0; i < lst.Count; i++)
            {
                // The key is the numeric application id, which both repository queries parse with
                // int.Parse.
                AppSource.Add(new ComboBoxKeyValue(lst[i].AppId,lst[i].AppName));
            }
            if (AppSource.Count > 0)
            {
                AppSelected = AppSource[0];
            }

        }

        public void ShowChart(bool tickByTimer = false)
        {
            // Returns before touching the timer, so with no applications a running timer keeps
            // ticking and a stopped one stays stopped.
            if(AppSource.Count==0)
            {
                return;
            }
            // 关掉Timer,否则执行太久，下个timertick过来时数据还没显示完。
            Timer.IsEnabled = false;
            if (tickByTimer)
            {
                // Only timer ticks roll the date forward: if CurrDate is yesterday or any earlier
                // day, a tick moves it to today, so a past date the user picked is replaced on the
                // next tick.
                if (System.DateTime.Now.Date > CurrDate)
                {//跨天
                    CurrDate = System.DateTime.Now.Date;
                }
            }
            ESLoginStatses lst = GetLoginStats();
            int userNum = GetLoginNumber();
            UpdateChart(lst);
            NowUserNum = DateTime.Now.ToLongTimeString() + "  " + ResourceExternal.ErrMsg(ResourceControl.LoadResString(52892, "当前在线人数 @"),userNum);
            // Re-enabled only after the queries and the chart rebuild finish, so a tick cannot
            // start while a redraw is still running.
            Timer.IsEnabled = true;
        }

        private int GetLoginNumber()
        {
            ESLoginStatsRepo oRepo = new ESLoginStatsRepo();
            oRepo.Connect(DorreRen.Public.Global.g_connState, "");
            // Opens a new repository on the global connection for every call.
            return oRepo.GetLoginNumber(int.Parse(AppSelected.key.ToString()));
            
        }

        private ESLoginStatses GetLoginStats()
        {
            ESLoginStatses lst = new ESLoginStatses();
            ESLoginStatsRepo oRepo = new ESLoginStatsRepo();
            oRepo.Connect(DorreRen.Public.Global.g_connState, "");
            return oRepo.GetList(int.Parse(AppSelected.key.ToString()), this.CurrDate);
            
        }

        /// <summary>
        /// Builds a new model on every call instead of editing the old one; assigning Plot raises
        /// the change notification the view binds to.
        /// </summary>
        private void UpdateChart(ESLoginStatses statses)
        {
            // 先清空
            PlotModel model = new PlotModel { Title = ResourceControl.LoadResString(52888, "在线人数") };
            // 定义横坐标
            DateTimeAxis axis = new DateTimeAxis()
            {
                Position = AxisPosition.Bottom,
                StringFormat = "HH:mm",
                IntervalType = DateTimeIntervalType.Hours
            };
            model.Axes.Add(axis);
            // 定义纵坐标
            LinearAxis linearAxis = new LinearAxis()
            {
                Position = AxisPosition.Left,
                Minimum = 0,
                MajorGridlineStyle = LineStyle.Solid
            };
            model.Axes.Add(linearAxis);
            // 两个坐标已定义

            OxyPlot.Series.LineSeries o = new OxyPlot.Series.LineSeries();
            o.Title = "series 1";
            o.MarkerType = MarkerType.Circle;
            o.Color = OxyPlot.OxyColors.Blue;
            List<DataPoint> items = new List<DataPoint>();
            foreach (var v in statses)
            {
                items.Add(new DataPoint(DateTimeAxis.ToDouble(v.LogTime), v.SesNumber));
            }
            o.ItemsSource = items;
            model.Series.Add(o);
            this.Plot = model;
            Plot.InvalidatePlot(true);
        }

        /// <summary>
        /// Redraws without day rollover, so the currently chosen date stays in effect.
        /// </summary>
        public void AppChanged()
        {
            this.ShowChart(false);
        }
        public void CurrDateChange()
        {
            ShowChart(false);
        }
        [RelayCommand]
        private void Refresh()
        {
            ShowChart(false);
        }
    }
}
