/*
 * Edits the template-safety settings: Init loads the single stored record through ESTmpSafeRepo
 * into SafeTmpModel for the view to bind, and Ok validates the input and writes everything back in
 * one Save call. m_sOldDelPwd keeps the stored delete-password value so that Ok can tell an edited
 * password from an untouched one. The record is loaded in the constructor, so the repository is
 * connected before any command runs.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.Intrinsics.Arm;
using System.Security.Principal;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia;
using NPOI.OpenXmlFormats.Dml;
using NPOI.SS.Formula.Functions;
using static System.Net.Mime.MediaTypeNames;
using Button = Avalonia.Controls.Button;

namespace DorreRen.ViewModels
{
    public partial class SafeTmpViewModel : ViewModelBase
    {
        /// <summary>
        /// Connected once in Init and reused by Ok, so the Save goes through the same connection
        /// that loaded the record.
        /// </summary>
        private ESTmpSafeRepo m_oESTmpSafeRepo;

        [ObservableProperty]
        DorreRen.Models.SafeTmpModel _SafeTmpModel = new DorreRen.Models.SafeTmpModel();

        private CESEnum_PwdType m_iPwdType;
        /// <summary>
        /// Holds the delete-password value exactly as it was loaded. Ok passes it back unchanged
        /// when the field was not edited, so the stored value is not run through SM3_Str a second
        /// time.
        /// </summary>
        private string m_sOldDelPwd = "";    //保存旧的删除密码

        public SafeTmpViewModel()
        {
            Init();
        }

        private void Init()
        {
            m_oESTmpSafeRepo = new ESTmpSafeRepo();
            m_oESTmpSafeRepo.Connect(DorreRen.Public.Global.g_connState,"", "");
            ESTmpSafe oSafeTmp = m_oESTmpSafeRepo.GetOne();            
            // On a failed load the error is shown and the model keeps its default values.
            if (oSafeTmp == null)
            {
                ShowErrorMessage(m_oESTmpSafeRepo.ErrDescription);
                return;
            }
            SafeTmpModel.DelTmp = oSafeTmp.DelTmpNeedPwd;
            SafeTmpModel.DelTmpData = oSafeTmp.DelTmpDataNeedPwd;
            SafeTmpModel.DelApp = oSafeTmp.DelAppNeedPwd;
            SafeTmpModel.AllowUnprotect = oSafeTmp.AllowUnprotect;

            m_sOldDelPwd = oSafeTmp.DelPwd;
            m_iPwdType = oSafeTmp.DelPwdType;
            SafeTmpModel.DelPwd = m_sOldDelPwd;
            // An empty stored delete password means the user password is used instead, so the
            // option starts checked. Any non-empty value starts it unchecked.
            SafeTmpModel.UserPwdChecked = string.IsNullOrEmpty(m_sOldDelPwd);


        }

        [RelayCommand]
        internal void Ok()
        { 
            try
            {
                if (!Valid()) return;
                // The password type is written back exactly as it was loaded. Nothing in this
                // dialog changes it.
                CESEnum_PwdType iNewPwdType = m_iPwdType;
                string sNewPwdHash = "";
                // When the user-password option is checked, sNewPwdHash stays "" and an empty
                // delete password is saved.
                if(!SafeTmpModel.UserPwdChecked){
                    // The comparison is against the loaded value. If the user retyped the same
                    // text, it still differs from the stored value and goes through SM3_Str.
                    if (SafeTmpModel.DelPwd != m_sOldDelPwd)
                    {
                        sNewPwdHash = DBHelper.SM3_Str(this.SafeTmpModel.DelPwd);                    
                    }
                    else
                    {
                        sNewPwdHash = this.m_sOldDelPwd;
                    }
                }
                // If Save fails, its error text is shown and the dialog stays open, because
                // SendWinMessageOk is not reached.
                if (!m_oESTmpSafeRepo.Save(this.SafeTmpModel.DelTmp,this.SafeTmpModel.DelTmpData,this.SafeTmpModel.DelApp,this.SafeTmpModel.AllowUnprotect, this.SafeTmpModel.NewPwd, iNewPwdType, sNewPwdHash, false))
                {
                    ShowErrorMessage(m_oESTmpSafeRepo.ErrDescription);
                    return;
                }
                SendWinMessageOk();
            }
            catch (Exception err)
            {
                ShowErrorMessage(err.Message);
            }            
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

        private bool Valid()
        {
            //检查两次输入的口令是否一样
            if (this.SafeTmpModel.NewPwd != this.SafeTmpModel.NewPwd2)
            {
                // NewPwd and NewPwd2 must match exactly. Both empty counts as a match.
                ShowErrorMessage(ResourceControl.LoadResString("R32312", "两次新口令输入不一致"));                
                return false;
            }
            //不使用用户口令，必须要输入删除口令
            if (!SafeTmpModel.UserPwdChecked && SafeTmpModel.DelPwd == "")
            {
                ShowErrorMessage(ResourceControl.LoadResString("R32322","删除密码不能为空"));                
                return false;
            }            
            return true;
        }
    }

}
