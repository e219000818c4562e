/*
 * Maps form-control definitions (ESStdFormControl) to the ES_FillStd main table and the
 * ES_StdFormControl, ES_StdValSet and ES_StdFld detail tables, and supports reading, saving,
 * deleting and running them. Init_ registers the table layout; _GetBO turns a loaded record into
 * an object, and _SetBO writes an object back into the tables before Add, Update or CheckUnique.
 * Add, Update and Delete each bracket their table writes and data-reference bookkeeping in one
 * transaction, then log the action after commit. Execute returns the selectable values, either
 * from stored value rows or by running the definition's rule expression. FromXml_ rebuilds a
 * definition from an XML node unless one with the given name already exists.
 */
using CLDBCommon;
using DorveLor;

using System;

using System.Xml;
using System.Data.Common;

namespace VeltaTra
{
    /// <summary>
    /// ESStdFormControlRepo: 标准 的个体 数据访问器
    /// </summary>
    public class ESStdFormControlRepo : BOSet
    {
        /// <summary>
        /// Error codes handed to SetErr and GetErrMsg; every real code lies in a consecutive block
        /// starting at cstErrStart, with not_found at its start.
        /// </summary>
        private enum ErrCode
        {
            Undefined = -1,
            not_found = 86100,
            add_logFunc = 86101,
            add_logDesc = 86102,
            upd_logFunc = 86103,
            upd_logDesc = 86104,
            del_logFunc = 86105,
            del_logDesc = 86106,
            add_error = 86107,
            upd_error = 86108,
            del_error = 86109,
        }
        /// <summary>
        /// Start of the ErrCode block; it equals ErrCode.not_found.
        /// </summary>
        private const int cstErrStart = 86100;

        /// <summary>
        /// Keeps reference records for the definition; Add and Update store its references through
        /// it, and Delete clears them.
        /// </summary>
        private ESDataRef m_oDataRef = new ESDataRef();     // 数据引用 接口
        private ESTmpBase m_oTmpRef = new ESTmpBase();      // 临时引用 接口

        /// <summary>
        /// 构造函数
        /// </summary>
        public ESStdFormControlRepo()
            : base()
        { Init_(); }

        #region 外部接口
        /// <summary>
        /// Connect
        /// </summary>
        /// <param name="st"></param>
        /// <param name="otherDB"></param>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            // The base class connects first so that m_oDba exists when the two helpers are joined
            // to it below.
            base.Connect(st, otherDB);

            // Both helpers share this repository's accessor, so their writes in Add, Update and
            // Delete join the same transaction.
            m_oDataRef.JoinTrans(m_oDba);
            m_oTmpRef.JoinTrans(m_oDba);
        }
        
        /// <summary>
        /// JoinTrans
        /// </summary>
        /// <param name="dba"></param>
        public new void JoinTrans(CLDBCommon.IDBAccessor dba)
        {
            // Each JoinTrans overload passes the same accessor or operator on to both helpers,
            // keeping all three in one transaction.
            base.JoinTrans(dba);
            m_oDataRef.JoinTrans(dba);
            m_oTmpRef.JoinTrans(dba);
        }

