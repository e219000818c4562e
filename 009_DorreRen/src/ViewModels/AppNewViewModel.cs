/*
 * Drives the new-application dialog. Init connects the repository, sets which path and database
 * controls are visible or enabled from the DBMS type and g_bOnDBServer, and fills the list of
 * existing databases. The user either names a new database or picks one from that list. Ok
 * validates the input, builds a cESApplication, saves the icon to a temporary file and checks
 * uniqueness. It then creates the application inside ExecuteWaitingMethod, links departments from
 * AppDeptIds, clears cached icons and, when Sync is set, copies global settings. After a
 * successful run, ConsolidatedAccount may copy users into the new database.
 */
using DorreRen.Public;
using NPOI.SS.Formula.Functions;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Avalonia.Platform;
using DorreRen.Models;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Messenger;
using DorreRen.Views;

namespace DorreRen.ViewModels
{
    public partial class AppNewViewModel : ViewModelBase
    {
        [ObservableProperty]
        private AppNewModel _AppNewModel = new AppNewModel();
        /// <summary>
        /// When true, Ok copies the home record returned by ESHomeRepo.GetOne to the new
        /// application's database after creation.
        /// </summary>
        public bool Sync = false;

        /// <summary>
        /// 选择部门后返回的部门id串
        /// </summary>
        public string AppDeptIds = "";

        /// <summary>
        /// Connected once in Init, then shared by InitDBList, CheckUnique and the create calls in
        /// Ok.
        /// </summary>
        private ESApplicationRepo m_oEsAppRepo;

        public AppNewViewModel() : base()
        {
            Init();
        }

        private void Init()
        {
            m_oEsAppRepo = new ESApplicationRepo();
            m_oEsAppRepo.Connect(Global.g_connState, "", "");

            // Default icon from the app's assets; Ok saves whatever AppIcon holds at that point.
            AppNewModel.AppIcon = new Bitmap(AssetLoader.Open(new Uri($"avares://DorreRen20/Assets/AppIcon/0.png"), null));

            // Defaults are new-database mode with both choices enabled and the path shown; the
            // branches below adjust them.
            AppNewModel.Newdb = true;
            AppNewModel.SeldbEnable = true;
            AppNewModel.NewdbEnable = true;
            AppNewModel.PathVisible=true;
            // For any DBMS other than DBMS_Other, the path is hidden because Ok replaces it with
            // the base directory. Dameng is also locked into existing-database mode.
            if (Global.g_connState.dbmsType != CLDBCommon.DBMSTypes.DBMS_Other)
            {
                AppNewModel.PathVisible = false;
                AppNewModel.PathPromptVisible = false;
                if (Global.g_connState.dbmsType == CLDBCommon.DBMSTypes.DBMS_Dameng)
                {
                    AppNewModel.Seldb = true;
                    AppNewModel.Newdb = false;
                    AppNewModel.SeldbEnable = false;
                    AppNewModel.NewdbEnable = false;
                }
            }
            else
            {
                // For DBMS_Other, the browse button is enabled only when running on the database
                // server; otherwise the path must be typed and a prompt is shown.
                if (Global.g_bOnDBServer)
                {
                    AppNewModel.PathLbl = ResourceControl.LoadResString(52608, "");
                    AppNewModel.PathBrowserEnable = true;
                    AppNewModel.PathPromptVisible = false;
                }
                else
                {
                    AppNewModel.PathLbl = ResourceControl.LoadResString(52624, "");
                    AppNewModel.PathBrowserEnable = false;
                    AppNewModel.PathTxtEnable = true;
                    AppNewModel.PathPromptVisible = true;
                }
            }

            // Must run after the repository is connected above, since it asks the repository for
            // databases already in use.
            InitDBList();
        }

