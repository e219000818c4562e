using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using CLDBCommon;
using EsWeb.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ESCore;
using EsWeb.Utility;

namespace EsWeb.Controllers
{
  /// <summary>
  /// [Auth] applies to every action in the class. Index and VisitorMenu override it with
  /// [AllowAnonymous], and Valid is marked [Visitor]; st, thisConn, mRm and Api come from the base
  /// controller.
  /// </summary>
  [Auth]
  public class MbController : iESWebBaseApiController
  {

    // 待办事项分类统计，filter：搜索关键词 2017-10-13 工作流表单名可搜索，功能名/记录名/当前步骤可搜索
    public ActionResult TodoSummary(string filter = "")
    {
      // ESTodoNums is keyed by int, and GetAll fills one entry per category for this user,
      // narrowed by the filter text.
      ESTodoNums nums = new ESTodoNums(st);
      nums.GetAll(st.loginInfo.userId, filter);
      var list = new List<object>();

      // The keys are sorted ascending, so the client sees a stable order; DoneSummary enumerates
      // its keys without sorting.
      foreach (int key in from o in nums.Keys orderby o select o)
      {
        // IconProp is stored as a JSON string. A blank value gives null here, which makes Icon ""
        // and IconProp null in the output row.
        var iconPropObj = string.IsNullOrWhiteSpace(nums[key].IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(nums[key].IconProp);
        list.Add(new
        {
          UserId = nums[key].UserId,
          RtId = nums[key].RtId,
          RtName = nums[key].RtName,
          TaskId = nums[key].TaskId,
          TaskName = nums[key].TaskName,
          Num = nums[key].Num,
          ReadCount = nums[key].ReadCount,
          Icon = iconPropObj == null ? "" : iconPropObj.icon,
          IconProp = iconPropObj == null ? null : iconPropObj.iconProp
        });
      }

      return Api(list);
    }


    // 在办事项分类统计
    public ActionResult DoingSummary(string filter = "")
    {
      // GetDoingList returns a cursor-style recordset read with eof and MoveNext, so the filter is
      // applied in memory rather than passed to the query.
      var rs = new MbTodoList(st).GetDoingList(st.loginInfo.userId);
      var list = new List<object>();
      while (!rs.eof)
      {
        // The filter is an ordinal, case-sensitive substring match on RtName or TName, and a blank
        // filter keeps every row. Num is always 0 because no doing counts are computed here.
        if (string.IsNullOrWhiteSpace(filter) || rs.get_fieldsText("RtName").Contains(filter) || rs.get_fieldsText("TName").Contains(filter))
        {
          var iconPropObj = string.IsNullOrWhiteSpace(rs.get_fieldsText("IconProp")) ? null : ConvertHelper.ToJsonObj<IconProp>(rs.get_fieldsText("IconProp"));
          list.Add(new
          {
            CheckoutBy = rs.get_fieldsInt("CheckoutBy"),
            RtId = rs.get_fieldsText("RtId"),
            RtName = rs.get_fieldsText("RtName"),
            TaskId = rs.get_fieldsInt("TId"),
            TaskName = rs.get_fieldsText("TName"),
            Num = 0,
            Icon = iconPropObj == null ? "" : iconPropObj.icon,
            IconProp = iconPropObj == null ? null : iconPropObj.iconProp,
            WiDesc = rs.get_fieldsText("WiDesc")
          });
        }
        // MoveNext runs for every row, including rows the filter skipped; without it the loop
        // would never reach eof.
        rs.MoveNext();
      }
      return Api(list);
    }

    public ActionResult DoingList(int pageId = 1, int pageSize = 20, string filter = "")
    {
      // GetDoing returns an in-memory list, so filtering on WiDesc or CreByName and the paging
      // below both happen after all rows are loaded.
      var dt = new WxWorkItemsRepository(st).GetDoing(st.loginInfo.userId);
      if (!string.IsNullOrWhiteSpace(filter))
        dt = dt.Where(o => o.WiDesc.Contains(filter) || o.CreByName.Contains(filter)).ToList();
      // A pageSize of 0 returns every item. Otherwise, for pageId 3 and pageSize 20, the first 40
      // items are skipped and 20 are taken; a pageId of 0 or less gives a negative skip, which
      // Skip treats as zero. In both branches TotalRecordCount is the filtered count.
      if (pageSize == 0)
      {
        return Api(new
        {
          WorkItems = dt,
          TotalRecordCount = dt.Count
        });
      }
      else
      {
        return Api(new
        {
          WorkItems = dt.Skip((pageId - 1) * pageSize).Take(pageSize),
          TotalRecordCount = dt.Count
        });
      }
    }

    public ActionResult CheckIn(string rcIds, string wiIds)
    {
      try
      {

        // cESM is connected with the session's connection state before CheckIn, and the final true
        // argument goes to CheckIn unchanged.
        var esm = new cESM();
        esm.Connect(thisConn.m_stateForBradeTix);
        // A false result returns -1 with the engine's ErrDescription, a thrown exception returns
        // -1 with its message, and success returns Api() with no data.
        if (!esm.CheckIn(rcIds, wiIds, true)) return Api(-1, esm.ErrDescription);

      }
      catch (Exception ex)
      {
        return Api(-1, ex.Message);


      }
      return Api();
    }
    // 待办事项列表
    public ActionResult TodoList(int taskId, string rtId = "", int pageId = 1, string filter = "")
    {
      var title = "";
      var repoTask = new WfTaskRepository(st);
      var task = repoTask.GetOne(taskId);
      // The title has the form "RtName-TaskName". When the task is missing, EchoError receives the
      // repository's error number and description.
      if (task != null) title = task.RtName + "-" + task.TaskName;
      else EchoError(repoTask.ErrNumber, repoTask.ErrDescription);

      var todoList = new MbTodoList(st);

      if (!todoList.GetPage(taskId, st.loginInfo.userId, pageId, filter, rtId))
        EchoError(todoList.ErrNumber, todoList.ErrDescription);

      // This is declared outside the loop, so the top-level Op in the result carries the last
      // row's value, or 0 when the page is empty.
      int canUntredWi = 0;
      var rows = new List<object>();

      for (int i = 0; i < todoList.RecordNum; i++)
      {
        // The item can be sent back only when CanReturn is non-zero and the row is not in the
        // initiating state. For example, CanReturn 1 with IsFirst 0 gives 1, while CanReturn 1
        // with IsFirst 2 gives 0.
        canUntredWi = (todoList.GetFldValue<int>("CanReturn", i) == 0 || todoList.GetFldValue<int>("IsFirst", i) == 2) ? 0 : 1;
        string url = "rtId=" + todoList.GetFldText("RtId", i) + "&rcId=" + todoList.GetFldText("RcId", i) + "&op=1&wiId=" + todoList.GetFldText("WiId", i) + "&canUntreadWi=" + canUntredWi + "&canWatchWfProc=" + todoList.GetFldText("CanWatchWfProc", i);

        int lockState = todoList.GetFldValue<int>("_lockState", i);                       // 0表未锁定
        int lockDeleteState = todoList.GetFldValue<int>("_lockDeleteState", i);           // 0表未锁定
        int isFirst = todoList.GetFldValue<int>("IsFirst", i);                            // 2表发起状态 0表当前处理
        bool state = (lockState == 0 || lockState == 3 || lockState == 4);                // 锁定状态处理(0未锁定 3被发起人撤回锁定默认为允许重新修改 4被发起人打回锁定默认为允许重新处理)
        // del additionally requires delete-lock state 0 or 3. For example, lockState 4 with
        // lockDeleteState 1 gives state true and del false, which turns off Revoke, Del and
        // Delegate for that row.
        bool del = state && (lockDeleteState == 0 || lockDeleteState == 3);

        // Revoke needs a non-initiating row with CanReturn 1. Del needs _del 1 plus either the
        // initiating state or _todoUserCanDel 1. Batch is on only for IsFirst 0 with State1 1.
        // Delegate needs process-admin rights and del, while Continue2Fill depends on
        // process-admin rights alone and ignores lock state.
        var btns = new
        {
          IsFirst = isFirst,
          CanWatchWfProc = todoList.GetFldValue<int>("CanWatchWfProc", i) == 1,
          Revoke = (isFirst != 2 && todoList.GetFldValue<int>("CanReturn", i) == 1) && del,     // 撤回
          Del = ((todoList.GetFldValue<int>("_del", i) == 1) && (isFirst == 2 || todoList.GetFldValue<int>("_todoUserCanDel", i) == 1)) && del,          // 删除（非发起人可以删除）         
          Batch = isFirst == 0 && todoList.GetFldValue<int>("State1", i) == 1,                    // 批量处理
          Delegate = st.loginInfo.isProcessAdmin && del,                                         // 转办
          Continue2Fill = st.loginInfo.isProcessAdmin     // 接着填写，流程管理员也可以
        };
        rows.Add(new
        {
          Op = canUntredWi,
          Url = url,
          Btns = btns,
          RcId = todoList.GetFldText("RcId", i),
          WiId = todoList.GetFldText("WiId", i),
          WiDesc = todoList.GetFldText("WiDesc", i),
          State1 = todoList.GetFldText("State1", i),
          Read = todoList.GetFldText("_read", i)
        });
      }

      // ForbiddenSearch stays false unless an rtId is given and its template is found. In that
      // case it mirrors the template's ForbiddenSearch property.
      bool forbiddenSearch = false;
      if (!string.IsNullOrEmpty(rtId))
      {
        var objTmpRepo = new cTmpRepo();
        objTmpRepo.Connect(st);
        // The template is looked up by rtId as a TmpId key. A null result leaves forbiddenSearch
        // false.
        var objTmp = objTmpRepo.GetOne(rtId, CESEnum_KeyName.TmpId, false, false);

        if (objTmp != null)
        {
          forbiddenSearch = objTmp.Prop.ForbiddenSearch;
        }
      }

      // Batch comes from the task loaded at the start, and TotalCount is the repository's full
      // count, not the number of rows on this page.
      return Api(new
      {
        Wis = rows,
        Batch = task.CanBatchDealWi,              // 允许批量
        Title = title,
        Op = canUntredWi,
        TotalCount = todoList.TotalRecordCount,    // 总条数
        ForbiddenSearch = forbiddenSearch
      });
    }

    // 已办事项分类统计，filter：搜索关键词 2017-10-13 工作流表单名可搜索，功能名/记录名/当前步骤可搜索
    public ActionResult DoneSummary(string filter = "")
    {
      ESDoneNums nums = new ESDoneNums(st);
      nums.GetAll(st.loginInfo.userId, filter);
      var list = new List<object>();

      foreach (int key in nums.Keys)
      {
        var iconPropObj = string.IsNullOrWhiteSpace(nums[key].IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(nums[key].IconProp);
        list.Add(new
        {
          ComBy = nums[key].ComBy,
          RtId = nums[key].RtId,
          RtName = nums[key].RtName,
          TaskId = nums[key].TaskId,
          TaskName = nums[key].TaskName,
          Num = nums[key].Num,
          Icon = iconPropObj == null ? "" : iconPropObj.icon,
          IconProp = iconPropObj == null ? null : iconPropObj.iconProp
        });
      }
      return Api(list);
    }

    // 已办事项列表
    public ActionResult DoneList(int taskId, string title = "", string rtId = "", string filter = "", int pageId = 0)
    {
      var repoTask = new WfTaskRepository(st);
      var task = repoTask.GetOne(taskId);
      // The title argument is overwritten only when the task is found; otherwise the caller's
      // title is returned as given.
      if (task != null) title = task.RtName + "-" + task.TaskName;
      else EchoError(repoTask.ErrNumber, repoTask.ErrDescription);

      MbDoneList doneList = new MbDoneList(st);
      if (!doneList.GetPage(taskId, st.loginInfo.userId, pageId, filter, rtId))
        EchoError(doneList.ErrNumber, doneList.ErrDescription);

      var rows = new System.Collections.Generic.List<object>();

      for (int i = 0; i < doneList.RecordNum; i++)
      {
        // op=0 marks the done view. There is no canUntreadWi value here because done items are not
        // sent back from this list.
        string url = "rtId=" + doneList.GetFldText("RtId", i) + "&rcId=" + doneList.GetFldText("RcId", i) + "&op=0&wiId=" + doneList.GetFldText("WiId", i) + "&canWatchWfProc=" + doneList.GetFldText("CanWatchWfProc", i);

        int lockState = doneList.GetFldValue<int>("_lockState", i);                       // 0表未锁定
        int lockDeleteState = doneList.GetFldValue<int>("_lockDeleteState", i);           // 0表未锁定
        bool state = (lockState == 0 || lockState == 3 || lockState == 4);                // 锁定状态处理(0未锁定 3被发起人撤回锁定默认为允许重新修改 4被发起人打回锁定默认为允许重新处理)
        bool del = state && (lockDeleteState == 0 || lockDeleteState == 3);

        // State exposes del directly. Continue2Fill needs process-admin rights and del, while
        // Continue2Revoke needs process-admin rights and a _procState of 0, regardless of lock
        // state.
        var btns = new
        {
          CanWatchWfProc = doneList.GetFldValue<int>("CanWatchWfProc", i) == 1,
          State = del,
          Del = ((doneList.GetFldValue<int>("_del", i) == 1) && (doneList.GetFldValue<int>("IsFirst", i) == 2 || doneList.GetFldValue<int>("_todoUserCanDel", i) == 1)) && del,
          Continue2Fill = st.loginInfo.isProcessAdmin && del,// 接着填写
          Continue2Revoke = st.loginInfo.isProcessAdmin && doneList.GetFldValue<int>("_procState", i) == 0    // 跳转到当前步骤并进行撤回操作
        };
        rows.Add(new
        {
          Url = url,
          Btns = btns,
          RcId = doneList.GetFldText("RcId", i),
          WiId = doneList.GetFldText("WiId", i),
          WiDesc = doneList.GetFldText("WiDesc", i),
          State1 = doneList.GetFldText("State1", i)
        });
      }

      bool forbiddenSearch = false;
      if (!string.IsNullOrEmpty(rtId))
      {
        var objTmpRepo = new cTmpRepo();
        objTmpRepo.Connect(st);
        var objTmp = objTmpRepo.GetOne(rtId, CESEnum_KeyName.TmpId, false, false);

        if (objTmp != null)
        {
          forbiddenSearch = objTmp.Prop.ForbiddenSearch;
        }
      }

      return Api(new
      {
        Wis = rows,
        Batch = task.CanBatchDealWi,
        Title = title,
        TotalCount = doneList.TotalRecordCount,    // 总条数
        ForbiddenSearch = forbiddenSearch
      });
    }

    // 待办工作提交，可以批量（返回表单数据） 
    public ApiResult DoWis(string rtId, int taskId, string wiIds, string rcIds, int isBack = 0)
    {
      // Bind must come before GetData. GetData then fills dealer.Tables, dealer.Dropdowns and
      // dealer.TaskId, which everything below reads.
      WiDealer dealer = new WiDealer();
      dealer.Bind(st, thisConn);
      dealer.GetData(rtId, taskId, wiIds, rcIds, isBack);
      var flds = new List<object>();

      // The audit scenario is looked up with dealer.TaskId, the value set by GetData, not with the
      // taskId argument. Its RangeList decides how input styles are chosen.
      var rng = new MbScenarioRepository(st).GetOne(rtId, Enum_ScenarioType.WfAudit, dealer.TaskId);
      var repoRttable = new ESRtTableRepo();
      repoRttable.Connect(st);
      // All runtime tables of the template are loaded once, and each dealer table is matched to
      // one of them by RttId.
      var tbls = repoRttable.GetAll(rtId);

      foreach (var dt in dealer.Tables.Values)
      {
        var tbl = tbls.FirstOrDefault(o => o.Id == dt.RttId);
        foreach (var rtFld in dt.Flds())
        {
          // The dropdown list starts empty and is filled only for dropdown-type inputs whose
          // data-source name exists in dealer.Dropdowns.
          var bt = new ArrayList();
          if (!string.IsNullOrEmpty(rtFld.UiProp.InputDsName) && rtFld.UiProp.InputDsType == CESEnum_InputDsType.dropdown)
          {
            if (dealer.Dropdowns.ContainsKey(rtFld.UiProp.InputDsName))
              bt = dealer.Dropdowns[rtFld.UiProp.InputDsName];
          }
          string sty = "";

          // Only row 0 of each table is read, so each field contributes a single value.
          string val = dt.FldValue(rtFld.RtfId, 0);
          // A field with no matching definition in the runtime table is left out of the output
          // entirely.
          var fld = tbl.Fields.FirstOrDefault(o => o.Id == rtFld.RtfId);
          if (fld != null)
          {
            // SpecialBaseType is copied onto rtFld first because both the style lookup and the
            // date check below read it from rtFld.
            rtFld.SpecialBaseType = fld.SpecialBaseType;
            // With no ranges, the style comes from the field's types. With ranges, every range is
            // scanned and a later match overwrites an earlier one, so the last range listing this
            // field wins; if none lists it, the style stays "".
            if (rng.RangeList.Count == 0)
            {
              sty = Util.GetItemSty(rtFld.SpecialBaseType, (int)rtFld.BaseType, (CESEnum_StdType)rtFld.StdType, rtFld.StdId, fld.StdMia);
            }
            else
            {
              foreach (MbRange ra in rng.RangeList)
              {
                var rai = ra.Items.FirstOrDefault(o => o.RtfId == rtFld.RtfId);
                if (rai != null)
                {
                  sty = rai.InputStyle;
                }
              }
            }

            // Non-blank date values are parsed and reformatted as yyyy-MM-dd, and the style is
            // forced to "ymd", replacing whatever was chosen above.
            if (rtFld.SpecialBaseType == CESEnum_SpecialBaseType.Date && !string.IsNullOrWhiteSpace(val))
            {
              val = DateTime.Parse(val).ToString("yyyy-MM-dd");
              sty = "ymd";
            }
            // TabCap is "RttId.RtfId"; for table 12 and field 34 it is "12.34", and DealWis
            // expects the client to post that value back as key "F12.34". SchId uses StdId unless
            // it is 0, in which case the input data-source name is converted to an int. Req and
            // Fpb become 1 or 0, and Dot is false only when Dvt is 0 or 3.
            flds.Add(new
            {
              BaseType = rtFld.BaseType,
              FldLen = 0,
              VisEncrypted = false,
              Encrypted = "",
              DesDigit = 5d,
              FileTyp = false,
              Hidden = false,
              TabCap = dt.RttId.ToString() + "." + rtFld.RtfId.ToString(),
              FldAlias = rtFld.FldAlias,
              VColCount = 0,
              Dropdowns = bt,
              SchId = rtFld.StdId == 0 ? ConvertHelper.ToInt32(Util.GetInputDsName(rtFld)) : rtFld.StdId,
              StdType = rtFld.StdType,
              Sty = sty,
              CapCx = 0,
              Val = val,
              ValBak = val,
              NoVal = false,
              ReadOnly = rtFld.UiProp.Locked,				// 不是仅仅只读 仅用来表示该字段是否可独立发生backAction(隔壁~截止日期 同点击后需要一起移动并不独立)
              Req = rtFld.Required == true ? 1 : 0,
              Dot = rtFld.UiProp.Dvt == 0 || rtFld.UiProp.Dvt == 3 ? false : true,
              ReqPrmpt = rtFld.RequiredPrompt,
              IgnoreChar = string.IsNullOrWhiteSpace(rtFld.IgnoreChar) ? "" : rtFld.IgnoreChar,
              Fpb = rtFld.UiProp.Fpb == false ? 0 : 1,
              CtltObj = new object(),
              PickMethod = "",
              MultiSelList = rtFld.MultiSelList == true ? 1 : 0           //2017-2-4 多选
            });
          }
        }
      }
      // The whole dealer object is returned as DefPageId. The language code is the lower-cased UI
      // culture name, so "zh-CN" becomes "zh-cn".
      return Api(new
      {
        DefPageId = dealer,
        TabJsn = flds,
        CurCulture = new
        {
          lang = Thread.CurrentThread.CurrentUICulture.Name.ToLower()
        }
      });
    }

    /*
     * 完成表单填写，表单字段以 F 开头的键提交
     */
    [HttpPost]
    public ApiResult DealWis()
    {
      string rtId = Request["rtId"];
      string wiIds = Request["wiIds"];
      string rcIds = Request["rcIds"];
      int taskId = ConvertHelper.ToInt32(Request["taskId"]);
      int isBack = ConvertHelper.ToInt32(Request["isBack"]);

      // The Datas element is never attached to xmlDoc. Only its OuterXml string is used, as the
      // data argument to BatchSubmit.
      var xmlDoc = new System.Xml.XmlDocument();
      var xmlElem = xmlDoc.CreateElement("Datas");

      foreach (var key in Request.Form.Keys)
      {
        // Every form key beginning with "F" is treated as a field, in the form F<table>.<field>.
        // After the "F" is removed, the segment after the first dot becomes the Id, so "F12.34"
        // gives Id "34".
        if (key.Substring(0, 1) == "F") // 字段
        {
          var nFld = key.Substring(1);
          var xmlElemF = xmlDoc.CreateElement("Data");
          xmlElemF.SetAttribute("Id", nFld.Split('.')[1]);
          // Each field becomes one child element; for example, key "F12.34" with value "abc"
          // produces a Data element with Id "34" and v "abc" inside Datas.
          xmlElemF.SetAttribute("v", (string)Request.Form[key]);
          xmlElem.AppendChild(xmlElemF);
        }
      }

      // RtfIdString
      var rtfIdString = xmlElem.OuterXml;
      var dealer = new WiDealer();
      dealer.Bind(st, thisConn);
      // Only isBack == 1 submits as a return; any other value submits forward. On success, the
      // client receives the taskId it sent.
      if (!dealer.BatchSubmit(wiIds, rtfIdString, rtId, rcIds, isBack == 1))
      {
        return Api(-1, dealer.ErrInfo.ErrDescription);
      }
      return Api(taskId);
    }

    /*
     * 回退工作 待办或已办都会调用
     */
    public ApiResult BackWis(int taskId, string rtId, string wiIds, string rcIds)
    {
      WiDealer dealer = new WiDealer();
      dealer.Bind(st, thisConn);
      // Sending back reuses BatchSubmit with an empty data string and the back flag set to true,
      // so no field values are saved.
      if (!dealer.BatchSubmit(wiIds, "", rtId, rcIds, true))
        return Api(-1, dealer.ErrInfo.ErrDescription);

      return Api(new { TaskId = taskId, RtId = rtId });
    }

    // 回退当前表单的工作
    [HttpPost]
    public ApiResult BackWorkItem()
    {
      try
      {
        // The current form is resolved from the "kk" request value. The posted values are copied
        // onto it before BackWorkItem runs, so the form holds them when it goes back.
        var fm = MbFormHelper._GetCurrentFm(Request["kk"], HttpContext, Session, true);
        MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, 0, -1, 0);
        if (!fm.BackWorkItem(Session))
          return Api(-1, fm.ErrInfo.ToString());
        return Api();
      }
      catch (Exception ex)
      {
        // ex.ToString() includes the stack trace, so the client receives more than the message
        // here.
        return Api(-1, ex.ToString());
      }
    }

    // 打开单个待办事项
    public ApiResult DoWi(string wiId, int source = 0)
    {
      var todoList = new MbTodoList(st);
      // GetOne loads a single work item, which the code then reads as row 0.
      if (!todoList.GetOne(wiId))
        return Api(-1, todoList.ErrInfo.ErrDescription);

      int canUntreadWi = (todoList.GetFldValue<int>("CanReturn", 0) == 0 || todoList.GetFldValue<int>("IsFirst", 0) == 2) ? 0 : 1;
      return Api(new
      {
        RtId = todoList.GetFldText("RtId", 0),
        RcId = todoList.GetFldText("RcId", 0),
        Op = 1,
        WiId = todoList.GetFldText("WiId", 0),
        CanUntreadWi = canUntreadWi,
        Source = source
      });
    }

    // 流程进度
    public ActionResult WiProc(string wiId, string rtId)
    {
      var schedule = new ESWfSchedule(st);
      bool finished = false;
      // GetList returns the progress nodes and sets finished through the ref argument.
      var nodes = schedule.GetList(wiId, ref finished);
      int locked = 0;
      // The lock flag comes from the case of the first node's RcId. With no nodes, Locked stays 0.
      if (nodes.Count > 0)
      {
        string rcId = nodes[0].RcId;
        var caseRepo = new cRepCaseRepo();
        caseRepo.Connect(thisConn.m_stateForBradeTix, "", "");
        locked = caseRepo.GetOne(rcId).Locked ? 1 : 0;
      }
      return Api(new
      {
        Nodes = nodes,
        IsAdmin = (st.loginInfo.isAdmin || st.loginInfo.isProcessAdmin) ? 1 : 0,
        UserId = st.loginInfo.userId,
        RtId = rtId,
        Locked = locked,
        Finished = finished
      });
    }

    // 撤回/重做前的提示
    public ApiResult NextStepsHasCom(string wiId, int flag)
    {
      try
      {
        string msg = "";
        var esm = new cESM();
        esm.Connect(thisConn.m_stateForBradeTix, "", thisConn.localDBKey);
        // If later steps have already been handled, the full-withdrawal warning is shown whatever
        // the flag. Otherwise a flag of 0 asks about withdrawing and any other value asks about
        // redoing. Each text is a resource lookup with a built-in fallback.
        if (esm.NextStepsHasCom(wiId))
          msg = Util.GetString(mRm, "R277", "后续步骤已被办理，是否要全部撤回？如果全部撤回，后续步骤填写的数据会被清除。");
        else if (flag == 0)
          msg = Util.GetString(mRm, "R79", "确定要撤回吗? ");
        else
          msg = Util.GetString(mRm, "R80", "确定要重做吗? ");
        return Api(msg);
      }
      catch (Exception ex)
      {
        // Both the message and the stack trace go back to the client, separated by a line break.
        return Api(-1, ex.Message + "\r\n" + ex.StackTrace);
      }
    }

    [AllowAnonymous]
    public ActionResult Index(string agentId = "", string uid = "", string fromMenuId = "", CESEnum_FromOtherApp from = CESEnum_FromOtherApp.ESApp, string openId = "")
    {
      string token = "";
      // With a valid session, the token is appended to the desk URL. That URL has no "?", so the
      // result is "~/iesweb/m.html#/desk?estoken=" followed by the token, placed after the hash.
      if (_CheckSessionVallid(ref token, agentId))
      {
        string url = "~/iesweb/m.html#/desk";
        url = url + (url.Contains("?") ? "&" : "?") + "estoken=" + token;
        return Redirect(url);
      }
      // Without a valid session, the request goes through Login with an empty db and appServer, so
      // the database is chosen there.
      return Login(agentId, uid, fromMenuId, "", "", from, openId, false);
    }

    public ActionResult Login(string agentId = "", string uid = "", string fromMenuId = "", string db = "", string appServer = "", CESEnum_FromOtherApp fromOtherApp = CESEnum_FromOtherApp.ESApp, string openId = "", bool reLogin = false)
    {
      var serverInfo = StateManager.ServerInfo;
      // An empty Host in the server settings stops every mobile login with an error page.
      if (serverInfo.Host == "")
        return Redirect("~/iesweb/error.html?msg=需要系统管理员先做初始设置，然后您才能在手机上操作。");

      long numAgentId = 0;
      string strAgentId = "";
      // A numeric agentId goes into numAgentId and leaves strAgentId empty. Any text that fails to
      // parse, including "", leaves numAgentId 0 and keeps the raw text in strAgentId; for
      // example, "abc" gives 0 and "abc".
      try
      {
        numAgentId = long.Parse(agentId);
      }
      catch
      {
        strAgentId = agentId;
      }

      // The branches are tried in order. A plain app with no agent id uses the given db or the
      // default. A Wx agent id must be registered. The Ding and Fs branches apply only when the
      // feature level is at least 4 or 7; at a lower level the request falls through to the
      // default db.
      if ((int)fromOtherApp == 0 && agentId == "")
      {
        if (string.IsNullOrEmpty(db))
          db = serverInfo.Db;
      }
      else if (fromOtherApp == CESEnum_FromOtherApp.Wx)
      {
        // Wx apps are keyed by the agent id converted to int, while Ding apps use the parsed long
        // and Fs apps use the raw string.
        if (!StateManager.AllWxApps.ContainsKey(ConvertHelper.ToInt32(agentId)))
          return Redirect("~/iesweb/error.html?msg=未登记微信企业号应用，无法继续操作");
        db = StateManager.AllWxApps[ConvertHelper.ToInt32(agentId)].Db;
      }
      else if (fromOtherApp == CESEnum_FromOtherApp.Ding && st.loginInfo.feature >= 4)
      {
        if (!StateManager.AllDingApps.ContainsKey(numAgentId))
          return Redirect("~/iesweb/error.html?msg=未登记钉钉应用，无法继续操作");
        db = StateManager.AllDingApps[numAgentId].Db;
      }
      else if (fromOtherApp == CESEnum_FromOtherApp.Fs && st.loginInfo.feature >= 7)
      {
        if (!StateManager.AllFsApps.ContainsKey(strAgentId))
          return Redirect("~/iesweb/error.html?msg=未登记飞书应用，无法继续操作");
        db = StateManager.AllFsApps[strAgentId].Db;
      }
      else if (string.IsNullOrEmpty(db))
      {
        db = serverInfo.Db;
      }

      // Each agent id is set only for its own platform and is 0 or "" otherwise. WxUid carries uid
      // only for a first Wx login, not for a re-login.
      var param = new
      {
        Db = db,
        WxAgentId = fromOtherApp == CESEnum_FromOtherApp.Wx ? numAgentId : 0L,
        DingAgentId = fromOtherApp == CESEnum_FromOtherApp.Ding ? numAgentId : 0L,
        FsAppId = fromOtherApp == CESEnum_FromOtherApp.Fs ? strAgentId : "",
        Uid = uid,
        FromMenuId = fromMenuId,
        AppServer = appServer,
        NewsUrl = GetNewsUrl(),
        DbList = GetLoginHisAppList(),
        MiniOpenId = openId,
        WxUid = !reLogin && fromOtherApp == CESEnum_FromOtherApp.Wx ? uid : ""
      };
      // Every string value passes through EncQry, the numeric agent ids are written as plain
      // numbers, and the db history list is serialized to JSON before escaping.
      return Redirect("~/iesweb/m/login.html?db=" + EncQry(db) + "&wxAgentId=" + param.WxAgentId.ToString() + "&dingAgentId=" + param.DingAgentId.ToString() + "&uid=" + EncQry(param.Uid) + "&fromMenuId=" + EncQry(param.FromMenuId) + "&appServer=" + EncQry(param.AppServer) + "&newsUrl=" + EncQry(param.NewsUrl) + "&miniOpenId=" + EncQry(param.MiniOpenId) + "&wxUid=" + EncQry(param.WxUid) + "&dbList=" + EncQry(ConvertHelper.ToJson(param.DbList)) + "&fsAppId=" + EncQry(param.FsAppId));
    }

    /// <summary>
    /// Null and empty both become "", so no query value ever reads "null".
    /// </summary>
    private static string EncQry(string s)
    {
      return string.IsNullOrEmpty(s) ? "" : Uri.EscapeDataString(s);
    }

    // 代理登录/退出代理，id=0 时退出代理
    public string AgentLogin(int id = 0)
    {
      string msg = "";
      // Leaving agent mode happens only when the user is working as an agent and id is 0. Every
      // other call, including id 0 outside agent mode, takes the enter-agent branch.
      if (st.loginInfo.workAsAgent && id == 0)
      {
        var userRepo = new ESUserRepo();
        userRepo.Connect(st, "", "");
        // The user restored here is st.loginInfo.agentId, the identity that was stored when agent
        // mode began.
        var user = userRepo.GetOne(st.loginInfo.agentId, null, true, false, true, false, null);
        if (user == null)
          EchoError(userRepo);

        var sessionRepo = new ESSessionRepo();
        sessionRepo.Connect(st);
        if (!sessionRepo.UnBehalf(st.loginInfo.sesId))
          EchoError(sessionRepo);

        // The agent fields are cleared and the restored user's identity and role flags are written
        // in. The state is then assigned back to thisConn and saved to the session, so later
        // requests see the change.
        CESTypeConnState state = st;
        state.loginInfo.agentId = 0;
        state.loginInfo.agentLogin = "";
        state.loginInfo.agentName = "";
        state.loginInfo.userId = user.Id;
        state.loginInfo.userLogin = user.Login;
        state.loginInfo.userName = user.Name;
        state.loginInfo.workAsAgent = false;
        state.loginInfo.isAdmin = user.IsAdministrator;
        state.loginInfo.isDeptAdmin = user.IsDeptAdmin;
        state.loginInfo.isProcessAdmin = user.IsProcAdmin;
        state.loginInfo.isAuthAdmin = user.IsAuthAdmin;
        state.loginInfo.isDesigner = user.IsDesigner;
        state.loginInfo.isNoticeAdmin = user.IsNoticeAdmin;
        state.loginInfo.isAIUser = user.IsAIUser;
        thisConn.m_stateForBradeTix = state;
        SaveConn2Session();

        // The message is formatted after agentName has already been cleared, so the first
        // placeholder receives an empty agent name in this branch.
        msg = Util.FmtRes(mRm.GetString("R84263"), new string[] { state.loginInfo.agentName, state.loginInfo.userName });
        Util.AddLog(st, mRm.GetString("R84261") + " - " + mRm.GetString("R84262"), msg);
      }
      else
      {
        // The target id must appear among the clients returned by GetAgentClients; otherwise
        // EchoError is called with "no auth.".
        if (!GetAgentClients().Exists(t => t.Value == id.ToString()))
          EchoError(-1, "no auth.");

        var userRepo = new ESUserRepo();
        userRepo.Connect(st, "", "");
        var user = userRepo.GetOne(id, null, false, false, false, false, null);
        if (user == null)
          EchoError(userRepo);

        var sessionRepo = new ESSessionRepo();
        sessionRepo.Connect(st);
        if (!sessionRepo.OnBehalf(st.loginInfo.sesId, id))
          EchoError(sessionRepo);

        // The current user's id, login and name move into the agent fields, and the target user's
        // identity and role flags replace them. From then on, permission checks use the target's
        // roles.
        CESTypeConnState state = st;
        state.loginInfo.agentId = st.loginInfo.userId;
        state.loginInfo.agentLogin = st.loginInfo.userLogin;
        state.loginInfo.agentName = st.loginInfo.userName;
        state.loginInfo.userId = user.Id;
        state.loginInfo.userLogin = user.Login;
        state.loginInfo.userName = user.Name;
        state.loginInfo.workAsAgent = true;
        state.loginInfo.isAdmin = user.IsAdministrator;
        state.loginInfo.isDeptAdmin = user.IsDeptAdmin;
        state.loginInfo.isProcessAdmin = user.IsProcAdmin;
        state.loginInfo.isAuthAdmin = user.IsAuthAdmin;
        state.loginInfo.isDesigner = user.IsDesigner;
        state.loginInfo.isNoticeAdmin = user.IsNoticeAdmin;
        state.loginInfo.isAIUser = user.IsAIUser;
        thisConn.m_stateForBradeTix = state;
        SaveConn2Session();

        msg = Util.FmtRes(mRm.GetString("R84263"), new string[] { state.loginInfo.agentName, state.loginInfo.userName });
        Util.AddLog(st, mRm.GetString("R84261") + " - " + mRm.GetString("R84262"), msg);
      }
      return msg;
    }

    // 可代理的委托人列表
    private List<NameValueParam<string, string>> GetAgentClients()
    {
      var agentSetRepo = new ESAgentSetRepo();
      agentSetRepo.Connect(st, "", "");
      string clients = "";
      agentSetRepo.GetClients(UserId, ref clients);
      // Clients are comma-separated entries split on "|". Only entries ending in "|0" are kept,
      // with the first part as Value and the second as Name; "12|Sales|0" gives Value "12" and
      // Name "Sales", while "13|Ops|1" is dropped.
      return clients.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
        .Where(t => t.EndsWith("|0"))
        .Select(t => new NameValueParam<string, string>
        {
          Value = t.Split('|')[0],
          Name = t.Split('|')[1]
        })
        .ToList();
    }

    public ActionResult GetAgentList()
    {
      var list = new List<object>();
      int idx = 0;
      foreach (var client in GetAgentClients())
      {
        // Id is only the position in the list, starting at 0. The user id that AgentLogin expects
        // is in Value.
        list.Add(new { Id = idx, Name = client.Name, Value = client.Value });
        idx++;
      }
      return Api(list);
    }

    public ActionResult GetAgentState()
    {
      return Api(new
      {
        WorkAsAgent = st.loginInfo.workAsAgent,
        AgentName = st.loginInfo.agentName
      });
    }

    public ActionResult ReLogin(string appServer)
    {
      string sessionCookie = EsWeb.Models.WebUtility.GetSessionCookie(this);
      string agentId = "";
      var from = CESEnum_FromOtherApp.ESApp;
      // The source platform is detected in the order Wx, Ding, Fs from the client info, and falls
      // back to the plain app when none is set.
      if (st.clientInfo.wxAgentId != 0)
      {
        from = CESEnum_FromOtherApp.Wx;
        agentId = st.clientInfo.wxAgentId.ToString();
      }
      else if (st.clientInfo.dingAgentId != 0L)
      {
        from = CESEnum_FromOtherApp.Ding;
        agentId = st.clientInfo.dingAgentId.ToString();
      }
      else if (st.clientInfo.fsAppId != "")
      {
        from = CESEnum_FromOtherApp.Fs;
        agentId = st.clientInfo.fsAppId;
      }
      // The session cookie is removed before redirecting, so the login page starts a new session.
      EsWeb.Models.WebUtility.RemoveSessionCookie(this, sessionCookie);

      string server = appServer;
      if (string.IsNullOrEmpty(server))
        server = st.clientInfo.appServer;
      // The current login name and db are passed through, and the app server falls back to the one
      // recorded in the client info when none is given.
      return Login(agentId, st.loginInfo.userLogin, "", st.db, server, from, "", false);
    }

    // 登录过的账套列表
    private List<string> GetLoginHisAppList()
    {
      // The db cookie holds comma-separated db names. When it is non-empty, a localized "clear
      // history" entry is appended last; an empty cookie gives an empty list.
      var list = new List<string>();
      string dbs = EsWeb.Models.WebUtility.GetDbCookie(this);
      if (!string.IsNullOrEmpty(dbs))
      {
        foreach (var db in dbs.Split(','))
          list.Add(db);
        list.Add(Util.GetString(mRm, "R252", "<点此清空记录>"));
      }
      return list;
    }

    private string GetNewsUrl()
    {
      string url = "";
      string cookieUrl = EsWeb.Utility.Extensions.GetCookie(Request, "newsUrl");
      // A cached newsUrl cookie short-circuits the settings lookup.
      if (!string.IsNullOrEmpty(cookieUrl))
      {
        url = cookieUrl;
      }
      else
      {
        url = cstNewsUrl;
        var conn = GetConnBeforeLogin("", 0, "ESSystem");
        var settingRepo = new ESSysSettingRepo();
        settingRepo.Connect(conn, "", "");
        // The settings are read through a pre-login connection to ESSystem. A null result is
        // logged and returns the default without setting the cookie, so the lookup repeats next
        // time.
        var setting = settingRepo.GetOption(false);
        if (setting == null)
        {
          StateManager.log.log(string.Format("获取自定义窗口设置出错了：\r\n {0}", settingRepo.ErrDescription));
          return cstNewsUrl;
        }
        if (string.IsNullOrEmpty(setting.LoginImage))
        {
          if (!string.IsNullOrEmpty(setting.LoginNewsUrl))
          {
            url = setting.LoginNewsUrl;
            if (!url.ToLower().StartsWith("http://") && !url.ToLower().StartsWith("https://"))
              url = "http://" + url;
          }
        }
        else
        {
          url = "";
        }
        EsWeb.Models.WebUtility.SetCookie(this, "newsUrl", url, 1);
      }
      return url;
    }

    // 图表图标转为可访问的地址
    private void RefreshIcon(MbFuncInfo f)
    {
      // On Unix this is "/chart/". Only icon paths containing it are turned into URLs, and every
      // other icon is left unchanged.
      string chartDir = Path.DirectorySeparatorChar.ToString() + "chart" + Path.DirectorySeparatorChar.ToString();
      if (!string.IsNullOrWhiteSpace(f.Icon) && f.Icon.Contains(chartDir))
        f.Icon = ServerFilePathToUrl(f.Icon, false);
    }

    // 桌面：分组功能及最近使用
    public ApiResult GetDesk()
    {
      var funcRepo = new MbFuncInfoRepository();
      funcRepo.Connect(st, "", "");
      var funcs = funcRepo.GetList(false, "");
      if (funcRepo.ErrNumber != 0)
        EchoError(funcRepo);

      var menuRepo = new cMenuRepo();
      menuRepo.Connect(st, "", "");
      // The user's menus are loaded with the replacer id from the connection. Items are then kept
      // if they have ObjType 2 or their id is in the set returned by GetIfMakeWeb.
      var menus = menuRepo.GetAll(UserId, thisConn.replacerId, false, 0, "", true);
      if (menuRepo.ErrNumber != 0)
        EchoError(menuRepo);

      var tmpRepo = new cTmpRepo();
      tmpRepo.Connect(st);
      var dictIfMakeWeb = tmpRepo.GetIfMakeWeb("");
      var acls = tmpRepo.GetAllCanWriteOrRead(UserId, "");
      var menuItems = menus.Where(o => o.ObjType == 2 || dictIfMakeWeb.Contains(o.Id)).ToList();

      var myFuncs = new List<MbFuncInfo>();
      foreach (var menuItem in menuItems)
      {
        // A menu item becomes a desk function only when an enabled function is linked to it. The
        // function then takes the item's menu path and menu name.
        var func = funcs.FirstOrDefault(o => o.LinkId == menuItem.Id && o.Enable);
        if (func != null)
        {
          func.Path = menuItem.MenuPath;
          func.ClassName = menuItem.Menu;
          // Template links (LinkType 0) need an access entry for the user; other link types are
          // added without one. DirectFill is turned off when the access entry's C flag is 0.
          if (func.LinkType == 0)
          {
            var acl = acls.FirstOrDefault(o => o.RtId == func.LinkId);
            if (acl != null)
            {
              if (func.DirectFill && acl.C == 0)
                func.DirectFill = false;
              myFuncs.Add(func);
            }
          }
          else
          {
            myFuncs.Add(func);
          }
        }
      }

      var userSetRepo = new MbUserSetRepository();
      userSetRepo.Connect(st, "", "");
      var userSet = userSetRepo.GetOne(st.loginInfo.userId);
      if (userSetRepo.ErrNumber != 0)
        EchoError(userSetRepo);

      var classRepo = new ESTmpClassRepo();
      classRepo.Connect(st, "", "");
      var classes = classRepo.GetAll(0);
      if (classRepo.ErrNumber != 0)
        EchoError(classRepo);

      var blks = new List<Blk>();
      var topClasses = classes.Where(o => o.SuperId == 0);
      // Functions already placed by the saved layout are recorded as "LinkType_LinkId", for
      // example "0_abc", so the grouping passes below skip them.
      var used = new HashSet<string>();

      // 用户自定义的桌面布局
      if (userSet != null && !string.IsNullOrWhiteSpace(userSet.DeskSet))
      {
        // Each saved item is refreshed from the matching current function, found by rtId or qryId.
        // Items with no match are dropped, and saved blocks are kept even when they end up empty.
        var savedBlks = ConvertHelper.ToJsonObj<List<Blk>>(userSet.DeskSet);
        if (savedBlks != null && savedBlks.Count > 0)
        {
          foreach (var savedBlk in savedBlks)
          {
            var subs = new List<SubItem>();
            if (savedBlk.sub != null)
            {
              foreach (var item in savedBlk.sub.Where(o => o != null))
              {
                var itemFunc = myFuncs.FirstOrDefault(o => o.LinkId == item.rtId || o.LinkId == item.qryId);
                if (itemFunc != null)
                {
                  used.Add(itemFunc.LinkType.ToString() + "_" + itemFunc.LinkId);
                  var sub = item;
                  MbFuncInfoToSubItem(ref sub, itemFunc);
                  subs.Add(sub);
                }
              }
            }
            savedBlk.sub = subs;
            blks.Add(savedBlk);
          }
        }
      }

      // 按模板分类分组
      foreach (var cls in topClasses)
      {
        var subs = new List<SubItem>();
        var blk = blks.FirstOrDefault(o => o.id == cls.ClassName);
        foreach (var pathFunc in myFuncs.Where(o => !string.IsNullOrWhiteSpace(o.Path)))
        {
          // A function belongs to a top-level class when the first segment of its trimmed path
          // equals the class name; for example, ",Sales,Orders," has "Sales" as its first segment.
          if (pathFunc.Path.Trim(',').Split(',')[0] == cls.ClassName && !used.Contains(pathFunc.LinkType.ToString() + "_" + pathFunc.LinkId))
          {
            var sub = new SubItem();
            MbFuncInfoToSubItem(ref sub, pathFunc);
            subs.Add(sub);
          }
        }
        // A class that already has a saved block receives the new items there. Otherwise a new
        // expanded group block is added, even if it has no items.
        if (blk == null)
          blks.Add(new Blk { id = cls.ClassName, typ = "grp", name = cls.ClassName, sub = subs, expand = true });
        else
          blk.sub.AddRange(subs);
      }

      // 未分类的功能
      var ungrouped = new List<SubItem>();
      // Functions with no path go into a block with a blank name. An existing blank-named block is
      // reused, and a new one is created only when there is something to add.
      foreach (var noPathFunc in myFuncs.Where(o => string.IsNullOrWhiteSpace(o.Path)))
      {
        if (!used.Contains(noPathFunc.LinkType.ToString() + "_" + noPathFunc.LinkId))
        {
          var sub = new SubItem();
          MbFuncInfoToSubItem(ref sub, noPathFunc);
          ungrouped.Add(sub);
        }
      }
      if (ungrouped.Count > 0)
      {
        var noNameBlk = blks.FirstOrDefault(o => string.IsNullOrWhiteSpace(o.name));
        if (noNameBlk == null)
          blks.Add(new Blk { id = "", typ = "grp", name = "", sub = ungrouped, expand = true });
        else
          noNameBlk.sub.AddRange(ungrouped);
      }

      // 最近使用
      string sFuncIds = funcRepo.GetRecentFuncIds(st.loginInfo.userId, 4);
      if (funcRepo.ErrNumber != 0)
        EchoError(funcRepo);

      string[] arrFuncId = sFuncIds.Split(',');
      var recentFuncs = funcs
        .Where(o => Pubfunc.f_itemExists(o.FuncId.ToString(), sFuncIds, ","))
        .OrderBy(o =>
        {
          // For example, with ids "7,3,9", function 3 gets index 1 and sorts second. Any id not
          // found gets int.MaxValue and sorts last.
          int idx = Array.IndexOf(arrFuncId, o.FuncId.ToString());
          return idx != -1 ? idx : int.MaxValue;
        });

      var recent = new List<object>();
      foreach (var f in recentFuncs)
      {
        // A recent function appears only if the user has an access entry for its LinkId, and
        // DirectFill is cleared when C is 0.
        var acl = acls.FirstOrDefault(o => o.RtId == f.LinkId);
        if (acl != null)
        {
          var sub = new SubItem();
          if (f.DirectFill && acl.C == 0)
            f.DirectFill = false;
          MbFuncInfoToSubItem(ref sub, f);
          recent.Add(sub);
        }
      }

      return Api(new
      {
        Desk = new
        {
          sub = blks,
          id = "desk",
          typ = "desk"
        },
        Recent = recent
      });
    }

    /// <summary>
    /// A null item is replaced through ref. RefreshIcon mutates f.Icon before it is copied. act is
    /// 3 for LinkType 1, and otherwise 1 when DirectFill or RtQryOnly is set, else 2.
    /// </summary>
    private void MbFuncInfoToSubItem(ref SubItem item, MbFuncInfo f)
    {
      if (item == null)
        item = new SubItem();
      RefreshIcon(f);
      var iconPropObj = string.IsNullOrWhiteSpace(f.IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(f.IconProp);
      item.act = f.LinkType == 1 ? 3 : (f.DirectFill || f.RtQryOnly ? 1 : 2);
      item.name = f.FuncName;
      item.n = ConvertHelper.ToInt32(f.OrdNum);
      item.rtId = f.LinkType == 0 ? f.LinkId : "";
      item.qryId = f.LinkType == 1 ? f.LinkId : "";
      item.id = f.FuncId.ToString();
      item.icon = iconPropObj == null ? f.Icon : iconPropObj.icon;
      // Without an IconProp JSON, the item keeps the function's own icon and defaults to the theme
      // colour.
      item.iconProp = iconPropObj != null ? iconPropObj.iconProp : new IconColorProp { useThemeColor = true };
      item.classId = f.ClassId;
      item.rtQryOnly = f.RtQryOnly;
    }

    // 访客菜单
    [AllowAnonymous]
    public ApiResult VisitorMenu(string app = "", bool getApps = false)
    {
      // The pre-login connection is built for the requested app. With getApps, the list alternates
      // db and app name: db1, name1, db2, name2.
      var conn = GetConnBeforeLogin("", 0, app);
      List<string> apps = null;
      if (getApps)
      {
        apps = new List<string>();
        var appListRepo = new ESApplicationRepo();
        appListRepo.Connect(conn, "ESSystem", "");
        foreach (cESApplication application in appListRepo.GetAll())
        {
          apps.Add(application.Db);
          apps.Add(application.AppName);
        }
      }

      // This same empty-menu result is returned when no app is given, when visitor access is off,
      // or when no valid visitor menu exists.
      var noMenu = new ApiResult { ret = 0, data = new { Apps = apps } };
      if (string.IsNullOrEmpty(app))
        return noMenu;

      var settingRepo = new MbSettingRepository();
      settingRepo.Connect(conn, "", "");
      var appRepo = new ESApplicationRepo();
      appRepo.Connect(settingRepo.st, "ESSystem", "");
      // The app is looked up first by its db key and then by name. If it is found and its Db
      // differs from the argument, ignoring case, the settings are read from that Db instead.
      var esApp = appRepo.GetOne(app);
      if (appRepo.ErrNumber != 0)
        EchoError(appRepo);
      if (esApp == null || esApp.AppId == 0)
      {
        esApp = appRepo.GetOne(CESEnum_KeyName.Name, app);
        if (appRepo.ErrNumber != 0)
          EchoError(appRepo);
      }
      if (esApp != null && esApp.AppId != 0 && !esApp.Db.Equals(app, StringComparison.CurrentCultureIgnoreCase))
        settingRepo.Connect(settingRepo.st, esApp.Db, "");

      var setting = settingRepo.GetMbSetting();
      if (setting == null || !setting.Visitor)
        return noMenu;

      var menuRepo = new MbMenuRepo();
      menuRepo.Connect(settingRepo.st, "", "");
      var menus = menuRepo.GetAll();
      if (menuRepo.ErrNumber != 0)
        EchoError(menuRepo);

      if (!menus.Exists(t => t.Valid && t.Visitor))
        return noMenu;

      foreach (var menu in menus)
      {
        menu.IdName = menu.MenuId.ToString();
        // Built-in menus of type 3 are remapped to -3, and those are listed for visitors whether
        // or not their Visitor flag is set.
        if (menu.BuiltIn == 3)
          menu.BuiltIn = -3;
      }
      // The visitor's db is stored in the __VisitorDB cookie for later requests.
      EsWeb.Utility.Extensions.AppendCookie(Response, "__VisitorDB", settingRepo.st.db, "/");
      return Api(new
      {
        Menus = menus.Where(o => o.Valid && (o.BuiltIn == -3 || o.Visitor)),
        Visitor = true,
        Apps = apps
      });
    }

    // 登录校验并返回菜单
    [Visitor]
    public ApiResult Valid()
    {
      // Callers who are not logged in get the visitor menus for VisitorDB, without the app list.
      if (!IsLogin)
        return VisitorMenu(VisitorDB, false);

      int badge = 0;
      ESTodoNums nums = new ESTodoNums(st);
      nums.GetAll(st.loginInfo.userId, "");
      if (nums.err.ErrNumber != 0)
        EchoError(nums.err);

      foreach (int key in nums.Keys)
        badge += nums[key].Num - nums[key].ReadCount;

      var boRepo = new cBORepo();
      boRepo.Connect(st, "", "");
      var hasAuthList = boRepo.GetAll(new CESType_FilterObj { UserId = st.loginInfo.userId, ObjTypes = "9" });

      var menuRepo = new MbMenuRepo();
      menuRepo.Connect(st, "", "");
      // A menu is kept when it is valid and is built in, needs no authorization, or appears among
      // the user's type-9 authorized objects. Only menus with BuiltIn 2 carry the badge.
      var menus = menuRepo.GetAll().Where(o => o.Valid && (o.BuiltIn != 0 || !o.UseAuth || hasAuthList.ContainsId(o.MenuId)));
      if (menuRepo.ErrNumber != 0)
        EchoError(menuRepo);

      foreach (var menu in menus)
      {
        menu.IdName = menu.MenuId.ToString();
        if (menu.BuiltIn == 2)
          menu.Badge = badge;
      }
      return Api(new
      {
        Menus = menus,
        Version = thisConn.clnVersion
      });
    }

    // 最近使用的功能
    public ApiResult GetRecent()
    {
      var funcRepo = new MbFuncInfoRepository();
      funcRepo.Connect(st, "", "");
      var funcs = funcRepo.GetList(false, "");
      var tmpRepo = new cTmpRepo();
      tmpRepo.Connect(st);
      // This differs from the recent list in GetDesk: DirectFill is cleared only for template
      // links the user can read but not write (W 0, R 1), and GetList's error is not checked here.
      var acls = tmpRepo.GetAllCanWriteOrRead(UserId, "");

      string sFuncIds = funcRepo.GetRecentFuncIds(st.loginInfo.userId, 4);
      if (funcRepo.ErrNumber != 0)
        EchoError(funcRepo);

      string[] arrFuncId = sFuncIds.Split(',');
      var recentFuncs = funcs
        .Where(o => Pubfunc.f_itemExists(o.FuncId.ToString(), sFuncIds, ","))
        .OrderBy(o =>
        {
          int idx = Array.IndexOf(arrFuncId, o.FuncId.ToString());
          return idx != -1 ? idx : int.MaxValue;
        });

      var recent = new List<object>();
      foreach (var f in recentFuncs)
      {
        var acl = acls.FirstOrDefault(o => o.RtId == f.LinkId);
        if (acl != null)
        {
          var sub = new SubItem();
          if (f.LinkType == 0 && f.DirectFill && acl.W == 0 && acl.R == 1)
            f.DirectFill = false;
          MbFuncInfoToSubItem(ref sub, f);
          recent.Add(sub);
        }
      }
      return Api(recent);
    }

    // 恢复默认桌面
    public ApiResult ResetDesk()
    {
      var userSetRepo = new MbUserSetRepository();
      userSetRepo.Connect(st, "", "");
      // Deleting the user's settings removes the saved layout, so GetDesk falls back to grouping
      // by template class.
      userSetRepo.Delete(st.loginInfo.userId);
      if (userSetRepo.ErrNumber != 0)
        EchoError(userSetRepo);
      return Api();
    }

    // 生成图表文件的访问链接
    public ApiResult MkChartLink(string path)
    {
      // The path must start with "/chart/", ignoring case, and must not contain "../" or "..\".
      if (!path.StartsWith("/chart/", StringComparison.CurrentCultureIgnoreCase) || path.IndexOf("../") > -1 || path.IndexOf("..\\") > -1)
        return Api(-1, Util.GetString(mRm, "R84054", "参数错误"));

      string dir = Path.GetDirectoryName(path).ToLower();
      string chartDir = Path.DirectorySeparatorChar.ToString() + "chart";
      // The directory, lower-cased, must be the chart root itself or start with chart plus a
      // separator plus this session's id, so callers reach only the shared root and their own
      // session's folders.
      if (dir != chartDir && !dir.StartsWith(chartDir + Path.DirectorySeparatorChar.ToString() + st.loginInfo.sesId))
        return Api(-1, Util.GetString(mRm, "R84054", "参数错误"));

      // The file is resolved under the redirect host and must exist. SaveFile then registers it in
      // the cache, and the returned name is prefixed with Cache.Pre to form the URL.
      string fileName = Util.MapPath(Redirect_Host + path);
      if (!System.IO.File.Exists(fileName))
        return Api(-1, Util.GetString(mRm, "R84054", "参数错误"));

      return Api(new
      {
        Url = Cache.Pre + Util.SaveFile(Cache, null, Path.GetFileName(path), "", "", -1, "", "", fileName)
      });
    }
  }
}
