/*
 * Keeps rows that record which objects (given as comma-separated integer ids) are used by which
 * reference, and answers questions about them. SetDataRef replaces every row of one reference
 * inside a transaction: _Delete removes the old rows by filter, then _SaveData, through _SetBO,
 * fills MainTable with one row per id in each list and writes it. CanDelete_ and _GetRefList
 * filter by object type and ids; the second appends several query results into MainTable before
 * copying them into an ESDataRefList. The getRefInfo methods bypass the table object and run SQL
 * on the given IDBAccessor, binding localized reference type names as parameters.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;

/// <summary>
/// 采用与数据源引用Id相关的表：ES_V_DataRef
/// </summary>
internal class ESDataRef : BOSet
{
    /// <summary>
    /// The table and field layout is set up here by Init_, before any other method touches
    /// MainTable or the sub table.
    /// </summary>
    public ESDataRef()
    {
        Init_();
    }

    protected override void Init_()
    {
        // SetMainTable is given both ES_DataRef and ES_v_DataRef; every other method in this class
        // reaches them only through MainTable.
        SetMainTable("ES_DataRef", "ES_v_DataRef");

        this.AddFldInMain("ObjType", ESDataTypes.ESInt);
        this.AddFldInMain("ObjId", ESDataTypes.ESInt);
        this.AddFldInMain("RefType", ESDataTypes.ESInt);
        // RefId and MainRefId are text of length 20, while ObjId is an int, so each id in the
        // comma lists below must parse as an integer but reference ids stay strings.
        this.AddFldInMain("RefId", ESDataTypes.ESString, "", "", 20);
        this.AddFldInMain("MainRefId", ESDataTypes.ESString, "", "", 20);
        this.AddFldInMain("UpdTime", ESDataTypes.ESDateTime, "", "", 0, false);

        // The sub table uses SaveAction none and a One2Many relation; CanDelete_ reads it when
        // pure is true, and nothing in this class writes to it.
        AddSubTable("ES_v_DataRef_1", "", "", "", false, BOSet.Enum_SaveAction.none,
                        Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_DataRef_1", "ObjType", ESDataTypes.ESInt, "", "", 0, true,
                        CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_DataRef_1", "ObjId", ESDataTypes.ESInt, "", "", 0, true,
                        CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_DataRef_1", "RefType", ESDataTypes.ESInt, "", "", 0, true,
                        CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_DataRef_1", "RefId", ESDataTypes.ESString, "", "", 20, true,
                        CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_DataRef_1", "MainRefId", ESDataTypes.ESString, "", "", 20, true,
                        CESEnum_SysId.none, false, "", true, "", false, false, false, false);
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// 记录引用
    /// 由于其他内部函数与下面的公共函数设置记录产生影响,所以提取设置数据的代码段。
    /// </summary>
    private void _SetBO(Enum_DataRef_RefType refType, string refId, Enum_DataRef_ObjType objType, string objIds, string mainRefId = "")
    {
        // Values are cleared first so rows from an earlier list are not written again by the next
        // _SaveData call; the clearing happens even when the method then returns early on empty
        // input.
        this.MainTable.ClearValues();

        if (string.IsNullOrEmpty(refId) || string.IsNullOrEmpty(objIds)) return;

        // Each comma-separated id becomes its own row at index i, sharing the other four values.
        // Example: objIds "5,8" with refId "R1" gives row 0 with ObjId 5 and row 1 with ObjId 8,
        // both with RefId R1. int.Parse accepts surrounding spaces but throws FormatException on
        // an empty or non-numeric piece, such as the middle of "5,,8".
        string[] objs = objIds.Split(',');
        for (int i = 0; i < objs.Length; i++)
        {
            this.MainTable.SetFldValue("ObjType", (int)objType, i);
            this.MainTable.SetFldValue("ObjId", int.Parse(objs[i]), i);
            this.MainTable.SetFldValue("RefType", (int)refType, i);
            this.MainTable.SetFldValue("RefId", refId, i);
            this.MainTable.SetFldValue("MainRefId", mainRefId, i);
        }
    }
    private void _Delete(Enum_DataRef_RefType refType, string refId, string mainRefId = "")
    {
        // At least one of refId and mainRefId is needed; with both empty the filter would hold
        // only RefType, so the method returns without deleting anything.
        if (string.IsNullOrEmpty(refId) && string.IsNullOrEmpty(mainRefId)) return;

        // The filter is rebuilt from scratch: RefType always, RefId and MainRefId only when given.
        // Example: refId empty and mainRefId "M1" deletes rows of that RefType whose MainRefId is
        // M1, whatever their RefId.
        this.MainTable.ClearFilter();
        this.MainTable.SetFilter("RefType", (int)refType, "=");
        if (!string.IsNullOrEmpty(refId))
        {
            this.MainTable.SetFilter("RefId", refId, "=");
        }
        if (!string.IsNullOrEmpty(mainRefId))
        {
            this.MainTable.SetFilter("MainRefId", mainRefId, "=");
        }
        // A failed delete becomes an ESProgException carrying the table's error text, which the
        // catch in SetDataRef turns into a false result.
        if (!Delete(true, false, true))
        {
            throw new ESProgException(this.MainTable.ErrDescription);
        }
    }
    private void _SaveData(Enum_DataRef_RefType refType, string refId, Enum_DataRef_ObjType objType, string objIds, string mainRefId = "")
    {
        // Empty input writes nothing and is not an error.
        if (string.IsNullOrEmpty(refId) || string.IsNullOrEmpty(objIds)) return;

        this._SetBO(refType, refId, objType, objIds, mainRefId);
        // A false result from Add2DB is raised as an exception, so in SetDataRef control jumps to
        // the catch and CommitTrans is never reached.
        if (MainTable.Add2DB(-1, "", false, -1, false, true) == false)
        {
            throw new ESProgException(this.MainTable.ErrDescription);
        }
    }

    /// <summary>
    /// 记录引用
    /// </summary>
    /// <param name="refType"></param>
    /// <param name="refId"></param>
    /// <param name="relaRtts"></param>
    /// <param name="relaRtfs"></param>
    /// <param name="relaDts"></param>
    /// <param name="relaDfs"></param>
    /// <param name="mainRefId">可替换的编号</param>
    /// <returns></returns>
    public bool SetDataRef(Enum_DataRef_RefType refType, string refId, string relaRtts = "", string relaRtfs = "",
        string relaDts = "", string relaDfs = "", string mainRefId = "")
    {
        // trans is passed by reference to BeginTrans and CommitTrans, and the finally block hands
        // it to EndTrans, so the state set by those calls decides what EndTrans does whether the
        // method returns normally or through the catch.
        bool trans = false;
        try
        {
            this.BeginTrans(ref trans);
            // Old rows for this reference are removed first, so the four lists replace the
            // previous references instead of adding to them. Each non-empty list is then saved
            // under its own object type, in the order RT, RF, DT, DF.
            this._Delete(refType, refId, mainRefId);  //如果没有,也不算错吧
            if (!string.IsNullOrEmpty(relaRtts))
            {
                this._SaveData(refType, refId, Enum_DataRef_ObjType.eObjIsRT, relaRtts, mainRefId);
            }
            if (!string.IsNullOrEmpty(relaRtfs))
            {
                this._SaveData(refType, refId, Enum_DataRef_ObjType.eObjIsRF, relaRtfs, mainRefId);
            }
            if (!string.IsNullOrEmpty(relaDts))
            {
                this._SaveData(refType, refId, Enum_DataRef_ObjType.eObjIsDT, relaDts, mainRefId);
            }
            if (!string.IsNullOrEmpty(relaDfs))
            {
                this._SaveData(refType, refId, Enum_DataRef_ObjType.eObjIsDF, relaDfs, mainRefId);
            }
            // CommitTrans is reached only if every delete and save above succeeded; its result
            // becomes the method's result.
            return this.CommitTrans(ref trans);
        }
        catch (Exception e)
        {
            // Any failure, including a FormatException from a non-numeric id, is recorded with
            // SetErr and reported as false instead of being thrown.
            this.SetErr("Error in ESDataRef.SetDataRef: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(trans);
        }
    }

    /// <summary>
    /// 是否可删除数据对象
    /// </summary>
    /// <param name="objType"></param>
    /// <param name="objIds"></param>
    /// <param name="pure">只参考直接有影响的表</param>
    /// <param name="exceptMb">除去模板引用</param>
    internal bool CanDelete_(Enum_DataRef_ObjType objType, string objIds, bool pure = false, bool exceptMb = false)
    {
        // An empty id list has nothing that could be referenced, so it counts as deletable without
        // running a query.
        if (string.IsNullOrEmpty(objIds)) return true;

        this.ClearValuesAndFilter();

        BOTable tab = null;
        // pure selects the sub table ES_v_DataRef_1 instead of MainTable; either table then
        // receives the same filters.
        if (pure)
        {
            tab = this.SubTable("ES_v_DataRef_1");
        }
        else
        {
            tab = this.MainTable;
        }

        tab.SetFilter("ObjType", (int)objType, "=");
        string[] objs = objIds.Split(',');
        // The first id seeds the "in" filter and the loop below adds each remaining id to it.
        // Example: "4,9" gives ObjId in (4, 9).
        tab.SetFilter("ObjId", int.Parse(objs[0]), "in");
        if (exceptMb)
        {
            // With exceptMb, rows whose RefType is either of the two template types are excluded,
            // by seeding a "not in" filter with one type and adding the other.
            tab.SetFilter("RefType", (int)(Enum_DataRef_RefType.eRefDcRuleMB), "not in");
            tab.AddValue2Filter("RefType", (int)(Enum_DataRef_RefType.eRefImpOrExpSolutionMB));
        }
        for (int i = 1; i < objs.Length; i++)
        {
            tab.AddValue2Filter("ObjId", int.Parse(objs[i]));
        }

        // Only RefId is requested; a failed query throws ESProgException, which is not caught
        // here. Zero records means nothing references the given objects, so they may be deleted.
        if (!tab.GetList(false, "RefId"))
        {
            throw new ESProgException(tab.ErrDescription);
        }
        return tab.RecordNum == 0;
    }

    /// <summary>
    /// 得到被引用情况
    /// </summary>
    /// <param name="dtIds"></param>
    /// <param name="fldIds"></param>
    /// <param name="rttIds"></param>
    /// <param name="rtfIds"></param>
    /// <returns></returns>
    internal ESDataRefList _GetRefList(Enum_DataRef_RefType refType, string dtIds, string fldIds = "", string rttIds = "", string rtfIds = "")
    {
        try
        {
            // Values are cleared once, then each of the four calls appends its results, so
            // MainTable ends up holding DT, DF, RT and RF references in that order. An empty id
            // string skips its query.
            this.ClearValues();
            this._GetRefList_0(refType, Enum_DataRef_ObjType.eObjIsDT, dtIds);
            this._GetRefList_0(refType, Enum_DataRef_ObjType.eObjIsDF, fldIds);
            this._GetRefList_0(refType, Enum_DataRef_ObjType.eObjIsRT, rttIds);
            this._GetRefList_0(refType, Enum_DataRef_ObjType.eObjIsRF, rtfIds);

            ESDataRefList rfList = new ESDataRefList();
            ESDataRefItem item = null;
            // Each record is copied into a new ESDataRefItem, with the int columns cast back to
            // their enum types.
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                item = new ESDataRefItem();
                item.ObjType = (Enum_DataRef_ObjType)this.MainTable.GetFldValue<Int32>("ObjType", i);
                item.ObjId = this.MainTable.GetFldValue<Int32>("ObjId", i);
                item.RefType = (Enum_DataRef_RefType)this.MainTable.GetFldValue<Int32>("RefType", i);
                item.RefId = this.MainTable.GetFldValue<string>("RefId", i);
                item.MainRefId = this.MainTable.GetFldValue<string>("MainRefId", i);
                rfList.Add(item);
            }
            return rfList;
        }
        catch (Exception e)
        {
            // On failure the error is recorded and null is returned, so callers must test for
            // null, not for an empty list.
            this.SetErr("Error in ESDataRef.GetRefList: " + e.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }
    private void _GetRefList_0(Enum_DataRef_RefType refType, Enum_DataRef_ObjType objType, string objIds, bool append = true)
    {
        if (string.IsNullOrEmpty(objIds)) return;

        // Filters on RefType, ObjType and ObjId are set before each query; the ObjId filter is
        // seeded with the first id and extended with the rest, as in CanDelete_.
        this.MainTable.SetFilter("RefType", (int)refType, "=");
        this.MainTable.SetFilter("ObjType", (int)objType, "=");
        string[] objs = objIds.Split(',');
        this.MainTable.SetFilter("ObjId", int.Parse(objs[0]), "in");
        for (int i = 1; i < objs.Length; i++)
        {
            this.MainTable.AddValue2Filter("ObjId", int.Parse(objs[i]));
        }
        // GetList runs on the set with append, which _GetRefList relies on to gather all four
        // object types into one table.
        if (!this.GetList(true, append))
        {
            throw new ESProgException(this.ErrDescription);
        }
    }

    private static string _SafeIdList(string ids)
    {
        // Keeps only the pieces that parse as integers, written back in plain form, so nothing but
        // digits and commas reaches the SQL text built in getRefInfo_. Example: "3, x,07" gives
        // "3,7"; a list with no valid id gives an empty string, and null or empty input is
        // returned unchanged.
        if (string.IsNullOrEmpty(ids)) return ids;

        List<string> list = new List<string>();
        foreach (string s in ids.Split(','))
        {
            int id;
            if (int.TryParse(s.Trim(), out id)) list.Add(id.ToString());
        }
        return string.Join(",", list);
    }

    internal IESRecordset getRefInfo_(IDBAccessor dba, string objIds, bool bTab)
    {
        string tabIds = "";
        string fldIds = "";
        // Pubfunc.SplitStr on ":" fills tabIds and fldIds from objIds; both are then filtered by
        // _SafeIdList.
        Pubfunc.SplitStr(objIds, ":", ref tabIds, ref fldIds);
        tabIds = _SafeIdList(tabIds);
        fldIds = _SafeIdList(fldIds);
        // The replacement keeps the in clause syntactically valid when a list is empty.
        if (string.IsNullOrEmpty(tabIds)) tabIds = "null";
        if (string.IsNullOrEmpty(fldIds)) fldIds = "null";

        string sSQL = "";
        // The case expression has one ? placeholder per reference type, 1 to 22 and 24 to 33, 32
        // in all, and the parameters below are added in the same order; {0} to {3} are filled by
        // string.Format, not by parameters.
        sSQL = "select distinct RtName,ObjName,RefType,case RefType when 1 then ?                           " +
                                                                  " when 2 then ?                           " +
                                                                  " when 3 then ?                           " +
                                                                  " when 4 then ?                           " +
                                                                  " when 5 then ?                           " +
                                                                  " when 6 then ?                           " +
                                                                  " when 7 then ?                           " +
                                                                  " when 8 then ?                           " +
                                                                  " when 9 then ?                           " +
                                                                  " when 10 then ?                           " +
                                                                  " when 11 then ?                           " +
                                                                  " when 12 then ?                           " +
                                                                  " when 13 then ?                           " +
                                                                  " when 14 then ?                           " +
                                                                  " when 15 then ?                           " +
                                                                  " when 16 then ?                           " +
                                                                  " when 17 then ?                           " +
                                                                  " when 18 then ?                           " +
                                                                  " when 19 then ?                           " +
                                                                  " when 20 then ?                           " +
                                                                  " when 21 then ?                           " +
                                                                  " when 22 then ?                           " +
                                                                  " when 24 then ?                           " +
                                                                  " when 25 then ?                           " +
                                                                  " when 26 then ?                           " +
                                                                  " when 27 then ?                           " +
                                                                  " when 28 then ?                           " +
                                                                  " when 29 then ?                           " +
                                                                  " when 30 then ?                           " +
                                                                  " when 31 then ?                           " +
                                                                  " when 32 then ?                           " +
                                                                  " when 33 then ?  " + "          end as RefTypeName " +
            ",u.UserName " +
            ",RefId " +
            "from ES_v_DataRef " +
            " left join ES_User u on ES_v_DataRef.CreUId = u.UserId " +
            " where ((objType={0} and objId in ({1})) or (objType={2} and objId in ({3}))) order by RefType";

        // bTab picks table and RT ids (DT plus RT), otherwise field ids (DF plus RF). An empty id
        // list after filtering becomes "in (null)", which matches no row.
        if (bTab)
        {
            sSQL = string.Format(sSQL, (int)Enum_DataRef_ObjType.eObjIsDT, tabIds, (int)Enum_DataRef_ObjType.eObjIsRT, fldIds);
        }
        else
        {
            sSQL = string.Format(sSQL, (int)Enum_DataRef_ObjType.eObjIsDF, tabIds, (int)Enum_DataRef_ObjType.eObjIsRF, fldIds);
        }

        // Parameters must follow the order of the when branches. Types 1 to 16 read messages 24118
        // to 24133 (24117 + i), types 17 to 22 read 24137 to 24142, and later types use the ids
        // listed; types 31 to 33 use resource strings with fallback text.
        cESParams ps = new cESParams();
        for (int i = 1; i <= 16; i++)
        {
            DBHelper.SetCol(ref ps, "refType" + i.ToString(), GetErrMsg(24117 + i), ESDataTypes.ESString);
        }
        DBHelper.SetCol(ref ps, "refType17", GetErrMsg(24137), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType18", GetErrMsg(24138), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType19", GetErrMsg(24139), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType20", GetErrMsg(24140), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType21", GetErrMsg(24141), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType22", GetErrMsg(24142), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType24", GetErrMsg(24144), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType25", GetErrMsg(24145), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType26", GetErrMsg(24146), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType27", GetErrMsg(24147), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType28", GetErrMsg(24148), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType29", GetErrMsg(24150), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType30", GetErrMsg(24151), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType31", ResourceExternal.LoadResString("24152", "重存任务条件"), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType32", ResourceExternal.LoadResString("24153", "定时数据初始化条件"), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType33", ResourceExternal.LoadResString("R24154", "附加字段"), ESDataTypes.ESString);

        IESRecordset rs = dba.ExecQuery(sSQL, ps);

        return rs;
    }

    // 其他情况得到视图的引用表及引用位置
    internal IESRecordset getRefInfo2_(IDBAccessor dba)
    {
        // Uses the same case list as getRefInfo_ but stops at type 22. Rows are limited to objType
        // 1 joined to ES_v_DataTable entries with IsView = 1, ordered by table name.
        string sSQL = "select distinct RtName,ObjName,RefType,case RefType when 1 then ? " +
                                                                  " when 2 then ? " +
                                                                  " when 3 then ? " +
                                                                  " when 4 then ? " +
                                                                  " when 5 then ? " +
                                                                  " when 6 then ? " +
                                                                  " when 7 then ? " +
                                                                  " when 8 then ? " +
                                                                  " when 9 then ? " +
                                                                  " when 10 then ? " +
                                                                  " when 11 then ? " +
                                                                  " when 12 then ? " +
                                                                  " when 13 then ? " +
                                                                  " when 14 then ? " +
                                                                  " when 15 then ? " +
                                                                  " when 16 then ? " +
                                                                  " when 17 then ? " +
                                                                  " when 18 then ? " +
                                                                  " when 19 then ? " +
                                                                  " when 20 then ? " +
                                                                  " when 21 then ? " +
                                                                  " when 22 then ? " + "           end as RefTypeName, " +
            "ES_User.UserName,ES_v_DataTable.DtName " +
            "from ES_v_DataRef " +
            " left join ES_User on ES_v_DataRef.CreUId = ES_User.UserId " +
            " left join ES_v_DataTable on ES_v_DataRef.objId = ES_v_DataTable.DtId " +
            " where objType=1 and ES_v_DataTable.IsView = 1 " +
            " order by ES_v_DataTable.DtName ";

        // The 22 parameters are built exactly as in getRefInfo_, and their order must match the 22
        // placeholders.
        cESParams ps = new cESParams();
        for (int i = 1; i <= 16; i++)
        {
            DBHelper.SetCol(ref ps, "refType" + i.ToString(), GetErrMsg(24117 + i), ESDataTypes.ESString);
        }
        DBHelper.SetCol(ref ps, "refType17", GetErrMsg(24137), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType18", GetErrMsg(24138), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType19", GetErrMsg(24139), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType20", GetErrMsg(24140), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType21", GetErrMsg(24141), ESDataTypes.ESString);
        DBHelper.SetCol(ref ps, "refType22", GetErrMsg(24142), ESDataTypes.ESString);

        IESRecordset rs = dba.ExecQuery(sSQL, ps);

        return rs;
    }
    // 得到没有被引用的视图
    internal IESRecordset getRefInfo2_ViewNotRef(IDBAccessor dba)
    {
        // The {0} in the outer query is replaced with the subquery text, which refers to the outer
        // alias v, so a view is returned only when no matching reference row exists for its DtId.
        // The query takes no parameters, so ps stays empty.
        string sSQL = @"select DtId,DtName,ClassFullName,UpdTime from ES_v_View v where not exists ({0}) order by v.DtId";
        string tmpSQL = @"select distinct DtId from ES_v_DataRef " +
            " left join ES_v_DataTable on ES_v_DataRef.objId = ES_v_DataTable.DtId " +
            " where objType=1 and ES_v_DataTable.IsView = 1 " +
            " and v.dtid = ES_v_DataTable.DtId ";

        sSQL = string.Format(sSQL, tmpSQL);
        cESParams ps = new cESParams();

        IESRecordset rs = dba.ExecQuery(sSQL, ps);

        return rs;
    }
}
