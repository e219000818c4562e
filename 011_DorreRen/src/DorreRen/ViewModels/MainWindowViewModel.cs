/*
 * Runs a database install dialog that connects over ODBC to one of the four product types in
 * CboDbProductSource and writes server.ini. It then either upgrades an existing ESSystem set or
 * drops and rebuilds ESSystem, ESModel, ESApp1 and ESUpg. Choosing a product or the local/remote
 * option resets the bound form fields through checkDBState and CheckDBIsLocal. OK runs
 * PreCheckInput and then Deal, which tests the connection, fills the shared m_oSt through InitDBM
 * and calls the IDBM20 and accessor helpers. Every database it creates is recorded in m_sNewDbs so
 * Rollback can drop them. Outcomes go to InstallDBResult.txt as status|message lines, and RunQuiet
 * drives the same path from a DbConnConfig and returns an exit code.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CLDBCommon;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DorreRen.Views;
using DorreRen.Public;
using System.IO;

namespace DorreRen.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Owning window; stays null with the parameterless constructor, and then the folder pickers,
    /// cancel and the close-after-OK step do nothing.
    /// </summary>
    private readonly DorreRen.Views.frm_Base _window;

    // 静默执行模式：不弹 UI 对话框，问题通过返回码/错误流反馈。
    private readonly bool m_bQuiet;

    /// <summary>
    /// Sets nothing beyond the field initializers, so _window stays null and m_bQuiet false; the
    /// full constructor chains here first.
    /// </summary>
    public MainWindowViewModel()
    {
    }

    /// <summary>
    /// Interactive form: it forwards with no options, so m_bQuiet ends up false.
    /// </summary>
    public MainWindowViewModel(string targetPath, string version, DorreRen.Views.frm_Base window)
        : this(targetPath, version, window, null)
    {
    }

    public MainWindowViewModel(string targetPath, string version, DorreRen.Views.frm_Base window, CmdLineOptions opt)
        : this()
    {
        // Passes this instance to modMain.SetMainVm before any other state is set.
        modMain.SetMainVm(this);
        this.m_sTargetPath = targetPath;
        this.m_sVersion = version;
        this._window = window;
        // Quiet only when an options object is supplied and its Quiet flag is set.
        this.m_bQuiet = opt != null && opt.Quiet;
        if (_window != null)
        {
            // Starting at Cancel means any close that Deal has not turned into OK counts as a
            // cancel in Window_Closing, which then rolls back and writes an error line.
            _window.DialogResult = DialogResult.Cancel;
        }
        CLDBCommon.DBAgent dbagent = new CLDBCommon.DBAgent();
        // The ODBC driver names are read once here; getDBDriver later filters this list by product
        // without querying again.
        m_arrODBCDriver = dbagent.GetOdbcDriversLinux();
        // InitForm must come before CreateFlagFile because it creates m_sTargetPath, and the flag
        // file is written inside that directory.
        InitForm();
        //开始写结果文件
        CreateFlagFile();
    }

    /// <summary>
    /// Pairs a DBMS key with its combo text; as a record it compares by value, so assigning an
    /// equal option to SelectedDbProduct counts as no change.
    /// </summary>
    public record DbProductOption(CLDBCommon.DBMSTypes Key, string Display);

    [ObservableProperty]
    private IBrush _lblMsgForeColor;

    /// <summary>
    /// Management helper built by InitDBM and rebuilt by Deal each time the main database in
    /// server.ini changes; it is null until Deal reaches InitDBM.
    /// </summary>
    private IDBM20 m_oIDBM;

    [ObservableProperty]
    private ObservableCollection<string> _cboDriverSource;

    [ObservableProperty]
    private string _selectedItemCboDriver;

    [ObservableProperty]
    private bool _ifShowSample;

    [ObservableProperty]
    private bool _ifBtnPathEnabled;

    /// <summary>
    /// Defaults to local. The property setter reapplies form defaults, so ApplyDbConnConfig writes
    /// this field directly to keep its own values.
    /// </summary>
    private bool _optDbIsLocalChecked = true;
    private bool _isShowProgressBar = true;

    public bool OptDbIsLocalChecked
    {
        get { return _optDbIsLocalChecked; }
        set
        {
            if (SetProperty(ref _optDbIsLocalChecked, value))
            {
                OnPropertyChanged(nameof(OptDbIsNotLocalChecked));
            }
            // checkDBState and CheckDBIsLocal run even when the value is unchanged, so any
            // assignment resets server, port and user to the current product's defaults.
            checkDBState();
            CheckDBIsLocal((getDBServer()));
        }
    }

    public bool IsShowProgressBar
    {
        get { return _isShowProgressBar; }
        set
        {
            SetProperty(ref _isShowProgressBar, value);
        }
    }

    /// <summary>
    /// Mirror of OptDbIsLocalChecked for the second radio button; setting it goes through the main
    /// setter, whose change branch also raises this property.
    /// </summary>
    public bool OptDbIsNotLocalChecked
    {
        get { return !_optDbIsLocalChecked; }
        set
        {
            OptDbIsLocalChecked = !value;
        }
    }

    [ObservableProperty]
    private bool _btnOkEnabled;

    [ObservableProperty]
    private bool _btnCancelEnabled;

    /// <summary>
    /// Current DBMS type. It is read by the driver, validation, connection and install branches, so
    /// the product change handler updates it before anything else.
    /// </summary>
    private CLDBCommon.DBMSTypes m_iDBType = CLDBCommon.DBMSTypes.MSSQLSERVER;

    /// <summary>
    /// Fixed product list; OnWindowOpened selects its first entry and ApplyDbConnConfig looks
    /// entries up by Key.
    /// </summary>
    public List<DbProductOption> CboDbProductSource { get; } =
        new()
        {
            new(CLDBCommon.DBMSTypes.MSSQLSERVER, "Sql Server 数据库"),
            new(CLDBCommon.DBMSTypes.KINGBASEES, "人大金仓"),
            new(CLDBCommon.DBMSTypes.DM, "达梦"),
            new(CLDBCommon.DBMSTypes.OPENGAUSS, "openGauss"),
        };

    [ObservableProperty]
    private DbProductOption _selectedDbProduct;

    [ObservableProperty]
    private bool _ifShowDatabase;

    /// <summary>
    /// Machine name, filled lazily by TestConnect_ and later written to server.ini as dtcHost.
    /// </summary>
    private string m_sComputer = "";

    private List<string> m_oDBInstance = new List<string>();

    /// <summary>
    /// Connection state shared by InitDBM, IDBMFactory and each accessor created below; it is only
    /// filled once Deal has called InitDBM.
    /// </summary>
    private CESTypeConnState m_oSt = default;

    /// <summary>
    /// Stays empty here; it is passed to CanConnect and to server.ini as the connection-string
    /// template.
    /// </summary>
    private string m_sConnStrTemplate = "";

    [ObservableProperty]
    private string _lblManageToolText;

    [ObservableProperty]
    private string _lblPathText;

    /// <summary>
    /// True when the local option is chosen or the typed host is this machine; it decides whether
    /// Deal creates folders locally and which controls ControlEnable restores.
    /// </summary>
    private bool m_bDbServerIsLocal;

    private string m_sLogPath;

    private string m_sDBPath;

    [ObservableProperty]
    private string _txtManageToolText;

    private string m_sTargetPath;

    private string m_sVersion;

    [ObservableProperty]
    private string _txtPortText;

    [ObservableProperty]
    private bool _chkSampleChecked;

    [ObservableProperty]
    private string _txtUidText;

    [ObservableProperty]
    private string _txtPwdText;

    /// <summary>
    /// Log and result writers; both stay null until opened, and every method that writes or closes
    /// them checks for null first.
    /// </summary>
    private StreamWriter m_oLogFile;
    private StreamWriter m_oFlagFile;
    /// <summary>
    /// Comma-separated application database names. They are loaded from ES_Application on first
    /// need, or set to ESApp1 after a fresh install.
    /// </summary>
    private string m_sAppDbs;
    /// <summary>
    /// Comma-separated names of databases this run created. Each name is added before its creation
    /// so Rollback can drop them, including one that failed midway.
    /// </summary>
    private string m_sNewDbs;
    /// <summary>
    /// Server version filled by GetVersion only for MSSQLSERVER; it stays 0 for other types and is
    /// still passed to the create and upgrade helpers.
    /// </summary>
    private long m_lVer;

    [ObservableProperty]
    private string _txtPathText;

    [ObservableProperty]
    private bool _manageToolVisible;

    [ObservableProperty]
    private bool _btnManageToolEnabled;

    [ObservableProperty]
    private int _progressValue;

    [ObservableProperty]
    private string _lblMsgText;

    [ObservableProperty]
    private bool _grpLoginEnabled;

    [ObservableProperty]
    private bool _grpPathVisible;

    [ObservableProperty]
    private string _txtDBServerText;

    [ObservableProperty]
    private bool _btnTestConnEnabled;

    [ObservableProperty]
    private string _txtEntryDb;

    [ObservableProperty]
    private bool _txtEntryDbVisibled;

    private List<string> m_arrODBCDriver;

    /// <summary>
    /// The generated setter calls this only when the selection really changes. m_iDBType is set
    /// first because each later step branches on it. checkSampleDB runs last so its
    /// MSSQLSERVER-only choice overrides the IfShowSample value CheckDBIsLocal just set.
    /// </summary>
    partial void OnSelectedDbProductChanged(DbProductOption value)
    {
        m_iDBType = value.Key;
        getDBDriver();
        checkDBState();
        CheckDBIsLocal(getDBServer());
        checkSampleDB();
    }

    /// <summary>
    /// Static, so alert text appended during an upgrade stays for any later instance in the same
    /// process; Deal shows it after a successful install.
    /// </summary>
    private static string m_sAlertMsg = "";

    /// <summary>
    /// Carries the TestConnect_ outcome back to Deal: the server name actually used and the
    /// password in its encrypted form, both reused for server.ini.
    /// </summary>
    private class TestConnectResult
    {
        public bool Ans { get; set; }
        public string DBServer { get; set; }
        public string Pwd { get; set; }
    }

    internal void OnWindowOpened()
    {
        BtnOkEnabled = true;
        BtnCancelEnabled = true;
        BtnTestConnEnabled = true;
        SelectedDbProduct = CboDbProductSource.FirstOrDefault();
        OptDbIsLocalChecked = true;
    }

    internal void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        Console.WriteLine("窗口即将关闭！");
        // Any close without an OK result drops the databases in m_sNewDbs and writes an error
        // line. After a successful Deal, btnOK_Click sets OK before closing, so nothing is rolled
        // back.
        if (_window != null && _window.DialogResult != DialogResult.OK)
        {
            Rollback();
            WriteInstallDBResult("error|Close createDB20 by click Cancel button.");
        }
        // In quiet mode RunQuiet's finally block closes both files, so they are left alone here.
        if (!m_bQuiet)
        {
            CloseFlagFile();
            CloseLogFile();
        }
    }

    /// <summary>
    /// The check runs on a thread-pool thread via Task.Run. Exceptions from it, such as a
    /// FormatException from a non-numeric port, are shown as a failed connection. The button comes
    /// back in finally whatever the outcome.
    /// </summary>
    private async void TestConnect()
    {
        try
        {
            BtnTestConnEnabled = false;
            OnPropertyChanged(nameof(BtnTestConnEnabled));
            await Task.Run(TestConnect_);
        }
        catch (Exception err)
        {
            ShowError(ResourceControl.LoadResString(39215, "连接不成功。") + err.Message);
        }
        finally
        {
            BtnTestConnEnabled = true;
            OnPropertyChanged(nameof(BtnTestConnEnabled));
        }
    }

    private string getDBServer()
    {
        return TxtDBServerText;
    }


    /// <summary>
    /// Shared by the Test button and by Deal; Deal continues only when Ans is true and reuses
    /// DBServer and Pwd for server.ini.
    /// </summary>
    private TestConnectResult TestConnect_()
    {
        TestConnectResult t = new TestConnectResult
        {
            Ans = false,
            DBServer = "",
            Pwd = ""
        };

        // 未选择驱动时跳过连接测试直接返回。
        if (string.IsNullOrEmpty(SelectedItemCboDriver))
        {
            // MSSQLSERVER with no driver gets an install-a-driver message; other types get a
            // choose-a-driver message.
            if (m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER)
            {
                ShowError(ResourceControl.LoadResString("39279", "请先安装数据库驱动。"));
            }
            else
            {
                ShowError(ResourceControl.LoadResString("39276", "请选择数据库驱动"));
            }
            return t;
        }

        if (m_sComputer == "")
        {
            m_sComputer = modInstallPub.ComputerName();
        }
        // CanConnect below receives this encrypted form rather than TxtPwdText, while InitDBM is
        // later given the plain text.
        t.Pwd = DBHelper.EncryptDbPwd_(TxtPwdText);
        // An empty port means 0; other non-numeric text throws FormatException, which both callers
        // catch.
        int iPort = string.IsNullOrEmpty(TxtPortText) ? 0 : int.Parse(TxtPortText);
        CLDBCommon.DBAgent dba = new CLDBCommon.DBAgent();

        t.DBServer = getDBServer();
        // For a local MSSQLSERVER server the machine name is swapped for '.', e.g. HOST\SQLEXPRESS
        // with m_sComputer HOST becomes .\SQLEXPRESS.
        if (m_bDbServerIsLocal && m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER)
        {
            t.DBServer = t.DBServer.Replace(m_sComputer, ".");
        }
        ShowMessage(ResourceControl.LoadResString(39214, "正在尝试连接数据库，请稍候......"), false);
        string sDriver = SelectedItemCboDriver;
        // Connects with no initial database name and the form's entry database; ErrDesc holds the
        // reason when this returns false.
        bool blnValid = dba.CanConnect(m_iDBType, t.DBServer, iPort, "", TxtUidText, t.Pwd, true,
            CLDBCommon.EnumDriverType.DRIVER_ODBC, SelectedItemCboDriver, m_sConnStrTemplate, "", TxtEntryDb);
        if (!blnValid)
        {
            ShowError(ResourceControl.LoadResString(39215, "连接不成功。") + dba.ErrDesc);
        }
        else
        {
            ShowMessage(ResourceControl.LoadResString(39216, "连接成功！"), false);
        }
        t.Ans = blnValid;
        return t;
    }

    /// <summary>
    /// Makes sure the target directory exists and proposes its Data subfolder as the database path,
    /// e.g. /opt/es gives /opt/es/Data.
    /// </summary>
    private void InitForm()
    {
        if (!System.IO.Directory.Exists(m_sTargetPath)) System.IO.Directory.CreateDirectory(m_sTargetPath);
        TxtPathText = m_sTargetPath + System.IO.Path.DirectorySeparatorChar.ToString() + "Data";
    }

    /// <summary>
    /// The sample option is offered only for MSSQLSERVER, and only when sample_2005.bak sits in the
    /// startup folder; otherwise it is hidden and unchecked.
    /// </summary>
    private void checkSampleDB()
    {
        IfShowSample = false;
        ChkSampleChecked = false;
        if (m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER)
        {
            string file = modInitDBFunc.StartupPath() + System.IO.Path.DirectorySeparatorChar.ToString() + "sample_2005.bak";
            if (System.IO.File.Exists(file))
            {
                IfShowSample = true;
                ChkSampleChecked = true;
            }
        }
    }

    private bool GetDBInstances()
    {
        return false;
    }

    /// <summary>
    /// Replaces the caller's list with a new one holding the array elements in order.
    /// </summary>
    private void MultiArrToList(string[] arr, ref List<string> list)
    {
        list = new List<string>();
        for (int i = 0; i < arr.Length; i++)
        {
            list.Add(arr[i]);
        }
    }

    /// <summary>
    /// Deletes any previous InstallDBResult.txt so the file holds only this run's lines. Failures
    /// are swallowed and leave m_oFlagFile null; after that, WriteInstallDBResult only echoes to
    /// the console in quiet mode.
    /// </summary>
    private void CreateFlagFile()
    {
        try
        {
            string flagFile = m_sTargetPath + Path.DirectorySeparatorChar.ToString() + "InstallDBResult.txt";
            if (File.Exists(flagFile))
            {
                File.Delete(flagFile);
            }
            m_oFlagFile = File.CreateText(flagFile);
        }
        catch (Exception)
        {
        }
    }

    private void CloseFlagFile()
    {
        if (m_oFlagFile != null) m_oFlagFile.Close();
    }

    /// <summary>
    /// Lines have the form status|message, e.g. OK|InstallDB is OK or error|input invalid. Quiet
    /// runs flush after each line and echo it to standard output, while interactive runs leave
    /// flushing to the Close in Window_Closing.
    /// </summary>
    private void WriteInstallDBResult(string msg)
    {
        if (m_oFlagFile != null)
        {
            m_oFlagFile.WriteLine(msg);
            if (m_bQuiet) m_oFlagFile.Flush();
        }
        if (m_bQuiet) Console.WriteLine(msg);
    }

    /// <summary>
    /// Creates target/dblog if needed and overwrites dblog/ESPackDB_&lt;version&gt;.log. Deal opens
    /// it just before probing databases and closes it in its finally block.
    /// </summary>
    private void OpenLogFile()
    {
        m_sLogPath = m_sTargetPath + Path.DirectorySeparatorChar.ToString() + "dblog";
        if (!Directory.Exists(m_sLogPath)) Directory.CreateDirectory(m_sLogPath);
        m_oLogFile = File.CreateText(m_sLogPath + Path.DirectorySeparatorChar.ToString() + "ESPackDB_" + m_sVersion + ".log");
    }

    private void CloseLogFile()
    {
        if (m_oLogFile != null) m_oLogFile.Close();
    }

    /// <summary>
    /// Does nothing before OpenLogFile or after CloseLogFile, so text sent outside that window is
    /// not recorded.
    /// </summary>
    private void WriteLog_(string msg)
    {
        if (m_oLogFile != null) m_oLogFile.WriteLine(msg);
    }

    /// <summary>
    /// Puts the chosen folder into TxtPathText; a cancelled dialog returns null or empty and leaves
    /// the path as it was.
    /// </summary>
    internal async void btnPath_Click()
    {
        if (_window == null) return;
        OpenFolderDialog dialog = new OpenFolderDialog
        {
            Title = "请选择一个文件夹"
        };
        string result = await dialog.ShowAsync(_window);

        if (!string.IsNullOrEmpty(result))
        {
            Console.WriteLine("你选择的文件夹: " + result);
            TxtPathText = result;
        }
    }

    private void CheckDBIsLocal(string dbServer)
    {
        if (dbServer == null) dbServer = "";
        string strHost;
        // Only the text before the first directory separator is taken as the host, e.g. HOST\INST
        // gives HOST where that separator is a backslash; without a separator the whole text is
        // the host.
        int p = dbServer.IndexOf(Path.DirectorySeparatorChar);
        if (p >= 0)
        {
            strHost = dbServer.Substring(0, p);
        }
        else
        {
            strHost = dbServer;
        }
        // The local option wins; otherwise ComputerHelper decides whether the host is this
        // machine.
        m_bDbServerIsLocal = OptDbIsLocalChecked || IsLocalHost_(strHost);
        if (m_bDbServerIsLocal)
        {
            IfBtnPathEnabled = true;
            LblPathText = ResourceControl.LoadResString(39405, "选择数据库安装目录:");
            IfShowSample = true;
            TxtManageToolText = "";
        }
        else
        {
            // For a remote server the path is cleared, so the user must type one that exists on
            // the server machine. The folder button and sample option are turned off.
            TxtPathText = "";
            IfBtnPathEnabled = false;
            LblPathText = ResourceControl.GetErrMsg(ResourceControl.LoadResString(39421, "请输入数据库的安装目录（要求在目标机 @ 上确实存在）"), strHost);
            ChkSampleChecked = false;
            IfShowSample = false;
        }
    }

    private bool InputValid()
    {
        // The path is not required for OPENGAUSS, whose path group checkDBState hides.
        if (string.IsNullOrEmpty(TxtPathText) && m_iDBType != CLDBCommon.DBMSTypes.OPENGAUSS)
        {
            ShowError(ResourceControl.LoadResString(39419, "请指定数据库安装目录。"));
            return false;
        }
        else if (string.IsNullOrEmpty(TxtDBServerText))
        {
            ShowError(ResourceControl.LoadResString(39420, "请选择数据库服务器名称"));
            return false;
        }
        else
        {
            // Remote KINGBASEES and DM servers need a local tool directory holding the dump
            // program, e.g. TxtManageToolText /opt/dm/bin must contain /opt/dm/bin/dexp; BackupDB
            // hands this directory to IDBM20.BackupDB.
            if (OptDbIsNotLocalChecked && (m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES || m_iDBType == CLDBCommon.DBMSTypes.DM))
            {
                string sDumpexe = GetDumpexeName();
                if (TxtManageToolText == "" || !File.Exists(TxtManageToolText + Path.DirectorySeparatorChar.ToString() + sDumpexe))
                {
                    ShowError(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R39430", "请正确选择数据库管理工具@在本机的安装目录"), sDumpexe));
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Validates first, then runs Deal through ExecuteWaitingMethod. Only a true result sets
    /// DialogResult to OK before closing, which keeps Window_Closing from rolling back.
    /// </summary>
    public async void btnOK_Click()
    {
        if (!PreCheckInput()) return;
        {
            bool ans = false;

            await ExecuteWaitingMethod(async () =>
            {
                ans = await Deal();
                return ans;
            });

            Console.WriteLine("deal end ---------------------------");

            if (ans)
            {
                if (_window != null)
                {
                    _window.DialogResult = DialogResult.OK;
                    _window.Close();
                }
            }
        }
    }

    /// <summary>
    /// An empty driver list stops before anything else. Progress and message are cleared before
    /// validation, so an error message InputValid shows is not wiped afterwards.
    /// </summary>
    private bool PreCheckInput()
    {
        if(CboDriverSource == null || CboDriverSource.Count == 0)
        {
            ShowError(ResourceControl.LoadResString(39279, "请先安装数据库驱动。"));
            return false;
        }
        InitProgress();
        ClearProgressMessage();
        if (!InputValid()) return false;
        return true;
    }

    /// <summary>
    /// Returns true only when every step finished. False covers a failed connection, a cancelled
    /// choice dialog, a failed CreateNewDB or ESUpg creation, and any exception, whose message is
    /// shown. Order: connect, write server.ini, open IDBM20, check DBMS settings, open the log,
    /// probe existing databases, optionally back up, then upgrade or drop and recreate, and finally
    /// create ESUpg and write version and tool data.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Deal()
    {
        try
        {
            bool pack_db = false;
            try
            {
                // Controls stay locked for the whole run; the outer finally unlocks them even on
                // an early return.
                ControlUnable();
                int iPort = string.IsNullOrEmpty(TxtPortText) ? 0 : int.Parse(TxtPortText);

                string sDBServer = "";
                string pwd = "";
                // Reuses the connection test, so a bad driver or bad credentials stop the install
                // before any file is written.
                var ret = TestConnect_();
                if (!ret.Ans)
                {
                    return false;
                }
                sDBServer = ret.DBServer;
                pwd = ret.Pwd;

                // server.ini goes to the target directory and to the current directory. Each later
                // change of main database rewrites both copies before IDBM20 is rebuilt.
                ServerIni serverIni = new ServerIni();
                serverIni.dbmsType = m_iDBType;
                serverIni.server = "127.0.0.1";
                serverIni.dbUid = TxtUidText;
                serverIni.dbPwd = pwd;
                serverIni.dbPwd2 = pwd;
                serverIni.dbPwdType = "1";
                if (m_bDbServerIsLocal)
                {
                    serverIni.dbServer = sDBServer;
                }
                else
                {
                    serverIni.dbServer = sDBServer;
                }
                if (!string.IsNullOrEmpty(TxtPortText.Trim())) serverIni.dbPort = int.Parse(TxtPortText.Trim());
                serverIni.dtcHost = m_sComputer;
                serverIni.driverType = CLDBCommon.EnumDriverType.DRIVER_ODBC;
                serverIni.driverName = SelectedItemCboDriver;
                serverIni.connStrTemplate = m_sConnStrTemplate;
                // Every type except MSSQLSERVER gets GBK as the encoding in server.ini.
                serverIni.encoding = m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER ? "" : "GBK";
                serverIni.mainDatabase = TxtEntryDb;
                serverIni.entryDb = TxtEntryDb;
                string sTargetIniPath = m_sTargetPath + Path.DirectorySeparatorChar.ToString() + "server.ini";
                if (!File.Exists(sTargetIniPath))
                {
                    File.Create(sTargetIniPath).Close();
                }
                serverIni.Write(sTargetIniPath);
                Console.WriteLine(sTargetIniPath);

                string sIniFile = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar.ToString() + "server.ini";
                if (!File.Exists(sIniFile))
                {
                    File.Create(sIniFile).Close();
                }
                serverIni.Write(sIniFile);
                Console.WriteLine(sIniFile);

                // InitDBM receives the plain password and fills m_oSt, from which each later
                // accessor and IDBM20 instance is built.
                InitDBM(sDBServer, iPort, TxtUidText, TxtPwdText);

                // DM and KINGBASEES server settings are checked before anything changes. A
                // non-zero ErrNumber means the check itself failed; otherwise the setting is wrong
                // and the user is told what to change.
                if (m_iDBType == CLDBCommon.DBMSTypes.DM || m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES)
                {
                    if (!m_oIDBM.CheckCaseSensitive())
                    {
                        if (m_oIDBM.ErrNumber != 0)
                        {
                            throw new Exception(m_oIDBM.ErrDescription);
                        }
                        else
                        {
                            throw new Exception(ResourceControl.LoadResString("R39281", "请重新初始化数据库，将字符串比较大小写敏感设置为否"));
                        }
                    }
                    if (m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES)
                    {
                        if (!m_oIDBM.EmptystrIsNull())
                        {
                            if (m_oIDBM.ErrNumber != 0)
                            {
                                throw new Exception(m_oIDBM.ErrDescription);
                            }
                            else
                            {
                                throw new Exception(ResourceControl.LoadResString("R39282", "请修改配置文件kingbase.conf中的选项ora_input_emptystr_isnull=off，然后重启数据库服务后再继续安装"));
                            }
                        }
                    }
                }

                try
                {
                    string dir = Directory.GetCurrentDirectory();
                    // When started from a folder ending in a separator plus source, the working
                    // directory moves up, e.g. /opt/es/source becomes /opt/es/. sIniFile was
                    // computed before this, so it keeps the old path.
                    if (dir.EndsWith(Path.DirectorySeparatorChar.ToString() + "source"))
                    {
                        dir = dir.Substring(0, dir.Length - "source".Length);
                        Directory.SetCurrentDirectory(dir);
                    }
                }
                catch (DirectoryNotFoundException e)
                {
                    Console.WriteLine("The specified directory does not exist. {0}", e);
                }

                string sVer = "";
                // Only MSSQLSERVER reads its version here; m_lVer then picks the PackAppDB_2005 or
                // _2000 list in UpgApps and is passed to CreateDB_1.
                if (m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER)
                {
                    m_oIDBM.GetVersion(ref sVer, ref m_lVer);
                }

                m_sDBPath = TxtPathText;
                // Folders are created only for a local server; for a remote one the path refers to
                // the server machine.
                if (m_bDbServerIsLocal)
                {
                    if (!System.IO.Directory.Exists(m_sDBPath))
                    {
                        System.IO.Directory.CreateDirectory(m_sDBPath);
                    }
                }
                OpenLogFile();

                // bMainDBExists starts true, so MSSQLSERVER and DM skip the main-database probe
                // and go straight to the ESSystem check.
                bool bMainDBExists = true;
                bool bDBExists = false;
                bool bNullDB = true;
                // For KINGBASEES and OPENGAUSS, ESSystem is looked up inside ESMasterDB. When that
                // exists, server.ini is pointed at its lower-cased name and connections are
                // cleared so the new IDBM20 works inside it.
                if (m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES || m_iDBType == CLDBCommon.DBMSTypes.OPENGAUSS)
                {
                    bMainDBExists = m_oIDBM.CheckMainDBExists("ESMasterDB");
                    if (m_oIDBM.ErrNumber != 0) throw new Exception(m_oIDBM.ErrDescription);
                    if (bMainDBExists)
                    {
                       serverIni.mainDatabase = "ESMasterDB".ToLower();
                       serverIni.Write(m_sTargetPath + Path.DirectorySeparatorChar.ToString() + "server.ini");
                       serverIni.Write(sIniFile);
                       new cDBAccessorCreator().ClearSqlServerConns();
                       m_oIDBM = IDBMFactory.CreateIDBM(m_iDBType, m_oSt);
                    }
                }
                if (bMainDBExists)
                {
                    bDBExists = m_oIDBM.CheckDbExists("ESSystem");
                }
                if (m_oIDBM.ErrNumber != 0) throw new Exception(m_oIDBM.ErrDescription);

                if (bDBExists)
                {
                    bNullDB = m_oIDBM.ExistsNullDB("ESSystem");
                    bDBExists = bDBExists && !bNullDB; // 如果是空库，那么认为是不存在的
                }

                bool bKeepDB = false;
                bool bBackupDb = false;
                string sBakPath = "";

                // Default backup folder: bak under the database path for a local server, or the
                // path itself for a remote one.
                if (bDBExists)
                {
                    string sBakPath1 = "";
                    if (m_bDbServerIsLocal)
                    {
                        sBakPath1 = m_sDBPath + Path.DirectorySeparatorChar.ToString() + "bak";
                    }
                    else
                    {
                        sBakPath1 = m_sDBPath;
                    }

                    if (m_bQuiet)
                    {
                        // 静默校验模式：ESSystem 已存在且有数据时按 Quiet 策略接受升级安装
                        // （保留现有库，不做备份、不重建），打印 ESSystem 存在时的提示。
                        bKeepDB = true;
                        bBackupDb = false;
                        sBakPath = sBakPath1;
                        ShowProgressMessage("检测到已存在 ESSystem 数据库，按静默约定执行升级安装（保留现有数据）。", 10, false);
                    }
                    else
                    {
                        bool ans = false;

                        // The choice dialog must run on the UI thread; closing it without OK ends
                        // the install with false before anything is backed up or dropped.
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            frmSys_DBChoice f = new frmSys_DBChoice();
                            var result = await f.ShowAndReturn(_window, sBakPath1, m_iDBType);
                            if (f.DialogResult == DialogResult.OK)
                            {
                                ans = true;
                                bKeepDB = result.KeepDb;
                                bBackupDb = result.BackupDb;
                                sBakPath = result.BakPath;
                            }
                            else
                            {
                                ans = false;
                            }
                        });

                        if (!ans) return false;
                    }

                }
                // OPENGAUSS is never backed up here; for a local server the backup folder is
                // created first.
                if (bBackupDb && m_iDBType != CLDBCommon.DBMSTypes.OPENGAUSS)
                {
                    if (m_bDbServerIsLocal)
                    {
                        if (!System.IO.Directory.Exists(sBakPath)) System.IO.Directory.CreateDirectory(sBakPath);
                    }
                    BackupDB(sBakPath);
                }
                // Keep means upgrade in place; otherwise the existing databases are dropped and
                // built again.
                if (bKeepDB)
                {
                    UpgradeDB();
                }
                else
                {

                    bool bDropedMainDB = false;
                    // For KINGBASEES and OPENGAUSS with an existing main database, connections
                    // move back to the entry database first so nothing points at ESMasterDB. It is
                    // dropped only when it also held a non-empty ESSystem.
                    if (bMainDBExists && (m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES || m_iDBType == CLDBCommon.DBMSTypes.OPENGAUSS))
                    {
                        serverIni.mainDatabase = TxtEntryDb;
                        serverIni.Write(m_sTargetPath + Path.DirectorySeparatorChar.ToString() + "server.ini");
                        serverIni.Write(sIniFile);
                        new cDBAccessorCreator().ClearSqlServerConns();
                        m_oIDBM = IDBMFactory.CreateIDBM(m_iDBType, m_oSt);
                        if (bMainDBExists & bDBExists)
                        {
                            bDropedMainDB = true;
                            if (!m_oIDBM.DropMainDB("ESMasterDB"))
                            {
                                throw new Exception(m_oIDBM.ErrDescription);
                            }
                        }
                    }
                    else
                    {
                        // Other types drop the application databases and the three ES databases
                        // one by one through DropDB.
                        if (bDBExists)
                        {
                            DropDB();
                        }
                    }
                    // A missing or just-dropped main database is created; an existing one is
                    // reused. Either way server.ini and IDBM20 switch to esmasterdb before
                    // CreateNewDB runs.
                    if (m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES || m_iDBType == CLDBCommon.DBMSTypes.OPENGAUSS)
                    {
                        if (!bMainDBExists | bDropedMainDB)
                        {
                            if (!m_oIDBM.CreateMainDB("ESMasterDB"))
                            {
                                throw new Exception(m_oIDBM.ErrDescription);
                            }
                        }
                        serverIni.mainDatabase = "ESMasterDB".ToLower();
                        serverIni.Write(m_sTargetPath + Path.DirectorySeparatorChar.ToString() + "server.ini");
                        serverIni.Write(sIniFile);
                        new cDBAccessorCreator().ClearSqlServerConns();
                        m_oIDBM = IDBMFactory.CreateIDBM(m_iDBType, m_oSt);
                        // A reused OPENGAUSS main database is checked again; only a non-zero error
                        // number aborts, and connections are rebuilt afterwards.
                        if (bMainDBExists && !bDropedMainDB)
                        {
                            if (m_iDBType== CLDBCommon.DBMSTypes.OPENGAUSS)
                            {
                                if (!m_oIDBM.CheckCaseSensitive())
                                {
                                    if (m_oIDBM.ErrNumber != 0)
                                    {
                                        throw new Exception(m_oIDBM.ErrDescription);
                                    }
                                }
                                new cDBAccessorCreator().ClearSqlServerConns();
                                m_oIDBM = IDBMFactory.CreateIDBM(m_iDBType, m_oSt);
                            }
                        }
                    }
                    if (!CreateNewDB()) return false;
                }

                pack_db = true;
                ShowProgressMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(41105, "升级 @ 数据库 ......"), "ESUpg"), 10, false);

                bool bNewDb = false;
                new cDBAccessorCreator().ClearSqlServerConns();
                // bNewDb tells whether CreateESUpg_ created ESUpg; if so, ESUpg joins m_sNewDbs
                // for rollback.
                if (!modInitDBFunc.CreateESUpg_(m_oSt, m_sDBPath, ref bNewDb, "")) return false;
                if (bNewDb) Pubfunc.f_appItemToList("ESUpg", ref m_sNewDbs);

                // After an upgrade m_sAppDbs may still be empty, so it is loaded from
                // ES_Application before the version is written.
                if (string.IsNullOrEmpty(m_sAppDbs)) m_sAppDbs = GetAppDbNames();

                modInitDBFunc.WriteVersion2DB_(m_oSt, m_sVersion, m_sAppDbs);

                modInitDBFunc.WriteDBManageTool_(m_oSt, TxtManageToolText.Trim());

                ShowProgressMessage(ResourceControl.LoadResString(39410, "安装数据库成功！"), 1, true);
                // Alerts gathered by UpgradeDB replace the success text in the message label.
                if (!string.IsNullOrEmpty(m_sAlertMsg))
                {
                    ShowMessage(m_sAlertMsg, false);
                }
                WriteInstallDBResult("OK|InstallDB is OK");
                return true;
            }
            catch (Exception err)
            {
                // Exceptions from any step, including those rethrown by CreateNewDB and InitX, end
                // here as a shown message and false; rollback is left to the caller or to closing
                // the window.
                ShowError(err.Message);
                return false;
            }
        }
        finally
        {

            try
            {
                CloseLogFile();
                ControlEnable();
            }
            catch { }
        }
    }

    /// <summary>
    /// Upgrades ESSystem and then each application database through one accessor, committing once
    /// after both. Log text from the ESSystem step goes to the install log.
    /// </summary>
    private void UpgradeDB()
    {
        IDBAccessor dba = DBHelper.CreateDba(m_oSt);
        string sLog = "";
        ShowProgressMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(41105, "升级 @ 数据库 ......"), "ESSystem"), 10, false);

        bool no_packdb = false;
        modPackDB.UpgESSystem_(m_sVersion, dba, m_oIDBM, TxtUidText, TxtPwdText, ref sLog, ref no_packdb, m_lVer);
        WriteLog_(sLog);

        UpgApps(dba, m_oIDBM, TxtUidText, TxtPwdText);

        dba.CommitTrans();
        // Alert text from modPackDBResaveDataWithSM4 is appended to m_sAlertMsg with CRLF
        // separators for Deal to show.
        if (!string.IsNullOrEmpty(modPackDBResaveDataWithSM4.AlertMsg))
        {
            Pubfunc.f_appItemToList(modPackDBResaveDataWithSM4.AlertMsg, ref m_sAlertMsg, "\r\n");
        }

    }

    /// <summary>
    /// Reads the list of known application databases from PackAppDB.ini in the type's folder, e.g.
    /// StartupPath/DM/PackAppDB.ini. Each database returned by GetAppDBs_ is then upgraded against
    /// that list. A missing or empty ini only logs and skips the step, and exceptions are logged,
    /// not rethrown, so Deal continues.
    /// </summary>
    private void UpgApps(IDBAccessor dba, IDBM20 dbm, string dbUid, string dbPwd)
    {
        try
        {
            string AppPath = "";
            if (dba.DBMSType == DBMSTypes.KINGBASEES)
            {
                AppPath = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar.ToString() + "KingbaseES";
            }
            else if (dba.DBMSType == DBMSTypes.DM)
            {
                AppPath = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar.ToString() + "DM";
            }
            else if (dba.DBMSType == DBMSTypes.MSSQLSERVER)
            {
                AppPath = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar.ToString() + "MsSql";
            }
            else if (dba.DBMSType == DBMSTypes.OPENGAUSS)
            {
                AppPath = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar.ToString() + "openGauss";
            }
            string sPackAppDBFile = AppPath + Path.DirectorySeparatorChar.ToString() + "PackAppDB.ini";
            string allAppDbs = "";
            string serr = "";
            if (!modPackDB.ReadIni2Str(sPackAppDBFile, ref allAppDbs, ref serr))
            {
                WriteLog_("error in opening ini file [" + sPackAppDBFile + "], cannot upgrade application database. " + serr);
                return;
            }
            if (string.IsNullOrEmpty(allAppDbs))
            {
                WriteLog_("the file [" + sPackAppDBFile + "] is empty.");
                return;
            }
            // MSSQLSERVER adds a second list from the startup folder itself: PackAppDB_2005.ini
            // when m_lVer is above 8, otherwise PackAppDB_2000.ini. A failed read of that file is
            // ignored.
            if (dba.DBMSType == DBMSTypes.MSSQLSERVER)
            {
                if (m_lVer > 8)
                {
                    sPackAppDBFile = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar.ToString() + "PackAppDB_2005.ini";
                }
                else
                {
                    sPackAppDBFile = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar.ToString() + "PackAppDB_2000.ini";
                }

                string sSearchDBs = "";
                if (modPackDB.ReadIni2Str(sPackAppDBFile, ref sSearchDBs, ref serr))
                {
                    if (!string.IsNullOrEmpty(sSearchDBs))
                    {
                        allAppDbs += "," + sSearchDBs;
                    }
                }
            }

            var appDbsCSV = modPackDB.GetAppDBs_(dba);
            var arr = appDbsCSV.Split(',');
            string log = "";
            bool errStop = false;
            // log is passed by reference and written to the install log after each database.
            for (int i = 0; i < arr.Length; i++)
            {
                ShowProgressMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(41105, "升级 @ 数据库 ......"), arr[i]), 10, false);
                modPackDB.UpgAppDB_(m_sVersion, arr[i], dba, dbm, dbUid, dbPwd, allAppDbs, ref log, ref errStop);
                WriteLog_(log);
            }
        }
        catch (Exception err)
        {
            WriteLog_(err.Message);
        }

    }

    /// <summary>
    /// Each name is added to m_sNewDbs before its creation, so a failure midway leaves the
    /// half-made database on the rollback list. ESSystem uses ESSystem.ini, while ESModel and
    /// ESApp1 both use ESApp.ini. ESApp1 is then registered as application 1, seeded by InitX and
    /// set as m_sAppDbs. The sample step runs only when its box is checked.
    /// </summary>
    private bool CreateNewDB()
    {
        try
        {
            Pubfunc.f_appItemToList("ESSystem", ref m_sNewDbs);
            if (!modInitDBFunc.CreateDB_1(m_oIDBM, "ESSystem", m_sDBPath, "ESSystem.ini", TxtUidText, TxtPwdText, 8)) return false;
            Pubfunc.f_appItemToList("ESModel", ref m_sNewDbs);
            if (!modInitDBFunc.CreateDB_1(m_oIDBM, "ESModel", m_sDBPath, "ESApp.ini", TxtUidText, TxtPwdText, m_lVer)) return false; // app 库
            Pubfunc.f_appItemToList("ESApp1", ref m_sNewDbs);
            if (!modInitDBFunc.CreateDB_1(m_oIDBM, "ESApp1", m_sDBPath, "ESApp.ini", TxtUidText, TxtPwdText, m_lVer)) return false; // app 库

            RegApp(ResourceControl.LoadResString(39417, "默认系统"), "ESApp1", "ESApp1", 1);
            InitX("ESApp1");
            m_sAppDbs = "ESApp1";
            if (ChkSampleChecked)
            {
                CreateSampleDB(m_lVer);
            }
            return true;
        }
        catch (Exception err)
        {
            throw err;
        }
    }

    private void CreateSampleDB(long dbVersion = 0)
    {
    }

    private void InitX(string db)
    {
        cESDBWrapperReg rg = new cESDBWrapperReg();
        // When rg.A1F34FD returns false, the install stops with its error text and number.
        if (!rg.A1F34FD())
        {
            throw new ESCustomedException(rg.errDescription + "(" + rg.errNumber.ToString() + ")", -1);
        }
        string sPwdCtrl = "<PWD_CTRL_KEY>";

        string sCode = "";
        var st = m_oSt;
        // The accessor below targets the given application database instead of the start database
        // in m_oSt.
        st.db = db;
        var dba = DBHelper.CreateDba(st);
        cESParams values = new cESParams();
        cESParams keys = new cESParams();
        keys.SetText(0, "roleName", "Administrators", false, false);
        // sCode is still empty here, so the Administrators role gets an empty roleSpec.
        values.SetText(0, "roleSpec", sCode, false, false);
        dba.UpdateTable("ES_Role", values, keys, "", "");

        string ss = Pubfunc.RandomString(10);
        System.DateTime dt1900 = new DateTime(1900, 1, 1);
        // The value is the whole days since the 1900 base, then #, then ten random characters,
        // e.g. 45123#k3Jd9aQz2x. It is encrypted with sPwdCtrl and stored as tmpProtectPwd in row
        // 1 of ES_GlobalSafe.
        sCode = DateTime.Now.Subtract(dt1900).Days + "#" + ss;
        sCode = DBHelper.Encrypt3(sCode, sPwdCtrl);
        values = new cESParams();
        keys = new cESParams();
        keys.SetInt(0, "id", 1, false);
        values.SetText(0, "tmpProtectPwd", sCode, false, false);
        dba.UpdateTable("ES_GlobalSafe", values, keys, "", "");
        dba.CommitTrans();
    }

    /// <summary>
    /// Works in ESSystem: raises maxId of the es_sysId row whose idName is 1, inserts the
    /// application row with name, alias, database and m_sDBPath, sets appId in the app database's
    /// ES_HomeInfo, maps IM users, then commits.
    /// </summary>
    private void RegApp(string appName, string appAlias, string appDb, int appId)
    {
        var st = m_oSt;
        st.db = "ESSystem";
        var dba = DBHelper.CreateDba(st);
        cESParams wp = new cESParams();
        string cmd = "update es_sysId Set maxId = maxId + 1 Where idName = 1";
        dba.ExecSql(ref cmd, wp);
        cESParams wp2 = new cESParams();
        wp2.SetInt(0, "appId", appId, false);
        wp2.SetText(1, "appName", appName, false, false);
        wp2.SetText(2, "Alias", appAlias, false, false);
        wp2.SetText(3, "db", appDb, false, false);
        wp2.SetText(4, "dbPath", m_sDBPath, false, false);
        dba.InsertTable("ES_Application", wp2);
        wp = new cESParams();
        wp2 = new cESParams();
        wp2.SetInt(0, "appId", appId, false);
        dba.UpdateTable("ES_HomeInfo", wp2, wp, appDb);

        // 在 MainDB 中使用用户 ID = _ _ @ app-name，来标识对应于各个不同的 app。
        InitImUserOfApp_(appDb, appId, dba);

        dba.CommitTrans();
    }

    /// <summary>
    /// 在 mainDb 库中为某 app 初始化 IM 用户，已用户登录 ID 格式：_ _ @ db，来区分不同 app。
    /// </summary>
    private bool InitImUserOfApp_(string db, int appId, IDBAccessor dba)
    {
        IESRecordset rsUser = null;
        try
        {

            //在ES_IMUser中应用ID为 _ _@db 的用户表示某个对应于某个app的机器人用户，其主要用于机器人接口。
            /*** 先删除现有的，以防止之前曾经创建的不存在了 ***/
            cESParams wp = new cESParams();
            // The LIKE pattern %@db matches every IM id ending in @ plus the database name, e.g.
            // %@ESApp1 removes both __@ESApp1 and admin@ESApp1.
            string cmd = "delete from ES_IMUser where imId like ?";
            wp.SetText(0, "imId", "%@" + db, false, false);
            dba.ExecSql(ref cmd, wp);

            cESParams fv = new cESParams();
            fv.SetInt(0, "appId", appId, false);
            fv.SetInt(1, "uType", 1, false);
            // This row uses uType 1, esUserId 0 and an empty password; the per-user rows below use
            // uType 0.
            fv.SetText(2, "imId", "__@" + db, false, false);
            fv.SetInt(3, "esUserId", 0, false);
            fv.SetText(4, "pwd", "", false, false);
            dba.InsertTable("ES_ImUser", fv);

            //映射缺省企业版系统用户与 IM 系统用户
            wp = new cESParams();
            rsUser = dba.SelectTable("ES_User", "userId,userLogin,userPwd", wp, "", db);
            if (dba.errNumber != 0)
            {
                throw new Exception(dba.errDescription);
            }
            // Each ES_User in the app database gets an IM row login@db, e.g. admin@ESApp1,
            // carrying its userId and stored password. The same id is then written back into that
            // user's imId.
            while (!rsUser.eof)
            {

                fv = new cESParams();
                fv.SetInt(0, "appId", appId, false);
                fv.SetInt(1, "uType", 0, false);
                fv.SetText(2, "imId", rsUser.get_fieldsText("userLogin") + "@" + db, false, false);
                fv.SetInt(3, "esUserId", rsUser.get_fieldsInt("userId"), false);
                fv.SetText(4, "pwd", rsUser.get_fieldsText("userPwd"), false, false);
                dba.InsertTable("ES_ImUser", fv);

                // 更新 IminfoId
                wp = new cESParams();
                wp.SetInt(0, "userId", rsUser.get_fieldsInt("userId"), false);
                cESParams f = new cESParams();
                f.SetText(0, "imId", rsUser.get_fieldsText("userLogin") + "@" + db, false, false);
                dba.UpdateTable("ES_User", f, wp, db);
                rsUser.MoveNext();
            }
            return dba.CommitTrans();
        }
        catch (Exception err)
        {
            throw err;
        }
        finally
        {
            // The recordset is closed and disposed whether or not the loop finished.
            using (rsUser)
            {
                if (rsUser != null)
                {
                    rsUser.Close();
                }
            }
        }
    }

    /// <summary>
    /// Application names must be read from ESSystem before ESSystem itself is dropped. So the app
    /// databases go first, then ESSystem, ESModel and ESUpg, with progress shown for each.
    /// </summary>
    private void DropDB()
    {
        if (string.IsNullOrEmpty(m_sAppDbs)) m_sAppDbs = GetAppDbNames();
        if (!string.IsNullOrEmpty(m_sAppDbs))
        {
            var apps = m_sAppDbs.Split(',');
            for (int i = 0; i < apps.Length; i++)
            {
                ShowProgressMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(39413, "删除数据库 @ ......"), apps[i]), 10, false);
                m_oIDBM.DropDB(apps[i]);
            }
        }
        ShowProgressMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(39413, "删除数据库 @ ......"), "ESSystem"), 10, false);
        m_oIDBM.DropDB("ESSystem");
        ShowProgressMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(39413, "删除数据库 @ ......"), "ESModel"), 10, false);
        m_oIDBM.DropDB("ESModel");
        ShowProgressMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(39413, "删除数据库 @ ......"), "ESUpg"), 10, false);
        m_oIDBM.DropDB("ESUpg");
    }

    /// <summary>
    /// Backs up each application database and then ESSystem into bakPath. File names are the
    /// database name plus .bak for MSSQLSERVER and .dmp otherwise, e.g. ESApp1.dmp on DM. The tool
    /// directory is passed along for the dump program.
    /// </summary>
    private void BackupDB(string bakPath)
    {
        if (string.IsNullOrEmpty(m_sAppDbs)) m_sAppDbs = GetAppDbNames();
        string sFile;
        if (!string.IsNullOrEmpty(m_sAppDbs))
        {
            var apps = m_sAppDbs.Split(',');
            for (int i = 0; i < apps.Length; i++)
            {
                ShowProgressMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(39412, "备份数据库 @ ......"), apps[i]), 10, false);
                if (m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER)
                {
                    sFile = apps[i] + ".bak";
                }
                else if (m_iDBType == CLDBCommon.DBMSTypes.DM || m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES)
                {
                    sFile = apps[i] + ".dmp";
                }
                else
                {//opengauss, 前面已区分 迁移方式
                    sFile = apps[i] + ".dmp";
                }
                m_oIDBM.BackupDB(apps[i], bakPath, sFile, m_oSt, TxtManageToolText.Trim(), true);
                WriteLog_("backup " + apps[i] + " to " + Pubfunc.FileSpec(bakPath, sFile));
            }
        }

        ShowProgressMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(39412, "备份数据库 @ ......"), "ESSystem"), 10, false);
        if (m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER)
        {
            sFile = "ESSystem.bak";
        }
        else if (m_iDBType == CLDBCommon.DBMSTypes.DM || m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES)
        {
            sFile = "ESSystem.dmp";
        }
        else
        {
            sFile = "ESSystem.dmp";
        }
        m_oIDBM.BackupDB("ESSystem", bakPath, sFile, m_oSt, TxtManageToolText.Trim(), true);
        WriteLog_("backup ESSystem to " + Pubfunc.FileSpec(bakPath, sFile));
    }

    /// <summary>
    /// Collects the Db column of each ES_Application row in ESSystem into a list that callers split
    /// on commas; the list is empty when no application is registered. Query errors are rethrown.
    /// </summary>
    private string GetAppDbNames()
    {
        try
        {
            string get_appDbs = "";
            var st = m_oSt;
            st.db = "ESSystem";
            var dba = DBHelper.CreateDba(st);
            string sql = "select Db from ES_Application";
            cESParams wp = new cESParams();
            var ds = dba.ExecQuery(sql, wp);
            if (dba.errNumber != 0)
            {
                throw new Exception(dba.errDescription);
            }
            while (!ds.eof)
            {
                Pubfunc.f_appItemToList(ds.get_fieldsText("Db"), ref get_appDbs);
                ds.MoveNext();
            }

            using (ds)
            {
                if (ds != null)
                {
                    ds.Close();
                }
            }

            dba.CloseConn();
            return get_appDbs;
        }
        catch (Exception err)
        {
            throw err;
        }
    }

    private void GetSelectedDB(ref string dbInstance, ref string dbService)
    {
        // Only dbInstance is filled, from the server text; dbService keeps whatever the caller
        // passed.
        dbInstance = TxtDBServerText;
    }

    /// <summary>
    /// Closing triggers Window_Closing, which rolls back because DialogResult is still Cancel.
    /// </summary>
    public void btnCancel_Click()
    {
        if (_window == null) return;
        _window.Close();
    }

    /// <summary>
    /// Drops the databases this run created, in creation order, and stops at the first failed drop.
    /// Every exception is swallowed so the close and exit paths continue.
    /// </summary>
    private void Rollback()
    {
        try
        {
            if (string.IsNullOrEmpty(m_sNewDbs)) return;
            var dbes = m_sNewDbs.Split(',');

            for (int i = 0; i < dbes.Length; i++)
            {
                if (!m_oIDBM.DropDB(dbes[i]))
                {
                    throw new Exception(m_oIDBM.ErrInfo.ErrDescription);
                }
            }
        }
        catch (Exception)
        {
        }

    }

    private void InitDBM(string dbServer, int port, string uid, string pwd)
    {

        m_oSt.server = "127.0.0.1";
        m_oSt.port = 0;
        m_oSt.isLocal = 1;
        m_oSt.dtcHost = "";
        m_oSt.dbmsType = m_iDBType;
        m_oSt.dbServer = dbServer;
        m_oSt.dbPort = port;
        m_oSt.uid = uid;
        m_oSt.pwd = pwd;
        m_oSt.pwdPlain = 1;

        if (m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER)
        {
            m_oSt.db = "master";
        }
        else if (m_iDBType == CLDBCommon.DBMSTypes.DM)
        {
            m_oSt.db = "SYSDBA";
        }
        else if (m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES)
        {
            m_oSt.db = "";
        }
        else
        {
            m_oSt.db = "";
        }

        m_oSt.assigned = 1;
        // 重新初始化 m_oIDBM，以便运行时使用正确的参数
        m_oIDBM = IDBMFactory.CreateIDBM(m_iDBType, m_oSt);
    }

    private bool IsLocalHost_(string server)
    {
        return ComputerHelper.IsLocalHost(server);
    }

    private void InitProgress()
    {
        ProgressValue = 0;
    }

    /// <summary>
    /// Adds step but never reaches 100 without endProgress, e.g. 95 plus 10 gives 99; endProgress
    /// jumps straight to 100.
    /// </summary>
    private void RefreshProgress(int step = 1, bool endProgress = false)
    {
        if (endProgress)
        {
            ProgressValue = 100;
        }
        else
        {
            if (ProgressValue + step < 100)
            {
                ProgressValue = ProgressValue + step;
            }
            else
            {
                ProgressValue = 99;
            }
        }
    }

    private void ClearProgressMessage()
    {
        LblMsgText = "";
        ProgressValue = 0;
    }

    public void ShowProgressMessage(string txt, int step = 10, bool endProgress = false)
    {
        LblMsgText = txt;
        RefreshProgress(step, endProgress);
        // Quiet runs also print each non-empty progress line to standard output.
        if (m_bQuiet && !string.IsNullOrEmpty(txt)) Console.WriteLine(txt);
    }

    /// <summary>
    /// Quiet runs write errors to standard error with an [ERROR] prefix and leave the colour alone;
    /// interactive runs turn the label red.
    /// </summary>
    public void ShowError(string txt)
    {
        LblMsgText = txt;
        if (m_bQuiet)
        {
            Console.Error.WriteLine("[ERROR] " + txt);
        }
        else
        {
            LblMsgForeColor = Brushes.Red;
        }
    }

    /// <summary>
    /// Restores controls after Deal; the path and sample controls follow m_bDbServerIsLocal as
    /// CheckDBIsLocal last set it.
    /// </summary>
    private void ControlEnable()
    {
        BtnOkEnabled = true;
        BtnCancelEnabled = true;

        if (m_bDbServerIsLocal)
        {
            IfBtnPathEnabled = true;
            IfShowSample = true;
        }
        else
        {
            IfBtnPathEnabled = false;
            // 如果是远程服务器，则 VB.NET 版当时界面都不显示
            IfShowSample = false;
        }

        GrpLoginEnabled = true;
    }

    private void ControlUnable()
    {
        BtnOkEnabled = false;
        BtnCancelEnabled = false;
        IfBtnPathEnabled = false;
        IfShowSample = false;
        GrpLoginEnabled = false;
    }

    /// <summary>
    /// Keeps ODBC drivers whose name contains the product keyword, ignoring case, e.g. for DM any
    /// name containing dm. The first match becomes the selection. With no match the list is empty
    /// and SelectedItemCboDriver keeps its earlier value.
    /// </summary>
    private void getDBDriver()
    {
        string sDBStr = "";
        if (m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER)
        {
            sDBStr = "sql server";
        }
        else if (m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES)
        {
            sDBStr = "kingbase";
        }
        else if (m_iDBType == CLDBCommon.DBMSTypes.DM)
        {
            sDBStr = "dm";
        }
        else if (m_iDBType == CLDBCommon.DBMSTypes.OPENGAUSS)
        {
            sDBStr = "postgresql";
        }

        if (CboDriverSource == null)
        {
            CboDriverSource = new ObservableCollection<string>();
        }
        CboDriverSource.Clear();
        foreach (var driver in m_arrODBCDriver)
        {
            if (string.IsNullOrEmpty(sDBStr) || driver.Contains(sDBStr, StringComparison.OrdinalIgnoreCase))
            {
                CboDriverSource.Add(driver);
            }
        }
        if(CboDriverSource.Count > 0)
        {
            SelectedItemCboDriver = CboDriverSource[0];
        }
    }

    private void checkDBState()
    {
        IfShowDatabase = false;
        TxtEntryDb = m_iDBType == DBMSTypes.OPENGAUSS ? "postgres" : "security";
        TxtEntryDbVisibled = m_iDBType == DBMSTypes.OPENGAUSS || m_iDBType == DBMSTypes.KINGBASEES;
        BtnOkEnabled = true;

        GrpLoginEnabled = true;
        GrpPathVisible = true;

        if (OptDbIsLocalChecked)
        {
            TxtDBServerText = "127.0.0.1";
        }
        else
        {
            TxtDBServerText = "";
        }
        if (m_iDBType == CLDBCommon.DBMSTypes.MSSQLSERVER)
        {
            TxtPortText = "0";
            TxtUidText = "sa";
        }
        else
        {
            ShowlblManageTool();
            if (OptDbIsLocalChecked)
            {
                BtnManageToolEnabled = false;
            }
            else
            {
                BtnManageToolEnabled = true;
            }
            ManageToolVisible = m_iDBType != DBMSTypes.OPENGAUSS;
            if (m_iDBType == CLDBCommon.DBMSTypes.KINGBASEES)
            {
                TxtPortText = "54321";
                TxtUidText = "system";
            }
            else if (m_iDBType == CLDBCommon.DBMSTypes.DM)
            {
                TxtPortText = "5236";
                TxtUidText = "SYSDBA";
            }
            else if (m_iDBType == DBMSTypes.OPENGAUSS)
            {
                GrpPathVisible = false;
                TxtPortText = "5432";
                TxtUidText = "gaussdb";
            }
        }
    }

    /// <summary>
    /// The label combines the product's display name with the dump program name from
    /// GetDumpexeName.
    /// </summary>
    private void ShowlblManageTool()
    {
        LblManageToolText = ResourceControl.GetErrMsg(
            ResourceControl.LoadResString("R39431", "请选择@数据库的管理工具@在本机的安装目录："),
            SelectedDbProduct.Display, GetDumpexeName());
    }

    /// <summary>
    /// Names the dump program InputValid looks for: sys_dump for KINGBASEES, dexp for DM, empty for
    /// other types.
    /// </summary>
    private string GetDumpexeName()
    {
        string sRet = "";
        switch (m_iDBType)
        {
            case CLDBCommon.DBMSTypes.KINGBASEES:
                sRet = "sys_dump";
                break;
            case CLDBCommon.DBMSTypes.DM:
                sRet = "dexp";
                break;
            default:
                sRet = "";
                break;
        }
        return sRet;
    }

    /// <summary>
    /// Recomputes the local/remote state whenever the server box loses focus after editing.
    /// </summary>
    private void txtDBServer_Leave(object? sender, EventArgs? e)
    {
        CheckDBIsLocal(getDBServer());
    }

    /// <summary>
    /// Puts the chosen tool folder into TxtManageToolText; a cancelled dialog leaves it unchanged.
    /// </summary>
    internal async void btnManageTool_Click()
    {
        if (_window == null) return;
        OpenFolderDialog dialog = new OpenFolderDialog
        {
            Title = "请选择一个文件夹"
        };
        string result = await dialog.ShowAsync(_window);

        if (!string.IsNullOrEmpty(result))
        {
            Console.WriteLine("你选择的文件夹: " + result);
            TxtManageToolText = result;
        }
    }

    public async void TestConnection()
    {
        // 实现测试连接逻辑
        Console.WriteLine("测试连接...");
        // Starts TestConnect without awaiting it; its errors are handled inside TestConnect.
        TestConnect();
    }

    public async void Confirm()
    {
        Console.WriteLine("确认选择...");
        // The lambda sleeps five one-second steps on whichever thread ExecuteWaitingMethod runs it
        // on.
        await ExecuteWaitingMethod(async () =>
        {
            int i = 0;
            while (i < 5) // 模拟5秒的等待时间
            {
                System.Threading.Thread.Sleep(1000);
                i++;
            }
        });
        Console.WriteLine("结束等待 ------------");
    }

    public void ShowMessage(string s, bool isError = false)
    {
        Console.WriteLine(s);
        LblMsgText = s;
        // Interactive runs colour the label red for errors and blue otherwise; quiet runs only
        // print.
        if (!m_bQuiet) LblMsgForeColor = isError ? Brushes.Red : Brushes.Blue;
    }

    /// <summary>把指定的数据库连接参数回填到下拉框/文本框，供后续走原 Deal() 流程。</summary>
    public bool ApplyDbConnConfig(DbConnConfig cfg, out string sErr)
    {
        sErr = "";
        // An unknown db value fails before any form field is touched.
        if (!TryParseDbmsType(cfg.DbType, out var t))
        {
            sErr = "无法识别的数据库类型 db=" + cfg.DbType + "（支持 mssql / kingbase / dm / opengauss）";
            return false;
        }

        // 校验：数据库产品下拉框里得有这个类型（正常情况下都有，通不过说明是内部 bug）
        SelectedDbProduct = CboDbProductSource.FirstOrDefault(x => x.Key == t);
        if (SelectedDbProduct == null) { sErr = "数据库产品列表里找不到 " + t.ToString(); return false; }

        // 先按 server 判定本机 / 远程，再手动覆盖我们自己显式给出的参数。
        bool localHost = IsLocalHost_((cfg.Server ?? "").Trim());
        // The backing field is written directly because the property setter would rerun
        // checkDBState and overwrite the values set below.
        _optDbIsLocalChecked = localHost;
        OnPropertyChanged(nameof(OptDbIsLocalChecked));
        OnPropertyChanged(nameof(OptDbIsNotLocalChecked));

        TxtDBServerText = (cfg.Server ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(cfg.Port)) TxtPortText = cfg.Port.Trim();
        TxtUidText = (cfg.User ?? "").Trim();
        TxtPwdText = cfg.Pwd ?? "";
        TxtEntryDb = cfg.Entrydb;
        // An empty entry database falls back to the same per-type default checkDBState uses.
        if (string.IsNullOrWhiteSpace(TxtEntryDb))
            TxtEntryDb = t == DBMSTypes.OPENGAUSS ? "postgres" : "security";

        // 根据当前数据库服务器刷新安装路径/示例库提示等 UI 状态
        CheckDBIsLocal(TxtDBServerText);

        // The configured path is applied after CheckDBIsLocal, which clears TxtPathText for a
        // remote server.
        if (!string.IsNullOrWhiteSpace(cfg.DbPath))
        {
            TxtPathText = cfg.DbPath.Trim();
        }

        // 驱动名字在上面改 SelectedDbProduct 时已经刷新过了 CboDriverSource；
        // 配置里的驱动名若在当前列表就挑上
        if (!string.IsNullOrWhiteSpace(cfg.Driver))
        {
            var sWant = cfg.Driver.Trim();
            var hit = CboDriverSource?.FirstOrDefault(x => string.Equals((x ?? "").Trim(), sWant,
                StringComparison.OrdinalIgnoreCase));
            SelectedItemCboDriver = hit ?? sWant; // 列表打不到就直接用 ini 值，让连接测试把问题暴露出来
        }

        if (!string.IsNullOrWhiteSpace(cfg.ManageTool))
        {
            TxtManageToolText = cfg.ManageTool.Trim();
        }
        else if (TxtManageToolText == null)
        {
            TxtManageToolText = "";
        }

        // The sample choice comes straight from the config; CreateNewDB acts on it only when it is
        // checked.
        ChkSampleChecked = cfg.SampleEnabled;
        return true;
    }

    /// <summary>把用户在 ini 里写的 db= 字符串映射到 CLDBCommon.DBMSTypes。大小写不敏感。</summary>
    private static bool TryParseDbmsType(string? s, out CLDBCommon.DBMSTypes t)
    {
        // On failure t is left as MSSQLSERVER. Matching trims and lower-cases the input, so ' DM8
        // ' and 'dm8' both give DM, and postgres or postgresql map to OPENGAUSS.
        t = CLDBCommon.DBMSTypes.MSSQLSERVER;
        if (string.IsNullOrWhiteSpace(s)) return false;
        switch (s.Trim().ToLowerInvariant())
        {
            case "mssql": case "sqlserver": case "sql server": case "sqlsrv":
                t = CLDBCommon.DBMSTypes.MSSQLSERVER; return true;
            case "kingbase": case "kingbasees": case "kingbase es":
                t = CLDBCommon.DBMSTypes.KINGBASEES; return true;
            case "dm": case "dm8": case "dameng":
                t = CLDBCommon.DBMSTypes.DM; return true;
            case "opengauss": case "open gauss":
            case "postgres": case "postgresql":
                t = CLDBCommon.DBMSTypes.OPENGAUSS; return true;
        }
        return false;
    }

    /// <summary>静默执行入口：回填数据库参数后走原 Deal() 流程，结果通过返回码/错误流反馈，不弹 UI。</summary>
    public int RunQuiet(DbConnConfig cfg)
    {
        // Exit codes are 0 for success and 1 for an unusable config or invalid input, both before
        // any database work. Code 2 means Deal returned false or threw, after Rollback has dropped
        // what this run created.
        try
        {
            string loadErr;
            if (!ApplyDbConnConfig(cfg, out loadErr))
            {
                ShowError(loadErr);
                WriteInstallDBResult("error|" + loadErr);
                return 1;
            }

            if (!PreCheckInput())
            {
                WriteInstallDBResult("error|input invalid");
                return 1;
            }

            // Blocks until Deal completes. In quiet mode Deal never opens the choice dialog,
            // because an existing ESSystem is always kept.
            bool ok = Deal().GetAwaiter().GetResult();
            if (!ok)
            {
                Rollback();
                WriteInstallDBResult("error|InstallDB failed");
                Console.Error.WriteLine("[ERROR] 安装数据库失败。");
                return 2;
            }
            Console.WriteLine("安装数据库成功！");
            return 0;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            Rollback();
            WriteInstallDBResult("error|" + ex.Message);
            return 2;
        }
        finally
        {
            // The result and log files are closed here, since Window_Closing skips them in quiet
            // mode.
            CloseFlagFile();
            CloseLogFile();
        }
    }
}
