/*
 * Reads and writes watermark settings rows in ES_BIWaterMark through DBWrapper, using the model as
 * the SQL parameter source. Errors are logged and turned into 0 or null, except for a null model
 * passed to Update, which throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CLDBCommon;
using MiviBex.Common;
using MiviBex.Model;
using System.Net.Sockets;
using System.Linq;

namespace MiviBex.DAL
{
    /// <summary>
    /// 类ES_BIWaterMarkDAL。
    /// </summary>
    public class ES_BIWaterMarkDAL
    {
        /// <summary>
        /// 更新一条数据
        /// </summary>
        public static int Update(ES_BIWaterMarkModel model, string dbName)
        {
            int result = 0;
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update ES_BIWaterMark set ");
            // Unlike the theme update, all seven settings columns are always written, so any null
            // property overwrites the stored value.
            strSql.Append(" WaterWord = @WaterWord , ");
            strSql.Append(" FontFamily = @FontFamily , ");
            strSql.Append(" FontStyle = @FontStyle , ");
            strSql.Append(" FontSize = @FontSize , ");
            strSql.Append(" Alpha = @Alpha , ");
            strSql.Append(" Position = @Position , ");
            strSql.Append(" Color = @Color , ");
            // Removes the final ", " so the SET list ends cleanly before the WHERE clause.
            strSql.Remove(strSql.Length - 2, 2);
            strSql.Append(" where Id=@Id  ");
            try
            {
                result = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BIWaterMarkDAL.Update=>" + "ThemeId:" + model.Id + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return result;
        }

        /// <summary>
        /// 得到一个对象实体
        /// </summary>
        public static ES_BIWaterMarkModel Get(ES_BIWaterMarkModel model, string dbName)
        {
            // Only Id can narrow the query. A null model or an Id of 0 or less reads without any
            // filter.
            StringBuilder strSql = new StringBuilder("select Id, WaterWord, FontFamily, FontStyle, FontSize, Alpha, Position, Color       \t\t\r\n\t\t\t\t    \tfrom ES_BIWaterMark  with (nolock) \r\n\t\t\t           where 1=1 ");
            if (model != null)
            {
                if (model.Id > 0)
                {
                    strSql.Append(" and Id = @Id ");
                }

            }
            try
            {
                return DBWrapper.GetModel<ES_BIWaterMarkModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BIWaterMarkDAL.Get=>" + "ThemeId:" + model.Id + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
        }
    }
}
