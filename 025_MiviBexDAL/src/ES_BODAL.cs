/*
 * Provides static insert, update, delete and lookup methods for the ES_BO table in the database
 * named by dbName, passing SQL text and the model to DBWrapper. Update writes only fields that
 * differ from their defaults, while ClassId and boOrdNum are always written. Get and GetList build
 * identical filters from the positive or non-blank fields. DBWrapper exceptions are logged and
 * become 0 or null; only Update's null check throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CLDBCommon20;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
    /// <summary>
    /// 这个类包含操作ES_BO的相关函数
    /// </summary>
    public class ES_BODAL
    {

        /// <summary>
        /// Add
        /// </summary>
        public static int Add(ES_BOModel model, string dbName)
        {
            int objId = 0;
            StringBuilder sbSql = new StringBuilder();
            // objId is a listed column filled from the model, so the caller supplies the key; all
            // fourteen columns are written, defaults included.
            sbSql.Append(@"insert into ES_BO(		
           			   		 objId, objName, objType, ClassId, opType, objNo, qryOnly, creUid, creUname, creTime, updUid, updUname, updTime, boOrdNum)
				 	  values (
            			    @objId,@objName,@objType,@ClassId,@opType,@objNo,@qryOnly,@creUid,@creUname,@creTime,@updUid,@updUname,@updTime,@boOrdNum);");
            try
            {
                DBWrapper.AddModel(sbSql.ToString(), dbName, model);
                // Returns the model's ObjId from inside the try; the objId local below is reached
                // only after a caught exception and is still 0 then.
                return model.ObjId;//新插入记录的主键名
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BODAL.Add=>" +
                    "objId:" + model.ObjId.ToString() +
                    ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return objId;
        }

        /// <summary>
        /// 更新有不为空的数据项
        /// </summary>
        public static int Update(ES_BOModel model, string dbName)
        {
            int ret = 0;
            if (model == null)
            {
                // Thrown before the try, so a null model reaches the caller as an exception
                // instead of a 0 result.
                throw new ArgumentNullException("model", "参数不能为空");
            }
            StringBuilder sbSql = new StringBuilder();
            sbSql.Append("update ES_BO set ");
            // Numbers are set only when nonzero and strings only when not blank, so none of them
            // can be reset to 0 or empty here.
            if (model.ObjId != 0)
            {
                sbSql.Append(" objId = @objId , ");
            }
            if (!string.IsNullOrWhiteSpace(model.ObjName))
            {
                sbSql.Append(" objName = @objName , ");
            }
            if (model.ObjType != 0)
            {
                sbSql.Append(" objType = @objType , ");
            }
            // ClassId is written whatever its value, so the stored value is always replaced by the
            // model's.
            sbSql.Append(" ClassId = @ClassId , ");//关闭验证，传null或传值都更新
            if (model.OpType != 0)
            {
                sbSql.Append(" opType = @opType , ");
            }
            if (!string.IsNullOrWhiteSpace(model.ObjNo))
            {
                sbSql.Append(" objNo = @objNo , ");
            }
            if (model.QryOnly != 0)
            {
                sbSql.Append(" qryOnly = @qryOnly , ");
            }
            if (model.CreUId != 0)
            {
                sbSql.Append(" creUid = @creUid , ");
            }
            if (!string.IsNullOrWhiteSpace(model.CreUName))
            {
                sbSql.Append(" creUname = @creUname , ");
            }
            // A DateTime counts as unset at DateTime.MinValue, the default of an unassigned
            // DateTime, so a model built without times leaves both timestamps untouched.
            if (model.CreTime != DateTime.MinValue)
            {
                sbSql.Append(" creTime = @creTime , ");
            }
            if (model.UpdUId != 0)
            {
                sbSql.Append(" updUid = @updUid , ");
            }
            if (!string.IsNullOrWhiteSpace(model.UpdUName))
            {
                sbSql.Append(" updUname = @updUname , ");
            }
            if (model.UpdTime != DateTime.MinValue)
            {
                sbSql.Append(" updTime = @updTime , ");
            }
            // boOrdNum is also written unconditionally, and being last, its trailing comma is the
            // one the next line removes. Example: ObjId 12 and ObjName "A" only give "update ES_BO
            // set  objId = @objId ,  objName = @objName ,  ClassId = @ClassId ,  boOrdNum =
            // @boOrdNum".
            sbSql.Append(" boOrdNum = @boOrdNum , ");//关闭验证，传null或传值都更新
            sbSql.Remove(sbSql.Length - 2, 2);
            // The row is found by the model's ObjId.
            sbSql.Append(" where objId=@objId  ");

            try
            {
                ret = DBWrapper.UpdateModel(sbSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BODAL.Update=>" +
                      "objId:" + model.ObjId.ToString() +
                      ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return ret;
        }

        /// <summary>
        /// Delete
        /// </summary>
        public static int Delete(int objId, string dbName)
        {
            string sbSql = "delete from ES_BO where objId=@objId ";
            try
            {
                // DeleteModel's result is returned as is; an exception is logged with the key and
                // 0 is returned.
                return DBWrapper.DeleteModel(sbSql, dbName, new { objId = objId });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BODAL.Delete=>" +
                      "objId:" + objId.ToString(), ex);
            }
            return 0;
        }

        /// <summary>
        /// Get
        /// </summary>
        public static ES_BOModel Get(ES_BOModel model, string dbName)
        {
            // Reads without shared locks; CreTime, UpdTime and BoOrdNum are returned but never
            // used as conditions below.
            StringBuilder sbSql = new StringBuilder(@"select ObjId, ObjName, ObjType, ClassId, OpType, ObjNo, QryOnly, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, BoOrdNum
				    	from ES_Bo  with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.ObjId > 0)
                {
                    sbSql.Append(" and ObjId = @ObjId ");
                }
                if (!string.IsNullOrWhiteSpace(model.ObjName))
                {
                    // Name, number and user-name fields use LIKE with a single-quote escape
                    // character, so a caller wanting a partial match must include % or _ in the
                    // value.
                    sbSql.Append(" and ObjName like @ObjName ESCAPE '''' ");
                }
                if (model.ObjType > 0)
                {
                    sbSql.Append(" and ObjType = @ObjType ");
                }
                if (model.ClassId > 0)
                {
                    sbSql.Append(" and ClassId = @ClassId ");
                }
                if (model.OpType > 0)
                {
                    sbSql.Append(" and OpType = @OpType ");
                }
                if (!string.IsNullOrWhiteSpace(model.ObjNo))
                {
                    sbSql.Append(" and ObjNo like @ObjNo ESCAPE '''' ");
                }
                if (model.QryOnly > 0)
                {
                    sbSql.Append(" and QryOnly = @QryOnly ");
                }
                if (model.CreUId > 0)
                {
                    sbSql.Append(" and CreUId = @CreUId ");
                }
                if (!string.IsNullOrWhiteSpace(model.CreUName))
                {
                    sbSql.Append(" and CreUName like @CreUName ESCAPE '''' ");
                }
                if (model.UpdUId > 0)
                {
                    sbSql.Append(" and UpdUId = @UpdUId ");
                }
                if (!string.IsNullOrWhiteSpace(model.UpdUName))
                {
                    sbSql.Append(" and UpdUName like @UpdUName ESCAPE '''' ");
                }
            }
            try
            {
                return DBWrapper.GetModel<ES_BOModel>(sbSql.ToString(), dbName, model); ;
            }
            catch (Exception ex)
            {
                // Log entries from Get and GetList use the label ES_BoDAL, not ES_BODAL.
                LogHelper.Error("ES_BoDAL.Get=>" +
                      "ObjId:" + model.ObjId.ToString() +
                      ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            return null;
        }


        /// <summary>
        /// GetList
        /// </summary>
        public static List<ES_BOModel> GetList(ES_BOModel model, string dbName)
        {
            StringBuilder sbSql = new StringBuilder(@"select ObjId, ObjName, ObjType, ClassId, OpType, ObjNo, QryOnly, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, BoOrdNum
				    	from ES_Bo with (nolock) 
			           where 1=1 ");
            // These conditions repeat Get's exactly; keep both in step when a column is added.
            if (model != null)
            {
                if (model.ObjId > 0)
                {
                    sbSql.Append(" and ObjId = @ObjId ");
                }
                if (!string.IsNullOrWhiteSpace(model.ObjName))
                {
                    sbSql.Append(" and ObjName like @ObjName ESCAPE '''' ");
                }
                if (model.ObjType > 0)
                {
                    sbSql.Append(" and ObjType = @ObjType ");
                }
                if (model.ClassId > 0)
                {
                    sbSql.Append(" and ClassId = @ClassId ");
                }
                if (model.OpType > 0)
                {
                    sbSql.Append(" and OpType = @OpType ");
                }
                if (!string.IsNullOrWhiteSpace(model.ObjNo))
                {
                    sbSql.Append(" and ObjNo like @ObjNo ESCAPE '''' ");
                }
                if (model.QryOnly > 0)
                {
                    sbSql.Append(" and QryOnly = @QryOnly ");
                }
                if (model.CreUId > 0)
                {
                    sbSql.Append(" and CreUId = @CreUId ");
                }
                if (!string.IsNullOrWhiteSpace(model.CreUName))
                {
                    sbSql.Append(" and CreUName like @CreUName ESCAPE '''' ");
                }
                if (model.UpdUId > 0)
                {
                    sbSql.Append(" and UpdUId = @UpdUId ");
                }
                if (!string.IsNullOrWhiteSpace(model.UpdUName))
                {
                    sbSql.Append(" and UpdUName like @UpdUName ESCAPE '''' ");
                }
            }
            try
            {
                // DBWrapper's list is returned as is.
                return DBWrapper.GetList<ES_BOModel>(sbSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_BoDAL.GetList=>" +
                      "ObjId:" + model.ObjId.ToString() +
                      ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            // A caught exception yields null rather than an empty list.
            return null;
        }

    }
}
