using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using MiviBex.Common;
using MiviBex.Model;
using System.IO.Compression;
using System.Runtime.Versioning;

namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
    }
}
