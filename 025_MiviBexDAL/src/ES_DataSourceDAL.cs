/*
 * Reads rows of the ES_DataSource table through DBWrapper: a single record matched by a filter
 * model, or every row. Get turns each field of the model that holds a real value into an extra
 * WHERE condition and passes the same model as the parameter source, so the @ names in the SQL
 * must match the model's property names. Both methods log any exception through LogHelper and
 * return null instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;

using MiviBex.Model;
using MiviBex.Common;

using Newtonsoft.Json;

namespace MiviBex.DAL
{
    public class ES_DataSourceDAL
    {




        /// <summary>
        /// Builds the query from the non-default fields of model. Numeric fields count only when
        /// greater than 0, and strings only when not null or whitespace. With a null model no
        /// condition is added and the query spans the whole table.
        /// </summary>
        public static ES_DataSourceModel Get(ES_DataSourceModel model, string dbName)
        {
            // The "where 1=1" base lets every optional filter be appended with a leading "and",
            // whichever one comes first. "with (nolock)" reads without taking shared locks, so
            // uncommitted rows can be returned.
            System.Text.StringBuilder strSql = new System.Text.StringBuilder(@"select DsId, DsName, DsType, DbmsType, DataSrc, Port, UId, Pwd, Db, LnkServerName, SubType, SupportTrans, CreTime, State, JoinType  		
			    	from ES_DataSource  with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.DsId > 0)
                {
                    strSql.Append(@" and DsId = @DsId ");
                }
                // String filters use LIKE, so a % or _ inside the field value acts as a wildcard
                // unless it follows the escape character named in the ESCAPE clause. For example,
                // DsName "sales" matches only "sales", while "sales%" also matches "sales01".
                if (!string.IsNullOrWhiteSpace(model.DsName))
                {
                    strSql.Append(@" and DsName like @DsName ESCAPE '''' ");
                }
                if (model.DsType > 0)
                {
                    strSql.Append(@" and DsType = @DsType ");
                }
                if (model.DbmsType > 0)
                {
                    strSql.Append(@" and DbmsType = @DbmsType ");
                }
                if (!string.IsNullOrWhiteSpace(model.DataSrc))
                {
                    strSql.Append(@" and DataSrc like @DataSrc ESCAPE '''' ");
                }
                if (model.Port > 0)
                {
                    strSql.Append(@" and Port = @Port ");
                }
                if (!string.IsNullOrWhiteSpace(model.UId))
                {
                    strSql.Append(@" and UId like @UId ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.Pwd))
                {
                    strSql.Append(@" and Pwd like @Pwd ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.Db))
                {
                    strSql.Append(@" and Db like @Db ESCAPE '''' ");
                }
            if (!string.IsNullOrWhiteSpace(model.LnkServerName))
                {
                    strSql.Append(@" and LnkServerName like @LnkServerName ESCAPE '''' ");
                }
                if (model.SubType > 0)
                {
                    strSql.Append(@" and SubType = @SubType ");
                }
                if (model.SupportTrans > 0)
                {
                    strSql.Append(@" and SupportTrans = @SupportTrans ");
                }
                if (model.State > 0)
                {
                    strSql.Append(@" and State = @State ");
                }
                if (model.JoinType > 0)
                {
                    strSql.Append(@" and JoinType = @JoinType ");
                }
            }

            try
            {
                // The filter model supplies the values for the @ placeholders; any exception is
                // logged below and the method falls through to return null.
                return DBWrapper.GetModel<ES_DataSourceModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception err)
            {
                // With a null model the DsId part of the message is left empty.
                LogHelper.Error("ES_DataSourceDAL.Get=>DsId:" + (model == null ? string.Empty : model.DsId.ToString()), err);
            }
            return null;
        }


        public static List<ES_DataSourceModel> GetList(string dbName)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder(@"select DsId, DsName, DsType, DbmsType, DataSrc, Port, UId, Pwd, Db, LnkServerName, SubType, SupportTrans, CreTime, State, JoinType  			
			    	from ES_DataSource with (nolock)");

            try
            {
                // No filter is applied, so every row of ES_DataSource is requested; the parameter
                // object is null because the SQL has no placeholders.
                return DBWrapper.GetList<ES_DataSourceModel>(strSql.ToString(), dbName, null);
            }
            catch (Exception err)
            {
                LogHelper.Error("ES_DataSourceDAL.GetList", err);
            }
            return null;
        }


    }

}
