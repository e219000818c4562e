/*
 * Main-window view model: it loads the window title and menu header from resources when
 * constructed, and after login or an option change it reloads system options, appends a database
 * version to the title and builds or refreshes the tree. Selecting a tree node runs
 * TvSelectionChanged. It splits the node key into a node type and a parameter, stores the type in
 * the shared m_oState, and sets the toolbar flags in MainModel and which of the grid, pager and
 * login panels are visible. It then calls ShowGrid, which dispatches on that node type to one
 * loader and records the grid type and the id/name columns that later handlers read. The public
 * control fields (tv, grd, pgGrid, uoSearch, uoLoginStats, uoLoginLog) must be assigned before
 * AfterLogin or a selection event runs. InitSendMsg must run after the main window exists and
 * before SendESMsg is used.
 */
using Avalonia.Controls;
using Avalonia.Logging;
using Avalonia.Threading;
using CLDBCommon;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeltaTra;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

/// <summary>
/// 提供主界面视图模型功能
/// </summary>
namespace DorreRen.ViewModels
{
    /// <summary>
    /// 实现主窗体视图的功能
    /// </summary>
    public partial class MainViewModel : ViewModelBase
    {
        //消息对象
        private DorreRen.Public.SendMsg m_oSendMsg;


        /// <summary>
        /// 获取视图模型
        /// </summary>
        [ObservableProperty]
        private DorreRen.Models.MainModel _MainModel = new Models.MainModel();

        /// <summary>
        /// 获取状态对象
        /// </summary>
        public DorreRen.Public.StateSet State
        {
            // Exposes m_oState, the state that TvSelectionChanged and ShowGrid write to (node key,
            // node type, grid type, column indexes).
            get
            {
                return m_oState;
            }
        }

        /// <summary>
        /// 获取记录ID列号
        /// </summary>
        public int IdCol
        {
            // ShowGrid sets Col_Id to 1 for the session, SMS, mail, user and safe grids; for other
            // grid types it keeps whatever was last assigned.
            get
            {
                return m_oState.Col_Id;

            }
        }

        #region 界面公共对象
        
        /// <summary>
        /// Controls are assigned from outside this class and are dereferenced without null checks
        /// by TvSelectionChanged, RefreshNode and ShowGrid, so they must be set before those run.
        /// </summary>
        public UC_TreeView tv;
        public ContextMenu cm;
        public MenuItem mnuTreeAction;

        public UC_DataGrid grd;
        public UC_Page pgGrid;
        public UC_SearchBox uoSearch;
        public UC_LoginStats uoLoginStats;
        public UC_LoginLog uoLoginLog;

        #endregion

        #region 状态变量
        
        //界面状态
        private DorreRen.Public.StateSet m_oState = new DorreRen.Public.StateSet();
        /// <summary>
        /// Filter objects are created once with the view model; nothing here replaces them, so
        /// their settings persist across node changes.
        /// </summary>
        public CESType_FilterSysLog LogFilter = new CESType_FilterSysLog();
        public CESType_mailFilter MailFilter = new CESType_mailFilter();
        public CESType_ImFilter ImFilter = new CESType_ImFilter();
        public CESType_FilterTaskSche TaskScheFilter = new CESType_FilterTaskSche();
        public cCESType_FilterSmQ SmsFilter = new cCESType_FilterSmQ();
        #endregion

        /// <summary>
        /// All construction work is delegated to Init.
        /// </summary>
        public MainViewModel()
        {
            // 初始化
            Init();
        }

        /// <summary>
        ///  初始化
        /// </summary>
        private void Init()
        {


            // Global is initialised before any resource string is loaded or any later member reads
            // Global.
            DorreRen.Public.Global.InitGlobal();


            // Title and menu header come from resource ids; the title set here is the base that
            // B2F8176 later extends with "(version)".
            string sWinTitle = ResourceControl.LoadResString("52849");
            string sMnuMainHeader = ResourceControl.LoadResString("52848");

            this.MainModel.WinTitle = sWinTitle;
            this.MainModel.MnuMainHeader = sMnuMainHeader;

            
        }

