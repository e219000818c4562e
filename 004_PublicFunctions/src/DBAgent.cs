/*
 * Wraps two database connections: a local store whose t_conn table lists the live client
 * connections, and the business database. The business database supplies pending instant messages,
 * FW notices, system settings, users and app mappings, and receives the archived rows. CreateDba
 * must run first, opening the local store from the key and then the business connection from
 * server.ini; CreateInnerDB then rebuilds t_conn before any connection is saved. Connection rows
 * go in through SaveUserInfo and out through DeleteUserInfo, and every read turns them into
 * UserInfo through GetBO_User. Methods that read or archive business data map rows through
 * GetBO_Imq or GetBO_FW, and on an exception they log it and return null, false or an empty or
 * partial result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;
using System.Threading;

/// <summary>
/// 数据库操作类
/// 增加t_conn、ES_ImQ_bak表
/// </summary>
public class DBAgent
{
    /// <summary>
    /// Created by CreateDba2Local and holds only t_conn. It stays null until CreateDba is called,
    /// so every online-user method throws before then.
    /// </summary>
    private IDBAccessor m_oLocalDba; //本地sqlite数据库
    /// <summary>
    /// Business connection used by the message, FW, setting and app queries. MoveImq2Bak also locks
    /// on this object.
    /// </summary>
    private IDBAccessor m_oDba; //业务系统数据库

    /// <summary>
    /// Exposes the business connection to callers that need to run their own statements on it.
    /// </summary>
    public IDBAccessor Dba { get => m_oDba; }

    /// <summary>
    /// 返回数据库类型
    /// </summary>
    public DBMSTypes DBMSType => m_oDba.DBMSType;

    /// <summary>
    /// 创建DBA
    /// </summary>
    public void CreateDba(string key, string fileName = "")
    {
        //创建t_conn表的本地数据库
        CreateDba2Local(key, fileName);

        //创建业务数据库
        CreateDba();
    }

    /// <summary>
    /// 创建信息收集数据库
    /// </summary>
    void CreateDba2Local(string key, string fileName = "")
    {
        // Throwing here stops CreateDba before the business connection is created, so neither
        // field is set.
        if (string.IsNullOrEmpty(key))
        {
            throw new Exception("Must provide parameter 'key' to 'CreateLocalDba'");
        }

        cDBAccessorCreator c = new cDBAccessorCreator();
        m_oLocalDba = c.CreateAccessor_Local(key, fileName);
    }

    /// <summary>
    /// 创建业务数据库连接
    /// </summary>
    void CreateDba()
    {
        var ini = new ServerIni();
        // Reads server.ini from the application base directory on every call. Only the DBMS type
        // and driver type are taken from it here.
        ini.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"));

        cDBAccessorCreator c = new cDBAccessorCreator();
        // The host, port and database name "ESSystem" are fixed. Only the DBMS and driver types
        // come from the ini file.
        IDBAccessor dba = c.CreateAccessor("127.0.0.1", 7777, null, "ESSystem", "", ini.dbmsType, ini.driverType, true, false, "", "");

        m_oDba = dba;
    }

    /// <summary>
    /// 创建具体的数据库连接
    /// </summary>
    public IDBAccessor CreateAppDba(string db)
    {
        var ini = new ServerIni();
        ini.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"));

        cDBAccessorCreator c = new cDBAccessorCreator();
        // Builds the connection the same way as the business connection but for the database the
        // caller names. A new accessor is returned on each call, and the caller keeps it; it is
        // not stored in this class.
        IDBAccessor dba = c.CreateAccessor("127.0.0.1", 7777, null, db, "", ini.dbmsType, ini.driverType, true, false, "", "");

        return dba;
    }

    /// <summary>
    /// 创建内部数据库
    /// </summary>
    public void CreateInnerDB()
    {
        string sql = "";

        //t_conn：连接表
        sql = "drop table if exists t_conn";
        // Dropping first means each call discards every stored connection row, so this belongs at
        // start-up, before clients connect.
        m_oLocalDba.ExecSql(ref sql);

        sql = " create table t_conn(";
        sql += " sessionId text NOT NULL,";
        sql += " uid text NOT NULL,";
        sql += " userLogin text NULL,";
        sql += " userName text NULL,";
        sql += " server text NOT NULL,";
        sql += " db text NOT NULL,";
        sql += " clientIp text NULL,";
        sql += " clientPort integer NULL,";
        sql += " isIm integer NULL";
        sql += " );\n"; //重要，否则创建不成功
        // The table has no key or unique constraint, so only the check in SaveUserInfo keeps a
        // session from being stored twice.
        m_oLocalDba.ExecSql(ref sql);
    }

    #region 在线用户操作

    /// <summary>
    /// 保存连接用户
    /// </summary>
    public void SaveUserInfo(UserInfo info)
    {
        //如果连接已存在，直接返回
        if (this.CheckUserExist(info.SessionId))
        {
            // An existing row is left as it is, so changed fields for a known session are not
            // saved.
            return;
        }

        //如果是新连接
        var ps = new cESParams();
        // The parameter indexes follow the column order of t_conn. isIm is stored as 1 or 0, and
        // GetBO_User reads it back as true only for 1.
        ps.SetText(0, "sessionId", info.SessionId);
        ps.SetText(1, "uid", info.Uid);
        ps.SetText(2, "userLogin", info.UserLogin);
        ps.SetText(3, "userName", info.UserName);
        ps.SetText(4, "server", info.Server);
        ps.SetText(5, "db", info.Db);
        ps.SetText(6, "clientIp", info.ClientIp);
        ps.SetInt(7, "clientPort", info.ClientPort);
        ps.SetInt(8, "isIm", info.IsIm ? 1 : 0);
        m_oLocalDba.InsertTable("t_conn", ps);
    }

    /// <summary>
    /// 根据IP和Port删除连接
    /// </summary>
    public void DeleteUserInfo(string clientKey)
    {
        //clientKey的样式：192.168.100.146:25666            
        string[] arrKey = clientKey.Split(':');

        // The key must look like host:port. A key without ':' makes arrKey[1] throw, and nothing
        // catches that here. The port is matched as text although SaveUserInfo stored it as an
        // integer, and every row for that endpoint is deleted.
        var ps = new cESParams();
        ps.SetText(0, "clientIp", arrKey[0]);
        ps.SetText(1, "clientPort", arrKey[1]);
        m_oLocalDba.DeleteTable("t_conn", ps);
    }

    /// <summary>
    /// 获取所有的在线用户
    /// </summary>
    public System.Collections.Generic.List<UserInfo> GetOnlineUser()
    {
        System.Collections.Generic.List<UserInfo> list = new System.Collections.Generic.List<UserInfo>();
        try
        {
            // Reads the whole table with no filter.
            var rs = m_oLocalDba.SelectTable("t_conn");
            using (rs)
            {
                while (!rs.eof)
                {
                    var uif = this.GetBO_User(rs);
                    if (uif != null)
                    {
                        list.Add(uif);
                    }

                    rs.MoveNext();
                }
            }
            return list;
        }
        catch (Exception ex)
        {
            // If reading fails partway, the users read before the error are still returned.
            modLogFile.WriteLog_("Error in DBAgent.GetOnlineUser:" + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// 根据传入的连接编号获取在线用户（最大不能超过1000）
    /// </summary>
    public System.Collections.Generic.List<UserInfo> GetOnlineUser_BySesIds(string sesIds)
    {
        System.Collections.Generic.List<UserInfo> list = new System.Collections.Generic.List<UserInfo>();
        try
        {
            // Each id is queried on its own, so every listed session is looked up.
            var arr = sesIds.Split(',');
            var ps = new cESParams();
            for (int i = 0; i < arr.Length; i++)
            {
                ps = new cESParams();
                // Ids are not trimmed, so "a, b" looks up " b". A repeated id adds that session's
                // user twice.
                ps.SetText(0, "sessionId", arr[i]);
                var rs = m_oLocalDba.SelectTable("t_conn", "", ps);
                using (rs)
                {
                    while (!rs.eof)
                    {
                        var uif = this.GetBO_User(rs);
                        if (uif != null)
                        {
                            list.Add(uif);
                        }

                        rs.MoveNext();
                    }
                }
            }
            return list;
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in DBAgent.GetOnlineUser_BySesIds" + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// 获取所有在线的用户地址，按照用户进行分组
    /// </summary>
    public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> GetOnlineUser_Group()
    {
        // Built on GetOnlineUser, so a read failure gives an empty or partial dictionary rather
        // than an exception.
        var list = this.GetOnlineUser();
        var dic = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();

        foreach (var uf in list)
        {
            // Example: one user logged in from two clients gives one key whose list holds both
            // addresses.
            string key = uf.UserKey();
            System.Collections.Generic.List<string> its;
            if (dic.ContainsKey(key))
            {
                its = dic[key];
            }
            else
            {
                its = new System.Collections.Generic.List<string>();
                dic.Add(key, its);
            }

            its.Add(uf.Addr());
        }

        return dic;
    }


    /// <summary>
    /// 检查用户是否有效
    /// </summary>
    public bool CheckUserExist(string sesId)
    {
        // Existence is decided by sessionId alone.
        var uif = this.GetOne(sesId);
        return uif != null;
    }

    /// <summary>
    /// 根据sesId获取用户
    /// </summary>
    public UserInfo GetOne(string sesId)
    {
        var ps = new cESParams();
        ps.SetText(0, "sessionId", sesId);
        var rs = m_oLocalDba.SelectTable("t_conn", "", ps);
        UserInfo uif = null;

        using (rs)
        {
            // Only the first matching row is turned into a user.
            if (rs.eof || rs.rowCount == 0)
            {
                return null;
            }
            uif = this.GetBO_User(rs);
        }
        return uif;
    }

    /// <summary>
    /// 根据IP与Port获取用户
    /// </summary>
    public UserInfo GetOne(string ip, int port)
    {
        var ps = new cESParams();
        ps.SetText(0, "clientIp", ip);
        // Unlike DeleteUserInfo, the port is matched here as an integer.
        ps.SetInt(1, "clientPort", port);
        var rs = m_oLocalDba.SelectTable("t_conn", "", ps);
        UserInfo uif = null;

        using (rs)
        {
            if (rs.eof || rs.rowCount == 0)
            {
                return null;
            }
            uif = this.GetBO_User(rs);
        }
        return uif;
    }

    /// <summary>
    /// 根据记录集获取用户
    /// </summary>
    UserInfo GetBO_User(IESRecordset rs)
    {
        // Checking for end of set lets the loops and GetOne pass a recordset that has already run
        // out.
        if (rs.eof || rs.rowCount == 0)
        {
            return null;
        }

        // The constructor takes server and db before clientIp, which differs from the column order
        // of t_conn.
        UserInfo uif = new UserInfo(rs.get_fieldsText("sessionId")
            , rs.get_fieldsText("uid")
            , rs.get_fieldsText("server")
            , rs.get_fieldsText("db")
            , rs.get_fieldsText("clientIp")
            , rs.get_fieldsInt("clientPort")
            , rs.get_fieldsText("userLogin")
            , rs.get_fieldsText("userName")
            , rs.get_fieldsInt("isIm") == 1
            );
        return uif;
    }

    #endregion


    #region 消息类型操作

    /// <summary>
    /// 读取即时发送或非即时发送的消息
    /// atonce：是否为发送即时消息
    /// </summary>
    public List<cImq> GetSengMsg(bool atonce)
    {
        try
        {
            // These names must match the columns that GetBO_Imq reads, including Db.
            string sFields = "ImId,CreTime,UserId,TaskId,AppId,ImBody,SendTime,SourceType,SourceId,UserName,UserLogin,State,ErrDesc,Target,FromDisp,Db";
            string sTab = "ES_v_ImQWaiting_all";
            string sCmd = "";
            if (atonce)
            {
                // The at-once branch ignores SendTime and sends every waiting row of these source
                // types.
                sCmd += "SourceType in (1,2,3)";  //发送类型,0任务,1公文传阅,2公文已发送,3请假为发送,20聊天,21流转取回3天系统通知,2流转结束通知,3会签提交撤回通知（如果是通过URL拼接的标记，本值为 29）
            }
            else
            {
                //SendTime小于等于当前时间
                if (this.DBMSType == DBMSTypes.MYOLE || this.DBMSType == DBMSTypes.MYSQL)
                {
                    // MySQL variants use now() and every other DBMS uses getdate(). The
                    // parenthesis closes on the next line so that the "or" does not spread into
                    // the SourceType filter, giving "(SendTime <= now() or SendTime is null) and
                    // SourceType in (...)".
                    sCmd = "(SendTime <= now()";
                }
                else
                {
                    sCmd = "(SendTime <= getdate()";
                }

                sCmd += " or SendTime is null)";
                sCmd += " and SourceType in (0,4,20,21,22,23)";
            }

            string sSql = "select " + sFields + " from " + sTab + " where " + sCmd;
            var rs = m_oDba.ExecQuery(sSql);
            var list = new List<cImq>();
            using (rs)
            {
                while (!rs.eof)
                {
                    cImq imq = this.GetBO_Imq(rs);
                    if (imq != null)
                    {
                        list.Add(imq);
                    }

                    rs.MoveNext();
                }
            }
            return list;
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in DBAgent.GetSengMsg:" + ex.Message);
            // Returns null rather than an empty list, so callers must test for it.
            return null;
        }
    }

    /// <summary>
    /// 将imq数据移动到imqBak表中
    /// </summary>
    public void MoveImq2Bak(List<cImq> list, string imIds)
    {
        try
        {
            // Nothing moves unless both a non-empty list and an id string are given.
            if (list == null || list.Count == 0 || string.IsNullOrEmpty(imIds)) { return; }

            var ps = new cESParams();

            cESParams p1;
            cESParams p2 = new cESParams();
            // One timestamp is taken for the whole batch. Each bak row's SendTime records when it
            // was moved, not the queued send time.
            DateTime now = DateTime.Now;
            foreach (var imq in list)
            {
                // Only listed ids are moved. Example: with imIds "5,7" and messages 5, 6 and 7,
                // message 6 stays in ES_ImQ.
                if (!Pubfunc.f_itemExists(imq.ImId.ToString(), imIds, ","))
                {
                    continue;
                }

                try
                {
                    // Each message gets its own transaction under the lock. A failure rolls back
                    // that message only, and the loop goes on with the next.
                    lock (this.m_oDba)
                    {
                        m_oDba.BeginTrans();

                        //1、先删除ES_ImQ表中的数据
                        p2 = new cESParams();
                        // ImId is an int, so it is written straight into the statement text.
                        string sSql = "Delete ES_ImQ Where imId = " + imq.ImId;
                        m_oDba.ExecSql(ref sSql, ps);

                        //2、插入ES_ImQ_bak表
                        p1 = p2;
                        p1.SetInt(0, "ImId", imq.ImId);
                        p1.SetDate(1, "CreTime", imq.CreTime);
                        p1.SetInt(2, "UserId", imq.UserId);
                        p1.SetInt(3, "TaskId", imq.TaskId);
                        p1.SetInt(4, "AppId", imq.AppId);
                        p1.SetText(5, "ImBody", imq.ImBody);
                        p1.SetDate(6, "SendTime", now);
                        p1.SetInt(7, "SourceType", (int)imq.SourceType);
                        p1.SetText(8, "SourceId", imq.SourceId);
                        p1.SetText(9, "UserName", imq.UserName);
                        p1.SetText(10, "UserLogin", imq.UserLogin);
                        p1.SetInt(11, "State", (int)imq.State);
                        p1.SetText(12, "ErrDesc", imq.ErrDesc);
                        p1.SetInt(13, "Target", (int)imq.Target);
                        p1.SetText(14, "FromDisp", imq.FromDisp);
                        // Db is not among the columns written to the bak table.
                        m_oDba.InsertTable("ES_ImQ_bak", p1);

                        m_oDba.CommitTrans();
                    }
                }
                catch (Exception ex)
                {
                    modLogFile.WriteLog_("Error in DBAgent.MoveImq2Bak:" + ex.Message);
                    m_oDba.RollbackTrans();
                }
            }

        }
        catch (Exception ex)
        {
            // Reached for failures outside the per-message try, such as a null ImId string or a
            // list error.
            modLogFile.WriteLog_("Error in DBAgent.MoveImq2Bak:" + ex.Message);
            m_oDba.RollbackTrans();
        }
    }

    /// <summary>
    /// 插入Imq数据
    /// </summary>
    void InsertImq(cImq imq)
    {
        try
        {
            cESParams p = new cESParams();
            // No ImId is set, and the queued SendTime is kept as given.
            p.SetDate(0, "CreTime", imq.CreTime);
            p.SetInt(1, "UserId", imq.UserId);
            p.SetInt(2, "TaskId", imq.TaskId);
            p.SetInt(3, "AppId", imq.AppId);
            p.SetText(4, "ImBody", imq.ImBody);
            p.SetDate(5, "SendTime", imq.SendTime);
            p.SetInt(6, "SourceType", (int)imq.SourceType);
            p.SetText(7, "SourceId", imq.SourceId);
            p.SetText(8, "UserName", imq.UserName);
            p.SetText(9, "UserLogin", imq.UserLogin);
            p.SetInt(10, "State", (int)imq.State);
            p.SetText(11, "ErrDesc", imq.ErrDesc);
            p.SetInt(12, "Target", (int)imq.Target);
            p.SetText(13, "FromDisp", imq.FromDisp);
            m_oDba.InsertTable("ES_ImQ", p);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so InsertImqList goes on with the remaining
            // rows and still commits.
            modLogFile.WriteLog_("Error in DBAgent.InsertImq:" + ex.Message);
        }
    }

    /// <summary>
    /// 批量插入数据
    /// </summary>
    public void InsertImqList(List<cImq> list)
    {
        try
        {
            // Rollback runs only when BeginTrans, the loop itself or CommitTrans throws; a null
            // list also lands there. Row failures inside InsertImq never reach this catch.
            m_oDba.BeginTrans();
            foreach (var imq in list)
            {
                this.InsertImq(imq);
            }
            m_oDba.CommitTrans();
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in DBAgent.InsertImqList:" + ex.Message);
            m_oDba.RollbackTrans();
        }
    }

    /// <summary>
    /// 根据记录集获取Imq
    /// </summary>
    cImq GetBO_Imq(IESRecordset rs)
    {
        if (rs.eof || rs.rowCount == 0)
        {
            return null;
        }

        // Enum casts accept any integer without checking. TargetEnable is not read here, so it
        // keeps its default 0.
        return new cImq
        {
            ImId = rs.get_fieldsInt("ImId"),
            CreTime = rs.get_fieldsDate("CreTime"),
            UserId = rs.get_fieldsInt("UserId"),
            TaskId = rs.get_fieldsInt("TaskId"),
            AppId = rs.get_fieldsInt("AppId"),
            ImBody = rs.get_fieldsText("ImBody"),
            SendTime = rs.get_fieldsDate("SendTime"),
            SourceType = (CESEnum_ImQSourceType)rs.get_fieldsInt("SourceType"),
            SourceId = rs.get_fieldsText("SourceId"),
            UserName = rs.get_fieldsText("UserName"),
            UserLogin = rs.get_fieldsText("UserLogin"),
            State = (CESEnum_ImQSendState)rs.get_fieldsInt("State"),
            ErrDesc = rs.get_fieldsText("ErrDesc"),
            Target = (CESEnum_ImQTarget)rs.get_fieldsInt("Target"),
            FromDisp = rs.get_fieldsText("FromDisp"),
            Db = rs.get_fieldsText("Db")
        };
    }

    #endregion


    #region 系统参数操作

    /// <summary>
    /// 获取即时消息配置参数
    /// </summary>
    public bool GetImSetting(ref bool useIm, ref int imPort)
    {
        try
        {
            string sFields = "UseIm,ImListenPort";
            string sTab = "ES_SysInfo";
            string sCmd = "Id = 1";
            string sSql = "select " + sFields + " from " + sTab + " where " + sCmd;

            IESRecordset rs = null;
            // Tries up to 30 times, 3 seconds apart, which blocks the calling thread for about 90
            // seconds before giving up.
            for (int i = 0; i < 30; i++)
            {
                try
                {
                    rs = m_oDba.ExecQuery(sSql);
                    modLogFile.WriteLog_("获取监听端口成功。");
                    break;
                }
                catch (Exception ex)
                {
                    modLogFile.WriteLog_("获取监听端口失败：" + ex.Message + ",继续尝试获取...");
                    Thread.Sleep(3000);
                    continue;
                }
            }
            // Every attempt failed.
            if (rs == null) { return false; }

            using (rs)
            {
                if (rs.eof)
                {
                    // With no Id 1 row, the port falls back to 5222 and useIm keeps the caller's
                    // value.
                    imPort = 5222;
                    return true;
                }

                useIm = rs.get_fieldsInt("UseIm") == 1 ? true : false;
                imPort = rs.get_fieldsInt("ImListenPort");
                // When the stored port is -1, the values are taken from server.ini and written
                // back to ES_SysInfo, so later calls read them from the table. A non-numeric
                // imPort in the ini makes Int32.Parse throw, and the method then returns false.
                if (imPort == -1)
                {
                    ServerIni ini = new ServerIni();
                    ini.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"));
                    cESParams p1 = new cESParams();
                    p1.SetInt(0, "UseIm", ini.enablePrompt);
                    p1.SetInt(1, "ImListenPort", Int32.Parse(ini.imPort));
                    cESParams p2 = new cESParams();
                    p2.SetInt(0, "Id", 1);
                    m_oDba.UpdateTable("ES_SysInfo", p1, p2);
                    m_oDba.CommitTrans();

                    useIm = ini.enablePrompt == 1 ? true : false;
                    imPort = Int32.Parse(ini.imPort);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in DBAgent.GetImSetting:" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 获取待办
    /// </summary>
    public Dictionary<string, List<FW>> GetFWWait()
    {
        try
        {
            string sFields = "NotifyId,DB,TodoWis,DoneWis,DeleteWis";
            string sTab = "ES_FWNotify WITH(NOLOCK)";
            // Only notices with SendState 0 are fetched.
            string sCmd = string.Format("SendState={0}", 0);
            string sOrder = "NotifyId desc";
            // Starts with SQL Server syntax, newest 1000 notices first, and is rewritten below for
            // other DBMS types.
            string sSql = "select top 1000 " + sFields + " from " + sTab + " where " + sCmd + " order by " + sOrder;
            if (m_oDba.DBMSType == DBMSTypes.MYSQL || m_oDba.DBMSType == DBMSTypes.MYOLE)
            {
                // For MySQL this keeps WITH(NOLOCK), which the else-if branch below then removes.
                sSql = "select " + sFields + " from " + sTab + " where " + sCmd + " order by " + sOrder + " limit 1000";
            }

            if (m_oDba.DBMSType == DBMSTypes.DB2)
            {
                // DB2 trace: both the hint and "top 1000" are removed, then "fetch first 1000 rows
                // only WITH UR" is appended after the order by.
                sSql = sSql.Replace("WITH(NOLOCK)", "");
                sSql = sSql.Replace("top 1000 ", "");
                sSql += " fetch first 1000 rows only";
                sSql += " WITH UR";
            }
            else if (m_oDba.DBMSType == DBMSTypes.MYOLE || m_oDba.DBMSType == DBMSTypes.MYSQL || m_oDba.DBMSType == DBMSTypes.OpenGauss)
            {
                sSql = sSql.Replace("WITH(NOLOCK)", "");
            }

            var rs = m_oDba.ExecQuery(sSql);
            Dictionary<string, List<FW>> dic = new Dictionary<string, List<FW>>();

            using (rs)
            {
                while (!rs.eof)
                {
                    FW oFW = GetBO_FW(rs);

                    // Groups notices by their DB value. Example: rows for databases A, A and B
                    // give two keys, with two notices under A and one under B.
                    if (!dic.ContainsKey(oFW.DB))
                    {
                        dic.Add(oFW.DB, new List<FW>());
                    }

                    if (oFW != null)
                    {
                        dic[oFW.DB].Add(oFW);
                    }

                    rs.MoveNext();
                }
            }
            return dic;
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in DBAgent.GetFWWait:" + ex.Message);
            // Returns null, not an empty dictionary, on any error.
            return null;
        }
    }

    /// <summary>
    /// 将FW数据移动到fwBak表中
    /// </summary>
    public void MoveFW2Bak(List<FW> list)
    {
        try
        {
            // Nothing is written for a null or empty list.
            if (list == null || list.Count == 0) { return; }

            m_oDba.BeginTrans();
            cESParams p_sendsucc = new cESParams();
            cESParams p_sendfail = new cESParams();
            cESParams p_key = new cESParams();
            cESParams p_del = new cESParams();
            foreach (var fw in list)
            {
                // An unsent or failed notice stays in ES_FWNotify with its send time, result and
                // state updated. Once its state is stored as non-zero, it no longer matches
                // GetFWWait's SendState filter.
                if (fw.SendState != CESEnum_FWSendState.Succ) //发送失败的，更新ES_FWNotify表的状态
                {
                    // The parameter sets are reused, so they are cleared before each failed
                    // notice.
                    p_sendfail.Clear();
                    p_key.Clear();
                    p_sendfail.SetDate(0, "SendTime", fw.SendTime);
                    p_sendfail.SetText(1, "SendResult", fw.SendResult);
                    p_sendfail.SetInt(2, "SendState", (int)fw.SendState);
                    p_key.SetInt(0, "NotifyId", fw.NotifyId);
                    m_oDba.UpdateTable("ES_FWNotify", p_sendfail, p_key);
                }
                else
                {
                    //发送成功的，先用ES_FWNotify_bak汇总
                    p_sendsucc.SetInt(0, "NotifyId", fw.NotifyId);
                    p_sendsucc.SetText(1, "DB", fw.DB);
                    p_sendsucc.SetText(2, "TodoWis", fw.TodoWis);
                    p_sendsucc.SetText(3, "DoneWis", fw.DoneWis);
                    p_sendsucc.SetText(4, "DeleteWis", fw.DeleteWis);
                    p_sendsucc.SetDate(5, "SendTime", fw.SendTime);
                    p_sendsucc.SetText(6, "SendResult", fw.SendResult);
                    p_sendsucc.SetInt(7, "SendState", (int)fw.SendState);
                    // p_del collects the keys used after the commit to delete the sent rows from
                    // ES_FWNotify.
                    p_del.SetInt(0, "NotifyId", fw.NotifyId);
                }
            }
            // The state updates are committed before the sent notices are deleted and copied into
            // the bak table.
            m_oDba.CommitTrans();

            //将ES_FWNotify_bak相关数据插入到bak表中
            if (p_sendsucc.count > 0)
            {
                m_oDba.DeleteTable("ES_FWNotify", p_del);
                m_oDba.CommitTrans();
                m_oDba.InsertTable("ES_FWNotify_bak", p_sendsucc);
                m_oDba.CommitTrans();
            }
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in DBAgent.MoveFW2Bak:" + ex.Message);
            m_oDba.RollbackTrans();
        }
    }

    /// <summary>
    /// 根据记录集获取FW
    /// </summary>
    FW GetBO_FW(IESRecordset rs)
    {
        if (rs.eof || rs.rowCount == 0)
        {
            return null;
        }

        // Only the five queued columns are read. SendTime, SendResult and SendState are filled in
        // by the sender before MoveFW2Bak.
        return new FW
        {
            NotifyId = rs.get_fieldsInt("NotifyId"),
            DB = rs.get_fieldsText("DB"),
            TodoWis = rs.get_fieldsText("TodoWis"),
            DoneWis = rs.get_fieldsText("DoneWis"),
            DeleteWis = rs.get_fieldsText("DeleteWis")
        };
    }

    /// <summary>
    /// 获取代办配置参数
    /// </summary>
    public bool GetFWSetting(ref string sFWSyscode, ref string sFWUrl)
    {
        try
        {
            string sFields = "FWSyscode,FWUrl";
            string sTab = "ES_SysInfo";
            string sCmd = "Id = 1";
            string sSql = "select " + sFields + " from " + sTab + " where " + sCmd;

            var rs = m_oDba.ExecQuery(sSql);
            using (rs)
            {
                // A missing settings row gives empty strings and still returns true. False comes
                // only from an exception.
                if (rs.eof)
                {
                    sFWSyscode = "";
                    sFWUrl = "";
                    return true;
                }

                sFWSyscode = rs.get_fieldsText("FWSyscode");
                sFWUrl = rs.get_fieldsText("FWUrl");
            }
            return true;
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in DBAgent.GetFWSetting:" + ex.Message);
            return false;
        }
    }

    #endregion

    #region 用户操作

    /// <summary>
    /// 获取所有的ES用户
    /// 因用户是同步的，所以改为获取Key=UserId，Value=LoginName的键值对
    /// </summary>
    public Dictionary<int, string> GetESUser(IDBAccessor dba)
    {
        try
        {
            Dictionary<int, string> dic = new Dictionary<int, string>();
            string sFields = "UserId,UserLogin";
            string sTab = "ES_v_UserRs";
            string sSql = "select " + sFields + " from " + sTab;

            // Uses the connection passed in, so it can read the user view of a database opened
            // through CreateAppDba.
            var rs = dba.ExecQuery(sSql);
            using (rs)
            {
                while (!rs.eof)
                {
                    // If a UserId appears twice, the first login name read is kept.
                    if (!dic.ContainsKey(rs.get_fieldsInt("UserId")))
                    {
                        dic.Add(rs.get_fieldsInt("UserId"), rs.get_fieldsText("UserLogin"));
                    }

                    rs.MoveNext();
                }
            }
            return dic;
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in DBAgent.GetESUser:" + ex.Message);
            return null;
        }
    }
    #endregion


    #region 微信钉钉应用

    /// <summary>
    /// 获取"微信"、"钉钉"映射的应用编号
    /// </summary>
    public List<int> GetWxDDApp()
    {
        var lst = new List<int>();
        try
        {
            // UNION drops AppIds that appear in more than one of the three tables.
            string sSql = "select AppId from ES_WxApp union select AppId from ES_DingApp union select AppId from ES_FsApp";

            var rs = m_oDba.ExecQuery(sSql);
            using (rs)
            {
                while (!rs.eof)
                {
                    lst.Add(rs.get_fieldsInt("AppId"));

                    rs.MoveNext();
                }
            }
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in DBAgent.GetWxDDApp:" + ex.Message);
        }
        // Returns an empty or partial list when the query fails.
        return lst;
    }

    #endregion

}
