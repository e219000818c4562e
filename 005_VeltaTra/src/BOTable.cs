/*
 * Holds a table in memory and moves it to and from a database. Each BOFld, keyed
 * case-insensitively by lowercased name, keeps one column's definition, its current and old value
 * for every row, and its filter; m_iRecordNum is the row count they all share. SetTableName must
 * come first, since it clears the fields; AddField and AddAk then declare columns and keys.
 * GetWherePartByFilter turns the filters into a parameterized WHERE that GetOne, GetRs, GetList,
 * UpdateByFilter and Delete share. Rows loaded by GetListFromRs or edited through SetFldValue are
 * written back by Add2DB or Update2DB between BeginTrans, CommitTrans and EndTrans, and _MarkSaved
 * then refreshes each field's row and clears Changed.
 */
using System;
using System.Text;
using System.IO;
using CLDBCommon;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

[SuppressMessage("Microsoft.Design", "CA1063", Justification = "<挂起>")]
public class BOTable : BaseDBOperator
{
    private string m_sTableName=""; //物理(真实)表名
    private string m_sViewName="";	//虚拟(视图)表名
    private string m_sTableAlias=""; //SQL语句中表的别名, 默认为SQL语句中使用的物理表名
    private string m_sTableNameDisp=""; //显示用的表名, 默认为SQL语句中使用的物理表名
    /// <summary>
    /// Comma-separated, lowercased names of the primary key fields in the order AddField received
    /// them, for example "orgid,code". When it is empty, CheckUnique skips the primary key check.
    /// </summary>
    private string m_sPk ="";
    /// <summary>
    /// Alternate keys by number. AddAk numbers them from 1 upward and stores each one as its
    /// lowercased comma list of field names.
    /// </summary>
    private Dictionary<int,string> m_hAks =new Dictionary<int,string>();
    /// <summary>
    /// Error code to report when the alternate key with the same number is violated. A value of 0
    /// makes _CheckUnique fall back to duplicate_key.
    /// </summary>
    private Dictionary<int,int> m_hAkErrCode =new Dictionary<int,int>();
    /// <summary>
    /// Lookups ignore case for two reasons: keys are stored lowercased and the comparer ignores
    /// case. So "Code" and "code" find the same field.
    /// </summary>
    private Dictionary<String, BOFld> m_hFlds = new Dictionary<string, BOFld>(StringComparer.OrdinalIgnoreCase);
    //组合成员可以是自身对应的表, 也可以是其他表, 用于检查删除操作的数据完整性
    private List<_BORela> m_lSelfRela = new List<_BORela>();
    /// <summary>
    /// Order-by text that GetList uses when its own orderBy is null or empty.
    /// </summary>
    private string m_sDftOrderFlds = "";

    /// <summary>
    /// Tells _SetCol which value goes into a parameter: the row's current value, the row's old
    /// value, or the filter's first value together with the filter's operator.
    /// </summary>
    enum EnumValueType{useValue, useOldValue, useFilter};
    /// <summary>
    /// Numbers passed to SetErr and to the exceptions. _CheckUnique uses duplicate_key unless an
    /// alternate key brings its own code. Delete uses cannot_delete_selfref_exists when a
    /// self-reference has no prompt code.
    /// </summary>
    enum ErrCode
    {
        Undefined	= -1,
        sysId_not_defined	= 10100,
        fld_not_defined	= 10101,
        getone_not_found	= 10102,
        cannot_delete_selfref_exists=	10103,
        duplicate_key=10104, //违反唯一性
        string_too_long =10105, //字符串内容长度超出定义的最大长度
        is_not_date=10106
    }

    /// <summary>
    /// Separator for every comma list of field names split here, such as flds, PkFlds and alternate
    /// keys. Names are not trimmed, so "code, name" yields " name", and no field matches that.
    /// </summary>
    private const Char cstSplitChar=',';

    private const int cstErrStart=10100;

    private short m_iAkNum=0; //候选键个数 (不包括主键)
    /// <summary>
    /// Number of rows. Every field keeps one value per row, so the methods that add or remove rows
    /// change each field and this count together.
    /// </summary>
    private int m_iRecordNum;
    /// <summary>
    /// Reset to false after loading, clearing and saving.
    /// </summary>
    private bool m_bChanged;
    private string m_sDb;

    //为使不同数据源(ORACLE MSSQL SQLITE等）的数据能方便的加载到同一个内存表(BOTABLE)中
    //使用此属性， 业务代码根据此属性确定如何从不同的数据源加载数据到BOTABLE
    //如GetListFromRs中
    internal CLDBCommon.DBMSTypes m_iFdsDbmsType;

    //对某些类型的字段，必须用内部类型产生语句，否则失败，如 CHAR的GUID必须映射长度为36的字符串
    //但是字符串超阀值后还是以BLOB替代，但数据是在不同步的, 需要检测
    private bool _IsCharSysId(CESEnum_SysId idName)
    {
        // Lists the system ids whose generated values are strings. For these,
        // _GatherValueIntoParams fills a null or empty field from GetSysId_s. For all other ids it
        // treats null or 0 as unset and uses the integer GetSysId.
        bool bRet = false;
        switch (idName)
        {
            case CESEnum_SysId.SysIdTmpId:
            case CESEnum_SysId.SysIdRuleId:
            case CESEnum_SysId.SysIdSesId:
            case CESEnum_SysId.SysIdLogId:
            case CESEnum_SysId.SysIdPiId:
            case CESEnum_SysId.SysIdWiId: case CESEnum_SysId.SysIdRcId:
            case CESEnum_SysId.SysIdPicNo: case CESEnum_SysId.SysIdLinkNo:
                bRet = true;
                break;
        }
        return bRet;
    }

	#region 属性定义
	public string TableName
	{
		get {return m_sTableName;} 
	}
	public string TableSpec
	{
        get
        {
            // Builds the name that Delete, _CheckUnique and _FromPart put in FROM clauses. With a
            // database set it is the bracketed database, the DBMS's database/table separator and
            // the bracketed table; otherwise just the bracketed table. m_sDb stays null until
            // SetTableName receives a non-empty db.
            string sDb = m_sDb, sTableName = m_sTableName;
            sDb = SqlHelper.AddSquareBrackets(m_sDb, dba.DBMSType);
            sTableName = SqlHelper.AddSquareBrackets(m_sTableName, dba.DBMSType);
			if (m_sDb!=null)
                return sDb + SqlHelper.DBNameSepTName(dba.DBMSType) + sTableName;
            else return sTableName;
        }
	}
	public string ViewName
	{
        get { return m_sViewName; }
	}
    public string ViewSpec
    {
        get
        {
            // Same as TableSpec but for the view name. GetOne, GetRs and _CheckUnique with
            // checkInView read from it.
            string sDb = m_sDb, sViewName = m_sViewName;
            sDb = SqlHelper.AddSquareBrackets(m_sDb, dba.DBMSType);
            sViewName = SqlHelper.AddSquareBrackets(m_sViewName, dba.DBMSType);
            if (m_sDb != null)
                return sDb + SqlHelper.DBNameSepTName(dba.DBMSType) + sViewName;
            else return sViewName;
        }
    }
    public string TableAlias
    {
        get { return m_sTableAlias; }
    }
    public string TableNameDisp
	{
		get {return m_sTableNameDisp;} 
	}
	public Dictionary<string, BOFld> Flds
	{
		get {return m_hFlds;}
	}
	public string PkFlds
	{
		get {return m_sPk;} 
	}
	public int AkNum
	{
		get {return m_iAkNum;} 
	}
	public Dictionary<int, string> Aks
	{
		get {return m_hAks;} 
	}
	public int RecordNum
	{
		get {return m_iRecordNum;} 
		// The setter changes only the count, not the fields' values. A caller that sets it must
		// keep every field's value list the same length.
		set {m_iRecordNum=value;}
	}
	public bool Changed
	{
		get {return m_bChanged;} 
	}
	public string Db
	{
		get {return m_sDb;} 
	}
    public string DftOrderFlds
    {
        get { return m_sDftOrderFlds; }
        set { m_sDftOrderFlds = value; }
    }
    internal string SourceFilePath
    {
        get { return m_sSourceFilePath; }
        set { m_sSourceFilePath = value; }
    }

	public CLDBCommon.DBMSTypes FdsDbmsType
	{
        get { return m_iFdsDbmsType; }
        set { m_iFdsDbmsType = value; }
	}		
	#endregion

    /// <summary>
    /// Called by SetTableName, so a new table name starts without the fields, alternate key texts
    /// and self-references of the previous one.
    /// </summary>
    private void Reset()
    {
        m_hAks.Clear();
        m_hFlds.Clear();
        m_lSelfRela.Clear();
    }
    /// <summary>
    /// 得到记录的串描述；串描述=名称=值
    /// </summary>
    /// <param name="index"></param>
    /// <param name="flds">字段逗号分隔串</param>
    /// <param name="split">分隔符</param>
    /// <returns></returns>
    public string ToString(int index = 0, string flds = "", string split = ",", bool valueOnly = false)
    {
        // With flds empty, every field is written as alias=text, joined by split. Otherwise only
        // the listed fields are written, in the listed order, and undefined names are dropped
        // without error. Example: fields Code and Name holding A01 and Box in row 0 give
        // "Code=A01,Name=Box", or "A01,Box" with valueOnly.
        string s = "";
        if (flds == "")
        {
            foreach (BOFld f in m_hFlds.Values)
            {
                if (s != "") s += split;
                if (!valueOnly)
                    s += f.FldAlias + "=";
                s += f.Text(index);
            }
        }
        else
        {
            string[] sAry = flds.ToLower().Split(cstSplitChar);
            BOFld f;
            for (int i = 0; i < sAry.Length; i++)
            {
                if (m_hFlds.ContainsKey(sAry[i]))
                {
                    f = m_hFlds[sAry[i]];
                    if (s != "") s += split;
                    if (!valueOnly) s += f.FldAlias + "=";
                    s += f.Text(index);
                }
            }
        }
        return s;
    }

    /// <summary>
    /// tableNameDisp, tableAlias and viewName default to tableName. An empty db leaves the earlier
    /// database in place. Reset runs last, so fields must be added after this call.
    /// </summary>
    public void SetTableName(string tableName, string viewName="", string tableNameDisp="", string tableAlias="", string db="")
    {
        m_sTableName = tableName;
        m_sTableNameDisp = (tableNameDisp == "")?tableName:tableNameDisp;
        m_sTableAlias = (tableAlias == "")?tableName:tableAlias;
        m_sViewName = (viewName == "")?tableName:viewName;
        if (db != "")
        {
            m_sDb = db;
        }
        Reset(); //清空指标和字段声明
    }

