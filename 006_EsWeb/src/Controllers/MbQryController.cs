

/*
 * Serves query-engine data to a mobile form front end. ShowQry builds a single-record view: it
 * uses the stored scenario's ranges, or builds one in memory from the query's main and sub-table
 * fields, and pairs them with an ESQryData. GetQryInventoryStyle returns the list layout and field
 * groups. GetQryInventory returns one page of rows, which AppendInfo reshapes into F-prefixed
 * columns, and GetQryInventoryTotal returns the totals row. ShowQry and GetQryInventory store
 * their ESQryData in Cache under "QryData", and QryOpenLink reads it back, so it only works after
 * one of them has run in the same cache scope.
 */
using LdapForNet.Utils;
using ICSharpCode.SharpZipLib.Zip;
using VeltaTra;
using System;
using System.Collections;
using System.Collections.Generic;
using StackExchange.Redis;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http;
using EsWeb.Models;
using EsWeb.Utility;
using CLDBCommon;
using Fleck;
using Newtonsoft.Json;
using System.Data;
using System.Linq;
using System.Xml;
using Microsoft.AspNetCore.Mvc;
namespace EsWeb.Controllers
{
    [Auth()]
    public class MbQryController : MbFormBaseController
    {
        /// <summary>
        /// Maps a query field's special type to the front end's input style name. A null range item
        /// gives "text". For a Normal field, a Pic base type gives "img" and a Link base type gives
        /// "file". Every other case falls back to the range item's own InputStyle. rtf is read
        /// whenever ri is non-null, so callers pass both.
        /// </summary>
        protected string GetQrySty(MbRangeItem ri, cESQryFld rtf)
        {
            if (ri != null)
            {
                if (rtf.SpecialBaseType == CESEnum_SpecialBaseType.BarCode)
                {
                    return "filebox";
                }
                else if (rtf.SpecialBaseType == CESEnum_SpecialBaseType.Pic)
                {
                    return "img";
                }
                else if (rtf.SpecialBaseType == CESEnum_SpecialBaseType.Address)
                {
                    return "addr";
                }
                else if (rtf.SpecialBaseType == CESEnum_SpecialBaseType.DimCode)
                {
                    return "qrEncode";
                }
                else if (rtf.SpecialBaseType == CESEnum_SpecialBaseType.Sign)
                {
                    return "sign";
                }
                else if (rtf.SpecialBaseType == CESEnum_SpecialBaseType.Link)
                {
                    return "url";
                }
                else if (rtf.SpecialBaseType == CESEnum_SpecialBaseType.Attach)
                {
                    return "file";
                }
                else if (rtf.SpecialBaseType == CESEnum_SpecialBaseType.Normal)
                {
                    if (rtf.BaseType == CESEnum_BaseType.Pic)
                    {
                        return "img";
                    }
                    else if (rtf.BaseType == CESEnum_BaseType.Link)
                    {
                        return "file";
                    }
                }

                // InitRangeItem leaves InputStyle empty, so auto-built ranges get "" here for
                // Normal fields that are neither Pic nor Link.
                return ri.InputStyle;
            }
            return "text";
        }

        /// <summary>
        /// Builds a default range item from a query field. ItemId and RtfId both take FldId, and
        /// RangeId and RttId both take DtId. ShowType is Field, so ShowQry's item key "e" becomes
        /// "DtId.FldId": DtId 12 with FldId 5 gives "12.5".
        /// </summary>
        private MbRangeItem InitRangeItem(cESQryFld qryfld)
        {
            return new MbRangeItem()
            {
                BaseType = (int)qryfld.BaseType,
                ItemId = qryfld.FldId,
                RangeId = qryfld.DtId,
                RtfId = qryfld.FldId,
                Title = qryfld.FldName,
                RttId = qryfld.DtId,
                ColSpan = 1,
                InputStyle = "",
                DynamicLayout = "",
                HideLabel = 0,
                HeadMark = 0,
                NotNull = false,
                StdId = qryfld.StdId,
                fldAliasOrName = qryfld.FldName,
                ShowType = Enum_MbInventoryItemAdvShowType.Field,
            };
        }

