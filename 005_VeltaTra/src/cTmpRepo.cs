/*
 * Repository that, after each connect or transaction join on its base class, calls JoinTrans on
 * its own ESDataRef, so both objects take part in the same work.
 */
using System.Data.SqlClient;

public partial class cTmpRepo : cBORepo
{
    private CLDBCommon.IDBAccessor m_oDba2Local;
    private ESDataRef m_oDataRef = new ESDataRef();
    public cTmpRepo()
    {
        

    }

    public cTmpRepo(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        Connect(st, otherDB, localDbKey);
    }
    


    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        // Runs after base.Connect has finished, and passes this repository itself rather than
        // m_oDba.
        m_oDataRef.JoinTrans(this);
    }
   

    public void Connect(CLDBCommon.IDBAccessor dba)
    {
        base.Connect(dba);
        // m_oDba is read only after base.Connect has run.
        m_oDataRef.JoinTrans(m_oDba);
    }

    public void ConnectLocal(string key = "", string fileName = "")
    {
        base.ConnectLocal(key, fileName);
        m_oDataRef.JoinTrans(m_oDba);
    }

    //--------------------------
    public void JoinTrans(CLDBCommon.IDBAccessor dba)
    {
        base.JoinTrans(dba);

        m_oDataRef.JoinTrans(m_oDba);

    }

    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);

        // Passes the same operator x that the base received, not m_oDba.
        m_oDataRef.JoinTrans(x);

    }




}
