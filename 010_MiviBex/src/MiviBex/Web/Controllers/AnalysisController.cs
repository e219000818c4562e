/*
 * Serves the analysis pages. Index shows a message page when a cached session record or the user's
 * permission is missing; otherwise it renders a PC or pad layout chosen from the user agent.
 * GetBoard and NewBoard fill the shared "_Board" partial with an existing or blank board and the
 * class tree.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Common;

using System;
using System.Web;

namespace MiviBex.Web.Controllers
{
    public partial class AnalysisController : BaseAuthController
    {
        [HttpGet]
        public ActionResult Index()
        {
            // Checked first, so without a cached session record no permission check or data
            // loading runs.
            if (ES_SesLogBLL.GetByCache() == null)
            {
                ViewBag.Msg = LangHelper.GetString("R65521");
                return View("~/Views/Help/Msg.cshtml");
            }

            // Admins pass; everyone else needs CheckDataAnalysis to return true.
            if (!ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel) && !ES_SesLogBLL.CheckDataAnalysis(BaseInfo.UserModel))
            {
                ViewBag.Msg = LangHelper.GetString("R65536");
                return View("~/Views/Help/Msg.cshtml");
            }

            ViewBag.IsMobile = CommonHelper.IsMoblie(Request.UserAgent);
            // Pad layouts never get ZNodes.
            if (!ViewBag.IsMobile)
            { ViewBag.ZNodes = ES_BIDashBoardBLL.GetZNode(BaseInfo.UserModel, false, 0, false, false, false, true); }
            ViewBag.User = BaseInfo.UserModel;
            ViewBag.Token = BaseInfo.Token;

            // Runs on every successful Index load, before the view renders.
            ES_BIDashBoardBLL.FixInvalidClassId();

            return View(ViewBag.IsMobile ? "IndexPad" : "IndexPC");
        }

        [HttpGet]
        public ActionResult GetBoard()
        {
            int objId = ConvertHelper.ToInt32(Request["objId"]);

            ViewBag.Board = ES_BIDashBoardBLL.Get(new Model.ES_BIDashBoardModel { ObjId = objId });
            ViewBag.ZNodes = ES_TmpClassBLL.GetZNode();
            ViewBag.User = BaseInfo.UserModel;

            return PartialView("_Board");
        }

        [HttpGet]
        public ActionResult NewBoard()
        {
            Int32 classId = ConvertHelper.ToInt32(Request["ClassId"]);
            var board = new Model.ES_BIDashBoardModel { ClassId = classId };
            board.Status = true;
            // A missing or zero ClassId leaves TmpClass unset.
            if (classId > 0)
            {
                board.TmpClass = ES_TmpClassBLL.Get(new Model.ES_TmpClassModel { ClassId = board.ClassId });
            }

            ViewBag.Board = board;
            ViewBag.ZNodes = ES_TmpClassBLL.GetZNode();

            // Same partial as GetBoard, with Status defaulting to true.
            return PartialView("_Board", ViewBag.Board);
        }
    }
}
