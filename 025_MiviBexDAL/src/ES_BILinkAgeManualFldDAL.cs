/*
 * Maps rows of ES_BILinkAgeManualFld, the field pairs (TableFldId to DesTableFldId) that belong to
 * a manual, to ES_BILinkAgeManualFldModel through DBWrapper. A row is identified by ManualId and
 * TableFldId together, and Delete removes all rows of one manual at once. As with the other DAL
 * classes, each SQL parameter binds to a model property of the same name. Database errors are
 * logged and returned as 0 or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiviBex.Model;
using MiviBex.Common;

namespace MiviBex.DAL
{
    /// <summary>
    /// 数据访问帮助类
    /// </summary>
    public class ES_BILinkAgeManualFldDAL
    {
        /// <summary>
        /// 对ES_BILinkAgeManualFld表 进行添加
        /// </summary>
        /// <param name="model">ES_BILinkAgeManualFld参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        public static int Add(ES_BILinkAgeManualFldModel model, string dbName)
        {
            int result = 0;
            // The batch has no select @@IDENTITY, so it produces no identity value; the row is
            // identified by the ManualId and TableFldId it was given.
            StringBuilder sqlStr = new StringBuilder(@"insert into ES_BILinkAgeManualFld(		
           		   		 ManualId, TableFldId, DesTableFldId)
				 	  values (
            			    @ManualId,@TableFldId,@DesTableFldId);");
            try
            {
               result = DBWrapper.AddModel(sqlStr.ToString (), dbName, model);
            }
            catch (Exception ex)
            {
                // Logged only; the caller receives 0.
                LogHelper.Error("ES_BILinkAgeManualFldDAL.Add=>ManualId:" + model.ManualId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return result;
        }

        /// <summary>
        /// 对ES_BILinkAgeManualFld表 进行更新
        /// </summary>
        /// <param name="model">ES_BILinkAgeManualFld参数实体</param>
        /// <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static int Update(ES_BILinkAgeManualFldModel model, string dbName)
        {
            int result = 0;
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }

            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append(@"update ES_BILinkAgeManualFld set ");
            // A value of 0 leaves that column out of the SET list, in the same way as the other
            // Update methods.
            if (model.ManualId != 0)
            {
                sqlStr.Append(@" ManualId = @ManualId , ");
            }

            if (model.TableFldId != 0)
            {
                sqlStr.Append(@" TableFldId = @TableFldId , ");
            }

            if (model.DesTableFldId != 0)
            {
                sqlStr.Append(@" DesTableFldId = @DesTableFldId , ");
            }

            sqlStr.Remove(sqlStr.Length - 2, 2);
            // The SET and WHERE parts bind the same @ManualId and @TableFldId, so the key columns
            // are only written back with the values they already match. In effect only
            // DesTableFldId changes, on the row with that key pair.
            sqlStr.Append(@" where ManualId = @ManualId and TableFldId = @TableFldId ");
            try
            {
               result=DBWrapper.UpdateModel(sqlStr.ToString(), dbName,model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BILinkAgeManualFldDAL.Update=>ManualId:" + model.ManualId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return result;
        }

        /// <summary>
        /// 根据ManualId删除数据
        /// </summary>
        /// <param name="ManualId">参数名</param>
        /// <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        public static int Delete(int ManualId, string dbName)
        {
            // Removes every field row of the manual, not one pair. Callers that rewrite a manual's
            // fields can delete them all and add them again.
            string sqlStr = @"delete from ES_BILinkAgeManualFld where ManualId=@ManualId";
            try
            {
              return  DBWrapper.DeleteModel(sqlStr, dbName, new { ManualId = ManualId });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BILinkAgeManualFldDAL.Delete=>ManualId:" + ManualId.ToString(), ex);
            }

            return 0;
        }



        /// <summary>
        /// 根据ManualId获取对象信息
        /// </summary>
        /// <param name="ManualId">参数名</param>
        /// <param name="dbName">数据库名</param>
        /// <returns>ES_BILinkAgeManualFldModel对象</returns>
        public static ES_BILinkAgeManualFldModel Get(int ManualId, string dbName)
        {
            // Only ManualId is set, so the result is one field row of that manual, as mapped by
            // GetModel.
            var model = new ES_BILinkAgeManualFldModel() { ManualId = ManualId };

            return Get(model, dbName);
        }

        /// <summary>
        /// 根据条件获取单条数据
        /// </summary>
        /// <param name="model">ES_BILinkAgeManualFld参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>ES_BILinkAgeManualFldModel对象</returns>
        public static ES_BILinkAgeManualFldModel Get(ES_BILinkAgeManualFldModel model, string dbName)
        {
            // Filters apply only to positive values; a null model leaves just "where 1=1".
            var sqlStr = new StringBuilder(@"select ManualId, TableFldId, DesTableFldId    		
				    	from ES_BILinkAgeManualFld  with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.ManualId > 0)
                {
                    sqlStr.Append(@" and ManualId = @ManualId ");
                }

                if (model.TableFldId > 0)
                {
                    sqlStr.Append(@" and TableFldId = @TableFldId ");
                }

                if (model.DesTableFldId > 0)
                {
                    sqlStr.Append(@" and DesTableFldId = @DesTableFldId ");
                }

            }

            try
            {
                return  DBWrapper.GetModel<ES_BILinkAgeManualFldModel>(sqlStr.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BILinkAgeManualFldDAL.Get=>ManualId:" + model.ManualId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return null;
        }


        /// <summary>
        /// 根据条件获取数据列表
        /// </summary>
        /// <param name="model">ES_BILinkAgeManualFld参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>ES_BILinkAgeManualFldModel对象列表</returns>
        public static List<ES_BILinkAgeManualFldModel> GetList(ES_BILinkAgeManualFldModel model, string dbName)
        {
            // Selects flat field rows with no join. ES_BILinkAgeManualDAL.GetList gets the same
            // rows attached to their manuals.
            var sqlStr = new StringBuilder(@"select ManualId, TableFldId, DesTableFldId   			
				    	from ES_BILinkAgeManualFld with (nolock) 
			           where 1=1 ");

            if (model != null)
            {
                if (model.ManualId > 0)
                {
                    sqlStr.Append(@" and ManualId = @ManualId ");
                }

                if (model.TableFldId > 0)
                {
                    sqlStr.Append(@" and TableFldId = @TableFldId ");
                }

                if (model.DesTableFldId > 0)
                {
                    sqlStr.Append(@" and DesTableFldId = @DesTableFldId ");
                }

            }

            try
            {
                // Returns DBWrapper's list, or null after a logged error.
                return  DBWrapper.GetList<ES_BILinkAgeManualFldModel>(sqlStr.ToString(), dbName,model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BILinkAgeManualFldDAL.GetList=>ManualId:" + model.ManualId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return null;
        }
    }
}
