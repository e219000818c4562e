// Namespaces that Core's files use without naming them (the parts come from a build that imported
// them for every file). One line each; keep them sorted.
global using RenmeZo;
global using System;
global using System.Collections.Generic;
global using System.Linq;
// Enum names that callers use for another enum.
global using CESEnum_AutoTask = CESEnum_AutoTaskType;
global using CESEnum_ImQ_SendState = CESEnum_ImQSendState;
global using CESEnum_LinkType = Enum_LinkType;
global using CESEnum_OpType = CESEnum_StdFldOp;
global using Enum_BaseType = CESEnum_BaseType;
global using Enum_feature = CESEnum_Feature;
