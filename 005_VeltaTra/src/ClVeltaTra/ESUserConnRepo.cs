/*
 * Converts login requests and server session replies to and from separator-joined strings, and
 * uses them to open an initial connection. ESUserConnHelper writes CESTypeConnApplyInfo with a
 * leading separator so the reader can take the separator from the string itself. It writes
 * CESTypeSessionInfo with three random leading characters that its reader strips off.
 * ESUserConnRepo.GetInitConn handshakes through a DBAgent, fills in missing client details, sends
 * the serialized login and decodes the returned session string into the connection result and
 * state. It then confirms that an ES_SesLog row exists for the new session.
 */
using System;
using CLDBCommon;

namespace ClVeltaTra
{
    /// <summary>
    /// 获取连接信息和登陆信息的工具类
    /// </summary>
    public class ESUserConnHelper
    {
        /// <summary>
        /// 登陆参数拼接的分隔符标识符
        /// </summary>
        private const string cstSplit = "<<!~>>";
        /// <summary>
        /// 序列化登陆参数
        /// </summary>
        /// <param name="apply"></param>
        /// <returns></returns>
        public static string LoginInfoSeria(CESTypeConnApplyInfo apply)
        {
            // Array order sets the positions LoginInfoDeseria reads: index 0 is db and index 17 is
            // macAddr. The reader takes macAddr only when 18 parts are present, so new fields go
            // at the end to keep older strings readable.
            string[] arr =
            {
                apply.db,
                apply.loginName,
                apply.pwd,
                ((int)apply.AppNo).ToString(),
                apply.clnVersion,
                apply.userVerifyLevel.ToString(),
                apply.ipAddr,
                apply.hostname,
                apply.errTimes.ToString(),
                apply.changePwd?"1":"0",
                apply.newPwd,
                apply.noAuthFromCmd?"1":"0",
                apply.uidMatchedByFp.ToString(),
                apply.verCode,
                apply.loginAddtional,
                ((int)apply.loginType).ToString(),
                apply.openId,
                apply.macAddr,
            };
            // The separator is also placed in front, so two fields "a" and "b" give
            // "<<!~>>a<<!~>>b". String.Join writes null fields as empty text.
            return cstSplit + String.Join(cstSplit, arr);
        }
        /// <summary>
        /// 对登陆参数反序列化
        /// </summary>
        /// <param name="s"></param>
        /// <param name="apply"></param>
        public static void LoginInfoDeseria(string s, ref CESTypeConnApplyInfo apply)
        {
            // The separator is read from the input's first six characters rather than from the
            // constant, so the writer's prefix must be exactly as long as cstSplit. An input
            // shorter than that makes Substring throw.
            string sep = s.Substring(0, cstSplit.Length);
            s = s.Substring(cstSplit.Length);
            var arr = s.Split(new string[]{sep}, StringSplitOptions.None);
            // A string with nothing after the prefix splits into one part. In that case only
            // mustUpgrade and clnVersion are set, and every other field of apply keeps its
            // incoming value.
            if(arr.Length == 1)
            {
                //不是本APISERVER的CIS服务指定了该APISERVER 那么此时只传来当前的clv
                apply.mustUpgrade = true;
                apply.clnVersion = "0";
                return;
            }
            // Indexes 0 to 16 are required. A string with between 2 and 16 parts throws
            // IndexOutOfRangeException partway through, leaving apply partly overwritten.
            apply.db = arr[0];
            apply.loginName = arr[1];
            apply.pwd = arr[2];
            apply.AppNo = (CESEnum_AppNo)Pubfunc.ToInt(arr[3]);
            apply.clnVersion = arr[4];
            apply.userVerifyLevel = Pubfunc.ToInt(arr[5]);
            apply.ipAddr = arr[6];
            apply.hostname = arr[7];
            apply.errTimes = Pubfunc.ToInt(arr[8]);
            // Any text other than "0" reads as true, which matches the "1" or "0" that
            // LoginInfoSeria writes for flags.
            apply.changePwd = arr[9] != "0";
            apply.newPwd = arr[10];
            apply.noAuthFromCmd = arr[11] != "0";
            apply.uidMatchedByFp = Pubfunc.ToInt(arr[12]);
            apply.verCode = arr[13];
            apply.loginAddtional = arr[14];
            apply.loginType = (CESEnum_LoginType)Pubfunc.ToInt(arr[15]);
            apply.openId = arr[16];
            // macAddr is optional, so a 17-part string from a writer without it still decodes and
            // leaves macAddr unchanged.
            if (arr.Length >= 18)
            {
                apply.macAddr = arr[17];
            }
        }
        /// <summary>
        /// 对SessionInfo反序列化
        /// </summary>
        /// <param name="s"></param>
        /// <param name="sesInfo"></param>
        public static void SessionInfoDeseria(string s, ref CESTypeSessionInfo sesInfo)
        {
            //去掉序列化时加在最前的三个随机字符
            s = s.Substring(3);
            // Unlike LoginInfoDeseria, this split uses the constant separator, because
            // SessionInfoSeria puts random characters in front instead of a separator.
            var arr = s.Split(new string[]{cstSplit}, StringSplitOptions.None);
            sesInfo.e = Pubfunc.ToInt(arr[0]);
            sesInfo.rd = Pubfunc.ToInt(arr[1]);
            sesInfo.regState = Pubfunc.ToInt(arr[2]);
            sesInfo.pwdErrTimes = Pubfunc.ToInt(arr[3]);
            sesInfo.pwdExpired = arr[4] != "0";
            sesInfo.useOTPAuth = arr[5] != "0";
            sesInfo.otpTokenId = arr[6];
            sesInfo.sesId = arr[7];
            sesInfo.userId = Pubfunc.ToInt(arr[8]);
            sesInfo.uType = (CESEnum_UserType)Pubfunc.ToInt(arr[9]);
            sesInfo.userLogin = arr[10];
            sesInfo.userName = arr[11];
            sesInfo.un = Pubfunc.ToInt(arr[12]);
            sesInfo.version = arr[13];
            sesInfo.appId = Pubfunc.ToInt(arr[14]);
            sesInfo.htdp = arr[15] != "0";
            sesInfo.hcw = arr[16] != "0";
            sesInfo.db = arr[17];
            sesInfo.licUserName = arr[18];
            sesInfo.cax = arr[19];
            sesInfo.loginErrResult = (CESEnum_LoginErrResult)Pubfunc.ToInt(arr[20]);
            sesInfo.fpTemplates = arr[21];
            sesInfo.fpUserIds = arr[22];
            sesInfo.loginType = (CESEnum_LoginType)Pubfunc.ToInt(arr[23]);
            sesInfo.dbServer = arr[24];
            // The enum is parsed by name, because SessionInfoSeria writes dbmsType.ToString(). A
            // name that is not a member throws ArgumentException.
            sesInfo.dbmsType = (CLDBCommon.DBMSTypes)Enum.Parse(typeof(CLDBCommon.DBMSTypes), arr[25]);
            // The trailing fields are optional for shorter strings. bit defaults to 32,
            // dbDriverType defaults to 0, and the token pair needs at least 29 parts. With exactly
            // 28 parts, arr[27] is ignored, the token stays empty and the expiry becomes two hours
            // from now.
            sesInfo.bit = arr.Length >= 27 ? Pubfunc.ToInt(arr[26]) : 32;
            sesInfo.authToken = arr.Length >= 29 ? arr[27] : "";
            // The text being parsed was written by SessionInfoSeria in the "yyyy-MM-dd HH:mm:ss"
            // pattern.
            sesInfo.authTokenExpire = arr.Length >= 29 ? DateTime.Parse(arr[28], new DftFormat()) : DateTime.Now.AddHours(2);
            sesInfo.dbDriverType = (CLDBCommon.EnumDriverType)(arr.Length >= 30 ? Pubfunc.ToInt(arr[29]) : 0);
        }
        /// <summary>
        /// 序列化SessionInfo
        /// </summary>
        /// <param name="sesInfo"></param>
        /// <returns></returns>
        public static string SessionInfoSeria(CESTypeSessionInfo sesInfo)
        {
            // These 30 entries sit at the same indexes SessionInfoDeseria reads, from e at index 0
            // to dbDriverType at index 29.
            string[] arr =
            {
                sesInfo.e.ToString(),
                sesInfo.rd.ToString(),
                sesInfo.regState.ToString(),
                sesInfo.pwdErrTimes.ToString(),
                sesInfo.pwdExpired?"1":"0",
                sesInfo.useOTPAuth?"1":"0",
                sesInfo.otpTokenId,
                sesInfo.sesId,
                sesInfo.userId.ToString(),
                ((int)sesInfo.uType).ToString(),
                sesInfo.userLogin,
                sesInfo.userName,
                sesInfo.un.ToString(),
                sesInfo.version,
                sesInfo.appId.ToString(),
                sesInfo.htdp?"1":"0",
                sesInfo.hcw?"1":"0",
                sesInfo.db,
                sesInfo.licUserName,
                sesInfo.cax,
                ((int)sesInfo.loginErrResult).ToString(),
                sesInfo.fpTemplates,
                sesInfo.fpUserIds,
                ((int)sesInfo.loginType).ToString(),
                sesInfo.dbServer,
                sesInfo.dbmsType.ToString(),
                sesInfo.bit.ToString(),
                sesInfo.authToken,
                sesInfo.authTokenExpire.ToString("yyyy-MM-dd HH:mm:ss"),
                ((int)sesInfo.dbDriverType).ToString()
            };
            string ret = String.Join(cstSplit, arr);
            // The three random characters carry no data. SessionInfoDeseria removes them by
            // position, so the prefix must stay exactly three characters long.
            ret = Pubfunc.RandomString(3) + ret;//加到最前
            return ret;
        }
    }
    /// <summary>
    /// 此类为AppServer获取连接信息的工具类 直接与数据库交互
    /// </summary>
    public class ESUserConnRepo: ESBaseObj
    {
        public override DBMSTypes DBMSType2 { get; set; }
        /// <summary>
        /// 获取连接信息
        /// </summary>
        /// <param name="apply"></param>
        /// <param name="connRet"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool GetInitConn(CESTypeConnApplyInfo apply, ref CESTypeConnRet connRet, 
            ref CESTypeConnState x)
        {
            // Each failing stage records its error through SetErr and returns false. The ref state
            // x is filled step by step, so a caller can find it partly set even after a failure.
            DBAgent dbAgent = new DBAgent();
            // Locality is checked first because, for a local server, x is later replaced
            // wholesale.
            var isLocal = new cDBAccessorCreator().CheckIsLocal(apply.server);
            dbAgent.Init(apply.server + ":" + apply.port, apply.proxy);
            // Refused connections, error 10061, are reported as message 24605 naming the server.
            // Any other handshake error passes the agent's own text and number through.
            if (!dbAgent.Shakehand())
            {
                //10061 目标计算机拒绝连接 此时给出明确的提示
                if(dbAgent.ErrNum == 10061)
                {
                    SetErr(24605, apply.server);
                }
                else
                {
                    SetErr(dbAgent.ErrDesc, dbAgent.ErrNum, CESEnum_ErrType.Customed);
                }
                return false;
            }
            // Only empty strings are replaced here, so a null hostname, ipAddr or macAddr is sent
            // as it is. The MAC address is not looked up when DBHelper.ExecOnWeb() is true.
            if(apply.hostname == "")
            {
                apply.hostname = ComputerHelper.GetComputerName();
            }
            if(apply.ipAddr == "")
            {
                apply.ipAddr = ComputerHelper.GetIps();
            }
            if (apply.macAddr == "" && !DBHelper.ExecOnWeb())
            {
                apply.macAddr = ComputerHelper.GetMacAddr();
            }
            // Here null also triggers the default, unlike the three fields above.
            if(string.IsNullOrEmpty(apply.clnVersion))
            {
                apply.clnVersion = GetLocalVersion();
            }
            // Serialization comes after the defaults are filled in, so the filled values are what
            // the server receives.
            string loginInfo = ESUserConnHelper.LoginInfoSeria(apply);
            string rSessionInfo = "";
            var strToken = "";
            // loginRet is not checked until later. The session string is decoded first so that
            // password error counts, fingerprint data and the expiry flag reach connRet even when
            // login fails.
            var loginRet = dbAgent.Login(apply.server, apply.port, apply.proxy, loginInfo, ref rSessionInfo, ref strToken);
            x.server = apply.server;
            x.port = apply.port;
            CESTypeSessionInfo sesInfo;
            sesInfo = new CESTypeSessionInfo();
            // With an empty reply, sesInfo stays a freshly constructed object, so the later reads
            // of sesId, db and the other fields see its defaults.
            if(!string.IsNullOrEmpty(rSessionInfo))
            {
                ESUserConnHelper.SessionInfoDeseria(rSessionInfo, ref sesInfo);
                connRet.pwdErrTimes = sesInfo.pwdErrTimes;
                connRet.loginErrResult = sesInfo.loginErrResult;
                connRet.fpTemplates = sesInfo.fpTemplates;
                connRet.fpUserIds = sesInfo.fpUserIds;
                connRet.pwdExpired = sesInfo.pwdExpired;
                x.clientInfo.version = sesInfo.version;
                connRet.bit = sesInfo.bit;
            }
            if(isLocal)
            {
                // This replaces x entirely, discarding server, port and the version set above.
                // That is why proxy, db, token and version are assigned again after this point.
                x = DBHelper.GetConnBeforeLogin("127.0.0.1", 7777, "ESSystem");
            }
            x.proxy = apply.proxy;
            // A null proxy becomes an empty ProxyInfo, so x.proxy is never null after this line.
            x.proxy = x.proxy ?? new ProxyInfo();
            x.isLocal = isLocal ? 1 : 0;
            x.db = sesInfo.db;
            x.token = strToken;
            x.clientInfo.version = sesInfo.version;
            x.dbmsType = sesInfo.dbmsType;
            x.dbDriverType = sesInfo.dbDriverType;
            // Login counts as failed if Login returned false or the reply carried no session id.
            // Error 1134 whose text contains "[49]" is reported as message 1133, and other errors
            // pass through unchanged.
            if(!loginRet || string.IsNullOrEmpty(sesInfo.sesId))
            {
                if (dbAgent.ErrNum == 1134)
                {
                    if (dbAgent.ErrDesc.Contains("[49]"))
                    {
                        SetErr(1133);
                    }
                    else
                    {
                        SetErr(dbAgent.ErrDesc, dbAgent.ErrNum, CESEnum_ErrType.Customed);
                    }
                }
                else
                {
                    SetErr(dbAgent.ErrDesc, dbAgent.ErrNum, CESEnum_ErrType.Customed);
                }
                return false;
            }
            // Past the failure check, sesInfo holds a real session, so its identity and token
            // fields are copied into x.
            x.dbServer = sesInfo.dbServer;
            x.assigned = 1;
            x.clientInfo.computerName = apply.hostname;
            x.clientInfo.ip = apply.ipAddr;
            x.clientInfo.edition = sesInfo.e;
            x.clientInfo.caxAvailable = sesInfo.cax;

            x.loginInfo.appId = sesInfo.appId;
            x.loginInfo.appNo = (int)apply.AppNo;
            x.loginInfo.sesId = sesInfo.sesId;
            x.loginInfo.userId = sesInfo.userId;
            x.loginInfo.userName = sesInfo.userName;
            x.loginInfo.authToken = sesInfo.authToken;
            x.loginInfo.authTokenExpire = sesInfo.authTokenExpire;
            x.loginInfo.agentId = 0;

            x.loginInfo.loginOk = true;
            x.loginInfo.userLogin = sesInfo.userLogin;
            x.clientInfo.version = sesInfo.version;
            x.clientInfo.regState = sesInfo.regState;
            x.clientInfo.rd = sesInfo.rd;

            // The accessor is built from the fully populated x, so the ES_SesLog query below runs
            // with the new session's connection details.
            var dba = DBHelper.CreateDba(x);
            CLDBCommon.cESParams param = new CLDBCommon.cESParams();
            param.SetText(0, "SesId", x.loginInfo.sesId);
            try
            {
                var dsSesLog = dba.SelectTable("ES_SesLog", "1", param, "", "ESSystem");
                // No row for this session id is treated as a failed connection, reported with
                // resource message R40203 and error number -1.
                if (dsSesLog.eof)
                {
                    SetErr(ResourceExternal.LoadResString("R40203"), -1, CESEnum_ErrType.Customed);
                    return false;
                }
            }
            catch (Exception e)
            {
                // Query exceptions become an error result with number -1 instead of propagating to
                // the caller.
                SetErr(e.Message, -1, CESEnum_ErrType.Customed);
                return false;
            }
            return true;
        }
        /// <summary>
        /// 获取本地登记的版本号
        /// </summary>
        /// <returns></returns>
        string GetLocalVersion()
        {
            // Supplies clnVersion when the request left it null or empty.
            return Pubfunc.GetESVersion();
        }
    }
}
