// Namespaces that 010's and 014's files name in a using directive only, with no type of them in use.
namespace MiviBex.Common.BIcomponent { }
namespace MiviBex.Common.Properties { }
namespace ESCore.Data { }
namespace CLDBCommon.QZToolBox { }
namespace CLDBCommon20 { }
namespace ESBasic { }
