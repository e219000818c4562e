/*
 * Looks up ES_FillStd rows through Common.DBWrapper, either by filtering on the model's own fields
 * or by following related tables from an object id. Get and GetList follow the same pattern:
 * positive numbers become equality tests and non-blank strings become LIKE tests, each joined to
 * "where 1=1" with " and ". GetListByObjId and the Get overload that takes an int reach the table
 * through subqueries on other tables instead. That overload also changes its row-limit syntax to
 * suit the database type reported by DBFactory. Errors are logged and turned into null, or into an
 * empty list for GetListByObjId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiviBex.Common;

namespace MiviBex.DAL
{
	/// <summary>
	/// 数据访问类:ES_FillStd
	/// </summary>
	public class ES_FillStdDAL
	{
	
		
		/// <summary>
		/// 对应GetModel方法的静态方法 by PrimaryKeys 
        /// 按条件返回对应类型的Model
		/// </summary>
		public static Model.ES_FillStdModel Get(Model.ES_FillStdModel model, string dbName)
		{
			// Twenty columns are read. CreTime and UpdTime are selected but never used as filters.
			StringBuilder sql=new StringBuilder("select StdId, StdName, StdType, BuiltIn, BuiltInId, DsType, DtId, Filter, Expr, Mia, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, OtherCanUpd, GrpExpr, UseIsNull, ClassId  \t\t\r\n\t\t\t\t    \tfrom ES_FillStd  with (nolock) \r\n\t\t\t           where 1=1 ");
 			if(model!=null){ 
 				// Numeric fields join the filter only when above zero, so a stored 0 cannot be
 				// searched for. String fields join only when they are not null, empty or
 				// whitespace.
 				if(model.StdId>0) { 
 				  sql.Append(" and StdId = @StdId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.StdName)) { 
 				  // In SQL, '''' is a one-character string holding an apostrophe, so the
 				  // apostrophe is the LIKE escape character. This code adds no % or _ itself, so
 				  // any wildcards must already be in the model's string.
 				  sql.Append(" and StdName like @StdName ESCAPE '''' ");
 				}
                if(model.StdType>0) { 
 				  sql.Append(" and StdType = @StdType ");
 				}
                if(model.BuiltIn>0) { 
 				  sql.Append(" and BuiltIn = @BuiltIn ");
 				}
                if(model.BuiltInId>0) { 
 				  sql.Append(" and BuiltInId = @BuiltInId ");
 				}
                if(model.DsType>0) { 
 				  sql.Append(" and DsType = @DsType ");
 				}
                if(model.DtId>0) { 
 				  sql.Append(" and DtId = @DtId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.Filter)) { 
 				  sql.Append(" and Filter like @Filter ESCAPE '''' ");
 				}
                if(!string.IsNullOrWhiteSpace(model.Expr)) { 
 				  sql.Append(" and Expr like @Expr ESCAPE '''' ");
 				}
                if(model.Mia>0) { 
 				  sql.Append(" and Mia = @Mia ");
 				}
                if(model.CreUId>0) { 
 				  sql.Append(" and CreUId = @CreUId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.CreUName)) { 
 				  sql.Append(" and CreUName like @CreUName ESCAPE '''' ");
 				}
                if(model.UpdUId>0) { 
 				  sql.Append(" and UpdUId = @UpdUId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.UpdUName)) { 
 				  sql.Append(" and UpdUName like @UpdUName ESCAPE '''' ");
 				}
                if(model.OtherCanUpd>0) { 
 				  sql.Append(" and OtherCanUpd = @OtherCanUpd ");
 				}
                if(!string.IsNullOrWhiteSpace(model.GrpExpr)) { 
 				  sql.Append(" and GrpExpr like @GrpExpr ESCAPE '''' ");
 				}
                if(model.UseIsNull>0) { 
 				  sql.Append(" and UseIsNull = @UseIsNull ");
 				}
                if(model.ClassId>0) { 
 				  sql.Append(" and ClassId = @ClassId ");
 				}
             }
			try {
			    // The model doubles as the parameter source, so each @ name in the WHERE clause
			    // resolves to the model property of that name.
			    return Common.DBWrapper.GetModel<Model.ES_FillStdModel>(sql.ToString(), dbName, model);
            }
            catch(Exception ex)
            {
                LogHelper.Error("ES_FillStdDAL.Get=>StdId:"+(model.StdId.ToString())+", model:"+Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
		}
		
		
		/// <summary>
		/// 对应GetList方法的静态方法 by SQL And Model 
		/// <param name="model">Model</summary>
		/// <returns></returns>
		public static List<Model.ES_FillStdModel> GetList(Model.ES_FillStdModel model, string dbName)
		{
		    // Uses the same column list and filter rules as Get, but the result is a list of all
		    // matching rows.
		    StringBuilder sql=new StringBuilder("select StdId, StdName, StdType, BuiltIn, BuiltInId, DsType, DtId, Filter, Expr, Mia, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, OtherCanUpd, GrpExpr, UseIsNull, ClassId  \t\t\t\r\n\t\t\t\t    \tfrom ES_FillStd with (nolock) \r\n\t\t\t           where 1=1 ");
 			if(model!=null){ 
 				if(model.StdId>0) { 
 				  sql.Append(" and StdId = @StdId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.StdName)) { 
 				  sql.Append(" and StdName like @StdName ESCAPE '''' ");
 				}
                if(model.StdType>0) { 
 				  sql.Append(" and StdType = @StdType ");
 				}
                if(model.BuiltIn>0) { 
 				  sql.Append(" and BuiltIn = @BuiltIn ");
 				}
                if(model.BuiltInId>0) { 
 				  sql.Append(" and BuiltInId = @BuiltInId ");
 				}
                if(model.DsType>0) { 
 				  sql.Append(" and DsType = @DsType ");
 				}
                if(model.DtId>0) { 
 				  sql.Append(" and DtId = @DtId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.Filter)) { 
 				  sql.Append(" and Filter like @Filter ESCAPE '''' ");
 				}
                if(!string.IsNullOrWhiteSpace(model.Expr)) { 
 				  sql.Append(" and Expr like @Expr ESCAPE '''' ");
 				}
                if(model.Mia>0) { 
 				  sql.Append(" and Mia = @Mia ");
 				}
                if(model.CreUId>0) { 
 				  sql.Append(" and CreUId = @CreUId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.CreUName)) { 
 				  sql.Append(" and CreUName like @CreUName ESCAPE '''' ");
 				}
                if(model.UpdUId>0) { 
 				  sql.Append(" and UpdUId = @UpdUId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.UpdUName)) { 
 				  sql.Append(" and UpdUName like @UpdUName ESCAPE '''' ");
 				}
                if(model.OtherCanUpd>0) { 
 				  sql.Append(" and OtherCanUpd = @OtherCanUpd ");
 				}
                if(!string.IsNullOrWhiteSpace(model.GrpExpr)) { 
 				  sql.Append(" and GrpExpr like @GrpExpr ESCAPE '''' ");
 				}
                if(model.UseIsNull>0) { 
 				  sql.Append(" and UseIsNull = @UseIsNull ");
 				}
                if(model.ClassId>0) { 
 				  sql.Append(" and ClassId = @ClassId ");
 				}
             }
			try {
			    return Common.DBWrapper.GetList<Model.ES_FillStdModel>(sql.ToString(), dbName, model);
            }
            catch(Exception ex)
            {
                LogHelper.Error("ES_FillStdDAL.GetList=>StdId:"+(model.StdId.ToString())+", model:"+Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
		}
        /// <summary>
        /// Finds the standards linked to an object in three steps. ES_Tmp gives the RtId values for
        /// objId, ES_v_RtfStd maps those to StdId values, and the ES_FillStd rows with those StdId
        /// values are returned.
        /// </summary>
        public static List<Model.ES_FillStdModel> GetListByObjId(int objId, int stdType, string dbName)
        {
            // The StdType test is spliced in only when stdType is above zero. For example,
            // stdType=0 gives "WHERE StdId IN (...)" and stdType=2 gives "WHERE StdType=@StdType
            // AND StdId IN (...)". Unlike the other queries, this one has no nolock hint.
            var sql = new StringBuilder(@"SELECT StdId, StdName, StdType, BuiltIn, BuiltInId, DsType, DtId, Filter, Expr, Mia, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, OtherCanUpd, GrpExpr, UseIsNull, ClassId  			
                        FROM ES_FillStd
                       WHERE " + (stdType > 0 ? "StdType=@StdType AND " : "") + @"StdId IN (SELECT StdId FROM ES_v_RtfStd WHERE RtId IN (SELECT RtId FROM ES_Tmp WHERE objId = @objId))");
            try
            {
                return Common.DBWrapper.GetList<Model.ES_FillStdModel>(sql.ToString(), dbName, new {stdType = stdType, objId = objId});
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_FillStdDAL.GetList=>objId:" + objId, ex);
            }
            // On failure an empty list comes back rather than null, so callers can iterate without
            // a null check. It also means a failure looks the same as finding no matches.
            return new List<Model.ES_FillStdModel>();
        }

        /// <summary>
        /// Returns one standard tied to objId through ES_StdQry. There is no ORDER BY, so when
        /// several rows match, the database decides which one comes back.
        /// </summary>
        public static Model.ES_FillStdModel Get(int objId, string dbName)
        {
            string sql=new StringBuilder(@"select Top 1 StdId, StdName, StdType, BuiltIn, BuiltInId, DsType, DtId, Filter, Expr, Mia, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, OtherCanUpd, GrpExpr, UseIsNull, ClassId  			
				    	from ES_FillStd with (nolock) 
			           where StdId In (Select StdId From ES_StdQry Where objId=@objId) ").ToString();

            // MySQL has no TOP, so the keyword is cut out and " limit 1 " is appended after the
            // WHERE clause. Other database types keep Top 1 as written.
            if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.MySql) {
                sql = sql.Replace("Top 1","") + " limit 1 ";
            }
            try
            {
                return Common.DBWrapper.GetModel<Model.ES_FillStdModel>(sql, dbName, new { objId = objId});
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_FillStdDAL.GetList=>objId:" + objId, ex);
            }
            // Null is the result when the query throws.
            return null;
        }
    }
}