    public void AddField(string fldName
        , CLDBCommon.ESDataTypes dataType = CLDBCommon.ESDataTypes.ES_VARCHAR
        , string fldNameDisp = ""
        , string fldAlias = ""
        , int strLen = 0
        , bool isPk = false
        , CESEnum_SysId sysIdName = CESEnum_SysId.none
        , bool isReadonly = false, string fldExpr = ""
        , string selfFk = "", int selfFkPrompt = 0
        , bool isAbstractFld = false
        , bool blobIsFile = true
        , string dftBlobFileName = ""
        , int dec = 0
        , string innerType = ""
        , string collate = ""
        , bool noRead = false
        , bool isIdentity=false
        , bool dftWhenNull = true
        , bool noDftOfDatetime = true
        , string blobFileExt = "", bool asterisk=false
        , bool encrypted = false
        , bool isHierarchyid = false
        )
    {
        // Keys are lowercased. A second AddField with the same name in any case returns here, so
        // the first definition stays.
        string s = fldName.ToLower();  //置为小写
        if (m_hFlds.ContainsKey(s)) return;
        bool dft = dftWhenNull;
        // A datetime field gets no default for null while both flags are true, and both are true
        // by default. So a datetime field uses a default only when noDftOfDatetime is passed as
        // false.
        if (dftWhenNull && noDftOfDatetime && dataType == CLDBCommon.ESDataTypes.ES_DATETIME) dft = false;
        // The display name, alias and expression fall back to fldName when left empty.
        BOFld f = new BOFld()
        {
            FldName = fldName
            ,
            DataType = dataType
            ,
            FldNameDisp = (fldNameDisp == "") ? fldName : fldNameDisp
            ,
            FldAlias = (fldAlias == "") ? fldName : fldAlias
            ,
            ReadOnly = isReadonly
            ,
            SysIdName = sysIdName
            ,
            IsPk = isPk
            ,
            Len = strLen
            ,
            FldExpr = (fldExpr == "") ? fldName : fldExpr
            ,
            IsAbstractFld = isAbstractFld
            ,
            BlobIsFile = blobIsFile
            ,
            DftBlobFileName = dftBlobFileName
            ,
            Dec = dec
            ,
            InnerType = innerType
            ,
            Collate = collate
            ,
            NoRead = noRead,
            IsIdentity = isIdentity,
            UseDefaultWhenNull = dft,
            BlobFileExt = blobFileExt,
            Asterisk = asterisk,
            Encrypted = encrypted,
            IsHierarchyid = isHierarchyid
        };
        m_hFlds.Add(s, f);
        // Key fields are appended in call order. AddField("OrgId", isPk: true) followed by
        // AddField("Code", isPk: true) leaves m_sPk as "orgid,code".
        if (isPk)
        {
            if (m_sPk == "") m_sPk = s;
            else m_sPk = m_sPk + "," + s;
        }

        //自身是外键的情况
        if (selfFk != "")
        {
            // selfFk names the field in this same table that this field points to. Delete joins
            // the table to itself on these pairs and refuses to delete rows that other rows still
            // point at. It reports Prompt as the error code when Prompt is not 0.
            m_lSelfRela.Add(new _BORela() { Pk = selfFk.ToLower(), Fk = s, Prompt = selfFkPrompt });
        }
    }

    public bool AddAk(string fldsInKey, int errCode=0)
    {
        // Every listed field must already exist. Otherwise error 10101 names the missing ones,
        // false is returned and nothing is registered. Example: with only Code defined,
        // AddAk("Code,Name") reports "name".
        string sFlds = fldsInKey.ToLower(), sFld = "";
        string[] sAry = sFlds.Split(cstSplitChar);
        
        //过滤出没有定义的属性列表
        for (int i = 0; i < sAry.Length; i++)
        {
            if (!m_hFlds.ContainsKey(sAry[i]))
            {
                if (sFld != "")
                    sFld += ",";
                sFld += sAry[i];
            }
        }
        if (sFld != "")
        {
            SetErr(10101, CESEnum_ErrType.ProgramErr, sFld);
            return false;
        }
        // Key numbers start at 1. Each listed field's AkId then holds this number, so a field that
        // belongs to two keys keeps the later one.
        m_iAkNum++;
        m_hAks.Add(m_iAkNum, sFlds);
        m_hAkErrCode.Add(m_iAkNum, errCode);

        //组关系
        for (int i = 0; i < sAry.Length; i++)
        {
            m_hFlds[sAry[i]].AkId = m_iAkNum;
        }
        return true;
    }

    //添加新记录
    public int AddNewRecord( int num=1)
    {
        // Appends num empty values to every field and returns the index of the last new row. With
        // 3 rows and num 2, rows 3 and 4 are added and 4 is returned.
        foreach (var f in m_hFlds.Values)
        {
            f.AddValues(null, false, num);
        }
        m_iRecordNum += num;
        return m_iRecordNum - 1;
    }
    /// <summary>
    /// 在at记录位置之前或之靠后插入num个新空记录
    /// </summary>
    /// <param name="at">插入点(该位置的以前/后num个记录为新增的空记录)</param>
    /// <param name="before">为true则插入在at之前, 否则之后</param>
    /// <param name="num">插入记录数</param>
    public int InsertNewEmptyRecord(int at, bool before=true, int num=1)
    {
        // at is clamped into the existing rows, and the return value is the index of the first new
        // row. Example: with 5 rows, at 9 and before false, at becomes 4 and 5 is returned. On an
        // empty table the rows are appended and 0 is returned.
        if (at < 0)
            at = 0;
        if (m_iRecordNum == 0)
        {
            AddNewRecord(num);
            return 0;
        }
        if (at >= m_iRecordNum)
            at = m_iRecordNum - 1;
        int idx = before ? at : at + 1;

        foreach (var f in m_hFlds.Values)
        {
            f.InsertValues(at, null, before, num);
        }

        m_iRecordNum += num;
        return idx;
    }

    /// <summary>
    /// 删除从at开始的连续num个记录
    /// </summary>
    /// <param name="at"></param>
    /// <param name="num"></param>
    public void RemoveRecord(int at, int num=1)
    {
        // An out-of-range at is moved to the last row, and num is capped at the row count. After
        // each field removes its values, m_iRecordNum falls by that capped num.
        if (m_iRecordNum == 0)
            return;
        if (at < 0)
            at = 0;
        if (at > m_iRecordNum - 1)
            at = m_iRecordNum - 1;
        if (num > m_iRecordNum) num = m_iRecordNum;
        foreach (var f in m_hFlds.Values)
        {
            f.RemoveValues(at, num);
        }
        m_iRecordNum -= num;
    }

	#region SetFilter, AddValue2Filter, SetFldValue, ClearFilter, ClearValues
    /// <summary>
    /// Throws ESProgException naming the field and table when the name is not defined. SetFilter,
    /// AddValue2Filter and CheckFldLen run it before indexing m_hFlds.
    /// </summary>
    void _CheckFldDefined(String fldName)
    {
        if (!m_hFlds.ContainsKey(fldName))
            throw new ESProgException(string.Format("Field '{0}' not defined in table '{1}'", fldName, this.TableName));
    }
    /// <summary>
    /// Returns the field's text for row i. An undefined field throws from _TryGetValue.
    /// </summary>
    public String GetFldText(String fldName, int i = 0)
	{
        String s = fldName.ToLower();
        return _TryGetValue(s).Text(i);
	}
	public T GetFldValue<T>(string fldName, int i = 0, bool oldValue= false)
	{
        string s = fldName.ToLower();
        BOFld f = _TryGetValue(s);
		// Reads the current value, or the old value when oldValue is set. A non-null value already
		// of type T is returned as it is. An enum T goes through Int64, so a stored 2 becomes the
		// member numbered 2. Other targets go through Convert.ChangeType, so a stored 3.0 read as
		// int gives 3.
		object oValue = f.Value(i, oldValue);
		// For a null value, a datetime field yields 1899-12-30 instead of null, so T must be
		// DateTime or object or the cast throws. Other types give default(T), such as 0 for int or
		// null for string.
		if (oValue == null)
		{
			//当返回的数据是DateTime时，在常规系统中，后续代码通产loaddata过程需要检查v是否为有效的DateTime，应使用重载方法 GetFldValue(string fldName, int i = 0)，它对无效值返回缺省值，数据库交互保证字段值是有效的，实体类把日期field定义为nullable，当用本方法来取值时，不会返回数据库的缺省语义值
			if (f.DataType == CLDBCommon.ESDataTypes.ES_DATETIME)
			{
				oValue = new DateTime(1899, 12, 30);//返回有效的DateTime1899-12-30
				return (T)oValue;
			}
			else return default(T);
		}
		else
			return oValue is T t ? t : typeof(T).IsEnum ? (T)Enum.ToObject(typeof(T), Convert.ToInt64(oValue)) : (T)Convert.ChangeType(oValue, typeof(T));
	}


    /// <summary>
    /// Untyped read that SetFldValue uses to capture a row's old value.
    /// </summary>
    private object GetFldValue(String fldName, int i = 0, bool oldValue = false)
    {
        string s = fldName.ToLower();
        return _TryGetValue(s).Value(i, oldValue);
    }
    public string GetFldSource(String fldName, int i=0)
    {
        string s = fldName.ToLower();
        BOFld f = _TryGetValue(s);
        // Source holds what SetFldBlob stored, such as a blob's file path. A null source comes
        // back as an empty string.
        return f.Source(i) == null ? "" : f.Source(i).ToString();
    }

    //设置筛选条件
    public void SetFilter(String fldName, object v, string op = "=", object v1 = null, bool plainText = false)
    {
        // The filter is kept on the field and read later by GetWherePartByFilter. That method
        // knows like, not like, relike, between, in, not in, is null, is not null and empty. Any
        // other op, such as ">=", is placed verbatim between the column and the parameter.
        string bfAtt = fldName.ToLower();
        _CheckFldDefined(bfAtt);
        m_hFlds[bfAtt].SetFilter(v, op, v1, plainText);
    }
    public void SetFilterNullOrEmpty(String fldName)
    {
        string bfAtt = fldName.ToLower();
        _CheckFldDefined(bfAtt);
        // The op "empty" becomes "(col is null or col='')" and needs no value.
        m_hFlds[bfAtt].SetFilter("", "empty", null, false);
    }
    public void SetFilterIn(String fldName, string values, bool notIn = false, char splitChar = ',')
    {
        if (string.IsNullOrEmpty(values) & notIn) return; //in 空串 没有错，表示总是失败，但是not in 空串，将导致永远成功，容易引发错误，不允许

        // When notIn is false, a null list is treated as empty text, which becomes one item.
        // Example: "1,2,3" on an int field sets op "in" with 1 and then adds 2 and 3, giving "col
        // in (?,?,?)". A single "5" uses "=" instead, or "<>" with notIn.
        if (values == null) values = "";
        string bfAtt = fldName.ToLower();
        string op = notIn ? "not in" : "in";
        BOFld bf = _TryGetValue(bfAtt);
        string[] strs = values.Split(splitChar);
        if (strs.Length == 1) op = notIn ? "<>" : "=";
        bf.SetFilter(_str2Value(strs[0], bf.DataType), op);
        for (int i = 1; i < strs.Length; i++)
        {
            bf.AddValue2Filter(_str2Value(strs[i], bf.DataType));
        }
    }
    /// <summary>
    /// Turns one list item into the field's type. An item that does not parse as int, decimal or
    /// DateTime becomes null, and the parses use the current culture. Other types keep the text.
    /// </summary>
    object _str2Value(string sv, CLDBCommon.ESDataTypes dt)
    {
        object value = null;
        switch (dt)
        {
            case CLDBCommon.ESDataTypes.ES_VARCHAR:
                value = sv;
                break;
            case CLDBCommon.ESDataTypes.ES_INT:
                {
                    int n = 0;
                    if (int.TryParse(sv, out n))
                        value = n;
                    break;
                }
            case CLDBCommon.ESDataTypes.ES_DECIMAL:
                {
                    decimal n = 0;
                    if (decimal.TryParse(sv, out n))
                        value = n;
                    break;
                }
            case CLDBCommon.ESDataTypes.ES_DATETIME:
                {
                    DateTime dtm = new DateTime();
                    if (DateTime.TryParse(sv, out dtm))
                        value = dtm;
                    break;
                }
            default:
                value = sv;
                break;
        }
        return value;
    }


    /// <summary>
    /// Adds one more value to the filter already set on the field. GetWherePartByFilter joins the
    /// values with or for like, relike and plain operators, with and for not like, and as a list
    /// for in and not in.
    /// </summary>
    public void AddValue2Filter(String fldName, object v)
    {
        string bfAtt = fldName.ToLower();
        _CheckFldDefined(bfAtt);
        m_hFlds[bfAtt].AddValue2Filter(v);
    }

    //为便于程序代码进行增删改写操作, 不指定索引(或index=0) 默认操作当前记录
    public void SetFldValue(String fldName, object v, int index = 0, bool fromDB = false, object source = null,Enum_FldValueState valueState = Enum_FldValueState.normal, bool checkValueType = true, bool checkValueLength = false, bool getOldV = true)
	{
		// When getOldV is set and index is in range, the row's stored old value becomes the old
		// value. Otherwise the old value is v for values from the database and null for anything
		// else. With getOldV false the old value stays null.
		object oldV = null;
		if (getOldV)
		{
            if (index >= 0 && index <= RecordNum)
                oldV = GetFldValue(fldName, index, true); //当前记录指针处的值作为原值
            else
                oldV = fromDB ? v : null; 
        }

        SetFldValue(fldName, v, oldV, index, source, valueState, checkValueType, checkValueLength);
	}

