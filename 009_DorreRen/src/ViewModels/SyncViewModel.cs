/*
 * Drives a window that sets up data synchronization for one database, either as a publisher that
 * manages a distribution server and its subscribers or as a subscriber that registers with a main
 * server. Init must run after the view has assigned grd and grdScope, because it builds their
 * columns and then loads the stored setting through ESSyncSettingRepo into SyncModel and the
 * grids. The view reports combo changes, cell edits and confirmation answers back through the
 * public methods. Ok copies the form into the ESSyncSetting, talks to the main server over TCP
 * when a subscriber registers or is renamed, saves, and may restart the sync service. That TCP
 * exchange blocks the calling thread while a background thread receives reply frames and parses
 * them into shared fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorreRen.Models;
using ESCore;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace DorreRen.ViewModels
{
    public partial class SyncViewModel : ViewModelBase
    {
        //变量
        private string m_sDb;
        /// <summary>
        /// Shown in the form as the database name, while m_sDb is the key used to load and save the
        /// setting.
        /// </summary>
        private string m_sAppName;
        /// <summary>
        /// Publisher-side grid. The code reads column 1 as the editable subscriber number and
        /// column 4 as the hidden SubServerId, so column positions must stay in step with InitGrid
        /// and the SetRow calls.
        /// </summary>
        public UC_DataGrid grd;       //订阅者同步信息列表
        /// <summary>
        /// Subscriber-side grid of allowed scopes. The view must assign it before Init, because
        /// InitGrid uses it directly.
        /// </summary>
        public UC_DataGrid grdScope;  //订阅者同步范围列表

        /// <summary>
        /// Created in InitData. Every later save, delete and refresh goes through it and reports
        /// failures through ErrDescription.
        /// </summary>
        private ESSyncSettingRepo m_oESSyncSettingRepo;
        /// <summary>
        /// Setting being edited. NewSetting replaces it when none is stored or when a role change
        /// has deleted the old one. Throughout the code, a SyncId of 0 means not yet saved or
        /// registered.
        /// </summary>
        private ESSyncSetting m_oESSyncSetting;
        /// <summary>
        /// Known distribution servers, looked up by name when a combo entry is chosen and when Ok
        /// resolves DistServerId.
        /// </summary>
        private ESDistServers m_oESDistServers;   //程序中保存的分发服务器
        /// <summary>
        /// Listen port as loaded, compared by Ok to decide on a service restart. It stays 0 when no
        /// setting was loaded, so the first save of a new setting with a nonzero port restarts the
        /// service.
        /// </summary>
        private int m_iOldListenPort;      //原监听端口
        /// <summary>
        /// Written into the setting by Ok. InitData replaces it with the stored schedule.
        /// </summary>
        private ESSchedule m_oSchedule = new ESSchedule();
        /// <summary>
        /// Socket of the current main-server exchange, shared with the receiving thread. It is set
        /// to null when connecting fails or times out.
        /// </summary>
        private Socket m_oSocket;
        /// <summary>
        /// Used only to encrypt the Windows password before it is stored or passed to the remote
        /// folder form.
        /// </summary>
        private cNFSServer m_oNFSServer = new cNFSServer();
        /// <summary>
        /// Signalled by CallBackConn so that NotifyMainServer waits at most 3000 ms for a connect
        /// attempt. It is reset before each attempt.
        /// </summary>
        private ManualResetEvent m_oTimeoutObject = new(false);   //用于连接主服务器时控制超时用的

        private List<string> m_oServerMessage;  //接受到的消息
        /// <summary>
        /// Written on the connect callback and read only after the wait in NotifyMainServer
        /// returns.
        /// </summary>
        private bool m_bConnSucc;    //连接是否成功

        /// <summary>
        /// Result of the last main-server exchange. DealMsg sets it on the receiving thread and
        /// NotifyMainServer polls it; notValid means no reply has been parsed yet.
        /// </summary>
        private CESEnum_ServerValid m_iServerValid = CESEnum_ServerValid.notValid;  //是否已经通过主服务器验证
        /// <summary>
        /// Error text from the server reply, shown by Ok when the result is fail.
        /// </summary>
        private string m_sServerValidErr;   //主服务器验证的错误信息

        /// <summary>
        /// Direct access to the setting being edited; whatever object is set here is what Ok later
        /// fills and saves.
        /// </summary>
        public ESSyncSetting ESSyncSetting
        {
            get { return m_oESSyncSetting; }
            set { m_oESSyncSetting = value; }
        }

        /// <summary>
        /// Read-only access to the schedule that Ok writes into the setting.
        /// </summary>
        public ESSchedule Schedule
        {
            get { return m_oSchedule; }
        }
        /// <summary>
        /// Bound form state. The generated SyncModel property is what every method reads and
        /// writes.
        /// </summary>
        [ObservableProperty]
        private SyncModel _SyncModel = new SyncModel();

        public SyncViewModel()
        {
        }

        /// <summary>
        /// Order matters: InitData fills rows into the columns InitGrid creates, and both need grd
        /// and grdScope already set.
        /// </summary>
        public void Init(string db,string appName)
        {
            m_sDb = db;
            m_sAppName = appName;
            InitGrid();
            InitData();
        }
        /// <summary>
        /// 初始化订阅者同步信息列表
        /// </summary>
        private void InitGrid()
        {

            //订阅者同步范围列表
            grdScope.ClearCols();
            // Visible scope columns come first, followed by the four hidden id columns. This
            // matches the argument order of the scope SetRow call in InitData.
            grdScope.AddCol(ResourceControl.LoadResString("R69723","模板名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grdScope.AddCol(ResourceControl.LoadResString("R69724", "筛选条件"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grdScope.AddCol(ResourceControl.LoadResString("R69725", "同步方向"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);

            //隐藏列
            grdScope.AddCol("SsId", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grdScope.AddCol("SubServerId", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grdScope.AddCol("SyncId", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grdScope.AddCol("RtId", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            //订阅者同步信息列表
            grd.ChkMultiSelect = true;
            // The check boxes turned on just above are what DelSubscriber and AfterConfirm read
            // through GetRowChecked.
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString("R69709","订阅者编号"), true, 0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R69708", "订阅者名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            // Popup-style cell. PopClear resets it to the "全部" label and clears the stored scope
            // for that row.
            grd.AddCol(ResourceControl.LoadResString("R69726", "允许订阅范围"), true, 0, CESEnum_GridColEditStyle.eStylePopup, CESEnum_GridColDataType.eColIsString, null);

            //隐藏列
            grd.AddCol("SubServerId", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            // Keeps a second copy of the subscriber number as loaded, next to the editable visible
            // one.
            grd.AddCol("SubServerNo_0", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="callByRefush">是否是由刷新按钮调用的</param>
        private void InitData(bool callByRefush=false)
        {
            //初始化界面控件内容
            SyncModel.DBName = m_sAppName;
            //界面绑定
            SyncModel.ListenPort = "5223";
            // Defaults are set first so that a new setting still shows ports 5223 and 7778. The
            // role list is filled only on the first call; a refresh (callByRefush true) would
            // otherwise append duplicate entries.
            SyncModel.MainPort = "5223";
            SyncModel.Port = "7778";
            if (!callByRefush)
            {
                SyncModel.RoleList.Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString("R69727","发布者")));   //发布者
                SyncModel.RoleList.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString("R69728", "订阅者")));     //订阅者
                SyncModel.RoleListSelected = SyncModel.RoleList[0];  //发布者
            }

            //初始化同步设置
            m_oESSyncSettingRepo = new ESSyncSettingRepo();
            // The repository is recreated on every load, so a refresh also reconnects it.
            m_oESSyncSettingRepo.Connect(Global.g_connState, "", "");
            m_oESSyncSetting = m_oESSyncSettingRepo.GetOne(m_sDb);
            // A load error stops here, before the server combo and grids are filled. A null
            // setting without an error means none is stored and leads to NewSetting below.
            if (m_oESSyncSettingRepo.ErrNumber != 0)
            {
                ShowErrorMessage(m_oESSyncSettingRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                return;
            }

            //获取服务器列表
            m_oESDistServers = m_oESSyncSettingRepo.GetDistServers();
            // Here a null list, not ErrNumber, is the failure signal.
            if (m_oESDistServers == null)
            {
                ShowErrorMessage(m_oESSyncSettingRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                return;
            }
            // The combo is rebuilt from scratch with the server name as both key and value, and
            // the first server is preselected.
            SyncModel.ServerList.Clear();
            SyncModel.ServerListSelected = null;
            foreach (ESDistServer s in m_oESDistServers)
            {
                SyncModel.ServerList.Add(new ComboBoxKeyValue(s.DistServerName, s.DistServerName));
            }
            if (SyncModel.ServerList.Count > 0)
            {
                SyncModel.ServerListSelected = SyncModel.ServerList[0];
            }

            //初始化界面
            if (m_oESSyncSetting != null)
            {
                // Copies the stored setting into the form. SyncRole is cast to an index into
                // RoleList, which relies on publisher at index 0 and subscriber at index 1 as
                // built above.
                SyncModel.SyncChecked = m_oESSyncSetting.UseSync;
                //SyncRole (0-发布者 1-订阅者)
                SyncModel.RoleListSelected = SyncModel.RoleList[(int)m_oESSyncSetting.SyncRole];
                //监听端口
                SyncModel.ListenPort = m_oESSyncSetting.ListenPort.ToString();
                // Remembered so that Ok can tell whether the user changed the listen port.
                m_iOldListenPort = m_oESSyncSetting.ListenPort;
                //同步频率
                SyncModel.Sche = m_oESSyncSetting.Schedule.Description();
                m_oSchedule = m_oESSyncSetting.Schedule;
                //主服务器ip
                SyncModel.MainIp = m_oESSyncSetting.MainServerIp;
                //主服务器通讯端口
                SyncModel.MainPort = m_oESSyncSetting.MainServerPort.ToString();
                //订阅者名称
                SyncModel.SubscriberName = m_oESSyncSetting.SubServerName;
                //订阅者编号
                SyncModel.SubscriberNo = m_oESSyncSetting.SubServerNo;

                //自动登录服务器赋值
                //订阅者分发服务器名
                SyncModel.ServerListSelected = SyncModel.ServerList.FirstOrDefault(o => o.key.ToString() == m_oESSyncSetting.DistServer.DistServerName);
                //服务器ip
                SyncModel.Ip = m_oESSyncSetting.DistServer.DistServerIp;
                //端口
                SyncModel.Port = m_oESSyncSetting.DistServer.DistServerPort.ToString();
                //域登录
                SyncModel.Login = m_oESSyncSetting.DistServer.WinLogin;
                //密码（显示值）
                SyncModel.Pwd = m_oESSyncSetting.DistServer.WinPwd;
                //路径
                SyncModel.Path = m_oESSyncSetting.DistServer.RootPath;

                //填充数据列表
                int i = 0;
                // Only the grid that matches the stored role is filled. For a publisher there is
                // one row per subscriber, with the scope summary looked up by SubServerId; a null
                // entry means no restriction and shows the "全部" label.
                if (m_oESSyncSetting.SyncRole == CESEnum_SyncRole.eESSyncRolePublisher)
                {
                    //发布者
                    grd.ClearData();
                    foreach (ESSyncSubServer s in m_oESSyncSetting.SubServers)
                    {
                        string sScope;
                        //得到订阅范围
                        ESSubscribeScopes oSs = m_oESSyncSetting.Scopes[s.SubServerId];
                        if (oSs == null)
                            sScope = ResourceControl.LoadResString("R69729", "全部");
                        else
                            sScope = oSs.RtNames();
                        //填充表格
                        grd.SetRow(i, false, s.SubServerNo, s.SubServerName, sScope, s.SubServerId.ToString(), s.SubServerNo);
                        i++;
                    }
                    // Delete is enabled only when at least one subscriber row exists.
                    SyncModel.DelEnabled = grd.RowCount > 0;
                }
                else
                {
                    //订阅者(目前只会有一行数据)
                    grdScope.ClearData();
                    // Scope rows are shown only once a subscriber number is stored; the
                    // subscriber's scopes are kept under key 0.
                    if (!string.IsNullOrEmpty(m_oESSyncSetting.SubServerNo))
                    {
                        ESSubscribeScopes oSs = m_oESSyncSetting.Scopes[0];
                        if (oSs == null)
                        {
                            //如果为空，则显示默认的"全部"
                            grdScope.SetRow(0, ResourceControl.LoadResString("R69729","全部"), "", GetDirection(CESEnum_SyncDirection.eESSyncDirectionBoth));
                        }
                        else
                        {
                            // Each allowed scope becomes one row, with its four ids kept in the
                            // hidden columns.
                            foreach (ESSubscribeScope oRt in oSs)
                            {
                                grdScope.SetRow(i, oRt.RtName, oRt.FilterDesc, GetDirection(oRt.Direction), oRt.SsId, oRt.SubServerId, oRt.SyncId, oRt.RtId);
                                i++;
                            }
                        }
                    }
                }
            }
            else
            {
                // No stored setting: start a new one bound to the preselected distribution server.
                NewSetting();
            }
        }

        /// <summary>
        /// Maps a direction to its display label; any other value yields an empty string.
        /// </summary>
        private string GetDirection(CESEnum_SyncDirection d)
        {
            string sDirection = "";
            switch (d)
            {
                case CESEnum_SyncDirection.eESSyncDirectionBoth:
                    sDirection = ResourceControl.LoadResString("R69742", "主<->子");
                    break;
                case CESEnum_SyncDirection.eESSyncDirectionToSub:
                    sDirection = ResourceControl.LoadResString("R69743", "主->子");
                    break;
                case CESEnum_SyncDirection.eESSyncDirectionFromSub:
                    sDirection = ResourceControl.LoadResString("R69744", "主<-子");
                    break;
            }
            return sDirection;
        }

        /// <summary>
        /// Builds a blank setting for the current database. When the selected combo entry names a
        /// known distribution server, that server object is attached.
        /// </summary>
        private void NewSetting()
        {
            m_oESSyncSetting = new ESSyncSetting();
            m_oESSyncSetting.DB = m_sDb;

            if (m_oESDistServers != null && SyncModel.ServerListSelected != null)
            {
                ESDistServer oDs = m_oESDistServers.Item(SyncModel.ServerListSelected.key.ToString());
                if (oDs != null)
                {
                    m_oESSyncSetting.DistServer = oDs;
                }
            }
        }

        /// <summary>
        /// 角色下拉改变
        /// 角色改变后，清除之前配置的数据
        /// 先确认后在操作
        /// </summary>
        public void RoleSelectionChanged()
        {
            // Only a saved setting (SyncId not 0) whose role differs needs confirmation. The
            // answer comes back through AfterConfirm, which matches on the same message text.
            // Otherwise the tabs are just rearranged for the new role.
            if (m_oESSyncSetting.SyncId != 0 && (CESEnum_SyncRole)SyncModel.RoleListSelected.key != m_oESSyncSetting.SyncRole)
            {
                SendWinConfirmMessage(ResourceControl.LoadResString(69741,"更改同步角色后，将清除原设置。是否继续？"), "", ButtonEnum.YesNo, Icon.Question);
            }else
                InitPage();
        }

        /// <summary>
        /// 增加下拉列表中元素
        /// </summary>
        /// <param name="val"></param>
        public void AddServerList(string val)
        {
            // Selects an existing entry whose key matches ignoring case, so "srv1" selects "SRV1".
            // Otherwise val is added as both key and value and selected. Empty input is ignored.
            if (string.IsNullOrEmpty(val))
                return;
            ComboBoxKeyValue cv = SyncModel.ServerList.FirstOrDefault(o => o.key.ToString().ToUpper() == val.ToUpper());
            if (cv != null)
            {
                SyncModel.ServerListSelected = cv;
            }
            else
            {
                cv = new ComboBoxKeyValue(val, val);
                SyncModel.ServerList.Add(cv);
                SyncModel.ServerListSelected = cv;
            }
        }


        public void ServerSelectionChanged()
        {
            // Fills the server fields from the known server named by the selection. Names added
            // through AddServerList that are not in m_oESDistServers leave the fields untouched.
            if (SyncModel.ServerListSelected == null)
                return;
            ESDistServer oDs = m_oESDistServers.Item(SyncModel.ServerListSelected.value.ToString());
            if (oDs == null)
                return;
            SyncModel.Ip = oDs.DistServerIp;
            SyncModel.Port = oDs.DistServerPort.ToString();
            SyncModel.Login = oDs.WinLogin;
            SyncModel.Pwd = oDs.WinPwd;
            SyncModel.Path = oDs.RootPath;
            // The stored password is also copied into the setting. Ok and Path then compare the
            // displayed value against it, see no change and skip encrypting it.
            m_oESSyncSetting.DistServer.WinPwd = oDs.WinPwd;
        }

        /// <summary>
        /// Handles confirmation answers and tells the two questions apart only by their localized
        /// text, so these strings must match the ones passed to SendWinConfirmMessage.
        /// </summary>
        public void AfterConfirm(ButtonResult res, string msg)
        {
            if (msg == ResourceControl.LoadResString(69741,"更改同步角色后，将清除原设置。是否继续？"))
            {
                //确认删除
                if (res == ButtonResult.Yes)
                {
                    // Yes deletes the saved setting first; only on success is a fresh one created
                    // and the tabs reset. No puts the combo back to the stored role.
                    if (!m_oESSyncSettingRepo.Delete(m_oESSyncSetting.SyncId))
                    {
                        ShowErrorMessage(m_oESSyncSettingRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                    }
                    else
                    {
                        NewSetting();
                        InitPage();
                    }
                }
                else
                {
                    //恢复角色之前的值
                    SyncModel.RoleListSelected = SyncModel.RoleList[(int)m_oESSyncSetting.SyncRole];
                }
            }else if (msg == ResourceControl.LoadResString(69746,"确定要删除订阅者吗？其他应用的同步设置中也会同时删除这些订阅者"))
            {
                if (res == ButtonResult.Yes)
                {
                    // The ids in column 4 of the checked rows are gathered into one
                    // comma-separated list for a single repository delete.
                    string sSubIds="";
                    for (int i = grd.RowCount - 1; i >= 0;i--)
                    {
                        if (grd.GetRowChecked(i))
                        {
                            Pubfunc.f_appItemToList(grd.GetValText(i, 4), ref sSubIds, ",", false);
                        }
                    }
                    // Rows leave the grid only after the repository delete succeeds, so a failure
                    // leaves the grid unchanged.
                    if (!m_oESSyncSettingRepo.DeleteSubServer(sSubIds))
                    {
                        ShowErrorMessage(m_oESSyncSettingRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                        return;
                    }
                    // Walking from the last row down keeps the indices of rows not yet visited
                    // valid while RemoveAt shifts the rows after them.
                    for (int i = grd.RowCount - 1; i >= 0; i--)
                    {
                        if (grd.GetRowChecked(i))
                        {
                            grd.RemoveAt(i);
                        }
                    }
                    SyncModel.DelEnabled = grd.RowCount > 0;
                }
            }
        }
        /// <summary>
        /// Shows every tab, then hides those the selected role doesn't use. A publisher hides
        /// registration and scope and opens tab 1. A subscriber hides the subscriber list, also
        /// hides server and scope until a setting is saved, and opens tab 0.
        /// </summary>
        public void InitPage()
        {
            //初始化窗口，按选中的角色显示与隐藏
            SyncModel.TpgRegistVisible = true;      //注册信息
            SyncModel.TpgServerVisible = true;      //服务器
            SyncModel.TpgScopeVisible = true;       //同步范围
            SyncModel.TpgSubscriberVisible = true;  //订阅者同步信息
            CESEnum_SyncRole r = (CESEnum_SyncRole)SyncModel.RoleListSelected.key;
            if (r== CESEnum_SyncRole.eESSyncRolePublisher) //发布者
            {
                SyncModel.TpgRegistVisible = false;
                SyncModel.TpgScopeVisible = false;
                SyncModel.TabSelectedIndex = 1;
            }
            else
            {
                SyncModel.TpgSubscriberVisible = false;   
                if (m_oESSyncSetting.SyncId == 0)          //当前还没有同步设置
                {
                    SyncModel.TpgServerVisible = false;
                    SyncModel.TpgScopeVisible = false;
                }
                SyncModel.TabSelectedIndex = 0;
            }

            // Server fields are editable only for a publisher, and the listen port and its label
            // are shown only for a publisher.
            SyncModel.TpgServerEnabled = r == CESEnum_SyncRole.eESSyncRolePublisher;  //管理发布者选项卡 使能

            SyncModel.TxtListenPortVisible = r == CESEnum_SyncRole.eESSyncRolePublisher;  //监听端口
            SyncModel.LblListenPortVisible = r == CESEnum_SyncRole.eESSyncRolePublisher;  //监听端口文字
        }

        /// <summary>
        /// 确认
        /// </summary>
        [RelayCommand]
        internal async void Ok()
        {
            // Any exception not handled further in, such as int.Parse on a non-numeric port, ends
            // in the outer catch and is shown as a message. The method is async void, so callers
            // can't await it. The window closes through SendWinMessageOk only when no step
            // returned early.
            try
            {
                //停止同步
                if (!SyncModel.SyncChecked)
                {
                    // Turning sync off with nothing saved needs no repository call and just closes
                    // the window.
                    if (m_oESSyncSetting.SyncId == 0)
                    {
                        SendWinMessageOk("");
                        return;
                    }
                    //禁用该应用的同步
                    if (!m_oESSyncSettingRepo.StopUseSync(m_oESSyncSetting.SyncId))
                    {
                        ShowErrorMessage(m_oESSyncSettingRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                        return;
                    }
                }
                else
                {
                    // Valid shows its own message and switches tab before returning false.
                    if (!Valid())
                        return;

                    // True only for a subscriber's first save, so that a failed Save can put
                    // SyncId back to 0.
                    bool bRegist = false;
                    m_oESSyncSetting.DB = m_sDb;
                    m_oESSyncSetting.UseSync = SyncModel.SyncChecked;
                    m_oESSyncSetting.SyncRole = (CESEnum_SyncRole)SyncModel.RoleListSelected.key;
                    m_oESSyncSetting.ListenPort = int.Parse(SyncModel.ListenPort);
                    m_oESSyncSetting.Schedule = m_oSchedule;
                    // Snapshot of the distribution server before the form is copied in. After a
                    // successful save it is passed to CreateSyncInfo together with the updated
                    // setting.
                    ESDistServer oOldDistServer = m_oESSyncSetting.DistServer.Clone();

                    if (m_oESSyncSetting.SyncRole == CESEnum_SyncRole.eESSyncRolePublisher)
                    {
                        //发布者
                        m_oESSyncSetting.DistServer.DistServerName = SyncModel.ServerListSelected.value.ToString();
                        m_oESSyncSetting.DistServer.DistServerIp = SyncModel.Ip;
                        m_oESSyncSetting.DistServer.DistServerPort = int.Parse(SyncModel.Port);
                        // The password is encrypted only when the displayed text differs from the
                        // stored one, so an unchanged stored value is kept as it is.
                        m_oESSyncSetting.DistServer.WinLogin = SyncModel.Login;
                        //windows密码与之前不同时，加密后再保存。
                        if (SyncModel.Pwd != m_oESSyncSetting.DistServer.WinPwd)
                        {
                            m_oESSyncSetting.DistServer.WinPwd = GetEncrpytWinUserPwd();
                        }
                        m_oESSyncSetting.DistServer.RootPath = SyncModel.Path;
                        // A server name found in the known list reuses its id; a name typed in as
                        // new gets id 0.
                        if (!string.IsNullOrEmpty(SyncModel.ServerListSelected.value.ToString())
                            && m_oESDistServers.ContainsKey(SyncModel.ServerListSelected.value.ToString()))
                        {
                            m_oESSyncSetting.DistServerId = m_oESDistServers.Item(SyncModel.ServerListSelected.value.ToString()).DistServerId;
                            m_oESSyncSetting.DistServer.DistServerId = m_oESDistServers.Item(SyncModel.ServerListSelected.value.ToString()).DistServerId;
                        }
                        else
                        {
                            m_oESSyncSetting.DistServerId = 0;
                            m_oESSyncSetting.DistServer.DistServerId = 0;
                        }

                        //更新订阅者在当前应用的对应编号
                        for (int i = 0; i < grd.RowCount; i++)
                        {
                            // Each row's number in column 1 is written back to the subscriber
                            // whose id is in column 4.
                            m_oESSyncSetting.SubServers.ItemById(int.Parse(grd.GetValText(i, 4))).SubServerNo = grd.GetValText(i, 1);
                        }

                        // An empty grid means all subscribers were deleted, so the setting's list
                        // is emptied too.
                        if (grd.RowCount == 0)
                        {
                            m_oESSyncSetting.SubServers.Clear();
                        }
                    }
                    else
                    {
                        //订阅者
                        string sOrgServerName = m_oESSyncSetting.SubServerName;
                        // The original name was captured just above, before the form overwrote it,
                        // so that a rename can be detected.
                        m_oESSyncSetting.MainServerIp = SyncModel.MainIp;
                        m_oESSyncSetting.MainServerPort = int.Parse(SyncModel.MainPort);
                        m_oESSyncSetting.SubServerName = SyncModel.SubscriberName;

                        // No saved setting means this subscriber has never registered. It must
                        // register with the main server before anything is stored.
                        bRegist = m_oESSyncSetting.SyncId == 0;
                        if (bRegist)
                        {
                            //第一次注册，必须连接服务器，注册成功后保存到本地
                            try
                            {
                                // Blocks for up to about 13 seconds: 3 s to connect plus ten
                                // one-second polls for the reply. A timeout throws and lands in
                                // the catch below.
                                RegistSubServer(m_oESSyncSetting.MainServerIp, m_oESSyncSetting.MainServerPort, m_oESSyncSetting.SubServerName);
                                if (m_iServerValid == CESEnum_ServerValid.fail)
                                {
                                    ShowErrorMessage(m_sServerValidErr, "", ButtonEnum.Ok, Icon.Error);
                                }
                                // fail has already been shown above; any result other than succ
                                // stops the save.
                                if (m_iServerValid != CESEnum_ServerValid.succ)
                                    return;
                            }
                            catch (Exception ex)
                            {
                                ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, Icon.Error);
                                return;
                            }
                        }
                        else
                        {
                            //订阅者名称变更，连接服务器成功后，保存到本地
                            try
                            {
                                // The main server is contacted only when the name actually
                                // changed; other subscriber edits are saved locally only.
                                if (sOrgServerName != m_oESSyncSetting.SubServerName)
                                {
                                    ChangeSubServerName(m_oESSyncSetting.MainServerIp, m_oESSyncSetting.MainServerPort, m_oESSyncSetting.SubServerNo, m_oESSyncSetting.SubServerName);
                                    if (m_iServerValid == CESEnum_ServerValid.fail)
                                    {
                                        ShowErrorMessage(m_sServerValidErr, "", ButtonEnum.Ok, Icon.Error);
                                    }
                                    if (m_iServerValid != CESEnum_ServerValid.succ)
                                        return;
                                }
                            }
                            catch (Exception ex)
                            {
                                ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, Icon.Error);
                                return;
                            }
                        }
                    }

                    if (!m_oESSyncSettingRepo.Save(m_oESSyncSetting))
                    {
                        // After a failed first save, SyncId goes back to 0, so the next Ok
                        // registers again instead of treating the setting as saved.
                        if (bRegist)
                        {
                            m_oESSyncSetting.SyncId = 0;
                        }
                        ShowErrorMessage(m_oESSyncSettingRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                        return;
                    }
                    else
                    {
                        if (m_oESSyncSetting.SyncRole == CESEnum_SyncRole.eESSyncRolePublisher)//更新订阅者同步信息
                        {
                            // Runs only after a successful save, and only for a publisher.
                            m_oESSyncSettingRepo.CreateSyncInfo(m_oESSyncSetting, oOldDistServer);
                        }
                        //如果修改了监听端口，需要重新启动服务
                        bool bRestartService = false;
                        // Example: a port loaded as 5223 and saved as 5300 restarts the service;
                        // saving 5223 again does not.
                        if (m_iOldListenPort != m_oESSyncSetting.ListenPort)
                        {
                            bRestartService = true;
                        }
                        //启动服务
                        if (bRestartService)
                        {
                            // The restart runs behind a waiting message. A failure is shown inside
                            // the lambda, and the window still closes after the await.
                            await ExecuteWaitingMethod(async () =>
                            {
                                //重启服务
                                try
                                {
                                    Service.Restart("ES_Sync_Server");
                                }
                                catch (Exception ex)
                                {
                                    ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, Icon.Error);
                                    return;
                                }
                            }, ResourceControl.LoadResString(52798, "正在启动服务，请稍候......"), true);
                        }
                    }
                }
                // Reached by both the disable path and the save path when no step returned early.
                SendWinMessageOk("");
            }
            catch(Exception ex)
            {
                ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, Icon.Error);
            }
        }

        /// <summary>
        /// 得到加过密的windows域登录密码，用来在保存时替换m_oESSyncSetting.DistServer中的windows登录密码
        /// 因为界面上直接绑定了ESSyncSetting,修改后可能显示不正常
        /// </summary>
        /// <returns></returns>
        private string GetEncrpytWinUserPwd()
        {
            // Encrypts the password currently shown in the form; the stored setting is not changed
            // here.
            string strEncryptString = m_oNFSServer.EncrpytWinUserPwd(SyncModel.Pwd);
            return strEncryptString;
        }

        /// <summary>
        /// 给主服务器注册订阅者
        /// </summary>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="subServerName"></param>
        private void RegistSubServer(string server, int port, string subServerName)
        {
            // Builds a registration request holding this database and the subscriber name, sends
            // it as XML and waits for the reply whose result DealMsg records.
            SyncMsg oMsg = new SyncMsg();
            oMsg.Db = m_oESSyncSetting.DB;
            oMsg.Op = CESEnum_Syncop.eESSyncopRegist;
            oMsg.SubServerName = subServerName;
            NotifyMainServer(server, port, oMsg.ToXml(), true);
        }
        /// <summary>
        /// Same round trip as RegistSubServer, but the request carries the stored subscriber number
        /// next to the new name.
        /// </summary>
        private void ChangeSubServerName(string server, int port, string subServerNo, string subServerName)
        {
            SyncMsg oMsg = new SyncMsg();
            oMsg.Db = m_oESSyncSetting.DB;
            oMsg.Op = CESEnum_Syncop.eESSyncopChangeName;
            oMsg.SubServerName = subServerName;
            oMsg.SubServerNo = subServerNo;
            NotifyMainServer(server, port, oMsg.ToXml(), true);
        }

        /// <summary>
        /// Sends one XML message over a new TCP connection and, when waitRet is true, waits for the
        /// reply. A host name is first resolved to IPv4. The connect is asynchronous but waited on
        /// for up to 3000 ms, and a failed or timed-out connect throws. A background thread then
        /// receives replies while this thread polls m_iServerValid once a second, up to 10 times,
        /// and throws a timeout message if nothing arrived. The finally block shuts the socket down
        /// on every path.
        /// </summary>
        private void NotifyMainServer(string server, int port, string msg, bool waitRet)
        {
            try
            {
                IPAddress ipAdd;
                if (!IPAddress.TryParse(server, out ipAdd))
                    server = GetIPAddress(server);
                IPEndPoint point = new IPEndPoint(IPAddress.Parse(server), port);
                m_oSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Cleared before each attempt so that a result from an earlier call can't be
                // mistaken for this one.
                m_bConnSucc = false;
                m_oTimeoutObject.Reset();
                m_oSocket.BeginConnect(point, new AsyncCallback(CallBackConn), m_oSocket);
                // WaitOne returns true whenever the callback ran, on success and failure alike, so
                // m_bConnSucc decides between the two.
                if (m_oTimeoutObject.WaitOne(3000, false))
                {
                    if (!m_bConnSucc)
                    {
                        m_oSocket = null;
                    }
                }
                else
                {
                    //超时
                    m_oSocket = null;
                }
                if (m_oSocket == null)
                    throw new Exception("connect socket error");

                //确认socket没问题后开启线程接受数据

                Thread thread = new Thread(new ParameterizedThreadStart(RecMsg));
                // Background thread, so it can't keep the process alive. It ends when the peer
                // closes or a receive fails.
                thread.IsBackground = true;
                thread.TrySetApartmentState(ApartmentState.STA);
                thread.Start();
                //发送信息
                SendMsg(msg);

                if (!waitRet)
                {
                    return;
                }
                // Result reset before polling; DealMsg on the receiving thread moves it to succ or
                // fail.
                m_iServerValid = CESEnum_ServerValid.notValid;
                int i = 0;
                // Example: a reply parsed after 2.5 s ends the loop at the check after the third
                // one-second sleep. No reply by the tenth sleep leaves notValid and throws.
                while (i < 10 && m_iServerValid == CESEnum_ServerValid.notValid)  //10秒判断返回结果
                {
                    i++;
                    Thread.Sleep(1000);
                }
                if (m_iServerValid == CESEnum_ServerValid.notValid)
                {
                    throw new Exception(ResourceControl.LoadResString("R69730", "连接服务器超时。"));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                //关闭socket
                DisposeSocket();
            }
        }



        /// <summary>   
        /// 异步Callback函数   
        /// </summary>   
        /// <param name="res"></param>   
        private void CallBackConn(IAsyncResult res)
        {
            // Runs when the connect attempt ends. The event is set in finally so that
            // NotifyMainServer wakes even if reading the state throws; a null result leaves
            // m_bConnSucc false.
            try
            {
                if (res != null)
                {
                    Socket handler = (Socket)res.AsyncState;
                    m_bConnSucc = handler.Connected;
                }
            }
            finally
            {
                m_oTimeoutObject.Set();
            }
        }

        //可能会有一个包分多次返回，将数据回包
        private string UnPack(string orgStr)
        {
            // Splits the accumulated text into complete <Message…</Message> frames, passes each to
            // DealMsg and returns the unfinished tail to keep for the next read. The 10 is the
            // length of "</Message>". Example: "<Message>x</Message><Mes" gives head 0 and end 10,
            // a 20-character frame, and "<Mes" is returned.
            int head = orgStr.IndexOf("<Message");
            int end = orgStr.IndexOf("</Message>");
            // Without both tags no frame is complete yet, so the whole text is kept.
            if (head == -1 || end == -1)
                return orgStr;
            while (head != -1 && end != -1)
            {
                string str = orgStr.Substring(head, end - head + 10);
                DealMsg(str);
                orgStr = orgStr.Substring(end + 10);
                head = orgStr.IndexOf("<Message");
                end = orgStr.IndexOf("</Message>");
            }
            return orgStr;
        }
        /// <summary>
        /// 接受数据
        /// 应循环接受，直到所有数据接受完毕（可能有大于200k的消息，200k为微软默认文本大小设置-1k，文本长度为200k-1）
        /// </summary>
        /// <param name="o"></param>
        private void RecMsg(object o)
        {
            // Reads until the peer closes (Receive returns 0) or the socket fails. Each chunk goes
            // through UnPack, so frames split across reads are put back together.
            try
            {
                string msg = "";
                // One decoder for the whole connection keeps a multi-byte UTF-8 character split
                // between two reads intact.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                while (true)
                {
                    // A new 2 MB buffer is allocated for every read.
                    byte[] data = new byte[1024 * 1024 * 2]; //缓冲区
                    int length = m_oSocket.Receive(data, 0, data.Length, 0); //将接收到客户端的信息保存到缓冲区中,并返回接受到的字节数   
                    if (length == 0)
                        break; ;
                    char[] chars = new char[decoder.GetCharCount(data, 0, length)];
                    string str = new string(chars, 0, decoder.GetChars(data, 0, length, chars, 0));
                    msg += str;
                    msg = UnPack(msg);
                }
            }
            catch (Exception)
            {
                // Any receive error ends the thread after a shutdown attempt.
                DisposeSocket();
            }
        }

        /// <summary>
        /// Shuts down both directions while still connected and swallows any error; a null socket
        /// is ignored. The field is not set to null here.
        /// </summary>
        public void DisposeSocket()
        {
            try
            {
                if (m_oSocket == null)
                    return;
                if (m_oSocket.Connected)
                {
                    m_oSocket.Shutdown(SocketShutdown.Both);   //发送异常有时会不成功
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Sends the text as UTF-8 in one Send call; with no connected socket it does nothing.
        /// </summary>
        public void SendMsg(string msg)
        {
            try
            {
                if (m_oSocket == null || !m_oSocket.Connected)
                    return;
                string sendMsg = msg;
                byte[] mes = Encoding.UTF8.GetBytes(sendMsg);
                m_oSocket.Send(mes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 处理服务器传来的信息，目前只有连接主服务器时会有返回，根据是否有错误信息设置验证结果。
        /// </summary>
        /// <param name="msg"></param>
        private void DealMsg(string msg)
        {
            // Parses one reply frame on the receiving thread. A non-empty Err marks fail and keeps
            // the text for Ok; anything else counts as succ. For a registration reply, the
            // server's distribution details are copied into the setting, reusing the local id when
            // a server of that name already exists.
            if (string.IsNullOrEmpty(msg))
                return;
            SyncMsg oMsg = new SyncMsg();
            oMsg.FromXml(msg);
            if (!string.IsNullOrEmpty(oMsg.Err))
            {
                //存在错误信息
                m_iServerValid = CESEnum_ServerValid.fail;
                m_sServerValidErr = oMsg.Err;

            }
            else
            {
                //没有错误信息，认为成功
                m_iServerValid = CESEnum_ServerValid.succ;

                //返回的消息为订阅者服务器注册完成的返回信息,订阅者更新服务器信息
                if (oMsg.Op == CESEnum_Syncop.eESSyncopRegist)
                {
                    ESDistServer oDs = new ESDistServer();
                    if (m_oESSyncSettingRepo.DistServerExists(oMsg.DistServer.DistServerName, ref oDs))
                    {
                        m_oESSyncSetting.DistServer.DistServerId = oDs.DistServerId;
                        m_oESSyncSetting.DistServerId = oDs.DistServerId;
                    }
                    m_oESSyncSetting.DistServer.DistServerName = oMsg.DistServer.DistServerName;                //服务器名字
                    m_oESSyncSetting.DistServer.DistServerIp = oMsg.DistServer.DistServerIp;                    //服务器ip
                    m_oESSyncSetting.DistServer.DistServerPort = oMsg.DistServer.DistServerPort;                //服务器端口
                    m_oESSyncSetting.DistServer.WinLogin = oMsg.DistServer.WinLogin;                            //windows登录账号
                    m_oESSyncSetting.DistServer.WinPwd = oMsg.DistServer.WinPwd;  //windows登录密码
                    m_oESSyncSetting.DistServer.RootPath = oMsg.DistServer.RootPath;                            //根路径
                }
            }
        }
        /// <summary>
        /// Returns the first IPv4 address DNS gives for the host. If there is none, the name comes
        /// back unchanged and IPAddress.Parse in NotifyMainServer then throws.
        /// </summary>
        private static string GetIPAddress(string hostname)
        {
            //获取主机的IPv4地址
            foreach (IPAddress ip in Dns.GetHostEntry(hostname).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return hostname;
        }

        /// <summary>
        /// With sync unchecked everything passes. Otherwise it checks what the selected role needs,
        /// in order, and stops at the first gap with a message and a jump to the tab holding the
        /// field. Values are only checked for emptiness, so a non-numeric port is caught only
        /// later, when Ok parses it.
        /// </summary>
        private bool Valid()
        {
            if (SyncModel.SyncChecked)
            {
                if (string.IsNullOrEmpty(SyncModel.Sche))
                {
                    ShowErrorMessage(ResourceControl.LoadResString(3617, "请指定同步频率"), "", ButtonEnum.Ok, Icon.Error);
                    return false;
                }
                if ((CESEnum_SyncRole)SyncModel.RoleListSelected.key == CESEnum_SyncRole.eESSyncRolePublisher)//发布者
                {
                    if (SyncModel.ServerListSelected == null || string.IsNullOrEmpty(SyncModel.ServerListSelected.value.ToString()))
                    {
                        SyncModel.TabSelectedIndex = 1;
                        ShowErrorMessage(ResourceControl.LoadResString(69731, "请指定分发服务器"), "", ButtonEnum.Ok, Icon.Error);
                        return false;
                    }
                    else if (!Valid_DistServer())
                        return false;
                    else if (string.IsNullOrEmpty(SyncModel.Path))
                    {
                        SyncModel.TabSelectedIndex = 1;
                        ShowErrorMessage(ResourceControl.LoadResString(69732, "指定同步数据存放的绝对路径"), "", ButtonEnum.Ok, Icon.Error);
                        return false;
                    }
                    else if (grd.RowCount > 0)
                    {
                        // A publisher with subscribers needs a number in column 1 of every row.
                        // The first empty row is made current and tab 3 is opened.
                        for (int r = 0; r < grd.RowCount; r++)
                        {
                            if (string.IsNullOrEmpty(grd.GetValText(r, 1)))
                            {
                                grd.CurrentRowIndex = r;
                                SyncModel.TabSelectedIndex = 3;
                                ShowErrorMessage(ResourceControl.LoadResString(69733, "请指定订阅者编号"), "", ButtonEnum.Ok, Icon.Error);
                                return false;
                            }
                        }
                    }
                }else //订阅者
                {
                    if (string.IsNullOrEmpty(SyncModel.MainIp))
                    {
                        SyncModel.TabSelectedIndex = 0;
                        ShowErrorMessage(ResourceControl.LoadResString(69734, "请输入主服务器IP地址"), "", ButtonEnum.Ok, Icon.Error);
                        return false;
                    }
                    else if (string.IsNullOrEmpty(SyncModel.MainPort))
                    {
                        SyncModel.TabSelectedIndex = 0;
                        ShowErrorMessage(ResourceControl.LoadResString(69735, "请输入主服务器通信端口"), "", ButtonEnum.Ok, Icon.Error);
                        return false;
                    }
                    else if (string.IsNullOrEmpty(SyncModel.SubscriberName))
                    {
                        SyncModel.TabSelectedIndex = 0;
                        ShowErrorMessage(ResourceControl.LoadResString(69736, "输入订阅者名称"), "", ButtonEnum.Ok, Icon.Error);
                        return false;
                    }

                }
            }
            return true;
        }
        /// <summary>
        /// Ip, Port, Login and Pwd must all be non-empty, and each failure opens tab 1. Both Valid
        /// and Path use it.
        /// </summary>
        private bool Valid_DistServer()
        {
            if (string.IsNullOrEmpty(SyncModel.Ip))
            {
                ShowErrorMessage(ResourceControl.LoadResString(69737, "请输入分发服务器IP地址"), "", ButtonEnum.Ok, Icon.Error);
                SyncModel.TabSelectedIndex = 1;
                return false;
            }
            if (string.IsNullOrEmpty(SyncModel.Port))
            {
                ShowErrorMessage(ResourceControl.LoadResString(69738, "请输入分发服务器通信端口"), "", ButtonEnum.Ok, Icon.Error);
                SyncModel.TabSelectedIndex = 1;
                return false;
            }
            if (string.IsNullOrEmpty(SyncModel.Login))
            {
                ShowErrorMessage(ResourceControl.LoadResString(69739, "请指定操作系统%1 登录用户,登录用户必须在远程服务器中„定义,而且系统管理员必须将ActiveDirectory中的目录树文件保存到远程服务器上。为本应用指定的目录或文件夹的NTFS访问权限必须高于登录账户角色设置的权限定义。举例来说：在NTFS上可删除的同步数据文件没有在数据中库中设置为可删除，则该同步数据文件仍旧不能被删除。"), "", ButtonEnum.Ok, Icon.Error);
                SyncModel.TabSelectedIndex = 1;
                return false;
            }
            if (string.IsNullOrEmpty(SyncModel.Pwd))
            {
                SyncModel.TabSelectedIndex = 1;
                ShowErrorMessage(ResourceControl.LoadResString(69740, "请指定操作系统用户的密码,修改密码时,必须用旧的登录账户和当前登录表格中的新密码再次登录系统。在原有的登录账户+密码组合有效期内,以个人身份登录发布服务器或订阅者服务器的用户不会察觉到原登录账户+密码组合的任何改变。"), "", ButtonEnum.Ok, Icon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the schedule form with no argument.
        /// </summary>
        [RelayCommand]
        private void Sche()
        {
            SendWinMessageOpenFrom(typeof(frm_Schedule), null);
        }

        /// <summary>
        /// Opens the remote folder picker, which needs working server credentials, so the
        /// Valid_DistServer checks run first.
        /// </summary>
        [RelayCommand]
        private void Path()
        {
            //选择Windows登录路径时，需要提前把域账号，密码，分发服务器信息填写正确
            if (!Valid_DistServer())
                return;
            // The password passed on must be in the same encrypted form as the stored one: the
            // stored value is used as is, and a newly typed one is encrypted first.
            string sWinPwd = m_oESSyncSetting.DistServer.WinPwd;
            if (SyncModel.Pwd != sWinPwd)
            {
                sWinPwd = GetEncrpytWinUserPwd();
            }
            //frm_RemoteDir中接受实参传过来的password应该和ESSyncSetting中保存的User.WinPwd为加密过的状态，frm_RemoteDir中才能调用ESRemoteFuncs解密后再使用。
            SendWinMessageOpenFrom(typeof(frm_RemoteDir), sWinPwd); 
        }
        /// <summary>
        /// Only checks that some row is selected and asks for confirmation. The deletion itself
        /// happens in AfterConfirm on Yes, which collects the checked rows again.
        /// </summary>
        [RelayCommand]
        private void DelSubscriber()
        {
            string sSubIds = "";
            for (int i = grd.RowCount - 1; i >= 0; i--)
            {
                if (grd.GetRowChecked(i))
                {
                    Pubfunc.f_appItemToList(grd.GetValText(i, 4), ref sSubIds, ",", false);
                }
            }
            if (string.IsNullOrEmpty(sSubIds))
            {
                ShowErrorMessage(ResourceControl.LoadResString(69745,"请选择要删除的订阅者"), "", ButtonEnum.Ok, Icon.Error);
                return;
            }
            SendWinConfirmMessage(ResourceControl.LoadResString(69746, "确定要删除订阅者吗？其他应用的同步设置中也会同时删除这些订阅者"), "", ButtonEnum.YesNo, Icon.Question);
        }

        /// <summary>
        /// Refreshes sync info in the repository, then reloads the form with callByRefush true so
        /// the role list isn't duplicated. Unsaved edits are replaced by the stored values.
        /// </summary>
        [RelayCommand]
        private void Refush()
        {
            if (!m_oESSyncSettingRepo.RefreshSyncInfo())
            {
                ShowErrorMessage(m_oESSyncSettingRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                return;
            }
            else
            {
                InitData(true);
                ShowSuccessMessage(ResourceControl.LoadResString(69747,"同步信息更新完成"), "", ButtonEnum.Ok, Icon.Success);
            }

        }

        /// <summary>
        /// Sends the cancel message; nothing is saved.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

        /// <summary>
        /// Subscriber numbers in column 1 are limited to 4 characters: "12345" is cut to "1234" and
        /// the user is told. Other columns are not checked.
        /// </summary>
        public void CellEditEnded(int r,int c)
        {
            if (c == 1)
            {
                //input
                string val = grd.GetValText(r, c);
                if (val.Length > 4)
                {
                    grd.SetVal(r,c, val.Substring(0, 4));
                    ShowInfoMessage(ResourceControl.LoadResString(69750,"订阅者编号的长度最多为4位。"), "", ButtonEnum.Ok, Icon.Info);
                }
            }
        }

        /// <summary>
        /// 弹出窗口范围
        /// </summary>
        /// <param name="r"></param>
        /// <param name="c"></param>
        public void PopUp(int r,int c)
        {
            // Row and column are not used; the scope form opens with no argument.
            SendWinMessageOpenFrom(typeof(frm_SyncScope), null);
        }

        /// <summary>
        /// 清空弹出窗口范围
        /// </summary>
        /// <param name="r"></param>
        /// <param name="c"></param>
        public void PopClear(int r,int c)
        {
            // Resets the cell to the "全部" label and removes the stored scope for the row's id in
            // column 4, which InitData also reads as no restriction.
            grd.SetVal(r, c, ResourceControl.LoadResString("R69729","全部"));
            int iSsId = int.Parse(grd.GetValText(r, 4));
            m_oESSyncSetting.Scopes[iSsId] = null;
        }

        /// <summary>
        /// Progress of a main-server exchange: the field starts at notValid, and DealMsg moves it
        /// to succ or fail.
        /// </summary>
        private enum CESEnum_ServerValid
        {
            notValid = 1,   // 未经过验证
            succ = 2,   // 验证成功
            fail = 3    // 验证失败
        }
    }
}
