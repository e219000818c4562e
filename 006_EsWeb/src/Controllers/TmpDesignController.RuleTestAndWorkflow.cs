/*
 * Backs the template designer's AJAX calls for testing a query rule and for designing a template's
 * workflow. ExecRule loads a rule and the template's tables, gathers the input fields the rule
 * needs (asking the client for values if none were sent), checks the rule's pre-condition and
 * returns the rule's result as a table. The workflow actions load a workflow, merge the client's
 * edited tasks and links into it, validate it, and save it, check it for a connection, or copy
 * another template's workflow into it. Display and storage forms of notice text and save prompts
 * are converted in both directions by NoticeDesc2Spec and GetSavePrompt. Every action that changes
 * a workflow clears the template cache afterwards.
 */
using EsWeb.Models;
using EsWeb.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Web;

namespace EsWeb.Controllers
{
    /// <summary>
    /// 模板设计的相应AJAX
    /// </summary>
    public partial class TmpDesignController : BaseApiController
    {
        #region "规则测试"

        /// <summary>
        /// 规则测试
        /// </summary>
        /// <returns></returns>
        public ApiResult ExecRule()
        {
            // The rule id and template id come straight from the request; the same rtId is used
            // for loading tables, initialising the agent and tracing.
            string ruleId = Request["ruleId"];
            string rtId = Request["rtId"];
            try
            {
                // The rule is loaded first because its ExecConSpec and RuleSpec decide which
                // inputs the test needs.
                cRuleQryRepo oRule = new cRuleQryRepo();
                oRule.Connect(st, "", "");
                cRuleQry rule = oRule.GetOne(ruleId);
                if (rule is null)
                    EchoError(oRule);
                // Only non-hidden tables of the template are loaded; the same rtTabs instance is
                // passed to the agent, to input-field discovery, to Data2Local and to ApplySimple.
                ESRtTableRepo oTab = new ESRtTableRepo();
                oTab.Connect(st, "", "");
                ESRtTables rtTabs = oTab.GetAll(new CESType_FilterRtTable()
                {
                    RtId = rtId,
                    ExcludeHidden = true
                }, true, false, false, false);
                if (rtTabs is null)
                    EchoError(oRule);
                // One tick-based trace id ties together InitForApp, Data2Local, AnswerIsTrue and
                // ApplySimple for this single test run.
                string traceId = DateTime.Now.Ticks.ToString();
                cRuleAgent ruleAgent = new cRuleAgent();
                ruleAgent.Connect(st, "", "");
                // The agent must be initialised for this template and user before getRepVar,
                // getInputVar, AnswerIsTrue or ApplySimple are called on it.
                ruleAgent.InitForApp(rtId, st.loginInfo.userId, "", traceId, "", rtTabs, null, true);
                string inputFlds = "", inputVals = Request["InputVals"];
                string spec = "";
                // Fields referenced by the pre-condition are collected first, then those of the
                // rule itself, into the same comma list.
                if (rule.ExecConSpec.Length > 0)
                {
                    spec = ruleAgent.getRepVar(rule.ExecConSpec);
                    GetInputFlds(spec, rtTabs, ref inputFlds);
                }
                spec = ruleAgent.getRepVar(rule.RuleSpec);
                GetInputFlds(spec, rtTabs, ref inputFlds);
                // The collected list is split, sorted and rebuilt through f_appItemToList, so the
                // fields come back in sorted order; for example "b,a,c" becomes "a,b,c".
                if (!string.IsNullOrEmpty(inputFlds))
                {
                    string[] fldList = inputFlds.Split(',');
                    Array.Sort(fldList);
                    inputFlds = "";
                    foreach (var item in fldList)
                    {
                        Pubfunc.f_appItemToList(item, ref inputFlds, ",", false);
                    }
                }
                // Input variables declared in the rule spec are appended after the sorted field
                // names, so they stay at the end of the list.
                string inputVar = ruleAgent.getInputVar(rule.RuleSpec, null);
                if (inputVar.Length > 0)
                    Pubfunc.f_appItemToList(inputVar, ref inputFlds, ",", false);
                // When the rule needs input but the request carried no values, the action stops
                // here and returns the field list with needInput set; the client is expected to
                // repeat the call with InputVals filled.
                if (!string.IsNullOrEmpty(inputFlds) && string.IsNullOrWhiteSpace(inputVals))
                    return Api(new { inputFlds, inputVals, needInput = true });
                string errFlds = "", otherInput = "";
                string strSysVar = mRm.GetString("R84132");
                // Each comma item of InputVals is routed by its prefix: items starting with the
                // resource-named system prefix and a dot go to otherInput, all others go to
                // errFlds, which becomes the agent's InputVar.
                if (!string.IsNullOrEmpty(inputVals))
                {
                    foreach (var item in inputVals.Split(','))
                    {
                        string[] strPair = item.Split(',');
                        if (!strPair[0].StartsWith(strSysVar + "."))
                        {
                            Pubfunc.f_appItemToList(item, ref errFlds, ",", false);
                        }
                        else
                        {
                            Pubfunc.f_appItemToList(item, ref otherInput, ",", false);
                        }
                    }
                    ruleAgent.InputVar = errFlds;
                }
                // The prefixed inputs are handed to Data2Local together with the trace id before
                // the pre-condition is evaluated.
                Data2Local(rtId, otherInput, traceId, rtTabs);
                // A pre-condition that is not met ends the test with code -1; if the agent also
                // recorded an error number, that error is echoed first.
                if (rule.ExecConSpec.Length > 0 && !ruleAgent.AnswerIsTrue(rule.ExecConSpec, rtId, "", traceId, ""))
                {
                    if (ruleAgent.ErrNumber != 0)
                        EchoError(ruleAgent);
                    return Api(-1, mRm.GetString("R84133"));    // "规则执行前条件不满足，无需执行！";
                }

                CLDBCommon.IESRecordset rs = ruleAgent.ApplySimple(rule.RuleSpec, 0, 1, "", "", rtId, traceId, rtTabs, true);
                if (ruleAgent.ErrNumber != 0)
                    EchoError(ruleAgent);
                string fldNams = "";
                // Fill items that carry a head mark and the clear operation produce no result
                // column, so they are left out of the column name list.
                foreach (var item in (List<ESRuleQry_FillItem>)rule.FillManner)
                {
                    if (item.HeadMark > 0 && item.Op == Enum_RuleFillOp.rf_Clear)
                        continue;
                    Pubfunc.f_appItemToList(item.FldName, ref fldNams, ",", false);
                }
                System.Data.DataTable dt = Util.ToDataTable(rs);
                string[] fldNamList = fldNams.Split(',');
                // Columns are renamed purely by position: fill items A, B (head mark, clear), C
                // give the names "A,C", which are applied to the first and second result columns.
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    dt.Columns[i].ColumnName = fldNamList[i];
                }
                return Api(new { dt, fldNams });
            }
            catch (Exception ex)
            {
                // Any exception during the test is returned as code -1 with the exception message.
                return Api(-1, ex.Message);
            }
        }
        #endregion
        #region "流程设计"