    /// <summary>
    /// Only datetime fields are accepted. The stored value is the DBMS's current-time function
    /// text, marked plainText; _SetCol reads that flag through IsPlainText and passes the value on
    /// as text instead of as a date.
    /// </summary>
    public void SetFldValueCurrentTime(String fldName, int index)
    {
        string f = fldName.ToLower();
        BOFld bf = _TryGetValue(f);
        if (bf.DataType != CLDBCommon.ESDataTypes.ES_DATETIME)
            throw new ESUserInputException((int)ErrCode.is_not_date,  TableNameDisp + "." + bf.FldNameDisp);
        SetFldValue(fldName, SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, dba.DBMSType), index, false, null, Enum_FldValueState.plainText);
    }

	public void SetFldValue(String fldName, object v, object oldV, int index = 0, object source = null, Enum_FldValueState valueState = Enum_FldValueState.normal, bool checkValueType = true, bool checkValueLength = false)
	{ 
        string f = fldName.ToLower();
        BOFld bf = _TryGetValue(f);
		// The length check runs only with checkValueLength, and only on varchar fields whose Len
		// is above 0. A longer value throws string_too_long with the table and field display
		// names, the length and the value.
		if (checkValueLength)
		{
			if (bf.DataType == CLDBCommon.ESDataTypes.ES_VARCHAR && bf.Len > 0)
			{
				int iFldLen = bf.Len;
                if (v != null && v.ToString().Length > bf.Len)
					throw new ESUserInputException((int)ErrCode.string_too_long,  this.TableNameDisp + "." + bf.FldNameDisp, iFldLen.ToString(), v.ToString()   );
			}
		}

		// Writing past the end grows the table. With 2 rows and index 4, AddNewRecord(3) adds rows
		// 2, 3 and 4 before row 4 is set.
		if (index >= m_iRecordNum)
			this.AddNewRecord(index - (m_iRecordNum - 1));

		bf.SetValue(v, oldV, index, source, valueState, checkValueType);
	}

    public void SetFldBlob(String fldName, string source, int index = 0)
    {
        string f = fldName.ToLower();
        // Only blob fields are accepted. The value becomes an empty string, and the file path or
        // content goes into the field's source, which _SetBlobCol reads when the row is saved.
        if (_TryGetValue(f).DataType != CLDBCommon.ESDataTypes.ES_BLOB)
            throw new ESProgException(String.Format("Field '{0}' in table '{1}' is not a blob, cannot use 'SetFldBlob'", fldName, this.TableName));
        SetFldValue(f, "", index, false, source);
    }

    //获得字段串描述
    //asAlias: 默认为false
    //fldPrefix: 
    //generatedViewPk: 使用在数据库中视图的主键
	public String FldNames( EnumFldPrefix fldPrefix = EnumFldPrefix.none, bool asAlias = false, bool useFldExpr = false, 
        bool excludeReadOnly = false, bool pkOnly = false, string flds = "", bool dispNameAsAlias= false
        , bool abstractOnly = false, bool includeNoRead = false, bool addBracket=false, bool excludeIdentity=false
        , bool showWithAsterisk=true)
	{
        // With flds, the listed fields are written in the given order, an undefined one throws,
        // and the exclusion flags are ignored. With flds empty, all fields are written except
        // those the flags exclude, and NoRead fields appear only with includeNoRead. Example:
        // prefix tableAlias "t", field Code with alias CodeA and asAlias true give "t.Code as "
        // plus the bracketed alias.
        StringBuilder ss = new StringBuilder();
        bool first = true;
        string sPrefix = "";
        switch (fldPrefix)
        {
            case EnumFldPrefix.tableName:
                sPrefix = this.TableName + ".";
                break;
            case EnumFldPrefix.viewName:
                sPrefix = this.ViewName + ".";
                break;
            case EnumFldPrefix.tableAlias:
                sPrefix = this.TableAlias + ".";
                break;
        }
        string fldExp = "";
		if (flds!="")
		{ 
			BOFld f ;
			string[] keyItems = flds.ToLower().Split(cstSplitChar);
			for (int j = 0; j < keyItems.Length; j++)
			{
				f =_TryGetValue(keyItems[j]);

                if (j > 0) ss.Append(",");
                // A masked field is written as the literal '******' under its name, alias or
                // display name, so the column's value is not selected.
                if (showWithAsterisk && f.Asterisk)
                {
                    fldExp = f.FldName;
                    if (asAlias && f.FldAlias != string.Empty)
                    {
                        fldExp = dispNameAsAlias ? f.FldNameDisp : f.FldAlias;
                    }
                    ss.Append(string.Format("'{0}' as {1}", "******", SqlHelper.AddSquareBrackets(fldExp, dba.DBMSType)));
                    continue;
                }
                fldExp = sPrefix + (addBracket ? SqlHelper.AddSquareBrackets(f.FldName, dba.DBMSType) : f.FldName);
                // A field expression that differs from the field name replaces the column, and the
                // prefix and brackets are then not applied.
                if (useFldExpr && f.FldExpr != f.FldName)
                {
                    ss.Append(f.FldExpr);
                }
                else
                {
                    ss.Append(fldExp);
                }
                if (asAlias && f.FldAlias != string.Empty)
                {
                    ss.Append(" as " + SqlHelper.AddSquareBrackets(dispNameAsAlias ? f.FldNameDisp : f.FldAlias, dba.DBMSType));
                }
			}
		}
		else
		{
			foreach (BOFld f in m_hFlds.Values)
			{
                if (excludeReadOnly && f.ReadOnly) continue;
                if (pkOnly && !f.IsPk) continue;
                if (abstractOnly && !f.IsAbstractFld) continue;
                if (!includeNoRead && f.NoRead) continue;
                if (excludeIdentity && f.IsIdentity) continue;
                if (!first) ss.Append(",");

                if (showWithAsterisk && f.Asterisk)
                {
                    fldExp = f.FldName;
                    if (asAlias && f.FldAlias != string.Empty)
                    {
                        fldExp = dispNameAsAlias ? f.FldNameDisp : f.FldAlias;
                    }
                    ss.Append(string.Format("'{0}' as {1}", "******", SqlHelper.AddSquareBrackets(fldExp, dba.DBMSType)));
                    first = false;
                    continue;
                }

                fldExp = sPrefix + (addBracket?SqlHelper.AddSquareBrackets(f.FldName, dba.DBMSType):f.FldName);
                // Here the expression is compared through _pureFldName, not compared directly as
                // in the flds branch.
                if (useFldExpr && DBHelper._pureFldName(f.FldExpr, dba.DBMSType) != f.FldName)
                {
                    ss.Append(f.FldExpr);
                }
                else
                {
                    ss.Append(fldExp);
                }
                if (asAlias && f.FldAlias != string.Empty)
                {
                    ss.Append(" as " + SqlHelper.AddSquareBrackets(dispNameAsAlias?f.FldNameDisp:f.FldAlias, dba.DBMSType));
                }
                first = false;
            }
		}
		return ss.ToString();
	}

	public void ClearFilter()
	{
		foreach (BOFld bf in Flds.Values)
			bf.ClearFilter();
	}

	/// <summary>
	/// Keeps the field definitions and the filters; only the values and the row count are cleared.
	/// </summary>
	public void ClearValues()
	{
		foreach (BOFld bf in Flds.Values)
			bf.ClearValues();
		m_iRecordNum=0;
		m_bChanged=false;
	}

	/// <summary>
	/// Clears values and filters together but keeps the field definitions.
	/// </summary>
	public void ClearValuesAndFilter()
	{
        foreach (var kv in m_hFlds)
            { kv.Value.ClearValues(); kv.Value.ClearFilter(); }
		m_iRecordNum=0;
		m_bChanged=false;
	}
	#endregion

	// 将筛选出的记录更新保存到数据库 int index, 
	//flds为空或为所有则更新所有字段
    // checkUnique: 为防止外部新增操作的该代码在较早本地指针取来的maxrow值, 可检查 
	public bool Add2DB( int index=-1, string flds ="", bool checkUnique=true, int useTrans=-1, bool checkStrLen = false, bool generateSysId = true)
	{
		// An empty table counts as success. A single row with index -1 is saved by _AddRecord2DB
		// as row 0.
		if (m_iRecordNum <= 0)
			return true;
		//先开启事务是为兼容数据不引用独立事务回滚机制的数据源
		bool needEndTrans=false; 
		if (m_iRecordNum==1&&index==-1)
			index=0;
		if (index==-1)
		{
			bool succFlag=true;
			//需要更新所有新增行
			string sFlds =flds==""?FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true, false, true, false): flds;

			//如果包含blob列，则不能使用多条 insert 语句一次性插入
			bool containsBlobs = false;
			// Any blob column sends every row through _AddRecord2DB. Names that are not fields are
			// ignored by this scan.
			foreach (var s in sFlds.ToLower().Split(cstSplitChar))
			{
				BOFld f;
                if (Flds.TryGetValue(s, out f) && f.DataType == CLDBCommon.ESDataTypes.ES_BLOB)
				{
					containsBlobs = true;
					break;
				}
			}
			if (containsBlobs)
			{
				for (int i=0; i<m_iRecordNum; i++)
				{
					// Because of &&, rows after the first failure are not tried.
					succFlag = succFlag && _AddRecord2DB(i, flds, checkUnique, useTrans);
				}
			}
			else
			{
				CLDBCommon.cESParams cols = new CLDBCommon.cESParams(), blobCols = new CLDBCommon.cESParams();
				bool hasNotNullBlob = false;
				try
				{
					// Rows that fail CheckUnique are left out and make the result false, while the
					// other rows are still inserted. Each row's values are appended to the same
					// cols. _MarkSaved runs for a row as soon as its values are gathered, before
					// the single InsertTable call.
					for (int i=0; i<m_iRecordNum; i++)
					{
						// The uniqueness check here is made against record i.
						if (checkUnique && !CheckUnique(i))
						{
							succFlag = false;
							continue;
						}

                        if (!_GatherValueIntoParams(sFlds, ref cols, ref blobCols, ref hasNotNullBlob, i, EnumValueType.useValue, generateSysId:generateSysId, checkStrLen:checkStrLen))
                            return false;
						_MarkSaved(i);
					}

					// The transaction starts only after all values are gathered. A non-zero
					// InsertTable result records the accessor's error and returns false. EndTrans
					// in finally runs with the flag that BeginTrans set.
					BeginTrans(ref needEndTrans);
					int ret;
					if (useTrans != -1)
						ret = m_oDba.InsertTable(TableName, cols, m_sDb, "", useTrans);
					else
                        ret = m_oDba.InsertTable(TableName, cols, m_sDb, "");
					if (ret != 0)
					{
						SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
						return false;
					}

                    CommitTrans(ref needEndTrans);
				}
				catch (ESUserInputException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					throw e;
				}
				finally
				{
					EndTrans(needEndTrans);
				}
			}
			return succFlag;
		}
		else
			return _AddRecord2DB(index, flds, checkUnique, useTrans);
	}
    //单次处理; flds 可以有副作用, 为空则全部更新, 否则只更新指定的字段集合, 用于数据同步时有些字段不需要更新的场合
    protected bool _AddRecord2DB( int index = 0, string flds ="", bool checkUnique = true, int useTrans=-1)
    {
        // Saves one row in this order: uniqueness check, gathering values with system ids and
        // update time filled in, insert, then blobs. Any exception is recorded with SetErr and
        // false is returned.
        bool bNeedEndTrans = false;
        try
        {
            if (checkUnique && !CheckUnique(index))
                return false;
            CLDBCommon.cESParams cols = new CLDBCommon.cESParams(), blobCols = new CLDBCommon.cESParams();
            string sFlds =flds==""? FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true, false, true, false) : flds;
            bool bHasBlobs = false;
            if (!_GatherValueIntoParams(sFlds, ref cols, ref blobCols, ref bHasBlobs, index, EnumValueType.useValue))
                return false;

            BeginTrans(ref bNeedEndTrans);

			int ret;
			if (useTrans != -1)
				ret = m_oDba.InsertTable(this.TableName, cols, this.Db, "", useTrans);
			else
				ret = m_oDba.InsertTable(TableName, cols, m_sDb);
			if (ret != 0)
				throw new ESDBException(m_oDba.errDescription);

            // Blob columns are written after the insert with SetBlob, which finds the new row by
            // its primary key values. The key must therefore already be set in the row; the
            // gathering step provides it for system ids.
            if (bHasBlobs && blobCols.count > 0)
            {
                CLDBCommon.cESParams whereParas = new CLDBCommon.cESParams();
                GetWherePartByPk(ref whereParas, EnumFldPrefix.none, false, index);
                //将blob字段更新到刚插入的记录中。使用此方式, ES_Log, ES_CODE(script如果大于25KB的话), ES_CODE表的record_List等不再需要单独的huge型表
                m_oDba.SetBlob(TableName, blobCols, whereParas, Db, "", 0);
            }
            CommitTrans(ref bNeedEndTrans);
            _MarkSaved(index);
            return true;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(bNeedEndTrans);
        }
    }

	public bool Update2DB( int index=-1, string keyFlds ="", string flds="")
	{
		// With index -1, rows are updated until the first failure, because && stops the later
		// calls. The result is true only if all succeed.
		bool bFlag=true;
		if (index==-1)
		{
			for (int i=0; i<m_iRecordNum; i++)
				bFlag = bFlag && _UpdateRecord2DB(i, keyFlds, flds);
		}
		else
			bFlag = _UpdateRecord2DB(index, keyFlds, flds);
		return bFlag;
	}

    /// <summary>
    /// 使用When 为筛选条件来更新
    /// Filter里不要设置字段 IsNull / IsNullOrEmpty
    /// </summary>
    /// <param name="flds"></param>
    public bool UpdateByFilter(string flds="", int useTrans=-1)
    {
        // Here the condition travels only in the parameters collected with callByUpdateByFilter
        // set; the WHERE text that GetWherePartByFilter returns is not used. is null and is not
        // null filters add no parameter, so nothing of them reaches UpdateTable.
        bool bStartTrans = false;
        try
        {
            CLDBCommon.cESParams whereParas = new CLDBCommon.cESParams();
            GetWherePartByFilter(ref whereParas, EnumFldPrefix.none, true);

            if (whereParas == null)
                return false;

            string sFlds = flds =="" ? FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true):flds;

            CLDBCommon.cESParams cols = new CLDBCommon.cESParams();
            CLDBCommon.cESParams blobCols = new CLDBCommon.cESParams();

            bool hasNotNullBlob = false;
            // Values are taken from row 0 only.
            if (!_GatherValueIntoParams(sFlds, ref cols, ref blobCols, ref hasNotNullBlob, 0))
                return false;

            BeginTrans(ref bStartTrans);

            // Blob columns are written before the other columns, with the same condition.
            if (blobCols.count > 0)
            {
                if (!m_oDba.SetBlob(TableName, blobCols, whereParas, "", "", 0))
                {
                    throw new ESDBException(m_oDba.errDescription);
                }
            }
            int ret;
            if (useTrans != -1)
            {               
                ret = m_oDba.UpdateTable(TableName, cols, whereParas, Db, "", useTrans);
            }
            else
            {
                ret = m_oDba.UpdateTable(TableName, cols, whereParas, Db, "", 1);                
            }
            if (ret != 0)
                throw new ESDBException(m_oDba.errDescription);

            return CommitTrans(ref bStartTrans);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(bStartTrans);
        }
    }
    private bool _UpdateRecord2DB(int index = 0, string keyFlds = "", string flds="")
    {
        //主键 候选键 其他字段(可能是固定, 不需要依标记修改 )

        string keyWhat = keyFlds == "" ? this.PkFlds : keyFlds;

        // Keys default to PkFlds and are matched on their old values, so a row whose key field was
        // changed is still found by its stored key. A key name that is not a field makes the
        // gathering return null, and the method then returns false.
        bool needEndTrans = false;
        try
        {
            CLDBCommon.cESParams whereParas = new CLDBCommon.cESParams();
            if (keyWhat != "")
            {
                whereParas =_GatherValueIntoParams(keyWhat, EnumValueType.useOldValue, index);
            }
            if (whereParas == null)
            {
                return false;
            }

            string sFlds = flds=="" ? FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true): flds;
            CLDBCommon.cESParams cols = new CLDBCommon.cESParams();
            CLDBCommon.cESParams blobCols = new CLDBCommon.cESParams();
            bool hasNotNullBlob = false;
            if (!_GatherValueIntoParams(sFlds, ref cols, ref blobCols, ref hasNotNullBlob, index))
                return false;

            BeginTrans(ref needEndTrans);
            // Blob columns are written first. The other columns are written only when there are
            // any, and both steps run in one transaction.
            if (blobCols.count > 0)
            {
                //内部会跳过空列, 使用whereParas内部会将主键的值也更新了(如guid), 会影响后面的更新操作
                if (!m_oDba.SetBlob(TableName, blobCols, whereParas, "", "", 0))
                {
                    throw new ESDBException(m_oDba.errDescription);
                }
            }
            if (cols.count > 0)
            {
                if (m_oDba.UpdateTable(TableName, cols, whereParas, Db, "", 1) != 0)
                    throw new ESDBException(m_oDba.errDescription);
            }

            CommitTrans(ref needEndTrans);
            _MarkSaved(index);
            return true;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(needEndTrans);
        }
    }

	public bool GetOne(string getFlds="", bool commitQueryOrNot=false)
	{
        // Reads at most one row that matches the filters from the view into row 0, replacing any
        // rows held. An empty result still returns true with RecordNum 0, so callers should test
        // RecordNum. When m_oDba.inQryBatch is set, the recordset is not read.
        m_bExisting = false;
		IESRecordset recordSet= null;
		try
		{
			bool bFlag=true;
			CLDBCommon.cESParams parasRef;
			string Where="";
            parasRef = new CLDBCommon.cESParams();
			Where=GetWherePartByFilter(ref parasRef);
			
            // The default columns exclude NoRead fields and are bracketed. The 1 is passed where
            // GetRs passes topN.
            string sSql = SqlHelper.MakeSql(getFlds =="" ? FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, true) : getFlds,this.ViewSpec,Where,"",false,false,1,0, m_oDba.DBMSType);
			if (commitQueryOrNot)
				recordSet=dba.CommitQuery(sSql, parasRef, "", false, true);
			else
				recordSet = m_oDba.ExecQuery(sSql, parasRef);
			if (!m_oDba.inQryBatch)
				bFlag = _GetFirstRecordFromRs(recordSet);
			recordSet.Dispose();
			m_bChanged=false;
			return bFlag;
		}
		catch (Exception e)
		{
			SetErr(e);
			return false;
		}
		finally
		{
			if (recordSet!=null)
			recordSet.Dispose();
		}
	}

	/// <summary>
	/// Pages the filtered rows of ViewName through SqlHelper.GetOnePage, which receives pageNo,
	/// pageCount and totalRecordCount by reference. On any exception the error is recorded and null
	/// is returned.
	/// </summary>
	public IESRecordset GetRsOnePage(int pageSize, ref int pageNo, ref int pageCount, ref int totalRecordCount, string select = "", string orderBy = "", bool distinct=false)
	{
		try
		{
            CLDBCommon.cESParams parasRef = new CLDBCommon.cESParams();
            var where = GetWherePartByFilter(ref parasRef);

            string sSelect = select;
			if (select == "")
				sSelect = FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, true);
            return SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref pageCount, ref totalRecordCount, sSelect, ViewName, where, orderBy, parasRef, st.dbMajorVersion, distinct);
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }

	public IESRecordset GetRs(bool distinct=false, string select="", string orderBy = "", int topN = 0, bool asAlias=false, bool useFldExpr = false, bool commitQueryOrNot=false)
	{
		try
		{
            IESRecordset recordSet;
			CLDBCommon.cESParams parasRef = new CLDBCommon.cESParams();
			string where = "";
			where=GetWherePartByFilter(ref parasRef);
			// select goes to FldNames as its flds list, so it must name defined fields; otherwise
			// FldNames throws and null is returned. Aliases use display names when asAlias is set.
			// The caller owns the returned recordset.
			string sSql = SqlHelper.MakeSql(FldNames(EnumFldPrefix.none	
                , asAlias, useFldExpr	
				, flds: select, dispNameAsAlias: true, addBracket: true), ViewSpec, where, orderBy, false,distinct,topN, 0, m_oDba.DBMSType);
			if (commitQueryOrNot)
				recordSet=dba.CommitQuery(sSql, parasRef, "", false, true);
			else
				recordSet = m_oDba.ExecQuery(sSql, parasRef);
            return recordSet;
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }

	public bool GetList(bool distinct = false, string select = "", string orderBy = "", bool append = false, int topN = 0
        , bool commitQueryOrNot = false)
	{
        IESRecordset recordSet = null;
        try
        {
            bool bFlag = true;
            // orderBy falls back to DftOrderFlds. Loaded rows replace the held rows unless append
            // is set, and the recordset is closed and disposed here.
            string odbs = string.IsNullOrEmpty(orderBy) ? DftOrderFlds : orderBy;

            recordSet = GetRs(distinct, select, odbs, topN, commitQueryOrNot: commitQueryOrNot);
            if (recordSet == null) return false;
            if (!m_oDba.inQryBatch)
                bFlag = GetListFromRs(recordSet, append);

            recordSet.Close();
            m_bChanged = false;
            return bFlag;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            if (recordSet != null)
                recordSet.Dispose();
        }
	}

    private string _CheckSelfRela(bool byFilter = true, int index = 0)
    {
        CLDBCommon.cESParams parasRef = new CLDBCommon.cESParams();
        if (byFilter)
            GetWherePartByFilter(ref parasRef, EnumFldPrefix.tableName);
        else GetWherePartByPk(ref parasRef, EnumFldPrefix.tableName, false, index);
  
        return "";
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="byFilter">false则matchWhat值参数设置为当前li_Current至li_Pos的主键值；
    /// true则以当前of__filter构造matchWhat值参数</param>
    /// <returns></returns>
    public bool Delete(bool byFilter = true, int index = 0, int useTrans = -1)
	{
        IESRecordset recordSet = null;
        bool bNeedEndTrans = false;
        try
        {
            string sWhat = "";
            CLDBCommon.cESParams delParas = new CLDBCommon.cESParams();
            // The condition comes from the filters, or, with byFilter false, from the primary key
            // of row index. Its columns are prefixed by the table name.
            if (byFilter)
                sWhat = GetWherePartByFilter(ref delParas, EnumFldPrefix.tableName);
            else
            {
                sWhat = GetWherePartByPk(ref delParas, EnumFldPrefix.tableName, false, index);
            }

            // With self-references, the table is joined to itself as son, on son.fk = table.pk for
            // every pair, plus the delete condition. Any row found means other rows still point at
            // rows being deleted; their abstracts are listed in the error and nothing is deleted.
            // Example: parent_id with selfFk id gives "son.parent_id=T.id and (condition)".
            if (m_lSelfRela.Count > 0)
            {
                string sSQL = "", scols = "", sf, sp, fwhat = "", sMutext = "";
                int iPrompt = 0;
                for (int i = 0; i < m_lSelfRela.Count; i++)
                {
                    sf = m_lSelfRela[i].Fk;
                    sp = m_lSelfRela[i].Pk;
                    iPrompt = m_lSelfRela[i].Prompt;
                    if (i > 0)
                    {
                        scols += ",";
                        fwhat += " and ";
                    }
                    scols += "son." + sf + " as " + m_hFlds[sf].FldNameDisp;
                    fwhat += "son." + sf + "=" + this.m_sTableName + "." + sp;
                }

                if (sWhat != "")
                    fwhat += " and (" + sWhat + ")";

                sSQL = SqlHelper.MakeSql(scols, this.TableSpec + " as son," + TableSpec, fwhat, "", false, false, 0, 0, CLDBCommon.DBMSTypes.MSSql);
                recordSet = m_oDba.ExecQuery(sSQL, delParas);
                while (!recordSet.eof)
                {
                    if (sMutext != "")
                        sMutext += "\r\n";
                    sMutext += DBHelper.RecAbstract(recordSet, 0);
                    recordSet.MoveNext();
                }
                recordSet.Close();
                if (sMutext != "")
                {
                    // The prompt code comes from the last self-reference in the list; 0 falls back
                    // to cannot_delete_selfref_exists.
                    if (iPrompt == 0)
                        iPrompt = (int)ErrCode.cannot_delete_selfref_exists;
                    SetErr(iPrompt, CESEnum_ErrType.Customed, sMutext);
                    return false;
                }
            }

            BeginTrans(ref bNeedEndTrans);
            string sSql = "";
            // An Undefined accessor uses "delete from" with the condition as built. When
            // FdsDbmsType is Oracle, Access or KingBase, "delete from" is used and the table-name
            // prefix is stripped from the condition. Otherwise the delete goes through _FromPart,
            // with MSSql naming the bracketed table before from, and InsertData2_d_ receives the
            // same source and condition before the delete runs.
            if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.Undefined)
            {
                sSql = "delete from " + TableName;
            }
            else if (DBHelper.IsOracle( FdsDbmsType) || DBHelper.IsACCESS(FdsDbmsType))
            {
                sSql = "delete from " + TableName;
                sWhat = sWhat.Replace((TableName + "."), "");
            }
            else if (FdsDbmsType == DBMSTypes.KingBase)
            {
                sSql = "delete from " + TableName;
                sWhat = sWhat.Replace((TableName + "."), "");
            }
            else
            {
                if (m_oDba.DBMSType == DBMSTypes.MSSql)
                    sSql = "delete " + SqlHelper.AddSquareBrackets(TableName, m_oDba.DBMSType) + " from " + this._FromPart(false, true);
                else
                    sSql = "delete from " + this._FromPart(false, true);

                DBHelper.InsertData2_d_(m_oDba, st, Db, TableName, _FromPart(false, true), sWhat, delParas);
            }

            if (!string.IsNullOrEmpty(sWhat))
                sSql += " where " + sWhat;

            if (useTrans != -1)
                m_oDba.ExecSql(ref sSql, delParas, "", false, useTrans);
            else
                m_oDba.ExecSql(ref sSql, delParas, "", false, 1);

            // Only a delete by primary key also removes the row from memory, and only after the
            // commit succeeds.
            bool rel = CommitTrans(ref bNeedEndTrans);
            if (rel && !byFilter)
                RemoveRecord(index, 1);
            return rel;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            if (recordSet != null) recordSet.Dispose();
            EndTrans(bNeedEndTrans);
        }
    }

	/// <summary>
	/// 将记录串连接起来
	/// </summary>
	/// <param name="fldName">字段名</param>
    /// <param name="ps">逗号隔开的记录序号, 为空则取所有记录</param>
    /// <param name="splitChar">分隔符</param>
	public string LinkFldValue(String fldName, string ps="", string splitChar=",")
	{
        // Joins one field's text over all rows, or over the rows listed in ps, using splitChar.
        // Rows A, B and C with ps empty give "A,B,C", and an empty table gives "".
        if (RecordNum == 0) return "";
        string sRet = "";
        if (ps == "")
        {
            for (int i = 0; i < m_iRecordNum; i++)
            {
                if (i > 0) sRet += splitChar; //逗号
                sRet += GetFldText(fldName, i);
            }
        }
        else
        {
            int[] pi = Pubfunc.ToIntArray(ps);
            for (int i = 0; i < pi.Length; i++)
            {
                if (i > 0) sRet += splitChar; //逗号
                sRet += GetFldText(fldName, pi[i]);
            }
        }
		return sRet;
	}
  
        public bool Create(bool dropIfExists= false, int useTrans = -1)
        {
            bool needEndTrans = false;
        try
        {
            // A table without fields is refused. When Drop is requested, it runs after BeginTrans,
            // and if it fails the method returns false.
            if (this.m_hFlds.Count == 0)
                throw new ESProgException("No fields definded in " + this.TableName);
        
    
                string sSql = "";
                BeginTrans(ref needEndTrans);
                if (dropIfExists)            
                    if (!Drop(useTrans))
    
                        return false;
                bool isTemp = false;
                // The SQL differs by DBMS. Undefined uses create table if not exists. Other
                // non-MSSql types do the same, except that a name beginning with ## after brackets
                // are removed makes a temporary table that keeps its rows on commit. MSSql creates
                // the table only when object_id finds none.
                if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.Undefined)
                {
                    sSql = string.Format("create table if not exists {0}", TableName);
                }
                else if (m_oDba.DBMSType != CLDBCommon.DBMSTypes.MSSql)
                {
                    isTemp = SqlHelper.RemoveBrackets(TableName, m_oDba.DBMSType).StartsWith("##");
                    if (isTemp)
                        sSql = string.Format("create temporary table if not exists {0}", SqlHelper.AddSquareBrackets(TableName, dba.DBMSType));
                    else
                        sSql = string.Format("create table if not exists {0}", TableName);
                }
                else
                {
                    sSql = string.Format("if object_id(N'{0}',N'U') is null create table {0}", SqlHelper.AddSquareBrackets(this.TableName, dba.DBMSType));
                }
    
                sSql += "(";

                bool first = true;
                foreach (BOFld f in m_hFlds.Values)
                {
                    if (!first) sSql += ",";
                    // MySql varchar columns without their own collation get utf8_general_ci. The
                    // type is InnerType when given, otherwise DBHelper.InnerType built from data
                    // type, length, decimals and identity. Key and identity columns are not null
                    // and the others null, and an identity column under Undefined gets default
                    // ('AUTOINCREMENT').
                    var Collate = string.IsNullOrEmpty(f.Collate) && m_oDba.DBMSType == DBMSTypes.MySql && f.DataType == CLDBCommon.ESDataTypes.ES_VARCHAR ?
                        " collate utf8_general_ci " : f.Collate;
                    sSql += SqlHelper.AddSquareBrackets(f.FldName, m_oDba.DBMSType) + " " + (string.IsNullOrEmpty(f.InnerType) ? DBHelper.InnerType(m_oDba.DBMSType, f.DataType, f.Len, f.Dec, f.IsIdentity) : f.InnerType)
                        + (string.IsNullOrEmpty(Collate) ? "" : (" " + Collate))
                        + ((f.IsPk || f.IsIdentity) ? " not null" : " null"
                            ) //pk默认为not null , 允许空的主键可能出现问题
                        + (f.IsIdentity && m_oDba.DBMSType == DBMSTypes.Undefined ? " default ('AUTOINCREMENT')" : ""); 
                    if (first) first = false;
                }
                // The primary key clause lists m_sPk as stored, lowercased and unbracketed.
                if (!string.IsNullOrEmpty(m_sPk))
                    sSql += string.Format(",primary key({0})", m_sPk);
                sSql += ")";
                if (isTemp) sSql += " on commit preserve rows";

                CLDBCommon.cESParams parasRef = new CLDBCommon.cESParams();
                if (useTrans != -1)
                    m_oDba.ExecSql(ref sSql, null, "", false, useTrans);
                else
                    m_oDba.ExecSql(ref sSql, null, "", false, 1);
                bool rel = CommitTrans(ref needEndTrans);
                if (!rel)
                    this.SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
                return rel;
            }
            catch (Exception e)
            {
                // Exceptions are recorded with the "BOTable.Create: " prefix and the method
                // returns false.
                SetErr("BOTable.Create: " + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(needEndTrans);
            }
        }


	public bool Drop(int useTrans = -1)
	{
        bool needEndTrans = false;
        try
        {
            string sSql = "";

            // There is no catch, so exceptions reach the caller, while EndTrans still runs. MSSql
            // names starting with # are looked up in tempdb, other MSSql tables are checked
            // through object_id, and the remaining types use drop table if exists.
            if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.Undefined)
            {
                sSql = string.Format("drop table if exists {0}", this.TableName);
            }
            else if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.SQLite || m_oDba.DBMSType == CLDBCommon.DBMSTypes.ORACLE
                || m_oDba.DBMSType == CLDBCommon.DBMSTypes.MySql)
            {
                sSql = string.Format("drop table if exists {0}", SqlHelper.AddSquareBrackets(TableName, dba.DBMSType));
            }
            else
            {
                if (TableName.StartsWith("#"))
                    sSql = string.Format("if exists (select * from tempdb.dbo.sysobjects where id = object_id(N'tempdb..{0}')) drop table {0}", this.TableName);
                else
                    sSql = string.Format("if object_id(N'{0}',N'U') is not null drop table {0}", SqlHelper.AddSquareBrackets(TableName, dba.DBMSType));
            }

            var parasRef= new CLDBCommon.cESParams();
            BeginTrans(ref needEndTrans);
            if (useTrans != -1)
                m_oDba.ExecSql(ref sSql, parasRef, "", false, useTrans);
            else
                m_oDba.ExecSql(ref sSql, parasRef, "", false, 1);
            bool rel = CommitTrans(ref needEndTrans);
            if (!rel)
                this.SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
            return rel;
        }
        finally
        {
            EndTrans(needEndTrans);
        }
    }

	/// <summary>
    /// 该方法在ACCESS数据库下未调试完成
	/// </summary>
	/// <param name="idxName"></param>
	/// <param name="idxFlds"></param>
	/// <param name="isUnique"></param>
	/// <param name="clustered"></param>
	/// <returns></returns>
	public bool CreateIndex(string idxName, string idxFlds, bool isUnique=false, bool clustered = false)
	{
		bool needEndTrans=false;
		try
		{
			string sSql="";
			// Exceptions reach the caller. Undefined creates the index only when it is missing and
			// ignores isUnique and clustered. SQLite, MySql and ORACLE honour isUnique only.
			if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.Undefined)
			{
                sSql = string.Format("create index if not exists {0} on {1} ({2})", idxName, TableName, idxFlds);
			}
			else if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.SQLite || m_oDba.DBMSType == CLDBCommon.DBMSTypes.MySql
				|| m_oDba.DBMSType == CLDBCommon.DBMSTypes.ORACLE)
			{
				sSql = string.Format("create {0} index {1} on {2} ({3})", isUnique?"unique":"", idxName, TableName, idxFlds);
			}
			else
			{
				// Other databases use MSSql-style syntax with "on primary".
				sSql=string.Format("create {0} {1} index {2} on {3} ({4}) on primary",
					isUnique?"unique":"", clustered?"clustered":"", idxName, TableName, idxFlds);
			}

            var parasRef = new CLDBCommon.cESParams();
            BeginTrans(ref needEndTrans);
            m_oDba.ExecSql(ref sSql, parasRef, "", false, 1);
			var rel = CommitTrans(ref needEndTrans);
            if (!rel)
                this.SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
			return rel;
		}
		finally
		{
			EndTrans(needEndTrans);
		}
	}

    void _SetBlobCol(ref CLDBCommon.cESParams blobCols, ref bool hasNotNullBlob, string name, string value, bool isFile = true, bool isNull=false)
    {
        try
        {
            // Entries are appended after those already in blobCols. In file mode, a non-empty
            // value must be an existing file or an exception is thrown, and an empty value adds a
            // null blob. In string mode the text is added together with isNull. hasNotNullBlob
            // turns true only for real content, and any error is rethrown with the "Error in
            // _SetBlobCol: " prefix.
            int index = blobCols.count;
            if (isFile)
            {
                if (value != "")
                {
                    if (File.Exists(value))
                    {
                        blobCols.SetBlob(index, name, value);
                        hasNotNullBlob = true;
                    }
                    else
                    {
                        throw new Exception(string.Format("The file {0} does not exist.", value));
                    }
                }
                else
                {
                    blobCols.SetBlob(index, name, "", true);
                }
            }
            else
            {
                blobCols.SetBlobStr(index, name, value, isNull);
                if (!isNull)
                    hasNotNullBlob = true;
            }
        }
        catch (Exception e)
        {
            throw new Exception("Error in _SetBlobCol: " + e.Message);
        }
    }

    void _SetBlobCol(ref CLDBCommon.cESParams blobCols, ref bool hasNotNullBlob, BOFld f, int index)
    {
        // Non-blob fields are skipped. The blob comes from the field's source for the row, so that
        // source must not be null when the row is saved.
        if (f.DataType != CLDBCommon.ESDataTypes.ES_BLOB)
            return;
        string value = f.Source(index).ToString();
        this._SetBlobCol(ref blobCols, ref hasNotNullBlob, f.FldName, value, f.BlobIsFile, f.IsNull(index));
    }

    void _SetCol(ref CLDBCommon.cESParams cols, string name, object v
        , CLDBCommon.ESDataTypes dataType
        , bool isNull = false, string op = null, bool plainText = false, int cIndex=-1)
    {
        DBHelper.SetColObject(ref cols, name, v, dataType, isNull, op, plainText, cIndex);
    }

    void _SetCol(ref CLDBCommon.cESParams cols, BOFld f, EnumValueType compareWith = EnumValueType.useValue, int index = 0, int cIndex = -1
        , bool checkStrLen=false)
    {
        // Picks the current value, the old value, or the filter's first value with its operator.
        // Current and old values always use "=".
        object v = "";
        string op = "=";
        switch (compareWith)
        {
            case EnumValueType.useValue:
                v = f.Value(index, false);
                break;
            case EnumValueType.useOldValue:
                v = f.Value(index, true);
                break;
            case EnumValueType.useFilter:
                v = f.Filter.val1;
                op = f.Filter.op;
                break;
        }
        if (compareWith == EnumValueType.useValue && f.DataType == CLDBCommon.ESDataTypes.ES_VARCHAR
            && !f.IsHierarchyid //orclient 中, "" 不能给中序hierarchyid赋值, 否则报错 ORA-13351: 层次 ID 为空值, 和其他DBMS一样为Null
            && v == null)
            v = string.Empty;

        // For current values, a null varchar (hierarchyid aside) has already become an empty
        // string above, so it counts as null only when the field marks the row null. plainText is
        // taken from the row only for current values.
        bool isNull = compareWith == EnumValueType.useValue ? f.IsNull(index) || v == null : (v == null);
        bool plainText = compareWith == EnumValueType.useValue ? f.IsPlainText(index) : false;

        // With checkStrLen, a varchar value longer than a positive Len throws. Len 10 and an
        // 11-character value raise the resource 35633 message with the display name, the value and
        // the length.
        if (checkStrLen && !isNull)
            if (f.DataType == CLDBCommon.ESDataTypes.ES_VARCHAR && f.Len > 0)
                if (v.ToString().Length > f.Len)
                    throw new ESUserInputException(string.Format(ResourceExternal.LoadResString(35633, "[{0}] 的值 \"{1}\" 超出了长度 \"{2}\", 请检查值是否正确, 或者增加字段数据类型的长度。")
                        , f.FldNameDisp, v.ToString(), f.Len));

        // The parameter gets the bracketed field name.
        string fldName = f.FldName;
        fldName = SqlHelper.AddSquareBrackets(fldName, dba.DBMSType);

        _SetCol(ref cols, fldName, v, f.DataType, isNull, op, plainText, cIndex);
    }

    /// <summary>
    /// Unlike the overload above, this uses the bare field name and passes no null flag or
    /// operator. _CheckUnique uses it for the new values.
    /// </summary>
    void _SetColWithValue(ref CLDBCommon.cESParams cols, BOFld f, int index=0, bool oldValue=false)
    {
        object v = f.Value(index, oldValue);
        _SetCol(ref cols, f.FldName, v, f.DataType);
    }

    void _SetColWithFilter(ref CLDBCommon.cESParams cols, BOFld f)
    {
        _SetCol(ref cols, f.FldName, f.Filter.val1, f.DataType);
    }

    //改用自定义比较方法，在两者都为NULL的情况下为相等，默认按字符串比较
    private bool _FldsChanged(string flds, int index = 0)
    {
        // Compares each listed field's current and old values after turning null into "", and
        // returns true at the first difference; empty flds gives false. Equals also compares
        // types, so int 5 against text "5" counts as changed, while null against "" does not.
        if (flds == "") return false;
        bool bRet = false;
        string[] sAry = flds.ToLower().Split(',');
        for (int i = 0; i < sAry.Length; i++)
        {
            BOFld f = Flds[sAry[i]];
            var v1 = f.Value(index);
            var v0 = f.Value(index, true);
            if (v1 == null) v1 = "";
            if (v0 == null) v0 = "";
            if (!v1.Equals(v0))
            {
                bRet = true;
                break;
            }
        }
        return bRet;
    }

    internal bool _CheckUnique(string flds, int index = 0, bool checkInView = false/*存在原记录且前后值一致则跳过，在合并视图中检查？*/, int errCode=0)
    {
        // Unchanged keys skip the query. A read-only key field ends the check with true unless
        // checkInView is set.
        CLDBCommon.cESParams parasRef = new CLDBCommon.cESParams();
        IESRecordset recordSet = null;
        try
        {
            //ReadOnly 属性为真的字段不检查
            if (!_FldsChanged(flds, index)) return true;
            string[] sAry = flds.ToLower().Split(cstSplitChar);
            string sShow = "", sWhere = "", sNotOldEqual = "", sSql = "";
            BOFld f;
            for (int i = 0; i < sAry.Length; i++)
            {
                if (i > 0)
                {
                    sShow += ", "; //showwhat
                    sWhere += " and "; //where
                }
                f = Flds[sAry[i]];
                if (f.ReadOnly && !checkInView) return true;
                // New values fill the "field=?" conditions and the displayed text, such as
                // "Code=A02".
                _SetColWithValue(ref parasRef, f, index);
                sWhere += f.FldName + "=?";
                sShow += f.FldNameDisp + "=" + f.Text(index);
            }

            // The row's own stored record is excluded by its old values. A key changed from A01 to
            // A02 gives "code=? and not (code=?)" with A02 and A01. A new row with no old value
            // gives "not (code is null)". Old-value parameters get a random suffix so their names
            // differ from the new-value ones.
            for (int i = 0; i < sAry.Length; i++)
            {
                if (i > 0) sNotOldEqual += " and ";
                //跳过与原记录相同值大小相同的，因为可能是重复 UpdateToDatabase
                f = Flds[sAry[i]];
                if (f.Value(index, true) == null)
                {
                    sNotOldEqual += f.FldName + " is null";
                }
                else
                {
                    _SetCol(ref parasRef, f.FldName + "_" + Pubfunc.RandomNo(), f.Value(index, true), f.DataType);
                    sNotOldEqual += f.FldName + "=?";
                }
            }
            //非新增时的情况，如果在修改前后值相等的，则跳过
            sSql = SqlHelper.MakeSql(sAry[0], checkInView ? this.ViewSpec : this.TableSpec, sWhere + " and not (" + sNotOldEqual + ")", "", false, false, 0, 0, CLDBCommon.DBMSTypes.MSSql);
            recordSet = m_oDba.ExecQuery(sSql, parasRef);
            // Any row found is a duplicate. The error uses errCode, or duplicate_key when errCode
            // is 0, together with the displayed values.
            if (!recordSet.eof)
            {
                SetErr(errCode == 0 ? (int)ErrCode.duplicate_key : errCode, CESEnum_ErrType.Customed, sShow);
                return false;
            }
            return true;
        }
        catch (Exception e1)
        {
            SetErr(e1);
            return false;
        }
        finally
        {
            if (recordSet != null)
                recordSet.Dispose();
        }
    }
    /// <summary>
    /// 当前的值是否违反本表中的候选键
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public bool CheckUnique(int index = 0, bool checkInView = false)
    {
        // Checks the primary key in the table first, then each alternate key with its own error
        // code and checkInView, stopping at the first violation.
        bool bFlag = true;
        //主键
        if (PkFlds != "")
            bFlag = _CheckUnique(PkFlds, index, false, 0);
        if (!bFlag) return false;
        if (AkNum > 0)
        {
            int errCode =0;
            foreach (int key in Aks.Keys)
            {
                errCode = 0;
                if (m_hAkErrCode.ContainsKey(key))
                    errCode = m_hAkErrCode[key];
                bFlag = _CheckUnique(Aks[key], index, checkInView, errCode);
                if (!bFlag)
                    break;
            }
        }
        return bFlag;
    }

	/// <summary>
	/// Refreshes every field's entry at index and clears Changed. The save methods call it for each
	/// saved row.
	/// </summary>
	public void _MarkSaved(int index=0)
	{
        foreach (BOFld f in m_hFlds.Values)
            f.Refresh(index);
        m_bChanged = false;
	}

    /// <summary>
    /// 将字段值收集到参数集合中
    /// </summary>
    private CLDBCommon.cESParams _GatherValueIntoParams(string flds, EnumValueType valueType = EnumValueType.useFilter, int index = 0)
	{
		// Collects the non-blob fields as parameters using valueType. An undefined field records
		// fld_not_defined and returns null, which callers treat as failure.
		CLDBCommon.cESParams cols = new CLDBCommon.cESParams();
        BOFld f;
        foreach (String s in flds.ToLower().Split(cstSplitChar))
		{
			if (!Flds.TryGetValue(s, out f))
			{
                SetErr(new ESProgException((int)ErrCode.fld_not_defined, new string[] { s }));
				return null;
			}
			if (f.DataType == CLDBCommon.ESDataTypes.ES_BLOB)
				continue;
			_SetCol(ref cols, f, valueType, index);
		}
		return cols;
	}

    //在此检查赋值处的长度，目的是解决blob字段不存在的问题
    private bool _GatherValueIntoParams(string flds, ref CLDBCommon.cESParams cols, ref CLDBCommon.cESParams blobCols, ref bool hasNotNullBlob, int index = 0, EnumValueType valueType = EnumValueType.useValue, bool generateSysId = true, bool checkStrLen = false)
    {
        // Fills cols and blobCols for row index from the listed fields, and returns false with
        // fld_not_defined on an unknown name. Non-blob columns get consecutive column indexes from
        // 0 in listed order; blob fields go to blobCols.
        string[] keyItems = flds.ToLower().Split(cstSplitChar);
        BOFld f;
        bool bHuSetUpdateTimeManually = false;
        int colAppendIndex = -1;
        foreach (var kv in keyItems)
        {
            if (!Flds.TryGetValue(kv, out f))
            {
                SetErr(new ESProgException((int)ErrCode.fld_not_defined, new string[] { kv }));
                return false;
            }
            // Identity fields are skipped. On a known DBMS, an empty updtime field is neither
            // gathered nor given a system id here; it is filled at the end.
            if (f.IsIdentity)
                continue; //用数据库的 identity 机制产生值

            //主键为not null的要求，但主键又不能由用户录入，而是由service.sysid产生,在此加载时产生，防止引用此值的其他表的引用完整性问题
            if (m_oDba.DBMSType != CLDBCommon.DBMSTypes.Undefined && f.FldName.ToLower() == "updtime" && f.Value(index) == null)
            {
                //等待其他字段都正确设置后再刷新
                bHuSetUpdateTimeManually = true;
            }
            else
            {
                // _IsCharSysId decides the test: text ids count as unset when null or empty, and
                // numeric ids when null or 0.
                if (generateSysId && f.SysIdName != CESEnum_SysId.none)
                {
                    var refV = f.Value(index);
                    if (_IsCharSysId(f.SysIdName))
                    {
                        if (refV == null || (string)refV == "")
                            f.SetValue(DBHelper.GetSysId_s(m_oDba, f.SysIdName), index, false, null, Enum_FldValueState.normal);
                    }
                    else if (refV == null || (int)refV == 0)
                        f.SetValue(DBHelper.GetSysId(m_oDba, f.SysIdName), index, false, null, Enum_FldValueState.normal);
                }
                if (f.DataType == CLDBCommon.ESDataTypes.ES_BLOB)
                    _SetBlobCol(ref blobCols, ref hasNotNullBlob, f, index);
                else
                {
                    colAppendIndex++;
                    _SetCol(ref cols, f, valueType, index, colAppendIndex, checkStrLen);
                }
            }
        }
        // When the table has updtime on a known DBMS, it is handled last so that its time follows
        // all other columns. A value the caller listed and set is kept; otherwise it is set to the
        // current-time function and appended. Example: flds "code,name" gives code as column 0,
        // name as 1 and updtime as 2, even though updtime was not listed.
        if (m_oDba.DBMSType != CLDBCommon.DBMSTypes.Undefined && Flds.TryGetValue("updtime", out f))
        {
            //如果Gather的列中包含有updtime，则表示是从导入过程来的，不需要重新刷新
            if (Pubfunc.f_itemExists("updtime", flds.ToLower(), ",") && !bHuSetUpdateTimeManually)
                return true;
            //等待索有其他列设置完后再刷新，防止出现列值变化了但是还保持旧的updtime的情况
            SetFldValueCurrentTime("updtime", index);
            _SetCol(ref cols, f, valueType, index, colAppendIndex + 1);
        }
        return true;
    }

    /// <summary>
    /// 产生主键定位语句, index和useOldValue属性作用下, 相当于产生{this.TableName}_WhereByPk()
    /// </summary>
    /// <param name="whereParas"></param>
    /// <param name="fldPrefix"></param>
    /// <param name="useTableAlias"></param>
    /// <param name="index"></param>
    /// <param name="useViewName"></param>
    /// <param name="useOldValue"></param>
    /// <returns></returns>
    public string GetWherePartByPk(ref CLDBCommon.cESParams whereParas
        , EnumFldPrefix fldPrefix = EnumFldPrefix.none
        , bool useTableAlias = false, int index = -1, bool useViewName=false, bool useOldValue=false)
    {
        // With no rows the condition is "1=2", which matches nothing. Otherwise index -1 covers
        // every row: each row's key fields are joined by and inside parentheses, and rows are
        // joined by or. For key id, two rows and table prefix T this gives "((T.id=?) or
        // (T.id=?))", with one parameter per key field per row.
        if (m_iRecordNum == 0)
            return "1=2";
        string sRet = "";
        string sPrefix="";
        int startIndex = 0;
        int endIndex = m_iRecordNum;
        switch (fldPrefix)
        {
            case EnumFldPrefix.tableName:
                sPrefix = m_sTableName + ".";
                break;
            case EnumFldPrefix.viewName:
                sPrefix = m_sViewName + ".";
                break;
            case EnumFldPrefix.tableAlias:
                sPrefix = m_sTableAlias + ".";
                break;
        }

        if (index != -1)
        {
            startIndex = index;
            endIndex = index + 1;
        }

        string scols = "";
        for (int i = startIndex; i < endIndex; i++)
        {
            if (i > startIndex)
                sRet += " or ";
            scols = "";
            foreach (BOFld bf in m_hFlds.Values)
                if (bf.IsPk)
                {
                    if (scols != "")
                        scols += " and ";
                    scols += sPrefix + bf.FldName + "=?";
                    // Parameters use current values unless useOldValue is set.
                    _SetCol(ref whereParas, bf, useOldValue?EnumValueType.useOldValue:EnumValueType.useValue, i);
                }
            sRet += "(" + scols + ")";
        }

        //大于一条记录 或 小于等于一条记录但大于0 才需要加上后面的(), 等于0的话没有有效条件，应该直接返回不能有()去检查
        if (!string.IsNullOrEmpty(sRet))
            sRet = "(" + sRet + ")";
        return sRet;
    }

    /// <summary>
    /// 产生当前Filter条件的where子句
    /// </summary>
    /// <param name="wheres"></param>
    /// <param name="fldPrefix"></param>
    /// <param name="callByUpdateByFilter"></param>
    /// <returns></returns>
    public string GetWherePartByFilter(ref CLDBCommon.cESParams wheres
        , EnumFldPrefix fldPrefix = EnumFldPrefix.none
        , bool callByUpdateByFilter = false)
    {
        string sRet = "";
        string sTmp = "", sCol = "", sValue = "";
        string sFld = "";
        string where = "";
        //To deal with 2 patterns like a.b.c and [a].[b].[c]
        if (m_sTableName.Replace("]]", "").Split(new string[] { "].[" }, StringSplitOptions.None).Length >= 4)
        {
            fldPrefix = EnumFldPrefix.none;
        }

        foreach (BOFld bf in Flds.Values)
        {
            // Only fields with an operator contribute. Each adds its own parenthesized condition,
            // joined to the others with and.
            if (!string.IsNullOrEmpty(bf.Filter.op))
            {
                switch (fldPrefix)
                {
                    case EnumFldPrefix.tableName:
                        if (SqlHelper.WithBrackets(m_sTableName, dba.DBMSType))
                            where = m_sTableName + "." + bf.FldName;
                        else where = SqlHelper.AddSquareBrackets(m_sTableName, dba.DBMSType) + "." + SqlHelper.AddSquareBrackets(bf.FldName, dba.DBMSType);
                        break;
                    case EnumFldPrefix.viewName:
                        if (SqlHelper.WithBrackets(m_sViewName, dba.DBMSType))
                            where = m_sViewName + "." + bf.FldName;
                        else where = SqlHelper.AddSquareBrackets(m_sViewName, dba.DBMSType) + "." + SqlHelper.AddSquareBrackets(bf.FldName, dba.DBMSType);
                        break;
                    case EnumFldPrefix.tableAlias:
                        if (SqlHelper.WithBrackets(m_sTableAlias, dba.DBMSType))
                            where = m_sTableAlias + "." + bf.FldName;
                        else where = SqlHelper.AddSquareBrackets(m_sTableAlias, dba.DBMSType) + "." + SqlHelper.AddSquareBrackets(bf.FldName, dba.DBMSType);
                        break;
                    default:
                        where = SqlHelper.AddSquareBrackets(bf.FldName, dba.DBMSType);
                        break;
                }

                sCol = where;
                sFld = bf.FldName;
                switch (bf.Filter.op)
                {
                    case "like":
                        sTmp = sCol + " like ? ESCAPE '''' ";
                        sValue = bf.Filter.val1.ToString();
                        // A like value without a leading or trailing % gets both added: abc
                        // becomes %abc%, and an empty value becomes %%.
                        if (sValue.Length == 0 || sValue[0] != '%' && sValue[sValue.Length - 1] != '%')
                            sValue = "%" + sValue + "%";
                        _SetCol(ref wheres, sFld, sValue, bf.DataType, false, "like");
                        // Each extra value adds a parameter and is joined with or.
                        for (int i = 0; i < bf.Filter.vals.Count; i++)
                        {
                            sValue = bf.Filter.vals[i].ToString();
                            if (sValue[0] != '%' && sValue[sValue.Length - 1] != '%')
                                sValue = "%" + sValue + "%";
                            _SetCol(ref wheres, sFld, sValue, bf.DataType, false, "like");
                            sTmp = sTmp + " or " + sCol + " like ? ESCAPE '''' ";
                        }
                        break;
                    // Values are wrapped in % as for like. Extra values are joined with and, so
                    // the row must match none of them.
                    case "not like":
                        sTmp = sCol + " not like ? ESCAPE '''' ";
                        sValue = bf.Filter.val1.ToString();
                        if (sValue[0] != '%' && sValue[sValue.Length - 1] != '%')
                            sValue = "%" + sValue + "%";
                        _SetCol(ref wheres, sFld, sValue, bf.DataType, false, "not like");
                        for (int i = 0; i < bf.Filter.vals.Count; i++)
                        {
                            sValue = bf.Filter.vals[i].ToString();
                            if (sValue[0] != '%' && sValue[sValue.Length - 1] != '%')
                                sValue = "%" + sValue + "%";
                            _SetCol(ref wheres, sFld, sValue, bf.DataType, false, "not like");
                            sTmp = sTmp + " and " + sCol + " not like ? ESCAPE '''' ";
                        }
                        break;
                    // The test is reversed: the parameter must contain the column's value, written
                    // as parameter like '%'+col+'%' on MSSql, with fCONCAT on Oracle and CONCAT
                    // elsewhere. Example: a column holding ab matches the parameter xaby.
                    case "relike":
                        if (dba.DBMSType == CLDBCommon.DBMSTypes.MSSql)
                            sTmp = string.Format("? like '%'+{0}+'%' ESCAPE '''' ", sCol);
                        else if (dba.DBMSType == CLDBCommon.DBMSTypes.ORACLE)
                            sTmp = string.Format("? like fCONCAT('%',{0},'%') ESCAPE '''' ", sCol);
                        else sTmp = string.Format("? like CONCAT('%',{0},'%') ESCAPE '''' ", sCol);
                        sValue = bf.Filter.val1.ToString();
                        _SetCol(ref wheres, sFld, sValue, bf.DataType, false, "relike");

                        for (int i = 0; i < bf.Filter.vals.Count; i++)
                        {
                            sValue = bf.Filter.vals[i].ToString();
                            _SetCol(ref wheres, sFld, sValue, bf.DataType, false, "relike");
                            if (dba.DBMSType == CLDBCommon.DBMSTypes.MSSql)
                                sTmp = sTmp + " or " + string.Format("? like '%'+{0}+'%' ESCAPE '''' ", sCol);
                            else if (dba.DBMSType == CLDBCommon.DBMSTypes.ORACLE)
                                sTmp = sTmp + " or " + string.Format("? like fCONCAT('%',{0},'%') ESCAPE '''' ", sCol);
                            else sTmp = sTmp + " or " + string.Format("? like CONCAT('%',{0},'%') ESCAPE '''' ", sCol);
                        }
                        break;
                    // Both ends are included: col>=val1 and col<=val2.
                    case "between":
                        sTmp = sCol + ">=? and " + sCol + "<=?";
                        _SetCol(ref wheres, sFld, bf.Filter.val1, bf.DataType, false, ">=");
                        _SetCol(ref wheres, sFld, bf.Filter.val2, bf.DataType, false, "<=");
                        break;
                    // For UpdateByFilter, the whole list becomes one plain-text parameter carrying
                    // the op, and the SQL text stays empty. Text values are quoted with doubled
                    // single quotes, so the list "a,b'c" becomes "('a','b''c')". Numbers stay
                    // unquoted.
                    case "not in": case "in":
                        if (callByUpdateByFilter) //使用append模式，在以后的ExecSql动作中，前后各加上()
                        {
                            sTmp = "";
                            sValue = bf.Filter.val1.ToString();
                            for (int i = 0; i < bf.Filter.vals.Count; i++)
                            {
                                Pubfunc.f_appItemToList(bf.Filter.vals[i].ToString(), ref sValue);
                            }
                            if (bf.DataType != ESDataTypes.ES_INT && bf.DataType != ESDataTypes.ES_DECIMAL)
                                sValue = "'" + sValue.Replace("'", "''").Replace(",", "','") + "'";
                            //必须加括号，否则在后面追加的被对方赋值时, in 自动被加括号的感觉就部分缺少, 如 cols =(val = '' and scope= '')的形式出现
                            sValue = "(" + sValue + ")";
                            _SetCol(ref wheres, sFld, sValue, CLDBCommon.ESDataTypes.ES_VARCHAR, false, bf.Filter.op, true); //no param
                        }
                        else //not call by update by filter
                        {
                            // Lists above 1980 values, or above 980 when the DBMS is Undefined,
                            // are also sent as one plain-text list behind a single ?. Shorter
                            // lists get one ? and one parameter per value.
                            if (bf.Filter.vals.Count > 1980 || (dba.DBMSType == CLDBCommon.DBMSTypes.Undefined && bf.Filter.vals.Count > 980))
                            {
                                sTmp = sCol + " " + bf.Filter.op + " (?";
                                sValue = bf.Filter.val1.ToString();
                                for (int i = 0; i < bf.Filter.vals.Count; i++)
                                {
                                    Pubfunc.f_appItemToList(bf.Filter.vals[i].ToString(), ref sValue);
                                }
                                if (bf.DataType != ESDataTypes.ES_INT && bf.DataType != ESDataTypes.ES_DECIMAL)
                                    sValue = "'" + sValue.Replace("'", "''").Replace(",", "','") + "'";
                                sTmp += ")";
                                _SetCol(ref wheres, sFld, sValue, CLDBCommon.ESDataTypes.ES_VARCHAR, false, bf.Filter.op, true); //no param
                            }
                            else
                            {
                                sTmp = sCol + " " + bf.Filter.op + " (?";
                                _SetCol(ref wheres, sFld, bf.Filter.val1, bf.DataType);
                                for (int i = 0; i < bf.Filter.vals.Count; i++)
                                {
                                    sTmp = sTmp + ",?";
                                    _SetCol(ref wheres, sFld, bf.Filter.vals[i], bf.DataType);
                                }
                                sTmp += ")";
                            }
                        }
                        break;
                    // No parameter is added for these.
                    case "is null": case "is not null":
                        sTmp = sCol + " " + bf.Filter.op;
                        break;
                    // The "empty" filter is written as plain text with no "?" marker, so it
                    // takes no parameter; only UpdateByFilter, whose condition is built from the
                    // parameters, gets one, whose op string carries the condition itself.
                    case "empty":
                        sTmp = string.Format("{0} is null or {0}=''", sCol);
                        if (callByUpdateByFilter)
                            _SetCol(ref wheres, sFld, "", bf.DataType, false, "is null or " + sCol + "=''", plainText:true);
                        break;
                    default:
                        // The op is used verbatim, so ">=" gives "col>=?". Extra values are joined
                        // with or.
                        sTmp = sCol + bf.Filter.op + "?";
                        _SetCol(ref wheres, sFld, bf.Filter.val1, bf.DataType, false, bf.Filter.op);
                        for (int i = 0; i < bf.Filter.vals.Count; i++)
                        {
                            sTmp = sTmp + " or " + sCol + bf.Filter.op + "?";
                            _SetCol(ref wheres, sFld, bf.Filter.vals[i], bf.DataType, false, bf.Filter.op, bf.Filter.plainText);
                        }
                        break;
                }

                if (sRet != "")
                    sRet += " and ";
                sRet = sRet + "(" + sTmp + ")";
            }
        }
        return sRet;
    }

    /// <summary>
    /// True as soon as any field has a filter operator.
    /// </summary>
    internal bool HasFilter_()
    {
        bool bRet = false;
        foreach (BOFld bf in Flds.Values)
        {
            if (!string.IsNullOrEmpty(bf.Filter.op))
            {
                bRet = true; break;
            }
        }
        return bRet;
    }

    object _GetFldValueFromRs(BOFld f, IESRecordset rs, bool useFldAlias = false)
    {
        if (rs.get_fieldIsNull(f.ColIndexInRs))
            return null;//在于vs的控件中，不支持DBNull类型值
		object oRet;
        // Values are read by the column index that GetFldColIndexInRs assigned. Decimals come back
        // as double.
        switch (f.DataType)
        {
            case CLDBCommon.ESDataTypes.ES_VARCHAR:
                oRet = rs.get_fieldsText(f.ColIndexInRs);
                break;
            case CLDBCommon.ESDataTypes.ES_INT:
                oRet = rs.get_fieldsInt(f.ColIndexInRs);
                break;
            case CLDBCommon.ESDataTypes.ES_DECIMAL :
                oRet = rs.get_fieldsDouble(f.ColIndexInRs);
                break;
            case CLDBCommon.ESDataTypes.ES_DATETIME:
                oRet = rs.get_fieldsDate(f.ColIndexInRs);
                break;
            case CLDBCommon.ESDataTypes.ES_BLOB:
                bool isNull = false;
                // File blobs are written to a file under m_sSourceFilePath, named by
                // DftBlobFileName or else by field name, timestamp and BlobFileExt. Outside the
                // es_homeinfo and es_sysinfo tables, the path is changed to one not yet used. The
                // field's value is that path, or "" for a null blob. String blobs return their
                // text, or "".
                if (f.BlobIsFile)
                {
                    string sBlobFileSpec = f.DftBlobFileName;
                    if (sBlobFileSpec == "")
                        sBlobFileSpec = f.FldName + "_" + Pubfunc.GetTimestamp() + f.BlobFileExt;
                    sBlobFileSpec = Pubfunc.FileSpec(m_sSourceFilePath, sBlobFileSpec);
                    string newF = "";
                    if (!string.IsNullOrEmpty(TableName) && TableName.ToLower() != "es_homeinfo" && TableName.ToLower() != "es_sysinfo")
                        sBlobFileSpec = Pubfunc.GetPathNotRepeat(sBlobFileSpec, ref newF);
                    rs.ReadBlobToFile(f.ColIndexInRs, sBlobFileSpec, ref isNull);
                    oRet = isNull ? "" : sBlobFileSpec;
                }
                else
                {
                    string sBlobStr = "";
                    rs.ReadBlobToStr(f.ColIndexInRs, ref sBlobStr, ref isNull);
                    oRet = isNull ? "" : sBlobStr;
                }
                break;
            default:
                oRet = rs.get_fieldsText(f.ColIndexInRs);
                break;
        }
        return oRet;
    }

    public bool GetListFromRs(IESRecordset rs, bool append = false, int topN = 0, bool useFldAlias = false)
    {
        // Without append, the held rows are cleared first. An empty recordset returns true with
        // nothing added.
        if (!append)
            this.ClearValues();
        //正确的做法是在调用方判断
        if (rs.eof) return true;

        int iRec = 0;
        object fV;
        var pkIdSet = new HashSet<string>();
        var pkit = "";
        var addit = false;
        // When the table has a primary key whose columns are all in the recordset, rows that
        // repeat a key already read in this call are skipped, so keys 1, 1, 2 load two rows. The
        // set is local, so appended rows are not compared with rows held before.
        addit = this.PkFlds != "" && DBHelper._FldsInRs(rs, PkFlds, dba.DBMSType);
        var continueAdd = false;
        try
        {
            //each field
            DBHelper.GetFldColIndexInRs(rs, Flds);
            // Fields without a column in the recordset get null. topN counts only rows actually
            // added, so skipped duplicates do not count.
            while (!rs.eof)
            {
                if (addit)
                {
                    pkit = DBHelper.RecAbstract(rs, PkFlds, dba.DBMSType, true, ",");
                    continueAdd = !pkIdSet.Add(pkit);
                }
                if (!continueAdd)
                {
                    foreach (BOFld f in Flds.Values)
                    {
                        fV = f.ColIndexInRs < 0 ? null : _GetFldValueFromRs(f, rs);
                        f.AddValues(fV, true, 1);
                    }
                    m_iRecordNum++;
                    
                    iRec++;
                    if (topN > 0 && iRec == topN)
                        break;
                }
                rs.MoveNext();
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }

    /// <summary>
    /// Loads just the first row, replacing the held rows.
    /// </summary>
    private bool _GetFirstRecordFromRs(IESRecordset rs)
    {
        return GetListFromRs(rs, false, 1);
    }

    internal string _FromPart(bool fromView= false, bool withAs = true)
    {
        // Without a database, the bracketed name alone is returned. With one, the full spec is
        // returned, followed by " as " and the bracketed name when withAs is set.
        string sRet = "";
        sRet = fromView ? ViewSpec : TableSpec;
       
        string sByteTable;

        if (fromView)
        {
            sByteTable = SqlHelper.AddSquareBrackets(ViewName, dba.DBMSType);
            if (string.IsNullOrEmpty(Db))
            {
                sRet = sByteTable;
            }
            else
            {
                sRet = this.ViewSpec;
                if (withAs) sRet += " as " + SqlHelper.AddSquareBrackets(ViewName, dba.DBMSType);
            }
        }
        else
        {
            sByteTable = SqlHelper.AddSquareBrackets(TableName, dba.DBMSType);
            if (string.IsNullOrEmpty(Db))
            {
                sRet = sByteTable;
            }
            else
            {
                sRet = this.TableSpec;
                if (withAs) sRet += " as " + SqlHelper.AddSquareBrackets(TableName, dba.DBMSType);
            }
        }
        return sRet;
    }

    /// <summary>
    /// Throws ESProgException naming the field and table instead of returning null, so callers need
    /// no null check.
    /// </summary>
    BOFld _TryGetValue(string fldName)
    {
        BOFld f;
        if (!m_hFlds.TryGetValue(fldName, out f))
            throw new ESProgException(string.Format("Field '{0}' not defined in table '{1}'", fldName, this.TableName));
        return f;
    }

    //必要时检查字段长度(长度为0的暂时不检查)
    internal void CheckColumnLen()
    {
        // Runs only for MSSql, SQLite, ORACLE and MySql. A table in another database is read
        // through a new accessor built from the connection state with db replaced; if no accessor
        // is made, nothing is checked.
        if (m_oDba.DBMSType != DBMSTypes.MSSql && m_oDba.DBMSType != DBMSTypes.SQLite
            && m_oDba.DBMSType != DBMSTypes.ORACLE
            && m_oDba.DBMSType != DBMSTypes.MySql
            ) return;
        try
        {
            IDBAccessor cdba = null;
            if (string.IsNullOrEmpty(this.Db) || m_oDba.db == this.Db)
                cdba = m_oDba;
            else
            {
                CESTypeConnState cs = this.m_oConnState;
                cs.db = Db;
                cdba = DBHelper.CreateDba(cs);
                if (cdba == null) return;
            }
            Dictionary<string, int> fldLen = DBHelper.GetColumnLen(cdba, TableName);
            if (fldLen == null) return;
            // Each database column is matched to a field by name, then by bracketed name. A
            // database length of 0, or one above the declared Len, replaces Len: declared 20 and
            // database 50 give 50, while declared 100 and database 50 keep 100. BOFld.CheckLen
            // then runs with the table name set.
            foreach (string key in fldLen.Keys)
            {
                BOFld f;
                if (m_hFlds.ContainsKey(key))
                    f = m_hFlds[key];
                else if (m_hFlds.ContainsKey(SqlHelper.AddSquareBrackets(key, cdba.DBMSType)))
                {
                    f = m_hFlds[SqlHelper.AddSquareBrackets(key, cdba.DBMSType)];
                }
                else continue;
                if (fldLen[key] == 0 || f.Len < fldLen[key])
                    f.Len = fldLen[key];
                f.TableName = this.TableName;
                f.CheckLen(); //检查默认字段声明长度小于数据库模型中的字段长度，进行数据库模型的长度声明
            }
        }
        catch (Exception e)
        {
            // Errors go through ThrowError with the message only.
            ThrowError(e.Message);
        }
    }

    internal void CheckFldLen(String fldName, object v)
    {
        // Applies the same rule as the checkValueLength test in SetFldValue, but the error names
        // only the field's display name, without the table.
        string f = fldName.ToLower();
        _CheckFldDefined(f);
        BOFld bf = m_hFlds[f];
        if (bf.DataType == CLDBCommon.ESDataTypes.ES_VARCHAR && bf.Len > 0)
        {
            int iFldLen = bf.Len;
            if (v != null && v.ToString().Length > bf.Len)
                throw new ESUserInputException((int)ErrCode.string_too_long,  bf.FldNameDisp, iFldLen.ToString(), v.ToString()   );
        }
    }

}
