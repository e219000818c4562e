/*
 * Reads roles from ES_Role and role classes from ES_RoleClass through Common.DBWrapper. Get and
 * GetList build the same optional WHERE clause from the model. Positive numeric fields become
 * equality tests, and non-blank string fields become LIKE tests with an apostrophe as the escape
 * character. Get asks DBWrapper for one model and GetList for a list; both log failures and return
 * null. GetRoleClassList takes no filters and, unlike the others, passes the exception on after
 * logging it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiviBex.Common;

namespace MiviBex.DAL
{
	/// <summary>
	/// 数据访问类:ES_Role
	/// </summary>
	public class ES_RoleDAL
	{
	
		
		/// <summary>
		/// 对应GetModel方法的静态方法 by PrimaryKeys 
        /// 按条件返回对应类型的Model
		/// </summary>
		public static Model.ES_RoleModel Get(Model.ES_RoleModel model, string dbName)
		{
			// The "where 1=1" lets each optional test begin with " and ". The "with (nolock)" hint
			// reads without waiting on locks, so rows from transactions not yet committed can
			// appear.
			StringBuilder sql=new StringBuilder("select RoleId, RoleName, RoleDesc, BuiltIn, BuiltInId, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, OtherCanUpd, CanAssign, HasSuper, SuperRoleId, SuperDeptType, SuperDeptId, RoleSpec, DeptScope, ClassId  \t\t\r\n\t\t\t\t    \tfrom ES_Role  with (nolock) \r\n\t\t\t           where 1=1 ");
 			if(model!=null){ 
 				// Each numeric test joins only when its field is above zero, so a zero or negative
 				// value puts no filter on that column. For example, RoleId=0, RoleName="%adm%" and
 				// ClassId=4 give "where 1=1 and RoleName like @RoleName ESCAPE '''' and ClassId =
 				// @ClassId".
 				if(model.RoleId>0) { 
 				  sql.Append(" and RoleId = @RoleId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.RoleName)) { 
 				  // The name is used as the LIKE pattern exactly as held in the model. No % is
 				  // added here, so partial matches need wildcards in the value.
 				  sql.Append(" and RoleName like @RoleName ESCAPE '''' ");
 				}
                if(!string.IsNullOrWhiteSpace(model.RoleDesc)) { 
 				  sql.Append(" and RoleDesc like @RoleDesc ESCAPE '''' ");
 				}
                if(model.BuiltIn>0) { 
 				  sql.Append(" and BuiltIn = @BuiltIn ");
 				}
                if(model.BuiltInId>0) { 
 				  sql.Append(" and BuiltInId = @BuiltInId ");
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
                if(model.CanAssign>0) { 
 				  sql.Append(" and CanAssign = @CanAssign ");
 				}
                if(model.HasSuper>0) { 
 				  sql.Append(" and HasSuper = @HasSuper ");
 				}
                if(model.SuperRoleId>0) { 
 				  sql.Append(" and SuperRoleId = @SuperRoleId ");
 				}
                if(model.SuperDeptType>0) { 
 				  sql.Append(" and SuperDeptType = @SuperDeptType ");
 				}
                if(model.SuperDeptId>0) { 
 				  sql.Append(" and SuperDeptId = @SuperDeptId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.RoleSpec)) { 
 				  sql.Append(" and RoleSpec like @RoleSpec ESCAPE '''' ");
 				}
                if(model.DeptScope>0) { 
 				  sql.Append(" and DeptScope = @DeptScope ");
 				}
                if(model.ClassId>0) { 
 				  sql.Append(" and ClassId = @ClassId ");
 				}
             }
			try {
			    // The model supplies the value for each @ name in the clause. With a null model no
			    // test is added, so the query has no placeholders to bind.
			    return Common.DBWrapper.GetModel<Model.ES_RoleModel>(sql.ToString(), dbName, model);
            }
            catch(Exception ex)
            {
                // The RoleId part is guarded against a null model, so building the log message
                // does not itself throw a NullReferenceException.
                LogHelper.Error("ES_RoleDAL.Get=>RoleId:"+(model==null?"":model.RoleId.ToString())+", model:"+Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
		}
		
		
		/// <summary>
		/// 对应GetList方法的静态方法 by SQL And Model 
		/// <param name="model">Model</summary>
		/// <returns></returns>
		public static List<Model.ES_RoleModel> GetList(Model.ES_RoleModel model, string dbName)
		{
		    // Uses the same filter as Get and returns every matching role.
		    StringBuilder sql=new StringBuilder("select RoleId, RoleName, RoleDesc, BuiltIn, BuiltInId, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, OtherCanUpd, CanAssign, HasSuper, SuperRoleId, SuperDeptType, SuperDeptId, RoleSpec, DeptScope, ClassId  \t\t\t\r\n\t\t\t\t    \tfrom ES_Role with (nolock) \r\n\t\t\t           where 1=1 ");
 			if(model!=null){ 
 				if(model.RoleId>0) { 
 				  sql.Append(" and RoleId = @RoleId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.RoleName)) { 
 				  sql.Append(" and RoleName like @RoleName ESCAPE '''' ");
 				}
                if(!string.IsNullOrWhiteSpace(model.RoleDesc)) { 
 				  sql.Append(" and RoleDesc like @RoleDesc ESCAPE '''' ");
 				}
                if(model.BuiltIn>0) { 
 				  sql.Append(" and BuiltIn = @BuiltIn ");
 				}
                if(model.BuiltInId>0) { 
 				  sql.Append(" and BuiltInId = @BuiltInId ");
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
                if(model.CanAssign>0) { 
 				  sql.Append(" and CanAssign = @CanAssign ");
 				}
                if(model.HasSuper>0) { 
 				  sql.Append(" and HasSuper = @HasSuper ");
 				}
                if(model.SuperRoleId>0) { 
 				  sql.Append(" and SuperRoleId = @SuperRoleId ");
 				}
                if(model.SuperDeptType>0) { 
 				  sql.Append(" and SuperDeptType = @SuperDeptType ");
 				}
                if(model.SuperDeptId>0) { 
 				  sql.Append(" and SuperDeptId = @SuperDeptId ");
 				}
                if(!string.IsNullOrWhiteSpace(model.RoleSpec)) { 
 				  sql.Append(" and RoleSpec like @RoleSpec ESCAPE '''' ");
 				}
                if(model.DeptScope>0) { 
 				  sql.Append(" and DeptScope = @DeptScope ");
 				}
                if(model.ClassId>0) { 
 				  sql.Append(" and ClassId = @ClassId ");
 				}
             }
			try {
			    return Common.DBWrapper.GetList<Model.ES_RoleModel>(sql.ToString(), dbName, model);
            }
            catch(Exception ex)
            {
                LogHelper.Error("ES_RoleDAL.GetList=>RoleId:"+(model==null?"":model.RoleId.ToString())+", model:"+Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
		}

		/// <summary>
		/// Loads every role class with no filter. Null is passed as the parameter object because
		/// the query has no placeholders.
		/// </summary>
		public static List<Model.ES_RoleClassModel> GetRoleClassList(string dbName)
		{
		    StringBuilder sql=new StringBuilder("select ClassId,ClassName,FullName,SuperId,OrdNum,Path,UpdTime\r\n\t\t\t\t    \tfrom ES_RoleClass with (nolock) \r\n\t\t\t           where 1=1 ");

			try {
			    return Common.DBWrapper.GetList<Model.ES_RoleClassModel>(sql.ToString(), dbName, null);
            }
            catch(Exception ex)
            {
                LogHelper.Error("ES_RoleDAL.GetRoleClassList:", ex);
				// Unlike Get and GetList, the error reaches the caller after it is logged, so
				// callers must handle the exception.
				throw ex;
            }
		}
	}
}
