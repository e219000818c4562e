/*
 * Loads the run history of one task into a grid: Init stores the task id and name, asks the log
 * repository for that task's history over the global connection, converts the result to a table
 * and gives it to grd. grd must be assigned before Init runs.
 */
using Avalonia.Platform.Storage;
using CLDBCommon;
using CommunityToolkit.Mvvm.ComponentModel;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia.Enums;
using System.Diagnostics.CodeAnalysis;

namespace DorreRen.ViewModels;

public partial class TaskHisViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _TaskName;

    public UC_DataGrid grd;
    private int m_iTaskId = 0;

    public TaskHisViewModel()
    {

    }
    public void Init(int taskId, string taskName)
    {
        m_iTaskId = taskId;
        TaskName = taskName;

        // With no task name the query is skipped and the grid is left as it is.
        if (string.IsNullOrEmpty(taskName))
            return;

        var oRepo = new ESSysLogRepo();
        oRepo.Connect(Global.g_connState, "", "");
        var oRs = oRepo.GetTaskHis(m_iTaskId, true);
        // A null result means the query failed, and the repository's error text is shown.
        if (oRs == null)
        {
            ShowErrorMessage(oRepo.ErrDescription, "", MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
            return;
        }
        // With no rows the grid keeps whatever data it already had.
        if (oRs.rowCount == 0)
            return;
        var dt = TransData.TransRs(oRs);
        if (dt != null)
            grd.SetDataSource(dt);
    }
}