        ///<param name="qryId">查询引擎ID</param>
        /// <param name="allFlds">所有字段</param>
        [VisitorAttribute]
        public ApiResult ShowQry(int qryId, string allFlds, string rcId)
        {
            // A caller who is not logged in passes only if VisitorAuth accepts the query id as a
            // string. Otherwise an error is reported through EchoError.
            if (!IsLogin && !VisitorAuth(qryId.ToString()))
            {
                EchoError(-1, mRm.GetString("R83186", "连接不存在"));
            }

            // Scenarios for query engines are stored under the QueueEngin type and keyed by the
            // query id as a string.
            MbScenario scenario = new MbScenarioRepository(st).GetOne(qryId.ToString(), Enum_ScenarioType.QueueEngin);
            //没有情景就自动添加一个情景
            List<MbRange> rangeLst = new List<MbRange>();
            // Here the ranges are built in memory for this request only. One main range holds
            // qry.Flds, and one range holds each sub-table's fields. Nothing in this method saves
            // them.
            if (scenario.RangeList == null || scenario.RangeList.Count == 0)
            {
                scenario = new MbScenario();
                ESQryRepo repo = new ESQryRepo();
                repo.Connect(st,"");
                cESQry qry = repo.GetOne(qryId);
                // A null result from the repository is reported with the repository's own error
                // description.
                if (qry == null)
                {
                    EchoError(-1, repo.ErrInfo.ErrDescription);
                }
                List<MbRangeItem> rangeItemLst = new List<MbRangeItem>();
                foreach (cESQryFld qryfld in qry.Flds)
                {
                    rangeItemLst.Add(InitRangeItem(qryfld));
                }
                // The main range uses the query id as RangeId and the data source table id as
                // TabId. The rendering loop later keys on TabId.
                rangeLst.Add(new MbRange()
                {
                    RangeId = qryId,
                    RangeShowTitle = 0,
                    RangeTitle = qry.Name,
                    TabId = qry.Ds.DtId,
                    Items = rangeItemLst,
                    ColNumEachNum = 1
                });
                //添加子区
                if (qry.SubTabs.Count > 0)
                {
                    foreach (cESQrySubTab subTab in qry.SubTabs)
                    {
                        List<MbRangeItem> subTabRangeItemLst = new List<MbRangeItem>();
                        foreach (cESQryFld qryfld in subTab.Flds)
                        {
                            subTabRangeItemLst.Add(InitRangeItem(qryfld));
                        }
                        // A sub-table range uses the sub-table's DtId for both RangeId and TabId,
                        // so the rendering loop can find it in SubTables.
                        rangeLst.Add(new MbRange()
                        {
                            RangeId = subTab.DtId,
                            RangeShowTitle = 0,
                            RangeTitle = subTab.DtName,
                            TabId = subTab.DtId,
                            Items = subTabRangeItemLst,
                            ColNumEachNum = 1
                        });
                    }
                }

                //设置情景默认为查询引擎相关信息
                scenario.ShowType = Enum_ScenarioShowType.RangeSingle;
                scenario.RangeList = rangeLst;
                scenario.LinkId = qryId.ToString();
            }
            else
            {
                // For a stored scenario, the ranges come from the range repository by ScenarioId
                // rather than from scenario.RangeList.
                rangeLst = new MbRangeRepository(st).GetAll(scenario.ScenarioId);
            }

            //正常执行时 获取查询字符串
            Dictionary<int, string> mainTabData = JsonConvert.DeserializeObject<Dictionary<string, string>>(allFlds).ToDictionary(it => int.Parse(it.Key.Substring(1)), it => it.Value);
            // Query data is kept under the fixed key "QryData", and Init runs only when nothing is
            // cached for this qryId. Sub-table data is reloaded for rcId on every call. Storing the object back
            // lets QryOpenLink read the same one.
            ESQryData qryData = Cache.Get<ESQryData>("QryData");
            if (qryData == null || qryData.Qry20 == null || qryData.Qry20.Id != qryId)
            {
                qryData = new ESQryData(thisConn);
                // If Init fails, the request ends with -1 and the data object's error text, and
                // nothing is written to the cache.
                if (!qryData.Init(qryId, st.loginInfo.userId))
                {
                    return Api(-1, qryData.ErrInfo.ErrDescription);
                }
            }
            qryData.GetSubTabData(qryId, mainTabData, rcId);
            // MainTabData is set after GetSubTabData, so the cached object carries this request's
            // main record values.
            qryData.MainTabData = mainTabData;
            Cache.Set("QryData", qryData);

            //add recent use info
            cESM repoCal = new cESM();
            // Records this query in the user's recent-use list, using the connection's state
            // object, before the view model is built.
            repoCal.Connect(thisConn.m_stateForBradeTix, "");
            repoCal.SaveURecent(thisConn.m_stateForBradeTix.loginInfo.userId, Enum_URecType.Second, qryId.ToString(), 10);

            //finally to view model
            MbFuncInfo funcInfo = new MbFuncInfoRepository(st).GetFuncInfoByLinkId(qryId.ToString());
            // The view model combines the cached query data, the scenario and the function info. A
            // nonzero ErrNumber aborts with the model's message.
            MbQryViewModel model = new MbQryViewModel(qryData, scenario, funcInfo);
            if (model.ErrInfo.ErrNumber != 0)
            {
                return Api(-1, model.ErrInfo.ErrDescription);
            }

            //处理查询配置水印
            model.MakeWaterMarkingWord(thisConn.m_stateForBradeTix, mainTabData);

            // The JS config depends on the BarcodeSearchForm setting of the current database.
            object JsConfg = AddJsConfgOnForm(st, AppSetting.Current[st.db].BarcodeSearchForm, false);

            //重新组装内容
            List<object> ranges = new List<object>();
            var items = new List<object>();
            int showType = 0;
            // Produces one output entry per range that has items. A range with no sub-table data
            // (rt null) is rendered as the main record, with one descriptor per item. A range with
            // sub-table data is rendered as record lists.
            foreach (var range in rangeLst)
            {
                if (range.Items != null)
                {
                    var mainTabColAndStat = new List<object>();
                    var listItems = new List<object>();
                    var listDistincItems = new List<object>();
                    var opttions = new List<object>();
                    var rightExceeds = new List<object>();
                    string fldSortName = "";
                    // Any range whose TabId is not a SubTables key, including the main range, gets
                    // rt null.
                    var rt = model.QryData.SubTables.ContainsKey(range.TabId) ? model.QryData.SubTables[range.TabId] : null;
                    foreach (MbRangeItem ri in range.Items)
                    {
                        // rtf starts as an empty field. It is replaced only when the item has a
                        // positive RtfId and the range is the main record.
                        cESQryFld rtf = new cESQryFld();
                        if (ri.RtfId > 0 && rt == null)
                        {
                            rtf = model.QryData.Qry20.Flds.FirstOrDefault(o => o.FldId == ri.RtfId);
                            // fldSortName belongs to the range and is only assigned here. The path
                            // and link resolution below depends on it being non-empty.
                            fldSortName = rtf.FldName;
                        }
                        if (rt == null)
                        {
                            // BarCode, DimCode and Sign fields replace the base type with the
                            // special type's enum value cast to int. All other fields keep the
                            // range item's BaseType.
                            int dataType = ri.BaseType;
                            if (rtf != null && rtf.SpecialBaseType == CESEnum_SpecialBaseType.BarCode)
                            {
                                dataType = (int)CESEnum_SpecialBaseType.BarCode;
                            }
                            else if (rtf != null && rtf.SpecialBaseType == CESEnum_SpecialBaseType.DimCode)
                            {
                                dataType = (int)CESEnum_SpecialBaseType.DimCode;
                            }
                            else if (rtf != null && rtf.SpecialBaseType == CESEnum_SpecialBaseType.Sign)
                            {
                                dataType = (int)CESEnum_SpecialBaseType.Sign;
                            }
                            var rttId = ri.RttId;
                            var rtfId = ri.RtfId;
                            // Values come from the posted allFlds by field id. The payload must
                            // contain every RtfId in the range, or the dictionary indexer throws
                            // KeyNotFoundException.
                            string fldStrVal = model.QryData == null ? "" : mainTabData[ri.RtfId];
                            var fldFullVal = fldStrVal;
                            var Path = "";
                            if (model.QryData != null && !string.IsNullOrWhiteSpace(fldSortName))
                            {
                                if (ri.BaseType == (int)CESEnum_BaseType.Pic)
                                {
                                    // The stored picture value is turned into a server path. A
                                    // non-empty path is then prefixed with Redirect_Host, mapped
                                    // with Util.MapPath and converted into a URL.
                                    Path = model.QryData.GetPicFldPath(mainTabData[ri.RtfId]);
                                    if (!string.IsNullOrEmpty(Path))
                                        Path = ServerFilePathToUrl(Util.MapPath(Redirect_Host + Path));
                                }
                                else if (ri.BaseType == (int)CESEnum_BaseType.Link || dataType == (int)CESEnum_SpecialBaseType.BarCode)
                                {
                                    // Link fields and barcode fields go through GetLinkFldPath and
                                    // the same host, map and URL chain as pictures.
                                    Path = model.QryData.GetLinkFldPath(mainTabData[ri.RtfId]);
                                    if (!string.IsNullOrEmpty(Path))
                                        Path = ServerFilePathToUrl(Util.MapPath(Redirect_Host + Path));
                                    // The display value is the file name after its first
                                    // underscore: "123_report.pdf" gives "report.pdf". A name
                                    // without an underscore gives IndexOf -1, so Substring(0)
                                    // keeps the whole name.
                                    if (!string.IsNullOrEmpty(Path))
                                        fldFullVal = System.IO.Path.GetFileName(Path).Substring(System.IO.Path.GetFileName(Path).IndexOf("_") + 1);
                                }
                            }
                            var rttRcas2 = "";
                            // rttRcas2 is set only for a resolved field. If the query field with
                            // that name has a link type, the value is "DataSourceDtId:FldId", for
                            // example "7:3". Otherwise it stays "".
                            if (rtf.FldId > 0)
                            {
                                var qry = model.QryData;
                                rttRcas2 = (qry.Qry20.Fld(rtf.FldName).LinkType != Enum_LinkType.NoLink ? qry.Qry20.Ds.DtId.ToString() + ":" + qry.Qry20.Fld(rtf.FldName).FldId.ToString() : "");
                            }
                            // The descriptor uses the front end's single-letter keys. a is the
                            // data type, b the column span, c hidden (from the item or the field),
                            // d hide label, and e the item key. f is the title, falling back to
                            // fldAliasOrName. l is the style from GetQrySty, n the raw value, o
                            // the display value and p the resolved URL. Most of the other keys are
                            // constants.
                            mainTabColAndStat.Add(new { a = dataType, b = ri.ColSpan, aa = false, bb = "", c = (ri.Hidden == 1) || rtf.Hidden, d = (ri.HideLabel == 1), e = (ri.ShowType == Enum_MbInventoryItemAdvShowType.Field ? ri.RttId.ToString() + "." + ri.RtfId.ToString() : ri.ItemId.ToString() + "." + ri.ItemId.ToString()), f = string.IsNullOrWhiteSpace(ri.Title) ? ri.fldAliasOrName : ri.Title, g = ri.HeadMark, h = false, i = new { }, j = 0, k = ri.StdType, l = GetQrySty(ri, rtf), m = ri.ShowType, n = fldStrVal, o = fldFullVal, p = Path, q = true, r = true, s = false, t = false, u = false, v = 0, w = 0,x= ri.ChartId, rttrcas2= rttRcas2, style = ri.Style });
                        }

                    }
                    // FldsInGrid and FldsInList are JSON layouts. An empty string gives an empty
                    // FldIdNames, so the lists below become empty.
                    var ListFldIds = !string.IsNullOrEmpty(range.FldsInGrid) ? ConvertHelper.ToJsonObj<FldIdNames>(range.FldsInGrid) : new FldIdNames();
                    var DistincListFldIds = !string.IsNullOrEmpty(range.FldsInList) ? ConvertHelper.ToJsonObj<FldIdNames>(range.FldsInList) : new FldIdNames();
                    // FldIds is a comma list of "table.field" ids. Outer commas are trimmed before
                    // splitting, so ",12.5,12.6," gives ["12.5","12.6"].
                    var distinctFldnames = string.IsNullOrWhiteSpace(DistincListFldIds.FldIds) ? new List<string>() : DistincListFldIds.FldIds.Trim(new[] { ',' }).Split(',').ToList();
                    var fldnames = string.IsNullOrWhiteSpace(ListFldIds.FldIds) ? new List<string>() : ListFldIds.FldIds.Trim(new[] { ',' }).Split(',').ToList();
                    string rangeListTitleName = "";
                    if (rt != null)
                    {
                        // Builds one list of item descriptors per sub-table record, with items
                        // ordered by FldOrder.
                        for (int i = 0; i < rt.RecordNum; i++)
                        {
                            var rtitems = new List<object>();
                            foreach (MbRangeItem ri in range.Items.OrderBy(o => o.FldOrder))
                            {
                                RtFld rtf = new RtFld();
                                if (ri.RtfId > 0)
                                {
                                    // Sub-table fields are matched by RtfId among rt.Flds(), and
                                    // the match's name is used below to read each record's value.
                                    rtf = rt.Flds().FirstOrDefault(o => o.RtfId == ri.RtfId);
                                    fldSortName = rtf.FldName;
                                }
                                int dataType = ri.BaseType;
                                if (rtf != null && rtf.SpecialBaseType == CESEnum_SpecialBaseType.BarCode)
                                {
                                    dataType = (int)CESEnum_SpecialBaseType.BarCode;
                                }
                                else if (rtf != null && rtf.SpecialBaseType == CESEnum_SpecialBaseType.DimCode)
                                {
                                    // A sub-table DimCode field is reported as DimCode only when
                                    // its 2D barcode use type is Normal. Otherwise it is reported
                                    // as ProductCode. The main-record branch has no such
                                    // distinction.
                                    dataType = rtf.UseTypeOf2dBarcode == CesEnum_UseTypeOf2dBarcode.Normal ? (int)CESEnum_SpecialBaseType.DimCode : (int)CESEnum_SpecialBaseType.ProductCode;
                                }
                                else if (rtf != null && rtf.SpecialBaseType == CESEnum_SpecialBaseType.Sign)
                                {
                                    dataType = (int)CESEnum_SpecialBaseType.Sign;
                                }
                                // Values are read by field name and record index i.
                                string fldStrVal = rt == null ? "" : rt.FldValue(fldSortName, i);
                                var fldFullVal = fldStrVal;
                                var Path = "";
                                if (rt != null && !string.IsNullOrWhiteSpace(fldSortName))
                                {
                                    if (ri.BaseType == (int)CESEnum_BaseType.Pic)
                                    {
                                        Path = model.QryData.GetPicFldPath(fldStrVal);
                                        if (!string.IsNullOrEmpty(Path))
                                            Path = ServerFilePathToUrl(Util.MapPath(Redirect_Host + Path));
                                    }
                                    else if (ri.BaseType == (int)CESEnum_BaseType.Link || dataType == (int)CESEnum_SpecialBaseType.BarCode)
                                    {
                                        string tmpStr = fldStrVal;
                                        // Unlike the main-record branch, link and barcode values
                                        // are resolved only when the value is non-empty.
                                        if (!string.IsNullOrEmpty(tmpStr))
                                        {
                                            Path = model.QryData.GetLinkFldPath(tmpStr);
                                            if (!string.IsNullOrEmpty(Path))
                                                Path = ServerFilePathToUrl(Util.MapPath(Redirect_Host + Path));
                                            if (!string.IsNullOrEmpty(Path))
                                                fldFullVal = System.IO.Path.GetFileName(Path).Substring(System.IO.Path.GetFileName(Path).IndexOf("_") + 1);
                                        }
                                    }
                                }
                                // The computed style is written back onto the range item. Later
                                // records in the same range therefore reuse the style computed for
                                // the first record.
                                if (string.IsNullOrEmpty(ri.InputStyle))
                                    ri.InputStyle = Util.GetItemSty(rtf.SpecialBaseType, dataType, ri.StdType, ri.StdId, false);
                                // The descriptor has the same shape as the main one. The
                                // differences: hidden comes from the field's UiProp, l is the
                                // item's InputStyle, and rttrcas2 is the per-row link from
                                // GetFldUiProp.
                                rtitems.Add(new { a = dataType, b = ri.ColSpan, aa = false, bb = "", c = (ri.Hidden == 1) || rtf.UiProp.Hidden, d = (ri.HideLabel == 1), e = (ri.ShowType == Enum_MbInventoryItemAdvShowType.Field ? ri.RttId.ToString() + "." + ri.RtfId.ToString() : ri.ItemId.ToString() + "." + ri.ItemId.ToString()), f = string.IsNullOrWhiteSpace(ri.Title) ? ri.fldAliasOrName : ri.Title, g = ri.HeadMark, h = false, i = new { }, j = 0, k = ri.StdType, l = ri.InputStyle, m = ri.ShowType, n = fldStrVal, o = fldFullVal, p = Path, q = true, r = true, s = false, t = false, u = false, v = 0, w = 0, x = ri.ChartId, rttrcas2 = rtf.RtfId > 0 ? rt.GetFldUiProp(rtf.RtfId, i).Link : "", style = ri.Style });
                            }
                            listItems.Add(rtitems);
                        }
                        // The list title field is appended as "." plus its id, so Split('.')[1]
                        // yields the id with an empty table part: id 9 gives ".9", which gives 9.
                        // The entry also goes out in DistincFldIds.
                        if (range.ListTitleFldId > 0)
                        {
                            distinctFldnames.Add("." + range.ListTitleFldId.ToString());
                        }
                        // Builds the per-record list-view values. Each entry holds the id string,
                        // the field name, the raw value and the display text.
                        for (int i = 0; i < rt.RecordNum; i++)
                        {
                            var listDistincItems2 = new List<object>();
                            foreach (string rtfIdName in distinctFldnames)
                            {
                                // Each entry needs a dot, and the part after it is the field id.
                                // An entry without a dot throws IndexOutOfRangeException on [1].
                                int ids = ConvertHelper.ToInt32(rtfIdName.Split('.')[1]);
                                RtFld rtf = new RtFld();
                                if (ids > 0)
                                {
                                    rtf = rt.Flds().FirstOrDefault(o => o.RtfId == ids);
                                    if (rtf != null)
                                    {
                                        // When the title field is found, its name is kept for the
                                        // range's rangeListTitleName output.
                                        if (range.ListTitleFldId == ids)
                                        {
                                            rangeListTitleName = rtf.FldName;
                                        }
                                        var fldRawVal = rt.FldValue(rtf.FldName, i);
                                        // The display text comes from the field's UI properties
                                        // and falls back to the raw value when it is empty.
                                        var fldVal = rt.GetFldUiProp(rtf.FldName, i).Txt;
                                        if (string.IsNullOrEmpty(fldVal))
                                        {
                                            fldVal = fldRawVal;
                                        }
                                        listDistincItems2.Add(new { a = rtfIdName, b = rtf.FldName, c = fldRawVal, d = fldVal });
                                    }
                                }
                            }
                            listDistincItems.Add(listDistincItems2);
                        }
                        // Repeats the same extraction for the grid field ids and collects the
                        // results into opttions.
                        for (int i = 0; i < rt.RecordNum; i++)
                        {
                            var listDistincItems2 = new List<object>();
                            foreach (string rtfIdName in fldnames)
                            {
                                int ids = ConvertHelper.ToInt32(rtfIdName.Split('.')[1]);
                                RtFld rtf = new RtFld();
                                if (ids > 0)
                                {
                                    rtf = rt.Flds().FirstOrDefault(o => o.RtfId == ids);
                                    string fldRawVal = rt.FldValue(rtf.FldName, i);
                                    string fldVal = rt.GetFldUiProp(rtf.FldName, i).Txt;
                                    if (string.IsNullOrEmpty(fldVal))
                                    {
                                        fldVal = fldRawVal;
                                    }
                                    listDistincItems2.Add(new { a = rtfIdName, b = rtf.FldName, c = fldRawVal, d = fldVal });
                                }
                            }
                            opttions.Add(listDistincItems2);
                        }
                    }
                    // Assembles the range entry. c, od and ids are the grid layout's names, widths
                    // and totals, each split on commas. colspans carries the list layout's
                    // FldNames. TabId reads Items[0], so a range with an empty non-null Items list
                    // throws ArgumentOutOfRangeException.
                    items.Add(new
                    {
                        a = range.ColNumEachNum,
                        b = range.DftState,
                        c = string.IsNullOrWhiteSpace(ListFldIds.FldNames) ? new string[0] : ListFldIds.FldNames.Trim(new[] { ',' }).Split(','),
                        xids = fldnames,
                        od = string.IsNullOrWhiteSpace(ListFldIds.Widths) ? new string[0] : ListFldIds.Widths.Trim(new[] { ',' }).Split(','),
                        ids = string.IsNullOrWhiteSpace(ListFldIds.Totals) ? new string[0] : ListFldIds.Totals.Trim(new[] { ',' }).Split(','),
                        colspans = string.IsNullOrWhiteSpace(DistincListFldIds.FldNames) ? new string[0] : DistincListFldIds.FldNames.Trim(new[] { ',' }).Split(','),
                        DistincFldIds = distinctFldnames,
                        fstRowLabel = range.FstRowLabel,
                        hideLabel = range.HideLabel == 1,
                        rangeShowTitle = range.RangeShowTitle == 1,
                        rangeId = "p_" + range.RangeId.ToString(),
                        itemState = new List<object>(),
                        listTitleFldId = range.ListTitleFldId.ToString(),
                        rangeListTitleName = rangeListTitleName,
                        RangeTitle = string.IsNullOrWhiteSpace(range.RangeTitle) ? (rt != null ? rt.TableName : "") : range.RangeTitle,
                        partLayout = FromLayoutUtils.GetPartLayout(range.FldTitlePos),
                        recLayout = range.RecLayout,
                        TabId = range.Items[0].RttId,
                        layout = rt == null ? 1 : rt.LayoutStyle,
                        itemStateMain = rt == null ? mainTabColAndStat : listItems,
                        opttions = opttions,
                        distinctItems = listDistincItems,
                        rightExceeds = rightExceeds,
                        showType = (int)range.ShowType,
                        tabTd=range.TabId,
                        leftFixColNum = range.LeftFixColNum,
                        style = range.Style
                    });
                }
            }
            var groups = new List<object>();
            // All ranges go into a single group. Print scenarios are tagged "_prt", and every
            // other scenario is tagged with its TId.
            groups.Add(new { style = "solid", partLayout = "top", multiFldsWidths = new List<object>(), hideSubTabsByFilter = false, DistincListArra = items, rangeScrenType = scenario.ScenarioType == Enum_ScenarioType.Print ? "_prt" : scenario.TId.ToString(), showType = scenario.ShowType, vId = "" });
            showType = (int)scenario.ShowType;
            IconProp icon;
            // The icon comes from the function's IconProp JSON. A blank value gives a default
            // IconProp.
            if (!string.IsNullOrWhiteSpace(funcInfo.IconProp))
            {
                icon = ConvertHelper.ToJsonObj<IconProp>(funcInfo.IconProp);
            }
            else
            {
                icon = new IconProp();
            }
            // Applied to funcInfo before its ESWaterMarking is sent back in the response.
            MakeWaterMarkingWrapper(funcInfo);
            //输入格式化
            List<cESQryFld> configFlds = new List<cESQryFld>();
            // Collects formatting config from the main query and every sub-table: DateTime fields,
            // Trigger fields, and any field that has a DataFormat.
            configFlds.AddRange(model.QryData.Qry20.Flds.Where(fld => fld.BaseType == CESEnum_BaseType.DateTime || fld.BaseType == CESEnum_BaseType.Trigger || !string.IsNullOrEmpty(fld.DataFormat)));
            foreach (var subTabQry in model.QryData.Qry20.SubTabs)
            {
                configFlds.AddRange(subTabQry.Flds.Where(fld => fld.BaseType == CESEnum_BaseType.DateTime || fld.BaseType == CESEnum_BaseType.Trigger || !string.IsNullOrEmpty(fld.DataFormat)));
            }
            // This projection is lazy. DataFormat XML is parsed by DataFmtParam.FromXmlString only
            // when the result is enumerated, which happens during serialization.
            var cfgFlds = (
                        from fld in configFlds
                        select new
                        {
                            a = fld.FldId,
                            b = string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias,
                            c = fld.BaseType,
                            d = fld.SpecialBaseType,
                            e = !string.IsNullOrEmpty(fld.DataFormat) ? DataFmtParam.FromXmlString(fld.DataFormat, false) : null
                        }
                );

            // dft is 1 when the function fills directly and 2 otherwise. The computed formatting
            // list is sent as configFlds, while cfgFlds and showCfgFlds go out as empty lists.
            return Api(new
            {
                showCfgFlds = new List<object>(),
                cfgFlds = new List<object>(),
                dft = funcInfo.DirectFill ? 1 : 2,
                menuId = "",
                icon = icon.icon,
                iconProp = icon.iconProp,
                linkId = funcInfo.LinkId,
                funcName = funcInfo.FuncName,
                showType = showType,
                rangeData = groups,
                tableKeyAndContent = new { },
                beforeActionEventKey = funcInfo.LinkName,
                keyStates = new List<object>(),
                rightSurplusFlds = new List<object>(),
                columnDefs = new List<object>(),
                orderbys = new List<object>(),
                bottomData = "",
                isOuterLink = funcInfo.IsOuterLink,
                LinkUserId = funcInfo.LinkUserId,
                linkUserName = funcInfo.LinkUserName,
                varHidden = false,
                isMainPostEvent = false,
                JsConfg = JsConfg,
                visitJsApiInfo = new List<object>(),
                WaterMarking = funcInfo.ESWaterMarking,
                WaterMarkingUseRang = funcInfo.WaterMarkingUseRange,
                WaterMarkingUseType=funcInfo.WaterMarkingUseType,
                configFlds = cfgFlds

            });
        }

