/*
 * Holds the bindable state of a window with four tab items, buttons, path text and check flags,
 * and has no logic of its own. Each field marked ObservableProperty is turned by the
 * CommunityToolkit.Mvvm source generator into a public property that raises change notifications.
 * This is why the class must stay partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class RestoreAllModel : BaseModel
    {
        /// <summary>
        /// The generated property drops the leading underscore, so _Password is exposed as
        /// Password.
        /// </summary>
        [ObservableProperty]
        string _Password = "";

        //備份
        [ObservableProperty]
        bool _BtnReSystemDBEnabled;

        [ObservableProperty]
        bool _LblAttentionVisible;

        [ObservableProperty]
        string _SystemDBPath = "";

        /// <summary>
        /// Starts on the first tab. All four TabItem visibility flags default to false until
        /// something sets them.
        /// </summary>
        [ObservableProperty]
        int _TabSelectedIndex = 0;

        [ObservableProperty]
        bool _TabItem0Visible;

        [ObservableProperty]
        bool _TabItem1Visible;

        [ObservableProperty]
        bool _TabItem2Visible;

        [ObservableProperty]
        bool _TabItem3Visible;

        /// <summary>
        /// Next and Cancel start enabled. Fields without an initializer start at false or an empty
        /// string.
        /// </summary>
        [ObservableProperty]
        bool _BtnNextEnabled = true;

        [ObservableProperty]
        bool _BtnCancelEnabled = true;

        [ObservableProperty]
        string _BtnNextContent = "";

        [ObservableProperty]
        string _LblBackUp = "";

        [ObservableProperty]
        bool _BackupDBChecked;  // 首次進到這個視窗時, 決定 - 整個資料庫(true) or 指定檔案(false)

        [ObservableProperty]
        bool _DbOnServerVisible;  // 首次進到這個視窗時, 如果資料庫在 Server上, 才顯示

        [ObservableProperty]
        bool _BtnDBPathEnabled = true;

        [ObservableProperty]
        bool _BtnFilePathEnabled;

        [ObservableProperty]
        bool _TxtFilePathEnabled;

        [ObservableProperty]
        bool _TxtDBPathEnabled = true;

        [ObservableProperty]
        bool _BackUpFileChecked;  // true - 指定檔案方式 true

        [ObservableProperty]
        bool _BackUpFileEnabled = true;

        [ObservableProperty]
        bool _BtnRestoreDBEnabled;

        [ObservableProperty]
        bool _RestoreFileChecked;  // true - 指定檔案方式 true

        [ObservableProperty]
        bool _BtnRestoreFileEnable;

        [ObservableProperty]
        string _DBPath = "";

        [ObservableProperty]
        string _FilePath = "";

        [ObservableProperty]
        string _LblRestore = "";

        //復原
        [ObservableProperty]
        bool _TxtRestoreDBEnabled = true;

        [ObservableProperty]
        string _ProInfo = "";

        [ObservableProperty]
        string _RestoreDBPath = "";

        [ObservableProperty]
        string _RestoreFilePath = "";

        [ObservableProperty]
        bool _BtnPrevVisible;

        [ObservableProperty]
        bool _BtnPrevEnabled = true;


        /// <summary>
        /// Field initializers alone supply the starting state.
        /// </summary>
        public RestoreAllModel()
        {
        }
    }
}
