using System;
using System.IO;
using System.Collections.Generic;
using CLDBCommon;
using ESCore;
using ESDCore;
using VeltaTra;
using CoreRes.Data;
using Xunit;

/// <summary>Case engine (005): a form template with one table, a case of it saved through cESM and read back.</summary>
public class CaseEngineTests
{
    /// <summary>A template "Orders" (or name) with a simple table (Item text, Qty number) as the designer adds it.</summary>
    internal static cTmp NewTmp(CESTypeConnState st, out ESRtTable rtt, Action<cTmp> beforeTables = null, string name = "Orders", params ESRtField[] more)
    {
        var tmpRepo = new cTmpRepo();
        tmpRepo.Connect(st);
        var tmp = new cTmp { RtName = name, RtNo = name };
        string book = Path.Combine(AppContext.BaseDirectory, "orders.xlsx");
        using (var f = File.Create(book)) { var wb = new NPOI.XSSF.UserModel.XSSFWorkbook(); wb.CreateSheet(name); wb.Write(f); }
        Assert.True(tmpRepo.Add(ref tmp, book), tmpRepo.ErrDescription);
        beforeTables?.Invoke(tmp);
        rtt = new ESRtTable { RtId = tmp.RtId, Name = name, Style = CESEnum_TabStyle.simple };
        rtt.Fields.Add(new ESRtField { Name = "Item", RealName = "Item", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 });
        rtt.Fields.Add(new ESRtField { Name = "Qty", RealName = "Qty", BaseType = CESEnum_BaseType.esBaseTypeNum });
        foreach (var fld in more) rtt.Fields.Add(fld);
        var rtRepo = new ESRtTableRepo();
        rtRepo.Connect(st);
        Assert.True(rtRepo.Add(ref rtt, true), rtRepo.ErrDescription);
        return tmp;
    }

    internal static CESTypeConnState St(string db, CESTypeConnState? made = null)
    {
        var st = made ?? AreaDb.St(db);
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        TestDb.Scalar(db, "insert into esapp1.ES_SesLog (SesId, UserId, UserLogin, UserName) values ('" + db + "', 1, 'Admin', 'Admin')");
        return st;
    }

    /// <summary>A new case of tmp through cESM, with the values the form's client writes into the case's
    /// local table (T&lt;table id&gt;, F&lt;field id&gt;); returns its RcId.</summary>
    internal static string SaveCase(CESTypeConnState st, cTmp tmp, ESRtTable rtt, string localKey, string item, int qty, DateTime? day = null)
    {
        var esm = new cESM();
        esm.Connect(st, "", localKey);
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(esm.CaseNew(tmp.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), esm.ErrDescription);
        string sql = $"update T{rtt.Id} set F{rtt.Fields[0].Id} = '{item}', F{rtt.Fields[1].Id} = {qty}{(day == null ? "" : $", F{rtt.Fields[2].Id} = '{day:yyyy-MM-dd}'")} where kk = '{kk}'";
        DBHelper.CreateDba2Local(localKey).ExecSql(ref sql);
        string s1 = "", s2 = "", s3 = "", s4 = "", s5 = "";
        Assert.True(esm.CaseSave(kk, tmp.RtId, rcId, ref s1, ref s2, ref s3, ref s4, ref s5, true), esm.ErrDescription);
        return rcId;
    }

    [Fact]
    public void ACaseSavedIsReadBack()
    {
        var st = St("es_case_save");
        cTmp tmp = NewTmp(st, out ESRtTable rtt);
        string rcId = SaveCase(st, tmp, rtt, "case1", "Pen", 3);
        Assert.Equal("Pen", TestDb.Scalar("es_case_save", $"select item from esapp1.orders where excelserverrcid = '{rcId}'"));

        var opened = new cOpenResult();
        var esm = new cESM();
        esm.Connect(st, "", "case2");
        Assert.True(esm.CaseOpen(ref opened, rcId, true, noCheckAuth: true), esm.ErrDescription);
        Assert.Equal(tmp.RtId, opened.rtId);
        string sql = $"select F{rtt.Fields[1].Id} from T{rtt.Id} where kk = '{opened.kk}'";
        Assert.Equal(3, Convert.ToInt32(DBHelper.CreateDba2Local("case2").CommitQuery(sql, null, "").get_fields(0)));
    }

