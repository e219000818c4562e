/*
 * Reads the system settings table ES_SysInfo. Get returns a single row as an ES_SysInfoModel.
 * GetList returns the rows that match whichever fields of an example model carry a value. Both
 * build SQL text in SQL Server form and pass it, with a connection name, to DBWrapper, which runs
 * it and fills the model type from the columns. Database errors are logged through LogHelper and
 * end in a null result instead of an exception, so callers get null both when a query fails and,
 * for Get, possibly when nothing is found.
 */
namespace MiviBex.DAL
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using MiviBex.Model;
    using MiviBex.Common;

    /// <summary>
    /// 数据操作类:ESSysInfo
    /// </summary>
    public class ES_SysInfoDAL
    {
        #region 单表查询
        /// <summary>
        /// 获取系统参数
        /// </summary>
        public static ES_SysInfoModel Get()
        {
            // The column list here is the same as in GetList, so a new column has to be added to
            // both texts before either method reads it. Only one row is read and there is no ORDER
            // BY, so if the table holds several rows, the row returned is the one the database
            // yields first.
            string sqlText = new StringBuilder("select TOP 1 Id, UpdTime, Version, UseSmtp, SmtpServer, SmtpPort, SmtpAuth, SmtpUseSsl, SmtpMaxNum, EmailSender, EmailAddress, EmailPassword, UseSms, UseIm, Spec, SysPwd, TimeOut, LoginImage, LoginNewsUrl, LoginTitle, CustomIcon, UseOtpAuth, OtpConfName, OtpConf, SavePwd, UseNfs, LoginHeaderImage, LoginWindowCaption, RegUserEnabled, ResetPwd, HasLoginTitle  \t\t\r\n\t\t\t\t    \tfrom ES_SysInfo  with (nolock)").ToString();
            // PostgreSQL has no TOP clause, so the text is rewritten: "TOP 1" is removed from the
            // select and " limit 1 " is appended after the table, which keeps the one-row result.
            if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.PostgreSQL)
            {
                sqlText = sqlText.Replace("TOP 1", "") + " limit 1 ";
            }
            try
            {
                // Settings are read through the connection named "ESSystem". No parameter object
                // is passed because the query has no @ names.
                return DBWrapper.GetModel<ES_SysInfoModel>(sqlText, "ESSystem", null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_SysInfoDAL.Get", ex);
            }
            // Reached only after an exception has been logged; a table with no rows returns
            // whatever DBWrapper.GetModel gives for that case.
            return null;
        }
        #endregion

        #region 列表查询
        /// <summary>
        /// 根据指定条件查询集合
        /// </summary>
        /// <param name="model">数据的过滤条件</param>
        public static List<ES_SysInfoModel> GetList(ES_SysInfoModel model)
        {
            // "where 1=1" lets every filter below start with " and " whether or not an earlier one
            // was added. An integer field filters only when it is above 0, and a string field only
            // when it is not null, empty or whitespace, so 0, negative and blank values can never
            // be searched for. Strings are compared with LIKE, integers with equality, and all
            // conditions are joined with AND.
            StringBuilder strSql = new StringBuilder("select Id, UpdTime, Version, UseSmtp, SmtpServer, SmtpPort, SmtpAuth, SmtpUseSsl, SmtpMaxNum, EmailSender, EmailAddress, EmailPassword, UseSms, UseIm, Spec, SysPwd, TimeOut, LoginImage, LoginNewsUrl, LoginTitle, CustomIcon, UseOtpAuth, OtpConfName, OtpConf, SavePwd, UseNfs, LoginHeaderImage, LoginWindowCaption, RegUserEnabled, ResetPwd, HasLoginTitle  \t\t\t\r\n\t\t\t\t    \tfrom ES_SysInfo with (nolock) \r\n\t\t\t           where 1=1 ");
            // A null model adds no condition, so every row of ES_SysInfo is returned.
            if (model != null)
            {
                if (model.Id > 0)
                    strSql.Append(" and Id = @Id ");
                if (!string.IsNullOrWhiteSpace(model.Version))
                    strSql.Append(" and Version like @Version ESCAPE '''' ");
                if (model.UseSmtp > 0)
                    strSql.Append(" and UseSmtp = @UseSmtp ");
                if (!string.IsNullOrWhiteSpace(model.SmtpServer))
                    strSql.Append(" and SmtpServer like @SmtpServer ESCAPE '''' ");
                if (model.SmtpPort > 0)
                    strSql.Append(" and SmtpPort = @SmtpPort ");
                if (model.SmtpAuth > 0)
                    strSql.Append(" and SmtpAuth = @SmtpAuth ");
                if (model.SmtpUseSsl > 0)
                    strSql.Append(" and SmtpUseSsl = @SmtpUseSsl ");
                if (model.SmtpMaxNum > 0)
                    strSql.Append(" and SmtpMaxNum = @SmtpMaxNum ");
                if (!string.IsNullOrWhiteSpace(model.EmailSender))
                    strSql.Append(" and EmailSender like @EmailSender ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.EmailAddress))
                    strSql.Append(" and EmailAddress like @EmailAddress ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.EmailPassword))
                    strSql.Append(" and EmailPassword like @EmailPassword ESCAPE '''' ");
                if (model.UseSms > 0)
                    strSql.Append(" and UseSms = @UseSms ");
                if (model.UseIm > 0)
                    strSql.Append(" and UseIm = @UseIm ");
                if (!string.IsNullOrWhiteSpace(model.Spec))
                    strSql.Append(" and Spec like @Spec ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.SysPwd))
                    strSql.Append(" and SysPwd like @SysPwd ESCAPE '''' ");
                if (model.TimeOut > 0)
                    strSql.Append(" and TimeOut = @TimeOut ");
                // LoginImage, CustomIcon, LoginHeaderImage, OtpConf and UpdTime are selected but
                // have no filter, so they cannot narrow the result.
                if (!string.IsNullOrWhiteSpace(model.LoginNewsUrl))
                    strSql.Append(" and LoginNewsUrl like @LoginNewsUrl ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LoginTitle))
                    strSql.Append(" and LoginTitle like @LoginTitle ESCAPE '''' ");
                if (model.UseOtpAuth > 0)
                    strSql.Append(" and UseOtpAuth = @UseOtpAuth ");
                if (!string.IsNullOrWhiteSpace(model.OtpConfName))
                    strSql.Append(" and OtpConfName like @OtpConfName ESCAPE '''' ");
                if (model.SavePwd > 0)
                    strSql.Append(" and SavePwd = @SavePwd ");
                if (model.UseNfs > 0)
                    strSql.Append(" and UseNfs = @UseNfs ");
                if (!string.IsNullOrWhiteSpace(model.LoginWindowCaption))
                    strSql.Append(" and LoginWindowCaption like @LoginWindowCaption ESCAPE '''' ");
                if (model.RegUserEnabled > 0)
                    strSql.Append(" and RegUserEnabled = @RegUserEnabled ");
                if (model.ResetPwd > 0)
                    strSql.Append(" and ResetPwd = @ResetPwd ");
                if (model.HasLoginTitle > 0)
                    strSql.Append(" and HasLoginTitle = @HasLoginTitle ");
            }
            try
            {
                // Unlike Get, this reads through the connection named "MIVIBEX". The model is
                // passed as the parameter object that supplies the @ names used above.
                return DBWrapper.GetList<ES_SysInfoModel>(strSql.ToString(), "MIVIBEX", model);
            }
            catch (Exception ex)
            {
                // With a null model, model?.Id yields null and the message simply ends after
                // "Id:", so logging itself cannot throw.
                LogHelper.Error("ES_SysInfoDAL.GetList=>Id:" + model?.Id.ToString(), ex);
            }
            return null;
        }
        #endregion
    }
}
