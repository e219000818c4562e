using System;
using System.Data.Common;




/// <summary>
/// 服务器共享文档设置
/// </summary>
public class ESShareDocSetting
{
    /// <summary>
    /// 使用共享文档
    /// </summary>
    public bool UseShareDoc;
    /// <summary>
    /// 共享文档加密传输
    /// </summary>
    public bool ShareDocUseSSL;
    /// <summary>
    /// 共享文档服务端口
    /// </summary>
    public int ShareDocSvrListenPort = 5225;
    /// <summary>
    /// 共享文档IP对应端口
    /// </summary>
    public string ShareDocSvrIpPort = "";
    /// <summary>
    /// 共享文档服务端SSL端口
    /// </summary>
    public int ShareDocSvrSSLPort = 5226;
    /// <summary>
    /// 共享文档服务端IP对应SSL端口
    /// </summary>
    public string ShareDocSvrSSLIpPort = "";
    /// <summary>
    /// 共享文档服务端证书
    /// </summary>
    public string ShareDocSvrSSLCertFile = "";
    /// <summary>
    /// 共享文档服务端密钥
    /// </summary>
    public string ShareDocSvrSSLKeyFile = "";

    /// <summary>
    /// 获取客户端连接服务端文档服务的http URL
    /// </summary>
    /// <param name="st"></param>
    /// <returns></returns>
    public string GetShareDocServerUrl(CESTypeConnState st)
    {
        // Builds "host:port" with the plain (non-SSL) port even when ShareDocUseSSL is set; the
        // SSL port comes only from GetConnPortSSL.
        return cIMA.GetIp(st.server) + ":" + this.GetConnPort(st.server).ToString();
    }

    /// <summary>
    /// 获取共享文档服务端连接端口
    /// </summary>
    /// <param name="ip"></param>
    /// <returns></returns>
    public int GetConnPort(string ip)
    {
        // Every failure path returns ShareDocSvrListenPort, so callers always get a port and never
        // see an exception from this lookup.
        try
        {
            // With no server IP there is nothing to match, so the default listen port is used.
            if (string.IsNullOrEmpty(ip))
            {
                return this.ShareDocSvrListenPort;
            }
            if (string.IsNullOrEmpty(this.ShareDocSvrIpPort))
            {
                return this.ShareDocSvrListenPort;
            }

            foreach (string ipp in this.ShareDocSvrIpPort.Split('|'))
            {
                string[] tmp = ipp.Split(':');
                // IP comparison is case-insensitive, so host names in the list match regardless of
                // case.
                if (tmp[0].ToLower() == ip.ToLower())
                {
                    // An entry with no ':' makes tmp[1] throw, and a non-numeric port makes
                    // int.Parse throw; both land in the catch and yield the default listen port,
                    // so one bad entry only matters if it is reached before a match.
                    return int.Parse(tmp[1]);
                }
            }
            return this.ShareDocSvrListenPort;
        }
        catch (Exception)
        {
            return this.ShareDocSvrListenPort;
        }
    }
    /// <summary>
    /// 获取共享文档服务端连接端口SSL
    /// </summary>
    /// <param name="ip"></param>
    /// <returns></returns>
    public int GetConnPortSSL(string ip)
    {
        // Every failure path returns ShareDocSvrSSLPort, so this lookup never throws to the
        // caller.
        try
        {
            if (string.IsNullOrEmpty(ip))
            {
                return this.ShareDocSvrSSLPort;
            }
            if (string.IsNullOrEmpty(this.ShareDocSvrSSLIpPort))
            {
                return this.ShareDocSvrSSLPort;
            }
            // ShareDocSvrSSLIpPort uses the same "ip:port|ip:port" layout as ShareDocSvrIpPort but
            // is looked up independently, so a server may be listed in one map and not the other.
            foreach (string ipp in this.ShareDocSvrSSLIpPort.Split('|'))
            {
                string[] tmp = ipp.Split(':');
                if (tmp[0].ToLower() == ip.ToLower())
                {
                    // Same parsing rules as GetConnPort: a malformed matched entry falls through
                    // to the catch and returns ShareDocSvrSSLPort.
                    return int.Parse(tmp[1]);
                }
            }
            return this.ShareDocSvrSSLPort;
        }
        catch (Exception)
        {
            return this.ShareDocSvrSSLPort;
        }
    }
}


