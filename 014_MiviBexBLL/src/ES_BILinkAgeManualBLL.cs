/*
 * Passes link-age manual records to the data layer, and each call adds the database name from
 * ES_ApplicationBLL.GetDBName(0). ES_BILinkageBLL uses GetList and DeleteByCId when it loads and
 * removes a linkage.
 */
using MiviBex.DAL;
using MiviBex.Model;
using MiviBex.Common;

namespace MiviBex.BLL
{
    public class ES_BILinkAgeManualBLL
    {
        public static int Add(ES_BILinkAgeManualModel model)
        {
            // A null ManualName is stored as an empty string. No other field gets a default here,
            // and Update does not do this.
            model.ManualName ??= string.Empty;
            return ES_BILinkAgeManualDAL.Add(model,ES_ApplicationBLL.GetDBName(0));
        }

        public static int Update(ES_BILinkAgeManualModel model)
        {
            return ES_BILinkAgeManualDAL.Update(model,ES_ApplicationBLL.GetDBName(0));
        }

        public static int Delete(int id)
        {
            return ES_BILinkAgeManualDAL.Delete(id,ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="CId"></param>
        /// <returns></returns>
        public static int DeleteByCId(int CId)
        {
            // Removes manual rows by CId without touching their field rows, so
            // ES_BILinkageBLL.Delete clears those first.
            return ES_BILinkAgeManualDAL.DeleteByCId(CId,ES_ApplicationBLL.GetDBName(0));
        }

        public static ES_BILinkAgeManualModel Get(ES_BILinkAgeManualModel model)
        {
            return ES_BILinkAgeManualDAL.Get(model,ES_ApplicationBLL.GetDBName(0));
        }

        public static List<ES_BILinkAgeManualModel> GetList(ES_BILinkAgeManualModel model)
        {
            return ES_BILinkAgeManualDAL.GetList(model,ES_ApplicationBLL.GetDBName(0));
        }
    }
}
