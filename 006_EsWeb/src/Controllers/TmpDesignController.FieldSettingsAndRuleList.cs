/*
 * Serves the template designer's field and rule settings: field references, grouping, sort order,
 * index settings, field links, data formats, list rules, not-null conditions, field part lookups,
 * and the rule list and query rule editor. Most actions read their inputs from Request, load the
 * table record by RttId through ESRtTableRepo and pick the field by RtfId. They then change that
 * field in memory and save it through a field repository, calling EchoError when a save returns
 * false. Every action that saves ends with CacheHelper.ClearTmpCache, so later reads rebuild the
 * cached template. Read actions return anonymous objects through Api, and the class carries a
 * TmpDgn attribute listing the Admin and Designer roles.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Web;
using EsWeb.Models;
using EsWeb.Utility;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;

#endregion

namespace EsWeb.Controllers
{
    [TmpDgn(Roles = "Admin,Designer")]
    public partial class TmpDesignController : BaseApiController
    {
        /// <summary>
        /// 获取和设置表单字段内容引用
        /// </summary>
        /// <returns></returns>
        public ApiResult GetTableFldRef()
        {
            // RtfId selects the field and RttId the table record; both pass through
            // ConvertHelper.ToInt32 before use.
            var fldId = ConvertHelper.ToInt32(Request["RtfId"]);
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);

            var tb = new ESRtTableRepo();
            tb.Connect(thisConn.m_stateForBradeTix);

            // GetOne loads the table with its Fields, and the field is matched by Id. The field
            // must exist, because rdt is used directly afterwards without a null check.
            var rdt = tb.GetOne(tmpId).Fields.FirstOrDefault(o => o.Id == fldId);

            cESM linkRt = new cESM();
            linkRt.Connect(thisConn.m_stateForBradeTix, "", "");
            // The reference key is the field Id, a colon, then BaseFldId. For example, Id 12 with
            // BaseFldId 7 gives "12:7".
            var rs = linkRt.getRefInfo(rdt.Id + ":" + rdt.BaseFldId, false);
            // A non-zero ErrNumber on the cESM instance marks a failed lookup, which is reported
            // through EchoError.
            if (linkRt.ErrNumber != 0)
            {
                EchoError(linkRt);
            }

            var fldRefs = new List<object>();
            // rs is walked as a cursor: rowCount bounds the loop, get_fields reads a column of the
            // current row with "" as its default, and MoveNext advances. Without MoveNext, every
            // entry would repeat the first row.
            for (var achgRw = 0; achgRw < rs.rowCount; achgRw++)
            {
                fldRefs.Add(new
                {
                    type = rs.get_fields("refTypeName", ""),
                    tbName = rs.get_fields("rtName", ""),
                    fldName = rs.get_fields("objName", ""),
                    userName = rs.get_fields("UserName", "")
                });

                rs.MoveNext();
            }

            // The field's display name is returned beside the list of references, each holding
            // type, table name, field name and user name.
            return Api(new { fldName = rdt.Name, refs = fldRefs });
        }


        /// <summary>
        /// 获取分组列表
        /// </summary>
        /// <returns></returns>
        public ApiResult GetGrpList()
        {
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);

            var reps = new ESRtTableRepo();
            reps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = reps.GetOne(tmpId);

            var postGrps = new List<object>();
            // Each group field becomes an entry with its id, its name and its parsed sort fields,
            // kept in the order of GrpFields.
            for (var i = 0; i < esRtTable.GrpFields.Count; i++)
            {
                var tmpFld = esRtTable.GrpFields[i];

                var sorts = new List<SortFldParam>();
                // GrpSortFlds is stored as XML. When it is empty or whitespace, FromXml is not
                // called and sorts stays an empty list.
                if (!string.IsNullOrWhiteSpace(tmpFld.GrpSortFlds))
                {
                    sorts.AddRange(SortFldParam.FromXml(tmpFld.GrpSortFlds));
                }

                postGrps.Add(new
                {
                    id = tmpFld.Id,
                    name = tmpFld.Name,
                    sorts
                });
            }

            return Api(new { tmpName = esRtTable.Name, grps = postGrps });
        }

        /// <summary>
        /// 保存分组列表
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveGrpList()
        {
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);
            // postGrp is a JSON array of GrpFldParam, each carrying a group Id and its sort
            // fields.
            var postGrp = ConvertHelper.ToJsonObj<List<GrpFldParam>>(Request["postGrp"]);

            // gf collects one "Id:xml" item per posted group through Pubfunc.f_appItemToList,
            // which takes gf by ref. For group Id 5, the item is "5:" followed by the XML from
            // SortFldParam.ToXml. With no posted groups, gf stays "" and is still passed to
            // UpdateGrp.
            var gf = "";
            if (postGrp.Count > 0)
            {
                for (var i = 0; i < postGrp.Count; i++)
                {
                    var s = string.Format("{0}:{1}", postGrp[i].Id, SortFldParam.ToXml(postGrp[i].GrpSortFlds));
                    Pubfunc.f_appItemToList(s, ref gf);
                }
            }
            var reps = new ESRtTableRepo();
            reps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = reps.GetOne(tmpId);
            // UpdateGrp gets the loaded table and the whole encoded group string in one call.
            if (!reps.UpdateGrp(esRtTable, gf))
            {
                EchoError(reps);
            }

            // The cache entry for this table's RtId and tmpId is cleared after the save, so the
            // next template read sees the new groups.
            CacheHelper.ClearTmpCache(esRtTable.RtId, st, Cache, tmpId);
            return Api();
        }

        /// <summary>
        /// 获取排序列表
        /// </summary>
        /// <returns></returns>
        public ApiResult GetOrderList()
        {
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);

            var reps = new ESRtTableRepo();
            reps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = reps.GetOne(tmpId);
            // Only fields whose OrdType, cast to int, is above Enum_OrdType.Not count as sort
            // fields. They are listed ascending by OrdNo, so OrdNo values 3 and 1 come out as 1
            // then 3.
            var qOrders = esRtTable.Fields.Where(o =>
                (int)o.OrdType > (int)Enum_OrdType.Not
            ).OrderBy(o =>
                o.OrdNo
            ).ToList();

            var tmp = new ESTmpWordRepo();
            tmp.Connect(st);
            // The word template lookup is skipped when the table has no RtId. esTmpWord is then
            // null and wordExit is false.
            var esTmpWord = string.IsNullOrEmpty(esRtTable.RtId) ? null : tmp.GetOne(esRtTable.RtId);

            return Api(new
            {
                tmpName = esRtTable.Name,
                qOrders,
                sysOrder = esRtTable.SysFldOrd,
                wordExit = esTmpWord != null
            });
        }

        /// <summary>
        /// 保存排序列表
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveOrderList()
        {
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);
            // Trailing commas are trimmed, so "4,2,9," becomes "4,2,9". postOrd must be present,
            // since TrimEnd is called on it directly.
            var postOrd = Request["postOrd"].TrimEnd(',');

            var reps = new ESRtTableRepo();
            reps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = reps.GetOne(tmpId);
            // UpdateOrd receives the comma-separated order string unparsed.
            if (!reps.UpdateOrd(esRtTable, postOrd))
            {
                EchoError(reps);
            }

            CacheHelper.ClearTmpCache(esRtTable.RtId, st, Cache, tmpId);
            return Api();
        }

        /// <summary>
        /// 包含自定义系统变量
        /// </summary>
        /// <returns></returns>
        public ApiResult GetSysVar()
        {
            var expW = new cExpressionWrapper();
            var vars = "";
            var funcs = "";
            // Both strings are filled through ref parameters and returned unchanged as vars and
            // funcs.
            expW.GetSysVar(ref vars, ref funcs, true);
            return Api(new
            {
                vars,
                funcs
            });
        }

        /// <summary>
        /// 保存Tmp索引设置
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveTmpIndex()
        {
            // RtId is a string key for the template itself, unlike the numeric RttId used for
            // table records.
            var rtId = Request["RtId"];

            var reps = new cTmpRepo();
            reps.Connect(thisConn.m_stateForBradeTix);
            var esTmp = reps.GetOne(rtId);

            esTmp.IndexType = ConvertHelper.ToInt32(Request["IndexType"]);
            // The description arrives URL-encoded in IndexDescEncode and is decoded before being
            // stored.
            esTmp.IndexDesc = HttpUtility.UrlDecode(Request["IndexDescEncode"]);
            // IndexSpec is derived from the decoded IndexDesc, so IndexDesc must be assigned
            // first.
            esTmp.IndexSpec = Desc2Spec_(0, rtId, esTmp.IndexDesc);
            if (!reps.UpdateProp(ref esTmp))
            {
                EchoError(reps);
            }

            // Only the template's RtId is passed here; no table record id is given.
            CacheHelper.ClearTmpCache(esTmp.RtId, st, Cache);
            return Api();
        }

        /// <summary>
        /// 设置字段与记录集内容的连接关系
        /// </summary>
        /// <returns></returns>
        public ApiResult SetRtfLink()
        {
            // An empty or whitespace postJson means the link is removed. Otherwise it holds a
            // serialized ESRtField with the new link settings.
            var postJson = Request["postJson"];
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);
            var estReps = new ESRtTableRepo();
            estReps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = estReps.GetOne(tmpId);

            var fldId = ConvertHelper.ToInt32(Request["RtfId"]);
            var esRtField = esRtTable.Fields.FirstOrDefault(o => o.Id == fldId);
            if (string.IsNullOrWhiteSpace(postJson))
            {
                var rtfr = new ESRtFieldRepo();
                rtfr.Connect(thisConn.m_stateForBradeTix);
                if (!rtfr.RemoveLink(ref esRtField))
                {
                    EchoError(rtfr);
                }
            }
            else
            {
                // OpCondSpecLinkRt
                var esRtFldPost = ConvertHelper.ToJsonObj<ESRtField>(postJson);
                // Each posted link's OpCond arrives URL-encoded and is decoded in place before the
                // links are copied.
                foreach (var link in esRtFldPost.FldLinks)
                {
                    link.OpCond = HttpUtility.UrlDecode(link.OpCond);
                }

                // Only LinkType, OpCondSpecLinkRt and FldLinks are copied from the posted field;
                // the other properties keep their loaded values.
                esRtField.LinkType = esRtFldPost.LinkType;
                esRtField.OpCondSpecLinkRt = HttpUtility.UrlDecode(esRtFldPost.OpCondSpecLinkRt);
                // Clear followed by AddRange replaces the whole link list, so stored links absent
                // from the post are dropped.
                esRtField.FldLinks.Clear();
                esRtField.FldLinks.AddRange(esRtFldPost.FldLinks);

                var rtfr = new ESRtFieldRepo();
                rtfr.Connect(thisConn.m_stateForBradeTix);
                if (!rtfr.SaveLink(ref esRtField))
                {
                    EchoError(rtfr);
                }
            }
            CacheHelper.ClearTmpCache(esRtTable.RtId, st, Cache, tmpId);

            // The saved field is sent back so the page can refresh values that depend on the link.
            return Api(esRtField); //需要带回数据更新默认值
        }

        /// <summary>
        /// 获取连接记录集
        /// </summary>
        /// <returns></returns>
        public ApiResult GetLinkRTFields()
        {
            var rtId = Request["RtId"];
            var qryRep = new ESRtTableRepo();
            qryRep.Connect(thisConn.m_stateForBradeTix);
            // The table record is found by filtering on RtId and taking the first match's Id. At
            // least one record must exist, because the result of FirstOrDefault is dereferenced
            // directly.
            var tmpId = qryRep.GetAll(new CESType_FilterRtTable
            {
                RtId = rtId
            }).FirstOrDefault().Id;
            // A second repository loads that record by Id so that its Fields list comes back
            // filled.
            var reps = new ESRtTableRepo();
            reps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = reps.GetOne(tmpId);
            return Api(esRtTable.Fields);
        }

        /// <summary>
        /// 保存数据格式化
        /// </summary>
        /// <returns></returns>
        public ApiResult SetDataFormat()
        {
            var postJson = Request["postJson"];
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);

            var qryRep = new ESRtTableRepo();
            qryRep.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = qryRep.GetOne(tmpId);

            var fldId = ConvertHelper.ToInt32(Request["RtfId"]);
            var esRtField = esRtTable.Fields.FirstOrDefault(o => o.Id == fldId);
            var reps = new ESRtFieldRepo();
            reps.Connect(thisConn.m_stateForBradeTix);

            // An empty or whitespace postJson removes the field's data format; any other value
            // replaces it.
            if (string.IsNullOrWhiteSpace(postJson))
            {
                if (!reps.RemoveDataFormat(ref esRtField))
                {
                    EchoError(reps);
                }
            }
            else
            {
                // The posted JSON is read as DataFmtParam and stored as its XML string.
                // dfApplyToStdList is saved beside it as a boolean.
                esRtField.DataFormat = ConvertHelper.ToJsonObj<DataFmtParam>(postJson).ToXmlString();
                esRtField.DFApplyToStdList = ConvertHelper.ToBoolean(Request["dfApplyToStdList"]);
                if (!reps.SaveDataFormat(esRtField))
                {
                    EchoError(reps);
                }
            }

            // The cache key here comes from the field's RtId rather than the table's.
            CacheHelper.ClearTmpCache(esRtField.RtId, st, Cache, tmpId);
            return Api();
        }

        /// <summary>
        /// 保存附件字段数据格式
        /// </summary>
        /// <returns></returns>
        public ApiResult SetDataFormatAttchFld(int fldId, string dataFormat)
        {
            // Attachment fields take fldId and dataFormat as bound action parameters instead of
            // reading Request.
            var reps = new ESAttchFieldRepo();
            reps.Connect(st);
            var esAttch = reps.GetOne(fldId);
            // An unknown attachment field returns an empty result without saving or clearing the
            // cache.
            if (esAttch == null)
            {
                return Api();
            }

            // A null or empty dataFormat is saved as it is. Any other value is JSON that
            // Newtonsoft reads as DataFmtParam and turns into XML.
            if (!string.IsNullOrEmpty(dataFormat))
            {
                dataFormat = JsonConvert.DeserializeObject<DataFmtParam>(dataFormat).ToXmlString();
            }

            if (!reps.SaveDataFormat(fldId, dataFormat))
            {
                EchoError(reps);
            }

            CacheHelper.ClearTmpCache(esAttch.RtId, st, Cache);
            return Api();
        }

        /// <summary>
        /// 保存附件字段关联
        /// </summary>
        /// <returns></returns>
        public ApiResult SetRtfLinkAttchFld(int fldId, Enum_LinkType linkType, List<LinkItemModel> links)
        {
            var reps = new ESAttchFieldRepo();
            reps.Connect(st);
            var esAttch = reps.GetOne(fldId);
            if (esAttch == null)
            {
                return Api();
            }

            // FldLinks is always cleared. With NoLink, the list stays empty and the posted links
            // are ignored.
            esAttch.LinkType = linkType;
            esAttch.FldLinks.Clear();
            if (esAttch.LinkType != Enum_LinkType.NoLink)
            {
                // Each posted LinkItemModel is converted through ToESRtFldLink before being
                // stored.
                esAttch.FldLinks.AddRange(links.Select(t => t.ToESRtFldLink()));
            }

            if (!reps.SaveLink(esAttch))
            {
                EchoError(reps);
            }

            CacheHelper.ClearTmpCache(esAttch.RtId, st, Cache);
            return Api();
        }


        /// <summary>
        /// 获取标准列表字段
        /// </summary>
        /// <returns></returns>
        public ApiResult GetStdFlds()
        {
            var stdId = ConvertHelper.ToInt32(Request["stdId"]);
            var stdReps = new ESStdListRepo();
            stdReps.Connect(thisConn.m_stateForBradeTix);
            var esStdList = stdReps.GetOne(stdId);

            // Returns the list's fields from GetStdFlds together with its DtName as tbName.
            return Api(new { flds = esStdList.GetStdFlds(), tbName = esStdList.DtName });
        }

        /// <summary>
        /// 删除列表规则
        /// </summary>
        /// <returns></returns>
        public ApiResult DelStds()
        {
            // No = -1 removes every list rule of the field. Any other value is used as a
            // zero-based position in FldStdList.
            var no = ConvertHelper.ToInt32(Request["No"]);
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);
            var estReps = new ESRtTableRepo();
            estReps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = estReps.GetOne(tmpId);
            var fldId = ConvertHelper.ToInt32(Request["RtfId"]);
            var esRtField = esRtTable.Fields.FirstOrDefault(o => o.Id == fldId);
            var rtfr = new ESRtFieldRepo();
            rtfr.Connect(thisConn.m_stateForBradeTix);
            if (no == -1)
            {
                if (!rtfr.RemoveStds(ref esRtField))
                {
                    EchoError(rtfr);
                }
            }
            else
            {
                // Removal here is by position in the list, whereas SaveStd matches rules by their
                // No property.
                esRtField.FldStdList.RemoveAt(no);
                if (!rtfr.SaveStds(ref esRtField))
                {
                    EchoError(rtfr);
                }
            }
            CacheHelper.ClearTmpCache(esRtTable.RtId, st, Cache, tmpId);

            return Api();
        }

        /// <summary>
        /// 删除列值不能为空规则
        /// </summary>
        /// <returns></returns>
        public ApiResult DelNotNullCond()
        {
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);
            var estReps = new ESRtTableRepo();
            estReps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = estReps.GetOne(tmpId);
            var fldId = ConvertHelper.ToInt32(Request["RtfId"]);
            var esRtField = esRtTable.Fields.FirstOrDefault(o => o.Id == fldId);
            var rtfr = new ESRtFieldRepo();
            rtfr.Connect(thisConn.m_stateForBradeTix);
            // The whole not-null condition is removed through the field repository and the
            // template cache is cleared.
            if (!rtfr.RemoveNotNullCond(ref esRtField))
            {
                EchoError(rtfr);
            }
            CacheHelper.ClearTmpCache(esRtTable.RtId, st, Cache, tmpId);

            return Api();
        }

        /// <summary>
        /// 设置列值不能为空规则
        /// </summary>
        /// <returns></returns>
        public ApiResult SetNotNullCond()
        {
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);
            var estReps = new ESRtTableRepo();
            estReps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = estReps.GetOne(tmpId);
            var fldId = ConvertHelper.ToInt32(Request["RtfId"]);
            var esRtField = esRtTable.Fields.FirstOrDefault(o => o.Id == fldId);

            var exp = Request["exp"];
            // The condition expression is stored as raw request text, and distinct is parsed as a
            // boolean. The loaded field's NotNullCond must exist to receive both values.
            esRtField.NotNullCond.Cond = exp;

            var distinct = ConvertHelper.ToBoolean(Request["distinct"]);
            esRtField.NotNullCond.Distinct = distinct;

            var rtfr = new ESRtFieldRepo();
            rtfr.Connect(thisConn.m_stateForBradeTix);
            if (!rtfr.SaveNotNullCond(ref esRtField))
            {
                EchoError(rtfr);
            }
            CacheHelper.ClearTmpCache(esRtTable.RtId, st, Cache, tmpId);

            return Api();
        }

        /// <summary>
        /// 保存列表规则
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveStd()
        {
            var no = ConvertHelper.ToInt32(Request["no"]);
            // postJson is URL-decoded before being parsed as a single ESRtFldStd.
            var postObj = ConvertHelper.ToJsonObj<ESRtFldStd>(HttpUtility.UrlDecode(Request["postJson"]));
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);
            var estReps = new ESRtTableRepo();
            estReps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = estReps.GetOne(tmpId);
            var fldId = ConvertHelper.ToInt32(Request["RtfId"]);
            var esRtField = esRtTable.Fields.FirstOrDefault(o => o.Id == fldId);
            var rtfr = new ESRtFieldRepo();
            rtfr.Connect(thisConn.m_stateForBradeTix);
            // no = -1 replaces the whole list with the posted rule alone, numbered 0. Any other
            // value replaces the existing rule with that No.
            if (no == -1)
            {
                esRtField.FldStdList.Clear();
                postObj.No = 0;
                esRtField.FldStdList.Add(postObj);
            }
            else
            {
                //判断是否有该值
                for (var i = 0; i < esRtField.FldStdList.Count; i++)
                {
                    // Rules are matched by their No value, not by position, and only the first
                    // match is replaced. If nothing matches, the list is unchanged but is still
                    // saved.
                    if (esRtField.FldStdList[i].No == no)
                    {
                        esRtField.FldStdList[i] = postObj;
                        break;
                    }
                }
            }
            if (!rtfr.SaveStds(ref esRtField))
            {
                EchoError(rtfr);
            }
            CacheHelper.ClearTmpCache(esRtTable.RtId, st, Cache, tmpId);

            return Api();
        }

        /// <summary>
        /// 保存列表规则
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveStds()
        {
            // The posted JSON array replaces the field's entire rule list in the posted order. An
            // empty array leaves the field with no rules.
            var postObj = ConvertHelper.ToJsonObj<List<ESRtFldStd>>(HttpUtility.UrlDecode(Request["postJson"]));
            var tmpId = ConvertHelper.ToInt32(Request["RttId"]);
            var fldId = ConvertHelper.ToInt32(Request["RtfId"]);
            var estReps = new ESRtTableRepo();
            estReps.Connect(thisConn.m_stateForBradeTix);
            var esRtTable = estReps.GetOne(tmpId);
            var esRtField = esRtTable.Fields.FirstOrDefault(o => o.Id == fldId);
            var rtfr = new ESRtFieldRepo();
            rtfr.Connect(thisConn.m_stateForBradeTix);

            esRtField.FldStdList.Clear();
            foreach (var item in postObj)
            {
                esRtField.FldStdList.Add(item);
            }
            if (!rtfr.SaveStds(ref esRtField))
            {
                EchoError(rtfr);
            }

            CacheHelper.ClearTmpCache(esRtTable.RtId, st, Cache, tmpId);
            return Api();
        }

        /// <summary>
        /// 获取自动命号启用取数允许修改的输入部分
        /// </summary>
        /// <returns></returns>
        public ApiResult GetAutoIdPart()
        {
            var stdId = ConvertHelper.ToInt32(Request["StdId"]);
            // A fresh ESRtField serves only as a container. GetIdPart fills it by ref for the
            // given StdId, and only FldIdBinds is returned.
            var esRtField = new ESRtField();
            var rtfr = new ESRtFieldRepo();
            rtfr.Connect(thisConn.m_stateForBradeTix);
            if (!rtfr.GetIdPart(ref esRtField, stdId))
            {
                EchoError(rtfr);
            }
            return Api(esRtField.FldIdBinds);
        }

        /// <summary>
        /// Follows the same pattern as GetAutoIdPart, but the parts are filled through
        /// Get2dBarcodePart.
        /// </summary>
        public ApiResult Get2dBarcodePart()
        {
            var stdId = ConvertHelper.ToInt32(Request["StdId"]);
            var esRtField = new ESRtField();
            var rtfr = new ESRtFieldRepo();
            rtfr.Connect(thisConn.m_stateForBradeTix);
            if (!rtfr.Get2dBarcodePart(ref esRtField, stdId))
            {
                EchoError(rtfr);
            }
            return Api(esRtField.FldIdBinds);
        }

        /// <summary>
        /// Follows the same pattern as GetAutoIdPart, but the parts are filled through
        /// GetInfoCollectionPart.
        /// </summary>
        public ApiResult GetInfoCollectonPart()
        {
            var stdId = ConvertHelper.ToInt32(Request["StdId"]);
            var esRtField = new ESRtField();
            var rtfr = new ESRtFieldRepo();
            rtfr.Connect(thisConn.m_stateForBradeTix);
            if (!rtfr.GetInfoCollectionPart(ref esRtField, stdId))
            {
                EchoError(rtfr);
            }
            return Api(esRtField.FldIdBinds);
        }

        //////////////////////////////////////
        /// 规则管理
        /////////////////////////////////////


        /// <summary>
        /// 获规则列表
        /// </summary>
        /// <returns></returns>
        public ApiResult GetRuleList()
        {
            var hreps = new ESHomeRepo();
            hreps.Connect(thisConn.m_stateForBradeTix);
            // The home record, loaded with GetOne(false), is returned beside the rules.
            var esHome = hreps.GetOne(false);

            var rtid = Request["rtid"];
            // Rules are filtered by the template id, and ContainDisabled lets disabled rules
            // appear in the list.
            CESType_FilterRule filters = new CESType_FilterRule();
            filters.rtIds = rtid;
            filters.ContainDisabled = true;
            
            cRuleBaseRepo reps = new cRuleBaseRepo();
            reps.Connect(thisConn.m_stateForBradeTix);
            var esRules = reps.GetAll(filters).ToList();

            // CanSetHFtmp is sent as false in every response.
            bool CanSetHFtmp = false;

            return Api(new { esRules, esHome, CanSetHFtmp });
        }

        /// <summary>
        /// 规则的排序
        /// </summary>
        /// <param name="ords"></param>
        /// <returns></returns>
        public ApiResult MoveUpDownRule(string rtId, List<string> ords)
        {
            var filters = new CESType_FilterRule();
            // Unlike GetRuleList, this filter leaves ContainDisabled unset.
            filters.rtIds = rtId;
            var reps = new cRuleBaseRepo();
            reps.Connect(thisConn.m_stateForBradeTix);
            var esRules = reps.GetAll(filters);
            if (esRules == null)
            {
                EchoError(reps);
            }
            // allRuleIds holds every rule id in its current order. Only the slots of the moved
            // rules change; all other rules keep their places.
            var allRuleIds = esRules.Select(r => r.RuleId).ToList();

            // The posted ids' current positions are sorted ascending, and the posted ids are then
            // written into those slots in posted order. For A,B,C,D with ords [C,B], the slots
            // [2,1] become [1,2], giving A,C,B,D. Every posted id must be one of the loaded rules,
            // since IndexOf returns -1 otherwise.
            var tRules = ords.Select(t => allRuleIds.IndexOf(t)).OrderBy(t => t).ToList();

            var j = 0;
            foreach (var tRuleIndex in tRules)
            {
                allRuleIds[tRuleIndex] = ords[j++];
            }

            // The new full order is sent as one comma-joined string, such as "A,C,B,D".
            var strOrds = string.Join(",", allRuleIds);

            if (!reps.SetRuleOrder(strOrds))
            {
                EchoError(reps);
            }

            CacheHelper.ClearTmpCache(rtId, st, Cache);

            return Api();
        }

        /// <summary>
        /// 删除规则
        /// </summary>
        /// <returns></returns>
        public ApiResult DelRules()
        {
            var rtid = Request["rtid"];
            // ruleIds is a comma list, and trailing commas are trimmed before splitting.
            var ruleIds = Request["ruleIds"].TrimEnd(',');
            CESType_FilterRule filters = new CESType_FilterRule();
            filters.rtIds = rtid;
            filters.ContainDisabled = true; 
            cRuleBaseRepo reps = new cRuleBaseRepo();
            reps.Connect(thisConn.m_stateForBradeTix);
            var esRules = reps.GetAll(filters);
            if (esRules == null)
            {
                EchoError(reps);
            }

            // Each id is matched against the loaded rules and deleted separately, so every id must
            // belong to this template.
            var idsArr = ruleIds.Split(',');
            for (var i = 0; i < idsArr.Length; i++)
            {
                var ruleId = idsArr[i];
                var esRule = esRules.FirstOrDefault(o => o.RuleId == ruleId);
                if (!reps.Delete(esRule))
                {
                    EchoError(reps);
                }
            }

            CacheHelper.ClearTmpCache(rtid, st, Cache);
            return Api();
        }


        ///////////////////////////////////////
        /// 规则设置
        ///////////////////////////////////////
        /// <summary>
        /// 查询规则
        /// </summary>
        /// <returns></returns>
        public ApiResult GetQry()
        {
            var ruleId = Request["ruleId"];
            // An empty ruleId starts a new rule. Otherwise the existing query rule is loaded.
            var rtId = Request["rtId"];
            var ruleType = ConvertHelper.ToInt32(Request["ruleType"]);

            var rtReps = new ESRtTableRepo();
            rtReps.Connect(thisConn.m_stateForBradeTix);
            var esRtTables = rtReps.GetAll(rtId);
            var repRule = new cRuleQryRepo();
            repRule.Connect(thisConn.m_stateForBradeTix);

            var esRule = new cRuleQry();
            if (!string.IsNullOrWhiteSpace(ruleId))
            {
                esRule = repRule.GetOne(ruleId);
                if (esRule == null)
                {
                    EchoError(repRule);
                }
            }
            else
            {
                // A new rule's fill target defaults to the first table record's Id, or 0 when the
                // template has none.
                esRule.FillManner.RttIdDest = esRtTables.FirstOrDefault()?.Id ?? 0;
            }

            var workflow = new cWorkflowRepo();
            workflow.Connect(thisConn.m_stateForBradeTix);
            // The workflows the current user can operate for this template are returned as pmWFS.
            var reps = workflow.GetWftsUserCanOperator(rtId);

            // 联表条件
            var LinkCondAray = new List<LinkCondParam>();
            // JoinCond and SortFlds are stored as XML and parsed into lists; when they are empty,
            // the lists stay empty.
            if (!string.IsNullOrWhiteSpace(esRule.JoinCond))
            {
                LinkCondAray.AddRange(LinkCondParam.FromXml(esRule.JoinCond));
            }
            // 排序字段
            var orderFldAray = new List<SortFldParam>();
            if (!string.IsNullOrWhiteSpace(esRule.SortFlds))
            {
                orderFldAray.AddRange(SortFldParam.FromXml(esRule.SortFlds));
            }

            var tmpRepo = new cTmpRepo();
            tmpRepo.Connect(thisConn.m_stateForBradeTix);
            var esTmp = tmpRepo.GetOne(rtId);

            var esDBTables = new ESDBTables();
            var dbTableRepo = new ESDBTableRepo();
            dbTableRepo.Connect(thisConn.m_stateForBradeTix);
            // Dts is a comma list of database table ids. Each id that resolves is added to
            // esRule.DBTables, and ids that return null are skipped.
            foreach (var dbId in esRule.Dts.Split(','))
            {
                var dbTable = dbTableRepo.GetOne(dbId);
                if (dbTable != null)
                {
                    esRule.DBTables.Add(dbTable);
                }
            }

            // fillModel wraps the rule's FillManner in FillMannerInfo for the response.
            return Api(new
            {
                esRule,
                esJoin = LinkCondAray,
                esOrder = orderFldAray,
                esTmp,
                esRtTables,
                pmWFS = reps,
                fillModel = new FillMannerInfo(esRule.FillManner)
            });
        }
    }
}
