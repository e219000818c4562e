/*
 * Reads and changes login session rows through the BOSet table layer. The main table is the
 * ESSystem session table ES_SesLog, read through ES_v_SesLog. Sub tables in the application
 * database hold the user, the application's copy of the session row, used auto numbers, report
 * cases, work items, ES_Tmp checkouts and workflow cases. Connect must run first, because it
 * stores the application database name that Init_ reads when it declares those sub tables. GetOne,
 * GetList and VerifySes turn main-table rows into CESType_Session objects via _GetBO. OnBehalf and
 * UnBehalf swap the acting user on both session rows in one transaction, Terminate releases what a
 * list of sessions holds and then deletes them, and BeginOne creates a session through a stored
 * procedure.
 */
using VeltaTra;
using LdapForNet;
using System.DirectoryServices;
using System.Net.Mail;

public class ESSessionRepo : BOSet
{
    private const int cstErrStart = 55500;
    /// <summary>
    /// Declares the main table and every sub table with their fields. It reads m_sAppDb, so it must
    /// run after Connect has set that field. Connect calls it before _ConnectTablesToDba so the
    /// tables exist when they are bound.
    /// </summary>
    protected override void Init_() //vm
    {
        // AppName, AppAlias, Db and AuthToken further down are declared with no display name or
        // length and with the final flag true, unlike the other fields. _GetBO reads all of them
        // except AppAlias.
        SetMainTable("ES_SesLog", "ES_v_SesLog", "", "", "", "");
        // SesId is the only main field passed true after its length. Every lookup in this class
        // filters on it.
        AddFldInMain("SesId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInMain("AppId", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("Computer", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("Ip", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("BeginTime", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("UserLogin", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);

        AddFldInMain("UserId", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("UserName", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 300);
        AddFldInMain("AgentId", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("AgentName", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 300);
        AddFldInMain("LastActTime", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ModuName", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("LoginType", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ServerName", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);

        AddFldInMain("AppName", ESDataTypes.cString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("AppAlias", ESDataTypes.cString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Db", ESDataTypes.cString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("AuthToken", ESDataTypes.cString, "", "", 0, false, CESEnum_SysId.none, true);

        // Every sub table is bound to m_sAppDb. ES_User supplies the name and login of a user id
        // for OnBehalf and UnBehalf.
        AddSubTable("ES_User", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, m_sAppDb);
        AddFldInSub("ES_User", "UserId", ESDataTypes.cInt, "", "", 0, true);
        AddFldInSub("ES_User", "UserName", ESDataTypes.cString, "", "", 0);
        AddFldInSub("ES_User", "UserLogin", ESDataTypes.cString, "", "", 0);

        // The application's session row, whose user cESM takes as the operator (ES_v_SessionUser).
        AddSubTable("ES_SesLog", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, m_sAppDb);
        AddFldInSub("ES_SesLog", "SesId", ESDataTypes.cString, "", "", 20, true);
        AddFldInSub("ES_SesLog", "UserLogin", ESDataTypes.cString, "", "", 50);
        AddFldInSub("ES_SesLog", "UserId", ESDataTypes.cInt, "", "", 0);
        AddFldInSub("ES_SesLog", "UserName", ESDataTypes.cString, "", "", 300);
        AddFldInSub("ES_SesLog", "AgentId", ESDataTypes.cInt, "", "", 0);
        AddFldInSub("ES_SesLog", "AgentName", ESDataTypes.cString, "", "", 300);

        // Used numbers per session. Terminate copies rows with State 1 to ES_IdDel and deletes
        // them, then sets rows with State 3 to State 2. TheId and StdId together form the
        // alternate key declared below.
        AddSubTable("ES_IdUsed", "ES_v_IdUsed", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, m_sAppDb);
        AddFldInSub("ES_IdUsed", "TheId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, true);
        AddFldInSub("ES_IdUsed", "StdId", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_IdUsed", "SesId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_IdUsed", "RcId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_IdUsed", "WiId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_IdUsed", "State", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_IdUsed", "Prefix", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_IdUsed", "Prefix_1", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_IdUsed", "Ymd", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_IdUsed", "Yy", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_IdUsed", "Mm", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_IdUsed", "Dd", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddAk("ES_IdUsed", "TheId,StdId");

        // Receives the copies of released ES_IdUsed rows. Terminate fills one row per copied
        // number and inserts them all with a single Add2DB.
        AddSubTable("ES_IdDel", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, m_sAppDb);
        AddFldInSub("ES_IdDel", "StdId", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_IdDel", "TheId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, true);
        AddFldInSub("ES_IdDel", "Prefix", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_IdDel", "Prefix_1", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_IdDel", "Ymd", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_IdDel", "Yy", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_IdDel", "Mm", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_IdDel", "Dd", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_IdDel", "RcId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);

        // Terminate finds the report cases whose OpenBySesId is one of the ended sessions. It
        // either deletes them or rewrites their four Open columns.
        AddSubTable("ES_RepCase", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, m_sAppDb);
        AddFldInSub("ES_RepCase", "RcId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInSub("ES_RepCase", "State", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);

        AddFldInSub("ES_RepCase", "OpenBySesId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_RepCase", "OpenState", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0); //0-不可修改，1-可修改，2-共享文档打开
        AddFldInSub("ES_RepCase", "OpenBy", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_RepCase", "OpenByName", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);

        AddSubTable("ES_WorkItem", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, m_sAppDb);
        AddFldInSub("ES_WorkItem", "WiId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInSub("ES_WorkItem", "PiId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_WorkItem", "State", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_WorkItem", "CheckoutBySesId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_WorkItem", "CheckoutBy", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_WorkItem", "CheckoutByName", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);

        // Terminate clears these checkout columns for rows checked out by the ended sessions.
        AddSubTable("ES_Tmp", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, m_sAppDb);
        AddFldInSub("ES_Tmp", "RtId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInSub("ES_Tmp", "IfCheckout", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_Tmp", "CheckOutBy", ESDataTypes.cInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_Tmp", "CheckOutByName", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        AddFldInSub("ES_Tmp", "CheckoutBySesId", ESDataTypes.cString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_Tmp", "UpdTime", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);

        // ES_WfCase and ES_WiTodo are declared with their key alone, which is all Terminate needs
        // to delete them by PiId and by WiId.
        AddSubTable("ES_WfCase", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, m_sAppDb);
        AddFldInSub("ES_WfCase", "PiId", ESDataTypes.cString, "", "", 20, true);

        AddSubTable("ES_WiTodo", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, m_sAppDb);
        AddFldInSub("ES_WiTodo", "WiId", ESDataTypes.cString, "", "", 20, true);
    }

    private CESType_Session m_oPureObj = new CESType_Session();

    /// <summary>
    /// Application database name. It is empty until Connect sets it. It is used for the sub tables,
    /// for the repositories opened in VerifySes and Terminate, and for logging in Terminate.
    /// </summary>
    private string m_sAppDb = "";
    public ESSessionRepo()
    {
    }

    /// <summary>
    /// Descriptions for LoginType values 0 to 11. They are loaded once per process through a
    /// resource lookup that is given the text shown as its second argument, and _GetBO indexes the
    /// dictionary directly.
    /// </summary>
    private static Dictionary<int, string> m_hLoginTypeDesc = new Dictionary<int, string>()
    {
        {0, ResourceExternal.LoadResString(55516, "客户端")},
        {1, ResourceExternal.LoadResString(55517, "网页")},
        {2, ResourceExternal.LoadResString(55518, "旧版移动应用")},
        {3, ResourceExternal.LoadResString(55519, "企业微信")},
        {4, ResourceExternal.LoadResString(55520, "IOS")},
        {5, ResourceExternal.LoadResString(55521, "安卓")},
        {6, ResourceExternal.LoadResString(55522, "微信公众号")},
        {7, ResourceExternal.LoadResString(55523, "钉钉应用")},
        {8, ResourceExternal.LoadResString(55524, "微信小程序")},
        {9, ResourceExternal.LoadResString(55525, "勤哲BI")},
        {10, "WPS Addin"},
        {11, ResourceExternal.LoadResString(55528, "飞书应用")},
    };

    private CESType_Session _GetBO(int index = 0) //vm
    {
        // The object is marked as already stored, because it is built only from a row the query
        // returned.
        CESType_Session it = new CESType_Session();
        it.ExistsInDB = true;

        // index selects the record. The default 0 is the first one, which is what GetOne relies on
        // after filtering by a single SesId.
        it.Id = MainTable.GetFldValue<string>("SesId", index);
        it.AppId = MainTable.GetFldValue<int>("AppId", index);
        it.Computer = MainTable.GetFldValue<string>("Computer", index);
        it.Ip = MainTable.GetFldValue<string>("Ip", index);
        it.BeginTime = MainTable.GetFldValue<DateTime>("BeginTime", index);
        it.UserLogin = MainTable.GetFldValue<string>("UserLogin", index);

        it.UserId = MainTable.GetFldValue<int>("UserId", index);
        it.UserName = MainTable.GetFldValue<string>("UserName", index);
        it.AgentId = MainTable.GetFldValue<int>("AgentId", index);
        it.AgentName = MainTable.GetFldValue<string>("AgentName", index);
        it.LastActTime = MainTable.GetFldValue<DateTime>("LastActTime", index);
        it.ModuName = MainTable.GetFldValue<string>("ModuName", index);
        it.LoginType = (CESEnum_LoginType)MainTable.GetFldValue<int>("LoginType", index);
        // A LoginType outside 0 to 11 has no entry, so the indexer throws KeyNotFoundException and
        // the whole read fails.
        it.LoginTypeDesc = m_hLoginTypeDesc[(int)it.LoginType];
        it.AppName = MainTable.GetFldValue<string>("AppName", index);
        it.Db = MainTable.GetFldValue<string>("Db", index);
        it.ServerName = MainTable.GetFldValue<string>("ServerName", index);
        it.AuthToken = MainTable.GetFldValue<string>("AuthToken", index);

        return it;
    }

    private enum ErrCode
    {
        Undefined = -1,
    }

    public void Connect(CESTypeConnState st)
    {
        // Order matters here. m_sAppDb is set before Init_ passes it to every AddSubTable, and the
        // tables are connected only after Init_ has declared them. The base Connect is given
        // ESSystem as the database name.
        m_sAppDb = st.db;
        Connect(st, "ESSystem");
        Init_();

        _ConnectTablesToDba();
    }
    //获取一个Session对象
    public CESType_Session GetOne(string sesId)
    {
        // Clears the values and filters left by an earlier call, so only this SesId filter
        // applies.
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("SesId", sesId);
        // A failed query and a missing session both give null, so callers cannot tell them apart
        // from the return value.
        if (!GetOne())
        {
            return null;
        }
        if (MainTable.RecordNum == 0)
        {
            return null;
        }
        return _GetBO();
    }

    //解析来自客服端的ses
    public CESTypeConnState_LoginInfo VerifySes(string ses) //vm
    {
        // Every failure path returns this object as created. Callers therefore have to check
        // loginOk, which is set true only on the last step.
        CESTypeConnState_LoginInfo userInfo = new CESTypeConnState_LoginInfo();
        // The string is split on colons, and parts 1 and 2 are the session id and the token; part
        // 0 is never read. For example, "x:ABC:9f" gives the id ABC and the token 9f. A string
        // with fewer than three parts makes the index throw IndexOutOfRangeException, and nothing
        // in this method catches it.
        string sesId = ses.Split(':')[1];
        string token = ses.Split(':')[2];
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("SesId", sesId);
        if (!GetOne())
        {
            return userInfo;
        }
        if (MainTable.RecordNum == 0)
        {
            return userInfo;
        }
        CESType_Session ses1 = _GetBO();
        // The token sent by the client must equal DBHelper.SM3 of the stored AuthToken, and a
        // session with no stored token is refused. Only this case and a missing user set m_err; a
        // missing session returns without an error.
        if (string.IsNullOrEmpty(ses1.AuthToken) || token != DBHelper.SM3(ses1.AuthToken))
        {
            m_err.SetError(-1, "ses not exists", "");
            return userInfo;
        }
        userInfo.appId = ses1.AppId;
        userInfo.sesId = ses1.Id;
        userInfo.userId = ses1.UserId;
        userInfo.userName = ses1.UserName;
        userInfo.userLogin = ses1.UserLogin;
        userInfo.appName = ses1.AppName;
        userInfo.loginType = ses1.LoginType;

        // The user is loaded from the application database, because the admin and role flags
        // copied below are not stored on the session row.
        ESUserRepo userR = new ESUserRepo();
        userR.Connect(st, m_sAppDb);
        ESUser user = userR.GetOne(ses1.UserId, null);
        if (user == null)
        {
            m_err.SetError(userR.ErrInfo);
            return userInfo;
        }

        // appNo is always set to Web, whatever the LoginType of the session is.
        userInfo.appNo = (int)CESEnum_AppNo.Web;
        userInfo.isAdmin = user.IsAdministrator;
        userInfo.isDeptAdmin = user.IsDeptAdmin;
        userInfo.isProcessAdmin = user.IsProcAdmin;
        userInfo.isAuthAdmin = user.IsAuthAdmin;
        userInfo.isDesigner = user.IsDesigner;
        userInfo.isNoticeAdmin = user.IsNoticeAdmin;
        userInfo.isLogAdmin = user.IsLogAdmin;
        userInfo.isNfsAdmin = user.IsNfsAdmin;
        userInfo.isDeptNfsAdmin = user.IsDeptNfsAdmin;
        userInfo.isAIUser = user.IsAIUser; 

        // loginOk becomes true only once both the token and the user have been checked.
        userInfo.chargeDeptId = user.ChargeDeptIds;
        userInfo.userLinkId = user.LinkId;
        userInfo.loginOk = true;

        return userInfo;
    }

    //appId为0代表获取Es_System库中所有应用下的Session; appId不为0代表获取相应应用库下所有的Session
    public ESSessions GetList(int appId = 0)
    {
        ESSessions objs = new ESSessions();

        // Only the filters are cleared here, unlike in GetOne. With appId 0 no filter is set, so
        // every session in the table is read.
        MainTable.ClearFilter();

        if (appId != 0)
        {
            MainTable.SetFilter("AppId", appId);
        }
        // Returns null when the query fails, while a query with no rows gives an empty collection.
        if (!GetList(true, false, "", false, "", "", false, false))
        {
            return null;
        }

        for (int j = 0; j < MainTable.RecordNum; j++)
        {
            CESType_Session it = _GetBO(j);
            // Each session is stored under its SesId and is also reached by position below as
            // objs[0] and objs[b].
            objs.Add(it.Id, it);
        }

        // 获取角色和部门信息
        if (appId != 0 && objs.Count > 0)
        {
            // The user repository is opened on the Db of the first session, so all sessions of one
            // appId are read against that one database. A single user list then serves every
            // session. For example, if sessions belong to users 4 and 9 and only user 4 is in the
            // list, user 4's session gets a department and roles and user 9's session keeps
            // neither.
            CESTypeConnState st1 = st;
            st1.db = objs[0].Db;

            ESUserRepo userRepo = new ESUserRepo();
            userRepo.Connect(st1);

            // One query loads the users for all sessions, instead of one query per session.
            ESUsers users = userRepo.GetList("", 0, -1, "", false, "", false, 0, false, true, false);

            for (int b = 0; b < objs.Count; b++)
            {

                if (users.ContainsId(objs[b].UserId))
                {
                    objs[b].DeptFullName = users.ItemById(objs[b].UserId).DeptFullName;
                    objs[b].RoleNames = users.ItemById(objs[b].UserId).RoleNames;
                }
            }
        }

        return objs;
    }
    public bool CheckSesIdExists(string sesId) //vm
    {
        // Values and filters are not cleared first, unlike in GetOne. The result is true only when
        // the query succeeds and finds exactly one row.
        MainTable.SetFilter("SesId", sesId);
        return GetOne(true, "", "", true, false) && MainTable.RecordNum == 1;
    }

    //代办转交
    public bool OnBehalf(string sesId, int clientId)
    {
        // Makes clientId the acting user of session sesId and keeps the session's current user as
        // its agent. The client's name and login are read before the transaction starts, so an
        // unknown client stops here with that lookup's error.
        BOTable userTable = SubTable("ES_User");

        userTable.ClearFilter();
        userTable.SetFilter("UserId", clientId);
        if (!userTable.GetOne(""))
        {
            SetErr(userTable.ErrInfo);
            return false;
        }
        string clientName = userTable.GetFldText("UserName");
        string clientLogin = userTable.GetFldText("UserLogin");

        bool ret = false;
        try
        {
            // Both session rows are updated in one transaction. A failed update returns false
            // before CommitTrans, and the finally block always calls EndTrans with ret, also on
            // that early return.
            BeginTrans(ref ret);
            // ESSystem's session row and the application's are written alike.
            foreach (BOTable t in new[] { MainTable, SubTable("ES_SesLog") })
            {
                t.ClearValues();
                t.SetFldValue("SesId", sesId, sesId);
                // AgentId and AgentName get the column names UserId and UserName in plainText
                // state, while the new values below use normal state. In one update the row's
                // current user therefore moves into the agent columns while the user columns are
                // replaced.
                t.SetFldValue("AgentId", "UserId", 0, false, null, Enum_FldValueState.plainText, true, false, true);
                t.SetFldValue("AgentName", "UserName", 0, false, null, Enum_FldValueState.plainText, true, false, true);
                t.SetFldValue("UserId", clientId, 0, false, null, Enum_FldValueState.normal, true, false, true);
                t.SetFldValue("UserName", clientName, 0, false, null, Enum_FldValueState.normal, true, false, true);
                t.SetFldValue("UserLogin", clientLogin, 0, false, null, Enum_FldValueState.normal, true, false, true);

                // Only the five listed columns are written.
                if (!t.Update2DB(-1, "", "AgentId,AgentName,UserId,UserName,UserLogin"))
                {
                    SetErr(t.ErrInfo);
                    return false;
                }
            }

            return CommitTrans(ref ret);
        }
        finally
        {
            EndTrans(ret);
        }
    }
    public bool UnBehalf(string sesId)
    {
        // Reverses OnBehalf. It reads the stored AgentId, looks up that user, and writes that user
        // back as the session user on both rows, with the agent columns set to null.
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("SesId", sesId);
        if (!MainTable.GetOne("AgentId,AgentName"))
        {
            // A failed read returns false without this method setting an error.
            return false;
        }
        int userId = MainTable.GetFldValue<int>("AgentId");

        BOTable userTable = SubTable("ES_User");

        userTable.ClearFilter();
        userTable.SetFilter("UserId", userId);
        if (!userTable.GetOne(""))
        {
            SetErr(userTable.ErrInfo);
            return false;
        }
        string clientName = userTable.GetFldText("UserName");
        string clientLogin = userTable.GetFldText("UserLogin");

        bool ret = false;
        try
        {
            // The same single-transaction rule as in OnBehalf applies: either both rows change or
            // the method returns false.
            BeginTrans(ref ret);
            // As OnBehalf, ESSystem's session row and the application's.
            foreach (BOTable t in new[] { MainTable, SubTable("ES_SesLog") })
            {
                t.ClearValues();
                t.SetFldValue("SesId", sesId, sesId);
                // AgentId and AgentName are written as null with normal state, which removes the
                // agent that OnBehalf recorded.
                t.SetFldValue("AgentId", null, 0, false, null, Enum_FldValueState.normal, true, false, true);
                t.SetFldValue("AgentName", null, 0, false, null, Enum_FldValueState.normal, true, false, true);
                t.SetFldValue("UserId", userId, 0, false, null, Enum_FldValueState.normal, true, false, true);
                t.SetFldValue("UserName", clientName, 0, false, null, Enum_FldValueState.normal, true, false, true);
                t.SetFldValue("UserLogin", clientLogin, 0, false, null, Enum_FldValueState.normal, true, false, true);

                if (!t.Update2DB(-1, "", "AgentId,AgentName,UserId,UserName,UserLogin"))
                {
                    SetErr(t.ErrInfo);
                    return false;
                }
            }

            return CommitTrans(ref ret);
        }
        finally
        {
            EndTrans(ret);
        }


    }

    //强制下线(退出客户端),还原工作状态: 
    public bool Terminate(string sesIds, string mark = "")
    {
        // sesIds is a comma-separated list of session ids. An empty value means there is nothing
        // to do and counts as success.
        if (string.IsNullOrEmpty(sesIds))
        {
            return true;
        }

        // Terminate runs several transactions and commits them one after another. When a later
        // step throws, the catch rolls back only the transaction that is open, and earlier phases
        // stay committed.
        bool transBegined = false;
        try
        {
            //共享文档检入处理
            bool useShareDoc = false;
            // Reads whether shared documents are in use. With no setting they are treated as off.
            ESSysSettingRepo sysRepo = new ESSysSettingRepo();
            sysRepo.Connect(st);
            ESShareDocSetting setting = sysRepo.GetShareDocSetting();
            if (setting != null)
            {
                useShareDoc = setting.UseShareDoc;
            }
            BOTable delIdT = null;
            // repCases1 collects report cases to delete and repCases3 collects cases to check in.
            // sharedDocHt keeps, per case id, the share state of a shared document still held by
            // someone else.
            string repCases1 = "", repCases3 = "", repCase = "";
            Dictionary<string, ESShareDocState> sharedDocHt = new Dictionary<string, ESShareDocState>();
            ESShareDocRepo shareDocRepo = new ESShareDocRepo();
            shareDocRepo.Connect(st, m_sAppDb, "");

            BeginTrans(ref transBegined);
            // Phase 1 handles report cases opened by any of the sessions. Cases in editing state
            // go to repCases1 and are deleted; all others go to repCases3 and are checked in
            // further down.
            delIdT = SubTable("ES_RepCase");
            delIdT.SetFilterIn("OpenBySesId", sesIds);
            if (!delIdT.GetList(false, "RcId,State,OpenState,OpenBySesId"))
            {
                ThrowError(delIdT.ErrInfo);
            }
            if (delIdT.RecordNum > 0)
            {
                for (int i = 0; i < delIdT.RecordNum; i++)
                {
                    repCase = delIdT.GetFldValue<string>("RcId", i);

                    if (delIdT.GetFldValue<int>("State", i) == (int)CESEnum_RepInstState.editing)
                    {
                        Pubfunc.f_appItemToList(repCase, ref repCases1);  //这类：删除
                    }
                    else
                    {
                        Pubfunc.f_appItemToList(repCase, ref repCases3); //检入
                        // For a shared document, CheckIn returns who holds it once this session
                        // has left. A non-zero OpenBy means another user still has the document
                        // open, and that state is kept so it can be written back in the later
                        // report update.
                        if (useShareDoc && delIdT.GetFldValue<int>("OpenState", i) == (int)CESEnum_RepOpenState.sharedDoc)
                        {
                            //如果被其它用户检出，则不会进行任何修改
                            ESShareDocState shareDocState = shareDocRepo.CheckIn(repCase, delIdT.GetFldValue<string>("OpenBySesId", i), sesIds);
                            if (shareDocState.OpenBy != 0)
                            {
                                sharedDocHt.Add(repCase, shareDocState);
                            }

                        }
                    }
                } //for

                if (!string.IsNullOrEmpty(repCases1))
                { // 删除可编辑状态的repCases
                    // Deletes the cases one id at a time. The list is built by
                    // Pubfunc.f_appItemToList, and this Split reads it as comma-joined.
                    foreach (string reg in repCases1.Split(','))
                    {
                        delIdT = SubTable("ES_RepCase");
                        delIdT.ClearValuesAndFilter();
                        delIdT.SetFilter("RcId", reg);
                        if (!delIdT.Delete(true))
                        {
                            ThrowError(delIdT.ErrInfo);
                        }
                    }
                }
            } //if
            CommitTrans(ref transBegined);

            BeginTrans(ref transBegined);
            //修改工作状态，为0或者删除工作项
            string repCases2 = "", wis1 = "", wis2 = "", pis = "", wi = "";

            delIdT = SubTable("ES_WorkItem");
            delIdT.ClearValuesAndFilter();
            delIdT.SetFilterIn("CheckOutBySesId", sesIds);
            if (!delIdT.GetList(false, "WiId,PiId,State"))
            {
                ThrowError(delIdT.ErrInfo);
            }
            if (delIdT.RecordNum > 0)
            {
                for (int i = 0; i < delIdT.RecordNum; i++)
                {
                    wi = delIdT.GetFldValue<string>("WiId", i);
                    if (delIdT.GetFldValue<int>("State", i) == (int)CESEnum_WorkItemState.wiInEditing)
                    {
                        Pubfunc.f_appItemToList(wi, ref repCases2);
                        Pubfunc.f_appItemToList(delIdT.GetFldValue<string>("PiId", i), ref wis2);
                    }
                    else
                    {
                        Pubfunc.f_appItemToList(wi, ref wis1);
                    }
                } //for
                if (!string.IsNullOrEmpty(repCases2))
                { // 删除wiInEditing
                    BOTable todoT = SubTable("ES_WiTodo");
                    todoT.ClearValuesAndFilter();
                    todoT.SetFilterIn("WiId", repCases2);
                    if (!todoT.Delete(true))
                    {
                        ThrowError(todoT.ErrInfo);
                    }

                    delIdT = SubTable("ES_WorkItem");
                    foreach (string reg in repCases2.Split(','))
                    {
                        delIdT.ClearValuesAndFilter();
                        delIdT.SetFilterIn("WiId", reg);
                        if (!delIdT.Delete(true))
                        {
                            ThrowError(delIdT.ErrInfo);
                        }

                    }

                }
                // Workflow cases are deleted only for items that were in editing state. wis2 holds
                // PiId values, not work item ids.
                if (!string.IsNullOrEmpty(wis2))
                { // 删除对应的工作流实例
                    BOTable pT = SubTable("ES_WfCase");
                    pT.ClearValuesAndFilter();
                    pT.SetFilterIn("PiId", wis2);
                    if (!pT.Delete(true))
                    {
                        ThrowError(pT.ErrInfo);
                    }
                }
            } //if 
            CommitTrans(ref transBegined);

            // Phase 3 handles used numbers. Rows of these sessions with State 1 are copied to
            // ES_IdDel and deleted, and then rows with State 3 are set to State 2.
            BeginTrans(ref transBegined);
            //清原有自动编号，以SesId为条件，移到es_IdDel表
            ClearValuesAndFilter();
            BOTable idDelT = null;
            idDelT = SubTable("ES_IdUsed");
            idDelT.SetFilterIn("SesId", sesIds);
            idDelT.SetFilter("State", 1);
            if (!idDelT.GetList(false))
            {
                ThrowError(idDelT.ErrInfo);
            }
            if (idDelT.RecordNum > 0)
            {

                delIdT = SubTable("ES_IdDel");
                for (int i = 0; i < idDelT.RecordNum; i++)
                {
                    // Row i of ES_IdDel mirrors row i of ES_IdUsed. RcId is not copied.
                    delIdT.SetFldValue("TheId", idDelT.GetFldValue<string>("TheId", i), i);
                    delIdT.SetFldValue("StdId", idDelT.GetFldValue<int>("StdId", i), i);
                    delIdT.SetFldValue("Prefix", idDelT.GetFldValue<string>("Prefix", i), i);
                    delIdT.SetFldValue("Prefix_1", idDelT.GetFldValue<string>("Prefix_1", i), i);
                    delIdT.SetFldValue("Ymd", idDelT.GetFldValue<DateTime>("Ymd", i), i);
                    delIdT.SetFldValue("yy", idDelT.GetFldValue<int>("yy", i), i);
                    delIdT.SetFldValue("mm", idDelT.GetFldValue<int>("mm", i), i);
                    delIdT.SetFldValue("dd", idDelT.GetFldValue<int>("dd", i), i);
                }
                // All copies are inserted before any source row is deleted. A failed insert
                // therefore throws while the originals are still in place, and the catch rolls
                // back this transaction.
                if (!delIdT.Add2DB())
                {
                    ThrowError(delIdT.ErrInfo);
                }

                // Walks from the last row to the first, so with 3 rows the order is 2, 1, 0. Rows
                // still to be deleted keep their lower indexes even if Delete removes a row from
                // the table.
                for (int i = idDelT.RecordNum - 1; i >= 0; i--)
                {
                    if (!idDelT.Delete(false, i))
                    {
                        ThrowError(idDelT.ErrInfo);
                    }
                }

            }

            //再改状态为空闲。
            idDelT.ClearValuesAndFilter();
            idDelT.SetFilterIn("SesId", sesIds);
            idDelT.SetFilter("State", 3);
            idDelT.SetFldValue("State", 2);
            // UpdateByFilter writes only State, to every row that matches the SesId list and State
            // 3.
            if (!idDelT.UpdateByFilter("State"))
            {
                ThrowError(idDelT.ErrInfo);
            }
            CommitTrans(ref transBegined);

            //处理被当前会话检出的共享文档
            if (useShareDoc)
            {
                // Runs between transactions. CheckInBySesIds may return more report cases and may
                // change sharedDocHt through ref. Its cases are merged into repCases3 so they
                // receive the same OpenState update.
                string repCasesAll = shareDocRepo.CheckInBySesIds(sesIds, ref sharedDocHt);
                if (!string.IsNullOrEmpty(repCasesAll))
                {
                    Pubfunc.f_mergeSet(repCasesAll, ref repCases3);
                }
                shareDocRepo.ClearUpdStack();
            }

            BeginTrans(ref transBegined);
            //需要修改检出状态的repCases
            if (!string.IsNullOrEmpty(repCases3))
            {
                delIdT = SubTable("ES_RepCase");
                foreach (string reg in repCases3.Split(','))
                {
                    delIdT.ClearValuesAndFilter();
                    delIdT.SetFilter("RcId", reg);
                    // A case still held by another user stays a shared document and takes that
                    // user's id, name and session. Every other case goes back to noEdit with its
                    // opener cleared.
                    if (useShareDoc && sharedDocHt.ContainsKey(reg))
                    {
                        ESShareDocState ssd = sharedDocHt[reg];

                        delIdT.SetFldValue("OpenState", (int)CESEnum_RepOpenState.sharedDoc);
                        delIdT.SetFldValue("OpenBy", ssd.OpenBy);
                        delIdT.SetFldValue("OpenByName", ssd.OpenByName);
                        delIdT.SetFldValue("OpenBySesId", ssd.SesId);
                    }
                    else
                    {
                        delIdT.SetFldValue("OpenState", (int)CESEnum_RepOpenState.noEdit);
                        delIdT.SetFldValue("OpenBy", 0);
                        delIdT.SetFldValue("OpenByName", "");
                        delIdT.SetFldValue("OpenBySesId", "");

                    }

                    if (!delIdT.UpdateByFilter("OpenState,OpenBy,OpenByName,OpenBySesId"))
                    {
                        ThrowError(delIdT.ErrInfo);
                    }
                } //foreach
                // Commits the report updates and opens a new transaction for the work items.
                CommitTrans(ref transBegined);
                BeginTrans(ref transBegined);
            } //if

            //需要修改检出状态的wis
            if (!string.IsNullOrEmpty(wis1))
            {
                // Each work item in wis1 gets state 0 and its checkout columns cleared, with one
                // update per id.
                delIdT = SubTable("ES_WorkItem");
                foreach (string reg in wis1.Split(','))
                {
                    delIdT.ClearValuesAndFilter();
                    delIdT.SetFilterIn("WiId", reg);
                    delIdT.SetFldValue("state", 0);
                    delIdT.SetFldValue("checkOutBy", 0);
                    delIdT.SetFldValue("checkOutByName", "");
                    delIdT.SetFldValue("checkOutBySesId", "");

                    if (!delIdT.UpdateByFilter("state,checkOutBy,checkOutByName,checkOutBySesId"))
                    {
                        ThrowError(delIdT.ErrInfo);
                    }
                } //foreach
            } //if 
            CommitTrans(ref transBegined);

            //临时意见清checkOut信息
            BeginTrans(ref transBegined);
            // Reads the RtId of the ES_Tmp rows checked out by these sessions. Each row is then
            // set to not checked out, with CheckoutBy and checkOutByName written as null.
            delIdT = SubTable("ES_Tmp");
            delIdT.ClearValuesAndFilter();
            delIdT.SetFilter("IfCheckout", (int)CESEnum_TmpCheckout.yes);
            delIdT.SetFilterIn("checkoutBySesId", sesIds);
            delIdT.GetList(false, "RtId");
            if (delIdT.RecordNum > 0)
            {
                foreach (string ss in delIdT.LinkFldValue("RtId").Split(','))
                {
                    delIdT.ClearValuesAndFilter();
                    delIdT.SetFilterIn("RtId", ss);
                    delIdT.SetFldValue("IfCheckout", (int)CESEnum_TmpCheckout.no);
                    delIdT.SetFldValue("CheckoutBy", null, 0, false, null, Enum_FldValueState.isNull, true, false, true);
                    delIdT.SetFldValue("checkOutByName", "", 0, false, null, Enum_FldValueState.isNull, true, false, true);
                    delIdT.SetFldValue("checkOutBySesId", "");

                    if (!delIdT.UpdateByFilter("IfCheckout,checkOutBy,checkOutByName,checkOutBySesId"))
                    {
                        ThrowError(delIdT.ErrInfo);
                    }
                }
            }

            _InitLog(m_sAppDb);
            // This default log action remains only when the caller ends its own session from an
            // appNo that the switch below does not list.
            int logActionId = (int)CESEnum_LogItem.I3103_0_terminate;
            string logInfo = "";
            // More than one id, or a single id that is not the caller's own session, counts as
            // forcing other users offline. The log then describes each session as user name, login
            // type name, last activity, session id and begin time. Entries are ordered by
            // LastActTime and joined with ";\n".
            if (sesIds.Split(',').Length > 1 || sesIds != m_oConnState.loginInfo.sesId)
            {
                logActionId = (int)CESEnum_LogItem.I3103_2_terminateUser;//强制下线
                MainTable.ClearValuesAndFilter();
                MainTable.SetFilterIn("SesId", sesIds);
                if (!MainTable.GetList(false, "SesId,UserName,LoginType,LastActTime,BeginTime", "LastActTime"))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    // The login type is logged as the name of the enum member with its first three
                    // characters removed.
                    CESEnum_LoginType lt = (CESEnum_LoginType)MainTable.GetFldValue<int>("LoginType", i)
        ;
                    Pubfunc.f_appItemToList(string.Format("{0}, {1}, {2}, {3}, {4}",
                        MainTable.GetFldValue<string>("UserName", i),
                        lt.ToString().Substring(3),
                        MainTable.GetFldValue<DateTime>("LastActTime", i),
                        MainTable.GetFldValue<string>("SesId", i),
                        MainTable.GetFldValue<DateTime>("BeginTime", i)),
                        ref logInfo, ";\n");
                }
            }
            else
            {
                // When the caller ends its own session, the log action depends on the caller's
                // appNo.
                switch ((CESEnum_AppNo)m_oConnState.loginInfo.appNo)
                {
                    case CESEnum_AppNo.AdminConsole: //"管理站系统"
                        logActionId = (int)CESEnum_LogItem.I3103_0_0Terminate;
                        break;
                    case CESEnum_AppNo.ExcelClient: //"Excel客户端"
                        logActionId = (int)CESEnum_LogItem.I3103_0_1Terminate;
                        break;
                    case CESEnum_AppNo.Web://"WEB应用"
                        logActionId = (int)CESEnum_LogItem.I3103_0_2Terminate;
                        break;
                    case CESEnum_AppNo.MiviBex:
                        logActionId = (int)CESEnum_LogItem.I3103_0_16MiviBexTerminate;
                        break;
                }
                logInfo = GetErrMsg(1706) + "[" + m_oConnState.loginInfo.userName + "]" + GetErrMsg(logActionId) +
                    (logActionId == (int)CESEnum_LogItem.I3103_2_terminateUser ? ("-" + m_oConnState.loginInfo.appNo) : "");
            }
            // A non-empty mark is appended in brackets to either form of the log text.
            if (!string.IsNullOrEmpty(mark))
            {
                logInfo += " [" + mark + "]";
            }

            // The log entry is written in the same transaction as the ES_Tmp updates and is
            // committed with them.
            LogAction(logActionId, logInfo, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, m_sAppDb);

            CommitTrans(ref transBegined);

            //最后从session表删除（主表）
            BeginTrans(ref transBegined);
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilterIn("SesId", sesIds);
            // Session rows are deleted last, after everything they held has been released.
            if (!MainTable.Delete(true))
            {
                ThrowError(MainTable.ErrInfo);
            }

            // ret is the result of this commit, and it is what Terminate returns even though the
            // statistics step still follows.
            bool ret = CommitTrans(ref transBegined);

            //每调用Terminate方法后马上统计一下登录数
            BeginTrans(ref transBegined);
            // Writes one total row with AppId 0 and then one row per AppId. For example 3 sessions
            // in app 5 and 2 in app 7 give the rows (0,5), (5,3) and (7,2). NOLOCK and CONVERT are
            // SQL Server syntax, and DM, MySQL and PostgreSQL (with openGauss) get their own versions.
            string sql = @"INSERT ES_LoginStats(AppId, LogTime, LogDate, SesNumber) SELECT 0, getdate(), CONVERT(nvarchar(10),GETDATE(),120), COUNT(*) FROM ES_SesLog WITH(NOLOCK)";
            if (dba.DBMSType == DBMSTypes.DM)
            {
                sql = @"INSERT ES_LoginStats(AppId, LogTime, LogDate, SesNumber) SELECT 0, getdate(), to_char(getdate(),'yyyy-mm-dd'), COUNT(*) FROM ES_SesLog";
            }
            else if (dba.DBMSType == DBMSTypes.MySQL || dba.DBMSType == DBMSTypes.PostgreSQL || dba.DBMSType == DBMSTypes.OpenGauss)
            {
                sql = @"INSERT INTO ES_LoginStats(AppId, LogTime, LogDate, SesNumber) SELECT 0, now(), to_char(now(),'yyyy-mm-dd'), COUNT(*) FROM ES_SesLog";
            }
            dba.ExecSql(ref sql);
            // The grouped insert uses the same three SQL variants as the total insert above.
            sql = "INSERT ES_LoginStats(AppId, LogTime, LogDate, SesNumber) SELECT AppId, getdate(), CONVERT(nvarchar(10),GETDATE(),120), COUNT(*) FROM ES_SesLog WITH(NOLOCK) group by AppId";
            if (dba.DBMSType == DBMSTypes.DM)
            {
                sql = "INSERT ES_LoginStats(AppId, LogTime, LogDate, SesNumber) SELECT AppId, getdate(), to_char(getdate(),'yyyy-mm-dd'), COUNT(*) FROM ES_SesLog group by AppId";
            }
            else if (dba.DBMSType == DBMSTypes.MySQL || dba.DBMSType == DBMSTypes.PostgreSQL || dba.DBMSType == DBMSTypes.OpenGauss)
            {
                sql = "INSERT INTO ES_LoginStats(AppId, LogTime, LogDate, SesNumber) SELECT AppId, now(), to_char(now(),'yyyy-mm-dd'), COUNT(*) FROM ES_SesLog group by AppId";
            }
            dba.ExecSql(ref sql);
            CommitTrans(ref transBegined);
            return ret;
        }

        catch (Exception exc)
        {
            // Any exception from the phases is reported as error 55502 with its message, and the
            // transaction that is open is rolled back.
            SetErr(55502, new string[]{exc.Message});
            RollbackTrans(ref transBegined);
            return false;
        }
        finally
        {
            EndTrans(transBegined);
        }
    }

    //检查并新增一个会话对象，返回接受登录的部分有效会话信息
    public string BeginOne(CESType_Session ses) //vm
    {
        // Creates the session through the stored procedure ES_p_newSession with nine positional
        // parameters. It returns field 0 of the result as text, or an empty string after setting
        // error 55501 if anything throws.
        try
        {
            CLDBCommon.cESParams param = new CLDBCommon.cESParams();

            // The call text depends on the DBMS. The default is the bare form; DM gets
            // parentheses, MySQL the {call} escape, and PostgreSQL a call with a cast on every
            // placeholder.
            string sql = "ES_p_newSession ?,?,?,?,?,?,?,?,?";
            if (dba.DBMSType == DBMSTypes.DM)
            {
                sql = "ES_p_newSession (?,?,?,?,?,?,?,?,?)";
            }
            else if (dba.DBMSType == CLDBCommon.DBMSTypes.MySQL)
            {
                sql = "{call ES_p_newSession (?,?,?,?,?,?,?,?,?)}";
            }
            else if (dba.DBMSType == CLDBCommon.DBMSTypes.PostgreSQL)
            { // postgre 函数需要指定类型
                sql = "call ES_p_newSession (?::nvarchar,?::nvarchar,?::nvarchar,?::int,?::int,?::nvarchar,?::nvarchar,?::datetime,?::nvarchar)";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss)
            {
                sql = "call ES_p_newSession (?,?,?,?,?,?,?,?,?)";
            }
            // Positions 0 to 8 must match the order of the nine placeholders, and in the
            // PostgreSQL text the casts as well, for example position 7 as datetime.
            param.SetText(0, "computer", ses.Computer);
            param.SetText(1, "ip", ses.Ip);
            param.SetText(2, "appDb", ses.Db);
            param.SetInt(3, "userId", ses.UserId);
            param.SetInt(4, "LoginType", (int)ses.LoginType);
            param.SetText(5, "OpenId", ses.OpenId);
            param.SetText(6, "AuthToken", ses.AuthToken);
            param.SetDate(7, "AuthTokenExpire", ses.AuthTokenExpire);
            param.SetText(8, "ServerName", ses.ServerName);

            return dba.ExecQuery(sql, param).get_fieldsText(0);
        }
        catch (System.Exception e)
        {
            SetErr(55501, new string[]{e.Message});
            return "";
        }
    }
}
