/*
 * Holds AI service settings as bindable state, and each marked field becomes a generated property
 * with change notification. Ports and the file limit are stored as strings with text defaults, so
 * they bind straight to text boxes and nothing here checks them as numbers.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class AiSettingModel : BaseModel
    {
        [ObservableProperty]
        private bool enableChecked;

        [ObservableProperty]
        private string aisPort = "5001";

        [ObservableProperty]
        private string aimPort = "5002";

        [ObservableProperty]
        private string portOut = "5010";

        [ObservableProperty]
        private string portOutSSL = "5011";


        [ObservableProperty]
        private string fileLimit = "16";

        [ObservableProperty]
        private string aiSite = "http://xxx.xxx.xxx.xxx/esweb/aic";

        [ObservableProperty]
        private bool useSSLChecked;

        /// <summary>
        /// The generator drops the leading underscore, so this field becomes the SSLCertFile
        /// property, and the field below becomes SSLKeyFile.
        /// </summary>
        [ObservableProperty]
        private string _SSLCertFile;

        [ObservableProperty]
        private string _SSLKeyFile;

        [ObservableProperty]
        private bool mulitChecked;

        [ObservableProperty]
        private bool delEnabled;
    }
}
