// Namespaces that the console's files use without naming them (the parts come from a build that
// imported the SDK's implicit usings and the product's libraries for every file). One line each;
// keep them sorted.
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
global using VELTATRA;
global using VeltaTra;
global using ZENMEFEN.ESCore;
global using clES;
global using createdb20;
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Net.Http;
global using System.Threading;
global using System.Threading.Tasks;
global using Pubfunc = Aldetra.EasyShare.PublicFunctions.Pubfunc;
// Enum names that the console uses for another enum.
global using CESEnum_Boolean = CESEnum_TrueFalse;
global using CESEnum_ESAPPNo = CESEnum_AppNo;

// The Core namespaces above, declared here too, so that each global using holds while Core's files
// that declare them are still out of its build.
namespace Aldetra.EasyShare.PublicFunctions { }
namespace BRARIMEX.Core.RuleBase { }
namespace CLBOER { }
namespace CLDB20 { }
namespace CLDBCommon { }
namespace CLDBRepoCommon20 { }
namespace CLES { }
namespace CLESBLL { }
namespace CLESRepo { }
namespace ClESRule { }
namespace ClVeltaTra { }
namespace CoreRes.Data { }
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
namespace RenmeZo { }
namespace VELTATRA { }
namespace VeltaTra { }
namespace ZENMEFEN.ESCore { }
namespace clES { }
namespace createdb20 { }
namespace ESBasic.Loggers { }
