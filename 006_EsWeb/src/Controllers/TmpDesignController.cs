/*
 * Handles design-time editing of a temporary analysis model: reading its data tables, saving table
 * and field properties, creating, uncreating and deleting tables, maintaining computed and join
 * attachment fields, and listing references to a table. Each action reads its ids from the request
 * or from parameters and loads the current definition through a repository or cESM connected to
 * thisConn.m_stateForBradeTix or st. It then changes the loaded objects and saves them back,
 * reporting failures through EchoError. Most write actions then call CacheHelper.ClearTmpCache, so
 * the next read rebuilds the model from storage instead of serving the old cached copy.
 */
using CLDBCommon;
using ESBasic;
using ESCore;
using EsWeb.Models;
using EsWeb.Utility;
using Fleck;
using ICSharpCode.SharpZipLib.Zip;
using LdapForNet;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.VisualBasic.FileIO;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;
using SoapCore;
using StackExchange.Redis;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Web;
using System.Xml.Serialization;

namespace EsWeb.Controllers
{
    /// <summary>
    /// 临时分析模型的设计
    /// </summary>
    public partial class TmpDesignController : BaseApiController
    {
        #region 常规模型的设计

        /// <summary>
        /// 临时分析模型的设计
        /// </summary>
        /// <returns></returns>
        public ApiResult GetDataFlds()
        {
            // RtId names the whole model, and GetAll returns every data table in it, each carrying
            // its regular Fields and its AttchFields.
            string rtId = Request["RtId"];
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTables rts = rep.GetAll(rtId);
            if (rts == null) EchoError(rep);

            foreach (var rt in rts)
            {
                // LabelColor is stored as a number and sent to the client as an HTML colour
                // string; SaveTable turns it back with DataFmtParam.FromRgbString.
                rt.LabelColorHtml = DataFmtParam.ToRgbString(rt.LabelColor.ToString());
                foreach (ESRtField field in rt.Fields)
                {
                    // DataFormat is stored as XML and is rewritten in place as camel-case JSON for
                    // the client; blank formats are left as they are. Only the loaded objects
                    // change here, and nothing is saved.
                    if (!string.IsNullOrWhiteSpace(field.DataFormat))
                    {
                        DataFmtParam param = DataFmtParam.FromXmlString(field.DataFormat);
                        field.DataFormat = ConvertHelper.ToCamelJson(param);
                    }
                }
                // Attachment fields get the same XML-to-JSON conversion as regular fields.
                foreach (ESAttchField field in rt.AttchFields)
                {
                    if (!string.IsNullOrWhiteSpace(field.DataFormat))
                    {
                        DataFmtParam param = DataFmtParam.FromXmlString(field.DataFormat);
                        field.DataFormat = ConvertHelper.ToCamelJson(param);
                    }
                }
            }
            return Api(rts);
        }

        /// <summary>
        /// 保存数据表模型信息
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveTable()
        {
            // RttId picks a single data table; the model's RtId is taken from the loaded table
            // later, when the cache is cleared.
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTable rt = rep.GetOne(rttId);
            if (rt == null) EchoError(rep);
            rt.Name = Request["Name"];
            // Name and RealName both come from the same posted "Name" value.
            rt.RealName = ConvertHelper.ToString(Request["Name"]);
            rt.ExtDownward = ConvertHelper.ToBoolean(Request["ExtDownward"]);
            rt.ExtRightward = ConvertHelper.ToBoolean(Request["ExtRightward"]);
            rt.Hidden = ConvertHelper.ToBoolean(Request["Hidden"]);
            rt.Alias = Request["Alias"];
            rt.Required = ConvertHelper.ToBoolean(Request["Required"]);
            // Any ShowType other than 0 becomes ColTab, and any StatisticPos other than 0 becomes
            // Right. StatisticType is cast directly, so the posted integer has to match a
            // CESEnum_StatisticType value.
            rt.ShowType = ConvertHelper.ToInt32(Request["ShowType"]) == 0 ? CESEnum_CrossTabShowType.Pri : CESEnum_CrossTabShowType.ColTab;
            rt.StatisticPos = ConvertHelper.ToInt32(Request["StatisticPos"]) == 0 ? CESEnum_StatisticPos.Down : CESEnum_StatisticPos.Right;
            rt.StatisticType = (CESEnum_StatisticType)ConvertHelper.ToInt32(Request["StatisticType"]);
            rt.LabelColor = DataFmtParam.FromRgbString(Request["LabelColorHtml"]);
            // A parsed colour of 0 is stored as -1 instead. For example, a LabelColorHtml that
            // FromRgbString turns into 0 is saved as -1.
            if (rt.LabelColor == 0)
                rt.LabelColor = -1;
            rt.NotSaveEmptyVal = ConvertHelper.ToBoolean(Request["notSaveEmptyVal"]);
            if (!rep.Update(ref rt))
            {
                EchoError(rep);
            }
            // The cache entry for this model and table is cleared only after Update succeeds, so
            // readers pick up the new properties.
            CacheHelper.ClearTmpCache(rt.RtId,st, Cache,rttId);
            return Api();
        }

