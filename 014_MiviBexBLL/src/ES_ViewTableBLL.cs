/*
 * Passes view table records to the data layer with the application's database name for adding,
 * updating, deleting and reading.
 */
using System.Collections.Generic;
using MiviBex.DAL;
using MiviBex.Model;

namespace MiviBex.BLL 
{
	public class ES_ViewTableBLL
    {
        
		/// <summary>
		/// 新增一条数据
		/// </summary>
		public static int Add(ES_ViewTableModel model)
		{
            // Add replaces null text fields with empty strings before insertion; Update does not,
            // so nulls given to it reach the data layer unchanged.
            model.SelectStmt = model.SelectStmt ?? string.Empty;
            model.CreateStmt = model.CreateStmt ?? string.Empty;
            model.ViewDesc = model.ViewDesc ?? string.Empty;
            model.BaseTables = model.BaseTables ?? string.Empty;
            model.JoinCond = model.JoinCond ?? string.Empty;
            model.filter = model.filter ?? string.Empty;
            model.Remark = model.Remark ?? string.Empty;
            return ES_ViewTableDAL.Add(model, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 更新一条数据
		/// </summary>
		public static int Update(ES_ViewTableModel model)
		{
            return ES_ViewTableDAL.Update(model, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 删除一条数据
		/// </summary>
		public static int Delete(int id)
		{
            return ES_ViewTableDAL.Delete(id, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 获得单个实体
		/// </summary>
		public static ES_ViewTableModel Get(ES_ViewTableModel model) 
		{
            return ES_ViewTableDAL.Get(model, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 获得实体列表
		/// </summary>
		public static List<ES_ViewTableModel> GetList(ES_ViewTableModel model = null)
		{
			return ES_ViewTableDAL.GetList(model, ES_ApplicationBLL.GetDBName());
		}
    }
}
