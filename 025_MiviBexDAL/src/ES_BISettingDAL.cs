/*
 * Reads and writes ES_BISetting, which the code treats as a single settings record: no key is
 * selected, filtered or passed. Update rewrites Title, Styles and Icon on every row, and Get runs
 * an unfiltered select and returns one mapped model. Errors are logged and returned as 0 or null.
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
    public class ES_BISettingDAL
    {
        /// <summary>
        /// 对ES_BISetting表 进行添加
        /// </summary>
        /// <param name="model">ES_BISetting参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        public static int Add(ES_BISettingModel model, string dbName)
        {
            int result = 0;
            StringBuilder sqlStr = new StringBuilder(@"insert into ES_BISetting(		
           		   		 Title, Styles, Icon)
				 	  values (
            			    @Title,@Styles,@Icon);");
            try
            {
               result = DBWrapper.AddModel(sqlStr.ToString (), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BISettingDAL.Add=>model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return result;
        }

        /// <summary>
        /// 对ES_BISetting表 进行更新
        /// </summary>
        /// <param name="model">ES_BISetting参数实体</param>
        /// <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static int Update(ES_BISettingModel model, string dbName)
        {
            int result = 0;
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }

            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append(@"update ES_BISetting set ");
            // All three columns are always written, so a null or empty property overwrites the
            // stored value.
            sqlStr.Append(@" Title = @Title , ");
            sqlStr.Append(@" Styles = @Styles , ");
            sqlStr.Append(@" Icon = @Icon , ");
            // Removes the trailing ", " after Icon, the same trim as in the other Update methods.
            sqlStr.Remove(sqlStr.Length - 2, 2);
            // "where 1=1" matches every row, so the update applies to the whole table and returns
            // the number of rows affected.
            sqlStr.Append(@" where 1=1  ");
            try
            {
               result=DBWrapper.UpdateModel(sqlStr.ToString(), dbName,model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BISettingDAL.Update=>model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return result;
        }


        /// <summary>
        /// 根据条件获取单条数据
        /// </summary>
        ///  <param name="dbName">数据库名</param>
        /// <returns>ES_BISettingModel对象</returns>
        public static ES_BISettingModel Get( string dbName)
        {
            var sqlStr = new StringBuilder(@"select Title, Styles, Icon   		
				    	from ES_BISetting  with (nolock) 
			           where 1=1 ");
            
            try
            {
                // No parameters are passed because the query has none; the model comes from the
                // first row GetModel maps.
                return  DBWrapper.GetModel<ES_BISettingModel>(sqlStr.ToString(), dbName, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BISettingDAL.Get=>" , ex);
            }

            return null;
        }


    }
}
