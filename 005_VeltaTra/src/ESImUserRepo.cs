/*
 * Maps rows of the ES_ImUser table in the ESSystem database to ESImUser objects through the BOSet
 * base class. The constructor registers the table and its columns via Init_. Both lookups clear
 * earlier values and filters, set filters on MainTable, run the query, then copy each record
 * through _GetBO. Failures are recorded with SetErr and reported to callers as null rather than
 * thrown.
 */
using CLDBCommon;
using System;

public class ESImUserRepo:BOSet
{
    public ESImUserRepo()
    {
        Init_();
    }
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "ESSystem");
    }
    protected override void GetBO_() { }
    protected override void SetBO_() { }
    protected override void Init_()
    {
        SetMainTable("ES_ImUser", "", "", "", "", "ESSystem");
        //->fields
        AddFldInMain("ImId", ESDataTypes.EString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),strLen:50 );
        AddFldInMain("UType", ESDataTypes.EInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id) );
        AddFldInMain("AppId", ESDataTypes.EInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ESUserId", ESDataTypes.EInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Pwd", ESDataTypes.EString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),strLen:200 );
        AddFldInMain("PwdType", ESDataTypes.EInt );
        AddFldInMain("UpdTime", ESDataTypes.EDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
    }
    /// <summary>
    /// Reads the record at the given position of MainTable's current result. The stored Pwd column
    /// goes into Pwd_md5, and PwdType is cast from its int value to CESEnum_PwdType.
    /// </summary>
    private ESImUser _GetBO(int index=0)
    {
        return new ESImUser
        {
            ImId = MainTable.GetFldValue<string>("ImId", index),
            UType = MainTable.GetFldValue<int>("UType", index),
            AppId = MainTable.GetFldValue<int>("AppId", index),
            ESUserId = MainTable.GetFldValue<int>("ESUserId", index),
            Pwd_md5 = MainTable.GetFldValue<string>("Pwd", index),
            PwdType = (CESEnum_PwdType)MainTable.GetFldValue<int>("PwdType", index),
        };
    }
    public ESImUser GetOne(string imId)
    {
        try
        {
            // Clearing first keeps filters from a previous query from narrowing this lookup.
            ClearValuesAndFilter();
            MainTable.SetFilter("ImId", imId);
            // When no row matches, MainTable's error info is copied so the caller can see why null
            // came back.
            if(!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            return _GetBO();
        }
        catch (Exception e)
        {
            SetErr("Error in ESApplicationRepo.GetOne:" + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    public ESImUsers GetList(int appId, string account = "")
    {
        try
        {
            ClearErr();
            ClearValuesAndFilter();
            var r = new ESImUsers();
            MainTable.SetFilter("AppId", appId);
            MainTable.SetFilter("UType", 0); //仅查询群聊账号
            // A null or empty account skips the ImId filter, so every UType 0 row of the app is
            // listed; otherwise ImId is matched with "like".
            if (!String.IsNullOrEmpty(account))
                MainTable.SetFilter("ImId", account, "like");
            if (!MainTable.GetList())
            {
                SetErr(MainTable.ErrDescription, CESEnum_ErrType.Customed);
                return null;
            }
            // Records are copied in order from index 0 to RecordNum - 1, so an empty result gives
            // an empty list rather than null.
            for (int i = 0; i < MainTable.RecordNum; i++)
                r.Add(_GetBO(i));
            return r;
        }
        catch (Exception err)
        {
            SetErr(err);
            return null;
        }
    }
}
