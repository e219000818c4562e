using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using ESBasic;
using Newtonsoft.Json;
using System.Globalization;
using CLDBCommon;


public static class SqlHelper
{
    
    public static string MakeSql(string selectPart, string fromPart,
                                         string wherePart = "", string orderPart = "", bool reverseOrder=false,
                                 bool hasDistinct =false, int topNum= 0 , int offset=0,
                                 DBMSTypes dbms = DBMSTypes.dbmsMSSQLServer)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("select");
        if (hasDistinct)
            sb.Append(" distinct");

        if (topNum > 0)
        {
            switch (dbms)
            {
                case DBMSTypes.dbmsMSSQLServer:
                case DBMSTypes.dbmsOpenGauss:
                case DBMSTypes.dbmsDM:
                    sb.Append(" top " + topNum.ToString());
                    break;
            }
        }

        sb.Append(" ");
        sb.Append(selectPart);
        sb.Append(" from ");
        sb.Append(fromPart);

        if (wherePart != "")
        {
            sb.Append(" where ");
            sb.Append(wherePart);
        }

        if (orderPart != null && orderPart != "")
        {
            sb.Append(" order by ");
            if (reverseOrder)
                sb.Append(_ReverseOrder(orderPart));
            else
                sb.Append(orderPart);
        }

        if (topNum > 0)
        {
            if (dbms == DBMSTypes.dbmsMySQL)
                sb.Append(" limit " + topNum.ToString());
            else if (dbms == DBMSTypes.dbmsPostGreSQL)
                sb.Append(" limit " + offset.ToString() + "," + topNum.ToString());
        }

