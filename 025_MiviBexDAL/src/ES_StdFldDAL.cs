/*
 * Reads field settings from ES_StdFld and its view ES_v_StdFld. Get and the model-based GetList
 * filter the table by any positive numeric property and by DispName with like, and they pass the
 * model as the parameter object. GetListByStdId reads the view for one StdId, ordered by Num.
 * GetListByObjId reads the view for every StdId reached from an objId through ES_Tmp and
 * ES_v_RtfStd. Each method logs and returns null on an exception.
 */
using System.Collections.Generic;
using System.Text;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
     
     public class ES_StdFldDAL 
     {
		 public static ES_StdFldModel Get(ES_StdFldModel model, string dbName)
		 {
			 // Of the thirteen columns only DispName is text; every other filter below is a
			 // numeric equality, applied only when the value is above zero.
			 StringBuilder sb = new StringBuilder("select FldId, StdId, Op, IsReturn, OrdType, GrpInList, HiddenInList, DispName, Num, IsFilter, TreeId, TreeFldId, DispTotal  \t\t\r\n\t\t\t\t    \tfrom ES_StdFld  with (nolock) \r\n\t\t\t           where 1=1 ");
			 
			 // A null model adds no condition, so every ES_StdFld row is selected.
			 if (model !=  null) 
			 {
				 if (model.FldId > 0 ) 
				 { 
					 sb.Append(" and FldId = @FldId ");
				 }
				 if (model.StdId > 0 ) 
				 { 
					 sb.Append(" and StdId = @StdId ");
				 }
				 if (model.Op > 0 ) 
				 { 
					 sb.Append(" and Op = @Op ");
				 }
				 // Flag columns such as IsReturn can be filtered only for a positive value; a 0 in
				 // the model leaves them unfiltered.
				 if (model.IsReturn > 0 ) 
				 { 
					 sb.Append(" and IsReturn = @IsReturn ");
				 }
				 if (model.OrdType > 0 ) 
				 { 
					 sb.Append(" and OrdType = @OrdType ");
				 }
				 if (model.GrpInList > 0 ) 
				 { 
					 sb.Append(" and GrpInList = @GrpInList ");
				 }
				 if (model.HiddenInList > 0 ) 
				 { 
					 sb.Append(" and HiddenInList = @HiddenInList ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.DispName)) 
				 { 
					 // DispName is passed to like unchanged, so any wildcards have to come from
					 // the caller.
					 sb.Append(" and DispName like @DispName ESCAPE '''' ");
				 }
				 if (model.Num > 0 ) 
				 { 
					 sb.Append(" and Num = @Num ");
				 }
				 if (model.IsFilter > 0 ) 
				 { 
					 sb.Append(" and IsFilter = @IsFilter ");
				 }
				 if (model.TreeId > 0 ) 
				 { 
					 sb.Append(" and TreeId = @TreeId ");
				 }
				 if (model.TreeFldId > 0 ) 
				 { 
					 sb.Append(" and TreeFldId = @TreeFldId ");
				 }
				 if (model.DispTotal > 0 ) 
				 { 
					 sb.Append(" and DispTotal = @DispTotal ");
				 }
			 }

			 try
			 {
				 // The model serves as the parameter object for the appended @ names.
				 return DBWrapper.GetModel<ES_StdFldModel>(sb.ToString(),dbName,model);
			 }
			 catch (System.Exception ex)
			 {
				 // Logs FldId and the model as JSON, then falls through to return null.
				 LogHelper.Error("ES_StdFldDAL.Get=>FldId:" + model.FldId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
			 }
			 return null;
		 }

		 public static List<ES_StdFldModel> GetList(ES_StdFldModel model, string dbName)
		 {
			 StringBuilder sb = new StringBuilder("select FldId, StdId, Op, IsReturn, OrdType, GrpInList, HiddenInList, DispName, Num, IsFilter, TreeId, TreeFldId, DispTotal  \t\t\t\r\n\t\t\t\t    \tfrom ES_StdFld with (nolock) \r\n\t\t\t           where 1=1 ");
			 // This filter block is identical to Get's; change both together.
			 if (model !=  null) 
			 {
				 if (model.FldId > 0 ) 
				 { 
					 sb.Append(" and FldId = @FldId ");
				 }
				 if (model.StdId > 0 ) 
				 { 
					 sb.Append(" and StdId = @StdId ");
				 }
				 if (model.Op > 0 ) 
				 { 
					 sb.Append(" and Op = @Op ");
				 }
				 if (model.IsReturn > 0 ) 
				 { 
					 sb.Append(" and IsReturn = @IsReturn ");
				 }
				 if (model.OrdType > 0 ) 
				 { 
					 sb.Append(" and OrdType = @OrdType ");
				 }
				 if (model.GrpInList > 0 ) 
				 { 
					 sb.Append(" and GrpInList = @GrpInList ");
				 }
				 if (model.HiddenInList > 0 ) 
				 { 
					 sb.Append(" and HiddenInList = @HiddenInList ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.DispName)) 
				 { 
					 sb.Append(" and DispName like @DispName ESCAPE '''' ");
				 }
				 if (model.Num > 0 ) 
				 { 
					 sb.Append(" and Num = @Num ");
				 }
				 if (model.IsFilter > 0 ) 
				 { 
					 sb.Append(" and IsFilter = @IsFilter ");
				 }
				 if (model.TreeId > 0 ) 
				 { 
					 sb.Append(" and TreeId = @TreeId ");
				 }
				 if (model.TreeFldId > 0 ) 
				 { 
					 sb.Append(" and TreeFldId = @TreeFldId ");
				 }
				 if (model.DispTotal > 0 ) 
				 { 
					 sb.Append(" and DispTotal = @DispTotal ");
				 }
			 }


			 try
			 {
				 return DBWrapper.GetList<ES_StdFldModel>(sb.ToString(),dbName,model);
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_StdFldDAL.GetList=>FldId:" + model.FldId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
			 }
			 return null;
		 }

		 public static List<ES_StdFldModel> GetListByStdId(int stdId, string dbName)
		 {
			 // The view adds FldName, BaseType, RealName, TreeName and DtId to the table's
			 // columns. ORDER BY Num returns the rows in their numbered order, which GetList,
			 // having no order clause, does not guarantee.
			 StringBuilder sb = new StringBuilder(@"SELECT FldId, StdId, Op, IsReturn, OrdType, GrpInList, HiddenInList, DispName, Num, IsFilter, TreeId, TreeFldId, DispTotal, FldName, BaseType, RealName, TreeName, DtId  
                        FROM ES_v_StdFld
                       WHERE StdId = @StdId  
                       ORDER BY Num");

			 try
			 {
				 // stdId is the only parameter.
				 return DBWrapper.GetList<ES_StdFldModel>(sb.ToString(), dbName, new { stdId = stdId});
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_StdFldDAL.GetListByStdId=>stdId:" + stdId, ex);
			 }
			 return null;
		 }

		 public static List<ES_StdFldModel> GetListByObjId(int objId, string dbName)
		 {
			 // Two nested selects chain the lookup: objId picks RtIds in ES_Tmp, those RtIds pick
			 // StdIds in ES_v_RtfStd, and the fields of those StdIds are returned in no set order.
			 StringBuilder sb = new StringBuilder(@"select FldId, StdId, Op, IsReturn, OrdType, GrpInList, HiddenInList, DispName, Num, IsFilter, TreeId, TreeFldId, DispTotal, FldName, BaseType, RealName, TreeName, DtId
                        from  ES_v_StdFld
                       where  StdId IN (SELECT StdId FROM ES_v_RtfStd WHERE RtId IN (SELECT RtId FROM ES_Tmp WHERE objId = @objId))");

			 try
			 {
				 return DBWrapper.GetList<ES_StdFldModel>(sb.ToString(), dbName, new { objId = objId});
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_FillStdDAL.GetList=>objId:" + objId, ex);
			 }
			 return null;
		 }
	 }
}
