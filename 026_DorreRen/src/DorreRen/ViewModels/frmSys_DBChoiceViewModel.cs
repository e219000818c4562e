/*
 * Drives the uninstall dialog that either keeps the databases or drops them, with an optional
 * backup to a folder first. Load reads server.ini once into the shared connection state oSt. It
 * then adjusts the backup controls by whether the database server is this machine and whether the
 * DBMS is the file-based type. OK and RunQuiet both go through DropDB, which backs up and drops
 * every application database listed in ESSystem's ES_Application, then ESModel, ESSystem and
 * ESUpg, and finally the main database for the enterprise types. Progress and messages go to bound
 * properties, or to modMain.showMsg in quiet mode.
 */
using System;
using System.IO;
using Avalonia.Controls;
using DorreRen.Public;
using DorreRen.Views;
using CLDBCommon;
using CommunityToolkit.Mvvm.ComponentModel;
using MsBox.Avalonia.Enums;

namespace DorreRen.ViewModels;

public partial class frmSys_DBChoiceViewModel : ViewModelBase
{
    #region MVVM fields

    [ObservableProperty] private string _txtPathText = "";
    [ObservableProperty] private bool _txtPathVisible;
    [ObservableProperty] private bool _btnPathVisible;
    [ObservableProperty] private bool _chkDropDBVisible;
    [ObservableProperty] private string _chkDropDBpText;
    [ObservableProperty] private int _progressValue;
    [ObservableProperty] private bool _isShowProgressBar;
    [ObservableProperty] private bool _rdoDropDBEnabled;
    [ObservableProperty] private bool _rdoKeepDBEnabled;
    [ObservableProperty] private bool _chkBackUpEnabled;
    [ObservableProperty] private bool _chkBackUpVisible;
    [ObservableProperty] private string _chkBackUpText;
    [ObservableProperty] private bool _btnOKEnabled;
    [ObservableProperty] private bool _btnPathEnabled = true;
    [ObservableProperty] private bool _txtPathEnabled = true;
    [ObservableProperty] private string _lblMsgText;
    [ObservableProperty] private bool _lblMsgVisible;

    #endregion

    /// <summary>
    /// Filled by ReadIni_ and later changed by DropMainDB, which sets mainDatabase to entryDb and
    /// saves the file back to server.ini.
    /// </summary>
    private ServerIni oServerIni = null;
    private IDBM20 oIDBM = null;
    private int maxStep = 0;
    /// <summary>
    /// Connection state used by every step; GetState_ fills it only once, guarded by assigned == 1.
    /// </summary>
    private CESTypeConnState oSt = new CESTypeConnState();
    /// <summary>
    /// Percentage added on each DropDb_ call; InitProgress recomputes it from maxStep.
    /// </summary>
    private int prgStep = 1;
    /// <summary>
    /// Set at load; ControlEnable re-enables the folder browse button only when this is true.
    /// </summary>
    private bool bIsLocalHost = false;
    private bool _rdoKeepDBChecked = true;
    private bool _rdoDropDBChecked = false;
    private bool _chkBackUpChecked = true;
    /// <summary>
    /// Checking fills the path with the startup folder and unchecking clears it. DropDb_ treats an
    /// empty path as "no backup", so unchecking is enough to skip backups.
    /// </summary>
    public bool ChkBackUpChecked
    {
        get => _chkBackUpChecked;
        set
        {
            _chkBackUpChecked = value;
            BtnPathVisible = value;
            TxtPathVisible = value;
            if (value)
            {
                TxtPathText = modInitDBFunc.StartupPath();
            }
            else
            {
                TxtPathText = "";
            }
        }
    }

    /// <summary>
    /// Selecting drop shows the backup controls unless the DBMS is the file-based type. It also
    /// re-checks backup, whose setter resets the path to the startup folder.
    /// </summary>
    public bool RdoDropDBChecked
    {
        get => _rdoDropDBChecked;
        set
        {
            _rdoDropDBChecked = value;
            if (value)
            {
                TxtPathVisible = !(oSt.dbmsType == DBMSTypes.DBMSTYPE_ESENTERPRISE_FILEDB);
                BtnPathVisible = !(oSt.dbmsType == DBMSTypes.DBMSTYPE_ESENTERPRISE_FILEDB);
                ChkBackUpVisible = !(oSt.dbmsType == DBMSTypes.DBMSTYPE_ESENTERPRISE_FILEDB);
                ChkBackUpChecked = true;
                TxtPathText = modInitDBFunc.StartupPath();
            }
        }
    }

