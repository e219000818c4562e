/*
 * Maps rows of ES_BILinkAgeManual to ES_BILinkAgeManualModel through DBWrapper. Every method
 * writes its own SQL text and passes the model or an anonymous object as the parameter source, so
 * each @Name in the SQL must match a property of that object. Database exceptions are caught and
 * logged with the model serialized to JSON, and then 0 or null is returned, so callers see a
 * failure the same way as an empty result. Get(int) builds a model that holds only ManualId and
 * hands it to Get(model). GetList joins ES_BILinkAgeManualFld and folds the child rows into
 * FldList, one entry per manual.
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
    public class ES_BILinkAgeManualDAL
    {
        /// <summary>
        /// 对ES_BILinkAgeManual表 进行添加
        /// </summary>
        /// <param name="model">ES_BILinkAgeManual参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        public static int Add(ES_BILinkAgeManualModel model, string dbName)
        {
            int result = 0;
            // The trailing select @@IDENTITY runs in the same batch as the insert, so the batch
            // also yields the identity value that this insert generated.
            StringBuilder sqlStr = new StringBuilder(@"insert into ES_BILinkAgeManual(		
           		   		 ManualName, ActionType, ActionAFId, DesCId, DesChildCId, CId)
				 	  values (
            			    @ManualName,@ActionType,@ActionAFId,@DesCId,@DesChildCId,@CId); select @@IDENTITY");
            try
            {
               result = DBWrapper.AddModel(sqlStr.ToString (), dbName, model);
            }
            catch (Exception ex)
            {
                // The error is only logged, so result stays 0 and the caller gets 0 on failure.
                LogHelper.Error("ES_BILinkAgeManualDAL.Add=>ManualId:" + model.ManualId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return result;
        }

        /// <summary>
        /// 对ES_BILinkAgeManual表 进行更新
        /// </summary>
        /// <param name="model">ES_BILinkAgeManual参数实体</param>
        /// <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static int Update(ES_BILinkAgeManualModel model, string dbName)
        {
            int result = 0;
            // A null model is the one case that throws; database errors below are logged and turn
            // into a return value of 0.
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }

            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append(@"update ES_BILinkAgeManual set ");
            // Text that is blank and numbers that are 0 mean "leave the column as it is", so a
            // partly filled model only changes the columns it sets.
            if (!string.IsNullOrWhiteSpace(model.ManualName))
            {
                sqlStr.Append(@" ManualName = @ManualName , ");
            }

            if (model.ActionType != 0)
            {
                sqlStr.Append(@" ActionType = @ActionType , ");
            }

            // ActionAFId is always written, even when it is 0, so the SET list is never empty.
            sqlStr.Append(@" ActionAFId = @ActionAFId , ");
            if (model.DesCId != 0)
            {
                sqlStr.Append(@" DesCId = @DesCId , ");
            }

            if (model.DesChildCId != 0)
            {
                sqlStr.Append(@" DesChildCId = @DesChildCId , ");
            }

            if (model.CId != 0)
            {
                sqlStr.Append(@" CId = @CId , ");
            }

            // Every fragment ends in ", ", so removing the last two characters drops the final
            // comma. For example, "set  ActionAFId = @ActionAFId , " becomes "set  ActionAFId =
            // @ActionAFId " before the where clause is added.
            sqlStr.Remove(sqlStr.Length - 2, 2);
            sqlStr.Append(@" where ManualId=@ManualId ");
            try
            {
               result=DBWrapper.UpdateModel(sqlStr.ToString(), dbName,model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BILinkAgeManualDAL.Update=>ManualId:" + model.ManualId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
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
            string sqlStr = @"delete from ES_BILinkAgeManual where ManualId=@ManualId";
            try
            {
              // This statement affects ES_BILinkAgeManual only; field rows with this ManualId are
              // removed through ES_BILinkAgeManualFldDAL.Delete.
              return  DBWrapper.DeleteModel(sqlStr, dbName, new { ManualId = ManualId });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BILinkAgeManualDAL.Delete=>ManualId:" + ManualId.ToString(), ex);
            }

            return 0;
        }


        /// <summary>
        /// Deletes every manual whose CId matches, and returns the count from
        /// DBWrapper.DeleteModel, or 0 after a logged error.
        /// </summary>
        public static int DeleteByCId( int CId, string dbName)
        {
            string sqlStr = @"delete from ES_BILinkAgeManual where CId=@CId";
            try
            {
              return  DBWrapper.DeleteModel(sqlStr, dbName, new { CId = CId });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BILinkAgeManualDAL.DeleteByCId=>CId:" +  CId.ToString(), ex);
            }

            return 0;
        }
        /// <summary>
        /// 根据ManualId获取对象信息
        /// </summary>
        /// <param name="ManualId">参数名</param>
        /// <param name="dbName">数据库名</param>
        /// <returns>ES_BILinkAgeManualModel对象</returns>
        public static ES_BILinkAgeManualModel Get(int ManualId, string dbName)
        {
            // All other filter properties keep their default values, which Get(model) ignores, so
            // only ManualId filters the query.
            var model = new ES_BILinkAgeManualModel() { ManualId = ManualId };

            return Get(model, dbName);
        }

        /// <summary>
        /// 根据条件获取单条数据
        /// </summary>
        /// <param name="model">ES_BILinkAgeManual参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>ES_BILinkAgeManualModel对象</returns>
        public static ES_BILinkAgeManualModel Get(ES_BILinkAgeManualModel model, string dbName)
        {
            // "where 1=1" lets every optional filter below start with " and " no matter which of
            // them are added.
            var sqlStr = new StringBuilder(@"select ManualId, ManualName, ActionType, ActionAFId, DesCId, DesChildCId, CId  		
				    	from ES_BILinkAgeManual  with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                // A filter is added only for positive values, so 0 means "any". A null model adds
                // no filter and queries the whole table.
                if (model.ManualId > 0)
                {
                    sqlStr.Append(@" and ManualId = @ManualId ");
                }

                if (!string.IsNullOrWhiteSpace(model.ManualName))
                {
                    // ManualName is used as a LIKE pattern just as it is given, with a single
                    // quote declared as the escape character. The caller supplies any % or _
                    // wildcards.
                    sqlStr.Append(@" and ManualName like @ManualName ESCAPE '''' ");
                }

                if (model.ActionType > 0)
                {
                    sqlStr.Append(@" and ActionType = @ActionType ");
                }

                if (model.DesCId > 0)
                {
                    sqlStr.Append(@" and DesCId = @DesCId ");
                }

                if (model.DesChildCId > 0)
                {
                    sqlStr.Append(@" and DesChildCId = @DesChildCId ");
                }

                if (model.CId > 0)
                {
                    sqlStr.Append(@" and CId = @CId ");
                }

            }

            try
            {
                // GetModel receives the same model as its parameter source, so @ManualId,
                // @ManualName and the others bind to its property values.
                return  DBWrapper.GetModel<ES_BILinkAgeManualModel>(sqlStr.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BILinkAgeManualDAL.Get=>ManualId:" + model.ManualId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return null;
        }


        /// <summary>
        /// 根据条件获取数据列表
        /// </summary>
        /// <param name="model">ES_BILinkAgeManual参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>ES_BILinkAgeManualModel对象列表</returns>
        public static List<ES_BILinkAgeManualModel> GetList(ES_BILinkAgeManualModel model, string dbName)
        {
            // ManualId is the last lm column and comes before TableFldId, so the split at
            // TableFldId puts every manual column into the first object and only the field columns
            // into the second.
            var sqlStr = new StringBuilder(@"select lm.ManualName, lm.ActionType, lm.ActionAFId, lm.DesCId, lm.DesChildCId, lm.CId, lm.ManualId, lmf.TableFldId, lmf.DesTableFldId   			
				    	from ES_BILinkAgeManual as lm with (nolock) 
                        left join ES_BILinkAgeManualFld as lmf with (nolock) on lm.ManualId=lmf.ManualId
			           where 1=1 ");



            if (model != null)
            {
                if (model.ManualId > 0)
                {
                    sqlStr.Append(@" and lm.ManualId = @ManualId ");
                }

                if (!string.IsNullOrWhiteSpace(model.ManualName))
                {
                    sqlStr.Append(@" and lm.ManualName like @ManualName ESCAPE '''' ");
                }

                if (model.ActionType > 0)
                {
                    sqlStr.Append(@" and lm.ActionType = @ActionType ");
                }

                if (model.DesCId > 0)
                {
                    sqlStr.Append(@" and lm.DesCId = @DesCId ");
                }

                if (model.DesChildCId > 0)
                {
                    sqlStr.Append(@" and lm.DesChildCId = @DesChildCId ");
                }

                if (model.CId > 0)
                {
                    sqlStr.Append(@" and lm.CId = @CId ");
                }


            }

            try
            {
                Dictionary<int, ES_BILinkAgeManualModel> dictionary = new Dictionary<int, ES_BILinkAgeManualModel>();
                // Each joined row calls the mapper with the manual part (lm) and the field part
                // (lmf). A manual with N field rows arrives N times.
                DBWrapper.Query<ES_BILinkAgeManualModel, ES_BILinkAgeManualFldModel, ES_BILinkAgeManualModel>(sqlStr.ToString(), dbName,
                   (lm, lmf) =>
                   {
                       // The join selects no ManualId for the field part, so it is copied from the
                       // parent row.
                       if (lmf != null)
                       {
                           lmf.ManualId = lm.ManualId;
                       }
                       ES_BILinkAgeManualModel entity;
                       // The first row for a ManualId becomes the kept entity, and later rows only
                       // add their field to it. This relies on FldList being non-null on a new
                       // model.
                       if (!dictionary.TryGetValue(lm.ManualId, out entity))
                       {
                           dictionary.Add(lm.ManualId, entity = lm);
                       }
                      
                       if (lmf != null)
                       {
                           entity.FldList.Add(lmf);
                       }
                       return lm;
                   },
                   model, splitOn: "TableFldId").AsList();
                // Example: manual 5 with fields 10 and 11, plus manual 6 with none, gives three
                // joined rows and returns two models, FldList [10, 11] and an empty one.
                return dictionary.Values.AsList();
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BILinkAgeManualDAL.GetList=>ManualId:" + model.ManualId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return null;
        }
    }
}