        return sb.ToString();
    }


    public static string GetSql_AddCond(string sql, string condSql)
    {
        if (string.IsNullOrEmpty(condSql))
            return sql;

        string sql1 = sql;
        int p = sql1.ToUpper().LastIndexOf(" WHERE ");
        if (p > 0)
        {
            string rest = sql1.Substring(p + " WHERE ".Length);
            int q = rest.ToUpper().IndexOf(" GROUP BY ");
            if (q < 0)
                q = rest.ToUpper().LastIndexOf(" ORDER BY ");
            if (q < 0)
                q = rest.Length;
            sql1 = sql1.Substring(0, p) + " WHERE (" + condSql + ") and (" + rest.Substring(0, q) + ")" + rest.Substring(q);
        }
        else
        {
            p = sql1.ToUpper().IndexOf(" GROUP BY ");
            if (p > 0)
            {
                sql1 = sql1.Substring(0, p) + " WHERE " + condSql + " GROUP BY " + sql1.Substring(p + " GROUP BY ".Length);
            }
            else
            {

                p = sql1.ToUpper().LastIndexOf(" ORDER BY ");
                if (p > 0)
                {
                    sql1 = sql1.Substring(0, p) + " WHERE " + condSql + " ORDER BY " + sql1.Substring(p + " ORDER BY ".Length);
                }
                else
                {
                    sql1 = sql1 + " WHERE " + condSql;
                }
            }
        }

        return sql1;
    }

    private static string _ReverseOrder(string orderBy)
    {
        StringBuilder sb = new StringBuilder();

        string[] split = orderBy.Split(',');
        for (int i = 0; i < split.Length; i++)
        {
            if (i > 0)
                sb.Append(",");

            if (Regex.Match(split[i], @"\s+desc\s*$", RegexOptions.IgnoreCase).Success)
                sb.Append(Regex.Replace(split[i], @"\s+desc\s*$", " <desc>", RegexOptions.IgnoreCase));
            else if (Regex.Match(split[i], @"\s+asc\s*$", RegexOptions.IgnoreCase).Success)
                sb.Append(Regex.Replace(split[i], @"\s+asc\s*$", " <asc>", RegexOptions.IgnoreCase));
            else
            {
                sb.Append(split[i]);
                sb.Append(" <asc>");
            }
        }

        return sb.ToString().Replace("<asc>", "desc").Replace("<desc>", "asc");

    }


    public static IESRecordset GetOnePage(IDBAccessor dba, int pageSize, ref int pageNo, ref int pageCount, ref int totalRecordCount, 
                                          string selectPart, string fromPart, string wherePart, 
                                          string orderPart, cESParams pars, int dbVer, bool hasDistinct=false,bool notUseOffset=false)
    {   
        //1. 分页取数
        IESRecordset rs;
        string sql = "";
        
        if (pageSize == 0)
        {
            sql = MakeSql(selectPart, fromPart, wherePart, orderPart,false,hasDistinct);
            rs = dba.CommitQuery(sql, pars, "", false, true, false, false);
            totalRecordCount = rs == null ? 0 : rs.rowCount;

            return rs;
        }
        string sql1 = MakeSql(selectPart, fromPart, wherePart,"",false,hasDistinct);
        if (hasDistinct)
        {
            sql1 = string.Format("select count(*) from ({0}) a", sql1);
        }
        else
        {
            sql1 = MakeSql("count(1)", fromPart, wherePart, "",false,hasDistinct);
        }
 

        //获取总记录数
        int recordCount = 0;
        rs = dba.CommitQuery(sql1, pars, "", false, false, true, false);
        if (rs.rowCount == 0)
            recordCount = 0;
        else
            recordCount = rs.get_fieldsInt(0);

        totalRecordCount = recordCount;
        

        //处理SQL
        List<string> sqlList = new List<string>();
        StringBuilder sb = new StringBuilder();

        if (recordCount <= pageSize)
        {
            sql = MakeSql(selectPart, fromPart, wherePart, orderPart, false,hasDistinct);
            sqlList.Add(sql);
            pageNo = 1;
            pageCount = recordCount == 0 ? 0 : 1;

        }
        else   //处理分页
        {
            int pCount = (int)Math.Ceiling((decimal)recordCount / (decimal)pageSize);
            pageCount = pCount;

            //mssql2008
            if (dba.DBMSType == DBMSTypes.dbmsMSSQLServer && dbVer >= 611 && !string.IsNullOrWhiteSpace(orderPart))
            {
                sql = MakeSql(selectPart, fromPart, wherePart, null, false, hasDistinct);
                orderPart = orderPart.Replace("dt.", "");
                sb.Remove(0, sb.Length);
                //mssql2012以后支持offset and fetch
                if (dbVer < 706 | notUseOffset)
                {
                    sb.Append("SELECT * FROM ");
                    sb.Append(string.Concat(" (SELECT ROW_NUMBER() OVER (ORDER BY ", orderPart, " ) _rowNum,* FROM "));
                    sb.Append(" (");
                    sb.Append(sql);
                    sb.Append(") a ");
                    sb.Append(" ) tmp_tbl_select");
                    sb.Append(string.Concat(" WHERE tmp_tbl_select._rowNum > ", ((pageNo - 1) * pageSize).ToString(), 
                                            " AND tmp_tbl_select._rowNum <= ", (pageSize * pageNo).ToString()));                
                }
                else
                {
                    sb.Append(string.Concat(sql, " ORDER BY ", orderPart));
                    sb.Append(string.Concat(" offset ", ((pageNo - 1) * pageSize).ToString(), " row fetch next ", pageSize.ToString(), " rows only"));
                }

                sqlList.Add(sb.ToString());
            }
            else  if (dba.DBMSType == DBMSTypes.dbmsPostGreSQL)
            {
                sql = MakeSql(selectPart, fromPart, wherePart, orderPart, false, hasDistinct, pageSize, (pageNo - 1) * pageSize, dba.DBMSType);
                sqlList.Add(sql);
            }
            else
            {
                bool revertOrder = false;
                if (orderPart != "")
                    revertOrder = pageNo >= (int)Math.Ceiling((decimal)pCount / (decimal)2);
                int tNum = 0;
                if (revertOrder)
                {
                    tNum = recordCount - (pageNo - 1) * pageSize;
                    if (tNum <= 0)
                    {
                        //如果当前页号超过最大页号，则与永远不得返回数据条件做And逻辑
                        tNum = 1;
                        if (!string.IsNullOrEmpty(wherePart))
                        {
                            wherePart = " and " + wherePart;
                        }

                        wherePart = "1<>1" + wherePart;
                    }
                    sql = MakeSql(selectPart, fromPart, wherePart, orderPart, true,hasDistinct, tNum,0,DBMSTypes.dbmsMSSQLServer);

                    sb.Remove(0, sb.Length);
                    if (dba.DBMSType != DBMSTypes.dbmsMSSQLServer)
                    {
                        sb.Append("select * from (select rownum as _rowNum, a.* from (");
                        sb.Append(sql);
                        sb.Append(") a) b");
                        sb.Append(" where _rowNum>" + (tNum - pageSize).ToString());
                        sb.Append(" order by _rowNum desc");
                        sql = sb.ToString();
                    }
                    else
                    {
                        sb.Append("select identity(int,1,1) as _rowNum, a.* into #qry from (");
                        sb.Append(sql);
                        sb.Append(") a");
                        sqlList.Add(sb.ToString());
                        sql = MakeSql("*", "#qry", "_rowNum>" + (tNum - pageSize).ToString(), "_rowNum desc");
                    }

                    sqlList.Add(sql);
                }
                else
                {
                    tNum = pageNo * pageSize;
                    sql = MakeSql(selectPart, fromPart, wherePart, orderPart, false, hasDistinct, tNum);

                    sb.Remove(0, sb.Length);
                    if (dba.DBMSType != DBMSTypes.dbmsMSSQLServer)
                    {
                        sb.Append("select * from (select rownum as _rowNum, a.* from (");
                        sb.Append(sql);
                        sb.Append(") a) b");
                        sb.Append(" where _rowNum>" + ((pageNo - 1) * pageSize).ToString ());
                        sb.Append(" order by _rowNum");
                        sql = sb.ToString();
                    }
                    else
                    {
                        sb.Append("select identity(int,1,1) as _rowNum, a.* into #qry from (");
                        sb.Append(sql);
                        sb.Append(") a");
                        sqlList.Add(sb.ToString());
                        sql = MakeSql("*", "#qry", "_rowNum>" + ((pageNo - 1) * pageSize).ToString(), "_rowNum");
                    }

                    sqlList.Add(sql);

                }
            }
        }

        //执行SQL
        if (sqlList.Count == 1)
        {
            rs = dba.CommitQuery(sqlList[0], pars, "", false, true, false, true);
        }
        else
        {
            for (int i = 0; i < sqlList.Count; i++)
            {
                sql = sqlList[i];

                sql = _Ask2ParaName(sql,pars);//转为参数名
                dba.MakeSql(ref sql, pars == null ? new cESParams() : pars);

                if (i == sqlList.Count - 1)
                    rs = dba.CommitQuery(sql, pars, "", false, true, false, true);
                else
                    dba.ExecSql(ref sql, pars);
            }
        }

        return rs;
    }

    public static IESRecordset GetOnePageForLargeRc(IDBAccessor dba, int pageSize, ref int pageNo, ref int pageCount, ref int totalRecordCount,
                                      string selectPart, string fromPart, string wherePart,
                                      string orderPart, cESParams pars, bool hasDistinct = false, int dbVer=0,string appendSql="")
    {
        //1. 分页取数
        IESRecordset rs;
        string sql = "";
        //作pegeNo==0的查询时必须写appendSql
        if (pageSize == 0)
        {
            sql = MakeSql(selectPart, fromPart, wherePart, string.IsNullOrEmpty(appendSql) ? orderPart : "", false, hasDistinct);
            sql = procAppendSql(sql, appendSql, dba, true,orderPart);
            rs = dba.CommitQuery(sql, pars, "", false, true, false, false);
            totalRecordCount = rs == null ? 0 : rs.rowCount;

            return rs;
        }
        string sql1 = MakeSql(selectPart, fromPart, wherePart, "", false, hasDistinct);
        if (hasDistinct)
        {
            sql1 = string.Format("select count(*) from ({0}) a", sql1);
        }
        else
        {
            sql1 = MakeSql("count(1)", fromPart, wherePart, "", false, hasDistinct);
        }


        //获取总记录数
        int recordCount = 0;
        rs = dba.CommitQuery(sql1, pars, "", false, false, true, false);
        if (rs.rowCount == 0)
            recordCount = 0;
        else
            recordCount = rs.get_fieldsInt(0);

        totalRecordCount = recordCount;


        //处理SQL
        List<string> sqlList = new List<string>();
        StringBuilder sb = new StringBuilder();
        bool noPaging = false; // 数据不足一页存在

        if (recordCount <= pageSize)
        {
            sql = MakeSql(selectPart, fromPart, wherePart, orderPart, false, hasDistinct,pageSize,0, dba.DBMSType);
            sqlList.Add(sql);
            pageNo = 1;
            pageCount = recordCount == 0 ? 0 : 1;
            noPaging = true;
        }
        else   //处理分页
        {
            int pCount = (int)Math.Ceiling((decimal)recordCount / (decimal)pageSize);
            int tNum = 0;
            pageCount = pCount;

            if (pageNo == 1)
            {
                tNum = pageSize;
                sql = MakeSql(selectPart, fromPart, wherePart, orderPart, false,hasDistinct, tNum, 0, dba.DBMSType);
                sqlList.Add(sql);
            }
            else if (pageNo >= pCount && orderPart != "")
            {
                if (pageNo > pCount)
                {
                    //超总页数,调成末页
                    pageNo = pCount;
                }
                tNum = recordCount - (pageNo - 1) * pageSize;
                if (dba.DBMSType == DBMSTypes.dbmsPostGreSQL)
                {
                    sql = MakeSql(selectPart, fromPart, wherePart, orderPart, false, hasDistinct, tNum, (pageNo - 1) * pageSize, dba.DBMSType);
                    sqlList.Add(sql);
                }
                else
                {
                    //溢出来的记录个数,需要用正常排序在内存中找到想要的记录集
                    sql = MakeSql(selectPart, fromPart, wherePart, orderPart, true, hasDistinct, tNum, 0, DBMSTypes.dbmsMSSQLServer);
                    sb.Remove(0, sb.Length);
                    sb.Append("select top " + pageSize.ToString() + " * from (");
                    sb.Append(sql);
                    sb.Append(") a");
                    sb.Append(" order by ");
                    sb.Append(orderPart.Replace("dt.", ""));
                    sqlList.Add(sb.ToString());
                }
            }
            else if (dba.DBMSType == DBMSTypes.dbmsMSSQLServer && dbVer >= 611 && !string.IsNullOrWhiteSpace(orderPart))
            {
                sql = MakeSql(selectPart, fromPart, wherePart, null, false, hasDistinct);
                sb.Remove(0, sb.Length);
                //mssql2012以下
                if (dbVer < 706)
                {
                    
                    sb.Append("SELECT * FROM ");
                    sb.Append(string.Concat(" (SELECT *,ROW_NUMBER() OVER (ORDER BY ", orderPart, " ) _rowNum FROM "));
                    sb.Append(" (");
                    sb.Append(sql);
                    sb.Append(") tbl_hasrownum_ ");
                    sb.Append(" ) tmp_tbl_select");
                    sb.Append(string.Concat(" WHERE tmp_tbl_select._rowNum > ", ((pageNo - 1) * pageSize).ToString(),
                                            " AND tmp_tbl_select._rowNum <= ", (pageSize * pageNo).ToString()));
                }
                else
                {
                    sb.Append(string.Concat(sql, " ORDER BY ", orderPart));
                    sb.Append(string.Concat(" offset ", ((pageNo - 1) * pageSize).ToString(), " row fetch next ", pageSize.ToString(), " rows only"));
                }

                sqlList.Add(sb.ToString());
            }
            else if (dba.DBMSType == DBMSTypes.dbmsPostGreSQL)
            {
                sql = MakeSql(selectPart, fromPart, wherePart, orderPart, false, hasDistinct, pageSize, (pageNo - 1) * pageSize, dba.DBMSType);
                sqlList.Add(sql);
            }
            else
            {
                bool revertOrder = false;
                if (orderPart != "")
                    revertOrder = pageNo >= (int)Math.Ceiling((decimal)pCount / (decimal)2);
                if (revertOrder)
                {
                    tNum = recordCount - (pageNo - 1) * pageSize;
                    sql = MakeSql(selectPart, fromPart, wherePart, orderPart, true, hasDistinct, tNum);

                    sb.Remove(0, sb.Length);
                    if (dba.DBMSType != DBMSTypes.dbmsMSSQLServer)
                    {
                        sb.Append("select top " + pageSize.ToString() + " * from (select rownum as _rowNum, a.* from (");
                        sb.Append(sql);
                        sb.Append(") a) b");
                        sb.Append(" where _rowNum>" + (tNum - pageSize).ToString());
                        sb.Append(" order by _rowNum desc");
                        sql = sb.ToString();
                    }
                    else
                    {
                        sb.Append("select identity(int,1,1) as _rowNum, a.* into #qry from (");
                        sb.Append(sql);
                        sb.Append(") a");
                        sqlList.Add(sb.ToString());

                        sql = MakeSql("top " + pageSize.ToString() + " *",
                            "#qry", "_rowNum>" + (tNum - pageSize).ToString(), "_rowNum desc");
                    }

                    sqlList.Add(sql);
                }
                else
                {
                    tNum = pageNo * pageSize;
                    sql = MakeSql(selectPart, fromPart, wherePart, orderPart, false,hasDistinct, tNum);

                    sb.Remove(0, sb.Length);
                    if (dba.DBMSType != DBMSTypes.dbmsMSSQLServer)
                    {
                        sb.Append("select top " + pageSize.ToString() + " * from (select rownum as _rowNum, a.* from (");
                        sb.Append(sql);
                        sb.Append(") a) b");
                        sb.Append(" where _rowNum>" + ((pageNo - 1) * pageSize).ToString());
                        sb.Append(" order by _rowNum");
                        sql = sb.ToString();
                    }
                    else
                    {
                        sb.Append("select identity(int,1,1) as _rowNum, a.* into #qry from (");
                        sb.Append(sql);
                        sb.Append(") a");
                        sqlList.Add(sb.ToString());
                        sql = MakeSql("top " + pageSize.ToString() + " *",
                            "#qry", "_rowNum>" + ((pageNo - 1) * pageSize).ToString(), "_rowNum");
                    }

                    sqlList.Add(sql);
                }
            }
        }

        //执行SQL
        if (sqlList.Count == 1)
        {
            sql = sqlList[0];
            sql = procAppendSql(sqlList[0], appendSql, dba, noPaging,orderPart);
            rs = dba.CommitQuery(sql, pars, "", false, true, false, true);
        }
        else
        {
            for (int i = 0; i < sqlList.Count; i++)
            {
                 sql = sqlList[i];


                sql = _Ask2ParaName(sql, pars);//转为参数名
                dba.MakeSql(ref sql, pars == null ? new cESParams() : pars);

                if (i == sqlList.Count - 1)
                {
                    sql = procAppendSql(sql, appendSql, dba, noPaging,orderPart);
                    rs = dba.CommitQuery(sql, pars, "", false, true, false, true);
                }
                else
                    dba.ExecSql(ref sql, pars);
            }
        }

        return rs;
    }


    private static string procAppendSql(string sql,string appendSql,IDBAccessor dba, bool noPage, string orderPart)
    {
        if (string.IsNullOrEmpty(appendSql))
            return sql;

        string sql1 = sql;

        if (noPage)
        {
            sql1 = appendSql;
            sql1 = sql1.Replace(", (<<sql>>) as " + SqlHelper.AddSquareBrackets("#onepagedt1", dba.DBMSType), "");
            sql1 = sql1.Replace(string.Format(" and ES_RepCase.RcId={0}._rcId",SqlHelper.AddSquareBrackets("#onepagedt1", dba.DBMSType) ),"");
        }
        else if (Regex.Matches(appendSql, "<<sql>>").Count <= 1)
        {
            sql1 = appendSql.Replace("<<sql>>", sql1);
        }
        else
        {
            int pos = sql.ToLower().IndexOf(" from ");
            int p2 = sql.ToLower().IndexOf("(select", 5);
            while (p2 > 0 && p2 < pos)
            {
                p2 = sql.ToLower().IndexOf("(select", pos + 6);
                pos = sql.ToLower().IndexOf(" from ", pos + 6);
            }

            string tempSql = "";
            string leftPart = sql.Substring(0, pos);
            bool hasUndelRcId = leftPart.IndexOf(string.Format("dt.{0} as {1}",
                AddSquareBrackets("ExcelServerRcId", dba.DBMSType), AddSquareBrackets("_rcId", dba.DBMSType))) > 0;
            bool hasRepRcId = leftPart.IndexOf(",rep.rcId as _rcId") > 0;

            tempSql = leftPart;
            string left = "";
            if (leftPart.StartsWith("select top "))
            {
                
                int p = leftPart.IndexOf(" ", "select top ".Length);
                left = leftPart.Substring(0, p);
            }
            else
            {
                left = "select";
            }

            string front = left + " " + (hasUndelRcId ? @"dt.{0} as {1}" : hasRepRcId ? "rep.rcId as _rcId" : "{1}");

            front = string.Format(front, AddSquareBrackets("ExcelServerRcId", dba.DBMSType), AddSquareBrackets("_rcId", dba.DBMSType));


            #region 分页取删除的记录准备
            //如果是删除报告每次分页取数，则需要将排序字段补上
            if (hasUndelRcId && !string.IsNullOrEmpty(orderPart))
            {
                var orders = orderPart.Split(',');
                foreach (var o in orders)
                {
                    string fld = o;
                    if (fld.ToLower().EndsWith(" asc"))
                    {
                        fld = fld.Remove(fld.Length - 4);
                    }
                    else if (fld.ToLower().EndsWith(" desc"))
                    {
                        fld = fld.Remove(fld.Length - 5);
                    }

                    fld = AddSquareBrackets(fld, dba.DBMSType);
                    if (!fld.Equals(SqlHelper.AddSquareBrackets("_rcid", dba.DBMSType), StringComparison.OrdinalIgnoreCase))
                    {
                        var split = tempSql.Split(new string[] { " as " + fld }, StringSplitOptions.RemoveEmptyEntries);

                        if (split.Length > 1)
                        {
                            var p = split[0].LastIndexOf(',');
                            if (!split[0].Contains(@"lockdeletestate"))
                            {
                                if (p < 0)
                                {
                                    p = split[0].LastIndexOf(' ');
                                }
                                if (p > 1)
                                {
                                    string proto = split[0].Substring(p + 1);
                                    if (string.CompareOrdinal(proto, "dt." + fld) != 0)
                                    {
                                        proto = proto + @" as " + fld;
                                        front += "," + proto;
                                    }
                                }
                            }
                            else
                            {
                                int delta = 1;
                                if (p < 0)
                                {
                                    p = split[0].LastIndexOf('(');
                                    delta = 0;
                                }
                                if (p > 1)
                                {
                                    string proto = split[0].Substring(p + delta);
                                    if (string.CompareOrdinal(proto, "dt." + fld) != 0)
                                    {
                                        proto = proto + @" as " + fld;
                                        front += "," + proto;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            #endregion


            if (dba.DBMSType == DBMSTypes.dbmsMSSQLServer)
            {
                front = front + " into " + AddSquareBrackets("#onpagedt_rc", dba.DBMSType) + " ";
                front = front + sql.Substring(pos);

                dba.ExecSql(ref front, null, "", false, 1, 0);

                sql1 = appendSql.Replace("(<<sql>>)", AddSquareBrackets("#onpagedt_rc", dba.DBMSType));
            }
            else
            {
                string insteaded = string.Format("({0} {1})", front, sql.Substring(pos));
                sql1 = appendSql.Replace("(<<sql>>)", insteaded);
            }
        }

        return sql1;
    }

    private static Regex r = new Regex(@"\d\d\d\d/\d{1,2}/\d{1,2} \d{1,2}:\d{1,2}:\d{1,2}", RegexOptions.IgnoreCase);

    private static string _ClearSelectPart(string s)
    {
        string[] split = s.Split(',');
        string item = "";
        string i = "";
        string r = "";
        int p = -1;
        for (int i1 = 0; i1 < split.Length; i1++)
        {
            item = split[i1].Trim();

            if (item.StartsWith("["))
                i = item;
            else
            {
                i = item;
                p = item.ToLower().IndexOf(" as ");
                if (p >= 0)
                {
                    i = item.Substring(p + 4);
                }
            }

            r = r + "," + i;
        }

        if (r == "")
            return "";

        return r.Substring(1);
    }

    /// <summary>
    /// 转成参数格式:<xxx>  (xxx是传入的cESParams对象的参数名)
    /// </summary>
    private static string _Ask2ParaName(string sql, cESParams pars)
    {
        string sql1 = sql;
        int i = 0;
        StringBuilder sb = new StringBuilder();
        int p = sql1.IndexOf('?');
        if (p < 0)
            return sql1;

        string paraName = "";
        while (p >= 0)
        {
            sb.Append(sql1.Substring(0, p));

            paraName = pars.get_name(i).Trim();
            if (paraName.Substring(0, 1) != "<")
                paraName = "<" + paraName + ">";

            sb.Append(paraName);

            sql1 = sql1.Substring(p+1);
            p = sql1.IndexOf('?');
            i++;

        }

        sb.Append(sql1);

        return sb.ToString();
    }


    public static string MakeSql(string sql, cESParams paras , DBMSTypes dbms = DBMSTypes.dbmsMSSQLServer,
                                 string dsName = "",bool inQuot=false,bool dsIsOracle=false)  //inQuot用于hub内部结果, dsIsOracle用于连接SQLServer过去的结果
    {
        if (paras.count == 0 && dbms == DBMSTypes.dbmsMSSQLServer)
            return sql;

        string srcString = sql;
        DateTimeFormatInfo dtfi=new DateTimeFormatInfo() ;
        dtfi.TimeSeparator=":"; 

        string pName = "";
        string pVal = "", pVal1 = "";
        for (int i = 0; i < paras.count; i++)
        {
            pName = paras.get_name(i);
            pVal = paras.get_ValText(0, i);
            if (paras.itemPlainText(i))
            {
                //原样输出
                pVal1 = paras.get_ValText(0, i);
                srcString = srcString.Replace(pName, pVal1);

                continue;
            }

            if (paras.itemDataType(i) == ESDataTypes.ES_Int)
            {
                pVal1 = paras.get_ValInt(0, i).ToString();
                srcString = srcString.Replace(pName, pVal1);

                continue;
            }

            if (paras.itemDataType(i) == ESDataTypes.ES_Double)
            {
                pVal1 = paras.get_ValDouble(0, i).ToString();
                srcString = srcString.Replace(pName, pVal1);

                continue;
            }

            if (paras.itemDataType(i) == ESDataTypes.ES_DateTime)
            {
                System.DateTime d = paras.get_ValDate(0, i);

                pVal1 = inQuot? "''''":"''";

                if (d <= new DateTime(1900,1,1) && d.Hour == 0 && d.Minute == 0 && d.Second == 0)
                {
                    srcString = srcString.Replace(pName, pVal1);
                    continue;
                }

                if (dbms == DBMSTypes.dbmsMSSQLServer)
                    pVal1 = string.Format("cast('{0}' as datetime)", d.ToString("yyyy-MM-dd HH:mm:ss", dtfi));

                if (dbms == DBMSTypes.dbmsDM || dbms == DBMSTypes.dbmsOpenGauss)
                {
                    pVal1 = inQuot ? "to_date(''{0}'',''yyyy/mm/dd hh24:mi:ss'')" : "to_date('{0}','yyyy/mm/dd hh24:mi:ss')";
                    pVal1 = string.Format(pVal1, d.ToString("yyyy-MM-dd HH:mm:ss", dtfi));
                }
                if (dbms == DBMSTypes.dbmsPostGreSQL)
                {
                    pVal1 = inQuot ? "TO_TIMESTAMP(''{0}'',''yyyy/mm/dd hh24:mi:ss'')" : "TO_TIMESTAMP('{0}','yyyy/mm/dd hh24:mi:ss')";
                    pVal1 = string.Format(pVal1,
                    d.ToString("yyyy-MM-dd HH:mm:ss", dtfi));
                }

                if(dsIsOracle)
                    pVal1 = string.Format("to_date('{0}','yyyy/mm/dd hh24:mi:ss')",
                        d.ToString("yyyy-MM-dd HH:mm:ss", dtfi));

                srcString = srcString.Replace(pName, pVal1);
                continue;
            }

            //char,string
            pVal1 = inQuot ? "''''" : "''";
            if (!string.IsNullOrEmpty(pVal))
            {
                pVal1 = (dbms == DBMSTypes.dbmsMSSQLServer  ? "N" : "")
                    + (inQuot ? "''" : "'") +
                    (inQuot ? _insteadQuotes(_insteadQuotes(pVal)) : _insteadQuotes(pVal)) + (inQuot ? "''" : "'");
            }
            srcString = srcString.Replace(pName, pVal1);
        }

        if (dsIsOracle)
        {
            srcString = _insteadQuotes(srcString);

            srcString = string.Format("select * from openquery({0},'{1}')", dsName, srcString);
        }

        return srcString;
    }

    //用两个留号替换一个留号
    internal static string _insteadQuotes(string s)
    {
        return s.Replace("'", "''");
    }

    public static IESRecordset getPageData(IDBAccessor dba, string sql, int pageSize, int pageNo,
                                               ref int rowCount, int dbVersion,bool notLogLastActTime = false,
                                        bool notUseOffset = false, cESParams arrW=null)
    {
        IESRecordset rs = null;
        if (pageSize == 0)
        {
            //全部取
            rs = dba.CommitQuery(sql, arrW, "", false, true,false,!notLogLastActTime);
            rowCount = rs.rowCount;
            return rs;
        }

        //分页取
        string wherePart = "";
        string fromPart = "";
        string selectPart = "";
        string orderPart = "";
        int pageCount = 0;//out参数,不用赋值
        bool hasDistinct = false;


        _decomposeSql(sql, ref selectPart, ref fromPart, ref wherePart, ref orderPart, ref hasDistinct);
        rs = SqlHelper.GetOnePage(dba, pageSize, ref pageNo, ref pageCount, ref rowCount, selectPart, fromPart, wherePart, orderPart,
                                   arrW, dbVersion, hasDistinct, notUseOffset);

        return rs;
    }

    //分解SQL语句为4个部分:选择,起始,条件,排序.调用此函数之前必须保证:sql不为空,且以"select "开头.
    //注意:输出参数可以为"",但不能为空,因为是字符串类型
    private static void _decomposeSql(string sql, ref string selectPart, ref string fromPart,
                                      ref string wherePart, ref string orderPart, ref bool hasDistinct)
    {
        //为了防止在遍历时sql被修改,所以要一个临时变量
        string tempS = sql;

        int pos = tempS.IndexOf(" order by ", StringComparison.OrdinalIgnoreCase);
        if (pos >= 0)
        {
            orderPart = tempS.Substring(pos + " order by ".Length);
            tempS = tempS.Substring(0, pos);
        }

        pos = tempS.IndexOf(" where ", StringComparison.OrdinalIgnoreCase);
        if (pos >= 0)
        {
            wherePart = tempS.Substring(pos + " where ".Length);
            tempS = tempS.Substring(0, pos);
        }

        pos = tempS.IndexOf(" from ", StringComparison.OrdinalIgnoreCase);//避免with nolock都没有 ,一定有from
        if (pos >= 0)
        {
            fromPart = tempS.Substring(pos + " from ".Length);
            tempS = tempS.Substring(0, pos);
        }

        pos = tempS.IndexOf(" distinct ", StringComparison.OrdinalIgnoreCase);
        if (pos >= 0)
        {
            hasDistinct = true;
            selectPart = tempS.Substring("select distinct ".Length);
        }
        else
        {
            hasDistinct = false;
            selectPart = tempS.Substring("select ".Length);
        }
    }

    public static string AddSquareBrackets(string list, char splitChar,DBMSTypes dbms)
    {
        if (string.IsNullOrEmpty(list))
            return "";

        string all = "";
        string[] split = list.Split(splitChar);
        foreach (string s in split)
        {
            Pubfunc.f_appItemToList(AddSquareBrackets(s,dbms), ref all,",");
        }

        return all;
    }

    public static string AddSquareBrackets(string word, DBMSTypes dbms)
    {
        if (string.IsNullOrEmpty(word))
            return "";

        if (WithBrackets(word))
        {
            word = word.Substring(1, word.Length - 2);
        }
        string wordPlus = word;
        switch (dbms)
        {
            case DBMSTypes.dbmsMSSQLServer:
            case DBMSTypes.dbmsMySQL:
                if (!word.StartsWith("["))
                    wordPlus = "[" + word + "]";
                break;
            default:
                if (!word.StartsWith("\""))
                    wordPlus = "\"" + word + "\"";
                break;
        }
        return wordPlus;
    }

    public static char RightSquareBrackets(DBMSTypes dbms)
    {
        switch (dbms)
        {
            case DBMSTypes.dbmsMSSQLServer:
            case DBMSTypes.dbmsMySQL:
                return ']';
            default:
                return '"';
        }
    }

    public static char LeftSquareBrackets(DBMSTypes dbms)
    {
        switch (dbms)
        {
            case DBMSTypes.dbmsMSSQLServer:
            case DBMSTypes.dbmsMySQL:
                return '[';
            default:
                return '"';
        }
    }

    private static bool WithBrackets(string word)
    {
        return word.StartsWith("[") && word.EndsWith("]") ||
               word.StartsWith("\"") && word.EndsWith("\"");
    }

    public static bool WithBrackets(string word, DBMSTypes dbms)
    {
        switch (dbms)
        {
            case DBMSTypes.dbmsMSSQLServer:
                return word.StartsWith("[") && word.EndsWith("]");
            default:
                return word.StartsWith("\"") && word.EndsWith("\"");
        }
    }

    public static string RemoveBrackets(string word, DBMSTypes dbms)
    {
        if (WithBrackets(word))
        {
            return word.Substring(1, word.Length - 2);
        }
        return word;
    }

    //对于带条件的sql，追加execute immediate
    internal static string AddExecuteImmediate(string sql)
    {
        if (!sql.EndsWith(";"))
        {
            sql = sql + ";";
        }
        return "execute immediate '"+_insteadQuotes(sql)+"';";
    }

    public static string DBNameSepTName(DBMSTypes dbms)
    {
        switch (dbms)
        {
            case DBMSTypes.dbmsMSSQLServer:
                return "..";
            default:
                return ".";
        }
    }

        
    
    internal static string Cond2WhereExpr(CESType_DataFilterCondItem  condItem,ref cESParams arrW,
                                          string lineOp, DateTime currentDate, DBMSTypes dbms)
    {
        //1. 预设置
        string sb = "";
        //2. 字段全名
        string col = "";

        if (!string.IsNullOrEmpty(condItem.TName))
            col = AddSquareBrackets(condItem.TName, dbms) + ".";
        
        col += AddSquareBrackets( condItem.FName,dbms);


        //3. 日期实值型
        if (condItem.BaseType == CESEnum_BaseType.esBaseTypeDate && condItem.DateValueType != CesEnum_FilterDateType.CesNoDate)
        {
            _DateValue(col, condItem.op, condItem.DateValueType, ref arrW, ref sb,currentDate); 

            return sb;
        }


        CESEnum_BaseType valType = condItem.BaseType;
        string v = condItem.v;
        string v1 = condItem.v1;
        string op = condItem.op;
        int cNum = arrW.count;

        string pName = "";
        string pName1 = "";

        if(condItem.BaseType == CESEnum_BaseType.esBaseTypeDate && condItem.DateValueType == CesEnum_FilterDateType.CesNoDate
            && condItem.op != "between")
        {
            //判断日期是否有效
            DateTime dt;
            var datestr = v.Replace("\"", "");
            if (!DateTime.TryParse(datestr, out dt)) {
                v = !string.IsNullOrEmpty(v1) ? v1 : "";
            }
                
        }

        switch (op)
        {
            case "between":
                col = _AddIsNull(valType, col, dbms);
                cNum += 2;
                pName = "<@COND_" + (cNum - 1).ToString() + ">";
                pName1 = "<@COND_" + (cNum).ToString() + ">";            
                sb = col + " >= " + pName + " and " + col + " <= " + pName1;
                DBHelper.SetCol(ref arrW, pName, v,
                    DBHelper.BaseType2DataType(valType), false);
                DBHelper.SetCol(ref arrW, pName1, v1,
                    DBHelper.BaseType2DataType(valType), false);
                break;
            case "is not null":
                if (valType == CESEnum_BaseType.esBaseTypeString)
                    sb = col + " is not null and "+col+" <> ''";
                else
                    sb = col + " is not null";
                break;

            case "is null":
                if (valType == CESEnum_BaseType.esBaseTypeString)
                    sb = string.Format("({0} is null or {0} = '')", col, col);
                else
                    sb = " " + col + " is null";
                break;
                
            case "like":
            case "<>":
            case "<=":
            case ">=":
            case "<":
            case "=":
            case ">":
                col = _AddIsNull(valType, col, dbms);
                cNum++;
                pName = "<@COND_" + (cNum).ToString() + ">";
                if (v == "")
                {
                    sb = col + " " + op + " " + pName;

                    if (op == "like")//自动变成模糊运算符
                        v = _likeValue(v);
                    DBHelper.SetCol(ref arrW, pName, v,
                        DBHelper.ConvertExpType2DataType(valType),false,op);
                    break;
                }

                if (v.StartsWith("\"") && v.EndsWith("\""))
                {
                    v = v.Substring(1, v.Length - 2);
                    sb = col + " " + op + " " + pName;

                    if (op == "like")//自动变成模糊运算符
                        v = _likeValue(v);
                    DBHelper.SetCol(ref arrW, pName, v,
                        DBHelper.ConvertExpType2DataType(valType),false,op);
                    break;
                }
                
                string[] v2m;
                Match tm = r.Match(v);
                if (v.IndexOf("|*1+|-0|") >= 0 || tm.Success)
                    v2m = v.Split(new string[]{"|*1+|-0|"},StringSplitOptions.None);
                else
                    v2m = v.Split(' ');
                
                string subPart = "";
                if (v2m.Length > 1)
                    sb = sb + "(";

                for (int i = 0; i < v2m.Length; i++)
                {

                    subPart = v2m[i];
                    if (op == "like")//自动变成模糊运算符
                        subPart = _likeValue(subPart);
                    pName = "<@COND_" + (cNum + i).ToString() + ">";
                    if (i > 0)
                        sb = sb + lineOp;
                    sb = sb + col + " " + op + " " + pName;

                    DBHelper.SetCol(ref arrW, pName, subPart,
                        DBHelper.ConvertExpType2DataType(valType),false,op);
                }
                if (v2m.Length > 1)
                    sb = sb + ")";


                break;

            case "repeat":
                if (string.IsNullOrEmpty(condItem.TRealName))
                {
                    break;
                }
                string sqltemplet;
                if (valType == CESEnum_BaseType.esBaseTypeString)
                {
                    sqltemplet = "{1}.{2} is not null and {1}.{2} <> ''";
                }
                else
                {
                    sqltemplet = "{1}.{2} is not null";
                }
                sqltemplet = "exists (select 1 from {0} {1} where " + sqltemplet + " and {3}.{2}={1}.{2} group by {1}.{2} having count({1}.{2}) > 1)";
                sb = string.Format(sqltemplet, AddSquareBrackets(condItem.TRealName, dbms), "t_repeat", AddSquareBrackets(condItem.FName, dbms),
                    AddSquareBrackets(condItem.TName, dbms));
                break;
            case "in":
                col = _AddIsNull(valType, col, dbms);
                v = mkInSql(v, condItem.BaseType);
                if(v != "()")
                {
                    cNum++;
                    pName = "<@COND_" + (cNum).ToString() + ">";
                    sb = col + " " + op + " " + pName;

                    DBHelper.SetCol(ref arrW, pName, v, ESDataTypes.ES_String,false,"in",true);
                }

                break;
        }
        
        return sb;
    }

    /// <summary>
    /// 将例如'aa','bb'格式转化为json数组格式["aa","bb"]，且对单引号进行处理
    /// </summary>
    /// <param name="v"></param>
    /// <returns></returns>
    private static string mkInSql(string v, CESEnum_BaseType type)
    {
        var vv = v.Trim(' ', '(', ')');
        bool isNum = (type == CESEnum_BaseType.esBaseTypeNum);
        List<string> tt = new List<string>();
        
        StringBuilder vvv = new StringBuilder();
        bool inString = false;
        for(var i=0;i<vv.Length;++i)
        {
            vvv.Append(vv[i]);
            
            if (vv[i] == '\'')
            {
                if (!inString)
                {
                    inString = true;
                }
                else
                {
                    if (i != vv.Length - 1 && vv[i + 1] == '\'')
                    {
                        //转义
                        vvv[vvv.Length - 1] = '\\';//转成反斜杠
                        vvv.Append('\'');
                        ++i;//跳过下一个
                    }
                    else
                    {
                        inString = false;
                    }
                }
            }
        }

        try
        {
            tt = JsonConvert.DeserializeObject<List<string>>("["+vvv.ToString()+"]");
        }
        catch
        {
            //说明不是标准式json格式，可能没有转义单引号,采用老式方式
            foreach (var ss in vv.Split(','))
            {
                var s = ss.Trim(); 
                if (!string.IsNullOrEmpty(s))
                {
                    if (s.StartsWith("'"))
                        s = s.Substring(1);
                    if (s.EndsWith("'"))
                        s = s.Substring(0, s.Length - 1);
                    s = s.Replace("''", "'");
                }

                if (!tt.Contains(s))
                {
                    tt.Add(s);
                }
            }
        }
        if (isNum)
        {
            return string.Format("({0})", string.Join(",", tt.Where(t =>Pubfunc.IsNumeric(t)
                && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _))));//去掉非数字
        }
        else
        {
            return string.Format("({0})", string.Join(",", tt.Select(t => "'" + _insteadQuotes(t) + "'")));
        }
    }


    private static void _DateValue(string fName, string op, CesEnum_FilterDateType dateType, ref cESParams arrW, ref string col
        , DateTime currentDate)
    {
        DateTime t = currentDate;
        //时间起始值
        DateTime v = t;
        //时间终止值
        DateTime v1 = t;

        switch (dateType)
        {
            case CesEnum_FilterDateType.CesToday:
                v = t;
                v1 = v.AddDays(1);
                break;

            case CesEnum_FilterDateType.CesYesterday:
                v1 = t;
                v = v1.AddDays(-1);
                break;

            case CesEnum_FilterDateType.CesWeek:
                v = t.AddDays((double)(1 - (t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek)));
                v1 = v.AddDays(7);
                break;

            case CesEnum_FilterDateType.CesMonth:
                v = new DateTime(t.Year, t.Month, 1);
                v1 = v.AddMonths(1);
                break;

            case CesEnum_FilterDateType.CesQuarter:
                int q = (t.Month - 1) / 3;
                v = new DateTime(t.Year, q * 3 + 1, 1);
                v1 = v.AddMonths(3);
                break;

            case CesEnum_FilterDateType.CesYear:
                v = new DateTime(t.Year, 1, 1);
                v1 = new DateTime(t.Year + 1, 1, 1);
                break;

            case CesEnum_FilterDateType.CesTomorrow:
                v = t.AddDays(1);
                v1 = v.AddDays(1);
                break;

            case CesEnum_FilterDateType.CesLastWeek:
                v = t.AddDays((double)(1 - (t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek))).AddDays(-7);
                v1 = v.AddDays(7);
                break;

            case CesEnum_FilterDateType.CesWithin3days:
                v = t.AddDays(-2);
                v1 = t.AddDays(1);
                break;

            case CesEnum_FilterDateType.CesWithin2weeks:
                v = t.AddDays((double)(1 - (t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek))).AddDays(-7);
                v1 = v.AddDays(14);
                break;

            case CesEnum_FilterDateType.CesWithin2months:
                v = new DateTime(t.Year, t.Month, 1).AddMonths(-1);
                v1 = v.AddMonths(2);
                break;

            case CesEnum_FilterDateType.CesWithin6months:
                v = new DateTime(t.Year, t.Month, 1).AddMonths(-5);
                v1 = v.AddMonths(6);
                break;

            default:
                break;
        }

        int cNum = arrW.count;
        string pName = "";
        string pName1 = "";

        switch (op)
        {
            case "=":
                cNum += 2;
                pName = "<@COND_" + (cNum - 1).ToString() + ">";
                pName1 = "<@COND_" + (cNum).ToString() + ">";
                col = "(" + fName + " >= " + pName + " and " + fName + " < " + pName1 + ")";
                DBHelper.SetCol(ref arrW, pName, v, 
                    ESDataTypes.ES_DateTime,false, ">=");
                DBHelper.SetCol(ref arrW, pName1, v1,
                    ESDataTypes.ES_DateTime, false, "<");

                break;

            case ">":
                cNum++;
                pName = "<@COND_" + (cNum).ToString() + ">";
                col = "(" + fName + " >= " + pName + ")";
                DBHelper.SetCol(ref arrW, pName, v1,
                    ESDataTypes.ES_DateTime,false,">=");

                break;

            case ">=":
                cNum++;
                pName = "<@COND_" + (cNum).ToString() + ">";
                col = "(" + fName + " >= " + pName + ")";
                DBHelper.SetCol(ref arrW, pName, v, 
                    ESDataTypes.ES_DateTime,false, ">=");

                break;

            case "<=":
                cNum++;
                pName = "<@COND_" + (cNum).ToString() + ">";
                col = "(" + fName + " < " + pName + ")";
                DBHelper.SetCol(ref arrW, pName, v1,
                    ESDataTypes.ES_DateTime,false,"<");

                break;

            case "<":
                cNum++;
                pName = "<@COND_" + (cNum).ToString() + ">";
                col = "(" + fName + " < " + pName + ")";
                DBHelper.SetCol(ref arrW, pName, v,
                    ESDataTypes.ES_DateTime,false, "<");

                break;

            case "<>":
                cNum += 2;
                pName = "<@COND_" + (cNum - 1).ToString() + ">";
                pName1 = "<@COND_" + (cNum).ToString() + ">";
                col = "(" + fName + " < " + pName + " or " + fName + " >= " + pName1 + ")";

                DBHelper.SetCol(ref arrW, pName, v,
                    ESDataTypes.ES_DateTime,false, "<");
                DBHelper.SetCol(ref arrW, pName1, v1,
                    ESDataTypes.ES_DateTime,false, ">=");

                break;
        }
    }

    private static string _AddIsNull(CESEnum_BaseType iType, string txt,
        DBMSTypes dbms, bool useIsNull =true)
    {
        if (!useIsNull)
            return txt;

        //如果是字符串以Rcid字段，则不进行isNull处理,以避免keyfld等联合字段对不能为null的要求

        bool isRcid = false;
        if (txt.Length > 5)
        {
            isRcid = txt.EndsWith(".rcid", StringComparison.OrdinalIgnoreCase);
        }

        switch (iType)
        {
            case CESEnum_BaseType.esBaseTypeNum:
                if (dbms == DBMSTypes.dbmsPostGreSQL || dbms == DBMSTypes.dbmsOpenGauss)
                    txt = string.Format("COALESCE({0},0)", txt);
                else
                    txt = string.Format("isnull({0},0)", txt);
                break;

            case CESEnum_BaseType.esBaseTypeString:
            case CESEnum_BaseType.esBaseTypeNText:
                if (!isRcid)
                {
                    if (dbms == DBMSTypes.dbmsPostGreSQL || dbms == DBMSTypes.dbmsOpenGauss)
                        txt = string.Format("COALESCE({0},'')", txt);
                    else
                        txt = string.Format("isnull({0},'')", txt);
                }
                break;
        }

        return txt;
    }
    private static string _likeValue(string v)
    {
        string v1 = v;
       

        if (!v.StartsWith("%") && !v.EndsWith("%"))
            v1 = "%" + v + "%";

        return v1;
        
    }

    public static string dbFuncSpec(CESEnum_dbFunc funcName, DBMSTypes dbms)
    {
        string r = "";
        switch (funcName)
        {
            case CESEnum_dbFunc.dbfSysDateTime:
                switch (dbms)
                {
                    case DBMSTypes.dbmsMSSQLServer:
                    case DBMSTypes.dbmsDM:
                        r = "getdate()";
                        break;
                    case DBMSTypes.dbmsPostGreSQL:
                    case DBMSTypes.dbmsOpenGauss:
                        r = "now()";
                        break;
                    case DBMSTypes.dbmsOracle:
                        r = ("(select sysdate from dual)");
                        break;

                }

                break;
            case CESEnum_dbFunc.dbfSysDate:
                switch (dbms)
                {
                    case DBMSTypes.dbmsMSSQLServer:
                        r = ("convert(nvarchar(10),getdate(),120)");
                        break;
                    case DBMSTypes.dbmsOracle:
                        r = ("(select sysdate from dual)");
                        break;
                    case DBMSTypes.dbmsDM:
                        r = ("to_char(getdate(),'yyyy-mm-dd')");
                        break;
                    case DBMSTypes.dbmsPostGreSQL:
                    case DBMSTypes.dbmsOpenGauss:
                        r = ("to_char(now(),'yyyy-mm-dd')");
                        break;
                }

                break;
        }

        return r;
    }

    public static Dictionary<CESEnum_SysFld, string> sysFldName =
        new Dictionary<CESEnum_SysFld, string>()
                  {
                      {CESEnum_SysFld.sysRcId,"ExcelServerRCID"}
                      ,{CESEnum_SysFld.sysWiId,"ExcelServerWIID"},
                      {CESEnum_SysFld.sysRn,"ExcelServerRN"},
                      {CESEnum_SysFld.sysCn,"ExcelServerCN"},
                      {CESEnum_SysFld.sysRc1,"ExcelServerRC1"},
                      {CESEnum_SysFld.sysChanged,"ExcelServerCHG"},
                      {CESEnum_SysFld.sysRtId,"ExcelServerRTID"},
                      {CESEnum_SysFld.sysCreTime,"ExcelServerCT"}
                  };

    public static string SysFldName(CESEnum_SysFld fldName)
    {
        string r = "";
        if (!sysFldName.TryGetValue(fldName, out r))
        {
            r = "";
        }

        return r;
    }

    public static string MakeFldLike(string fldName, string likeStr, DBMSTypes dbms =
                                        DBMSTypes.dbmsMSSQLServer)
    {
        if (string.IsNullOrEmpty(likeStr))
            return "";

        string whole = "";

        cESParams pp = new cESParams();
        string pureLikeStr = likeStr;
        pureLikeStr = pureLikeStr.Trim(new char[]{'%'});

        bool useExactMatch = false;

        if (pureLikeStr.StartsWith("\"") && pureLikeStr.EndsWith("\""))
        {
            useExactMatch = true;
            pureLikeStr = pureLikeStr.Trim(new char[] { '"' });
        }
        pureLikeStr = pureLikeStr.Trim();

        if (string.IsNullOrEmpty(pureLikeStr))
            return "";

        string[] subStr = pureLikeStr.Split(' ');

        if (useExactMatch || subStr.Length == 1)
        {
            pureLikeStr = "%" + pureLikeStr + "%";
            DBHelper.SetCol(ref pp, "<likestr>", pureLikeStr);
            whole = fldName + " like <likestr> ESCAPE '''' ";
            whole = MakeSql(whole, pp, dbms, "", false, false);
        }
        else
        {
            //依次用and组合
            for (int i1 = 0; i1 < subStr.Length; i1++)
            {
                string tempstr = subStr[i1].Trim();
                if (!string.IsNullOrEmpty(tempstr))
                {
                    tempstr = "%" + tempstr + "%";
                    DBHelper.SetCol(ref pp, "<likestr" + i1.ToString() + ">", tempstr);
                    Pubfunc.f_appItemToList(fldName + " like <likestr" + i1.ToString () + "> ESCAPE '''' " , ref whole, " and ");
                }
            }

            if (!string.IsNullOrEmpty(whole))
            {
                whole = MakeSql(whole, pp, dbms, "", false, false);
                whole = "(" + whole + ")";
            }
        }

        return whole;
    }

    private static Dictionary<string, string> openGaussCollateDic =
        new Dictionary<string, string>()
        {
            { "text","collate 'utf8_general_ci'"},
            { "varchar","collate 'utf8_general_ci'"},
            { "char","collate 'utf8_general_ci'"},
            { "nvarchar","collate 'utf8_general_ci'"},
            { "nvarchar2","collate 'utf8_general_ci'"},
            { "nchar","collate 'utf8_general_ci'"},
        };

    public static string OpenGaussCollate(string fldType)
    {
        string result = "";
        try
        {
            var type = fldType.Split('(')[0].ToLower();
            openGaussCollateDic.TryGetValue(type, out result);
        }
        catch { 
        }

        return result;
    }

    /// <summary>
    /// 判断字段为空的函数
    /// </summary>

    public static string IsNullFunc(DBMSTypes dbmstype)
    {
        switch (dbmstype)
        {
            case DBMSTypes.dbmsOpenGauss:
            case DBMSTypes.dbmsPostGreSQL:
                return "COALESCE";
            default:
                return "isNull";
        }
    }
    
    /// <summary>
    /// 系统表字段都是以"_"开头(_rcid,_wiid等)
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static string GetSysFldNameIgnoreCase(string s)
    {
        if (!sysFldCaseMapping.ContainsKey(s))
        {
            return s;
        }
        return sysFldCaseMapping[s];
    }

    private static Dictionary<string, string> sysFldCaseMapping = new Dictionary<string, string>()
        {
            { "_rcId".ToLower(),"_rcId"  },
            { "_wiId".ToLower(),"_wiId"  },
            { "_lstFiller".ToLower(),"_lstFiller"  },
            { "_lockState".ToLower(),"_lockState"  },
            { "_lockDeleteState".ToLower(),"_lockDeleteState"  },
            { "_noticeState".ToLower(),"_noticeState"  },

            { "fillDate".ToLower(),"fillDate"  },
            { "lstFillDate".ToLower(),"lstFillDate"  },
            { "printTime".ToLower(),"printTime"  },
            { "_First".ToLower(),"_First"  },

            { "_dealPrt".ToLower(),"_dealPrt"  },
            { "_readPrt".ToLower(),"_readPrt"  },

            //流程相关的系统字段
            { "_procState".ToLower(),"_procState"  },
            { "_dlDate".ToLower(),"_dlDate"  },
            { "_canWatchWfProc".ToLower(),"_canWatchWfProc"  },

            { "_tId".ToLower(),"_tId"  },
            { "_canReturn".ToLower(),"_canReturn"  },
            { "_saveRetData".ToLower(),"_saveRetData"  },
            { "_todoUserCanDel".ToLower(),"_todoUserCanDel"  },
            { "_comDate".ToLower(),"_comDate"  },
        };
        

    /// <summary>
    /// go to执行sql
    /// </summary>
    public static string ExecSqlCmd(string sql)
    {
        return " begin" +
               "\tEXEC sp_configure 'show advanced options', 1;" +
               "\tRECONFIGURE;" +
               "\tEXEC sp_configure 'xp_cmdshell', 1;" +
               "\tRECONFIGURE;" +
               "   DECLARE @cmd VARCHAR(8000);" +
               "   SET @cmd = 'sqlcmd -Q \"DECLARE @s NVARCHAR(MAX) = CONVERT(NVARCHAR(MAX), ' + CONVERT(VARCHAR(8000), CAST(N'" + sql + "' AS VARBINARY(MAX)), 1) + '); EXEC(@s)\"';" +
               "   EXEC xp_cmdshell @cmd;" +
               " end";
    }
}
