/*
 * Reads and writes the ES_Application table of the ESSystem database, along with many related
 * tables declared as sub tables, and manages each application's own database: creating it empty or
 * from a template backup, attaching, backing up, restoring and dropping it. Connect must run
 * before any other call, because it connects the base set and assigns the database manager and the
 * log, data-source and setting repositories that later methods use. Most public methods first
 * clear the shared table values and filters, then work through MainTable or a sub table. They
 * report failure by setting the error and returning false, null or an empty string. Writes are
 * grouped in transactions opened with BeginTrans and closed through CommitTrans and EndTrans, and
 * some sub tables are reconnected to an application's own database before use.
 */
using System;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using CLDBCommon;

using System.Security.Cryptography;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// ESApplicationRepo(esotrpe=esobjectTableManager)
/// </summary>
public class ESApplicationRepo : BOSet
{
    /// <summary>
    /// 密码key
    /// </summary>
    internal const string cstKey_tmpPwd = "TMP_PWD_KEY_PLACEHOLDER";

    /// <summary>
    /// 初始的Connection
    /// </summary>
    private IDBM20 m_oDbm;
    /// <summary>
    /// 数据源资源库
    /// </summary>
    private ESDataSourceRepo m_oDSsRepo = new ESDataSourceRepo();
    /// <summary>
    /// 系统日志资源库
    /// </summary>
    private ESSysLogRepo m_oSysLogRepo = new ESSysLogRepo();
    /// <summary>
    /// 系统资源库
    /// </summary>
    private ESSysSettingRepo m_oESSysSettingRepo = new ESSysSettingRepo();

