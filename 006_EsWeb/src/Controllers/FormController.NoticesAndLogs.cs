/*
 * Handles form-level API actions for notices, logs, user display options and query field links. It
 * also supplies helpers that fill user-type system variables and turn query recordsets into
 * per-table column data. Most actions follow one pattern: create a repository or cESM object,
 * connect it with the session state st, and call it. A false or null result is passed to
 * EchoError, and the result is wrapped with Api. GetQryLink resolves a clicked query field into
 * either a URL action or an "opencase" payload, with rights checked according to the link's edit
 * mode.
 */
using CLDBCommon;
using EsWeb.Models;
using EsWeb.Utility.ESWebCore;
using ESCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SoapCore;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Xml;

namespace EsWeb.Controllers
{
    public partial class FormController : BaseApiController
    {
        /// <summary>
        /// Collects the word std fields of user type and reads the current user's info. It adds a
        /// value to stds only for fields with StdLoadField equal to 1, keyed by the field name.
        /// </summary>
        private void AppendInputFldSysVar(string rtId, Dictionary<string, string> stds)
        {
            var wordFlds = from f in GetWordStdFlds(rtId) where f.StdType == CESEnum_StdType.enUser select f;
            // With no user-type fields, it returns before any connection is opened.
            if (wordFlds.Count() == 0) return;

            var dm = new cESM();
            dm.Connect(st, "", "");
            // User info keys are matched case-insensitively.
            var usrInfo = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
            dm.getUserInfo(ref usrInfo, st.loginInfo.userId, true);

            var fills = new ESFillStdRepo();
            fills.Connect(st, "", "");
            var dic = fills.GetAll(new CESType_FilterDropdown
            {
                stdType = CESEnum_StdType.enUser,
                Ids = string.Join(",", wordFlds.Select(it => it.StdId).Distinct())
            });

            foreach (var item in wordFlds.Where(it => it.StdLoadField == 1).Select(it => new { name = it.Name, id = it.StdId }))
            {
                // Entries already in stds are kept, so when two fields share a name the first
                // value wins.
                if (!stds.ContainsKey(item.name))
                {
                    // getUserInfoKey maps the std id to a key of usrInfo, and the Dictionary
                    // indexer throws KeyNotFoundException if that key is absent.
                    stds.Add(item.name, usrInfo[dm.getUserInfoKey(item.id)].ToString());
                }
            }
        }
        /// <summary>
        /// An empty recordset leaves data untouched; otherwise the rows go through a DataTable into
        /// MakeData, which merges them by destination table.
        /// </summary>
        private void Rule_doAfterQry_(IESRecordset rs, Dictionary<string, Dictionary<string, Object>> data, cRuleQry rule, ESRtTables tabs)
        {
            if (rs.rowCount == 0)
            {
                return;
            }
            DataTable dt = Util.ToDataTable(rs);
            MakeData(dt, data, rule, tabs);
        }

        private void MakeData(DataTable dt, Dictionary<string, Dictionary<string, Object>> data, cRuleQry rule, ESRtTables tabs)
        {
            // Columns are matched to fields of the destination table by dropping the first
            // character of the column name, so column "F12" pairs with field Id 12; columns with
            // no match get a null fld and are ignored later.
            var flds = (from t in tabs where t.Id == rule.FillManner.RttIdDest select t.Fields).FirstOrDefault();

            // make field info
            var infos = from t in dt.Columns.Cast<DataColumn>() let name = t.ColumnName select new { name, fld = (from f in flds where f.Id.ToString() == t.ColumnName.Substring(1) select f).FirstOrDefault() };

            // replace attach-id with attach path
            var picids = new List<string>();
            var rows = dt.Rows;
            // The first pass gathers attachment values of the form "P" followed by digits (for
            // example "P105") from every row, so all picture URLs can be fetched in one GetPics
            // call.
            foreach (DataRow item1 in rows)
            {
                foreach (var item in from it in infos where it.fld != null && it.fld.BaseType == CESEnum_BaseType.enAttach select it)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(item1[item.name].ToString(), @"^P\d+$"))
                    {
                        picids.Add(item1[item.name].ToString());
                    }
                }
            }
            var urls = new Dictionary<string, string>();
            if (picids.Count > 0)
            {
                // urls maps each attachment id to its path; ids missing from the result leave the
                // cell's Val unset below.
                urls = GetPics(string.Join(",", picids), Util.SesWorkDir(st));
            }

