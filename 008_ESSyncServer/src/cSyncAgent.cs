/// <summary>
/// Owns the two agents: Start builds the scheduler first and then the message agent, each starting
/// its own threads, and Dispose releases whichever exist.
/// </summary>
public class cSyncAgent
{
    private cScheAgent oScheAgent;
    private cMsgAgent oMsgAgent;

    public void Start()
    {
        oScheAgent = new cScheAgent();
        oMsgAgent = new cMsgAgent();
    }

    public void Dispose()
    {

        if (oScheAgent != null)
        {
            oScheAgent.Dispose();
        }

        if (oMsgAgent != null)
        {
            oMsgAgent.Dispose();
        }

    }



}
