/*
 * Reads and writes report-table definitions. Each definition is a row of ES_Rtts, joined
 * one-to-one to its data-table row in ES_DataTable and one-to-many to its field rows in ES_Rtfs,
 * and _GetBO and _SetBO map those rows to and from ESRtTable objects. Field rows are saved and
 * loaded by the ESRtFieldRepo held in m_oFldRepo, and every Connect, ConnectLocal and JoinTrans
 * override attaches it to the same accessor as this repository. Write methods wrap their work in
 * BeginTrans(ref k), CommitTrans(ref k) and, in a finally block, EndTrans(k), and several of them
 * call each other inside one such bracket. Beyond metadata, the class builds physical tables and
 * their _wi copies, local and session-prefixed working tables with cross-table views, and reads or
 * rewrites the data rows of a record.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
namespace ESDCore
{
    /// <summary>
    /// All methods share one set of record buffers declared in Init_: the main table plus named
    /// sub-tables. Most methods therefore start with ClearValuesAndFilter or ClearValues to drop
    /// rows and filters left by an earlier call. Keep this in mind wherever one method calls
    /// another that clears the same buffer while the caller is still reading from it.
    /// </summary>
    public class ESRtTableRepo : BOSet
    {
        /// <summary>
        /// Connects this repository from connection state, then has the field repository join this
        /// object, so field rows written by m_oFldRepo are saved under this repository's
        /// transaction.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
            // Runs after base.Connect so the accessor being joined is the one just opened.
            m_oFldRepo.JoinTrans(this);
        }
        /// <summary>
        /// Unlike the other overloads, this one connects m_oFldRepo directly to the same accessor
        /// instead of joining a transaction. GetAll_Local relies on it to point both repositories
        /// at a local database.
        /// </summary>
        public new void Connect(IDBAccessor dba)
        {
            base.Connect(dba);
            m_oFldRepo.Connect(m_oDba);
        }

        /// <summary>
        /// Opens the local database named by key or file, and m_oFldRepo then joins the resulting
        /// accessor, so later field reads hit the same local database. CreateTempTable calls this,
        /// which leaves the repository connected locally after it returns.
        /// </summary>
        public new void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
            m_oFldRepo.JoinTrans(this.m_oDba);
        }

        /// <summary>
        /// Both JoinTrans overloads forward to m_oFldRepo after the base join, keeping the two
        /// repositories on one accessor.
        /// </summary>
        public new void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            this.m_oFldRepo.JoinTrans(this.m_oDba);
        }
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            this.m_oFldRepo.JoinTrans(x);
        }
        /// <summary>
        /// Declares the schema once, from the constructor: the main table, the columns read into
        /// ESRtTable, and the sub-tables with their links. Later methods refer to sub-tables only
        /// by the names given here, so renaming one here means renaming every SubTable call that
        /// uses it.
        /// </summary>
        protected override void Init_()
        {
            // ES_Rtts is paired with ES_v_Rtts. RttId below is the only main column with the sixth
            // argument true; sub-table id columns such as DtId and RtfId carry the same flag one
            // position later, after the table name. RttId is the column that GetOne, Delete_ and
            // UpdateOrd filter on.
            this.SetMainTable("ES_Rtts", "ES_v_Rtts", "", "", "Num,Style,DtId", "");

            this.AddFldInMain("RttId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("RtId", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("SheetId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DtId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("OccurNo", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("Style", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("Extendable", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("Extendable1", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("IfHidden", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("Num", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("Alias", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("HasGrp", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("Required", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("UpdTime", ESDataTypes.esDate, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("SysFldOrd", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("ShowType", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("StatisticPos", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("StatisticType", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("LabelColor", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // NotSaveEmptyVal has no display name, unlike the columns above. _SetBO writes it as 1
            // or 0, and _GetBO reads only 1 as true.
            this.AddFldInMain("NotSaveEmptyVal", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

            this.MainTable.AddAk("RtId,DtId");

            // The columns from here on pass true as the eighth argument. _GetBO reads them
            // (DtName, RealName, State, DsId, RefName, SupportTrans, RtName, SheetName), but
            // _SetBO never writes them to the main table. DtName, State and RealName are written
            // through the ES_DataTable sub-table instead.
            this.AddFldInMain("DtName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("RealName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("State", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DsId", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DsName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("RefName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("SupportTrans", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("BuiltIn", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("RtName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("SheetName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DBmsType", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);

            // One-to-one link to the data-table row. _SetBO writes DtId, DtName, State, RealName,
            // UpdTime and, for a new data table, CreDate here. Update saves DtName, State,
            // RealName and UpdTime keyed by DtId. _Create and UnCreateTable switch State between 1
            // and 0.
            this.AddSubTable("ES_DataTable", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "", "");

            this.AddFldInSub("ES_DataTable", "DtId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "DtName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "State", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "CreDate", ESDataTypes.esDate, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "RealName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "RefName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "CreUId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "CreUName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "UpdUId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "UpdUName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_DataTable", "UpdTime", ESDataTypes.esDate, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // Linked by DtId with Enum_DelAction.none in both positions, unlike ES_Rtfs. Delete_
            // removes the data-table definition separately through ESDBTableRepo, and only when no
            // other template maps the table.
            this.AddFk("ES_DataTable", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);

            // Field rows of the table, paired with ES_v_Rtfs; FldName through DataEncrypt pass
            // true in the ninth argument, the flag the joined main columns carry. GetRtTable reads
            // FldName, BaseType, L, D, IfPk and FldAlias. CreateTempTable reads RtfId, RtId,
            // BaseType, InnerType, D, L, FldName, IsIdentity and DataEncrypt. RefreshDtRng_ writes
            // SheetId, DataRng, Rf, Cf, Rt and Ct.
            this.AddSubTable("ES_Rtfs", "ES_v_Rtfs", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

            this.AddFldInSub("ES_Rtfs", "RtfId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RtId", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "SheetId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FldId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RttId", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "HeadMark", ESDataTypes.esLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FldAlias", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "FldName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "RealName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "BaseType", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "L", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "D", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "IfPk", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "InnerType", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "IsIdentity", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "DataEncrypt", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            // RefreshDtRng_ keeps DataRng and the four bounds below in step: it fills Rf, Cf, Rt
            // and Ct from the r1, c1, r2 and c2 that xlFunc.rngBound returns for the DataRng text.
            // ValidFldsRng1 compares those bounds between fields.
            this.AddFldInSub("ES_Rtfs", "DataRng", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "Rf", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "Rt", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "Cf", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "Ct", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_Rtfs", "UpdTime", ESDataTypes.esDate, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // Field rows hang off the main row by RttId with cascade as the first action. The rule
            // and attachment links below make the same choice, while ES_DataTable, ES_WorkFlow and
            // ES_v_TmpDesigner use none.
            this.AddFk("ES_Rtfs", "RttId", "RttId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Only RtId is declared, which is all _OnTmpWithWorkflow needs: it filters by the
            // template id and checks whether any row exists.
            this.AddSubTable("ES_WorkFlow", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

            this.AddFldInSub("ES_WorkFlow", "RtId", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            this.AddFk("ES_WorkFlow", "RtId", "RtId", Enum_DelAction.none, Enum_DelAction.none);

            // Read only by _MapByOtherRt, which asks for RtName1 from at most one row whose RttId
            // matches. A hit means another template still maps this table.
            this.AddSubTable("ES_v_RtfMatchOnSameFld", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

            this.AddFldInSub("ES_v_RtfMatchOnSameFld", "FldId", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_RtfMatchOnSameFld", "FldName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_RtfMatchOnSameFld", "RtfId", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_RtfMatchOnSameFld", "RttId", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_RtfMatchOnSameFld", "RtId1", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_RtfMatchOnSameFld", "RtName1", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // Read by GetAllForDesigner, which filters on UserId and, when asked, on the Qry and
            // ReWrite flags. Linked to the main table by RtId.
            this.AddSubTable("ES_v_TmpDesigner", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

            this.AddFldInSub("ES_v_TmpDesigner", "UserId", ESDataTypes.esLong, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_TmpDesigner", "RtId", ESDataTypes.esLong, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_TmpDesigner", "UserName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_TmpDesigner", "Qry", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_TmpDesigner", "ReWrite", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_TmpDesigner", "Map", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_v_TmpDesigner", "Dgn", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            this.AddFk("ES_v_TmpDesigner", "RtId", "RtId", Enum_DelAction.none, Enum_DelAction.none);

            // Rule rows that point at this table through RttIdDest. Each one is further linked by
            // RuleId to four more rule tables through the AddFk overload that names one more table
            // before the column pair.
            this.AddSubTable("ES_RuleQry", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "", "");

            this.AddFldInSub("ES_RuleQry", "RuleId", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RuleQry", "RttIdDest", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            this.AddFk("ES_RuleQry", "RttId", "RttIdDest", Enum_DelAction.cascade, Enum_DelAction.none);

            this.AddFk("ES_RuleQry", "ES_Rules", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            this.AddFk("ES_RuleQry", "ES_RuleFill", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            this.AddFk("ES_RuleQry", "ES_RuleRel_Dt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            this.AddFk("ES_RuleQry", "ES_RuleRel_DtFld", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Same pattern as ES_RuleQry, with one extra RuleId link to ES_URuleFillRt.
            this.AddSubTable("ES_RuleWebApiReader", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "", "");

            this.AddFldInSub("ES_RuleWebApiReader", "RuleId", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RuleWebApiReader", "RttIdDest", ESDataTypes.esLong, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            this.AddFk("ES_RuleWebApiReader", "RttId", "RttIdDest", Enum_DelAction.cascade, Enum_DelAction.none);

            this.AddFk("ES_RuleWebApiReader", "ES_Rules", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            this.AddFk("ES_RuleWebApiReader", "ES_RuleFill", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            this.AddFk("ES_RuleWebApiReader", "ES_RuleRel_Dt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            this.AddFk("ES_RuleWebApiReader", "ES_RuleRel_DtFld", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            this.AddFk("ES_RuleWebApiReader", "ES_URuleFillRt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Declared with no columns of its own; it exists only for the RttId link with cascade.
            this.AddSubTable("ES_AttchFld", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "", "");

            this.AddFk("ES_AttchFld", "RttId", "RttId", Enum_DelAction.cascade, Enum_DelAction.none);
        }

        /// <summary>
        /// Builds an ESRtTable from buffer row index of the main table. The copies into Id_0,
        /// DtId_0 and Name_0 record the values as loaded. _SetBO passes the first two back
        /// alongside the current keys, and Update compares Name with Name_0 to decide whether
        /// physical tables must be renamed.
        /// </summary>
        ESRtTable _GetBO(int index=0)
        {
            ESRtTable t = new ESRtTable();
            t.ExistsInDB = true;
            t.Id = this.MainTable.GetFldValue<int>("RttId",index);
            t.Id_0 = t.Id;
            t.RtId = this.MainTable.GetFldValue<string>("RtId",index);
          t.SheetId = this.MainTable.GetFldValue<int>("SheetId",index);
          t.SheetName = this.MainTable.GetFldValue<string>("SheetName",index);
          t.DtId = this.MainTable.GetFldValue<int>("DtId",index);
          t.DtId_0 = t.DtId;
          t.Style = (CESEnum_TabStyle)this.MainTable.GetFldValue<int>("Style",index);
          // Integer flags become booleans by comparison with 1, so a stored 2 reads as false.
          // Required alone uses != 0, so a stored 2 reads as true there.
          t.ExtDownward = this.MainTable.GetFldValue<int>("Extendable",index)==1;
          t.ExtRightward = this.MainTable.GetFldValue<int>("Extendable1",index)==1;
          t.Hidden = (this.MainTable.GetFldValue<int>("IfHidden",index)==1);
          t.Num = this.MainTable.GetFldValue<int>("Num",index);
          t.Alias = this.MainTable.GetFldValue<string>("Alias",index);
          t.Required = this.MainTable.GetFldValue<int>("Required",index)!=0;
          // Name comes from DtName, a joined column, not from ES_Rtts itself.
          t.Name = this.MainTable.GetFldValue<string>("DtName",index);
          t.Name_0 = t.Name;
          t.RealName = this.MainTable.GetFldValue<string>("RealName",index);
          t.LinkName = this.MainTable.GetFldValue<string>("RefName",index);
          t.DsId = this.MainTable.GetFldValue<int>("DsId",index);
          // Created is true only when the data-table State is 1; _Create writes 1 and
          // UnCreateTable writes 0.
          t.Created = this.MainTable.GetFldValue<int>("State",index)==1;
          t.UseTrans = this.MainTable.GetFldValue<int>("SupportTrans",index);
          t.RtName = this.MainTable.GetFldValue<string>("RtName",index);
          t.FdsDbmsType = (CLDBCommon.DBMSTypes)this.MainTable.GetFldValue<int>("DbmsType",index);
          t.SysFldOrd = this.MainTable.GetFldValue<string>("SysFldOrd",index);
          t.ShowType = (CESEnum_CrossTabShowType)this.MainTable.GetFldValue<int>("ShowType",index);
          t.StatisticPos = (CESEnum_StatisticPos)this.MainTable.GetFldValue<int>("StatisticPos",index);
          t.StatisticType = (CESEnum_StatisticType)this.MainTable.GetFldValue<int>("StatisticType",index);
          t.LabelColor = this.MainTable.GetFldValue<int>("LabelColor", index);
          t.NotSaveEmptyVal = this.MainTable.GetFldValue<int>("NotSaveEmptyVal",index)==1;

          // DBMSType2 reflects the accessor this repository is connected through at read time, not
          // a stored column.
          t.DBMSType2 = this.dba.DBMSType;
          return t;
      }
        /// <summary>
        /// Copies x into buffer row index of the main table and of ES_DataTable without saving;
        /// callers then run Add, Update or MapToTable. RefreshDesigner_ runs before any value is
        /// copied, and its own comment gives the reason.
        /// </summary>
        void _SetBO(ESRtTable x,int index=0)
        {
          x.RefreshDesigner_(this.m_oConnState);//图表设计器中指向常量的需做特殊处理
          // RttId, RtId and DtId go through the overload that also takes a second value — x.Id_0,
          // x.RtId and x.DtId_0 — with Enum_FldValueState.normal. The other columns use the plain
          // overload.
          this.MainTable.SetFldValue("RttId",x.Id,x.Id_0,index,null,Enum_FldValueState.normal,true,false);
          this.MainTable.SetFldValue("RtId",x.RtId,index,false,null);
          this.MainTable.SetFldValue("SheetId",x.SheetId,index,false,null);
          this.MainTable.SetFldValue("DtId",x.DtId,index,false,null);
          this.MainTable.SetFldValue("Style",(int)x.Style,index,false,null);
          this.MainTable.SetFldValue("Extendable",x.ExtDownward == true?1:0,index,false,null);
          this.MainTable.SetFldValue("Extendable1",x.ExtRightward == true?1:0,index,false,null);
          this.MainTable.SetFldValue("IfHidden",(x.Hidden == true?1:0),index,false,null);
          this.MainTable.SetFldValue("Num",x.Num,index,false,null);
          this.MainTable.SetFldValue("Alias",x.Alias,index,false,null);
          this.MainTable.SetFldValue("HasGrp",(x.HasGrp == true?1:0),index,false,null);
          this.MainTable.SetFldValue("Required",(x.Required == true?1:0),index,false,null);
          this.MainTable.SetFldValue("RtId",x.RtId,x.RtId,index,null,Enum_FldValueState.normal,true,false);
          this.MainTable.SetFldValue("DtId",x.DtId,x.DtId_0,index,null,Enum_FldValueState.normal,true,false);
          this.MainTable.SetFldValue("SysFldOrd",x.SysFldOrd,index,false,null);
          this.MainTable.SetFldValue("ShowType",(int)x.ShowType,index,false,null);
          this.MainTable.SetFldValue("StatisticPos",(int)x.StatisticPos,index,false,null);
          this.MainTable.SetFldValue("StatisticType",(int)x.StatisticType,index,false,null);
          // A LabelColor of 0 is stored as -1, so a table saved with 0 reads back as -1; FromXml
          // also defaults a missing LabelColor to -1. Any other value, such as 255, is stored
          // unchanged.
          this.MainTable.SetFldValue("LabelColor",(x.LabelColor == 0?-1:x.LabelColor),index,false,null);
          this.MainTable.SetFldValue("NotSaveEmptyVal",x.NotSaveEmptyVal == true?1:0,index,false,null);

          var sub = this.SubTable("ES_DataTable");
          //X此处只能设定双方都有的字段。
          sub.SetFldValue("DtId",x.DtId,x.DtId_0,index,null,Enum_FldValueState.normal,true,false);
          sub.SetFldValue("DtName",x.Name,x.Name_0,index,null,Enum_FldValueState.normal,true,false);
          sub.SetFldValue("State",(x.Created == true?1:0),index,false,null);
          // DtId_0 is 0 only when the data table had no id when x was loaded, as in Add with a new
          // data table. CreDate is set only in that case, so an existing data table keeps its
          // CreDate.
          if(x.DtId_0 == 0)
          {
            // The current-time function text from SqlHelper.dbFuncSpec, chosen by the accessor's
            // DBMS type, is stored with Enum_FldValueState.plainText rather than as a value.
            // UpdTime below uses the same expression on every call.
            sub.SetFldValue("CreDate",SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime,this.dba.DBMSType),index,false,null,Enum_FldValueState.plainText,true,false);
          }
          sub.SetFldValue("RealName",x.RealName,index,false,null);
          sub.SetFldValue("UpdTime",SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime,this.dba.DBMSType),index,false,null,Enum_FldValueState.plainText,true,false);
        }

        /// <summary>
        /// Shared field repository. Each connect and join override above forwards to it, so table
        /// and field writes share one accessor.
        /// </summary>
        private ESRtFieldRepo m_oFldRepo = new ESRtFieldRepo();
        public ESRtTableRepo():base()
        {
            Init_();
        }
        /// <summary>
        /// Returns a BOTable descriptor for one table, found by rttId or, when rttId is 0, by one
        /// of its field ids, rtfId; returns null when nothing matches. Example: GetRtTable(0, 57)
        /// filters ES_Rtfs on RtfId 57 and passes "ES_Rtfs" to GetOne, so the table that owns field
        /// 57 is found. The descriptor is named after DtName with Alias and connected with
        /// m_oConnState.
        /// </summary>
        internal BOTable GetRtTable(int rttId=0, int rtfId=0)
        {
            this.ClearValuesAndFilter();
            string selectTableName = "";
            bool isRttId = rttId != 0;
            BOTable subField = this.SubTable("ES_Rtfs");
            if (rttId != 0)
                this.MainTable.SetFilter("RttId", rttId);
            else
            {
                selectTableName = "ES_Rtfs";
                subField.SetFilter("RtfId", rtfId);
            }
            if (!this.GetOne(false,selectTableName, "",isRttId))
                return null;

            BOTable result = new BOTable();
            result.SetTableName(this.MainTable.GetFldText("DtName"), "", this.MainTable.GetFldText("Alias"));
            // Adds one descriptor field per ES_Rtfs row loaded with the table. The name is FldName
            // and the type comes from BaseType2DataType on BaseType, L and D. FldAlias is the
            // caption, L is passed again as a size argument, and the field is marked primary when
            // IfPk is 1.
            for (int i=0; i<subField.RecordNum;i++)
            {
                result.AddField(subField.GetFldText("FldName", i), DBHelper.BaseType2DataType((CESEnum_BaseType)subField.GetFldValue<int>("BaseType",i), subField.GetFldValue<int>("L",i),subField.GetFldValue<int>("D",i)), subField.GetFldText("FldAlias", i),"",
                    subField.GetFldValue<int>("L",i), subField.GetFldValue<int>("IfPk",i) == 1);
            }
            result.Connect(m_oConnState);
            return result;
        }
        /// <summary>
        /// Copies the rows stored under key kk in the local working table of table rttId into a
        /// temporary table created through dba. The temp table has one column per field, F{RtfId},
        /// plus optional rn and cn columns. Any failure returns false with the error set, except
        /// ESUserInputException, which is rethrown. Field metadata is read after ConnectLocal, so
        /// it also comes from the local database.
        /// </summary>
        internal bool CreateTempTable(IDBAccessor dba, int rttId, string rtfIds="", string kk="", bool hasMatch = false, int headMark = -1, bool distinctFromSelf = true, string localDbKey = "", bool hasCn = false,
             bool atLeast1Record = false, int useTrans = -1, bool doEncrypt=false)
        {
            try
            {
                // An empty localDbKey falls back to dba.db.
                if (string.IsNullOrEmpty(localDbKey))
                    localDbKey = dba.db;

                // Reconnects the whole repository, field repository included, to the local
                // database; it stays connected there after the method returns.
                ConnectLocal(localDbKey);

                this.ClearValuesAndFilter();
                BOTable subRtf = this.SubTable("ES_Rtfs");
                subRtf.SetFilter("RttId", rttId);
                // A list such as "3,5,9" becomes an "in" filter on RtfId 3, 5 and 9: the first id
                // opens the filter and the rest are appended to it. A non-numeric item makes
                // int.Parse throw, and the general catch turns that into false. An empty rtfIds
                // leaves every field of the table selected.
                if (!string.IsNullOrEmpty(rtfIds))
                {
                    string[] rtfIdItems = rtfIds.Split(',');
                    subRtf.SetFilter("RtfId", int.Parse(rtfIdItems[0]), "in");
                    for (int i = 1; i < rtfIdItems.Length; i++)
                        subRtf.AddValue2Filter("RtfId", int.Parse(rtfIdItems[i]));
                }

                // Reads only the columns the copy needs. A failed read returns false with the
                // sub-table's error.
                if (!subRtf.GetList(false, "RtfId,RtId,BaseType,InnerType,D,L,FldName,IsIdentity,DataEncrypt"))
                {
                    SetErr(subRtf.ErrInfo);
                    return false;
                }

                BOTable tempTable = new BOTable();
                BOTable srcTable = new BOTable();          
                // The temp table name is derived from the template id found on the first field
                // row, together with rttId and the DBMS type.
                string rtId = subRtf.GetFldText("RtId", 0);
                string tableName = RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, rtId, rttId,"",dba.DBMSType);
                // headMark 1 appends _rn and headMark 2 appends _cn to the temp table name. Any
                // other value, including the default -1, keeps the name returned by GetTabAlias_.
                switch (headMark)
                {
                    case 1:
                        tableName = tableName + "_rn";
                        break;
                    case 2:
                        tableName = tableName + "_cn";
                        break;
                }
                tempTable.SetTableName(tableName);
                // The source name follows the pattern of _GetLocalTableDef: rttId 12 with headMark
                // 1 reads T12_1, while headMark -1 reads T12. kk is added only to the source
                // table, where it is the filter column.
                string tableName2 = "T" + rttId;
                if (headMark >= 0)
                    tableName2 = tableName2 + "_" + headMark;
                srcTable.SetTableName(tableName2);
                srcTable.AddField("kk", ESDataTypes.esString);
                string fldName2 = "";
                string innerType = "";
                string innerCollation="";
                ESDataTypes dt = ESDataTypes.esString;
                int innerTypeL = 0;
                bool innerTypeIfNum = true;
                int destFldId = 0;
                for (int i=0;i<subRtf.RecordNum;i++)
                {
                    destFldId = subRtf.GetFldValue<int>("RtfId",i);
                    // Both tables name their columns F plus the field's RtfId, e.g. F2051,
                    // matching the local working tables. This lets the copy loop below look up
                    // columns by name.
                    fldName2 = "F" + destFldId;
                    innerType = subRtf.GetFldText("InnerType",i);
                    CESEnum_BaseType baseType = (CESEnum_BaseType)(subRtf.GetFldValue<int>("BaseType", i));
                    innerTypeL = subRtf.GetFldValue<int>("L",i);
                    dt = DBHelper.BaseType2DataType((CESEnum_BaseType)subRtf.GetFldValue<int>("BaseType",i), innerTypeL, subRtf.GetFldValue<int>("D",i));
                    // Collation suffix for string columns by DBMS: none on MySql, " collate
                    // utf8_general_ci " on Sqlite and " collate database_default " elsewhere.
                    // Non-string columns get no suffix on any DBMS.
                    if (dba.DBMSType == DBMSTypes.MySql)
                        innerCollation = "";
                    else if (dba.DBMSType == DBMSTypes.Sqlite)
                        innerCollation = dt == ESDataTypes.esString ? " collate utf8_general_ci " : "";
                    else innerCollation = dt == ESDataTypes.esString ? " collate database_default " : "";
                    
                    // innerTypeIfNum is true for every base type other than number and date. It is
                    // passed as the last argument of srcTable.AddField; the comment below explains
                    // why that flag does not matter for this read.
                    innerTypeIfNum = baseType != CESEnum_BaseType.esBaseTypeNum && baseType != CESEnum_BaseType.esBaseTypeDate;
                    tempTable.AddField(fldName2, dt, subRtf.GetFldValue<string>("FldName",i),"",innerTypeL,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,innerType,innerCollation,false,subRtf.GetFldValue<int>("IsIdentity",i) == 1,true,true,"",false,subRtf.GetFldValue<int>("DataEncrypt",i) == 1);
                    //因为这是查询，就算最终写回了，字段不可能会有null值，是否数字型无所谓。
                    srcTable.AddField(fldName2, dt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, subRtf.GetFldValue<int>("IsIdentity", i) == 1, innerTypeIfNum);
                }

                if (hasMatch)
                {
                    tempTable.AddField("rn", ESDataTypes.esLong);
                    srcTable.AddField("rn", ESDataTypes.esLong);
                }
                if (hasCn)
                {
                    tempTable.AddField("cn", ESDataTypes.esLong);
                    srcTable.AddField("cn", ESDataTypes.esLong);
                }

                // The requested distinct setting is used only when there is no rn column; with
                // hasMatch, every source row is kept.
                bool distinct2 = distinctFromSelf;
                if (hasMatch)                
                    distinct2 = false;
                srcTable.ConnectLocal(localDbKey);
                srcTable.SetFilter("kk", kk);
                if (!srcTable.GetList(distinct2, "", "rn"))
                {
                    SetErr(srcTable.ErrInfo);
                    return false;
                }

                // The temp table is created and filled through dba, the caller's accessor, while
                // the source rows were read from the local database.
                tempTable.JoinTrans(dba);
                if(!tempTable.Create(true, useTrans))
                {
                    SetErr(tempTable.ErrInfo);
                    return false;
                }
                // Copies row by row and column by column, using the temp table's column names.
                // Every temp column also exists in srcTable, whose only extra column is kk, so
                // each lookup by key finds a source column.
                for (int row = 0; row < srcTable.RecordNum; row++)
                {
                    foreach(var key in tempTable.Flds.Keys)
                    {
                        //对数据加密
                        if (doEncrypt && tempTable.Flds[key].Encrypted)
                        {
                            tempTable.SetFldValue(key, DBHelper.DataEncryptSM4(srcTable.Flds[key].Value(row)), row);
                        }
                        else
                            tempTable.SetFldValue(key, srcTable.Flds[key].Value(row), row);
                    }
                }
                // With atLeast1Record and no source rows, one blank row is added, so the temp
                // table never ends up empty.
                if (srcTable.RecordNum == 0 && atLeast1Record)
                    tempTable.AddNewRecord(1);
                if (!tempTable.Add2DB(-1, "",false,useTrans,true,true))
                {
                    SetErr(tempTable.ErrInfo);
                    return false;
                }
                return true;
            }
            catch (ESUserInputException userInputEx)
            {
                // User-input errors propagate to the caller; every other exception becomes an
                // error text and a false result.
                throw userInputEx;
            }
            catch(System.Exception ex)
            {
                SetErr("Error in ESRtTableFactory.CreateTempTable: "+ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        /// <summary>
        /// Loads every table of template rtId, keyed by table name, with their fields loaded
        /// through m_oFldRepo.GetAll_ (virtual fields only when withVirtual is set). Returns null
        /// if the list query fails and an empty collection if the template has no tables.
        /// </summary>
        public ESRtTables GetRtTablesOnRt(string rtId, bool withVirtual=false)
        {
            var all = new ESRtTables();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RtId", rtId);
            if (!this.GetList())
                return null;

            ESRtTable t = null;
            for(int i = 0; i< this.MainTable.RecordNum;i++)
            {
                t = _GetBO(i);
                all.Add(t.Name,t,t.Id);
            }
            this.m_oFldRepo.GetAll_(ref all,true,withVirtual);
          return all;
      }
        /// <summary>
        /// Inserts a new table definition and its fields in one transaction, and optionally the
        /// physical table too. Order: allocate ids, copy x into the buffer, insert the main row
        /// (and the data-table row when new), allocate field ids, save each field, store merge
        /// dependencies, create the table if asked, then commit. x.Id is always replaced by a fresh
        /// RttId, so this is only for unsaved definitions; FromXml calls it only when x.Id is 0.
        /// </summary>
        public bool Add(ref ESRtTable x,bool createIt=false)
        {
          bool k=false;
          try
          {
            x.DBMSType2 = this.m_oDba.DBMSType;
            string selfName = "";
            // DtId 0 means a new data table: an id is drawn from SysIdDtId, and selfName
            // "ES_DataTable" is passed to the base Add along with the main row. A nonzero DtId, as
            // when FromXml reuses a same-named table, leaves selfName empty, and each field is
            // then saved with true as its second Save argument.
            if(x.DtId==0)
            {
                selfName = "ES_DataTable";
                x.DtId = (int)DBHelper.GetSysId(this.m_oDba,CESEnum_SysId.SysIdDtId, 1);
            }
            x.Id = (int)DBHelper.GetSysId(this.m_oDba,CESEnum_SysId.SysIdRttId, 1);
            // RealName copies Name unless the table lives on a linked server, in which case the
            // caller's RealName is kept.
            if (!x.InLinkServer)
              x.RealName = x.Name;
            this.ClearValues();
            this._SetBO(x);
            
            // The transaction opens only after every id has been drawn and x copied into the
            // buffer.
            this.BeginTrans(ref k);
            if (!this.Add(false,selfName,true))
              return false;
            // Field ids are assigned before the save loop, because that loop and the merge loop
            // below both rely on fld.Id and fld.RttId being set.
            this.PreSave_batchMakeId(ref x);
            ESRtField fld = null;
            for(int i=0;i<x.Fields.Count;i++)
            {
                fld = x.Fields[i];
                if (!this.m_oFldRepo.Save(ref fld,string.IsNullOrEmpty(selfName),false))
                {
                    this.SetErr(this.m_oFldRepo.ErrInfo);
                    return false;
                }
            }
            //备注组合字段是放在字段表的，必须等到表格主数据存储之后进行
            string sql = "";
            // Resolves each field's MergeDependFldName to that field's id and stores it with raw
            // SQL. Example: field 2051 depending on the field named Amount, id 2049, gives "update
            // ES_Rtfs set MergeDependFld = 2049, UpdTime=getdate() where RtfId = 2051". On MySql
            // and Sqlite, getdate() is rewritten to now().
            for (int i = 0; i < x.Fields.Count; i++)
            {
                fld = x.Fields.Item(i);
                if (string.IsNullOrEmpty(fld.MergeDependFldName)==false)
                {
                    var depField = x.Fields.Item(fld.MergeDependFldName);
                    sql = string.Format("update ES_Rtfs set MergeDependFld = {0}, UpdTime=getdate() where RtfId = {1}",depField.Id,fld.Id);
                    if (dba.DBMSType == DBMSTypes.MySql||dba.DBMSType == DBMSTypes.Sqlite)
                        sql = sql.Replace("getdate()","now()");
                    m_oDba.ExecSql(ref sql);
                }
            }
            // The physical table is built inside the same transaction bracket, and a failure there
            // returns false before the commit.
            if (createIt && !_Create(x))
                return false;
            var result = this.CommitTrans(ref k);
            if (result)
            {
              // AfterSave_ runs and Created is set only after a successful commit; Created then
              // mirrors createIt.
              x.AfterSave_();
              x.Created = createIt;
             }
            return result;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.Add: "+ex.Message,CESEnum_ErrType.Customed);
                return false;
          }
          finally
          {
				    this.EndTrans(k);
          }
        }

        /// <summary>
        /// True only when ES_WorkFlow holds at least one row for the template's RtId. A failed
        /// query also gives false, so callers cannot tell the two cases apart. The result decides
        /// whether a _wi copy is created.
        /// </summary>
        bool _OnTmpWithWorkflow(ESRtTable x)
        {
            var wi = SubTable("ES_WorkFlow");
            wi.ClearValues();
            wi.SetFilter("RtId", x.RtId);
            //查询工作流设置，如果没有设置，则不必创建工作流相关
            if (!wi.GetOne())
                return false;
            // Reached only when GetOne succeeded; the row count is what separates "no workflow"
            // from "has workflow".
            return wi.RecordNum > 0;
        }
        /// <summary>
        /// Public wrapper that runs _Create in its own transaction bracket and sets x.Created only
        /// after a successful commit.
        /// </summary>
        public bool Create(ref ESRtTable x)
        {
            bool k = false;
            try
            {
                BeginTrans(ref k);
                if (!_Create(x))
                    return false;
                var result = CommitTrans(ref k);
                if (result)
                {
                    x.Created = true;
                }
                return result;
            }
            finally
            {
                EndTrans(k);
            }
        }
        /// <summary>
        /// Builds the physical table for x and its supporting parts: the table from
        /// _GetBOTableObject, State 1 on the data-table row, the indexes, and the _wi copy when the
        /// template has workflow. Errors, including those thrown by _CreateWiTable, become an error
        /// text and a false result.
        /// </summary>
        bool _Create(ESRtTable x)
        {
            try
            {
                // The workflow check reuses the ES_WorkFlow buffer and runs before anything is
                // created.
                bool hasWf = _OnTmpWithWorkflow(x);
                BOTable tableRt = _GetBOTableObject(x);
                tableRt.JoinTrans(this.m_oDba);
                bool result = tableRt.Create(false);
                if(!result)
                {
                    SetErr(tableRt.ErrInfo);
                    return false;
                }
                var tbDt = SubTable("ES_DataTable");
                tbDt.ClearValues();
                // DtId is given as both the new and the old value so the update finds the
                // data-table row; only State is written.
                tbDt.SetFldValue("DtId", x.DtId, (object)x.DtId);
                tbDt.SetFldValue("State", 1);
                if (!tbDt.Update2DB(-1, "", "State"))
                {
                    SetErr(tbDt.ErrInfo);
                    return false;
                }
                // idx1 covers the RcId and WiId system columns, and idx2 covers WiId alone. Index
                // names are the table name passed through SqlHelper.RemoveBrackets, followed by
                // _idx1 or _idx2.
                string idxFlds = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
                DBHelper.CreateIndex(m_oDba, tableRt.TableName, $@"{SqlHelper.RemoveBrackets(tableRt.TableName,m_oDba.DBMSType)}_idx1", idxFlds);
                DBHelper.CreateIndex(m_oDba, tableRt.TableName, $@"{SqlHelper.RemoveBrackets(tableRt.TableName, m_oDba.DBMSType)}_idx2", SqlHelper.SysFldName(CESEnum_SysFld.sysWiId));
                // Only non-simple styles get an index on the Rn system column, named with the
                // _idxrn suffix.
                if(x.Style!= CESEnum_TabStyle.simple)
                    DBHelper.CreateIndex(m_oDba, tableRt.TableName, $@"{SqlHelper.RemoveBrackets(tableRt.TableName, m_oDba.DBMSType)}_idxrn", SqlHelper.SysFldName(CESEnum_SysFld.sysRn));
                
                // result is always true at this point, because a failed Create returned earlier.
                if (!hasWf)
                    return result;
                _CreateWiTable(x);
                return result;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESRtTable.Create: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Creates the _wi copy of x with the same idx1 and idx2 indexes as _Create, but without
        /// the Rn index. Failures are raised through ThrowError, so callers need a catch: _Create
        /// has one, while CreateWiTables_ lets the error out to its caller.
        /// </summary>
        void _CreateWiTable(ESRtTable x)
        {
            BOTable tableRtWi = _GetBOTableObject(x, "_wi");
            tableRtWi.JoinTrans(this.m_oDba);
            if (!tableRtWi.Create(false))
                ThrowError(tableRtWi.ErrInfo);
            string idxFlds = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
            DBHelper.CreateIndex(this.m_oDba, tableRtWi.TableName, $@"{SqlHelper.RemoveBrackets(tableRtWi.TableName, m_oDba.DBMSType)}_idx1", idxFlds);
            DBHelper.CreateIndex(m_oDba, tableRtWi.TableName, $@"{SqlHelper.RemoveBrackets(tableRtWi.TableName,this.m_oDba.DBMSType)}_idx2", SqlHelper.SysFldName(CESEnum_SysFld.sysWiId));
        }
        /// <summary>
        /// Builds the physical table definition of t: the table name, one column per non-virtual
        /// field, and the seven system columns. With no tail, the name is RefName when set and Name
        /// otherwise. With a tail, the name is always Name plus the tail, so a table named Orders
        /// gets Orders_wi even when RefName is set.
        /// </summary>
        BOTable _GetBOTableObject(ESRtTable t,string tail="")
        {
            BOTable table = new BOTable();
            if (!string.IsNullOrEmpty(t.RefName) && tail == "")
                table.SetTableName(t.RefName);
            else
                table.SetTableName(t.Name + tail);

            ESDataTypes rtfBaseType = ESDataTypes.esString;
            bool rtfIsPk=false;
            bool rtfIsIdentity = false;
            foreach (var f in t.Fields)
            {
                if (f.IsVirtual)
                    continue;
                rtfBaseType = DBHelper.BaseType2DataType(f.BaseType, f.L, f.D);
                rtfIsPk = f.IsPk;
                rtfIsIdentity = f.IsIdentity;
                // In a tail copy, no column is a primary key or identity, and identity fields
                // become plain esLong columns.
                if(tail != "")
                {
                    if (f.IsIdentity)
                        rtfBaseType = ESDataTypes.esLong;
                    rtfIsPk = false;
                    rtfIsIdentity = false;
                }
                table.AddField(f.Name, rtfBaseType, "", "", f.L, rtfIsPk,CESEnum_SysId.none,false,"","",0,false,true,"",f.D,f.InnerType,"",false,rtfIsIdentity);
            }
            //建立t时，都会添加以下7个字段
            table.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRcId), ESDataTypes.esString, "", "", 20);
            // The four string system columns are declared with size 20; Rn, Cn and the changed
            // flag are esLong.
            table.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRc1), ESDataTypes.esString, "", "", 20);
            table.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysWiId), ESDataTypes.esString, "", "", 20);
            table.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRtId), ESDataTypes.esString, "", "", 20);
            table.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRn), ESDataTypes.esLong);
            table.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysCn), ESDataTypes.esLong);
            table.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysChanged), ESDataTypes.esLong);

            return table;
        }
        /// <summary>
        /// Drops the physical table of x but keeps its definition. It first checks that nothing
        /// references the data table and that no other template maps it, then drops the tables,
        /// removes the data table's index definitions and sets State to 0. Returns true at once
        /// when no table exists and x.Created is false.
        /// </summary>
        public bool UnCreateTable(ref ESRtTable x)
        {
            // Both conditions must hold to skip: a missing table that is still marked Created goes
            // on to have its State reset.
            if (!DBHelper.CheckTableExists(this.m_oDba, x.Name) && x.Created==false)
                return true;
            bool k=false;
            try
            {
                ESDataRef refFac = new ESDataRef();
                refFac.JoinTrans(m_oDba);
                // Error 24134, naming the table, is set when references remain; this check runs
                // before the transaction starts.
                if (!refFac.CanDelete_(Enum_DataRef_ObjType.eObjIsDT, x.DtId.ToString(),true,true))
                {
                    SetErr(24134, new string[] { x.Name });
                    return false;
                }

                string rtName = "";
                // A mapping by another template stops the drop, and the error reports that
                // template's name.
                if (this._MapByOtherRt(x.Id, ref rtName))
                {
                    SetErr(24136, CESEnum_ErrType.Customed, new string[] { rtName });
                    return false;
                }
                BeginTrans(ref k);
                // Only tables on their own data source (DsId 0) have their physical tables
                // dropped; for the others, only the definition state is reset.
                if (x.DsId == 0)
                    this._DropPhysicalTable(x.Name);
                // ESDBIndexRepo.Delete removes the index definitions stored for DtId, inside the
                // same transaction.
                var indexFac = new ESDBIndexRepo();
                indexFac.JoinTrans(this.m_oDba);
                if (!indexFac.Delete(x.DtId))
                {
                    SetErr(indexFac.ErrInfo);
                    return false;
                }
                var subDt = this.SubTable("ES_DataTable");
                subDt.SetFldValue("DtId", x.DtId, x.DtId, 0);
                subDt.SetFldValue("State", 0);
                subDt.Update2DB(-1, "", "State");
                var result = this.CommitTrans(ref k);
                if (result)
                {
                    x.Created = false;
                }
                return result;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.UnCreateTable: "+ex.Message,CESEnum_ErrType.Customed);
                return false;
            }
           finally
          {
				    this.EndTrans(k);
          }
        }
        /// <summary>
        /// Loads one table by RttId with all its fields (GetAll_ called with false). Returns null
        /// when the query fails.
        /// </summary>
        public ESRtTable GetOne(int rttId)
        {
            ClearValuesAndFilter();
            this.MainTable.SetFilter("RttId",rttId);
            if (!this.GetOne(false, "", "", true))
                return null;

            ESRtTable bo = _GetBO(0);
            this.m_oFldRepo.GetAll_(ref bo, false);
            return bo;
        }

        /// <summary>
        /// Like GetOne(rttId), but finds the table by template and table name. An empty result sets
        /// error 23800 with the name and returns null.
        /// </summary>
        internal ESRtTable GetOne(string rtId, string dtName)
        {
            ClearValuesAndFilter();
            this.MainTable.SetFilter("RtId", rtId);
            this.MainTable.SetFilter("DtName", dtName);
            if (!this.GetOne(false, "", "", true))
                return null;
            if (MainTable.RecordNum == 0)
            {
                SetErr(23800, dtName);
                return null;
            }
            ESRtTable bo = _GetBO(0);
            this.m_oFldRepo.GetAll_(ref bo, false);
            return bo;
        }
        /// <summary>
        /// Finds a table with the same DtName in another template (RtId &lt;&gt; expRtId when
        /// given) and loads its fields; returns null when there is none. FromXml uses it to reuse
        /// that table's DtId and base field ids, and the comments below explain why rules tied to
        /// those fields need reloading.
        /// </summary>
        internal ESRtTable GetSameNameTab(string dtName, string expRtId = "")
        {
            ClearValuesAndFilter();
            this.MainTable.SetFilter("DtName", dtName);
            if(string.IsNullOrEmpty(expRtId)==false)
                this.MainTable.SetFilter("RtId", expRtId,"<>");
            if (!this.GetOne(false, "", "", true))
                return null;
            //DW在覆盖表格时，如果新增字段或删除字段，为了保证使用该字段的规则正常运行，需要把该规则需刷新（加载到内存）
            //根据规则最新的设置。”为了方面扩展，DW将会加载该字段所在的所有表格的所有规则
            if (MainTable.RecordNum == 0)
                return null;
            //读取该字段所属表格的所有信息,该表格的所有相关规则信息
            ESRtTable bo = _GetBO(0);
            this.m_oFldRepo.GetAll_(ref bo,false);
            return bo;
        }
        /// <summary>
        /// Returns a comma-joined list of the templates that use data table dtId; for example, rows
        /// R1 and R2 give "R1,R2". Returns an empty string when there are none or when the query
        /// fails.
        /// </summary>
        internal string GetRtIdsByDtId(int dtId)
        {
            ClearValuesAndFilter();
            this.MainTable.SetFilter("DtId", dtId);
            if (!this.GetList(true, false, "", true, "RtId"))
                return "";
            if (MainTable.RecordNum == 0)
                return "";
            return MainTable.LinkFldValue("RtId", "", ",");
        }
        private IESRecordset GetData(ESRtTable x, int userId, ref int rowCount, ref string hiddenCols, ref string sortName, string filter="", string rcId="",
            int pageSize=0, int pageNo=0,string dataFilter="", string showField="", CESEnum_OrdType sortType=CESEnum_OrdType.eOrderByNone, string likeStr="")
        {
            string tableNameForQuery = $@"{x.RefName} dt";
            string whereClause = $@"{x.RefName}.ExcelServerRtId='{x.RtId}'";
            if (!string.IsNullOrEmpty(rcId))
                whereClause += $@" and dt.ExcelServerRcId='{rcId}'";

            string selectClause = "";
            bool selectAllFlds = false;
            string dataFlds = "";
            x.SelectFlds_("dt", ref selectClause, ref selectAllFlds, ref dataFlds, this.st.dbmsType);
            bool joinRepCase = false;
            if (!string.IsNullOrEmpty(showField))
            {
                _SelectShowField(showField, "rep", dataFlds, ref whereClause, ref joinRepCase, likeStr);
            }

            if (joinRepCase)
            {
                tableNameForQuery += " inner {0} join ES_RepCase rep on {1}.ExcelServerRcId=rep.RcId";
                tableNameForQuery = string.Format(tableNameForQuery, x.JoinTypeTxt, x.RefName);
                whereClause += " and rep.State=1";
            }
            string sortClause = "";
            if (!string.IsNullOrEmpty(sortName))
            {
                sortClause = SqlHelper.AddSquareBrackets(sortName, m_oDba.DBMSType) + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }
            //对数据进行过滤
            if (!string.IsNullOrEmpty(dataFilter))
            {
                var filter2 = x._DataFilterStr2Object(dataFilter);
                var filterClause = RulePubFunc.Filter2WhereClause(m_oDba, filter2);
                if (!string.IsNullOrEmpty(filterClause))
                {
                    Pubfunc.f_appItemToList(filterClause, ref whereClause, " and ");
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a select list from a showField XML whose root children each carry a fldName
        /// attribute and a source name as inner text, returning items such as "expr as [alias]"
        /// joined by commas. hasSysFld is set for any source other than "datatable". A keyword adds
        /// a search condition to where.
        /// </summary>
        string _SelectShowField(string showField,string tableAlias,string dataFlds, ref string where,ref bool hasSysFld,string keyword="")
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(showField);
            XmlElement root = xmlDoc.DocumentElement;
            string fldName = "";
            string srcFld = "";
            string selectClauseShowFld = "";
            string fldNameInQry = "";
            string rcDescCond = "";
            cESParams rcDescPara = new cESParams();
            int conditionCount = -1;
            dataFlds = dataFlds.ToLower();
            foreach (XmlElement shwFld in root.ChildNodes)
            {
                fldName = shwFld.GetAttribute("fldName");
                // A display name that clashes with a data column (compared in lower case) gets a
                // fixed prefix, so the select list never repeats a column name.
                if (Pubfunc.f_itemExists(fldName.ToLower(), dataFlds, ","))
                    fldName = "ExcelServer_" + fldName;
                srcFld = shwFld.InnerText;
                // The "datatable" source adds all data columns exactly as listed in dataFlds,
                // which was lower-cased above.
                if (srcFld.ToLower() == "datatable")
                    Pubfunc.f_appItemToList(dataFlds, ref selectClauseShowFld, ",");
                else
                {
                    hasSysFld = true;
                    switch (srcFld.ToLower())
                    {
                        case "lockstate":
                            // lockstate maps 0 to an empty string, 1 and 2 to message 23804, 3 and
                            // 4 to message 23805, and anything else to an empty string. The N''
                            // Unicode prefix is removed for databases other than SQL Server.
                            fldNameInQry = "(case {0}.lockstate when 0 then N'' when 1 then N'{1}' when 2 then N'{1}' when 3 then N'{2}' when 4 then N'{2}' else N'' end)";
                            if(st.dbmsType != DBMSTypes.SQLServer)
                                fldNameInQry = fldNameInQry.Replace("N'","'");
                            fldNameInQry = string.Format(fldNameInQry,tableAlias, GetErrMsg(23804, new string[] { }), GetErrMsg(23805, new string[] { }));
                            
                            break;
                        case "crebyname":
                            // crebyname and credate take the Rtn columns whenever RtnBy is nonzero
                            // and fall back to the creator columns otherwise.
                            fldNameInQry = "(case when {0}.RtnBy<>0 then {0}.RtnByName else {0}.creByName end)";
                            fldNameInQry = string.Format(fldNameInQry, tableAlias);
                            break;
                        case "credate":
                            fldNameInQry = "(case when {0}.RtnBy<>0 then {0}.RtnTime else {0}.CreDate end)";
                            fldNameInQry = string.Format(fldNameInQry, tableAlias);
                            break;
                        case "widesc":
                            // widesc puts a text chosen by state1 in front of wiDesc: state1 2
                            // gives message 23806, 1 gives message 23807. The two parts are joined
                            // with + on SQL Server and with CONCAT elsewhere.
                            if (st.dbmsType == DBMSTypes.SQLServer)
                                fldNameInQry = "(case {0}.state1 when 2 then N'{1}' when 1 then N'{2}' else N'' end) +{0}.wiDesc";
                            else
                                fldNameInQry = "CONCAT((case {0}.state1 when 2 then '{1}' when 1 then '{2}' else '' end),{0}.wiDesc)";
                            fldNameInQry = string.Format(fldNameInQry, tableAlias, GetErrMsg(23806, new string[] { }), GetErrMsg(23807, new string[] { }));
                            break;
                        default:
                            // Any other source is taken as a column of the aliased table, written
                            // as given.
                            fldNameInQry = tableAlias + "." + srcFld;
                            break;
                    }
                    Pubfunc.f_appItemToList(fldNameInQry + " as " + SqlHelper.AddSquareBrackets(fldName, st.dbmsType), ref selectClauseShowFld, ",");
                    //字段过滤时的同时也进行检索的过滤
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        // With a keyword, each rcdesc or widesc source adds a like condition with
                        // a numbered placeholder, and the conditions are joined by or. Two such
                        // sources give "... like <@cond_0> ... or ... like <@cond_1> ...".
                        if (srcFld.ToLower() == "rcdesc" || srcFld.ToLower() == "widesc")
                        {
                            conditionCount += 1;
                            Pubfunc.f_appItemToList($@"{tableAlias}.{srcFld} like <@cond_{conditionCount}> ESCAPE '''' ", ref rcDescCond, " or ");
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                // The collected conditions go through SqlHelper.MakeSql, are wrapped in
                // parentheses and are added to where with and.
                rcDescCond = $@"({SqlHelper.MakeSql(rcDescCond, rcDescPara,st.dbmsType)})";
                Pubfunc.f_appItemToList(rcDescCond, ref where, " and ");
            }

            return selectClauseShowFld;
        }

        /// <summary>
        /// Deletes the data rows of table t. When rcId is given, only the rows of that record are
        /// deleted; otherwise DeleteTable gets an empty parameter list. The main table is addressed
        /// by RefName, and the _wi copy by Name plus _wi in brackets.
        /// </summary>
        internal void DeleteData_(ESRtTable t,IDBAccessor dba,string rcId="", bool withWi = false)
        {
            string name = t.RefName;
            cESParams whereParam = new cESParams();
            if (!string.IsNullOrEmpty(rcId))
                DBHelper.SetCol(ref whereParam, "ExcelServerRcId", rcId, ESDataTypes.esString);
            dba.DeleteTable(name,whereParam, "", "", t.UseTrans);
            if (withWi)
            {
                name = t.Name+"_wi";
                // The _wi delete passes 1 as its last argument, where the main delete passes
                // t.UseTrans.
                dba.DeleteTable(SqlHelper.AddSquareBrackets(name,dba.DBMSType), whereParam, "", "", 1);
            }
        }

        /// <summary>
        /// Saves the fields of an existing table in one transaction and re-creates the primary key
        /// when the key fields changed. newOnly limits the saves to fields not yet in the database.
        /// After a successful commit, rules that reference the table are refreshed if any field is
        /// new.
        /// </summary>
        public bool UpdateFlds(ref ESRtTable x, bool newOnly = false, IDBAccessor dba = null, bool baseNoChg = false)
        {
            bool k = false;
            try
            {
                x.DBMSType2 = this.m_oDba.DBMSType;
                this.PreSave_batchMakeId(ref x);
                BeginTrans(ref k);
                string newPk = "";
                // PkChanged reports whether the key changed and fills newPk. The old key is
                // dropped before any field is saved, and the new one is created only after all
                // saves.
                bool changePk = x.PkChanged(ref newPk);
                if(changePk)
                {
                    DBHelper.DropPk(this.m_oDba,x.Name);
                }
                ESRtField fld = null;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    fld = x.Fields[i];
                    if (!newOnly || !fld.ExistsInDB)
                    {
                        // A field that has just become virtual (IsVirtual is set now but
                        // IsVirtual_0 was not) loses its sort and grouping settings. Those
                        // settings are written at once through UpdateProp_, before the field
                        // itself is saved.
                        if (fld.IsVirtual && fld.IsVirtual != fld.IsVirtual_0
                            && (fld.OrdType != CESEnum_OrdType.eOrderByNone || string.IsNullOrEmpty(fld.GrpSortFlds) == false))
                        {
                            fld.OrdNo = 0;//清空排序
                            fld.OrdType = CESEnum_OrdType.eOrderByNone;
                            fld.GrpNo = 0;
                            fld.GrpSortFlds = "";
                            m_oFldRepo.UpdateProp_(fld, "OrdNo,OrdType,GrpNo,GrpSortFlds");
                        }
                        // baseNoChg and x.Created are passed through unchanged; FromXml sets
                        // baseNoChg when a same-named table exists in another template.
                        if (!this.m_oFldRepo.Save(ref fld, baseNoChg, x.Created))
                        {
                            SetErr(this.m_oFldRepo.ErrInfo);
                            return false;
                        }
                    }
                }
                // An empty newPk leaves the table without a primary key. For DtId 37, the new key
                // is named pk_37.
                if (changePk && string.IsNullOrEmpty(newPk) == false)
                {
                    DBHelper.CreatePk(this.m_oDba, x.Name, "pk_"+x.DtId, newPk);
                }
                var result = CommitTrans(ref k);
                if (result)
                {
                    //检查规则合规性，主要是规则中是否已经引用的被删除的字段
                    bool hasNewFld = false;
                    // A field counts as new when its Id_0 is 0. The rule refresh runs after the
                    // commit.
                    foreach (var item in x.Fields)
                    {
                        if (item.Id_0 == 0)
                            hasNewFld = true;
                    }
                    if (hasNewFld)
                        UpdateRuleSpecForFldsAddOrDelete(x.DtId.ToString());
            }
            return result;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESRtTable.UpdateFlds: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(k);
            }
        }

        /// <summary>
        /// Follows the same steps as UpdateFlds, except that x.DBMSType2 is not set first.
        /// </summary>
        public bool UpdateAttchFlds(ref ESRtTable x, bool newOnly = false, IDBAccessor dba = null, bool baseNoChg = false)
        {
            bool k = false;
            try
            {
                PreSave_batchMakeId(ref x);
                BeginTrans(ref k);
                string newPk = "";
                bool changePk = x.PkChanged(ref newPk);
                if (changePk)
                {
                    DBHelper.DropPk(this.m_oDba, x.Name);
                }
                ESRtField fld = null;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    fld = x.Fields[i];
                    if (!newOnly || !fld.ExistsInDB)
                    {
                        if (fld.IsVirtual && fld.IsVirtual != fld.IsVirtual_0
                            && (fld.OrdType != CESEnum_OrdType.eOrderByNone || string.IsNullOrEmpty(fld.GrpSortFlds) == false))
                        {
                            fld.OrdNo = 0;//清空排序
                            fld.OrdType = CESEnum_OrdType.eOrderByNone;
                            fld.GrpNo = 0;
                            fld.GrpSortFlds = "";
                            m_oFldRepo.UpdateProp_(fld, "OrdNo,OrdType,GrpNo,GrpSortFlds");
                        }
                        if (!this.m_oFldRepo.Save(ref fld, baseNoChg, x.Created))
                        {
                            SetErr(this.m_oFldRepo.ErrInfo);
                            return false;
                        }
                    }
                }
                if (changePk && string.IsNullOrEmpty(newPk) == false)
                {
                    DBHelper.CreatePk(this.m_oDba, x.Name, "pk_" + x.DtId, newPk);
                }
                var result = CommitTrans(ref k);
                if (result)
                {
                    //检查规则合规性，主要是规则中是否已经引用的被删除的字段
                    bool hasNewFld = false;
                    foreach (var item in x.Fields)
                    {
                        if(item.Id_0==0)
                            hasNewFld = true;
                    }
                    if(hasNewFld)
                        UpdateRuleSpecForFldsAddOrDelete(x.DtId.ToString());
                }
                return result;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESRtTable.UpdateFlds: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(k);
            }
        }
        /// <summary>
        /// Attaches definition x to the existing data table dtId and saves its fields. When x has
        /// neither id, the main row is inserted (without a new ES_DataTable row), and a _wi copy is
        /// created if the template has workflow. Otherwise the main row is not written here.
        /// </summary>
        public bool MapToTable(ref  ESRtTable x, int dtId)
        {
            bool k = false;
            try
            {
                x.DBMSType2 = this.m_oDba.DBMSType;
                //此处是新增，则为欠缺dt字段，此时为0，也需要按照字段的idx来进行赋值
                bool newMap = x.DtId == 0 && x.Id ==0;
                // A missing RttId is drawn from SysIdRttId. A DtId that x already carries takes
                // precedence over dtId.
                if (x.Id == 0)
                    x.Id = (int)DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdRttId, 1);
                if (x.DtId == 0)
                    x.DtId = dtId;
                this.ClearValues();
                this._SetBO(x);

                this.BeginTrans(ref k);
                // newMap was computed before the ids were filled in, so it still reflects the x
                // the caller passed.
                if (newMap)
                {
                    if (!this.Add(false, "", true))
                        return false;
                    if (_OnTmpWithWorkflow(x))
                    {
                        var tableRtWi = _GetBOTableObject(x, "_wi");
                        tableRtWi.JoinTrans(this.m_oDba);
                        if (!tableRtWi.Create(false))
                        {
                            SetErr(tableRtWi.ErrInfo);
                            return false;
                        }
                    }
                }
                this.PreSave_batchMakeId(ref x);
                ESRtField fld = null;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    fld = x.Fields[i];
                    // Every field is saved with true as the second Save argument and false as the
                    // third, whatever x.Created is.
                    if (!this.m_oFldRepo.Save(ref fld,true,false))
                    {
                        SetErr(this.m_oFldRepo.ErrInfo);
                        return false;
                    }
                }
                var result = CommitTrans(ref k);
                if (result)
                {
                    x.AfterSave_();
                }
                return result;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.Add: "+ex.Message,CESEnum_ErrType.Customed);
                return false;
          }
          finally
          {
                this.EndTrans(k);
          }
        }

        /// <summary>
        /// Removes MbFuncInfoRepository entries for the template and the listed field ids, inside
        /// this repository's transaction.
        /// </summary>
        void DeletMbFlds(string rtId,string rtfIds)
        {
          var mbFlds = new MbFuncInfoRepository(this.st);
          mbFlds.JoinTrans(this.m_oDba);
          mbFlds.DeleteFlds(rtId,rtfIds);
        }
        /// <summary>
        /// Removes attachment-field bindings to the listed field ids, inside this repository's
        /// transaction.
        /// </summary>
        void DeleteBindAttchFlds(string rtId, string rtfIds)
        {
            var attchFR = new ESAttchFieldRepo();
            attchFR.JoinTrans(this.m_oDba);
            attchFR.DeleteBindFlds(rtId, rtfIds);
        }
        /// <summary>
        /// Deletes the comma-separated field ids rtfIds from table x: bindings first, then the
        /// fields through m_oFldRepo. Only after the commit are the deleted ids removed from
        /// x.Fields and x.AttchFields, and the rules that refer to the table refreshed. Ids not
        /// found in x.Fields are left out of the field delete set but are still passed to the
        /// binding deletes.
        /// </summary>
        public bool DeleteFlds(ref ESRtTable x,string rtfIds)
        {
          bool k=false;
          try
          {
            // An empty list returns true without opening a transaction.
            if (string.IsNullOrEmpty(rtfIds))
              return true;
            var vIds = rtfIds.Split(',');
            Int32 iRtfId=0;
            ESRtField t=null;
            ESRtFields delFields=new ESRtFields();
            for(var i=0;i<vIds.Length;i++)
            {
                iRtfId = Int32.Parse(vIds[i]);
                t = x.Fields.ItemById(iRtfId);
                if (t != null)
                {
                      delFields.Add(t.Name,t, t.Id);
                }
            }

            string result = "";

            this.BeginTrans(ref k);

            this.DeletMbFlds(x.RtId,rtfIds);
            this.DeleteBindAttchFlds(x.RtId,rtfIds);
            // The third argument is true for tables on another data source. result receives the
            // ids actually deleted, as a comma list.
            bool b = this.m_oFldRepo.DeleteFlds(delFields,ref result,x.DsId !=0);
            if (!b)
            {
                // On failure the transaction is rolled back explicitly, and ThrowError raises the
                // field repository's error, which the catch below turns into false.
                this.RollbackTrans(ref k);
                this.ThrowError(this.m_oFldRepo.ErrInfo);
            }

            b = this.CommitTrans(ref k);
            if (b)
            {
                  // x is updated from result rather than from rtfIds, so ids the field repository
                  // did not delete stay in x.Fields.
                  vIds = result.Split(',');
                  for(var i=0;i<vIds.Length;i++)
                  {
                        iRtfId = Int32.Parse(vIds[i]);
                        x.Fields.RemoveById(iRtfId);
                  // An attachment bound to a deleted field is removed as well; only the first
                  // match per field is removed.
                  var delAttach = x.AttchFields.FirstOrDefault(af => af.BindRtfId == iRtfId);
                  if (delAttach != null)
                    x.AttchFields.Remove(delAttach);
                  }
              //此处需要更新与该表格相关的规则
                this.UpdateRuleSpecForFldsAddOrDelete(x.DtId.ToString());

            }
            return b;
          }
          catch (System.Exception ex)
          {
              SetErr("Error in ESRtTable.DeleteFlds: " + ex.Message, CESEnum_ErrType.Customed);
              return false;
          }
			    finally
			    {
				    this.EndTrans(k);
			    }      
        }

        /// <summary>
        /// 删除字段后删除了字段，使用了该字段的规则未更新，作为admin进行规则设计时，提示规则不协调
        /// .DW在覆盖表格时，如果新增字段或删除字段，为了保证使用该字段的规则正常运行，需要把该规则需刷新（加载到内存）根据规则最新的设置
        /// </summary>
        /// <param name="dtIds"></param>
        void UpdateRuleSpecForFldsAddOrDelete(string dtIds)
        {
            // Refreshes rule data after fields were added or removed. It finds the rules whose
            // expressions reference the data tables in dtIds, then asks both the case and the
            // detail repository to refresh those rules. ESDataRef and both repositories connect
            // from m_oConnState rather than joining this transaction, and errors are thrown.
            ESDataRef dataRef = new ESDataRef();
            dataRef.Connect(m_oConnState);
            ESDataRefList refList = dataRef._GetRefList(Enum_DataRef_RefType.eRefInRuleExp, dtIds);
            if (refList == null)
                ThrowError(dataRef.ErrInfo);
            // No referencing rule means there is nothing to refresh.
            if (refList.Count == 0)
                return;//说明没有引用，无需刷新
            string ruleIds = "";
            foreach(var refItem in refList)
            {
                // The referencing rule ids are collected into one list, which both refresh calls
                // receive.
                Pubfunc.f_appItemToList(refItem.RefId,ref ruleIds);
            }
            cRuleDelCaseRepo caseRepo = new cRuleDelCaseRepo();
            caseRepo.Connect(m_oConnState);
            if (!caseRepo.RefreshSpec_(ruleIds))
                ThrowError(caseRepo.ErrInfo);
            cRuleDelDetailRepo detailRepo= new cRuleDelDetailRepo();
            detailRepo.Connect(m_oConnState);
            if (!detailRepo.RefreshSpec_(ruleIds))
                ThrowError(detailRepo.ErrInfo);
        }

        /// <summary>
        /// Public delete: refuses with error 24103 when ESDataRef reports references to this table
        /// id, then delegates to Delete_ with the table's ids, name and data source.
        /// </summary>
        public bool Delete(ESRtTable x)
        {
            var refFac = new ESDataRef();
            refFac.JoinTrans(m_oDba);
            if (!refFac.CanDelete_(Enum_DataRef_ObjType.eObjIsRT,x.Id.ToString(),true,false))
            {
                SetErr(24103,new string[] { x.Name});
                return false;
            }
            return Delete_(x.Id,x.DtId,x.Name,x.DsId);
        }
        /// <summary>
        /// Deletes the main row for rttId. When no other template maps the table and it is on its
        /// own data source, it also deletes the data-table definition and drops the physical
        /// tables. Everything runs in one transaction, and any failure returns false before the
        /// commit.
        /// </summary>
        internal bool Delete_(int rttId,int dtId,string dtName,int dsId = 0)
        {
            bool k=false;
          try
          {
            ClearFilter();
            this.MainTable.SetFilter("RttId",rttId);
            this.BeginTrans(ref k);
            // Removes the ES_Rtts row; the cascade links declared in Init_ govern its field, rule
            // and attachment rows.
            if (!this.Delete(true, false, true))
              return false;
            string rtName =  "";
            if (!this._MapByOtherRt(rttId,ref rtName) && dsId == 0)
            {
				//删除数据库层物理表格
                ESDBTableRepo tabFac = new ESDBTableRepo();
                tabFac.JoinTrans(this.m_oDba);
                if (!tabFac.Delete(dtId))
                {
                    SetErr(tabFac.ErrInfo);
                    return false;
                }
                if (dsId == 0)
					this._DropPhysicalTable(dtName);
            }
            return this.CommitTrans(ref k);
          }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.Delete: "+ex.Message,CESEnum_ErrType.Customed);
                return false;
          }
          finally
          {
						this.EndTrans(k);
          }
        }
        /// <summary>
        /// Deletes every table of template rtId by calling Delete_ for each row inside one outer
        /// transaction, stopping at the first failure. The ids, names and data sources are read
        /// before the transaction starts.
        /// </summary>
        internal bool DeleteAll_(string rtId)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RtId", rtId);
            if (!this.MainTable.GetList(false,$@"RttId,DtId,DtName,DsId"))
            {
                SetErr(this.MainTable.ErrInfo);
                return false;
            }
			bool k=false;
          try
          {
            this.BeginTrans(ref k);
            Int32 rttId = 0;
            Int32 dtId = 0;
            Int32 dsId = 0;
            string dtName = "";
            // Each row's four values are copied into locals before Delete_ is called for that row.
            for (Int32 i = 0;i < this.MainTable.RecordNum;i++) {
                rttId = this.MainTable.GetFldValue<int>("RttId", i);
                dtId = this.MainTable.GetFldValue<int>("DtId",i);
                dtName =  this.MainTable.GetFldValue<string>("DtName",i);
                dsId = this.MainTable.GetFldValue<int>("DsId",i);
                if (!this.Delete_(rttId,dtId,dtName,dsId))
                {
                    return false;
                }
            }    
            return this.CommitTrans(ref k);
          }
          catch (System.Exception ex)
          {
              this.SetErr("Error in ESRtTable.DeleteAll_: "+ex.Message,CESEnum_ErrType.Customed);
              return false;
          }
          finally
          {
						this.EndTrans(k);
          }
        }

        /// <summary>
        /// Writes x's main row and data-table row, and renames the physical tables when the name
        /// changed, all in one transaction.
        /// </summary>
        public bool Update(ref ESRtTable x)
        {
            bool k=false;
          try
          {
            this.ClearValues();
            this._SetBO(x);
            this.BeginTrans(ref k);
            if (!this.Update(true))
              return false;
            // The data-table update is keyed by DtId and writes DtName, State, RealName and
            // UpdTime.
            if(!this.SubTable("ES_DataTable").Update2DB(-1, "DtId", "DtName,State,RealName,UpdTime"))
            {
                return false;
            }
            // Renaming happens only for a table that is on its own data source, was renamed and
            // has already been created. For example, renaming Orders to Sales renames Orders,
            // Orders_wi and Orders_bak to Sales, Sales_wi and Sales_bak, the same three tables
            // _DropPhysicalTable drops.
            if(x.DsId==0 && x.Name!=x.Name_0 && x.Created)
            {
                DBHelper.RenameTable(this.m_oDba, x.Name_0, x.Name);
                DBHelper.RenameTable(this.m_oDba, x.Name_0+"_wi", x.Name + "_wi");
                DBHelper.RenameTable(this.m_oDba, x.Name_0 + "_bak", x.Name + "_bak");
            }
            var result = this.CommitTrans(ref k);
            return result;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.Update: "+ex.Message,CESEnum_ErrType.Customed);
                return false;
          }
          finally
          {
				    this.EndTrans(k);
          }
        }

        /// <summary>
        /// Applies a sort description to the fields of t and stores it. ordDesc is a comma list of
        /// field ids: an item containing ':' sorts descending (the text after the colon is
        /// ignored), any other item sorts ascending, and the 1-based position becomes OrdNo.
        /// Negative ids -1, -2 and -3 go into SysFldOrd as fillDate, lstFillDate and printTime
        /// entries instead.
        /// </summary>
        public bool UpdateOrd(ESRtTable t, string ordDesc)
        {
            bool k = false;
            try
            {
                string allFldOrdDesc = "";
                foreach(var item in t.Fields)
                {
                    // Every field is cleared first, so fields not listed lose their sort, and an
                    // empty ordDesc clears them all.
                    item.OrdNo = 0;
                    item.OrdType = CESEnum_OrdType.eOrderByNone;
                }
                if (!string.IsNullOrEmpty(ordDesc))
                {
                    var orders = ordDesc.Split(',');
                    string s = "";
                    var orderT = CESEnum_OrdType.eOrderByNone;
                    int index=0 ;
                    for (var i = 0;i < orders.Length;i++)
                    {
                        index = orders[i].IndexOf(':');
                        if (index >= 0)
                        {
                            s = orders[i].Substring(0,index);
                            orderT = CESEnum_OrdType.eOrderByDesc;
                        }
                        else
                        {
                            s = orders[i];
                            orderT = CESEnum_OrdType.eOrderByAsc;
                        }
                        if (int.Parse(s) < 0)
                        {
                            switch (int.Parse(s))
                            {
                                // Example: ordDesc "12,-1:d,15" gives field 12 OrdNo 1 ascending,
                                // field 15 OrdNo 3 ascending, and SysFldOrd "2:n:fillDate", where
                                // n is the integer value of eOrderByDesc. Other negative ids are
                                // ignored.
                                case -1:
                                    Pubfunc.f_appItemToList((i + 1).ToString() + ":" + ((int)orderT).ToString() + ":fillDate", ref allFldOrdDesc);
                                    break;
                                case -2:
                                    Pubfunc.f_appItemToList((i + 1).ToString() + ":" + ((int)orderT).ToString() + ":lstFillDate", ref allFldOrdDesc);
                                    break;
                                case -3:
                                    Pubfunc.f_appItemToList((i + 1).ToString() + ":" + ((int)orderT).ToString() + ":printTime", ref allFldOrdDesc);
                                    break;
                            }
                        }
                        else
                        {

                            // Positive ids must belong to t.Fields; the lookup result is used
                            // without a check.
                            var tuser = t.Fields.ItemById(Int32.Parse(s));
                            tuser.OrdNo = i + 1;
                            tuser.OrdType = orderT;
                        }
                    }
                }
                this.BeginTrans(ref k);
                // The field order settings and SysFldOrd are written in one transaction, and the
                // main row is updated by RttId.
                this.m_oFldRepo.UpdateProp_(t.Fields,"OrdNo,OrdType");
                this.MainTable.ClearValuesAndFilter();
                this.MainTable.SetFilter("RttId", t.Id);
                this.MainTable.SetFldValue("RttId", t.Id, t.Id, 0);
                this.MainTable.SetFldValue("SysFldOrd", allFldOrdDesc);
                if (!this.MainTable.Update2DB(-1, "RttId", "SysFldOrd"))
                {
                    SetErr(this.MainTable.ErrInfo);
                    return false;
                }            
                return this.CommitTrans(ref k);
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.UpdateOrd: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(k);
            }
        }
        /// <summary>
        /// Applies a grouping description to t. grpDesc is a comma list of "fieldId:sortFields"
        /// items, and every item must contain a colon. The 1-based position becomes GrpNo, and the
        /// text after the first colon becomes GrpSortFlds. Example: "12:x,15:" gives field 12 GrpNo
        /// 1 with "x" and field 15 GrpNo 2 with "". The table's HasGrp flag and the template's are
        /// updated in the same transaction.
        /// </summary>
        public bool UpdateGrp(ESRtTable t, string grpDesc)
        {
            bool k = false;
            try
            {
                // Every field's grouping is cleared first, so an empty grpDesc removes all
                // grouping and sets HasGrp to 0.
                foreach (var item in t.Fields)
                {
                    item.GrpNo = 0;
                    item.GrpOrdType = CESEnum_OrdType.eOrderByNone;
                    item.GrpSortFlds = "";
                }
                bool tableHasGrp = false;

                if (!string.IsNullOrEmpty(grpDesc))
                {
                    tableHasGrp = true;
                    var items = grpDesc.Split(',');
                    string s = "";
                    int index = 0;
                    for (var i = 0; i < items.Length; i++)
                    {
                        index = items[i].IndexOf(':');
                        s = items[i].Substring(0, index);
                        var tuser = t.Fields.ItemById(Int32.Parse(s));
                        tuser.GrpNo = i + 1;
                        tuser.GrpOrdType = CESEnum_OrdType.eOrderByNone;
                        tuser.GrpSortFlds = items[i].Substring(index + 1);
                    }
                }
                this.BeginTrans(ref k);
                this.ClearValues();
                this.MainTable.SetFldValue("RttId", t.Id, t.Id, 0);
                this.MainTable.SetFldValue("HasGrp", (tableHasGrp ? 1 : 0));
                this.MainTable.Update2DB(-1, "", "HasGrp");
                this.m_oFldRepo.UpdateProp_(t.Fields, "GrpNo,GrpOrdType,GrpSortFlds");
                // Runs last, so the template reads the HasGrp value just written for this table.
                this.UpdateTmpHasGrp(t.RtId);
                return this.CommitTrans(ref k);
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.UpdateGrp: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(k);
            }
        }
        /// <summary>
        /// 对应对象未加载，自处理
        /// </summary>
        void UpdateTmpHasGrp(string rtId)
        {
            // Sets ES_Tmp.HasGrp for template rtId to the HasGrp of its first visible, created
            // table in Num, Style, RttId order, or 0 when there is none. Sqlite and other non-SQL
            // Server databases share one statement using limit 1, COALESCE and now(). SQL Server
            // uses top 1, isNull, getdate() and the update-from form. The single ? is bound to
            // rtId.
            string sql = "";
            if (m_oDba.DBMSType == DBMSTypes.Sqlite)
                sql = @"update ES_Tmp a set a.HasGrp = COALESCE((select b.HasGrp from ES_Rtts b,ES_Datatable c where b.RtId = a.RtId and c.DtId = b.DtId and c.State = 1 and b.IfHidden = 0 order by b.Num,b.Style,b.RttId limit 1),0 ),UpdTime=now() where a.RtId = ?";
            else if(m_oDba.DBMSType!=DBMSTypes.SQLServer)
                sql = @"update ES_Tmp a set a.HasGrp = COALESCE((select b.HasGrp from ES_Rtts b,ES_Datatable c where b.RtId = a.RtId and c.DtId = b.DtId and c.State = 1 and b.IfHidden = 0 order by b.Num,b.Style,b.RttId limit 1),0 ),UpdTime=now() where a.RtId = ?";
            else
                sql = @"update a set a.HasGrp = isNull((select top 1 b.HasGrp from ES_Rtts b,ES_Datatable c where b.RtId = a.RtId and c.DtId = b.DtId and c.State = 1 and b.IfHidden = 0 order by b.Num,b.Style,b.RttId),0 ),UpdTime=getdate() from ES_Tmp a where a.RtId = ?";
            cESParams p = new cESParams();
            p.SetText(0, "rtId", rtId);
            m_oDba.ExecSql(ref sql,p);
        }
        /// <summary>
        /// Applies sheet and range changes. dtSheet is a comma list of "rttId:sheetId" and fldRng a
        /// comma list of "rtfId:range". The method writes the new SheetId values to tables and
        /// their fields and records in echoMsg which tables moved sheet and which field ranges
        /// changed. It then validates every table's ranges and, only if all pass, writes the ranges
        /// and commits. Returns true at once when both lists are empty.
        /// </summary>
        internal bool RefreshDtRng_(ref string echoMsg,
            string dtSheet, string fldRng, string rtId
            )
        {
            if (string.IsNullOrEmpty(dtSheet) && string.IsNullOrEmpty(fldRng))
                return true;
            bool k = false;
            try
            {
                // The stored definitions are loaded before any change, so old sheets and ranges
                // can be compared with the new ones.
                var tabsInDB = this.GetAll(rtId,true);
                this.BeginTrans(ref k);

                ESRtField t = null;
                string message = "",rngInDB="",rngChanged="",fldsChanged="";
                string strSql="";
                Dictionary<int, int> dtSheetInChg = new Dictionary<int, int>();
                var subRtf = this.SubTable("ES_Rtfs");
                var items = dtSheet.Split(',');
                Int32 rtt_id = 0, sheet = 0, index = 0;
                string item = "";
                this.MainTable.ClearValues();
                subRtf.ClearValues();
                // Example: "101:2,102:1" writes SheetId 2 for table 101 and its field rows, and
                // SheetId 1 for table 102. Empty items are skipped, and for a repeated rttId the
                // last sheet wins in dtSheetInChg.
                for (var i = 0; i < items.Length; i++)
                {
                    item = items[i];
                    if (item == "")
                        continue;
                    index = item.IndexOf(':');
                    rtt_id = Int32.Parse(item.Substring(0, index));
                    sheet = Int32.Parse(item.Substring(index + 1));
                    // Only tables of this template are recorded for the message, but every listed
                    // rttId is written.
                    if (tabsInDB.ItemById(rtt_id) != null)
                    {

                        if (!dtSheetInChg.ContainsKey(rtt_id))
                            dtSheetInChg.Add(rtt_id, sheet);
                        else
                            dtSheetInChg[rtt_id] = sheet;
                    }
                    this.MainTable.SetFldValue("RttId", rtt_id, rtt_id,i);
                    this.MainTable.SetFldValue("SheetId",sheet,i);
                    subRtf.SetFldValue("RttId", rtt_id, rtt_id, i);
                    subRtf.SetFldValue("SheetId", sheet, i);
                }
                // The ES_Rtfs update is keyed by RttId, so every field row of each listed table
                // gets the new SheetId.
                if (!this.MainTable.Update2DB(-1,"", "SheetId"))
                    ThrowError(this.MainTable.ErrInfo);
                if (!subRtf.Update2DB(-1, "RttId", "SheetId"))
                    ThrowError(subRtf.ErrInfo);
                foreach (var tab in tabsInDB)
                {
                    // Message 23814 is produced only when the sheet really differs from the stored
                    // one.
                    if (dtSheetInChg.ContainsKey(tab.Id)&&tab.SheetId!=dtSheetInChg[tab.Id])
                    {
                        Pubfunc.f_appItemToList(GetErrMsg(23814, new string[] { tab.Name, tab.SheetId.ToString(), dtSheetInChg[tab.Id].ToString() }), ref message, ",\n");
                    }
                }

                Int32 rtf_id = 0;
                int r1=0, c1=0, r2=0, c2=0;
                items = fldRng.Split(',');
                subRtf.ClearValues();
                for (var i = 0; i < items.Length; i++)
                {
                    item = items[i];
                    if (item == "")
                        continue;
                    index = item.IndexOf(':');
                    rtf_id = Int32.Parse(item.Substring(0, index));
                    rngChanged = item.Substring(index + 1);
                    // xlFunc.rngBound splits the range text into r1, c1, r2 and c2. Text it cannot
                    // parse throws ESCustomedException, which the catch turns into this
                    // repository's error.
                    if(!xlFunc.rngBound(rngChanged,ref r1,ref c1,ref r2,ref c2))
                    {
                        throw new ESCustomedException(xlFunc.errMsg);
                    }
                    subRtf.SetFldValue("RtfId", rtf_id, rtf_id, i);
                    subRtf.SetFldValue("DataRng", rngChanged,i);
                    subRtf.SetFldValue("Rf", r1,i);
                    subRtf.SetFldValue("Cf", c1,i);
                    subRtf.SetFldValue("Rt", r2,i);
                    subRtf.SetFldValue("Ct", c2,i);
                    subRtf.SetFldValue("rtId", rtId, rtId,i);
                    // strSql collects the ids of fields whose range was sent; fields not listed
                    // are added to fldsChanged below.
                    Pubfunc.f_appItemToList(rtf_id.ToString(), ref strSql);
                    // When the range text differs (ordinal comparison), the in-memory field is
                    // updated, so the validation below sees the new Rf, Cf, Rt and Ct, and message
                    // 23811 is added.
                    t = tabsInDB.FindFld(rtf_id);
                    if (t != null)
                    {
                        rngInDB = t.DataRng;
                        if (string.CompareOrdinal(rngInDB, rngChanged) != 0)
                        {
                            t.Rf = r1;
                            t.Cf = c1;
                            t.Rt = r2;
                            t.Ct = c2;
                            t.DataRng = rngChanged;

                            Pubfunc.f_appItemToList(GetErrMsg(23811, new string[] { t.Name, rngInDB, rngChanged }), ref message, ",\n");
                            Pubfunc.f_appItemToList(t.Name, ref fldsChanged);
                        }
                    }
                }
                foreach (var tItem in tabsInDB)
                {
                    foreach(var fld in tItem.Fields)
                    {
                        if (!Pubfunc.f_itemExists(fld.Id.ToString(), strSql, ","))
                        {
                            Pubfunc.f_appItemToList(fld.Name, ref fldsChanged);
                        }
                    }
                }

                // A failed validation returns false without committing, and echoMsg then carries
                // message 23812 with the changed fields and the validation error.
                for (var i = 0;i < tabsInDB.Count;i++)
                {
                    if (!this.ValidFldsRng(tabsInDB.Item(i))) {
                           echoMsg = GetErrMsg(23812, new string[] { fldsChanged, base.ErrDescription });
                          return false;
                    }
                }
                echoMsg = message;
                // The ranges are written keyed by rtid and rtfid, only after every table has
                // passed.
                if(!subRtf.Update2DB(-1,"rtid,rtfid", "DataRng,Rf,Cf,Rt,Ct"))
                    ThrowError(subRtf.ErrInfo);
                return CommitTrans(ref k);
            }
            catch(ESCustomedException exc)
            {
                this.SetErr(exc);
                return false;
            }
            catch(System.Exception ex)
            {
                this.SetErr("Error in RtTable.RefreshDtRng_: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(k);
            }
        }
        /// <summary>
        /// Cross tables are checked three times (data, row header and column header passes); other
        /// styles are checked once.
        /// </summary>
        public bool ValidFldsRng(ESRtTable t) {
            bool ok = true;
          if (t.Style==CESEnum_TabStyle.cross) {
            if (!(this.ValidFldsRng1(t))) {
              return false;
            }
            if (!(this.ValidFldsRng1(t,1))) {
              return false;
            }
            if (!(this.ValidFldsRng1(t,2))) {
              return false;
            }
          }
          else  {
              ok=this.ValidFldsRng1(t);
          }
          return ok;
        }

        /// <summary>
        /// Checks that the field bounds of t fit its style, setting m_err and returning false on
        /// the first violation. Simple tables always pass. byRow uses the first field as the
        /// reference and checks every field, and byCol does the same. Cross tables use HeadMark to
        /// pick the data (0), row header (1) and column header (2) fields, and check the group
        /// selected by headmark.
        /// </summary>
        bool ValidFldsRng1(ESRtTable t, int headmark=0)
        {
          if (t.Style==CESEnum_TabStyle.simple) {
            return true;
          }
          var cnt=t.Fields.Count;
          Int32 i;
          ESRtField dataField=null;
          ESRtField rowField=null;
          ESRtField colField=null;
          ESRtField fld=null;
          ESRtField fld2=null;
          List<int> rowFieldInd=new List<int>();
          List<int> colFieldInd=new List<int>();
          if (t.Style==CESEnum_TabStyle.cross) {
            for (i=0;i<=cnt-1;i++) {
              // For cross tables, the data field is the last field with HeadMark 0. The reference
              // row and column header fields are the first with HeadMark 1 and 2, and the
              // positions of all header fields are kept.
              if(t.Fields.Item(i).HeadMark==0)
              {
                  dataField = t.Fields.Item(i);
              }
              else if (t.Fields.Item(i).HeadMark==1)
              {
                  if (rowField == null)
                      rowField = t.Fields.Item(i);
                  rowFieldInd.Add(i);
              }
              else if (t.Fields.Item(i).HeadMark==2)
              {
                  if (colField == null)
                      colField = t.Fields.Item(i);
                  colFieldInd.Add(i);
              }
            }
          }
          else if (t.Style==CESEnum_TabStyle.byRow) {
            rowField = t.Fields.Item(0);
          }
          else if (t.Style==CESEnum_TabStyle.byCol) {
            colField = t.Fields.Item(0);
          }

          // Cross data pass: the data field must share Rf and Rt with the first row header, and Cf
          // and Ct with the first column header. A mismatch records error 35769 or 35770 through
          // m_err, and this pass still returns true.
          if (t.Style==CESEnum_TabStyle.cross && headmark==0) {
              if (!(dataField.Rf == rowField.Rf & dataField.Rt == rowField.Rt)) {
                  m_err.SetError(-35769,GetErrMsg(35769,dataField.Name,rowField.Name),"",CESEnum_ErrType.Customed);
            }
              if (!(dataField.Cf == colField.Cf & dataField.Ct == colField.Ct)) {
                  m_err.SetError(-35770, GetErrMsg(35770, dataField.Name, colField.Name), "", CESEnum_ErrType.Customed);
            }
              return true;
          }
          else  if (t.Style==CESEnum_TabStyle.byRow || headmark==1) {
            // Row pass: for cross tables only the row header fields are checked; for other styles
            // every field is checked, in field order.
            if (t.Style==CESEnum_TabStyle.cross) {
              cnt = rowFieldInd.Count;
            }
            for (i = 1;i <= cnt;i++) {
              if (t.Style == CESEnum_TabStyle.cross) {
                fld=t.Fields.Item(rowFieldInd[i-1]);                
              }
              else {
                fld=t.Fields.Item(i-1);
              }
              // A field whose Rf equals its Rt fails with 35771, and a field whose Rf or Rt
              // differs from the reference field fails with 35772.
              if (fld.Rf==fld.Rt) {
                    m_err.SetError(-35771, GetErrMsg(35771, fld.Name), "", CESEnum_ErrType.Customed);
                    return false;
              }
              if (!(rowField.Rf==fld.Rf & rowField.Rt==fld.Rt)) {
                    m_err.SetError(-35772, GetErrMsg(35772, rowField.Name,fld.Name), "", CESEnum_ErrType.Customed);
                return false;
              }
              if (i>1) {
                for (int j=1;j<=i-1;j++) {
                  if (t.Style==CESEnum_TabStyle.cross) {
                    fld2=t.Fields.Item(rowFieldInd[j-1]);
                  }
                  else {
                    fld2=t.Fields.Item(j-1);
                  }
                  // Two fields may not overlap in Cf..Ct. Because & binds tighter than |, the test
                  // reads (fld2 wholly before fld) or (fld2 wholly after fld). Example: fld at Cf
                  // 3, Ct 3 passes against fld2 at 1..2 but fails with 35773 against fld2 at 2..4.
                  if (!(fld2.Cf<fld.Cf & fld2.Ct<fld.Cf | fld2.Cf>fld.Ct & fld2.Ct>fld.Ct)) {
                      m_err.SetError(-35773, GetErrMsg(35773, fld2.Name, fld.Name), "", CESEnum_ErrType.Customed);
                    return false;
                  }
                }
              }
              // For cross tables, the data field must also lie clear of each row header in Cf..Ct.
              if (t.Style==CESEnum_TabStyle.cross) {
                fld2=dataField;
                if (!(fld2.Cf<fld.Cf & fld2.Ct<fld.Cf | fld2.Cf>fld.Ct & fld2.Ct>fld.Ct)) {
                    m_err.SetError(-35773, GetErrMsg(35773, fld2.Name, fld.Name), "", CESEnum_ErrType.Customed);
                  return false;
                }
              }
            }
            return true;
          }
          else if (t.Style==CESEnum_TabStyle.byCol || headmark==2) {
            // The column pass mirrors the row pass with Rf..Rt and Cf..Ct swapped. It fails with
            // 35774 when Cf equals Ct, with 35775 when Cf or Ct differs from the reference, and
            // with 35776 on an overlap in Rf..Rt.
            if (t.Style==CESEnum_TabStyle.cross) {
              cnt=colFieldInd.Count;
            }
            for (i=1;i<=cnt;i++) {
              if (t.Style==CESEnum_TabStyle.cross) {
                fld=t.Fields.Item(colFieldInd[i-1]);
              }
              else {
                fld=t.Fields.Item(i-1);
              }
              if (fld.Cf==fld.Ct) {
                  m_err.SetError(-35774, GetErrMsg(35774, fld.Name), "", CESEnum_ErrType.Customed);
                return false;
              }
              if (!(colField.Cf==fld.Cf & colField.Ct==fld.Ct)) {
                  m_err.SetError(-35775, GetErrMsg(35775, colField.Name, fld.Name),"",CESEnum_ErrType.Customed);
                return false;
              }
              if (i>1) {
                for (var j=1;j<=i-1;j++) {
                  if (t.Style==CESEnum_TabStyle.cross) {
                    fld2=t.Fields.Item(colFieldInd[j-1]);
                  }
                  else {
                    fld2=t.Fields.Item(j-1);
                  }
                  if (!(fld2.Rf<fld.Rf & fld2.Rt<fld.Rf | fld2.Rf>fld.Rt & fld2.Rt>fld.Rt)) {
                      m_err.SetError(-35776, GetErrMsg(35776, fld2.Name, fld.Name),"",CESEnum_ErrType.Customed);
                    return false;
                  }
                }
              }
              if (t.Style==CESEnum_TabStyle.cross) {
                fld2=dataField;
                if (!(fld2.Rf<fld.Rf & fld2.Rt<fld.Rf | fld2.Rf>fld.Rt & fld2.Rt>fld.Rt)) {
                    m_err.SetError(-35776,GetErrMsg(35776, fld2.Name, fld.Name),"",CESEnum_ErrType.Customed);
                  return false;
                }
              }
            }
            return true;
          }
          // Reached for styles other than those handled above, or for a cross table checked with a
          // headmark outside 0..2.
          return true;
        }

        /// <summary>
        /// Duplicates every row of record fromRcId in table x as record toRcId, copying the field
        /// columns and the RtId, WiId, Rn and Cn system columns. The first ? is the new record id
        /// and the second the source one, so the parameters are added in that order.
        /// </summary>
        internal void CopyRc_(ESRtTable x, string fromRcId, string toRcId, IDBAccessor dba)
        {
            // FldRealNames_(true) supplies the comma list of field columns used on both sides of
            // the insert-select.
            var all = x.FldRealNames_(true);
            string sql = "";
            sql = $@"insert into {x.RefName}({all},ExcelServerRtId,ExcelServerRcId,ExcelServerWiId,ExcelServerRn,ExcelServerCn) select {all},ExcelServerRtId,?,ExcelServerWiId,ExcelServerRn,ExcelServerCn from {x.RefName} where ExcelServerRcId=?";
            cESParams p = new cESParams();
            DBHelper.SetCol(ref p, "toRcId", toRcId, ESDataTypes.esString);
            DBHelper.SetCol(ref p, "fromRcId", fromRcId,ESDataTypes.esString);
            dba.ExecSql(ref sql,p);
        }
        
        /// <summary>
        /// 导入XML到表格
        /// </summary>
        /// <param name="tabNode"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public bool FldPropFromSXml(string tabNodeXml,string folder,ref ESRtTable t,string replaceDtName="")
        {
            // Applies field properties from a table XML to the existing fields of t, matched by
            // Name; XML fields not in t are ignored. It then replaces all attachment fields of t
            // with those in the AttchFields node and saves them. Returns false, with the errors
            // pushed, when any field or attachment had an error; an exception sets an error and
            // returns false.
            try
            {
                XmlDocument tabInfo = new XmlDocument();
                tabInfo.LoadXml(tabNodeXml);
                XmlElement tabNode = tabInfo.DocumentElement;
                XmlElement fldsNode = (XmlElement)tabNode.SelectSingleNode("Fields");
                // A Fields node without children returns true before the attachment fields are
                // touched.
                if (fldsNode.ChildNodes.Count == 0)
                {
                    return true;
                }

                ESRtField fld = null;
                string fldName = "";
                bool hasErr = false;
                // m_oFldRepo is reconnected from m_oConnState here, which replaces any earlier
                // join.
                m_oFldRepo.Connect(m_oConnState);
                string fldsHasLinkCond = "";
                foreach (XmlElement fldNode in fldsNode.ChildNodes)
                {
                    fldName = Pubfunc.getNodeAttr(fldNode, "Name", "");
                    if(t.Fields.ContainsKey(fldName))
                    {
                        fld = t.Fields.Item(fldName);
                        if (fld != null)
                        {
                            m_oFldRepo.FldPropFromXml_(fldNode, ref fld, t.Name, tabInfo, folder, ref hasErr, replaceDtName);
                            // Fields whose NotNullCond has a condition are collected, so their
                            // references can be rewritten once after the loop.
                            if (!string.IsNullOrEmpty(fld.NotNullCond.Cond))
                            {
                                int fldId = fld.Id;
                                Pubfunc.f_appItemToList(fldId.ToString(), ref fldsHasLinkCond, ",");
                            }
                        }
                    }
                }
                //更新条件中的Ref因为fldId变化而导致的变化
                if (string.IsNullOrEmpty(fldsHasLinkCond) == false)
                    m_oFldRepo.UpdateNotNullCond(fld.RttId, fldsHasLinkCond, replaceDtName);
                if (hasErr)
                    PushErr(m_oFldRepo.ErrInfo);
                //Add the attachment field，先删除，然后再增加
                var attchFieldFac = new ESAttchFieldRepo();
                // Every existing attachment field is deleted first, so a table XML without an
                // AttchFields node leaves t with none.
                attchFieldFac.Connect(st);
                foreach (var item in t.AttchFields)
                    attchFieldFac.Delete(item.Id);
                t.AttchFields.Clear();
                XmlElement attchFlds = (XmlElement)tabNode.SelectSingleNode("AttchFields");
                if (attchFlds != null)
                {
                    foreach (XmlElement attchNode in attchFlds.ChildNodes)
                    {
                        var attchFld = ESAttchField.FromXml(attchNode, t.RtId, t.Id, t);
                        t.AttchFields.Add(attchFld);
                        // For an attachment not bound to a field (BindRtfId 0), the link settings
                        // are parsed through a throwaway ESRtField and copied over when a link
                        // type is set.
                        if(attchFld.BindRtfId==0)
                        {
                            ESRtField fldLink = new ESRtField();
                            fldLink.RtId = t.RtId;
                            m_oFldRepo._FldPropFromXml_link(attchNode, ref fldLink, t.Name, tabInfo);
                            if (fldLink.LinkType != Enum_LinkType.eLinkNone)
                            {
                                attchFld.LinkType = fldLink.LinkType;
                                attchFld.FldLinks.AddRange(fldLink.FldLinks);
                            }
                        }
                    }
                }
                if (t.AttchFields.Count > 0)
                {
                    if (!attchFieldFac.Save(t.AttchFields))
                    {
                        hasErr = true;
                        PushErr(attchFieldFac.ErrInfo);
                    }
                }
                return !hasErr;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESRtTableRepo.FldPropFromSXml: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 从Xml导入表格
        /// </summary>
        /// <param name="tabNode"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool FromXml(XmlElement tabNode, ref ESRtTable x,bool ifCreated=true)
        {
            // Imports a table definition from XML and stores it. It first makes sure each data
            // domain named under Fields/Field/dataType exists, creating the missing ones. It then
            // reads the table attributes, decides whether to create the physical table, may
            // inherit a DtId from a same-named table in another template, and rebuilds the field
            // list. Finally it calls Add for a new definition, or Update plus UpdateFlds for an
            // existing one, all in one transaction.
            XmlElement attchFldsNode = null;
            XmlNodeList toCreateTab = tabNode.SelectNodes("Fields/Field/dataType");
            if (toCreateTab.Count > 0)
            {
                string orFlds = "";
                for (var i = 0; i < toCreateTab.Count; i++)
                {
                    attchFldsNode = (XmlElement)toCreateTab.Item(i);
                    Pubfunc.f_appItemToList(attchFldsNode.GetAttribute("Name"), ref orFlds, ",");
                }
                ESDataDomainRepo fac = new ESDataDomainRepo();
                fac.Connect(m_oConnState);
                // Existing domains are fetched once by the collected names, and each missing name
                // is saved from the node's attributes. This runs before the try block, so a failed
                // save throws to the caller.
                var dataDomains = fac.GetAll(orFlds);
                string dataDomainName = "";
                ESDataDomain dataDomain = null;
                for (var i = 0; i < toCreateTab.Count; i++)
                {
                    attchFldsNode = (XmlElement)toCreateTab.Item(i);
                    dataDomainName = Pubfunc.getNodeAttr(attchFldsNode, "Name","");
                    if (!dataDomains.ContainsKey(dataDomainName))
                    {
                        dataDomain = new ESDataDomain();
                        dataDomain.Name = dataDomainName;
                        dataDomain.BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(attchFldsNode, "BaseType", 0);
                        dataDomain.DataDec = Pubfunc.getNodeAttr(attchFldsNode, "DataDec", 0);
                        dataDomain.DataLen = Pubfunc.getNodeAttr(attchFldsNode, "DataLen", 0);
                        dataDomain.Description = Pubfunc.getNodeAttr(attchFldsNode, "description", "");
                        dataDomain.InnerType = Pubfunc.getNodeAttr(attchFldsNode, "InnerType", "");
                        dataDomain.MatchPattern = Pubfunc.getNodeAttr(attchFldsNode, "MatchPattern", "");
                        dataDomain.OtherCanDesign = Pubfunc.getNodeAttr(attchFldsNode, "otherCanDesign", 0) == 1;
                        dataDomain.PreDefined = Pubfunc.getNodeAttr(attchFldsNode, "PreDefined", 0) == 1;
                        dataDomain.IsIdentity = Pubfunc.getNodeAttr(attchFldsNode, "isIdentity", 0) == 1;
                        if (!fac.Save(ref dataDomain))
                            ThrowError(fac.ErrInfo);
                    }
                }
            }
            
            x.Name = Pubfunc.getNodeAttr(tabNode,"Name","");
            x.RealName = Pubfunc.getNodeAttr(tabNode, "RealName", "");
            x.Alias = Pubfunc.getNodeAttr(tabNode, "Alias", "");
            x.Num = Pubfunc.getNodeAttr(tabNode, "Num", 0);
            x.SheetId = Pubfunc.getNodeAttr(tabNode, "SheetId", 0);
            x.Style = (CESEnum_TabStyle)Pubfunc.getNodeAttr(tabNode, "Style", 0);
            x.ExtDownward = Pubfunc.getNodeAttr(tabNode, "Extendable", 0) == 1;
            x.ExtRightward = Pubfunc.getNodeAttr(tabNode, "Extendable1", 0) == 1;
            x.Hidden = Pubfunc.getNodeAttr(tabNode, "IfHidden", 0) == 1;
            x.Required = Pubfunc.getNodeAttr(tabNode, "Required", 0) == 1;
            // OldName goes into Name_0, and chkExists is true whenever OldName is present.
            x.Name_0 = Pubfunc.getNodeAttr(tabNode, "OldName", "");
            bool chkExists = !string.IsNullOrEmpty(x.Name_0);
            x.SysFldOrd = Pubfunc.getNodeAttr(tabNode, "SysFldOrd","");
            x.ShowType = (CESEnum_CrossTabShowType)Pubfunc.getNodeAttr(tabNode, "ShowType", 0);
            x.StatisticPos = (CESEnum_StatisticPos)Pubfunc.getNodeAttr(tabNode, "StatisticPos", 0);
            x.StatisticType = (CESEnum_StatisticType)Pubfunc.getNodeAttr(tabNode, "StatisticType", 0);
            x.LabelColor = Pubfunc.getNodeAttr(tabNode, "LabelColor", -1);
            x.NotSaveEmptyVal = Pubfunc.getNodeAttr(tabNode, "NotSaveEmptyVal", 0) == 1;
            x.InnerTable.IsView = Pubfunc.getNodeAttr(tabNode, "IsView", 0) == 1;
            x.InnerTable.BuiltIn = Pubfunc.getNodeAttr(tabNode, "BuiltIn", 0) == 1;
            x.InnerTable.CanMap = Pubfunc.getNodeAttr(tabNode, "IfCanMap", 0) == 1;
            x.InnerTable.ReadOnly = Pubfunc.getNodeAttr(tabNode, "IfReadOnly", 0) == 1;

            bool forCreate = false;
            // Decides whether to create the physical table. If OldName equals Name, nothing is
            // created and DtId comes from the XML. If OldName differs, the table is created when
            // ifCreated is set and state is 1. Without OldName, it is created when state is 1.
            // Example: Name Sales, OldName Orders, state 1 and ifCreated false means no table is
            // created.
            if (chkExists)
            {
                if (x.Name == x.Name_0)
                {
                    forCreate = false;
                    x.DtId = Pubfunc.getNodeAttr(tabNode, "DtId", 0);
                }
                else
                    //创建只适用于更名之后的图表创建，跨应用模块新建的会在下面介绍
                    forCreate = ifCreated && Pubfunc.getNodeAttr(tabNode, "state", 0) == 1;
            }
            else
                forCreate = Pubfunc.getNodeAttr(tabNode, "state", 0) == 1;

            // A same-named table in another template hands its DtId to x, so both definitions
            // share one data table. tabExisted also supplies base field ids below and sets
            // UpdateFlds' baseNoChg.
            var tabExisted = this.GetSameNameTab(x.Name,x.RtId);
            //暂时支持同名dt之间字段的继承关系
            if(tabExisted!=null && tabExisted.RtId != x.RtId)
            {
                x.DtId = tabExisted.DtId;
            }

            XmlElement fldsNode = (XmlElement)tabNode.SelectSingleNode("Fields");
            Int32 oldBaseFldId = 0;
            bool createNewFld = false;
            ESRtField fldOfExcelTab = null;
            string fldName = "";
            foreach (XmlElement fldNode in fldsNode.ChildNodes)
            {
                createNewFld = false;
                fldName = Pubfunc.getNodeAttr(fldNode, "Name","");
                // A field already in x is taken out and re-added after FromXml, so fields named in
                // the XML end up after fields not in the XML, in XML order.
                if (x.Fields.ContainsKey(fldName))
                {
                    fldOfExcelTab = x.Fields.Item(fldName);
                    x.Fields.Remove(fldName);
                }
                else
                {
                    // A new field starts with the table's DtId, name and RefName; the XML fills in
                    // the rest.
                    createNewFld = true;
                    fldOfExcelTab = new ESRtField();
                    fldOfExcelTab.DtId = x.DtId;
                    fldOfExcelTab.DtName = x.Name;
                    fldOfExcelTab.DtRefName = x.RefName;
                }
                // Keeps the BaseFldId held before FromXml, to be restored below for fields that
                // already existed.
                oldBaseFldId = fldOfExcelTab.BaseFldId;
                fldOfExcelTab.FromXml(fldNode);
                // Base field id rules: a renamed table (OldName differs) gets 0, so a new base
                // field is allocated, while the same name keeps whatever the XML set. Without
                // OldName, a new field gets the same-named field's BaseFldId from tabExisted, or
                // 0, and an existing field keeps its old BaseFldId.
                if (chkExists)
                {
                    //跨应用继承
                    if (x.Name != x.Name_0)
                        fldOfExcelTab.BaseFldId = 0;
                }
                else if (createNewFld)
                {
                    if (tabExisted != null)
                    {
                        if (tabExisted.Fields.ContainsKey(fldOfExcelTab.Name))
                        {
                            fldOfExcelTab.BaseFldId = tabExisted.Fields.Item(fldOfExcelTab.Name).BaseFldId;
                        }
                        else
                            fldOfExcelTab.BaseFldId = 0;
                    }
                    else
                        fldOfExcelTab.BaseFldId = 0;
                }
                else
                {
                    fldOfExcelTab.BaseFldId = oldBaseFldId;
                }
                x.Fields.Add(fldOfExcelTab);
            }

            bool k = false;
            try
            {
                BeginTrans(ref k);
                bool hasErr = false;
                // hasErr carries the success result of each call, true meaning success. An
                // existing definition is updated first, then its fields, with baseNoChg set when a
                // same-named table exists elsewhere.
                if (x.Id == 0)
                    hasErr = this.Add(ref x, forCreate);
                else
                {
                    hasErr = this.Update(ref x);
                    if (!hasErr)
                        ThrowError(this.ErrInfo);

                    hasErr = this.UpdateFlds(ref x,false, null,tabExisted != null);
                    if (hasErr)
                        x.AfterSave_();
                }
                if (!hasErr)
                    ThrowError(this.ErrInfo);

                hasErr = CommitTrans(ref k);
                return hasErr;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESRtTableRepo.FromXml: " + ex.Message, CESEnum_ErrType.Customed);
                // The rollback here is explicit; EndTrans still runs in the finally block.
                RollbackTrans(ref k);
                return false;
            }
            finally
            {
                EndTrans(k);
            }
        }
        /// <summary>
        /// Gives every field of t without an Id a new RtfId, and a new BaseFldId when it has none,
        /// drawing both from one batch per sequence. It also fills in RttId, DtId and RtId from t
        /// for any field that lacks them. Returns without changing anything when no field is new.
        /// </summary>
        void PreSave_batchMakeId(ref ESRtTable t)
        {
            int cnt = 0;
            foreach(var f in t.Fields)
            {
                if (f.Id == 0)
                    cnt++;
            }
            if (cnt == 0)
                return;
            Int32 fldId = 0;
            Int32 rtfId = 0;

            //一次性批量取值，一次性批量抛出错误
            fldId = (int)DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdFldId, cnt);
            // Both blocks reserve cnt ids even if fewer base ids are used. Example: three new
            // fields, one already with a BaseFldId, and GetSysId returning 500 and 900. The fields
            // get RtfId 900, 901 and 902, the other two get BaseFldId 500 and 501, and 502 goes
            // unused.
            rtfId = (int)DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdRtfId, cnt);

            foreach (var fld in t.Fields)
            {
                if (fld.RttId == 0)
                    fld.RttId = t.Id;
                if (fld.DtId == 0)
                    fld.DtId = t.DtId;
                if (string.IsNullOrEmpty(fld.RtId))
                    fld.RtId = t.RtId;
                if (fld.Id == 0)
                {
                    if (fld.BaseFldId == 0)
                    {
                        fld.BaseFldId = fldId;
                        fldId++;
                    }

                    fld.Id = rtfId;
                    // Registers the new id against the field name in t.Fields.
                    t.Fields.AddId(rtfId, fld.Name);
                    rtfId++;
                }
            }
        }
        /// <summary>
        /// 获取到表格，抛出待创建的表格和已创建的表格
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="withFlds"></param>
        /// <param name="getMoreInfo2Export"></param>
        /// <param name="getAttchFlds"></param>
        /// <returns></returns>
        public ESRtTables GetAll(CESType_FilterRtTable filter,bool withFlds=true,bool getMoreInfo2Export = false, bool getAttchFlds = false,bool defaultUniqueKey=false)
        {
            // Loads table definitions matching filter, optionally with fields, attachment fields
            // and export details; returns null on error. Every filter value that is set narrows
            // the list.
            try
            {
                var all = new ESRtTables();
                this.ClearValuesAndFilter();                
                if (!string.IsNullOrEmpty(filter.RtId))
                {
                    // RtId may list several templates; "R1,R2" becomes an in filter on R1 and R2.
                    var rtIds = filter.RtId.Split(',');
                    this.MainTable.SetFilter("RtId", rtIds[0],"in");
                    for (var i=1;i<rtIds.Length;i++)
                    {
                        this.MainTable.AddValue2Filter("RtId", rtIds[i]);
                    }
                }
                if (filter.CreatedOnly)
                    this.MainTable.SetFilter("State", 1);
                if (filter.ExcludeHidden)
                    this.MainTable.SetFilter("IfHidden", 0);
                if (filter.Style != 0)
                    this.MainTable.SetFilter("Style", filter.Style);
                if (filter.SheetId != 0)
                    this.MainTable.SetFilter("SheetId", filter.SheetId);
                if (!this.GetList())
                    return null;

                ESRtTable bo = null;
                string nameKey = "";
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    bo = _GetBO(i);
                    nameKey = bo.Name;
                    // Keys are the table name, or "Name(RtName)" when several templates were
                    // requested or defaultUniqueKey is set, because two templates can hold tables
                    // with the same name. Orders in template Sales becomes "Orders(Sales)".
                    if ((!string.IsNullOrEmpty(filter.RtId) && filter.RtId.Split(',').Length>1)||defaultUniqueKey)
                        nameKey = nameKey + "("+bo.RtName+")";
                    all.Add(nameKey, bo, bo.Id);
                }
                if (withFlds)
                {
                    // Virtual fields are loaded unless only created tables were requested.
                    this.m_oFldRepo.GetAll_(ref all,false,!filter.CreatedOnly);
                }
                //获取导出所需要的相关信息，主要是其他表格的信息与字段信息
                if (getMoreInfo2Export | getAttchFlds)
                {
                    // Attachment fields are loaded whenever export details or attachment fields
                    // are requested, because the export pass reads them.
                    var attchFldRepo = new ESAttchFieldRepo();
                    attchFldRepo.JoinTrans(this);
                    attchFldRepo.GetAll(all);
                }
                // Export details are added table by table once all tables and fields are loaded,
                // because link parameters are resolved against the whole collection.
                if (getMoreInfo2Export)
                {
                    for (int j = 0; j < all.Count; j++)
                    {
                        bo = all.Item(j);
                        _GetMoreInfo2Export(ref bo,all);
                    }                   
                }
                return all;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.GetAll: "+ex.Message,CESEnum_ErrType.Customed);
                return null;
          }
        }
        /// <summary>
        /// Shortcut that builds the filter from a template id; tables are keyed by plain name
        /// unless rtId lists several templates.
        /// </summary>
        public ESRtTables GetAll(string rtId, bool withFlds=true,bool createdOnly=false, bool getMoreInfo2Export = false, bool getAttchFlds = false)
        {
            CESType_FilterRtTable f = new CESType_FilterRtTable();
            f.RtId = rtId;
            f.CreatedOnly = createdOnly;
            return GetAll(f,withFlds,getMoreInfo2Export,getAttchFlds);
        }
        /// <summary>
        /// Loads every table named dtName across templates, keyed "Name(RtName)" because the name
        /// alone repeats; fields are not loaded.
        /// </summary>
        internal ESRtTables GetAllByName(string dtName)
        {
            try
            {
                var all = new ESRtTables();
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("DtName", dtName);
                if (!this.GetList())
                    return null;

                ESRtTable bo = null;
                string nameKey = "";
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    // Only the table rows are mapped here; no field repository call follows.
                    bo = _GetBO(i);
                    //名字对于Dt无法做唯一建，需要扩展为唯一建
                    nameKey = bo.Name + "(" + bo.RtName + ")";
                    all.Add(nameKey, bo, bo.Id);
                }
                return all;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }
        /// <summary>
        /// Reads definitions from a local database. Connect(localdba) repoints this repository and
        /// its field repository there, and that connection remains after the call. A nonzero style
        /// narrows the list by Style.
        /// </summary>
        public ESRtTables GetAll_Local(string rtId,IDBAccessor localdba,CESEnum_TabStyle style = CESEnum_TabStyle.unknown, bool createdOnly=false,bool getAttchFlds= false, bool excludeHidden = false)
        {
            Connect(localdba);
            CESType_FilterRtTable f = new CESType_FilterRtTable();
            f.RtId = rtId;
            if (style != 0)
                f.Style = (int)style;
            f.ExcludeHidden = excludeHidden;
            f.CreatedOnly = createdOnly;
            return GetAll(f, true, false, getAttchFlds);
        }
        /// <summary>
        /// Lists the tables a designer may work on, filtered through ES_v_TmpDesigner on UserId
        /// and, when asked, on the Qry and ReWrite flags. Keys are "Name(RtName)"; fields are not
        /// loaded.
        /// </summary>
        public ESRtTables GetAllForDesigner(int designerId, bool qry=false,bool rewrite=false)
        {
          //此处不存根据权限过滤，类似于非web，而web有的不需要过滤，user是根据部门来进行过滤的
          var all = new ESRtTables();
            this.ClearValuesAndFilter();
            try
            {
                var subDesigner = this.SubTable("ES_v_TmpDesigner");
                subDesigner.SetFilter("UserId", designerId);
                if (qry)
                    subDesigner.SetFilter("Qry", 1);
                if (rewrite)
                    subDesigner.SetFilter("ReWrite", 1);
                //经过连接后
                if (!this.GetList(false))
                    return null;
                ESRtTable bo = null;
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    bo = _GetBO(i);
                    all.Add(bo.Name+"("+bo.RtName+")",bo, bo.Id);
                }
                return all;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in ESRtTable.GetAllForDesigner: "+ex.Message,CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// True when another template maps table rttId, with that template's name returned in
        /// rtName. At most one row is read, and a failed query throws.
        /// </summary>
        bool _MapByOtherRt(int rttId, ref string rtName)
        {
            var subMatch = this.SubTable("ES_v_RtfMatchOnSameFld");
            subMatch.ClearValuesAndFilter();
            subMatch.SetFilter("RttId", rttId);
            if (!subMatch.GetList(false,$@"RtName1","",false,1))
                this.ThrowError(subMatch.ErrInfo);
            bool result = false;
            if (subMatch.RecordNum > 0)
            {
                result = true;
                rtName = subMatch.GetFldText("RtName1",0);
            }
            return result;
        }
        /// <summary>
        /// Drops the table together with its _wi and _bak copies, the same three tables that Update
        /// renames.
        /// </summary>
        void _DropPhysicalTable(string dtName)
        {
			DBHelper.DropTable(this.m_oDba,dtName);
			DBHelper.DropTable(this.m_oDba,dtName+"_wi");
			DBHelper.DropTable(this.m_oDba,dtName+"_bak");            
        }
        /// <summary>
        /// Detaches template rtId from workflow in table x. It deletes all _wi rows with that RtId,
        /// then clears the WiId column on main-table rows with that RtId where WiId is not already
        /// empty. Errors are thrown.
        /// </summary>
        void _RemoveWf(ESRtTable x,string rtId)
        {
            string fldRt = SqlHelper.SysFldName(CESEnum_SysFld.sysRtId);
            var tabWi = _GetBOTableObject(x,"_wi");
            tabWi.JoinTrans(m_oDba);
            tabWi.SetFilter(fldRt, rtId);
            if (!tabWi.Delete(true, 0, -1))
                ThrowError(tabWi.ErrInfo);
            var tabNoWi = _GetBOTableObject(x);
            tabNoWi.JoinTrans(m_oDba);
            string fldWi=SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
            tabNoWi.SetFilter(fldWi,"","<>");
            tabNoWi.SetFldValue(fldWi, "");
            tabNoWi.SetFilter(fldRt, rtId);
            if (!tabNoWi.UpdateByFilter(fldWi))
                ThrowError(tabNoWi.ErrInfo);
        }
        /// <summary>
        /// 根据工作流中使用的表格，刷新，看看是否需要移除涉及的表格的wfid字段值
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        internal bool RemoveWf(string rtId)
        {
            // Runs _RemoveWf on every created table of template rtId in one transaction; a
            // template with no tables returns true.
            bool k = false;
            try
            {
                var ts = this.GetAll(rtId);
                if (ts == null)
                    ThrowError(this.ErrInfo);
                if (ts.Count == 0)
                    return true;
                BeginTrans(ref k);
                foreach (var t in ts)
                {
                    if (t.Created)
                    {
                        this._RemoveWf(t, rtId);
                    }
                }
                return CommitTrans(ref k);
            }
            catch (System.Exception ex)
            {
                SetErr("Error in ESRtTable.RemoveWf: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(k);
            }
        }
        /// <summary>
        /// Makes the work-item copy (_wi) of each created table of template rtId, whose workflow
        /// is added after them.
        /// </summary>
        internal void CreateWiTables_(string rtId)
        {
            // Only created tables are included (third argument), with their fields. Errors are
            // thrown to the caller, since this method has no catch.
            var ts = this.GetAll(rtId, true, true);
            if (ts == null)
                ThrowError(this.ErrInfo);
            foreach (var t in ts)
                _CreateWiTable(t);
        }
        /// <summary>
        /// Delegates straight to the field repository.
        /// </summary>
        internal bool RefreshSpecOnFlds_(ref ESRtTables ts,string rtfIds)
        {
            return this.m_oFldRepo.RefreshSpecOnFlds_(ref ts, rtfIds);
        }

        /// <summary>
        /// Creates local working tables for x through localDba: a single table for non-cross
        /// styles. Cross tables also get row and column header tables, an index on each, and a view
        /// T{Id} that lines header rows up with data rows. Create failures are thrown.
        /// </summary>
        internal void CreateLocalAppTable_(ESRtTable x, IDBAccessor localDba)
        {
            BOTable tempTable = new BOTable();
            tempTable = x.LocalTableDef_();

            tempTable.Connect(localDba);
            if (!tempTable.Create(true))
                ThrowError(tempTable.ErrInfo);
            // Only cross tables go on to the header tables and the view.
            if (x.Style != CESEnum_TabStyle.cross)
                return;

            var sql = "";
            // Index names are idx_ plus the table name. Data tables index kk, rn, mark and cn, and
            // header tables index kk, rn, mark and rn0, matching the columns _GetLocalTableDef
            // adds.
            string idxTemp = "create index idx_{0} on {0} ({1})";
            cESParams pa = new cESParams();
            sql = string.Format(idxTemp, tempTable.TableName, "kk,rn,mark,cn");
            localDba.ExecSql(ref sql, pa);
            //交叉表的时候需要强力创建索引
            BOTable tt1 = x.LocalTableDef_(1);
            tt1.Connect(localDba);
            if (!tt1.Create(true))
                ThrowError(tt1.ErrInfo);
            sql = string.Format(idxTemp, tt1.TableName, "kk,rn,mark,rn0");
            localDba.ExecSql(ref sql, pa);

            BOTable tt2 = x.LocalTableDef_(2);
            tt2.Connect(localDba);
            if (!tt2.Create(true))
                ThrowError(tt2.ErrInfo);
            sql = string.Format(idxTemp, tt2.TableName, "kk,rn,mark,rn0");
            localDba.ExecSql(ref sql, pa);

            // The view is named T{Id}, and any existing view of that name is dropped first.
            string vwName = "T" + x.Id;

            sql = "drop view if exists " + vwName;
            localDba.ExecSql(ref sql, pa);

            string row = "";
            string col = "";
            string cell = "";
            string rowCalc = "";
            string colCalc = "";
            string cellCalc = "";
            // Each select below lists row header columns, then column header columns, then data
            // columns, with nulls where a side has no row. rowCalc holds nulls for data fields,
            // colCalc for row header fields and cellCalc for column header fields. Example: fields
            // 11 (HeadMark 1), 12 (2) and 13 (0) give row "R.F11 as F11", col "C.F12 as F12", cell
            // "D.F13 as F13", colCalc "null as F11", cellCalc "null as F12" and rowCalc "null as
            // F13".
            foreach (var f2 in x.Fields)
            {
                switch (f2.HeadMark)
                {
                    case 0:
                        Pubfunc.f_appItemToList($@"D.F{f2.Id} as F{f2.Id}", ref cell);
                        Pubfunc.f_appItemToList($@"null as F{f2.Id}", ref rowCalc);
                        break;
                    case 1:
                        Pubfunc.f_appItemToList($@"R.F{f2.Id} as F{f2.Id}", ref row);
                        Pubfunc.f_appItemToList($@"null as F{f2.Id}", ref colCalc);
                        break;
                    case 2:
                        Pubfunc.f_appItemToList($@"C.F{f2.Id} as F{f2.Id}", ref col);
                        Pubfunc.f_appItemToList($@"null as F{f2.Id}", ref cellCalc);
                        break;
                }
            }
            var rowTab = tt1.TableName + " as R";
            var colTab = tt2.TableName + " as C";
            var cellTab = tempTable.TableName + " as D";
            //滞后的情形1：数据表格中有数据，而交叉表中列标题没有相同的值，此时没得匹配
            sql = "select R.kk, R.rn, D.cn," + row + "," + cellCalc + "," + cell;
            // First branch: data rows joined to their row header whose cn matches no column header
            // with the same kk.
            sql = sql + " from " + rowTab + " left outer join " + cellTab + " on R.kk=D.kk and R.rn=D.rn";
            sql = sql + " where D.cn is not null and not exists(select 1 from " + colTab + " where C.kk=D.kk and C.rn=D.cn)";
            sql = sql + " union";
            //超前的情形2：先查第一列，交叉表中有行标题，数据表中没有行计算得到的rn与cf相关
            sql = sql + " select C.kk, D.rn, C.rn as cn," + colCalc + "," + col + "," + cell;
            // Second branch: data rows under a column header whose rn matches no row header.
            sql = sql + " from " + colTab + " left outer join " + cellTab + " on C.kk=D.kk and C.rn=D.cn";
            sql = sql + " where D.rn is not null and not exists(select 1 from " + rowTab + " where R.kk=D.kk and R.rn=D.rn)";
            sql = sql + " union";
            //场景3：巨幅超前，数据表格中按行、按列标题均没有，但之前由于列标题计算列不否，会返回
            //行计算列为空，列计算列为！
            sql = sql + " select kk,rn,cn,"+colCalc+","+cellCalc+","+cell;
            // Third branch: data rows with neither a matching row header nor a matching column
            // header.
            sql = sql + " from " + cellTab;
            sql = sql + " where not exists(select 1 from "+rowTab+" where R.kk=D.kk and R.rn=D.rn)";
            sql = sql + " and not exists(select 1 from "+ colTab+" where C.kk=D.kk and C.rn=D.cn)";
            sql = sql + " union";
            //场景4：巨幅滞后，交叉表格中暂时没有列标题，行与列均不会有行列标题，
            //行计算列为空，列计算列为！
            sql = sql + " select kk,rn,1 as cn,"+row+","+cellCalc+","+rowCalc;
            // Fourth branch: row headers of a kk that has no data and no column headers, placed at
            // cn 1. The next select does the same for column headers, placed at rn 1.
            sql = sql + " from " + rowTab;
            sql = sql + " where not exists(select 1 from "+cellTab+" where D.kk=R.kk)";
            sql = sql + " and not exists(select 1 from "+colTab+" where C.kk=R.kk)";
            sql = sql + " union";
            sql = sql + " select kk,1 as rn,rn as cn," + colCalc+","+col+","+rowCalc;
            sql = sql + " from " + colTab;
            sql = sql + " where not exists(select 1 from "+cellTab+" where D.kk=C.kk)";
            sql = sql + " and not exists(select 1 from "+rowTab+" where C.kk=R.kk)";
            //场景5：数据交叉表格，数据表格，按行、按列的标题均有。
            sql = sql + " union";
            // Fifth branch: every row header paired with every column header of the same kk, with
            // data left-joined where rn and cn match. union, not union all, drops duplicate rows
            // across branches.
            sql = sql + " select R.kk, R.rn, C.rn as cn,"+row+","+col+","+cell;
            sql = sql + " from " + rowTab+" cross join "+colTab+" on R.kk=C.kk";
            sql = sql + " left outer join "+cellTab+" on R.kk=D.kk and R.rn=D.rn and C.kk=D.kk and C.rn=D.cn";


            // The view is created after the drop above, so it is built from the current fields.
            sql = "create view if not exists " + vwName + " as " + sql;
            localDba.ExecSql(ref sql, pa);            
        }

        /// <summary>
        /// 视图数据整理
        /// </summary>
        public bool CreateBigCrossTable(ESRtTable x)
        {
            // Builds session-scoped working tables for a cross table in the main database.
            // BigCrossTableDefInDB_ supplies the data, row header and column header tables,
            // prefixed S plus the session id; each gets an index, and a view pref_T{Id} is built
            // much like the local one in CreateLocalAppTable_. Errors roll back and return false.
            bool k = false;
            try
            {
                BeginTrans(ref k);
                // Example: session id 42 gives prefix S42 and view S42_T15 for table 15.
                // RemoveBigCrossTable drops S42_T15_0 through S42_T15_2 and the view, so the names
                // from BigCrossTableDefInDB_ must follow that pattern.
                string pref = "S" + this.st.loginInfo.sesId;
                BOTable t0 = new BOTable();
                t0 = x.BigCrossTableDefInDB_(0, pref);
                t0.JoinTrans(m_oDba);
                if (!t0.Create(true))
                    ThrowError(t0.ErrInfo);
                string sql = "";
                string idxTemp = "create index idx_{0} on {0} ({1})";
                sql = string.Format(idxTemp, t0.TableName, "kk,rn,cn");
                m_oDba.ExecSql(ref sql);
                //交叉表的时候需要强力创建索引
                BOTable tt1 = x.BigCrossTableDefInDB_(1, pref);
                tt1.JoinTrans(m_oDba);
                if (!tt1.Create(true))
                    ThrowError(tt1.ErrInfo);
                sql = string.Format(idxTemp, tt1.TableName, "kk,rn");
                m_oDba.ExecSql(ref sql);

                BOTable tt2 = x.BigCrossTableDefInDB_(2, pref);
                tt2.JoinTrans(m_oDba);
                if (!tt2.Create(true))
                    ThrowError(tt2.ErrInfo);
                sql = string.Format(idxTemp, tt2.TableName, "kk,rn");
                m_oDba.ExecSql(ref sql);

                string vwName = pref + "_T" + x.Id;

                // Drops an existing view with "drop view if exists" outside SQL Server, and with a
                // sysobjects check on SQL Server.
                if (m_oDba.DBMSType != DBMSTypes.SQLServer)
                    sql = $@"drop view if exists {vwName}";
                else
                    sql = $@"if exists(select * from sysobjects where xType='V' and name=N'{vwName}') drop view {vwName}";
                m_oDba.ExecSql(ref sql);

                string row = "";
                string col = "";
                string cell = "";
                string rowFld = "";
                string colFld = "";
                string cellFld = "";
                string rowNull = "";
                string colNull = "";
                string cellNull = "";
                // Here the null placeholders are named after the side they stand for: rowNull for
                // row header fields, colNull for column header fields and cellNull for data
                // fields. rowFld, colFld and cellFld hold the bare column names used in the last
                // branch.
                foreach (var f2 in x.Fields)
                {
                    switch (f2.HeadMark)
                    {
                        case 0:
                            Pubfunc.f_appItemToList($@"D.F{f2.Id} as F{f2.Id}", ref cell);
                            Pubfunc.f_appItemToList($@"null as F{f2.Id}", ref cellNull);
                            Pubfunc.f_appItemToList($@"F{f2.Id}", ref cellFld);
                            break;
                        case 1:
                            Pubfunc.f_appItemToList($@"R.F{f2.Id} as F{f2.Id}", ref row);
                            Pubfunc.f_appItemToList($@"null as F{f2.Id}", ref rowNull);
                            Pubfunc.f_appItemToList($@"F{f2.Id}", ref rowFld);
                            break;
                        case 2:
                            Pubfunc.f_appItemToList($@"C.F{f2.Id} as F{f2.Id}", ref col);
                            Pubfunc.f_appItemToList($@"null as F{f2.Id}", ref colNull);
                            Pubfunc.f_appItemToList($@"F{f2.Id}", ref colFld);
                            break;
                    }
                }
                var rowTab = tt1.TableName + " as R";
                var colTab = tt2.TableName + " as C";
                var cellTab = t0.TableName + " as D";
                //滞后的情形1：数据表格中有数据，而交叉表中列标题没有相同的值，此时没得匹配
                sql = "select R.kk, R.rn, D.cn," + row + "," + colNull + "," + cell;
                sql = sql + " from " + rowTab + " left outer join " + cellTab + " on R.kk=D.kk and R.rn=D.rn";
                sql = sql + " where D.cn is not null and not exists(select 1 from " + colTab + " where C.kk=D.kk and C.rn=D.cn)";
                sql = sql + " union";
                //超前的情形2：先查第一列，交叉表中有行标题，数据表中没有行计算得到的rn与cf相关
                sql = sql + " select C.kk, D.rn, C.rn as cn," + rowNull + "," + col + "," + cell;
                sql = sql + " from " + colTab + " left outer join " + cellTab + " on C.kk=D.kk and C.rn=D.cn";
                sql = sql + " where D.rn is not null and not exists(select 1 from " + rowTab + " where R.kk=D.kk and R.rn=D.rn)";
                sql = sql + " union";
                //场景3：巨幅超前，数据表格中按行、按列标题均没有，但之前由于列标题计算列不否，会返回
                //行计算列为空，列计算列为！
                sql = sql + " select kk,rn,cn," + rowNull + "," + colNull + "," + cell;
                sql = sql + " from " + cellTab;
                sql = sql + " where not exists(select 1 from " + rowTab + " where R.kk=D.kk and R.rn=D.rn)";
                sql = sql + " and not exists(select 1 from " + colTab + " where C.kk=D.kk and C.rn=D.cn)";
                sql = sql + " union";
                //场景4：巨幅滞后，交叉表格中暂时没有列标题，行与列均不会有行列标题，
                //行计算列为空，列计算列为！
                sql = sql + " select kk,rn,1 as cn," + row + "," + colNull + "," + cellNull;
                sql = sql + " from " + rowTab;
                sql = sql + " where not exists(select 1 from " + cellTab + " where D.kk=R.kk)";
                sql = sql + " and not exists(select 1 from " + colTab + " where C.kk=R.kk)";
                sql = sql + " union";
                sql = sql + " select kk,1 as rn,rn as cn," + rowNull + "," + col + "," + cellNull;
                sql = sql + " from " + colTab;
                sql = sql + " where not exists(select 1 from " + cellTab + " where D.kk=C.kk)";
                sql = sql + " and not exists(select 1 from " + rowTab + " where C.kk=R.kk)";
                //场景5：数据交叉表格，数据表格，按行、按列的标题均有。
                sql = sql + " union";
                // The last branch differs from the local view: row and column headers are first
                // crossed inside subquery RC, filtered on kk, and data is then left-joined on kk,
                // rn and cn.
                sql = sql + " select RC.kk, RC.rn, RC.cn as cn," + rowFld + "," + colFld + ", " + cellFld;
                sql = sql + " from";
                sql = sql + " (select R.kk, R.rn, C.rn as cn," + rowFld + "," + colFld;
                sql = sql + "    from " + rowTab+" cross join "+colTab+" where R.kk=C.kk) RC";
                sql = sql + " left outer join "+cellTab+" on RC.kk=D.kk and RC.rn=D.rn and RC.cn=D.cn";


                sql = "create view " + vwName + " as " + sql;
                m_oDba.ExecSql(ref sql);
                return CommitTrans(ref k);
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in cESM.CreateBigCrossTable: " + ex.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref k);
                return false;
            }
            finally
            {
                this.EndTrans(k);
            }
        }

        /// <summary>
        /// Drops the three session tables and the view made by CreateBigCrossTable, then commits
        /// directly on the accessor rather than through BeginTrans and CommitTrans(ref k). Drop
        /// failures are thrown.
        /// </summary>
        public void RemoveBigCrossTable(ESRtTable x)
        {
            string pref = "S" + this.st.loginInfo.sesId;
            string sql="";
            for (int i = 0;i <= 2;i++) {
                BOTable temp = new BOTable();
                var tmpTab = pref + "_T" + x.Id + "_" + i;
                temp.SetTableName(tmpTab);
                temp.JoinTrans(m_oDba);
                if (!temp.Drop())
                    ThrowError(temp.ErrInfo);
            }
            string vwName = pref + "_T" + x.Id;
            if(m_oDba.DBMSType!=DBMSTypes.SQLServer)
                sql = $@"drop view if exists {vwName}";
            else
                sql = $@"if exists(select * from sysobjects where xType='V' and name=N'{vwName}') drop view {vwName}";
            m_oDba.ExecSql(ref sql);
            m_oDba.CommitTrans();
        }

        /// <summary>
        /// 视图数据整理
        /// </summary>
        public bool CreateBigDetailTable(ESRtTable x)
        {
            // Builds one session-scoped table for x from BigDetailTableDefInDB_, with an index on
            // kk and rn. RemoveBigDetailTable drops it by the name pref_T{Id}.
            bool k = false;
            try
            {
                BeginTrans(ref k);
                string pref = "S" + this.st.loginInfo.sesId;
                BOTable t0 = new BOTable();
                t0 = x.BigDetailTableDefInDB_(pref);
                t0.JoinTrans(m_oDba);
                if (!t0.Create(true))
                    ThrowError(t0.ErrInfo);
                string sql = "";
                string idxTemp = "create index idx_{0} on {0} ({1})";
                sql = string.Format(idxTemp, t0.TableName, "kk,rn");
                m_oDba.ExecSql(ref sql);
                return CommitTrans(ref k);
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in cESM.CreateDetailCrossTable: " + ex.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref k);
                return false;
            }
            finally
            {
                this.EndTrans(k);
            }
        }

        /// <summary>
        /// Drops the session detail table pref_T{Id} (for example S42_T15) and commits directly on
        /// the accessor.
        /// </summary>
        public void RemoveBigDetailTable(ESRtTable x)
        {
            string pref = "S" + this.st.loginInfo.sesId;
            BOTable temp = new BOTable();
            string tmpTab = pref + "_T" + x.Id.ToString();
            temp.SetTableName(tmpTab);
            temp.JoinTrans(m_oDba);
            if (!temp.Drop())
                ThrowError(temp.ErrInfo);
            m_oDba.CommitTrans();
        }

        /// <summary>
        /// Column layout of a local working table. Non-cross tables are named T{Id}. Cross tables
        /// are named T{Id}_{headMark}, with partition D, R or C for headMark 0, 1 or 2, and hold
        /// only fields with that HeadMark. Each field becomes F{Id}, followed by kk, rn and mark,
        /// then rn0 for cross header tables and cn otherwise. Example: cross table 15 with headMark
        /// 1 gives T15_1 with its row header columns, kk, rn, mark and rn0.
        /// </summary>
        internal BOTable _GetLocalTableDef(ESRtTable x,int headMark = 0)
        {
            string tname = "T" + x.Id;
            string partition="";
            if (x.Style == CESEnum_TabStyle.cross) {
              tname = tname + "_" + headMark;
              switch (headMark) {
                  case 0:
                      partition = "D";
                      break;
                  case 1:
                      partition = "R";
                      break;
                  case 2:
                      partition = "C";
                      break;
                  default:
                      break;
              }
            }
			BOTable t0 = new BOTable();
			t0.SetTableName(tname, "","", partition);
            //Query生成的中间表格应去掉头和中间的标题字段
            foreach(var fld in x.Fields)
            {
                if(x.Style!=CESEnum_TabStyle.cross|| fld.HeadMark==headMark)
                    t0.AddField("F" + fld.Id, DBHelper.BaseType2DataType(fld.BaseType, fld.L, fld.D));
            }
            t0.AddField("kk", ESDataTypes.esString);
            t0.AddField("rn", ESDataTypes.esLong);
            t0.AddField("mark", ESDataTypes.esLong);
            if (x.Style == CESEnum_TabStyle.cross && headMark != 0)
                t0.AddField("rn0", ESDataTypes.esLong);
            else
                t0.AddField("cn", ESDataTypes.esLong);
            return t0;
        }

        /// <summary>
        /// 本地化表格数据的读取，比如反结转还原，不采集远程数据库中的表格数据，因为那样的话速读很慢
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="rtfIds"></param>
        /// <param name="kk"></param>
        /// <returns></returns>
        internal void GetLocalData_(string rtId, string rtfIds, string kk,ref Dictionary<string,object> result,bool withTPrefix=false, IDBAccessor localDba=null)
        {
            // Without localDba, a local accessor is created from m_sLocalDbKey. GetAll_Local
            // repoints this repository to that accessor before loading the definitions.
            IDBAccessor dba = localDba;
            if (dba == null)
                dba = DBHelper.CreateDba2Local(m_sLocalDbKey);
            var rtts = GetAll_Local(rtId,dba);
            this.GetLocalData_(rtts,rtfIds,kk,ref result,withTPrefix,dba);
        }
        /// <summary>
        /// 兼容其他表的fldId，统一取数据.会从multiRs去掉，不过还是保持原来的rs使用规则.三处使用，规则收集Local数据；属性栏i.；DW打印
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="rtfIds"></param>
        /// <param name="kk"></param>
        /// <returns></returns>
        internal void GetLocalData_(ESRtTables rtts, string rtfIds, string kk, ref Dictionary<string, object> result, bool withTPrefix = false, IDBAccessor localDba = null)
        {
            // Groups the requested field ids by owning table, so each local table is read once.
            // Example: "5,9,14", with 5 and 9 in table 3 and 14 in table 7, gives {3: "5,9", 7:
            // "14"}. Ids not found in rtts are skipped, and a non-numeric id makes Int32.Parse
            // throw.
            var ids = rtfIds.Split(',');
            int fid = 0;
            int rttId = 0;
            ESRtField fld = null;
            ESRtTable t = null;
            Dictionary<int, string> rttIdAndFlds = new Dictionary<int, string>();
            for (var i = 0; i < ids.Length; i++)
            {
                fid = Int32.Parse(ids[i]);
                fld = rtts.FindFld(fid);
                if (fld != null)
                {
                    rttId = fld.RttId;
                    t = rtts.ItemById(rttId);
                    if (!rttIdAndFlds.ContainsKey(rttId))
                        rttIdAndFlds.Add(rttId, fid.ToString());
                    else
                        rttIdAndFlds[rttId] = rttIdAndFlds[rttId] + "," + fid.ToString();

                }
            }
            IDBAccessor localDba0 = localDba;
            if (localDba0 == null)
                localDba0 = DBHelper.CreateDba2Local(m_sLocalDbKey);

            foreach (var rttIdItem in rttIdAndFlds.Keys)
            {
                t = rtts.ItemById(rttIdItem);
                GetLocalData_(t, rttIdAndFlds[rttIdItem], kk, ref result, withTPrefix, localDba0);
            }
        }

        /// <summary>
        /// 本地化表格数据的读取，比如反结转还原
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="rtfIds"></param>
        /// <param name="kk"></param>
        /// <returns></returns>
        internal void GetLocalData_(ESRtTable t, string rtfIds, string kk, ref Dictionary<string, object> result,bool withTPrefix = false, IDBAccessor localDba = null)
        {
            // Reads the F{id} columns of the listed fields from t's local working table for key kk
            // and adds each value to result under its column name, prefixed "T{Id}." when
            // withTPrefix is set. Values from several rows are joined with commas: 10 then 20
            // gives "10,20", and null then 7 gives ",7". Errors are rethrown through ThrowError,
            // and the recordset is disposed either way.
            IDBAccessor dba = localDba;
            if (dba == null)
                dba = DBHelper.CreateDba2Local(m_sLocalDbKey);
            BOTable tempTable = null;
            tempTable = t.LocalTableDef_();
            tempTable.Connect(dba);
            tempTable.SetFilter("kk", kk);
            // "5,9" becomes "F5,F9".
            string fldNames = "F" + rtfIds.Replace(",", ",F");
            IESRecordset rs = null;
            try
            {
                rs = tempTable.GetRs(false, fldNames);
                string fname = "";
                object value = "";
                while (!rs.eof)
                {
                    for (int j = 0; j < rs.fieldCount; j++)
                    {
                        fname = (withTPrefix?("T"+t.Id+"."):"")+rs.get_fieldName(j);
                        value = rs.get_fields(j);
                        // Date values are cut to the text before the first space for pure-date
                        // fields and to the text after it for pure-time fields; other values are
                        // left as read.
                        if(rs.get_fieldType(j) == ESDataTypes.esDate && value != null)
                        {
                            if (t.Fields.Item(rs.get_fieldName(j)).TimeFmt == CESEnum_TimeFmt.pureDate)
                                value = value.ToString().Split(' ')[0];
                            else if (t.Fields.Item(rs.get_fieldName(j)).TimeFmt == CESEnum_TimeFmt.pureTime)
                                value = value.ToString().Split(' ')[1];
                        }
                        if (!result.ContainsKey(fname))
                        {
                            result.Add(fname, value);
                        }
                        else
                        {
                            result[fname] = result[fname]?.ToString()+","+(value!=null?value.ToString():null);
                        }
                    }
                    rs.MoveNext();
                }

            }
            catch (Exception ex)
            {
                ThrowError("Error in ESRtTable.GetLocalData: " + ex.Message);
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                    rs = null;
                }
            }
        }
        /// <summary>
        /// For web output, collects the rule ids triggered by each field into hFld before handing
        /// everything to tabs.GenerateXML. rtId defaults to the template of the first table.
        /// </summary>
        public string GenerateXML(ESRtTables tabs,bool forWeb=false, int wtfId=0,string fldsHasAuth="", string rtId = "",string fldIdsHasAutoIdBeforeSave="")
        {
            Dictionary<string, string> hFld = new Dictionary<string, string>();
            if (forWeb && tabs.Count > 0)
            {
                if (string.IsNullOrEmpty(rtId) && tabs.Count > 0)
                    rtId = tabs.Item(0).RtId;
                this.GetTriggerRules_(hFld, rtId, wtfId);
            }
            return tabs.GenerateXML(forWeb, fldsHasAuth, fldIdsHasAutoIdBeforeSave,hFld);
        }
        /// <summary>
        /// Fills hFld with rule ids per field key "F{RtfId}", comma-joined in rttId, rtfId,
        /// AppOrder order, e.g. "F17" → "r1,r4". Two kinds of rule are combined: select rules, by
        /// rule type, whose op matches start or change-event start, and update rules whose op
        /// matches refer. With wtfId set, both halves are limited to rules assigned to that node in
        /// ES_WftRules. The query runs on a local accessor created from m_sLocalDbKey.
        /// </summary>
        void GetTriggerRules_(Dictionary<string, string> hFld, string rtId, int wtfId)
        {
            IESRecordset rs = null;
            try
            {
                string sql = $@"select rf.rttId,rf.rtfId,r.ruleId,rf.style,rf.headmark,r.AppOrder From ES_v_rtfs rf, ES_RuleRel_Rtfs rela, ES_v_RuleQry r where r.rtId=? and r.ruleType in({(int)Enum_RuleType.eSelectFromDB},{(int)Enum_RuleType.eSelectFromLocal},{(int)Enum_RuleType.eSelectFromLocalCondInDB},{(int)Enum_RuleType.eSelectFromWebApi}) and (r.op like ? or r.op like ?";
                // Inside the parentheses, and binds tighter than or. The condition reads: op
                // matches start, or op matches change-event start and StartCondSpec contains F
                // followed by the field id.
                sql += " and r.StartCondSpec like '%F'||rf.RtfId||'%') ";
                sql += "  and r.ruleId=rela.ruleId and rela.rtfId=rf.rtfid ";
                cESParams p = new cESParams();
                p.SetText(0, "rtId", rtId);
                p.SetText(1, "op", "%"+(int)Enum_LinkOperator.eLinkOpStart+"%");
                p.SetText(2, "op", "%"+(int)Enum_LinkOperator.eLinkOpChgEvStart+"%");
                // Parameters are positional and must follow the order of the ? marks: rtId, op,
                // op, then tId only when wtfId is set, then rtId, op and tId again for the second
                // half. The branches below pick indexes 3 to 6 accordingly.
                if (wtfId > 0)
                {
                    //获取节点分配指定的规则
                    sql += "and exists (select * from ES_WftRules _t where _t.tid= ? and _t.ruleId=r.ruleId) ";
                    p.SetInt(3,"tId",wtfId);
                }

                sql += " union ";
                    sql += " select rf.RttId, rf.RtfId, r.RuleId, rf.Style, rf.HeadMark, r.AppOrder";
                    sql += " from ES_v_Rtfs rf, ES_RuleRel_Rtfs rela, ES_v_AllUpdRules r";
                    sql += " where r.rtId=?";
                    sql += " and r.op like ? ";
                    sql += " and r.ruleId=rela.ruleId and rela.rtfId=rf.rtfid ";
                    if (wtfId > 0)
                    {
                        //获取节点分配指定的规则
                        p.SetText(4, "rtId", rtId);
                        p.SetText(5, "op", "%"+(int)Enum_LinkOperator.eLinkOpRefer+"%");
                        sql += " and exists (select * from ES_WftRules _t where _t.tid= ? and _t.ruleId=r.ruleId)";
                        p.SetInt(6,"tId",wtfId);
                    }
                    else
                    {
                        p.SetText(3, "rtId", rtId);
                        p.SetText(4, "op", "%" + (int)Enum_LinkOperator.eLinkOpRefer + "%");
                    }
                sql = "select RttId,RtfId,RuleId,Style,HeadMark,AppOrder from (" + sql + ") q";
                sql += " order by q.rttId,q.rtfId,q.appOrder";
                rs = DBHelper.CreateDba2Local(m_sLocalDbKey).ExecQuery(sql,p);
                while (!rs.eof)
                {
                    var fldK = "F" + rs.get_fieldsInt(1);
                    string thisRuleId = "";
                    if (hFld.ContainsKey(fldK))
                    {
                        thisRuleId = hFld[fldK]+","+rs.get_fieldsText(2);
                        hFld[fldK] = thisRuleId;
                    }
                    else
                        hFld.Add(fldK, rs.get_fieldsText(2));
                    rs.MoveNext();
                }
                return;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs.Dispose();
                    rs = null;
                }
            }
        }
        /// <summary>
        /// Enriches rtt for export by putting names in place of ids: merge dependencies, temp-table
        /// and show-field names, link parameters and URLs, data-domain details, the XML of each
        /// field standard, signature bindings and bound table names. rtts is the whole template,
        /// used to resolve field ids; linked templates are loaded on demand.
        /// </summary>
        void _GetMoreInfo2Export(ref ESRtTable rtt, ESRtTables rtts)
        {
            rtt.SetMergeDependFldNames_();
            var rtFac = new ESDBTableRepo();
            rtFac.Connect(m_oDba);
            ESDBTable dt = null;
            ESDBField dtField = null;
            foreach (var f in rtt.Fields)
            {
                // A nonzero FpTmpTable loads that data table to look up the table name, its
                // FpTmpFldId field and its ShowFld.
                if(f.FpTmpTable!=0)
                {
                    dt = rtFac.GetOne(f.FpTmpTable);
                    if (dt == null)
                        ThrowError(rtFac.ErrInfo);
                    f.FpTmpTableName = dt.Name;
                    dtField = dt.Fields.ItemById(f.FpTmpFldId);
                    if (dtField != null)
                        f.FpTmpFldName = dtField.Name;
                    dtField = dt.Fields.ItemById(f.ShowFld);
                    if (dtField != null)
                        f.ShowFldName = dtField.Name;
                }
            }
            #region 关联字段信息
            Dictionary<string, ESRtTables> tsRefed = new Dictionary<string, ESRtTables>();
            ESRtTables refedRt = null;
            Dictionary<ESRtFldLinks, Enum_LinkType> linkFlds = new Dictionary<ESRtFldLinks, Enum_LinkType>();
            foreach (var f in rtt.Fields)
            {
                if (f.LinkType != Enum_LinkType.eLinkNone)
                    linkFlds.Add(f.FldLinks, f.LinkType);
            }
            foreach (var f in rtt.AttchFields)
            {
                if (f.LinkType != Enum_LinkType.eLinkNone)
                    linkFlds.Add(f.FldLinks, f.LinkType);
            }
            // For link types other than URL and net disk, the tables of each linked template are
            // loaded once and cached in tsRefed by template id.
            foreach (var fs in linkFlds.Keys)
            {
                switch (linkFlds[fs])
                {
                    case Enum_LinkType.eLinkToURL:
                        break;
                    case Enum_LinkType.eLinkToNetDisk:
                        break;
                    default:
                        foreach (var f in fs)
                        {
                            if (!tsRefed.ContainsKey(f.LinkRtId))
                            {
                                refedRt = this.GetAll(f.LinkRtId);
                                tsRefed.Add(f.LinkRtId, refedRt);
                            }
                        }
                        break;
                }
            }

            int fId1 = 0, fId2 = 0;
            string item = "";
            ESRtField fldRef1 = null;
            ESRtField fldRef2 = null;
            string[] paras = null;
            foreach (var fLinks in linkFlds.Keys)
            {
                var type = linkFlds[fLinks];
                foreach (ESRtFldLink fLink in fLinks)
                {
                    fLink.LinkParaDesc = "";
                    // Each parameter item "target=source" is rewritten with table.field names: the
                    // source id is resolved in rtts, the target id in the linked template.
                    // Example: "120=45", where field 45 is Orders.Qty and field 120 is Stock.Qty,
                    // becomes "Stock.Qty=Orders.Qty". Items whose fields cannot be found are
                    // removed from LinkPara and left out of LinkParaDesc. URL and net-disk links
                    // translate only the source.
                    paras = fLink.LinkPara.Split(',');
                    for (int i = 0; i < paras.Length; i++)
                    {
                        item = paras[i];
                        _ParseLinkParaItem(item, ref fId1, ref fId2);
                        fldRef1 = rtts.FindFld(fId2);
                        if (fldRef1 == null)
                        {
                            Pubfunc.f_removeItemFromList(item, ref fLink.LinkPara, ",");
                            continue;
                        }

                        item = item.Replace(fId2.ToString(), fldRef1.DtName + "." + fldRef1.Name);
                        switch (type)
                        {
                            case Enum_LinkType.eLinkToURL:
                                break;
                            case Enum_LinkType.eLinkToNetDisk:
                                break;
                            default:
                                refedRt = tsRefed[fLink.LinkRtId];
                                fldRef2 = refedRt.FindFld(fId1);
                                if (fldRef2 == null)
                                {
                                    Pubfunc.f_removeItemFromList(item, ref fLink.LinkPara, ",");
                                    continue;
                                }
                                item = item.Replace(fId1.ToString(), fldRef2.DtName + "." + fldRef2.Name);
                                break;
                        }
                        Pubfunc.f_appItemToList(item, ref fLink.LinkParaDesc, ",");
                    }
                }

                // For URL links, each {id} in the first link's URL is replaced by {DtName.Name},
                // so "a/{45}/b" becomes "a/{Orders.Qty}/b". The search for the next brace resumes
                // after the one just rewritten.
                if (type == Enum_LinkType.eLinkToURL)
                {
                    string lnkUrl = fLinks[0].LinkToUrl;
                    string item2 = "";
                    if (lnkUrl.Contains("{"))
                    {
                        int brSt = lnkUrl.IndexOf("{");
                        int brEd = 0;
                        while (brSt > -1)
                        {
                            brEd = lnkUrl.IndexOf("}", brSt);
                            item2 = lnkUrl.Substring(brSt, brEd - brSt + 1);
                            item2 = item2.Substring(1, item2.Length - 2);

                            fldRef2 = rtts.FindFld(Int32.Parse(item2));
                            lnkUrl = lnkUrl.Substring(0, brSt + 1) + fldRef2.DtName + "." + fldRef2.Name + lnkUrl.Substring(brEd);
                            brSt = lnkUrl.IndexOf("{", brSt + 1);
                        }
                    }
                    fLinks[0].LinkToUrlDesc = lnkUrl;
                }
            }
            #endregion
            #region 数据域信息
            // All data domains are loaded once and matched by each field's DataType name.
            ESDataDomainRepo fac = new ESDataDomainRepo();
            fac.Connect(m_oConnState);
            ESDataDomains dataDomains = fac.GetAll("");
            ESDataDomain dataDomain = null;
            foreach (var f in rtt.Fields)
            {
                dataDomain = dataDomains.Item(f.DataType);
                if (dataDomain != null)
                {
                    f.BaseFld_.DataDec = dataDomain.DataDec;
                    f.BaseFld_.DataLen = dataDomain.DataLen;
                    f.BaseFld_.DataTypeDescription = dataDomain.Description;
                    f.BaseFld_.DataTypeMatchPattern = dataDomain.MatchPattern;
                    f.BaseFld_.DataTypeOtherCanDesign = dataDomain.OtherCanDesign;
                    f.BaseFld_.DataTypePreDefined = dataDomain.PreDefined;
                }
            }
            #endregion

            #region 字段标准
            // Standard ids are gathered per kind so that each kind is loaded with one call. A
            // dynamic standard contributes its tree and list entries.
            var fldAutoIds = "";
            var fldDropdowns = "";
            var fldLists = "";
            var fldTrees = "";
            var fld2dBarcodes = "";
            var fldFormControls = "";
            foreach (var f in rtt.Fields)
            {
                switch (f.StdType)
                {
                    case CESEnum_StdType.stdAutoId:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref fldAutoIds, ",");
                        break;
                    case CESEnum_StdType.stdDropdown:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref fldDropdowns, ",");
                        break;
                    case CESEnum_StdType.stdList:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref fldLists, ",");
                        break;
                    case CESEnum_StdType.stdTree:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref fldTrees, ",");
                        break;
                    case CESEnum_StdType.stdDynamic:
                        foreach (var it in f.FldStdList)
                        {
                            switch (it.StdType)
                            {
                                case CESEnum_StdType.stdTree:
                                    Pubfunc.f_appItemToList(it.StdId.ToString(), ref fldTrees, ",");
                                    break;
                                case CESEnum_StdType.stdList:
                                    Pubfunc.f_appItemToList(it.StdId.ToString(), ref fldLists,",");
                                    break;
                            }
                        }
                        break;
                    case CESEnum_StdType.std2dBarcode:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref fld2dBarcodes, ",");
                        break;
                    case CESEnum_StdType.stdFormControl:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref fldFormControls, ",");
                        break;
                }
            }
            ESStdAutoIds autoIds = new ESStdAutoIds();
            if (!string.IsNullOrEmpty(fldAutoIds))
            {
                var stdAutoFac = new ESStdAutoIdRepo();
                stdAutoFac.Connect(m_oDba);
                autoIds = stdAutoFac.GetAll(fldAutoIds, false);
                if (autoIds == null)
                    ThrowError(stdAutoFac.ErrInfo);
            }

            var dropdowns = new ESStdDropdowns();
            var trees = new ESStdTrees();
            var lists = new ESStdLists();
            var codes = new ESStd2dBarCodes();
            var controls = new ESStdFormControls();
            var filter = new CESType_FilterDropdown();
            if (!string.IsNullOrEmpty(fldDropdowns))
            {
                filter.Ids = fldDropdowns;
                var dropFac = new ESStdDropdownRepo();
                dropFac.Connect(m_oDba);
                dropdowns = dropFac.GetAll(fldDropdowns);
                if (dropdowns == null)
                    ThrowError(dropFac.ErrInfo);
            }
            // Lists are loaded before trees because lists of GrpOther type add their list fields'
            // tree ids to fldTrees; loading trees first would miss those ids.
            if (!string.IsNullOrEmpty(fldLists))
            {
                filter.Ids = fldLists;
                var listFac = new ESStdListRepo();
                listFac.Connect(m_oDba);
                lists = listFac.GetAll(filter, true);
                if (lists == null)
                {
                    ThrowError(listFac.ErrInfo);
                }
                else
                {
                    foreach (var lst in lists)
                    {
                        if (lst.GrpType == CESEnum_ListGrpType.GrpOther)
                        {
                            for (int i = 0; i < lst.CountListFld; i++)
                            {
                                if (lst.ListFld(i).TreeId != 0)
                                    Pubfunc.f_appItemToList(lst.ListFld(i).TreeId.ToString(), ref fldTrees, ",");
                            }
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(fldTrees))
            {
                filter.Ids = fldTrees;
                var treeFac = new ESStdTreeRepo();
                treeFac.Connect(m_oDba);
                trees = treeFac.GetAll(filter, true);
                if (trees == null)
                    ThrowError(treeFac.ErrInfo);
            }
            if (!string.IsNullOrEmpty(fld2dBarcodes))
            {
                var barcodeFac = new ESStd2dBarCodeRepo();
                barcodeFac.Connect(m_oConnState);
                codes = barcodeFac.GetAll(fld2dBarcodes);
                if (barcodeFac.ErrNumber != 0)
                    ThrowError(barcodeFac.ErrInfo);
            }
            if (!string.IsNullOrEmpty(fldFormControls))
            {
                filter.Ids = fldFormControls;
                var controlFac = new ESStdFormControlRepo();
                controlFac.Connect(m_oDba);
                controls = controlFac.GetAll(fldFormControls);
                if (controls == null)
                    ThrowError(controlFac.ErrInfo);
            }
            ESStdList list = null;
            // Attaches the XML of each loaded standard to the matching field standard item. Lists
            // also get a readable fill description, and 2D barcodes are given the login work
            // directory.
            foreach (var f in rtt.Fields)
            {
                foreach (var item0 in f.FldStdList)
                {
                    switch (item0.StdType)
                    {
                        case CESEnum_StdType.stdAutoId:
                            if (autoIds.ContainsId(item0.StdId))
                            {
                                item0.StdXml_ = autoIds.ItemById(item0.StdId).ToXml_();
                            }
                            break;
                        case CESEnum_StdType.stdDropdown:
                            if (dropdowns.ContainsId(item0.StdId))
                                item0.StdXml_ = dropdowns.ItemById(item0.StdId).ToXml_();
                            break;
                        case CESEnum_StdType.stdTree:
                            if (trees.ContainsId(item0.StdId))
                                item0.StdXml_ = trees.ItemById(item0.StdId).ToXml_();
                            break;
                        case CESEnum_StdType.stdList:
                            if (lists.ContainsId(item0.StdId))
                            {
                                list = lists.ItemById(item0.StdId);
                                item0.StdXml_ = list.ToXml_(trees);
                                item0.ListFillDesc = _GetListFillDesc(item0.ListFill, list, rtt);
                            }
                            break;
                        case CESEnum_StdType.std2dBarcode:
                            if (codes.ContainsId(item0.StdId))
                                item0.StdXml_ = codes.ItemById(item0.StdId).ToXml_(st.loginInfo.workDir);
                            break;
                        case CESEnum_StdType.stdSignature:
                            if (!string.IsNullOrEmpty(item0.FldSign.BindRtfIds))
                            {
                                // Signature bindings "rttId.rtfId", separated by "||", are turned
                                // into "Table.Field" names, e.g. "3.17||3.18" becomes
                                // "Orders.Qty||Orders.Price". Both ids must exist in rtts.
                                foreach (var sItem in item0.FldSign.BindRtfIds.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    var rttIdInSgn = Int32.Parse(sItem.Split('.')[0]);
                                    var rtfIdInSgn = Int32.Parse(sItem.Split('.')[1]);
                                    Pubfunc.f_appItemToList(rtts.ItemById(rttIdInSgn).Name + "." + rtts.ItemById(rttIdInSgn).Fields.ItemById(rtfIdInSgn).Name, ref item0.FldSign.BindRtfNames, "||");
                                }
                            }
                            break;
                        case CESEnum_StdType.stdFormControl:
                            if (controls.ContainsId(item0.StdId))
                                item0.StdXml_ = controls.ItemById(item0.StdId).ToXml_();
                            break;
                    }
                }
            }
            // Fields with bindings get the bound field's table name. For a 2D barcode linked to
            // another template, each bound item's content is prefixed with the name of the linked
            // table that holds PartId.
            foreach (var f in rtt.Fields)
            {
                if (f.HasBindFld)
                {
                    ESRtField fldBinded = null;
                    foreach (var item0 in f.FldStdList)
                    {
                        foreach (var it in item0.BindList)
                        {
                            fldBinded = rtts.FindFld(it.BindRtfId);
                            if (fldBinded != null)
                            {
                                it.BindDtName = fldBinded.DtName;
                            }
                        }
                    }
                    //跨表格的
                    if (f.StdType == CESEnum_StdType.std2dBarcode && f.FldStdList[0].LinkType != Enum_LinkType.eLinkNone)
                    {
                        var linkedTs = this.GetRtTablesOnRt(f.FldStdList[0].LinkRtId,false);
                        foreach (var it in f.FldStdList[0].BindList)
                        {
                            ESRtTable tRef= linkedTs.Find(it0 => it0.Fields.Exists(fld => fld.Id == it.PartId));
                            if (tRef != null)
                                it.Content = tRef.Name +"."+ it.Content;
                        }
                    }
                }
            }
            #endregion
        }
        /// <summary>
        /// Splits a link parameter item into target and source field ids. Anything from ':' onward
        /// is dropped; the text left of '=' is the target and the text right of it the source, so
        /// "120=45:1" gives 120 and 45. Without '=', or with non-numeric parts, the ids stay 0.
        /// </summary>
        void _ParseLinkParaItem(string s, ref int targetRtfId, ref int sourceRtfId)
        {
            targetRtfId = 0;
            sourceRtfId = 0;
            int idx = -1;
            //8688:2 去掉前端可能有的前缀
            idx = -1;
            idx = s.IndexOf(':');
            if (idx >= 0)
            {
                s = s.Substring(0, idx);
            }
            //8688=3 停止匹配
            idx = s.IndexOf('=');
            if (idx < 0)
                return;
            string s0 = s.Substring(0, idx);
            string s2 = s.Substring(idx + 1);
            int.TryParse(s0, out targetRtfId);
            int.TryParse(s2, out sourceRtfId);
        }
        /// <summary>
        /// Turns a list fill description "listFieldId[:suffix]-&gt;targetFieldId,..." into names,
        /// keeping the suffix. "4-&gt;120" becomes "Code-&gt;ItemCode" when list field 4 is Code
        /// and field 120 is ItemCode. Ids that cannot be resolved stay as numbers, and an empty
        /// description gives "".
        /// </summary>
        string _GetListFillDesc(string listFill,ESStdList list,ESRtTable rtt)
        {
            if (string.IsNullOrEmpty(listFill))
                return "";
            var result = "";
            var items = listFill.Split(',');
            var sgn = -1;
            var sItem = "";
            var sItem2 = "";
            var dgt = "";
            int destFldId = 0;
            for (var i = 0; i < items.Length; i++)
            {
                Pubfunc.SplitStr(items[i],"->",ref sItem,ref sItem2);
                sgn = sItem.IndexOf(":");
                if (sgn < 0)
                    dgt = "";
                else
                {
                    dgt = sItem.Substring(sgn);
                    sItem = sItem.Substring(0, sgn);
                }
                // Parsed only so that a non-numeric list field id throws; the parsed value is not
                // kept.
                Int32.Parse(sItem);
                if (list.ListFld(sItem) != null)
                    sItem = list.ListFld(sItem).FldName;
                destFldId = Int32.Parse(sItem2);
                if (rtt.Fields.ContainsId(destFldId))
                    sItem2 = rtt.Fields.ItemById(destFldId).Name;
                Pubfunc.f_appItemToList($@"{sItem}{dgt}->{sItem2}", ref result);
            }
            return result;
        }
        /// <summary>
        /// 填充所有表格的数据，不一定借助d_各种列表控件的数据。例如Pda端用。
        /// </summary>
        /// <param name="tabs"></param>
        /// <returns></returns>
        public bool GetRtData(ref CLDBCommon.IDBAccessor dba, string rtId,ESRtTables rtts,bool sysFldsOnly=false,string rcIds="")
        {
            // Queues one select per created table that has fields into a query batch on a new
            // accessor, then runs the batch. The accessor is returned through dba, replacing the
            // caller's, so results are read from it. sysFldsOnly selects only the RcId, Rn and Cn
            // system columns. rcIds narrows the selects to those records and orders them by record
            // and Rn.
            ESRtTable t = null;
            string sql = "";
            cESParams p=new cESParams();
            DBHelper.SetCol(ref p, "RtId", rtId, ESDataTypes.esString);
            string s2 = "";
            try
            {

                dba = DBHelper.CreateDba(m_oConnState);
                dba.BeginQueryBatch();
                for (var i=0;i<rtts.Count;i++)
                {
                    t = rtts.Item(i);
                    if (t.Created && t.Fields.Count!=0)
                    {
                        s2 = "";
                        if (!sysFldsOnly)
                        {
                            foreach (var f in t.Fields)
                            {
                                if (!f.IsVirtual)
                                    Pubfunc.f_appItemToList(f.RealName, ref s2);
                            }
                            if (!string.IsNullOrEmpty(s2))
                                s2 = s2 + ","; 
                        }
                        s2+= "ExcelServerRcId,ExcelServerRn,ExcelServerCn";
                        sql = "select {0} from {1} where ExcelServerRtId=?";
                        if (!string.IsNullOrEmpty(rcIds))
                        {
                            // rcIds "a,b" becomes in ('a','b'), with any single quote doubled
                            // first.
                            sql = sql + " and ExcelServerRcId in ('"+rcIds.Replace("'","''").Replace(",","','")+"')";
                            sql += " order by ExcelServerRcId, ExcelServerRn";
                        }
                        sql = string.Format(sql, s2, t.RefName);
                        dba.ExecQuery(sql,p);
                    }
                }
                dba.ExecQueryBatch();
                return true;
            }
            catch (System.Exception ex)
            {
                SetErr("Error in ESRtTable.GetRtData: "+ex.Message,CESEnum_ErrType.Customed);
                return false;
          }
        }
        /// <summary>
        /// 从webapi更新或者添加一条表格数据记录
        /// </summary>
        /// <param name="rtt"></param>
        /// <param name="rtId"></param>
        /// <param name="rcId"></param>
        /// <param name="hasWf"></param>
        /// <param name="data"></param>
        /// <returns></returns>
       //在此函数后应使用函数pushdata随后更新反结转等属性
        public bool UpdateRtData(ESRtTable rtt, string rtId, string rcId, bool hasWf, List<Dictionary<string, string>> data)
        {
            // Replaces the data of record rcId in table rtt with data, one dictionary per row,
            // keyed by field id text plus optional "rn" and "cn". For non-simple tables, all rows
            // of the record are deleted and re-inserted. A simple table has its one existing row
            // updated, or a row inserted when none exists. WiId is kept from the existing rows or,
            // with workflow, taken from the record case. Any error rolls back and returns false.
            ClearErr();
            bool k = false;
            try
            {
                BeginTrans(ref k);
                var mainTab = rtt.AppTableDef_(this.m_oDba.DBMSType);
                mainTab.JoinTrans(this);
                mainTab.SetFilter("ExcelServerRcId", rcId);
                bool simpleExisted = false;
                string wiId = "";
                //批量操作实现
                int n = data.Count;
                // The buffer is resized to data.Count rows, adding or removing rows, so the loop
                // below can write to row i directly.
                if(rtt.Style != CESEnum_TabStyle.simple)
                {
                    if (!mainTab.GetList(false, "", "ExcelServerRn,ExcelServerCn"))
                        ThrowError(mainTab.ErrInfo);
                    if (n > mainTab.RecordNum)
                        mainTab.AddNewRecord(n - mainTab.RecordNum);
                    else if (n < mainTab.RecordNum)
                        mainTab.RemoveRecord(n, mainTab.RecordNum - n);
                    if (hasWf &&  mainTab.RecordNum>0)
                        wiId = mainTab.GetFldText("ExcelServerWiId", 0);
                }
                else
                {
                    // A simple table uses only the first dictionary.
                    n = 1;
                    if (!mainTab.GetOne("ExcelServerWiId"))
                        ThrowError(mainTab.ErrInfo);
                    simpleExisted = mainTab.RecordNum > 0;
                    if (hasWf && mainTab.RecordNum > 0)
                        wiId = mainTab.GetFldText("ExcelServerWiId", 0);
                }
                // With workflow but no WiId on stored rows, the record case supplies it.
                if(hasWf && string.IsNullOrEmpty(wiId))
                {
                    var rcFac = new cRepCaseRepo();
                    rcFac.Connect(this.st);
                    var rc = rcFac.GetOne(rcId);
                    if (rc == null)
                        ThrowError(rcFac.ErrInfo);
                    wiId = rc.WiId;
                }



                string idxUpdFlds = "";
                string idxAllFlds = "";
                // idxAllFlds lists the system columns, then every non-identity, non-virtual field.
                // idxUpdFlds lists only the fields present in the first row and is used only for
                // the simple-table update, where that is the only row.
                Pubfunc.f_appItemToList("ExcelServerRtId,ExcelServerRcId,ExcelServerRn,ExcelServerCn,ExcelServerWiId,ExcelServerCHG,ExcelServerRC1", ref idxAllFlds);
                object fldVal = null;
                Int32 i = 0, rn = 0, cn = 0;
                Dictionary<string, string> thisRow;
                bool ifEncrypt = false;
                for (int r = 0; r < n; r++)
                {
                    thisRow = data[r];
                    // rn defaults to the row position counted from 1, and cn defaults to 0, when
                    // absent.
                    if (thisRow.ContainsKey("rn"))
                        rn = int.Parse(thisRow["rn"]);
                    else
                        rn = i + 1;
                    if (thisRow.ContainsKey("cn"))
                        cn = int.Parse(thisRow["cn"]);
                    else
                        cn = 0;
                    mainTab.SetFldValue("ExcelServerRtId", rtId, i);
                    mainTab.SetFldValue("ExcelServerRcId", rcId, i);
                    mainTab.SetFldValue("ExcelServerRn", rn, i);
                    mainTab.SetFldValue("ExcelServerCn", cn, i);
                    mainTab.SetFldValue("ExcelServerWiId", wiId, i);
                    // The changed flag is reset to 0 on every written row.
                    mainTab.SetFldValue("ExcelServerCHG", 0, i);//此处需要严格注意自动清除，因为数据不进行GUI显示，cbGridImp在主表赋值完成后强制该控件updateFieldsFormSave
                    mainTab.SetFldValue("ExcelServerRC1", "", i);
                
                //将数据对应到具体的字段中
                    foreach (var f in rtt.Fields)
                    {
                        if (f.IsIdentity || f.IsVirtual)
                            continue;
                        if (r == 0)
                        {
                            Pubfunc.f_appItemToList(f.RealName, ref idxAllFlds);
                            if (thisRow.ContainsKey(f.Id.ToString()))
                            {
                                Pubfunc.f_appItemToList(f.RealName, ref idxUpdFlds);
                            }
                        }
                        // Fields missing from a row's dictionary are not set, so they keep
                        // whatever the buffer holds for that row.
                        if (thisRow.ContainsKey(f.Id.ToString()))
                        {
                                fldVal = thisRow[f.Id.ToString()];
                                // A null value for a string, picture or link field becomes "".
                                if (fldVal == null)
                                {
                                    if (f.BaseType == CESEnum_BaseType.esBaseTypeString || f.BaseType == CESEnum_BaseType.esBaseTypePic || f.BaseType == CESEnum_BaseType.esBaseTypeLink)
                                        fldVal = "";
                                }
                                // Pure-time values are moved onto the fixed base day in 1899 used
                                // here, keeping hour, minute and second. Values already in 1899,
                                // or not parseable, are left as given.
                                if (f.BaseType == CESEnum_BaseType.esBaseTypeDate && f.TimeFmt == CESEnum_TimeFmt.pureTime && fldVal != null)
                                {
                                    if (DateTime.TryParse(fldVal.ToString(), out DateTime timeVal) && timeVal.Year != 1899)
                                        fldVal = new DateTime(1899, 12, 30, timeVal.Hour, timeVal.Minute, timeVal.Second);
                                }
                                ifEncrypt = false;
                            // Only string and ntext fields with DataEncrypt are encrypted, and the
                            // buffer is told so through the last SetFldValue argument.
                            if (f.DataEncrypt)
                            {
                                if (f.BaseType == CESEnum_BaseType.esBaseTypeString
                                    || f.BaseType == CESEnum_BaseType.esBaseTypeNText)
                                {
                                    ifEncrypt = true;
                                    fldVal = DBHelper.DataEncryptSM4(fldVal);
                                }
                            }

                            mainTab.SetFldValue(f.RealName, fldVal, i,false,null,Enum_FldValueState.normal,true,ifEncrypt);                                
                        }
                    }
                   i++;
                }
                // An existing simple row is updated in place on the columns sent. Every other case
                // deletes the record's rows and inserts the buffer's rows with all columns.
                if (rtt.Style == CESEnum_TabStyle.simple && simpleExisted)
                {
                    if (!mainTab.UpdateByFilter(idxUpdFlds, rtt.UseTrans))
                        ThrowError(mainTab.ErrInfo);
                }                
                else
                {
                    if (!mainTab.Delete(true,0,rtt.UseTrans))
                        ThrowError(mainTab.ErrInfo);
                    if (!mainTab.Add2DB(-1, idxAllFlds, false, rtt.UseTrans,false,true))
                        ThrowError(mainTab.ErrInfo);
                }
                if (!CommitTrans(ref k))
                    ThrowError(mainTab.ErrInfo);
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex.Message,CESEnum_ErrType.Customed);
                RollbackTrans(ref k);
                return false;
            }
            finally
            {
                EndTrans(k);
            }
        }

        /// <summary>
        /// Writes the same field values to many records at once. data maps field ids to values,
        /// applied for each record in rcIds to every created table of the template, and to its _wi
        /// copy when the template has workflow. It then stamps the records' last filler and logs
        /// the change. Empty rcIds or data returns true without opening a transaction.
        /// </summary>
        public bool BatchUpdCaseData(string rtId, ESRtTables rtts,string rcIds,int userId,string userName,  Dictionary<int,string> data)
        {
            ClearErr();
            if (string.IsNullOrEmpty(rcIds))
                return true;
            if (data == null || data.Count == 0)
                return true;
            bool k = false;
            try
            {
                BeginTrans(ref k);
                var tabInfo = new cTmpRepo();
                tabInfo.Connect(this.st);
                var rt = tabInfo.GetOne(rtId);
                if (rt == null)
                    ThrowError(tabInfo.ErrInfo);

                ESRtField fld = null;
                Dictionary<int, string> data2 = new Dictionary<int, string>();
                string cipher = "";
                foreach (var f in data.Keys)
                {
                    fld = rtts.FindFld(f);
                    if (fld != null)
                    {
                        // Encrypted string fields are length-checked: when fld.L is positive and
                        // the cipher is longer, ESUserInputException 10105 is raised. Ids not
                        // found in rtts are dropped from data.
                        if (!fld.IsVirtual && (fld.BaseType == CESEnum_BaseType.esBaseTypeString || fld.BaseType == CESEnum_BaseType.esBaseTypeNText) && fld.DataEncrypt)
                        {
                            cipher = DBHelper.DataEncryptSM4(data[f]);
                            if (fld.L > 0 && cipher.Length > fld.L)
                                throw new ESUserInputException(10105, fld.Name, fld.L.ToString(), cipher);
                            data2.Add(f, DBHelper.DataEncryptSM4(data[f]));
                        }
                        else
                            data2.Add(f, data[f]);
                    }
                }
                data = data2;
                bool tableHasWf = tabInfo.hasWorkflow(rtId);
                var rcIds2 = rcIds.Split(',');
                string upFlds = "";
                BOTable tabDB = null;
                BOTable tabWfDB = null;
                Int32 r = 0;
                
                foreach (var t in rtts)
                {
                    if (!t.Created)
                        continue;
                    r = 0;
                    upFlds = "";
                    tabDB = t.AppTableDef_(this.m_oDba.DBMSType);
                    tabDB.JoinTrans(this);
                    if (tableHasWf)
                    {
                        tabWfDB = t.AppTableDef_(this.m_oDba.DBMSType,"_wi");
                        tabWfDB.JoinTrans(this);
                    }
                    foreach (var f in t.Fields)
                    {
                        if (!f.IsVirtual&&!f.IsIdentity && data.ContainsKey(f.Id))
                        {
                            Pubfunc.f_appItemToList(f.RealName, ref upFlds);
                            tabDB.SetFldValue(f.RealName, data[f.Id]);
                            if(tableHasWf)
                                tabWfDB.SetFldValue(f.RealName, data[f.Id]);
                        }
                    }
                    if (!string.IsNullOrEmpty(upFlds))
                    {
                        // Record ids are applied in batches: the filter restarts every 2000 ids
                        // and is flushed at 2000 and at the last id. So 4500 ids give updates
                        // after ids 2000, 4000 and 4500.
                        for (int i = 0;i < rcIds2.Length;i++)
                        {
                            if (r == 0)
                            {
                                tabDB.SetFilter("ExcelServerRcId", rcIds2[i],"in");
                                if (tableHasWf)
                                    tabWfDB.SetFilter("ExcelServerRcId", rcIds2[i], "in");
                            }
                            else
                            {
                                tabDB.AddValue2Filter("ExcelServerRcId", rcIds2[i]);
                                if (tableHasWf)
                                    tabWfDB.AddValue2Filter("ExcelServerRcId", rcIds2[i]);
                            }
                            r++;
                            if (r == 2000 || i==rcIds2.Length-1)
                            {
                                if (!tabDB.UpdateByFilter(upFlds))
                                    ThrowError(tabDB.ErrInfo);
                                if (tableHasWf && !tabWfDB.UpdateByFilter(upFlds))
                                    ThrowError(tabWfDB.ErrInfo);
                                r = 0;
                            }
                        }
                    }
                }

                // One update covers all records, with each id quoted and single quotes doubled;
                // "a,b" gives "RcId = 'a' or RcId = 'b'". lstFillDate is the server's
                // DateTime.Now.
                string sql4rc = "update ES_RepCase set lstFiller=?,lstFillerName=?,lstFillDate=?";
                string mulIds = "";
                for(int i=0;i<rcIds2.Length;i++)
                    Pubfunc.f_appItemToList("RcId = '" + rcIds2[i].Replace("'", "''") + "'", ref mulIds, " or ");
                sql4rc += " where " + mulIds;
                cESParams allProps = new cESParams();
                allProps.SetInt(0, "lstFiller", userId);
                allProps.SetText(1, "lstFillerName", userName);
                allProps.SetDate(2, "lstFillDate", DateTime.Now);
                if (!m_oDba.ExecSql(ref sql4rc, allProps))
                    ThrowError(m_oDba.errDescription);
                var msgLog= ResourceExternal.LoadResString("R23813","批量修改表单");
                // One log entry per record, then one summary entry with the template name and the
                // id list.
                for (int i = 0; i < rcIds2.Length; i++)
                {
                    DBHelper.LogAction(m_oDba, st, msgLog, msgLog, rtId, rcIds2[i]);
                }
                string msgLog2 = "";
                msgLog2 = rt.RtName+ "," + rcIds;
                DBHelper.LogAction(m_oDba, st, msgLog, msgLog2, rtId);
                return CommitTrans(ref k);
            }
            catch (Exception ex)
            {
                SetErr(ex.Message,CESEnum_ErrType.Customed);
                RollbackTrans(ref k);
                return false;
            }
            finally
            {
                EndTrans(k);
            }
        }
        /// <summary>
        /// 改变表格的加密属性
        /// </summary>
        /// <param name="t">需要改变字段加密设置的表格</param>
        /// <returns></returns>
        public bool EncryptChange(ref ESRtTable t)
        {
            // Applies changed encryption settings of t's fields through m_oFldRepo.DataEncrypt in
            // one transaction. On success, the _0 baselines take the new settings. On failure, a
            // second transaction resets DataEncrypt and DataDecrypt to their _0 values on every
            // changed field and writes them to the base field rows.
            ClearErr();
            bool done = false;
            bool k = false;
            try
            {
                BeginTrans(ref k);
                m_oFldRepo.DataEncrypt(t.Name, t.Fields, Enum_DataEncrypt_TriggerType.ByEncryptChange, false, false, "", true, "");
                done = CommitTrans(ref k);
                return done;
            }
            catch (Exception ex)
            {
                RollbackTrans(ref k);
                SetErr(ex.Message,CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(k);
                if (done)
                {
                    foreach (ESRtField f in t.Fields)
                    {
                        f.DataEncrypt_0 = f.DataEncrypt;
                        f.DataDecrypt_0 = f.DataDecrypt;
                    }
                }
                else
                {
                    // Errors in this restore only set the error text; the method has already
                    // decided to return false.
                    try
                    {
                        BeginTrans(ref k);
                        ESDBFieldRepo fac = new ESDBFieldRepo();
                        fac.JoinTrans(this);
                        ESDBField bFld;
                        foreach (var f in t.Fields)
                        {
                            if (f.DataEncrypt != f.DataEncrypt_0)
                            {
                                f.DataEncrypt = f.DataEncrypt_0;
                                f.DataDecrypt = f.DataDecrypt_0;
                                bFld = f.BaseFld_;
                                fac.UpdateProp_(bFld, "DataEncrypt,DataDecrypt");
                            }
                        }
                        CommitTrans(ref k);
                    }
                    catch (Exception ex)
                    {
                        SetErr(ex.Message, CESEnum_ErrType.Customed);
                    }
                    finally
                    {
                        EndTrans(k);
                    }
                }
            }
        }
    }
}
