/*
 * Reads rows of the ES_Rtts table from the named database. Get and the model-based GetList build
 * the same filtered select: each model property that is positive, or non-blank for text, adds one
 * AND condition, and the model itself goes to DBWrapper as the parameter object for those
 * placeholders. The objId overload instead selects rows whose RtId is listed in ES_Tmp for that
 * objId. Each method logs and returns null when the database call throws.
 */
using System.Collections.Generic;
using System.Text;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
     
     public class ES_RttsDAL 
     {
		 public static ES_RttsModel Get(ES_RttsModel model, string dbName)
		 {
			 // The where 1=1 base lets every optional filter below be appended the same way, with
			 // a leading and. The with (nolock) hint reads without shared locks, so uncommitted
			 // rows may be returned.
			 StringBuilder sb = new StringBuilder("select RttId, RtId, SheetId, DtId, OccurNo, Style, Extendable, Extendable1, IfHidden, Num, Alias, HasGrp, Required  \t\t\r\n\t\t\t\t    \tfrom ES_Rtts  with (nolock) \r\n\t\t\t           where 1=1 ");
			 
			 // A null model adds no condition, so the query covers the whole table.
			 if (model !=  null) 
			 {
				 // Numeric filters apply only above zero, so a 0 in the model means no filter, not
				 // a match on 0. For example, RttId 5 with all else zero gives where 1=1 and RttId
				 // = @RttId.
				 if (model.RttId > 0 ) 
				 { 
					 sb.Append(" and RttId = @RttId ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RtId)) 
				 { 
					 // Text filters pass the value to like as given; no wildcards are added, so a
					 // value without % or _ matches only that exact text.
					 sb.Append(" and RtId like @RtId ESCAPE '''' ");
				 }
				 if (model.SheetId > 0 ) 
				 { 
					 sb.Append(" and SheetId = @SheetId ");
				 }
				 if (model.DtId > 0 ) 
				 { 
					 sb.Append(" and DtId = @DtId ");
				 }
				 if (model.OccurNo > 0 ) 
				 { 
					 sb.Append(" and OccurNo = @OccurNo ");
				 }
				 if (model.Style > 0 ) 
				 { 
					 sb.Append(" and Style = @Style ");
				 }
				 if (model.Extendable > 0 ) 
				 { 
					 sb.Append(" and Extendable = @Extendable ");
				 }
				 if (model.Extendable1 > 0 ) 
				 { 
					 sb.Append(" and Extendable1 = @Extendable1 ");
				 }
				 if (model.IfHidden > 0 ) 
				 { 
					 sb.Append(" and IfHidden = @IfHidden ");
				 }
				 if (model.Num > 0 ) 
				 { 
					 sb.Append(" and Num = @Num ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.Alias)) 
				 { 
					 sb.Append(" and Alias like @Alias ESCAPE '''' ");
				 }
				 if (model.HasGrp > 0 ) 
				 { 
					 sb.Append(" and HasGrp = @HasGrp ");
				 }
				 if (model.Required > 0 ) 
				 { 
					 sb.Append(" and Required = @Required ");
				 }
			 }

			 try
			 {
				 // The SQL holds only @ placeholders, named after the model's properties; the
				 // values travel in model.
				 return DBWrapper.GetModel<ES_RttsModel>(sb.ToString(),dbName,model);
			 }
			 catch (System.Exception ex)
			 {
				 // Any exception is logged with the serialized model, and control falls through to
				 // return null, so callers get null rather than an exception.
				 LogHelper.Error("ES_RttsDAL.Get=>RttId:" + model.RttId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
			 }
			 return null;
		 }

		 public static List<ES_RttsModel> GetList(ES_RttsModel model, string dbName)
		 {
			 StringBuilder sb = new StringBuilder("select RttId, RtId, SheetId, DtId, OccurNo, Style, Extendable, Extendable1, IfHidden, Num, Alias, HasGrp, Required  \t\t\t\r\n\t\t\t\t    \tfrom ES_Rtts with (nolock) \r\n\t\t\t           where 1=1 ");
			 // Same filter rules as Get; only the DBWrapper call differs, returning a list.
			 if (model !=  null) 
			 {
				 if (model.RttId > 0 ) 
				 { 
					 sb.Append(" and RttId = @RttId ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.RtId)) 
				 { 
					 sb.Append(" and RtId like @RtId ESCAPE '''' ");
				 }
				 if (model.SheetId > 0 ) 
				 { 
					 sb.Append(" and SheetId = @SheetId ");
				 }
				 if (model.DtId > 0 ) 
				 { 
					 sb.Append(" and DtId = @DtId ");
				 }
				 if (model.OccurNo > 0 ) 
				 { 
					 sb.Append(" and OccurNo = @OccurNo ");
				 }
				 if (model.Style > 0 ) 
				 { 
					 sb.Append(" and Style = @Style ");
				 }
				 if (model.Extendable > 0 ) 
				 { 
					 sb.Append(" and Extendable = @Extendable ");
				 }
				 if (model.Extendable1 > 0 ) 
				 { 
					 sb.Append(" and Extendable1 = @Extendable1 ");
				 }
				 if (model.IfHidden > 0 ) 
				 { 
					 sb.Append(" and IfHidden = @IfHidden ");
				 }
				 if (model.Num > 0 ) 
				 { 
					 sb.Append(" and Num = @Num ");
				 }
				 if (!string.IsNullOrWhiteSpace(model.Alias)) 
				 { 
					 sb.Append(" and Alias like @Alias ESCAPE '''' ");
				 }
				 if (model.HasGrp > 0 ) 
				 { 
					 sb.Append(" and HasGrp = @HasGrp ");
				 }
				 if (model.Required > 0 ) 
				 { 
					 sb.Append(" and Required = @Required ");
				 }
			 }


			 try
			 {
				 return DBWrapper.GetList<ES_RttsModel>(sb.ToString(),dbName,model);
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_RttsDAL.GetList=>RttId:" + model.RttId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), ex);
			 }
			 return null;
		 }

		 public static List<ES_RttsModel> GetList(int objId, string dbName)
		 {
			 // The subquery on ES_Tmp limits the rows to the RtIds stored there under this objId;
			 // no other filter applies.
			 StringBuilder sb = new StringBuilder("select RttId, RtId, SheetId, DtId, OccurNo, Style, Extendable, Extendable1, IfHidden, Num, Alias, HasGrp, Required  \t\t\t\r\n\t\t\t\t    \tfrom ES_Rtts with (nolock) \r\n\t\t\t           where RtId IN (select RtId from ES_Tmp where objId=@objId)");

			 try
			 {
				 // An anonymous object carries the single objId value.
				 return DBWrapper.GetList<ES_RttsModel>(sb.ToString(), dbName, new { objId = objId});
			 }
			 catch (System.Exception ex)
			 {
				 LogHelper.Error("ES_RttsDAL.GetList=>objId:" + objId, ex);
			 }
			 return null;
		 }
	 }
}
