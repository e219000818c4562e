/*
 * Maps classes between ESTmpClass objects and the inherited main table of ES_TmpClass, which is
 * read through the view ES_v_TmpClass, and keeps them as a tree through SuperId. Init_ declares
 * the table layout once: the main fields, a unique key on parent plus name, a tree view sub-table,
 * and a link from ES_BO. Most methods begin by clearing the shared MainTable values and filters,
 * because every query and write here reuses that one table state. Writes fill row 0 through _SetBO
 * and then run Add, Update or Delete inside a transaction; add, update and reorder also call the
 * stored procedure ES_p_AdjustClassPath before committing. Reads either rebuild objects from
 * MainTable rows through _GetBO or run their own SQL, as GetTree and Import_ do.
 */
using ESBaseII;
using System;
using CLDBCommon;

namespace ESBaseII
{
    /// <summary>
    /// 临时导出使用的分类数据，主要问题是分类参照问题
    /// </summary>
    public class ESTmpClassRepo : BOSet
    {
        /// <summary>
        /// Init_ runs in the constructor so the field layout exists before any method touches
        /// MainTable.
        /// </summary>
        public ESTmpClassRepo() { Init_(); }

        #region 初始化
        protected override void Init_()
        {
            SetMainTable("ES_TmpClass", "ES_v_TmpClass", "");
            AddFldInMain("ClassId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("SuperId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "ClassId", 1403, false, true, "", false, false, false);
            AddFldInMain("ClassName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("OrdNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("OrdPath", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Path", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("FullName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("CreUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("CreUName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("CreTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdUName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("OtherCanUpd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // SuperFullName and Level are declared with the eighth argument true, unlike the
            // fields above, and _SetBO never writes them.
            AddFldInMain("SuperFullName", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Level", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            // Sibling names must differ under one parent; CheckUnique relies on this key for
            // non-top-level classes through MainTable.CheckUnique.
            MainTable.AddAk("SuperId,ClassName");
            // Tree rows from the view ES_v_TmpClassTree are read only by _GetBOTree; GetTree
            // queries the same view directly with SQL.
            AddSubTable("ES_v_TmpClassTree");
            AddFldInSub("ES_v_TmpClassTree", "ClassId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpClassTree", "ClassName", ESDataTypes.Text, "", "", 50, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpClassTree", "SuperId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpClassTree", "ChildPath", ESDataTypes.Text, "", "", 200, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpClassTree", "Level", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpClassTree", "OrdNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddSubTable("ES_BO");
            AddFldInSub("ES_BO", "ClassId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // ES_BO rows point to a class through ClassId, and the first delete action given for
            // this link is setnull.
            AddFk("ES_BO", "ClassId", "ClassId", BOSet.Enum_DelAction.setnull, BOSet.Enum_DelAction.none);
        }

        #endregion

        #region 增删改查方法
        /// <summary>
        /// Always writes into row 0, so the caller must have cleared MainTable values first, as
        /// AddItem and UpdateItem do. ClassId, SuperId and ClassName are passed together with their
        /// _0 originals, while the other fields pass only the current value.
        /// </summary>
        private void _SetBO(ESTmpClass x)
        {
            int index = 0;
            MainTable.SetFldValue("ClassId", x.ClassId, x.ClassId_0, index);
            // A SuperId of 0 is written as NULL, so a top-level class has a null parent; AddItem
            // and CheckUnique therefore filter with "is null" for that case.
            MainTable.SetFldValue("SuperId", x.SuperId, x.SuperId_0, index, null, x.SuperId == 0 ? Enum_FldValueState.setNULL : Enum_FldValueState.normal);
            MainTable.SetFldValue("ClassName", x.ClassName, x.ClassName_0, index);
            MainTable.SetFldValue("OrdNum", x.OrdNum, index);
            MainTable.SetFldValue("OrdPath", x.OrdPath, index);
            MainTable.SetFldValue("Path", x.Path, index);
            MainTable.SetFldValue("FullName", x.FullName, index);
            MainTable.SetFldValue("CreUId", x.CreUid, index);
            MainTable.SetFldValue("CreUName", x.CreUName, index);
            // Creation time takes the database clock for a new class and keeps the value carried
            // by the object otherwise; UpdTime below always takes the current time.
            if (!x.ExistsInDB)
                MainTable.SetFldValueCurrentTime("CreTime", index);
            else
                MainTable.SetFldValue("CreTime", x.CreTime, index);
            MainTable.SetFldValue("UpdUId", x.UpdUid, index);
            MainTable.SetFldValue("UpdUName", x.UpdUName, index);
            MainTable.SetFldValueCurrentTime("UpdTime", index);
            MainTable.SetFldValue("OtherCanUpd", x.OtherCanUpd, index);
        }

        /// <summary>
        /// Rebuilds one object from MainTable row index and copies ClassId, SuperId and ClassName
        /// into their _0 fields, so a later _SetBO sees unchanged keys unless the caller edits
        /// them. Level is not read back.
        /// </summary>
        private ESTmpClass _GetBO(int index = 0)
        {
            ESTmpClass item = new ESTmpClass();
            item.ExistsInDB = true;

            item.ClassId = MainTable.GetFldValue<int>("ClassId", index);
            item.ClassId_0 = item.ClassId;
            item.SuperId = MainTable.GetFldValue<int>("SuperId", index);
            item.SuperId_0 = item.SuperId;
            item.ClassName = MainTable.GetFldValue<string>("ClassName", index);
            item.ClassName_0 = item.ClassName;
            item.OrdNum = MainTable.GetFldValue<int>("OrdNum", index);
            item.OrdPath = MainTable.GetFldValue<string>("OrdPath", index);
            item.Path = MainTable.GetFldValue<string>("Path", index);
            item.FullName = MainTable.GetFldValue<string>("FullName", index);
            item.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
            item.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            item.CreUName = MainTable.GetFldValue<string>("CreUName", index);
            item.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            item.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            item.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            item.OtherCanUpd = MainTable.GetFldValue<int>("OtherCanUpd", index);
            item.SuperFullName = MainTable.GetFldValue<string>("SuperFullName", index);
            return item;
        }

        /// <summary>
        /// Only the id, name and parent are filled from the tree row; the other object fields keep
        /// their defaults.
        /// </summary>
        private ESTmpClass _GetBOTree(int index = 0)
        {
            BOTable tree = SubTable("ES_v_TmpClassTree");
            ESTmpClass item = new ESTmpClass();
            item.ExistsInDB = true;

            item.ClassId = tree.GetFldValue<int>("ClassId", index);
            item.ClassId_0 = item.ClassId;
            item.ClassName = tree.GetFldValue<string>("ClassName", index);
            item.SuperId = tree.GetFldValue<int>("SuperId", index);
            return item;
        }

        /// <summary>
        /// 取某个分类的内容
        /// </summary>
        /// <param name="classId">分类内码</param>
        public ESTmpClass GetOne(int classId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassId", classId);
            // Null is returned both when the query fails and when no row has this id, so callers
            // cannot tell the two cases apart from the result.
            if (GetOne() == false)
                return null;
            if (MainTable.RecordNum == 0)
                return null;
            return _GetBO();
        }

        /// <summary>
        /// 取某个用户可见的分类树
        /// </summary>
        /// <param name="userId">用户内码</param>
        public ESTmpClasss GetTree(int userId, bool forDesign=false)
        {
            // No transaction is started in this method, so inTrans stays false for the EndTrans
            // call in finally.
            bool inTrans = false;
            try
            {
                ClearValuesAndFilter();
                string sql = "";
                // The designer tree joins class paths to ES_v_DesignerMenu.Path, while the normal
                // tree joins them to ES_v_UserMenu.MenuIdPath. In both, distinct collapses a class
                // matched by several menu rows, and results are sorted by Level and then OrdNum.
                if (forDesign)
                {
                    sql = "select distinct t.ClassId,t.ClassName,t.SuperId,t.Level,t.OrdNum from ES_v_TmpClassTree t,ES_v_DesignerMenu m where t.ChildPath = m.Path and m.userId = ? Order by t.Level,t.OrdNum ";
                    // PostgreSQL gets the same query with Level in double quotes.
                    if (DBMSType2 == DBMSTypes.PostgreSQL)
                        sql = "select distinct t.ClassId,t.ClassName,t.SuperId,t.\"Level\",t.OrdNum from ES_v_TmpClassTree t,ES_v_DesignerMenu m where t.ChildPath = m.Path and m.userId = ? Order by t.\"Level\",t.OrdNum ";
                }
                else
                {
                    sql = "select distinct t.ClassId,t.ClassName,t.SuperId,t.Level,t.OrdNum from ES_v_TmpClassTree t,ES_v_UserMenu m where t.ChildPath = m.MenuIdPath and m.userId = ? Order by t.Level,t.OrdNum ";
                    if (DBMSType2 == DBMSTypes.PostgreSQL)
                        sql = "select distinct t.ClassId,t.ClassName,t.SuperId,t.\"Level\",t.OrdNum from ES_v_TmpClassTree t,ES_v_UserMenu m where t.ChildPath = m.MenuIdPath and m.userId = ? Order by t.\"Level\",t.OrdNum ";
                }

                cESParams Params = new cESParams();
                DBHelper.SetCol(ref Params, "userId", userId, CLDBCommon.ESDataTypes.Int);
                IESRecordset rst = null;
                ESTmpClasss tmpClasss = new ESTmpClasss();
                rst = m_oDba.ExecQuery(sql, Params);
                while (!rst.eof)
                {
                    ESTmpClass tmpClass = new ESTmpClass();
                    tmpClass.ExistsInDB = true;
                    tmpClass.ClassId = rst.get_fieldsInt("ClassId");
                    tmpClass.ClassId_0 = tmpClass.ClassId;
                    tmpClass.ClassName = rst.get_fieldsText("ClassName");
                    tmpClass.SuperId = rst.get_fieldsInt("SuperId");
                    // Each entry is keyed by its ClassId as text and carries only id, name and
                    // parent.
                    tmpClasss.Add(tmpClass.ClassId.ToString(), tmpClass);
                    rst.MoveNext();
                }

                return tmpClasss;
            }
            catch (Exception ex)
            {
                // Errors are stored through SetErr and null is returned, so callers must check for
                // null before using the tree.
                SetErr(ex);
                return null;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// 取某个分类，如果本地不存在会自动创建
        /// </summary>
        internal int Import_(string classFullName)
        {
            // A null or empty full name returns 0, the same value used for "no parent".
            if (string.IsNullOrEmpty(classFullName))
                return 0;
            ClearValuesAndFilter();
            cESParams Params = new cESParams();
            Params.SetText(0, "classFullName", classFullName);
            // Finds the deepest existing class whose FullName is a whole-segment prefix of the
            // input. A comma is appended on both sides, so for input "A,B,C" the test string
            // "A,B,C," matches the pattern "A,B,%" but not "A,BC,%". Rows are sorted by Level and
            // then by FullName length, both descending, and only the first row is kept.
            string sql = "select {2} * from ES_v_TmpClass where ?+',' like FullName+',%' ESCAPE ''''  order by {0} desc, {1} desc {3}";
            // SQL Server joins strings with +, while the other databases use CONCAT.
            if (DBMSType2 != DBMSTypes.SQLServer)
                sql = "select {2} * from ES_v_TmpClass where CONCAT(?,',') like CONCAT(FullName,',%') ESCAPE ''''  order by {0} desc, {1} desc {3}";
            // Fills in the Level column quoted for this DBMS, len or length for the name length,
            // and either "top 1" at the front or "limit 1" at the end.
            sql = string.Format(sql, SqlHelper.AddSquareBrackets("Level", DBMSType2), DBMSType2 == DBMSTypes.PostgreSQL || DBMSType2 == DBMSTypes.MySQL ? "length(FullName)" : "len(FullName)", DBMSType2 != DBMSTypes.MySQL && DBMSType2 != DBMSTypes.PostgreSQL ? "top 1" : "", DBMSType2 == DBMSTypes.MySQL || DBMSType2 == DBMSTypes.PostgreSQL ? "limit 1" : "");
            IESRecordset recordset = m_oDba.ExecQuery(sql, Params);
            string bestMatchFullName = "";
            int bestMatchClassId = 0;
            if (!recordset.eof)
            {
                bestMatchFullName = recordset.get_fieldsText("FullName");
                bestMatchClassId = recordset.get_fieldsInt("ClassId");

                // The pattern also matches the input's own full name, so an exact match means the
                // class already exists and its id is returned.
                if (bestMatchFullName == classFullName)
                    return bestMatchClassId;
            }

            // Walks the comma-separated segments, building the running prefix and skipping every
            // prefix no longer than the matched name. Each remaining segment becomes a child of
            // the class created or matched just before it. For example, with input "A,B,C" and a
            // match "A,B" with id 7, the prefixes "A" (length 1) and "A,B" (length 3) are skipped,
            // and "A,B,C" (length 5) creates class C under 7. With no match, the name is empty and
            // the id is 0, so the chain starts at top level.
            string[] sa = classFullName.Split(',');
            string cumin = "";
            ESTmpClass newClass = null;
            MainTable.ClearValues();
            for (int i = 0; i < sa.Length; i++)
            {
                if (i > 0)
                    cumin += ",";
                cumin += sa[i];
                if (cumin.Length <= bestMatchFullName.Length)
                    continue;
                newClass = new ESTmpClass();
                newClass.ClassName = sa[i];
                newClass.SuperId = bestMatchClassId;
                // If a creation fails, the id of the deepest class created or matched so far is
                // returned, and the classes already added stay in place.
                if (AddItem(ref newClass) == false)
                    return bestMatchClassId;
                bestMatchClassId = newClass.ClassId;
            }
            return newClass.ClassId;
        }

        /// <summary>
        /// 添加一项
        /// </summary>
        public bool AddItem(ref ESTmpClass x)
        {
            // A new id is always drawn from the system id source, replacing any value the caller
            // set. The ref parameter hands that id and the computed OrdNum back to the caller.
            x.ClassId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdTmpClass);
            x.RefreshDesigner_(m_oConnState);
            ClearValues();
            // Siblings are found by the same parent, using "is null" for the top level to match
            // how _SetBO stores SuperId 0.
            if (x.SuperId == 0)
                MainTable.SetFilter("SuperId", null, "is null");
            else
                MainTable.SetFilter("SuperId", x.SuperId);
            // Siblings are fetched sorted by OrdNum descending, so row 0 holds the largest value.
            // For siblings numbered 1, 2 and 5, the new class gets 6. With no siblings, x.OrdNum
            // keeps whatever the caller set.
            if (MainTable.GetList(true, "OrdNum", "OrdNum desc", false, 1) == false)
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            else if (MainTable.RecordNum > 0)
                x.OrdNum = MainTable.GetFldValue<int>("OrdNum", 0) + 1;
			// _SetBO runs after the sibling lookup so the computed OrdNum is the one written.
			_SetBO(x);
            bool inTrans = false;
            try
            {
                // The insert and the path procedure run in one transaction; EndTrans in finally
                // receives the flag that BeginTrans set.
                BeginTrans(ref inTrans);
                if (Add() == false)
                    return false;
                cESParams Params = new cESParams();
                // For an add, the procedure receives the parent id, which is 0 for a top-level
                // class, together with "," as the separator.
                Params.SetInt(0, "id", x.SuperId);
                Params.SetText(1, "splitChar", ",");
                // The call syntax depends on the database: SQL Server uses exec without
                // parentheses, PostgreSQL uses exec with parentheses, and MySQL uses call.
                string sql = "exec ES_p_AdjustClassPath ?,?";
                if (m_oDba.DBMSType == DBMSTypes.PostgreSQL)
                    sql = "exec ES_p_AdjustClassPath (?,?)";
                else if (m_oDba.DBMSType == DBMSTypes.MySQL)
                    sql = "call ES_p_AdjustClassPath (?,?)";
                m_oDba.ExecSql(ref sql, Params);
                if (CommitTrans(ref inTrans) == false)
                    return false;
                // The log entry is written only after the commit succeeds.
                LogAction(1409, (GetErrMsg(1409) + x.ClassName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESTmpClass.AddItem: " + e.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref inTrans);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        public bool UpdateItem(ref ESTmpClass x)
        {
            // Users who are not admins and not user 1 may update only classes whose CreUid is
            // their own; the check uses the CreUid carried by the passed object.
            if (!st.loginInfo.isAdmin && st.loginInfo.userId != 1)//普通参照的分类老用户不能改
            {
                if (x.CreUid != st.loginInfo.userId)
                {
                    SetErr(1416);
                    return false;
                }
            }
            x.RefreshDesigner_(m_oConnState);
            ClearValues();
            _SetBO(x);
            bool inTrans = false;
            try
            {
                BeginTrans(ref inTrans);
                if (Update() == false)
                    return false;

                cESParams Params = new cESParams();
                // Unlike AddItem, the procedure is given the updated class's own id.
                Params.SetInt(0, "id", x.ClassId);
                Params.SetText(1, "splitChar", ",");
                string sql = "exec ES_p_AdjustClassPath ?,?";
                if (m_oDba.DBMSType == DBMSTypes.PostgreSQL)
                    sql = "exec ES_p_AdjustClassPath (?,?)";
                else if (m_oDba.DBMSType == DBMSTypes.MySQL)
                    sql = "call ES_p_AdjustClassPath (?,?)";
                m_oDba.ExecSql(ref sql, Params);

                if (CommitTrans(ref inTrans) == false)
                    return false;
                LogAction(1410, (GetErrMsg(1410) + x.ClassName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESTmpClass.UpdateItem: " + e.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref inTrans);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// 删除一个分类
        /// </summary>
        /// <param name="id">内码</param>
        public bool DeleteItem(int id)
        {
            // A class that does not exist counts as deleted, so the method returns true without
            // error.
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassId", id);
            if (MainTable.GetOne("ClassName,CreUid") == false)
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            if (MainTable.RecordNum == 0)
                return true;
            int CreUid = MainTable.GetFldValue<int>("CreUid", 0);
            // The same creator rule as UpdateItem applies, but here CreUid is read from the
            // database rather than taken from the caller.
            if (!st.loginInfo.isAdmin && st.loginInfo.userId != 1)//普通参照的分类老用户不能删
            {
                if (CreUid != st.loginInfo.userId)
                {
                    SetErr(1415);
                    return false;
                }
            }
            // The name is kept before the filters are cleared, because the error and log messages
            // below need it.
            string className = MainTable.GetFldText("ClassName", 0);

            //检查此分类下是否已经有下级分类
            ClearValuesAndFilter();
            MainTable.SetFilter("SuperId", id);
            MainTable.GetList(false, "ClassId");
            if (MainTable.ErrNumber != 0)
            {
                SetErr(1405, className);
                return false;
            }
            if (MainTable.RecordNum > 0)
            {
                SetErr(1403);
                return false;
            }
            bool inTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref inTrans);
                MainTable.SetFilter("ClassId", id);
                if (Delete(true) == false)
                    return false;
                // The commit result becomes the return value, and the deletion is logged only when
                // the commit succeeded.
                bool retValue = CommitTrans(ref inTrans);
                if (retValue)
                    LogAction(1411, GetErrMsg(1411, className), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
                return retValue;
            }
            catch (Exception e)
            {
                SetErr("Error in ESTmpClass.DeleteItem: " + e.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref inTrans);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }

        }

        /// <summary>
        /// 取临时分类Tree
        /// </summary>
        /// <param name="superId">上级分类内码，0表示全部</param>
        /// <returns>分类集合</returns>
        public ESTmpClasss GetAll(int superId=0)
        {
            ClearValuesAndFilter();
            // With a non-zero superId, Path must contain the id between dots. For superId 12 the
            // pattern "%.12.%" matches ".3.12.40." but not ".112.". A superId of 0 returns every
            // class.
            if(superId !=0)
                MainTable.SetFilter("Path", string.Format("%.{0}.%", superId), "like");
            // Results are sorted by Level and then OrdNum, with the column names quoted for the
            // current DBMS.
            if (MainTable.GetList(false, "", SqlHelper.AddSquareBrackets("Level,OrdNum", ',', DBMSType2)) == false)
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            ESTmpClasss tmpClasss = new ESTmpClasss();
            ESTmpClass tmpClass = null;
            // Each row becomes an object through _GetBO, so objects carry the original-key copies
            // needed for a later update.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                tmpClass = _GetBO(i);
                tmpClasss.Add(tmpClass);
            }

            return tmpClasss;
        }
        /// <summary>
        /// 更新下级分类的顺序，只能更新下级
        /// </summary>
        /// <param name="subIds">下级的内码列表</param>
        public bool UpdateSubOrder(int id, string subIds)
        {
            // subIds lists child ids in their new order, and each child gets its 1-based position
            // as OrdNum: "8,3,5" gives 8 the value 1, 3 the value 2 and 5 the value 3. An empty
            // list changes nothing and returns true.
            if (string.IsNullOrEmpty(subIds))
                return true;
            ClearValuesAndFilter();
            string[] sa = subIds.Split(',');
            int subId = 0;
            for (int i = 0; i < sa.Length; i++)
            {
                // int.Parse runs before the try block, so an entry that is not a number throws out
                // of this method instead of being recorded through SetErr.
                subId = int.Parse(sa[i]);
                MainTable.SetFldValue("ClassId", subId, subId, i);
                MainTable.SetFldValue("OrdNum", i + 1, i);
            }
            bool inTrans = false;
            try
            {
                BeginTrans(ref inTrans);
                // All rows set above are written in one call, with OrdNum named as the column to
                // update.
                if (MainTable.Update2DB(-1, "", "OrdNum") == false)
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                cESParams Params = new cESParams();
                // The procedure receives the id argument as given by the caller, normally the
                // parent whose children were reordered.
                Params.SetInt(0, "id", id);
                Params.SetText(1, "splitChar", ",");
                string sql = "exec ES_p_AdjustClassPath ?,?";
                if (m_oDba.DBMSType == DBMSTypes.PostgreSQL)
                    sql = "exec ES_p_AdjustClassPath (?,?)";
                if (m_oDba.DBMSType == DBMSTypes.MySQL)
                    sql = "call ES_p_AdjustClassPath (?,?)";
                m_oDba.ExecSql(ref sql, Params);
                if (CommitTrans(ref inTrans) == false)
                    return false;
                LogAction(1413, GetErrMsg(1413, subIds), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESTmpClassRepo.UpdateSubOrder: " + e.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref inTrans);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }
        /// <summary>
        /// 检查唯一性
        /// </summary>
        public bool CheckUnique(ESTmpClass tmpClass)
        {
            // Returns true when no other class has the same name under the same parent. The
            // current ClassId is excluded so that an existing class does not count as its own
            // duplicate.
            ClearValuesAndFilter();
            // A top-level class is stored with SuperId null (_SetBO), which the key check's "SuperId=?" does not find.
            if (tmpClass.SuperId == 0)
            {
                MainTable.SetFilter("SuperId", null, "is null");
                MainTable.SetFilter("ClassName", tmpClass.ClassName);
                MainTable.SetFilter("ClassId", tmpClass.ClassId, "<>");
                // Unique only when the query succeeds and finds no row. On failure, error 1414
                // carries the query error text if there was one, and otherwise the duplicate name.
                if (MainTable.GetList(false, "ClassId") && MainTable.RecordNum == 0)
                    return true;
                SetErr(1414, MainTable.ErrNumber != 0 ? MainTable.ErrDescription : tmpClass.ClassName);
                return false;
            }
            // Loads the new and original values into row 0, so MainTable.CheckUnique can test the
            // SuperId,ClassName key declared in Init_.
            MainTable.SetFldValue("SuperId", tmpClass.SuperId, tmpClass.SuperId_0, 0);
            MainTable.SetFldValue("ClassName", tmpClass.ClassName, tmpClass.ClassName_0);
            MainTable.SetFldValue("ClassId", tmpClass.ClassId, tmpClass.ClassId_0, 0);
            if (MainTable.CheckUnique() == false)
            {
                SetErr(1414, MainTable.ErrDescription);
                return false;
            }
            return true;
        }
        #endregion
    }
}
