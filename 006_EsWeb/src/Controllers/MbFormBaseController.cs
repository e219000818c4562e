/*
 * Serves as a base for mobile form and query API controllers. It builds page-level JS-API
 * signatures for the Wx, Ding and Fs client environments, prepares watermark images, and seeds
 * inventory (list) column layouts from list items. It also registers form or query function
 * entries, resolves picture numbers to local image URLs, and picks base types and display styles
 * for fields. Most methods read the inherited connection state `st` and open their own
 * repositories on it. AddJsConfgOnForm is the one that drives the three signature helpers.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Fleck;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;
using Microsoft.AspNetCore.Mvc;
using System.ServiceModel;
using SoapCore;

using Newtonsoft.Json;

using EsWeb.Models;


namespace EsWeb.Controllers
{
    public class MbFormBaseController : iESWebBaseApiController
    {
        #region DeviceProp
        /// <summary>
        /// Asks the Wx helper registered for agentId to sign the given page URL. An agentId of 0,
        /// or no helper found, gives an empty string, and the error text StateManager writes is
        /// ignored.
        /// </summary>
        protected string _GetWxConfigInfo(int agentId, string url)
        {
            string jsApiSignature = "";
            if (agentId != 0)
            {
                string error = "";
                var wxHelper = StateManager.GetWxHelper(agentId, ref error);
                if (wxHelper != null)
                    jsApiSignature = wxHelper.GetJsApiSignature(url);
            }
            return jsApiSignature;
        }
        /// <summary>
        /// Follows the same pattern as the Wx variant, using the Ding helper keyed by a long
        /// agentId.
        /// </summary>
        protected string _GetDingConfigInfo(long agentId, string url)
        {
            string jsApiSignature = "";
            if (agentId != 0)
            {
                string error = "";
                var dingHelper = StateManager.GetDingHelper(agentId, ref error);
                if (dingHelper != null)
                    jsApiSignature = dingHelper.GetJsApiSignature(url);
            }
            return jsApiSignature;
        }
        /// <summary>
        /// Looks up the Fs helper by appId rather than an agent id. Only an exactly empty appId
        /// skips the lookup, so a null appId is still passed to StateManager.
        /// </summary>
        protected string _GetFsConfigInfo(string appId, string url)
        {
            string jsApiSignature = "";
            if (appId != "")
            {
                string error = "";
                var fsHelper = StateManager.GetFsHelperByAppId(appId, ref error);
                if (fsHelper != null)
                    jsApiSignature = fsHelper.GetJsApiSignature(url);
            }
            return jsApiSignature;
        }
        #endregion
        /// <summary>
        /// Makes sure func has a watermark object and turns its stored image path into a URL. A
        /// blank path is normalised to "". Otherwise the file is renamed to carry a ".png"
        /// extension when no such file exists yet, and the URL always points at the ".png" name.
        /// </summary>
        protected void MakeWaterMarkingWrapper(MbFuncInfo func)
        {
            func.ESWaterMarking = func.ESWaterMarking == null ? new ESWaterMarking() : func.ESWaterMarking;
            var imgPath = func.ESWaterMarking.WaterMarking.ImagePath;
            if (!string.IsNullOrWhiteSpace(imgPath))
            {
                if (!System.IO.File.Exists(imgPath + ".png"))
                {
                    System.IO.File.Move(imgPath, imgPath + ".png");
                    System.IO.File.Delete(imgPath);
                }
                imgPath += ".png";

                func.ESWaterMarking.WaterMarking.ImagePath = ServerFilePathToUrl(imgPath);
            }
            else func.ESWaterMarking.WaterMarking.ImagePath = "";
        }
        /// <summary>
        /// Builds the advanced item layout of an inventory from list items that have
        /// CustomContentInnerSpec set. This runs only when the inventory has no plain Items and no
        /// ItemAdvs yet, so an existing layout is never overwritten.
        /// </summary>
        protected void SyncCustomContentTable(MbInventoryList inventory, ESRtTables tableList)
        {
            var spList = new MbListItemRepository(st).GetAll(inventory.ListId).Where(o => !string.IsNullOrWhiteSpace(o.CustomContentInnerSpec)).ToList();
            if (spList.Count > 0 && inventory.Items.Count == 0)
            {
                if (inventory.ItemAdvs == null || inventory.ItemAdvs.Count == 0)
                {
                    if (inventory.ItemAdvs == null)
                        inventory.ItemAdvs = new List<MbInventoryItemAdv>();
                    // Maps each field's BaseFldId to its runtime Id across every table.
                    // Dictionary.Add throws if two fields share a BaseFldId.
                    Dictionary<int, int> ioMap = new Dictionary<int, int>();
                    foreach (var rtt in tableList)
                    {
                        foreach (var f in rtt.Fields)
                        {
                            ioMap.Add(f.BaseFldId, f.Id);
                        }
                    }
                    foreach (MbListItem sp in spList)
                    {
                        // Spec and content are parallel comma-separated lists: entry j of each
                        // describes the same column, so content must have at least as many entries
                        // as spec.
                        var spItems = sp.CustomContentInnerSpec.Split(',');
                        var spContents = sp.CustomContent.Split(',');
                        for (var j = 0; j < spItems.Length; j++)
                        {

                            // For example, spec entry "{3.17}" loses its braces to become "3.17",
                            // and the part after the dot gives field id 17. An entry with no dot
                            // makes the [1] index throw.
                            int fldId = ConvertHelper.ToInt32(spItems[j].TrimStart('{').TrimEnd('}').Split('.')[1]);
                            string fldTitle = spContents[j].TrimStart('{').TrimEnd('}');
                            // Spec entries whose field id has no runtime field are skipped, but
                            // OrdNum still follows j + 1, so ordinals can have gaps.
                            if (ioMap.ContainsKey(fldId))
                            {
                                // A positive mapped id shows as a field, otherwise as label and
                                // value. SysVar is filled only when the title starts with
                                // "sysVar.".
                                inventory.ItemAdvs.Add(new MbInventoryItemAdv() { FldId = ioMap[fldId], ListId = inventory.ListId, OrdNum = j + 1, SysVar = fldTitle.StartsWith("sysVar.") ? fldTitle : "", Title = fldTitle, ShowType = (ioMap[fldId] > 0 ? Enum_MbInventoryItemAdvShowType.fld : Enum_MbInventoryItemAdvShowType.labelAndVal), HideLabel = 0, FontSize = 10, Align = "left", ColSpan = 1 });

                            }

                        }
                    }
                    // Saves only when at least one column was produced. Setting the columns per
                    // row to the column count puts all columns in one row appended to the status.
                    if (inventory.ItemAdvs.Count > 0)
                    {
                        inventory.ColNumEachRow = inventory.ItemAdvs.Count;
                        inventory.ShowType = Enum_MbInventoryShowType.appendToStau;
                        inventory.FldTitlePos = Enum_RangeFldTitlePos.left;
                        new MbInventoryListRepository(st, false).Save(inventory);
                    }
                }
            }

        }
        /// <summary>
        /// For each query-type business object, sets RtId to the Id of the query whose ObjId
        /// matches. Other objects and unmatched queries keep their RtId. All queries are loaded
        /// once before the loop, even when bos holds no query.
        /// </summary>
        protected void FillQryId2RtId(cBOs bos)
        {
            ESQryRepo qryRepo = new ESQryRepo(); qryRepo.Connect(st);
            var all = qryRepo.GetAll();
            cESQrys qryAll = null;
            foreach (cBO bo in bos)
            {
                if (bo.ObjType == CESEnum_objType._qry)
                {
                    if (qryAll == null)
                        qryAll = all;
                    if (qryAll != null)
                    {
                        var itQry = qryAll.Where(it => it.ObjId == bo.ObjId).FirstOrDefault();
                        if (itQry != null)
                        {
                            bo.RtId = itQry.Id.ToString();
                        }
                    }

                }
            }
        }


        /// <summary>
        /// Creates a function entry pointing at either a query (linkId parsed as a query id) or a
        /// form (business object found by runtime id), plus a new empty inventory list. DirectFill
        /// is set only for forms the current user may create a new case in. Queries get a search
        /// icon property and LinkType 1.
        /// </summary>
        protected void InitFormOrQryFunc(string linkId, bool isQry = false, bool enable = false)
        {
            cUserTmpAcl acl = null;
            var formFunc = new MbFuncInfo() { DirectFill = !isQry && IESWebCore.GetInstance().UserCanNewCase(st, linkId, st.loginInfo.userId, ref acl), IsOuterLink = false, LinkUserId = 0, Enable = enable, LinkType = isQry ? 1 : 0, IconProp = isQry ? ConvertHelper.ToJson(new IconProp() { icon = "FileSearchTwo" }) : "" };
            if (isQry)
            {
                ESQryRepo qryRepo = new ESQryRepo(); qryRepo.Connect(st);
                var qry = qryRepo.GetOne(ConvertHelper.ToInt32(linkId));
                // A missing query goes to EchoError before any of its properties are read.
                if (qry == null)
                    EchoError(qryRepo);
                formFunc.LinkId = qry.Id.ToString();
                formFunc.FuncName = qry.Name;
                formFunc.FuncNo = qry.No;
                formFunc.ClassId = qry.ClassId;
                formFunc.ClassName = qry.ClassName;
                formFunc.Path = qry.ClassPath;
                formFunc.Icon = qry.LogoPath;
            }
            else
            {
                cBORepo boRepo = new cBORepo(); boRepo.Connect(st);
                var bo = boRepo.GetOneByRtId(linkId);
                // A missing business object is likewise sent to EchoError before its properties
                // are copied.
                if (bo == null) EchoError(boRepo);
                formFunc.LinkId = bo.RtId;
                formFunc.FuncName = bo.Name;
                formFunc.FuncNo = bo.No;
                formFunc.ClassId = bo.ClassId;
                formFunc.ClassName = bo.ClassName;
                formFunc.Path = bo.ClassPath;
                formFunc.Icon = bo.LogoPath;
            }

            // The repository runs in query mode when LinkType is 1. Saving the new list assigns
            // its ListId, which becomes FormList, so the list must be saved before the function
            // entry.
            MbInventoryListRepository inventoryListRepo = new MbInventoryListRepository(st, formFunc.LinkType == 1);
            var inventory = new MbInventoryList() { ColNumEachRow = 1, ShowType = Enum_MbInventoryShowType.appendToStau, FldTitlePos = Enum_RangeFldTitlePos.left };
            inventoryListRepo.Save(inventory);
            formFunc.FormList = inventory.ListId;
            MbFuncInfoRepository funcRepo2 = new MbFuncInfoRepository(); funcRepo2.Connect(st);
            // Save takes formFunc by ref; a failed save is reported through EchoError.
            if (!funcRepo2.Save(ref formFunc)) EchoError(funcRepo2);
        }
        /// <summary>
        /// Rewrites each entry's watermark word through the other Desc2Spec_ overload, using the
        /// entry's link type and link id with the last argument fixed at false. Every entry needs a
        /// non-null ESWaterMarking.
        /// </summary>
        protected void Desc2Spec_(List<MbFuncInfo> infos, bool desc2Spec)
        {
            if (infos.Count == 0)
                return;
            foreach (var info in infos)
            {
                info.ESWaterMarking.WaterMarking.Word = Desc2Spec_(info.LinkType, info.LinkId, info.ESWaterMarking.WaterMarking.Word, false);
            }
        }

        /* 额外js配置信息 */
        protected object AddJsConfgOnForm(CESTypeConnState st, bool bNeedDeviceAccess,
                                           bool CanSaveTempWi = false, string url = "")
        {
            //移动设备用的是浏览器，没法得到agentId及其它的设备环境信息
            var typeState = StateManager.CheckLoginType(Request.UserAgent);
            /* 微信 */
            if (typeState.bFromWX && st.clientInfo.wxAgentId == 0)
            {
                // When the user agent is Wx but no agent id is known yet, the agent id is looked
                // up for the current database. A result of -1 means none was found, and the id
                // stays 0.
                int agentId = StateManager.AllWxApps.GetAgentId(st.db);
                if (agentId != -1)
                    st.clientInfo.wxAgentId = agentId;
            }
            var sWxConfig = "";
            // A signature is requested only when device access is needed. The non-short-circuit &
            // gives the same result as && here.
            if (st.clientInfo.wxAgentId != 0 & bNeedDeviceAccess)
            {
                // Signs the URL the client passed, URL-decoded, or falls back to the request's own
                // URL when none was given.
                string str_url = string.IsNullOrWhiteSpace(url) ? Request.Url.AbsoluteUri : HttpUtility.UrlDecode(url);
                StateManager.log.log("AddJsConfgOnForm sUrl:" + Request.Url.AbsoluteUri + "|" + HttpUtility.UrlDecode(url));
                sWxConfig = _GetWxConfigInfo(st.clientInfo.wxAgentId, str_url);
            }

            var sDingConfig = "";
            var sFsConfig = "";
            // Ding and Fs signatures are produced only when the login feature level is at least
            // xz.
            if (st.loginInfo.feature >= (int)CESEnum_Feature.xz)
            {
                if (st.clientInfo.dingAgentId != 0 & bNeedDeviceAccess)
                {
                    string str_url = string.IsNullOrWhiteSpace(url) ? Request.Url.AbsoluteUri : HttpUtility.UrlDecode(url);
                    sDingConfig = _GetDingConfigInfo(st.clientInfo.dingAgentId, str_url);
                }
                /* 飞书 */
                if (!string.IsNullOrEmpty(st.clientInfo.fsAppId) & bNeedDeviceAccess)
                {
                    string str_url = string.IsNullOrWhiteSpace(url) ? Request.Url.AbsoluteUri : HttpUtility.UrlDecode(url);
                    sFsConfig = _GetFsConfigInfo(st.clientInfo.fsAppId, str_url);
                }
            }

            // Returns an anonymous object for the page: the signatures, app root, device-source
            // flags, the save-temp flag, and the lower-cased UI culture name such as "zh-cn".
            return new
            {
                sWxConfig = sWxConfig,
                sDingConfig = sDingConfig,
                sFsConfig = sFsConfig,
                sAppRoot = EsWeb.Models.WebUtility.GetAppRoot(Request),
                bNeedDeviceAccess = bNeedDeviceAccess,
                bFromPc = typeState.bFromPc,
                bFromAndroid = typeState.bFromAndroid,
                bFromIOS = typeState.bFromIOS,
                bFromWX = typeState.bFromWX,
                bFromWXMini = typeState.bFromWXmini,//小程序也在wX环境下
                bFromDing = typeState.bFromDing,
                bFromFs = typeState.bFromFs,
                CanSaveTempWi = CanSaveTempWi,
                sLocale = System.Threading.Thread.CurrentThread.CurrentUICulture.Name.ToLower()
            };
        }
        /// <summary>
        /// Maps each distinct picture number to the URL of a "_1"-suffixed file in WorkDir. A null
        /// or empty list returns null. Numbers with a matching file already on disk take the first
        /// match's extension: "P7" with "P7.jpg" present gives the URL of "P7_1.jpg".
        /// </summary>
        protected Dictionary<string, string> GetPicFldPath(List<string> picNos)
        {
            if (picNos == null || picNos.Count == 0)
                return null;
            picNos = picNos.Distinct().ToList();
            Dictionary<string, string> exists = new Dictionary<string, string>();
            foreach (var no in picNos)
            {
                // Any error while checking one number is swallowed, leaving that number to be
                // fetched below.
                try
                {
                    var fs = Directory.GetFiles(WorkDir, no + ".*");
                    if (fs.Length == 0)
                        continue;
                    var fn = no + "_1" + Path.GetExtension(fs[0]);
                    exists.Add(no, ServerFilePathToUrl(WorkDir + Path.DirectorySeparatorChar + fn));
                }
                catch { }
            }
            // The remaining numbers are fetched in one call as a comma-joined list. Each returned
            // path gets "_1" inserted before its extension before being turned into a URL.
            picNos = picNos.Where(it => !exists.ContainsKey(it)).ToList();
            if (picNos.Count > 0)
            {
                ESCasePic picService = new ESCasePic(); picService.Connect(st);
                var pics = picService.GetPicsToLocal(string.Join(",", picNos), WorkDir, true);
                foreach (var no in pics.Keys.ToArray())
                {
                    pics[no] = Path.GetFileNameWithoutExtension(pics[no]) + "_1" + Path.GetExtension(pics[no]);
                    exists.Add(no, ServerFilePathToUrl(WorkDir + Path.DirectorySeparatorChar + pics[no]));
                }
            }
            return exists;
        }
        /// <summary>
        /// 表列表盘点中固定列
        /// </summary>
        /// <param name="rtfId"></param>
        /// <returns></returns>
        protected int GetInventoryFld(string rtfId)
        {
            // The three fixed system columns map to 0; any other id is parsed as an integer by
            // ConvertHelper.
            if (rtfId == "sysVar.RcId" || rtfId == "sysVar.SysFillUser" || rtfId == "sysVar.SysFillTime")
                return 0;
            return ConvertHelper.ToInt32(rtfId);
        }
        /// <summary>
        /// Lists the same three names GetInventoryFld checks, so the two must be kept in step.
        /// </summary>
        protected string[] GetInventorySysVarArr()
        {
            return new string[] { "sysVar.RcId", "sysVar.SysFillUser", "sysVar.SysFillTime" };
        }

        /// <summary>
        /// Fills the base type, style, display name and std id for a field. When f is null, only
        /// sty changes. For special types not listed below, bt keeps the value the caller passed
        /// in.
        /// </summary>
        protected void GetFldBaseTypeAndStyle(
                                        ref int bt, ref string sty, ref string fldAliasOrName, ref int stdId,
                                        string inputStyle, ESRtField f, string styleFactor = "")
        {
            sty = inputStyle;
            CesEnum_UseTypeOf2dBarcode uf = 0;
            //f可能为null
            if (f != null)
            {
                if (f.SpecialBaseType == CESEnum_SpecialBaseType.imagemap)
                {
                    // For image maps, uses the 2D-barcode use type of the first std entry, or 0
                    // when there are no entries.
                    uf = f.FldStdList.Select(m => m.UseTypeOf2dBarcode).FirstOrDefault();

                }
                if (f.SpecialBaseType == CESEnum_SpecialBaseType.Illustration)
                {
                    bt = (int)CESEnum_bt.aml;
                }
                else if (f.SpecialBaseType == CESEnum_SpecialBaseType.imagemap)
                {
                    // A barcode use type maps to amb; any other use type, including 0, maps to
                    // amg.
                    bt = uf == CesEnum_UseTypeOf2dBarcode.barcode ? (int)CESEnum_bt.amb : (int)CESEnum_bt.amg;
                }
                else if (f.SpecialBaseType == CESEnum_SpecialBaseType.file)
                {
                    bt = (int)CESEnum_bt.amk;
                }
                else if (f.SpecialBaseType == CESEnum_SpecialBaseType.sysVar_laCoord)
                {
                    bt = (int)CESEnum_bt.am;
                }
                else if (f.SpecialBaseType == CESEnum_SpecialBaseType.sysVar_laArea)
                {
                    bt = (int)CESEnum_bt.an;
                }
                else if (f.SpecialBaseType == CESEnum_SpecialBaseType.autoNO)
                {
                    bt = (int)CESEnum_bt.aq;
                }
                else if (f.SpecialBaseType == CESEnum_SpecialBaseType.punchTime)
                {
                    bt = (int)CESEnum_bt.aN;
                }
                else if (f.SpecialBaseType == CESEnum_SpecialBaseType.sysVar_deptman)
                {
                    bt = (int)CESEnum_bt.aU;
                }
                else if (f.SpecialBaseType == CESEnum_SpecialBaseType.dingCallAndVisit)
                {
                    bt = (int)CESEnum_bt.aX;
                }
                else if (f.SpecialBaseType == CESEnum_SpecialBaseType.sysVar_deptId)
                {
                    // For department ids, bt takes the special base type's own numeric value.
                    bt = (int)f.SpecialBaseType;
                }
                stdId = f.StdId;
                fldAliasOrName = string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias;
                // styleFactor is JSON recording the base type and std type a style was chosen for.
                // If its bt is non-zero and either value differs from the current field, the given
                // style is dropped so a default is picked below.
                if (!string.IsNullOrEmpty(styleFactor))
                {
                    var sf = ConvertHelper.ToJsonObj<StyleFactor>(styleFactor);
                    if (sf.bt != 0 && (bt != sf.bt || (int)f.StdType != sf.st))
                    {
                        sty = inputStyle = "";
                    }
                }
            }

            // Falls back to Util.GetItemSty. Without a field, the sysVar special type and the
            // current bt are used.
            if (string.IsNullOrWhiteSpace(sty))
            {
                if (f == null)
                {
                    sty = Util.GetItemSty(CESEnum_SpecialBaseType.sysVar, bt);
                }
                else
                {
                    sty = Util.GetItemSty(f.SpecialBaseType, bt, f.StdType, stdId, f.StdMia);
                }
            }
            //过渡期用picker代替
            if (sty == "autoComplete" || sty == "selectFilter") sty = "picker";
        }
        /// <summary>
        /// Returns the auto-fill field as "table.field": table 5, field 12 gives "5.12". The result
        /// is empty when AutoFillRtfId is not positive or the field is not found.
        /// </summary>
        protected string GetAutoActiveFld(cTmpProp tmpProp, ESRtTables rtts)
        {
            string sAutoActiveFld = "";
            if (tmpProp.AutoFillRtfId > 0)
            {
                var fld = rtts.FindFld(tmpProp.AutoFillRtfId);
                if (fld != null)
                    sAutoActiveFld = fld.RttId + "." + fld.Id;
            }
            return sAutoActiveFld;
        }

        /// <summary>
        /// 是否是微信菜单的入口
        /// </summary>
        /// <param name="linkId"></param>
        /// <returns></returns>
        protected bool HasAuthByWxMpMenu(string linkId)
        {
            // Finds the Wx MP account bound to this client; with none bound, access is denied.
            var wx = EsWeb.Models.StateManager.GetWxMpById(st.clientInfo.wxMpAppId);
            if (wx == null)
                return false;
            var wxMpMenuRepo = new WxMpMenuRepository();
            wxMpMenuRepo.Connect(st);
            var menus = wxMpMenuRepo.GetAll(wx.Id);
            MbFuncInfoRepository menuSetRepo = new MbFuncInfoRepository();
            menuSetRepo.Connect(st);
            var oFunc = menuSetRepo.GetFuncInfoByLinkId(linkId);
            // Grants access only when the function exists with a non-zero FuncId and some menu of
            // that account links to it.
            if (oFunc == null || oFunc.FuncId == 0)
            {
                return false;
            }
            else
            {
                return menus.Exists(t => t.LinkObjId == oFunc.FuncId);
            }
        }
    }
}
