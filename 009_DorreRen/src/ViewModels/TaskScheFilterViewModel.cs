/*
 * Dialog view model that edits a filter for scheduled tasks. Init fills the task-type and state
 * combo lists and selects the entries that match an incoming filter. Ok copies the dialog's
 * choices into the public Filter and closes with an OK result. Cancel closes without touching
 * Filter. The ShowAll option writes the same "no limit" values that Init treats as unset: minimum
 * dates, the all-types entry and state -1.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DorreRen.ViewModels;

public partial class TaskScheFilterViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _ShowAll = false;
    [ObservableProperty]
    private DateTime _StartDate = DateTime.Now.Date;
    [ObservableProperty]
    private DateTime _EndDate = DateTime.Now.Date;
    [ObservableProperty]
    private ObservableCollection<ComboBoxKeyValue> _TaskTypeList=new ObservableCollection<ComboBoxKeyValue>();
    [ObservableProperty]
    private ComboBoxKeyValue? _TaskTypeListSelected;
    [ObservableProperty]
    private ObservableCollection<ComboBoxKeyValue> _StateList= new ObservableCollection<ComboBoxKeyValue>();
    [ObservableProperty]
    private ComboBoxKeyValue? _StateListSelected;

    /// <summary>
    /// Receives the chosen values when Ok runs; Init reads its input from a separate filter object
    /// and does not write to this one.
    /// </summary>
    public CESType_FilterTaskSche Filter=new CESType_FilterTaskSche();


    public TaskScheFilterViewModel()
    {

    }
    /// <summary>
    /// Every call adds the entries again, so Init is expected to run once for each dialog.
    /// </summary>
    public void Init(CESType_FilterTaskSche filter)
    {
        TaskTypeList.Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString(70702, "全部")));
        TaskTypeList.Add(new ComboBoxKeyValue(2, ResourceControl.LoadResString(52878, "自动备份")));
        TaskTypeList.Add(new ComboBoxKeyValue(3, ResourceControl.LoadResString(52877, "定时填报")));
        TaskTypeList.Add(new ComboBoxKeyValue(4, ResourceControl.LoadResString(52879, "删除数据")));
        TaskTypeList.Add(new ComboBoxKeyValue(5, ResourceControl.LoadResString(52880, "查询预警")));
        TaskTypeList.Add(new ComboBoxKeyValue(6, ResourceControl.LoadResString(52884, "Ldap用户同步")));
        TaskTypeList.Add(new ComboBoxKeyValue(7, ResourceControl.LoadResString(52885, "应用同步")));
        TaskTypeList.Add(new ComboBoxKeyValue(8, ResourceControl.LoadResString(70703, "工作流到期提交")));
        TaskTypeList.Add(new ComboBoxKeyValue(10, ResourceControl.LoadResString(52859, "智能提醒")));
        TaskTypeList.Add(new ComboBoxKeyValue(11, ResourceControl.LoadResString("R70704", "重存表单")));
        TaskTypeList.Add(new ComboBoxKeyValue(12, ResourceControl.LoadResString("R70705", "初始化数据")));
        TaskTypeList.Add(new ComboBoxKeyValue(13, ResourceControl.LoadResString("R70706", "修复数据")));
        TaskTypeList.Add(new ComboBoxKeyValue(14, ResourceControl.LoadResString("R87338", "日志备份")));
        // A task type that is not in the list falls back to the first entry, "all".
        TaskTypeListSelected = TaskTypeList.FirstOrDefault(x => x.key is int k && k == (int)filter.TaskType) ?? TaskTypeList[0];

        StateList.Add(new ComboBoxKeyValue(-1, ResourceControl.LoadResString(70702, "全部")));
        StateList.Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString(52872, "待执行")));
        StateList.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString(52871, "执行完毕")));
        // The state list order makes index equal state plus one: -1 selects "all" at index 0, 0
        // selects index 1 and 1 selects index 2.
        StateListSelected = StateList[filter.State+1];

        // A minimum date means no limit, and the date then stays today's.
        if (filter.StartDate != DateTime.MinValue)
            StartDate = filter.StartDate;

        if (filter.EndDate != DateTime.MinValue)
            EndDate = filter.EndDate;
    }

    [RelayCommand]
    internal void Ok()
    {
        try
        {
            if (ShowAll == false)
            {
                // Only the date part is stored, so any time of day is dropped.
                Filter.StartDate = this.StartDate.Date;
                Filter.EndDate = this.EndDate.Date;

                Filter.TaskType = (CESEnum_AutoTaskType)TaskTypeListSelected.key;
                // The state key is parsed back from its text form, so "-1" becomes the all-states
                // value.
                Filter.State = int.Parse(StateListSelected.key.ToString());
            }
            else
            {
                Filter.StartDate = DateTime.MinValue;
                Filter.EndDate = DateTime.MinValue;

                Filter.TaskType = CESEnum_AutoTaskType.eAutoTask_All;
                Filter.State = -1;
            }

            this.SendWinMessageOk("");
        }
        catch (Exception ex)
        {
            this.ShowErrorMessage(ex.Message);
        }
    }
    [RelayCommand]
    private void Cancel()
    {
        this.SendWinMessageCancel();
    }
}
