/*
 * Maps an agent (proxy) authorisation onto the ES_AgentSet main table, keyed by UserId, and its
 * ES_AgentUser detail rows, one per agent user. Init_ declares the schema once from the
 * constructor. The public methods then follow one pattern: ClearValuesAndFilter, set filters or
 * values, then load or write, with _GetBO and _SetBO converting between row 0 of the tables and an
 * ESAgentSet. State 0 marks an active set and State 1 a revoked one, and GetCurrent by default,
 * both Revoke overloads and both SQL queries select only State 0. Failures are reported through
 * SetErr together with a false or null return.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;

public class ESAgentSetRepo : BOSet
{
    protected override void Init_()
    {
        SetMainTable("ES_AgentSet", "", "", "", "", "");

        // UserId is the main key: GetCurrent, Save and the per-user Revoke filter on it, and each
        // ES_AgentUser row carries the same value through the foreign key declared below.
        AddFldInMain("UserId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("RevokeStyle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("BeginTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("DueTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("CreateTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("RevokeTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("State", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

        // One-to-many detail table holding one row per agent acting for the main record's user.
        AddSubTable("ES_AgentUser", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_AgentUser", "AgentUserId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_AgentUser", "UserId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_AgentUser", "TmpScope", ESDataTypes.Int, "", "");
        // TmpIds is a string column limited to 2000 characters.
        AddFldInSub("ES_AgentUser", "TmpIds", ESDataTypes.String, "", "", 2000);

        // Links ES_AgentUser.UserId to ES_AgentSet.UserId, with cascade as the first delete action
        // and none as the second.
        AddFk("ES_AgentUser", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>
    /// 当前MainTable的当前记录
    /// </summary>
    /// <returns></returns>
    private ESAgentSet _GetBO(int index = 0)
    {
        // Reads main row index, but attaches every loaded ES_AgentUser row regardless of index,
        // which fits the single-record load done in GetCurrent.
        ESAgentSet rlt = new ESAgentSet();
        rlt.ClientID = MainTable.GetFldValue<int>("UserId", index);
        // ClientID_0 keeps a copy of the loaded key alongside ClientID.
        rlt.ClientID_0 = rlt.ClientID;
        rlt.style = MainTable.GetFldValue<int>("RevokeStyle", index);
        rlt.BeginTime = MainTable.GetFldValue<DateTime>("BeginTime", index);
        rlt.DueTime = MainTable.GetFldValue<DateTime>("DueTime", index);
        rlt.CreateTime = MainTable.GetFldValue<DateTime>("CreateTime", index);
        rlt.RevokeTime = MainTable.GetFldValue<DateTime>("RevokeTime", index);
        rlt.State = MainTable.GetFldValue<int>("State", index);
        var st = SubTable("ES_AgentUser");
        for (int i = 0; i < st.RecordNum; i++)
        {
            rlt.AddAgent_(st.GetFldValue<int>("AgentUserId", i), st.GetFldValue<int>("TmpScope", i), st.GetFldValue<string>("TmpIds", i));
        }

        return rlt;
    }

    /// <summary>
    /// 写到当前MainTable，当前SubTable记录
    /// </summary>
    private void _SetBO(ESAgentSet x)
    {
        // Always writes row 0, the single record that Save then adds or updates.
        int index = 0;
        
        this.MainTable.SetFldValue("UserId", x.ClientID, x.ClientID, index);
        this.MainTable.SetFldValue("RevokeStyle", x.style, index, false);
        this.MainTable.SetFldValue("BeginTime", x.BeginTime, index, false);
        this.MainTable.SetFldValue("DueTime", x.DueTime, index, false);
        this.MainTable.SetFldValue("CreateTime", x.CreateTime, index, false);
        this.MainTable.SetFldValue("State", x.State, index, false);

        var st = this.SubTable("ES_AgentUser");
        int no = 0;
        // Each child element of AgentUsers_ becomes detail row no (0, 1, 2 ...), stamped with the
        // owner's ClientID so it joins back to the main row.
        foreach (XmlElement node in x.AgentUsers_.ChildNodes)
        {
            st.SetFldValue("UserId", x.ClientID, no, false);
            st.SetFldValue("AgentUserID", Pubfunc.getNodeAttr(node, "AgentUserID", "0"), no, false);
            st.SetFldValue("tmpScope", Pubfunc.getNodeAttr(node, "AgentSphere", 0), no, false);
            st.SetFldValue("TmpIDs", Pubfunc.getNodeAttr(node, "TmpIDs", ""), no, false);
            no++;
        }
    }

    public ESAgentSetRepo()
    {
        this.Init_();
    }

    /// <summary>
    /// 根据窗口传回来的ClientID查询ES_Agent表，目前是ClientID=UserID
    /// </summary>
    /// <returns></returns>
    public ESAgentSet GetCurrent(int clientId, bool getState1=false)
    {
        // Reset first so filters or values left by an earlier call do not leak into this query.
        ClearValuesAndFilter();
        this.MainTable.SetFilter("UserId", clientId, "=");
        // By default only an active set (State 0) is found; getState1 drops that filter so a
        // revoked set is returned too.
        if (!getState1) this.MainTable.SetFilter("State", 0, "=");

        if (!GetOne(false, "", "", true)) return null;
        if (MainTable.RecordNum == 0)
        {
            // The error code tells the caller whether the State 0 filter was applied when nothing
            // was found.
            if(!getState1) this.SetErr((int)Enum_RetErr.e_es_agentset_not_exists);//当然也有可能找到但是授权状态不为开启，app业务那边有逻辑再处理
            else this.SetErr((int)Enum_RetErr.e_es_agentset_not_exists_no_state0);//当然也有可能找到但是授权状态不为开启，app业务那边有逻辑再处理

            return null;
        }

        ESAgentSet rlt = this._GetBO();
        // A set with no agent users left is treated as expired: it is marked State 1 in the
        // database and the caller gets null with its own error, so a later default call finds
        // nothing.
        if(rlt.AgentUserCount == 0)//敲定过期情况，有时有些账号的代理会被吊销，导致没人代理session因此失效
        {
            //写数据库 -> state=1
            MainTable.SetFldValue("State", 1, 0);
            Update(true);

            //return null -》 app层模拟返回无代理人？
            SetErr((int)Enum_RetErr.e_es_agentset_not_exists_but_change);
            rlt = null;
        }

        return rlt;
    }

    private bool _Valid(ESAgentSet x)
    {
        //1. 必须是有用户帐号
        if (x.ClientID == 0)
        {
            SetErr((int)Enum_RetErr.e_es_agentset_not_in);
            return false;
        }

        //2. 开始、终止时间检验
        if(x.style == 0 && x.BeginTime > x.DueTime)
        {
            SetErr((int)Enum_RetErr.e_es_inputerr_check_timesection);
            return false;
        }

        //3. 状态1时必须要有最终吊销时间
        if(x.State == 1 && x.RevokeTime.Year <= 1900)
        {
            SetErr((int)Enum_RetErr.e_es_agentset_exists_but_no_codition_to_set);
            return false;
        }

        return true;
    }

    public bool Save(ref ESAgentSet x)
    {
        // Validation runs before any table is touched, so an invalid set leaves the repository
        // untouched.
        if (!_Valid(x)) return false;

        //1. 先做检查，查看此项是否为新增
        ClearValuesAndFilter();
        this.MainTable.SetFilter("UserId", x.ClientID, "=");
        // The probe filters by UserId only, ignoring State, so a revoked set for the same user is
        // updated rather than added a second time.
        this.MainTable.GetOne("UserId");
        bool isNew = MainTable.RecordNum == 0;

        //2. 清空，开始写
        ClearValuesAndFilter();
        _SetBO(x);

        //3. 调用add或者update方法，
        bool rlt = false;
        if(isNew)
        {
            rlt = this.Add(true);
        }
        else
        {
            rlt = this.Update(true);
        }

        return rlt;
    }

    public bool Revoke(ref ESAgentSet x)
    {
        // Revokes only this client's active set, stamping RevokeTime with the current time; if no
        // State 0 row matches, no row is changed.
        ClearValuesAndFilter();
        this.MainTable.SetFilter("UserId", x.ClientID, "=");
        this.MainTable.SetFilter("State", 0, "=");
        this.MainTable.SetFldValue("State", 1, 0);
        this.MainTable.SetFldValueCurrentTime("RevokeTime", 0);
        bool inTrans = false;
        try
        {
            this.BeginTrans(ref inTrans);
            // A failed update is turned into an exception so the catch records it and returns
            // false; EndTrans runs in every case.
            if (!this.MainTable.UpdateByFilter("State,RevokeTime")) this.ThrowError(this.MainTable.ErrInfo);
            return this.CommitTrans(ref inTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESAgentSet.Revoke: " + ex.Message);
            return false;
        }
        finally
        {
            this.EndTrans(inTrans);
        }
    }

    /// <summary>
    /// Batch expiry of every active set with RevokeStyle 0 whose DueTime is before tomorrow's
    /// midnight; for example a set due at 18:00 today is revoked even when this runs in the
    /// morning. Only State is written here.
    /// </summary>
    public bool Revoke()
    {
        ClearValuesAndFilter();
        this.MainTable.SetFilter("State", 0, "=");
        this.MainTable.SetFilter("RevokeStyle", 0, "=");
        this.MainTable.SetFilter("DueTime", DateTime.Today.AddDays(1), "<");
        this.MainTable.SetFldValue("State", 1, 0);
        bool inTrans = false;
        try
        {
            this.BeginTrans(ref inTrans);
            if (!this.MainTable.UpdateByFilter("State")) this.ThrowError(this.MainTable.ErrInfo);
            return this.CommitTrans(ref inTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESAgentSet.Revoke: " + ex.Message);
            return false;
        }
        finally
        {
            this.EndTrans(inTrans);
        }
    }

    public bool GetClients(int userId, ref string clients)
    {
        string strSql = "";
        // Finds the users for whom userId currently acts as agent: active sets whose BeginTime has
        // already passed, owned by accounts with AccState below 2.
        strSql = "select a.agentUserid,u.userId,u.userName,u.noAgent";
        strSql += " from es_agentUser a,es_agentSet b,es_user u";
        strSql += " Where a.agentUserId = ?";
        strSql += " and a.userId=b.userId";
        strSql += " and b.state=0 and b.beginTime<?";
        strSql += " and a.userid=u.userid";
        strSql += " and u.AccState < 2";

        cESParams p = new cESParams();
        // Parameters are positional and follow the placeholder order: agent id first, then the
        // current time.
        DBHelper.SetCol(ref p, "UserId", userId, ESDataTypes.Int);
        DBHelper.SetCol(ref p, "beginTime", DateTime.Now, ESDataTypes.DateTime);
        IESRecordset rs = null;
        string strCustomers = "";
        try
        {
            rs = this.m_oDba.ExecQuery(strSql, p);
            while (!rs.eof)
            {
                // Each row is appended as userId|userName|noAgent.
                Pubfunc.f_appItemToList(string.Format("{0}|{1}|{2}",
                    rs.get_fieldsInt("userId", 0),
                    rs.get_fieldsText("userName", ""),
                    rs.get_fieldsInt("noAgent", 0)),
                    ref strCustomers);
                rs.MoveNext();
            }
            // With no matching rows clients becomes an empty string and the method still returns
            // true.
            clients = strCustomers;
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESAgentSet.GetClients: " + ex.Message);
            return false;
        }
        finally //2012-06-12
        {
            // The recordset is disposed on both the success and the error path.
            if (rs != null) rs.Dispose();
        }

    }
    /// <summary>
    /// 根据机构ID获取此机构下启用授权代理的用户列表
    /// </summary>
    /// <param name="deptIds">多个用逗号隔开，即"2,3,4"</param>
    /// <returns></returns>
    public IESRecordset GetListRs(string deptIds = "")
    {
        string sql = @"select u.UserName, d.DeptName, b.TmpScope, b.TmpIds, u1.UserName as AgentName, d1.DeptName as AgentDept, a.BeginTime, a.RevokeStyle, a.DueTime
    from es_agentSet a inner join es_agentUser b on a.UserId = b.UserId
    inner join es_user u on u.UserId = a.UserId
    inner join es_user u1 on u1.UserId = b.AgentUserId
    inner join es_dept d on d.DeptId = u.DeptId
    inner join es_dept d1 on d1.DeptId = u1.DeptId ";

        // Each numeric id becomes a Path LIKE '%.id.%' test and the tests are OR-ed, so "2,x,4"
        // yields v.Path like '%.2.%' or v.Path like '%.4.%'; entries that do not parse are
        // dropped.
        if (!string.IsNullOrEmpty(deptIds))
        {
            var ids = new List<int>();
            foreach (string t in deptIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int id;
                if (int.TryParse(t, out id)) ids.Add(id);
            }
            var condSql = string.Join(" or ", ids.Select(t => string.Format("v.Path like '%.{0}.%'", t)));
            // When no entry parses, 1=0 makes the join match nothing, so such a filter returns no
            // rows instead of every department.
            if (condSql.Length == 0) condSql = "1=0";
            sql = string.Format("{0} inner join ES_v_UserRs v on v.UserId = a.UserId and ({1})", sql, condSql);
        }

        sql += " where a.State = 0 order by u.UserName";

        try
        {
            // The recordset is returned open and is not disposed here; on error null is returned
            // instead.
            return this.m_oDba.ExecQuery(sql);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESAgentSet.GetList: " + ex.Message);
            return null;
        }
    }
}