        /// <summary>
        /// 图片转换成链接
        /// </summary>
        /// <returns></returns>
        public ApiResult ChangePic2Link(string rtId, int rttId, List<string> flds)
        {
            // Loads every table of the model and picks the one whose Id equals rttId.
            ESRtTableRepo erep = new ESRtTableRepo();
            erep.Connect(st);
            var rts = erep.GetAll(rtId, true, false,false,false);
            if (rts == null) EchoError(erep);
            var tabRt = rts.FirstOrDefault(o => o.Id == rttId);
            cESM esm = new cESM();
            esm.Connect(st);
            // Each name in flds goes to cESM.ChangePic2Link one at a time, with the same table.
            // The list has the same shape as the flds list that SaveRtTableFlds returns.
            foreach (var fld in flds)
            {
                esm.ChangePic2Link(tabRt, fld);
            }
            return Api();
        }

        /// <summary>
        /// 保存数据表字段信息
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveRtTableFlds()
        {
            string rtId = Request["RtId"];
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTables erts = rep.GetAll(rtId,true,false,false,false);
            if (erts == null) EchoError(rep);
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            var rt = erts.FirstOrDefault(o => o.Id == rttId);
            // rtTableJson arrives URL-encoded and is decoded before being deserialised into one
            // PostESRtField per table field.
            List<PostESRtField> postRtTable = ConvertHelper.ToJsonObj<List<PostESRtField>>(HttpUtility.UrlDecode(Request["rtTableJson"]));
            ESDataDomainRepo repDd = new ESDataDomainRepo();
            repDd.Connect(thisConn.m_stateForBradeTix);
            // All data domains are loaded with an empty filter, and each posted DataType is
            // matched against them by Name.
            ESDataDomains dds = repDd.GetAll("");
            ESRtFieldRepo fldRep = new ESRtFieldRepo();
            fldRep.Connect(thisConn.m_stateForBradeTix);
            List<string> exPicFlds = new List<string>();//把取消的图片字段转为链接型，需要转换表中数据,先存储字段名、再进行批量处理。
            // Five localized data-domain names. A field whose posted data type has one of these
            // names gets its common standards removed through RemoveStds before its properties are
            // overwritten.
            string[] ddNames = new string[] { Util.GetString(mRm, "R84274", "附件"), Util.GetString(mRm, "R84275", "附件盒子"), Util.GetString(mRm, "R84276", "图形"), Util.GetString(mRm, "R84277", "定位"), Util.GetString(mRm, "R84278", "地址") };
            // The posted fields are applied only when their count equals the table's field count;
            // otherwise no field changes, but SaveTabFlds still runs. Fields are matched by Id
            // rather than by position, so the order of the posted list does not affect matching.
            if (rt.Fields.Count == postRtTable.Count)
            {
                for (int i = 0; i < postRtTable.Count; i++)
                {
                    ESDataDomain dd = dds.FirstOrDefault(o => o.Name == postRtTable[i].DataType);
                    var fld = rt.Fields.FirstOrDefault(o => o.Id == postRtTable[i].Id);
                    if (ddNames.Contains(dd.Name))
                    {
                        if (!fldRep.RemoveStds(ref fld))
                        {
                            EchoError(fldRep);
                        }
                    }

                    // The test uses the posted domain's BaseType together with the field's current
                    // SpecialBaseType, and runs before fld.BaseType is overwritten a few lines
                    // below.
                    if (dd.BaseType == CESEnum_BaseType.Picture && fld.SpecialBaseType == CESEnum_SpecialBaseType.UnKnown)
                    {
                        exPicFlds.Add(fld.Name); //原字段是图片，准备转链接的情况处理.
                    }
                    fld.IsPk = postRtTable[i].IsPk;
                    fld.DataType = dd.Name;
                    fld.BaseType = dd.BaseType;
                    fld.InnerType = dd.InnerType;
                    fld.DataRng = postRtTable[i].DataRng;
                    fld.NotNull = postRtTable[i].NotNull;
                    fld.Locked = postRtTable[i].Locked;
                    fld.Hidden = postRtTable[i].Hidden;
                    fld.IsFindFld = postRtTable[i].IsFindFld;
                    fld.NoClear = postRtTable[i].NoClear;
                    fld.IsMerge = postRtTable[i].IsMerge;
                    // MergeDependFld is kept only when IsMerge is set; otherwise it is reset to 0.
                    fld.MergeDependFld = postRtTable[i].IsMerge ? postRtTable[i].MergeDependFld : 0;
                    fld.FldSpecial = postRtTable[i].FldSpecial;
                    fld.IsVirtual = postRtTable[i].IsVirtual;
                    fld.Alias = postRtTable[i].Alias;
                    fld.Prompt = postRtTable[i].Prompt;
                    fld.FillPrompt = postRtTable[i].FillPrompt;
                    fld.DateAutoPopup = postRtTable[i].DateAutoPopup;
                    fld.DataEncrypt = postRtTable[i].DataEncrypt;
                    fld.DataDecrypt = postRtTable[i].DataDecrypt;
                    fld.No = postRtTable[i].No;
                    fld.DispTotal = postRtTable[i].DispTotal;
                }
            }

            cESM erep = new cESM();
            erep.Connect(thisConn.m_stateForBradeTix);

            // SaveTabFlds receives both the edited table and the whole table collection by ref.
            if (!erep.SaveTabFlds(ref rt, ref erts))
            {
                EchoError(erep);
            }
            CacheHelper.ClearTmpCache(rt.RtId, st, Cache, rttId);
            // The collected picture fields are checked only after the save and the cache clearing.
            // The first field that has stored picture data makes the method return the whole
            // collected list, not only that field; if none has data, a plain success is returned.
            if (exPicFlds.Count > 0)//取消了图片字段情况。
            {
                cESM erep2 = new cESM();
                erep2.Connect(st);
                foreach (var fldName in exPicFlds)
                {
                    if (erep2.HasPicData(rt, fldName))
                    {
                        return Api(new { flds = exPicFlds });
                    }
                }
            }

            return Api();
        }

