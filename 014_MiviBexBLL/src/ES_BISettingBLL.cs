/*
 * Loads and saves a single BI setting and moves its icon between the stored bytes and a file on
 * disk. Get returns a fresh Init model when nothing is stored. Otherwise it writes the stored Icon
 * bytes to UpFiles/Icon.png and points IconPath there. UploadFile goes the other way: it saves an
 * uploaded image to that same file and reads the file's bytes into the setting's Icon. It does not
 * save the setting itself, so the bytes reach storage only if the caller later passes the setting
 * to Add or Update.
 */
using Microsoft.AspNetCore.Http;
using MiviBex.DAL;
using MiviBex.Model;
using MiviBex.Common;
using CLDBCommon;
using ESCore;

namespace MiviBex.BLL
{
    public class ES_BISettingBLL
    {
        public static int Add(ES_BISettingModel model)
        {
            // Null Title and Styles become empty strings on insert only; Update passes them
            // through unchanged.
            model.Title ??= string.Empty;
            model.Styles ??= string.Empty;
            return ES_BISettingDAL.Add(model,ES_ApplicationBLL.GetDBName(0));
        }

        public static int Update(ES_BISettingModel model)
        {
            return ES_BISettingDAL.Update(model,ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// 获取设置
        /// </summary>
        /// <param name="isNew">是否新配置</param>
        /// <returns></returns>
        public static ES_BISettingModel Get(ref bool isNew)
        {
            ES_BISettingModel model = ES_BISettingDAL.Get(ES_ApplicationBLL.GetDBName(0));
            // isNew is true only when the data layer returned null. In that case the Init model is
            // neither stored nor written to disk here.
            isNew = model == null;
            if (isNew)
            {
                model = ES_BISettingModel.Init();
            }
            else
            {
                RefreshImg(model);
            }

            return model;
        }

        public static ES_BISettingModel Get()
        {
            bool isNew = false;
            return Get(ref isNew);
        }

        private static void RefreshImg(ES_BISettingModel model)
        {
            // Without stored bytes, the icon file and IconPath are left as they were.
            if (model.Icon == null)
            {
                return;
            }
            string path = MiviBex.Common.HttpContext.Current.ServerMapPath("~/UpFiles");
            string fileName = "Icon.png";

            // Because the name is fixed, every Get overwrites the same Icon.png, whatever image
            // format the bytes hold.
            FileHelper.WriteFile(path + Path.DirectorySeparatorChar + fileName, model.Icon);
            model.IconPath = "/UpFiles/" + fileName;
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="file"></param>
        /// <param name="fileFormName"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public static RetInfo UploadFile(IFormFile file, string fileFormName, ES_BISettingModel setting)
        {
            // An empty upload counts as success and leaves setting.Icon unchanged.
            if (file.GetLength() == 0)
            {
                return new RetInfo(ErrCode.Success);
            }

            List<string> extensions = new List<string>()
            {
                ".png", ".jpg", ".gif", ".jpeg", ".ico"
            };

            IFormFile upLoadFile = file;
            // The extension is lowercased before the check, so "Logo.PNG" yields ".png" and
            // passes, while ".bmp" is logged and rejected with FileTypeError.
            var fileExt = Path.GetExtension(upLoadFile.FileName).ToLower();
            if (!extensions.Contains(fileExt))
            {
                string errorInfo = "ES_BISettingBLL.UploadFile=>fileExt:" + fileExt + ",允许上传文件格式为" +
                                   ConvertHelper.ToArrayString(extensions.ToArray()) + "格式";
                LogHelper.Error(errorInfo);

                return new RetInfo(ErrCode.FileTypeError, ErrCode.FileTypeError.GetDescription(true));
            }
            // Every accepted type, including .jpg or .ico, is saved under this one .png name and
            // replaces the previous icon file.
            string fileName = "Icon.png";
            //文件保存目录路径
            string savePath = MiviBex.Common.HttpContext.Current.ServerMapPath("~/UpFiles") + Path.DirectorySeparatorChar + fileName;

            upLoadFile.SaveAs(savePath);
            setting.Icon = FileHelper.GetFileBytes(savePath);
            return new RetInfo(ErrCode.Success);
        }

    }

}
