/*
 * Edits an existing application's properties. Init loads the record, its linked departments and
 * its icon into AppPropModel. Ok writes the name, double-password flag, an optional new icon and
 * the department links back, then syncs the application database. Init must run before Ok, because
 * it creates m_oEsAppRepo and m_oEsApp, which Ok reuses. AppDeptIds carries the selected
 * department IDs between the two, and the Sync and ChgAppIcon flags decide which optional steps Ok
 * takes.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using MsBox.Avalonia.Enums;
using System.IO; 

namespace DorreRen.ViewModels
{
    /// <summary>
    /// 应用系统属性窗口 ViewModel
    /// </summary>
    public partial class AppPropViewModel : ViewModelBase
    {
        /// <summary>
        /// 是否数据同步
        /// </summary>
        public bool Sync;

        /// <summary>
        /// 是否修改图标
        /// </summary>
        public bool ChgAppIcon;

        /// <summary>
        /// 当前应用系统对象
        /// </summary>
        public cESApplication m_oEsApp;

        /// <summary>
        /// 应用系统 Repo
        /// </summary>
        private ESApplicationRepo m_oEsAppRepo;

        /// <summary>
        /// 属性模型
        /// </summary>
        [ObservableProperty]
        private AppPropModel _AppPropModel = new();

        /// <summary>
        /// Comma-separated department IDs, e.g. "3,7,12". Init fills it and Ok splits it, passing
        /// each part through Convert.ToInt32. A part that is not a whole number sends Ok into its
        /// catch block. An empty value means no department links.
        /// </summary>
        public string AppDeptIds = "";//存储的意思

        public AppPropViewModel()
        {
            // The bundled default icon stays in place unless Init finds a stored icon path for the
            // application.
            AppPropModel.AppIcon = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://DorreRen20/Assets/AppIcon/0.png")));
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="appId"></param>
        public void Init(int appId)
        {
            m_oEsAppRepo = new ESApplicationRepo();
            m_oEsAppRepo.Connect(Global.g_connState, "", "");
            // Directory.GetFiles throws if the images folder beside the executable does not exist.
            string[] jpgFileList = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images"));
            foreach (string theFile in jpgFileList)
            {
                // Path.Combine inserts the platform separator, so only names like images/Icon_5
                // match.
                if (theFile.Contains(Path.Combine("images", "Icon_")))
                {
                    if (File.Exists(theFile))
                    {
                        File.Delete(theFile);
                    }
                }
            }
            m_oEsApp = m_oEsAppRepo.GetOne(appId);
            // On a lookup error the model stays partly filled, and the department and icon steps
            // are skipped.
            if (m_oEsAppRepo.ErrNumber != 0)
            {
                ShowErrorMessage(m_oEsAppRepo.ErrDescription);
                return;
            }
            AppPropModel.AppName = m_oEsApp.AppName;
            AppPropModel.DBName = m_oEsApp.Db;
            AppPropModel.DBPath = m_oEsApp.DbPath;
            AppPropModel.CreTime = m_oEsApp.CreTime.ToString();
            AppPropModel.DoublePwd = m_oEsApp.MultiPwd;
            ESDeptRepo oDeptRepo;
            oDeptRepo = new ESDeptRepo();
            oDeptRepo.Connect(Global.g_connState, "", "");
            List<int> iDeptId;
            // Linked IDs are matched against the full department list, so names follow that list's
            // order. Linked IDs with no matching department are dropped.
            iDeptId = oDeptRepo.GetDeptAppList(m_oEsApp.AppId);
            ESDepts oDepts = oDeptRepo.GetList(-1, "");
            List<ESDept> oDeptList = new List<ESDept>();
            foreach (ESDept oDept in oDepts)
            {
                if (iDeptId.Contains(oDept.Id))
                {
                    ESDept dept = new ESDept();
                    dept.Id = oDept.Id;
                    dept.Name = oDept.Name;
                    oDeptList.Add(dept);
                }
            }

            // Both strings come from the same filtered list, so the Nth ID pairs with the Nth
            // name. With no linked departments, both are empty.
            AppDeptIds = string.Join(",", oDeptList.Select(o => o.Id).ToArray());
            AppPropModel.DeptNames = string.Join(",", oDeptList.Select(o => o.Name).ToArray());

            if (!string.IsNullOrWhiteSpace(m_oEsApp.Icon))
            {
                // The stored Icon value is used directly as a file path.
                using (FileStream fileStream = new FileStream(m_oEsApp.Icon, FileMode.Open, FileAccess.Read))
                {
                    AppPropModel.AppIcon = new Bitmap(fileStream);
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// 用户相关应用系统
        /// </summary>
        [RelayCommand]
        private void AppDept()
        {
            SendWinMessageOpenFrom(typeof(Views.frm_DeptSel), null);
        }

        /// <summary>
        /// 确定
        /// </summary>
        [RelayCommand]
        internal async Task<bool> Ok()
        {
            try
            {
                // Validation and the uniqueness check both run before any database write, so a
                // rejected name leaves the record unchanged.
                if (!Valid()) return false;
                m_oEsApp.AppName = AppPropModel.AppName.Trim();
                m_oEsApp.MultiPwd = AppPropModel.DoublePwd;
                // The icon file is named after the application ID, e.g. images/Icon_42 for AppId
                // 42. It is written only when ChgAppIcon is set; otherwise the stored Icon path is
                // kept.
                string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "Icon_" + m_oEsApp.AppId.ToString());
                if (ChgAppIcon)
                {
                    AppPropModel.AppIcon.Save(fileName);
                    m_oEsApp.Icon = fileName;
                }
                string strName = "";
                if (!m_oEsAppRepo.CheckUnique(ref strName, m_oEsApp))
                {
                    ShowErrorMessage(m_oEsAppRepo.ErrDescription);
                    return false;
                }
                if (!m_oEsAppRepo.Update(m_oEsApp))
                {
                    ShowErrorMessage(m_oEsAppRepo.ErrDescription);
                    return false;
                }

                ESDeptRepo oDeptrepo = new ESDeptRepo();
                oDeptrepo.Connect(Global.g_connState, "", "");
                // Links are replaced, not merged: every existing link for this application is
                // removed, then one is saved per ID.
                oDeptrepo.DelDeptApp(m_oEsApp.AppId);
                if (!string.IsNullOrWhiteSpace(AppDeptIds))
                {
                    string[] deptIdArr = AppDeptIds.Split(',');
                    foreach (var deptId in deptIdArr)
                    {
                        oDeptrepo.SaveDeptApp(Convert.ToInt32(deptId), m_oEsApp.AppId);
                    }
                }

                string[] jpgFileList1 = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images"));
                foreach (string theFile in jpgFileList1)
                {
                    if (theFile.Contains(Path.Combine("images", "Icon_")))
                    {
                        if (File.Exists(theFile))
                        {
                            File.Delete(theFile);
                        }
                    }
                }
                // When Sync is set, the head-office record is copied into the application's own
                // database, named by Db.
                if (Sync)
                {
                    ESHomeRepo oHomeRepo = new ESHomeRepo();
                    oHomeRepo.Connect(Global.g_connState, "", "");
                    ESHome oHome = oHomeRepo.GetOne(true, false);
                    oHomeRepo.SyncGlobalToApp(oHome, m_oEsApp.Db);
                }
                if (!string.IsNullOrWhiteSpace(AppDeptIds))
                {
                    // The selected departments and their users are pushed into the application
                    // database using the same comma-separated string.
                    oDeptrepo.SyncGlobalDeptAndUser(AppDeptIds, m_oEsApp.Db);
                }
                SendWinMessageOk(ResourceControl.LoadResString(53317, "成功修改应用系统属性"));
                return true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

        /// <summary>
        /// 验证
        /// </summary>
        /// <returns></returns>
        private bool Valid()
        {
            // A null or empty name is rejected with a localized message.
            if (string.IsNullOrEmpty(AppPropModel.AppName))
            {
                ShowErrorMessage(ResourceControl.LoadResString(53309, "应用系统的名称不能为空"));
                return false;
            }
            return true;
        }
    }
}
