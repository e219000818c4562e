// Namespaces that the console's files use without naming them (the parts come from a build that
// imported the SDK's implicit usings for every file). One line each; keep them sorted.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Net.Http;
global using System.Threading;
global using System.Threading.Tasks;
