/*
 * Thin business-layer wrapper for logic-field records. Each static method forwards its argument to
 * the matching ES_BITableLogicFldDAL method, together with the database name from
 * ES_ApplicationBLL.GetDBName(0), and returns the DAL result unchanged, with no checks or defaults
 * of its own.
 */
using System.Collections.Generic;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    /// <summary>
    /// ES_BITableLogicFldBLL
    /// </summary>
    public class ES_BITableLogicFldBLL
    {
        #region ===ִ========

        public static int Add(ES_BITableLogicFldModel model)
        {
            return ES_BITableLogicFldDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }
        
        public static int Update(ES_BITableLogicFldModel model)
        {
            return ES_BITableLogicFldDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }
        
        public static int Delete(int LogicId)
        {
            return ES_BITableLogicFldDAL.Delete(LogicId, ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// Takes no filter, so the DAL call receives only the database name; the caller gets back
        /// whatever int the DAL returns.
        /// </summary>
        public static int DeleteALL()
        {
            return ES_BITableLogicFldDAL.DeleteALL(ES_ApplicationBLL.GetDBName(0));
        }
        
        public static ES_BITableLogicFldModel Get(ES_BITableLogicFldModel model)
        {
            return ES_BITableLogicFldDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }
        
        public static List<ES_BITableLogicFldModel> GetList(ES_BITableLogicFldModel model)
        {
            return ES_BITableLogicFldDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion
    }
}