/// <summary>
/// Web端设置。登录会话端口等
/// </summary>
public class cESWebConfig : BOItem
{
    /// <summary>
    /// Every string starts as "" rather than null, so readers of a fresh object can concatenate or
    /// compare without null checks.
    /// </summary>
    public cESWebConfig():base()
    {
        WCDefaultCulture = "";
        WCLinkURLEncode = false;
        WCHost = "";
        WCPort = 0;
        WCDefalutApp = "";
        WCDefaultUser = "";
        WCUseGlobalLoginUI = false;
        WCRequestMainURL = "";
        WCExternalVerify = false;
        WCPortalSource = "";
        WCPortalSecretKey = "";
        WCWebSocketType = 0;
        // Default WebSocket listen port; the share document defaults use 5225 and 5226 beside it.
        WCWebSocketPort = 5224;
        WCLoginStatusVerify = false;
        WCVerifyCodeAtLogin = false;
        WCVerifyCodeCharCount = 0;
        WCVerifyCodeType = 0;
        WCVerifyCodeUpLow = false;
        WCShowNews = false;
        WCProxyServer = "";
        WCProxyPort = 0;
        WCProxyUser= "";
        WCProxyPwd= "";
        WCProxyDomain = "";
        WCMbWebUrl = "";
        WCMbIP = "";
        WCTxMapAppName = "";
        WCTxMapKey = "";
    }

    /// <summary>
    /// 是否需要对链接添加编码
    /// </summary>
    public bool WCLinkURLEncode;

    public string WCDefaultCulture { get; set; }
    /// <summary>
    /// 访问Web主机HTTP
    /// </summary>
    public string WCHost { get; set; }
    /// <summary>
    /// 访问WEB应用
    /// </summary>
    public string WCDefalutApp { get; set; }
    /// <summary>
    /// 访问WEB数据库登录用户的帐号
    /// </summary>
    public string WCDefaultUser { get; set; }
    /// <summary>
    /// 访问Web主机端口HTTP
    /// </summary>
    public int WCPort;

    /// <summary>
    /// 使用全局登录界面
    /// </summary>
    public bool WCUseGlobalLoginUI;

    /// <summary>
    /// 工作流程访问令牌和工作流程首页的URL获取。使用{BaseURL}代表当前UI域名
    /// </summary>
    public string WCRequestMainURL { get; set; }

    /// <summary>
    /// 使用外部认证
    /// </summary>
    public bool WCExternalVerify;
    
    public string WCPortalSource { get; set; }

    public string WCPortalSecretKey { get; set; }
    /// <summary>
    /// WebSocket 客户端主机类型0用户工作站IP，1会话IP,2主机IP
    /// </summary>
    public int WCWebSocketType;
    /// <summary>
    /// WebSocket 客户端监听端口
    /// </summary>
    public int WCWebSocketPort;

    /// <summary>
    /// 登录时检查登录状态
    /// </summary>
    public bool WCLoginStatusVerify;

    /// <summary>
    /// 登录时需要输入验证码
    /// </summary>
    public bool WCVerifyCodeAtLogin;

    /// <summary>
    /// 验证码包含的字符个数
    /// </summary>
    public int WCVerifyCodeCharCount;
    /// <summary>
    /// 验证码内容类型，0数字和大小字符，1只有数字，2只有大小字符
    /// </summary>
    public int WCVerifyCodeType;
    /// <summary>
    /// 验证码是否区分大小写
    /// </summary>
    public bool WCVerifyCodeUpLow;
    /// <summary>
    /// 显示资讯
    /// </summary>
    public bool WCShowNews;
    /// <summary>
    /// 代理服务器和端口
    /// </summary>
    public string WCProxyServer { get; set; }

