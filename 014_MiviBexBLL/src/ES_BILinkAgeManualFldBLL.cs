/*
 * Forwards link-age manual field records to the data layer with the database name from
 * ES_ApplicationBLL.GetDBName(0), adding no checks or defaults of its own.
 */
using MiviBex.DAL;
using MiviBex.Model;
using MiviBex.Common;

namespace MiviBex.BLL
{
    public class ES_BILinkAgeManualFldBLL
    {
        public static int Add(ES_BILinkAgeManualFldModel model)
        {
            return ES_BILinkAgeManualFldDAL.Add(model,ES_ApplicationBLL.GetDBName(0));
        }

        public static int Update(ES_BILinkAgeManualFldModel model)
        {
            return ES_BILinkAgeManualFldDAL.Update(model,ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// Deletes by ManualId, not by a field's own key; ES_BILinkageBLL.Delete calls this once
        /// for each manual of a linkage.
        /// </summary>
        public static int Delete(int ManualId)
        {
            return ES_BILinkAgeManualFldDAL.Delete(ManualId,ES_ApplicationBLL.GetDBName(0));
        }

        public static ES_BILinkAgeManualFldModel Get(ES_BILinkAgeManualFldModel model)
        {
            return ES_BILinkAgeManualFldDAL.Get(model,ES_ApplicationBLL.GetDBName(0));
        }

        public static List<ES_BILinkAgeManualFldModel> GetList(ES_BILinkAgeManualFldModel model)
        {
            return ES_BILinkAgeManualFldDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }
    }
}