        /// <summary>
        /// 删除数据表字段
        /// </summary>
        /// <returns></returns>
        public ApiResult DelFlds()
        {
            // fldIds is a comma-separated list, and its trailing comma is trimmed. Empty entries
            // are skipped, and int.Parse throws on any entry that is not numeric.
            string fldIds = Request["fldIds"].TrimEnd(',');
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            string rtId = Request["RtId"];
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTable rt = rep.GetAll(rtId).FirstOrDefault(o => o.Id == rttId);
            foreach (var id in fldIds.Split(','))
            {
                if (string.IsNullOrWhiteSpace(id)) continue;
                // Ids that are not among the table's regular Fields are skipped here, so the same
                // list can also carry attachment-field ids, which are handled below.
                if (rt.Fields.ContainsId(int.Parse(id)))
                {
                    if (!rep.DeleteFlds(ref rt, id))
                    {
                        //找不到记录时返回一般性错误，由前端判断
                        if (rep.ErrDescription.Contains("Error in ESRtField.DeleteFlds: (0)"))
                            return Api(-1, mRm.GetString("R84096")); //找不到记录或没有该权限删除该记录。
                        EchoError(rep);
                    }
                }
            }

            //有附件时删除附件定义
            var attFields = rt.AttchFields.Where(t => fldIds.Split(',').Contains(t.Id.ToString()));
            // Attachment fields are matched by comparing their Id as a string with the split
            // entries, and each match is deleted separately through ESAttchFieldRepo.
            var attFldIds = attFields.Select(t => t.Id).ToList<int>();
            if (attFldIds.Count > 0)
            {
                ESAttchFieldRepo fldRep = new ESAttchFieldRepo();
                fldRep.Connect(st);
                foreach (var item in attFldIds)
                {
                    if (!fldRep.Delete(item))
                    {
                        EchoError(fldRep);
                    }
                }
            }
            // The cache is cleared with the posted RtId rather than one read from the table.
            CacheHelper.ClearTmpCache(rtId, st, Cache, rttId);
            return Api();
        }

