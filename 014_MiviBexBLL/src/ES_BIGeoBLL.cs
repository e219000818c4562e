/*
 * Forwards geographic area records to ES_BIGeoDAL on the database from
 * ES_ApplicationBLL.GetDBName, and turns a caller-supplied list of areas into JSON tree nodes.
 */
using MiviBex.DAL;
using MiviBex.Model;
using MiviBex.Common;
using System.Collections.Generic;
using System.Linq;

namespace MiviBex.BLL
{
    public class ES_BIGeoBLL
    {
        public static int Add(ES_BIGeoModel model)
        {
            // Null GeoName and MapName are stored as empty strings; every other field reaches the
            // insert as given.
            model.GeoName = model.GeoName??string.Empty;
            model.MapName = model.MapName??string.Empty;
            return ES_BIGeoDAL.Add(model, ES_ApplicationBLL.GetDBName());
        }

        public static int Update(ES_BIGeoModel model)
        {
            return ES_BIGeoDAL.Update(model, ES_ApplicationBLL.GetDBName());
        }

        public static int Delete(int id)
        {
            return ES_BIGeoDAL.Delete(id, ES_ApplicationBLL.GetDBName());
        }

        public static ES_BIGeoModel Get(ES_BIGeoModel model)
        {
            return ES_BIGeoDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_BIGeoModel> GetList(ES_BIGeoModel model)
        {
            return ES_BIGeoDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Emits one flat node per area, with the hierarchy carried only by the id and pId
        /// (ParentGeoId) pairs. A node is marked selected only when its GeoId equals selGeoId, so
        /// none are marked if selGeoId matches nothing.
        /// </summary>
        public static string GetZNode(List<ES_BIGeoModel> list,int selGeoId)
        {          
            return list.Select(
             c => new
             {
                 id = c.GeoId,
                 pId = c.ParentGeoId,
                 name = c.GeoName,
                 chkDisabled = false,
                 __isparent = false,
                 selected=c.GeoId == selGeoId
             }).ToList().ToJson();
        }
    }

}
