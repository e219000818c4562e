/*
 * Builds the next menu function number and the paged case lists shown for a menu. GetRepcases is
 * the entry point. It wraps the free-text filter in LIKE wildcards and hands off to GetRepcases_.
 * GetRepcases_ asks GetFldsInFormList for the column list, table aliases and search conditions,
 * which are collected field by field through ProcFldsInFormList, ProcSysValInFormList and the
 * ReplaceLikeCond overloads. It then assembles either a permission-filtered case query or a union
 * of the user's pending and handled work items, and fetches one page through SqlHelper. The SQL
 * fragments travel between these methods as ref strings that only grow by appending, so call order
 * decides the final text.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;
using System.Data;
using System.Text.RegularExpressions;

public class ESMbCore20:BOSet
{
    #region Declare

    /// <summary>
    /// Local database key handed to the connecting constructor and kept for the lifetime of the
    /// instance.
    /// </summary>
    private string m_sLocalDBKey;

    // 经常使用的对象的引用
    private MbFuncInfoRepository m_oMbFuncInfoRep;
    /// <summary>
    /// Both repositories are built from the constructor's connection state and stay null when the
    /// parameterless constructor is used.
    /// </summary>
    private MbInventoryListRepository m_oMbList;
    #endregion

    /// <summary>
    /// Leaves the object unconnected; RecommandNo and GetRepcases need the connection that the
    /// other constructor opens.
    /// </summary>
    public ESMbCore20() { }

    public ESMbCore20(CESTypeConnState st, string localDBKey)
        : this()
    {
        // Connect runs first so that m_oDba and m_oConnState are set before any query in this
        // class runs.
        this.Connect(st, "", "");

        m_sLocalDBKey = localDBKey;

        m_oMbFuncInfoRep = new MbFuncInfoRepository(st);
        m_oMbList = new MbInventoryListRepository(st);
    }


    /// <summary>
    /// 获取自动产生的菜单序号
    /// </summary>
    /// <returns></returns>
    public string RecommandNo()
    {
        // Default returned when the table is empty, when the largest number is null or empty, or
        // when it does not end in a digit.
        string no = "FN001";
        try
        {
            m_err.Reset();

            cESParams sps = new cESParams();

            // Only the largest existing FuncNo is read; the next number is derived from its
            // trailing digits and its prefix is kept.
            string sqlMaxNo = "select max(FuncNo) from ES_MbFunc";
            IESRecordset rs = this.m_oDba.ExecQuery(sqlMaxNo, sps);
            if (rs.eof)
            {
                return no;
            }
            string sMaxNo = rs.get_fieldsText(0, "");
            if (string.IsNullOrEmpty(sMaxNo))
            {
                return no;
            }
            // Walks back from the last character until a non-digit is found; iEndNo ends on that
            // character, or on -1 when every character is a digit. For "FN009" it stops at index
            // 1, the 'N'.
            int iEndNo = sMaxNo.Length - 1;
            int intNo;
            for (; iEndNo >= 0; iEndNo--)
            {
                if (!int.TryParse(sMaxNo.Substring(iEndNo, 1), out intNo))
                {
                    break;
                }
            }
            // The last character was not a digit, so there is no number to increment and the
            // default is returned.
            if (iEndNo >= sMaxNo.Length - 1)
            {
                return no;
            }
            // Trailing digit run, e.g. "009" from "FN009"; it is parsed and incremented to 10.
            string sMaxBrief = sMaxNo.Substring(iEndNo + 1);
            int.TryParse(sMaxBrief, out intNo);
            intNo += 1;
            // Keeps the old width with leading zeros but lets it grow on carry: "009" becomes
            // "010" (width 3), while "999" becomes "1000" (width 4), giving "FN1000".
            int maxLenth = Math.Max(sMaxBrief.Length, intNo.ToString().Length);
            sMaxBrief = intNo.ToString();
            sMaxBrief = sMaxBrief.PadLeft(maxLenth, '0');

            no = "";
            // When the whole value was digits, iEndNo is -1 and the prefix stays empty, so "123"
            // yields "124".
            if (iEndNo >= 0)
            {
                no = sMaxNo.Substring(0, iEndNo + 1);
            }

            no += sMaxBrief;
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            // Errors are recorded in m_err rather than thrown, and a number is still returned, so
            // callers must check the error object.
            m_err.SetError(comEx);
        }
        catch (Exception ex)
        {
            m_err.SetError(20903, ex.Message, "", CESEnum_ErrType.Customed);
        }

        return no;
    }

    /// <summary>
    /// 取得划定范围内的所有的回收站里案件信息
    /// </summary>
    /// <param name="rttabs">划定范围</param>
    /// <param name="page">传入的第一页指定为1</param>
    /// <param name="kMbPageSize"></param>
    /// <param name="filter"></param>
    /// <param name="showTodoWi"></param>
    /// <param name="rsSysFldNum">转出系统型字段数目</param>
    /// <param name="rowCount">转出数据集总行数</param>
    /// <param name="totalPage">总页数</param>
    /// <returns></returns>
    public IESRecordset GetRepcases(MbInventoryList oFormList,
        CESTypeConnState st,
        string rtId,
        ESRtTables rttabs,
        ref int page,
        string filter,
        bool showTodoWi,
        ref int rsSysFldNum,
        ref int totalPage,
        ref int rowCount,
        int kMbPageSize = 20, List<FilterModel> filterList = null)
    {
        // Pages are one-based; anything below 1 is treated as the first page.
        if (page < 1) page = 1;

        int rowCountAll = 0;	// 用于内部处理的数据行数(内部不分页，处理完毕返回时再取page对应的记录集传出)
        // The filter becomes %filter%. ProcSysValInFormList and ReplaceLikeCond receive it already
        // wrapped, and ProcFldsInFormList strips the percent signs again when it splits on spaces.
        string filterWithCharLike = filter;
        if (!string.IsNullOrEmpty(filterWithCharLike))
        {
            filterWithCharLike = "%" + filterWithCharLike + "%";
        }
        // A userId of 0 makes GetRepcases_ use the logged-in user. rowCountAll receives the total
        // row count across all pages, not just the fetched page.
        IESRecordset rs = GetRepcases_(oFormList, st, rtId, rttabs, page, kMbPageSize, filterWithCharLike, showTodoWi, ref rowCountAll, ref rsSysFldNum, 0, filterList);

        // On error, page, totalPage and rowCount are left as the caller passed them and null is
        // returned.
        if (ErrInfo.ErrNumber != 0) return null;

        // Ceiling division: 45 rows at 20 per page gives 2 + 1 = 3 pages, and 0 rows gives 0
        // pages. kMbPageSize must not be zero.
        int totalPages = rowCountAll / kMbPageSize + (rowCountAll % kMbPageSize > 0 ? 1 : 0);

        int pp = page;
        if (pp < 1) pp = 1;
        // Clamping happens after the fetch, so it only changes the page number reported back. With
        // no rows, totalPages is 0 and page is written back as 0.
        if (pp > totalPages) pp = totalPages;

        page = pp;
        totalPage = totalPages;
        rowCount = rowCountAll;


        return rs;

    }

    /// <summary>
    /// 取得用户所属的指定表结构范围内的传阅待办文件
    /// </summary>
    /// <param name="st"></param>
    /// <param name="rttabs">指定的表结构范围，如果为空，则取指定的角色相关的所有的表结构</param>
    /// <param name="pageBaseOne"></param>
    /// <param name="pageSize"></param>
    /// <param name="filter"></param>
    /// <param name="showTodoWi"></param>
    /// <param name="rsSysFldNum">转出系统型字段数目</param>
    /// <param name="rowCount">转出数据集总行数</param>
    /// <returns></returns>
    private IESRecordset GetRepcases_(MbInventoryList oFormList, CESTypeConnState st, string rtId, ESRtTables rttabs, int pageBaseOne, int pageSize, string filter, bool showTodoWi, ref int rowCount, ref int rsSysFldNum, int userId = 0, List<FilterModel> filterList = null)
    {
        try
        {
            m_err.Reset();

            //功能键设置
            rsSysFldNum = 6; //（原来是5个，但采购项目中使用自定义了一个功能键，所以改为6）

            int loginUserId = userId;
            // A non-zero userId replaces the logged-in user in the creator checks and the to-do
            // filters. GetRepcases always passes 0.
            if (loginUserId == 0)
            {
                loginUserId = m_oConnState.loginInfo.userId;
            }

            string rt = rtId;
            ESRtTables tabs = rttabs;

            // With no table structures there is nothing to query, so null is returned without
            // setting an error.
            if (tabs.Count == 0)
            {
                return null;
            }

            string sFlds = "";
            string sFrom = "";
            string sLike = "";
            string s_TNameAliases = "";
            string sDtFrom = "";
            string sDtWiFrom = "";
            string sJoin = "";
            string sRtfId_MbList = "";

            ESRtTable t = null;
            // Fills sFlds, sLike, s_TNameAliases, sDtFrom and sDtWiFrom from the menu definition;
            // t receives the table of the last field looked up.
            if (!GetFldsInFormList(oFormList, rtId, filter, showTodoWi, tabs, ref sFlds, ref sLike, ref s_TNameAliases, ref sDtFrom, ref sDtWiFrom, ref sRtfId_MbList, ref t, filterList))
            {
                return null;
            }

            sFrom = "ES_RepCase rep";

            string sWhere = "";
            // Outside to-do mode, only cases in state 1 are listed. In to-do mode the query joins
            // ES_WorkItem and keeps waiting work items whose wiType is at most 2.
            if (!showTodoWi)
            {
                sWhere = " rep.state = 1";
            }
            else
            {
                sFrom += ", ES_WorkItem wi";
                sWhere = " wi.rcId = rep.rcId";
                sWhere += " AND wi.state = " + CESEnum_wiState.wiState_Wait.ToString();
                sWhere += " AND wi.wiType <= 2";
            }

            // Each dtN alias is tied to the case through its system rcId column. In to-do mode it
            // is also tied to the work item through its system wiId column; those links go to
            // sJoin, which only the pending-work query sql1 uses.
            string s_tNames = s_TNameAliases;
            if (!string.IsNullOrEmpty(s_tNames))
            {
                List<string> tAs = s_tNames.Split(',').ToList();
                foreach (string as_ in tAs)
                {
                    Pubfunc.f_appItemToList(as_ + "." + DBPub.GetSysFldName(CESEnum_SysFld.sysRcId) + "=rep.rcId", ref sWhere, " AND ");
                    if (showTodoWi)
                    {
                        Pubfunc.f_appItemToList(as_ + "." + DBPub.GetSysFldName(CESEnum_SysFld.sysWiId) + "=wi.wiId", ref sJoin, " AND ");
                    }
                }
            }
            else
            {
                // With no aliases collected, the first table structure is used.
                t = tabs.Item(0);
            }

            //1:发文时指定的表单类型2:权限表中指定的权限。
            if (!string.IsNullOrEmpty(rt))
            {
                // rtId is embedded as a literal with its single quotes doubled.
                Pubfunc.f_appItemToList("rep.rtId='" + rt.Replace("'", "''") + "'", ref sWhere, " AND ");
            }
            //检索范围内所有表结构对应的过滤条件
            if (!string.IsNullOrEmpty(sLike))
            {
                // Search terms from all tables are ANDed onto the base conditions as one
                // parenthesised group, with the _replaceWi marker dropped.
                sWhere = sWhere + " AND " + sLike.Replace("_replaceWi", "");
            }

            // 过滤回收站的案件
            Pubfunc.f_appItemToList("rep.HidState=0", ref sWhere, " AND ");

            string sOrderBy = "";

            StringBuilder sbTmpl = new StringBuilder();
            bool singleTable = false;
            string perS_Col = "";
            string subQry = "";
            string tmpPerUseSql = "";
            string perFrom = "";
            string perWhere = "";

            // Case-list mode. Rows are limited by a permission subquery aliased #t, whose per-case
            // flags (u, d, wfProc) feed the action columns.
            if (!showTodoWi)
            {
                t = tabs.Item(0);

                string perUseSql = "";
                // For logWxMp logins that carry an openId, the permission set is simply the cases
                // of this rtId in state 1 with the same OpenId. For these, u, d, e and p are all 1
                // and lock and unlock are 0.
                if (m_oConnState.loginInfo.loginType == CESEnum_LoginType.logWxMp && m_oConnState.loginInfo.openId != null)
                {
                    perUseSql = "select RcId, 1 as u, 1 as d, 1 as e, 1 as p, 0 as lock, 0 as unlock from ES_RepCase where RtId = '" + (rt ?? "").Replace("'", "''") + "' and State = 1 AND OpenId = '" + m_oConnState.loginInfo.openId.Replace("'", "''") + "'";
                }
                else
                {
                    singleTable = t.Style == CESEnum_TabStyle.simple;

                    cGetData dbqry = new cGetData();
                    dbqry.Connect(st, "", "");

                    // Otherwise cGetData builds the per-user permission SQL. subQry receives a
                    // condition that, for single-table structures, may replace the full subquery
                    // when counting rows.
                    tmpPerUseSql = dbqry.GetWhereForAllrcIdByUser_(tabs, t.Name, st.loginInfo.userId, ref subQry, singleTable);
                    perUseSql = tmpPerUseSql;
                }

                // An empty permission query means the user can see nothing, so null is returned
                // without an error.
                if (string.IsNullOrEmpty(perUseSql))
                {
                    return null;
                }

                // _rcId and _wiId go straight into sFlds. The four action columns are kept apart
                // in sbTmpl because the single-table path places them only in the one-page
                // statement.
                sbTmpl.Append("rep.rcId as _rcId, ");
                sbTmpl.Append("rep.wiId as _wiId ");
                Pubfunc.f_appItemToList(sbTmpl.ToString(), ref sFlds, ",");

                sbTmpl.Clear();
                // _upd is 1 only with update permission, an empty wiId and lockState 0, 3 or 4.
                // _del also allows the filler to delete a case whose work item has IsFirst 2, and
                // requires lockDeleteState 0, 3 or 4. _undo needs a running work item filled by
                // the user.
                sbTmpl.Append(string.Format("case when {0}.u=1 and rep.wiId='' and rep.lockState in (0,3,4) then 1 else 0 end as _upd, ", SqlHelper.AddSquareBrackets("#t", st.dbmsType)));

                //删除权限，加上对发起人可以删除自己创建尚未启动的文件
                sbTmpl.Append(string.Format("case when {0}.d=1 and (rep.wiId='' or (rep.wiId<>'' and wi.IsFirst=2 and rep.lstFiller=" + loginUserId + ")) and rep.lockState in (0,3,4) and rep.lockDeleteState in (0,3,4) then 1 else 0 end as _del, "
                    , SqlHelper.AddSquareBrackets("#t", st.dbmsType)));

                //可以撤销：针对未结束流程 且 是我发起的
                sbTmpl.Append("case when rep.wiId<>'' and rep.lstfiller=" + loginUserId + " and rep.lockState in (0,3,4) then 1 else 0 end as _undo, ");

                //能否查看流程图：1，使用权限中有读取或修改权限，2，或者为审核结束，3：或者有参阅权限， 
                sbTmpl.Append(string.Format("{0}.wfProc as _canWatchWfProc", SqlHelper.AddSquareBrackets("#t", st.dbmsType)));

                // The LEFT JOIN on es_workItem is needed because the _del expression reads
                // wi.IsFirst; cases without a work item still appear.
                sFrom += " left join es_workItem wi on rep.wiId=wi.wiId";

                int fldNum = 0;
                // GetOrderBy may append sort columns to sFlds and reports their number in fldNum,
                // which is added to the system column count.
                sOrderBy = t.GetOrderBy("dt" + t.Id.ToString(), ref sFlds, ref fldNum);

                rsSysFldNum += fldNum;

                if (!string.IsNullOrEmpty(sOrderBy))
                {
                    sOrderBy += ",";

                    // The sort refers to alias dtN of the first table. That table is added to the
                    // FROM list and linked by rcId if no selected field has already brought it in.
                    if (!sDtFrom.Contains(t.RefName + " as dt" + t.Id.ToString()))
                    {
                        //把分枝子表结构连接到分枝表结构的调序页面中
                        Pubfunc.f_appItemToList(t.RefName + " as dt" + t.Id.ToString() + " ", ref sDtFrom, ",", true);
                        Pubfunc.f_appItemToList("dt" + t.Id.ToString() + "." + (DBPub.GetSysFldName(CESEnum_SysFld.sysRcId)) + "=rep.rcId", ref sWhere, " AND ", true);
                    }
                }

                // _rcId desc is always the last sort key, so ties fall back to the largest case
                // ids first.
                sOrderBy += " _rcId desc";


                //针对 IsListFld 字段的设置 ：设置IsListFld字段为false时，不再left join dtXX表
                if (sFrom.StartsWith("ES_RepCase rep"))
                {
                    string sFrmS1 = "";
                    var arrDtRef = sDtFrom.Split(',');
                    for (int i = 0; i < arrDtRef.Length; i++)
                    {
                        string sTmp = arrDtRef[i];
                        // Each FROM entry ends in "as dtN"; N is the table id used to look up the
                        // structure.
                        var mt = Regex.Match(sTmp.Trim(), "as dt(\\d+)$");
                        if (mt.Success)
                        {
                            int tabId = int.Parse(mt.Result("$1"));

                            ESRtTable tmpT = tabs.ItemById(tabId);
                            if (tmpT != null && tmpT.Style != CESEnum_TabStyle.simple)
                            {
                                string sCond = "dt" + tabId + "." + (DBPub.GetSysFldName(CESEnum_SysFld.sysRcId)) + "=rep.rcId";

                                sFrmS1 += " left join " + sTmp + " on " + sCond + " ";
                                Pubfunc.f_removeItemFromList(sCond, ref sWhere, " AND ");
                                Pubfunc.f_removeItemFromList(sTmp, ref sDtFrom, ",");
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(sFrmS1))
                    {
                        // The LEFT JOINs are inserted right after "ES_RepCase rep", before the
                        // work-item join. For a non-simple dt6, "ES_RepCase rep left join
                        // es_workItem wi ..." becomes "ES_RepCase rep left join X as dt6 on
                        // dt6.<rcId>=rep.rcId left join es_workItem wi ...".
                        sFrom = "ES_RepCase rep" + sFrmS1 + sFrom.Substring("ES_RepCase rep".Length);
                    }
                }

                if (!string.IsNullOrEmpty(sDtFrom))
                {
                    // The remaining simple tables stay as comma joins, linked through the WHERE
                    // conditions added earlier.
                    sFrom = sFrom + "," + sDtFrom;
                }




                // Simple structures get two forms of the query. perS_Col, perFrom and perWhere
                // make the full page statement joined to #t with the action columns. sFlds, sFrom
                // and sWhere stay without those columns and restrict rows by rcId only.
                if (singleTable)
                {
                    perS_Col = sFlds + "," + sbTmpl.ToString();

                    perFrom = sFrom + ",(" + tmpPerUseSql + ") as " + SqlHelper.AddSquareBrackets("#t", st.dbmsType);

                    perWhere = sWhere;
                    Pubfunc.f_appItemToList(string.Format("rep.RcId={0}.RcId", SqlHelper.AddSquareBrackets("#t", st.dbmsType)), ref perWhere, " and ");

                    // A subQry containing no " or " is used directly as a WHERE condition, after
                    // its ES_RepCase references are renamed to the rep alias.
                    if (!string.IsNullOrEmpty(subQry) && !subQry.Contains(" or "))
                    {
                        subQry = subQry.Replace("=ES_RepCase.", "=rep.");
                        sWhere = sWhere + " and (" + subQry + ")";
                    }
                    else
                    {
                        // Otherwise the permission SQL is reduced to an rcId list. The <<sql>>
                        // placeholder join on #onepagedt1 is removed, and when the SQL aggregates
                        // with max(a.u) its select list becomes a.RcId, keeping the text from "
                        // from (" onward.
                        string sRcIdQry = tmpPerUseSql;
                        sRcIdQry = sRcIdQry.Replace(string.Format(", (<<sql>>) as {0}", SqlHelper.AddSquareBrackets("#onepagedt1", st.dbmsType)), "");
                        sRcIdQry = sRcIdQry.Replace(string.Format("and ES_RepCase.RcId={0}._rcId", SqlHelper.AddSquareBrackets("#onepagedt1", st.dbmsType)), "");
                        if (sRcIdQry.Contains(",max(a.u)"))
                        {
                            int fromPos = sRcIdQry.IndexOf(" from (");
                            if (fromPos > 0)
                            {
                                sRcIdQry = "select a.RcId " + sRcIdQry.Substring(fromPos);
                            }
                        }
                        sFrom = sFrom + ",(" + sRcIdQry + ") as " + SqlHelper.AddSquareBrackets("#t_SubQryRcId", st.dbmsType);
                        Pubfunc.f_appItemToList(string.Format("rep.RcId={0}.RcId", SqlHelper.AddSquareBrackets("#t_SubQryRcId", st.dbmsType)), ref sWhere, " and ");
                    }
                }
                else
                {
                    // Multi-table structures join #t directly and carry the action columns in the
                    // main column list.
                    sFrom = sFrom + ",(" + perUseSql + ") AS " + SqlHelper.AddSquareBrackets("#t", st.dbmsType);
                    sWhere += string.Format(" AND rep.rcId={0}.rcId", SqlHelper.AddSquareBrackets("#t", st.dbmsType));
                    sFlds = sFlds + "," + sbTmpl.ToString();
                }
            }
            else
            {
                // To-do mode. The action columns are constant 0, so work-item rows never offer
                // edit, delete, undo or workflow viewing.
                sbTmpl.Append("wi.rcId as _rcId, ");
                sbTmpl.Append("wi.wiId as _wiId, ");
                sbTmpl.Append("0 as _upd, ");
                sbTmpl.Append("0 as _del, ");
                sbTmpl.Append("0 as _undo, ");
                sbTmpl.Append("0 as _canWatchWfProc");
                Pubfunc.f_appItemToList(sbTmpl.ToString(), ref sFlds, ",");
                //创建待我处理的sql
                string sql1 = "select " + sFlds + " from " + sFrom;
                if (!string.IsNullOrEmpty(sDtWiFrom))
                {
                    sql1 = sql1 + "," + sDtWiFrom;
                }
                sql1 = sql1 + " where " + sWhere.Replace("_replaceWi", "_wi");
                if (!string.IsNullOrEmpty(sJoin))
                {
                    sql1 = sql1 + " and " + sJoin;
                }
                sql1 = sql1 + " and wi.state1 = " + 1 + " and wi.ComBy = " + loginUserId.ToString();

                //把未处理的待办和已办 两种类型的数据都查出来 根据wiId进行排序
                string sql = "select " + sFlds + " from " + sFrom;
                if (!string.IsNullOrEmpty(sDtFrom))
                {
                    sql = sql + "," + sDtFrom;
                }
                sql = sql + " where " + sWhere.Replace("_replaceWi", "");
                sql = sql + " and wi.state1 <> " + 1;
                sql = sql + " and exists (select 1 from ES_WiTodo a where a.wiId = wi.wiId and a.userId = " + loginUserId.ToString() + ")";

                // Both halves are wrapped as derived table dt, read with select * and ordered by
                // _wiId descending.
                sOrderBy = " _wiId desc";

                sFlds = "*";
                sFrom = " ( (" + sql1 + ") union all (" + sql + ") ) as dt ";
                sWhere = "";
            }

            // Zero-based start page, passed to the paging helpers next to the one-based page
            // number.
            int startPage = 0; //第几页 0表示第一页

            IESRecordset rs = null;

            // perS_Col is set only on the single-table case-list path, which goes through
            // GetOnePageForLargeRc with the prepared one-page statement. Every other query uses
            // GetOnePage.
            if (!string.IsNullOrEmpty(perS_Col))
            {
                string s_OnePageSql = "select " + perS_Col + " from " + perFrom;
                if (perWhere != "")
                {
                    s_OnePageSql += " where " + perWhere;
                }
                s_OnePageSql += " order by " + sOrderBy;

                rs = SqlHelper.GetOnePageForLargeRc(m_oDba, pageSize, ref pageBaseOne, ref startPage, ref rowCount, sFlds, sFrom, sWhere, sOrderBy, null, false, st.dbMajorVersion, s_OnePageSql);
            }
            else
            {
                rs = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageBaseOne, ref startPage, ref rowCount, sFlds, sFrom, sWhere, sOrderBy, null, st.dbMajorVersion, false, false);
            }

            return rs;
        }
        catch (Exception ex)
        {
            // Any failure is recorded in ErrInfo and null is returned. This includes a non-numeric
            // field id in filterList or an unsupported system variable.
            ErrInfo.SetError(ex.Message, CESEnum_ErrType.Customed);
        }

        return null;
    }

    /// <summary>
    /// 将菜单中所有表单类型的表名以及表结构别名取出来，并将所有表单取出来的列名依次放好
    /// </summary>
    /// <param name="oFormList">菜单</param>
    /// <param name="sFlds">返回的列名</param>
    /// <param name="sLikeStr">按照分词输入进行模糊查询所需要 的like条件语句</param>
    /// <param name="sTNameAliases">表结构的表名和以“dt”+表结构的id构成的子表的别名</param>
    /// <param name="sDtFrom">子表名 组成的查询条件。例如，如果菜单中的表名有dataTable1和dataTable2，那么sDtFrom为dataTable1 as dt1,dataTable2 as dt2</param>
    /// <param name="sDtWiFrom">工作件子表名 组成的查询条件。例如，如果菜单中的表名有dataTable1和dataTable2，那么sDtWiFrom为dataTable1_wi as dt1,dataTable2_wi as dt2</param>
    /// <param name="sRtfId_MbList">所有表结构字段名</param>
    /// <returns></returns>
    private bool GetFldsInFormList(MbInventoryList oFormList,
        string rtId,
        string filter,
        bool showTodoWi,
        ESRtTables oTabs,
        ref string sFlds,
        ref string sLikeStr,
        ref string sTNameAliases,
        ref string sDtFrom,
        ref string sDtWiFrom,
        ref string sRtfId_MbList,
        ref ESRtTable oEsXlTable, System.Collections.Generic.List<FilterModel> filterList = null)
    {
        // Maps each supported system variable to its SELECT expression; the two arrays are paired
        // by index. SysFillDay uses convert style 120 on SQL Server 2000 and to_char otherwise.
        Hashtable hSysFld = new Hashtable();
        string[] arrSFldIndex = new string[] { "sysVar.SysRcDesc", "sysVar.SysFillTime", "sysVar.SysFillDay" };
        string[] arrSFldText;
        if (m_oDba.DBMSType != CLDBCommon.DBMSTypes.DBMSTYPE_SQLSERVER2000)
        {
            arrSFldText = new string[] { "rep.RcDesc as SysRcDesc ", "rep.FillDate as SysFillTime", "to_char(FillDate,'yyyy-MM-dd') as SysFillDay" };
        }
        else
        {
            arrSFldText = new string[] { "rep.RcDesc as SysRcDesc ", "rep.FillDate as SysFillTime", "convert(nvarchar(10), FillDate, 120) as SysFillDay" };
        }

        for (int i = 0; i <= arrSFldIndex.Length - 1; i++)
        {
            hSysFld.Add(arrSFldIndex[i], arrSFldText[i]);
        }

        // Adv menus take columns from ItemAdvs. sysVar.* entries become system columns, items
        // whose ShowType is Undefined become table fields, and all other items are skipped.
        if (oFormList.ShowType == Enum_MbInventoryShowType.Adv)
        {
            foreach (var item in oFormList.ItemAdvs)
            {
                if (item.SysVar.StartsWith("sysVar."))
                { // 系统变量
                    ProcSysValInFormList(filter, item.SysVar, ref hSysFld, ref sFlds, ref sLikeStr);
                }
                else if (item.ShowType == ShowTypeEnum.Undefined)
                {
                    ProcFldsInFormList(item.TabId, item.FldId, filter, showTodoWi, oTabs, ref sFlds, ref sLikeStr, ref sTNameAliases,
                        ref sDtFrom, ref sDtWiFrom, ref sRtfId_MbList, ref oEsXlTable, filterList);
                }
            }

            // Parentheses keep the OR-joined search terms grouped when GetRepcases_ ANDs them into
            // the WHERE clause.
            if (!string.IsNullOrEmpty(sLikeStr))
            {
                sLikeStr = "(" + sLikeStr + ")";
            }
            return true;
        }

        foreach (var item in oFormList.Items)
        {
            ProcFldsInFormList(item.TabId, item.FldId, filter, showTodoWi, oTabs, ref sFlds, ref sLikeStr, ref sTNameAliases,
                ref sDtFrom, ref sDtWiFrom, ref sRtfId_MbList, ref oEsXlTable, filterList);
        }

        // Title, icon and location fields are looked up in the first simple table. They are
        // skipped when no such table exists or when their id is not positive.
        var t = oTabs.FirstOrDefault(o => o.Style == CESEnum_TabStyle.simple);
        if (oFormList.TitleFldId > 0 && t != null)
        {
            ProcFldsInFormList(t.Id, oFormList.TitleFldId, filter, showTodoWi, oTabs, ref sFlds, ref sLikeStr, ref sTNameAliases,
                ref sDtFrom, ref sDtWiFrom, ref sRtfId_MbList, ref oEsXlTable, filterList);
        }
        if (oFormList.IconFldId > 0 && t != null)
        {
            ProcFldsInFormList(t.Id, oFormList.IconFldId, filter, showTodoWi, oTabs, ref sFlds, ref sLikeStr, ref sTNameAliases,
                ref sDtFrom, ref sDtWiFrom, ref sRtfId_MbList, ref oEsXlTable, filterList);
        }
        if (oFormList.LocFldId > 0 && t != null)
        {
            ProcFldsInFormList(t.Id, oFormList.LocFldId, filter, showTodoWi, oTabs, ref sFlds, ref sLikeStr, ref sTNameAliases,
                ref sDtFrom, ref sDtWiFrom, ref sRtfId_MbList, ref oEsXlTable, filterList);
        }

        if (!string.IsNullOrEmpty(sLikeStr))
        {
            sLikeStr = "(" + sLikeStr + ")";
        }

        return true;
    }

    private void ProcSysValInFormList(string filter, string sIndex, ref Hashtable hSysFld, ref string sFlds, ref string sLikeStr)
    {
        if (!hSysFld.ContainsKey(sIndex))
        {
            // Unsupported system variables throw, and GetRepcases_ turns the exception into an
            // error.
            throw new Exception(m_err.GetErrMsg("不支持的系统变量 @", sIndex));
        }
        Pubfunc.f_appItemToList(hSysFld[sIndex].ToString(), ref sFlds, ",");

        // Only SysRcDesc takes part in the free-text search, through a LIKE on rep.RcDesc that is
        // ORed into sLikeStr.
        if (!string.IsNullOrEmpty(filter) && sIndex == "sysVar.SysRcDesc")
        {
            string sLikeStr1 = SqlHelper.MakeFldLike("rep.RcDesc", filter, m_oConnState.dbmsType);
            if (!string.IsNullOrEmpty(sLikeStr1))
            {
                Pubfunc.f_appItemToList(sLikeStr1, ref sLikeStr, " OR ");
            }
        }
    }

    /// <summary>
    /// Adds one menu field: its column under alias F&lt;fldId&gt;, its table as dt&lt;tableId&gt;
    /// in sDtFrom (plus the _wi table in to-do mode), and that table's search conditions the first
    /// time its alias appears.
    /// </summary>
    private void ProcFldsInFormList(int tabId,
        int fldId,
        string filter,
        bool showTodoWi,
        ESRtTables oTabs,
        ref string sFlds,
        ref string sLikeStr,
        ref string sTNameAliases,
        ref string sDtFrom,
        ref string sDtWiFrom,
        ref string sRtfId_MbList,
        ref ESRtTable oEsXlTable, System.Collections.Generic.List<FilterModel> filterList)
    {
        string sIndex;
        ESRtField oFormEsXlFld = null;
        sIndex = "F" + fldId.ToString();
        FindFldById(oTabs, tabId, fldId, ref oEsXlTable, ref oFormEsXlFld);
        // Fields or tables that cannot be found are skipped silently; oEsXlTable is left null when
        // the table itself is not found.
        if (oFormEsXlFld == null || oEsXlTable == null)
        {
            return;
        }

        string tNameAlias = "dt" + oEsXlTable.Id.ToString();

        string thisSFld = GetFldPartInSql(tNameAlias, oFormEsXlFld.RealName, sIndex, oFormEsXlFld.SpecialBaseType);

        Pubfunc.f_appItemToList(thisSFld, ref sFlds, ",");

        Pubfunc.f_appItemToList(oEsXlTable.RefName + " as " + tNameAlias + " ", ref sDtFrom, ",");
        if (showTodoWi)
        {
            Pubfunc.f_appItemToList(oEsXlTable.Name + "_wi" + " as " + tNameAlias + " ", ref sDtWiFrom, ",");
        }

        // Search conditions cover all of a table's find fields, not just the field being added, so
        // they are built once per table.
        if (!Pubfunc.ItemExists(tNameAlias, sTNameAliases, ","))
        {

            //将检索条件和表结构字段作匹配
            if (!string.IsNullOrEmpty(filter))
            {
                // A filter containing double quotes loses all spaces and quotes, so %"ab cd"%
                // becomes %abcd% and is searched as a single word.
                if (filter.Contains("\""))
                {
                    filter = filter.Replace(" ", "").Replace("\"", "");
                }
                // Space-separated words are each wrapped as %word% and ORed, so a row that matches
                // any word in any table qualifies. Empty pieces from repeated spaces are ignored.
                if (filter.Contains(" "))
                {
                    List<string> filterList1 = filter.Trim('%').Split(' ').ToList();
                    foreach (string filter1 in filterList1)
                    {
                        if (filter1.Trim() != "")
                        {
                            Pubfunc.f_appItemToList(ReplaceLikeCond(oEsXlTable, "%" + filter1.Trim() + "%", tNameAlias), ref sLikeStr, " OR ");
                        }
                    }
                }
                else
                {
                    Pubfunc.f_appItemToList(ReplaceLikeCond(oEsXlTable, filter, tNameAlias), ref sLikeStr, " OR ");
                }
            }

            // Structured filters are ANDed onto the terms collected so far; only entries with a
            // non-blank fid count.
            if (filterList != null)
            {
                if (filterList.Where(o => !string.IsNullOrWhiteSpace(o.fid)).Count() > 0)
                {
                    Pubfunc.f_appItemToList(ReplaceLikeCond(oEsXlTable, filterList, tNameAlias), ref sLikeStr, " AND ");
                }
            }
        }

        // The alias is recorded after the check, so later fields of the same table skip the search
        // conditions. The field id, without its F prefix, goes to sRtfId_MbList.
        Pubfunc.f_appItemToList(tNameAlias, ref sTNameAliases, ",");
        Pubfunc.f_appItemToList(sIndex.Substring(1), ref sRtfId_MbList, ",");
    }

    private string ReplaceLikeCond(ESRtTable t,
        String keyword,
        String tabNameAlias)
    {
        // An empty keyword, or one that is empty after trimming, yields no condition.
        if (string.IsNullOrEmpty(keyword)) return "";

        string s = "";
        string kw = keyword;
        var isLike = true;
        // A leading = switches to exact comparison. Otherwise surrounding % signs are removed, and
        // a keyword entirely inside double quotes is kept as one phrase.
        if (kw.StartsWith("="))
        {
            isLike = false;
            kw = kw.Substring(1);
        }
        if (isLike)
        {
            kw = kw.Trim('%');
        }

        bool isFromWeixin = false;
        if (kw.StartsWith("\"") && kw.EndsWith("\""))
        {
            isFromWeixin = true;
            kw = kw.Trim('"');
        }
        kw = kw.Trim();
        if (string.IsNullOrEmpty(kw))
        {
            return "";
        }

        string[] arrKw = kw.Split(' ');
        if (isFromWeixin || arrKw.Length == 1)
        {
            if (isLike)
            {
                kw = "%" + kw + "%";
            }
            else
            {
                kw = "=" + kw;
            }
            s = _ReplaceLikeCond(t, kw, tabNameAlias);
        }
        else
        {
            // With several words, each is rewrapped and converted separately. In LIKE mode the
            // words are joined with and, so every word must match; in exact mode any word may
            // match. For example "%ab cd%" gives (cond(%ab%) and cond(%cd%)).
            for (int i = 0; i < arrKw.Length; i++)
            {
                string sKw1 = arrKw[i].Trim();
                if (!string.IsNullOrEmpty(sKw1))
                {
                    if (isLike)
                    {
                        sKw1 = "%" + sKw1 + "%";
                    }
                    else
                    {
                        sKw1 = "=" + sKw1;
                    }

                    if (isLike)
                    {
                        Pubfunc.f_appItemToList(_ReplaceLikeCond(t, sKw1, tabNameAlias), ref s, " and ");
                    }
                    else
                    {
                        Pubfunc.f_appItemToList(_ReplaceLikeCond(t, sKw1, tabNameAlias), ref s, " or ");
                    }
                }
            }
            if (!string.IsNullOrEmpty(s))
            {
                s = "(" + s + ")";
            }
        }

        return s;
    }

    private string _ReplaceLikeCond(ESRtTable t,
        String keyword,
        String tabNameAlias
                )
    {
        if (string.IsNullOrEmpty(keyword)) return "";

        cESParams sps = new cESParams();

        string sCol = "";
        string sLike = "";
        string sCondVar = "";
        int iCondInx = 0;
        string sKw = "";

        // Drops the first and last character, which turns %word% into word. The bare word decides
        // whether a date or numeric comparison is possible.
        sKw = keyword.Substring(1, keyword.Length - 2);
        bool isDate = Pubfunc.IsDate(sKw);
        bool isNum = Pubfunc.IsNumeric(sKw);

        foreach (ESRtField f in t.Fields)
        {
            // Each find field gets its own numbered placeholder <@COND_n>, bound in sps and
            // substituted by MakeSql. The conditions are ORed, so a match in any find field is
            // enough.
            if (f.IsFindFld)
            {
                iCondInx = iCondInx + 1;
                sCondVar = "<@COND_" + iCondInx.ToString() + ">";

                sCol = tabNameAlias + "." + (SqlHelper.AddSquareBrackets(f.Name, st.dbmsType));

                if (!string.IsNullOrEmpty(sLike))
                {
                    sLike += " or ";
                }

                // Date fields compare by equality when the word parses as a date, and numeric
                // fields when it is numeric. Every other case uses LIKE with the still-wrapped
                // keyword.
                if (f.BaseType == CESEnum_BaseType.esBaseTypeDate && isDate)
                {
                    sLike += string.Format("{0} = {1}", sCol, sCondVar);
                    DBHelper.SetCol(ref sps, sCondVar, sKw, ESDataTypes.ESDate, false);
                }
                else if (f.BaseType == CESEnum_BaseType.esBaseTypeNum && isNum)
                {
                    sLike += string.Format("{0} = {1}", sCol, sCondVar);
                    DBHelper.SetCol(ref sps, sCondVar, sKw, ESDataTypes.ESInt, false);
                }
                else
                {
                    // The SQL literal '''' is a single quote character, used as the LIKE escape
                    // character.
                    sLike += string.Format("{0} like {1} ESCAPE '''' ", sCol, sCondVar);
                    DBHelper.SetCol(ref sps, sCondVar, keyword, ESDataTypes.ESString, false);
                }
            }
        }

        // A table without find fields yields an empty string.
        if (!string.IsNullOrEmpty(sLike))
        {
            sLike = "(" + SqlHelper.MakeSql(sLike, sps, m_oConnState.dbmsType) + ")";
        }

        return sLike;
    }

    private string ReplaceLikeCond(ESRtTable t,
        List<FilterModel> filterList,
        String tabNameAlias)
    {
        cESParams sps = new cESParams();

        string sCol = "";
        string sLike = "";
        string sCondVar = "";
        int iCondInx = 0;
        foreach (var filter in filterList)
        {
            string sKw = filter.v;
            bool isDate = Pubfunc.IsDate(sKw);
            bool isNum = Pubfunc.IsNumeric(sKw);

            // fid must contain a dot. The part after the first dot is the field id and must be
            // numeric, otherwise Convert.ToInt32 throws; the part before the dot is not compared
            // with this table.
            if (string.IsNullOrWhiteSpace(filter.fid) || filter.fid.IndexOf('.') < 0)
            {
                continue;
            }
            var tf = t.Fields.FirstOrDefault(o => o.Id == Convert.ToInt32(filter.fid.Split('.')[1]));
            // Filters on fields that this table does not have, or that are not find fields, are
            // skipped.
            if (tf != null && tf.IsFindFld)
            {
                iCondInx = iCondInx + 1;
                sCondVar = "<@COND_" + iCondInx.ToString() + ">";

                sCol = tabNameAlias + "." + (SqlHelper.AddSquareBrackets(tf.Name, st.dbmsType));

                // Several filters that hit the same table are joined with or.
                if (!string.IsNullOrEmpty(sLike))
                {
                    sLike += " or ";
                }
                // op "like", in any case, searches %value%; op must not be null. Other operators
                // are limited to =, <>, !=, >, >=, < and <=, and anything else falls back to =, so
                // only these operator strings reach the SQL.
                if (filter.op.ToLower() == "like")
                {
                    sLike += string.Format("{0} like {1} ESCAPE '''' ", sCol, sCondVar);
                    DBHelper.SetCol(ref sps, sCondVar, "%" + filter.v + "%", ESDataTypes.ESString, false);
                }
                else
                {
                    string op = filter.op.Trim();
                    if (op != "=" && op != "<>" && op != "!=" && op != ">" && op != ">=" && op != "<" && op != "<=")
                    {
                        op = "=";
                    }
                    sLike += string.Format("{0} " + op + " {1}", sCol, sCondVar);
                    // The value is bound as a date or an integer only when the field type and the
                    // value agree; otherwise it is bound as a string.
                    if (tf.BaseType == CESEnum_BaseType.esBaseTypeDate && isDate)
                    {
                        DBHelper.SetCol(ref sps, sCondVar, sKw, ESDataTypes.ESDate, false);
                    }
                    else if (tf.BaseType == CESEnum_BaseType.esBaseTypeNum && isNum)
                    {
                        DBHelper.SetCol(ref sps, sCondVar, sKw, ESDataTypes.ESInt, false);
                    }
                    else
                    {
                        DBHelper.SetCol(ref sps, sCondVar, filter.v, ESDataTypes.ESString, false);
                    }
                }
            }
        }

        if (!string.IsNullOrEmpty(sLike))
        {
            sLike = "(" + SqlHelper.MakeSql(sLike, sps, m_oConnState.dbmsType) + ")";
        }

        return sLike;
    }

    private void FindFldById(ESRtTables tabs, int rttId, int rtfId, ref ESRtTable t, ref ESRtField f)
    {
        // Both outputs are cleared first, so a missing table also leaves the field null, which
        // ProcFldsInFormList checks.
        t = null;
        f = null;

        t = tabs.ItemById(rttId);
        if (t == null)
        {
            return;
        }
        f = t.Fields.ItemById(rtfId);
    }

    private string GetFldPartInSql(string tName,
        string fName,
        string fldAlias = "",
        CESEnum_SpecialBaseType specialBaseType = CESEnum_SpecialBaseType.str)
    {
        string s = "";
        // An empty table name gives a bare column without a table prefix.
        if (!string.IsNullOrEmpty(tName))
        {
            s = tName;
            s = SqlHelper.AddSquareBrackets(s, this.dba.DBMSType);
            s = s + ".";
        }
        s = s + SqlHelper.AddSquareBrackets(fName, this.dba.DBMSType);

        // Dates are formatted as yyyy/MM/dd (to_char, or convert style 111 on SQL Server 2000) and
        // times as HH24:mi:ss (style 108), so both arrive as text.
        if (specialBaseType == CESEnum_SpecialBaseType.date)
        {
            if (this.dba.DBMSType != CLDBCommon.DBMSTypes.DBMSTYPE_SQLSERVER2000)
            {
                s = string.Format("to_char({0},'yyyy/MM/dd')", s);
            }
            else
            {
                s = string.Format("Convert(varchar(12),{0},111)", s);
            }
        }
        else if (specialBaseType == CESEnum_SpecialBaseType.time)
        {
            if (this.dba.DBMSType != CLDBCommon.DBMSTypes.DBMSTYPE_SQLSERVER2000)
            {
                s = string.Format("to_char({0},'HH24:mi:ss')", s);
            }
            else
            {
                s = string.Format("Convert(varchar(12),{0},108)", s);
            }
        }

        // The alias is the F<fldId> name, which keeps column names distinct across tables.
        if (!string.IsNullOrEmpty(fldAlias))
        {
            s = s + " as " + fldAlias;
        }

        return s;
    }
    /// <summary>
    /// Empty override, as are GetBO_ and SetBO_: this class does no BOSet initialisation, loading
    /// or saving of its own.
    /// </summary>
    protected override void Init_()
    {
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
