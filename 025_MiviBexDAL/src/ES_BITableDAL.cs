/*
 * Manages ES_BITable records and the database views they describe. The CRUD methods build SQL
 * strings for DBWrapper. On MongoDB or Clickhouse, GenDataView is wrapped so that a bit literal is
 * written, and reads cast it back to int. Further methods run raw SQL: GetTable runs a caller's
 * query into a DataTable, and GenDataView and DropDataView create and drop a view named after
 * TableName whose body is the DataView text. Errors are logged; GetTable and GenDataView also pass
 * the message back through errMsg.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MiviBex.Model;
using MiviBex.Common;
using CLDBCommon;

namespace MiviBex.DAL
{
    /// <summary>
    /// 数据访问帮助类
    /// </summary>
    public class ES_BITableDAL
    {
        /// <summary>
        /// 对ES_BITable表 进行添加
        /// </summary>
        /// <param name="model">ES_BITable参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        public static int Add(ES_BITableModel model, string dbName)
        {
            int result = 0;
            // The trailing select @@IDENTITY makes the batch also yield the new TableId.
            StringBuilder sqlStr = new StringBuilder(@"insert into ES_BITable(		
           		   		 TableName, ClassId, BuiltIn, DtId, ObjId, GenDataView, DataView, FilterCond, RuleSpec, DBType, CreateTime, CreateUserId, CreateUser)
				 	  values (
            			    @TableName,@ClassId,@BuiltIn,@DtId,@ObjId,@GenDataView,@DataView,@FilterCond,@RuleSpec,@DBType,@CreateTime,@CreateUserId,@CreateUser); select @@IDENTITY");
            // Only the VALUES parameter contains "@GenDataView", so Replace rewrites that one
            // spot. The column then gets b'1' when the value is true and b'0' otherwise.
            if (DBFactory.DBMSType == DBMSTypes.MongoDB || DBFactory.DBMSType == DBMSTypes.Clickhouse)
            {
                sqlStr = sqlStr.Replace("@GenDataView", "case when @GenDataView then b'1' else b'0' end");
            }
            try
            {
               result = DBWrapper.AddModel(sqlStr.ToString (), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BITableDAL.Add=>TableId:" + model.TableId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return result;
        }

        /// <summary>
        /// 对ES_BITable表 进行更新
        /// </summary>
        /// <param name="model">ES_BITable参数实体</param>
        /// <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static int Update(ES_BITableModel model, string dbName)
        {
            int result = 0;
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }

            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append(@"update ES_BITable set ");
            if (!string.IsNullOrWhiteSpace(model.TableName))
            {
                sqlStr.Append(@" TableName = @TableName , ");
            }

            // ClassId, DtId, DataView, GenDataView, FilterCond and RuleSpec are always written, so
            // a model whose values are 0 or null clears them. BuiltIn, DBType and CreateUserId are
            // skipped when 0, TableName and CreateUser when blank, and ObjId unless it is
            // positive.
            sqlStr.Append(@" ClassId = @ClassId , ");
            if (model.BuiltIn != 0)
            {
                sqlStr.Append(@" BuiltIn = @BuiltIn , ");
            }

            sqlStr.Append(@" DtId = @DtId , ");
            if (model.ObjId > 0)
            {
                sqlStr.Append(@" ObjId = @ObjId , ");
            }

            sqlStr.Append(@" DataView = @DataView , ");
            sqlStr.Append(@" GenDataView = @GenDataView , ");
            sqlStr.Append(@" FilterCond = @FilterCond , ");
            sqlStr.Append(@" RuleSpec = @RuleSpec , ");
            if (model.DBType != 0)
            {
                sqlStr.Append(@" DBType = @DBType , ");
            }

            if (model.CreateUserId != 0)
            {
                sqlStr.Append(@" CreateUserId = @CreateUserId , ");
            }

            if (!string.IsNullOrWhiteSpace(model.CreateUser))
            {
                sqlStr.Append(@" CreateUser = @CreateUser , ");
            }

            sqlStr.Remove(sqlStr.Length - 2, 2);
            sqlStr.Append(@" where TableId=@TableId ");
            // The GenDataView rewrite is applied to the finished string, where "@GenDataView"
            // appears once, in the SET list. CreateTime is never part of an update.
            string mongoSql = sqlStr.ToString();
            if (DBFactory.DBMSType == DBMSTypes.MongoDB || DBFactory.DBMSType == DBMSTypes.Clickhouse)
            {
                mongoSql = mongoSql.Replace("@GenDataView", "case when @GenDataView then b'1' else b'0' end");
            }
            try
            {
               result=DBWrapper.UpdateModel(mongoSql, dbName,model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BITableDAL.Update=>TableId:" + model.TableId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return result;
        }

        /// <summary>
        /// 根据TableId删除数据
        /// </summary>
        /// <param name="TableId">参数名</param>
        /// <param name="dbName">数据库名</param>
        /// <returns>int</returns>
        public static int Delete(int TableId, string dbName)
        {
            string sqlStr = @"delete from ES_BITable where TableId=@TableId";
            try
            {
              // Returns the number of rows deleted, or 0 after a logged error.
              return  DBWrapper.DeleteModel(sqlStr, dbName, new { TableId = TableId });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BITableDAL.Delete=>TableId:" + TableId.ToString(), ex);
            }

            return 0;
        }


        public static int DeleteAll( string dbName)
        {
            // No where clause: every row of ES_BITable is deleted.
            string sqlStr = @"delete from ES_BITable";
            try
            {
              return  DBWrapper.DeleteModel(sqlStr, dbName, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BITableDAL.DeleteAll" , ex);
            }

            return 0;
        }


        /// <summary>
        /// 是否存在
        /// </summary>
        /// <param name="model">ES_BITable参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>ES_BITableModel对象</returns>
        public static ES_BITableModel TableNameIsExist(ES_BITableModel model, string dbName)
        {
            // The cast returns GenDataView as an integer on every backend, whatever the stored
            // type. The same cast is used in Get and GetList.
            var sqlStr = new StringBuilder(@"select TableId, TableName, ClassId, BuiltIn, DtId, ObjId, cast(GenDataView as int) as GenDataView, DataView, FilterCond, RuleSpec, DBType, CreateTime, CreateUserId, CreateUser  		
				    	from ES_BITable  with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.TableId > 0)
                {
                    // The row being edited is excluded, so a table can keep its own name. For
                    // example, TableId 7 renamed to "Sales" matches only other rows named "Sales";
                    // with TableId 0, every row is checked.
                    sqlStr.Append(@" and TableId != @TableId ");
                }

                if (!string.IsNullOrWhiteSpace(model.TableName))
                {
                    // The name must match exactly, unlike the LIKE filter in Get. A non-null
                    // result means the name is already taken.
                    sqlStr.Append(@" and TableName = @TableName ");
                }
            }

            try
            {
                // With a null model, or one with no TableId and a blank TableName, no filter is
                // added and any row counts as a match.
                return DBWrapper.GetModel<ES_BITableModel>(sqlStr.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BITableDAL.Get=>TableId:" + model.TableId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return null;
        }

        /// <summary>
        /// 根据TableId获取对象信息
        /// </summary>
        /// <param name="TableId">参数名</param>
        /// <param name="dbName">数据库名</param>
        /// <returns>ES_BITableModel对象</returns>
        public static ES_BITableModel Get(int TableId, string dbName)
        {
            var model = new ES_BITableModel() { TableId = TableId };

            return Get(model, dbName);
        }

        /// <summary>
        /// 根据条件获取单条数据
        /// </summary>
        /// <param name="model">ES_BITable参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>ES_BITableModel对象</returns>
        public static ES_BITableModel Get(ES_BITableModel model, string dbName)
        {
            var sqlStr = new StringBuilder(@"select TableId, TableName, ClassId, BuiltIn, DtId, ObjId, cast(GenDataView as int) as GenDataView, DataView, FilterCond, RuleSpec, DBType, CreateTime, CreateUserId, CreateUser  		
				    	from ES_BITable  with (nolock) 
			           where 1=1 ");
            if (model != null)
            {

                // TableId is always filtered, even when it is 0, so a model without a TableId
                // matches only rows whose TableId is 0.
                sqlStr.Append(@" and TableId = @TableId ");
                if (!string.IsNullOrWhiteSpace(model.TableName))
                {
                    // The remaining filters narrow the match for that TableId further. TableName
                    // is a LIKE pattern with a single quote as the escape character.
                    sqlStr.Append(@" and TableName like @TableName ESCAPE '''' ");
                }

                if (model.ClassId > 0)
                {
                    sqlStr.Append(@" and ClassId = @ClassId ");
                }

                if (model.DtId > 0)
                {
                    sqlStr.Append(@" and DtId = @DtId ");
                }

                if (model.ObjId > 0)
                {
                    sqlStr.Append(@" and ObjId = @ObjId ");
                }
            }

            try
            {
                return  DBWrapper.GetModel<ES_BITableModel>(sqlStr.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BITableDAL.Get=>TableId:" + model.TableId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return null;
        }


        /// <summary>
        /// 根据条件获取数据列表
        /// </summary>
        /// <param name="model">ES_BITable参数实体</param>
        ///  <param name="dbName">数据库名</param>
        /// <returns>ES_BITableModel对象列表</returns>
        public static List<ES_BITableModel> GetList(ES_BITableModel model, string dbName)
        {
            var sqlStr = new StringBuilder(@"select TableId, TableName, ClassId, BuiltIn, DtId, ObjId, cast(GenDataView as int) as GenDataView, DataView, FilterCond, RuleSpec, DBType, CreateTime, CreateUserId, CreateUser  			
				    	from ES_BITable with (nolock) 
			           where 1=1 ");

            if (model != null)
            {
                if (model.TableId > 0)
                {
                    sqlStr.Append(@" and TableId = @TableId ");
                }

                if (!string.IsNullOrWhiteSpace(model.TableName))
                {
                    sqlStr.Append(@" and TableName like @TableName ESCAPE '''' ");
                }

                // Because 0 passes ">= 0", a model with the default ClassId lists only ClassId 0.
                // A negative ClassId is the way to list every class.
                if (model.ClassId >= 0)
                {
                    sqlStr.Append(@" and ClassId = @ClassId ");
                }


            }

            try
            {
                return  DBWrapper.GetList<ES_BITableModel>(sqlStr.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BITableDAL.GetList=>TableId:" + model.TableId.ToString() + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return null;
        }


        public static DataTable GetTable(string tableName, string sql, string dbName, ES_SesLogModel user, ref string errMsg)
        {
            try
            {
                // The caller's SQL is run as given, with no parameters; tableName is passed on to
                // ExecuteReader and written to the log.
                return DBWrapper.ExecuteReader(sql, dbName, tableName, null);
            }
            catch (Exception ex)
            {
                // The caller gets the exception message through errMsg and a null table.
                errMsg = ex.Message;
                LogHelper.Error("ES_BITableDAL.GetTable=>tableName:" + tableName + ",sql:" + sql, ex);
            }

            return null;
        }

        public static void DropDataView(string viewName, string dbName)
        {
            try
            {
                // "if exists" makes this a no-op when the view is missing. Any other error is only
                // logged; nothing is returned.
                DBWrapper.Execute("drop view if exists " + viewName, dbName, null);

            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BITableDAL.DropDataView=>viewName:" + viewName, ex);
            }

        }

        public static void GenDataView(ES_BITableModel model, string dbName, ref string errMsg)
        {
            try
            {
                // The view name is TableName and its body is the DataView text, joined in
                // directly. Creating fails when a view with that name already exists, so replacing
                // one takes DropDataView first; the failure message reaches errMsg.
                DBWrapper.Execute("create view  " + model.TableName + " AS " + model.DataView, dbName, null);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                LogHelper.Error("ES_BITableDAL.GenDataView=>model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
        }

        public static int FixInvalidClassId(string dbName)
        {
            // Resets ClassId to 0 on rows whose ClassId is not found in ES_TmpClass, and returns
            // the count from Execute, or 0 after a logged error. Rows that already have 0 are left
            // out by "ClassId<>0".
            string sqlStr = "UPDATE ES_BITable SET ClassId=0 WHERE ClassId<>0 AND ClassId NOT IN(select ClassId from ES_TmpClass)";
            int result = 0;
            try
            {
                result = DBWrapper.Execute(sqlStr.ToString(), dbName, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BIDashBoardDAL.Update=>", ex);
            }
            return result;
        }


        public static void DelDirtyView(string dbName)
        {
            try
            {
                // Deletes every row that has both of these fixed BuiltIn and ClassId values.
                // Errors are logged and no count is returned.
                DBWrapper.Execute("delete from ES_BITable where BuiltIn=11 and ClassId=1000000", dbName, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BITableDAL.DelDirtyView", ex);
            }

        }
    }
}
