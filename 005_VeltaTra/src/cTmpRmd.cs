/*
 * Holds one reminder definition for an rtId, with its conditions, trigger, timing, message text
 * and attached task, built on the cESQry query type so its fields can come from the runtime
 * tables. The _0 members keep id and name as last saved, and AfterSave_ refreshes them. GetFlds
 * fills the query's main and sub tables from the runtime table definitions of RtId.
 */
using CLDBCommon;
using System;
using System.Threading.Tasks;

public class cTmpRmd : cESQry
{
    public int RmdId;
    internal int RmdId_0;
    public string RmdName = "";
    internal string RmdName_0 = "";
    public string RtId = "";
    public string Cond = "";
    public string Expr = "";
    public string TriggerCond = "";
    public string TriggerExpr= "";
    public int TaskId;
    public int TriggerType;
    public int RtfId;
    public int RmdTimeType;
    public int RmdTimeNum;
    public int RmdTimeUnit;
    public DateTime RmdTimeVal= DateTime.Now;
    public string Title = "";
    public string Body = "";
    public bool Enable = true;
    public ESAutoTask Task = new ESAutoTask();

    /// <summary>
    /// After a save, the current id becomes the saved one and the object is marked as stored, so
    /// later saves update it.
    /// </summary>
    internal override void AfterSave_()
    {
        RmdId_0 = RmdId;
        ExistsInDB = true;
    }

    /// <summary>
    /// With an empty RtId nothing is loaded. The first table returned is treated as the main table:
    /// its DtName goes to Ds and its fields are added with AddFld. Every later table becomes a sub
    /// table whose fields go through AddSubTabFld under their DtId.
    /// </summary>
    public void GetFlds(CESTypeConnState conn)
    {
        if(RtId != "")
        {
            ESRtTableRepo ESRtTableRepo = new ESRtTableRepo();
            ESRtTableRepo.Connect(conn);
            var tabs = ESRtTableRepo.GetAll(new CESType_FilterRtTable() { RtId = RtId });
            int i = 0;
            foreach (ESRtTable tab in tabs)
            {
                // Set on every pass, so Name ends up holding the RtName of the last table
                // returned.
                Name = tab.RtName;//主表名称
                if(i == 0) 
                {
                    // The main table's DtName is read from its first field.
                    Ds.DtName = tab.Fields[0].DtName;
                }
                if (i > 0)//主表无需添加子表
                {

                    cESQrySubTab cESQrySubTab = new cESQrySubTab();
                    cESQrySubTab.DtId = tab.DtId;
                    cESQrySubTab.DtName = tab.Fields[0].DtName;
                    AddSubTab(cESQrySubTab);
                }
                foreach (ESRtField field in tab.Fields)
                {
                    cESQryFld cESQryFld = new cESQryFld();
                    cESQryFld.FldId = field.Id;
                    cESQryFld.OrdType = field.OrdType;
                    cESQryFld.Hidden = field.Hidden;
                    cESQryFld.FldName = field.Name;
                    cESQryFld.BaseType = field.BaseType;
                    cESQryFld.RealName = field.RealName;
                    cESQryFld.DtId = field.DtId;
                    cESQryFld.DataFormat = field.DataFormat;
                    cESQryFld.Alias = field.Alias;
                    cESQryFld.StdId = field.StdId;
                    cESQryFld.OpCondSpecLinkRt = field.OpCondSpecLinkRt;
                    cESQryFld.SpecialBaseType = field.SpecialBaseType;
                    if (i == 0)
                    {
                        AddFld(cESQryFld);
                    }
                    else
                    {
                        AddSubTabFld(cESQryFld.DtId, cESQryFld);
                    }
                }
                // Counts tables, so only the first pass takes the main-table branch.
                i++;
            }
        }
    }
}
