/*
 * Imports pending rows from a main table, and from its child tables, into registered cases, and
 * can optionally start a workflow case for each one. initData reads an XML descriptor and copies
 * the main table's unassigned rows (those with a null ExcelServerRcId) into a work table, where
 * each row gets a new rcId and, if needed, a new wiId and piId. It then stamps those ids back onto
 * the main and child rows and fills ES_RepCase and the workflow tables, all in one transaction. A
 * second transaction then saves each case through _InitData_StartProcCases or _InitData_CaseSave.
 * Both helpers load the template into the local store, save each case in turn and then empty the
 * local tables. In the finally block, work tables created on non-SqlServer databases are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CLDBCommon;

    #region cESM part
    public partial class cESM : BaseDBOperator
    {
        /// <summary>
        /// 初始化数据表,兼容Excel导入
        /// </summary>
        /// <param name="para"></param>
        /// <param name="rtts"></param>
        /// <param name="wiIds"></param>
        /// <param name="rcIds"></param>
        /// <param name="ruleNewCaseRcIds">用于存储由于触发了规则导致创建了新纪录的纪录ID,如果不存在则不用管</param>
        /// <param name="pageSize"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool initData(String para, ESRtTables rtts, ref String wiIds, ref String rcIds, ref string ruleNewCaseRcIds, int pageSize=0, int userId=0)
        {
            // Set by BeginTrans and passed by ref to CommitTrans, RollbackTrans and EndTrans, so
            // this method only ends a transaction it opened itself.
            bool Transed = false;

            ClearErr();

            ClearNotifyImServer();

            // The caller's userId is used only when the operator user is not already set; it is
            // the fallback filler for cases that have no matched operator.
            if (m_oOpUser.UserId == 0)
            {
                m_oOpUser.UserId = userId;
            }

            // Collects the physical work tables created on MySQL/Gauss so the finally block can
            // drop them; SqlServer uses # temporary tables, which are never added here.
            List<string> toDroptb = new List<string>();
            //整理一下数据，按tRs版本
            try
            {
                //加载相关信息
                //先建表，姑且搞成SqlServer的表
                XmlDocument doc = new XmlDocument();
                // Attributes read from the root element: mt, pk, rtid, wfOption, wftId,
                // fillerOption, fillerField and filler. Each child element describes one child
                // table and holds jion elements that map main keys to child keys.
                doc.LoadXml(para);
                XmlElement de_main = doc.DocumentElement;
                string mt = Pubfunc.getNodeAttr(de_main, "mt", "");

                // RefName is the table that holds the imported rows; a row counts as pending while
                // its ExcelServerRcId is null.
                ESRtTable rt = rtts.Item(mt);
                string tmf = rt.RefName;

                string tab_main = "";
                if (dba.DBMSType != DBMSTypes.SqlServer)
                {
                    // Appends a 6-digit random suffix to the table name so that concurrent imports
                    // on shared databases get separate work tables.
                    tab_main = rt.Name + Pubfunc.RandomNumber(6);
                    toDroptb.Add(tab_main);
                }
                else
                {
                    tab_main = "#" + rt.Name;
                }

                string sql;
                cESParams parasql = new cESParams();

                // Counts the pending rows. This count sets how many ids are reserved and how many
                // rcIds are rebuilt in C# later.
                sql = "select count(1) as count1 from {0} where ExcelServerRcId is null";
                sql = string.Format(sql, rt.RefName);
                IESRecordset rs = m_oDba.ExecQuery(sql, parasql);
                int rows = rs.get_fieldsInt(0);

                if (rows == 0)
                {
                    // Returns before any transaction or table exists, so the finally block has
                    // nothing to drop.
                    return true;
                }

                // Example: with pageSize 100 and 250 pending rows, allRows is false and rows
                // becomes 100. Only 100 rows are imported now; the other 150 stay null for a later
                // call, and the cleanup of leftover child rows is skipped.
                bool allRows = pageSize == 0 || rows <= pageSize;
                if (!allRows)
                {
                    rows = pageSize;
                }

                // Transaction one. It covers the work table, the id stamping, ES_RepCase and the
                // workflow rows, and is committed at the first CommitTrans below.
                BeginTrans(ref Transed);

                // The comma-separated key fields that identify a main row. They join the work
                // table back to the main table and, through the jion elements, to each child
                // table.
                string[] pkflds = de_main.GetAttribute("pk").Split(',');
                string rtId = de_main.GetAttribute("rtid");
                // ExcelServerId starts at 1 and increases by one in a fresh table. The id formulas
                // below turn it into an offset from each reserved start number.
                string flds = "ExcelServerId int identity(1,1) not null,rcId nvarchar(20) collate database_default null";
                if (dba.DBMSType == DBMSTypes.MySQL)
                {
                    flds = "ExcelServerId int AUTO_INCREMENT not null PRIMARY KEY,rcId nvarchar(20)";
                }
                else if (dba.DBMSType == DBMSTypes.Gauss)
                {
                    flds = "ExcelServerId int AUTO_INCREMENT not null PRIMARY KEY,rcId nvarchar(20) collate utf8_general_ci null";
                }
                // Any wfOption above 0 also creates workflow work items. Later, wfOption 1 means a
                // temporary save, and larger values commit the work items.
                int wfOption = Pubfunc.getNodeAttr(de_main, "wfOption", 0);
                bool wfCreCase = wfOption > 0;
                int wftId = 0;
                if (wfCreCase)
                {
                    if (dba.DBMSType == DBMSTypes.MySQL)
                    {
                        flds = flds + ",wiId nvarchar(20) null,piId nvarchar(20) null";
                    }
                    else if (dba.DBMSType == DBMSTypes.Gauss)
                    {
                        flds = flds + ",wiId nvarchar(20) collate utf8_general_ci null,piId nvarchar(20) collate utf8_general_ci null";
                    }
                    else
                    {
                        flds = flds + ",wiId nvarchar(20) collate database_default null,piId nvarchar(20) collate database_default null";
                    }
                    wftId = Pubfunc.getNodeAttr(de_main, "wftId", 0);
                }

                string fldModel = "";
                string column = "";
                string fldmap = "";

                // Quotes the work table name in the way the current DBMS expects; every later
                // statement uses tmf_save.
                string tmf_save = SqlHelper.AddSquareBrackets(tab_main, dba.DBMSType);
                ESRtField fd = null;
                //读取关联字段
                for (int i = 0; i < pkflds.Length; i++)
                {
                    fd = rt.Fields.Item(pkflds[i]);
                    if (fd == null)
                    {
                        ThrowError(string.Format("No field named {0} in table {1}", pkflds[i], rt.Name));
                    }

                    column = "";
                    // String key columns get the database's default collation (or utf8_general_ci
                    // on Gauss). This keeps comparisons between the work table and the main table
                    // from failing on a collation mismatch.
                    if (fd.BaseType == CESEnum_BaseType.esBaseTypeString || fd.BaseType == CESEnum_BaseType.esBaseTypeNText)
                    {
                        if (dba.DBMSType == DBMSTypes.MySQL)
                        {
                            column = "";
                        }
                        else if (dba.DBMSType == DBMSTypes.Gauss)
                        {
                            column = "collate utf8_general_ci";
                        }
                        else
                        {
                            column = "collate database_default";
                        }
                    }

                    Pubfunc.f_appItemToList(fd.RealName + " " + fd.InnerType + " " + column, ref flds, ",", false);
                    Pubfunc.f_appItemToList(fd.RealName, ref fldModel, ",", false);
                    Pubfunc.f_appItemToList(string.Format("a.{0}=b.{0}", fd.RealName), ref fldmap, " and ", false);
                }

                // Defaults to 1 when the attribute is absent, so filler matching by user name is
                // on unless the XML turns it off.
                bool fillferOption = Pubfunc.getNodeAttr(de_main, "fillerOption", 1) == 1;
                string filler = "";
                if (fillferOption)
                {
                    //读填报人
                    string fld_filler = Pubfunc.getNodeAttr(de_main, "fillerField", "");
                    fd = rt.Fields.Item(fld_filler);
                    if (fd == null)
                    {
                        ThrowError(string.Format("No field named {0} in table {1}", fld_filler, rt.Name));
                    }

                    filler = fd.RealName;
                    //检查是否填报人都存在
                    sql = "select b.{1} from {0} b where not exists (select 1 from ES_v_User u where b.{1} = u.userName) and b.ExcelServerRcId is null";
                    sql = string.Format(sql, rt.RefName, filler);

                    rs = m_oDba.ExecQuery(sql, parasql);
                    // If any such row exists, the code deletes every pending main row, commits
                    // that delete, and then throws. The outer catch returns false, but the
                    // deletion has already been committed. Pending child rows are not deleted
                    // here.
                    if (!rs.eof)
                    {
                        string rolls = "";
                        while (!rs.eof)
                        {
                            Pubfunc.f_appItemToList(rs.get_fieldsText(0, ""), ref rolls, ",", false);
                            rs.MoveNext();
                        }

                        sql = "delete from {0} where ExcelServerRcId is null";
                        sql = string.Format(sql, rt.RefName);
                        m_oDba.ExecSql(ref sql, parasql);

                        CommitTrans(ref Transed);

                        String sMsg = ResourceExternal.ErrMsg(ResourceExternal.LoadResString(53172, "主表此字段表示填报人姓名 @ 对应的用户不存在"), new String[] { fd.Name });

                        ThrowError(sMsg);
                    }

                    column = "";
                    if (fd.BaseType == CESEnum_BaseType.esBaseTypeString || fd.BaseType == CESEnum_BaseType.esBaseTypeNText)
                    {
                        if (dba.DBMSType == DBMSTypes.MySQL)
                        {
                            column = "";
                        }
                        else if (dba.DBMSType == DBMSTypes.Gauss)
                        {
                            column = "collate utf8_general_ci";
                        }
                        else
                        {
                            column = "collate database_default";
                        }
                    }

                    // The filler column is also copied into the work table so that the ES_RepCase
                    // insert can join it to ES_v_User by user name.
                    Pubfunc.f_appItemToList(filler + " " + fd.InnerType + " " + column, ref flds, ",", false);
                    Pubfunc.f_appItemToList(filler, ref fldModel, ",", false);
                }


                sql = string.Format("create table {0}({1})", tmf_save, flds);
                m_oDba.ExecSql(ref sql, parasql);

                // Copies the key values (and filler) of pending rows into the work table.
                // SqlServer limits the page with TOP and MySQL/Gauss with LIMIT. Whichever rows
                // are chosen, the key join below stamps exactly these rows.
                sql = "insert into {0} ({1}) select {2}{1} from {3} where ExcelServerRcId is null {4}";
                sql = string.Format(sql,
                    tmf_save, 
                    fldModel, 
                    ((!allRows && m_oDba.DBMSType != DBMSTypes.Gauss && m_oDba.DBMSType != DBMSTypes.MySQL) ? " top " + pageSize.ToString() : ""),
                    tmf,
                    ((!allRows && (m_oDba.DBMSType == DBMSTypes.Gauss || m_oDba.DBMSType == DBMSTypes.MySQL)) ? " limit " + pageSize.ToString() : ""));
                m_oDba.ExecSql(ref sql, parasql);

                string ser_r = "";
                string ser_w = "";
                string ser_p = "";

                int digital_r = 0;
                int digital_w = 0;
                int digital_p = 0;

                int startR = 0;
                int startW = 0;
                int startP = 0;

                // Asked for rows ids. It returns the first number and sets the prefix (ser_r) and
                // digit width (digital_r) that the formatting below and the C# loop later both
                // rely on.
                startR = DBHelper.GetSysId_ns(m_oDba, CESEnum_SysId.SysIdRcId, rows, ref ser_r, ref digital_r);
                // rcId is the prefix, then zeros, then ExcelServerId+start-1, padded to the digit
                // width. Example: width 6 and start 501 give ExcelServerId 1 → 501 → "000501"
                // after the prefix, and ExcelServerId 2 → "000502".
                sql = "update {0} set rcId='{1}'+replicate('0',{2}-len(ExcelServerId+{3}-1))+cast((ExcelServerId+{3}-1) as nvarchar)";
                if (dba.DBMSType == DBMSTypes.MySQL)
                {
                    sql = "update {0} set rcId=fCONCAT('{1}',repeat('0',{2}-length(ExcelServerId+{3}-1)),cast((ExcelServerId+{3}-1) as nvarchar))";
                }
                else if (dba.DBMSType == DBMSTypes.Gauss)
                {
                    sql = "update {0} set rcId=CONCAT('{1}',repeat('0',{2}-length(ExcelServerId+{3}-1)),cast((ExcelServerId+{3}-1) as nvarchar))";
                }
                // Formats the rcId clause now, before the wiId and piId clauses are appended. Each
                // later Format call then fills only the placeholders just added, with its own
                // prefix, width and start number.
                sql = string.Format(sql, tmf_save, ser_r, digital_r, startR);
                if (wfCreCase)
                {
                    // wiId and piId each come from their own counter, so within a row they can
                    // differ from each other and from rcId. Both are reserved only when work items
                    // are created.
                    startW = DBHelper.GetSysId_ns(m_oDba, CESEnum_SysId.SysIdWiId, rows, ref ser_w, ref digital_w);
                    startP = DBHelper.GetSysId_ns(m_oDba, CESEnum_SysId.SysIdPiId, rows, ref ser_p, ref digital_p);

                    if (dba.DBMSType == DBMSTypes.MySQL)
                    {
                        sql = sql + ",{0}=fCONCAT('{1}',repeat('0',{2}-length(ExcelServerId+{3}-1)),cast((ExcelServerId+{3}-1) as nvarchar))";
                    }
                    else if (dba.DBMSType == DBMSTypes.Gauss)
                    {
                        sql = sql + ",{0}=CONCAT('{1}',repeat('0',{2}-length(ExcelServerId+{3}-1)),cast((ExcelServerId+{3}-1) as nvarchar))";
                    }
                    else
                    {
                        sql = sql + ",{0}='{1}'+replicate('0',{2}-len(ExcelServerId+{3}-1))+cast((ExcelServerId+{3}-1) as nvarchar)";
                    }

                    sql = string.Format(sql, "wiId", ser_w, digital_w, startW);

                    if (dba.DBMSType == DBMSTypes.MySQL)
                    {
                        sql = sql + ",{0}=fCONCAT('{1}',repeat('0',{2}-length(ExcelServerId+{3}-1)),cast((ExcelServerId+{3}-1) as nvarchar))";
                    }
                    else if (dba.DBMSType == DBMSTypes.Gauss)
                    {
                        sql = sql + ",{0}=CONCAT('{1}',repeat('0',{2}-length(ExcelServerId+{3}-1)),cast((ExcelServerId+{3}-1) as nvarchar))";
                    }
                    else
                    {
                        sql = sql + ",{0}='{1}'+replicate('0',{2}-len(ExcelServerId+{3}-1))+cast((ExcelServerId+{3}-1) as nvarchar)";
                    }
                    sql = string.Format(sql, "piId", ser_p, digital_p, startP);
                }

                m_oDba.ExecSql(ref sql, parasql);

                // Writes each new rcId and rtId onto the main rows that match on every key field.
                // The null check keeps rows imported earlier from being touched.
                sql = "update a set a.ExcelServerRcId=b.rcId,a.ExcelServerRtId='{0}' from {1} a,{2} b where a.ExcelServerRcId is null and " + fldmap;
                if (dba.DBMSType != DBMSTypes.SqlServer)
                {
                    sql = "update {1} a set a.ExcelServerRcId=b.rcId,a.ExcelServerRtId='{0}' from {2} b where a.ExcelServerRcId is null and " + fldmap;
                }

                // Doubles any single quotes in rtId so it stays a valid SQL string literal; every
                // later SQL use of rtId escapes it the same way.
                sql = string.Format(sql, rtId.Replace("'", "''"), tmf, tmf_save);

                m_oDba.ExecSql(ref sql, parasql);

                //保存ExcelSerttingForLockOrDeleteOrHidByExp
                cTmpRepo rtRepo = new cTmpRepo();
                rtRepo.Connect(m_oConnState);
                // Loads the template only to read its lock, lock-delete and hide flags for the new
                // ES_RepCase rows.
                cTmp rt1 = rtRepo.GetOne(rtId, CESEnum_KeyName.esById, false, false);


                // Each state is 2 when the matching flag is set and 0 otherwise; the three states
                // go into lockInServer, lockDeleteInServer and HidInServer.
                int lock_state = 0;
                int lockDelete_state = 0;
                if (rt1.IfLockByExp)
                {
                    lock_state = 2;
                }
                if (rt1.IfLockDeleteByExp)
                {
                    lockDelete_state = 2;
                }
                int hid_state = 0;
                if (rt1.IfHidByExp)
                {
                    hid_state = 2;
                }

                //生成登记文档,如果选择填报人模式选择了按照excel填充导入，则填报人也是根据excel匹配的
                if (fillferOption)
                {
                    // One registered case per work-table row whose filler name matches a user. The
                    // fill and last-fill user, department and date come from that user.
                    sql = "insert into ES_RepCase(rcId,rtId,fillDept,fillDeptName,fillUser,fillUserName,fillDate,state,lstFiller,lstFillerName,lstFillDate,lockInServer,lockDeleteInServer,HidInServer) " +
                        "select b.rcId,'{0}',u.deptId,u.deptName,u.userId,u.userName,getdate(),1,u.userId,u.userName,getdate()," + lock_state.ToString() + "," + lockDelete_state.ToString() + "," + hid_state.ToString() + " from {1} b,ES_v_User u where u.userName=b.{2}";
                    sql = string.Format(sql, rtId.Replace("'", "''"), tmf_save, filler);
                    // MySQL and Gauss have no getdate(), so it is swapped for now().
                    if (m_oDba.DBMSType == DBMSTypes.MySQL || m_oDba.DBMSType == DBMSTypes.Gauss)
                    {
                        sql = sql.Replace("getdate()", "now()");
                    }

                    m_oDba.ExecSql(ref sql, parasql);
                }
                //这一句清理没找到填报人的文档，如果本来就找不到填报人的纪录数, filler为空的纪录都都会被保存成默认的填报人纪录，因此，这里只会清理那些filler非法的纪录
                sql = "insert into ES_RepCase(rcId,rtId,fillDept,fillDeptName,fillUser,fillUserName,fillDate,state,lstFiller,lstFillerName,lstFillDate,lockInServer,lockDeleteInServer,HidInServer) " +
                    "select b.rcId,'{0}',u.deptId,u.deptName,u.userId,u.userName,getdate(),1,u.userId,u.userName,getdate()," + lock_state.ToString() + "," + lockDelete_state.ToString() + "," + hid_state.ToString() + " from {1} b,ES_v_User u where u.userName='{2}' and not exists(select 1 from ES_RepCase a where a.rcId=b.rcId)";

                // Adds rows only for rcIds that still have no ES_RepCase row, which is all of them
                // when fillerOption is off. They use the user named by the filler attribute. If
                // that name matches no user, those rcIds get no ES_RepCase row at all.
                sql = string.Format(sql, rtId.Replace("'", "''"), tmf_save, Pubfunc.getNodeAttr(de_main, "filler", "")?.Replace("'", "''"));
                if (m_oDba.DBMSType == DBMSTypes.MySQL || m_oDba.DBMSType == DBMSTypes.Gauss)
                {
                    sql = sql.Replace("getdate()", "now()");
                }
                m_oDba.ExecSql(ref sql, parasql);

                /*********************以下处理子表部分********************************/

                XmlElement childel = null;
                ESRtTable childrt = null;

                string fld_foreign = "", fld_self = "";
                string flds_h_tmp = "";
                string flds_w_tmp = "";
                string flds_h = "";
                string flds_w = "";

                string fldmodel_h = "";
                string fldmodel_w = "";
                string fldmap_h = "";
                string fldmap_w = "";

                // Each child element of the root is cast to XmlElement and names one child table
                // in rtts.
                for (int i = 0; i < de_main.ChildNodes.Count; i++)
                {
                    childel = (XmlElement)de_main.ChildNodes.Item(i);
                    childrt = rtts.Item(Pubfunc.getNodeAttr(childel, "name", ""));
                    if (childrt == null)
                    {
                        ThrowError("Can not find table defination: " + childel.OuterXml);
                    }

                    fldmap = "";//这里依然用fldmap作为变量，但是表示子表的
                    // For each main key, the jion element whose pk matches names the child's
                    // foreign field (fk). The terms become "a.childField=b.mainField", where b is
                    // the main work table.
                    for (int j = 0; j < pkflds.Length; j++)
                    {
                        fld_self = pkflds[j];
                        XmlElement xel_fk = (XmlElement)childel.SelectSingleNode(string.Format("jion[@pk='{0}']", fld_self));
                        if (xel_fk == null)
                        {
                            ThrowError(string.Format("Can not find the FK of '{0}' in table '{1}':", fld_self, childrt.Name) + childel.OuterXml);
                        }
                        fld_foreign = xel_fk.GetAttribute("fk");

                        Pubfunc.f_appItemToList(string.Format("a.{0}=b.{1}", childrt.Fields.Item(fld_foreign).RealName, rt.Fields.Item(fld_self).RealName), ref fldmap, " and ", false);

                    }

                    // These names are computed for every child table, but the tables are created
                    // only for cross-style tables.
                    string tmf_h = "";//横向表名
                    string tmf_w = "";//纵向表名
                    if (dba.DBMSType != DBMSTypes.SqlServer)
                    {
                        tmf_h = "T" + childrt.Id + "_rn" + Pubfunc.RandomNumber(6);
                        tmf_w = "T" + childrt.Id + "_cn" + Pubfunc.RandomNumber(6);

                        toDroptb.Add(tmf_h);
                        toDroptb.Add(tmf_w);
                    }
                    else
                    {
                        tmf_h = "#T" + childrt.Id + "_rn";
                        tmf_w = "#T" + childrt.Id + "_cn";
                    }

                    //横向子表
                    if (childrt.Style == CESEnum_TabStyle.cross)
                    {
                        // The lists are reset here because they are shared across loop passes;
                        // otherwise one cross table's fields would leak into the next.
                        flds_h_tmp = ""; flds_w_tmp = ""; flds_h = ""; flds_w = "";
                        fldmodel_h = ""; fldmodel_w = ""; fldmap_h = ""; fldmap_w = "";
                        foreach (ESRtField curField in childrt.Fields)
                        {
                            // HeadMark 1 fields build tmf_h and later set ExcelServerRn; HeadMark
                            // 2 fields build tmf_w and later set ExcelServerCn. Other fields are
                            // ignored here.
                            if (curField.HeadMark == 1)//横向子表的横向字段
                            {
                                Pubfunc.f_appItemToList(curField.RealName + " " + curField.InnerType, ref flds_h_tmp, ",", false);
                                Pubfunc.f_appItemToList(curField.RealName, ref fldmodel_h, ",", false);
                                Pubfunc.f_appItemToList(string.Format("a.{0}", curField.RealName), ref flds_h, ",", false);
                                Pubfunc.f_appItemToList(string.Format("b.{0}=a.{0}", curField.RealName), ref fldmap_h, " and ", false);
                            }

                            if (curField.HeadMark == 2)//横向子表的纵向字段
                            {
                                Pubfunc.f_appItemToList(curField.RealName + " " + curField.InnerType, ref flds_w_tmp, ",", false);
                                Pubfunc.f_appItemToList(curField.RealName, ref fldmodel_w, ",", false);
                                Pubfunc.f_appItemToList(string.Format("a.{0}", curField.RealName), ref flds_w, ",", false);
                                Pubfunc.f_appItemToList(string.Format("b.{0}=a.{0}", curField.RealName), ref fldmap_w, " and ", false);
                            }
                        }

                        // Header tables: ExcelServerId gives a running number across all cases,
                        // and ExcelServerStep later holds each case's offset.
                        sql = "create table {0}(ExcelServerId int identity(1,1) not null,rcId nvarchar(20) collate database_default not null,ExcelServerStep int default 0 not null,{1})";
                        if (dba.DBMSType == DBMSTypes.MySQL)
                        {
                            sql = "create table {0}(ExcelServerId int AUTO_INCREMENT not null PRIMARY KEY,rcId nvarchar(20) not null,ExcelServerStep int default 0 not null,{1})";
                        }
                        else if (dba.DBMSType == DBMSTypes.Gauss)
                        {
                            sql = "create table {0}(ExcelServerId int AUTO_INCREMENT not null PRIMARY KEY,rcId nvarchar(20) collate utf8_general_ci not null,ExcelServerStep int default 0 not null,{1})";
                        }
                        sql = string.Format(sql, tmf_h, flds_h_tmp);
                        m_oDba.ExecSql(ref sql, parasql);

                        sql = "create table {0}(ExcelServerId int identity(1,1) not null,rcId nvarchar(20) collate database_default not null,ExcelServerStep int default 0 not null,{1})";
                        if (dba.DBMSType == DBMSTypes.MySQL)
                        {
                            sql = "create table {0}(ExcelServerId int AUTO_INCREMENT not null PRIMARY KEY,rcId nvarchar(20) not null,ExcelServerStep int default 0 not null,{1})";
                        }
                        else if (dba.DBMSType == DBMSTypes.Gauss)
                        {
                            sql = "create table {0}(ExcelServerId int AUTO_INCREMENT not null PRIMARY KEY,rcId nvarchar(20) collate utf8_general_ci not null,ExcelServerStep int default 0 not null,{1})";
                        }
                        sql = string.Format(sql, tmf_w, flds_w_tmp);
                        m_oDba.ExecSql(ref sql, parasql);

                        // Stores each distinct combination of header values per new rcId, taken
                        // from the pending child rows joined to the main work table.
                        sql = "insert into {0}(rcId,{1}) select distinct b.rcId,{2} from {3} a,{4} b where {5} and a.ExcelServerRcId is null";
                        sql = string.Format(sql, tmf_h, fldmodel_h, flds_h, childrt.RefName, tmf_save, fldmap);
                        m_oDba.ExecSql(ref sql, parasql);

                        sql = "insert into {0}(rcId,{1}) select distinct b.rcId,{2} from {3} a,{4} b where {5} and a.ExcelServerRcId is null";
                        sql = string.Format(sql, tmf_w, fldmodel_w, flds_w, childrt.RefName, tmf_save, fldmap);
                        m_oDba.ExecSql(ref sql, parasql);

                        // The step is the lowest ExcelServerId of the same rcId minus 1, so
                        // ExcelServerId minus step is a 1-based number within each case. Example:
                        // if case A gets ids 1–3 and case B gets ids 4–5, B's step is 3, so its
                        // headers number 1 and 2.
                        if (dba.DBMSType != DBMSTypes.SqlServer)
                        {
                            sql = "update {0} a set a.ExcelServerStep=(select min(b.ExcelServerId-1) from {0} b where b.rcId=a.rcId)";
                        }
                        else
                        {
                            sql = "update a set a.ExcelServerStep=(select min(b.ExcelServerId-1) from {0} b where b.rcId=a.rcId) from {0} a";
                        }
                        sql = string.Format(sql, tmf_h);
                        m_oDba.ExecSql(ref sql, parasql);
                        if (dba.DBMSType != DBMSTypes.SqlServer)
                        {
                            sql = "update {0} a set a.ExcelServerStep=(select min(b.ExcelServerId-1) from {0} b where b.rcId=a.rcId)";
                        }
                        else
                        {
                            sql = "update a set a.ExcelServerStep=(select min(b.ExcelServerId-1) from {0} b where b.rcId=a.rcId) from {0} a";
                        }
                        sql = string.Format(sql, tmf_w);
                        m_oDba.ExecSql(ref sql, parasql);
                    }

                    // Stamps the pending child rows with their parent's rcId. This must run before
                    // the Rn/Cn updates, which find header rows through a.ExcelServerRcId.
                    if (dba.DBMSType != DBMSTypes.SqlServer)
                    {
                        sql = "update {1} a set a.ExcelServerRcId=b.rcId,a.ExcelServerRtId='{0}' from {2} b where {3} and a.ExcelServerRcId is null";
                    }
                    else
                    {
                        sql = "update a set a.ExcelServerRcId=b.rcId,a.ExcelServerRtId='{0}' from {1} a,{2} b where {3} and a.ExcelServerRcId is null";
                    }

                    sql = string.Format(sql, rtId.Replace("'", "''"), childrt.RefName, tmf_save, fldmap);
                    m_oDba.ExecSql(ref sql, parasql);

                    if (childrt.Style == CESEnum_TabStyle.cross)
                    {
                        if (dba.DBMSType != DBMSTypes.SqlServer)
                        {
                            // Gives each cross-table cell its row number: the header row with the
                            // same rcId and the same HeadMark 1 values supplies the ordinal.
                            sql = "update {0} a set a.ExcelServerRn=b.ExcelServerId-b.ExcelServerStep from {1} b where a.ExcelServerRcId=b.rcId and {2}";
                        }
                        else
                        {
                            sql = "update a set a.ExcelServerRn=b.ExcelServerId-b.ExcelServerStep from {0} a,{1} b where a.ExcelServerRcId=b.rcId and {2}";
                        }
                        sql = string.Format(sql, childrt.RefName, tmf_h, fldmap_h);
                        m_oDba.ExecSql(ref sql, parasql);

                        if (dba.DBMSType != DBMSTypes.SqlServer)
                        {
                            // Same for column numbers, matching on the HeadMark 2 values.
                            sql = "update {0} a set a.ExcelServerCn=b.ExcelServerId-b.ExcelServerStep from {1} b where a.ExcelServerRcId=b.rcId and {2}";
                        }
                        else
                        {
                            sql = "update a set a.ExcelServerCn=b.ExcelServerId-b.ExcelServerStep from {0} a,{1} b where a.ExcelServerRcId=b.rcId and {2}";
                        }
                        sql = string.Format(sql, childrt.RefName, tmf_w, fldmap_w);
                        m_oDba.ExecSql(ref sql, parasql);
                    }

                    // Deletes child rows that matched no new parent only when the whole backlog
                    // was taken. When paging, they are kept because their parent may come in a
                    // later page.
                    if (allRows)
                    {
                        sql = "delete from {0} where ExcelServerRcId is null";
                        sql = string.Format(sql, childrt.RefName);
                        m_oDba.ExecSql(ref sql, parasql);
                    }//处理子表完毕
                }

                //创建流程工作项,
                if (wfCreCase)
                {
                    // Creates one work item per new case: state -1, created by the case's fill
                    // user and checked out to them under the current session id, with tId set to
                    // wftId. It joins ES_RepCase, so rcIds with no ES_RepCase row get no work
                    // item.
                    sql = "insert into ES_WorkItem(wiId,rcId,tId,piId,wiType,state,creBy,creByName,creDate,CheckOutBy,CheckOutByName,CheckOutBySesId,state1,isFirst) " +
                        "select a.wiId,a.rcId,{0},a.piId,0,-1,b.fillUser,b.fillUserName,getDate(),b.fillUser,b.fillUserName,'{1}',0,2 from {2} a,ES_RepCase b where a.rcId=b.rcId";
                    sql = string.Format(sql, Pubfunc.getNodeAttr(de_main, "wftId", 0), m_oConnState.loginInfo.sesId, tmf_save);
                    if (m_oDba.DBMSType == DBMSTypes.MySQL || m_oDba.DBMSType == DBMSTypes.Gauss)
                    {
                        sql = sql.Replace("getDate()", "now()");
                    }
                    m_oDba.ExecSql(ref sql, parasql);

                    //生成加载case信息
                    sql = "insert into ES_WfCase(piId,pId,initUser) select wi.piId,p.pId,wi.creBy " +
                        "from ES_WorkItem wi,ES_Workflow p,{0} c where wi.wiId=c.wiId and p.rtId='{1}'";
                    sql = string.Format(sql, tmf_save, rtId.Replace("'", "''"));
                    m_oDba.ExecSql(ref sql, parasql);
                    //生成待办纪录
                    sql = "insert into ES_Witodo(wiId,userId) select wi.wiId,wi.creBy from ES_WorkItem wi,{0} b where wi.wiId=b.wiId";
                    sql = string.Format(sql, tmf_save);
                    m_oDba.ExecSql(ref sql, parasql);
                }//处理流程工作项完毕

                // Commits transaction one. From here on, the ids, ES_RepCase rows and work items
                // stay in place even if the case-saving phase below fails.
                bool bc = CommitTrans(ref Transed);

                if (!bc)
                {
                    return false;
                }

                //返回工作项
                string tmpwiIds = "";
                string tmprcIds = "";
                // Rebuilds in C# the same ids the SQL wrote, assuming the work table holds
                // ExcelServerId 1..rows. Example: width 6, start 501, i 2 → "503" padded to
                // "000503" after the prefix.
                for (int i = 0; i < rows; i++)
                {
                    if (i > 0)
                    {
                        tmprcIds = tmprcIds + ",";
                        tmpwiIds = tmpwiIds + ",";
                    }

                    tmprcIds = tmprcIds + ser_r + string.Format("{0:D" + digital_r.ToString() + "}", startR + i);
                    tmpwiIds = tmpwiIds + ser_w + string.Format("{0:D" + digital_w.ToString() + "}", startW + i);
                }

                cRcOperators rcOperators = new cRcOperators();
                //对每个case进行可留痕保存,先查查是否有指定填报人
                if (fillferOption)
                {
                    // Reads the fill user of each new case to use as its operator. The BETWEEN
                    // range works because all ids share one prefix and width, so text order equals
                    // numeric order.
                    sql = "select rcId,fillUser,fillUserName,fillDept,fillDeptName from ES_RepCase where rcId between '{0}' and '{1}'";
                    string[] minMaxStrs = tmprcIds.Split(',');
                    sql = string.Format(sql, minMaxStrs[0], minMaxStrs[minMaxStrs.Length - 1]);
                    rs = m_oDba.ExecQuery(sql, parasql);
                    while (!rs.eof)
                    {
                        CESType_RcOperator rcOperator = new CESType_RcOperator();
                        rcOperator.RcId = rs.get_fieldsText("rcId", "");
                        rcOperator.opUser.UserId = rs.get_fieldsInt("fillUser", 0);
                        rcOperator.opUser.UserName = rs.get_fieldsText("fillUserName", "");
                        rcOperator.opUser.DeptId = rs.get_fieldsInt("fillDept", 0);
                        rcOperator.opUser.DeptName = rs.get_fieldsText("fillDeptName", "");
                        rcOperators.Add(rcOperator);

                        rs.MoveNext();
                    }
                }
                // Passes the template, the session user and wftId to caseFillProp before the
                // per-case saves.
                caseFillProp(rtId,st.loginInfo.userId,wftId,false);

                //初始数据部分需定义单独的规则事务，所以不用父类的方法
                m_oRtRepo = new cTmpRepo();
                m_oRtRepo.JoinTrans(this);
                m_oRt = m_oRtRepo.GetOne_Local(rt.RtId, m_sLocalDbKey);
                m_oRcRepo = new cRepCaseRepo();
                m_oRcRepo.JoinTrans(this);

                if (wfCreCase)
                {
                    //开始针对每个case加载本地文件
                    //生成发起表单的规则
                    BeginTrans(ref Transed);
                    if (!string.IsNullOrEmpty(tmprcIds))
                    {
                        string lastRcId="";
                        try
                        {
                            // Passes tempSave as true only when wfOption is 1. lastRcId tracks the
                            // case being saved so a failure can be traced to its source row.
                            _InitData_StartProcCases(rtId, tmprcIds, wftId, wfOption == 1, rcOperators, ref tmpwiIds, ref ruleNewCaseRcIds, ref lastRcId);
                        }
                        catch (Exception err)
                        {
                            //添加出错原因
                            List<string> sl_cols = new List<string>();
                            // Builds "column as keyName" terms for the key fields that exist, so
                            // the error shows which source row failed.
                            for (int i = 0; i < pkflds.Length; i++)
                            {
                                fd = rt.Fields.Item(pkflds[i]);
                                if (fd != null)
                                {
                                    sl_cols.Add(fd.RealName + " as " + pkflds[i]);
                                }
                            }
                            if (sl_cols.Count > 0)
                            {
                                // If the failing case's main row is found, the error is rethrown
                                // with its key values added, for example "message[Code:A01]".
                                // Otherwise the original exception is rethrown.
                                sql = "select {2} from {0} where ExcelServerRcId='{1}'";
                                sql = string.Format(sql, rt.RealName, lastRcId, string.Join(",",sl_cols));
                                rs = m_oDba.ExecQuery(sql, null);
                                if(!rs.eof)
                                {
                                    sl_cols.Clear();
                                    for(int i=0;i<rs.fieldCount;i++)
                                    {
                                        sl_cols.Add(rs.get_fieldName(i) + ":" + rs.get_fields(i, null)?.ToString());
                                    }
                                    throw new Exception(err.Message+"["+string.Join(",",sl_cols)+"]");
                                }
                            }
                            throw err;
                        }
                    }

                    bc = CommitTrans(ref Transed);

                    // Output lists grow only after a successful commit. tmpwiIds can by now hold
                    // extra work item ids added by the case saves.
                    if (bc)
                    {
                        Pubfunc.f_appItemToList(tmpwiIds, ref wiIds, ",", false);
                        Pubfunc.f_appItemToList(tmprcIds, ref rcIds, ",", false);
                    }

                    // Sends the pending IM notification to the PC client if this run set one.
                    if (m_iNotifyImServer != CESEnum_IMesop.None)
                    {
                        //对PC端通知
                        cIMA.SendMsgNotify(this.st, m_iNotifyImServer);
                    }

                    if (needNotifyFW())//外层接收到上述动作如果需要通知
                    {
                        // Notifies the outer layer about the work items of this batch when
                        // needNotifyFW reports that it is needed.
                        NotifyFW(tmpwiIds, "");
                    }

                }
                else
                {
                    //開始針對所有的case只是保存數據，由于外面涉及到相關表格的快速入表，所有必須先删除所有数据
                    BeginTrans(ref Transed);
                    // Without workflow, each case is only saved, which still runs the template's
                    // save rules.
                    _InitData_CaseSave(rtId, tmprcIds, rcOperators, ref ruleNewCaseRcIds);

                    bc = CommitTrans(ref Transed);

                    if (bc)
                    {
                        Pubfunc.f_appItemToList(tmprcIds, ref rcIds, ",", false);
                    }

                }
                return bc;
            }
            catch (Exception err)
            {
                // Any failure ends here: the error is recorded, the open transaction is rolled
                // back, and false is returned. Work committed earlier, such as transaction one or
                // the filler-error delete, is not undone.
                SetErr("Error in cESM.InitData: " + err.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref Transed);
                return false;
            }
            finally
            {
                // EndTrans runs on every exit path, including the early return when no rows are
                // pending.
                EndTrans(Transed);
                try
                {
                    // Drops the random-named work tables on MySQL/Gauss and commits the drops. Any
                    // error here is swallowed so it cannot replace the method's result.
                    if (dba.DBMSType != DBMSTypes.SqlServer)
                    {
                        foreach (string fd in toDroptb)
                        {
                            DBHelper.DropTable(dba, fd);
                        }
                        dba.CommitTrans();
                    }
                }
                catch
                {
                }//删除工作表
            }
        }

        /// <summary>
        /// 初始批量发起case，病对case启动流程事务，需要先初始化数据
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="rcIds"></param>
        /// <param name="wftId"></param>
        /// <param name="tempSave"></param>
        private void _InitData_StartProcCases(string rtId, string rcIds,int wftId,bool tempSave,cRcOperators operators,ref string wiIds,ref string ruleNewCaseRcIds,ref string lastRcId)
        {
            // Starts a workflow case for every new rcId. It first syncs the template into the
            // local store and prepares the case tables, then fills local data and saves each case
            // with its work item, and finally clears the local tables. It assumes rcIds and wiIds
            // are parallel lists of the same length, in the same order.
            cTmpRepo rtrepo = new cTmpRepo();
            rtrepo.Connect(m_oConnState);
            rtrepo.RefreshTmp_(m_oSqliteDB, rtId);

            _InitVariables();
            _ConnectRA();

            m_oSqliteDB.CreateLocalTable_();

            m_oFillProp.rtId = rtId;
            case_FillProp2Local_();

            m_oTabs = _Case_GetTabs_(rtId);

            // Both lists are split once, before the loop, so ids that _CaseSave appends to wiIds
            // do not change the iteration.
            string[] wiIds_ns = wiIds.Split(',');
            string[] rcIds_ns = rcIds.Split(',');
            string rcId = "";
            string wiId = "";
            string piId = "";

            int userId = 0;
            //初始化数据项
            cSaveResult rsl = new cSaveResult();
            for (int i = 0; i < rcIds_ns.Length; i++)
            {
                rcId = rcIds_ns[i];
                wiId = wiIds_ns[i];
                // The process id is taken to be the same as the work item id.
                piId = wiId;//piId实际上用wiid替代了
                lastRcId = rcId;
                //取operator信息
                if (operators.Count > 0 && operators.ContainsKey(rcId))
                {
                    userId = operators.Item(rcId).opUser.UserId;
                }
                else
                {
                    userId = m_oOpUser.UserId;
                }
                //先插入本地数据
                _CreateLocalData(piId, rtId, rcId, wiId, userId, "");

                _CaseSave(piId, rtId, rcId, ref rsl, tempSave, wiId, wftId, "", tempSave,userId);
                // Collects new work item ids that saving produced (for example from rules), so the
                // caller can push them too. New case ids from rules go to ruleNewCaseRcIds.
                Pubfunc.f_appItemToList(rsl.newNormalWiIds, ref wiIds, ",", false);//外层要push这些数据
                Pubfunc.f_appItemToList(rsl.ReSaveRcIds, ref ruleNewCaseRcIds, ",", false);
            }

            //流程事件
            _URule_setLock(m_hURules);
            if (!tempSave)
            {
                // Work items are committed only when tempSave is false (wfOption above 1). A
                // failure raises ErrInfo as an exception, so initData's catch builds the
                // key-annotated message.
                if (!CommitDataWriterWorkItems(ref wiIds, false, false, null))
                {
                    ThrowError(ErrInfo);
                    return;
                }
            }

            //由于是批量发起，明显这里面的数据都是通过发起表单的规则产生的数据，因此需要立即清除
            foreach (ESRtTable tab in m_oTabs)
            {
                BOTable lobjTable = tab.LocalTableDef_();
                lobjTable.Connect(m_oDba2Local);
                lobjTable.Delete(true, 0);
            }
        }

        private void _InitData_CaseSave(string rtId, string rcIds, cRcOperators operators, ref string ruleNewCaseRcIds)
        {
            // Saves each new rcId as a plain case without a workflow. It prepares the local store
            // like _InitData_StartProcCases, then adds field initial values from
            // case_InitData_getRs to each case's local data before saving.
            cTmpRepo rtrepo = new cTmpRepo();
            rtrepo.Connect(m_oConnState);
            rtrepo.RefreshTmp_(m_oSqliteDB, rtId);

            _InitVariables();
            _ConnectRA();

            m_oSqliteDB.CreateLocalTable_();

            m_oFillProp.rtId = rtId;
            case_FillProp2Local_();

            m_oTabs = _Case_GetTabs_(rtId);

            //准备数据
            List<CESType_FldInitOnNewCase> fldValues = case_InitData_getRs(rtId, m_oFillProp.fldsHasAuth);
            string[] rcIds_ns = rcIds.Split(',');
            string pid = "";
            string rcId = "";
            int userId = 0;
            //初始化数据项
            cSaveResult rsl = new cSaveResult();
            for (int i = 0; i < rcIds_ns.Length; i++)
            {
                rcId = rcIds_ns[i];
                // With no work item, the case id also serves as the process id.
                pid = rcId;
                //取operator信息
                if (operators.Count > 0 && operators.ContainsKey(rcId))
                {
                    userId = operators.Item(rcId).opUser.UserId;
                }
                else
                {
                    userId = m_oOpUser.UserId;
                }
                //先插入本地数据
                _CreateLocalData(pid, rtId, rcId, "", userId, "", fldValues);

                // The workflow arguments are empty (no wiId, wftId 0) and the temporary-save flags
                // are false, so each case is saved as a final save.
                _CaseSave(pid, rtId, rcId, ref rsl, false, "", 0, "", false, userId);
                Pubfunc.f_appItemToList(rsl.ReSaveRcIds, ref ruleNewCaseRcIds, ",", false);
            }

            // Runs once after the loop, as in the workflow path; here no work items need to be
            // committed.
            _URule_setLock(m_hURules);
            //由于是批量发起，明显这里面的数据都是通过发起表单的规则产生的数据，因此需要立即清除
            foreach (ESRtTable tab in m_oTabs)
            {
                BOTable lobjTable = tab.LocalTableDef_();
                lobjTable.Connect(m_oDba2Local);
                lobjTable.Delete(true, 0);
            }
        }
    }

    #endregion
