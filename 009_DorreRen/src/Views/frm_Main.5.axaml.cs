/*
 * Deletes the selected entries of the main grid after asking the user to confirm, and picks the
 * deletion path from the view model's current grid type. The view reads ids and titles from the
 * grid, shows prompts and the password check, and then calls the MainViewModel method for that
 * grid type to do the deletion. App, task and task-log deletions act on the current row only. SMS
 * and mail deletions collect the id of every checked row. Any exception ends in an error message
 * box.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorreRen.Public;
using System;
using Avalonia;
using Avalonia.Controls.Shapes;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using System.Timers;
using DorreRen.Messenger;
using Avalonia.Interactivity;
using Avalonia.Animation;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Platform.Storage;
using DorreRen.ViewModels;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace DorreRen.Views;

public partial class frm_Main : frm_Base
{
    /// <summary>
    /// Because the method is async void, no caller can await it, so every failure is caught inside
    /// and shown instead of being passed up.
    /// </summary>
    private async void DeleteItemAsync()
    {
        try
        {
            // Both guards apply to every grid type, so the SMS and mail branches need a current
            // row too, even though they delete checked rows.
            if (grd.RowCount <= 0)
                return;
            if (grd.CurrentRowIndex == -1)
                return;

            // A non-empty name from the view model triggers a general confirmation. An empty name
            // skips straight to the type-specific handling. Declining records a cancel entry under
            // that name.
            var Del = ((MainViewModel)this.DataContext).GetDelName();
            if (!string.IsNullOrEmpty(Del))
            {
                var Ret = await ShowConfirmMessage(ResourceControl.GetErrMsg(52756, Del), "", ButtonEnum.YesNo);

                if (Ret != ButtonResult.Yes)
                {
                    ((MainViewModel)this.DataContext).AddCancelLog(Del);
                    return;
                }
            }


            // Column indexes come from the view model state, so the grid reads below only work
            // while that state matches the grid's current layout.
            var state = ((MainViewModel)this.DataContext).State;
            switch (state.GridType)
            {
                case GridType.App:
                    // int.Parse throws on an empty or non-numeric id cell, and the catch below
                    // shows that message to the user.
                    int Id = int.Parse(grd.GetValText(grd.CurrentRowIndex, state.Col_Id));
                    var Title = grd.GetValText(grd.CurrentRowIndex, state.Col_Name);
                    // Only application deletion needs a password check. A failed or cancelled
                    // check is logged as a cancel under the row's title.
                    var ret = await VerifyPwd();
                    if (!ret)
                    {
                        ((MainViewModel)this.DataContext).AddCancelLog(Title);
                        return;
                    }
                    ((MainViewModel)this.DataContext).DelApp(Id, Title);
                    break;
                case GridType.Task:

                    var TaskId = int.Parse(grd.GetValText(grd.CurrentRowIndex, state.Col_Id));
                    var TaskTitle = grd.GetValText(grd.CurrentRowIndex, state.Col_Name);
                    ((MainViewModel)this.DataContext).DelTask(TaskId, TaskTitle);
                    break;
                case GridType.LogTask:
                    var TaskLogId = int.Parse(grd.GetValText(grd.CurrentRowIndex, state.Col_Id));
                    var TaskLogName = grd.GetValText(grd.CurrentRowIndex, state.Col_Name);
                    ((MainViewModel)this.DataContext).DelLogTask(TaskLogId, TaskLogName);
                    break;
                case GridType.sms:
                case GridType.smsRecv:
                    string Ids = "";
                    cCESType_FilterSmQ filter = new cCESType_FilterSmQ();
                    // Every row is scanned, not just the current one. Ids is passed by reference
                    // for each checked row, and an empty result afterwards means no row was
                    // ticked.
                    for (int i = 0; i < grd.RowCount; i++)
                    {
                        if (grd.GetRowChecked(i) == true)
                        {
                            Pubfunc.f_appItemToList(grd.GetValText(i, state.Col_Id), ref Ids);
                        }
                    }
                    if (string.IsNullOrEmpty(Ids))
                    {
                        await ShowErrorMessage(ResourceControl.LoadResString(52843, "请选择要删除的短信。"), "");

                        return;
                    }

                    // If the user declines this second prompt, the method returns without writing
                    // a cancel log entry, unlike the general prompt above.
                    var ret1 =
                        await ShowConfirmMessage(ResourceControl.GetErrMsg(52832), "", ButtonEnum.YesNo);

                    if (ret1 != ButtonResult.Yes)
                    {

                        return;
                    }
                    // The collected id string reaches the view model inside the filter object
                    // rather than as a plain argument.
                    filter.Ids = Ids;
                    ((MainViewModel)this.DataContext).DelSelItem(filter);

                    break;
                case GridType.mail:
                case GridType.mailFailed:
                case GridType.mailWait:
                    string mailIds = "";
                    // The ids are collected the same way as in the SMS branch, but here the id
                    // string goes straight to DelSelMail with no filter object.
                    for (int i = 0; i < grd.RowCount; i++)
                    {
                        if (grd.GetRowChecked(i) == true)
                        {
                            Pubfunc.f_appItemToList(grd.GetValText(i, state.Col_Id), ref mailIds);
                        }
                    }
                    if (string.IsNullOrEmpty(mailIds))
                    {
                        await ShowErrorMessage(ResourceControl.LoadResString("52855", "请选择要删除的邮件"), "");
                        return;
                    }

                    var ret2 =
                        await ShowConfirmMessage(ResourceControl.GetErrMsg(52832), "", ButtonEnum.YesNo);

                    if (ret2 != ButtonResult.Yes)
                    {

                        return;
                    }
                    ((MainViewModel)this.DataContext).DelSelMail(mailIds);

                    break;
                // These three cases read nothing from the grid and show no prompt beyond the
                // general one above. What they delete is decided inside the view model.
                case GridType.user:
                    ((MainViewModel)this.DataContext).DelUser();
                    break;
                case GridType.AiCozeParam:
                    ((MainViewModel)this.DataContext).DelAiCozeParam();
                    break;
                case GridType.AiModelParam:
                    ((MainViewModel)this.DataContext).DelAiModelParam();
                    break;
            }

        }
        catch (Exception ex)
        {
            await ShowErrorMessage(ex.Message, "");
            return;
        }
    }
}
