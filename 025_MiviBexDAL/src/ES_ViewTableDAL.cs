/*
 * Stores and reads view definitions in ES_ViewTable: select and create statements, base tables,
 * join and filter text, keyed by a caller-supplied DtId. The methods build SQL with optional
 * clauses for model fields that are set, bind the model's values to the @ placeholders, and run it
 * through DBWrapper on the named database. Exceptions are logged with the model serialized to JSON
 * and turned into 0 or null results.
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
    /// ES_ViewTableDAL
	/// </summary>
	public class ES_ViewTableDAL
	{
		/// <summary>
		/// 新增
		/// </summary>
		public static int Add(ES_ViewTableModel model,string dbName)
		{
            int ret = 0;
            // DtId is inserted as a normal column, so the caller must supply a key that is not
            // already used.
            StringBuilder strSql=new StringBuilder(@"insert into ES_ViewTable(		
           					    DtId, DirectSql, SelectStmt, CreateStmt, ViewDesc, BaseTables, JoinCond, useIsNull, filter, ClassId, Remark)
					 	  values (
            			    @DtId,@DirectSql,@SelectStmt,@CreateStmt,@ViewDesc,@BaseTables,@JoinCond,@useIsNull,@filter,@ClassId,@Remark);");
            try
            {
                DBWrapper.AddModel(strSql.ToString(), dbName, model);
                // Returns the caller's own DtId rather than a value read back from the database;
                // it is set only if AddModel did not throw.
                ret = model.DtId;
            }
            catch (Exception e)
            {
                // On failure ret stays 0, which callers can use to detect that the row was not
                // added.
                LogHelper.Error("ES_ViewTableDAL.Add=>DtId:" + model.DtId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            return ret;
        }

		/// <summary>
		/// 更新
		/// </summary>
        public static int Update(ES_ViewTableModel model, string dbName)
		{
            int ret = 0;
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }
            StringBuilder strSql=new StringBuilder();
			strSql.Append("update ES_ViewTable set ");
			// Numeric columns are updated only when non-zero and text columns only when non-blank,
			// so none can be reset to 0 or empty here. A non-zero DtId is also written back to
			// itself in the SET list.
			if(model.DtId!=0)
			{
                strSql.Append(" DtId = @DtId , ");
			}
			if(model.DirectSql!=0)
			{
                strSql.Append(" DirectSql = @DirectSql , ");
			}
			if(!string.IsNullOrWhiteSpace(model.SelectStmt))
			{
                strSql.Append(" SelectStmt = @SelectStmt , ");
			}
			if(!string.IsNullOrWhiteSpace(model.CreateStmt))
			{
                strSql.Append(" CreateStmt = @CreateStmt , ");
			}
			if(!string.IsNullOrWhiteSpace(model.ViewDesc))
			{
                strSql.Append(" ViewDesc = @ViewDesc , ");
			}
			if(!string.IsNullOrWhiteSpace(model.BaseTables))
			{
                strSql.Append(" BaseTables = @BaseTables , ");
			}
			if(!string.IsNullOrWhiteSpace(model.JoinCond))
			{
                strSql.Append(" JoinCond = @JoinCond , ");
			}
			if(model.useIsNull!=0)
			{
                strSql.Append(" useIsNull = @useIsNull , ");
			}
			if(!string.IsNullOrWhiteSpace(model.filter))
			{
                strSql.Append(" filter = @filter , ");
			}
			if(model.ClassId!=0)
			{
                strSql.Append(" ClassId = @ClassId , ");
			}
			if(!string.IsNullOrWhiteSpace(model.Remark))
			{
                strSql.Append(" Remark = @Remark , ");
			}
			// Drops the trailing ", " of the last fragment. For example, "Remark = @Remark , "
			// becomes "Remark = @Remark ".
			strSql.Remove(strSql.Length - 2, 2);
            // The row is selected by model.DtId, so DtId must identify the existing row.
            strSql.Append(" where DtId=@DtId  ");
            try
            {
                ret = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_ViewTableDAL.Update=>DtId:" + model.DtId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            return ret;
        }

		/// <summary>
		/// 删除信息
		/// </summary>
        public static int Delete(int DtId, string dbName)
		{
            // Deletes by DtId. Returns the row count, or 0 after a logged exception.
            string strSql = "delete from ES_ViewTable where DtId=@DtId ";
            try
            {
                return DBWrapper.DeleteModel(strSql, dbName, new { DtId = DtId });
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_ViewTableDAL.Delete=>DtId:" + DtId, e);
            }
            return 0;
        }
        /// <summary>
        /// 获得记录
        /// </summary>
        public static ES_ViewTableModel Get(ES_ViewTableModel model, string dbName)
        {
            // Selects every stored column. Numeric fields filter only when greater than 0, and
            // text fields use LIKE with the single-quote escape character.
            StringBuilder strSql = new StringBuilder(@"select DtId, DirectSql, SelectStmt, CreateStmt, ViewDesc, BaseTables, JoinCond, filter, useIsNull, ClassId, Remark  		
				    	from ES_ViewTable  with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.DtId > 0)
                {
                    strSql.Append(" and DtId = @DtId ");
                }
                if (model.DirectSql > 0)
                {
                    strSql.Append(" and DirectSql = @DirectSql ");
                }
                if (!string.IsNullOrWhiteSpace(model.SelectStmt))
                {
                    strSql.Append(" and SelectStmt like @SelectStmt ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.CreateStmt))
                {
                    strSql.Append(" and CreateStmt like @CreateStmt ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ViewDesc))
                {
                    strSql.Append(" and ViewDesc like @ViewDesc ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.BaseTables))
                {
                    strSql.Append(" and BaseTables like @BaseTables ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.JoinCond))
                {
                    strSql.Append(" and JoinCond like @JoinCond ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.filter))
                {
                    // The placeholder name here is spelled @Filter, while the model property is
                    // filter.
                    strSql.Append(" and Filter like @Filter ESCAPE '''' ");
                }
                if (model.useIsNull > 0)
                {
                    // Filters on useIsNull only when it is greater than 0, so a search for 0 is
                    // not possible.
                    strSql.Append(" and UseIsNull = @UseIsNull ");
                }
                if (model.ClassId > 0)
                {
                    strSql.Append(" and ClassId = @ClassId ");
                }
                if (!string.IsNullOrWhiteSpace(model.Remark))
                {
                    strSql.Append(" and Remark like @Remark ESCAPE '''' ");
                }
            }
            try
            {
                // Maps the result to a single ES_ViewTableModel.
                return DBWrapper.GetModel<ES_ViewTableModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_ViewTableDAL.Get=>DtId:" + model.DtId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            // Null here means the read threw and was logged.
            return null;
        }

        /// <summary>
        /// 获得记录列表
        /// </summary>
        public static List<ES_ViewTableModel> GetList(ES_ViewTableModel model, string dbName)
        {
            // Applies the same optional conditions as Get, but returns every matching row.
            StringBuilder strSql = new StringBuilder(@"select DtId, DirectSql, SelectStmt, CreateStmt, ViewDesc, BaseTables, JoinCond, filter, useIsNull, ClassId, Remark  			
				    	from ES_ViewTable with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.DtId > 0)
                {
                    strSql.Append(" and DtId = @DtId ");
                }
                if (model.DirectSql > 0)
                {
                    strSql.Append(" and DirectSql = @DirectSql ");
                }
                if (!string.IsNullOrWhiteSpace(model.SelectStmt))
                {
                    strSql.Append(" and SelectStmt like @SelectStmt ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.CreateStmt))
                {
                    strSql.Append(" and CreateStmt like @CreateStmt ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ViewDesc))
                {
                    strSql.Append(" and ViewDesc like @ViewDesc ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.BaseTables))
                {
                    strSql.Append(" and BaseTables like @BaseTables ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.JoinCond))
                {
                    strSql.Append(" and JoinCond like @JoinCond ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.filter))
                {
                    strSql.Append(" and Filter like @Filter ESCAPE '''' ");
                }
                if (model.useIsNull > 0)
                {
                    strSql.Append(" and UseIsNull = @UseIsNull ");
                }
                if (model.ClassId > 0)
                {
                    strSql.Append(" and ClassId = @ClassId ");
                }
                if (!string.IsNullOrWhiteSpace(model.Remark))
                {
                    strSql.Append(" and Remark like @Remark ESCAPE '''' ");
                }
            }
            try
            {
                return DBWrapper.GetList<ES_ViewTableModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_ViewTableDAL.GetList=>DtId:" + model.DtId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            // Returns null on failure rather than an empty list.
            return null;
        }
    }
}
