/*
 * Builds and runs ad-hoc SELECT queries over one main table and its joined tables, and pages the
 * results into MainTable. SetTableName and AddJoinTable build the FROM text and keep the m_hTabs
 * list of tables already added. AddField, SetFilter and SetOrderFld fill in the field list, the
 * filters and the ORDER BY text. GetList and its page helpers call _GetRs, which builds the SELECT
 * and WHERE parts on first use, runs the SQL through m_oDba or SqlHelper.GetOnePage, and stores
 * page counters that later page calls read. SetTableName comes first, because fields are
 * registered on MainTable and joins target its table.
 */
namespace VeltaTra;
using System.Xml.Serialization;
using CLDBCommon;

public class DBQry:BOSet
{
    /// <summary>
    ///  必须先指定表名SetTableName()后，才调用此方法
    /// </summary>
    /// <param name="fldName"></param>
    /// <param name="fldAlias"></param>
    /// <param name="dataType"></param>
    /// <param name="fldExpr"></param>
    /// <param name="tableName"></param>
    public void AddField(string fldName, string fldAlias = "", ESDataTypes dataType = ESDataTypes.esString,  string fldExpr = ""
    ,string tableName = "")
    {
        // A table not yet in m_hTabs is joined to the main table on ExcelServerRcId on both sides
        // before the field is added. If no table has been set yet, AddJoinTable makes this table
        // the main table instead.
        if (tableName != ""&&!m_hTabs.Contains( tableName) )
        {           
            AddJoinTable(tableName, "ExcelServerRcId" );
        }

        // The field is added to MainTable even when it belongs to a joined table. fldExpr is
        // passed on so the column can be an expression rather than a plain column.
        MainTable.AddField(fldName, dataType,"",fldAlias,0,false, CESEnum_SysId.none,false,fldExpr);
    }

    /// <summary>
    /// Names of every table already in the FROM part, with the main table first. AddJoinTable uses
    /// it to reject a table added twice and a join target that was never added.
    /// </summary>
    private List<string> m_hTabs=new List<string>();
    /// <summary>
    /// 用户可指定使用的字段信息
    /// </summary>
    private string m_sSelect = "";
    /// <summary>
    /// WHERE text and its parameters, built from the field filters on the first fetch and reused
    /// until ClearFilterAndOrder empties them.
    /// </summary>
    private string m_sWhere = "";
    private cESParams m_oWheres = new cESParams();
    private string m_sFrom = "";
    //分页信息
    private int m_iPageCount, m_iPageNo, m_iPageSize = 15, m_iTotalRecordCount;
    private string m_sOrderBy="";
  
    public int PageSize { get { return m_iPageSize; } set { m_iPageSize = value; } }
    public int PageCount { get { return m_iPageCount; } }
    public int PageNo { get { return m_iPageNo; } }
    public int TotalRecordCount { get { return m_iTotalRecordCount; } }
    public string  FromPart { get {  return m_sFrom; } }

    /// <summary>
    /// 而Set系列表示是对查询器的属性的设置，调用set(例如setwhere）后，查询器便会记忆这个设置，下次调用get（getlist或者getone）会使用以前设置的值。
    /// </summary>
    /// <param name="tableName"></param>
    /// <param name="viewName"></param>
    /// <param name="tableAlias"></param>
    public void SetTableName(string tableName, string viewName = "", string tableAlias = ""  )
    {
        MainTable. SetTableName(tableName, viewName, tableAlias );
        // Records the main table so later joins can target it. The FROM text restarts as the bare
        // table name, which drops any joins added before.
        m_hTabs.Add( tableName);
        m_sFrom = tableName;
    }
    public void AddJoinTable(string t1, string f1, string t2 = "", string f2 = "", string rela = "inner")
    {
        // Each table may appear only once. A join target t2, when given, must already be in the
        // query, otherwise an ESProgException is thrown.
        if ( m_hTabs.Contains( t1)) { throw new ESProgException(  $"Table {t1} has been added before."); }
        if (t2 != "")
        {
            if (!m_hTabs.Contains( t2)) { throw new ESProgException(  $"Table {t2} has not been added before."); }
        }else
        {
            // With no explicit target, the first table added becomes the main table and f1 is not
            // used. In every other case the join targets the main table.
            if (m_hTabs.Count==0)
            {
                SetTableName(t1,"","");
                return;
            }else { t2 = MainTable.TableName; }
        }
        
        if (f2=="") { f2 = f1; }

        if (! m_hTabs.Contains( t1)) { m_hTabs.Add(t1); }
        // Example: after SetTableName("T0"), AddJoinTable("T1", "K") appends " inner join T1 on
        // T1.K=T0.K". rela sets the join kind.
        m_sFrom += " " + rela + $" join {t1} on {t1}.{f1}={t2}.{f2}";

    }

