/*
 * Holds the bindable state of a multi-step import view: the source-input visibility, the selected
 * file path, the option flags, the active tab and each tab's visibility, the navigation buttons,
 * and three option lists with their selected entries. Each field feeds the toolkit's source
 * generator, which emits a public property without the leading underscore (_SelectFile becomes
 * SelectFile) that raises change notifications; the class is partial so the generated members join
 * it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class ImportDeptModel : BaseModel
    {
        [ObservableProperty]
        private bool _SrcFileVisible = true;
        [ObservableProperty]
        private bool _SrcAppVisible = false;
        [ObservableProperty]
        private string _SelectFile = "";
        [ObservableProperty]
        private bool _CreateDeptNoExistChecked = true;
        /// <summary>
        /// Of the three SameDeptOp flags only the second starts true; the class does not link them
        /// to each other.
        /// </summary>
        [ObservableProperty]
        private bool _SameDeptOp1 = false;
        [ObservableProperty]
        private bool _SameDeptOp2 = true;       
        [ObservableProperty]
        private bool _SameDeptOp3 = false;
        [ObservableProperty]
        private int _TabSelectedIndex = 0;
        [ObservableProperty]
        private bool _TabItem0Visible = false;
        [ObservableProperty]
        private bool _TabItem1Visible = false;
        [ObservableProperty]
        private bool _TabItem2Visible = false;
        [ObservableProperty]
        private bool _BtnPrevVisible = false;
        [ObservableProperty]
        private bool _BtnPrevEnabled = true;
        [ObservableProperty]
        private bool _BtnNextEnabled = true;
        [ObservableProperty]
        private string _BtnNextContent = "";
        [ObservableProperty]
        private bool _BtnCancelEnabled = true;
        /// <summary>
        /// The lists start empty but never null, while each matching Selected value starts null
        /// until something assigns it.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _ImportSrcList = new();
        [ObservableProperty]
        private ComboBoxKeyValue _ImportSrcListSelected = null;
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _SameDeptTypeList = new();
        [ObservableProperty]
        private ComboBoxKeyValue _SameDeptTypeListSelected = null;
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _AppList = new();
        [ObservableProperty]
        private ComboBoxKeyValue _AppListSelected = null;
    }
}
