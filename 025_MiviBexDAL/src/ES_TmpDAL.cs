/*
 * Queries ES_Tmp by example. Get and GetList take a model and add one AND condition for each field
 * it has set. They then pass the SQL text and the model to DBWrapper on the connection named by
 * dbName. Both methods select the same 41 columns and apply the same 39 filters; they differ only
 * in returning one mapped row or the whole list. On a database error each method logs the model's
 * RtId and returns null.
 */
namespace MiviBex.DAL
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using MiviBex.Model;
    using MiviBex.Common;

    /// <summary>
    /// 数据操作类:ESTmp
    /// </summary>
    public class ES_TmpDAL
    {
        #region 单表查询
        /// <summary>
        /// 根据指定条件查询一实体
        /// </summary>
        /// <param name="model">数据的过滤条件</param>
        public static ES_TmpModel Get(ES_TmpModel model, string dbName)
        {
            // CreTime and UpdTime are in this select list but have no filter below, so they are
            // read only. This column list is the same in GetList.
            StringBuilder strSql = new StringBuilder("select RtId, ObjId, RtNo, RtName, State, ClassId, CreTime, CreUId, CreUName, UpdTime, UpdUId, UpdUName, QryOnly, IfCheckOut, CheckOutBy, CheckOutByName, CheckOutBySesId, ProtectType, RtPwd, IfLockByExp, LockExpText, LockExpSpec, LockDependDate, IfMakeWeb, Ver, IndexType, IndexDesc, IndexSpec, HasNoticeExp, FileFormat, IsCaxForm, HasGrp, IfLockDeleteByExp, LockDeleteExpText, LockDeleteExpSpec, LockDeleteDependDate, OrdNum, LockDts, LockJoinCond, LockDeleteDts, LockDeleteJoinCond  \t\t\r\n\t\t\t\t    \tfrom ES_Tmp  with (nolock) \r\n\t\t\t           where 1=1 ");
            // A null model adds no condition, so the query runs against the whole table and
            // GetModel decides which single row comes back.
            if (model != null)
            {
                // RtId is matched with LIKE rather than =, as every string field below is. A
                // string condition is added only when the value holds at least one non-whitespace
                // character; an empty or spaces-only RtId adds nothing.
                if (!string.IsNullOrWhiteSpace(model.RtId))
                    strSql.Append(" and RtId like @RtId ESCAPE '''' ");
                // An integer condition is added only when the value is above 0. A field left at
                // its default 0 imposes no condition, and rows whose column is 0 or negative
                // cannot be selected by that field.
                if (model.ObjId > 0)
                    strSql.Append(" and ObjId = @ObjId ");
                if (!string.IsNullOrWhiteSpace(model.RtNo))
                    strSql.Append(" and RtNo like @RtNo ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.RtName))
                    strSql.Append(" and RtName like @RtName ESCAPE '''' ");
                // Worked example: a model with RtNo "A1", State 2 and every other field unset
                // yields "where 1=1 and RtNo like @RtNo ESCAPE '''' and State = @State".
                if (model.State > 0)
                    strSql.Append(" and State = @State ");
                if (model.ClassId > 0)
                    strSql.Append(" and ClassId = @ClassId ");
                if (model.CreUId > 0)
                    strSql.Append(" and CreUId = @CreUId ");
                if (!string.IsNullOrWhiteSpace(model.CreUName))
                    strSql.Append(" and CreUName like @CreUName ESCAPE '''' ");
                if (model.UpdUId > 0)
                    strSql.Append(" and UpdUId = @UpdUId ");
                if (!string.IsNullOrWhiteSpace(model.UpdUName))
                    strSql.Append(" and UpdUName like @UpdUName ESCAPE '''' ");
                if (model.QryOnly > 0)
                    strSql.Append(" and QryOnly = @QryOnly ");
                // IfCheckOut, CheckOutBy, CheckOutByName and CheckOutBySesId are separate
                // conditions. Any subset can be set, and each one set narrows the result further.
                if (model.IfCheckOut > 0)
                    strSql.Append(" and IfCheckOut = @IfCheckOut ");
                if (model.CheckOutBy > 0)
                    strSql.Append(" and CheckOutBy = @CheckOutBy ");
                if (!string.IsNullOrWhiteSpace(model.CheckOutByName))
                    strSql.Append(" and CheckOutByName like @CheckOutByName ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.CheckOutBySesId))
                    strSql.Append(" and CheckOutBySesId like @CheckOutBySesId ESCAPE '''' ");
                if (model.ProtectType > 0)
                    strSql.Append(" and ProtectType = @ProtectType ");
                // RtPwd is compared by LIKE against the model's value as given; this method does
                // not transform it before the query.
                if (!string.IsNullOrWhiteSpace(model.RtPwd))
                    strSql.Append(" and RtPwd like @RtPwd ESCAPE '''' ");
                // The lock fields form two parallel groups. One is IfLockByExp with LockExpText,
                // LockExpSpec and LockDependDate; the other is IfLockDeleteByExp with the
                // LockDelete fields. Every field in each group is filtered on its own.
                if (model.IfLockByExp > 0)
                    strSql.Append(" and IfLockByExp = @IfLockByExp ");
                if (!string.IsNullOrWhiteSpace(model.LockExpText))
                    strSql.Append(" and LockExpText like @LockExpText ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockExpSpec))
                    strSql.Append(" and LockExpSpec like @LockExpSpec ESCAPE '''' ");
                if (model.LockDependDate > 0)
                    strSql.Append(" and LockDependDate = @LockDependDate ");
                if (model.IfMakeWeb > 0)
                    strSql.Append(" and IfMakeWeb = @IfMakeWeb ");
                // Ver is an integer equality filter, so only one exact value is matched and 0
                // means "any".
                if (model.Ver > 0)
                    strSql.Append(" and Ver = @Ver ");
                if (model.IndexType > 0)
                    strSql.Append(" and IndexType = @IndexType ");
                if (!string.IsNullOrWhiteSpace(model.IndexDesc))
                    strSql.Append(" and IndexDesc like @IndexDesc ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.IndexSpec))
                    strSql.Append(" and IndexSpec like @IndexSpec ESCAPE '''' ");
                if (model.HasNoticeExp > 0)
                    strSql.Append(" and HasNoticeExp = @HasNoticeExp ");
                if (model.FileFormat > 0)
                    strSql.Append(" and FileFormat = @FileFormat ");
                if (model.IsCaxForm > 0)
                    strSql.Append(" and IsCaxForm = @IsCaxForm ");
                if (model.HasGrp > 0)
                    strSql.Append(" and HasGrp = @HasGrp ");
                if (model.IfLockDeleteByExp > 0)
                    strSql.Append(" and IfLockDeleteByExp = @IfLockDeleteByExp ");
                if (!string.IsNullOrWhiteSpace(model.LockDeleteExpText))
                    strSql.Append(" and LockDeleteExpText like @LockDeleteExpText ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockDeleteExpSpec))
                    strSql.Append(" and LockDeleteExpSpec like @LockDeleteExpSpec ESCAPE '''' ");
                if (model.LockDeleteDependDate > 0)
                    strSql.Append(" and LockDeleteDependDate = @LockDeleteDependDate ");
                // OrdNum is an equality filter only; the query has no ORDER BY, so OrdNum does not
                // set the order of the result.
                if (model.OrdNum > 0)
                    strSql.Append(" and OrdNum = @OrdNum ");
                // LockDts, LockJoinCond, LockDeleteDts and LockDeleteJoinCond are string columns
                // and follow the same LIKE rule as the other strings.
                if (!string.IsNullOrWhiteSpace(model.LockDts))
                    strSql.Append(" and LockDts like @LockDts ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockJoinCond))
                    strSql.Append(" and LockJoinCond like @LockJoinCond ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockDeleteDts))
                    strSql.Append(" and LockDeleteDts like @LockDeleteDts ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockDeleteJoinCond))
                    strSql.Append(" and LockDeleteJoinCond like @LockDeleteJoinCond ESCAPE '''' ");
            }
            try
            {
                // The model is passed as the parameter object for the @ names above. GetModel
                // yields one ES_TmpModel, and with no ORDER BY, the row returned when several
                // match depends on the database.
                return DBWrapper.GetModel<ES_TmpModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                // model?.RtId keeps the log call from throwing when the model is null.
                LogHelper.Error("ES_TmpDAL.Get=>RtId:" + model?.RtId, ex);
            }
            // Null here follows a logged exception; a lookup that matches nothing returns whatever
            // GetModel yields for an empty result.
            return null;
        }
        #endregion

        #region 列表查询
        /// <summary>
        /// 根据指定条件查询集合
        /// </summary>
        /// <param name="model">数据的过滤条件</param>
        public static List<ES_TmpModel> GetList(ES_TmpModel model, string dbName)
        {
            // The column list and every filter below repeat those of Get. A change to one method's
            // SQL needs the same change in the other, or the two will select different rows for
            // the same model.
            StringBuilder strSql = new StringBuilder("select RtId, ObjId, RtNo, RtName, State, ClassId, CreTime, CreUId, CreUName, UpdTime, UpdUId, UpdUName, QryOnly, IfCheckOut, CheckOutBy, CheckOutByName, CheckOutBySesId, ProtectType, RtPwd, IfLockByExp, LockExpText, LockExpSpec, LockDependDate, IfMakeWeb, Ver, IndexType, IndexDesc, IndexSpec, HasNoticeExp, FileFormat, IsCaxForm, HasGrp, IfLockDeleteByExp, LockDeleteExpText, LockDeleteExpSpec, LockDeleteDependDate, OrdNum, LockDts, LockJoinCond, LockDeleteDts, LockDeleteJoinCond  \t\t\t\r\n\t\t\t\t    \tfrom ES_Tmp with (nolock) \r\n\t\t\t           where 1=1 ");
            // A null model adds no condition, so every row of ES_Tmp is returned.
            if (model != null)
            {
                // Same rule as in Get: RtId and every other string field use LIKE and are skipped
                // when blank.
                if (!string.IsNullOrWhiteSpace(model.RtId))
                    strSql.Append(" and RtId like @RtId ESCAPE '''' ");
                if (model.ObjId > 0)
                    strSql.Append(" and ObjId = @ObjId ");
                if (!string.IsNullOrWhiteSpace(model.RtNo))
                    strSql.Append(" and RtNo like @RtNo ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.RtName))
                    strSql.Append(" and RtName like @RtName ESCAPE '''' ");
                // Worked example: State 3 with ClassId 5 adds "and State = @State and ClassId =
                // @ClassId", so only rows satisfying both are returned.
                if (model.State > 0)
                    strSql.Append(" and State = @State ");
                if (model.ClassId > 0)
                    strSql.Append(" and ClassId = @ClassId ");
                if (model.CreUId > 0)
                    strSql.Append(" and CreUId = @CreUId ");
                if (!string.IsNullOrWhiteSpace(model.CreUName))
                    strSql.Append(" and CreUName like @CreUName ESCAPE '''' ");
                if (model.UpdUId > 0)
                    strSql.Append(" and UpdUId = @UpdUId ");
                if (!string.IsNullOrWhiteSpace(model.UpdUName))
                    strSql.Append(" and UpdUName like @UpdUName ESCAPE '''' ");
                if (model.QryOnly > 0)
                    strSql.Append(" and QryOnly = @QryOnly ");
                if (model.IfCheckOut > 0)
                    strSql.Append(" and IfCheckOut = @IfCheckOut ");
                if (model.CheckOutBy > 0)
                    strSql.Append(" and CheckOutBy = @CheckOutBy ");
                if (!string.IsNullOrWhiteSpace(model.CheckOutByName))
                    strSql.Append(" and CheckOutByName like @CheckOutByName ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.CheckOutBySesId))
                    strSql.Append(" and CheckOutBySesId like @CheckOutBySesId ESCAPE '''' ");
                if (model.ProtectType > 0)
                    strSql.Append(" and ProtectType = @ProtectType ");
                if (!string.IsNullOrWhiteSpace(model.RtPwd))
                    strSql.Append(" and RtPwd like @RtPwd ESCAPE '''' ");
                // The two lock groups are filtered the same way as in Get, each field
                // independently.
                if (model.IfLockByExp > 0)
                    strSql.Append(" and IfLockByExp = @IfLockByExp ");
                if (!string.IsNullOrWhiteSpace(model.LockExpText))
                    strSql.Append(" and LockExpText like @LockExpText ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockExpSpec))
                    strSql.Append(" and LockExpSpec like @LockExpSpec ESCAPE '''' ");
                if (model.LockDependDate > 0)
                    strSql.Append(" and LockDependDate = @LockDependDate ");
                if (model.IfMakeWeb > 0)
                    strSql.Append(" and IfMakeWeb = @IfMakeWeb ");
                if (model.Ver > 0)
                    strSql.Append(" and Ver = @Ver ");
                if (model.IndexType > 0)
                    strSql.Append(" and IndexType = @IndexType ");
                if (!string.IsNullOrWhiteSpace(model.IndexDesc))
                    strSql.Append(" and IndexDesc like @IndexDesc ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.IndexSpec))
                    strSql.Append(" and IndexSpec like @IndexSpec ESCAPE '''' ");
                if (model.HasNoticeExp > 0)
                    strSql.Append(" and HasNoticeExp = @HasNoticeExp ");
                if (model.FileFormat > 0)
                    strSql.Append(" and FileFormat = @FileFormat ");
                if (model.IsCaxForm > 0)
                    strSql.Append(" and IsCaxForm = @IsCaxForm ");
                if (model.HasGrp > 0)
                    strSql.Append(" and HasGrp = @HasGrp ");
                if (model.IfLockDeleteByExp > 0)
                    strSql.Append(" and IfLockDeleteByExp = @IfLockDeleteByExp ");
                if (!string.IsNullOrWhiteSpace(model.LockDeleteExpText))
                    strSql.Append(" and LockDeleteExpText like @LockDeleteExpText ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockDeleteExpSpec))
                    strSql.Append(" and LockDeleteExpSpec like @LockDeleteExpSpec ESCAPE '''' ");
                if (model.LockDeleteDependDate > 0)
                    strSql.Append(" and LockDeleteDependDate = @LockDeleteDependDate ");
                // OrdNum filters by equality only; the result list has no defined order.
                if (model.OrdNum > 0)
                    strSql.Append(" and OrdNum = @OrdNum ");
                if (!string.IsNullOrWhiteSpace(model.LockDts))
                    strSql.Append(" and LockDts like @LockDts ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockJoinCond))
                    strSql.Append(" and LockJoinCond like @LockJoinCond ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockDeleteDts))
                    strSql.Append(" and LockDeleteDts like @LockDeleteDts ESCAPE '''' ");
                if (!string.IsNullOrWhiteSpace(model.LockDeleteJoinCond))
                    strSql.Append(" and LockDeleteJoinCond like @LockDeleteJoinCond ESCAPE '''' ");
            }
            try
            {
                // All matching rows are returned in the order the database yields them.
                return DBWrapper.GetList<ES_TmpModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                // Only RtId is logged, so the other filter values that led to the failure are not
                // recorded.
                LogHelper.Error("ES_TmpDAL.GetList=>RtId:" + model?.RtId, ex);
            }
            // A failed query returns null rather than a list, so callers must check for null
            // before iterating.
            return null;
        }
        #endregion
    }
}
