/*
 * Declares an empty authorized controller that takes all its behaviour from BaseApiController.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http.Features;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;

namespace EsWeb.Controllers
{
    [Auth]
    public class RepCaseBaseController : BaseApiController
    {

    }
}
