using System.Linq;
using CLDBCommon;

/// <summary>
/// Report cases
/// (ES_RepCase rows) of a template whose row is missing from one of its single-row data tables.
/// </summary>
public static partial class DBHelper
{
    /// <summary>
    /// Appends to rcIds (comma-separated) each case of the tables' template that has no row in one
    /// of its single-row (simple) tables.
    /// </summary>
    public static void CheckTmpMissingData(CESTypeConnState st, ESRtTables rtts, ref string rcIds)
    {
        IDBAccessor dba = CreateDba(st);
        foreach (ESRtTable t in rtts)
        {
            if (t.Style != CESEnum_TabStyle.simple)
                continue;
            string sql = $"select r.RcId from ES_RepCase r where r.RtId=? and not exists (select 1 from {t.RefName} d where d.ExcelServerRcId=r.RcId)";
            cESParams p = new cESParams();
            SetCol(ref p, "RtId", t.RtId);
            IESRecordset rs = dba.ExecQuery(sql, p);
            if (rs == null || dba.ErrNumber() != 0)
                throw new ESDBException(dba.ErrDescription());
            for (; !rs.eof; rs.MoveNext())
                Pubfunc.f_appItemToList(rs.get_fieldsText("RcId"), ref rcIds);
        }
    }

    /// <summary>
    /// Repairs the cases rcIds of template rtId: with doDel their ES_RepCase rows are deleted;
    /// otherwise each single-row table gets the case's missing row (row 1, with the case's work
    /// item when the template has a workflow).
    /// </summary>
    public static void RepairRepCase(CESTypeConnState st, string rtId, ESRtTables rtts, string rcIds, bool doDel, bool hasWorkflow)
    {
        IDBAccessor dba = CreateDba(st);
        string[] ids = rcIds.Split(',');
        string marks = string.Join(",", ids.Select(x => "?"));
        cESParams p = new cESParams();
        SetCol(ref p, "RtId", rtId);
        for (int i = 0; i < ids.Length; i++)
            SetCol(ref p, "RcId" + i, ids[i]);
        string sql;
        if (doDel)
        {
            sql = $"delete from ES_RepCase where RtId=? and RcId in ({marks})";
            if (!dba.ExecSql(ref sql, p))
                throw new ESDBException(dba.ErrDescription());
        }
        else
        {
            foreach (ESRtTable t in rtts)
            {
                if (t.Style != CESEnum_TabStyle.simple)
                    continue;
                sql = $"insert into {t.RefName}(ExcelServerRcId,ExcelServerRtId,ExcelServerWiId,ExcelServerRn,ExcelServerCn,ExcelServerCHG)"
                    + $" select r.RcId,r.RtId,{(hasWorkflow ? "r.WiId" : "''")},1,0,0 from ES_RepCase r where r.RtId=? and r.RcId in ({marks})"
                    + $" and not exists (select 1 from {t.RefName} d where d.ExcelServerRcId=r.RcId)";
                if (!dba.ExecSql(ref sql, p))
                    throw new ESDBException(dba.ErrDescription());
            }
        }
        dba.CommitTrans();
    }
}
