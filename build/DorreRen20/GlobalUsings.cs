// Namespaces that the console's files use without naming them (the parts come from a build that
// imported the SDK's implicit usings and the product's libraries for every file). One line each;
// keep them sorted.
global using CLESRepo;
global using ES;
global using ESService;
global using ES_Base;
global using GARNEDOR.VeltaTra;
global using GartaTra.ES.VeltaTra;
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Net.Http;
global using System.Threading;
global using System.Threading.Tasks;
global using VeltaTra;
global using ZENMEFEN.ESCore;
global using Pubfunc = Aldetra.EasyShare.PublicFunctions.Pubfunc;

// The Core namespaces above, declared here too, so that each global using holds while Core's files
// that declare them are still out of its build.
namespace CLESRepo { }
namespace ES { }
namespace ESService { }
namespace ES_Base { }
namespace GARNEDOR.VeltaTra { }
namespace GartaTra.ES.VeltaTra { }
namespace VeltaTra { }
namespace ZENMEFEN.ESCore { }
