/*
 * Inserts, deletes and queries rows of ES_AclDept, each holding authId, objId and deptId, in the
 * database named by dbName. Get reads ES_AclDept itself, while GetList reads ES_v_AclDept, which
 * also returns DeptName. Database exceptions are logged and turned into 0 or null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CLDBCommon20;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
    /// <summary>
    /// 这个类包含操作ES_AclDept的相关函数
    /// </summary>
    public class ES_AclDeptDAL
    {

        /// <summary>
        /// Add
        /// </summary>
        public static int Add(ES_AclDeptModel model, string dbName)
        {
            int authId = 0;
            StringBuilder sbSql = new StringBuilder();
            // All three values come from the model, so the caller supplies authId as well.
            sbSql.Append(@"insert into ES_AclDept(		
           			   		 authId, objId, deptId)
				 	  values (
            			    @authId,@objId,@deptId)");
            try
            {
                DBWrapper.AddModel(sbSql.ToString(), dbName, model);
                // The model's AuthId is returned after the insert; a throw resets the result to 0.
                authId = model.AuthId;//新插入记录的主键名
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_AclDeptDAL.Add=>" +
                    "authId:" + model.AuthId.ToString() +
                    ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
                authId = 0;
            }

            return authId;
        }

        /// <summary>
        /// Delete
        /// </summary>
        public static int Delete(int authId, string dbName)
        {
            // Deletes by authId alone, so every department row carrying that authId is removed in
            // one statement.
            string sbSql = "delete from ES_AclDept where authId=@authId ";
            try
            {
                return DBWrapper.DeleteModel(sbSql, dbName, new { authId = authId });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_AclDeptDAL.Delete=>" +
                      "authId:" + authId.ToString(), ex);
            }
            return 0;
        }

        /// <summary>
        /// Get
        /// </summary>
        public static ES_AclDeptModel Get(ES_AclDeptModel model, string dbName)
        {
            StringBuilder sbSql = new StringBuilder(@"select AuthId, DeptId, ObjId  		
				    	from ES_AclDept  with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                // Only positive ids become conditions; with a null model or all ids at 0 the query
                // has no condition beyond 1=1.
                if (model.AuthId > 0)
                {
                    sbSql.Append(" and AuthId = @AuthId ");
                }
                if (model.DeptId > 0)
                {
                    sbSql.Append(" and DeptId = @DeptId ");
                }
                if (model.ObjId > 0)
                {
                    sbSql.Append(" and ObjId = @ObjId ");
                }
            }
            try
            {
                return DBWrapper.GetModel<ES_AclDeptModel>(sbSql.ToString(), dbName, model); ;
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_AclDeptDAL.Get=>" +
                      "AuthId:" + model.AuthId.ToString() +
                      ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return null;
        }


        /// <summary>
        /// GetList
        /// </summary>
        public static List<ES_AclDeptModel> GetList(ES_AclDeptModel model, string dbName)
        {
            // Reads ES_v_AclDept rather than ES_AclDept so that DeptName is available. No space
            // follows 1=1, but each appended condition starts with one.
            StringBuilder sbSql = new StringBuilder(@"SELECT ObjId, AuthId, DeptId, DeptName FROM ES_v_AclDept with (nolock) 
			           where 1=1");
            if (model != null)
            {
                if (model.AuthId > 0)
                {
                    sbSql.Append(" and AuthId = @AuthId ");
                }
                if (model.ObjId > 0)
                {
                    sbSql.Append(" and ObjId = @ObjId ");
                }
                if (model.DeptId > 0)
                {
                    sbSql.Append(" and DeptId = @DeptId ");
                }
                if (!string.IsNullOrWhiteSpace(model.DeptName))
                {
                    // DeptName is compared with = rather than LIKE, so only an exact name matches.
                    sbSql.Append(" and DeptName = @DeptName ");
                }

            }
            try
            {
                return DBWrapper.GetList<ES_AclDeptModel>(sbSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                // This failure is logged under the label ES_AclDAL.GetDeptList and without the
                // model, so search the log for that text.
                LogHelper.Error("ES_AclDAL.GetDeptList=>", ex);
            }

            return null;
        }
    }
}