        /// <summary>
        /// 公告描述转规范,传入分隔符和参数，返回新的字符串，目前只支持单个参数，为了行间集合类型的未来扩展，改为传入数组形式
        /// </summary>
        public string NoticeDesc2Spec(string desc, bool desc2Spec, string[] m_arrSysVars, string[] m_arrSysVarNames, cWftFlds flds)
        {
            // Blank input gives an empty string, so callers never get null back.
            if (string.IsNullOrWhiteSpace(desc))
                return "";
            string sDesc, sSpec;
            string ret = desc;
            // The variable tag from the resources prefixes every display-form system variable,
            // giving "<tag.Name>" in display text and "<token>" in spec text.
            string varTag = mRm.GetString("R84123");
            // m_arrSysVarNames must have at least as many entries as m_arrSysVars, since the same
            // index is read from both.
            for (int i = 0; i < m_arrSysVars.Length; i++)
            {
                // With desc2Spec true, display text "<tag.Name>" becomes "<token>"; with false,
                // "<token>" becomes "<tag.Name>"; for example "<{vTask}>" turns into "<tag.N>"
                // when N is the paired name.
                if (desc2Spec)
                {
                    sDesc = varTag + "." + m_arrSysVarNames[i];
                    sSpec = m_arrSysVars[i];
                }
                else
                {
                    sDesc = m_arrSysVars[i];
                    sSpec = varTag + "." + m_arrSysVarNames[i];
                }
                sDesc = "<" + sDesc + ">";
                sSpec = "<" + sSpec + ">";
                ret = ret.Replace(sDesc, sSpec);
            }
            // Only master-table fields are mapped; fields of any other table style are left as
            // they appear in the text.
            foreach (var fld in (List<CESType_wftFld>)flds)
            {
                if (fld.Style == CESEnum_TabStyle.dts_Master)
                {
                    // A master field maps between "<DtName.RtfName>" and "<T{RttId}.F{RtfId}>"; a
                    // field with RttId 3 and RtfId 12 is written as "<T3.F12>" in spec form.
                    if (desc2Spec)
                    {
                        sDesc = fld.DtName + "." + fld.RtfName;
                        sSpec = "T" + fld.RttId.ToString() + ".F" + fld.RtfId.ToString();
                    }
                    else
                    {
                        sSpec = fld.DtName + "." + fld.RtfName;
                        sDesc = "T" + fld.RttId.ToString() + ".F" + fld.RtfId.ToString();
                    }
                    sDesc = "<" + sDesc + ">";
                    sSpec = "<" + sSpec + ">";
                    ret = ret.Replace(sDesc, sSpec);
                }
            }
            return ret;
        }