    /// <summary>
    /// Appends to the ORDER BY list: SetOrderFld("A") followed by SetOrderFld("B", true) gives "A,B
    /// desc". Entries keep adding up until ClearFilterAndOrder.
    /// </summary>
    public void SetOrderFld(string fldName,bool desc=false)
    {
        if (m_sOrderBy!=""){ m_sOrderBy += ",";}
        m_sOrderBy += fldName;
        if (desc){ m_sOrderBy += " desc"; }
    }
    
    public void ClearFilterAndOrder()
    {
        foreach (BOFld o in MainTable.Flds.Values){ o.ClearFilter(); }
        // Emptying m_sWhere makes _GetRs rebuild the WHERE part from the field filters, now
        // cleared, on the next fetch.
        m_sWhere = ""; m_oWheres.Clear(); m_sOrderBy = "";
    }

    /// <summary>
    /// Runs a query from caller-supplied parts instead of the stored ones. pageNo 0 fetches all
    /// rows as a single page; any other value asks SqlHelper.GetOnePage for that page of
    /// m_iPageSize rows. On an exception the error is stored with SetErr and null is returned.
    /// </summary>
    protected IESRecordset GetRs(string select, string from, string where, cESParams oWheres, string orderBy, int pageNo,bool hasDistinct=false)
    {
        try
        {
            IESRecordset o;
            string sql = "";
            if (pageNo == 0)
            {
                sql = SqlHelper.MakeSql(select, from, where, orderBy);
                o = m_oDba.ExecQuery(sql, oWheres);
                // Example: an unpaged query returning 37 rows sets TotalRecordCount to 37,
                // PageCount to 1 and PageNo to 1. Zero rows give PageCount 0.
                m_iTotalRecordCount = o.rowCount;
                m_iPageCount = (m_iTotalRecordCount == 0) ? 0 : 1;
                m_iPageNo = 1;
            }
            else
            {
                // GetOnePage receives pageNo, the page count and the total by reference and may
                // change pageNo, so m_iPageNo records the page that was actually fetched.
                o = SqlHelper.GetOnePage(m_oDba, m_iPageSize, ref pageNo, ref m_iPageCount, ref m_iTotalRecordCount, select, from, where, orderBy, oWheres, st.dbMajorVersion,hasDistinct);
                m_iPageNo = pageNo;
            }
            return o;
        }
        catch (System.Exception e)
        {
            SetErr(e);
            return null as IESRecordset;
        }
    }
    /// <summary>
    /// Zeroes the paging counters and leaves the page size as it is.
    /// </summary>
    protected void ReSetPageNo()
    {
        m_iPageCount = 0;
        m_iPageNo = 0;
        m_iTotalRecordCount = 0;
    }
    private IESRecordset _GetRs(int pageNo,int topN=0)
    {
        // The select and where parts are built only while they are empty. The field list and
        // filters in effect at the first fetch are therefore reused for later pages until these
        // fields are cleared.
        if (m_sSelect == "") { m_sSelect = MainTable.FldNames(EnumFldPrefix.none, false); }
        if (m_sWhere == "") { m_sWhere =MainTable.GetWherePartByFilter(ref m_oWheres); } 
        try
        {
            IESRecordset o;
            string sql = "";
            if (pageNo == 0)
            {
                // Unlike GetRs, this path passes topN and m_oDba.DBMSType to MakeSql.
                sql = SqlHelper.MakeSql(m_sSelect, m_sFrom, m_sWhere, m_sOrderBy,false,false,topN,0,m_oDba.DBMSType);
                o = m_oDba.ExecQuery(sql, m_oWheres);
                m_iTotalRecordCount = o.rowCount;
                m_iPageCount = (m_iTotalRecordCount == 0) ? 0 : 1;
                m_iPageNo = 1;
            }
            else
            {
                o = SqlHelper.GetOnePage(m_oDba, m_iPageSize, ref pageNo, ref m_iPageCount, ref m_iTotalRecordCount, m_sSelect, m_sFrom, m_sWhere, m_sOrderBy, m_oWheres, st.dbMajorVersion);
                m_iPageNo = pageNo;
            }
            return o;
        }
        catch (System.Exception e)
        {
            SetErr(e);
            return null as IESRecordset;
        }
    }