    /// <summary>
    /// Keep only hides the backup controls; the path and the backup check keep their values.
    /// </summary>
    public bool RdoKeepDBChecked
    {
        get => _rdoKeepDBChecked;
        set
        {
            _rdoKeepDBChecked = value;
            if (value)
            {
                TxtPathVisible = false;
                BtnPathVisible = false;
                ChkBackUpVisible = false;
            }
        }
    }

    public frmSys_DBChoiceViewModel()
    {
    }

    frm_Base window;

    /// <summary>
    /// Defaults to Cancel so that a close without OK reports Cancel.
    /// </summary>
    public frmSys_DBChoiceViewModel(frm_Base me) : this()
    {
        window = me;
        if (window != null)
        {
            window.DialogResult = DialogResult.Cancel;
        }
    }

    internal void frmSys_DBChoice_Load()
    {
        GetState_();


        ChkBackUpText = "删除前，先备份到以下目录:";
        if (oSt.assigned == 1)
        {
            string strServer = oSt.dbServer;
            string d;
            // Only the host part decides locality; for example "HOST\INST" gives "HOST". A name
            // with no backslash, or one starting with a backslash (n == 0), is used whole.
            int n = strServer.IndexOf("\\");
            if (n > 0)
            {
                d = strServer.Substring(0, n);
            }
            else
            {
                d = strServer;
            }
            bIsLocalHost = IsLocalHost_(d);
            if (!bIsLocalHost)
            {
                // For a remote server the backup folder lies on that server, so browsing locally
                // is disabled.
                ChkBackUpText = ResourceControl.LoadResString(39720, "删除前，先备份到数据库服务器 @ 上的以下目录中（要求此目录必须存在）:");
                BtnPathEnabled = false;
            }

            if (oSt.dbmsType == DBMSTypes.DBMSTYPE_ESENTERPRISE_FILEDB)
            {
                ChkBackUpVisible = false;
                TxtPathVisible = false;
                BtnPathVisible = false;
            }
        }

        // ControlEnable does not re-enable browsing when bIsLocalHost is false, so the remote
        // setting above stays in force.
        ControlEnable();
    }

    #region 静默模式

    /// <summary>
    /// Returns 0 on success and 1 on a failed drop or any exception; it always drops with backup.
    /// </summary>
    internal int RunQuiet()
    {
        try
        {
            ShowMessage(ResourceControl.LoadResString(39730, "静默卸载：删除数据库，删除前先备份。"));
            // The drop setter already sets the path; the empty check below only covers a startup
            // path that comes back empty.
            RdoDropDBChecked = true;
            ChkBackUpChecked = true;
            if (string.IsNullOrEmpty(TxtPathText))
            {
                TxtPathText = modInitDBFunc.StartupPath();
            }

            ShowMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(39731, "备份目录：@"),TxtPathText));
            if (!Directory.Exists(TxtPathText.Trim()))
            {
                Directory.CreateDirectory(TxtPathText.Trim());
            }

            if (!DropDB())
            {
                ShowMessage(ResourceControl.LoadResString(39732, "静默卸载失败。"));
                return 1;
            }