        /// <summary>
        /// Opens a link in one cell of the cached query data, identified by table id, field id and
        /// row index. It depends on ShowQry or GetQryInventory having stored "QryData".
        /// </summary>
        [HttpPost]
        public ApiResult QryOpenLink()
        {
            int dtId = ConvertHelper.ToInt32(Request["dtId"]);
            int fldId = ConvertHelper.ToInt32(Request["fldId"]);
            int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
            ESQryData qry = Cache.Get<ESQryData>("QryData");
            if (qry == null)
            {
                return Api(-1, mRm.GetString("R83186", "连接不存在"));
            }
            string qryStyle = ""; 
            // OpenLink fills qryStyle through ref. A value other than "" or "0" names a target
            // that must pass HasFuncNotWithUser. If it does not, the call returns the R212 error
            // instead of the link result.
            object api = qry.OpenLink(HttpContext, dtId, fldId, rowIndex, Session, ref qryStyle);
            if (!qryStyle.Equals("") && !qryStyle.Equals("0") && !MbFormHelper.HasFuncNotWithUser(qryStyle, st))
            {
                return Api(-1, mRm.GetString("R212", "链接模板未设置为手机应用模块"));
            }
            return Api(api);
        }

        /// <summary>
        /// get inventory info
        /// </summary>
        [VisitorAttribute]
        public ApiResult GetQryInventoryStyle()
        {
            // The "url" request value is passed to AddJsConfgOnForm when the JS config is built.
            int id = ConvertHelper.ToInt32(Request["id"]);
            string qryId = Request["qryId"];
            int dgn = ConvertHelper.ToInt32(Request["dgn"]);
            string cnt = Request["url"];

            MbFuncInfoRepository funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st,"");
            // Looks up the function info by function id when qryId is blank, and otherwise by the
            // query id used as the link id.
            MbFuncInfo d = string.IsNullOrWhiteSpace(qryId) ? funcInfoRepo.GetOne(id) : funcInfoRepo.GetFuncInfoByLinkId(qryId);

