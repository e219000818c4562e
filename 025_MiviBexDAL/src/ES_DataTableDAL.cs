/*
 * Provides insert, partial update, delete and filtered reads for the ES_DataTable table, handing
 * each SQL string and a parameter object to DBWrapper. Add, Update and the model-based GetList
 * take the model itself as the parameter source, so the @ names must match its property names.
 * Update and that GetList build their SQL only from fields holding non-default values, so 0,
 * DateTime.MinValue and blank strings mean "not given". The second GetList finds tables linked to
 * an object id through ES_Tmp and ES_RTTS. Failures are logged and reported as 0 or null rather
 * than thrown; only Update throws, and only for a null model.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;

using MiviBex.Model;
using MiviBex.Common;

namespace MiviBex.DAL
{
    public class ES_DataTableDAL
    {
        

        /// <summary>
        /// Inserts one row with every column taken from the model, including DtId, so the caller
        /// supplies the key. Returns the model's DtId as it stands after AddModel, or 0 when the
        /// insert throws, so a 0 result cannot tell a failure from a model whose DtId was 0.
        /// </summary>
        public static int Add(ES_DataTableModel model, string dbName)
        {
            int DtId = 0;
            System.Text.StringBuilder strSql = new System.Text.StringBuilder(@"insert into ES_DataTable(
		  DtId, DsId, DtName, DsName, State, CreDate, RealName, Schem, Catalog, RefName, IsView, RefNameBak, IfReadOnly, IfCanMap, BuiltIn, creUid, creUname, updUid, updUname, updTime)
				 	  values (
            			    @DtId,@DsId,@DtName,@DsName,@State,@CreDate,@RealName,@Schem,@Catalog,@RefName,@IsView,@RefNameBak,@IfReadOnly,@IfCanMap,@BuiltIn,@creUid,@creUname,@updUid,@updUname,@updTime);");

            try
            {
                DBWrapper.AddModel(strSql.ToString(), dbName, model);
                DtId = model.DtId;
            }
            catch (Exception err)
            {
                LogHelper.Error("ES_DataTableDAL.Add=>DtId:" + model.DtId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), err);
                DtId = 0;
            }

            return DtId;
        }
        

        public static int Update(ES_DataTableModel model, string dbName)
        {
            int result = 0;

            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }

            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            strSql.Append("update ES_DataTable set ");
            if (model.DtId != 0)
            {
                // DtId is both a SET value and the WHERE key, so it is written back with the same
                // value it is matched on and the row key does not change.
                strSql.Append(" DtId = @DtId , ");
            }
            if (model.DsId != 0)
            {
                strSql.Append(" DsId = @DsId , ");
            }
            if (!string.IsNullOrWhiteSpace(model.DtName))
            {
                strSql.Append(" DtName = @DtName , ");
            }
            if (!string.IsNullOrWhiteSpace(model.DsName))
            {
                strSql.Append(" DsName = @DsName , ");
            }
            if (model.State != 0)
            {
                strSql.Append(" State = @State , ");
            }
            // A date counts as given when it differs from DateTime.MinValue, the default of an
            // unset DateTime.
            if (model.CreDate != DateTime.MinValue)
            {
                strSql.Append(" CreDate = @CreDate , ");
            }
            if (!string.IsNullOrWhiteSpace(model.RealName))
            {
                strSql.Append(" RealName = @RealName , ");
            }
            if (!string.IsNullOrWhiteSpace(model.Schem))
            {
                strSql.Append(" Schem = @Schem , ");
            }
            if (!string.IsNullOrWhiteSpace(model.Catalog))
            {
                strSql.Append(" Catalog = @Catalog , ");
            }
            if (!string.IsNullOrWhiteSpace(model.RefName))
            {
                strSql.Append(" RefName = @RefName , ");
            }
            if (model.IsView != 0)
            {
                strSql.Append(" IsView = @IsView , ");
            }
            if (!string.IsNullOrWhiteSpace(model.RefNameBak))
            {
                strSql.Append(" RefNameBak = @RefNameBak , ");
            }
            if (model.IfReadOnly != 0)
            {
                strSql.Append(" IfReadOnly = @IfReadOnly , ");
            }
            if (model.IfCanMap != 0)
            {
                strSql.Append(" IfCanMap = @IfCanMap , ");
            }
            if (model.BuiltIn != 0)
            {
                strSql.Append(" BuiltIn = @BuiltIn , ");
            }
            if (model.creUid != 0)
            {
                strSql.Append(" creUid = @creUid , ");
            }
            if (!string.IsNullOrWhiteSpace(model.creUname))
            {
                strSql.Append(" creUname = @creUname , ");
            }
            if (model.updUid != 0)
            {
                strSql.Append(" updUid = @updUid , ");
            }
            if (!string.IsNullOrWhiteSpace(model.updUname))
            {
                strSql.Append(" updUname = @updUname , ");
            }
            if (model.updTime != DateTime.MinValue)
            {
                strSql.Append(" updTime = @updTime , ");
            }

            // Each fragment ends in " , ", so removing the last two characters drops the final
            // comma and space before the WHERE clause is added. With a nonzero DtId at least one
            // fragment is always present.
            strSql.Remove(strSql.Length - 2, 2);
            strSql.Append(" where DtId=@DtId  ");

            try
            {
                result = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
            }
            catch (Exception err)
            {
                LogHelper.Error("ES_DataTableDAL.Update=>DtId:" + model.DtId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), err);
            }
            return result;
        }
        

        public static int Delete(int DtId, string dbName)
        {
            string sql = "delete from ES_DataTable where DtId=@DtId ";

            try
            {
                return DBWrapper.DeleteModel(sql, dbName,
                      new { DtId });
            }
            catch (Exception err)
            {
                LogHelper.Error("ES_DataTableDAL.Delete=>DtId:" + DtId.ToString(), err);
            }
            return 0;
        }
        

        /// <summary>
        /// Builds a filtered select from the model like the other readers, with two differences:
        /// DtName is compared with = rather than LIKE, and DsId is applied even when it is zero.
        /// CreDate and updTime are selected but never filtered on.
        /// </summary>
        public static List<ES_DataTableModel> GetList(ES_DataTableModel model, string dbName)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder(@"select DtId, DsId, DtName, DsName, State, CreDate, RealName, Schem, Catalog, RefName, IsView, RefNameBak, IfReadOnly, IfCanMap, BuiltIn, CreUId, CreUName, UpdUId, UpdUName, UpdTime  			
			    	from ES_DataTable with (nolock) 
			           where 1=1 ");

            if (model != null)
            {
                if (model.DtId > 0)
                {
                    strSql.Append(@" and DtId = @DtId ");
                }
                // Because the test is >= 0, a model whose DsId is left at 0 returns only rows with
                // DsId 0. A negative DsId such as -1 drops this filter.
                if (model.DsId >= 0)
                {
                    strSql.Append(@" and DsId = @DsId ");
                }
                if (!string.IsNullOrWhiteSpace(model.DtName))
                {
                    strSql.Append(@" and DtName = @DtName ");
                }
                if (!string.IsNullOrWhiteSpace(model.DsName))
                {
                    // LIKE filters treat % and _ in the value as wildcards unless they follow the
                    // escape character named in the ESCAPE clause.
                    strSql.Append(@" and DsName like @DsName ESCAPE '''' ");
                }
                if (model.State > 0)
                {
                    strSql.Append(@" and State = @State ");
                }             
                if (!string.IsNullOrWhiteSpace(model.RealName))
                {
                    strSql.Append(@" and RealName like @RealName ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.Schem))
                {
                    strSql.Append(@" and Schem like @Schem ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.Catalog))
                {
                    strSql.Append(@" and Catalog like @Catalog ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.RefName))
                {
                    strSql.Append(@" and RefName like @RefName ESCAPE '''' ");
                }
                // Flag-like fields filter only when positive, so passing 0 does not select rows
                // with IsView 0; it applies no IsView filter and returns rows of both kinds.
                if (model.IsView > 0)
                {
                    strSql.Append(@" and IsView = @IsView ");
                }
                if (!string.IsNullOrWhiteSpace(model.RefNameBak))
                {
                    strSql.Append(@" and RefNameBak like @RefNameBak ESCAPE '''' ");
                }
                if (model.IfReadOnly > 0)
                {
                    strSql.Append(@" and IfReadOnly = @IfReadOnly ");
                }
                if (model.IfCanMap > 0)
                {
                    strSql.Append(@" and IfCanMap = @IfCanMap ");
                }
                if (model.BuiltIn > 0)
                {
                    strSql.Append(@" and BuiltIn = @BuiltIn ");
                }
                if (model.creUid > 0)
                {
                    strSql.Append(@" and CreUId = @creUid ");
                }
                if (!string.IsNullOrWhiteSpace(model.creUname))
                {
                    strSql.Append(@" and creUname like @creUname ESCAPE '''' ");
                }
                if (model.updUid > 0)
                {
                    strSql.Append(@" and updUid = @updUid ");
                }
                if (!string.IsNullOrWhiteSpace(model.updUname))
                {
                    strSql.Append(@" and updUname like @updUname ESCAPE '''' ");
                }
                
            }

            try
            {
                return DBWrapper.GetList<ES_DataTableModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception err)
            {
                // A null model is logged without a DtId.
                LogHelper.Error("ES_DataTableDAL.GetList=>DtId:" + (model == null ? "" : model.DtId.ToString()) + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), err);
            }
            return null;
        }


        /// <summary>
        /// Returns the tables that are not built-in (BuiltIn = 0) and whose DtId appears in ES_RTTS
        /// for any RtId that ES_Tmp links to objId. The subqueries run from the inside out: objId
        /// selects RtId values in ES_Tmp, those select DtId values in ES_RTTS, and those select
        /// rows here. Unlike the other reads, this query has no nolock hint.
        /// </summary>
        public static List<ES_DataTableModel> GetList(int objId, string dbName)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder(@"SELECT DtId, DsId, DtName, DsName, State, CreDate, RealName, Schem, Catalog, RefName, IsView, RefNameBak, IfReadOnly, IfCanMap, BuiltIn, creUid, creUname, updUid, updUname, updTime  
                        FROM ES_DataTable 
                       WHERE BuiltIn = 0 AND  
                             DtId IN (SELECT DtId
                                        FROM ES_RTTS
                                       WHERE (RtId IN (SELECT RtId
                                                         FROM ES_Tmp
                                                        WHERE objId = @objId)))");

            try
            {
                // The anonymous object's property name becomes the @objId parameter.
                return DBWrapper.GetList<ES_DataTableModel>(strSql.ToString(), dbName,
                    new { objId });
            }
            catch (Exception err)
            {
                LogHelper.Error("ES_DataTableDAL.GetList=>objId:" + objId.ToString(), err);
            }
            return null;
        }

    }

}
