/*
 * Holds an in-memory table of field definitions and record values and turns it into SQL statements
 * for several database engines. AddField, AddAk and SetTableName define the schema first. Each
 * field's BOFld object then holds that field's column of values, the old values and a filter, so
 * every record operation has to walk all fields at once to keep the columns the same length. Query
 * methods build WHERE clauses from field filters (GetWherePartByFilter) or from key values
 * (GetWherePartByPk), then fill records through GetListFromRs. Write methods collect values into
 * cESParams and run them in transactions opened with BeginTrans and ended in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;

using CLDBCommon;
using System.Linq.Expressions;

using System.ComponentModel;

using System.Net.NetworkInformation;
using INIFileParser.Model;
using System.Security.Cryptography;

public class BOTable : BaseDBOperator {
    /// <summary>
    /// Separator used for every comma-separated list of field names or values that this class
    /// parses, such as key definitions, PkFlds and SetFilterIn values.
    /// </summary>
    private const char cstSplitChar = ',';
    /// <summary>
    /// Selects which value _SetCol reads from a field: the current value, the old value loaded from
    /// the database (used to find the stored row), or the filter's first value.
    /// </summary>
    private enum EnumValueType {
        useValue,
        useOldValue,
        useFilter
    }
    /// <summary>
    /// Codes count up from cstErrStart, so sysId_not_defined is 10100, fld_not_defined is 10101,
    /// getone_not_found 10102, cannot_delete_selfref_exists 10103, and so on. The literal codes
    /// 10101 and 10103 used below match these members.
    /// </summary>
    private enum ErrCode {
        Undefined = -1,
        sysId_not_defined = cstErrStart,
        fld_not_defined,
        getone_not_found,
        cannot_delete_selfref_exists,
        duplicate_key,
        string_too_long,
        is_not_date
    }
    private const int cstErrStart = 10100;
    /// <summary>
    /// Splits system id kinds into those whose generated ids are strings and those that get integer
    /// ids. _GatherValueIntoParams uses this to choose GetSysId_s or GetSysId and to decide whether
    /// an empty value means "" or 0.
    /// </summary>
    private bool _IsCharSysId(CESEnum_SysId idName) {
        bool result = false;

        switch(idName) {
            case CESEnum_SysId.SysIdTmpId:
            case CESEnum_SysId.SysIdRuleId:
            case CESEnum_SysId.SysIdSesId:
            case CESEnum_SysId.SysIdLogId:
            case CESEnum_SysId.SysIdPiId:
            case CESEnum_SysId.SysIdWiId:
            case CESEnum_SysId.SysIdRcId:
            case CESEnum_SysId.SysIdPicNo:
            case CESEnum_SysId.SysIdLinkNo:
                result = true;
                break;
            default:
                break;
        }
        return result;
    }
    public string TableName {
        get { return m_sTableName; }
    }
    /// <summary>
    /// Builds the qualified table name from bracketed parts. With no database set it is just the
    /// bracketed table, for example [t]. With a database it joins the bracketed database name and
    /// the table using the engine's separator from DBNameSepTName.
    /// </summary>
    public string TableSpec {
        get {
            string tmpDb = m_sDb, tmpT = m_sTableName;
            tmpDb = SqlHelper.AddSquareBrackets(m_sDb, dba.DBMSType);
            tmpT = SqlHelper.AddSquareBrackets(m_sTableName, dba.DBMSType);
            if (m_sDb == null) return tmpT; else return tmpDb + SqlHelper.DBNameSepTName(dba.DBMSType) + tmpT;
        }
    }
    public string ViewName {
        get { return m_sViewName; }
    }
    /// <summary>
    /// Same construction as TableSpec but uses the view name, which SetTableName defaults to the
    /// table name. Reads go through this, so a view can supply extra columns while writes still
    /// target TableName.
    /// </summary>
    public string ViewSpec {
        get {
            string tmpDb = m_sDb, tmpT = m_sViewName;
            tmpDb = SqlHelper.AddSquareBrackets(m_sDb, dba.DBMSType);
            tmpT = SqlHelper.AddSquareBrackets(m_sViewName, dba.DBMSType);
            if (m_sDb == null) return tmpT; else return tmpDb + SqlHelper.DBNameSepTName(dba.DBMSType) + tmpT;
        }
    }
    public string TableAlias {
        get { return m_sTableAlias; }
    }
    public string TableNameDisp {
        get { return m_sTableNameDisp; }
    }
    public Dictionary<string, BOFld> Flds {
        get { return m_hFlds; }
    }
    public string PkFlds {
        get { return m_sPk; }
    }
    public int AkNum {
        get { return m_iAkNum; }
    }
    public Dictionary<int, string> Aks {
        get { return m_hAks; }
    }
    public int RecordNum {
        get { return m_iRecordNum; }
        set { m_iRecordNum = value; }
    }
    public bool Changed {
        get { return m_bChanged; }
    }
    public string Db {
        get { return m_sDb; }
    }
    public string DftOrderFlds {
        get { return m_sDftOrderFlds; }
        set { m_sDftOrderFlds = value; }
    }
    internal string SourceFilePath {
        get { return m_sSourceFilePath; }
        set { m_sSourceFilePath = value; }
    }

    public DBMSTypes FdsDbmsType {
        get => m_iFdsDbmsType;
        set => m_iFdsDbmsType = value;
    }

    /// <summary>
    /// Drops all field, alternate-key and self-relation definitions but not m_sPk, m_iAkNum or
    /// m_hAkErrCode. It is only called from SetTableName.
    /// </summary>
    private void Reset() {
        m_hAks.Clear();
        m_hFlds.Clear();
        m_lSelfRela.Clear();
    }
    /// <summary>
    /// Renders record index as alias=value pairs, or bare values when valueOnly is set. With flds
    /// empty every field is listed in dictionary order. Otherwise only the listed names that exist
    /// are listed, and unknown names are skipped silently. Example: flds "a,b", split ";" gives
    /// "A=1;B=2" when the aliases are A and B.
    /// </summary>
    public string ToString(int index = 0, string flds = "", string split = ",", bool valueOnly = false) {
        string result = "";
        if (flds == "") {
            foreach (BOFld fld in m_hFlds.Values) {
                if (result != "") {
                    result += split;
                }
                if (!valueOnly) result += fld.FldAlias + "=";
                result += fld.Text(index);
            }
        } else {
            string[] fs = flds.ToLower().Split(cstSplitChar);
            BOFld fld;
            for (int i = 0; i < fs.Length; i++) {
                if (m_hFlds.ContainsKey(fs[i])) {
                    fld = m_hFlds[fs[i]];
                    if (result != "") {
                        result += split;
                    }
                    if (!valueOnly) result += fld.FldAlias + "=";
                    result += fld.Text(index);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Display name, alias and view name fall back to the table name when left empty. The database
    /// is only replaced when a non-empty db is given, so an earlier value survives. The field
    /// definitions are cleared, so AddField calls must follow this call.
    /// </summary>
    public void SetTableName(string tableName, string viewName = "", string tableNameDisp = "", string tableAlias = "", string db = "") {
        m_sTableName = tableName;
        m_sTableNameDisp = (tableNameDisp == "") ? tableName : tableNameDisp;
        m_sTableAlias = (tableAlias == "") ? tableName : tableAlias;
        m_sViewName = (viewName == "") ? tableName : viewName;
        if (db != "") m_sDb = db;
        Reset();
    }
    public void AddField(string fldName, ESDataTypes dataType = ESDataTypes.DtTypeNvarChar, string fldNameDisp = "", string fldAlias = "", int strLen = 0, bool isPk = false,
        CESEnum_SysId sysIdName = CESEnum_SysId.none, bool isReadonly = false, string fldExpr = "", string selfFk = "", int selfFkPrompt = 0, bool isAbstractFld = false, bool blobIsFile = true, string dftBlobFileName = "",
        int dec = 0, string innerType = "", string collate = "", bool noRead = false, bool isIdentity = false, bool dftWhenNull = true, bool noDftOfDatetime = true, string blobFileExt = "", bool asterisk = false, bool encrypted = false, bool isHierarchyid = false) {
        // Keys are stored in lower case. All lookups lower-case their input too, and the
        // dictionary also compares without regard to case.
        string tmpfldName = fldName.ToLower();
        // A second definition of the same name is ignored, so the first definition's settings stay
        // in force.
        if (m_hFlds.ContainsKey(tmpfldName)) {
            // field already existed
        } else {
            bool dw = dftWhenNull;
            // With both flags on, datetime fields get no default-when-null behaviour, while other
            // types keep the dftWhenNull value passed in.
            if (dftWhenNull && noDftOfDatetime && dataType == ESDataTypes.DtTypeDateTime) dw = false;
            BOFld fld = new BOFld() {
                FldName = fldName,
                DataType = dataType,
                FldNameDisp = fldNameDisp == "" ? fldName : fldNameDisp,
                FldAlias = fldAlias == "" ? fldName : fldAlias,
                ReadOnly = isReadonly,
                SysIdName = sysIdName,
                IsPk = isPk,
                Len = strLen,
                FldExpr = fldExpr == "" ? fldName : fldExpr,
                IsAbstractFld = isAbstractFld,
                BlobIsFile = blobIsFile,
                DftBlobFileName = dftBlobFileName,
                Dec = dec,
                InnerType = innerType,
                Collate = collate,
                NoRead = noRead,
                IsIdentity = isIdentity,
                UseDefaultWhenNull = dw,
                BlobFileExt = blobFileExt,
                Asterisk = asterisk,
                Encrypted = encrypted,
                IsHierarchyid = isHierarchyid
            };
            m_hFlds.Add(tmpfldName, fld);
            if (isPk) {
                // PkFlds is built in definition order. For example, defining a then b as keys
                // gives "a,b". _CheckUnique and _UpdateRecord2DB later split this string on
                // commas.
                if (m_sPk == "") m_sPk = tmpfldName; else m_sPk = m_sPk + "," + tmpfldName;
            }
            if (selfFk != "") {
                // Records that this field refers back to another field of the same table. Delete
                // uses these pairs to refuse removing rows that other rows still point to, and
                // Prompt becomes the error code of that refusal.
                m_lSelfRela.Add(new _BORela() { Pk = selfFk.ToLower(), Fk = tmpfldName, Prompt = selfFkPrompt });
            }
        }
    }
    /// <summary>
    /// Registers an alternate unique key made of comma-separated fields, and gives it the next
    /// number starting at 1. If any listed field is undefined, nothing is registered, the missing
    /// names are reported with code 10101, and the call returns false. errCode, when not 0,
    /// replaces duplicate_key in CheckUnique's message for this key.
    /// </summary>
    public bool AddAk(string fldsInKey, int errCode = 0) {
        string tmpFldsInKey = fldsInKey.ToLower();
        string[] incFlds = tmpFldsInKey.Split(cstSplitChar);
        string errFlds = "";

        // check if all fields in the key is already defined
        foreach (string f in incFlds) {
            if (!m_hFlds.ContainsKey(f)) {
                if (errFlds != "") errFlds += ",";
                errFlds += f;
            }
        }

        // set error
        if (errFlds != "") {
            SetErr(10101, CESEnum_ErrType.ProgramErr, new string[] { errFlds });
            return false;
        }

        m_iAkNum++;
        m_hAks.Add(m_iAkNum, tmpFldsInKey);
        m_hAkErrCode.Add(m_iAkNum, errCode);

        for (int i = 0; i < incFlds.Length; i++) {
            // Each field remembers only one key id, so a field used in two alternate keys keeps
            // the id of the key added last.
            m_hFlds[incFlds[i]].AkId = m_iAkNum;
        }
        return true;
    }
    /// <summary>
    /// Appends num empty records to every field's value list and returns the index of the last new
    /// record. For example, with 3 records, num 2 gives 5 records and returns 4.
    /// </summary>
    public int AddNewRecord(int num = 1) {
        foreach (BOFld fld in m_hFlds.Values) {
            fld.AddValues(null, false, num);
        }
        m_iRecordNum += num;
        return m_iRecordNum - 1;
    }
    /// <summary>
    /// insert a new empty record in section in values list.
    /// </summary>
    /// <param name="at">插入的位置</param>
    /// <param name="before">要不要插到 at 前面</param>
    /// <param name="num">插入的条数</param>
    /// <returns>返回新插入的第一个记录的索引</returns>
    public int InsertNewEmptyRecord(int at, bool before = true, int num = 1) {
        // Positions are clamped into range. For example, with 5 records, at 9 and before false: at
        // becomes 4, the records go in after it, and 5 is returned. On an empty table the records
        // are simply appended and 0 is returned.
        if (at < 0) at = 0;
        if (m_iRecordNum == 0) {
            AddNewRecord(num);
            return 0;
        } else {
            if (at >= m_iRecordNum) at = m_iRecordNum - 1;
            int result = before ? at : at + 1;
            foreach (BOFld fld in m_hFlds.Values) {
                fld.InsertValues(at, null, before, num);
            }
            m_iRecordNum += num;
            return result;
        }
    }
    /// <summary>
    /// Removes num records starting at at, in every field. at is clamped to an existing index and
    /// num is capped at the record count. Nothing happens on an empty table.
    /// </summary>
    public void RemoveRecord(int at, int num = 1) {
        if (m_iRecordNum == 0) return;
        if (at < 0) at = 0;
        if (at > m_iRecordNum - 1) at = m_iRecordNum - 1;
        if (num > m_iRecordNum) num = m_iRecordNum;

        foreach (BOFld fld in m_hFlds.Values) {
            fld.RemoveValues(at, num);
        }
        m_iRecordNum -= num;
    }

    private void _CheckFldDefined(string fldName) {
        if (!m_hFlds.ContainsKey(fldName)) {
            throw new ESProgException(String.Format("Field '{0}' not defined in table '{1}'", fldName, TableName));
        }
    }
    public string GetFldText(string fldName, int i = 0) {
        string tmpFldName = fldName.ToLower();
        BOFld fld = _TryGetValue(tmpFldName);
        return fld.Text(i);
    }
    /// <summary>
    /// Casts the stored object straight to T, so T must match the stored type. A null datetime
    /// comes back as a fixed DateTime value rather than default(T), and other null values come back
    /// as default(T).
    /// </summary>
    public T GetFldValue<T>(string fldName, int i = 0, bool oldValue = false) {
        string tmpFldName = fldName.ToLower();
        BOFld fld = _TryGetValue(tmpFldName);
        object result = fld.Value(i, oldValue);
        if (result == null) {
            if (fld.DataType == ESDataTypes.DtTypeDateTime) {
                result = new DateTime(1899, 12, 30);
                return (T)result;
            } else {
                return default(T);
            }
        } else {
            return (T)result;
        }
    }
    /// <summary>
    /// Untyped overload used inside the class. SetFldValue uses it to fetch the old value without a
    /// cast.
    /// </summary>
    private object GetFldValue(string fldName, int i = 0, bool oldValue = false) {
        string tmpFldName = fldName.ToLower();
        BOFld fld = _TryGetValue(tmpFldName);
        return fld.Value(i, oldValue);
    }
    /// <summary>
    /// Source is the extra object kept beside a value. SetFldBlob stores the blob's file path or
    /// content there, and _SetBlobCol reads it when saving.
    /// </summary>
    public string GetFldSource(string fldName, int i = 0) {
        string tmpFldName = fldName.ToLower();
        BOFld fld = _TryGetValue(tmpFldName);
        if (fld.Source(i) == null) return "";
        else return fld.Source(i).ToString();
    }
    /// <summary>
    /// Replaces the field's filter. op is written into the SQL between field and placeholder.
    /// GetWherePartByFilter handles a set of ops specially (like, between, in, empty and so on) and
    /// uses any other text as a plain comparison operator.
    /// </summary>
    public void SetFilter(string fldName, object v, string op = "=", object v1 = null, bool plainText = false) {
        string tmpFldName = fldName.ToLower();
        _CheckFldDefined(tmpFldName);
        m_hFlds[tmpFldName].SetFilter(v, op, v1, plainText);
    }
    public void SetFilterNullOrEmpty(string fldName) {
        string tmpFldName = fldName.ToLower();
        _CheckFldDefined(tmpFldName);
        // The "empty" op makes GetWherePartByFilter emit "field is null or field=''".
        m_hFlds[tmpFldName].SetFilter("", "empty", null, false);
    }

    /// <summary>
    /// Turns a delimited string into an in or not in filter. A single value becomes "=" or
    /// "&lt;&gt;" instead. For example, an int field with "1,2,3" sets in with 1 and then adds 2
    /// and 3. An empty values string with notIn leaves the existing filter untouched. With in, an
    /// empty string still filters on one converted value.
    /// </summary>
    public void SetFilterIn(string fldName, string values, bool notIn = false, char splitChar = cstSplitChar) {
        if (string.IsNullOrEmpty(values) && notIn) {
            // no filter
            return;
        }

        if (values == null) {
            values = "";
        }

        string tmpFldName = fldName.ToLower();
        string op = notIn ? "not in" : "in";
        BOFld fld = _TryGetValue(tmpFldName);

        string[] ss = values.Split(splitChar);

        if (ss.Length == 1) {
            op = notIn ? "<>" : "=";
        }
        // The first value goes through SetFilter so that any earlier filter on this field is
        // replaced. The remaining values are only appended.
        fld.SetFilter(_str2Value(ss[0], fld.DataType), op);

        for (int i = 1; i < ss.Length; i++) {
            fld.AddValue2Filter(_str2Value(ss[i], fld.DataType));
        }
    }

    /// <summary>
    /// Parses text by the field's data type. Text that does not parse gives null, which then
    /// becomes a null filter value. The double type is parsed as decimal, and unknown types keep
    /// the raw string.
    /// </summary>
    private object _str2Value(string sv, ESDataTypes dt) {
        // convert string value to object value
        object result = null;
        bool success = false;
        switch(dt) {
            case ESDataTypes.DtTypeNvarChar:
                result = sv;
                break;
            case ESDataTypes.DtTypeInt:
                int iv = 0;
                success = Int32.TryParse(sv, out iv);
                if (success) result = iv;
                break;
            case ESDataTypes.DtTypeDouble:
                decimal dv = 0;
                success = Decimal.TryParse(sv, out dv);
                if (success) result = dv;
                break;
            case ESDataTypes.DtTypeDateTime:
                DateTime dt1 = new DateTime();
                success = DateTime.TryParse(sv, out dt1);
                if (success) result = dt1;
                break;
            default:
                result = sv;
                break;
        }
        return result;
    }

    public void AddValue2Filter(string fldName, object v) {
        string tmpFldName = fldName.ToLower();
        _CheckFldDefined(tmpFldName);
        m_hFlds[tmpFldName].AddValue2Filter(v);
    }
    /// <summary>
    /// When getOldV is set, the old value is kept from the existing record. For an index beyond the
    /// current records, the new value itself counts as old when it comes from the database, and
    /// otherwise there is none. Bulk loads pass getOldV false so that no old value is recorded.
    /// </summary>
    public void SetFldValue(string fldName, object v, int index = 0, bool fromDB = false, object source = null,
            Enum_FldValueState valueState = Enum_FldValueState.normal,
            bool checkValueType = true, bool checkValueLength = false, bool getOldV = true) {
        object oldV = null;
        if (getOldV) { // 一次性载入故意没有设置oldValue
            if (index >= 0 && index < RecordNum) {
                oldV = GetFldValue(fldName, index, true);
            } else {
                oldV = fromDB ? v : null; // 只从数据库中获取新增加的记录，否则认为无旧记录
            }
        }
        
        SetFldValue(fldName, v, oldV, index, source, valueState, checkValueType, checkValueLength);
    }
    /// <summary>
    /// Stores the engine's current-time function text as a plain-text value, so it reaches the SQL
    /// as an expression and not as a quoted literal. Only datetime fields are accepted, and others
    /// raise is_not_date.
    /// </summary>
    public void SetFldValueCurrentTime(string fldName, int index) {
        string tmpFldName = fldName.ToLower();
        BOFld df = _TryGetValue(tmpFldName);
        if (df.DataType != ESDataTypes.DtTypeDateTime) {
            throw new ESUserInputException((int)ErrCode.is_not_date, new string[] { TableNameDisp + "." + df.FldNameDisp });
        }
        SetFldValue(fldName, SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, dba.DBMSType), index, false, null, Enum_FldValueState.plainText);
    }
    /// <summary>
    /// The length check applies only to sized text fields and only when checkValueLength is set.
    /// Writing past the end grows the table. For example, with 2 records, index 4 adds 4-(2-1)=3
    /// records so that index 4 exists.
    /// </summary>
    public void SetFldValue(string fldName, object v, object oldV, int index = 0, object source = null,
        Enum_FldValueState valueState = Enum_FldValueState.normal,
        bool checkValueType = true, bool checkValueLength = false) {
        string tmpFldName = fldName.ToLower();
        BOFld fld = _TryGetValue(tmpFldName);
        if (checkValueLength) {
            if (fld.DataType == ESDataTypes.DtTypeNvarChar && fld.Len > 0) {
                int fLen = fld.Len;
                if (v != null && v.ToString().Length > fld.Len) {
                    throw new ESUserInputException((int)ErrCode.string_too_long, new string[] { TableNameDisp + "." + fld.FldNameDisp, fLen.ToString(), v.ToString() });
                }
            }
        }
        if (index >= m_iRecordNum) {
            AddNewRecord(index - (m_iRecordNum - 1));
        }
        fld.SetValue(v, oldV, index, source, valueState, checkValueType);
    }
    /// <summary>
    /// Saves an empty value and keeps source as the blob's content. For a file blob, source is a
    /// path that must exist at save time, as _SetBlobCol checks.
    /// </summary>
    public void SetFldBlob(string fldName, string source, int index = 0) {
        string tmpFldName = fldName.ToLower();
        BOFld fld = _TryGetValue(tmpFldName);
        if (fld.DataType != ESDataTypes.DtTypeBlob) {
            throw new ESProgException(String.Format("Field '{0}' in table '{1}' is not a blob, cannot use 'SetFldBlob'", fldName, TableName));
        }
        SetFldValue(tmpFldName, "", index, false, source);
    }

    /// <summary>
    /// Builds a comma-separated column list for SQL. When flds is given, the listed fields are used
    /// as asked, and none of the exclusion flags apply. Otherwise every field passes through the
    /// filters. Masked (Asterisk) fields are replaced by a literal '******' under their name or
    /// alias, so their real data is never selected.
    /// </summary>
    public string FldNames(EnumFldPrefix fldPrefix = EnumFldPrefix.none, bool asAlias = false, bool useFldExpr = false, bool excludeReadOnly = false, bool pkOnly = false, string flds = "", bool dispNameAsAlias = false, bool abstractOnly = false, bool includeNoRead = false, bool addBracket = false
        , bool excludeIdentity = false, bool showWithAsterisk = true) {
        System.Text.StringBuilder result = new System.Text.StringBuilder();
        bool first = true;
        string fn = "";
        switch(fldPrefix) {
            case EnumFldPrefix.tableName:
                fn = TableName + ".";
                break;
            case EnumFldPrefix.viewName:
                fn = ViewName + ".";
                break;
            case EnumFldPrefix.tableAlias:
                fn = TableAlias + ".";
                break;
            default:
                break;
        }
        string tmp = "";
        if (flds != "") {
            string[] ss = flds.ToLower().Split(cstSplitChar);
            for (int i = 0; i < ss.Length; i++) {
                BOFld ffld = _TryGetValue(ss[i]);
                if (i > 0) result.Append(",");
                if (showWithAsterisk && ffld.Asterisk) {
                    tmp = ffld.FldName;
                    if (asAlias && ffld.FldAlias != "") tmp = (dispNameAsAlias ? ffld.FldNameDisp : ffld.FldAlias);
                    result.Append(String.Format("'{0}' as {1}", "******", SqlHelper.AddSquareBrackets(tmp, dba.DBMSType)));
                } else {
                    tmp = fn + (addBracket ? SqlHelper.AddSquareBrackets(ffld.FldName, dba.DBMSType) : ffld.FldName);
                    // For explicit field lists, the expression is used whenever it differs from
                    // the field name. The all-fields branch below compares the expression after
                    // stripping it to a pure field name, so a bracketed form of the same name
                    // still counts as the name.
                    if (useFldExpr && ffld.FldExpr != ffld.FldName) result.Append(ffld.FldExpr); else result.Append(tmp);
                    if (asAlias && ffld.FldAlias != "") result.Append(" as " + SqlHelper.AddSquareBrackets(dispNameAsAlias ? ffld.FldNameDisp : ffld.FldAlias, dba.DBMSType));
                }
            }
        } else {
            foreach (BOFld fld in m_hFlds.Values) {
                if (excludeReadOnly && fld.ReadOnly) continue;
                if (pkOnly && !fld.IsPk) continue;
                if (abstractOnly && !fld.IsAbstractFld) continue;
                if (fld.NoRead && !includeNoRead) continue; // noread 字段不能访问，可以增加字段，但不应该read，读出来会出错
                if (excludeIdentity && fld.IsIdentity) continue;
                if (!first) result.Append(",");
                if (showWithAsterisk && fld.Asterisk) {
                    tmp = fld.FldName;
                    if (asAlias && fld.FldAlias != "") tmp = (dispNameAsAlias ? fld.FldNameDisp : fld.FldAlias);
                    result.Append(String.Format("'{0}' as {1}", "******", SqlHelper.AddSquareBrackets(tmp, dba.DBMSType)));
                    first = false;
                } else {
                    tmp = fn + (addBracket ? SqlHelper.AddSquareBrackets(fld.FldName, dba.DBMSType) : fld.FldName);
                    if (useFldExpr && DBHelper._pureFldName(fld.FldExpr, dba.DBMSType) != fld.FldName) result.Append(fld.FldExpr); else result.Append(tmp);
                    if (asAlias && fld.FldAlias != "") result.Append(" as " + SqlHelper.AddSquareBrackets(dispNameAsAlias ? fld.FldNameDisp : fld.FldAlias, dba.DBMSType));
                    first = false;
                }
            }
        }
        return result.ToString();
    }

    public void ClearFilter() {
        foreach (BOFld fld in m_hFlds.Values) {
            fld.ClearFilter();
        }
    }
    /// <summary>
    /// Empties values and resets the record count and Changed, but keeps filters. Use
    /// ClearValuesAndFilter to reset both.
    /// </summary>
    public void ClearValues() {
        foreach (BOFld fld in m_hFlds.Values) {
            fld.ClearValues();
        }
        m_iRecordNum = 0;
        m_bChanged = false;
    }
    public void ClearValuesAndFilter() {
        foreach (KeyValuePair<string, BOFld> fld in m_hFlds) {
            fld.Value.ClearValues();
            fld.Value.ClearFilter();
        }
        m_iRecordNum = 0;
        m_bChanged = false;
    }
    /// <summary>
    /// 添加实例到数据库
    /// </summary>
    /// <param name="index">要添加的实例，未设置时添加全部实例</param>
    /// <param name="flds">逗号分隔的字段名</param>
    /// <param name="checkUnique">是否检查主键唯一性</param>
    public bool Add2DB(int index = -1, string flds = "", bool checkUnique = true, int useTrans = -1
            , bool checkStrLen = false, bool generateSysId = true) {
        bool result = false;
        // An empty table counts as success.
        if (m_iRecordNum <= 0) return true;

        bool localTrans = false;
        // A lone record with no index given is treated as index 0, so it goes through the
        // single-record path with its blob and transaction handling.
        if (m_iRecordNum == 1 && index == -1) { // 只有一条记录，但index==-1, 设置为0，等同有记录，但没有指定插入
            index = 0;

        }

        if (index == -1)
        {
            bool allResult = true;
            // The default list excludes read-only and identity fields but includes no-read fields,
            // since inserts must still supply values the application never reads back.
            string tmpFlds = flds == "" ? FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true, false, true) : flds;
            bool hasBlob = false;
            string[] ss = tmpFlds.ToLower().Split(cstSplitChar);
            BOFld fld;
            foreach (string s in ss) {
                if (Flds.TryGetValue(s, out fld)) {
                    if (fld.DataType == ESDataTypes.DtTypeBlob) {
                        hasBlob = true;
                        break;
                    }
                }
            }
            // Blobs need a second SetBlob call keyed by each row's primary key, so tables with
            // blob fields fall back to one insert per record. Without blobs, all records are
            // gathered into one parameter set and sent with a single InsertTable call.
            if (hasBlob) {
                for (int i = 0; i < m_iRecordNum; i++) {
                    allResult = allResult && _AddRecord2DB(i, flds, checkUnique, useTrans);
                }
            } else {
                cESParams cols = new cESParams();
                cESParams blobCols = new cESParams();
                bool hasNotNullBlob = false;

                try {
                    for (int i = 0; i < m_iRecordNum; i++) {
                        if (checkUnique) {
                            // Records that fail the uniqueness check are left out of the batch and
                            // make the result false, while the other records are still inserted.
                            if (!CheckUnique(i)) {
                                allResult = false;
                                continue;
                            }
                        }
                        if (!_GatherValueIntoParams(tmpFlds, ref cols, ref blobCols, ref hasNotNullBlob, i, EnumValueType.useValue, generateSysId, checkStrLen))
                            return false;

                        // Each record is marked saved as soon as its values are gathered, before
                        // the batch insert runs.
                        _MarkSaved(i);
                    }

                    BeginTrans(ref localTrans);
                    if (useTrans != -1) {
                        m_oDba.InsertTable(TableName, cols, m_sDb, "", useTrans);
                    } else {
                        m_oDba.InsertTable(TableName, cols, m_sDb);
                    }
                    CommitTrans(ref localTrans);

                } catch (ESUserInputException e) {
                    throw e;
                } catch (Exception e) {
                    throw e;
                } finally {
                    EndTrans(localTrans);
                }
            }
            
            result = allResult;
        } else
        {
            result = _AddRecord2DB(index, flds, checkUnique, useTrans);
        }
        return result;
    }
    /// <summary>
    /// Inserts one record inside its own transaction, or inside transaction useTrans when that is
    /// given. The row is inserted first and blobs are attached afterwards. The filter comes from
    /// the record's primary-key values, so blob saving needs primary keys. Errors are stored
    /// through SetErr and give false instead of being thrown.
    /// </summary>
    protected bool _AddRecord2DB(int index = 0, string flds = "", bool checkUnique = true, int useTrans = -1) {
        bool localTrans = false;
        try {
            if (checkUnique) if (!CheckUnique(index)) return false;

            cESParams cols = new cESParams();
            cESParams blobCols = new cESParams();
            string tmp = flds == "" ? FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true, false, true) : flds;
            bool hasNotNullBlob = false;
            if (!_GatherValueIntoParams(tmp, ref cols, ref blobCols, ref hasNotNullBlob, index, EnumValueType.useValue, true, false)) return false;

            BeginTrans(ref localTrans);
            if (useTrans != -1) {
                m_oDba.InsertTable(TableName, cols, m_sDb, "", useTrans);
            } else {
                m_oDba.InsertTable(TableName, cols, m_sDb);
            }

            if (hasNotNullBlob && blobCols.count > 0) {
                cESParams filter = new cESParams();
                string sql = GetWherePartByPk(ref filter, EnumFldPrefix.none, false, index);
                m_oDba.SetBlob(TableName, blobCols, filter, Db);
            }
            CommitTrans(ref localTrans);

            _MarkSaved(index);

            return true;
        } catch (Exception e) {
            SetErr(e);
            return false;
        } finally {
            EndTrans(localTrans);
        }
    }
    /// <summary>
    /// With index -1 it updates every record in order. Because of short-circuit evaluation, the
    /// first failure stops the remaining updates.
    /// </summary>
    public bool Update2DB(int index = -1, string keyFlds = "", string flds = "") {
        bool result = true;
        if (index == -1) {
            for (int i = 0; i < m_iRecordNum; i++) {
                result = result && _UpdateRecord2DB(i, keyFlds, flds);
            }
        } else {
            result = _UpdateRecord2DB(index, keyFlds, flds);
        }
        return result;
    }
    /// <summary>
    /// Updates every row that matches the current filters, using the values of record 0. Passing
    /// true to GetWherePartByFilter writes in and not in lists inline as plain text rather than as
    /// separate parameters.
    /// </summary>
    public bool UpdateByFilter(string flds = "", int useTrans = -1) {
        bool localTrans = false;
        try {
            cESParams filter = new cESParams();
            GetWherePartByFilter(ref filter, EnumFldPrefix.none, true);
            if (filter == null) { return false; }

            string tmp = flds == "" ? FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true, false) : flds;
            cESParams cols = new cESParams();
            cESParams blobCols = new cESParams();
            bool hasNotNullBlob = false;
            if (!_GatherValueIntoParams(tmp, ref cols, ref blobCols, ref hasNotNullBlob, 0, EnumValueType.useValue, true, false)) return false;

            BeginTrans(ref localTrans);
            if (blobCols.count > 0) {
                if (!m_oDba.SetBlob(TableName, blobCols, filter)) {
                    throw new ESDBException(m_oDba.errDescription);
                }
            }
            if (useTrans != -1) {
                m_oDba.UpdateTable(TableName, cols, filter, m_sDb, "", useTrans);
            } else {
                m_oDba.UpdateTable(TableName, cols, filter, m_sDb, "");
            }

            return CommitTrans(ref localTrans);
        } catch (Exception e) {
            SetErr(e);
            return false;
        } finally {
            EndTrans(localTrans);
        }
    }
    /// <summary>
    /// Locates the row by the old values of the key fields (PK by default), so a record whose key
    /// was changed in memory still updates the stored row. Blob columns are written before the
    /// ordinary columns, and the update is skipped when no ordinary column was gathered.
    /// </summary>
    private bool _UpdateRecord2DB(int index = 0, string keyFlds = "", string flds = "") {
        string keys = keyFlds == "" ? PkFlds : keyFlds;
        bool localTrans = false;
        try {
            cESParams pks = new cESParams();
            if (keys != "") pks = _GatherValueIntoParams(keys, EnumValueType.useOldValue, index);
            if (pks == null) {
                return false;
            }

            string tmp = flds == "" ? FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true, false) : flds;
            cESParams cols = new cESParams();
            cESParams blobCols = new cESParams();
            bool hasNotNullBlob = false;
            if (!_GatherValueIntoParams(tmp, ref cols, ref blobCols, ref hasNotNullBlob, index, EnumValueType.useValue, true, false)) return false;

            BeginTrans(ref localTrans);
            if (blobCols.count > 0) {
                if (!m_oDba.SetBlob(TableName, blobCols, pks)) {
                    throw new ESDBException(m_oDba.errDescription);
                }
            }
            if (cols.count > 0) {
                m_oDba.UpdateTable(TableName, cols, pks, m_sDb);
            }
            CommitTrans(ref localTrans);

            _MarkSaved(index);

            return true;
        } catch (Exception e) {
            SetErr(e);
            return false;
        } finally {
            EndTrans(localTrans);
        }
    }
    /// <summary>
    /// Reads at most one row matching the filters, from the view, into record 0. Existing values
    /// are cleared first. While the accessor is in query-batch mode the query is only queued and no
    /// record is read. The existence flag is reset at the start.
    /// </summary>
    public bool GetOne(string getFlds = "", bool commitQueryOrNot = false) {
        m_bExisting = false;

        IESRecordset rs = null;
        try {
            bool result = true;
            cESParams filters;
            string sqlWhere = "";
            filters = new cESParams();
            sqlWhere = GetWherePartByFilter(ref filters);
            // The default select skips no-read fields and brackets names.
            string fs = getFlds == "" ? FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, true) : getFlds;
            string sqlSelect = SqlHelper.MakeSql(fs, ViewSpec, sqlWhere, "", false, false, 1, 0, m_oDba.DBMSType);
            if (commitQueryOrNot)  rs = dba.CommitQuery(sqlSelect, filters);
            else  rs = m_oDba.ExecQuery(sqlSelect, filters);
            if (!m_oDba.inQryBatch) result = _GetFirstRecordFromRs(rs);

            rs.Dispose();
            m_bChanged = false;
            return result;
        } catch (Exception e) {
            SetErr(e);
            return false;
        } finally {
            using (rs) {

            }
        }
    }
    /// <summary>
    /// Returns one page of filtered rows. pageNo, pageCount and totalRecordCount are updated
    /// through ref by SqlHelper.GetOnePage. On error the result is null and SetErr holds the
    /// reason.
    /// </summary>
    public IESRecordset GetRsOnePage(int pageSize, ref int pageNo, ref int pageCount, ref int totalRecordCount, string select = "", string orderBy = "", bool distinct = false) {
        try {
            IESRecordset rs;
            cESParams filters;
            string sqlWhere = "";
            filters = new cESParams();
            sqlWhere = GetWherePartByFilter(ref filters);
            string fs = select;
            if (select == "") fs = FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, true
                , false, true);

            rs = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref pageCount, ref totalRecordCount, fs, ViewName, sqlWhere, orderBy, filters, st.dbMajorVersion, distinct);
            return rs;
        } catch (Exception e) {
            SetErr(e);
            return null;
        }
    }
    /// <summary>
    /// Returns an open recordset of filtered rows from the view and leaves the in-memory records
    /// untouched. The caller disposes it. When select names fields, their display names become the
    /// aliases. On error the result is null.
    /// </summary>
    public IESRecordset GetRs(bool distinct = false, string select = "", string orderBy = "", int topN = 0, bool asAlias = false, bool useFldExpr = false, bool commitQueryOrNot = false) {
        try {
            IESRecordset rs;
            cESParams filters;
            string sqlWhere = "";
            filters = new cESParams();
            sqlWhere = GetWherePartByFilter(ref filters);
            string fs;
            string sqlSelect;
            string tmpSelect = select;

            fs = FldNames(EnumFldPrefix.none, asAlias, useFldExpr, false, false, tmpSelect, true, false, false, true
                , false, true);
            sqlSelect = SqlHelper.MakeSql(fs, ViewSpec, sqlWhere, orderBy, false, distinct, topN, 0, m_oDba.DBMSType);
            if (commitQueryOrNot) rs = dba.CommitQuery(sqlSelect, filters);
            else rs = m_oDba.ExecQuery(sqlSelect, filters);
            return rs;
        } catch (Exception e) {
            SetErr(e);
            return null;
        }
    }
    /// <summary>
    /// Loads all filtered rows into memory, replacing current records unless append is set. When
    /// orderBy is empty, DftOrderFlds gives the order.
    /// </summary>
    public bool GetList(bool distinct = false, string select = "", string orderBy = "", bool append = false, int topN = 0, bool commitQueryOrNot = false) {
        IESRecordset rs = null;
        try {
            bool result = true;
            string realOrderBy = string.IsNullOrEmpty(orderBy) ? DftOrderFlds : orderBy;
            rs = GetRs(distinct, select, realOrderBy, topN, false, false, commitQueryOrNot);
            if (rs == null) return false;
            if (!m_oDba.inQryBatch) result = GetListFromRs(rs, append);
            rs.Close();
            m_bChanged = false;
            return result;
        } catch (Exception e) {
            SetErr(e);
            return false;
        } finally {
            using (rs) {

            }
        }
    }
    private string _CheckSelfRela(bool byFilter = true, int index = 0) {
        string result = "";
        cESParams wheres = new cESParams();
        if (byFilter) {
            result = GetWherePartByFilter(ref wheres, EnumFldPrefix.tableName);
        } else {
            result = GetWherePartByPk(ref wheres, EnumFldPrefix.tableName, false, index);
        }
        return "";
    }

    /// <summary>
    /// Deletes rows matching the filters, or the single record at index by primary key. Rows of
    /// this table that still refer to the rows being deleted through self relations block the
    /// delete. For engines outside the Oracle, Access and PostgreSQL branches, deleted rows are
    /// copied into the d_ table before deletion. Only a successful delete by key also removes that
    /// record from memory.
    /// </summary>
    public bool Delete(bool byFilter = true, int index = 0, int useTrans = -1) {
        IESRecordset rs = null;
        bool localTrans = false;
        try {
            string sqlWhere = "";
            cESParams wheres = new cESParams();
            if (byFilter) {
                sqlWhere = GetWherePartByFilter(ref wheres, EnumFldPrefix.tableName);
            } else {
                sqlWhere = GetWherePartByPk(ref wheres, EnumFldPrefix.tableName, false, index);
            }
            // 检查自引用约束，对于modifier != 1，也由于_CanJoin的原因，当外键是“，但外键指向的字段不是’时，数据库无法约束，需要用程序代码约束
            if (m_lSelfRela.Count > 0) {
                string sqlAbstract;// 弄成列表，现在只能选择一列，字段名称不要用[]，否则会出问题。
                string strSon = "";
                string strParent = "";
                string strCur = "";
                string strUsrp = "";
                string strw = "";
                int errCode = 0;
                for (int i = 0; i < m_lSelfRela.Count; i++) {
                    strCur = m_lSelfRela[i].Fk;
                    strUsrp = m_lSelfRela[i].Pk;
                    errCode = m_lSelfRela[i].Prompt;
                    if (i > 0) {
                        strSon += ",";
                        strw += " and ";
                    }
                    // Each self relation adds a column from the child alias son, named by the
                    // field's display name, and a join condition tying son's foreign key to the
                    // parent's key. For example, parent_id to id gives "son.parent_id=T.id".
                    strSon += "son." + strCur + " as " + m_hFlds[strCur].FldNameDisp;
                    strw += "son." + strCur + "=" + m_sTableName + "." + strUsrp;
                }
                // The delete's own condition is applied to the parent side, so only child rows of
                // the rows about to be deleted are reported.
                if (sqlWhere != "") strw += " and (" + sqlWhere + ")";
                sqlAbstract = SqlHelper.MakeSql(strSon, TableSpec + " as son," + TableSpec, strw);
                rs = m_oDba.ExecQuery(sqlAbstract, wheres);
                string tmp = "";
                while (!rs.eof) {
                    if (tmp != "") tmp += "\r\n";
                    tmp += DBHelper.RecAbstract(rs);      // 自引用列表
                    rs.MoveNext();
                }
                rs.Close();
                if (tmp != "") {
                    // The code of the last relation processed is used, and 10103
                    // (cannot_delete_selfref_exists) is the default. The summaries of the child
                    // rows are passed as the message argument.
                    if (errCode == 0) errCode = 10103;
                    SetErr(errCode, CESEnum_ErrType.Customed, new string[] { tmp });
                    return false;
                }
            }
            // 表自身有自引用时，代码包括上述可能得情况必须自己约束。当自引用指向为Pk才推荐用modifier=1，否则应该是p_*存储过程的课题
            // 如果遵循书写规范通过p_*删除数据就不需要使用这个代码执行了而且上述代码也会反向引用一些外延字段做为标注信息
            BeginTrans(ref localTrans);
            string sqlDelete = "";
            // DBMSType none takes the plain-delete path used for sqlite, and its where text is
            // kept as built, with the table-name prefix.
            if (m_oDba.DBMSType == DBMSTypes.none) { // sqlite
                sqlDelete = string.Format("delete from {0}", TableName);
            } else if (DBHelper.IsOracle(FdsDbmsType) || DBHelper.IsACCESS(FdsDbmsType)) {
                sqlDelete = "delete from " + TableName;
                // These engines get a plain single-table delete, so the "table." prefix added by
                // GetWherePartByFilter or GetWherePartByPk is stripped from the condition.
                sqlWhere = sqlWhere.Replace(TableName + ".", "");
            } else if (FdsDbmsType == DBMSTypes.postgresql) {
                sqlDelete = "delete from " + TableName;
                sqlWhere = sqlWhere.Replace(TableName + ".", "");
            } else {
                if (m_oDba.DBMSType == DBMSTypes.sqlserver) {
                    sqlDelete = "delete " + SqlHelper.AddSquareBrackets(TableName, m_oDba.DBMSType) + " from " + _FromPart();
                } else {
                    sqlDelete = "delete from " + _FromPart();
                }

                // 执行删除操作之前，先把记录插入到 d_* 对应的表中
                DBHelper.InsertData2_d_(m_oDba, st, Db, TableName, _FromPart(), sqlWhere, wheres);
            }

            // An empty condition deletes every row of the table.
            if (!string.IsNullOrEmpty(sqlWhere)) sqlDelete += " where " + sqlWhere;
            if (useTrans != -1) {
                m_oDba.ExecSql(ref sqlDelete, wheres, "", false, useTrans, 0);
            } else {
                m_oDba.ExecSql(ref sqlDelete, wheres);
            }
            bool result = CommitTrans(ref localTrans);
            if (result && !byFilter) {
                RemoveRecord(index);
            }
            return result;
        } catch (Exception e) {
            SetErr(e);
            return false;
        } finally {
            using (rs) {
            }
            EndTrans(localTrans);
        }
    }
    /// <summary>
    /// Joins the text of one field across records. ps empty means all records. Otherwise ps lists
    /// indexes, so "0,2" joins records 0 and 2 with splitChar.
    /// </summary>
    public string LinkFldValue(string fldName, string ps = "", string splitChar = ",") {
        if (RecordNum == 0) return "";
        string result = "";
        if (ps == "") { // 输入""时遍历所有记录
            for (int i = 0; i < m_iRecordNum; i++) {
                if (i > 0) result += splitChar;
                result += GetFldText(fldName, i);
            }
        } else {
            int[] indexes = Pubfunc.ToIntArray(ps, ',');
            for (int i = 0; i < indexes.Length; i++) {
                if (i > 0) result += splitChar;
                result += GetFldText(fldName, indexes[i]);
            }
        }
        return result;
    }

    /// <summary>
    /// Builds CREATE TABLE from the field definitions. Each statement form only creates the table
    /// when it does not already exist. Key and identity columns are made not null, and a primary
    /// key clause lists m_sPk. With dropIfExists the table is first dropped inside the same
    /// transaction, and a failed drop stops the call with false.
    /// </summary>
    public bool Create(bool dropIfExists = false, int useTrans = -1) {
        bool localTrans = false;
        try {
            if (m_hFlds.Count == 0) {
                throw new ESProgException("No fields definded in " + TableName);
            }
            string sql = "";
            BeginTrans(ref localTrans);
            if (dropIfExists) { if (!Drop(useTrans)) return false; }
            bool isTmp = false;
            if (m_oDba.DBMSType == DBMSTypes.none) { // sqlite mysql3.01
                sql = String.Format("create table if not exists {0}", TableName);
            } else if (m_oDba.DBMSType != DBMSTypes.sqlserver) {
                // On engines other than SQL Server and DBMSType none, a name starting with "##"
                // creates a temporary table, and the statement ends with "on commit preserve
                // rows".
                isTmp = SqlHelper.RemoveBrackets(TableName, m_oDba.DBMSType).StartsWith("##");
                if (isTmp) sql = String.Format("create temporary table if not exists {0}", SqlHelper.AddSquareBrackets(TableName, dba.DBMSType));
                else sql = String.Format("create table if not exists {0}", TableName);
            }
            else sql = String.Format("if object_id(N'{0}',N'U') is null create table {0}", SqlHelper.AddSquareBrackets(TableName, dba.DBMSType));

            sql += "(";
            bool first = true;
            string tmpCollate;
            foreach (BOFld fld in m_hFlds.Values) {
                if (!first) sql += ",";

                // On MySQL, text columns without their own collation get utf8_general_ci. An
                // explicit InnerType replaces the type mapped from DataType, length and decimals.
                tmpCollate = (string.IsNullOrEmpty(fld.Collate) && m_oDba.DBMSType == DBMSTypes.mysql && fld.DataType == ESDataTypes.DtTypeNvarChar) ? " collate utf8_general_ci " : fld.Collate;
                sql +=
                    SqlHelper.AddSquareBrackets(fld.FldName, m_oDba.DBMSType) + " " +
                    (string.IsNullOrEmpty(fld.InnerType) ? DBHelper.InnerType(m_oDba.DBMSType, fld.DataType, fld.Len, fld.Dec, fld.IsIdentity) : fld.InnerType) +
                    (string.IsNullOrEmpty(tmpCollate) ? "" : " " + tmpCollate) +
                    (fld.IsPk || fld.IsIdentity ? " not null" : " null") +
                    (fld.IsIdentity && m_oDba.DBMSType == DBMSTypes.none ? " default ('AUTOINCREMENT')" : "");

                if (first) first = false;
            }
            if (!string.IsNullOrEmpty(m_sPk)) {
                sql += String.Format(",primary key({0})", m_sPk);
            }
            sql += ")";
            if (isTmp) sql += " on commit preserve rows";
            cESParams filters = new cESParams();

            if (useTrans != -1) {
                m_oDba.ExecSql(ref sql, null, "", false, useTrans, 0);
            } else {
                m_oDba.ExecSql(ref sql, null);
            }

            bool result = CommitTrans(ref localTrans);
            if (!result) {
                SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
            }
            return result;
        } catch (Exception e) {
            SetErr("BOTable.Create: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        } finally {
            EndTrans(localTrans);
        }
    }
    /// <summary>
    /// Drops the table if it exists. SQL Server names starting with # are looked up in tempdb,
    /// since their object ids live there. Unlike Create, this method has no catch, so exceptions
    /// from the accessor reach the caller after EndTrans runs.
    /// </summary>
    public bool Drop(int useTrans = -1) {
        bool localTrans = false;
        try {
            string sql = "";
            switch(m_oDba.DBMSType) {
                case DBMSTypes.sqlserver:
                    // ##newtable2 出错，看原因是 object_id 函数指定的库不对.
                    if (TableName.StartsWith("#")) sql = string.Format("if exists (select * from tempdb.dbo.sysobjects where id = object_id(N'tempdb..{0}')) drop table {0}", TableName);
                    else sql = string.Format("if object_id(N'{0}',N'U') is not null drop table {0}", SqlHelper.AddSquareBrackets(TableName, dba.DBMSType));
                    break;
                case DBMSTypes.none: // sqlite mysql3.01
                case DBMSTypes.mysql:
                case DBMSTypes.postgresql:
                    sql = string.Format("drop table if exists {0}", SqlHelper.AddSquareBrackets(TableName, dba.DBMSType));
                    break;
                default:
                    sql = string.Format("drop table if exists {0}", TableName);
                    break;
            }
            
            cESParams filters = new cESParams();
            BeginTrans(ref localTrans);
            if (useTrans != -1) { m_oDba.ExecSql(ref sql, filters, "", false, useTrans); } else m_oDba.ExecSql(ref sql, filters);

            bool result = CommitTrans(ref localTrans);
            if (!result) {
                SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
            }
            return result;
        } finally {
            EndTrans(localTrans);
        }
    }
    /// <summary>
    /// idxFlds is inserted into the SQL as written. DBMSType none uses "if not exists" and ignores
    /// the unique and clustered flags. SQL Server adds a filegroup clause. Exceptions reach the
    /// caller.
    /// </summary>
    public bool CreateIndex(string idxName, string idxFlds, bool isUnique = false, bool clustered = false) {
        bool localTrans = false;
        try {
            string sql;
            switch(m_oDba.DBMSType) {
                case DBMSTypes.none:
                    sql = string.Format("create index if not exists {0} on {1} ({2})", idxName, TableName, idxFlds);
                    break;
                default:
                    sql = String.Format(
                        "create {0} {1} index {2} on {3} ({4}){5}",
                        (isUnique ? "unique" : ""),
                        (clustered ? "clustered" : ""),
                        idxName,
                        TableName,
                        idxFlds,
                        (m_oDba.DBMSType == DBMSTypes.sqlserver ? " on [primary]" : "")
                    );
                    break;
            }
            
            cESParams filters = new cESParams();
            BeginTrans(ref localTrans);
            m_oDba.ExecSql(ref sql, filters);
            bool result = CommitTrans(ref localTrans);
            if (!result) {
                SetErr(m_oDba.errDescription, m_oDba.errNumber, CESEnum_ErrType.Customed);
            }
            return result;
        } finally {
            EndTrans(localTrans);
        }
    }
    /// <summary>
    /// Queues one blob column. A file blob must name an existing file, or an exception is raised,
    /// while an empty path queues an empty blob. A string blob is queued with its null flag.
    /// hasNotNullBlob becomes true once any real content is queued, and _AddRecord2DB only calls
    /// SetBlob in that case. Any error is rethrown with a prefix.
    /// </summary>
    private void _SetBlobCol(ref cESParams blobCols, ref bool hasNotNullBlob, string name, string value, bool isFile = true, bool isNull = false) {
        try {
            int cIndex = blobCols.count;
            if (isFile) {
                if (value != "") {
                    if (File.Exists(value)) {
                        blobCols.SetBlob(cIndex, name, value);
                        hasNotNullBlob = true;
                    } else throw new Exception(string.Format("The file {0} does not exist.", value));
                } else blobCols.SetBlob(cIndex, name, "", isEmpty: true);
            } else {
                blobCols.SetBlobStr(cIndex, name, value, isNull);
                if (!isNull) {
                    hasNotNullBlob = true;
                }
            }
        } catch (Exception e) {
            throw new Exception("Error in _SetBlobCol: " + e.Message);
        }
    }
    private void _SetBlobCol(ref cESParams blobCols, ref bool hasNotNullBlob, BOFld f, int index) {
        if (f.DataType != ESDataTypes.DtTypeBlob) { return; }
        string tmp = f.Source(index) == null ? "" : f.Source(index).ToString();
        _SetBlobCol(ref blobCols, ref hasNotNullBlob, f.FldName, tmp, f.BlobIsFile, f.IsNull(index));
    }
    private void _SetCol(ref cESParams cols, string name, object v, ESDataTypes dataType, bool isNull = false, string op = null, bool plainText = false, int cIndex = -1) {
        DBHelper.SetColObject(ref cols, name, v, dataType, isNull, op, plainText, cIndex);
    }
    /// <summary>
    /// Adds one column parameter and chooses the value by compareWith. A useFilter value takes the
    /// filter's operator, and other values use "=". When writing text values, null becomes ""
    /// unless the field is hierarchyid. The null flag then comes from the field's own null marker.
    /// With checkStrLen, text longer than Len raises a user error.
    /// </summary>
    private void _SetCol(ref cESParams cols, BOFld f, EnumValueType compareWith = EnumValueType.useValue, int index = 0, int cIndex = -1, bool checkStrLen = false) {
        object v = "";
        string op = "=";
        switch(compareWith) {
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
        if (compareWith == EnumValueType.useValue && f.DataType == ESDataTypes.DtTypeNvarChar && !f.IsHierarchyid) {
            if (v == null) v = "";
        }
        bool isNull = (compareWith == EnumValueType.useValue) ? f.IsNull(index) || v == null : v == null;
        bool plainText = (compareWith == EnumValueType.useValue) ? f.IsPlainText(index) : false;
        if (checkStrLen && !isNull) {
            if (f.DataType == ESDataTypes.DtTypeNvarChar) {
                if (f.Len > 0 && v.ToString().Length > f.Len) {
                    throw new ESUserInputException(String.Format(ResourceExternal.LoadResString(35633, "[{0}] 的值 \"{1}\" 超出了长度 \"{2}\", 请检查值是否正确, 或者增加字段数据类型的长度。"), f.FldNameDisp, v, f.Len));
                }
            }
        }
        string fname = f.FldName;
        // The parameter name is bracketed for the current engine. The _SetColWithValue and
        // _SetColWithFilter helpers below pass the bare field name.
        fname = SqlHelper.AddSquareBrackets(fname, dba.DBMSType);
        _SetCol(ref cols, fname, v, f.DataType, isNull, op, plainText, cIndex);
    }
    private void _SetColWithValue(ref cESParams cols, BOFld f, int index = 0, bool oldValue = false) {
        object v = f.Value(index, oldValue);
        _SetCol(ref cols, f.FldName, v, f.DataType);
    }
    private void _SetColWithFilter(ref cESParams cols, BOFld f) {
        _SetCol(ref cols, f.FldName, f.Filter.val1, f.DataType);
    }
    /// <summary>
    /// Reports whether any listed field differs from its old value in record index, with null and
    /// "" treated as equal. For example, an old null and a new "" is no change, while old "A" and
    /// new "B" is a change.
    /// </summary>
    private bool _FldsChanged(string flds, int index = 0) {
        if (flds == "") return false;

        bool result = false;
        string[] ss = flds.ToLower().Split(cstSplitChar);
        BOFld fld;
        object v;
        object ov;
        for (int i = 0; i < ss.Length; i++) {
            fld = Flds[ss[i]];

            v = fld.Value(index, false);
            ov = fld.Value(index, true);

            if (v == null) v = "";
            if (ov == null) ov = "";

            if (!v.Equals(ov)) {
                result = true;
                break;
            }
        }
        return result;
    }
    /// <summary>
    /// Checks that no other stored row has the same values for the listed fields. The query matches
    /// the new values and excludes the row holding the old values, so an unchanged key, or a record
    /// compared with itself, passes. Example: key code changes from A to B, giving "code=? and not
    /// (code=?)" with B and A.
    /// </summary>
    internal bool _CheckUnique(string flds, int index = 0, bool checkInView = false, int errCode = 0) {
        string[] ss;
        cESParams incWheres = new cESParams();
        IESRecordset rs = null;
        BOFld fld;
        string pos = "";
        string sqlWhere = "";
        string excWhere = "";
        string sqlSelect = "";

        try {
            // Skipping unchanged keys also means records whose old and new values agree raise no
            // database query.
            if (!_FldsChanged(flds, index)) return true;

            ss = flds.ToLower().Split(cstSplitChar);
            for (int i = 0; i < ss.Length; i++) {
                if (i > 0) {
                    pos += ", ";
                    sqlWhere += " and ";
                }
                fld = Flds[ss[i]];
                // A read-only field in the key ends the check as passed unless checkInView is set.
                if (fld.ReadOnly && !checkInView) return true;
                _SetColWithValue(ref incWheres, fld, index);
                sqlWhere += fld.FldName + "=?";
                pos += fld.FldNameDisp + "=" + fld.Text(index); // 没必要使用GetFldText(fld.FldNameDisp, index);
            }
            for (int i = 0; i < ss.Length; i++) {
                if (i > 0) {
                    excWhere += " and ";
                }
                fld = Flds[ss[i]];
                if (fld.Value(index, true) == null) {
                    excWhere += fld.FldName + " is null";
                } else {
                    // A random suffix keeps this parameter name distinct from the one added for
                    // the new value of the same field.
                    _SetCol(ref incWheres, fld.FldName + "_" + Pubfunc.RandomNo(), fld.Value(index, true), fld.DataType);
                    excWhere += fld.FldName + "=?";
                }
            }
            // Only the first key column is selected, because the query only needs to know whether
            // any row exists.
            sqlSelect = SqlHelper.MakeSql(ss[0], checkInView ? ViewSpec : TableSpec, sqlWhere + " and not (" + excWhere + ")", "");
            rs = m_oDba.ExecQuery(sqlSelect, incWheres);

            // Any row returned means a duplicate. pos, such as "Code=B", names the clashing values
            // in the message.
            if (!rs.eof) {
                SetErr(errCode == 0 ? (int)ErrCode.duplicate_key : errCode, CESEnum_ErrType.Customed, new string[] { pos });
                return false;
            }
        } catch (Exception e) {
            SetErr(e);
            return false;
        } finally {
            using (rs) {

            }
        }
        return true;
    }
    /// <summary>
    /// Checks the primary key first and then each alternate key with its own error code. It stops
    /// at the first clash. The primary key is always checked against the table, even when
    /// checkInView is set.
    /// </summary>
    public bool CheckUnique(int index = 0, bool checkInView = false) {
        bool result = true;
        if (PkFlds != "") result = _CheckUnique(PkFlds, index);
        if (!result) return false;
        if (AkNum > 0) {
            int errCode = 0;
            foreach (int i in Aks.Keys) {
                errCode = 0;
                if (m_hAkErrCode.ContainsKey(i)) errCode = m_hAkErrCode[i];
                result = _CheckUnique(m_hAks[i], index, checkInView, errCode);
                if (!result) {
                    break;
                }
            }
        }
        return result;
    }
    
    public void _MarkSaved(int index = 0) {
        foreach (BOFld fld in m_hFlds.Values) fld.Refresh(index);
        m_bChanged = false;
    }
    /// <summary>
    /// Builds key parameters for the listed fields and skips blobs. An unknown name sets
    /// fld_not_defined and gives null, which _UpdateRecord2DB treats as failure.
    /// </summary>
    private cESParams _GatherValueIntoParams(string flds, EnumValueType valueType = EnumValueType.useFilter, int index = 0) {
        cESParams pks = new cESParams();
        string[] ary = flds.ToLower().Split(cstSplitChar);
        BOFld fld;
        foreach (string o in ary) {
            if (!Flds.TryGetValue(o, out fld)) {
                SetErr(new ESProgException((int)ErrCode.fld_not_defined, new string[] { o }));
                return null;
            }
            if (fld.DataType == ESDataTypes.DtTypeBlob) { continue; }
            _SetCol(ref pks, fld, valueType, index);
        }
        return pks;
    }
    /// <summary>
    /// Gathers insert or update values for record index. Identity fields are never sent. Empty
    /// system ids are generated before the value is read. Blob fields go to blobCols, and the
    /// others go to cols with consecutive positions. An unknown field name sets fld_not_defined and
    /// gives false.
    /// </summary>
    private bool _GatherValueIntoParams(string flds, ref cESParams cols, ref cESParams blobCols, ref bool hasNotNullBlob, int index = 0
            , EnumValueType valueType = EnumValueType.useValue, bool generateSysId = true, bool checkStrLen = false) {
        string[] ary = flds.ToLower().Split(cstSplitChar);
        BOFld fld;
        object v = null;
        bool jump = false;
        int cIndex = -1;
        foreach (string s in ary) {
            if (!Flds.TryGetValue(s, out fld)) {
                SetErr(new ESProgException((int)ErrCode.fld_not_defined, new string[] { s }));
                return false;
            }
            if (fld.IsIdentity) { continue; }// 如果自增字段显式插入值，数据库会报错
            // On engines other than DBMSType none, a null updtime in the list is not sent. The
            // block after the loop then stamps the current time instead.
            if (m_oDba.DBMSType != DBMSTypes.none && fld.FldName.ToLower() == "updtime" && fld.Value(index, false) == null)
                jump = true; else {
                if (generateSysId) {
                    if (fld.SysIdName != CESEnum_SysId.none) {
                        v = fld.Value(index, false);
                        if (_IsCharSysId(fld.SysIdName)) {
                            // String ids are generated only when the value is null or "", and
                            // numeric ids only when it is null or 0, so values supplied by the
                            // caller are kept.
                            if ((v == null || (string)v == "") )fld.SetValue(DBHelper.GetSysId_s(m_oDba, fld.SysIdName,1), index, false);
                        } else if (v == null || (int)v == 0) fld.SetValue(DBHelper.GetSysId(m_oDba, fld.SysIdName,1), index, false);
                    }
                }
                if (fld.DataType == ESDataTypes.DtTypeBlob) {
                    _SetBlobCol(ref blobCols, ref hasNotNullBlob, fld, index);
                } else {
                    cIndex++;
                    _SetCol(ref cols, fld, valueType, index, cIndex, checkStrLen);
                }
            }
        }
        // If the table has updtime and the caller listed it with a value, that value stands.
        // Otherwise record index gets the engine's current-time function, sent as the next column
        // position.
        if (m_oDba.DBMSType != DBMSTypes.none && Flds.TryGetValue("updtime", out fld)) {
            if (Pubfunc.f_itemExists("updtime", flds.ToLower()) && !jump) return true;
            SetFldValueCurrentTime("updtime", index); // 只有是current_Timestamp类型，才可以使用默认值的方式更新时间。
            _SetCol(ref cols, fld, valueType, index, cIndex + 1);
        }
        return true;
    }

    /// <summary>
    /// Builds a key condition for one record, or for all records ORed together when index is -1.
    /// For example, keys a and b over two records give "((a=? and b=?) or (a=? and b=?))", with
    /// parameters in the same order. An empty table gives "1=2", which matches nothing.
    /// </summary>
    public string GetWherePartByPk(ref cESParams whereParas, EnumFldPrefix fldPrefix = EnumFldPrefix.none
        , bool useTableAlias = false, int index = -1, bool useViewName = false
        , bool useOldValue = false) {
        if (m_iRecordNum == 0) { return "1=2"; }
        string result = "";
        string tmp = "";
        int beginI = 0;
        int endI = m_iRecordNum;
        switch(fldPrefix) {
            case EnumFldPrefix.tableName:
                tmp = m_sTableName + ".";
                break;
            case EnumFldPrefix.viewName:
                tmp = m_sViewName + ".";
                break;
            case EnumFldPrefix.tableAlias:
                tmp = m_sTableAlias + ".";
                break;
            default:
                break;
        }

        if (index != -1) {
            beginI = index;
            endI = index + 1;
        }

        string oneRec = "";
        for (int i = beginI; i < endI; i++) {
            if (i > beginI) result += " or ";
            oneRec = "";
            foreach (BOFld fld in m_hFlds.Values) {
                if (!fld.IsPk) continue;
                if (oneRec != "") oneRec += " and ";
                oneRec += tmp + fld.FldName + "=?";

                _SetCol(ref whereParas, fld, useOldValue ? EnumValueType.useOldValue : EnumValueType.useValue, i);
            }
            result += "(" + oneRec + ")";
        }
        if (!string.IsNullOrEmpty(result)) result = "(" + result + ")";
        return result;
    }
    /// <summary>
    /// ANDs one bracketed condition per field that has a filter op, and appends the parameters in
    /// the order of their placeholders. It returns "" when no field is filtered, and callers then
    /// run their SQL without a condition. With callByUpdateByFilter set, in and not in lists are
    /// written inline as a single plain-text parameter.
    /// </summary>
    public string GetWherePartByFilter(ref cESParams wheres, EnumFldPrefix fldPrefix = EnumFldPrefix.none, bool callByUpdateByFilter = false) {
        string result = "";
        string where = "";
        string v = "";
        string name = "";
        System.Text.StringBuilder vs = new System.Text.StringBuilder();
        string fn = "";
        // 如果表名已经有db了，就不需要设置前缀了
        if (m_sTableName.Replace("]]", "").Split(new string[] { "].[" }, StringSplitOptions.None).Length >= 4) fldPrefix = EnumFldPrefix.none;
        foreach (BOFld f in Flds.Values) {
            if (string.IsNullOrEmpty(f.Filter.op)) continue;
            switch(fldPrefix) {
                case EnumFldPrefix.tableName:
                    if (SqlHelper.WithBrackets(m_sTableName, dba.DBMSType)) fn = m_sTableName + "." + f.FldName; // 已有方括号，就没有必要再用
                    else fn = SqlHelper.AddSquareBrackets(m_sTableName, dba.DBMSType) + "." + SqlHelper.AddSquareBrackets(f.FldName, dba.DBMSType);

                    break;
                case EnumFldPrefix.viewName:
                    if (SqlHelper.WithBrackets(m_sViewName, dba.DBMSType)) fn = m_sViewName + "." + f.FldName;
                    else fn = SqlHelper.AddSquareBrackets(m_sViewName, dba.DBMSType) + "." + SqlHelper.AddSquareBrackets(f.FldName, dba.DBMSType);
                    break;
                case EnumFldPrefix.tableAlias:
                    if (SqlHelper.WithBrackets(m_sTableAlias, dba.DBMSType)) fn = m_sTableAlias + "." + f.FldName;
                    else fn = SqlHelper.AddSquareBrackets(m_sTableAlias, dba.DBMSType) + "." + SqlHelper.AddSquareBrackets(f.FldName, dba.DBMSType);
                    break;
                default:
                    fn = SqlHelper.AddSquareBrackets(f.FldName, dba.DBMSType);
                    break;
            }
            name = f.FldName;
            switch(f.Filter.op) {
                case "like":
                    where = fn + " like ? ESCAPE '''' ";
                    v = f.Filter.val1.ToString();
                    // Values without a leading or trailing % are wrapped. For example, "abc"
                    // becomes "%abc%", while "%abc" and "ab%" are kept as typed. An empty first
                    // value becomes "%%". Extra values are ORed together.
                    if (v.Length == 0 || v[0] != '%' && v[v.Length - 1] != '%') v = "%" + v + "%";
                    _SetCol(ref wheres, name, v, f.DataType, false, "like");
                    for (int num = 0; num < f.Filter.vals.Count; num++) {
                        v = f.Filter.vals[num].ToString();
                        if (v[0] != '%' && v[v.Length - 1] != '%') v = "%" + v + "%";
                        _SetCol(ref wheres, name, v, f.DataType, false, "like");
                        where += " or " + fn + " like ? ESCAPE '''' ";
                    }

                    break;
                case "not like":
                    where = fn + " not like ? ESCAPE '''' ";
                    v = f.Filter.val1.ToString();
                    // Extra not like values are ANDed, so a row must avoid every pattern.
                    if (v[0] != '%' && v[v.Length - 1] != '%') v = "%" + v + "%";
                    _SetCol(ref wheres, name, v, f.DataType, false, "not like");
                    for (int num = 0; num < f.Filter.vals.Count; num++) {
                        v = f.Filter.vals[num].ToString();
                        if (v[0] != '%' && v[v.Length - 1] != '%') v = "%" + v + "%";
                        _SetCol(ref wheres, name, v, f.DataType, false, "not like");
                        where += " and " + fn + " not like ? ESCAPE '''' ";
                    }

                    break;
                case "relike":
                    // relike swaps the sides: the parameter is matched against the column wrapped
                    // in %, so rows match when their column text occurs inside the given value.
                    if (dba.DBMSType == DBMSTypes.sqlserver) where = "? like '%'+" + fn + (@"+'%' ESCAPE '''' ");
                    else if (dba.DBMSType == DBMSTypes.postgresql) where = "? like fCONCAT('%'," + fn + (",'%') ESCAPE '''' ");
                    else where = "? like CONCAT('%'," + fn + "," + (@"'%') ESCAPE '''' ");
                    v = f.Filter.val1.ToString();
                    _SetCol(ref wheres, name, v, f.DataType, false, "relike");
                    for (int num = 0; num < f.Filter.vals.Count; num++) {
                        v = f.Filter.vals[num].ToString();
                        _SetCol(ref wheres, name, v, f.DataType, false, "relike");
                        if (dba.DBMSType == DBMSTypes.sqlserver) where += " or " + "? like '%'+" + fn + (@"+'%' ESCAPE '''' ");
                        else if (dba.DBMSType == DBMSTypes.postgresql) where += " or " + "? like fCONCAT('%'," + fn + (",'%') ESCAPE '''' ");
                        else where += " or " + "? like CONCAT('%'," + fn + "," + (@"'%') ESCAPE '''' ");
                    }

                    break;
                case "between":
                    where = fn + ">=? and " + fn + "<=?";
                    _SetCol(ref wheres, name, f.Filter.val1, f.DataType, false, ">=");
                    _SetCol(ref wheres, name, f.Filter.val2, f.DataType, false, "<=");
                    break;
                case "in":
                case "not in":
                    if (callByUpdateByFilter) {
                        where = "";
                        v = f.Filter.val1.ToString();
                        for (int num = 0; num < f.Filter.vals.Count; num++) {
                            Pubfunc.f_appItemToList(f.Filter.vals[num].ToString(), ref v);
                        }
                        // For non-numeric fields the joined list is quoted item by item. For
                        // example, o'k,x becomes 'o''k','x'.
                        if (f.DataType != ESDataTypes.DtTypeInt && f.DataType != ESDataTypes.DtTypeDouble)  v = "'" + v.Replace("'", "''").Replace(",", "','") + "'";
                        v = "(" + v + ")";
                        _SetCol(ref wheres, name, v, ESDataTypes.DtTypeNvarChar, false, f.Filter.op, true);
                    } else {
                        // Lists longer than 1980 values, or longer than 980 when DBMSType is none,
                        // are sent as one plain-text parameter holding the quoted list, instead of
                        // one placeholder per value.
                        if (f.Filter.vals.Count > 1980 || f.Filter.vals.Count > 980 && dba.DBMSType == DBMSTypes.none) {
                            where = fn + " " + f.Filter.op + " (?";
                            v = f.Filter.val1.ToString();
                            for (int num = 0; num < f.Filter.vals.Count; num++) {
                                Pubfunc.f_appItemToList(f.Filter.vals[num].ToString(), ref v);
                            }
                            if (f.DataType != ESDataTypes.DtTypeInt && f.DataType != ESDataTypes.DtTypeDouble) v = "'" + v.Replace("'", "''").Replace(",", "','") + "'";
                            where += ")";
                            _SetCol(ref wheres, name, v, ESDataTypes.DtTypeNvarChar, false, f.Filter.op, true);
                        } else {
                            where = fn + " " + f.Filter.op + " (?";
                            _SetCol(ref wheres, name, f.Filter.val1, f.DataType);
                            for (int i = 0; i < f.Filter.vals.Count; i++) {
                                where += ",?";
                                _SetCol(ref wheres, name, f.Filter.vals[i], f.DataType);
                            }
                            where += ")";
                        }
                    }
                    break;
                case "is null":
                case "is not null":
                    where = fn + " " + f.Filter.op;
                    break;
                // The "" value is marked plain text and carries the rest of the condition as its
                // operator.
                case "empty":
                    where = string.Format("{0} is null or {0}=''", fn);
                    _SetCol(ref wheres, name, "", f.DataType, false, "is null or " + fn + "=''", true);
                    break;
                default:
                    where = fn + f.Filter.op + "?";
                    _SetCol(ref wheres, name, f.Filter.val1, f.DataType, false, f.Filter.op );
                    for (int i = 0; i < f.Filter.vals.Count; i++) {
                        where += " or " + fn + f.Filter.op + "?";
                        _SetCol(ref wheres, name, f.Filter.vals[i], f.DataType, false, f.Filter.op, f.Filter.plainText);
                    }
                    break;
            }
            if (result != "") result += " and ";
            result += "(" + where + ")";
        }
        return result;
    }
    /// <summary>
    /// True as soon as any field has a filter op set.
    /// </summary>
    internal bool HasFilter_() {
        bool result = false;
        foreach (BOFld f in Flds.Values) {
            if (string.IsNullOrEmpty(f.Filter.op)) continue;
            result = true;
            break;
        }
        return result;
    }

    /// <summary>
    /// Reads one column by the index that GetFldColIndexInRs stored and converts it by data type,
    /// giving null for SQL NULL. File blobs are written to a file under SourceFilePath. The file is
    /// named DftBlobFileName, or the field name plus a timestamp and extension, and gets a unique
    /// path except for two named tables. A null file or string blob gives "".
    /// </summary>
    private object _GetFldValueFromRs(BOFld f, IESRecordset rs, bool useFldAlias = false) {
        if (rs.get_fieldIsNull(f.ColIndexInRs)) {
            return null;
        }
        object v;
        switch(f.DataType) {
            case ESDataTypes.DtTypeNvarChar:
                v = rs.get_fieldsText(f.ColIndexInRs);
                break;
            case ESDataTypes.DtTypeInt:
                v = rs.get_fieldsInt(f.ColIndexInRs);
                break;
            case ESDataTypes.DtTypeDouble:
                v = rs.get_fieldsDouble(f.ColIndexInRs);
                break;
            case ESDataTypes.DtTypeDateTime:
                v = rs.get_fieldsDate(f.ColIndexInRs);
                break;
            case ESDataTypes.DtTypeBlob:
                bool isNull = false;
                if (f.BlobIsFile) {
                    string fileName = f.DftBlobFileName;
                    if (fileName == "") fileName = f.FldName + "_" + Pubfunc.GetTimestamp(0) + f.BlobFileExt;
                    fileName = Pubfunc.FileSpec(m_sSourceFilePath, fileName);
                    string msg = "";
                    if (!string.IsNullOrEmpty(TableName) && TableName.ToLower() != "es_homeinfo" && TableName.ToLower() != "es_sysinfo") fileName = Pubfunc.GetPathNotRepeat(fileName, ref msg);
                    rs.ReadBlobToFile(f.ColIndexInRs, fileName, ref isNull);
                    v = isNull ? "" : fileName;
                } else {
                    string str = "";
                    rs.ReadBlobToStr(f.ColIndexInRs, ref str, ref isNull);
                    v = isNull ? "" : str;
                }
                break;
            default:
                v = rs.get_fieldsText(f.ColIndexInRs);
                break;
        }
        return v;
    }
    /// <summary>
    /// Appends the rows to memory, after clearing existing records unless append is set. topN
    /// greater than 0 stops after that many rows are stored. When every primary-key column is in
    /// the recordset, rows whose key was already seen are skipped. Fields missing from the
    /// recordset get null. Errors give false through SetErr.
    /// </summary>
    public bool GetListFromRs(IESRecordset rs, bool append = false, int topN = 0, bool useFldAlias = false) {
        if (!append) ClearValues();
        if (rs.eof) { return true; }

        int cnt = 0;
        object v;
        
        // 查询的原始FROM表有 各个字段的 唯一键时，可以自动判重
        HashSet<string> hashPks = new HashSet<string>();
        string pk = "";
        bool dup = false;
        bool pkOk = false;
        pkOk = PkFlds != "" && DBHelper._FldsInRs(rs, PkFlds, dba.DBMSType);
        bool pkDuped = false;
        try {
            // Column indexes are resolved once before the loop, so each row reads by position.
            DBHelper.GetFldColIndexInRs(rs, Flds);

            while (!rs.eof) {
                // 去重复
                if (pkOk) {
                    pk = DBHelper.RecAbstract(rs, PkFlds, dba.DBMSType);
                    pkDuped = !hashPks.Add(pk); // 只会把不重复的添加进去，重复一条的话pkDuped返回true
                }
                if (!pkDuped) {
                    foreach (BOFld fld in Flds.Values) {
                        v = fld.ColIndexInRs < 0 ? null : _GetFldValueFromRs(fld, rs);
                        fld.AddValues(v, true, 1);
                    }
                    m_iRecordNum++;
                    cnt++;
                    if (topN > 0 && cnt == topN) {
                        break;
                    }
                }
                rs.MoveNext();
            }
            return true;
        } catch (Exception e) {
            SetErr(e);
            return false;
        }
    }
    private bool _GetFirstRecordFromRs(IESRecordset rs) {
        return GetListFromRs(rs, false, 1);
    }

    /// <summary>
    /// Gives the FROM text for the table or the view. Without a database it is just the bracketed
    /// name. With one it is the qualified spec, and withAs adds " as [name]" so that column
    /// references prefixed with the bare name still resolve.
    /// </summary>
    internal string _FromPart(bool fromView = false, bool withAs = true) {
        string result = "";
        if (fromView) result = ViewSpec; else result = TableSpec;

        string sVn;
        if (fromView) {
            sVn = SqlHelper.AddSquareBrackets(ViewName, dba.DBMSType);
            if (string.IsNullOrEmpty(Db)) result = sVn;
            else {
                result = ViewSpec;
                if (withAs) result += " as " + SqlHelper.AddSquareBrackets(ViewName, dba.DBMSType);
            }
        } else {
            sVn = SqlHelper.AddSquareBrackets(TableName, dba.DBMSType);
            if (string.IsNullOrEmpty(Db)) result = sVn;
            else {
                result = TableSpec;
                if (withAs) result += " as " + SqlHelper.AddSquareBrackets(TableName, dba.DBMSType);
            }
        }

        return result;
    }
    /// <summary>
    /// Like _CheckFldDefined, an unknown field raises a program exception naming the field and the
    /// table. Callers pass names already lower-cased.
    /// </summary>
    private BOFld _TryGetValue(string fldName) {
        BOFld result;
        if (!m_hFlds.TryGetValue(fldName, out result)) {
            throw new ESProgException(String.Format("Field '{0}' not defined in table '{1}'", fldName, TableName));
        }
        return result;
    }
    /// <summary>
    /// Runs only on SQL Server, MariaDB, PostgreSQL and MySQL. It reads the real column lengths,
    /// using a separate accessor when the table's database differs from the current one. Each
    /// defined field whose length is 0 in the database, or larger than the defined length, takes
    /// the database length before its own CheckLen runs. Errors go through ThrowError.
    /// </summary>
    internal void CheckColumnLen() {
        if (m_oDba.DBMSType != DBMSTypes.sqlserver && m_oDba.DBMSType != DBMSTypes.mariadb && m_oDba.DBMSType != DBMSTypes.postgresql
            && m_oDba.DBMSType != DBMSTypes.mysql
            )
            return;
        try {
            IDBAccessor dbaUse = null;
            if (string.IsNullOrEmpty(Db) || m_oDba.db == Db) dbaUse = m_oDba; else {
                CESTypeConnState dblDst2 = m_oConnState;
                dblDst2.db = Db;
                dbaUse = DBHelper.CreateDba(dblDst2);
                if (dbaUse == null) return;
            }

            Dictionary<string, int> colLen = DBHelper.GetColumnLen(dbaUse, TableName);
            if (colLen == null) return; // mysql的tmp临时表没有对应的这一行，先忽略例子"#p_crdt_pi_runedsetprocess_s"，只在mysql中有tmp的用法
            BOFld f;
            foreach (string s in colLen.Keys) {
                if (m_hFlds.ContainsKey(s)) {
                    f = m_hFlds[s];
                } else if (m_hFlds.ContainsKey(SqlHelper.AddSquareBrackets(s, dbaUse.DBMSType))) {
                    f = m_hFlds[SqlHelper.AddSquareBrackets(s, dbaUse.DBMSType)];
                } else {
                    continue;
                }
                if (colLen[s] == 0 || f.Len < colLen[s]) { // 长度为0：postgre|mysql的text类型
                    f.Len = colLen[s];
                }
                f.TableName = TableName;
                f.CheckLen();
            }
        } catch (Exception e) {
            ThrowError(e.Message);
        }
    }
    /// <summary>
    /// 检查指定字段的值长度
    /// </summary>
    /// <param name="fldName"></param>
    /// <param name="v"></param>
    internal void CheckFldLen(string fldName, object v) {
        // Checks a value against a sized text field. Unlike SetFldValue, the message names only
        // the field's display name, without the table.
        string tmpFldName = fldName.ToLower();
        _CheckFldDefined(tmpFldName);
        BOFld f;
        f = m_hFlds[tmpFldName];
        if (f.DataType == ESDataTypes.DtTypeNvarChar && f.Len > 0) {
            int fLen = f.Len;
            if (v != null && v.ToString().Length > f.Len) {
                throw new ESUserInputException((int)ErrCode.string_too_long, new string[] { f.FldNameDisp, fLen.ToString(), v.ToString() });
            }
        }
    }

    private string m_sTableName = "";
    private string m_sViewName = "";
    private string m_sTableAlias = "";
    private string m_sTableNameDisp = "";
    /// <summary>
    /// Comma-separated lower-case primary-key names, in definition order, built by AddField.
    /// </summary>
    private string m_sPk = "";
    private short m_iAkNum = 0;
    /// <summary>
    /// Alternate keys by number, from 1 to m_iAkNum, as comma-separated lower-case field names.
    /// m_hAkErrCode gives each key's custom error code, where 0 means duplicate_key.
    /// </summary>
    private Dictionary<int, string> m_hAks = new Dictionary<int, string>();
    private Dictionary<int, int> m_hAkErrCode = new Dictionary<int, int>();
    /// <summary>
    /// Field definitions and values, keyed by lower-case name and compared without regard to case.
    /// Every record operation walks all entries so that the value lists keep the same length.
    /// </summary>
    private Dictionary<string, BOFld> m_hFlds = new Dictionary<string, BOFld>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of records. Each field's value list is expected to hold this many entries, and the
    /// record methods update it together with the fields.
    /// </summary>
    private int m_iRecordNum = 0;
    private bool m_bChanged = false;
    /// <summary>
    /// Self-referencing pairs from AddField's selfFk. Pk is the referenced field and Fk the
    /// referring one. Delete checks these pairs.
    /// </summary>
    private List<_BORela> m_lSelfRela = new List<_BORela>();
    /// <summary>
    /// null means no database qualifier. TableSpec and ViewSpec then give the bare bracketed name,
    /// and SetTableName only replaces it with a non-empty value.
    /// </summary>
    private string m_sDb = null;
    private string m_sDftOrderFlds = "";
    /// <summary>
    /// Engine type used by Delete to choose the Oracle, Access or PostgreSQL statement form. It is
    /// kept separate from the accessor's own DBMSType.
    /// </summary>
    private DBMSTypes m_iFdsDbmsType = DBMSTypes.sqlserver;
}