        /// <summary>
        /// JoinTrans
        /// </summary>
        /// <param name="x"></param>
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            m_oDataRef.JoinTrans(x);
            m_oTmpRef.JoinTrans(x);
        }

        /// <summary>
        /// Init_
        /// </summary>
        protected override void Init_()
        {
            // The first name is the table that is written and the second is the view it is read
            // from; view-only columns such as Path are added further down.
            SetMainTable("ES_FillStd", "ES_v_StdFormControl");

            // StdId is flagged as the key (last argument true); _GetBO and _SetBO address the
            // record through it, and GetOne filters on it.
            AddFldInMain("StdId", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("StdName", ESDataTypes.DVARCHAR, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100);
            AddFldInMain("StdType", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DsType", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DtId", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Filter", ESDataTypes.DVARCHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInMain("Expr", ESDataTypes.DVARCHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreUId", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreUName", ESDataTypes.DVARCHAR, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50);
            AddFldInMain("CreTime", ESDataTypes.DDATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("UpdUId", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("UpdUName", ESDataTypes.DVARCHAR, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50);
            AddFldInMain("UpdTime", ESDataTypes.DDATETIME, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime));
            AddFldInMain("OtherCanUpd", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("UseIsNull", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ClassId", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // From here on, fields take a final true argument; _GetBO reads Path, ClassFullName
            // and the rest, but _SetBO never writes them to MainTable.
            AddFldInMain("Path", ESDataTypes.DVARCHAR, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("ClassFullName", ESDataTypes.DVARCHAR, "", "", 0, false, CESEnum_SysId.none, true);

            AddFldInMain("DtName", ESDataTypes.DVARCHAR, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("VFldId", ESDataTypes.DBIGINT, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("VFldName", ESDataTypes.DVARCHAR, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("OrdFldId", ESDataTypes.DBIGINT, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("OrdFldName", ESDataTypes.DVARCHAR, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("OrdType", ESDataTypes.DBIGINT, "", "", 0, false, CESEnum_SysId.none, true);

            // ControlType, MaxOfRow and SplitChar are read through the main view, but _SetBO saves
            // them to the ES_StdFormControl detail table.
            AddFldInMain("ControlType", ESDataTypes.DBIGINT, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("MaxOfRow", ESDataTypes.DBIGINT, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("SplitChar", ESDataTypes.DVARCHAR, "", "", 0, false, CESEnum_SysId.none, true);
            // StdName and StdType form an alternate key; _SetBO always writes the same StdType, so
            // a name has to be unique among form controls, and CheckUnique tests it.
            MainTable.AddAk("StdName,StdType");

            // This one-to-one detail row holds the control settings and shares StdId with the main
            // record; the cascade key below removes it along with its parent.
            AddSubTable("ES_StdFormControl", "", "", "", false, BOSet.Enum_SaveAction.add_upd, Enum_RelaType.One2One);
            AddFldInSub("ES_StdFormControl", "StdId", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_StdFormControl", "ControlType", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_StdFormControl", "MaxOfRow", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_StdFormControl", "SplitChar", ESDataTypes.DVARCHAR, "");
            AddFldInSub("ES_StdFormControl", "UpdTime", ESDataTypes.DDATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFk("ES_StdFormControl", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);

            // One row per fixed value for the sql data source type (DsType 0), numbered by VNo;
            // _SetBO gives each value its list position as VNo.
            AddSubTable("ES_StdValSet", "", "", "", true, BOSet.Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "VNo");
            AddFldInSub("ES_StdValSet", "StdId", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_StdValSet", "VNo", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_StdValSet", "Value", ESDataTypes.DVARCHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_StdValSet", "UpdTime", ESDataTypes.DDATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFk("ES_StdValSet", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);

            // For the tree data source these rows name the table fields used, one for the value
            // field and an optional one for ordering.
            AddSubTable("ES_StdFld", "", "", "", true, BOSet.Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
            AddFldInSub("ES_StdFld", "FldId", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_StdFld", "StdId", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_StdFld", "Op", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_StdFld", "OrdType", ESDataTypes.DBIGINT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_StdFld", "UpdTime", ESDataTypes.DDATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFk("ES_StdFld", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);

            // ES_RTF_STD is not registered as a detail table; only this cascading foreign key on
            // StdId ties it to the main record.
            AddFk("ES_RTF_STD", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);
        }

        /// <summary>
        /// Builds an object from MainTable record index; GetAll calls it for every loaded record,
        /// while GetOne calls it for record 0.
        /// </summary>
        private ESStdFormControl _GetBO(int index = 0)
        {
            ESStdFormControl x = new ESStdFormControl();

            // Id_0 and Name_0 keep the loaded values; _SetBO passes them as the original key, so a
            // later save can tell the stored record from a renamed one.
            x.ExistsInDB = true;
            x.Id = MainTable.GetFldValue<int>("StdId", index);
            x.Id_0 = x.Id;
            x.Name = MainTable.GetFldValue<string>("StdName", index);
            x.Name_0 = x.Name;

            x.Ds.DsType = MainTable.GetFldValue<int>("DsType", index);
            x.Ds.DtId = MainTable.GetFldValue<int>("DtId", index);
            x.Ds.DtName = MainTable.GetFldValue<string>("DtName", index);
            x.Ds.DtFilter = MainTable.GetFldValue<string>("Filter", index);
            // The integer flag columns are turned into booleans, so any nonzero value reads as
            // true.
            x.Ds.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", index)!=0;
            x.ExpSpec = MainTable.GetFldValue<string>("Expr", index);
            x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            x.CreUName = MainTable.GetFldValue<string>("CreUName", index);
            x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
            x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            x.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", index)!=0;
            x.ClassId = MainTable.GetFldValue<int>("ClassId", index);
            x.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", index);

            x.VFldId = MainTable.GetFldValue<int>("VFldId", index);
            x.VFldName = MainTable.GetFldValue<string>("VFldName", index);
            x.OrderFldId = MainTable.GetFldValue<int>("OrdFldId", index);
            x.OrderFldName = MainTable.GetFldValue<string>("OrdFldName", index);
            x.OrderType = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdType", index);

            x.ControlType = (CESEnum_StdFormControlType)MainTable.GetFldValue<int>("ControlType", index);
            x.MaxOfRow = MainTable.GetFldValue<int>("MaxOfRow", index);
            x.SplitChar = MainTable.GetFldValue<string>("SplitChar", index);

            // Only the sql type has stored value rows; for other types ValSet is left as the new
            // object created it.
            if (x.Ds.DsType == 0)   // sql
            {
                BOTable oTab = SubTable("ES_StdValSet");

                x.ValSet.Clear();
                CESType_StdValItem one = null;
                for (int i = 0; i < oTab.RecordNum; i++)
                {
                    // The detail table can hold value rows for several records when GetAll loads
                    // many at once, so rows whose StdId differs from this record are skipped.
                    if (oTab.GetFldValue<int>("StdId", i) != x.Id)
                    {
                        continue;
                    }

                    one = new CESType_StdValItem();
                    one.Val = oTab.GetFldValue<string>("Value", i);
                    x.ValSet.Add(one);
                }
            }
            return x;
        }

        /// <summary>
        /// Fills record 0 of the main and control tables, and the value or field detail rows, from
        /// x; it is the single path from object to tables for Add, Update and CheckUnique.
        /// </summary>
        private void _SetBO(ESStdFormControl x)
        {
            // Clearing first keeps values from an earlier load or save out of this write.
            ClearValues();
            int RecNo = 0;

            // Both the current and the originally loaded key are passed; for a new object, Add has
            // already set x.Id just before this call.
            MainTable.SetFldValue("StdId", x.Id, x.Id_0, RecNo);
            MainTable.SetFldValue("StdName", x.Name, x.Name_0, RecNo);
            // StdType is forced to stdFormControl for both values, whatever the object holds,
            // which ties every record saved here to this kind of definition.
            MainTable.SetFldValue("StdType", (int)CESEnum_StdType.stdFormControl, (int)CESEnum_StdType.stdFormControl, RecNo);

            // From here on, values are written without an original value, with false as the fourth
            // argument.
            MainTable.SetFldValue("DsType", x.Ds.DsType, RecNo, false);
            MainTable.SetFldValue("DtId", x.Ds.DtId, RecNo, false);
            MainTable.SetFldValue("Filter", x.Ds.DtFilter, RecNo, false);
            MainTable.SetFldValue("UseIsNull", x.Ds.UseIsNull ? 1 : 0, RecNo, false);
            MainTable.SetFldValue("Expr", x.ExpSpec, RecNo, false);
            MainTable.SetFldValue("CreUId", x.CreUid, RecNo, false);
            MainTable.SetFldValue("CreUName", x.CreUName, RecNo, false);
            MainTable.SetFldValue("CreTime", x.CreTime, RecNo, false);

            MainTable.SetFldValue("UpdUId", x.UpdUid, RecNo, false);
            MainTable.SetFldValue("UpdUName", x.UpdUName, RecNo, false);
            MainTable.SetFldValue("UpdTime", x.UpdTime, RecNo, false);
            MainTable.SetFldValue("OtherCanUpd", x.OtherCanDesign ? 1 : 0, RecNo, false);
            MainTable.SetFldValue("ClassId", x.ClassId, RecNo, false);

            // The control settings go to the one-to-one detail row at the same record number as
            // the main row.
            BOTable oSubTab = SubTable("ES_StdFormControl");

            oSubTab.SetFldValue("StdId", x.Id, x.Id_0, RecNo);
            oSubTab.SetFldValue("ControlType", (int)x.ControlType, RecNo, false);
            oSubTab.SetFldValue("MaxOfRow", x.MaxOfRow, RecNo, false);
            oSubTab.SetFldValue("SplitChar", x.SplitChar, RecNo, false);
            oSubTab.SetFldValue("UpdTime", x.UpdTime, RecNo, false);

            // Exactly one of the two detail layouts is filled, depending on the data source type.
            if (x.Ds.DsType == 0)   // sql
            {
                oSubTab = SubTable("ES_StdValSet");

                for (int i = 0; i < x.ValSet.Count; i++)
                {
                    oSubTab.SetFldValue("StdId", x.Id, x.Id_0, i);
                    // VNo is the list position, so ValSet ["A","B"] becomes rows (StdId,0,"A") and
                    // (StdId,1,"B"), and the stored order follows the list order.
                    oSubTab.SetFldValue("VNo", i, i, false);
                    oSubTab.SetFldValue("Value", x.ValSet[i].Val, i, false);
                }
            }
            else                // tree
            {
                // Record 0 always holds the value field, and record 1 holds the order field only
                // when an order is set.
                oSubTab = SubTable("ES_StdFld");
                RecNo = 0;

                oSubTab.SetFldValue("StdId", x.Id, x.Id_0, RecNo);
                oSubTab.SetFldValue("FldId", x.VFldId, RecNo, false);
                oSubTab.SetFldValue("Op", (int)CESEnum_StdFldOp.value, RecNo, false);

                // With OrderType none only one ES_StdFld row is written; any other order type adds
                // a second row carrying the order field and OrdType.
                if (x.OrderType != CESEnum_OrdType.none)
                {
                    RecNo++;
                    oSubTab.SetFldValue("StdId", x.Id, x.Id_0, RecNo);
                    oSubTab.SetFldValue("FldId", x.OrderFldId, RecNo, false);
                    oSubTab.SetFldValue("Op", (int)CESEnum_StdFldOp.order, RecNo, false);
                    oSubTab.SetFldValue("OrdType", (int)x.OrderType, RecNo, false);
                }
            }
        }

        /// <summary>
        /// GetOne
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ESStdFormControl GetOne(int id)
        {
            // Both values and filters are reset so that a filter from an earlier call cannot
            // narrow this lookup.
            ClearValuesAndFilter();
            MainTable.SetFilter("StdId", id);

            if (!GetOne())
            {
                return null;
            }
            // A query that succeeds but finds no record is reported as not_found, so the caller
            // gets null with an error set in both cases.
            if (MainTable.RecordNum == 0)
            {
                SetErr((int)ErrCode.not_found);
                return null;
            }

            return _GetBO(0);
        }

        /// <summary>
        /// Looks up a definition by StdName; FromXml_ uses it to skip definitions that already
        /// exist.
        /// </summary>
        public ESStdFormControl GetOne(string name)
        {
            ClearValuesAndFilter();
            // Only the name is filtered here, not StdType.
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

            return _GetBO(0);
        }

        /// <summary>
        /// Add
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Add(ref ESStdFormControl x)
        {
            // The flag is set only when BeginTrans opens a transaction, so EndTrans in finally
            // ends a transaction only on the call that started it, on every return path and on
            // exceptions.
            bool bBeginTrans = false;
            try
            {
                if (x.Ds.DsType == 1)   // dt，需要生成 specification
                {
                    // must be called out of transasction since the dba selection process is not allowed in transaction controlled by another dba
                    x.GetSpec_(m_oConnState);
                }

                // A fresh StdId is taken before _SetBO, because _SetBO writes x.Id into the main
                // and every detail record.
                int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId, 1);
                x.Id = id;

                // The designer data is refreshed before _SetBO, so the tables receive the object's
                // current values.
                x.RefreshDesigner_(m_oConnState);
                _SetBO(x);

                // The transaction covers only the table insert and the reference update, not the
                // spec and id steps above.
                BeginTrans(ref bBeginTrans);
                if (!Add(false))
                {
                    return false;
                }

                // xlsx refers
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(),
                    x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields))
                {
                    // The reference helper's error is copied here, so the caller reads the reason
                    // from this repository.
                    SetErr(m_oDataRef.ErrInfo);
                    return false;
                }

                // AfterSave_ and the log entry depend on the commit result, so a failed commit
                // leaves the object as it was.
                bool bRet = CommitTrans(ref bBeginTrans);

                // 更新内存对象值
                if (bRet)
                {
                    // Runs only after a successful commit, so the object is marked saved only when
                    // the database holds the data.
                    x.AfterSave_();
                }

                // add log
                if (bRet)
                {
                    
                    // Logging happens after commit and commits on its own, so a log failure cannot
                    // hold or undo the saved definition.
                    LogAction((int)ErrCode.add_logFunc, GetErrMsg((int)ErrCode.add_logDesc, x.Name),
                        CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", commit: true);
                }

                return bRet;
            }
            catch (Exception ex)
            {
                // Any exception, including one from GetSpec_ or GetSysId before the transaction,
                // ends up as add_error with the exception text and the definition name.
                SetErr((int)ErrCode.add_error, CESEnum_ErrType.Customed, ex.Message, x.Name);
                return false;
            }
            finally
            {
                // EndTrans receives the flag as it stands after CommitTrans, so a commit that
                // already ran is not ended twice.
                EndTrans(bBeginTrans);
            }
        }

        /// <summary>
        /// Update
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Update(ref ESStdFormControl x)
        {
            // Update follows the same order as Add: spec and designer refresh outside the
            // transaction, then table and reference writes inside it.
            bool bBeginTrans = false;
            try
            {
                if (x.Ds.DsType == 1)   // dt，需要生成 specification
                {
                    // must be called out of transasction since the dba selection process is not allowed in transaction controlled by another dba
                    x.GetSpec_(m_oConnState);
                }
                // Unlike Add, no new id is taken; the existing x.Id and x.Id_0 identify the record
                // that is updated.
                x.RefreshDesigner_(m_oConnState);

                _SetBO(x);

                BeginTrans(ref bBeginTrans);
                if (!Update())
                {
                    return false;
                }

                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(),
                    x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields))
                {
                    SetErr(m_oDataRef.ErrInfo);
                    return false;
                }

                // Beyond Add, an update also refreshes the ESTmpBase version for this definition
                // inside the same transaction.
                if (!m_oTmpRef.RefreshVer(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
                {
                    SetErr(m_oTmpRef.ErrInfo);
                    return false;
                }

                // On success the object is marked saved and an update entry is logged, as in Add.
                bool bRet = CommitTrans(ref bBeginTrans);

                // 更新内存对象值
                if (bRet)
                {
                    x.AfterSave_();
                }

                // add log
                if (bRet)
                {
                    LogAction((int)ErrCode.upd_logFunc, GetErrMsg((int)ErrCode.upd_logDesc, x.Name),
                        CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", commit: true);
                }

                return bRet;
            }
            catch (Exception ex)
            {
                // Exceptions are reported as upd_error with the definition name.
                SetErr((int)ErrCode.upd_error, CESEnum_ErrType.Customed, ex.Message, x.Name);
                return false;
            }
            finally
            {
                EndTrans(bBeginTrans);
            }
        }

        /// <summary>
        /// Delete
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Delete(int id, string name="")
        {
            // Only the id is needed; name is optional.
            bool bBeginTrans = false;
            try
            {
                // 准备MainTable的Filter
                ClearFilter();
                // Only the filter is cleared, and the delete works on the records matching StdId.
                MainTable.SetFilter("StdId", id);

                // 执行删除操作
                BeginTrans(ref bBeginTrans);

                // The detail tables and ES_RTF_STD are registered with cascading foreign keys in
                // Init_, so they are tied to this delete of the main record.
                if (!Delete(true, false, true))
                {
                    return false;
                }

                // Passing empty lists for every reference kind removes the references recorded for
                // this id inside the same transaction.
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInFillStd, id.ToString(), "", "", "", "", ""))
                {
                    SetErr(m_oDataRef.ErrInfo);
                    return false;
                }

                bool bRet = CommitTrans(ref bBeginTrans);
                if (bRet)
                {
                    // The log description is built with an empty name, since the name parameter is
                    // not used here.
                    LogAction((int)ErrCode.del_logFunc, GetErrMsg((int)ErrCode.del_logDesc, ""),
                        CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", commit: true);
                }

                return bRet;

            }
            catch (Exception ex)
            {
                // Exceptions are reported as del_error with the exception text only.
                SetErr((int)ErrCode.del_error, CESEnum_ErrType.Customed, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(bBeginTrans);
            }
        }

        /// <summary>
        /// Execute
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public CLDBCommon.IESRecordset Execute(ESStdFormControl x)
        {
            // Returns the selectable values for x, or null with the error set; it does not save or
            // change x.
            try
            {
                cRuleAgent oAgt = null;
                CLDBCommon.IESRecordset oRs = null;

                if (x.Ds.DsType == 0)   // sql
                {
                    // The sql type reads the stored value rows for x.Id directly from the detail
                    // table rather than from x.ValSet.
                    BOTable oTab = SubTable("ES_StdValSet");
                    oTab.ClearValuesAndFilter();
                    oTab.SetFilter("StdId", x.Id);

                    // Value is requested with VNo, the list position _SetBO stores for each value.
                    oRs = oTab.GetRs(false, "Value", "VNo", 0);
                    if (oRs == null)
                    {
                        SetErr(oTab.ErrInfo);
                        return null;
                    }
                }
                else                    // tree
                {
                    // The tree type opens its own rule agent on this repository's connection state
                    // and local database key each time it runs.
                    oAgt = new cRuleAgent();
                    oAgt.Connect(m_oConnState, "", m_sLocalDbKey);

                    // The stored expression spec x.ExpSpec is what is applied, so it must be
                    // current; Add, Update and RefreshSpec rebuild it for the table data source
                    // type.
                    oRs = oAgt.ApplySimple(x.ExpSpec, 0, 1, "", "", "", "", (ESRtTables)null, true);
                    if (oRs == null)
                    {
                        SetErr(oAgt.ErrInfo);
                        return null;
                    }

                    // The rule result goes through DBHelper.DataDecryptSM4_rs before it is
                    // returned; the sql value rows do not.
                    oRs = DBHelper.DataDecryptSM4_rs(oRs);
                }

                return oRs;
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a custom error message, and null is returned.
                SetErr("Error in ESStdFormControl.Execute: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// RefreshSpec
        /// </summary>
        /// <param name="x"></param>
        /// <param name="dba"></param>
        /// <param name="replaceDtName"></param>
        /// <param name="replaceFldNames"></param>
        /// <returns></returns>
        public bool RefreshSpec(ref ESStdFormControl x, CLDBCommon.IDBAccessor dba=null,
            string replaceDtName="", string replaceFldNames="")
        {
            // The sql type has no generated spec, so there is nothing to refresh and the call
            // succeeds at once.
            if (x.Ds.DsType == 0 )   // sql
            {
                return true;
            }

            bool bBeginTrans = false;

            try
            {
                // A supplied accessor is joined before anything else, so the update below runs in
                // the caller's transaction.
                if (dba != null)
                {
                    JoinTrans(dba);
                }
                
                // The spec is rebuilt before BeginTrans; the optional replacement table and field
                // names are passed through to GetSpec_.
                x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);

                // Only MainTable record 0 is prepared, with the key and the two spec columns;
                // detail tables are not touched.
                MainTable.ClearValues();
                MainTable.SetFldValue("StdId", x.Id, x.Id, 0);
                MainTable.SetFldValue("Filter", x.Ds.DtFilter, 0, false);
                MainTable.SetFldValue("Expr", x.ExpSpec, 0, false);

                BeginTrans(ref bBeginTrans);
                // The column list limits the write to Filter and Expr, so other stored columns
                // keep their values.
                if (!MainTable.Update2DB(-1, "", "Filter,Expr"))
                {
                    ThrowError(MainTable.ErrInfo);
                }

                // Failures are raised with ThrowError so that the catch below reports them, and no
                // commit takes place.
                if (!m_oTmpRef.RefreshVer(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
                {
                    ThrowError(m_oTmpRef.ErrInfo);
                }

                // The commit result is the return value; with a joined caller transaction,
                // BeginTrans may not have opened one here.
                return CommitTrans(ref bBeginTrans);
            }
            catch(Exception ex)
            {
                SetErr("Error in ESStdFormControl.RefreshSpec: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bBeginTrans);
            }
        }

        /// <summary>
        /// 是否符合 数据库中的结构 的检查
        /// </summary>
        /// <param name="x"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool CheckUnique(ESStdFormControl x, ref string msg)
        {
            // _SetBO clears and refills the tables with x, so any values loaded earlier are
            // replaced by this check.
            _SetBO(x);

            // Record 0 is checked against the stored data; on failure the table's error text is
            // handed back through msg.
            var bRet = MainTable.CheckUnique(0, false);
            if (!bRet)
            {
                msg = MainTable.ErrDescription;
            }
            return bRet;
        }
        #endregion // 外部接口

        #region GetAll
        /// <summary>
        /// GetAll
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="withDetail"></param>
        /// <returns></returns>
        public ESStdFormControls GetAll(CESType_FilterDropdown filter, bool withDetail=false)
        {
            // Builds the list from up to two queries; the result is keyed by name.
            try
            {
                ESStdFormControls ret = new ESStdFormControls();
                ESStdFormControl x = null;

                // class id
                ClearValuesAndFilter();
                // ClassId 5 gives the pattern "%.5.%", which matches any Path containing the
                // segment .5., so definitions in sub-classes match too.
                if (filter.ClassId != 0)
                {
                    MainTable.SetFilter("Path", $"%.{filter.ClassId}.%", "like");
                }
                // FromDbOnly keeps only the table data source type (DsType 1).
                if (filter.FromDbOnly)
                {
                    MainTable.SetFilter("DsType", 1);
                }

                // form Ids
                if (!string.IsNullOrEmpty(filter.Ids))
                {
                    // Ids "3,7,9" becomes an in filter starting with 3, then adding 7 and 9; a
                    // non-numeric entry makes Int32.Parse throw, and the catch returns null.
                    string[] strArray = filter.Ids.Split(',');
    
                    MainTable.SetFilter("StdId", Int32.Parse(strArray[0]), "in");
                    for(int i = 1; i < strArray.Length; i++)
                    {
                        MainTable.AddValue2Filter("StdId", Int32.Parse(strArray[i]));
                    }
                }

                // 如果 允许 自定义的 内置控件
                MainTable.SetFilter("OtherCanUpd", 1);
                // The first query loads definitions with OtherCanUpd = 1; withDetail is negated
                // for the fourth argument.
                if (!GetList(true, false, "", !withDetail))
                {
                    return null;
                }

                // 如果 有内置 + 自定义的项目
                // mine
                if (filter.DesignerId != 0)
                {
                    // The Path, DsType and StdId filters stay in place; only OtherCanUpd is
                    // switched to 0 and the creator id is added.
                    MainTable.SetFilter("OtherCanUpd", 0);
                    MainTable.SetFilter("CreUId", filter.DesignerId);

                    // This query passes true as its second argument, where the first query passed
                    // false.
                    if (!GetList(true, true, "", !withDetail))
                    {
                        return null;
                    }
                }

                // Every record in MainTable after the last query becomes an object; _GetBO matches
                // value rows to each record by StdId.
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x = _GetBO(i);
                    ret.Add(x.Name, x);
                }

                return ret;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESStdFormControlRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Loads the definitions whose ids appear in the stdIds list, with no class or owner
        /// filter.
        /// </summary>
        public ESStdFormControls GetAll(string stdIds)
        {
            try
            {
                ESStdFormControls ret = new ESStdFormControls();
                ESStdFormControl x = null;

                ClearValuesAndFilter();
                // The list string goes to SetFilterIn as given; it is not split or parsed here.
                MainTable.SetFilterIn("StdId", stdIds, false);

                if (!GetList())
                {
                    return null;
                }

                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x = _GetBO(i);
                    // This overload also passes the id when adding to the collection, unlike the
                    // filtered GetAll.
                    ret.Add(x.Name, x, x.Id);
                }

                return ret;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESStdFormControlRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }
        #endregion // GetAll

        #region Import_FromXml
        /// <summary>
        /// Returns the id of the definition called stdName if it exists; otherwise it builds one
        /// from node's attributes, saves it with Add and returns the new id, throwing on any
        /// failure.
        /// </summary>
        internal int FromXml_(XmlElement node, string stdName)
        {
            // If the lookup misses, not_found is left set on this repository even though import
            // carries on.
            ESStdFormControl x = GetOne(stdName);
            if (x != null)
            {
                return x.Id;
            }

            // The new definition takes its name from the node's Name attribute, not from stdName.
            x = new ESStdFormControl();
            x.Name = Pubfunc.getNodeAttr(node, "Name", "");
            x.OtherCanDesign = Pubfunc.getNodeAttr(node, "otherCanDesign", 0) == 1;
            x.Ds.DtName = Pubfunc.getNodeAttr(node, "DTName", "");
            x.Ds.DsType = Pubfunc.getNodeAttr(node, "dsType", 0);
            x.Ds.DtFilter = Pubfunc.getNodeAttr(node, "dtFilter", "");
            x.Ds.UseIsNull = Pubfunc.getNodeAttr(node, "useIsNull", 0) == 1;

            x.ControlType = (CESEnum_StdFormControlType)Pubfunc.getNodeAttr(node, "ControlType", 0);
            x.MaxOfRow = Pubfunc.getNodeAttr(node, "MaxOfRow", 0);
            // SplitChar defaults to a comma when the attribute is absent, and every other numeric
            // attribute defaults to 0.
            x.SplitChar = Pubfunc.getNodeAttr(node, "SplitChar", ",");

            // dsType 0 reads fixed values from the StdVals child, if present; any other type
            // resolves the table and fields by name.
            if (x.Ds.DsType == 0)   // Sql
            {
                XmlElement nodeVals = (XmlElement)node.SelectSingleNode("StdVals");
                if (nodeVals != null)
                {
                    x.ValSet.FromXml_(nodeVals);
                }
            }
            else                    // Dt
            {
                // The table repository joins this repository's accessor, so the lookup runs on the
                // same connection.
                ESDBTableRepo repoTab = new ESDBTableRepo();
                repoTab.Connect(m_oDba);

                // An unknown DTName throws, so DtId is set only from a table that was found.
                ESDBTable tab = repoTab.GetOne(x.Ds.DtName, true, false, false);
                if (tab == null)
                {
                    ThrowError(repoTab.ErrInfo);
                }
                x.Ds.DtId = tab.Id;

                string fldName = "";
                ESDBField fld = null;

                // The value field is required: a name missing from the table throws with the field
                // and table names.
                fldName = Pubfunc.getNodeAttr(node, "vfldName", "");
                fld = tab.Fields.Item(fldName);
                if (fld == null)
                {
                    ThrowError($"There is not a field named '{fldName}' in table '{x.Ds.DtName}'");
                }
                x.VFldId = fld.Id;
                x.VFldName = fld.Name;

                // The order field is optional; if it is missing, OrderFldId and OrderType keep
                // their defaults, and _SetBO then writes no order row as long as OrderType stays
                // none.
                fld = tab.Fields.Item(Pubfunc.getNodeAttr(node, "ordFldName", ""));
                if (fld != null)
                {
                    x.OrderFldId = fld.Id;
                    x.OrderFldName = fld.Name;
                    x.OrderType = (CESEnum_OrdType)Pubfunc.getNodeAttr(node, "OrdType", 0);
                }
            }

            // A class path, when given, is imported as a form-control class and its id becomes
            // ClassId; an empty path leaves ClassId at its default.
            x.ClassFullName = Pubfunc.getNodeAttr(node, "classFullName", "");
            if (!string.IsNullOrEmpty(x.ClassFullName))
            {
                ESStdClassRepo repoClass = new ESStdClassRepo();
                repoClass.Connect(m_oConnState);

                // The class repository connects with this repository's connection state rather
                // than its accessor.
                x.ClassId = repoClass.Import(x.ClassFullName, CESEnum_StdType.stdFormControl);
            }

            // Add assigns the new id to x, so the id returned below is the one just stored, and a
            // failed save raises this repository's error.
            if (!Add(ref x))
            {
                ThrowError(ErrInfo);
            }

            return x.Id;
        }
        #endregion
    }
}
