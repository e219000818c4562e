/*
 * Lets the user change the HTTP port of the ESBI service. At construction it reads
 * appsettings.json from the ESBI folder under the application base directory, takes the Kestrel
 * URL at cstUrlPath and shows the text after its last colon as the port. When the port differs
 * from the value read at start, Ok rewrites the URL with the new port, saves the whole JSON back
 * indented and restarts the ESBI service. m_sJson and m_sUrl carry the file content and the URL
 * from Init to Ok.
 */
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.ViewModels
{
    public partial class ESBIViewModel:ViewModelBase
    {
        /// <summary>
        /// 入口点配置文件
        /// </summary>
        private const string cstSettingFile = "appsettings.json";

        /// <summary>
        /// Json中地址的路径
        /// </summary>
        private const string cstUrlPath = "Kestrel.Endpoints.Http.Url";
        /// <summary>
        /// 配置文件全路径
        /// </summary>
        private string m_sSettingFullName;

        /// <summary>
        /// 原始端口号
        /// </summary>
        private string m_sOldPort = "";

        /// <summary>
        /// 配置文件Json字符串
        /// </summary>
        private string m_sJson = "";

        /// <summary>
        /// 配置中的Url
        /// </summary>
        private string m_sUrl = "";

        [ObservableProperty]
        private Models.ESBIModel _ESBIModel = new Models.ESBIModel();

        public ESBIViewModel():base()
        {
            Init();
        }

        /// <summary>
        /// 界面初始化
        /// </summary>
        private void Init()
        {
            try
            {
                // The path is fixed relative to the executable, so a missing file throws, is
                // reported by the catch, and leaves the port blank.
                m_sSettingFullName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ESBI",cstSettingFile);

                using (FileStream fs = new FileStream(m_sSettingFullName, FileMode.Open, FileAccess.Read))
                {
                    if (fs.Length >0)
                    {
                        byte[] bs = new byte[fs.Length];
                        fs.Read(bs, 0, bs.Length);
                        m_sJson = Encoding.UTF8.GetString(bs);
                    }
                }
                // An empty file leaves the port blank and m_sUrl empty.
                if (string.IsNullOrEmpty(m_sJson))
                {
                    return;
                }

                m_sUrl = ESJsonHelper.JsonSelectToken_1_String(m_sJson, cstUrlPath);
                string sPort = m_sUrl.Substring(m_sUrl.LastIndexOf(':') + 1);
                this.ESBIModel.Port = sPort;
                this.m_sOldPort = ESBIModel.Port;                
            }
            catch(Exception excep)
            {
                ShowErrorMessage(excep.Message);
            }
            
        }

        #region Command

        /// <summary>
        /// 确定修改信息
        /// </summary>
        [RelayCommand]
        internal async void Ok()
        {
            try
            {
                if (!Valid())
                {
                    return;
                }

                ////端口有更改 ，保存后重启服务
                if (this.m_sOldPort != ESBIModel.Port)
                {
                    JToken jtoken = JToken.Parse(m_sJson);
                    m_sUrl = m_sUrl.Substring(0, m_sUrl.LastIndexOf(':') + 1) + ESBIModel.Port;
                    ESJsonHelper.SetV_1_string(jtoken, cstUrlPath, m_sUrl);
                    m_sJson = JsonConvert.SerializeObject(jtoken,Newtonsoft.Json.Formatting.Indented);

                    // The second argument, false, overwrites the file instead of appending to it.
                    using (StreamWriter sw = new StreamWriter(m_sSettingFullName, false))
                    {
                        sw.Write(m_sJson);
                        sw.Flush();
                        sw.Close();
                    }

                    //重启服务
                    await ExecuteWaitingMethod(async () =>
                    {
                        try
                        {
                            // A restart failure is shown inside the waiting call, and the dialog
                            // is still closed with Ok afterwards.
                            Service.Restart("ESBI");
                        }
                        catch(Exception excep)
                        {
                            ShowErrorMessage(excep.Message);
                        }
                    }, ResourceControl.LoadResString(52798,"正在启动服务，请稍候......"));
                }
                
                SendWinMessageOk();
            }
            catch (Exception excep)
            {
                ShowErrorMessage(excep.Message);
            }
        }

        /// <summary>
        /// 数据检测
        /// </summary>
        /// <returns></returns>
        private bool Valid()
        {
            // Only emptiness is checked; any other text is written into the URL as entered.
            if (string.IsNullOrEmpty(ESBIModel.Port))
            {
                ShowErrorMessage(ResourceControl.LoadResString("69738", "请输入端口号"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// 取消
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
        #endregion

    }
}