        /// <summary>
        /// 取消创建数据表
        /// </summary>
        /// <returns></returns>
        public ApiResult CancelTable()
        {
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTable rt = rep.GetOne(rttId);
            // UnCreateTable takes the table by ref, and rt.RtId is read after the call to clear
            // the cache.
            if (!rep.UnCreateTable(ref rt))
            {
                EchoError(rep);
            }
            CacheHelper.ClearTmpCache(rt.RtId, st, Cache, rttId);
            return Api();
        }

        /// <summary>
        /// 创建数据表
        /// </summary>
        /// <returns></returns>
        public ApiResult CreateTable()
        {
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTable rt = rep.GetOne(rttId);
            // Create is called only when the table is not yet Created; an already-created table
            // returns success without any call. This action does not clear the cache.
            if (!rt.Created && !rep.Create(ref rt))
            {
                EchoError(rep);
            }
            return Api();
        }

        /// <summary>
        /// 删除数据表
        /// </summary>
        /// <returns></returns>
        public ApiResult DelTable()
        {
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTable rt = rep.GetOne(rttId);
            // Deletes the loaded table, then clears its cache entry using the RtId read from it.
            if (!rep.Delete(rt))
            {
                EchoError(rep);
            }
            CacheHelper.ClearTmpCache(rt.RtId,st, Cache,rttId);
            return Api();
        }

        /// <summary>
        /// 清除常用标准
        /// </summary>
        /// <returns></returns>
        public ApiResult ClearStd()
        {
            int rtfId = ConvertHelper.ToInt32(Request["RtfId"]);
            ESRtFieldRepo rep = new ESRtFieldRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            // RtfId identifies one field, and that field's own RtId and RttId supply the cache
            // keys afterwards.
            ESRtField ff = rep.GetOne(rtfId);
            rep.RemoveStds(ref ff);

            CacheHelper.ClearTmpCache(ff.RtId, st, Cache, ff.RttId);
            return Api();
        }

        /// <summary>
        /// 获取常规模型字段属性
        /// </summary>
        /// <returns></returns>
        public ApiResult GetRTField()
        {
            int rtfId = ConvertHelper.ToInt32(Request["RtfId"]);
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTable rt = rep.GetOne(rttId);
            // The id is looked up first among the table's regular fields and then as an attachment
            // field id. Either result is merged with the table's Style through Mixin.
            var field = rt.Fields.FirstOrDefault(o => o.Id == rtfId);
            if (field == null)
            {
                ESAttchFieldRepo esAR = new ESAttchFieldRepo();
                esAR.Connect(st);
                var att = esAR.GetOne(rtfId);
                if (att != null)
                {
                    return Api(att.Mixin(new { Style = rt.Style }));
                }
            }
            return Api(field.Mixin(new { Style = rt.Style }));
        }

        /// <summary>
        /// 获取常规模型字段列表
        /// </summary>
        /// <returns></returns>
        public ApiResult GetRTFields()
        {
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTable rt = rep.GetOne(rttId);
            // Returns only the table's regular Fields, without its attachment fields.
            return Api(rt.Fields);
        }

