namespace DorreRen.Models
{
    using CommunityToolkit.Mvvm.ComponentModel;
    /// <summary>
    /// 共用文档
    /// </summary>
    public partial class ShareDocModel : BaseModel
    {
        /// <summary>
        /// 共用文档
        /// </summary>
        [ObservableProperty]
        private bool _ShareDocChecked;
        /// <summary>
        /// 监听端口
        /// </summary>
        [ObservableProperty]
        private string _ListenPort = "5225";
        /// <summary>
        /// IP和端口
        /// </summary>
        [ObservableProperty]
        private string _ConnIpPort = "";
        /// <summary>
        /// 加密
        /// </summary>
        [ObservableProperty]
        private bool _UseSSL;
        /// <summary>
        /// SSL端口
        /// </summary>
        [ObservableProperty]
        private string _SSLPort = "5226";
        /// <summary>
        /// IP和端口
        /// </summary>
        [ObservableProperty]
        private string _SSLIpPort = "";
        /// <summary>
        /// 证书文件cert
        /// </summary>
        [ObservableProperty]
        private string _SSLCertFile = "";
        /// <summary>
        /// 证书文件key
        /// </summary>
        [ObservableProperty]
        private string _SSLKeyFile = "";
        /// <summary>
        /// Empty constructor: every setting starts from its field initializer, so the plain port is
        /// "5225", the SSL port "5226" and the address, certificate and key paths are empty
        /// strings.
        /// </summary>
        public ShareDocModel()
        {
        }
    }
}