    /// <summary>
    /// Builds the table layout at construction, so every field and sub table named by the methods
    /// below exists before Connect or any query runs.
    /// </summary>
    public ESApplicationRepo()
    {
        // Declares the main table, its fields and alternate keys, and every sub table; methods
        // that call SubTable by name rely on the names registered here.
        Init_();
    }
    /// <summary>
    /// 初始化业务表，给各个字段赋值
    /// </summary>
    protected override void Init_()
    {
        //AppId AppName Db DbPath Alias UType State CreTime LastActTime LogType
        SetMainTable("ES_Application", "", "", "", "", "");
        //Id: (ES_HomeInfo_Id) id
        AddFldInMain("AppId", CLDBCommon.ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            0, true, CESEnum_SysId.none, false, "", "",
            0, false, true, "");

        //AppName: (ESSYSTEM_ES_Application_AppName) id
        AddFldInMain("AppName", CLDBCommon.ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            200, false, CESEnum_SysId.none, false, "", "",
            0, false, true, "");

        //Alias: (ESSYSTEM_ES_Application_Alias) id
        AddFldInMain("Alias", CLDBCommon.ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            256, false, CESEnum_SysId.none, false, "", "",
            0, false, true, "");

        //Db: (ES_Application_Db) id
        AddFldInMain("Db", CLDBCommon.ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            256, false, CESEnum_SysId.none, false, "", "",
            0, false, true, "");

        //DbPath: (ES_Application_DbPath) id
        AddFldInMain("DbPath", CLDBCommon.ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            256, false, CESEnum_SysId.none, false, "", "",
            0, false, true, "");

        //CreTime: (ES_Application_CreTime) id //dataInfo:数据库初始化时间
        AddFldInMain("CreTime", CLDBCommon.ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            0, false, CESEnum_SysId.none, false, "", "",
            0, false, true, "");
       
        // ES_Application.MultiPwd多重密码

        AddFldInMain("MultiPwd", CLDBCommon.ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
           0, false, CESEnum_SysId.none, false, "", "",
           0, false, true, "");


        // MaxUn is an integer per application; SetAppMaxUn writes only this column, keyed by
        // AppId, for a batch of applications.
        AddFldInMain("MaxUn", CLDBCommon.ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
          0, false, CESEnum_SysId.none, false, "", "",
          0, false, true, "");

        // Icon is a file-typed field, so its content is read as a file through GetFldSource in
        // _GetBO and written with the path passed as the source argument in _SetBO and Update.
        AddFldInMain("Icon", CLDBCommon.ESDataTypes.esdtFile, "", "",
         0, false, CESEnum_SysId.none, false, "", "",
         0, false, true, "");

        // Alias and AppName are registered as alternate keys; CheckUnique tests these against
        // existing rows before a new application is created.
        MainTable.AddAk("Alias");
        MainTable.AddAk("AppName");

        // The sub tables from here on are not read together with the main row; each is used
        // through SubTable(name) with its own filter, mostly in Delete and the create and restore
        // paths.
        AddSubTable("ES_AutoTask", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // The sixth argument marks the key field of the sub table; here TaskId identifies an
        // ES_AutoTask row, and Delete removes backup tasks by this id.
        AddFldInSub("ES_AutoTask", "TaskId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "TaskName", ESDataTypes.esdtNVarChar, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "TaskDesc", ESDataTypes.esdtNVarChar, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "TaskType", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "CTime", ESDataTypes.esdtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_AutoTask", "SchType", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "Cycle", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "CycleNum", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "Wk", ESDataTypes.esdtNVarChar, "", "", 7, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "Md", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "Tod", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "StartTime", ESDataTypes.esdtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "InterValUnit", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "HInterval", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AutoTask", "SchDesc", ESDataTypes.esdtNVarChar, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddSubTable("ES_TaskSche", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_TaskSche", "TaskId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // In ES_TaskSche the key flag is on SchNo, not TaskId, so several schedule rows can share
        // one TaskId; Delete removes them by the Db column instead.
        AddFldInSub("ES_TaskSche", "SchNo", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "PTime", ESDataTypes.esdtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "ETime", ESDataTypes.esdtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "State", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "Msg", ESDataTypes.esdtNVarChar, "", "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "AppId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "Db", ESDataTypes.esdtNVarChar, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // 审批计划
        AddSubTable("ES_AfPlan", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // ES_AfPlan is declared with TaskId as key plus user and route id and name lists; no
        // method in this class reads or writes it.
        AddFldInSub("ES_AfPlan", "TaskId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AfPlan", "UserId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AfPlan", "RtIds", ESDataTypes.esdtNVarChar, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_AfPlan", "RtNames", ESDataTypes.esdtNVarChar, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);


        // Both TaskId and StepNo carry the key flag, so a step row is identified by the pair of
        // values.
        AddSubTable("ES_DelStep", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_DelStep", "TaskId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DelStep", "StepNo", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_DelStep", "RtId", ESDataTypes.esdtNVarChar, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DelStep", "HasCond", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DelStep", "CondExp", ESDataTypes.esdtNVarChar, "", "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_DelStep", "CondSpec", ESDataTypes.esdtNVarChar, "", "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // es_tmpNotice
        AddSubTable("ES_TmpNotice", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // AppId and RtId both carry the key flag; Delete removes every ES_TmpNotice row of an
        // application by filtering on AppId alone.
        AddFldInSub("ES_TmpNotice", "AppId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TmpNotice", "RtId", ESDataTypes.esdtNVarChar, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_TmpNotice", "Expr", ESDataTypes.esdtNVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TmpNotice", "Spec", ESDataTypes.esdtNVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_TmpNotice", "ExpHasDate", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TmpNotice", "HasEndTime", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TmpNotice", "ValidDays", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);


        //模板命令表
        //CmdId=1,2,3,4...
        AddSubTable("ES_SmCmd", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");        
        // Command rows are tied to an application through AppId, and Delete removes all commands
        // of an application with that column.
        AddFldInSub("ES_SmCmd", "CmdId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmCmd", "CmdName", ESDataTypes.esdtNVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmCmd", "AppId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmCmd", "CmdType", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmCmd", "CmdDesc", ESDataTypes.esdtNVarChar, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        //自定应用计划备份选择的应用系统
        AddSubTable("ES_BkPlanApp", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // ES_BkPlanApp links backup tasks to applications; Delete reads it to find which TaskIds
        // are still used by other applications.
        AddFldInSub("ES_BkPlanApp", "TaskId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BkPlanApp", "AppId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        //在线用户
        AddSubTable("ES_SesLog", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // Session rows carry AppId, so Delete clears the session rows of an application before its
        // row goes.
        AddFldInSub("ES_SesLog", "SesId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "AppId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "Computer", ESDataTypes.esdtNVarChar, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "Ip", ESDataTypes.esdtNVarChar, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "BeginTime", ESDataTypes.esdtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "UserLogin", ESDataTypes.esdtNVarChar, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "UserId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "UserName", ESDataTypes.esdtNVarChar, "", "", 300, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "AgentId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "AgentName", ESDataTypes.esdtNVarChar, "", "", 300, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "LastActTime", ESDataTypes.esdtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "ModublName", ESDataTypes.esdtNVarChar, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SesLog", "LoginType", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // es_imUser
        AddSubTable("ES_ImUser", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // ImId is the key of ES_ImUser; InitImUserOfApp fills it as the user login, an at sign and
        // the database name, for example "u1@D" for login u1 in database D.
        AddFldInSub("ES_ImUser", "ImId", ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50,
                true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_ImUser", "AppId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImUser", "UType", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImUser", "EsUserId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImUser", "Pwd", ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200,
               false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImUser", "PwdType", ESDataTypes.esdtInt, "", "", 0,
               false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImUser", "UpdTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
               false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // The foreign key ties ES_ImUser.AppId to the main AppId with cascade delete; Delete still
        // removes these rows itself inside its transaction.
        AddFk("ES_ImUser", "AppId", "AppId", Enum_DelAction.cascade);


        // Backup plan settings keyed by TaskId; Delete removes plans whose TaskId is in the id
        // list it builds from ES_BkPlanApp.
        AddSubTable("ES_BkPlan", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_BkPlan", "TaskId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BkPlan", "Path", ESDataTypes.esdtNVarChar, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BkPlan", "DelOld", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BkPlan", "DelNum", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BkPlan", "DelUnit", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BkPlan", "BkNfsFile", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_BkPlan", "FilePath", ESDataTypes.esdtNVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);


        // ES_HomeInfo is declared here but read in each application's database: NFSExisted and
        // SetFldValue reconnect it to an application Db before use.
        AddSubTable("ES_HomeInfo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        //HomeId:(ES_HomeInfo_Id) id
        AddFldInSub("ES_HomeInfo", "Id", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        //HomeId:(ES_HomeInfo_Id) id
        AddFldInSub("ES_HomeInfo", "AppId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // UseNfs and SaveFileInNfs are both tested by NFSExisted; only a nonzero value in both
        // counts as file storage in use.
        AddFldInSub("ES_HomeInfo", "UseNfs", ESDataTypes.esdtInt, "", "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_HomeInfo", "SaveFileInNfs", ESDataTypes.esdtInt, "", "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // ES_User is likewise reconnected to an application's database in InitImUserOfApp, where
        // its logins, ids and passwords are copied into ES_ImUser.
        AddSubTable("ES_User", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        //HomeId:(ES_User_UserId) id
        AddFldInSub("ES_User", "UserId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        //HomeId:(ES_HomeInfo_Id) id
        AddFldInSub("ES_User", "UType", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_User_UType), "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // UserLogin is the part before the at sign in the ImId values built from this table.
        AddFldInSub("ES_User", "UserLogin", ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_User_UserLogin), "", 50,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_User", "UserPwd", ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_User",  "ImId", ESDataTypes.esdtNVarChar, "", "", 50,
               false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        //pwdType = 0 default 1 md5
        AddFldInSub("ES_User", "PwdType", ESDataTypes.esdtInt, "", "", 0,
              false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // 同步
        AddSubTable("ES_SyncSetting", "", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2One, "", "");
        // ES_SyncSetting is declared One2One and matched to applications by its DB column;
        // _GetBO_SyncRole reads SyncRole from it and Delete removes the matching row.
        AddFldInSub("ES_SyncSetting", "SyncId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SyncSetting", "DB", ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SyncSetting", "SyncRole", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // es_tmp
        AddSubTable("ES_Tmp", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // ES_Tmp, ES_RepCase and ES_WorkItem below are used only by RestoreDataState, which clears
        // checkout and open markers in a restored application database.
        AddFldInSub("ES_Tmp", "IfCheckout", ESDataTypes.esdtInt, "", "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_Tmp", "CheckoutBy", ESDataTypes.esdtInt, "", "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_Tmp", "CheckoutByName", ESDataTypes.esdtNVarChar, "", "", 50,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_Tmp", "CheckoutBySesId", ESDataTypes.esdtNVarChar, "", "", 20,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // es_Repcase
        AddSubTable("ES_RepCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // RepCase State -1 rows are deleted after a restore, and the open columns are reset on the
        // rest.
        AddFldInSub("ES_RepCase", "State", ESDataTypes.esdtInt, "", "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_RepCase", "OpenState", ESDataTypes.esdtInt, "", "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_RepCase", "OpenBy", ESDataTypes.esdtInt, "", "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_RepCase", "OpenByName", ESDataTypes.esdtNVarChar, "", "", 50,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_RepCase", "OpenBySesId", ESDataTypes.esdtNVarChar, "", "", 20,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
       
        // es_WorkItem
        AddSubTable("ES_WorkItem", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // WorkItem rows with State -1 are deleted after a restore; rows with State 1 are set back
        // to 0 and their checkout columns emptied.
        AddFldInSub("ES_WorkItem", "State", ESDataTypes.esdtInt, "", "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem", "CheckoutBy", ESDataTypes.esdtInt, "", "", 0,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem", "CheckoutByName", ESDataTypes.esdtNVarChar, "", "", 50,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem", "CheckoutBySesId", ESDataTypes.esdtNVarChar, "", "", 20,
                false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);



        // Log backup links mirror ES_BkPlanApp and are used by Delete in the same two steps: drop
        // this application's links, then list TaskIds still linked to others.
        AddSubTable("ES_LogBkPlanApp", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_LogBkPlanApp", "TaskId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_LogBkPlanApp", "AppId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // Log backup plan settings, removed by Delete through the log task id list; ClearLog
        // exists only in this table, not in ES_BkPlan.
        AddSubTable("ES_LogBkPlan", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_LogBkPlan", "TaskId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_LogBkPlan", "Path", ESDataTypes.esdtNVarChar, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_LogBkPlan", "DelOld", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_LogBkPlan", "DelNum", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_LogBkPlan", "DelUnit", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_LogBkPlan", "ClearLog", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

    }
    /// <summary>
    /// 通过指定的index获取一条记录的业务对象
    /// </summary>
    private cESApplication _GetBO(int index = 0)
    {
        // Builds one cESApplication from row index of MainTable, so the caller must have loaded
        // rows first; GetList, GetAll and the GetOne overloads do this.
        cESApplication x = new cESApplication();
        //AppId AppName Db DbPath Alias UType State CreTime LastActTime LogType
        x.AppId = this.MainTable.GetFldValue<int>("AppId", index);
        // The _0 copies keep the values as read; _SetBO, Update and CheckUnique pass them as the
        // old values next to the new ones, so a changed key or name can still find its row.
        x.AppId_0 = x.AppId;
        x.AppName = this.MainTable.GetFldValue<string>("AppName", index);
        x.AppName_0 = x.AppName;
        x.Alias = this.MainTable.GetFldValue<string>("Alias", index);
        x.Alias_0 = x.Alias;
        x.Db = this.MainTable.GetFldValue<string>("Db", index);
        x.DbPath = this.MainTable.GetFldValue<string>("DbPath", index);
        x.CreTime = this.MainTable.GetFldValue<DateTime>("CreTime", index);

        // The int column maps to bool: 0 gives false and any other value gives true; _SetBO and
        // Update map back to 1 or 0.
        x.MultiPwd = this.MainTable.GetFldValue<int>("MultiPwd", index) == 0 ? false : true;
        x.MaxUn = this.MainTable.GetFldValue<int>("MaxUn", index);


        // GetFldSource yields the icon's file path for this row; when that file exists it is moved
        // into the working folder under a per-application name.
        x.Icon = this.MainTable.GetFldSource("Icon", index);
        if (!string.IsNullOrEmpty(x.Icon) && File.Exists(x.Icon))
        {
            // The target is the working folder from GetKKWkDir plus "AppIcon_" and the id, for
            // example AppIcon_7 for AppId 7. The old file is deleted first because File.Move fails
            // when the target exists; File.Delete on a missing file does nothing.
            string newFile = DBHelper.GetKKWkDir(st, "") + Path.DirectorySeparatorChar + "AppIcon_" + x.AppId;
            File.Delete(newFile);
            File.Move(x.Icon, newFile);
            x.Icon = newFile;
        }

        // The sync role comes from the ES_SyncSetting sub table rows and not from the main row, so
        // it is filled in as a last step.
        _GetBO_SyncRole(ref x);
        return x;
    }

    private void _GetBO_SyncRole(ref cESApplication x)
    {
        // Reads the rows already held in the ES_SyncSetting sub table without querying; with no
        // rows, SyncRole keeps the default value of the new object.
        BOTable sub = SubTable("ES_SyncSetting");
        if (sub.RecordNum == 0)
        {
            return;
        }
        else
        {
            // Every row is compared, so when more than one row has the same DB as the application
            // the last match sets SyncRole.
            for (int i = 0; i< sub.RecordNum; i++)
            {
                // Matching uses the application's Db against the DB column with ordinal string
                // equality, so case matters.
                if (x.Db == sub.GetFldValue<string>("DB", i))
                {
                    x.SyncRole = (CESEnum_SyncRole)sub.GetFldValue<int>("SyncRole", i);
                }
            }
        }
    }
    /// <summary>
    /// 给某条记录的所有字段赋值
    /// </summary>
    private void _SetBO(cESApplication x, int index = 0)
    {
        //AppId AppName Db DbPath Alias UType State CreTime LastActTime LogType
        MainTable.SetFldValue("AppId", x.AppId, x.AppId_0, index);
        // AppName, Db and DbPath are written without an old value, while AppId and Alias above
        // pass their _0 copies.
        MainTable.SetFldValue("AppName", x.AppName, index, false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("Alias", x.Alias, x.Alias_0, index);
        MainTable.SetFldValue("Db", x.Db, index, false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("DbPath", x.DbPath, index, false, null, Enum_FldValueState.normal, true, false);
        // DateTime.MinValue stands for "not set", so a new application gets the current time from
        // SetFldValueCurrentTime instead of the year-one value.
        if (x.CreTime == DateTime.MinValue)
            MainTable.SetFldValueCurrentTime("CreTime", index);
        else
            MainTable.SetFldValue("CreTime", x.CreTime, index, false, null, Enum_FldValueState.normal, true, false);

        // Stores the bool as 1 or 0, the same mapping that _GetBO reverses.
        MainTable.SetFldValue("MultiPwd", x.MultiPwd != false ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("MaxUn", x.MaxUn, index, false, null, Enum_FldValueState.normal, true, false);
        // The field value stays empty and the icon path goes in as the file source, matching how
        // _GetBO reads it back with GetFldSource.
        MainTable.SetFldValue("Icon", "", index, false, x.Icon, Enum_FldValueState.normal, true, false);
    }
    /// <summary>
    /// DBA==null代表要新建连接,设置Db初始连接信息，如果之前没有连接过才新建连接
    /// </summary>
    /// <param name="otherDB">是空代表连接到本地库，不为空代表连接到其他数据库，IMAPP-9333中的readDB</param>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // The base set is always connected to the ESSystem database, whatever application is
        // worked on.
        base.Connect(st, "ESSystem");

        //设置其他的资源库连接
        m_oDbm = IDBMFactory.CreateIDBM(st.dbmsType, st);
        // The log, data-source and setting repositories get the same connection state; later
        // methods use them to write log entries, check data sources and read the database tool
        // setting.
        m_oSysLogRepo.Connect(st);
        m_oDSsRepo.Connect(st);
        m_oESSysSettingRepo.Connect(st);

        // The working folder becomes the source path for file fields of the main table, the same
        // folder _GetBO moves icons into.
        string strFile = DBHelper.GetKKWkDir(st);

        MainTable.SourceFilePath = strFile;
    }
    /// <summary>
    /// 获取应用系统
    /// </summary>
    public cESApplications GetList(string orderBy = "")
    {
        // Returns applications keyed by AppId as text, for example "7"; a second row with the same
        // AppId is skipped, and any failure gives null with the error set.
        cESApplications appss = new cESApplications();
        try
        {
            ClearValuesAndFilter();
            // Calls the base list method with the given order; the field values and filter were
            // cleared just before, so all rows are returned.
            if (!GetList(true, false, orderBy))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            cESApplication app;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                app = _GetBO(i);
                // The ContainsKey check keeps only the first object per AppId.
                if (!appss.ContainsKey(app.AppId.ToString()))
                    appss.Add(app.AppId.ToString(), app);
            }
            return appss;
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }
    /// <summary>
    /// 获取公司数据库中所有的AppId，以","分隔开
    /// </summary>

    public String GetAllAppIds()
    {
        try
        {
            String appIdStr = "";
            // Reads only the AppId column; on failure the error is set and an empty string
            // returned, the same value a table with no rows gives.
            if (MainTable.GetList(false, "AppId", ""))
            {

                for (Int32 i = 0; i < MainTable.RecordNum; i++)
                {
                    // Each id is passed as text to Pubfunc.f_appItemToList, which builds appIdStr
                    // with a comma separator.
                    Pubfunc.f_appItemToList(MainTable.GetFldValue<Int32>("AppId", i).ToString(), ref appIdStr, ",");
                }

                return appIdStr;
            }
            else
            {
                SetErr(MainTable.ErrInfo);
                return "";
            }
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.GetAllAppIds:" + Err.Message);
            return "";
        }
    }
    /// <summary>
    /// 获取数据库中所有的app数据库，以","分隔开
    /// </summary>
    /// <returns></returns>
    public String GetAllAppDb()
    {
        try
        {
            String appDbStr = "";
            // The same pattern as GetAllAppIds, reading only the Db column of every application.
            if (MainTable.GetList(false, "Db", "" ,false))
            {

                for (Int32 i = 0; i < MainTable.RecordNum; i++)
                {
                    Pubfunc.f_appItemToList(MainTable.GetFldValue<string>("Db", i), ref appDbStr, ",");
                }

                return appDbStr;
            }
            else
            {
                SetErr(MainTable.ErrInfo);
                return "";
            }
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.GetAllAppDb:" + Err.Message);
            return "";
        }
    }

    /// <summary>
    /// 获取
    /// </summary>
    /// <param name="userLogin"></param>
    /// <returns></returns>
    public String GetContainUserDbs(string userLogin)
    {
        try
        {
            // The error is cleared first, so a caller can tell an empty result from a failed one
            // by checking the error after an empty string.
            ClearErr();
            string appDbs = "";

            MainTable.ClearValuesAndFilter();

            BOTable subTable = SubTable("ES_ImUser");
            subTable.ClearValuesAndFilter();
            // The filter goes on ES_ImUser, where ImId holds login, at sign and database; the
            // value userLogin plus "@" is compared with the like operator.
            subTable.SetFilter("ImId", userLogin + "@", "like");
            // The list reads only Db and names ES_ImUser, so the filter set on that sub table
            // limits which main rows come back.
            if (!GetList(false,false, "", true, "Db", "ES_ImUser", true))
            {
                SetErr(MainTable.ErrInfo);
                return "";
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(MainTable.GetFldValue<string>("Db", i), ref appDbs, ",");
            }
            return appDbs;
        }
        catch (Exception err)
        {
            SetErr("Error in ESApplicationRepo.GetContainUserDbs:" + err.Message);
            return "";
        }
    }
    public String GetContainUserAppNames(string userLogin)
    {
        try
        {
            // Same query as GetContainUserDbs, but collects AppName instead of Db.
            ClearErr();
            string appNames = "";

            MainTable.ClearValuesAndFilter();

            BOTable subTable = SubTable("ES_ImUser");
            subTable.ClearValuesAndFilter();
            subTable.SetFilter("ImId", userLogin + "@", "like");
            // Only the requested column changes from Db to AppName; the ES_ImUser filter is set
            // the same way.
            if (!GetList(false,false, "", true, "AppName", "ES_ImUser", true))
            {
                SetErr(MainTable.ErrInfo);
                return "";
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(MainTable.GetFldValue<string>("AppName", i), ref appNames, ",");
            }
            return appNames;
        }
        catch (Exception err)
        {
            SetErr("Error in ESApplicationRepo.GetContainUserAppNames:" + err.Message);
            return "";
        }
    }
    public bool NFSExisted()
    {
        try
        {
            ClearValuesAndFilter();
            // Loads all application rows; with no applications the loop is skipped and the method
            // returns false.
            if (!MainTable.GetList(false, "", "",false))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            BOTable home = SubTable("ES_HomeInfo");
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                // The home info sub table is reconnected to each application's own database in
                // turn, so one row is read per database.
                home.Connect(st, MainTable.GetFldValue<string>("Db", i));
                if (!home.GetOne("UseNfs,SaveFileInNfs", false))
                {
                    SetErr(home.ErrInfo);
                    return false;
                }
                // Both flags must be nonzero; the first application that has both ends the scan
                // with true.
                if (home.GetFldValue<int>("UseNfs", 0) != 0 && home.GetFldValue<int>("SaveFileInNfs", 0) != 0)
                {
                    return true;
                }
            }
            // False here means no application uses both flags; a failed read also returns false
            // but leaves the error set.
            return false;
        }
        catch (Exception err)
        {
            SetErr("Error in ESBackUpRepo.FindNFSServer:" + err.Message);
            return false;
        }
    }

    /// <summary>
    /// Unlike GetList, every row is added with its name and id, and no duplicate check is made
    /// here.
    /// </summary>
    public cESApplications GetAll()
    {
        try
        {
            ClearValuesAndFilter();
            if (!MainTable.GetList(false, "", "",false))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            cESApplications apps = new cESApplications();
            cESApplication x;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                // Adds with AppName as key and AppId as extra argument, so lookup by name is
                // available on the result.
                apps.Add(x.AppName, x, x.AppId);
            }
            return apps;
        }
        catch (Exception err)
        {
            SetErr("Error in ESApplicationRepo.GetAll:" + err.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes MaxUn for many applications in one transaction; row i of MainTable takes the i-th
    /// application.
    /// </summary>
    public bool SetAppMaxUn(cESApplications apps)
    {
        bool bTrans = false;
        try
        {
            ClearValuesAndFilter();

            // The flag filled by BeginTrans is passed to CommitTrans and, in finally, to EndTrans,
            // so every exit path goes through EndTrans.
            BeginTrans(ref bTrans);

            for (int i = 0; i < apps.Count; i++)
            {
                // AppId with its _0 value identifies which stored row each write targets.
                MainTable.SetFldValue("AppId", apps[i].AppId, apps[i].AppId_0, i);
                MainTable.SetFldValue("MaxUn", apps[i].MaxUn, i, false, null, Enum_FldValueState.normal, true, false);
            }

            // Update2DB with index -1 writes all prepared rows, using AppId as key and MaxUn as
            // the only changed column.
            if (!MainTable.Update2DB(-1, "AppId", "MaxUn"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            // Success depends on the commit; a failed commit returns false.
            return CommitTrans(ref bTrans);
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.SetAppMaxUn:" + Err.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// 获取一条记录
    /// </summary>
    public cESApplication GetOne(int appId)
    {
        try
        {
            // Filters on the id, reads one row and converts row 0; a failed read gives null with
            // the error set.
            ClearValuesAndFilter();
            MainTable.SetFilter("AppId",appId);
            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            return _GetBO(0);
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.GetOne:" + Err.Message);
            return null;
        }
    }
    public cESApplication GetOne(CESEnum_KeyName keyName, string nameOrAlias)
    {
        try
        {
            ClearValuesAndFilter();
            // esByAlias matches on Alias; every other key name matches on AppName. Both are
            // alternate keys, so at most one row is expected.
            if (keyName == CESEnum_KeyName.esByAlias)
                MainTable.SetFilter("Alias", nameOrAlias, "=");
            else
                MainTable.SetFilter("AppName", nameOrAlias, "=");
            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            return _GetBO(0);
        }
        catch (Exception err)
        {
            SetErr(err);
            return null;
        }
    }
    /// <summary>
    /// 获取一条记录
    /// </summary>
    public cESApplication GetOne(string dbName)
    {
        try
        {
            ClearValuesAndFilter();
            // Finds the application that owns the given database name through the Db column.
            MainTable.SetFilter("Db", dbName);
            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            return _GetBO(0);
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.GetOne:" + Err.Message);
            return null;
        }
    }
    /// <summary>
    /// 创建逻辑库，数据库初始化，注意没有判重
    /// 1.创建
    /// 2.数据初始化
    /// </summary> 
    private bool InitDB(cESApplication app)
    {
        try
        {
            //获取本地数据库备份
            string bakFile = string.Format("ESDBBak_00000000000000_ESModel_00.00.00.{0}",
                m_oDbm.DBMSType2 == CLDBCommon.DBMSTypes.mssql ? "bak" : "dmp");
            // For SQL Server the template backup file is written into the new application's
            // DbPath.
            string backPath = app.DbPath;
            string oldFile = backPath + Path.DirectorySeparatorChar + bakFile;
            // For other database systems the backup file goes in the program's base folder,
            // without a trailing separator, instead of DbPath.
            if (st.dbmsType != CLDBCommon.DBMSTypes.mssql)
            {
                backPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                oldFile = backPath + Path.DirectorySeparatorChar + bakFile;
            }
            //备份数据库
            string dbManageTool = m_oESSysSettingRepo.GetDBManageTool();
            // Backs up the ESModel template database; the fixed file name ends in .bak for SQL
            // Server and .dmp otherwise, and the restore below reads the same file.
            if (!m_oDbm.BackupDB("ESModel", backPath, bakFile, st, dbManageTool, false))
            {
                SetErr(m_oDbm.ErrDescription);
                return false;
            }

            //恢复

            if (!m_oDbm.RestoreDB(app.Db, backPath, bakFile, st, dbManageTool, false))
            {
                // Restoring that backup into app.Db gives the new application database a copy of
                // the template.
                SetErr(m_oDbm.ErrDescription);
                return false;
            }

            //还原完成之后删除备份文件
            if (ComputerHelper.IsLocalHost(st.dbServer) || st.dbmsType != CLDBCommon.DBMSTypes.mssql)
            {
                // The temporary backup is removed only when the database server is this machine or
                // the system is not SQL Server; otherwise the file is left in place.
                if (File.Exists(oldFile))
                    File.Delete(oldFile);
            }

            return true;
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.InitDB:" + Err.Message);
            return false;
        }
    }

    /// <summary>
    /// 创建一个应用系统，主要是在esmodel中新加一个记录，并创建数据库，初始化时，从esmodel中拆一个df来computer原始恢复
    /// 事务控制
    /// </summary> 
    public bool Create(cESApplication app, bool needInit = true)
    {
        // Creates an application under one outer transaction; the helpers called here open their
        // own transactions with BeginTrans as well.
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);

            // Add inserts the main row and, with true, creates the empty database; a failed Add
            // returns false and EndTrans runs in finally.
            if (!Add(app, true))
                return false;

            // With needInit false only the main row and the empty database are created, with no
            // template copy, password, home info, users or log entry.
            if (needInit)
            {
                //初始化数据库
                if (!InitDB(app))
                    return false;
                //初始化ES_GlobalSafe中的临时保护密码
                InitApp(app.Db);
                // SetFldValue writes the new AppId into ES_HomeInfo of the new database; the
                // template copy must exist first, so this follows InitDB and InitApp.
                if (!SetFldValue(app.Db, app.AppId))
                    return false;

                //初始化时默认加载电脑登录的用户登录数据库的账户
                if (!InitImUserOfApp(app.Db, app.AppId))
                    return false;


                // The log entry is written only after all init steps succeed, and a failed log
                // write fails the whole create.
                ESLogItem log = new ESLogItem(
                            ResourceExternal.Name(6609),
                            ResourceExternal.ErrMsg(6610, app.Db),
                            CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                if (!m_oSysLogRepo.Add(log))
                {
                    SetErr(m_oSysLogRepo.ErrInfo);
                    return false;
                }

            }
            return CommitTrans(ref bTrans);
        }
        catch (Exception Err)
        {
            SetErr(Err);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    public bool CreateWithDB(cESApplication app)
    {
        bool bTrans = false;
        try
        {
            // Registers an existing database as an application: Add is called with false, so no
            // database is created and app.Db must already exist.
            BeginTrans(ref bTrans);

            //2014年9月28日因IMAPP-11550将初始化是否使用时间戳的函数移到Add中
            if (!Add(app, false))
                return false;

            //初始化数据库（根据提供的数据库创建
            if (!DBHelper.IsESdb(dba, app.Db))
            {
                // If the database is not a valid Excel Server database, the row added above is not
                // committed and the method returns false.
                SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("6642", "数据库 @ 不是有效的Excel Server数据库"), app.Db));
                return false;
            }
            else
            {
                // The pack script name is read from the ini value keyed by the packdb20.sh path in
                // the base folder, and the plain name "packdb20.sh" is used when that value is
                // empty.
                String ecsPackFileName = ServerIni._GetIniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packdb20.sh"));
                if (string.IsNullOrEmpty(ecsPackFileName))
                {
                    ecsPackFileName = "packdb20.sh";
                }
                string version = Pubfunc.GetESVersion();
                // The script receives three arguments: the product version, "0" and the database
                // name; Restore starts it the same way.
                ProcessStartInfo psi = new ProcessStartInfo(ecsPackFileName);
                psi.ArgumentList.Add(version);
                psi.ArgumentList.Add("0");
                psi.ArgumentList.Add(app.Db);
                Process proc = Process.Start(psi);
            }

            // After the check and the script start, the home info and user rows of the database
            // are set up as in Create.
            if (!SetFldValue(app.Db, app.AppId))
                return false;

            //初始化时默认加载电脑登录的用户登录数据库的账户
            if (!InitImUserOfApp(app.Db, app.AppId))
                return false;
            ESLogItem log = new ESLogItem(
                          ResourceExternal.Name(6609),
                          ResourceExternal.ErrMsg(6610, app.Db),
                          CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            if (!m_oSysLogRepo.Add(log))
            {
                SetErr(m_oSysLogRepo.ErrInfo);
                return false;
            }
            return CommitTrans(ref bTrans);
        }
        catch (Exception Err)
        {
            SetErr(Err);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// 初始化ES_GlobalSafe中的临时保护密码
    /// </summary>

    private void InitApp(string db)
    {
        // Writes a temporary protection password into row 1 of ES_GlobalSafe in the given
        // application database.
        cESDBWrapperReg DBWrapper = new cESDBWrapperReg();
        Int32 MsDate, MsMonth, MsYear;
        // When D6D7BD26 fails, the date falls back to today minus 35 days.
        if (!DBWrapper.D6D7BD26(out MsYear, out MsMonth, out MsDate))
        {
            DateTime time = DateTime.Now.Date.AddDays(-35);
            MsDate = time.Day;
            MsMonth = time.Month;
            MsYear = time.Year;
        }
        BOTable gs = new BOTable();
        gs.JoinTrans(m_oDba);
        gs.SetTableName("ES_GlobalSafe", "", "", "", db);
        gs.AddField("Id", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,true);
        gs.AddField("TmpProtectPwd", ESDataTypes.esdtNVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        // The password is ten random characters joined after the day count of the date.
        string strPwd = Pubfunc.RandomString(10);
        DateTime mdate = new DateTime(MsYear, MsMonth, MsDate);
        DateTime dt = new DateTime(1900, 1, 1);
        // Counts whole days from the base date to the chosen date; a date ten days after the base
        // gives "10#" followed by the ten random characters, before Encrypt3 applies
        // cstKey_tmpPwd.
        string protectpwd = (mdate - dt).TotalDays.ToString() + "#" + strPwd;
        protectpwd = DBHelper.Encrypt3(protectpwd, cstKey_tmpPwd);
        // Id is set to 1 with old value 1 in row 0, so the update targets the single row with Id
        // 1.
        gs.SetFldValue("Id", 1, 1, 0);
        gs.SetFldValue("TmpProtectPwd", protectpwd);
        gs.Update2DB();
    }
    /// <summary>
    /// 应用建库后将登录电脑账户拷贝到数据库中
    /// </summary>
    private bool InitImUserOfApp(string db, int appId)
    {
        // Rebuilds the ES_ImUser rows of one application database in two transactions: first a
        // single placeholder row, then one row per user of that database.
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);

            ClearValuesAndFilter();
            BOTable imUser = SubTable("ES_ImUser");
            // Removes earlier rows for this database whose imId matches "@" plus db, so running
            // this again does not leave old rows.
            imUser.SetFilter("imId", "@" + db, "like");
            if (!imUser.Delete())
            {
                SetErr(imUser.ErrInfo);
                return false;
            }
            // The placeholder row uses imId "__@" plus the database name, UType 1, EsUserId 0 and
            // an empty password.
            imUser.SetFldValue("AppId", appId);
            imUser.SetFldValue("UType", 1);
            imUser.SetFldValue("imId", "__@" + db);
            imUser.SetFldValue("esUserId", 0);
            imUser.SetFldValue("pwd", "");
            imUser.SetFldValue("pwdType", 0);
            if (!imUser.Add2DB(-1, "AppId,UType,imId,esUserId,pwd,pwdType", false))
            {
                SetErr(imUser.ErrInfo);
                return false;
            }

            // The first transaction is committed before the user copy starts, so the placeholder
            // stays even if the second step fails.
            if (!CommitTrans(ref bTrans))
                return false;

            //权限那边
            BeginTrans(ref bTrans);

            ClearValuesAndFilter();
            BOTable esUser = SubTable("ES_User");

            // ES_User is read from the application's own database, not from ESSystem, through this
            // reconnect.
            esUser.Connect(st, db);
            if (!esUser.GetList(false))
            {
                SetErr(esUser.ErrInfo);
                return false;
            }
            // Each user becomes one ES_ImUser row with UType 0 and the same id, password and
            // password type; for login u1 in database D the ImId is "u1@D".
            for (int i = 0; i < esUser.RecordNum; i++)
            {
                imUser.SetFldValue("AppId", appId, i);
                imUser.SetFldValue("UType", 0, i);
                // The ImId built here is the value GetContainUserDbs and GetContainUserAppNames
                // search for with userLogin plus "@".
                imUser.SetFldValue("ImId", esUser.GetFldValue<string>("UserLogin", i) + "@" + db, i);
                imUser.SetFldValue("EsUserId", esUser.GetFldValue<int>("UserId", i), i);
                imUser.SetFldValue("Pwd", esUser.GetFldValue<string>("UserPwd", i), i);
                imUser.SetFldValue("PwdType", esUser.GetFldValue<int>("PwdType", i), i);

                // The same ImId is stored back in the application's ES_User row, so both tables
                // hold matching values.
                esUser.SetFldValue("ImId", esUser.GetFldValue<string>("UserLogin", i) + "@" + db, i);

            }
            if (!imUser.Add2DB(-1, "", false))
            {
                SetErr(imUser.ErrInfo);
                return false;
            }


            // Writes only ImId back, keyed by UserId, in the application database.
            if (!esUser.Update2DB(-1, "UserId", "ImId"))
            {
                SetErr(esUser.ErrInfo);
                return false;
            }

            return CommitTrans(ref bTrans);
        }
        catch (Exception err)
        {
            SetErr("Error in ESApplicationRepo.InitImUserOfApp:" + err.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// 根据appid 默认初始化RBase的AppID(1)的值
    /// </summary>
    /// <param name="db"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    private bool SetFldValue(string db, int id)
    {
        // Sets AppId in row 1 of ES_HomeInfo in the given database, for example AppId 12 for a new
        // application with id 12.
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);
            BOTable homeInfo = SubTable("ES_HomeInfo");
            homeInfo.Connect(st, db);
            // The id field gets value 1 with old value 1, so the update targets the existing row
            // 1.
            homeInfo.SetFldValue("id", 1, 1, 0);
            homeInfo.SetFldValue("AppId", id);
            // Update2DB uses id as key and changes only AppId.
            if (!homeInfo.Update2DB(-1, "id", "AppId"))
            {
                SetErr(homeInfo.ErrInfo);
                return false;
            }
            return CommitTrans(ref bTrans);
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.SetFldValue:" + Err.Message);
            return false;
        }
        finally { EndTrans(bTrans); }
    }
    /// <summary>
    /// 删除数据库 关联的
    /// 1、关联的任务需要进行关联
    /// 2、关联的权限需要进行关联
    /// 3、临时审批 es_tmpNotice
    /// 4、自定义命令
    /// 5、ES_TaskSche
    /// </summary>
    public bool Delete(int appId, bool keepDB = false)
    {
        bool bTrans = false;
        try
        {
            // Removes an application in stages: dependent rows in ESSystem under one transaction,
            // then the database unless kept, then the main row in a second transaction, and last a
            // log entry.
            ClearValuesAndFilter();
            BeginTrans(ref bTrans);

            //1)
            string taskIds = "";
            ESAutoTaskRepo oESATR = new ESAutoTaskRepo();

            oESATR.Connect(st);

            //3)临时审批（es_TmpNotice）
            BOTable tn = SubTable("ES_TmpNotice");
            // Per-application rows go first: notices, commands, backup links, sessions and IM
            // users, each filtered on AppId.
            tn.SetFilter("AppId", appId);
            if (!tn.Delete())
            {
                SetErr(tn.ErrInfo);
                return false;
            }

            //4)自定义命令
            BOTable cmds = SubTable("ES_SmCmd");
            cmds.SetFilter("AppId", appId);
            if (!cmds.Delete())
            {
                SetErr(cmds.ErrInfo);
                return false;
            }

            //BkPlanApp
            tn = SubTable("ES_BkPlanApp");
            tn.SetFilter("AppId", appId);
            if (!tn.Delete())
            {
                SetErr(tn.ErrInfo);
                return false;
            }


            //在线用户
            cmds = SubTable("ES_SesLog");
            cmds.SetFilter("AppId", appId);
            if (!cmds.Delete())
            {
                SetErr(cmds.ErrInfo);
                return false;
            }


            //Im 用户
            cmds = SubTable("ES_ImUser");
            cmds.SetFilter("AppId", appId);
            if (!cmds.Delete())
            {
                SetErr(cmds.ErrInfo);
                return false;
            }

            //5
            ClearValuesAndFilter();
            // This application's backup links were deleted above, so the rows left with a
            // different AppId are the tasks still linked to other applications.
            tn = SubTable("ES_BkPlanApp");
            tn.SetFilter("AppId", appId, "<>");
            if (!tn.GetList(true,"TaskId"))
            {
                SetErr(tn.ErrInfo);
                return false;

            }
            // Their TaskIds are joined with commas into taskIds, which is then used as the id list
            // for the plan and task deletes.
            for (int i = 0; i < tn.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(tn.GetFldValue<int>("TaskId", i).ToString(), ref taskIds, ",");
            }

            ClearValuesAndFilter();
            tn = SubTable("ES_BkPlan");
            // ES_BkPlan rows are deleted with SetFilterIn on that TaskId list and the flag true.
            tn.SetFilterIn("TaskId", taskIds, true);
            if (!tn.Delete())
            {
                SetErr(tn.ErrInfo);
                return false;
            }
            ClearValuesAndFilter();
            //AutoTask
            tn = SubTable("ES_AutoTask");
            // Only tasks of type BackupDB are touched here, with the same TaskId list; log backup
            // tasks are handled below.
            tn.SetFilter("TaskType", CESEnum_AutoTaskType.BackupDB);
            tn.SetFilterIn("TaskId", taskIds, true);
            if (!tn.Delete())
            {
                SetErr(tn.ErrInfo);
                return false;
            }

            ClearValuesAndFilter();
            // The log backup links follow the same pattern: remove this application's rows, then
            // list the TaskIds still linked to others.
            tn = SubTable("ES_LogBkPlanApp");
            tn.SetFilter("AppId", appId);
            if (!tn.Delete())
            {
                SetErr(tn.ErrInfo);
                return false;
            }
            ClearValuesAndFilter();

            // taskIds is reset so the log list does not include the backup task ids gathered
            // above.
            taskIds = "";
            tn = SubTable("ES_LogBkPlanApp");
            tn.SetFilter("AppId", appId, "<>");
            if (!tn.GetList(true,"TaskId"))
            {
                SetErr(tn.ErrInfo);
                return false;
            }
            for (int i = 0; i < tn.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(tn.GetFldValue<int>("TaskId", i).ToString(), ref taskIds, ",");
            }
            ClearValuesAndFilter();
            tn = SubTable("ES_LogBkPlan");
            tn.SetFilterIn("TaskId", taskIds, true);
            if (!tn.Delete())
            {
                SetErr(tn.ErrInfo);
                return false;
            }
            ClearValuesAndFilter();
            //AutoTask
            tn = SubTable("ES_AutoTask");
            // Deletes BackupLog type tasks with the log TaskId list, mirroring the BackupDB step.
            tn.SetFilter("TaskType", CESEnum_AutoTaskType.BackupLog);
            tn.SetFilterIn("TaskId", taskIds, true);
            if (!tn.Delete())
            {
                SetErr(tn.ErrInfo);
                return false;
            }

            ClearValuesAndFilter();

            // Db and AppName are read before the main row is deleted, because the schedule, sync
            // and log steps and DropDB need them.
            MainTable.SetFilter("AppId", appId);
            if (!MainTable.GetOne("Db,AppName", false))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            string appName = MainTable.GetFldValue<string>("AppName", 0);
            string dbName = MainTable.GetFldValue<string>("Db", 0);

            tn = SubTable("ES_TaskSche");
            // Schedule rows are matched by the database name, not by AppId.
            tn.SetFilterIn("Db", dbName, false);
            if (!tn.Delete())
            {
                SetErr(tn.ErrInfo);
                return false;
            }

            //es_syncsetting
            tn = SubTable("ES_SyncSetting");
            tn.SetFilterIn("DB", dbName, false);
            tn.GetList();
            // SyncId is taken from row 0 of the list before the sync setting is deleted, so the
            // matching ES_SyncSche rows can be found next.
            int syncId = tn.GetFldValue<int>("SyncId", 0);
            if (!tn.Delete())
            {
                SetErr(tn.ErrInfo);
                return false;
            }

            //es_syncsche
            tn = new BOTable();
            // ES_SyncSche is not a declared sub table, so a separate BOTable with only the SyncId
            // field is set up for the delete.
            tn.SetTableName("ES_SyncSche", "", "", "", "");
            tn.AddField("SyncId", ESDataTypes.esdtInt, "", "", 0);

            tn.SetFilter("SyncId", syncId);
            // Joining this set's transaction makes the sync schedule delete commit with the other
            // dependent rows.
            tn.JoinTrans(this);
            tn.Delete();

            // The first transaction is committed before the database is dropped.
            CommitTrans(ref bTrans);

            // With keepDB true the database stays and only the records are removed.
            if (!keepDB && !m_oDbm.DropDB(dbName))
            {
                SetErr(m_oDbm.ErrInfo);
                return false;
            }

            ClearValuesAndFilter();

            // The main row is deleted in its own transaction after the drop.
            BeginTrans(ref bTrans);

            MainTable.SetFilter("AppId", appId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            CommitTrans(ref bTrans);

            // The log text combines the removed application's name with a finished message; the
            // result of the log write is not used.
            ESLogItem log = new ESLogItem(
                       ResourceExternal.LoadResString("6611", "删除应用系统"),
                        ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R6643", "删除应用系统 @ - @"),
                            appName, ResourceExternal.LoadResString("R53161", "执行完毕")),
                        CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            m_oSysLogRepo.Add(log);

            return true;
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.Delete:" + Err.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    public bool Attach(cESApplication app, string bakFile)
    {
        bool bTrans = false;
        try
        {
            // Attaches a backup as an application: the main row is added if missing, that commit
            // is made, and then the backup is restored into app.Db.
            ClearValuesAndFilter();
            BeginTrans(ref bTrans);

            // AppName, Db, DbPath and the backup file are all required; if any is empty the method
            // fails with message 6602 before touching the table.
            if (string.IsNullOrEmpty(app.AppName) ||
                string.IsNullOrEmpty(app.Db) ||
                string.IsNullOrEmpty(app.DbPath) ||
                string.IsNullOrEmpty(bakFile))
            {
                SetErr(ResourceExternal.Name(6602));
                return false;
            }

            // A row with the same AppName is reused; only when none exists is a new one added.
            MainTable.SetFilter("AppName", app.AppName);
            if (!MainTable.GetOne("", false))
                ThrowError(MainTable.ErrInfo);

            // For a new row, Add with true also creates an empty database, which the restore below
            // then fills.
            if (MainTable.RecordNum == 0)
            {
                if (!Add(app, true))
                    return false;
            }

            // The row is committed before the restore, so it remains when the restore or log step
            // fails.
            if (!CommitTrans(ref bTrans))
                return false;

            // The restore reads the directory and file name from bakFile, with the last argument
            // true, unlike InitDB which passes false.
            string dbManageTool = m_oESSysSettingRepo.GetDBManageTool();
            //恢复
            if (!m_oDbm.RestoreDB(app.Db, Path.GetDirectoryName(bakFile), Path.GetFileName(bakFile), st, dbManageTool, true))
                ThrowError(m_oDbm.ErrInfo);

            ESLogItem log = new ESLogItem(
               ResourceExternal.Name(6613),
               ResourceExternal.ErrMsg(6614, app.AppName),
               CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");

            if (!m_oSysLogRepo.Add(log))
                ThrowError(m_oSysLogRepo.ErrInfo);

            return true;
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.Attach:" + Err.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// 新建应用系统写es_application
    /// 1.数据库不能重复
    /// </summary>
    private bool Add(cESApplication app, bool createDB = true)
    {
        // Shared insert step for Create, CreateWithDB and Attach; it joins the caller's
        // transaction and does not open its own.
        if (string.IsNullOrEmpty(app.AppName) ||
            string.IsNullOrEmpty(app.Alias) ||
            string.IsNullOrEmpty(app.Db))
        {
            SetErr(6601);
            return false;
        }

        //通过环境获取AppId
        int appId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdDsId);
        // The new AppId comes from DBHelper.GetSysId and overwrites any id already on the object,
        // so callers see the new id after Add.
        app.AppId = appId;
        //添加application
        _SetBO(app);

        // A failed insert raises through ThrowError, so the caller's catch sets the error.
        if (!MainTable.Add2DB())
            ThrowError(MainTable.ErrInfo);

        //创建库
        if (createDB && !m_oDbm.CreateDB(app.Db, app.DbPath))
        {
            // When CreateDB fails, the row inserted above is deleted again so no row is left
            // without its database.
            MainTable.SetFilter("AppId", app.AppId);
            if (!MainTable.Delete())
                ThrowError(MainTable.ErrInfo);

            SetErr(m_oDbm.ErrInfo);
            return false;
        }
        // AfterSave_ runs only after both the row and the optional database were created.
        app.AfterSave_();
        return true;
    }

    /// <summary>
    /// 更新application
    /// </summary>
    public bool Update(cESApplication app)
    {
        // Writes only AppName, MultiPwd and Icon, keyed by AppId; Alias, Db, DbPath and MaxUn are
        // not changed by this method.
        bool bTrans = false;
        try
        {
            ClearValuesAndFilter();

            BeginTrans(ref bTrans);
            // AppId is passed with AppId_0 as the old value so the update finds the stored row.
            MainTable.SetFldValue("AppId", app.AppId, app.AppId_0, 0);
            MainTable.SetFldValue("AppName", app.AppName, 0, false, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("MultiPwd", app.MultiPwd != false ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("Icon", "", 0, false, app.Icon, Enum_FldValueState.normal, true, false);
            // A failed update raises through ThrowError, and the catch turns it into the returned
            // false with a prefixed message.
            if (!MainTable.Update2DB(-1,"AppId","AppName,MultiPwd,Icon"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref bTrans);
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.Update:" + Err.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Changes only the name of one application and logs the new name.
    /// </summary>
    public bool ReName(int id, string appName)
    {
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);
            ClearValuesAndFilter();
            // The id is used as both new and old value, so the key itself never changes.
            MainTable.SetFldValue("AppId", id, id, 0);
            MainTable.SetFldValue("AppName", appName, 0, false, null, Enum_FldValueState.normal, true, false);
            if (!MainTable.Update2DB(-1, "AppId", "AppName"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            // The rename is committed before the log entry is written, so a failed log write makes
            // the method return false although the new name is already stored.
            if (!CommitTrans(ref bTrans))
                return false;

            // The log text uses message 6620 with the new name.
            ESLogItem log = new ESLogItem(
              ResourceExternal.Name(6619),
              ResourceExternal.ErrMsg(6620, appName),
              CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            if (!m_oSysLogRepo.Add(log))
            {
                ThrowError(m_oSysLogRepo.ErrInfo);
            }

            return true;
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplication.Rename:" + Err.Message);
            return false;
        }
        finally { EndTrans(bTrans); }
    }

    /// <summary>
    /// 检查唯一性--新建应用系统时进行检查--不检查数据库名称的唯一性
    /// </summary>
    public bool CheckUnique(ref string msg, cESApplication app)
    {
        // Checks the new application's AppName and Alias against the alternate keys registered in
        // Init_; msg receives the description when a value is already taken.
        try
        {
            ClearValuesAndFilter();
            // The _0 values are set next to the new ones, which lets the check use both old and
            // new values.
            MainTable.SetFldValue("AppName", app.AppName, app.AppName_0);
            MainTable.SetFldValue("Alias", app.Alias, app.Alias_0);
            // Row 0 of MainTable holds the values set above, so CheckUnique is run for that row.
            if (!MainTable.CheckUnique(0))
            {
                msg = MainTable.ErrDescription;
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return true;
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.CheckUnique:" + Err.Message);
            return false;
        }
    }

    /// <summary>
    /// 备份数据库
    /// </summary>
    public bool Backup(int appId, string path)
    {
        try
        {
            // An unknown or zero AppId gives an empty name, and the method returns false with the
            // error already set by GetDBNameByAppId.
            string dbName = GetDBNameByAppId(appId);
            if (string.IsNullOrEmpty(dbName))
                return false;
            //获取备份等数据库管理工具的类型
            string dbManageTool = m_oESSysSettingRepo.GetDBManageTool();
            // The file name is "ESDBBak_", a 14-digit timestamp of the current local time, an
            // underscore and the database name, for example ESDBBak_<14 digits>_D1.bak on SQL
            // Server and .dmp elsewhere.
            if (!m_oDbm.BackupDB(dbName, path, "ESDBBak_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + dbName +
                (m_oDbm.DBMSType2 == CLDBCommon.DBMSTypes.mssql ? ".bak" : ".dmp"),
                st, dbManageTool, true))
                ThrowError(m_oDbm.ErrInfo);

            ESLogItem log = new ESLogItem(
                ResourceExternal.Name(6615),
                ResourceExternal.ErrMsg(6616, dbName),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            // The result of the log write is the return value, and a failed write also raises so
            // the error text gets the Backup prefix.
            bool logAdded = m_oSysLogRepo.Add(log);
            if (!logAdded)
                ThrowError(m_oSysLogRepo.ErrInfo);

         
            return logAdded;
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.Backup:" + Err.Message);
            return false;
        }
    }

    /// <summary>
    /// Restores the ESSystem database itself from the given backup file path.
    /// </summary>
    public bool RestoreSystemDB(string path)
    {
        // A local repository is created and connected here, used in place of the field of the same
        // name.
        ESSysSettingRepo m_oESSysSettingRepo = new ESSysSettingRepo();
        m_oESSysSettingRepo.Connect(this.st);
        //获取备份等数据库管理工具的类型
        string dbManageTool = m_oESSysSettingRepo.GetDBManageTool();
        CESTypeConnState cESTypeConnState = this.st;
        // The connection is pointed at a system database for the restore: master for SQL Server,
        // SYSDBA for Oracle and an empty name for DM8; other systems keep their db value.
        if (cESTypeConnState.dbmsType == DBMSTypes.mssql)
        {
            cESTypeConnState.db = "master";
        }
        else
        {
            if (cESTypeConnState.dbmsType == DBMSTypes.ORACLE)
            {
                cESTypeConnState.db = "SYSDBA";
            }
            else
            {
                if (cESTypeConnState.dbmsType == DBMSTypes.DM8)
                {
                    cESTypeConnState.db = "";
                }
            }
        }
        IDBM20 dbm = IDBMFactory.CreateIDBM(cESTypeConnState.dbmsType, cESTypeConnState);
        // The directory and file name are split from path, and the database manager built just
        // above with that connection state runs the restore.
        if (!dbm.RestoreDB("ESSystem", System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path), cESTypeConnState, dbManageTool, true))
        {
            SetErr(dbm.ErrDescription);
            return false;
        }
        // After the restore the pack script is located as in CreateWithDB, but started here with
        // no arguments.
        string ecsPackFileName = ServerIni._GetIniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packdb20.sh"));
        if (string.IsNullOrEmpty(ecsPackFileName))
        {
            ecsPackFileName = "packdb20.sh";
        }
        // The method returns true once the script has been started.
        Process proc = Process.Start(ecsPackFileName);
        return true;
    }
    /// <summary>
    /// 从备份中恢复
    /// </summary>
    public bool Restore(int id, string bakFile)
    {
        // The database name is looked up from the application id, and the backup is restored into
        // that database.
        string dbName = GetDBNameByAppId(id);
        //获取备份等数据库管理工具的类型
        string dbManageTool = m_oESSysSettingRepo.GetDBManageTool();

        // A failed restore stops here with the manager's error description; none of the later
        // steps runs.
        if (!m_oDbm.RestoreDB(dbName, Path.GetDirectoryName(bakFile), Path.GetFileName(bakFile), st, dbManageTool, true))
        {
            SetErr(m_oDbm.ErrDescription);
            return false;
        }
        String ecsPackFileName = ServerIni._GetIniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packdb20.sh"));
        if (string.IsNullOrEmpty(ecsPackFileName))
        {
            ecsPackFileName = "packdb20.sh";
        }
        // The pack script gets the product version, "0" and the database name, the same arguments
        // as in CreateWithDB.
        string version = Pubfunc.GetESVersion();
        ProcessStartInfo psi = new ProcessStartInfo(ecsPackFileName);
        psi.ArgumentList.Add(version);
        psi.ArgumentList.Add("0");
        psi.ArgumentList.Add(dbName);
        Process proc = Process.Start(psi);
        // After the restore the home info row and the IM user rows are rebuilt so they match this
        // application's id and current users.
        if (!SetFldValue(dbName, id))
            return false;

        //初始化时默认加载电脑登录的用户登录数据库的账户
        if (!InitImUserOfApp(dbName, id))
            return false;

        // Schedules of enabled tasks in the restored database are refreshed; failures there only
        // set the error.
        InitTaskSche(dbName);

        ESLogItem log = new ESLogItem(
           ResourceExternal.Name(6617),
           ResourceExternal.ErrMsg(6618, dbName),
           CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
        m_oSysLogRepo.Add(log);

        // AfterRestore's result is not checked, so Restore returns true once the earlier steps
        // succeed.
        AfterRestore(dbName);
        return true;
    }

    private void InitTaskSche(string db)
    {


        // Refreshes task schedules of one application database; a null task list sets the error
        // and returns.
        ESAutoTaskRepo oESATR = new ESAutoTaskRepo();

        // The task repository connects to the given database rather than ESSystem.
        oESATR.Connect(this.st, db);
        ESAutoTasks oESATs = oESATR.GetAll();
        if (oESATs == null)
        {
            SetErr(oESATR.ErrInfo);
            return;
        }
        foreach (var item in oESATs)
        {
            // Disabled tasks are skipped, so only enabled tasks get RefreshSche.
            if (!item.Enable)
                continue;
            oESATR.RefreshSche(item);
        }
    }

    private void RunCmd(string cmd, bool bHide = true, string arg = "")
    {
        // Starts a program with the given arguments and blocks until it exits.
        Process p = new Process();
        p.StartInfo.FileName = cmd;//命令
        // UseShellExecute must be false for the input and error redirection set below to be
        // allowed.
        p.StartInfo.UseShellExecute = false;        //是否使用操作系统shell启动
        p.StartInfo.RedirectStandardInput = true;   //接受来自调用程序的输入信息
        p.StartInfo.RedirectStandardOutput = false;  //由调用程序获取输出信息
        p.StartInfo.RedirectStandardError = true;   //重定向标准错误输出
        p.StartInfo.CreateNoWindow = bHide;         //增起这个参数，不显示命令行窗口
        p.StartInfo.Arguments = arg;
        p.Start();//启动程序
        p.StandardInput.AutoFlush = true;
        // WaitForExit blocks the calling thread until the program ends; Close then releases the
        // process handle.
        p.WaitForExit();
        p.Close();
    }
    /// <summary>
    /// 恢复后备份需要的操作，
    /// 1）检查数据源是否正确，并尝试修复
    /// 2）恢复数据状态，主要解决操作的状态
    /// </summary>
    private bool AfterRestore(string dbName)
    {
        // Runs the data source check first; when it fails, the data state step is skipped.
        if (!CheckDS(dbName))
            return false;

        if (!RestoreDataState(dbName))
            return false;

        return true;
    }

    private bool CheckDS(string dbName)
    {
        try
        {
            // Failure is detected from the repository's ErrNumber after the call, not from the
            // returned collection.
            cESDataSources dss = m_oDSsRepo.GetAppFDS(dbName);
            // Any nonzero error number copies the repository's error and returns false before any
            // source is checked.
            if (m_oDSsRepo.ErrNumber != 0)
            {
                SetErr(m_oDSsRepo.ErrInfo);
                return false;
            }

            for (int i = 0; i < dss.Count; i++)
            {
                m_oDSsRepo.CheckValid(dss[i]);
            }

            return true;
        }
        catch (Exception Err)
        {
            SetErr("Error in ESAppliationRepo.CheckDS:" + Err.Message);
            return false;
        }
    }
    private bool RestoreDataState(string dbName)
    {
        bool bTrans = false;
        try
        {
            // All resets run in the restored database under one transaction; any failure raises
            // and is turned into false by the catch.
            BeginTrans(ref bTrans);

            //清理审批状态
            BOTable table = SubTable("ES_Tmp");
            table.Connect(st, dbName);

            table.ClearValuesAndFilter();
            // Clears the checkout columns of ES_Tmp; no filter is set and the key list is empty.
            table.SetFldValue("IfCheckout", 0);
            table.SetFldValue("CheckoutBy", 0);
            table.SetFldValue("CheckoutByName", "");
            table.SetFldValue("CheckoutBySesId", "");
            // Only the four checkout columns are written.
            if (!table.Update2DB(-1, "", "IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId"))
            {
                ThrowError(table.ErrInfo);
            }

            table = SubTable("ES_RepCase");
            table.Connect(st, dbName);

            table.ClearValuesAndFilter();
            // RepCase rows with State -1 are deleted first, then the open columns are reset on the
            // rows that remain.
            table.SetFilter("State", -1);
            if (!table.Delete())
                ThrowError(table.ErrInfo);

            // Values and filter are cleared again so the State filter of the delete does not apply
            // to the update.
            table.ClearValuesAndFilter();
            table.SetFldValue("OpenState", 0);
            table.SetFldValue("OpenBy", 0);
            table.SetFldValue("OpenByName", "");
            table.SetFldValue("OpenBySesId", "");
            if (!table.Update2DB(-1, "", "OpenState,OpenBy,OpenByName,OpenBySesId"))
            {
                ThrowError(table.ErrInfo);
            }

            table = SubTable("ES_WorkItem");
            table.Connect(st, dbName);

            table.ClearValuesAndFilter();
            // WorkItem rows with State -1 are deleted, as for RepCase.
            table.SetFilter("State", -1);
            if (!table.Delete())
                ThrowError(table.ErrInfo);

            table.ClearValuesAndFilter();
            // UpdateByFilter changes only the State 1 rows, setting State to 0 and emptying their
            // checkout columns.
            table.SetFilter("State", 1);
            table.SetFldValue("State", 0);
            table.SetFldValue("CheckoutBy", 0);
            table.SetFldValue("CheckoutByName", "");
            table.SetFldValue("CheckoutBySesId", "");
            if (!table.UpdateByFilter("State,CheckoutBy,CheckoutByName,CheckoutBySesId", -1))
            {
                ThrowError(table.ErrInfo);
            }

            return CommitTrans(ref bTrans);
        }
        catch (Exception Err)
        {
            SetErr("Error in ESAppliationRepo.RestoreDataState:" + Err.Message);
            return false;
        }
        finally { EndTrans(bTrans); }
    }
    /// <summary>
    /// 根据应用编号获取数据库名称
    /// </summary>
    public string GetDBNameByAppId(int appId)
    {
        try
        {
            // An id of 0 is rejected at once with a custom error and an empty string.
            if (appId == 0)
            {
                SetErr("parameter is null", CESEnum_ErrType.Customed, "ESApplication.GetDBNameByAppId");
                return "";
            }
            ClearValuesAndFilter();
            MainTable.SetFilter("AppId", appId);
            if (!MainTable.GetOne("Db"))
                ThrowError(MainTable.ErrInfo);
            // An id with no matching row gives an empty string and a custom error, so callers can
            // test for empty.
            if (MainTable.RecordNum == 0)
            {
                SetErr("rs is null", CESEnum_ErrType.Customed, "ESApplication.GetDBNameByAppId");
                return "";
            }
            return MainTable.GetFldValue<string>("Db", 0);
        }
        catch (Exception Err)
        {
            SetErr("Error in ESApplicationRepo.GetDBNameByAppId:" + Err.Message);
            return "";
        }
    }
}
