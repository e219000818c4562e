/*
 * Reads fill-rule rows, from the ES_RuleFill table through Get and the model-based GetList, and
 * from the ES_v_RuleFill view by rule id through GetListByRuleId. The first two share one filter
 * scheme: they append an AND clause for each positive number or non-blank string in the model, and
 * they pass the model as the parameter object. Failures are logged and turned into a null return.
 */
using System.Collections.Generic;
using System.Text;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
     
     public class ES_RuleFillDAL 
     {
		 public static ES_RuleFillModel Get(ES_RuleFillModel model, string dbName)
		 {
			 // RuleId and Expr are text and are filtered with like. The other columns are numbers,
			 // filtered by equality only when the model value is positive.
			 StringBuilder sb = new StringBuilder("select RuleId, RtfIdDest, Expr, Op, Ord, Num, Locked  \t\t\r\n\t\t\t\t    \tfrom ES_RuleFill  with (nolock) \r\n\t\t\t           where 1=1 ");
			 
			 // A null model leaves only where 1=1, so every ES_RuleFill row is selected.
			 if (model !=  null) 
			 {
				 if (!string.IsNullOrWhiteSpace(model.RuleId)) 
				 { 
					 // The value goes to like unchanged, so it is an exact match unless the caller
					 // includes % or _.
					 sb.Append(" and RuleId like @RuleId ESCAPE '''' ");
				 }
				 if (model.RtfIdDest > 0 ) 
				 { 
					 sb.Append(" and RtfIdDest = @RtfIdDest ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.Expr)) 
				 { 
					 sb.Append(" and Expr like @Expr ESCAPE '''' ");
				 }
				 if (model.Op > 0 ) 
				 { 
					 sb.Append(" and Op = @Op ");
				 }
				 if (model.Ord > 0 ) 
				 { 
					 sb.Append(" and Ord = @Ord ");
				 }
				 if (model.Num > 0 ) 
				 { 
					 sb.Append(" and Num = @Num ");
				 }
				 if (model.Locked > 0 ) 
				 { 
					 sb.Append(" and Locked = @Locked ");
				 }
			 }

			 try
			 {
				 return DBWrapper.GetModel<ES_RuleFillModel>(sb.ToString(),dbName,model);
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_RuleFillDAL.Get=>RuleId:" + model.RuleId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
			 }
			 return null;
		 }

		 public static List<ES_RuleFillModel> GetList(ES_RuleFillModel model, string dbName)
		 {
			 StringBuilder sb = new StringBuilder("select RuleId, RtfIdDest, Expr, Op, Ord, Num, Locked  \t\t\t\r\n\t\t\t\t    \tfrom ES_RuleFill with (nolock) \r\n\t\t\t           where 1=1 ");
			 // These filters mirror Get line for line; a change to one list belongs in both.
			 if (model !=  null) 
			 {
				 if (!string.IsNullOrWhiteSpace(model.RuleId)) 
				 { 
					 sb.Append(" and RuleId like @RuleId ESCAPE '''' ");
				 }
				 if (model.RtfIdDest > 0 ) 
				 { 
					 sb.Append(" and RtfIdDest = @RtfIdDest ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.Expr)) 
				 { 
					 sb.Append(" and Expr like @Expr ESCAPE '''' ");
				 }
				 if (model.Op > 0 ) 
				 { 
					 sb.Append(" and Op = @Op ");
				 }
				 if (model.Ord > 0 ) 
				 { 
					 sb.Append(" and Ord = @Ord ");
				 }
				 if (model.Num > 0 ) 
				 { 
					 sb.Append(" and Num = @Num ");
				 }
				 if (model.Locked > 0 ) 
				 { 
					 sb.Append(" and Locked = @Locked ");
				 }
			 }


			 try
			 {
				 return DBWrapper.GetList<ES_RuleFillModel>(sb.ToString(),dbName,model);
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_RuleFillDAL.GetList=>RuleId:" + model.RuleId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
			 }
			 return null;
		 }

		 public static List<ES_RuleFillModel> GetListByRuleId(string ruleId, string dbName)
		 {
			 // Reads the view rather than the table, returning all of its columns plus the named
			 // ones, for a single rule id with no other filter.
			 StringBuilder sb = new StringBuilder("select * , RtfIdDest, Expr, Op, Ord, Num, Locked  \t\t\t\r\n\t\t\t\t    \tfrom ES_v_RuleFill with (nolock) \r\n\t\t\t           where RuleId=@RuleId");

			 try
			 {
				 // The rule id is passed as the only parameter.
				 return DBWrapper.GetList<ES_RuleFillModel>(sb.ToString(), dbName, new { ruleId = ruleId});
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_RuleFillDAL.GetList=>ruleId:" + ruleId, ex);
			 }
			 return null;
		 }
	 }
}
