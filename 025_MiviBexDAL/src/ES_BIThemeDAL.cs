/*
 * Data access for theme rows in ES_BITheme: insert, partial update, delete, filtered single and
 * list reads, and switching the default theme. Every method builds parameterised SQL and hands it,
 * with the model as the parameter source, to DBWrapper. Database errors are logged and swallowed,
 * so callers get 0 or null instead of an exception, except for the null-model check in Update.
 * Each read passes its rows through RefreshImg, which keeps the stored image bytes and the picture
 * files in the upload folder in step. A read may therefore call Update and write files to disk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CLDBCommon;
using MiviBex.Common;
using MiviBex.Model;
using System.Net.Sockets;
using System.Linq;
using System.IO;

namespace MiviBex.DAL
{
    /// <summary>
    /// 类ES_BIThemeDAL。
    /// </summary>
    public class ES_BIThemeDAL
    {
        /// <summary>
        /// 增加一条数据 
        /// </summary>
        public static int Add(ES_BIThemeModel model, string dbName)
        {
            int id = 0;
            // The trailing "select @@IDENTITY" makes the statement return the generated key, which
            // AddModel passes back as the new id.
            string strSql = (new StringBuilder("insert into ES_BITheme(\t\t\r\n           \t\t\t   \t\t BuiltIn, ThemeName, PreviewPic, TopStyle, LeftNavStyle, PanelStyle, WorkZoneStyle, BGPic, ComponentTitleStyle, ComponentContentStyle, ComponentBGPic, IsDefault, Styles, PreviewPicImg, BGPicImg)\r\n\t\t\t\t \t  values (\r\n            \t\t\t    @BuiltIn,@ThemeName,@PreviewPic,@TopStyle,@LeftNavStyle,@PanelStyle,@WorkZoneStyle,@BGPic,@ComponentTitleStyle,@ComponentContentStyle,@ComponentBGPic,@IsDefault,@Styles, @PreviewPicImg, @BGPicImg); select @@IDENTITY")).ToString();
            // For MySQL and Oracle the boolean BuiltIn parameter is turned into a bit literal by a
            // CASE expression in the SQL, not by the parameter itself.
            if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.MySQL || DBFactory.DBMSType == CLDBCommon.DBMSTypes.Oracle)
            {
                strSql = strSql.Replace("@BuiltIn", "case when @BuiltIn then b'1' else b'0' end");
            }
            try
            {
                id = DBWrapper.AddModel(strSql, dbName, model);
            }
            catch (Exception ex)
            {
                // On failure the model is logged as JSON and the method returns 0, so a result of
                // 0 means the insert failed.
                LogHelper.Error("ES_BIThemeDAL.Add=>" + "model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return id;
        }

        /// <summary>
        /// 更新一条数据
        /// </summary>
        public static int Update(ES_BIThemeModel model, string dbName)
        {
            int result = 0;
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update ES_BITheme set ");

            // Only non-blank text fields become SET clauses, so a blank or null property leaves
            // the stored column unchanged and cannot be cleared through this method.
            if (!string.IsNullOrWhiteSpace(model.ThemeName))
            {
                strSql.Append(" ThemeName = @ThemeName , ");
            }
            if (!string.IsNullOrWhiteSpace(model.PreviewPic))
            {
                // The image byte column is written together with its path. A model with a
                // non-blank PreviewPic therefore also overwrites PreviewPicImg, even when that
                // property is null.
                strSql.Append(" PreviewPic = @PreviewPic , ");
                strSql.Append(" PreviewPicImg = @PreviewPicImg , ");
            }
            if (!string.IsNullOrWhiteSpace(model.TopStyle))
            {
                strSql.Append(" TopStyle = @TopStyle , ");
            }
            if (!string.IsNullOrWhiteSpace(model.LeftNavStyle))
            {
                strSql.Append(" LeftNavStyle = @LeftNavStyle , ");
            }
            if (!string.IsNullOrWhiteSpace(model.PanelStyle))
            {
                strSql.Append(" PanelStyle = @PanelStyle , ");
            }
            if (!string.IsNullOrWhiteSpace(model.WorkZoneStyle))
            {
                strSql.Append(" WorkZoneStyle = @WorkZoneStyle , ");
            }
            if (!string.IsNullOrWhiteSpace(model.BGPic))
            {
                strSql.Append(" BGPic = @BGPic , ");
                strSql.Append(" BGPicImg = @BGPicImg , ");
            }
            if (!string.IsNullOrWhiteSpace(model.ComponentTitleStyle))
            {
                strSql.Append(" ComponentTitleStyle = @ComponentTitleStyle , ");
            }
            if (!string.IsNullOrWhiteSpace(model.ComponentContentStyle))
            {
                strSql.Append(" ComponentContentStyle = @ComponentContentStyle , ");
            }
            if (!string.IsNullOrWhiteSpace(model.ComponentBGPic))
            {
                strSql.Append(" ComponentBGPic = @ComponentBGPic , ");
            }
            if (!string.IsNullOrWhiteSpace(model.Styles))
            {
                strSql.Append(" Styles = @Styles , ");
            }

            // IsDefault is always written. This guarantees at least one assignment, so the SET
            // list is never empty.
            strSql.Append(" IsDefault = @IsDefault , ");
            // Drops the trailing ", " left by the last appended clause, for example turning "
            // IsDefault = @IsDefault , " into " IsDefault = @IsDefault" before the WHERE is added.
            strSql.Remove(strSql.Length - 2, 2);
            strSql.Append(" where ThemeId=@ThemeId  ");
            try
            {
                // Returns the value reported by UpdateModel, or 0 if the update threw and was
                // logged.
                result = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BIThemeDAL.Update=>" + "ThemeId:" + model.ThemeId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return result;
        }

        /// <summary>
        /// 删除一条数据
        /// </summary>
        public static int Delete(int ThemeId, string dbName)
        {
            // Delete returns 0 both when no row matches and when the statement throws.
            string strSql = $"delete from ES_BITheme where ThemeId=@ThemeId ";
            try
            {
                return DBWrapper.DeleteModel(strSql, dbName, new
                {
                    ThemeId = ThemeId
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BIThemeDAL.Delete=>" + "ThemeId:" + ThemeId, ex);
            }
            return 0;
        }

        /// <summary>
        /// 得到一个对象实体
        /// </summary>
        public static ES_BIThemeModel Get(int ThemeId, string dbName)
        {
            // Builds a model holding only the id, so the shared Get filters on ThemeId alone. An
            // id of 0 or less applies no filter at all.
            return Get(new ES_BIThemeModel { ThemeId = ThemeId }, dbName);
        }

        /// <summary>
        /// 得到一个对象实体
        /// </summary>
        public static ES_BIThemeModel Get(ES_BIThemeModel model, string dbName)
        {
            // The "where 1=1" lets every optional filter below start with "and". BuiltIn is cast
            // to int so it maps to the model the same way on every read.
            StringBuilder strSql = new StringBuilder("select ThemeId, cast(BuiltIn as int) as BuiltIn, ThemeName, PreviewPic, TopStyle, LeftNavStyle, PanelStyle, WorkZoneStyle, BGPic, ComponentTitleStyle, ComponentContentStyle, ComponentBGPic, IsDefault, Styles, PreviewPicImg, BGPicImg        \t\t\r\n\t\t\t\t    \tfrom ES_BITheme  with (nolock) \r\n\t\t\t           where 1=1 ");
            if (model != null)
            {
                // Zero or negative ids and IsDefault values mean "no filter" rather than a match
                // on 0.
                if (model.ThemeId > 0)
                {
                    strSql.Append(" and ThemeId = @ThemeId ");
                }

                if (!string.IsNullOrWhiteSpace(model.ThemeName))
                {
                    // Text filters use LIKE with the value passed unchanged, so callers supply any
                    // % or _ wildcards themselves. ESCAPE '''' makes a single quote the escape
                    // character.
                    strSql.Append(" and ThemeName like @ThemeName ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.PreviewPic))
                {
                    strSql.Append(" and PreviewPic like @PreviewPic ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.TopStyle))
                {
                    strSql.Append(" and TopStyle like @TopStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.LeftNavStyle))
                {
                    strSql.Append(" and LeftNavStyle like @LeftNavStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.PanelStyle))
                {
                    strSql.Append(" and PanelStyle like @PanelStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.WorkZoneStyle))
                {
                    strSql.Append(" and WorkZoneStyle like @WorkZoneStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.BGPic))
                {
                    strSql.Append(" and BGPic like @BGPic ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ComponentTitleStyle))
                {
                    strSql.Append(" and ComponentTitleStyle like @ComponentTitleStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ComponentContentStyle))
                {
                    strSql.Append(" and ComponentContentStyle like @ComponentContentStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ComponentBGPic))
                {
                    strSql.Append(" and ComponentBGPic like @ComponentBGPic ESCAPE '''' ");
                }
                if (model.IsDefault > 0)
                {
                    strSql.Append(" and IsDefault = @IsDefault ");
                }

            }
            try
            {
                // The model doubles as the parameter object, so each @name in the appended filters
                // binds to the property of the same name.
                var modelRes = DBWrapper.GetModel<ES_BIThemeModel>(strSql.ToString(), dbName, model);
                if (modelRes != null)
                {
                    // Loading a theme can backfill image bytes into the row or rewrite missing
                    // picture files before the model is returned.
                    RefreshImg(modelRes, dbName);
                }
                return modelRes;
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BIThemeDAL.Get=>" + "ThemeId:" + model.ThemeId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
        }

        /// <summary>
        /// Keeps image bytes and files in step in both directions. Missing bytes are read from disk
        /// and saved through Update, and missing files are recreated from the stored bytes.
        /// </summary>
        private static void RefreshImg(ES_BIThemeModel model, string dbName)
        {
            bool isUpdateImg = false;
            // The configured upload setting with its "UpFiles" segment removed is the base that
            // stored picture paths are joined onto.
            string uploadFolder = ConfigHelper.GetValue("Upload").Replace(Path.DirectorySeparatorChar + "UpFiles", "");
            // A blank picture path, or one GetUploadPath rejects, becomes null and is skipped in
            // every step below.
            string bgPicPath = string.IsNullOrWhiteSpace(model.BGPic) ? null : GetUploadPath(uploadFolder, model.BGPic);
            string previewPicPath = string.IsNullOrWhiteSpace(model.PreviewPic) ? null : GetUploadPath(uploadFolder, model.PreviewPic);
            // Bytes are loaded only when the row has none, so existing stored images are never
            // replaced from disk here.
            if (model.BGPicImg == null && bgPicPath != null)
            {
                isUpdateImg = true;
                model.BGPicImg = FileHelper.GetFileBytes(bgPicPath);
            }
            if (model.PreviewPicImg == null && previewPicPath != null)
            {
                isUpdateImg = true;
                model.PreviewPicImg = FileHelper.GetFileBytes(previewPicPath);
            }
            // Update also writes every other non-blank field and IsDefault from the loaded model,
            // which rewrites them with their current values. Its exceptions are logged inside
            // Update.
            if (isUpdateImg)
                Update(model, dbName);
            //如果文件不存在就重新生成
            if (bgPicPath != null && !FileHelper.IsExist(bgPicPath) && model.BGPicImg != null)
            {
                // Runs after the backfill, so bytes just read from disk are not written back. Only
                // a missing file with stored bytes is regenerated.
                FileHelper.WriteFile(bgPicPath, model.BGPicImg);
            }
            if (previewPicPath != null && !FileHelper.IsExist(previewPicPath) && model.PreviewPicImg != null)
            {
                FileHelper.WriteFile(previewPicPath, model.PreviewPicImg);
            }
        }

        /// <summary>
        /// Resolves a stored relative path against the upload folder. The full path is returned
        /// only when it lies inside that folder, otherwise null.
        /// </summary>
        private static string GetUploadPath(string uploadFolder, string relativePath)
        {
            // An empty folder setting falls back to the current directory. The prefix always ends
            // with a separator, so a sibling folder whose name merely starts the same way does not
            // match.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(uploadFolder) ? "." : uploadFolder);
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // Folder and relative path are concatenated as-is, with no separator inserted.
            // GetFullPath then collapses any ".." segments before the prefix check.
            string fullPath = Path.GetFullPath(uploadFolder + relativePath);
            // Example: a relative path that climbs out through ".." resolves outside the base,
            // fails the ordinal StartsWith check and yields null.
            return fullPath.StartsWith(prefix, StringComparison.Ordinal) ? fullPath : null;
        }

        /// <summary>
        /// 得到一个对象实体
        /// </summary>
        public static List<ES_BIThemeModel> GetList(ES_BIThemeModel model, string dbName)
        {
            // Uses the same filters and LIKE rules as Get but returns every matching row.
            StringBuilder strSql = new StringBuilder("select ThemeId, cast(BuiltIn as int) as BuiltIn, ThemeName, PreviewPic, TopStyle, LeftNavStyle, PanelStyle, WorkZoneStyle, BGPic, ComponentTitleStyle, ComponentContentStyle, ComponentBGPic, IsDefault, Styles, PreviewPicImg, BGPicImg         \t\t\t\r\n\t\t\t\t    \tfrom ES_BITheme with (nolock) \r\n\t\t\t           where 1=1 ");
            if (model != null)
            {
                if (model.ThemeId > 0)
                {
                    strSql.Append(" and ThemeId = @ThemeId ");
                }

                if (!string.IsNullOrWhiteSpace(model.ThemeName))
                {
                    strSql.Append(" and ThemeName like @ThemeName ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.PreviewPic))
                {
                    strSql.Append(" and PreviewPic like @PreviewPic ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.TopStyle))
                {
                    strSql.Append(" and TopStyle like @TopStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.LeftNavStyle))
                {
                    strSql.Append(" and LeftNavStyle like @LeftNavStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.PanelStyle))
                {
                    strSql.Append(" and PanelStyle like @PanelStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.WorkZoneStyle))
                {
                    strSql.Append(" and WorkZoneStyle like @WorkZoneStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.BGPic))
                {
                    strSql.Append(" and BGPic like @BGPic ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ComponentTitleStyle))
                {
                    strSql.Append(" and ComponentTitleStyle like @ComponentTitleStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ComponentContentStyle))
                {
                    strSql.Append(" and ComponentContentStyle like @ComponentContentStyle ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ComponentBGPic))
                {
                    strSql.Append(" and ComponentBGPic like @ComponentBGPic ESCAPE '''' ");
                }
                if (model.IsDefault > 0)
                {
                    strSql.Append(" and IsDefault = @IsDefault ");
                }

            }
            try
            {
                var list = DBWrapper.GetList<ES_BIThemeModel>(strSql.ToString(), dbName, model);
                foreach (var modelRes in list)
                {
                    // Each returned row is refreshed in turn, so a large list can cause one Update
                    // and file write per row.
                    RefreshImg(modelRes, dbName);
                }
                return list;
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BIThemeDAL.GetList=>" + "ThemeId:" + model.ThemeId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
        }

        /// <summary>
        /// Marks one theme as the default by clearing the flag everywhere and then setting it on
        /// the given id, in that order.
        /// </summary>
        public static int ApplyTheme(int themeId, string dbName)
        {
            int result = 0;
            try
            {
                // This first statement has no WHERE, so every row is cleared, including the target
                // row.
                result = DBWrapper.UpdateModel("update ES_BITheme set IsDefault=0", dbName, null);
                // Only the second statement's result is returned. An unknown id leaves no default
                // theme and returns whatever UpdateModel reports for zero matched rows.
                result = DBWrapper.UpdateModel("update ES_BITheme set IsDefault=1 where ThemeId = @ThemeId", dbName, new { ThemeId = themeId });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BIThemeDAL.Update=>" + "ThemeId:" + themeId, ex);
            }
            return result;
        }
    }
}