        ///<summary>
        /// 初始化DB列表
        ///</summary>
        private void InitDBList()
        {
            try
            {
                string DbNameNotInclude = m_oEsAppRepo.GetAllAppDb();
                // The exclusion string, taken by ref together with the names ESSystem, ESModel and
                // ESUpg, is then passed to GetDBList as names to leave out.
                Pubfunc.f_appItemToList("ESSystem,ESModel,ESUpg", ref DbNameNotInclude);

                string DbList = "";
                IDBM20 oDbm = IDBMFactory.CreateIDBM(Global.g_connState.dbmsType, Global.g_connState);
                if (!(oDbm.GetDBList(ref DbList, DbNameNotInclude, true)))
                {
                    ShowErrorMessage(oDbm.ErrDescription);
                    return;
                }

                if (!string.IsNullOrEmpty(DbList))
                {
                    // DbList is comma-separated entries of two parts split by '|'. The part after
                    // '|' is the first constructor argument and the part before is the second. For
                    // "X|Y", Y goes first and X second. An entry without '|' throws and lands in
                    // the catch below.
                    var DbStrs = DbList.Split(',');
                    foreach(var DbStr in DbStrs)
                    {
                        var array = DbStr.Split('|');
                        AppNewModel.DBList.Add(new ComboBoxKeyValue(array[1], array[0]));
                    }
                    // The first database is preselected so the existing-database mode always has a
                    // selection when the list is non-empty.
                    if (AppNewModel.DBList.Count > 0)
                        AppNewModel.DBListSelected = AppNewModel.DBList[0];
                }
            }
            catch (System.Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        public void DBChanged(ComboBoxKeyValue? selected)
        {
            if (selected == null)
                return;
            // Only existing-database mode copies the selection's key into DBPath; in new-database
            // mode the typed path is kept.
            if (!AppNewModel.Seldb)
                return;
            AppNewModel.DBPath = selected.key.ToString();
        }

        [RelayCommand]
        void ChoosePath()
        {
            // The folder dialog is opened by the window in response to this message.
            SendWinMessageCommond(CESEnum_WinMessageCommand.OpenFolder, null);
        }

        [RelayCommand]
        void CreateTypeChange(object v)
        {
            // A value of 0 means a new database; any other value picks an existing one. That
            // branch reads DBList[0] only when the list is non-empty.
            if (int.Parse(v.ToString()) == 0)
            {
                AppNewModel.DBPath = "";
                ChangeState(true);
            }
            else
            {
                if (AppNewModel.DBList.Count > 0)
                {
                    AppNewModel.DBListSelected = AppNewModel.DBList[0];
                    AppNewModel.DBPath = AppNewModel.DBListSelected.key.ToString();
                }
                ChangeState(false);
            }
        }

        private void ChangeState(bool newDB)
        {
            AppNewModel.PathTxtEnable = newDB;
            // The path box is editable only for a new database, and the browse button additionally
            // needs g_bOnDBServer.
            AppNewModel.PathBrowserEnable = newDB && Global.g_bOnDBServer;
        }

        [RelayCommand]
        void AppDept()
        {
            SendWinMessageOpenFrom(typeof(Views.frm_DeptSel), null);
        }

        [RelayCommand]
        internal async Task<bool> Ok()
        {
            try
            {
                if (!Valid())
                    return false;

                cESApplication oEsApp = new cESApplication();
                oEsApp.AppName = AppNewModel.AppName.Trim();
                // Alias and Db come from the typed name for a new database or from the selected
                // item's value for an existing one.
                oEsApp.Alias = AppNewModel.Newdb ? AppNewModel.DBName.Trim() : AppNewModel.DBListSelected.value.ToString();
                oEsApp.Db = oEsApp.Alias;
                var DbPath = AppNewModel.DBPath.Trim();

                if (Global.g_connState.dbmsType != CLDBCommon.DBMSTypes.DBMS_Other)
                {
                    // For every DBMS except DBMS_Other, the entered path is ignored and the
                    // application base directory is stored instead.
                    DbPath = System.AppDomain.CurrentDomain.BaseDirectory;
                }
                else
                {
                    // Only one trailing separator is removed; for example, "D:\data\" becomes
                    // "D:\data".
                    if (DbPath.EndsWith("\\") || DbPath.EndsWith("/"))
                        DbPath = DbPath.Substring(0, (DbPath.Length - 1));

                    // The folder is created only on the database server and only for a non-empty
                    // path.
                    if (DbPath != "" && !Directory.Exists(DbPath) && Global.g_bOnDBServer)
                    {
                        Directory.CreateDirectory(DbPath);
                    }
                }

                oEsApp.DbPath = DbPath;

                // The icon file name is built from oEsApp.AppId as it stands on the fresh object,
                // before any create call.
                var icoPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "images", "Icon_" + oEsApp.AppId.ToString());
                AppNewModel.AppIcon.Save(icoPath);
                oEsApp.Icon = icoPath;

                string strErr="";
                // Uniqueness is checked before any database work, and the message shown comes from
                // ErrDescription.
                if (!m_oEsAppRepo.CheckUnique(ref strErr, oEsApp))
                {
                    ShowErrorMessage(m_oEsAppRepo.ErrDescription);
                    return false;
                }

                // The lambda's result decides between the success path and returning false; it
                // reports its own errors before returning false.
                if (await ExecuteWaitingMethod<bool>(async () =>
                {
                    // Create is used for a new database and CreateWithDB for an existing one,
                    // matching the radio choice.
                    if (AppNewModel.Newdb)
                    {
                        if (!(m_oEsAppRepo.Create(oEsApp, true)))
                        {
                            ShowErrorMessage(m_oEsAppRepo.ErrDescription);
                            return false;
                        }
                    }
                    else
                    {
                        if (!(m_oEsAppRepo.CreateWithDB(oEsApp)))
                        {
                            ShowErrorMessage(m_oEsAppRepo.ErrDescription);
                            return false;
                        }
                    }

                    if (!string.IsNullOrEmpty(AppDeptIds)) //保存至该应用的部门
                    {
                        ESDeptRepo oDeptRepo = new ESDeptRepo();
                        oDeptRepo.Connect(Global.g_connState, "", "");
                        // Each comma-separated id is linked to the new application, then
                        // department and user data are synced into its database.
                        var aDeptIds = AppDeptIds.Split(',');
                        foreach (string id  in aDeptIds)
                        {
                            oDeptRepo.SaveDeptApp(Convert.ToInt32(id),oEsApp.AppId);
                        }
                        oDeptRepo.SyncGlobalDeptAndUser(AppDeptIds,oEsApp.Db);
                    }

                    //删除缓存的icon图片
                    string[] filePaths = Directory.GetFiles(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "images"));
                    // Removes every file under images whose path contains Icon_, including the
                    // file saved above.
                    foreach (string filePath in filePaths)
                    {
                        if (filePath.Contains(Path.Combine("images", "Icon_")) && File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }

                    if (Sync)
                    {
                        ESHomeRepo oHomeRepo = new ESHomeRepo();
                        oHomeRepo.Connect(Global.g_connState);
                        var oHome = oHomeRepo.GetOne(true, false);
                        oHomeRepo.SyncGlobalToApp(oHome, oEsApp.Db);
                    }
                    return true;
                },"", true))
                {
                    // The success message goes out before the user sync. ConsolidatedAccount
                    // swallows its own errors, so this method still returns true when that sync
                    // fails.
                    SendWinMessageOk(ResourceControl.LoadResString(52612, "成功添加新应用系统"));

                    ConsolidatedAccount();

                    //删除临时保存的图标文件
                    if (File.Exists(icoPath))
                        File.Delete(icoPath);
                    return true;
                }
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                ShowErrorMessage(ex.Message);
                return false;
            }
        }

        [RelayCommand]
        void Cancel()
        {
            SendWinMessageCancel();
        }

        private bool Valid()
        {
            // Checks stop at the first failure, which is shown to the user.
            if(string.IsNullOrEmpty(AppNewModel.AppName.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(52614, "应用系统的名称不能为空"));
                return false;
            }

            // A path is required only for DBMS_Other, the only case where the entered path is
            // kept.
            if (string.IsNullOrEmpty(AppNewModel.DBPath.Trim()) && Global.g_connState.dbmsType == CLDBCommon.DBMSTypes.DBMS_Other)
            {
                ShowErrorMessage(ResourceControl.LoadResString(52620, "应用系统数据库的文件不能为空"));
                return false;
            }

            if (AppNewModel.Newdb)
            {
                if (string.IsNullOrEmpty(AppNewModel.DBName.Trim()))
                {
                    ShowErrorMessage(ResourceControl.LoadResString(52615, "应用系统的数据库不能为空"));
                    return false;
                }

                // The name must start with a letter, followed by letters, digits or underscores;
                // "Sales_2" passes, while "2Sales" and "Sales-2" fail.
                if (!Regex.IsMatch(AppNewModel.DBName.Trim(), @"^[a-zA-Z][a-zA-Z0-9_]*$"))
                {
                    ShowErrorMessage(ResourceControl.LoadResString(52619, "应用系统对应的数据库名只能由字母，数字和下划线组成"));
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// 询问父任务是否统一账户，并同步用户至当前应用系统下
        /// </summary>
        private void ConsolidatedAccount()
        {
            // Does nothing when no settings record exists or ConsolidatedAccount is off. A failed
            // user sync is turned into an exception and swallowed by the empty catch.
            try
            {
                ESSysSettingRepo oSysSettingRepo = new ESSysSettingRepo();
                oSysSettingRepo.Connect(Global.g_connState);
                var SysSetting = oSysSettingRepo.GetOption(false);
                if(SysSetting == null)
                    return;

                if(!SysSetting.ConsolidatedAccount)
                    return;

                ESUserRepo oUserRepo = new ESUserRepo();
                oUserRepo.Connect(Global.g_connState);
                // Uses DBName for a new database and the selected list item's value for an
                // existing one, matching oEsApp.Db.
                if(!oUserRepo.SynchronousUserToThisdb(AppNewModel.Newdb ? AppNewModel.DBName.Trim() : AppNewModel.DBListSelected.value.ToString()))
                    throw new Exception(oUserRepo.ErrDescription);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
