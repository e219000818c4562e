/*
 * Stores and loads data-initialization tasks. Each task is a base auto-task row plus one row in
 * the ES_InitDataTask sub table holding RtId and XmlData, linked one-to-one on TaskId. _SetBO and
 * _GetBO map a task object to and from these tables, and the public Get, Save and Delete methods
 * set the filters and run the queries. Save and Delete wrap the table write, the schedule work and
 * the data-reference update in one BeginTrans/CommitTrans/EndTrans block. _GenSpec parses XmlData,
 * optionally renames tables and fields in it, and builds the filter and relation sets that Save
 * records through m_oDataRef.
 */
using System;
using System.Xml;
using CLDBCommon;

namespace ESCore
{
    /// <summary>
    /// 数据库任务的管理
    /// </summary>
    public class ESInitDataTaskRepo : ESAutoTaskRepo
    {

        /// <summary>
        /// Data-reference helper. Every Connect and JoinTrans overload joins it to the accessor
        /// this repo uses, so its reference writes go through the same connection as the task
        /// tables.
        /// </summary>
        private ESDataRef m_oDataRef = new ESDataRef();
        
        /// <summary>
        /// 连接状态管理。
        /// </summary>
        public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            // The base call runs first because m_oDataRef is joined to m_oDba, the accessor the
            // base connection leaves in place.
            base.Connect(st, otherDB, localDbKey);
            m_oDataRef.JoinTrans(m_oDba);
        }
        /// <summary>
        /// 连接数据库
        /// </summary>
        /// <param name="dba"></param>
        public new void Connect(IDBAccessor dba)
        {
            base.Connect(dba);
            m_oDataRef.JoinTrans(m_oDba);
        }

