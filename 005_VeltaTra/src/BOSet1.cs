/*
 * Holds a server accessor and a local cache accessor, and points the inherited m_oDba at either
 * one. Connect or a JoinTrans overload fills both; until then both are null, so Link2Server_ and
 * Link2Local_ would set m_oDba to null.
 */
using CLDBCommon;


//read/write Cache db
public abstract class BOSet1 : BOSet
{
    protected IDBAccessor m_oDba2Server;   // to server db
    protected IDBAccessor m_oDba2Local;    // to cache db

    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        m_oDba2Server = m_oDba;
        m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey, "");
    }
    public void JoinTrans(IDBAccessor dba2Server, IDBAccessor dba2Local)
    {
        m_oDba2Server = dba2Server;
        m_oDba2Local = dba2Local;
        // Only the server accessor is passed to the base JoinTrans.
        base.JoinTrans(m_oDba2Server);
    }
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);

        m_oDba2Server = m_oDba;
        m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey, "");
    }

    internal void SetLocalDba_(IDBAccessor dba)
    {
        m_oDba2Local = dba;
    }

    protected void Link2Server_()
    {
        m_oDba = m_oDba2Server;
    }
    protected void Link2Local_()
    {
        m_oDba = m_oDba2Local;
    }
}
