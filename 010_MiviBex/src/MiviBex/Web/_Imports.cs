/*
 * Empty class with a no-op Execute; its using directives bring namespaces and static helpers into
 * scope for this file only, since none is declared global.
 */
using Newtonsoft.Json;
using ESCore.Extension;
using MiviBex.Common;
using MiviBex.Model;
using ESCore.Lang;
using MiviBex.BLL;
using MiviBex.Extension;
using DbExtension;
using static MiviBex.Common.CommonHelper;
using static MiviBex.Common.DataCache;
using CLDBCommon;
using CLDBCommon.Extension;
using MiviBex.Common.Extension;
using static MiviBex.Common.CESCommon;
using System.Web;
using System.Data.Common;
using System.Linq.Expressions;
using static CLDBCommon.Model;
using CLDBCommon.ORM;
using static CLDBCommon.ORM.BLL;

namespace MiviBex.Web;

public class _Imports
{
    protected void Execute()
    {
    }
}
