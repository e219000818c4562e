/*
 * Drives a five-page restore wizard for one application: each Next click checks which tab is
 * visible and runs that page's handler, which validates input, does the work through repository
 * objects, then shows the following page. The pages run in this order: password check, optional
 * backup of the current database and network-disk files, database restore, choice of the backed-up
 * network-disk folder, and finally the network-disk restore, whose rows live in the grid field.
 * Init must run first, since it stores the application id and name, connects the backup repository
 * and caches whether a network disk exists. Page visibility, button captions and chosen paths all
 * live in RestoreModel, and on the last page the Next caption itself decides what a click does.
 * Results leave through SendWinMessageOk, SendWinMessageCancel and SendWinConfirmMessage, and
 * RestoreNFS is the public step that performs the confirmed network-disk restore.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;
using DorreRen.Views;
using System.Xml;
using MsBox.Avalonia.Enums;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using CLDBCommon;
using System.IO;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Path = System.IO.Path;

namespace DorreRen.ViewModels;

public partial class RestoreViewModel : ViewModelBase
{
    /// <summary>
    /// Holds all bindable wizard state: tab visibility, button captions and enabled flags, chosen
    /// paths and check boxes. The [ObservableProperty] generator exposes it as RestoreModel, the
    /// name every method here uses.
    /// </summary>
    [ObservableProperty] private RestoreModel _RestoreModel = new RestoreModel();

    /// <summary>
    /// Grid of network-disk folders on the last page. It must be assigned from outside before
    /// TabRestoreNFS runs, because that method builds its columns and rows, and CheckFolders,
    /// CheckSpaceOnServer, RestoreFile and PopUp all read its cells by CESEnum_GhNfs value.
    /// </summary>
    public UC_DataGrid grd;

    /// <summary>
    /// Application name inserted into the progress texts and the waiting message.
    /// </summary>
    private string m_sAppName;

    /// <summary>
    /// Id of the application being restored; set by Init and passed to every backup, restore and
    /// folder query.
    /// </summary>
    private int m_iAppId_Pre;

    /// <summary>
    /// Snapshot taken in Init of whether a network disk is assigned. The backup page uses it to
    /// lock the file-backup option, while TabRestoreDB_Active asks NFSExisted again instead of
    /// reading it.
    /// </summary>
    private bool m_bNFSExisted_Pre;

    /// <summary>
    /// Backup repository connected once in Init and reused by NFSExisted and by the current-data
    /// backup.
    /// </summary>
    private ESBackUpRepo m_oESBackUpRepo;

    public RestoreViewModel()
    {

    }

    /// <summary>
    /// Order matters here: the id must be stored and the repository connected before NFSExisted
    /// runs, since it queries m_oESBackUpRepo with m_iAppId_Pre. Ends by showing the password page
    /// with the Next caption set.
    /// </summary>
    public void Init(int appId, string appName)
    {
        m_iAppId_Pre = appId;
        m_sAppName = appName;

        m_oESBackUpRepo = new ESBackUpRepo();
        m_oESBackUpRepo.Connect(Global.g_connState, "", "");

        m_bNFSExisted_Pre = NFSExisted();

        RestoreModel.BtnNextContent = ResourceControl.LoadResString(44421);//下一步

        TabPassword();
    }

    private void TabPassword()
    {
        // The password page is the first page, so Prev is hidden on it.
        ShowTabPage(0);
        RestoreModel.BtnPrevVisible = false;//上一步
    }

    /// <summary>
    /// 显示所选的TabPage
    /// </summary>
    /// <param name="pageIndex"></param>
    private void ShowTabPage(int pageIndex)
    {
        // Clearing every flag first leaves exactly one page visible; Next relies on this, because
        // it tests the flags in order and acts on the first true one.
        HideTabPage();

        switch (pageIndex)
        {
            case 0:
                RestoreModel.TabItem0Visible = true;
                break;
            case 1:
                RestoreModel.TabItem1Visible = true;
                break;
            case 2:
                RestoreModel.TabItem2Visible = true;
                break;
            case 3:
                RestoreModel.TabItem3Visible = true;
                break;
            case 4:
                RestoreModel.TabItem4Visible = true;
                break;
            // An index outside 0 to 4 shows the first page, while TabSelectedIndex below still
            // receives the index as passed.
            default:
                RestoreModel.TabItem0Visible = true;
                break;
        }

        RestoreModel.TabSelectedIndex = pageIndex;
    }

    /// <summary>
    /// 隐藏所有的TabPage
    /// </summary>
    private void HideTabPage()
    {
        RestoreModel.TabItem0Visible = false;
        RestoreModel.TabItem1Visible = false;
        RestoreModel.TabItem2Visible = false;
        RestoreModel.TabItem3Visible = false;
        RestoreModel.TabItem4Visible = false;
    }

    /// <summary>
    /// 检查当前应用系统是否分配了网盘
    /// </summary>
    /// <returns></returns>
    private bool NFSExisted()
    {
        bool rc = false;
        // Asks the repository whether a network-disk server is found for the current application
        // id, so the repository must already be connected.
        rc = m_oESBackUpRepo.FindNFSServer(m_iAppId_Pre);
        return rc;
    }

    /// <summary>
    /// 复选框，是否备份数据库的事件处理
    /// </summary>
    /// <param name="isChecked"></param>
    public void BackupDBCheckedChanged(bool isChecked)
    {
        //备份存放路径
        RestoreModel.DBPath = "";

        // Checking the box always enables the path text box, but enables the browse button only in
        // local-path mode; unchecking disables both. DBPath is cleared in either case, so a new
        // choice is needed after every toggle.
        if (isChecked)
        {
            if (Global.NeedChooseLocalPath())
                RestoreModel.BtnDBPathEnabled = true;//选择按钮

            RestoreModel.TxtDBPathEnabled = true;
        }
        else
        {
            RestoreModel.BtnDBPathEnabled = false;
            RestoreModel.TxtDBPathEnabled = false;
        }
    }

    /// <summary>
    /// 复选框，是否备份网盘文件的事件处理
    /// </summary>
    /// <param name="isChecked"></param>
    public void BackUpFileCheckedChanged(bool isChecked)
    {
        if (!isChecked)
        {
            RestoreModel.TxtFilePathEnabled = false;//网盘文件备份目录
            RestoreModel.BtnFilePathEnabled = false;//网盘文件备份目录选择按钮
        }
        else
        {
            // In local-path mode the file backup folder is copied from the database folder instead
            // of being chosen, and DBPathTextChanged keeps it in step afterwards; in the other
            // mode only the browse button is enabled.
            if (Global.NeedChooseLocalPath())
            {
                //选中本服务器备份方式
                RestoreModel.FilePath = RestoreModel.DBPath;
            }
            else
            {
                RestoreModel.TxtFilePathEnabled = false;//网盘文件备份目录
                RestoreModel.BtnFilePathEnabled = true;//网盘文件备份目录选择按钮
            }
        }
    }

    /// <summary>
    /// 复选框，是否要还原网盘内容的事件处理
    /// </summary>
    /// <param name="isChecked"></param>
    public void RestoreFileCheckedChanged(bool isChecked)
    {
        if (isChecked)
        {
            //若需要备份网盘文件则按钮为下一步，若不需要则按钮为执行还原
            RestoreModel.BtnNextContent = ResourceControl.LoadResString(44421);//下一步

            //创建网盘还原目录
            FileInfo dbFileInfo = new FileInfo(RestoreModel.RestoreDBPath.Trim());
            // Derives the network-disk restore folder from the database backup file name. For a
            // file named ESDBBak_0101.bak, the name becomes nfs_0101.bak, then nfs_0101 once the
            // extension is removed, and that folder is placed beside the file. RestoreDBPath must
            // already be set, since FileInfo rejects an empty path.
            string nfsRestorePath = dbFileInfo.Name.Replace("ESDBBak", "nfs").Replace(dbFileInfo.Extension, "");
            RestoreModel.RestoreFilePath = Path.Combine(dbFileInfo.DirectoryName, nfsRestorePath);
        }
        else
            RestoreModel.BtnNextContent = ResourceControl.LoadResString(44424);//执行还原
    }

    /// <summary>
    /// 选择备份数据库存放目录，如果配置的是本地备份方式，备份网盘文件不能勾的话，和数据库文件的目录一致
    /// </summary>
    public void DBPathTextChanged()
    {
        // Copies the path only when all three hold: local-path mode, a network disk exists, and
        // file backup is checked.
        if (Global.NeedChooseLocalPath() && m_bNFSExisted_Pre && RestoreModel.BackUpFileChecked)
        {
            RestoreModel.FilePath = RestoreModel.DBPath;
        }
    }

    /// <summary>
    /// 备份数据库选择目录
    /// </summary>
    [RelayCommand]
    private async Task DBPathClick()
    {
        RestoreModel.DBPath = await PubHelper.OpenOneFolder(Global.MainWnd);
    }

    /// <summary>
    /// 备份网盘选择目录
    /// </summary>
    [RelayCommand]
    private async Task FilePathClick()
    {
        RestoreModel.FilePath = await PubHelper.OpenOneFolder(Global.MainWnd);
    }

    /// <summary>
    /// 选择要还原的网盘文件
    /// </summary>
    [RelayCommand]
    private async Task RestoreFileClick()
    {
        string file = await PubHelper.OpenOneFolder(Global.MainWnd);
        // An empty result, as from a cancelled dialog, leaves the previous path untouched.
        if (string.IsNullOrEmpty(file)) return;

        RestoreModel.RestoreFilePath = file;
    }

    /// <summary>
    /// 选择要还原的数据库备文件
    /// </summary>
    [RelayCommand]
    private async Task RestoreDBClick()
    {
        string filter;

        // Picks the file filter by database type: SQL Server backups use .bak, and every other
        // type uses .dmp.
        if (Global.g_oIni.dbmsType == DBMSTypes.eMSSQLServer)
            filter = "*.bak|*.BAK";
        else
            filter = "*.dmp|*.DMP";

        string file = await PubHelper.OpenOneFile(Global.MainWnd, filter);
        if (string.IsNullOrEmpty(file)) return;
        RestoreModel.RestoreDBPath = file;
    }

    /// <summary>
    /// Prev always returns to the backup page, whichever page is shown. Only TabRestoreDB makes the
    /// button visible.
    /// </summary>
    [RelayCommand]
    private void Prev()
    {
        //备份当前数据库和备份当前网盘内容
        TabBackupCurrentData();
    }

    /// <summary>
    /// Dispatches on the visible page, tested from first to last; each branch returns, so one click
    /// runs one handler. On the last page the caption selects the action: the OK caption runs the
    /// restore checks, the finish caption closes the dialog with OK, and any other caption does
    /// nothing.
    /// </summary>
    [RelayCommand]
    private void Next()
    {
        if (RestoreModel.TabItem0Visible)
        {
            //输入口令,选择密码这页下一步处理Click（）
            TabPassword_Active();
            return;
        }

        if (RestoreModel.TabItem1Visible)
        {
            //备份当前数据库和备份当前网盘内容，选择备份当前数据库和备份当前网盘内容这页下一步处理Click（）
            TabBackupCurrentData_Active();
            return;
        }

        if (RestoreModel.TabItem2Visible)
        {
            //还原数据库，还原数据库这页下一步处理Click（）
            TabRestoreDB_Active();

            return;

        }

        if (RestoreModel.TabItem3Visible)
        {
            //选择已经备份网盘文件，选择已经备份网盘文件这页下一步处理Click（）
            TabSelectBackupFile_Active();
            return;
        }

        if (RestoreModel.TabItem4Visible)
        {
            //还原网盘内容这页下一步处理Click（）
            if (RestoreModel.BtnNextContent.Trim() == ResourceControl.LoadResString(1))
                //1		"确定"
                TabRestoreNFS_Active();
            else if (RestoreModel.BtnNextContent == ResourceControl.LoadResString(44224))//44224	"完　　成"
            {
                SendWinMessageOk("");
            }

            return;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        SendWinMessageCancel();
    }

    /// <summary>
    /// 验证备份口令，输入备份口令这页下一步处理
    /// </summary>
    private void TabPassword_Active()
    {
        // A blank password is sent as "-" rather than as an empty string, after trimming.
        string pwd = string.IsNullOrEmpty(RestoreModel.Password.Trim()) ? "-" : RestoreModel.Password.Trim();

        ESSysSettingRepo sysOptionRepo = new ESSysSettingRepo();
        sysOptionRepo.Connect(Global.g_connState, "", "");
        // On a wrong password the field is cleared and the wizard stays on this page.
        if (!sysOptionRepo.CheckPwd(pwd, false))
        {
            RestoreModel.Password = "";
            ShowErrorMessage(ResourceControl.LoadResString(29003));
            //29003	"口令错误，您不能继续下面的操作。"
            return;
        }

        //备份当前数据库和备份当前网盘内容
        TabBackupCurrentData();
    }

    /// <summary>
    /// 备份当前数据库和备份当前网盘内容
    /// </summary>
    private void TabBackupCurrentData()
    {
        // In local-path mode every path control starts disabled until a check box enables it; in
        // server mode only the file controls depend on the check box. Without a network disk, the
        // file-backup option is unchecked and locked in both modes.
        ShowTabPage(1);
        RestoreModel.BtnPrevVisible = false;//上一步

        if (Global.NeedChooseLocalPath())
        {
            RestoreModel.DbOnServerVisible = false;//在服务器备份数据库
            RestoreModel.BtnDBPathEnabled = false;

            RestoreModel.TxtDBPathEnabled = false;//备份数据库文本框
            RestoreModel.BtnFilePathEnabled = false;//备份文件文本框
            RestoreModel.TxtFilePathEnabled = false;//备份文件选择按钮

            if (!m_bNFSExisted_Pre)
            {
                //未分配网盘
                RestoreModel.BackUpFileChecked = false;
                RestoreModel.BackUpFileEnabled = false;
            }
        }
        else
        {
            //在服务器备份数据库
            RestoreModel.DbOnServerVisible = true;
            RestoreModel.BtnDBPathEnabled = false;

            if (!m_bNFSExisted_Pre)
            {
                //未分配网盘
                RestoreModel.BackUpFileChecked = false;
                RestoreModel.BackUpFileEnabled = false;
                RestoreModel.TxtFilePathEnabled = false;
                RestoreModel.BtnFilePathEnabled = false;
            }
            if (!RestoreModel.BackUpFileChecked)
            {
                RestoreModel.TxtFilePathEnabled = false;//备份文件文本框
                RestoreModel.BtnFilePathEnabled = false;//备份文件选择按钮
            }
        }
    }

    /// <summary>
    /// 备份当前数据库和备份当前网盘内容，备份当前数据库和备份当前网盘内容这页下一步处理
    /// </summary>
    private void TabBackupCurrentData_Active()
    {
        string dbDir = "";
        string nfsDir = "";
        string errMsg = "";

        //准备恢复数据库 @
        RestoreModel.ProInfo = ResourceControl.GetErrMsg(ResourceControl.LoadResString(44489), new string[] { m_sAppName });
        // A path is read only for a checked option, so an unchecked option contributes an empty
        // folder.
        if (RestoreModel.BackupDBChecked)
        {
            //备份数据库
            dbDir = RestoreModel.DBPath.Trim();
        }
        else
        {
            dbDir = "";
        }

        if (RestoreModel.BackUpFileChecked)
        {
            //备份网盘文件
            nfsDir = RestoreModel.FilePath.Trim();
        }
        else
        {
            nfsDir = "";
        }

        if (RestoreModel.BackupDBChecked)
        {
            // With database backup checked but no folder chosen, the click does nothing and the
            // page stays.
            if (string.IsNullOrEmpty(dbDir)) return;//备份目录未选择

            // The network-disk folder goes along as the last argument, empty when file backup is
            // unchecked. Nothing is backed up unless database backup is checked, because this is
            // the only backup call. A failure shows the repository error and keeps this page.
            if (!m_oESBackUpRepo.BackupApps(0, m_iAppId_Pre.ToString(), dbDir, ref errMsg, nfsDir))
            {
                ShowErrorMessage(m_oESBackUpRepo.ErrDescription);
                return;
            }
        }

        // Reached with no backup requested or after a successful one, and moves on to the restore
        // page.
        TabRestoreDB();
    }

    /// <summary>
    /// 还原数据库
    /// </summary>
    private void TabRestoreDB()
    {
        ShowTabPage(2);
        RestoreModel.BtnPrevVisible = true;//上一步

        // The backup file can only be browsed for in local-path mode, and the attention label
        // shows only in the other mode.
        RestoreModel.BtnRestoreDBEnabled = Global.NeedChooseLocalPath();
        RestoreModel.LblAttentionVisible = !Global.NeedChooseLocalPath();
    }

    /// <summary>
    /// 还原数据库，还原数据库这页下一步处理
    /// </summary>
    private async void TabRestoreDB_Active()
    {
        bool ret;
        // Without a chosen backup file, the click does nothing.
        if (string.IsNullOrEmpty(RestoreModel.RestoreDBPath)) return;

        try
        {
            // Disabling the controls blocks a second click during the restore; the finally block
            // re-enables them on every path, including the early return after SendWinMessageOk.
            ControlEnable(false);

            ret = false;
            // The restore runs inside ExecuteWaitingMethod with a progress text. The lambda shows
            // the restore error and returns false on failure, and only a successful restore goes
            // on to account consolidation. The awaited result is what ends up in ret.
            ret = await ExecuteWaitingMethod(async () =>
            {
                cESRestore restoreObj = new cESRestore();
                restoreObj.Connect(Global.g_connState, "", "");

                ret = restoreObj.RestoreDB(m_iAppId_Pre, RestoreModel.RestoreDBPath.Trim());
                if (!ret)
                {
                    ShowErrorMessage(restoreObj.ErrDescription);
                    return false;
                }

                ConsolidatedAccount();

                return true;
            }, ResourceControl.GetErrMsg(ResourceControl.LoadResString("1514"), new string[] { m_sAppName }));

            //准备恢复数据库 @
            RestoreModel.ProInfo = ResourceControl.GetErrMsg(ResourceControl.LoadResString(44489), new string[] { m_sAppName });

            if (ret)
            {
                // NFSExisted is queried again here instead of reading the cached flag. With a
                // network disk, the wizard moves on to folder selection; otherwise the dialog
                // closes with OK.
                if (NFSExisted())
                {
                    //如果当前应用系统分配了网盘则继续执行还原网盘
                    TabSelectBackupFile();
                }
                else
                {
                    SendWinMessageOk("");
                    return;
                }

                //数据库 @ 还原完毕
                RestoreModel.ProInfo = ResourceControl.LoadResString(44488);
            }

            ControlEnable(true);
        }
        catch (Exception e)
        {
            ShowErrorMessage(e.Message);
        }
        finally
        {
            ControlEnable(true);
        }
    }

    /// <summary>
    /// 选择已备份的网盘文件
    /// </summary>
    private void TabSelectBackupFile()
    {
        ShowTabPage(3);
        // Prev is disabled on this page. The caption follows RestoreFileChecked: the finish
        // caption when no network-disk restore is wanted, Next otherwise.
        // RestoreFileCheckedChanged updates it again if the box changes later.
        RestoreModel.BtnPrevEnabled = false;//上一步

        if (!RestoreModel.RestoreFileChecked)
        {
            //执行还原
            RestoreModel.BtnNextContent = ResourceControl.LoadResString(44224);//44224	"完　　成"
            return;
        }
        else
        {
            RestoreModel.BtnNextContent = ResourceControl.LoadResString(44421);//44421	"下　一　步"
        }
    }

    /// <summary>
    /// 用户帐号整合
    /// </summary>
    private void ConsolidatedAccount()
    {
        // Runs only after a successful database restore. It does nothing when the settings cannot
        // be read or the consolidation switch is off, and otherwise synchronizes users to other
        // databases. Every exception, including the one thrown on a failed synchronization, is
        // caught here without a message, so the restore result never depends on this step.
        try
        {
            ////读库内设置
            ESSysSettingRepo oRepoSys = new ESSysSettingRepo();
            oRepoSys.Connect(Global.g_connState, "", "");
            cESSysSetting oESSysSetting = oRepoSys.GetOption(false);//获取库内设置
            if (oESSysSetting == null) return;

            //用户账户整合开关
            if (!(oESSysSetting.ConsolidatedAccount)) return;

            ////用户账户整合
            ESUserRepo oRepoUser = new ESUserRepo();
            oRepoUser.Connect(Global.g_connState, "", "");
            if (!oRepoUser.SynchronousUserToOtherdb(""))
                throw new Exception(oRepoUser.ErrDescription);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// 选择已经备份网盘文件，选择已经备份网盘文件这页下一步处理
    /// </summary>
    private void TabSelectBackupFile_Active()
    {
        // Without a network-disk restore, Next on this page closes the wizard with OK.
        if (!RestoreModel.RestoreFileChecked)
        {
            //如果不还原网盘内容 则完成，执行完成
            SendWinMessageOk("");
            return;
        }

        // A blank restore folder makes the click do nothing.
        if (string.IsNullOrEmpty(RestoreModel.RestoreFilePath.Trim())) return;//还原目录未选择

        // Two checks run in order: the two backup names must share their timestamp part, and then
        // the folder contents must match the database. Either failure keeps this page.
        if (!CompareDBwithNFSFile())//20201208 确认数据库文件与网盘文件的备份时间应当一致
        {
            ShowErrorMessage(ResourceControl.LoadResString(44472));
            //所要还原的文件与数据库文件的备份时间或数据库名称不匹配，请正确选择所要还原的文件！

            return;
        }

        if (!CompareDBwithXML()) return;

        TabRestoreNFS();
    }

    //20201208 比较数据库文件与网盘文件的备份时间是否一致
    private bool CompareDBwithNFSFile()
    {
        // Compares the name parts from the first underscore on. For ESDBBak_0101.bak, the
        // extension is removed and the part is _0101; the folder nfs_0101 also yields _0101, so
        // they match. A name without an underscore makes IndexOf return -1, and Substring then
        // throws.
        FileInfo dbFileInfo = new FileInfo(RestoreModel.RestoreDBPath.Trim());
        string dbFileTimeSpan = (dbFileInfo.Name.Replace(dbFileInfo.Extension, "")).Substring(dbFileInfo.Name.IndexOf("_"));
        dbFileInfo = new FileInfo(RestoreModel.RestoreFilePath.Trim());
        string nfsFileTimeSpan = dbFileInfo.Name.Substring(dbFileInfo.Name.IndexOf("_"));
        if (dbFileTimeSpan != nfsFileTimeSpan) return false;
        return true;
    }

    //091001 比较数据库文件与XML文件
    private bool CompareDBwithXML()
    {
        cESRestore oRestore = new cESRestore();
        oRestore.Connect(Global.g_connState, "", "");

        string errMsg = "";
        // Returns false only when the comparison call succeeds but still reports something. A
        // mismatch text in errMsg is shown as information, or else a set ErrDescription is shown
        // as an error. When the call itself returns false, this method returns true.
        bool ret = oRestore.CompareDBwithXML(m_iAppId_Pre, RestoreModel.RestoreFilePath.Trim(), ref errMsg);
        if (ret)
        {
            if (!string.IsNullOrEmpty(errMsg))
            {
                ShowInfoMessage(ResourceControl.GetErrMsg(44480, new string[] { errMsg }));
                //输入的还原目录与数据库文件不匹配，因此与目录{0}相对应的网盘文件无法还原。
                return false;
            }
            else if (!string.IsNullOrEmpty(oRestore.ErrDescription))
            {
                ShowErrorMessage(oRestore.ErrDescription);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 还原网盘内容
    /// </summary>
    private void TabRestoreNFS()
    {
        // Prev is hidden and Next becomes OK, which Next maps to TabRestoreNFS_Active. The AddCol
        // order below must stay in step with CESEnum_GhNfs, because every later read and write
        // uses that enum's values as column indexes.
        ShowTabPage(4);
        RestoreModel.BtnPrevVisible = false;//上一步

        ////“下一步”改为“确定按钮”
        RestoreModel.BtnNextContent = ResourceControl.LoadResString(1);//确定

        ////查找当前应用系统分配的网盘目录
        ///gh的定义
        ///ghPopUp = 0;
        ///ghIcon = 1;
        ///ghServer = 2;
        ///ghIp = 3;
        ///ghWinUser = 4;
        ///ghWinUserPwdInput = 5;
        ///ghToPath = 6;
        ///ghErrMsg = 7;
        ///ghFolderId = 8; //不显示
        ///ghServerId = 9; //不显示
        ///ghPort = 10;    //不显示
        ///ghFolderName = 11; //不显示
        ///ghServerIp = 12; //不显示
        ///ghServerName = 13; //不显示
        ///ghFolderPath = 14; //不显示
        ///ghWinUserPwd = 15; //不显示

        grd.ClearCols();
        grd.AddCol("", true, 0, CESEnum_GridColEditStyle.eStyleImage, CESEnum_GridColDataType.eColIsString, null);//状态
        grd.AddCol(ResourceControl.LoadResString(44473), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);//服务器
        grd.AddCol(ResourceControl.LoadResString(44474), true, 0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString, null);//IP地址
        grd.AddCol(ResourceControl.LoadResString(44483), true, 0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString, null);//登录帐号
        grd.AddCol(ResourceControl.LoadResString(44484), true, 0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString, null);//登录口令
        grd.AddCol(ResourceControl.LoadResString(44475), true, 0, CESEnum_GridColEditStyle.eStylePopup, CESEnum_GridColDataType.eColIsString, null);//目录
        grd.AddCol(ResourceControl.LoadResString(44476), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);//状态
        //隐藏的数据
        grd.AddCol("FolderId", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
        grd.AddCol("ServerId", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
        grd.AddCol("Port", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
        grd.AddCol("FolderName", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
        grd.AddCol("ServerIp", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
        grd.AddCol("ServerName", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
        grd.AddCol("FolderPath", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
        grd.AddCol("WinUserPwd", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);

        // The folder repository is connected with the application's own database name placed into
        // the connection state, so GetAll lists that application's folders.
        NFSFolderRepo oNFSFolderObj = new NFSFolderRepo();

        //20060411
        ESApplicationRepo appRepo = new ESApplicationRepo();
        appRepo.Connect(Global.g_connState, "", "");
        CESTypeConnState oState = new CESTypeConnState();
        oState = Global.g_connState;
        oState.db = appRepo.GetDBNameByAppId(m_iAppId_Pre);

        oNFSFolderObj.Connect(oState, "", "");//20060411

        CESType_FolderFilter condFolder = new CESType_FolderFilter();//20051117 同时入库
        cNFSFolders oNFSFolders = oNFSFolderObj.GetAll(condFolder);

        cNFSFolder oNFSFolder;
        for (int i = 0; i < oNFSFolders.Count; i++)
        {
            oNFSFolder = oNFSFolders[i];

            //FolderUse
            //0 : 外链暂存目录（FolderDefault）
            //1 : 系统网盘目录
            //2 : 系统临时目录

            if (oNFSFolder.UseFor == 1)
            {
                 // Only folders with UseFor 1 get a row, appended at RowCount. The visible server
                 // cell joins the server and folder names. The login password cell starts empty,
                 // and the hidden last cell keeps the stored password, which is used when no
                 // account is typed. The hidden FolderId cell receives the folder's AppId.
                 grd.SetRow(grd.RowCount, new object[] {
                    new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/blank.png"), null)),
                    Path.Combine(oNFSFolder.ServerName,oNFSFolder.FolderName),
                    oNFSFolder.Ip,
                    oNFSFolder.WinUser,
                    "",
                    oNFSFolder.Path,//路径
                    "",
                    oNFSFolder.AppId,
                    oNFSFolder.ServerId,
                    oNFSFolder.Port,
                    oNFSFolder.FolderName,
                    oNFSFolder.Ip,
                    oNFSFolder.ServerName,
                    oNFSFolder.Path,
                    oNFSFolder.WinUserPwd
                    });
            }

        }
    }

    /// <summary>
    /// Column indexes used with GetValText and SetVal on the folder grid. Values start at 1 and
    /// follow the order in which TabRestoreNFS adds its columns, so the two must change together.
    /// </summary>
    private enum CESEnum_GhNfs
    {
        eGhIcon = 1,
        eGhServer,
        eGhIp,
        eGhWinUser,
        eGhWinUserPwdInput,
        eGhToPath,
        eGhErrMsg,
        eGhFolderId,
        eGhServerId,
        eGhPort,
        eGhFolderName,
        eGhServerIp,
        eGhServerName,
        eGhFolderPath,
        eGhWinUserPwd
    }

    //还原网盘内容，还原网盘内容这页下一步处理
    private async void TabRestoreNFS_Active()
    {
        //检查恢复目标，有一个没有通过则无法继续操作
        if (grd.RowCount > 0 && !CheckFolders()) return;

        //检查服务器空间需求
        if (!CheckSpaceOnServer()) return;

        // Folder checks run only when the grid has rows, while the space check always runs; if
        // either fails, the page stays without asking. This call only asks for confirmation, and
        // the copying itself happens in RestoreNFS.
        SendWinConfirmMessage(ResourceControl.LoadResString(44479), "", ButtonEnum.YesNo, Icon.Question);//恢复系统网盘备份，会将物理目录中的同名文件覆盖，是否继续?
    }

    /// <summary>
    /// On success the caption becomes the finish caption, so the next Next click closes the dialog
    /// through the last-page branch. On failure the caption stays OK, and Next runs the checks
    /// again.
    /// </summary>
    public void RestoreNFS()
    {
        //还原网盘备份文件夹到网盘
        if (!RestoreFile()) return;

        RestoreModel.BtnNextContent = ResourceControl.LoadResString(44224);//执行还原
    }

    //检查恢复和文件目标在服务器上的权限
    private bool CheckFolders()
    {
        string ip;//20162204

        string errMsg = "";
        string winUser = "";
        string winUserPwd = "";
        string serverId;
        string folderName;
        string serverIp;
        string filePath;

        cESRestore restore = new cESRestore();
        restore.Connect(Global.g_connState, "", "");

        int iErrMsg = 0;
        // Every row is checked, even after a failure, so each row gets its own result. errMsg is
        // reset per row, which clears the message cell of a row that passes. A failing row gets
        // the delay icon and marks the whole check as failed.
        for (int i = 0; i < grd.RowCount; i++)
        {
            ip = grd.GetValText(i, (int)CESEnum_GhNfs.eGhIp);
            GetWinUserAndPwdFromGrid(i, ref winUser, ref winUserPwd);
            serverId = grd.GetValText(i, (int)CESEnum_GhNfs.eGhServerId);
            filePath = grd.GetValText(i, (int)CESEnum_GhNfs.eGhToPath);
            folderName = grd.GetValText(i, (int)CESEnum_GhNfs.eGhFolderName);
            serverIp = grd.GetValText(i, (int)CESEnum_GhNfs.eGhServerIp);
            errMsg = "";
            if (!restore.CheckFolders(m_iAppId_Pre, ip, serverId, winUser, winUserPwd, folderName, filePath, ref errMsg))
            {
                grd.SetVal(i, (int)CESEnum_GhNfs.eGhIcon,
                    new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/DELAY.png"), null)));
                iErrMsg = 1;
            }

            grd.SetVal(i, (int)CESEnum_GhNfs.eGhErrMsg, errMsg);
        }

        try
        {
            if (iErrMsg == 1)
            {
                // Scrolls right so the message column is visible; any scrolling error is ignored.
                grd.ScrollToHorizontalEnd();
            }
        }
        catch { }

        if (iErrMsg == 0)
            return true;
        else
            return false;
    }

    //还原网盘备份文件夹到网盘
    private bool RestoreFile()
    {
        string ip;
        string winUser = "";
        string winUserPwd = "";
        string serverId;
        string folderName;
        string serverIp;
        string filePath;
        string serverPath;
        string srcPath;
        string destPath;
        string[] path;
        int resumePoint = 0;

        //创建命令发送对象
        NFSCmd.GetNFSCmd(Global.g_connState);
        // Uploads need the shared command object, so without it nothing is restored.
        if (NFSCmd.g_oNFSCmd == null) return false;

        cESRestore oESRestore = new cESRestore();
        oESRestore.Connect(Global.g_connState, "", "");

        // Rows are handled in order. The first failure stops the loop, so rows already done keep
        // their ok icon and later rows stay untouched.
        for (int i = 0; i < grd.RowCount; i++)
        {
            ip = grd.GetValText(i, (int)CESEnum_GhNfs.eGhIp);
            GetWinUserAndPwdFromGrid(i, ref winUser, ref winUserPwd);
            serverId = grd.GetValText(i, (int)CESEnum_GhNfs.eGhServerId);
            filePath = grd.GetValText(i, (int)CESEnum_GhNfs.eGhToPath);
            folderName = grd.GetValText(i, (int)CESEnum_GhNfs.eGhFolderName);
            serverIp = grd.GetValText(i, (int)CESEnum_GhNfs.eGhServerIp);
            serverPath = grd.GetValText(i, (int)CESEnum_GhNfs.eGhServerName);
            srcPath = grd.GetValText(i, (int)CESEnum_GhNfs.eGhFolderPath);
            // This keeps the last path segment without its leading separator, so Path.Combine
            // joins it under the restore folder and the server name.
            destPath = srcPath.Substring(srcPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            // Builds the backup copy's location from the restore folder, the row's server name and
            // the last segment of the stored folder path. For example, restore folder R, server S
            // and a folder path ending in docs give R\S\docs.
            srcPath = Path.Combine(RestoreModel.RestoreFilePath.Trim(), serverPath, destPath);
            // The upload is skipped only when the target server is this machine and the target
            // path already equals the backup copy; in that case only the database update below
            // runs.
            if (!ComputerHelper.IsLocalHost(ip) || filePath != srcPath)
            {
                // The direct subfolders of the backup copy are uploaded one by one into the target
                // path. A missing backup folder makes GetDirectories throw.
                path = Directory.GetDirectories(srcPath);
                for (int j = 0; j < path.Length; j++)
                {
                    // The server id cell must hold an integer, since int.Parse throws otherwise.
                    if (!NFSCmd.g_oNFSCmd.UploadFolder(ip, int.Parse(serverId), winUser, winUserPwd, path[j], filePath, false, 0, ref resumePoint))
                    {
                        ShowErrorMessage(NFSCmd.g_oNFSCmd.ErrDesc);
                        return false;
                    }
                }
            }
            //还原网盘后修改数据库和相关的文件
            if (!oESRestore.ChangeDBAfterRestoreNFSFiles(m_iAppId_Pre, folderName, ip, winUser, winUserPwd, serverId, filePath))
            {
                ShowErrorMessage(oESRestore.ErrDescription);
                return false;
            }

            // The ok icon is set only after both the upload and the database update succeed for
            // this row.
            grd.SetVal(i, (int)CESEnum_GhNfs.eGhIcon,
                new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/ok.png"), null)));
        }

        return true;
    }

    //检查目标文件系统的空间是否足够还原网盘数据
    private bool CheckSpaceOnServer()
    {
        XmlDocument xml = new XmlDocument();
        try
        {
            // NFSInfo.xml in the restore folder lists the backed-up servers and folders. If it
            // cannot be loaded, a message is shown and the check fails.
            xml.Load(Path.Combine(RestoreModel.RestoreFilePath.Trim(), "NFSInfo.xml"));
        }
        catch (Exception ex)
        {
            ShowErrorMessage(ResourceControl.LoadResString(44481));//XML文件加载失败！
            return false;
        }

        //创建命令发送对象
        NFSCmd.GetNFSCmd(Global.g_connState);
        if (NFSCmd.g_oNFSCmd == null) return false;

        string ip;
        string winUser = "";
        string winUserPwd = "";
        string serverName;
        string filePath;
        string folderName;
        string serverIp;
        string diskName;
        string filePathComp;

        string port = "";
        string disk = "";
        long space;

        XmlElement server;
        XmlElement dir;
        XmlNode node;
        // A second document collects the needed space per target ip and per drive; it is then
        // compared with the free space each server reports.
        XmlDocument resultXmlObj = new XmlDocument();
        XmlElement root = resultXmlObj.CreateElement("root");
        resultXmlObj.AppendChild(root);

        cESRestore restore = new cESRestore();
        restore.Connect(Global.g_connState, "", "");

        for (int i = 0; i < grd.RowCount; i++)
        {
            ip = grd.GetValText(i, (int)CESEnum_GhNfs.eGhIp);
            GetWinUserAndPwdFromGrid(i, ref winUser, ref winUserPwd);
            serverName = grd.GetValText(i, (int)CESEnum_GhNfs.eGhServerName);
            filePath = grd.GetValText(i, (int)CESEnum_GhNfs.eGhToPath);
            port = grd.GetValText(i, (int)CESEnum_GhNfs.eGhPort);
            folderName = grd.GetValText(i, (int)CESEnum_GhNfs.eGhFolderName);
            serverIp = grd.GetValText(i, (int)CESEnum_GhNfs.eGhServerIp);
            // Each row is looked up in the backup list by its server ip and folder name, and a row
            // with no entry stops the check.
            node = xml.SelectSingleNode(string.Format("root/server[@ip='{0}']/folder[@name='{1}']", serverIp, folderName));
            if (node == null)
            {
                ShowErrorMessage(ResourceControl.LoadResString(6607));//还原应用数据库失败，
                return false;
            }

            dir = ((XmlElement)node);
            filePathComp = dir.GetAttribute("phyPath");
            // The backup copy of a folder lives at RestoreFilePath\serverName\<last segment of
            // phyPath>. Substring drops the leading separator, so Path.Combine keeps the earlier
            // parts. The folder's size is summed recursively to get the space it needs.
            space = GetDirectorySize(Path.Combine(RestoreModel.RestoreFilePath.Trim(), serverName, filePathComp.Substring(filePathComp.LastIndexOf(Path.DirectorySeparatorChar) + 1)));
            folderName = filePathComp.Substring(filePathComp.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            // Uses the same skip test as RestoreFile, so only folders that will actually be
            // uploaded count toward the needed space.
            if (!ComputerHelper.IsLocalHost(ip) || filePath != Path.Combine(RestoreModel.RestoreFilePath.Trim(), serverName, folderName))
            {
                //检查同一IP下的应用和网盘是否同属系统网盘(１)
                //Server ip=当前文件夹的IP 比较是否系统网盘
                //如果application/server ip=当前文件夹的ip 都是系统网盘
                //检查同一IP下的应用和网盘是否同属系统网盘(２)
                //Server ip=当前文件夹的IP 比较是否系统网盘
                //如果application/server ip<>当前文件夹的ip 都不是系统网盘(现可以不考虑)
                diskName = filePath.Substring(0, 2);
                // One server element per target ip carries the login and port that ListDisk needs
                // later; it is created the first time that ip appears.
                node = resultXmlObj.SelectSingleNode(string.Format("root/server[@ip='{0}']", ip));
                if (node == null)
                {
                    server = resultXmlObj.CreateElement("server");
                    root.AppendChild(server);
                    root.AppendChild(server);
                    server.SetAttribute("ip", ip);
                    server.SetAttribute("winUser", winUser);
                    server.SetAttribute("winUserPwd", winUserPwd);
                    server.SetAttribute("port", port);
                }
                else
                    server = (((XmlElement)node));

                // Disk elements are keyed by the first two characters of the target path, such as
                // D: for D:\share. A second folder on the same drive adds to the stored total: 300
                // plus 200 gives 500.
                node = server.SelectSingleNode(string.Format("disk[@name='{0}']", diskName));
                if (node == null)
                {
                    dir = resultXmlObj.CreateElement("disk");
                    server.AppendChild(dir);
                    dir.SetAttribute("name", diskName);
                    dir.SetAttribute("space", space.ToString());
                }
                else
                {
                    dir = ((XmlElement)node);
                    dir.SetAttribute("space", (double.Parse(dir.GetAttribute("space")) + space).ToString());
                }
            }
        }

        XmlDocument diskXml = new XmlDocument();
        XmlNodeList servers = resultXmlObj.SelectNodes("root/server");
        for (int i = 0; i < servers.Count; i++)
        {
            server = ((XmlElement)servers[i]);
            // ListDisk returns an XML list of drives for one server, and an empty or null answer
            // stops the check with the command's error.
            disk = NFSCmd.g_oNFSCmd.ListDisk(server.GetAttribute("ip"), int.Parse(server.GetAttribute("port")), server.GetAttribute("winUser"), server.GetAttribute("winUserPwd"));
            if (disk == "" || disk == null)
            {
                ShowErrorMessage(NFSCmd.g_oNFSCmd.ErrDesc);
                return false;
            }

            diskXml.LoadXml(disk);
            XmlNodeList dirs = server.ChildNodes;
            for (int j = 0; j < dirs.Count; j++)
            {
                dir = ((XmlElement)dirs[j]);
                // Every drive that needs space must appear in the server's list.
                node = diskXml.SelectSingleNode(string.Format("DiskInfoList/disk[@name='{0}']", dir.GetAttribute("name")));
                if (node == null)
                {
                    ShowErrorMessage("loading ListDiskXml error!");
                    return false;
                }

                // Compares the drive's reported free space with the summed need; both are parsed
                // as numbers.
                if (double.Parse(((XmlElement)node).GetAttribute("freeSpace")) < double.Parse(dir.GetAttribute("space")))
                {
                    ShowErrorMessage(ResourceControl.LoadResString(44478));//服务器空间不足！
                }
            }
        }


        return true;
    }

    //从表格中获得登录帐号和口令
    private void GetWinUserAndPwdFromGrid(int r, ref string winUser, ref string winUserPwd)
    {
        // The typed password goes with the typed account. When no account is typed, the stored
        // password from the hidden column is used instead. Either way it passes through
        // EncrpytWinUserPwd, so callers always receive that encrypted form.
        winUser = grd.GetValText(r, (int)CESEnum_GhNfs.eGhWinUser);
        winUserPwd = grd.GetValText(r, (int)CESEnum_GhNfs.eGhWinUserPwdInput);
        if (string.IsNullOrEmpty(winUser))
        {
            //由系统用户的口令
            winUserPwd = grd.GetValText(r, (int)CESEnum_GhNfs.eGhWinUserPwd);//20060612
        }

        //重要，必须是加密后的口令字符串
        cNFSServer oServer = new cNFSServer();
        winUserPwd = oServer.EncrpytWinUserPwd(winUserPwd);
    }

    //计算目录及其子目录中所有文件的大小
    private long GetDirectorySize(string path)
    {
        // Sums file lengths recursively. For example, two files of 100 and 50 bytes plus a
        // subfolder holding 30 bytes give 180.
        long size = 0;
        string[] files = Directory.GetFiles(path);
        for (int i = 0; i < files.Length; i++)
        {
            size += new FileInfo(files[i]).Length;
        }
        string[] dirs = Directory.GetDirectories(path);
        for (int i = 0; i < dirs.Length; i++)
        {
            size += GetDirectorySize(dirs[i]);
        }
        return size;
    }

    /// <summary>
    /// Switches the restore-page inputs and all three wizard buttons together; TabRestoreDB_Active
    /// turns them off for the restore and back on afterwards.
    /// </summary>
    private void ControlEnable(bool enable)
    {
        RestoreModel.TxtRestoreDBEnabled = enable;
        RestoreModel.BtnRestoreDBEnabled = enable;
        RestoreModel.BtnPrevEnabled = enable;
        RestoreModel.BtnNextEnabled = enable;
        RestoreModel.BtnCancelEnabled = enable;
    }

    /// <summary>
    /// Opens the remote folder browser for row r and writes the chosen path into column c. Both the
    /// ip and the port cells must be filled, or an error is shown instead.
    /// </summary>
    public async void PopUp(int r, int c)
    {
        if (string.IsNullOrEmpty(grd.GetValText(r, (int)CESEnum_GhNfs.eGhIp)) || string.IsNullOrEmpty(grd.GetValText(r, (int)CESEnum_GhNfs.eGhPort)))
        {
            ShowErrorMessage(ResourceControl.LoadResString("R1513"));
            return;
        }
        string winUser = "";
        string winUserPwd = "";
        GetWinUserAndPwdFromGrid(r, ref winUser, ref winUserPwd);
        string path = "";
        frm_RemoteDir f = new frm_RemoteDir();
        await f.ShowAndReturn(Global.MainWnd, grd.GetValText(r, (int)CESEnum_GhNfs.eGhIp), grd.GetValInt(r, (int)CESEnum_GhNfs.eGhPort), winUser, winUserPwd);

        // The selection is read from the dialog's view model after it closes, and an empty
        // selection leaves the cell unchanged.
        path = ((RemoteDirViewModel)(f.DataContext)).SelPath;
        if (!string.IsNullOrEmpty(path))
            grd.SetVal(r, c, path);
    }
}