    /// <summary>Queries (cESDbQueryRepo, the data web service's query): a template's cases read with a condition on their table.</summary>
    [Fact]
    public void AQueryOfATemplatesDataKeepsTheRowsItsFilterMatches()
    {
        var st = St("es_case_query");
        cTmp tmp = NewTmp(st, out ESRtTable rtt);
        SaveCase(st, tmp, rtt, "qry1", "Pen", 3);
        string ink = SaveCase(st, tmp, rtt, "qry2", "Ink", 7);

        var repo = new cESDbQueryRepo();
        repo.Connect(st);
        int total = 0;
        string pics = "", links = "";
        var data = repo.GetReportData(tmp.RtId, new Dictionary<string, string> { ["Orders"] = "Qty > 5" }, null, "Orders.Item", "", 0, 0, ref total, ref pics, ref links);
        Assert.True(data != null, repo.ErrDescription);
        IESRecordset rs = data["Orders"];
        Assert.Equal(1, rs.rowCount);
        Assert.Equal(("Ink", ink), (rs.get_fieldsText("Item"), rs.get_fieldsText("ExcelServerRcId")));

        IESRecordset cases = repo.GetReports($"<p><c name=\"RcId\" value=\"{ink}\"/></p>", "", "", 0, 0);
        Assert.True(cases != null, repo.ErrDescription);
        Assert.Equal((1, "Orders"), (cases.rowCount, cases.get_fieldsText("RtName")));

        IESRecordset liked = repo.GetReports($"<p><c name=\"RcId\" value=\"{ink}\" op=\"like\"/></p>", "", "", 10, 1);
        Assert.True(liked != null, repo.ErrDescription);
        Assert.Equal(1, liked.rowCount);
    }

    /// <summary>A case of a template "Orders" (or name; with the fields flds after Item and Qty) with a flow "Fill" -> "Check" (with the notice, if one is given;
    /// read-only, if asked; of the given manner), saved at its first step and sent to the Admin (or the users to);
    /// returns its RcId.</summary>
    internal static string SaveFirstStep(CESTypeConnState st, out cWfTask check, out string wiId, ESBaseComm.CESType_wftNotice notice = null, string name = "Orders",
        bool readOnly = false, CESEnum_wftaskCoManner flag = CESEnum_wftaskCoManner.Exclusive, string to = "1", Action<cWorkflow> more = null, params ESRtField[] flds)
    {
        check = new cWfTask { TName = "Check", ShapeName = "t2", TType = CESEnum_wfTaskType.normalTask, Flag = flag, IfReadOnly = readOnly };
        check.Auth.AuthType = CESEnum_wfAuthType.Assign;
        if (notice != null) check.Notices.Add(notice);
        cWfTask chk = check;
        cTmp tmp = NewTmp(st, out ESRtTable rtt, more: flds, name: name, beforeTables: t =>
        {
            var wf = new cWorkflow { RtId = t.RtId, PName = "Orders flow" };
            wf.AddTask(new cWfTask { TName = "Fill", ShapeName = "t1", TType = CESEnum_wfTaskType.startTask });
            wf.AddTask(chk);
            wf.AddRoute(new cWfLink { ShapeName = "r1", FromTaskName = "Fill", ToTaskName = "Check" });
            more?.Invoke(wf);
            var wfRepo = new cWorkflowRepo();
            wfRepo.Connect(st);
            Assert.True(wfRepo.Save(ref wf), wfRepo.ErrDescription);
        });
        new cDBAccessorCreator().RemoveAccessor("flow1"); // a database made before left its templates, by the same ids, in this local store
        return StartCase(st, tmp.RtId, $"{check.TId}-{to}", out wiId);
    }

    /// <summary>A new case of template rtId, saved at its first step and sent on as nextWfts ("task id-user ids") says;
    /// returns its RcId (and the first step's work item).</summary>
    internal static string StartCase(CESTypeConnState st, string rtId, string nextWfts, out string wiId)
    {
        var esm = new cESM();
        esm.Connect(st, "", "flow1");
        wiId = "";
        string file = "", rcId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(esm.CaseNew(rtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), esm.ErrDescription);
        Assert.NotEqual("", wiId);
        string s1 = "", s2 = "", s3 = "", s4 = "", s5 = "";
        Assert.True(esm.CaseSave(kk, rtId, rcId, ref s1, ref s2, ref s3, ref s4, ref s5, true, wiId, wftId, wftName, nextWfts: nextWfts), esm.ErrDescription);
        return rcId;
    }

    /// <summary>Saving a case at its first step hands it to the next.</summary>
    [Fact]
    public void SavingTheFirstStepMovesTheWorkItemToTheNextStep()
    {
        var st = St("es_case_flow");
        string rcId = SaveFirstStep(st, out cWfTask check, out string wiId);
        var wiRepo = new cWorkItemRepo();
        wiRepo.Connect(st);
        string next = "";
        Assert.True(wiRepo.GetWiId(rcId, check.TId, CESEnum_wiState.wiState_Normal, ref next), wiRepo.ErrDescription);
        Assert.NotEqual("", next);
        Assert.NotEqual(wiId, next);
    }