            //直接访问
            if (d.FuncId == 0)
            {
                InitFormOrQryFunc(qryId, true, true);
                d = funcInfoRepo.GetFuncInfoByLinkId(qryId);
            }

            //非登录用户访问
            if (!IsLogin && !d.Visitor)
            {
                EchoError(-1, mRm.GetString("R83186", "连接不存在"));
            }

            ESQryRepo repo = new ESQryRepo();
            repo.Connect(st,"");
            // LinkId must be a numeric query id, or int.Parse throws FormatException.
            cESQry qry = repo.GetOne(int.Parse(d.LinkId));

            //service
            var groups = new List<object>();
            var cols = new List<object>();
            foreach (cESQryFld qryf in qry.Flds)
            {
                cols.Add(new { a = qryf.BaseType, b = qryf.FldName, c = 0, d = qryf.FldId, e = qryf.DtId.ToString() + "." + qryf.FldId.ToString(), f = qryf.FldName, g = 0, h = new List<object>(), i = qryf.StdId, j = 0, kk = 1, k = qryf.DtId });
            }
            // The main group uses ktwp 1 and the first field's DtId, or 0 when the query has no
            // fields. Sub-table groups use ktwp 2. Each column's e key is "DtId.FldId", and kk
            // repeats the group kind.
            groups.Add(new { dtId = qry.Flds.Count > 0 ? qry.Flds[0].DtId : 0, dtName = qry.Name, ktwp = 1, flds = cols });
            foreach (cESQrySubTab subtab in qry.SubTabs)
            {
                cols = new List<object>();
                foreach (cESQryFld qryf in subtab.Flds)
                {
                    cols.Add(new { a = qryf.BaseType, b = qryf.FldName, c = 0, d = qryf.FldId, e = qryf.DtId.ToString() + "." + qryf.FldId.ToString(), f = qryf.FldName, g = 0, h = new List<object>(), i = qryf.StdId, j = 0, kk = 2, k = qryf.DtId });
                }
                groups.Add(new { dtId = subtab.DtId, dtName = subtab.DtName, ktwp = 2, flds = cols });
            }

