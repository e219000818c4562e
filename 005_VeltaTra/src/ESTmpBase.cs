using System;
using CLDBCommon;

// The template side of a change to something that templates refer to. It is
// the template repository, so RefreshLockOrNoDeleteSpec_ is cTmpRepo's; the two members below
// stand with the other template methods in cTmpRepo.

/// <summary>
/// 模板引用接口
/// </summary>
public class ESTmpBase : cTmpRepo
{
}

public partial class cTmpRepo
{
    /// <summary>
    /// Raises the version of every template with a field that uses the standard refId, so that
    /// clients holding the older template load it again.
    /// </summary>
    public bool RefreshVer(Enum_DataRef_RefType refType, string refId)
    {
        try
        {
            string sql = "update ES_Tmp set Ver = Ver + 1 where RtId in (select f.RtId from ES_Rtfs f, ES_RTF_STD s where s.RtfId = f.RtfId and s.StdId = ?)";
            cESParams ps = new cESParams();
            ps.SetInt(0, "StdId", Convert.ToInt32(refId));
            m_oDba.ExecSql(ref sql, ps);
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESTmpBase.RefreshVer: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Builds again the record filters of the template rights authIds (the read-by-data
    /// expressions), with the tables and fields renamed as the name pairs say.
    /// </summary>
    internal void RefreshCustomSpec_(string authIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(authIds))
            return;
        string[] ids = authIds.Split(',');
        cESParams ps = new cESParams();
        for (int i = 0; i < ids.Length; i++)
            ps.SetInt(i, "AuthId", Convert.ToInt32(ids[i]));
        string sql = "select a.AuthId,a.ExpDesc,a.ExpDts,a.ExpJoinCond,t.RtId from ES_Acl a, ES_Tmp t where a.ObjId = t.ObjId and a.AuthId in ("
            + string.Join(",", System.Linq.Enumerable.Repeat("?", ids.Length)) + ")";
        IESRecordset rs = m_oDba.ExecQuery(sql, ps);
        ESDataRef dataRef = new ESDataRef();
        dataRef.JoinTrans(this.m_oDba);
        while (!rs.eof)
        {
            int authId = rs.get_fieldsInt("AuthId");
            string expr = rs.get_fieldsText("ExpDesc");
            string rtId = rs.get_fieldsText("RtId");
            ESType_RuleRelation rela = new ESType_RuleRelation();
            string spec = _GenerateCustomQryAuthSpec(rtId, ref expr, ref rela, replaceDtName, replaceFldNames,
                rs.get_fieldsText("ExpDts"), rs.get_fieldsText("ExpJoinCond"));
            cESParams upd = new cESParams();
            upd.SetText(0, "ExpDesc", expr);
            upd.SetText(1, "ExpSpec", spec);
            upd.SetInt(2, "AuthId", authId);
            string usql = "update ES_Acl set ExpDesc = ?, ExpSpec = ? where AuthId = ?";
            m_oDba.ExecSql(ref usql, upd);
            dataRef.SetDataRef(Enum_DataRef_RefType.eRefInCustomQry, authId.ToString(), rela.RelaRtts, rela.RelaRtfs, rela.RelaDataTables, rela.RelaDataFields, rtId);
            rs.MoveNext();
        }
    }
}
