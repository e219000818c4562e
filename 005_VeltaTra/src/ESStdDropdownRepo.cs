/*
 * Keeps dropdown standard definitions in the database and builds the list of choices a dropdown
 * offers. Init_ declares the schema: the ES_FillStd main table read through the ES_v_StdDropdown
 * view, plus the ES_StdValSet and ES_StdFld child tables. _SetBO copies an ESStdDropdown into the
 * table buffers and _GetBO reads a buffered row back. Add, Update and Delete save those buffers
 * inside one transaction that also rewrites data references, and Update and RefreshSpec also
 * refresh template versions. Execute turns a definition into a recordset, and FromXml_ imports a
 * definition or reuses one that already has the name. Connect or JoinTrans must run first so the
 * base class and both helper objects share one accessor.
 */
using System;
using CLDBCommon;
using System.Xml;

public class ESStdDropdownRepo : BOSet
{
    /// <summary>
    /// Writes the reference records that link a standard to the tables, fields and other items it
    /// uses; Add, Update and Delete each call SetDataRef on it before committing.
    /// </summary>
    ESDataRef m_oDataRef = new ESDataRef();
    /// <summary>
    /// Only RefreshVer is called on it, from Update and RefreshSpec, keyed by the standard id as a
    /// string.
    /// </summary>
    ESTmpBase m_oTmpRef = new ESTmpBase();

    /// <summary>
    /// Codes passed to SetErr, LogAction and GetErrMsg. not_found evaluates to 38700, just below
    /// the log and error codes; each save operation has a function code for LogAction and a
    /// description code for GetErrMsg.
    /// </summary>
    enum ErrCode : int
    {
        not_found = 38000 + 700,
        add_logFunc = 38701,
        add_logDesc = 38702,
        upd_logFunc = 38703,
        upd_logDesc = 38704,
        del_logFunc = 38705,
        del_logDesc = 38706,
        add_error = 38711,
        upd_error = 38712,
        del_error = 38713,
        Undefined = -1
    }

    public ESStdDropdownRepo()
    {
        Init_();
    }

