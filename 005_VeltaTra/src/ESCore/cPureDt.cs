/*
 * Describes one data object (a table, view or web api) and turns its stored names into the text
 * used to refer to it in SQL. DsId separates a local object, named by RealName, from one reached
 * through a linked data source, named by LinkName or by RealName@FdsName forms. RefName delegates
 * to _GetRefName, while RefName_UpdDS_DM and DsName cover the Oracle link syntax and the data
 * source name. AfterSave_ copies Id, Name and the field list into the _0 snapshots, which
 * FldIdsTobeDeleted_ later compares with the current fields.
 */
namespace ESCore;

public class cPureDt : BOItem
{
    /// <summary>
    /// If true, table has actually been created, not just metadata saved
    /// </summary>
    public bool Created = false;
    /// <summary>
    /// Is view not table
    /// </summary>
    public bool IsView;
    /// <summary>
    /// Is web api not db object
    /// </summary>
    public bool IsWebApi;
    public string ViewClassPath = "";
    public bool CanMap = true;
    public int DsId = 0;
    public CLDBCommon.DBMSTypes FdsDbmsType;

    public string WebApiClassPath = "";

    /// <summary>
    /// When DsId<>0, means data source name saved in the metadata of local database which the LinkDs() method in Dsource.cs automatically generated
    /// </summary>
    public string FdsName = "";
    /// <summary>
    /// When DsId<>0, means related table or view name in the remote database,
    /// otherwise, is the real object name in the local database
    /// if has special character(contains '_' such as BO_UNSTR);
    /// it will be saved with square brackets in the [ES_DataTable]
    /// </summary>
    public string RealName = "";
    /// <summary>
    /// the classable name
    /// </summary>
    public string LinkName = "";
    public int Id { get; set; }
    public int Id_0 { get; internal set; }
    public string Name { get; set; }
    public string Name_0 { get; internal set; }
    public bool ReadOnly { get; internal set; }
    /// <summary>
    /// BuiltIn means the objects contained in the template database
    /// </summary>
    public bool BuiltIn { get; internal set; } = false;

    /// <summary>
    /// DsId alone decides this; any nonzero value counts as linked.
    /// </summary>
    public bool InLinkServer { get {
            return DsId != 0;
        } }

    public string Schem { get; set; }
    public string Catalog { get; set; }

    public string DataSrc { get; set; }

    #region for reference field of data file control

    protected ESDBFields m_lFields = new ESDBFields() ;
    public ESDBFields Fields
    {
        get { return m_lFields; }
        set { m_lFields = value; }
    }

    /// <summary>
    /// Snapshot of the fields as of the last save, rebuilt by AfterSave_ and read by
    /// FldIdsTobeDeleted_.
    /// </summary>
    protected ESDBFields m_lFields_0 = new ESDBFields() ;
    internal ESDBFields Fields_0
    {
        get { return m_lFields_0; }
        set { m_lFields_0 = value; }
    }

    #endregion for reference field of data file control

    #region ACL properties
    private ESDtDesignerAcl m_oAcl = new ESDtDesignerAcl();
    public ESDtDesignerAcl Acl
    {
        get
        {
            return m_oAcl;
        }
        set
        {
            m_oAcl = value;
        }
    }


    #endregion ACL properties

    public string RefName(bool viaLinkSvr=true)
    {
        return _GetRefName(DsId, RealName, LinkName, FdsDbmsType, BuiltIn, viaLinkSvr);
    }