        /// <summary>
        /// 返回所有通告列表，通告已存在的会带上原有的信息,cWfTask传了null时代表初始化赋值
        /// </summary>
        public List<EsWeb.Models.WFNotice> GetAllNoticeList(cWfTask task, cWftFlds flds, string[] m_arrSysVars, string[] m_arrSysVarNames)
        {
            // One entry is produced per notice type allowed by the login's feature level, whether
            // or not the task has that notice configured.
            List<EsWeb.Models.WFNotice> ret = new List<EsWeb.Models.WFNotice>();
            // The loop walks the enum from wft_nstTraceOvertime to wft_nstFlowStatusErr, so it
            // relies on those values being contiguous in that order.
            for (CESEnum_wftNoticeType type = CESEnum_wftNoticeType.wft_nstTraceOvertime; type <= CESEnum_wftNoticeType.wft_nstFlowStatusErr; type++)
            {
                // A feature level of zero or below offers only the flow-exception notice.
                if (thisConn.m_stateForBradeTix.loginInfo.feature <= 0 && type != CESEnum_wftNoticeType.wft_nstFlowException)
                    continue;
                // The flow-status-error notice is offered only from feature level 4 upwards.
                if (thisConn.m_stateForBradeTix.loginInfo.feature < 4 && type == CESEnum_wftNoticeType.wft_nstFlowStatusErr)  //专业版追加流程状态错误
                    continue;
                // The type's display name comes from resource key "R" followed by 84263 plus the
                // enum's numeric value.
                string typeName = mRm.GetString(string.Concat("R", (84263 + (int)type).ToString()));
                //默认的处理
                string spec = "";
                string desc = "";
                string sDesc = "";
                string sSpec = "";
                bool ck = false;
                // The task's configured notice of this type, if any, marks the entry checked and
                // supplies overrides.
                var notice = task.Notices.FirstOrDefault(o => o.NoticeType == type);
                // The defaults from DefaultNotice are kept in sDesc and sSpec before any override,
                // so Origin always holds the default text.
                task.Notices.DefaultNotice(type, ref spec, ref desc);
                sDesc = desc;
                sSpec = spec;
                if (notice != null)
                {
                    ck = true;
                    // Stored spec and title replace the defaults only when they are not blank, so
                    // an empty stored value falls back to the default.
                    if (!string.IsNullOrWhiteSpace(notice.NoticeSpec))
                        desc = notice.NoticeSpec;
                    if (!string.IsNullOrWhiteSpace(notice.NoticeTitle))
                        spec = notice.NoticeTitle;
                }

                // Both Notice and Origin are converted from spec form to display form, so the
                // client sees "<tag.Name>" and "<DtName.RtfName>" placeholders.
                ret.Add(new EsWeb.Models.WFNotice()
                {
                    Type = type,
                    TypeName = typeName,
                    IsChecked = ck,
                    Notice = new CESType_wftNotice()
                    {
                        NoticeType = type,
                        NoticeSpec = NoticeDesc2Spec(desc, false, m_arrSysVars, m_arrSysVarNames, flds),
                        NoticeTitle = NoticeDesc2Spec(spec, false, m_arrSysVars, m_arrSysVarNames, flds)
                    },
                    Origin = new CESType_wftNotice()
                    {
                        NoticeType = type,
                        NoticeSpec = NoticeDesc2Spec(sDesc, false, m_arrSysVars, m_arrSysVarNames, flds),
                        NoticeTitle = NoticeDesc2Spec(sSpec, false, m_arrSysVars, m_arrSysVarNames, flds)
                    }
                });
            }
            return ret;
        }

        /// <summary>
        /// 获取某个任务中的信息，加载到画布中
        /// </summary>
        /// <returns></returns>
        public ApiResult GetWorkFlow()
        {
            // The workflow is looked up by template id, and the same id selects the tables
            // returned alongside it.
            string rtId = Request["rtId"];
            //获得数据库对象
            cTmpRepo oTemp = new cTmpRepo();
            oTemp.Connect(thisConn.m_stateForBradeTix, "", "");
            oTemp.GetOne(rtId, CESEnum_KeyName.kn_Id, false, false);
            //获得流程数据库对象
            cWorkflowRepo oWorkflow = new cWorkflowRepo();
            oWorkflow.Connect(thisConn.m_stateForBradeTix, "", "");
            cWorkflow wfInDb = oWorkflow.GetOne(rtId, false, false, false, false);
            // A template with no workflow gets an empty one, so the graphic parse and prompt
            // conversion below still have an object to work on.
            if (wfInDb is null)
            {
                wfInDb = new cWorkflow();
            }
            WFGraphic oGraphic = WFGraphic.FromXmlString(wfInDb.Graphic);
            //所有分支名称的格式转换
            if (oGraphic is not null && oGraphic.lines is not null)
            {
                foreach (var item in oGraphic.lines)
                {
                    if (!string.IsNullOrWhiteSpace(item.lColor))
                    {
                        // Stored colours are signed ARGB integers turned into "#rrggbb":
                        // "-16776961" is 0xFF0000FF, whose hex string "ff0000ff" loses its first
                        // two (alpha) digits to give "#0000ff".
                        item.lColor = '#' + Convert.ToString(Convert.ToInt32(Color.FromArgb(ConvertHelper.ToInt32(item.lColor)).ToArgb().ToString()), 16).Substring(2);
                    }
                }
            }
            //前端用的{vLastMask}这种格式
            GetSavePrompt(wfInDb.Tasks, true);
            //获得相应的表名
            ESRtTableRepo oTableRepo = new ESRtTableRepo();
            oTableRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            // Tables are fetched here without the hidden-table filter that ExecRule uses.
            ESRtTables tables = oTableRepo.GetAll(new CESType_FilterRtTable() { RtId = rtId }, true, false, false, false);
            return Api(new { wfInDb, oGraphic, tables });
        }

