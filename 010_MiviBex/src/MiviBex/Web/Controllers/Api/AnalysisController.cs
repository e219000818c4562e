/*
 * Serves the JSON API behind the dashboard designer: listing dashboards by class, creating,
 * renaming, copying, reordering and deleting them, and maintaining their components, filter
 * selectors, drill trees, map-name matches, linkage between components, colours, styles and
 * sharing by role, user or department. Each action reads its parameters from GetRequest(),
 * identifies the caller through BaseInfo, hands storage to the BLL classes and wraps the outcome
 * with ConvertHelper.ToResMsg. Many writes first require a logged-in user and then that the caller
 * created the dashboard or passes ES_DtDesignAclBLL.IsAdmin. Component and field styles are JSON
 * strings edited by deserializing, changing some keys and serializing back, so keys a request does
 * not touch are kept.
 */
using Microsoft.AspNetCore.Mvc;
using MiviBex.BLL;
using MiviBex.Common;
using createdb20;
using MiviBex.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MiviBex.Web.Controllers.Api
{

    /// <summary>
    /// Actions follow one shape: read the request, reject early with a RetInfo error, otherwise
    /// return RetModel data or a boolean through ConvertHelper.ToResMsg. Where a login check
    /// appears it needs both a UserModel and a UID of at least 1.
    /// </summary>
    [Area("api")]
    public class AnalysisController : BaseApiController
    {
        //
        // GET: api/Analysis/GetNavMenu
        public JsonResult GetNavMenu()
        {
            _Request r = GetRequest();
            // classId is the parent class whose child classes and dashboards are listed.
            int superId = r["classId"].ToInt32();
            ES_TmpClassModel tmp = new ES_TmpClassModel { SuperId = superId };
            List<ES_TmpClassModel> lst = ES_TmpClassBLL.GetList(tmp);
            // Only a null list counts as a lookup failure; an empty list is valid and the
            // navigation data is still returned.
            if (lst == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err112));
            }

            var dashBoardLst = ES_BIDashBoardBLL.GetList(new ES_BIDashBoardModel { ClassId = superId });
            // Non-admins see only dashboards they created, so the same class can show different
            // boards to different users.
            if (!ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                dashBoardLst = dashBoardLst.Where(o => o.CreateUserId == BaseInfo.UID).ToList();
            }

            // Child classes are returned in OrdNum order, whatever order GetList produced.
            lst = lst.OrderBy(o => o.OrdNum).ToList();
            // navSuperId is the class to go up to: it stays -1 when classId is not positive,
            // becomes 0 when the class is not found, and otherwise holds the class's own SuperId.
            int navSuperId = -1;
            // navStack holds the breadcrumb path. The current class is pushed first and each
            // ancestor after it, so the root ends on top. Stack<T> enumerates from the top, so the
            // serialized array runs from the root down to the current class. Example: class 7
            // under 3 under 1 pushes 7, 3, 1 and serializes as [1, 3, 7].
            Stack<ES_TmpClassModel> navStack = new Stack<ES_TmpClassModel>();
            if (superId > 0)
            {
                ES_TmpClassModel clsModel = ES_TmpClassBLL.Get(new ES_TmpClassModel { ClassId = superId });
                navSuperId = clsModel == null ? 0 : clsModel.SuperId;

                // The walk follows SuperId upward until Get returns null and has no depth limit of
                // its own.
                while (clsModel != null)
                {
                    navStack.Push(clsModel);
                    clsModel = ES_TmpClassBLL.Get(new ES_TmpClassModel { ClassId = clsModel.SuperId });
                }
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { navSuperId, lst, dashBoardLst, navStack }));
        }

        // 移动看板排序
        // POST: api/Analysis/BoardMoveUpDown
        [HttpPost]
        public object BoardMoveUpDown()
        {
            _Request r = GetRequest();
            // Reordering needs a logged-in user; the caller's BaseInfo is logged before the
            // refusal is returned.
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            int objId = r["ObjId"].ToInt32();
            int classId = r["ClassId"].ToInt32();
            // Type is compared with "up" and "down" only; any other value leaves the index on the
            // board itself, so its order number is swapped with itself.
            string type = r["Type"].ToString().Trim();

            // Neighbours are set by the order in which GetList returns the class's boards. With
            // fewer than two boards there is nothing to swap and true is returned.
            var lst = ES_BIDashBoardBLL.GetList(new ES_BIDashBoardModel { ClassId = classId });
            if (lst == null || lst.Count < 2)
            {
                return ConvertHelper.ToResMsg(true);
            }

            ES_BOModel curBo = ES_BoBLL.Get(new ES_BOModel { ObjId = objId });
            // Example: boards [A, B, C]. Moving B down gives index 2, so B trades BoOrdNum with C.
            // Moving A up gives -1, which fails the range check below, and the request returns
            // true without changes.
            int index = lst.FindIndex(o => o.ObjId == objId);
            if (type == "down")
            {
                index = index + 1;
            }
            else if (type == "up")
            {
                index = index - 1;
            }

            if (index < 0 || index >= lst.Count)
            {
                return ConvertHelper.ToResMsg(true);
            }

            // Order numbers are read and written through ES_BoBLL records fetched by ObjId, not
            // through the dashboard models in lst.
            ES_BOModel exBo = ES_BoBLL.Get(new ES_BOModel { ObjId = lst[index].ObjId });

            // Exchanging the two BoOrdNum values, instead of renumbering the list, leaves every
            // other board's position unchanged.
            int tmp = curBo.BoOrdNum;
            curBo.BoOrdNum = exBo.BoOrdNum;
            exBo.BoOrdNum = tmp;

            ES_BoBLL.Update(curBo);
            ES_BoBLL.Update(exBo);

            return ConvertHelper.ToResMsg(true);
        }
        // POST: api/Analysis/CreateBoard
        //新增看板
        [HttpPost]
        public object CreateBoard()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            // Checkbox fields count as true only when the posted value is exactly "on"; any other
            // value, including a missing one, stores false.
            ES_BIDashBoardModel mdl = new ES_BIDashBoardModel
            {
                ClassId = r["ClassId"].ToInt32(),//数据分析默认为0，BI为对应类别的id
                CreateUserId = BaseInfo.UID,
                BoardName = r["BoardName"].ToString().Trim(),
                OnlinePublish = r["OnlinePublish"] == "on",
                OnlineRefreshSpan = r["OnlineRefreshSpan"].ToInt32(),
                SharePublish = r["SharePublish"] == "on",
                SharePwd = r["SharePwd"].ToString().Trim(),
                ShareExpDate = r["ShareExpDate"].ToDateTime(),
                CreateUser = BaseInfo.UserModel.UserName,
                Status = r["Status"] == "on"
            };

            // Duplicate names are rejected before insert. BoardNameIsExist receives the whole
            // model, so it alone decides whether names are compared by class, by user or across
            // all boards.
            if (ES_BIDashBoardBLL.BoardNameIsExist(mdl))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err119, ErrCode.err119.GetDescription()));
            }

            // The response carries the id returned by Add together with the board's class id.
            return ConvertHelper.ToResMsg(new RetModel<object>(new { objId = ES_BIDashBoardBLL.Add(mdl), classId = mdl.ClassId }));
        }

        //POST: api/Analysis/AutoCreateBoard
        //快速生成看板
        [HttpPost]
        public object AutoCreateBoard()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            int tableId = r["tableId"].ToInt32();
            // selFld is a JSON array describing the chosen fields of tableId; it is passed
            // unchanged to ES_BIComponentBLL.AutoCreate.
            List<AutoCreateFld> autoCreateFlds = r["selFld"].ToString().ToJsonObj<List<AutoCreateFld>>();

            // Quick-created boards get fixed settings: online publishing on with refresh span 0,
            // sharing off with an empty share URL, and status enabled.
            ES_BIDashBoardModel mdl = new ES_BIDashBoardModel
            {
                ClassId = 0,//快速生成看板的ClassId=0
                CreateUserId = BaseInfo.UID,
                BoardName = r["BoardName"].ToString().Trim(),
                OnlinePublish = true,
                OnlineRefreshSpan = 0,
                SharePublish = false,
                SharePublishUrl = "",
                CreateUser = BaseInfo.UserModel.UserName,
                Status = true
            };

            if (ES_BIDashBoardBLL.BoardNameIsExist(mdl))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err119, ErrCode.err119.GetDescription()));
            }

            mdl.ObjId = ES_BIDashBoardBLL.Add(mdl);

            // Components are generated only when Add returned a positive id; the response returns
            // whatever id Add gave either way.
            if (mdl.ObjId > 0)
            {
                ES_BIComponentBLL.AutoCreate(mdl, tableId, autoCreateFlds);
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { objId = mdl.ObjId, classId = mdl.ClassId }));
        }
        // 看板修改
        // POST: api/Analysis/UpdateBoard
        [HttpPost]
        public object UpdateBoard()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            // The stored board is loaded first and its CreateUserId compared with the caller;
            // anyone who did not create it needs admin rights to edit it.
            ES_BIDashBoardModel objMdl = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = r["ObjId"].ToInt32() });
            if (objMdl.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            // The new name is set before the duplicate check, so BoardNameIsExist tests the name
            // the board would end up with while the board's own ObjId is still set.
            objMdl.BoardName = r["BoardName"].ToString().Trim();
            if (ES_BIDashBoardBLL.BoardNameIsExist(objMdl))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err119, ErrCode.err119.GetDescription()));
            }

            objMdl.ClassId = r["ClassId"].ToInt32();//数据分析默认为0，BI为对应类别的id
            objMdl.Status = r["Status"] == "on";
            objMdl.OnlinePublish = r["OnlinePublish"] == "on";
            objMdl.OnlineRefreshSpan = r["OnlineRefreshSpan"].ToInt32();
            objMdl.SharePublish = r["SharePublish"] == "on";
            // SharePwd is compared against MD5 strings. A value equal to the MD5 of an empty
            // string clears the stored password. A value equal to the MD5 of the stored password
            // leaves it unchanged. Any other value is encrypted with EncryptSM4_2 and stored. A
            // blank field also leaves the stored password as it was.
            var sharePwd = r["SharePwd"].ToString().Trim();
            if (!string.IsNullOrEmpty(sharePwd))
            {
                if (EncryptHelper.Md5Str("") == sharePwd)
                {
                    objMdl.SharePwd = "";
                }
                else if (EncryptHelper.Md5Str(objMdl.SharePwd) != sharePwd)
                {
                    objMdl.SharePwd = DBHelper.EncryptSM4_2(sharePwd, "SM4_KEY_PLACEHOLDER");
                }
            }

            // When ToDateTime yields DateTime.MinValue the expiry is stored as 1 January 1900, so
            // the saved value is never MinValue.
            objMdl.ShareExpDate = r["ShareExpDate"].ToDateTime();
            if (objMdl.ShareExpDate == DateTime.MinValue)
            {
                objMdl.ShareExpDate = new DateTime(1900, 1, 1);
            }

            // objId in the response is 0 when Update reports no affected rows, otherwise the
            // board's id.
            return ConvertHelper.ToResMsg(new RetModel<object>(new { objId = ES_BIDashBoardBLL.Update(objMdl) > 0 ? objMdl.ObjId : 0, classId = objMdl.ClassId }));
        }

        //修改看板名称
        //POST: api/Analysis/UpdateBoardName
        [HttpPost]
        public object UpdateBoardName()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            // Only the name changes here; every other stored setting is written back as loaded.
            ES_BIDashBoardModel objMdl = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = r["ObjId"].ToInt32() });
            if (objMdl.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            objMdl.BoardName = r["BoardName"].ToString().Trim();

            return ConvertHelper.ToResMsg(new RetModel<object>(new { objId = ES_BIDashBoardBLL.Update(objMdl) > 0 ? objMdl.ObjId : 0, classId = objMdl.ClassId }));
        }
        //看板另存为
        //POST: api/Analysis/SaveAsBoard
        [HttpPost]
        public object SaveAsBoard()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            // A copy must have a name different from its source; the same name is refused before
            // the duplicate check.
            ES_BIDashBoardModel objMdl = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = r["ObjId"].ToInt32() });
            var name = r["BoardName"].ToString().Trim();
            if (objMdl.BoardName == name)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65564")));
            }

            objMdl.BoardName = name;
            // Clearing ObjId turns the loaded model into a new record: the duplicate check runs as
            // for a new board and Add inserts a fresh row.
            objMdl.ObjId = 0;
            if (ES_BIDashBoardBLL.BoardNameIsExist(objMdl))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err119, ErrCode.err119.GetDescription()));
            }

            // Components are listed by the source id read again from the request, because
            // objMdl.ObjId has already been reset to 0.
            var lst = ES_BIComponentBLL.GetList(new ES_BIComponentModel { ObjId = r["ObjId"].ToInt32() },false);
            // The copy belongs to the caller and starts unshared, whoever created the source.
            objMdl.CreateUserId = BaseInfo.UID;
            objMdl.CreateUser = BaseInfo.UserModel.UserName;
            objMdl.SharePublish = false;
            objMdl.SharePublishUrl = "";
            var objId = ES_BIDashBoardBLL.Add(objMdl);
            if (objId > 0)
            {
                foreach (ES_BIComponentModel item in lst)
                {
                    // Each component is reloaded by CId for its full record, renamed with a "_c"
                    // suffix, moved to the new board and taken out of any group (ParentCId 0)
                    // before cloning, so grouping in the source is not carried over.
                    ES_BIComponentModel component = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = item.CId });
                    component.Title += "_c";
                    component.ObjId = objId;
                    component.ParentCId = 0;
                    ES_BIComponentBLL.CloneComponent(component);
                }
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { objId }));
        }

        // 看板删除
        // POST: api/Analysis/DelBoard
        [HttpPost]
        public object DelBoard()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            ES_BIDashBoardModel objMdl = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = r["ObjId"].ToInt32() });
            if (objMdl.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            // Returns true only when Delete reports at least one affected row.
            return ConvertHelper.ToResMsg(ES_BIDashBoardBLL.Delete(objMdl.ObjId) > 0);
        }

        #region 组件维护
        // POST: api/Analysis/CreateComponent
        //组件添加
        [HttpPost]
        public object CreateComponent()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            // The ownership check uses the board named by ObjId in the request.
            if (ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = r["ObjId"].ToInt32() }).CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            ES_BIComponentModel mdl = new ES_BIComponentModel
            {
                ObjId = r["objId"].ToInt32(),//看板ID
                Type = r["type"].ToInt32(),//1-分析 2-静态
                StaticType = r["StaticType"].ToInt32(),//静态页面类型
                FilterType = r["filterType"].ToInt32(),
                Margin = r["Margin"].ToString(),
                ChartType = r["ChartType"].ToInt32(),
                ChartStyle = r["ChartStyle"].ToInt32(),
            };
            // The initializer sets no StaticTxt, so a StaticType 4 component gets the localized
            // default text unless the model already carries one.
            if (mdl.StaticType == 4 && string.IsNullOrWhiteSpace(mdl.StaticTxt))
            {
                mdl.StaticTxt = LangHelper.GetString("R65481");
            }

            // The generated title picks its prefix by kind: filter components first, then charts,
            // otherwise just the component word. A yyMMddhhmmss stamp follows: 12 digits, two each
            // for year, month, day, 12-hour clock hour, minute and second.
            if (mdl.FilterType > 0)
            {
                mdl.Title = LangHelper.GetString("R65088") + LangHelper.GetString("R65434") + "_" + DateTime.Now.ToString("yyMMddhhmmss");
            }
            else if (mdl.ChartType > 0)// 图表
            {
                mdl.Title = LangHelper.GetString("R65489") + LangHelper.GetString("R65434") + "_" + DateTime.Now.ToString("yyMMddhhmmss");
            }
            else
            {
                mdl.Title = LangHelper.GetString("R65434") + "_" + DateTime.Now.ToString("yyMMddhhmmss");
            }

            // Returns the new component id from Add as cid.
            return ConvertHelper.ToResMsg(new RetModel<object>(new { cid = ES_BIComponentBLL.Add(mdl) }));
        }

        // POST: api/Analysis/UpdateComponent
        //组件更新
        [HttpPost]
        public object UpdateComponent()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            // The component is loaded first, and ownership is checked on the board it belongs to
            // now.
            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = r["CId"].ToInt32() });
            if (ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = mdl.ObjId }).CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            // fld selects which group of properties this request edits. An unmatched value changes
            // nothing, but the component is still passed to Update.
            string fld = r["fld"];
            switch (fld)
            {
                case "Margin":
                    // A blank Margin keeps the stored layout instead of overwriting it.
                    if (string.IsNullOrWhiteSpace(r["Margin"]))
                    {
                        break;
                    }
                    mdl.Margin = r["Margin"];
                    break;
                case "StaticTxt":
                    mdl.StaticTxt = r["StaticTxt"];
                    break;
                case "StaticPageURL":
                    mdl.StaticPageURL = r["StaticPageURL"];
                    break;
                // The button case also sets the text, click and jump settings and the picture; a
                // missing JumpList leaves the list null.
                case "StaticButtonType":
                    mdl.StaticTxt = r["StaticTxt"];
                    mdl.StaticButtonType = r["StaticButtonType"].ToInt32();
                    mdl.StaticButtonTheme = r["StaticButtonTheme"].ToInt32();
                    mdl.StaticButtonClick = r["StaticButtonClick"].ToInt32();
                    mdl.StaticButtonJumpUrl = r["StaticButtonJumpUrl"].ToString();
                    mdl.StaticButtonJumpWin = r["StaticButtonJumpWin"].ToBoolean();
                    mdl.StaticButtonJumpParam = r["StaticButtonJumpParam"].ToBoolean();
                    mdl.StaticButtonPic = r["StaticButtonPic"].ToString();
                    mdl.JumpList = r["JumpList"] == null ? null : r["JumpList"].ToJsonObj<List<ES_BIComponentJumpModel>>();
                    mdl.ChartFontColor = r["ChartFontColor"].ToString();
                    // Styles is a JSON string: it is deserialized, only background colour and font
                    // size are replaced, and it is serialized back so other style keys survive.
                    ES_BIComponentStyle style = mdl.Styles.ToJsonObj<ES_BIComponentStyle>();
                    style.BGColor = r["BGColor"].ToString();
                    style.FontSize = r["FontSize"].ToInt32();
                    mdl.Styles = style.ToJson();
                    break;
                case "FilterType":
                    mdl.FilterType = r["FilterType"].ToInt32();
                    // The filter table also becomes the component's TableId, so both ids hold the
                    // same value.
                    mdl.FilterTableId = mdl.TableId = r["FilterTableId"].ToInt32();
                    mdl.FilterTableFldIds = r["FilterTableFldIds"].ToString();
                    mdl.FillterMultiSelect = r["FillterMultiSelect"].ToBoolean();
                    // A missing ComponentTitle becomes an empty title rather than null.
                    mdl.Title = r["ComponentTitle"] ?? "";
                    mdl.DefaultVal = r["DefaultVal"].ToString();
                    mdl.FilterOrderByFlds = r["FilterOrderByFlds"].ToString();
                    break;
                case "TableId":
                    mdl.TableId = r["TableId"].ToInt32();
                    break;
                // The clock case updates the text, font colour and the same two style keys as the
                // button case, but none of the button settings.
                case "Clock":
                    mdl.StaticTxt = r["StaticTxt"];

                    mdl.ChartFontColor = r["ChartFontColor"].ToString();
                    ES_BIComponentStyle style1 = mdl.Styles.ToJsonObj<ES_BIComponentStyle>();
                    style1.BGColor = r["BGColor"].ToString();
                    style1.FontSize = r["FontSize"].ToInt32();
                    mdl.Styles = style1.ToJson();
                    break;
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { cid = ES_BIComponentBLL.Update(mdl) }));
        }

        // POST: api/Analysis/CloneComponent
        //组件克隆
        [HttpPost]
        public object CloneComponent()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            // The target board comes from objId and may differ from the board of the component
            // being cloned.
            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = r["CId"].ToInt32() });//被克隆的控件
            ES_BIDashBoardModel objMdl = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = r["objId"].ToInt32() });
            // Permission is checked on the target board only.
            if (objMdl.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            // col and row place the clone; they replace the col and row in the Margin JSON, and
            // other Margin values are kept.
            int x = r["col"].ToInt32();
            int y = r["row"].ToInt32();
            mdl.ObjId = objMdl.ObjId;
            // The clone starts outside any group.
            mdl.ParentCId = 0;
            MarginModel margin = mdl.Margin.ToJsonObj<MarginModel>();
            margin.col = x;
            margin.row = y;
            mdl.Margin = margin.ToJson();
            // CloneComponent returns the new CId, and writing it back makes the response describe
            // the copy rather than the source.
            mdl.CId = ES_BIComponentBLL.CloneComponent(mdl);
            return ConvertHelper.ToResMsg(new RetModel<object>(mdl));
        }

        // POST: api/Analysis/DelComponent
        [HttpPost]
        public object DelComponent()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            int cid = r["CId"].ToInt32();
            if (cid < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });

            if (ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = mdl.ObjId }).CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            // Grouped components share a ParentCId. When this one is grouped, every component with
            // that ParentCId is deleted, which includes this one, so the whole combined result
            // goes at once; otherwise only this component is deleted. The response echoes the
            // requested cid either way.
            if (mdl.ParentCId > 0)// 删除该分析结果，子分析结果
            {
                List<ES_BIComponentModel> childMdl = ES_BIComponentBLL.GetList(new ES_BIComponentModel { ParentCId = mdl.ParentCId },false);
                if (childMdl != null && childMdl.Count > 0)
                {
                    foreach (ES_BIComponentModel item in childMdl)
                    {
                        ES_BIComponentBLL.Delete(item.CId);
                    }
                }
            }
            else
            {
                ES_BIComponentBLL.Delete(cid);
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { cid }));
        }

        // POST: api/Analysis/MixComponent
        // 多个分析结果组合
        [HttpPost]
        public object MixComponent()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            int cid = r["CId"].ToInt32();
            if (cid < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = mdl.ObjId }).CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            int type = r["type"].ToInt32();
            int selCId = r["selCId"].ToInt32();
            // Type 1 groups mdl with the selected component: both end up with ParentCId equal to
            // selCId, so a lookup by ParentCId selCId returns the two together.
            if (type == 1)//合并
            {
                ES_BIComponentModel selCompnentMdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = selCId });//更改子节点
                if (selCompnentMdl != null)
                {
                    selCompnentMdl.ParentCId = selCId; //父节点查询时需要单独的图表控件
                    ES_BIComponentBLL.Update(selCompnentMdl);
                }
                mdl.ParentCId = selCId;
                ES_BIComponentBLL.Update(mdl);
            }
            else
            {
                // Any other type dissolves the group: every component sharing mdl's ParentCId is
                // reset to ParentCId 0 one by one.
                List<ES_BIComponentModel> lst = ES_BIComponentBLL.GetList(new ES_BIComponentModel { ParentCId = mdl.ParentCId },false);
                if (lst != null && lst.Count > 0)
                {
                    foreach (ES_BIComponentModel item in lst)
                    {
                        item.ParentCId = 0;
                        ES_BIComponentBLL.Update(item);
                    }
                }
            }

            return ConvertHelper.ToResMsg(true);
        }

        // POST: api/Analysis/SaveComponentNumFMT
        // 更改显示样式
        [HttpPost]
        public object SaveComponentNumFMT()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            // afld is the full analyse-field model posted as JSON. That posted model is what gets
            // saved, not a reloaded copy.
            ES_BIAnalyseFldModel fldMdl = r["afld"].ToJsonObj<ES_BIAnalyseFldModel>();
            if (fldMdl != null)
            {
                // Ownership is resolved from the stored field, not the posted one: stored field,
                // then its component, then that component's board.
                ES_BIComponentModel cmpMdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = ES_BIAnalyseFldBLL.Get(new ES_BIAnalyseFldModel { AFId = fldMdl.AFId }).CId });
                if (ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = cmpMdl.ObjId }).CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
                }
                //date类型的字段，年月日格式赋值
                if (fldMdl.FormatType == 4)
                {
                    fldMdl.DateGroupType = 7;//年月日
                }
                else if (fldMdl.BITableField != null && fldMdl.BITableField.DataField.BaseType == 3 && fldMdl.DateGroupType == 7)
                {
                    fldMdl.DateGroupType = 1;
                }

                ES_BIAnalyseFldBLL.Update(fldMdl);
            }

            return ConvertHelper.ToResMsg(true);
        }

        // POST: api/Analysis/SaveComponentFldStyle
        // 更改字段样式
        [HttpPost]
        public object SaveComponentFldStyle()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            ES_BIAnalyseFldModel fldMdl = r["afld"].ToJsonObj<ES_BIAnalyseFldModel>();
            if (fldMdl != null)
            {
                ES_BIComponentModel cmpMdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = ES_BIAnalyseFldBLL.Get(new ES_BIAnalyseFldModel { AFId = fldMdl.AFId }).CId });
                if (ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = cmpMdl.ObjId }).CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
                }
                string textAlign = r["textAlign"].ToString();
                // Only the two alignment keys change in the posted field's style JSON, and the
                // result is saved through UpdateStyles rather than a full Update.
                ES_AnalyseFldStyle style = fldMdl.GetStylesJson();
                style.TextAlign = textAlign;
                style.VerticalAlign = r["verticalAlign"].ToString();
                fldMdl.Styles = style.ToJson();
                ES_BIAnalyseFldBLL.UpdateStyles(fldMdl);
            }

            return ConvertHelper.ToResMsg(true);
        }

        #endregion

        #region 选择器筛选
        //GET: api/Analysis/LoadFldList
        // 字段列表
        [HttpGet]
        public object LoadFldList()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            int tableId = r["tableId"].ToInt32();
            // Field lists are returned only when AclOfAnalysis grants the caller analysis rights
            // on the table; otherwise err121 is returned.
            if (ES_DtDesignAclBLL.AclOfAnalysis(tableId, BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetModel<object>(new { fldList = ES_BITableFieldBLL.GetList(new ES_BITableFieldModel { TableId = tableId }) }));
            }

            return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err121, ErrCode.err121.GetDescription()));
        }

        //POST: api/Analysis/LoadFilterData
        //列表选择器
        [HttpPost]
        public object LoadFilterData()
        {
            _Request r = GetRequest();
            // A UserModel marked IsShare passes without a positive UID, so shared viewers can also
            // load selector values.
            if (BaseInfo.UserModel == null || (!BaseInfo.UserModel.IsShare && BaseInfo.UID < 1))
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            int cid = r["cid"].ToInt32();
            if (cid < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            int tableId = r["tableId"].ToInt32();
            // A positive tableId in the request overrides the component's stored FilterTableId.
            ES_BITableModel tableMdl = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId > 0 ? tableId : mdl.FilterTableId });
            if (tableMdl == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, "BI Table(ID:" + mdl.FilterTableId + ")" + LangHelper.GetString("R65566")));
            }

            // FilterTableFldIds is a comma list of TableFldIds. Matching fields become the output
            // columns in the table's FieldList order, with Rename preferred over the source field
            // name.
            string[] fldIds = r["FilterTableFldIds"].ToString().Split(',');
            if (fldIds.Length == 0)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65505")));
            }

            List<string> fldNames = new List<string>();
            string orderbyTxt = "";

            // FilterOrderByFlds entries take the form id:dir, where dir "1" means descending.
            // Example: "12:1,15:0" with field 12 renamed Amount and field 15 named Region gives
            // the sort "Amount desc,Region". Entries are applied in FieldList order, not in the
            // order posted.
            string[] orderbyFlds = r["FilterOrderByFlds"].ToString().Split(',');

            foreach (ES_BITableFieldModel item in tableMdl.FieldList)
            {
                if (fldIds.Contains(item.TableFldId.ToString()) && item.DataField != null)
                {
                    fldNames.Add(!string.IsNullOrWhiteSpace(item.Rename) ? item.Rename : item.DataField.FldName);
                }

                //检查orderby
                foreach (string s in orderbyFlds)
                {
                    if (s.Split(':')[0] == item.TableFldId.ToString())
                    {
                        Pubfunc.f_appItemToList((!string.IsNullOrWhiteSpace(item.Rename) ? item.Rename : item.DataField.FldName) + (s.Split(':')[1] == "1" ? " desc" : ""), ref orderbyTxt, ",", false);
                    }
                }
            }

            string errmsg = "";
            // The whole table is loaded through GetTable for the caller's user model before
            // sorting and column selection.
            DataTable dt = ES_BITableBLL.GetTable(tableMdl, BaseInfo.UserModel, ref errmsg);

            // The sort is set on the view before ToTable, and ToTable(true, ...) keeps only
            // distinct rows over the chosen columns, so each distinct combination appears once in
            // sorted order.
            dt.DefaultView.Sort = orderbyTxt;
            dt = dt.DefaultView.ToTable(true, fldNames.ToArray());
            List<object> lst = new List<object>();
            // Only the first column feeds the list; DateTime values are formatted as yyyy-MM-dd.
            bool isDt = (dt.Columns[0].DataType == typeof(DateTime));
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Blank values are skipped. cid is the 1-based row position in the distinct table,
                // so ids have gaps where blanks were dropped.
                string txt = dt.Rows[i][0].ToString(isDt ? "{0:yyyy-MM-dd}" : ""); // 第一列为筛选列
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    lst.Add(new
                    {
                        cid = i + 1,
                        lid = 0,
                        name = txt,
                        leaf = true,
                        lock_ = false,
                        iconCls = "",
                        expanded = false
                    });
                }
            }

            // orderByFlds returns the chosen field names joined with '-'.
            return ConvertHelper.ToResMsg(new RetModel<object>(new { lst, orderByFlds = string.Join("-", fldNames) }));
        }

        //POST: api/Analysis/LoadFilterTreeData
        // 树形选择器
        [HttpPost]
        [HttpGet]
        public object LoadFilterTreeData()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            int tableId = r["tableId"].ToInt32();
            // selVals holds the value already chosen at each level, comma separated. Trailing
            // commas are trimmed, and an empty string yields one empty entry, meaning nothing is
            // chosen yet.
            string[] vals = r["selVals"].ToString().TrimEnd(',').Split(',');
            if (BaseInfo.UserModel == null || (!BaseInfo.UserModel.IsShare && BaseInfo.UID < 1))
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            if (cid < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            ES_BITableModel tableMdl = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId > 0 ? tableId : mdl.FilterTableId });
            if (tableMdl == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, "BI Table(ID:" + mdl.FilterTableId + ")" + LangHelper.GetString("R65566")));
            }

            // Field ids come from the request, or from the component's FilterTableFldIds when
            // absent; no ids or a single 0 are refused. Here names follow the order of the ids,
            // and that order defines the tree levels.
            int[] fldIds = (r["FilterTableFldIds"] ?? mdl.FilterTableFldIds).ToInt32Array(',');
            if (fldIds.Length == 0 || (fldIds.Length == 1 && fldIds[0] == 0))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65505")));
            }

            List<string> fldNames = new List<string>();
            string orderbyTxt = "";
            string[] orderbyFlds = r["FilterOrderByFlds"].ToString().Split(',');

            foreach (int fid in fldIds)
            {
                var fld = tableMdl.FieldList.FirstOrDefault(o => o.TableFldId == fid);
                if (fld != null)
                {
                    // GetFldName supplies the column name used both for filtering and for sorting.
                    fldNames.Add(ES_BITableBLL.GetFldName(fld, false));
                }

                foreach (string s in orderbyFlds)
                {
                    if (s.Split(':')[0] == fld.TableFldId.ToString())
                    {
                        Pubfunc.f_appItemToList(ES_BITableBLL.GetFldName(fld, false) + (s.Split(':')[1] == "1" ? " desc" : ""), ref orderbyTxt, ",", false);
                    }
                }
            }

            string errmsg = "";
            DataTable dt = ES_BITableBLL.GetTable(tableMdl, BaseInfo.UserModel, ref errmsg);
            dt.DefaultView.Sort = orderbyTxt;
            DataView dv = dt.DefaultView;
            // Each non-blank chosen value filters the view on the field at the same position, with
            // single quotes doubled for DataView expression syntax. Example: fields [Province,
            // City, District] and selVals "North," give the RowFilter Province='North'.
            for (int i = 0; i < vals.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(vals[i]))
                {
                    string fldName = fldNames[i];
                    if (string.IsNullOrWhiteSpace(dv.RowFilter))
                    {
                        dv.RowFilter = fldName + "='" + vals[i].Replace("'", "''") + "'";
                    }
                    else
                    {
                        dv.RowFilter += " AND " + fldName + "='" + vals[i].Replace("'", "''") + "'";
                    }
                }
            }

            // The number of chosen values is the index of the next level. Continuing the example,
            // one value gives index 1, so distinct City values are listed and hasChild is true
            // because 1 < 2; with two values District is listed and hasChild is false.
            int currentValIndex = vals.Count(o => !o.IsNullOrWhiteSpace());// 当前有值的index
            dt = dv.ToTable(true, fldNames[currentValIndex]);

            List<object> lst = new List<object>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                bool isDt = (dt.Columns[0].DataType == typeof(DateTime));
                string txt = dt.Rows[i][0].ToString(isDt ? "{0:yyyy-MM-dd}" : ""); // 第一列为筛选列
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    // Each node's cid and name are its own text, and lid is the last entry of
                    // selVals, the value one level up when values are filled in order.
                    lst.Add(new
                    {
                        cid = txt,
                        lid = vals.Last(),
                        name = txt,
                        leaf = true,
                        lock_ = false,
                        iconCls = "",
                        expanded = false,
                        hasChild = currentValIndex < fldNames.Count - 1
                    });
                }
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { lst, orderByFlds = string.Join("-", fldNames) }));
        }

        //POST: api/Analysis/UpdateAnalysisFilter
        // 表达式保存
        [HttpPost]
        public object UpdateAnalysisFilter()
        {
            _Request r = GetRequest();
            int cid = r["CId"].ToInt32();
            if (cid < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            var mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (mdl == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65434") + LangHelper.GetString("R65566")));
            }

            // A filter can be saved only for a component that already has SQL text.
            if (string.IsNullOrWhiteSpace(mdl.SQLTxt))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65567")));
            }

            ES_BIAnalyseFilterModel filterMdl = r["BIAnalyseFilter"].ToJsonObj<ES_BIAnalyseFilterModel>();
            //表名替换TableName.TableFldName
            var nodeList = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel { TableId = mdl.TableId });
            // The prefixes to rewrite come from the node tables linked to the component's table,
            // or from the table itself when it has no nodes.
            List<int> lstTable = new List<int>();
            if (nodeList != null && nodeList.Count > 0)
            {
                lstTable = nodeList.Select(o => o.NodeTableId).ToList();
            }
            else
            {
                lstTable.Add(mdl.TableId);
            }

            foreach (int tableId in lstTable)
            {
                var tabelMdl = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
                if (tabelMdl != null)
                {
                    // Each TableName. prefix in the rule becomes the alias t. Example: with table
                    // Orders, "Orders.Amount > 10" becomes "t.Amount > 10".
                    filterMdl.RuleSpec = filterMdl.RuleSpec.Replace(tabelMdl.TableName + ".", "t.");
                }
            }

            mdl.AnalyseFilter = filterMdl;
            // The rewritten filter is attached to the component and saved together with the
            // caller's user model.
            return ConvertHelper.ToResMsg(ES_BIAnalyseFilterBLL.Update(mdl, BaseInfo.UserModel));
        }

        // POST: api/Analysis/ComponentFList
        //返回选择器数据
        [HttpPost]
        public object ComponentFList()
        {
            int objId = GetRequest()["objId"].ToInt32();
            if (objId < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65274") + ",Id:" + objId.ToString()));
            }

            // Only components with Type 2 are returned.
            var list = ES_BIComponentBLL.GetList(new ES_BIComponentModel { ObjId = objId, Type = 2 }, false);//静态页可能只有条件选择器

            return ConvertHelper.ToResMsg(new RetModel<object>(new { list }));
        }
        #endregion

        #region 图片文件上传
        //POST: api/Analysis/UploadFile
        //上传图片文件
        [HttpPost]
        public object UploadFile()
        {
            _Request r = GetRequest();
            int cid = r["CId"].ToInt32();
            string fldName = r["fldName"].ToString(); // 被更改的字段名称 
            if (cid < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (mdl == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65434") + LangHelper.GetString("R65566")));
            }

            if (r.Files.Count > 0)
            {
                string[] sKeys = r.Files.GetNames();
                // At most one file key containing "uploadPic" may be sent per request.
                if (sKeys.Count(o => o.Contains("uploadPic")) > 1)
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65568")));
                }

                foreach (string sKey in sKeys)
                {
                    // Files are handled one by one. The first result whose status is not 100 is
                    // returned at once and later files are skipped, while files already handled
                    // stay uploaded.
                    var res = ES_BIComponentBLL.UploadFile(r.Files[sKey], sKey, mdl, BaseInfo.UserModel, false);
                    if (res.status != 100)
                    {
                        return ConvertHelper.ToResMsg(res);
                    }

                    // For StaticType 2 and 4 the component is saved after each upload, persisting
                    // mdl as UploadFile left it.
                    if (mdl.StaticType == 2 || mdl.StaticType == 4)
                    {
                        ES_BIComponentBLL.Update(mdl);
                    }
                }
            }

            // img is filled only for StaticType 2 and btnImg only for StaticType 4; otherwise each
            // is empty.
            return ConvertHelper.ToResMsg(new RetModel<object>(new { img = mdl.StaticType == 2 ? mdl.StaticPic : "", btnImg = mdl.StaticType == 4 ? mdl.StaticButtonPic : "" }));
        }
        #endregion

        #region Drill
        //POST: api/Analysis/DelDrill
        // 删除自动钻取
        [HttpPost]
        public object DelDrill()
        {
            _Request r = GetRequest();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            int drillId = r["drillId"].ToInt32();
            // Drill ids below 1 are refused before any delete is attempted.
            if (drillId < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            ES_BIAnalyseDrillBLL.Delete(drillId);
            return ConvertHelper.ToResMsg(true);
        }

        //POST: api/Analysis/BindDrill
        // 绑定自动钻取
        [HttpPost]
        public object BindDrill()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            ES_BIAnalyseDrillModel drill = r["drill"].ToJsonObj<ES_BIAnalyseDrillModel>();
            if (cid < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            // DrillId 0 marks a new drill, stored with Auto false and StdId 0. For an existing
            // drill, the caller's cached drill data for this component is dropped after the update
            // before the bound fields are revisited.
            if (drill.DrillId == 0)
            {
                drill.Auto = false;
                drill.StdId = 0;
                ES_BIAnalyseDrillBLL.Add(drill);
            }
            else // 修改
            {
                ES_BIAnalyseDrillBLL.Update(drill);
                ES_BIComponentBLL.RemoveCacheDrillData(BaseInfo.UID, cid);
                // Only analyse fields of this component bound to this drill are revisited.
                IEnumerable<ES_BIAnalyseFldModel> lst = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid }).AnalyseFldList.Where(o => o.DrillId == drill.DrillId);
                bool changeDrill = false; //标识钻取列码/钻取列名/层级列路径对应的表字段是否更改，如果更改需要重新生成表达式
                if (lst != null)
                {
                    foreach (ES_BIAnalyseFldModel item in lst)
                    {
                        // drill.Type picks the drill column the bound fields must point to: 1 the
                        // level-1 field, 2 the code display field, 3 the key display field. Other
                        // types change nothing.
                        switch (drill.Type)
                        {
                            case 1: // 鉴于当前层级，不做split判断了
                                    if (item.TableFldId != drill.Level1TableFldId)
                                    {
                                        item.TableFldId = drill.Level1TableFldId;
                                        ES_BIAnalyseFldBLL.Update(item);
                                        changeDrill = true;
                                    }
                                    break;
                            case 2: if (item.TableFldId != drill.CodeShowTableFldId)
                                    {
                                        item.TableFldId = drill.CodeShowTableFldId;
                                        ES_BIAnalyseFldBLL.Update(item);
                                        changeDrill = true;
                                    }
                                    break;
                            case 3: if (item.TableFldId != drill.KeyShowTableFldId)
                                    {
                                        item.TableFldId = drill.KeyShowTableFldId;
                                        ES_BIAnalyseFldBLL.Update(item);
                                        changeDrill = true;
                                    }
                                    break;
                        }
                    }
                }

                // SQL is regenerated only when at least one field was retargeted, using a freshly
                // loaded component so the updated fields are included.
                if (changeDrill)
                {
                    ES_BIComponentBLL.GenSQLTxt(ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid }));
                }
            }

            return ConvertHelper.ToResMsg(true);
        }

        /// <summary>
        /// Returns drill tree nodes for a component. Type 1 lists distinct values of the next level
        /// across several fields, as LoadFilterTreeData does; type 2 builds a code hierarchy from
        /// fixed-length code segments; type 3 reads key, parent and name columns directly. Any
        /// other type, or too few inputs, gives an empty list.
        /// </summary>
        public object LoadDrillTreeData()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            int drillType = r["type"].ToInt32();
            string[] vals = r["selVals"].ToString().TrimEnd(',').Split(',');
            if (BaseInfo.UserModel == null || (!BaseInfo.UserModel.IsShare && BaseInfo.UID < 1))
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            if (cid < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            // The table here is the component's TableId, not its filter table.
            ES_BITableModel tableMdl = ES_BITableBLL.Get(new ES_BITableModel { TableId = mdl.TableId });
            if (tableMdl == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, "BI Table(ID:" + mdl.FilterTableId + ")" + LangHelper.GetString("R65566")));
            }

            // A missing FilterTableFldIds becomes an empty id list, which every type treats as
            // nothing to show.
            int[] fldIds = (r["FilterTableFldIds"] ?? "").ToString().ToInt32Array(',');
            if (drillType == 1)
            {
                if (fldIds.Length == 0 || (fldIds.Length == 1 && fldIds[0] == 0))
                {
                    return ConvertHelper.ToResMsg(new RetModel<object>(new { lst = new List<object>() }));
                }

                List<string> fldNames = new List<string>();
                foreach (int fid in fldIds)
                {
                    ES_BITableFieldModel fld = tableMdl.FieldList.FirstOrDefault(o => o.TableFldId == fid);
                    if (fld != null)
                    {
                        fldNames.Add(ES_BITableBLL.GetFldName(fld, false));
                    }
                }

                string errmsg = "";
                DataTable dt = ES_BITableBLL.GetTable(tableMdl, BaseInfo.UserModel, ref errmsg);
                DataView dv = dt.DefaultView;
                for (int i = 0; i < vals.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(vals[i]))
                    {
                        string fldName = fldNames[i];
                        if (string.IsNullOrWhiteSpace(dv.RowFilter))
                        {
                            // Field names are wrapped in brackets so names with spaces or special
                            // characters parse in the DataView filter expression.
                            dv.RowFilter = "[" + fldName + "]='" + vals[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            dv.RowFilter += " AND [" + fldName + "]='" + vals[i].Replace("'", "''") + "'";
                        }
                    }
                }

                int currentValIndex = vals.Count(o => !o.IsNullOrWhiteSpace());// 当前有值的index
                dt = dv.ToTable(true, new string[] { fldNames[currentValIndex] });

                List<object> lst = new List<object>();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Unlike the filter tree, values are not date formatted here.
                    string txt = dt.Rows[i][0].ToString(); // 第一列为筛选列
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        lst.Add(new
                        {
                            cid = txt,
                            lid = vals.Last(),
                            name = txt,
                            leaf = true,
                            lock_ = false,
                            iconCls = "",
                            expanded = false,
                            hasChild = currentValIndex < fldNames.Count - 1 // 是否需要点击查询下一级字段 
                        });
                    }
                }

                return ConvertHelper.ToResMsg(new RetModel<object>(new { lst, orderByFlds = string.Join("-", fldNames) }));
            }
            else if (drillType == 2)
            {
                // CodeRange lists the segment lengths of the code column. The first field holds
                // the code and the second its display name, so at least two fields are needed.
                int[] codeRange = (r["CodeRange"] ?? "").ToString().ToIntArray(',');
                if (codeRange.Length == 0 || (codeRange.Length == 1 && codeRange[0] == 0 || fldIds.Length < 2))
                {
                    return ConvertHelper.ToResMsg(new RetModel<object>(new { lst = new List<object>() }));
                }

                List<string> fldNames = new List<string>();
                foreach (int fid in fldIds)
                {
                    ES_BITableFieldModel fld = tableMdl.FieldList.FirstOrDefault(o => o.TableFldId == fid);
                    if (fld != null)
                    {
                        fldNames.Add(ES_BITableBLL.GetFldName(fld, false));
                    }
                }

                string errmsg = "";
                DataTable dt = ES_BITableBLL.GetTable(tableMdl, BaseInfo.UserModel, ref errmsg);
                List<object> lst = new List<object>();
                int labelSum = codeRange.Sum();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string txt = dt.Rows[i][fldNames[0]].ToString();
                    int obtainLen = 0;
                    // obtainLen grows by whole segments while the code is still longer than the
                    // prefix so far, stopping at the length of the parent code. Example with
                    // CodeRange [2,2,2]: code "1101" gives 2 and parent "11"; code "110101" gives
                    // 4 and parent "1101"; code "11" gives 0, a top-level node.
                    foreach (int val in codeRange)
                    {
                        if (txt.Length <= val + obtainLen)
                        {
                            break;
                        }

                        obtainLen = val + obtainLen;
                    }

                    // A code longer than all segments together, such as seven characters with
                    // [2,2,2], ends with obtainLen 6, equal to labelSum, and is skipped.
                    if (labelSum > obtainLen)
                    {
                        lst.Add(new
                        {
                            cid = txt, // 主键
                            lid = txt.SafeSubString(0, obtainLen),
                            name = dt.Rows[i][fldNames[1]].ToString(),
                            leaf = false,
                            lock_ = false,
                            iconCls = ""
                        });
                    }
                }

                return ConvertHelper.ToResMsg(new RetModel<object>(new { lst }));
            }
            else if (drillType == 3)// 子节点层级列
            {
                // Needs three fields in order: node key, parent key and display name.
                if (fldIds.Length < 3)
                {
                    return ConvertHelper.ToResMsg(new RetModel<object>(new { lst = new List<object>() }));
                }

                List<string> fldNames = new List<string>();
                foreach (int fid in fldIds)
                {
                    ES_BITableFieldModel fld = tableMdl.FieldList.FirstOrDefault(o => o.TableFldId == fid);
                    if (fld != null)
                    {
                        fldNames.Add(ES_BITableBLL.GetFldName(fld, false));
                    }
                }

                string errmsg = "";
                DataTable dt = ES_BITableBLL.GetTable(tableMdl, BaseInfo.UserModel, ref errmsg);
                List<object> lst = new List<object>();
                // Every row becomes a node, with no filter, distinct step or date formatting.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    lst.Add(new
                    {
                        cid = dt.Rows[i][fldNames[0]].ToString(),// 主键
                        lid = dt.Rows[i][fldNames[1]].ToString(),
                        name = dt.Rows[i][fldNames[2]].ToString(),
                        leaf = false,
                        lock_ = false,
                        iconCls = ""
                    });
                }

                return ConvertHelper.ToResMsg(new RetModel<object>(new { lst }));
            }
            return ConvertHelper.ToResMsg(new RetModel<object>(new { lst = new List<object>() }));
        }
        #endregion

        #region 共享管理-依附看板
        //POST: api/Analysis/BoardAddRole
        //看板引用角色
        [HttpPost]
        public object BoardAddRole()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            List<ES_RoleModel> roleList = r["selectRole"].ToJsonObj<List<ES_RoleModel>>();
            if (objId < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            var dashBoard = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = objId });
            if (dashBoard == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65274")));
            }

            if (dashBoard.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            if (roleList != null && roleList.Count > 0)
            {
                // AuthBy 0 rows are role grants. A role that already has one on this board is
                // skipped, so repeated calls add no duplicates; new grants record the caller as
                // UserId with R and Export set to 1.
                List<ES_AclModel> lst = ES_AclBLL.GetList(new ES_AclModel { ObjId = objId }, false);
                foreach (ES_RoleModel role in roleList)
                {
                    if (lst.FirstOrDefault(o => o.AuthBy == 0 && o.RoleId == role.RoleId) == null)
                    {
                        ES_AclBLL.Add(new ES_AclModel { ObjId = objId, AuthBy = 0, UserId = BaseInfo.UID, RoleId = role.RoleId, DeptIds = "", R = 1, Export = 1 });
                    }
                }
            }

            return ConvertHelper.ToResMsg(true);
        }

        //POST: api/Analysis/BoardDelAcl
        //删除授权记录
        [HttpPost]
        public object BoardDelAcl()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            int authId = r["authId"].ToInt32();
            if (authId < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            var dashBoard = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = objId });
            if (dashBoard == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65274")));
            }

            if (dashBoard.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            // authId must be among the ACL rows of this board; otherwise the request is refused.
            if (ES_AclBLL.GetList(new ES_AclModel { ObjId = objId }, false).FirstOrDefault(o => o.AuthId == authId) == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            // Department links of the grant are deleted before the grant itself.
            ES_AclDeptBLL.Delete(authId);
            ES_AclBLL.Delete(authId);

            return ConvertHelper.ToResMsg(true);
        }

        //POST: api/Analysis/BoardBindDept
        //绑定部门
        [HttpPost]
        public object BoardBindDept()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            int authId = r["authId"].ToInt32();
            string treeVal = r["treeVal"].ToString();
            if (authId < 1)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65565")));
            }

            var dashBoard = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = objId });
            if (dashBoard == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65274")));
            }

            if (dashBoard.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            if (ES_AclBLL.GetList(new ES_AclModel { ObjId = objId }, false).FirstOrDefault(o => o.AuthId == authId) == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            // A blank treeVal changes nothing. "0" clears the department scope and its links. Any
            // other value is a comma list of department ids that replaces the existing links and
            // sets DeptScope 1.
            if (!string.IsNullOrWhiteSpace(treeVal))
            {
                if (treeVal == "0")
                {
                    ES_AclBLL.Update(new ES_AclModel { AuthId = authId, DeptIds = "", DeptScope = 0 });
                    ES_AclDeptBLL.Delete(authId);
                }
                else
                {
                    ES_AclBLL.Update(new ES_AclModel { AuthId = authId, DeptIds = treeVal, DeptScope = 1 });
                    ES_AclDeptBLL.Delete(authId);
                    foreach (int deptId in treeVal.ToInt32Array(','))
                    {
                        ES_AclDeptBLL.Add(new ES_AclDeptModel { AuthId = authId, ObjId = objId, DeptId = deptId });
                    }
                }
            }

            return ConvertHelper.ToResMsg(true);
        }

        //POST: api/Analysis/BoardUserList
        //选择看板可见用户
        [HttpPost]
        public object BoardUserList()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            int deptId = r["deptId"].ToInt32();
            // deptId 0 is accepted; only negative ids are refused.
            if (deptId < 0)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65569")));
            }

            var dashBoard = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = objId });
            if (dashBoard == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65274")));
            }

            if (dashBoard.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { lst = ES_UserBLL.GetUserListByDeptId(deptId) }));
        }

        //POST: api/Analysis/BoardRoleList
        //选择看板可见角色
        [HttpPost]
        public object BoardRoleList()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            int classId = r["classId"].ToInt32();

            var dashBoard = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = objId });
            if (dashBoard == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65274")));
            }

            if (dashBoard.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { lst = ES_RoleBLL.GetList(new ES_RoleModel { ClassId = classId }) }));
        }

        //POST: api/Analysis/BoardUserAcl
        //授权用户被看板授权
        [HttpPost]
        public object BoardUserAcl()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            List<ES_UserModel> userList = r["selectUser"].ToJsonObj<List<ES_UserModel>>();

            var dashBoard = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = objId });
            if (dashBoard == null)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65274")));
            }

            if (dashBoard.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
            }

            if (userList != null && userList.Count > 0)
            {
                foreach (ES_UserModel user in userList)
                {
                    // AuthBy 1 marks a per-user grant with R set to 1. The same model serves as
                    // the lookup filter, and a grant is added only when that lookup finds nothing.
                    var mdl = new ES_AclModel { ObjId = objId, AuthBy = 1, UserId = user.UserId, R = 1 };
                    var acl = ES_AclBLL.GetList(mdl, false).FirstOrDefault();
                    if (acl == null)
                    {
                        ES_AclBLL.Add(mdl);
                    }
                }
            }

            return ConvertHelper.ToResMsg(true);
        }

        #endregion

        #region GeoName Match

        /// <summary>
        /// Shared static map used by GetGeoList: when geoTypeSel is 2, a GeoId found among the keys
        /// is replaced by its value before children are listed.
        /// </summary>
        public static Dictionary<int, int> GeoTrans = new Dictionary<int, int>
        {
            { 110000, 110100 }, //北京
            { 120000, 120100 }, //天津
            { 310000, 310100 }, //上海
            { 500000, 500100 }, //重庆
        };

        //POST: api/Analysis/GetGeoList
        // GeoId列表
        [HttpPost]
        public object GetGeoList()
        {
            _Request r = GetRequest();
            int geoId = r["GeoId"].ToInt32();
            if (geoId < 0)
            {
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, "GeoId " + LangHelper.GetString("R65569")));
            }

            int geoType = r["geoTypeSel"].ToInt32();
            if (geoType == 2 && GeoTrans.ContainsKey(geoId))// 编辑时转换成市级
            {
                geoId = GeoTrans[geoId];
            }

            // The geo list is limited to ids below 1000000 and sorted ascending; provinceLst holds
            // the GeoType 1 and 2 entries used to build parent names.
            List<ES_BIGeoModel> lst = ES_BIGeoBLL.GetList(null).Where(o => o.GeoId < 1000000).OrderBy(o => o.GeoId).ToList();//剔除直辖市底下的区县

            var provinceLst = lst.Where(o => o.GeoType > 0 && o.GeoType < 3).ToList();
            // Results are the direct children of geoId; for geoId 0 with geoType 0 they are
            // further limited to ids below 1000.
            IEnumerable<ES_BIGeoModel> rtnLst = lst.Where(o => o.ParentGeoId == geoId);
            if (geoId == 0 && geoType == 0)// 展开省
            {
                rtnLst = rtnLst.Where(o => o.GeoId < 1000).ToList();
            }

            // rtnLst may still be a deferred query over lst. Because lst is a materialized list,
            // names set here stay on the same objects when the response enumerates the query
            // again.
            foreach (ES_BIGeoModel geo in rtnLst)
            {
                geo.ParentGeoName = "";
                // ParentGeoName collects up to two ancestors found in provinceLst, nearest first.
                // Example: a geo whose parent P has parent Q gives "(P-Q)"; with only P found it
                // is "(P)"; with none it stays empty.
                if (geo.GeoId > 100000 && geo.ParentGeoId > 0)// 如果是市及以下级别
                {
                    var tmpGeo = provinceLst.FirstOrDefault(o => o.GeoId == geo.ParentGeoId);// 上一级

                    if (tmpGeo != null)
                    {
                        geo.ParentGeoName += tmpGeo.GeoName + "-";
                        tmpGeo = provinceLst.FirstOrDefault(o => o.GeoId == tmpGeo.ParentGeoId);// 上上一级，此处没写递归
                        if (tmpGeo != null)
                        {
                            geo.ParentGeoName += tmpGeo.GeoName + "-";
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(geo.ParentGeoName))
                {
                    geo.ParentGeoName = "(" + geo.ParentGeoName.TrimEnd('-') + ")";
                }
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { lst = rtnLst }));
        }

        //POST: api/Analysis/BindMapMatch
        //绑定自定义地理名称对应GeoId
        [HttpPost]
        public object BindMapMatch()
        {
            _Request r = GetRequest();
            int tfldId = r["tfldId"].ToInt32();
            List<ES_BITableGeoMatchModel> geoMatch = r["GeoMatch"].ToJsonObj<List<ES_BITableGeoMatchModel>>();
            if (geoMatch != null && geoMatch.Count > 0)
            {
                // Stored matches for tfldId are compared by UserGeoName. An unknown name is added
                // when its GeoId is positive, a known name with GeoId -1 is deleted, and any other
                // known name is updated. Example: an unknown name with GeoId 0 is ignored.
                List<ES_BITableGeoMatchModel> lst = ES_BITableGeoMatchBLL.GetList(new ES_BITableGeoMatchModel { TableFldId = tfldId });
                if (lst == null || geoMatch == null)
                {
                    return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65570")));
                }

                foreach (ES_BITableGeoMatchModel match in geoMatch)
                {
                    if (lst.FirstOrDefault(o => o.UserGeoName == match.UserGeoName) == null) // 没有直接新增
                    {
                        if (match.GeoId > 0)
                        {
                            ES_BITableGeoMatchBLL.Add(match);
                        }
                    }
                    else if (match.GeoId == -1)
                    {
                        ES_BITableGeoMatchBLL.Delete(match);
                    }
                    else
                    {
                        ES_BITableGeoMatchBLL.Update(match);
                    }
                }
            }

            return ConvertHelper.ToResMsg(true);
        }
        #endregion

        #region Linkage

        //POST: api/Analysis/LinkageAuto/{objId}
        //绑定自动联动
        [HttpPost]
        public object LinkageAuto()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            int srcCId = r["srcCId"].ToInt32();
            int desCId = r["desCId"].ToInt32();
            bool isAuto = r["auto"].ToBoolean();
            // A link is keyed by source and target component. An existing pair only has its Auto
            // flag updated; otherwise a new pair is added. The response lists every link of the
            // board.
            List<ES_BILinkageModel> lst = ES_BILinkageBLL.GetList(new ES_BILinkageModel { CId = srcCId });
            if (lst == null || lst.Count() == 0) // 没有直接新增
            {
                ES_BILinkageBLL.Add(new ES_BILinkageModel { CId = srcCId, DesCId = desCId, Auto = isAuto });
            }
            else
            {
                var dto = lst.FirstOrDefault(o => o.CId == srcCId && o.DesCId == desCId);
                if (dto == null)
                {
                    ES_BILinkageBLL.Add(new ES_BILinkageModel { CId = srcCId, DesCId = desCId, Auto = isAuto });
                }
                else
                {
                    dto.Auto = isAuto;
                    ES_BILinkageBLL.Update(dto);
                }
            }

            return ConvertHelper.ToResMsg(new RetModel<object>(new { link = ES_BILinkageBLL.GetListByObjId(objId) }));
        }

        //POST: api/Analysis/LinkAgeManualSave
        // 绑定手动联动
        [HttpPost]
        public object LinkAgeManualSave()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            int srcCId = r["srcCId"].ToInt32();
            int desCId = r["desCId"].ToInt32();
            List<ES_BILinkAgeManualModel> lstManual = r["linkAgeManualList"].ToJsonObj<List<ES_BILinkAgeManualModel>>();
            List<ES_BILinkAgeManualModel> old = ES_BILinkAgeManualBLL.GetList(new ES_BILinkAgeManualModel { CId = srcCId, DesCId = desCId });
            //判断是否有删除的
            if (old != null)
            {
                // Stored manual rules for this source and target that are missing from the posted
                // list are deleted, their field rows first.
                foreach (int manualId in old.Select(o => o.ManualId))
                {
                    if (!lstManual.Contains(o => o.ManualId == manualId))
                    {
                        ES_BILinkAgeManualFldBLL.Delete(manualId);
                        ES_BILinkAgeManualBLL.Delete(manualId);
                    }
                }
            }
            // Each posted rule is updated when it has a ManualId, otherwise inserted and given the
            // new id. Its field rows are then replaced wholesale, so the posted FldList is the
            // complete set.
            foreach (ES_BILinkAgeManualModel mModel in lstManual)
            {
                if (mModel.ManualId > 0)
                {
                    ES_BILinkAgeManualBLL.Update(mModel);
                }
                else
                {
                    mModel.ManualId = ES_BILinkAgeManualBLL.Add(mModel);
                }

                ES_BILinkAgeManualFldBLL.Delete(mModel.ManualId);
                foreach (ES_BILinkAgeManualFldModel fldModel in mModel.FldList)
                {
                    fldModel.ManualId = mModel.ManualId;
                    ES_BILinkAgeManualFldBLL.Add(fldModel);
                }
            }
            return ConvertHelper.ToResMsg(new RetModel<object>(new { link = ES_BILinkageBLL.GetListByObjId(objId) }));
        }

        //POST: api/Analysis/ClearLinkageItem
        // 清除联动缓存
        [HttpPost]
        public object ClearLinkageItem()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            int srcCId = r["srcCId"].ToInt32();
            // The caller's cached linkage data for srcCId is cleared on every component of the
            // board.
            List<ES_BIComponentModel> list = ES_BIComponentBLL.GetList(new ES_BIComponentModel
            {
                ObjId = objId
            }, false);
            foreach (var component in list)
            {
                ES_BIComponentBLL.RemoveCacheLinkageData(BaseInfo.UID, component.CId, srcCId);
            }
            return ConvertHelper.ToResMsg(true);
        }
        #endregion

        #region 颜色
        //POST: api/Analysis/SaveColor
        //更改背景或字体颜色
        [HttpPost]
        public object SaveColor()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (mdl != null)
            {
                // bg 1 sets the background colour; any other value sets the chart font colour.
                if (r["bg"].ToInt32() == 1)
                {
                    mdl.BGColor = r["color"].ToString();
                }
                else
                {
                    mdl.ChartFontColor = r["color"].ToString();
                }

                ES_BIComponentBLL.Update(mdl);
            }

            return ConvertHelper.ToResMsg(true);
        }

        //POST: api/Analysis/SaveColorBg
        //更改表格组件背景颜色
        [HttpPost]
        public object SaveColorBg()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            ES_BIComponentStyle iStyle = r["colorList"].ToString().ToJsonObj<ES_BIComponentStyle>();
            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (mdl != null)
            {
                // Only the three table background colours are copied from the posted style; other
                // style keys stay as stored.
                ES_BIComponentStyle style = mdl.GetStylesJson();
                style.TableBGColor = iStyle.TableBGColor;
                style.TableHeadBGColor = iStyle.TableHeadBGColor;
                style.TableFootBGColor = iStyle.TableFootBGColor;
                mdl.Styles = style.ToJson();
                ES_BIComponentBLL.Update(mdl);
            }

            return ConvertHelper.ToResMsg(true);
        }

        //POST: api/Analysis/SaveChartColor
        //更改图表指标颜色
        [HttpPost]
        public object SaveChartColor()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            List<ES_BIChartColor> lstColor = r["colorList"].ToString().ToJsonObj<List<ES_BIChartColor>>();
            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (mdl != null)
            {
                if (!string.IsNullOrWhiteSpace(r["chartFontColor"]))
                {
                    mdl.ChartFontColor = r["chartFontColor"].ToString();
                }

                List<ES_BIChartColor> lst = new List<ES_BIChartColor>();
                // The saved colour list is rebuilt from the component's axis 3 fields in OrderNum
                // order. Posted entries are matched by AFId, fields without one get a default bar
                // entry, and posted entries for other fields are dropped.
                foreach (ES_BIAnalyseFldModel fld in mdl.AnalyseFldList.Where(o => o.Axis == 3).OrderBy(o => o.OrderNum))//指标项
                {
                    var dto = lstColor.FirstOrDefault(o => o.AFId == fld.AFId);
                    lst.Add(dto == null
                                ? new ES_BIChartColor
                                {
                                    AFId = fld.AFId,
                                    Color = "#1299ec",
                                    AxisMaxVal = 0,
                                    ChartType = "bar",
                                    AxisIndex = 0,
                                    FontColor = "#1299ec"
                                }
                                : dto);
                }

                mdl.ChartColor = lst.ToJson();
                ES_BIComponentBLL.Update(mdl);
            }

            return ConvertHelper.ToResMsg(true);
        }

        //POST: api/Analysis/SaveChartSize
        //更改图表指标显示大小
        [HttpPost]
        public object SaveChartSize()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            int chartSize = r["chartSize"].ToInt32();//0:小；1：中；2：大，普通表格-【0-无边框;1-有边框;2-隔行色】
            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (mdl != null)
            {
                // ChartSize is stored as a string, and every style key below is replaced from the
                // request on each call.
                mdl.ChartSize = chartSize.ToString();
                ES_BIComponentStyle style = mdl.GetStylesJson();
                style.ChartPageSize = r["pageSize"].ToInt32();
                style.ChartSpanSize = r["spanSize"].ToInt32();
                style.YAxisLeft = r["yAxisLeft"].ToInt32();
                style.XAxisBottom = r["xAxisBottom"].ToInt32();
                style.YAxisLabelRotate = r["yAxisLabelRotate"].ToInt32();
                style.XAxisLabelRotate = r["xAxisLabelRotate"].ToInt32();
                style.YAxisLabelMargin = r["yAxisLabelMargin"].ToInt32();
                style.XAxisLabelMargin = r["xAxisLabelMargin"].ToInt32();
                style.FontSize = r["fontSize"].ToInt32();
                style.MinVal = r["minVal"].ToString();
                style.MaxVal = r["maxVal"].ToString();
                mdl.Styles = style.ToJson();
                ES_BIComponentBLL.Update(mdl);
            }

            return ConvertHelper.ToResMsg(true);
        }

        //POST: api/Analysis/SavetTitleHtml
        //更改组件标题
        [HttpPost]
        public object SavetTitleHtml()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            string titleHtml = r["titleHtml"].ToString();
            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (mdl != null)
            {
                mdl.TitleHtml = titleHtml;
                // TitleHtml is kept as received, while Title is URL-decoded and stripped of tags.
                // Example: "%3Cb%3ESales%3C%2Fb%3E" decodes to "<b>Sales</b>" and gives the title
                // "Sales".
                mdl.Title = System.Web.HttpUtility.UrlDecode(titleHtml).RemoveHtmlTag();
                ES_BIComponentBLL.Update(mdl);
            }

            return ConvertHelper.ToResMsg(true);
        }
        //POST: api/Analysis/ApplyTheme
        //应用主题
        [HttpPost]
        public object ApplyTheme()
        {
            _Request r = GetRequest();
            int objId = r["objId"].ToInt32();
            int themeId = r["themeId"].ToInt32();
            if (BaseInfo.UserModel == null || BaseInfo.UID < 1)
            {
                LogHelper.Info(BaseInfo);
                return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65561")));
            }

            // A themeId of 0 or less, or an unknown board, changes nothing and still returns true.
            if (themeId > 0)
            {
                ES_BIDashBoardModel mdl = ES_BIDashBoardBLL.Get(new ES_BIDashBoardModel { ObjId = objId });
                if (mdl != null)
                {
                    if (mdl.CreateUserId != BaseInfo.UID && !ES_DtDesignAclBLL.IsAdmin(BaseInfo.UserModel))
                    {
                        return ConvertHelper.ToResMsg(new RetInfo(ErrCode.err101, LangHelper.GetString("R65562")));
                    }

                    mdl.ThemeId = themeId;
                    ES_BIDashBoardBLL.Update(mdl);
                }
            }

            return ConvertHelper.ToResMsg(true);
        }
        #endregion

        #region 表格图表的其他扩展属性
        //POST: api/Analysis/SaveChartProp
        //保存其他属性
        [HttpPost]
        public object SaveChartProp()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (mdl != null)
            {
                ES_BIComponentStyle style = mdl.GetStylesJson();
                style.TableMergeCell = r["TableMergeCell"].ToInt32();
                style.TableHeadLeft = r["TableHeadLeft"].ToInt32();
                style.XAxisDirect = r["xAxisDirect"].ToInt32();
                style.QuotaShowPos = r["quotaShowPos"];
                style.SliderPos = r["sliderPos"].ToInt32();
                style.HSliderPos = r["hSliderPos"].ToInt32();
                style.AlwaysShowSlider = r["alwaysShowSlider"].ToInt32();
                style.TableHeadFix = r["TableHeadFix"].ToInt32();
                style.TableColFix = r["TableColFix"].ToInt32();
                style.TableLeftFixColNum = r["tableLeftFixColNum"].ToInt32();
                style.ScrollSpeed = r["scrollSpeed"].ToInt32();
                style.TableColWidthAuto = r["TableColWidthAuto"].ToInt32();
                // A custom column-width list is kept only while automatic widths are off;
                // otherwise it is cleared.
                style.TableColWidthPercent = style.TableColWidthAuto != 0 ? "" : r["tableColWidthPercent"];
                style.YAxisFormatter = r["yAxisFormatter"];
                style.YAxisFormatter2 = r["yAxisFormatter2"];
                mdl.Styles = style.ToJson();
                ES_BIComponentBLL.Update(mdl);
            }

            return ConvertHelper.ToResMsg(true);
        }

        //POST: api/Analysis/SaveChartTableColWidth
        //更改图表表格列宽
        [HttpPost]
        public object SaveChartTableColWidth()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            ES_BIComponentModel mdl = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            if (mdl != null)
            {
                ES_BIComponentStyle style = mdl.GetStylesJson();
                // Saving explicit widths turns automatic widths off, matching SaveChartProp, where
                // the percentages are kept only while TableColWidthAuto is 0.
                style.TableColWidthAuto = 0;
                style.TableColWidthPercent = r["tableColWidthPercent"];
                mdl.Styles = style.ToJson();
                ES_BIComponentBLL.Update(mdl);
            }

            return ConvertHelper.ToResMsg(true);
        }

        // POST: api/Analysis/SaveBarStack
        // 更改柱子堆叠
        [HttpPost]
        public object SaveBarStack()
        {
            _Request r = GetRequest();
            int cid = r["cid"].ToInt32();
            // fldList holds the AFIds whose bars should stack.
            int[] aFIds = r["fldList"].ToInt32Array(',');//指标字段列表

            ES_BIComponentModel bIComponent = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cid });
            // Each axis 3 field is set to BarStack 1 when its AFId is listed and 0 otherwise, so
            // the posted list replaces the whole stacking setup.
            foreach (ES_BIAnalyseFldModel item in bIComponent.AnalyseFldList.Where(o => o.Axis==3))//指标项
            {
                ES_AnalyseFldStyle style = item.GetStylesJson();
                style.BarStack = aFIds.Contains(item.AFId) ? 1 : 0;
                item.Styles = style.ToJson();
                ES_BIAnalyseFldBLL.UpdateStyles(item);
            }

            return ConvertHelper.ToResMsg(true);
        }
        #endregion
    }
}
