/*
 * Renders help views: a message page showing a URL-decoded address and error text, and a plain
 * pack page.
 */
using Microsoft.AspNetCore.Mvc;
using MiviBex.Common;
using System.Web;

namespace MiviBex.Web.Controllers
{
    public class HelpController : BaseController
    {
        public ActionResult Msg(string url, ErrCode code, string msg = "")
        {
            ViewBag.Url = HttpUtility.UrlDecode(url);
            // Only Custom codes show the caller-supplied, URL-decoded msg; other codes use their
            // own description.
            ViewBag.Msg = code != ErrCode.Custom ? code.GetDescription(true) : HttpUtility.UrlDecode(msg);
            return View();
        }
        public ActionResult Pack()
        {
            return View();
        }

    }
}
