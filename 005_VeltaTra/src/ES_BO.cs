/*
 * Describes a stored object as ESBO and maps it to and from the ES_BO table through ESBORepo. ESBO
 * does not declare its creation and update fields, so they are inherited, and _GetBO and _SetBO
 * copy them along with its own fields. Save chooses between insert and update, assigns an ObjId
 * when one is needed, and runs either in its own transaction or inside a caller's when given an
 * IDBAccessor. Delete always runs inside the caller's transaction. ObjId_0 holds the key as last
 * loaded or saved.
 */
using CLDBCommon;

public class ESBO : BOItem {
    public int ObjId { get; internal set; }
    public int ObjId_0 { get; internal set; }
    public string ObjName = "";
    public CESEnum_objType ObjType;
    public int ClassId;
    public CESEnum_opType OpType;
    public string ObjNo = "";
    public int QryOnly;

    /// <summary>
    /// After a save, ObjId_0 catches up with ObjId and ExistsInDB becomes true, so the next Save on
    /// the same object updates instead of inserting.
    /// </summary>
    internal override void AfterSave_() {
        ObjId_0 = ObjId;
        ExistsInDB = true;
    }
}

public class ESBOs : BOList<ESBO> {

}

public class ESBORepo : BOSet {
    public ESBORepo() {
        Init_();
    }

    protected override void Init_() {
        SetMainTable("ES_BO", "", "", "", "", "");
        AddFldInMain("ObjId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("ObjName", ESDataTypes.dtStr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("ObjType", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ClassId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("OpType", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ObjNo", ESDataTypes.dtStr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("QryOnly", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CreUId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CreUName", ESDataTypes.dtStr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("CreTime", ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UpdUId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UpdUName", ESDataTypes.dtStr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("UpdTime", ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
    }

    /// <summary>
    /// Builds an ESBO from row index of the last query, marked as existing, with ObjId_0 equal to
    /// the loaded ObjId.
    /// </summary>
    private ESBO _GetBO(int index = 0) {
        ESBO x = new ESBO() {
            ExistsInDB = true,
            ObjId = MainTable.GetFldValue<int>("ObjId", index),
            ObjName = MainTable.GetFldValue<string>("ObjName", index),
            ObjType = (CESEnum_objType)MainTable.GetFldValue<int>("ObjType", index),
            ClassId = MainTable.GetFldValue<int>("ClassId", index),
            OpType = (CESEnum_opType)MainTable.GetFldValue<int>("OpType", index),
            ObjNo = MainTable.GetFldValue<string>("ObjNo", index),
            QryOnly = MainTable.GetFldValue<int>("QryOnly", index),
            CreTime = MainTable.GetFldValue<System.DateTime>("CreTime", index),
            CreUid = MainTable.GetFldValue<int>("CreUId", index),
            CreUName = MainTable.GetFldValue<string>("CreUName", index),
            UpdTime = MainTable.GetFldValue<System.DateTime>("UpdTime", index),
            UpdUid = MainTable.GetFldValue<int>("UpdUId", index),
            UpdUName = MainTable.GetFldValue<string>("UpdUName", index)
        };
        x.ObjId_0 = x.ObjId;
        return x;
    }

    /// <summary>
    /// Clears only MainTable's values, then fills row 0; ObjId_0 is passed with ObjId to
    /// SetFldValue.
    /// </summary>
    private void _SetBO(ESBO x) {
        MainTable.ClearValues();
        int index_ = 0;
        MainTable.SetFldValue("ObjId", x.ObjId, x.ObjId_0, index_);
        MainTable.SetFldValue("ObjName", x.ObjName, index_);
        MainTable.SetFldValue("ObjType", x.ObjType, index_);
        MainTable.SetFldValue("ClassId", x.ClassId, index_);
        MainTable.SetFldValue("OpType", x.OpType, index_);
        MainTable.SetFldValue("ObjNo", x.ObjNo, index_);
        MainTable.SetFldValue("QryOnly", x.QryOnly, index_);
        MainTable.SetFldValue("CreUId", x.CreUid, index_);
        MainTable.SetFldValue("CreUName", x.CreUName, index_);
        MainTable.SetFldValue("CreTime", x.CreTime, index_);
        MainTable.SetFldValue("UpdUId", x.UpdUid, 0);
        MainTable.SetFldValue("UpdUName", x.UpdUName, index_);
        MainTable.SetFldValue("UpdTime", x.UpdTime, index_);
    }

    /// <summary>
    /// Returns null both when the query fails and when no row matches, and sets no error of its
    /// own, so the return value alone cannot tell the two cases apart.
    /// </summary>
    public ESBO GetOne(string objId) {
        ClearValuesAndFilter();
        MainTable.SetFilter("ObjId", objId);
        if (!GetOne(false)) {
            return null;
        }

        if (MainTable.RecordNum == 0) {
            return null;
        }

        return _GetBO();
    }

    public bool Save(ref ESBO x, IDBAccessor dba = null) {
        bool committed = false;
        try {
            if (dba != null)
                JoinTrans(dba);

            bool shouldAdd = false;
            // Insert is chosen when x is not marked as stored or has no ObjId: a loaded object
            // with ObjId 0 inserts under a new id, while an unsaved object with ObjId 15 inserts
            // keeping 15.
            if (!x.ExistsInDB || x.ObjId == 0)
                shouldAdd = true;

            if(shouldAdd && x.ObjId==0)
                x.ObjId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdObjId);

            x.RefreshDesigner_(m_oConnState);
            _SetBO(x);
            bool rslt = false;
            BeginTrans(ref committed);
            if (shouldAdd)
                rslt = Add(false, "", true);
            else {
                rslt = Update(false);
                if (!rslt) return false;
            }

            if (!rslt) return false;

            // Given a caller's dba, Save leaves the commit to the caller, and AfterSave_ marks x
            // as saved before that commit happens.
            if (dba==null)
                rslt = CommitTrans(ref committed);
            if (rslt) x.AfterSave_();
            return rslt;
        } catch (System.Exception ex) {
            SetErr("Error in ESObj.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        } finally {
            EndTrans(committed);
        }
    }

    /// <summary>
    /// dba has no default, so this always joins the caller's transaction and neither begins nor
    /// commits one; only MainTable's filter is cleared before it filters on ObjId.
    /// </summary>
    public bool Delete(int objId, IDBAccessor dba) {
        JoinTrans(dba);

        MainTable.ClearFilter();
        MainTable.SetFilter("ObjId", objId);
        if (!MainTable.Delete(true)) {
            SetErr(MainTable.ErrInfo);
            return false;
        }

        return true;
    }
}