        /// <summary>
        /// 获取所有任务的所有通告设置，主要是在在任务的编辑界面的初始化使用
        /// </summary>
        /// <returns></returns>
        public ApiResult GetNoticeList()
        {
            //传入的jsonobj中应该包含三个对象，通告信息，通告可用参数，流程明细表的所有字段名称
            int tId = ConvertHelper.ToInt32(Request["wftId"]);
            // With no task id, a fresh task is used, so the notice list shows defaults only.
            cWorkflowRepo oWorkflow = new cWorkflowRepo();
            oWorkflow.Connect(thisConn.m_stateForBradeTix, "", "");
            cWfTask task = new cWfTask();
            if (tId > 0)
                task = oWorkflow.GetOneTask(tId, true);
            // InitWftFlds fills the task's field list, which NoticeDesc2Spec uses to map
            // master-table fields.
            oWorkflow.InitWftFlds(ref task);    // 只在ark库中有很多固定的规范存储内容
            cWftFlds Flds = task.Flds;

            //获取系统可用的参数
            string m_strSysVar = "", m_strSysVarFull = "";
            cExpressionWrapper exprWrap = new cExpressionWrapper();
            // GetSysVar returns two parallel comma lists that are split into matching arrays.
            exprWrap.GetSysVar(ref m_strSysVar, ref m_strSysVarFull);
            string[] m_arrSysVars = m_strSysVar.Split(',');
            string[] m_arrSysVarNames = m_strSysVarFull.Split(',');
            //字符数组换个名字,把当前任务的参数表达也一并添加进去
            int nCountSysVar = m_arrSysVarNames.Length;
            // Both arrays get nine extra slots for the task-level tokens added below; index i in
            // one array must stay paired with index i in the other.
            string[] m_arrSysVars2 = new string[nCountSysVar + 9];
            string[] m_arrSysVarNames2 = new string[nCountSysVar + 9];
            for (int i = 0; i < nCountSysVar; i++)
            {
                // Each system variable entry must contain a dot, since the display name is the
                // part after the first dot; an entry "a.b" gives the name "b", and its paired full
                // name becomes the spec token.
                m_arrSysVarNames2[i] = m_arrSysVars[i].Split('.')[1];
                m_arrSysVars2[i] = m_arrSysVarNames[i];
            }
            // The nine task-token display names come from consecutive resources R84114 to R84122,
            // in the same order as the tokens set below.
            for (int j = 0; j < 9; j++)
            {
                m_arrSysVarNames2[nCountSysVar + j] = mRm.GetString(string.Concat("R", (84114 + j).ToString()));
            }
            //依次加入新的参数
            m_arrSysVars2[nCountSysVar] = "{vTmpName}";
            m_arrSysVars2[nCountSysVar + 1] = "{vDesc}";
            m_arrSysVars2[nCountSysVar + 2] = "{vCreBy}";
            m_arrSysVars2[nCountSysVar + 3] = "{vUserTodo}";
            m_arrSysVars2[nCountSysVar + 4] = "{vDlDate}";
            m_arrSysVars2[nCountSysVar + 5] = "{vComBy}";
            m_arrSysVars2[nCountSysVar + 6] = "{vNextTask}";
            m_arrSysVars2[nCountSysVar + 7] = "{vNextUser}";
            m_arrSysVars2[nCountSysVar + 8] = "{vTask}";

            // The combined arrays are used both to convert notice text and to return the token and
            // name lists to the client.
            List<EsWeb.Models.WFNotice> itemList = GetAllNoticeList(task, Flds, m_arrSysVars2, m_arrSysVarNames2);
            return Api(new { itemList, m_arrSysVars2, m_arrSysVarNames2 });
        }

        /// <summary>
        /// 获取所有流程
        /// </summary>
        /// <returns></returns>
        public ApiResult GetWFList()
        {
            cWorkflowRepo oWorkflow = new cWorkflowRepo();
            oWorkflow.Connect(thisConn.m_stateForBradeTix, "", "");
            // The repository's list of all workflows is returned to the client as it is.
            string[] strs = oWorkflow.GetAllWfs();
            return Api(strs);
        }

        /// <summary>
        /// 获取一个流程的任务列表
        /// </summary>
        /// <returns></returns>
        public ApiResult GetWFTask()
        {
            int pId = ConvertHelper.ToInt32(Request["pId"]);
            // A zero or missing process id returns an empty result instead of querying.
            if (pId != 0)
            {
                cWorkflowRepo oProcInsts = new cWorkflowRepo();
                oProcInsts.Connect(thisConn.m_stateForBradeTix, "", "");
                string jsonStr = oProcInsts.GetAllTasks(pId);
                // The tasks come back as a JSON string from GetAllTasks, next to the workflow
                // object loaded by the same id.
                cWorkflow wf = oProcInsts.GetOne(pId, true);
                return Api(new { jsonStr, wf });
            }
            else
                return Api();
        }

        /// <summary>
        /// 数据转储任务，获得输入输出字段的名称  DDD_transOut
        /// </summary>
        public ApiResult getDataTransTask()
        {
            int tId = ConvertHelper.ToInt32(Request["tId"]);
            // A zero or missing task id returns an empty result.
            if (tId != 0)
            {
                cWorkflowRepo oProcInsts = new cWorkflowRepo();
                oProcInsts.Connect(thisConn.m_stateForBradeTix, "", "");
                cWfTask task = oProcInsts.GetOneTask(tId, true);
                // InitWftFlds fills the task's fields before the task is returned to the client.
                oProcInsts.InitWftFlds(ref task);
                return Api(new { task });
            }
            else
                return Api();
        }

        /// <summary>
        /// 获取一个任务的规则列表
        /// </summary>
        /// <returns></returns>
        public ApiResult GetWFRules()
        {
            string rtId = Request["rtId"];
            // A blank template id returns an empty result instead of querying.
            if (!string.IsNullOrWhiteSpace(rtId))
            {
                cWorkflowRepo oProcInsts = new cWorkflowRepo();
                oProcInsts.Connect(thisConn.m_stateForBradeTix, "", "");
                cWftRules jsonStr = oProcInsts.GetAllRules(rtId, true);
                return Api(jsonStr);
            }
            else
                return Api();
        }

        /// <summary>
        /// 测试一个具体的任务，可能的执行对象有哪些、审批公式，填单是否可用
        /// </summary>
        /// <returns></returns>
        public ApiResult TestTaskUser(string wfAuth, int starterId, int senderId, string coms, string val)
        {
            cWfTask task = new cWfTask();
            // Only the authorisation part is sent; the other task collections are given empty
            // instances so Bind has something to copy.
            cWftAuth auth = ConvertHelper.ToJsonObj<cWftAuth>(wfAuth);
            Web_WfTask innerTask = new Web_WfTask() { Auth = auth, DataTrans = new cWftDataTrans(), Rules = new cWftRules(), Flds = new cWftFlds(), Notices = new cWftNotices(), DLType = new CESType_wftDeadLine() };
            innerTask.Bind(ref task);
            cProcInstRepo oProcInst = new cProcInstRepo();
            //2206上线这个经常报错，对象权限优化后，区为与操作方式也可用了xq，暂不知原因
            oProcInst.Connect(st);
            string jsonStr = oProcInst.TestTaskUser(task, starterId, senderId, coms, val);
            return Api(new { jsonStr });
        }

