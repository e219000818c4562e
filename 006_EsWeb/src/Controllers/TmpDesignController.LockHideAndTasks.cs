/*
 * Stores and loads per-template settings for the design screen: lock and hide expressions with
 * their data sources and join conditions, notices, an auto-fill plan, scheduled delete, resave and
 * init-data tasks, operation groups and reminder texts. Each action reads its inputs from Request,
 * opens the repositories it needs on thisConn.m_stateForBradeTix, loads the stored record by RtId,
 * overlays the posted values, saves, and answers through Api, sending repository failures to
 * EchoError. The plan and task save actions follow one pattern: keep the stored record when its Id
 * is nonzero, otherwise adopt the posted object as a new record, stamp creator or updater fields,
 * normalize the bound ESSchedule, save, then send an AutoTask message. ClearNotUseDataSource
 * prunes data source lists before lock and hide settings are stored. TmpRmdDesc2Spec converts
 * reminder placeholders between their stored codes and readable names.
 */
using GaldeNix;
using EsWeb.Models;
using EsWeb.Utility;
using LdapForNet.Native;
using Microsoft.AspNetCore.Mvc;
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace EsWeb.Controllers
{
    public partial class TmpDesignController : BaseApiController
    {
        #region 保存及锁定数据隐藏
        /// <summary>
        /// 保存临时表锁定
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveTmpLockExp()
        {
            string rtId = Request["RtId"];

            // Two separate lock settings are handled side by side: a lock expression and a
            // lock-delete expression, each with its own flag, text, join conditions ("conds" /
            // "conds_del") and data source list ("dts" / "dts_del").
            bool ifLockByExp = ConvertHelper.ToBoolean(Request["IfLockByExp"]);
            bool ifLockDeleteByExp = ConvertHelper.ToBoolean(Request["IfLockDeleteByExp"]);
            string lockExpText = Request["LockExpText"];
            string lockDeleteExpText = Request["LockDeleteExpText"];
            // The conditions and data sources arrive as JSON arrays, the same shape that
            // GetLockInfo returns, so the client can send back what it loaded.
            List<LinkCondParam> conds = ConvertHelper.ToJsonObj<List<LinkCondParam>>(Request["conds"]);
            List<RulesDsModel> dts = ConvertHelper.ToJsonObj<List<RulesDsModel>>(Request["dts"]);
            List<LinkCondParam> conds_del = ConvertHelper.ToJsonObj<List<LinkCondParam>>(Request["conds_del"]);
            List<RulesDsModel> dts_del = ConvertHelper.ToJsonObj<List<RulesDsModel>>(Request["dts_del"]);

            // Only the Name of each posted data source is kept, as a comma-separated list. For
            // example, sources named A and B give "A,B".
            string lockDts = string.Join(",", dts.Select(o => o.Name));
            string lockDeleteDts = string.Join(",", dts_del.Select(o => o.Name));

            cTmpRepo cmd = new cTmpRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);


            // The template record is loaded and then changed in place, so every template property
            // that this action does not set keeps its stored value.
            cTmp cr = cmd.GetOne(rtId);
            if (cr == null)
            {
                EchoError(cmd);
            }

            // Runs before the properties are assigned so that LockDts and LockDeleteDts hold the
            // pruned lists, with unreferenced source names already dropped. Each list is pruned
            // against its own expression and its own join conditions.
            ClearNotUseDataSource(lockExpText, LinkCondParam.ToXml(conds), ref lockDts);
            ClearNotUseDataSource(lockDeleteExpText, LinkCondParam.ToXml(conds_del), ref lockDeleteDts);

            cr.IfLockByExp = ifLockByExp;
            cr.IfLockDeleteByExp = ifLockDeleteByExp;
            cr.LockExpText = lockExpText;
            cr.LockDeleteExpText = lockDeleteExpText;
            // The conditions are stored as XML built by LinkCondParam.ToXml. GetLockInfo reads
            // them back with LinkCondParam.FromXml.
            cr.LockJoinCond = LinkCondParam.ToXml(conds);
            cr.LockDeleteJoinCond = LinkCondParam.ToXml(conds_del);
            cr.LockDts = lockDts;
            cr.LockDeleteDts = lockDeleteDts;

            // UpdateProp receives the record by ref and writes the modified properties. A false
            // return is sent to EchoError together with the repository.
            if (!cmd.UpdateProp(ref cr))
            {
                EchoError(cmd);
            }

            return Api();
        }

        /// <summary>
        /// 保存隐藏表达式
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveTmpHidExp()
        {
            string rtId = Request["RtId"];

            // Same flow as SaveTmpLockExp, but with a single hide expression, its flag, its join
            // conditions and its data source list.
            bool ifHidByExp = ConvertHelper.ToBoolean(Request["IfHidByExp"]);
            string hidExpText = Request["HidExpText"];
            List<LinkCondParam> conds = ConvertHelper.ToJsonObj<List<LinkCondParam>>(Request["conds"]);
            List<RulesDsModel> dts = ConvertHelper.ToJsonObj<List<RulesDsModel>>(Request["dts"]);
            string hidDts = string.Join(",", dts.Select(o => o.Name));

            cTmpRepo cmd = new cTmpRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);


            cTmp cr = cmd.GetOne(rtId);
            if (cr == null)
            {
                EchoError(cmd);
            }

            // Prunes hidDts against the hide expression and its join conditions before the list is
            // stored in HidDts.
            ClearNotUseDataSource(hidExpText, LinkCondParam.ToXml(conds), ref hidDts);

            cr.IfHidByExp = ifHidByExp;
            cr.HidExpText = hidExpText;
            cr.HidJoinCond = LinkCondParam.ToXml(conds);
            cr.HidDts = hidDts;

            if (!cmd.UpdateProp(ref cr))
            {
                EchoError(cmd);
            }

            return Api();
        }

        /// <summary>
        /// 获取数据临时表锁定，数据隐藏数据
        /// </summary>
        /// <returns></returns>
        public ApiResult GetLockInfo()
        {
            // The key here is lowercase "rtId", while the save actions read "RtId".
            string rtId = Request["rtId"];

            cTmpRepo repo = new cTmpRepo();
            repo.Connect(thisConn.m_stateForBradeTix);

            cTmp cr = repo.GetOne(rtId);
            ESDBTables tables = new ESDBTables();
            ESDBTableRepo tableRepo = new ESDBTableRepo();
            tableRepo.Connect(thisConn.m_stateForBradeTix);
            // The stored comma-separated name list is split, and each name is resolved to a full
            // table definition with its fields. Names for which GetOne returns null are skipped
            // silently, so a source that no longer exists drops out of the response.
            var tableNames = cr.LockDts.Split(',');
            foreach (string tableName in tableNames)
            {
                var table = tableRepo.GetOne(tableName, withFlds: true);
                if (table != null)
                {
                    tables.Add(table);
                }
            }

            // The lock-delete sources are resolved the same way into a separate collection, so the
            // two lock settings stay apart in the response.
            ESDBTables deleteTables = new ESDBTables();
            tableNames = cr.LockDeleteDts.Split(',');
            foreach (string tableName in tableNames)
            {
                var table = tableRepo.GetOne(tableName, withFlds: true);
                if (table != null)
                {
                    deleteTables.Add(table);
                }
            }
            //设置联系条件
            List<LinkCondParam> conds = LinkCondParam.FromXml(cr.LockJoinCond);
            List<LinkCondParam> conds_delete = LinkCondParam.FromXml(cr.LockDeleteJoinCond);
            // The response keys (dts, dts_del, conds, conds_del) match the request keys that
            // SaveTmpLockExp reads. The client gets full tables here but posts back only objects
            // whose Name is used.
            return Api(new
            {
                cr.IfLockByExp,
                lockExpText = cr.LockExpText,
                cr.IfLockDeleteByExp,
                lockDeleteExpText = cr.LockDeleteExpText,
                dts = tables,
                dts_del = deleteTables,
                conds = conds,
                conds_del = conds_delete,
            });
        }

        /// <summary>
        /// 读取数据隐藏的内容
        /// </summary>
        /// <returns></returns>
        public ApiResult GetHidInfo()
        {
            string rtId = Request["rtId"];

            cTmpRepo repo = new cTmpRepo();
            repo.Connect(thisConn.m_stateForBradeTix);

            cTmp cr = repo.GetOne(rtId);
            ESDBTables tables = new ESDBTables();
            ESDBTableRepo tableRepo = new ESDBTableRepo();
            tableRepo.Connect(thisConn.m_stateForBradeTix);
            // Resolves HidDts exactly as GetLockInfo resolves LockDts, skipping names for which no
            // table is found.
            var tableNames = cr.HidDts.Split(',');
            foreach (string tableName in tableNames)
            {
                var table = tableRepo.GetOne(tableName, withFlds: true);
                if (table != null)
                {
                    tables.Add(table);
                }
            }
            //设置联系条件
            List<LinkCondParam> conds = LinkCondParam.FromXml(cr.HidJoinCond);
            // The keys mirror the request fields of SaveTmpHidExp, so the two form a load/save
            // pair.
            return Api(new
            {
                cr.IfHidByExp,
                hidExpText = cr.HidExpText,
                dts = tables,
                conds = conds
            });
        }
        /// <summary>
        /// 清除不使用的数据源名称
        /// </summary>
        /// <param name="exp">表达式</param>
        /// <param name="joinCond">联系条件</param>
        /// <param name="dts">数据源名称</param>
        private void ClearNotUseDataSource(string exp, string joinCond, ref string dts)
        {
            // A null or empty list has nothing to prune, and the method returns before it reads
            // exp or joinCond.
            if (string.IsNullOrEmpty(dts))
            {
                return;
            }
            // The names are split once from the original list, so the loop walks every original
            // name even while dts is rewritten by ref inside it.
            string[] tableNames = dts.Split(',');

            XmlDocument doc = new XmlDocument();
            XmlElement condNode = null;
            if (!string.IsNullOrEmpty(joinCond))
            {
                // The join conditions are XML whose root holds one child element per condition,
                // each with "left" and "right" attributes in the form table.field.
                doc.LoadXml(joinCond);
                condNode = (XmlElement)doc.DocumentElement;
            }

            bool exists = false;
            for (int i = 0; i < tableNames.Length; i++)
            {
                // The test is a plain substring search of exp. A name that appears anywhere in the
                // text, even inside a longer word, counts as used and is kept.
                if (exp.IndexOf(tableNames[i]) == -1)//根据表达式没找到
                {
                    // A name missing from the expression can still be kept when a join condition
                    // refers to it. With no conditions at all, it is dropped at once.
                    if (!string.IsNullOrEmpty(joinCond))//非独立使用则可通过判断联系条件
                    {
                        // Reset for every name, so a match found for one table never carries over
                        // to the next.
                        exists = false;
                        foreach (XmlElement ce in condNode.ChildNodes)
                        {
                            // Only the part before the first dot of each side is compared, and it
                            // must match exactly. For example, left="B.id" keeps table B, but it
                            // does not keep table "B2".
                            if (ce.GetAttribute("left").Split('.')[0] == tableNames[i] ||
                                ce.GetAttribute("right").Split('.')[0] == tableNames[i])
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)//根据联系条件
                        {
                            // Example: dts "A,B,C", exp "A.x>1", and one condition with left
                            // "B.id" and right "X.id". A is found in exp and B is found in the
                            // condition, so C is the only name passed to f_removeItemFromList with
                            // separator ",".
                            Pubfunc.f_removeItemFromList(tableNames[i], ref dts, ",");
                        }
                    }
                    else
                    {
                        Pubfunc.f_removeItemFromList(tableNames[i], ref dts, ",");
                    }
                }
            }
        }


        /// <summary>
        /// 读取临时表通知
        /// </summary>
        /// <returns></returns>
        public ApiResult GetTmpNotice()
        {
            string rtId = Request["RtId"];

            var NoticeRepo = new ESTmpNoticeRepo();
            NoticeRepo.Connect(thisConn.m_stateForBradeTix);

            // A notice is looked up by the template id alone. A null result goes to EchoError.
            ESTmpNotice cr = NoticeRepo.GetOne(rtId);
            if (cr == null)
            {
                EchoError(NoticeRepo);
            }

            return Api(cr);
        }



        /// <summary>
        /// 保存临时表通知
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveTmpNotice()
        {
            string rtId = Request["RtId"];

            var NoticeRepo = new ESTmpNoticeRepo();
            NoticeRepo.Connect(thisConn.m_stateForBradeTix);
            // The stored notice is loaded first so that fields not set below keep their values
            // when it is saved.
            ESTmpNotice notice = NoticeRepo.GetOne(rtId);
            if (notice == null)
            {
                EchoError(NoticeRepo);
            }

            cTmpRepo cmd = new cTmpRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);
            cTmp tmp = cmd.GetOne(rtId);
            if (tmp == null)
            {
                EchoError(cmd);
            }
            // The template is read only to copy its RtName onto the notice. The app id is taken
            // from the current login.
            notice.RtName = tmp.RtName;
            notice.AppId = thisConn.m_stateForBradeTix.loginInfo.appId;
            notice.RtId = rtId;
            notice.Expr = Request["Expr"];
            notice.HasEndTime = ConvertHelper.ToBoolean(Request["HasEndTime"]);
            // ValidDays applies only when HasEndTime is true. Otherwise it is forced to 0,
            // whatever the request sent in "validDays".
            notice.ValidDays = notice.HasEndTime ? ConvertHelper.ToInt32(Request["validDays"]) : 0;

            // A blank or whitespace-only Expr clears the notice: the record for this RtId is
            // deleted instead of saved.
            if (string.IsNullOrWhiteSpace(notice.Expr))//为空则删除
            {
                NoticeRepo.Delete(notice.RtId);
            }
            else if (!NoticeRepo.Save(ref notice))
            {
                EchoError(NoticeRepo);
            }

            // The template cache is cleared after either the delete or the save, so later readers
            // do not see the old notice.
            CacheHelper.ClearTmpCache(rtId, st, Cache);
            return Api();
        }
        #endregion 保存及锁定数据隐藏

        #region 自动填报计划
        /// <summary>
        /// 读取临时表自动填报计划
        /// </summary>
        /// <returns></returns>
        public ApiResult GetAutoFill()
        {
            string rtId = Request["RtId"];

            cTmpRepo cmd = new cTmpRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);

            // The template is needed here only for its Name, which fills RtNames when no plan
            // exists yet.
            cTmp cr = cmd.GetOne(rtId);
            if (cr == null)
            {
                EchoError(cmd);
            }

            var tmpPlanRepo = new ESAFPlanRepo();
            tmpPlanRepo.Connect(thisConn.m_stateForBradeTix);

            // A null plan and a plan with Id 0 are both treated as "no plan yet". A blank plan is
            // built for the current user with person fill type and an empty schedule, but it is
            // not saved.
            ESAFPlan cmpFillPlan = tmpPlanRepo.GetOneTmpDesignPlan(rtId);
            if (cmpFillPlan == null || cmpFillPlan.Id == 0)
            {
                cmpFillPlan = new ESAFPlan
                {
                    Id = 0,
                    RtIds = rtId,
                    RtNames = cr.Name,
                    CreatorId = thisConn.m_stateForBradeTix.loginInfo.userId,
                    CreatorName = thisConn.m_stateForBradeTix.loginInfo.userName,
                    FillType = (int)CESEnum_AutoFillType.Person,
                    Schedule = new ESSchedule()
                };
            }

            // The Schedule object is combined with a desc field through Util.Mixin. desc holds the
            // schedule's Description() only for a saved plan (Id > 0) and is empty for the blank
            // one.
            return Api(new
            {
                cmpFillPlan.Name,
                cmpFillPlan.RtIds,
                cmpFillPlan.RtNames,
                Schedule = Util.Mixin(cmpFillPlan.Schedule, new
                {
                    desc = cmpFillPlan.Id > 0 ? cmpFillPlan.Schedule.Description() : ""
                }),
                cmpFillPlan.CreatorId,
                cmpFillPlan.CreatorName,
                cmpFillPlan.FillType,
                cmpFillPlan.UserIds,
                UserName = cmpFillPlan.UserName,
            });
        }

        /// <summary>
        /// 保存临时表自动填报计划
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveAutoFill(ESSchedule schedule = null)
        {
            string rtId = Request["RtId"];

            // The posted "Plan" JSON carries RtNames, UserIds and FillType. The schedule itself
            // comes from the bound schedule parameter, not from this object.
            var plan = ConvertHelper.ToJsonObj<ESAFPlan>(Request["Plan"]);

            var tmpPlanRepo = new ESAFPlanRepo();
            tmpPlanRepo.Connect(thisConn.m_stateForBradeTix);

            // A missing plan becomes a new ESAFPlan, whose Id the code takes to be 0, so both
            // cases go through the create branch.
            ESAFPlan cmpFillPlan = tmpPlanRepo.GetOneTmpDesignPlan(rtId) ?? new ESAFPlan();

            if (cmpFillPlan.Id == 0)
            {
                // When no plan is stored, the posted object itself becomes the record, and the
                // creator fields are filled from the current login.
                cmpFillPlan = plan;
                cmpFillPlan.CreTime = DateTime.Now;
                cmpFillPlan.CreUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                cmpFillPlan.CreUName = thisConn.m_stateForBradeTix.loginInfo.userName;
                cmpFillPlan.CreatorId = thisConn.m_stateForBradeTix.loginInfo.userId;
                cmpFillPlan.CreatorName = thisConn.m_stateForBradeTix.loginInfo.userName;
            }
            else
            {
                cmpFillPlan.UpdTime = DateTime.Now;
                cmpFillPlan.UpdUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                cmpFillPlan.UpdUName = thisConn.m_stateForBradeTix.loginInfo.userName;
            }

            // The plan name is derived and not posted. For example, RtId "12" with RtNames "Sales"
            // gives "tmp_dgn_fill_12(Sales)".
            cmpFillPlan.Name = "tmp_dgn_fill_" + rtId + '(' + plan.RtNames + ')';
            cmpFillPlan.RtIds = rtId;
            // UserId is always reset to 0. The target users come only from the UserIds list in the
            // posted plan.
            cmpFillPlan.UserId = 0;
            cmpFillPlan.RtNames = plan.RtNames;
            cmpFillPlan.UserIds = plan.UserIds;
            cmpFillPlan.FillType = plan.FillType;

            // Schedule normalization, repeated in each task save below: weekday flags are kept
            // only for weekly cycles and reset to a seven-character string of zeros otherwise.
            if (schedule.Cycle != CESEnum_TimeUnit.WEEKLY)
            {
                schedule.Wks = "0000000";
            }
            // The month selection is kept only for monthly cycles and emptied for every other
            // cycle.
            if (schedule.Cycle != CESEnum_TimeUnit.MONTHLY)
            {
                schedule.Months = "";
            }
            // A single run per day has no repeat interval, so Interval is set to 1 and ValUnit to
            // NONE, whatever was posted.
            if (schedule.TimesOneDay == 1)
            {
                schedule.Interval = 1;
                schedule.ValUnit = (int)CESEnum_TimeUnit.NONE;
            }
            cmpFillPlan.Schedule = schedule;

            if (!tmpPlanRepo.Save(cmpFillPlan))
            {
                EchoError(tmpPlanRepo);
            }

            //消息推送
            Util.SendESMsg(thisConn.m_stateForBradeTix, CESEnum_IMesop.AutoTask);

            return Api();
        }
        #endregion 自动填报计划

        #region 数据清理任务
        /// <summary>
        /// 读取临时表数据清理任务
        /// </summary>
        /// <returns></returns>
        public ApiResult GetDelTask()
        {
            string rtId = Request["RtId"];

            ESDelTaskRepo extTaskRepo = new ESDelTaskRepo();
            extTaskRepo.Connect(thisConn.m_stateForBradeTix);

            // The data-cleaning task is found by template id. As in GetAutoFill, a null result and
            // an Id of 0 both mean "none saved".
            ESDelTask cr = extTaskRepo.GetOneTmpDesign(rtId);

            if (cr == null || cr.Id == 0)
            {
                cr = new ESDelTask
                {
                    TaskType = CESEnum_AutoTaskType.ExtTask_Delete,
                    Schedule = new ESSchedule()
                };
                // The default task gets one empty delete step, so the client always receives at
                // least one entry in steps.
                cr.Steps.Add(new CESType_DelStep());
            }

            return Api(new
            {
                cr.TaskType,
                Schedule = Util.Mixin(cr.Schedule, new
                {
                    desc = cr.Id > 0 ? cr.Schedule.Description() : ""
                }),
                steps = cr.Steps,
                cr.Name
            });
        }

        /// <summary>
        /// 保存临时表数据清理任务
        /// </summary>
        /// <param name="schedule"></param>
        /// <returns></returns>
        public ApiResult SaveDelTask(ESSchedule schedule = null)
        {
            string rtId = Request["RtId"];

            // The posted task supplies the initial object and its own Schedule. The deletion
            // condition text is sent separately as "CondExp".
            ESDelTask task = ConvertHelper.ToJsonObj<ESDelTask>(Request["postJson"]);
            string condExp = Request["CondExp"];

            cTmpRepo cmd = new cTmpRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);
            // The template is read for its RtName, which goes into the task name.
            cTmp tmp = cmd.GetOne(rtId);
            if (tmp == null)
            {
                EchoError(cmd);
            }

            var delTaskRepo = new ESDelTaskRepo();
            delTaskRepo.Connect(thisConn.m_stateForBradeTix);

            var fillTask = delTaskRepo.GetOneTmpDesign(rtId) ?? new ESDelTask();

            if (fillTask.Id == 0)
            {
                fillTask = task;
                fillTask.CreTime = DateTime.Now;
                fillTask.CreUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                fillTask.CreUName = thisConn.m_stateForBradeTix.loginInfo.userName;

                // A new task is reduced to exactly one step bound to this template: StepNo 1, an
                // empty CondSpec, and HasCond true only when condExp is not blank.
                fillTask.Steps.Clear();
                fillTask.Steps.Add(new CESType_DelStep
                {
                    RtId = rtId,
                    StepNo = 1,
                    CondSpec = "",
                    CondExp = condExp,
                    HasCond = !string.IsNullOrWhiteSpace(condExp)
                });
            }
            else
            {
                fillTask.UpdTime = DateTime.Now;
                fillTask.UpdUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                fillTask.UpdUName = thisConn.m_stateForBradeTix.loginInfo.userName;

                // An existing task keeps its steps, and only the first step's condition is
                // replaced. That step is assumed to exist, as the create branch and GetDelTask
                // both provide one.
                fillTask.Steps[0].CondSpec = "";
                fillTask.Steps[0].CondExp = condExp;
                fillTask.Steps[0].HasCond = !string.IsNullOrWhiteSpace(condExp);
            }

            // Example: RtId "12" with template RtName "Orders" gives the name
            // "tmp_dgn_deltask_12(Orders)".
            fillTask.Name = "tmp_dgn_deltask_" + rtId + '(' + tmp.RtName + ')';
            // HasSche is decided from the Schedule inside the posted JSON, while the schedule
            // actually stored is the bound schedule parameter normalized below.
            fillTask.HasSche = task.Schedule.Cycle != CESEnum_TimeUnit.NONE;

            if (schedule.Cycle != CESEnum_TimeUnit.WEEKLY)
            {
                schedule.Wks = "0000000";
            }
            if (schedule.Cycle != CESEnum_TimeUnit.MONTHLY)
            {
                schedule.Months = "";
            }
            if (schedule.TimesOneDay == 1)
            {
                schedule.Interval = 1;
                schedule.ValUnit = (int)CESEnum_TimeUnit.NONE;
            }
            fillTask.Schedule = schedule;

            // Saved by ref, so the repository can update fillTask in place. Failure goes to
            // EchoError.
            if (!delTaskRepo.Save(ref fillTask))
            {
                EchoError(delTaskRepo);
            }

            //消息推送
            Util.SendESMsg(thisConn.m_stateForBradeTix, CESEnum_IMesop.AutoTask);

            return Api();
        }
        #endregion 数据清理任务

        #region 数据重算任务

        /// <summary>
        /// 读取临时表数据重算任务
        /// </summary>
        /// <returns></returns>
        public ApiResult GetResaveTask()
        {
            string rtId = Request["RtId"];

            var resaveTaskRepo = new ESResaveTaskRepo();
            resaveTaskRepo.Connect(thisConn.m_stateForBradeTix);

            // Same read pattern as GetDelTask, for the resave task type.
            ESResaveTask cr = resaveTaskRepo.GetOneTmpDesign(rtId);

            if (cr == null || cr.Id == 0)
            {
                cr = new ESResaveTask
                {
                    TaskType = CESEnum_AutoTaskType.ExtTask_Resave,
                    Schedule = new ESSchedule()
                };
                // Like the delete task, the default resave task holds one empty step, so steps is
                // never empty in the response.
                cr.Steps.Add(new CESType_ResaveStep());
            }

            return Api(new
            {
                cr.TaskType,
                Schedule = Util.Mixin(cr.Schedule, new
                {
                    desc = cr.Id > 0 ? cr.Schedule.Description() : ""
                }),
                steps = cr.Steps,
                name = cr.Name
            });
        }

        /// <summary>
        /// 保存临时表数据重算任务
        /// </summary>
        /// <param name="schedule"></param>
        /// <returns></returns>
        public ApiResult SaveResaveTask(ESSchedule schedule = null)
        {
            string rtId = Request["RtId"];

            // Mirrors SaveDelTask step for step, using ESResaveTask, CESType_ResaveStep and the
            // "tmp_dgn_resavetask_" name prefix.
            ESResaveTask task = ConvertHelper.ToJsonObj<ESResaveTask>(Request["postJson"]);
            string condExp = Request["CondExp"];

            cTmpRepo cmd = new cTmpRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);
            cTmp tmp = cmd.GetOne(rtId);
            if (tmp == null)
            {
                EchoError(cmd);
            }

            ESResaveTaskRepo resaveTaskRepo = new ESResaveTaskRepo();
            resaveTaskRepo.Connect(thisConn.m_stateForBradeTix);

            var resaveTask = resaveTaskRepo.GetOneTmpDesign(rtId) ?? new ESResaveTask();

            // A new task gets a single step for this template carrying the posted condition. An
            // existing task has only Steps[0]'s condition rewritten.
            if (resaveTask.Id == 0)
            {
                resaveTask = task;
                resaveTask.CreTime = DateTime.Now;
                resaveTask.CreUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                resaveTask.CreUName = thisConn.m_stateForBradeTix.loginInfo.userName;
                resaveTask.Steps.Clear();
                resaveTask.Steps.Add(new CESType_ResaveStep
                {
                    RtId = rtId,
                    StepNo = 1,
                    CondSpec = "",
                    CondExp = condExp,
                    HasCond = !string.IsNullOrWhiteSpace(condExp)
                });
            }
            else
            {
                resaveTask.UpdTime = DateTime.Now;
                resaveTask.UpdUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                resaveTask.UpdUName = thisConn.m_stateForBradeTix.loginInfo.userName;
                resaveTask.Steps[0].CondSpec = "";
                resaveTask.Steps[0].CondExp = condExp;
                resaveTask.Steps[0].HasCond = !string.IsNullOrWhiteSpace(condExp);
            }
            resaveTask.Name = "tmp_dgn_resavetask_" + rtId + '(' + tmp.RtName + ')';
            // HasSche follows the posted task's schedule cycle. Anything other than NONE marks the
            // task as scheduled.
            resaveTask.HasSche = task.Schedule.Cycle != CESEnum_TimeUnit.NONE;

            if (schedule.Cycle != CESEnum_TimeUnit.WEEKLY)
            {
                schedule.Wks = "0000000";
            }
            if (schedule.Cycle != CESEnum_TimeUnit.MONTHLY)
            {
                schedule.Months = "";
            }
            if (schedule.TimesOneDay == 1)
            {
                schedule.Interval = 1;
                schedule.ValUnit = (int)CESEnum_TimeUnit.NONE;
            }
            resaveTask.Schedule = schedule;
            if (!resaveTaskRepo.Save(ref resaveTask))
            {
                EchoError(resaveTaskRepo);
            }

            //消息推送
            Util.SendESMsg(thisConn.m_stateForBradeTix, CESEnum_IMesop.AutoTask);

            return Api();
        }
        #endregion 数据重算任务

        #region 初始化数据任务
        /// <summary>
        /// 读取临时表初始化数据任务
        /// </summary>
        /// <returns></returns>
        public ApiResult GetInitDataTask()
        {
            string rtId = Request["RtId"];

            var initTaskRepo = new ESInitDataTaskRepo();
            initTaskRepo.Connect(thisConn.m_stateForBradeTix);

            // Unlike the delete and resave tasks, an init-data task has no steps. Its rule is
            // carried in XmlData and summarized by ShowDesc().
            ESInitDataTask cr = initTaskRepo.GetOneTmpDesign(rtId);

            if (cr == null || cr.Id == 0)
            {
                cr = new ESInitDataTask
                {
                    TaskType = CESEnum_AutoTaskType.ExtTask_InitData,
                    Schedule = new ESSchedule()
                };
            }

            return Api(new
            {
                cr.TaskType,
                Schedule = Util.Mixin(cr.Schedule, new
                {
                    desc = cr.Id > 0 ? cr.Schedule.Description() : ""
                }),
                name = cr.Name,
                ruleDesc = cr.ShowDesc(),
                xmlData = cr.XmlData
            });
        }

        /// <summary>
        /// 保存临时表初始化数据任务
        /// </summary>
        /// <param name="schedule"></param>
        /// <returns></returns>
        public ApiResult SaveInitDataTask(ESSchedule schedule = null)
        {
            string rtId = Request["RtId"];

            // The postJson value is URL-decoded before it is parsed as JSON.
            ESInitDataTask task = ConvertHelper.ToJsonObj<ESInitDataTask>(System.Web.HttpUtility.UrlDecode(Request["postJson"]));

            cTmpRepo cmd = new cTmpRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);
            cTmp tmp = cmd.GetOne(rtId);
            if (tmp == null)
            {
                EchoError(cmd);
            }

            var initTaskRepo = new ESInitDataTaskRepo();
            initTaskRepo.Connect(thisConn.m_stateForBradeTix);

            var initTask = initTaskRepo.GetOneTmpDesign(rtId) ?? new ESInitDataTask();

            if (initTask.Id == 0)
            {
                initTask = task;
                initTask.CreTime = DateTime.Now;
                initTask.CreUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                initTask.CreUName = thisConn.m_stateForBradeTix.loginInfo.userName;
            }
            else
            {
                initTask.UpdTime = DateTime.Now;
                initTask.UpdUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                initTask.UpdUName = thisConn.m_stateForBradeTix.loginInfo.userName;
            }

            // XmlData is URL-decoded separately after parsing. The result replaces the stored
            // XmlData in both the create and update branches.
            initTask.XmlData = System.Web.HttpUtility.UrlDecode(task.XmlData);
            // RtId is set explicitly, so the saved task is bound to this template whatever the
            // posted JSON held.
            initTask.RtId = rtId;
            // Example: RtId "12" with RtName "Orders" gives "tmp_dgn_initdatatask_12(Orders)".
            initTask.Name = "tmp_dgn_initdatatask_" + rtId + '(' + tmp.RtName + ')';
            initTask.HasSche = task.Schedule.Cycle != CESEnum_TimeUnit.NONE;

            if (schedule.Cycle != CESEnum_TimeUnit.WEEKLY)
            {
                schedule.Wks = "0000000";
            }
            if (schedule.Cycle != CESEnum_TimeUnit.MONTHLY)
            {
                schedule.Months = "";
            }
            if (schedule.TimesOneDay == 1)
            {
                schedule.Interval = 1;
                schedule.ValUnit = (int)CESEnum_TimeUnit.NONE;
            }
            initTask.Schedule = schedule;

            if (!initTaskRepo.Save(ref initTask))
            {
                EchoError(initTaskRepo);
            }

            //消息推送
            Util.SendESMsg(thisConn.m_stateForBradeTix, CESEnum_IMesop.AutoTask);

            return Api();
        }
        #endregion 初始化数据任务

        /// <summary>
        /// 获取设计组列表
        /// </summary>
        /// <returns></returns>
        public ApiResult GetOpGroupList()
        {
            string rtId = Request["RtId"];

            cTmpOpGroupRepo cmd = new cTmpOpGroupRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);

            // The groups are listed for this template by cTmpOpGroupRepo.GetAll. A null result
            // goes to EchoError, while an empty list is returned as is.
            List<cTmpOpGroup> crs = cmd.GetAll(rtId, 0);
            if (crs == null)
            {
                EchoError(cmd);
            }

            return Api(crs);
        }

        /// <summary>
        /// 读取分组信息
        /// </summary>
        /// <returns></returns>
        public ApiResult GetOpGroup()
        {
            int opGroupId = ConvertHelper.ToInt32(Request["opGroupId"]);
            string rtId = Request["RtId"];

            cTmpOpGroupRepo cmd = new cTmpOpGroupRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);

            // With no opGroupId (0 or not parsable), a blank group is returned so that the client
            // can create one.
            cTmpOpGroup cr = new cTmpOpGroup();
            if (opGroupId > 0)
            {
                cr = cmd.GetOne(opGroupId);
                if (cr == null)
                {
                    EchoError(cmd);
                }
            }
            // RtId is set on the returned group in both cases, so a blank group is already bound
            // to the template.
            cr.RtId = rtId;

            // The rules offered alongside the group are filtered by rtIds set to this template's
            // id, giving the rules the client can assign to the group.
            CESType_FilterRule rule = new CESType_FilterRule();
            rule.rtIds = rtId;

            cRuleBaseRepo ruleMgr = new cRuleBaseRepo();
            ruleMgr.Connect(thisConn.m_stateForBradeTix);
            cRules crs = ruleMgr.GetAll(rule);

            return Api(new
            {
                og = cr,
                ru = crs
            });
        }

        /// <summary>
        /// 保存分组信息
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveOpGroup()
        {
            cTmpOpGroup opGroup = ConvertHelper.ToJsonObj<cTmpOpGroup>(Request["postJson"]);

            cTmpOpGroupRepo cmd = new cTmpOpGroupRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);

            cTmpOpGroup cr = new cTmpOpGroup();
            // OpGroupId > 0 means an update. Only name, RunType, FormOp, Rules and Hide are copied
            // from the post, so the stored group's other fields are kept.
            if (opGroup.OpGroupId > 0)
            {
                cr = cmd.GetOne(opGroup.OpGroupId);
                if (cr == null)
                {
                    EchoError(cmd);
                }
                cr.OpGroupName = opGroup.OpGroupName;
                cr.RunType = opGroup.RunType;
                cr.FormOp = opGroup.FormOp;
                cr.UpdTime = DateTime.Now;
                cr.UpdUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                cr.UpdUName = thisConn.m_stateForBradeTix.loginInfo.userName;
                cr.Rules = opGroup.Rules;
                cr.Hide = opGroup.Hide;
            }
            else
            {
                // A new group is the posted object itself, with the creator fields stamped from
                // the current login.
                cr = opGroup;
                cr.CreTime = DateTime.Now;
                cr.CreUid = thisConn.m_stateForBradeTix.loginInfo.userId;
                cr.CreUName = thisConn.m_stateForBradeTix.loginInfo.userName;
            }

            // Every rule in the group gets the current time as its UpdTime, whether or not it was
            // changed.
            foreach (var r in cr.Rules)
            {
                r.UpdTime = DateTime.Now;
            }

            // CheckUnique runs before Save, so a group that fails the uniqueness check is sent to
            // EchoError before any write.
            if (!cmd.CheckUnique(cr))
            {
                EchoError(cmd);
            }

            if (!cmd.Save(ref cr))
            {
                EchoError(cmd);
            }

            // The saved group is returned, so the client can read the values from the save, such
            // as the id of a new group.
            return Api(cr);
        }

        /// <summary>
        /// 删除分组信息
        /// </summary>
        /// <returns></returns>
        public ApiResult DelOpGroup()
        {
            // Commas at either end are trimmed first. For example ",3,5," becomes "3,5", which
            // ToIntArray turns into ids 3 and 5.
            string opGroupIds = Request["opGroupIds"].Trim(',');

            cTmpOpGroupRepo cmd = new cTmpOpGroupRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);

            if (!string.IsNullOrWhiteSpace(opGroupIds))
            {
                // Each id is deleted in its own repository call, in the order given. A failed
                // delete goes to EchoError.
                foreach (var opGroupId in opGroupIds.ToIntArray(','))
                {
                    if (!cmd.Delete(opGroupId))
                    {
                        EchoError(cmd);
                    }
                }
            }

            return Api();
        }

        #region 模板提醒
        /// <summary>
        /// 读取临时表模板提醒
        /// </summary>
        /// <returns></returns>
        public ApiResult GetTmpRmdList()
        {
            string rtId = Request["RtId"];

            cTmpRmdRepo cmd = new cTmpRmdRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);

            // Reminders are listed per template. A null result goes to EchoError.
            List<cTmpRmd> crs = cmd.GetAll(rtId);
            if (crs == null)
            {
                EchoError(cmd);
            }

            return Api(crs);
        }
        /// <summary>
        /// 读取模板信息
        /// </summary>
        /// <returns></returns>
        public ApiResult GetTmpRmd()
        {
            int rmdId = ConvertHelper.ToInt32(Request["rmdId"]);
            string rtId = Request["RtId"];

            cTmpRmdRepo cmd = new cTmpRmdRepo();
            cmd.Connect(thisConn.m_stateForBradeTix);

            cTmpRmd cr = new cTmpRmd();
            // For a stored reminder, the task and the texts are reloaded. For a new one (rmdId 0
            // or not parsable), only the schedule start time is set to now.
            if (rmdId > 0)
            {
                cr = cmd.GetOne(rmdId);
                if (cr == null)
                {
                    EchoError(cmd);
                }
                //重取任务信息
                ESAutoTaskRepo taskRepo = new ESAutoTaskRepo();
                taskRepo.Connect(thisConn.m_stateForBradeTix);
                // The task is fetched again from ESAutoTaskRepo by TaskId and replaces whatever
                // Task the reminder record carried.
                cr.Task = taskRepo.GetOne(cr.TaskId);

                ESRtTableRepo rtRepo = new ESRtTableRepo();
                rtRepo.Connect(thisConn.m_stateForBradeTix);
                // The template's tables with their fields supply the id-to-name map that
                // TmpRmdDesc2Spec uses.
                var rtts = rtRepo.GetAll(rtId, withFlds: true);

                // With desc2Spec false, stored codes such as "<T7.F3>" in the title and body are
                // turned into readable "<Table.Field>" text for editing.
                cr.Title = TmpRmdDesc2Spec(cr.Title, false, rtts);
                cr.Body = TmpRmdDesc2Spec(cr.Body, false, rtts);
            }
            else
            {
                cr.Task.Schedule.StartTime = DateTime.Now;
            }
            // TaskType is forced to the template-reminder type for both new and stored reminders.
            cr.Task.TaskType = CESEnum_AutoTaskType.ExtTask_TmpRmd;

            return Api(new
            {
                cr = cr,
                desc = cr.Task.Schedule.Description(),
            });
        }

        /// <summary>
        /// 临时表模板提醒的描述还原为规范格式
        /// </summary>
        /// <param name="s"></param>
        /// <param name="desc2Spec">true:desc->spec;false spec->desc</param>
        /// <param name="rtts"></param>
        /// <returns></returns>
        private string TmpRmdDesc2Spec(string s, bool desc2Spec, ESRtTables rtts)
        {
            // Null or empty input yields an empty string, never null.
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            string find = "";
            string replace = "";

            string ss = s;
            // ds is a resource string used as the prefix of the three fixed placeholders, written
            // as ds + "." + a label from mRm with a built-in default.
            string ds = mRm.GetString("R84123");

            // The fixed placeholders {vTmpName}, {vQryRowCnt} and {vQryDataDetail} are swapped
            // with their prefixed labels in one direction or the other, depending on desc2Spec.
            if (desc2Spec)
            {
                ss = ss.Replace(ds + "." + Util.GetString(mRm, "R84114", "模板名称"), "{vTmpName}");
                ss = ss.Replace(ds + "." + Util.GetString(mRm, "R84690", "数据条数"), "{vQryRowCnt}");
                ss = ss.Replace(ds + "." + Util.GetString(mRm, "R84691", "数据详细"), "{vQryDataDetail}");
            }
            else
            {
                ss = ss.Replace("{vTmpName}", ds + "." + Util.GetString(mRm, "R84114", "模板名称"));
                ss = ss.Replace("{vQryRowCnt}", ds + "." + Util.GetString(mRm, "R84690", "数据条数"));
                ss = ss.Replace("{vQryDataDetail}", ds + "." + Util.GetString(mRm, "R84691", "数据详细"));
            }

            foreach (var rtt in rtts)
            {
                // Only tables whose Style is Normal take part in the field mapping. Fields of
                // other tables are left as written.
                if (rtt.Style == CESEnum_TabStyle.Normal)
                {
                    foreach (var rtf in rtt.Fields)
                    {
                        if (desc2Spec)
                        {
                            // Example: a table with Id 7 named "Order" and a field with Id 3 named
                            // "Amount". Going from desc to spec, "<Order.Amount>" becomes
                            // "<T7.F3>", and the reverse direction turns "<T7.F3>" back into
                            // "<Order.Amount>".
                            find = rtt.Name + "." + rtf.Name;
                            replace = "T" + rtt.Id.ToString() + ".F" + rtf.Id.ToString();
                        }
                        else
                        {
                            find = "T" + rtt.Id.ToString() + ".F" + rtf.Id.ToString();
                            replace = rtt.Name + "." + rtf.Name;
                        }
                        // Only references wrapped in angle brackets are replaced, so bare
                        // "Order.Amount" text or bare "T7.F3" text is left untouched.
                        find = "<" + find + ">";
                        replace = "<" + replace + ">";

                        ss = ss.Replace(find, replace);
                    }
                }
            }
            return ss;
        }
        #endregion 模板提醒
    }
}
