/*
 * Drives a four-page restore wizard: page 0 checks a password, page 1 restores the ESSystem
 * database from a chosen backup file, page 2 re-creates and restores each application database
 * listed in a grid, and page 3, opened only when NFSExisted reports true, copies NFS backup
 * folders to a server and records their new location. Next reads which page is visible and runs
 * that page's action, which opens the following page only on success. CheckFileName parses backup
 * file names into shared fields (version, DBMS suffix, prefix and folder), and pages 2 and 3 use
 * those fields to prefill and validate paths, so page 1 must run before them. Init must be called
 * first, and the grd and grdNfs grids must be assigned before pages 2 and 3 open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Xml;
using DorreRen.Views;
using CLDBCommon;
using static OxyPlot.Series.ContourSeries;
using DorreRen.Models;
using static MsBox.Avalonia.MessageBoxManager;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using Avalonia.Threading;
using Avalonia.Collections;
using Avalonia.Platform.Storage;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using static System.MarshalByRefObject;
using Avalonia.Controls.Presenters;
using System.Net.Sockets;

namespace DorreRen.ViewModels
{
    public partial class RestoreAllViewModel : ViewModelBase
    {

        /// <summary>
        /// The toolkit source generator turns this field into the observable RestoreAllModel
        /// property that the class reads and writes; the model holds the bound values such as tab
        /// visibility, paths, password and button state.
        /// </summary>
        [ObservableProperty]
        private RestoreAllModel _RestoreAllModel = new RestoreAllModel();
        /// <summary>
        /// Application grid for page 2, assigned from outside; the code reads and writes its cells
        /// at indices 1 to 7, one above the order in which ShowGrid adds the columns.
        /// </summary>
        public UC_DataGrid grd;
        /// <summary>
        /// Grid for page 3, assigned from outside; its cells are addressed through CESEnum_GhNfs.
        /// </summary>
        public UC_DataGrid grdNfs;

        #region 定义变量
        /// <summary>
        /// First '_n.n.n' match in the last file name passed to CheckFileName, such as '_1.2.3';
        /// appended to expected application and NFS names.
        /// </summary>
        private string m_sVerInfo = "";
        /// <summary>
        /// DBMS suffix cut from the backup name by CheckFileName, starting after the last
        /// underscore before 'sql', 'DM' or 'KB', e.g. 'sqlServer'.
        /// </summary>
        private string m_sSqlServerInfo = "";
        /// <summary>
        /// Comma-separated application database names collected by RecordAppInfo before ESSystem is
        /// restored; RestoreAppDB splits it on ',' to decide which databases to drop.
        /// </summary>
        private string m_sAppDBName;
        /// <summary>
        /// Folder of the ESSystem backup, set only when CheckFileName runs for the system file;
        /// pages 2 and 3 build default paths in it.
        /// </summary>
        private string m_sbakPath = "";
        /// <summary>
        /// First 23 characters of the normalized system backup name: 8 leading characters, the
        /// 14-digit timestamp and the separator after it; prefixed to each application's expected
        /// file name.
        /// </summary>
        private string m_sPrefix = "";

        /// <summary>
        /// True when the last parsed name carried a DBMS suffix; decides whether ShowGrid and
        /// ShowNFSGrd append '_' plus m_sSqlServerInfo.
        /// </summary>
        private bool m_bHasSqlServerInfo;

        /// <summary>
        /// Application repository connected in Init and reused by every page for listing, deleting,
        /// creating and restoring application records.
        /// </summary>
        private ESApplicationRepo m_oEsAppRepo;

        /// <summary>
        /// Restore helper connected in Init; supplies the ESSystem data path, the XML comparison
        /// and the database update after an NFS copy.
        /// </summary>
        private cESRestore m_oRestore;

        /// <summary>
        /// Cell indices of grdNfs, one above the order in which ShowNFSGrd adds its ten columns, so
        /// eGhDb (1) is the first added column and eGhAppId (10) the hidden AppId column.
        /// </summary>
        private enum CESEnum_GhNfs
        {
            eGhDb = 0x1,
            eGhBakFile = 0x2,
            eGhServerName = 0x3,
            eGhIp = 0x4,
            eGhPort = 0x5,
            eGhWinUser = 0x6,
            eGhWinUserPwdInput = 0x7,
            eGhToPath = 0x8,
            eGhErrMsg = 0x9,
            eGhAppId = 0xA

        }
        #endregion

        #region 初始化
        /// <summary>
        /// Must run before any command, because the repository and restore objects it connects are
        /// used by every later page; it also sets the Next caption and shows the password page.
        /// </summary>
        public void Init()
        {
            m_oEsAppRepo = new ESApplicationRepo();
            m_oEsAppRepo.Connect(Global.g_connState, "", "");
            m_oRestore = new cESRestore();
            m_oRestore.Connect(Global.g_connState, "", "");

            RestoreAllModel.BtnNextContent = ResourceControl.LoadResString(44421, ""); // 下 一 步(&N)

            TabPassword();
        }

        private int m_iAppId_Pre;
        private bool m_bNFSExisted_Pre;
        #endregion

        #region 页签显示

        /// <summary>
        /// Hides all four pages and shows one; an index outside 0 to 3 makes page 0 visible while
        /// TabSelectedIndex still receives the passed value.
        /// </summary>
        private void ShowTabPage(int pageIndex)
        {
            HideTabPage();
            switch (pageIndex)
            {
                case 0:
                    RestoreAllModel.TabItem0Visible = true;
                    break;
                case 1:
                    RestoreAllModel.TabItem1Visible = true;
                    break;
                case 2:
                    RestoreAllModel.TabItem2Visible = true;
                    break;
                case 3:
                    RestoreAllModel.TabItem3Visible = true;
                    break;
                default:
                    RestoreAllModel.TabItem0Visible = true;
                    break;
            }
            RestoreAllModel.TabSelectedIndex = pageIndex;
        }

        private void HideTabPage()
        {
            RestoreAllModel.TabItem0Visible = false;
            RestoreAllModel.TabItem1Visible = false;
            RestoreAllModel.TabItem2Visible = false;
            RestoreAllModel.TabItem3Visible = false;
        }

        #endregion

        #region Ui 界面的Command绑定


        /// <summary>
        /// Browse command for the system backup: the filter follows the configured DBMS (.bak for
        /// MSSQL, .dmp otherwise), and a cancelled dialog leaves SystemDBPath unchanged.
        /// </summary>
        [RelayCommand]
        private async Task ReSystemDB()
        {
            string strFilter = "";
            if (Global.g_oIni.dbmsType == DBMSTypes.MSSQL)
            {
                strFilter = "*.bak|*.BAK";
            }
            else
            {
                strFilter = "*.dmp|*.DMP";
            }
            var sPath = await PubHelper.OpenOneFile(Global.MainWnd, strFilter);
            if (string.IsNullOrEmpty(sPath)) return;
            // This test covers the whole path in any letter case; CheckFileName later applies a
            // case-sensitive test to the normalized file name.
            if (!sPath.Contains("ESSystem", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowErrorMessage(ResourceControl.LoadResString("38548", "请选择文件名中含有 ESSystem 的备份文件。"), "", ButtonEnum.Ok, Icon.Error);
                return;
            }
            this.RestoreAllModel.SystemDBPath = sPath;
        }

        /// <summary>
        /// Runs the action of whichever page is visible; each action opens the next page only when
        /// it succeeds, so a failed check keeps the wizard on the current page.
        /// </summary>
        [RelayCommand]
        private void Next()
        {
            if (RestoreAllModel.TabItem0Visible)
            {
                TabPassword_Active();
            }
            else if (RestoreAllModel.TabItem1Visible)
            {
                TabRestoreSystemDBBak_Active();
            }
            else if (RestoreAllModel.TabItem2Visible)
            {
                TabRestoreAppDB_Active();
            }
            else if (RestoreAllModel.TabItem3Visible)
            {
                // TabRestoreNFS sets the caption to resource 44224, so while it holds that text
                // Next only sends a yes/no confirmation; the NFS restore runs only while the
                // caption equals resource string 1.
                if (RestoreAllModel.BtnNextContent == ResourceControl.LoadResString(44224, ""))
                {
                    this.SendWinConfirmMessage(ResourceControl.LoadResString(38546, "系统数据库已恢复成功，确定不恢复系统网盘文件？"), "", ButtonEnum.YesNo, Icon.Question);
                }
                else if (RestoreAllModel.BtnNextContent == ResourceControl.LoadResString(1, ""))
                {
                    TabRestoreNFS_active();
                }
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            this.SendWinMessageCancel();
        }

        #endregion

        #region TabPage0 Active

        // Step 0 输入口令
        private void TabPassword()
        {
            ShowTabPage(0);
        }

        /// <summary>
        /// Checks the trimmed password through ESSysSettingRepo.CheckPwd; on failure the field is
        /// cleared and page 1 stays closed.
        /// </summary>
        private void TabPassword_Active()
        {
            var pwd = this.RestoreAllModel.Password.Trim();
            ESSysSettingRepo setting = new ESSysSettingRepo();
            setting.Connect(Global.g_connState, "", "");
            if (!setting.CheckPwd(pwd, false))
            {
                this.RestoreAllModel.Password = "";
                this.ShowErrorMessage(ResourceControl.LoadResString(29003, "口令错误，您不能继续下面的操作。"), "", ButtonEnum.Ok, Icon.Error);
                return;
            }
            TabRestoreSystemDBBak();
        }
        #endregion

        #region TabPage1 Active

        private void TabRestoreSystemDBBak()
        {
            ShowTabPage(1);
            // When NeedChooseLocalPath is true the user may browse for the system backup;
            // otherwise the browse button is disabled and the attention label is shown instead.
            if (Global.NeedChooseLocalPath())
            {
                this.RestoreAllModel.BtnReSystemDBEnabled = true;
                this.RestoreAllModel.LblAttentionVisible = false;
            }
            else
            {
                this.RestoreAllModel.BtnReSystemDBEnabled = false;
                this.RestoreAllModel.LblAttentionVisible = true;
            }

            // If the application list cannot be read, Next is disabled, so the system restore
            // cannot start without m_sAppDBName.
            if (!RecordAppInfo())
            {
                this.RestoreAllModel.BtnNextEnabled = false;
            }

        }

        /// <summary>
        /// Reads all application records and appends each Db name to m_sAppDBName through
        /// f_appItemToList with ',' as separator; returns false after showing the repository error.
        /// </summary>
        private bool RecordAppInfo()
        {
            cESApplications pesApps = m_oEsAppRepo.GetAll();
            if (m_oEsAppRepo.ErrNumber != 0)
            {
                this.ShowErrorMessage(m_oEsAppRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                return false;
            }
            for (int i = 0; i < pesApps.Count; i++)
            {
                Pubfunc.f_appItemToList(pesApps[i].Db, ref m_sAppDBName, ",", false);
            }
            return true;
        }

        private async void TabRestoreSystemDBBak_Active()
        {
            // An empty path makes Next do nothing and shows no message.
            if (string.IsNullOrEmpty(RestoreAllModel.SystemDBPath.Trim()))
            {
                return;
            }
            // Called with isSystem true, so the name is also checked for 'ESSystem' and length,
            // and m_sbakPath and m_sPrefix are filled for the later pages.
            string errInfo = CheckFileName(RestoreAllModel.SystemDBPath.Trim(), true);
            if (!string.IsNullOrEmpty(errInfo))
            {
                this.ShowErrorMessage(ResourceControl.LoadResString(38505, "您选择的还原文件的文件名不符合命名规则，请检查。"), "", ButtonEnum.Ok, Icon.Error);
                return;
            }

            try
            {
                // The restore runs inside ExecuteWaitingMethod, whose bool result decides whether
                // page 2 opens; exceptions from the work are caught below and shown.
                var tRes = await this.ExecuteWaitingMethod(async () =>
                {
                    ESSysSettingRepo esSettingRepo = new ESSysSettingRepo();
                    esSettingRepo.Connect(Global.g_connState, "", "");
                    string sDbMagTool = esSettingRepo.GetDBManageTool();

                    // The connection's database is switched per DBMS before the restore connection
                    // is created: master for MSSQL, SYSDBA for DM, empty for KingBase; other types
                    // keep the current value.
                    CESTypeConnState tConn = Global.g_connState;
                    switch (tConn.dbmsType)
                    {
                        case DBMSTypes.MSSQL:
                            tConn.db = "master";
                            break;
                        case DBMSTypes.DM:
                            tConn.db = "SYSDBA";
                            break;
                        case DBMSTypes.KingBase:
                            tConn.db = "";
                            break;
                    }
                    IDBM20 pDB = IDBMFactory.CreateIDBM(tConn.dbmsType, tConn);
                    // Restores ESSystem from the backup's folder and file name using the database
                    // tool read from the settings; on failure the error is shown and page 2 does
                    // not open.
                    if (!pDB.RestoreDB("ESSystem", Path.GetDirectoryName(RestoreAllModel.SystemDBPath.Trim()), Path.GetFileName(RestoreAllModel.SystemDBPath.Trim()), tConn, sDbMagTool, true))
                    {
                        this.ShowErrorMessage(pDB.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                        return false;
                    }

                    // Starts the script packdb20.sh after a successful restore; Process.Start
                    // returns without waiting for it to finish.
                    Process.Start("packdb20.sh");

                    return true;
                }, "", true);
                if (tRes)
                {
                    TabRestoreAppDB();
                }
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, Icon.Error);
            }
        }

        // 检查命名规则
        // 系统库以  ESSystem_2023.04.12.16.20.30_1.0.0.0_sqlServer.bak
        // 应用库以  _2023.04.12.16.20.30_1.0.0.0_sqlServer.bak 结尾
        private string CheckFileName(string sPath, bool isSystem = false)
        {
            // Validates a backup file name and, as a side effect, stores its version and DBMS
            // suffix; returns an empty string when valid and message 38505 otherwise, including
            // when any step throws, e.g. for a name shorter than 22 characters.
            try
            {
                if (string.IsNullOrEmpty(sPath))
                {
                    return "";
                }

                var fi = new FileInfo(sPath);
                string strFileName = fi.Name;

                // m_sVerInfo keeps its previous value when the name has no '_n.n.n' run.
                var tRex = new Regex(@"_\d+\.\d+\.\d+");
                if (tRex.IsMatch(strFileName))
                {
                    m_sVerInfo = tRex.Matches(strFileName)[0].Value;
                }
                // Characters 8 to 21 must be a yyyyMMddHHmmss timestamp, rebuilt as 'yyyy/MM/dd
                // HH:mm:ss' for IsDate; for 'ESDBBak_20230412162030_...' this gives '2023/04/12
                // 16:20:30'.
                var dt = strFileName.Substring(8, 4) + "/" + strFileName.Substring(12, 2) + "/" + strFileName.Substring(14, 2) + " " + strFileName.Substring(16, 2) + ":" + strFileName.Substring(18, 2) + ":" + strFileName.Substring(20, 2);
                if (!Global.IsDate(dt))
                {
                    return ResourceControl.LoadResString(38505, "");
                }
                // For DM the suffix starts after the last '_DM', the '_n.n.n' version before it is
                // removed, and everything from '_DM' on becomes '.dmp'.
                if (Global.g_oIni.dbmsType == DBMSTypes.DM)
                {
                    m_bHasSqlServerInfo = true;
                    m_sSqlServerInfo = Path.GetFileNameWithoutExtension(strFileName);
                    m_sSqlServerInfo = m_sSqlServerInfo.Substring(m_sSqlServerInfo.LastIndexOf("_DM") + 1);
                    strFileName = Regex.Replace(strFileName, @"_\d+\.\d+\.\d+_DM", "_DM");
                    strFileName = strFileName.Substring(0, strFileName.LastIndexOf("_DM")) + ".dmp";
                }
                else if (Global.g_oIni.dbmsType == DBMSTypes.KingBase || Global.g_oIni.dbmsType == DBMSTypes.OpenGauss)
                {
                    // KingBase and OpenGauss names are handled the same way around the last '_KB'.
                    m_bHasSqlServerInfo = true;
                    m_sSqlServerInfo = Path.GetFileNameWithoutExtension(strFileName);
                    m_sSqlServerInfo = m_sSqlServerInfo.Substring(m_sSqlServerInfo.LastIndexOf("_KB") + 1);
                    strFileName = Regex.Replace(strFileName, @"_\d+\.\d+\.\d+_KB", "_KB");
                    strFileName = strFileName.Substring(0, strFileName.LastIndexOf("_KB")) + ".dmp";
                }
                else
                {
                    // For other DBMS types a name without '_sql' stays as it is and
                    // m_bHasSqlServerInfo is cleared.
                    if (strFileName.IndexOf("_sql") == -1)
                    {
                        m_bHasSqlServerInfo = false;
                    }
                    else
                    {
                        // Worked example: 'ESDBBak_20230412162030_ESSystem_1.2.3_sqlServer.bak'
                        // gives suffix 'sqlServer', the replace turns '_1.2.3_sql' into '_sql',
                        // and the cut yields 'ESDBBak_20230412162030_ESSystem.bak'.
                        m_bHasSqlServerInfo = true;
                        // 先找到 sqlServer 关键字
                        m_sSqlServerInfo = Path.GetFileNameWithoutExtension(strFileName);
                        // _2023.04.15.20.52.01_1.0.0.0_sqlServer 中的 _sqlServer
                        m_sSqlServerInfo = m_sSqlServerInfo.Substring(m_sSqlServerInfo.LastIndexOf("_sql") + 1);
                        strFileName = Regex.Replace(strFileName, @"_\d+\.\d+\.\d+_sql", "_sql"); // 去验证是_xx.xx.xx
                        // 再找到应用系统名的长度
                        strFileName = strFileName.Substring(0, strFileName.LastIndexOf("_sql")) + ".bak";  // _2023.04.15.20.52.01_1.0.0.0_sqlServer 中的 _2023.04.15.20.52.01

                    }
                    // The normalized system name must be 35 long: 8 leading characters, 14 digits,
                    // one separator, 'ESSystem' and '.bak'. DM, KingBase and OpenGauss names skip
                    // this test.
                    if (isSystem && strFileName.Length != 35)
                    {
                        return ResourceControl.LoadResString(38505, "");
                    }
                }

                // 验证是否是系统库
                if (isSystem)
                {
                    // Case-sensitive test on the normalized name, following the case-insensitive
                    // path test in ReSystemDB.
                    if (!strFileName.Contains("ESSystem"))
                    {
                        return ResourceControl.LoadResString(38505, "");
                    }

                    m_sbakPath = fi.DirectoryName;
                    // The 23-character prefix, e.g. 'ESDBBak_20230412162030_', is later joined
                    // with each application's Db to form its expected backup name.
                    m_sPrefix = strFileName.Substring(0, 23);
                }
                else
                {
                    // Application files are only checked for the extension of the configured DBMS;
                    // the comparison is case-sensitive, so '.BAK' fails.
                    var sExtName = Global.g_oIni.dbmsType == DBMSTypes.MSSQL ? ".bak" : ".dmp";
                    if (fi.Extension != sExtName) // 后缀 .bak .dmp
                    {
                        return ResourceControl.LoadResString(38505, "");
                    }
                }

                return "";
            }
            catch (Exception)
            {
                return ResourceControl.LoadResString(38505, "");
            }
             
        }
        #endregion

        #region TabPage2 Active


        /// <summary>
        /// Opens page 2 and fills the grid; with no rows Next is disabled.
        /// </summary>
        private void TabRestoreAppDB()
        {
            ShowTabPage(2);
            ShowGrid();
            if (grd.RowCount <= 0)
            {
                this.RestoreAllModel.BtnNextEnabled = false;
            }
        }

        // 设置应用系统的网格单元格显示
        // 只更新 还原目标路径 磁盘剩余空间	操作提示  是否创建新库  四个单元格
        private void ShowGrid()
        {
            string sDbName = "";
            int createNewDB = 0;
            string toPath = "";

            // Columns are rebuilt on each call; the backup file and target path columns get a
            // popup button only when a local path may be chosen, otherwise they are plain text.
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString(38531, ""), true);
            if (Global.NeedChooseLocalPath())
            {
                grd.AddCol(ResourceControl.LoadResString(38532, ""), true, 0, CESEnum_GridColEditStyle.eStylePopup); // 点击【...】按钮选择数据库备份文件
            }
            else
            {
                grd.AddCol(ResourceControl.LoadResString(38532, ""), true, 0, CESEnum_GridColEditStyle.eStyleText);
            }

            grd.AddCol(ResourceControl.LoadResString(38534, ""), true, 0, CESEnum_GridColEditStyle.eStyleCheckBox);
            if (Global.NeedChooseLocalPath())
            {
                grd.AddCol(ResourceControl.LoadResString(38535, ""), true, 0, CESEnum_GridColEditStyle.eStylePopup); // 点击【...】按钮选择还原的目标路径
            }
            else
            {
                grd.AddCol(ResourceControl.LoadResString(38535, ""), true, 0, CESEnum_GridColEditStyle.eStyleText);
            }
            grd.AddCol(ResourceControl.LoadResString(44476, ""), true);

            grd.AddCol("AppId", false);
            grd.AddCol("AppName", false);
            grd.ChkMultiSelect = true;


            var pesApps = m_oEsAppRepo.GetAll(); ;
            if (m_oEsAppRepo.ErrNumber != 0)
            {
                this.RestoreAllModel.BtnNextEnabled = false;
                this.ShowErrorMessage(m_oEsAppRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                return;
            }
            // An empty list only shows an info message; the grid stays empty and TabRestoreAppDB
            // then disables Next.
            if (pesApps.Count <= 0)
            {
                this.ShowInfoMessage(ResourceControl.LoadResString(38544, ""), "", ButtonEnum.Ok, Icon.Info); // 库列表为空，请确定是否建立了新库。
                return;
            }
            cESApplication pesApp;
            IDBM20 pDB = IDBMFactory.CreateIDBM(Global.g_connState.dbmsType, Global.g_connState);
            string s = "";
            for (int i = 0; i < pesApps.Count; i++)
            {
                pesApp = pesApps[i];
                // An existing database keeps its name in sDbName; a missing one gets create flag 3
                // and the ESSystem data path as default target, an existing one flag 2 and no
                // target.
                if (pDB.CheckDbExists(pesApp.Db))
                {
                    sDbName = pesApp.Db;
                }
                else
                {
                    sDbName = "";
                }

                // 不存在该库需要新建时，自动带出系统数据库的路径
                if (string.IsNullOrEmpty(sDbName))
                {
                    createNewDB = 3;
                    toPath = m_oRestore.GetESSystemDBPath();
                }
                else
                {
                    createNewDB = 2;
                    toPath = "";
                }

                // 找规则 xxxx_xxxx.xx.xx.xx.xx.xx.bak
                if (m_bHasSqlServerInfo)
                {
                    // For Db 'app1', prefix 'ESDBBak_20230412162030_', version '_1.2.3' and suffix
                    // 'sqlServer' the expected file is
                    // 'ESDBBak_20230412162030_app1_1.2.3_sqlServer.bak' in the system backup
                    // folder.
                    s = Path.Combine(m_sbakPath, m_sPrefix + pesApp.Db + m_sVerInfo + "_" + m_sSqlServerInfo + (Global.g_oIni.dbmsType == DBMSTypes.MSSQL ? ".bak" : ".dmp"));
                }
                else
                {
                    s = Path.Combine(m_sbakPath, m_sPrefix + pesApp.Db + m_sVerInfo + (Global.g_oIni.dbmsType == DBMSTypes.MSSQL ? ".bak" : ".dmp"));
                }
                // Values fill cells 1 to 7: Db, backup path, create flag, target path, empty
                // message, AppId and AppName.
                grd.SetRow(i, pesApp.Db, s, createNewDB, toPath, "",pesApp.AppId, pesApp.AppName);

                // A row is pre-checked only when its expected backup file exists.
                if (File.Exists(s))
                {
                    grd.SetRowChecked(i, true);
                }
                else
                {
                    grd.SetRowChecked(i, false);
                }

                // The numeric flag written by SetRow is replaced by a bool that is true when the
                // database is missing; the cell is read-only for existing databases, so only
                // missing ones can have their flag changed.
                grd.SetVal(i, 3, string.IsNullOrEmpty(sDbName)); // 设置复选框
                grd.SetCellReadonly(i, 3, !string.IsNullOrEmpty(sDbName));
            }
        }

        // 应用系统的恢复操作
        private async void TabRestoreAppDB_Active()
        {
            // RestoreAppDB runs on the Avalonia UI thread through Dispatcher.UIThread.InvokeAsync
            // while the waiting indicator is shown, because it reads grid cells and opens dialogs.
            try
            {
                await ExecuteWaitingMethod(async () =>
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (RestoreAppDB())
                        {
                            // After a successful restore the NFS page opens only when NFSExisted
                            // reports true; otherwise the window is sent the completion message.
                            if (m_oEsAppRepo.NFSExisted())
                            {
                                // 系网模式 则进入系网文件恢复界面
                                TabRestoreNFS();
                            }
                            else
                            {
                                // 标准模式（独立模式） 执行完数据库恢复，弹提示框“还原完成”，点击关闭窗口。
                                this.SendWinMessageOk(ResourceControl.LoadResString(38507, "还原完成"));
                            }
                        }
                    });
                }, "", true);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, Icon.Error);
            }

        }

        // 还原 应用系统库 并 更新 app 表中的 db db_path realdb	nfsServerID   nfsPath
        // 能进到此方法中的条件就一个 GridValid() = true
        private bool RestoreAppDB()
        {
            // Stops before any database is dropped or created if a checked row fails validation.
            if (!GridValid())
            {
                return false;
            }
            
            int i;
            IDBM20 pdb = IDBMFactory.CreateIDBM(Global.g_connState.dbmsType, Global.g_connState);
            UpdteWaitingMsg(ResourceControl.LoadResString(38545, ""));
            // Each name recorded before the ESSystem restore whose lookup in the restored records
            // now returns AppId 0 has its database dropped; an empty list skips this step.
            if (!string.IsNullOrEmpty(m_sAppDBName))
            {
                string[] dbA = m_sAppDBName.Split(',');
                for (i = 0; i <= dbA.Length - 1; i++)
                {
                    var pesApp = m_oEsAppRepo.GetOne(dbA[i]);// 唯一
                    if (m_oEsAppRepo.ErrNumber != 0)
                    {
                        this.ShowErrorMessage(m_oEsAppRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                        return false;
                    }
                    if (pesApp.AppId == 0)
                    {
                        pdb.DropDB(dbA[i]); // 删除库
                    }
                }
            }

            UpdteWaitingMsg(ResourceControl.LoadResString(38525, ""));
            // 创建新库（库名 库路径-目标目录） 
            for (i = 0; i < grd.RowCount; i++)
            {
                // Checked rows flagged for a new database have their old record removed by AppName
                // and are created again from the Db, target path and AppName cells.
                if (grd.GetRowChecked(i))// 此行需要恢复
                {
                    if (grd.GetValBool(i, 3)) // 创建新库
                    {
                        UpdteWaitingMsg(ResourceControl.LoadResString(38526, "") + grd.GetValText(i, 2) + "..."); // 开始创建新库
                        // ClearBeforeCreate shows its own error, so this branch only returns
                        // false.
                        if (!this.ClearBeforeCreate(grd.GetValText(i, 7)))
                        {
                            return false;
                        }

                        // 此方法会检查数据库的名称， 库路径  stand模式时的存放系统数据库的库路径
                        // 并依次添加库、应用、用户程序、用户
                        if (CreateApp(grd.GetValText(i, 7).Trim(), grd.GetValText(i, 1).Trim(), grd.GetValText(i, 4).Trim()) == false)
                        {
                            // CreateApp gets AppName (cell 7), Db (cell 1) and target path (cell
                            // 4); any failure there, including an empty name, ends the whole
                            // restore with message 38527 naming the backup path in cell 2.
                            this.ShowErrorMessage(ResourceControl.GetErrMsg(38527, new string[] { grd.GetValText(i, 2) }), "", ButtonEnum.Ok, Icon.Error); // 新建应用系统 @ 失败。 请检查新建数据库是否成功
                            return false;
                        }
                    }
                }
                else // 不需要恢复
                {
                    // Unchecked rows have their record deleted by the AppId in cell 6 with false
                    // passed; int.Parse throws if that cell is not a number.
                    UpdteWaitingMsg(ResourceControl.LoadResString(38547, "") + grd.GetValText(i, 2) + " ..."); // 删除库 @ ...
                    // 两句话是为了取出 dblogPath logSize
                    var pesApp = m_oEsAppRepo.GetOne(CESEnum_KeyName.eKeyNameDisplayName, grd.GetValText(i, 2));
                    m_oEsAppRepo.Delete(int.Parse(grd.GetValText(i, 6)), false); // false 的意思是不从db 中删除
                }
            }


            // 执行数据库的恢复
            for (i = 0; i < grd.RowCount; i++)
            {
                // This pass runs only after all creations, so the AppId looked up by AppName (cell
                // 7) belongs to the record just created or kept; Restore then loads the backup
                // file in cell 2 into it.
                if (grd.GetRowChecked(i)) // 此行需要恢复
                {
                    var pesApp = m_oEsAppRepo.GetOne(CESEnum_KeyName.eKeyNameName, grd.GetValText(i, 7));
                    if (m_oEsAppRepo.ErrNumber != 0)
                    {
                        this.ShowErrorMessage(m_oEsAppRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                        return false;
                    }
                    UpdteWaitingMsg(ResourceControl.LoadResString(38528, "") + pesApp.Db + "..."); // 开始恢复库
                             // 恢复库
                    if (!m_oEsAppRepo.Restore(pesApp.AppId, grd.GetValText(i, 2))) // dbpath
                    {
                        this.ShowErrorMessage(ResourceControl.GetErrMsg(38529, new string[] { pesApp.Db }) + " " + m_oEsAppRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error); // “恢复应用数据库 @ 失败。
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Validates checked rows in order and stops at the first bad one, writing the reason into
        /// message cell 5; unchecked rows have cell 5 cleared. An empty grid is invalid, while a
        /// grid with no checked rows passes.
        /// </summary>
        private bool GridValid()
        {
            if (grd.RowCount == 0)
            {
                return false;
            }

            string sAppDbName;
            string sAppDbPath;
            bool bCreateNewDB;
            string sToPath;
            for (int j = 0; j < grd.RowCount; j++)
            {
                if (grd.GetRowChecked(j))
                {
                    sAppDbName = grd.GetValText(j, 1);
                    sAppDbPath = grd.GetValText(j, 2).Trim();
                    bCreateNewDB = grd.GetValBool(j, 3);
                    sToPath = grd.GetValText(j, 4);

                    // CheckFileName with isSystem false re-parses this row's file and overwrites
                    // m_sVerInfo, m_sSqlServerInfo and m_bHasSqlServerInfo, so the name test below
                    // uses this file's own version and suffix.
                    if (!string.IsNullOrEmpty(CheckFileName(sAppDbPath, false)))
                    {
                        grd.SetVal(j, 5, ResourceControl.LoadResString(38505, "")); // 备份文件名不符
                        return false;
                    }
                    // 检查得到的库路径是否合理
                    if (!sAppDbPath.EndsWith((sAppDbName + m_sVerInfo + "_" + m_sSqlServerInfo + (Global.g_oIni.dbmsType == DBMSTypes.MSSQL ? ".bak" : ".dmp")))
                        && !sAppDbPath.EndsWith(sAppDbName + (Global.g_oIni.dbmsType == DBMSTypes.DM ? ".dmp" : ".bak"))
                    )
                    {
                        // The path must end in Db + version + '_' + suffix + extension, e.g.
                        // 'app1_1.2.3_sqlServer.bak', or in Db plus '.dmp' for DM and '.bak' for
                        // any other DBMS.
                        grd.SetVal(j, 5, ResourceControl.LoadResString(38536, "")); // 库名和备份文件名称不符合
                        return false;
                    }
                    // 当需要创建新库且还原目标路径为空时
                    if (bCreateNewDB && string.IsNullOrEmpty(sToPath) && Global.g_oIni.dbmsType == DBMSTypes.MSSQL)
                    {
                        // A target path is required for a new database only under MSSQL; other
                        // DBMS types accept it empty.
                        grd.SetVal(j, 5, ResourceControl.LoadResString(52620, "")); // 还原目标路径请不要为空
                        return false;
                    }

                    grd.SetVal(j, 5, ResourceControl.LoadResString(38539, "")); // 文件已选择
                }
                else
                {
                    grd.SetVal(j, 5, ""); // 清空
                }
            }
            return true;
        }

        // 延时恢复先删除应用系统
        private bool ClearBeforeCreate(string appName)
        {
            // Looks up the record by AppName and deletes it with false; the repository's error is
            // shown here when the delete fails.
            var pesApp = m_oEsAppRepo.GetOne(CESEnum_KeyName.eKeyNameName, appName);
            bool blnDelete= m_oEsAppRepo.Delete(pesApp.AppId, false);
            if (!blnDelete)
                this.ShowErrorMessage(m_oEsAppRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
            return blnDelete;
        }

        // 执行数据库的操作过程 库名 路径
        private bool CreateApp(string appName, string dbName, string dbPath)
        {
            // Builds the new record with Alias and Db both set to dbName; an empty AppName or Db
            // returns false without a message of its own.
            string sErrHeader = "";
            var oNew = new cESApplication();

            if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(dbName))
            {
                return false;
            }

            oNew.AppName = appName;
            oNew.Alias = dbName; // Set Aliase = application name without extension
            oNew.Db = dbName; // Set Db = application name without extension
            // 如果back数据路径btn中随意改动数据路径导致路径输入框中的路径结尾可能是/
            // 建库路径：路径结尾不能为“/”
            oNew.DbPath = dbPath.EndsWith(Path.DirectorySeparatorChar) ? dbPath.Substring(0, dbPath.Length - 1) : dbPath;
            // One trailing separator was removed from DbPath above, e.g. '/data/db/' becomes
            // '/data/db'; CheckUnique's sErrHeader text is inserted into message 52623.
            if (!m_oEsAppRepo.CheckUnique(ref sErrHeader, oNew))
            {
                this.ShowErrorMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(52623, "新建应用系统失败，@"), new string[] { sErrHeader }), "", ButtonEnum.Ok, Icon.Error);
                return false;
            }

            if (!m_oEsAppRepo.Create(oNew, true))
            {
                this.ShowErrorMessage(m_oEsAppRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                return false;
            }
            return true;
        }

        #endregion

        #region TabPage3 Active

        /// <summary>
        /// Opens page 3, sets the Next caption that Next tests, and fills the NFS grid.
        /// </summary>
        private void TabRestoreNFS()
        {
            ShowTabPage(3);
            RestoreAllModel.BtnNextContent = ResourceControl.LoadResString(44224, "");
            ShowNFSGrd();
        }

        // 设备系网文件恢复界面
        private void ShowNFSGrd()
        {
            // Columns are rebuilt on every call; both path columns always get a popup button,
            // which GrdNfsPopUp answers with a folder picker.
            grdNfs.ClearCols();
            grdNfs.AddCol(ResourceControl.LoadResString(38531, ""), true); //应用系统

            grdNfs.AddCol(ResourceControl.LoadResString(38532, ""), true, 0, CESEnum_GridColEditStyle.eStylePopup); // 点击【...】按钮选择了系网模式的NFS存储目录的备份文件

            grdNfs.AddCol(ResourceControl.LoadResString(42302, ""), false); // 文件备份文件应用ID

            grdNfs.AddCol(ResourceControl.LoadResString(44474, ""), true, 0, CESEnum_GridColEditStyle.eStyleText); // 恢复的服务器名称/IP

            grdNfs.AddCol(ResourceControl.LoadResString(42303, ""), true, 0, CESEnum_GridColEditStyle.eStyleText); // nfsIp

            grdNfs.AddCol(ResourceControl.LoadResString(44483, ""), true, 0, CESEnum_GridColEditStyle.eStyleText); //Windows 用户名

            grdNfs.AddCol(ResourceControl.LoadResString(44484, ""), true, 0, CESEnum_GridColEditStyle.eStyleText); // Windows 用户密码

            grdNfs.AddCol(ResourceControl.LoadResString(38540, ""), true, 0, CESEnum_GridColEditStyle.eStylePopup);// 点击【...】按钮选择恢复的目标路径

            grdNfs.AddCol(ResourceControl.LoadResString(44476, ""), true); // 操作提示

            grdNfs.AddCol("AppId", false);

            grdNfs.ChkMultiSelect = true;

            var appls = m_oEsAppRepo.GetAll();
            var backRep = new ESBackUpRepo();
            backRep.Connect(Global.g_connState, "", "");
            for (int i = 0; i < appls.Count; i++)
            {
                cESApplication oApl = appls[i];
                // Adds a row only for applications for which FindNFSServer returns true; rows are
                // appended at the current RowCount.
                if (backRep.FindNFSServer(oApl.AppId)) // 系网模式
                {
                    string nfsPath;
                    string toPath;
                    // With a local path choice the default folder joins the system backup folder
                    // with the prefix whose 'ESDBBak' becomes 'nfs', the Db, the version and, when
                    // present, '_' plus suffix, e.g. 'nfs_20230412162030_app1_1.2.3_sqlServer'.
                    if (Global.NeedChooseLocalPath())
                    {
                        nfsPath = m_sPrefix.Replace("ESDBBak", "nfs");
                        toPath = Path.Combine(m_sbakPath, nfsPath + oApl.Db);
                    }
                    else
                    {
                        toPath = "";
                    }
                    if(!string.IsNullOrEmpty(toPath))
                    {
                        toPath += m_sVerInfo;
                        if (m_bHasSqlServerInfo)
                            toPath += "_" + m_sSqlServerInfo;
                    }
    
                    // The value named toPath goes into the backup-folder cell (eGhBakFile), the
                    // port cell starts at 7778, and target path, credentials and message cells
                    // start empty.
                    grdNfs.SetRow(grdNfs.RowCount, oApl.Db, toPath,"", "", "7778", "", "", "", "", oApl.AppId);
                }
            }


        }

        // 系网模式的数据恢复
        private void TabRestoreNFS_active()
        {
            // On a failed check the grid scrolls to its last column so the message cell set by
            // NFSGridValid is visible; scrolling errors are ignored.
            if (!NFSGridValid())
            {
                // 滚动条右移
                try
                {
                    if (grdNfs.RowCount > 0)
                    {
                        grdNfs.ScrollToHorizontalEnd();
                    }
                }
                catch
                {

                }
                return;
            }

            if (!RestoreNFSFile())
            {
                return;
            }
            this.SendWinMessageOk(ResourceControl.LoadResString(38507, "还原完成"));
        }

        // 检查系网模式中备份的路径名和恢复的服务器和应用匹配
        private bool NFSGridValid()
        {
            // Checks checked rows in order and stops at the first problem, writing it into the
            // eGhErrMsg cell; unchecked rows have that cell cleared. Each checked row's AppId cell
            // must parse as an int or int.Parse throws.
            if (grdNfs.RowCount == 0)
            {
                return false;
            }
            string sAppDb;
            string backFilePath;
            string backAppName = "";
            string nfsIp;
            string nfsPort;
            string toPath;
            string errInfo;
            int appId;
            for (int j = 0; j < grdNfs.RowCount; j++)
            {
                if (grdNfs.GetRowChecked(j))
                {
                    sAppDb = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhDb);
                    backFilePath = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhBakFile);
                    nfsIp = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhIp);
                    nfsPort = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhPort);
                    toPath = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhToPath);
                    appId = int.Parse(grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhAppId));

                    // 检查
                    if (string.IsNullOrEmpty(backFilePath))
                    {
                        grdNfs.SetVal(j, (int)CESEnum_GhNfs.eGhErrMsg, ResourceControl.LoadResString(38541, "")); // 请选择数据备份文件
                        return false;
                    }

                    // 检查应用名的匹配性
                    for (int i = 0; i < grd.RowCount; i++)
                    {
                        // Takes the backup file path of the page 2 row whose Db matches this row.
                        if (grd.GetValText(i, 1) == sAppDb)
                        {
                            backAppName = grd.GetValText(i, 2);
                            break;
                        }
                    }
                    // app200_app2_2023.04.21.10.24.50.bak
                    backAppName = backAppName.Substring(backAppName.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    // app200_app2_2023.04.21.10.24.50
                    string nfsAppName = backFilePath.Substring(backFilePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    // The backup folder's last path segment must start with 'nfs'.
                    if (!nfsAppName.StartsWith("nfs"))
                    {
                        grdNfs.SetVal(j, (int)CESEnum_GhNfs.eGhErrMsg, ResourceControl.LoadResString(38505, "")); // 备份文件名不符
                        return false;
                    }
                    // The application file name minus its first 8 characters must equal the folder
                    // name minus its first 4 plus either '_' + suffix + extension or just the
                    // extension; the defaults 'ESDBBak_20230412162030_app1_1.2.3_sqlServer.bak'
                    // and 'nfs_20230412162030_app1_1.2.3_sqlServer' match through the second form.
                    if ((backAppName.Substring(8) != nfsAppName.Substring(4) + "_" + m_sSqlServerInfo + (Global.g_oIni.dbmsType == DBMSTypes.MSSQL ? ".bak" : ".dmp"))
                        && (backAppName.Substring(8) != nfsAppName.Substring(4) + (Global.g_oIni.dbmsType == DBMSTypes.MSSQL ? ".bak" : ".dmp"))
                     )
                    {
                        grdNfs.SetVal(j, (int)CESEnum_GhNfs.eGhErrMsg, ResourceControl.LoadResString(44472, "")); // 库名和备份文件名称不符合
                        return false;
                    }

                    // 和备份文件中XML进行匹配
                    errInfo = "";
                    // The backup folder is then compared with its XML, and the target path must be
                    // non-empty.
                    if (!CompareDBWithXML(appId, backFilePath, ref errInfo))
                    {
                        grdNfs.SetVal(j, (int)CESEnum_GhNfs.eGhErrMsg, errInfo);
                        return false;
                    }

                    if (string.IsNullOrEmpty(toPath))
                    {
                        grdNfs.SetVal(j, (int)CESEnum_GhNfs.eGhErrMsg, ResourceControl.LoadResString(38542, "")); // 还原目标路径请不要为空
                        return false;
                    }

                    grdNfs.SetVal(j, (int)CESEnum_GhNfs.eGhErrMsg, ResourceControl.LoadResString(38539, "")); // 文件已选择
                }
                else
                {
                    grdNfs.SetVal(j, (int)CESEnum_GhNfs.eGhErrMsg, ""); // 清空
                }
            }
            return true;
        }

        /// <summary>
        /// A failed comparison with a warning returns it through errInfo for the grid; with an
        /// error description a dialog is shown; a failure with neither text returns true.
        /// </summary>
        private bool CompareDBWithXML(int id, string filePath, ref string errInfo)
        {
            string sWarning = "";
            if (!m_oRestore.CompareDBwithXML(id, filePath, ref sWarning))
            {
                if (!string.IsNullOrEmpty(sWarning))
                {
                    errInfo = sWarning;
                    return false;
                }

                if (!string.IsNullOrEmpty(m_oRestore.ErrDescription))
                {
                    this.ShowErrorMessage(m_oRestore.ErrDescription, "", MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each checked row is copied only when the server is not the local host or the target
        /// differs, ignoring case, from the folder containing the backup; a local row targeting
        /// that same parent folder is neither copied nor updated.
        /// </summary>
        private bool RestoreNFSFile()
        {
            if (grdNfs.RowCount == 0)
            {
                return false;
            }

            // GetNFSCmd sets the shared NFSCmd.g_oNFSCmd; if it stays null the method returns
            // false with no message.
            NFSCmd.GetNFSCmd(Global.g_connState);
            if (NFSCmd.g_oNFSCmd == null)
                return false;


            string sAppDb;
            string backFilePath;
            string nfsIp;
            string nfsPort;
            string winUser = "";
            string winUserPwd = "";
            string toPath;
            int appId;
            int rw = 0;
            for (int j = 0; j < grdNfs.RowCount; j++)
            {
                if (grdNfs.GetRowChecked(j))
                {
                    sAppDb = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhDb);
                    backFilePath = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhBakFile);
                    nfsIp = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhIp);
                    nfsPort = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhPort);
                    // The password has already passed through EncrpytWinUserPwd before it reaches
                    // CheckSpaceOnServer, UploadFolder and the database update.
                    GetWinUserAndPwdFromGrid(j, ref winUser, ref winUserPwd);
                    toPath = grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhToPath);
                    appId = int.Parse(grdNfs.GetValText(j, (int)CESEnum_GhNfs.eGhAppId));

                    // Example: backup '/data/bak/nfs_x' has parent '/data/bak'; with a local nfsIp
                    // and toPath '/DATA/BAK' the row is skipped. With no separator in the path
                    // Math.Max keeps index 0, so the parent is empty.
                    if ((!ComputerHelper.IsLocalHost(nfsIp) || backFilePath.Remove(Math.Max(backFilePath.LastIndexOf(Path.DirectorySeparatorChar), 0)).ToUpper() != toPath.ToUpper()))
                    {
                        // Stops before uploading when the target disk lacks space; later rows are
                        // not processed either.
                        if (!CheckSpaceOnServer(backFilePath, nfsIp, nfsPort, winUser, winUserPwd, toPath))
                        {
                            return false;
                        }

                        // 统一发送命令 20 调用
                        if (!NFSCmd.g_oNFSCmd.UploadFolder(nfsIp, int.Parse(nfsPort), winUser, winUserPwd, backFilePath, toPath, false, 0, ref rw))
                        {
                            this.ShowErrorMessage(NFSCmd.g_oNFSCmd.ErrDesc, "", MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                            return false;
                        }

                        // 更新数据库 20
                        if (m_oRestore.ChangeDBAfterRestoreSystemNFS(appId, nfsIp, nfsPort, winUser, winUserPwd, toPath + backFilePath.Substring(Math.Max(backFilePath.LastIndexOf(Path.DirectorySeparatorChar), 0)))==false)
                        {
                            // The new location is toPath plus the last segment with its leading
                            // separator, e.g. '/srv/nfs' + '/nfs_x'; a failing update ends the
                            // loop with earlier rows already uploaded.
                            this.ShowErrorMessage(m_oRestore.ErrDescription, "", MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the user name and password cells of row r and replaces the password with the value
        /// returned by cNFSServer.EncrpytWinUserPwd.
        /// </summary>
        private void GetWinUserAndPwdFromGrid(int r, ref string winUser, ref string winUserPwd)
        {
            winUser = grdNfs.GetValText(r, (int)CESEnum_GhNfs.eGhWinUser);
            winUserPwd = grdNfs.GetValText(r, (int)CESEnum_GhNfs.eGhWinUserPwdInput);
            var oNfsServer = new cNFSServer();
            winUserPwd = oNfsServer.EncrpytWinUserPwd(winUserPwd);
        }

        // 检查服务器可用磁盘空间
        private bool CheckSpaceOnServer(string filePath, string ip, string port, string winUser, string winUserPwd, string restorePath)
        {

            // The local backup folder's total size is the space required on the server;
            // GetFolderSize throws if the folder does not exist.
            long nLocalSpace = GetFolderSize(filePath);
            string sReply = "";
            XmlDocument oDoc = new XmlDocument();
            // 获取服务器的磁盘分区使用率(不用返回物理内存的使用信息)
            if (!int.TryParse(port, out int iPort))
            {
                // A non-numeric port fails the check without a message.
                return false;
            }
            sReply = NFSCmd.g_oNFSCmd.ListDisk(ip, iPort, winUser, winUserPwd);
            if (string.IsNullOrEmpty(sReply))
            {
                this.ShowErrorMessage(NFSCmd.g_oNFSCmd.ErrDesc, "", ButtonEnum.Ok, Icon.Error);
                return false;
            }
            oDoc.LoadXml(sReply);
            // The disk is chosen by the first two characters of the target path, e.g. 'D:' for
            // 'D:\restore', and looked up as DiskInfoList/disk[@name='D:'] in the ListDisk reply;
            // a target shorter than two characters throws.
            restorePath = restorePath.Substring(0, 2);
            var oRoot = (XmlElement)oDoc.SelectSingleNode("DiskInfoList/disk[@name='" + restorePath + "']");
            // No matching disk entry returns false without a message.
            if (oRoot == null)
            {
                return false;
            }

            // Fails when freeSpace is below the folder size; equal sizes pass.
            if (long.Parse(oRoot.GetAttribute("freeSpace")) < nLocalSpace)
            {
                this.ShowErrorMessage(ResourceControl.GetErrMsg(6607, new string[] { ResourceControl.LoadResString(44478, "服务器空间不足！") }), "", ButtonEnum.Ok, Icon.Error); // 服务器空间不足！
                return false;
            }
            return true;
        }


        // 文件夹大小
        private long GetFolderSize(string path)
        {
            // Sums FileInfo.Length of every file in the folder and, recursively, in every
            // subfolder; an empty folder gives 0.
            long size = 0;
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {
                FileInfo info = new FileInfo(file);
                size = size + info.Length;
            }
            string[] dirs = Directory.GetDirectories(path);
            foreach (string dir in dirs)
            {
                size += GetFolderSize(dir);
            }
            return size;
        }


        #endregion

        /// <summary>
        /// Popup handler for the application grid: column 2 opens a file picker with the DBMS
        /// filter, column 4 a folder picker; other columns and a cancelled dialog leave the cell
        /// unchanged.
        /// </summary>
        public async void GrdPopUp(int r, int c)
        {
            // 2: 备份文件列  4: 还原目标路径列
            if (c == 2)
            {
                string strFilter;
                if (Global.g_oIni.dbmsType == DBMSTypes.MSSQL)
                {
                    strFilter = "*.bak|*.BAK";
                }
                else
                {
                    strFilter = "*.dmp|*.DMP";
                }
                var sPath = await PubHelper.OpenOneFile(Global.MainWnd, strFilter);
                if (string.IsNullOrEmpty(sPath))
                    return;
                grd.SetVal(r, c, sPath);
            }
            else if (c == 4)
            {
                var sPath= await PubHelper.OpenOneFolder(Global.MainWnd);
                if (string.IsNullOrEmpty(sPath))
                    return;
                grd.SetVal(r, c, sPath);
            }
        }

        /// <summary>
        /// Popup handler for the NFS grid: every popup column gets a folder picker, since both the
        /// backup (eGhBakFile) and the target (eGhToPath) are folders; cancelling leaves the cell
        /// unchanged.
        /// </summary>
        public async void GrdNfsPopUp(int r, int c)
        {
            // CESEnum_GhNfs.eGhBakFile
            // CESEnum_GhNfs.eGhToPath
            var sPath= await PubHelper.OpenOneFolder(Global.MainWnd);
            if (string.IsNullOrEmpty(sPath))
                return;
            grdNfs.SetVal(r, c, sPath); ;
        }
    }
}
