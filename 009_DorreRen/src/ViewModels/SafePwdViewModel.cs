/*
 * Loads the login and password rule into a SafePwdModel and saves a rebuilt rule on confirm.
 * Numeric rules use 0 to mean off. Init ticks a checkbox only for a positive value and shows the
 * number as text, and Ok turns ticked text back into integers after Valid checks the upper limits.
 * SMS password reset is offered only when the home record has SMS in use. When the global settings
 * say users are not maintained here, Init clears every option and disables the tab control after
 * loading.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using System;

namespace DorreRen.ViewModels
{
    public partial class SafePwdViewModel : ViewModelBase
    {
        /// <summary>
        /// Connected in Init and reused by Ok to save through SetLoginRule.
        /// </summary>
        private ESGlobalSafeRepo? m_oGlobalSafe;
        [ObservableProperty]
        SafePwdModel? _SafePwdModel = new SafePwdModel();

        public SafePwdViewModel()
        {
            Init();
        }

        private void Init()
        {
            m_oGlobalSafe = new ESGlobalSafeRepo();
            m_oGlobalSafe.Connect(Global.g_connState, "", "");
            CESType_LoginRule oLoginRule = m_oGlobalSafe.GetLoginRule();
            // On a failed read the error is shown and the model, including the SMS flags, keeps
            // its defaults.
            if (oLoginRule == null)
            {
                ShowErrorMessage(m_oGlobalSafe.ErrDescription);
                return;
            }
            // For example, PwdMinLen 8 ticks the box and sets the text "8"; 0 leaves the box
            // unticked and the text untouched.
            SafePwdModel.PwdMinLenChecked = oLoginRule.PwdMinLen > 0;
            if (SafePwdModel.PwdMinLenChecked)
            {
                SafePwdModel.PwdMinLen = oLoginRule.PwdMinLen.ToString();
            }

            SafePwdModel.PwdMaxDayChecked = oLoginRule.PwdMaxDay > 0;
            if (SafePwdModel.PwdMaxDayChecked)
            {
                SafePwdModel.PwdMaxDay = oLoginRule.PwdMaxDay.ToString();
            }

            SafePwdModel.PwdCaseMixed = oLoginRule.PwdCaseMixed;
            SafePwdModel.PwdNumCharMixed = oLoginRule.PwdNumCharMixed;
            SafePwdModel.PwdHasSpecialChar = oLoginRule.PwdHasSpecialChar;
            SafePwdModel.PwdCycleChecked = oLoginRule.PwdCycle > 0;
            if (SafePwdModel.PwdCycleChecked)
            {
                SafePwdModel.PwdCycle = oLoginRule.PwdCycle.ToString();
            }
            ESHomeRepo oESHomeRepo = new ESHomeRepo();
            oESHomeRepo.Connect(Global.g_connState, "", "");
            ESHome oHome = oESHomeRepo.GetOne();
            // A missing home record counts as SMS not in use.
            SafePwdModel.ResetPwdBySMSEnable = oHome != null && oHome.UseSms;
            SafePwdModel.ResetPwdBySMS = oLoginRule.ResetPwdBySMS;

            SafePwdModel.ErrTimesAllowedChecked = oLoginRule.ErrTimesAllowed > 0;
            // Lock-out details are loaded only when a positive error count is stored.
            if (SafePwdModel.ErrTimesAllowedChecked)
            {
                SafePwdModel.ErrTimesAllowed = oLoginRule.ErrTimesAllowed.ToString();
                SafePwdModel.AwakeAutomatically = oLoginRule.AwakeAutomatically;
                SafePwdModel.SleepMinutes = oLoginRule.SleepMinutes.ToString();
            }
            SafePwdModel.ChgPwdAtFstLogin = oLoginRule.ChgPwdAtFstLogin;


            SafePwdModel.PwdExpNotLogin = oLoginRule.PwdExpNotLogin;

            // This overrides the values loaded above; a null settings object skips it and leaves
            // them in place.
            if (Global.m_oSysSetting != null && !Global.m_oSysSetting.MaintainUser)
            {
                SafePwdModel.PwdMinLenChecked = false;
                SafePwdModel.PwdMaxDayChecked = false;
                SafePwdModel.PwdCaseMixed = false;
                SafePwdModel.PwdNumCharMixed = false;
                SafePwdModel.PwdHasSpecialChar = false;
                SafePwdModel.PwdCycleChecked = false;
                SafePwdModel.ChgPwdAtFstLogin = false;
                SafePwdModel.ResetPwdBySMS  = false;
                SafePwdModel.ErrTimesAllowedChecked = false;
                SafePwdModel.AwakeAutomatically = false;
                SafePwdModel.TabControlEnable = false;
                SafePwdModel.PwdExpNotLogin = false;

            }
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // Valid stops at the first failing field and shows that field's message, so
                // nothing is saved.
                if (!Valid())
                {
                    return;
                }

                // A fresh rule is filled, so any option left unticked keeps the new object's
                // initial value instead of the stored one.
                CESType_LoginRule oLoginRule = new CESType_LoginRule();
                if (SafePwdModel.ErrTimesAllowedChecked)
                {
                    // ErrTimesAllowed is not checked by Valid; blank or all-space text becomes
                    // "0", and non-numeric text throws a FormatException that the catch below
                    // reports.
                    oLoginRule.ErrTimesAllowed = Convert.ToInt32(SafePwdModel.ErrTimesAllowed.Trim() == "" ? "0" : SafePwdModel.ErrTimesAllowed);
                }
                // Auto wake and sleep minutes are saved only when lock-out is on, and sleep
                // minutes only when auto wake is also ticked.
                if (Convert.ToInt32(oLoginRule.ErrTimesAllowed) > 0)
                {
                    oLoginRule.AwakeAutomatically = SafePwdModel.AwakeAutomatically;
                    if (SafePwdModel.AwakeAutomatically)
                    {
                        oLoginRule.SleepMinutes = Convert.ToInt32(SafePwdModel.SleepMinutes.Trim() == "" ? "0" : SafePwdModel.SleepMinutes);
                    }
                }

                if (SafePwdModel.PwdMinLenChecked)
                {
                    // Trim handles text made only of spaces, which passes Valid's empty check: "
                    // " trims to "", becomes "0" and saves 0.
                    oLoginRule.PwdMinLen = Convert.ToInt32(SafePwdModel.PwdMinLen.Trim() == "" ? "0" : SafePwdModel.PwdMinLen);
                }

                if (SafePwdModel.PwdMaxDayChecked)
                {
                    oLoginRule.PwdMaxDay = Convert.ToInt32(SafePwdModel.PwdMaxDay.Trim() == "" ? "0" : SafePwdModel.PwdMaxDay);
                }

                oLoginRule.PwdCaseMixed = SafePwdModel.PwdCaseMixed;
                oLoginRule.PwdNumCharMixed = SafePwdModel.PwdNumCharMixed;
                oLoginRule.PwdHasSpecialChar = SafePwdModel.PwdHasSpecialChar;
                oLoginRule.ResetPwdBySMS = SafePwdModel.ResetPwdBySMS;
                if (SafePwdModel.PwdCycleChecked)
                {
                    oLoginRule.PwdCycle = Convert.ToInt32(SafePwdModel.PwdCycle.Trim() == "" ? "0" : SafePwdModel.PwdCycle);
                }
                oLoginRule.ChgPwdAtFstLogin = SafePwdModel.ChgPwdAtFstLogin;
                // Not logging in after expiry is kept only with a positive expiry: max days 90
                // with the box ticked gives true, and max days 0 gives false whatever the box
                // says.
                oLoginRule.PwdExpNotLogin = oLoginRule.PwdMaxDay > 0 && SafePwdModel.PwdExpNotLogin;

                // On success the method returns right after the message; a false result falls
                // through to show ErrDescription.
                if (m_oGlobalSafe.SetLoginRule(oLoginRule))
                {
                    SendWinMessageOk(ResourceControl.LoadResString(52223, "保存账户与密码安全策略成功！"));
                    return;
                }
                ShowErrorMessage(m_oGlobalSafe.ErrDescription);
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
        /// Checks only ticked fields, in the order min length, max days, cycle; each must be
        /// non-empty and at most 99, 1000 and 999 respectively. For example, "100" for min length
        /// is rejected and "99" accepted. Non-numeric text makes Convert.ToInt32 throw, which
        /// reaches Ok's catch.
        /// </summary>
        private bool Valid()
        {
            if (SafePwdModel.PwdMinLenChecked)
            {
                if (SafePwdModel.PwdMinLen == "")
                {
                    ShowErrorMessage(ResourceControl.LoadResString(52227, "密码最小长度不能为空！"));
                    return false;
                }
                if (Convert.ToInt32(SafePwdModel.PwdMinLen) > 99)
                {
                    ShowErrorMessage(ResourceControl.LoadResString(52224, "密码最小长度字符个数不能大于99！"));
                    return false;
                }
            }
            if (SafePwdModel.PwdMaxDayChecked)
            {
                if (SafePwdModel.PwdMaxDay == "")
                {
                    ShowErrorMessage(ResourceControl.LoadResString(52228, "密码最长有效期不能为空！"));
                    return false;
                }
                if (Convert.ToInt32(SafePwdModel.PwdMaxDay) > 1000)
                {
                    ShowErrorMessage(ResourceControl.LoadResString(52225, "密码最长有效期天数不能大于1000！"));
                    return false;
                }
            }
            if (SafePwdModel.PwdCycleChecked)
            {
                if (SafePwdModel.PwdCycle == "")
                {
                    ShowErrorMessage(ResourceControl.LoadResString(52229, "重设密码不能相同的次数不能为空！"));
                    return false;
                }
                if (Convert.ToInt32(SafePwdModel.PwdCycle) > 999)
                {
                    ShowErrorMessage(ResourceControl.LoadResString(52226, "重设密码不能相同的次数不能大于999！"));
                    return false;
                }
            }
            return true;
        }
    }
}
