/*
 * Holds visibility and enable flags for tools, buttons and menu entries, plus one menu header
 * string, as observable state; the class is partial so CommunityToolkit.Mvvm can generate a
 * change-notifying property for each field.
 */
using VeltaTra;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace DorreRen.Models
{
    public partial class MainModel : BaseModel
    {
        /// <summary>
        /// Every flag below starts false, so each bound element begins hidden or disabled until
        /// code sets its generated property.
        /// </summary>
        [ObservableProperty]
        bool _GrdToolVisible = false;
        [ObservableProperty]
        bool _NewUserVisible = false;

        [ObservableProperty]
        bool _UserPropVisible = false;
        [ObservableProperty]
        bool _UserDelVisible = false;
        [ObservableProperty]
        bool _OpenVisible = false;

        /// <summary>
        /// The generator drops the underscore and capitalizes the first letter, so _btnDelEnable
        /// becomes BtnDelEnable.
        /// </summary>
        [ObservableProperty]
        bool _btnDelEnable = false;
        [ObservableProperty]
        bool _btnNewEnable = false;

        [ObservableProperty]
        bool _btnHelpEnable = false;
        [ObservableProperty]
        bool _btnRegEnable = false;

        [ObservableProperty]
        bool _btnSendAgainEnable = false;
        [ObservableProperty]
        bool _btnSendAgainVisible = false;

        [ObservableProperty]
        bool _btnSearchEnable = false;
        [ObservableProperty]
        bool _btnPropEnable = false;

        [ObservableProperty]
        bool _mnuLoginVisible = false;
        [ObservableProperty]
        bool _mnuLogoutVisible = false;
        [ObservableProperty]
        bool _mnuBar0Visible = false;
        [ObservableProperty]
        bool _mnuChgPwdVisible = false;
        [ObservableProperty]
        bool _mnuBar1Visible = false;
        /// <summary>
        /// Starts empty, so the bound header shows no text until assigned.
        /// </summary>
        [ObservableProperty]
        string _mnuMainHeader = "";

    }
}
