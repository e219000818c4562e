/*
 * Edits the company profile held in the single home record. Init fills the combo lists, loads the
 * record through a repository and copies its fields and accounting settings into the bound model.
 * Ok validates the input, writes the cleaned values back into that same record object, saves it
 * through a new repository connection and signals the window to close. Init must run before Ok,
 * because Ok writes into the record that Init loaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using System;
using MsBox.Avalonia.Enums;


namespace DorreRen.ViewModels
{
    public partial class HomeInfoViewModel : ViewModelBase
    {
        [ObservableProperty]
        HomeInfoModel _HomeInfoModel = new HomeInfoModel();


        /// <summary>
        /// Set only by Init; Ok edits m_oHome in place and saves that same object.
        /// </summary>
        ESHomeRepo? m_oHomeRepo;
        ESHome? m_oHome;


        public HomeInfoViewModel() {
        }
        public void Init() {
            InitCbo();

            // The record is loaded once here and kept, so later edits go to the same instance.
            m_oHomeRepo = new ESHomeRepo();
            m_oHomeRepo.Connect(Global.g_connState, "", "");
            m_oHome = m_oHomeRepo.GetOne(false, false);
           
            HomeInfoModel.HomeName = m_oHome.CompanyName;
            HomeInfoModel.Address = m_oHome.Address;
            HomeInfoModel.Zip = m_oHome.Zip;
            HomeInfoModel.Tel = m_oHome.Tel;
            HomeInfoModel.Fax = m_oHome.Fax;
            HomeInfoModel.Email = m_oHome.Email;
            HomeInfoModel.WebUrl = m_oHome.WebUrl;
            HomeInfoModel.BankName = m_oHome.BankName;
            HomeInfoModel.BankAccount = m_oHome.BankAccount;
            HomeInfoModel.TaxNo = m_oHome.TaxNo;
            HomeInfoModel.JPerson = m_oHome.JPerson;

            // The month and day lists hold keys from 1 upward at positions from 0, so key n sits
            // at position n-1; a stored 0 falls back to the first entry (key 1).
            if (m_oHome.AcctMonth == 0) {
                HomeInfoModel.AcctMonthListSelected = HomeInfoModel.AcctMonthList[0];
            } else {
                HomeInfoModel.AcctMonthListSelected = HomeInfoModel.AcctMonthList[m_oHome.AcctMonth-1];
            }
          
            if (m_oHome.AcctDay == 0) {
                HomeInfoModel.AcctDayListSelected = HomeInfoModel.AcctDayList[0];
            } else {
                HomeInfoModel.AcctDayListSelected = HomeInfoModel.AcctDayList[m_oHome.AcctDay-1];
            }

            // The time list starts at key 0, so a stored hour indexes it directly, e.g. 8 selects
            // "8:00"; the 0 branch reaches the same entry.
            if (m_oHome.AcctTime == 0) {
                HomeInfoModel.AcctTimeListSelected = HomeInfoModel.AcctTimeList[0];
            } else {
                HomeInfoModel.AcctTimeListSelected = HomeInfoModel.AcctTimeList[m_oHome.AcctTime];
            }
            // The stored enum's integer value is used as the list position, so the order of the
            // two entries added in InitCbo must follow those values.
            HomeInfoModel.AcctMonthTypeListSelected = HomeInfoModel.AcctMonthTypeList[(int)m_oHome.AcctMonthType];
        }

        /// <summary>
        /// Fills the lists by appending: days 1–28, hours 0–23 shown as "h:00", the two fiscal-year
        /// choices, then months 1–12.
        /// </summary>
        private void InitCbo() {
            for (int i = 1; i < 29; i++) {
                HomeInfoModel.AcctDayList.Add(new ComboBoxKeyValue(i,i));
            }
            for (int i = 0; i < 24; i++) {
                HomeInfoModel.AcctTimeList.Add(new ComboBoxKeyValue(i,i.ToString() + ":00"));
            }
            HomeInfoModel.AcctMonthTypeList.Add(new ComboBoxKeyValue((int)CESEnum_FiscalMonthInYear.This, ResourceControl.LoadResString(1331,"当年")));
            HomeInfoModel.AcctMonthTypeList.Add(new ComboBoxKeyValue((int)CESEnum_FiscalMonthInYear.Last, ResourceControl.LoadResString(1332, "上年")));
            for (int i = 1; i < 13; i++) {
                HomeInfoModel.AcctMonthList.Add(new ComboBoxKeyValue(i, i));
            }
           
        }

        [RelayCommand]
        internal void Ok() {
            try {
                // Valid shows its own message, so a failed check only returns and leaves the
                // window open.
                if (!Valid()) {
                    return;
                }

                // Free-text fields go through Global.ClearSpecChar, while codes and numbers are
                // only trimmed.
                m_oHome.CompanyName = Global.ClearSpecChar(HomeInfoModel.HomeName);
                m_oHome.Address =  Global.ClearSpecChar(HomeInfoModel.Address);
                m_oHome.Zip = HomeInfoModel.Zip.Trim();
                m_oHome.Tel = HomeInfoModel.Tel.Trim();
                m_oHome.Fax = HomeInfoModel.Fax.Trim();
                m_oHome.Email = Global.ClearSpecChar(HomeInfoModel.Email);
                m_oHome.WebUrl = Global.ClearSpecChar(HomeInfoModel.WebUrl);
                m_oHome.BankName = HomeInfoModel.BankName.Trim();
                m_oHome.BankAccount = HomeInfoModel.BankAccount.Trim();
                m_oHome.TaxNo = HomeInfoModel.TaxNo.Trim();
                m_oHome.JPerson = HomeInfoModel.JPerson.Trim();

                // Keys are read back via ToString and int.Parse, so every list key must print as a
                // plain integer.
                m_oHome.AcctMonthType = (CESEnum_FiscalMonthInYear)int.Parse(HomeInfoModel.AcctMonthTypeListSelected.key.ToString());
                m_oHome.AcctMonth = int.Parse(HomeInfoModel.AcctMonthListSelected.key.ToString());
                m_oHome.AcctDay = int.Parse(HomeInfoModel.AcctDayListSelected.key.ToString());
                m_oHome.AcctTime = int.Parse(HomeInfoModel.AcctTimeListSelected.key.ToString());

                ESHomeRepo tmpHomeRepo = new ESHomeRepo();
                tmpHomeRepo.Connect(Global.g_connState, "", "");
                // On failure, the repository's error text is shown and the window stays open.
                bool bResult =tmpHomeRepo.SaveGlobal(m_oHome);
                if (!bResult) {
                    ShowErrorMessage(tmpHomeRepo.ErrDescription);
                    return;
                }
                SendWinMessageOk("");
                return;
            } catch (Exception ex) {
                ShowErrorMessage(ex.Message);
                return;
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so only one message shows at a time;
        /// blank email, web address or bank account is allowed.
        /// </summary>
        private bool Valid() {
            try {
                if (string.IsNullOrWhiteSpace(HomeInfoModel.HomeName)) {
                    ShowErrorMessage(ResourceControl.LoadResString(1327,"企业名称不能为空"));
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(HomeInfoModel.Email) && !EmailValid(HomeInfoModel.Email.Trim())) {
                    ShowErrorMessage(ResourceControl.LoadResString(1324, "邮件地址格式错误"));
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(HomeInfoModel.WebUrl) && !WebUrlValid(HomeInfoModel.WebUrl.Trim())) {
                    ShowErrorMessage(ResourceControl.LoadResString(1325, "网页地址格式错误"));
                    return false;
                }
                // The account is tested for digits after Global.ClearSpecChar, the same cleaning
                // Ok applies before saving other fields.
                if (!string.IsNullOrWhiteSpace(HomeInfoModel.BankAccount) && !Global.IsNumeric(Global.ClearSpecChar(HomeInfoModel.BankAccount))) {
                    ShowErrorMessage(ResourceControl.LoadResString(1326, "输入必须为数字"));
                    return false;
                }
                
                return true;
            } catch (Exception ex) {
                ShowErrorMessage(ex.Message);
                return false;
            }
        }

        public static bool EmailValid(string sEmail) {
            if (!sEmail.Contains("@") || !sEmail.Contains(".") || sEmail.StartsWith("@") || sEmail.EndsWith("@") || sEmail.EndsWith(".")) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only requires an inner dot: "example.com" passes, while ".com" and "site." fail.
        /// </summary>
        public static bool WebUrlValid(string webUrl) {
            if (!webUrl.Contains(".") || webUrl.StartsWith(".") || webUrl.EndsWith(".")) {
                return false;
            }
            return true;
        }


        [RelayCommand]
        private void Cancel() {
            SendWinMessageCancel();
        }
    }
}
