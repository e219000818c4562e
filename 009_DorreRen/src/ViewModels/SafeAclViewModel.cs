/*
 * Loads the global access-control rule and the full user list into a SafeAclModel for editing,
 * then writes a rebuilt rule back when the user confirms. The constructor runs Init, which fills
 * the two department combo lists before reading the rule, because stored department settings are
 * used as indexes into those lists. Init keeps the ESGlobalSafeRepo it connected so Ok can save
 * through the same object. Three comma-separated id lists are turned into matching name lists by
 * scanning every user. Ok writes each id list back only when its checkbox is ticked, and an empty
 * string otherwise.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using DorreRen.Public;
using DorreRen.Models;
using Avalonia.VisualTree;
using Avalonia.Controls;
using static NPOI.HSSF.Util.HSSFColor;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Dto;

namespace DorreRen.ViewModels
{
    public partial class SafeAclViewModel : ViewModelBase
    {

        /// <summary>
        /// Created in Init and reused by Ok for SetAclRule; it is assigned before the rule is read,
        /// so it exists even when loading failed.
        /// </summary>
        private ESGlobalSafeRepo? m_oGlobalSafe;
        /// <summary>
        /// All users from ESUserRepo.GetAll, used only to map stored ids to display names.
        /// </summary>
        private ESUsers m_oDesignUsers;

        [ObservableProperty]
        SafeAclModel? _SafeAclModel = new SafeAclModel();

        public SafeAclViewModel()
        {
            Init();
        }

        private void Init()
        {
            // Must run before the rule is applied, because the selected department items below are
            // looked up by index in the lists this fills.
            InitCbo();

            m_oGlobalSafe = new ESGlobalSafeRepo();
            m_oGlobalSafe.Connect(Global.g_connState, "", "");
            CESType_AclRule oAclRule = m_oGlobalSafe.GetAclRule();
            // On a failed read the error is shown and the model keeps its defaults; the user list
            // is not loaded either.
            if (oAclRule == null)
            {
                ShowErrorMessage(m_oGlobalSafe.ErrDescription);
                return;
            }
            // RWScope 0 means no read/write restriction; 1 enables the department and role
            // settings, which are only read in that case.
            SafeAclModel.RWTypeAll = oAclRule.RWScope == 0 ? true : false;
            if (oAclRule.RWScope == 1)
            {
                // RWDeptSet is used directly as a list index, so it must be 0 to 2; entries were
                // added with keys 0, 1, 2 in that order, so the index equals the key that Ok later
                // parses back.
                SafeAclModel.RWDeptSelected = SafeAclModel.RWDeptList[oAclRule.RWDeptSet];
                SafeAclModel.RWRole = oAclRule.RWRoleSet == 1 ? true : false;
            }

            SafeAclModel.HasDesignAuth = oAclRule.RWHasDesignAuth;

            int lRet = oAclRule.DgnScope;
            // Exactly one of the three radio flags is set from DgnScope; any other value leaves
            // all three false.
            switch (lRet)
            {
                case 0:
                    SafeAclModel.DesignType_0 = true;
                    break;
                case 1:
                    SafeAclModel.DesignType_1 = true;
                    break;
                case 2:
                    SafeAclModel.DesignType_2 = true;
                    break;
            }
            // The design department choice only matters for scope 2, and like RWDeptSet its stored
            // value is an index into the three-entry list.
            if (oAclRule.DgnScope == 2)
            {
                SafeAclModel.DgnDeptSelected = SafeAclModel.DgnDeptList[oAclRule.DgnDeptSet];
            }

            SafeAclModel.ExcludeAdmin = oAclRule.ExcludeAdmin;

            // The raw id strings are copied before the user lookup, so they survive a failed user
            // load below, while the names and checkbox states do not.
            SafeAclModel.DesignAllUserIds = oAclRule.DesignAllUserIds;
            SafeAclModel.DesignAllViewUserIds = oAclRule.DesignAllViewUserIds;
            SafeAclModel.DesignAllApiUserIds = oAclRule.DesignAllApiUserIds;
            ESUserRepo oRepo = new ESUserRepo();
            oRepo.Connect(Global.g_connState, "", "");
            m_oDesignUsers = oRepo.GetAll();
            if (m_oDesignUsers == null)
            {
                ShowErrorMessage(oRepo.ErrDescription);
                return;
            }
            string? strUserName = "";
            string? strUserViewName = "";
            string? strUserApiName = "";
            // Each user's id is looked for in all three id lists and the name appended to the
            // matching name list; for example, with DesignAllUserIds "3,7" the user with Id 7 has
            // its name added to strUserName. Names come out in user-list order, not id-list order.
            foreach (ESUser oUser in m_oDesignUsers)
            {
                lRet = oUser.Id;
                if (Pubfunc.f_itemExists(lRet.ToString(), SafeAclModel.DesignAllUserIds, ","))
                {
                    Pubfunc.f_appItemToList(oUser.Name, ref strUserName, ",");
                }
                lRet = oUser.Id;
                if (Pubfunc.f_itemExists(lRet.ToString(), SafeAclModel.DesignAllViewUserIds, ","))
                {
                    Pubfunc.f_appItemToList(oUser.Name, ref strUserViewName, ",");
                }
                lRet = oUser.Id;
                if (Pubfunc.f_itemExists(lRet.ToString(), SafeAclModel.DesignAllApiUserIds, ","))
                {
                    Pubfunc.f_appItemToList(oUser.Name, ref strUserApiName, ",");
                }
            }
            SafeAclModel.DesignAllUserNames = strUserName;
            SafeAclModel.DesignAllViewUserNames = strUserViewName;
            SafeAclModel.DesignAllApiUserNames = strUserApiName;
            // A checkbox starts ticked only when its stored id list is non-empty.
            SafeAclModel.DesignAllChecked = !string.IsNullOrEmpty(SafeAclModel.DesignAllUserIds);
            SafeAclModel.DesignAllViewChecked = !string.IsNullOrEmpty(SafeAclModel.DesignAllViewUserIds);
            SafeAclModel.DesignAllApiChecked = !string.IsNullOrEmpty(SafeAclModel.DesignAllApiUserIds);
        }

        /// <summary>
        /// Keys 0 to 2 match each entry's position in its list, which Init relies on for indexing
        /// and Ok for turning the key back into the stored number.
        /// </summary>
        private void InitCbo()
        {
            SafeAclModel.DgnDeptList.Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString("R52315", "无限制")));
            SafeAclModel.DgnDeptList.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString("R52316", "同部门 (含下级)")));
            SafeAclModel.DgnDeptList.Add(new ComboBoxKeyValue(2, ResourceControl.LoadResString("R52317", "同分支机构")));

            SafeAclModel.RWDeptList.Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString("R52318", "无限制")));
            SafeAclModel.RWDeptList.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString("R52319", "同部门 (含下级)")));
            SafeAclModel.RWDeptList.Add(new ComboBoxKeyValue(2, ResourceControl.LoadResString("R52320", "同分支机构")));
        }

        /// <summary>
        /// Builds a new rule from the model rather than editing the loaded one, and reports success
        /// only after SetAclRule returns true; any exception, such as a key that int.Parse rejects,
        /// is shown as a message instead.
        /// </summary>
        [RelayCommand]
        internal void Ok()
        {
            try
            {
                CESType_AclRule oAclRule = new CESType_AclRule();
                oAclRule.RWScope = SafeAclModel.RWTypeAll ? 0 : 1;
                // Department and role only count in restricted mode; in unrestricted mode both are
                // written as 0 so no stale selection is stored.
                if (oAclRule.RWScope == 1)
                {
                    // A null selection is saved as 0; otherwise the item key is turned back into
                    // the stored number.
                    oAclRule.RWDeptSet = SafeAclModel.RWDeptSelected == null ? 0 : int.Parse(SafeAclModel.RWDeptSelected.key.ToString());
                    oAclRule.RWRoleSet = SafeAclModel.RWRole ? 1 : 0;
                }
                else
                {
                    oAclRule.RWDeptSet = 0;
                    oAclRule.RWRoleSet = 0;
                }
                // The first ticked flag wins; if none is ticked, DgnScope keeps whatever value the
                // new rule object starts with.
                if (SafeAclModel.DesignType_0)
                {
                    oAclRule.DgnScope = 0;
                }
                else if (SafeAclModel.DesignType_1)
                {
                    oAclRule.DgnScope = 1;
                }
                else if (SafeAclModel.DesignType_2)
                {
                    oAclRule.DgnScope = 2;
                }
                if (oAclRule.DgnScope == 2)
                {
                    oAclRule.DgnDeptSet = SafeAclModel.DgnDeptSelected == null ? 0 : int.Parse(SafeAclModel.DgnDeptSelected.key.ToString());
                }
                else
                {
                    oAclRule.DgnDeptSet = 0;
                }
                oAclRule.ExcludeAdmin = SafeAclModel.ExcludeAdmin;
                oAclRule.RWHasDesignAuth = SafeAclModel.HasDesignAuth;

                // Unticking a box clears that list on save, even though the model still holds the
                // ids.
                oAclRule.DesignAllUserIds = SafeAclModel.DesignAllChecked ? SafeAclModel.DesignAllUserIds : "";
                oAclRule.DesignAllViewUserIds = SafeAclModel.DesignAllViewChecked ? SafeAclModel.DesignAllViewUserIds : "";
                oAclRule.DesignAllApiUserIds = SafeAclModel.DesignAllApiChecked ? SafeAclModel.DesignAllApiUserIds : "";

                if (!m_oGlobalSafe.SetAclRule(oAclRule))
                {
                    ShowErrorMessage(m_oGlobalSafe.ErrDescription);
                    return;
                }
                SendWinMessageOk(ResourceControl.LoadResString("R52321", "保存权限分配策略成功！"));
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
                return;
            }
        }

        [RelayCommand]
        void Cancel()
        {
            SendWinMessageCancel();
        }

        /// <summary>
        /// Radio handler: the parameter's text is parsed as 0, 1 or 2, and exactly that flag is set
        /// with the other two cleared. Other numbers change nothing, and a non-numeric value makes
        /// int.Parse throw.
        /// </summary>
        [RelayCommand]
        void DesignTypeChange(object v)
        {
            switch (int.Parse(v.ToString()))
            {
                case 0:
                    SafeAclModel.DesignType_0 = true;
                    SafeAclModel.DesignType_1 = false;
                    SafeAclModel.DesignType_2 = false;
                    break;
                case 1:
                    SafeAclModel.DesignType_0 = false;
                    SafeAclModel.DesignType_1 = true;
                    SafeAclModel.DesignType_2 = false;
                    break;
                case 2:
                    SafeAclModel.DesignType_0 = false;
                    SafeAclModel.DesignType_1 = false;
                    SafeAclModel.DesignType_2 = true;
                    break;
            }
        }
    }
}