        /// <summary>
        /// 保存一个流程中的所有任务（未保存的），得到的rtId要记录下来，保存了json和节点信息
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveWorkFlow()
        {
            // The three payloads are URL-decoded before JSON parsing: the workflow header and
            // links, the task list, and the canvas graphic.
            cWorkflow jsonWf = ConvertHelper.ToJsonObj<cWorkflow>(HttpUtility.UrlDecode(Request["wfJson"]));
            List<Web_WfTask> jsonWtList = ConvertHelper.ToJsonObj<List<Web_WfTask>>(HttpUtility.UrlDecode(Request["wtJson"]));
            var graphic = ConvertHelper.ToJsonObj<WFGraphic>(HttpUtility.UrlDecode(Request["graphic"]));

            int pId = ConvertHelper.ToInt32(Request["pId"]);
            string rtId = Request["rtId"];
            cWorkflowRepo oWorkflow = new cWorkflowRepo();
            oWorkflow.Connect(thisConn.m_stateForBradeTix, "", "");
            // A pId of zero starts from a new workflow; otherwise the stored one is loaded and
            // merged with the client's edits.
            cWorkflow wfInDb = pId == 0 ? new cWorkflow() : (oWorkflow.GetOne(pId, false));
            string errMsg = "";
            //无需判断是否存在
            if (pId > 0)         //要从数据库中获取，并维护级联的关系，先做：只能添加任务，线条，换位置
            {
                if (wfInDb is null)
                    EchoError(oWorkflow);
                // Links are always replaced wholesale by the client's set, keyed by shape name.
                wfInDb.Links.Clear();
                //添加线条，线条获取
                foreach (var item in jsonWf.Links)
                {
                    wfInDb.Links.Add(item.ShapeName, item);
                }
                //任务修改或者添加任务
                foreach (var item in jsonWtList)
                {
                    // A task flagged deleted that has no PId is dropped from the merge.
                    if (item.PId == 0 && item.IfDel)
                    {
                        continue;
                    }
                    // Removing a saved task is refused while instances of it exist, and the whole
                    // save returns -1 with the repository's message.
                    if (item.TId != 0 && item.IfDel)
                    {
                        //先检查任务是否存在实例
                        if (oWorkflow.CheckDoExist((int)item.TId, ref errMsg))
                        {
                            return Api(-1, string.Format(mRm.GetString("R84112"), item.TName) + "\r\n" + errMsg);       //f_wfTaskChange   提示任务含有实例，无法删除
                        }
                    }
                    // Existing tasks are matched by TId; a saved id not found in the stored
                    // workflow is treated as a new task.
                    cWfTask innerTask = item.TId == 0 ? new cWfTask() : wfInDb.Tasks.FirstOrDefault(o => o.TId == item.TId);
                    if (innerTask is null)
                        innerTask = new cWfTask();
                    string delName = "";
                    // The old key is captured before Bind overwrites the name, so a renamed task
                    // can be re-keyed afterwards.
                    if (item.TName != innerTask.TName)
                    {
                        delName = innerTask.TName;
                        // Deleted tasks are keyed by name plus shape name plus id, keeping them
                        // apart from a live task with the same name; a deleted "Audit" on shape
                        // "s5" with TId 17 has key "Audits517".
                        if (innerTask.IfDel)
                            delName += innerTask.ShapeName + innerTask.TId.ToString();
                    }
                    item.Bind(ref innerTask);
                    // New tasks are removed and re-added under their key, so a task already stored
                    // under that key is replaced.
                    if (item.TId == 0)
                    {
                        string delIndex = innerTask.TName;
                        if (innerTask.IfDel)
                            delIndex += innerTask.ShapeName + innerTask.TId.ToString();
                        wfInDb.Tasks.Remove(delIndex);
                        wfInDb.Tasks.Add(delIndex, innerTask);
                    }
                    // A renamed saved task is moved from its old key to its new one.
                    if (item.TId > 0 && !string.IsNullOrWhiteSpace(delName))
                    {
                        string newIndex = innerTask.TName;
                        if (innerTask.IfDel)
                            newIndex += innerTask.ShapeName + innerTask.TId.ToString();
                        wfInDb.Tasks.Remove(delName);
                        wfInDb.Tasks.Add(newIndex, innerTask);
                    }
                }
            }
            else
            {
                //要从前端传建的对象覆盖数据库，这个工作流maybe在数据库中有任务信息
                wfInDb.Links.Clear();
                //自动加入的任务线条
                foreach (var item in jsonWf.Links)
                {
                    wfInDb.Links.Add(item.ShapeName, item);
                }
                // Without a pId all stored tasks are discarded and rebuilt from the client list,
                // using the same key rule.
                wfInDb.Tasks.Clear();
                foreach (var item in jsonWtList)
                {
                    if (item.PId == 0 && item.IfDel)
                    {
                        continue;
                    }
                    cWfTask innerTask = new cWfTask();
                    item.Bind(ref innerTask);
                    string index = innerTask.TName;
                    if (innerTask.IfDel)
                        index += innerTask.ShapeName + innerTask.TId.ToString();
                    wfInDb.Tasks.Add(index, innerTask);
                }
            }
            //最后不管修不修都赋值
            wfInDb.ShowSelf = jsonWf.ShowSelf;
            wfInDb.ShowAll = jsonWf.ShowAll;
            wfInDb.PDesc = jsonWf.PDesc;
            wfInDb.PName = jsonWf.PName;
            wfInDb.SelfAcl = jsonWf.SelfAcl;
            wfInDb.RtId = jsonWf.RtId;
            foreach (var item in graphic.lines)
            {
                // Client colours "#rrggbb" are turned back into signed ARGB integers: "#0000ff"
                // becomes FromArgb(0, 0, 255), fully opaque, stored as "-16776961".
                if (!string.IsNullOrEmpty(item.lColor) && item.lColor.StartsWith("#"))
                {
                    Color colorC = Color.FromArgb(int.Parse(item.lColor.Substring(1, 2), System.Globalization.NumberStyles.HexNumber), int.Parse(item.lColor.Substring(3, 2), System.Globalization.NumberStyles.HexNumber), int.Parse(item.lColor.Substring(5, 2), System.Globalization.NumberStyles.HexNumber));
                    item.lColor = colorC.ToArgb().ToString();
                }
            }

            // The graphic is stored as XML after the colour conversion, so the saved form matches
            // what GetWorkFlow reads back.
            wfInDb.Graphic = graphic.ToXmlString();
            // CheckWF runs on the merged workflow before anything is saved; a failure returns its
            // error description.
            if (!wfInDb.CheckWF())
                return Api(-1, wfInDb.ErrDescription);
            //这里再把{vLastMask}这种格式，转化成关键字的格式，映射表要传入矩阵运算，载维护
            GetSavePrompt(wfInDb.Tasks, false);
            if (!oWorkflow.Save(ref wfInDb))
                EchoError(oWorkflow);
            //清除缓存
            CacheHelper.ClearTmpCache(rtId, st, Cache, 0, true);
            return Api();
        }

