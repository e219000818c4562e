using CLDBCommon;
using Xunit;

/// <summary>Messaging: the mail queue (ESMailQ) and the IM queue (ES_ImQ) in ESSystem.</summary>
public class MessagingTests
{
    [Fact]
    public void AMailToTwoAddressesIsQueuedOncePerAddressAndListedAsWaiting()
    {
        // The console and the server list the queue connected to the system database.
        var st = AreaDb.St("es_msg_mail");
        st.db = "ESSystem";
        var q = new ESMailQ();
        q.Connect(st);
        Assert.True(q.Push(new CESType_mail { MailTo = "a@example.org,b@example.org", Subject = "s", Body = "b", AppId = 1 }), q.ErrDescription);
        IESRecordset rs = q.GetAllMail(1);
        Assert.Equal(2, rs.rowCount);
        Assert.Equal("a@example.org", rs.get_fieldsText("MailTo"));
        Assert.Equal((int)CESEnum_mailState.mailWait, rs.get_fieldsInt("State"));
    }

    /// <summary>A step with an IM notice (the designer's news notice): the case sent on to it queues the message for the step's
    /// user, as a to-do of its work item.</summary>
    [Fact]
    public void ACaseSentOnToAStepWithAnImNoticeQueuesTheMessageForItsUser()
    {
        var st = CaseEngineTests.St("es_msg_im");
        CaseEngineTests.SaveFirstStep(st, out cWfTask check, out _, new ESBaseComm.CESType_wftNotice { NoticeType = CESEnum_wftNoticeType.news });
        object wiId = TestDb.Scalar("es_msg_im", $"select WiId from esapp1.ES_WorkItem where TId = {check.TId}");
        Assert.Equal((int)CESEnum_ImQSourceType.wfTodo, TestDb.Scalar("es_msg_im", $"select SourceType from essystem.ES_ImQ where UserId = 1 and SourceId = '{wiId}'"));
    }

    /// <summary>The notice of a work item read back (no to-do users of its own) given a list of cached users: none of them gets
    /// an IM message for it beyond the one its step queued, and the cached list stays as it was.</summary>
    [Fact]
    public void AnImNoticeGivenCachedUsersReachesNoneButTheItemsToDoUsers()
    {
        var st = CaseEngineTests.St("es_msg_cached");
        string rcId = CaseEngineTests.SaveFirstStep(st, out cWfTask check, out _, new ESBaseComm.CESType_wftNotice { NoticeType = CESEnum_wftNoticeType.news });
        var wiRepo = new CoreRes.Data.cWorkItemRepo();
        wiRepo.Connect(st);
        string wiId = "";
        Assert.True(wiRepo.GetWiId(rcId, check.TId, CESEnum_wiState.wiState_Normal, ref wiId), wiRepo.ErrDescription);
        VeltaTra.cWorkItem wi = wiRepo.GetOne(wiId);
        var userRepo = new ESUserRepo();
        userRepo.Connect(st);
        var cached = new ES.ESUsers();
        foreach (int id in new[] { 1, WebWorkTests.NewUser(st, "Cached") }) { var u = userRepo.GetOne(id, null); cached.Add(u.Name, u, id); }
        var pi = new cProcInstRepo();
        pi.Connect(st, "", "flow1");
        pi._CreateWi_Notice(new CESType_Operator { UserId = 1, UserName = "Admin" }, check, ref wi, "", "Orders", users: cached);
        Assert.Equal(2, cached.Count);
        Assert.Equal("1", TestDb.Scalar("es_msg_cached", $"select string_agg(UserId::text, ',') from essystem.ES_ImQ where SourceId = '{wiId}'"));
    }
}