    public int WCProxyPort;
    public string WCProxyUser { get; set; }
    public string WCProxyPwd { get; set; }
    public string WCProxyDomain { get; set; }
    /// <summary>
    /// 移动端可访问的URL，例如http://portal.example/cgi/mbportal.esp
    /// </summary>
    public string WCMbWebUrl { get; set; }
    /// <summary>
    /// 移动端登录会话服务IP,例如203.0.113.46:8866
    /// </summary>
    public string WCMbIP { get; set; }



    /// <summary>
    /// 天地图key
    /// </summary>
    public string WCTxMapKey { get; set; }


    /// <summary>
    /// 腾讯地图应用名称
    /// </summary>
    public string WCTxMapAppName { get; set; }

    /// <summary>
    /// Nothing runs after saving this configuration.
    /// </summary>
    internal override void AfterSave_()
    {
        
    }
}

/// <summary>
/// 附加设置，工作流平台系统设置。
/// 需要重载erpnet.cs的GetSysSetting服务
/// </summary>
public class cESSysSetting : BOItem
{

    /// <summary>
    /// Strings are set to "" so unset options read as empty, not null; ResetPwd is the one flag
    /// that starts as true.
    /// </summary>
    public cESSysSetting()
        : base()
    {
        Id = 0;
        Id_0 = 0;
        UseSms = false;
        UseIm = false;
        Spec = "";
        SysPwd = "";
        TimeOut = 0;
        TimeOutExceptionUsers = "";
        LoginImage = "";
        LoginNewsUrl = "";
        LoginTitle = "";
        HasLoginTitle = false;
        CustomIcon = "";
        UseOtpAuth = false;
        OtpConfName = "";
        OtpConf = "";
        SavePwdAllowed = false;
        UseNfs = false;
        LoginHeaderImage = "";
        LoginWindowCaption = "";
        RegUserEnabled = false;
        // Password reset is on unless explicitly turned off.
        ResetPwd = true;
        UseSmtp = false;
        ConsolidatedAccount = false;
        IpList = "";
        TaskErrRemind = "";
        AdminCantViewLog = false;
        AdminCantDelLog = false;
        DBManageTool = "";
        HideESHelper = false;
    }

    /// <summary>
    /// The setter is internal, so only this assembly can assign the record identifier.
    /// </summary>
    public int Id
    {
        get;
        internal set;
    }

    /// <summary>
    /// Internal companion of Id, also zeroed in the constructor.
    /// </summary>
    internal int Id_0 { get; set; }
    /// <summary>
    /// 是否启用短信模块
    /// </summary>
    public bool UseSms { get; set; }
    /// <summary>
    /// 是否启用即时消息模块
    /// </summary>
    public bool UseIm { get; set; }

    /// <summary>
    /// 工作流平台的补充版本列表
    /// </summary>
    public string Spec { get; set; }
    /// <summary>
    /// 系统密码
    /// </summary>
    public string SysPwd { get; set; }
    /// <summary>
    /// 自动注销的时间[1,120] MIN
    /// </summary>
    public int TimeOut { get; set; }
    /// <summary>
    /// 不受超时设置影响的客户端程序。例如BSO只会影响曙光引擎
    /// </summary>
    public string TimeOutExceptionUsers;
    /// <summary>
    /// 禁止管理员查看日志
    /// </summary>
    public bool AdminCantViewLog;
    /// <summary>
    /// 禁止管理员删除日志。
    /// </summary>
    public bool AdminCantDelLog;
    /// <summary>
    /// 登录界面背景图或XMIW登录界面背景图文件名
    /// </summary>
    public string LoginImage { get; set; }
    /// <summary>
    /// 登录界面资讯链接，用于显示资讯的远程地址
    /// </summary>
    public string LoginNewsUrl { get; set; }
    /// <summary>
    /// XMIW系统登录界面的系统标题文本信息
    /// </summary>
    public string LoginTitle { get; set; }
    /// <summary>
    /// 是否显示XMIW系统登录界面的系统标题文本信息
    /// </summary>
    public bool HasLoginTitle { get; set; }
    /// <summary>
    /// 客户端的应用图标索引；0代表默认，1时代表使用LoginHeaderImage
    /// </summary>
    public string CustomIcon { get; set; }
    /// <summary>
    /// 云通用二次认证逻辑
    /// </summary>
    public bool UseOtpAuth { get; set; }
    /// <summary>
    /// 云通用二次认证APP名字
    /// </summary>
    public string OtpConfName { get; set; }
    /// <summary>
    /// 云通用二次认证APP通道配置
    /// </summary>
    public string OtpConf { get; set; }

