/*
 * Relay commands for the main window that manage the department tree, import and export
 * departments and users through CSV, keep a per-login default department, show server state, and
 * start or stop services. Most commands either pass work to the window as a message tagged with a
 * CESEnumProp value through SendWinMessage, or read and rewrite rows of the shared grid grd.
 * Department commands work against g_CurrentDept and g_ListDepts, so NewDept and DeptProp do
 * nothing unless a department is selected. ImportDept ends by calling Sync. Refresh repaints grd
 * as a service status table whose first column holds a fixed service number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia.Enums;


namespace DorreRen.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {

        /// <summary>
        /// Posts an eSync message with no department payload. ImportDept calls this once its import
        /// attempt finishes, unless the picker was cancelled or the file was missing.
        /// </summary>
        [RelayCommand]
        void Sync()
        {

            SendWinMessage<cDept>(CESEnumProp.eSync);
        }
        [RelayCommand]
        void GlobalInfo()
        {
            SendWinMessage("", CESEnumProp.eGlobalInfo);
        }
        /// <summary>
        /// Builds the new department from the selected one and hands it to the window as an
        /// eNewDept message; with nothing selected the command does nothing.
        /// </summary>
        [RelayCommand]
        void NewDept()
        {

            if (g_CurrentDept == null) return;
            cDept oDept = new cDept();
            oDept.NewDept(g_CurrentDept);
            SendWinMessage<cDept>(CESEnumProp.eNewDept, oDept);

        }
        [RelayCommand]
        void Order()
        {
            // Keyed by Orderid, so two departments with the same Orderid make Add throw before the
            // order message is sent.
            SortedDictionary<long, cDept> lDic = new SortedDictionary<long, cDept>();
            foreach (cDept oItem in g_ListDepts)
            {
                lDic.Add(oItem.Orderid, oItem);
            }
            SendWinMessageOk("order");
            // After the order step this selects the parent of the current department, or the
            // department itself when it is top level (ParentId 0).
            if (g_CurrentDept != null && g_CurrentDept.ParentId != 0)
            {
                SelectDeptFromId(g_CurrentDept.ParentId);
            }
            else if (g_CurrentDept != null)
            {
                SelectDeptFromId(g_CurrentDept.ID);
            }
            // Set new display name.
            for (int i = 0; i < grd.RowCount; i++)
            {
                ((cDept)grd.GetRowData(i)).SetParent(g_ListDepts.TryGet(((cDept)grd.GetRowData(i)).ParentId));
                // SetParent runs first so that getCells builds the row from the refreshed parent
                // link found by ParentId in g_ListDepts.
                grd.SetRow(i, ((cDept)grd.GetRowData(i)).getCells());
            }

        }
        [RelayCommand]
        async Task ImportDept()
        {

            #region "导入"
            // Only .csv files are offered, and the dialog title comes from a resource string.
            FilePickerOpenOptions opt = new FilePickerOpenOptions() { Title = ResourceControl.LoadResString("52705", "") /*
                导入需要从csv格式的数据模板中读取。是否继续？
            */, FileTypeFilter = new List<FilePickerFileType>() { new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } } };


            var folders = await m_oTopLevel.StorageProvider.OpenFilePickerAsync(opt);
            opt.AllowMultiple = false;
            // The picker returns an empty list when the user cancels, which ends the command
            // without calling Sync.
            if (folders.Count == 0)
            {return; }
            {
                // Only the first picked file is used.
                string sFileName = folders[0].Path.LocalPath;
                if (System.IO.File.Exists(sFileName) == false)
                {
                    Global.ShowErrorMessage(ResourceControl.LoadResString("52704", "") /*导入时，文件路径非法。无法导入。
                    */);
                    return;
                }
                {
                    // The user-side import runs first. The grid is reloaded from the same file
                    // only when it reports ErrNumber 0; otherwise the error text is shown and the
                    // local list is left as it was.
                    cExecuteResult oExecuteResult = Global.g_oUser.ImportDept(sFileName);
                    if (oExecuteResult.ErrNumber != 0)
                    {
                        Global.ShowErrorMessage(oExecuteResult.ErrDescription);
                    }
                    else
                    {
                        // Reloads grd from the CSV using the department table's visible columns,
                        // then rebuilds g_ListDepts from the grid rows.
                        grd.ImportFromFile(sFileName, Global.g_ListCols[(int)CESEnum_TableID.eTabDepts].GetShowCols());
                        SendWinMessage(m_oCurrentDept, CESEnumProp.eNoChange);
                        g_ListDepts.Clear();

                        for (int i = 0; i < grd.RowCount; i++)
                        {
                            cDept oDept = (cDept)grd.GetRowData(i);
                            // HasChild is recomputed for each row from the parent links in the
                            // grid.
                            oDept.HasChild = grd.HasChild(oDept.ID);
                            // Rows with an empty name or kind are dropped, and i-- makes the loop
                            // look again at the same index, which now holds the next row. Example:
                            // with rows A, B (empty name), C, deleting B at i=1 moves C to index
                            // 1, and i-- followed by i++ revisits index 1.
                            if (grd.GetCellMergeValue(i, grd.ColumnIndex("name")) == "" || grd.GetCellMergeValue(i, grd.ColumnIndex("kind")) == "")
                            {
                                grd.DeleteRow(i--);
                            }

                            else g_ListDepts.Add(oDept);
                        }
                        // Passes Global.g_ListDepts and the original column names of grd to the
                        // data repository.
                        m_oSynDataRespostory.ImportDepts(Global.g_ListDepts, grd.Columns.Cells.Select(x => x.OrgName).ToList());
                    }
                }


            }
            #endregion
            Sync();

        }
        [RelayCommand]
        async Task ImportUser()
        {

            #region "导入"
            // The import column map is built once and kept in Global.g_ListImportCols. Each entry
            // pairs a CSV header with the field key read later, such as dept for the department
            // column.
            if (Global.g_ListImportCols.Count == 0)
            {
                Global.g_ListImportCols.Add(new cESField("部门", "dept", 60, "DEPT"));
                Global.g_ListImportCols.Add(new cESField("显示名", "name", 60, "NAME"));
                Global.g_ListImportCols.Add(new cESField("E-mail", "email", 60, "EMAIL"));
                Global.g_ListImportCols.Add(new cESField("電話号码", "tel", 60, "TEL"));
                Global.g_ListImportCols.Add(new cESField("携帯電話", "mobile", 60, "MOBILE"));
                Global.g_ListImportCols.Add(new cESField("FAX", "fax", 60, "FAX"));
                Global.g_ListImportCols.Add(new cESField("役職", "post", 60, "POST"));
                Global.g_ListImportCols.Add(new cESField("備考", "desc", 60, "DESCRIPTION"));
                Global.g_ListImportCols.Add(new cESField("手机（包含地区号）", "smsNumber", 60, "SMS_NUMBER"));
            }
            FilePickerOpenOptions opt = new FilePickerOpenOptions() { Title = ResourceControl.LoadResString("52705", ""), FileTypeFilter = new List<FilePickerFileType>() { new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } } };


            var folders = await m_oTopLevel.StorageProvider.OpenFilePickerAsync(opt);
            opt.AllowMultiple = false;
            // A cancelled picker ends the command before any file is read.
            if (folders.Count == 0)    {       return; }     

            {

                string sFileName = folders[0].Path.LocalPath;
                if (System.IO.File.Exists(sFileName) == false)
                {

                    Global.ShowErrorMessage(ResourceControl.LoadResString("52710", "") /*导入文件不存在。确认要导入的文件是否存在以及文件路径。
                            */);
                    return;
                }

                #region "导入用户时从部门名称加载相应 ID"
                //load from name to ID
                var oUserImportGrid = new UC_DataGrid();
                // The CSV is loaded into a grid that is never shown, so department names can be
                // rewritten before the user import.
                oUserImportGrid.ImportFromFile(sFileName, Global.g_ListImportCols);
                // Maps each department name to every ID that carries it, in g_ListDepts order, so
                // that duplicate names can be detected.
                SortedDictionary<string, List<long>> DeptDic = new SortedDictionary<string, List<long>>();
                foreach (cDept oDept in Global.g_ListDepts)
                {
                    if (!DeptDic.ContainsKey(oDept.Name))
                    {
                        DeptDic.Add(oDept.Name, new List<long>());
                    }
                    DeptDic[oDept.Name].Add(oDept.ID);
                }
                for (int i = 0; i < oUserImportGrid.RowCount; i++)
                {
                    string sName = oUserImportGrid.GetValText(i, "dept");
                    // A name with no match is reported with its 1-based row number and skipped,
                    // which leaves the name in that row's dept cell.
                    if (!DeptDic.ContainsKey(sName))
                    {
                        MessageBox.Show(String.Format(String.Format(ResourceControl.LoadResString("52706", "") /*数据源第{0}行使用的部门名称，{1}，在系统内没有检索到。该数据被忽略。
                            */, i + 1, sName)));
                        continue;
                    }
                    // With several matches, a warning is shown and the last ID in list order is
                    // used. Example: two departments named Sales with IDs 12 and 40 give 40.
                    if (DeptDic[sName].Count > 1)
                    {
                        MessageBox.Show(String.Format(String.Format(ResourceControl.LoadResString("52707", "") /*数据源第{0}行使用的部门名称在系统内有超过1个以上的部门记录。不能区分使用该记录。无论如何强制使用则应用给最后一个检索到记录。
                            */, i + 1)));
                    }
                    // Replaces the name in the dept cell with the chosen ID as text.
                    oUserImportGrid.SetRow(i, new object[] { Convert.ToString(DeptDic[sName][DeptDic[sName].Count - 1]) }, "dept");
                }

                #endregion
                // Imports from the FilePath of the hidden grid; on success the current department
                // is selected again.
                cExecuteResult oExecuteResult = Global.g_oUser.ImportUser(oUserImportGrid.FilePath);
                if (oExecuteResult.ErrNumber != 0)
                {
                    ShowErrorMessage(oExecuteResult.ErrDescription);
                }
                else
                {
                    SelectDept(m_oCurrentDept);
                }
            }
            #endregion
        }
        [RelayCommand]
        void ExportDept()
        {
            // Both export commands first lay out grd with the table's column set, then put the
            // grid itself in the message to the window.
            Global.g_ListCols[(int)CESEnum_TableID.eTabDepts].ShowInGrid(grd);
            SendWinMessage<UC_DataGrid>(CESEnumProp.eExportDept, grd);
        }
        [RelayCommand]
        void ExportUser()
        {
            Global.g_ListCols[(int)CESEnum_TableID.eTabEmployees].ShowInGrid(grd);
            SendWinMessage<UC_DataGrid>(CESEnumProp.eExportUser, grd);
        }
        [RelayCommand]
        void DeptProp()
        {
            // Sends the selected department for editing as eUpdateDept.
            if (g_CurrentDept == null) return;
            SendWinMessage<cDept>(CESEnumProp.eUpdateDept, g_CurrentDept);
        }

        [RelayCommand]
        void Edit()
        {
            if (grd.RowCount == 0) return;
            // The command needs a row inside the grid's range; CurrentRowIndex is -1 when nothing
            // is selected.
            if (grd.CurrentRowIndex == -1 || grd.CurrentRowIndex >= grd.RowCount) return;
            // The employee is fetched by the value in the current row's user column.
            cEmployee oEmp = m_oSynDataRespostory.GetEmployee(grd.GetRowDataFromName("user"));
            // The branch is chosen by the user type of g_CurrentEmployee, not of oEmp. Only
            // eNormalUser opens the edit message; other types do nothing.
            switch (g_CurrentEmployee.m_lUserType)
            {
                case CESEnum_UserType.eNormalUser:
                    {
                        SendWinMessage<cEmployee>(CESEnumProp.eUpdateEmp, oEmp);
                        break;
                    }
            }
        }
        #region "默认部门管理"
        [RelayCommand]
        void Default()
        {
            // The dept cell of the current row becomes the default for the logged-in user.
            string oValue = grd.GetValText(grd.CurrentRowIndex, grd.ColumnIndex("dept"));
            // The registry value decodeId leads to the per-login dictionary; when it is empty,
            // nothing is saved.
            string _dValue = Global.ReadRegistValueString(StrConst._opBaseRegStr + @"\" + StrConst._DefaultDeptStr, "decodeId");
            if (_dValue.Length > 0)
            {
                // Global.Encode turns that value into the key used for both the dictionary read
                // and the write.
                string oKey = Global.Encode(_dValue);
                SortedDictionary<string, string> _dic;
                _dic = Global.ReadRegistValueDic(oKey);
                // Works as an upsert by login name: an existing entry is overwritten, otherwise
                // one is added, and the whole dictionary is then written back.
                if (_dic.ContainsKey(Global.g_oUser.loginInfo.loginName))
                {
                    _dic[Global.g_oUser.loginInfo.loginName] = oValue;
                }
                else
                {
                    _dic.Add(Global.g_oUser.loginInfo.loginName, oValue);
                }
                Global.WriteRegistDic(oKey, _dic);
            }
        }


        #endregion

        [RelayCommand]
        private void DBCheck()
        {
            try
            {
                // Runs the database check with an empty Rect and null. Any exception is shown as a
                // message instead of ending the command.
                Global.CheckDB(new Avalonia.Rect(), null);

            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message, "");
            }
        }
        [RelayCommand]
        void ShowServerLog()
        {
            // Builds a read-only two-column grid from the server log file. Nothing is read when
            // File_ServerLog is empty or the file does not exist.
            var _grd = new UC_DataGrid();
            _grd.ReadOnly = true;
            _grd.AddCol(ResourceControl.LoadResString(52911, ""));
            _grd.AddCol(ResourceControl.LoadResString(52914, ""));
            string _sFn = Global.File_ServerLog;
            if (_sFn.Length > 0)
            {
                if (System.IO.File.Exists(_sFn))
                {
                    var _arrLogs = System.IO.File.ReadAllLines(Global.File_ServerLog);
                    if (_arrLogs.Length > 0)
                    {
                        for (int i = 0; i < _arrLogs.Length; i++)
                        {
                            // Only lines with exactly five comma-separated fields are shown, and
                            // each one goes to the row matching its line index.
                            string[] seData = _arrLogs[i].Split(',');
                            string _sDesc;
                            if (seData.Length == 5)
                            {
                                // Both resource templates carry {0} and {1}. Field 1 without its
                                // E: prefix fills {0}, field 2 without Q: fills {1}, and fields 0,
                                // 3 and 4 are appended. The first column is field 0 without vs=;
                                // for example vs=2 shows as 2.
                                _sDesc = ResourceControl.LoadResString(52930, "开:{0}") + "/" + ResourceControl.LoadResString(52931, "关:{1}") + "/" + seData[0] + seData[3] + ":" + seData[4];
                                _sDesc = String.Format(_sDesc, seData[1].Replace("E:", ""), seData[2].Replace("Q:", ""));
                                _grd.SetRow(i, new object[] { seData[0].Replace("vs=", ""), _sDesc });
                            }
                        }
                    }
                }
            }
        }
        [RelayCommand]
        void Refresh()
        {
            // Setting this to true shows every optional service row even when the service is not
            // installed.
            bool isDebug = false;
            // The selected row is remembered so it can be restored after the rows are rewritten.
            int iRowIndex = grd.CurrentRowIndex;
            // The whole body is dispatched to the UI thread, so the grid writes and the repository
            // and service calls inside it all run there.
            Task.Run(async () => await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ESSysSettingRepo _oRepo = new ESSysSettingRepo();
                _oRepo.Connect(Global.g_connState, "", "");
                // Each setting is fetched only while Global still holds null, so later refreshes
                // reuse the cached objects.
                if (Global.g_oImSetting == null)
                {
                    Global.g_oImSetting = _oRepo.GetIm();
                }
                if (Global.g_oShareDocSetting == null)
                {
                    Global.g_oShareDocSetting = _oRepo.GetShareDocSetting();
                }
                if (Global.g_oAiSetting == null)
                {
                    Global.g_oAiSetting = _oRepo.GetAiSetting();
                }
                // r is the next grid row. Each shown service takes the next row while its first
                // value stays a fixed service number, so rows come in the order 1, 5, 6, 2, 3, 7,
                // 4, 8, 9, 10, 11, with gaps where rows are skipped.
                int r = 0;
                // Without a share-doc setting, the row for service number 1 is skipped and the
                // repository error is shown.
                if (Global.g_oShareDocSetting == null)
                {
                    ShowErrorMessage(_oRepo.ErrDescription);
                }
                else
                {
                    grd.SetRow(r, new object[] { 1, ResourceControl.LoadResString(52733, ""),
                        "-",
                        Service.CheckServiceRunning("ES_Server")? ResourceControl.LoadResString(52779, ""):ResourceControl.LoadResString(52782, "")
                    });
                    r++;
                }
                grd.SetRow(r, new object[] { 5, ResourceControl.LoadResString(52836, ""), //设置操作记录保留时间（天）
                    "-",
                    "-"
                });
                r++;
                grd.SetRow(r, new object[] { 6, ResourceControl.LoadResString(52837, ""), //操作间隔
                    "-",
                    "-"
                });
                r++;
                // Service numbers 2, 3 and 7 appear only when the login's feature value is
                // positive; numbers 9, 10 and 11 have the same check further down.
                if (Global.g_connState.loginInfo.feature > 0)  //商业版
                {

                    RenteRelSettingRepo _oSmsRepo = new RenteRelSettingRepo();
                    _oSmsRepo.Connect(Global.g_connState, "", "");
                    ESSmtpSetting _oSmtpSetting = new ESSmtpSetting();
                    cRenteRelSetting _oSmsSetting = new cRenteRelSetting();
                    _oSmsSetting = _oSmsRepo.GetOne();
                    _oSmtpSetting = _oRepo.GetSmtp();
                    // The SMS and SMTP rows show whether each one is switched on; only the SMS row
                    // also shows a running state.
                    grd.SetRow(r, new object[] { 2, ResourceControl.LoadResString(52776, ""),
                    _oSmsSetting.IfUse? ResourceControl.LoadResString(52780, "") :ResourceControl.LoadResString(52781, ""),
                    Service.CheckServiceRunning("ES_SMCServer")? ResourceControl.LoadResString(52779, ""):ResourceControl.LoadResString(52782, "") //开启/未开启/运行/停止
                });
                    r++;
                    grd.SetRow(r, new object[] { 3, ResourceControl.LoadResString(52777, ""), //SMTP服务
                       _oSmtpSetting.UseSmtp?ResourceControl.LoadResString(52780, ""):ResourceControl.LoadResString(52781, ""),
                    "-"
                });
                    r++;

                    // Optional services get a row only when Service.CheckServiceExists reports
                    // them.
                    if (Service.CheckServiceExists("ES_NFS_Server") || isDebug)
                    {
                        grd.SetRow(r, new object[] { 7, ResourceControl.LoadResString(52863, "网盘服务"), //NFS服务
                    "-",
                    Service.CheckServiceRunning("ES_NFS_Server")? ResourceControl.LoadResString(52779, ""):ResourceControl.LoadResString(52782, "") //开启/未开启/运行/停止
                });
                        r++;
                    }
                }
                if (Service.CheckServiceExists("ES_Im_Server") || isDebug)
                {
                    grd.SetRow(r, new object[] { 4, ResourceControl.LoadResString(52778, ""), //即时通讯服务
                        Global.UseImServer()?ResourceControl.LoadResString(52780, ""):ResourceControl.LoadResString(52781, ""),
                        Service.CheckServiceRunning("ES_Im_Server")? ResourceControl.LoadResString(52779, ""):ResourceControl.LoadResString(52782, "")//开启/未开启/运行/停止
                    });
                    r++;
                }
                if (Service.CheckServiceExists("ES_ShareDoc_Server") || isDebug)
                {
                    grd.SetRow(r, new object[] { 8, ResourceControl.LoadResString(52860, "共享文档服务"), //共享文档服务
                        Global.UseShareDocServer()?ResourceControl.LoadResString(52780, "已开启"):ResourceControl.LoadResString(52781, "未开启"), //开启/未开启/运行/停止
                        Service.CheckServiceRunning("ES_ShareDoc_Server")? ResourceControl.LoadResString(52779, "运行"):ResourceControl.LoadResString(52782, "停止")//开启/未开启/运行/停止
                    }); r++;
                }
                if (Global.g_connState.loginInfo.feature > 0)  //商业版
                {
                // The AI row needs both AI services to exist. It shows as running only when both
                // of them and ES_nginx are running.
                if ((Service.CheckServiceExists("ES_AIServer") && Service.CheckServiceExists("ES_AIMsgServer")) || isDebug)
                {
                    grd.SetRow(r, new object[] { 9, ResourceControl.LoadResString(87307, "AI助手"), //AI助手服务
                        Global.UseAIServer()?ResourceControl.LoadResString(52780, "已开启"):ResourceControl.LoadResString(52781, "未开启"), //开启/未开启/运行/停止
                        Service.CheckServiceRunning("ES_AIServer")&&Service.CheckServiceRunning("ES_AIMsgServer")&&Service.CheckServiceRunning("ES_nginx")? ResourceControl.LoadResString(52779, "运行"):ResourceControl.LoadResString(52782, "停止")//开启/未开启/运行/停止
                    }); r++;
                }

                    if (Service.CheckServiceExists("ESWeb") || isDebug)
                    {
                        grd.SetRow(r, new object[] { 10, ResourceControl.LoadResString("87325", "ESWeb服务"), //ESWeb服务
                    "-",
                    Service.CheckServiceRunning("ESWeb")? ResourceControl.LoadResString(52779, ""):ResourceControl.LoadResString(52782, "") //开启/未开启/运行/停止
                });
                        r++;
                    }
                    if (Service.CheckServiceExists("ESBI") || isDebug)
                    {
                        grd.SetRow(r, new object[] { 11, ResourceControl.LoadResString("87326", "ESBI服务"), //ESBI服务
                    "-",
                    Service.CheckServiceRunning("ESBI")? ResourceControl.LoadResString(52779, ""):ResourceControl.LoadResString(52782, "") //开启/未开启/运行/停止
                });
                        r++;
                    }
                }
                // The saved selection is restored only when that index still exists after the
                // rewrite.
                if (iRowIndex != -1 && iRowIndex < grd.RowCount)
                {
                    grd.CurrentRowIndex = iRowIndex;
                }
            }));
        }

        /// <summary>
        /// Stops the named service on a thread-pool task. Service number 1 also stops ES_Im_Server
        /// and ES_Sync_Server, and ES_AIServer also stops ES_AIMsgServer and ES_nginx. An exception
        /// skips the remaining stops and is shown as a message.
        /// </summary>
        Task StopService(string serviceName, int serviceNo)
        {
            return Task.Run(async () =>
            {
                try
                {
                    Service.Stop(serviceName);
                    if (serviceNo == 1)
                    {
                        Service.Stop("ES_Im_Server");
                    }
                    if (serviceNo == 1)
                    {
                        Service.Stop("ES_Sync_Server");
                    }
                    if (serviceName == "ES_AIServer")
                    {
                        Service.Stop("ES_AIMsgServer");
                        Service.Stop("ES_nginx");
                    }
                }
                catch (Exception eX)
                {
                    ShowErrorMessage(eX.Message, "");
                }
            });
        }

        /// <summary>
        /// Starts the named service first, then its companions. For number 1 it starts the IM
        /// server only when Global.UseImServer is on, then the sync server; for ES_AIServer it
        /// starts ES_AIMsgServer and ES_nginx. The first exception ends the sequence and is shown.
        /// </summary>
        Task StartService(string serviceName, int serviceNo)
        {
            return Task.Run(async () =>
            {
                try
                {
                    Service.Start(serviceName, true);
                    if (serviceNo == 1 && Global.UseImServer())
                    {
                        Service.Start("ES_Im_Server", true);
                    }
                    if (serviceNo == 1)
                    {
                        Service.Start("ES_Sync_Server", false);
                    }
                    if (serviceName == "ES_AIServer") //启动AI小程序
                    {
                        Service.Start("ES_AIMsgServer", true);
                        Service.Start("ES_nginx", true);
                    }
                }
                catch (Exception eX)
                {
                    ShowErrorMessage(eX.Message, "");
                }
            });
        }

    }

}