        /// <summary>
        /// 保存流程的时候 需要出现 描述中有vLastMask这种定界符的物理意义。为了兼容数据库 需要再把vLastMask这种格式赋值到数据库保存的属性上
        /// </summary>
        /// <param name="tasks"></param>
        /// <param name="disp">true返回给前端关键字形式的 {vLastMask}</param>
        private void GetSavePrompt(cWfTasks tasks, bool disp)
        {
            // Tasks with an empty save prompt are left untouched.
            foreach (var item in tasks)
            {
                if (!string.IsNullOrEmpty(item.SavePrompt))
                {
                    //获取以前的关键字替换信息描述中的{vLastMask}为关键字
                    if (disp)
                    {
                        item.SavePrompt = item.SavePrompt.Replace("{vLastMask}", Util.GetString(mRm, "R82750", "{上步任务名称}"))
                            .Replace("{vCurMask}", Util.GetString(mRm, "R82751", "{本步任务名称}"))
                            .Replace("{vNextMask}", Util.GetString(mRm, "R82752", "{下步任务名称}"))
                            .Replace("{vNextUser}", Util.GetString(mRm, "R82753", "{下步执行人}"));
                    }
                    else
                    {
                        item.SavePrompt = item.SavePrompt.Replace(Util.GetString(mRm, "R82750", "{上步任务名称}"), "{vLastMask}")
                           .Replace(Util.GetString(mRm, "R82751", "{本步任务名称}"), "{vCurMask}")
                           .Replace(Util.GetString(mRm, "R82752", "{下步任务名称}"), "{vNextMask}")
                           .Replace(Util.GetString(mRm, "R82753", "{下步执行人}"), "{vNextUser}");
                    }
                }
            }
        }

        /// <summary>
        /// 检查某个任务能否删除
        /// </summary>
        /// <returns></returns>
        public ApiResult CheckTaskCanDel()
        {
            // A task id of zero means the task was never saved and can always be deleted.
            int tId = ConvertHelper.ToInt32(Request["tId"]);
            String tName = ConvertHelper.ToString(Request["tName"]);
            cWorkflowRepo oRepo = new cWorkflowRepo();
            oRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            if (tId == 0)
            {
                //还没保存过的任务，可以直接删除
                return Api();
            }
            string errMsg = "";
            // A saved task with existing instances returns -1 with the formatted task name and the
            // repository's message.
            if (oRepo.CheckDoExist(tId, ref errMsg))
            {
                return Api(-1, string.Format(mRm.GetString("R84112"), tName) + "\r\n" + errMsg);   //f_wfTaskChange   提示任务含有实例，无法删除
            }
            return Api();
        }

