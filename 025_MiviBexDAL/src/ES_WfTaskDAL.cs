/*
 * Reads workflow task rows from ES_WfTask; this class has no write methods. Get builds a select
 * with an optional condition for each model field that is set and maps the first match to a model.
 * GetList finds the tasks whose RtId belongs to a given objId through ES_Tmp, leaving out rows
 * with a non-zero DelFlag. Both log exceptions and return null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MiviBex.Common;
using MiviBex.Model;
using CLDBCommon;


namespace MiviBex.DAL
{
	/// <summary>
    /// ES_WfTaskDAL
	/// </summary>
	public class ES_WfTaskDAL
	{

        /// <summary>
        /// 获得记录
        /// </summary>
        public static ES_WfTaskModel Get(ES_WfTaskModel model, string dbName)
        {
            // "where 1=1" lets every optional condition start with " and ". nolock reads without
            // shared locks, so uncommitted task rows may be visible.
            StringBuilder strSql = new StringBuilder(@"select TId, PId, TType, RtId, TName, TDesc, ShapeName, Flag, IfReadOnly, IfSendSms, IfSendEmail, CanReturn, PIdNew, RtIdNew, TIdNew, JointType, JointNum, JointNumType, IfJointData, QuickOpen, SaveCaption, SavePrompt, DelFlag, CommitByDataWriter, LogoutAfterCommit, SaveRetData, BackData, NoTempSave, PrtEnabled, CanBatchDealWi, PrtReadEnabled  		
				    	from ES_WfTask  with (nolock) 
			           where 1=1 ");
            // A null model adds no condition, so the select covers all tasks.
            if (model != null)
            {
                if (model.TId > 0)
                {
                    strSql.Append(" and TId = @TId ");
                }
                if (model.PId > 0)
                {
                    strSql.Append(" and PId = @PId ");
                }
                if (model.TType > 0)
                {
                    strSql.Append(" and TType = @TType ");
                }
                // Text fields such as RtId and TName are matched with LIKE, using the single-quote
                // escape character. Any wildcards must already be in the value.
                if (!string.IsNullOrWhiteSpace(model.RtId))
                {
                    strSql.Append(" and RtId like @RtId ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.TName))
                {
                    strSql.Append(" and TName like @TName ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.TDesc))
                {
                    strSql.Append(" and TDesc like @TDesc ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.ShapeName))
                {
                    strSql.Append(" and ShapeName like @ShapeName ESCAPE '''' ");
                }
                // Flag-like fields add a condition only when greater than 0, so Get cannot search
                // for tasks whose flag is 0. DelFlag follows the same rule, so deleted and active
                // rows are both returned unless DelFlag is set.
                if (model.Flag > 0)
                {
                    strSql.Append(" and Flag = @Flag ");
                }
                if (model.IfReadOnly > 0)
                {
                    strSql.Append(" and IfReadOnly = @IfReadOnly ");
                }
                if (model.IfSendSms > 0)
                {
                    strSql.Append(" and IfSendSms = @IfSendSms ");
                }
                if (model.IfSendEmail > 0)
                {
                    strSql.Append(" and IfSendEmail = @IfSendEmail ");
                }
                if (model.CanReturn > 0)
                {
                    strSql.Append(" and CanReturn = @CanReturn ");
                }
                if (model.PIdNew > 0)
                {
                    strSql.Append(" and PIdNew = @PIdNew ");
                }
                if (!string.IsNullOrWhiteSpace(model.RtIdNew))
                {
                    strSql.Append(" and RtIdNew like @RtIdNew ESCAPE '''' ");
                }
                if (model.TIdNew > 0)
                {
                    strSql.Append(" and TIdNew = @TIdNew ");
                }
                if (model.JointType > 0)
                {
                    strSql.Append(" and JointType = @JointType ");
                }
                if (model.JointNum > 0)
                {
                    strSql.Append(" and JointNum = @JointNum ");
                }
                if (model.JointNumType > 0)
                {
                    strSql.Append(" and JointNumType = @JointNumType ");
                }
                if (model.IfJointData > 0)
                {
                    strSql.Append(" and IfJointData = @IfJointData ");
                }
                if (model.QuickOpen > 0)
                {
                    strSql.Append(" and QuickOpen = @QuickOpen ");
                }
                if (!string.IsNullOrWhiteSpace(model.SaveCaption))
                {
                    strSql.Append(" and SaveCaption like @SaveCaption ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.SavePrompt))
                {
                    strSql.Append(" and SavePrompt like @SavePrompt ESCAPE '''' ");
                }
                if (model.DelFlag > 0)
                {
                    strSql.Append(" and DelFlag = @DelFlag ");
                }
                if (model.CommitByDataWriter > 0)
                {
                    strSql.Append(" and CommitByDataWriter = @CommitByDataWriter ");
                }
                if (model.LogoutAfterCommit > 0)
                {
                    strSql.Append(" and LogoutAfterCommit = @LogoutAfterCommit ");
                }
                if (model.SaveRetData > 0)
                {
                    strSql.Append(" and SaveRetData = @SaveRetData ");
                }
                if (model.BackData > 0)
                {
                    strSql.Append(" and BackData = @BackData ");
                }
                if (model.NoTempSave > 0)
                {
                    strSql.Append(" and NoTempSave = @NoTempSave ");
                }
                if (model.PrtEnabled > 0)
                {
                    strSql.Append(" and PrtEnabled = @PrtEnabled ");
                }
                if (model.CanBatchDealWi > 0)
                {
                    strSql.Append(" and CanBatchDealWi = @CanBatchDealWi ");
                }
                if (model.PrtReadEnabled > 0)
                {
                    strSql.Append(" and PrtReadEnabled = @PrtReadEnabled ");
                }
            }
            try
            {
                // GetModel maps the result to one ES_WfTaskModel.
                return DBWrapper.GetModel<ES_WfTaskModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_WfTaskDAL.Get=>TId:" + model.TId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            // Null means the read failed and was logged.
            return null;
        }

        /// <summary>
        /// 获得记录列表
        /// </summary>
        public static List<ES_WfTaskModel> GetList(int objId, string dbName)
        {
            // The subquery collects every RtId that ES_Tmp holds for objId, and each task with one
            // of those RtIds is returned. DelFlag=0 leaves out rows whose DelFlag is non-zero.
            // Unlike Get, this query has no nolock hint.
            StringBuilder strSql =new StringBuilder(@"SELECT  tId, pId, tType, RtId, tName, tDesc, shapeName, flag, ifReadOnly, ifSendSms, ifSendEmail, canReturn, pIdNew, RtIdNew, tIdNew, JointType, JointNum, JointNumType, 
                              ifJointData, QuickOpen, saveCaption, savePrompt, DelFlag, commitByDataWriter, logoutAfterCommit, saveRetData, backData, noTempSave, prtEnabled, CanBatchDealWi, PrtReadEnabled  
                        FROM  ES_WfTask
                       WHERE RtId IN
                                  (SELECT  RtId
                                     FROM  ES_Tmp
                                    WHERE  objId=@objId) AND DelFlag=0");
             try
            {
                // Only objId is bound, through an anonymous object, so the model is not involved.
                return DBWrapper.GetList<ES_WfTaskModel>(strSql.ToString(), dbName, new { objId=objId});
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_WfTaskDAL.GetList=>objId:" + objId, e);
            }
            // Returns null on failure, not an empty list, so callers must check for null.
            return null;
        }
    }
}
