/*
 * Serves anonymous requests for static HTML pages from wwwroot by name, and for the mobile app
 * download or store redirect.
 */
using System;
using System.IO;
using EsWeb.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EsWeb.Controllers
{
    [AllowAnonymous]
    public class HomeController : Controller
    {
        public ActionResult Html(string id)
        {
            // A request for the application root without a trailing slash is redirected to the
            // slash form.
            if (this.Request.GetPath().ToLower() == this.Request.ApplicationPath().ToLower() && !this.Request.GetPath().EndsWith("/"))
                return this.Redirect(Request.Path + "/");
            // An empty id means index, and "page" maps to wps-ribbon/page.
            if (string.IsNullOrEmpty(id))
                id = "index";
            if (id == "page")
                id = "wps-ribbon/page";
            var root = Path.GetFullPath(Util.MapPath("~/wwwroot/")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var p = Path.GetFullPath(Util.MapPath("~/wwwroot/" + id + ".html"));
            // A path that resolves outside wwwroot, for example through "..", returns NotFound.
            if (!p.StartsWith(root, StringComparison.Ordinal))
                return NotFound();
            if (System.IO.File.Exists(p))
                return PhysicalFile(p, "text/html");
            return NotFound();
        }

        [HttpGet]
        public ActionResult App(string id)
        {
            var loginInfo = Models.StateManager.CheckLoginType(Request.UserAgent());
            // WeChat clients asking for android get the download page instead of the apk.
            if (loginInfo.bFromWX && id == "android")
                return this.File("~/iesweb/m/download.html", "text/html");
            if (id == "ios")
            {
                this.Response.Redirect("https://apps.apple.com/cn/app/id0000000000");
            }
            return File("~/ESApp2.apk", "application/vnd.android.package-archive", "ESApp2.apk");
        }
    }
}