    /// <summary>
    /// Returns a link-style name only when the local database is Oracle; otherwise it returns an
    /// empty string. With Schem S, RealName T and FdsName L, an Oracle source gives S.T@L and SQL
    /// Server gives T@"L". PostgreSQL or GaussDB give S.T@"L", or T@"L" when Schem is empty, Dameng
    /// gives S.T@"L", and any other source falls back to LinkName.
    /// </summary>
    public string RefName_UpdDS_DM()
    {
        if (DBMSType2 == CLDBCommon.DBMSTypes.Oracle)
        {
            switch (FdsDbmsType)
            {
                case CLDBCommon.DBMSTypes.Oracle:
                    return $"{Schem}.{RealName}@{FdsName}";
                case CLDBCommon.DBMSTypes.SqlServer:
                    return $"{RealName}@\"{FdsName}\"";
                case CLDBCommon.DBMSTypes.PostgreSql:
                case CLDBCommon.DBMSTypes.GaussDB:
                    string tmpRefName = $"{RealName}@\"{FdsName}\"";
                    if (Schem != "")
                    {
                        tmpRefName = Schem + "." + tmpRefName;
                    }
                    return tmpRefName;
                case CLDBCommon.DBMSTypes.Dameng:
                    return $"{Schem}.{RealName}@\"{FdsName}\"";
                default:
                    return LinkName;
            }
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Non-empty only for a linked object (nonzero DsId) read directly rather than via a link
    /// server, and only when DBHelper.DsOpd accepts the source DBMS.
    /// </summary>
    public string DsName(bool viaLinkSvr = false)
    {
        if (DsId == 0) return "";
        if (viaLinkSvr)
        {
            return "";
        }
        if (DBHelper.DsOpd(FdsDbmsType))
        {
            return FdsName;
        }
        return "";
    }

    /// <summary>
    /// A local object (dsId 0) uses realName, bracketed for DBMSType2 unless it is already
    /// bracketed or builtIn; an empty realName gives "". A linked object via a link server uses
    /// linkName, wrapped in parentheses unless the local DBMS is SQL Server. Otherwise, when DsOpd
    /// accepts the source DBMS, realName is wrapped in [ ] unless it starts with [ or is builtIn;
    /// if not, linkName is used.
    /// </summary>
    private string _GetRefName(int dsId,string realName,string linkName, CLDBCommon.DBMSTypes dbms, bool builtIn = false,bool viaLinkSvr=true)
    {
        string tmpName = "";
        if (dsId == 0)
        {
            if (string.IsNullOrEmpty(realName))
            {
                return tmpName;
            }

            // The tmp db table as real name

            if (!SqlHelper.WithBrackets(realName, DBMSType2))
            {
                tmpName = builtIn ? realName : SqlHelper.AddSquareBrackets(realName, DBMSType2);
            }
            else
            {
                tmpName = realName;
            }

        }
        else
        {
            if (viaLinkSvr)
            {
                tmpName = linkName;
                if (DBMSType2!= CLDBCommon.DBMSTypes.SqlServer)
                {
                    tmpName = "(" + tmpName + ")";
                }
            }
            else
            {
                if (DBHelper.DsOpd(dbms))
                {
                    tmpName = realName.Substring(0,1) == "[" || builtIn ? realName : "[" + realName + "]";
                }
                else
                { 
                    tmpName = linkName; 
                }

            }
        }
        return tmpName;
    }
    /// <summary>
    /// Marks the object as stored and makes the current Id, Name and fields the new baseline, so
    /// later edits are measured against this save. Each field also gets its own Id_0 and Name_0,
    /// and its Id is registered in the current list if that list lacks it.
    /// </summary>
    internal override void AfterSave_()
    {
        ExistsInDB = true;
        Id_0 = Id;
        Name_0 = Name;
        m_lFields_0.Clear();
        foreach (var item in this.m_lFields)
        {
            item.Id_0 = item.Id;
            item.Name_0 = item.Name;
            m_lFields_0.Add(item.Name, item,item.Id);
            if (!m_lFields.ContainsId(item.Id))
            { m_lFields.AddId(item.Id, item.Name); }
        }
    }

    /// <summary>
    /// Builds a comma-separated list of ids of fields present at the last save but no longer in
    /// Fields; saved ids 1,2,3 with 2 removed since give "2". It returns "" when nothing was
    /// removed.
    /// </summary>
    internal string FldIdsTobeDeleted_()
    {

        string fldIds = "";
        foreach (var item in m_lFields_0)
        {
            if (!m_lFields.ContainsId(item.Id))
            {
                if (!string.IsNullOrEmpty(fldIds))
                {
                    fldIds +=  ",";
                }
                fldIds += item.Id.ToString();
            }
        }
        return fldIds;
    }

    /// <summary>
    /// A plain name gets _bak appended. A bracketed name is unbracketed, suffixed and bracketed
    /// again through AddSquareBrackets, so the suffix lands inside the brackets.
    /// </summary>
    public string NameBak()
    {
        if (!SqlHelper.WithBrackets(Name, DBMSType2))
        {
            return Name + "_bak";
        }
        else
        {
            return SqlHelper.AddSquareBrackets(SqlHelper.RemoveBrackets(Name, DBMSType2) + "_bak", DBMSType2);
        }
    }



}
