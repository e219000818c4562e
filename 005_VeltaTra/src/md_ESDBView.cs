/*
 * Stores database view definitions as a main-table row plus an ES_ViewTable sub-table row, and
 * keeps the real database view in step by dropping and recreating it in the same transaction as
 * the row save. Save and RefreshSpec build the select statement, write the object into the tables
 * through _SetBO, add or update it, and record what the view refers to through an ESDataRef that
 * must share the repository's accessor. Direct SQL views get their column list by creating and
 * querying a throwaway test view. Reads set filters and then map each row back with _GetBO. The
 * file also declares delete-task step types.
 */
using System;
using System.Xml;
using System.Web;
using System.Data.Common;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;
using CLDBCommon;

/// <summary>
/// Repository for ESDBView objects; the base class owns the main table, filters, transactions and
/// error state that every method here sets or reads.
/// </summary>
public class ESDBViewRepo : cPurDtRepo
{
    /// <summary>
    /// Registers the ES_ViewTable sub table as a one-to-one companion of the main row, then its
    /// columns. DtId is the link column: the foreign key cascades deletes from the main row. Path
    /// and ClassFullName are registered with extra trailing arguments that no other column gets,
    /// and _SetBO never writes them, nor UpdTime.
    /// </summary>
    protected override void Init_()
    {
        base.Init_ ();
        AddSubTable("ES_ViewTable", "ES_v_View", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One);
        this.AddFldInSub("ES_ViewTable", "DtId", (CLDBCommon.ESDataTypes) 2, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        this.AddFldInSub("ES_ViewTable", "DefineType", (CLDBCommon.ESDataTypes) 2, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "DefineData", (CLDBCommon.ESDataTypes) 1, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "SelectStmt", (CLDBCommon.ESDataTypes) 1, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "CreateStmt", (CLDBCommon.ESDataTypes) 1, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "ViewDesc", (CLDBCommon.ESDataTypes) 1, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "BaseTables", (CLDBCommon.ESDataTypes) 1, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        this.AddFldInSub("ES_ViewTable", "JoinCond", (CLDBCommon.ESDataTypes) 1, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000);
        this.AddFldInSub("ES_ViewTable", "Filter", (CLDBCommon.ESDataTypes) 1, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "UseIsNull", (CLDBCommon.ESDataTypes) 2, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "ClassId", (CLDBCommon.ESDataTypes) 2, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "Remark", (CLDBCommon.ESDataTypes) 1, "", "", 2000);
        this.AddFldInSub("ES_ViewTable", "Path", (CLDBCommon.ESDataTypes) 1, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_ViewTable", "ClassFullName", (CLDBCommon.ESDataTypes) 1, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_ViewTable", "IsDistinct", (CLDBCommon.ESDataTypes) 2, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "UpdTime", (CLDBCommon.ESDataTypes) 4, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_ViewTable", "NotAddRcIdRel", (CLDBCommon.ESDataTypes) 2, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFk("ES_ViewTable", "DtId", "DtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    /// <summary>
    /// Maps the main-table record at index, then the matching sub-table record, into a new
    /// ESDBView. The sub table is scanned from the start and the first row whose DtId equals the
    /// view's Id wins. If none matches, every view-specific property keeps its default.
    /// </summary>
    private ESDBView _GetBO(int index = 0)
    {
        // ExistsInDB is true so that a later Save of this object takes the update path (add needs
        // ExistsInDB false or Id 0).
        ESDBView json = new ESDBView { ExistsInDB = true};
        // A ref argument must be a variable of exactly cPureDt, so the view is passed through a
        // base-typed local.
        cPureDt pureDt = json;
        _GetBO0(ref pureDt, index);
        BOTable boTbl = null;
        boTbl = this.SubTable("ES_ViewTable");
        for(int i = 0; i < boTbl.RecordNum; i++)
        {
            if(boTbl.GetFldValue<int>("DtId", i) == json.Id)
            {
                json.DefineType = (CESEnum_ViewDefineType)boTbl.GetFldValue<int>("DefineType", i);
                json.DefineData = boTbl.GetFldValue<string>("DefineData", i);
                // Save writes JSON here only for Union views and an empty string for the rest, so
                // UnionDefine is only meaningful for Union views.
                json.UnionDefine = JsonConvert.DeserializeObject<UnionDefine>(json.DefineData);
                json.SelectStmt = boTbl.GetFldValue<string>("SelectStmt", i);
                json.CreateStmt = boTbl.GetFldValue<string>("CreateStmt", i);
                json.Description = boTbl.GetFldValue<string>("ViewDesc", i);
                json.BaseTables = boTbl.GetFldValue<string>("BaseTables", i);
                json.JoinCond = boTbl.GetFldValue<string>("JoinCond", i);
                json.Filter = boTbl.GetFldValue<string>("Filter", i);
                json.UseIsNull = boTbl.GetFldValue<int>("UseIsNull", i) != 0;
                json.ClassId = boTbl.GetFldValue<int>("ClassId", i);
                json.Path = boTbl.GetFldValue<string>("Path", i);
                json.Remark = boTbl.GetFldValue<string>("Remark", i);
                json.ClassFullName = boTbl.GetFldValue<string>("ClassFullName", i);
                json.IsDistinct = boTbl.GetFldValue<int>("IsDistinct", i) != 0;
                json.NotAddRcIdRel = boTbl.GetFldValue<int>("NotAddRcIdRel", i) != 0;
                break;
            }
        }
        return json;
    }

    /// <summary>
    /// Clears the repository's buffered values before writing, so nothing from a previously loaded
    /// record is saved with this one. It must run before Add or Update. RealName is forced to Name
    /// first, so the stored real name always follows the view name.
    /// </summary>
    private void _SetBO(ESDBView x, int index = 0)
    {
        x.RealName = x.Name;
        this.ClearValues();
        this._SetBO0(x, index);
        BOTable boTbl = null;
        boTbl = this.SubTable("ES_ViewTable");
        // DtId is given both the current Id and the earlier Id_0, unlike the other columns, which
        // take one value.
        boTbl.SetFldValue("DtId", x.Id, x.Id_0, index, null, Enum_FldValueState.normal, true, false);
        boTbl.SetFldValue("DefineType", (int)x.DefineType, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("DefineData", x.DefineData, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("SelectStmt", x.SelectStmt, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("CreateStmt", x.CreateStmt, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("ViewDesc", x.Description, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("BaseTables", x.BaseTables, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("JoinCond", x.JoinCond, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("Filter", x.Filter, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("UseIsNull", x.UseIsNull ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("ClassId", x.ClassId, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("Remark", x.Remark, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("IsDistinct", x.IsDistinct ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        boTbl.SetFldValue("NotAddRcIdRel", x.NotAddRcIdRel ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
    }

    /// <summary>
    /// Data-reference bookkeeping runs through this helper, so Connect and both JoinTrans overloads
    /// hand it the repository's accessor. That keeps its writes inside the same transaction as the
    /// view row.
    /// </summary>
    private ESDataRef m_oDataRef = new ESDataRef();
    public ESDBViewRepo()
    {
        this.Init_();
    }

    /// <summary>
    /// After the base connection is made, the reference helper joins the accessor that the
    /// connection produced.
    /// </summary>
    public void Connect(CLDBCommon.CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, "");
        this.m_oDataRef.JoinTrans(this.m_oDba);
    }

    public void JoinTrans(CLDBCommon.IDBAccessor dba)
    {
        base.JoinTrans(dba);
        this.m_oDataRef.JoinTrans(this.m_oDba);
    }

    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        this.m_oDataRef.JoinTrans(x);
    }

    /// <summary>
    /// Loads one view by DtId. It returns null when the query fails, when no row matches, or on an
    /// exception. Only the exception path records error 24201 here.
    /// </summary>
    public ESDBView GetOne(int id)
    {
        try
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("DtId", id);
            if (!this.GetOne(false))
            {
                return null;
            }
            if (this.MainTable.RecordNum == 0)
            {
                return null;
            }
            return this._GetBO(0);
        }
		catch (Exception objException)
		{
			this.SetErr(24201,CESEnum_ErrType.Customed,new string[]{objException.Message});
		    return null;
		}
    }

    /// <summary>
    /// Same as the id overload, but filters the main table on DtName, so the first matching record
    /// is mapped.
    /// </summary>
    public ESDBView GetOne(string name)
    {
        try
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("DtName", name);
            if (!this.GetOne(false))
            {
                return null;
            }
            if (this.MainTable.RecordNum == 0)
            {
                return null;
            }
            return this._GetBO(0);
        }
        catch (Exception objException)
        {
            this.SetErr(24201, CESEnum_ErrType.Customed, new string[] { objException.Message });
            return null;
        }
    }

    /// <summary>
    /// Validates and builds the view definition, then writes the row, its data references and the
    /// database view in one transaction. It returns false with the error set on any failure. x is
    /// passed by ref because Id, CreateStmt, DefineData and, for direct SQL, Fields are rewritten
    /// on it.
    /// </summary>
    public bool Save(ref ESDBView x, string replaceDtName = "", string replaceFldNames = "")
    {
        this.ClearErr();
        bool tnaStart = false;
        try
        {
            // For DirectSql views rlt stays empty, so SetDataRef below stores no relations for
            // them. Only GetSpec_ fills it.
            ESType_RuleRelation rlt = new ESType_RuleRelation();
            if (x.DefineType == CESEnum_ViewDefineType.DirectSql)
            {
                if(string.IsNullOrEmpty(x.SelectStmt))
                {
                    this.SetErr(24204);
                    return false;
                }
                // Creates a test view from SelectStmt to check that it runs and to rebuild
                // x.Fields from the columns it returns.
                if (!this._GetSqlFields(ref x))
                {
                    return false;
                }
            }
            else
            {
                // Non-SQL definitions generate SelectStmt and the relation lists in rlt from the
                // view's own spec, optionally renaming tables and fields.
                if (!x.GetSpec_(this.m_oConnState, ref rlt, replaceDtName, replaceFldNames))
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
            }
			
            // The view name is bracket-quoted for the current DBMS, while SelectStmt is inserted
            // as written.
            x.CreateStmt = string.Format("create view {0} as {1}", SqlHelper.AddSquareBrackets(x.Name, dba.DBMSType), x.SelectStmt);
            // Computed before _GenId, which takes the object by ref, so it reflects the state the
            // caller passed in.
            bool add = !x.ExistsInDB || x.Id == 0;
            cPureDt pureDt = x;
            this._GenId(ref pureDt);

            // Fields about to be removed are checked first: if any is still referenced elsewhere,
            // error 24103 is set and nothing has been written yet.
            string ids = x.FldIdsTobeDeleted_();
            if(!string.IsNullOrEmpty(ids))
            {
                this.m_oDataRef.JoinTrans(this.m_oDba);
                if(!this.m_oDataRef.CanDelete_(Enum_DataRef_ObjType.eObjIsDF, ids, false))
                {
                    this.SetErr(24103);
                    return false;
                }
            }

            if (x.DefineType == CESEnum_ViewDefineType.Union)
            {
                x.DefineData = JsonConvert.SerializeObject(x.UnionDefine);
            }
            else
            {
                x.DefineData = "";
            }
            // Fills the table buffers outside the transaction; only the Add or Update, the
            // reference write and the DDL run inside it.
            this._SetBO(x);

            this.BeginTrans(ref tnaStart);
            bool ret = false;
            if (add)
            {
                ret = this.Add(false, "", true);
            }
            else
            {
                // Uses the same Update arguments as RefreshSpec.
                ret = this.Update(false, "ES_DataField", false, "");
            }
            if(!ret)
            {
                return false;
            }

            // Replaces this view's recorded references with the relations from rlt.
            if (!this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInView, x.Id.ToString(), rlt.RelaRtts, rlt.RelaRtfs, rlt.RelaDataTables, rlt.RelaDataFields, ""))
            {
                this.SetErr(this.m_oDataRef.ErrInfo);
                return false;
            }
            // Name_0 holds the previous name, so after a rename the old database view is dropped
            // as well as the current one.
            if (!string.IsNullOrEmpty(x.Name_0))
            {
                this._DropView(x.Name_0);
            }
            this._Create(x.Name, x.CreateStmt);
            ret = this.CommitTrans(ref tnaStart);
            // AfterSave_ runs only after a successful commit, and only when
            // m_bInTransTriggerByOther is false.
            if(ret && !m_bInTransTriggerByOther)
            {
                x.AfterSave_();
            }
            return ret;
        }
        catch (Exception objException)
        {
          this.SetErr(24200,CESEnum_ErrType.Customed,new string[]{objException.Message});
          return false;
        }
        finally
        {
            // Runs on every exit, including the early false returns after BeginTrans, using the
            // flag that BeginTrans set.
            this.EndTrans(tnaStart);
        }
    }

    /// <summary>
    /// Drops any view with this name first, so the create statement cannot collide with an existing
    /// view.
    /// </summary>
    private void _Create(string name, string createStmt)
    {
        this._DropView(name);
        CLDBCommon.cESParams objParams = new CLDBCommon.cESParams();
        this.m_oDba.ExecSql(ref createStmt, objParams, "", false, 0);
    }

    /// <summary>
    /// Builds a drop that is skipped when the view is absent: SQL Server checks sysobjects, other
    /// DBMSs use drop view if exists. The name is escaped three ways for the three placeholders.
    /// {0} doubles single quotes for the N'' literal, {1} doubles ] for the bracketed name, and {2}
    /// doubles double quotes for the quoted name. For example, a]b becomes [a]]b].
    /// </summary>
    private void _DropView(string name)
    {
        CLDBCommon.cESParams objParams = new CLDBCommon.cESParams();
        string sCheckSql = "";
        if (this.m_oDba.DBMSType != DBMSTypes.DBMS_MSSQLServer)
        {
            sCheckSql = "drop view if exists \"{2}\"";
        }
        else
        {
            sCheckSql = "if exists(select * from sysobjects where xType='V' and name=N'{0}')";
            sCheckSql += " drop view [{1}]";
        }
        sCheckSql = string.Format(sCheckSql, name.Replace("'", "''"), name.Replace("]", "]]"), name.Replace("\"", "\"\""));
        this.m_oDba.ExecSql(ref sCheckSql, objParams, "", false, 1, 0);
    }

    /// <summary>
    /// Reads the DtName of the record with this id and drops that database view, then logs the
    /// action. If the name cannot be read it throws, which callers turn into an error result.
    /// </summary>
    private void _DropView(int id)
    {
        this.MainTable.ClearValuesAndFilter();
        this.MainTable.SetFilter("DtId", id);
        if(!this.MainTable.GetOne("DtName", false))
        {
            throw new ESProgException("Error in ESDBView._DropView: " + this.MainTable.ErrDescription);
        }
        string name = this.MainTable.GetFldText("DtName", 0);
        this._DropView(name);
        DBHelper.LogAction(new ESLogItem(ResourceExternal.Name(59617), ResourceExternal.ErrMsg(59618, new string[] { name }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, ""), m_oDba, st);
    }

    /// <summary>
    /// Checks a select statement by creating a uniquely named view from it on a separate accessor
    /// and querying it. Creation and the final drop are committed on that accessor, independent of
    /// the repository's own transaction. The caller owns the returned recordset.
    /// </summary>
    private IESRecordset TestView(string sql)
    {
        IDBAccessor ioDba = null;
        ioDba = DBHelper.CreateDba(st);
        CLDBCommon.cESParams objParams = new CLDBCommon.cESParams();
        // The timestamp suffix keeps test view names from clashing between calls.
        string name = "ES_v_Test_" + Pubfunc.GetTimestamp();
        string createStmt = string.Format("create view {0} as {1}", SqlHelper.AddSquareBrackets(name, ioDba.DBMSType), sql);
        try
        {
            ioDba.ExecSql(ref createStmt, objParams, "", false, 0);
            if(!ioDba.CommitTrans())
            {
                this.SetErr(ioDba.errDescription);
                return null;
            }
            // SQL Server and SQLite fetch at most one row. Other DBMSs use where 1 = 0, which
            // returns the columns with no rows, enough for reading names and types.
            string stmt = string.Format("select top 1 * from {0} as a", name);
            if(ioDba.DBMSType == DBMSTypes.DBMS_SQLITE)
            {
                stmt = string.Format("select * from {0} as a limit 1", name);
            }
            else if (ioDba.DBMSType != DBMSTypes.DBMS_MSSQLServer)
            {
                stmt = string.Format("select * from {0} a where 1 = 0", SqlHelper.AddSquareBrackets(name, ioDba.DBMSType));
            }
            return ioDba.ExecQuery(stmt, objParams);
        }
        catch (Exception objException)
        {
            this.SetErr(objException.Message);
            return null;
        }
        finally
        {
            string sCheckSql = "";
            if (ioDba.DBMSType != DBMSTypes.DBMS_MSSQLServer)
            {
                sCheckSql = "drop view if exists \"{0}\"";
            }
            else
            {
                sCheckSql = "if exists(select * from sysobjects where xType='V' and name=N'{0}')";
                sCheckSql += " drop view [{0}]";
            }
            sCheckSql = string.Format(sCheckSql, name);
            ioDba.ExecSql(ref sCheckSql, objParams, "", false, 1, 0);
            ioDba.CommitTrans();
        }
    }

    /// <summary>
    /// Drops the database view, deletes the record and clears the view's data references in one
    /// transaction. A false from Delete or SetDataRef ends it early, and EndTrans still runs.
    /// </summary>
    public bool Delete(int id)
    {
        bool tnaStart = false;
        try
        {
            this.ClearFilter();
            this.MainTable.SetFilter("DtId", id);
            this.BeginTrans(ref tnaStart);
            // The view's name is read from its row, so it is dropped before the row is deleted.
            this._DropView(id);
            if (!this.Delete(true, false, true))
            {
                return false;
            }
            // Passing empty relation lists removes every reference recorded for this view id.
            if (!this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInView, id.ToString(), "", "", "", "", ""))
            {
                this.SetErr(this.m_oDataRef.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref tnaStart);
        }
        catch (Exception objException)
        {
            this.SetErr(24206,CESEnum_ErrType.Customed,new string[]{objException.Message});
            return false;
        }
        finally
        {
            this.EndTrans(tnaStart);
        }
    }

    /// <summary>
    /// Regenerates the select and create statements from the current spec and rewrites the row and
    /// the database view. DirectSql views return true with nothing changed. Unlike Save it always
    /// updates and skips the check on fields being deleted.
    /// </summary>
    public bool RefreshSpec(ESDBView x, string replaceDtName = "", string replaceFldNames = "")
    {
        if (x.DefineType == CESEnum_ViewDefineType.DirectSql)
        {
            return true;
        }
        bool tnaStart = false;
        try
        {
            ESType_RuleRelation rlt = new ESType_RuleRelation();
            if (!x.GetSpec_(this.m_oConnState, ref rlt, replaceDtName, replaceFldNames))
            {
                this.SetErr(x.ErrInfo);
                return false;
            }
            x.CreateStmt = string.Format("create view {0} as {1}", SqlHelper.AddSquareBrackets(x.Name, dba.DBMSType), x.SelectStmt);
            if (x.DefineType == CESEnum_ViewDefineType.Union)
            {
                x.DefineData = JsonConvert.SerializeObject(x.UnionDefine);
            }
            else
            {
                x.DefineData = "";
            }

            this.BeginTrans(ref tnaStart);
            // Unlike Save, the buffers are filled after the transaction has begun.
            this._SetBO(x);
            if (!this.Update(false, "ES_DataField", false, ""))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(x.Name_0))
            {
                this._DropView(x.Name_0);
            }
            this._Create(x.Name, x.CreateStmt);
            bool ret = this.CommitTrans(ref tnaStart);
            if(ret)
            {
                x.AfterSave_();
            }
            return ret;
        }
        catch(Exception ex)
        {
            this.SetErr("Error in ESDBView:RefreshSpec: " + ex.Message);
            return false;
        }
        finally
        {
            this.EndTrans(tnaStart);
        }
    }

    /// <summary>
    /// Returns true when the statement could be turned into a view and queried. A null recordset
    /// from TestView gives false without a dispose call.
    /// </summary>
    public bool VerifySelectSql(string stmt)
    {
        try
        {
            using (IESRecordset rs = this.TestView(stmt))
            {
                return rs != null;
            }
        }
        catch(Exception ex)
        {
            this.SetErr(24203,CESEnum_ErrType.Customed,new string[]{ex.Message});
            return false;
        }
    }

    /// <summary>
    /// Rebuilds x.Fields to match the columns of the direct SQL result, in result order. Fields
    /// whose names are not among the columns end up absent from the new collection.
    /// </summary>
    private bool _GetSqlFields(ref ESDBView x)
    {
        try
        {
            if (x.DefineType != CESEnum_ViewDefineType.DirectSql)
            {
                return true;
            }
            IESRecordset rs = this.TestView(x.SelectStmt);
            if (rs == null)
            {
                return false;
            }
            using (rs)
            {
                string colName = "";
                ESDBField fld = null;
                ESDBField fldOri = null;
                ESDBFields fnew = new ESDBFields();
                for (int f = 0; f < rs.fieldCount; f++)
                {
                    colName = rs.get_fieldName(f);
                    if(x.Fields.ContainsKey(colName))
                    {
                        // A field with the same column name is reused, so settings already on it
                        // are kept.
                        fld = x.Fields.Item(colName);
                    }
                    else
                    {
                        fld = new ESDBField();
                        x.Fields.Add(colName, fld, 0);
                    }
                    // Fields_0 holds the earlier field set; its Id is carried over to a field that
                    // has none yet, so a reused column keeps its identity.
                    if(x.Fields_0.ContainsKey(colName))
                    {
                        fldOri = x.Fields_0.Item(colName);
                        if(fld.Id == 0)
                        {
                            fld.Id = fldOri.Id;
                        }
                    }
                    fld.Name = colName;
                    fld.BaseType = DBHelper.DataType2BaseType(rs.get_fieldType(f));
                    fld.RealName = SqlHelper.AddSquareBrackets(colName, dba.DBMSType);
                    fld.Expr = fld.RealName;
                    // Numbering is one-based in column order: for select a, b, field a gets No 1
                    // and b gets No 2.
                    fld.No = f + 1;
                    fnew.Add(colName, fld, fld.Id);
                }
                x.Fields = fnew;
            }
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr(24203,CESEnum_ErrType.Customed,new string[]{ex.Message});
            return false;
        }
    }

    /// <summary>
    /// Saves x as a new view under newName. ExistsInDB false and Id 0 send Save down the add path.
    /// Name_0 is cleared so Save does not drop the source view. Field ids are zeroed so new ones
    /// are generated. A log entry is then written whether or not Save succeeded.
    /// </summary>
    public bool CopyNew(ref ESDBView x, string newName)
    {
        try
        {
            string oldName = x.Name;
            x.ExistsInDB = false;
            x.Name = newName;
            x.Name_0 = "";
            x.Id = 0;
            x.Id_0 = 0;
            for(int i = 0; i < x.Fields.Count; i++)
            {
                x.Fields[i].Id = 0;
                x.Fields[i].Id_0 = 0;
            }
            x.RefreshDesigner_(this.m_oConnState);
            bool ret = this.Save(ref x);

            ESLogItem log = new ESLogItem(ResourceExternal.Name(53130), ResourceExternal.ErrMsg(53131, new string[] { oldName, newName}), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            ESLogRepo repo = new ESLogRepo();
            repo.Connect(this.st);
            repo.Add(log);

            return ret;
        }
        catch(Exception ex)
        {
            this.SetErr("Error in ESDBView.CopyNew: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns one page of rows from the named view, with the total count in rowCount. A non-empty
    /// filter becomes an OR search across the view's columns, using values bound through objParams.
    /// </summary>
    public bool GetData(string viewName, int pageSize, int pageNo, ref int rowCount, 
        ref IESRecordset rs, string filter="")
    {
        try
        {
            string selectFlt = "";
            CLDBCommon.cESParams objParams = new CLDBCommon.cESParams();
            if(!string.IsNullOrEmpty(filter))
            {
                // Loads the view definition to learn each column's base type and quoted RealName.
                var view = this.GetOne(viewName);
                for (int i = 0; i < view.Fields.Count; i++)
                {
                    ESDBField colItem = view.Fields[i];
                    if(colItem.BaseType == CESEnum_BaseType.esBaseTypeString)
                    {
                        // String columns match anywhere, because the value bound is %filter%.
                        Pubfunc.f_appItemToList(
                            string.Format(" {0} like <{0}> ESCAPE '''' ", colItem.RealName),
                                                   ref selectFlt, " or ");
                        DBHelper.SetCol(ref objParams, "<" + colItem.RealName + ">",
                            "%" + filter + "%", (CLDBCommon.ESDataTypes) 1);
                    }
                    else if(colItem.BaseType == CESEnum_BaseType.esBaseTypeNum && Pubfunc.IsNumeric(filter))
                    {
                        Pubfunc.f_appItemToList(
                            string.Format(" {0} = <{0}> ", colItem.RealName),
                                    ref selectFlt, " or ");
                        DBHelper.SetCol(ref objParams, "<" + colItem.RealName + ">",
                            filter, (CLDBCommon.ESDataTypes) 3);
                    }

                }
            }
            string stmt = "select * from " + SqlHelper.AddSquareBrackets(viewName, m_oDba.DBMSType);
            if(!string.IsNullOrEmpty(selectFlt))
            {
                stmt = stmt + " where " + selectFlt;
            }
            // MakeSql fills the <...> placeholders from objParams for the connected DBMS before
            // paging is applied.
            stmt = SqlHelper.MakeSql(stmt, objParams, m_oConnState.dbmsType);
            rs = SqlHelper.getPageData(this.m_oDba, stmt, pageSize, pageNo, ref rowCount, this.st.dbMajorVersion);
            if (rs == null)
            {
                this.SetErr(this.m_oDba.errDescription, this.m_oDba.errNumber, CESEnum_ErrType.Customed);
                return false;
            }
            return true;
        }
        catch(Exception ex)
        {
            this.SetErr("Error in ESDBView.GetData: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns all views, or only those whose DtId is in the comma-separated ids. Each view is
    /// keyed by its name and Id. A non-numeric id makes int.Parse throw, so null is returned with
    /// an error.
    /// </summary>
    public ESDBViews GetAll(string ids = "")
    {
        try
        {
            this.ClearValuesAndFilter();
            if (!string.IsNullOrEmpty(ids))
            {
                string[] items = ids.Split(',');
                // The first id sets the filter and each later one is added to it, giving a list of
                // allowed DtIds.
                this.MainTable.SetFilter("DtId", int.Parse(items[0]));
                for (int i = 1; i < items.Length; i++)
                {
                    this.MainTable.AddValue2Filter("DtId", int.Parse(items[i]));
                }
            }
            // Limits the sub table to linked rows, since every saved view has a positive DtId.
            this.SubTable("ES_ViewTable").SetFilter("DtId", 0, ">");
            if (!this.GetList(false))
            {
                return null;
            }
            ESDBViews views = new ESDBViews();
            ESDBView view = null;
            for (int ir = 0; ir < this.MainTable.RecordNum; ir++)
            {
                view = this._GetBO(ir);
                views.Add(view.Name, view, view.Id);
            }
            return views;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESDBView.GetAll: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Like GetAll, but also loads the designer access sub table, limited to userId when it is
    /// non-zero, and orders the views by UpdTime, newest first.
    /// </summary>
    public ESDBViews GetAllForDesigner(int userId = 0)
    {
        try
        {
            this.ClearValuesAndFilter();
            BOTable boTbl = null;
            boTbl = this.SubTable("ES_DtDesignAcl");
            if(userId != 0)
            {
                boTbl.SetFilter("UserId", userId);
            }
            boTbl = this.SubTable("ES_ViewTable");
            boTbl.SetFilter("DtId", 0, ">");
            string selectSub = "ES_ViewTable,ES_DtDesignAcl";
            if (!this.GetList(false, false, "UpdTime desc", false, "", selectSub))
            {
                return null;
            }
            ESDBViews views = new ESDBViews();
            ESDBView view = null;
            for (int ir = 0; ir < this.MainTable.RecordNum; ir++)
            {
                view = this._GetBO(ir);
                views.Add(view.Name, view, view.Id);
            }
            return views;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESDBView.GetAllForDesigner: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Appends the ids and names of templates whose table settings use any table listed in the
    /// view's BaseTables, leaving existing list contents in place. It always returns true.
    /// </summary>
    public bool GetDependTmps(int dtId, ref string rtIds, ref string rtNames)
    {
        // Both sides are wrapped in commas so only whole names match: with BaseTables
        // Orders,Items, ,Items, is found in ,Orders,Items, but ,Item, is not. Tables whose name
        // contains sys_ are skipped, and the concatenation operator is + on SQL Server and ||
        // elsewhere.
        string stmt = string.Format(
           "select tmp.RtId,tmp.RtName from es_rtts rtts join es_tmp tmp on rtts.rtId = tmp.rtId  where exists( select DtId from ES_DataTable " +
           " dt where CharIndex( ',' {1} DtName {1} ',',(select ',' {1} BaseTables {1} ',' from ES_ViewTable where DtId = '{0}')) > 0 and CharIndex('sys_',dtName) = 0 and rtts.dtId = dt.dtId)", dtId,
            m_oDba.DBMSType == DBMSTypes.DBMS_MSSQLServer ? "+" : "||");
        // Oracle and SQLite get a different function name in place of CharIndex.
        if (this.m_oDba.DBMSType == DBMSTypes.DBMS_Oracle)
        {
            stmt = stmt.Replace("CharIndex", "position");
        }
        else if (this.m_oDba.DBMSType == DBMSTypes.DBMS_SQLITE)
        {
            stmt = stmt.Replace("CharIndex", "fcharindex");
        }
        CLDBCommon.cESParams objParams = new CLDBCommon.cESParams();
        CLDBCommon.IESRecordset rs = this.m_oDba.ExecQuery(stmt, objParams);
        while (!rs.eof)
        {
            Pubfunc.f_appItemToList(rs.get_fieldsText(0), ref rtIds);
            Pubfunc.f_appItemToList(rs.get_fieldsText(1), ref rtNames);
            rs.MoveNext();
        }
        return true;
    }

    /// <summary>
    /// Fills view from an import element and saves it. A DirectSql attribute selects the two-table
    /// or direct SQL type; without it, DefineType and the JSON DefineData are read. The result is
    /// whatever Save returns.
    /// </summary>
    public bool FromXml(XmlElement elem, ESDBView view)
    {
        view.Name = elem.GetAttribute("Name");
        view.UseIsNull = (elem.GetAttribute("UseIsNull") == "1" ? true : false);
        view.Description = elem.GetAttribute("Description");
        view.BaseTables = elem.GetAttribute("BaseTables");
        view.JoinCond = elem.GetAttribute("JoinCond");
        view.Filter = elem.GetAttribute("Filter");
        view.SelectStmt = elem.GetAttribute("SelectStmt");
        view.CreateStmt = elem.GetAttribute("CreateStmt");
        if (elem.HasAttribute("DirectSql"))
        {
            view.DefineType = elem.GetAttribute("DirectSql") == "0" ? CESEnum_ViewDefineType.TwoTable : CESEnum_ViewDefineType.DirectSql;
        }
        else
        {
            view.DefineType = (CESEnum_ViewDefineType)int.Parse(elem.GetAttribute("DefineType"));
            view.DefineData = elem.GetAttribute("DefineData");
            view.UnionDefine = JsonConvert.DeserializeObject<UnionDefine>(view.DefineData);
        }
        view.ClassFullName = elem.GetAttribute("ClassFullName");
        view.Remark = elem.GetAttribute("Remark");
        view.IsDistinct = elem.GetAttribute("IsDistinct") == "1";
        view.NotAddRcIdRel = elem.GetAttribute("NotAddRcIdRel") == "1";
        // The class path is resolved to a ClassId, importing it through the class repository.
        if(!string.IsNullOrEmpty(view.ClassFullName))
        {
            ESViewClassRepo classObj = new ESViewClassRepo();
            classObj.Connect(this.m_oConnState);
            view.ClassId = classObj.Import(view.ClassFullName);
        }
        // A view new to this database gets a designer ACL entry giving the importing user query,
        // rewrite and map rights.
        if(!view.ExistsInDB)
        {
            CESType_DtDesignerACI aci = new CESType_DtDesignerACI();
            aci.UserId = this.m_oConnState.loginInfo.userId;
            aci.Qry = true;
            aci.Rewrite = true;
            aci.Map = true;
            view.Acl.Add(aci);
        }
        // The first child element holds one child per field. A field already on the view only
        // takes the imported DataFormat and Expr, and any other field is added whole.
        XmlElement eleFlds = (XmlElement)elem.FirstChild;
        ESDBField fld;
        for(int i = 0; i < eleFlds.ChildNodes.Count; i++)
        {
            fld = new ESDBField();
            fld.FromXml((XmlElement)eleFlds.ChildNodes[i]);
            if(view.Fields.ContainsKey(fld.Name))
            {
                view.Fields.Item(fld.Name).DataFormat = fld.DataFormat;
                view.Fields.Item(fld.Name).Expr = fld.Expr;
            }
            else
            {
                view.Fields.Add(fld);
            }
        }
        return this.Save(ref view);
    }
}
/// <summary>
/// One step of a delete task: its RtId, its position, and an optional condition as an expression
/// and a spec.
/// </summary>
public class CESType_DelStep
{
    public string RtId = "";
    public int StepNo;
    public bool HasCond;
    public string CondExp = "";
    public string CondSpec = "";

    internal int TaskId;
}
/// <summary>
/// Automatic task whose type is fixed to DelData in the constructor, with an ordered list of delete
/// steps.
/// </summary>
public class ESDelTask : ESAutoTask
{
    private List<CESType_DelStep> m_lSteps = new List<CESType_DelStep>();
    public ESDelTask() : base()
    {
        this.TaskType = CESEnum_AutoTaskType.DelData;
    }

    /// <summary>
    /// Returns the live list, so callers add or remove steps on it directly.
    /// </summary>
    public List<CESType_DelStep> Steps
    {
        get
        {
            {
                return this.m_lSteps;
            }
        }
    }

    public int StepCount
    {
        get 
        { 
            return this.m_lSteps.Count;
        }
    }

    /// <summary>
    /// Returns the step at index i, or null when i is at or past the number of steps.
    /// </summary>
    public CESType_DelStep Step(int i)
    {
        if(this.m_lSteps.Count > i)
        {
            return this.m_lSteps[i];
        }
        return null;
    }
}
/// <summary>
/// Typed list of delete tasks with no behaviour beyond its base list.
/// </summary>
public class ESDelTasks : BOList<ESDelTask>
{
    public ESDelTasks()
    {
    }
}
