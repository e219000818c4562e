/*
 * Maintains template classes. Add, Update and Delete go through a repository connected with the
 * cached login record's connection, so a logged-in session must exist. Reads go through the data
 * layer against the application's database name. GetList sorts rows by OrdPath, and GetZNode turns
 * that list into JSON tree nodes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MiviBex.DAL;
using MiviBex.Model;
using CLDBCommon;
using MiviBex.Common;
namespace MiviBex.BLL 
{
    public class ES_TmpClassBLL
    {
        
		/// <summary>
		/// 新增一条数据
		/// </summary>
		public static int Add(ES_TmpClassModel model)
		{
		    model.CreTime = DateTime.Now;
            // The ID is taken from the template-class system ID sequence before insertion, and
            // that ID is what the method returns.
            model.ClassId = ES_SysIdDAL.GetSysId(CESEnum_SysId.TmpClassId, 1, ES_ApplicationBLL.GetDBName());

            ESTmpClassRepo repository = new ESTmpClassRepo();
            // Needs a cached login record, since its Conn is used for the write.
            repository.Connect(ES_SesLogBLL.GetByCache().Conn, "", "");
            ESTmpClass item = model;
            repository.AddItem(ref item);
            return model.ClassId;
		}

		/// <summary>
		/// 更新一条数据
		/// </summary>
		public static int Update(ES_TmpClassModel model)
		{
		    model.UpdTime=DateTime.Now;

            ESTmpClassRepo repository = new ESTmpClassRepo();
            repository.Connect(ES_SesLogBLL.GetByCache().Conn, "", "");
            // The stored item is loaded and only the fields below are copied onto it, so its other
            // stored fields keep their values.
            var item = repository.GetOne(model.ClassId);
            item.SuperId = model.SuperId;
            item.ClassName = model.ClassName;
            item.OrdNum = model.OrdNum;
            item.UpdUid = model.UpdUid;
            item.UpdTime = model.UpdTime;
            item.UpdUName = model.UpdUName;
            repository.UpdateItem(ref item);
            return model.ClassId;
		}

        /// <summary>
		/// 删除一条数据
		/// </summary>
		public static int Delete(int classId)
		{
            ESTmpClassRepo repository = new ESTmpClassRepo();
            repository.Connect(ES_SesLogBLL.GetByCache().Conn, "", "");

            // The repository's true or false is mapped to 1 or 0.
            return repository.DeleteItem(classId) ? 1 : 0;
		}

		/// <summary>
		/// 获得排序号
		/// </summary>
		public static int GetOrdNum(int pId)
		{
            return ES_TmpClassDAL.GetOrdNum(pId, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 获得单个实体
		/// </summary>
		public static ES_TmpClassModel Get(ES_TmpClassModel model) 
		{
		    // A null model or a ClassId below 1 returns null without a query.
		    if (model == null || model.ClassId < 1)
		    {
		        return null;
		    }
            return ES_TmpClassDAL.Get(model, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 获得实体列表
		/// </summary>
		public static List<ES_TmpClassModel> GetList(ES_TmpClassModel model = null)
		{
            var items = ES_TmpClassDAL.GetList(model, ES_ApplicationBLL.GetDBName());
            if (items != null)
            {
                // A null result from the data layer is returned unsorted.
                items = items.OrderBy(o => o.OrdPath).ToList();
            }
            return items;
		}

        /// <summary>
        /// 获得模板分类树
        /// </summary>
        public static string GetZNode()
        {
            // Each class becomes a node with id, parent pId and name, all marked open and
            // non-parent with the same folder icon.
            var lis = GetList(null).Select(c => new
            {
                id = c.ClassId,
                pId = c.SuperId,
                name = c.ClassName,
                open = true,
                isParent = false,
                icon = "../Styles/Images/ztree/diy/folder.png",
            }).ToList();
            return ConvertHelper.ToJson(lis);
        }
        /// <summary>
        /// 获取模板分类列表
        /// </summary>
        public static List<ES_ViewClassModel> GetClassList()
        {
            return ES_TmpClassDAL.GetClassList(ES_ApplicationBLL.GetDBName());
        }
    }
}
