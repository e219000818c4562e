/*
 * Handles the main window's grid commands. Each command reads the current row or the checked rows
 * of grd and branches on m_oState.GridType or NodeType. It then either opens a dialog through
 * SendWinMessageOpenFrom or creates a repository object, connects it with Global.g_connState and
 * calls one operation. A failed operation shows ErrDescription, and most data-changing commands
 * then call RefreshNode(""). Slow operations run inside ExecuteWaitingMethod with a waiting text,
 * and the grid, state, filters and helpers are shared with the class's other partial parts.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Collections;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using DorreRen.Public;
using DorreRen.Views;
using static DorreRen.Public.Global;
using DorreRen.Models;
using CLDBCommon;

namespace DorreRen.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Re-sends every checked row in one call. It gathers column 1 of all checked rows into one
    /// comma-separated string and returns early when none are checked. The connection is opened
    /// before that check, so it is made even when nothing is sent.
    /// </summary>
    public void SendAgain()
    {
        RenteRelQ oRenteRelQ = new RenteRelQ();
        oRenteRelQ.Connect(Global.g_connState, "", "");
        string s = "";
        for (int i = 0; i < grd.RowCount; i++)
        {
            if (grd.GetRowChecked(i))
            {
                // s is passed by ref, so each checked row's value adds to the same list across
                // loop passes.
                Pubfunc.f_appItemToList(grd.GetValText(i, 1), ref s, ",");
            }
        }
        if (string.IsNullOrEmpty(s))
        {
            return;
        }
        if (!oRenteRelQ.SendAgain(s))
        {
            ShowErrorMessage(oRenteRelQ.ErrDescription);
            return;
        }
        // Only reached after SendAgain succeeds; a failure shows the error and leaves the grid as
        // it was.
        RefreshNode("");
    }
    [RelayCommand]
    public void Backup()
    {
        SendWinMessageOpenFrom(typeof(frm_BackUp),false);
    }
    [RelayCommand]
    public void Enable()
    {
        this.SetEnable(true);
    }
    [RelayCommand]
    public void Disable()
    {
        this.SetEnable(false);
    }
    /// <summary>
    /// Acts only on Task and LogTask grids; any other grid type skips straight to the refresh. The
    /// task id comes from the current row's Col_Id column.
    /// </summary>
    private void SetEnable(bool enable)
    {
        if (m_oState.GridType == GridType.Task || m_oState.GridType == GridType.LogTask)
        {
            // int.Parse throws on non-numeric or empty text, and nothing in this method catches
            // it.
            int autoTaskId = int.Parse(grd.GetValText(grd.CurrentRowIndex, m_oState.Col_Id));
            ESAutoTaskRepo oESAutoTaskRepo = new ESAutoTaskRepo();
            oESAutoTaskRepo.Connect(Global.g_connState, "", "");
            if (!oESAutoTaskRepo.SetEnable(autoTaskId, enable))
            {
                ShowErrorMessage(oESAutoTaskRepo.ErrDescription);
                return;
            }
            // The task signal is sent only after the repository accepted the change; on failure
            // the method returns before both the signal and the refresh.
            m_oSendMsg.sendESMsg(CESEnum_IMesop.IMesop_TaskSignal);
        }
        RefreshNode("");
    }
    [RelayCommand]
    public void Set()
    {
        // The try covers reading the row and opening the form, so a bad cell value or a failed
        // process start becomes an error message instead of an exception.
        try
        {
            if (m_oState.GridType == GridType.Service)
            {
                // Column 1 of the current row holds the service number, cast to ServiceNo; numbers
                // without a case, such as smtp handled elsewhere or unknown values, fall to
                // default and open nothing.
                int intVal = grd.GetValInt(grd.CurrentRowIndex, 1);
                switch ((ServiceNo)intVal)
                {
                    case ServiceNo.sysService:
                        SendWinMessageOpenFrom(typeof(frm_Ini),null);
                        break;
                    case ServiceNo.smsService:
                        SendWinMessageOpenFrom(typeof(frm_Sms), null);
                        break;
                    case ServiceNo.smtpService:
                        SendWinMessageOpenFrom(typeof(frm_Mail), null);
                        break;
                    case ServiceNo.promptService:
                        SendWinMessageOpenFrom(typeof(frm_Im), null);
                        break;
                    case ServiceNo.OpInterval:
                        SendWinMessageOpenFrom(typeof(frm_OpInterval), null);
                        break;
                    case ServiceNo.sysOption:
                        SendWinMessageOpenFrom(typeof(frm_SysOption), null);
                        break;
                    case ServiceNo.NFSService:
                        // The NFS entry runs a script instead of opening a dialog; if it can't be
                        // started, the exception is caught below.
                        System.Diagnostics.Process.Start("NfsSvrConfig.sh");
                        break;
                    case ServiceNo.ShareDocService:
                        SendWinMessageOpenFrom(typeof(frm_ShareDoc), null);
                        break;
                    case ServiceNo.AiService:
                        SendWinMessageOpenFrom(typeof(frm_AiSetting), null);
                        break;
                    case ServiceNo.ESWebService:
                        SendWinMessageOpenFrom(typeof(frm_ESWeb), null);
                        break;
                    case ServiceNo.ESBIService:
                            SendWinMessageOpenFrom(typeof(frm_ESBI), null);
                        break;
                    default:
                        break;
                }

            }
            else if (m_oState.GridType == GridType.Safe)
            {
                // On the Safe grid the same column is read as a SafeNo, and only the four listed
                // values open a form.
                int intVal = grd.GetValInt(grd.CurrentRowIndex, 1);
                switch ((SafeNo)intVal)
                {
                    case SafeNo.safePwd:
                        SendWinMessageOpenFrom(typeof(frm_SafePwd), null);
                        break;
                    case SafeNo.safeAcl:
                        SendWinMessageOpenFrom(typeof(frm_SafeAcl), null);
                        break;
                    case SafeNo.safeTmp:
                        SendWinMessageOpenFrom(typeof(frm_SafeTmp), null);
                        break;
                    case SafeNo.safeIp:
                        SendWinMessageOpenFrom(typeof(frm_SafeIp), null);
                        break;
                    default:
                        break;
                }
            }
        }
        catch (Exception e)
        {
           ShowErrorMessage(e.Message);
        }
    }
    [RelayCommand]
    public async void Start()
    {
        await StartService();
        ShowGrid_Service();
    }
    [RelayCommand]
    public async void Stop()
    {
        // Same order as Start: the stop completes before the service grid is redrawn.
        await StopService();
        ShowGrid_Service();
    }
    [RelayCommand]
    public void Restart()
    {
        // RestartService is async void, so this returns before the restart ends and, unlike Start
        // and Stop, does not redraw the service grid.
        this.RestartService();
    }
    /// <summary>
    /// Maps the current row's ServiceNo to a system service name and starts it. smtpService,
    /// OpInterval and sysOption have no case, so serviceName stays as initialised.
    /// </summary>
    private async Task StartService()
    {
        string serviceName = "";
        int serviceNo = grd.GetValInt(grd.CurrentRowIndex, 1);
        switch ((ServiceNo)serviceNo)
        {
            case ServiceNo.sysService:
                serviceName = "ES_Server";
                break;
            case ServiceNo.smsService:
                serviceName = "ES_SMCServer";
                break;
            case ServiceNo.promptService:
                serviceName = "ES_Im_Server";
                break;
            case ServiceNo.NFSService:
                serviceName = "ES_NFS_Server";
                break;
            case ServiceNo.ShareDocService:
                {
                    // The share-doc service is named only when UseShareDocServer returns true;
                    // otherwise this case leaves the name unset.
                    if (Global.UseShareDocServer() == true) 
                    {
                        serviceName = "ES_ShareDoc_Server";
                    }
                    break;
                }
            case ServiceNo.AiService:
                serviceName = "ES_AIServer";
                break;
            case ServiceNo.ESWebService:
                serviceName = "ESWeb";
                break;
            case ServiceNo.ESBIService:
                serviceName = "ESBI";
                break;
            default:
                break;
        }
        // Service.Start runs inside the lambda, which then returns a completed task. The second
        // argument is the waiting text, looked up by resource id with the literal as fallback.
        await ExecuteWaitingMethod(() =>
        {
            Service.Start(serviceName);
            return Task.CompletedTask;
        }, ResourceControl.LoadResString((int)CResStringID.R52798, "正在启动服务，请稍候......"));
    }
    /// <summary>
    /// Uses the same name table as StartService, except that the share-doc name here does not
    /// depend on UseShareDocServer.
    /// </summary>
    private async Task StopService()
    {
        string serviceName = "";
        int serviceNo = grd.GetValInt(grd.CurrentRowIndex, 1);
        switch ((ServiceNo)serviceNo)
        {
            case ServiceNo.sysService:
                serviceName = "ES_Server";
                break;
            case ServiceNo.smsService:
                serviceName = "ES_SMCServer";
                break;
            case ServiceNo.promptService:
                serviceName = "ES_Im_Server";
                break;
            case ServiceNo.NFSService:
                serviceName = "ES_NFS_Server";
                break;
            case ServiceNo.ShareDocService:
                {
                    serviceName = "ES_ShareDoc_Server";
                    break;
                }
            case ServiceNo.AiService:
                serviceName = "ES_AIServer";
                break;
            case ServiceNo.ESWebService:
                serviceName = "ESWeb";
                break;
            case ServiceNo.ESBIService:
                serviceName = "ESBI";
                break;
            default:
                break;
        }
        await ExecuteWaitingMethod(() =>
        {
            Service.Stop(serviceName);
            return Task.CompletedTask;
        }, ResourceControl.LoadResString((int)CResStringID.R52797, "正在停止服务，请稍候......"));
    }
    /// <summary>
    /// Builds the name with the same table as StartService, including the UseShareDocServer check,
    /// and then stops and starts it.
    /// </summary>
    private async void RestartService()
    {
        string sServiceName = "";
        int serviceNo = grd.GetValInt(grd.CurrentRowIndex, 1);
        switch ((ServiceNo)serviceNo)
        {
            case ServiceNo.sysService:
                sServiceName = "ES_Server";
                break;
            case ServiceNo.smsService:
                sServiceName = "ES_SMCServer";
                break;
            case ServiceNo.promptService:
                sServiceName = "ES_Im_Server";
                break;
            case ServiceNo.NFSService:
                sServiceName = "ES_NFS_Server";
                break;
            case ServiceNo.ShareDocService:
                {
                    if (Global.UseShareDocServer() == true) 
                    {
                        sServiceName = "ES_ShareDoc_Server";
                    }
                    break;
                }
            // AiService uses the same name here as in start and stop.
            case ServiceNo.AiService:
                sServiceName = "ES_AIServer";
                break;
            case ServiceNo.ESWebService:
                sServiceName = "ESWeb";
                break;
            case ServiceNo.ESBIService:
                sServiceName = "ESBI";
                break;
            default:
                break;
        }
        // The stop is awaited first, so the start below begins only after the stop's waiting step
        // has completed; each step shows its own waiting text.
        await ExecuteWaitingMethod(() =>
        {
            Service.Stop(sServiceName);
            return Task.CompletedTask;
        }, ResourceControl.LoadResString((int)CResStringID.R52797, "正在停止服务，请稍候......"));
        await ExecuteWaitingMethod(() =>
        {
            Service.Start(sServiceName);
            return Task.CompletedTask;
        }, ResourceControl.LoadResString((int)CResStringID.R52798, "正在启动服务，请稍候......"));
    }
    [RelayCommand]
    public void New()
    {
        if (m_oState.GridType == GridType.App)
        {
            SendWinMessageOpenFrom(typeof(frm_AppNew),null);
        }
        else if (m_oState.GridType == GridType.Task)
        {
            SendWinMessageOpenFrom(typeof(frm_Bkplan), 0);
        }
        else if (m_oState.GridType == GridType.LogTask)
        {
            SendWinMessageOpenFrom(typeof(frm_LogBkplan),0);
        }
        else if (m_oState.GridType == GridType.user)
        {
            // When the system setting forbids user maintenance, an error message is shown and no
            // user form opens.
            if (!Global.m_oSysSetting.MaintainUser)
            {
                ShowErrorMessage(ResourceControl.LoadResString("R50294", "用户信息不可维护"));
                return;
            }
           SendWinMessageOpenFrom(typeof(frm_User),0);
        }
        else if (m_oState.GridType == GridType.AiModelParam)
        {
            SendWinMessageOpenFrom(typeof(frm_AiModelParam), "");
        }
        else if (m_oState.GridType == GridType.AiCozeParam)
        {
            SendWinMessageOpenFrom(typeof(frm_AiCozeParam), "");
        }
    }

    /// <summary>
    /// Works only on the AiLog grid. The log file path is read two columns past Col_Id in the
    /// current row and handed to xdg-open, the desktop's default-application launcher.
    /// </summary>
    public void Open()
    {
        try
        {
            if (m_oState.GridType == GridType.AiLog)
            {
                string fileName = grd.GetValText(grd.CurrentRowIndex, m_oState.Col_Id+2);
                if (!File.Exists(fileName))
                {
                    // A missing file is created empty so the opener has something to open; Close
                    // releases the handle at once so the other process can use the file.
                    File.Create(fileName).Close();
                }
                Process myProcess = new Process();
                myProcess.StartInfo.FileName = "xdg-open";
                myProcess.StartInfo.Arguments =fileName;
                myProcess.Start();
            }
        }
        catch (Exception e)
        {
            // Failures in file creation or in starting xdg-open, for example when it is not
            // installed, end here as a message.
            ShowErrorMessage(e.Message);
        }
    }
    [RelayCommand]
    public void History()
    {
        // Opens the task history form with 0 as its argument.
        SendWinMessageOpenFrom(typeof(frm_TaskHis),0);
    }
    [RelayCommand]
    public void Terminated()
    {
        string sesIDs = "";
        //逐个中断选中的登录
        try
        {
            cESM oESMSvr = new cESM();
            CESTypeConnState osel = Global.g_connState;
            string sesID = "";
            bool bIsSelfID = false;
            //遍历所有选中节点
            for (int i = 0; i < grd.RowCount; i++)
            {
                //是选中的节点
                if (grd.GetRowChecked(i))
                {
                    //不能中断自己的会话
                    if (grd.GetValText(i, m_oState.Col_Id) == Global.g_connState.loginInfo.sesId)
                    {
                        // The own session is skipped rather than ending the loop, so other checked
                        // sessions are still terminated.
                        bIsSelfID = true;
                        continue;
                    }
                    sesID = grd.GetValText(i, m_oState.Col_Id);
                    // Column 2 holds the database for that session, so Connect is called again for
                    // each row with its own db.
                    osel.db = grd.GetValText(i, 2);//是链接串

                    oESMSvr.Connect(osel, "", "");
                    if (!oESMSvr.TerminateSession(sesID))
                    {
                        ShowErrorMessage(oESMSvr.ErrDescription);
                        // Returns on the first failure, but the finally block still runs, so
                        // sessions already ended are still announced and the grid refreshed.
                        return;
                    }

                    // Only sessions whose termination succeeded are added to sesIDs.
                    Pubfunc.f_appItemToList(sesID, ref sesIDs, ",");
                }
            }
            if (bIsSelfID)
            {
                ShowErrorMessage(ResourceControl.LoadResString((int)CResStringID.R52794, "您不能中断自己的连接"));
            }
        }
        finally
        {
            // The disconnect message and refresh happen only if at least one session was ended. If
            // an exception escapes the try, they still run before it propagates.
            if (!String.IsNullOrEmpty(sesIDs))
            {
                // The comma-separated list of ended session ids goes in the last argument of the
                // disconnect message.
                m_oSendMsg.sendESMsg(CESEnum_IMesop.IMesop_DisConn, "", "", "", "", "", sesIDs);
                RefreshNode("");
            }
        }
    }
    /// <summary>
    /// Deletes the mails matching MailFilter behind a waiting indicator. The lambda has no await,
    /// so its body runs to completion before its task is returned. The refresh runs whether or not
    /// the delete succeeded.
    /// </summary>
    public async void DelMailByFilter()
    {
        ESMailQ oMail = new ESMailQ();
        oMail.Connect(Global.g_connState, "", "");
        await ExecuteWaitingMethod(async () =>
        {
            if (!oMail.DeleteByFilter(MailFilter))
            {
                ShowErrorMessage(oMail.ErrDescription);
            }
            return;
        });
        RefreshNode("");
    }
    /// <summary>
    /// Deletes queued messages matching SmsFilter. Failure is read from ErrNumber being non-zero
    /// rather than from a return value.
    /// </summary>
    public async void DelByFilter()
    {
        RenteRelQ oRenteRelQ = new RenteRelQ();
        oRenteRelQ.Connect(Global.g_connState, "", "");
        await ExecuteWaitingMethod(async () =>
        {
            oRenteRelQ.Delete(SmsFilter);
            if (oRenteRelQ.ErrNumber != 0)
            {
                ShowErrorMessage(oRenteRelQ.ErrDescription);
            }
            return;
        });
        RefreshNode("");
    }
    /// <summary>
    /// Clears mail according to the selected node. The wait node empties the waiting queue, the
    /// fail node calls ClearSent(0, 2), and the succeeded, today, week and month nodes all make the
    /// same ClearSent(0, 1) call.
    /// </summary>
    public async void DelMailAll()
    {      
        ESMailQ oMail = new ESMailQ();
        oMail.Connect(Global.g_connState, "", "");
        await ExecuteWaitingMethod(async () =>
        {
            bool bSuccess = false;
            if (m_oState.NodeType == NodeType.nodmail_wait)
            {
                bSuccess = oMail.ClearMailWait();
            }
            else if (m_oState.NodeType == NodeType.nodmail_succ || m_oState.NodeType == NodeType.nodmail_week || m_oState.NodeType == NodeType.nodmail_today || m_oState.NodeType == NodeType.nodmail_month)
            {
                bSuccess = oMail.ClearSent(0, 1);
            }
            else if (m_oState.NodeType == NodeType.nodmail_fail)
            {
                bSuccess = oMail.ClearSent(0, 2);
            }
            if (!bSuccess)
            {
                ShowErrorMessage(oMail.ErrDescription);
            }
            return;
        });
        RefreshNode("");    
    }
    /// <summary>
    /// Builds a fresh filter, passes it to SetFilterState and then deletes with it, so the node's
    /// current filter state sets the scope of the delete.
    /// </summary>
    public async void DeleteAll()
    {
        cCESType_FilterSmQ oFilter = new cCESType_FilterSmQ();
        RenteRelQ oRenteRelQ = new RenteRelQ();
        oRenteRelQ.Connect(Global.g_connState, "", "");
        this.SetFilterState(oFilter);
        await ExecuteWaitingMethod(async () =>
        {
            oRenteRelQ.Delete(oFilter);
            if (oRenteRelQ.ErrNumber != 0)
            {
                ShowErrorMessage(oRenteRelQ.ErrDescription);
            }
            return;
        });
        RefreshNode("");
    }
    [RelayCommand]
    public void Mailresend()
    {

    }
    [RelayCommand]
    public void SysSetting()
    {

        SendWinMessageOpenFrom(typeof(frm_Ini), null);
    }
    [RelayCommand]
    public void BackupAll()
    {
        // Opens the backup form with true, where Backup passes false.
        SendWinMessageOpenFrom(typeof(frm_BackUp),true);
    }
    [RelayCommand]
    public void RestoreAll()
    {
        SendWinMessageOpenFrom(typeof(frm_RestoreAll), null);
    }
    [RelayCommand]
    public void MaxUn()
    {
        SendWinMessageOpenFrom(typeof(frm_AppMaxUn), null);

    }
    [RelayCommand]
    public void RegDs()
    {
    }
    [RelayCommand]
    public void SaveLog()
    {
        if (m_oState.NodeType == NodeType.nodTask || m_oState.NodeType == NodeType.nodTaskSch || m_oState.NodeType == NodeType.nodTaskSchCom || m_oState.NodeType==NodeType.nodTaskSchWait)
        {
            SaveTaskScheLog();
            return;
        }
        _SaveLog();
    }
    /// <summary>
    /// Asks for a target path with the default name TaskScheLog; cancelling gives an empty path and
    /// the method stops before connecting.
    /// </summary>
    public async void SaveTaskScheLog()
    {
        string path =  await Public.PubHelper.SaveFile(TopLevel.GetTopLevel(Global.MainWnd), "TaskScheLog", "*.txt");
        if(string.IsNullOrEmpty(path)) { return; }
        ESAutoTaskRepo oESAutoTaskRepo = new ESAutoTaskRepo();
        oESAutoTaskRepo.Connect(Global.g_connState, "", "");
        await ExecuteWaitingMethod(async () =>
        {
            // The repository writes the file itself; only its failure text comes back here.
            if (!oESAutoTaskRepo.SaveLog(path))
            {
                ShowErrorMessage(oESAutoTaskRepo.ErrDescription);
            }
            return;
        });

    }
    /// <summary>
    /// Same flow as SaveTaskScheLog, but uses the default name Log and writes the system log.
    /// </summary>
    async void _SaveLog()
    {
        string path = await Public.PubHelper.SaveFile(TopLevel.GetTopLevel(Global.MainWnd), "Log", "*.txt");
        if (string.IsNullOrEmpty(path)) { return; }
        ESSysLogRepo oESSysLogRepo = new ESSysLogRepo();
        oESSysLogRepo.Connect(Global.g_connState, "", "");
        await ExecuteWaitingMethod(async () =>
        {
            if (!oESSysLogRepo.SaveSysLog(path))
            {
                ShowErrorMessage(oESSysLogRepo.ErrDescription);
            }
            return;
        });

    }
    /// <summary>
    /// Clears the task schedule log, then refreshes even if the clear failed, so the grid reflects
    /// whatever the repository left.
    /// </summary>
    public async void ClearTaskScheLog()
    {
        ESAutoTaskRepo oESAutoTaskRepo = new ESAutoTaskRepo();
        oESAutoTaskRepo.Connect(Global.g_connState, "", "");
        await ExecuteWaitingMethod(async () =>
        {
            if (!oESAutoTaskRepo.ClearSLog())
            {
                ShowErrorMessage(oESAutoTaskRepo.ErrDescription);
            }
            return;
        });
        RefreshNode("");
    }
    /// <summary>
    /// Clears the system log with false as the only argument and refreshes afterwards regardless of
    /// outcome.
    /// </summary>
    public async void ClearLog()
    {
        ESSysLogRepo oESSysLogRepo = new ESSysLogRepo();
        oESSysLogRepo.Connect(Global.g_connState, "", "");
        await ExecuteWaitingMethod(async () =>
        {
            if (!oESSysLogRepo.ClearSysLog(false))
            {
                ShowErrorMessage(oESSysLogRepo.ErrDescription);
            }
            return;
        });
        RefreshNode("");
    }
    [RelayCommand]
    public async Task SaveIm()
    {
        string path = await Public.PubHelper.SaveFile(TopLevel.GetTopLevel(Global.MainWnd), "ImLog", "*.txt");
        if (string.IsNullOrEmpty(path)) { return; }
        ESImQ oRepo = new ESImQ();
        oRepo.Connect(Global.g_connState, "", "");
        await ExecuteWaitingMethod(async () =>
        {
            if (!oRepo.SaveIm2Txt(path, 0))
            {
                ShowErrorMessage(oRepo.ErrDescription);
            }
            return;
        });

    }
    /// <summary>
    /// Clears the messages selected by GetImFilter, then refreshes the node.
    /// </summary>
    public async Task ClearIm()
    {             
        ESImQ oRepo = new ESImQ();
        oRepo.Connect(Global.g_connState, "", "");
        await ExecuteWaitingMethod(async () =>
        {
            if (!oRepo.ClearIm(GetImFilter(), 0))
            {
                ShowErrorMessage(oRepo.ErrDescription);
            }
            return;
        });
        RefreshNode("");
     }
    [RelayCommand]
   public async Task SearchSaveAs()
    {
        string path = await Public.PubHelper.SaveFile(TopLevel.GetTopLevel(Global.MainWnd), "ImLog", "*.txt");
        if (string.IsNullOrEmpty(path)) { return; }
        ESImQ oRepo = new ESImQ();
        oRepo.Connect(Global.g_connState, "", "");
        if (!oRepo.SaveSearchImResult(ImFilter, path, 0))
        {
            ShowErrorMessage(oRepo.ErrDescription);
        }

    }
    [RelayCommand]
    public async Task ExportToTxt()
    {
        string path = await Public.PubHelper.SaveFile(TopLevel.GetTopLevel(Global.MainWnd), "Export", "*.txt");
        if (string.IsNullOrEmpty(path)) { return; }
        switch (m_oState.NodeType)
        {
            case NodeType.nodsms:
                SmExportToTxt(path);
                break;
            case NodeType.nodSms_wait:
                SmExportToTxt(path, CESEnum_SmState.SmState_wait);
                break;
            case NodeType.nodSms_succ:
                SmExportToTxt(path, CESEnum_SmState.SmState_succ);
                break;
            case NodeType.nodSms_fail:
                SmExportToTxt(path, CESEnum_SmState.SmState_fail);
                break;
            case NodeType.nodSmRecv:
                SmExportToTxt(path, CESEnum_SmState.SmState_recv);
                break;
            case NodeType.nodmail:
            case NodeType.nodmail_wait:
            case NodeType.nodmail_succ:
            case NodeType.nodmail_today:
            case NodeType.nodmail_week:
            case NodeType.nodmail_month:
            case NodeType.nodmail_fail:
                EmailExportToText(path);
                break;
            default:
                break;
        }

    }
    
    /// <summary>
    /// Writes only messages in the given state to the file. As elsewhere in this class, failure is
    /// detected through ErrNumber.
    /// </summary>
    private void SmExportToTxt(string filePath, CESEnum_SmState state)
    {
        RenteRelQ oRenteRelQ = new RenteRelQ();
        oRenteRelQ.Connect(Global.g_connState, "", "");
        oRenteRelQ.WriteSms(filePath, state);
        if (oRenteRelQ.ErrNumber != 0)
        {
            ShowErrorMessage(oRenteRelQ.ErrDescription);
            return;
        }
    }
    /// <summary>
    /// Overload without a state; it writes the whole queue through WriteAllSmQ.
    /// </summary>
    private void SmExportToTxt(string filePath)
    {
        RenteRelQ oRenteRelQ = new RenteRelQ();
        oRenteRelQ.Connect(Global.g_connState, "", "");
        oRenteRelQ.WriteAllSmQ(filePath);
        if (oRenteRelQ.ErrNumber != 0)
        {
            ShowErrorMessage(oRenteRelQ.ErrDescription);
            return;
        }
    }
    /// <summary>
    /// Maps the mail node to a mail state, loads the records and writes them. Today, week and month
    /// share the succeeded state, and their date window is added in GetEmailToExport. Query or
    /// write errors are shown by the catch.
    /// </summary>
    private void EmailExportToText(string filePath)
    {
        try
        {
            if (m_oState.NodeType == NodeType.nodmail)
            {
                IESRecordset rs = GetEmailToExport(CESEnum_mailState.mailState_all);
                this.ExportToTxt(filePath, rs);
            }
            else if (m_oState.NodeType == NodeType.nodmail_fail)
            {
                IESRecordset rs = GetEmailToExport(CESEnum_mailState.mailState_fail);
                this.ExportToTxt(filePath, rs);
            }
            else if (m_oState.NodeType == NodeType.nodmail_succ || m_oState.NodeType == NodeType.nodmail_today || m_oState.NodeType == NodeType.nodmail_week || m_oState.NodeType == NodeType.nodmail_month)
            {
                IESRecordset rs = GetEmailToExport(CESEnum_mailState.mailState_succ);
                this.ExportToTxt(filePath, rs);
            }
            else if (m_oState.NodeType == NodeType.nodmail_wait)
            {
                IESRecordset rs = GetEmailToExport(CESEnum_mailState.mailState_wait);
                this.ExportToTxt(filePath, rs);
            }

        }
        catch (Exception e)
        {
            ShowErrorMessage(e.Message);
        }
    }
    /// <summary>
    /// Writes a tab-separated text file that replaces any existing file. The first line holds the
    /// field names, then one line per record, each value followed by a tab. For fields Id and To
    /// the header is "Id\tTo\t".
    /// </summary>
    private void ExportToTxt(string filePath, IESRecordset rs)
    {

        using (StreamWriter sWriter = new StreamWriter(filePath))
        {
            string sLine = "";
            for (int i = 0; i < rs.fieldCount; i++)
            {
                sLine = $"{sLine}{rs.get_fieldName(i)}\t";
            }
            sWriter.WriteLine(sLine);
            // rowCount drives the loop and MoveNext advances after each row, so the recordset has
            // to be positioned on its first record when passed in.
            for (int i = 0; i < rs.rowCount; i++)
            {
                sLine = "";
                for (int j = 0; j < rs.fieldCount; j++)
                {
                    sLine = $"{sLine}{rs.get_fields(j)}\t";
                }
                // Every field adds at least a tab, so only a recordset with zero fields produces
                // empty lines, and those are skipped.
                if (!String.IsNullOrEmpty(sLine))
                {
                    sWriter.WriteLine(sLine);
                }
                rs.MoveNext();
            }
        }
        // Shown only after the using block has flushed and closed the file.
        this.ShowSuccessMessage(ResourceControl.LoadResString("R52854", "数据导出完毕"));
    }
    /// <summary>
    /// Builds the mail filter from the node and fetches the records. The today node covers one day
    /// back from today's midnight, week covers seven days, and month one calendar month through
    /// AddMonths.
    /// </summary>
    private IESRecordset GetEmailToExport(CESEnum_mailState state)
    {
        try
        {
            ESMailQ oMail = new ESMailQ();
            oMail.Connect(Global.g_connState, "", "");
            CESType_mailFilter oFilter = new CESType_mailFilter();
            if (m_oState.NodeType == NodeType.nodmail_today)
            {
                oFilter.startDate = DateTime.Today.AddDays(-1);
                oFilter.endDate = DateTime.Today;
            }
            else if (m_oState.NodeType == NodeType.nodmail_week)
            {
                oFilter.startDate = DateTime.Today.AddDays(-7);
                oFilter.endDate = DateTime.Today;
            }
            else if (m_oState.NodeType == NodeType.nodmail_month)
            {
                oFilter.startDate = DateTime.Today.AddMonths(-1);
                oFilter.endDate = DateTime.Today;
            }
            IESRecordset rs = null;
            int iTotal = 0;
            // The all state ignores the filter and calls GetAllMail. Other states query with the
            // filter, and the total returned in iTotal is not used here.
            if (state == CESEnum_mailState.mailState_all)
            {
                rs = oMail.GetAllMail();
            }
            else
            {
                rs = oMail.GetAll(oFilter, ref iTotal, state);
            }
            return rs;
        }
        catch (Exception)
        {
            // The exception is rethrown with its stack intact, so EmailExportToText's catch shows
            // the message.
            throw;
        }

    }    

   

}
