/*
 * Holds the web server settings: web URL, port, database name and host, proxy details, map key and
 * app name, and the MDM database exclusion list. The constructor calls GetSettings, so each new
 * instance starts with the stored values or the defaults. Callers change the properties and call
 * RecordSettings to write them back through Util.WriteSetting.
 */
using System;
using System.Collections.Generic;


namespace EsWeb.Models
{
    /// <summary>
    /// 系统设置
    /// </summary>
    public class ESServerInfo
    {
        /// <summary>
        /// web服务器地址属性
        /// </summary>
        public String WebUrl { get; set; }

        private CESError m_err = new CESError();

        /// <summary>
        /// 端口号属性
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 数据库名属性
        /// </summary>
        public String Db { get; set; }
 
        /// <summary>
        /// 数据库主机属性
        /// </summary>
        public String Host { get; set; }


        /// <summary>
        /// MDM忽略数据库属性
        /// </summary>
        public String MDMExceptDBs { get; set; }

        
        /// <summary>
        /// 代理服务器地址
        /// </summary>
        public string ProxyServer { get; set; }


        /// <summary>
        /// 代理服务器端口
        /// </summary>
        public int ProxyPort { get; set; }


        public string ProxyPwd { get; set; }


        public string ProxyUser { get; set; }


        public string ProxyDomain { get; set; }


        public string TxMapKey { get; set; }


        public string TxMapAppName { get; set; }

        /// <summary>
        /// 错误处理
        /// </summary>
        public CESError err
        {
            get
            {
                return m_err;
            }
        }


        /// <summary>
        /// 初始化构造ESServerInfo实例
        /// </summary>
        public ESServerInfo()
        {
            GetSettings();
        }

        /// <summary>
        /// 测试连接数据库
        /// </summary>
        /// <returns></returns>
        public Boolean TestConnect()
        {
           
            return true;
        }


        /// <summary>
        /// 记录web的设置信息到web.config文件中
        /// </summary>
        public void RecordSettings()
        {
            // Writes the editable settings as key/value pairs. MDMExceptDBs is read in GetSettings
            // but is not among these keys.
            Util.WriteSetting(new Dictionary<string, string>()
            {
                {"WebUrl",WebUrl },
                {"Port", Port.ToString()},
                {"DB",Db },
                {"Host", Host},

                {"ProxyServer", ProxyServer },
                {"ProxyPort", ProxyPort.ToString() },
                {"ProxyUser", ProxyUser },
                {"ProxyPwd", ProxyPwd },
                {"ProxyDomain", ProxyDomain },
                {"TxMapKey", TxMapKey },
                {"TxMapAppName",TxMapAppName },
            });
        }

        /// <summary>
        /// 从web.config文件中读取记录的配置信息
        /// </summary>
        void GetSettings()
        {
            WebUrl = Util.GetSetting("WebUrl", "");
            Db = Util.GetSetting("Db", "ESSystem");
            Host = Util.GetSetting("Host", "127.0.0.1");
            String sPort = Util.GetSetting("Port", "7777");
            ProxyServer = Util.GetSetting("ProxyServer", "");
            string ProxyPortTmp = Util.GetSetting("ProxyPort", "");
            // int.TryParse sets its out value to 0 when parsing fails, so an empty or non-numeric
            // ProxyPort gives 0; the 80 assigned first is always overwritten.
            int ptmp = 80;
            int.TryParse(ProxyPortTmp, out ptmp);
            ProxyPort = ptmp;
            ProxyUser = Util.GetSetting("ProxyUser", "");
            ProxyPwd = Util.GetSetting("ProxyPwd", "");
            ProxyDomain = Util.GetSetting("ProxyDomain", "");
            TxMapKey= Util.GetSetting("TxMapKey", "");
            TxMapAppName = Util.GetSetting("TxMapAppName", "");
            // A missing Port key parses the default "7777", but a stored non-numeric value gives 0
            // for the same TryParse reason.
            int tmp = 7777;
            int.TryParse(sPort, out tmp);
            Port = tmp;
            MDMExceptDBs = Util.GetSetting("MDMExceptDBs", "");


        }


    }

}
