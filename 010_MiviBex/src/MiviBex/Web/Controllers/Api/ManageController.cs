/*
 * Backs the admin screens. These cover folders, the watermark, data sources, table registration,
 * themes and global settings. Each action reads form fields or JSON from GetRequest, converts them
 * to models, and calls the matching BLL class. Every action answers with a ToResMsg envelope.
 * Failed checks return an error status in that envelope rather than throwing. File uploads are
 * passed file by file to the BLL's UploadFile. The first failing upload ends the request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MiviBex.BLL;
using MiviBex.Common;
using MiviBex.Model;
using Karambolo.AspNetCore.Bundling;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace MiviBex.Web.Controllers.Api
{
    [Area("api")]
    public class ManageController : BaseApiController
    {
        /// <summary>
        /// 目录
        /// </summary>
        [HttpPost]
        public Object Folder()
        {
            var request = base.GetRequest();
            var classId = request["ClassId"].ToInt32();
            var pid = request["PId"].ToInt32();
            String className = ConvertHelper.ToString(request["ClassName"]);
            // With del=1 the request is a delete. A non-positive ClassId still returns success.
            if ((request["del"].ToInt32() == 1))
            {
                if (classId > 0)
                {
                    // A folder with child folders cannot be deleted. A child is found by looking
                    // up a class whose SuperId equals this ClassId.
                    if (ES_TmpClassBLL.Get(new ES_TmpClassModel { SuperId = classId }) != null) return new RetInfo(ErrCode.Invalid, LangHelper.GetString("R65219")).ToResMsg();
                    ES_TmpClassBLL.Delete(classId);
                    // After deletion, dashboards and tables that still point at the removed folder
                    // are repaired by their BLLs.
                    ES_BIDashBoardBLL.FixInvalidClassId();
                    ES_BITableBLL.FixInvalidClassId();
                }
                return true.ToResMsg();
            }
            if (string.IsNullOrWhiteSpace(className)) return new RetInfo(ErrCode.Invalid, LangHelper.GetString("R65215") + LangHelper.GetString("R65153")).ToResMsg();
            if (classId > 0)
            {
                var model = ES_TmpClassBLL.Get(new ES_TmpClassModel { ClassId = classId });
                model.ClassName = className;
                // Moving to another parent takes the next order number under the new parent.
                // OrdNum is computed before SuperId changes.
                if (pid != model.SuperId)
                {
                    model.OrdNum = ES_TmpClassBLL.GetOrdNum(pid);
                    model.SuperId = pid;
                }
                model.UpdUid = BaseInfo.UID;
                model.UpdUName = BaseInfo.UserModel.UserName;
                ES_TmpClassBLL.Update(model);
            }
            else
            {
                var model = new ES_TmpClassModel();
                model.ClassName = className;
                model.SuperId = pid;
                model.OrdNum = ES_TmpClassBLL.GetOrdNum(pid);
                model.CreUid = BaseInfo.UID;
                model.CreUName = BaseInfo.UserModel.UserName;
                ES_TmpClassBLL.Add(model);
                // A new folder returns its ClassId, read from the model after Add, so the client
                // can refer to it.
                return new RetModel<Object>((int)ErrCode.Successful, null, new { ClassId = model.ClassId }).ToResMsg();
            }
            return true.ToResMsg();
        }
        /// <summary>
        /// 编辑水印信息
        /// </summary>
        [HttpPost]
        public object UpdateWaterMark()
        {
            var waterMark = GetRequest()["WaterMark"].ToJsonObj<ES_BIWaterMarkModel>();
            // An unparseable WaterMark payload is ignored, and the action still reports success.
            if (waterMark != null)
            {
                ES_BIWaterMarkBLL.Update(waterMark);
            }
            return true.ToResMsg();
        }

        #region 数据管理
        /// <summary>
        /// 添加编辑数据源
        /// </summary>
        [HttpPost]
        public object DSource()
        {
            var request = base.GetRequest();
            var dsId = request["dsId"].ToInt32();
            if ((request["del"].ToInt32() == 1))
            {
                // A failed delete returns status 55020 with the posted dsName inserted into the
                // message.
                if (dsId > 0 && !ES_DataSourceBLL.Delete(dsId))
                    return new RetInfo { status = 55020, msg = string.Format(LangHelper.GetString("R65572"), request["dsName"]) }.ToResMsg();
            }
            else
            {
                var model = request["dataSource"].ToJsonObj<ES_DataSourceModel>();
                // A null model also fails here, because model?.DsName is null.
                if (string.IsNullOrWhiteSpace(model?.DsName)) return new RetInfo(ErrCode.Invalid, LangHelper.GetString("R65166") + LangHelper.GetString("R65153")).ToResMsg();
                if (model != null)
                {
                    // HBase sources need the logged-in edition's feature level to reach BigData.
                    // Otherwise a Dependence error is returned.
                    if (model.DbmsType == (int)DataSourceType.HBase
                        && ES_SesLogBLL.GetByCache().Conn.loginInfo.feature < (int)(EditionFunction.BigData))
                        return new RetInfo(ErrCode.Dependence, EnumExtensions.GetDescription(ErrCode.Dependence)).ToResMsg();
                    if (model.DbmsType == (int)DataSourceType.Upload)
                    {
                        // A new upload source (dsId 0) must include a file. Edits may keep the
                        // existing one.
                        if (dsId == 0 && request.Files.Count == 0) return new RetInfo(100, LangHelper.GetString("R65122") + LangHelper.GetString("R65182")).ToResMsg();
                        var keys = request.Files.GetNames();
                        foreach (String fileName in keys)
                        {
                            var ret = ES_DataSourceBLL.UploadFile(request.Files[fileName], fileName, model);
                            if (ret.status != (int)ErrCode.Successful)
                            {
                                return ret.ToResMsg();
                            }
                            else
                                break;
                        }
                    }
                    // A positive dsId means update. Otherwise the source is added and its new DsId
                    // is returned.
                    if (dsId > 0)
                    {
                        if (ES_DataSourceBLL.Update(model, BaseInfo.UserModel).status != (int)ErrCode.Successful)
                            return new RetInfo(ErrCode.OpFailure).ToResMsg();
                        else
                            return true.ToResMsg();
                    }
                    var tmpRetInfo = ES_DataSourceBLL.Add(model, BaseInfo.UserModel);
                    if (tmpRetInfo.status != (int)ErrCode.Successful) return tmpRetInfo.ToResMsg();
                    else return new RetModel<Object>((int)ErrCode.Successful, null, new
                        { dsId = model.DsId }).ToResMsg();
                }
            }
            return true.ToResMsg();
        }
        [HttpPost]
        public Object RegOneTab()
        {
            var request = base.GetRequest();
            var dsId = request["dsId"].ToInt32();
            var tables = request["tables"].ToJsonObj<List<TsRegModel>>();
            var aclList = request["aclList"].ToJsonObj<List<ES_DtDesignAclModel>>();
            var cols = request["cols"].ToJsonObj<List<ES_DataFieldModel>>();
            // The BLL returns the RetInfo, which is passed through unchanged. The same holds for
            // the batch and unregister actions below.
            var ret = ES_DataTableBLL.SaveRegFldsTable(dsId, tables, aclList, cols, BaseInfo.UserModel);
            return ret.ToResMsg();
        }
        [HttpPost]
        public Object RegBatchTab()
        {
            var request = base.GetRequest();
            var dsId = request["dsId"].ToInt32();
            var tables = request["tables"].ToJsonObj<List<TsRegModel>>();
            var aclList = request["aclList"].ToJsonObj<List<ES_DtDesignAclModel>>();
            var ret = ES_DataTableBLL.SaveRegFldsTablesInBatch(dsId, tables, aclList, BaseInfo.UserModel);
            return ret.ToResMsg();
        }
        [HttpPost]
        public Object UnRegTab()
        {
            var request = base.GetRequest();
            var dsId = request["dsId"].ToInt32();
            var tables = request["tables"].ToJsonObj<List<String>>();
            var ret = ES_DataTableBLL.UnRegTable(dsId, tables, BaseInfo.UserModel);
            return ret.ToResMsg();
        }

        #endregion

        #region 主题
        [HttpPost]
        public object SaveTheme()
        {
            var request = base.GetRequest();
            var themeId = request["themeId"].ToInt32();
            var model = new ES_BIThemeModel { ThemeId = themeId };
            // ThemeId 0 creates a new theme. A positive id loads it, and an unknown id gives
            // OpFailure.
            if (themeId > 0)
                model = ES_BIThemeBLL.Get(new ES_BIThemeModel { ThemeId = themeId });
            if (model == null) return new RetInfo(ErrCode.OpFailure).ToResMsg();
            model.BGPic = ConvertHelper.ToString(request["BGPicVal"]);
            if (model != null && request.Files.Count > 0)
            {
                foreach (String fileName in request.Files.GetNames())
                {
                    // Each posted file goes to UploadFile with the theme model. A failure returns
                    // at once and nothing is saved.
                    var ret = ES_BIThemeBLL.UploadFile(request.Files[fileName], fileName, model);
                    if (ret.status != (int)ErrCode.Successful)
                    {
                        return ret.ToResMsg();
                    }
                }
            }
            if (model != null)
            {
                model.ThemeName = ConvertHelper.ToString(request["ThemeName"]);
                model.TopStyle = ConvertHelper.ToString(request["TopStyle"]);
                model.LeftNavStyle = ConvertHelper.ToString(request["LeftNavStyle"]);
                model.PanelStyle = ConvertHelper.ToString(request["PanelStyle"]);
                model.WorkZoneStyle = ConvertHelper.ToString(request["WorkZoneStyle"]);
                model.ComponentTitleStyle = ConvertHelper.ToString(request["ComponentTitleStyle"]);
                model.ComponentContentStyle = ConvertHelper.ToString(request["ComponentContentStyle"]);

                // Border width and color are serialized into the Styles JSON column. A missing
                // width converts through ToInt32.
                model.Styles = new ES_ThemeStyle
                {
                    ComponentBorderWidth = request["ComponentBorderWidth"].ToInt32(),
                    ComponentBorderColor = ConvertHelper.ToString(request["ComponentBorderColor"])
                }.ToJson();

            }
            // The fallback ensures Styles always holds valid default JSON before saving.
            if (string.IsNullOrWhiteSpace(model.Styles))
            {
                model.Styles = new ES_ThemeStyle().ToJson();
            }
            if (themeId > 0 && model != null)
                ES_BIThemeBLL.Update(model);
            else
                ES_BIThemeBLL.Add(model);

            return true.ToResMsg();
        }
        [HttpPost]
        public object DelTheme()
        {
            var themeId = base.GetRequest()["themeId"].ToInt32();
            if (themeId > 0)
                ES_BIThemeBLL.Delete(themeId);
            return true.ToResMsg();
        }
        [HttpPost]
        public object CloneTheme()
        {
            var themeId = base.GetRequest()["themeId"].ToInt32();
            if (themeId > 0)
            {
                var model = ES_BIThemeBLL.Get(new ES_BIThemeModel { ThemeId = themeId });
                if (model != null)
                {
                    // The clone is never the default or built-in. Its name gets "_" plus four
                    // random digits, for example "Dark" becomes "Dark_4821".
                    model.IsDefault = 0;
                    model.BuiltIn = false;
                    model.ThemeName = model.ThemeName + "_" + RandomHelper.RandCode(4, RandomType.Number);
                    ES_BIThemeBLL.Add(model);
                }
            }
            return true.ToResMsg();
        }
        [HttpPost]
        public object ApplyTheme()
        {
            var themeId = base.GetRequest()["themeId"].ToInt32();
            if (themeId > 0)
                ES_BIThemeBLL.ApplyTheme(themeId);
            return true.ToResMsg();
        }


        #endregion

        #region 配置

        [HttpPost]
        public object UpdateSetting()
        {
            var request = base.GetRequest();
            ES_SettingStyle settingModel = new ES_SettingStyle();
            settingModel.FontFamily = request["FontFamily"].ToString();
            settingModel.FontSize = request["FontSize"].ToString();
            settingModel.FontStyle = request["FontStyle"].ToString();
            settingModel.Color = request["FontColor"].ToString();
            Boolean isAdd = false;
            // isAdd reports whether the setting row still has to be created, which picks Add or
            // Update below.
            var setting = ES_BISettingBLL.Get(ref isAdd);
            setting.Title = request["Title"].ToString();
            setting.Styles = settingModel.ToJson();

            if (request.Files.Count > 0)
            {
                foreach (String fileName in request.Files.GetNames())
                {
                    var ret = ES_BISettingBLL.UploadFile(request.Files[fileName], fileName, setting);
                    if (ret.status != (int)ErrCode.Successful)
                    {
                        return ret.ToResMsg();
                    }
                }
            }
            else
            {
                // Posting no file clears the icon, so every save without an upload removes the
                // current icon.
                setting.Icon = null;
                setting.IconPath = "";
            }
            if (isAdd)
                ES_BISettingBLL.Add(setting);
            else
                ES_BISettingBLL.Update(setting);
            return true.ToResMsg();
        }

        #endregion
    }
}
