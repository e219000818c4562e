/*
 * Reads department records, either a single one from ES_Dept or a list from ES_v_Dept, using the
 * same optional-filter pattern for both. A numeric field of the model filters only when greater
 * than 0 and a string only when not blank, and the model itself supplies the values for the @
 * placeholders. Exceptions are logged with the model serialized to JSON and turned into a null
 * result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;

using Newtonsoft.Json;

using MiviBex.Model;
using MiviBex.Common;

namespace MiviBex.DAL
{
    public class ES_DeptDAL
    {
        


        /// <summary>
        /// Queries ES_Dept and returns the single model that DBWrapper.GetModel produces from the
        /// matching rows. With a null or all-default model, no condition narrows the query.
        /// </summary>
        public static ES_DeptModel Get(ES_DeptModel model, string dbName)
        {
            // The 1=1 base lets each filter start with "and"; the nolock hint reads without shared
            // locks and can return uncommitted rows.
            System.Text.StringBuilder strSql = new System.Text.StringBuilder(@"select DeptId, DeptNo, DeptName, SuperId, Path, DispName, FullName, IsOrg, IsOuter, AdminName, OrdNum  		
			    	from ES_Dept  with (nolock) 
			           where 1=1 ");

            if (model != null)
            {
                if (model.DeptId > 0)
                {
                    strSql.Append(@" and DeptId = @DeptId ");
                }
                if (!string.IsNullOrWhiteSpace(model.DeptNo))
                {
                    // DeptNo and the other strings are matched with LIKE, so "D1%" would match
                    // "D10" and "D12", while "D1" alone matches only "D1"; wildcards placed after
                    // the escape character named in the ESCAPE clause are matched literally.
                    strSql.Append(@" and DeptNo like @DeptNo ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.DeptName))
                {
                    strSql.Append(@" and DeptName like @DeptName ESCAPE '''' ");
                }
                if (model.SuperId > 0)
                {
                    strSql.Append(@" and SuperId = @SuperId ");
                }
                if (!string.IsNullOrWhiteSpace(model.Path))
                {
                    strSql.Append(@" and Path like @Path ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.DispName))
                {
                    strSql.Append(@" and DispName like @DispName ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.FullName))
                {
                    strSql.Append(@" and FullName like @FullName ESCAPE '''' ");
                }
                // IsOrg, IsOuter and OrdNum filter only when above 0, so this query cannot single
                // out departments with IsOrg 0.
                if (model.IsOrg > 0)
                {
                    strSql.Append(@" and IsOrg = @IsOrg ");
                }
                if (model.IsOuter > 0)
                {
                    strSql.Append(@" and IsOuter = @IsOuter ");
                }
                if (!string.IsNullOrWhiteSpace(model.AdminName))
                {
                    strSql.Append(@" and AdminName like @AdminName ESCAPE '''' ");
                }
                if (model.OrdNum > 0)
                {
                    strSql.Append(@" and OrdNum = @OrdNum ");
                }
                
            }

            try
            {
                return DBWrapper.GetModel<ES_DeptModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception err)
            {
                LogHelper.Error("ES_DeptDAL.Get=>DeptId:" + model.DeptId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), err);
            }
            return null;
        }


        /// <summary>
        /// Uses the same filters as Get but reads from ES_v_Dept rather than ES_Dept, and returns
        /// every matching row instead of one model.
        /// </summary>
        public static List<ES_DeptModel> GetList(ES_DeptModel model, string dbName)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder(@"select DeptId, DeptNo, DeptName, SuperId, Path, DispName, FullName, IsOrg, IsOuter, AdminName, OrdNum  			
			    	from ES_v_Dept with (nolock) 
			           where 1=1 ");

            if (model != null)
            {
                if (model.DeptId > 0)
                {
                    strSql.Append(@" and DeptId = @DeptId ");
                }
                if (!string.IsNullOrWhiteSpace(model.DeptNo))
                {
                    strSql.Append(@" and DeptNo like @DeptNo ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.DeptName))
                {
                    strSql.Append(@" and DeptName like @DeptName ESCAPE '''' ");
                }
                if (model.SuperId > 0)
                {
                    strSql.Append(@" and SuperId = @SuperId ");
                }
                if (!string.IsNullOrWhiteSpace(model.Path))
                {
                    strSql.Append(@" and Path like @Path ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.DispName))
                {
                    strSql.Append(@" and DispName like @DispName ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.FullName))
                {
                    strSql.Append(@" and FullName like @FullName ESCAPE '''' ");
                }
                if (model.IsOrg > 0)
                {
                    strSql.Append(@" and IsOrg = @IsOrg ");
                }
                if (model.IsOuter > 0)
                {
                    strSql.Append(@" and IsOuter = @IsOuter ");
                }
                if (!string.IsNullOrWhiteSpace(model.AdminName))
                {
                    strSql.Append(@" and AdminName like @AdminName ESCAPE '''' ");
                }
                if (model.OrdNum > 0)
                {
                    strSql.Append(@" and OrdNum = @OrdNum ");
                }
               
               
            }

            try
            {
                // If this call throws, the log entry holds the filter model as JSON, showing which
                // conditions were applied, and the method returns null.
                return DBWrapper.GetList<ES_DeptModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception err)
            {
                LogHelper.Error("ES_DeptDAL.GetList=>model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), err);
            }
            return null;
        }

	}
}
