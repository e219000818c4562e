/*
 * Reads and writes ES_BIComponentJump rows through DBWrapper, following the same pattern as the
 * component data access. Each row links a CId and a FilterCId to a DesCId and a DesBoardId. Update
 * builds its set list from the non-zero fields and selects the row by CId and FilterCId, while
 * Delete removes every row that has a given CId. GetList joins ES_BIDashBoard to add the name of
 * the target board, and errors are logged and become 0 or null.
 */
using Newtonsoft.Json;
using MiviBex.Common;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Text;

namespace MiviBex.DAL
{
	public class ES_BIComponentJumpDAL
	{
		/// <summary>
		/// 插入
		/// </summary>
		/// <param name="model">参数</param> 
		/// <returns>返回新id</returns> 
		public static int Add(ES_BIComponentJumpModel model, string dbName)
		{
			int result = default;
			// Unlike the component insert, this statement has no select @@IDENTITY after it.
			StringBuilder strSql = new StringBuilder("insert into ES_BIComponentJump(\t\t\r\n           \t\t\t   \t\t CId, FilterCId, DesCId, DesBoardId)\r\n\t\t\t\t \t  values (\r\n            \t\t\t    @CId,@FilterCId,@DesCId,@DesBoardId);");
			try
			{
				result = MiviBex.Common.DBWrapper.AddModel(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				// A failure is logged with the model as JSON, and result stays 0.
				LogHelper.Error("ES_BIComponentJumpDAL.Add=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return result;
		}

		/// <summary>
		/// 更新
		/// </summary>
		/// <param name="model">参数</param>
		/// <returns>大于0成功</returns>
		public static int Update(ES_BIComponentJumpModel model, string dbName)
		{
			int result = default;
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}

			var strSql = new StringBuilder();
			strSql.Append("update ES_BIComponentJump set ");
			// Fields equal to 0 are left out of the set list. CId and FilterCId, when set, are
			// assigned their own values, because the same parameters also select the row.
			if (model.CId != default)
			{
				strSql.Append(" CId = @CId , ");
			}
			if (model.FilterCId != default)
			{
				strSql.Append(" FilterCId = @FilterCId , ");
			}
			if (model.DesCId != default)
			{
				strSql.Append(" DesCId = @DesCId , ");
			}
			if (model.DesBoardId != default)
			{
				strSql.Append(" DesBoardId = @DesBoardId , ");
			}
			// Cuts the comma and space after the last assignment.
			strSql.Remove(strSql.Length - 2, 2);
			// The pair CId and FilterCId picks the row to change.
			strSql.Append(" where CId=@CId and FilterCId=@FilterCId  ");


			try
			{
				result = MiviBex.Common.DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIComponentJumpDAL.Update=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return result;
		}

		/// <summary>
		/// 删除
		/// </summary>
		/// <param name="CId">CId</param>
		/// <returns>大于0成功</returns>
		public static int Delete(int CId, string dbName)
		{
			// Removes every jump row of the component, whatever its FilterCId.
			string strSql = "delete from ES_BIComponentJump where CId=@CId";

			try
			{
				return MiviBex.Common.DBWrapper.DeleteModel(strSql, dbName, new { CId });
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIComponentJumpDAL.Delete=>CId:" + CId.ToString(), ex);
			}
			return 0;
		}

		/// <summary>
		/// 查询单一实体对象
		/// </summary>
		/// <param name="CId">CId</param>
		/// <returns>返回实体对象</returns>
		public static ES_BIComponentJumpModel Get(int CId, string dbName)
		{
			return Get(new ES_BIComponentJumpModel { CId = CId }, dbName);
		}

		/// <summary>
		/// 查询单一实体对象
		/// </summary>
		/// <param name="model">查询条件</param>
		/// <returns>返回实体对象</returns>
		public static ES_BIComponentJumpModel Get(ES_BIComponentJumpModel model, string dbName)
		{
			StringBuilder strSql = new StringBuilder("select CId, FilterCId, DesCId, DesBoardId  \t\t\r\n\t\t\t\t    \tfrom ES_BIComponentJump  with (nolock) \r\n\t\t\t           where 1=1 ");
			if (model != null)
			{
				// Filters apply only to values above zero, and a null model selects without any
				// filter.
				if (model.CId > 0)
				{
					strSql.Append(" and CId = @CId ");
				}
				if (model.FilterCId > 0)
				{
					strSql.Append(" and FilterCId = @FilterCId ");
				}
				if (model.DesCId > 0)
				{
					strSql.Append(" and DesCId = @DesCId ");
				}
				if (model.DesBoardId > 0)
				{
					strSql.Append(" and DesBoardId = @DesBoardId ");
				}
			}
			try
			{
				return MiviBex.Common.DBWrapper.GetModel<ES_BIComponentJumpModel>(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIComponentJumpDAL.Get=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}

		/// <summary>
		/// 查询实体集合
		/// </summary>
		/// <param name="model">查询条件</param>
		/// <returns>返回实体集合</returns>
		public static List<ES_BIComponentJumpModel> GetList(ES_BIComponentJumpModel model, string dbName)
		{
			// The left join keeps jump rows whose DesBoardId matches no dashboard ObjId; in that
			// case DesBoardName is null. The j. prefixes tie each filter to the jump table's
			// columns.
			StringBuilder strSql = new StringBuilder("select j.CId, j.FilterCId, j.DesCId, j.DesBoardId, b.BoardName As DesBoardName     \t\t\t\r\n\t\t\t\t    \tfrom ES_BIComponentJump as j with (nolock) \r\n                        left join ES_BIDashBoard as b with (nolock) on j.DesBoardId = b.ObjId   \r\n\t\t\t           where 1=1 ");
			if (model != null)
			{
				if (model.CId > 0)
				{
					strSql.Append(" and j.CId = @CId ");
				}
				if (model.FilterCId > 0)
				{
					strSql.Append(" and j.FilterCId = @FilterCId ");
				}
				if (model.DesCId > 0)
				{
					strSql.Append(" and j.DesCId = @DesCId ");
				}
				if (model.DesBoardId > 0)
				{
					strSql.Append(" and j.DesBoardId = @DesBoardId ");
				}
			}
			try
			{
				return MiviBex.Common.DBWrapper.GetList<ES_BIComponentJumpModel>(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				// A failure is logged and gives null, not an empty list.
				LogHelper.Error("ES_BIComponentJumpDAL.GetList=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}
	}
}
