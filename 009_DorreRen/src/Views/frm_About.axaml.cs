/*
 * Shows the program's About dialog. The constructor attaches an AboutViewModel. Once the window
 * has loaded, it fills the title, version and maker labels from resource strings, sets the
 * description and logo images, and then marks the view model as loaded. Callers open it modally
 * through ShowAndReturn and get back the DialogResult set while it was open.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_About : frm_Base
    {
        // Avalonia 构造函数必须有
        public frm_About()
        {
            this.InitializeComponent();

            // 你也可以直接在这里绑定 ViewModel
            DataContext = new AboutViewModel();

            // The labels and images are filled in Loaded so that the named controls exist before
            // their text and sources are set.
            Loaded += (s,e) =>
            {
                // 更新界面
                string lsRet = "";
                lsRet = ResourceControl.LoadResString(3122, "");
                // The resource title carries an older year, which is replaced by the newer one
                // before display.
                lsRet = lsRet.Replace("2016", "2026");
                lblTitle.Text = lsRet;
                lblVersion.Text = ResourceControl.LoadResString(3103, "") + Global.g_sVersion;
                lblVersion.Text += " (x64)";
                lblManufacturer.Text = ResourceControl.LoadResString(3100, "本软件由星河软件技术有限责任公司独立开发制造");

                WriteableBitmap? bmp = LoadImage();
                // A null bitmap leaves whatever image the markup already set.
                if (bmp != null)
                {
                    picDesc.Source = bmp;
                }

                Bitmap? bmpLogo = MakeBitmap();
                if (bmpLogo != null)
                {
                    picLogo.Source = bmpLogo;
                }

                ((AboutViewModel)DataContext!).IsLoaded = true;
            };
        }

        // 引用: 无
        // 功能: 前端显示，并返回结果
        public async Task<DialogResult> ShowAndReturn(Window owner)
        {
            // ShowDialog completes only when the window closes, so DialogResult read afterwards
            // holds the final value.
            await ShowDialog(owner);
            return DialogResult;
        }

        protected override void DoOperate(WinMessage winMessage)
        {
        }

        /// <summary>
        /// The description picture, from this program's assets (Assets/about.png); none is shipped,
        /// so null comes back and the markup's placeholder stays.
        /// </summary>
        private WriteableBitmap? LoadImage()
        {
            var uri = new System.Uri("avares://DorreRen20/Assets/about.png");
            // Checking Exists first turns a missing asset into null instead of an exception from
            // Open.
            if (!AssetLoader.Exists(uri)) return null;
            using var s = AssetLoader.Open(uri);
            return WriteableBitmap.Decode(s);
        }

        /// <summary>
        /// The program's logo (Assets/logo.ico), the same one its windows carry.
        /// </summary>
        private Bitmap? MakeBitmap()
        {
            return new Bitmap(AssetLoader.Open(new System.Uri("avares://DorreRen20/Assets/logo.ico")));
        }
    }
}