    /// <summary>The to-do list of the data web service (cESDbQueryRepo.GetToDoList over ES_v_WiTodoS): the
    /// next step of a case, listed for its user with its task, template and state.</summary>
    [Fact]
    public void TheToDoListShowsTheNextStepToItsUser()
    {
        var st = St("es_case_todo");
        string rcId = SaveFirstStep(st, out _, out _);
        var repo = new cESDbQueryRepo();
        repo.Connect(st);
        IESRecordset rs = repo.GetToDoList("<Params><Param name=\"UserLoginName\" value=\"Admin\"/></Params>", "", "");
        Assert.True(rs != null, repo.ErrDescription);
        Assert.Equal(1, rs.rowCount);
        Assert.Equal((rcId, "Check", "Orders", "%unfinished%"), (rs.get_fieldsText("RcId"), rs.get_fieldsText("TName"), rs.get_fieldsText("RtName"), rs.get_fieldsText("StateDesc")));
        Assert.Equal(0, repo.GetToDoList("<Params><Param name=\"UserLoginName\" value=\"Nobody\"/></Params>", "", "").rowCount);
    }

    /// <summary>Rules: a query rule's condition (a template reminder's, cTmpRmdRepo.GetSpec) parsed by the
    /// expression engine and run by cRuleAgent over the template's data.</summary>
    [Fact]
    public void AQueryRuleSelectsTheCasesItsConditionHolds()
    {
        var st = St("es_case_rule");
        cTmp tmp = NewTmp(st, out ESRtTable rtt);
        SaveCase(st, tmp, rtt, "rule1", "Pen", 3);
        SaveCase(st, tmp, rtt, "rule2", "Ink", 7);
        var rtRepo = new ESRtTableRepo();
        rtRepo.Connect(st);
        ESRtTables tables = rtRepo.GetAll(tmp.RtId);

        var rmdRepo = new cTmpRmdRepo();
        rmdRepo.Connect(st);
        string spec = rmdRepo.GetSpec("Orders", tables, "Orders.Qty > 5");
        Assert.False(string.IsNullOrEmpty(spec), rmdRepo.ErrDescription);
        var agent = new cRuleAgent();
        agent.Connect(st);
        IESRecordset rs = agent.ApplySimple(spec);
        Assert.True(rs != null, agent.ErrDescription);
        Assert.Equal(1, rs.rowCount);
        Assert.Equal("Ink", rs.get_fieldsText("Item"));
    }

    /// <summary>The password that protects the templates' data (ESTmpSafeRepo, as the console's template security saves it and
    /// the web's protected export reads it): a new one saved while a template keeps a password of its own is the one read back.</summary>
    [Fact]
    public void ANewDataPasswordIsReadBackWhileATemplateHasItsOwn()
    {
        var st = St("es_tmp_safe");
        var tmpRepo = new cTmpRepo();
        tmpRepo.Connect(st);
        var tmp = new cTmp { RtName = "Locked", RtNo = "Locked" };
        tmp.Prop.ProtectPwd = "tpl-1";
        string book = Path.Combine(AppContext.BaseDirectory, "locked.xlsx");
        using (var f = File.Create(book)) { var wb = new NPOI.XSSF.UserModel.XSSFWorkbook(); wb.CreateSheet("Locked"); wb.Write(f); }
        Assert.True(tmpRepo.Add(ref tmp, book), tmpRepo.ErrDescription);

        var repo = new ES.ESTmpSafeRepo();
        repo.Connect(st);
        Assert.NotNull(repo.GetOne());
        Assert.True(repo.Save(false, false, false, false, "data-2", CESEnum_PwdType.IsSM3, ""), repo.ErrDescription);
        string pwd = "";
        Assert.True(repo.GetPwd(st.loginInfo.sesId, ref pwd), repo.ErrDescription);
        Assert.Equal("data-2", pwd);
    }

    /// <summary>In a flow P -> J1 -> Y and Q -> J2, Q -> Y (J1, J2 joints), a new link Y -> W passes the joint check
    /// (cWorkflow.CheckCycleJoint): Y, reached from J1, is nothing to J2.</summary>
    [Fact]
    public void ALinkIsCheckedAgainstEachJointOnItsOwn()
    {
        var wf = new cWorkflow();
        foreach (string t in new[] { "P", "J1", "Y", "Q", "J2", "W" })
            wf.AddTask(new cWfTask { TName = t, ShapeName = t, TType = t[0] == 'J' ? CESEnum_wfTaskType.JointTask : CESEnum_wfTaskType.normalTask });
        foreach (string l in new[] { "P-J1", "J1-Y", "Q-J2", "Q-Y" })
            wf.AddRoute(new cWfLink { ShapeName = l, FromTaskName = l.Split('-')[0], ToTaskName = l.Split('-')[1] });
        Assert.True(wf.CheckCycleJoint("Y", "W", CESEnum_wfTaskType.normalTask), wf.ErrDescription);
    }
}