            MakeWaterMarkingWrapper(d);
            // After the wrapper runs, the watermark word is passed through Desc2Spec_ with the
            // function's link type and link id.
            d.ESWaterMarking.WaterMarking.Word = Desc2Spec_(d.LinkType, d.LinkId, d.ESWaterMarking.WaterMarking.Word);
            var inventoryListRepo = new MbInventoryListRepository(st);
            MbInventoryList inventory = inventoryListRepo.GetOne(d.FormList);
            // A missing list layout becomes an empty MbInventoryList, so the items and ItemAdvs
            // loops below still run.
            inventory = inventory == null ? new MbInventoryList() : inventory;
            // Unset (zero) title, icon and location field ids become empty strings instead of "0".
            ListSpec listSpec = new ListSpec
            {
                coln = inventory.ColNumEachRow,
                hideLabel = false,
                iconFld = inventory.IconFldId == 0 ? "" : inventory.IconFldId.ToString(),
                locFld = inventory.LocFldId == 0 ? "" : inventory.LocFldId.ToString(),
                id = "",
                name = "",
                partLayout = FromLayoutUtils.GetPartLayout(inventory.FldTitlePos),
                titleFld = inventory.TitleFldId == 0 ? "" : inventory.TitleFldId.ToString(),
                typ = ((int)inventory.ShowType).ToString(),
                multiFldArrange = (int)inventory.MultiFldArrange,
                containTitle = inventory.ContainTitle,
            };
            //如果一个列表都没有设置就设置一列
            if (inventory.Items.Count == 0 && qry.Flds.Count > 0)
            {
                // With no configured items, the first three query fields (or fewer) are added in
                // memory only, and the layout is cached under "MbQryList-db-qryId" with the
                // argument 5. GetQryInventory reads this key in designer mode.
                foreach (cESQryFld fld in qry.Flds.Take(3))
                {
                    inventory.Items.Add(new MbInventoryItem
                    {
                        ListId = d.FormList,
                        FldId = fld.FldId,
                        FldName = fld.FldName,
                        TabId = fld.DtId,
                    });
                }
                WebCache.Set("MbQryList-" + st.db + "-" + qryId, inventory, 5);
            }
            // Otherwise the layout is cached only when the key is absent, so this call leaves an
            // existing cached layout in place.
            if (WebCache.Get<MbInventoryList>("MbQryList-" + st.db + "-" + qryId) == null)
            {
                WebCache.Set("MbQryList-" + st.db + "-" + qryId, inventory, 5);
            }
            // Sorts the items by use type. Data fields become filters, with UseText set for
            // system-variable values. Stat fields become totals, and every other type becomes a
            // description field.
            foreach (MbInventoryItem item in inventory.Items)
            {
                if (item.UseType == Enum_MbFldUseType.DataFld)
                {
                    listSpec.filterFlds.Add(new FilterFld { FldId = item.FldId.ToString() });
                }
                else if (item.UseType == Enum_MbFldUseType.DataFldUseSysVarValues)
                {
                    listSpec.filterFlds.Add(new FilterFld { FldId = item.FldId.ToString(), UseText = true });
                }
                else if (item.UseType == Enum_MbFldUseType.StatFld)
                {
                    listSpec.totalFlds.Add(item.FldId.ToString());
                }
                else
                {
                    listSpec.descFlds.Add(item.FldId.ToString());
                }
            }

