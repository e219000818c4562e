/*
 * Loads, saves, lists and deletes auto-fill plans, each stored as a task main-table row plus a
 * matching ES_AFPlan sub-table row joined on TaskId. _GetBO and _GetBO_Sche copy loaded rows into
 * an ESAFPlan and its schedule. _SetBO and _SetBO_AFPlan write a plan back into both tables before
 * Add or Update runs. Public reads clear values and filters, run the query, build the plans and
 * then resolve report and user names with direct parameterised SQL. Save and RefreshSche wrap
 * their writes in BeginTrans/CommitTrans, and failures are caught, recorded with SetErr and
 * returned as null or false.
 */
using System;
using CLDBCommon;
using ESBasic;
using System.Data.Common;

namespace ESCore
{
    /// <summary>
    /// ESAFPlanRepo 的摘要说明
    /// </summary>
    public partial class ESAFPlanRepo : ESAutoTaskRepo
    {
        public ESAFPlanRepo()
        {
        }

        #region 初始化

        protected override void GetBO_()
        {
            
        }

        protected override void SetBO_()
        {

        }

        /// <summary>
        /// 生产BO
        /// </summary>
        /// <param name="index">ES_AFPlan子表的index</param>
        /// <returns></returns>
        private ESAFPlan _GetBO(int index=0)
        {
            // Reads sub-table row index, then takes the name, enabled flag and schedule from the
            // main-table row with the same TaskId. Id_0 is set equal to Id and ExistsInDB to true,
            // so a later Save treats the plan as an update.
            ESAFPlan plan = new ESAFPlan();
            BOTable subTable = SubTable("ES_AFPlan");
            plan.Id = subTable.GetFldValue<int>("TaskId", index);
            plan.Id_0 = plan.Id;
            plan.ExistsInDB = true;
            plan.UserId = subTable.GetFldValue<int>("UserId", index);
            plan.RtIds = subTable.GetFldValue<string>("RtIds", index);
            plan.CreatorId = subTable.GetFldValue<int>("CreatorId", index);
            plan.Type = subTable.GetFldValue<int>("Type", index);
            // Integer flags are stored as 0/1, and only the value 1 reads as true, so any other
            // stored number gives false.
            plan.ValidNotNull =subTable.GetFldValue<int>("ValidNotNull", index) == 1;
            plan.TempSave = subTable.GetFldValue<int>("TempSave", index) == 1;

            // If no main row has this TaskId, taskIndex stays 0 and the name and schedule come
            // from the first main row. When several rows match, the last one wins because the loop
            // never stops early.
            int taskIndex = 0;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                if (MainTable.GetFldValue<int>("TaskId", i) == subTable.GetFldValue<int>("TaskId", index))
                {
                    taskIndex = i;
                }
            }
            plan.Name = MainTable.GetFldValue<string>("TaskName", taskIndex);
            plan.UserIds= subTable.GetFldValue<string>("UserIds", index);
            plan.FillType = subTable.GetFldValue<int>("FillType", index);
            // Enable is read the other way round from the sub-table flags: any non-zero value
            // counts as enabled, and _SetBO writes it as 1 or 0.
            plan.Enable = MainTable.GetFldValue<int>("Enable", taskIndex) != 0;
            ESSchedule sche = plan.Schedule;
            _GetBO_Sche(ref sche, taskIndex);
            return plan;
        }

        /// <summary>
        /// Copies every schedule column of main-table row index into x, casting Cycle from int to
        /// the time-unit enum. Column names differ from property names (Wk, Md, Tod, HInterval),
        /// and _SetBO writes the same columns back.
        /// </summary>
        private void _GetBO_Sche(ref ESSchedule x, int index = 0)
        {

            x.Cycle = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("Cycle", index);
            x.CycleNum = MainTable.GetFldValue<int>("CycleNum", index);
            x.Wks = MainTable.GetFldValue<string>("Wk", index);
            x.MonthDay = MainTable.GetFldValue<int>("Md", index);
            x.TimesOneDay = MainTable.GetFldValue<int>("Tod", index);
            x.StartTime = MainTable.GetFldValue<DateTime>("StartTime", index);
            x.EndTime = MainTable.GetFldValue<DateTime>("EndTime", index);
            x.ValUnit = MainTable.GetFldValue<int>("IntervalUnit", index);
            x.Interval = MainTable.GetFldValue<int>("HInterval", index);
            x.Months = MainTable.GetFldValue<string>("Months", index);
            x.BaseTime = MainTable.GetFldValue<DateTime>("BaseTime", index);
            x.CustomInterval = MainTable.GetFldValue<int>("CustomInterval", index);
            x.CustomUnit = MainTable.GetFldValue<int>("CustomUnit", index);
            x.Times = MainTable.GetFldValue<int>("Times", index);
        }

