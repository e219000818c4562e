/*
 * A modal dialog that creates its own HomeInfoViewModel and initialises it once the window has
 * loaded; ShowAndReturn awaits the dialog and then returns DialogResult. Whenever a fiscal-period
 * dropdown changes, the four selected values are joined into a sample date, and a label shows when
 * fiscal year 2013 starts and the span of its second fiscal month.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MsBox.Avalonia;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.ViewModels;
using MsBox.Avalonia.Views;

using CommunityToolkit.Mvvm.Messaging;

using DorreRen;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using DorreRen.Views;
using DorreRen.Public;

namespace DorreRen.Views;

public partial class frm_HomeInfo : frm_Base
{
    public frm_HomeInfo()
    {
        InitializeComponent();

        this.DataContext = new HomeInfoViewModel();
        // Init is not called in the constructor; it runs each time the Loaded event fires.
        this.Loaded += (s, e) =>
        {
            (this.DataContext as HomeInfoViewModel).Init();
        };
    }

    public async Task<DialogResult> ShowAndReturn(Window owner)
    {
        // 弹窗
        await ShowDialog(owner);

        // 返回值
        return DialogResult;
    }

    #region 年度月份

    /// <summary>
    /// 年度月份下拉修改
    /// </summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        this.SetPropm();
    }

    private void SetPropm()
    {
        // If any of the four selections is null, the method returns and the label keeps its
        // previous text.
        if ((this.DataContext as HomeInfoViewModel).HomeInfoModel.AcctDayListSelected == null)
        {
            return;
        }
        if ((this.DataContext as HomeInfoViewModel).HomeInfoModel.AcctMonthListSelected == null)
        {
            return;
        }
        if ((this.DataContext as HomeInfoViewModel).HomeInfoModel.AcctMonthTypeListSelected == null)
        {
            return;
        }

        if ((this.DataContext as HomeInfoViewModel).HomeInfoModel.AcctTimeListSelected == null)
        {
            return;
        }

        string strAcctMonthTypeList = (this.DataContext as HomeInfoViewModel).HomeInfoModel.AcctMonthTypeListSelected.value.ToString();

        string strAcctMonthList = (this.DataContext as HomeInfoViewModel).HomeInfoModel.AcctMonthListSelected.value.ToString();
        string strAcctDayList = (this.DataContext as HomeInfoViewModel).HomeInfoModel.AcctDayListSelected.value.ToString();
        string strAcctTimeList = (this.DataContext as HomeInfoViewModel).HomeInfoModel.AcctTimeListSelected.value.ToString();

        string zgStrDate = "2013";
        string sygStrDate = "2012";
        // When the month-type value equals resource string 1331, the sample year is 2013; any
        // other value uses 2012, the year before.
        string dqStrDate = strAcctMonthTypeList == ResourceControl.LoadResString(1331, "当年") ? zgStrDate : sygStrDate;
        // 财年开始年月日时
        string strPropm = dqStrDate + "-" + strAcctMonthList + "-" + strAcctDayList + " " + strAcctTimeList;

        // Example: year 2013, month 4, day 1, time 08:00 gives 2013-04-01 08:00:00. One month
        // later gives "2013-5-1 08:00:00". A further month minus one second gives "2013-6-1
        // 7:59:59". Convert.ToDateTime throws if the combined text is not a valid date, such as
        // day 30 in month 2.
        DateTime dtAA = Convert.ToDateTime(dqStrDate + "-" + strAcctMonthList + "-" + strAcctDayList + " " + strAcctTimeList + ":00");
        DateTime dtBB = dtAA.AddMonths(1);
        string dtBB1 = dtBB.Year.ToString() + "-" + dtBB.Month.ToString() + "-" + dtBB.Day.ToString() + " " + strAcctTimeList + ":00";
        dtBB = dtBB.AddMonths(1);
        dtBB = dtBB.AddSeconds(-1);
        string dtBB2 = dtBB.Year.ToString() + "-" + dtBB.Month.ToString() + "-" + dtBB.Day.ToString() + " " + dtBB.Hour.ToString() + ":" + dtBB.Minute.ToString() + ":" + dtBB.Second.ToString();

        // The three strings go in order with the template from resource 1336, which has three @
        // marks: fiscal year start, second month start and second month end.
        this.lblPropm.Text = ResourceControl.GetErrMsg(ResourceControl.LoadResString(1336, "按上述设置，2013年财务年度从 @ 开始。\r\n2013年第2个财务月为从 @ 至 @ 。"), new string[]{strPropm, dtBB1, dtBB2 });
    }
    #endregion

    #region 消息处理
    protected override async void DoOperate(WinMessage winMessage)
    {

    }
    #endregion
}
