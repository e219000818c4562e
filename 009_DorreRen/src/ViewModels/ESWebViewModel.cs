/*
 * Lets the user change the HTTP port of the ESWeb service by editing its appsettings.json. The
 * constructor reads the file, takes the URL at Kestrel.Endpoints.Http.Url and shows the text after
 * its last colon as the port. Ok writes a rebuilt URL back and restarts the service, but only when
 * that port differs from the one loaded. The JSON text, the URL and the loaded port are kept in
 * fields so that Ok can rebuild the file from what Init read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace DorreRen.ViewModels
{
    public partial class ESWebViewModel : ViewModelBase
    {
        private const string cstSettingFile = "appsettings.json";
        private const string cstUrlPath = "Kestrel.Endpoints.Http.Url";

        private string m_sSettingFullName;

        [ObservableProperty]
        ESWebModel _ESWebModel = new ESWebModel();

        /// <summary>
        /// Port as read from the file; Ok compares against it so that an unchanged port skips both
        /// the file rewrite and the service restart.
        /// </summary>
        private string m_sOldPort = "";
        private string m_sJson = "";
        private string m_sUrl = "";

        public ESWebViewModel()
        {
            Init();
        }

        private void Init()
        {
            try
            {
                m_sSettingFullName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ESWeb", cstSettingFile);
                using (var oFS = new FileStream(m_sSettingFullName, FileMode.Open, FileAccess.Read))
                {
                    // An empty file leaves m_sJson empty, so the early return below keeps the
                    // model's default port and no URL is parsed.
                    if (oFS.Length > 0)
                    {
                        byte[] bytes = new byte[oFS.Length];
                        oFS.Read(bytes, 0, bytes.Length);
                        m_sJson = Encoding.UTF8.GetString(bytes);
                    }
                }

                if (string.IsNullOrEmpty(m_sJson)) return;

                m_sUrl = ESJsonHelper.JsonSelectToken_1_String(m_sJson, cstUrlPath);
                var sPort = m_sUrl.Substring(m_sUrl.LastIndexOf(':') + 1);
                ESWebModel.Port = sPort;
                m_sOldPort = ESWebModel.Port;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        [RelayCommand]
        internal async void Ok()
        {
            try
            {
                if (!Valid()) return;

                if (m_sOldPort != ESWebModel.Port)
                {
                    var oJObj = JToken.Parse(m_sJson);
                    m_sUrl = m_sUrl.Substring(0, m_sUrl.LastIndexOf(':') + 1) + ESWebModel.Port;
                    ESJsonHelper.SetV_1_string(oJObj, cstUrlPath, m_sUrl, true);
                    m_sJson = JsonConvert.SerializeObject(oJObj, Formatting.Indented);

                    // The false argument overwrites the file rather than appending, so the
                    // indented JSON replaces the whole previous content.
                    using (var sw = new StreamWriter(m_sSettingFullName, false))
                    {
                        sw.Write(m_sJson);
                        sw.Flush();
                        sw.Close();
                    }

                    // The restart runs behind a waiting message; a failure inside it is shown, but
                    // the dialog still closes with Ok afterwards.
                    await ExecuteWaitingMethod(async () =>
                    {
                        try
                        {
                            DorreRen.Public.Service.Restart("ESWeb");
                        }
                        catch (Exception ex)
                        {
                            ShowErrorMessage(ex.Message);
                        }
                    }, ResourceControl.LoadResString(52798, "正在启动服务，请稍候......"), true);
                }
                // Reached whether or not the port changed, so an unchanged port closes the dialog
                // without touching the file.
                SendWinMessageOk();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        private bool Valid()
        {
            // Only emptiness is checked; any non-empty text is accepted as the port.
            if (string.IsNullOrEmpty(ESWebModel.Port))
            {
                ShowErrorMessage(ResourceControl.LoadResString("69738", "请输入端口号"));
                return false;
            }

            return true;
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
    }
}
