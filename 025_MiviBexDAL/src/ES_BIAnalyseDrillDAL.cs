/*
 * Reads and writes rows of the ES_BIAnalyseDrill table by building SQL text from a model object
 * and handing it, together with the model as the parameter source, to DBWrapper for the named
 * database. Insert, update, delete, single-record and list reads each build their own statement.
 * Update and both reads add a clause only for model fields that are set. Any database exception is
 * logged with the model serialized to JSON and then swallowed, so callers learn of failure only
 * from the return value: 0, null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MiviBex.Common;
using MiviBex.Model;
using CLDBCommon;


namespace MiviBex.DAL
{
	/// <summary>
    /// ES_BIAnalyseDrillDAL
	/// </summary>
	public class ES_BIAnalyseDrillDAL
	{
		/// <summary>
		/// 新增
		/// </summary>
		public static int Add(ES_BIAnalyseDrillModel model,string dbName)
		{
            // Stays 0 when the insert throws, so a 0 result means the row was not added.
            int ret = 0;
            // DrillId is not in the column list, so the table supplies it. The trailing select
            // @@IDENTITY makes the batch also return the last identity value generated in the
            // session, and ret takes whatever AddModel returns for this batch.
            string insertSql = new StringBuilder(@"insert into ES_BIAnalyseDrill(		
           					    CId, Name, Type, Level1TableFldId, Level2TableFldId, Level3TableFldId, Level4TableFldId, CodeTableFldId, CodeRange, CodeShowTableFldId, KeyTableFldId, KeyParentTableFldId, KeyShowTableFldId, Auto, StdId)
					 	  values (
            			    @CId,@Name,@Type,@Level1TableFldId,@Level2TableFldId,@Level3TableFldId,@Level4TableFldId,@CodeTableFldId,@CodeRange,@CodeShowTableFldId,@KeyTableFldId,@KeyParentTableFldId,@KeyShowTableFldId,@Auto,@StdId); select @@IDENTITY").ToString();
            //不同数据库转换
            if (DBFactory.DBMSType == DBMSTypes.Oracle || DBFactory.DBMSType == DBMSTypes.DM)
            {
                // On Oracle and DM the boolean Auto parameter is wrapped in a CASE that yields bit
                // literal 1 or 0. This rewrites the string after it is built, so every occurrence
                // of the text "@Auto" is replaced.
                insertSql = insertSql.Replace("@Auto", "case when @Auto then b'1' else b'0' end");
            }
            try
            {
                // The model is passed as the source for the @ placeholders, so each placeholder
                // name must match a model property.
                ret = DBWrapper.AddModel(insertSql, dbName, model);
            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, so ret keeps its initial 0.
                LogHelper.Error("ES_BIAnalyseDrillDAL.Add=>DrillId:" + model.DrillId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            return ret;
        }

		/// <summary>
		/// 更新
		/// </summary>
        public static int Update(ES_BIAnalyseDrillModel model, string dbName)
		{
            int ret = 0;
            // A null model throws before any SQL is built. The other methods do not check first;
            // they only catch exceptions raised around the database call.
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }
            StringBuilder strSql=new StringBuilder();
			strSql.Append("update ES_BIAnalyseDrill set ");
			// Each column is written only when its model value is non-zero or non-blank, so Update
			// cannot set a column to 0 or to an empty string. Auto is never in this list, so
			// Update never changes it.
			if(model.CId!=0)
			{
                strSql.Append(" CId = @CId , ");
			}
			if(!string.IsNullOrWhiteSpace(model.Name))
			{
                strSql.Append(" Name = @Name , ");
			}
			if(model.Type!=0)
			{
                strSql.Append(" Type = @Type , ");
			}
			if(model.Level1TableFldId!=0)
			{
                strSql.Append(" Level1TableFldId = @Level1TableFldId , ");
			}
			if(model.Level2TableFldId!=0)
			{
                strSql.Append(" Level2TableFldId = @Level2TableFldId , ");
			}
			if(model.Level3TableFldId!=0)
			{
                strSql.Append(" Level3TableFldId = @Level3TableFldId , ");
			}
			if(model.Level4TableFldId!=0)
			{
                strSql.Append(" Level4TableFldId = @Level4TableFldId , ");
			}
			if(model.CodeTableFldId!=0)
			{
                strSql.Append(" CodeTableFldId = @CodeTableFldId , ");
			}
			if(!string.IsNullOrWhiteSpace(model.CodeRange))
			{
                strSql.Append(" CodeRange = @CodeRange , ");
			}
			if(model.CodeShowTableFldId!=0)
			{
                strSql.Append(" CodeShowTableFldId = @CodeShowTableFldId , ");
			}
			if(model.KeyTableFldId!=0)
			{
                strSql.Append(" KeyTableFldId = @KeyTableFldId , ");
			}
			if(model.KeyParentTableFldId!=0)
			{
                strSql.Append(" KeyParentTableFldId = @KeyParentTableFldId , ");
			}
			if(model.KeyShowTableFldId!=0)
			{
                strSql.Append(" KeyShowTableFldId = @KeyShowTableFldId , ");
			}
			if(model.StdId!=0)
			{
                strSql.Append(" StdId = @StdId , ");
			}
			// Every fragment ends with " , ", so dropping the last two characters removes the
			// final comma. For example, with only Name set, "set  Name = @Name , " becomes "set
			// Name = @Name " before the where clause.
			strSql.Remove(strSql.Length - 2, 2);
            // The row is matched by model.DrillId, which is never part of the SET list.
            strSql.Append(" where DrillId=@DrillId ");
            try
            {
                // Returns what UpdateModel reports for the statement; stays 0 if it throws.
                ret = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseDrillDAL.Update=>DrillId:" + model.DrillId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            return ret;
        }

		/// <summary>
		/// 删除信息
		/// </summary>
        public static int Delete(int DrillId, string dbName)
		{
            // Removes the single row with this DrillId. The result is DeleteModel's return value,
            // or 0 after a logged exception, so 0 can mean either no match or a failure.
            string strSql = "delete from ES_BIAnalyseDrill where DrillId=@DrillId";
            try
            {
                return DBWrapper.DeleteModel(strSql, dbName, new { DrillId = DrillId});
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseDrillDAL.Delete=>DrillId:" + DrillId, e);
            }
            return 0;
        }
        /// <summary>
        /// 删除信息
        /// </summary>
        public static int DeleteByCId(int CId, string dbName)
        {
            // Removes every drill row with this CId, not just one.
            string strSql = "delete from ES_BIAnalyseDrill where CId=@CId";
            try
            {
                return DBWrapper.DeleteModel(strSql, dbName, new { CId = CId });
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseDrillDAL.Delete=>CId:" + CId, e);
            }
            return 0;
        }
        /// <summary>
        /// 获得记录
        /// </summary>
        public static ES_BIAnalyseDrillModel Get(int DrillId, string dbName)
        {
            // Builds a probe with only DrillId set, so only the DrillId condition is added. A
            // DrillId of 0 or less adds no condition at all.
            return Get(new ES_BIAnalyseDrillModel { DrillId = DrillId }, dbName);
        }

        /// <summary>
        /// 获得记录
        /// </summary>
        public static ES_BIAnalyseDrillModel Get(ES_BIAnalyseDrillModel model, string dbName)
        {
            // "where 1=1" lets each optional condition start with " and ". Auto is cast to int in
            // the result set. The nolock hint reads without taking shared locks, so uncommitted
            // rows can be returned.
            StringBuilder strSql = new StringBuilder(@"select DrillId, CId, Name, Type, Level1TableFldId, Level2TableFldId, Level3TableFldId, Level4TableFldId, CodeTableFldId, CodeRange, CodeShowTableFldId, KeyTableFldId, KeyParentTableFldId, KeyShowTableFldId, cast(Auto as int) as Auto, StdId  		
				    	from ES_BIAnalyseDrill  with (nolock) 
			           where 1=1 ");
            // With a null model no condition is added, so the query covers the whole table.
            if (model != null)
            {
                // Numeric fields filter only when greater than 0, so rows cannot be searched for a
                // zero or negative value. Type and Auto are never used as filters.
                if (model.DrillId > 0)
                {
                    strSql.Append(" and DrillId = @DrillId ");
                }
                if (model.CId > 0)
                {
                    strSql.Append(" and CId = @CId ");
                }
                if (!string.IsNullOrWhiteSpace(model.Name))
                {
                    // Uses LIKE with the single-quote character as escape character. No wildcards
                    // are added here, so a value without % or _ matches the whole column text.
                    strSql.Append(" and Name like @Name ESCAPE '''' ");
                }
                if (model.Level1TableFldId > 0)
                {
                    strSql.Append(" and Level1TableFldId = @Level1TableFldId ");
                }
                if (model.Level2TableFldId > 0)
                {
                    strSql.Append(" and Level2TableFldId = @Level2TableFldId ");
                }
                if (model.Level3TableFldId > 0)
                {
                    strSql.Append(" and Level3TableFldId = @Level3TableFldId ");
                }
                if (model.Level4TableFldId > 0)
                {
                    strSql.Append(" and Level4TableFldId = @Level4TableFldId ");
                }
                if (model.CodeTableFldId > 0)
                {
                    strSql.Append(" and CodeTableFldId = @CodeTableFldId ");
                }
                if (!string.IsNullOrWhiteSpace(model.CodeRange))
                {
                    strSql.Append(" and CodeRange like @CodeRange ESCAPE '''' ");
                }
                if (model.CodeShowTableFldId > 0)
                {
                    strSql.Append(" and CodeShowTableFldId = @CodeShowTableFldId ");
                }
                if (model.KeyTableFldId > 0)
                {
                    strSql.Append(" and KeyTableFldId = @KeyTableFldId ");
                }
                if (model.KeyParentTableFldId > 0)
                {
                    strSql.Append(" and KeyParentTableFldId = @KeyParentTableFldId ");
                }
                if (model.KeyShowTableFldId > 0)
                {
                    strSql.Append(" and KeyShowTableFldId = @KeyShowTableFldId ");
                }
               
                if (model.StdId > 0)
                {
                    strSql.Append(" and StdId = @StdId ");
                }
            }
            try
            {
                // GetModel maps the result to one ES_BIAnalyseDrillModel.
                return DBWrapper.GetModel<ES_BIAnalyseDrillModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseDrillDAL.Get=>DrillId:" + model.DrillId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            // Reached only after a logged exception, so null means the read failed.
            return null;
        }

        /// <summary>
        /// 获得记录列表
        /// </summary>
        public static List<ES_BIAnalyseDrillModel> GetList(ES_BIAnalyseDrillModel model, string dbName)
        {
            // Builds the same select and optional conditions as Get, but all matching rows are
            // mapped into a list.
            StringBuilder strSql = new StringBuilder(@"select DrillId, CId, Name, Type, Level1TableFldId, Level2TableFldId, Level3TableFldId, Level4TableFldId, CodeTableFldId, CodeRange, CodeShowTableFldId, KeyTableFldId, KeyParentTableFldId, KeyShowTableFldId, cast(Auto as int) as Auto, StdId  			
				    	from ES_BIAnalyseDrill with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.DrillId > 0)
                {
                    strSql.Append(" and DrillId = @DrillId ");
                }
                if (model.CId > 0)
                {
                    strSql.Append(" and CId = @CId ");
                }
                if (!string.IsNullOrWhiteSpace(model.Name))
                {
                    strSql.Append(" and Name like @Name ESCAPE '''' ");
                }
                if (model.Level1TableFldId > 0)
                {
                    strSql.Append(" and Level1TableFldId = @Level1TableFldId ");
                }
                if (model.Level2TableFldId > 0)
                {
                    strSql.Append(" and Level2TableFldId = @Level2TableFldId ");
                }
                if (model.Level3TableFldId > 0)
                {
                    strSql.Append(" and Level3TableFldId = @Level3TableFldId ");
                }
                if (model.Level4TableFldId > 0)
                {
                    strSql.Append(" and Level4TableFldId = @Level4TableFldId ");
                }
                if (model.CodeTableFldId > 0)
                {
                    strSql.Append(" and CodeTableFldId = @CodeTableFldId ");
                }
                if (!string.IsNullOrWhiteSpace(model.CodeRange))
                {
                    strSql.Append(" and CodeRange like @CodeRange ESCAPE '''' ");
                }
                if (model.CodeShowTableFldId > 0)
                {
                    strSql.Append(" and CodeShowTableFldId = @CodeShowTableFldId ");
                }
                if (model.KeyTableFldId > 0)
                {
                    strSql.Append(" and KeyTableFldId = @KeyTableFldId ");
                }
                if (model.KeyParentTableFldId > 0)
                {
                    strSql.Append(" and KeyParentTableFldId = @KeyParentTableFldId ");
                }
                if (model.KeyShowTableFldId > 0)
                {
                    strSql.Append(" and KeyShowTableFldId = @KeyShowTableFldId ");
                }
                
                if (model.StdId > 0)
                {
                    strSql.Append(" and StdId = @StdId ");
                }
            }
            try
            {
                return DBWrapper.GetList<ES_BIAnalyseDrillModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseDrillDAL.GetList=>DrillId:" + model.DrillId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            // After a failure callers get an empty list, never null, so a failed read cannot be
            // told apart from no matches.
            return new List<ES_BIAnalyseDrillModel>();
        }
    }
}
