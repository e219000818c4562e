/*
 * Manages BI themes. CRUD and list calls go to ES_BIThemeDAL with the database name from
 * ES_ApplicationBLL.GetDBName(0), and the current theme is the one flagged IsDefault = 1.
 * UploadFile stores an image under the configured Upload folder and writes its web path and bytes
 * onto the theme it is given, which the caller must then persist through Add or Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MiviBex.Model;
using MiviBex.DAL;
using MiviBex.Common;
using Microsoft.AspNetCore.Http;

namespace MiviBex.BLL
{
    /// <summary>
    /// ES_BIThemeBLL
    /// </summary>
    public class ES_BIThemeBLL
    {
        #region CURD
        /// <summary>
        /// 新增主题
        /// </summary>
        public static int Add(ES_BIThemeModel model)
        {
            // Every style and picture string defaults to empty, so a partly filled model can be
            // inserted; Update passes its model on without this step.
            model.ThemeName = model.ThemeName ?? string.Empty;
            model.PreviewPic = model.PreviewPic ?? string.Empty;
            model.TopStyle = model.TopStyle ?? string.Empty;
            model.LeftNavStyle = model.LeftNavStyle ?? string.Empty;
            model.PanelStyle = model.PanelStyle ?? string.Empty;
            model.WorkZoneStyle = model.WorkZoneStyle ?? string.Empty;
            model.BGPic = model.BGPic ?? string.Empty;
            model.ComponentTitleStyle = model.ComponentTitleStyle ?? string.Empty;
            model.ComponentContentStyle = model.ComponentContentStyle ?? string.Empty;
            model.ComponentBGPic = model.ComponentBGPic ?? string.Empty;
            model.Styles = model.Styles ?? string.Empty;

            return ES_BIThemeDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// 编辑主题
        /// </summary>
        public static int Update(ES_BIThemeModel model)
        {
            return ES_BIThemeDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// 主题刪除
        /// </summary>
        public static int Delete(int ThemeId)
        {
            return ES_BIThemeDAL.Delete(ThemeId, ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// 获取当前主题
        /// </summary>
        public static ES_BIThemeModel Get()
        {
            // Looks up the theme with IsDefault = 1; when that gives null, ES_BIThemeModel.Init()
            // supplies the result instead, and that fallback is not written to the database here.
            var model = ES_BIThemeDAL.Get(new ES_BIThemeModel { IsDefault = 1 }, ES_ApplicationBLL.GetDBName(0));
            if (model == null)
            {
                model = ES_BIThemeModel.Init();//风格模版为空, 初始化一个风格模版
            }

            return model;
        }

        /// <summary>
        /// 获取
        /// </summary>
        public static ES_BIThemeModel Get(ES_BIThemeModel model)
        {
            return ES_BIThemeDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }
        /// <summary>
        /// 获取主题列表
        /// </summary>
        public static List<ES_BIThemeModel> GetList(ES_BIThemeModel model = null)
        {
            // The default null model is passed straight to the DAL, which decides how a null
            // filter is handled.
            return ES_BIThemeDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// 应用主题
        /// </summary>
        public static int ApplyTheme(int themeId)
        {
            return ES_BIThemeDAL.ApplyTheme(themeId, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region UploadFile
        /// <summary>
        /// 上传主题文件
        /// </summary>
        /// <param name="fileFormName">报表本身的form名称</param>
        /// <param name="theme">ES_BIThemeModel</param>
        public static RetInfo UploadFile(IFormFile file, string fileFormName, ES_BIThemeModel theme)
        {
            // An empty upload counts as success: nothing is saved and the theme is left unchanged.
            if (file.GetLength() == 0) //文件为空
            {
                return new RetInfo(ErrCode.Success);
            }

            //检查文件格式
            List<string> formatList = new List<string> { ".png", ".jpg", ".gif", ".jpeg" };

            // The extension is lowercased before the check, so photo.PNG passes as .png; any other
            // type is logged and rejected before anything is written.
            var fileExt = Path.GetExtension(file.FileName).ToLower();
            if (!formatList.Contains(fileExt))
            {
                var msg = "ES_BIThemeBLL.UploadFile=>fileExt:" + fileExt + ",允许上传文件格式为" + formatList.ToArray().ToArrayString() + "格式";
                LogHelper.Error(msg);
                return new RetInfo(ErrCode.FileFormatError, ErrCode.FileFormatError.GetDescription(true));
            }

            //构建文件路径
            var token = CommonHelper.GenToken();
            // The token from CommonHelper.GenToken names the file; with token abc and .png this is
            // /theme/abc.png on Linux or \theme\abc.png on Windows.
            var filePath = Path.DirectorySeparatorChar + "theme" + Path.DirectorySeparatorChar + token + fileExt;

            //检查目录是否存在，不存在则创建
            if (!Directory.Exists(ConfigHelper.GetValue("Upload") + Path.DirectorySeparatorChar + "theme" + Path.DirectorySeparatorChar))
            {
                Directory.CreateDirectory(ConfigHelper.GetValue("Upload") + Path.DirectorySeparatorChar + "theme" + Path.DirectorySeparatorChar);
            }

            //写入文件
            var filePhyPath = ConfigHelper.GetValue("Upload") + Path.DirectorySeparatorChar + filePath;

            file.SaveAs(filePhyPath);

            if (fileFormName == "PreviewPic")
            {
                // Backslashes become slashes and leading slashes are trimmed, so both
                // \theme\abc.png and /theme/abc.png give /UpFiles/theme/abc.png; the bytes are
                // read back from the saved file.
                theme.PreviewPic = "/UpFiles/" + filePath.Replace("\\", "/").TrimStart('/');
                theme.PreviewPicImg = FileHelper.GetFileBytes(filePhyPath);
            }

            if (fileFormName == "BGPic")
            {
                theme.BGPic = "/UpFiles/" + filePath.Replace("\\", "/").TrimStart('/');
                theme.BGPicImg = FileHelper.GetFileBytes(filePhyPath);
            }

            // A form name other than PreviewPic or BGPic still saves the file and returns success,
            // but sets nothing on the theme.
            return new RetInfo(ErrCode.Success);
        }
        #endregion
    }
}