        /// <summary>
        /// Writes main-table row index and then the plan's ES_AFPlan row. TaskId is passed with the
        /// original value Id_0 beside the current Id. CTime is stamped with the current time on
        /// every save, updates as well as inserts.
        /// </summary>
        private void _SetBO(ESAFPlan plan, int index = 0)
        {
            MainTable.SetFldValue("TaskId", plan.Id, plan.Id_0, index);
            MainTable.SetFldValue("TaskName", plan.Name, index);
            MainTable.SetFldValue("TaskType",CESEnum_AutoTaskType.AutoFill, index);
            MainTable.SetFldValueCurrentTime("CTime", index);

            //调度定义：sch
            MainTable.SetFldValue("SchType", 1, index);
            MainTable.SetFldValue("Cycle", plan.Schedule.Cycle, index);
            MainTable.SetFldValue("CycleNum", plan.Schedule.CycleNum, index);
            MainTable.SetFldValue("Wk", plan.Schedule.Wks, index);
            MainTable.SetFldValue("Md", plan.Schedule.MonthDay, index);
            MainTable.SetFldValue("Tod", plan.Schedule.TimesOneDay, index);
            MainTable.SetFldValue("StartTime", plan.Schedule.StartTime, index);
            MainTable.SetFldValue("EndTime", plan.Schedule.EndTime, index);
            MainTable.SetFldValue("HInterval", plan.Schedule.Interval, index);
            // SchDesc, TaskType, SchType and CTime are only written here; _GetBO and _GetBO_Sche
            // never read them back.
            MainTable.SetFldValue("SchDesc", plan.Schedule.Description(), index);
            MainTable.SetFldValue("IntervalUnit", plan.Schedule.ValUnit, index);
            MainTable.SetFldValue("Months", plan.Schedule.Months, index);
            MainTable.SetFldValue("Enable", plan.Enable ? 1 : 0, index);

            MainTable.SetFldValue("BaseTime", plan.Schedule.BaseTime, index);
            MainTable.SetFldValue("CustomInterval", plan.Schedule.CustomInterval, index);
            MainTable.SetFldValue("CustomUnit", plan.Schedule.CustomUnit, index);
            MainTable.SetFldValue("Times", plan.Schedule.Times, index);

            _SetBO_AFPlan(plan, index);
        }

        /// <summary>
        /// RtNames is stored here, but _GetBO does not read it; the read paths recompute it from
        /// RtIds through GetRtNames. Booleans are written as 1/0 to match the == 1 test in _GetBO.
        /// </summary>
        private void _SetBO_AFPlan(ESAFPlan plan, int index = 0)
        {
            BOTable subTable = SubTable("ES_AFPlan");
            subTable.SetFldValue("TaskId", plan.Id, plan.Id_0, index);
            subTable.SetFldValue("UserId", plan.UserId, index);
            subTable.SetFldValue("RtIds", plan.RtIds, index);
            subTable.SetFldValue("RtNames", plan.RtNames, index);
            subTable.SetFldValue("CreatorId", plan.CreatorId, index);
            subTable.SetFldValue("Type", plan.Type, index);
            subTable.SetFldValue("ValidNotNull", plan.ValidNotNull ? 1 : 0 , index);
            subTable.SetFldValue("UserIds", plan.UserIds, index);
            subTable.SetFldValue("FillType", plan.FillType, index);
            subTable.SetFldValue("TempSave", plan.TempSave ? 1 : 0, index);
        }

