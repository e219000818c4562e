/*
 * Reads and writes rows of the ES_BIComponent table through DBWrapper, changing the SQL text to
 * suit the active DBMSType before each call. Add and Update build their statements. On MySQL and
 * OscarSQL they wrap the five flag parameters in case expressions that give bit literals, and the
 * reads cast those same columns back to int. Get, and GetList when it is given a query model,
 * build a where clause from whichever filter fields are set and then pass each row found to
 * RefreshImg. RefreshImg may load StaticImg from a file in the upload folder and save it with
 * Update, or write the stored bytes back to that folder. Database errors are logged and turned
 * into 0 or null instead of being rethrown.
 */
using CLDBCommon;
using Newtonsoft.Json;
using MiviBex.Common;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace MiviBex.DAL
{
	/// <summary>
	/// A class with only static members: every method takes the database name and passes it to
	/// DBWrapper, so the caller chooses the database on each call.
	/// </summary>
	public class ES_BIComponentDAL
	{
		/// <summary>
		/// 插入
		/// </summary>
		/// <param name="model">参数</param> 
		/// <returns>返回新id</returns> 
		public static int Add(ES_BIComponentModel model, string dbName)
		{
			// Stays 0 when AddModel throws, so 0 tells the caller the insert did not happen.
			int result = default;
			// The {0} markers around Interval are filled in below. The select @@IDENTITY at the
			// end asks for the identity value of the row just inserted.
			string strSql = new StringBuilder("insert into ES_BIComponent(\t\t\r\n           \t\t\t   \t\t TableId, ObjId, Title, TitleHtml, ShowTitle, ParentCId, BGColor, HintStyle, {0}Interval{0}, SQLTxt, Type, StaticType, StaticTxt, StaticPic, StaticPicJump, StaticPageURL, StaticButtonType, StaticButtonPic, StaticButtonTheme, StaticButtonClick, StaticButtonJumpUrl, StaticButtonJumpWin, StaticButtonJumpParam, FilterType, FilterTableId, FilterTableFldIds, FilterOrderByFlds, FillterMultiSelect, FilterCond, ChartType, ChartStyle, ChartColor, ChartSize, ChartFontColor, Margin, DTFullData, Styles, DefaultVal, StaticImg)\r\n\t\t\t\t \t  values (\r\n            \t\t\t    @TableId,@ObjId,@Title,@TitleHtml,@ShowTitle,@ParentCId,@BGColor,@HintStyle,@Interval,@SQLTxt,@Type,@StaticType,@StaticTxt,@StaticPic,@StaticPicJump,@StaticPageURL,@StaticButtonType,@StaticButtonPic,@StaticButtonTheme,@StaticButtonClick,@StaticButtonJumpUrl,@StaticButtonJumpWin,@StaticButtonJumpParam,@FilterType,@FilterTableId,@FilterTableFldIds,@FilterOrderByFlds,@FillterMultiSelect,@FilterCond,@ChartType,@ChartStyle,@ChartColor,@ChartSize,@ChartFontColor,@Margin,@DTFullData,@Styles,@DefaultVal, @StaticImg); select @@IDENTITY").ToString();
			// On MySQL and OscarSQL each flag parameter becomes a case expression, so a boolean
			// value is stored as b'1' or b'0'.
			if (MiviBex.Common.DBFactory.DBMSType == DBMSTypes.MySQL || MiviBex.Common.DBFactory.DBMSType == DBMSTypes.OscarSQL)
			{
				// Replace changes every occurrence of the text, so any new parameter whose name
				// starts with one of these five names would be rewritten as well.
				strSql = strSql.Replace("@ShowTitle", "case when @ShowTitle then b'1' else b'0' end");
				strSql = strSql.Replace("@StaticButtonJumpWin", "case when @StaticButtonJumpWin then b'1' else b'0' end");
				strSql = strSql.Replace("@StaticButtonJumpParam", "case when @StaticButtonJumpParam then b'1' else b'0' end");
				strSql = strSql.Replace("@FillterMultiSelect", "case when @FillterMultiSelect then b'1' else b'0' end");
				strSql = strSql.Replace("@DTFullData", "case when @DTFullData then b'1' else b'0' end");
			}
			// string.Format puts a double quote around Interval on AniSQL and OscarSQL and nothing
			// elsewhere. Because of this, the statement text must contain no other braces.
			strSql = string.Format(strSql, MiviBex.Common.DBFactory.DBMSType == DBMSTypes.AniSQL || MiviBex.Common.DBFactory.DBMSType == DBMSTypes.OscarSQL ? "\"" : "");
			try
			{
				// Any failure is logged together with the model serialized as JSON and then
				// swallowed, so the method returns 0.
				result = MiviBex.Common.DBWrapper.AddModel(strSql, dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIComponentDAL.Add=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return result;
		}

		/// <summary>
		/// 更新
		/// </summary>
		/// <param name="model">参数</param>
		/// <returns>大于0成功</returns>
		public static int Update(ES_BIComponentModel model, string dbName)
		{
			// Remains 0 when UpdateModel throws.
			int result = default;
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}

			// Each assignment ends with a comma and a space, so the final two characters can be
			// cut off once the list is complete.
			var strSql = new StringBuilder();
			strSql.Append("update ES_BIComponent set ");
			// Numeric fields left at their default of 0 are not written, so an update never resets
			// them to zero. String fields tested with IsNullOrWhiteSpace likewise keep their
			// stored value when the model's value is blank.
			if (model.TableId != default)
			{
				strSql.Append(" TableId = @TableId , ");
			}
			if (model.ObjId != default)
			{
				strSql.Append(" ObjId = @ObjId , ");
			}
			// Title, TitleHtml, ShowTitle, ParentCId and BGColor are always assigned, so a null or
			// empty value in the model overwrites what the row holds.
			strSql.Append(" Title = @Title , ");
			strSql.Append(" TitleHtml = @TitleHtml , ");
			strSql.Append(" ShowTitle = @ShowTitle , ");
			strSql.Append(" ParentCId = @ParentCId , ");
			strSql.Append(" BGColor = @BGColor , ");
			if (string.IsNullOrWhiteSpace(model.HintStyle) == false)
			{
				strSql.Append(" HintStyle = @HintStyle , ");
			}
			// Interval is written only when it is non-zero. It takes the quoted form on AniSQL and
			// OscarSQL, matching Add and Get.
			if (model.Interval != 0)
			{
				if (MiviBex.Common.DBFactory.DBMSType == DBMSTypes.AniSQL || MiviBex.Common.DBFactory.DBMSType == DBMSTypes.OscarSQL)
				{
					strSql.Append(" \"Interval\" = @Interval , ");
				}
				else
				{
					strSql.Append(" Interval = @Interval , ");
				}					
			}
			strSql.Append(" SQLTxt = @SQLTxt , ");
			if (model.Type != default)
			{
				strSql.Append(" Type = @Type , ");
			}
			if (model.StaticType != default)
			{
				strSql.Append(" StaticType = @StaticType , ");
			}
			strSql.Append(" StaticTxt = @StaticTxt , ");
			if (string.IsNullOrWhiteSpace(model.StaticPic) == false)
			{
				strSql.Append(" StaticPic = @StaticPic , ");
			}
			if (string.IsNullOrWhiteSpace(model.StaticPicJump) == false)
			{
				strSql.Append(" StaticPicJump = @StaticPicJump , ");
			}
			if (string.IsNullOrWhiteSpace(model.StaticPageURL) == false)
			{
				strSql.Append(" StaticPageURL = @StaticPageURL , ");
			}
			if (model.StaticButtonType != default)
			{
				strSql.Append(" StaticButtonType = @StaticButtonType , ");
			}
			if (string.IsNullOrWhiteSpace(model.StaticButtonPic) == false)
			{
				strSql.Append(" StaticButtonPic = @StaticButtonPic , ");
			}
			if (model.StaticButtonTheme != default)
			{
				strSql.Append(" StaticButtonTheme = @StaticButtonTheme , ");
			}
			if (model.StaticButtonClick != default)
			{
				strSql.Append(" StaticButtonClick = @StaticButtonClick , ");
			}
			if (string.IsNullOrWhiteSpace(model.StaticButtonJumpUrl) == false)
			{
				strSql.Append(" StaticButtonJumpUrl = @StaticButtonJumpUrl , ");
			}
			// Both jump flags are set on every update whatever their value, as are
			// FillterMultiSelect, FilterCond, DTFullData and DefaultVal further down.
			strSql.Append("StaticButtonJumpWin = @StaticButtonJumpWin, ");
			strSql.Append("StaticButtonJumpParam = @StaticButtonJumpParam, ");
			if (model.FilterType != default)
			{
				strSql.Append(" FilterType = @FilterType , ");
			}
			if (model.FilterTableId != default)
			{
				strSql.Append(" FilterTableId = @FilterTableId , ");
			}
			if (string.IsNullOrWhiteSpace(model.FilterTableFldIds) == false)
			{
				strSql.Append(" FilterTableFldIds = @FilterTableFldIds , ");
			}
			strSql.Append(" FilterOrderByFlds = @FilterOrderByFlds , ");
			strSql.Append("FillterMultiSelect = @FillterMultiSelect, ");
			strSql.Append("FilterCond = @FilterCond, ");
			if (model.ChartType != default)
			{
				strSql.Append(" ChartType = @ChartType , ");
			}
			if (model.ChartStyle != default)
			{
				strSql.Append(" ChartStyle = @ChartStyle , ");
			}
			if (string.IsNullOrWhiteSpace(model.ChartColor) == false)
			{
				strSql.Append(" ChartColor = @ChartColor , ");
			}
			if (string.IsNullOrWhiteSpace(model.ChartSize) == false)
			{
				strSql.Append(" ChartSize = @ChartSize , ");
			}
			strSql.Append(" ChartFontColor = @ChartFontColor , ");
			if (string.IsNullOrWhiteSpace(model.Margin) == false)
			{
				strSql.Append(" Margin = @Margin , ");
			}
			if (string.IsNullOrWhiteSpace(model.Styles) == false)
			{
				strSql.Append(" Styles = @Styles , ");
			}
			strSql.Append("DTFullData = @DTFullData , ");
			strSql.Append("DefaultVal = @DefaultVal , ");
			// StaticImg is written only when it holds bytes, so a null image keeps what the row
			// already stores. RefreshImg depends on this when it saves an image it has just
			// loaded.
			if (model.StaticImg != null)
			{
				strSql.Append(" StaticImg = @StaticImg , ");
			}
			// Drops the comma and space after the last assignment. At least five assignments are
			// always appended above, so the cut never reaches the set keyword.
			strSql.Remove(strSql.Length - 2, 2);
			// The model's CId picks the row. CId is never in the set list, so this method cannot
			// change it.
			strSql.Append(" where CId=@CId ");

			var sql = strSql.ToString();
			// Uses the same flag rewrite as Add. It is applied to the finished text so that every
			// flag assignment is reached.
			if (MiviBex.Common.DBFactory.DBMSType == DBMSTypes.MySQL || MiviBex.Common.DBFactory.DBMSType == DBMSTypes.OscarSQL)
			{
				sql = sql.Replace("@ShowTitle", "case when @ShowTitle then b'1' else b'0' end");
				sql = sql.Replace("@StaticButtonJumpWin", "case when @StaticButtonJumpWin then b'1' else b'0' end");
				sql = sql.Replace("@StaticButtonJumpParam", "case when @StaticButtonJumpParam then b'1' else b'0' end");
				sql = sql.Replace("@FillterMultiSelect", "case when @FillterMultiSelect then b'1' else b'0' end");
				sql = sql.Replace("@DTFullData", "case when @DTFullData then b'1' else b'0' end");
			}

			// On failure the error is logged with the model as JSON and 0 is returned.
			try
			{
				result = MiviBex.Common.DBWrapper.UpdateModel(sql, dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIComponentDAL.Update=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return result;
		}

		/// <summary>
		/// 删除
		/// </summary>
		/// <param name="CId">CId</param>
		/// <returns>大于0成功</returns>
		public static int Delete(int CId, string dbName)
		{
			string strSql = "delete from ES_BIComponent where CId=@CId";

			try
			{
				// The anonymous object supplies the @CId parameter. An exception is logged and the
				// method then returns 0.
				return MiviBex.Common.DBWrapper.DeleteModel(strSql, dbName, new { CId });
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIComponentDAL.Delete=>CId:" + CId.ToString(), ex);
			}
			return 0;
		}

		/// <summary>
		/// 从上传目录中初始化静态图片
		/// </summary>
		private static void RefreshImg(ES_BIComponentModel model, string dbName)
		{
			// Set only when StaticImg is loaded from disk, so the row is saved back only in that
			// case.
			bool bModify = false;
			// The Upload setting with every UpFiles segment removed becomes the base that the
			// picture paths are appended to. For example, a setting of /srv/site/UpFiles becomes
			// /srv/site, and a StaticPic of /UpFiles/a.png then reads /srv/site/UpFiles/a.png.
			string uploadPath = MiviBex.Common.ConfigHelper.GetValue("Upload").Replace(System.IO.Path.DirectorySeparatorChar.ToString() + "UpFiles", "");
			// Only a row with no stored image is filled. StaticPic takes precedence:
			// StaticButtonPic is read only when StaticPic is blank.
			if (model.StaticImg == null)
			{
				if (string.IsNullOrWhiteSpace(model.StaticPic) == false)
				{
					// The name is checked against the base folder before any file is read.
					if (IsInUploadPath(uploadPath, model.StaticPic))
					{
						bModify = true;
						model.StaticImg = FileHelper.GetFileBytes(uploadPath + model.StaticPic);
					}
				}
				else if (string.IsNullOrWhiteSpace(model.StaticButtonPic) == false)
				{
					if (IsInUploadPath(uploadPath, model.StaticButtonPic))
					{
						bModify = true;
						model.StaticImg = FileHelper.GetFileBytes(uploadPath + model.StaticButtonPic);
					}
				}
			}
			if (bModify)
			{
				// Update writes StaticImg because it is now non-null. Its return value is ignored,
				// and any failure stays in the log.
				Update(model, dbName);
			}
			// The reverse direction: when the referenced file is missing from disk but the row
			// holds image bytes, those bytes are written to that path.
			if (string.IsNullOrWhiteSpace(model.StaticPic) == false && IsInUploadPath(uploadPath, model.StaticPic) && FileHelper.IsExist(uploadPath + model.StaticPic) == false)
			{
				if (model.StaticImg != null)
				{
					FileHelper.WriteFile(uploadPath + model.StaticPic, model.StaticImg);
				}
			}
			// Restores the button picture the same way, from the same StaticImg bytes that were
			// used for StaticPic.
			if (string.IsNullOrWhiteSpace(model.StaticButtonPic) == false && IsInUploadPath(uploadPath, model.StaticButtonPic) && FileHelper.IsExist(uploadPath + model.StaticButtonPic) == false)
			{
				if (model.StaticImg != null)
				{
					FileHelper.WriteFile(uploadPath + model.StaticButtonPic, model.StaticImg);
				}
			}
		}

		/// <summary>
		/// 判断文件是否位于上传目录中
		/// </summary>
		private static bool IsInUploadPath(string uploadPath, string fileName)
		{
			// A .. segment with either kind of separator rejects the name at once, before any path
			// is resolved.
			foreach (var part in fileName.Split('/', '\\'))
			{
				if (part == "..")
				{
					return false;
				}
			}
			// With no base folder there is nothing to compare against, so any name without a ..
			// segment is accepted.
			if (string.IsNullOrEmpty(uploadPath))
			{
				return true;
			}
			// Both paths are made absolute. Trailing separators are trimmed from the base, so a
			// base of /srv/site/ is compared as /srv/site.
			string basePath = System.IO.Path.GetFullPath(uploadPath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
			string fullPath = System.IO.Path.GetFullPath(uploadPath + fileName);
			// Accepted when the resolved file path begins with the base path, compared ordinally
			// and ignoring case.
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// 查询单一实体对象
		/// </summary>
		/// <param name="CId">CId</param>
		/// <returns>返回实体对象</returns>
		public static ES_BIComponentModel Get(int CId, string dbName)
		{
			// Wraps the id in an otherwise empty query model, so only the CId filter applies.
			return Get(new ES_BIComponentModel { CId = CId }, dbName);
		}

		/// <summary>
		/// 查询单一实体对象
		/// </summary>
		/// <param name="model">查询条件</param>
		/// <returns>返回实体对象</returns>
		public static ES_BIComponentModel Get(ES_BIComponentModel model, string dbName)
		{
			// The flag columns are cast to int so every DBMS returns a number for the model. {0}
			// quotes Interval as in Add, and where 1=1 lets every filter start with and.
			StringBuilder strSql = new StringBuilder("select CId, TableId, ObjId, Title, TitleHtml, cast(ShowTitle as int) as ShowTitle, ParentCId, BGColor, HintStyle, {0}Interval{0}, SQLTxt, Type, StaticType, StaticTxt, StaticPic, StaticPicJump, StaticPageURL, StaticButtonType, StaticButtonPic, StaticButtonTheme, StaticButtonClick, StaticButtonJumpUrl, cast(StaticButtonJumpWin as int) as StaticButtonJumpWin, cast(StaticButtonJumpParam as int) as StaticButtonJumpParam, FilterType, FilterTableId, FilterTableFldIds, FilterOrderByFlds, cast(FillterMultiSelect as int) as FillterMultiSelect, FilterCond, ChartType, ChartStyle, ChartColor, ChartSize, ChartFontColor, Margin, cast(DTFullData as int) as DTFullData, Styles, DefaultVal, StaticImg \r\n\t\t\t\t    \tfrom ES_BIComponent  with (nolock) \r\n\t\t\t           where 1=1 ");
			// A null model adds no filters, so the query reads the whole table.
			if (model != null)
			{
				// Numeric filters apply only to values above zero, so 0 or a negative value means
				// no filter.
				if (model.CId > 0)
				{
					strSql.Append(" and CId = @CId ");
				}
				if (model.TableId > 0)
				{
					strSql.Append(" and TableId = @TableId ");
				}
				if (model.ObjId > 0)
				{
					strSql.Append(" and ObjId = @ObjId ");
				}
				if (!string.IsNullOrWhiteSpace(model.Title))
				{
					// String filters use like with the value as given, so the caller supplies any
					// wildcards. ESCAPE '''' names the single quote as the escape character.
					strSql.Append(" and Title like @Title ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.TitleHtml))
				{
					strSql.Append(" and TitleHtml like @TitleHtml ESCAPE '''' ");
				}
				if (model.ParentCId > 0)
				{
					strSql.Append(" and ParentCId = @ParentCId ");
				}
				if (!string.IsNullOrWhiteSpace(model.BGColor))
				{
					strSql.Append(" and BGColor like @BGColor ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.HintStyle))
				{
					strSql.Append(" and HintStyle like @HintStyle ESCAPE '''' ");
				}
				// Interval is quoted by the same AniSQL and OscarSQL rule as in the insert.
				if (model.Interval > 0)
				{
					if (MiviBex.Common.DBFactory.DBMSType == DBMSTypes.AniSQL || MiviBex.Common.DBFactory.DBMSType == DBMSTypes.OscarSQL)
					{
						strSql.Append(" and \"Interval\" = @Interval ");
					}
					else
					{
						strSql.Append(" and Interval = @Interval ");
					}
				}
				if (!string.IsNullOrWhiteSpace(model.SQLTxt))
				{
					strSql.Append(" and SQLTxt like @SQLTxt ESCAPE '''' ");
				}
				if (model.Type > 0)
				{
					strSql.Append(" and Type = @Type ");
				}
				if (model.StaticType > 0)
				{
					strSql.Append(" and StaticType = @StaticType ");
				}
				if (!string.IsNullOrWhiteSpace(model.StaticTxt))
				{
					strSql.Append(" and StaticTxt like @StaticTxt ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.StaticPic))
				{
					strSql.Append(" and StaticPic like @StaticPic ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.StaticPicJump))
				{
					strSql.Append(" and StaticPicJump like @StaticPicJump ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.StaticPageURL))
				{
					strSql.Append(" and StaticPageURL like @StaticPageURL ESCAPE '''' ");
				}
				if (model.StaticButtonType > 0)
				{
					strSql.Append(" and StaticButtonType = @StaticButtonType ");
				}
				if (!string.IsNullOrWhiteSpace(model.StaticButtonPic))
				{
					strSql.Append(" and StaticButtonPic like @StaticButtonPic ESCAPE '''' ");
				}
				if (model.StaticButtonTheme > 0)
				{
					strSql.Append(" and StaticButtonTheme = @StaticButtonTheme ");
				}
				if (model.StaticButtonClick > 0)
				{
					strSql.Append(" and StaticButtonClick = @StaticButtonClick ");
				}
				if (!string.IsNullOrWhiteSpace(model.StaticButtonJumpUrl))
				{
					strSql.Append(" and StaticButtonJumpUrl like @StaticButtonJumpUrl ESCAPE '''' ");
				}
				if (model.FilterType > 0)
				{
					strSql.Append(" and FilterType = @FilterType ");
				}
				if (model.FilterTableId > 0)
				{
					strSql.Append(" and FilterTableId = @FilterTableId ");
				}
				if (!string.IsNullOrWhiteSpace(model.FilterTableFldIds))
				{
					strSql.Append(" and FilterTableFldIds like @FilterTableFldIds ESCAPE '''' ");
				}
				if (model.ChartType > 0)
				{
					strSql.Append(" and ChartType = @ChartType ");
				}
				if (model.ChartStyle > 0)
				{
					strSql.Append(" and ChartStyle = @ChartStyle ");
				}
				if (!string.IsNullOrWhiteSpace(model.ChartColor))
				{
					strSql.Append(" and ChartColor like @ChartColor ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.ChartSize))
				{
					strSql.Append(" and ChartSize like @ChartSize ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.ChartFontColor))
				{
					strSql.Append(" and ChartFontColor like @ChartFontColor ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.Margin))
				{
					strSql.Append(" and Margin like @Margin ESCAPE '''' ");
				}
			}
			try
			{
				// The model is the parameter source for every filter appended above. string.Format
				// runs only after the filters are added, and none of them contain braces.
				var result = MiviBex.Common.DBWrapper.GetModel<ES_BIComponentModel>(string.Format(strSql.ToString(), MiviBex.Common.DBFactory.DBMSType == DBMSTypes.AniSQL || MiviBex.Common.DBFactory.DBMSType == DBMSTypes.OscarSQL ? "\"" : ""), dbName, model);
				if (result != null)
				{
					// A row that is found goes through RefreshImg before it is returned, which may
					// read or write an image file and update the row.
					RefreshImg(result, dbName);
				}
				return result;
			}
			catch (Exception ex)
			{
				// Errors are logged and the method returns null, just as when no row is found.
				LogHelper.Error("ES_BIComponentDAL.Get=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}

		/// <summary>
		/// 查询实体集合
		/// </summary>
		/// <param name="model">查询条件</param>
		/// <returns>返回实体集合</returns>
		public static List<ES_BIComponentModel> GetList(ES_BIComponentModel model, string dbName)
		{
			// Uses the same column list and filters as Get, but returns every matching row.
			StringBuilder strSql = new StringBuilder("select CId, TableId, ObjId, Title, TitleHtml, cast(ShowTitle as int) as ShowTitle, ParentCId, BGColor, HintStyle, {0}Interval{0}, SQLTxt, Type, StaticType, StaticTxt, StaticPic, StaticPicJump, StaticPageURL, StaticButtonType, StaticButtonPic, StaticButtonTheme, StaticButtonClick, StaticButtonJumpUrl, cast(StaticButtonJumpWin as int) as StaticButtonJumpWin, cast(StaticButtonJumpParam as int) as StaticButtonJumpParam, FilterType, FilterTableId, FilterTableFldIds, FilterOrderByFlds, cast(FillterMultiSelect as int) as FillterMultiSelect, FilterCond, ChartType, ChartStyle, ChartColor, ChartSize, ChartFontColor, Margin, cast(DTFullData as int) as DTFullData, Styles, DefaultVal, StaticImg \r\n\t\t\t\t    \tfrom ES_BIComponent with (nolock) \r\n\t\t\t           where 1=1 ");
			if (model != null)
			{
				if (model.CId > 0)
				{
					strSql.Append(" and CId = @CId ");
				}
				if (model.TableId > 0)
				{
					strSql.Append(" and TableId = @TableId ");
				}
				if (model.ObjId > 0)
				{
					strSql.Append(" and ObjId = @ObjId ");
				}
				if (!string.IsNullOrWhiteSpace(model.Title))
				{
					strSql.Append(" and Title like @Title ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.TitleHtml))
				{
					strSql.Append(" and TitleHtml like @TitleHtml ESCAPE '''' ");
				}
				if (model.ParentCId > 0)
				{
					strSql.Append(" and ParentCId = @ParentCId ");
				}
				if (!string.IsNullOrWhiteSpace(model.BGColor))
				{
					strSql.Append(" and BGColor like @BGColor ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.HintStyle))
				{
					strSql.Append(" and HintStyle like @HintStyle ESCAPE '''' ");
				}
				if (model.Interval > 0)
				{
					if (MiviBex.Common.DBFactory.DBMSType == DBMSTypes.AniSQL || MiviBex.Common.DBFactory.DBMSType == DBMSTypes.OscarSQL)
					{
						strSql.Append(" and \"Interval\" = @Interval ");
					}
					else
					{
						strSql.Append(" and Interval = @Interval ");
					}
						
				}
				if (string.IsNullOrWhiteSpace(model.SQLTxt) == false)
				{
					strSql.Append(" and SQLTxt like @SQLTxt ESCAPE '''' ");
				}
				if (model.Type > 0)
				{
					strSql.Append(" and Type = @Type ");
				}
				if (model.StaticType > 0)
				{
					strSql.Append(" and StaticType = @StaticType ");
				}
				if (string.IsNullOrWhiteSpace(model.StaticTxt) == false)
				{
					strSql.Append(" and StaticTxt like @StaticTxt ESCAPE '''' ");
				}
				if (string.IsNullOrWhiteSpace(model.StaticPic) == false)
				{
					strSql.Append(" and StaticPic like @StaticPic ESCAPE '''' ");
				}
				if (string.IsNullOrWhiteSpace(model.StaticPicJump) == false)
				{
					strSql.Append(" and StaticPicJump like @StaticPicJump ESCAPE '''' ");
				}
				if (string.IsNullOrWhiteSpace(model.StaticPageURL) == false)
				{
					strSql.Append(" and StaticPageURL like @StaticPageURL ESCAPE '''' ");
				}
				if (model.StaticButtonType > 0)
				{
					strSql.Append(" and StaticButtonType = @StaticButtonType ");
				}
				if (string.IsNullOrWhiteSpace(model.StaticButtonPic) == false)
				{
					strSql.Append(" and StaticButtonPic like @StaticButtonPic ESCAPE '''' ");
				}
				if (model.StaticButtonTheme > 0)
				{
					strSql.Append(" and StaticButtonTheme = @StaticButtonTheme ");
				}
				if (model.StaticButtonClick > 0)
				{
					strSql.Append(" and StaticButtonClick = @StaticButtonClick ");
				}
				if (string.IsNullOrWhiteSpace(model.StaticButtonJumpUrl) == false)
				{
					strSql.Append(" and StaticButtonJumpUrl like @StaticButtonJumpUrl ESCAPE '''' ");
				}
				if (model.FilterType > 0)
				{
					strSql.Append(" and FilterType = @FilterType ");
				}
				if (model.FilterTableId > 0)
				{
					strSql.Append(" and FilterTableId = @FilterTableId ");
				}
				if (string.IsNullOrWhiteSpace(model.FilterTableFldIds) == false)
				{
					strSql.Append(" and FilterTableFldIds like @FilterTableFldIds ESCAPE '''' ");
				}
				if (model.ChartType > 0)
				{
					strSql.Append(" and ChartType = @ChartType ");
				}
				if (model.ChartStyle > 0)
				{
					strSql.Append(" and ChartStyle = @ChartStyle ");
				}
				if (string.IsNullOrWhiteSpace(model.ChartColor) == false)
				{
					strSql.Append(" and ChartColor like @ChartColor ESCAPE '''' ");
				}
				if (string.IsNullOrWhiteSpace(model.ChartSize) == false)
				{
					strSql.Append(" and ChartSize like @ChartSize ESCAPE '''' ");
				}
				if (string.IsNullOrWhiteSpace(model.ChartFontColor) == false)
				{
					strSql.Append(" and ChartFontColor like @ChartFontColor ESCAPE '''' ");
				}
				if (string.IsNullOrWhiteSpace(model.Margin) == false)
				{
					strSql.Append(" and Margin like @Margin ESCAPE '''' ");
				}
			}
			try
			{
				var result = MiviBex.Common.DBWrapper.GetList<ES_BIComponentModel>(string.Format(strSql.ToString(), MiviBex.Common.DBFactory.DBMSType == DBMSTypes.AniSQL || MiviBex.Common.DBFactory.DBMSType == DBMSTypes.OscarSQL ? "\"" : ""), dbName, model);
				// Rows go through RefreshImg only when a query model was given; with a null model
				// the rows are returned exactly as read.
				if (model != null)
				{
					foreach (var item in result)
					{
						RefreshImg(item, dbName);
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				// A failure is logged and gives null, not an empty list.
				LogHelper.Error("ES_BIComponentDAL.GetList=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}

		/// <summary>
		/// 获取数据表
		/// </summary>
		public static DataTable GetTable(string tableName, string sql, string dbName, ES_SesLogModel user, ref string errMsg)
		{
			// Runs the given SQL text through ExecuteReader and names the result tableName. On
			// failure the exception message goes to errMsg and null is returned.
			try
			{
				return MiviBex.Common.DBWrapper.ExecuteReader(sql, dbName, tableName);
			}
			catch (Exception ex)
			{
				errMsg = ex.Message;
				LogHelper.Error("ES_BIComponentDAL.GetTable=>tableName:" + tableName + ", sql:" + sql, ex);
			}
			return null;
		}
	}
}