        #region 公共函数（给云函数调用）

        /// <summary>
        /// 初始化消息发送对象
        /// </summary>
        public void InitSendMsg()
        {
            // 获取主窗体句柄
            IntPtr hwnd = TopLevel.GetTopLevel(DorreRen.Public.Global.MainWnd).TryGetPlatformHandle().Handle;
            // 创建消息发送对象
            m_oSendMsg = new DorreRen.Public.SendMsg(hwnd);
        }

        /// <summary>
        /// 发送ES消息
        /// </summary>
        /// <param name="esop">消息类型</param>
        /// <param name="subject">标题</param>
        /// <param name="body">内容</param>
        /// <param name="rcId">关联记录ID</param>
        /// <param name="wiId">关联工作流ID</param>
        /// <param name="backWis">后面的关联工作流ID</param>
        /// <param name="stopSesIds">停止的会话ID列表</param>
        public void SendESMsg(CESEnum_IMesop esop, string subject = "", string body = "", string rcId = "", string wiId = "", string backWis = "", string stopSesIds = "")
        {
            // m_oSendMsg is only assigned in InitSendMsg, so that method has to run before this
            // one.
            m_oSendMsg.sendESMsg(esop, subject, body, rcId, wiId, backWis, stopSesIds);
        }

        /// <summary>
        /// 登录成功后运行
        /// </summary>
        /// <param name="isSucc">是否成功</param>
        public void AfterLogin(bool isSucc)
        {
            // On success, options are reloaded and the logout flag cleared before the tree is
            // built, so tree and grid code see the new options.
            if (isSucc)
            {
                DorreRen.Public.Global.GetSysOption();
                m_oState.IsLogOut = false;

                //显示用户列表
                B2F8176();

                //初始化树
                InitTree();
                // InitTree runs first because the node keyed by TvNodeKey.NodeKey(1) must exist
                // before it can be expanded.
                tv.Expand(DorreRen.Public.TvNodeKey.NodeKey(1));
            }
            else
            {
                // On failure only the logout flag changes; the tree and grid are left as they
                // were.
                m_oState.IsLogOut = true;
            }
            // ShowMenu runs on both branches so the menu follows the IsLogOut value just set.
            ShowMenu();
        }

        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="funcName">函数名</param>
        /// <param name="opDesc">操作描述</param>
        private void AddLog(string funcName, string opDesc)
        {
            // Each call creates a new repository and connects it with the global connection state
            // before adding the entry.
            var logRepo = new ESSysLogRepo();
            logRepo.Connect(DorreRen.Public.Global.g_connState);

            // The entry is written as info level with app number none and an empty final argument.
            logRepo.Add(new ESLogItem(funcName, opDesc, CESEnum_AppNo.none, CESEnum_LogType.info, ""));

        }


