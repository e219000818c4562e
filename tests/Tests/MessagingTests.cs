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
}