        /// <summary>
        /// 获取单个计划
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public ESAFPlan GetOnePlan(int taskId)
        {
            try
            {
                // Values and filters are reset so conditions left from an earlier call on this
                // repository do not narrow the TaskId lookup.
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("TaskId", taskId);
                // A failed or empty load is turned into an exception, so the catch below records
                // the error and the caller gets null.
                if (!this.GetOne(false,"","",true,false))
                {
                    ThrowError(this.ErrInfo);
                }
                ESAFPlan plan = _GetBO(0);

                // Names are resolved after loading. The user lookups return an empty string when
                // the id has no user.
                plan.RtNames=this.GetRtNames(plan.RtIds);
                plan.UserName=GetUserNameById(plan.UserId);
                plan.CreatorName=GetUserNameById(plan.CreatorId);

                return plan;
            }
            catch (Exception ee)
            {
                SetErr(ee);
                return null;
            }
        }

        /// <summary>
        /// Fetches only the TaskId of the task with this exact name and TaskType 3, then hands it
        /// to the id overload, which clears filters again and loads the full plan with its sub-row.
        /// </summary>
        public ESAFPlan GetOnePlan(string taskName)
        {
            try
            {
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("TaskName", taskName);
                MainTable.SetFilter("TaskType", 3);
                if (!this.MainTable.GetOne("TaskId", false))
                {
                    ThrowError(this.MainTable.ErrInfo);
                }
                int taskId = MainTable.GetFldValue<int>("TaskId", 0);

                return this.GetOnePlan(taskId);

            }
            catch (Exception ee)
            {
                SetErr(ee);
                return null;
            }
        }

