/*
 * Holds the bindable state of a backup plan form. Each field becomes a notifying property
 * generated by CommunityToolkit, beside the inherited WinTitle.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;

namespace DorreRen.Models
{
    public partial class BkplanModel : BaseModel
    {
        [ObservableProperty]
        private string _BKName = "";
        [ObservableProperty]
        private string _AppNames = "";
        [ObservableProperty]
        private string _BKPath = "";
        [ObservableProperty]
        private string _LblBKPath = "";
        [ObservableProperty]
        private bool _TxtBKPathEnabled = true;
        [ObservableProperty]
        private bool _BtnBKPathEnabled = true;

        [ObservableProperty]
        private bool _BKFileChecked;
        [ObservableProperty]
        private bool _ChkBKFileEnabled = true;
        [ObservableProperty]
        private string _BKFile = "";

        [ObservableProperty]
        private bool _BtnFilePathEnabled;
        [ObservableProperty]
        private bool _ChkDelEnabled;
        /// <summary>
        /// This looks like a number but is held as a string, with a default of "4".
        /// </summary>
        [ObservableProperty]
        private string _DelNum = "4";
        [ObservableProperty]
        private bool _DelChecked;
        [ObservableProperty]
        private string _Sche = "";
        /// <summary>
        /// Starts as an empty collection rather than null. Assigning a new collection raises this
        /// property's change notification, while adding or removing items notifies through the
        /// collection itself.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _DelUnitList = new();
        /// <summary>
        /// Stays null until a selection is assigned.
        /// </summary>
        [ObservableProperty]
        private ComboBoxKeyValue? _DelUnitListSelected;
    }
}
