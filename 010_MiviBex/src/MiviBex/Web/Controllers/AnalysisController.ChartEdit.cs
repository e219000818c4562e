/*
 * Serves the chart editor's analysis actions. ChartEdit shows the editor only when a cached
 * session log exists and the user passes the analysis check for the loaded component's table;
 * otherwise it shows the shared message view. The other two actions return partial views for
 * saving as a new chart and for renaming a field.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using MiviBex.Common;
using MiviBex.Model;
using MiviBex.BLL;
using Newtonsoft.Json;

namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
		// GET: /Analysis/
		public ActionResult ChartEdit()
		{
			// With no cached session log, message R65521 is shown instead of the editor.
			if (ES_SesLogBLL.GetByCache() == null) {
                ViewBag.Msg = LangHelper.GetString("R65521", "");
				return View("~/Views/Help/Msg.cshtml");
			}
			else if (!ES_DtDesignAclBLL.AclOfAnalysis(LoadComponentData().TableId, BaseInfo.UserModel))
            {
                    // Reached when the check on the component's TableId fails.
                    ViewBag.Msg = ErrCode.err121.GetDescription(true);
                    return View("~/Views/Help/Msg.cshtml");
            }
			return View();
		}
        /// <summary>
        /// 图表另存视图
        /// </summary>
        public ActionResult SaveAsBoard()
        {
            return PartialView("_DgnSaveAs");
        }
        /// <summary>
        /// 改名称视图
        /// </summary>
        public ActionResult LoadDgnRename()
        {
            ES_BIComponentModel cModel = LoadComponentData();
            int AFId = ConvertHelper.ToInt32(Request["afid"]);
            // This is null when no field's AFId equals the requested id.
            ViewBag.Field = (from e in cModel.AnalyseFldList where e.AFId == AFId select e).FirstOrDefault();
            ViewBag.Component = cModel;
            return PartialView("_DgnRename");
        }

    }
}
