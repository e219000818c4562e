/*
 * Serves the system-management screens: Index checks the cached session and fills ViewBag for the
 * requested section, and the other actions return partial views for themes, data sources and table
 * registration. Each action reads its inputs from Request, loads data through static BLL classes,
 * puts the results in ViewBag and returns a view. The two data-source table actions open an
 * ESDataSourceRepo on the current user's connection and list that source's native tables.
 * Repository exceptions are caught and shown through the shared Msg view instead of the requested
 * partial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiviBex.Model;
using MiviBex.BLL;
using MiviBex.Common;
using Microsoft.AspNetCore.Mvc;
using CLDBCommon;
namespace MiviBex.Web.Controllers
{
    // 系统管理控制器
    public class ManageController : BaseController
    {
        /// <summary>
        /// 初始化页面模型
        /// </summary>
        /// <param name="view">方法名称</param>
        private void InitModel(string view)
        {
            //翻页
            int pageId = ConvertHelper.ToInt32(Request["pageId"]);
            // Any page number below 1, for example -3, is raised to 1.
            pageId = pageId < 1 ? 1 : pageId;
            //用户账号
            ViewBag.User = BaseInfo.UserModel;
            //方法名称
            switch (view)
            {
                // "_Style" shares the default branch, so a null or unknown view name also loads
                // the theme list.
                case "_Style":
                default:
                    ViewBag.List = ES_BIThemeBLL.GetList(null);
                    break;
                case "_Folder":
                    ViewBag.ZNodes = ES_BIDashBoardBLL.GetZNode(null,false,0,true,false,true,false);
                    break;
                case "_DSource":
                    ViewBag.ZNodes = ES_DataSourceBLL.GetZNode();
                    // The DBMS type enum reaches the view as its integer value.
                    ViewBag.DBMSType = (int)DBFactory.DBMSType;
                    break;
                case "_WaterMark":
                    // The watermark is always read as the record with Id 1.
                    ViewBag.WaterMark = ES_BIWaterMarkBLL.Get(new ES_BIWaterMarkModel { Id = 1 });
                    break;
                case "_Setting":
                    ViewBag.Setting = ES_BISettingBLL.Get();
                    break;
            }

        }

        public ActionResult Index(string view)
        {
            // A null cached session log counts as a session timeout, so the message view returns
            // before any model data is loaded.
            if (ES_SesLogBLL.GetByCache() == null)
            {
                //会话超时
                ViewBag.Msg = LangHelper.GetString("R65521","");
                return View("~/Views/Help/Msg.cshtml");
            }
            //初始化数据模型
            InitModel(view);
            return View();
        }

        /// <summary>
        /// 主题
        /// </summary>
        public ActionResult StyleInfo()
        {
            int themeId = ConvertHelper.ToInt32(Request["themeId"]);
            // A themeId of zero or below gets a fresh model from Init, so the same partial serves
            // both editing and creating a theme.
            if (themeId > 0)
            {
                ViewBag.Theme = ES_BIThemeBLL.Get(new ES_BIThemeModel { ThemeId = themeId });
            }
            else
            {
                ViewBag.Theme = ES_BIThemeModel.Init();
            }

            return PartialView("_StyleInfo");
        }
        /// <summary>
        /// 主题加载色板
        /// </summary>
        public ActionResult LoadColor()
        {
            // The colour palette partial is reused from the Analysis views.
            return PartialView("~/Views/Analysis/_CEColor.cshtml");
        }

        /// <summary>
        /// 数据源
        /// </summary>
        public ActionResult DSourceInfo()
        {
            int dsId = ConvertHelper.ToInt32(Request["dsId"]);
            // Same pattern as themes: a positive id loads the stored source, and anything else
            // gives an empty model for a new one.
            ViewBag.DataSource = dsId > 0 ? ES_DataSourceBLL.Get(new ES_DataSourceModel { DsId = dsId }) : new ES_DataSourceModel();
            return PartialView("_DSourceInfo");
        }
        /// <summary>
        /// 获取数据源表
        /// </summary>
        public ActionResult DSourceTList()
        {
            int dsId = ConvertHelper.ToInt32(Request["dsId"]);
            // When dsId is not positive, only SearchTxt is set and the list partial renders
            // without DS or List.
            if (dsId > 0)
            {
                ES_DataSourceModel ds = ES_DataSourceBLL.Get(new ES_DataSourceModel { DsId = dsId });
                ViewBag.DS = ds;
                ESDataSourceRepo repo = new ESDataSourceRepo();
                repo.Connect(BaseInfo.UserModel.Conn);
                // dbmsTye and szError are passed by ref to the repository and start as SQLServer
                // and an empty string.
                CLDBCommon.DBMSTypes dbmsTye = DBMSTypes.SQLServer;
                string szError = "";
                List<ES_DataTableModel> regTables = ES_DataTableBLL.GetList(new ES_DataTableModel { DsId = dsId });
                List<ES_DataTableModel> nativeTables = new List<ES_DataTableModel>();
                try
                {
                    List<CESType_DDTable> tables = repo.GetNativeTables(ds.DsName, ref dbmsTye, ref szError);
                    foreach (CESType_DDTable ddt in tables)
                    {
                        // A native table counts as registered when a registered row has a RealName
                        // equal to its Name. That row then supplies DtName and sets IsReg.
                        ES_DataTableModel reg = regTables.FirstOrDefault(o => o.RealName == ddt.Name);
                        // IsView is 0 only for type "T"; any other type code gives 1.
                        nativeTables.Add(new ES_DataTableModel
                        {
                            DtName = reg != null ? reg.DtName : "",
                            IsView = ddt.type == "T" ? 0 : 1,
                            Schem = ddt.schem,
                            IsReg = reg != null,
                            RealName = ddt.Name
                        });
                    }
                    ViewBag.List = nativeTables;
                }
                catch (Exception e)
                {
                    // Any failure while listing tables replaces the list with the error message.
                    ViewBag.Msg = e.Message;
                    return PartialView("~/Views/Help/Msg.cshtml");
                }
            }
            ViewBag.SearchTxt = ConvertHelper.ToString(Request["searchTxt"]);
            return PartialView("_DSourceTList");
        }
        /// <summary>
        /// 注册数据表
        /// </summary>
        public ActionResult DSourceTReg()
        {
            int dsId = ConvertHelper.ToInt32(Request["dsId"]);
            // tables is a JSON array of native table names chosen by the user.
            List<string> tables = ConvertHelper.ToJsonObj<List<string>>(Request["tables"]);
            if (dsId > 0)
            {
                ES_DataSourceModel ds = ES_DataSourceBLL.Get(new ES_DataSourceModel { DsId = dsId });
                ESDataSourceRepo repo = new ESDataSourceRepo();
                repo.Connect(BaseInfo.UserModel.Conn);
                ViewBag.DS = ds;
                CLDBCommon.DBMSTypes dbmsTye = DBMSTypes.SQLServer;
                string szError = "";
                bool bCanMap = false;
                string szLinkName = "";
                // A single table gets a column-level registration form, and several tables get a
                // batch form.
                if (tables.Count == 1)
                {
                    // If no native table has the requested name, the ViewBag entries below stay
                    // unset, but "_DSourceTReg" is still returned.
                    CESType_DDTable ddt = repo.GetNativeTables(ds.DsName, ref dbmsTye, ref szError).Where(o => o.Name == tables[0]).FirstOrDefault();
                    if (ddt != null)
                    {
                        try
                        {
                            // Besides the column definitions, the call reports through its ref
                            // arguments the link name and whether the table can be mapped.
                            ViewBag.List = repo.GetNativeTabDef(ds.LnkServerName, (DBMSTypes)ds.DbmsType, ds.Db, ddt.Name, ddt.schem, ref szLinkName, ref bCanMap);
                            ViewBag.LinkName = szLinkName;
                            ViewBag.DDTable = ddt;
                            ViewBag.CanMap = bCanMap;
                            ViewBag.HasView = ddt.type == "V";
                        }
                        catch (Exception e)
                        {
                            ViewBag.Msg = e.Message;
                            return PartialView("~/Views/Help/Msg.cshtml");
                        }
                    }
                }
                else
                {
                    List<TsRegModel> list = new List<TsRegModel>();
                    //已经注册的表
                    List<ES_DataTableModel> regTables = ES_DataTableBLL.GetList(new ES_DataTableModel { DsId = dsId });
                    ViewBag.HasView = false;
                    // CanMap starts true and is set false once any checked table leaves bCanMap
                    // false. HasView becomes true if any selected table is a view.
                    ViewBag.CanMap = true;
                    foreach (string table in tables)
                    {
                        // Default registered names join the source and table names, e.g. DsName
                        // "Sales" and table "Orders" give "Sales_Orders".
                        list.Add(new TsRegModel { DtName = $"{ds.DsName}_{table}", RealName = table });
                    }
                    List<CESType_DDTable> tb_regTables = repo.GetNativeTables(ds.DsName, ref dbmsTye, ref szError);
                    foreach (CESType_DDTable ddt in tb_regTables)
                    {
                        // Only native tables named in the request are checked. Requested names
                        // with no native match still keep their list entry.
                        if (tables.FirstOrDefault(o => o == ddt.Name) != null)
                        {
                            if (ddt.type == "V")
                            {
                                ViewBag.HasView = true;
                            }
                            try
                            {
                                // The returned definition is discarded here; the call is made only
                                // for the bCanMap result.
                                repo.GetNativeTabDef(ds.LnkServerName, (DBMSTypes)ds.DbmsType, ds.Db, ddt.Name, ddt.schem, ref szLinkName, ref bCanMap);
                                if (!bCanMap)
                                {
                                    ViewBag.CanMap = bCanMap;
                                }
                            }
                            catch (Exception e)
                            {
                                // The first table that fails aborts the whole batch with its error
                                // message.
                                ViewBag.Msg = e.Message;
                                return PartialView("~/Views/Help/Msg.cshtml");
                            }
                        }
                    }
                    ViewBag.List = list;
                }

                // Users with role id 3 are listed for the registration form.
                ViewBag.DgnUser = ES_UserBLL.GetUserListByRoleId(3);//数据管理员

            }
            // The partial is chosen by table count even when dsId is not positive.
            return PartialView(tables.Count == 1 ? "_DSourceTReg" : "_DSourceTsReg");
        }
        
    }
}
