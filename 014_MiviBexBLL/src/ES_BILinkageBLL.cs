/*
 * Manages linkage records and the manual entries attached to them. Reads can fill a linkage's
 * ManualList by querying manuals on its CId and DesCId. Deletion cascades from field rows to
 * manuals to the linkage itself, all through the data layer with the database name from
 * ES_ApplicationBLL.GetDBName(0).
 */
using System.Transactions;
using MiviBex.DAL;
using MiviBex.Model;
using CLDBCommon;
using ESCore;

namespace MiviBex.BLL
{
    public class ES_BILinkageBLL
    {
        public static int Add(ES_BILinkageModel model)
        {
            return ES_BILinkageDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Update(ES_BILinkageModel model)
        {
            return ES_BILinkageDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// 删除手工输入数据的组合信息
        /// </summary>
        /// <param name="CId"></param>
        /// <returns></returns>
        public static int Delete(int CId)
        {
            ES_BILinkAgeManualModel model = new ES_BILinkAgeManualModel();
            {
                model.CId = CId;
            }

            // Manuals are read before anything is deleted because their ManualIds are the only key
            // used to remove field rows. Deleting the manuals first would leave those field rows
            // behind.
            List<ES_BILinkAgeManualModel> manuals = ES_BILinkAgeManualBLL.GetList(model);

            foreach (var item in manuals)
            {
                ES_BILinkAgeManualFldBLL.Delete(item.ManualId);
            }

            ES_BILinkAgeManualBLL.DeleteByCId(CId);
            // Only the count from the linkage delete is returned; the results of the field and
            // manual deletes are discarded.
            return ES_BILinkageDAL.Delete(CId, ES_ApplicationBLL.GetDBName(0));
        }

        public static ES_BILinkageModel Get(ES_BILinkageModel model, bool getManual = false)
        {
            ES_BILinkageModel link = ES_BILinkageDAL.Get(model, ES_ApplicationBLL.GetDBName(0));

            // ManualList stays as the data layer left it when the linkage is missing or getManual
            // is false.
            if (link != null && getManual)
            {
                link.ManualList = ES_BILinkAgeManualBLL.GetList(new ES_BILinkAgeManualModel()
                {
                    CId = link.CId,
                    DesCId = link.DesCId
                });
            }

            return link;
        }

        public static List<ES_BILinkageModel> GetList(ES_BILinkageModel model)
        {
            return ES_BILinkageDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static List<ES_BILinkageModel> GetListByObjId(int objId)
        {
            List<ES_BILinkageModel> links = ES_BILinkageDAL.GetListByObjId(objId, ES_ApplicationBLL.GetDBName(0));

            foreach (ES_BILinkageModel link in links)
            {
                // Unlike Get, this always fills ManualList, at one manual query per linkage; an
                // empty result makes no extra queries.
                link.ManualList = ES_BILinkAgeManualBLL.GetList(new ES_BILinkAgeManualModel()
                {
                    CId = link.CId,
                    DesCId = link.DesCId
                });
            }

            return links;
        }
    }
}
