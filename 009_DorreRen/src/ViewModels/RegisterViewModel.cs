/*
 * Collects the details for a license request, validates them, exports them to a user information
 * file, and imports a license file back. SaveFile runs Valid and then sends a SaveFile window
 * message. Apply, given a file name, does the export through cESDBWrapperReg.CC241. Import loads
 * the license through BD26C4 and then restarts two services. The checkbox and combo commands keep
 * RegisterModel consistent before export: UserNum is cleared for unlimited licenses, AllChecked
 * mirrors the three CAD flags, and Feature holds the parsed selection.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace DorreRen.ViewModels
{
    public partial class RegisterViewModel : ViewModelBase
    {
        public int cstMaxCombo = 8;
        //-V?-
        [ObservableProperty]
        private RegisterModel _RegisterModel = new RegisterModel();

        //-V?+

        public string FileName
        {
            // Builds "UserName_<fixed literal>_<label><Feature>_<version>.txt", where the label
            // comes from resource 3126. For example, a Feature of 2 puts the label directly
            // followed by 2 in the third segment.
            get {
                return string.Format(@"{0}_{4}_{3}{1}_{2}.txt", RegisterModel.UserName, RegisterModel.Feature, Global.g_sVersion, ResourceControl.LoadResString(3126, "套餐"), "2026");
            }
        }

        [RelayCommand]
        private void SaveFile()
        {
            // Validation runs only here, because Apply does not call Valid itself.
            if (!Valid())
                return;

            this.SendWinMessageCommond(CESEnum_WinMessageCommand.SaveFile, null);
        }

        [RelayCommand]
        private void OpenFile()
        {
            this.SendWinMessageCommond(CESEnum_WinMessageCommand.OpenFile, null);
        }

        internal void Apply(string fileName)
        {
            try
            {
                string axc = getCax();
                cESDBWrapperReg ecx = new cESDBWrapperReg();
                // userNum stays 0 when Unlimited is set, and also when UserNum is not a valid int,
                // because TryParse writes 0 on failure.
                int userNum = 0;
                if (!RegisterModel.Unlimited)
                    int.TryParse(RegisterModel.UserNum.Trim(), out userNum);
                if (!ecx.CC241(RegisterModel.UserName, RegisterModel.Unlimited, userNum, RegisterModel.Contact, RegisterModel.Tel,
                    RegisterModel.Fax, RegisterModel.Email, RegisterModel.Address, RegisterModel.ZipCode, RegisterModel.Remark, RegisterModel.Cluster, axc, Global.g_sVersion, RegisterModel.Feature, fileName))
                {
                    this.ShowErrorMessage(ecx.errDescription, "");
                    return;
                }

                this.SendWinMessageOk(ResourceControl.LoadResString(38820, "已成功导出用户信息文件，请将此文件通过电子邮件、传真或邮寄至勤哲公司以索取产品许可文件。详细手续请参见帮助。"));
            }
            catch (Exception exception)
            {
                this.ShowErrorMessage(exception.Message, "");
            }
        }

        public async void Import(string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                    return;

                await this.ExecuteWaitingMethod(async () =>
                {
                    UpdteWaitingMsg(ResourceControl.LoadResString(38824, "正在注册......"));
                    cESDBWrapperReg ecx = new cESDBWrapperReg();
                    // If the license import fails, the method returns before either service is
                    // restarted.
                    if (!ecx.BD26C4(fileName))
                    {
                        this.ShowErrorMessage(ecx.errDescription, "");
                        return;
                    }

                    UpdteWaitingMsg(ResourceControl.LoadResString(38825, "正在启动服务......"));
                    // Services are restarted one after the other, ES_Server first, and the success
                    // message is sent only after both calls return.
                    Public.Service.Restart("ES_Server");
                    Public.Service.Restart("ES_ShareDoc_Server");
                    this.SendWinMessageOk(ResourceControl.LoadResString(38821, "已成功导入许可文件。"));
                }, "", true);
            }
            catch (Exception exception)
            {
                this.ShowErrorMessage(exception.Message, "");
            }
        }

        [RelayCommand]
        private void Help()
        {
            //帮助
            PubHelper.ShowHelp();
        }


        [RelayCommand]
        private void Close()
        {
            this.SendWinMessageCancel();
        }

        [RelayCommand]
        private void UnlimitedChange()
        {
            // Apply sends 0 as the user count for unlimited licenses in any case, so the cleared
            // text has no effect on the export.
            if (RegisterModel.Unlimited)
            {
                RegisterModel.UserNum = "";
            }
        }

        [RelayCommand]
        private void CadAllChange()
        {
            // Checking or clearing the "all" box copies its state onto the three CAD flags.
            RegisterModel.AutocadChecked = RegisterModel.AllChecked;
            RegisterModel.ProChecked = RegisterModel.AllChecked;
            RegisterModel.SolidWorksChecked= RegisterModel.AllChecked;
        }

        [RelayCommand]
        private void CadOneChange()
        {
            // AllChecked becomes true only when all three flags are true, so clearing any single
            // flag clears it.
            RegisterModel.AllChecked = RegisterModel.AutocadChecked && RegisterModel.ProChecked && RegisterModel.SolidWorksChecked;
        }


        [RelayCommand]
        private void FeatureChange(object v)
        {
            // A null selection stores -1 as Feature. Otherwise the value's text is parsed, and
            // int.Parse throws FormatException if it is not an integer.
            if (v == null)
            {
                RegisterModel.Feature = -1;
                return;
            }
            RegisterModel.Feature = int.Parse(v.ToString());
        }

        private bool Valid()
        {
            // Checks run in order and stop at the first failure, so only one message is shown.
            // UserNum must be numeric only when Unlimited is unchecked, and Fax, Address, ZipCode
            // and Remark are never required.
            if (string.IsNullOrEmpty(RegisterModel.UserName.Trim()))
            {
                this.ShowErrorMessage(ResourceControl.LoadResString(38816, "请输入用户名称。"), "");
                return false;
            }
            if (!RegisterModel.Unlimited && !Pubfunc.IsNumeric(RegisterModel.UserNum.Trim()))
            {
                this.ShowErrorMessage(ResourceControl.LoadResString(38817, "请输入申请用户数(正整数)，或者勾选“申请无限用户版”。"), "");
                return false;
            }
            if (string.IsNullOrEmpty(RegisterModel.Contact.Trim()))
            {
                this.ShowErrorMessage(ResourceControl.LoadResString(38818, "请填写联系人姓名。"), "");
                return false;
            }
            if (string.IsNullOrEmpty(RegisterModel.Tel.Trim()))
            {
                this.ShowErrorMessage(ResourceControl.LoadResString(38830, "请输入联系电话。"), "");
                return false;
            }
            if (string.IsNullOrEmpty(RegisterModel.Email.Trim()))
            {
                this.ShowErrorMessage(ResourceControl.LoadResString(38819, "请填写电子邮件地址。"), "");
                return false;
            }
            return true;
        }

        private string getCax()   //针对CAD产品,组成一个字符串
        {
            string text = "";
            // Codes 0, 1 and 2 are appended in that fixed order with "," as separator. AutoCAD
            // plus SolidWorks gives a list of 0 and 2, and no checks gives an empty string.
            if (this.RegisterModel.AutocadChecked)
                Pubfunc.f_appItemToList("0", ref text, ",", false);
            if (this.RegisterModel.ProChecked)
                Pubfunc.f_appItemToList("1", ref text, ",", false);
            if (this.RegisterModel.SolidWorksChecked)
                Pubfunc.f_appItemToList("2", ref text, ",", false);
            return text;
        }
    }
}