        /// <summary>
        /// 连接本地数据库
        /// </summary>
        /// <param name="key"></param>
        /// <param name="fileName"></param>
        public new void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
            m_oDataRef.JoinTrans(m_oDba);
        }

        /// <summary>
        /// 加入数据库的事务；
        /// </summary>
        /// <param name="dba"></param>
        public new void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            m_oDataRef.JoinTrans(m_oDba);
        }

        /// <summary>
        /// 加入数据库的事务；
        /// </summary>
        /// <param name="dba"></param>
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            // This overload passes the operator itself to the helper, not m_oDba.
            m_oDataRef.JoinTrans(x);
        }

        #region 初始化表结构；1、明细表; 2、任务和明细的关系设置(注意启用事务)

        /// <summary>
        /// 初始化；
        /// </summary>
        protected override void Init_()
        {
            base.Init_();

            #region Sub的定义
            // Declares the sub table: one row per task, keyed by TaskId, saved by add or update
            // together with the main row.
            AddSubTable("ES_InitDataTask", ""/*InDB*/, "", ""/*fltKey*/,true, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "TaskId");

            // TaskId is the key field of the sub row. RtId is limited to 20 characters and XmlData
            // has no length limit set.
            AddFldInSub("ES_InitDataTask", "TaskId", ESDataTypes.TypeInt, ""/*InDB*/, "", 0, true);
            AddFldInSub("ES_InitDataTask", "RtId", ESDataTypes.TypeString, ""/*InDB*/, "", 20, false);
            AddFldInSub("ES_InitDataTask", "XmlData", ESDataTypes.TypeString, ""/*InDB*/, "", 0, false);
            #endregion

            #region 1-1 
            //1-1关系的Fk要放在Sub表上
            AddFk("ES_InitDataTask", /*fk*/"TaskId", "TaskId", Enum_DelAction.cascade, Enum_DelAction.none);
            #endregion
        }

        /// <summary>
        /// 取BO，产生普通BO时的默认方法
        /// </summary>
        protected override void GetBO_()
        {
            // The task-specific mapping lives in _GetBO and _SetBO, which the public methods call
            // directly.
            base.GetBO_();
        }


        /// <summary>
        /// 将BO信息保存到数据表中，产生普通BO时的默认方法
        /// </summary>
        protected override void SetBO_()
        {
            base.SetBO_();
        }

        /// <summary>
        /// Builds a task from main-table row index and its matching sub-table row. If no sub row
        /// has the same TaskId, TaskId, RtId and XmlData keep their defaults (0, "", ""). If
        /// several match, the last one wins.
        /// </summary>
        private ESInitDataTask _GetBO(int index =0)
        {
            ESInitDataTask oResult = new ESInitDataTask();
            ESAutoTask oTask = oResult as ESAutoTask;
            // _GetBO0 fills the base auto-task fields, including Id, which the sub-row match below
            // depends on.
            _GetBO0(ref oTask, index);

            BOTable oT = SubTable("ES_InitDataTask");
            for (int i = 0; i < oT.RecordNum; i++)
            {
                if (oResult.Id == oT.GetFldValue<int>("TaskId", i))
                {
                    oResult.TaskId = oT.GetFldValue<int>("TaskId", i);
                    oResult.RtId = oT.GetFldValue<string>("RtId", i);
                    oResult.XmlData = oT.GetFldValue<string>("XmlData", i);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Writes the task into the tables as a single record. ClearValues runs first so no values
        /// from an earlier load or save remain.
        /// </summary>
        private void _SetBO(ref ESInitDataTask x)
        {
            ClearValues();

            ESAutoTask oTask = x as ESAutoTask;
            _SetBO0(ref oTask);

            BOTable oT = SubTable("ES_InitDataTask");
            // The current and original ids are both given, so an update can locate the existing
            // sub row.
            oT.SetFldValue("TaskId", x.Id, x.Id_0, 0);
            oT.SetFldValue("RtId", x.RtId);
            oT.SetFldValue("XmlData", x.XmlData);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// 通过Id获得
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public ESInitDataTask GetOne(int taskId)
        {
            // Clears values and filters from any earlier query before filtering the main table by
            // id.
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskId", taskId, "=");
            // Returns null both when the query fails and when no row matches. The task is always
            // read from row 0.
            if (!GetOne(false))
            { return null; }
            return this._GetBO();
        }

        /// <summary>
        /// 通过Name得到任务。
        /// </summary>
        /// <param name="taskname">格式：[名字].taskdb</param>
        public ESInitDataTask GetOne(string taskname)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskName", taskname, "=");
            // The TaskType filter keeps tasks of other types with the same name from matching.
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.InitData, "=");
            if (GetOne(false) ==false)
            {
                return null;
            }
            return this._GetBO();
        }

        /// <summary>
        /// 删除任务；包括相关的日程；
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool Delete(int id)
        {
            // needTrans goes by ref to BeginTrans and CommitTrans and by value to EndTrans in
            // finally, so EndTrans also runs on the early return false and on an exception.
            bool needTrans = false;
            try
            {
                ClearFilter();
                this.BeginTrans(ref needTrans);
                // Unfinished schedules of the task are removed before the task row. The sub row
                // follows through the cascade foreign key declared in Init_.
                this.DeleteUnFinishedSche_(id);

                this.MainTable.SetFilter("TaskId", id, "=");
                if (this.Delete(true, true, true) ==false)
                {
                    return false;
                }

                // The helper is rejoined to m_oDba before the reference update, so that update
                // goes through the same accessor as the delete above.
                this.m_oDataRef.JoinTrans(m_oDba);
                // Calling SetDataRef with empty rt, field and table lists for this task id clears
                // the references the task recorded on save.
                this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInInitDataTask, "", "", "", "", "", id.ToString());
                
                this.LogAction(86802, GetErrMsg(86803, id.ToString()), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation);
                return this.CommitTrans(ref needTrans);
            }
            catch (System.Exception ee)
            {
                // Any exception becomes error 86804 and returns false without committing.
                this.SetErr(86804, CESEnum_ErrType.Undefined, ee.Message);
                return false;
            }
            finally
            {
                this.EndTrans(needTrans);
            }
        }

        /// <summary>
        /// 按照rt删除任务。
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        internal bool Delete(string rtId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.InitData, "=");
            SubTable("ES_InitDataTask").SetFilter("RtId", rtId, "=");
            // Returns false only when the query fails. No matching tasks counts as success.
            if (GetList(false) ==false)
            {
                return false;
            }
            if (MainTable.RecordNum ==0)
            {
                return true;
            }
            //items
            ESInitDataTask oTask = null;
            // Tasks are copied out before deleting because Delete(int) clears the filters and
            // reloads MainTable, which would overwrite the rows being walked.
            ESInitDataTasks oTasks = new ESInitDataTasks();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                oTask = this._GetBO(i);
                oTasks.Add(oTask.Name, oTask, oTask.Id);
            }

            bool needTrans = false;
            try
            {
                // The per-task Delete(int) calls run inside this outer transaction. The first
                // failure returns false without reaching CommitTrans.
                this.BeginTrans(ref needTrans);
                for (int i = 0; i < oTasks.Count; i++)
                {
                    oTask = oTasks.Item(i);
                    if (this.Delete(oTask.Id )==false)
                    {
                        return false;
                    }
                }
                return this.CommitTrans(ref needTrans);
            }
            catch (ESCustomedException ee)
            {
                this.SetErr(ee);
                return false;
            }
            catch (System.Exception ee)
            {
                this.SetErr(86804, CESEnum_ErrType.Undefined, ee.Message);
                return false;
            }
            finally
            {
                this.EndTrans(needTrans);
            }

        }

        /// <summary>
        /// 保存任务并生成相关的日程
        /// </summary>
        /// <param name="x">任务实例</param>
        /// <returns>如果成功则返回True，否则返回False</returns>
        public bool Save(ref ESInitDataTask x)
        {
            bool needTrans = false;
            try
            {
                // Add or update is decided from ExistsInDB before anything is written.
                bool isAdd = !x.ExistsInDB;
                // _SetBO loads the task into the tables; Add or Update then persists them.
                this._SetBO(ref x);
                bool bResult = false;
                this.BeginTrans(ref needTrans);
                if (isAdd)
                {
                    bResult = this.Add();
                }
                else
                {
                    bResult = this.Update();
                }
                if (bResult == false)
                {
                    return false;
                }

                // Schedules are saved only after the task row is written, inside the same
                // transaction.
                this.SaveSche_(x);

                ESType_RuleRelation oFld = new ESType_RuleRelation();
                // _GenSpec fills oFld with the related tables, fields, rts and rtfs found in
                // XmlData and rewrites x.XmlData. If XmlData is empty, oFld stays empty. A
                // SetDataRef failure below is thrown and turned into error 86809 by the catch.
                this._GenSpec(ref x, ref oFld);


                //保存引用；
                if (this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInInitDataTask,x.RtId, oFld.RelaRtts,oFld.RelaRtfs
                    , oFld.RelaDataTables, oFld.RelaDataFields
                    , x.Id.ToString()) == false)
                { this.ThrowError(this.m_oDataRef.ErrInfo); }

                // Log codes depend on isAdd: 86805 with message 86807 for an add, 86806 with 86808
                // for an update. The app number comes from the login info.
                this.LogAction(isAdd ? 86805 : 86806, GetErrMsg(isAdd? 86807 : 86808, x.Name), (CESEnum_AppNo)this.st.loginInfo.appNo, CESEnum_LogType.UserOperation);
                return this.CommitTrans(ref needTrans);
            }
            catch (System.Exception ee)
            {
                this.SetErr(86809, CESEnum_ErrType.Undefined, ee.Message);
                return false;
            }
            finally
            {
                this.EndTrans(needTrans);
            }
        }

        /// <summary>
        /// 设置Spec；
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private void _GenSpec(ref ESInitDataTask x, ref ESType_RuleRelation rela,string replaceDtName="", string replaceFldNames="")
        {
            // Empty XmlData leaves both the task and rela unchanged.
            if (String.IsNullOrEmpty(x.XmlData))
            {
                return;
            }
            String strMasterFilterClause = "";
            XmlDocument dom = new XmlDocument();
            dom.LoadXml(x.XmlData);
            XmlElement root = dom.DocumentElement!;

            // para must exist, and LoadXml throws on malformed XML. Either failure reaches the
            // caller's catch block.
            XmlElement para = (XmlElement)root.SelectSingleNode("para")!;
            string sMt = Pubfunc.getNodeAttr(para, "mt", "");
            string sMtOld = sMt;
            string sPk = Pubfunc.getNodeAttr(para, "pk", "");
            string sTp = Pubfunc.getNodeAttr(para, "tp", "");
            // pk and tp are parallel comma lists. tp needs at least as many numeric entries as pk,
            // or Int32.Parse or the index throws.
            string[] fields = sPk.Split(',');
            string[] types = sTp.Split(',');
            string[] names = null;
            string[] names2 = null,arrItem;
            string newFieldNames = "";
            
            // replaceFldNames is a comma list of "table.field:newName" pairs. replaceDtName is one
            // "oldTable:newTable" pair.
            if (!string.IsNullOrEmpty(replaceFldNames))
            { names2 = replaceFldNames.Split(','); }
            if (!string.IsNullOrEmpty(replaceDtName))
            { names = replaceDtName.Split(':'); }
            int i = 0,j;
            string s;
            foreach (string f in fields)
            {
                // For type 1 the condition uses the localized "has value" text (default 有值); other
                // types compare the field with ''. All conditions are joined with the localized
                // "and" text (default 并且).
                if (Int32.Parse(types[i]) == 1)
                {
                    Pubfunc.f_appItemToList(sMt + "." + f + " " + ResourceExternal.LoadResString(6330, "有值"), ref strMasterFilterClause, " " + ResourceExternal.LoadResString(6306, "并且") + " ", false);
                }
                else
                {
                    Pubfunc.f_appItemToList(sMt + "." + f + " <> ''", ref strMasterFilterClause, " " + ResourceExternal.LoadResString(6306, "并且") + " ", false);
                }

                // Example: mt="T1", pk="A,B", tp="1,0" and replaceFldNames="T1.A:X" give the
                // condition "T1.A 有值 并且 T1.B <> ''" and the new pk list "X,B".
                s = f;
                if (names2 != null)
                {
                    foreach (string item in names2)
                    {
                        arrItem = item.Split(':');
                        if (arrItem[0] == sMt + "." + f)
                        {
                            s = arrItem[1];
                            break;
                        }
                    }
                }
                
                Pubfunc.f_appItemToList(s, ref newFieldNames, ",", false);
                i++;
            }
            // pk is rewritten even without replacements, rebuilt from the same field names.
            para.SetAttribute("pk", newFieldNames);

            // mt is renamed only when it equals the old name of the pair, but it is written back
            // whenever replaceDtName is given.
            if (names != null)
            {
                if (sMt == names[0]) { sMt = names[1]; }
                para.SetAttribute("mt", sMt);
            }
            string dtName = "";
            foreach (XmlElement xmlT in para.SelectNodes("t")!)
            {
                dtName = Pubfunc.getNodeAttr(xmlT, "name", "");
                // Each join element adds a "detail.fk <> ''" condition to the same filter as the
                // key fields.
                foreach (XmlElement xmlJoin in xmlT.SelectNodes("jion")!)
                {
                    Pubfunc.f_appItemToList(dtName + "." + Pubfunc.getNodeAttr(xmlJoin, "fk", "") + " <> ''", ref strMasterFilterClause, " " + ResourceExternal.LoadResString(6306, "并且") + " ", false);
                    if (names2 != null)
                    {
                        foreach (string item in names2)
                        {
                            arrItem = item.Split(':');
                            s = arrItem[1];
                            // sMt may already hold the new name here, so pk matches use the
                            // original main-table name.
                            if (arrItem[0] == sMtOld + "." + Pubfunc.getNodeAttr(xmlJoin, "pk", ""))
                            {
                                xmlJoin.SetAttribute("pk", s);
                            }
                            else if (arrItem[0] == dtName + "." + Pubfunc.getNodeAttr(xmlJoin, "fk",""))
                            {
                                xmlJoin.SetAttribute("fk", s);
                            }
                        }
                    }
                   
                }

                if (names != null)
                {
                    // The detail table is renamed only after its joins are handled, so fk matching
                    // above still uses the old detail-table name.
                    if (dtName == names[0]) { dtName = names[1]; }
                    xmlT.SetAttribute("name", dtName);
                }
            }

            cRuleSelectRcId filter = new cRuleSelectRcId();
            filter.RtId = x.RtId;
            filter.FilterCond = strMasterFilterClause;
            // An empty spec from the filter object counts as failure and is thrown with its error
            // info.
            if (string.IsNullOrEmpty(filter.GetSpec_(this.m_oConnState, replaceDtName,replaceFldNames, false)))
            {
                this.ThrowError(filter.ErrInfo);
            }
            // The filter's relation sets are merged into rela, so a caller can gather relations
            // over several calls.
            Pubfunc.f_mergeSet(filter.Rela.RelaDataTables, ref rela.RelaDataTables);
            Pubfunc.f_mergeSet(filter.Rela.RelaDataFields, ref rela.RelaDataFields);
            Pubfunc.f_mergeSet(filter.Rela.RelaRtts, ref rela.RelaRtts);
            Pubfunc.f_mergeSet(filter.Rela.RelaRtfs, ref rela.RelaRtfs);
            // The document element's OuterXml is stored, so any XML declaration in the original
            // text is not kept.
            x.XmlData = root.OuterXml;
        }

        internal bool RefreshSpec_(string rtIds, string taskIds,string replaceDtName="", string replaceFldNames="")
        {
            bool needTrans = false;
            try
            {
                BOTable oT = this.SubTable("ES_InitDataTask");
                // rtIds and taskIds are paired by position. taskIds needs at least as many numeric
                // entries as rtIds.
                string[] rts = rtIds.Split(',');
                string[] tasks = taskIds.Split(',');
                for (int i = 0; i < rts.Length; i++)
                {
                    oT.SetFilter("RtId", rts[i], "=");
                    oT.SetFilter("TaskId", int.Parse(tasks[i]), "=");
                    this.GetSubTableByFilter(oT.TableName);
                }
                // Returns true without opening a transaction when nothing matched.
                if (oT.RecordNum == 0) { return true; }
                this.BeginTrans(ref needTrans);

                ESInitDataTask oTask =null;
                ESType_RuleRelation rela =null;

                // Each row is rebuilt only from the sub-table fields. The relations _GenSpec
                // collects here are discarded, and only the rewritten XmlData is kept.
                for (int i = 0; i < oT.RecordNum; i++)
                {
                    oTask = new ESInitDataTask();
                    oTask.TaskId = oT.GetFldValue<int>("TaskId", i);
                    oTask.RtId = oT.GetFldValue<string>("RtId", i);
                    oTask.XmlData = oT.GetFldValue<string>("XmlData", i);

                    rela = new ESType_RuleRelation();
                    this._GenSpec(ref oTask, ref rela, replaceDtName,replaceFldNames);
                    oT.SetFldValue("XmlData", oTask.XmlData, i);
                }

                // Writes the XmlData column of the loaded rows back in one call.
                oT.Update2DB(-1, "" ,"XmlData");

                return this.CommitTrans(ref needTrans);
            }
            catch (System.Exception ee)
            {
                this.SetErr("Error in ESInitDataTaskRepo.RefreshSpec_: " + ee.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(needTrans);
            }
        }

        /// <summary>
        /// 刷新和修改任务后，调用此方法更新日程
        /// </summary>
        /// <param name="plan"></param>
        /// <returns></returns>
        public bool RefreshSche(ESInitDataTask plan)
        {
            try
            {
                // No transaction is opened here. The pending schedules are removed before a new
                // one is created.
                this.DeleteUnFinishedSche_(plan.Id);

                DateTime lastTime = this.GetLastPTime(plan.Id);
                DateTime nexttime = plan.Schedule.GetNextTime(lastTime);
                // If the next time after the last run has already passed, it is recomputed from
                // now, so no schedule is created for a past time.
                if (nexttime < DateTime.Now)
                {
                    nexttime = plan.Schedule.GetNextTime(DateTime.Now);
                }

                return this.NewSche(plan.Id, nexttime);
            }
            catch (System.Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
        }


        /// <summary>
        /// 检查唯一性；Name是否重复；
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool CheckUnique(ESInitDataTask x, ref string msg)
        {
            ClearValues();
            // Current and original values of id, name and type are set on row 0 so CheckUnique can
            // compare the name against other tasks. msg is changed only on failure.
            MainTable.SetFldValue("TaskId", x.Id, x.Id_0, 0);
            MainTable.SetFldValue("TaskName", x.Name, x.Name_0);
            MainTable.SetFldValue("TaskType", (int)x.TaskType , (int)x.TaskType, 0);
            bool b = MainTable.CheckUnique();
            if (b == false)
            { msg = MainTable.ErrDescription; }
            return b;
        }


        /// <summary>
        /// 查询全部
        /// </summary>
        /// <returns></returns>
        public ESInitDataTasks GetAll()
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.InitData, "=");
            // Returns null only on query failure. With no rows the result is an empty list.
            if (this.GetList(true) == false)
            {
                return null;
            }
            ESInitDataTask oTask = null;
            ESInitDataTasks oTasks = new ESInitDataTasks();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                oTask =this._GetBO(i);
                oTasks.Add(oTask.Name, oTask, oTask.Id);
            }
            return oTasks;
        }

        /// <summary>
        /// 取rt对应的设计用临时任务
        /// </summary>
        /// <returns></returns>
        public ESInitDataTask GetOneTmpDesign(string rtId)
        {
            try
            {
                //先从任务表中查找rtId对应的任务；
                ClearValuesAndFilter();
                // The temporary design task is matched by the name prefix plus the rt id, followed
                // by "(" and anything after it.
                MainTable.SetFilter("TaskName", "tmp_dgn_initdatatask_" + rtId+"(%", "like");
                MainTable.SetFilter("TaskType", CESEnum_AutoTaskType.InitData, "=");

                // The first query fetches only TaskId from row 0. The full task is then reloaded
                // by that id.
                if (MainTable.GetOne("TaskId") == false)
                { this.ThrowError(MainTable.ErrInfo); }
                int iTaskId = MainTable.GetFldValue<int>("TaskId", 0);

                ClearValuesAndFilter();
                MainTable.SetFilter("TaskId", iTaskId, "=");
                if (GetOne(false) == false)
                { this.ThrowError(this.ErrInfo); }
                return _GetBO(0);
            }
            catch(Exception ee)
            {
                // Any failure, including a failed query, is recorded and returns null.
                SetErr(ee);
                return null;
            }

        }


        #endregion
    }
}
