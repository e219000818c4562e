/*
 * Builds and runs paged SQL reads over template-defined tables. Init or _AddMainTable registers
 * the main table (alias dt), its other tables (dt_<Id>) and ES_RepCase, ES_Workitem and ES_WfTask
 * (rep, wi, wt) on the BOSet base, and FldNames over those definitions supplies the select lists.
 * The list readers call _GetRtts to set m_oRtts, then _GetDataSql0, which returns one from/where
 * pair over the main view and one over its "_wi" copy. Callers add permission, keyword,
 * data-filter and order pieces and page through SqlHelper, decrypting the listed columns. m_oXml
 * and NoSearchTables are shared by several methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml;
using CLDBCommon;


/// <summary>
/// Subclass of BOSet whose table layout is rebuilt on each request rather than in Init_: Init or
/// _AddMainTable registers the main table, sub tables and fixed tables before SQL is assembled. An
/// instance keeps m_oRtts, m_oRttsAll, m_oXml and NoSearchTables between calls, so successive calls
/// on one instance share that state.
/// </summary>
public class cGetData : BOSet
{
    public cGetData() { }

    // It builds its SQL itself and keeps no table layout of its own.
    protected override void Init_() { }

    /// <summary>
    /// Full table set loaded by _GetRtts with options that differ from those used for m_oRtts, and
    /// only when the local template lookup reports an objRt object. GetWhereForAllrcIdByData_
    /// resolves field ids through it. Once set it is not reloaded, so a later call with another
    /// rtId keeps the first set.
    /// </summary>
    private ESRtTables m_oRttsAll;
    /// <summary>
    /// Shared document used by _ShowFieldIntoTableDef, _Where_DataFilter, GetWhereForAllrcIdByUser_
    /// and _MarkGrpSql. Each LoadXml replaces the whole content, so nodes taken from it stay usable
    /// only until the next of these methods loads into it.
    /// </summary>
    private XmlDocument m_oXml = new XmlDocument();
    /// <summary>
    /// Table set of the current request. _GetRtts overwrites it at the start of each list reader,
    /// and GetUserOrder, the filter parsers and _GetDataSql0 read it afterwards. Calling those
    /// helpers before _GetRtts uses the empty initial set or the previous request's set.
    /// </summary>
    private ESRtTables m_oRtts = new ESRtTables();

    /// <summary>
    /// 获取数据时的辅助定义
    /// </summary>
    /// <param name="ts">ESRtTables</param>
    /// <param name="tname">存储字段表名</param>
    /// <param name="joinType">输出：主表与子表的连接类型（可选项："[dt] inner join [dt_2] and [dt] left join [dt_3] [dt] left join [dt_4]"）</param>
    /// <param name="orderBy">输出：主表的排序信息</param>
    /// <param name="hiddenCols">输出：主表的隐藏信息</param>
    public void Init(ESRtTables ts, string tname, ref string joinType, ref string orderBy, ref string hiddenCols, ref string attchJoin, bool fromMobile = false)
    {
        // A null set and an empty set give the same message. The null test comes first because
        // ts.Count would fail on null.
        if (ts == null)
        {
            ThrowError("No tables defined on th template.");
        }

        if (ts.Count == 0)
        {
            ThrowError("No tables defined on th template.");
        }

        // tname must be a key of ts. It becomes the main table and is the name the loop below
        // skips.
        if (!ts.ContainsKey(tname))
        {
            ThrowError(String.Format("Table {0} is not defined.", tname));
        }

        ESRtTable t0 = ts.Item(tname);

        // The join text goes back to the caller. _GetDataSql0 places it between "inner" and "join"
        // in its ES_RepCase join template.
        joinType = t0.JoinTypeTxt;

        // The main table is registered first so that MainTable.TableName is set when the loop
        // below compares each table against it. orderBy and hiddenCols come back from this call
        // holding the main table's order clause and hidden aliases.
        _AddMainTable(t0, ref orderBy, ref hiddenCols, ref attchJoin, fromMobile);

        // Sub tables registered by an earlier call on this instance are dropped here. Everything
        // needed is added again below, including the three fixed tables.
        ClearSubTables();

        // Each remaining table becomes a sub table aliased dt_<Id>. _AddSubTable also ignores
        // names that are already registered.
        foreach (ESRtTable t in ts)
        {
            if (t.Name == MainTable.TableName)
            {
                continue;
            }

            _AddSubTable(t);
        }

        // Order matters here: _AddTableWft declares a key from ES_Workitem to ES_WfTask, so
        // _AddTableWi has to register ES_Workitem before it runs.
        _AddTableRC();
        _AddTableWi();
        _AddTableWft();
    }

    /// <summary>
    /// Registers ES_RepCase under the alias rep, which is the alias the hand-written joins and
    /// conditions in this class use (rep.RcId, rep.State). Fields with a leading-underscore alias
    /// such as _lockState come out under that alias when FldNames is asked for table-alias
    /// prefixes.
    /// </summary>
    private void _AddTableRC()
    {
        AddSubTable("ES_RepCase", "", "", "rep", false, Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_RepCase", "LstFiller", ESDataTypes.tpInt, "", "_lstFiller", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_RepCase", "LockState", ESDataTypes.tpInt, "", "_lockState", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_RepCase", "LockDeleteState", ESDataTypes.tpInt, "", "_lockDeleteState", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_RepCase", "NoticeState", ESDataTypes.tpInt, "", "_noticeState", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_RepCase", "FillDate", ESDataTypes.tpDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_RepCase", "LstFillDate", ESDataTypes.tpDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_RepCase", "PrintTime", ESDataTypes.tpDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_RepCase", "WiId", ESDataTypes.tpString, "", "_wiId", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);
        AddFldInSub("ES_RepCase", "RcId", ESDataTypes.tpString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);

        AddFldInSub("ES_RepCase", "State", ESDataTypes.tpInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);

        // Connect is called after all fields are declared, the same order used for every table in
        // this class.
        SubTable("ES_RepCase").Connect(m_oDba);
    }

    private void _AddTableWi()
    {
        AddSubTable("ES_Workitem", "", "", "wi", false, Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_Workitem", "WiId", ESDataTypes.tpString, "", "_wiId", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);
        AddFldInSub("ES_Workitem", "RcId", ESDataTypes.tpString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);
        // IsFirst is a computed column. A null or zero isFirst becomes 2 when wiType is null and 0
        // otherwise; any other isFirst value is kept. Examples: isFirst null with wiType null
        // gives 2; isFirst 0 with wiType 1 gives 0; isFirst 1 gives 1. IsNullFunc supplies the
        // null-replacing function name for the connected DBMS.
        AddFldInSub("ES_Workitem", "IsFirst", ESDataTypes.tpInt, "", "_First", 0, false, CESEnum_SysId.none, false, String.Format("case when {0}(wi.isFirst,0) = 0 then case when wi.wiType is null then 2 else 0 end else {0}(wi.isFirst,0) end", SqlHelper.IsNullFunc(m_oDba.DBMSType)), true, "", false, false, false, false);
        AddFldInSub("ES_Workitem", "TId", ESDataTypes.tpInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);
        AddFldInSub("ES_Workitem", "State", ESDataTypes.tpInt, "", "_state", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);
        AddFldInSub("ES_Workitem", "State1", ESDataTypes.tpInt, "", "_state1", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);
        AddFldInSub("ES_Workitem", "DlDate", ESDataTypes.tpDateTime, "", "_dlDate", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);
        AddFldInSub("ES_Workitem", "ComDate", ESDataTypes.tpDateTime, "", "_comDate", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);

        //添加中间表(tabQry)与工作项的关系
        AddFk("ES_Workitem", "ExcelServerRcId", "RcId", Enum_DelAction.cascade, Enum_DelAction.none);

        SubTable("ES_Workitem").Connect(m_oDba);
    }

    /// <summary>
    /// Registers ES_WfTask under alias wt. GetData left-joins it as "wt on wi.TId=wt.TId" and
    /// selects these columns.
    /// </summary>
    private void _AddTableWft()
    {
        AddSubTable("ES_WfTask", "", "", "wt", false, Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_WfTask", "TId", ESDataTypes.tpInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false, false);
        // _dealPrt and _readPrt are computed from prtEnabled and prtReadEnabled with nulls turned
        // into 0.
        AddFldInSub("ES_WfTask", "_dealPrt", ESDataTypes.tpString, "", "", 0, false, CESEnum_SysId.none, false, String.Format("{0}(wt.prtEnabled,0)", SqlHelper.IsNullFunc(m_oDba.DBMSType)), true, "", false, false, false, false);
        AddFldInSub("ES_WfTask", "_readPrt", ESDataTypes.tpString, "", "", 0, false, CESEnum_SysId.none, false, String.Format("{0}(wt.prtReadEnabled,0)", SqlHelper.IsNullFunc(m_oDba.DBMSType)), true, "", false, false, false, false);

        // This key refers to ES_Workitem, which is why ES_Workitem has to be registered before
        // this method runs.
        AddFk("ES_Workitem", "ES_WfTask", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

        SubTable("ES_WfTask").Connect(m_oDba);
    }

    /// <summary>
    /// 添加主表的字段定义
    /// </summary>
    /// <param name="t0"></param>
    /// <param name="orderBy"></param>
    /// <param name="hiddenCols"></param>
    /// <param name="attchJoin"></param>
    /// <param name="fromMobile"></param>
    private void _AddMainTable(ESRtTable t0, ref string orderBy, ref string hiddenCols,
        ref string attchJoin, bool fromMobile = false, bool withHiddenFld = false)
    {
        // The main table is aliased dt. The SQL templates in this class refer to it that way, as
        // in dt.ExcelServerRcId.
        MainTable.SetTableName(t0.Name, t0.RefName, "", "dt", "");
        BOTable t = MainTable;

        // withAttch is true, so attached join fields add their left joins to attchJoin. orderBy
        // and hiddenCols are filled for the caller.
        _AddTableFlds(t0, ref t, ref orderBy, ref hiddenCols, ref attchJoin, true, fromMobile, false, withHiddenFld);

        t.Connect(m_oDba);
    }

    /// <summary>
    /// 添加子表的字段定义
    /// </summary>
    /// <param name="t"></param>
    private void _AddSubTable(ESRtTable t)
    {
        // Both guards make repeated registration harmless: the main table is not added as its own
        // sub table, and a name registered earlier is skipped.
        if (t.Name == MainTable.TableName)
        {
            return;
        }

        if (m_hSubTables.ContainsKey(t.Name))
        {
            return;
        }

        string orderBy = "";

        // The alias is dt_<Id>; for example, Id 3 gives dt_3. _GetDataSql0 picks keyword-search
        // tables by this dt_ prefix, which leaves rep, wi and wt out of that search. The fifth
        // argument passes whether the table is simple-style.
        AddSubTable(t.Name, t.RefName, "", "dt_" + t.Id, t.Style == CESEnum_TabStyle.simple, Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");

        BOTable t1 = m_hSubTables[t.Name];

        string attchJoin = "";

        _AddTableFlds(t, ref t1, ref orderBy, ref orderBy, ref attchJoin, true, false, true);

        // Each sub table keeps its own attached-join text. Keyword search in _GetDataSql0 repeats
        // those joins when it copies matching RcIds into a temporary table.
        m_hSubTableProp[t.Name].AttchJoin = attchJoin;

        // Links the sub table's ExcelServerRcId to the main table's ExcelServerRcId, so sub rows
        // attach to the main record with the same RcId.
        AddFk(t.Name, "ExcelServerRcId", "ExcelServerRcId", Enum_DelAction.cascade, Enum_DelAction.none);

        t1.Connect(m_oDba);
    }

    /// <summary>
    /// 添加表的字段定义
    /// </summary>
    /// <param name="t"></param>
    /// <param name="dt"></param>
    /// <param name="orderBy">output,表的排序定义</param>
    /// <param name="hiddenCols"></param>
    /// <param name="attchJoin"></param>
    /// <param name="withAttch"></param>
    private void _AddTableFlds(ESRtTable t, ref BOTable dt,
        ref string orderBy, ref string hiddenCols, ref string attchJoin, bool withAttch = false,
        bool fromMobile = false, bool callBySub = false, bool withHiddenFld = false)
    {
        // isfind and alies are reused for each field. c ends as the highest sort position seen,
        // and it sizes the order array built at the end.
        bool isfind = false;
        string alies = "";
        int c = 0;

        // Hidden field ids are the table's own list merged with the workbench list. Both are
        // comma-separated id text, compared against fld.Id.ToString().
        string hiddenFields = t.HiddenFlds;

        if (!string.IsNullOrEmpty(t.HiddenFldsOnWorkbench))
        {
            Pubfunc.f_mergeSet(t.HiddenFldsOnWorkbench, ref hiddenFields, ',');
        }

        //界面定义的排序
        List<int> ordFldsOnBench = t.OrdFieldsOnWorkbench();

        //表的附加字段（视图字段）
        if (withAttch)
        {
            // j numbers the join groups, giving aliases <TableName>_att1, <TableName>_att2 and so
            // on.
            int j = 0;
            // Join-type attached fields are grouped by identical JoinCond text. Fields that share
            // one join condition therefore share one left join instead of getting one join per
            // field.
            var t1 = t.AttchFields.Where(f => f.AttchType == CESEnum_AttchFldType.JoinFld)
                .GroupBy(f => f.JoinCond);
            foreach (var flds in t1)
            {
                // The group's first field supplies the joined table (Dt) and the JoinCond XML for
                // the whole group.
                ESAttchField f1 = flds.FirstOrDefault();
                j++;
                string jt = t.Name + "_att" + j;
                foreach (ESAttchField f2 in flds)
                {
                    // Each field's expression is rewritten from the joined table's name to the
                    // group alias, in both the bracketed and the "name." forms. The change is
                    // written into the field objects of t, so later readers of AttchExprSpec see
                    // the aliased text.
                    f2.AttchExprSpec = f2.AttchExprSpec.Replace(
                        SqlHelper.AddSquareBrackets(f1.Dt, dba.DBMSType),
                        SqlHelper.AddSquareBrackets(jt, dba.DBMSType)).Replace(f1.Dt + ".", jt + ".");
                }

                string join = String.Format(" left join {0} {1} on ", f1.Dt, jt);
                List<string> ons = new List<string>();
                XmlDocument doc1 = new XmlDocument();
                // JoinCond is XML whose child elements carry left and right attributes in
                // table.column form, and only the part after the first dot is used. Example: left
                // "X.a", right "Y.b", group alias T_att1 and main alias dt give "T_att1.[a] =
                // dt.[b] ", with quoting depending on the DBMS. An attribute with no dot makes
                // Split('.')[1] throw.
                doc1.LoadXml(f1.JoinCond);
                foreach (XmlElement e1 in doc1.DocumentElement.ChildNodes)
                {
                    ons.Add(String.Format("{0}.{1} = {2}.{3} ",
                            jt,
                            SqlHelper.AddSquareBrackets(e1.GetAttribute("left").Split('.')[1], dba.DBMSType),
                            dt.TableAlias,
                            SqlHelper.AddSquareBrackets(e1.GetAttribute("right").Split('.')[1], dba.DBMSType)));
                }
                join += String.Join(" and ", ons);

                // All groups accumulate in attchJoin. Callers append it after the ES_RepCase join
                // so that expressions can reference the attached aliases.
                attchJoin += join + " ";
            }

            //表达式还原原始表名　(Parser.Parse方法要求表达式表名带别名或全名)
            foreach (ESAttchField f3 in t.AttchFields.Where(
                f => f.AttchType == CESEnum_AttchFldType.ComputeFld))
            {
                // Compute fields are rewritten to refer to the alias dt: the view name and
                // "<TableName>." both become dt. When the field is added below, "dt." is swapped
                // for this table's alias, so a sub table aliased dt_3 ends up with dt_3.x.
                f3.AttchExprSpec = f3.AttchExprSpec.Replace(
                    dt.ViewName,
                    "dt").Replace(t.Name + ".", "dt.");

                // A brace marks user placeholders. Every key of the user-info dictionary found in
                // the text is replaced by its value as a quoted literal with single quotes
                // doubled; for example, ab'c becomes 'ab''c'. The user info is fetched once for
                // each compute field that contains a brace.
                if (f3.AttchExprSpec.IndexOf("{") > -1)
                {
                    Dictionary<string, object> hUser = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    RulePubFunc.f_getUserInfo(ref hUser, m_oDba, st.loginInfo.userId, true
                        , st.loginInfo.sesId);
                    foreach (string key in hUser.Keys)
                    {
                        f3.AttchExprSpec = f3.AttchExprSpec.Replace(key, "'" + hUser[key].ToString().Replace("'", "''") + "'");
                    }
                }

            }
        }

        // Columns are added in workbench order, and only ids in that list are added. A field
        // missing from the list is not selected.
        foreach (int fldId in ordFldsOnBench)
        {
            if (t.Fields.ContainsId(fldId))
            {
                ESRtField fld = t.Fields.ItemById(fldId);
                // Virtual fields have no column, so they are skipped entirely, including for the
                // sort bound c.
                if (fld.IsVirtual)
                {
                    continue;
                }

                alies = (fld.Alias == "") ? fld.Name : fld.Alias;

                // A field's OrdNo raises c only when the table uses data-field order. Otherwise c
                // stays 0 unless system sort entries raise it.
                if (fld.OrdNo > c && t.UseDataFieldOrder)
                {
                    c = fld.OrdNo;
                }

                // A hidden field's alias is reported in hiddenCols, but the column is still
                // selected when it has a sort position or withHiddenFld is set, so ordering by it
                // keeps working. Example: a hidden field with OrdNo 2 appears both in hiddenCols
                // and in the select list.
                if (fld.Hidden || Pubfunc.f_itemExists(fld.Id.ToString(), hiddenFields, ","))
                {
                    Pubfunc.f_appItemToList(alies, ref hiddenCols, ",", false);

                    if (fld.OrdNo == 0 && (!withHiddenFld))
                    {
                        continue;
                    }
                }

                // Hidden, link and picture fields are passed as not searchable. Other fields
                // follow IsFindFld.
                isfind = (fld.Hidden || fld.BaseType == CESEnum_BaseType.esBaseTypeLink ||
                    fld.BaseType == CESEnum_BaseType.esBaseTypePic) ? false : fld.IsFindFld;

                // fld.RealName is passed as the column expression, while fld.Name and fld.Alias
                // give the field name and the output name. The encryption flags come straight from
                // the field.
                dt.AddField(fld.Name, DBHelper.BaseType2DataType(fld.BaseType, fld.L, fld.D),
                    "", fld.Alias, fld.L, false, CESEnum_SysId.none, false, fld.RealName, "", 0, isfind, true, "", 0, "", "",
                    false, false, true, true, "", fld.DataEncrypt && !fld.DataDecrypt, fld.DataEncrypt, false);
            }
            else if (withAttch && (ordFldsOnBench.Contains(fldId) || withHiddenFld))
            {
                // Ids that are not regular fields are looked up among attached fields when
                // withAttch is set. An id found in neither list is ignored.
                ESAttchField fld = t.AttchFields.Find(it => it.Id == fldId);
                if (fld != null)
                {
                    // Hidden attached fields are reported by Name and dropped unless withHiddenFld
                    // asks to keep them.
                    if (Pubfunc.f_itemExists(fld.Id.ToString(), hiddenFields, ","))
                    {
                        Pubfunc.f_appItemToList(fld.Name, ref hiddenCols, ",", false);
                        if (!withHiddenFld)
                        {
                            continue;
                        }
                    }

                    isfind = fld.IsFindFld && fld.BaseType != CESEnum_BaseType.esBaseTypeLink && fld.BaseType != CESEnum_BaseType.esBaseTypePic;

                    // Asterisk fields select the literal '******' in place of their expression.
                    // Other attached fields use the rewritten expression with "dt." turned into
                    // this table's alias. Attached fields are typed as strings.
                    dt.AddField(fld.Name, ESDataTypes.tpString, "", "", 0, false, CESEnum_SysId.none, false,
                        fld.Asterisk ? $"'{@"******"}'" : fld.AttchExprSpec.Replace("dt.", dt.TableAlias+"."),
                        "", 0, isfind, true, "", 0, "", "",
                        false, false, true, true, "", false, fld.DataEncrypt, false);
                }
            }

        }

        //固化字段
        dt.AddField("ExcelServerRtId", ESDataTypes.tpString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "",
                true, false, true, true, "", false, false, false);

        // The fixed system columns follow the data columns of each table passed through here.
        // Their aliases _rcId, _wiId, _rn and _cn are what order items elsewhere name, as in
        // "_rcId desc" and "_rn asc".
        dt.AddField("ExcelServerRcId", ESDataTypes.tpString, "", "_rcId", 0, false, CESEnum_SysId.none, false,
            "", "", 0, false, true, "", 0, "", "",
                false, false, true, true, "", false, false, false);
        dt.AddField("ExcelServerWiId", ESDataTypes.tpString, "", "_wiId", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true,
            "", 0, "", "",
            true, false, true, true, "", false, false, false);
        dt.AddField("ExcelServerRn", ESDataTypes.tpInt, "", "_rn", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "",
            false, false, true, true, "", false, false, false);
        dt.AddField("ExcelServerCn", ESDataTypes.tpInt, "", "_cn", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "",
            false, false, true, true, "", false, false, false);

        // SysFldOrd holds comma-separated pos:dir:column entries, and this first pass only raises
        // c to the largest pos. Example: "3:1:FillDate" makes c at least 3. A non-numeric pos
        // makes int.Parse throw.
        if (!String.IsNullOrEmpty(t.SysFldOrd))
        {
            foreach (string f in t.SysFldOrd.Split(','))
            {
                string[] fld = f.Split(':');
                if (int.Parse(fld[0]) > c)
                {
                    c = int.Parse(fld[0]);
                }
            }
        }

        // orderBy is cleared before the early return, so a table without sort positions hands back
        // an empty order.
        orderBy = "";

        if (c == 0)
        {
            return;
        }
        // There is one slot for each position 1..c. Slots that nothing fills stay null and are
        // skipped when the order is joined.
        string[] arrOrd = new string[c];

        //表的排序定义
        if (t.UseDataFieldOrder)
        {
            // For data fields, OrdNo n goes into slot n-1 with the field's name (F<Id> when
            // fromMobile, otherwise the alias or name) and asc or desc. Example: OrdNo 2, Alias
            // "Amt", descending gives slot 1 = "[Amt] desc", with DBMS quoting.
            foreach (ESRtField fld in t.Fields)
            {
                if (fld.OrdNo != 0 && fld.OrdNo <= c)
                {
                    arrOrd[fld.OrdNo - 1] = SqlHelper.AddSquareBrackets(fromMobile ? ("F" + fld.Id) :
                        (fld.Alias == "" ? fld.Name : fld.Alias), dba.DBMSType) + (fld.OrdType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
                }
            }
        }

        // System entries are written after data fields, so a system entry at the same position
        // overwrites the data field's slot. A dir of 1 means asc; anything else means desc.
        if (!String.IsNullOrEmpty(t.SysFldOrd))
        {
            foreach (string f in t.SysFldOrd.Split(','))
            {
                string[] fld = f.Split(':');
                arrOrd[int.Parse(fld[0]) - 1] = SqlHelper.AddSquareBrackets(fld[2], dba.DBMSType) +
                    (int.Parse(fld[1]) == 1 ? " asc" : " desc");
            }
        }

        // Slots are joined in position order. Example: {"[A] asc", null, "[B] desc"} gives "[A]
        // asc,[B] desc".
        for (int i = 0; i < c; i++)
        {
            if (!String.IsNullOrEmpty(arrOrd[i]))
            {
                Pubfunc.f_appItemToList(arrOrd[i], ref orderBy, ",", false);
            }
        }
    }

    /// <summary>
    /// Returns one page of list rows for template rtId and table tname, joined to rep, wi and wt,
    /// with permission columns and optional process state, related-document count and custom order.
    /// mbFlds switches the select list to mobile F&lt;id&gt; columns and sysVar entries; mbTotal
    /// replaces it with SUM columns and no order. Any exception is recorded through SetErr and null
    /// is returned.
    /// </summary>
    public CLDBCommon.IESRecordset GetData(string rtId, ESRtTables rtts, string tname, ref int rowCount, ref string hiddenCols,
        CESType_UserOption userOpt, int pageSize = 0, int pageNo = 0, int userId = 0, string grpFilter = "", string dataFilterXml = "", string showField = "",
        string likeStr = "", string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone,
        string likeFlds = "", string rcIds = "", List<string> mbFlds = null, bool withProcState = false,
        bool showWithAsterisk = true, bool withRelDocMark = false, bool withCustomOrd = false, bool mbTotal = false)
    {
        try
        {
            // m_oRtts has to be set before _GetDataSql0 and GetUserOrder read it.
            _GetRtts(rtts, rtId, userId, userOpt);

            string orderBy = "";
            string sqlSelectPart = "";
            string sqlWherePart = "";
            string sqlFromPart = "";
            string sqlFromPart_wi = "";
            string sqlWherePart_wi = "";
            string sqlSysTable = "";
            string sqlSysFlds = "";
            // fromMobile is passed as mbFlds != null, so mobile calls get F<Id> names in the
            // template's order clause. The two blank strings fill the fldsInRc and fldsInWi
            // parameters.
            _GetDataSql0(rtId, tname, ref sqlSelectPart, ref sqlFromPart, ref sqlWherePart, ref sqlFromPart_wi, ref sqlWherePart_wi,
                ref orderBy, ref hiddenCols, ref sqlSysTable, ref sqlSysFlds, showField, grpFilter, dataFilterXml, likeStr,
                "", "", likeFlds, false, mbFlds != null, showWithAsterisk);

            // The record row's WiId is exposed as _wiId. The mobile path below adds it again to
            // its own list.
            sqlSelectPart += ",rep.WiId as _wiId";

            //附加列, dt.*,rep.rcid..., dt_2.* ,[dt_3.* ...]
            string sysFlds = "";
            BOTable t = null;
            t = SubTable("ES_RepCase");
            sysFlds = "";
            // When showField placed its columns on ES_RepCase, sysFlds becomes every ES_RepCase
            // field name except those already chosen (sqlSysFlds), and that list is handed to
            // FldNames. Otherwise sysFlds stays empty. The same is done for ES_Workitem below.
            if (sqlSysTable == "ES_RepCase")
            {
                sysFlds = t.FldNames(EnumFldPrefix.none);
                Pubfunc.f_setMinus(ref sysFlds, sqlSysFlds, ',');
            }
            string addedFlds_rep = t.FldNames(EnumFldPrefix.tableAlias,
                true, true, false, false, sysFlds, false, false, false, false, false, true);

            Pubfunc.f_appItemToList(addedFlds_rep, ref sqlSelectPart, ",", false);

            t = SubTable("ES_Workitem");
            sysFlds = "";
            if (sqlSysTable == "ES_Workitem")
            {
                sysFlds = t.FldNames(EnumFldPrefix.none);
                Pubfunc.f_setMinus(ref sysFlds, sqlSysFlds, ',');
            }
            string addedFlds_wi = t.FldNames(EnumFldPrefix.tableAlias,
                true, true, false, false, sysFlds, false, false, false, false, false, true);

            Pubfunc.f_appItemToList(addedFlds_wi, ref sqlSelectPart, ",", false);

            // ES_WfTask never receives showField columns, so its field list argument is empty.
            string addedFlds_wt = SubTable("ES_WfTask").FldNames(EnumFldPrefix.tableAlias,
                true, true, false, false, "", false, false, false, false, false, true);

            Pubfunc.f_appItemToList(addedFlds_wt, ref sqlSelectPart, ",", false);

            // Left joins keep records that have no matching ES_Workitem or ES_WfTask row; their wi
            // and wt columns are then null.
            sqlFromPart += " left join ES_Workitem wi on rep.RcId=wi.RcId and rep.WiId=wi.WiId";
            sqlFromPart += " left join ES_WfTask wt on wi.TId=wt.TId";

            // Only ES_RepCase rows with State 1 are listed.
            sqlWherePart += " and rep.State=1";

            // rcIds is a comma list turned into a quoted IN list with embedded quotes doubled; for
            // example, "a,b" becomes 'a','b'.
            if (!string.IsNullOrEmpty(rcIds))
            {
                rcIds = "'" + rcIds.Replace("'", "''").Replace(",", "','") + "'";
                sqlWherePart += string.Format(" and rep.RcId in ({0}) ", rcIds);
            }

            if (withRelDocMark)
            {
                // _reldoc counts the ES_DMDOC_RC rows for each record, giving 0 when there are
                // none.
                sqlSelectPart += ",(select count(1) from ES_DMDOC_RC where RC_ID = rep.rcid) as _reldoc ";
            }

            //获取界面排序定义
            string uOrderBy = m_oRtts.Item(tname).UseDataFieldOrder?GetUserOrder(userOpt, tname, mbFlds != null):"";
            // The interface order comes first. Each template order item whose column (the text
            // before the first space) does not already appear in it is appended. Example: user
            // "dt.[A] Asc" and template "[A] desc,[B] asc" give "dt.[A] Asc,[B] asc", because
            // "[A]" is a substring of the user text. The user order is read only when the table
            // uses data-field order.
            if (!string.IsNullOrEmpty(uOrderBy))
            {
                string[] ords = orderBy.Split(',');
                foreach (string ord in ords)
                {
                    string[] os = ord.Split(' ');
                    if (uOrderBy.IndexOf(os[0]) == -1)
                    {
                        Pubfunc.f_appItemToList(ord, ref uOrderBy, ",", false);
                    }
                }
                orderBy = uOrderBy;
            }

            // Mobile list path: the select list is rebuilt from mbFlds. The totals path builds its
            // own list further down.
            if (mbFlds != null && (!mbTotal))
            {
                Dictionary <string, string> sysFldMapping = new Dictionary<string, string>
                {
                    { "sysVar.SysRcDesc", $"rep.RcDesc as SysRcDesc" },
                    { "sysVar.SysFillTime", $"rep.FillDate as SysFillTime" },
                    { "sysVar.SysFillDay", $"convert(nvarchar(10), FillDate, 120) as SysFillDay" },
                    { "sysVar.SysFillUser", $"rep.fillUserName as SysFillUser" }
                };
                // SysFillDay uses convert on mssql and to_char elsewhere; both produce
                // year-month-day text.
                if (m_oDba.DBMSType != DBMSTypes.mssql)
                {
                    sysFldMapping["sysVar.SysFillDay"] = $"to_char(FillDate,'yyyy-MM-dd') as SysFillDay";
                }

                List<string> strFlds = new List<string>();
                List<string> tables = new List<string>();

                // Order columns written like [F12] are added to mbFlds, so the rebuilt select
                // still carries the columns the order clause names; this changes the caller's
                // list. Substring(2, Length-3) drops the two leading characters and the last one,
                // so "[F12]" gives "12".
                if (!string.IsNullOrEmpty(orderBy))
                {
                    string[] ordFlds = orderBy.Split(',');
                    string actFldName = "";
                    foreach (string ordFld in ordFlds)
                    {
                        actFldName = ordFld.Split(' ')[0];
                        if (!(actFldName.StartsWith($"{SqlHelper.LeftSquareBrackets(DBMSType2)}F") ||
                            actFldName.EndsWith($"{SqlHelper.RightSquareBrackets(DBMSType2)}")))
                        {
                            continue;
                        }

                        actFldName = actFldName.Substring(2, actFldName.Length - 3);

                        if (!mbFlds.Contains(actFldName))
                        {
                            mbFlds.Add(actFldName);
                        }
                    }
                }

                int iFldId = 0;
                foreach (string actFld in mbFlds)
                {
                    // sysVar entries are taken from the mapping, or dropped when unknown. Any
                    // other entry must parse as an integer id; otherwise it is skipped.
                    if (actFld.StartsWith("sysVar."))
                    {
                        if (sysFldMapping.ContainsKey(actFld))
                        {
                            strFlds.Add(sysFldMapping[actFld]);
                        }

                        continue;
                    }

                    if (!int.TryParse(actFld, out iFldId))
                    {
                        continue;
                    }

                    // An id is tried first as a regular field and then as an attached field.
                    // Attached fields are masked only when both Asterisk and showWithAsterisk are
                    // set.
                    ESRtField fld = rtts.FindFld(iFldId);
                    if (fld == null)
                    {
                        ESAttchField attchFld = rtts.FindAttchFld(iFldId);
                        if (attchFld != null)
                        {
                            if (attchFld.Asterisk & showWithAsterisk)
                            {
                                strFlds.Add(String.Format("'{0}' as {1}", "******",
                                   SqlHelper.AddSquareBrackets("F" + attchFld.Id, DBMSType2)));
                            }
                            else
                            {
                                strFlds.Add(String.Format("{0} as {1}", attchFld.AttchExprSpec,
                                   SqlHelper.AddSquareBrackets("F" + attchFld.Id, DBMSType2)));
                            }

                            continue;
                        }
                    }
                    if (fld == null)
                    {
                        continue;
                    }

                    // Fields of the main table read from dt. Fields of other tables read from
                    // dt<DtId>; for example, DtId 5 gives dt5, the alias the joins added below
                    // give that table.
                    string tabAlias = fld.DtName == tname ? string.Empty : fld.DtId.ToString();

                    // Encrypted fields that are not to be decrypted show '******' when
                    // showWithAsterisk is set. Otherwise the stored column is selected, and the
                    // table's NeedDecryptFlds columns are decrypted after paging.
                    if ((fld.DataEncrypt && !fld.DataDecrypt) && showWithAsterisk)
                    {
                        strFlds.Add(String.Format("'{0}' as {1}", "******",
                                   SqlHelper.AddSquareBrackets("F" + fld.Id, DBMSType2)));
                    }
                    else
                    {
                        strFlds.Add(String.Format("dt{0}.{1} as {2}", tabAlias,
                        SqlHelper.AddSquareBrackets(fld.Name, DBMSType2),
                        SqlHelper.AddSquareBrackets("F" + fld.Id, DBMSType2)));
                    }

                    if (fld.DtName != tname && !tables.Contains(fld.DtName))
                    {
                        tables.Add(fld.DtName);
                    }
                }

                // RcId, WiId and the fixed-table column lists are appended after the chosen
                // fields, and this list then replaces the whole earlier select list.
                strFlds.Add(String.Format("dt.{0} as {1}", SqlHelper.AddSquareBrackets("ExcelServerRcId", DBMSType2), SqlHelper.AddSquareBrackets("_rcId", DBMSType2)));
                strFlds.Add("rep.WiId as _wiId");
                if (!string.IsNullOrEmpty(addedFlds_rep))
                {
                    strFlds.Add(addedFlds_rep);
                }
                if (!string.IsNullOrEmpty(addedFlds_wi))
                {
                    strFlds.Add(addedFlds_wi);
                }
                if (!string.IsNullOrEmpty(addedFlds_wt))
                {
                    strFlds.Add(addedFlds_wt);
                }

                sqlSelectPart = string.Join(",", strFlds);

                // Each other table is left-joined once as dt<DtId>, on its RcId system column
                // equal to rep.rcId and its Rn system column equal to 1. Its values therefore come
                // from the rows where that column is 1.
                foreach (string tab in tables)
                {
                    ESRtTable rt = rtts.Item(tab);
                    sqlFromPart += String.Format(" left join {0} as dt{1} on dt{1}.{2} = rep.rcId and dt{1}.{3}=1",
                    rt.RefName, rt.DtId, DBPub.GetSysFldName(CESEnum_SysFld.sysRcId), DBPub.GetSysFldName(CESEnum_SysFld.sysRn));
                }
            }

            if (withProcState)
            {
                // _procState comes from ES_WfCase through wi.piId, and is 0 when no case row
                // matches.
                sqlSelectPart += $",{SqlHelper.IsNullFunc(m_oDba.DBMSType)}(wfc.state, 0) as _procState ";
                sqlFromPart += $" left join ES_WfCase wfc on wfc.piId = wi.piId ";
            }

            if (withCustomOrd)
            {
                // Custom order: ES_CustomOrd for this user, template and record supplies _ord, and
                // "_ord desc" is placed ahead of the existing order.
                sqlSelectPart += string.Format(",co.ord as {0} ",
                    SqlHelper.AddSquareBrackets("_ord", DBMSType2));

                sqlFromPart = sqlFromPart + " left join ES_CustomOrd co on co.UserId=" + userId +
                    " and co.RtId = '" + rtId?.Replace("'", "''") + "' and co.RcId = rep.RcId";

                //排序修改 按照用户自定义顺序排序
                orderBy = "_ord desc" + (!string.IsNullOrEmpty(orderBy) ? ("," + orderBy) : "");
            }

            string sqlTotal = "";
            // Totals path: mbFlds must be non-null here, since it is iterated directly. Each id
            // becomes SUM(column) as [F<id>], attached fields sum their expression without
            // masking, and other tables are joined the same way as in the mobile path.
            if (mbTotal)
            {
                List<string> strFlds = new List<string>();
                List<string> tables = new List<string>();

                int iFldId = 0;
                foreach (string actFld in mbFlds)
                {
                    if (!int.TryParse(actFld, out iFldId))
                    {
                        continue;
                    }

                    ESRtField fld = rtts.FindFld(iFldId);
                    if (fld == null)
                    {
                        ESAttchField attchFld = rtts.FindAttchFld(iFldId);
                        if (attchFld != null)
                        {
                            strFlds.Add(String.Format("SUM({0}) as {1}", attchFld.AttchExprSpec,
                               SqlHelper.AddSquareBrackets("F" + attchFld.Id, DBMSType2)));
                            continue;
                        }
                    }
                    if (fld == null)
                    {
                        continue;
                    }

                    string tabAlias = fld.DtName == tname ? string.Empty : fld.DtId.ToString();

                    strFlds.Add(String.Format("SUM(dt{0}.{1}) as {2}", tabAlias, SqlHelper.AddSquareBrackets(fld.Name, DBMSType2),
                        SqlHelper.AddSquareBrackets("F" + fld.Id, DBMSType2)));

                    if (fld.DtName != tname && !tables.Contains(fld.DtName))
                    {
                        tables.Add(fld.DtName);
                    }
                }

                sqlTotal = string.Join(",", strFlds);
                foreach (string tab in tables)
                {
                    ESRtTable rt = rtts.Item(tab);
                    sqlFromPart += String.Format(" left join {0} as dt{1} on dt{1}.{2} = rep.rcId and dt{1}.{3}=1",
                    rt.RefName, rt.DtId, DBPub.GetSysFldName(CESEnum_SysFld.sysRcId), DBPub.GetSysFldName(CESEnum_SysFld.sysRn));
                }

                // The aggregate replaces the select list and the order is cleared.
                sqlSelectPart = sqlTotal;
                orderBy = "";
            }


            string sqlSelectSubQry = "";
            string sqlWhereSubQry = "";
            string sqlFromSubQry = "";

            //用户权限的判断
            if (st.loginInfo.loginType == CESEnum_LoginType.logWxMp)
            {
                // For this login type the permission flags are fixed literals, and rows are
                // limited to the caller's OpenId with quotes doubled.
                sqlSelectPart += ", 1 as _upd, 1 as _del, 1 as _exp, 0 as _prt, 0 as _lock, 0 as _unlock,1 as _canWatchWfProc";

                sqlWherePart += string.Format(" and rep.OpenId='{0}' ", st.loginInfo.openId?.Replace("'", "''"));
            }
            else if (userId != 0)
            {
                string partBysql = "";
                // With a user id, GetWhereForAllrcIdByUser_ returns a query of permitted RcIds
                // with u, d, e, p, lock, unlock and wfProc flags, and partBysql receives the
                // per-rule conditions joined by or. forLargeRc is requested for simple-style
                // tables only.
                string whereData_sql = GetWhereForAllrcIdByUser_(m_oRtts, tname, userId, ref partBysql,
                    (m_oRtts.Item(tname).Style == CESEnum_TabStyle.simple) ? true : false);
                if (!string.IsNullOrEmpty(whereData_sql))
                {
                    if (m_oRtts.Item(tname).Style != CESEnum_TabStyle.simple)
                    {
                        // Non-simple tables join that query as the derived table [#t] by comma and
                        // match rep.RcId to it. The permission columns come straight from [#t].
                        sqlFromPart += string.Format(",({0}) as {1}",
                            whereData_sql, SqlHelper.AddSquareBrackets("#t", DBMSType2));
                        Pubfunc.f_appItemToList(String.Format("rep.RcId={0}.RcId", SqlHelper.AddSquareBrackets("#t", DBMSType2)), ref sqlWherePart, " and ", false);
                        sqlSelectPart += string.Format(",{0}.u as _upd,{0}.d as _del,{0}.e as _exp" +
                             ",{0}.p as _prt,{0}.lock as _lock,{0}.unlock as _unlock,{0}.wfProc as _canWatchWfProc",
                            SqlHelper.AddSquareBrackets("#t", DBMSType2));
                    }
                    else
                    {
                        //复表的表达式，不在外层添加读数条件，附带条件partBysql之后查询，以满足数据表达式的查询性能
                        sqlSelectSubQry = sqlSelectPart +
                            string.Format(",{0}.u as _upd,{0}.d as _del,{0}.e as _exp" +
                            ",{0}.p as _prt,{0}.lock as _lock,{0}.unlock as _unlock,{0}.wfProc as _canWatchWfProc",
                           SqlHelper.AddSquareBrackets("#t", DBMSType2));
                        // For simple tables the page query (sqlSelectSubQry, sqlFromSubQry,
                        // sqlWhereSubQry) carries the [#t] join and permission columns, while the
                        // outer parts below get a lighter RcId filter.
                        sqlFromSubQry = sqlFromPart + ",(" + whereData_sql + ") as " + SqlHelper.AddSquareBrackets("#t", DBMSType2);

                        sqlWhereSubQry = sqlWherePart;
                        Pubfunc.f_appItemToList(String.Format("rep.RcId={0}.RcId", SqlHelper.AddSquareBrackets("#t", DBMSType2)), ref sqlWhereSubQry, " and ", false);

                        // A single rule condition (one with no " or ") goes straight into the
                        // outer where. "=ES_RepCase." is rewritten to "=rep." because the outer
                        // query aliases ES_RepCase as rep.
                        if (!string.IsNullOrEmpty(partBysql) && (!partBysql.Contains(" or ")))
                        {
                            partBysql = partBysql.Replace("=ES_RepCase.", "=rep.");
                            sqlWherePart = sqlWherePart + " and (" + partBysql + ")";
                        }
                        else
                        {
                            // Otherwise the large-record query is cut down to an RcId list. The
                            // [#onepagedt1] placeholder table and its join condition are removed,
                            // and for a grouped query the select list is replaced by "select
                            // a.RcId ", keeping everything from " from (" on. Example: "select
                            // a.RcId,max(a.u) as u,... from (...) a group by a.RcId" becomes
                            // "select a.RcId  from (...) a group by a.RcId".
                            string s1 = whereData_sql;
                            s1 = s1.Replace(
                                String.Format(", (<<sql>>) as {0}", SqlHelper.AddSquareBrackets("#onepagedt1", DBMSType2)),
                                "");
                            s1 = s1.Replace(string.Format("and ES_RepCase.RcId={0}._rcId", SqlHelper.AddSquareBrackets("#onepagedt1", DBMSType2)),
                                "");

                            if (s1.Contains(",max(a.u)"))
                            {
                                int pos = s1.IndexOf(" from (");
                                if (pos > 0)
                                {
                                    s1 = "select a.RcId " + s1.Substring(pos);
                                }
                            }

                            // The reduced query is joined to the outer parts as [#t_SubQryRcId] on
                            // RcId.
                            sqlFromPart = sqlFromPart + ",(" + s1 + ") as " + SqlHelper.AddSquareBrackets("#t_SubQryRcId", DBMSType2);
                            Pubfunc.f_appItemToList(String.Format("rep.RcId={0}.RcId", SqlHelper.AddSquareBrackets("#t_SubQryRcId", DBMSType2)), ref sqlWherePart, " and ", false);

                        }

                    }
                }
            }
            else
            {
                // Without a user id, every permission flag is 0.
                sqlSelectPart += ", 0 as _upd, 0 as _del, 0 as _exp" +
                        ", 0 as _prt, 0 as _lock, 0 as _unlock,0 as _canWatchWfProc";
            }

            //添加排序条件
            sortName = SqlHelper.AddSquareBrackets(sortName, m_oDba.DBMSType);
            // An explicit sort column replaces the whole order built so far. Any sortType other
            // than ascending gives desc, including eOrderByNone.
            if (!string.IsNullOrEmpty(sortName))
            {
                orderBy = sortName + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }

            //按填报顺序倒序
            Pubfunc.f_appItemToList("_rcId desc", ref orderBy, ",", false);

            ESRtTable t1 = m_oRtts.Item(tname);
            // Rows of non-simple tables are ordered within a record by _rn, and cross tables also
            // by _cn. Mobile calls skip this.
            if (t1.Style != CESEnum_TabStyle.simple && (mbFlds == null))
            {
                orderBy += ", _rn asc";
                if (t1.Style == CESEnum_TabStyle.cross)
                {
                    orderBy += ",_cn asc";
                }
            }

            // The totals are restored again because the permission branches appended columns to
            // sqlSelectPart after the first reset. sqlSelectSubQry is replaced only when the
            // simple-table page query was built.
            if(mbTotal)
            {
                if (!string.IsNullOrEmpty(sqlSelectSubQry))
                {
                    sqlSelectSubQry = sqlTotal;
                }
                sqlSelectPart = sqlTotal;
                orderBy = "";
            }

            //这里构造具体要执行的查询语句
            string qrySql = "select " + sqlSelectPart + " from " + sqlFromPart;
            if (sqlWherePart != "")
            {
                qrySql = qrySql + " where " + sqlWherePart;
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                qrySql = qrySql + " order by " + orderBy;
            }

            int recordcnt = 0;
            CLDBCommon.cESParams ESParams = new CLDBCommon.cESParams();

            CLDBCommon.IESRecordset ret = null;
            //由于当前的统计查询(一页1000，上万条记录，要占用1分钟左右时间)，会长时间占用链路，　所以区分出来，减少统计查询带来的性能影响
            if (!string.IsNullOrEmpty(sqlSelectSubQry)              
                && (t1.Style == CESEnum_TabStyle.simple))
            {
                // onePageSql is the full page query with permission columns. GetOnePageForLargeRc
                // receives it together with the lighter outer parts.
                string onePageSql = "select " + sqlSelectSubQry + " from " + sqlFromSubQry;
                if (sqlWhereSubQry != "")
                {
                    onePageSql = onePageSql + " where " + sqlWhereSubQry;
                }
                if (!string.IsNullOrEmpty(orderBy))
                {
                    onePageSql = onePageSql + " order by " + orderBy;
                }

                ret = SqlHelper.GetOnePageForLargeRc(m_oDba, pageSize, ref pageNo, ref recordcnt, ref rowCount, sqlSelectPart,
                sqlFromPart, sqlWherePart, orderBy, ESParams, false, st.dbMajorVersion, onePageSql);
            }
            else
            {
                // All other cases page with GetOnePage; the last flag is true for mobile calls.
                ret = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref recordcnt, ref rowCount, sqlSelectPart,
                    sqlFromPart, sqlWherePart, orderBy, ESParams, st.dbMajorVersion, mbFlds != null ?true:false );
            }

            if (ret != null)
            {
                // The columns listed in the table's NeedDecryptFlds are decrypted in the returned
                // set.
                DBHelper.DataDecryptSM4_rs(ret, t1.NeedDecryptFlds);
            }

            return ret;
        }
        catch (Exception e)
        {
            // Failures are not thrown: the message is stored with SetErr and the caller receives
            // null.
            SetErr("Error in GetData: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 获取对应看板的界面排序定义
    /// </summary>
    /// <param name="userOpt"></param>
    /// <param name="tname"></param>
    /// <param name="fromMobile"></param>
    /// <returns></returns>
    private string GetUserOrder(
        CESType_UserOption userOpt, string tname, 
                    bool fromMobile = false)
    {
        // Each missing piece (option text, table, root node, or the rtt node for this table's Id)
        // returns an empty order, so callers keep the template order.
        if (userOpt == null || string.IsNullOrEmpty(userOpt.DataOption))
        {
            return "";
        }

        if (m_oRtts == null || !m_oRtts.ContainsKey(tname))
        {
            return "";
        }

        ESRtTable t = m_oRtts.Item(tname);

        XmlDocument _doc = new XmlDocument();
        // DataOption is read as a root element holding rtt elements keyed by id, whose children
        // carry id and ordType attributes. Malformed text makes LoadXml throw.
        _doc.LoadXml(userOpt.DataOption);
        XmlNode root = _doc.SelectSingleNode("root");
        if (root == null)
        {
            return "";
        }

        XmlNode rttNode = root.SelectSingleNode(String.Format("rtt[@id='{0}']", t.Id));
        if (rttNode == null)
        {
            return "";
        }

        XmlNodeList es = rttNode.ChildNodes;
        XmlElement e;
        int i, j;
        string fldName = "";
        string ord1 = "";
        string orderBy = "";

        //获取用户界面选择的字段顺序
        for (i = 0; i < es.Count; i++)
        {
            // Every child element is compared against every field of the table. Negative ids map
            // to the record columns fillDate (-1), lstFillDate (-2) and printTime (-3), and other
            // negative ids add nothing. A positive id equal to a field's Id adds that field.
            e = (XmlElement)es[i];

            for (j = 0; j < t.Fields.Count; j++)
            {
                ESRtField fld = t.Fields[j];
                int ord = Pubfunc.getNodeAttr(e, "id", 0);
                if (ord < 0)
                {
                    switch (ord)
                    {
                        case -1:
                            ord1 = "fillDate";
                            break;
                        case -2:
                            ord1 = "lstFillDate";
                            break;
                        case -3:
                            ord1 = "printTime";
                            break;
                        default:
                            ord1 = "";
                            break;
                    }

                    if (!string.IsNullOrEmpty(ord1))
                    {
                        // An ordType of 2 gives Desc; any other value, or a missing attribute,
                        // gives Asc.
                        ord1 += (Pubfunc.getNodeAttr(e, "ordType", 0) == 2) ? " Desc" : " Asc";
                        Pubfunc.f_appItemToList(ord1, ref orderBy, ",", false);
                    }
                }
                else if (ord == fld.Id)
                {
                    // Field order items read "dt.[Name]", or "[F<id>]" for mobile callers.
                    // Example: id 12 on field Qty with ordType 2 gives "dt.[Qty] Desc", or "[F12]
                    // Desc" from mobile, with quoting depending on the DBMS.
                    fldName = fld.Name;
                    if (fromMobile)
                    {
                        fldName = String.Format(@"F{0}", ord);
                    }
                    fldName = SqlHelper.AddSquareBrackets(fldName, dba.DBMSType);
                    ord1 = String.Format(@"{0}{1}", fromMobile ? "" :"dt.", fldName);
                    ord1 += (e.GetAttribute("ordType") == "2") ? " Desc" : " Asc";

                    Pubfunc.f_appItemToList(ord1, ref orderBy, ",", false);
                }
            }
        }

        return orderBy;
    }

    /// <summary>
    /// 获取表数据（主动打印、直接打印用到的函数）
    /// </summary>
    /// <param name="dt"></param>
    /// <param name="rowCount"></param>
    /// <param name="pageSize"></param>
    /// <param name="pageNo"></param>
    /// <param name="sortName"></param>
    /// <param name="sortType"></param>
    /// <returns></returns>
    public CLDBCommon.IESRecordset GetDataBak(ESDBTable dt, ref int rowCount, int pageSize = 0, int pageNo = 0, string sortName = "",
        CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone)
    {
        try
        {
            string orderBy = "";

            // The main table is registered straight from an ESDBTable, using each field's RealName
            // as its column and a type derived from BaseType. Sub tables are not touched.
            MainTable.SetTableName(dt.Name, dt.RefName(true), "", "dt", "");

            foreach (ESDBField fld in dt.Fields)
            {
                MainTable.AddField(fld.Name, DBHelper.BaseType2DataType(fld.BaseType, 0, 0),
                            "", "", fld.L, false, CESEnum_SysId.none, false, fld.RealName, "", 0, false, true, "", 0, "", "",
                            false, false, true, true, "", fld.DataEncrypt && !fld.DataDecrypt, fld.DataEncrypt, false);
            }
            // System columns follow with the aliases _rcId, _wiId, _rn, _cn and, for creation
            // time, _ct, which the default order uses.
            MainTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRtId), ESDataTypes.tpString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "",
                    true, false, true, true, "", false, false, false);
            MainTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRcId), ESDataTypes.tpString, "", "_rcId", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "",
                    false, false, true, true, "", false, false, false);
            MainTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysWiId), ESDataTypes.tpString, "", "_wiId", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "",
                    false, false, true, true, "", false, false, false);
            MainTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRn), ESDataTypes.tpInt, "", "_rn", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "",
                    false, false, true, true, "", false, false, false);
            MainTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysCn), ESDataTypes.tpInt, "", "_cn", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "",
                    false, false, true, true, "", false, false, false);

            MainTable.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysCreTime), ESDataTypes.tpDateTime, "", "_ct", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "",
                false, false, true, true, "", false, false, false);

            // A second creation-time column gets its display name from resources, and "_" is
            // prefixed until the name differs from every field name. Example: if both the name and
            // "_"+name are field names, the result is "__"+name.
            string fldAlias = ResourceExternal.LoadResString(63007, "创建时间");
            List<string> flds = dt.Fields.Select(f => f.Name).ToList();
            while (flds.Contains(fldAlias))
            {
                fldAlias = "_" + fldAlias;
            }

            MainTable.AddField(fldAlias, ESDataTypes.tpDateTime, "", fldAlias,
                0, false, CESEnum_SysId.none, false, "dt." + SqlHelper.SysFldName(CESEnum_SysFld.sysCreTime), "", 0, false, true, "", 0, "", "",
                false, false, true, true, "", false, false, false);

            string sqlSelectPart = MainTable.FldNames(EnumFldPrefix.tableAlias, true, true, false, false, "", false, false, false, true, false, true);

            // Rows come from the table named <TableName>_bak under the main alias, with no where
            // condition.
            string sqlFromPart = SqlHelper.AddSquareBrackets(MainTable.TableName + "_bak", m_oDba.DBMSType) + " as " + MainTable.TableAlias;
            string sqlWherePart = "";

            CLDBCommon.cESParams cesParams = new CLDBCommon.cESParams();

            // An explicit sortName comes first. "_ct desc" is then appended, so it is the whole
            // order when no sortName is given.
            if (!string.IsNullOrEmpty(sortName))
            {
                sortName = SqlHelper.AddSquareBrackets(sortName, m_oDba.DBMSType);
                orderBy = sortName + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }


            //按填报顺序倒序
            Pubfunc.f_appItemToList("_ct desc", ref orderBy, ",", false);

            int recordcnt = 0;

            CLDBCommon.IESRecordset rs = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref recordcnt, ref rowCount, sqlSelectPart, sqlFromPart,
                    sqlWherePart, orderBy, cesParams, st.dbMajorVersion);

            return rs;
        }
        catch (Exception e)
        {
            SetErr("Error in GetDataBak: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Reads the rows of one table for given records. An empty wiId reads by RcId through
    /// _GetDataDet_rc; any other wiId reads by workitem through _GetDataDet_wi. Listed columns are
    /// decrypted, and errors are stored with SetErr and return null.
    /// </summary>
    public CLDBCommon.IESRecordset GetData(ESRtTable dt, ref int rowCount, ref string hiddenCols, string rcIds, string wiId = "",
        int pageSize = 0, int pageNo = 0, string sortName = "",
        CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string dataFilterXml = "", string likeStr = "",
        string likeFlds = "", ESRtTables rtts = null, CESType_UserOption userOpt = null, int userId = 0,
        bool withHiddenFld = false)
    {
        try
        {
            // rtts may be null, in which case _GetRtts loads the set for dt.RtId.
            _GetRtts(rtts, dt.RtId, userId, userOpt);

            CLDBCommon.IESRecordset rs;
            if (string.IsNullOrEmpty(wiId))
            {
                rs = _GetDataDet_rc(dt, ref rowCount, ref hiddenCols, rcIds, userOpt,
                    pageSize, pageNo, sortName, sortType, dataFilterXml, likeStr, likeFlds, withHiddenFld);
            }
            else
            {
                rs = _GetDataDet_wi(dt, ref rowCount, ref hiddenCols, rcIds, wiId, userOpt,
                    pageSize, pageNo, sortName, sortType, dataFilterXml, likeStr, likeFlds);
            }

            if (rs != null)
            {
                DBHelper.DataDecryptSM4_rs(rs, dt.NeedDecryptFlds);
            }

            return rs;
        }
        catch (Exception ex)
        {
            SetErr(ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 根据rcId直接查数据
    /// </summary>
    /// <param name="dt"></param>
    /// <param name="rowCount"></param>
    /// <param name="pageSize"></param>
    /// <param name="pageNo"></param>
    /// <param name="sortName"></param>
    /// <param name="sortType"></param>
    /// <param name="dataFilterXml"></param>
    /// <param name="likeStr"></param>
    /// <param name="likeFlds"></param>
    /// <returns></returns>
    private CLDBCommon.IESRecordset _GetDataDet_rc(ESRtTable dt, ref int rowCount, ref string hiddenCols, string rcIds,
        CESType_UserOption userOpt, int pageSize = 0, int pageNo = 0, string sortName = "",
        CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string dataFilterXml = "", string likeStr = "",
        string likeFlds = "", bool withHiddenFld=false)
    {
        // Created outside the try so that the finally block can dispose it on every path.
        CLDBCommon.cESParams cesParams = new CLDBCommon.cESParams();
        try
        {
            string orderBy = "";
            string attchJoin = "";

            // Registers only the main table; withHiddenFld keeps hidden columns in the select.
            _AddMainTable(dt, ref orderBy, ref hiddenCols, ref attchJoin, false, withHiddenFld);

            string sqlSelectPart = MainTable.FldNames(EnumFldPrefix.tableAlias, true, true, false, false, "", false, false, false, true, false, true);

            string sqlFromPart = MainTable.ViewName + " as dt ";

            // ES_RepCase is joined under its full name here rather than rep, so conditions in this
            // method refer to ES_RepCase or dt.
            sqlFromPart += "inner join ES_RepCase on dt.ExcelServerRcId = ES_RepCase.RcId ";

            sqlFromPart += attchJoin;

            // A single id is bound as the parameter "rcId"; this includes an empty string, which
            // splits into one element. Several ids go through a temporary table instead of a
            // literal list. A null rcIds throws and ends in SetErr.
            string[] arrRcId = rcIds.Split(',');

            string sqlWherePart = "", addedSql = "";
            if (arrRcId.Length == 1)
            {
                sqlWherePart = "dt.ExcelServerRcId = ?";
                DBHelper.SetCol(ref cesParams, "rcId", rcIds, ESDataTypes.esString, false);
            }
            else
            {
                //批量查询
                string tableRcIds = "";
                if (m_oDba.DBMSType != DBMSTypes.mssql)
                {
                    string strSql = "";
                    // Non-mssql: one block creates "##GetDataRcs" when absent, empties it and
                    // inserts each id with quotes doubled. The block is wrapped in begin/end and
                    // run in one ExecSql.
                    tableRcIds = SqlHelper.AddExecuteImmediate(@"create temporary table if not exists ""##GetDataRcs""(Rcid nvarchar(50) null) on commit preserve rows");
                    tableRcIds += SqlHelper.AddExecuteImmediate(@"delete from ""##GetDataRcs""");

                    for (int i = 0; i < arrRcId.Length; i++)
                    {
                        Pubfunc.f_appItemToList(SqlHelper.AddExecuteImmediate(string.Format(@"Insert into ""##GetDataRcs"" values ('{0}') ", arrRcId[i].Replace("'", "''"))), ref addedSql, "", false);
                    }

                    strSql = string.Concat("begin ", tableRcIds, addedSql, " end;");

                    m_oDba.ExecSql(ref strSql, cesParams, "", false, 1, 0);

                    sqlWherePart = @"exists (select Rcid from ""##GetDataRcs"" where dt.ExcelServerRcId = Rcid ) ";
                }
                else
                {
                    // mssql: #temp is dropped if present and recreated, then filled by a second
                    // ExecSql. SQL Server local temporary tables belong to one session, so the
                    // create, the inserts and the page query have to share a connection for the
                    // exists test to see the ids.
                    tableRcIds = "IF OBJECT_ID('tempdb..#temp') IS NOT NULL DROP TABLE #temp; CREATE TABLE #temp(Rcid nvarchar(30))";

                    m_oDba.ExecSql(ref tableRcIds, cesParams, "", false, 1, 0);

                    for (int i = 0; i < arrRcId.Length; i++)
                    {
                        Pubfunc.f_appItemToList(string.Format("Insert into #temp values ('{0}') ", arrRcId[i].Replace("'", "''")), ref addedSql, ";", false);
                    }

                    m_oDba.ExecSql(ref addedSql, cesParams, "", false, 1, 0);

                    sqlWherePart = "exists (select Rcid from #temp where dt.ExcelServerRcId = Rcid ) ";
                }
            }

            addedSql = "";
            string _where = "";
            string whereData_sql = "";
            if (!string.IsNullOrEmpty(dataFilterXml))
            {
                // Only the main-view form of the data filter is used here; the "_wi" form in
                // whereData_sql is not added.
                _where = _Where_DataFilter(dataFilterXml, dt.Name, ref whereData_sql);
                if (!string.IsNullOrEmpty(_where))
                {
                    Pubfunc.f_appItemToList(_where, ref addedSql, " and ", false);
                }
            }

            if (!string.IsNullOrEmpty(addedSql))
            {
                Pubfunc.f_appItemToList(addedSql, ref sqlWherePart, " and ", false);
            }

            // Keyword conditions use the main table's fields only.
            Pubfunc.f_appItemToList(_Where_Like(MainTable, likeStr, likeFlds),
                ref sqlWherePart, " and ", false);

            sqlWherePart = SqlHelper.MakeSql(sqlWherePart, cesParams, m_oDba.DBMSType);

            //获取界面排序定义
            string uOrderBy = dt.UseDataFieldOrder ? GetUserOrder(userOpt, dt.Name):"";
            if (!string.IsNullOrEmpty(uOrderBy))
            {
                string[] ords = orderBy.Split(',');
                foreach (string ord in ords)
                {
                    string[] os = ord.Split(' ');
                    if (uOrderBy.IndexOf(os[0]) == -1)
                    {
                        Pubfunc.f_appItemToList(ord, ref uOrderBy, ",", false);
                    }
                }
                orderBy = uOrderBy;
            }


            //添加排序条件
            if (!string.IsNullOrEmpty(sortName))
            {
                sortName = SqlHelper.AddSquareBrackets(sortName, dba.DBMSType);
                orderBy = sortName + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }

            //按填报顺序倒序
            if (!string.IsNullOrEmpty(rcIds))
            {
                // Record order is added only when rcIds is non-empty. Row and column order for
                // non-simple tables follows it.
                Pubfunc.f_appItemToList("_rcId desc", ref orderBy, ",", false);
            }

            if (dt.Style != CESEnum_TabStyle.simple)
            {
                Pubfunc.f_appItemToList("_rn asc", ref orderBy, ",", false);
                if (dt.Style == CESEnum_TabStyle.cross)
                {
                    orderBy += ",_cn asc";
                }
            }

            int recordcnt = 0;

            CLDBCommon.IESRecordset ret = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref recordcnt, ref rowCount, sqlSelectPart,
                sqlFromPart, sqlWherePart, orderBy, cesParams, st.dbMajorVersion);

            cesParams.Clear();

            return ret;
        }
        catch (Exception e)
        {
            SetErr("Error in _GetData_rc: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
        finally
        {
            // cesParams is disposed whether the read succeeded or failed.
            cesParams.Dispose();
        }
    }

    /// <summary>
    /// 根据wiId查数据(通过rcId减少表关联，改用wiId限制取数据范围)
    /// </summary>
    /// <param name="dt"></param>
    /// <param name="rowCount"></param>
    /// <param name="pageSize"></param>
    /// <param name="pageNo"></param>
    /// <param name="sortName"></param>
    /// <param name="sortType"></param>
    /// <param name="dataFilterXml"></param>
    /// <param name="likeStr"></param>
    /// <param name="likeFlds"></param>
    /// <returns></returns>
    private CLDBCommon.IESRecordset _GetDataDet_wi(ESRtTable dt, ref int rowCount, ref string hiddenCols, string rcId, string wiId,
        CESType_UserOption userOpt, int pageSize = 0, int pageNo = 0, string sortName = "",
        CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string dataFilterXml = "", string likeStr = "",
        string likeFlds = "")
    {
        try
        {
            string orderBy = "";
            string attchJoin = "";

            _AddMainTable(dt, ref orderBy, ref hiddenCols, ref attchJoin);
            // ES_Workitem is registered here because this path does not run Init, and the lookup
            // below needs the table.
            _AddTableWi();

            //判断工作项是否重办
            BOTable wi = SubTable("ES_Workitem");
            // Filters and values left from an earlier use of the table are cleared before State,
            // State1 and IsFirst are loaded for wiId. A failed read reports wi.ErrInfo.
            wi.ClearValuesAndFilter();
            wi.SetFilter("WiId", wiId);
            if (!wi.GetOne("State,State1,IsFirst", false))
            {
                ThrowError(wi.ErrInfo);
            }
            // These defaults apply when no ES_Workitem row matches, and with them the main view is
            // read below.
            CESEnum_wiState wiState = CESEnum_wiState.wiState_Wait;
            CESEnum_wiState1 wiState1 = CESEnum_wiState1.wiState_Normal;
            int wiIsFirst = 0;
            if (wi.RecordNum > 0)
            {
                wiState = (CESEnum_wiState)wi.GetFldValue<int>("State", 0, false);
                wiState1 = (CESEnum_wiState1)wi.GetFldValue<int>("State1", 0, false);
                wiIsFirst = wi.GetFldValue<int>("IsFirst", 0, false);
            }

            // {0} is the data source chosen below. The join to ES_Workitem is by RcId, and it is
            // narrowed to WiId only when the "_wi" copy is read.
            string sqlFromPart = "{0} dt inner join ES_RepCase on dt.ExcelServerRcId = ES_RepCase.RcId inner join ES_Workitem wi on dt.ExcelServerRcId=wi.rcId";
            string sqlWherePart = "", addedSql = "";

            string ds = "";
            ds = MainTable.ViewName;
            //判断工作项是否重办
            if (wiState == CESEnum_wiState.wiState_Com ||
                wiState1 == CESEnum_wiState1.wiState_Save ||
                ((wiIsFirst == 1) && ((int)wiState1 == 0) ||
                (wiState1 == CESEnum_wiState1.wiState_Back && wiIsFirst != 0)))
            {
                // The "_wi" copy is read, matched on ExcelServerWiId, when wiState is wiState_Com,
                // wiState1 is wiState_Save, IsFirst is 1 with State1 raw value 0, or wiState1 is
                // wiState_Back with IsFirst non-zero. Otherwise the main view stays the source.
                ds = SqlHelper.AddSquareBrackets(MainTable.TableName + "_wi", m_oDba.DBMSType);
                sqlFromPart += " and dt.ExcelServerWiId=wi.WiId";
            }
            sqlFromPart = string.Format(sqlFromPart, ds);

            sqlFromPart += attchJoin;

            // The workitem id is bound as the parameter "wiId" rather than written into the text.
            sqlWherePart = "wi.wiId=?";

            CLDBCommon.cESParams cesParams = new CLDBCommon.cESParams();
            DBHelper.SetCol(ref cesParams, "wiId", wiId, ESDataTypes.tpString, false);

            string queryFld = MainTable.FldNames(EnumFldPrefix.tableAlias, true, true, false, false, "", false, false, false, true, false, true);

            addedSql = "";
            string whereData_sql = "";
            if (!string.IsNullOrEmpty(dataFilterXml))
            {
                // This path adds the where_wi form of the data filter, whose cross-table
                // subqueries read the "_wi" copies of the other tables.
                _Where_DataFilter(dataFilterXml, dt.Name, ref whereData_sql);
                if (!string.IsNullOrEmpty(whereData_sql))
                {
                    Pubfunc.f_appItemToList(whereData_sql, ref addedSql, " and ", false);
                }
            }

            if (!string.IsNullOrEmpty(addedSql))
            {
                Pubfunc.f_appItemToList(addedSql, ref sqlWherePart, " and ", false);
            }

            Pubfunc.f_appItemToList(_Where_Like(MainTable, likeStr, likeFlds), ref sqlWherePart, " and ", false);

            //获取界面排序定义
            string uOrderBy = dt.UseDataFieldOrder ? GetUserOrder(userOpt, dt.Name):"";
            if (!string.IsNullOrEmpty(uOrderBy))
            {
                string[] ords = orderBy.Split(',');
                foreach (string ord in ords)
                {
                    string[] os = ord.Split(' ');
                    if (uOrderBy.IndexOf(os[0]) == -1)
                    {
                        Pubfunc.f_appItemToList(ord, ref uOrderBy, ",", false);
                    }
                }
                orderBy = uOrderBy;
            }

            //添加排序条件
            if (!string.IsNullOrEmpty(sortName))
            {
                sortName = SqlHelper.AddSquareBrackets(sortName, m_oDba.DBMSType);
                orderBy = sortName + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }

            // There is no record-order tiebreak here, only row and column order for non-simple
            // tables.
            if (dt.Style != CESEnum_TabStyle.simple)
            {
                Pubfunc.f_appItemToList("_rn asc", ref orderBy, ",", false);
                if (dt.Style == CESEnum_TabStyle.cross)
                {
                    orderBy += ",_cn asc";
                }
            }

            int recordcnt = 0;

            return SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref recordcnt, ref rowCount, queryFld, sqlFromPart,
                sqlWherePart, orderBy, cesParams, st.dbMajorVersion);
        }
        catch (Exception e)
        {
            SetErr("Error in _GetDataDet_wi: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }

    }


    /// <summary>
    /// 获取工作项列表数据
    /// </summary>
    public CLDBCommon.IESRecordset GetData_todo(string rtId, ESRtTables rtts, string tname, int wftId,
        ref int rowCount, ref string hiddenCols, CESType_UserOption userOpt, int pageSize = 0, int pageNo = 0, int userId = 0,
        string grpFilter = "", string dataFilterXml = "", string showField = "",
        string likeStr = "", string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone,
        string likeFlds = "", string rcIds = "", bool forGetWiTodo = true)
    {
        string sqlSelectPart = "";
        string sqlWherePart = "";
        string sqlFromPart = "";
        string sqlFromPart_wi = "";
        string sqlWherePart_wi = "";
        string orderBy = "";
        string sqlHiddenCols = "";
        string sqlSysTable = "";
        string sqlSysFlds = "";

        try
        {
            _GetRtts(rtts, rtId, userId, userOpt);

            // forGetWiTodo lets keyword search skip large sub tables. sqlFromPart/sqlWherePart
            // cover the main view, and sqlFromPart_wi/sqlWherePart_wi cover the "_wi" copy.
            _GetDataSql0(rtId, tname, ref sqlSelectPart, ref sqlFromPart, ref sqlWherePart, ref sqlFromPart_wi, ref sqlWherePart_wi,
                ref orderBy, ref sqlHiddenCols, ref sqlSysTable, ref sqlSysFlds, showField, grpFilter, dataFilterXml, likeStr,
                "", "", likeFlds, forGetWiTodo);

            //添加工作项字段
            string addedFld_wf = SubTable("ES_Workitem").FldNames(
                EnumFldPrefix.tableAlias, true, false, false, false, "isfirst,wiid,dldate,state1", false, false, false, false, false, true);

            Pubfunc.f_appItemToList(addedFld_wf, ref sqlSelectPart, ",", false);

            //添加日志记录字段
            string addedFld_rep = SubTable("ES_RepCase").FldNames(
                EnumFldPrefix.tableAlias, true, false, false, false, "", false, false, false, false, false, true);

            Pubfunc.f_appItemToList(addedFld_rep, ref sqlSelectPart, ",", false);

            CLDBCommon.cESParams ESParams = new CLDBCommon.cESParams();

            // <rtId> and <userId> are named placeholders that MakeSql fills in the permission
            // subquery below.
            DBHelper.SetCol(ref ESParams, "<rtId>", rtId, ESDataTypes.tpString, false);
            DBHelper.SetCol(ref ESParams, "<userId>", userId, ESDataTypes.tpInt, false);

            sqlSelectPart += ",_acl._del,_acl._canWatchWfProc,_todo.HaveRead as _read,wi.TId as _tId,wft.canReturn as _canReturn" +
                                ",wft.saveRetData as _saveRetData,wft.TodoUserCanDel as _todoUserCanDel";
            //添加权限
            string f1 = SqlHelper.MakeSql(String.Format(@"(select {0}(max(d),0) as _del ,{0}(max(CanWatchWfProc),0) as _canWatchWfProc ",SqlHelper.IsNullFunc(m_oDba.DBMSType)) +
                @" from ES_v_TmpAclUser " + ((m_oDba.DBMSType == DBMSTypes.mssql)?"WITH(NOLOCK)":"") + " where rtId=<rtId> and userId=<userId>) as _acl,",
                ESParams, m_oConnState.dbmsType);
            sqlFromPart = f1 + sqlFromPart;
            sqlFromPart_wi = f1 + sqlFromPart_wi;

            //添加工作项、以及条件
            sqlWherePart = sqlWherePart + string.Format(" and wi.TId={0}", wftId);
            // The task filter is appended and then removed again when wftId is 0, so 0 means any
            // task. Example: wftId 7 keeps " and wi.TId=7".
            if (wftId == 0)
            {
                sqlWherePart = sqlWherePart.Replace(string.Format(@" and wi.TId={0}", wftId), "");
            }
            sqlWherePart += @" and wi.State=0 and wi.WiType<=2";      //运行态记录、正常记录并且是当前工作项
            sqlWherePart += @" and wi.State1<>1";                          //挂起的工作项不算
            sqlWherePart += @" and wi.IsFirst<>1";
            // userId fills the {0} left in the text; the whole where text passes through
            // string.Format here.
            sqlWherePart += " and _todo.UserId={0}";
            sqlWherePart = string.Format(sqlWherePart, userId);

            //代办权限判断条件
            sqlWherePart_wi = sqlWherePart_wi + string.Format(" and wi.TId={0}", wftId);
            if (wftId == 0)
            {
                sqlWherePart_wi = sqlWherePart_wi.Replace(string.Format(@" and wi.TId={0}", wftId), "");
            }
            sqlWherePart_wi += @" and wi.State=0 and wi.WiType<=2";      //运行态记录、正常记录并且是当前工作项
            // The dbMajorVersion threshold chooses between reading OtherVisible through subqueries
            // on ES_WfTask and reading it from the joined wft row; both forms test the same rule.
            if (st.dbMajorVersion >= 852)
            {
                sqlWherePart_wi += @" and ((wi.State1=1 and ((wi.ComBy = _todo.UserId and wi.tId in (select tId from ES_WfTask where OtherVisible = 0)) or wi.tId in (select tId from ES_WfTask where OtherVisible = 1))) " +
                    "or (wi.State1=2 and wi.IsFirst!=0) or (wi.State1=0 and wi.IsFirst=1))";
            }
            else
            {
                sqlWherePart_wi += @" and ((wi.State1=1 and ((wi.ComBy = _todo.UserId and wft.OtherVisible=0) or wft.OtherVisible=1)) " +
                    "or (wi.State1=2 and wi.IsFirst!=0) or (wi.State1=0 and wi.IsFirst=1))";
            }
            sqlWherePart_wi += " and wi.wiId=dt.ExcelServerWiId";
            sqlWherePart_wi += @" and _todo.UserId={0}";
            sqlWherePart_wi = string.Format(sqlWherePart_wi, userId);

            //只查询指定的rcidS
            if (!string.IsNullOrEmpty(rcIds))
            {
                // rcIds becomes a quoted IN list, with quotes doubled, applied to both halves.
                rcIds = "'" + rcIds.Replace("'", "''").Replace(",", "','") + "'";
                sqlWherePart += string.Format(" and rep.RcId in ({0}) ", rcIds);
                sqlWherePart_wi += string.Format(" and rep.RcId in ({0}) ", rcIds);
            }

            //待办对应的todo标记 内连接            
            sqlFromPart += " inner join ES_Workitem wi " + ((m_oDba.DBMSType == DBMSTypes.mssql) ? "WITH(NOLOCK)" : "") + " on rep.RcId=wi.RcId";
            sqlFromPart += " inner join ES_WiTodo _todo " + ((m_oDba.DBMSType == DBMSTypes.mssql) ? "WITH(NOLOCK)" : "") + " on wi.WiId=_todo.WiId";
            sqlFromPart += " inner join ES_WfTask wft " + ((m_oDba.DBMSType == DBMSTypes.mssql) ? "WITH(NOLOCK)" : "") + " on wft.tId=wi.tId";

            sqlFromPart_wi += " inner join ES_Workitem wi " + ((m_oDba.DBMSType == DBMSTypes.mssql) ? "WITH(NOLOCK)" : "") + " on rep.RcId=wi.RcId";
            sqlFromPart_wi += " inner join ES_WiTodo _todo " + ((m_oDba.DBMSType == DBMSTypes.mssql) ? "WITH(NOLOCK)" : "") + " on wi.WiId=_todo.WiId";
            sqlFromPart_wi += " inner join ES_WfTask wft " + ((m_oDba.DBMSType == DBMSTypes.mssql) ? "WITH(NOLOCK)" : "") + " on wft.tId=wi.tId";

            if (!string.IsNullOrEmpty(sortName))
            {
                sortName = SqlHelper.AddSquareBrackets(sortName, m_oDba.DBMSType);
                orderBy = sortName + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }

            //按工作项排序
            Pubfunc.f_appItemToList("_wiId desc", ref orderBy, ",", false);

            int recordcnt = 0;

            // The two halves are combined with union all into the derived table dt, with the "_wi"
            // half first. The page query selects * from it with no where, so order items must be
            // output column names such as _wiId.
            sqlFromPart = string.Format("({0} union all {1}) as dt",
                SqlHelper.MakeSql(sqlSelectPart, sqlFromPart_wi, sqlWherePart_wi, "", false, false),
                SqlHelper.MakeSql(sqlSelectPart, sqlFromPart, sqlWherePart, "", false, false));

            // Values are already written into the text, so the paging parameters are empty.
            CLDBCommon.cESParams pageParams = new CLDBCommon.cESParams();
            CLDBCommon.IESRecordset ret = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref recordcnt, ref rowCount, "*",
                sqlFromPart, "", orderBy, pageParams, st.dbMajorVersion);

            if (ret != null)
            {
                DBHelper.DataDecryptSM4_rs(ret, m_oRtts.Item(tname).NeedDecryptFlds);
            }

            return ret;
        }
        catch (Exception e)
        {
            // Unlike GetData, errors here propagate to the caller.
            throw e;
        }
    }

    public void SetRead_todo(string rtId, ESRtTables rtts, string tname, int wftId,
        CESType_UserOption userOpt,
        int userId = 0, string grpFilter = "", string dataFilterXml = "", string showField = "",
        string likeStr = "", string likeFlds = "", string lastWi = "")
    {
        string sqlSelectPart = "";
        string sqlWherePart = "";
        string sqlFromPart = "";
        string sqlFromPart_wi = "";
        string sqlWherePart_wi = "";
        string orderBy = "";
        string sqlHiddenCols = "";
        string sqlSysTable = "";
        string sqlSysFlds = "";

        try
        {
            _GetRtts(rtts, rtId, userId, null);

            // The transaction starts before _GetDataSql0, so any temporary tables it creates for
            // keyword search are created inside it.
            m_oDba.BeginTrans();

            _GetDataSql0(rtId, tname, ref sqlSelectPart, ref sqlFromPart, ref sqlWherePart, ref sqlFromPart_wi, ref sqlWherePart_wi,
                ref orderBy, ref sqlHiddenCols, ref sqlSysTable, ref sqlSysFlds, showField, grpFilter, dataFilterXml, likeStr,
                "", "", likeFlds, true);

            CLDBCommon.cESParams ESParams = new CLDBCommon.cESParams();

            //添加工作项、以及条件
            sqlWherePart = sqlWherePart + string.Format(" and wi.TId={0}", wftId);
            if (wftId == 0)
            {
                sqlWherePart = sqlWherePart.Replace(string.Format(@" and wi.TId={0}", wftId), "");
            }
            sqlWherePart += @" and wi.State=0 and wi.WiType<=2";      //运行态记录、正常记录并且是当前工作项
            sqlWherePart += @" and wi.State1<>1";                          //挂起的工作项不算
            sqlWherePart += @" and wi.IsFirst<>1";
            // The update targets ES_WiTodo by table name, so the conditions name ES_WiTodo instead
            // of the _todo alias used in GetData_todo.
            sqlWherePart += " and ES_WiTodo.UserId={0}";
            sqlWherePart = string.Format(sqlWherePart, userId);

            //代办权限判断条件
            sqlWherePart_wi = sqlWherePart_wi + string.Format(" and wi.TId={0}", wftId);
            if (wftId == 0)
            {
                sqlWherePart_wi = sqlWherePart_wi.Replace(string.Format(@" and wi.TId={0}", wftId), "");
            }
            sqlWherePart_wi += @" and wi.State=0 and wi.WiType<=2";      //运行态记录、正常记录并且是当前工作项
            if (st.dbMajorVersion >= 852)
            {
                sqlWherePart_wi += @" and ((wi.State1=1 and ((wi.ComBy = ES_WiTodo.UserId and wi.tId in (select tId from ES_WfTask where OtherVisible = 0)) or wi.tId in (select tId from ES_WfTask where OtherVisible = 1))) " +
                    "or (wi.State1=2 and wi.IsFirst!=0) or (wi.State1=0 and wi.IsFirst=1))";
            }
            else
            {
                sqlWherePart_wi += @" and ((wi.State1=1 and ((wi.ComBy = ES_WiTodo.UserId and wft.OtherVisible=0) or wft.OtherVisible=1)) " +
                    "or (wi.State1=2 and wi.IsFirst!=0) or (wi.State1=0 and wi.IsFirst=1))";
            }
            sqlWherePart_wi += " and wi.wiId=dt.ExcelServerWiId";
            sqlWherePart_wi += @" and ES_WiTodo.UserId={0}";
            sqlWherePart_wi = string.Format(sqlWherePart_wi, userId);

            //待办对应的todo标记
            string sqlUpdate = @"update ES_WiTodo set HaveRead =1";
            // The template takes a from part for {0} and a where part for {1}. The target
            // ES_WiTodo row is tied to the joined workitem by wi.WiId=ES_WiTodo.WiId, and rows
            // already read are left alone.
            sqlUpdate += " from {0} ";
            sqlUpdate += @" inner join ES_Workitem wi on rep.RcId=wi.RcId ";
            sqlUpdate += @" inner join ES_WfTask wft on wft.tId=wi.tId ";
            sqlUpdate += @" where HaveRead = 0 and wi.WiId=ES_WiTodo.WiId ";
            sqlUpdate += @" and {1}";

            if (!string.IsNullOrEmpty(lastWi))
            {
                // lastWi is bound as an integer and limits the update to rows whose CreDate is not
                // later than that workitem's CreDate.
                DBHelper.SetCol(ref ESParams, "<lastWi>", lastWi, ESDataTypes.tpInt, false);
                sqlUpdate += SqlHelper.MakeSql(@" and CreDate <= (select CreDate from ES_WorkItem where WiId = <lastWi>)", ESParams, m_oConnState.dbmsType);
            }

            string sqlWorkItem = sqlUpdate;
            // The template is filled once with the main-view parts and once with the "_wi" parts,
            // and both statements run in one ExecSql.
            sqlUpdate = string.Format(sqlWorkItem, sqlFromPart, sqlWherePart) + ";" + string.Format(sqlWorkItem, sqlFromPart_wi, sqlWherePart_wi) + ";";

            m_oDba.ExecSql(ref sqlUpdate, null, "", false, 1);

            m_oDba.CommitTrans();
        }
        catch (Exception e)
        {
            // Rolls back only when a transaction is still open, then rethrows.
            if (m_oDba.inTrans) m_oDba.RollbackTrans();
            throw e;
        }
    }


    /// <summary>
    /// 已办事项信息
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="rtts"></param>
    /// <param name="tname"></param>
    /// <param name="wftId"></param>
    /// <param name="rowCount"></param>
    /// <param name="hiddenCols"></param>
    /// <param name="userOpt"></param>
    /// <param name="pageSize"></param>
    /// <param name="pageNo"></param>
    /// <param name="userId"></param>
    /// <param name="grpFilter"></param>
    /// <param name="dataFilterXml"></param>
    /// <param name="showField"></param>
    /// <param name="likeStr"></param>
    /// <param name="sortName"></param>
    /// <param name="sortType"></param>
    /// <param name="likeFlds"></param>
    /// <param name="withProcState"></param>
    /// <param name="rcIds"></param>
    /// <returns></returns>
    public CLDBCommon.IESRecordset GetData_done(string rtId, ESRtTables rtts, string tname, int wftId,
        ref int rowCount, ref string hiddenCols, CESType_UserOption userOpt, int pageSize = 0, int pageNo = 0, int userId = 0,
        string grpFilter = "", string dataFilterXml = "", string showField = "",
        string likeStr = "", string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone,
        string likeFlds = "", bool withProcState = false, string rcIds="")
    {
        string sqlSelectPart = "";
        string sqlWherePart = "";
        string sqlFromPart = "";
        string orderBy = "";
        string sqlSysTable = "";
        string sqlSysFlds = "";
        string sqlFromPart_wi = "";
        string sqlWherePart_wi = "";
        string sqlHiddenCols = "";

        try
        {
            _GetRtts(rtts, rtId, userId, userOpt);

            // The from/where outputs are passed crosswise: sqlFromPart and sqlWherePart receive
            // the "_wi" copy together with the "_wi" data filter, so this list reads from that
            // copy.
            _GetDataSql0(rtId, tname, ref sqlSelectPart, ref sqlFromPart_wi, ref sqlWherePart_wi, ref sqlFromPart, ref sqlWherePart,
                ref orderBy, ref sqlHiddenCols, ref sqlSysTable, ref sqlSysFlds, showField, grpFilter, dataFilterXml, likeStr,
                "", "", likeFlds);


            //添加工作项字段
            string addedFld_wf = SubTable("ES_Workitem").FldNames(
                EnumFldPrefix.tableAlias, true, false, false, false, "isfirst,wiid,dldate,state1,comdate", false, false, false, false, false, true);

            // The ES_Workitem field list here also includes comdate, which the default order uses.
            Pubfunc.f_appItemToList(addedFld_wf, ref sqlSelectPart, ",", false);

            //添加日志记录字段
            string addedFld_rep = SubTable("ES_RepCase").FldNames(
                EnumFldPrefix.tableAlias, true, false, false, false, "", false, false, false, false, false, true);

            Pubfunc.f_appItemToList(addedFld_rep, ref sqlSelectPart, ",", false);

            CLDBCommon.cESParams ESParams = new CLDBCommon.cESParams();

            DBHelper.SetCol(ref ESParams, "<rtId>", rtId, ESDataTypes.tpString, false);
            DBHelper.SetCol(ref ESParams, "<userId>", userId, ESDataTypes.tpInt, false);

            //添加权限
            sqlSelectPart += SqlHelper.MakeSql(string.Format(",{0}((select max(d) from ES_v_TmpAclUser where rtId=<rtId> and userId=<userId>),0) as _del", SqlHelper.IsNullFunc(m_oConnState.dbmsType)),
                ESParams, m_oConnState.dbmsType);
            // Both permission flags are scalar subqueries over ES_v_TmpAclUser for this template
            // and user, and are 0 when nothing matches.
            sqlSelectPart += SqlHelper.MakeSql(string.Format(",{0}((select max(CanWatchWfProc) from ES_v_TmpAclUser where rtId=<rtId> and userId=<userId>),0) as _canWatchWfProc", SqlHelper.IsNullFunc(m_oConnState.dbmsType)),
                ESParams, m_oConnState.dbmsType);

            //添加工作项、以及条件
            sqlWherePart = sqlWherePart + string.Format(" and wi.TId={0}", wftId);
            if (wftId == 0)
            {
                sqlWherePart = sqlWherePart.Replace(string.Format(@" and wi.TId={0}", wftId), "");
            }
            // Only workitems in State 2 whose ComBy is this user are kept, matched to the copy row
            // by ExcelServerWiId. The second Format fills {1} with userId; for example, userId 15
            // gives wi.ComBy=15.
            sqlWherePart = sqlWherePart + string.Format(@" and wi.State={0} and wi.WiType<=2", 2);
            sqlWherePart += @" and wi.ComBy={1} and wi.wiId=dt.ExcelServerWiId";
            sqlWherePart = string.Format(sqlWherePart, 2, (int)userId);

            if (!string.IsNullOrEmpty(rcIds))
            {
                rcIds = "'" + rcIds.Replace("'", "''").Replace(",", "','") + "'";
                sqlWherePart += string.Format(" and rep.RcId in ({0}) ", rcIds);
            }

            //已办对应的todo标记            
            sqlFromPart += " inner join ES_Workitem wi on rep.RcId=wi.RcId";
            if (withProcState)
            {
                sqlSelectPart += $",{SqlHelper.IsNullFunc(m_oConnState.dbmsType)}(wfc.state,0) as _procState ";
                sqlFromPart += $" left join ES_WfCase wfc on wfc.piId = wi.piId ";
            }

            if (!string.IsNullOrEmpty(sortName))
            {
                sortName = SqlHelper.AddSquareBrackets(sortName, m_oDba.DBMSType);
                orderBy = sortName + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }

            // _comDate is the alias of ES_Workitem.ComDate, so the latest ComDate comes first
            // after any explicit sort.
            Pubfunc.f_appItemToList("_comDate desc", ref orderBy, ",", false);

            int recordcnt = 0;

            CLDBCommon.cESParams pageParams = new CLDBCommon.cESParams();
            CLDBCommon.IESRecordset ret = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref recordcnt, ref rowCount, sqlSelectPart,
                sqlFromPart, sqlWherePart, orderBy, pageParams, st.dbMajorVersion);

            if (ret != null)
            {
                DBHelper.DataDecryptSM4_rs(ret, m_oRtts.Item(tname).NeedDecryptFlds);
            }

            return ret;
        }
        catch (Exception e)
        {
            throw e;
        }
    }

    /// <summary>
    /// Sets m_oRtts to rtts, loading it through cESM for rtId and userId when rtts is null. It also
    /// loads m_oRttsAll once per instance when the local template record is of type objRt. A failed
    /// load reports esm.ErrInfo through ThrowError.
    /// </summary>
    private void _GetRtts(ESRtTables rtts, string rtId, int userId, CESType_UserOption userOpt)
    {
        m_oRtts = rtts;
        if (m_oRtts == null)
        {
            cESM esm = new cESM();
            esm.Connect(m_oConnState, "", m_sLocalDbKey);

            cUserTmpAcl aclUser = new cUserTmpAcl();
            // This load asks for access and hidden-field information and excludes hidden fields.
            if (!esm.GetBenchTmpTable(ref m_oRtts, ref aclUser, rtId, userId, userOpt, getTmpAuthAndHiddenFlds:true,excludeHidden:true))
            {
                ThrowError(esm.ErrInfo);
            }
        }

        if (m_oRttsAll == null)
        {
            cTmpRepo tRepo = new cTmpRepo();
            tRepo.ConnectLocal(m_sLocalDbKey);
            cTmp tmp = tRepo.GetOne_Local(rtId, m_sLocalDbKey);
            // m_oRttsAll stays null when the local record is missing or of another type, and
            // GetWhereForAllrcIdByData_ then has no set to look fields up in.
            if (tmp != null && tmp.ObjType == CESEnum_objType.objRt)
            {
                cESM esm = new cESM();
                esm.Connect(m_oConnState, "", m_sLocalDbKey);

                cUserTmpAcl aclUser = new cUserTmpAcl();
                if (!esm.GetBenchTmpTable(ref m_oRttsAll, ref aclUser, rtId, userId, userOpt, 0, false, false))
                {
                    ThrowError(esm.ErrInfo);
                }
            }
        }
    }

    /// <summary>
    /// 获取查询和打开的基础sql语句
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="tname"></param>
    /// <param name="selectPart"></param>
    /// <param name="fromPart"></param>
    /// <param name="where"></param>
    /// <param name="fromPart_wi"></param>
    /// <param name="where_wi"></param>
    /// <param name="orderBy"></param>
    /// <param name="hiddenCols"></param>
    /// <param name="sysTable"></param>
    /// <param name="sysFlds"></param>
    /// <param name="showField"></param>
    /// <param name="likeStr"></param>
    /// <param name="fldsInRc"></param>
    /// <param name="fldsInWi"></param>
    /// <param name="likeFlds"></param>
    /// <param name="forGetWiTodo"></param>
    private void _GetDataSql0(
        string rtId, string tname,
    ref string selectPart, ref string fromPart, ref string where,
        ref string fromPart_wi, ref string where_wi, ref string orderBy, ref string hiddenCols,
        ref string sysTable, ref string sysFlds, string showField = "", string grpFilter = "", string dataFilterXml = "", string likeStr = "",
        string fldsInRc = "", string fldsInWi = "", string likeFlds = "", bool forGetWiTodo = false,
        bool fromMobile = false, bool showWithAsterisk=true)
    {
        // tmp receives the main table's join text from Init.
        string tmp = "";
        string attchJoin = "";

        ESRtTables rtts = m_oRtts;

        ESRtTable t = rtts.Item(tname);

        Init(rtts, tname, ref tmp, ref orderBy, ref hiddenCols, ref attchJoin, fromMobile);

        string sysFldBeforeData = "";
        string sysFldAfterData = "";
        // showField decides which fixed table (ES_RepCase or ES_Workitem) supplies extra columns,
        // and whether each column goes before or after the data columns.
        _ShowFieldIntoTableDef(showField, ref sysTable, ref sysFldBeforeData, ref sysFldAfterData);

        sysFlds = sysFldBeforeData;
        Pubfunc.f_appItemToList(sysFldAfterData, ref sysFlds, ",", false);

        //再取附加主表、从表的定义
        string join = "{0} as dt " + ((m_oDba.DBMSType == DBMSTypes.mssql) ? "WITH(NOLOCK)" : "") +
            " inner {1} join ES_RepCase as rep " + ((m_oDba.DBMSType == DBMSTypes.mssql) ? "WITH(NOLOCK)" : "") +
            " on dt.ExcelServerRcId=rep.RcId";

        // In the join template, {0} is the data source and {1} the join text placed after "inner".
        // Attached joins are appended before formatting, so they follow the ES_RepCase join.
        join += attchJoin;

        // fromPart reads the main view, while fromPart_wi reads the bracketed "<TableName>_wi"
        // copy under the same alias, so one select list fits both.
        fromPart = String.Format(join, MainTable.ViewName, tmp);
        fromPart_wi = String.Format(join, SqlHelper.AddSquareBrackets(MainTable.TableName
            + "_wi", m_oDba.DBMSType), tmp);

        //查询字段
        string queryFld = "";
        BOTable tx = null;
        // The select order is: system columns placed before the datatable marker, then the
        // main-table columns (masked according to showWithAsterisk), then system columns after the
        // marker. Example: showField items A, marker, B give A, the data columns, then B.
        if (sysFldBeforeData != "")
        {
            queryFld = SubTable(sysTable).FldNames(
                EnumFldPrefix.tableAlias, true, true, false, false, sysFldBeforeData, false, false, false, false, false, true);
        }

        Pubfunc.f_appItemToList(MainTable.FldNames(
                EnumFldPrefix.tableAlias, true, true, false, false, "", false, false, false, true, false, showWithAsterisk), ref queryFld, ",", false);

        if (sysFldAfterData != "")
        {
            Pubfunc.f_appItemToList(SubTable(sysTable).FldNames(
                EnumFldPrefix.tableAlias, true, true, false, false, sysFldAfterData, false, false, false, false, false, true), ref queryFld, ",", false);
        }

        selectPart = queryFld;

        //补充where部分的条件定义，如果存在查询条件，构造查询条件where字句
        string _where = "";
        string whereData = "";

        //总where 不带待办条件
        string _where1 = "";

        // Base condition: records of this template that are not hidden, with <rtId> bound by
        // MakeSql. _where1 starts as a copy and later receives the "_wi" variants.
        _where = "rep.RtId=<rtId> and rep.HidState=0";

        CLDBCommon.cESParams argPara = new CLDBCommon.cESParams();

        DBHelper.SetCol(ref argPara, "<rtId>", rtId, ESDataTypes.tpString, false);

        _where = SqlHelper.MakeSql(_where, argPara, m_oConnState.dbmsType);

        _where1 = _where;
       
        //分组过滤
        string whereGrp = "";
        if (!string.IsNullOrEmpty(grpFilter))
        {
            // Group filters go into both conditions unchanged.
            CESType_DataFilterCond filter = new CESType_DataFilterCond();
            filter = _GrpFilterStr2Object(grpFilter);
            whereGrp = RulePubFunc.Filter2WhereClause(m_oDba, filter);

            if (!string.IsNullOrEmpty(whereGrp))
            {
                Pubfunc.f_appItemToList(whereGrp, ref _where, " and ", false);
            }

            if (!string.IsNullOrEmpty(whereGrp))
            {
                Pubfunc.f_appItemToList(whereGrp, ref _where1, " and ", false);
            }
        }

        //数据定义
        if (!string.IsNullOrEmpty(dataFilterXml))
        {
            // The data filter adds its main form to where and its "_wi" form to where_wi.
            whereGrp = _Where_DataFilter(dataFilterXml, tname, ref whereData);

            if (!string.IsNullOrEmpty(whereGrp))
            {
                Pubfunc.f_appItemToList(whereGrp, ref _where, " and ", false);
            }

            if (!string.IsNullOrEmpty(whereData))
            {
                Pubfunc.f_appItemToList(whereData, ref _where1, " and ", false);
            }
        }

        //like
        if (!string.IsNullOrEmpty(likeStr))
        {
            //使用主表字段进行模糊查询
            string _like = _Where_Like(MainTable, likeStr, likeFlds);

            // Keyword search starts with main-table fields, and the showField table's fields are
            // OR'ed in when that table holds any.
            if (sysTable != "")
            {
                #region
                tx = SubTable(sysTable);
                whereGrp = _Where_Like(tx, likeStr, "");
                if (!string.IsNullOrEmpty(whereGrp))
                {
                    Pubfunc.f_appItemToList(whereGrp, ref _like, " or ", false);
                }
                #endregion
            }

            //继续使用从表中的字段进行查询,使用exists结构，只要从表中有一个符合条件即可
            string sql = "";
            string _like1 = "";
            bool bDoIt = true;
            string sqlAdd = "";
            // Only data sub tables (alias prefix dt_) are searched. A record matches when any of
            // its sub rows matches, through an exists test against a temporary table of matching
            // RcIds.
            foreach (BOTable tt in m_hSubTables.Values)
            {
                if (tt.TableAlias.StartsWith("dt_"))
                {
                    _like1 = _Where_Like(tt, likeStr, likeFlds);
                    if (!string.IsNullOrEmpty(_like1))
                    {
                        bDoIt = true;
                        if (forGetWiTodo && !m_hSubTableProp[tt.TableName].GetIt)
                        {
                            sql = "select count(1) from " + tt.TableName;
                            if (m_oDba.ExecQuery(sql, null).get_fieldsInt(0) >= 30000)
                            {
                                bDoIt = false;
                                Pubfunc.f_appItemToList(tt.TableNameDisp, ref NoSearchTables, ",", false);
                            }
                        }

                        if (bDoIt)
                        {
                            // Non-mssql: "##<alias>" is created when absent, emptied and filled
                            // with the matching ExcelServerRCID values, reusing the sub table's
                            // attached joins. Each statement is wrapped by AddExecuteImmediate for
                            // the block run below.
                            if (m_oDba.DBMSType != DBMSTypes.mssql)
                            {
                                //临时表和主表关联查询（pg库）
                                sql = String.Format(@"create temporary table if not exists ""##{0}""(ExcelServerRCID nvarchar(50) null) on commit preserve rows", tt.TableAlias);
                                Pubfunc.f_appItemToList(SqlHelper.AddExecuteImmediate(sql), ref sqlAdd, "", false);
                                sql = String.Format(@"delete from ""##{0}""", tt.TableAlias);
                                Pubfunc.f_appItemToList(SqlHelper.AddExecuteImmediate(sql), ref sqlAdd, "", false);
                                sql = @"insert into ""##{0}"" (ExcelServerRCID) select {0}.ExcelServerRCID from {1} as {0} {3} where {2}";
                                sql = String.Format(sql, tt.TableAlias, tt.ViewName, _like1, m_hSubTableProp[tt.TableName].AttchJoin);
                                Pubfunc.f_appItemToList(SqlHelper.AddExecuteImmediate(sql), ref sqlAdd, "", false);

                                whereGrp = String.Format(@"(exists (select 1 from ""##{0}"" as {0} where {0}.ExcelServerRCID={1}.ExcelServerRCID))",
                                    tt.TableAlias, MainTable.TableAlias);
                            }
                            else
                            {
                                //join count(1)影响性能，使用临时表加速
                                sql = "select {0}.ExcelServerRCID into #{0} from {1} as {0} {3} where {2}";
                                // mssql: select ... into #<alias> creates and fills the temporary
                                // table in one statement, and the statements are joined by ";".
                                sql = String.Format(sql, tt.TableAlias, tt.ViewName, _like1, m_hSubTableProp[tt.TableName].AttchJoin);

                                Pubfunc.f_appItemToList(sql, ref sqlAdd, ";", false);

                                whereGrp = String.Format(@"(exists (select 1 from #{0} as {0} where {0}.ExcelServerRCID={1}.ExcelServerRCID))",
                                    tt.TableAlias, MainTable.TableAlias);
                            }
                            Pubfunc.f_appItemToList(whereGrp, ref _like, " or ", false);
                        }
                    }
                }
            }

            // All temporary-table statements run in one ExecSql before the main query is built,
            // wrapped in begin/end on non-mssql.
            if (!string.IsNullOrEmpty(sqlAdd))
            {
                if (m_oDba.DBMSType != DBMSTypes.mssql)
                {
                    sqlAdd = @"begin " + sqlAdd + " end;";
                }

                m_oDba.ExecSql(ref sqlAdd, null, "", false, 1, 0);

            }

            if (_like != "")
            {
                // The OR-combined keyword test is parenthesized so the surrounding ANDs apply to
                // it as a whole.
                _like = "(" + _like + ")";
                Pubfunc.f_appItemToList(_like, ref _where, " and ", false);
                Pubfunc.f_appItemToList(_like, ref _where1, " and ", false);
            }
        }

        where = _where;
        where_wi = _where1;
    }

    /// <summary>
    /// 获取有记录定义的表
    /// </summary>
    /// <param name="showField"></param>
    /// <param name="sysTableName"></param>
    /// <param name="sysFldsBeforeData"></param>
    /// <param name="sysFldsAfterData"></param>
    private void _ShowFieldIntoTableDef(string showField, ref string sysTableName, ref string sysFldsBeforeData,
        ref string sysFldsAfterData)
    {
        //系统字段分取值时机
        string fldName = "";
        string fldNames = "";

        // showField must be XML: an empty or malformed string makes LoadXml throw, which GetData
        // turns into SetErr. A root name attribute of "report" selects ES_RepCase; any other value
        // selects ES_Workitem.
        m_oXml.LoadXml(showField);
        XmlElement root = m_oXml.DocumentElement;
        fldName = root.GetAttribute("name");

        BOTable sysTable = null;
        if (fldName == "report")
        {
            sysTable = SubTable("ES_RepCase");
        }
        else
        {
            sysTable = SubTable("ES_Workitem");
        }

        string tableAlias = sysTable.TableAlias;

        string sqlFld = "";
        bool isHeavy;
        ESDataTypes dataType;
        bool skipFill;
        bool fromData;
        bool dataTableAfter;

        //记录数据层面的主要字段
        foreach (BOFld fld in MainTable.Flds.Values)
        {
            // Lower-case aliases of the main columns are collected so that a system column with
            // the same name can be renamed.
            Pubfunc.f_appItemToList(fld.FldAlias.ToLower(), ref fldNames, ",", false);
        }

        isHeavy = false;
        dataType = ESDataTypes.tpString;
        skipFill = false;
        fromData = true;
        dataTableAfter = false;
        foreach (XmlElement e in root.ChildNodes)
        {
            // Elements named d are skipped.
            if (e.Name == "d")
            {
                continue;
            }

            fldName = e.GetAttribute("fldName");
            // A clash gets the prefix ExcelServer_; for example, fldName Remark next to a main
            // column alias remark becomes ExcelServer_Remark.
            if (Pubfunc.f_itemExists(fldName.ToLower(), fldNames, ","))
            {
                fldName = "ExcelServer_" + fldName;
            }

            sqlFld = e.InnerText;

            // The datatable marker adds no column, and every later element goes into the after
            // list.
            if (sqlFld.ToLower() == "datatable")
            {
                fromData = false;
                dataTableAfter = true;

            }
            else
            {
                // isHeavy records that at least one real column was added, which makes this table
                // the one reported in sysTableName.
                isHeavy = true;
                skipFill = false;
                dataType = ESDataTypes.tpString;

                // The default expression is the element text as a column of the chosen table's
                // alias. The cases below replace it for derived values.
                sqlFld = tableAlias + "." + SqlHelper.AddSquareBrackets(sqlFld, DBMSType2);

                switch (e.InnerText.ToLower())
                {
                    case "lockstate":
                        //表里实际存储的是0，1，2，3数字。通过转换得到最终的字段
                        sqlFld = @"(case when {0}.lockState = 0 and {0}.lockdeletestate = 0 then N'' " +
                            "when {0}.lockState = 1 or {0}.lockState = 2 then N'{1}' when {0}.lockdeletestate = 1 or {0}.lockdeletestate = 2 then N'{2}' when {0}.lockState = 3 or {0}.lockState = 4 or {0}.lockdeletestate = 3 or {0}.lockdeletestate = 4 then N'{3}' else N'' end)";
                        // lockState and lockdeletestate are mapped to message text. Both 0 give
                        // empty text, lockState 1 or 2 gives the first message, lockdeletestate 1
                        // or 2 the second, and 3 or 4 in either gives the third. On other DBMSs
                        // the N'' literals become plain quotes.
                        if (DBMSType2 != DBMSTypes.mssql)
                        {
                            sqlFld = sqlFld.Replace("N'", "'");
                        }
                        sqlFld = String.Format(sqlFld, tableAlias, GetErrMsg(23804), GetErrMsg(23810), GetErrMsg(23805));
                        dataType = ESDataTypes.tpInt;
                        break;
                    case "printtime":
                    case "lstfilldate":
                        dataType = ESDataTypes.tpDateTime;
                        break;
                    case "crebyname":
                        //处理退回人名称
                        sqlFld = "(case when {0}.RtnBy<>0 then {0}.RtnByName else {0}.creByName end)";
                        // crebyname shows RtnByName instead of creByName when RtnBy is non-zero;
                        // credate below swaps in RtnTime the same way.
                        sqlFld = String.Format(sqlFld, tableAlias);
                        break;
                    case "credate":
                        //处理退回时间
                        sqlFld = "(case when {0}.RtnBy<>0 then {0}.RtnTime else {0}.CreDate end)";
                        sqlFld = String.Format(sqlFld, tableAlias);
                        break;
                    case "widesc":
                        //处理工作项的描述
                        if (DBMSType2 == DBMSTypes.mssql)
                        {
                            // widesc prefixes wiDesc with a message for State1 2 or 1 and nothing
                            // otherwise, using + on mssql and CONCAT elsewhere.
                            sqlFld = "(case {0}.state1 when 2 then N'{1}' when 1 then N'{2}' else N'' end) +{0}.wiDesc";
                        }
                        else
                        {
                            sqlFld = "CONCAT((case {0}.state1 when 2 then '{1}' when 1 then '{2}' else '' end),{0}.wiDesc)";
                        }
                    
                            sqlFld = String.Format(sqlFld, tableAlias, GetErrMsg(23806), GetErrMsg(23807));
                        skipFill = true;
                        break;
                    case "rcdesc":
                        skipFill = true;
                        break;
                    case "comdate":
                        dataType = ESDataTypes.tpDateTime;
                        break;
                    case "dldate":
                        dataType = ESDataTypes.tpDateTime;
                        break;
                    case "printfrequency":
                        // printfrequency counts ES_CasePrtLog rows through rep.RcId, so the outer
                        // query has to alias ES_RepCase as rep.
                        sqlFld = @"(select count(*) from ES_CasePrtLog where ES_CasePrtLog.RcId = rep.RcId)";
                        break;
                    case "openstate":
                        if (DBMSType2 == DBMSTypes.mssql)
                        {
                            // openstate is empty when openByName is empty; otherwise it is
                            // resource text followed by the name in parentheses.
                            sqlFld = "(case when {0}.openByName = '' then '' else N'{1}('+{0}.openByName+')' end)";
                        }
                        else {
                            sqlFld = "(case when {0}.openByName = '' then '' else CONCAT('{1}(',{0}.openByName,')') end)";
                        }

                        sqlFld = String.Format(sqlFld, tableAlias, ResourceExternal.LoadResString("35506", "被打开"));
                        break;

                }

            // Each column is added to the chosen fixed table with sqlFld as its expression, then
            // placed in the before or after list according to the marker state.
            sysTable.AddField(fldName, dataType, "", "", 0, false, CESEnum_SysId.none, false, sqlFld, "", 0,
                skipFill, true, "", 0, "", "",
                                        false, false, true, true, "", false, false,false);

                if (fromData)
                    Pubfunc.f_appItemToList(fldName, ref sysFldsBeforeData, ",", false);

                if (dataTableAfter)
                    Pubfunc.f_appItemToList(fldName, ref sysFldsAfterData, ",", false);

            }
        }

        if (isHeavy)
        {
            sysTableName = sysTable.TableName;
        }
    }

    /// <summary>
    /// 数据过滤
    /// 记录定义
    /// </summary>
    /// <param name="filertXml"></param>
    /// <param name="tname"></param>
    /// <param name="where_wi"></param>
    /// <returns></returns>
    private string _Where_DataFilter(string filertXml, string tname, ref string where_wi)
    {
        // Empty input returns an empty string and leaves where_wi as it was.
        if (string.IsNullOrEmpty(filertXml))
        {
            return "";
        }

        string addedFrom = "", where1 = "", where2 = "";
        
        m_oXml.LoadXml(filertXml);

        XmlElement root = m_oXml.DocumentElement;

        // addedFrom collects the real names of other tables referenced by conditions on ordinary
        // fields.
        CESType_DataFilterCond cond = _DataFilterStr2Object(filertXml, tname, ref addedFrom);

        // With no other table, one where clause serves both the main view and the "_wi" copy.
        if (string.IsNullOrEmpty(addedFrom))
        {
            where1 = RulePubFunc.Filter2WhereClause(m_oDba, cond);
            where2 = where1;
        }
        else
        {
            string f, fdef, fwhere;

            f = "";
            fdef = "";
            fwhere = "";

            string tn1 = "";
            string[] arrOther = addedFrom.Split(',');

            for (int i = 0; i < arrOther.Length; i++)
            {
                // For each other table, the alias of the first condition naming it is reused. Its
                // real name goes into the main from list and its "_wi" name into the copy list,
                // and both are tied to the main record by ExcelServerRcId.
                tn1 = cond.CondList.Find(o => o.TRealName == arrOther[i]).TName;

                Pubfunc.f_appItemToList(string.Format("{0} as {1}", SqlHelper.AddSquareBrackets(arrOther[i], m_oDba.DBMSType), tn1), ref f, ",", false);
                Pubfunc.f_appItemToList(string.Format("{0} as {1}", SqlHelper.AddSquareBrackets(arrOther[i] + "_wi", m_oDba.DBMSType), tn1), ref fdef, ",", false);
                Pubfunc.f_appItemToList(string.Format("dt.ExcelServerRcId={0}.ExcelServerRcId", tn1), ref fwhere, " and ", false);

            }

            // Cross-table conditions become an exists subquery. Example: other table T aliased
            // dt_3 gives exists (select 1 from [T] as dt_3 where
            // dt.ExcelServerRcId=dt_3.ExcelServerRcId and <cond> ). filterRes, when returned, is
            // added as a having clause, and an empty condition becomes 1=1.
            string sql = "exists (select 1 from {0} where {1} and {2} {3})";
            string _where1 = "", _where2 = "";


            string filterRes = "";
            where1 = RulePubFunc.Filter2WhereClause(m_oDba, cond, ref filterRes);

            if (where1 == "")
                where1 = "1=1";

            if (filterRes != "")
            {
                filterRes = String.Format(" having ({0})", filterRes);
            }

            _where1 = string.Format(sql, f, fwhere, where1, filterRes);
            _where2 = string.Format(sql, fdef, fwhere, where1, filterRes);

            where1 = _where1;
            where2 = _where2;

        }

        // Both results are parenthesized so that callers can AND them.
        if (where1 != "")
        {
            where1 = "(" + where1 + ")";
        }

        if (where2 != "")
        {
            where_wi = "(" + where2 + ")";
        }

        return where1;
    }

    /// <summary>
    /// 仅查询rcid
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public CESType_DataFilterCond _GrpFilterStr2Object(string filter)
    {
        CESType_DataFilterCond cond = new CESType_DataFilterCond();
        // Empty text gives an empty condition list. Otherwise each child element with an f
        // attribute becomes one item joined with and.
        if (string.IsNullOrEmpty(filter))
        {
            return cond;
        }

        XmlDocument _doc = new XmlDocument();
        _doc.LoadXml(filter);
        XmlElement root = _doc.DocumentElement;
        CESType_DataFilterCondItem item = null;
        string rtfId = "";
        int fId = 0;
        ESRtField fld =null;
        foreach (XmlElement e in root.ChildNodes)
        {
            rtfId = Pubfunc.getNodeAttr(e, "f", "");
            if (!string.IsNullOrEmpty(rtfId))
            {
                item = new CESType_DataFilterCondItem();
                // rep.filldate is matched case-sensitively and wi.comdate case-insensitively; both
                // become date items on the fixed tables.
                if (rtfId.IndexOf("rep.filldate") > -1)
                {
                    item.TName = "rep";
                    item.FName = "filldate";
                    item.BaseType = CESEnum_BaseType.esBaseTypeDate;
                }
                else if (rtfId.ToLower().Contains("wi.comdate"))
                {
                    item.TName = "wi";
                    item.FName = "comDate";
                    item.BaseType = CESEnum_BaseType.esBaseTypeDate;
                }
                else
                {
                    // Otherwise f is one leading character plus a field id (F15 gives 15), looked
                    // up in m_oRtts, and the item targets the main alias with the field's
                    // RealName. A missing field leaves fld null, and the next line throws.
                    fId = int.Parse(rtfId.Substring(1));
                    fld = m_oRtts.FindFld(fId);

                    item.TName = MainTable.TableAlias;
                    item.FName = fld.RealName;
                    item.BaseType = fld.BaseType;
                }

                item.op = Pubfunc.getNodeAttr(e, "op", "=");
                // A non-empty v is wrapped in double quotes, so abc becomes "abc". op defaults to
                // =.
                item.v = (String.IsNullOrEmpty(Pubfunc.getNodeAttr(e, "v", ""))) ? "" : @"""" + Pubfunc.getNodeAttr(e, "v", "") + @"""";
                item.Logic = "and";
                cond.CondList.Add(item);
             
            }
        }
        return cond;
    }

    /// <summary>
    /// 说明：把分组条件的filter字符串转换成CESType_DataFilterCond条件结构
    /// </summary>
    /// <param name="filter">分组条件的filter字符串</param>
    /// <param name="tname">当前表的名称</param>
    /// <param name="fromOther">需要额外查询的表名</param>
    private CESType_DataFilterCond _DataFilterStr2Object(string filter, string tname, ref string fromOther)
    {
        CESType_DataFilterCond cond = new CESType_DataFilterCond();
        if (string.IsNullOrEmpty(filter))
        {
            return cond;
        }

        XmlDocument _doc = new XmlDocument();
        _doc.LoadXml(filter);
        XmlElement root = _doc.DocumentElement;

        // The root's op attribute is the default logic for items that lack their own logic
        // attribute; when it is empty, and is used.
        string valueList = root.GetAttribute("op");
        CESType_DataFilterCondItem item = null;
        string rtfId = "";
        string tName = "";
        string tableAlias = "";
        string fName = "";

        int type = 0;                   //默认是0,自定义个7种系统字段(以下数字是type数值,如果是0,以下数字无效)
        //1-日志字段，2-待办记录属性，3-数据记录定义（表名必须一致）
        //4-作废原因，5-打开状态，6-Email标题，7-Email正文
        int rttId = 0;
        bool otherTable = false;

        bool isEncrypt = false;
        foreach (XmlElement e in root.ChildNodes)
        {
            // rttId is parsed for every element, so a missing rttId attribute throws even for type
            // 1 and type 2 items.
            rttId = int.Parse(Pubfunc.getNodeAttr(e, "rttId", ""));
            rtfId = Pubfunc.getNodeAttr(e, "rtfId", "");

            type = Pubfunc.getNodeAttr(e, "type", 0);
            // Types 1 and 2 name a column of ES_RepCase or ES_Workitem directly through rtfId;
            // type 0 resolves the table and field by id through m_oRtts.
            if (type > 0)
            {
                switch (type)
                {
                    case 1:
                        tName = "ES_RepCase";
                        fName = rtfId;
                        break;
                    case 2:
                        tName = "ES_Workitem";
                        fName = rtfId;
                        break;
                }
            }
            else
            {
                tName = m_oRtts.ItemById(rttId).RealName;
                fName = m_oRtts.ItemById(rttId).Fields.ItemById(int.Parse(rtfId)).Name;
                isEncrypt = m_oRtts.ItemById(rttId).Fields.ItemById(int.Parse(rtfId)).DataEncrypt;
            }

            // Only ordinary fields of another table count as other tables that need a join.
            otherTable = type == 0 && tName != tname;

            // The alias comes from the main table or a registered sub table. Conditions on tables
            // that are not registered are dropped.
            if (tName == tname)
            {
                tableAlias = MainTable.TableAlias;
            }
            else if (m_hSubTables.ContainsKey(tName))
            {
                tableAlias = SubTable(tName).TableAlias;
            }
            else
            {
                continue;
            }

            if (otherTable)
            {
                Pubfunc.f_appItemToList(tName, ref fromOther, ",", false);
            }

            item = new CESType_DataFilterCondItem();
            item.BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(e, "dataType", 0);
            item.op = Pubfunc.getNodeAttr(e, "op1", "=");
            item.TName = tableAlias;
            item.FName = fName;
            // For = and like on an encrypted field, the v1 value is SM4-encrypted so it compares
            // against the stored ciphertext. The v1 and v2 attributes map to item.v and item.v1.
            item.v = ((item.op == "=" || item.op == "like") && isEncrypt) ? DBHelper.DataEncryptSM4(Pubfunc.getNodeAttr(e, "v1", "")) : Pubfunc.getNodeAttr(e, "v1", "");
            item.v1 = Pubfunc.getNodeAttr(e, "v2", "");
            item.DateValueType = (CesEnum_FilterDateType)Pubfunc.getNodeAttr(e, "itemData", 0);
            item.TRealName = tName;
            item.LeftBracket = Pubfunc.getNodeAttr(e, "leftBracket", "");
            item.RightBracket = Pubfunc.getNodeAttr(e, "rightBracket", "");
            item.Logic = Pubfunc.getNodeAttr(e, "logic", valueList == "" ? "and" : valueList);
            cond.CondList.Add(item);
        }

        return cond;
    }

       /// <summary>
       /// Lists, comma-separated, the names of fields that are visible, marked searchable, and
       /// neither link nor picture.
       /// </summary>
       private string _likeFlds(ESRtTable t)
    {
        string flds = "";
        foreach (ESRtField fld in t.Fields)
        {
            if (!fld.Hidden && fld.IsFindFld &&
                fld.BaseType != CESEnum_BaseType.esBaseTypeLink && fld.BaseType != CESEnum_BaseType.esBaseTypePic)
            {
                Pubfunc.f_appItemToList(fld.Name, ref flds, ",", false);
            }
        }
        return flds;
    }

    /// <summary>
    /// 进行模糊查询的where条件构造
    /// </summary>
    /// <param name="t"></param>
    /// <param name="keyword"></param>
    /// <param name="likeFlds"></param>
    /// <returns></returns>
    private string _Where_Like(BOTable t, string keyword, string likeFlds="")
    {
        if (string.IsNullOrEmpty(keyword))
        {
            return "";
        }

        string wherePart = "";
        string keyword1 = keyword;
        bool fuzzy = true;

        //解析是模糊查询还是精确查询
        if (keyword1.StartsWith("="))
        {
            // A leading = asks for an exact match and is removed.
            fuzzy = false;
            keyword1 = keyword1.Substring(1);
        }

        if (fuzzy)
        {
            // One surrounding % pair is removed, then [, % and _ are escaped in bracket form; for
            // example, 50%_off becomes 50[%][_]off.
            if (keyword1.StartsWith("%") && keyword1.EndsWith("%")&&(keyword1 != "%"))
            {
                keyword1 = keyword1.Substring(1, keyword1.Length-2);
            }

            // 因为传进来的值就是%aa%或者aa，所以这里对于传进来的值进行如下特殊转义
            keyword1 = keyword1.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");

        }

        bool noGap = false;
        // Text wrapped in double quotes is searched as one phrase (noGap) instead of being split
        // on spaces.
        if (keyword1.StartsWith("\"") && keyword1.EndsWith("\""))
        {
            noGap = true;
            keyword1 = keyword1.Trim(new char[] { '"' });
        }

        keyword1 = keyword1.Trim();
        // If only spaces or quotes remain, no condition is produced.
        if (string.IsNullOrEmpty(keyword1))
        {
            return "";
        }

        //获取关键字数组
        string[] kws = keyword1.Split(' ');
        
        //不需要进行模糊查询的，直接进行查询
        if (noGap || kws.Length == 1)
        {
            // A phrase or single word is searched once, rewrapped in % for fuzzy search or
            // prefixed with = for exact search, which __Where_Like reads again.
            if (fuzzy)
            {
                keyword1 = "%" + keyword1 + "%";
            }
            else
            {
                keyword1 = "=" + keyword1;
            }

            wherePart = __Where_Like(t, keyword1, likeFlds);
        }
        else
        {
            //使用空格分开的进行逐字模糊查询
            for (int i = 0; i < kws.Length; i++)
            {
                string kw = kws[i].Trim();

                if (!string.IsNullOrEmpty(kw))
                {
                    if (fuzzy)
                    {
                        kw = "%" + kw + "%";
                    }
                    else
                    {
                        kw = "=" + kw;
                    }

                    //使用and进行逻辑关系网连接
                    if (fuzzy)
                    {
                        // For fuzzy search every word must match, joined with and; for exact
                        // search any word may match, joined with or. Example: fuzzy "ab cd" gives
                        // (condition for %ab% and condition for %cd%).
                        Pubfunc.f_appItemToList(__Where_Like(t, kw, likeFlds), ref wherePart, " and ", false);
                    }
                    else//不要求模糊查询的使用or连接
                    {
                        Pubfunc.f_appItemToList(__Where_Like(t, kw, likeFlds), ref wherePart, " or ", false);
                    }

                }
            }

            if (!string.IsNullOrEmpty(wherePart))
            {
                wherePart = "(" + wherePart + ")";
            }
        }

        return wherePart;
    }

    /// <summary>
    /// 关键字查询where子句构造
    /// </summary>
    /// <param name="t"></param>
    /// <param name="keyword"></param>
    /// <param name="likeFlds"></param>
    /// <returns></returns>
    private string __Where_Like(BOTable t, string keyword, string likeFlds="")
    {
        if (string.IsNullOrEmpty(keyword))
        {
            return "";
        }

        bool fuzzy = true;
        //解析是模糊查询还是精确查询
        if (keyword.StartsWith("="))
        {
            // A leading = means exact. A following \= or \\ then loses its backslash, so a literal
            // leading = or backslash can still be searched.
            fuzzy = false;
            keyword = keyword.Substring(1);
        }

        // After the backslash is dropped, "\=x" is searched as "=x".
        if (keyword.StartsWith("\\=") || keyword.StartsWith("\\\\"))
        {
            keyword = keyword.Substring(1);
        }

        // Candidate field names come from FldNames with these flags; an empty list gives no
        // condition.
        string flds = t.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, true, false, true, false, true);

        if (string.IsNullOrEmpty(flds))
        {
            return "";
        }

        CLDBCommon.cESParams cesParams = new CLDBCommon.cESParams();

        string fld = "";
        BOFld f = null;
        string condPart = "";
        string cond = "";
        int i = 0;
        string fldName = "";

        //模糊查询，将关键字前后的%剔除，保留length用于判断查询类型
        string keyword1 = keyword;
        // Type tests use the keyword without the surrounding %, so %12% is tested as 12. The like
        // parameter keeps the % wrapping.
        if (fuzzy)
        {
            keyword1 = keyword1.Trim(new char[] { '%' });
        }

        bool isDate = Pubfunc.IsDate(keyword1);
        bool isNumber = Pubfunc.IsNumeric(keyword1);
        bool isInt = Pubfunc.IsInt(keyword1);

        //遍历表中的查询字段，看是否满足查询条件
        string[] flds1 = flds.ToLower().Split(',');
        foreach (string fldd in flds1)
        {
            fldName = DBHelper._pureFldName(fldd, dba.DBMSType);

            if (t.Flds.ContainsKey(fldName))
            {
                // With likeFlds set, a field is kept only if "<TableName>.<alias or name>" occurs
                // as a substring of the likeFlds text.
                if (!string.IsNullOrEmpty(likeFlds))
                {
                    string str = string.IsNullOrEmpty(t.Flds[fldName].FldAlias)
                                ? t.Flds[fldName].FldName : t.Flds[fldName].FldAlias;


                    if (!likeFlds.Contains(t.TableName + "." + str))
                    { continue; }
                }

                f = t.Flds[fldName];

                // Numeric fields take only values of their type whose length fits. Strings are
                // skipped when longer than a positive Len, and Len 0 means no limit. Date fields
                // need a date keyword. Example: Len 10 with a 12-character keyword skips that
                // string field.
                if (f.DataType == ESDataTypes.tpInt && !(isInt && keyword1.Length <= f.Len))
                {
                    continue;
                }

                if (f.DataType == ESDataTypes.tpFloat && !(isNumber && keyword1.Length <= f.Len))
                {
                    continue;
                }

                if (f.DataType == ESDataTypes.tpString && 
                    !(keyword1.Length <= f.Len) & f.Len>0)
                {
                    continue;
                }

                if (f.DataType == ESDataTypes.tpDateTime && !isDate)
                {
                    continue;
                }

                i++;

                // Each field used gets its own placeholder, <@COND_1>, <@COND_2> and so on, which
                // MakeSql binds at the end.
                cond = string.Format("<@COND_{0}>", i);

                // A plain column is written as alias.[name]. A field whose expression is more than
                // its own name is searched through that expression.
                fld = (DBHelper._pureFldName(f.FldExpr, dba.DBMSType) == f.FldName) ? t.TableAlias + "." + SqlHelper.AddSquareBrackets(f.FldName, DBMSType2) : f.FldExpr;

                if (!string.IsNullOrEmpty(condPart))
                {
                    condPart += " or ";
                }

                // Date, integer and decimal fields compare by equality with a typed value.
                // Encrypted fields compare by equality with the SM4-encrypted keyword, so only
                // whole values match. Other fields use like with an escape clause, or = for exact
                // search.
                if (f.DataType == ESDataTypes.tpDateTime && isDate)
                {
                    condPart += string.Format("{0} = {1}", fld, cond);
                    DBHelper.SetCol(ref cesParams, cond, keyword1, ESDataTypes.tpDateTime);
                }
                else if (f.DataType == ESDataTypes.tpInt && isInt && keyword1.Length <= f.Len)
                {
                    condPart += string.Format("{0} = {1}", fld, cond);
                    DBHelper.SetCol(ref cesParams, cond, keyword1, ESDataTypes.tpInt);
                }
                else if (f.DataType == ESDataTypes.tpFloat && isNumber && keyword1.Length <= f.Len)
                {
                    condPart += string.Format("{0} = {1}", fld, cond);
                    DBHelper.SetCol(ref cesParams, cond, keyword1, ESDataTypes.tpFloat);
                }
                else if(f.Encrypted)
                {
                    condPart += string.Format("{0} {1} {2}", fld, "=", cond);
                    DBHelper.SetCol(ref cesParams, cond, DBHelper.DataEncryptSM4(keyword1));
                }
                else 
                {
                    condPart += string.Format("{0} {1} {2} {3}", fld, fuzzy ? "like" : "=", cond, fuzzy?"ESCAPE ''''":"");
                    DBHelper.SetCol(ref cesParams, cond, keyword);
                }
            }
        }

        // The field conditions are OR'ed and wrapped in parentheses after the placeholders are
        // bound.
        if (!string.IsNullOrEmpty(condPart))
        {
            condPart = "(" + SqlHelper.MakeSql(condPart, cesParams, m_oConnState.dbmsType) + ")";
        }

        return condPart;
    }

    /// <summary>
    /// 获取用户所有有权限rcId
    /// </summary>
    /// <param name="rtts"></param>
    /// <param name="tname"></param>
    /// <param name="userId"></param>
    /// <param name="whereDataPart"></param>
    /// <param name="forLargeRc"></param>
    public string GetWhereForAllrcIdByUser_(ESRtTables rtts,
        string tname, int userId,
 ref string whereDataPart,
        bool forLargeRc = false)
    {
        // The table must exist and carry UserAuth XML; otherwise ThrowError reports the problem.
        if(!rtts.ContainsKey(tname))
        {
            ThrowError(@"Error in GetWhereForAllrcIdByUser_: " + tname + @" is not defined.");
        }
        
        ESRtTable t = rtts.Item(tname);
        if (t.UserAuth == "")
        {
            ThrowError(String.Format("User {0} has no authorities to read data from {1}", userId, tname));
        }

        string sqlRcIds = "";
        string addSqlRcIds = "";
        string sqlRcIds1 = "";
        cRuleAgent RA = null;

        string sqlTmp = "";
        // Each rule becomes a select of permitted RcIds with flags. u is 0 when the rule's u is 0,
        // 1 when selfupd is 0, and otherwise 1 only for rows whose fillUser is userId; d follows
        // the same pattern with the rule's d. Example: u=1, selfupd=1, userId 9 give u=1 for rows
        // with fillUser 9 and 0 for others. The large-record variant joins a (<<sql>>) placeholder
        // named [#onepagedt1] on _rcId.
        if (forLargeRc)
        {
            sqlTmp = "select ES_RepCase.rcId,case {0} when 0 then 0 else (case {1} when 0 then 1 else (case fillUser when {2} then 1 else 0 end) end) end as u,case {3} when 0 then 0 "
            + "else (case {1} when 0 then 1 else (case fillUser when {2} then 1 else 0 end) end) end as d,{4} as e,{5} as p,{6} as lock,{7} as unlock,{8} as wfProc " 
            + "from ES_RepCase, (<<sql>>) as #onepagedt1 where rtId=N'{9}' and state=1 and ES_RepCase.RcId=#onepagedt1._rcId";

            sqlTmp = sqlTmp.Replace("#onepagedt1", SqlHelper.AddSquareBrackets("#onepagedt1", DBMSType2));
        }
        else {
            sqlTmp = "select ES_RepCase.rcId,case {0} when 0 then 0 else (case {1} when 0 then 1 else (case fillUser when {2} then 1 else 0 end) end) end as u,case {3} when 0 then 0 "
            + "else (case {1} when 0 then 1 else (case fillUser when {2} then 1 else 0 end) end) end as d,{4} as e,{5} as p,{6} as lock,{7} as unlock,{8} as wfProc "
            + "from ES_RepCase where rtId=N'{9}' and state=1";}

        // On other DBMSs the N'...' literals become plain quotes.
        if (DBMSType2 != DBMSTypes.mssql)
        {
            sqlTmp = sqlTmp.Replace("N'", "'");
        }

        m_oXml.LoadXml(t.UserAuth);
        XmlElement root = m_oXml.DocumentElement;

        int v = 0;
        int d = 0;
        int p = 0;
        int ex = 0;
        int selfupd = 0;
        CESEnum_TmpReadScope readscope = CESEnum_TmpReadScope.All;
        int k = 0;
        // Each child of UserAuth is one rule. Its read scope adds a condition both to
        // whereDataPart (OR'ed across rules) and to its own select (AND'ed), and the selects are
        // combined with union all into sqlRcIds1.
        foreach (XmlElement e in root.ChildNodes)
        {
            v = Pubfunc.getNodeAttr(e, "u", 0);
            d = Pubfunc.getNodeAttr(e, "d", 0);
            p = Pubfunc.getNodeAttr(e, "prt", 0);
            ex = Pubfunc.getNodeAttr(e, "export", 0);
            selfupd = Pubfunc.getNodeAttr(e, "selfupd", 0);

            readscope = (CESEnum_TmpReadScope)Pubfunc.getNodeAttr(e, "readscope", 0);

            // Format arguments, in order: u, selfupd, userId, d, export, prt, lock, unlock, the
            // workflow flag from rtts.bWfProc, and the template id.
            addSqlRcIds = String.Format(sqlTmp, v, selfupd, userId, d, ex, p, Pubfunc.getNodeAttr(e, "lock", 0),
                Pubfunc.getNodeAttr(e, "unlock", 0), (rtts.bWfProc)?1:0, t.RtId);

            if (readscope == CESEnum_TmpReadScope.byData)
            {
                // The rule agent is created and initialised once, on the first byData rule, and
                // then reused.
                if (RA == null)
                {
                    RA = new cRuleAgent();
                    RA.Connect(m_oConnState, "", m_sLocalDbKey);
                    RA.InitForApp(t.RtId, userId, "", "",
                        "", null, null, true);
                }

                // byData rules add their own selects and conditions inside
                // GetWhereForAllrcIdByData_, and skip the common union at the end of the loop.
                GetWhereForAllrcIdByData_(addSqlRcIds, Pubfunc.getNodeAttr(e, "byFlds", ""),
                    userId, RA, Pubfunc.getNodeAttr(e, "expSpec", ""), ref sqlRcIds1, ref k, ref sqlRcIds);

                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                continue;
            }
            else if (readscope == CESEnum_TmpReadScope.All)
            {
                // All scope: the rule's select keeps every State 1 record of the template, and "
                // 1=1" in whereDataPart leaves the outer filter open.
                sqlRcIds = " 1=1";
                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
            }
            else if (readscope == CESEnum_TmpReadScope.sameDept)//相同部门下的
            {
                // The department and organisation scopes test the record's fillDept against the
                // user's own department or organisation views.
                sqlRcIds = " exists(select 1 from ES_v_User where deptId=fillDept and userId={0})";
                sqlRcIds = string.Format(sqlRcIds, userId);
                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                addSqlRcIds += " and " + sqlRcIds;
            }
            else if (readscope == CESEnum_TmpReadScope.sameOrg)//相同机构下的
            {
                sqlRcIds = " exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and b.orgid = c.orgid and c.deptId = fillDept and a.userId = {0})";
                sqlRcIds = string.Format(sqlRcIds, userId);
                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                addSqlRcIds += " and " + sqlRcIds;
            }
            else if (readscope == CESEnum_TmpReadScope.ownOrgAndSubDept)
            {
                // The path test is written per DBMS: N'' concatenation on mssql, fCONCAT on pg and
                // CONCAT elsewhere, with charindex renamed to position for moxing and to
                // fcharindex for vastb.
                if (m_oDba.DBMSType == DBMSTypes.mssql)
                {
                    sqlRcIds = " exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and (b.orgid = c.orgid or charindex(N'.' + CAST(b.orgid as varchar) + N'.', (select Path from ES_Dept where DeptId = c.deptId)) > 0) and c.deptId = fillDept and a.userId = {0})";
                }
                else if (m_oDba.DBMSType == DBMSTypes.pg)
                { 
                    sqlRcIds = " exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and (b.orgid = c.orgid or charindex(fCONCAT('.', CAST(b.orgid as varchar), '.'), (select Path from ES_Dept where DeptId = c.deptId)) > 0) and c.deptId = fillDept and a.userId = {0})";
                }
                else
                {
                    sqlRcIds = " exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and (b.orgid = c.orgid or charindex(CONCAT('.', CAST(b.orgid as varchar), '.'), (select Path from ES_Dept where DeptId = c.deptId)) > 0) and c.deptId = fillDept and a.userId = {0})";
                }
                
                if (m_oDba.DBMSType == DBMSTypes.moxing)
                {
                    sqlRcIds = sqlRcIds.Replace("charindex", "position");
                }
                else if (m_oDba.DBMSType == DBMSTypes.vastb)
                {
                    sqlRcIds = sqlRcIds.Replace("charindex", "fcharindex");
                }

                sqlRcIds = string.Format(sqlRcIds, userId);
                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                addSqlRcIds += " and " + sqlRcIds;
            }
            else if (readscope == CESEnum_TmpReadScope.servingDeptAndSubDept)
            {
                sqlRcIds = @" exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and b.deptId = fillDept union all select 1 from ES_Dept c where c.DeptId = fillDept and exists(select 1 from ES_v_UserRole_0 b  where b.UserId = {0} and c.Path like b.Path + N'%'))";

                if (m_oDba.DBMSType != DBMSTypes.mssql)
                {
                    sqlRcIds = @" exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and b.deptId = fillDept union all select 1 from ES_Dept c where c.DeptId = fillDept and exists(select 1 from ES_v_UserRole_0 b  where b.UserId = {0} and c.Path like CONCAT(b.Path, '%')))";
                }
                sqlRcIds = string.Format(sqlRcIds, userId);
                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                addSqlRcIds += " and " + sqlRcIds;
            }
            else if (readscope == CESEnum_TmpReadScope.servingDept)
            {
                sqlRcIds = " exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and b.deptId = fillDept)";
                sqlRcIds = string.Format(sqlRcIds, userId);
                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                addSqlRcIds += " and " + sqlRcIds;
            }
            else if (readscope == CESEnum_TmpReadScope.servingOrg)
            {
                sqlRcIds = " exists (select 1 from ES_v_UserRole_0 b, ES_v_DeptOrg_1 d, ES_v_DeptOrg_1 e where b.UserId = {0} and b.deptId = d.DeptId and d.orgId = e.orgId and e.deptId = fillDept)";
                sqlRcIds = string.Format(sqlRcIds, userId);
                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                addSqlRcIds += " and " + sqlRcIds;
            }
            else if (readscope == CESEnum_TmpReadScope.Self)
            {
                // The rule's select as it was before the fillUser condition is kept, so the extra
                // alternatives below can attach their own conditions to it.
                var addSqlRcIds2 = addSqlRcIds;

                sqlRcIds = " fillUser = {0}";
                sqlRcIds = string.Format(sqlRcIds, userId);
                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                addSqlRcIds += " and " + sqlRcIds;

                // partInProc adds, as a separate union branch, records where the user appears as
                // ComBy on a workitem; k counts that branch.
                if (Pubfunc.getNodeAttr(e, "partInProc", 0) == 1)
                {
                    //该用户本人经办过的单据
                    sqlRcIds = " exists (select 1 from ES_workItem a where a.rcId =ES_RepCase.rcId and a.ComBy = {0} and a.wiType <= 2)";
                    sqlRcIds = string.Format(sqlRcIds, userId);
                    Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                    Pubfunc.f_appItemToList(addSqlRcIds2 + " and " + sqlRcIds, ref addSqlRcIds, " union all ", false);
                    k++;
                }

                // fillBySub covers records filled by users that ES_v_UserMgr lists under this
                // user. The id list is inlined when the view can be read, "fillUser in (0)" is
                // used when the list is empty, and a correlated exists is used when reading fails.
                if (Pubfunc.getNodeAttr(e, "fillBySub", 0) == 1)
                {
                    ESUserRepo _m = new ESUserRepo();
                    _m.Connect(m_oDba);
                    BOTable bt = _m.SubTable("ES_v_UserMgr");
                    bt.ClearFilter();
                    bt.SetFilter("mgrId", userId);
                    if (bt.GetList(true, ""))
                    {
                        if (bt.RecordNum > 0)
                        {
                            string s = bt.LinkFldValue("UserId", "", ",");
                            sqlRcIds = "fillUser in (" + s + ")";
                        }
                        else
                        {
                            sqlRcIds = "fillUser in (0)";
                        }
                    }
                    else
                    {
                        sqlRcIds = " exists (select 1 from ES_v_UserMgr where mgrId = {0} and userId = fillUser)";
                        sqlRcIds = string.Format(sqlRcIds, userId);
                    }

                    Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                    Pubfunc.f_appItemToList(addSqlRcIds2 + " and " + sqlRcIds, ref addSqlRcIds, " union all ", false);
                    k++;
                }

            }
            else if (readscope == CESEnum_TmpReadScope.sameRole)
            {
                sqlRcIds = " exists (select 1 from ES_UserRole ur, ES_UserRole ur1 where ur1.UserId = fillUser and ur.RoleId = ur1.RoleId and ur.UserId = {0}) ";
                sqlRcIds = string.Format(sqlRcIds, userId);
                Pubfunc.f_appItemToList(sqlRcIds, ref whereDataPart, " or ", false);
                addSqlRcIds += " and " + sqlRcIds;
            }

            // Every non-byData rule adds its select here and increments k.
            Pubfunc.f_appItemToList(addSqlRcIds, ref sqlRcIds1, " union all ", false);
            k++;
        }

        // With several selects, rows are grouped by RcId and each flag takes its max, so the most
        // permissive rule wins. Example: one rule with u=1,d=0 and another with u=0,d=1 for the
        // same record give u=1,d=1. With one select, distinct is inserted after "select" at index
        // 6, which needs sqlRcIds1 to be non-empty.
        if (k > 1)
        {
            sqlRcIds1 = "select a.RcId,max(a.u) as u,max(a.d) as d,max(a.e) as e,max(a.p) as p,max(a.lock) as lock, max(a.unlock) as unlock,max(a.wfProc) as wfProc from (" + sqlRcIds1 + ") a group by a.RcId";
        }
        else
        {
            sqlRcIds1 = sqlRcIds1.Insert(6, " distinct ");
        }

        return sqlRcIds1;
    }

    /// <summary>
    /// For each "fieldId:type" entry in byFlds, appends baseSql narrowed by a field test to allSql
    /// with union all, increments count, and ORs the bare test into wherePart. Type 0 tests the
    /// field against the user's UserName, 1 against DeptFullName, 2 against the organisation of the
    /// user's department, and 3 against UserName of a user managed by userId. Type 4 tests
    /// ExcelServerRcId against a query that RA parses from spec. Example: "12:0" adds one branch
    /// testing field 12.
    /// </summary>
    private void GetWhereForAllrcIdByData_(string baseSql, string byFlds, int userId, cRuleAgent RA, string spec,
        ref string allSql, ref int count, ref string wherePart)
    {
        string sqlRcIds = baseSql;
        ESRtField f = null;
        string sql = "";
        CLDBCommon.cESParams argPara = new CLDBCommon.cESParams();
        string[] arrByFlds = byFlds.Split(',');

        int _p, _fId, _t;

        string _where = "";
        for (int i = 0; i < arrByFlds.Length; i++)
        {
            sqlRcIds = baseSql;
            _p = arrByFlds[i].IndexOf(':');
            // An entry without a colon makes Substring throw.
            _fId = int.Parse(arrByFlds[i].Substring(0, _p));
            _t = int.Parse(arrByFlds[i].Substring(_p + 1));


            if (_t != 4)
            {
                // Types 0-3 resolve the field in m_oRttsAll, which _GetRtts must have loaded.
                f = m_oRttsAll.FindFld(_fId);
                if (f == null)
                {
                    ThrowError(36200);
                }
            }

            switch (_t)
            {
                case 0:
                    sqlRcIds += " and exists (select 1 from {0} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.UserName and u.UserId={2})";
                    sqlRcIds = string.Format(sqlRcIds, f.DtName, f.RealName, userId);
                    Pubfunc.f_appItemToList(string.Format("exists (select 1 from {0} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.UserName and u.UserId={2})", f.DtName, f.RealName, userId), ref _where, " or ", false);

                    break;
                case 1:
                    sqlRcIds += " and exists (select 1 from {0} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.DeptFullName and u.UserId={2})";
                    sqlRcIds = string.Format(sqlRcIds, f.DtName, f.RealName, userId);
                    Pubfunc.f_appItemToList(string.Format("exists (select 1 from {0} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.DeptFullName and u.UserId={2})", f.DtName, f.RealName, userId), ref _where, " or ", false);

                    break;
                case 2:
                    sqlRcIds += " and exists (select 1 from {0} dt,ES_v_User u,ES_v_DeptOrg_1 d where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=d.OrgFullName and d.DeptId=u.DeptId and u.UserId={2})";
                    sqlRcIds = string.Format(sqlRcIds, f.DtName, f.RealName, userId);
                    Pubfunc.f_appItemToList(string.Format("exists (select 1 from {0} dt,ES_v_User u,ES_v_DeptOrg_1 d where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=d.OrgFullName and d.DeptId=u.DeptId and u.UserId={2})", f.DtName, f.RealName, userId), ref _where, " or ", false);

                    break;
                case 3:
                    sqlRcIds += " and exists (select 1 from {0} dt,ES_v_User u,ES_v_UserMgr m where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.UserName and u.UserId=m.UserId and m.MgrId={2})";
                    sqlRcIds = string.Format(sqlRcIds, f.DtName, f.RealName, userId);
                    Pubfunc.f_appItemToList(string.Format("exists (select 1 from {0} dt,ES_v_User u,ES_v_UserMgr m where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.UserName and u.UserId=m.UserId and m.MgrId={2})", f.DtName, f.RealName, userId), ref _where, " or ", false);

                    break;
                case 4:
                    // An empty spec with type 4 returns at once, leaving later entries unprocessed
                    // and wherePart unassigned.
                    if (spec == "")
                    {
                        return;
                    }
                    sql = "";
                    argPara.Clear();

                    // argPara is cleared first so that values from an earlier type-4 entry do not
                    // remain. Its values are bound into both texts with MakeSql.
                    RA.parseSpec_(spec, ref sql, ref argPara, false, false, true, null, Enum_RuleType.eRuleQry);

                    sqlRcIds += @" and exists (select 1 from ({0}) a where a.ExcelServerRcId=ES_RepCase.RcId)";
                    sqlRcIds = string.Format(sqlRcIds, sql);
                    sqlRcIds = SqlHelper.MakeSql(sqlRcIds, argPara, m_oConnState.dbmsType);
                    Pubfunc.f_appItemToList(SqlHelper.MakeSql(string.Format("exists (select 1 from ({0}) a where a.ExcelServerRcId=ES_RepCase.RcId)", sql), argPara, m_oConnState.dbmsType), ref _where, " or ", false);
                    break;
            }

            Pubfunc.f_appItemToList(sqlRcIds, ref allSql, " union all ", false);

            count++;
        }

        wherePart = _where;
    }

    private string _MarkGrpSql(ESRtTable t, int userId, string hiddenFlds, int withFlow, int tId, string filter="", ESRtTables rtts=null)
    {
        string flds = "";
        string orderBy = "";
        foreach (ESRtField fld in t.GrpFields)
        {
            if (!Pubfunc.f_itemExists(fld.Id.ToString(), hiddenFlds, ","))
            {
                Pubfunc.f_appItemToList(string.Format("tt.{0} as F{1}", fld.RealName, fld.Id), ref flds, ",", false);
                // Without a custom sort, the group column itself sets the order. With GrpSortFlds,
                // each //sort element names "dt.field"; the field is found by name or alias in
                // this table and added to both the select and the order, desc when desc="1".
                if (string.IsNullOrEmpty(fld.GrpSortFlds))
                {
                    Pubfunc.f_appItemToList(string.Format("F{0}", fld.Id), ref orderBy, ",", false);
                }
                else
                {
                    //自定义排序
                    m_oXml.LoadXml(fld.GrpSortFlds);
                    string srtDt, srtFld;          //排序自定义的数据表名称&字段名称
                    ESRtField fld2;

                    foreach (XmlElement n in m_oXml.DocumentElement.SelectNodes("//sort"))
                    {
                        string fldDef = n.GetAttribute("fld");

                        srtDt = fldDef.Split('.')[0];
                        srtFld = fldDef.Split('.')[1];
                        fld2 = t.Fields.FindByNameOrAlias(srtFld);
                        if (fld2 != null)
                        {
                            Pubfunc.f_appItemToList(string.Format("F{0}{1}", fld2.Id, (n.GetAttribute("desc") == "1") ? " desc" : ""), ref orderBy, ",", false);
                            Pubfunc.f_appItemToList(string.Format("tt.{0} as F{1}", fld2.RealName, fld2.Id), ref flds, ",", false);
                        }
                    }
                }
            }
        }

        if (string.IsNullOrEmpty(flds))
        {
            return "";
        }

        string fromPart = string.Format("{0} tt,ES_RepCase _rc", t.RefName);
        // The base source is the table's RefName joined to ES_RepCase (_rc) for this template.
        string wherePart = string.Format("tt.ExcelServerRcId=_rc.RcId and _rc.RtId='{0}'", t.RtId);

        string sql = "";
        switch (withFlow)
        {
            case -1:
                sql = @"select distinct {0} from {1} where {2}";
                sql = string.Format(sql, flds, fromPart, wherePart);
                if (!string.IsNullOrEmpty(orderBy))
                {
                    sql = sql + " order by " + orderBy;
                }
                break;
            case 0:
                //按用户权限获取主表的数据
                CESType_UserOption userOpt = null;
                // Permission path: m_oRtts is loaded without a user option, then the user's RcId
                // query is applied as in GetData. When a single condition is returned,
                // =ES_RepCase. is rewritten to =_rc..
                _GetRtts(rtts, t.RtId, userId, userOpt);

                string sqlRcId = "", whereDataPart = "";
                sqlRcId = GetWhereForAllrcIdByUser_(m_oRtts, t.Name, userId, ref whereDataPart);
                if (!string.IsNullOrEmpty(whereDataPart) && (!whereDataPart.Contains(" or ")))
                {
                    whereDataPart = whereDataPart.Replace("=ES_RepCase.", "=_rc.");
                    wherePart = wherePart + " and (" + whereDataPart + ")";
                }
                else
                {
                    fromPart += string.Format(",({0}) as {1}", sqlRcId, SqlHelper.AddSquareBrackets("#t_subQryRcId", DBMSType2));
                    Pubfunc.f_appItemToList(string.Format("_rc.RcId={0}.RcId", SqlHelper.AddSquareBrackets("#t_subQryRcId", DBMSType2)), ref wherePart, " and ", false);
                }

                sql = "select distinct {0} from {1} where {2}";
                sql = string.Format(sql, flds, fromPart, wherePart);
                if (!string.IsNullOrEmpty(orderBy))
                {
                    sql = sql + " order by " + orderBy;
                }
                break;
            case 1:
                //待办数据
                string fromPart1 = string.Format("{0} as tt, ES_WorkItem wi, ES_RepCase _rc", SqlHelper.AddSquareBrackets(t.Name + "_wi", dba.DBMSType));
                string wherePart1 = wherePart + " and wi.rcId=_rc.rcId and wi.tId={0} and ((wi.state={1} and wi.state1={2} and wi.comBy={3}) or (wi.state={1} and wi.state1={4} and wi.isFirst=1 and exists (select 1 from ES_Witodo a where a.wiId=wi.wiId and a.userId={3}))) and tt.ExcelServerWiId=wi.wiId";
                wherePart1 = string.Format(wherePart1, tId, 0, 1, userId, 0);

                string fromPart2 = string.Format("{0} as tt, ES_WorkItem wi, ES_RepCase _rc", t.RefName);
                string wherePart2 = wherePart + " and wi.rcId=_rc.rcId and wi.tId={0} and wi.state={1} and wi.state1<>{2} and tt.ExcelServerRcId=wi.rcId and exists (select 1 from ES_Witodo a where a.wiId=wi.wiId and a.userId={3})";
                wherePart2 = string.Format(wherePart2, tId, 0, 1, userId);

                // The halves are combined with union all and no distinct, and the order applies to
                // the combined result.
                sql = @"select {0} from {1} where {2} union all select {0} from {3} where {4}";
                sql = string.Format(sql, flds, fromPart1, wherePart1, fromPart2, wherePart2);
                if (!string.IsNullOrEmpty(orderBy))
                {
                    sql = sql + " order by " + orderBy;
                }
                break;
            case 2:
                //已办数据
                fromPart = string.Format("{0} as tt, ES_WorkItem wi, ES_RepCase _rc", SqlHelper.AddSquareBrackets(t.Name + "_wi", dba.DBMSType));
                wherePart = wherePart + " and wi.rcId=_rc.rcId and wi.tId={0} and wi.state={1} and tt.ExcelServerWiId=wi.wiId and wi.comBy={2}";
                wherePart = string.Format(wherePart, tId, 2, (int)userId);

                // filter is "from,to" for ComDate, with either side optional; for example, "A,B"
                // adds comDate>='A' and comDate<='B', with quotes doubled.
                if (!string.IsNullOrEmpty(filter))
                {
                    string[] arrDate = filter.Split(',');
                    if (arrDate.Length>0 && arrDate[0] != "")
                        wherePart += string.Format(" and wi.comDate>='{0}'", arrDate[0].Replace("'", "''"));
                    if (arrDate.Length > 1 && arrDate[1] != "")
                        wherePart += string.Format(" and wi.comDate<='{0}'", arrDate[1].Replace("'", "''"));
                }
                
                sql = string.Format(@"select distinct {0} from {1} where {2}", flds, fromPart, wherePart);
                if (!string.IsNullOrEmpty(orderBy))
                {
                    sql = sql + " order by " + orderBy;
                }
                break;
        }

        return sql;
    }

    /// <summary>
    /// Returns the group-tree rows, or null when the table has no grouping, no visible grouping
    /// field yields a query, or an error occurs; errors are stored through SetErr.
    /// </summary>
    public CLDBCommon.IESRecordset GetGrpTree(ESRtTable t, 
        int userId, int withFlow = 0, int tId = 0, string filter = "", ESRtTables rtts = null)
    {
        try
        {
            if (!t.HasGrp)
            {
                return null;
            }

            string hiddenFlds = t.HiddenFlds;
            string sql = _MarkGrpSql(t, userId, hiddenFlds, withFlow, tId, filter, rtts);
            if (string.IsNullOrEmpty(sql))
            {
                return null;
            }

            CLDBCommon.cESParams argPara = new CLDBCommon.cESParams();
            CLDBCommon.IESRecordset ret = m_oDba.CommitQuery(sql, argPara, "", false, true, false, false);

            return ret;
        }
        catch (Exception e)
        {
            SetErr("Error in cGetData.GetGrpTree: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 获取rcId的记录数据
    /// </summary>
    /// <param name="rcId"></param>
    /// <returns></returns>
    public CLDBCommon.IESRecordset GetRcData(string rcId)
    {
        // rcId is bound to the ? placeholder at index 0, and all ES_RepCase columns are returned.
        string sql = "select * from ES_RepCase where rcId=?";
        CLDBCommon.cESParams argPara = new CLDBCommon.cESParams();
        argPara.SetText(0, "rcId", rcId);

        CLDBCommon.IESRecordset rs = m_oDba.ExecQuery(sql, argPara);
        return rs;
    }

    /// <summary>
    /// wi记录的查询
    /// </summary>
    /// <param name="rcId"></param>
    /// <returns></returns>
    public CLDBCommon.IESRecordset GetWorkItemData(string rcId)
    {
        // Same pattern as GetRcData, returning all ES_WorkItem columns for the record.
        string sql = "select * from ES_WorkItem where rcId=?";
        CLDBCommon.cESParams argPara = new CLDBCommon.cESParams();
        argPara.SetText(0, "rcId", rcId);

        CLDBCommon.IESRecordset rs = m_oDba.ExecQuery(sql, argPara);
        return rs;
    }

    public string NoSearchTables = "";

}
