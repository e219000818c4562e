using EsWeb;
using EsWeb.Utility.ESWebCore;
using System;
using System.Runtime.Serialization;
using EsWeb.Utility;
using static ICSharpCode.SharpZipLib.Zip.ExtendedUnixData;
using Newtonsoft.Json;


namespace EsWeb.Models {
    /// <summary>
    /// Per-user connection state that is kept between requests. The database accessor is never
    /// serialized; only its key travels, and the accessor is rebuilt from that key when needed.
    /// </summary>
    [Serializable]
    public class ConnInfo : JsonSerializeObj {
        /// <summary>
        /// 登陆名，用于检查有没有在线连接
        /// </summary>
        public string UserLoginName;
        /// <summary>
        /// 客户端界面是否登陆，没退出就是已登陆状态。
        /// </summary>
        public int connCount;

        public bool addLogOnLogout = false;
        public int AcctDay = 0;
        public bool HasWorkFlow;
        public string loginAppName;// 用户通过哪种方式登录的系统
        public string loginInfoForShow;

        public CESType_UserOption m_oUserOption = null;
        /// <summary>
        /// Excluded from serialization, so after the state is restored this is null until localDba
        /// or localDBKey rebuilds it.
        /// </summary>
        [NonSerialized]
        private CLDBCommon.IDBAccessor _localDba = null;
        /// <summary>
        /// Marked JsonProperty so this private key is still written to JSON and can be restored
        /// with the rest of the state.
        /// </summary>
        [JsonProperty]
        private string _localDBKey = null; // 随着状态存储在redis里
        public CESTypeConnState m_stateForBradeTix;
        public string DftRtId;
        public int feature;
        public string clnVersion;
        public int un;
        public int licType;

        /// <summary>
        /// Reads through m_stateForBradeTix.loginInfo, so that state must be set before this is
        /// read.
        /// </summary>
        public bool workByReplacer {
            get {
                return m_stateForBradeTix.loginInfo.workAsAgent;
            }
        }

        /// <summary>
        /// Returns the agent id from the login info; 0 when there is no agent.
        /// </summary>
        public int replacerId {
            get {
                if (m_stateForBradeTix.loginInfo.agentId != 0) {
                    return m_stateForBradeTix.loginInfo.agentId;
                }

                return 0;
            }
        }
        public string replacerName {
            get {
                return m_stateForBradeTix.loginInfo.agentName;
            }
        }

        /// <summary>
        /// Built lazily from _localDBKey. It stays null while no key is set.
        /// </summary>
        internal CLDBCommon.IDBAccessor localDba {
            get {
                if (_localDba == null && _localDBKey != null) {
                    _localDba = DBHelper.CreateDba2Local(_localDBKey);
                }
                return _localDba;
            }
            set {
                _localDba = value;
            }
        }
        /// <summary>
        /// The getter can open the local database and create tables. JsonIgnore keeps serialization
        /// from running it; the private field is serialized instead.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string localDBKey {
            get {
                // Set-up is needed when a key exists but no accessor has been built yet.
                bool needInit = !string.IsNullOrEmpty(_localDBKey) && _localDba == null;
                // With Redis, the accessor is rebuilt here, and the local database check decides
                // whether set-up runs.
                if (App.UseRedis && needInit) {
                    // 2020.3.2这里有个严重的问题，访问数据库需要读取状态
                    _localDba = DBHelper.CreateDba2Local(_localDBKey);
                    needInit = !localDB.LocalDBIsInit(_localDba, null);
                }
                // The order matters: connect with the key, open the local DB, then build the
                // accessor and create the tables through it.
                if (needInit) {
                    cESM m = new cESM();
                    m.Connect(m_stateForBradeTix, "", _localDBKey);
                    m.OpenLocalDB();
                    _localDba = DBHelper.CreateDba2Local(_localDBKey);
                    WebContentHelper wch = new WebContentHelper(_localDba);
                    // 创建 
                    wch.CreateTab();
                }
                return _localDBKey;
            }
            set {
                _localDBKey = value;
            }
        }
        /// <summary>
        /// 帐套Id
        /// </summary>
        public string SesId {
            get {
                return m_stateForBradeTix.loginInfo.sesId;
            }
        }

        /// <summary>
        /// 用户Id
        /// </summary>
        public int UserId {
            get {
                return m_stateForBradeTix.loginInfo.userId;
            }
        }

        public ConnInfo() : base() {
        }

        public ConnInfo(SerializationInfo info, StreamingContext context)
           : base(info, context) {
        }

        /// <summary>
        /// Static, so one value is shared by every connection, not kept per user.
        /// </summary>
        public static bool NewPage = true; // 当前是否为新页面

    }

    /// <summary>
    /// Carries the same three values as ConnInfo.feature, un and licType.
    /// </summary>
    class aaInfo {
        public int feature { get; set; }
        public int un { get; set; }
        public int licType { get; set; }
    }
}
