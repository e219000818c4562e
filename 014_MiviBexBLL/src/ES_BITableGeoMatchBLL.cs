/*
 * Business-layer wrapper for geographic match records: Add, Update, Delete and Get forward to
 * ES_BITableGeoMatchDAL with the database name from ES_ApplicationBLL.GetDBName(0). GetList also
 * fills each returned record's ParentGeoName with up to two ancestor names looked up in geo data
 * from ES_BIGeoBLL.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    public class ES_BITableGeoMatchBLL
    {
        #region Standard Method

        /// <summary>
        /// Add
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static int Add(ES_BITableGeoMatchModel model)
        {
            // A null UserGeoName is stored as an empty string.
            model.UserGeoName = (model.UserGeoName??string.Empty);
            return ES_BITableGeoMatchDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }
        /// <summary>
        /// Update
        /// </summary>
        /// <param name="model"></param>
        public static int Update(ES_BITableGeoMatchModel model)
        {
            return ES_BITableGeoMatchDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// Delete
        /// </summary>
        /// <param name="model"></param>
        public static int Delete(ES_BITableGeoMatchModel model)
        {
            return ES_BITableGeoMatchDAL.Delete(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static ES_BITableGeoMatchModel Get(ES_BITableGeoMatchModel model)
        {
            return ES_BITableGeoMatchDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static List<ES_BITableGeoMatchModel> GetList(ES_BITableGeoMatchModel model)
        {
            var list = ES_BITableGeoMatchDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
            
            // Geo records are loaded once per call and kept only for GeoType 1 and 2, so ancestors
            // of any other type are not found and are left out of the label.
            var geoList = ES_BIGeoBLL.GetList(null).Where(o => o.GeoType > 0 && o.GeoType < 3).ToList();

            foreach (var geoMatch in list)
            {
                // Reset first so no earlier value is carried into the result; records that fail
                // the check below keep the empty string.
                geoMatch.ParentGeoName = "";

                if (geoMatch.GeoId > 100000 && geoMatch.ParentGeoId > 0)
                {
                    var parentGeo = geoList.FirstOrDefault(o => o.GeoId == geoMatch.ParentGeoId);

                    if (parentGeo != null)
                    {
                        geoMatch.ParentGeoName += parentGeo.GeoName + "-";
                        // The grandparent is found by the parent's ParentGeoId in the same
                        // filtered list; lookup stops here, so at most two levels are named.
                        parentGeo = geoList.FirstOrDefault(o => o.GeoId == parentGeo.ParentGeoId);

                        if (parentGeo != null)
                        {
                            geoMatch.ParentGeoName += parentGeo.GeoName + "-";
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(geoMatch.ParentGeoName))
                {
                    // Strips the trailing separator and wraps the result: parent 'A' and
                    // grandparent 'B' give 'A-B-', then '(A-B)'; a parent alone gives '(A)'.
                    geoMatch.ParentGeoName = "(" + geoMatch.ParentGeoName.TrimEnd('-') + ")";
                }
            }

            return list;
        }

        #endregion
    }
}
