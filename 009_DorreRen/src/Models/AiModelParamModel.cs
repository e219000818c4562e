/*
 * Holds the settings for one AI model entry as bindable state. The toolkit's source generator
 * turns each marked field into a public property that raises change notifications, so a view can
 * bind the name, address, key and enable flags directly.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq.Expressions;

namespace DorreRen.Models
{
    public partial class AiModelParamModel : BaseModel
    {
        [ObservableProperty]
        private string modelName = "";

        [ObservableProperty]
        private bool modelNameEnabled = false;

        [ObservableProperty]
        private string baseUrl = "";

        [ObservableProperty]
        private bool baseUrlEnabled = false;

        [ObservableProperty]
        private string apiKey = "";

        [ObservableProperty]
        private string endpoint = "";

        [ObservableProperty]
        private bool defaultChecked = false;

        [ObservableProperty]
        private bool defaultEnabled = true;

        /// <summary>
        /// Starts as an empty collection rather than null, so bindings and additions work before
        /// any items are loaded.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> nameList = new ObservableCollection<ComboBoxKeyValue>();

        [ObservableProperty]
        private ComboBoxKeyValue nameListSelected;

    }
}
