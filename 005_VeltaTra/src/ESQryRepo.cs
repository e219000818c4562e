/*
 * Loads, saves, deletes and runs saved report queries whose data spreads over an object main table
 * and several subtables: the query header, its stored spec, data-set subtables, fields, field
 * links and per-user ACL rows. Init_ declares that layout, and the private _GetBO and _SetBO pair
 * maps between those rows and a cESQry object. Each public getter clears values and filters, sets
 * one filter, fetches, then calls _GetBO. Save and Delete run in one transaction that the Connect
 * and JoinTrans overrides share with an auto-task repository and a data-reference helper, so
 * schedules and references commit with the query. GetData turns filter objects, keywords and
 * record ids into SQL conditions for the stored spec; GetTxtFile and the reminder methods build on
 * it to export files and queue mail, SMS and IM notices.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

/// <summary>
/// ESQryRepo：Excel报表Repository
/// </summary>

public class ESQryRepo : cBORepo
{
    // Data types of the id, number, name and time columns that the query tables share.
    private const ESDataTypes ESTypeHomeInfoId = ESDataTypes.esTypeInt;
    private const ESDataTypes ESTypeHomeInfoNo = ESDataTypes.esTypeString;
    private const ESDataTypes ESTypeHomeInfoName = ESDataTypes.esTypeString;
    private const ESDataTypes ESTypeHomeInfoDateTime = ESDataTypes.esTypeDate;
    cBO m_oBO = new cBO();
    /// <summary>
    /// Handles the auto-task record and schedule behind a query's reminders. Each Connect and
    /// JoinTrans override hands it this repository's connection, so the task saves and deletes
    /// inside Save and Delete commit or roll back together with the query rows.
    /// </summary>
    ESAutoTaskRepo m_oAutoTaskRepo = new ESAutoTaskRepo();
    /// <summary>
    /// Records which rule tables and fields a query and its field links refer to; Save calls
    /// SetDataRef on it inside the same transaction as the query write.
    /// </summary>
    ESDataRef m_oDataRef = new ESDataRef();

    /// <summary>
    /// The base connect runs first, and only then are the two helpers joined, so they receive the
    /// accessor that call leaves in m_oDba rather than an empty one.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        m_oAutoTaskRepo.JoinTrans(this);
        m_oDataRef.JoinTrans(m_oDba);
    }

    /// <summary>
    /// Unlike the other overloads, the auto-task repository is connected to the accessor here
    /// instead of being joined to this repository object.
    /// </summary>
    public new void Connect(IDBAccessor dba)
    {
        base.Connect(dba);
        m_oAutoTaskRepo.Connect(m_oDba);
        m_oDataRef.JoinTrans(m_oDba);
    }

    /// <summary>
    /// Local connections follow the same order as Connect: base first, then the auto-task
    /// repository joins this object and the data-reference helper joins m_oDba.
    /// </summary>
    public new void ConnectLocal(string key = "", string fileName = "")
    {
        base.ConnectLocal(key, fileName);
        m_oAutoTaskRepo.JoinTrans(this);
        m_oDataRef.JoinTrans(m_oDba);
    }

    /// <summary>
    /// Joining an outside accessor still ties both helpers to this repository's state, so a later
    /// CommitTrans on that accessor covers the task and reference writes too.
    /// </summary>
    public new void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);
        m_oAutoTaskRepo.JoinTrans(this);
        m_oDataRef.JoinTrans(m_oDba);
    }

    /// <summary>
    /// Here the given operator is passed straight to both helpers instead of this repository, so
    /// all three take part in that operator's transaction.
    /// </summary>
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        m_oAutoTaskRepo.JoinTrans(x);
        m_oDataRef.JoinTrans(x);
    }

    //==private
    protected override void Init_()
    {
        // Base layout is registered first; the calls below add the subtables, and every AddFk here
        // comes after the AddSubTable calls for both tables it links.
        base.Init_();

        //下面【主表】是主表(方便起见，创建时表名=视图名，视图名前面不加ES_

        AddSubTable("ES_StdQry", "ES_v_Qry", "", "", true, BOSet.Enum_SaveAction.add_upd);
        AddFldInSub("ES_StdQry", "StdId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdQry", "ObjId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQry", "ClassId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQry", "HasGrp", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        // QryNo is capped at 20 characters and is made an alternate key further down, so two
        // queries cannot share a number in this table.
        AddFldInSub("ES_StdQry", "QryNo", ESTypeHomeInfoNo, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        // AutoRmd, TaskId and the three RmdBy flags drive Save: with AutoRmd set an auto task is
        // saved and its id stored in TaskId, otherwise any existing task is deleted and TaskId
        // returns to 0.
        AddFldInSub("ES_StdQry", "AutoRmd", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQry", "TaskId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQry", "RmdByIm", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQry", "RmdByEmail", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQry", "RmdBySm", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQry", "RmdCon", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQry", "IsDistinct", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        // These four text columns hold the notice templates that CreateNotice_Im,
        // CreateNotice_Email and CreateNotice_Sm fill in; an empty value makes those methods fall
        // back to DefaultNotice.
        AddFldInSub("ES_StdQry", "ImSpec", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "EmailTitle", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "EmailBody", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "SmSpec", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "UpdTime", ESTypeHomeInfoDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQry", "ShowByFilter", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);

        // StdId is registered a second time, now with the trailing true flag that every column of
        // this batch carries. _GetBO reads the data-set settings, namely DsType, DtId, Filter,
        // Alias, Expr, GrpExpr, UseIsNull, MbEnable and DtName, from these columns.
        AddFldInSub("ES_StdQry", "StdId", ESTypeHomeInfoId, "", "", 0, false, CESEnum_SysId.none, true);
        //默认数据源【视图，包括视图名，视图ID，视图别名，】
        AddFldInSub("ES_StdQry", "StdName", ESTypeHomeInfoName, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "DsType", ESTypeHomeInfoId, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "DtId", ESTypeHomeInfoId, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "Alias", ESTypeHomeInfoName, "", "", 200, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "Filter", ESTypeHomeInfoName, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "Expr", ESTypeHomeInfoName, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "GrpExpr", ESTypeHomeInfoName, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "UseIsNull", ESTypeHomeInfoId, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "MbEnable", ESTypeHomeInfoId, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "DtName", ESTypeHomeInfoName, "", "", 0, false, CESEnum_SysId.none, true);

        // Ties the header row to the main object record through ObjId with a cascade delete
        // action; Delete filters the main table on this same ObjId before calling the base Delete.
        AddFk("ES_StdQry", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        AddAk("ES_StdQry", "QryNo");

        //配置
        AddSubTable("ES_FillStd", "", "", "", false, BOSet.Enum_SaveAction.add_upd);
        AddFldInSub("ES_FillStd", "StdId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_FillStd", "StdName", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100);
        AddFldInSub("ES_FillStd", "StdType", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "DsType", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "DtId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "Alias", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        // The data filter is limited to 1500 characters, while Expr and GrpExpr are declared
        // without a length argument.
        AddFldInSub("ES_FillStd", "Filter", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInSub("ES_FillStd", "Expr", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "CreUId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "CreUName", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50);
        AddFldInSub("ES_FillStd", "CreTime", ESTypeHomeInfoDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        //跨应用与插件场景，清单显示方式会在插件中发生改变，需要记住修改人
        AddFldInSub("ES_FillStd", "UpdUId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "UpdUName", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50);
        AddFldInSub("ES_FillStd", "UpdTime", ESTypeHomeInfoDateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "", 0);
        AddFldInSub("ES_FillStd", "GrpExpr", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "UseIsNull", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        AddFk("ES_StdQry", "ES_FillStd", "StdId", "StdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        //数据集
        AddSubTable("ES_StdQrySubTab", "ES_v_StdQrySubTab", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "Num");
        //下面【子表】是子表(方便起见，创建时表名=视图名，视图名前面不加ES_
        AddFldInSub("ES_StdQrySubTab", "StdId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdQrySubTab", "DtId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdQrySubTab", "Alias", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_StdQrySubTab", "LabelColor", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQrySubTab", "Expr", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQrySubTab", "JoinCond", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQrySubTab", "Num", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQrySubTab", "IsDistinct", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdQrySubTab", "UpdTime", ESTypeHomeInfoDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        // DtName carries the trailing flag, like the view columns of ES_StdQry; _GetBO_SubTab
        // copies it into each cESQrySubTab, and the keyword and filter builders use it to qualify
        // column names.
        AddFldInSub("ES_StdQrySubTab", "DtName", ESTypeHomeInfoName, "", "", 0, false, CESEnum_SysId.none, true);

        AddFk("ES_StdQry", "ES_StdQrySubTab", "StdId", "StdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        //字段
        AddSubTable("ES_StdFld", "ES_v_StdFld", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "Num");
        //下面【子表】是子表
        AddFldInSub("ES_StdFld", "FldId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "StdId", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "OrdType", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdFld", "GrpInList", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        //列表是否隐藏
        AddFldInSub("ES_StdFld", "HiddenInList", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdFld", "Num", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdFld", "IsFilter", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdFld", "DataFormat", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdFld", "Alias", ESTypeHomeInfoName, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_StdFld", "UpdTime", ESTypeHomeInfoDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_StdFld", "DispTotal", ESTypeHomeInfoId, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        // Name, type and source columns carry the trailing flag. RealName is the column name used
        // in generated SQL, while FldName or Alias is the name matched against result-set columns.
        AddFldInSub("ES_StdFld", "FldName", ESTypeHomeInfoName, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdFld", "BaseType", ESTypeHomeInfoId, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdFld", "RealName", ESTypeHomeInfoName, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdFld", "DtId", ESTypeHomeInfoId, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdFld", "SpecialBaseType", ESTypeHomeInfoId, "", "", 0, false, CESEnum_SysId.none, true);
        // LinkType and LinkOpSpec are written by Save and UpdateLinkOpCond; a field with no links
        // is forced to the no-link type before it is saved.
        AddFldInSub("ES_StdFld", "LinkType", ESTypeHomeInfoId);
        AddFldInSub("ES_StdFld", "LinkOpSpec", ESTypeHomeInfoName);
        AddFk("ES_StdQry", "ES_StdFld", "StdId", "StdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // Per-user ACL rows for a query. The save action is none and the delete action of the key
        // is none, so these rows are only read; GetOne filters them by UserId, and
        // _GetBO_CanExport and _GetBO_CanPrint scan them.
        AddSubTable("ES_v_QryAclUser", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        AddFldInSub("ES_v_QryAclUser", "StdId", ESTypeHomeInfoId, "", "", 0);
        AddFldInSub("ES_v_QryAclUser", "RoleId", ESTypeHomeInfoId, "", "", 0);
        AddFldInSub("ES_v_QryAclUser", "UserId", ESTypeHomeInfoId, "", "", 0);
        AddFldInSub("ES_v_QryAclUser", "R", ESTypeHomeInfoId, "", "", 0);
        AddFldInSub("ES_v_QryAclUser", "Export", ESTypeHomeInfoId, "", "", 0);
        AddFldInSub("ES_v_QryAclUser", "Prt", ESTypeHomeInfoId, "", "", 0);
        AddFk("ES_StdQry", "ES_v_QryAclUser", "StdId", "StdId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);

        // The key maps the header's StdId onto QryId in ES_MbQry, with a cascade delete action.
        AddSubTable("ES_MbQry", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        AddFldInSub("ES_MbQry", "QryId", ESTypeHomeInfoId, "", "", 0, true);
        AddFk("ES_StdQry", "ES_MbQry", "StdId", "QryId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        //关联列明细
        AddSubTable("ES_QryFldLink", "ES_v_QryFldLink", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many);
        AddFldInSub("ES_QryFldLink", "FldId", ESTypeHomeInfoId, "", "", 0, true);
        AddFldInSub("ES_QryFldLink", "StdId", ESTypeHomeInfoId, "", "", 0, true);
        AddFldInSub("ES_QryFldLink", "No", ESTypeHomeInfoId, "", "", 0, true);
        AddFldInSub("ES_QryFldLink", "RtId", ESTypeHomeInfoName, "", "", 20);
        AddFldInSub("ES_QryFldLink", "Url", ESTypeHomeInfoName, "", "", 200);
        AddFldInSub("ES_QryFldLink", "Para", ESTypeHomeInfoName, "", "", 1000);
        AddFldInSub("ES_QryFldLink", "EditMode", ESTypeHomeInfoId);
        AddFldInSub("ES_QryFldLink", "LinkIgnoreFill", ESTypeHomeInfoId);
        AddFldInSub("ES_QryFldLink", "OpCond", ESTypeHomeInfoName);
        AddFldInSub("ES_QryFldLink", "CheckAuth", ESTypeHomeInfoId);
        AddFldInSub("ES_QryFldLink", "RtName", ESTypeHomeInfoName, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_QryFldLink", "UpdTime", ESTypeHomeInfoDateTime, "", "", 0);

        AddFk("ES_StdQry", "ES_QryFldLink", "StdId", "StdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }
    /// <summary>
    /// Left empty; loading is done by _GetBO, which every public getter calls directly after its
    /// fetch.
    /// </summary>
    protected override void GetBO_()
    {
    }
    /// <summary>
    /// Builds one cESQry from the fetched rows. The main-table record at index supplies the base
    /// object fields, the ES_StdQry row with the same ObjId supplies the query settings, and the
    /// remaining subtables supply data sets, fields and ACL flags.
    /// </summary>
    private cESQry _GetBO(int index = 0, bool withFld = true)
    {
        cESQry oBO = new cESQry();
        cBO oESBO = oBO;
        // The base fields, ObjId among them, must be filled first, because the loop below uses
        // oBO.ObjId to pick the matching header row.
        _GetBO0(ref oESBO, index, true, true);

        BOTable subTabStdQry = SubTable("ES_StdQry");
        // The loop does not stop at the first match, so if several header rows share the ObjId the
        // last one wins; with no match the query keeps its default Id of 0 and no subtables or
        // fields attach.
        for (int rdx = 0; rdx < subTabStdQry.RecordNum; rdx++)
        {
            if (subTabStdQry.GetFldValue<int>("ObjId", rdx) == oBO.ObjId)
            {
                oBO.Id = subTabStdQry.GetFldValue<int>("StdId", rdx);
                // Id_0 keeps the id as loaded; _SetBO passes it as the second value for StdId, and
                // CopyNew resets it to 0 along with Id.
                oBO.Id_0 = oBO.Id;
                oBO.Ds.DsType = subTabStdQry.GetFldValue<int>("DsType", rdx);
                oBO.Ds.DtId = subTabStdQry.GetFldValue<int>("DtId", rdx);
                oBO.Ds.DtFilter = subTabStdQry.GetFldValue<string>("Filter", rdx);
                oBO.Ds.DtName = subTabStdQry.GetFldValue<string>("DtName", rdx);
                oBO.Ds.UseIsNull = subTabStdQry.GetFldValue<int>("UseIsNull", rdx) != 0;
                oBO.Ds.Alias = subTabStdQry.GetFldValue<string>("Alias", rdx);
                oBO.Spec = subTabStdQry.GetFldValue<string>("Expr", rdx);
                oBO.GrpSpec = subTabStdQry.GetFldValue<string>("GrpExpr", rdx);
                oBO.HasGrp = subTabStdQry.GetFldValue<int>("HasGrp", rdx) != 0;
                oBO.AutoRmd = subTabStdQry.GetFldValue<int>("AutoRmd", rdx) != 0;
                oBO.TaskId = subTabStdQry.GetFldValue<int>("TaskId", rdx);
                // TaskId_0 keeps the loaded task id, next to TaskId, so _SetBO can pass both
                // values for the TaskId column.
                oBO.TaskId_0 = oBO.TaskId;
                oBO.RmdByIm = subTabStdQry.GetFldValue<int>("RmdByIm", rdx) != 0;
                oBO.RmdByMail = subTabStdQry.GetFldValue<int>("RmdByEmail", rdx) != 0;
                oBO.RmdBySm = subTabStdQry.GetFldValue<int>("RmdBySm", rdx) != 0;
                oBO.RmdCon = subTabStdQry.GetFldValue<int>("RmdCon", rdx);
                oBO.Ds.IsDistinct = subTabStdQry.GetFldValue<int>("isDistinct", rdx) != 0;
                oBO.ImSpec = subTabStdQry.GetFldValue<string>("ImSpec", rdx);
                oBO.EmailTitle = subTabStdQry.GetFldValue<string>("EmailTitle", rdx);
                oBO.EmailBody = subTabStdQry.GetFldValue<string>("EmailBody", rdx);
                oBO.SmSpec = subTabStdQry.GetFldValue<string>("SmSpec", rdx);
                oBO.ShowByFilter = subTabStdQry.GetFldValue<int>("ShowByFilter", rdx) != 0;
                oBO.MbEnable = subTabStdQry.GetFldValue<int>("MbEnable", rdx) != 0;
            }
        }
        // Subtables must be attached before fields, since _GetBO_Flds hands each field of an extra
        // data table to AddSubTabFld, which needs that subtable already present.
        _GetBO_SubTab(ref oBO);
        if (withFld) { _GetBO_Flds(ref oBO); }
        // Both flags are computed from the ACL rows that the caller loaded; without a matching row
        // each stays false.
        _GetBO_CanExport(ref oBO);
        _GetBO_CanPrint(ref oBO);
        return oBO;
    }

    /// <summary>
    /// Turns every ES_StdFld row whose StdId matches the query into a cESQryFld with its links.
    /// Fields of the main data table go to the query's own list, and all others go to the subtable
    /// that has the same DtId.
    /// </summary>
    private void _GetBO_Flds(ref cESQry x)
    {
        BOTable fldTable = null;
        fldTable = SubTable("ES_StdFld");
        BOTable fldLinkTable = SubTable("ES_QryFldLink");

        cESQryFld theFld = null;

        // Matching uses x.Id, which _GetBO has just set from the header row, so this must run
        // after that loop.
        for (int rdx = 0; rdx < fldTable.RecordNum; rdx++)
        {
            if (fldTable.GetFldValue<int>("StdId", rdx) == x.Id)
            {
                theFld = new cESQryFld();
                theFld.FldId = fldTable.GetFldValue<int>("FldId", rdx);
                theFld.OrdType = (CESEnum_OrdType)fldTable.GetFldValue<int>("OrdType", rdx);
                theFld.IsGrp = fldTable.GetFldValue<int>("GrpInList", rdx) != 0;
                theFld.Hidden = fldTable.GetFldValue<int>("HiddenInList", rdx) != 0;
                theFld.IsFilter = fldTable.GetFldValue<int>("IsFilter", rdx) != 0;
                theFld.Num = fldTable.GetFldValue<int>("Num", rdx);
                theFld.FldName = fldTable.GetFldValue<string>("FldName", rdx);
                theFld.BaseType = (CESEnum_BaseType)fldTable.GetFldValue<int>("BaseType", rdx);
                theFld.RealName = fldTable.GetFldValue<string>("RealName", rdx);
                theFld.DtId = fldTable.GetFldValue<int>("DtId", rdx);
                theFld.DataFormat = fldTable.GetFldValue<string>("DataFormat", rdx);
                theFld.Alias = fldTable.GetFldValue<string>("Alias", rdx);
                theFld.StdId = fldTable.GetFldValue<int>("StdId", rdx);
                theFld.OpCondSpecLinkRt = fldTable.GetFldValue<string>("LinkOpSpec", rdx);

                // Every link row is offered to _GetBO_FldLink, which adds only the rows whose
                // StdId and FldId both equal this field's; the scan is all link rows times all
                // fields.
                for (int rdx_1 = 0; rdx_1 < fldLinkTable.RecordNum; rdx_1++)
                {
                    _GetBO_FldLink(ref theFld, rdx_1);
                }
                theFld.SpecialBaseType = (CESEnum_SpecialBaseType)fldTable.GetFldValue<int>("SpecialBaseType", rdx);
                theFld.LinkType = (Enum_LinkType)fldTable.GetFldValue<int>("LinkType", rdx);
                theFld.DispTotal = fldTable.GetFldValue<int>("DispTotal",rdx) != 0;



                // Example: with a main DtId of 10, a field with DtId 10 goes to x.Flds, and a
                // field with DtId 12 goes to the subtable whose DtId is 12.
                if (theFld.DtId == x.Ds.DtId)
                {
                    x.AddFld(theFld);
                }
                else
                {
                    x.AddSubTabFld(theFld.DtId, theFld);
                }
            }
        }
    }
    /// <summary>
    /// Creates one cESQrySubTab for each ES_StdQrySubTab row of this query, in row order, and
    /// copies its expression, join condition and display settings.
    /// </summary>
    private void _GetBO_SubTab(ref cESQry x)
    {
        BOTable subTable = null;

        subTable = SubTable("ES_StdQrySubTab");

        cESQrySubTab theSubTab = null;

        for (int rdx = 0; rdx < subTable.RecordNum; rdx++)
        {
            if (subTable.GetFldValue<int>("StdId", rdx) == x.Id)
            {
                theSubTab = new cESQrySubTab();
                theSubTab.StdId = subTable.GetFldValue<int>("StdId", rdx);
                theSubTab.DtId = subTable.GetFldValue<int>("DtId", rdx);
                theSubTab.Alias = subTable.GetFldValue<string>("Alias", rdx);
                theSubTab.LabelColor = subTable.GetFldValue<int>("LabelColor", rdx);
                theSubTab.Expr = subTable.GetFldValue<string>("Expr", rdx);
                theSubTab.JoinCond = subTable.GetFldValue<string>("JoinCond", rdx);
                theSubTab.Num = subTable.GetFldValue<int>("Num", rdx);
                theSubTab.DtName = subTable.GetFldValue<string>("DtName", rdx);
                // IsDistinct is stored as an integer, and any nonzero value reads as true.
                theSubTab.IsDistinct = subTable.GetFldValue<int>("IsDistinct", rdx) != 0;
                x.AddSubTab(theSubTab);
            }
        }
    }
    /// <summary>
    /// Sets bExport when at least one ACL row for this query has a nonzero Export. When GetOne
    /// filters the ACL view by user, that means any of that user's grants allows export.
    /// </summary>
    private void _GetBO_CanExport(ref cESQry x)
    {
        x.bExport = false;
        BOTable tabAcl = SubTable("ES_v_QryAclUser");
        for (int i = 0; i < tabAcl.RecordNum; i++)
        {
            if (tabAcl.GetFldValue<int>("StdId", i) == x.Id
                && tabAcl.GetFldValue<int>("Export", i) != 0)
            {
                x.bExport = true;
                return;
            }
        }
    }

    /// <summary>
    /// Same rule as _GetBO_CanExport, but for the Prt column: the first nonzero match sets bPrint
    /// and stops the scan.
    /// </summary>
    private void _GetBO_CanPrint(ref cESQry x)
    {
        x.bPrint = false;
        BOTable tabAcl = SubTable("ES_v_QryAclUser");
        for (int i = 0; i < tabAcl.RecordNum; i++)
        {
            if (tabAcl.GetFldValue<int>("StdId", i) == x.Id
                && tabAcl.GetFldValue<int>("Prt", i) != 0)
            {
                x.bPrint = true;
                return;
            }
        }
    }

    /// <summary>
    /// Checks a single ES_QryFldLink row and adds it to fld.FldLinks only when the row belongs to
    /// this field of this query. The collection is keyed by LinkRtId.
    /// </summary>
    private void _GetBO_FldLink(ref cESQryFld fld, int index = 0)
    {
        BOTable oTable = SubTable("ES_QryFldLink");
        if (oTable.GetFldValue<int>("StdId", index) == fld.StdId &&
           oTable.GetFldValue<int>("FldId", index) == fld.FldId)
        {
            cQryFldLink oLink = new cQryFldLink();
            oLink.CheckAuth = oTable.GetFldValue<int>("CheckAuth", index) != 0;
            oLink.OpCond = oTable.GetFldValue<string>("OpCond", index);
            oLink.LinkIgnoreFill = oTable.GetFldValue<int>("LinkIgnoreFill", index) != 0;
            oLink.LinkEditMode = (CESEnum_linkOpenType)oTable.GetFldValue<int>("EditMode", index);
            oLink.LinkPara = oTable.GetFldValue<string>("Para", index);
            oLink.LinkToUrl = oTable.GetFldValue<string>("Url", index);
            oLink.LinkRtId = oTable.GetFldValue<string>("RtId", index);
            oLink.LinkRtName = oTable.GetFldValue<string>("RtName", index);
            fld.FldLinks.Add(oLink.LinkRtId, oLink);
        }
    }

    protected override void SetBO_()
    {
    }
    /// <summary>
    /// Writes a cESQry into the subtable buffers before Add or Update: header rows go to row 0 of
    /// ES_FillStd and ES_StdQry, then main fields, data sets and their fields are appended with
    /// running numbers. Booleans are stored as 1 or 0.
    /// </summary>
    private void _SetBO(cESQry x)
    {
        cBO oESBO = x;
        // The designer ACL is refreshed on the object before the base mapping writes it, so
        // _SetBO0 sees the current designer ids and names.
        oESBO.RefreshDesignAcl_(oESBO.DesignerIds, oESBO.DesignerNames, false, false, false);
        _SetBO0(ref oESBO, true, true);

        int rdx = 0;
        BOTable subTab = SubTable("ES_FillStd");
        // StdId gets both the current and the loaded id, and the same pattern follows for StdName
        // and, further down, TaskId.
        subTab.SetFldValue("StdId", x.Id, x.Id_0, rdx);
        subTab.SetFldValue("StdName", x.Name, x.Name_0, rdx);
        subTab.SetFldValue("StdType", (object)6, (object)6, rdx);
        subTab.SetFldValue("DsType", x.Ds.DsType, rdx);
        subTab.SetFldValue("DtId", x.Ds.DtId, rdx);
        subTab.SetFldValue("Alias", x.Ds.Alias, rdx);
        subTab.SetFldValue("Filter", x.Ds.DtFilter, rdx);
        subTab.SetFldValue("UseIsNull", x.Ds.UseIsNull == true ? 1 : 0, rdx);//客户端需要
        subTab.SetFldValue("Expr", x.Spec, rdx);
        subTab.SetFldValue("GrpExpr", x.GrpSpec, rdx);

        subTab = SubTable("ES_StdQry");
        subTab.SetFldValue("StdId", x.Id, x.Id_0, rdx);
        subTab.SetFldValue("ObjId", x.ObjId, rdx);
        // ES_StdQry is written into the same row index 0, so each save writes exactly one header
        // row in each of the two header tables.
        subTab.SetFldValue("HasGrp", x.HasGrp == true ? 1 : 0, rdx);
        subTab.SetFldValue("QryNo", x.No, rdx);
        subTab.SetFldValue("AutoRmd", x.AutoRmd == true ? 1 : 0, rdx);
        subTab.SetFldValue("TaskId", x.TaskId, x.TaskId_0, rdx);
        subTab.SetFldValue("RmdByIm", x.RmdByIm == true ? 1 : 0, rdx);
        subTab.SetFldValue("RmdByEmail", x.RmdByMail == true ? 1 : 0, rdx);
        subTab.SetFldValue("RmdBySm", x.RmdBySm == true ? 1 : 0, rdx);
        subTab.SetFldValue("RmdCon", x.RmdCon, rdx);
        subTab.SetFldValue("IsDistinct", x.Ds.IsDistinct == true ? 1 : 0, rdx);
        subTab.SetFldValue("ImSpec", x.ImSpec, rdx);
        subTab.SetFldValue("EmailTitle", x.EmailTitle, rdx);
        subTab.SetFldValue("EmailBody", x.EmailBody, rdx);
        subTab.SetFldValue("SmSpec", x.SmSpec, rdx);
        subTab.SetFldValue("ShowByFilter", x.ShowByFilter == true ? 1 : 0, rdx);

        subTab = SubTable("ES_StdFld");
        BOTable subTabLink = SubTable("ES_QryFldLink");
        // Field and link row counters start after any rows the buffers already hold, and both keep
        // counting through the data-set loop below.
        int rdxFld = subTab.RecordNum;
        int rdxLink = subTabLink.RecordNum;
        foreach (var item in x.Flds)
        {
            subTab.SetFldValue("FldId", item.FldId, rdxFld);
            subTab.SetFldValue("StdId", x.Id, rdxFld);
            subTab.SetFldValue("OrdType", (int)item.OrdType, rdxFld);
            subTab.SetFldValue("GrpInList", item.IsGrp == true ? 1 : 0, rdxFld);
            subTab.SetFldValue("HiddenInList", item.Hidden == true ? 1 : 0, rdxFld);
            subTab.SetFldValue("IsFilter", item.IsFilter == true ? 1 : 0, rdxFld);
            // Num is the row position plus one, so with two main fields and one data set of three
            // fields, main fields get Num 1 and 2 and the data-set fields get 3, 4 and 5.
            subTab.SetFldValue("Num", rdxFld + 1, rdxFld);
            subTab.SetFldValue("DataFormat", item.DataFormat, rdxFld);
            subTab.SetFldValue("Alias", item.Alias, rdxFld);
            subTab.SetFldValue("LinkType", item.LinkType, rdxFld);
            subTab.SetFldValue("LinkOpSpec", item.OpCondSpecLinkRt, rdxFld);
            subTab.SetFldValue("DispTotal", item.DispTotal == true ? 1 : 0, rdxFld);
            rdxFld++;
            // Link numbers run across all fields: if the first field has two links and the second
            // has one, their No values are 1, 2 and 3.
            foreach (var subFldLink in item.FldLinks)
            {
                subTabLink.SetFldValue("FldId", item.FldId, rdxLink);
                subTabLink.SetFldValue("StdId", x.Id, rdxLink);
                subTabLink.SetFldValue("No", rdxLink + 1, rdxLink);
                subTabLink.SetFldValue("RtId", subFldLink.LinkRtId, rdxLink);
                subTabLink.SetFldValue("Url", subFldLink.LinkToUrl, rdxLink);
                subTabLink.SetFldValue("Para", subFldLink.LinkPara, rdxLink);
                subTabLink.SetFldValue("EditMode", subFldLink.LinkEditMode, rdxLink);
                subTabLink.SetFldValue("LinkIgnoreFill", subFldLink.LinkIgnoreFill, rdxLink);
                subTabLink.SetFldValue("OpCond", subFldLink.OpCond, rdxLink);
                subTabLink.SetFldValue("CheckAuth", subFldLink.CheckAuth == true ? 1 : 0, rdxLink);
                rdxLink++;
            }
        }
        // Keeps the ES_StdFld buffer because subTab is reused for the data-set table, while
        // data-set fields still go into ES_StdFld.
        BOTable subTabFld = subTab;
        subTab = SubTable("ES_StdQrySubTab");
        int rdxSubtab = subTab.RecordNum;
        foreach (var item in x.SubTabs)
        {
            subTab.SetFldValue("StdId", x.Id, rdxSubtab);
            subTab.SetFldValue("DtId", item.DtId, rdxSubtab);
            subTab.SetFldValue("Alias", item.Alias, rdxSubtab);
            // A LabelColor of 0 is stored as -1; any other value is written as it is.
            subTab.SetFldValue("LabelColor", (item.LabelColor == 0 ? -1 : item.LabelColor), rdxSubtab);
            subTab.SetFldValue("Expr", item.Expr, rdxSubtab);
            subTab.SetFldValue("JoinCond", item.JoinCond, rdxSubtab);
            subTab.SetFldValue("Num", rdxSubtab + 1, rdxSubtab);
            subTab.SetFldValue("IsDistinct", item.IsDistinct == true ? 1 : 0, rdxSubtab);
            rdxSubtab++;

            // Data-set fields continue the same rdxFld sequence, so their rows and Num values
            // follow straight after the main fields.
            foreach (var item2 in item.Flds)
            {
                subTabFld.SetFldValue("FldId", item2.FldId, rdxFld);
                subTabFld.SetFldValue("StdId", x.Id, rdxFld);
                subTabFld.SetFldValue("OrdType", (int)item2.OrdType, rdxFld);
                subTabFld.SetFldValue("GrpInList", item2.IsGrp == true ? 1 : 0, rdxFld);
                subTabFld.SetFldValue("HiddenInList", item2.Hidden == true ? 1 : 0, rdxFld);
                subTabFld.SetFldValue("IsFilter", item2.IsFilter == true ? 1 : 0, rdxFld);
                subTabFld.SetFldValue("Num", rdxFld + 1, rdxFld);
                subTabFld.SetFldValue("DataFormat", item2.DataFormat, rdxFld);
                subTabFld.SetFldValue("Alias", item2.Alias, rdxFld);
                subTabFld.SetFldValue("LinkType", item2.LinkType, rdxFld);
                subTabFld.SetFldValue("LinkOpSpec", item2.OpCondSpecLinkRt, rdxFld);
                subTabFld.SetFldValue("DispTotal", item2.DispTotal == true ? 1 : 0, rdxFld);
                rdxFld++;

                foreach (var subFldLink in item2.FldLinks)
                {
                    // Fetches the same ES_QryFldLink buffer as subTabLink, and rdxLink keeps
                    // counting from where the main-field links stopped.
                    BOTable subTabLink1 = SubTable("ES_QryFldLink");
                    subTabLink1.SetFldValue("FldId", item2.FldId, rdxLink);
                    subTabLink1.SetFldValue("StdId", x.Id, rdxLink);
                    subTabLink1.SetFldValue("No", rdxLink + 1, rdxLink);
                    subTabLink1.SetFldValue("RtId", subFldLink.LinkRtId, rdxLink);
                    subTabLink1.SetFldValue("Url", subFldLink.LinkToUrl, rdxLink);
                    subTabLink1.SetFldValue("Para", subFldLink.LinkPara, rdxLink);
                    subTabLink1.SetFldValue("EditMode", subFldLink.LinkEditMode, rdxLink);
                    subTabLink1.SetFldValue("LinkIgnoreFill", subFldLink.LinkIgnoreFill, rdxLink);
                    subTabLink1.SetFldValue("OpCond", subFldLink.OpCond, rdxLink);
                    subTabLink1.SetFldValue("CheckAuth", subFldLink.CheckAuth == true ? 1 : 0, rdxLink);
                    rdxLink++;
                }
            }
        }
    }

    //======
    #region interface function
    public cESQry GetOne(int id, bool withFld = true, int userId = 0, bool isGrp = false)
    {
        // Loads one query by StdId. When userId is given and isGrp is false, the ACL view is
        // fetched for that user only, so the export and print flags reflect that user's grants.
        try
        {
            cESQry theQry = new cESQry();
            // The repository object is reused across calls, so filters and values from an earlier
            // fetch are reset before the new filter is set.
            ClearValuesAndFilter();

            SubTable("ES_StdQry").SetFilter("StdId", id);
            // ES_StdFld is appended to the default subtable list only on request; the ACL view is
            // added below only for a user lookup.
            string tablesToGet = SubTablesToGet_() + (withFld ? ",ES_StdFld" : "");
            if (userId != 0 && !isGrp)
            {
                tablesToGet += ",ES_v_QryAclUser";
                SubTable("ES_v_QryAclUser").SetFilter("UserId", userId);
            }

            // A failed fetch returns null without raising an error here.
            if (!GetOne(false, tablesToGet, "", false))
            {
                return null;
            }
            // _GetBO always runs with index 0 and with fields enabled, whatever withFld was.
            theQry = _GetBO(0, true);

            // Loads the reminder schedule, and clears TaskId when the task no longer exists.
            _GetMoreInfo(ref theQry);

            return theQry;

        }
        catch (Exception ex)
        {
            // Exceptions, including those thrown by _GetMoreInfo, end up here as a customised
            // error and a null result.
            SetErr("Error in cESQry.GetOne: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    public cESQry GetOneByObjId(int objId, bool withFld = true)
    {
        // Looks a query up by its main-table ObjId. This variant adds no ACL rows and does not
        // call _GetMoreInfo, so the Schedule is not loaded.
        try
        {
            cESQry theQry = new cESQry();
            ClearValuesAndFilter();

            MainTable.SetFilter("ObjId", objId);
            string tablesToGet = SubTablesToGet_() + (withFld ? ",ES_StdFld" : "");  //避免后面接着设置条件
            if (!GetOne(false, tablesToGet))
            {
                return null;
            }
            return _GetBO(0, true);
        }
        catch (Exception ex)
        {
            SetErr("Error in cESQry.GetOne: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    public cESQry GetOneByTaskId(int taskId, bool withFld = true)
    {
        // Looks a query up by its auto-task id and loads the schedule; QrySchedule uses this to
        // find the query that a fired task belongs to.
        try
        {
            cESQry theQry = new cESQry();
            ClearValuesAndFilter();

            SubTable("ES_StdQry").SetFilter("TaskId", taskId);
            string tablesToGet = SubTablesToGet_() + (withFld ? ",ES_StdFld" : "");
            if (!GetOne(false, tablesToGet, "", false))
            {
                return null;
            }
            theQry = _GetBO(0, true);

            _GetMoreInfo(ref theQry);

            return theQry;
        }
        catch (Exception ex)
        {
            SetErr("Error in cESQry.GetOneByTaskId: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    public cESQry GetOne(string name, bool withFld = true, int userId = 0, bool isGrp = false)
    {
        // Same flow as the id overload, but it filters the header view on StdName, so the name
        // must match exactly.
        try
        {
            cESQry theQry = new cESQry();
            ClearValuesAndFilter();

            SubTable("ES_StdQry").SetFilter("StdName", name);
            string tablesToGet = SubTablesToGet_() + (withFld ? ",ES_StdFld" : "");
            if (userId != 0 && !isGrp)
            {
                tablesToGet += ",ES_v_QryAclUser";
                SubTable("ES_v_QryAclUser").SetFilter("UserId", userId);
            }
            if (!GetOne(false, tablesToGet, "", false))
            {
                return null;
            }
            theQry = _GetBO(0, true);

            _GetMoreInfo(ref theQry);

            return theQry;
        }
        catch (Exception ex)
        {
            SetErr("Error in cESQry.GetOne: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Loads the schedule of the query's auto task into x.Schedule. A failed lookup throws through
    /// ThrowError, and a task that no longer exists sets both TaskId and TaskId_0 to 0, so a later
    /// Save treats the query as having no task.
    /// </summary>
    private void _GetMoreInfo(ref cESQry x)
    {
        if (x.TaskId != 0)
        {
            ESSchedule oSch = m_oAutoTaskRepo.GetSche(x.TaskId);
            if (oSch == null) { ThrowError(m_oAutoTaskRepo.ErrInfo); }
            if (!oSch.ExistsInDB)
            {
                x.TaskId = 0;
                x.TaskId_0 = 0;
            }
            x.Schedule = oSch;
        }
    }

    public void RefreshSch()
    {

    }
    /// <summary>
    /// Replaces the pending runs of a query's task with one new run at the next due time, then
    /// commits on m_oDba directly; no BeginTrans is called here.
    /// </summary>
    public void RefreshSch(cESQry qry)
    {
        try
        {
            m_oAutoTaskRepo.DeleteUnFinishedSche_(qry.TaskId);

            // The next time is computed from the last processed time; if that lands in the past,
            // for instance 09:00 computed at 10:00, it is computed again from now.
            DateTime lastPTime = m_oAutoTaskRepo.GetLastPTime(qry.TaskId);
            DateTime sTime = qry.Schedule.GetNextTime(lastPTime);
            if (sTime < System.DateTime.Now) { sTime = qry.Schedule.GetNextTime(System.DateTime.Now); }
            m_oAutoTaskRepo.NewSche(qry.TaskId, sTime);
            m_oDba.CommitTrans();
        }
        catch (Exception ex)
        {
            SetErr(ex);
        }
    }

    /// <summary>
    /// Saves a query with its reminder task, field-link references and mobile function entry in one
    /// transaction. The order is: task, field links, query rows, query references, mobile entry,
    /// commit, then log and chart resets after the commit.
    /// </summary>
    public bool Save(ref cESQry x)
    {
        // Records whether this call opened the transaction, so EndTrans in finally only ends what
        // was begun here; the early returns below rely on that.
        bool busedTrans = false;
        try
        {
            x.RefreshDesigner_(m_oConnState);

            BeginTrans(ref busedTrans);
            // With reminders on, the task is saved under the query's name; a TaskId of 0 makes it
            // a new task, and its generated id is copied back into x.TaskId.
            if (x.AutoRmd)
            {
                ESAutoTask oAuto = new ESAutoTask();
                oAuto.TaskType = CESEnum_AutoTaskType.Qry;
                oAuto.Id = x.TaskId;
                oAuto.Id_0 = x.TaskId_0;
                oAuto.Name = x.Name;
                oAuto.Name_0 = x.Name_0;
                oAuto.ExistsInDB = (oAuto.Id != 0);
                oAuto.Schedule = x.Schedule;
                if (!m_oAutoTaskRepo.Save(ref oAuto))
                {
                    ThrowError(m_oAutoTaskRepo.ErrInfo);
                }
                if (x.TaskId == 0)
                {
                    x.TaskId = oAuto.Id;
                }
            }
            else if (x.TaskId != 0)
            {
                // Reminders switched off: the existing task is deleted and TaskId set to 0, so the
                // query rows are saved without it.
                if (!m_oAutoTaskRepo.Delete(x.TaskId))
                {
                    ThrowError(m_oAutoTaskRepo.ErrInfo);
                }
                x.TaskId = 0;
            }

            // One relation object collects the tables and fields that each link spec touches;
            // GetLinkOpSpec_ fills it, and SetDataRef stores it under the field id.
            ESType_RuleRelation oRs = new ESType_RuleRelation();

            for (int i = 0; i < x.FldCount(); i++)
            {
                cESQryFld oFld = x.Fld(i);
                // A field without links is saved as the no-link type; a field with links gets its
                // spec rebuilt and its references refreshed.
                if (oFld.FldLinks.Count == 0)
                {
                    oFld.LinkType = Enum_LinkType.enolink;
                }
                else
                {
                    oFld.OpCondSpecLinkRt = oFld.FldLinks.GetLinkOpSpec_(st, oFld, ref oRs);
                    if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInOpCondRtLink, oFld.FldId.ToString(), oRs.RelaRtts, oRs.RelaRtfs, oRs.RelaDataTables, oRs.RelaDataFields))
                    {
                        SetErr(ErrInfo);
                        return false;
                    }
                }
            }

            // Data-set fields get the same link handling as the main fields above.
            for (int i = 0; i < x.SubTabCount(); i++)
            {
                cESQrySubTab oSubTab = x.SubTabs[i];
                for (int j = 0; j < oSubTab.Flds.Count; j++)
                {
                    cESQryFld oFld = oSubTab.Fld(j);
                    if (oFld.FldLinks.Count == 0)
                    {
                        oFld.LinkType = Enum_LinkType.enolink;
                    }
                    else
                    {
                        oFld.OpCondSpecLinkRt = oFld.FldLinks.GetLinkOpSpec_(st, oFld, ref oRs);
                        if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInOpCondRtLink, oFld.FldId.ToString(), oRs.RelaRtts, oRs.RelaRtfs, oRs.RelaDataTables, oRs.RelaDataFields))
                        {
                            SetErr(ErrInfo);
                            return false;
                        }
                    }
                }
            }

            // ExistsInDB chooses the path; both paths rebuild the spec, assign an id when it is 0
            // and write the rows through _SetBO.
            bool bOK = false;
            if (x.ExistsInDB)
            {
                bOK = _Update(ref x);
            }
            else
            {
                bOK = _Add(ref x);
            }

            if (!bOK)
            {
                return false;
            }

            // References of the query as a whole are stored under its id once the id is known,
            // which for new queries happens inside _Add.
            if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInQry, x.Id.ToString(),
                x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields))
            {
                SetErr(ErrInfo);
                return false;
            }

            MbFuncInfoRepository repo = new MbFuncInfoRepository();
            repo.JoinTrans(m_oDba);
            // The mobile function entry is looked up by the query id as a string; a FuncId of 0
            // means none exists yet.
            MbFuncInfo info = repo.GetFuncInfoByLinkId(x.Id.ToString());
            //增加
            if (info.FuncId == 0 && x.MbEnable)
            {
                // A missing entry is created only when mobile access is enabled; it gets a newly
                // saved empty inventory list and its id in FormList.
                info.LinkId = x.Id.ToString();
                info.FuncName = x.Name;
                info.FuncNo = x.No;
                info.LinkType = 1;
                MbInventoryListRepository repository = new MbInventoryListRepository(st, true);
                repository.JoinTrans(m_oDba);
                MbInventoryList list = new MbInventoryList();
                repository.Save(list);
                info.FormList = list.ListId;
            }
            // Example: MbEnable true on an entry that is disabled counts as a change, while an
            // unchanged flag and name skip the save below.
            bool changed = x.MbEnable != info.Enable;
            info.Enable = x.MbEnable;
            // The function name follows a rename only while it still equals the old query name, so
            // a name edited separately on the entry is kept.
            if (x.Name_0 != x.Name && info.FuncName == x.Name_0 && info.FuncId != 0)
            {
                info.FuncName = x.Name;
                changed = true;
            }
            if (changed && !repo.Save(ref info))
            {
                SetErr(repo.ErrInfo);
                return false;
            }

            // After the commit, AfterSave_ runs and the action is logged; only the chart item
            // reset below still follows.
            bOK = CommitTrans(ref busedTrans);
            if (bOK)
            {
                x.AfterSave_();
                LogAction(54013,
                    x.Name, CESEnum_AppNo.ExcelClient,
                    CESEnum_LogType.UserOperation, "", "", "", true);
                //引用了该查询的图表集，其图表项编号需要重置，否则会有无法反序列化的错误
                if (x.ExistsInDB)
                {
                    // These KPI saves run after the commit, so if one fails the method returns
                    // false although the query itself is already stored. Each item id of every KPI
                    // linked to the query is set to 0 before its save.
                    MbKpiRepository repository = new MbKpiRepository(st);
                    List<MbKpi> list = repository.GetAll(x.Id.ToString());
                    MbKpi kpi = null;
                    for (int i = 0; i < list.Count; i++)
                    {
                        kpi = list[i];
                        for (int j = 0; j < kpi.Items.Count; j++)
                        {
                            kpi.Items[j].ItemId = 0;
                        }
                        if (!repository.Save(ref kpi, false))
                        {
                            SetErr(repository.ErrInfo);
                            return false;
                        }
                    }
                }
            }

            return bOK;

        }
        catch (Exception ex)
        {
            SetErr("Error in ESQry.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions above, and ends the
            // transaction only if this call began it.
            EndTrans(busedTrans);
        }
    }

    /// <summary>
    /// Builds the spec first; an empty spec aborts through ThrowError with the object's own error.
    /// A new id comes from the system id generator only when the object has none.
    /// </summary>
    private bool _Add(ref cESQry x)
    {
        x.GetSpec_(st);
        if (string.IsNullOrEmpty(x.Spec))
        {
            ThrowError(x.ErrInfo);
        }
        if (x.Id == 0)
        {
            x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId);
        }
        x.ObjType = CESEnum_objType.objQry;
        // Buffers are cleared before _SetBO so that its appended field and link rows start from an
        // empty state.
        ClearValues();
        _SetBO(x);

        return Add();
    }

    /// <summary>
    /// Identical preparation to _Add except that Update is called, so an id of 0 still gets a fresh
    /// id here.
    /// </summary>
    private bool _Update(ref cESQry x)
    {
        x.GetSpec_(st);
        if (string.IsNullOrEmpty(x.Spec))
        {
            ThrowError(x.ErrInfo);
        }
        if (x.Id == 0)
        {
            x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId);
        }

        x.ObjType = CESEnum_objType.objQry;
        ClearValues();
        _SetBO(x);

        return Update();
    }

    /// <summary>
    /// Saves only the ACL part of the query through the base UpdAcl and logs the same action code
    /// as Save when it succeeds.
    /// </summary>
    public bool UpdateAcl(ref cESQry x)
    {
        try
        {
            cBO oESBO = x;
            bool bOK = UpdAcl(ref oESBO);
            if (bOK)
            {
                LogAction(54013,
                    x.Name, CESEnum_AppNo.ExcelClient,
                    CESEnum_LogType.UserOperation, "", "", "", true);
            }
            return bOK;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESQry.UpdateAcl: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Puts name, number and the query object type into the main-table buffer and asks the base
    /// uniqueness check; on failure msg receives the table's error text. Name and number are passed
    /// with their loaded values as well.
    /// </summary>
    public bool CheckUnique(cESQry x, ref string msg)
    {
        ClearValues();
        MainTable.SetFldValue("ObjName", x.Name, x.Name_0);
        MainTable.SetFldValue("ObjNo", x.No, x.No_0);
        MainTable.SetFldValue("ObjType", (int)CESEnum_objType.objQry, (int)CESEnum_objType.objQry, 0);
        if (!MainTable.CheckUnique())
        {
            msg = MainTable.ErrDescription;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Variant for a name and number that are not yet in an object, so no loaded values are passed.
    /// </summary>
    public bool CheckUnique(string name, string no, ref string msg)
    {
        ClearValues();
        MainTable.SetFldValue("ObjName", name);
        MainTable.SetFldValue("ObjNo", no);
        MainTable.SetFldValue("ObjType", (int)CESEnum_objType.objQry, (int)CESEnum_objType.objQry, 0);
        if (!MainTable.CheckUnique())
        {
            msg = MainTable.ErrDescription;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Deletes a query, its task and its mobile function entry in one transaction. The main-table
    /// filter on ObjId is set before BeginTrans, and the subtables keyed to ObjId with a cascade
    /// delete action are tied to that delete.
    /// </summary>
    public bool Delete(cESQry x)
    {
        bool busedTrans = false;
        try
        {
            ClearFilter();
            MainTable.SetFilter("ObjId", x.ObjId);
            BeginTrans(ref busedTrans);
            if (x.TaskId != 0)
            {
                // The task goes first, so a failure there stops the delete before any query rows
                // are touched.
                if (!m_oAutoTaskRepo.Delete(x.TaskId)) { ThrowError(m_oAutoTaskRepo.ErrInfo); }
            }
            if (!Delete())
            {
                return false;
            }
            MbFuncInfoRepository repo = new MbFuncInfoRepository();
            repo.JoinTrans(this);
            // The mobile entry is removed by the query id as a string, the same key Save uses for
            // the lookup.
            if (!repo.Delete(x.Id.ToString()))
            {
                ThrowError(repo.ErrInfo);
            }
            LogAction(54014,
                x.Name, CESEnum_AppNo.ExcelClient,
                CESEnum_LogType.UserOperation, "", "", "", false);
            return CommitTrans(ref busedTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESQry.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(busedTrans);
        }
    }

    public IESRecordset GetData(cESQry x, ref int totalRowCount, ref string hiddenCols,
        int pageSize = 0, int pageNo = 1,
        string dataFilter = "", string grpCond = "", bool isGrp = false,
        string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone,
        string keyword = "", int userId = 0, int dtId = 0, string likeFlds = "", string rcId = "", List<int> mbFlds = null, bool mbTotal = false)
    {
        // Parses the two filter strings into condition objects: the group-condition text becomes
        // the grpCond argument and the data-filter text becomes dataFilter. Everything else passes
        // through unchanged.
        CESType_DataFilterCond oFilter = new CESType_DataFilterCond();
        CESType_DataFilterCond oGrpFilter = new CESType_DataFilterCond();
        oFilter = x._GrpFilterStr2Object(grpCond);
        oGrpFilter = x._DataFilterStr2Object(dataFilter);
        return GetData(x, ref totalRowCount, ref hiddenCols, pageSize, pageNo,
            oFilter, oGrpFilter, isGrp, sortName, sortType, keyword, userId, dtId, likeFlds, rcId, mbFlds, mbTotal);
    }

    /// <summary>
    /// Builds one WHERE condition from the group filter, the data filter, the keyword and record
    /// ids; collects hidden column names; picks the spec; and runs it through a rule agent. With
    /// mbTotal it returns column sums instead of rows.
    /// </summary>
    private IESRecordset GetData(cESQry x, ref int totalRowCount, ref string hiddenCols,
        int pageSize = 0, int pageNo = 1,
        CESType_DataFilterCond grpCond = null, CESType_DataFilterCond dataFilter = null, bool isGrp = false,
        string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone,
        string keyword = "", int userId = 0, int dtId = 0, string likeFlds = "", string rcId = "", List<int> mbFlds = null, bool mbTotal = false)
    {
        cRuleAgent oRule = new cRuleAgent();

        // A non-zero userId is set on the connection state passed to the rule agent, so specs that
        // use the current user are evaluated for that user.
        CESTypeConnState st = this.st;
        if (userId != 0)
        {
            st.loginInfo.userId = userId;
        }
        oRule.Connect(st, "", m_sLocalDbKey);

        string sqlCondGrp = "";
        if (grpCond != null)
        {
            // The group condition is converted by the shared rule helper; the data filter below
            // uses _filter2WhereClause, which can also reach data-set tables.
            sqlCondGrp = RulePubFunc.Filter2WhereClause(m_oDba, grpCond);
        }

        if (dataFilter != null)
        {
            // Each part joins the others with " and ", so the final condition is the group filter
            // and the data filter and the keyword and the record ids.
            string sqlCondData = _filter2WhereClause(x, dataFilter);
            if (!string.IsNullOrEmpty(sqlCondData))
            {
                if (!string.IsNullOrEmpty(sqlCondGrp))
                {
                    sqlCondGrp = sqlCondGrp + " and ";
                }
                sqlCondGrp = sqlCondGrp + sqlCondData;
            }
        }

        if (!string.IsNullOrEmpty(keyword))
        {
            // A keyword with spaces is split into terms that are OR-ed: "red car" gives (cond(red)
            // or cond(car)). If it contains a double quote, spaces and quotes are removed first,
            // so "red car" in quotes becomes the single term redcar.
            if (keyword.Contains(" "))//处理带空格的情况
            {
                if (keyword.Contains("\""))
                {
                    keyword = keyword.Replace(" ", "").Replace("\"", "");
                }
                string tmpCond = "";
                // Percent signs are removed before the split, so the caller cannot pass its own
                // wildcards here.
                string[] arr = keyword.Replace("%", "").Split(' ');
                for (int i = 0; i < arr.Length; i++)
                {
                    string sTmpCond = arr[i];
                    if (sTmpCond.Trim() != "")
                    {
                        string sTmpCond_1 = _keyword2LikeWhereClause(x, sTmpCond, likeFlds, dtId);
                        if (!string.IsNullOrEmpty(sTmpCond_1))
                        {
                            if (!string.IsNullOrEmpty(tmpCond))
                            {
                                tmpCond = tmpCond + " or ";
                            }
                            tmpCond = tmpCond + sTmpCond_1;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(tmpCond))
                {
                    if (!string.IsNullOrEmpty(sqlCondGrp)) { sqlCondGrp = sqlCondGrp + " and "; }
                    sqlCondGrp = sqlCondGrp + "(" + tmpCond + ")";
                }
            }
            else
            {
                // A single keyword without spaces goes to the clause builder as it is, so a
                // leading "=" or "%" still reaches it.
                string sTmpCond = _keyword2LikeWhereClause(x, keyword, likeFlds, dtId);
                if (!string.IsNullOrEmpty(sTmpCond))
                {
                    if (!string.IsNullOrEmpty(sqlCondGrp)) { sqlCondGrp = sqlCondGrp + " and "; }
                    sqlCondGrp = sqlCondGrp + sTmpCond;
                }
            }
        }

        // Record ids apply only together with a data-set id and go into a single-quoted literal
        // with quotes doubled. "7" gives F = '7', and "7,9" gives (F = '7' or F = '9'), where F is
        // the main data table's record-id system field.
        if (dtId != 0 && !string.IsNullOrEmpty(rcId))
        {
            if (!string.IsNullOrEmpty(sqlCondGrp))
            {
                sqlCondGrp = sqlCondGrp + " and ";
            }
            string[] rcIds = rcId.Split(',');
            if (rcIds.Length == 1)
            {
                sqlCondGrp = sqlCondGrp + SqlHelper.AddSquareBrackets(x.Ds.DtName, st.dbmsType) + "." + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "= '" + rcId.Replace("'", "''") + "'";
            }
            else
            {
                string strField = SqlHelper.AddSquareBrackets(x.Ds.DtName, st.dbmsType) + "." + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId);
                string rcIdCond = "";
                for (int i = 0; i < rcIds.Length; i++)
                {
                    Pubfunc.f_appItemToList(strField + "= '" + rcIds[i].Replace("'", "''") + "'", ref rcIdCond, " or ");
                }
                sqlCondGrp = sqlCondGrp + "(" + rcIdCond + ")";
            }
        }

        // Hidden columns are appended to hiddenCols, using the alias if one is set and the field
        // name otherwise; anything the caller already put in is kept.
        if (dtId != 0)
        {
            cESQrySubTab subTab = x.GetSubTabByDtId(dtId);
            foreach (var item in subTab.Flds)
            {
                if (item.Hidden)
                {
                    Pubfunc.f_appItemToList(string.IsNullOrEmpty(item.Alias) ? item.FldName : item.Alias, ref hiddenCols, ",");
                }
            }
        }
        else
        {
            foreach (var item in x.Flds)
            {
                if (item.Hidden)
                {
                    Pubfunc.f_appItemToList(string.IsNullOrEmpty(item.Alias) ? item.FldName : item.Alias, ref hiddenCols, ",");
                }
            }
        }

        // The sort column is bracket-quoted for the current DBMS; only the descending type appends
        // " desc ", all other types leave the default order.
        string sortName_ = "";
        if (!string.IsNullOrEmpty(sortName))
        {
            sortName_ = SqlHelper.AddSquareBrackets(sortName, st.dbmsType);
            if (sortType == CESEnum_OrdType.eOrderByDesc)
            {
                sortName_ += " desc ";
            }
        }

        IESRecordset rs = null;

        cRuleAgent oRule_1 = new cRuleAgent();
        oRule_1.Connect(st, "", m_sLocalDbKey);
        // The spec is the normal one, the group spec when isGrp is set, or the data set's own
        // expression when dtId is given; dtId takes precedence over isGrp.
        string sSpec = x.Spec;
        if (isGrp) { sSpec = x.GrpSpec; }
        if (dtId != 0)
        {
            sSpec = x.GetSubTabByDtId(dtId).Expr;
        }

        //获取大数据的统计结果
        if (mbTotal == true)
        {
            // For the mobile totals, each requested field id found among the main fields becomes
            // SUM(table.column) as F plus its id; ids that are not found are skipped.
            List<string> lstFlds = new List<string>();
            foreach (int fldId in mbFlds)
            {
                var fld = x.Flds.ItemById(fldId);
                if (fld != null)
                {
                    string quotedDtName = SqlHelper.AddSquareBrackets(x.Ds.DtName, st.dbmsType);
                    string quotedFldName = SqlHelper.AddSquareBrackets(fld.RealName, st.dbmsType);
                    lstFlds.Add(string.Format("SUM({0}.{1}) as F{2}", quotedDtName, quotedFldName, fld.FldId));
                }
            }

            //表达式先加个order by name，之后处理minNum,maxNum出现error
            var xmlDoc = new XmlDocument();
            // The spec is XML whose root carries the SQL in its sql attribute; only that attribute
            // is rewritten and serialised back into the spec.
            xmlDoc.LoadXml(sSpec);
            string cmdText = xmlDoc.DocumentElement.GetAttribute("sql");
            // Everything from the first " order by " on is cut off, case-insensitively, because a
            // sort clause does not fit a sum-only select.
            if (cmdText.IndexOf(" order by ", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                cmdText = cmdText.Substring(0, cmdText.IndexOf(" order by ", StringComparison.CurrentCultureIgnoreCase));
            }
            // The select list up to the first " from " is replaced: "select a,b from T where c=1"
            // with field 5 becomes "select SUM([T].[col]) as F5 from T where c=1".
            cmdText = "select " + string.Join(",", lstFlds) + cmdText.Substring(cmdText.IndexOf(" from ", StringComparison.CurrentCultureIgnoreCase), cmdText.Length - cmdText.IndexOf(" from ", StringComparison.CurrentCultureIgnoreCase));

            xmlDoc.DocumentElement.SetAttribute("sql", cmdText);
            sSpec = xmlDoc.OuterXml;
        }

        // Paging, the combined condition and the sort are applied by the rule agent; a null result
        // copies its error into this repository and returns null.
        rs = oRule_1.ApplySimple(sSpec, ref totalRowCount, pageSize, pageNo, sqlCondGrp, sortName_);
        if (rs == null)
        {
            SetErr(oRule_1.ErrInfo);
            return null;
        }
        return rs;

    }
    /// <summary>
    /// Normalises one keyword before __keyword2LikeWhereClause. A leading "=" asks for exact
    /// matching; surrounding quotes make it a phrase. Space-separated terms are joined with " and "
    /// for like matching and with " or " for exact matching, then wrapped in parentheses.
    /// </summary>
    private string _keyword2LikeWhereClause(cESQry x, string keyword, string likeFlds = "", int dtId = 0)
    {
        if (string.IsNullOrEmpty(keyword)) { return ""; }
        string sCond = "";
        string sConds = keyword;


        bool bLike = true;
        if (sConds.StartsWith("="))
        {
            bLike = false;
            sConds = sConds.Substring(1);
        }

        // Caller wildcards are stripped so that exactly one "%" is added on each side below.
        if (bLike) { sConds = sConds.Trim('%'); }
        bool bIsPhrase = false;
        if (sConds.StartsWith("\"") && sConds.EndsWith("\""))
        {
            bIsPhrase = true;
            sConds = sConds.Trim('"');
        }

        sConds = sConds.Trim();
        if (string.IsNullOrEmpty(sConds))
        {
            return "";
        }
        string[] sConds_s = sConds.Split(' ');
        // A phrase or a single term yields one clause: "abc" becomes "%abc%" and "=abc" stays
        // "=abc" for the builder.
        if (bIsPhrase || sConds_s.Length == 1)
        {
            if (bLike)
            {
                sConds = "%" + sConds + "%";
            }
            else
            {
                sConds = "=" + sConds;
            }
            sCond = __keyword2LikeWhereClause(x, sConds, likeFlds, dtId);
        }
        else
        {
            // Example: "red car" gives (clause(%red%) and clause(%car%)), while "=A B" gives
            // (clause(=A) or clause(=B)).
            for (int i = 0; i < sConds_s.Length; i++)//处理带空格的情况
            {
                string sTmpCond = sConds_s[i].Trim();
                if (!string.IsNullOrEmpty(sTmpCond))
                {
                    if (bLike)
                    {
                        sTmpCond = "%" + sTmpCond + "%";
                    }
                    else
                    {
                        sTmpCond = "=" + sTmpCond;
                    }
                    if (bLike)
                    {
                        Pubfunc.f_appItemToList(__keyword2LikeWhereClause(x, sTmpCond, likeFlds, dtId), ref sCond, " and ");
                    }
                    else
                        Pubfunc.f_appItemToList(__keyword2LikeWhereClause(x, sTmpCond, likeFlds, dtId), ref sCond, " or ");
                }
            }
            if (!string.IsNullOrEmpty(sCond))
            {
                sCond = "(" + sCond + ")";
            }
        }
        return sCond;
    }
    protected string __keyword2LikeWhereClause(cESQry x, string keyword, string likeFlds = "", int dtId = 0)
    {
        if (string.IsNullOrEmpty(keyword))
        {
            return "";
        }

        bool bLike = true;
        if (keyword.StartsWith("="))
        {
            bLike = false;
            keyword = keyword.Substring(1);
        }
        // A leading backslash before "=" or another backslash is removed, so a literal "=" can be
        // searched for once the exact-match prefix is gone.
        if (keyword.StartsWith("\\=") || keyword.StartsWith("\\\\"))
        {//去掉转义字符
            keyword = keyword.Substring(1);
        }

        string keyword_ = keyword;
        if (bLike)
        {
            keyword_ = keyword_.Trim('%');
        }
        // Date and number detection use the keyword without its "%" signs; the result decides
        // whether date or number fields take part and are compared for equality.
        bool bIsDate = Pubfunc.IsDate(keyword_);
        bool bIsNum = Pubfunc.IsNumeric(keyword_);
        //批量模糊查询条件
        cESParams oParam = new cESParams();
        string sField = "";
        int paramId = 0;

        string sCond = "";
        string sCond1 = "";

        string dtName = SqlHelper.AddSquareBrackets(x.Ds.DtName, st.dbmsType);

        // Main-table fields are searched when no data-set id is given or when it names the main
        // data table itself.
        if (dtId == 0 || dtId == x.Ds.DtId)
        {
            foreach (var item in x.Flds)
            {
                CESEnum_BaseType baseType = item.BaseType;
                if (!item.Hidden && item.IsFilter && baseType != CESEnum_BaseType.esBaseTypeLink && baseType != CESEnum_BaseType.esBaseTypePic)
                {
                    // likeFlds limits the search to fields listed as DtName.aliasOrName; the test
                    // is a substring check on the whole list.
                    if (!string.IsNullOrEmpty(likeFlds))
                    {
                        sCond1 = string.IsNullOrEmpty(item.Alias) ? item.FldName : item.Alias;
                        if (!likeFlds.Contains(x.Ds.DtName + "." + sCond1))
                        {
                            continue;
                        }
                    }
                    // A date field is used only when the keyword is a date, and a number field
                    // only when it is numeric; all other field types always take part.
                    if ((baseType != CESEnum_BaseType.esBaseTypeDate || bIsDate) && (baseType != CESEnum_BaseType.esBaseTypeNum || bIsNum))
                    {
                        // Placeholder numbers run across main and data-set fields, so every field
                        // gets its own parameter.
                        sCond1 = string.Format("<@COND_{0}>", ++paramId);
                        sField = dtName + "." + SqlHelper.AddSquareBrackets(item.RealName, st.dbmsType);
                        if (!string.IsNullOrEmpty(sCond))
                        {
                            sCond = sCond + " or ";
                        }
                        if (item.BaseType == CESEnum_BaseType.esBaseTypeDate && bIsDate)
                        {
                            sCond = sCond + string.Format("{0} = {1}", sField, sCond1);
                            DBHelper.SetCol(ref oParam, sCond1, keyword_, ESDataTypes.eDBTypeDateTime);
                        }
                        else if (item.BaseType == CESEnum_BaseType.esBaseTypeNum && bIsNum)
                        {
                            sCond = sCond + string.Format("{0} = {1}", sField, sCond1);
                            DBHelper.SetCol(ref oParam, sCond1, keyword_, ESDataTypes.eDBTypeDouble);
                        }
                        else
                        {
                            sCond = sCond + string.Format("{0} {1} {2}", sField, bLike ? "like" : "=", sCond1);
                            // Text comparisons bind the keyword with its "%" signs kept, so
                            // "%abc%" becomes a like pattern; date and number comparisons bind the
                            // stripped value with a typed parameter.
                            DBHelper.SetCol(ref oParam, sCond1, keyword, ESDataTypes.eDBTypeString);
                        }
                    }
                }
            }
        }

        foreach (var subTab in x.SubTabs)
        {
            if (dtId == 0 || dtId == subTab.DtId)
            {
                string sCond2 = "";
                // The data-set join comes from its join spec; without one, the text after the last
                // " where " in its expression, up to its last double quote, serves as the join.
                string sJoin = getSql_ParseJoin_(subTab.JoinCond);
                if (string.IsNullOrEmpty(sJoin) && subTab.Expr.Contains(" where "))
                {
                    sJoin = subTab.Expr.Substring(subTab.Expr.LastIndexOf(" where ") + 6);
                    sJoin = sJoin.Substring(0, sJoin.LastIndexOf("\""));
                }
                foreach (var item in subTab.Flds)
                {
                    CESEnum_BaseType baseType = item.BaseType;
                    if (!item.Hidden && item.IsFilter && baseType != CESEnum_BaseType.esBaseTypeLink && baseType != CESEnum_BaseType.esBaseTypePic)
                    {
                        // Unlike the main table, this check uses the field name rather than the
                        // alias.
                        if (!string.IsNullOrEmpty(likeFlds))
                        {
                            if (!likeFlds.Contains(subTab.DtName + "." + item.FldName))
                            {
                                continue;
                            }
                        }
                        sCond1 = string.Format("<@COND_{0}>", ++paramId);
                        if (!string.IsNullOrEmpty(sCond2))
                        {
                            sCond2 = sCond2 + " or ";
                        }
                        dtName = SqlHelper.AddSquareBrackets(subTab.DtName, st.dbmsType);
                        sField = dtName + "." + SqlHelper.AddSquareBrackets(item.RealName, st.dbmsType);
                        if (item.BaseType == CESEnum_BaseType.esBaseTypeDate && bIsDate)
                        {
                            sCond2 = sCond2 + string.Format("{0} = {1}", sField, sCond1);
                            DBHelper.SetCol(ref oParam, sCond1, keyword_, ESDataTypes.eDBTypeDateTime);
                        }
                        else if (item.BaseType == CESEnum_BaseType.esBaseTypeNum && bIsNum)
                        {
                            sCond2 = sCond2 + string.Format("{0} = {1}", sField, sCond1);
                            DBHelper.SetCol(ref oParam, sCond1, keyword_, ESDataTypes.eDBTypeDouble);
                        }
                        else
                        {
                            sCond2 = sCond2 + string.Format("{0} {1} {2}", sField, bLike ? "like" : "=", sCond1);
                            DBHelper.SetCol(ref oParam, sCond1, keyword, ESDataTypes.eDBTypeString);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(sCond2))
                {
                    sCond2 = "(" + sCond2 + ")";
                    if (!string.IsNullOrEmpty(sJoin))
                    {
                        sCond2 = sJoin + " and " + sCond2;
                    }
                    if (!string.IsNullOrEmpty(sCond))
                    {
                        sCond = sCond + " or ";
                    }
                    // With a data-set id the condition applies directly, because the spec then
                    // selects from that data set; otherwise it becomes exists(select 1 from
                    // subtable where join and (conditions)).
                    if (dtId != 0)
                    {
                        sCond = sCond + sCond2;
                    }
                    else
                        sCond = sCond + "exists(select 1 from " + dtName + " where " + sCond2 + ")";
                }
            }

        }

        if (!string.IsNullOrEmpty(sCond))
        {
            // MakeSql replaces the placeholders with the parameters collected in oParam for the
            // current DBMS, and the result is wrapped in parentheses for the caller to join.
            sCond = "(" + SqlHelper.MakeSql(sCond, oParam, m_oConnState.dbmsType) + ")";
        }
        return sCond;
    }
    /// <summary>
    /// Turns an XML join spec into SQL: each child element gives left + op + right, and the pieces
    /// are joined with " and ". For example left "A.id", op "=", right "B.aid" gives A.id=B.aid. An
    /// empty spec gives "".
    /// </summary>
    protected string getSql_ParseJoin_(string joinSpec)
    {
        try
        {
            if (string.IsNullOrEmpty(joinSpec)) return "";

            string fromWhere = "";
            string sTemp = "";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(joinSpec);
            // The foreach casts every child to XmlElement, so a non-element child makes the cast
            // fail, and that failure is rethrown as ESProgException below.
            foreach (XmlElement node in xmldoc.DocumentElement.ChildNodes)
            {
                sTemp = _getNodeAttr(node, "left", "");

                sTemp = sTemp + node.GetAttribute("op");
                sTemp = sTemp + _getNodeAttr(node, "right", "");
                if (!string.IsNullOrEmpty(fromWhere))
                {
                    fromWhere += " and ";
                }

                fromWhere += sTemp;
            }
            return fromWhere;

        }
        catch (Exception ex)
        {
            throw new ESProgException("Error in ESQry.getSql_ParseJoin_: " + ex.Message);

        }


    }
    /// <summary>
    /// Returns the default only when the attribute is absent; an attribute that is present but
    /// empty returns "".
    /// </summary>
    private string _getNodeAttr(XmlElement node, string attrName, string dftValue)
    {
        string str = dftValue;
        if (node.Attributes.GetNamedItem(attrName) != null)
        {
            str = node.GetAttribute(attrName);
        }
        return str;
    }
    /// <summary>
    /// Converts a data-filter object into SQL. Items are written in order with their brackets and
    /// joined by each item's Logic, or "and" if it is empty. Items on other tables collect join
    /// conditions and wrap everything in an exists over those tables.
    /// </summary>
    protected string _filter2WhereClause(cESQry x, CESType_DataFilterCond filter)
    {
        DateTime sysDate = System.DateTime.Today;
        DateTime sysTime = System.DateTime.Now;
        // The database date is fetched so that relative date conditions in the items are resolved
        // against server time.
        DBHelper.GetSysDate(m_oDba, ref sysDate, ref sysTime);
        string strItem2 = "";
        int i = 0;
        int iCn = filter.CondList.Count;
        cESParams oCols = new cESParams();
        string rtn = "";
        string sLogic = "";

        Dictionary<string, string> joinCon = new Dictionary<string, string>();
        string tableName = "";
        foreach (CESType_DataFilterCondItem item in filter.CondList)
        {
            // Each data-set table is recorded once: its join condition goes into joinCon, and its
            // name is added to the list used in the exists clause.
            if (item.TName != x.Ds.DtName)
            {
                var subtab = x.GetSubTabByDtName(item.TName);
                if (!joinCon.ContainsKey(item.TName))
                {
                    string sJoin = getSql_ParseJoin_(subtab.JoinCond);
                    if (!string.IsNullOrEmpty(sJoin))
                    {
                        joinCon.Add(item.TName, sJoin);
                    }
                }
                if (!Pubfunc.f_itemExists(item.TName, tableName))
                {
                    Pubfunc.f_appItemToList(item.TName, ref tableName);
                }
            }

            strItem2 = " or ";
            sLogic = item.Logic;
            string sCondItem = SqlHelper.Cond2WhereExpr(item, ref oCols, strItem2, sysDate, st.dbmsType);
            rtn += item.LeftBracket;
            rtn += sCondItem;
            rtn += item.RightBracket;
            // The connector is taken from the current item and placed after it, so the last item's
            // Logic is never used.
            if (i != iCn - 1)
            {
                rtn = rtn + " " + (sLogic == "" ? "and" : sLogic) + " ";
            }
            i++;
        }

        // Example: two items on data set B give exists (select 1 from B where (c1 and c2) and
        // joinB); conditions on the main table alone stay unwrapped.
        if (!string.IsNullOrEmpty(tableName))
        {
            rtn = "(" + rtn + ")";
            foreach (var a in joinCon.Keys)
            {
                rtn = string.Format("{0} and {1}", rtn, joinCon[a]);
            }
            rtn = string.Format("exists (select 1 from {0} where {1})", tableName, rtn);
        }



        if (string.IsNullOrEmpty(rtn))
        {
            return "";
        }
        else
        {
            // Returns "" when there were no items; otherwise the parameters collected by
            // Cond2WhereExpr are substituted for this DBMS.
            rtn = "(" + SqlHelper.MakeSql(rtn, oCols, this.dba.DBMSType) + ")";
        }
        return rtn;

    }

    /// <summary>
    /// Saves a copy of the query under a new name. All ids, the task id and the loaded name are
    /// zeroed, so Save goes through _Add, allocates a new id and saves a new auto task when
    /// reminders are on.
    /// </summary>
    public bool CopyNew(ref cESQry x, string newName, string newNo = "")
    {
        try
        {
            x.Id = 0;
            x.Id_0 = 0;
            x.ObjId = 0;
            x.ObjId_0 = 0;
            x.TaskId = 0;
            x.TaskId_0 = 0;
            x.Name = newName;
            x.Name_0 = "";
            if (!string.IsNullOrEmpty(newNo))
            {
                x.No = newNo;
            }
            //视图的副本权限要清空
            for (int i = 0; i < x.Acl.Count; i++)
            {
                // A zero AuthId makes each ACL entry count as new for the copy, instead of
                // pointing at the source's grants.
                x.Acl.Item(i).AuthId = 0;
            }

            x.ExistsInDB = false;
            return Save(ref x);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESQry.CopyNew: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the spec, optionally with a replaced table or field name, and writes only the
    /// spec-related columns of ES_FillStd and ES_StdQrySubTab in one transaction, without going
    /// through Save.
    /// </summary>
    public bool RefreshSpec(ref cESQry x, string replaceDtName = "", string replaceFldNames = "")
    {
        bool bUsedTrans = false;
        try
        {
            x.GetSpec_(st, replaceDtName, replaceFldNames);
            BOTable subTbl = SubTable("ES_FillStd");
            subTbl.ClearValues();
            subTbl.SetFldValue("StdId", x.Id, x.Id, 0);
            subTbl.SetFldValue("Filter", x.Ds.DtFilter);
            subTbl.SetFldValue("Expr", x.Spec);
            subTbl.SetFldValue("GrpExpr", x.GrpSpec);
            BeginTrans(ref bUsedTrans);
            // Only Filter, Expr and GrpExpr of row 0 are updated, so no other ES_FillStd column is
            // touched.
            if (!subTbl.Update2DB(-1, "", "Filter,Expr,GrpExpr"))
            {
                ThrowError(MainTable.ErrInfo);
            }

            subTbl = SubTable("ES_StdQrySubTab");
            subTbl.ClearValues();
            int rdx = 0;
            foreach (var item in x.SubTabs)
            {
                subTbl.SetFldValue("StdId", x.Id, x.Id, rdx);
                subTbl.SetFldValue("DtId", item.DtId, item.DtId, rdx);
                subTbl.SetFldValue("Expr", item.Expr, rdx);
                subTbl.SetFldValue("JoinCond", item.JoinCond, rdx);
                rdx++;
            }
            // Data-set rows are written with StdId and DtId as the key list, and only Expr and
            // JoinCond change.
            if (!subTbl.Update2DB(-1, "StdId,DtId", "Expr,JoinCond"))
            {
                ThrowError(MainTable.ErrInfo);
            }

            return CommitTrans(ref bUsedTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cESQry.RefreshSpec: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bUsedTrans);
        }
    }

    /// <summary>
    /// Lists queries, optionally limited to a comma list of StdIds or to those with reminders;
    /// schedules are loaded only in reminder mode. The result is keyed by name and id.
    /// </summary>
    public cESQrys GetAll(bool withDetail = false, string stdIds = "", bool onlyAutoRmd = false)
    {
        try
        {
            cESQrys theQrys = new cESQrys();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", (int)CESEnum_objType.objQry);
            BOTable tabqry = this.SubTable("ES_StdQry");
            // The main-table filter is used only when neither subtable filter is set, so with
            // stdIds or onlyAutoRmd the selection comes from ES_StdQry.
            bool useMainFilter = string.IsNullOrEmpty(stdIds) && !onlyAutoRmd;
            if (!string.IsNullOrEmpty(stdIds))
            {
                tabqry.SetFilterIn("StdId", stdIds);
            }
            if (onlyAutoRmd)
            {
                tabqry.SetFilter("AutoRmd", 1);
            }
            string sSub = SubTablesToGet_() + (withDetail ? ",ES_StdFld" : "");
            if (!GetList(useMainFilter, false, "", false, "", sSub))
            {
                return null;
            }
            cESQry theQry = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                // Each main-table record is mapped by index; _GetBO finds its header row by ObjId
                // among all the header rows fetched.
                theQry = _GetBO(i, withDetail);
                if (onlyAutoRmd)
                {
                    _GetMoreInfo(ref theQry);
                }
                theQrys.Add(theQry.Name, theQry, theQry.Id);
            }

            return theQrys;
        }
        catch (Exception ex)
        {
            SetErr(54007, CESEnum_ErrType.Customed, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 获取输出到文本文件的数据集_
    /// </summary>
    public bool GetTxtFile(string par, string folder, bool exportAll, int fileType, ref string fileName, ref IESRecordset rs, ref string hiddenFldNames, bool exportFile = true)
    {
        // Exports a query's data. Spreadsheet types only collect and download picture and link
        // files into a new folder, while other types write a tab-separated text file. The caller
        // gets the record set and hidden field names back either way.
        FileStream oFileStr = null;
        StreamWriter outFile = null;

        int viewId = 0;
        int iPageSize = 0;
        int currentPageIndex = 0;
        string sFilter = "";
        string sGrpFilter = "";
        string ordByFld = "";
        string keyword = "";

        string filetypes;
        string fn = "";
        string strCol2 = "";
        int totalCount = 0;
        CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;

        try
        {
            // par is a list of key|value pairs split by ";", such as
            // "viewId|12;iPageSize|50;CurrentPageIndex|2". Unknown keys and pairs without "|" are
            // ignored, while a non-numeric value for a numeric key throws and ends in SetErr.
            foreach (var item1 in par.Split(';'))
            {
                var arr = item1.Split('|');
                if (arr.Length >= 2)
                {
                    switch (arr[0])
                    {
                        case "viewId":
                            viewId = int.Parse(arr[1]);
                            break;
                        case "iPageSize":
                            iPageSize = int.Parse(arr[1]);
                            break;
                        case "CurrentPageIndex":
                            currentPageIndex = int.Parse(arr[1]);
                            break;
                        case "sFilter":
                            sFilter = arr[1];
                            break;
                        case "sGrpFilter":
                            sGrpFilter = arr[1];
                            break;
                        case "OrdByFld":
                            ordByFld = arr[1];
                            break;
                        case "ordBy":
                            ordType = (CESEnum_OrdType)int.Parse(arr[1]);
                            break;
                        case "keyword":
                            keyword = arr[1];
                            break;
                    }
                }
            }

            // Exporting everything overrides any paging in par: page size 0 with page 1.
            if (exportAll)
            {
                iPageSize = 0;
                currentPageIndex = 1;
            }

            // The query is loaded without a user id, so no per-user ACL rows are fetched.
            cESQry qry = this.GetOne(viewId);
            string hiddenNames = "";
            for (int j = 0; j < qry.Flds.Count; j++)
            {
                if (qry.Flds[j].Hidden)
                {
                    Pubfunc.f_appItemToList(qry.Flds[j].FldName, ref hiddenNames);
                }
            }
            // hiddenNames is pre-filled with field names, and GetData appends the alias-or-name of
            // hidden fields; the combined list is returned in hiddenFldNames.
            rs = this.GetData(qry, ref totalCount, ref hiddenNames, pageSize: iPageSize, pageNo: currentPageIndex, dataFilter: sFilter, grpCond: sGrpFilter, sortName: ordByFld, sortType: ordType, keyword: keyword);
            hiddenFldNames = hiddenNames;

            bool isExcel = false;
            string Seg = "";
            switch ((ENUM_EXPORT_FILETYPE)fileType)
            {
                case ENUM_EXPORT_FILETYPE.kXls:
                    isExcel = true;
                    filetypes = ".xls";
                    break;
                case ENUM_EXPORT_FILETYPE.kXlsx:
                    isExcel = true;
                    filetypes = ".xlsx";
                    break;
                default:
                    filetypes = ".txt";
                    Seg = "\t";
                    break;
            }

            // The extension is appended to the caller's fileName, which is returned through the
            // ref argument.
            fileName = fileName + filetypes;

            if (isExcel)
            {
                if (exportFile)
                {
                    string sPicCols = "";
                    string sCouponCols = "";
                    cESQryFld fld = null;
                    // Every row is scanned, and the cell text of picture and link columns is
                    // gathered into two lists; then the record set is rewound for the caller.
                    while (!rs.eof)
                    {
                        for (int i = 0; i < rs.fieldCount; i++)
                        {
                            fn = rs.get_fieldName(i);
                            fld = qry.Flds.Item(fn);
                            if (fld != null)
                            {

                                if (fld.BaseType == CESEnum_BaseType.esBaseTypePic)
                                {
                                    Pubfunc.f_appItemToList(rs.get_fieldsText(fn), ref sPicCols);
                                }
                                else if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                                {
                                    Pubfunc.f_appItemToList(rs.get_fieldsText(fn), ref sCouponCols);
                                }
                            }

                        }
                        rs.MoveNext();
                    }
                    rs.MoveFirst();

                    // Picks a folder that does not exist yet: folder + "file", then "file_1",
                    // "file_1_1" and so on.
                    string path = folder + "file";
                    while (System.IO.Directory.Exists(path))
                    {
                        path = path + "_1";
                    }
                    System.IO.Directory.CreateDirectory(path);
                    ESCasePic _ESCasePic = new ESCasePic();
                    _ESCasePic.Connect(st);
                    if (!string.IsNullOrEmpty(sPicCols)) { _ESCasePic.GetPicsToLocal(sPicCols, path); }
                    if (!string.IsNullOrEmpty(sCouponCols)) { _ESCasePic.GetLinksToLocal(sCouponCols, path); }
                }
                // The spreadsheet branch returns here without writing a file itself.
                return true;
            }

            // CreateNew fails if the file already exists, and that exception ends in SetErr and a
            // false result.
            oFileStr = System.IO.File.Open(folder + fileName, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.Write);
            outFile = new System.IO.StreamWriter(oFileStr);

            //务必输出视图名称
            outFile.WriteLine(qry.Name);
            outFile.WriteLine("---------------------------------");

            string hiddenFlds = "";
            //写头部
            string strCol = "";
            int fldCnt = rs.fieldCount;

            // Column positions of hidden fields are remembered by index, so the data rows below
            // skip the same columns as the header.
            for (int i = 0; i < fldCnt; i++)
            {
                fn = rs.get_fieldName(i);
                if (Pubfunc.f_itemExists(fn, hiddenNames))
                {
                    Pubfunc.f_appItemToList(i.ToString(), ref hiddenFlds);
                }
                else
                {
                    strCol += fn;
                    if (i < fldCnt)
                    {
                        strCol += Seg;
                    }
                }

            }
            outFile.WriteLine(strCol);

            string tmp = "";
            //写数据
            for (int i = 0; i < rs.rowCount; i++)
            {
                // Each value is followed by the separator, including the last one, matching the
                // header line.
                strCol2 = "";
                for (int j = 0; j < fldCnt; j++)
                {
                    if (!Pubfunc.f_itemExists(j.ToString(), hiddenFlds))
                    {
                        tmp = rs.get_fields(j) == null ? "" : rs.get_fields(j).ToString();
                        if (rs.get_fieldType(j) == ESDataTypes.eDBTypeDateTime)
                        {
                            // Date-time text has the placeholder day and the midnight time
                            // removed, so pure times and pure dates print without them.
                            tmp = tmp.Replace("1899/12/30 ", "").Replace(" 0:00:00", "");
                        }
                        // Numbers of type double that print with a leading dot get a zero in
                        // front: ".5" becomes "0.5".
                        if (Pubfunc.IsNumeric(tmp)
                            && rs.get_fieldType(j) == ESDataTypes.eDBTypeDouble
                            && tmp.Substring(0, 1) == ".")
                        {
                            tmp = "0" + tmp;
                        }

                        strCol2 = strCol2 + tmp;
                        if (j < fldCnt)
                        {
                            strCol2 += Seg;
                        }
                    }
                }
                outFile.WriteLine(strCol2);

                rs.MoveNext();
            }
            outFile.Flush();

            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            // Writer and stream are closed on every exit, including the spreadsheet return and the
            // error path.
            if (outFile != null)
            {
                outFile.Close();
            }
            if (oFileStr != null)
            {
                oFileStr.Close();
            }
        }
    }

    /// <summary>
    /// Runs a fired reminder task: it finds the query by task id, runs it once and queues mail, SMS
    /// and IM notices for every active user in its ACL view. Queries whose spec depends on the
    /// current user go through QrySchedule_1 instead. hasAutoRmd becomes 1 only when an IM notice
    /// is queued.
    /// </summary>
    public bool QrySchedule(int taskId, ref int hasAutoRmd, ref cESQry qry)
    {
        try
        {
            ClearErr();
            hasAutoRmd = 0;
            qry = null;
            cESQry x = GetOneByTaskId(taskId);

            if (x == null)
            {
                return false;
            }
            qry = x;

            //此处为了兼容处理2个规则
            bool qryUserRelated = CheckUserRelated_(x.Spec);
            // A user-dependent spec gives different rows for each user, so it must be run once per
            // user rather than once for everyone.
            if (qryUserRelated)
            {
                return QrySchedule_1(ref hasAutoRmd, x);
            }

            ESMailQ oMailQ = new ESMailQ();
            oMailQ.Connect(st, "", "");
            // The three queues connect to the ESSystem database and join one accessor, so all
            // notices commit together at the end.
            CESTypeConnState se_sys = this.st;
            se_sys.db = "ESSystem";
            oMailQ.Connect(se_sys, "", "");
            IDBAccessor dba_sys = oMailQ.dba;
            oMailQ.JoinTrans(dba_sys);

            RenteRelQ oSmsQ = new RenteRelQ();
            oSmsQ.Connect(se_sys, "", "");
            oSmsQ.JoinTrans(dba_sys);

            ESImQ oImQ = new ESImQ();
            oImQ.Connect(se_sys, "", "");
            oImQ.JoinTrans(dba_sys);

            string selCond = "";
            string emTitle;
            string emBody;
            string smNotice;
            string imNotice;
            int count = 0;
            // The query runs unpaged with no extra filter; an error recorded by GetData ends the
            // run before anything is queued.
            IESRecordset tmpRs = GetData(x, ref count, ref selCond, 0, 1, "");
            if (m_err.HasError()) { return false; }

            string email;
            string mobilePhone;
            int uId;
            string uName;
            string uLogin;
            DateTime sDate = System.DateTime.Now;

            // With no rows nothing is queued, but the system transaction is still committed and
            // true returned.
            if (tmpRs.rowCount > 0)
            {
                emBody = "";
                emTitle = "";
                smNotice = "";
                imNotice = "";
                CreateNotice(x, tmpRs, ref imNotice, ref emTitle, ref emBody, ref smNotice);

                cESParams paraItem = new cESParams();
                paraItem.SetInt(0, "stdId", x.Id);
                // Recipients are users who appear in the query's ACL view with an account state
                // below 2; the query id is bound as a parameter.
                string sqlUserList = "select distinct a.userId,a.userName,a.MobilePhone,a.Email, a.UserLogin from ES_User a,ES_v_QryAclUser b where b.stdId = ? and a.userId = b.userId and a.AccState<2";
                tmpRs = m_oDba.ExecQuery(sqlUserList, paraItem, "", 0, 0, 0);
                while (!tmpRs.eof)
                {
                    mobilePhone = tmpRs.get_fieldsText("MobilePhone");
                    email = tmpRs.get_fieldsText("Email");
                    uId = tmpRs.get_fieldsInt("UserId");
                    uName = tmpRs.get_fieldsText("UserName");
                    uLogin = tmpRs.get_fieldsText("UserLogin");
                    //自动查询当选择邮件提醒时将邮件提醒加入队列
                    if (x.RmdByMail && !string.IsNullOrEmpty(email))
                    {
                        // Mail is queued only when the query has mail reminders and the user has
                        // an address; every user receives the same title and body.
                        CESType_mail email_a = new CESType_mail();
                        email_a.AppId = this.st.loginInfo.appId;
                        email_a.Body = emBody;
                        email_a.EmType = CESEnum_mailType.emQryRmd;
                        email_a.MailTo = email;
                        email_a.Subject = emTitle;
                        email_a.State = CESEnum_mailState.mailWait;
                        email_a.CreTime = System.DateTime.Now;
                        oMailQ.Push(email_a, dba_sys);
                    }

                    //自动查询当选择短信提醒时将短信提醒加入队列
                    if (x.RmdBySm && !string.IsNullOrEmpty(mobilePhone))
                    {
                        // SMS needs both the SMS flag and a mobile number; each item is tied to
                        // the query by its id in RelaId.
                        CESType_SmSend sendItem = new CESType_SmSend();
                        sendItem.AppId = this.st.loginInfo.appId;
                        sendItem.MobilePhone = mobilePhone;
                        sendItem.UserId = uId;
                        sendItem.SmText = smNotice;
                        sendItem.SmType = CESEnum_SmType.smQryRmd;
                        sendItem.State = CESEnum_SmState.smwait;
                        sendItem.RelaId = x.Id.ToString();
                        sendItem.Pri = 1;
                        sendItem.UserName = uName;
                        sendItem.CreTime = System.DateTime.Now;
                        oSmsQ.Push(sendItem);
                    }
                    //自动查询当选择即时提醒时将即时提醒加入队列
                    if (x.RmdByIm)
                    {
                        // IM needs no address, so every listed user gets one when IM reminders are
                        // on, and that is what sets hasAutoRmd.
                        CESType_Im item = new CESType_Im();
                        item.AppId = this.st.loginInfo.appId;
                        item.ImBody = imNotice;
                        item.TaskId = x.TaskId;
                        item.UserId = uId;
                        item.UserName = uName;
                        item.UserLogin = uLogin;
                        item.CreTime = sDate;
                        item.SendTime = sDate;
                        item.SourceType = CESEnum_ImQSourceType.autoCmd;
                        item.Target = CESEnum_ImQTarget.client;
                        item.FromDisp = "system";
                        oImQ.Push(item);
                        hasAutoRmd = 1;
                    }
                    tmpRs.MoveNext();
                }


            }
            // A failure before this commit skips it, so the queued notices stay uncommitted and
            // the catch returns false.
            dba_sys.CommitTrans();
            return true;

        }
        catch (Exception ex)
        {
            hasAutoRmd = 0;
            SetErr(ex);
        }
        return false;
    }

    /// <summary>
    /// 兼容带有用户相关的规则查询规则_
    /// </summary>
    /// <param name="hasAutoRmd"></param>
    /// <param name="x"></param>
    /// <returns></returns>
    private bool QrySchedule_1(ref int hasAutoRmd, cESQry x)
    {
        // Per-user variant of QrySchedule: the query runs once for each active ACL user with that
        // user's id, and only users whose result has rows get notices built from their own data.
        try
        {
            hasAutoRmd = 0;
            cESParams paraItem = new cESParams();
            ESMailQ oMailQ = new ESMailQ();
            CESTypeConnState se_sys = this.st;
            se_sys.db = "ESSystem";
            oMailQ.Connect(se_sys, "", "");
            IDBAccessor dba_sys = oMailQ.dba;
            oMailQ.JoinTrans(dba_sys);

            RenteRelQ oSmsQ = new RenteRelQ();
            oSmsQ.Connect(se_sys, "", "");
            oSmsQ.JoinTrans(dba_sys);

            ESImQ oImQ = new ESImQ();
            oImQ.Connect(se_sys, "", "");
            oImQ.JoinTrans(dba_sys);

            //===query user
            paraItem.SetInt(0, "StdId", x.Id);

            string userSql = "select distinct a.UserId,a.UserName,a.MobilePhone,a.Email";
            userSql += ",a.UserLogin";
            userSql += " from ES_User a,ES_v_QryAclUser b";
            userSql += " where b.StdId = ? and a.UserId = b.UserId ";
            userSql += " and a.AccState<2";
            IESRecordset userRs;
            userRs = m_oDba.ExecQuery(userSql, paraItem, "", 0, 0, 0);
            //===query qry
            string selCond = "";
            string email;
            string mobilePhone;
            int uId;
            string uName;
            IESRecordset tmpRs;
            int count = 0;
            DateTime nowTime = System.DateTime.Now;
            string imBody;
            string emBody;
            string emTitle;
            string smBody;

            while (!userRs.eof)
            {
                uId = userRs.get_fieldsInt("userId");
                uName = userRs.get_fieldsText("userName");
                mobilePhone = userRs.get_fieldsText("MobilePhone");
                email = userRs.get_fieldsText("Email");
                string uLogin = userRs.get_fieldsText("UserLogin");
                // Errors are cleared before each run, so a failure for one user skips only that
                // user and the loop continues.
                ClearErr();
                // The user id is passed as GetData's userId, which sets it on the connection state
                // the rule agent uses for that run.
                tmpRs = GetData(x, ref count, ref selCond, 0, 1, "", "", false, "", CESEnum_OrdType.eOrderByNone, "", uId);
                if (!m_err.HasError())
                {
                    if (!tmpRs.eof)
                    {
                        imBody = "";
                        emTitle = "";
                        emBody = "";
                        smBody = "";
                        CreateNotice(x, tmpRs, ref imBody, ref emTitle, ref emBody, ref smBody);
                        //自动查询当选择邮件提醒时将邮件提醒加入队列
                        if (x.RmdByMail && !string.IsNullOrEmpty(email))
                        {
                            GetErrMsg(54011, x.Name);
                            CESType_mail email_a = new CESType_mail();
                            email_a.AppId = this.st.loginInfo.appId;
                            email_a.Body = emBody;
                            email_a.EmType = CESEnum_mailType.emQryRmd;
                            email_a.MailTo = email;
                            email_a.Subject = emTitle;
                            email_a.State = CESEnum_mailState.mailWait;
                            oMailQ.Push(email_a, dba_sys);
                        }

                        //自动查询当选择短信提醒时将短信提醒加入队列
                        if (x.RmdBySm && !string.IsNullOrEmpty(mobilePhone))
                        {
                            CESType_SmSend sendItem = new CESType_SmSend();
                            sendItem.AppId = this.st.loginInfo.appId;
                            sendItem.MobilePhone = mobilePhone;
                            sendItem.UserId = uId;
                            sendItem.SmText = smBody;
                            sendItem.SmType = CESEnum_SmType.smQryRmd;
                            sendItem.State = CESEnum_SmState.smwait;
                            sendItem.RelaId = x.Id.ToString();
                            sendItem.Pri = 1;
                            sendItem.UserName = uName;
                            sendItem.CreTime = System.DateTime.Now;
                            oSmsQ.Push(sendItem);
                        }

                        //自动查询当选择即时提醒时将即时提醒加入队列
                        if (x.RmdByIm)
                        {
                            CESType_Im item = new CESType_Im();
                            item.AppId = this.st.loginInfo.appId;
                            item.ImBody = imBody;
                            item.TaskId = x.TaskId;
                            item.UserId = uId;
                            item.UserName = uName;
                            item.UserLogin = uLogin;
                            item.CreTime = nowTime;
                            item.SendTime = nowTime;
                            item.SourceType = CESEnum_ImQSourceType.autoCmd;
                            item.Target = CESEnum_ImQTarget.client;
                            item.FromDisp = "system";
                            oImQ.Push(item);
                            hasAutoRmd = 1;
                        }
                    }

                }
                userRs.MoveNext();
            }

            // All notices for all users commit together in the system database.
            dba_sys.CommitTrans();
            return true;
        }
        catch (Exception ex)
        {
            m_err.SetError(ex);
        }
        return false;
    }
    /// <summary>
    /// 检查是否带有动态参数参数的规则是否是用户相关_
    /// </summary>
    /// <param name="spec"></param>
    /// <returns></returns>
    static internal bool CheckUserRelated_(string spec)
    {
        // Reports whether a spec contains a parameter whose paramsymbol attribute has the value
        // used in the XPath, at any depth. Text that does not parse as XML counts as not
        // user-related.
        try
        {
            //使用xpath，当查询规则中含有当前用户字段Id参数的时候，则认为其跟用户有关
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(spec);
            XmlElement root = xDoc.DocumentElement;
            return root.SelectSingleNode(".//param[@paramsymbol='" + 5.ToString() + "']") != null;
        }
        catch (Exception)
        {

        }
        return false;
    }
    #region 自动查询

    /// <summary>
    /// Builds the notice text for each reminder channel the query uses; nothing is built when the
    /// result is empty or reminders are off, and every builder rewinds the record set afterwards.
    /// </summary>
    protected void CreateNotice(cESQry qry, IESRecordset oRs, ref string imNotice, ref string emailTitle, ref string emailBody, ref string smNotice)
    {
        if (oRs.eof) { return; }
        if (!qry.AutoRmd) { return; }
        if (qry.RmdByIm) { CreateNotice_Im(qry, oRs, ref imNotice); }
        if (qry.RmdByMail) { CreateNotice_Email(qry, oRs, ref emailTitle, ref emailBody); }
        if (qry.RmdBySm) { CreateNotice_Sm(qry, oRs, ref smNotice); }
    }
    /// <summary>
    /// The IM notice uses the query's template, or the default news template when it has none;
    /// system variables, field values and the data table are then filled in.
    /// </summary>
    private void CreateNotice_Im(cESQry qry, IESRecordset oRs, ref string imNotice)
    {
        string stmpType = "";
        string spec = qry.ImSpec;
        if (string.IsNullOrEmpty(spec))
        {
            qry.DefaultNotice(CESEnum_RmdNoticeType.news, ref stmpType, ref spec);
        }


        CreateNotice_ReplaceSysVar(qry.Name, oRs.rowCount, ref spec);
        CreateNotice_ReplaceFlds(qry.Flds, oRs, ref spec);
        CreateNotice_ReplaceDataDetail(qry.Flds, oRs, ref spec);
        imNotice = spec;
        oRs.MoveFirst();
    }
    private void CreateNotice_Email(cESQry qry, IESRecordset oRs, ref string emailTitle, ref string emailBody)
    {
        string emailTitle_ = qry.EmailTitle;
        string emailBody_ = qry.EmailBody;
        // If either the title or the body is empty, both are passed to DefaultNotice; the data
        // table is filled into the body only.
        if (string.IsNullOrEmpty(emailTitle_) || string.IsNullOrEmpty(emailBody_))
        {
            qry.DefaultNotice(CESEnum_RmdNoticeType.email, ref emailTitle_, ref emailBody_);
        }

        CreateNotice_ReplaceSysVar(qry.Name, oRs.rowCount, ref emailTitle_);
        CreateNotice_ReplaceFlds(qry.Flds, oRs, ref emailTitle_);
        CreateNotice_ReplaceSysVar(qry.Name, oRs.rowCount, ref emailBody_);
        CreateNotice_ReplaceFlds(qry.Flds, oRs, ref emailBody_);
        CreateNotice_ReplaceDataDetail(qry.Flds, oRs, ref emailBody_);

        emailTitle = emailTitle_;
        emailBody = emailBody_;
        oRs.MoveFirst();
    }
    /// <summary>
    /// SMS gets system variables and field values but no data table, so it stays short.
    /// </summary>
    private void CreateNotice_Sm(cESQry qry, IESRecordset oRs, ref string smNotice)
    {
        string smTemp = "";
        string spec = qry.SmSpec;
        if (string.IsNullOrEmpty(spec))
        {
            qry.DefaultNotice(CESEnum_RmdNoticeType.sms, ref smTemp, ref spec);
        }

        CreateNotice_ReplaceSysVar(qry.Name, oRs.rowCount, ref spec);
        CreateNotice_ReplaceFlds(qry.Flds, oRs, ref spec);
        smNotice = spec;
        oRs.MoveFirst();
    }
    /// <summary>
    /// Replaces the query-name and row-count variables; a rowCnt of 3 is written as "3".
    /// </summary>
    private void CreateNotice_ReplaceSysVar(string qryName, int rowCnt, ref string spec)
    {
        //替换系统变量_
        spec = spec.Replace("<" + RulePubFunc.cst_SysVar_tmpName + ">", qryName);
        spec = spec.Replace("<" + RulePubFunc.cst_SysVar_QryRowCnt + ">", rowCnt.ToString());
    }
    /// <summary>
    /// Finds every &lt;table.Fid&gt; placeholder, with a dot, and replaces it with that field's
    /// values from all rows joined by commas: rows with "a" and "b" give "a,b". Placeholders of
    /// hidden fields stay in place.
    /// </summary>
    private void CreateNotice_ReplaceFlds(cESQryFlds flds, IESRecordset oRs, ref string spec)
    {
        List<string> fldEns = new List<string>();

        string subSpec = spec;
        int nPos = 0;
        int nPos2 = 0;
        string item = "";
        //根据表字段简称取出所有格式化字符串本文
        nPos = subSpec.IndexOf('<');
        // The scan moves past each closing ">" and stops at a "<" that has no closing ">" after
        // it.
        while (nPos >= 0)
        {
            nPos2 = subSpec.IndexOf('>', nPos + 1);
            if (nPos2 < 0)
            {
                break;
            }
            item = subSpec.Substring(nPos + 1, nPos2 - nPos - 1);
            if (item.IndexOf('.') > -1)
            {
                fldEns.Add(item);
            }
            subSpec = subSpec.Substring(nPos2 + 1);
            nPos = subSpec.IndexOf('<');
        }

        if (fldEns.Count == 0)
        {
            return;
        }

        Dictionary<string, string> fldData = new Dictionary<string, string>();
        while (!oRs.eof)
        {
            int fldId = 0;
            cESQryFld fld = null;
            object fldData_;
            for (int i = 0; i < fldEns.Count; i++)
            {
                // The field id is the text after the dot minus its first character: "T.F12" gives
                // 12.
                fldId = int.Parse(fldEns[i].Split('.')[1].Substring(1));
                fld = flds.ItemById(fldId);
                // The value is read by alias if one is set, otherwise by field name, which must
                // match the result-set column.
                if (!fld.Hidden)
                {
                    fldData_ = oRs.get_fields(string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias);
                    if (fld.BaseType == CESEnum_BaseType.esBaseTypeDate && fldData_ != null)
                    {
                        string temp = fldData_.ToString();
                        CESEnum_SpecialBaseType specType = fld.SpecialBaseType;

                        DateTime dataTime;
                        // For the date-or-time kind, a value whose date equals the sentinel the
                        // code tests for is treated as a time, and a value at exactly midnight as
                        // a date.
                        if (specType == CESEnum_SpecialBaseType.dateortime && DateTime.TryParse(temp, out dataTime))
                        {
                            if (dataTime.Date == new DateTime(1900, 1, 1).Date)
                            {
                                specType = CESEnum_SpecialBaseType.time;
                            }
                            else if (dataTime.Hour == 0 && dataTime.Minute == 0 && dataTime.Second == 0)
                            {
                                specType = CESEnum_SpecialBaseType.date;
                            }
                        }
                        // Date keeps the text before the first space and time the text after it:
                        // "D 08:30:00" gives "D" or "08:30:00".
                        if (specType == CESEnum_SpecialBaseType.date)
                        {
                            fldData_ = temp.Substring(0, temp.IndexOf(" "));
                        }
                        else if (specType == CESEnum_SpecialBaseType.time)
                        {
                            fldData_ = temp.Substring(temp.IndexOf(" ") + 1);
                        }
                    }

                    if (fldData_ == null)
                    {
                        fldData_ = "";
                    }

                    if (!fldData.ContainsKey(fldEns[i]))
                    {
                        fldData.Add(fldEns[i], fldData_.ToString());
                    }
                    else
                    {
                        fldData[fldEns[i]] = fldData[fldEns[i]] + "," + fldData_.ToString();
                    }
                }
            }
            oRs.MoveNext();
        }




        foreach (var item1 in fldData.Keys)
        {
            spec = spec.Replace("<" + item1 + ">", fldData[item1]);
        }

        oRs.MoveFirst();

    }
    /// <summary>
    /// Replaces the data-detail variable with a tab-separated text table: a header of column names,
    /// then one line per row, with the record-id column and hidden fields left out. Each cell is
    /// padded to its column width.
    /// </summary>
    private void CreateNotice_ReplaceDataDetail(cESQryFlds flds, IESRecordset oRs, ref string spec)
    {
        if (!spec.Contains(RulePubFunc.cst_SysVar_QryDataDetail))
        {
            return;
        }

        string hiddenFlds = "";
        foreach (var item in flds)
        {
            if (item.Hidden)
            {
                Pubfunc.f_appItemToList(item.FldName, ref hiddenFlds);
            }
        }

        int[] maxLen = new int[oRs.fieldCount];
        // Pass index -1 measures the header, and later passes measure each row while moving
        // through the record set.
        for (int i = -1; i < oRs.rowCount; i++)
        {
            for (int j = 0; j < oRs.fieldCount; j++)
            {
                if (oRs.get_fieldName(j).ToLower() == "_rcid")
                {
                    continue;
                }
                if (Pubfunc.f_itemExists(oRs.get_fieldName(j), hiddenFlds))
                {
                    continue;//跳过隐藏的列
                }
                if (i == -1)
                {
                    // Widths are UTF-16 byte counts, two per character, and PadRight counts
                    // characters, so a column whose longest entry has 4 characters is padded to 8.
                    maxLen[j] = System.Text.Encoding.Unicode.GetByteCount(oRs.get_fieldName(j));//取列名最大长度 
                }
                else if (System.Text.Encoding.Unicode.GetByteCount(oRs.get_fields(j, "").ToString()) > maxLen[j])
                {
                    maxLen[j] = System.Text.Encoding.Unicode.GetByteCount(oRs.get_fields(j, "").ToString());//取列名最大长度 
                }
            }
            if (i > -1)
            {
                oRs.MoveNext();
            }
        }
        oRs.MoveFirst();
        string trv = "";
        string text;
        for (int i = -1; i < oRs.rowCount; i++)
        {
            for (int j = 0; j < oRs.fieldCount; j++)
            {
                text = oRs.get_fieldName(j);
                if (text.ToLower() == "_rcid")
                {
                    continue;
                }
                if (Pubfunc.f_itemExists(text, hiddenFlds))
                {
                    continue;//跳过隐藏的列
                }
                // The second pass writes the header at -1 and then each row with the widths from
                // the first pass.
                string temp = ((i == -1) ? oRs.get_fieldName(j) : oRs.get_fields(j, "").ToString()).PadRight(maxLen[j]);//补齐列 
                trv = trv + temp + "\t";//列之间分隔"/t"
            }
            trv += "\n";//一行数据结束加回车
            if (i > -1)
            {
                oRs.MoveNext();
            }
        }

        spec = spec.Replace("<" + RulePubFunc.cst_SysVar_QryDataDetail + ">", trv);
        oRs.MoveFirst();
    }

    #endregion



    /// <summary>
    /// 为了用户改名以后，引用到其对象的引擎能同步的名字而写的处理表达式和引用关系的方法_
    /// </summary>
    /// <param name="fldIds"></param>
    internal void UpdateLinkOpCond(string fldIds, string replaceDtName = "", string replaceFldNames = "")
    {
        // Rebuilds the link spec and references of the given fields, listed as comma-separated
        // ids, and can rename a table or field inside their link conditions. It writes LinkOpSpec
        // and OpCond back in one transaction. There is no catch, so errors reach the caller after
        // finally ends the transaction.
        bool bUsedTrans = false;
        try
        {
            bool mustDoReplace = !string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames);
            ClearValuesAndFilter();
            BOTable tabStdFld = SubTable("ES_StdFld");
            // Only field rows whose LinkType is 3 are processed; the ids are parsed with
            // int.Parse, so a non-numeric id throws.
            tabStdFld.SetFilter("LinkType", 3);
            string[] arrFldIds = fldIds.Split(',');
            tabStdFld.SetFilter("FldId", int.Parse(arrFldIds[0]), "in");
            for (int i = 1; i < arrFldIds.Length; i++)
            {
                tabStdFld.AddValue2Filter("FldId", int.Parse(arrFldIds[i]));
            }
            if (!tabStdFld.GetList(false, "FldId,FldName,StdId,DtId"))
            {
                ThrowError(ErrInfo);
            }

            // With no matching field the method returns before any transaction is begun.
            if (tabStdFld.RecordNum == 0)
            {
                return;
            }

            ESDataRef oDataRef = new ESDataRef();
            oDataRef.JoinTrans(m_oDba);

            int fldId = 0;
            int stdId = 0;
            int dtId = 0;
            BOTable tabLinkFlds = SubTable("ES_QryFldLink");
            // All link rows of the listed fields are fetched once and matched to each field in the
            // loop below.
            tabLinkFlds.SetFilter("FldId", int.Parse(arrFldIds[0]), "in");
            for (int i = 1; i < arrFldIds.Length; i++)
            {
                tabLinkFlds.AddValue2Filter("FldId", int.Parse(arrFldIds[i]));
            }


            if (!tabLinkFlds.GetList(false))
            {
                ThrowError(tabStdFld.ErrInfo);
            }

            cQryFldLinks lnks = null;
            cESQryFld fld = null;
            string fldName = "";
            string opCondSpecLinkRt_ = "";
            string opCond = "";
            ESType_RuleRelation oRelation = new ESType_RuleRelation();
            BeginTrans(ref bUsedTrans);
            for (int rdx = 0; rdx < tabStdFld.RecordNum; rdx++)
            {
                fldId = tabStdFld.GetFldValue<int>("FldId", rdx);
                stdId = tabStdFld.GetFldValue<int>("StdId", rdx);
                fldName = tabStdFld.GetFldValue<string>("FldName", rdx);
                dtId = tabStdFld.GetFldValue<int>("DtId", rdx);
                fld = new cESQryFld();
                fld.FldId = fldId;
                fld.FldName = fldName;
                fld.StdId = stdId;
                fld.DtId = dtId;

                // Each field gets a fresh link collection, filled only with its own link rows.
                lnks = new cQryFldLinks();
                fld.FldLinks = lnks;
                for (int rdx_1 = 0; rdx_1 < tabLinkFlds.RecordNum; rdx_1++)
                {
                    if (tabLinkFlds.GetFldValue<int>("FldId", rdx_1) == fldId)
                    {
                        opCond = tabLinkFlds.GetFldText("OpCond", rdx_1);
                        _GetBO_FldLink(ref fld, rdx_1);
                        // The rename is applied to the stored OpCond cell, while the link object
                        // built just before still holds the condition as loaded.
                        if (mustDoReplace)
                        {
                            opCond = RulePubFunc.ReplaceNameInExpr(opCond, replaceDtName, replaceFldNames);
                            tabLinkFlds.SetFldValue("OpCond", opCond, rdx_1);
                        }
                    }
                }
                // The rename names are passed on, so the rebuilt spec and the references recorded
                // for the field match the new names.
                opCondSpecLinkRt_ = lnks.GetLinkOpSpec_(st, fld, ref oRelation, replaceDtName, replaceFldNames);
                if (!oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInOpCond, fldId.ToString(),
                        oRelation.RelaRtts, oRelation.RelaRtfs,
                        oRelation.RelaDataTables, oRelation.RelaDataFields))
                {
                    ThrowError(oDataRef.ErrInfo);
                }
                tabStdFld.SetFldValue("LinkOpSpec", opCondSpecLinkRt_, rdx);
            }

            // Only LinkOpSpec on the field rows and OpCond on the link rows are written.
            if (!tabStdFld.Update2DB(-1, "", "LinkOpSpec"))
            {
                ThrowError(tabStdFld.ErrInfo);
            }
            if (!tabLinkFlds.Update2DB(-1, "", "OpCond"))
            {
                ThrowError(tabLinkFlds.ErrInfo);
            }
            CommitTrans(ref bUsedTrans);
        }
        finally
        {
            EndTrans(bUsedTrans);
        }

    }


    /// <summary>
    /// Copies the ACL of the query named fromQryName into x. If no such query exists it returns
    /// true and leaves x.Acl unchanged; otherwise x.Acl is cleared and refilled.
    /// </summary>
    public bool GetAcl(ref cESQry x, string fromQryName)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ObjType", (int)CESEnum_objType.objQry);
        MainTable.SetFilter("ObjName", fromQryName);
        if (!GetOne(true, "ES_Acl,ES_AclDept", "", true, false))
        {
            return false;
        }
        if (MainTable.RecordNum == 0)
        {
            return true;
        }
        int objId = MainTable.GetFldValue<int>("ObjId", 0);
        x.Acl.Clear();
        cBO oBO = x;
        _GetBO_Acl(ref oBO, objId);
        return true;
    }

    /// <summary>
    /// Takes the ACL of another query into theQry without saving it. Entries become new (AuthId 0),
    /// advanced read and update settings are cleared, and a data-based read scope widens to All.
    /// </summary>
    public bool CopyAuth(string fromQryName, ref cESQry theQry)
    {
        if (fromQryName == theQry.Name)
        {
            return true;
        }
        if (!GetAcl(ref theQry, fromQryName))
        {
            return false;
        }

        cBOAci oAci = null;
        for (int i = 0; i < theQry.Acl.Count; i++)
        {
            oAci = theQry.Acl.Item(i);
            oAci.AuthId = 0;
            oAci.AdvUpd.FillFlds = "";
            oAci.AdvUpd.HiddenFlds = "";
            oAci.AdvRead.ByFlds = "";
            oAci.AdvRead.ExpDesc = "";
            oAci.AdvRead.ExpSpec = "";
            oAci.AdvRead.ExpDts = "";
            oAci.AdvRead.ExpJoinCond = "";
            // The data-based scope is widened because its expression fields were just cleared and
            // could not restrict anything.
            if (oAci.AdvRead.ReadScope == CESEnum_TmpReadScope.byData)
            {
                oAci.AdvRead.ReadScope = CESEnum_TmpReadScope.All;
            }
        }

        return true;
    }

    /// <summary>
    /// Applies theQry's ACL to every query named in toQryNames. The targets are looked up before
    /// the transaction, each gets the ACL staged by _SetBO_CopyAcl, and ES_Acl and ES_AclDept are
    /// then written in one transaction.
    /// </summary>
    public bool CopyAuth(ref cESQry theQry, string toQryNames)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ObjType", (int)CESEnum_objType.objQry);
        MainTable.SetFilterIn("ObjName", toQryNames);
        if (!MainTable.GetList(false, "ObjId"))
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }
        int objId = 0;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            objId = MainTable.GetFldValue<int>("ObjId", i);
            _SetBO_CopyAcl(theQry.Acl, objId);
        }
        bool bUsedTrans = false;
        try
        {
            BeginTrans(ref bUsedTrans);
            if (!UpdateSubTable("ES_Acl", true))//修改权限
            {
                return false;
            }
            if (!UpdateSubTable("ES_AclDept", true))
            {
                return false;
            }
            return CommitTrans(ref bUsedTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESQry.CopyAuth: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bUsedTrans);
        }
    }

    /// <summary>
    /// Moves a query to another class. The ObjId is looked up from StdId, then ClassId is written
    /// to both the header row and the main-table row inside one transaction, so the two stay in
    /// step.
    /// </summary>
    public bool UpdateClassId(int id, int classId)
    {
        ClearValuesAndFilter();
        BOTable tab = SubTable("ES_StdQry");
        tab.SetFilter("StdId", id);
        if (!tab.GetOne("ObjId"))
        {
            SetErr(tab.ErrInfo);
            return false;
        }
        // The lookup reads only ObjId; after it the header buffer is cleared and refilled with the
        // key and the new ClassId alone.
        int objId = tab.GetFldValue<int>("ObjId", 0);
        tab.ClearValuesAndFilter();
        tab.SetFldValue("StdId", id, id, 0);
        tab.SetFldValue("ClassId", classId, 0);
        MainTable.SetFldValue("ObjId", objId, objId, 0);
        MainTable.SetFldValue("ClassId", classId, 0);
        bool bUsedTrans = false;
        try
        {
            BeginTrans(ref bUsedTrans);
            if (!tab.Update2DB(-1, "", "ClassId"))
            {
                return false;
            }
            if (!MainTable.Update2DB(-1, "", "ClassId"))
            {
                return false;
            }
            return CommitTrans(ref bUsedTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESQry.UpdateClassId: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bUsedTrans);
        }
    }
    #endregion
}
