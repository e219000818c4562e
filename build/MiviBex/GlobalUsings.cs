// Namespaces that 014's and 025's files use without naming them (their projects imported them for
// every file, with the .NET SDK's implicit usings), and the namespaces of Core that hold the 005
// classes they name bare. One line each; keep them sorted.
global using Aldetra.EasyShare.PublicFunctions;
global using clES;
global using CLDBCommon;
global using ClVeltaTra;
global using ESBaseII;
global using ESCore;
global using ESTABL.CTTF;
global using MiviBex.DAL;
global using MiviBex.Model;
global using MiviBex.Model.BIFilter;
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
global using VeltaTra;

// Declared here too, so that each global using holds while the files that declare it are out of the build.
namespace ClVeltaTra { }
namespace ESTABL.CTTF { }
namespace MiviBex.DAL { }
namespace MiviBex.Model { }
namespace MiviBex.Model.BIFilter { }
namespace Aldetra.EasyShare.PublicFunctions { }
namespace clES { }
namespace ESBaseII { }
namespace ESCore { }
namespace VeltaTra { }
