/*
 * Holds the system profile (name, contact, bank and tax details) as bindable properties, plus four
 * option lists with a selected item each for account month type, month, day and time.
 * CommunityToolkit.Mvvm generates a public property with change notification for each
 * [ObservableProperty] field, so the class must stay partial. String fields start empty rather
 * than null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace DorreRen.Models
{
    /// <summary>
    /// 系統資訊
    /// </summary>
    public partial class HomeInfoModel : BaseModel
    {
        #region ObservableProperty

        /// <summary>
        /// The generated property drops the leading underscore, so _HomeName becomes HomeName.
        /// </summary>
        [ObservableProperty]
        private string _HomeName = "";

        [ObservableProperty]
        private string _Address = "";

        [ObservableProperty]
        private string _Zip = "";

        [ObservableProperty]
        private string _Tel = "";

        [ObservableProperty]
        private string _Fax = "";

        [ObservableProperty]
        private string _Email = "";

        [ObservableProperty]
        private string _WebUrl = "";

        [ObservableProperty]
        private string _BankName = "";

        [ObservableProperty]
        private string _BankAccount = "";

        [ObservableProperty]
        private string _TaxNo = "";

        [ObservableProperty]
        private string _JPerson = "";

        /// <summary>
        /// Adding items raises collection events; assigning a new collection raises a property
        /// change instead.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _AcctMonthTypeList = new ObservableCollection<ComboBoxKeyValue>();

        /// <summary>
        /// Null until assigned; nothing here requires it to be an item of AcctMonthTypeList.
        /// </summary>
        [ObservableProperty]
        private ComboBoxKeyValue _AcctMonthTypeListSelected;

        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _AcctMonthList = new ObservableCollection<ComboBoxKeyValue>();

        [ObservableProperty]
        private ComboBoxKeyValue _AcctMonthListSelected;

        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _AcctDayList = new ObservableCollection<ComboBoxKeyValue>();

        [ObservableProperty]
        private ComboBoxKeyValue _AcctDayListSelected;

        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _AcctTimeList = new ObservableCollection<ComboBoxKeyValue>();

        [ObservableProperty]
        private ComboBoxKeyValue _AcctTimeListSelected;

        #endregion ObservableProperty
    }
}