        /// <summary>
        /// 设置ini设置运行
        /// </summary>
        public void AfterSetOptionIni()
        {
            // Errors from the option reload or the node refresh are shown through
            // ShowErrorMessage; B2F8176 handles its own exceptions and never reaches this catch.
            try
            {
                // Options are reloaded first so the version lookup and the refreshed grid use the
                // new settings.
                DorreRen.Public.Global.GetSysOption();

                //显示用户列表
                B2F8176();

                // 显示树
                RefreshNode();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// 显示用户列表
        /// </summary>
        public void B2F8176()
        {
            // The registration call and the table read below decide the version text; any
            // exception or a false result leaves sDBVersion empty and the title unchanged.
            cESDBWrapperReg oDBWrapperReg = new cESDBWrapperReg();
            string sDBVersion = "";

            // The global connection state supplies server, port, token, DBMS and driver types and
            // the client version.
            CESTypeConnState stConnState = DorreRen.Public.Global.g_connState;

            // db is cleared before use, so the registration call and the table name below both use
            // an empty db.
            stConnState.db = "";

            try
            {
                // Only a true result from the registration call leads to the version lookup.
                if (oDBWrapperReg.B2F8176(stConnState.server, stConnState.port, stConnState.db, stConnState.token, (int)stConnState.dbmsType, (int)stConnState.dbDriverType, true, false, "", stConnState.clientInfo.version))
                {
                    // The table name is the token, then db (empty here), then two fixed
                    // characters.
                    string sESTable = stConnState.token + stConnState.db + Convert.ToChar(95) + Convert.ToChar(98);
                    // Field 0 of the selected table is converted to text and cut at the first
                    // "\n\r\t" sequence; for example "abc\n\r\tdef" gives "abc", and text without
                    // that sequence is kept whole.
                    sDBVersion = new CLDBCommon.cDBAccessorCreator().CreateAccessor_Local(sESTable).SelectTable(Convert.ToChar(116) + "1").get_fields(0).ToString().Split(new string[] { "\n\r\t" }, StringSplitOptions.None)[0];

                    // An empty result or one equal to a fixed two-character value is treated as no
                    // version.
                    if (string.IsNullOrEmpty(sDBVersion) || sDBVersion == Convert.ToChar(69).ToString() + Convert.ToChar(83))
                    {
                        sDBVersion = "";
                    }
                    ;
                }
                ;

            }
            catch (Exception)
            {

            }
            ;

            if (!string.IsNullOrEmpty(sDBVersion))
            {//找到后，进行设置
                // For example, title "T" and version "V" give "T(V)".
                MainModel.WinTitle = MainModel.WinTitle + "(" + sDBVersion + ")";
            }
        }

        /// <summary>
        /// 树的节点选择发生变化
        /// </summary>
        /// <param name="nodeKey">节点键</param>
        public void TvSelectionChanged(string nodeKey)
        {
            // The search box is rebound to the grid on every selection.
            uoSearch.Grid = grd;
            // State is reset before the new node type is derived and written.
            ResetState();
            //清空grid列信息
            grd.ClearCols();
            //分离节点类型
            int n节点类型 = 0;
            string 节点参数 = "";
            // SplitNodeKey fills the numeric type and the text parameter through the ref
            // arguments.
            DorreRen.Public.TvNodeKey.SplitNodeKey(nodeKey, ref n节点类型, ref 节点参数);

            //保存界面状态
            m_oState.NodeKey = nodeKey;

            //工具栏显示状态
            MainModel.GrdToolVisible = false;


            // Defaults for every node: user buttons shown and open button hidden; the branches
            // below override them for some node types.
            MainModel.NewUserVisible = true;
            MainModel.UserPropVisible = true;
            MainModel.UserDelVisible = true;
            MainModel.OpenVisible = false;


            //类型判断
            if (n节点类型 > 57 && n节点类型 <= 63)
            {//全局参数
                // For types 58 to 63: 58 becomes nodGlobal and drops its parameter; any other type
                // in the range becomes 59 when its parameter is "1" and otherwise keeps its own
                // value, so type 61 with "1" gives 59 and type 61 with "2" gives 61.
                if (n节点类型 == 58)
                {//全局参数
                    m_oState.NodeType = DorreRen.Public.NodeType.nodGlobal;
                    节点参数 = "";
                }
                else
                {
                    m_oState.NodeType = (DorreRen.Public.NodeType)(节点参数 == "1" ? 59 : n节点类型);
                }
                // The grid toolbar is shown for every type in the 58 to 63 range.
                MainModel.GrdToolVisible = true;

            }
            else
            {
                // Outside that range a non-empty parameter is parsed as the node type itself, so
                // type 5 with parameter "12" yields node type 12; a non-numeric parameter makes
                // int.Parse throw before anything below runs.
                m_oState.NodeType = string.IsNullOrEmpty(节点参数) ? (DorreRen.Public.NodeType)(n节点类型) : (DorreRen.Public.NodeType)int.Parse(节点参数);

                // The application list shows the grid toolbar without the user buttons.
                if (m_oState.NodeType == DorreRen.Public.NodeType.nodApps)
                {//应用列表
                    MainModel.GrdToolVisible = true;
                    MainModel.NewUserVisible = false;
                    MainModel.UserPropVisible = false;
                    MainModel.UserDelVisible = false;
                }

            }

            //设置工具栏显示状态
            m_oState.Toolbar_from = 1;
            // Each branch shows exactly one of login stats, login log or the grid; the pager is
            // shown only with the grid.
            if (m_oState.NodeType == DorreRen.Public.NodeType.nodStatsLogin)
            {
                uoLoginStats.Visible = true;
                grd.Visible = false;
                pgGrid.Visible = false;
                uoLoginLog.Visible = false;
            }
            else if (m_oState.NodeType == DorreRen.Public.NodeType.nodAiCozeParam || m_oState.NodeType == DorreRen.Public.NodeType.nodAiModelParam|| m_oState.NodeType == DorreRen.Public.NodeType.nodAiLog)
            {
                // AI nodes show the grid without the pager.
                uoLoginStats.Visible = false;
                grd.Visible = true;
                pgGrid.Visible = false;
                uoLoginLog.Visible = false;

                // The AI log swaps the user buttons for the open button.
                if (m_oState.NodeType == DorreRen.Public.NodeType.nodAiLog)
                {
                    MainModel.GrdToolVisible = true;
                    MainModel.NewUserVisible = false;
                    MainModel.UserPropVisible = false;
                    MainModel.UserDelVisible = false;
                    MainModel.OpenVisible = true;
                }
        }
            else if (m_oState.NodeType == DorreRen.Public.NodeType.nodLoginLog)
            {
                // The login log panel replaces the grid and pager.
                uoLoginStats.Visible = false;
                grd.Visible = false;
                pgGrid.Visible = false;
                uoLoginLog.Visible = true;
            }
            else
            {
                // All other nodes show the grid, and the pager only for the listed log, IM, task
                // and org/dept types.
                uoLoginStats.Visible = false;
                grd.Visible = true;
                uoLoginLog.Visible = false;

                if (m_oState.NodeType == DorreRen.Public.NodeType.nodlog_today || m_oState.NodeType == DorreRen.Public.NodeType.nodlog_week || m_oState.NodeType == DorreRen.Public.NodeType.nodlog_month || m_oState.NodeType == DorreRen.Public.NodeType.nodlog_result || m_oState.NodeType == DorreRen.Public.NodeType.nodImWait || m_oState.NodeType == DorreRen.Public.NodeType.nodImWaitNormal || m_oState.NodeType == DorreRen.Public.NodeType.nodImWaitWx || m_oState.NodeType == DorreRen.Public.NodeType.nodImSucc || m_oState.NodeType == DorreRen.Public.NodeType.nodImSuccNormal || m_oState.NodeType == DorreRen.Public.NodeType.nodImSuccNormalToday || m_oState.NodeType == DorreRen.Public.NodeType.nodImSuccNormalWeek || m_oState.NodeType == DorreRen.Public.NodeType.nodImSuccNormalMonth || m_oState.NodeType == DorreRen.Public.NodeType.nodImSuccWx || m_oState.NodeType == DorreRen.Public.NodeType.nodImSuccWxToday || m_oState.NodeType == DorreRen.Public.NodeType.nodImSuccWxWeek || m_oState.NodeType == DorreRen.Public.NodeType.nodImSuccWxMonth || m_oState.NodeType == DorreRen.Public.NodeType.nodImFail || m_oState.NodeType == DorreRen.Public.NodeType.nodImFailNormal || m_oState.NodeType == DorreRen.Public.NodeType.nodImFailWx || m_oState.NodeType == DorreRen.Public.NodeType.nodImResult || m_oState.NodeType == DorreRen.Public.NodeType.nodTaskSch|| m_oState.NodeType == DorreRen.Public.NodeType.nodTaskSchCom || m_oState.NodeType == DorreRen.Public.NodeType.nodTaskSchWait || m_oState.NodeType == DorreRen.Public.NodeType.nodTaskSchResult || m_oState.NodeType == DorreRen.Public.NodeType.nodOrg || m_oState.NodeType == DorreRen.Public.NodeType.nodDept)
                {
                    pgGrid.Visible = true;
                }
                else
                {
                    pgGrid.Visible = false;
                }
            }

            //填充表格数据
            ShowGrid(1, 50, 节点参数);

            // Toolbar and menu are refreshed after ShowGrid so they see the GridType it has just
            // set.
            ShowToolBar();
            ShowMenu();
        }

        //Grid当前选择发生变更
        /// <summary>
        /// Grid当前选择发生变更事件处理函数
        /// </summary>
        public void GrdSelectionChanged()
        {
            //显示grid右键菜单
            ShowGridContextMenu();
        }

        /// <summary>
        /// 刷新节点
        /// </summary>
        /// <param name="key">节点的键值</param>
        public void RefreshNode(string key= "")
        {

            // The current row is saved because reselecting the node reloads the grid.
            int rowIdx = grd.CurrentRowIndex;

            //刷新当前选择对象
            TreeNode oNode = null;

            if (string.IsNullOrEmpty(key))
            {
                // 不传入节点参数
                oNode = tv.SelectedItem;
            }
            else
            {
                // With a key, the node is looked up by key; if it is not found oNode stays null
                // and the selection is left alone.
                oNode = tv.GetNode(key);
            }

            if (oNode != null)
            {

                // Clearing the selection first makes the reassignment a real change even when
                // oNode was already selected, so the selection handler runs again.
                tv.SelectedItem = null;
                tv.SelectedItem = oNode;
            }

            // The old row is restored only if it is still in range: row 7 is restored when the
            // reloaded grid has 10 rows and not when it has 5.
            if(rowIdx< grd.RowCount)
            {
                grd.CurrentRowIndex = rowIdx;
            }


        }

        /// <summary>
        /// 显示数据表格
        /// </summary>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">页大小</param>
        /// <param name="itemKey">项键值</param>
        private void ShowGrid(int pageIndex = 1, int pageSize = 50, string itemKey = "")
        {


            try
            {
                // Multi-select is switched off before each load; a loader may switch it back on.
                grd.ChkMultiSelect = false;
                // Each case calls one loader and then records the grid type and, for some types,
                // the id and name columns.
                switch (m_oState.NodeType)
                {

                    case DorreRen.Public.NodeType.nodApps: //应用列表
                        ShowGrid_App();
                        m_oState.GridType = DorreRen.Public.GridType.App;
                        break;

                    case DorreRen.Public.NodeType.nodSrv: //服务列体
                        ShowGrid_Service();
                        m_oState.GridType = DorreRen.Public.GridType.Service;
                        break;

                    // Session rows keep the id in column 1 and the name in column 2.
                    case DorreRen.Public.NodeType.nodSess: //会话
                        ShowGrid_Sess();
                        m_oState.GridType = DorreRen.Public.GridType.Sess;
                        m_oState.Col_Id = 1;
                        m_oState.Col_Name = 2;
                        break;

                    // The three SMS send cases share one grid type and differ only in the state
                    // filter passed to ShowGrid_Sms.
                    case DorreRen.Public.NodeType.nodSms_wait: //待发送
                        ShowGrid_Sms(CESEnum_SmState.waiting);
                        m_oState.GridType = DorreRen.Public.GridType.sms;
                        m_oState.Col_Id = 1;
                        break;

                    case DorreRen.Public.NodeType.nodSms_succ: //已发送
                        ShowGrid_Sms(CESEnum_SmState.sendSucc);
                        m_oState.GridType = DorreRen.Public.GridType.sms;
                        m_oState.Col_Id = 1;
                        break;

                    case DorreRen.Public.NodeType.nodSms_fail: //发送失败
                        ShowGrid_Sms(CESEnum_SmState.sendFail);
                        m_oState.GridType = DorreRen.Public.GridType.sms;
                        m_oState.Col_Id = 1;
                        break;
                    case DorreRen.Public.NodeType.nodSmRecv://接收
                        ShowGrid_SmsRecv(CESEnum_SmState.recved);
                        m_oState.GridType = DorreRen.Public.GridType.smsRecv;
                        m_oState.Col_Id = 1;
                        break;

                    // Log cases pass their own node type and the paging values to ShowGrid_Log.
                    case DorreRen.Public.NodeType.nodlog_today: //今日日志
                        ShowGrid_Log(DorreRen.Public.NodeType.nodlog_today, pageIndex, pageSize);
                        m_oState.GridType = DorreRen.Public.GridType.Log;
                        break;

                    case DorreRen.Public.NodeType.nodlog_week: //当周日志
                        ShowGrid_Log(DorreRen.Public.NodeType.nodlog_week, pageIndex, pageSize);
                        m_oState.GridType = DorreRen.Public.GridType.Log;
                        break;

                    case DorreRen.Public.NodeType.nodlog_month: //当月日志
                        ShowGrid_Log(DorreRen.Public.NodeType.nodlog_month, pageIndex, pageSize);
                        m_oState.GridType = DorreRen.Public.GridType.Log;
                        break;

                    case DorreRen.Public.NodeType.nodlog_result: //全部日志
                        ShowGrid_Log(DorreRen.Public.NodeType.nodlog_result, pageIndex, pageSize);
                        m_oState.GridType = DorreRen.Public.GridType.Log;
                        break;

                    case DorreRen.Public.NodeType.nodBackup://即时备份                       
                        ShowGrid_Backup();
                        m_oState.GridType = DorreRen.Public.GridType.Task;
                        break;

                    case DorreRen.Public.NodeType.nodBackupLog://备份日志
                        ShowGrid_BackupLog();
                        m_oState.GridType = DorreRen.Public.GridType.LogTask;
                        break;


                    #region 邮件日志
                    case DorreRen.Public.NodeType.nodmail_wait://待发送
                        // ShowGrid_Mail takes pageSize before pageIndex, the reverse of ShowGrid's
                        // order.
                        ShowGrid_Mail(CESEnum_mailState.none, pageSize, pageIndex);
                        m_oState.GridType = DorreRen.Public.GridType.mailWait;
                        m_oState.Col_Id = 1;
                        break;

                    case DorreRen.Public.NodeType.nodmail_fail://发送失败
                        ShowGrid_Mail(CESEnum_mailState.sendFail, pageSize, pageIndex);
                        m_oState.GridType = DorreRen.Public.GridType.mailFailed;
                        m_oState.Col_Id = 1;
                        break;

                    case DorreRen.Public.NodeType.nodmail_succ:
                        ShowGrid_Mail(CESEnum_mailState.sendSucc, pageSize, pageIndex);
                        m_oState.GridType = DorreRen.Public.GridType.mail;
                        m_oState.Col_Id = 1;
                        break;
                    #endregion

                    #region 消息邮件日志 1.1打开

                    // The today, week and month mail nodes make the same call, with sendSucc and
                    // no node type.
                    case DorreRen.Public.NodeType.nodmail_today: //今日日志
                        ShowGrid_Mail(CESEnum_mailState.sendSucc, pageSize, pageIndex);
                        m_oState.GridType = DorreRen.Public.GridType.mail;
                        m_oState.Col_Id = 1;
                        break;

                    case DorreRen.Public.NodeType.nodmail_week: //当周日志
                        ShowGrid_Mail(CESEnum_mailState.sendSucc, pageSize, pageIndex);
                        m_oState.GridType = DorreRen.Public.GridType.mail;
                        m_oState.Col_Id = 1;
                        break;

                    case DorreRen.Public.NodeType.nodmail_month: //当月日志
                        ShowGrid_Mail(CESEnum_mailState.sendSucc, pageSize, pageIndex);
                        m_oState.GridType = DorreRen.Public.GridType.mail;
                        m_oState.Col_Id = 1;
                        break;
                    #endregion

                    #region  消息发送日志

                    // All IM nodes share ShowGrid_Im, which receives only paging values, so any
                    // per-node difference has to come from view-model fields such as m_oState.
                    case DorreRen.Public.NodeType.nodImWait:
                    case DorreRen.Public.NodeType.nodImWaitNormal:
                    case DorreRen.Public.NodeType.nodImWaitWx:
                    case DorreRen.Public.NodeType.nodImSucc:
                    case DorreRen.Public.NodeType.nodImSuccNormal:
                    case DorreRen.Public.NodeType.nodImSuccNormalToday:
                    case DorreRen.Public.NodeType.nodImSuccNormalWeek:
                    case DorreRen.Public.NodeType.nodImSuccNormalMonth:
                    case DorreRen.Public.NodeType.nodImSuccWx:
                    case DorreRen.Public.NodeType.nodImSuccWxToday:
                    case DorreRen.Public.NodeType.nodImSuccWxWeek:
                    case DorreRen.Public.NodeType.nodImSuccWxMonth:
                    case DorreRen.Public.NodeType.nodImFail:
                    case DorreRen.Public.NodeType.nodImFailNormal:
                    case DorreRen.Public.NodeType.nodImFailWx:
                    case DorreRen.Public.NodeType.nodImResult:

                        ShowGrid_Im(pageIndex, pageSize);
                        m_oState.GridType = DorreRen.Public.GridType.im;
                        break;
                    #endregion

                    #region 任务管理
                    // All four task nodes share ShowGrid_Task with the paging values.
                    case DorreRen.Public.NodeType.nodTaskSch:
                    case DorreRen.Public.NodeType.nodTaskSchCom:
                    case DorreRen.Public.NodeType.nodTaskSchWait:
                    case DorreRen.Public.NodeType.nodTaskSchResult:
                        ShowGrid_Task(pageIndex, pageSize);
                        break;
                    #endregion

                    case DorreRen.Public.NodeType.nodOrg:
                    case DorreRen.Public.NodeType.nodDept:

                        // Users are loaded only when the node key carried a non-blank parameter;
                        // otherwise the grid stays as cleared in TvSelectionChanged.
                        if (!string.IsNullOrWhiteSpace(itemKey))
                        {
                            ShowGrid_GlobalUser(pageIndex, pageSize, itemKey);
                            m_oState.GridType = DorreRen.Public.GridType.user;
                            m_oState.Col_Id = 1;
                            m_oState.Col_Name = 2;
                        }
                        break;

                    case DorreRen.Public.NodeType.nodSafe:
                        // The safe grid is loaded only when the node key carried a non-blank
                        // parameter.
                        if (!string.IsNullOrWhiteSpace(itemKey))
                        {
                            ShowGrid_Safe();
                            m_oState.GridType = DorreRen.Public.GridType.Safe;
                            m_oState.Col_Id = 1;
                            m_oState.Col_Name = 2;
                            break;
                            
                        }
                    break;

                    // The AI model, Coze and AI log grids take no paging values.
                    case DorreRen.Public.NodeType.nodAiModelParam: //AI模型参数
                        ShowGrid_AiModelParam();
                        m_oState.GridType = DorreRen.Public.GridType.AiModelParam;

                        break;
                    case DorreRen.Public.NodeType.nodAiCozeParam: //Coze参数
                        ShowGrid_AiCozeParam();
                        m_oState.GridType = DorreRen.Public.GridType.AiCozeParam;
                        break;
                    case DorreRen.Public.NodeType.nodAiLog: //日志
                        ShowGrid_AiLog();
                        m_oState.GridType = DorreRen.Public.GridType.AiLog;
                        break;
                    // Other node types leave the grid as cleared in TvSelectionChanged and do not
                    // assign GridType.
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                // If a loader throws, the grid type and column assignments after it in that case
                // are skipped and the message is shown.
                ShowErrorMessage(ex.Message);
            }


        }
        #endregion
    }
}