        /// <summary>
        /// 保存常规模型字段属性
        /// </summary>
        /// <returns></returns>
        public ApiResult SaveRTFieldProp(List<PropBindModel> propBinds)
        {
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTable rt = rep.GetOne(rttId);
            int rtfId = ConvertHelper.ToInt32(Request["RtfId"]);
            ESRtField field = rt.Fields.FirstOrDefault(o => o.Id == rtfId);
            ESDataDomainRepo ddrep = new ESDataDomainRepo();
            ddrep.Connect(thisConn.m_stateForBradeTix);
            ESDataDomains dds = ddrep.GetAll("");
            field.Name = Request["Name"];
            // The data type changes only when the posted DataType names a known domain; an unknown
            // name leaves DataType, BaseType and InnerType unchanged.
            ESDataDomain dd = dds.FirstOrDefault(o => o.Name == Request["DataType"]);
            if (dd != null)
            {
                field.DataType = dd.Name;
                field.BaseType = dd.BaseType;
                field.InnerType = dd.InnerType;
            }
            field.Alias = Request["Alias"];
            field.NotNull = ConvertHelper.ToBoolean(Request["notNull"]);
            field.Locked = ConvertHelper.ToBoolean(Request["Locked"]);
            field.IsMerge = ConvertHelper.ToBoolean(Request["IsMerge"]);
            field.IsMerge = ConvertHelper.ToBoolean(Request["IsMerge"]);
            field.MergeDependFld = ConvertHelper.ToInt32(Request["MergeDependFld"]);
            field.NoClear = ConvertHelper.ToBoolean(Request["NoClear"]);
            field.FldSpecial = ConvertHelper.ToBoolean(Request["FldSpecial"]);
            field.Hidden = ConvertHelper.ToBoolean(Request["Hidden"]);
            field.IsFindFld = ConvertHelper.ToBoolean(Request["IsFindFld"]);
            field.DateAutoPopup = ConvertHelper.ToBoolean(Request["DateAutoPopup"]);
            field.DataEncrypt = ConvertHelper.ToBoolean(Request["DataEncrypt"]);
            field.DataDecrypt = ConvertHelper.ToBoolean(Request["DataDecrypt"]);
            field.DispTotal = ConvertHelper.ToBoolean(Request["DispTotal"]);
            if (!rt.InLinkServer)
            {
                field.RealName = field.Name; //非远程表情况下，数据库中的真实名称等于显示名称。
            }

            cESM esrep = new cESM();
            esrep.Connect(st);
            // isPicFld is computed from the field's type as just updated, and before the save. It
            // ends up true only for a Picture field with an UnKnown special type that HasPicData
            // reports as having stored data.
            bool isPicFld = field.BaseType == CESEnum_BaseType.Picture && field.SpecialBaseType == CESEnum_SpecialBaseType.UnKnown;
            if (isPicFld)
                isPicFld = esrep.HasPicData(rt, field.Name); //只有有文件存储的情况下，才能转换成链接       
            // Property bindings are replaced as a whole: the list is cleared and rebuilt from
            // propBinds, so a null or empty propBinds removes every binding.
            field.PropBinds.Clear();
            if (propBinds != null)
            {
                foreach (var pb in propBinds)
                {
                    field.PropBinds.Add(new ESRtFldPropBind() { Type = pb.Type, BindRtfId = pb.BindRtfId });
                }
            }

            ESRtTableRepo rtsRep = new ESRtTableRepo();
            rtsRep.Connect(st);
            // Every table of the model is loaded through field.RtId and passed together with the
            // field to SaveTabFld.
            ESRtTables rts = rtsRep.GetAll(field.RtId);
            if (!esrep.SaveTabFld(ref rts, ref field))
            {
                EchoError(esrep);
            }

            CacheHelper.ClearTmpCache(field.RtId, st, Cache, field.RttId);
            //输出isPicFld 因为输出条件中需要用
            return Api(field.Mixin(new { isPicFld = isPicFld }));
        }

