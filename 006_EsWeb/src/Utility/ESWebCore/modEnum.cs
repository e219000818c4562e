using CLDBCommon;
using ESCore;
using ESCore.DataTable;
using ESMis;
using ESXls20.Web.ESWeb.Models;
using ICSharpCode.SharpZipLib.Zip;
using ExtApiFunc;
using EsWeb.Models;
using ESMis20.Web.ESWeb.Models;
using ExtSystemFunc;
using ESExceptions;
using ESWebCore.Models.EsWebCore;
using ESXls20;
using ESDm;
using ESCalCln;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// Holds no state and has no members beyond a default constructor.
    /// </summary>
    public class modEnum
    {
        public modEnum() { }
    }
}
