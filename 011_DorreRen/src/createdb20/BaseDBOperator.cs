/*
 * Serves as the common base for objects that run work through an IDBAccessor. The Connect,
 * ConnectLocal and JoinTrans methods set the accessor and copy its DBMS type into DBMSType2, and
 * some also set the connection state, local database key and working directory. Transactions nest
 * through a counter: BeginTrans opens a real transaction only at depth 0 with none open, and a
 * real commit or rollback happens when the depth is brought back to zero. An operator that joined
 * another's transaction leaves all of this to the owner. Tables registered with SetBOTable get a
 * column-length check when a commit fails with 8152.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;

namespace createdb20
{
    public abstract class BaseDBOperator : ESBaseObj
    {

        #region 数据成员

        /// <summary>
        /// When true, BeginTrans, CommitTrans and both RollbackTrans overloads return at once,
        /// leaving the transaction to the object whose accessor was joined.
        /// </summary>
        protected bool m_bInTransTriggerByOther = false;
        /// <summary>
        /// Counts the BeginTrans calls on this object not yet matched by a commit or rollback.
        /// </summary>
        protected int m_iTransNum = 0;
        protected bool m_bExisting = false;
        protected CESTypeConnState m_oConnState = new CESTypeConnState();

        /// <summary>
        /// 本地数据库Key
        /// </summary>
        protected string m_sLocalDbKey = "";

        protected IDBAccessor m_oDba;
        public IDBAccessor dba
        {
            get { return m_oDba; }
        }
        public CESTypeConnState st { get { return m_oConnState; } }
        private List<BOTable> m_oBOTables = new List<BOTable>();
        #endregion

        /// <summary>
        /// Starts as the application base directory and is replaced by DBHelper.GetKKWkDir in
        /// Connect and JoinTrans(BaseDBOperator).
        /// </summary>
        protected string m_sSourceFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public override DBMSTypes DBMSType2 { get; set; }

        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "", string serverIniInfo = "")
        {
            CESTypeConnState stOther = st;
            // A non-empty otherDB replaces the database name before the accessor is created.
            if (otherDB != "") stOther.db = otherDB;
            m_oDba = DBHelper.CreateDba(stOther, serverIniInfo);



            if (m_oDba == null)
            {
                System.Console.WriteLine("m_oDba == null!!!");
            }

            // Connecting again ends any earlier joined state, so this object controls its own
            // transactions; the nesting counter keeps its value.
            m_bInTransTriggerByOther = false;
            m_oConnState = stOther;

            // The local key comes from localDbKey if given, otherwise from the passed state's
            // webLocalDBKey, otherwise from its db.
            if (!string.IsNullOrEmpty(localDbKey))
            {
                m_sLocalDbKey = localDbKey;
            }
            else
            {
                m_sLocalDbKey = !string.IsNullOrEmpty(st.webLocalDBKey) ? st.webLocalDBKey : st.db;
            }

            m_sSourceFilePath = DBHelper.GetKKWkDir(m_oConnState, "");

            DBMSType2 = m_oDba.DBMSType;
        }

        public void Connect(IDBAccessor dba)
        {
            // Only the accessor and DBMS type change; the connection state, local key and joined
            // flag keep their values.
            m_oDba = dba;

            DBMSType2 = m_oDba.DBMSType;
        }


        public void ConnectLocal(string key, string fileName = "")
        {
            m_oDba = DBHelper.CreateDba2Local(key, fileName);
            m_sLocalDbKey = key;

            DBMSType2 = m_oDba.DBMSType;
        }


        protected IDBAccessor GetLocalDba(string key = "", string fileName = "")
        {
            // Falls back from the argument to the stored local key and then to the accessor's
            // database name; each call creates a new accessor.
            if (string.IsNullOrEmpty(key))
                key = m_sLocalDbKey;
            if (string.IsNullOrEmpty(key))
                key = m_oDba.db;

            return DBHelper.CreateDba2Local(key, fileName);
        }

        public void JoinTrans(IDBAccessor dba)
        {
            m_oDba = dba;
            m_bInTransTriggerByOther = true;
            DBMSType2 = m_oDba.DBMSType;
        }

        public void JoinTrans(BaseDBOperator x)
        {
            // The connection state is taken before joining, so the local key can fall back to its
            // db and the working directory can be rebuilt from it.
            m_oConnState = x.m_oConnState;
            JoinTrans(x.m_oDba);
            m_sLocalDbKey = string.IsNullOrEmpty(x.m_sLocalDbKey) ? m_oConnState.db : x.m_sLocalDbKey;

            m_sSourceFilePath = DBHelper.GetKKWkDir(m_oConnState, "");
            DBMSType2 = m_oDba.DBMSType;
        }

        /// <param name="markInTrans"> 本对象开启过事务</param>
        public void BeginTrans(ref bool markInTrans)
        {
            if (m_bInTransTriggerByOther) return;

            // With two nested BeginTrans calls the depth becomes 2 but the database sees one
            // BeginTrans. A joined operator returns without setting markInTrans.
            if (m_iTransNum == 0 && !m_oDba.inTrans)
                m_oDba.BeginTrans();
            m_iTransNum++;
            markInTrans = true;
        }

        /// <param name="markInTrans"> 本对象开启过事务</param>
        public bool CommitTrans(ref bool markInTrans)
        {
            if (m_bInTransTriggerByOther) return true;

            bool bActualCommit = false;
            try
            {
                // From depth 2, the first CommitTrans only lowers the count to 1 and returns true;
                // the second reaches 0 and commits.
                m_iTransNum--; if (m_iTransNum < 0) { m_iTransNum = 0; } // in case.初始值两个地方重要：1）单独启动本类对象的事务，值为0；2）外部转移过来事务，值为1
                markInTrans = false;
                if (m_iTransNum == 0 && m_oDba.inTrans)
                {
                    bActualCommit = true;
                    m_oDba.CommitTrans();
                    if (m_oDba.errNumber != 0)
                    {
                        // 当提交事务出错时，实际事务是Commit失败了，但是代码会进入这个catch！！！
                        throw (new Exception(m_oDba.errDescription));
                    }
                }

                return true;
            }
            catch
            {
                // Any failure in the try, including one thrown by the accessor's CommitTrans, is
                // recorded through SetErr with the accessor's error text and number, and the
                // method returns false.
                SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);

                if (m_oDba.errNumber == 8152)
                {//8152-字符串或二进制数据将被截断
                    try
                    {
                        // Each registered table checks its own column lengths; the first exception
                        // from those checks is recorded with number -1 and ends the loop.
                        foreach (BOTable t in m_oBOTables)
                        {
                            t.CheckColumnLen();
                        }
                    }
                    catch (Exception ex) { SetErr(ex.Message, -1, CESEnum_ErrType.Customed); }
                }
                return false;
            }
            finally
            {
                // The registered tables are released only when a database commit was attempted,
                // whether or not it succeeded, so inner commits keep them for the outermost one.
                if (bActualCommit)
                {
                    m_oBOTables.Clear();
                }
            }
        }

        protected void RollbackTrans()
        {
            if (m_bInTransTriggerByOther) return;
            //通过自己的代码开启过事务，就需要进入此函数进行处理; 
            //也有可能没有通过自己的代码开启过事务，但是上层可能用的底层直接调用
            if (m_oDba.inTrans)
            {       //真实的事务操作都在m_oDba内部进行.inTrans为false，则上级代码直接进行了事务控制
                // This overload ignores nesting: it rolls back whatever is open and resets the
                // depth to 0.
                m_oDba.RollbackTrans();
                m_iTransNum = 0;
            }
        }
        protected void RollbackTrans(ref bool markInTrans)
        {
            if (m_bInTransTriggerByOther) return;
            // Only a level this caller marked is unwound. The database rollback waits until the
            // depth returns to 0; e.g. from depth 2 this call only lowers it to 1.
            if (!markInTrans) return;

            markInTrans = false;
            if (m_iTransNum > 0) m_iTransNum--;
            if (m_iTransNum == 0 && m_oDba.inTrans)
                m_oDba.RollbackTrans();
        }

        /// <summary>
        /// inTrans is passed by value, so this call does not clear the caller's own flag.
        /// </summary>
        protected void EndTrans(bool inTrans)
        {
            // A level still marked here was neither committed nor rolled back (a refusal returned
            // inside it): it unwinds as a rollback, so the outermost one leaves no transaction open.
            RollbackTrans(ref inTrans);
        }



        #region 内部函数

        /// <summary>
        /// Asks SqlHelper for the text of funcName for the connected accessor's DBMS type.
        /// </summary>
        protected string dbFuncSpec(CESEnum_dbFunc funcName)
        {
            return SqlHelper.dbFuncSpec(funcName, this.m_oDba.DBMSType);
        }


        /// <summary>
        /// Builds a table bound to the local database named by m_sLocalDbKey, with fields kk as
        /// Text and rn and cn as Integer; the table is not filled or saved here.
        /// </summary>
        protected BOTable CreateLocalDt(string dtName)
        {
            BOTable odt = new BOTable();
            odt.ConnectLocal(m_sLocalDbKey, "");
            odt.SetTableName(dtName, "", "", "", "");
            odt.AddField("kk", ESDataTypes.DATypeText, "", "", 0, false, CESEnum_SysId.none,

                            false, "", "", 0, false, true, "", 0, "", "");
            odt.AddField("rn", ESDataTypes.DATypeInteger, "", "", 0, false, CESEnum_SysId.none,

                            false, "", "", 0, false, true, "", 0, "", "");
            odt.AddField("cn", ESDataTypes.DATypeInteger, "", "", 0, false, CESEnum_SysId.none,

                            false, "", "", 0, false, true, "", 0, "", "");

            return odt;
        }

        /// <summary>
        /// Registered tables are used only for the column-length check after a failed commit, and
        /// are cleared after the next real commit attempt.
        /// </summary>
        protected void SetBOTable(BOTable t)
        {
            m_oBOTables.Add(t);
        }

        #endregion
    };
}