        /// <summary>
        /// 获取附件属性
        /// </summary>
        /// <param name="id">字段ID</param>
        /// <param name="rttId">数据表ID</param>
        /// <returns></returns>
        public ApiResult GetAttchField(int id, int rttId, int type = 0)
        {
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(st);
            ESRtTable erts = rep.GetOne(rttId);

            ESAttchFieldRepo esAR = new ESAttchFieldRepo();
            esAR.Connect(st);
            esAR.GetAll(erts);

            ESAttchField field = null;
            // An id of 0 builds an unsaved attachment field for this table, with the posted type
            // cast to CESEnum_AttchFldType; any other id is looked up among the table's attachment
            // fields.
            if (id == 0)
            {
                field = new ESAttchField { RttId = rttId, AttchType = (CESEnum_AttchFldType)type };
            }
            else
            {
                field = erts.AttchFields.FirstOrDefault(f => f.Id == id);
            }
            List<string> exFields = new List<string>();
            List<ESAttchField> flds = null;
            List<LinkCondParam> convs = null;
            IEnumerable<int> otherBinds = null;
            // For a computed field, ExFields holds every regular field's alias (or its name when
            // the alias is empty) plus the names of the other attachment fields. otherBinds
            // collects the non-zero BindRtfId of every other attachment field.
            if (field.AttchType == CESEnum_AttchFldType.Computed)
            {
                exFields.AddRange(erts.Fields.Select(f => string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias));
                exFields.AddRange(erts.AttchFields.Where(f => f.Id != id).Select(f => f.Name));
                otherBinds = erts.AttchFields.Where(af => af.Id != field.Id && af.BindRtfId != 0).Select(af => af.BindRtfId);
            }
            else
            {
                // For a join field, Flds holds all attachment fields that share its JoinCond XML,
                // meaning the group edited together, and these are left out of ExFields.
                // otherBinds counts static fields of other join groups and all computed fields.
                flds = new List<ESAttchField>();
                flds.AddRange(erts.AttchFields.Where(f => f.JoinCond == field.JoinCond));
                exFields.AddRange(erts.Fields.Select(f => string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias));
                exFields.AddRange(erts.AttchFields.Where(f => f.Id != id && !flds.Exists(o => o.Id == f.Id)).Select(f => f.Name));
                convs = LinkCondParam.FromXml(field.JoinCond);
                otherBinds = erts.AttchFields.Where(af => ((af.AttchType == CESEnum_AttchFldType.Static && af.JoinCond != field.JoinCond) || af.AttchType == CESEnum_AttchFldType.Computed) && af.BindRtfId != 0).Select(af => af.BindRtfId);
            }
            // Binds lists the virtual regular fields that no other attachment field binds to. For
            // example, a virtual field with Id 7 that a computed field binds is left out when a
            // join field is edited.
            var items = erts.Fields.Where(f => f.IsVirtual && !otherBinds.Contains(f.Id)).Select(f => new { Id = f.Id, Name = f.Name });
            return Api(new { DataTableName = erts.Name, ExFields = exFields, Field = field, Flds = flds, Conds = convs, Binds = items });
        }

        /// <summary>
        /// 保存属性计算列Ord
        /// </summary>
        /// <param name="rttId"></param>
        /// <param name="ords"></param>
        /// <returns></returns>
        public ApiResult SaveAttchFieldOrds(int rttId, List<AttchFldInfo> ords)
        {
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(st);
            ESRtTable erts = rep.GetOne(rttId);

            ESAttchFieldRepo esAR = new ESAttchFieldRepo();
            esAR.Connect(st);
            esAR.GetAll(erts);//fields and attchfields
            // Entries are matched by Id, and ids that are not found are ignored. Only No and
            // IsFindFld are copied before the whole AttchFields list goes to UpdateNameNos.
            foreach (var it in ords)
            {
                var af = erts.AttchFields.Find(f => f.Id == it.Id);
                if (af != null)
                {
                    af.No = it.No;
                    af.IsFindFld = it.IsFindFld;
                }
            }
            if (!esAR.UpdateNameNos(erts.AttchFields))
            {
                EchoError(esAR);
            }
            // The cache is cleared by RtId alone, without the table id.
            CacheHelper.ClearTmpCache(erts.RtId, st, Cache);
            return Api();
        }

