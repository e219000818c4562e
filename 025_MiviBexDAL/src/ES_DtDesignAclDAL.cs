/*
 * Reads and writes rows of the ES_DtDesignAcl table through Common.DBWrapper, with one static
 * method per operation and each taking the target database name. Add and Update bind their
 * parameters from the model's properties. Get and GetList build a WHERE clause from whichever
 * numeric model fields are above zero, so a zero field puts no filter on that column. Exceptions
 * from the database calls are logged with LogHelper and swallowed, leaving 0 or null as the
 * result. Update also throws ArgumentNullException before any SQL runs when the model is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiviBex.Common;

namespace MiviBex.DAL
{
	/// <summary>
	/// 数据访问类:ES_DtDesignAcl
	/// </summary>
	public class ES_DtDesignAclDAL
	{
	
		/// <summary>
		/// 对应Add方法的静态方法 by SQL And Model 
		/// <param name="model">Model</summary>
		/// <returns></returns>
		public static int Add(Model.ES_DtDesignAclModel model, string dbName )
		{
		    int result = 0;
		    // DBWrapper.AddModel binds the @-named placeholders from the model's properties of the
		    // same names. The tabs and line breaks inside the string are only whitespace in the
		    // SQL.
		    StringBuilder sql = new StringBuilder("insert into ES_DtDesignAcl(\t\t\r\n           \t\t\t   \t\t UserId, DtId, qry, rewrite, map, dgn, analysis, TableId)\r\n\t\t\t\t \t  values (\r\n            \t\t\t    @UserId,@DtId,@qry,@rewrite,@map,@dgn,@analysis,@TableId);");
		    try
            {
                result = Common.DBWrapper.AddModel(sql.ToString(), dbName, model);
            }
            catch(Exception ex)
            {
                // The failure is logged with the model serialized as JSON and then swallowed, so
                // the caller gets the initial 0 instead of an exception.
                LogHelper.Error("ES_DtDesignAclDAL.Add=>UserId:"+(model.UserId.ToString())+", model:"+Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
			return result;
		}

		
		/// <summary>
		/// 对应Update方法的静态方法 by SQL And Model 
		/// <param name="model">Model</summary>
		public static int Update(Model.ES_DtDesignAclModel model, string dbName )
		{
		    int result = 0;
            if(model == null){
				throw new ArgumentNullException("model","参数不能为空");
			}
		    StringBuilder sql = new StringBuilder();
			sql.Append("update ES_DtDesignAcl set ");
			sql.Append(" qry = @qry , ");
			sql.Append(" rewrite = @rewrite , ");
			sql.Append(" map = @map , ");
			sql.Append(" dgn = @dgn , ");
			sql.Append(" analysis = @analysis , ");
			// Strips the trailing comma and space left by the last assignment, so " analysis =
			// @analysis , " becomes " analysis = @analysis " and the WHERE clause that follows is
			// valid SQL. Any SET line added after analysis must stay above this trim.
			sql.Remove(sql.Length - 2, 2);
			// Rows are matched on UserId and TableId together. DtId is neither set nor matched.
			sql.Append(" where  UserId=@UserId and  TableId = @TableId ");
			try {
			    result = Common.DBWrapper.UpdateModel(sql.ToString(), dbName, model);
            }
            catch(Exception ex)
            {
                LogHelper.Error("ES_DtDesignAclDAL.Update=>UserId:"+(model.UserId.ToString())+", model:"+Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
			return result;
		}
		
		
		/// <summary>
		/// 对应Delete方法的静态方法 by PrimaryKeys 
		/// <param name="UserId">主键</summary>
		/// <returns></returns>
		public static int Delete(int UserId, string dbName)
		{
			// Only UserId is matched, so every row for that user is removed, whatever its TableId
			// or DtId.
			string strSql="delete from ES_DtDesignAcl where UserId=@UserId ";
			
			try {
			    return Common.DBWrapper.DeleteModel(strSql, dbName, new {UserId = UserId});
            }
            catch(Exception ex)
            {
                LogHelper.Error("ES_DtDesignAclDAL.Delete=>UserId:"+(UserId.ToString()), ex);
            }
            return 0;
		}
		
		/// <summary>
		/// 对应GetModel方法的静态方法 by PrimaryKeys 
        /// 按条件返回对应类型的Model
		/// </summary>
		public static Model.ES_DtDesignAclModel Get(Model.ES_DtDesignAclModel model, string dbName)
		{
			// The "where 1=1" lets each optional condition start with " and ". The "with (nolock)"
			// hint reads without waiting on locks, so rows from uncommitted transactions can
			// appear.
			StringBuilder sql=new StringBuilder("select UserId, DtId, Qry, Rewrite, Map, Dgn, Analysis, TableId     \t\t\r\n\t\t\t\t    \tfrom ES_DtDesignAcl  with (nolock) \r\n\t\t\t           where 1=1 ");
 			if(model!=null){ 
 				// A field joins the filter only when it is above zero. For example, UserId=5,
 				// DtId=0 and TableId=3 give "where 1=1 and UserId = @UserId and TableId =
 				// @TableId", and a null model gives the unfiltered query. Dgn and Analysis are
 				// never filtered.
 				if(model.UserId>0) { 
 				  sql.Append(" and UserId = @UserId ");
 				}
                if(model.DtId>0) { 
 				  sql.Append(" and DtId = @DtId ");
 				}
                if(model.Qry>0) { 
 				  sql.Append(" and Qry = @Qry ");
 				}
                if(model.Rewrite>0) { 
 				  sql.Append(" and Rewrite = @Rewrite ");
 				}
                if(model.Map>0) { 
 				  sql.Append(" and Map = @Map ");
 				}
                if(model.TableId>0) { 
 				  sql.Append(" and TableId = @TableId ");
 				}
             }
			try {
			    return Common.DBWrapper.GetModel<Model.ES_DtDesignAclModel>(sql.ToString(), dbName, model);
            }
            catch(Exception ex)
            {
                LogHelper.Error("ES_DtDesignAclDAL.Get=>UserId:"+(model.UserId.ToString())+", model:"+Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
		}
		
		
		/// <summary>
		/// 对应GetList方法的静态方法 by SQL And Model 
		/// <param name="model">Model</summary>
		/// <returns></returns>
		public static List<Model.ES_DtDesignAclModel> GetList(Model.ES_DtDesignAclModel model, string dbName)
		{
		    // Uses the same filter rules as Get, but DBWrapper.GetList returns all matching rows
		    // as a list instead of a single model.
		    StringBuilder sql=new StringBuilder("select UserId, DtId, Qry, Rewrite, Map, Dgn, Analysis, TableId         \t\t\t\r\n\t\t\t\t    \tfrom ES_DtDesignAcl with (nolock) \r\n\t\t\t           where 1=1 ");
 			if(model!=null){ 
 				if(model.UserId>0) { 
 				  sql.Append(" and UserId = @UserId ");
 				}
                if(model.DtId>0) { 
 				  sql.Append(" and DtId = @DtId ");
 				}
                if(model.Qry>0) { 
 				  sql.Append(" and Qry = @Qry ");
 				}
                if(model.Rewrite>0) { 
 				  sql.Append(" and Rewrite = @Rewrite ");
 				}
                if(model.Map>0) { 
 				  sql.Append(" and Map = @Map ");
 				}
                if(model.TableId>0) { 
 				  sql.Append(" and TableId = @TableId ");
 				}
             }
			try {
			    return Common.DBWrapper.GetList<Model.ES_DtDesignAclModel>(sql.ToString(), dbName, model);
            }
            catch(Exception ex)
            {
                LogHelper.Error("ES_DtDesignAclDAL.GetList=>UserId:"+(model.UserId.ToString())+", model:"+Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
		}
		
	}
}