        /// <summary>
        /// 获取报表名称
        /// </summary>
        /// <param name="rtIds">多个报表用英文逗号隔开</param>
        /// <returns></returns>
        private string GetRtNames(string rtIds)
        {
            // Builds an IN list with one ? placeholder and one text parameter per comma-separated
            // id; for example "12,15" gives two parameters and two placeholders. Ids are neither
            // trimmed nor parsed here, and null or empty input returns "" without a query.
            string id = "";
            string name = "";
            if (string.IsNullOrEmpty(rtIds))
            {
                return "";
            }

            cESParams p = new cESParams();
            string sql = "select rtName from " + DBHelper.GetTableName("ES_Tmp");
            string[] ids = rtIds.Split(',');
            for (int i = 0; i < ids.Length; i++)
            {
                p.SetText(i, "", ids[i]);
                Pubfunc.f_appItemToList("?", ref id, ",");
            }
            sql += " where rtId in (" + id + ")";

            IESRecordset rs = dba.ExecQuery(sql, p);
            // Names come in the order the query returns them, which need not follow the order of
            // rtIds. An id with no matching row adds no name.
            for (int i = 0; i < rs.rowCount; i++)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText("rtName",""), ref name);
                rs.MoveNext();
            }
            return name;
        }

        /// <summary>
        /// 刷新计划的调度
        /// </summary>
        /// <param name="plan"></param>
        /// <returns></returns>
        public bool RefreshSche(ESAFPlan plan)
        {
            // BeginTrans fills existTransation, and the same flag goes to CommitTrans and to
            // EndTrans in finally, which runs on success and on error.
            bool existTransation = false;
            try
            {
                BeginTrans(ref existTransation);
                //先删除原来的所有调度后，再重新创建一个调度。

                this.DeleteUnFinishedSche_(plan.Id);

                // Unfinished schedule entries for the plan were removed just above, so this call
                // leaves exactly one newly created entry. The last reference time seeds the next
                // run.
                DateTime ptime = this.GetLastPTime(plan.Id);

                //以上一次参考时间开始创建新的调度。
                DateTime nextTime = plan.Schedule.GetNextTime(ptime);

                // If the time computed from the last reference time has already passed, the next
                // time is computed again from now, so a missed run is not scheduled in the past.
                if (nextTime < DateTime.Now)//已经错过了就以当前时间后推。
                {
                    nextTime = plan.Schedule.GetNextTime(DateTime.Now);
                }
                this.NewSche(plan.Id, nextTime);

                return CommitTrans(ref existTransation);
            }
            catch (System.Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally
            {
                EndTrans(existTransation);
            }
        }

        /// <summary>
        /// plan.Id==0 insert else update。
        /// </summary>
        /// <param name="plan"></param>
        /// <returns></returns>
        public bool Save(ESAFPlan plan)
        {
            // A plan counts as new only when Id_0 is 0 and ExistsInDB is false. In that case a
            // fresh id is drawn from the system id generator before _SetBO, so the main row and
            // the ES_AFPlan row get the same TaskId.
            bool existTransation = false;
            try
            {
                this.ClearValuesAndFilter();

                BeginTrans(ref existTransation);

                //新建的时候才要获取id
                if (plan.Id_0 == 0 && !plan.ExistsInDB)
                {
                    plan.Id = DBHelper.GetSysId(dba, CESEnum_SysId.SysIdAutoTaskId);
                }

                _SetBO(plan);

                if (plan.Id_0 == 0 && !plan.ExistsInDB)//Insert
                {
                    if (!this.Add(true, "", true))
                    {
                        ThrowError(this.ErrInfo);
                    }

                    // AfterSave_ copies Id into Id_0 and sets ExistsInDB, so saving the same
                    // object again goes down the update branch.
                    plan.AfterSave_();
                }
                else
                {
                    if (!this.Update(true, "", false, ""))
                    {
                        ThrowError(this.ErrInfo);
                    }
                }

                // The schedule is rebuilt on every save, insert or update, between this method's
                // BeginTrans and CommitTrans.
                this.RefreshSche(plan);

                return this.CommitTrans(ref existTransation);
            }
            catch (System.Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally
            {
                EndTrans(existTransation);
            }
        }


        /// <summary>
        /// Loads the plan first so its name and schedule description are available for the log
        /// entry. An unknown id returns false, with the error left by GetOnePlan.
        /// </summary>
        public bool DeleteById(int planId)
        {

            bool existTransation = false;
            try
            {
                this.ClearValuesAndFilter();

                ESAFPlan plan = this.GetOnePlan(planId);
                if(plan == null)
                {
                    return false;
                }

                if (!this.Delete(plan.Id))
                {
                    ThrowError(ErrInfo);
                }
                // The log text is built from resource strings plus the plan name and schedule
                // description, and is tagged with the session id and app number of the current
                // login.
                DBHelper.LogAction(new ESLogItem(ResourceExternal.Name(54411), //自动取数
                    ResourceExternal.ErrMsg(54412,new string[] { plan.Name}) + " " + plan.Schedule.Description(),
                        CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "") { SesId = st.loginInfo.sesId , AppNo = st.loginInfo.appNo, LogType=1 }, 
                    dba, st);
      
                return true;
            }
            catch (System.Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally 
            {
                EndTrans(existTransation);
            }
        }

        /// <summary>
        /// 检查自动计划名是否存在
        /// </summary>
        /// <param name="name">计划名称</param>
        /// <returns></returns>
        public bool CheckUnique(string name)
        {
            // TaskName and TaskType 3 are set as field values of record 0, not as filters, and
            // MainTable.CheckUnique(0) decides the result. An exception yields false.
            try
            {
                ClearValuesAndFilter();
                MainTable.SetFldValue("TaskName", name);
                MainTable.SetFldValue("TaskType", 3);//报表自动任务
                return MainTable.CheckUnique(0);
            }
            catch (Exception ee)
            {
                SetErr(ee);
                return false;
            }
        }

        /// <summary>
        /// 获取自动计划列表
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public ESAFPlans GetListPlan(int userId = 0,int type=-1)
        {
            // The defaults mean no filter: type -1 skips the Type condition and userId 0 skips the
            // CreatorId condition on ES_AFPlan. TaskType 3 is always applied to the main table.
            try
            {
                this.ClearValuesAndFilter();
                BOTable subTable = this.SubTable("ES_AFPlan");
               
                
                if (type != -1)
                {
                    subTable.SetFilter("Type", type);
                }

                

                if (userId != 0)
                {
                    subTable.SetFilter("CreatorId", userId);
                    
                }

              

                MainTable.SetFilter("TaskType", 3);
                if (!this.GetList(true, false, "", false, "", "", false, false))
                {
                    ThrowError(this.MainTable.ErrInfo);
                }

                ESAFPlans plans = new ESAFPlans();
                ESAFPlan plan;
                // The loop walks sub-table rows, not main rows, and _GetBO finds each row's main
                // record by TaskId. Each plan costs extra queries for its report names and two
                // user names.
                for (int i = 0; i < subTable.RecordNum; i++)
                {
                    plan = _GetBO(i);

                    plan.RtNames= this.GetRtNames(plan.RtIds);
                    plan.UserName = GetUserNameById(plan.UserId);
                    plan.CreatorName = GetUserNameById(plan.CreatorId);

                    plans.Add(plan);
                }

                return plans;
 
            }
            catch (Exception ee)
            {
                SetErr(ee);
                return null;
            }
        }

        /// <summary>
        /// 获取apiDbName
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        private string GetDBNameByAppId(int appId)
        {
            // Opens a separate ESApplicationRepo on the same st context and returns the name it
            // reports for appId.
            ESApplicationRepo app = new ESApplicationRepo();
            app.Connect(st , "", "");
            string name = app.GetDBNameByAppId(appId);
            return name;
        }

        /// <summary>
        /// 根据给定的userId获取用户名称
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        private string GetUserNameById(int userId)
        {
            //查询ES_User和ES_UserExt_[appId]的表，获取用户名称        
            cESParams p = new cESParams();
            // Reads UserName from the ES_v_User view with the id bound as a parameter. When no row
            // matches, string.Empty is returned rather than null.
            string sql = "select UserName from "+DBHelper.GetTableName("ES_v_User","");
            sql+= " where UserId=?";
            p.SetInt(0, "UserId", userId);

            IESRecordset rs = dba.ExecQuery(sql, p);
            if (rs.eof)
            {
                return string.Empty;
            }
            return rs.get_fieldsText("UserName","");
       }

        /// <summary>
        /// 根据给定的userIds获取用户名称
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        private string GetUserNamesByIds(string userIds)
        {
            //查询ES_User和ES_UserExt_[appId]的表，获取用户名称        
            cESParams p = new cESParams();
            // Each comma-separated entry is trimmed and parsed, and non-integer entries are
            // skipped, so "3, x,7" binds 3 and 7 behind two ? placeholders. With no valid id the
            // method returns "" without querying.
            string sql = "select UserName from " + DBHelper.GetTableName("ES_v_User", "");
            string ids = "";
            int n = 0;
            foreach (string s in userIds.Split(','))
            {
                int uid;
                if (int.TryParse(s.Trim(), out uid))
                {
                    p.SetInt(n, "UserId", uid);
                    Pubfunc.f_appItemToList("?", ref ids, ",");
                    n++;
                }
            }
            if (ids == "")
            {
                return "";
            }
            sql += " where UserId in(" + ids + ")";

            IESRecordset rs = dba.ExecQuery(sql, p);
            string str = "";
            // Names are gathered as ",a,b" and the leading comma is trimmed, giving "a,b".
            while (!rs.eof)
            {
                str += "," + rs.get_fieldsText("UserName","");
                rs.MoveNext();
            }
            if (!string.IsNullOrWhiteSpace(str))
                return str.TrimStart(',');
            else
                return str;
        }

        /// <summary>
        /// 获取计划
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public ESAFPlan GetOneTmpDesignPlan(string rtId)
        {
            try
            {
                this.ClearValuesAndFilter();
                // Matches a task name that starts with tmp_dgn_fill_, then rtId and an opening
                // parenthesis; for example rtId R1 matches tmp_dgn_fill_R1(…). Only that task's
                // TaskId is read in this first step.
                this.MainTable.SetFilter("TaskName", "tmp_dgn_fill_" + rtId + "(%", "like");
                MainTable.SetFilter("TaskType", CESEnum_AutoTaskType.AutoFill);
                if (!this.MainTable.GetOne("TaskId", false))
                {
                    ThrowError(this.MainTable.ErrInfo);
                }
                int taskId = MainTable.GetFldValue<int>("TaskId", 0);
                // Values and filters are cleared again before the full load; otherwise the name
                // and type filters would still apply together with TaskId.
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("TaskId", taskId);
                if (!this.GetOne(false, "", "", true, false))
                {
                    ThrowError(this.ErrInfo);
                }
                ESAFPlan plan = _GetBO(0);

                plan.RtNames = this.GetRtNames(plan.RtIds);
                // Unlike GetOnePlan, UserName here joins the names of all UserIds. Lookups are
                // skipped when UserIds is blank or CreatorId is 0, which leaves the default empty
                // names.
                if (!string.IsNullOrWhiteSpace(plan.UserIds))
                {
                    plan.UserName = GetUserNamesByIds(plan.UserIds);
                }
                if (plan.CreatorId != 0)
                {
                    plan.CreatorName = GetUserNameById(plan.CreatorId);
                }

                return plan;
            }
            catch (Exception ee)
            {
                SetErr(ee);
                return null;
            }
        }
        #endregion
    }
}