        /// <summary>
        /// 保存临时分析模型数据项计算列
        /// </summary>
        /// <param name="id">附件计算列Id</param>
        /// <param name="rttId">数据表Id</param>
        /// <param name="name">名称</param>
        /// <param name="expr">表达式</param>
        /// <param name="bindRtfId">绑定属性的字段</param>
        /// <returns></returns>
        public ApiResult SaveAttchComputeField(int id, int rttId, string name, string expr, int bindRtfId = 0)
        {
            ESAttchFieldRepo esAR = new ESAttchFieldRepo();
            esAR.Connect(st);
            ESAttchField field = null;
            // An id of 0 starts a new computed field; otherwise the stored field is loaded and
            // edited.
            if (id == 0)
            {
                field = new ESAttchField();
            }
            else
            {
                field = esAR.GetOne(id);
                if (field == null)
                {
                    EchoError(esAR);
                }
            }

            // The table and its fields are loaded only for a new field or a rename, because only
            // then is a name check or numbering needed.
            if (id == 0 || field.Name != name)
            {
                ESRtTableRepo rep = new ESRtTableRepo();
                rep.Connect(st);
                ESRtTable erts = rep.GetOne(rttId);
                esAR.GetAll(erts);//获取获取属性列相关信息

                if (field.Name != name)
                {
                    // A name conflicts with a regular field whose Alias equals it, or whose Alias
                    // is empty and whose Name equals it. Attachment fields are then checked by
                    // Name; a conflict returns -1 with a localized message and saves nothing.
                    bool exists = erts.Fields.Exists(f => (f.Alias == name || string.IsNullOrEmpty(f.Alias) && f.Name == name));
                    if (!exists)
                    {
                        exists = erts.AttchFields.Exists(f => f.Name == name);
                    }
                    if (exists)
                    {
                        return Api(-1, Util.FmtRes(Util.GetString(mRm, "R83646", "字段名 @ 在数据表 @ 上已定义成其他字段或者别名，请重新输入名称。"), new[] { name, erts.Name }));
                    }
                }
                if (id == 0)
                {
                    field.RtId = erts.RtId;
                    field.RttId = erts.Id;
                    // A new field is numbered after all existing fields. For example, 5 regular
                    // and 2 attachment fields give No = 8.
                    field.No = erts.Fields.Count + erts.AttchFields.Count + 1;
                    field.AttchType = CESEnum_AttchFldType.Computed;
                }
            }
            // Name, expression and binding are overwritten on every call, for both new and
            // existing fields.
            field.Name = name;
            field.AttchExpr = expr;
            field.BindRtfId = bindRtfId;
            if (!esAR.Save(field))
            {
                EchoError(esAR);
            }
            CacheHelper.ClearTmpCache(field.RtId, st, Cache);
            return Api(field);
        }

