/*
 * Edits or creates one department. Init loads either the department being edited or the parent of
 * a new one into DeptModel. Ok validates the form, fills an ESDept, checks uniqueness, saves it
 * and syncs global department data. Init must run before Ok, because it creates the repository and
 * sets m_iDeptId, m_iSuperId and m_oDept, which Ok relies on. A zero department id means add mode,
 * and the parent id is held in m_iSuperId so it can be changed through SuperId before saving.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorreRen.ViewModels
{
    /// <summary>
    /// 部门编辑ViewModel
    /// </summary>
    public partial class DeptViewModel:ViewModelBase
    {
        /// <summary>
        /// 外部参数 部门ID
        /// </summary>
        private int m_iDeptId;

        /// <summary>
        /// 部门ID
        /// </summary>
        public int DeptId
        {
            get { return m_iDeptId; }
        }
        /// <summary>
        /// 外部参数 上级部门ID
        /// </summary>
        private int m_iSuperId;

        /// <summary>
        /// 上级部门ID
        /// </summary>
        public int SuperId
        {
            get { return m_iSuperId; }
            // Setting the parent only changes the id that Ok writes into the department;
            // DeptModel.SuperName is not updated here.
            set 
            {
                m_iSuperId = value;
            }
        }

        /// <summary>
        /// 待编辑的对象
        /// </summary>
        private ESDept m_oDept;

        /// <summary>
        /// 部门Repository
        /// </summary>
        private ESDeptRepo m_oDeptRepo;

        /// <summary>
        /// Generates an observable DeptModel property for the form; Init fills it and Ok reads No,
        /// Name and BranchChecked from it.
        /// </summary>
        [ObservableProperty]
        private Models.DeptModel _DeptModel = new Models.DeptModel();

        public DeptViewModel() : base()
        {

        }

        /// <summary>
        /// 初始化窗口界面
        /// </summary>
        /// <returns></returns>
        public bool Init(int deptId,int superId)
        {
            try
            {
                this.m_iDeptId = deptId;
                this.m_iSuperId = superId;

                m_oDeptRepo = new ESDeptRepo();
                // The repository is created and connected once per Init, then reused by Ok for the
                // uniqueness check, the save and the sync.
                m_oDeptRepo.Connect(Public.Global.g_connState);
                //编辑
                if (m_iDeptId != 0)
                {
                    m_oDept = m_oDeptRepo.GetOne(m_iDeptId,false);
                    if (m_oDept == null)
                    {
                        ShowErrorMessage(m_oDeptRepo.ErrDescription);
                        return false;
                    }
                    this.DeptModel.No = m_oDept.No;
                    this.DeptModel.Name = m_oDept.Name;
                    this.DeptModel.BranchChecked = m_oDept.IsOrg;
                    this.DeptModel.SuperName = m_oDept.SuperFullName;
                    // In edit mode the stored parent replaces the superId argument, so the
                    // existing parent is saved unless SuperId is set afterwards.
                    this.m_iSuperId = m_oDept.SuperId;
                }
                //增加
                else if (m_iSuperId != 0)
                {
                    // In add mode m_oDept briefly holds the parent department only to show its
                    // name; Ok replaces it with a new ESDept before saving.
                    m_oDept = m_oDeptRepo.GetOne(m_iSuperId, false);
                    this.DeptModel.SuperName = m_oDept.Name;
                }
                return true;
            }
            catch (Exception excep)
            {
                ShowErrorMessage(excep.Message);
                return false;
            }
        }

        #region  Command

        [RelayCommand]
        private void Super()
        {
            SendWinMessageOpenFrom(typeof(Views.frm_DeptSel));
        }

        /// <summary>
        /// 确定
        /// </summary>
        [RelayCommand]
        internal void Ok()
        {
            try
            {
                if (!Valid())
                {
                    return;
                }
                //增加
                if(m_iDeptId == 0)
                {
                    m_oDept = new ESDept();
                    m_oDept.Id = 0;
                }
                // The old parent, name and path are captured before the fields are overwritten so
                // SyncGlobalDept can compare them with the new values; a null or blank path is
                // passed on as an empty string.
                int iOldSuperId = m_oDept.SuperId;
                string sOldDeptName = m_oDept.Name;
                string sOldPath = string.IsNullOrWhiteSpace(m_oDept.Path)? "":m_oDept.Path;

                m_oDept.No = DeptModel.No.Trim();
                m_oDept.Name = DeptModel.Name.Trim();
                m_oDept.SuperId = m_iSuperId;
                m_oDept.IsOrg = DeptModel.BranchChecked;
                //唯一性检测
                string sErrMsg = "";
                if (!m_oDeptRepo.CheckUnique(m_oDept, ref sErrMsg))
                {
                    ShowErrorMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(51114, "保存部门信息失败，@"),
                        new string[] { sErrMsg }));
                    return;
                }
                if (!m_oDeptRepo.Save(m_oDept))
                {
                    ShowErrorMessage(m_oDeptRepo.ErrDescription);
                    return;
                }

                // The object held by the repository after Save replaces the local one, and the
                // sync step receives that object.
                m_oDept = (ESDept)m_oDeptRepo.MyObj;
                //数据同步处理
                m_oDeptRepo.SyncGlobalDept(m_oDept, iOldSuperId, sOldDeptName, sOldPath, (m_iDeptId == 0));

                SendWinMessageOk();
            }
            catch (Exception excep)
            {
                ShowErrorMessage(excep.Message);
            }
        }

        /// <summary>
        /// Returns true when s contains any listed character. For example, "A&amp;B" gives
        /// IndexOfAny 1 and true, while "Sales" gives -1 and false.
        /// </summary>
        private bool HasSpecialChar(string s)
        {
            char[] specs = new char[] { ',', '!', '@', '#', '$', '%', '^', '&', '*', '|', '?' };
            int iPos = s.IndexOfAny(specs);
            return iPos >= 0;
        }

        /// <summary>
        /// 数据检测
        /// </summary>
        /// <returns></returns>
        private bool Valid()
        {
            try
            {
                // Both the number and the name must be non-blank after trimming; an exception
                // here, such as from a null value, is shown by the catch block and also returns
                // false.
                if (string.IsNullOrWhiteSpace(DeptModel.No.Trim()) || string.IsNullOrWhiteSpace(DeptModel.Name.Trim()))
                {
                    ShowErrorMessage(ResourceControl.LoadResString(51113, "参数不完整，未指定部门编号或部门名称。"));
                    return false;
                }

                // The same character check applies to both the number and the name, though the
                // message refers only to the name.
                if (HasSpecialChar(DeptModel.Name.Trim()) || HasSpecialChar(DeptModel.No.Trim()))
                {
                    //部门名称中不能含有特殊字符。
                    ShowErrorMessage(ResourceControl.LoadResString(51116, "部门名称中不能含有特殊字符。"));
                    return false;
                }
                return true;
            }
            catch (Exception excep)
            {
                ShowErrorMessage(excep.Message);
                return false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
        #endregion
    }
}