        /// <summary>
        /// 任务连线时，检查两个任务之间是否存在TaskBy关系 传入一个JSON格式的任务列表、线条列表、画布信息、起点的任务名称、终点的内码及名称
        /// </summary>
        /// <returns></returns>
        public ApiResult CheckTaskBy()
        {
            //传入的jsonobj中应该包含三个对象，线条，画布，可能的任务列表，后三个都不需要，线条获取即可
            cWorkflow jsonWf = ConvertHelper.ToJsonObj<cWorkflow>(HttpUtility.UrlDecode(Request["wfJson"]));
            List<Web_WfTask> jsonWtList = ConvertHelper.ToJsonObj<List<Web_WfTask>>(HttpUtility.UrlDecode(Request["wtJson"]));
            var graphic = ConvertHelper.ToJsonObj<WFGraphic>(HttpUtility.UrlDecode(Request["graphic"]));

            int pId = ConvertHelper.ToInt32(Request["pId"]);
            string rtId = Request["rtId"];
            cWorkflowRepo oWorkflow = new cWorkflowRepo();
            oWorkflow.Connect(thisConn.m_stateForBradeTix, "", "");
            // Without a pId the client workflow itself is used, so its links are already in place
            // and are not rebuilt.
            cWorkflow wfInDb = pId == 0 ? jsonWf : (oWorkflow.GetOne(pId, false));
            //无需判断是否存在
            if (pId > 0)         //要从数据库中获取，并维护级联的关系，先做：只能添加任务，线条，换位置
            {
                if (wfInDb is null)
                    EchoError(oWorkflow);
                wfInDb.Links.Clear();
                //添加线条，线条获取
                foreach (var item in jsonWf.Links)
                {
                    wfInDb.Links.Add(item.ShapeName, item);
                }
                //任务修改或者添加任务
                foreach (var item in jsonWtList)
                {
                    if (item.PId == 0 && item.IfDel)
                    {
                        continue;
                    }
                    cWfTask innerTask = item.TId == 0 ? new cWfTask() : wfInDb.Tasks.FirstOrDefault(o => o.TId == item.TId);
                    if (innerTask is null)
                        innerTask = new cWfTask();
                    string delName = "";
                    if (item.TName != innerTask.TName)
                    {
                        delName = innerTask.TName;
                        if (innerTask.IfDel)
                            delName += innerTask.ShapeName + innerTask.TId.ToString();
                    }
                    item.Bind(ref innerTask);
                    if (item.TId == 0)
                    {
                        string delIndex = innerTask.TName;
                        if (innerTask.IfDel)
                            delIndex += innerTask.ShapeName + innerTask.TId.ToString();
                        wfInDb.Tasks.Remove(delIndex);
                        wfInDb.Tasks.Add(delIndex, innerTask);
                    }
                    if (item.TId > 0 && !string.IsNullOrWhiteSpace(delName))
                    {
                        string newIndex = innerTask.TName;
                        if (innerTask.IfDel)
                            newIndex += innerTask.ShapeName + innerTask.TId.ToString();
                        wfInDb.Tasks.Remove(delName);
                        wfInDb.Tasks.Add(newIndex, innerTask);
                    }
                }
            }
            else
            {
                //要从前端传建的对象覆盖数据库，这个工作流maybe在数据库中有任务信息
                if (!ReferenceEquals(wfInDb, jsonWf))
                {
                    wfInDb.Links.Clear();
                    //自动加入的任务线条
                    foreach (var item in jsonWf.Links)
                    {
                        wfInDb.Links.Add(item.ShapeName, item);
                    }
                }
                wfInDb.Tasks.Clear();
                foreach (var item in jsonWtList)
                {
                    if (item.PId == 0 && item.IfDel)
                    {
                        continue;
                    }
                    cWfTask innerTask = new cWfTask();
                    item.Bind(ref innerTask);
                    string index = innerTask.TName;
                    if (innerTask.IfDel)
                        index += innerTask.ShapeName + innerTask.TId.ToString();
                    wfInDb.Tasks.Add(index, innerTask);
                }
            }
            //最后不管修不修都赋值
            wfInDb.ShowSelf = jsonWf.ShowSelf;
            wfInDb.PDesc = jsonWf.PDesc;
            wfInDb.PName = jsonWf.PName;
            wfInDb.SelfAcl = jsonWf.SelfAcl;
            wfInDb.RtId = jsonWf.RtId;
            wfInDb.Graphic = graphic.ToXmlString();
            // The start and end task identifiers of the new connection come from the request.
            string st = Request["startTask"];
            string ed = Request["endTask"];
            string startTskName = Request["startName"];
            oWorkflow.Connect(thisConn.m_stateForBradeTix, "", "");
            // The connection is refused only when both checks hold: the start task under the
            // backup manner and start type, and the end task under the continue manner and final
            // type.
            if (oWorkflow.CheckTaskBy(wfInDb, st, true, CESEnum_wftaskCoManner.wfmBackup, CESEnum_wfTaskType.wftStart)
                && oWorkflow.CheckTaskBy(wfInDb, ed, false, CESEnum_wftaskCoManner.wfmContinue, CESEnum_wfTaskType.wftFinal))
            {
                return Api(-1, string.Format(mRm.GetString("R84110"), startTskName));     //返回错误信息， 有回退与审核别的任务存在
            }
            // A connection that would close a cycle between the two tasks is refused.
            if (!wfInDb.CheckCycle(st, ed))
            {
                return Api(-1, mRm.GetString("R84111"));   //  "连线会导致工作流循环！"
            }
            return Api();
        }

        /// <summary>
        /// 获得带工作流的模板
        /// </summary>
        /// <returns></returns>
        public ApiResult GetTmpWithWF()
        {
            cTmpRepo oTmp = new cTmpRepo();
            oTmp.Connect(thisConn.m_stateForBradeTix, "", "");
            cTmps allTmp = new cTmps();
            // Administrators see every template with a workflow; other users see the designer list
            // for their own user id.
            if (thisConn.m_stateForBradeTix.loginInfo.isAuthAdmin)
            {
                allTmp = oTmp.GetAll_WithWorkflow();
            }
            else
            {
                allTmp = oTmp.GetAllForDesigner(thisConn.m_stateForBradeTix.loginInfo.userId, true, false, false, false, false, true);
            }
            return Api(allTmp);
        }

        /// <summary>
        /// 删除一个任务，如果是正式任务会把这个任务设为删除，任务不存在实例的话才能删掉，删掉后自动保存流程
        /// </summary>
        /// <param name="m_oProc"></param>
        /// <param name="shapeName"></param>
        /// <param name="graphic"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool DeleteTask(cWorkflowRepo m_oRepo, cWorkflow m_oProc, string shapeName, WFGraphic graphic, ref string errMsg)
        {
            // The task is looked up by canvas shape name; a shape without a task still has its
            // lines and shape removed.
            cWfTask task = m_oProc.FindTask(shapeName);
            bool bRes = true;
            if (task != null)
            {
                // A saved task with instances stops the deletion with errMsg set, before anything
                // is changed.
                if (task.TId != 0)
                {
                    //先检查任务是否存在实例
                    string existMsg = "";
                    if (m_oRepo.CheckDoExist((int)task.TId, ref existMsg))
                    {
                        errMsg = string.Format(mRm.GetString("R84112"), task.TName) + "\r\n" + existMsg;
                        return false;
                    }
                }
                // A saved task is removed and added back flagged deleted, so its record remains in
                // the workflow; an unsaved task is simply removed.
                bRes = m_oProc.DeleteTask(task.TName);
                if (task.TId != 0)
                {
                    task.IfDel = true;
                    m_oProc.AddTask(task);
                }
            }
            //查找跟任务有关的线条
            WFShape oShape = graphic.shapes.FirstOrDefault(o => o.key == shapeName);
            if (oShape is not null)
            {
                // Every line attached to the shape is deleted through DeleteRoute, and the first
                // failure ends the deletion with false.
                if (oShape.lines != "")
                {
                    foreach (var item in oShape.lines.Split(','))
                    {
                        if (!DeleteRoute(m_oProc, item, graphic, ref errMsg))
                        {
                            return false;
                        }
                    }
                }
            }
            graphic.shapes.Remove(oShape);
            // The template cache is cleared for the workflow's template after the shape is
            // removed.
            CacheHelper.ClearTmpCache(m_oProc.RtId, st, Cache, 0, true);
            return bRes;
        }

