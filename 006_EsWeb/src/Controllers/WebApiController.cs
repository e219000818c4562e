/*
 * Exposes anonymous HTTP endpoints that let an external system obtain an access token, read form
 * and query data, create, update and delete cases, and manage user accounts. All of them work
 * through the connection state st and the helpers of WebApiBaseController. Most endpoints follow
 * one path: check the body, resolve the form template or query by name, check AllowCall against
 * its ObjId, load its tables and fields, then call a repository. Results always go back through
 * Api with HTTP 200, so failure shows only in errcode and errmsg. Case writes reserve picture and
 * attachment ids first, store those ids as field values, then insert the base64 file contents in
 * one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using EsWeb;
using EsWeb.Utility;
using System.Security.Principal;
using System.Collections;
using EsWeb.Resources;
using System.Data;
using System.IO;
using System.Xml;
using CLDBCommon;



namespace EsWeb.Controllers
{
    /// <summary>
    /// WebApi接口类
    /// </summary>

    [AllowAnonymous]
    public class WebApiController : WebApiBaseController
    {
        /// <summary>
        /// 获取Token
        /// </summary>
        /// <param name="AppKey">AppKey</param>
        /// <param name="Timestamp">时间戳</param>
        /// <param name="Sign">加密的AppKey和时间戳</param>
        /// <returns>Token：加密的时间戳</returns>
        [HttpGet]
        public IActionResult GetToken(string AppKey, string Timestamp, string Sign)
        {
            try
            {
                //传递过来的AppKey、时间戳、加密签名串验证
                ResponeBase resBase = ValidForGetToken(AppKey, Timestamp, Sign);
                // A nonzero errcode from ValidForGetToken is logged and returned to the caller
                // unchanged.
                if (resBase.errcode != 0)
                {
					Models.StateManager.log.log("GetToken error resBase ：" + resBase.errmsg);
					return Api(resBase, HttpStatusCode.OK);
                }

                // One timestamp drives both the token text and its expiry, so the stored expiry is
                // exactly two hours after the moment encoded in the token.
                DateTime curTime=DateTime.Now;
                // The token is an HMAC-256 digest of the current local time to ten-thousandths of
                // a second. Its key is the configured AppKey followed by AppSecret from
                // m_oApiSetting. The caller's AppKey argument is used for validation and as the
                // key under which the token is saved.
                string token = Pubfunc.Hmac256(curTime.ToString("yyyyMMddHHmmssffff"), m_oApiSetting.AppKey + m_oApiSetting.AppSecret);
                
                //保存Token，有效期2小时
                string errDesc = UpdateToken(AppKey, token, curTime.AddHours(2));
                // UpdateToken reports failure by returning a non-empty description. An empty
                // string means the token and its expiry were stored.
                if(!string.IsNullOrEmpty(errDesc))
                {
					Models.StateManager.log.log("GetToken error ：" + errDesc);
					return Api(new ResponeBase(errDesc), HttpStatusCode.OK);
				}
				Models.StateManager.log.log("GetToken success");
				return Api(new ResponeToken(0, errCodeDic[0], token), HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
				// Exceptions are logged and returned as an error body with status 200, like every
				// other outcome.
				Models.StateManager.log.log("GetToken exception ：" + ex.Message);
				return Api(new ResponeBase(ex.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 获取sqry查询或者临时表查询出来的报表数据
        /// </summary>
        /// <param name="reqData">返回数据，参数实体定义参照RequestReportData</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult GetReportData([FromBody] RequestReportData reqData)
        {
            // Scratch folder for this request, under the work directory, with a random ten-digit
            // name. Pictures and attachments are copied here before base64 encoding, and the
            // finally block deletes it.
            string sRootDir=DBHelper.GetKKWkDir(st, "")+Path.DirectorySeparatorChar.ToString()+"WebApiFile"+Path.DirectorySeparatorChar.ToString()+Pubfunc.RandomNumberStr(10);
            cTmp oTmp;
            Dictionary<string, string> condFlds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> outerFlds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int totalCount, pageSize, pageNo;
            string innFields, outeFields;
            cESDbQueryRepo oRepo;
            Dictionary<string, IESRecordset> dRs;
            IESRecordset rs;
            ResponeReportData oResDate;
            _record resRecord;
            _dt resDt;
            _data resDate;
            _fld resFld;
            ESDataTypes fldType;
            string fldValue;
            string sPicNos = "", sLinkNos = "";
            // Name of the system record-id column. Rows are grouped by its value, and the column
            // itself is not returned as a field.
            string sysFldName = SqlHelper.SysFldName(CESEnum_SysFld.sRcID);
            ESCasePic oPl;
            Dictionary<string, string> picF2LDic, pl2F, realFileName;
            Dictionary<string, string> fldValueToBase64Dic, fLinkvalueToBase64Dic;

            try
            {
                if (string.IsNullOrEmpty(reqData.rtName))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                cTmpRepo oTempRepo = new cTmpRepo();
                oTempRepo.Connect(st, "", "");

                // The template is found by its name, reqData.rtName. A missing template gives
                // error 109, and a template that AllowCall refuses gives error 107.
                oTmp = oTempRepo.GetOne(reqData.rtName, CESEnum_KeyName.TPName, false, false);
                if (oTmp == null)
                {
                    return Api(new ResponeBase(109, errCodeDic[109]), HttpStatusCode.OK);
                }

                if (!AllowCall(oTmp.ObjId))
                {
                    return Api(new ResponeBase(107, errCodeDic[107]), HttpStatusCode.OK);
                }

                // GetWhere fills both condition dictionaries from reqData.cond. They are created
                // case-insensitive, so field names match regardless of case.
                GetWhere(reqData.cond, ref condFlds, ref outerFlds);

                totalCount = 0;
                
                pageSize = reqData.pageSize;
                pageNo = reqData.pageNo;


                // Page size rules: zero or negative becomes 50, above 100 is rejected with error
                // 108, and page number 0 forces a page size of 0 before the query. For example,
                // pageSize -1 with pageNo 2 queries 50 rows, while pageSize 20 with pageNo 0
                // passes 0.
                if (pageSize <= 0) pageSize = 50;
                if (pageSize > 100)
                {
                    return Api(new ResponeBase(108, errCodeDic[108]), HttpStatusCode.OK);
                }

                if (pageNo == 0) pageSize = 0;

                innFields = "";
                outeFields = "";

                oRepo = new cESDbQueryRepo();
                ((BaseDBOperator)oRepo).Connect(st, "", "", "");

                // Returns one recordset per data table name. Through the ref arguments it also
                // returns the total count and two comma lists of "table.field" names: fields in
                // innFields feed the picture list and fields in outeFields feed the attachment
                // list. Null means failure, with ErrDescription set.
                dRs = oRepo.GetReportData(oTmp.RtId, condFlds, outerFlds, reqData.outerFields, reqData.orderBy, pageSize, pageNo, ref totalCount, ref innFields, ref outeFields);

                if (dRs == null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oRepo).ErrDescription), HttpStatusCode.OK);
                }

                // The response starts with errcode 0. total is the count returned by
                // GetReportData, and pageNo echoes the request.
                oResDate = new ResponeReportData(0, errCodeDic[0]);
                //后返回查询出来的总数
                oResDate.total = totalCount;
                oResDate.pageNo = pageNo;

                string picField_Field, linkField_Field;

                // Rows from all tables are merged into records keyed by record id. The first row
                // with a new id creates a record, each table gets one _dt under it, and every row
                // becomes its own _data entry. A sub-table with three rows for one record
                // therefore yields three _data items under that table's _dt.
                foreach(string dtName in dRs.Keys)
                {
                    rs = dRs[dtName];
                    // using disposes each recordset once its rows are read, even when an exception
                    // escapes.
                    using (rs)
                    {
                        while (!rs.eof)
                        {
                            string rcId = rs.get_fieldsText(sysFldName, "");
                            // Linear search by record id, so the same record object collects rows
                            // from every table that shares the id.
                            resRecord = oResDate.records.Find(o => o.rcId == rcId);
                            if (resRecord == null)
                            {
                                resRecord = new _record();
                                resRecord.rcId = rcId;
                                oResDate.records.Add(resRecord);
                            }

                            resDt = resRecord.dts.Find(o => o.dtName == dtName);
                            if (resDt == null)
                            {
                                resDt = new _dt();
                                resDt.dtName = dtName;
                                resRecord.dts.Add(resDt);
                            }


                            resDate = new _data();
                            resDt.datas.Add(resDate);

                            for (int i = 0; i < rs.fieldCount; i++)
                            {
                                // The paging column _rowNum and the record-id column are left out
                                // of the returned fields.
                                if (string.Equals(rs.get_fieldName(i), "_rowNum", StringComparison.OrdinalIgnoreCase) || rs.get_fieldName(i).ToLower() == sysFldName.ToLower()) { continue; }
                                
                                fldType = rs.get_fieldType(i);
                                // GetV renders the raw value as text according to its data type.
                                // The reported fldType is the base type mapped by
                                // DataType2BaseType.
                                fldValue = GetV(rs.get_fields(i, null), fldType);

                                resFld = new _fld();
                                resFld.fldName = rs.get_fieldName(i);
                                resFld.value = fldValue;
                                resFld.fldType = (int)DBHelper.DataType2BaseType(fldType);
                                resFld.fileName = "";

                                resDate.flds.Add(resFld);

                                picField_Field = string.Format("{0}.{1}", dtName, resFld.fldName);
                                // A field named in innFields adds its value to the picture list,
                                // and one named in outeFields adds it to the attachment list.
                                // f_appItemToList builds comma-separated lists for the bulk file
                                // fetch below.
                                if (Pubfunc.ItemExists(picField_Field, innFields, ","))
                                {
                                    Pubfunc.f_appItemToList(fldValue, ref sPicNos, ",", false);
                                }

                                linkField_Field = string.Format("{0}.{1}", dtName, resFld.fldName);
                                if (Pubfunc.ItemExists(linkField_Field, outeFields, ","))
                                {
                                    Pubfunc.f_appItemToList(fldValue, ref sLinkNos, ",", false);
                                }
                            }

                            rs.MoveNext();
                        }
                    }
                }

                oPl = new ESCasePic();
                oPl.Connect(st, "", "");

                picF2LDic = new Dictionary<string, string>();
                pl2F = new Dictionary<string, string>();
                realFileName = new Dictionary<string, string>();

                // GetPicsToLocal copies the listed pictures into the scratch folder and returns a
                // map from number to local file path. GetLinksToLocal does the same for
                // attachments and fills realFileName with each number's stored file name. Each
                // call is skipped when its list is empty.
                if (!string.IsNullOrEmpty(sPicNos))
                {
                    picF2LDic = oPl.GetPicsToLocal(sPicNos, sRootDir, true);
                }
                if (!string.IsNullOrEmpty(sLinkNos))
                {
                    pl2F = oPl.GetLinksToLocal(sLinkNos, sRootDir, realFileName);
                }

                //fldValueToBase64Dic存储图片号和图片base64编码的字典
                fldValueToBase64Dic = new Dictionary<string, string>();

                // Each file is read once and cached as base64, so a number repeated across rows
                // reuses the same string.
                foreach (string picNo in picF2LDic.Keys)
                {
                    if (!fldValueToBase64Dic.ContainsKey(picNo))
                    {
                        fldValueToBase64Dic.Add(picNo, Pubfunc.File2Base64(picF2LDic[picNo]));
                    }
                }

                //fLinkvalueToBase64Dic存储附件编码和文件base64编码的字典
                fLinkvalueToBase64Dic = new Dictionary<string, string>();
                foreach (string linkNo in pl2F.Keys)
                {
                    if (!fLinkvalueToBase64Dic.ContainsKey(linkNo))
                    {
                        fLinkvalueToBase64Dic.Add(linkNo, Pubfunc.File2Base64(pl2F[linkNo]));
                    }
                }
                // Final pass that swaps matching field values for file content, matching by value
                // alone. A picture value "123" gets fileName "123" plus its local file's
                // extension. An attachment "456" stored as "456_plan.pdf" gets fileName
                // "plan.pdf". In both cases value becomes the base64 text.
                foreach (var key1 in oResDate.records)
                {
                    foreach (var key2 in key1.dts)
                    {
                        foreach (var key3 in key2.datas)
                        {
                            foreach (var key4 in key3.flds)
                            {
                                if (fldValueToBase64Dic.ContainsKey(key4.value))
                                {
                                    key4.fileName = key4.value + Pubfunc.GetFileExtend(picF2LDic[key4.value], true, "");
                                    key4.value = fldValueToBase64Dic[key4.value];
                                }
                                else if (fLinkvalueToBase64Dic.ContainsKey(key4.value))
                                {
                                    key4.fileName = realFileName[key4.value];
                                    if (!string.IsNullOrEmpty(key4.fileName))
                                    {
                                        key4.fileName = key4.fileName.Replace(key4.value + "_", "");
                                    }
                                    key4.value = fLinkvalueToBase64Dic[key4.value];
                                }
                            }
                        }
                    }
                }

                return Api(oResDate, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
				return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
            finally
            {
                // Runs after the response object is built, so all files have already been read
                // into memory.
                if (Directory.Exists(sRootDir))
                {
                    Directory.Delete(sRootDir, true);
                }
            }
        }

        /// <summary>
        /// 新建案件接口
        /// </summary>
        /// <param name="reqData">参数实体定义参照RequestNewCase</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult NewCase([FromBody] RequestNewCase reqData)
        {
            string[] picIDs, picLinkIDs;
            int iUserId = 0, iWfTId = 0;

            ESWebBook oBook;
            string errDesc = "";
            string wfTasks = "";
            string sCaseMsg = "";

            try
            {
                // A missing or unreadable body arrives as null and is answered with error 106.
                if(reqData == null)
                {
					Models.StateManager.log.log("NewCase :[106]" + errCodeDic[106]);
					return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }
                // Requires a form name, a filler, at least one record, and a task name when
                // wfOption is 2. Any gap returns error 106.
                if (string.IsNullOrEmpty(reqData.rtName) || string.IsNullOrEmpty(reqData.filler)
                    || (reqData.wfOption == 2 && string.IsNullOrEmpty(reqData.wftName))
                    || reqData.records.Count == 0)
                {
					Models.StateManager.log.log("NewCase :[106]" + errCodeDic[106]);
					return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                cTmpRepo oRepo = new cTmpRepo();
                oRepo.Connect(st, "", "");

                cTmp oTmp = oRepo.GetOne(reqData.rtName, CESEnum_KeyName.TPName, false, false);
                if (oTmp == null)
                {
					Models.StateManager.log.log("NewCase :[109]" + errCodeDic[109]);
					return Api(new ResponeBase(109, errCodeDic[109]), HttpStatusCode.OK);
                }

                if (!AllowCall(oTmp.ObjId))
                {
					Models.StateManager.log.log("NewCase :[107]" + errCodeDic[107]);
					return Api(new ResponeBase(107, errCodeDic[107]), HttpStatusCode.OK);
                }

                // A task is resolved only when the form has a workflow and wfOption is 2.
                // Otherwise iWfTId stays 0 and is passed as 0 to every NewCase call.
                if (oRepo.hasWorkflow(oTmp.RtId, true))
                {
                    if (reqData.wfOption == 2)  //1表示完成当前工序，2表示指定完成工序
                    {
                        cWorkflowRepo oWfRepo = new cWorkflowRepo();
                        ((BOSet)oWfRepo).Connect(st, "", "");
                        int iErrCode = 0;
                        // The task list is checked as a comma-separated list. The requested name
                        // must appear in it before its TId is read from the workflow's task
                        // collection.
                        wfTasks = oWfRepo.GetWfTasks(oTmp.RtId, ref iErrCode);
                        if (!Pubfunc.ItemExists(reqData.wftName, wfTasks, ","))
                        {
							Models.StateManager.log.log("NewCase : 指定的完成节点不存在或该节点被设置为手工指定完成人");
							return Api(new ResponeBase(Util.GetString(Resources.res.ResourceManager, "R84718", "指定的完成节点不存在或该节点被设置为手工指定完成人")), HttpStatusCode.OK);
						}
                        iWfTId = oWfRepo.GetOne(oTmp.RtId, false, false, false, false).Tasks.Item(reqData.wftName).TId;
                    }
                }

                ESRtTableRepo oRtfRepo = new ESRtTableRepo();
                oRtfRepo.Connect(st, "", "");

                // Loads the form's tables with their fields. Null means the load failed, and the
                // repository's ErrDescription is returned.
                ESRtTables oRtTs = oRtfRepo.GetAll(oTmp.RtId, true, false, false, false);
                if (oRtTs == null)
                {
					return Api(new ResponeBase(((ESBaseObj)oRtfRepo).ErrDescription), HttpStatusCode.OK);
                }

                ESUserRepo oUserRepo = new ESUserRepo();
                ((BOSet)oUserRepo).Connect(st, "", "");

                // All users are loaded once, so both filler modes look names up in memory.
                ESUsers oUsers = oUserRepo.GetAll();

                // With fillerType 0, one user name applies to every record. It must match an
                // account name regardless of case, and the account's AccState must not be 2.
                // Otherwise the filler is a "table.field" reference such as "main.owner". Here it
                // is checked only for shape and existence; it is resolved per record later.
                if (reqData.fillerType == 0)  //fillerType的值为0或1，0表示填报人为用户名，1表示填报人为表单字段
                {
                    ESUser user = oUsers.Find(o => o.Name.ToLower() == reqData.filler.ToLower());
                    if (user == null || user.AccState == 2)
                    {
						Models.StateManager.log.log("NewCase :" + string.Format(Util.GetString(Resources.res.ResourceManager, "R84724", "填报人 {0} 不存在或已停用"), reqData.filler));
						return Api(new ResponeBase(string.Format(Util.GetString(Resources.res.ResourceManager, "R84724", "填报人 {0} 不存在或已停用"), reqData.filler)), HttpStatusCode.OK);
                    }
                    iUserId = user.Id;
                }
                else
                {
                    string[] filler = reqData.filler.Split('.');
                    if (filler.Length!=2 || oRtTs.FindFld(filler[0], filler[1])==null)
                    {
						Models.StateManager.log.log("NewCase :" + string.Format(Util.GetString(Resources.res.ResourceManager, "R84725", "填报人字段 {0} 不存在"), reqData.filler));
						return Api(new ResponeBase(string.Format(Util.GetString(Resources.res.ResourceManager, "R84725", "填报人字段 {0} 不存在"), reqData.filler)), HttpStatusCode.OK);
					}
                }

                //统计图片附件个数
                int picNo = 0, linkNo = 0;
                // First pass: checks every table and field name, throwing on the first unknown
                // one. It counts the fields that carry a fileName, separately for annex and link
                // base types, so the exact number of ids can be reserved with one call per kind.
                foreach (var item in reqData.records)
                {
                    foreach (var item1 in item.dts)
                    {
                        ESRtTable oRt = oRtTs.Item(item1.dtName);

                        if (oRt == null)
                        {
                            // An unknown table aborts the whole request through the outer catch,
                            // before any id is reserved or any case is written.
                            throw new Exception(string.Format(Util.GetString(Resources.res.ResourceManager, "R84719", "数据表 {0} 不存在"), item1.dtName));
                        }

                        foreach (var item2 in item1.datas)
                        {
                            foreach (var item3 in item2.flds)
                            {
                                ESRtField oRf = oRt.Fields.Item(item3.fldName);

                                if (oRf == null)
                                {
                                    throw new Exception(string.Format(Util.GetString(Resources.res.ResourceManager, "R84720", "{0} 不是有效的字段"), item3.fldName));
                                }

                                // A field counts as a file only when fileName is set and its base
                                // type is annex or link. A fileName on any other field is ignored.
                                if (!string.IsNullOrEmpty(item3.fileName))
                                {
                                    if (oRf.BaseType == CESEnum_BaseType.BtAnnex)
                                    {
                                        picNo++;
                                    }
                                    else if (oRf.BaseType == CESEnum_BaseType.BtLink)
                                    {
                                        linkNo++;
                                    }
                                }
                            }

                        }
                    }
                }

                picIDs = null;
                picLinkIDs = null;
                int picNoIndex = 0,picLinkNoIndex=0;

                if (picNo > 0)
                {
                    // The reserved ids come back as one comma-separated string. For example, picNo
                    // 3 yields three entries, consumed in order through picNoIndex.
                    picIDs = DBHelper.GetSysId_s(st, CESEnum_SysId.sdCaseAnnexInfo, picNo, "").Split(',');
                }
                if (linkNo > 0)
                {
                    picLinkIDs = DBHelper.GetSysId_s(st, CESEnum_SysId.sdCaseLinkInfo, linkNo, "").Split(',');
                }


                oBook = new ESWebBook();
                oBook.connect(st);

                int index=0;
                
                // Second pass. It must visit fields in the same order and under the same fileName
                // and base-type conditions as the counting pass, so that picNoIndex and
                // picLinkNoIndex stay within the reserved arrays.
                foreach (_record item in reqData.records)
                {
                    index++;

                    // For field-based fillers the user id is reset for each record, so one
                    // record's filler never carries into the next.
                    if (reqData.fillerType == 1)
                    {
                        iUserId = 0;
                    }

                    // Values are grouped by field id. A field that appears in several _data rows,
                    // such as a sub-table column, collects one ArrayList entry per row, in request
                    // order.
                    Dictionary<string, ArrayList> fldValues = new Dictionary<string, ArrayList>();

                    foreach (var item1 in item.dts)
                    {
                        ESRtTable oRt = oRtTs.Item(item1.dtName);

                        foreach (var item2 in item1.datas)
                        {
                            foreach (var item3 in item2.flds)
                            {
                                ESRtField oRf = oRt.Fields.Item(item3.fldName);

                                string value = "";

                                // Annex and link fields store the reserved id as their value and
                                // record it in picLinkNo. Their base64 content stays in
                                // item3.value for the batch insert. A file field without a
                                // fileName stores an empty string.
                                if (oRf.BaseType == CESEnum_BaseType.BtAnnex)
                                {
                                    if (!string.IsNullOrEmpty(item3.fileName))
                                    {
                                        value = picIDs[picNoIndex];
                                        item3.picLinkNo = value;
                                        picNoIndex++;
                                    }
                                }
                                else if (oRf.BaseType == CESEnum_BaseType.BtLink)
                                {
                                    if (!string.IsNullOrEmpty(item3.fileName))
                                    {
                                        value = picLinkIDs[picLinkNoIndex];
                                        item3.picLinkNo = value;
                                        picLinkNoIndex++;
                                    }
                                }
                                else
                                {
                                    value = item3.value;

                                    if (value == null)
                                    {
                                        value = "";
                                    }
                                }

                                if (fldValues.ContainsKey(oRf.Id.ToString()))
                                {
                                    fldValues[oRf.Id.ToString()].Add(value);
                                }
                                else
                                {
                                    fldValues.Add(oRf.Id.ToString(), new ArrayList() { value});
                                }

                                // Only single-data tables can supply the filler. The matching
                                // field value is looked up as a user name. A missing user, or one
                                // with AccState 2, records a numbered error and sets -1, so this
                                // record is skipped below.
                                if(reqData.fillerType == 1 && oRt.Style == CESEnum_TabStyle.SingleData)
                                {
                                    if (reqData.filler == item1.dtName + "." + item3.fldName)
                                    {
                                        ESUser user = oUsers.Find(o => o.Name.ToLower() == value.ToLower());
                                        if (user == null || user.AccState == 2)
                                        {
											Pubfunc.f_appItemToList(string.Format(Util.GetString(Resources.res.ResourceManager, "R84726", "第 {0} 条数据的填报人 {1} 不存在或已停用"), index.ToString(), value), ref errDesc, "|", false);
                                            iUserId = -1;
                                        }
                                        else
                                        {
                                            iUserId = user.Id;
                                        }                                      
                                    }
                                }
                            }
                        }
                    }
					
                    if (iUserId == -1)
                    {
                        continue;
                    }

                    // wfOption 1 is passed as a boolean, and iWfTId carries the task chosen above.
                    // A failed save appends a numbered message, and processing continues with the
                    // next record.
                    if (!oBook.NewCase(st.db, oTmp.RtId, iUserId, ref sCaseMsg, fldValues, 0, false, reqData.wfOption == 1, true, iWfTId))
                    {
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(Resources.res.ResourceManager, "R84727", "第 {0} 条数据保存出错：{1}"), index.ToString(), oBook.errDesc()), ref errDesc, "|", false);
                    }
                }

                // Third pass: gathers every field that received a reserved id into per-table
                // lists, keyed by table name without regard to case. iType is 1 for annex and 2
                // for link, and all lists go to a single BatchInsPicOrLink call.
                Dictionary<string, List<CESType_PicOrLinkInfoByBase64>> picOrLinkInfos = new Dictionary<string, List<CESType_PicOrLinkInfoByBase64>>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in reqData.records)
                {
                    foreach (var item1 in item.dts)
                    {
                        ESRtTable oRt = oRtTs.Item(item1.dtName);
                        foreach (var item2 in item1.datas)
                        {
                            foreach (var item3 in item2.flds)
                            {
                                if (!string.IsNullOrEmpty(item3.picLinkNo))
                                {
                                    ESRtField oRf = oRt.Fields.Item(item3.fldName);

                                    CESType_PicOrLinkInfoByBase64 oPicOrLinkInfo = default(CESType_PicOrLinkInfoByBase64);
                                    oPicOrLinkInfo.no = item3.picLinkNo;
                                    oPicOrLinkInfo.fileName = item3.fileName;
                                    oPicOrLinkInfo.base64 = item3.value;
                                    oPicOrLinkInfo.rtfId = oRf.Id;
                                    oPicOrLinkInfo.rtfName = oRf.Name;
                                    oPicOrLinkInfo.sh = oRf.SheetId;
                                    oPicOrLinkInfo.iType = oRf.BaseType == CESEnum_BaseType.BtAnnex ? 1 : 2;
                                    oPicOrLinkInfo.isMulti = oRf.SpecialBaseType == CESEnum_SpecialBaseType.BtMultiFile;

                                    if (!picOrLinkInfos.ContainsKey(item1.dtName))
                                    {
                                        picOrLinkInfos.Add(item1.dtName, new List<CESType_PicOrLinkInfoByBase64>());
                                    }
                                    picOrLinkInfos[item1.dtName].Add(oPicOrLinkInfo);
                                }
                            }
                        }
                    }
                }

                if (picOrLinkInfos.Count > 0)
                {
                    ESCasePic oPic = new ESCasePic();
                    oPic.Connect(st, "", "");

                    if (!oPic.BatchInsPicOrLink(picOrLinkInfos,oTmp.RtId, oRtTs))
                    {
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(Resources.res.ResourceManager, "R84728", "保存图片、附件出错：{0}"), ((ESBaseObj)oPic).ErrDescription), ref errDesc, "|", false);
                    }
                }

                // Errors from the records and from the file batch are joined with "|" and returned
                // together. The request reports success only when none occurred.
                if (!string.IsNullOrEmpty(errDesc))
                {
					return Api(new ResponeBase(errDesc), HttpStatusCode.OK);
                }

                oBook.CloseLocalDba();

                ResponeBase reselt = new ResponeBase(0, errCodeDic[0]);
                Models.StateManager.log.log(string.Format("NewCase final:hint={0},errcode={1},errmsg={2}", reselt.hint, reselt.errcode, reselt.errmsg));

                return Api(reselt, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
				Models.StateManager.log.log("NewCase Exception:" + e.Message);

				return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 销毁案件接口
        /// </summary>
        /// <param name="reqData">参数实体定义参照RequestDeleteCase</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult DeleteCase([FromBody] RequestDeleteCase reqData)
        {
            try
            {
                if (reqData == null) { return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK); }
                // Either an explicit comma list of record ids or at least one condition is
                // required. When both are given, rcIds is used and the conditions are ignored.
                if (string.IsNullOrEmpty(reqData.rtName) || (string.IsNullOrEmpty(reqData.rcIds) && (reqData.cond == null || reqData.cond.Count == 0))) { return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK); }


                cTmpRepo oRepo = new cTmpRepo();
                oRepo.Connect(st, "", "");

                cTmp oTmp = oRepo.GetOne(reqData.rtName, CESEnum_KeyName.TPName, false, false);
                if (oTmp == null)
                {
                    return Api(new ResponeBase(109, errCodeDic[109]), HttpStatusCode.OK);
                }

                if (!AllowCall(oTmp.ObjId))
                {
                    return Api(new ResponeBase(107, errCodeDic[107]), HttpStatusCode.OK);
                }

                string rcIds = "";

                if (!string.IsNullOrEmpty(reqData.rcIds))
                {
                    rcIds = reqData.rcIds;
                }
                else
                {
                    ESRtTableRepo oRtTableRepo = new ESRtTableRepo();
                    oRtTableRepo.Connect(st, "", "");

                    ESRtTables oRtTs = oRtTableRepo.GetAll(oTmp.RtId, true, false, false, false);
                    if (oRtTs == null)
                    {
                        return Api(new ResponeBase(((ESBaseObj)oRtTableRepo).ErrDescription), HttpStatusCode.OK);
                    }

                    // The conditions become a filter XML whose cond elements are all combined with
                    // "and". Each element carries its table name, field id, table id and real
                    // field name.
                    XmlDocument xml = new XmlDocument();
                    XmlElement eRoot = xml.CreateElement("filter");
                    eRoot.SetAttribute("op", "and");

                    XmlElement eCond;

                    foreach (var item in reqData.cond)
                    {
                        // An unknown table or field throws and ends the request with that message,
                        // before anything is deleted.
                        ESRtTable oRt = oRtTs.Item(item.dtName);

                        if (oRt == null)
                        {
                            throw new Exception(string.Format(Util.GetString(Resources.res.ResourceManager, "R84719", "数据表 {0} 不存在"), item.dtName));
                        }

                        ESRtField oRf = oRt.Fields.Item(item.fldName);

                        if (oRf == null)
                        {
                            throw new Exception(string.Format(Util.GetString(Resources.res.ResourceManager, "R84720", "{0} 不是有效的字段"), item.fldName));
                        }

                        eCond = xml.CreateElement("cond");
                        // An operator that is not in the cstParamOp list falls back to "=".
                        eCond.SetAttribute("op1", !Pubfunc.f_itemExists(item.op, cstParamOp, ",") ? "=" : item.op);
                        eCond.SetAttribute("refName", SqlHelper.AddSquareBrackets(oRt.Name, st.dbmsType));
                        Util.SetAttribute(eCond, "dataType", (int)oRf.BaseType);
                        eCond.SetAttribute("v1", item.value);
                        eCond.SetAttribute("v2", item.value1);
                        eCond.SetAttribute("type", "0");
                        eCond.SetAttribute("rtfId", oRf.Id.ToString());
                        eCond.SetAttribute("rttId", oRt.Id.ToString());
                        eCond.SetAttribute("rtfName", oRf.RealName);
                        eCond.SetAttribute("rtTName", oRt.Name);
                        eRoot.AppendChild(eCond);
                    }

                    string cond = eRoot.OuterXml;
                    int iErrorCode = 0;
                    string sCustomCondition = "";
                    string sSysWhere = SqlHelper.SysFldName(CESEnum_SysFld.sRcID);
                    CESType_UserOption userOption = new CESType_UserOption();
                    // cGetData reads the template from the request's local store (webLocalDBKey), which only ESWebBook opened.
                    Utility.ESWebCore.localDB.InitLocalDB(st);
                    cGetData oGetData = new cGetData();
                    ((BOSet)oGetData).Connect(st, "", "");

                    // Asks GetData for the report as a data table, starting from the form's first
                    // table. Only the _rcId column of the result is used.
                    string fields = "<fields><field name=\"report\"><c>datatable</c></field></fields>";
                    IESRecordset oRs = oGetData.GetData(oTmp.RtId, oRtTs, oRtTs.Item(0).Name, ref iErrorCode, ref sCustomCondition, userOption, 0, 0, 0, "", cond, fields, "", "", CESEnum_OrdType.OT_Create, "", "", null, false, false, false, false, false);

                    using (oRs)
                    {
                        while (!oRs.eof)
                        {
                            // Collects the matching record ids into a comma-separated list. An
                            // empty result returns error 110 instead of calling the delete.
                            Pubfunc.f_appItemToList(oRs.get_fieldsText("_rcId", ""), ref rcIds, ",", false);
                            oRs.MoveNext();
                        }
                    }

                    if (string.IsNullOrEmpty(rcIds))
                    {
                        return Api(new ResponeBase(110, errCodeDic[110]), HttpStatusCode.OK);
                    }
                }



                cSaveResult oSaveResult = new cSaveResult();
                cESM oESM = new cESM();
                oESM.Connect(st, "", "");

                // CaseDelete removes every listed record in one call and reports failure through
                // ErrDescription.
                if (!oESM.CaseDelete(rcIds, oTmp.RtId, ref oSaveResult, false, "", false, true))
                {
                    return Api(new ResponeBase(((ESBaseObj)oESM).ErrDescription), HttpStatusCode.OK);
                }

                ResponeBase res = new ResponeBase(0, errCodeDic[0]);
                return Api(res, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

		/// <summary>
		/// 修改案件接口
		/// </summary>
		/// <param name="reqData">参数实体定义参照RequestUpdateCase</param>
		/// <returns></returns>
		[HttpPost]
        public IActionResult UpdateCase([FromBody] RequestUpdateCase reqData)
        {
            try
            {
                if (reqData == null)
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                // A null or empty records list is rejected with error 106.
                if (string.IsNullOrEmpty(reqData.rtName) || reqData.records == null || reqData.records.Count==0)
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                cTmpRepo oRepo = new cTmpRepo();
                oRepo.Connect(st, "", "");

                cTmp oTmp = oRepo.GetOne(reqData.rtName, CESEnum_KeyName.TPName, false, false);
                if (oTmp == null)
                {
                    return Api(new ResponeBase(109, errCodeDic[109]), HttpStatusCode.OK);
                }

                if (!AllowCall(oTmp.ObjId))
                {
                    return Api(new ResponeBase(107, errCodeDic[107]), HttpStatusCode.OK);
                }

                // Whether the form has a workflow is passed unchanged to every UpdateRtData call
                // below.
                bool isExamineMode = oRepo.hasWorkflow(oTmp.RtId,false);
                

                ESRtTableRepo oRtfRepo = new ESRtTableRepo();
                oRtfRepo.Connect(st, "", "");

                ESRtTables oRtTs = oRtfRepo.GetAll(oTmp.RtId, true, false, false, false);
                if (oRtTs == null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oRtfRepo).ErrDescription), HttpStatusCode.OK);
                }

                //统计图片附件个数
                int picNo = 0, linkNo = 0;
                // Counting pass, as in NewCase: checks table and field names and counts
                // file-bearing annex and link fields so their ids can be reserved in bulk.
                foreach (var item in reqData.records)
                {
                    foreach (var item1 in item.dts)
                    {
                        ESRtTable oRt = oRtTs.Item(item1.dtName);

                        if (oRt == null)
                        {
                            throw new Exception(string.Format(Util.GetString(Resources.res.ResourceManager, "R84719", "数据表 {0} 不存在"), item1.dtName));
                        }

                        foreach (var item2 in item1.datas)
                        {
                            foreach (var item3 in item2.flds)
                            {
                                // The pseudo-fields rn and cn are not looked up as form fields, so
                                // they are neither checked nor counted.
                                if (item3.fldName == "rn" || item3.fldName == "cn")
                                {
                                    continue;
                                }

                                ESRtField oRf = oRt.Fields.Item(item3.fldName);

                                if (oRf == null)
                                {
                                    throw new Exception(string.Format(Util.GetString(Resources.res.ResourceManager, "R84720", "{0} 不是有效的字段"), item3.fldName));
                                }

                                if (!string.IsNullOrEmpty(item3.fileName))
                                {
                                    if (oRf.BaseType == CESEnum_BaseType.BtAnnex)
                                    {
                                        picNo++;
                                    }
                                    else if (oRf.BaseType == CESEnum_BaseType.BtLink)
                                    {
                                        linkNo++;
                                    }
                                }
                            }

                        }
                    }
                }

                string[] picIDs = null;
                string[] picLinkIDs = null;
                int picNoIndex = 0, picLinkNoIndex = 0;

                if (picNo > 0)
                {
                    picIDs = DBHelper.GetSysId_s(st, CESEnum_SysId.sdCaseAnnexInfo, picNo, "").Split(',');
                }
                if (linkNo > 0)
                {
                    picLinkIDs = DBHelper.GetSysId_s(st, CESEnum_SysId.sdCaseLinkInfo, linkNo, "").Split(',');
                }

                string errDesc = "";
                int index=0;
                List<Dictionary<string, string>> fldValues;

                foreach(var item in reqData.records)
                {
                    index++;

                    foreach (var item1 in item.dts)
                    {
                        ESRtTable oRt = oRtTs.Item(item1.dtName);

                        // A fresh list for each table. Each _data row becomes one dictionary, and
                        // UpdateRtData is called once per table per record with all of that
                        // table's rows.
                        fldValues = new List<Dictionary<string, string>>();

                        foreach (var item2 in item1.datas)
                        {
                            Dictionary<string, string> attrValue = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var item3 in item2.flds)
                            {
                                if (item3.fldName == "rn" || item3.fldName == "cn")
                                {
                                    // rn and cn keep their own names as keys, while real fields
                                    // are keyed by field id. Keys ignore case, and a name repeated
                                    // within one row makes Add throw, which ends the whole request
                                    // with that message.
                                    attrValue.Add(item3.fldName, item3.value);
                                }
                                else
                                {
                                    ESRtField oRf = oRt.Fields.Item(item3.fldName);

                                    string sValue = "";
                                    if (oRf.BaseType == CESEnum_BaseType.BtAnnex)
                                    {
                                        if (!string.IsNullOrEmpty(item3.fileName))
                                        {
                                            // Same rule as NewCase: ids are consumed in the order
                                            // the fields were counted.
                                            sValue = picIDs[picNoIndex];
                                            item3.picLinkNo = sValue;
                                            picNoIndex++;
                                        }
                                    }
                                    else if (oRf.BaseType == CESEnum_BaseType.BtLink)
                                    {
                                        if (!string.IsNullOrEmpty(item3.fileName))
                                        {
                                            sValue = picLinkIDs[picLinkNoIndex];
                                            item3.picLinkNo = sValue;
                                            picLinkNoIndex++;
                                        }
                                    }
                                    else
                                    {
                                        sValue = item3.value;

                                        if (sValue == null)
                                        {
                                            sValue = "";
                                        }
                                    }
                                    
                                    attrValue.Add(oRf.Id.ToString(), sValue);
                                }
                            }

                            fldValues.Add(attrValue);
                        }

                        // item.rcId names the record to update. A failed table update is recorded
                        // with the record's 1-based index, and the loop moves on to the next
                        // table.
                        if (!oRtfRepo.UpdateRtData(oRt, oTmp.RtId, item.rcId, isExamineMode, fldValues))
                        {
							Pubfunc.f_appItemToList(string.Format(Util.GetString(Resources.res.ResourceManager, "R84727", "第 {0} 条数据保存出错：{1}"), index.ToString(), ((ESBaseObj)oRtfRepo).ErrDescription), ref errDesc, "|", false);
						}
					}
				}

                // Fields that received a reserved id are gathered per table and inserted in one
                // batch, exactly as in NewCase.
                Dictionary<string, List<CESType_PicOrLinkInfoByBase64>> picOrLinkInfos = new Dictionary<string, List<CESType_PicOrLinkInfoByBase64>>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in reqData.records)
                {
                    foreach (var item1 in item.dts)
                    {
                        ESRtTable oRt = oRtTs.Item(item1.dtName);
                        foreach (var item2 in item1.datas)
                        {
                            foreach (var item3 in item2.flds)
                            {
                                if (!string.IsNullOrEmpty(item3.picLinkNo))
                                {
                                    ESRtField oRf = oRt.Fields.Item(item3.fldName);

                                    CESType_PicOrLinkInfoByBase64 oPicOrLinkInfo = default(CESType_PicOrLinkInfoByBase64);
                                    oPicOrLinkInfo.no = item3.picLinkNo;
                                    oPicOrLinkInfo.fileName = item3.fileName;
                                    oPicOrLinkInfo.base64 = item3.value;
                                    oPicOrLinkInfo.rtfId = oRf.Id;
                                    oPicOrLinkInfo.rtfName = oRf.Name;
                                    oPicOrLinkInfo.sh = oRf.SheetId;
                                    oPicOrLinkInfo.iType = oRf.BaseType == CESEnum_BaseType.BtAnnex ? 1 : 2;
                                    oPicOrLinkInfo.isMulti = oRf.SpecialBaseType == CESEnum_SpecialBaseType.BtMultiFile;

                                    if (!picOrLinkInfos.ContainsKey(item1.dtName))
                                    {
                                        picOrLinkInfos.Add(item1.dtName, new List<CESType_PicOrLinkInfoByBase64>());
                                    }
                                    picOrLinkInfos[item1.dtName].Add(oPicOrLinkInfo);
                                }
                            }
                        }
                    }
                }

                if (picOrLinkInfos.Count > 0)
                {
                    ESCasePic oPic = new ESCasePic();
                    oPic.Connect(st, "", "");

                    if (!oPic.BatchInsPicOrLink(picOrLinkInfos, oTmp.RtId, oRtTs))
                    {
                        Pubfunc.f_appItemToList(string.Format(Util.GetString(Resources.res.ResourceManager, "R84728", "保存图片、附件出错：{0}"), ((ESBaseObj)oPic).ErrDescription), ref errDesc, "|", false);
					}
                }

                // Update and file-batch errors are returned together, joined with "|".
                if (!string.IsNullOrEmpty(errDesc))
                {
                    return Api(new ResponeBase(errDesc), HttpStatusCode.OK);
                }

				ResponeBase res =  new ResponeBase(0, errCodeDic[0]);
                return Api(res, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 设置用户基本信息
        /// </summary>
        /// <param name="user">用户对象</param>
        /// <param name="users">所有用户</param>
        /// <param name="reqData">用户基本信息请求参数</param>
        /// <param name="attrs">用户属性设置</param>
        private void SetUserInfo(ESUser user, ESUsers users, RequestUserInfo reqData, out ESAddPropSettings attrs)
        {
            user.Login = reqData.userLogin;
            user.Name = reqData.userName;

            string userName = user.Name;

            int userNameSuffix = 0;

            // If another account with a different login already uses the name (ignoring case), a
            // counter is appended to the original name until it is free. With "Li" and "Li1"
            // taken, the user becomes "Li2". An account that matches both name and login, such as
            // the account being updated, does not count as a clash.
            while (users.Exists(t => string.Compare(t.Name, user.Name, true) == 0 && string.Compare(t.Login, user.Login, true) != 0))
            {
                userNameSuffix++;
                user.Name = userName + userNameSuffix.ToString();
            }

            user.MobilePhone = reqData.mobilePhone;
            user.Email = reqData.email;

            attrs = null;
            // attrs stays null when the request carries no attributes, and the Save calls receive
            // it either way.
            if (reqData.attrs != null && reqData.attrs.Count > 0)
            {
                ESAddPropSettingRepo oPro = new ESAddPropSettingRepo();
                ((BOSet)oPro).Connect(st, "", "");
                int iM = 0;
                attrs = oPro.GetAll(ref iM, true);
                // The suffix counter is reused as a backward loop index, so items can be removed
                // while iterating. Only settings whose real name starts with "[APF" are kept.
                for (userNameSuffix = attrs.Count - 1; userNameSuffix >= 0; userNameSuffix--)
                {
                    if (!attrs[userNameSuffix].RealName.StartsWith("[APF"))
                    {
                        attrs.RemoveAt(userNameSuffix);
                    }
                }

                List<string> propnames = new List<string>();

                // Request keys are matched against setting names, and unknown keys are ignored.
                // The value is stored under the real name with its brackets trimmed, so "[APFx]"
                // becomes "APFx".
                foreach (var key in reqData.attrs.Keys)
                {
                    var sys_Attr = attrs.FirstOrDefault(t => t.Name == key);
                    if (sys_Attr != null)
                    {
                        string realName = sys_Attr.RealName.Trim(new char[] { '[', ']' });
                        user.AddProp.List.Add(realName, reqData.attrs[key]);
                        propnames.Add(sys_Attr.RealName);
                    }
                }

                // The list is then cut down to the settings this request supplied, so Save
                // receives only those attributes.
                for (userNameSuffix = attrs.Count - 1; userNameSuffix >= 0; userNameSuffix--)
                {
                    if (!propnames.Contains(attrs[userNameSuffix].RealName))
                    {
                        attrs.RemoveAt(userNameSuffix);
                    }
                }
            }
        }

        /// <summary>
        /// 新建用户
        /// </summary>
        /// <param name="reqData">用户基本信息请求参数</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult AddUser([FromBody] RequestUserInfo reqData)
        {
            try
            {
                if(reqData==null || string.IsNullOrEmpty(reqData.userLogin) || string.IsNullOrEmpty(reqData.userName))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                ESUserRepo oUsRepo = new ESUserRepo();
                oUsRepo.Connect(st, "", "");

                ESUsers oUs = oUsRepo.GetAll();

                if (oUs==null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }

                ESUser user = new ESUser();
                // The display name takes the requested name before SetUserInfo may add a suffix to
                // Name, so DispName keeps the value without the suffix.
                user.DispName = reqData.userName;

                ESAddPropSettings attrs = null;
                SetUserInfo(user, oUs, reqData, out attrs);

                string errDesc = "";
                // CheckUnique runs after the suffix loop and supplies its own message in errDesc
                // when it fails.
                if (!oUsRepo.CheckUnique(user, ref errDesc))
                {
                    return Api(new ResponeBase(errDesc), HttpStatusCode.OK);
                }

                if (!oUsRepo.Save(ref user, false, false, false, null, attrs, false))
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }
                return Api(new ResponeSucc(), HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 修改用户
        /// </summary>
        /// <param name="reqData">用户基本信息请求参数</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult UpdateUser([FromBody] RequestUserInfo reqData)
        {
            try
            {
                if (reqData == null || string.IsNullOrEmpty(reqData.userLogin) || string.IsNullOrEmpty(reqData.userName))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                ESUserRepo oUsRepo = new ESUserRepo();
                oUsRepo.Connect(st, "", "");

                // The account is found by login name. The same userLogin serves both as the lookup
                // key and as the value SetUserInfo writes back.
                ESUser oUs = oUsRepo.GetOne(reqData.userLogin, CESEnum_KeyName.USName, null, false, false,false, false, "");

                if (oUs == null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }

                // All users are loaded so the name-clash check sees every other account. The
                // account being updated is excluded because its login matches.
                ESUsers oUsers = oUsRepo.GetAll();

                if (oUsers == null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }

                ESAddPropSettings attrs = null;
                SetUserInfo(oUs, oUsers, reqData, out attrs);

                string errDesc = "";
                if (!oUsRepo.CheckUnique(oUs, ref errDesc))
                {
                    return Api(new ResponeBase(errDesc), HttpStatusCode.OK);
                }

                if (!oUsRepo.Save(ref oUs, false, false, false, null, attrs, false))
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }
                return Api(new ResponeSucc(), HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="reqData">用户基本信息请求参数</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult DeleteUser([FromBody] RequestUserInfo reqData)
        {
            try
            {
                if (reqData == null || string.IsNullOrEmpty(reqData.userLogin))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                ESUserRepo oUsRepo = new ESUserRepo();
                oUsRepo.Connect(st, "", "");

                ESUser oUs = oUsRepo.GetOne(reqData.userLogin, CESEnum_KeyName.USName, null, false, false, false, false, "");
                if (oUs == null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }

                // Deletes by the numeric id of the account found by login name.
                if(!oUsRepo.Delete(oUs.Id, null))
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }
                return Api(new ResponeSucc(), HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 用户停用
        /// </summary>
        /// <param name="reqData">用户基本信息请求参数</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult DisableUser([FromBody] RequestUserInfo reqData)
        {
            try
            {
                if (reqData == null || string.IsNullOrEmpty(reqData.userLogin))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                ESUserRepo oUsRepo = new ESUserRepo();
                oUsRepo.Connect(st, "", "");

                ESUser oUs = oUsRepo.GetOne(reqData.userLogin, CESEnum_KeyName.USName, null, false, false, false, false, "");
                if (oUs == null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }

                // The state change takes the id as a string. This endpoint sets DisEnable, and
                // EnableUser sets Normal.
                if (!oUsRepo.UpdateUserState(oUs.Id.ToString(), CESEnum_UserState.DisEnable))
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }
                return Api(new ResponeSucc(), HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 用户启用
        /// </summary>
        /// <param name="reqData">用户基本信息请求参数</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult EnableUser([FromBody] RequestUserInfo reqData)
        {
            try
            {
                if (reqData == null || string.IsNullOrEmpty(reqData.userLogin))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                ESUserRepo oUsRepo = new ESUserRepo();
                oUsRepo.Connect(st, "", "");

                ESUser oUs = oUsRepo.GetOne(reqData.userLogin, CESEnum_KeyName.USName, null, false, false, false, false, "");
                if (oUs == null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }

                if (!oUsRepo.UpdateUserState(oUs.Id.ToString(), CESEnum_UserState.Normal))
                {
                    return Api(new ResponeBase(((ESBaseObj)oUsRepo).ErrDescription), HttpStatusCode.OK);
                }

                return Api(new ResponeSucc(), HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 通过xl文件新建案件
        /// </summary>
        /// <param name="reqData">通过xl文件新建案件请求参数实体</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult NewCaseByXl([FromBody] RequestNewCaseXl reqData)
        {
            try
            {
                if (reqData == null || string.IsNullOrEmpty(reqData.rtName) || string.IsNullOrEmpty(reqData.file))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                cTmpRepo oRepo = new cTmpRepo();
                oRepo.Connect(st, "", "");

                cTmp oTmp = oRepo.GetOne(reqData.rtName, CESEnum_KeyName.TPName, false, false);
                if (oTmp == null)
                {
                    return Api(new ResponeBase(109, errCodeDic[109]), HttpStatusCode.OK);
                }

                if (!AllowCall(oTmp.ObjId))
                {
                    return Api(new ResponeBase(107, errCodeDic[107]), HttpStatusCode.OK);
                }

                // The session work directory is created on demand before the upload is written
                // into it.
                if (!Directory.Exists(Util.SesWorkDir(st)))
                {
                    Directory.CreateDirectory(Util.SesWorkDir(st));
                }

                // Temporary file name built from the current tick count. Type 0 is saved as .xls
                // and any other type as .xlsx.
                string zipFile = Util.SesWorkDir(st) + Path.DirectorySeparatorChar.ToString() + DateTime.Now.Ticks.ToString() + (reqData.type == 0 ? ".xls" : ".xlsx");


                // Convert.FromBase64String throws FormatException on malformed input. The catch
                // turns that into an error response before any file is written.
                Util.Save(Convert.FromBase64String(reqData.file), zipFile);

                

                ESRtTables oRtTs = null;
                Dictionary<string, string> attachFiles = null;

                // Attachments are optional. Without them, oRtTs stays null and attachFiles is
                // passed to NewCaseByXl as null.
                if (reqData.attrs != null && reqData.attrs.Count>0)
                {
                    ESRtTableRepo oRtfRepo = new ESRtTableRepo();
                    oRtfRepo.Connect(st, "", "");

                    oRtTs = oRtfRepo.GetAll(oTmp.RtId, true, false, false, false);
                    if (oRtTs == null)
                    {
                        return Api(new ResponeBase(((ESBaseObj)oRtfRepo).ErrDescription), HttpStatusCode.OK);
                    }
                    
                    int picNo = 0, linkNo = 0;
                    foreach (RequestNewCaseXlAttr item in reqData.attrs)
                    {
                        // Every attachment needs both content and a file name. The first one
                        // lacking either ends the request before any id is reserved.
                        if (string.IsNullOrEmpty(item.file) || string.IsNullOrEmpty(item.fileName))
                        {
                            return Api(new ResponeBase(Util.GetString(Resources.res.ResourceManager, "R84741", "表单附件的文件名和文件内容不能为空")), HttpStatusCode.OK);
                        }

                        ESRtTable oRt = oRtTs.Item(item.dtName);

                        if (oRt == null)
                        {
                            throw new Exception(string.Format(Util.GetString(Resources.res.ResourceManager, "R84719", "数据表 {0} 不存在"), item.dtName));
                        }

                        ESRtField oRf = oRt.Fields.Item(item.fldName);

                        if (oRf == null)
                        {
                            throw new Exception(string.Format(Util.GetString(Resources.res.ResourceManager, "R84720", "{0} 不是有效的字段"), item.fldName));
                        }

                        if (!string.IsNullOrEmpty(item.fileName))
                        {
                            if (oRf.BaseType == CESEnum_BaseType.BtAnnex)
                            {
                                picNo++;
                            }
                            else if (oRf.BaseType == CESEnum_BaseType.BtLink)
                            {
                                linkNo++;
                            }
                        }                    
                    }

                    // Ids are reserved only when at least one attachment targets an annex or link
                    // field. Attachments on other fields then get an empty value in attachFiles.
                    if(picNo>0 || linkNo > 0)
                    {
                        string[] picIDs = null;
                        string[] picLinkIDs = null;
                        int picNoIndex = 0, picLinkNoIndex = 0;

                        if (picNo > 0)
                        {
                            picIDs = DBHelper.GetSysId_s(st, CESEnum_SysId.sdCaseAnnexInfo, picNo, "").Split(',');
                        }
                        if (linkNo > 0)
                        {
                            picLinkIDs = DBHelper.GetSysId_s(st, CESEnum_SysId.sdCaseLinkInfo, linkNo, "").Split(',');
                        }

                        attachFiles = new Dictionary<string, string>();
                        foreach (RequestNewCaseXlAttr item in reqData.attrs)
                        {
                            ESRtField oRf = oRtTs.Item(item.dtName).Fields.Item(item.fldName);

                            string value = "";
                            // The key combines field id and row number: field 12 in row 3 gives
                            // "12-3". If two attachments target the same cell, the later id
                            // replaces the earlier one in the map.
                            string key = oRf.Id.ToString()+"-"+item.rn.ToString();

                            if (oRf.BaseType == CESEnum_BaseType.BtAnnex)
                            {
                                if (!string.IsNullOrEmpty(item.fileName))
                                {
                                    value = picIDs[picNoIndex];
                                    item.picLinkNo = value;
                                    picNoIndex++;
                                }
                            }
                            else if (oRf.BaseType == CESEnum_BaseType.BtLink)
                            {
                                if (!string.IsNullOrEmpty(item.fileName))
                                {
                                    value = picLinkIDs[picLinkNoIndex];
                                    item.picLinkNo = value;
                                    picLinkNoIndex++;
                                }
                            }
                            
                            if (attachFiles.ContainsKey(key))
                            {
                                attachFiles[key] = value;
                            }
                            else
                            {
                                attachFiles.Add(key, value);
                            }
                        }
                    }
                }

                string errDesc = "";

                EsWeb.WebService.WsCore oWsCore = new EsWeb.WebService.WsCore();
                oWsCore.InitConn(st.db);
                // The temporary spreadsheet is deleted on both the failure path and the success
                // path of NewCaseByXl.
                if (!oWsCore.NewCaseByXl(oTmp, zipFile, ref errDesc, attachFiles))
                {

                    if (System.IO.File.Exists(zipFile))
                    {
                        System.IO.File.Delete(zipFile);
                    }
                    return Api(new ResponeBase(errDesc), HttpStatusCode.OK);
                }

                if (System.IO.File.Exists(zipFile))
                {
                    System.IO.File.Delete(zipFile);
                }

                Dictionary<string, List<CESType_PicOrLinkInfoByBase64>> picOrLinkInfos = new Dictionary<string, List<CESType_PicOrLinkInfoByBase64>>(StringComparer.OrdinalIgnoreCase);

                if (reqData.attrs != null)
                {
                    foreach (RequestNewCaseXlAttr item in reqData.attrs)
                    {
                        if (!string.IsNullOrEmpty(item.picLinkNo))
                        {
                            // oRtTs is set here, because picLinkNo is only assigned inside the
                            // branch that loaded it.
                            ESRtField oRf = oRtTs.Item(item.dtName).Fields.Item(item.fldName);

                            CESType_PicOrLinkInfoByBase64 oPicOrLinkInfo = default(CESType_PicOrLinkInfoByBase64);
                            oPicOrLinkInfo.no = item.picLinkNo;
                            oPicOrLinkInfo.fileName = item.fileName;
                            oPicOrLinkInfo.base64 = item.file;
                            oPicOrLinkInfo.rtfId = oRf.Id;
                            oPicOrLinkInfo.rtfName = oRf.Name;
                            oPicOrLinkInfo.sh = oRf.SheetId;
                            oPicOrLinkInfo.iType = oRf.BaseType == CESEnum_BaseType.BtAnnex ? 1 : 2;
                            oPicOrLinkInfo.isMulti = oRf.SpecialBaseType == CESEnum_SpecialBaseType.BtMultiFile;                        

                            if (!picOrLinkInfos.ContainsKey(item.dtName))
                            {
                                picOrLinkInfos.Add(item.dtName, new List<CESType_PicOrLinkInfoByBase64>());
                            }
                            picOrLinkInfos[item.dtName].Add(oPicOrLinkInfo);
                        }
                    }
                }

                if (picOrLinkInfos.Count > 0)
                { 
                    ESCasePic oPic = new ESCasePic();
                    oPic.Connect(st, "", "");

                    // A file-batch failure returns at once, after the cases themselves have
                    // already been created.
                    if (!oPic.BatchInsPicOrLink(picOrLinkInfos, oTmp.RtId, oRtTs))
                    {
                        return Api(new ResponeBase(string.Format(Util.GetString(Resources.res.ResourceManager, "R84728", "保存图片、附件出错：{0}"), ((ESBaseObj)oPic).ErrDescription)), HttpStatusCode.OK);
                    }
                }

                return Api(new ResponeSucc(), HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }


        /// <summary>
        /// 获取待办任务列表
        /// </summary>
        /// <param name="reqData">请求参数实体</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult GetToDoListByLoginName([FromBody] RequestTodoQuery reqData)
        {
            try
            {
                if (reqData == null || string.IsNullOrEmpty(reqData.loginName))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                EsWeb.WebService.WsCore oWsCore = new EsWeb.WebService.WsCore();
                oWsCore.InitConn(st.db);

                XmlDocument xml = new XmlDocument();
                // The login name is set as an attribute through the XML DOM, so quotes or angle
                // brackets in it are escaped instead of changing the parameter document.
                xml.LoadXml("<Params><Param name=\"UserLoginName\" /></Params>");

                Util.SetAttribute(xml.SelectSingleNode("//Param"), "value", reqData.loginName);

                string sqlwhere = xml.OuterXml;
                string errDesc = "";
                // The response always carries errcode 0, with the returned table as data.
                DataTable datas = oWsCore.GetTodolist(ref errDesc, sqlwhere, reqData.outerFields, reqData.orderBy);

                ResponeAny<DataTable> res = new ResponeAny<DataTable>(0, "");
                res.data = datas;

                return Api(res, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 获取待办任务列表
        /// </summary>
        /// <param name="reqData">请求参数实体</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult GetToDoList([FromBody] RequestTodoQuery reqData)
        {
            try
            {
                if (reqData == null)
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                EsWeb.WebService.WsCore oWsCore = new EsWeb.WebService.WsCore();
                oWsCore.InitConn(st.db);

                XmlDocument xml = new XmlDocument();
                // Each condition becomes one Param element with name, value and value1, and op is
                // written only when supplied. With no conditions the document is just an empty
                // Params element.
                xml.LoadXml("<Params></Params>");
                if (reqData.cond != null)
                {
                    foreach(RequestTodoQuery._cond item in reqData.cond)
                    {
                        XmlElement ele = xml.CreateElement("Param");
                        ele.SetAttribute("name", item.name);
                        ele.SetAttribute("value", item.value);
                        ele.SetAttribute("value1", item.value1);
                        if (!string.IsNullOrEmpty(item.op))
                        {
                            ele.SetAttribute("op", item.op);
                        }
                        xml.DocumentElement.AppendChild(ele);
                    }
                }

                string sqlwhere = xml.OuterXml;
                string errDesc = "";
                DataTable datas = oWsCore.GetTodolist(ref errDesc, sqlwhere, reqData.outerFields, reqData.orderBy);

                ResponeAny<DataTable> res = new ResponeAny<DataTable>(0, "");
                res.data = datas;

                return Api(res, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 获取根据用户可新建的临时表单模板列表
        /// </summary>
        /// <param name="reqData">登录名请求实体</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult GetCanNewCaseTmpListByLoginName([FromBody] RequestLoginName reqData)
        {
            try
            {
                if (reqData == null)
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                EsWeb.WebService.WsCore oWsCore = new EsWeb.WebService.WsCore();
                oWsCore.InitConn(st.db);

                // Only a null body is rejected. loginName goes to GetTmplist_ as sent, together
                // with the literal mode "C".
                DataTable datas = oWsCore.GetTmplist_(reqData.loginName, "C");

                ResponeAny<DataTable> res = new ResponeAny<DataTable>(0, "");
                res.data = datas;

                return Api(res, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// 获取SQRY查询返回的数据
        /// </summary>
        /// <param name="reqData">参数实体定义参照RequestQryData</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult GetQryData([FromBody] RequestQryData reqData)
        {
            // Scratch folder for copied pictures and attachments, removed in the finally block as
            // in GetReportData.
            string sRootDir = DBHelper.GetKKWkDir(st, "") + Path.DirectorySeparatorChar.ToString() + "WebApiFile" + Path.DirectorySeparatorChar.ToString() + Pubfunc.RandomNumberStr(10);

            try
            {
                if (reqData == null || string.IsNullOrEmpty(reqData.qryName))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                ESQryRepo oRepo = new ESQryRepo();
                oRepo.Connect(st, "", "");

                // The query definition is found by name. A missing query gives error 111, and a
                // query that AllowCall refuses for its ObjId gives error 112.
                cESQry oQryD = oRepo.GetOne(reqData.qryName, true,0,false);
                if (oQryD == null)
                {
                    return Api(new ResponeBase(111, errCodeDic[111]), HttpStatusCode.OK);
                }

                if (!AllowCall(oQryD.ObjId))
                {
                    return Api(new ResponeBase(112, errCodeDic[112]), HttpStatusCode.OK);
                }


                int iCount = 0;

                int iPageSize = reqData.pageSize;                
                int iPageNo = reqData.pageNo;

                // Same paging rules as GetReportData: zero or negative becomes 50, above 100 is
                // error 108, and page 0 forces a page size of 0.
                if (iPageSize <= 0) iPageSize = 50;
                if (iPageSize > 100)
                {
                    return Api(new ResponeBase(108, errCodeDic[108]), HttpStatusCode.OK);
                }

                if (iPageNo == 0) iPageSize = 0;

                List<string> picFldNames = new List<string>();
                Dictionary<string, Dictionary<string, string>> joinMainFlds = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

                cESDbQueryRepo oESRepo = new cESDbQueryRepo();
                ((BaseDBOperator)oESRepo).Connect(st, "", "", "");

                // Returns one recordset per table name and the total count. picFldNames lists
                // "table.field" names that are left out of the output. joinMainFlds maps each
                // sub-table to pairs of main-table join column and sub-table join column.
                Dictionary<string, IESRecordset> DataTradDic = oESRepo.GetQryData(oQryD, reqData.cond, reqData.outerFields,reqData.orderBy, iPageSize, iPageNo, ref iCount, ref picFldNames,ref joinMainFlds);

                if (DataTradDic == null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oESRepo).ErrDescription), HttpStatusCode.OK);
                }

                ResponeQryData oResDate = new ResponeQryData(0, errCodeDic[0]);
                //后返回查询出来的总数
                oResDate.total = iCount;
                oResDate.pageNo = iPageNo;

                string sPicNos = "";
                string sLinkIds= "";

                // Links each main record to its join keys per sub-table. Sub-table rows are
                // attached only after every recordset has been read, so the order in which tables
                // arrive does not matter.
                Dictionary<ResponeQryData._record, Dictionary<string, string>> oRecordToIDDic = new Dictionary<ResponeQryData._record, Dictionary<string, string>>();
                //resSubMap<子表名, <关联字段值, _data列表>>;
                Dictionary<string, Dictionary<string, List<ResponeQryData._data>>> resSubMap = new Dictionary<string, Dictionary<string, List<ResponeQryData._data>>>(StringComparer.OrdinalIgnoreCase);

                //存储图片字段和附件字段的返回结果
                List<ResponeQryData._fld> lResultFld = new List<ResponeQryData._fld>();

                foreach (string key in DataTradDic.Keys)
                {
                    //主表
                    bool isMainTab = key == oQryD.Ds.DtName;
                    // Sub-table field lists come from the SubTabs entry with the same DtName.
                    // Output field names use the alias when one is set.
                    cESQryFlds oFlds = isMainTab ? oQryD.Flds : oQryD.SubTabs.FirstOrDefault(t => t.DtName == key).Flds;
                    Dictionary<string, string> f_dicESFldToAlias = oFlds.ToDictionary(t => t.FldName, t => string.IsNullOrEmpty(t.Alias) ? t.FldName : t.Alias, StringComparer.OrdinalIgnoreCase);
                    List<string> picFields = oFlds.Where(t => t.BaseType == CESEnum_BaseType.BtAnnex).Select(t => t.FldName).ToList();
                    List<string> linkFields = oFlds.Where(t => t.BaseType == CESEnum_BaseType.BtLink).Select(t => t.FldName).ToList();

                    if (!isMainTab)
                    {
                        // Each sub-table gets its own bucket of rows, keyed by join value without
                        // regard to case.
                        resSubMap.Add(key, new Dictionary<string, List<ResponeQryData._data>>(StringComparer.OrdinalIgnoreCase));
                    }

                    IESRecordset rs = DataTradDic[key];
                    using (rs)
                    {
                        //主表是否有字段要返回
                        bool hasSelFlds = false;
                        // hasSelFlds is true when the main recordset has at least one column
                        // besides _rowNum and the omitted fields. Without one, main records get no
                        // _dt of their own but still exist to carry sub-table rows.
                        if (isMainTab)
                        {
                            for (int i = 0; i < rs.fieldCount; i++)
                            {
                                string selFldName = rs.get_fieldName(i);
                                if (!string.Equals(selFldName, "_rowNum", StringComparison.OrdinalIgnoreCase) && !picFldNames.Contains(key + "." + selFldName, StringComparer.OrdinalIgnoreCase))
                                {
                                    hasSelFlds = true;
                                    break;
                                }
                            }
                        }

                        while (!rs.eof)
                        {
                            //取主表数据，包括主表没有查询字段时，也要有个记录，以便有子表时，可以做关联
                            ResponeQryData._data forMainData = new ResponeQryData._data();

                            if (isMainTab)
                            {
                                ResponeQryData._record resRecord = new ResponeQryData._record();
                                oResDate.records.Add(resRecord);

                                //如果有字段要返回，则为该记录创建_data结构
                                if (hasSelFlds)
                                {
                                    ResponeQryData._dt resDt = new ResponeQryData._dt();
                                    // The main _dt is named after the data source's alias when one
                                    // is set, otherwise after its table name.
                                    resDt.dtName = string.IsNullOrEmpty(oQryD.Ds.Alias) ? oQryD.Ds.DtName : oQryD.Ds.Alias;
                                    resRecord.dts.Add(resDt);

                                    resDt.datas.Add(forMainData);
                                }

                                Dictionary<string, string> mainFldValuesAll = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                oRecordToIDDic.Add(resRecord, mainFldValuesAll);

                                //保存表，键，方便用其他表的记录集取出来
                                foreach (string key1 in joinMainFlds.Keys)
                                {
                                    // Join key for each sub-table: the main row's values in the
                                    // join columns, joined with "_". For example, columns A=7 and
                                    // B=x give "7_x". The sub-table side reads its own columns in
                                    // the same dictionary order, so matching rows produce the same
                                    // string.
                                    mainFldValuesAll.Add(key1, string.Join("_",
                                        (from k in joinMainFlds[key1].Keys
                                         select rs.get_fields(k, "").ToString())));
                                }
                            }
                            else
                            {
                                //没有键（该记录没有与主表的记录建情况）
                                string mainFldValues = joinMainFlds.ContainsKey(key) ? string.Join("_",
                                    (from k in joinMainFlds[key].Keys
                                     select rs.get_fields(joinMainFlds[key][k], "").ToString())) : "";

                                // A sub-table without join columns uses the key "". Main records
                                // have no entry for it either and also look up "", so every main
                                // record receives all of that sub-table's rows.
                                if (!resSubMap[key].ContainsKey(mainFldValues))
                                {
                                    resSubMap[key].Add(mainFldValues, new List<ResponeQryData._data>());
                                }

                                resSubMap[key][mainFldValues].Add(forMainData);
                            }

                            //取记录集数据
                            for (int i = 0; i < rs.fieldCount; i++)
                            {
                                // GetSysFldNameIgnoreCase normalizes system column names before
                                // the skip check and the alias lookup.
                                string fldName = SqlHelper.GetSysFldNameIgnoreCase(rs.get_fieldName(i));
                                if (string.Equals(fldName, "_rowNum", StringComparison.OrdinalIgnoreCase) || picFldNames.Contains(key + "." + fldName, StringComparer.OrdinalIgnoreCase)) { continue; }

                                ESDataTypes fldType = rs.get_fieldType(i);
                                string fldValue = GetV(rs.get_fields(i, null), fldType);

                                ResponeQryData._fld resFld = new ResponeQryData._fld();
                                resFld.fldName = f_dicESFldToAlias[fldName];
                                resFld.value = fldValue;
                                resFld.fldType = (int)DBHelper.DataType2BaseType(fldType);

                                forMainData.flds.Add(resFld);

                                // Only non-empty picture and link values are collected. The field
                                // objects themselves go into lResultFld, so the later file
                                // replacement touches only these fields.
                                if (picFields.Contains(fldName) && !string.IsNullOrEmpty(fldValue))
                                {
                                    Pubfunc.f_appItemToList(fldValue, ref sPicNos, ",", false);
                                    lResultFld.Add(resFld);
                                }

                                if (linkFields.Contains(fldName) && !string.IsNullOrEmpty(fldValue))
                                {
                                    Pubfunc.f_appItemToList(fldValue, ref sLinkIds, ",", false);
                                    lResultFld.Add(resFld);
                                }
                            }

                            rs.MoveNext();
                        }
                    }
                }


                //组织子表数据
                foreach (ResponeQryData._record oRecord in oRecordToIDDic.Keys)
                {
                    // Sub-table _dt entries are appended after the record's main _dt, in recordset
                    // key order, and only when at least one row matched. Each _dt is named after
                    // the sub-table's alias when set.
                    foreach (string key in DataTradDic.Keys)
                    {
                        if (key == oQryD.Ds.DtName) { continue; }

                        string resSubMapKey = oRecordToIDDic[oRecord].ContainsKey(key) ? oRecordToIDDic[oRecord][key] : "";
                        if (resSubMap[key].ContainsKey(resSubMapKey))
                        {
                            ResponeQryData._dt resDt1 = new ResponeQryData._dt();
                            //根据key查子表名
                            cESQrySubTab qrySub = oQryD.SubTabs.FirstOrDefault(t => t.DtName == key);
                            resDt1.dtName = string.IsNullOrEmpty(qrySub.Alias) ? qrySub.DtName : qrySub.Alias;
                            oRecord.dts.Add(resDt1);
                            resDt1.datas.AddRange(resSubMap[key][resSubMapKey]);
                        }
                    }
                }

                // Files are fetched only when some picture or link field had a value.
                if (lResultFld.Count > 0)
                {
                    //处理图片和附件返回到文件问题
                    ESCasePic ocPic = new ESCasePic();
                    ocPic.Connect(st, "", "");

                    Dictionary<string, string> picF2LDic = new Dictionary<string, string>();
                    Dictionary<string, string> pl2F = new Dictionary<string, string>();
                    Dictionary<string, string> realFileName = new Dictionary<string, string>();

                    if (!string.IsNullOrEmpty(sPicNos))
                    {
                        picF2LDic = ocPic.GetPicsToLocal(sPicNos, sRootDir, true);
                    }
                    if (!string.IsNullOrEmpty(sLinkIds))
                    {
                        pl2F = ocPic.GetLinksToLocal(sLinkIds, sRootDir, realFileName);
                    }


                    //fldValueToBase64Dic存储图片号和图片base64编码的字典
                    Dictionary<string, string> fldValueToBase64Dic = new Dictionary<string, string>();

                    foreach (string picNo in picF2LDic.Keys)
                    {
                        if (!fldValueToBase64Dic.ContainsKey(picNo))
                        {
                            fldValueToBase64Dic.Add(picNo, Pubfunc.File2Base64(picF2LDic[picNo]));
                        }
                    }

                    //fLinkvalueToBase64Dic存储附件编码和文件base64编码的字典
                    Dictionary<string, string> fLinkvalueToBase64Dic = new Dictionary<string, string>();
                    foreach (string linkNo in pl2F.Keys)
                    {
                        if (!fLinkvalueToBase64Dic.ContainsKey(linkNo))
                        {
                            fLinkvalueToBase64Dic.Add(linkNo, Pubfunc.File2Base64(pl2F[linkNo]));
                        }
                    }

                    // Picture values become base64, with fileName set to the number plus the local
                    // file's extension. Attachment values become base64, with the stored name
                    // minus its "number_" prefix, so "456_plan.pdf" becomes "plan.pdf".
                    foreach (ResponeQryData._fld f in lResultFld)
                    {
                        if (fldValueToBase64Dic.ContainsKey(f.value))
                        {
                            f.fileName = f.value + Pubfunc.GetFileExtend(picF2LDic[f.value], true, "");
                            f.value = fldValueToBase64Dic[f.value];
                        }
                        else if (fLinkvalueToBase64Dic.ContainsKey(f.value))
                        {
                            f.fileName = realFileName[f.value];
                            if (!string.IsNullOrEmpty(f.fileName))
                            {
                                f.fileName = f.fileName.Replace(f.value + "_", "");
                            }
                            f.value = fLinkvalueToBase64Dic[f.value];
                        }
                    }
                }


                return Api(oResDate, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
            finally
            {
                // Removes the scratch folder on every exit, after the files have been read into
                // the response.
                if (Directory.Exists(sRootDir))
                {
                    Directory.Delete(sRootDir, true);
                }
            }
        }

        /// <summary>
        /// 账号校验
        /// </summary>
        /// <param name="reqData">参数实体定义参照RequestAccountVerify</param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult AccountVerify([FromBody] RequestAccountVerify reqData)
        {
            try
            {
                if (reqData == null || string.IsNullOrEmpty(reqData.loginName))
                {
                    return Api(new ResponeBase(106, errCodeDic[106]), HttpStatusCode.OK);
                }

                ESUser1Repo oUser = new ESUser1Repo();
                ((BOSet)oUser).Connect(st, "", "");

                // The account is found by login name. A missing account returns the repository's
                // error text.
                ESUser1 oUser1 = oUser.GetOne(reqData.loginName, CESEnum_KeyName.USName, null,"");

                if (oUser1 == null)
                {
                    return Api(new ResponeBase(((ESBaseObj)oUser).ErrDescription), HttpStatusCode.OK);
                }

                // A wrong password returns the localized message. Success returns errmsg "ok" with
                // the account's numeric id.
                if(!oUser1.VerifyPwd(reqData.pw))
                {
                    return Api(new ResponeBase(Util.GetString(Resources.res.ResourceManager, "R84325", "密码不正确")), HttpStatusCode.OK);
                }

                return Api(new ResponeAccountVerify(0, "ok") { userId = oUser1.Id }, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return Api(new ResponeBase(e.Message), HttpStatusCode.OK);
            }
        }
    }
}