    /// <summary>
    /// Fetches rows through _GetRs and loads them into MainTable, either replacing the rows already
    /// held or, with append, adding to them. Returns false when the query fails or throws, and the
    /// error is left in the error info set by SetErr. _GetRs is called with topN 0, so topN only
    /// reaches GetListFromRs.
    /// </summary>
    public bool GetList(int pageNo = 0, bool append = false,int topN=0)
    {

        ClearErr();        

        try
        {
            IESRecordset o = _GetRs(pageNo,0);
            if (o == null) { return false; }
            MainTable.GetListFromRs(o, append,topN);
            return true;
        }
        catch (System.Exception ex) { SetErr(ex); return false; }

    }
    public bool GetFirstPage() { return GetList(1); }
    /// <summary>
    /// Requests the page after m_iPageNo and appends it. After GetFirstPage (page 1), this fetches
    /// page 2 and keeps the rows of page 1.
    /// </summary>
    public bool GetOneMorePage() { return GetList(m_iPageNo + 1, true); }
    public bool GetPage(int pageNo) { return GetList(pageNo); }


    public DBQry()
    {

    }

    /// <summary>
    /// Left empty because the caller supplies tables and fields through SetTableName and AddField.
    /// </summary>
    protected override void Init_()
    {
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// These members forward straight to MainTable, so a row index i refers to the rows loaded by
    /// the last fetch.
    /// </summary>
    public T GetFldValue<T>(string fldName, int i = 0, bool oldValue = false) { return MainTable.GetFldValue<T>(fldName, i, oldValue); }
    public void SetFilterIn(string fldName, string values, bool notIn = false, char splitChar = ',') { MainTable.SetFilterIn(fldName, values, notIn, splitChar); }
    public void SetFilter(string fldName, object v, string op = "=", object v1 = null) { MainTable.SetFilter(fldName, v,op, v1); }

    public string SourceFilePath { get { return MainTable.SourceFilePath; } set { MainTable.SourceFilePath = value; } }
    public int RecordNum { get { return MainTable.RecordNum; } }
    public string GetFldSource(string fldName, int i = 0) { return MainTable.GetFldSource(fldName,i); }
    public string GetFldText(string fldName, int i = 0) { return MainTable.GetFldText(fldName, i); }
    protected bool _GetListFromRs(IESRecordset rs, bool append = false,int topN=0,bool useFldAlias=false) { return MainTable.GetListFromRs(rs,append,topN,useFldAlias); }
    protected string FldNames(EnumFldPrefix fldPrefix = EnumFldPrefix.none)
    {
        return MainTable.FldNames(fldPrefix);
    }
}
