/*
 * Stores automatic numbering standards and hands out, recycles and releases the identifiers they
 * produce. Init_ maps one standard onto a main row in ES_FillStd, an ES_IdRule row and ordered
 * ES_IdPart rows, which _GetBO and _SetBO convert to and from ESStdAutoId; ES_IdRec keeps the
 * highest number issued per prefix, ES_IdUsed each handed-out identifier with a state, and
 * ES_IdDel recycled identifiers that may be issued again. NewId fills a request first from
 * ES_IdDel when the standard allows reuse, then from new numbers reserved through the
 * ES_p_AutoIdNum procedure, and records every returned identifier in ES_IdUsed with state 1.
 * MarkUsed moves identifiers to state 2, and the free methods copy released identifiers back into
 * ES_IdDel. The instance keeps the current standard, system variables and sync setting between
 * calls, so results on one object depend on what earlier calls left there.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using CLDBCommon;
using System.IO;

/// <summary>
/// Derives from BOSet, whose MainTable, SubTable, filter, transaction and error helpers every
/// method here relies on; the table layout comes from Init_, which the constructor runs.
/// </summary>
public class ESStdAutoIdRepo:BOSet
{
	private enum ErrCode
	{
		Undefined = -1                      //未定义,
	}
	private const int cstErrStart = 1500;

    /// <summary>
    /// Filled by _NewId before each issue and then read by the GetPrefix_ calls and the reuse date
    /// filters; it is not cleared between calls.
    /// </summary>
    private CESType_SysVar m_sysVar;
    /// <summary>
    /// When this dictionary is non-null, _NewId builds m_sysVar from it instead of querying the
    /// database, so every key SysUserInfo2SysVar reads must be present with the matching value
    /// type.
    /// </summary>
    private Dictionary<string, object> m_hSysUserInfoByName;

    /// <summary>
    /// Loaded lazily by GetSyncSubServerNoPrex and then kept for the life of the instance.
    /// </summary>
    private ESSyncSetting m_oSyncSetting;               //异步数据同步设置

    public Dictionary<string, object> SysUserInfoByName
    {
        get { return m_hSysUserInfoByName; }
        set { m_hSysUserInfoByName = value; }
    }
    /// <summary>
    /// Declares the whole table layout once; every field name used by the reads, writes and filters
    /// below must match what is declared here.
    /// </summary>
    protected override void Init_()
	{
        // ES_FillStd is the table that gets written; ES_v_AutoId is passed with it as the second
        // name.
        SetMainTable("ES_FillStd", "ES_v_AutoId");

		AddFldInMain("StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
		AddFldInMain("StdName", ESDataTypes.NVarchar, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100);
		AddFldInMain("StdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("CreUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("CreUName", ESDataTypes.NVarchar, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50);
        AddFldInMain("CreTime", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("UpdUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("UpdUName", ESDataTypes.NVarchar, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50);
        AddFldInMain("UpdTime", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "");
        AddFldInMain("OtherCanUpd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("ClassId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("Path", ESDataTypes.NVarchar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ClassFullName", ESDataTypes.NVarchar, "", "", 0, false, CESEnum_SysId.none, true);
        // Pattern, Sample, ReUse and GenAtSave in the main table are only read, by _GetBO; _SetBO
        // writes these values to the ES_IdRule sub table instead.
        AddFldInMain("Pattern", ESDataTypes.NVarchar, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("Sample", ESDataTypes.NVarchar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ReUse", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("GenAtSave", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);

        // StdName together with StdType forms the alternate key that CheckUnique tests; since
        // _SetBO always writes StdType 2, two standards saved here cannot share a name.
        MainTable.AddAk("StdName,StdType");

        // One rule row per standard, saved with add or update alongside the main row and removed
        // with it through the cascade key.
        AddSubTable("ES_IdRule", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
        AddFldInSub("ES_IdRule", "StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_IdRule", "Pattern", ESDataTypes.NVarchar, GetDisplayName(Enum_DispName.ES_IdRule_Pattern), "", 200);
        AddFldInSub("ES_IdRule", "Sample", ESDataTypes.NVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_IdRule", "ReUse", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_IdRule_ReUse));
        AddFldInSub("ES_IdRule", "GenAtSave", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_IdRule", "UpdTime", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFk("ES_IdRule", "StdId", "StdId", Enum_DelAction.cascade);

        // Parts are one-to-many and carry a "No" field, which _SetBO fills with each part's
        // 0-based position.
        AddSubTable("ES_IdPart", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "No");
        AddFldInSub("ES_IdPart", "PartId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
		AddFldInSub("ES_IdPart", "StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
		AddFldInSub("ES_IdPart", "No", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
		AddFldInSub("ES_IdPart", "PartType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_IdPart", "SysVar", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_IdPart", "YmdStyle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_IdPart", "FixText", ESDataTypes.NVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_IdPart", "NumLen", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_IdPart", "UpdTime", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFk("ES_IdPart", "StdId", "StdId", Enum_DelAction.cascade);

        // ES_IdRec, ES_IdDel and ES_IdUsed use Enum_SaveAction.none, so Add and Update never write
        // them; the numbering methods below change them through their own table calls and SQL.
        AddSubTable("ES_IdRec", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        AddFldInSub("ES_IdRec", "StdId", ESDataTypes.Int, "", "", 0, true);
        // StdId plus Prefix identify one counter row; ImportData matches existing counters on
        // exactly these two fields.
        AddFldInSub("ES_IdRec", "Prefix", ESDataTypes.NVarchar, "", "", 200, true);
        AddFldInSub("ES_IdRec", "MaxNum", ESDataTypes.Int);
        AddFldInSub("ES_IdRec", "GenDate", ESDataTypes.Datetime);
        AddFk("ES_IdRec", "StdId", "StdId", Enum_DelAction.cascade);

        AddSubTable("ES_IdDel", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        AddFldInSub("ES_IdDel", "StdId", ESDataTypes.Int, "", "", 0, true);
        // One row per recycled identifier; an empty RcId means free to issue, while a record id
        // means _SelectFreeIds has reserved it for that record.
        AddFldInSub("ES_IdDel", "TheId", ESDataTypes.NVarchar, "", "", 200, true);
        AddFldInSub("ES_IdDel", "Prefix", ESDataTypes.NVarchar, "", "", 200);
        AddFldInSub("ES_IdDel", "Prefix_1", ESDataTypes.NVarchar, "", "", 200);
        AddFldInSub("ES_IdDel", "Ymd", ESDataTypes.Datetime);
        AddFldInSub("ES_IdDel", "Yy", ESDataTypes.Int);
        AddFldInSub("ES_IdDel", "Mm", ESDataTypes.Int);
        AddFldInSub("ES_IdDel", "Dd", ESDataTypes.Int);
        AddFldInSub("ES_IdDel", "RcId", ESDataTypes.NVarchar, "", "", 20);
        AddFk("ES_IdDel", "StdId", "StdId", Enum_DelAction.cascade);

        AddSubTable("ES_IdUsed", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        // One row per issued identifier, with the session, record and work item it went to and the
        // issue date split into Ymd, Yy, Mm and Dd for the reuse period filters.
        AddFldInSub("ES_IdUsed", "TheId", ESDataTypes.NVarchar, "", "", 200, true);
        AddFldInSub("ES_IdUsed", "StdId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_IdUsed", "SesId", ESDataTypes.NVarchar, "", "", 20);
        AddFldInSub("ES_IdUsed", "RcId", ESDataTypes.NVarchar, "", "", 20);
        AddFldInSub("ES_IdUsed", "WiId", ESDataTypes.NVarchar, "", "", 20);
        AddFldInSub("ES_IdUsed", "State", ESDataTypes.Int, "", "", 0);
        AddFldInSub("ES_IdUsed", "Prefix", ESDataTypes.NVarchar, "", "", 200);
        AddFldInSub("ES_IdUsed", "Prefix_1", ESDataTypes.NVarchar, "", "", 200);
        AddFldInSub("ES_IdUsed", "Ymd", ESDataTypes.Datetime);
        AddFldInSub("ES_IdUsed", "Yy", ESDataTypes.Int);
        AddFldInSub("ES_IdUsed", "Mm", ESDataTypes.Int);
        AddFldInSub("ES_IdUsed", "Dd", ESDataTypes.Int);
        AddFk("ES_IdUsed", "StdId", "StdId", Enum_DelAction.cascade);

        // Deleting a standard also cascades to these two further tables keyed by StdId.
        AddFk("ES_RTF_STD", "StdId", "StdId", Enum_DelAction.cascade);
        AddFk("ES_RTF_IDBIND", "StdId", "StdId", Enum_DelAction.cascade);
    }

    /// <summary>
    /// Builds an ESStdAutoId from main row index; Id_0 and Name_0 keep the loaded key values so a
    /// later _SetBO can pass them as the original values next to the current ones.
    /// </summary>
    private ESStdAutoId _GetBO(int index = 0, bool onlyMain = false)
    {
        ESStdAutoId id = new ESStdAutoId();

        // Marks the object as loaded from the database.
        id.ExistsInDB = true;
		id.Id = MainTable.GetFldValue<int>("StdId", index);
		id.Id_0 = id.Id;
		id.Name = MainTable.GetFldValue<string>("StdName", index);
		id.Name_0 = id.Name;
        id.CreUid = MainTable.GetFldValue<int>("CreUId", index);
        id.CreUName = MainTable.GetFldValue<string>("CreUName", index);
        id.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
        id.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
        id.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
        id.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
        // Integer flags are stored as 1 or 0; any stored value other than 1 reads as false.
        id.OtherCanUpd = MainTable.GetFldValue<int>("OtherCanUpd", index) == 1;
        id.ClassId = MainTable.GetFldValue<int>("ClassId", index);
        id.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", index);
		id.Pattern = MainTable.GetFldValue<string>("Pattern", index);
		id.Sample = MainTable.GetFldValue<string>("Sample", index);
        id.Reuse = (CESEnum_IdReuse)MainTable.GetFldValue<int>("ReUse", index);
        id.GenAtSave = MainTable.GetFldValue<int>("GenAtSave", index) == 1;

        // With onlyMain the parts are not read, and the returned object has only header fields.
        if (onlyMain)
            return id;

        BOTable tblPart = SubTable("ES_IdPart");
        CESType_IdPart part;
        // With a single main row every loaded part row belongs to it, so all part rows are taken
        // in table order without a lookup.
        if (MainTable.RecordNum == 1)
        {
            for (int i = 0; i < tblPart.RecordNum; i++)
            {
                part = new CESType_IdPart();
                part.PartId = tblPart.GetFldValue<int>("PartId", i);
                part.PartType = (CESEnum_IdPartType)tblPart.GetFldValue<int>("PartType", i);
                part.SysVar = (CESEnum_IdSysVar)tblPart.GetFldValue<int>("SysVar", i);
                part.YmdStyle = (CESEnum_YmdStyle)tblPart.GetFldValue<int>("YmdStyle", i);
                part.FixText = tblPart.GetFldValue<string>("FixText", i);
                part.NumLen = tblPart.GetFldValue<int>("NumLen", i);
                id.AddPart(part);
            }
        }
        else
        {
            // With several main rows LocateInSubTable gives the comma-separated part row indexes
            // linked to main row index, for example "3,4,5"; an empty string means this standard
            // has no parts and none are added.
            string indexList = LocateInSubTable("ES_IdPart", index);
            if (indexList != "")
            {
                string[] idxs = indexList.Split(',');
                int idx = 0;
                for (int i = 0; i < idxs.Length; i++)
                {
                    idx = int.Parse(idxs[i]);
                    part = new CESType_IdPart();
                    part.PartId = tblPart.GetFldValue<int>("PartId", idx);
                    part.PartType = (CESEnum_IdPartType)tblPart.GetFldValue<int>("PartType", idx);
                    part.SysVar = (CESEnum_IdSysVar)tblPart.GetFldValue<int>("SysVar", idx);
                    part.YmdStyle = (CESEnum_YmdStyle)tblPart.GetFldValue<int>("YmdStyle", idx);
                    part.FixText = tblPart.GetFldValue<string>("FixText", idx);
                    part.NumLen = tblPart.GetFldValue<int>("NumLen", idx);
                    id.AddPart(part);
                }
            }
        }
        return id;
    }
    /// <summary>
    /// Reads one ES_IdRec row by index; ImportData uses it to compare each stored counter with the
    /// imported ones.
    /// </summary>
    private CESType_IdRec _GetBO_IdRec(int index)
    {
        BOTable tblRec=SubTable("ES_IdRec");
        return new CESType_IdRec()
        {
            StdId = tblRec.GetFldValue<int>("StdId", index),
            Prefix = tblRec.GetFldValue<string>("Prefix", index),
            MaxNum = tblRec.GetFldValue<int>("MaxNum", index),
            GenDate = tblRec.GetFldValue<DateTime>("GenDate", index)
        };
    }
    /// <summary>
    /// Replaces x.m_lRecs with only the ES_IdRec rows whose StdId equals x.Id, because GetAll loads
    /// counters for several standards in a single query.
    /// </summary>
    private void _GetBO_IdRec(ref ESStdAutoId x)
    {
        BOTable tblRec = SubTable("ES_IdRec");
        x.m_lRecs = new List<CESType_IdRec>();
        for (int i = 0; i < tblRec.RecordNum; i++)
        {
            if (tblRec.GetFldValue<int>("StdId", i) == x.Id)
            {
                CESType_IdRec rec = new CESType_IdRec();
                rec.StdId = tblRec.GetFldValue<int>("StdId", i);
                rec.Prefix = tblRec.GetFldValue<string>("Prefix", i);
                rec.MaxNum = tblRec.GetFldValue<int>("MaxNum", i);
                rec.GenDate = tblRec.GetFldValue<DateTime>("GenDate", i);
                x.m_lRecs.Add(rec);
            }
        }
    }
    /// <summary>
    /// Same for ES_IdUsed into x.m_lUsed; every column that _NewId writes for an issued identifier
    /// is read back here.
    /// </summary>
    private void _GetBO_IdUsed(ref ESStdAutoId x)
    {
        BOTable tblUsed = SubTable("ES_IdUsed");
        x.m_lUsed = new List<CESType_IdUsed>();
        for (int i = 0; i < tblUsed.RecordNum; i++)
        {
            if (tblUsed.GetFldValue<int>("StdId", i) == x.Id)
            {
                CESType_IdUsed rec = new CESType_IdUsed();
                rec.TheId = tblUsed.GetFldValue<string>("TheId", i);
                rec.StdId = tblUsed.GetFldValue<int>("StdId", i);
                rec.SesId = tblUsed.GetFldValue<string>("SesId", i);
                rec.RcId = tblUsed.GetFldValue<string>("RcId", i);
                rec.WiId = tblUsed.GetFldValue<string>("WiId", i);
                rec.State = tblUsed.GetFldValue<int>("State", i);
                rec.Prefix_1 = tblUsed.GetFldValue<string>("Prefix_1", i);
                rec.Ymd = tblUsed.GetFldValue<DateTime>("Ymd", i);
                rec.Yy = tblUsed.GetFldValue<int>("Yy", i);
                rec.Mm = tblUsed.GetFldValue<int>("Mm", i);
                rec.Dd = tblUsed.GetFldValue<int>("Dd", i);
                rec.Prefix = tblUsed.GetFldValue<string>("Prefix", i);
                x.m_lUsed.Add(rec);
            }
        }
    }

    /// <summary>
    /// Clears every table value and writes x into row 0 of the main and rule tables and rows 0 to
    /// PartNum - 1 of the part table; Add, Update and CheckUnique call it right before the base
    /// operation, so earlier contents never leak into a save.
    /// </summary>
    private void _SetBO(ESStdAutoId x)
    {
        ClearValues();
        int index = 0;
        // Both the current and the original key are passed; Id_0 and Name_0 come from _GetBO for
        // loaded objects.
        MainTable.SetFldValue("StdId", x.Id, x.Id_0, index);
        MainTable.SetFldValue("StdName", x.Name, x.Name_0, index);
        // StdType is fixed at 2 for every standard handled here and takes part in the alternate
        // key.
        MainTable.SetFldValue("StdType", 2, 2, index);
        // UpdTime receives a database function specification as plainText rather than a DateTime,
        // so the value is produced by the database when the row is written.
        MainTable.SetFldValue("UpdTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), index, false, null, Enum_FldValueState.plainText, true, false, true);
        MainTable.SetFldValue("OtherCanUpd", x.OtherCanUpd ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("ClassId", x.ClassId, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreUId", x.CreUid, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreUName", x.CreUName, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdUId", x.UpdUid, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdUName", x.UpdUName, index, false, null, Enum_FldValueState.normal, true, false, true);

        BOTable tbl = SubTable("ES_IdRule");
        tbl.SetFldValue("StdId", x.Id, x.Id_0, index);
        tbl.SetFldValue("Pattern", x.Pattern, index, false, null, Enum_FldValueState.normal, true, false, true);
        tbl.SetFldValue("Sample", x.Sample, index, false, null, Enum_FldValueState.normal, true, false, true);
        tbl.SetFldValue("ReUse", x.Reuse, index, false, null, Enum_FldValueState.normal, true, false, true);
        tbl.SetFldValue("GenAtSave", x.GenAtSave ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);

        tbl = SubTable("ES_IdPart");
        CESType_IdPart part;
        for (int i = 0; i < x.PartNum; i++)
        {
            part = x.GetPart(i);
            // PartId is rewritten as position plus one and No as the position, so after a save the
            // first part has PartId 1 and No 0; SetPartText_ looks parts up by this PartId.
            tbl.SetFldValue("PartId", (int)(i + 1), i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("StdId", x.Id, x.Id_0, i);
            tbl.SetFldValue("No", i, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("PartType", part.PartType, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("SysVar", part.SysVar, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("YmdStyle", part.YmdStyle, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("FixText", part.FixText, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("NumLen", part.NumLen, i, false, null, Enum_FldValueState.normal, true, false, true);
        }
    }
    /// <summary>
    /// Replaces all ES_IdRec values with the counters in id.IdRecs, one row each, ready for InitMax
    /// to save through UpdateSubTable.
    /// </summary>
    private void _SetBO_IdRec(ESStdAutoId id)
    {
        BOTable tbl = SubTable("ES_IdRec");
        tbl.ClearValues();
        CESType_IdRec rec;
        for (int i = 0; i < id.IdRecs.Count; i++)
        {
            rec = id.IdRecs[i];
            tbl.SetFldValue("StdId", rec.StdId, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("Prefix", rec.Prefix, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("MaxNum", rec.MaxNum, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("GenDate", rec.GenDate, i, false, null, Enum_FldValueState.normal, true, false, true);
        }
    }
    /// <summary>
    /// Replaces all ES_IdUsed values with id.m_lUsed, which must be non-null; InitMax saves them
    /// only when reuse is enabled.
    /// </summary>
    private void _SetBO_IdUsed(ESStdAutoId id)
    {
        BOTable tbl = SubTable("ES_IdUsed");
        tbl.ClearValues();
        CESType_IdUsed rec;
        for (int i = 0; i < id.m_lUsed.Count; i++)
        {
            rec = id.m_lUsed[i];
            tbl.SetFldValue("TheId", rec.TheId, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("StdId", rec.StdId, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("SesId", rec.SesId, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("RcId", rec.RcId, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("WiId", rec.WiId, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("State", rec.State, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("Prefix", rec.Prefix, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("Prefix_1", rec.Prefix_1, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("Ymd", rec.Ymd, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("Yy", rec.Yy, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("Mm", rec.Mm, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("Dd", rec.Dd, i, false, null, Enum_FldValueState.normal, true, false, true);
        }
    }
    /// <summary>
    /// Writes one counter into row index without clearing the table, so ImportData can fill rows 0,
    /// 1, 2 and so on in a loop before one insert.
    /// </summary>
    private void _SetBO_IdRec(CESType_IdRec x, int index = 0)
    {
        BOTable tbl = SubTable("ES_IdRec");

        tbl.SetFldValue("StdId", x.StdId, index, false, null, Enum_FldValueState.normal, true, false, true);
        tbl.SetFldValue("Prefix", x.Prefix, index, false, null, Enum_FldValueState.normal, true, false, true);
        tbl.SetFldValue("MaxNum", x.MaxNum, index, false, null, Enum_FldValueState.normal, true, false, true);
        tbl.SetFldValue("GenDate", x.GenDate, index, false, null, Enum_FldValueState.normal, true, false, true);
    }

    /// <summary>
    /// Standard used by _NewId; NewId and SetPartText_ reload or replace it, and it stays between
    /// calls, so repeated requests for one standard skip the database lookup.
    /// </summary>
    private ESStdAutoId m_oIdObj = new ESStdAutoId();

    public ESStdAutoIdRepo()
    {
        // Builds the table layout as soon as the object exists, before any connection or query
        // uses it.
        Init_();
    }

    /// <summary>
    /// Returns the example identifier from x.GetSample_, or an empty string after recording the
    /// error when anything throws.
    /// </summary>
    public string GetSample(ref ESStdAutoId x)
    {
        try
        {
            CESType_SysVar sysVar = new CESType_SysVar();
            // System variables are queried only when the pattern uses at least one of them;
            // otherwise GetSample_ receives a freshly created, unfilled CESType_SysVar.
            if (x.SysVarNum > 0)
            {
                DBHelper.GetSysVar(ref sysVar, m_oDba, m_oConnState, m_oConnState.loginInfo.sesId);
            }
            return x.GetSample_(sysVar);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return "";
        }
    }
    /// <summary>
    /// Takes a new StdId from the system id sequence before mapping, so x.Id has already changed
    /// even if the save then fails.
    /// </summary>
    public bool Add(ref ESStdAutoId x)
    {
        try
        {
            x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId);
            // RefreshDesigner_ runs before _SetBO so anything it changes on x is part of what gets
            // written.
            x.RefreshDesigner_(m_oConnState);
            _SetBO(x);

            bool ret = Add(true, "");
            if (ret)
            {
                // AfterSave_ runs only when the base save reported success.
                x.AfterSave_();
            }
            return ret;
        }
        catch(Exception ex)
        {
            SetErr("Error in StdAutoId.Add: "+ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Same path as Add except that x keeps its id; the stored rows are found through the keys
    /// _SetBO writes.
    /// </summary>
    public bool Update(ref ESStdAutoId x)
    {
        try
        {
            x.RefreshDesigner_(m_oConnState);
            _SetBO(x);

            bool ret = Update(true, "");
            if (ret)
            {
                x.AfterSave_();
            }
            return ret;
        }
        catch (Exception ex)
        {
            SetErr("Error in StdAutoId.Update: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// With dba supplied the delete joins that accessor's transaction; only StdId is set, and the
    /// keys declared as cascade in Init_ take the rule, parts, counters, issued and recycled rows
    /// with the main row.
    /// </summary>
    public bool Delete(int id, IDBAccessor dba= null)
    {
        try
        {
            if(dba!=null)
                JoinTrans(dba);
            ClearValues();
            MainTable.SetFldValue("StdId", id, id, 0);
            return Delete(false, true, true);
        }
        catch(Exception ex)
        {
            SetErr("Error in StdAutoId.Delete: " + ex.Message);
            return false;
        }
    }
	
	public ESStdAutoId GetOne(int id)
    {
        // Clearing values and filters first keeps a previous lookup's filter from narrowing this
        // one; a failed query returns null with the base error, and no match sets error 1505.
        ClearValuesAndFilter();
        MainTable.SetFilter("StdId", id);
        if (!GetOne())
            return null;
        if (MainTable.RecordNum == 0)
        {
            SetErr(1505);
            return null;
        }
        // The default index 0 is the only row here, so _GetBO takes every loaded part row.
        return _GetBO();
    }
    /// <summary>
    /// Same lookup by StdName; NewId and FromXml_ use this overload.
    /// </summary>
    public ESStdAutoId GetOne(string name)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("StdName", name);
        if (!GetOne())
            return null;
        if (MainTable.RecordNum == 0)
        {
            SetErr(1505);
            return null;
        }
        return _GetBO();
    }

    /// <summary>
    /// Returns the subscriber server number to put in front of new identifiers, or an empty string
    /// when no setting exists, sync is off, or this database is not a subscriber.
    /// </summary>
    private string GetSyncSubServerNoPrex()
    {
        // When no setting exists the field stays null, so the settings repository is queried again
        // on every call.
        if (m_oSyncSetting == null)
        {
            ESSyncSettingRepo syncRepo = new ESSyncSettingRepo();
            syncRepo.Connect(st, "ESSystem");
            m_oSyncSetting = syncRepo.GetOne(dba.db);
        }
        if (m_oSyncSetting == null)    //非分布系统
            return "";

        if (m_oSyncSetting.UseSync && m_oSyncSetting.SyncRole == CESEnum_SyncRole.Subscriber)  //系统是异步同步且是被订阅库
            return m_oSyncSetting.SubServerNo;
        return "";
    }
    /// <summary>
    /// Lists the recycled identifiers of x that no record has reserved, joined by commas such as
    /// "A001,A005"; an empty string comes back both when there are none and on a query error, which
    /// is recorded.
    /// </summary>
    public string GetFreeIds(ref ESStdAutoId x)
    {
        BOTable tblDel = SubTable("ES_IdDel");
        tblDel.ClearValuesAndFilter();
        tblDel.SetFilter("StdId", x.Id);
        tblDel.SetFilter("RcId", "");
        if (!tblDel.GetList(false, "TheId", "theId"))
        {
            SetErr(tblDel.ErrInfo);
            return "";
        }
        if (tblDel.RecordNum == 0)
            return "";

        string resList = tblDel.GetFldText("TheId", 0);
        for (int i = 1; i < tblDel.RecordNum; i++)
            resList += "," + tblDel.GetFldText("TheId", i);
        return resList;
    }
    /// <summary>
    /// Reloads the standard only when the cached one is missing or has another name; error 1512 is
    /// thrown when the name is not found, and n identifiers are requested for record rcId.
    /// </summary>
    public string NewId(string idName, string sesId,string rcId,string wiId="",int n=1,int userId=0)
    {
        if (m_oIdObj == null || m_oIdObj.Name != idName)
        {
            m_oIdObj = GetOne(idName);
        }
        if (m_oIdObj == null)
            ThrowError(1512);

        return _NewId(sesId, rcId, wiId, n, userId);
    }
    /// <summary>
    /// Makes the caller's object the cached standard, so later NewId(string) calls with the same
    /// name reuse it without reading the database.
    /// </summary>
    public string NewId(ESStdAutoId x, string sesId, string rcId, string wiId, int n=1, int userId = 0)
    {
        m_oIdObj = x;
        return _NewId(sesId, rcId, wiId, n, userId);
    }

    /// <summary>
    /// Copies the cached user information into m_sysVar; a missing key throws KeyNotFoundException
    /// and a value of the wrong type throws InvalidCastException. CurrentDate goes through
    /// Convert.ToDateTime, while CurrentTime must already be a boxed DateTime; the two display
    /// names are set to empty strings.
    /// </summary>
    private void SysUserInfo2SysVar(Dictionary<string,object> sysUserInfo,ref CESType_SysVar m_sysVar)
    {
        m_sysVar.UserId = (int)sysUserInfo[RulePubFunc.cst_SysVar_userId];
        m_sysVar.UserLogin = (string)sysUserInfo[RulePubFunc.cst_SysVar_userLogin];
        m_sysVar.UserName = (string)sysUserInfo[RulePubFunc.cst_SysVar_userName];
        m_sysVar.UserDispName = (string)sysUserInfo[RulePubFunc.cst_SysVar_userDisp];
        m_sysVar.DeptNo = (string)sysUserInfo[RulePubFunc.cst_SysVar_userDeptId];
        m_sysVar.DeptName= (string)sysUserInfo[RulePubFunc.cst_SysVar_userDept];
        m_sysVar.DeptDispName = "";
        m_sysVar.DeptFullName = (string)sysUserInfo[RulePubFunc.cst_SysVar_userDeptFullName];
        m_sysVar.CurrentDate = Convert.ToDateTime(sysUserInfo[RulePubFunc.cst_SysVar_currentDate]);
        m_sysVar.CurrentTime = (DateTime)sysUserInfo[RulePubFunc.cst_SysVar_currentDateTime];
        m_sysVar.OrgNo = (string)sysUserInfo[RulePubFunc.cst_SysVar_userOrgNo];
        m_sysVar.OrgName = (string)sysUserInfo[RulePubFunc.cst_SysVar_userOrg];
        m_sysVar.OrgDispName = "";
        m_sysVar.OrgFullName = (string)sysUserInfo[RulePubFunc.cst_SysVar_userOrgFullName];
    }
    /// <summary>
    /// Returns up to n identifiers joined by tab. Recycled ones come first when reuse is on and the
    /// rest are new numbers; all of them are written to ES_IdUsed with state 1 in one transaction.
    /// Inside that transaction an ESCustomedException is recorded and an empty string returned,
    /// while errors from the system variable lookup, the reuse pick and _GenerateNewId happen
    /// before the try block and reach the caller.
    /// </summary>
    private string _NewId(string sesId, string rcId, string wiId =  "", int n = 1, int userId = 0)
    {
        //由于查询系统变量是非常费时的，故在有系统变量时避免重复查询
        if (m_hSysUserInfoByName != null)
        {
            SysUserInfo2SysVar(m_hSysUserInfoByName, ref m_sysVar);
        }
        else if (!DBHelper.GetSysVar(ref m_sysVar, m_oDba, m_oConnState, sesId,userId))
        {
            ThrowError(1511);
        }

        string idString1 = "";

        if (m_oIdObj.Reuse != CESEnum_IdReuse.none)        //如果单号可重复使用,先找一部分可重复使用的单号(之前已生成但因数据消失而可重复使用的单号)填充
        {
            int curN = 0;
            // curN receives how many recycled identifiers were found, so with n = 5 and 2 found
            // only 3 new numbers are generated below.
            if(n>0)
                idString1 = _SelectFreeIds(rcId,n, ref curN,userId);
            n = n - curN;
        }

        string[] theArr=null;
        string idString2 = "";
        if (n > 0)  //制造新的号码
            idString2 = _GenerateNewId(m_oIdObj, n);
        string ids = idString2;
        // f_mergeSet combines the recycled list into ids with tab as separator, so ids holds
        // everything this call returns.
        Pubfunc.f_mergeSet(idString1, ref ids, '\t');

        bool inSameTrans = false;
        try
        {
            BeginTrans(ref inSameTrans);
            BOTable tblUsed = null;
            if (!string.IsNullOrEmpty(idString1))
            {           //1、先看返回的正式号是否有回收号，如果有，则将回收号删除，并连同之前已查出要返回的回收号，在USED表中存储
                        //    因为只要这些号在返回的字符串中，不管事先释放时的标志，都可以当正式号使用了
                BOTable tblDel = SubTable("ES_IdDel");
                tblDel.ClearFilter();
                tblDel.SetFilter("StdId", m_oIdObj.Id);
                tblDel.SetFilterIn("TheId", idString1, false, '\t');
                if (!tblDel.Delete(true))
                    ThrowError(tblDel.ErrInfo);

                // Other ES_IdDel rows that _SelectFreeIds stamped with this rcId but did not hand
                // out get an empty RcId again, so the next request can take them.
                tblDel.ClearFilter();
                tblDel.SetFilter("StdId", m_oIdObj.Id);
                tblDel.SetFilter("RcId", rcId);
                tblDel.SetFldValue("RcId","");
                if (!tblDel.UpdateByFilter("RcId"))
                    ThrowError(tblDel.ErrInfo);
            }

            if (!string.IsNullOrEmpty(ids))       //将返回的单号的保存状态保留在ESIdUsed表中
            {
                tblUsed = SubTable("ES_IdUsed");
                tblUsed.ClearValues();
                theArr = ids.Split('\t');

                // Both prefixes are computed once from m_sysVar, so every row of this batch shares
                // them and the same current date.
                string prefix=m_oIdObj.GetPrefix_(m_sysVar);
                string prefix_1 = m_oIdObj.GetPrefix_(m_sysVar,true);
                for (int i = 0; i < theArr.Length; i++)
                {
                    tblUsed.SetFldValue("StdId", m_oIdObj.Id, i);
                    tblUsed.SetFldValue("TheId", theArr[i], i);
                    tblUsed.SetFldValue("Prefix", prefix, i);
                    tblUsed.SetFldValue("Prefix_1", prefix_1, i);
                    tblUsed.SetFldValue("State", 1, i);          //1未使用，2，已使用;3,删除后已回收
                    tblUsed.SetFldValue("SesId", sesId, i);
                    tblUsed.SetFldValue("RcId", rcId, i);
                    tblUsed.SetFldValue("WiId", wiId, i);
                    tblUsed.SetFldValue("Ymd", m_sysVar.CurrentDate, i);
                    tblUsed.SetFldValue("Yy", m_sysVar.CurrentDate.Year, i);
                    tblUsed.SetFldValue("Mm", m_sysVar.CurrentDate.Month, i);
                    tblUsed.SetFldValue("Dd", m_sysVar.CurrentDate.Day, i);
                }

                // All rows go in through a single Add2DB call inside the transaction, so either
                // the whole batch is recorded or the error aborts it.
                if (!tblUsed.Add2DB(-1, "", false, -1, false, true))
                    ThrowError(tblUsed.ErrInfo);
            }

            // A failed commit gives an empty string even though numbers were already generated.
            if (!CommitTrans(ref inSameTrans))
                return "";

            return ids;
        }
        catch (ESCustomedException cEx)
        {
            SetErr(cEx);
            return "";
        }
        finally
        {
            EndTrans(inSameTrans);
        }
    }

    //注意：生成跨事务的单据时（如本单需要在编辑态读取新单号，另一事务写它，另一事务可以立即拿到该单号，所以读取单号
    //后会立即执行Insert到ES_IdUsed表的操作
    private string _GenerateNewId(ESStdAutoId x, int n)
    {
        // Counting is per prefix: the procedure receives the standard id, this prefix and how many
        // numbers are needed.
        string prefix = x.GetPrefix_(m_sysVar,false);
        string strSql= "ES_p_AutoIdNum ?,?,?";
        // The call syntax differs by database type: bare parameters for SQL Server, parentheses
        // for Oracle, an escape block for ODBC, and call for HANA and openGauss.
        if (dba.DBMSType == DBMSTypes.Oracle)
            strSql = "ES_p_AutoIdNum (?,?,?)";
        else if (dba.DBMSType == DBMSTypes.ODBC)
            strSql = "{call ES_p_AutoIdNum (?,?,?)}";
        else if (dba.DBMSType == DBMSTypes.HANA || dba.DBMSType == DBMSTypes.OpenGauss)
            strSql = "call ES_p_AutoIdNum (?,?,?)";
        cESParams p1 = new cESParams();
        DBHelper.SetCol(ref p1, "stdId", x.Id, ESDataTypes.Int);
        DBHelper.SetCol(ref p1, "prefix", prefix, ESDataTypes.NVarchar);
        DBHelper.SetCol(ref p1, "n", n, ESDataTypes.Int);
        // The first column of the first row is taken as the number last issued before this batch;
        // an empty result throws error 1563 with the standard's name.
        IESRecordset rs1=m_oDba.ExecQuery(strSql,p1);
        if (rs1.eof)
        {
            ThrowError(1563, x.Name);
        }
        // Worked case: maxNum 41 and n 3 give GetNum_(42), GetNum_(43) and GetNum_(44), each
        // preceded by the sync prefix and the prefix and followed by the tail, joined by tabs.
        int maxNum=rs1.get_fieldsInt(0);
        string ids="";
        string tail = x.GetTail_();
        int maxNumAllowed = x.MaxNumAllowed;
        string dbPrex = "";
        // Only when CheckNeedSync reports a distributed setup is the subscriber server number
        // added in front of each identifier.
        if (DBHelper.CheckNeedSync(dba))  //分布式
        {
            dbPrex = GetSyncSubServerNoPrex();
        }
        for (int i = 1; i <= n; i++)
        {
            // Any number above MaxNumAllowed throws error 1565 for the whole call: with
            // MaxNumAllowed 999 and maxNum 998, n = 2 fails on 1000 and no identifiers are
            // returned.
            if((maxNum+i)>maxNumAllowed)
                ThrowError(1565, x.Name,x.NumLen.ToString());
            if (i > 1)
                ids += "\t";
            ids += dbPrex + prefix + x.GetNum_(maxNum + i) + tail;
        }
        return ids;
    }

    /// <summary>
    /// Looks for ES_IdUsed rows in state 3 for this standard, prefix, record and current session,
    /// narrowed by the reuse period, and returns their TheId values joined by tab; m receives the
    /// count and is 0 when nothing matches.
    /// </summary>
    private string _SelectFreeOrderIds(string rcId, int n, ref int m,int userId=0)
    {
        string prefix = m_oIdObj.GetPrefix_(m_sysVar,false);
        BOTable tblUsed = SubTable("ES_IdUsed");
        tblUsed.SetFilter("StdId", m_oIdObj.Id);
        tblUsed.SetFilter("Prefix", prefix);
        tblUsed.SetFilter("RcId",rcId);
        tblUsed.SetFilter("State",3);
        tblUsed.SetFilter("SesId", m_oConnState.loginInfo.sesId);
        // The period filters compare against the current date in m_sysVar, so _NewId must have
        // filled it first.
        switch (m_oIdObj.Reuse)
        {
            case CESEnum_IdReuse.daily:
                tblUsed.SetFilter("Yy",m_sysVar.CurrentDate.Year);
                tblUsed.SetFilter("Mm", m_sysVar.CurrentDate.Month);
                tblUsed.SetFilter("Dd", m_sysVar.CurrentDate.Day);
                break;
            case CESEnum_IdReuse.monthly:
                tblUsed.SetFilter("Yy", m_sysVar.CurrentDate.Year);
                tblUsed.SetFilter("Mm", m_sysVar.CurrentDate.Month);
                break;
            case CESEnum_IdReuse.yearly:
                tblUsed.SetFilter("Yy",m_sysVar.CurrentDate.Year);
                break;
        }
        if (!tblUsed.GetList(false, "TheId", "", false, n))
        {
            ThrowError(tblUsed.ErrInfo);
        }
        m = tblUsed.RecordNum;
        if (m == 0)
            return "";

        string ids = "";
        for (int i = 0; i < m; i++)
        {
            if (i > 0)
                ids += "\t";
            ids += tblUsed.GetFldText("TheId", i);
            tblUsed.SetFldValue("State", 2, 0);
        }

        if (!tblUsed.Update2DB(-1, "", "State"))
        {
            ThrowError(tblUsed.ErrInfo);
        }
        return ids;
    }

    /// <summary>
    /// Picks up to n recycled identifiers for rcId in two steps: every free matching ES_IdDel row
    /// is first stamped with rcId, then the rows carrying rcId are read back. _NewId later deletes
    /// the returned ones and clears rcId from the rest. m receives the number found, which may be
    /// below n.
    /// </summary>
    private string _SelectFreeIds(string rcId, int n, ref int m,int userId)
    {
        string prefix = m_oIdObj.GetPrefix_(m_sysVar,false);
        BOTable tblDel = SubTable("ES_IdDel");
        // The stamping runs through an accessor made by DBHelper.CreateDba rather than m_oDba; the
        // table is joined back to m_oDba before returning.
        IDBAccessor dbaLocal = DBHelper.CreateDba(m_oConnState, "");
        tblDel.Connect(dbaLocal);
        tblDel.SetFilter("StdId", m_oIdObj.Id);
        tblDel.SetFilter("Prefix", prefix);
        tblDel.SetFilter("RcId", "");
        // Reuse period: daily matches Yy, Mm and Dd of the current date, monthly Yy and Mm, yearly
        // only Yy; any other non-none value adds no date filter, and the Yy, Mm and Dd compared
        // are those _NewId stored when the identifier was first issued.
        switch (m_oIdObj.Reuse)
        {
            case CESEnum_IdReuse.daily:
                tblDel.SetFilter("Yy", m_sysVar.CurrentDate.Year);
                tblDel.SetFilter("Mm", m_sysVar.CurrentDate.Month);
                tblDel.SetFilter("Dd", m_sysVar.CurrentDate.Day);
                break;
            case CESEnum_IdReuse.monthly:
                tblDel.SetFilter("Yy", m_sysVar.CurrentDate.Year);
                tblDel.SetFilter("Mm", m_sysVar.CurrentDate.Month);
                break;
            case CESEnum_IdReuse.yearly:
                tblDel.SetFilter("Yy", m_sysVar.CurrentDate.Year);
                break;
        }
        // A row already stamped by another record has a non-empty RcId and so fails the empty RcId
        // filter, which keeps two requests from taking the same recycled identifier.
        tblDel.SetFldValue("RcId", rcId);
        if (!tblDel.UpdateByFilter("RcId"))
        {
            ThrowError(tblDel.ErrInfo);
        }
        tblDel.SetFilter("RcId", rcId);
        if (!tblDel.GetList(false, "TheId", "", false, n, true))
        {
            ThrowError(tblDel.ErrInfo);
        }
        m = tblDel.RecordNum;
        string ids = "";
        if (m > 0)
        {
            ids = tblDel.LinkFldValue("TheId", "", "\t");
        }
        // Rejoining m_oDba lets the delete and update in _NewId run inside that accessor's
        // transaction.
        tblDel.JoinTrans(m_oDba);
        return ids;
    }

    /// <param name="theId">要删除的单号,多个以splitChar分隔</param>
    public bool DelFreeId(string theId, int stdId, char splitChar = ',')
    {
        if (string.IsNullOrEmpty(theId))   //不用删除
            return true;
        bool inSameTrans = false;
        try
        {
            BeginTrans(ref inSameTrans);

            string itemList = "";
            string[] ids = theId.Split(splitChar);
            cESParams p = new cESParams();
            string fldParaId = "";
            for (int i = 0; i < ids.Length; i++)
            {
                // Each identifier gets its own parameter, so "A1,A2" with stdId 7 becomes stdId=7
                // and (theId=<theId0> or theId=<theId1>) before MakeSql adapts the placeholders to
                // the database type.
                fldParaId = $"<theId{i}>";
                Pubfunc.f_appItemToList($"theId={fldParaId}", ref itemList," or ");
                DBHelper.SetCol(ref p, fldParaId, ids[i], ESDataTypes.NVarchar);
            }
            string strFilter = "";
            strFilter = string.Format("stdId={0} and ({1})",stdId,itemList);
            strFilter = SqlHelper.MakeSql(strFilter, p, dba.DBMSType);
            string strSql = "delete from ES_IdDel where "+strFilter;
            dba.ExecSql(ref strSql, p);
            string msg = GetErrMsg(1537, theId);
            // The log text is capped at 2000 characters however many identifiers were listed.
            if (msg.Length > 2000)
                msg = msg.Substring(0, 2000);
            LogAction(1536, msg, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            return CommitTrans(ref inSameTrans);
        }
        catch (Exception ex)
        {
            SetErr(1550, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(inSameTrans);
        }
    }
    /// <summary>
    /// 把制定的已借出单号(rcId,ESIdUsed)当已释放
    /// </summary>
    /// <param name="rcId">记录或申请单Id，多个以逗号分隔</param>
    public bool FreeOrdered(string rcId = "", string wiIds = "",string sesIds="",IDBAccessor dba = null)
    {
        // Only one selector is applied, checked in the order wiIds, rcId, sesIds; with all three
        // empty nothing runs and false is returned. A supplied dba makes the work join that
        // accessor's transaction.
        bool ret = false;
        if (dba != null)
            JoinTrans(dba);
        if (wiIds != "")
        {
            ret = _FreeOrdered_ByIds("WiId", wiIds);
            return ret;
        }
        if (rcId != "")
        {
            ret = _FreeOrdered_ByRc(rcId);
            return ret;
        }
        if (sesIds != "")
        {
            ret = _FreeOrdered_ByIds("SesId", sesIds);
            return ret;
        }
        return ret;
    }
    /// <summary>
    /// Frees state-1 ES_IdUsed rows whose fldName value is in the comma list, in batches so that
    /// one IN filter never holds more than 2001 values.
    /// </summary>
    private bool _FreeOrdered_ByIds(string fldName,string Ids)
    {
        BOTable tblUsed = SubTable("ES_IdUsed");
        string[] fldValues = Ids.Split(',');
        int n = -1;
        for (int i = 0; i < fldValues.Length; i++)
        {
            // Trace: n runs 0 to 2000 over the first 2001 values; the 2002nd value wraps n to 0,
            // which flushes the batch built so far through _FreeOrdered and starts a new IN filter
            // with that value.
            n++;
            if (n > 2000)
                n = 0;

            if (n == 0)
            {
                if (i > 0 && !_FreeOrdered())
                {
                    SetErr(tblUsed.ErrInfo);
                    return false;
                }
                tblUsed.ClearFilter();
                tblUsed.SetFilter("State", 1);
                tblUsed.SetFilter(fldName, fldValues[i], "in");
            }
            else
            {
                tblUsed.AddValue2Filter(fldName, fldValues[i]);
            }

        }
        bool ret = true;
        // n stays -1 only when the loop never ran; otherwise the last batch is flushed here.
        if (n > -1)
            ret = _FreeOrdered();

        return ret;
    }
    private bool _FreeOrdered_ByRc(string rcId)
    {
        // rcId is matched as a single value against RcId.
        BOTable tblUsed = SubTable("ES_IdUsed");

        tblUsed.ClearFilter();
        tblUsed.SetFilter("State", 1);
        tblUsed.SetFilter("RcId", rcId);
        return _FreeOrdered();
    }

    private bool _FreeOrdered()
    {
        // Turns the filter currently set on ES_IdUsed into a WHERE clause, so callers must set
        // that filter first; the same parameter set serves every statement because each reuses the
        // same WHERE text.
        cESParams p = new cESParams();
        BOTable tblUsed = SubTable("ES_IdUsed");
        string whereSql = tblUsed.GetWherePartByFilter(ref p);  //无论是否Sqlserver，此时p中的参数名均已经为"?"
        // The not-exists test keeps a StdId and TheId pair from appearing twice in ES_IdDel when
        // the identifier was already recycled.
        string whereSql2 = "not exists (select 1 from ES_IdDel where ES_IdDel.TheId = ES_IdUsed.TheId and ES_IdDel.StdId = ES_IdUsed.StdId)";
        string strSql="";
        bool inSameTrans = false;
        try
        {
            // Exceptions are not caught here; EndTrans still runs and the caller receives the
            // exception.
            BeginTrans(ref inSameTrans);

            strSql = "insert into ES_IdDel(StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd) ";
            strSql += " select StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd from ES_IdUsed";
            strSql += " where " + whereSql + " and " + whereSql2;
            m_oDba.ExecSql(ref strSql, p);

            // The copy into ES_IdDel must come before this delete, or the identifiers would be
            // dropped instead of recycled.
            strSql = "delete from ES_IdUsed where " + whereSql;
            m_oDba.ExecSql(ref strSql, p);

            strSql = "update ES_IdUsed set state=2 where state=3 and " + whereSql;
            m_oDba.ExecSql(ref strSql, p);

            return CommitTrans(ref inSameTrans);
        }
        finally
        {
            EndTrans(inSameTrans);
        }
    }
    /// <summary>
    /// Recycles state-2 rows for a record and/or work item ids: they are copied to ES_IdDel unless
    /// already there, then deleted from ES_IdUsed, all on the supplied dba without a transaction
    /// opened here. Both selectors empty throws error 1515, which the catch turns into a false
    /// result with error 1553.
    /// </summary>
    public bool FreeUsed_(IDBAccessor dba,string rcId = "", string wiIds = "")
    {
        try
        {
            if (string.IsNullOrEmpty(rcId) && string.IsNullOrEmpty(wiIds))
            {
                ThrowError(1515);
            }
            string filter = "";
            cESParams p = new cESParams();
            string fldParaId = "";
            // The filter always starts at State=2; rcId adds RcId=<rcId> and wiIds add WiId in
            // (...) with one parameter per id, so giving both requires a row to match both.
            filter = string.Format("State={0}", 2);
            if (!string.IsNullOrEmpty(rcId))
            {
                DBHelper.SetCol(ref p, "<rcId>", rcId, ESDataTypes.NVarchar);
                filter += " and RcId=<rcId>";
            }
            if (!string.IsNullOrEmpty(wiIds))
            {
                string strWid = "";
                string[] wArr = wiIds.Split(',');
                for (int i = 0; i < wArr.Length; i++)
                {
                    fldParaId= $"<wiId{i}>";
                    Pubfunc.f_appItemToList(fldParaId, ref strWid);
                    DBHelper.SetCol(ref p, fldParaId, wArr[i], ESDataTypes.NVarchar);
                }
                filter += string.Format(" and WiId in ({0})",strWid);
            }
            filter = SqlHelper.MakeSql(filter, p, dba.DBMSType);

            string strSql = "";
            strSql = $@"insert into ES_IdDel(stdId,theId,prefix,prefix_1,Ymd,Yy,Mm,Dd) select StdId,theId,prefix,prefix_1,ymd,yy,mm,dd from ES_IdUsed where { filter}
                     and not exists (select 1 from ES_IdDel where ES_IdDel.theId = ES_IdUsed.theId and ES_IdDel.StdId = ES_IdUsed.StdId)";
            dba.ExecSql(ref strSql, p);

            strSql = $"delete from ES_IdUsed where {filter}";
            dba.ExecSql(ref strSql, p);
            return true;
        }
        catch (Exception ex)
        {
            SetErr(1553, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Moves state-1 rows to state 2 for the listed records and/or work items in one update; with
    /// both lists given a row must match both, and both empty throws error 1515, recorded as a
    /// false result.
    /// </summary>
    public bool MarkUsed(string rcIds, string wiIds)
    {
         bool inSameTrans = false;
        try
        {
            if (string.IsNullOrEmpty(rcIds) && string.IsNullOrEmpty(wiIds))
            {
                ThrowError(1515);
            }
            BeginTrans(ref inSameTrans);
            string strSql = $"update ES_IdUsed set state=2 where state=1";
            cESParams p = new cESParams();
            string fldParaId = "";
            if (!string.IsNullOrEmpty(rcIds))
            {
                string strRc = "";
                string[] rArr = rcIds.Split(',');
                for (int i = 0; i < rArr.Length; i++)
                {
                    fldParaId = $"<rcId{i}>";
                    Pubfunc.f_appItemToList(fldParaId, ref strRc);
                    DBHelper.SetCol(ref p, fldParaId, rArr[i], ESDataTypes.NVarchar);
                }
                strSql += string.Format(" and RcId in ({0})", strRc);
            }
            if (!string.IsNullOrEmpty(wiIds))
            {
                string strWid = "";
                string[] wArr = wiIds.Split(',');
                for (int i = 0; i < wArr.Length; i++)
                {
                    fldParaId = $"<wiId{i}>";
                    Pubfunc.f_appItemToList(fldParaId, ref strWid);
                    DBHelper.SetCol(ref p, fldParaId, wArr[i], ESDataTypes.NVarchar);
                }
                strSql += string.Format(" and WiId in ({0})", strWid);
            }
            strSql = SqlHelper.MakeSql(strSql, p, m_oDba.DBMSType);
            m_oDba.ExecSql(ref strSql, p);

            return CommitTrans(ref inSameTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in StdAutoId.MarkUsed: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(inSameTrans);
        }
    }

    /// <summary>
    /// Sets each listed prefix's counter to startNo - 1, so the next number _GenerateNewId produces
    /// for that prefix is startNo; startNo 0 or below is refused with error 1519 before any
    /// transaction starts.
    /// </summary>
    public bool ResetStartNo(ESStdAutoId x, string preFixList, int startNo)
    {
        if (startNo <= 0)
        {
            SetErr(1519);
            return false;
        }
        string[] preFixes = preFixList.Split(',');
        string prefix = "";
        bool inSameTrans = false;
        try
        {
            BeginTrans(ref inSameTrans);

            BOTable tbl = SubTable("ES_IdRec");
            tbl.ClearValues();

            for (int i = 0; i < preFixes.Length; i++)
            {
                prefix = preFixes[i];
                tbl.SetFldValue("StdId", x.Id, x.Id, i);
                tbl.SetFldValue("Prefix", prefix, prefix, i);
                // Example: startNo 100 stores MaxNum 99, and the next identifier then uses
                // GetNum_(100).
                tbl.SetFldValue("MaxNum", startNo - 1, i, false, null, Enum_FldValueState.normal, true, false, true);
            }

            if (!tbl.Update2DB(-1, "", "MaxNum"))
            {
                SetErr(tbl.ErrInfo);
                RollbackTrans();
                return false;
            }

            //释放相应回收号
            tbl = SubTable("ES_IdDel");
            tbl.ClearFilter();
            tbl.SetFilter("StdId", x.Id);
            // Recycled identifiers of each prefix that compare above prefix + GetNum_(startNo - 1)
            // + tail are deleted because new numbering will produce them again; the comparison is
            // on text, which follows numeric order only while the number parts have the same
            // width.
            string startNoStr = x.GetNum_(startNo - 1);
            string tail = x.GetTail_();
            for (int i = 0; i < preFixes.Length; i++)
            {
                prefix = preFixes[i];
                tbl.SetFilter("Prefix", prefix);
                tbl.SetFilter("TheId", prefix + startNoStr + tail,">");
                if (!tbl.Delete(true))
                {
                    SetErr(tbl.ErrInfo);
                    RollbackTrans();
                    return false;
                }
            }

            return CommitTrans(ref inSameTrans);
        }
        finally
        {
            EndTrans(inSameTrans);
        }
    }
    /// <summary>
    /// Returns the counters of x as XML such as &lt;maxIds&gt;&lt;maxId prefix="A" maxNum="12"
    /// /&gt;&lt;/maxIds&gt;, or an empty string on query error; root is never added to doc, yet
    /// OuterXml still serialises it with its children.
    /// </summary>
    public string GetMaxNumbers(ref ESStdAutoId x)
    {
        BOTable tblRec = SubTable("ES_IdRec");
        tblRec.ClearValuesAndFilter();
        tblRec.SetFilter("StdId", x.Id);
        if (!tblRec.GetList(false, "Prefix,MaxNum", "Prefix"))
        {
            SetErr(tblRec.ErrInfo);
            return "";
        }

        XmlDocument doc = new XmlDocument();
        XmlElement root = doc.CreateElement("maxIds");
        XmlElement nd;
        for (int i = 0; i < tblRec.RecordNum; i++)
        {
            nd = doc.CreateElement("maxId");
            nd.SetAttribute("prefix", tblRec.GetFldText("Prefix", i));
            nd.SetAttribute("maxNum", tblRec.GetFldText("MaxNum", i));
            root.AppendChild(nd);
        }
        return root.OuterXml;
    }

    /// <summary>
    /// Maps x with _SetBO, replacing whatever the tables held, then lets MainTable check the
    /// StdName and StdType alternate key; on a clash msg carries the error description.
    /// </summary>
    public bool CheckUnique(ESStdAutoId x,ref string msg)
    {
        _SetBO(x);
        msg = "";
        if (!MainTable.CheckUnique())
        {
            msg = MainTable.ErrInfo.ErrDescription;
            return false;
        }
        return true;
    }

    /// <summary>
    /// True once any counter row exists for stdId, which means numbers have been generated; a
    /// failed query throws ESProgException instead of returning false.
    /// </summary>
    public bool CheckBeenUsed(int stdId)
    {
        BOTable tblRc=SubTable("ES_IdRec");
        tblRc.ClearFilter();
        tblRc.SetFilter("StdId", stdId);
        if (!tblRc.GetOne())
        {
            throw new ESProgException(tblRc.ErrDescription);
        }
        return tblRc.RecordNum>0;
    }

    /// <summary>
    /// Saves the counters and issued identifiers held in x, such as those GetMaxNumFromFldValue
    /// builds, through UpdateSubTable; only StdId is set on the main table so the sub tables link
    /// to it.
    /// </summary>
    public bool InitMax(ref ESStdAutoId x)
    {
        bool inSameTrans = false;
        try
        {
            MainTable.ClearValues();
            MainTable.SetFldValue("StdId", x.Id, x.Id_0, 0);
            _SetBO_IdRec(x);
            _SetBO_IdUsed(x);
            BeginTrans(ref inSameTrans);
            string subName = "ES_IdRec";
            if (!UpdateSubTable(subName))
                return false;
            // Issued identifiers are stored only when the standard allows reuse.
            if (x.Reuse != CESEnum_IdReuse.none)
            {
                subName = "ES_IdUsed";
                if (!UpdateSubTable(subName))
                    return false;
            }
            return CommitTrans(ref inSameTrans);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(inSameTrans);
        }
    }

	#region _初始化功能

	//获取各前缀的最大号和已占用号
	public bool GetMaxNumFromFldValue(ref ESStdAutoId x, int rtfId, int stdId)
	{
		// Scans the values stored in runtime table rtfId, splits each into prefix, number and
		// tail, then fills x.m_lUsed and raises x.IdRecs from them; both lists must be non-null on
		// entry.
		try
		{
			ESRtTableRepo tableRepo = new ESRtTableRepo();
			tableRepo.Connect(m_oConnState);
			BOTable tbl = tableRepo.GetRtTable(0, rtfId);
			if (tbl == null)
			{
				SetErr(tableRepo.ErrInfo);
				return false;
			}
			string listFlds = tbl.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
			if (!tbl.GetList(false, "", listFlds))
			{
				SetErr(tbl.ErrInfo);
				return false;
			}

			string thdId = "";
			// preLen is the length of the tail, the text after the number.
			int preLen = x.GetTail_().Length;
			string prefix="";
            int num=0;
            CESType_IdRec rec = null;
            CESType_IdUsed used = null;
			Dictionary<string, int> hPrefixMax = new Dictionary<string, int>();
            for (int i = 0; i < tbl.RecordNum; i++)
			{
                thdId = tbl.GetFldText(listFlds, i);
				// Worked case with NumLen 4 and an empty tail: "AB0017" is long enough, prefix
				// becomes "AB" and "0017" parses to 17. Values shorter than NumLen plus the tail,
				// or whose number part does not parse, are skipped.
				if (thdId.Length >= x.NumLen + preLen)
				{
                    prefix= thdId.Substring(0, thdId.Length-x.NumLen- preLen);
                    if (int.TryParse(thdId.Substring(prefix.Length, x.NumLen), out num))
					{
						// 填写最大单号
						if (hPrefixMax.ContainsKey(prefix))
						{
							if (num > hPrefixMax[prefix])
							{
								hPrefixMax[prefix] = num;
							}
						}
						else
						{
							hPrefixMax.Add(prefix, num);
						}

						// 填写已占用单号
						if (x.m_lUsed.Find(o => o.StdId == stdId && o.TheId == thdId) == null)
						{
							used = new CESType_IdUsed();
							used.StdId = x.Id;
							used.TheId = thdId;
							used.State = 2;
							used.Prefix = prefix;
							used.Ymd = DateTime.Now;
							used.Yy = used.Ymd.Year;
							used.Mm = used.Ymd.Month;
							used.Dd = used.Ymd.Day;
							x.m_lUsed.Add(used);
						}

					}
				}
			}

			// A prefix without a counter gets a new one; an existing counter is only raised, never
			// lowered, so stored 30 and found 25 leaves 30.
			foreach (var key in hPrefixMax.Keys)
			{
				rec = x.IdRecs.FirstOrDefault(o => o.StdId == stdId && o.Prefix == key);
				if (rec == null)
				{
					rec = new CESType_IdRec();
					rec.StdId = x.Id;
					rec.Prefix = key;
					rec.MaxNum = hPrefixMax[key];
					rec.MaxNumTxt = x.GetNum_(rec.MaxNum);
					rec.NextNumTxt = x.GetNum_(rec.MaxNum + 1);
					rec.GenDate = DateTime.Now;
					x.IdRecs.Add(rec);
				}
				else if (rec.MaxNum < hPrefixMax[key])
				{
					rec.MaxNum = hPrefixMax[key];
					rec.MaxNumTxt = x.GetNum_(rec.MaxNum);
					rec.NextNumTxt = x.GetNum_(rec.MaxNum + 1);
					rec.GenDate = DateTime.Now;
				}

			} // end foreach keys

			return true;
		}
		catch (Exception ex)
		{
			SetErr("Error in AutoId.GetMaxNumFromFldValue: " + ex.Message);
			return false;
		}
	}
	#endregion

	public ESStdAutoIds GetList(int designerId = 0, int classId = 0)
	{
		// Returns standards keyed by name, or null on a failed query; classId filters Path with
		// like.
		ESStdAutoIds ids = new ESStdAutoIds();
		ClearValuesAndFilter();
		if (classId != 0)
		{
			MainTable.SetFilter("Path",classId,"like");
		}

		// designerId 0 returns every standard; otherwise two queries run, first standards others
		// may edit, then OtherCanUpd 0 ones created by designerId, the second passing true as its
		// fourth argument before the loop turns each row left in MainTable into an object.
		if (designerId==0)
		{
			if (!MainTable.GetList())
			{
				SetErr(MainTable.ErrInfo);
				return null;
			}
		}
		else
		{
			MainTable.SetFilter("OtherCanUpd", 1);
			if (!MainTable.GetList())
			{
				SetErr(MainTable.ErrInfo);
				return null;
			}

			MainTable.SetFilter("OtherCanUpd", 0);
            MainTable.SetFilter("CreUId", designerId);
            if (!MainTable.GetList(false, "", "",true))
			{
				SetErr(MainTable.ErrInfo);
				return null;
			}
		}

		ESStdAutoId f = null;
		for (int i = 0; i < MainTable.RecordNum; i++)
		{
			f = _GetBO(i);
			ids.Add(f.Name, f);
		}
		return ids;
	}

	public ESStdAutoIds GetAll(string stdIds,bool withrec=false)
	{
		// Loads the comma-separated stdIds in one query and returns them keyed by name and id;
		// empty input or a failed query gives null.
		if (string.IsNullOrEmpty(stdIds))
			return null;
		ClearValuesAndFilter();
		MainTable.SetFilterIn("StdId", stdIds);
		string subQuery = "";
		if (withrec)
		{
			// withrec also loads counters and issued identifiers with the sub tables
			// SubTablesToGet_ names, and _GetBO_IdRec and _GetBO_IdUsed then hand each object only
			// its own rows.
			subQuery = "ES_IdRec,ES_IdUsed";
            Pubfunc.f_appItemToList(SubTablesToGet_(), ref subQuery);
		}
		
		if (!GetList(true, false, "", false, "", subQuery))
		{
			return null;
		}

		ESStdAutoIds ids = new ESStdAutoIds();
		ESStdAutoId x = null;
		for (int i = 0; i < MainTable.RecordNum; i++)
		{
			x = _GetBO(i);
            if (withrec)
            {
                _GetBO_IdRec(ref x);
                _GetBO_IdUsed(ref x);
            }
			ids.Add(x.Name, x, x.Id);
		}
		return ids;
	}

    /// <summary>
    /// True when theId is recorded as used, state 2, for this record and standard; a failed query
    /// throws.
    /// </summary>
    internal bool CheckIdUsedInDB_(string rcId, int stdId, string theId)
    {
        BOTable tbl = SubTable("ES_IdUsed");
        tbl.ClearValuesAndFilter();
        tbl.SetFilter("TheId", theId);
        tbl.SetFilter("StdId", stdId);
        tbl.SetFilter("RcId", rcId);
        tbl.SetFilter("State", 2);
        if (!tbl.GetList())
        {
            ThrowError(tbl.ErrInfo);
        }
        return tbl.RecordNum > 0;
    }
    /// <summary>
    /// Replaces FixText of the part whose PartId equals i on the cached standard only; nothing is
    /// saved, but later NewId calls that reuse the cache see the changed part. No matching PartId
    /// leaves everything unchanged.
    /// </summary>
    internal void SetPartText_(int stdId, string v, int i)
    {
        if (m_oIdObj == null || m_oIdObj.Id != stdId)
            m_oIdObj = GetOne(stdId);
        if (m_oIdObj == null)
            ThrowError(1512);
        foreach (var part in m_oIdObj.Parts)
        {
            if (part.PartId == i)
            {
                part.FixText = v;
                return;
            }
        }
    }

    /// <summary>
    /// Releases tab-separated identifiers: state-1 rows, issued but never used, are copied to
    /// ES_IdDel and deleted, and state-2 rows become state 3 tagged with the current session, the
    /// state _SelectFreeOrderIds looks for.
    /// </summary>
    internal bool FreeIds_(int stdId, string ids)
    {
        if (string.IsNullOrEmpty(ids))
            return true;

        string[] theIds = ids.Split('\t');
        string filter = "";
        cESParams p = new cESParams();
        string fldParaId = "";
        for (int i = 0; i < theIds.Length; i++)
        {
            fldParaId = $"<theId{i}>";
            Pubfunc.f_appItemToList(fldParaId, ref filter);
            DBHelper.SetCol(ref p, fldParaId, theIds[i], ESDataTypes.NVarchar);
        }
        filter = $"TheId in ({filter})";
        filter = SqlHelper.MakeSql(filter, p, m_oDba.DBMSType);
        // p is cleared after MakeSql, so the statements below run without parameters and use the
        // filter text MakeSql returned.
        p.Clear();

        string strSql = "";
        bool inSameTrans = false;
        try
        {
            BeginTrans(ref inSameTrans);

            strSql = "insert into ES_IdDel(StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd) select StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd from ES_IdUsed where {0} and State=1 and not exists(select 1 from ES_IdDel where TheId=ES_IdUsed.TheId and StdId=ES_IdUsed.StdId)";
            strSql = string.Format(strSql, filter);
            m_oDba.ExecSql(ref strSql, p);

            strSql = "delete from ES_IdUsed where {0} and State=1";
            strSql = string.Format(strSql, filter);
            m_oDba.ExecSql(ref strSql, p);

            // This update runs after the delete, so only state-2 rows are left for it to match.
            strSql = "update ES_IdUsed set state=3,sesId='{0}' where {1} and state=2";
            strSql = string.Format(strSql, m_oConnState.loginInfo.sesId, filter);
            m_oDba.ExecSql(ref strSql, p);

            return CommitTrans(ref inSameTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdAutoIdRepo.FreeIds_: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(inSameTrans);
        }
    }

    /// <summary>
    /// Imports a standard from XML unless one named stdName already exists, in which case its id is
    /// returned and genAtSave keeps the caller's value; node needs a StdVals child whose elements
    /// each describe one part.
    /// </summary>
    internal int FromXml_(XmlElement node, string stdName, ref bool genAtSave)
    {
        ESStdAutoId stdId = GetOne(stdName);
        if (stdId != null)
        {
            return stdId.Id;
        }
        stdId = new ESStdAutoId();
        stdId.Name = Pubfunc.getNodeAttr(node, "Name", "");
        stdId.OtherCanUpd = Pubfunc.getNodeAttr(node, "otherCanDesign", 0) == 1;
        stdId.Pattern = Pubfunc.getNodeAttr(node, "Pattern", "");
        stdId.Reuse = (CESEnum_IdReuse)Pubfunc.getNodeAttr(node, "Reuse", 0);
        stdId.Sample = Pubfunc.getNodeAttr(node, "Sample", "");
        stdId.GenAtSave = Pubfunc.getNodeAttr(node, "GenAtSave", 0) == 1;
        stdId.ClassFullName = Pubfunc.getNodeAttr(node, "classFullName", "");
        // When a class path is given, Import returns the class id stored on the new standard.
        if (!string.IsNullOrEmpty(stdId.ClassFullName))
        {
            ESStdClassRepo stdClassRepo = new ESStdClassRepo();
            stdClassRepo.Connect(m_oConnState);
            stdId.ClassId = stdClassRepo.Import(stdId.ClassFullName, CESEnum_StdType.stdAutoId);
        }

        XmlElement xstd = (XmlElement)node.SelectSingleNode("StdVals");
        CESType_IdPart idPart = null;
        foreach (XmlElement e in xstd.ChildNodes)
        {
            idPart = new CESType_IdPart();
            idPart.PartType = (CESEnum_IdPartType)Pubfunc.getNodeAttr(e, "partType", 0);
            idPart.PartId = Pubfunc.getNodeAttr(e, "partId", 0);
            // Val means something different per part type: fixed text, a system variable code, a
            // date style or the number length; other part types keep only their type and PartId.
            switch (idPart.PartType)
            {
                case CESEnum_IdPartType.FixText:
                    idPart.FixText = Pubfunc.getNodeAttr(e, "Val", "");
                    break;
                case CESEnum_IdPartType.sysVar:
                    idPart.SysVar = (CESEnum_IdSysVar)Pubfunc.getNodeAttr(e, "Val", 0);
                    break;
                case CESEnum_IdPartType.dateVar:
                    idPart.YmdStyle = (CESEnum_YmdStyle)Pubfunc.getNodeAttr(e, "Val", 0);
                    break;
                case CESEnum_IdPartType.Num:
                    idPart.NumLen = Pubfunc.getNodeAttr(e, "Val", 0);
                    break;
            }
            stdId.Parts.Add(idPart);
        }
        // Add assigns the new StdId; a failed save becomes an exception carrying the recorded
        // error.
        if (!Add(ref stdId))
            ThrowError(ErrInfo);
        genAtSave = stdId.GenAtSave;
        return stdId.Id;
    }

    /// <summary>
    /// Removes all counters, recycled and issued identifiers of the comma-separated standards in
    /// one transaction, so the standards keep their definition but lose their numbering history.
    /// </summary>
    public bool ResetAutoId(string ids)
    {
        bool inSameTrans = false;
        try
        {
            BeginTrans(ref inSameTrans);

            //ES_IdRec
            BOTable tbl;
            tbl = SubTable("ES_IdRec");
            tbl.ClearFilter();
            tbl.SetFilterIn("StdId", ids);
            if (!tbl.Delete(true))
            {
                SetErr(tbl.ErrInfo);
                return false;
            }

            //ES_IdDel
            tbl = SubTable("ES_IdDel");
            tbl.ClearFilter();
            tbl.SetFilterIn("StdId", ids);
            if (!tbl.Delete(true))
            {
                SetErr(tbl.ErrInfo);
                return false;
            }

            //ES_IdUsed
            tbl = SubTable("ES_IdUsed");
            tbl.ClearFilter();
            tbl.SetFilterIn("StdId", ids);
            if (!tbl.Delete(true))
            {
                SetErr(tbl.ErrInfo);
                return false;
            }

            return CommitTrans(ref inSameTrans);
        }
        finally
        {
            EndTrans(inSameTrans);
        }
    }
    /// <summary>
    /// Returns counter rows with StdName for the comma-separated stdIds, or null after recording an
    /// error; empty input becomes "0" so the IN list is never empty, and each id is passed as its
    /// own parameter.
    /// </summary>
    public IESRecordset GetIdRecRecords(string stdIds)
    {
        try
        {
            if (string.IsNullOrEmpty(stdIds))
                stdIds = "0";
            string[] arr = stdIds.Split(',');
            cESParams p = new cESParams();
            string inList = "";
            string fldParaId = "";
            for (int i = 0; i < arr.Length; i++)
            {
                fldParaId = $"<stdId{i}>";
                Pubfunc.f_appItemToList(fldParaId, ref inList);
                DBHelper.SetCol(ref p, fldParaId, arr[i], ESDataTypes.NVarchar);
            }
            stdIds = inList;
            string tblFlds = SubTable("ES_IdRec").FldNames(EnumFldPrefix.tableName, false, false, false, false, "", false, false, false, false, false, true);
            tblFlds += ",ES_FillStd.StdName";
            string strSql = @" select {0} from ES_IdRec join ES_FillStd on ES_IdRec.StdId = ES_FillStd.StdId 
                                 where ES_FillStd.StdId in ({1}) ";
            strSql = string.Format(strSql, tblFlds, stdIds);
            strSql = SqlHelper.MakeSql(strSql, p, dba.DBMSType);
            IESRecordset rs = dba.ExecQuery(strSql, p);
            if (dba.errNumber != 0)
            {
                ThrowError(dba.errDescription);
            }
            return rs;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
    }
    /// <summary>
    /// Maps StdName to StdId for the listed names; when a name appears on several rows the first
    /// one wins, and the filter stays set on MainTable.
    /// </summary>
    private Dictionary<string, int> GetAutoIds(string stdNames)
    {
        MainTable.SetFilterIn("StdName", stdNames);
        MainTable.GetList(true, "StdId,StdName");
        Dictionary<string, int> hash = new Dictionary<string, int>();
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            if (!hash.ContainsKey(MainTable.GetFldValue<string>("StdName",i)))
                hash.Add(MainTable.GetFldValue<string>("StdName",i), MainTable.GetFldValue<int>("StdId",i));
        }
        return hash;
    }

    /// <summary>
    /// Imports counters from sheet data: shNames and datas are parallel arrays, and only sheets
    /// named ES_IdRec are read, each as a two-dimensional object array.
    /// </summary>
    public bool ImportData(string[] shNames, object[] datas, string stdNames)
    {
        bool inSameTrans = false;
        try
        {
            BeginTrans(ref inSameTrans);
            ClearValuesAndFilter();
            object[,] cc = null;
            int count;
            int fldCount = -1;
            BOTable tbl = null;
            string stdIds = "";
            CESType_IdRec itemRc;
            Dictionary<string, int> hAutoIds = GetAutoIds(stdNames);
            foreach (var item in hAutoIds)
            {
                int v = item.Value;
                Pubfunc.f_appItemToList(v.ToString(), ref stdIds);
            }
            List<CESType_IdRec> lRec = new List<CESType_IdRec>();
            string colName = "";
            for (int i = 0; i < shNames.Length; i++)
            {
                if (shNames[i] == "ES_IdRec")
                {
                    cc = (object[,])datas[i];
                    count = cc.GetLength(0);
                    fldCount = cc.GetLength(1);
                    for (int j = 2; j < count; j++)              //j=2排除标题行
                    {
                        itemRc = new CESType_IdRec();
                        // Column 0 is never read; row 1 holds the column names, matched without
                        // case, and a StdName not among stdNames throws KeyNotFoundException,
                        // which is recorded as a false result.
                        for (int k = 1; k < fldCount; k++)
                        {
                            colName = cc[1, k].ToString();
                            if (colName.ToLower() == "stdname")
                                itemRc.StdId = hAutoIds[cc[j, k].ToString()];
                            else if (colName.ToLower() == "prefix")
                                itemRc.Prefix = cc[j, k].ToString();
                            else if (colName.ToLower() == "maxnum")
                                itemRc.MaxNum = int.Parse(cc[j, k].ToString());
                            else if(colName.ToLower()=="gendate")
                                itemRc.GenDate = (DateTime)cc[j, k];
                        }
                        lRec.Add(itemRc);
                    }
                }
            }
            tbl = SubTable("ES_IdRec");
            tbl.SetFilterIn("StdId", stdIds);
            if(!tbl.GetList())
                ThrowError(tbl.ErrInfo);

            // Stored counters are raised to larger imported values and never lowered; each matched
            // import row is removed, walking backwards so RemoveAt keeps the remaining indexes
            // valid. Example: stored A 50 with imported A 40 and B 10 keeps A at 50 and leaves
            // only B to insert.
            for(int i=0;i<tbl.RecordNum;i++)
            {
                itemRc = _GetBO_IdRec(i);
                for (int j = lRec.Count - 1; j >= 0; j--)
                {
                    if (itemRc.StdId == lRec[j].StdId && itemRc.Prefix == lRec[j].Prefix)
                    {
                        if (itemRc.MaxNum < lRec[j].MaxNum)
                        {
                            tbl.SetFldValue("MaxNum", lRec[j].MaxNum, i);
                        }
                        lRec.RemoveAt(j);
                    }
                }
            }
            // Rows are matched on StdId and Prefix and only MaxNum is written.
            if (!tbl.Update2DB(-1, "StdId,Prefix", "MaxNum"))
            {
                return false;
            }
            // Whatever remains in lRec has no stored counter and is inserted as new rows.
            tbl.ClearValuesAndFilter();
            for (int i = 0; i < lRec.Count; i++)
            {
                _SetBO_IdRec(lRec[i], i);
            }
            if (!tbl.Add2DB(-1, "", true, -1, false, true))
                ThrowError(tbl.ErrInfo);

            return CommitTrans(ref inSameTrans);
        }
        catch (Exception ex)
        {

            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(inSameTrans);
        }
    }
    /// <summary>
    /// 批量释放成功提交表中内容
    /// </summary>
    public void FreeUsed_(List<ESRtField> flds, string rcId, bool IsWi)
    {
        // For each field, identifiers issued to record rcId under that field's standard that no
        // longer appear in the business table column are recycled, copied to ES_IdDel and deleted
        // from ES_IdUsed whatever their state. Everything runs in one m_oDba transaction that is
        // rolled back, with the exception rethrown, on any failure.
        string sql = "";
        cESParams p = new cESParams();
        DBHelper.SetCol(ref p, "<rcId>", rcId, ESDataTypes.NVarchar);
        m_oDba.BeginTrans();
        try
        {
        string name = "";
        for (int i = 0; i < flds.Count; i++)
        {
            // The table is DtRefName when set, otherwise DtName bracketed for the database type.
            name = flds[i].DtRefName == "" ? SqlHelper.AddSquareBrackets(flds[i].DtName, dba.DBMSType) : flds[i].DtRefName;
            if (IsWi)
            {
                // With IsWi the check runs against the table named DtName plus _wi instead.
                string wiName = SqlHelper.AddSquareBrackets(flds[i].DtName + "_wi", dba.DBMSType);
                sql = $@" insert into ES_IdDel(StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd)
                     select StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd from ES_IdUsed where ES_IdUsed.StdId = {flds[i].StdId} and ES_IdUsed.RcId = <rcId> and not exists(
                        select 1 from {wiName} where {wiName}.{flds[i].RealName} = ES_IdUsed.TheId and {wiName}.ExcelServerRcId = ES_IdUsed.RcId) ";
                sql = SqlHelper.MakeSql(sql, p, dba.DBMSType);
                m_oDba.ExecSql(ref sql, p);

                sql = $@"delete from ES_IdUsed where ES_IdUsed.StdId = {flds[i].StdId} and ES_IdUsed.RcId = <rcId> and not exists(select 1 from {wiName} where {wiName}.{flds[i].RealName} 
                            = ES_IdUsed.TheId and {wiName}.ExcelServerRcId = ES_IdUsed.RcId)";
                sql = SqlHelper.MakeSql(sql, p, dba.DBMSType);
                m_oDba.ExecSql(ref sql, p);
            }
            else
            {
                sql = $@" insert into ES_IdDel(StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd)
                     select StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd from ES_IdUsed where ES_IdUsed.StdId = {flds[i].StdId} and ES_IdUsed.RcId = <rcId> and not exists(
                        select 1 from {name} where {name}.{flds[i].RealName} = ES_IdUsed.TheId and {name}.ExcelServerRcId = ES_IdUsed.RcId) ";
                sql = SqlHelper.MakeSql(sql, p, dba.DBMSType);
                m_oDba.ExecSql(ref sql, p);

                sql = $@"delete from ES_IdUsed where ES_IdUsed.StdId = {flds[i].StdId} and ES_IdUsed.RcId = <rcId> and not exists(select 1 from {name} where {name}.{flds[i].RealName}
                            = ES_IdUsed.TheId and {name}.ExcelServerRcId = ES_IdUsed.RcId)";
                sql = SqlHelper.MakeSql(sql, p, dba.DBMSType);
                m_oDba.ExecSql(ref sql, p);
            }

        }
        m_oDba.CommitTrans();
        }
        catch
        {
            m_oDba.RollbackTrans();
            throw;
        }
    }
}
