/*
 * Reads rows of the ES_v_RtfStd view through DBWrapper, either filtered by whichever fields of a
 * query model are set or by the RtId values held in ES_Tmp for one objId. Get and GetList build
 * the same dynamic WHERE clause; they differ only in whether DBWrapper.GetModel or
 * DBWrapper.GetList runs it. GetListByObjId runs a fixed query with a single @objId parameter.
 * Every method catches any exception, logs it through LogHelper.Error and returns null instead of
 * rethrowing.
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
    /// A static-only class with no fields, so calls share no state; each method passes dbName to
    /// DBWrapper unchanged.
    /// </summary>
    public class ES_RtfStdDAL
    {
        /// <summary>
        /// 按Model轉換成SQL條件，传参具体是什么，必须根据具体应用来决定:
        /// model = {
        ///	 "stdId":2
        /// }
        /// 只根据stdId生成sql条件语句，没有传进来的字段不参与生成语句。
        /// </summary>
        /// <param name="model">参数。</param>
        public static ES_RtfStdModel Get(ES_RtfStdModel model, string dbName)
        {
            //stringBuilder构造Sql
            StringBuilder sql = new StringBuilder(
				@"select StdId, RtfId, No, OpCond, Filter, FilterSpec, FilterSpecListGrp, TreeSeparateFill, ListMultiSel, ListFill, AutoIdGen, NoBindNoId, NewIdBindChg, StdValRefresh, FilterNoMatch, TreeRtnType, UseTypeOf2dBarcode, BarcodeMia, DistinctFromSelf, CheckDescendant, StdMia  		
				    	from ES_v_RtfStd with (nolock) 
			           where 1=1 "
			);	
            // With a null model no condition is added, so the query selects every row of the view.
            // The "where 1=1" base lets each appended condition start with " and ", whichever
            // condition comes first.
            if(model != null)
            {
                // A numeric field takes part only when it is greater than zero, so 0 or a negative
                // value means "not filtered", and a column cannot be searched for 0 this way.
                // Example: a model with only StdId = 2 yields "... where 1=1  and StdId = @StdId
                // ".
                if(model.StdId > 0)
                {
				    // Each placeholder carries a model property name, and the whole model is
				    // handed to DBWrapper along with the text, so a renamed property needs its
				    // placeholder renamed too.
				    sql.Append(" and StdId = @StdId ");
				}
				if(model.RtfId > 0)
                {
				    sql.Append(" and RtfId = @RtfId ");
				}
				if(model.No > 0)
                {
				    sql.Append(" and No = @No ");
				}
				// A text field takes part only when it holds a non-whitespace character; null, ""
				// and "   " are all ignored.
				if(!string.IsNullOrWhiteSpace(model.OpCond))
                {
				    // LIKE uses the value as given, so it acts as an exact match unless the caller
				    // puts % or _ in it. In the verbatim string, '''' is the SQL literal for one
				    // quote character, and that character becomes the escape character.
				    sql.Append(" and OpCond like @OpCond ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.Filter))
                {
				    sql.Append(" and Filter like @Filter ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.FilterSpec))
                {
				    sql.Append(" and FilterSpec like @FilterSpec ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.FilterSpecListGrp))
                {
				    sql.Append(" and FilterSpecListGrp like @FilterSpecListGrp ESCAPE '''' ");
				}
				if(model.TreeSeparateFill > 0)
                {
				    sql.Append(" and TreeSeparateFill = @TreeSeparateFill ");
				}
				if(model.ListMultiSel > 0)
                {
				    sql.Append(" and ListMultiSel = @ListMultiSel ");
				}
				if(!string.IsNullOrWhiteSpace(model.ListFill))
                {
				    sql.Append(" and ListFill like @ListFill ESCAPE '''' ");
				}
				if(model.AutoIdGen > 0)
                {
				    sql.Append(" and AutoIdGen = @AutoIdGen ");
				}
				if(model.NoBindNoId > 0)
                {
				    sql.Append(" and NoBindNoId = @NoBindNoId ");
				}
				if(model.NewIdBindChg > 0)
                {
				    sql.Append(" and NewIdBindChg = @NewIdBindChg ");
				}
				if(model.StdValRefresh > 0)
                {
				    sql.Append(" and StdValRefresh = @StdValRefresh ");
				}
				if(model.FilterNoMatch > 0)
                {
				    sql.Append(" and FilterNoMatch = @FilterNoMatch ");
				}
				if(model.TreeRtnType > 0)
                {
				    sql.Append(" and TreeRtnType = @TreeRtnType ");
				}
				if(model.UseTypeOf2dBarcode > 0)
                {
				    sql.Append(" and UseTypeOf2dBarcode = @UseTypeOf2dBarcode ");
				}
				if(model.BarcodeMia > 0)
                {
				    sql.Append(" and BarcodeMia = @BarcodeMia ");
				}
				if(model.DistinctFromSelf > 0)
                {
				    sql.Append(" and DistinctFromSelf = @DistinctFromSelf ");
				}
				if(model.CheckDescendant > 0)
                {
				    sql.Append(" and CheckDescendant = @CheckDescendant ");
				}
				if(model.StdMia > 0)
                {
				    sql.Append(" and StdMia = @StdMia ");
				}
			}
            try
            {
                // The view is read with (nolock), a SQL Server hint that takes no shared locks, so
                // rows from uncommitted transactions can be returned.
                return DBWrapper.GetModel<ES_RtfStdModel>(sql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                // The log entry records the method and the whole model serialized with Json.NET,
                // so the failing filter can be reproduced.
                LogHelper.Error($"{nameof(ES_RtfStdDAL)}.Get=>StdId:{model.StdId}, model:{JsonConvert.SerializeObject(model)}", ex);
            }
            // Reached only after a caught exception.
            return null;
        }


        /// <summary>
        /// 按Model轉換成SQL條件，传参具体是什么，必须根据具体应用来决定:
        /// model = {
        ///	 "stdId":2
        /// }
        /// 只根据stdId生成sql条件语句，没有传进来的字段不参与生成语句。
        /// </summary>
        /// <param name="model">参数。</param>
        public static List<ES_RtfStdModel> GetList(ES_RtfStdModel model, string dbName)
        {
            //stringBuilder构造Sql
            StringBuilder sql = new StringBuilder(
				@"select StdId, RtfId, No, OpCond, Filter, FilterSpec, FilterSpecListGrp, TreeSeparateFill, ListMultiSel, ListFill, AutoIdGen, NoBindNoId, NewIdBindChg, StdValRefresh, FilterNoMatch, TreeRtnType, UseTypeOf2dBarcode, BarcodeMia, DistinctFromSelf, CheckDescendant, StdMia  			
				    	from ES_v_RtfStd with (nolock) 
			           where 1=1 "
			);	
            // These are the same condition-building steps as in Get; a change to one filter list
            // has to be made in both methods to keep them selecting the same rows.
            if(model != null)
            {
                if(model.StdId > 0)
                {
				    sql.Append(" and StdId = @StdId ");
				}
				if(model.RtfId > 0)
                {
				    sql.Append(" and RtfId = @RtfId ");
				}
				if(model.No > 0)
                {
				    sql.Append(" and No = @No ");
				}
				if(!string.IsNullOrWhiteSpace(model.OpCond))
                {
				    sql.Append(" and OpCond like @OpCond ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.Filter))
                {
				    sql.Append(" and Filter like @Filter ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.FilterSpec))
                {
				    sql.Append(" and FilterSpec like @FilterSpec ESCAPE '''' ");
				}
				if(!string.IsNullOrWhiteSpace(model.FilterSpecListGrp))
                {
				    sql.Append(" and FilterSpecListGrp like @FilterSpecListGrp ESCAPE '''' ");
				}
				if(model.TreeSeparateFill > 0)
                {
				    sql.Append(" and TreeSeparateFill = @TreeSeparateFill ");
				}
				if(model.ListMultiSel > 0)
                {
				    sql.Append(" and ListMultiSel = @ListMultiSel ");
				}
				if(!string.IsNullOrWhiteSpace(model.ListFill))
                {
				    sql.Append(" and ListFill like @ListFill ESCAPE '''' ");
				}
				if(model.AutoIdGen > 0)
                {
				    sql.Append(" and AutoIdGen = @AutoIdGen ");
				}
				if(model.NoBindNoId > 0)
                {
				    sql.Append(" and NoBindNoId = @NoBindNoId ");
				}
				if(model.NewIdBindChg > 0)
                {
				    sql.Append(" and NewIdBindChg = @NewIdBindChg ");
				}
				if(model.StdValRefresh > 0)
                {
				    sql.Append(" and StdValRefresh = @StdValRefresh ");
				}
				if(model.FilterNoMatch > 0)
                {
				    sql.Append(" and FilterNoMatch = @FilterNoMatch ");
				}
				if(model.TreeRtnType > 0)
                {
				    sql.Append(" and TreeRtnType = @TreeRtnType ");
				}
				if(model.UseTypeOf2dBarcode > 0)
                {
				    sql.Append(" and UseTypeOf2dBarcode = @UseTypeOf2dBarcode ");
				}
				if(model.BarcodeMia > 0)
                {
				    sql.Append(" and BarcodeMia = @BarcodeMia ");
				}
				if(model.DistinctFromSelf > 0)
                {
				    sql.Append(" and DistinctFromSelf = @DistinctFromSelf ");
				}
				if(model.CheckDescendant > 0)
                {
				    sql.Append(" and CheckDescendant = @CheckDescendant ");
				}
				if(model.StdMia > 0)
                {
				    sql.Append(" and StdMia = @StdMia ");
				}
			}
            try
            {
                return DBWrapper.GetList<ES_RtfStdModel>(sql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"{nameof(ES_RtfStdDAL)}.GetList=>StdId:{model.StdId}, model:{JsonConvert.SerializeObject(model)}", ex);
            }
            // A null list here means the query threw, and callers must check for it before
            // iterating.
            return null;
        }

        /// <summary>
        /// 按objId查找RtfStdsList，该方法必须先填充ES_Tmp，否则返回null
        /// </summary>
        /// <param name="objId"></param>
        /// <returns></returns>
        public static List<ES_RtfStdModel> GetListByObjId(int objId, string dbName)
        {
            //stringBuilder构造Sql
            StringBuilder sql = new StringBuilder(
                @"select RtId, RttId, RtfNo, StdId, RtfId, OpCond, Filter, FilterSpec, FilterSpecListGrp, TreeSeparateFill, ListMultiSel, ListFill, AutoIdGen, NoBindNoId, NewIdBindChg, 
                             StdValRefresh, No, StdName, StdType, StdMia, DtName, FilterNoMatch, TreeRtnType, UseTypeOf2dBarcode, BarcodeMia, DistinctFromSelf, CheckDescendant   
                        from ES_v_RtfStd
                       WHERE rtId IN (select RtId from ES_Tmp where objId=@objId)");
            // The query has no optional parts. ES_Tmp must already hold rows for this objId;
            // otherwise the IN subquery finds nothing and no rows match.
            try
            {
                // An anonymous object supplies the one @objId value. This query also selects
                // columns that Get and GetList leave out, such as RtId, RttId, StdName and DtName,
                // and it reads the view without the nolock hint.
                return DBWrapper.GetList<ES_RtfStdModel>(sql.ToString(), dbName, new { objId });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"{nameof(ES_RtfStdDAL)}.GetList=>objId:{objId}", ex);
            }
            // Unlike ES_RtfsDAL.GetListByObjId, this method returns null on failure rather than an
            // empty list.
            return null;
        }
    }
}
