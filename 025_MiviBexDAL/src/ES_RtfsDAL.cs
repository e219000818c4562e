/*
 * Reads field rows from the ES_Rtfs table through DBWrapper, either by a query model whose set
 * fields become AND conditions, or by the RtId values held in ES_Tmp for one objId. Get and
 * GetList share one condition builder over all selected columns and differ only in calling
 * DBWrapper.GetModel or DBWrapper.GetList. GetListByObjId runs a fixed query ordered by RttId and
 * then GrpNo. Failures are logged through LogHelper.Error. After a failure, Get and GetList return
 * null while GetListByObjId returns an empty list, so callers must handle a different failure
 * result depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MiviBex.Model;
using Newtonsoft.Json;
using MiviBex.Common;

namespace MiviBex.DAL
{
    /// <summary>
    /// Holds static methods only and no fields, so calls share no state here apart from the ES_Tmp
    /// rows that GetListByObjId reads.
    /// </summary>
    public class ES_RtfsDAL
    {
        /// <summary>
        /// 按Model轉換成SQL條件，传参具体是什么，必须根据具体应用来决定:
        /// model = {
        ///	 "rtfId":2
        /// }
        /// 只根据rtfId生成sql条件语句，没有传进来的字段不参与生成语句。
        /// </summary>
        /// <param name="model">参数。</param>
        public static ES_RtfsModel Get(ES_RtfsModel model, string dbName)
        {
            //stringBuilder构造Sql
            StringBuilder sql = new StringBuilder(
				@"select RtfId, RtId, SheetId, StdId, OccurNo, FldId, RttId, RtfNo, DataRng, Rf, Rt, Cf, Ct, IsIndex, FullName, NotNull, IfHidden, NoClear, Locked, FldAlias, FldPrompt, HeadMark, OrdNo, OrdType, GrpNo, GrpOrdType, LinkType, LinkRtFld, TreeFilter, TreeFilterSpec, ListGrpSpec, TreeSeparateFill, StdLstIsMultiSel, ListFill, Overprint, NotPrint, IsFindFld, LogUpd, IsMerge, MergeDependFld, InExprWfLink, InExprTmpLock, InExprTmpNotice, StdValRefresh, FldSpecial, StdType, InputFingerPrint, RtnTypeOnFpMatched, RtnOnFpMatched, RtnOnFpMatchFail, ScopeOfFpMatch, RtfIdForFpMatch, FldMeanForFpMatch, LinkOpSpec, FpTmpSource, FpTmpDtId, FpTmpFldId, ShowFldId, DataFormat  		
				    	from ES_Rtfs  with (nolock) 
			           where 1=1 "
			);	
            // A null model leaves only "where 1=1", so every row of ES_Rtfs is selected.
            if(model != null)
            {
                // Each numeric column is compared with = and only when its model value is above
                // zero. Zero is treated as "no filter", so rows whose column holds 0 cannot be
                // singled out through this method.
                if(model.RtfId > 0)
                {
				    sql.Append(" and RtfId = @RtfId ");
				}
				// RtId is a string, so unlike the numeric ids it is filtered by LIKE and skipped
				// when it is null, empty or whitespace.
				if(!string.IsNullOrWhiteSpace(model.RtId))
                {
				    // Without % or _ in the value this LIKE behaves as an equality test, while
				    // RtId "A%" would match every RtId starting with A. The escape character is a
				    // single quote, so a quote placed before % or _ in the value makes that
				    // character literal.
				    sql.Append(" and RtId like @RtId ESCAPE '''' ");
				}
				if(model.SheetId > 0)
                {
				    sql.Append(" and SheetId = @SheetId ");
				}
				if(model.StdId > 0)
                {
				    sql.Append(" and StdId = @StdId ");
				}
				if(model.OccurNo > 0)
                {
				    sql.Append(" and OccurNo = @OccurNo ");
				}
				if(model.FldId > 0)
                {
				    sql.Append(" and FldId = @FldId ");
				}
				if(model.RttId > 0)
                {
				    sql.Append(" and RttId = @RttId ");
				}
				if(model.RtfNo > 0)
                {
				    sql.Append(" and RtfNo = @RtfNo ");
				}
				if(!string.IsNullOrWhiteSpace(model.DataRng))
                {
				    sql.Append(" and DataRng like @DataRng ESCAPE '''' ");
				}
				// Rf, Rt, Cf and Ct follow the same above-zero rule as the other numeric columns.
				// All present conditions are joined with AND, never OR, so each added field
				// narrows the result.
				if(model.Rf > 0)
                {
				    sql.Append(" and Rf = @Rf ");
				}
				if(model.Rt > 0)
                {
				    sql.Append(" and Rt = @Rt ");
				}
				if(model.Cf > 0)
                {
				    sql.Append(" and Cf = @Cf ");
				}
				if(model.Ct > 0)
                {
				    sql.Append(" and Ct = @Ct ");
				}
				// Flag-like columns such as IsIndex can only be filtered for positive values;
				// asking for 0 adds no condition and returns rows with any value.
				if(model.IsIndex > 0)
                {
				    sql.Append(" and IsIndex = @IsIndex ");
				}
				// FullName, like every text column here, is matched with LIKE against the raw
				// value bound to @FullName.
				if(!string.IsNullOrWhiteSpace(model.FullName))
                {
				    sql.Append(" and FullName like @FullName ESCAPE '''' ");
				}
				if(model.NotNull > 0)
                {
				    sql.Append(" and NotNull = @NotNull ");
				}
				if(model.IfHidden > 0)
                {
				    sql.Append(" and IfHidden = @IfHidden ");
				}
				if(model.NoClear > 0)
                {
				    sql.Append(" and NoClear = @NoClear ");
				}
				if(model.Locked > 0)
                {
				    sql.Append(" and Locked = @Locked ");
				}
				if(!string.IsNullOrWhiteSpace(model.FldAlias))
                {
				    sql.Append(" and FldAlias like @FldAlias ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.FldPrompt))
                {
				    sql.Append(" and FldPrompt like @FldPrompt ESCAPE '''' ");
				}
				if(model.HeadMark > 0)
                {
				    sql.Append(" and HeadMark = @HeadMark ");
				}
				if(model.OrdNo > 0)
                {
				    sql.Append(" and OrdNo = @OrdNo ");
				}
				if(model.OrdType > 0)
                {
				    sql.Append(" and OrdType = @OrdType ");
				}
				if(model.GrpNo > 0)
                {
				    sql.Append(" and GrpNo = @GrpNo ");
				}
				if(model.GrpOrdType > 0)
                {
				    sql.Append(" and GrpOrdType = @GrpOrdType ");
				}
				if(model.LinkType > 0)
                {
				    sql.Append(" and LinkType = @LinkType ");
				}
				if(model.LinkRtFld > 0)
                {
				    sql.Append(" and LinkRtFld = @LinkRtFld ");
				}
				if(!string.IsNullOrWhiteSpace(model.TreeFilter))
                {
				    sql.Append(" and TreeFilter like @TreeFilter ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.TreeFilterSpec))
                {
				    sql.Append(" and TreeFilterSpec like @TreeFilterSpec ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.ListGrpSpec))
                {
				    sql.Append(" and ListGrpSpec like @ListGrpSpec ESCAPE '''' ");
				}
				// The order of the conditions follows the select list and has no effect on which
				// rows match, since all of them are combined with AND.
				if(model.TreeSeparateFill > 0)
                {
				    sql.Append(" and TreeSeparateFill = @TreeSeparateFill ");
				}
				if(model.StdLstIsMultiSel > 0)
                {
				    sql.Append(" and StdLstIsMultiSel = @StdLstIsMultiSel ");
				}
				if(!string.IsNullOrWhiteSpace(model.ListFill))
                {
				    sql.Append(" and ListFill like @ListFill ESCAPE '''' ");
				}
				if(model.Overprint > 0)
                {
				    sql.Append(" and Overprint = @Overprint ");
				}
				if(model.NotPrint > 0)
                {
				    sql.Append(" and NotPrint = @NotPrint ");
				}
				if(model.IsFindFld > 0)
                {
				    sql.Append(" and IsFindFld = @IsFindFld ");
				}
				if(model.LogUpd > 0)
                {
				    sql.Append(" and LogUpd = @LogUpd ");
				}
				if(model.IsMerge > 0)
                {
				    sql.Append(" and IsMerge = @IsMerge ");
				}
				if(model.MergeDependFld > 0)
                {
				    sql.Append(" and MergeDependFld = @MergeDependFld ");
				}
				if(model.InExprWfLink > 0)
                {
				    sql.Append(" and InExprWfLink = @InExprWfLink ");
				}
				if(model.InExprTmpLock > 0)
                {
				    sql.Append(" and InExprTmpLock = @InExprTmpLock ");
				}
				if(model.InExprTmpNotice > 0)
                {
				    sql.Append(" and InExprTmpNotice = @InExprTmpNotice ");
				}
				if(model.StdValRefresh > 0)
                {
				    sql.Append(" and StdValRefresh = @StdValRefresh ");
				}
				if(model.FldSpecial > 0)
                {
				    sql.Append(" and FldSpecial = @FldSpecial ");
				}
				// StdType is filtered as a number here; GetListByObjId selects the same column
				// under the name stdType.
				if(model.StdType > 0)
                {
				    sql.Append(" and StdType = @StdType ");
				}
				if(model.InputFingerPrint > 0)
                {
				    sql.Append(" and InputFingerPrint = @InputFingerPrint ");
				}
				if(model.RtnTypeOnFpMatched > 0)
                {
				    sql.Append(" and RtnTypeOnFpMatched = @RtnTypeOnFpMatched ");
				}
				// RtnOnFpMatched and RtnOnFpMatchFail are text and use LIKE, while the
				// neighbouring FpMatch columns are numeric and use =.
				if(!string.IsNullOrWhiteSpace(model.RtnOnFpMatched))
                {
				    sql.Append(" and RtnOnFpMatched like @RtnOnFpMatched ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.RtnOnFpMatchFail))
                {
				    sql.Append(" and RtnOnFpMatchFail like @RtnOnFpMatchFail ESCAPE '''' ");
				}
				if(model.ScopeOfFpMatch > 0)
                {
				    sql.Append(" and ScopeOfFpMatch = @ScopeOfFpMatch ");
				}
				if(model.RtfIdForFpMatch > 0)
                {
				    sql.Append(" and RtfIdForFpMatch = @RtfIdForFpMatch ");
				}
				if(model.FldMeanForFpMatch > 0)
                {
				    sql.Append(" and FldMeanForFpMatch = @FldMeanForFpMatch ");
				}
				if(!string.IsNullOrWhiteSpace(model.LinkOpSpec))
                {
				    sql.Append(" and LinkOpSpec like @LinkOpSpec ESCAPE '''' ");
				}
				if(model.FpTmpSource > 0)
                {
				    sql.Append(" and FpTmpSource = @FpTmpSource ");
				}
				if(model.FpTmpDtId > 0)
                {
				    sql.Append(" and FpTmpDtId = @FpTmpDtId ");
				}
				if(model.FpTmpFldId > 0)
                {
				    sql.Append(" and FpTmpFldId = @FpTmpFldId ");
				}
				if(model.ShowFldId > 0)
                {
				    sql.Append(" and ShowFldId = @ShowFldId ");
				}
				// DataFormat is the last optional condition. A new column needs its clause added
				// here and in GetList, and its name must match a model property so the placeholder
				// can be bound.
				if(!string.IsNullOrWhiteSpace(model.DataFormat))
                {
				    sql.Append(" and DataFormat like @DataFormat ESCAPE '''' ");
				}
			}
            try
            {
                // ES_Rtfs is read with (nolock), so uncommitted rows from other transactions can
                // be returned.
                return DBWrapper.GetModel<ES_RtfsModel>(sql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                // model?.RtfId keeps this log call from throwing when model is null, and Json.NET
                // writes a null model as the text null.
                LogHelper.Error($"{nameof(ES_RtfsDAL)}.Get=>RtfId:{model?.RtfId}, model:{JsonConvert.SerializeObject(model)}", ex);
            }
            // Reached only after a caught exception; null tells the caller that the read failed.
            return null;
        }


        /// <summary>
        /// 按Model轉換成SQL條件，传参具体是什么，必须根据具体应用来决定:
        /// model = {
        ///	 "rtfId":2
        /// }
        /// 只根据rtfId生成sql条件语句，没有传进来的字段不参与生成语句。
        /// </summary>
        /// <param name="model">参数。</param>
        public static List<ES_RtfsModel> GetList(ES_RtfsModel model, string dbName)
        {
            //stringBuilder构造Sql
            StringBuilder sql = new StringBuilder(
				@"select RtfId, RtId, SheetId, StdId, OccurNo, FldId, RttId, RtfNo, DataRng, Rf, Rt, Cf, Ct, IsIndex, FullName, NotNull, IfHidden, NoClear, Locked, FldAlias, FldPrompt, HeadMark, OrdNo, OrdType, GrpNo, GrpOrdType, LinkType, LinkRtFld, TreeFilter, TreeFilterSpec, ListGrpSpec, TreeSeparateFill, StdLstIsMultiSel, ListFill, Overprint, NotPrint, IsFindFld, LogUpd, IsMerge, MergeDependFld, InExprWfLink, InExprTmpLock, InExprTmpNotice, StdValRefresh, FldSpecial, StdType, InputFingerPrint, RtnTypeOnFpMatched, RtnOnFpMatched, RtnOnFpMatchFail, ScopeOfFpMatch, RtfIdForFpMatch, FldMeanForFpMatch, LinkOpSpec, FpTmpSource, FpTmpDtId, FpTmpFldId, ShowFldId, DataFormat  			
				    	from ES_Rtfs with (nolock) 
			           where 1=1 "
			);	
            // The filter rules are identical to Get: a null model selects the whole table, numeric
            // columns need a value above zero and text columns need non-whitespace text.
            if(model != null)
            {
                if(model.RtfId > 0)
                {
				    sql.Append(" and RtfId = @RtfId ");
				}
				if(!string.IsNullOrWhiteSpace(model.RtId))
                {
				    sql.Append(" and RtId like @RtId ESCAPE '''' ");
				}
				if(model.SheetId > 0)
                {
				    sql.Append(" and SheetId = @SheetId ");
				}
				if(model.StdId > 0)
                {
				    sql.Append(" and StdId = @StdId ");
				}
				if(model.OccurNo > 0)
                {
				    sql.Append(" and OccurNo = @OccurNo ");
				}
				if(model.FldId > 0)
                {
				    sql.Append(" and FldId = @FldId ");
				}
				if(model.RttId > 0)
                {
				    sql.Append(" and RttId = @RttId ");
				}
				if(model.RtfNo > 0)
                {
				    sql.Append(" and RtfNo = @RtfNo ");
				}
				if(!string.IsNullOrWhiteSpace(model.DataRng))
                {
				    sql.Append(" and DataRng like @DataRng ESCAPE '''' ");
				}
				if(model.Rf > 0)
                {
				    sql.Append(" and Rf = @Rf ");
				}
				if(model.Rt > 0)
                {
				    sql.Append(" and Rt = @Rt ");
				}
				if(model.Cf > 0)
                {
				    sql.Append(" and Cf = @Cf ");
				}
				if(model.Ct > 0)
                {
				    sql.Append(" and Ct = @Ct ");
				}
				if(model.IsIndex > 0)
                {
				    sql.Append(" and IsIndex = @IsIndex ");
				}
				if(!string.IsNullOrWhiteSpace(model.FullName))
                {
				    sql.Append(" and FullName like @FullName ESCAPE '''' ");
				}
				if(model.NotNull > 0)
                {
				    sql.Append(" and NotNull = @NotNull ");
				}
				if(model.IfHidden > 0)
                {
				    sql.Append(" and IfHidden = @IfHidden ");
				}
				if(model.NoClear > 0)
                {
				    sql.Append(" and NoClear = @NoClear ");
				}
				if(model.Locked > 0)
                {
				    sql.Append(" and Locked = @Locked ");
				}
				if(!string.IsNullOrWhiteSpace(model.FldAlias))
                {
				    sql.Append(" and FldAlias like @FldAlias ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.FldPrompt))
                {
				    sql.Append(" and FldPrompt like @FldPrompt ESCAPE '''' ");
				}
				if(model.HeadMark > 0)
                {
				    sql.Append(" and HeadMark = @HeadMark ");
				}
				if(model.OrdNo > 0)
                {
				    sql.Append(" and OrdNo = @OrdNo ");
				}
				if(model.OrdType > 0)
                {
				    sql.Append(" and OrdType = @OrdType ");
				}
				if(model.GrpNo > 0)
                {
				    sql.Append(" and GrpNo = @GrpNo ");
				}
				if(model.GrpOrdType > 0)
                {
				    sql.Append(" and GrpOrdType = @GrpOrdType ");
				}
				if(model.LinkType > 0)
                {
				    sql.Append(" and LinkType = @LinkType ");
				}
				if(model.LinkRtFld > 0)
                {
				    sql.Append(" and LinkRtFld = @LinkRtFld ");
				}
				if(!string.IsNullOrWhiteSpace(model.TreeFilter))
                {
				    sql.Append(" and TreeFilter like @TreeFilter ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.TreeFilterSpec))
                {
				    sql.Append(" and TreeFilterSpec like @TreeFilterSpec ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.ListGrpSpec))
                {
				    sql.Append(" and ListGrpSpec like @ListGrpSpec ESCAPE '''' ");
				}
				// TreeSeparateFill and ListFill are also filtered in ES_RtfStdDAL against
				// ES_v_RtfStd, by the same > 0 and non-whitespace rules.
				if(model.TreeSeparateFill > 0)
                {
				    sql.Append(" and TreeSeparateFill = @TreeSeparateFill ");
				}
				if(model.StdLstIsMultiSel > 0)
                {
				    sql.Append(" and StdLstIsMultiSel = @StdLstIsMultiSel ");
				}
				if(!string.IsNullOrWhiteSpace(model.ListFill))
                {
				    sql.Append(" and ListFill like @ListFill ESCAPE '''' ");
				}
				if(model.Overprint > 0)
                {
				    sql.Append(" and Overprint = @Overprint ");
				}
				if(model.NotPrint > 0)
                {
				    sql.Append(" and NotPrint = @NotPrint ");
				}
				if(model.IsFindFld > 0)
                {
				    sql.Append(" and IsFindFld = @IsFindFld ");
				}
				if(model.LogUpd > 0)
                {
				    sql.Append(" and LogUpd = @LogUpd ");
				}
				if(model.IsMerge > 0)
                {
				    sql.Append(" and IsMerge = @IsMerge ");
				}
				if(model.MergeDependFld > 0)
                {
				    sql.Append(" and MergeDependFld = @MergeDependFld ");
				}
				if(model.InExprWfLink > 0)
                {
				    sql.Append(" and InExprWfLink = @InExprWfLink ");
				}
				if(model.InExprTmpLock > 0)
                {
				    sql.Append(" and InExprTmpLock = @InExprTmpLock ");
				}
				if(model.InExprTmpNotice > 0)
                {
				    sql.Append(" and InExprTmpNotice = @InExprTmpNotice ");
				}
				if(model.StdValRefresh > 0)
                {
				    sql.Append(" and StdValRefresh = @StdValRefresh ");
				}
				if(model.FldSpecial > 0)
                {
				    sql.Append(" and FldSpecial = @FldSpecial ");
				}
				if(model.StdType > 0)
                {
				    sql.Append(" and StdType = @StdType ");
				}
				if(model.InputFingerPrint > 0)
                {
				    sql.Append(" and InputFingerPrint = @InputFingerPrint ");
				}
				if(model.RtnTypeOnFpMatched > 0)
                {
				    sql.Append(" and RtnTypeOnFpMatched = @RtnTypeOnFpMatched ");
				}
				if(!string.IsNullOrWhiteSpace(model.RtnOnFpMatched))
                {
				    sql.Append(" and RtnOnFpMatched like @RtnOnFpMatched ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.RtnOnFpMatchFail))
                {
				    sql.Append(" and RtnOnFpMatchFail like @RtnOnFpMatchFail ESCAPE '''' ");
				}
				if(model.ScopeOfFpMatch > 0)
                {
				    sql.Append(" and ScopeOfFpMatch = @ScopeOfFpMatch ");
				}
				if(model.RtfIdForFpMatch > 0)
                {
				    sql.Append(" and RtfIdForFpMatch = @RtfIdForFpMatch ");
				}
				if(model.FldMeanForFpMatch > 0)
                {
				    sql.Append(" and FldMeanForFpMatch = @FldMeanForFpMatch ");
				}
				if(!string.IsNullOrWhiteSpace(model.LinkOpSpec))
                {
				    sql.Append(" and LinkOpSpec like @LinkOpSpec ESCAPE '''' ");
				}
				if(model.FpTmpSource > 0)
                {
				    sql.Append(" and FpTmpSource = @FpTmpSource ");
				}
				if(model.FpTmpDtId > 0)
                {
				    sql.Append(" and FpTmpDtId = @FpTmpDtId ");
				}
				if(model.FpTmpFldId > 0)
                {
				    sql.Append(" and FpTmpFldId = @FpTmpFldId ");
				}
				if(model.ShowFldId > 0)
                {
				    sql.Append(" and ShowFldId = @ShowFldId ");
				}
				if(!string.IsNullOrWhiteSpace(model.DataFormat))
                {
				    sql.Append(" and DataFormat like @DataFormat ESCAPE '''' ");
				}
			}
            try
            {
                // Every matching row is returned, in whatever order the database yields, since no
                // ORDER BY is added.
                return DBWrapper.GetList<ES_RtfsModel>(sql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                // The log format is the same as in Get but labelled GetList, so log lines show
                // which of the two methods failed.
                LogHelper.Error($"{nameof(ES_RtfsDAL)}.GetList=>RtfId:{model?.RtfId}, model:{JsonConvert.SerializeObject(model)}", ex);
            }
            // Null signals failure here too, which differs from the empty list returned by
            // GetListByObjId.
            return null;
        }

        /// <summary>
        /// 按objId查找RtfsList，该方法必须先填充ES_Tmp，否则返回null
        /// </summary>
        /// <param name="objId"></param>
        /// <returns></returns>
        public static List<ES_RtfsModel> GetListByObjId(int objId, string dbName)
        {
            //stringBuilder构造Sql
            StringBuilder sql = new StringBuilder(
                @"SELECT RtfId, RtId, SheetId, StdId, OccurNo, FldId, RttId, RtfNo, DataRng, Rf, Rt, Cf, Ct, IsIndex, FullName, NotNull, IfHidden, NoClear, Locked, FldAlias, FldPrompt, HeadMark, 
                             OrdNo, OrdType, GrpNo, GrpOrdType, LinkType, LinkRtFld, TreeFilter, TreeFilterSpec, ListGrpSpec, TreeSeparateFill, StdLstIsMultiSel, ListFill, Overprint, NotPrint, 
                             IsFindFld, LogUpd, isMerge, inExprWfLink, inExprTmpLock, inExprTmpNotice, StdValRefresh, FldSpecial, stdType, inputFingerPrint, rtnTypeOnFpMatched, 
                             rtnOnFpMatched, rtnOnFpMatchFail, scopeOfFpMatch, rtfIdForFpMatch, fldMeanForFpMatch, linkOpSpec, fpTmpSource, fpTmpDtId, fpTmpFldId, showFldId, 
                             MergeDependFld, DataFormat
                        FROM ES_RTFS
                       WHERE RtId IN (SELECT RtId FROM ES_Tmp WHERE objId = @objId)
                       ORDER BY RttId, GrpNo");
            // Only RtIds that ES_Tmp lists for this objId are included; if ES_Tmp holds none, the
            // result is empty. Rows come back sorted by RttId and then GrpNo, so all rows of one
            // RttId arrive together.
            try
            {
                // The anonymous object new { objId } provides the value for @objId. ES_RTFS is
                // read here without the nolock hint used by Get and GetList.
                return DBWrapper.GetList<ES_RtfsModel>(sql.ToString(), dbName, new { objId });
            }
            catch (Exception ex)
            {
                // The log line carries only objId, as that is the sole input.
                LogHelper.Error($"{nameof(ES_RtfsDAL)}.GetList=>objId:{objId}", ex);
            }
            // On failure an empty list is returned, so callers can iterate without a null check
            // but cannot tell a failed read from an objId with no rows.
            return new List<ES_RtfsModel>();
        }
    }
}