    /// <summary>
    /// The base connects first; m_oDba is read only afterwards, so both helpers receive the
    /// accessor that call set up.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB);
        m_oDataRef.JoinTrans(m_oDba);
        m_oTmpRef.JoinTrans(m_oDba);
    }

    /// <summary>
    /// Lets an outside caller share its accessor with the base class and both helpers, so their
    /// writes go through the same connection.
    /// </summary>
    public void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);
        m_oDataRef.JoinTrans(dba);
        m_oTmpRef.JoinTrans(dba);
    }

    /// <summary>
    /// Same sharing as the accessor overload, but starting from an operator object.
    /// </summary>
    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        m_oDataRef.JoinTrans(x);
        m_oTmpRef.JoinTrans(x);
    }

    /// <summary>
    /// The first eighteen main fields are stored columns written by _SetBO. The last eight carry an
    /// extra trailing true flag and no display name; _SetBO never writes them, but _GetBO reads
    /// most of them and GetAll filters on Path.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_FillStd", "ES_v_StdDropdown");

        AddFldInMain("StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("StdName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100);
        AddFldInMain("StdType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("BuiltIn", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("BuiltInId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("DsType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("DtId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("Filter", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInMain("Expr", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("CreUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("CreUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50);
        AddFldInMain("CreTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("UpdUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("UpdUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50);
        AddFldInMain("UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "", 0);
        AddFldInMain("OtherCanUpd", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("UseIsNull", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ClassId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("Path", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ClassFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DtName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("VFldId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("VFldName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdFldId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdFldName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdType", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);

        // _SetBO always writes the dropdown StdType, so within this repository the name alone
        // tells records apart under this key.
        MainTable.AddAk("StdName,StdType", 0);

        //values
        AddSubTable("ES_StdValSet", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "VNo");
        // StdId and VNo are the two fields flagged true, and VNo holds each value's position in
        // the list.
        AddFldInSub("ES_StdValSet", "StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdValSet", "VNo", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdValSet", "Value", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInSub("ES_StdValSet", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);

        // Cascade delete, so removing a standard also removes its value rows.
        AddFk("ES_StdValSet", "StdId", "StdId", Enum_DelAction.cascade);

        //fields
        AddSubTable("ES_StdFld");

        AddFldInSub("ES_StdFld", "FldId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "Op", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "OrdType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdFld", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);

        AddFk("ES_StdFld", "StdId", "StdId", Enum_DelAction.cascade);
        // ES_RTF_STD has no AddSubTable call; it is declared only as a cascade target keyed on
        // StdId.
        AddFk("ES_RTF_STD", "StdId", "StdId", Enum_DelAction.cascade);
    }

    /// <summary>
    /// Builds one object from buffered main row index. The loaded id and name are also stored as
    /// Id_0 and Name_0, which _SetBO later passes as the original values next to the current ones.
    /// </summary>
    private ESStdDropdown _GetBO(int index = 0)
    {
        ESStdDropdown x = new ESStdDropdown();

        x.ExistsInDB = true;

        x.Id = MainTable.GetFldValue<int>("StdId", index);
        x.Id_0 = x.Id;
        x.Name = MainTable.GetFldValue<string>("StdName", index);
        x.Name_0 = x.Name;
        x.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", index) != 0;
        x.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", index);
        x.Ds.DsType = MainTable.GetFldValue<int>("DsType", index);
        x.Ds.DtId = MainTable.GetFldValue<int>("DtId", index);
        x.Ds.DtName = MainTable.GetFldValue<string>("DtName", index);
        x.Ds.DtFilter = MainTable.GetFldValue<string>("Filter", index);
        x.Ds.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", index) != 0;
        x.ExpSpec = MainTable.GetFldValue<string>("Expr", index);
        x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
        x.CreUName = MainTable.GetFldValue<string>("CreUName", index);
        x.CreTime = MainTable.GetFldValue<System.DateTime>("CreTime", index);
        x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
        x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
        x.UpdTime = MainTable.GetFldValue<System.DateTime>("UpdTime", index);
        x.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", index) != 0;
        x.ClassId = MainTable.GetFldValue<int>("ClassId", index);
        x.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", index);
        x.VFldId = MainTable.GetFldValue<int>("VFldId", index);
        x.VFldName = MainTable.GetFldValue<string>("VFldName", index);
        x.OrderFldId = MainTable.GetFldValue<int>("OrdFldId", index);
        x.OrderFldName = MainTable.GetFldValue<string>("OrdFldName", index);
        x.OrderType = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdType", index);

        // Only value-set standards get their values. After GetAll the child buffer can hold rows
        // for several standards, so each row is matched on StdId. ES_StdFld rows are never read
        // back; the value and order fields come from the view columns instead.
        if (x.Ds.DsType == 0) //value set
        {
            BOTable bot = SubTable("ES_StdValSet");
            x.ValSet.Clear();
            CESType_StdValItem item;
            for (int i = 0; i < bot.RecordNum; i++)
            {
                if (bot.GetFldValue<int>("StdId", i) == x.Id)
                {
                    item = new CESType_StdValItem();
                    item.Val = bot.GetFldValue<string>("Value", i);
                    x.ValSet.Add(item);
                }
            }
        }

        return x;
    }

    /// <summary>
    /// Clears every buffer first, so rows from an earlier call cannot leak into this save.
    /// </summary>
    private void _SetBO(ESStdDropdown x)
    {
        ClearValues();

        int i = 0;
        MainTable.SetFldValue("StdId", x.Id, x.Id_0, 0);
        MainTable.SetFldValue("StdName", x.Name, x.Name_0);
        // The type is written as Dropdown for both the current and the original value, so every
        // record saved here has that StdType.
        MainTable.SetFldValue("StdType", (int)Enum_esStdType.Dropdown, (int)Enum_esStdType.Dropdown, 0);
        MainTable.SetFldValue("BuiltIn", x.BuiltIn ? 1 : 0);
        MainTable.SetFldValue("BuiltInId", x.BuiltInId);
        MainTable.SetFldValue("DsType", x.Ds.DsType);
        MainTable.SetFldValue("DtId", x.Ds.DtId);
        MainTable.SetFldValue("Filter", x.Ds.DtFilter);
        MainTable.SetFldValue("UseIsNull", x.Ds.UseIsNull ? 1 : 0);
        MainTable.SetFldValue("Expr", x.ExpSpec);
        MainTable.SetFldValue("CreUId", x.CreUid);
        MainTable.SetFldValue("CreUName", x.CreUName);
        MainTable.SetFldValue("CreTime", x.CreTime);
        MainTable.SetFldValue("UpdUId", x.UpdUid);
        MainTable.SetFldValue("UpdUName", x.UpdUName);
        MainTable.SetFldValue("UpdTime", x.UpdTime);
        MainTable.SetFldValue("OtherCanUpd", x.OtherCanDesign ? 1 : 0);
        MainTable.SetFldValue("ClassId", x.ClassId);

        // Writes one row per list entry, with VNo set to the list position. For example, ValSet
        // ["A","B"] becomes rows (VNo 0, "A") and (VNo 1, "B").
        if (x.Ds.DsType == 0) //value set
        {
            BOTable bot = SubTable("ES_StdValSet");
            for (int j = 0; j < x.ValSet.Count; j++)
            {
                bot.SetFldValue("StdId", x.Id, x.Id_0, j);
                bot.SetFldValue("VNo", j, j);
                bot.SetFldValue("Value", x.ValSet[j].Val, j);
            }
        }
        else //data set
        {
            // A data set needs row 0 for the value field with Op Value. A second row with Op Ord
            // and the order direction is added only when OrderType is not None, so an unordered
            // dropdown stores one row.
            BOTable bot = SubTable("ES_StdFld");
            int j = 0;

            bot.SetFldValue("StdId", x.Id, x.Id_0, j);
            bot.SetFldValue("FldId", x.VFldId, j);
            bot.SetFldValue("Op", (int)CESEnum_OpType.Value, j);


            if (x.OrderType != CESEnum_OrdType.None)
            {
                j++;
                bot.SetFldValue("StdId", x.Id, x.Id_0, j);
                bot.SetFldValue("FldId", x.OrderFldId, j);
                bot.SetFldValue("Op", (int)CESEnum_OpType.Ord, j);
                bot.SetFldValue("OrdType", (int)x.OrderType, j);
            }
        }
    }
    /// <summary>
    /// Returns null on two paths: the base read fails, or it succeeds with no rows, in which case
    /// not_found is recorded.
    /// </summary>
    public ESStdDropdown GetOne(int id)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("StdId", id);
        if (!base.GetOne())
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            SetErr((int)ErrCode.not_found);

            return null;
        }

        return _GetBO();
    }

    /// <summary>
    /// The name must match StdName through the filter. The parameterless GetOne call resolves to
    /// the base class, because neither overload here takes zero arguments.
    /// </summary>
    public ESStdDropdown GetOne(string name)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("StdName", name);
        if (!GetOne())
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            SetErr((int)ErrCode.not_found);

            return null;
        }

        return _GetBO();
    }

    /// <summary>
    /// The id is drawn from the system sequence and assigned to x before the transaction starts. If
    /// any later step fails, x keeps that new id even though nothing was saved.
    /// </summary>
    public bool Add(ref ESStdDropdown x)
    {
        // BeginTrans reports through this flag whether the call opened its own transaction. The
        // finally block passes it to EndTrans, so early false returns and exceptions also end it.
        bool bHasOwnTran = false;
        try
        {
            // Data-source standards regenerate their expression before the designer refresh and
            // the buffer copy, so the saved Expr matches the current table and fields.
            if (x.Ds.DsType == 1)
            {
                x.GetSpec_(m_oConnState);
            }

            //获取新的唯一id
            int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId);
            x.Id = id;

            x.RefreshDesigner_(m_oConnState);

            _SetBO(x);
            BeginTrans(ref bHasOwnTran);
            if (!Add())
            {
                return false;
            }
            // References are written inside the same transaction as the record, from the relation
            // lists that x carries.
            if (!(m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields)))
            {
                SetErr(m_oDataRef.ErrInfo);
                return false;
            }

            bool bRst = CommitTrans(ref bHasOwnTran);

            // AfterSave_ and the log entry run only when the commit succeeds.
            if (bRst)
            {
                x.AfterSave_();
            }

            if (bRst)
            {
                LogAction((int)ErrCode.add_logFunc, GetErrMsg((int)ErrCode.add_logDesc, x.Name));
            }
            return bRst;
        }
        catch (Exception ex)
        {
            SetErr((int)ErrCode.add_error, CESEnum_ErrType.Customed, ex.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bHasOwnTran);
        }
    }

    /// <summary>
    /// Follows the same steps as Add but keeps the existing id. _SetBO passes Id_0 and Name_0 as
    /// original values next to the current ones. After the data references, the template version
    /// for this standard is refreshed before the commit.
    /// </summary>
    public bool Update(ref ESStdDropdown x)
    {
        bool bHasOwnTran = false;
        try
        {
            if (x.Ds.DsType == 1)
            {
                x.GetSpec_(m_oConnState);
            }

            x.RefreshDesigner_(m_oConnState);
            _SetBO(x);
            BeginTrans(ref bHasOwnTran);
            if (!Update())
            {
                return false;
            }

            if (!(m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields)))
            {
                SetErr(m_oDataRef.ErrInfo);
                return false;
            }

            // A failure here returns false before CommitTrans, so the record and reference writes
            // are not committed by this call.
            if (!m_oTmpRef.RefreshVer(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
            {
                SetErr(m_oTmpRef.ErrInfo);
                return false;
            }

            bool bRst = CommitTrans(ref bHasOwnTran);

            if (bRst)
            {
                x.AfterSave_();
            }

            if (bRst)
            {
                LogAction((int)ErrCode.upd_logFunc, GetErrMsg((int)ErrCode.upd_logDesc, x.Name));
            }
            return bRst;
        }
        catch (Exception ex)
        {
            SetErr((int)ErrCode.upd_error, CESEnum_ErrType.Customed, ex.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bHasOwnTran);
        }
    }

    /// <summary>
    /// Selects the record by id only. The three flags are passed to the base Delete, and the child
    /// rows follow the cascade keys declared in Init_.
    /// </summary>
    public bool Delete(int id, string name = "")
    {
        bool bHasOwnTran = false;
        try
        {
            base.ClearFilter();
            MainTable.SetFilter("StdId", id);

            BeginTrans(ref bHasOwnTran);

            if (!Delete(true, false, true))
            {
                return false;
            }

            // SetDataRef is called with the id and no relation lists, unlike the calls in Add and
            // Update.
            if (!(m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, id.ToString())))
            {
                SetErr(m_oDataRef.ErrInfo);
                return false;
            }

            // If the commit fails, the log entry is skipped and the method returns false.
            bool bRst = CommitTrans(ref bHasOwnTran);
            if (bRst)
            {
                // The log description gets an empty string instead of a name.
                LogAction((int)ErrCode.del_logFunc, GetErrMsg((int)ErrCode.del_logDesc, ""));
            }

            return bRst;
        }
        catch (Exception ex)
        {
            SetErr((int)ErrCode.del_error, CESEnum_ErrType.Customed, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bHasOwnTran);
        }
    }

    /// <summary>
    /// Picks one of three sources in fixed order. A nonzero BuiltInId wins whatever DsType says;
    /// otherwise DsType 0 reads stored values and any other DsType evaluates the rule expression.
    /// Exceptions become a recorded error and null.
    /// </summary>
    public IESRecordset Execute(ESStdDropdown x)
    {
        try
        {
            IESRecordset dropRst = null;
            if (x.BuiltInId != 0)
            {
                string sql = "";
                cESParams param = new cESParams();
                // Each built-in id maps to a fixed query with no parameters, returning a single
                // name column.
                switch ((Enum_esSysStd)x.BuiltInId)
                {
                    case Enum_esSysStd.esCboDept:
                        sql = "select deptName from es_dept order by path";
                        break;
                    case Enum_esSysStd.esCboRole:
                        sql = "select roleName from es_role where canassign=1";
                        break;
                    case Enum_esSysStd.esCboUser:
                        sql = "select userName from es_user";
                        break;
                }
                dropRst = m_oDba.ExecQuery(sql, param);
                return dropRst;
            }

            if (x.Ds.DsType == 0) //值集
            {
                // Clears the child buffer's values and filter first, so rows left from GetAll or
                // _SetBO do not affect the query for this id.
                BOTable bot = SubTable("ES_StdValSet");
                bot.ClearValuesAndFilter();
                bot.SetFilter("StdId", x.Id);
                dropRst = bot.GetRs(false, "Value", "VNo");
                if (dropRst == null)
                {
                    SetErr(bot.ErrInfo);
                    return null;
                }
            }
            else//数据源
            {
                // A new rule agent is connected with this repository's connection state and local
                // key to evaluate the stored expression.
                cRuleAgent ra = new cRuleAgent();
                ra.Connect(m_oConnState, "", m_sLocalDbKey);
                dropRst = ra.ApplySimple(x.ExpSpec, 0, 1);
                if (dropRst == null)
                {
                    SetErr(ra.ErrInfo);
                    return null;
                }

                // The evaluated rows pass through DBHelper.DataDecryptSM4_rs before they are
                // returned; the value-set and built-in paths skip this step.
                dropRst = DBHelper.DataDecryptSM4_rs(dropRst);
            }

            return dropRst;
        }
        catch (Exception e)
        {
            SetErr("Error in StdDropDown.Execute: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Rewrites only Filter and Expr for a data-source standard, for example after a table or field
    /// is renamed. Value sets return true at once with no database work.
    /// </summary>
    public bool RefreshSpec(ref ESStdDropdown x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
    {
        if (x.Ds.DsType == 0)//值集
        {
            return true;
        }
        bool bHasOwnTran = false;
        try
        {
            // A supplied accessor is shared with the base class and both helpers before any write.
            if (dba != null)
            {
                JoinTrans(dba);
            }

            ESType_RuleRelation rela = new ESType_RuleRelation();
            //必须先 获取 表达式，否则 后续 语句刷新的 表名 可能是旧的 String.Empty
            x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);

            MainTable.ClearValues();
            // StdId is passed as both the current and the original value, so the update addresses
            // the existing row by its id.
            MainTable.SetFldValue("StdId", x.Id, x.Id, 0);
            MainTable.SetFldValue("Filter", x.Ds.DtFilter);
            MainTable.SetFldValue("Expr", x.ExpSpec);
            BeginTrans(ref bHasOwnTran);
            // The field list limits the write to Filter and Expr, so the other columns of the row
            // are left as they are.
            if (!MainTable.Update2DB(-1, "", "Filter,Expr"))//filter 需要刷新 因为表名可能重命名了
            {
                ThrowError(MainTable.ErrInfo);
            }
            if (!m_oTmpRef.RefreshVer(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
            {
                ThrowError(m_oTmpRef.ErrInfo);
            }
            return CommitTrans(ref bHasOwnTran);
        }
        catch (Exception e)
        {
            SetErr("Error in StdDropDown.RefreshSpec: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bHasOwnTran);
        }
    }

    /// <summary>
    /// Runs _SetBO, which clears and overwrites every buffer, so it should not sit between filling
    /// buffers and saving them. msg is set only when the check fails.
    /// </summary>
    public bool CheckUnique(ESStdDropdown x, ref string msg)
    {
        _SetBO(x);
        bool b = MainTable.CheckUnique();
        if (b == false)
        {
            msg = MainTable.ErrDescription;
        }
        return b;
    }

    /// <summary>
    /// Loads matching public standards, then, when a designer id is given, adds that designer's
    /// private ones. The results are keyed by name, and withDetail is passed negated to GetList.
    /// Exceptions, including a non-numeric entry in Ids, return null.
    /// </summary>
    public ESStdDropdowns GetAll(CESType_FilterDropdown filter, bool withDetail = false)
    {
        try
        {
            ESStdDropdowns dps = new ESStdDropdowns();
            ESStdDropdown item = null;

            ClearValuesAndFilter();

            if (filter.ClassId != 0)
            {
                // Matches paths that contain the class id between dots. For example, ClassId 12
                // gives "%.12.%".
                MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
            }

            if (filter.FromDbOnly)
            {
                MainTable.SetFilter("DsType", 1);
            }

            // For example, Ids "3,7" sets an in-filter on 3 and then adds 7. int.Parse throws on
            // an empty or non-numeric entry, which ends in the catch.
            if (!String.IsNullOrEmpty(filter.Ids))
            {
                string[] idArray = filter.Ids.Split(',');
                MainTable.SetFilter("StdId", int.Parse(idArray[0]), "in");
                for (int i = 1; i < idArray.Length; i++)
                {
                    MainTable.AddValue2Filter("StdId", int.Parse(idArray[i]));
                }
            }

            //非设计器只读取 公开的资源
            MainTable.SetFilter("OtherCanUpd", 1);

            if (!GetList(true, false, "", !withDetail))
            {
                return null;
            }

            // 非设计器也需要 获取 自己创建的 私有的 标准类型
            if (filter.DesignerId != 0)
            {
                MainTable.SetFilter("OtherCanUpd", 0);// 为0 代表 只有自己能够用
                MainTable.SetFilter("CreUId", filter.DesignerId);
                if (!GetList(true, true, "", !withDetail))
                {
                    return null;
                }
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                item = _GetBO(i);
                // Items are keyed by name. Unlike the string overload, the id is not passed.
                dps.Add(item.Name, item);
            }
            return dps;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdDropdownRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// No OtherCanUpd filter is set, so private standards are returned as well as public ones. Each
    /// item is added with its id in addition to its name.
    /// </summary>
    public ESStdDropdowns GetAll(string stdIds)
    {
        try
        {
            ESStdDropdowns dps = new ESStdDropdowns();
            ESStdDropdown item = null;

            ClearValuesAndFilter();

            MainTable.SetFilterIn("StdId", stdIds);

            if (!GetList(true, false, "", false, "", "", false, false))
            {
                return null;
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                item = _GetBO(i);
                dps.Add(item.Name, item, item.Id);
            }

            return dps;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdDropdownRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    private IESRecordset GetRs(CESType_FilterDropdown filter)
    {
        try
        {
            BOTable bot = SubTable("ES_v_StdDropdown_1");
            bot.ClearValuesAndFilter();
            // Unlike GetAll, a designer id here restricts the rows to that creator instead of
            // adding private rows to the public ones.
            if (filter.DesignerId != 0) //设计权限排序
            {
                bot.SetFilter("CreUId", filter.DesignerId);
            }

            if (filter.ClassId != 0)
            {
                bot.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
            }

            if (filter.FromDbOnly)
            {
                bot.SetFilter("DsType", 1);
            }

            string flds = "StdId,StdName,BuiltIn,DtName,ClassFullName,CreUName,UpdUName,UpdTime,ClassId";
            // The fixed column list goes through FldNames to build the field string for the query.
            flds = bot.FldNames(EnumFldPrefix.none, true, false, false, false, flds, true, false, false, false, false, true);

            IESRecordset rst = bot.GetRs(false, flds);
            if (rst == null)
            {
                SetErr(bot.ErrInfo);
                return null;
            }

            return rst;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdDropdownRepo.GetRs: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// add 时 如果数据库中已经有了 对应的 字典 那么返回已存在的字典的id
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    internal int FromXml_(XmlElement node, string stdName)
    {
        //根据name 检查下已存在的 字典fill
        ESStdDropdown dp = GetOne(stdName);
        // An existing standard found by stdName short-circuits the import and its id is returned.
        // The new object's Name is read from the node's Name attribute, not from stdName.
        if (dp != null)
        {
            return dp.Id;
        }

        dp = new ESStdDropdown();
        dp.Name = Pubfunc.getNodeAttr(node, "Name");
        dp.OtherCanDesign = Pubfunc.getNodeAttr(node, "otherCanDesign", 0) == 1;
        dp.BuiltIn = Pubfunc.getNodeAttr(node, "BuiltIn", 0) == 1;
        dp.BuiltInId = Pubfunc.getNodeAttr(node, "BuiltInId", 0);
        dp.Ds.DtName = Pubfunc.getNodeAttr(node, "DTName");
        dp.Ds.DsType = Pubfunc.getNodeAttr(node, "dsType", 0);
        dp.Ds.DtFilter = Pubfunc.getNodeAttr(node, "dtFilter");
        dp.Ds.UseIsNull = Pubfunc.getNodeAttr(node, "useIsNull", 0) == 1;

        // Value sets take their entries from the optional StdVals child element. With no such
        // element, the set stays empty.
        if (dp.Ds.DsType == (int)Enum_esDropDownSrcType.valueSet)
        {
            XmlElement svs = (XmlElement)node.SelectSingleNode("StdVals");
            if (svs != null)
            {
                dp.ValSet.FromXml_(svs);
            }
        }
        else
        {
            // Data-source standards resolve the table by name through a repository on the same
            // accessor; a missing table is passed to ThrowError.
            ESDBTableRepo tbOp = new ESDBTableRepo();
            tbOp.Connect(m_oDba);
            ESDBTable tb = tbOp.GetOne(dp.Ds.DtName);
            if (tb == null)
            {
                ThrowError(tbOp.ErrInfo);
            }

            dp.Ds.DtId = tb.Id;

            string fldName = "";
            ESDBField fld = null;

            // The value field must exist in that table. Its id and its name as stored in the
            // database are both taken.
            fldName = Pubfunc.getNodeAttr(node, "vfldName");
            fld = tb.Fields.Item(fldName);
            if (fld == null)
            {
                ThrowError(String.Format("There is not a field named '{0}' in table '{1}'", fldName, dp.Ds.DtName));
            }
            dp.VFldId = fld.Id;

            //值字段的名称取数据库表的，保证名称正确
            dp.VFldName = fld.Name;

            // The order field is optional. When it is absent, the order id, name and type keep
            // their defaults.
            fld = tb.Fields.Item(Pubfunc.getNodeAttr(node, "ordFldName"));
            if (fld != null)
            {
                dp.OrderFldId = fld.Id;
                dp.OrderFldName = fld.Name;
                dp.OrderType = (CESEnum_OrdType)Pubfunc.getNodeAttr(node, "OrdType", 0);
            }
        }

        // A non-empty class name is imported as a dropdown class, and the resulting id is stored
        // on the object.
        dp.ClassFullName = Pubfunc.getNodeAttr(node, "classFullName");
        if (!String.IsNullOrEmpty(dp.ClassFullName))
        {
            ESStdClassRepo cApp = new ESStdClassRepo();
            cApp.Connect(m_oConnState);
            dp.ClassId = cApp.Import(dp.ClassFullName, CESEnum_StdType.stdDropdown);
        }

        // Add assigns the new id to dp, which is returned on success; a failed Add is passed to
        // ThrowError.
        if (!Add(ref dp))
        {
            ThrowError(ErrInfo);
        }

        return dp.Id;
    }



}
