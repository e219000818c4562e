/*
 * Forwards guide records to ES_BIGuideDAL on the database named by ES_ApplicationBLL.GetDBName;
 * only Add alters the model first.
 */
using MiviBex.DAL;
using MiviBex.Model;
using System;
using System.Collections.Generic;

namespace MiviBex.BLL
{
    public class ES_BIGuideBLL
    {
        public static int Add(ES_BIGuideModel model)
        {
            // A CreateTime before 1970-01-01, such as an unset DateTime in year 1, becomes the
            // current time; later values are kept.
            model.CreateTime = model.CreateTime < new DateTime(1970, 1, 1) ? DateTime.Now : model.CreateTime;
            return ES_BIGuideDAL.Add(model, ES_ApplicationBLL.GetDBName());
        }

        public static int Update(ES_BIGuideModel model)
        {
            return ES_BIGuideDAL.Update(model, ES_ApplicationBLL.GetDBName());
        }

        public static int Delete(int id)
        {
            return ES_BIGuideDAL.Delete(id, ES_ApplicationBLL.GetDBName());
        }

        public static ES_BIGuideModel Get(ES_BIGuideModel model)
        {
            return ES_BIGuideDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_BIGuideModel> GetList(ES_BIGuideModel model)
        {
            return ES_BIGuideDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }
    }

}
