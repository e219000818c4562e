/*
 * Reads and updates the watermark settings through ES_BIWaterMarkDAL, passing the database name
 * from ES_ApplicationBLL.GetDBName(0); this layer offers no add or delete.
 */
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    /// <summary>
    /// ES_BIWaterMarkBLL
    /// </summary>
    public class ES_BIWaterMarkBLL
    {
        #region ===ִ========

        /// <summary>
        /// 编辑水印信息
        /// </summary>
        public static int Update(ES_BIWaterMarkModel model)
        {
            return ES_BIWaterMarkDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }
        /// <summary>
        /// 获取水印信息
        /// </summary>
        public static ES_BIWaterMarkModel Get(ES_BIWaterMarkModel model)
        {
            // The given model is the lookup argument, and the DAL result is returned unchanged.
            return ES_BIWaterMarkDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }


        #endregion
    }
}
