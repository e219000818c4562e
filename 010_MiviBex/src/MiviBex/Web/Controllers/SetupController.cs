/*
 * Gathers stored configuration values into ViewBag for the settings view, reading each key in turn
 * and substituting defaults where a value is missing.
 */
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.Web.Controllers
{
    /// <summary>
    /// 系统设置
    /// </summary>
    public class SetupController : _Controller
    {

        /// <summary>
        /// 系统设置
        /// </summary>
        [HttpGet]
        public ActionResult Index()
        {

            ViewBag.Server = ConfigHelper.GetValue("Server");


            ViewBag.Port = ConfigHelper.GetValue("Port");


            ViewBag.DBServer = ConfigHelper.GetValue("DBServer");

            ViewBag.DBUser = ConfigHelper.GetValue("DBUser");

            // The database password is not read back; the view always gets an empty string.
            ViewBag.DBUserPwd = "";

            ViewBag.ESWEBUrl = ConfigHelper.GetValue("ESWEBUrl");

            ViewBag.PageSize = ConfigHelper.GetValue("PageSize");
            
            ViewBag.Upload = ConfigHelper.GetValue("Upload");
            // When no upload folder is configured (null or empty), the site's UpFiles folder
            // mapped to a physical path is shown instead.
            if (string.IsNullOrEmpty(ViewBag.Upload))
            {
                ViewBag.Upload = this.GetHttpContext().ServerMapPath("~/UpFiles");
            }
            ViewBag.DefaultCulture = ConfigHelper.GetValue("DefaultCulture");

            ViewBag.Cultures = ConfigHelper.GetValue("Cultures");

            // Compared after lowercasing, so "True" or "TRUE" also yield true, and any other text
            // yields false.
            ViewBag.AllCrossSitePost = ConfigHelper.GetValue("AllCrossSitePost").ToLower() == "true";


            ViewBag.DBProduct = ConfigHelper.GetValue("DBProduct");
            ViewBag.DBPort = ConfigHelper.GetValue("DBPort");
            // Only a null port is replaced with 0; an empty string stays as is.
            if (ViewBag.DBPort == null)
                ViewBag.DBPort = 0;

            ViewBag.DBDriver = ConfigHelper.GetValue("DBDriver");
            ViewBag.DBDriverList = CommonHelper.GetDBDriver();

            return View();
        }

    }
}