        /// <summary>
        /// 删除一条分支线
        /// </summary>
        /// <param name="graphic"></param>
        /// <param name="shapeName"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool DeleteRoute(cWorkflow m_oProc, string shapeName, WFGraphic graphic, ref string errMsg)
        {
            try
            {
                // The line is removed from the canvas first, then from the workflow, whose result
                // is returned.
                var line = graphic.lines.FirstOrDefault(o => o.key == shapeName);
                if (line is not null)
                    graphic.lines.Remove(line);
                CacheHelper.ClearTmpCache(m_oProc.RtId, st, Cache, 0, true);
                return m_oProc.DeleteRoute(shapeName);
            }
            catch (Exception ex)
            {
                // Exceptions are reported through errMsg with an added resource message and a
                // false result.
                errMsg = ex.Message + mRm.GetString("R84113");
                return false;
            }
        }

        /// <summary>
        /// 复制其他模板的工作流，只添加任务，不添加关联之间的线条
        /// </summary>
        /// <returns></returns>
        public ApiResult CopyWorkFlow()
        {
            string rtId = Request["rtId"];
            string cpyRtId = Request["cpyRtId"];
            cWorkflowRepo oWorkflow = new cWorkflowRepo();
            oWorkflow.Connect(thisConn.m_stateForBradeTix, "", "");
            //当前模板  获取自动生成任务的列表和删除的列表均可
            cWorkflow wfCpy = oWorkflow.GetOne(rtId, true, false, true, false);
            //源模板，用于复制
            cWorkflow wf = oWorkflow.GetOne(cpyRtId, false, false, false, false);
            string errMsg = "";
            // The source workflow's RtId is set to the source template id before copying.
            wf.RtId = cpyRtId;

            #region "删除无用的任务"
            WFGraphic graphic = null;
            if (wfCpy is not null)
            {
                string delString = "", delLinesString = "";
                graphic = WFGraphic.FromXmlString(wfCpy.Graphic);
                // Every non-deleted task of the target is deleted; saved ones stay as deleted
                // records, as DeleteTask does, and a failure ends the copy.
                foreach (var item in wfCpy.Tasks)
                {
                    if (!item.IfDel)    //如果已经是删除状态则跳过，仅针对正式任务
                    {
                        Pubfunc.f_appItemToList(item.ShapeName, ref delString, ",", false);
                    }
                }
                //删除需要删除的任务
                if (!string.IsNullOrWhiteSpace(delString))
                {
                    string[] delArray = delString.Split(',');
                    foreach (var item in delArray)
                    {
                        if (!DeleteTask(oWorkflow, wfCpy, item, graphic, ref errMsg))
                        {
                            return Api(-1, errMsg);
                        }
                    }
                }
                //删除此时图中存在的线条
                foreach (var item in wfCpy.Links)
                {
                    Pubfunc.f_appItemToList(item.ShapeName, ref delLinesString, ",", false);
                }
                //删除需要删除的线条
                if (!string.IsNullOrWhiteSpace(delLinesString))
                {
                    string[] delArray = delLinesString.Split(',');
                    foreach (var item in delArray)
                    {
                        if (!DeleteRoute(wfCpy, item, graphic, ref errMsg))
                        {
                            return Api(-1, errMsg);
                        }
                    }
                }
            }
            #endregion

            // A template with no workflow yet gets a new one, which the copy fills.
            wfCpy ??= new cWorkflow { RtId = rtId, PName = wf.PName };
            // Tasks are copied from the source into the target; links are not copied.
            if (!EsWeb.Models.WorkFlowCopy.CopyTasks(oWorkflow, wf, ref wfCpy, ref errMsg))
            {
                return Api(-1, errMsg);
            }
            // The source's graphic is returned with the target workflow so the client can rebuild
            // the canvas.
            graphic = WFGraphic.FromXmlString(wf.Graphic);
            CacheHelper.ClearTmpCache(cpyRtId, st, Cache, 0, true);
            return Api(new { wfCpy, graphic });
        }

        /// <summary>
        /// 启/停流程
        /// </summary>
        /// <returns></returns>
        public ApiResult WfEnable()
        {
            string rtId = Request["rtId"];
            // The enable flag is parsed from the request and passed to the repository with the
            // template id.
            bool enable = ConvertHelper.ToBoolean(Request["enable"]);
            cWorkflowRepo oWorkflow = new cWorkflowRepo();
            oWorkflow.Connect(thisConn.m_stateForBradeTix, "", "");
            var ret = oWorkflow.WfEnable(rtId, enable);
            if (!ret)
            {
                return Api(-1, oWorkflow.ErrDescription);
            }
            // The cache is cleared only when the change succeeded, and this call passes null for
            // the cache argument.
            CacheHelper.ClearTmpCache(rtId, st, null, 0, true);
            return Api();
        }
        #endregion
    }
}