            #region itemAdv
            if (inventory.ItemAdvs != null)
            {
                foreach (MbInventoryItemAdv advItem in inventory.ItemAdvs)
                {
                    // The label keeps only the text after the first dot, so "Orders.Amount"
                    // becomes "Amount". The id is "TabId.FldId".
                    listSpec.items.Add(
                        new PartItem
                        {
                            colSpan = advItem.ColSpan,
                            label = advItem.Title.Contains(".") ? advItem.Title.Split('.')[1] : advItem.Title,
                            id = advItem.TabId + "." + advItem.FldId,
                            hideLabel = advItem.HideLabel == 1,
                            typ = advItem.ShowType,
                            sysVar = advItem.SysVar,
                            style = advItem.Style
                        }
                    );
                }
            }

            #endregion

            var JsConfg = AddJsConfgOnForm(st, true, false, cnt);
            return Api(new
            {
                linkId = d.LinkId,
                funcName = d.FuncName,
                formStyle = listSpec,
                linkName = d.LinkName,
                groups = groups,
                WaterMarking = d.ESWaterMarking,
                WaterMarkingUseRang = d.WaterMarkingUseRange,
                WaterMarkingUseType = d.WaterMarkingUseType,
                JsConfg = JsConfg,
                vDefaultEditPC = st.loginInfo.loginType == CESEnum_LoginType.UsePhoneApplet,
            });
        }

        /// <summary>
        /// get inventory info
        /// </summary>
        /// <param name="id">primary key</param>
        [VisitorAttribute]
        public ApiResult GetQryInventoryTotal(int id, List<int> flds, string filter, string filterList, List<MbListFilter> filters = null, int dgn = 0)
        {
            // Designer mode (dgn 1) is honored only for designers. Every denial or missing query
            // in this method returns an empty Api() rather than an error.
            if (!st.loginInfo.isDesigner)
            {
                dgn = 0;
            }
            if (id == 0)
            {
                return Api();
            }
            MbFuncInfoRepository funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st,"");
            MbFuncInfo funcInfo = funcInfoRepo.GetFuncInfoByLinkId(id.ToString());
            //非登录用户访问
            if (!IsLogin && !funcInfo.Visitor)
            {
                return Api();
            }
            // The user id is 0 in designer mode and for phone applet logins, and phone applet
            // logins must first pass HasAuthByWxMpMenu. Otherwise the logged-in user's id is
            // passed to GetOne.
            int userId = dgn == 1 ? 0 : UserId;
            if (st.loginInfo.loginType == CESEnum_LoginType.UsePhoneApplet)
            {
                if (!HasAuthByWxMpMenu(funcInfo.LinkId))
                {
                    return Api();
                }
                userId = 0;
            }
            ESQryRepo repo = new ESQryRepo();
            repo.Connect(st,"");
            cESQry qry = repo.GetOne(id, true, userId);
            if (qry == null)
            {
                EchoError(repo);
            }
            if (qry.Id == 0)
            {
                return Api();
            }

