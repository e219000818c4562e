/*
 * Holds bindable check states for date and time style options, grouped by name into Date2Char,
 * Date4 with seven numbered variants, Date2 with six, and Time with two. For each field the
 * toolkit generates a change-notifying public property named without the leading underscore, for
 * example Date4_1Checked.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class ExpDateStyleModel : BaseModel
    {
        [ObservableProperty]
        private bool _Date2CharChecked = true;

        /// <summary>
        /// Date4 and its first variant Date4_1 both start checked, and variants 2 to 7 start
        /// unchecked.
        /// </summary>
        [ObservableProperty]
        private bool _Date4Checked = true;

        [ObservableProperty]
        private bool _Date4_1Checked = true;

        [ObservableProperty]
        private bool _Date4_2Checked;

        [ObservableProperty]
        private bool _Date4_3Checked;

        [ObservableProperty]
        private bool _Date4_4Checked;

        [ObservableProperty]
        private bool _Date4_5Checked;

        [ObservableProperty]
        private bool _Date4_6Checked;

        [ObservableProperty]
        private bool _Date4_7Checked;

        /// <summary>
        /// Date2 starts unchecked, but its first variant Date2_1 starts checked, so one variant is
        /// already chosen.
        /// </summary>
        [ObservableProperty]
        private bool _Date2Checked;

        [ObservableProperty]
        private bool _Date2_1Checked = true;
        [ObservableProperty]
        private bool _Date2_2Checked;

        [ObservableProperty]
        private bool _Date2_3Checked;

        [ObservableProperty]
        private bool _Date2_4Checked;

        [ObservableProperty]
        private bool _Date2_5Checked;

        [ObservableProperty]
        private bool _Date2_6Checked;

        /// <summary>
        /// Time starts unchecked, while Time_1 is preset as checked.
        /// </summary>
        [ObservableProperty]
        private bool _TimeChecked;

        [ObservableProperty]
        private bool _Time_1Checked=true;

        [ObservableProperty]
        private bool _Time_2Checked;
    }
}