            ShowMessage(ResourceControl.LoadResString(39733, "静默卸载完成。"));
            return 0;
        }
        catch (Exception ex)
        {
            ShowError_(ex.Message);
            return 1;
        }
    }

    #endregion

    /// <summary>
    /// Runs as async void, so the path is updated only after the dialog closes and only when a
    /// folder was chosen.
    /// </summary>
    internal async void btnPath_Click()
    {
        OpenFolderDialog dialog = new()
        {
            Title = "请选择一个文件夹",
        };

        string result = await dialog.ShowAsync(window);

        if (!string.IsNullOrEmpty(result))
        {
            Console.WriteLine("你选择的文件夹: " + result);
            TxtPathText = result;
        }
    }

    internal void btnCancel_Click()
    {
        window.DialogResult = DialogResult.Cancel;
        window.Close();
    }

    /// <summary>
    /// Keeping the databases closes with OK at once. Dropping validates, creates a missing folder,
    /// and leaves the dialog open if DropDB fails, since DropDB has already shown the error.
    /// </summary>
    internal void btnOK_Click()
    {
        if (RdoDropDBChecked)
        {
            if (!Valid())
                return;

            if (!string.IsNullOrEmpty(TxtPathText.Trim()))
            {
                if (!Directory.Exists(TxtPathText.Trim()))
                {
                    ShowError_(ResourceControl.LoadResString(39723, "此目录不存在将新建"));
                    Directory.CreateDirectory(TxtPathText.Trim());
                }
            }

            if (!DropDB())
                return;
        }

        window.DialogResult = DialogResult.OK;
        window.Close();
    }

    /// <summary>
    /// Rejects only the case of drop plus backup with an empty path, and only for DBMS types other
    /// than the file-based one.
    /// </summary>
    bool Valid()
    {
        if (RdoDropDBChecked)
        {
            if (ChkBackUpChecked)
            {
                if (string.IsNullOrEmpty(TxtPathText))
                {
                    if (oSt.dbmsType != DBMSTypes.DBMSTYPE_ESENTERPRISE_FILEDB)
                    {
                        ShowError_(ResourceControl.LoadResString(39709, "请选择数据库备份目录"));

                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true when ESSystem does not exist, since there is nothing to drop. Returns false
    /// when the state is unassigned or any step throws; the finally block clears the message and
    /// hides progress either way.
    /// </summary>
    bool DropDB()
    {
        try
        {
            
            if (!InitDBM())
            {
                return false;
            }

            if (!oIDBM.CheckDbExists("ESSystem"))
                return true;
            // Switches the database to ESSystem so the application list can be read.
            CESTypeConnState st = oSt;
            st.db = "ESSystem";
            IDBAccessor dba = DBHelper.CreateDba(st, "");
            string SQL = "select Db from ES_Application";
            cESParams param = new cESParams();
            IESRecordset rs = dba.ExecQuery(SQL, param);
            // One step per application plus ESModel, ESSystem and ESUpg. For example, 4
            // applications give maxStep 7, and prgStep is 100 / 7 = 14 by integer division.
            maxStep = rs.rowCount + 3;
            InitProgress();
            LblMsgVisible = true;
            while (!rs.eof)
            {
                // File-based databases are dropped without a backup.
                DropDb_(((string)rs.get_fieldsText("Db")),
                        !(dba.DBMSType == DBMSTypes.DBMSTYPE_ESENTERPRISE_FILEDB));
                rs.MoveNext();
            }
            rs.Close();
            DropDb_("ESModel", !(dba.DBMSType == DBMSTypes.DBMSTYPE_ESENTERPRISE_FILEDB));
            DropDb_("ESSystem", !(dba.DBMSType == DBMSTypes.DBMSTYPE_ESENTERPRISE_FILEDB));
            // ESUpg is never backed up.
            DropDb_("ESUpg", false);
            DropMainDB();
        }
        catch (Exception ex)
        {
            ShowError_(ex.Message);
            return false;
        }
        finally
        {
            ClearMessage();
            HideProgress();
        }

        return true;
    }

    /// <summary>
    /// The first failed backup or drop throws with the DBM error text, which stops DropDB before
    /// any later database is touched.
    /// </summary>
    void DropDb_(string dbName, bool backupDB = true)
    {
        RefreshProgress();
        string backupPath = TxtPathText.Trim();
        backupDB = backupDB && !string.IsNullOrEmpty(backupPath);
        if (backupDB)
        {
            ShowMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(39717, "备份数据库 @ ......"), dbName));
            //备份数据库到指定路径
            string dbTool = DBHelper.GetDBManageTool(oSt);
            // The backup file is named after the database, with .bak for SQL Server and .dmp
            // otherwise; for example, ESModel.bak.
            if (!oIDBM.BackupDB(dbName, backupPath, dbName + (oSt.dbmsType == DBMSTypes.DBMSTYPE_MSSQLSERVER ? ".bak" : ".dmp"), oSt, dbTool, true))
                throw new Exception(oIDBM.ErrInfo.ErrDescription);
        }


        ShowMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(39718, "删除数据库 @ ......"), dbName));
        if (!oIDBM.DropDB(dbName))
        {
            throw new Exception(oIDBM.ErrInfo.ErrDescription);
        }
    }


    /// <summary>
    /// Runs only for the two enterprise types. The order is: save server.ini with mainDatabase =
    /// entryDb, clear SQL Server connections, recreate the DBM object, then drop ESMasterDB.
    /// </summary>
    void DropMainDB()
    {
        if (oSt.dbmsType == DBMSTypes.DBMSTYPE_ESENTERPRISE ||
            oSt.dbmsType == DBMSTypes.DBMSTYPE_ESENTERPRISE_FILEDB)
        {
            oServerIni.mainDatabase = oServerIni.entryDb;
            oServerIni.Write(modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "server.ini");
            new cDBAccessorCreator().ClearSqlServerConns();
            oIDBM = IDBMFactory.CreateIDBM(oSt.dbmsType, oSt);
            if (!oIDBM.DropMainDB("ESMasterDB"))
            {
                throw new Exception(oIDBM.ErrInfo.ErrDescription);
            }
        }
    }


    /// <summary>
    /// Returns false when GetState_ could not assign the state, for example when reading server.ini
    /// failed.
    /// </summary>
    bool InitDBM()
    {
        GetState_();
        if (oSt.assigned == 1)
        {
            oIDBM = IDBMFactory.CreateIDBM(oSt.dbmsType, oSt);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs only once. If reading the ini fails, it shows an error and leaves assigned unset.
    /// Otherwise it points db at the system database for SQL Server and Oracle and marks the state
    /// local.
    /// </summary>
    void GetState_()
    {
        if (oSt.assigned == 1)
            return;
        if (!ReadIni_())
        {
            ShowError_(ResourceControl.LoadResString(39719, "服务器配置文件不存在。"));
        }
        else
        {
            if (oSt.dbmsType == DBMSTypes.DBMSTYPE_MSSQLSERVER)
            {
                oSt.db = "master";
            }
            else if (oSt.dbmsType == DBMSTypes.DBMSTYPE_ORACLE)
            {
                oSt.db = "SYSDBA";
            }

            oSt.isLocal = 1; //大部分情况是在本地机器机上操作
            oSt.assigned = 1;
        }
    }

    /// <summary>
    /// Any exception while reading or mapping the file yields false. The stored password is
    /// decrypted and marked as plain.
    /// </summary>
    bool ReadIni_()
    {
        try
        {
            oServerIni = new ServerIni();
            oServerIni.Read(modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "server.ini");
            oSt.server = oServerIni.server;
            oSt.port = oServerIni.port;
            oSt.dtcHost = oServerIni.dtcHost;
            oSt.dbmsType = oServerIni.dbmsType;
            oSt.dbServer = oServerIni.dbServer;
            oSt.dbPort = oServerIni.dbPort;
            oSt.db = oServerIni.db;
            oSt.uid = oServerIni.dbUid;
            oSt.pwd = DBHelper.DecryptDbPwd_(oServerIni.dbPwd, false);
            oSt.pwdPlain = (int) PASSWORDTYPE.ptPasswordPlain;
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    bool IsLocalHost_(string server)
    {
        return ComputerHelper.IsLocalHost(server);
    }


    /// <summary>
    /// DropDB always passes a maxStep of at least 3, so the division never sees zero.
    /// </summary>
    void InitProgress()
    {
        prgStep = 100 / maxStep;
        ShowProgress();
    }

    /// <summary>
    /// Caps at 100. In the 7-step example, six calls reach 84 and the seventh gives 98; a further
    /// call would give 112, which is capped to 100.
    /// </summary>
    void RefreshProgress()
    {
        if (!((ProgressValue + prgStep < 100)))
        {
            ProgressValue = 100;
        }
        else
        {
            ProgressValue = ProgressValue + prgStep;
        }
    }

    void ClearMessage()
    {
        LblMsgText = "";
    }

    /// <summary>
    /// Quiet mode has no visible dialog, so text goes through modMain.showMsg instead of the label.
    /// </summary>
    void ShowMessage(string txt)
    {
        if (modMain.QuietMode)
        {
            modMain.showMsg(txt);
        }
        else
        {
            LblMsgText = txt;
        }
    }

    /// <summary>
    /// In quiet mode errors are printed with a prefix instead of a message box, so RunQuiet never
    /// waits for user input.
    /// </summary>
    void ShowError_(string txt)
    {
        if (modMain.QuietMode)
        {
            modMain.showMsg(ResourceControl.LoadResString(39734, "错误：") + txt);
        }
        else
        {
            ShowErrorMessage(txt, "", ButtonEnum.Ok, Icon.Error);
        }
    }

    /// <summary>
    /// Locks every input while the drop runs; HideProgress undoes this and resets the bar to 0.
    /// </summary>
    void ShowProgress()
    {
        IsShowProgressBar = true;
        ControlUnable();
    }

    void HideProgress()
    {
        IsShowProgressBar = false;
        ProgressValue = 0;
        ControlEnable();
    }

    /// <summary>
    /// Only enables controls. Path controls left disabled stay so when backup is unchecked, and
    /// browsing comes back only for a local server.
    /// </summary>
    void ControlEnable()
    {
        RdoDropDBEnabled = true;
        RdoKeepDBEnabled = true;
        ChkBackUpEnabled = true;
        BtnOKEnabled = true;
        if (ChkBackUpChecked)
        {
            TxtPathEnabled = true;
            if (bIsLocalHost) //如果是本地的则可以浏览目录
                BtnPathEnabled = true;
        }

        
    }

    void ControlUnable()
    {
        RdoDropDBEnabled = false;
        RdoKeepDBEnabled = false;
        ChkBackUpEnabled = false;
        BtnOKEnabled = false;
        TxtPathEnabled = false;
        BtnPathEnabled = false;
    }
}
