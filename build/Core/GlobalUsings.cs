// Namespaces that Core's files use without naming them (the parts come from a build that imported
// them for every file). One line each; keep them sorted.
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using Enum_feature = CESEnum_Feature;