            // The posted filter list becomes condition XML, and EsFuncBook.ToFilterCond adds the
            // structured filters to it. Unbalanced brackets give an empty result.
            FiltersModel filterL = ConvertHelper.ToJsonObj<FiltersModel>(filterList);
            string filterCond = GetCondFilter(qry, filterL);
            EsFuncBook.ToFilterCond(qry, filters, ref filterCond);
            if (!Pubfunc.AreBracketMatched(filterCond))
                return Api();
            // A query set to show data only under a filter returns nothing when no keyword and no
            // condition are given.
            if (qry.ShowByFilter && string.IsNullOrEmpty(filter) && string.IsNullOrEmpty(filterCond))
                return Api();
            int count = 0;
            string msg = "";
            // The same GetData call that GetQryInventory uses passes pageSize and pageId in these
            // positions. Here they are 0 and 1, and the call also passes flds and a trailing true.
            IESRecordset rs = repo.GetData(qry, ref count, ref msg, 0, 1, filterCond, "", false, "", CESEnum_OrdType.Asc, filter.ToKeywordFilter(), 0, 0, "", "", flds, true);
            if (rs == null)
            {
                EchoError(repo);
            }
            DataTable dt = rs.ToDataTable();
            return Api(dt);
        }

        /// <summary>
        /// get inventory info
        /// </summary>
        [VisitorAttribute]
        public ApiResult GetQryInventory(List<MbListFilter> filters = null)
        {
            // Paging, keyword and filter-list values come from the request form instead of
            // parameters. Only filters is bound as an argument.
            int id = ConvertHelper.ToInt32(Request["id"]);
            int pageId = ConvertHelper.ToInt32(Request["pageId"]);
            string filter = Request["filter"];
            string filterList = Request["filterList"];
            int pageSize = ConvertHelper.ToInt32(Request["pageSize"]);
            int dgn = ConvertHelper.ToInt32(Request["dgn"]);
            if (!st.loginInfo.isDesigner)
            {
                dgn = 0;
            }
            if (id == 0)
            {
                return Api();
            }
            MbFuncInfoRepository funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st,"");
            MbFuncInfo funcInfo = funcInfoRepo.GetFuncInfoByLinkId(id.ToString());

            //非登录用户访问
            if (!IsLogin && !funcInfo.Visitor)
            {
                // A function not open to visitors reports an error through EchoError for anonymous
                // callers.
                EchoError(-1, mRm.GetString("R83186", "连接不存在"));
            }
            int userId = dgn == 1 ? 0 : UserId;
            if (st.loginInfo.loginType == CESEnum_LoginType.UsePhoneApplet)
            {
                if (!HasAuthByWxMpMenu(funcInfo.LinkId))
                {
                    EchoError(-1, mRm.GetString("R84061", "您没有此操作权限"));
                }
                userId = 0;
            }
            MbInventoryList inventory = null;
            ESQryRepo repo = new ESQryRepo();
            repo.Connect(st,"");
            cESQry qry = repo.GetOne(int.Parse(funcInfo.LinkId), true, userId);
            if (qry == null)
            {
                EchoError(repo);
            }

            if (qry.Id == 0)
            {
                return Api();
            }

            #region 显示列
            // In designer mode the layout comes from the cache key that GetQryInventoryStyle
            // writes. It may be null, and AppendInfo then falls back to the first three fields.
            if (dgn == 1)
            {
                inventory = CacheHelper.Get<MbInventoryList>("MbQryList-" + st.db + "-" + id.ToString());
            }
            else
            {
                var inventoryListRepo = new MbInventoryListRepository(st);
                inventory = inventoryListRepo.GetOne(funcInfo.FormList);
                if (inventory == null)
                {
                    EchoError(inventoryListRepo);
                }
                // An empty stored layout is filled with the first three field ids, and its
                // ItemAdvs are cleared before it is saved. Unlike GetQryInventoryStyle, this
                // change is persisted. A query with no fields returns an empty page with
                // totalCount 0.
                if (inventory.Items.Count == 0)
                {
                    if (qry != null && qry.Flds.Count > 0)
                    {
                        foreach (int fld in qry.Flds.Select(o => o.FldId).Take(3))
                        {
                            inventory.Items.Add(new MbInventoryItem()
                            {
                                ListId = funcInfo.FormList,
                                FldId = fld
                            });
                        }
                        inventory.ItemAdvs.Clear();
                        if (!inventoryListRepo.Save(inventory))
                        {
                            EchoError(inventoryListRepo);
                        }
                    }
                    else
                    {
                        return Api(new { data = new ArrayList(), totalCount = 0 });
                    }
                }
            }
            #endregion

            ESQryData data = new ESQryData(thisConn);
            // Init gets user id 0 and a true flag in designer mode. Otherwise it gets the
            // logged-in user.
            if (!data.Init(id, dgn == 0 ? st.loginInfo.userId : 0, dgn == 1))
            {
                return Api(-1, data.ErrInfo.ErrDescription);
            }
            // This replaces any data ShowQry cached, so a later QryOpenLink works against this
            // list's data.
            Cache.Set("QryData", data);

            FiltersModel filterL = ConvertHelper.ToJsonObj<FiltersModel>(filterList);
            string filterCond = GetCondFilter(qry, filterL);
            EsFuncBook.ToFilterCond(qry, filters, ref filterCond);
            if (!Pubfunc.AreBracketMatched(filterCond))
                return Api(-1, mRm.GetString("R84730", "查找条件中的括号不匹配"));
            int totalCount = 0;
            string msg = "";
            DataTable dt = new DataTable();
            // Rows are fetched only when the query does not require a filter, or when a keyword or
            // condition is present. Otherwise dt stays an empty table and totalCount stays 0.
            if (!qry.ShowByFilter || !string.IsNullOrEmpty(filter) || !string.IsNullOrEmpty(filterCond))
            {
                dt = repo.GetData(qry, ref totalCount, ref msg, pageSize, pageId, filterCond, "", false, "", CESEnum_OrdType.Asc, filter.ToKeywordFilter(), 0, 0, "", "").ToDataTable();
            }
            var obj = AppendInfo(dt, inventory, qry, totalCount);

            //获取需要拨打电话的字段列表
            HashSet<int> telRtfIds = funcInfoRepo.GetTelRtfIds(funcInfo.FuncId);

            // The tel field id set is added under telRtfIds, and then again under telRftIds
            // together with JsConfg.
            obj = Util.Mixin(obj, new { telRtfIds = telRtfIds });
            var JsConfg = AddJsConfgOnForm(st, true, false, "");

            obj = Util.Mixin(obj, new { telRftIds = telRtfIds, JsConfg = JsConfg });
            return Api(obj);
        }

        /// <summary>
        /// Turns the front end's filter list into condition XML: one cond element per filter inside
        /// a filter element. A null or empty list returns "". Each fid is "dtId.fldId", for example
        /// "7.3". The table and field are resolved against the main data source first and then
        /// against the sub-tables.
        /// </summary>
        private string GetCondFilter(cESQry qry, FiltersModel filters)
        {
            if (filters == null || filters.list.Count == 0)
                return string.Empty;
            XmlDocument doc = new XmlDocument();
            XmlElement elem = doc.CreateElement("filter");
            foreach (FilterModel filter in filters.list)
            {
                // fid must contain a dot with numeric parts, or indexing and int.Parse throw.
                var it = filter.fid.Split('.');
                int dtId = int.Parse(it[0]);
                string dtName = "";
                if (qry.Ds.DtId == dtId)
                {
                    dtName = qry.Ds.DtName;
                }
                else
                {
                    dtName = qry.SubTabs.Where(t => t.DtId == dtId).Select(t => t.DtName).FirstOrDefault();
                }
                int fldId = int.Parse(it[1]);
                cESQryFld qryFld = null;
                if (qry.Ds.DtId == dtId)
                {
                    qryFld = qry.Flds.Where(f => f.FldId == fldId).FirstOrDefault();
                }
                else
                {
                    qryFld = qry.SubTabs.Where(t => t.DtId == dtId).Select(t => t.Flds.Where(f => f.FldId == fldId).FirstOrDefault()).FirstOrDefault();
                }
                // The op, value, brackets and logic are copied from the filter unchanged. type and
                // itemData are fixed at "0", and v2 defaults to "".
                XmlElement cond = doc.CreateElement("cond");
                cond.SetAttribute("rttId", dtId);
                cond.SetAttribute("rtTName", dtName);
                cond.SetAttribute("rtfId", qryFld.FldId);
                cond.SetAttribute("rtfName", qryFld.FldName);
                cond.SetAttribute("op1", filter.op);
                cond.SetAttribute("type", "0");
                cond.SetAttribute("itemData", "0");
                cond.SetAttribute("dataType", (int)qryFld.BaseType);
                cond.SetAttribute("v1", filter.v);
                cond.SetAttribute("v2", "");
                cond.SetAttribute("leftBracket", filter.leftBracket);
                cond.SetAttribute("rightBracket", filter.rightBracket);
                cond.SetAttribute("logic", filter.logic);
                // For DateTime fields with =, >, <, >= or <=, v is also copied into v2. All other
                // ops keep v2 empty.
                if (qryFld.BaseType == CESEnum_BaseType.DateTime)
                {
                    if (filter.op == "=" || filter.op == ">" || filter.op == "<"
                        || filter.op == ">=" || filter.op == "<=")
                    {
                        cond.SetAttribute("v2", filter.v);
                    }
                }

                elem.AppendChild(cond);
            }

            // Only the filter element's markup is returned, for example <filter><cond rttId="7"
            // .../></filter>. The document is used only as the element factory.
            return elem.OuterXml;
        }

        /// <summary>
        /// Reshapes a query DataTable for the list view. It keeps only the fields the layout shows,
        /// renames them to "F"+FldId, and adds an allFlds JSON column. It also gathers picture
        /// paths, link descriptions and locations for the rows on the page.
        /// </summary>
        public object AppendInfo(DataTable dt, MbInventoryList inventoryList, cESQry qry, int totalCount)
        {
            // With no layout, a default of the first three query fields is used, the same fallback
            // as GetQryInventory.
            if (inventoryList == null)
            {
                inventoryList = new MbInventoryList();
                if (qry != null && qry.Flds.Count > 0)
                {
                    foreach (cESQryFld fld in qry.Flds.Take(3))
                    {
                        inventoryList.Items.Add(new MbInventoryItem()
                        {
                            ListId = 0,
                            FldId = fld.FldId,
                            FldName = fld.FldName,
                            TabId = fld.DtId
                        });
                    }
                }
            }

            List<int> fldList = new List<int>();
            // Summary-bar lists take their fields from the Field-type advanced items. Every other
            // show type takes them from the plain items. Title, icon, location and stat fields are
            // added in either case.
            if (inventoryList.ShowType == Enum_MbInventoryShowType.ListPlusSummaryBar)
            {
                foreach (MbInventoryItemAdv item in inventoryList.ItemAdvs)
                {
                    if (item.ShowType == Enum_MbInventoryItemAdvShowType.Field && item.FldId > 0)
                    {
                        fldList.Add(item.FldId);
                    }
                }
            }
            else
            {
                foreach (MbInventoryItem item in inventoryList.Items)
                {
                    if (item.FldId > 0)
                    {
                        fldList.Add(item.FldId);
                    }
                }
            }
            if (inventoryList.TitleFldId > 0)
            {
                fldList.Add(inventoryList.TitleFldId);
            }
            if (inventoryList.IconFldId > 0)
            {
                fldList.Add(inventoryList.IconFldId);
            }
            if (inventoryList.LocFldId > 0)
            {
                fldList.Add(inventoryList.IconFldId);
            }
            foreach (MbInventoryItem item in inventoryList.Items)
            {
                if (item.UseType == Enum_MbFldUseType.StatFld)
                {
                    fldList.Add(item.FldId);
                }
            }

            var mainTabHiddenFlds = new List<string>();
            var fileFlds = new List<string>();
            var linkFlds = new List<string>();
            // Hidden fields that are selected keep their columns, but their values are blanked in
            // every row further down.
            foreach (cESQryFld fld in qry.Flds.Where(f => f.Hidden && fldList.Contains(f.FldId)))
            {
                mainTabHiddenFlds.Add("F" + fld.FldId);
            }
            var validFlds = qry.Flds.Where(f => fldList.Contains(f.FldId));

            // Display names (alias or field name) map to "F"+FldId, ignoring case. Two selected
            // fields with the same display name make ToDictionary throw ArgumentException.
            var fld2FldName = validFlds.ToDictionary(f => string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, f => "F" + f.FldId, StringComparer.OrdinalIgnoreCase);
            var colNames = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // allFlds is mapped to itself so the rename pass keeps it.
            dt.Columns.Add("allFlds");
            fld2FldName.Add("allFlds", "allFlds");

            // 处理rowConfig
            if (dt.Columns.Contains("_rcId"))
            {
                // The row config id column, when present, is renamed to "rc".
                fld2FldName.Add("_rcId", "rc");
            }
            // This map covers every query field, not only the selected ones. Each row's allFlds
            // therefore holds all field values keyed "F"+FldId, which ShowQry parses back.
            var fldName2fldId = qry.Flds.ToDictionary(f => string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, f => "F" + f.FldId, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow row = dt.Rows[i];
                var dic = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (DataColumn col in dt.Columns)
                {
                    if (fldName2fldId.ContainsKey(col.ColumnName))
                    {
                        dic.Add(fldName2fldId[col.ColumnName], row[col.ColumnName]);
                    }
                }
                row["allFlds"] = JsonConvert.SerializeObject(dic, Util._jsonSerializerSettings);
            }

            // colNames was captured before allFlds was added. Columns missing from the map are
            // dropped, and the rest are renamed: "Amount" for field 5 becomes "F5".
            foreach (string colName in colNames)
            {
                if (!fld2FldName.ContainsKey(colName))
                {
                    dt.Columns.Remove(colName);
                }
                else
                {
                    dt.Columns[colName].ColumnName = fld2FldName[colName];
                }
            }

            // Column metadata for the selected fields uses the same a to e shape as ShowQry's
            // configFlds, but it is materialized here with ToList.
            var cols = (from fld in validFlds
                        select new
                        {
                            a = fld.FldId,
                            b = string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias,
                            c = fld.BaseType,
                            d = fld.SpecialBaseType,
                            e = !string.IsNullOrEmpty(fld.DataFormat) ? DataFmtParam.FromXmlString(fld.DataFormat, false) : null
                        }
                ).ToList();

            // Only visible picture and link fields are collected for path and link lookup.
            foreach (cESQryFld fld in validFlds)
            {
                if (!fld.Hidden)
                {
                    if (fld.BaseType == CESEnum_BaseType.Pic)
                    {
                        fileFlds.Add("F" + fld.FldId);
                    }
                    if (fld.BaseType == CESEnum_BaseType.Link)
                    {
                        linkFlds.Add("F" + fld.FldId);
                    }
                }
            }
            var fileNames = new List<string>();
            var fileTitleNames = new List<string>();
            var linkNames = new List<string>();
            // Locations are fetched only for plain List layouts that have a location field. This
            // reads each row's "rc" column, so the data must include _rcId.
            bool supportGetLocation = inventoryList.ShowType == Enum_MbInventoryShowType.List && inventoryList.LocFldId > 0;

            for (int j = 0; j < dt.Rows.Count; j++)
            {
                var row = dt.Rows[j];
                foreach (string fld in mainTabHiddenFlds)
                {
                    row[fld] = DBNull.Value;
                }
                foreach (string fld in fileFlds)
                {
                    // Non-empty values from all rows are pooled, so a single batch call resolves
                    // every picture or link on the page.
                    if (!string.IsNullOrEmpty(row[fld].ToString()))
                        fileNames.Add(row[fld].ToString());
                }
                foreach (var fld in linkFlds)
                {
                    if (!string.IsNullOrEmpty(row[fld].ToString()))
                        linkNames.Add(row[fld].ToString());
                }

                if (supportGetLocation)
                {
                    fileTitleNames.Add(row["rc"].ToString());
                }
            }

            Object files = null;
            if (fileNames.Count > 0)
            {
                files = GetPicFldPath(fileNames);
            }

            Object linksAndDesc = null;
            if (linkNames.Count > 0)
            {
                // Each link gets an entry with the key, an MD5 of the key plus the session id, and
                // the looked-up value.
                var linkDics = CacheHelper.GetLinks(st, linkNames);
                linksAndDesc = linkDics.Keys.Select(t => new
                {
                    a = t,
                    b = Util.Md5(t + st.loginInfo.sesId),
                    c = linkDics[t]
                });
            }
            Object location = null;
            if (supportGetLocation)
            {
                ESLocationRepo locationRepo = new ESLocationRepo();
                locationRepo.Connect(st, "");
                // Locations are looked up by the comma-joined row ids and the location field. The
                // result maps each key to its latitude and longitude.
                location = (from v in locationRepo.GetLocations(string.Join(",", fileTitleNames), inventoryList.LocFldId) select v)
                                 .ToDictionary(t => t.Key, v => new { lat = v.Value.Latitude, lng = v.Value.Longitude });
            }
            return new { data = dt, cols = cols, files = files, linksAndDesc = linksAndDesc, location = location, totalCount = totalCount };
        }
    }
}
