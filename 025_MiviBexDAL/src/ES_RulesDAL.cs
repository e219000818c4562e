/*
 * Reads rule definitions. Get and the model-based GetList query ES_Rules with optional filters
 * built from the model. Text properties become like conditions and numeric ones become equality
 * conditions, each added only when set (non-blank, or above zero), and the model is passed as the
 * parameter object. GetListByObjId reads the wider ES_v_RuleQry view, limited to RuleType 0 and to
 * the RtIds that ES_Tmp lists for one objId. Every method catches exceptions, logs them and
 * returns null.
 */
using System.Collections.Generic;
using System.Text;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
     
     public class ES_RulesDAL 
     {
		 public static ES_RulesModel Get(ES_RulesModel model, string dbName)
		 {
			 // CreTime and UpdTime are selected but get no condition below, so they are returned
			 // yet can never narrow the search.
			 StringBuilder sb = new StringBuilder("select RuleId, RtId, RuleName, RuleDesc, RuleType, RuleSpec, AppOrder, Op, FilterCond, DbType, TIds, CreTime, CreUId, CreUName, UpdTime, UpdUId, UpdUName, Ver, UseIsNull, NotAddRcIdRel, AppHide, AppMenu  \t\t\r\n\t\t\t\t    \tfrom ES_Rules  with (nolock) \r\n\t\t\t           where 1=1 ");
			 
			 // With a null model no condition is added, and every ES_Rules row is selected.
			 if (model !=  null) 
			 {
				 // Each text filter goes to like as passed, without added wildcards; a caller
				 // wanting a partial match must put % in the value, e.g. RuleName '%stock%'.
				 if (!string.IsNullOrWhiteSpace(model.RuleId)) 
				 { 
					 sb.Append(" and RuleId like @RuleId ESCAPE '''' ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RtId)) 
				 { 
					 sb.Append(" and RtId like @RtId ESCAPE '''' ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RuleName)) 
				 { 
					 sb.Append(" and RuleName like @RuleName ESCAPE '''' ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RuleDesc)) 
				 { 
					 sb.Append(" and RuleDesc like @RuleDesc ESCAPE '''' ");
				 }
				 // RuleType filters only when positive, so rows of type 0 cannot be singled out
				 // here; GetListByObjId hard-codes RuleType=0 for that case.
				 if (model.RuleType > 0 ) 
				 { 
					 sb.Append(" and RuleType = @RuleType ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RuleSpec)) 
				 { 
					 sb.Append(" and RuleSpec like @RuleSpec ESCAPE '''' ");
				 }
				 if (model.AppOrder > 0 ) 
				 { 
					 sb.Append(" and AppOrder = @AppOrder ");
				 }
				 // Op is a string in this model, unlike in ES_RuleFillModel, so here it is matched
				 // with like.
				 if (!string.IsNullOrWhiteSpace(model.Op)) 
				 { 
					 sb.Append(" and Op like @Op ESCAPE '''' ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.FilterCond)) 
				 { 
					 sb.Append(" and FilterCond like @FilterCond ESCAPE '''' ");
				 }
				 if (model.DbType > 0 ) 
				 { 
					 sb.Append(" and DbType = @DbType ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.TIds)) 
				 { 
					 sb.Append(" and TIds like @TIds ESCAPE '''' ");
				 }
				 if (model.CreUId > 0 ) 
				 { 
					 sb.Append(" and CreUId = @CreUId ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.CreUName)) 
				 { 
					 sb.Append(" and CreUName like @CreUName ESCAPE '''' ");
				 }
				 if (model.UpdUId > 0 ) 
				 { 
					 sb.Append(" and UpdUId = @UpdUId ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.UpdUName)) 
				 { 
					 sb.Append(" and UpdUName like @UpdUName ESCAPE '''' ");
				 }
				 // Ver and the flag columns after it are filtered only above zero, so a 0 in the
				 // model means do not filter, not match 0.
				 if (model.Ver > 0 ) 
				 { 
					 sb.Append(" and Ver = @Ver ");
				 }
				 if (model.UseIsNull > 0 ) 
				 { 
					 sb.Append(" and UseIsNull = @UseIsNull ");
				 }
				 if (model.NotAddRcIdRel > 0 ) 
				 { 
					 sb.Append(" and NotAddRcIdRel = @NotAddRcIdRel ");
				 }
				 if (model.AppHide > 0 ) 
				 { 
					 sb.Append(" and AppHide = @AppHide ");
				 }
				 if (model.AppMenu > 0 ) 
				 { 
					 sb.Append(" and AppMenu = @AppMenu ");
				 }
			 }

			 try
			 {
				 // Each @ name appended above matches a property of the model passed here as the
				 // parameter object.
				 return DBWrapper.GetModel<ES_RulesModel>(sb.ToString(),dbName,model);
			 }
			 catch (System.Exception ex)
			 {
				 // Logs RuleId and the whole model as JSON before falling through to return null.
				 LogHelper.Error("ES_RulesDAL.Get=>RuleId:" + model.RuleId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
			 }
			 return null;
		 }

		 public static List<ES_RulesModel> GetList(ES_RulesModel model, string dbName)
		 {
			 StringBuilder sb = new StringBuilder("select RuleId, RtId, RuleName, RuleDesc, RuleType, RuleSpec, AppOrder, Op, FilterCond, DbType, TIds, CreTime, CreUId, CreUName, UpdTime, UpdUId, UpdUName, Ver, UseIsNull, NotAddRcIdRel, AppHide, AppMenu  \t\t\t\r\n\t\t\t\t    \tfrom ES_Rules with (nolock) \r\n\t\t\t           where 1=1 ");
			 // Same filters as Get; keep both lists in step when a column is added.
			 if (model !=  null) 
			 {
				 if (!string.IsNullOrWhiteSpace(model.RuleId)) 
				 { 
					 sb.Append(" and RuleId like @RuleId ESCAPE '''' ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RtId)) 
				 { 
					 sb.Append(" and RtId like @RtId ESCAPE '''' ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RuleName)) 
				 { 
					 sb.Append(" and RuleName like @RuleName ESCAPE '''' ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RuleDesc)) 
				 { 
					 sb.Append(" and RuleDesc like @RuleDesc ESCAPE '''' ");
				 }
				 if (model.RuleType > 0 ) 
				 { 
					 sb.Append(" and RuleType = @RuleType ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RuleSpec)) 
				 { 
					 sb.Append(" and RuleSpec like @RuleSpec ESCAPE '''' ");
				 }
				 if (model.AppOrder > 0 ) 
				 { 
					 sb.Append(" and AppOrder = @AppOrder ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.Op)) 
				 { 
					 sb.Append(" and Op like @Op ESCAPE '''' ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.FilterCond)) 
				 { 
					 sb.Append(" and FilterCond like @FilterCond ESCAPE '''' ");
				 }
				 if (model.DbType > 0 ) 
				 { 
					 sb.Append(" and DbType = @DbType ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.TIds)) 
				 { 
					 sb.Append(" and TIds like @TIds ESCAPE '''' ");
				 }
				 if (model.CreUId > 0 ) 
				 { 
					 sb.Append(" and CreUId = @CreUId ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.CreUName)) 
				 { 
					 sb.Append(" and CreUName like @CreUName ESCAPE '''' ");
				 }
				 if (model.UpdUId > 0 ) 
				 { 
					 sb.Append(" and UpdUId = @UpdUId ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.UpdUName)) 
				 { 
					 sb.Append(" and UpdUName like @UpdUName ESCAPE '''' ");
				 }
				 if (model.Ver > 0 ) 
				 { 
					 sb.Append(" and Ver = @Ver ");
				 }
				 if (model.UseIsNull > 0 ) 
				 { 
					 sb.Append(" and UseIsNull = @UseIsNull ");
				 }
				 if (model.NotAddRcIdRel > 0 ) 
				 { 
					 sb.Append(" and NotAddRcIdRel = @NotAddRcIdRel ");
				 }
				 if (model.AppHide > 0 ) 
				 { 
					 sb.Append(" and AppHide = @AppHide ");
				 }
				 if (model.AppMenu > 0 ) 
				 { 
					 sb.Append(" and AppMenu = @AppMenu ");
				 }
			 }


			 try
			 {
				 // Returns the list from DBWrapper.GetList, or null after an exception.
				 return DBWrapper.GetList<ES_RulesModel>(sb.ToString(),dbName,model);
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_RulesDAL.GetList=>RuleId:" + model.RuleId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
			 }
			 return null;
		 }

		 public static List<ES_RulesModel> GetListByObjId(int objId, string dbName)
		 {
			 // Reads ES_v_RuleQry, which offers more columns than ES_Rules, such as RttIdDest,
			 // JoinCond and PageSize. The nested select makes ES_Tmp the link from objId to rules:
			 // only rules with RuleType 0 whose RtId is stored there under @objId are returned.
			 StringBuilder sb = new StringBuilder(@"SELECT  RuleId, RtId, RuleName, RuleDesc, RuleType, RuleSpec, AppOrder, Op, FilterCond, DbType, TIds, CreTime, CreUId, CreUName, UpdTime, UpdUId, UpdUName, Ver, 
                              UseIsNull, RttIdDest, SDts, JoinCond, InputVars, IsDistinct, TopN, AppHide, AppMenu, ExecCondition, ExecConSpec, IfClearDataFld, IfDelRow, FillIfNotMatch, FillAtTop, 
                              IfReOrder, CaxDocType, CaxDts, CaxDtNames, DtName, Style, DistinctFromSelf, HInterval, IntervalUnit, OrdBySpec, OrdBy, OptimizedManualSelection, Optimized, 
                              NotAddRcIdRel, PageSize   
                        FROM  ES_v_RuleQry
                       WHERE  RuleType=0 AND RtId IN (SELECT RtId FROM ES_Tmp WHERE objId = @objId)");

			 try
			 {
				 // objId is the only parameter; no model filters apply.
				 return DBWrapper.GetList<ES_RulesModel>(sb.ToString(), dbName, new { objId = objId});
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_RulesDAL.GetList=>objId:" + objId, ex);
			 }
			 return null;
		 }
	 }
}
