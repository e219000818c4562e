using Mod = ESBP.Security.ESAppMgr.Models;
using Cmn = ES.Common.Models;
using Sys = ES.System.Models;
using ES.Common.Models;
using ES.System.Models;
using ESBP.Attribute;
using ESWeb20.ApiResultExtends;
using ESWeb20.Controllers;
using Microsoft.Extensions.Configuration;
using ES.Common;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http.Features;
using Spire.Xls;
using ESBP.Util;
using ESBP.Pf;
using ESBP.Attribute;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;

namespace EsWeb.Controllers
{
    /// <summary>
    /// Adds nothing to BaseApiController except the [Auth] attribute, giving derived controllers a
    /// shared base.
    /// </summary>
    [Auth]
    public class RepCaseBaseController : BaseApiController
    {

    }
}
