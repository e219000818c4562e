using CLDBCommon;
using Xunit;

/// <summary>Messaging: the mail queue (ESMailQ) in ESSystem.</summary>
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
}
