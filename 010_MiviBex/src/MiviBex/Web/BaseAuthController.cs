/*
 * Base for MVC controllers that must pass the AuthMvcAttribute check before BaseController's own
 * setup runs.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.Web;

[AuthMvcAttribute()]
public class BaseAuthController:BaseController
{
}
