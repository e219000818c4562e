// Namespaces that Core's files use without naming them (the parts come from a build that imported
// them for every file). One line each; keep them sorted.
global using Aldetra.EasyShare.PublicFunctions;
global using BRARIMEX.Core.RuleBase;
global using CLBOER;
global using CLDB20;
global using CLDBCommon;
global using CLDBRepoCommon20;
global using CLES;
global using CLESBLL;
global using CLESRepo;
global using ClESRule;
global using ClVeltaTra;
global using CoreRes.Data;
global using createdb20;
global using Cymeza.Mbp;
global using ES;
global using ES.Base.DataBase.DataStd;
global using ES.Data.Human;
global using ES.DataAccess;
global using ES.ESBasic20.Db;
global using ES.ESCore.Std;
global using ES.ES_Standard;
global using ES.Repo;
global using ES.STDFrame;
global using ESBase;
global using ESBase.Object.Database;
global using ESBase.Repository;
global using ESBaseComm;
global using ESBaseII;
global using ESBasic.Loggers.ClDbTypes;
global using ESBasic.Repositories.BusinessObjs;
global using ESCore;
global using ESCore.BO;
global using ESCore.BO.DocEdit;
global using ESCore.BO.ES;
global using ESCore.DA;
global using ESCore.DB;
global using ESCore.ESLibs;
global using ESCore.RuleEng;
global using ESDCore;
global using ESDebug.ESClasses;
global using ESDebug.测试类目录;
global using ESMetaDLL.Core20;
global using ESNetwork20;
global using ESORMBase.ESBi.MyOpera;
global using ESPub;
global using ESReport.SubSystem;
global using ESService;
global using ESTABL.CTTF;
global using ES_Base;
global using ES_SQLFunc;
global using GARNEDOR.VeltaTra;
global using GartaTra.ES.VeltaTra;
global using RenmeZo;
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using VELTATRA;
global using VeltaTra;
global using ZENMEFEN.ESCore;
global using clES;
// Enum names that callers use for another enum.
global using CesEnum_2dBarcodeLinkType = Enum_LinkType;
global using CESDataTypes = CLDBCommon.ESDataTypes;
global using CESEnum_AutoTask = CESEnum_AutoTaskType;
global using CESEnum_CodeType = DorveLor.BarcodeHelper.CESEnum_CodeType;
global using CESEnum_DLRemindType = CESEnum_wfrmdManner;
global using CESEnum_ImQ_SendState = CESEnum_ImQSendState;
global using CESEnum_LinkType = Enum_LinkType;
global using CESEnum_OpType = CESEnum_StdFldOp;
global using CESEnum_ruleOp = Enum_RuleOp;
global using CESEnum_wftaskAuthType = CESEnum_wfAuthType;
global using Enum_BaseType = CESEnum_BaseType;
global using Enum_feature = CESEnum_Feature;
global using Enum_WrapperTabType = CESEnum_WebApiTabType;
global using ERuleOp = Enum_RuleOp;
global using ESEnum_Op = Enum_RuleOp;
global using eWIState = CESEnum_wiState;
global using FldPropType = CESEnum_FldPropBindType;
global using ShowTypeEnum = Enum_MbInventoryItemAdvShowType;
global using TyWorkItemSubType = CESEnum_wiType;

// The namespaces above that 005 files declare, declared here too, so that each global using holds while
// the files that declare it are still out of the build.
namespace BRARIMEX.Core.RuleBase { }
namespace CLBOER { }
namespace CLDB20 { }
namespace CLDBRepoCommon20 { }
namespace CLES { }
namespace CLESBLL { }
namespace CLESRepo { }
namespace ClVeltaTra { }
namespace CoreRes.Data { }
namespace createdb20 { }
namespace Cymeza.Mbp { }
namespace ES { }
namespace ES.Base.DataBase.DataStd { }
namespace ES.Data.Human { }
namespace ES.DataAccess { }
namespace ES.ESBasic20.Db { }
namespace ES.ESCore.Std { }
namespace ES.ES_Standard { }
namespace ES.Repo { }
namespace ES.STDFrame { }
namespace ESBase { }
namespace ESBase.Object.Database { }
namespace ESBase.Repository { }
namespace ESBaseComm { }
namespace ESBaseII { }
namespace ESBasic.Loggers.ClDbTypes { }
namespace ESBasic.Repositories.BusinessObjs { }
namespace ESCore { }
namespace ESCore.BO { }
namespace ESCore.BO.DocEdit { }
namespace ESCore.BO.ES { }
namespace ESCore.DA { }
namespace ESCore.DB { }
namespace ESCore.ESLibs { }
namespace ESCore.RuleEng { }
namespace ESDCore { }
namespace ESDebug.ESClasses { }
namespace ESDebug.测试类目录 { }
namespace ESMetaDLL.Core20 { }
namespace ESNetwork20 { }
namespace ESORMBase.ESBi.MyOpera { }
namespace ESPub { }
namespace ESReport.SubSystem { }
namespace ESService { }
namespace ESTABL.CTTF { }
namespace ES_Base { }
namespace ES_SQLFunc { }
namespace GARNEDOR.VeltaTra { }
namespace GartaTra.ES.VeltaTra { }
namespace VELTATRA { }
namespace VeltaTra { }
namespace ZENMEFEN.ESCore { }
namespace clES { }
