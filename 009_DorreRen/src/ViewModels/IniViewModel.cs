/*
 * Loads the saved server and database settings from Global.g_oIni into an editable IniModel,
 * offers four database products and keeps only the ODBC drivers whose names match the selected
 * product. The view calls DBProductChanged and DBServerChanged on edits, and these rebuild the
 * driver list, the management tool visibility and the per-product defaults. Ok checks the input,
 * tries a connection and, only if it succeeds, writes the settings back to g_oIni, server.ini and
 * g_connState, stores the management tool path and restarts the services. TestConn only tries the
 * connection. Every method reads IniModel, which Init creates from the constructor.
 */
using DorreRen.Models;
using DorreRen.Public;
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MsBox.Avalonia.Enums;
using DorreRen.Messenger;

namespace DorreRen.ViewModels
{
    public partial class IniViewModel : ViewModelBase
    {
        /// <summary>
        /// Created by Init, which the constructor runs, so the other methods use it without null
        /// checks.
        /// </summary>
        [ObservableProperty]
        private IniModel? _IniModel;

        public IniViewModel()
        {
            Init();
        }

        private void Init()
        {
            try
            {
                IniModel = new IniModel();
                IniModel.Server = Global.g_oIni.server;
                // Ports are edited as text and turned back into numbers with Int32.Parse in Ok.
                IniModel.Port = Global.g_oIni.port.ToString();

                IniModel.DBServer = Global.g_oIni.dbServer;
                IniModel.Uid = Global.g_oIni.dbUid;
                IniModel.Pwd = Global.g_oIni.dbPwd;
                IniModel.DBPort = Global.g_oIni.dbPort.ToString();
                // A null db becomes an empty string, so DB.Trim() in Ok has a value to work on.
                IniModel.DB = (Global.g_oIni.db == null) ? "" : Global.g_oIni.db;
                IniModel.EntryDb = Global.g_oIni.entryDb;

                // Uses the same Kingbase/openGauss rule that DBProductChanged applies when the
                // product changes.
                IniModel.EntryDbVisible = Global.g_oIni.dbmsType == CLDBCommon.DBMSTypes.Kingbase || Global.g_oIni.dbmsType == CLDBCommon.DBMSTypes.openGauss;

                // On the server machine with no saved server name, the local computer name is
                // used.
                if (Global.g_bOnServer && string.IsNullOrEmpty(IniModel.Server))
                {
                    IniModel.Server = ComputerHelper.GetComputerName();
                }

                CLDBCommon.DBAgent ctlDBAccess1 = new CLDBCommon.DBAgent();
                // The full driver list is read once here, and getDBDriver filters this list again
                // on each product change.
                IniModel.ODBCDrivers = ctlDBAccess1.GetOdbcDriversLinux();


                // Each key holds a DBMSTypes value, and it is cast back wherever the key is read.
                IniModel.DBProductSource.Add(new ComboBoxKeyValue(CLDBCommon.DBMSTypes.Sql_Server, "Sql Server"));
                IniModel.DBProductSource.Add(new ComboBoxKeyValue(CLDBCommon.DBMSTypes.Kingbase, "人大金仓"));
                IniModel.DBProductSource.Add(new ComboBoxKeyValue(CLDBCommon.DBMSTypes.DaMeng, "达梦"));
                IniModel.DBProductSource.Add(new ComboBoxKeyValue(CLDBCommon.DBMSTypes.openGauss, "openGauss"));

                // If the saved dbmsType matches no entry, DBProductSelected stays null,
                // ChkManageToolState and getDBDriver return early, and the driver list stays
                // empty.
                foreach (ComboBoxKeyValue pv1 in IniModel.DBProductSource)
                {
                    if ((CLDBCommon.DBMSTypes)pv1.key == Global.g_oIni.dbmsType)
                    {
                        IniModel.DBProductSelected = pv1;
                        break;
                    }
                }

                // The saved tool path is loaded before visibility is worked out for the saved
                // product.
                IniModel.ManageTool = Global.GetDBManageTool();
                ChkManageToolState();

                //获取当前数据库类型，读取该数据库类型的数据库驱动列表。
                getDBDriver();

                // getDBDriver has already picked the first filtered driver, and this loop replaces
                // it with the saved driverName only when that name is still in the filtered list.
                foreach (string pv1 in IniModel.DriverSource)
                {
                    if (pv1 == Global.g_oIni.driverName)
                    {
                        IniModel.DriverSelected = pv1;
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure while loading is shown to the user, and fields filled before it keep
                // their values.
                ShowErrorMessage(e.Message);
            }
        }

        /// <summary>
        /// The tool row shows only for DaMeng or Kingbase on a database server that is not the
        /// local host, and it resets to false first so a switch to another product hides it again.
        /// </summary>
        private void ChkManageToolState()
        {
            if (IniModel.DBProductSelected == null)
            {
                return;
            }
            IniModel.DBManageToolVisible = false;
            CLDBCommon.DBMSTypes sel = (CLDBCommon.DBMSTypes)IniModel.DBProductSelected.key;
            if (sel == CLDBCommon.DBMSTypes.DaMeng || sel == CLDBCommon.DBMSTypes.Kingbase)
            {
                if (!ComputerHelper.IsLocalHost(IniModel.DBServer))
                {
                    IniModel.DBManageToolVisible = true;
                }
            }

            if (IniModel.DBManageToolVisible)
            {
                ShowlblManageTool();
            }
        }

        private void ShowlblManageTool()
        {
            // Puts the product's display name and its dump executable name into the R26318
            // resource text.
            IniModel.ManageToolDesc = ResourceControl.GetErrMsg(
                ResourceControl.LoadResString("R26318", "请选择@数据库的管理工具@在本机的安装目录："),
                IniModel.DBProductSelected.value.ToString(),
                DBHelper.GetDumpexeName((CLDBCommon.DBMSTypes)IniModel.DBProductSelected.key));
        }

        //根据选择的数据库类型，读取该数据库类型的数据库驱动列表。
        private void getDBDriver()
        {
            if (IniModel.DBProductSelected == null)
            {
                return;
            }
            // Each product maps to a name fragment that is looked for inside the ODBC driver
            // names.
            CLDBCommon.DBMSTypes iType = (CLDBCommon.DBMSTypes)IniModel.DBProductSelected.key;
            string driver = "";
            if (iType == CLDBCommon.DBMSTypes.Sql_Server)
            {
                driver = "sql server";
            }
            else if (iType == CLDBCommon.DBMSTypes.Kingbase)
            {
                driver = "kingbase";
            }
            else if (iType == CLDBCommon.DBMSTypes.DaMeng)
            {
                driver = "dm";
            }
            else if (iType == CLDBCommon.DBMSTypes.openGauss)
            {
                driver = "postgresql";
            }
            IniModel.DriverSource.Clear();
            foreach (string drive in IniModel.ODBCDrivers)
            {
                // Case-insensitive substring match, so a driver named "PostgreSQL Unicode" passes
                // for openGauss. An unknown type leaves the fragment empty, and then every driver
                // passes.
                if (string.IsNullOrEmpty(driver) || drive.Contains(driver, StringComparison.OrdinalIgnoreCase))
                {
                    IniModel.DriverSource.Add(drive);
                }
            }
            // The first matching driver becomes the default choice.
            if (IniModel.DriverSource.Count > 0)
            {
                IniModel.DriverSelected = IniModel.DriverSource[0];
            }
        }

        /// <summary>
        /// Called by the view when the product combo changes, with null ignored.
        /// </summary>
        public void DBProductChanged(ComboBoxKeyValue selected)
        {
            if (selected == null)
            {
                return;
            }

            // A tool path chosen for the previous product no longer applies.
            IniModel.ManageTool = "";

            //cboDriver重新获取
            getDBDriver();

            ChkManageToolState();

            // Overwrites the port and user with per-product defaults and drops any typed values:
            // DaMeng gives port 5236 and user SYSDBA, and Sql Server gives port "0" and user sa.
            CLDBCommon.DBMSTypes e = (CLDBCommon.DBMSTypes)selected.key;
            if (e == CLDBCommon.DBMSTypes.Sql_Server)
            {
                IniModel.DBPort = "0";
                IniModel.Uid = "sa";
            }
            else if (e == CLDBCommon.DBMSTypes.Kingbase)
            {
                IniModel.DBPort = "54321";
                IniModel.Uid = "system";
            }
            else if (e == CLDBCommon.DBMSTypes.DaMeng)
            {
                IniModel.DBPort = "5236";
                IniModel.Uid = "SYSDBA";
            }
            else if (e == CLDBCommon.DBMSTypes.openGauss)
            {
                IniModel.DBPort = "5432";
                IniModel.Uid = "gaussdb";
            }

            //显示入口数据库名称
            IniModel.EntryDbVisible = e == CLDBCommon.DBMSTypes.Kingbase || e == CLDBCommon.DBMSTypes.openGauss;
        }


        //当服务器在网络中变动，检查是否要显示【管理工具】
        public void DBServerChanged()
        {
            // Visibility depends on whether DBServer is the local host, so it is worked out again
            // and the old path is cleared.
            IniModel.ManageTool = "";
            ChkManageToolState();
        }

        [RelayCommand]
        private async Task<bool> Ok()
        {
            try
            {
                if (!Valid())
                {
                    return false;
                }

                CLDBCommon.DBMSTypes iDBType = (CLDBCommon.DBMSTypes)IniModel!.DBProductSelected!.key;

                // When the row is shown, the chosen folder must contain the product's dump
                // executable, for example ManageTool joined with GetDumpexeName(iDBType).
                if (IniModel.DBManageToolVisible)
                {
                    if (string.IsNullOrEmpty(IniModel.ManageTool.Trim()) ||
                        !File.Exists(Path.Combine(IniModel.ManageTool.Trim(), DBHelper.GetDumpexeName(iDBType))))
                    {
                        ShowErrorMessage(ResourceControl.LoadResString("R26317", "请正确选择数据库管理工具在本机的安装目录"));
                        return false;
                    }
                }

                // A false result from the lambda, such as a failed connection, leaves the window
                // open with Message showing the error.
                if (!await ExecuteWaitingMethod<bool>(async () =>
                {
                    // The password is encrypted once, and the same value goes to CanConnect and
                    // into both dbPwd and dbPwd2.
                    string cryptedPwd = Global.g_oIni.EncryPwd(IniModel.Pwd.Trim());
                    CLDBCommon.DBAgent ctlDBAccess1 = new CLDBCommon.DBAgent();
                    // The last argument is EntryDb when it is filled, otherwise "postgres" for
                    // openGauss and "security" for every other product.
                    if (!ctlDBAccess1.CanConnect(iDBType, IniModel.DBServer.Trim(),
                        Int32.Parse(IniModel.DBPort.Trim()), "", IniModel.Uid.Trim(), cryptedPwd, true,
                         Global.g_connState.dbDriverType, IniModel.DriverSelected, "", "", !string.IsNullOrEmpty(IniModel.EntryDb) ? IniModel.EntryDb : (iDBType == CLDBCommon.DBMSTypes.openGauss ? "postgres" : "security")))
                    {
                        IniModel.Message = ResourceControl.LoadResString(26316, "连接不成功。") + ctlDBAccess1.ErrDesc;
                        return false;
                    }
                    IniModel.Message = ResourceControl.LoadResString(26315, "连接成功。");

                    // Settings are written to g_oIni only after the connection succeeds.
                    Global.g_oIni.dbmsType = iDBType;

                    Global.g_oIni.server = IniModel.Server.Trim();
                    Global.g_oIni.port = Int32.Parse(IniModel.Port.Trim());

                    Global.g_oIni.dbServer = IniModel.DBServer.Trim();
                    Global.g_oIni.dbPort = Int32.Parse(IniModel.DBPort.Trim());
                    Global.g_oIni.dbUid = IniModel.Uid.Trim();
                    Global.g_oIni.dbPwd = cryptedPwd;
                    Global.g_oIni.dbPwd2 = cryptedPwd;


                    Global.g_oIni.db = IniModel.DB.Trim();
                    Global.g_oIni.driverName = IniModel.DriverSelected;
                    Global.g_oIni.connStrTemplate = "";
                    // Encoding is empty for Sql Server and "GBK" for the other products.
                    Global.g_oIni.encoding = Global.g_oIni.dbmsType == CLDBCommon.DBMSTypes.Sql_Server ? "" : "GBK";
                    Global.g_oIni.mainDatabase = "ESMasterDB".ToLower();

                    Global.g_oIni.entryDb = IniModel.EntryDb;

                    // The settings file is written next to the application's executable.
                    string localIniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini");
                    Global.g_oIni.Write(localIniPath); //生成ES配置文件

                    // The live connection state is updated to match, and then
                    // Global.ReadIniCheckDb runs.
                    Global.g_connState.server = IniModel.Server.Trim();
                    Global.g_connState.port = Int32.Parse(IniModel.Port.Trim());
                    Global.g_connState.dbServer = IniModel.DBServer.Trim();
                    Global.g_connState.db = IniModel.DB.Trim();
                    Global.ReadIniCheckDb();

                    CLDBCommon.cDBAccessorCreator creator = new CLDBCommon.cDBAccessorCreator();
                    creator.ClearSqlServerConns();

                    // Recomputed from the newly saved database server.
                    Global.g_bOnDBServer = ComputerHelper.IsLocalHost(Global.g_oIni.dbServer);
                    // The repository connects with the updated g_connState, so the path is stored
                    // in the newly chosen database.
                    ESSysSettingRepo settingRepo = new ESSysSettingRepo();
                    settingRepo.Connect(Global.g_connState, "", "");
                    settingRepo.SetManageTool(IniModel.ManageTool.Trim());

                    UpdteWaitingMsg(ResourceControl.LoadResString(52798, "正在启动服务，请稍候......"));
                    // ES_Server is restarted directly, and ES_ShareDoc_Server goes through
                    // RestartWithCheckRunning.
                    Service.Restart("ES_Server");
                    //修改配置，需要同步启动ES_ShareDoc_Server
                    Service.RestartWithCheckRunning("ES_ShareDoc_Server");

                    return true;
                }, "", true))
                {
                    return false;
                }

                // The window is told to close only after the whole save succeeded.
                SendWinMessageOk();
                return true;
            }
            catch (Exception e)
            {
                // Any exception that reaches here is shown, and the window stays open.
                ShowErrorMessage(e.Message);
                return false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

        [RelayCommand]
        private async Task<bool> TestConn()
        {
            try
            {
                if (!Valid())
                {
                    return false;
                }
                string cryptedPwd = Global.g_oIni.EncryPwd(IniModel.Pwd);
                CLDBCommon.DBMSTypes iDBType = (CLDBCommon.DBMSTypes)IniModel.DBProductSelected.key;
                string driverName = IniModel.DriverSelected;

                CLDBCommon.DBAgent ctlDBAccess1 = new CLDBCommon.DBAgent();
                bool ok = ctlDBAccess1.CanConnect(iDBType, IniModel.DBServer,
                    Int32.Parse(IniModel.DBPort.Trim()), "", IniModel.Uid.Trim(), cryptedPwd, true,
                     Global.g_connState.dbDriverType, IniModel.DriverSelected, "", "", IniModel.EntryDb);
                if (!ok)
                {
                    IniModel.Message = ResourceControl.LoadResString(26316, "连接不成功。") + ctlDBAccess1.ErrDesc;
                }
                else
                {
                    IniModel.Message = ResourceControl.LoadResString(26315, "连接成功。");
                }

                return ok;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
                return false;
            }
        }

        [RelayCommand]
        private void ManageTool()
        {
            // Asks the view through a window message to open a folder picker, and the chosen path
            // is handled there.
            SendWinMessageCommond(CESEnum_WinMessageCommand.OpenFolder);
        }

        /// <summary>
        /// Passes only when a driver is selected. With Sql Server the message asks for a driver to
        /// be installed, and with other products it asks for one to be chosen.
        /// </summary>
        private bool Valid()
        {
            CLDBCommon.DBMSTypes iDBType = (CLDBCommon.DBMSTypes)IniModel.DBProductSelected.key;
            //判断是否选择了数据库驱动
            if (string.IsNullOrEmpty(IniModel.DriverSelected))
            {
                if (iDBType == CLDBCommon.DBMSTypes.Sql_Server)
                {
                    ShowInfoMessage(ResourceControl.LoadResString("26321", "请先安装数据库驱动。"));
                }
                else
                {
                    ShowInfoMessage(ResourceControl.LoadResString("26322", "请选择数据库驱动"));
                }
                return false;
            }
            return true;
        }
    }
}