            // build data columns
            var cols = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
            // Each matched column becomes an ArrayList of WordData, one per row in row order,
            // carrying the field's base type and data format.
            foreach (var f in from f in infos where f.fld != null select f)
            {
                // base info
                ArrayList colValues = new ArrayList();
                foreach (DataRow row in rows)
                {
                    var val = row[f.name];
                    var wd = new WordData();
                    wd.BaseType = f.fld.BaseType;
                    wd.DataFormat = f.fld.DataFormat;
                    // Attachment cells get the resolved URL instead of the raw id; other cells
                    // keep the raw value, including DBNull.
                    if (f.fld.BaseType == CESEnum_BaseType.enAttach)
                    {
                        if (val != null && urls.ContainsKey(val.ToString()))
                        {
                            wd.Val = urls[val.ToString()];
                        }
                    }
                    else
                    {
                        wd.Val = val;
                    }
                    colValues.Add(wd);
                }
                // cols is keyed case-insensitively by field name, so two columns mapping to the
                // same name make Add throw ArgumentException.
                cols.Add(f.fld.Name, colValues);
            }
            // The key is the destination table's local name, a bar, and the integer value of
            // DestTabStyle, so one table filled in two styles gets two entries.
            string key = rule.DestTabLocalName + "|" + (int)rule.FillManner.DestTabStyle;
            // If no column matched a field, nothing is added, not even an empty entry for the key.
            if (cols.Count > 0)
            {
                if (data.ContainsKey(key))
                {
                    var dataCols = data[key];
                    foreach (var cn in cols.Keys)
                    {
                        if (dataCols.ContainsKey(cn))
                        {
                            // Line-data tables replace a column's values. Other styles append
                            // rows, so a column holding 2 values that receives 3 more ends with 5.
                            if (rule.FillManner.DestTabStyle == CESEnum_TabStyle.enLineData)
                            {
                                dataCols[cn] = cols[cn];
                            }
                            else
                            {
                                (dataCols[cn] as ArrayList).AddRange(cols[cn] as ArrayList);
                            }
                        }
                        else
                        {
                            dataCols.Add(cn, cols[cn]);
                        }
                    }
                }
                else
                {
                    data.Add(key, cols);
                }
            }
        }

        /// <summary>
        /// Record ids are joined with commas into one delete call for the template rtId.
        /// </summary>
        public ApiResult DeleteWordRc(string rtId, string[] rcIds)
        {
            cESM dm = new cESM();
            dm.Connect(st, "", "");
            if (!dm.CaseDelete_Word(string.Join(",", rcIds), rtId))
            {
                EchoError(dm);
            }
            return Api();
        }

        /// <summary>
        /// Reads the notices with GetAll(1) and returns only title, ids, type, content and the two
        /// timestamps under "data".
        /// </summary>
        public ApiResult GetNotices(string app)
        {
            var repo = new ESNoticeRepo();
            if (app == null && IsLogin)
            {
                app = st.db;
            }
            repo.Connect(st, "", "");
            var notices = repo.GetAll(1);
            if (notices == null)
            {
                EchoError(repo);
            }
            var rs = from t in notices select new { t.Title, t.RcId, t.RtId, t.NoticeType, t.Content, UpdTime = t.UpdTime, CreTime = t.CreTime };
            return Api(new { data = rs });
        }

        /// <summary>
        /// Builds the column setup dialog data from the user's saved DataOption XML. It lists each
        /// created, non-hidden table with its fields in AllFldIds order and attaches that table's
        /// saved option looked up by table id.
        /// </summary>
        public ApiResult GetDataOption(string rtId)
        {
            var repo = new ESUserRepo();
            repo.Connect(st, "", "");
            var userOption = repo.GetOption(st.loginInfo.userId);
            var tabs = GetTmpTables(rtId);
            var opt = userOption.DataOption;
            var xmlopt = new Models.XmlDataOption(opt);
            var tas = from t in tabs
                      where t.Created && !t.Hidden
                      select new
                      {
                          t.Id,
                          t.Name,
                          Flds = (from id in t.AllFldIds
                                  let f = t.Fields.ContainsId(id) ? t.Fields.ItemById(id) : null
                                  where f == null || !f.Hidden
                                  let a = f == null ? t.AttchFields.Find(it => it.Id == id) : null
                                  select f != null
                                      ? new { f.Id, Name = string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, f.BaseType, SubTable = false }
                                      : new { a.Id, a.Name, BaseType = CESEnum_BaseType.enText, SubTable = true }),
                          Opt = xmlopt[t.Id]
                      };
            return Api(new { tabs = tas, tabs.AllowSysCol });
        }

        /// <summary>
        /// Merges each posted table option into the user's DataOption XML, creating the table entry
        /// when missing. It overwrites hidden fields, field order and sort order, then saves the
        /// XML.
        /// </summary>
        public ApiResult SetDataOption(string rtId, List<DataOptionParam> opts, bool isWord = false)
        {
            var repo = new ESUserRepo();
            repo.Connect(st, "", "");
            var userOption = repo.GetOption(st.loginInfo.userId);
            var opt = userOption.DataOption;
            var xmlopt = new Models.XmlDataOption(opt);
            foreach (var item in opts)
            {
                var ropt = xmlopt[item.Id];
                if (ropt == null) { ropt = xmlopt.Add(item.Id); }
                ropt.HiddenFlds = item.HiddenFlds;
                ropt.FldsOrd = item.FldsOrd;
                ropt.Ords = item.Ords;
            }
            // The serialized XML is written back both to the stored option and to the connection's
            // cached option, so later reads through thisConn see the change without reloading.
            userOption.DataOption = xmlopt.Xml;
            if (!repo.SetOption(userOption, st.loginInfo.userId))
            {
                EchoError(repo);
            }
            thisConn.m_oUserOption.DataOption = xmlopt.Xml;
            return Api();
        }

        /// <summary>
        /// A single rcId is wrapped in a list when rcIds is null. Publishing sets state 0 and
        /// unpublishing sets 2, and each id is updated separately, with EchoError called for each
        /// failing id.
        /// </summary>
        public ApiResult SetNotice(string rcId, List<string> rcIds, bool pub = true)
        {
            if (rcIds == null)
            {
                rcIds = new List<string>();
                rcIds.Add(rcId);
            }
            var repo = new ESNoticeRepo();
            repo.Connect(st, "", "");
            foreach (var id in rcIds)
            {
                if (!repo.SetNoticeState(id, pub ? 0 : 2, 0))
                {
                    EchoError(repo);
                }
            }
            return Api();
        }

        /// <summary>
        /// Maps each print log row to PrintLogModel with printer id, time, user, client and the
        /// TName value.
        /// </summary>
        public ApiResult GetPrintLog(string rcId)
        {
            var repo = new cRepCaseRepo();
            repo.Connect(st, "", "");
            var logs = repo.GetPrintLog(rcId);
            if (logs == null)
            {
                EchoError(repo);
            }
            var rs = from t in logs select new PrintLogModel { PrtId = t.PrtId, PrtTime = t.PrtTime, UserName = t.UserName, Client = t.Client, TName = t.TName };
            return Api(rs);
        }

        /// <summary>
        /// prtIds is passed through unchanged as one string to the repository delete.
        /// </summary>
        public ApiResult DelPrintLog(string prtIds)
        {
            var repo = new cRepCaseRepo();
            repo.Connect(st, "", "");
            if (!repo.DelPrintLog(prtIds))
            {
                EchoError(repo);
            }
            return Api();
        }

        /// <summary>
        /// Filters the log by record id and lets the repository page and sort, returning the total
        /// count through nTotal. The integer order is cast to CESEnum_OrdType, and the rows are
        /// repackaged with MakeDataPage, passing the column list holding "RtName".
        /// </summary>
        public ApiResult GetRcLog(string rcId, int page = 1, int size = 0, string sort = "", int order = 0)
        {
            var repo = new ESLogRepo();
            repo.Connect(st, "", "");
            CESType_FilterLog flt = new CESType_FilterLog { rcIds = rcId };
            var nTotal = 0;
            var logs = repo.GetAll(flt, ref nTotal, size, page, sort, (CESEnum_OrdType)order, false);
            if (logs == null)
            {
                EchoError(repo);
            }
            var rs = Util.MakeDataPage(Util.ToDataTable(logs), page, size, nTotal, new List<string>() { "RtName" });
            return Api(rs);
        }

        /// <summary>
        /// vals is JSON of the clicked row's values, used to fill link parameters and URLs.
        /// </summary>
        public ApiResult GetQryLink(int qryId, int dtId, string fldName, string vals)
        {
            // query link process
            var rcPro = ConvertHelper.ToJsonObj<Dictionary<string, object>>(vals);
            var repo = new ESQryRepo();
            repo.Connect(st, "", "");
            var qry = repo.GetOne(qryId, true);
            if (qry == null)
            {
                EchoError(repo);
            }
            cESQryFld fld = null;
            cESQryFlds flds = null;
            // The field list comes from the main dataset when dtId matches it, otherwise from the
            // first sub-table with that dtId.
            if (qry.Ds.DtId == dtId)
            {
                flds = qry.Flds;
            }
            else
            {
                foreach (var sub in qry.SubTabs)
                {
                    if (sub.DtId == dtId) { flds = sub.Flds; break; }
                }
            }
            foreach (var f in flds)
            {
                // The field is found by alias when one is set, else by field name, with a
                // case-sensitive comparison, and the first match is taken.
                if ((string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias) == fldName)
                {
                    fld = f; break;
                }
            }
            // The first link is the default; option-record links may replace it with the link
            // chosen from row values, and a null choice ends with an empty result.
            var fldLink = fld.FldLinks[0];
            if (fld.LinkType == Enum_LinkType.FldLinkType_OptionRt)
            {
                fldLink = GetFldLinkOptionRt(fld, rcPro, flds);
                if (fldLink == null)
                {
                    return Api();
                }
            }
            else if (fld.LinkType == Enum_LinkType.FldLinkType_web)
            {
                var url = GetFldLinkUrl(flds, fldLink, rcPro);
                return Api(new { action = "url", url = url });
            }
            var lrt = fldLink.LinkRtId;
            var rc = "";
            var lsid = 0;
            var lockedbyother = false;
            var lockedby = "";
            var lockedRcId = "";
            // prepare param1 ... paramn for link
            var linkParams = GetFldLinkParam(flds, fldLink, rcPro);
            // param is a two-dimensional array, and GetLength(1) - 1 passes the upper index of its
            // second dimension.
            var param = GetFldLinkParamArr(linkParams);

            // get rc id according to source rc id and param
            var dm = new cESM();
            dm.Connect(st, "", Util.localDbKey(st));
            // Resolves the target record id from the parameters and returns it in rc. The same
            // call reports lock state, the locking user, lockedRcId, lsid and the link's
            // CheckNewResult through ref arguments.
            if (!dm.GetLinkCaseRcId(ref lockedRcId, ref param, param.GetLength(1) - 1, fldLink.LinkRtId, ref rc, ref lockedbyother, ref lockedby, ref lsid, ref fldLink.CheckNewResult, (int)fldLink.LinkEditMode))
            {
                EchoError(dm);
            }

            var needLogin = false;
            // Modify-browse mode with no matching record returns an empty result instead of
            // opening anything.
            if (fldLink.LinkEditMode == CESEnum_linkOpenType.enModifyBrw && string.IsNullOrEmpty(rc))
            {
                return Api();
            }

            var rcHasAuth = false; // current user has auth of rc belongs to link rt
            // Query rights on the target template are checked only when the record is not locked
            // by another user; otherwise haslockauth stays 0.
            if (!lockedbyother)
            {
                rcHasAuth = dm.GetTmpAcl_withUser(lrt, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.en_query); // check auth on click link
            }
            // Because && binds tighter than ||, enModify always takes this branch, while
            // enModifyIfNoLocked takes it only when a record was found.
            if (fldLink.LinkEditMode == CESEnum_linkOpenType.enModify || fldLink.LinkEditMode == CESEnum_linkOpenType.enModifyIfNoLocked && rc != "")
            {
                // The edit-right check runs only when the link has CheckAuth set; passing it marks
                // the case as editable.
                if (fldLink.CheckAuth && !dm.GetTmpAcl_withUser(lrt, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.en_edit))
                {
                    return Api("noauth");
                }
                needLogin = true;
            }
            else if (fldLink.LinkEditMode == CESEnum_linkOpenType.enNew || (fldLink.LinkEditMode == CESEnum_linkOpenType.enNewIfNoLocked && rc == "") || (fldLink.LinkEditMode == CESEnum_linkOpenType.enModifyBrw && rc == ""))
            {
                if (!dm.GetTmpAcl_withUser(lrt, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.en_append))
                {
                    return Api("noauth");
                }
            }
            else
            {
                // Other modes call EchoError only when the user lacks query rights, CheckAuth is
                // set, and edit rights are also missing. A record locked by another user then asks
                // for login.
                if (!dm.GetTmpAcl_withUser(lrt, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.en_query) && fldLink.CheckAuth && !dm.GetTmpAcl_withUser(lrt, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.en_edit))
                {
                    EchoError(dm);
                }
                if (lockedbyother)
                {
                    needLogin = true;
                }
            }
            // LinkLogin forces editing on, whatever the mode decided.
            needLogin |= fldLink.LinkLogin;
            var canedit = needLogin ? 1 : 0;
            // canedit is forced to 0 when no record id was found. assign is true only for login
            // links in the IfNoLocked modes when the user has query rights and a record exists.
            object parent = new { action = "opencase", rtId = lrt, rcId = rc, canedit = string.IsNullOrEmpty(rc) ? 0 : canedit, lockedby, haslockauth = rcHasAuth ? 1 : 0, assign = fldLink.LinkLogin && rcHasAuth && (fldLink.LinkEditMode == CESEnum_linkOpenType.enNewIfNoLocked || fldLink.LinkEditMode == CESEnum_linkOpenType.enModifyIfNoLocked) && !string.IsNullOrEmpty(rc) };

            var fldLinkTransPara = GetFldLinkTransPara(linkParams);
            bool sendTmp = fldLinkTransPara.Count > 0;
            var key = "";
            if (sendTmp)
            {
                // Transfer parameters are cached under a tick-based key with 300 as the lifetime,
                // and the key is sent to the client as transKey.
                key = "t" + DateTime.Now.Ticks.ToString();
                WebCache.Set(key, fldLinkTransPara, 300);
                parent = Util.Mixin(parent, new { transKey = key });
            }
            // For links without CheckAuth, an MD5 of record id, transfer key (empty when none) and
            // session id goes along with the result.
            var md5 = !fldLink.CheckAuth ? Util.Md5(rc + key + st.loginInfo.sesId) : null;
            if (md5 != null)
            {
                parent = Util.Mixin(parent, new { md5 = md5 });
            }
            return Api(parent);
        }
        /// <summary>
        /// Groups the values of parameters with fill equal to 1 by field name, case-insensitively
        /// and in input order; fields "A" with 1 and "a" with 2 give {"A": [1, 2]}.
        /// </summary>
        internal Dictionary<string, ArrayList> GetFldLinkTransPara(List<LinkPara> linkParams)
        {
            var r = new Dictionary<string, System.Collections.ArrayList>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in linkParams)
            {
                if (item.fill == 1)
                {
                    if (r.ContainsKey(item.fld))
                    {
                        r[item.fld].Add(item.val);
                    }
                    else
                    {
                        var col = new ArrayList();
                        col.Add(item.val);
                        r.Add(item.fld, col);
                    }
                }
            }
            return r;
        }
    }
}
