/*
 * Reads and merges per-user template permissions, maintains template metadata, and checks or
 * collects related database objects for templates identified by RtId. Most methods reuse this
 * repository's sub-tables ("ES_Tmp", "ES_v_TmpAclUser", "ES_TmpProp"), so each clears values and
 * filters before setting its own, and list queries that fail either throw through ThrowError or
 * return false or null with the error recorded. The lock, delete-lock and hide methods all read
 * rule columns from ES_Tmp and pass each row to SetLock_Rt with a type code and a mode value. The
 * write methods use BeginTrans/CommitTrans with EndTrans in finally. Dependency and uniqueness
 * checks issue parameterized SQL directly through m_oDba.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CLDBCommon;
using System.Data;
using System.Security.Principal;
using System.Xml;
using System.Collections;
using System.Text.RegularExpressions;

public partial class cTmpRepo : cBORepo
{
    /// <summary>
    /// Opens a separate cWorkflowRepo on this repository's connection state (m_oConnState) and
    /// returns its answer for rtId; chkEnable is passed through unchanged.
    /// </summary>
    public bool hasWorkflow(string rtId, bool chkEnable = true)
    {
        cWorkflowRepo repo = new cWorkflowRepo();
        repo.Connect(st: this.m_oConnState);
        return repo.HasWorkflow(rtId, chkEnable);
    }
    /// <summary>
    /// Returns one XML element per ACL row for this user and template and fills userTmpAcl and
    /// hiddenFlds from the same rows. Each boolean flag is only ever set to true, so it ends true
    /// when any row grants it, and a flag already true on entry stays true. With no rows, read
    /// becomes false, "" is returned and hiddenFlds is left unchanged. For example, two rows with
    /// prt 0 and prt 1 give two userAuth elements and print = true.
    /// </summary>
    public string GetUserAuthData_(string rtId, int userId, int wftId, ref string hiddenFlds, ref cUserTmpAcl userTmpAcl)
    {
        BOTable tblTmpAuth = this.SubTable("ES_v_TmpAclUser_r");
        tblTmpAuth.ClearValuesAndFilter();
        tblTmpAuth.SetFilter("RtId", rtId);
        tblTmpAuth.SetFilter("UserId", userId);
        string sFlds = tblTmpAuth.FldNames();
        // RtId and UserId are the filter values, so they are dropped from the list of fields to
        // fetch.
        Pubfunc.f_setMinus(ref sFlds, "RtId,UserId");
        if (!tblTmpAuth.GetList(false, sFlds, "ReadScope")) { this.ThrowError(tblTmpAuth.ErrInfo);}
        if (tblTmpAuth.RecordNum == 0)
        {
            userTmpAcl.read = false;
            return "";
        }

        userTmpAcl.read = true;
        XmlDocument oXmlDoc = new XmlDocument();
        XmlElement userAuths = oXmlDoc.CreateElement("userAuths");
        // The userAuths element is never appended to oXmlDoc; its OuterXml is still produced from
        // the detached element at the end.
        XmlElement userAuth = null;

        string flds = "";
        bool fldsFinded = false;

        string flds1 = "";
        for (int i = 0; i < tblTmpAuth.RecordNum; i++)
        {
            userAuth = oXmlDoc.CreateElement("userAuth");
            userAuths.AppendChild(userAuth);
            userAuth.SetAttribute("u", tblTmpAuth.GetFldText("u", i));
            userAuth.SetAttribute("d", tblTmpAuth.GetFldText("d", i));
            userAuth.SetAttribute("prt", tblTmpAuth.GetFldText("prt", i));
            userAuth.SetAttribute("export", tblTmpAuth.GetFldText("export", i));
            userAuth.SetAttribute("selfupd", tblTmpAuth.GetFldText("selfupd", i));
            userAuth.SetAttribute("readscope", tblTmpAuth.GetFldText("readscope", i));
            userAuth.SetAttribute("expSpec", tblTmpAuth.GetFldText("expSpec", i));
            userAuth.SetAttribute("byFlds", tblTmpAuth.GetFldText("byFlds", i));
            userAuth.SetAttribute("partInProc", tblTmpAuth.GetFldText("partInProc", i));
            userAuth.SetAttribute("fillBySub", tblTmpAuth.GetFldText("fillBySub", i));
            userAuth.SetAttribute("lock", tblTmpAuth.GetFldText("lock", i));
            userAuth.SetAttribute("unlock", tblTmpAuth.GetFldText("unlock", i));

            if (tblTmpAuth.GetFldValue<int>("prt", i) != 0)
            {
                userTmpAcl.print = true;
            }
            if (tblTmpAuth.GetFldValue<int>("export", i) != 0)
            {
                userTmpAcl.export = true;
            }
            // exportList, initData, initPic, CanWatchWfProc, C and BatchUpd feed only the flags
            // and are not written as XML attributes.
            if (tblTmpAuth.GetFldValue<int>("exportList", i) != 0)
            {
                userTmpAcl.exportList = true;
            }
            if (tblTmpAuth.GetFldValue<int>("initData", i) != 0)
            {
                userTmpAcl.initData = true;
            }
            if (tblTmpAuth.GetFldValue<int>("initPic", i) != 0)
            {
                userTmpAcl.initPic = true;
            }
            if (tblTmpAuth.GetFldValue<int>("CanWatchWfProc", i) != 0)
            {
                userTmpAcl.wfProc = true;
            }
            if (tblTmpAuth.GetFldValue<int>("unlock", i) != 0)
            {
                userTmpAcl.canUnLock = true;
            }

            if (tblTmpAuth.GetFldValue<int>("C", i) != 0)
            {
                userTmpAcl.create = true;
            }

            if (tblTmpAuth.GetFldValue<int>("BatchUpd", i) != 0)
            {
                userTmpAcl.batchUpd = true;
            }

            // fldsFinded stops the merge for good: once a row has no hidden fields, flds stays ""
            // and later rows are ignored. Otherwise each row's list is combined with the running
            // list through Pubfunc.f_setMixed, and an empty combination also ends the merge.
            if (!fldsFinded)
            {
                flds1 = tblTmpAuth.GetFldText("HiddenFlds", i);
                if (string.IsNullOrEmpty(flds1))
                {
                    flds = "";
                    fldsFinded = true;
                }
                else
                {
                    if (string.IsNullOrEmpty(flds))
                    {
                        flds = flds1;
                    }
                    else
                    {
                        flds = Pubfunc.f_setMixed(flds1, flds);
                        fldsFinded = string.IsNullOrEmpty(flds);
                    }
                }
            }
        }
        hiddenFlds = flds;
        return userAuths.OuterXml;
    }

    /// <summary>
    /// Uses the same rule as the hidden-field merge in GetUserAuthData_, but returns early: any row
    /// with empty HiddenFlds, or a combination that comes out empty, returns "" immediately. With
    /// no rows the result is also "". This version passes ',' as the separator to f_setMixed.
    /// </summary>
    internal string GetHiddenFlds_(string rtId, int userId)
    {
        BOTable tblTmpAuth = this.SubTable("ES_v_TmpAclUser_r");
        tblTmpAuth.ClearValuesAndFilter();
        tblTmpAuth.SetFilter("RtId", rtId);
        tblTmpAuth.SetFilter("UserId", userId);
        if (!tblTmpAuth.GetList(false, "HiddenFlds", "HiddenFlds")) { this.ThrowError(tblTmpAuth.ErrInfo);}

        string flds = "";
        string flds1 = "";
        for (int i = 0; i < tblTmpAuth.RecordNum; i++)
        {
            flds1 = tblTmpAuth.GetFldText("HiddenFlds", i);
            if (string.IsNullOrEmpty(flds1))
            {
                return "";
            }
            if (string.IsNullOrEmpty(flds))
            {
                flds = flds1;
            }
            else
            {
                flds = Pubfunc.f_setMixed(flds1, flds, ',');
            }
            if (flds == "")
            {
                return "";
            }
        }
        return flds;
    }

    /// <summary>
    /// For each template in rtIds, applies its lock rule through SetLock_Rt with type code 0 and
    /// mode 6, passing the row's LockDependDate as the depend-date flag.
    /// </summary>
    internal void SetLock_URule_(string rtIds)
    {
        ClearValuesAndFilter();
        BOTable tmp = this.SubTable("ES_Tmp");
        tmp.SetFilterIn("RtId", rtIds);
        string flds = "RtId,LockExpSpec,LockDependDate";
        // GetList failure throws here, so the loop only runs on a successful read; no matching
        // templates means no SetLock_Rt calls.
        if (!tmp.GetList(false, flds, "")) { this.ThrowError(tmp.ErrInfo);}

        for (int i = 0; i < tmp.RecordNum; i++)
        {
            SetLock_Rt(
                tmp.GetFldText("RtId", i),
                tmp.GetFldText("LockExpSpec", i),
                tmp.GetFldValue<int>("LockDependDate", i) != 0,
                0, 6, "", ""
                );
        }
    }
    /// <summary>
    /// Selects only templates with both IfLockByExp and LockDependDate set to 1 and applies each
    /// lock rule with type code 0 and mode 4. The depend-date flag is passed as a constant true
    /// because the filter already requires it.
    /// </summary>
    internal void SetLock_Server_()
    {
        ClearValuesAndFilter();
        BOTable tmp = this.SubTable("ES_Tmp");
        tmp.SetFilter("IfLockByExp", 1);
        tmp.SetFilter("LockDependDate", 1);//仅DependDate的Condition
        string flds = "RtId,LockExpSpec";
        if (!tmp.GetList(false, flds, "")) { this.ThrowError(tmp.ErrInfo);}
        for (int i = 0; i < tmp.RecordNum; i++)
        {
            SetLock_Rt(
                tmp.GetFldText("RtId", i),
                tmp.GetFldText("LockExpSpec", i),
                true,
                0, 4, "", ""
                );
        }
    }
    /// <summary>
    /// Delete-lock counterpart of SetLock_Server_: it filters on ifLockDeleteByExp and
    /// lockDeleteDependDate and passes type code 1 and mode 4.
    /// </summary>
    internal void SetLockDel_Server_()
    {
        ClearValuesAndFilter();
        BOTable tmp = this.SubTable("ES_Tmp");
        tmp.SetFilter("ifLockDeleteByExp", 1);
        tmp.SetFilter("lockDeleteDependDate", 1);//仅DependDate的Condition
        string flds = "RtId,lockDeleteExpSpec";
        if (!tmp.GetList(false, flds, "")) { this.ThrowError(tmp.ErrInfo);}
        for (int i = 0; i < tmp.RecordNum; i++)
        {
            SetLock_Rt(
                tmp.GetFldText("RtId", i),
                tmp.GetFldText("lockDeleteExpSpec", i),
                true,
                1, 4, "", ""
                );
        }
    }
    /// <summary>
    /// Hide counterpart of SetLock_Server_: it filters on IfHidByExp and HidDependDate and passes
    /// type code 2 and mode 4.
    /// </summary>
    internal void SetHid_Server_()
    {
        ClearValuesAndFilter();
        BOTable tmp = this.SubTable("ES_Tmp");
        tmp.SetFilter("IfHidByExp", 1);
        tmp.SetFilter("HidDependDate", 1);//仅DependDate的Condition
        string flds = "RtId,HidExpSpec";
        if (!tmp.GetList(false, flds, "")) { this.ThrowError(tmp.ErrInfo);}
        for (int i = 0; i < tmp.RecordNum; i++)
        {
            SetLock_Rt(
                tmp.GetFldText("RtId", i),
                tmp.GetFldText("HidExpSpec", i),
                true,
                2, 4, "", ""
                );
        }
    }
    /// <summary>
    /// Hide counterpart of SetLock_URule_: it takes HidExpSpec and HidDependDate per row and passes
    /// type code 2 and mode 6.
    /// </summary>
    internal void SetHid_URule_(string rtIds)
    {
        ClearValuesAndFilter();
        BOTable tmp = this.SubTable("ES_Tmp");
        tmp.SetFilterIn("RtId", rtIds);
        string flds = "RtId,HidExpSpec,HidDependDate";
        if (!tmp.GetList(false, flds, "")) { this.ThrowError(tmp.ErrInfo);}
        for (int i = 0; i < tmp.RecordNum; i++)
        {
            SetLock_Rt(
                tmp.GetFldText("RtId", i),
                tmp.GetFldText("HidExpSpec", i),
                tmp.GetFldValue<int>("HidDependDate", i) != 0,
                2, 6, "", ""
                );
        }
    }
    /// <summary>
    /// Delete-lock counterpart of SetLock_URule_: it takes LockDeleteExpSpec and
    /// LockDeleteDependDate per row and passes type code 1 and mode 6.
    /// </summary>
    internal void SetLockDel_URule_(string rtIds)
    {
        ClearValuesAndFilter();
        BOTable tmp = this.SubTable("ES_Tmp");
        tmp.SetFilterIn("RtId", rtIds);
        string flds = "RtId,LockDeleteExpSpec,LockDeleteDependDate";
        if (!tmp.GetList(false, flds, "")) { this.ThrowError(tmp.ErrInfo);}
        for (int i = 0; i < tmp.RecordNum; i++)
        {
            SetLock_Rt(
                tmp.GetFldText("RtId", i),
                tmp.GetFldText("LockDeleteExpSpec", i),
                tmp.GetFldValue<int>("LockDeleteDependDate", i) != 0,
                1, 6, "", ""
                );
        }
    }

    //刷新某个表格的更新信息
    internal bool RefreshTmpUpdateInfo(string rtId)
    {
        // Records the current user and time on the template's main-table row, which is found by
        // the ObjId stored in ES_Tmp. It returns false with the error set on a failed lookup, a
        // failed update or an exception.
        bool ownTrans = false;
        try
        {
            ClearValues();
            BOTable tblTmp = this.SubTable("ES_Tmp");
            tblTmp.SetFilter("RtId", rtId);
            // The lookup runs before BeginTrans, so a failed read returns without opening a
            // transaction.
            if (!tblTmp.GetOne("ObjId"))
            {
                SetErr(tblTmp.ErrInfo);
                return false;
            }
            int objId = tblTmp.GetFldValue<int>("ObjId", 0);
            this.BeginTrans(ref ownTrans);
            this.MainTable.SetFldValue("ObjId", objId, objId, 0);
            this.MainTable.SetFldValueCurrentTime("UpdTime", 0);
            this.MainTable.SetFldValue("UpdUName", st.loginInfo.userName);
            this.MainTable.SetFldValue("UpdUId", st.loginInfo.userId);
            // The second argument names ObjId as the key and the third lists only the three audit
            // columns, so other main-table columns are not written.
            if (!this.MainTable.Update2DB(-1, "ObjId", "UpdTime,UpdUName,UpdUId"))
            {
                SetErr(this.MainTable.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref ownTrans);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            // Runs on every exit path, including the early return after a failed update and
            // exceptions, with the flag set by BeginTrans.
            EndTrans(ownTrans);
        }
    }
    //检查某个表格是否要求生成缩略图
    internal bool CheckRequireThumbnail_(string rtId)
    {
        // A template with no ES_TmpProp row counts as not requiring a thumbnail; otherwise any
        // nonzero MakeThumbnail means true.
        BOTable tblTmpProp = this.SubTable("ES_TmpProp");
        tblTmpProp.ClearValuesAndFilter();
        tblTmpProp.SetFilter("RtId", rtId);
        if (!tblTmpProp.GetOne("MakeThumbnail")) { this.ThrowError(tblTmpProp.ErrInfo);}
        if (tblTmpProp.RecordNum == 0)
        {
            return false;
        }
        return tblTmpProp.GetFldValue<int>("MakeThumbnail", 0) != 0;
    }

    internal void GetLockInfo_(string rtId)
    {

    }

    //获取某个表格的RtId
    internal string GetRtId_(string rtName)
    {
        // An empty name returns "" without querying. A name with no matching template also returns
        // "", so callers cannot tell these two cases apart.
        if (string.IsNullOrEmpty(rtName))
        {
            return "";
        }
        BOTable tblTmp = this.SubTable("ES_Tmp");
        tblTmp.ClearValuesAndFilter();
        tblTmp.SetFilter("RtName", rtName);
        if (!tblTmp.GetOne("RtId")) { this.ThrowError(tblTmp.ErrInfo);}
        if (tblTmp.RecordNum == 0)
        {
            return "";
        }
        return tblTmp.GetFldText("RtId", 0);
    }

    //核对表格名称是否已存在
    public bool checkUnique_Name(string s, ref string r)
    {
        // Returns true when none of the CRLF-separated names already exist in ES_Tmp. Otherwise it
        // puts the existing ones into r and returns false. For example, "A\r\nB" with only B taken
        // gives r = "B" and false. A query failure also returns false, with the error set.
        if (string.IsNullOrEmpty(s))
        {
            return true;
        }
        string[] tips = System.Text.RegularExpressions.Regex.Split(s, "\r\n", RegexOptions.IgnoreCase);
        BOTable tbl = this.SubTable("ES_Tmp");
        tbl.ClearValuesAndFilter();
        // The first name starts the IN filter and the loop adds the rest, so every line of s takes
        // part in a single query.
        tbl.SetFilterIn("RtName",  tips[0]);
        for (int i = 1; i < tips.Length; i++)
        {
            tbl.AddValue2Filter("RtName", tips[i]);
        }

        if (!tbl.GetList(false, "RtName", "")) { this.SetErr(tbl.ErrInfo); return false;}

        if (tbl.RecordNum == 0)
        {
            return true;
        }
        r = tbl.LinkFldValue("RtName");
        return false;
    }

    //核对表格编号是否已存在
    public bool checkUnique_No(string s, ref string r)
    {
        // Each CRLF-separated line holds a number and a name separated by "\n". A number counts as
        // a duplicate only when a template with a different name already uses it, so a template's
        // own number does not clash with itself. Matching numbers are appended to r and false is
        // returned; true means no clash.
        if (string.IsNullOrEmpty(s))
        {
            return true;
        }
        string[] tips = System.Text.RegularExpressions.Regex.Split(s, "\r\n", RegexOptions.IgnoreCase);
        string sql = "select RtNo from ES_Tmp where ";

        CLDBCommon.cESParams oParams = new CLDBCommon.cESParams();
        string no = "";
        string name = "";

        for (int i = 0; i < tips.Length; i++)
        {
            Pubfunc.SplitStr(tips[i], "\n", ref no, ref name);
            if (i > 0)
            {
                sql += " or ";
            }
            // Placeholders are positional, so the parameters must be added in the same order as
            // the question marks: rtNo0, rtName0, rtNo1, rtName1 and so on. Two lines give
            // "(rtNo=? and rtName<>?) or (rtNo=? and rtName<>?)" with four parameters.
            sql += "(rtNo=? and rtName<>?)";
            DBHelper.SetCol(ref oParams, "rtNo" + i.ToString(), no);
            DBHelper.SetCol(ref oParams, "rtName" + i.ToString(), name);
        }

        try
        {
            using (CLDBCommon.IESRecordset tbl = m_oDba.ExecQuery(sql, oParams))
            {
                if (tbl.eof)
                {
                    return true;
                }
                while (!tbl.eof)
                {
                    Pubfunc.f_appItemToList(tbl.get_fieldsText("RtNo"), ref r);
                    tbl.MoveNext();
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cTmp.checkUnique_No: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    public string GetDependViews(string rtId)
    {
        // Collects the view DtIds the template depends on through rules, fill standards, the lock,
        // delete-lock and hide data-table lists, expression references and type-2 attached fields.
        // It then adds, recursively, views that those views are built on, and returns them as a
        // list.
        StringBuilder bld = new StringBuilder();

        bld.Append("select c.DtId from ES_Rules a,ES_RuleRel_DT b,ES_ViewTable c where a.rtId = ? and b.ruleId = a.ruleId and c.dtId = b.dtId");
        bld.Append(" union ");
        bld.Append("select ES_ViewTable.DtId from ES_FillStd join ES_ViewTable on  ES_FillStd.DtId = ES_ViewTable.DtId where exists (select 1 from ES_Rtfs join ES_Rtf_Std on ES_Rtfs.rtfId = ES_Rtf_Std.RtfId and ES_FillStd.stdId = ES_Rtf_Std.stdId and ES_Rtfs.RtId = ?)");

        bld.Append(" union ");
        // The lock, delete-lock and hide branches match by substring: a view counts when its name
        // occurs anywhere in the template's LockDts, LockDeleteDts or HidDts text.
        bld.Append("select dtId from ES_DataTable where IsView = '1' and CharIndex(DtName,(select LockDts from ES_Tmp where rtId = ?)) > 0 and CharIndex(DtName,'sys_') = 0");

        bld.Append(" union ");
        bld.Append("select dtId from ES_DataTable where IsView = '1' and CharIndex(DtName,(select LockDeleteDts from ES_Tmp where rtId = ?)) > 0 and CharIndex(DtName,'sys_') = 0");

        bld.Append(" union ");
        bld.Append("select dtId from ES_DataTable where IsView = '1' and CharIndex(DtName,(select HidDts from ES_Tmp where rtId = ?)) > 0 and CharIndex(DtName,'sys_') = 0");
        bld.Append(" union ");
        bld.Append(string.Format("select distinct d.dtId from es_v_dataref ref0,ES_DataTable d where objtype={0} and reftype={1} and exists (select dtId from es_v_rtts where rtid=? and ref0.objid= dtId) and cast(ref0.refId as int) = d.dtId", (int)EnumDataRefObjType.DataTable, (int)EnumDataRefType.ExpSpec));

        bld.Append(" union ");
        bld.Append("select distinct dtId from ES_DataTable dt,ES_AttchFld att where att.AttchType=2 and att.Dt=dt.DtName and att.RtId=? and IsView = '1'");

        cESParams oParams = new cESParams();
        // The union contains exactly seven rtId placeholders, one per branch, so this count must
        // change whenever a branch is added or removed. A null rtId is passed as "".
        for (int i = 0; i < 7; i++)
        {
            DBHelper.SetCol(ref oParams, "rtId" + i.ToString(), rtId ?? "");
        }
        string sql = bld.ToString();

        // CharIndex is renamed to the function available on kdbndp (position) or on osbase and
        // GaussDB (fcharindex). Other DBMS types keep CharIndex.
        if (this.m_oDba.DBMSType == DBMSTypes.kdbndp)
        {
            sql = sql.Replace("CharIndex", "position");
        }
        else if (this.m_oDba.DBMSType == DBMSTypes.osbase || this.m_oDba.DBMSType == DBMSTypes.GaussDB)
        {
            sql = sql.Replace("CharIndex", "fcharindex");
        }
        IESRecordset tbl = this.m_oDba.ExecQuery(sql, oParams);
        string ret = "";
        // Each view is pushed before its base views, and popping reverses that order. For example,
        // if view 10 is built on view 11, the pushes are 10 then 11 and the result lists 11 before
        // 10.
        Stack<int> stack = new Stack<int>();
        while (!tbl.eof)
        {
            stack.Push(tbl.get_fieldsInt(0));

            this.GetViewDependViews(tbl.get_fieldsInt(0), stack);
            tbl.MoveNext();
        }
        while (stack.Count > 0)
        {
            Pubfunc.f_appItemToList(stack.Pop().ToString(), ref ret);
        }
        return ret;
    }

    private void GetViewDependViews(int dtId, Stack<int> stack)
    {
        // Commas are wrapped around both DtName and BaseTables so that only whole list items
        // match; for example, ",v_a," is found in ",t1,v_a," but ",v_a," is not found in ",v_ab,".
        // SQL Server concatenates with "+" and the other systems with "||". dtId is written into
        // the text, so oParams stays empty.
        string sql = string.Format("select DtId from ES_DataTable  dt where IsView = 1 and CharIndex( ',' {1} DtName {1} ',',(select ',' {1} BaseTables {1} ',' from ES_ViewTable where DtId = '{0}')) > 0 and CharIndex('sys_',dtName) = 0", dtId, m_oDba.DBMSType == DBMSTypes.SQLServer ? "+" : "||");
        if (this.m_oDba.DBMSType == DBMSTypes.kdbndp)
        {
            sql = sql.Replace("CharIndex", "position");
        }
        else if (this.m_oDba.DBMSType == DBMSTypes.osbase || this.m_oDba.DBMSType == DBMSTypes.GaussDB)
        {
            sql = sql.Replace("CharIndex", "fcharindex");
        }
        cESParams oParams = new cESParams();
        IESRecordset tbl = this.m_oDba.ExecQuery(sql, oParams);
        while (!tbl.eof)
        {
            stack.Push(tbl.get_fieldsInt(0));
            // Recurses into each base view found, pushing deeper levels after their parent so that
            // they pop out first.
            GetViewDependViews(tbl.get_fieldsInt(0), stack);
            tbl.MoveNext();
        }
    }
    //获取对某个表格有创建权限的用户Id列表
    public string GetAllByUserAuth(string rtId)
    {
        // Returns the UserIds with create permission (C = 1) on rtId, joined by commas. Ids are
        // not deduplicated. Query failure returns null and no rows return "". For example, users 3
        // and 7 build ",3,7", which is trimmed to "3,7".
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ObjType", 1);
        BOTable tbl = null;
        tbl = this.SubTable("ES_v_TmpAclUser");
        tbl.SetFilter("RtId", rtId);
        tbl.SetFilter("C", 1);
        if (!tbl.GetList(false, "", "")) { return null;}

        string userIdsStr = "";
        for (int i = 0; i < tbl.RecordNum; i++)
        {
            userIdsStr += "," + tbl.GetFldValue<int>("UserId", i).ToString();
        }
        if (string.IsNullOrWhiteSpace(userIdsStr))
        {
            return "";
        }
        return userIdsStr.TrimStart(',');
    }

    //是否在表征表单添加菜单项
    public HashSet<string> GetIfMakeWeb(string rtIds = "")
    {
        // An empty rtIds skips the RtId filter, so every template with IfMakeWeb = 1 is returned.
        // Query failure returns null instead of an empty set.
        this.ClearValuesAndFilter();
        BOTable tbl = this.SubTable("ES_Tmp");
        if (!string.IsNullOrEmpty(rtIds))
        {
            tbl.SetFilterIn("RtId", rtIds);
        }
        tbl.SetFilter("IfMakeWeb", 1);
        if (!tbl.GetList(false, "RtId", "")) { return null;}
        HashSet<string> ret = new HashSet<string>();
        for (int i = 0; i < tbl.RecordNum; i++)
        {
            ret.Add(tbl.GetFldValue<string>("RtId", i));
        }
        return ret;
    }

    //获取用有修改权限或插入权限或读权限的rtId
    public List<TmpWriteReadAcl> GetAllCanWriteOrRead(int userId, string rtId = "")
    {
        // Merges the user's ACL rows into one entry per RtId by OR-ing R, W and C, where only the
        // value 1 counts as granted. A template whose rows are all zero gets no entry. For
        // example, rows (A, R=1, W=0) and (A, R=0, W=1) give one entry for A with R=1 and W=1.
        this.ClearValuesAndFilter();
        BOTable tbl = null;
        tbl = this.SubTable("ES_v_TmpAclUser");
        tbl.SetFilter("UserId", userId);
        if (!string.IsNullOrEmpty(rtId))
        {
            tbl.SetFilter("RtId", rtId);
        }
        if (!tbl.GetList(false, "RtId,R,W,C", "")) { this.ThrowError(tbl.ErrInfo);}
        List<TmpWriteReadAcl> ret = new List<TmpWriteReadAcl>();
        for (int i = 0; i < tbl.RecordNum; i++)
        {
            string id = tbl.GetFldValue<string>("RtId", i);
            int r = tbl.GetFldValue<int>("R", i);
            int w = tbl.GetFldValue<int>("W", i);
            int c = tbl.GetFldValue<int>("C", i);
            // A linear search over the entries built so far finds the existing entry for this
            // RtId, so the merge does not depend on row order.
            TmpWriteReadAcl acl = ret.FirstOrDefault(o => o.RtId == id);
            if (acl == null)
            {
                // A first row with no grant adds nothing, and a later row for the same RtId that
                // does grant something creates the entry at that point.
                if (r == 1 || w == 1 || c == 1)
                {
                    ret.Add(new TmpWriteReadAcl()
                    {
                        RtId = id,
                        R = r,
                        W = w,
                        C = c
                    });
                }
            }
            else
            {
                if (r == 1)
                {
                    acl.R = 1;
                }
                if (w == 1)
                {
                    acl.W = 1;
                }
                if (c == 1)
                {
                    acl.C = 1;
                }
            }
        }
        return ret;
    }

    //获取表格属性信息
    public Dictionary<string, cTmpPropInfo> GetPropInfo()
    {
        Dictionary<string, cTmpPropInfo> dict = new Dictionary<string, cTmpPropInfo>();
        // Each flag becomes 1 when a BO whose objNo equals the template's RtNo has any ACL row
        // meeting the condition: ReadScope set for AdvRead, SelfUpd or FillFlds for AdvFill, and
        // HiddenFlds for HiddenFld. A template with no workflow row gets WfEnable -1.
        string sql = @"select tmp.RtId,
                        case when bo1.objNo is NULL then 0 else 1 end as AdvRead,
                        case when bo2.objNo is NULL then 0 else 1 end as AdvFill,
                        case when bo3.objNo is NULL then 0 else 1 end as HiddenFld,
                        tmp.IfLockByExp,
                        tmp.IfLockDeleteByExp,
                        tmp.IfHidByExp,
                        case when wf.Enable is NULL then -1 else wf.Enable end as WfEnable
                    from  ES_Tmp tmp
	                    left join ES_Bo bo1 on tmp.RtNo = bo1.objNo and exists ( select 1 from ES_Acl acl where ReadScope <> 0 and acl.objId = bo1.objId)
	                    left join ES_Bo bo2 on tmp.RtNo = bo2.objNo and exists ( select 1 from ES_Acl acl where (SelfUpd <> 0 or FillFlds <> '') and acl.objId = bo2.objId)
	                    left join ES_Bo bo3 on tmp.RtNo = bo3.objNo and exists ( select 1 from ES_Acl acl where HiddenFlds <> '' and acl.objId = bo3.objId)
                        left join ES_WorkFlow wf on tmp.RtId = wf.RtId";

        using (IESRecordset tbl = m_oDba.ExecQuery(sql, null))
        {
            while (!tbl.eof)
            {
                string rtId = tbl.get_fieldsText("RtId");
                cTmpPropInfo info = new cTmpPropInfo()
                {
                    AdvRead = tbl.get_fieldsInt("AdvRead") == 1,
                    AdvFill = tbl.get_fieldsInt("AdvFill") == 1,
                    HiddenFld = tbl.get_fieldsInt("HiddenFld") == 1,
                    IfLockByExp = tbl.get_fieldsInt("IfLockByExp") == 1,
                    IfLockDeleteByExp = tbl.get_fieldsInt("IfLockDeleteByExp") == 1,
                    IfHidByExp = tbl.get_fieldsInt("IfHidByExp") == 1,
                    WfEnable =(CesEnum_WfEnable)tbl.get_fieldsInt("WfEnable")
                };
                // Each RtId may occur only once in the result set, because Dictionary.Add throws
                // on a duplicate key.
                dict.Add(rtId, info);

                tbl.MoveNext();
            }
            tbl.Close();
        }
        return dict;
    }

    public bool UpdateClassId(string rtId, int classId)
    {
        this.ClearValuesAndFilter();

        // Writes classId to both the ES_Tmp row for rtId and the main-table row for the template's
        // BO ObjId inside one transaction. If either update fails, false is returned before
        // CommitTrans, and EndTrans runs in finally.
        cBO bo = this.GetOneByRtId(rtId, false);
        BOTable tbl = this.SubTable("ES_Tmp");
        tbl.SetFldValue("RtId", rtId, rtId);
        tbl.SetFldValue("ClassId", classId);
        this.MainTable.SetFldValue("ObjId", bo.ObjId, bo.ObjId, 0);
        this.MainTable.SetFldValue("ClassId", classId);
        bool ownTrans = false;
        try
        {
            this.BeginTrans(ref ownTrans);
            if (!tbl.Update2DB(-1, "", "ClassId"))
            {
                return false;
            }
            if (!this.MainTable.Update2DB(-1, "", "ClassId"))
            {
                return false;
            }
            return CommitTrans(ref ownTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cTmp.UpdateClassId: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(ownTrans);
        }
    }

    /// <summary>
    /// Captures the two digit runs after T and F in text such as "&lt;T12.F3&gt;", giving 12 and 3.
    /// </summary>
    private static Regex oRegex = new Regex("<T(\\d+).F(\\d+)>");
}
/// <summary>
/// Holds the merged per-template flags built by GetAllCanWriteOrRead; a value of 1 means at least
/// one ACL row granted that right.
/// </summary>
public class TmpWriteReadAcl
{
    public string RtId;
    public int W;
    public int R;
    public int C;
}

/// <summary>
/// Holds one action's sheet, object, trigger, type, target and jump settings as public fields, with
/// no logic of its own.
/// </summary>
public class TmpAction
{
    public string SheetName;
    public int ObjId;
    public string ObjName;
    public CESEnum_TmpActTrigger Trigger;
    public CESEnum_TmpActObjType ObjType;
    public CESEnum_TmpActType Type;
    public string Target;
    public CESEnum_TmpActJumpType JumpType;
    public bool TriggerLink;
    public string TargetFieldName;
    public bool Enable;
}
