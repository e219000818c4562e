/*
 * Maps business-object rows and their permission rows between database tables and cBO objects.
 * Init_ registers a main table (ES_BO) and the ES_Acl, ES_AclDept, ES_DesignAcl and ES_v_BOAclUser
 * sub tables with their fields and ObjId links. On the read path, a filter is set and GetList or
 * GetOne fills the buffers; _GetBO0 then copies one main row into a cBO, and _GetBO_Acl and
 * _GetBO_DesignAcl scan the sub-table rows whose ObjId matches. On the write path, _SetBO0 assigns
 * missing ids, clears the buffers and rebuilds the main row plus appended sub rows, which UpdAcl
 * saves in a transaction; CopyAuth copies one user's or role's entries to others. All the methods
 * share the base class's table buffers and filters, so every public method starts by clearing them
 * and calls must not interleave on one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CLDBCommon;

/// <summary>
/// Table buffers, filters, transaction helpers, m_oDba and m_oConnState all come from BOSet; this
/// class only describes the layout and converts between rows and cBO, cBOAci and cBODesignAci
/// objects.
/// </summary>
public class cBORepo : BOSet
{
    /// <summary>
    /// The base constructor runs first, then Init_ registers the table layout, so every instance
    /// can query or save as soon as it is built.
    /// </summary>
    public cBORepo() : base()
    {
        Init_();
    }

    /// <summary>
    /// Declares the schema in the order the other methods rely on: main table fields first, then
    /// the unique pairs, then each sub table followed by its AddFk link to the main ObjId.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_BO", "ES_v_BO", "", "", "", "");
        // The trailing true passed here is also passed for AuthId in ES_Acl, for AuthId and DeptId
        // in ES_AclDept, and for UserId and ObjId in ES_DesignAcl; these are the columns the
        // setters fill to tell rows apart.
        AddFldInMain("ObjId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        // Every field in this class that takes a display name gets the same
        // GetDisplayName(ES_HomeInfo_Id) value.
        AddFldInMain("ClassId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        // String fields here are sized at 50; longer ObjName, ObjNo or user names are passed to
        // the table as they are.
        AddFldInMain("ObjName", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("ObjType", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("OpType", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
		AddFldInMain("ObjNo", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("CreUId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CreUName", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("CreTime", ESDataTypes.DateTimeEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UpdUId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UpdUName", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("UpdTime", ESDataTypes.DateTimeEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("BoOrdNum", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        // LogoImgData is not handled as a plain value: _GetBO0 reads it with GetFldSource and
        // _SetBO0 writes an empty value with x.LogoPath as the extra last argument.
        AddFldInMain("LogoImgData", ESDataTypes.ImageEnt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "LogoImgData");
        // Fields with true in the eighth position are read-only here: none of the setters in this
        // class writes them, while _GetBO0, the ACL readers and the sort strings in GetAll and
        // GetAllForDesigner read them.
        AddFldInMain("ClassName", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FullName", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Level", ESDataTypes.IntEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdNum", ESDataTypes.IntEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdPath", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);
        // GetAll and GetAllForDesigner filter Path with a like pattern that needs the class id
        // surrounded by dots somewhere inside it.
        AddFldInMain("Path", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("RtId", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IfCheckOut", ESDataTypes.IntEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("TmpOrdNum", ESDataTypes.IntEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("CheckoutByName", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);

        //set some columns to unique
        MainTable.AddAk("ObjType,ObjName");
        // ObjNo is never left empty on save: _SetBO0 writes ObjId there when x.No is empty, so the
        // (ObjType, ObjNo) pair stays filled for new objects.
        MainTable.AddAk("ObjType,ObjNo");

        // ES_Acl is saved with add_upd and holds many rows per object; each row is one cBOAci,
        // keyed by AuthId.
        AddSubTable("ES_Acl", "ES_v_Acl", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_Acl", "AuthId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_Acl", "ObjId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "AuthBy", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "UserId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "RoleId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "DeptScope", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        // DeptIds holds a comma-joined id list of up to 1000 characters; the setters also split it
        // into one ES_AclDept row per id.
        AddFldInSub("ES_Acl", "DeptIds", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 1000);
        AddFldInSub("ES_Acl", "R", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "Export", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "ExportList", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "C", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "U", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "D", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "ReadScope", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "PartInProc", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "FillBySub", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "FillBySuper", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "SelfUpd", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "Prt", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "SaveLocal", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "FillFlds", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 4000);
        AddFldInSub("ES_Acl", "HiddenFlds", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 4000);
        AddFldInSub("ES_Acl", "ByFlds", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_Acl", "ExpDesc", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "ExpSpec", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "ExpDts", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 1000);
        AddFldInSub("ES_Acl", "ExpJoinCond", ESDataTypes.StringEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 4000);
        AddFldInSub("ES_Acl", "Lock", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "Unlock", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "InitData", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "DeleteDetails", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "InitPic", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "CreateWord", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "CanWatchWfProc", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "RelaDoc", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "batchUpd", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "UpdTime", ESDataTypes.DateTimeEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Acl", "RoleName", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_Acl", "UserName", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_Acl", "AccState", ESDataTypes.IntEnt, "", "", 0, false, CESEnum_SysId.none, true);

        // Links ES_Acl.ObjId to the main ObjId with cascade as the first delete action and none as
        // the second.
        AddFk("ES_Acl", "ObjId", "ObjId", Enum_DelAction.cascade, Enum_DelAction.none);

        // ES_AclDept holds one row per department for an ES_Acl entry; _GetBO_Acl joins these rows
        // back to their entry by AuthId, and ObjId ties them to the object.
        AddSubTable("ES_AclDept", "ES_v_AclDept", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_AclDept", "AuthId", ESDataTypes.IntEnt, "", "", 0, true);
        AddFldInSub("ES_AclDept", "DeptId", ESDataTypes.IntEnt, "", "", 0, true);
        AddFldInSub("ES_AclDept", "ObjId", ESDataTypes.IntEnt, "");
        AddFldInSub("ES_AclDept", "UpdTime", ESDataTypes.DateTimeEnt, "");
        AddFldInSub("ES_AclDept", "DeptName", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);

        AddFk("ES_AclDept", "ObjId", "ObjId", Enum_DelAction.cascade, Enum_DelAction.none);

        // ES_DesignAcl holds one row per designer and object; UserId carries the designer id
        // (cBODesignAci.DesignerId).
        AddSubTable("ES_DesignAcl", "ES_v_DesignAcl", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_DesignAcl", "UserId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_DesignAcl", "ObjId", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_DesignAcl", "Dgn", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_DesignAcl", "Qry", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_DesignAcl", "Rewrite", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_DesignAcl", "Map", ESDataTypes.IntEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_DesignAcl", "UserName", ESDataTypes.StringEnt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_DesignAcl", "UpdTime", ESDataTypes.DateTimeEnt, GetDisplayName(BOSet.Enum_DispName.ES_HomeInfo_Id));

        AddFk("ES_DesignAcl", "ObjId", "ObjId", Enum_DelAction.cascade, Enum_DelAction.none);

        // ES_v_BOAclUser is registered without a second name and is not saved (false, none);
        // GetAll only uses it to filter objects by UserId, so only four columns are declared.
        AddSubTable("ES_v_BOAclUser", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_BOAclUser", "ObjId", ESDataTypes.IntEnt);
        AddFldInSub("ES_v_BOAclUser", "UserId", ESDataTypes.IntEnt);
        AddFldInSub("ES_v_BOAclUser", "D", ESDataTypes.IntEnt);
        AddFldInSub("ES_v_BOAclUser", "CreateWord", ESDataTypes.IntEnt);
        AddFk("ES_v_BOAclUser", "ObjId", "ObjId", Enum_DelAction.none, Enum_DelAction.none);
    }
    //properties : ScenarioId,ListId,PageId,RangeId,FuncId,LinkType 
    protected void _Init_MbTables(string fatherName, string pks, string fks)
    {
        AddSubTable("ES_MbFunc", "", "", "", true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MbFunc", "FuncId", ESDataTypes.IntEnt, "", "", 0, true);
        AddFldInSub("ES_MbFunc", "LinkType", ESDataTypes.IntEnt);
        AddFldInSub("ES_MbFunc", "LinkId", ESDataTypes.StringEnt, "", "", 20);
        AddFldInSub("ES_MbFunc", "FuncName", ESDataTypes.StringEnt, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", true);
        AddFldInSub("ES_MbFunc", "ListId", ESDataTypes.IntEnt);
        AddFldInSub("ES_MbFunc", "UpdTime", ESDataTypes.DateTimeEnt);
        AddFldInSub("ES_MbFunc", "Enable", ESDataTypes.IntEnt);

        // The six-argument AddFk takes parent table, child table, parent columns and child
        // columns; only this first link uses the key lists the caller passes in.
        AddFk(fatherName, "ES_MbFunc", pks, fks, Enum_DelAction.cascade, Enum_DelAction.none);


        AddSubTable("ES_MbList", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MbList", "ListId", ESDataTypes.IntEnt, "", "", 0, true);
        AddFldInSub("ES_MbList", "ApplyTo", ESDataTypes.IntEnt);
        AddFldInSub("ES_MbList", "UpdTime", ESDataTypes.DateTimeEnt);


        // Every link below uses cascade as the first action and none as the second, like the ACL
        // links in Init_.
        AddFk("ES_MbFunc", "ES_MbList", "ListId", "ListId", Enum_DelAction.cascade, Enum_DelAction.none);


        AddSubTable("ES_MbListItem", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MbListItem", "ListItemId", ESDataTypes.IntEnt, "", "", 0, true);
        AddFldInSub("ES_MbListItem", "ListId", ESDataTypes.IntEnt);
        AddFldInSub("ES_MbListItem", "UpdTime", ESDataTypes.DateTimeEnt);

        AddFk("ES_MbList", "ES_MbListItem", "ListId", "ListId", Enum_DelAction.cascade, Enum_DelAction.none);


        AddSubTable("ES_MbScenario", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MbScenario", "ScenarioId", ESDataTypes.IntEnt, "", "", 0, true);
        AddFldInSub("ES_MbScenario", "FuncId", ESDataTypes.IntEnt);
        AddFldInSub("ES_MbScenario", "UpdTime", ESDataTypes.DateTimeEnt);

        AddFk("ES_MbFunc", "ES_MbScenario", "FuncId", "FuncId", Enum_DelAction.cascade, Enum_DelAction.none);

        AddSubTable("ES_MbPage", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MbPage", "PageId", ESDataTypes.IntEnt, "", "", 0, true);
        AddFldInSub("ES_MbPage", "ScenarioId", ESDataTypes.IntEnt);
        AddFldInSub("ES_MbPage", "PageTitile", ESDataTypes.StringEnt, "", "", 50);
        AddFldInSub("ES_MbPage", "UpdTime", ESDataTypes.DateTimeEnt);
        AddFk("ES_MbScenario", "ES_MbPage", "ScenarioId", "ScenarioId", Enum_DelAction.cascade, Enum_DelAction.none);

        AddSubTable("ES_MbRange", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MbRange", "RangeId", ESDataTypes.StringEnt, "", "", 20, true);
        AddFldInSub("ES_MbRange", "PageId", ESDataTypes.IntEnt);
        AddFldInSub("ES_MbRange", "RangeTitle", ESDataTypes.StringEnt, "", "", 50);
        AddFldInSub("ES_MbRange", "UpdTime", ESDataTypes.DateTimeEnt);
        AddFk("ES_MbPage", "ES_MbRange", "PageId", "PageId", Enum_DelAction.cascade, Enum_DelAction.none);

        AddSubTable("ES_MbRangeItem", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MbRangeItem", "ItemId", ESDataTypes.IntEnt, "", "", 0, true);
        AddFldInSub("ES_MbRangeItem", "RangeId", ESDataTypes.IntEnt);
        AddFldInSub("ES_MbRangeItem", "RtfId", ESDataTypes.IntEnt);
        AddFldInSub("ES_MbRangeItem", "Title", ESDataTypes.StringEnt, "", "", 20);
        AddFldInSub("ES_MbRangeItem", "UpdTime", ESDataTypes.DateTimeEnt);

        AddFk("ES_MbRange", "ES_MbRangeItem", "RangeId", "RangeId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>
    /// Copies row index of MainTable into x; the caller must already have filled MainTable through
    /// GetList or GetOne. ExistsInDB is set to true so that a later _SetBO0 keeps CreTime instead
    /// of stamping the current time.
    /// </summary>
    protected void _GetBO0(ref cBO x, int index = 0, bool withAcl = false, bool withDesignAcl = false)
    {
        x.ExistsInDB = true;
        x.ObjId = MainTable.GetFldValue<int>("ObjId", index);
        // The *_0 copies keep the loaded ObjId, Name and No; _SetBO0 passes them to SetFldValue
        // next to the current values when it writes these columns back.
        x.ObjId_0 = x.ObjId;
        x.ClassId = MainTable.GetFldValue<int>("ClassId", index);
        x.Name = MainTable.GetFldValue<string>("ObjName", index);
        x.Name_0 = x.Name;
        // The stored int is cast to the enum directly, so an int with no matching member still
        // becomes a CESEnum_objType value.
        x.ObjType = (CESEnum_objType)MainTable.GetFldValue<int>("ObjType", index);

        x.OpType = (CESEnum_opType)MainTable.GetFldValue<int>("OpType", index);

        x.No = MainTable.GetFldValue<string>("ObjNo", index);
        x.No_0 = x.No;
        x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
        x.CreUName = MainTable.GetFldValue<string>("CreUName", index);
        x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
        x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
        x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
        x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
        x.ClassName = MainTable.GetFldValue<string>("ClassName", index);
        x.ClassPath = MainTable.GetFldValue<string>("Path", index);
        x.ClassFullName = MainTable.GetFldValue<string>("FullName", index);
        // IfCheckOut is stored as an int; any non-zero value counts as checked out.
        x.CheckOut = MainTable.GetFldValue<int>("IfCheckOut", index) != 0;
        x.CheckoutByName = MainTable.GetFldValue<string>("CheckoutByName", index);
        x.RtId = MainTable.GetFldValue<string>("RtId", index);
        x.BoOrdNum = MainTable.GetFldValue<int>("BoOrdNum", index);
        // An empty source string leaves x.LogoPath at whatever value it already had.
        string blob = MainTable.GetFldSource("LogoImgData", index).ToString();
        if (!string.IsNullOrEmpty(blob))
        {
            x.LogoPath = blob;
        }

        // The ACL readers only scan rows already in the sub-table buffers; if the preceding query
        // did not load ES_Acl or ES_DesignAcl, they find no rows and add nothing.
        if (withAcl)
        {
            _GetBO_Acl(ref x);
        }

        if (withDesignAcl)
        {
            _GetBO_DesignAcl(ref x);
        }
    }

    /// <summary>
    /// Scans every ES_Acl row, builds a cBOAci for each row whose ObjId matches, and appends it to
    /// x.Acl; x.Acl is not cleared first, so a second call on the same x adds the entries again. An
    /// objId of 0 means x.ObjId is used.
    /// </summary>
    protected void _GetBO_Acl(ref cBO x, int objId = 0)
    {
        BOTable acl = SubTable("ES_Acl");
        BOTable aclDept = SubTable("ES_AclDept");

        cBOAci bACL = null;
        string deptIds = "", deptNames = "";

        //if it passed 0, then use x inside _Acl
        int aobjid = objId;
        if (aobjid == 0)
        {
            aobjid = x.ObjId;
        }
        // Each matching entry with DeptScope 1 also scans all ES_AclDept rows, so the cost grows
        // with the ACL row count times the department row count.
        for (int i = 0; i < acl.RecordNum; i++)
        {
            if (acl.GetFldValue<int>("ObjId", i) == aobjid)
            {
                bACL = new cBOAci();

                bACL.AuthId = acl.GetFldValue<int>("AuthId", i);
                bACL.AuthBy = acl.GetFldValue<int>("AuthBy", i);
                bACL.UserId = acl.GetFldValue<int>("UserId", i);
                bACL.UserName = acl.GetFldValue<string>("UserName", i);
                bACL.AccState = (CESEnum_UserState)acl.GetFldValue<int>("AccState", i);
                bACL.RoleId = acl.GetFldValue<int>("RoleId", i);
                bACL.RoleName = acl.GetFldValue<string>("RoleName", i);
                bACL.DeptScope = acl.GetFldValue<int>("DeptScope", i);
                // Only entries with DeptScope 1 get DeptIds and DeptNames, and these are rebuilt
                // from ES_AclDept rows with the same AuthId, not from the ES_Acl.DeptIds column;
                // other entries keep the cBOAci defaults.
                if (bACL.DeptScope == 1)
                {
                    // Reset per entry; without it one entry's departments would be carried into
                    // the next entry's lists.
                    deptIds = "";deptNames = "";
                    for (int j = 0; j < aclDept.RecordNum; j++)
                    {
                        if (aclDept.GetFldValue<int>("AuthId", j) == bACL.AuthId)
                        {
                            // Ids and names are appended with the same comma separator in the same
                            // row order, so position n in DeptIds matches position n in DeptNames.
                            Pubfunc.f_appItemToList(aclDept.GetFldText("DeptId", j),ref deptIds, ",");
                            Pubfunc.f_appItemToList(aclDept.GetFldText("DeptName", j), ref deptNames, ",");
                        }
                    }

                    bACL.DeptIds = deptIds;
                    bACL.DeptNames = deptNames;
                }

                // Flags are stored as ints; any non-zero value becomes true, matching the 1/0 the
                // setters write.
                bACL.R = acl.GetFldValue<int>("R", i) != 0;
                bACL.Export = acl.GetFldValue<int>("Export", i) != 0;
                bACL.ExportList = acl.GetFldValue<int>("ExportList", i) != 0;
                bACL.C = acl.GetFldValue<int>("C", i) != 0;
                bACL.U = acl.GetFldValue<int>("U", i) != 0;
                bACL.D = acl.GetFldValue<int>("D", i) != 0;

                // The advanced read and update settings, lock flags and the other extended flags
                // are loaded only for objRt objects; other types keep the cBOAci defaults for
                // them.
                if (x.ObjType == CESEnum_objType.objRt)
                {
                    bACL.AdvRead.ReadScope = (CESEnum_TmpReadScope)acl.GetFldValue<int>("ReadScope", i);
                    bACL.AdvRead.PartInProc = acl.GetFldValue<int>("PartInProc", i) != 0;
                    bACL.AdvRead.FillBySub = acl.GetFldValue<int>("FillBySub", i) != 0;
                    bACL.AdvRead.FillBySuper = acl.GetFldValue<int>("FillBySuper", i) != 0;
                    bACL.AdvRead.ByFlds = acl.GetFldValue<string>("ByFlds", i);
                    bACL.AdvRead.ExpDesc = acl.GetFldValue<string>("ExpDesc", i);
                    bACL.AdvRead.ExpSpec = acl.GetFldValue<string>("ExpSpec", i);
                    bACL.AdvRead.ExpDts = acl.GetFldValue<string>("ExpDts", i);
                    bACL.AdvRead.ExpJoinCond = acl.GetFldValue<string>("ExpJoinCond", i);
                    bACL.AdvUpd.SelfUpd = acl.GetFldValue<int>("SelfUpd", i) != 0;
                    bACL.AdvUpd.FillFlds = acl.GetFldValue<string>("FillFlds", i);
                    bACL.AdvUpd.HiddenFlds = acl.GetFldValue<string>("HiddenFlds", i);
                    bACL.Prt = acl.GetFldValue<int>("Prt", i) != 0;
                    bACL.SaveLocal = acl.GetFldValue<int>("SaveLocal", i) != 0;
                    bACL.CanLock = acl.GetFldValue<int>("Lock", i) != 0;
                    bACL.CanUnlock = acl.GetFldValue<int>("Unlock", i) != 0;
                    bACL.InitData = acl.GetFldValue<int>("InitData", i) != 0;
                    bACL.DeleteDetails = acl.GetFldValue<int>("DeleteDetails", i) != 0;
                    bACL.InitPic = acl.GetFldValue<int>("InitPic", i) != 0;
                    bACL.CanWatchWfProc = acl.GetFldValue<int>("CanWatchWfProc", i) != 0;
                    bACL.RelaDoc = acl.GetFldValue<int>("RelaDoc", i) != 0;
                    bACL.BatchUpd = acl.GetFldValue<int>("BatchUpd", i) != 0;
                }
                // objWord objects only get CreateWord, and objQry objects only get Prt; Prt is
                // therefore loaded for objRt and objQry alone.
                if (x.ObjType == CESEnum_objType.objWord)
                {
                    bACL.CreateWord = acl.GetFldValue<int>("CreateWord", i) != 0;
                }
                if (x.ObjType == CESEnum_objType.objQry)
                {
                    bACL.Prt = acl.GetFldValue<int>("Prt", i) != 0;
                }

                x.Acl.Add(bACL);
            }
        }
    }

    /// <summary>
    /// Appends one cBODesignAci to x.DesignAcl for each ES_DesignAcl row with x.ObjId, then
    /// rebuilds the DesignerIds and DesignerNames summaries from the whole list.
    /// </summary>
    private void _GetBO_DesignAcl(ref cBO x)
    {
        BOTable acl = null;
        acl = SubTable("ES_DesignAcl");

        cBODesignAci bACL = null;
        for (int i = 0; i < acl.RecordNum; i++)
        {
            if (acl.GetFldValue<int>("ObjId", i) == x.ObjId)
            {
                bACL = new cBODesignAci();
                bACL.DesignerId = acl.GetFldValue<int>("UserId", i);
                bACL.DesignerName = acl.GetFldValue<string>("UserName", i);
                bACL.Dgn = acl.GetFldValue<int>("Dgn", i) != 0;
                bACL.Qry = acl.GetFldValue<int>("Qry", i) != 0;
                bACL.Rewrite = acl.GetFldValue<int>("Rewrite", i) != 0;
                bACL.Map = acl.GetFldValue<int>("Map", i) != 0;

                x.DesignAcl.Add(bACL);
            }
        }

        // The summaries cover every entry in x.DesignAcl, including any that were already there
        // before this call.
        string designerIds = "", designerNames = "";
        foreach (cBODesignAci item in x.DesignAcl)
        {
            Pubfunc.f_appItemToList(item.DesignerId.ToString(), ref designerIds, ",");
            Pubfunc.f_appItemToList(item.DesignerName, ref designerNames, ",");
        }
        x.DesignerIds = designerIds;
        x.DesignerNames = designerNames;
    }

    /// <summary>
    /// Prepares every row needed to save x. The order matters: new ids are taken first, then
    /// ClearValues empties the buffers, and only then are the main row and the sub rows written, so
    /// the sub rows carry the final ObjId and AuthIds.
    /// </summary>
    protected void _SetBO0(ref cBO x, bool withAcl = false, bool withDesignAcl = false)
    {
        // x.RefreshDesigner_ is called with the connection state before any id is taken or any row
        // is written.
        x.RefreshDesigner_(m_oConnState);

        // An ObjId of 0 marks a new object; GetSysId is asked for one SysIdObjId value and x keeps
        // it from then on.
        if (x.ObjId == 0)
        {
            x.ObjId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdObjId, 1);
        }

        // New ACL entries need AuthIds before _SetBO_Acl writes them, since AuthId is how
        // ES_AclDept rows point to their entry.
        if (withAcl)
        {
            _NewAuthId(ref x);
        }

        ClearValues();
        int index = 0;
        // Everything goes to row 0, which ClearValues has just emptied.
        MainTable.SetFldValue("ObjId", x.ObjId, x.ObjId_0, index);
        MainTable.SetFldValue("ClassId", x.ClassId, index, false);
        MainTable.SetFldValue("ObjName", x.Name, x.Name_0, index);
        MainTable.SetFldValue("ObjType", (int)x.ObjType, index, false);
        MainTable.SetFldValue("OpType", (int)x.OpType, index, false);
        // Example: ObjId 1205 with an empty No stores 1205 in ObjNo; x.No itself stays empty.
        if (string.IsNullOrEmpty(x.No))
        {
            MainTable.SetFldValue("ObjNo", x.ObjId, x.No_0, index);
        }
        else
        {
            MainTable.SetFldValue("ObjNo", x.No, x.No_0, index);
        }
        MainTable.SetFldValue("CreUId", x.CreUid, index, false);
        MainTable.SetFldValue("CreUName", x.CreUName, index, false);
        // New objects get the current time as CreTime; loaded objects keep the CreTime read by
        // _GetBO0. UpdTime below is stamped with the current time on every save.
        if (!x.ExistsInDB)
        {
            MainTable.SetFldValueCurrentTime("CreTime", index);
        }
        else
        {
            MainTable.SetFldValue("CreTime", x.CreTime, index, false);
        }
        MainTable.SetFldValue("UpdUId", x.UpdUid, index, false);
        MainTable.SetFldValue("UpdUName", x.UpdUName, index, false);
        MainTable.SetFldValueCurrentTime("UpdTime", index);
        MainTable.SetFldValue("BoOrdNum", x.BoOrdNum, index, false);

        // The image column gets an empty value with x.LogoPath as the extra argument, the same
        // column _GetBO0 reads back through GetFldSource.
        MainTable.SetFldValue("LogoImgData", "", index, false, x.LogoPath);

        if (withAcl)
        {
            _SetBO_Acl(x);
        }

        if (withDesignAcl)
        {
            _SetBO_DesignAcl(x);
        }
    }

    /// <summary>
    /// Appends one ES_Acl row per entry in x.Acl after the rows already buffered. Example: with 2
    /// buffered rows and 3 entries, the entries go to rows 2, 3 and 4. Every row is stamped with
    /// x.ObjId, whatever ObjId the entry holds.
    /// </summary>
    protected void _SetBO_Acl(cBO x)
    {

        BOTable acl = SubTable("ES_Acl");
        int aclRows = acl.RecordNum;

        BOTable aclDept = SubTable("ES_AclDept");
        int aclDeptRows = aclDept.RecordNum;
        string[] deptIdArr = null;

        int row = 0;
        cBOAci aci = null;

        // AuthId is written as it stands, so _NewAuthId must run first for entries that still hold
        // 0, as _SetBO0 does.
        for (int i = 0; i < x.Acl.Count; i++)
        {
            aci = x.Acl.Item(i);
            row = aclRows + i;
            acl.SetFldValue("AuthId", aci.AuthId, row);
            acl.SetFldValue("ObjId", x.ObjId, row);
            acl.SetFldValue("AuthBy", aci.AuthBy, row);
            acl.SetFldValue("UserId", aci.UserId, row);
            acl.SetFldValue("RoleId", aci.RoleId, row);
            acl.SetFldValue("DeptScope", aci.DeptScope, row);
            acl.SetFldValue("DeptIds", aci.DeptIds, row);
            // Booleans are written as 1 or 0, the form the readers turn back into true for any
            // non-zero value.
            acl.SetFldValue("R", aci.R ? 1 : 0, row);
            acl.SetFldValue("Export", aci.Export ? 1 : 0, row);
            acl.SetFldValue("ExportList", aci.ExportList ? 1 : 0, row);
            acl.SetFldValue("C", aci.C ? 1 : 0, row);
            acl.SetFldValue("U", aci.U ? 1 : 0, row);
            acl.SetFldValue("D", aci.D ? 1 : 0, row);
            acl.SetFldValue("ReadScope", (int)aci.AdvRead.ReadScope, row);
            acl.SetFldValue("PartInProc", aci.AdvRead.PartInProc ? 1 : 0, row);
            acl.SetFldValue("FillBySub", aci.AdvRead.FillBySub ? 1 : 0, row);
            acl.SetFldValue("FillBySuper", aci.AdvRead.FillBySuper ? 1 : 0, row);
            acl.SetFldValue("SelfUpd", aci.AdvUpd.SelfUpd ? 1 : 0, row);
            acl.SetFldValue("Prt", aci.Prt ? 1 : 0, row);
            acl.SetFldValue("SaveLocal", aci.SaveLocal ? 1 : 0, row);
            acl.SetFldValue("FillFlds", aci.AdvUpd.FillFlds, row);
            acl.SetFldValue("HiddenFlds", aci.AdvUpd.HiddenFlds, row);
            acl.SetFldValue("ByFlds", aci.AdvRead.ByFlds, row);
            acl.SetFldValue("ExpDesc", aci.AdvRead.ExpDesc, row);
            acl.SetFldValue("ExpSpec", aci.AdvRead.ExpSpec, row);
            acl.SetFldValue("ExpDts", aci.AdvRead.ExpDts, row);
            acl.SetFldValue("ExpJoinCond", aci.AdvRead.ExpJoinCond, row);
            acl.SetFldValue("Lock", aci.CanLock ? 1 : 0, row);
            acl.SetFldValue("Unlock", aci.CanUnlock ? 1 : 0, row);
            acl.SetFldValue("InitData", aci.InitData ? 1 : 0, row);
            acl.SetFldValue("DeleteDetails", aci.DeleteDetails ? 1 : 0, row);
            acl.SetFldValue("InitPic", aci.InitPic ? 1 : 0, row);
            acl.SetFldValue("CreateWord", aci.CreateWord ? 1 : 0, row);
            acl.SetFldValue("CanWatchWfProc", aci.CanWatchWfProc, row);
            acl.SetFldValue("RelaDoc", aci.RelaDoc, row);
            acl.SetFldValue("BatchUpd", aci.BatchUpd, row);

            // Department rows are written only for DeptScope 1 with a non-empty DeptIds; each
            // piece goes through int.Parse, so an empty or non-numeric piece, as in "3,,5", throws
            // a FormatException.
            if (aci.DeptScope == 1 && !string.IsNullOrEmpty(aci.DeptIds))
            {
                // RecordNum is read again for each entry because earlier entries may already have
                // added department rows. Example: a first entry with "3,5" fills rows 0 and 1, so
                // the next entry starts at row 2.
                aclDeptRows = aclDept.RecordNum;
                deptIdArr = aci.DeptIds.Split(',');
                for (int m = 0; m < deptIdArr.Length; m++)
                {
                    aclDept.SetFldValue("ObjId", x.ObjId, aclDeptRows + m);
                    aclDept.SetFldValue("AuthId", aci.AuthId, aclDeptRows + m);
                    aclDept.SetFldValue("DeptId", int.Parse(deptIdArr[m]), aclDeptRows + m);
                }
            }
        }
    }

    /// <summary>
    /// Writes one ES_Acl row at index for CopyAuth: the entry's settings are copied, authId
    /// replaces its AuthId, and userOrRoleId replaces UserId when byUser is true or RoleId
    /// otherwise, while the other id column keeps the source entry's value.
    /// </summary>
    protected void _SetBO_Acl(cBOAci x, int userOrRoleId, bool byUser, int authId, int index)
    {
        BOTable acl = SubTable("ES_Acl");
        acl.SetFldValue("AuthId", authId, index);
        // ObjId comes from the cBOAci itself here, which CopyAuth fills from the source row.
        acl.SetFldValue("ObjId", x.ObjId, index);
        acl.SetFldValue("AuthBy", x.AuthBy, index);
        if (byUser)
        {
            acl.SetFldValue("UserId", userOrRoleId, index);
            acl.SetFldValue("RoleId", x.RoleId, index);
        }
        else
        {
            acl.SetFldValue("UserId", x.UserId, index);
            acl.SetFldValue("RoleId", userOrRoleId, index);
        }
        acl.SetFldValue("DeptScope", x.DeptScope, index);
        acl.SetFldValue("DeptIds", x.DeptIds, index);
        acl.SetFldValue("R", x.R ? 1 : 0, index);
        acl.SetFldValue("Export", x.Export ? 1 : 0, index);
        acl.SetFldValue("ExportList", x.ExportList ? 1 : 0, index);
        acl.SetFldValue("C", x.C ? 1 : 0, index);
        acl.SetFldValue("U", x.U ? 1 : 0, index);
        acl.SetFldValue("D", x.D ? 1 : 0, index);
        acl.SetFldValue("ReadScope", (int)x.AdvRead.ReadScope, index);
        acl.SetFldValue("PartInProc", x.AdvRead.PartInProc ? 1 : 0, index);
        acl.SetFldValue("FillBySub", x.AdvRead.FillBySub ? 1 : 0, index);
        acl.SetFldValue("FillBySuper", x.AdvRead.FillBySuper ? 1 : 0, index);
        acl.SetFldValue("SelfUpd", x.AdvUpd.SelfUpd ? 1 : 0, index);
        acl.SetFldValue("Prt", x.Prt ? 1 : 0, index);
        acl.SetFldValue("SaveLocal", x.SaveLocal ? 1 : 0, index);
        acl.SetFldValue("FillFlds", x.AdvUpd.FillFlds, index);
        acl.SetFldValue("HiddenFlds", x.AdvUpd.HiddenFlds, index);
        acl.SetFldValue("ByFlds", x.AdvRead.ByFlds, index);
        acl.SetFldValue("ExpDesc", x.AdvRead.ExpDesc, index);
        acl.SetFldValue("ExpSpec", x.AdvRead.ExpSpec, index);
        acl.SetFldValue("ExpDts", x.AdvRead.ExpDts, index);
        acl.SetFldValue("ExpJoinCond", x.AdvRead.ExpJoinCond, index);
        acl.SetFldValue("Lock", x.CanLock ? 1 : 0, index);
        acl.SetFldValue("Unlock", x.CanUnlock ? 1 : 0, index);
        acl.SetFldValue("InitData", x.InitData ? 1 : 0, index);
        acl.SetFldValue("DeleteDetails", x.DeleteDetails ? 1 : 0, index);
        acl.SetFldValue("InitPic", x.InitPic ? 1 : 0, index);
        acl.SetFldValue("CreateWord", x.CreateWord ? 1 : 0, index);
        acl.SetFldValue("CanWatchWfProc", x.CanWatchWfProc, index);
        acl.SetFldValue("RelaDoc", x.RelaDoc, index);
        acl.SetFldValue("BatchUpd", x.BatchUpd, index);

        BOTable aclDept = SubTable("ES_AclDept");
        string[] deptIdArr = null;
        // The inner if belongs to this unbraced if, so department rows are written only for role
        // copies; CopyAuth also sets DeptScope to 0 for user copies.
        if (!byUser)
            if (x.DeptScope == 1 && !string.IsNullOrEmpty(x.DeptIds))
            {
                deptIdArr = x.DeptIds.Split(',');
                // Department rows are appended after those already buffered, so several calls in a
                // row put their rows one after another.
                int row = aclDept.RecordNum;
                for (int m = 0; m < deptIdArr.Length; m++)
                {
                    aclDept.SetFldValue("ObjId", x.ObjId, row + m);
                    aclDept.SetFldValue("AuthId", authId, row + m);
                    aclDept.SetFldValue("DeptId", int.Parse(deptIdArr[m]), row + m);
                }
            }
    }

    /// <summary>
    /// Writes copies of the entries in acl under newObjId, appending after the buffered ES_Acl
    /// rows. acl.Count AuthIds are taken in one GetSysId call and used in order; example: a start
    /// of 500 with 3 entries gives 500, 501 and 502.
    /// </summary>
    protected void _SetBO_CopyAcl(cBOAcl acl, int newObjId)
    {
        BOTable tacl = SubTable("ES_Acl");
        int aclRows = tacl.RecordNum;

        BOTable tAclDept = SubTable("ES_AclDept");
        int aclDeptRows = tAclDept.RecordNum;
        string[] deptIdArr = null;
        int authIdStart = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdAuthId, acl.Count);

        int acltRow = 0;
        int authId = 0;
        cBOAci aci = null;
        CESEnum_TmpReadScope tmpReadScope = CESEnum_TmpReadScope.All;
        for (int i = 0; i < acl.Count; i++)
        {
            aci = acl.Item(i);
            tmpReadScope = aci.AdvRead.ReadScope;
            // A byData read scope is not copied; the copy gets All, and every other scope is kept.
            if (tmpReadScope == CESEnum_TmpReadScope.byData)
            {
                tmpReadScope = CESEnum_TmpReadScope.All;
            }
            acltRow = aclRows + i;
            authId = authIdStart + i;
            tacl.SetFldValue("AuthId", authId, acltRow);
            tacl.SetFldValue("ObjId", newObjId, acltRow);
            tacl.SetFldValue("AuthBy", aci.AuthBy, acltRow);
            tacl.SetFldValue("UserId", aci.UserId, acltRow);
            tacl.SetFldValue("RoleId", aci.RoleId, acltRow);
            tacl.SetFldValue("DeptScope", aci.DeptScope, acltRow);
            tacl.SetFldValue("DeptIds", aci.DeptIds, acltRow);
            tacl.SetFldValue("R", aci.R ? 1 : 0, acltRow);
            tacl.SetFldValue("Export", aci.Export ? 1 : 0, acltRow);
            tacl.SetFldValue("ExportList", aci.ExportList ? 1 : 0, acltRow);
            tacl.SetFldValue("C", aci.C ? 1 : 0, acltRow);
            tacl.SetFldValue("U", aci.U ? 1 : 0, acltRow);
            tacl.SetFldValue("D", aci.D ? 1 : 0, acltRow);
            tacl.SetFldValue("ReadScope", tmpReadScope, acltRow);
            tacl.SetFldValue("PartInProc", aci.AdvRead.PartInProc ? 1 : 0, acltRow);
            tacl.SetFldValue("FillBySub", aci.AdvRead.FillBySub ? 1 : 0, acltRow);
            tacl.SetFldValue("FillBySuper", aci.AdvRead.FillBySuper ? 1 : 0, acltRow);
            tacl.SetFldValue("SelfUpd", aci.AdvUpd.SelfUpd ? 1 : 0, acltRow);
            tacl.SetFldValue("Prt", aci.Prt ? 1 : 0, acltRow);
            tacl.SetFldValue("SaveLocal", aci.SaveLocal ? 1 : 0, acltRow);
            tacl.SetFldValue("Lock", aci.CanLock ? 1 : 0, acltRow);
            tacl.SetFldValue("Unlock", aci.CanUnlock ? 1 : 0, acltRow);
            tacl.SetFldValue("InitData", aci.InitData ? 1 : 0, acltRow);
            tacl.SetFldValue("DeleteDetails", aci.DeleteDetails ? 1 : 0, acltRow);
            tacl.SetFldValue("InitPic", aci.InitPic ? 1 : 0, acltRow);
            tacl.SetFldValue("CreateWord", aci.CreateWord ? 1 : 0, acltRow);
            tacl.SetFldValue("CanWatchWfProc", aci.CanWatchWfProc, acltRow);
            tacl.SetFldValue("RelaDoc", aci.RelaDoc, acltRow);
            tacl.SetFldValue("BatchUpd", aci.BatchUpd, acltRow);

            // Department rows follow the same rules as in _SetBO_Acl: DeptScope 1, a non-empty
            // list and numeric pieces, but they use the new ObjId and the new AuthId.
            if (aci.DeptScope == 1 && !string.IsNullOrEmpty(aci.DeptIds))
            {
                aclDeptRows = tAclDept.RecordNum;
                deptIdArr = aci.DeptIds.Split(',');
                for (int m = 0; m < deptIdArr.Length; m++)
                {
                    tAclDept.SetFldValue("ObjId", newObjId, aclDeptRows + m);
                    tAclDept.SetFldValue("AuthId", authId, aclDeptRows + m);
                    tAclDept.SetFldValue("DeptId", int.Parse(deptIdArr[m]), aclDeptRows + m);
                }
            }
        }
    }

    /// <summary>
    /// Appends one ES_DesignAcl row per x.DesignAcl entry after the buffered rows, with DesignerId
    /// in UserId and x.ObjId in ObjId; DesignerName is not written, since UserName is a read-only
    /// field.
    /// </summary>
    private void _SetBO_DesignAcl(cBO x)
    {
        BOTable dacl = SubTable("ES_DesignAcl");
        int aclRows = dacl.RecordNum;

        int row = 0;
        cBODesignAci aci = null;

        for (int i = 0; i < x.DesignAcl.Count; i++)
        {
            aci = x.DesignAcl.Item(i);
            row = aclRows + i;
            dacl.SetFldValue("UserId", aci.DesignerId, row);
            dacl.SetFldValue("ObjId", x.ObjId, row);
            dacl.SetFldValue("Dgn", aci.Dgn ? 1 : 0, row);
            dacl.SetFldValue("Qry", aci.Qry ? 1 : 0, row);
            dacl.SetFldValue("Rewrite", aci.Rewrite ? 1 : 0, row);
            dacl.SetFldValue("Map", aci.Map ? 1 : 0, row);
        }
    }

    /// <summary>
    /// Gives AuthIds to the entries of x.Acl that still hold 0, keeping existing ids. All missing
    /// ids are taken in one GetSysId call and the return value is used as the first of k
    /// consecutive ids. Example: AuthIds [12, 0, 0] give k = 2; if GetSysId returns 300, the list
    /// becomes [12, 300, 301].
    /// </summary>
    protected void _NewAuthId(ref cBO x)
    {
        int k = 0;
        foreach (cBOAci item in x.Acl)
        {
            if (item.AuthId == 0){
                k++;
            }
        }
        int start = 0;
        // With no new entries, no id is requested from the database.
        if (k > 0){
            start = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdAuthId, k);
        }

        cBOAci item1Td = null;
        for (int i = 0; i < x.Acl.Count; i++){
            item1Td = x.Acl.Item(i);
            if (item1Td.AuthId == 0){
                item1Td.AuthId = start;
                start++;
            }
        }
    }

    /// <summary>
    /// Saves x's ES_Acl, ES_AclDept and ES_DesignAcl rows, but not its main row. It returns false
    /// on the first failed table, on a failed commit or on an exception, whose message goes to
    /// SetErr. On success x comes back with its new ObjId and AuthIds.
    /// </summary>
    public bool UpdAcl(ref cBO x)
    {
        bool bIntrans = false;
        try
        {
            ClearValues();
            // New ObjId and AuthId values are taken here, before the transaction starts, so they
            // stay used even if the save later fails.
            _SetBO0(ref x, true, true);

            BeginTrans(ref bIntrans);
            // The tables are saved in this order inside one transaction; a false result returns at
            // once, and the finally block still calls EndTrans with the current bIntrans flag.
            if (!UpdateSubTable("ES_Acl"))
            {
                return false;
            }
            if (!UpdateSubTable("ES_AclDept"))
            {
                return false;
            }
            if (!UpdateSubTable("ES_DesignAcl"))
            {
                return false;
            }

            return CommitTrans(ref bIntrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cBO.UpdAcl: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bIntrans);
        }
    }

    /// <summary>
    /// Finds the object with the given type and name (a pair declared unique in Init_), loads it
    /// together with ES_DesignAcl, and fills x.ObjId and x.DesignAcl. If the load fails or finds no
    /// row, x is left as it was.
    /// </summary>
    protected void GetDesigners_(ref cBO x, string objName, CESEnum_objType objType)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ObjType", (int)objType);
        MainTable.SetFilter("ObjName", objName);

        if (!GetOne(true, "ES_DesignAcl"))
        {
            return;
        }

        if (MainTable.RecordNum == 0)
        {
            return;
        }

        x.ObjId = MainTable.GetFldValue<int>("ObjId", 0);
        // _GetBO_DesignAcl appends to x.DesignAcl, so entries already in x stay and are counted in
        // DesignerIds.
        _GetBO_DesignAcl(ref x);
    }

    /// <summary>
    /// Saves only the designer rows for x: row 0 of the main table gets x.ObjId as both current and
    /// original value, the ES_DesignAcl rows are appended, and only that sub table is written in a
    /// transaction. On an exception the transaction is rolled back before EndTrans runs.
    /// </summary>
    protected bool SetDesigners(cBO x)
    {
        bool bIntrans = false;
        try
        {
            ClearValues();
            MainTable.SetFldValue("ObjId", x.ObjId, x.ObjId, 0);
            _SetBO_DesignAcl(x);

            BeginTrans(ref bIntrans);
            if (!UpdateSubTable("ES_DesignAcl"))
            {
                return false;
            }

            return CommitTrans(ref bIntrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cBO.UpdAcl: " + ex.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref bIntrans);
            return false;
        }
        finally
        {
            EndTrans(bIntrans);
        }
    }

    /// <summary>
    /// Loads the objects that match filter, sorted by OrdPath, OrdNum, BoOrdNum, ObjType and ObjNo,
    /// into a cBOs keyed by ObjId, without ACL data. Returns null when GetList fails.
    /// </summary>
    public cBOs GetAll(CESType_FilterObj filter)
    {
        cBOs res = null;
        ClearValuesAndFilter();
        // ignore uwf and unknow "<0" and -1
        if (filter.OpType >= 0)
        {
            MainTable.SetFilter("OpType", filter.OpType);
        }

        // The first type sets the filter and the others are added to it. Example: "1,3,7" sets
        // ObjType 1 and adds 3 and 7. A piece that int.Parse cannot read throws here.
        if (!string.IsNullOrEmpty(filter.ObjTypes))
        {
            string[] t = filter.ObjTypes.Split(',');
            for (int i = 0; i < t.Length; i++)
            {
                if (i == 0)
                {
                    MainTable.SetFilter("ObjType", int.Parse(t[i]));
                }
                else
                {
                    MainTable.AddValue2Filter("ObjType", int.Parse(t[i]));
                }
            }
        }

        // Example: rtClassId 42 gives the pattern "%.42.%", which matches a Path containing ".42."
        // but not one that only contains ".142.".
        if (filter.rtClassId != 0)
        {
            MainTable.SetFilter("Path", "%." + filter.rtClassId.ToString() + ".%", "like");
        }

        // A positive UserId narrows the list through the ES_v_BOAclUser rows for that user; the
        // first GetList argument is true only when UserId is 0.
        if (filter.UserId > 0)
        {
            BOTable _v = SubTable("ES_v_BOAclUser");
            _v.SetFilter("UserId", filter.UserId);
        }

        if (!GetList(filter.UserId == 0, false, "OrdPath,OrdNum,BoOrdNum,ObjType,ObjNo"))
        {
            return null;
        }
        else
        {
            res = new cBOs();
            cBO x = null;
            for (int index = 0; index < MainTable.RecordNum; index++)
            {
                x = new cBO();
                _GetBO0(ref x, index, false, false);
                // Each object is added with its ObjId as both string key and id, which CopyAuth
                // relies on through ContainsId and ItemById.
                res.Add(x.ObjId.ToString(), x, x.ObjId);
            }
        }
        return res;
    }

    /// <summary>
    /// Same flow as GetAll, with these differences: types and names are filtered with SetFilterIn,
    /// the user filter needs an ES_DesignAcl row with Dgn = 1, any non-zero UserId (negative ones
    /// too) applies it, TmpOrdNum is added to the sort, and objects are added without the key and
    /// id GetAll passes.
    /// </summary>
    public cBOs GetAllForDesigner(CESType_FilterObj filter)
    {
        cBOs res = null;
        ClearValuesAndFilter();
        // ignore uwf and unknow "<0" and -1
        if (filter.OpType >= 0)
        {
            MainTable.SetFilter("OpType", filter.OpType);
        }
        if (!string.IsNullOrEmpty(filter.ObjTypes))
        {
            MainTable.SetFilterIn("ObjType", filter.ObjTypes);
        }
        if (filter.rtClassId != 0)
        {
            MainTable.SetFilter("Path", "%." + filter.rtClassId.ToString() + ".%", "like");
        }
        if (!string.IsNullOrEmpty(filter.ObjNames))
        {
            MainTable.SetFilterIn("ObjName", filter.ObjNames);
        }
        if (filter.UserId != 0)
        {
            BOTable _v = SubTable("ES_DesignAcl");
            _v.SetFilter("UserId", filter.UserId);
            _v.SetFilter("Dgn", 1);
        }

        if (!GetList(filter.UserId == 0, false, "OrdPath,OrdNum,BoOrdNum,ObjType,TmpOrdNum,ObjNo"))
        {
            return null;
        }
        else
        {
            res = new cBOs();
            cBO x = null;
            for (int index = 0; index < MainTable.RecordNum; index++)
            {
                x = new cBO();
                _GetBO0(ref x, index, false, false);
                res.Add(x);
            }
            return res;
        }
    }

    /// <summary>
    /// Writes the new BoOrdNum and the UpdTime held by each item in list back to the main table in
    /// one transaction, then logs the change with the item names. UpdTime comes from the item here,
    /// not from the current time as in _SetBO0.
    /// </summary>
    public bool UpdateOrder(cBOs list)
    {
        ClearValuesAndFilter();

        BOTable dt = MainTable;
        cBO aBO = null;

        string sb = "";
        for (int i = 0; i < list.Count; i++)
        {
            aBO = list.Item(i);
            // Row i holds item i; ObjId is passed as both current and original value, so the row
            // refers to the existing object.
            dt.SetFldValue("ObjId", aBO.ObjId, aBO.ObjId, i);
            dt.SetFldValue("BoOrdNum", aBO.BoOrdNum, i, false);
            dt.SetFldValue("UpdTime", aBO.UpdTime, i, false);
            Pubfunc.f_appItemToList(aBO.Name, ref sb, ",");
        }

        bool bIntrans = false;

        try
        {
            BeginTrans(ref bIntrans);

            // Update2DB gets ObjId and the "BoOrdNum,UpdTime" column list; on failure the table's
            // ErrInfo is copied into this object's error.
            if (!dt.Update2DB(-1, "ObjId", "BoOrdNum,UpdTime"))
            {
                SetErr(dt.ErrInfo);
                return false;
            }

            // The log line is written inside the transaction, before the commit, with the
            // comma-joined item names as detail; its text is loaded by resource key with a
            // built-in fallback.
            LogAction(ResourceExternal.LoadResString("R52844", "修改模板、自定义查询排序"),
                sb, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
            return CommitTrans(ref bIntrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cBO.UpdateOrder: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bIntrans);
        }
    }

    /// <summary>
    /// Copies one user's or role's ES_Acl entries to each id in toIds, adding only the objects a
    /// target does not already have; existing target entries are left untouched. Returns true
    /// without writing when nothing is missing; returns false when the final save fails.
    /// </summary>
    public bool CopyAuth(int userOrRoleId, string toIds, bool byUser)
    {
        ClearErr();
        ClearValuesAndFilter();

        // The full object list is loaded so each ACL row's ObjType can be found; with OpType -1
        // GetAll skips the OpType filter.
        cBOs bos = GetAll(new CESType_FilterObj() { OpType = -1 });

        BOTable acl = SubTable("ES_Acl");
        if (byUser)
        {
            // The source id is added to the target list, so one query fetches the rows of the
            // source and of every target. AuthBy 1 selects rows given to users, and AuthBy 0 rows
            // given to roles.
            string userIds = toIds;
            Pubfunc.f_appItemToList(userOrRoleId.ToString(), ref userIds, ",");
            acl.SetFilterIn("UserId", userIds);
            acl.SetFilter("AuthBy", 1);
        }
        else
        {
            string roleIds = toIds;
            Pubfunc.f_appItemToList(userOrRoleId.ToString(), ref roleIds, ",");
            acl.SetFilterIn("RoleId", roleIds);
            acl.SetFilter("AuthBy", 0);
        }
        if (!acl.GetList())
        {
            ThrowError(acl.ErrInfo);
        }

        Dictionary<int, cBOAcl> wfrUserAcls = new Dictionary<int, cBOAcl>();

        cBOAci aci = null;
        for (int i = 0; i < acl.RecordNum; i++)
        {
            // Rows for objects missing from bos are skipped, since ObjType decides which columns
            // are copied.
            if (bos.ContainsId(acl.GetFldValue<int>("ObjId", i)))
            {
                cBO bo = bos.ItemById(acl.GetFldValue<int>("ObjId", i));
                aci = new cBOAci();
                aci.AuthId = acl.GetFldValue<int>("AuthId", i);
                aci.ObjId = acl.GetFldValue<int>("ObjId", i);
                aci.AuthBy = acl.GetFldValue<int>("AuthBy", i);
                aci.UserId = acl.GetFldValue<int>("UserId", i);
                aci.UserName = acl.GetFldValue<string>("UserName", i);
                aci.RoleId = acl.GetFldValue<int>("RoleId", i);
                aci.RoleName = acl.GetFldValue<string>("RoleName", i);
                // User copies drop the department scope; role copies keep DeptScope and DeptIds,
                // which the write overload later turns into ES_AclDept rows.
                if (byUser)
                {
                    aci.DeptScope = 0;
                }
                else
                {
                    aci.DeptScope = acl.GetFldValue<int>("DeptScope", i);
                    aci.DeptIds = acl.GetFldValue<string>("DeptIds", i);
                }
                aci.R = acl.GetFldValue<int>("R", i) != 0;
                aci.Export = acl.GetFldValue<int>("Export", i) != 0;
                aci.ExportList = acl.GetFldValue<int>("ExportList", i) != 0;
                aci.C = acl.GetFldValue<int>("C", i) != 0;
                aci.U = acl.GetFldValue<int>("U", i) != 0;
                aci.D = acl.GetFldValue<int>("D", i) != 0;

                // Columns are copied by type the same way _GetBO_Acl reads them: the extended set
                // for objRt, CreateWord for objWord and Prt for objQry.
                if (bo.ObjType == CESEnum_objType.objRt)
                {
                    aci.AdvRead.ReadScope = (CESEnum_TmpReadScope)acl.GetFldValue<int>("ReadScope", i);
                    aci.AdvRead.PartInProc = acl.GetFldValue<int>("PartInProc", i) != 0;
                    aci.AdvRead.FillBySub = acl.GetFldValue<int>("FillBySub", i) != 0;
                    aci.AdvRead.FillBySuper = acl.GetFldValue<int>("FillBySuper", i) != 0;
                    aci.AdvRead.ByFlds = acl.GetFldValue<string>("ByFlds", i);
                    aci.AdvRead.ExpDesc = acl.GetFldValue<string>("ExpDesc", i);
                    aci.AdvRead.ExpSpec = acl.GetFldValue<string>("ExpSpec", i);
                    aci.AdvRead.ExpDts = acl.GetFldValue<string>("ExpDts", i);
                    aci.AdvRead.ExpJoinCond = acl.GetFldValue<string>("ExpJoinCond", i);
                    aci.AdvUpd.SelfUpd = acl.GetFldValue<int>("SelfUpd", i) != 0;
                    aci.AdvUpd.FillFlds = acl.GetFldValue<string>("FillFlds", i);
                    aci.AdvUpd.HiddenFlds = acl.GetFldValue<string>("HiddenFlds", i);
                    aci.Prt = acl.GetFldValue<int>("Prt", i) != 0;
                    aci.SaveLocal = acl.GetFldValue<int>("SaveLocal", i) != 0;
                    aci.CanLock = acl.GetFldValue<int>("Lock", i) != 0;
                    aci.CanUnlock = acl.GetFldValue<int>("Unlock", i) != 0;
                    aci.InitData = acl.GetFldValue<int>("InitData", i) != 0;
                    aci.DeleteDetails = acl.GetFldValue<int>("DeleteDetails", i) != 0;
                    aci.InitPic = acl.GetFldValue<int>("InitPic", i) != 0;
                    aci.CanWatchWfProc = acl.GetFldValue<int>("CanWatchWfProc", i) != 0;
                    aci.RelaDoc = acl.GetFldValue<int>("RelaDoc", i) != 0;
                    aci.BatchUpd = acl.GetFldValue<int>("BatchUpd", i) != 0;
                }
                if (bo.ObjType == CESEnum_objType.objWord)
                {
                    aci.CreateWord = acl.GetFldValue<int>("CreateWord", i) != 0;
                }
                if (bo.ObjType == CESEnum_objType.objQry)
                {
                    aci.Prt = acl.GetFldValue<int>("Prt", i) != 0;
                }

                // Entries are grouped by user or role id; within a group each entry is keyed by
                // its ObjId, so ContainsId(ObjId) later tells whether that id already has the
                // object.
                if (byUser)
                {
                    if (!wfrUserAcls.ContainsKey(aci.UserId))
                    {
                        wfrUserAcls.Add(aci.UserId, new cBOAcl());
                    }
                    wfrUserAcls[aci.UserId].Add(aci.ObjId.ToString(), aci, aci.ObjId);
                }
                else
                {
                    if (!wfrUserAcls.ContainsKey(aci.RoleId))
                    {
                        wfrUserAcls.Add(aci.RoleId, new cBOAcl());
                    }
                    wfrUserAcls[aci.RoleId].Add(aci.ObjId.ToString(), aci, aci.ObjId);
                }
            }
        }

        // The source must have at least one entry on a known object; otherwise ThrowError is
        // called with a user or role specific message.
        if (!wfrUserAcls.ContainsKey(userOrRoleId))
        {
            if (byUser)
            {
                ThrowError(ResourceExternal.LoadResString("R21224", "该用户没有指定到人的权限"));
            }
            else
            {
                ThrowError(ResourceExternal.LoadResString("R21236", "该角色没有设置权限"));
            }
        }

        // Each target id goes through int.Parse, so an empty or non-numeric piece in toIds throws
        // a FormatException before any transaction begins.
        string[] idArr = toIds.Split(',');
        cBOAcl srcAcl = wfrUserAcls[userOrRoleId];
        Dictionary<int, cBOAcl> distAcl = new Dictionary<int, cBOAcl>();
        int aclCount = 0;
        foreach (cBOAci item in srcAcl)
        {
            foreach (string destId in idArr)
            {
                cBOAcl destAcl1 = null;

                if (wfrUserAcls.ContainsKey(int.Parse(destId)))
                {
                    destAcl1 = wfrUserAcls[int.Parse(destId)];
                }
                // A target with no rows at all, or without this object, gets the entry queued;
                // aclCount counts every queued copy so that the AuthIds can be taken in one call.
                if (destAcl1 == null || !destAcl1.ContainsId(item.ObjId))
                {
                    if (!distAcl.ContainsKey(int.Parse(destId)))
                    {
                        distAcl.Add(int.Parse(destId), new cBOAcl());
                    }
                    // The key joins target id and ObjId as text; example: target "8" and ObjId 12
                    // give "812". The id argument is 0.
                    distAcl[int.Parse(destId)].Add(destId + item.ObjId.ToString(), item, 0);
                    aclCount++;
                }
            }
        }
        // Nothing is missing for any target, so no ids are requested and no rows are written.
        if (distAcl.Count == 0)
        {
            return true;
        }

        // Clearing the buffers lets the new rows start at index 0, which the loop below relies on.
        ClearValuesAndFilter();

        // aclCount consecutive AuthIds are requested, then aclCount is reset and reused as the row
        // index. Example: two targets missing three objects each give ids start to start+5 on rows
        // 0 to 5.
        int start = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdAuthId, aclCount);
        aclCount = 0;
        foreach (int item in distAcl.Keys)
        {
            for (int i = 0; i < distAcl[item].Count; i++)
            {
                aci = distAcl[item].Item(i);
                // The target id is passed as userOrRoleId, so the new row belongs to the target
                // while the other permission columns come from the source entry.
                _SetBO_Acl(aci, item, byUser, start, aclCount);
                start++;
                aclCount++;
            }
        }

        bool bIntrans = false;

        try
        {
            BeginTrans(ref bIntrans);
            // Both tables are inserted with Add2DB; a failure calls ThrowError inside the try, and
            // the catch turns any exception into SetErr and a false result.
            if (!acl.Add2DB())
            {
                ThrowError(acl.ErrInfo);
            }

            BOTable t = SubTable("ES_AclDept");
            if (!t.Add2DB())
            {
                ThrowError(t.ErrInfo);
            }

            return CommitTrans(ref bIntrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cBo.CopyAuth: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bIntrans);
        }
    }

    /// <summary>
    /// Loads the single object whose RtId equals rtId, with its ACL entries when withAcl is true;
    /// design ACL data is never loaded here. Returns null when GetOne fails.
    /// </summary>
    public cBO GetOneByRtId(string rtId, bool withAcl = false)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("RtId", rtId, "=");

        if (!GetOne())
        {
            return null;
        }
        cBO bo = new cBO();

        // Reads row 0, the first row GetOne loaded.
        _GetBO0(ref bo, 0, withAcl, false);

        return bo;
    }
}
