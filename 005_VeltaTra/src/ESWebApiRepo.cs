/*
 * Persists Web API definitions in ES_WebApi with their request and response tab and field rows,
 * and, for APIs flagged as data sources, keeps a physical table per response tab together with its
 * ES_DataTable, ES_DataField and ES_DtDesignAcl metadata. Init_ declares the schema, _GetBO and
 * _SetBO map between BOSet rows and ESWebApi objects, and BatchMakeId fills zero IDs before a
 * save. Add, Update, Delete and SaveAs wrap these steps in BeginTrans, CommitTrans and EndTrans,
 * and Update then pushes renames into rules and formulas. At run time, CreateRequestData builds
 * request data from local apiT tables keyed by kk, CallWebApi calls the API and logs the outcome,
 * and SaveResp2DB writes the JSON response into the physical tables. The class also handles XML
 * export and import, log paging and pruning, and a single-row log setting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using CLDBCommon;
using Newtonsoft.Json;

/// <summary>
/// WebApi资料库ESWebApi的管理类
/// </summary>

public class ESWebApiRepo:BOSet //Repository
{
    #region 内部变量/方法
    /// <summary>
    /// Error and log message codes for this repository, declared with new so they hide the base
    /// ErrCode. They run from 85800 to 85808 and are cast to int for LogAction, GetErrMsg and
    /// SetErr. Add, Update and Delete use each _logFunc and _logDesc pair together when they log a
    /// success, and they set the matching _error code in their catch blocks.
    /// </summary>
    private new enum ErrCode
    {
        add_logFunc = 85800,
        add_logDesc = 85801,
        upd_logFunc = 85802,
        upd_logDesc = 85803,
        del_logFunc = 85804,
        del_logDesc = 85805,
        add_error = 85806,
        upd_error = 85807,
        del_error = 85808,
        Undefined = -1,
    }
    /// <summary>
    /// Same value as ErrCode.add_logFunc, the lowest code in this repository's range.
    /// </summary>
    private const int cstErrStart = 85800; // WebApi code region starting number

    //系统字段名称
    private string SysFldName(CESEnum_SysFld_WebApi fldName)
    {
        // Resolves the real column name of a WebApi system column through DBHelper, using the
        // current accessor. Every reference in this class to the update-time, RcId, PRN and Rn
        // columns goes through here, so the physical tables, the metadata rows and the inserts all
        // use the same names.
        return DBHelper.WebApiSysFldName(fldName, dba);
    }
    /// <summary>
    /// Declares the whole schema this repository works with and runs once from the constructor. It
    /// covers the ES_WebApi main table, the two definition sub-tables that save with it, the
    /// data-source metadata tables, the reference view, and the log and log-setting tables. All
    /// access elsewhere is by name string, so these field names have to match what _GetBO, _SetBO
    /// and the other mappers read and write.
    /// </summary>
    protected override void Init_()
    {
        // The view ES_v_WebApi is registered next to the physical table ES_WebApi. GetAll filters
        // on Path and GetRs lists Path and ClassName, and _SetBO writes neither of these columns.
        SetMainTable("ES_WebApi", "ES_v_WebApi");
        AddFldInMain("WebApiId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_WebApi_WebApiId), "", 0, true);
        AddFldInMain("WebApiName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_WebApi_WebApiName), "", 100, false);
        AddFldInMain("CreUId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("CreUName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        AddFldInMain("CreTime", ESDataTypes.esDataTypeDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("UpdUId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("UpdUName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        AddFldInMain("UpdTime", ESDataTypes.esDataTypeDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("OtherCanUpd", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("ClassId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("RequestData", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("ResponseData", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("ApiUrl", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
        AddFldInMain("StruType", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("IsDataSource", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("Method", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
        // Path, ClassName and ClassFullName carry an extra trailing true flag and are never set by
        // _SetBO. _GetBO reads them, and GetAll filters on Path.
        AddFldInMain("Path", ESDataTypes.esDataTypeText, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ClassName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_WebApi_ClassName), "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ClassFullName", ESDataTypes.esDataTypeText, "", "", 0, false, CESEnum_SysId.none, true);
        // WebApiName is the alternate key. CheckUnique tests it through MainTable.CheckUnique, and
        // GetOne(string) and FromXml use it to find an existing API.
        MainTable.AddAk("WebApiName");
        // ES_WebApiFld and ES_WebApiTab are the only sub-tables here registered with true and
        // Enum_SaveAction.add_upd, and they are the rows _SetBO fills before base.Add or
        // base.Update. The other sub-tables use Enum_SaveAction.none, and this class writes them
        // only through explicit Add2DB, Update2DB and Delete calls.
        AddSubTable("ES_WebApiFld", "ES_v_WebApiFld", "", "", true, Enum_SaveAction.add_upd);
        AddSubTable("ES_WebApiTab", "", "", "", true, Enum_SaveAction.add_upd);
        AddFldInSub("ES_WebApiTab", "WebApiId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_WebApiTab", "ApiTId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_WebApiTab", "TabPath", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
        AddFldInSub("ES_WebApiTab", "TabName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
        AddFldInSub("ES_WebApiTab", "TabType", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_WebApiTab", "IsRequest", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_WebApiTab", "DtId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_WebApiTab", "UpdTime", ESDataTypes.esDataTypeDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        // Tab rows belong to the API through WebApiId, with a cascade delete. _GetBO uses the same
        // column to decide which loaded tabs belong to the API it is building.
        AddFk("ES_WebApiTab", "WebApiId", "WebApiId", BOSet.Enum_DelAction.cascade);
        AddFldInSub("ES_WebApiFld", "ApiTId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_WebApiFld", "ApiFId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_WebApiFld", "FldPath", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInSub("ES_WebApiFld", "FldName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInSub("ES_WebApiFld", "DefaultVal", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_WebApiFld", "IsShow", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_WebApiFld", "SuccCode", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
        AddFldInSub("ES_WebApiFld", "UpdTime", ESDataTypes.esDataTypeDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_WebApiFld", "BaseType", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_WebApiFld", "InnerType", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
        AddFldInSub("ES_WebApiFld", "DataType", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false);
        // L is the field length. local2Dt uses it together with D to choose the .NET column type,
        // and _GetBOTableObject passes it to BaseType2DataType and AddField.
        AddFldInSub("ES_WebApiFld", "L", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_WebApiFld", "FldId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_WebApiFld", "IgnoreQuotation", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        // D carries the same trailing true flag as the view-only main fields, and _SetBO never
        // writes it. _GetBO reads it, and _GetBOTableObject passes it on as the decimal count.
        AddFldInSub("ES_WebApiFld", "D", ESDataTypes.esDataTypeInteger, "", "", 0, false, CESEnum_SysId.none, true);
        // Field rows link to tab rows by ApiTId, with a cascade delete. _GetBO groups fields under
        // their tab by the same ApiTId.
        AddFk("ES_WebApiTab", "ES_WebApiFld", "ApiTId", "ApiTId", BOSet.Enum_DelAction.cascade);
        AddSubTable("ES_DataTable", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One); //本身不是"物理表"，只是该字段自动生成，更新宽表使用；另外，create宽表时要删除ES_FldTable表记录
        // Metadata for a data-source response tab is one ES_DataTable row per tab, keyed by DtId.
        // _SetBO_DataTable fills it, and _CreatePhysical and _UpdatePhysical write it.
        AddFldInSub("ES_DataTable", "DtId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_DataTable", "DtName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_DataTable", "State", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_DataTable", "RealName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_DataTable", "UpdTime", ESDataTypes.esDataTypeDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_DataTable", "IsWebApi", ESDataTypes.esDataTypeInteger, "", "", 0);
        // Links a response tab's DtId to its metadata table row, so the tab row and the
        // ES_DataTable row share the DtId allocated in BatchMakeId.
        AddFk("ES_WebApiTab", "ES_DataTable", "DtId", "DtId", BOSet.Enum_DelAction.cascade);

        AddSubTable("ES_DataField", "ES_v_DataField", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many); //本身不是"物理表"，只是该字段自动生成，更新宽表使用；另外，create宽表时要删除ES_FldTable表记录
        // There is one ES_DataField row per user field and per system field of the physical table,
        // keyed by FldId. FldNo holds the column order set in _SetBO_DataTable and
        // _SetBO_DataField_sys.
        AddFldInSub("ES_DataField", "FldId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_DataField", "DataType", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInSub("ES_DataField", "DtId", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_DataField", "FldName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInSub("ES_DataField", "FldNo", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_DataField", "BaseType", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_DataField", "InnerType", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_DataField", "RealName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_DataField", "L", ESDataTypes.esDataTypeInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_DataField", "UpdTime", ESDataTypes.esDataTypeDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFk("ES_DataTable", "ES_DataField", "DtId", "DtId", BOSet.Enum_DelAction.cascade);

        AddSubTable("ES_DtDesignAcl", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One); //本身不是"物理表"，只是该字段自动生成，更新宽表使用；另外，create宽表时要删除ES_FldTable表记录
        // Design-access rows are keyed by UserId and DtId. _SetBO_DataTable grants Qry to the
        // logged-in user, and _DropPhysical deletes only that user's row for the tab.
        AddFldInSub("ES_DtDesignAcl", "UserId", ESDataTypes.esDataTypeInteger, "", "", 0, true);
        AddFldInSub("ES_DtDesignAcl", "DtId", ESDataTypes.esDataTypeInteger, "", "", 0, true);
        AddFldInSub("ES_DtDesignAcl", "Qry", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_DtDesignAcl", "ReWrite", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_DtDesignAcl", "Map", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_DtDesignAcl", "UpdTime", ESDataTypes.esDataTypeDateTime);
        AddFk("ES_DataTable", "ES_DtDesignAcl", "DtId", "DtId", BOSet.Enum_DelAction.cascade);

        // GetRefInfo reads this reference view. Delete refuses to remove an API while the view
        // returns any row for its WebApiId, unless checkRef is false.
        AddSubTable("ES_v_WebApiRef", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        AddFldInSub("ES_v_WebApiRef", "WebApiId", ESDataTypes.esDataTypeInteger, "");
        AddFldInSub("ES_v_WebApiRef", "RtName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_Tmp_RtName));

        // Call log table. AddLog inserts rows with plain SQL, GetLog pages them, GetOpDesc reads
        // one entry's text and ClearLog prunes them. The fields added with a trailing true flag,
        // such as WebApiName and StateDesc, are display columns that GetLog lists.
        AddSubTable("ES_WebApiLog", "ES_v_WebApiLog", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        // LogId is text and is generated in AddLog through DBHelper.GetSysId_s. ClearLog filters
        // on this column before deleting.
        AddFldInSub("ES_WebApiLog", "LogId", ESDataTypes.esDataTypeText, "", "", 0, true);
        AddFldInSub("ES_WebApiLog", "WebApiId", ESDataTypes.esDataTypeText);
        AddFldInSub("ES_WebApiLog", "State", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_WebApiLog", "OpTime", ESDataTypes.esDataTypeDateTime, GetDisplayName(Enum_DispName.ES_Log_OpTime));
        AddFldInSub("ES_WebApiLog", "UserId", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_WebApiLog", "UserLogin", ESDataTypes.esDataTypeText, "", "", 50);

        AddFldInSub("ES_WebApiLog", "UserName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_Log_UserName), "", 300);
        AddFldInSub("ES_WebApiLog", "Computer", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_Log_Computer), "", 50);
        AddFldInSub("ES_WebApiLog", "Ip", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_Log_Ip), "", 300);
        AddFldInSub("ES_WebApiLog", "OpDesc", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_Log_OpDesc));
        AddFldInSub("ES_WebApiLog", "AppNo", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_WebApiLog", "AgentId", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_WebApiLog", "AgentLogin", ESDataTypes.esDataTypeText, "", "", 50);
        AddFldInSub("ES_WebApiLog", "AgentName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_Log_AgentName), "", 300);
        AddFldInSub("ES_WebApiLog", "LoginType", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_WebApiLog", "WebApiName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_WebApi_WebApiName), "", 300, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_WebApiLog", "LoginTypeDesc", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_Log_LoginTypeDesc), "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_WebApiLog", "StateDesc", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_WebApiLog_StateDesc), "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_WebApiLog", "AppName", ESDataTypes.esDataTypeText, GetDisplayName(Enum_DispName.ES_Log_AppName), "", 0, false, CESEnum_SysId.none, true);
        AddFk("ES_WebApiLog", "WebApiId", "WebApiId", BOSet.Enum_DelAction.cascade);

        //WebApi日志设置
        AddSubTable("ES_WebApiLogSetting", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        // Holds one settings row with Id 1. GetLogSetting reads it and SaveLogSetting writes it.
        AddFldInSub("ES_WebApiLogSetting", "Id", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_WebApiLogSetting", "KeepTimeDays", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_WebApiLogSetting", "SaveResponse", ESDataTypes.esDataTypeInteger);
        AddFldInSub("ES_WebApiLogSetting", "UpdTime", ESDataTypes.esDataTypeDateTime);
    }
    /// <summary>
    /// Builds an ESWebApi from the main-table row at index and from the tab and field rows
    /// currently loaded in the two definition sub-tables. Each editable value also gets a copy in
    /// its _0 property, which Update and _ReplaceName later compare against to detect renames and
    /// definition changes. When GetAll has loaded several APIs, each call scans all loaded tab rows
    /// and keeps those whose WebApiId matches.
    /// </summary>
    private ESWebApi _GetBO(int index = 0)
    {
        ESWebApi obj = new ESWebApi();
        // Marks the object as one read from the database.
        obj.ExistsInDB = true;
        obj.Id = MainTable.GetFldValue<int>("WebApiId", index);
        obj.Id_0 = obj.Id;
        obj.Name = MainTable.GetFldValue<string>("WebApiName", index);
        obj.Name_0 = obj.Name;
        obj.CreUid = MainTable.GetFldValue<int>("CreUId", index);
        obj.CreUName = MainTable.GetFldValue<string>("CreUName", index);
        obj.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
        obj.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
        obj.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
        obj.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
        // OtherCanUpd maps to OtherCanDesign as any non-zero value. IsDataSource, IsRequest,
        // IsShow and IgnoreQuotation are true only for the value 1.
        obj.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", index) != 0;
        obj.ClassId = MainTable.GetFldValue<int>("ClassId", index);
        obj.ClassName = MainTable.GetFldValue<string>("ClassName", index);
        obj.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", index);
        obj.Path = MainTable.GetFldValue<string>("Path", index);
        obj.RequestData = MainTable.GetFldValue<string>("RequestData", index);
        obj.RequestData_0 = obj.RequestData;
        obj.ResponseData = MainTable.GetFldValue<string>("ResponseData", index);
        obj.ResponseData_0 = obj.ResponseData;
        obj.ApiUrl = MainTable.GetFldValue<string>("ApiUrl", index);
        obj.IsDataSource = MainTable.GetFldValue<int>("IsDataSource", index) == 1;
        obj.IsDataSource_0 = obj.IsDataSource;
        obj.Method = MainTable.GetFldValue<string>("Method", index);
        BOTable bt = SubTable("ES_WebApiTab");
        BOTable bf = SubTable("ES_WebApiFld");
        ESWebApiTab apiT = null;
        ESWebApiFld apiF = null;
        // This is a nested scan over all loaded tab and field rows, so its cost grows with tabs
        // times fields. A tab whose field rows were not fetched, as with GetOne(id, false), ends
        // up with an empty Flds collection.
        for (int i = 0; i < bt.RecordNum; i++)
        {
            if (bt.GetFldValue<int>("WebApiId", i) == obj.Id)
            {
                apiT = new ESWebApiTab();
                apiT.WebApiId = obj.Id;
                apiT.ApiTId = bt.GetFldValue<int>("ApiTId", i);
                apiT.ApiTId_0 = apiT.ApiTId;
                apiT.TabName = bt.GetFldValue<string>("TabName", i);
                apiT.TabName_0 = apiT.TabName;
                apiT.TabPath = bt.GetFldValue<string>("TabPath", i);
                apiT.TabType = (CESEnum_WebApiTabType)bt.GetFldValue<int>("TabType", i);
                apiT.IsRequest = bt.GetFldValue<int>("IsRequest", i) == 1;
                apiT.DtId = bt.GetFldValue<int>("DtId", i);
                for (int j = 0; j < bf.RecordNum; j++)
                {
                    if (bf.GetFldValue<int>("ApiTId", j) == apiT.ApiTId)
                    {
                        apiF = new ESWebApiFld();
                        apiF.ApiTId = apiT.ApiTId;
                        apiF.ApiFId = bf.GetFldValue<int>("ApiFId", j);
                        apiF.ApiFId_0 = apiF.ApiFId;
                        apiF.FldName = bf.GetFldValue<string>("FldName", j);
                        apiF.FldName_0 = apiF.FldName;
                        apiF.FldPath = bf.GetFldValue<string>("FldPath", j);
                        apiF.DefaultVal = bf.GetFldValue<string>("DefaultVal", j);
                        apiF.IsShow = bf.GetFldValue<int>("IsShow", j) == 1;
                        apiF.SuccCode = bf.GetFldValue<string>("SuccCode", j);
                        apiF.BaseType = (CESEnum_BaseType)bf.GetFldValue<int>("BaseType", j);
                        apiF.DataType = bf.GetFldValue<string>("DataType", j);
                        apiF.InnerType = bf.GetFldValue<string>("InnerType", j);
                        apiF.InnerType_0 = apiF.InnerType;
                        apiF.L = bf.GetFldValue<int>("L", j);
                        apiF.D = bf.GetFldValue<int>("D", j);
                        apiF.FldId = bf.GetFldValue<int>("FldId", j);
                        apiF.IgnoreQuotation = bf.GetFldValue<int>("IgnoreQuotation", j) == 1;
                        // Registers the field in its tab under its FldName together with its
                        // ApiFId.
                        apiT.Flds.Add(apiF.FldName, apiF, apiF.ApiFId);
                    }
                }
                // Request tabs named headers, urlParam or pathParam go into the three dedicated
                // slots. Other request tabs go to RequestTabs, and all non-request tabs go to
                // ResponseTabs. FromXml_, SaveAs and CheckUnique treat the same three names
                // specially.
                if (apiT.IsRequest)
                {
                    if (apiT.TabName == "headers")
                    {
                        obj.RequestHeaders = apiT;
                    }
                    else if (apiT.TabName == "urlParam")
                    {
                        obj.RequestQueryParams = apiT;
                    }
                    else if (apiT.TabName == "pathParam")
                    {
                        obj.PathParams = apiT;
                    }
                    else
                    {
                        obj.RequestTabs.Add(apiT.TabName, apiT, apiT.ApiTId);
                    }
                }
                else
                {
                    obj.ResponseTabs.Add(apiT.TabName, apiT, apiT.ApiTId);
                }
            }
        }
        return obj;
    }
    /// <summary>
    /// Writes an ESWebApi into row 0 of the main table and into flat tab and field rows, after
    /// ClearValues empties what was there. apiT_i and apiF_i run on across tabs, so the rows are
    /// laid out as RequestTabs, then headers, urlParam and pathParam if present, then ResponseTabs.
    /// For example, two request tabs with 3 and 2 fields plus one response tab with 4 fields give
    /// tab rows 0 to 2 and field rows 0 to 8.
    /// </summary>
    private void _SetBO(ESWebApi x)
    {
        ClearValues();
        int index = 0;
        // WebApiId and WebApiName receive both the current value and the loaded _0 value. Most
        // other columns receive only the current value.
        MainTable.SetFldValue("WebApiId", x.Id, x.Id_0, index);
        MainTable.SetFldValue("WebApiName", x.Name, x.Name_0, index);
        MainTable.SetFldValue("CreUId", x.CreUid, index);
        MainTable.SetFldValue("CreUName", x.CreUName, index);
        MainTable.SetFldValue("CreTime", x.CreTime, index);
        MainTable.SetFldValue("UpdUId", x.UpdUid, index);
        MainTable.SetFldValue("UpdUName", x.UpdUName, index);
        MainTable.SetFldValue("UpdTime", x.UpdTime, index);
        MainTable.SetFldValue("OtherCanUpd", x.OtherCanDesign ? 1 : 0, index);
        MainTable.SetFldValue("ClassId", x.ClassId, index);
        MainTable.SetFldValue("RequestData", x.RequestData, index);
        MainTable.SetFldValue("ResponseData", x.ResponseData, index);
        MainTable.SetFldValue("ApiUrl", x.ApiUrl, index);
        MainTable.SetFldValue("IsDataSource", x.IsDataSource ? 1 : 0, index);
        MainTable.SetFldValue("Method", x.Method, index);

        BOTable bt = null;
        bt = SubTable("ES_WebApiTab");
        BOTable bf = SubTable("ES_WebApiFld");
        ESWebApiTab apiT = null;
        ESWebApiFld apiF = null;
        int apiF_i = 0;
        int apiT_i = 0;
        for (int i = 0; i < x.RequestTabs.Count; i++)
        {
            apiT = x.RequestTabs.Item(i);
            // The tab's WebApiId gets x.Id as both the current and the original value. ApiTId and
            // TabName pass their _0 values alongside.
            bt.SetFldValue("WebApiId", x.Id, x.Id, apiT_i);
            bt.SetFldValue("ApiTId", apiT.ApiTId, apiT.ApiTId_0, apiT_i);
            bt.SetFldValue("TabName", apiT.TabName, apiT.TabName_0, apiT_i);
            bt.SetFldValue("TabPath", apiT.TabPath, apiT_i);
            bt.SetFldValue("TabType", (int)apiT.TabType, apiT_i);
            bt.SetFldValue("IsRequest", apiT.IsRequest ? 1 : 0, apiT_i);
            for (int j = 0; j < apiT.Flds.Count; j++)
            {
                apiF = apiT.Flds.Item(j);
                bf.SetFldValue("ApiTId", apiT.ApiTId, apiF_i);
                bf.SetFldValue("ApiFId", apiF.ApiFId, apiF_i);
                bf.SetFldValue("FldName", apiF.FldName, apiF_i);
                bf.SetFldValue("FldPath", apiF.FldPath, apiF_i);
                bf.SetFldValue("DefaultVal", apiF.DefaultVal, apiF_i);
                bf.SetFldValue("IsShow", apiF.IsShow ? 1 : 0, apiF_i);
                bf.SetFldValue("SuccCode", apiF.SuccCode, apiF_i);
                bf.SetFldValue("DataType", apiF.DataType, apiF_i);
                // Request fields write no FldId, and request tabs write no DtId. Only response
                // tabs carry the links to physical-table metadata.
                bf.SetFldValue("BaseType", apiF.BaseType, apiF_i);
                bf.SetFldValue("InnerType", apiF.InnerType, apiF_i);
                bf.SetFldValue("L", apiF.L, apiF_i);
                bf.SetFldValue("IgnoreQuotation", apiF.IgnoreQuotation ? 1 : 0, apiF_i);
                apiF_i++;
            }
            apiT_i++;
        }
        // The three dedicated request tabs repeat the same row-writing block as the collections. A
        // column added to one block is saved for a tab kind only if the matching block writes it
        // too.
        if (x.RequestHeaders != null)
        {
            apiT = x.RequestHeaders;
            bt.SetFldValue("WebApiId", x.Id, x.Id, apiT_i);
            bt.SetFldValue("ApiTId", apiT.ApiTId, apiT.ApiTId_0, apiT_i);
            bt.SetFldValue("TabName", apiT.TabName, apiT.TabName_0, apiT_i);
            bt.SetFldValue("TabPath", apiT.TabPath, apiT_i);
            bt.SetFldValue("TabType", (int)apiT.TabType, apiT_i);
            bt.SetFldValue("IsRequest", apiT.IsRequest ? 1 : 0, apiT_i);
            for (int j = 0; j < apiT.Flds.Count; j++)
            {
                apiF = apiT.Flds.Item(j);
                bf.SetFldValue("ApiTId", apiT.ApiTId, apiF_i);
                bf.SetFldValue("ApiFId", apiF.ApiFId, apiF_i);
                bf.SetFldValue("FldName", apiF.FldName, apiF_i);
                bf.SetFldValue("FldPath", apiF.FldPath, apiF_i);
                bf.SetFldValue("DefaultVal", apiF.DefaultVal, apiF_i);
                bf.SetFldValue("IsShow", apiF.IsShow ? 1 : 0, apiF_i);
                bf.SetFldValue("SuccCode", apiF.SuccCode, apiF_i);
                bf.SetFldValue("DataType", apiF.DataType, apiF_i);
                bf.SetFldValue("BaseType", apiF.BaseType, apiF_i);
                bf.SetFldValue("InnerType", apiF.InnerType, apiF_i);
                bf.SetFldValue("L", apiF.L, apiF_i);
                bf.SetFldValue("IgnoreQuotation", apiF.IgnoreQuotation ? 1 : 0, apiF_i);
                apiF_i++;
            }
            apiT_i++;
        }
        if (x.RequestQueryParams != null)
        {
            apiT = x.RequestQueryParams;
            bt.SetFldValue("WebApiId", x.Id, x.Id, apiT_i);
            bt.SetFldValue("ApiTId", apiT.ApiTId, apiT.ApiTId_0, apiT_i);
            bt.SetFldValue("TabName", apiT.TabName, apiT.TabName_0, apiT_i);
            bt.SetFldValue("TabPath", apiT.TabPath, apiT_i);
            bt.SetFldValue("TabType", (int)apiT.TabType, apiT_i);
            bt.SetFldValue("IsRequest", apiT.IsRequest ? 1 : 0, apiT_i);
            for (int j = 0; j < apiT.Flds.Count; j++)
            {
                apiF = apiT.Flds.Item(j);
                bf.SetFldValue("ApiTId", apiT.ApiTId, apiF_i);
                bf.SetFldValue("ApiFId", apiF.ApiFId, apiF_i);
                bf.SetFldValue("FldName", apiF.FldName, apiF_i);
                bf.SetFldValue("FldPath", apiF.FldPath, apiF_i);
                bf.SetFldValue("DefaultVal", apiF.DefaultVal, apiF_i);
                bf.SetFldValue("IsShow", apiF.IsShow ? 1 : 0, apiF_i);
                bf.SetFldValue("SuccCode", apiF.SuccCode, apiF_i);
                bf.SetFldValue("DataType", apiF.DataType, apiF_i);
                bf.SetFldValue("BaseType", apiF.BaseType, apiF_i);
                bf.SetFldValue("InnerType", apiF.InnerType, apiF_i);
                bf.SetFldValue("L", apiF.L, apiF_i);
                bf.SetFldValue("IgnoreQuotation", apiF.IgnoreQuotation ? 1 : 0, apiF_i);
                apiF_i++;
            }
            apiT_i++;
        }
        if (x.PathParams != null)
        {
            apiT = x.PathParams;
            bt.SetFldValue("WebApiId", x.Id, x.Id, apiT_i);
            bt.SetFldValue("ApiTId", apiT.ApiTId, apiT.ApiTId_0, apiT_i);
            bt.SetFldValue("TabName", apiT.TabName, apiT.TabName_0, apiT_i);
            bt.SetFldValue("TabPath", apiT.TabPath, apiT_i);
            bt.SetFldValue("TabType", (int)apiT.TabType, apiT_i);
            bt.SetFldValue("IsRequest", apiT.IsRequest ? 1 : 0, apiT_i);
            for (int j = 0; j < apiT.Flds.Count; j++)
            {
                apiF = apiT.Flds.Item(j);
                bf.SetFldValue("ApiTId", apiT.ApiTId, apiF_i);
                bf.SetFldValue("ApiFId", apiF.ApiFId, apiF_i);
                bf.SetFldValue("FldName", apiF.FldName, apiF_i);
                bf.SetFldValue("FldPath", apiF.FldPath, apiF_i);
                bf.SetFldValue("DefaultVal", apiF.DefaultVal, apiF_i);
                bf.SetFldValue("IsShow", apiF.IsShow ? 1 : 0, apiF_i);
                bf.SetFldValue("SuccCode", apiF.SuccCode, apiF_i);
                bf.SetFldValue("DataType", apiF.DataType, apiF_i);
                bf.SetFldValue("BaseType", apiF.BaseType, apiF_i);
                bf.SetFldValue("InnerType", apiF.InnerType, apiF_i);
                bf.SetFldValue("L", apiF.L, apiF_i);
                bf.SetFldValue("IgnoreQuotation", apiF.IgnoreQuotation ? 1 : 0, apiF_i);
                apiF_i++;
            }
            apiT_i++;
        }
        for (int i = 0; i < x.ResponseTabs.Count; i++)
        {
            apiT = x.ResponseTabs.Item(i);
            bt.SetFldValue("WebApiId", x.Id, x.Id, apiT_i);
            bt.SetFldValue("ApiTId", apiT.ApiTId, apiT.ApiTId_0, apiT_i);
            bt.SetFldValue("TabName", apiT.TabName, apiT.TabName_0, apiT_i);
            bt.SetFldValue("TabPath", apiT.TabPath, apiT_i);
            bt.SetFldValue("TabType", (int)apiT.TabType, apiT_i);
            bt.SetFldValue("IsRequest", apiT.IsRequest ? 1 : 0, apiT_i);
            // Response tabs also write DtId, and FldId for each field, which link them to the
            // ES_DataTable and ES_DataField metadata of their physical table.
            bt.SetFldValue("DtId", apiT.DtId, apiT_i);
            for (int j = 0; j < apiT.Flds.Count; j++)
            {
                apiF = apiT.Flds.Item(j);
                bf.SetFldValue("ApiTId", apiT.ApiTId, apiF_i);
                bf.SetFldValue("ApiFId", apiF.ApiFId, apiF_i);
                bf.SetFldValue("FldName", apiF.FldName, apiF_i);
                bf.SetFldValue("FldPath", apiF.FldPath, apiF_i);
                bf.SetFldValue("DefaultVal", apiF.DefaultVal, apiF_i);
                bf.SetFldValue("IsShow", apiF.IsShow ? 1 : 0, apiF_i);
                bf.SetFldValue("SuccCode", apiF.SuccCode, apiF_i);
                bf.SetFldValue("DataType", apiF.DataType, apiF_i);
                bf.SetFldValue("BaseType", apiF.BaseType, apiF_i);
                bf.SetFldValue("InnerType", apiF.InnerType, apiF_i);
                bf.SetFldValue("L", apiF.L, apiF_i);
                bf.SetFldValue("FldId", apiF.FldId, apiF_i);
                bf.SetFldValue("IgnoreQuotation", apiF.IgnoreQuotation ? 1 : 0, apiF_i);
                apiF_i++;
            }
            apiT_i++;
        }
    }
    //设置后台的datatable对象以及物理表，以便写入数据库
    private void _SetBO_DataTable(ESWebApiTab t, int index = 0)
    {
        // Fills the metadata rows for one response tab: the ES_DataTable row at index, one
        // ES_DataField row per user field, the system fields after them, and one design-access
        // row. DtName and RealName are both set to TabName, State is 1, and IsWebApi 1 marks the
        // table as belonging to a Web API.
        var btDt = SubTable("ES_DataTable");
        var btDf = SubTable("ES_DataField");
        var btDa = SubTable("ES_DtDesignAcl");

        btDt.SetFldValue("DtId", t.DtId, t.DtId, index);
        btDt.SetFldValue("DtName", t.TabName, index);
        btDt.SetFldValue("State", 1, index);
        btDt.SetFldValue("RealName", t.TabName, index);
        btDt.SetFldValue("IsWebApi", 1, index);

        // i is declared outside the loop because its final value, Flds.Count, becomes the first
        // row index for the system fields. With 3 user fields, those fields take rows 0 to 2 with
        // FldNo 1 to 3, and the four system fields take rows 3 to 6 with FldNo 4 to 7.
        int i = 0;
        for (i = 0; i < t.Flds.Count; i++)
        {
            var apiF = t.Flds.Item(i);

            btDf.SetFldValue("FldId", apiF.FldId, apiF.FldId, i);
            btDf.SetFldValue("DtId", t.DtId, t.DtId, i);
            btDf.SetFldValue("FldName", apiF.FldName, i);
            btDf.SetFldValue("FldNo", i + 1, i);
            // RealName is the field name quoted for the connected DBMS by AddSquareBrackets.
            btDf.SetFldValue("RealName", SqlHelper.AddSquareBrackets(apiF.FldName, st.dbmsType), i);
            btDf.SetFldValue("DataType", apiF.DataType, i);
            btDf.SetFldValue("BaseType", apiF.BaseType, i);
            btDf.SetFldValue("InnerType", apiF.InnerType, i);
            btDf.SetFldValue("L", apiF.L, i);
        }

        // Reads t.SysFlds, which _CreatePhysical sets from _MakeSysFld just before calling this
        // method.
        _SetBO_DataField_sys(t, i); // 系统字段

        btDa.SetFldValue("DtId", t.DtId, t.DtId, index);
        // Grants query access on the table to the logged-in user.
        btDa.SetFldValue("UserId", st.loginInfo.userId, index);
        btDa.SetFldValue("Qry", 1, index);
    }
    /// <summary>
    /// 处理系统字段
    /// </summary>
    /// <param name="t"></param>
    /// <param name="index"></param>
    private void _SetBO_DataField_sys(ESWebApiTab t, int index)
    {
        // Appends one ES_DataField row per system field, starting at row index. FldNo continues
        // from index + 1, so the system columns come after the user columns in order.
        var btDf = SubTable("ES_DataField");
        for (int i = 0; i < t.SysFlds.Count; i++)
        {
            var apiF = t.SysFlds.Item(i);
            // FldId comes from _MakeSysFld and is passed as both the current and the original
            // value, as for the user fields.
            btDf.SetFldValue("FldId", apiF.FldId, apiF.FldId, index + i);
            btDf.SetFldValue("DtId", t.DtId, t.DtId, index + i);
            btDf.SetFldValue("FldName", apiF.FldName, index + i);
            btDf.SetFldValue("FldNo", index + i + 1, index + i);
            btDf.SetFldValue("RealName", SqlHelper.AddSquareBrackets(apiF.FldName, st.dbmsType), index + i);
            btDf.SetFldValue("DataType", apiF.DataType, index + i);
            btDf.SetFldValue("BaseType", apiF.BaseType, index + i);
            btDf.SetFldValue("InnerType", apiF.InnerType, index + i);
            btDf.SetFldValue("L", apiF.L, index + i);
        }
    }
    private void _ClearDataTable()
    {
        // Empties values and filters of the three metadata sub-tables so that each physical-table
        // operation starts with no rows. These sub-tables are reused across response tabs, which
        // is why _CreatePhysical, _UpdatePhysical and _DropPhysical call this first.
        SubTable("ES_DataTable").ClearValuesAndFilter();
        SubTable("ES_DataField").ClearValuesAndFilter();
        SubTable("ES_DtDesignAcl").ClearValuesAndFilter();
    }
    #endregion 内部变量/方法
    //变量 
    private ESTmpBase m_oTmpRef = new ESTmpBase();

    //构造函数
    public ESWebApiRepo()
    {
        // Init_ has to run before any other member, because every mapper looks up tables and
        // fields by the names it declares.
        Init_();
    }

    //附加数据库连接
    public new void Connect(CLDBCommon.CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // Hides the base Connect and also joins m_oTmpRef to this repository once the base
        // connection is made.
        base.Connect(st, otherDB, localDbKey);
        m_oTmpRef.JoinTrans(this);
    }
    public new void JoinTrans(CLDBCommon.IDBAccessor dba)
    {
        // Both JoinTrans overloads hide the base ones and pass the joined transaction on to
        // m_oTmpRef. This overload joins m_oTmpRef to m_oDba after the base call.
        base.JoinTrans(dba);
        m_oTmpRef.JoinTrans(m_oDba);
    }
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        m_oTmpRef.JoinTrans(x);
    }
    //批量生成tab表ID和字段ID
    private void BatchMakeId(ref ESWebApi x, bool withDataTable)
    {
        // The first pass counts every tab ID and field ID that is still 0, so that one GetSysId
        // call can reserve each block. With withDataTable, response tabs also need a DtId and
        // response fields a FldId, and these come from the same two blocks. The counting pass and
        // the assigning pass test the same conditions; if they differ, IDs are handed out past the
        // reserved block.
        int tabCount = 0;
        int fldCount = 0;
        foreach (var tab in x.RequestTabs)
        {
            if (tab.ApiTId == 0)
            {
                tabCount++;
            }
            foreach (var fld in tab.Flds)
            {
                if (fld.ApiFId == 0)
                {
                    fldCount++;
                }
            }
        }
        if (x.RequestHeaders != null)
        {
            if (x.RequestHeaders.ApiTId == 0)
            {
                tabCount++;
            }
            foreach (var fld in x.RequestHeaders.Flds)
            {
                if (fld.ApiFId == 0)
                {
                    fldCount++;
                }
            }
        }
        if (x.RequestQueryParams != null)
        {
            if (x.RequestQueryParams.ApiTId == 0)
            {
                tabCount++;
            }
            foreach (var fld in x.RequestQueryParams.Flds)
            {
                if (fld.ApiFId == 0)
                {
                    fldCount++;
                }
            }
        }
        if (x.PathParams != null)
        {
            if (x.PathParams.ApiTId == 0)
            {
                tabCount++;
            }
            foreach (var fld in x.PathParams.Flds)
            {
                if (fld.ApiFId == 0)
                {
                    fldCount++;
                }
            }
        }
        foreach (var tab in x.ResponseTabs)
        {
            if (tab.ApiTId == 0)
            {
                tabCount++;
            }
            if (withDataTable && tab.DtId == 0)
            {
                tabCount++;
            }
            foreach (var fld in tab.Flds)
            {
                if (fld.ApiFId == 0)
                {
                    fldCount++;
                }
                if (withDataTable && fld.FldId == 0)
                {
                    fldCount++;
                }
            }
        }
        // Nothing needs allocating, so no GetSysId call is made.
        if (tabCount == 0 && fldCount == 0)
        {
            return;
        }

        int fldId = 0;
        int apiTId = 0;
        // The returned number is used as the first ID of a consecutive run. For example, tabCount
        // 3 returning 700 yields 700, 701 and 702, in the order the second pass visits tabs.
        // ApiTId and DtId share the SysIdDtId sequence, and ApiFId and FldId share SysIdFldId.
        apiTId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDtId, tabCount);
        fldId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, fldCount);

        foreach (var reqT in x.RequestTabs)
        {
            if (reqT.ApiTId == 0)
            {
                reqT.ApiTId = apiTId;
                // Tabs and fields held in collections also register their new ID through AddId
                // under their name. The three dedicated request tabs are single objects, so only
                // their fields are registered.
                x.RequestTabs.AddId(apiTId, reqT.TabName);
                apiTId++;
            }
            foreach (var df in reqT.Flds)
            {
                if (df.ApiFId == 0)
                {
                    df.ApiFId = fldId;
                    reqT.Flds.AddId(fldId, df.FldName);
                    fldId++;
                }
            }
        }
        if (x.RequestHeaders != null)
        {
            if (x.RequestHeaders.ApiTId == 0)
            {
                x.RequestHeaders.ApiTId = apiTId;
                apiTId++;
            }
            foreach (var df in x.RequestHeaders.Flds)
            {
                if (df.ApiFId == 0)
                {
                    df.ApiFId = fldId;
                    x.RequestHeaders.Flds.AddId(fldId, df.FldName);
                    fldId++;
                }
            }
        }
        if (x.RequestQueryParams != null)
        {
            if (x.RequestQueryParams.ApiTId == 0)
            {
                x.RequestQueryParams.ApiTId = apiTId;
                apiTId++;
            }
            foreach (var df in x.RequestQueryParams.Flds)
            {
                if (df.ApiFId == 0)
                {
                    df.ApiFId = fldId;
                    x.RequestQueryParams.Flds.AddId(fldId, df.FldName);
                    fldId++;
                }
            }
        }
        if (x.PathParams != null)
        {
            if (x.PathParams.ApiTId == 0)
            {
                x.PathParams.ApiTId = apiTId;
                apiTId++;
            }
            foreach (var df in x.PathParams.Flds)
            {
                if (df.ApiFId == 0)
                {
                    df.ApiFId = fldId;
                    x.PathParams.Flds.AddId(fldId, df.FldName);
                    fldId++;
                }
            }
        }
        foreach (var respT in x.ResponseTabs)
        {
            if (respT.ApiTId == 0)
            {
                respT.ApiTId = apiTId;
                x.ResponseTabs.AddId(apiTId, respT.TabName);
                apiTId++;
            }
            // When metadata IDs are needed, the DtId is taken right after the tab's own ApiTId if
            // both were 0. For example, a new response tab reached at 700 gets ApiTId 700 and DtId
            // 701.
            if (withDataTable && respT.DtId == 0)
            {
                respT.DtId = apiTId;
                apiTId++;
            }
            foreach (var df in respT.Flds)
            {
                if (df.ApiFId == 0)
                {
                    df.ApiFId = fldId;
                    respT.Flds.AddId(fldId, df.FldName);
                    fldId++;
                }
                if (withDataTable && df.FldId == 0)
                {
                    // A response field that needs both IDs gets its ApiFId and then its FldId from
                    // consecutive numbers.
                    df.FldId = fldId;
                    fldId++;
                }
            }
        }
    }
    /// <summary>
    /// 保存，指定id的话，按指定的id写入，否则系统自动生成
    /// </summary>
    /// <param name="x"></param>
    /// <param name="reCreate">是否是重新创建，true的时候不记录日志</param>
    /// <returns></returns>
    public bool Add(ref ESWebApi x, bool reCreate = false)
    {
        // Saves a new API. It assigns an ID if Id is 0, fills missing tab and field IDs (plus DtId
        // and FldId when IsDataSource), copies the object into the tables and inserts it in a
        // transaction. For data sources it then creates one physical table per response tab.
        // reCreate true is Update's delete-and-re-add path: it skips the log entry and AfterSave_,
        // and passes false where !reCreate is used as a checking flag.
        bool bStartTransHere = false;
        try
        {
            // Id 0 means a new ID is allocated. SaveAs and FromXml both arrive here with 0.
            if (x.Id == 0)
            {
                int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdWebApi, 1);
                x.Id = id;
            }
            BatchMakeId(ref x, x.IsDataSource);
            // RefreshDesigner_ runs after the IDs are assigned and before _SetBO, so whatever it
            // sets on the object is what gets written.
            x.RefreshDesigner_(m_oConnState);
            _SetBO(x);
            // The transaction starts after the ID reservations above. An early return when
            // base.Add fails still passes through EndTrans in finally.
            BeginTrans(ref bStartTransHere);
            if (!base.Add(false, "", !reCreate))
            {
                return false;
            }
            // create physical table if "isDataSource" is true
            if (x.IsDataSource)
            {
                foreach (var apiT in x.ResponseTabs)
                {
                    // dropIfExists is true, so an existing physical table with the tab's name is
                    // dropped before creation.
                    _CreatePhysical(apiT, true, !reCreate);
                }
            }
            bool result = CommitTrans(ref bStartTransHere);
            if (result && !reCreate)
            {
                // AfterSave_ runs only once the commit has succeeded, so the in-memory originals
                // are not reset when a save fails. A re-creation inside Update leaves it to
                // Update, whose _ReplaceName still compares against the originals.
                x.AfterSave_();
            }
            if (result && !reCreate)
            {
                // The log entry uses the add codes and the API name, and is written only after a
                // successful commit of an ordinary add.
                LogAction((int)ErrCode.add_logFunc, GetErrMsg((int)ErrCode.add_logDesc, x.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            }
            return result;
        }
        catch (Exception ex)
        {
            // Any exception ends here, including those raised through ThrowError in
            // _CreatePhysical. The error is recorded under add_error with the API name, and
            // CommitTrans is never reached.
            SetErr((int)ErrCode.add_error, CESEnum_ErrType.Customed, ex.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bStartTransHere);
        }
    }
    /// <summary>
    /// 必须要有Id
    /// </summary>
    /// <param name="x"></param>
    /// <returns>true - 修改了请求/响应数据defination的话，会将该WebApi及其响应数据对应的物理表也删掉，然后重新建立</returns>
    public bool Update(ref ESWebApi x)
    {
        // Requires the Id of an existing API. If _ReqRespDataChg reports a change to the request
        // or response definitions, the API is deleted and re-added, keeping its current IDs and
        // filling missing ones. Otherwise the rows are updated in place, and the physical tables
        // are created, dropped or altered according to the old and new IsDataSource. Either way,
        // _ReplaceName then pushes renames into rules and formulas before the single commit.
        bool bStartTransHere = false;
        try
        {
            x.RefreshDesigner_(m_oConnState);

            BeginTrans(ref bStartTransHere);
            // Delete is called with no logging and no reference check, because a referenced API
            // would otherwise block its own redefinition. The referring rules are brought up to
            // date afterwards by _ReplaceName. The delete and the re-add both run after BeginTrans
            // above and before this method's CommitTrans.
            if (x._ReqRespDataChg())
            {
                // delete and then re-insert
                if (!Delete(x.Id, false, false))
                {
                    return false;
                }
                // Fills zero IDs before Add. Add calls BatchMakeId again with the same flag, so
                // that second call finds nothing left to allocate.
                BatchMakeId(ref x, x.IsDataSource);
                if (!Add(ref x, true))
                {
                    return false;
                }
            }
            else
            {
                // DtId and FldId are allocated only when the API is just becoming a data source.
                // An API that already was one keeps the IDs loaded with it.
                BatchMakeId(ref x, x.IsDataSource && !x.IsDataSource_0);
                if (x.IsDataSource && !x.IsDataSource_0)
                {
                    // 调整为数据源，创建physical table
                    foreach (var apiT in x.ResponseTabs)
                    {
                        // dropIfExists and checkUnique are both true here, unlike the re-create
                        // path through Add.
                        _CreatePhysical(apiT, true, true);
                    }
                }
                else if (!x.IsDataSource && x.IsDataSource_0)
                {
                    // 取消数据源，删除physical table和相关配置数据
                    foreach (var apiT in x.ResponseTabs)
                    {
                        _DropPhysical(apiT, true);
                        // _ClearPhysicalRela zeroes DtId and the FldIds on the object, so the
                        // _SetBO call below writes 0 into the tab and field rows.
                        _ClearPhysicalRela(apiT);
                    }
                }
                else if (x.IsDataSource && x.IsDataSource_0)
                {
                    // 更新数据源，对于有变化的字段，要作修改处理，，并且要保证字段对应的字段ID不变
                    foreach (var apiT in x.ResponseTabs)
                    {
                        // Alters column types and names and renames the table, while each field
                        // keeps its FldId.
                        _UpdatePhysical(apiT);
                    }
                }

                // _SetBO runs after the physical-table step because that step may have changed
                // DtId and FldId on the object.
                _SetBO(x);
                if (!base.Update())
                {
                    return false;
                }
            }

            // Runs after either branch, inside the same transaction, and compares current names
            // with the _0 values still held on x.
            _ReplaceName(x);

            bool result = CommitTrans(ref bStartTransHere);
            if (result)
            {
                // After a successful commit, AfterSave_ resets the object's originals and the
                // update codes are logged with the API name.
                x.AfterSave_();
                LogAction((int)ErrCode.upd_logFunc, GetErrMsg((int)ErrCode.upd_logDesc, x.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            }
            return result;
        }
        catch (Exception ex)
        {
            SetErr((int)ErrCode.upd_error, CESEnum_ErrType.Customed, ex.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bStartTransHere);
        }
    }
    /// <summary>
    /// Propagates renames made by Update to everything that refers to this API by name: writer and
    /// reader rules that target it and, for data sources, formula extensions that use its response
    /// tables and fields. A rule is saved only when the API name, or a request field it fills, was
    /// renamed. Failures are raised through ThrowError, so Update's catch reports them and its
    /// commit is skipped.
    /// </summary>
    private void _ReplaceName(ESWebApi x)
    {
        // 更新规则引用到的wa和wat、wa对应的ds和对应的da
        // 写回规则
        cRuleWebApiWriter rw;
        // The rule repositories join this repository's transaction, so their rule updates are part
        // of the same commit as the API change.
        cRuleWebApiWriterRepo repo = new cRuleWebApiWriterRepo();
        repo.JoinTrans(this);
        var rws = repo.GetRefRules(x.Id);
        // A null list means the lookup failed. An empty list only means that no rule of this kind
        // references the API.
        if (rws == null)
        {
            ThrowError(repo.ErrInfo);
        }

        bool bChg = false;
        foreach (var r in rws)
        {
            bChg = false;
            if (x.Name != x.Name_0)
            {
                r.WebApiNameDest = x.Name;
                bChg = true;
            }
            foreach (var f in r.FillManner)
            {
                // Fill mappings point at request fields by ApiFId, which a rename does not change.
                // This lets the renamed field be found from the stored ID.
                var fld = x.GetReqFld(f.WebApiApiFIdDest);
                if (fld != null && (fld.FldName != fld.FldName_0))
                {
                    f.WebApiFldName = fld.FldName;
                    bChg = true;
                }
            }
            if (bChg)
            {
                rw = r;
                rw.MakeDesc();
                if (!repo.Update(ref rw))
                {
                    ThrowError(repo.ErrInfo);
                }
            }
        }

        // 读数据规则
        cRuleWebApiReader rr;
        cRuleWebApiReaderRepo repo2 = new cRuleWebApiReaderRepo();
        repo2.JoinTrans(this);
        var rrs = repo2.GetRefRules(x.Id);
        if (rrs == null)
        {
            ThrowError(repo2.ErrInfo);
        }
        foreach (var r in rrs)
        {
            bChg = false;
            if (x.Name != x.Name_0)
            {
                r.WebApiNameDest = x.Name;
                bChg = true;
            }
            foreach (var f in r.FillMannerReq)
            {
                var fld = x.GetReqFld(f.WebApiApiFIdDest);
                if (fld != null && (fld.FldName != fld.FldName_0))
                {
                    f.WebApiFldName = fld.FldName;
                    bChg = true;
                }
            }
            if (bChg)
            {
                rr = r;
                rr.MakeDesc();
                if (!repo2.Update(ref rr))
                {
                    ThrowError(repo2.ErrInfo);
                }
            }
        }

        // 需要修改公式扩展，涉及fld.Qry=2的公式处理
        if (x.IsDataSource && x.ResponseTabs.Count > 0)
        {
            // For each response tab, renamed fields are collected as old:new pairs, together with
            // their FldIds. For example, amt renamed to amount with FldId 1203 adds amt:amount to
            // sFldName and 1203 to sFldId. ChgDtOrFldName is called when a field or the tab itself
            // was renamed, and it receives the new and old tab names and the tab's DtId.
            foreach (var t in x.ResponseTabs)
            {
                string sFldName = "";
                string sFldId = "";
                foreach (var f in t.Flds)
                {
                    if (f.FldName == f.FldName_0)
                    {
                        continue;
                    }
                    Pubfunc.f_appItemToList(string.Format("{0}:{1}", f.FldName_0, f.FldName), ref sFldName);
                    Pubfunc.f_appItemToList(f.FldId.ToString(), ref sFldId);
                }
                if (!string.IsNullOrEmpty(sFldName) || t.TabName != t.TabName_0)
                {
                    cESM m = new cESM();
                    m.JoinTrans(this);
                    m.ChgDtOrFldName(t.TabName, t.TabName_0, sFldName, t.DtId, sFldId);
                }
            }
        }
    }
    /// <summary>
    /// Detaches a response tab from its metadata by zeroing DtId and every field's FldId in memory.
    /// The zeros reach the database through the _SetBO and base.Update calls that follow in Update.
    /// </summary>
    private void _ClearPhysicalRela(ESWebApiTab t)
    {
        t.DtId = 0;
        foreach (var f in t.Flds)
        {
            f.FldId = 0;
        }
    }
    /// <summary>
    /// 系统字段：更新时间、系统保留着业务id、PRN、Rn
    /// 以下字段要加到 DBHelper.ES_WebApiSysFld 方法中
    /// </summary>
    /// <returns></returns>
    private ESWebApiFlds _MakeSysFld()
    {
        // Reserves four consecutive FldIds in one call and builds the system-field definitions in
        // the order update time, RcId, PRN, Rn. For example, a start of 500 gives them 500, 501,
        // 502 and 503. RcId is a string of length 20, PRN and Rn are numeric, and update time is a
        // date. Each call reserves new IDs, so each physical-table creation gets its own system
        // FldIds.
        int fldId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, 4);
        ESWebApiFlds flds = new ESWebApiFlds();
        ESWebApiFld fld = new ESWebApiFld();
        fld.FldName = SysFldName(CESEnum_SysFld_WebApi.sysUpdTime);
        fld.FldId = fldId;
        fld.BaseType = CESEnum_BaseType.esBaseTypeDate;
        flds.Add(fld);
        fld = new ESWebApiFld();
        fld.FldName = SysFldName(CESEnum_SysFld_WebApi.sysRcId);
        fld.FldId = fldId + 1;
        fld.BaseType = CESEnum_BaseType.esBaseTypeString;
        fld.L = 20;
        flds.Add(fld);
        fld = new ESWebApiFld();
        fld.FldName = SysFldName(CESEnum_SysFld_WebApi.sysPRN);
        fld.FldId = fldId + 2;
        fld.BaseType = CESEnum_BaseType.esBaseTypeNum;
        flds.Add(fld);
        fld = new ESWebApiFld();
        fld.FldName = SysFldName(CESEnum_SysFld_WebApi.sysRn);
        fld.FldId = fldId + 3;
        fld.BaseType = CESEnum_BaseType.esBaseTypeNum;
        flds.Add(fld);
        return flds;
    }
    /// <summary>
    /// 调用此方法前，ESWebApiTab.DtId和Flds字段的FldId、DtId是有值的，建立时按其创建
    /// </summary>
    /// <param name="x"></param>
    /// <param name="dropIfExists">true - 若物理表已存在则先删除</param>
    /// <param name="checkUnique"></param>
    private void _CreatePhysical(ESWebApiTab x, bool dropIfExists = false, bool checkUnique = true)
    {
        try
        {
            // Registers a response tab as a data table and builds it. It writes the metadata rows
            // first (table, fields including system fields, design access), then creates the
            // physical table from _GetBOTableObject, then inserts one seed row whose only set
            // column is update time. Each failure is raised through ThrowError, and the catch
            // raises it again with this method's name prefixed, so Add and Update do not reach
            // their commit.
            _ClearDataTable();
            x.SysFlds = _MakeSysFld();
            _SetBO_DataTable(x);
            // Add2DB runs on each metadata sub-table in turn with the caller's checkUnique flag,
            // which Add passes as false on its re-create path.
            BOTable bo = SubTable("ES_DataTable");
            if (!bo.Add2DB(-1, "", checkUnique))
            {
                ThrowError(bo.ErrInfo);
            }
            bo = SubTable("ES_DataField");
            if (!bo.Add2DB(-1, "", checkUnique))
            {
                ThrowError(bo.ErrInfo);
            }
            bo = SubTable("ES_DtDesignAcl");
            if (!bo.Add2DB(-1, "", checkUnique))
            {
                ThrowError(bo.ErrInfo);
            }
            // The table is created from unbracketed names. The seed row is then written through a
            // bracketed definition, so its table and column names are quoted for the DBMS.
            BOTable boPhy = _GetBOTableObject(x);
            boPhy.JoinTrans(m_oDba);
            if (!boPhy.Create(dropIfExists, -1))
            {
                ThrowError(boPhy.ErrInfo);
            }
            boPhy = _GetBOTableObject(x, true);
            boPhy.JoinTrans(m_oDba);
            // DateTime.MinValue in the update-time column is the same seed value that DeleteData
            // writes after emptying a table.
            boPhy.SetFldValue(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysUpdTime), m_oDba.DBMSType), DateTime.MinValue);
            if (!boPhy.Add2DB(-1, SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysUpdTime), m_oDba.DBMSType)))
            {
                ThrowError(boPhy.ErrInfo);
            }
        }
        catch (Exception ex)
        {
            ThrowError("Error in ESWebApi._CreatePhysical: " + ex.Message);
        }
    }
    /// <summary>
    /// Updates the metadata rows of an existing data-source tab, then alters the physical table.
    /// Each field with DefChanged_ set has its name and type changed through ModifyFldType, and a
    /// renamed tab has its table renamed. The column changes address the table by TabName_0, so
    /// they have to run before RenameTable; in the other order they would target a name that no
    /// longer exists.
    /// </summary>
    private void _UpdatePhysical(ESWebApiTab x)
    {
        try
        {
            _ClearDataTable();
            // The system field rows come from whatever t.SysFlds already holds on the object; this
            // method does not call _MakeSysFld.
            _SetBO_DataTable(x);
            BOTable bo = SubTable("ES_DataTable");
            if (!bo.Update2DB())
            {
                ThrowError(bo.ErrInfo);
            }
            bo = SubTable("ES_DataField");
            if (!bo.Update2DB())
            {
                ThrowError(bo.ErrInfo);
            }
            foreach (var f in x.Flds)
            {
                if (f.DefChanged_)
                {
                    DBHelper.ModifyFldType(m_oDba, x.TabName_0, f.FldName_0, f.FldName, f.InnerType);
                }
            }
            if (x.TabName_0 != x.TabName)
            {
                DBHelper.RenameTable(m_oDba, x.TabName_0, x.TabName);
            }
        }
        catch (Exception ex)
        {
            ThrowError("Error in ESWebApi._UpdatePhysical: " + ex.Message);
        }
    }
    /// <param name="t"></param>
    /// <param name="delDef">是否删除内置的相关表定义，不是所有的删除物理表都要删除内置定义</param>
    private void _DropPhysical(ESWebApiTab t, bool delDef)
    {
        // Drops the physical table of a response tab, optionally deleting its metadata first. The
        // table is dropped by TabName_0, the stored name, so a tab renamed only in memory still
        // drops the table that exists. Delete passes delDef false, and Update passes true when an
        // API stops being a data source.
        try
        {
            BOTable bo;
            if (delDef)
            {
                _ClearDataTable();
                bo = SubTable("ES_DataTable");
                bo.SetFilter("DtId", t.DtId);
                if (!bo.Delete())
                {
                    ThrowError(bo.ErrInfo);
                }
                bo = SubTable("ES_DataField");
                bo.SetFilter("DtId", t.DtId);
                if (!bo.Delete())
                {
                    ThrowError(bo.ErrInfo);
                }
                bo = SubTable("ES_DtDesignAcl");
                // Only the design-access row of the logged-in user for this DtId is removed.
                bo.SetFilter("UserId", st.loginInfo.userId);
                bo.SetFilter("DtId", t.DtId);
                if (!bo.Delete())
                {
                    ThrowError(bo.ErrInfo);
                }
            }

            bo = new BOTable();
            bo.SetTableName(t.TabName_0);
            bo.JoinTrans(m_oDba);
            if (!bo.Drop())
            {
                ThrowError(bo.ErrInfo);
            }
        }
        catch (Exception ex)
        {
            ThrowError("Error in ESWebApi._UpdatePhysical: " + ex.Message);
        }
    }
    /// <summary>
    /// 根据tab定义和字段定义，获得BOTbale
    /// </summary>
    /// <param name="t"></param>
    /// <param name="addBracket">为true时表名字段名增加“[]”</param>
    /// <returns></returns>
    private BOTable _GetBOTableObject(ESWebApiTab t, bool addBracket = false)
    {
        // Builds an in-memory BOTable for a response tab's physical table without touching the
        // database. It adds one column per field, typed by BaseType2DataType(BaseType, L, D), then
        // the four system columns in the order update time, RcId, Rn, PRN. With addBracket, table
        // and column names are quoted for the DBMS, which is the form SaveResp2DB and DeleteData
        // use for their deletes and inserts.
        BOTable boPhy = new BOTable();
        boPhy.SetTableName(addBracket ? SqlHelper.AddSquareBrackets(t.TabName, st.dbmsType) : t.TabName);
        ESDataTypes fldType = ESDataTypes.esDataTypeText;
        foreach (var f in t.Flds)
        {
            // L, D and InnerType are passed on to AddField along with the mapped type. Among the
            // system columns, RcId is text of length 20 and the others have fixed types.
            fldType = DBHelper.BaseType2DataType(f.BaseType, f.L, f.D);
            boPhy.AddField(addBracket ? SqlHelper.AddSquareBrackets(f.FldName, st.dbmsType) : f.FldName, fldType, "", "", f.L, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", f.D, f.InnerType);
        }
        boPhy.AddField(addBracket ? SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysUpdTime), st.dbmsType) : SysFldName(CESEnum_SysFld_WebApi.sysUpdTime), ESDataTypes.esDataTypeDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "");
        boPhy.AddField(addBracket ? SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysRcId), st.dbmsType) : SysFldName(CESEnum_SysFld_WebApi.sysRcId), ESDataTypes.esDataTypeText, "", "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "");
        boPhy.AddField(addBracket ? SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysRn), st.dbmsType) : SysFldName(CESEnum_SysFld_WebApi.sysRn), ESDataTypes.esDataTypeInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "");
        boPhy.AddField(addBracket ? SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysPRN), st.dbmsType) : SysFldName(CESEnum_SysFld_WebApi.sysPRN), ESDataTypes.esDataTypeInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "");
        return boPhy;
    }
    /// <summary>
    /// Deletes an API by id and, if it is a data source, drops the physical tables of its response
    /// tabs. The API is loaded without fields, which is enough because dropping needs only tab
    /// names. With checkRef, any reference row stops the delete with a resource message. If no API
    /// has the id, GetOne returns null, the first access to x throws, and the method returns false
    /// with del_error.
    /// </summary>
    public bool Delete(int id, bool bLog = true, bool checkRef = true)
    {
        bool bStartTransHere = false;
        try
        {
            ClearFilter();
            ESWebApi x = GetOne(id, false);

            if (checkRef)
            {
                // 检查是否被规则引用了
                IESRecordset rs = GetRefInfo(x.Id);
                // The recordset from GetRefInfo is disposed here. Any row at all means something
                // still refers to the API.
                using (rs)
                {
                    if (!rs.eof)
                    {
                        ThrowError(ResourceExternal.LoadResString("R85827", "此WebApi已被引用，不能删除。"));
                    }
                }
            }
            MainTable.SetFilter("WebApiId", id);
            BeginTrans(ref bStartTransHere);
            if (!base.Delete(true, false, true))// 弹后删
            {
                return false;
            }
            // drop physical table
            if (x.IsDataSource)
            {
                foreach (var apiT in x.ResponseTabs)
                {
                    // delDef is false, so no metadata rows are deleted explicitly by this method.
                    _DropPhysical(apiT, false);
                }
            }
            bool result = CommitTrans(ref bStartTransHere);
            if (result && bLog)
            {
                LogAction((int)ErrCode.del_logFunc, GetErrMsg((int)ErrCode.del_logDesc, x.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            }
            return result;
        }
        catch (Exception ex)
        {
            SetErr((int)ErrCode.del_error, CESEnum_ErrType.Customed, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bStartTransHere);
        }
    }

    /// <summary>
    /// 基于当前数据创建新WepApi，定义天剑过另存为功能，将当前对象的Name清除，其它ID属性赋0，返回的x.name也清空了
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool SaveAs(ref ESWebApi x)
    {
        // Turns the object into a new copy before Add. Every tab and field ID is set to 0 so that
        // BatchMakeId allocates fresh ones, and response DtIds and FldIds are set to 0 so that new
        // metadata and physical tables are created. Tab names get a numeric suffix; for example,
        // request tabs body and list become body_1 and list_2, and response tab data becomes
        // data_1, because the response numbering restarts at 1.
        x.Id = 0;
        int i = 1;
        foreach (var t in x.RequestTabs)
        {
            t.ApiTId = 0;
            // The three fixed request tab names are not suffixed, because CheckUnique skips them
            // and _GetBO and FromXml_ find these tabs by exact name.
            if (t.TabName != "headers" && t.TabName != "urlParam" && t.TabName != "pathParam")
            {
                t.TabName = t.TabName + "_" + i.ToString();
                i++;
            }
            foreach (var f in t.Flds)
            {
                f.ApiFId = 0;
                f.ApiTId = 0;
            }
        }
        if (x.RequestHeaders != null)
        {
            x.RequestHeaders.ApiTId = 0;
            foreach (var f in x.RequestHeaders.Flds)
            {
                f.ApiFId = 0;
                f.ApiTId = 0;
            }
        }
        if (x.RequestQueryParams != null)
        {
            x.RequestQueryParams.ApiTId = 0;
            foreach (var f in x.RequestQueryParams.Flds)
            {
                f.ApiFId = 0;
                f.ApiTId = 0;
            }
        }
        if (x.PathParams != null)
        {
            x.PathParams.ApiTId = 0;
            foreach (var f in x.PathParams.Flds)
            {
                f.ApiFId = 0;
                f.ApiTId = 0;
            }
        }
        i = 1;
        foreach (var t in x.ResponseTabs)
        {
            t.ApiTId = 0;
            t.DtId = 0;
            t.TabName = t.TabName + "_" + i.ToString();
            i++;
            foreach (var f in t.Flds)
            {
                f.ApiFId = 0;
                f.ApiTId = 0;
                f.FldId = 0;
            }
        }
        return Add(ref x);
    }
    /// <summary>
    /// 按给定WebApiId获取ES资料库对象
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public ESWebApi GetOne(int id, bool getFlds = true)
    {
        // Loads one API by WebApiId. It returns null both when the read fails and when no row
        // matches; only ErrInfo tells the two cases apart. getFlds false fetches only
        // ES_WebApiTab, which gives tabs with empty field lists, while true fetches the sub-tables
        // listed by SubTablesToGet_.
        ClearErr();
        ClearValuesAndFilter();
        MainTable.SetFilter("WebApiId", id);
        var ss = "ES_WebApiTab";
        if (getFlds)
        {
            ss = this.SubTablesToGet_();
        }
        if (!GetOne(false, ss))
        {
            return null;
        }

        if (MainTable.RecordNum == 0) // not found
        {
            return null;
        }

        var o = _GetBO(0);
        // Only this overload fills WepApiSysFld; GetOne(string) returns the object without it.
        o.WepApiSysFld = DBHelper.GetWepApiSysFld(dba);
        return o;
    }
    /// <summary>
    /// 按WebApiName获取ES资料库对象
    /// </summary>
    /// <returns></returns>
    public ESWebApi GetOne(string name)
    {
        // Loads an API by its unique name. FromXml uses it to skip names that already exist, and
        // Execute uses it to find the API to call.
        ClearErr();
        ClearValuesAndFilter();
        MainTable.SetFilter("WebApiName", name);
        if (!GetOne(false, ""))
        {
            return null;
        }

        if (MainTable.RecordNum == 0) // not found
        {
            return null;
        }

        return _GetBO(0);
    }
    /// <summary>
    /// 验证x在数据库中是否唯一
    /// </summary>
    /// <param name="x"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public bool CheckUnique(ESWebApi x, ref string msg)
    {
        // Loads x into the tables with _SetBO and checks the main-table alternate key, WebApiName.
        // It then checks TabName for every tab row except headers, urlParam and pathParam, which
        // any API may have. On the first failure it puts the table's error description in msg and
        // returns false.
        ClearErr();
        ClearValuesAndFilter();
        this._SetBO(x);
        bool ret = MainTable.CheckUnique();
        if (!ret)
        {
            msg = MainTable.ErrDescription;
            return ret;
        }
        var bt = SubTable("ES_WebApiTab");
        for (int i = 0; i < bt.RecordNum; i++)
        {
            if (bt.GetFldText("TabName", i) == "headers" || bt.GetFldText("TabName", i) == "urlParam" || bt.GetFldText("TabName", i) == "pathParam")
            {
                continue;
            }
            ret = bt._CheckUnique("TabName", i);
            if (!ret)
            {
                msg = bt.ErrDescription;
                return ret;
            }
        }
        return ret;
    }
    /// <summary>
    /// WebApi列表ESWebApis
    /// </summary>
    /// <returns></returns>
    public ESWebApis GetAll(CESType_FilterWebApi filter, bool withDetail = false)
    {
        // Builds the filter from CESType_FilterWebApi and maps each matching main-table row to an
        // ESWebApi keyed by name and Id. ClassId matches by Path; for example, ClassId 12 filters
        // Path LIKE %.12.%. Ids and Names are comma lists turned into IN filters. A non-numeric id
        // or IsDataSource throws in int.Parse, and the method then returns null with the error
        // set.
        try
        {
            ESWebApis repo = new ESWebApis();
            ESWebApi x = null;
            ClearValuesAndFilter();

            if (filter.ClassId != 0)
            {
                MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
            }
            if (!string.IsNullOrEmpty(filter.Ids))
            {
                var ss = filter.Ids.Split(',');
                MainTable.SetFilter("WebApiId", int.Parse(ss[0]), "in");
                for (int i = 1; i < ss.Length; i++)
                {
                    MainTable.AddValue2Filter("WebApiId", int.Parse(ss[i]));
                }
            }
            if (!string.IsNullOrEmpty(filter.Names))
            {
                var ss = filter.Names.Split(',');
                MainTable.SetFilter("WebApiName", ss[0], "in");
                for (int i = 1; i < ss.Length; i++)
                {
                    MainTable.AddValue2Filter("WebApiName", ss[i]);
                }
            }
            if (!string.IsNullOrEmpty(filter.IsDataSource))
            {
                MainTable.SetFilter("IsDataSource", int.Parse(filter.IsDataSource));
            }
            if (string.IsNullOrEmpty(filter.DesignerId) || filter.DesignerId == "0")
            {
                if (!GetList(true, false, "", !withDetail))
                {
                    return null;
                }
            }
            else // web版取全部自已创建的 + 别人创建的开放设计的
            {
                // When a designer is set, the list is read in two GetList calls. The first reads
                // APIs open for design by others; the second switches OtherCanUpd to 0, adds
                // CreUId, and passes true as the second argument where the first call passed
                // false.
                MainTable.SetFilter("OtherCanUpd", 1);
                if (!GetList(true, false, "", !withDetail))
                {
                    return null;
                }
                MainTable.SetFilter("OtherCanUpd", 0);
                MainTable.SetFilter("CreUId", filter.DesignerId);
                if (!GetList(true, true, "", !withDetail))
                {
                    return null;
                }
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                repo.Add(x.Name, x, x.Id);
            }
            return repo;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESWebApiRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    /// <summary>
    /// WebApi列表
    /// </summary>
    /// <returns></returns>
    public IESRecordset GetRs()
    {
        // Returns a recordset of all APIs with only WebApiId, WebApiName, Path and ClassName,
        // after clearing every filter. On an exception it returns null with the error set.
        ClearErr();
        ClearValuesAndFilter();
        try
        {
            return MainTable.GetRs(false, "WebApiId,WebApiName,Path,ClassName");
        }
        catch (Exception ex)
        {
            SetErr("Error in ESWebApi.GetRs: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    public string ToXml(string rtId)
    {
        // Exports as XML every API used by template rtId. A four-part UNION finds APIs targeted
        // directly by writer or reader rules, plus data-source APIs whose response tab name
        // appears in a rule's SDts text. The ids are loaded through GetAll with details, each API
        // is serialized by ToXml_ under a WebApis element, and that element's OuterXml is
        // returned. An empty string means nothing was found or something failed; failures also
        // record an error.
        try
        {
            ClearErr();
            string ids = "";
            IESRecordset rs = null;

            string sql = "";
            sql = "SELECT api.WebApiId ";
            sql += "FROM ES_WebApi api, ES_RuleWebApiWriter rw, ES_Rules r, ES_Tmp rt ";
            sql += "WHERE api.WebApiId = rw.WebApiIdDest AND rw.RuleId = r.RuleId AND r.RtId = rt.RtId ";
            sql += "AND rt.RtId = ? ";
            sql += "UNION ";
            sql += "SELECT api.WebApiId ";
            sql += "FROM ES_WebApi api, ES_WebApiTab wt, ES_RuleWebApiWriter rw, ES_Rules r, ES_Tmp rt ";
            // The concatenation syntax differs by DBMS: SQL Server uses + with N literals, GBase8s
            // uses the fCONCAT function, and other systems use CONCAT. All three build the same
            // comma-wrapped SDts string and %TabName% pattern.
            if (m_oDba.DBMSType == DBMSTypes.SQLServer)
            {
                sql += "WHERE api.WebApiId = wt.WebApiId AND N',' + rw.SDts + N',' LIKE N'%' + wt.TabName + N'%' ESCAPE '''' ";
            }
            else if (m_oDba.DBMSType == DBMSTypes.GBase8s)
            {
                sql += "WHERE api.WebApiId = wt.WebApiId AND fCONCAT(',', rw.SDts, ',') LIKE fCONCAT('%', wt.TabName, '%') ESCAPE '''' ";
            }
            else
            {
                sql += "WHERE api.WebApiId = wt.WebApiId AND CONCAT(',', rw.SDts, ',') LIKE CONCAT('%', wt.TabName, '%') ESCAPE '''' ";
            }
            sql += "AND rw.RuleId = r.RuleId AND r.RtId = rt.RtId AND api.IsDataSource = 1 And wt.IsRequest = 0 ";
            sql += "AND rt.RtId = ? ";
            sql += "UNION ";
            sql += "SELECT api.WebApiId ";
            sql += "FROM ES_WebApi api, ES_RuleWebApiReader rw, ES_Rules r, ES_Tmp rt ";
            sql += "WHERE api.WebApiId = rw.WebApiIdDest AND rw.RuleId = r.RuleId AND r.RtId = rt.RtId ";
            sql += "AND rt.RtId = ? ";
            sql += "UNION ";
            sql += "SELECT api.WebApiId ";
            sql += "FROM ES_WebApi api, ES_WebApiTab wt, ES_RuleWebApiReader rw, ES_Rules r, ES_Tmp rt ";
            if (m_oDba.DBMSType == DBMSTypes.SQLServer)
            {
                sql += "WHERE api.WebApiId = wt.WebApiId AND N',' + rw.SDts + N',' LIKE N'%' + wt.TabName + N'%' ESCAPE '''' ";
            }
            else if (m_oDba.DBMSType == DBMSTypes.GBase8s)
            {
                sql += "WHERE api.WebApiId = wt.WebApiId AND fCONCAT(',', rw.SDts, ',') LIKE fCONCAT('%', wt.TabName, '%') ESCAPE '''' ";
            }
            else
            {
                sql += "WHERE api.WebApiId = wt.WebApiId AND CONCAT(',', rw.SDts, ',') LIKE CONCAT('%', wt.TabName, '%') ESCAPE '''' ";
            }
            sql += "AND rw.RuleId = r.RuleId AND r.RtId = rt.RtId AND api.IsDataSource = 1 And wt.IsRequest = 0 ";
            sql += "AND rt.RtId = ? ";

            // The SQL has four ? placeholders, one per UNION part, so the same rtId is bound four
            // times in order.
            cESParams pars = new cESParams();
            DBHelper.SetCol(ref pars, "rtId0", rtId, ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "rtId1", rtId, ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "rtId2", rtId, ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "rtId3", rtId, ESDataTypes.esDataTypeText);
            rs = m_oDba.ExecQuery(sql, pars);
            while (!rs.eof)
            {
                int webApiId = rs.get_fieldsInt("WebApiId");
                // The ids are collected into a list string and put into filter.Ids, which GetAll
                // splits on commas.
                Pubfunc.f_appItemToList(webApiId.ToString(), ref ids);
                rs.MoveNext();
            }
            if (string.IsNullOrEmpty(ids))
            {
                return "";
            }
            var filter = new CESType_FilterWebApi();
            filter.Ids = ids;
            ESWebApis apis = GetAll(filter, true);
            if (apis == null)
            {
                return "";
            }
            if (apis.Count == 0)
            {
                return "";
            }

            XmlDocument xmlDoc = new XmlDocument();
            //加入一个根元素
            XmlElement xmlElem1;
            // The root element is created from xmlDoc but never appended to it; only the element's
            // OuterXml is used.
            xmlElem1 = xmlDoc.CreateElement("WebApis");
            foreach (var x in apis)
            {
                xmlElem1.AppendChild(x.ToXml_(xmlDoc));
            }
            return xmlElem1.OuterXml;
        }
        catch (Exception e)
        {
            SetErr("Error in ESWebApiRepo.ToXml: " + e.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }

    /// <summary>
    /// 从xml中导入字段定义，同一个文件只能调用一个SQL语句条件数据集
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    public bool FromXml(XmlElement node)
    {
        // Imports one API from an XML element in the form ToXml writes. An API whose Name already
        // exists is left untouched and counts as success. Otherwise the attributes are copied with
        // defaults (Method POST), the class is imported when ClassFullName is given, the ReqTabs
        // and ResTabs children become tabs and fields, and Add saves the API with new IDs and a
        // log entry.
        try
        {
            //Api首先判断是否存在
            string name = Pubfunc.getNodeAttr(node, "Name", "");
            ESWebApi api = GetOne(name);
            if (api != null)
            {
                return true;
            }

            api = new ESWebApi();
            api.Name = name;
            api.OtherCanDesign = Pubfunc.getNodeAttr(node, "OtherCanDesign", 0) == 1;
            api.RequestData = Pubfunc.getNodeAttr(node, "RequestData", "");
            api.ResponseData = Pubfunc.getNodeAttr(node, "ResponseData", "");
            api.ApiUrl = Pubfunc.getNodeAttr(node, "ApiUrl", "");
            api.IsDataSource = Pubfunc.getNodeAttr(node, "IsDataSource", 0) == 1;
            api.Method = Pubfunc.getNodeAttr(node, "Method", "POST");
            api.ClassFullName = Pubfunc.getNodeAttr(node, "ClassFullName", "");
            if (!string.IsNullOrEmpty(api.ClassFullName))
            {
                var repo = new ESWebApiClassRepo();
                repo.Connect(m_oConnState);
                // ClassId comes from Import on a class repository that opens its own connection
                // from m_oConnState.
                api.ClassId = repo.Import(api.ClassFullName);
            }

            FromXml_((XmlElement)node.SelectSingleNode("ReqTabs"), ref api, true);
            FromXml_((XmlElement)node.SelectSingleNode("ResTabs"), ref api, false);
            if (!Add(ref api, false))
            {
                ThrowError(ErrInfo);
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }
    private void FromXml_(XmlElement tabsNode, ref ESWebApi x, bool isRequest)
    {
        // Creates one tab per child element and one field per grandchild element, leaving their
        // IDs at 0 for Add to allocate. A tab's IsRequest comes from its own attribute, while the
        // isRequest argument decides which collection the tab goes into, using the same three
        // fixed names as _GetBO.
        foreach (XmlElement node in tabsNode.ChildNodes)
        {
            ESWebApiTab tab = new ESWebApiTab();
            tab.TabName = Pubfunc.getNodeAttr(node, "TabName", "");
            tab.TabPath = Pubfunc.getNodeAttr(node, "TabPath", "");
            tab.TabType = (CESEnum_WebApiTabType)Pubfunc.getNodeAttr(node, "TabType", 0);
            tab.IsRequest = Pubfunc.getNodeAttr(node, "IsRequest", 0) == 1;
            foreach (XmlElement node0 in node.ChildNodes)
            {
                ESWebApiFld fld = new ESWebApiFld();
                fld.FldName = Pubfunc.getNodeAttr(node0, "FldName", "");
                fld.FldPath = Pubfunc.getNodeAttr(node0, "FldPath", "");
                fld.DefaultVal = Pubfunc.getNodeAttr(node0, "DefaultVal", "");
                fld.IsShow = Pubfunc.getNodeAttr(node0, "IsShow", 0) == 1;
                fld.SuccCode = Pubfunc.getNodeAttr(node0, "SuccCode", "");
                fld.DataType = Pubfunc.getNodeAttr(node0, "DataType", "");
                fld.BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(node0, "BaseType", 0);
                fld.InnerType = Pubfunc.getNodeAttr(node0, "InnerType", "");
                fld.L = Pubfunc.getNodeAttr(node0, "L", 0);
                fld.D = Pubfunc.getNodeAttr(node0, "D", 0);
                fld.IgnoreQuotation = Pubfunc.getNodeAttr(node0, "IgnoreQuotation", 0) == 1;
                tab.Flds.Add(fld);
            }
            if (isRequest)
            {
                if (tab.TabName == "headers")
                {
                    x.RequestHeaders = tab;
                }
                else if (tab.TabName == "urlParam")
                {
                    x.RequestQueryParams = tab;
                }
                else if (tab.TabName == "pathParam")
                {
                    x.PathParams = tab;
                }
                else
                {
                    x.RequestTabs.Add(tab);
                }
            }
            else
            {
                x.ResponseTabs.Add(tab);
            }
        }
    }

    public IESRecordset GetRefInfo(int webApiId)
    {
        // Returns the reference rows of one API from the ES_v_WebApiRef sub-table, or null with
        // the error set. The caller disposes the recordset, as Delete does.
        BOTable bot = SubTable("ES_v_WebApiRef");
        bot.ClearValuesAndFilter();
        bot.SetFilter("WebApiId", webApiId);
        try
        {
            IESRecordset rs = bot.GetRs(false);
            return rs;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESWebApiRepo.GetRefInfo: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    public string Execute(string apiName)
    {
        try
        {
            // Test call by name. It sends the stored RequestData as the body with an empty query
            // string and no headers, and returns the informational message from Call rather than
            // the response. Exceptions are returned as text; they are not thrown and not recorded
            // with SetErr.
            var o = GetOne(apiName);
            string resp = "";
            string inf = "";
            o.Call("", o.RequestData, new Dictionary<string, string>(), ref resp, ref inf);
            return inf;
        }
        catch (Exception ex)
        {
            return "Error in ESWebApi.Execute: " + ex.Message;
        }
    }

    /// <summary>
    /// 往WepApi相关表中写入数据
    /// </summary>
    /// <param name="x">WebApi对象</param>
    /// <param name="resp">远程WebApi返回的响应结果json字符串</param>
    /// <param name="rcId">和rn记录关联主键</param>
    /// <returns></returns>
    public bool SaveResp2DB(ESWebApi x, string resp, string rcId)
    {
        // Writes a JSON response into the physical table of each response tab, replacing the rows
        // saved earlier under the same rcId. A single tab yields one row from the first match of
        // each field path. A list tab yields one row per match, with rows lined up by match
        // position across fields. CommitTrans is reached only after every tab has been written.
        bool bStartTransHere = false;

        try
        {
            BeginTrans(ref bStartTransHere);
            BOTable bo;
            foreach (ESWebApiTab apiT in x.ResponseTabs)
            {
                bo = _GetBOTableObject(apiT, true);
                bo.JoinTrans(m_oDba);
                string fldNames = ""; //取除了系统字段以外的字段，用于update数据
                if (apiT.TabType == CESEnum_WebApiTabType.WebApiTabSingle) // single
                {
                    foreach (var apiF in apiT.Flds) // 过滤掉数据类型不一样的数据
                    {
                        string s = ESJsonHelper.JsonSelectToken_1_String(resp, apiF.FldPath);
                        // Values are selected from resp as strings. The column types come from the
                        // in-memory definition built by _GetBOTableObject.
                        bo.SetFldValue(SqlHelper.AddSquareBrackets(apiF.FldName, st.dbmsType), s);
                        Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(apiF.FldName, st.dbmsType), ref fldNames);
                    }
                    //系统字段值
                    bo.SetFldValueCurrentTime(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysUpdTime), st.dbmsType), 0);
                    bo.SetFldValue(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysRcId), st.dbmsType), rcId);
                    // The single row of a single tab gets Rn 1 and PRN 1.
                    bo.SetFldValue(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysRn), st.dbmsType), 1);
                    bo.SetFldValue(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysPRN), st.dbmsType), 1);
                }
                else // list
                {
                    List<int> prns = null;
                    int iMaxRowCount = 0;
                    // prnPath starts as the first field's path and moves only when a later field
                    // has strictly more matches. For example, match counts 3, 5 and 5 give
                    // iMaxRowCount 5 and the second field's path.
                    string prnPath = apiT.Flds.Item(0).FldPath;
                    foreach (var apiF in apiT.Flds)
                    {
                        var ss = ESJsonHelper.JsonSelectToken_n_String(resp, apiF.FldPath, ref prns);
                        for (int i = 0; i < ss.Count; i++)
                        {
                            // A field with fewer matches than iMaxRowCount leaves its remaining
                            // rows unset.
                            bo.SetFldValue(SqlHelper.AddSquareBrackets(apiF.FldName, st.dbmsType), ss[i], i);
                        }
                        Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(apiF.FldName, st.dbmsType), ref fldNames);
                        if (ss.Count > iMaxRowCount)
                        {
                            iMaxRowCount = ss.Count;
                            prnPath = apiF.FldPath;
                        }
                    }

                    prns = new List<int>();
                    // PRN values come from the path of the first field with the most matches, so
                    // row i gets prns[i] for every i below iMaxRowCount.
                    ESJsonHelper.JsonSelectToken_n_String(resp, prnPath, ref prns);
                    //系统字段值
                    for (int i = 0; i < iMaxRowCount; i++)
                    {
                        bo.SetFldValueCurrentTime(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysUpdTime), st.dbmsType), i);
                        bo.SetFldValue(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysRcId), st.dbmsType), rcId, i);
                        // Rn numbers the rows from 1 in match order, and PRN comes from the
                        // position list filled for prnPath.
                        bo.SetFldValue(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysRn), st.dbmsType), i + 1, i);
                        bo.SetFldValue(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysPRN), st.dbmsType), prns[i], i);
                    }
                }
                // The four system columns are appended to fldNames after the field columns, so
                // Add2DB writes them too.
                Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysUpdTime), st.dbmsType), ref fldNames);
                Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysRcId), st.dbmsType), ref fldNames);
                Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysRn), st.dbmsType), ref fldNames);
                Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysPRN), st.dbmsType), ref fldNames);
                //保留内存中bo对象信息，主要是字段类型，不再从数据库再取一次定义，bo.Add2DB之前，要先bo.Seekxx判断指定的提醒是否已存在
                bo.SetFilter(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysRcId), st.dbmsType), rcId);
                // Because of the filter just set, Delete removes only the rows of this rcId.
                // Add2DB then inserts the new rows with its checking flag false.
                if (!bo.Delete())
                {
                    ThrowError(bo.ErrInfo);
                }
                if (!bo.Add2DB(-1, fldNames, false))
                {
                    ThrowError(bo.ErrInfo);
                }
                SetBOTable(bo); //保留对象信息
            }

            return CommitTrans(ref bStartTransHere);
        }
        catch (Exception ex)
        {
            SetErr(ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bStartTransHere);
        }
    }

    /// <summary>
    /// 根据k k从local表中读取请求数据，组装成指定的参数
    /// </summary>
    /// <param name="kk"></param>
    /// <param name="webApi"></param>
    /// <param name="localDba"></param>
    /// <param name="queryParam"></param>
    /// <param name="body"></param>
    /// <param name="headers"></param>
    /// <returns></returns>
    internal bool CreateRequestData(string kk, ESWebApi webApi, CLDBCommon.IDBAccessor localDba, ref string queryParam, ref string body, ref Dictionary<string, string> headers)
    {
        try
        {
            // Builds a DataSet with one DataTable per request tab, including whichever of headers,
            // urlParam and pathParam exist, filled from the local apiT tables for key kk. The API
            // object then turns this DataSet into the query string, body and headers. An empty kk
            // leaves the ref outputs unchanged and returns true.
            if (!string.IsNullOrEmpty(kk))
            {
                DataSet ds = new DataSet();
                foreach (var t in webApi.RequestTabs)
                {
                    var dt = local2Dt(t, localDba, kk);
                    ds.Tables.Add(dt);
                }
                if (webApi.RequestHeaders != null)
                {
                    var dt = local2Dt(webApi.RequestHeaders, localDba, kk);
                    ds.Tables.Add(dt);
                }
                if (webApi.RequestQueryParams != null)
                {
                    var dt = local2Dt(webApi.RequestQueryParams, localDba, kk);
                    ds.Tables.Add(dt);
                }
                if (webApi.PathParams != null)
                {
                    var dt = local2Dt(webApi.PathParams, localDba, kk);
                    ds.Tables.Add(dt);
                }
                // An error from GreateRequestData is raised and lands in the catch, which records
                // it and returns false.
                if (!webApi.GreateRequestData(ds, ref queryParam, ref body, ref headers))
                {
                    ThrowError(webApi.ErrInfo);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }
    /// <summary>
    /// 调用WebApi，获取响应数据，存入local中
    /// </summary>
    /// <param name="queryParam"></param>
    /// <param name="body"></param>
    /// <param name="headers"></param>
    /// <param name="webApi"></param>
    /// <param name="rcId"></param>
    /// <returns></returns>
    internal bool CallWebApi(string queryParam, string body, Dictionary<string, string> headers, ESWebApi webApi, string rcId)
    {
        try
        {
            // Calls the API, logs the result, prunes old log rows, then either fails or stores the
            // response. The log row is written whether or not the call succeeded, because AddLog
            // runs before the success check and commits on its own accessor. For data sources, the
            // response is saved through a separate repository connected with st, so SaveResp2DB
            // runs in that repository's own transaction.
            string resp = "";
            string message = "";
            bool success = webApi.Call(queryParam, body, headers, ref resp, ref message);

            ESWebApiLogSetting setting = GetLogSetting();
            var inf = ResourceExternal.LoadResString("R85830", "\r\n\r\n  调用结果：") + resp;
            string logSth = message;
            // The response text goes into the log only when SaveResponse is set. The message
            // thrown below on failure always includes it.
            if (setting.SaveResponse)
            {
                logSth += inf;
            }
            AddLog(logSth, webApi.Id, success ? 1 : 0);
            if (setting.KeepTimeDays > 0)
            {
                // KeepTimeDays 0 means no pruning here. ClearLog(0) would delete every log row, so
                // the > 0 test keeps it from being called with 0.
                ClearLog(setting.KeepTimeDays);
            }
            if (!success)
            {
                ThrowError(message + inf);
            }
            if (webApi.IsDataSource)
            {
                ESWebApiRepo repo = new ESWebApiRepo();
                repo.Connect(st);
                if (!repo.SaveResp2DB(webApi, resp, rcId))
                {
                    ThrowError(repo.ErrInfo);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// 指定appTab，以及kk，返回datatable
    /// </summary>
    /// <param name="t"></param>
    /// <param name="localDba"></param>
    /// <param name="kk"></param>
    /// <returns></returns>
    private DataTable local2Dt(ESWebApiTab t, CLDBCommon.IDBAccessor localDba, string kk)
    {
        // Builds a DataTable for one request tab from the local table named apiT followed by
        // ApiTId, reading only rows whose kk matches; for example, ApiTId 3051 queries apiT3051.
        // Column names come from GetFldJsonName by ApiFId, and values are placed by GetFldJsonName
        // of the local column name, so both lookups have to give the same name for a value to land
        // in its column.
        CLDBCommon.IESRecordset rs;
        string sSql = "";
        DataTable dt = new DataTable();
        dt.TableName = t.TabName;
        foreach (var f in t.Flds)
        {
            switch (f.BaseType)
            {
                case CESEnum_BaseType.esBaseTypeNum:
                    // Numeric columns are typed by size. D 0 with L up to 10 gives int, D 0 with L
                    // up to 19 gives Int64, and anything else gives decimal; for example, L 12
                    // with D 0 gives Int64, and L 8 with D 2 gives decimal.
                    if (f.D == 0 && f.L <= 10)
                    {
                        dt.Columns.Add(t.GetFldJsonName(f.ApiFId), typeof(int));
                    }
                    else if (f.D == 0 && f.L <= 19)
                    {
                        dt.Columns.Add(t.GetFldJsonName(f.ApiFId), typeof(Int64));
                    }
                    else
                    {
                        dt.Columns.Add(t.GetFldJsonName(f.ApiFId), typeof(decimal));
                    }
                    break;
                case CESEnum_BaseType.esBaseTypeDate:
                    // Date fields are passed on as strings.
                    dt.Columns.Add(t.GetFldJsonName(f.ApiFId), typeof(string));
                    break;
                case CESEnum_BaseType.esBaseTypeString://如果要数字不加引号的话，前面选择数字类型即可
                case CESEnum_BaseType.esBaseTypeNText:
                    // String and NText fields with IgnoreQuotation set get a bool column; the
                    // others stay string.
                    if (f.IgnoreQuotation)
                    {
                        dt.Columns.Add(t.GetFldJsonName(f.ApiFId), typeof(bool));
                    }
                    else
                    {
                        dt.Columns.Add(t.GetFldJsonName(f.ApiFId), typeof(string));
                    }
                    break;
                default:
                    dt.Columns.Add(t.GetFldJsonName(f.ApiFId), typeof(string));
                    break;
            }
        }

        sSql = "select * from apiT" + t.ApiTId.ToString() + " where kk=?";
        var pars = new cESParams();
        DBHelper.SetCol(ref pars, "kk", kk, CLDBCommon.ESDataTypes.esDataTypeText);
        rs = localDba.ExecQuery(sSql, pars);
        using (rs)
        {
            while (!rs.eof)
            {
                DataRow row = dt.NewRow();
                for (int i = 0; i < rs.fieldCount - 1; i++)
                {
                    // Only local columns whose names start with f, in either case, are copied into
                    // the row, so a column such as kk is skipped.
                    if (rs.get_fieldName(i).ToLower().StartsWith("f"))
                    {
                        var val = rs.get_fields(i);
                        // A null value becomes an empty string for integer, text, date-time and
                        // binary columns, and 0 for double columns. Other types keep null.
                        if (val == null)
                        {
                            switch (rs.get_fieldType(i))
                            {
                                case CLDBCommon.ESDataTypes.esDataTypeInteger:
                                case CLDBCommon.ESDataTypes.esDataTypeText:
                                case CLDBCommon.ESDataTypes.esDataTypeDateTime:
                                case CLDBCommon.ESDataTypes.esDataTypeBinary:
                                    val = "";
                                    break;
                                case CLDBCommon.ESDataTypes.esDataTypeDouble:
                                    val = 0;
                                    break;
                            }
                        }
                        row[t.GetFldJsonName(rs.get_fieldName(i))] = val;
                    }
                }
                dt.Rows.Add(row);
                rs.MoveNext();
            }
        }

        return dt;
    }
    /// <summary>
    /// 根据WepApiTab定义建立本地表结构
    /// </summary>
    /// <param name="x"></param>
    internal void CreateLocalAppTable_(ESWebApi x, CLDBCommon.IDBAccessor localDba)
    {
        // Creates local tables for the request side only: each request tab plus whichever of
        // headers, urlParam and pathParam exist. Response tabs get no local table here.
        foreach (var apiT in x.RequestTabs)
        {
            CreateLocalAppTable_(apiT, localDba);
        }
        if (x.RequestHeaders != null)
        {
            CreateLocalAppTable_(x.RequestHeaders, localDba);
        }
        if (x.RequestQueryParams != null)
        {
            CreateLocalAppTable_(x.RequestQueryParams, localDba);
        }
        if (x.PathParams != null)
        {
            CreateLocalAppTable_(x.PathParams, localDba);
        }
    }
    private void CreateLocalAppTable_(ESWebApiTab x, CLDBCommon.IDBAccessor localDba)
    {
        // The table definition comes from the tab's LocalTableDef_, which replaces the BOTable
        // created just before. It is connected to the local accessor and created with true as the
        // first argument, the same position _CreatePhysical uses for dropIfExists.
        BOTable bo = new BOTable();
        bo = x.LocalTableDef_();
        bo.Connect(localDba);
        if (!bo.Create(true, -1))
        {
            ThrowError(bo.ErrInfo);
        }
    }
    /// <summary>
    /// 日志列表方法
    /// </summary>
    /// <param name="rowCount"></param>
    /// <param name="pageSize"></param>
    /// <param name="pageNo"></param>
    /// <returns></returns>
    public IESRecordset GetLog(ref int rowCount, int pageSize = 0, int pageNo = 0)
    {
        // Pages the call log newest first. FldNames expands the listed fields, including display
        // columns such as WebApiName and StateDesc, and the ORDER BY uses the OpTime display name
        // quoted for the DBMS. pageNo and rowCount are passed by reference to GetRsOnePage, and a
        // null recordset records the table's error and is returned as it is.
        BOTable bt = SubTable("ES_WebApiLog");
        IESRecordset rs;
        string sFld = "LogId,OpTime,UserName,AppName,WebApiName,StateDesc,AgentName,LoginTypeDesc,Computer,Ip";
        sFld = bt.FldNames(EnumFldPrefix.none, true, false, false, false, sFld, true, false, false, false, false, true);
        bt.ClearValuesAndFilter();
        string orderby = SqlHelper.AddSquareBrackets(bt.Flds["OpTime".ToLower()].FldNameDisp, st.dbmsType) + " desc";
        int recordCount = 0;
        rs = bt.GetRsOnePage(pageSize, ref pageNo, ref recordCount, ref rowCount, sFld, orderby, false);
        if (rs == null) { SetErr(bt.ErrInfo); }
        return rs;
    }
    public string GetOpDesc(string logId)
    {
        // Reads the OpDesc text of one log entry. A read failure throws, and a LogId that is not
        // found returns an empty string.
        BOTable bt = SubTable("ES_WebApiLog");
        bt.ClearValuesAndFilter();
        bt.SetFilter("LogId", logId);
        // 获取符合条件记录集
        if (!bt.GetOne("OpDesc", false))
        {
            ThrowError(bt.ErrInfo);
        }

        if (bt.RecordNum == 0) // not found
        {
            return "";
        }

        return bt.GetFldValue<string>("OpDesc", 0);
    }
    private void AddLog(string opDesc, int webApiId, int state)
    {
        try
        {
            // Inserts a log row through its own accessor from DBHelper.CreateDba and commits it
            // there, so the entry is kept even when the caller's work later fails. The 14 values
            // are bound in the order of the column list to the 14 ? placeholders, and UserId and
            // AgentId are bound as text. Any error is thrown again with a prefix.
            var dba = DBHelper.CreateDba(st);
            string logId = DBHelper.GetSysId_s(dba, CESEnum_SysId.SysIdLogId, 1);
            string sql = "insert into ES_WebApiLog(LogId,WebApiId,State,UserId,UserLogin,UserName,Computer,Ip,AgentId,AgentLogin,AgentName,AppNo,LoginType,OpDesc) values (?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            var pars = new cESParams();
            DBHelper.SetCol(ref pars, "LogId", logId, CLDBCommon.ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "WebApiId", webApiId, CLDBCommon.ESDataTypes.esDataTypeInteger);
            DBHelper.SetCol(ref pars, "State", state, CLDBCommon.ESDataTypes.esDataTypeInteger);
            DBHelper.SetCol(ref pars, "UserId", st.loginInfo.userId, CLDBCommon.ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "UserLogin", st.loginInfo.userLogin, CLDBCommon.ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "UserName", st.loginInfo.userName, CLDBCommon.ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "Computer", st.clientInfo.computerName, CLDBCommon.ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "Ip", st.clientInfo.ip, CLDBCommon.ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "AgentId", st.loginInfo.agentId, CLDBCommon.ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "AgentLogin", st.loginInfo.agentLogin, CLDBCommon.ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "AgentName", st.loginInfo.agentName, CLDBCommon.ESDataTypes.esDataTypeText);
            DBHelper.SetCol(ref pars, "AppNo", st.loginInfo.appNo, CLDBCommon.ESDataTypes.esDataTypeInteger);
            DBHelper.SetCol(ref pars, "LoginType", (int)st.loginInfo.loginType, CLDBCommon.ESDataTypes.esDataTypeInteger);
            DBHelper.SetCol(ref pars, "OpDesc", opDesc, CLDBCommon.ESDataTypes.esDataTypeText);
            dba.ExecSql(ref sql, pars);
            dba.CommitTrans();
        }
        catch (Exception ex)
        {
            throw new Exception("Error in ESWebApi.AddLog: " + ex.Message);
        }
    }
    /// <summary>
    /// 清理日志
    /// </summary>
    /// <param name="keepTimeDays">为0时清所有</param>
    /// <returns></returns>
    public bool ClearLog(int keepTimeDays = 0)
    {
        bool bStartTransHere = false;
        try
        {
            // Deletes log rows older than keepTimeDays before now, or every row when keepTimeDays
            // is 0 or less, because the date filter is added only for positive values. For
            // example, 30 deletes rows whose OpTime is earlier than the current moment minus 30
            // days.
            ClearFilter();
            BOTable bt = SubTable("ES_WebApiLog");
            bt.SetFilter("LogId", "", "<>");
            if (keepTimeDays > 0)
            {
                DateTime now = DateTime.Now;
                DateTime bd = now.AddDays(keepTimeDays * -1);
                bt.SetFilter("OpTime", bd, "<");
            }
            BeginTrans(ref bStartTransHere);
            if (!bt.Delete())
            {
                SetErr(bt.ErrInfo);
                return false;
            }
            return CommitTrans(ref bStartTransHere);
        }
        catch (Exception ex)
        {
            SetErr(ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bStartTransHere);
        }
    }
    /// <summary>
    /// 删除WebApi对应的物理表数据，第三方web服务的数据
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public bool DeleteData(int id)
    {
        // Empties the physical tables of a data-source API and reseeds each one with a single row
        // holding DateTime.MinValue in the update-time column, the state _CreatePhysical leaves.
        // An API that is not a data source returns true with nothing done. GetOne runs inside the
        // transaction; if it returns null, the access to x throws and the method returns false.
        ClearErr();
        bool bStartTransHere = false;
        try
        {
            BeginTrans(ref bStartTransHere);
            ESWebApi x = GetOne(id, true);//获取了对象的IDNames属性
            if (!x.IsDataSource)
            {
                return true;
            }
            BOTable bo;
            foreach (var apiT in x.ResponseTabs)
            {
                bo = _GetBOTableObject(apiT, true);
                bo.JoinTrans(m_oDba);
                // The BOTable from _GetBOTableObject is new and has no filter, so this Delete
                // targets every row of the table.
                if (!bo.Delete())
                {
                    ThrowError(bo.ErrInfo);
                }
                //更新系统保留的更新时间字段，建立在定制表上
                bo.SetFldValue(SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysUpdTime), st.dbmsType), DateTime.MinValue);
                if (!bo.Add2DB(-1, SqlHelper.AddSquareBrackets(SysFldName(CESEnum_SysFld_WebApi.sysUpdTime), st.dbmsType)))
                {
                    ThrowError(bo.ErrInfo);
                }
            }

            return CommitTrans(ref bStartTransHere);
        }
        catch (Exception ex)
        {
            SetErr(ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bStartTransHere);
        }
    }

    public ESWebApiLogSetting GetLogSetting()
    {
        // Reads settings row Id 1. It returns null when the read fails or when the row does not
        // exist.
        ClearErr();
        ClearValuesAndFilter();
        var bo = SubTable("ES_WebApiLogSetting");
        bo.SetFilter("Id", 1);
        // 获取符合条件记录集
        if (!bo.GetOne("", false))
        {
            return null;
        }

        if (bo.RecordNum == 0) // not found
        {
            return null;
        }

        return _GetBO_LogSetting(0);
    }
    public bool SaveLogSetting(ESWebApiLogSetting setting)
    {
        bool bStartTransHere = false;
        try
        {
            // The values are put into the settings sub-table by _SetBO_LogSetting, and Update2DB
            // then writes row Id 1.
            BeginTrans(ref bStartTransHere);
            //修改
            var bo = SubTable("ES_WebApiLogSetting");
            bo.ClearValuesAndFilter();
            _SetBO_LogSetting(setting);
            if (!bo.Update2DB())
            {
                ThrowError(bo.ErrInfo);
            }

            if (!CommitTrans(ref bStartTransHere))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(bStartTransHere);
        }
    }
    private ESWebApiLogSetting _GetBO_LogSetting(int index = 0)
    {
        // SaveResponse is true only for the value 1, and Id is not copied onto the object.
        var bo = SubTable("ES_WebApiLogSetting");
        ESWebApiLogSetting x = new ESWebApiLogSetting
        {
            KeepTimeDays = bo.GetFldValue<int>("KeepTimeDays", index),
            SaveResponse = bo.GetFldValue<int>("SaveResponse", index) == 1
        };
        return x;
    }
    private void _SetBO_LogSetting(ESWebApiLogSetting x, int index = 0)
    {
        var bo = SubTable("ES_WebApiLogSetting");
        // Id is fixed at 1 as both the current and the original value, so the save targets the
        // same row that GetLogSetting reads.
        bo.SetFldValue("Id", 1, 1, index);
        bo.SetFldValue("KeepTimeDays", x.KeepTimeDays, index);
        bo.SetFldValue("SaveResponse", x.SaveResponse ? 1 : 0, index);
    }
}
