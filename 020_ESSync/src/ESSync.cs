/*
 * Holds the shared state of the ESSync partial class: the system-database connection, the settings
 * repository, the queue repository, one error object and a log string. The constructor connects
 * the settings repository to the system database and then reads the licensed feature level that
 * ExecSche checks. Errors are passed to the single CESError through SetError, and log messages are
 * appended, each after a newline, until cleared.
 */
using System;

using CLDBCommon;

namespace ESSync
{
    public partial class ESSync
    {
        CESTypeConnState m_stateSystem;         // 系统库的连接状态
        ESSyncQueueRepo m_oQueueRepo;           // 同步队列的数据访问对象
        #region 变量

        /// <summary>
        /// Every PushErr_ sends its error to SetError on this one object; Exec checks its number
        /// when a run ends.
        /// </summary>
        private CESError m_err = new CESError();    // 数据操作的错误
        private string m_sLog = "";                 // 数据操作时需要返回的信息
        private ESSyncSettingRepo m_oRepo = new ESSyncSettingRepo(); // 数据访问对象
        #endregion
        #region 构造与析构
        public ESSync()
        {
            InitConnState();
        }
        #endregion
        #region 属性
        // 错误实体
        public CESError Err
        {
            get
            {
                return m_err;
            }
        }

        // 错误描述
        public string ErrDesc
        {
            get
            {
                return m_err.ErrDescription;
            }
        }

        // 通用信息
        public string Log
        {
            get
            {
                return m_sLog;
            }
        }
        #endregion
        #region 方法
        // 连接系统库
        private void InitConnState()
        {
            // A nonzero assigned means the connection is already set up, so the connection and
            // feature lookup are skipped.
            if(m_stateSystem.assigned != 0)
            {
                return;
            }
            m_stateSystem = DBHelper.GetConnBeforeLogin("127.0.0.1", 7777, "ESSystem", "");
            m_oRepo.Connect(m_stateSystem);
            // GetFeature must run after m_stateSystem is filled, because it reads server, port,
            // token and version from it.
            GetFeature();
        }

        // 获取当前数据库的收费版本
        private void GetFeature()
        { 
            // 获取是否收费
            bool bRlt = false;
            cESDBWrapperReg dbReg = new cESDBWrapperReg();
            CESTypeConnState conn = m_stateSystem;
            conn.db = "";
            try
            {
                // A thrown error is recorded with -2 and a false result with -3; in either case
                // feature is not assigned here, and ExecSche checks it.
                bRlt = dbReg.B2F8176(conn.server, conn.port, conn.db, conn.token, (int)conn.dbmsType, (int)conn.dbDriverType, 1, 0, "", conn.clientInfo.version);                
            }
            catch (Exception e)
            {
                PushErr_(-2, e.Message);
                return;
            }
            if (bRlt)
            {
                try
                {
                    string sKey = conn.token + conn.db + Convert.ToChar(95).ToString() + Convert.ToChar(98).ToString();
                    var obj = (new cDBAccessorCreator().CreateAccessor_Local(sKey, "").SelectTable("t" + "1", "*", null, "", "", "", false).get_fields(0, ""));
                    // The field text is split on the three-character separator and its third part
                    // is parsed; TryParse sets feature to 0 if that part is not a number, and too
                    // few parts throws into the catch.
                    int.TryParse(obj.ToString().Split(new string[] { "\n\r\t" }, StringSplitOptions.None)[2], out m_stateSystem.loginInfo.feature);
                }
                catch (Exception e)
                {
                    PushErr_(-2, e.Message);
                    return;
                }
            }
            else
            {
                PushErr_(-3, "获取套餐信息失败:(" + dbReg.errNumber.ToString() + ")" + dbReg.errDescription);
                return;
            }
        }

        // 将一个错误放入错误栈
        private void PushErr_(CESError err)
        {
            m_err.SetError(err.ErrNumber, err.ErrDescription);
        }

        // 将一个错误放入错误栈
        private void PushErr_(int errNo, string msg)
        {
            m_err.SetError(errNo, msg);
        }

        // 将一个日志放入日志栈
        private void PushLog_(string msg)
        {
            // Each message adds a newline in front, so Log starts with one after the first push.
            m_sLog = m_sLog + Environment.NewLine + msg;
        }

        // 清理日志栈
        private void ClearLog()
        {
            m_sLog = "";
        }

        // 重置错误和日志
        private void ResetError()
        {
            // Unlike ClearLog, this clears the error as well as the log.
            m_err.Reset();
            m_sLog = "";
        }
        #endregion
    }
}