    /// <summary>
    /// 允许保存密码功能
    /// </summary>
    public bool SavePwdAllowed { get; set; }

    /// <summary>
    /// 是否启用自由流程节点。此功能需要NFs模块，会修改格式表
    /// </summary>
    public bool UseNfs { get; set; }

    /// <summary>
    /// 登录界面头图
    /// </summary>
    public string LoginHeaderImage { get; set; }
    /// <summary>
    /// 登录界面窗口的主标题
    /// </summary>
    public string LoginWindowCaption { get; set; }

    /// <summary>
    /// 自助注册用户
    /// </summary>
    public bool RegUserEnabled { get; set; }
    /// <summary>
    /// 自助注册用户时需要邮箱
    /// </summary>
    public bool RegEmailRequired { get; set; }
    /// <summary>
    /// 新注册用户时通知管理员
    /// </summary>
    public bool RegEmailNotify { get; set; }
    /// <summary>
    /// 用户允许重置密码
    /// </summary>
    public bool ResetPwd { get; set; }

    /// <summary>
    /// 凭证接口参考SMTP
    /// </summary>
    public bool UseSmtp { get; set; }
    /// <summary>
    /// 显示自动登录
    /// </summary>
    public bool ShowAutoLogin { get; set; }

    /// <summary>
    /// 统一账号
    /// </summary>
    public bool ConsolidatedAccount { get; set; }
    /// <summary>
    /// 域名后缀
    /// </summary>
    public string DomainName { get; set; }

    /// <summary>
    /// （网站连接各种资源所使用的全局控制）当前系统允许的URL请求的模块名称，
    /// 运行web客户端访问，如果多个模块名称使用|分割。
    /// 为空时代表允许任何访问
    /// </summary>
    public string AllowUrlRequest { get; set; }

    /// <summary>
    /// 验证码的类型0字母和数字1数字2字母
    /// </summary>
    public int SmsVerifyType { get; set; }
    /// <summary>
    /// 验证码的长度
    /// </summary>
    public int SmsVerifyLength { get; set; }
    /// <summary>
    /// 验证码不区分大小写
    /// </summary>
    public bool SmsVerifyIgnoreCase{ get; set; }

    public bool LoginFp { get; set; }
    /// <summary>
    /// 标识该服务的系统码
    /// </summary>
    public string FWSyscode { get; set; }
    /// <summary>
    /// 航天标识和寄存调运接口基础地址
    /// </summary>
    public string FWUrl { get; set; }

    /// <summary>
    /// 航天标识和寄存调运接口地址
    /// </summary>
    public string IpList { get; set; }

    /// <summary>
    /// 维保模式
    /// </summary>
    public bool MaintainUser { get; set; }


    /// <summary>
    /// 登录界面展示多个资讯ads"XX公司|co|公司文化建设会议|URL$1|融合应用_A||融合应用代办$2"
    /// </summary>
    public string Ads { get; set; }


    /// <summary>
    /// ESTask.报错的提醒。当ESTask连续出现超时报错时给指定用户发消息提示
    /// </summary>
    public string TaskErrRemind { get; set; }

    /// <summary>
    /// 启用极简登录
    /// </summary>
    public bool SmsLogin { get; set; }

    /// <summary>
    /// 使用数据库管理工具
    /// </summary>
    public string DBManageTool = "";
    /// <summary>
    /// Nothing runs after saving the system settings.
    /// </summary>
    internal override void AfterSave_()
    {
    }
    /// <summary>
    /// XMIW系统的当前版本
    /// </summary>
    public string Version = "";
    /// <summary>
    /// 隐藏工作流小助手
    /// </summary>
    public bool HideESHelper;
}
