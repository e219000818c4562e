/*
 * Maps notice rows of the ES_Notice main table to ESNotice objects and back, and keeps them in
 * step with case rows of the ES_RepCase sub-table. _GetBO reads one loaded row into an object, and
 * _SetBO writes an object into row 0 before Add or Update writes it. Every write method calls
 * BeginTrans, then CommitTrans on success and RollbackTrans on exception, with EndTrans in
 * finally. SetNoticeState moves a case to its next notice state and then inserts or deletes that
 * case's notice for the login's app. GetAll limits reads to that app id, or to the connection's db
 * when the app id is zero.
 */
using CLDBCommon;
using System;

public class ESNoticeRepo : BOSet {
    protected override void Init_() {
        SetMainTable("ES_Notice", "ES_v_Notice", "", "", "", "ESSystem");

        AddFldInMain("Id", ESDataTypes.dtStr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInMain("AppId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("RcId", ESDataTypes.dtStr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInMain("RtId", ESDataTypes.dtStr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInMain("Title", ESDataTypes.dtStr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("Content", ESDataTypes.dtStr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
        AddFldInMain("NoticeType", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ValidDays", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CreTime", ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // Db is read back into the object's DB by _GetBO but is not written by _SetBO; GetAll
        // filters on it when the login has no app id.
        AddFldInMain("Db", ESDataTypes.dtStr, "", "", 0, false, CESEnum_SysId.none, true);

        AddSubTable("ES_RepCase");
        AddFldInSub("ES_RepCase", "RcId", ESDataTypes.dtStr);
        AddFldInSub("ES_RepCase", "NoticeState", ESDataTypes.dtInt);
        AddFldInSub("ES_RepCase", "SetNStateInServer", ESDataTypes.dtInt);
    }

    /// <summary>
    /// Builds an ESNotice from row index of the last GetOne or GetList result; ExistsInDB is set so
    /// that a later _SetBO keeps the stored CreTime instead of stamping a new one.
    /// </summary>
    private ESNotice _GetBO(int index = 0) {
        ESNotice oESNotice = new ESNotice() {
            ExistsInDB = true,
            Id = MainTable.GetFldValue<string>("Id", index),
            AppId = MainTable.GetFldValue<int>("AppId", index),
            RcId = MainTable.GetFldValue<string>("rcId", index),
            RtId = MainTable.GetFldValue<string>("RtId", index),
            Title = MainTable.GetFldValue<string>("Title", index),
            Content = MainTable.GetFldValue<string>("Content", index),
            NoticeType = (CESEnum_NoticeType)MainTable.GetFldValue<int>("noticeType", index),
            ValidDates = MainTable.GetFldValue<int>("validDays", index),
            CreTime = MainTable.GetFldValue<DateTime>("CreTime", index),
            DB = MainTable.GetFldValue<string>("Db", index)
        };
        oESNotice.Id_0 = oESNotice.Id;
        return oESNotice;
    }

    private void _SetBO(ESNotice x) {
        ClearValues();
        int index_ = 0;
        MainTable.SetFldValue("Id", x.Id, x.Id_0, index_);
        MainTable.SetFldValue("AppId", x.AppId, index_);
        MainTable.SetFldValue("rcId", x.RcId, index_);
        MainTable.SetFldValue("RtId", x.RtId, index_);
        MainTable.SetFldValue("Title", x.Title, index_);
        MainTable.SetFldValue("Content", x.Content, index_);
        MainTable.SetFldValue("noticeType", (int)x.NoticeType, index_);
        MainTable.SetFldValue("validDays", x.ValidDates, index_);
        // A new object gets its creation time from SetFldValueCurrentTime, so any CreTime the
        // caller set is dropped; a loaded object writes its stored CreTime back.
        if (x.ExistsInDB)
            MainTable.SetFldValue("CreTime", x.CreTime, index_);
        else
            MainTable.SetFldValueCurrentTime("CreTime", index_);
    }

    public ESNoticeRepo() {
        Init_();
    }

    /// <summary>
    /// Overwrites x.Id with a fresh system id and x.AppId with the login's app id before writing,
    /// so values the caller put there are replaced; x.AfterSave_ runs only when CommitTrans
    /// succeeds.
    /// </summary>
    public bool Add(ref ESNotice x) {
        x.Id = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdNotice);
        x.AppId = m_oConnState.loginInfo.appId;
        _SetBO(x);
        bool committed = false;
        try {
            BeginTrans(ref committed);

            if (!Add(false, "", true))
                return false;

            LogAction(41600, GetErrMsg(41601, new string[] { x.Title }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            bool rslt = CommitTrans(ref committed);
            if (rslt) x.AfterSave_();
            return rslt;
        } catch (Exception ex) {
            SetErr(41602, new string[] { ex.Message });
            RollbackTrans(ref committed);
            return false;
        } finally {
            EndTrans(committed);
        }
    }

    /// <summary>
    /// Keeps x.Id but resets x.AppId to the login's app id, so an update always writes the current
    /// app id.
    /// </summary>
    public bool Update(ref ESNotice x) {
        x.AppId = m_oConnState.loginInfo.appId;
        _SetBO(x);
        bool committed = false;
        try {
            BeginTrans(ref committed);

            if (!Update())
                return false;

            LogAction(41603, GetErrMsg(41604, new string[] { x.Title }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            bool rslt = CommitTrans(ref committed);
            if (rslt) x.AfterSave_();
            return rslt;
        } catch (Exception ex) {
            SetErr(41605, new string[] { ex.Message });
            RollbackTrans(ref committed);
            return false;
        } finally {
            EndTrans(committed);
        }
    }

    /// <summary>
    /// ids goes to SetFilterIn, and noticeType picks the column it matches: zero or below matches
    /// Id, above zero matches RcId. When ids is empty, no filter is set and the ES_RepCase update
    /// is skipped.
    /// </summary>
    public bool Delete(string ids = "", int noticeType = 0) {
        ClearValuesAndFilter();
        if(!string.IsNullOrEmpty(ids)) {
            if (noticeType <= 0)
                MainTable.SetFilterIn("Id", ids);
            else
                MainTable.SetFilterIn("RcId", ids);
        }

        bool committed = false;
        try {
            BeginTrans(ref committed);

            if (!MainTable.Delete(true))
                ThrowError(MainTable.ErrInfo);

            // This test is != 0 while the column choice is <= 0, so noticeType -1 with ids "a,b"
            // deletes notices whose Id is a or b and also sets case rows with RcId a or b to
            // NoticeState 4.
            if (noticeType != 0 && !string.IsNullOrEmpty(ids)) {
                BOTable t = SubTable("ES_RepCase");
                t.SetFilterIn("RcId", ids);

                t.SetFldValue("NoticeState", 4);
                t.SetFldValue("SetNStateInServer", 0);
                if (!t.UpdateByFilter("NoticeState,SetNStateInServer"))
                    ThrowError(t.ErrInfo);
            }

            LogAction(41606, GetErrMsg(41607, new string[] {
                ids
            }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            return CommitTrans(ref committed);
        } catch (Exception ex) {
            SetErr(41608, new string[] { ex.Message });
            RollbackTrans(ref committed);
            return false;
        } finally {
            EndTrans(committed);
        }
    }

    /// <summary>
    /// Returns null in two ways: a failed query copies MainTable's error, and no matching row sets
    /// a custom error naming the id.
    /// </summary>
    public ESNotice GetOne(string id) {
        ClearValuesAndFilter();
        MainTable.SetFilter("Id", id);
        if (!MainTable.GetOne()) {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        if (MainTable.RecordNum == 0) {
            SetErr(string.Format("Notice with id of [{0} does not exist.", id), CESEnum_ErrType.Customed);
            return null;
        }

        return _GetBO();
    }

    /// <summary>
    /// Empty ids returns true without opening a transaction. Otherwise each matching notice gets
    /// ValidDays -1, which GetAll treats as expired: y &gt; 0 then leaves the row out and y &lt; 0
    /// selects it.
    /// </summary>
    public bool MarkExpire(string ids) {
        if (string.IsNullOrEmpty(ids))
            return true;

        ClearValuesAndFilter();
        bool committed = false;
        try {
            BeginTrans(ref committed);

            MainTable.SetFilterIn("Id", ids);
            MainTable.SetFldValue("ValidDays", -1);
            if (!MainTable.UpdateByFilter("ValidDays"))
                ThrowError(MainTable.ErrInfo);

            return CommitTrans(ref committed);
        } catch (Exception ex) {
            SetErr(41612, new string[] { ex.Message });
            RollbackTrans(ref committed);
            return false;
        } finally {
            EndTrans(committed);
        }
    }
    /// <summary>
    /// With noticeState -1 the current state is read from the ES_RepCase row for rcId, and a
    /// missing row fails with error 24300; any other value is taken as the current state without
    /// reading. The state then moves on, 0 to 2, 1 to 3, 2 to 4, 3 to 1 and 4 to 2, and is written
    /// back with SetNStateInServer set to 0.
    /// </summary>
    public bool SetNoticeState(string rcId, int noticeState = -1, int days=0) {
        BOTable t = SubTable("ES_RepCase");

        // get NoticeState
        t.ClearValuesAndFilter();
        if (noticeState == -1) {
            t.SetFilter("RcId", rcId);
            if (!t.GetOne()) {
                SetErr(t.ErrInfo);
                return false;
            }

            if(t.RecordNum==0) {
                SetErr(24300, new string[] { rcId });
                return false;
            }
            noticeState = t.GetFldValue<int>("NoticeState");
        }

        // A state outside 0 to 4 leaves nType 0, so NoticeState becomes 0 and neither branch below
        // inserts or deletes a notice.
        int nType=0;
        switch (noticeState) {
            case 0:
                nType = 2;
                break;
            case 1:
                nType = 3;
                break;
            case 2:
                nType = 4;
                break;
            case 3:
                nType = 1;
                break;
            case 4:
                nType = 2;
                break;
        }

        bool committed = false;
        try {
            BeginTrans(ref committed);
            t.SetFilter("RcId", rcId);
            t.SetFldValue("NoticeState", nType);
            t.SetFldValue("SetNStateInServer", 0);
            if (!t.UpdateByFilter("NoticeState,SetNStateInServer")) {
                SetErr(t.ErrInfo);
                return false;
            }
            // States 1 and 2 copy the case into a notice: Id and RcId take rcId, Title and Content
            // take rcDesc, and noticeType and validDays are both 1. NOT EXISTS skips the insert
            // when this case already has a notice for this app id, so repeating the call adds no
            // duplicate.
            if (nType == 1 || nType == 2) {
                string sql = "";
                sql = "insert into {0}(";
                sql += " Id,Title,Content,noticeType,RcId,RtId,validDays,CreTime,AppId)";
                sql += " select rcId as Id,rcDesc as Title, rcDesc as Content,{1} as noticeType,";
                sql += " rcId as RcId,rep.rtId as RtId,{1} as validDays,";
                sql += " {2} as CreateTime, {3} as AppId ";
                sql += " from ES_RepCase as rep";
                sql += " where rep.rcId=?";
                sql += " and not exists(select 1 from {0} n where n.RcId=rep.RcId and n.appId = {3}) ";

                // Only rcId is bound as a parameter; the table spec, the literal 1, the
                // DBMS-specific current-time expression and the integer app id are formatted into
                // the text.
                sql = string.Format(sql, MainTable.TableSpec,
                    1,
                    SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, m_oConnState.dbmsType),
                    m_oConnState.loginInfo.appId
                    );
                cESParams p = new cESParams();
                DBHelper.SetCol(ref p, "rcId", rcId, ESDataTypes.dtStr);
                m_oDba.ExecSql(ref sql, p);
            } else if ((nType == 3 || nType == 4)) {
                MainTable.ClearValuesAndFilter();
                MainTable.SetFilter("RcId", rcId);
                MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId);
                if (!MainTable.Delete(true))
                    ThrowError(MainTable.ErrInfo);
            }

            return CommitTrans(ref committed);
        } catch (Exception ex) {
            SetErr("Error in ESNotice.setNoticeState: " + ex.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref committed);
            return false;
        } finally {
            EndTrans(committed);
        }
    }

    /// <summary>
    /// y of 0 ignores validity, y &gt; 0 keeps rows whose validDays is above -1, and y &lt; 0 keeps
    /// only rows marked by MarkExpire. noticeType 0 matches exactly 0, while any other value
    /// matches that type and above, so the default -1 applies &gt;= -1. Returns null on a query
    /// error, otherwise a list that may be empty.
    /// </summary>
    public ESNoticeList GetAll(int y = 0, int noticeType = -1, string rtId = "") {
        ClearValuesAndFilter();

        if (m_oConnState.loginInfo.appId != 0)
            MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId);
        else
            MainTable.SetFilter("Db", m_oConnState.db);

        MainTable.SetFilter("noticeType", noticeType, noticeType == 0 ? "=" : ">=");
        if (y != 0) MainTable.SetFilter("validDays", -1, y > 0 ? ">" : "=");
        if (!string.IsNullOrEmpty(rtId))
            MainTable.SetFilter("RtId", rtId);
        if (!MainTable.GetList()) {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        ESNoticeList oList = new ESNoticeList();
        ESNotice oESNotice = null;
        for(int i=0;i<MainTable.RecordNum;i++) {
            oESNotice = _GetBO(i);
            oList.Add(oESNotice);
        }
        return oList;
    }
}
