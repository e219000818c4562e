/*
 * Provides static insert, update, delete and lookup methods for rows of the ES_Acl table in the
 * database named by dbName. Each method builds SQL text and passes it to DBWrapper. The text goes
 * with the model or an anonymous object whose property names match the SQL's @ parameters. Update,
 * Get and GetList share one pattern: a field takes part only when it holds a non-default value, so
 * zero and blank mean "leave unchanged" in Update and "no filter" in the queries. Apart from
 * Update's null check, each method catches exceptions around the DBWrapper call, logs them through
 * LogHelper and returns 0 or null instead of rethrowing.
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
    /// 这个类包含操作ES_Acl的相关函数
    /// </summary>
    public class ES_AclDAL
    {

        /// <summary>
        /// Add
        /// </summary>
        public static int Add(ES_AclModel model, string dbName)
        {
            // Holds the value returned to the caller; it ends up 0 whenever the insert throws, so
            // 0 is the failure signal.
            int authId = 0;
            StringBuilder sbSql = new StringBuilder();
            // authId is in the column list and filled from @authId, so the key comes from the
            // caller's model rather than from this statement. All thirty-one columns are written,
            // including those still holding zero or null.
            sbSql.Append(@"insert into ES_Acl(		
           			   		 authId, objId, authBy, UserId, RoleId, deptScope, deptIds, r, export, c, u, d, readScope, partInProc, fillBySub, fillBySuper, selfUpd, prt, saveLocal, fillFlds, hiddenFlds, byFlds, expDesc, expSpec, lock, unlock, initData, deleteDetails, InitPic, CanWatchWfProc, CreateWord)
				 	  values (
            			    @authId,@objId,@authBy,@UserId,@RoleId,@deptScope,@deptIds,@r,@export,@c,@u,@d,@readScope,@partInProc,@fillBySub,@fillBySuper,@selfUpd,@prt,@saveLocal,@fillFlds,@hiddenFlds,@byFlds,@expDesc,@expSpec,@lock,@unlock,@initData,@deleteDetails,@InitPic,@CanWatchWfProc,@CreateWord);");
            try
            {
                // Any return value of AddModel is ignored; success is judged only by the call not
                // throwing.
                DBWrapper.AddModel(sbSql.ToString(), dbName, model);
                // The result is read back from the model's AuthId after AddModel returns.
                authId = model.AuthId;//新插入记录的主键名
            }
            catch (Exception ex)
            {
                // The log entry carries the key and a JSON copy of the whole model, so the failed
                // row can be rebuilt from the log.
                LogHelper.Error("ES_AclDAL.Add=>" +
                    "authId:" + model.AuthId.ToString() +
                    ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
                // Reset to 0 so a failed insert never returns the key the model already carried
                // before the call.
                authId = 0;
            }

            return authId;
        }

        /// <summary>
        /// 更新有不为空的数据项
        /// </summary>
        public static int Update(ES_AclModel model, string dbName)
        {
            int ret = 0;
            // A null model is rejected before any SQL is built; this exception is outside the try
            // below and reaches the caller.
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }
            StringBuilder sbSql = new StringBuilder();
            sbSql.Append("update ES_Acl set ");
            // Each column is appended only when its value differs from the default: numbers equal
            // to 0 are skipped, so this method can never set such a column back to 0.
            if (model.AuthId != 0)
            {
                sbSql.Append(" authId = @authId , ");
            }
            if (model.ObjId != 0)
            {
                sbSql.Append(" objId = @objId , ");
            }
            if (model.AuthBy != 0)
            {
                sbSql.Append(" authBy = @authBy , ");
            }
            if (model.UserId != 0)
            {
                sbSql.Append(" UserId = @UserId , ");
            }
            if (model.RoleId != 0)
            {
                sbSql.Append(" RoleId = @RoleId , ");
            }
            // DeptScope is tested with >= 0 instead of != 0, so 0 is written and only a negative
            // value leaves the column unchanged.
            if (model.DeptScope >= 0)
            {
                sbSql.Append(" deptScope = @deptScope , ");
            }
            // deptIds is appended unconditionally, so the stored value is always replaced by the
            // model's, null included. This also guarantees the SET list is never empty.
            sbSql.Append(" deptIds = @deptIds , ");//关闭验证，传null或传值都更新
            if (model.R != 0)
            {
                sbSql.Append(" r = @r , ");
            }
            if (model.Export != 0)
            {
                sbSql.Append(" export = @export , ");
            }
            if (model.C != 0)
            {
                sbSql.Append(" c = @c , ");
            }
            if (model.U != 0)
            {
                sbSql.Append(" u = @u , ");
            }
            if (model.D != 0)
            {
                sbSql.Append(" d = @d , ");
            }
            if (model.ReadScope != 0)
            {
                sbSql.Append(" readScope = @readScope , ");
            }
            if (model.PartInProc != 0)
            {
                sbSql.Append(" partInProc = @partInProc , ");
            }
            if (model.FillBySub != 0)
            {
                sbSql.Append(" fillBySub = @fillBySub , ");
            }
            if (model.FillBySuper != 0)
            {
                sbSql.Append(" fillBySuper = @fillBySuper , ");
            }
            if (model.SelfUpd != 0)
            {
                sbSql.Append(" selfUpd = @selfUpd , ");
            }
            if (model.Prt != 0)
            {
                sbSql.Append(" prt = @prt , ");
            }
            if (model.SaveLocal != 0)
            {
                sbSql.Append(" saveLocal = @saveLocal , ");
            }
            // String columns are tested with IsNullOrWhiteSpace, so a value of only spaces counts
            // as unset and cannot be written.
            if (!string.IsNullOrWhiteSpace(model.FillFlds))
            {
                sbSql.Append(" fillFlds = @fillFlds , ");
            }
            if (!string.IsNullOrWhiteSpace(model.HiddenFlds))
            {
                sbSql.Append(" hiddenFlds = @hiddenFlds , ");
            }
            if (!string.IsNullOrWhiteSpace(model.ByFlds))
            {
                sbSql.Append(" byFlds = @byFlds , ");
            }
            if (!string.IsNullOrWhiteSpace(model.ExpDesc))
            {
                sbSql.Append(" expDesc = @expDesc , ");
            }
            if (!string.IsNullOrWhiteSpace(model.ExpSpec))
            {
                sbSql.Append(" expSpec = @expSpec , ");
            }
            if (model.Lock != 0)
            {
                sbSql.Append(" lock = @lock , ");
            }
            if (model.Unlock != 0)
            {
                sbSql.Append(" unlock = @unlock , ");
            }
            if (model.InitData != 0)
            {
                sbSql.Append(" initData = @initData , ");
            }
            if (model.DeleteDetails != 0)
            {
                sbSql.Append(" deleteDetails = @deleteDetails , ");
            }
            if (model.InitPic != 0)
            {
                sbSql.Append(" InitPic = @InitPic , ");
            }
            if (model.CanWatchWfProc != 0)
            {
                sbSql.Append(" CanWatchWfProc = @CanWatchWfProc , ");
            }
            if (model.CreateWord != 0)
            {
                sbSql.Append(" CreateWord = @CreateWord , ");
            }
            // Every fragment ends in a comma and a space, so removing the last two characters
            // drops the final separator. Because deptIds is always present, this never cuts into
            // "set ". Example: AuthId 7, DeptScope -1, everything else default gives "update
            // ES_Acl set  authId = @authId ,  deptIds = @deptIds" before the WHERE.
            sbSql.Remove(sbSql.Length - 2, 2);
            // The row is chosen by the model's AuthId; the SET may also assign authId, which
            // writes the same value back.
            sbSql.Append(" where authId=@authId  ");

            try
            {
                // ret is whatever UpdateModel returns; it stays 0 when the call throws.
                ret = DBWrapper.UpdateModel(sbSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_AclDAL.Update=>" +
                      "authId:" + model.AuthId.ToString() +
                      ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            return ret;
        }

        /// <summary>
        /// Delete
        /// </summary>
        public static int Delete(int authId, string dbName)
        {
            // The anonymous object below supplies the single @authId parameter.
            string sbSql = "delete from ES_Acl where authId=@authId ";
            try
            {
                // DeleteModel's result is returned directly; on an exception only the key is
                // logged and the method falls through to return 0.
                return DBWrapper.DeleteModel(sbSql, dbName, new { authId = authId });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_AclDAL.Delete=>" +
                      "authId:" + authId.ToString(), ex);
            }
            return 0;
        }

        /// <summary>
        /// DeleteByObjId
        /// </summary>
        public static int DeleteByObjId(int objId, string dbName)
        {
            // Removes every ES_Acl row whose objId matches, so all entries for that object go in
            // one statement.
            string sbSql = "delete from ES_Acl where objId=@objId ";
            try
            {
                return DBWrapper.DeleteModel(sbSql, dbName, new { objId = objId });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_AclDAL.DeleteByObjId=>" +
                      "objId:" + objId.ToString(), ex);
            }
            return 0;
        }

        /// <summary>
        /// Get
        /// </summary>
        public static ES_AclModel Get(ES_AclModel model, string dbName)
        {
            // with (nolock) lets SQL Server read without taking shared locks, so the query can see
            // rows from uncommitted transactions. where 1=1 lets each filter below start with "
            // and " whether or not it is the first.
            StringBuilder sbSql = new StringBuilder(@"select AuthId, ObjId, AuthBy, UserId, RoleId, DeptScope, DeptIds, R, Export, C, U, D, ReadScope, PartInProc, FillBySub, FillBySuper, SelfUpd, Prt, SaveLocal, FillFlds, HiddenFlds, ByFlds, ExpDesc, ExpSpec, Lock, Unlock, InitData, DeleteDetails, InitPic, CanWatchWfProc, CreateWord     	 	
				    	from ES_Acl  with (nolock) 
			           where 1=1 ");
            // A null model adds no condition and queries the whole table. Otherwise numbers filter
            // only when positive, so 0 and negative values never narrow the search; this differs
            // from Update, which treats any nonzero value and a DeptScope of 0 as set.
            if (model != null)
            {
                if (model.AuthId > 0)
                {
                    sbSql.Append(" and AuthId = @AuthId ");
                }
                if (model.ObjId > 0)
                {
                    sbSql.Append(" and ObjId = @ObjId ");
                }
                if (model.AuthBy > 0)
                {
                    sbSql.Append(" and AuthBy = @AuthBy ");
                }
                if (model.UserId > 0)
                {
                    sbSql.Append(" and UserId = @UserId ");
                }
                if (model.RoleId > 0)
                {
                    sbSql.Append(" and RoleId = @RoleId ");
                }
                if (model.DeptScope > 0)
                {
                    sbSql.Append(" and DeptScope = @DeptScope ");
                }
                if (!string.IsNullOrWhiteSpace(model.DeptIds))
                {
                    // Text fields are compared with LIKE using a single quote as the escape
                    // character. No wildcards are added here, so the match is exact unless the
                    // caller's string contains % or _.
                    sbSql.Append(" and DeptIds like @DeptIds ESCAPE '''' ");
                }
                if (model.R > 0)
                {
                    sbSql.Append(" and R = @R ");
                }
                if (model.Export > 0)
                {
                    sbSql.Append(" and Export = @Export ");
                }
                if (model.C > 0)
                {
                    sbSql.Append(" and C = @C ");
                }
                if (model.U > 0)
                {
                    sbSql.Append(" and U = @U ");
                }
                if (model.D > 0)
                {
                    sbSql.Append(" and D = @D ");
                }
                if (model.ReadScope > 0)
                {
                    sbSql.Append(" and ReadScope = @ReadScope ");
                }
                if (model.PartInProc > 0)
                {
                    sbSql.Append(" and PartInProc = @PartInProc ");
                }
                if (model.FillBySub > 0)
                {
                    sbSql.Append(" and FillBySub = @FillBySub ");
                }
                if (model.FillBySuper > 0)
                {
                    sbSql.Append(" and FillBySuper = @FillBySuper ");
                }
                if (model.SelfUpd > 0)
                {
                    sbSql.Append(" and SelfUpd = @SelfUpd ");
                }
                if (model.Prt > 0)
                {
                    sbSql.Append(" and Prt = @Prt ");
                }
                if (model.SaveLocal > 0)
                {
                    sbSql.Append(" and SaveLocal = @SaveLocal ");
                }
                if (!string.IsNullOrWhiteSpace(model.FillFlds))
                {
                    sbSql.Append(" and FillFlds like @FillFlds ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.HiddenFlds))
                {
                    sbSql.Append(" and HiddenFlds like @HiddenFlds ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ByFlds))
                {
                    sbSql.Append(" and ByFlds like @ByFlds ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ExpDesc))
                {
                    sbSql.Append(" and ExpDesc like @ExpDesc ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ExpSpec))
                {
                    sbSql.Append(" and ExpSpec like @ExpSpec ESCAPE '''' ");
                }
                if (model.Lock > 0)
                {
                    sbSql.Append(" and Lock = @Lock ");
                }
                if (model.Unlock > 0)
                {
                    sbSql.Append(" and Unlock = @Unlock ");
                }
                if (model.InitData > 0)
                {
                    sbSql.Append(" and InitData = @InitData ");
                }
                if (model.DeleteDetails > 0)
                {
                    sbSql.Append(" and DeleteDetails = @DeleteDetails ");
                }
                if (model.InitPic > 0)
                {
                    sbSql.Append(" and InitPic = @InitPic ");
                }
                if (model.CanWatchWfProc > 0)
                {
                    sbSql.Append(" and CanWatchWfProc = @CanWatchWfProc ");
                }
                if (model.CreateWord > 0)
                {
                    sbSql.Append(" and CreateWord = @CreateWord ");
                }
            }
            try
            {
                // The same model object that chose the conditions is handed to GetModel for the
                // parameter values.
                return DBWrapper.GetModel<ES_AclModel>(sbSql.ToString(), dbName, model); ;
            }
            catch (Exception ex)
            {
                // On an exception the key and a JSON copy of the model are logged.
                LogHelper.Error("ES_AclDAL.Get=>" +
                      "AuthId:" + model.AuthId.ToString() +
                      ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }
            // Reached only after a caught exception.
            return null;
        }

        /// <summary>
        /// GetList
        /// </summary>
        public static List<ES_AclModel> GetList(ES_AclModel model, string dbName)
        {
            // The filter below repeats Get's field for field, so a column added to one set of
            // conditions has to be added to the other as well.
            StringBuilder sbSql = new StringBuilder(@"select AuthId, ObjId, AuthBy, UserId, RoleId, DeptScope, DeptIds, R, Export, C, U, D, ReadScope, PartInProc, FillBySub, FillBySuper, SelfUpd, Prt, SaveLocal, FillFlds, HiddenFlds, ByFlds, ExpDesc, ExpSpec, Lock, Unlock, InitData, DeleteDetails, InitPic, CanWatchWfProc, CreateWord     			
				    	from ES_Acl with (nolock) 
			           where 1=1 ");
            // As in Get, a null model leaves only where 1=1 and returns every row.
            if (model != null)
            {
                if (model.AuthId > 0)
                {
                    sbSql.Append(" and AuthId = @AuthId ");
                }
                if (model.ObjId > 0)
                {
                    sbSql.Append(" and ObjId = @ObjId ");
                }
                if (model.AuthBy > 0)
                {
                    sbSql.Append(" and AuthBy = @AuthBy ");
                }
                if (model.UserId > 0)
                {
                    sbSql.Append(" and UserId = @UserId ");
                }
                if (model.RoleId > 0)
                {
                    sbSql.Append(" and RoleId = @RoleId ");
                }
                if (model.DeptScope > 0)
                {
                    sbSql.Append(" and DeptScope = @DeptScope ");
                }
                if (!string.IsNullOrWhiteSpace(model.DeptIds))
                {
                    sbSql.Append(" and DeptIds like @DeptIds ESCAPE '''' ");
                }
                if (model.R > 0)
                {
                    sbSql.Append(" and R = @R ");
                }
                if (model.Export > 0)
                {
                    sbSql.Append(" and Export = @Export ");
                }
                if (model.C > 0)
                {
                    sbSql.Append(" and C = @C ");
                }
                if (model.U > 0)
                {
                    sbSql.Append(" and U = @U ");
                }
                if (model.D > 0)
                {
                    sbSql.Append(" and D = @D ");
                }
                if (model.ReadScope > 0)
                {
                    sbSql.Append(" and ReadScope = @ReadScope ");
                }
                if (model.PartInProc > 0)
                {
                    sbSql.Append(" and PartInProc = @PartInProc ");
                }
                if (model.FillBySub > 0)
                {
                    sbSql.Append(" and FillBySub = @FillBySub ");
                }
                if (model.FillBySuper > 0)
                {
                    sbSql.Append(" and FillBySuper = @FillBySuper ");
                }
                if (model.SelfUpd > 0)
                {
                    sbSql.Append(" and SelfUpd = @SelfUpd ");
                }
                if (model.Prt > 0)
                {
                    sbSql.Append(" and Prt = @Prt ");
                }
                if (model.SaveLocal > 0)
                {
                    sbSql.Append(" and SaveLocal = @SaveLocal ");
                }
                if (!string.IsNullOrWhiteSpace(model.FillFlds))
                {
                    sbSql.Append(" and FillFlds like @FillFlds ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.HiddenFlds))
                {
                    sbSql.Append(" and HiddenFlds like @HiddenFlds ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ByFlds))
                {
                    sbSql.Append(" and ByFlds like @ByFlds ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ExpDesc))
                {
                    sbSql.Append(" and ExpDesc like @ExpDesc ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ExpSpec))
                {
                    sbSql.Append(" and ExpSpec like @ExpSpec ESCAPE '''' ");
                }
                if (model.Lock > 0)
                {
                    sbSql.Append(" and Lock = @Lock ");
                }
                if (model.Unlock > 0)
                {
                    sbSql.Append(" and Unlock = @Unlock ");
                }
                if (model.InitData > 0)
                {
                    sbSql.Append(" and InitData = @InitData ");
                }
                if (model.DeleteDetails > 0)
                {
                    sbSql.Append(" and DeleteDetails = @DeleteDetails ");
                }
                if (model.InitPic > 0)
                {
                    sbSql.Append(" and InitPic = @InitPic ");
                }
                if (model.CanWatchWfProc > 0)
                {
                    sbSql.Append(" and CanWatchWfProc = @CanWatchWfProc ");
                }
                if (model.CreateWord > 0)
                {
                    sbSql.Append(" and CreateWord = @CreateWord ");
                }
            }
            try
            {
                // DBWrapper's list is returned as is.
                return DBWrapper.GetList<ES_AclModel>(sbSql.ToString(),dbName,model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_AclDAL.GetList=>" +
                      "AuthId:" + model.AuthId.ToString() +
                      ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
            }

            // On an exception the caller gets null, not an empty list, so callers must check for
            // null before iterating.
            return null;
        }

    }
}