        /// <summary>
        /// 保存连接附件数据项
        /// </summary>
        /// <param name="id"></param>
        /// <param name="rttId"></param>
        /// <param name="dt">获取的时间类型</param>
        /// <param name="conds">连接条件集</param>
        /// <param name="flds">关联数据项集</param>
        /// <returns></returns>
        public ApiResult SaveAttchJoinFields(int id, int rttId, string dt, List<LinkCondParam> conds, List<AttchFldParam> flds)
        {
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(st);
            ESRtTable rt = rep.GetOne(rttId);
            ESAttchFieldRepo esAR = new ESAttchFieldRepo();
            esAR.Connect(st);
            esAR.GetAll(rt);//获取获取属性列相关信息
            List<string> allFields = new List<string>();
            // allFields collects the names that posted unbound fields may not reuse: each regular
            // field's alias or name, plus, when editing a group, the unbound attachment fields of
            // other groups, or, when adding a group, every attachment field.
            allFields.AddRange(rt.Fields.Select(f => string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias));
            var att = rt.AttchFields.FirstOrDefault(f => f.Id == id);
            var noAtts = new List<ESAttchField>();
            var joinAtts = new List<ESAttchField>();
            // The conditions are serialised once, and the same XML string is stored as JoinCond on
            // every field of the group, which is how GetAttchField later finds the group members.
            var newConds = LinkCondParam.ToXml(conds);
            if (att != null)
            {
                allFields.AddRange(rt.AttchFields.Where(f => f.JoinCond != att.JoinCond && f.BindRtfId == 0).Select(f => f.Name));
                // noAtts holds the group's existing members and is passed to UpdateFlds next to
                // the newly built joinAtts.
                noAtts.AddRange(rt.AttchFields.Where(f => f.JoinCond == att.JoinCond));
            }
            else
            {
                allFields.AddRange(rt.AttchFields.Select(f => f.Name));
            }

            foreach (var it in flds)
            {
                // A posted field with no binding whose name is already in use returns -1 with a
                // localized message before anything is saved.
                if (it.BindRtfId == 0 && allFields.Contains(it.Name))
                {
                    return Api(-1, Util.FmtRes(Util.GetString(mRm, "R83646", "字段名 @ 在数据表 @ 上已定义成其他字段或者别名，请重新输入名称。"), new[] { it.Name, rt.Name }));
                }
                joinAtts.Add(new ESAttchField
                {
                    Dt = dt,
                    RtId = rt.RtId,
                    RttId = rttId,
                    AttchType = CESEnum_AttchFldType.Static,
                    JoinCond = newConds,
                    Name = it.Name,
                    AttchExpr = it.Expr,
                    BindRtfId = it.BindRtfId
                });
            }

            // Unbound new fields not matched by Id in noAtts are numbered one after another after
            // the current total. For example, 4 regular and 3 attachment fields give them No 8, 9
            // and so on.
            int no = rt.Fields.Count + rt.AttchFields.Count;
            foreach (var it in joinAtts)
            {
                if (!noAtts.Exists(o => o.Id == it.Id) && it.BindRtfId == 0)
                {
                    it.No = ++no;
                }
            }

            if (!esAR.UpdateFlds(noAtts, joinAtts))
            {
                EchoError(esAR);
            }
            // As in the other attachment-field actions, the cache is cleared by RtId alone.
            CacheHelper.ClearTmpCache(rt.RtId, st, Cache);
            return Api();
        }
        #endregion 常规模型的设计

        #region 远程表链接

        /// <summary>
        /// 取远程表的链接信息
        /// </summary>
        /// <returns></returns>
        public ApiResult GetTableRef()
        {
            int rttId = ConvertHelper.ToInt32(Request["RttId"]);
            ESRtTableRepo rep = new ESRtTableRepo();
            rep.Connect(thisConn.m_stateForBradeTix);
            ESRtTable rt = rep.GetOne(rttId);
            cESM esm = new cESM();
            esm.Connect(thisConn.m_stateForBradeTix);
            // The reference key joins the table Id and DtId with a colon, so a table 12 with DtId
            // 3 is looked up as "12:3". Failure is detected through esm.ErrNumber rather than a
            // return value.
            IESRecordset rs = esm.getRefInfo(rt.Id + ":" + rt.DtId, true);
            if (esm.ErrNumber != 0)
            {
                EchoError(esm);
            }
            List<Object> list = new List<Object>();
            // Reads rowCount rows, taking each value from the current row and moving forward with
            // MoveNext. The UserName column is exposed to the client as creator.
            for (int i = 0; i < rs.rowCount; i++)
            {
                list.Add(new
                {
                    refTypeName = rs.get_fields("refTypeName", ""),
                    rtName = rs.get_fields("rtName", ""),
                    objName = rs.get_fields("objName", ""),
                    creator = rs.get_fields("UserName", ""),
                });

                rs.MoveNext();
            }
            return Api(new
            {
                DataTableName = rt.Name,
                refs = list
            });
        }
        #endregion 

    }
}
