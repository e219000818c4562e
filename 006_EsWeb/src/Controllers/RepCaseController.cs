/*
 * Serves the web form-filling API for report cases: opening or creating a case, pushing cell
 * edits, running calculations, rules and validation, serving pick lists and trees, saving or
 * returning work items, exporting, and taking uploads. The opening actions (Notice, CaseOpen,
 * CaseNew, CopyNew) build a WebBookRepo and pass it to GetRepCase or GetRepCase_wps. Those two
 * store a SessionCaseBook in the session under the case key kk and send the client the book data
 * and its settings. Most later actions pass that kk to LoadCase to reach the same book. They
 * usually merge the posted cells first, with UpdateArrV for the grid client or JsCaseBook.SetVals
 * for the Wps client. CheckInAtLeave ends the cycle by checking the book in and removing it from
 * the session.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections;
using System.Collections.Generic;
using EsWeb.Models;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using System.Data;
using System.Linq;
using CLDBCommon;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Web;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.StaticFiles;
using RenreLix;
using Pubfunc = Aldetra.EasyShare.PublicFunctions.Pubfunc;

namespace EsWeb.Controllers
{
    /// <summary>
    /// The Auth filter covers every action in the class. Notice and WpsGetFile are the only two
    /// actions that opt out with AllowAnonymous.
    /// </summary>
    [Auth]
    public class RepCaseController : BaseApiController
    {
        /// <summary>
        /// Opens a case from a notice id without a logged-in user. It works on a connection taken
        /// before login, and the finally block always releases that connection, even when the
        /// method returns early.
        /// </summary>
        [AllowAnonymous]
        public ApiResult Notice(string id)
        {
            var conn = GetConnBeforeLogin();
            try
            {
                var dao = new ESNoticeRepo();
                dao.Connect(conn);
                var notice = dao.GetOne(id);
                if (notice == null)
                {
                    this.EchoError(dao);
                }
                // A negative ValidDates stops the request with ret -1 in the data instead of an
                // error code. This happens before any database switch or case opening is done.
                if (notice.ValidDates < 0)
                {
                    return Api(new { ret = -1 });
                }
                var rcId = notice.RcId;
                var db = notice.DB;
                // The connection is pointed at the notice's database. Its local DB key is the
                // session id, a space and the database name, so sesId "S1" with db "D2" gives "S1
                // D2". The WebContentHelper table is created in that local store before the case
                // is opened, because CaseOpen works against it.
                conn.db = db;
                conn.webLocalDBKey = conn.loginInfo.sesId + " " + db;
                var contentTab = new WebContentHelper(DBHelper.CreateDba2Local(conn.webLocalDBKey));
                contentTab.CreateTab();
                var webBook = new WebBookRepo(conn);
                // The sixth positional flag is the read-only flag, the same position the CaseOpen
                // action fills from read == 1, so a notice always opens the case read-only. This
                // path always answers with the grid payload from GetRepCase.
                if (!webBook.CaseOpen(rcId, "", false, "", null, true, false, true, true, "", false))
                    return Api(webBook.ErrNumber, webBook.ErrDescription);

                return this.GetRepCase(webBook);
            }
            finally
            {
                this.CloseConnBeforeLogin(conn);
            }
        }
        /// <summary>
        /// Opens an existing case by rcId for the logged-in user and answers with the book payload
        /// plus autoSave and canSaveOnClose. A failed open checks the book back in and reports
        /// whether the failure came from the network file store.
        /// </summary>
        public ApiResult CaseOpen(string rcId = "", string wiId = "", int read = 0, string openWiId = "", string tk = "", string td = "", int ignoreNfsErr = 0, bool enableShareDoc = false)
        {
            // Unless the client asks for read-only access (read == 1), a second open of the same
            // rcId is refused. The refusal carries exists = true so the client can tell it apart
            // from other errors.
            if (read != 1 && this.CheckWbExists(rcId, false))
                return Api(-1, Util.GetString(mRm, "R84707", "您已经打开过本表单了。"), new { exists = true });
            Dictionary<string, ArrayList> transPara = null;
            if (!string.IsNullOrEmpty(td))
            {
                // td is a WebCache key that _GetRtLink writes when a field link carries values to
                // transfer into the target case. When td is empty, transPara stays null and
                // nothing is transferred.
                transPara = WebCache.Get<Dictionary<string, ArrayList>>(td);
            }
            var pubTrans = false;
            if (!string.IsNullOrEmpty(tk))
            {
                // pubTrans is true only when tk equals Md5(rcId + td + session id). That is the
                // value _GetRtLink issues for links whose CheckAuth is off. Because the session id
                // is part of the hash, a token issued in one session never matches in another.
                pubTrans = Util.Md5(rcId + td + this.st.loginInfo.sesId) == tk;
            }
            var webBook = new WebBookRepo(this.st);
            var c = webBook.CaseOpen(rcId, wiId, false, "", transPara, read == 1, pubTrans, false, false, "", ignoreNfsErr == 1, enableShareDoc: enableShareDoc);
            if (!c)
            {
                if (webBook != null || !string.IsNullOrEmpty(webBook.thisBook.kk))
                {
                    WebBookRepo.CheckInBook(this.thisConn, webBook.thisBook);
                }
                // nfs defaults to false and is taken from the book only when the book object
                // exists. The client uses this flag to see a file-store failure.
                var nfs = false;
                if (webBook != null && webBook.thisBook != null)
                {
                    nfs = webBook.thisBook.NfsErr;
                }
                return Api(webBook.ErrNumber, webBook.ErrDescription, new { nfs = nfs });
            }

            // The requested work item id is stored on the book that GetRepCase or GetRepCase_wps
            // is about to put in the session.
            webBook.thisBook.OpenWiId = openWiId;
            ApiResult result;
            // isWps picks the payload. Wps books get the spreadsheet-file payload, and all other
            // books get the flat grid payload.
            if (webBook.thisBook.isWps)
            {
                result = this.GetRepCase_wps(webBook);
            }
            else
            {
                result = this.GetRepCase(webBook);
            }

            // canSaveOnClose is only worked out for read-only work items; for every other book it
            // stays false.
            var canSaveOnClose = false;
            if (webBook.thisBook.bWiIsReadOnly)
            {
                canSaveOnClose = this.CanSaveOnClose(webBook);
            }
            // Util.Mixin builds the response again so that autoSave and canSaveOnClose sit next to
            // the book fields in one object.
            result = Api(Util.Mixin(result.data, new
            {
                autoSave = webBook.CanAutoSaveAfterFill(),
                canSaveOnClose = canSaveOnClose,
            }));
            return result;
        }

        /// <summary>
        /// 表单在线填报关闭时候是否可以自动保存
        /// </summary>
        /// <param name="oWebBook"></param>
        /// <returns></returns>
        private bool CanSaveOnClose(WebBookRepo oWebBook)
        {
            // Reads the next workflow tasks as XML from cESM. An empty answer means the book can
            // be saved on close. XML that fails to parse means it cannot. A root with at least one
            // Task child means it cannot, and a root with none means it can. For example, "<r/>"
            // gives true and "<r><Task/></r>" gives false.
            string nextWfts = "";
            var mConn = new cESM();
            mConn.Connect(this.st, "", this.thisConn.localDBKey);
            if (!mConn.CheckNextWfts(oWebBook.thisBook.kk, oWebBook.thisBook.RtId, oWebBook.thisBook.RcId
                , oWebBook.thisBook.piId, oWebBook.thisBook.wftId, ref nextWfts))
                this.EchoError(mConn);

            if (string.IsNullOrWhiteSpace(nextWfts))
            {
                return true;
            }
            XmlDocument xmlRoot = new XmlDocument();
            try
            {
                xmlRoot.LoadXml(nextWfts);
            }
            catch (XmlException)
            {
                return false;
            }
            if (xmlRoot.DocumentElement.SelectNodes("Task").Count == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Checks one template permission for the current user through cESM on the web local DB
        /// key. A nonzero ErrNumber goes to EchoError even if a flag was returned; otherwise the
        /// ACL flag is returned unchanged.
        /// </summary>
        bool HasAuth(string rtId, Enum_TmpAcl acl)
        {
            var dao = new cESM();
            dao.Connect(this.st, "", this.st.webLocalDBKey);
            var c = dao.GetTmpAcl_withUser(rtId, this.st.loginInfo.userId, acl);
            if (dao.ErrNumber != 0)
                this.EchoError(dao);
            return c;
        }

        /// <summary>
        /// Creates a new case from template rtId and answers with the same payload shape as
        /// CaseOpen, without canSaveOnClose. The Write permission check runs before anything else
        /// touches the template.
        /// </summary>
        public ApiResult CaseNew(string rtId, string tk = "", string td = "", string lastKK = "")
        {
            if (!this.HasAuth(rtId, Enum_TmpAcl.Write))
            {
                this.EchoError(-1, Util.GetString(mRm, "R80716", "当前用户没有权限"));
            }

            Dictionary<string, ArrayList> transPara = null;
            if (!string.IsNullOrEmpty(td))
            {
                transPara = WebCache.Get<Dictionary<string, ArrayList>>(td);
            }
            var pubTrans = false;
            if (!string.IsNullOrEmpty(tk))
            {
                // This token hashes only td and the session id. _GetRtLink hashes rcId + td +
                // session id, and rcId is empty for links that open a new form, so both sides
                // produce Md5(td + session id).
                pubTrans = Util.Md5(td + this.st.loginInfo.sesId) == tk;
            }
            var webBook = new WebBookRepo(this.st);
            // lastKK and the user's RecentUseNum option are passed into the repository's CaseNew.
            // On failure the half-created book is checked back in before the error is returned.
            if (!webBook.CaseNew(rtId, lastKK, transPara, pubTrans, 0, this.thisConn.m_oUserOption.RecentUseNum))
            {
                if (webBook != null || !string.IsNullOrEmpty(webBook.thisBook.kk))
                {
                    WebBookRepo.CheckInBook(this.thisConn, webBook.thisBook);
                }
                return Api(webBook.ErrNumber, webBook.ErrDescription);
            }
            // lastKK names the case the client is replacing. It is checked in only after the new
            // case has opened, so a failed CaseNew leaves the previous case open.
            if (!string.IsNullOrEmpty(lastKK))
            {
                this.CheckInAtLeave(lastKK);
            }
            ApiResult result;
            if (webBook.thisBook.isWps)
            {
                result = this.GetRepCase_wps(webBook);
            }
            else
            {
                result = this.GetRepCase(webBook);
            }
            result = Api(Util.Mixin(result.data, new
            {
                autoSave = webBook.CanAutoSaveAfterFill(),
            }));
            return result;
        }

        /// <summary>
        /// Builds the payload for a Wps book. Unlike GetRepCase, its SessionCaseBook also keeps
        /// xlTables, which later lookups such as GetFld and GetByName depend on. Operation groups
        /// are read with 0 in place of the workflow id.
        /// </summary>
        private ApiResult GetRepCase_wps(WebBookRepo oWebBook)
        {
            var conn = oWebBook.m_conn;
            var oXlBookData = oWebBook.m_oXlBookData;
            SessionCaseBook oScb = new SessionCaseBook
            {
                bookInfo = oWebBook.thisBook,
                xlBookData = oXlBookData,
                xlTables = oWebBook.xlTables,
            };

            this.Session.SetCaseBook(oWebBook.thisBook.kk, oScb);

            var dao = new cTmpOpGroupRepo();
            dao.Connect(conn, "", "");
            var list = dao.GetAll(oWebBook.thisBook.RtId, 0);
            ESHomeRepo homedao = new ESHomeRepo();
            homedao.Connect(conn);
            ESHome esHome = homedao.GetOne(false);
            //附件参数配置
            ESDmRepository esDmRepo = new ESDmRepository(conn);
            // The client gets oXlBookData merged with thisBook and its fill properties, the
            // template's operation groups, the UI culture in lower case, home-level display flags,
            // the relative URL of the Excel file, the table layout and the data prepared for the
            // client script.
            return Api(Util.Mixin(oXlBookData, new
            {
                thisBook = Util.Mixin(oWebBook.thisBook, new
                {
                    fill = oWebBook.GetFillProp(),
                }),
                ops = list,
                htmlLang = Thread.CurrentThread.CurrentUICulture.Name.ToLower(),
                report = new
                {
                    hideHead = esHome.HideHead,
                    hideGridline = esHome.HideGridline,
                    execRulePrompt = esHome.ExecRulePrompt,
                },
                hasAttachmentParam = esDmRepo.HasRepository(),
                excelUrl = Util.MakeRelative(oWebBook.thisBook.XlsFilePath),
                tables = oWebBook.Tabs,
                toCln = oWebBook.JsCaseBook.m_oDataToCln,
            }));
        }
        /// <summary>
        /// Builds the payload for a grid (non-Wps) book. It stores the book in the session under
        /// kk, loads operation groups for the book's workflow id, home settings and attachment
        /// settings, and flattens most thisBook settings into one object next to the cell data.
        /// </summary>
        private ApiResult GetRepCase(WebBookRepo oWebBook)
        {
            var conn = oWebBook.m_conn;
            var oXlBookData = oWebBook.m_oXlBookData;
            SessionCaseBook oScb = new SessionCaseBook
            {
                bookInfo = oWebBook.thisBook,
                xlBookData = oXlBookData,
            };
            this.Session.SetCaseBook(oWebBook.thisBook.kk, oScb);
            var dao = new cTmpOpGroupRepo();
            dao.Connect(conn, "", "");
            var list = dao.GetAll(oWebBook.thisBook.RtId, oWebBook.thisBook.wftId);
            ESHomeRepo homedao = new ESHomeRepo();
            homedao.Connect(conn);
            ESHome esHome = homedao.GetOne(false);
            //附件参数配置
            ESDmRepository esDmRepo = new ESDmRepository(conn);
            // Template pictures and floating signatures are fetched before the response is
            // assembled so that both arrive with the first payload.
            var tmpPics = oWebBook.getTmpPics();
            var floatSigns = oWebBook.getFloatSigns();
            // workSectionPromptStyle is null for NoUse, is parsed from the home-level XML for
            // DependOnHome, and otherwise is parsed from the book's own XML. actSh is the book
            // root's activeSh attribute, or "1" when that attribute is missing.
            return Api(Util.Mixin(oXlBookData, new
            {
                rulesManul = oWebBook.thisBook.RulesManul,
                rulesInterval = oWebBook.thisBook.RulesInterval,
                rulesPreSave = oWebBook.thisBook.RulesPreSave,
                rulesParam = oWebBook.thisBook.RulesParam,
                bookId = oWebBook.thisBook.RcId,
                rtId = oWebBook.thisBook.RtId,
                popWinOnSave = oWebBook.thisBook.PopWinOnSave,
                promptNext = oWebBook.thisBook.PromptNext,
                promptPrint = oWebBook.thisBook.PromptPrint,
                promptNextSilent = oWebBook.thisBook.PromptNextSilent,
                checkValid = oWebBook.thisBook.CheckValid,
                checkDataType = oWebBook.thisBook.CheckDataType,
                closeAfterSave = oWebBook.thisBook.CloseAfterSave,
                noPromptAfterSave = oWebBook.thisBook.NoPromptAfterSave,
                canStsToJson = oWebBook.thisBook.StsXmlToJson,
                noSaveNoPrint = oWebBook.thisBook.NoSaveNoPrint,
                timingSave = oWebBook.thisBook.TimingSave,
                timingSaveInterval = oWebBook.thisBook.TimingSaveInterval,
                timingSaveIntervalUnit = oWebBook.thisBook.TimingSaveIntervalUnit,
                canPrintBook = oWebBook.thisBook.canPrintCase,
                canSaveTempWi = oWebBook.thisBook.CanSaveTempWi,
                canUntreadWi = oWebBook.thisBook.CanUntreadWi,
                NoTempSave = oWebBook.thisBook.NoTempSave,
                first = oWebBook.thisBook.isFirst,
                isnew = oWebBook.thisBook.IsNew,
                selLockedCell = oWebBook.thisBook.SelLockedCell,
                wiId = oWebBook.thisBook.WiId,
                bCaseEdit = oWebBook.thisBook.bCaseEdit,
                bCaseRedo = oWebBook.thisBook.bCaseRedo,
                protectOnExport = oWebBook.thisBook.ProtectOnExport,
                protectOnExportChg = oWebBook.thisBook.ProtectOnExportChg,
                saveLocal = oWebBook.thisBook.SaveLocal,
                export = oWebBook.thisBook.Export,
                webfillable = oWebBook.thisBook.WebFillable,
                btnSaveCaption = oWebBook.thisBook.BtnSaveCaption,
                qryOnly = oWebBook.thisBook.QryOnly,
                ops = list,
                charts = oWebBook.ChartList,
                htmlLang = Thread.CurrentThread.CurrentUICulture.Name.ToLower(),
                report = new
                {
                    hideHead = esHome.HideHead,
                    hideGridline = esHome.HideGridline,
                    execRulePrompt = esHome.ExecRulePrompt
                },
                hasAttachmentParam = esDmRepo.HasRepository(),
                tmpPics = tmpPics,
                floatSigns = floatSigns,
                workSectionPromptStyle = oWebBook.thisBook.WorkSectionPromptUseType == CESEnum_WorkSectionPromptUseType.NoUse ? null
                    : oWebBook.thisBook.WorkSectionPromptUseType == CESEnum_WorkSectionPromptUseType.DependOnHome ? WorkSectionPromptStyle.FromXml(esHome.WorkSectionPromptStyle) : WorkSectionPromptStyle.FromXml(oWebBook.thisBook.WorkSectionPromptStyle),
                canUnLock = oWebBook.thisBook.CanUnLock,
                caseLocked = oWebBook.thisBook.CaseLocked,
                canUnprotect = oWebBook.thisBook.CanUnprotect,
                forbiddenCopyNew = oWebBook.thisBook.ForbiddenCopyNew,
                forbiddenSearch = oWebBook.thisBook.ForbiddenSearch,
                autoSaveFillRtfIds = oWebBook.thisBook.AutoSaveFillRtfIds,
                actSh = Pubfunc.getNodeAttr(oWebBook.BkRoot, "activeSh", "1"),
                keepValOnkk = oWebBook.Tabs.HasNoClearFlds,
                enableShareDoc = oWebBook.thisBook.EnableShareDoc,
                lockSyncData = oWebBook.thisBook.LockSyncData,
                localUnprotect = oWebBook.thisBook.LocalUnprotect,
                openTime = oWebBook.m_dOpenTime,
                canDeleteDetails = oWebBook.thisBook.CanDeleteDetails,
                wfname = oWebBook.thisBook.wftName,
                readOnly = oWebBook.thisBook.bWiIsReadOnly,
                exportFileType = oWebBook.thisBook.ExportFileType,
                noSaveNoExport = oWebBook.thisBook.NoSaveNoExport,
                webFormCenter = oWebBook.thisBook.WebFormCenter,
            }));
        }


        /// <summary>
        /// Pushes client cell values into the session book without returning anything. A null ps
        /// list changes nothing, but the case is still loaded.
        /// </summary>
        public ApiResult FlushData(string kk, List<PostCell> ps)
        {
            var wb = this.LoadCase(kk);
            if (ps != null)
            {
                wb.UpdateArrV(ps, false);
            }

            return Api();
        }

        /// <summary>
        /// Opens a new case from the same template as a source case and copies the source's values
        /// into it. The source is the open session book kk when kk is given; otherwise it is case
        /// rcId, opened read-only.
        /// </summary>
        public ApiResult CopyNew(string kk, string rcId)
        {
            WebBookRepo sourceWebBook = null;
            if (string.IsNullOrEmpty(kk))
            {
                sourceWebBook = new WebBookRepo(this.st);
                // The sixth argument opens the source read-only, so copying never competes with
                // another user's editing lock.
                if (!sourceWebBook.CaseOpen(rcId, "", false, "", null, true, false))
                    return Api(sourceWebBook.ErrNumber, sourceWebBook.ErrDescription);
            }
            else
            {
                sourceWebBook = this.LoadCase(kk);
            }
            var webBook = new WebBookRepo(this.st);
            // The new case is created first so that CopyFrom has a target built from the same
            // template as the source.
            if (!webBook.CaseNew(sourceWebBook.thisBook.RtId))
                return Api(webBook.ErrNumber, webBook.ErrDescription);

            webBook.CopyFrom(sourceWebBook);
            // Only a source that this action opened itself is checked in. A source that came from
            // the session by kk stays open, because the client still holds it.
            if (string.IsNullOrEmpty(kk))
            {
                this.CheckInAtLeave(sourceWebBook.thisBook.kk);
            }
            // CopyNew always answers with the grid payload, whatever kind of book the source was.
            var result = this.GetRepCase(webBook);
            result = Api(Util.Mixin(result.data, new
            {
                autoSave = webBook.CanAutoSaveAfterFill(),
            }));
            return result;

        }

        /// <summary>
        /// Builds the data for the client's save dialog: template name, user name, the current date
        /// as a short date string, and the list of next workflow tasks. PanelWf says whether the
        /// workflow panel is shown.
        /// </summary>
        public ApiResult GetSaveWinInfo(string kk)
        {
            var wb = this.LoadCase(kk);

            var dao = new cTmpRepo();
            dao.Connect(this.st);
            var tmp = dao.GetOne_Local(wb.thisBook.RtId, this.thisConn.localDBKey);
            if (dao.ErrNumber != 0)
                this.EchoError(dao);

            SaveWinInfo result = new SaveWinInfo()
            {
                RtName = tmp.RtName,
                UserName = this.thisConn.m_stateForBradeTix.loginInfo.userName,
                TimeDesc = DateTime.Now.ToShortDateString()
            };
            // The workflow panel starts enabled with no next task. Every early exit below switches
            // PanelWf to 0.
            result.PanelWf = 1;
            result.hidMbHasNextTask = 0;

            // A book without a work item id has no workflow to advance, so the dialog has no task
            // panel.
            if (string.IsNullOrWhiteSpace(wb.thisBook.WiId))
            {
                result.PanelWf = 0;
                return Api(result);
            }


            string nextWfts = "";
            var mConn = new cESM();
            mConn.Connect(this.st, "", this.thisConn.localDBKey);
            if (!mConn.CheckNextWfts(wb.thisBook.kk, wb.thisBook.RtId, wb.thisBook.RcId
                , wb.thisBook.piId, wb.thisBook.wftId, ref nextWfts))
                this.EchoError(mConn);

            if (string.IsNullOrWhiteSpace(nextWfts))
            {
                result.PanelWf = 0;
                return Api(result);
            }

            XmlDocument xmlRoot = new XmlDocument();
            try
            {
                xmlRoot.LoadXml(nextWfts);
            }
            catch (XmlException e)
            {
                // Unlike CanSaveOnClose, malformed task XML here is reported to the client as
                // error -1 with the parser's message.
                return Api(-1, e.Message);
            }

            XmlNodeList tasks = xmlRoot.DocumentElement.SelectNodes("Task");
            if (tasks.Count == 0)
            {
                result.PanelWf = 0;
                return Api(result);
            }
            // Each row of the table describes one candidate next task. The first column is named
            // "fld0" and is filled by index with the task Name. The other columns hold the task's
            // routing attributes, the template id and the task id.
            DataTable taskUserList = new DataTable();

            DataColumn dc = new DataColumn("fld" + (0).ToString());
            taskUserList.Columns.Add(dc);

            dc = new DataColumn("ExceptCom");
            taskUserList.Columns.Add(dc);

            dc = new DataColumn("Roles");
            taskUserList.Columns.Add(dc);

            dc = new DataColumn("Depts");
            taskUserList.Columns.Add(dc);

            dc = new DataColumn("rtId");
            taskUserList.Columns.Add(dc);

            dc = new DataColumn("tId");
            taskUserList.Columns.Add(dc);

            dc = new DataColumn("AssignedUsers");
            taskUserList.Columns.Add(dc);

            dc = new DataColumn("AllUser");
            taskUserList.Columns.Add(dc);



            for (int i = 0; i < tasks.Count; i++)
            {
                DataRow dr = taskUserList.NewRow();
                var task = tasks.Item(i);
                dr[0] = Util.GetAttribute(task, "Name");
                dr["ExceptCom"] = Util.GetAttribute(task, "ExceptCom");
                dr["Roles"] = Util.GetAttribute(task, "Roles");
                dr["Depts"] = Util.GetAttribute(task, "Depts");
                // The row writes "RtId" while the column was created as "rtId". DataRow column
                // lookup falls back to a case-insensitive match when there is no exact one, so the
                // value lands in that column.
                dr["RtId"] = wb.thisBook.RtId;
                dr["tId"] = Util.GetAttribute(task, "Id");

                dr["AssignedUsers"] = Util.GetAttribute(task, "AssignedUsers");
                dr["AllUser"] = Util.GetAttribute(task, "AllUser");
                taskUserList.Rows.Add(dr);
            }


            // hidMbHasNextTask 1 tells the client the table holds at least one task. The client
            // posts this value back to CaseSave.
            result.hidMbHasNextTask = 1;
            result.TaskUserList = taskUserList;
            return Api(result);
        }


        /// <summary>
        /// Saves the session book named by the form field kk. The submit field picks the mode:
        /// btnSaveTempWi saves a temporary to-do item, btnUntreadWi returns the work item, and
        /// btnSave or offline does a normal save. Any other value only loads the case and returns
        /// an empty result.
        /// </summary>
        public ApiResult CaseSave()
        {
            var kk = this.Request["kk"];
            var wb = this.LoadCase(kk);
            var submit = this.Request["submit"];
            var hidMbHasNextTask = Convert.ToInt32(this.Request["hidMbHasNextTask"]);
            // sNextWfts comes in pipe-separated, and leading or trailing pipes are trimmed, so
            // "|12|34|" becomes "12|34".
            var sNextWfts = this.Request["sNextWfts"].Trim('|');
            var updStack = this.Request["updStack"];
            ESShareDocUpdStack updStackObj = null;
            string picNamesForShareDoc = this.Request["picNamesForShareDoc"];
            string linkNamesForShareDoc = this.Request["linkNamesForShareDoc"];
            // A shared-document update stack, when posted as JSON, gets a new system id of type
            // ShareDocUpdId before the save. That id is later sent back as shareDocUpd.
            if (!string.IsNullOrEmpty(updStack))
            {
                updStackObj = ConvertHelper.ToJsonObj<ESShareDocUpdStack>(updStack);
                if (updStackObj != null)
                {
                    updStackObj.UpdId = DBHelper.GetSysId(this.st, CESEnum_SysId.ShareDocUpdId);
                }
            }
            var dao = new cTmpRepo();
            dao.Connect(this.st);
            // Both the template and its properties are loaded from the local store. The CheckValid
            // switch used below comes from the template properties, not from the book.
            var tmp = dao.GetOne_Local(wb.thisBook.RtId, this.thisConn.localDBKey);
            if (dao.ErrNumber != 0)
                this.EchoError(dao);
            if (!dao.GetProp_Local(this.thisConn.localDBKey, ref tmp))
                this.EchoError(dao);


            // Data validation is skipped for temporary saves and untread. Those modes keep an
            // incomplete case without checking it.
            if (submit != "btnSaveTempWi" && submit != "btnUntreadWi"
                && tmp.Prop.CheckValid)
            {
                Dictionary<string, Dictionary<string, object>> notNullError = new Dictionary<string, Dictionary<string, object>>();
                wb.AppDataValidation(ref notNullError);

                if (notNullError.Count != 0)
                {
                    // Validation errors come back as the data of a normal result, keyed the same
                    // way AppDataValidation filled the dictionary, and no save is attempted.
                    return Api(notNullError);
                }
            }

            //保存成临时待办
            if (submit == "btnSaveTempWi")
            {
                string sCom = "";
                string newWiId = "";
                string sErr = "";
                try
                {
                    // Temporary save passes true as the first argument and as the tenth, the
                    // position where the normal save passes false. On success the client gets the
                    // shared-document stack and open time back. Any exception becomes error -852
                    // with its message.
                    bool saveResult = wb.CaseSave(true, sNextWfts, ref newWiId, ref sCom, hidMbHasNextTask, ref sErr, 0, "", tmp, true, null, updStackObj, picNamesForShareDoc, linkNamesForShareDoc);
                    if (!saveResult)
                    {
                        return Api(-1, sErr);
                    }
                    //return callback for tmp part
                    var result = Api(new
                    {
                        shareDocUpd = wb.m_oESShareDocUpdStack,
                        openTime = wb.m_dOpenTime,
                    });
                    return result;
                }

                catch (Exception error)
                {
                    return Api(-852, error.Message);
                }

            }


            // Untread writes the grid to the local database, builds a case file from the book's
            // old template root under WorkDir/kk, and asks cESM to send the work item back.
            // Success falls through to the empty result at the end of the method.
            if (submit == "btnUntreadWi")
            {
                var wiId = "";
                var bwiId = "";
                try
                {
                    // The grid is written to the local store first, so the file created next and
                    // the returned item hold the latest cell values.
                    if (!wb.moBaseBook.xl_2_localDb(null))
                    {
                        return Api(-1, wb.moBaseBook.ErrDescription);
                    }
                    string error = "";
                    var savePath = Path.Combine(WorkDir, wb.thisBook.kk);
                    var fileName = wb.CreateRcFile(wb.moTpRoot_old, savePath, false, ref error, "", null, true);
                    if (!string.IsNullOrEmpty(error))
                    {
                        EchoError(-1, error);
                    }
                    var mConn = new cESM();
                    mConn.Connect(this.st, "", this.thisConn.localDBKey);

                    cSaveResult lsResult = new cSaveResult();
                    if (!mConn.BackWorkItem(wb.thisBook.WiId, ref bwiId, wb.thisBook.RcId, wb.thisBook.RtId, wb.thisBook.kk, ref wiId, ref lsResult, false, fileName))
                    {
                        this.EchoError(mConn);
                    }

                }
                catch (Exception error)
                {
                    return Api(-1, error.Message);
                }

            }

            // btnSave and offline share one path. A failed save returns error -1 with the
            // repository's message, and a success returns the company text, the new work item ids,
            // the shared-document stack and the open time.
            if (submit == "btnSave" || submit == "offline")
            {
                string newWiId = "";
                string sCom = "";
                string sErr = "";
                // IsNew is read before CaseSave runs, so the Word-file rule below sees the state
                // the case had when the save started.
                bool isNew = wb.thisBook.IsNew;
                var saveRes = wb.CaseSave(false, sNextWfts, ref newWiId, ref sCom, hidMbHasNextTask, ref sErr, 0, "", tmp, false, null, updStackObj, picNamesForShareDoc, linkNamesForShareDoc);
                if (!saveRes)
                {
                    return Api(-1, sErr);
                }

                dynamic callback = new
                {
                    com = sCom,
                    nwi = newWiId,
                };

                // A CreateWordFileOnSaveOrNew rule fires when its comma-separated Op contains "1",
                // or when it contains "0" and the case was new. So Op "0" fires only on a first
                // save, and Op "0,1" fires on every save. When it fires, creWord tells the client
                // whether the Word file exists.
                if (wb.thisBook.RulesAll.Exists(t => t.Type == Enum_RuleType.CreateWordFileOnSaveOrNew && (t.Op.Split(',').Contains("1") || (isNew && t.Op.Split(',').Contains("0")))))
                {
                    callback = Util.Mixin(callback, new
                    {
                        creWord = wb.WordFileExist()
                    });
                }

                callback = Util.Mixin(callback, new
                {
                    shareDocUpd = wb.m_oESShareDocUpdStack,
                    openTime = wb.m_dOpenTime,
                });
                var result = Api(callback);
                return result;
            }

            // Reached after a successful untread and for any submit value that no branch handles.
            return Api();
        }

        /// <summary>
        /// Checks the case out again through cESM and returns the open time that cESM reports.
        /// openTime starts as the current server time and is replaced through the ref argument. Any
        /// exception, including one from LoadCase, becomes error -1 with its message.
        /// </summary>
        public ApiResult CheckOut(string kk, bool enableShareDoc, string rcId, string wiId, bool ignoreOpenState)
        {
            try
            {
                var wb = this.LoadCase(kk);
                var dao = new cESM();
                dao.Connect(this.st, "", this.thisConn.localDBKey);
                var openTime = DateTime.Now;
                if (!dao.CheckOut(ref openTime, enableShareDoc, ref rcId, ref wiId, ignoreOpenState))
                {
                    this.EchoError(dao);
                }
                return Api(new { openTime = openTime });
            }
            catch (Exception e)
            {
                return Api(-1, e.Message);
            }

        }

        /// <summary>
        /// Re-saves one or more existing cases on the server without a client. A null rcIds list
        /// becomes a list holding only rcId, and empty ids are skipped. The first open, write or
        /// save failure ends the whole run, and cases already saved stay saved.
        /// </summary>
        public ApiResult ReSave(string rcId, List<string> rcIds)
        {
            if (rcIds == null)
            {
                rcIds = new List<string> { rcId };
            }
            List<string> failIds = new List<string>();
            foreach (var id in rcIds)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    WebBookRepo webBook = new WebBookRepo(this.st);
                    if (!webBook.CaseOpen(id))
                        this.EchoError(webBook);
                    string newWiId = "";
                    string sCom = "";
                    string sErr = "";
                    if (!webBook.moBaseBook.xl_2_localDb(null))
                    {
                        return Api(-1, webBook.moBaseBook.ErrDescription);
                    }
                    // When the template has presave rules, auto ids are applied and those rules
                    // run. The grid is then written to the local store a second time so that the
                    // save picks up the values the rules changed.
                    if (webBook.thisBook.RulesPreSave != null && webBook.thisBook.RulesPreSave.Count > 0)
                    {
                        webBook.ApplyRulesOnAutoIdsBeforeSave();
                        webBook.ApplyRules("presave", webBook.thisBook.RulesPreSave.Select(t => t.Id).ToList());
                        if (!webBook.moBaseBook.xl_2_localDb(null))
                        {
                            return Api(-1, webBook.moBaseBook.ErrDescription);
                        }
                    }
                    var saveRes = webBook.CaseSave(false, "", ref newWiId, ref sCom, 0, ref sErr);
                    if (!saveRes)
                    {
                        return Api(-1, sErr);
                    }
                    // Every comma-separated item CaseSave puts in newWiId is appended to the list
                    // returned as fail.
                    if (!string.IsNullOrEmpty(newWiId))
                    {
                        failIds.AddRange(Util.ToArray(newWiId, ","));
                    }

                }

            }
            return Api(new { fail = failIds });
        }

        /// <summary>
        /// Turns a filter key into filter text. A key starting with "filter:" is looked up in Cache
        /// first. A key of the exact form "filter:" plus digits, such as "filter:42", is then
        /// loaded from cDataFilterRepo by id 42 and cached when the result is not empty. Any other
        /// key, or a key with no filter found, yields an empty string.
        /// </summary>
        protected string GetFilter(string key)
        {
            string filters = null;
            if (key.StartsWith("filter:"))
            {
                filters = Cache.Get<string>(key);
            }
            if (!string.IsNullOrEmpty(filters))
            {
                return filters;
            }
            Match mat = Regex.Match(key, @"^filter:(?<fid>\d+)$");
            if (mat.Success)
            {
                int fid = int.Parse(mat.Result("${fid}"));
                var dao = new cDataFilterRepo();
                dao.Connect(this.st);
                filters = dao.GetFilters(fid);

                if (!string.IsNullOrEmpty(filters))
                {
                    Cache.Set(key, filters);
                    return filters;
                }

            }
            return string.Empty;
        }

        /// <summary>
        /// Finds the previous and next case around rcId in the same list the user is browsing, so
        /// the client can step between cases. wi1 is the previous neighbour and wi2 the next. Each
        /// carries a work item id, a case id and an upd flag, and any of them can be empty.
        /// </summary>
        public ApiResult GetPrevNext(string rtId, string rcId, string wiId, string prevNextWiId
            , int tId = 0
            , int bid = 0, int page = 1, int size = 0, string sort = "", int order = 0
           , string grp = "", string filter = "", string kw = "")
        {
            var wi1 = new { wi = "", rcId = "", upd = 0 };
            var wi2 = new { wi = "", rcId = "", upd = 0 };
            // In work item mode the neighbours come from prevNextWiId. If that list is empty or
            // lacks wiId, both neighbours come back empty without any query.
            if (!string.IsNullOrEmpty(wiId))
            {
                if (string.IsNullOrEmpty(prevNextWiId) || !Pubfunc.f_itemExists(wiId, prevNextWiId, ","))
                {
                    return Api(new { wi1, wi2 });
                }
            }
            int recount = 0;

            // A filter argument is a cache key that GetFilter resolves; an unresolved key becomes
            // an empty filter.
            if (!string.IsNullOrEmpty(filter))
            {
                filter = GetFilter(filter);
            }
            var mErrDesc = "";

            var dao = new cGetData();
            dao.Connect(this.st);
            string sShowField = "";
            IESRecordset rs = null;
            // The row source depends on the ids given. Without wiId, the report list for rtId is
            // queried. With wiId but no rtId, the user's to-do work items are queried. With both,
            // the to-do list for template rtId and table tId is queried. Each query uses the same
            // paging, sort, group and keyword arguments the client list used.
            if (string.IsNullOrEmpty(wiId))
            {
                sShowField = Util.GetShowField(thisConn.m_oUserOption, "report", "");
                var tabs = GetTmpTables(rtId);
                // The first table returned for the template serves as the main table name for the
                // query.
                rs = dao.GetData(rtId, tabs, tabs[0].Name, ref recount, ref mErrDesc, thisConn.m_oUserOption, size, page, this.st.loginInfo.userId,
                    Util.ToGroupFilter(grp), filter, sShowField, Util.ToKeywordFilter(kw), sort, (CESEnum_OrdType)order);
            }
            else if (string.IsNullOrEmpty(rtId))
            {
                sShowField = Util.GetShowField(thisConn.m_oUserOption, "workings", "");
                var wiDao = new cWorkItemRepo();
                wiDao.Connect(this.st);
                rs = wiDao.GetList(UserId, CESEnum_wiState.ToDo, ref recount, ref sort, size, page, sShowField, (CESEnum_OrdType)order, "", Util.ToKeywordFilter(kw), thisConn.replacerId, bid, "", thisConn.m_oUserOption, false);
            }
            else
            {
                sShowField = Util.GetShowField(thisConn.m_oUserOption, "working", "");
                var tabs = GetTmpTables(rtId);
                var rtName = tabs[0].Name;
                string prop = null;
                rs = dao.GetData_todo(rtId, tabs, rtName, tId, ref recount, ref mErrDesc, thisConn.m_oUserOption, size, page, UserId,
                    Util.ToGroupFilter(grp), prop, sShowField, Util.ToKeywordFilter(kw), sort, (CESEnum_OrdType)order);
            }

            if (rs == null)
                this.EchoError(dao);


            var prevRcId = "";
            var prevUpd = 0;

            var nextRcId = "";
            var nextUpd = 0;
            var dt = Util.ToDataTable(rs);
            if (string.IsNullOrEmpty(wiId))
            {
                // In report mode the row whose _rcId equals rcId is found, and its direct
                // neighbours in the returned page become prev and next. A case on the first or
                // last row of the page has no neighbour on that side.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (dt.Rows[i]["_rcId"].ToString() == rcId)
                    {
                        prevUpd = 0;
                        nextUpd = 0;

                        if (i > 0)
                        {
                            prevRcId = dt.Rows[i - 1]["_rcId"].ToString();
                            var lockState = ConvertHelper.ToInt32(dt.Rows[i - 1]["_lockState"].ToString());
                            // A neighbour gets an upd value only when it has no work item id and
                            // its lock state is 0, 3 or 4. In every other case upd stays 0.
                            var canUpdateFill = lockState == 0 || lockState == 3 || lockState == 4;
                            if (string.IsNullOrWhiteSpace(dt.Rows[i - 1]["_wiId"].ToString()))
                            {
                                if (canUpdateFill)
                                {
                                    prevUpd = ConvertHelper.ToInt32(dt.Rows[i - 1]["_upd"].ToString());
                                }
                            }
                        }
                        if (i < dt.Rows.Count - 1)
                        {
                            nextRcId = dt.Rows[i + 1]["_rcId"].ToString();
                            var lockState = ConvertHelper.ToInt32(dt.Rows[i + 1]["_lockState"].ToString());
                            var canUpdateFill = lockState == 0 || lockState == 3 || lockState == 4;
                            if (string.IsNullOrWhiteSpace(dt.Rows[i + 1]["_wiId"].ToString()))
                            {
                                if (canUpdateFill)
                                {
                                    nextUpd = ConvertHelper.ToInt32(dt.Rows[i + 1]["_upd"].ToString());
                                }
                            }
                        }
                        break;
                    }
                }
                wi1 = new { wi = "", rcId = prevRcId, upd = prevUpd };
                wi2 = new { wi = "", rcId = nextRcId, upd = nextUpd };
            }
            else
            {
                string eWiId = "";
                string nWiId = "";
                // For example, prevNextWiId "5,7,9" with wiId "7" gives previous "5" and next "9",
                // while wiId "5" gives no previous and next "7".
                var wiArr = prevNextWiId.Split(',');
                for (var i = 0; i < wiArr.Length; i++)
                {
                    if (wiArr[i] == wiId)
                    {
                        if (i > 0)
                        {
                            eWiId = wiArr[i - 1];
                        }
                        if (i < wiArr.Length - 1)
                        {
                            nWiId = wiArr[i + 1];
                        }
                    }
                }

                // eObl counts how many neighbour ids are needed (0, 1 or 2). The scan over the
                // rows stops once that many _rcId values have been found.
                var eObl = (string.IsNullOrEmpty(eWiId) ? 0 : 1) + (string.IsNullOrEmpty(nWiId) ? 0 : 1);
                var f = 0;
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    if (!string.IsNullOrEmpty(eWiId) && dt.Rows[i]["_wiId"].ToString() == eWiId)
                    {
                        prevRcId = dt.Rows[i]["_rcId"].ToString();
                        f++;
                    }
                    if (!string.IsNullOrEmpty(nWiId) && dt.Rows[i]["_wiId"].ToString() == nWiId)
                    {
                        nextRcId = dt.Rows[i]["_rcId"].ToString();
                        f++;
                    }
                    if (f == eObl)
                        break;

                }

                wi1 = new { wi = eWiId, rcId = prevRcId, upd = 0 };
                wi2 = new { wi = nWiId, rcId = nextRcId, upd = 0 };

            }

            return Api(new { wi1, wi2 });
        }

        /// <summary>
        /// Grows or shrinks a row or column range of the session book. type is "row" or "col" with
        /// an optional "del" prefix, val is the count, and sh, r and c are zero-based.
        /// </summary>
        public ApiResult ExpandRowCol(string kk, string type, int val, int sh, int r, int c, List<PostCell> ps = null, int @base = 0, bool atFstRowBottom = true)
        {
            var webBook = this.LoadCase(kk);
            var sheetId = sh + 1;

            if (webBook.thisBook.isWps)
            {
                // For a Wps book only the data range of the matching expanding table style is
                // moved, by plus or minus val. For example, "delrow" with val 2 moves the range by
                // -2, and the client receives an empty result.
                webBook.AdjustDtRng(type.Contains("row") ? CESEnum_TabStyle.尺寸随内容扩展_从上向下 : CESEnum_TabStyle.尺寸随内容扩展_从左向右, sheetId, @base, (type.StartsWith("del") ? -1 : 1) * val);
                return Api();
            }
            if (ps != null)
            {
                webBook.UpdateArrV(ps, false);
            }
            // Deletions are checked first. A refused deletion returns -3 with the reason, and the
            // grid is left untouched.
            if (type == "delrow" || type == "delcol")
            {
                string error = "";
                if (!webBook.CanDelRC(sh, type == "delrow" ? "r" : "c", type == "delrow" ? r : c, val, ref error))
                {
                    return Api(-3, error);
                }
            }
            // After expanding, the whole book data is returned, because row and column positions
            // of later cells may have shifted.
            webBook.ExpandRowCol(type, val, sh, r, c, atFstRowBottom);

            return Api(webBook.m_oXlBookData);
        }

        /// <summary>
        /// Puts a file already stored on the server into the cell (sh, r, c) of the session book.
        /// vpath must resolve inside the site root through MapInsideRoot; a path that leaves it
        /// raises FileNotFoundException before the book is changed.
        /// </summary>
        public ApiResult UpdateFile(string kk, string type, int sh, int r, int c, string vpath, string disp)
        {
            var webBook = this.LoadCase(kk);
            //虚拟路径转换为绝对路径
            var fileFullPath = MapInsideRoot(vpath);
            if (fileFullPath == null)
            {
                throw new FileNotFoundException();
            }
            var fileName = Path.GetFileName(fileFullPath);
            webBook.UpdateFile(type, sh, r, c, fileName, fileFullPath, disp);

            return Api(new
            {
                val = fileName,
                vpath = vpath,
                disp = disp
            });
        }

        /// <summary>
        /// Applies the field property bindings of cell (sh, r, c) after merging posted cells. A
        /// null result from FldPropBind gives an empty response.
        /// </summary>
        public ApiResult FillBindFld(string kk, int sh, int r, int c, List<PostCell> ps = null)
        {
            var webBook = this.LoadCase(kk);
            if (ps != null)
            {
                webBook.UpdateArrV(ps, false);
            }
            var result = webBook.FldPropBind(sh, r, c);
            if (result != null)
            {
                return Api(result);
            }
            return Api();
        }

        /// <summary>
        /// Runs the listed rules on the session book. The type "presave" applies auto ids first, as
        /// a real save would, and "opGroup" is passed to the rule runner as its last flag. autoSave
        /// tells the client whether the book may save itself after this fill.
        /// </summary>
        public ApiResult ApplyRules(string useBy, string kk, List<string> rules, List<RuleInputParam> inputs, string type = "", List<PostCell> ps = null, int sh = -1, int r = -1, int c = -1)
        {
            var webBook = this.LoadCase(kk);
            if (ps != null)
            {
                webBook.UpdateArrV(ps, false);
            }
            if (type == "presave")
            {
                webBook.ApplyRulesOnAutoIdsBeforeSave();
            }

            object result = webBook.ApplyRules(useBy, rules, inputs, sh, r, c, false, type == "opGroup");
            result = Util.Mixin(result, new
            {
                autoSave = webBook.CanAutoSaveAfterFill(),
            });
            return Api(result);
        }

        /// <summary>
        /// Evaluates the stop condition of one query rule, with judgeAt cast to the judge-at enum.
        /// Any exception becomes error -1 with its message.
        /// </summary>
        public ApiResult ExecStopCond(string kk, string ruleId, int judgeAt, List<PostCell> ps = null)
        {
            try
            {
                var webBook = this.LoadCase(kk);
                if (ps != null)
                {
                    webBook.UpdateArrV(ps, false);
                }
                var result = webBook.ExecStopCond(ruleId, (CESEnum_RuleQryStopCondJudgeAt)judgeAt);


                return Api(result);
            }
            catch (Exception ex)
            {
                return Api(-1, ex.Message);
            }
        }

        /// <summary>
        /// Runs the calculations for a batch of changed cells in order, after the client's cell
        /// data has been joined into the session book. The response holds either the whole book,
        /// when any calculation expanded a table, or only the changed cells, with operation groups
        /// and charts when they changed.
        /// </summary>
        public ApiResult RequestCalBatch(string kk, string useBy, List<CalParamModel> cells, string data)
        {
            var webBook = this.LoadCase(kk);
            webBook.m_oXlBookData.cells = Util.JoinClnArrvToSession(data, webBook, false);
            var hasExpand = false;
            bool hasPartialCalOps = false;
            var charts = new ArrayList();
            var startRules = "";
            var ids = new List<string>();
            // If any cell carries the SSToWpsAfterCal bit in auto, every calculation in the batch
            // is told so, and one extra pass runs after the last cell.
            bool needSsToWpsAfterCal = cells.Where(t => (t.auto & (int)Enum_Auto.SSToWpsAfterCal) == (int)Enum_Auto.SSToWpsAfterCal).Count() > 0;
            for (var i = 0; i < cells.Count; i++)
            {
                var isLast = i == cells.Count - 1;
                var item = cells[i];
                var expand = false;
                var hasOp = false;
                var createWord = false;
                var ids2 = "";
                webBook.ExecCal(item, useBy, charts, ref hasOp, ref expand, ref ids2, ref createWord, ref startRules, -1, -1, ids, needSsToWpsAfterCal);
                // The extra pass covers the batch's bounding box. It starts at the smallest r and
                // c, ends at the largest plus one, and takes its sheet from the first cell. For
                // example, cells at (2,3) and (5,1) give start row 2, start column 1 and end
                // limits 6 and 4. The flag is passed as false there so the pass does not trigger
                // itself again.
                if (isLast && needSsToWpsAfterCal)
                {
                    var minr = cells.Min(t => t.r);
                    var minc = cells.Min(t => t.c);
                    var maxr = cells.Max(t => t.r);
                    var maxc = cells.Max(t => t.c);
                    item = new CalParamModel
                    {
                        t = cells[0].t,
                        r = minr,
                        c = minc,
                        auto = (int)Enum_Auto.SSToWpsAfterCal
                    };
                    webBook.ExecCal(item, useBy, charts, ref hasOp, ref expand, ref ids2, ref createWord, ref startRules, maxr + 1, maxc + 1, ids, false);
                }
                hasExpand |= expand;
                hasPartialCalOps |= hasOp;
            }

            var result = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(startRules))
            {
                result.Add("startRules", startRules);
            }
            // Once any cell expanded a table, the full book data is returned with expand set. When
            // useBy is "second", postback is added so the client reloads.
            if (hasExpand)
            {
                result.Add("expand", hasExpand);
                if (useBy == "second")
                {
                    result.Add("postback", true);
                }
                return Api(Util.Mixin(webBook.m_oXlBookData, result));
            }
            result.Add("cells", webBook.mhResult.Values);
            if (hasPartialCalOps && !hasExpand)
            {
                // Operation groups are read again from the local database only when a calculation
                // touched them.
                var ops = localDB.GetOpsHash(thisConn.localDba, kk);
                result.Add("ops", ops);
            }
            if (charts.Count > 0)
            {
                result.Add("charts", charts);
            }
            return Api(result);
        }

        /// <summary>
        /// Runs the calculation for one cell (t, r, c) after joining the client's cell data into
        /// the book. In an expansion with useBy "second", the whole book returns at once, with
        /// combo-box data refreshed when operations changed. Any other expansion result carries
        /// only the startRules and expand entries plus the creWord and ids entries.
        /// </summary>
        public ApiResult RequestCal(string kk, string useBy, int t, int r, int c, int auto, string data)
        {
            var webBook = this.LoadCase(kk);
            webBook.m_oXlBookData.cells = Util.JoinClnArrvToSession(data, webBook, false);
            var charts = new ArrayList();
            var item = new CalParamModel
            {
                t = t,
                r = r,
                c = c,
                auto = auto
            };
            var expand = false;
            var hasOp = false;
            var startRules = "";
            var ids = "";
            var creWord = false;
            webBook.ExecCal(item, useBy, charts, ref hasOp, ref expand, ref ids, ref creWord, ref startRules);

            var result = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(startRules))
            {
                result.Add("startRules", startRules);
            }
            if (expand)
            {
                result.Add("expand", expand);
                if (useBy == "second")
                {
                    result.Add("postback", true);
                    if (hasOp)
                    {
                        webBook.m_oXlBookData.cboDatas = localDB.GetCboDatas(thisConn.localDba, kk);
                    }
                    return Api(Util.Mixin(webBook.m_oXlBookData, result));
                }
            }
            else
            {
                result.Add("cells", webBook.mhResult.Values);
                if (hasOp && !expand)
                {
                    var ops = localDB.GetOpsHash(thisConn.localDba, kk);
                    result.Add("ops", ops);
                }
                if (charts.Count > 0)
                {
                    result.Add("charts", charts);
                }
            }

            if (creWord)
            {
                result.Add("creWord", webBook.WordFileExist());
            }
            // ids is a comma list of "table:id" items, such as "3:abc,4". That example gives {t
            // "3", id "abc"} and {t "4", id ""}: an item without a colon is all table and has an
            // empty id.
            if (!string.IsNullOrEmpty(ids))
            {
                var scs = Util.ToArray(ids, ",").Select(it =>
                new
                {
                    t = it.IndexOf(":") == -1 ? it : it.Substring(0, it.IndexOf(":")),
                    id = it.IndexOf(":") == -1 ? "" : it.Substring(it.IndexOf(":") + 1)
                });

                result.Add("ids", scs);
            }
            return Api(result);
        }
        /// <summary>
        /// Checks a value the user is typing against the validation of cell (sh, r, c) without
        /// keeping it. The zero-based coordinates become one-based sheet, row and column ids for
        /// the cell lookup.
        /// </summary>
        public ApiResult InputVerify(string kk, int sh, int r, int c, string v, List<PostCell> ps)
        {
            var webBook = this.LoadCase(kk);

            if (ps != null)
            {
                webBook.UpdateArrV(ps, false);
            }
            int sheetId = sh + 1;
            int rowId = r + 1;
            int colId = c + 1;
            var vcc = Util.GetCell(webBook.m_oXlBookData.cells, sheetId, rowId, colId);
            // The cell gets the candidate value v only for the duration of CalDataValidation. The
            // finally block restores the old value even if validation throws, so the session book
            // is left unchanged.
            var orgV = vcc.v;
            vcc.v = v;
            try
            {
                webBook.CalDataValidation(ref webBook.mhResult, sheetId, rowId, colId, v);
            }
            finally
            {
                vcc.v = orgV;
            }

            return Api(new
            {
                cells = webBook.mhResult.Values
            });
        }

        /// <summary>
        /// Pre-save check. It joins the client data into the book, optionally runs data validation,
        /// recalculates the auto-id formulas, writes the grid to the local store and checks
        /// required cells. Failures come back as error -1 with an HTML message and the details.
        /// </summary>
        public ApiResult Verify(string kk, bool dvt = false, string data = "")
        {
            var webBook = this.LoadCase(kk);
            bool isVererror = false;
            int errSheetNo = -1;
            int errNum = -1;
            string errMsg = "error";
            ArrayList errSpec = new ArrayList();
            bool t = true;

            try
            {
                webBook.m_oXlBookData.cells = Util.JoinClnArrvToSession(data, webBook, false);
                // A "verify" form field equal to "false" switches off recalculation and the
                // required-cell check. "verifynull" is only read when "verify" is absent.
                if (this.Request["verify"] != null)
                {
                    if (this.Request["verify"] == "false")
                        t = false;
                }
                else if (this.Request["verifynull"] != null && this.Request["verifynull"] == "false")
                {
                    t = false;
                }

                // Data validation runs only when the client asks for it (dvt) and the book has
                // CheckValid set. Its errors return early as notNullError.
                if (dvt && webBook.thisBook.CheckValid)
                {
                    var notNullError = new Dictionary<string, Dictionary<string, Object>>();
                    webBook.AppDataValidation(ref notNullError);
                    if (notNullError.Count > 0)
                    {
                        return Api(new { notNullError = notNullError.Values });
                    }
                }

                //保存前计算公式
                var outCells = new ArrayList();
                if (t)
                {
                    webBook.CalFormulasOnAutoIdsBeforeSave(outCells);
                }
                XlRng range = null;
                // The grid is always written to the local store, even with checks switched off, so
                // the required-cell check reads current values.
                if (!webBook.moBaseBook.xl_2_localDb(range))
                {
                    return Api(-1, webBook.moBaseBook.ErrDescription);
                }
                if (t)
                {
                    bool bResult = false;
                    if (!webBook.ValidNotNull(ref bResult, ref errSheetNo, ref errSpec))
                    {
                        return Api(webBook.moBaseBook.ErrDescription);
                    }
                    if (!bResult)
                    {
                        isVererror = true;
                    }
                }
                var obj = new Dictionary<string, object>();
                // errNum is always -1 here, and errMsg is the HTML text made by makeErrMsg from
                // the error specs.
                if (isVererror)
                {
                    obj.Add("errSheetNo", errSheetNo);
                    obj.Add("errSpec", errSpec);
                    obj.Add("errNum", errNum);
                    errMsg = makeErrMsg(webBook, errSpec);
                    obj.Add("errMsg", errMsg);
                    obj.Add("cells", outCells);
                    return Api(-1, errMsg, obj);
                }
                return Api(new
                {
                    cells = outCells,
                });

            }
            catch (Exception e)
            {
                return Api(-1, e.Message);
            }

        }

        /// <summary>
        /// Turns the error spec list from ValidNotNull into HTML text. Messages marked pp are
        /// listed once each, and messages marked trequired are listed with their range. Every other
        /// item is grouped by sheet and by error kind into lines of field names with cell
        /// positions. A null list gives "error".
        /// </summary>
        private string makeErrMsg(WebBookRepo webBook, ArrayList arrErrSpec)
        {
            if (arrErrSpec == null)
                return "error";
            string sErrMsg = "";

            // Anything that is not an ArrayList by runtime type name yields an empty message.
            if (arrErrSpec.GetType().Name.ToLower() != "arraylist")
            {
                return sErrMsg;
            }
            string ss = "";

            IEnumerator myEnumerator = arrErrSpec.GetEnumerator();

            var shEmptyKey = new Dictionary<int, Dictionary<string, object>>();

            while (myEnumerator.MoveNext())
            {
                var item = myEnumerator.Current as Dictionary<string, object>;

                int t = Convert.ToInt32(item["t"]);
                string sEr = "";

                // pp messages are added only if the same text is not already in the message, so
                // repeated table-level messages show once.
                if (item.ContainsKey("pp"))
                {
                    sEr = item["pp"].ToString();
                    if (ss.IndexOf(sEr) < 0)
                    {
                        ss = ss + sEr + "\r\n";
                    }
                }
                else if (item.ContainsKey("trequired"))
                {
                    sEr = Util.RmFunc(mRm.GetString("R84106"), item["rng"].ToString());
                    ss = ss + sEr + "\r\n";
                }
                else
                {
                    // Per sheet t, one dictionary collects the names of failing cells under the
                    // three error kinds "*", "#" and "d", which are the only keys seeded.
                    Dictionary<string, object> dic;
                    if (shEmptyKey.ContainsKey(t))
                    {
                        dic = shEmptyKey[t];
                    }
                    else
                    {
                        dic = new Dictionary<string, object>();
                        dic.Add("*", "");
                        dic.Add("#", "");
                        dic.Add("d", "");
                        shEmptyKey.Add(t, dic);
                    }
                    // Each failing cell appends "," + field name + "[" + CellCombiner(r, c) + "]"
                    // to its kind's list. The leading comma is cut off later with Substring(1).
                    dic[item["err"] as string] = dic[item["err"] as string] + "," + string.Format("{0}[{1}]", item["f"], xlFunc.CellCombiner(Convert.ToInt32(item["r"]), Convert.ToInt32(item["c"])));

                }


            }
            if (ss != "")
            {
                sErrMsg = ss + "\r\n";
            }

            myEnumerator = shEmptyKey.GetEnumerator();

            var shs = webBook.GetTpRoot().SelectSingleNode("WebContent/bk") as XmlElement;

            while (myEnumerator.MoveNext())
            {
                var item = (KeyValuePair<int, Dictionary<string, object>>)myEnumerator.Current;
                // Sheet keys are zero-based, and the bk element's sh nodes are one-based, so key 0
                // selects sh[@i=1], whose n attribute names the sheet in the header line.
                XmlElement sh = shs.SelectSingleNode("sh[@i=" + (Convert.ToInt32(item.Key) + 1).ToString() + "]") as XmlElement;
                sErrMsg = sErrMsg + new string(' ', 2) + Util.RmFunc(mRm.GetString("R84034"), sh.GetAttribute("n")) + "\r\n";
                var dic = item.Value;
                // Sheet headers get a two-space indent and the kind lines a six-space indent. Each
                // kind line ends with its resource text (R84035, R84036 or R84037), and kinds with
                // no cells are left out.
                if (dic["*"].ToString() != "")
                {
                    sErrMsg = sErrMsg + new string(' ', 6) + dic["*"].ToString().Substring(1) + new string(' ', 1) + mRm.GetString("R84035") + "\r\n";
                }
                if (dic["#"].ToString() != "")
                {
                    sErrMsg = sErrMsg + new string(' ', 6) + dic["#"].ToString().Substring(1) + new string(' ', 1) + mRm.GetString("R84036") + "\r\n";
                }
                if (dic["d"].ToString() != "")
                {
                    sErrMsg = sErrMsg + new string(' ', 6) + dic["d"].ToString().Substring(1) + new string(' ', 1) + mRm.GetString("R84037") + "\r\n";
                }
            }

            // Encoding runs before CRLF becomes <br>, so the inserted tags are not escaped. Spaces
            // become &nbsp; so the indents survive in HTML.
            sErrMsg = HttpUtility.HtmlEncode(sErrMsg).Replace("\r\n", "<br>").Replace(" ", "&nbsp;");
            return sErrMsg;
        }

        /// <summary>
        /// Releases the case kk when the user leaves it. An empty kk, or a kk with no book in the
        /// session, is ignored. Otherwise the book is checked in and removed from the session, so
        /// later calls with the same kk no longer reach it.
        /// </summary>
        public ApiResult CheckInAtLeave(string kk, int hasNoClearFldsOnkk = 0, bool save = false)
        {
            if (string.IsNullOrEmpty(kk))
            {
                return Api();
            }
            var webBook = this.LoadCase(kk, false);
            if (webBook == null)
            {
                return Api();
            }
            // With save set, a read-only work item is saved once before check-in. The ref
            // arguments share one throwaway string.
            if (save && webBook.thisBook.bWiIsReadOnly)
            {
                var unused = "";
                webBook.CaseSave(false, "", ref unused, ref unused, 1, ref unused, 0);
            }
            // hasNoClearFldsOnkk == 1 passes false as the last CheckInBook argument. Any other
            // value passes true.
            WebBookRepo.CheckInBook(this.thisConn, webBook.thisBook, hasNoClearFldsOnkk != 1);

            this.Session.RemoveCaseBook(kk);
            return Api();
        }

        /// <summary>
        /// Finds which dropdown standard applies to field fid at cell (r, c). It evaluates the
        /// field's OpCondSpec with the rule agent and returns that standard's id, type, read-only
        /// flag and auto-list mode, or an empty result when no standard matches.
        /// </summary>
        public ApiResult GetDynamicStd(string kk, int fid, int r, int c, List<PostCell> ps = null)
        {
            var wbk = this.LoadCase(kk);
            if (ps != null)
            {
                wbk.UpdateArrV(ps, false);
            }
            var agent = new cRuleAgent();
            agent.Connect(this.st, localDbKey: this.thisConn.localDBKey);
            agent.InitForApp(wbk.thisBook.RtId, this.st.loginInfo.userId, wbk.thisBook.RcId, wbk.thisBook.kk, wbk.thisBook.wftName);

            var rtifs = wbk.rtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fid));
            var rtif = rtifs.Fields.FirstOrDefault(f => f.Id == fid);

            string exp = rtif.OpCondSpec;

            string varExp = agent.getRepVar(exp);
            // Only tables not in the 尺寸完整固定 style depend on the current row or column. For those,
            // the variables are read from the single cell (r+1, c+1), and for fixed tables no
            // range is given.
            var depOnZb = rtifs.Style != CESEnum_TabStyle.尺寸完整固定;
            var rng = depOnZb ? new XlRng()
            {
                r1 = r + 1,
                r2 = r + 1,
                c1 = c + 1,
                c2 = c + 1,
                wpsSheetId = 0,
            } : null;
            new Rules(wbk, this.st).Rule_GetRepVar(varExp, rtifs.Id, depOnZb, rng, true);

            var rs = agent.ApplySimple(exp, 0, 1);
            if (rs == null)
                this.EchoError(agent);

            int stdId = 0;
            ESRtFldStd std = null;
            // The first column of the first result row is taken as the standard id, and it must be
            // one of the field's own FldStdList entries.
            if (rs.rowCount > 0 && !rs.get_fieldIsNull(0))
            {
                stdId = rs.get_fieldsInt(0, 0);
                std = rtif.FldStdList.FirstOrDefault(it => it.StdId == stdId);
            }
            if (std == null)
            {
                return Api();
            }
            return Api(new
            {
                id = stdId,
                readOnly = rtif.StdMia,
                type = std.StdType,
                autoList = std.DropdownMode,
            });
        }
        /// <summary>
        /// Builds the pick tree for standard stdId on field fldId. It loads the tree, applies the
        /// field's standard filter when the tree's data source type is 1, fills the tree rows into
        /// the local database and returns them with the display options.
        /// </summary>
        public ApiResult PopTree(int stdId, int fldId = 0, string rtId = "", int tId = 0, string kk = "", int r = 0, int c = 0, List<PostCell> ps = null)
        {
            var wbk = this.LoadCase(kk);
            if (ps != null)
            {
                wbk.UpdateArrV(ps, false);
            }
            var dao = new ESStdTreeRepo();
            dao.Connect(this.st);
            var tree = dao.GetOne(stdId);
            if (tree == null)
                this.EchoError(dao);
            int doRet = 0;

            var tab = wbk.rtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fldId));
            var std = tab.Fields.FirstOrDefault(f => f.Id == fldId).FldStdList.FirstOrDefault(t => t.StdId == stdId);

            var option = new
            {
                multiSel = std.MultiSel,
                checkDescendant = std.CheckDescendant,
                treeSepFill = std.TreeSeparateFill,
                rtnType = std.TreeRtnType,
                sortByNode = std.SortByNode,
                treeStyle = tree.Style,
                leafOnly = tree.LeafOnly,
                splitChar = tree.SplitChar,
                tabStyle = tab.Style,
            };
            // Only data source type 1 with a non-empty StdFilter replaces the tree's ExpSpec with
            // the field's filter spec and resolves its variables.
            if (tree.Ds.DsType == 1)
            {
                if (!string.IsNullOrEmpty(std.StdFilter))
                {
                    var nfilterspec = true;

                    if (!string.IsNullOrEmpty(std.StdFilter))
                    {
                        tree.ExpSpec = std.StdFilterSpec;
                        nfilterspec = std.FilterNoMatch;
                    }
                    var r1 = new Rules(wbk, this.st);
                    XlRng rng = null;
                    // FilterNoMatch true evaluates the filter without a cell range. false ties the
                    // variables to the current cell (r+1, c+1), so the filter can depend on that
                    // row or column.
                    if (!nfilterspec)
                    {
                        rng = new XlRng
                        {
                            r1 = r + 1,
                            r2 = r + 1,
                            c1 = c + 1,
                            c2 = c + 1,
                            wpsSheetId = 0,
                        };
                    }
                    var agent = new cRuleAgent();
                    agent.Connect(this.st, localDbKey: this.thisConn.localDBKey);
                    agent.InitForApp(wbk.thisBook.RtId, this.st.loginInfo.userId, wbk.thisBook.RcId, wbk.thisBook.kk, wbk.thisBook.wftName);
                    var r11 = agent.getRepVar(tree.ExpSpec);
                    r1.Rule_GetRepVar(r11, tab.Id, !nfilterspec, rng, false);
                }
            }
            // CreateLocalData writes the tree rows for rtId and kk into the local database, and
            // CreateTreeFromLocal then reads them back as the nested tree sent to the client.
            if (!dao.CreateLocalData(this.thisConn.localDBKey, tree, ref doRet, rtId, kk, this.thisConn.localDba))
                this.EchoError(dao);
            return Api(new
            {
                treename = tree.Name,
                tree = Util.CreateTreeFromLocal(this.thisConn.localDba, tree.Id),
                option = option
            });

        }

        /// <summary>
        /// Serves one page of a pick list for field fldId and, unless pageOnly is set, the list's
        /// group tree as well. The options describe how the choice is filled back: field mapping,
        /// titles, multi-select and fill direction. atMost is added when the table may not grow.
        /// </summary>
        public ApiResult PopList(int stdId
            , int fldId = 0
            , string rtId = ""
            , int tId = 0
            , int size = 20, int page = 1
            , string grp = "", string filter = "", string kw = "", string sort = "", CESEnum_OrdType order = default
            , string kk = "", int r = 0, int c = 0, List<PostCell> ps = null, bool pageOnly = false
            , string wps = ""
            )
        {
            var wbk = this.LoadCase(kk);
            // Wps books take the posted values as the wps string, and grid books take the ps cell
            // list. In both cases the values are only merged when ps is not null.
            if (wbk.thisBook.isWps)
            {
                if (ps != null)
                {
                    wbk.JsCaseBook.SetVals(wps);
                }
            }
            else if (ps != null)
            {
                wbk.UpdateArrV(ps, false);
            }
            if (!string.IsNullOrEmpty(filter))
            {
                filter = GetFilter(filter);
            }
            var dao = new ESStdListRepo();
            dao.Connect(this.st);
            var list = dao.GetOne(stdId);
            if (list == null)
                this.EchoError(dao);
            object ret = new
            {
                noPage = list.NoPage,
                hasGrp1 = list.GrpType == CESEnum_ListGrpType.横向,
                hasGrp2 = list.GrpType == CESEnum_ListGrpType.纵向,
                repeatSel = list.RepeatSel,
                qryType = list.QryType,
                thumbShowInGrid = list.ThumbShowInGrid,
                mouseEnterShowPic = list.MouseEnterShowPic,
            };
            int recount = 0;
            List<ESRtTable> rtTables = wbk.rtTables;
            var tab = rtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fldId));

            var rtField = tab.Fields.FirstOrDefault(f => f.Id == fldId);

            var stdFlds = rtField.FldStdList.FirstOrDefault(t => t.StdId == stdId);
            // A field-level StdFilter overrides the list's own expression and group spec.
            // FilterNoMatch then decides whether the filter is tied to the current cell.
            var nfilterspec = true;
            if (!string.IsNullOrEmpty(stdFlds.StdFilter))
            {
                list.ExpSpec = stdFlds.StdFilterSpec;
                list.GrpSpec = stdFlds.ListGrpSpec;

                nfilterspec = stdFlds.FilterNoMatch;
            }
            // Without an explicit ListFill mapping, the first list field marked IsReturnText, or
            // else the first list field, is mapped to fldId. Field 7 and fldId 20, for example,
            // give "7->20".
            var test = stdFlds.ListFill;
            if (string.IsNullOrEmpty(test))
            {
                var a = list.GetStdFlds().Where(f => f.IsReturnText).Select(f => f.FldId.ToString()).FirstOrDefault();
                if (!string.IsNullOrEmpty(a))
                {
                    test = a + "->" + fldId;
                }
                else
                {
                    test = list.GetStdFlds()[0].FldId + "->" + fldId;

                }
            }
            // Each "from[:1]->to" item becomes a mapping, and ":1" sets link. "12:1->34,15->36"
            // gives {12, 34, link} and {15, 36, no link}.
            var fmList = Regex.Matches(test, @"(?<f>\d+)(?<l>(\:1)?)->(?<t>\d+)").Cast<Match>().Select(m => new
            {
                from = int.Parse(m.Result("${f}")),
                to = int.Parse(m.Result("${t}")),
                link = m.Result("${l}") != ""
            });
            var title = list.GetStdFlds().Select(t => new
            {
                fldId = t.FldId,
                fldName = String.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName,
                bastType = t.BaseType,
                dispTotal = t.DispTotal,
            });
            // fillDirect uses the standard's own direction only for a data field (HeadMark 0) in a
            // 尺寸随内容扩展_横纵展开 table. Every other case gets left-to-right.
            ret = Util.Mixin(ret, new
            {
                fm = fmList,
                fld = title,
                repeatSel = stdFlds.MultiSel,
                tabStyle = tab.Style,
                mergeFill = stdFlds.MergeFill,
                splitChar = stdFlds.SeparatorChar,
                fillDirect = tab.Style == CESEnum_TabStyle.尺寸随内容扩展_横纵展开 && rtField.HeadMark == 0 ? stdFlds.FillDirect : CesEnum_FillDirect._横表头填充方向从左向右,
            });

            if (stdFlds.LimitExpand)
            {
                // byX means picked rows fill downward, and byY means they fill rightward. Each
                // follows from the table style and, for cross tables, from HeadMark and
                // FillDirect.
                var byX = tab.Style == CESEnum_TabStyle.尺寸随内容扩展_从上向下
                                    || (tab.Style == CESEnum_TabStyle.尺寸随内容扩展_横纵展开 && (rtField.HeadMark == 1 || (rtField.HeadMark == 0 && stdFlds.FillDirect == CesEnum_FillDirect._横表头填充方向从左向右)));
                var byY = tab.Style == CESEnum_TabStyle.尺寸随内容扩展_从左向右
                   || (tab.Style == CESEnum_TabStyle.尺寸随内容扩展_横纵展开 && (rtField.HeadMark == 2 || (rtField.HeadMark == 0 && stdFlds.FillDirect == CesEnum_FillDirect._横表头填充方向从上向下)))
                   ;
                if (byX && !tab.ExtDownward || byY && !tab.ExtRightward)
                {
                    // When the fill direction cannot grow the table, atMost is the space left in
                    // it. Rows use table.Rng.r2 - r, so r2 = 20 and r = 15 allow 5 picks; columns
                    // use table.Rng.c2 - c. Cross tables are looked up as "T" + id + "_" +
                    // HeadMark, and other tables as "T" + id.
                    var table = wbk.xlTables.GetByName("T" + tab.Id + (tab.Style == CESEnum_TabStyle.尺寸随内容扩展_横纵展开 ? "_" + rtField.HeadMark : ""));
                    var atMost = 1;

                    if (byX)
                    {
                        atMost = table.Rng.r2 - r;
                    }
                    if (byY)
                    {
                        atMost = table.Rng.c2 - c;
                    }
                    ret = Util.Mixin(ret, new { atMost = atMost });
                }
            }
            XlRng rng = null;
            if (!nfilterspec)
            {
                rng = new XlRng
                {
                    r1 = r + 1,
                    r2 = r + 1,
                    c1 = c + 1,
                    c2 = c + 1,
                    wpsSheetId = 0,
                };
            }
            var agent = new cRuleAgent();
            agent.Connect(this.st, localDbKey: this.thisConn.localDBKey);
            agent.InitForApp(wbk.thisBook.RtId, this.st.loginInfo.userId, wbk.thisBook.RcId, wbk.thisBook.kk, wbk.thisBook.wftName);

            var repVar = agent.getRepVar(list.ExpSpec);
            // Variables of the list expression are resolved by WpsRules for Wps books and by Rules
            // otherwise. Both read the current cell only when the filter is tied to it.
            if (wbk.thisBook.isWps)
            {
                new WpsRules(wbk, this.st).Rule_GetRepVar(repVar, tab.Id, !nfilterspec, rng, tab.Style != CESEnum_TabStyle.尺寸完整固定);
            }
            else
            {
                new Rules(wbk, this.st).Rule_GetRepVar(repVar, tab.Id, !nfilterspec, rng, tab.Style != CESEnum_TabStyle.尺寸完整固定);
            }
            dynamic data = new
            {
                showByFilter = list.ShowByFilter
            };
            // Rows are fetched unless the list only shows after filtering. pageOnly forces a
            // fetch, so a paging request always gets rows back.
            if (!list.ShowByFilter || pageOnly)
            {
                var rs = dao.Execute(list, ref recount, size, page, Util.ToGrpCond(grp, list), Util.ToFilterCond(filter, list), Util.ToKeywordFilter(kw), sort, order, rtId, kk, this.thisConn.localDBKey);
                if (rs == null)
                    this.EchoError(dao);

                DataTable dt = Util.ToDataTable(rs);

                // Link columns are added for list fields that map into picture or file fields, and
                // for visible picture or file fields of the list itself.
                var rtFlds = fmList.Where(f => tab.Fields.Exists(it => it.Id == f.to && (it.BaseType == CESEnum_BaseType.图片 || it.BaseType == CESEnum_BaseType.文件))).Select(f => f.from).ToList();
                rtFlds = rtFlds.Union(list.GetStdFlds().Where(f => !f.Hidden && (f.BaseType == (int)CESEnum_BaseType.图片 || f.BaseType == (int)CESEnum_BaseType.文件)).Select(f => f.FldId)).ToList();
                if (rtFlds.Count() > 0)
                {
                    dt = Util.AppendLinks(dt, this.st, list.GetStdFlds(), rtFlds, list.ThumbShowInGrid, list.MouseEnterShowPic);
                }
                Util.AppendFmt(dt, this.st, list);

                // Hidden list fields are named, by display name or else field name, to
                // MakeDataPage.
                List<string> filterFlds = list.GetStdFlds().Where(t => t.Hidden).Select(t => string.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName).ToList();
                data = Util.MakeDataPage(dt, page, size, recount, filterFlds);
            }
            if (!pageOnly)
            {
                if (list.HasGrp)
                {
                    var rs1 = dao.ExecuteGrp(list, 0, 1, null, "", "", kk);
                    if (rs1 == null)
                        this.EchoError(dao);

                    DataTable dt1 = Util.ToDataTable(rs1);
                    // Group columns are walked backwards because columns are removed as the loop
                    // goes. Columns matching a grouping field's display name are renamed "F" +
                    // field id, and all others are dropped.
                    for (int i = dt1.Columns.Count - 1; i >= 0; i--)
                    {
                        var fld = list.GetStdFlds().Where(t => string.Equals(t.DispName, dt1.Columns[i].ColumnName, StringComparison.OrdinalIgnoreCase) && t.IsGrp).FirstOrDefault();
                        if (fld == null)
                        {
                            dt1.Columns.RemoveAt(i);
                        }
                        else
                        {
                            dt1.Columns[i].ColumnName = "F" + fld.FldId;
                        }
                    }

                    data = Util.Mixin(data, new
                    {
                        grp = Util.MakeTree(dt1)
                    });
                }
                else if (list.GrpType == CESEnum_ListGrpType.纵向)
                {
                    // A 纵向 list without HasGrp shows the first list field that has a TreeId as a
                    // side tree. fill is true unless that tree is not 部件可选 and the field has a
                    // TreeFldId.
                    var treeFld = list.GetStdFlds().Where(f => f.TreeId != 0).FirstOrDefault();
                    var treeAst = new ESStdTreeRepo();
                    treeAst.Connect(this.st);
                    var tree = treeAst.GetOne(treeFld.TreeId);
                    if (!treeAst.CreateLocalData(this.thisConn.localDBKey, tree, ref recount, "", "", this.thisConn.localDba))
                        EchoError(dao);
                    data = Util.Mixin(data, new
                    {
                        tree = Util.CreateTreeFromLocal(this.thisConn.localDba, tree.Id),
                        treeFldId = treeFld.FldId,
                        leafOnly = tree.LeafOnly,
                        fill = tree.Style != CESEnum_TreeStyle.部件可选 && treeFld.TreeFldId == 0 || tree.Style == CESEnum_TreeStyle.部件可选
                    });
                }
            }


            return Api(Util.Mixin(data, new { name = list.Name, option = ret }));
        }

        /// <summary>
        /// Returns the paging settings of list stdId without loading any case.
        /// </summary>
        public ApiResult GetPageInfo(int stdId)
        {

            var dao = new ESStdListRepo();
            dao.Connect(this.st);
            var list = dao.GetOne(stdId);
            if (list == null)
                this.EchoError(dao);
            var ret = new
            {
                noPage = list.NoPage,
                pageSize = list.PageSize
            };
            return Api(ret);
        }

        /// <summary>
        /// Returns the one-based cell range of field fid in the session book, or an empty result
        /// when the book has no such field.
        /// </summary>
        public ApiResult GetFldRng(string kk, int fid)
        {
            var wb = this.LoadCase(kk);
            var rtif = wb.xlTables.GetFld(fid);
            if (rtif == null)
            {
                return this.Api();

            }
            return Api(new
            {
                r1 = rtif.Rng.r1,
                r2 = rtif.Rng.r2,
                c1 = rtif.Rng.c1,
                c2 = rtif.Rng.c2,
            });
        }


        /// <summary>
        /// Resolves the field link of cell (r, c) in the session book kk. The work is done by
        /// GetRtLink_.
        /// </summary>
        public ApiResult GetRtLink(string kk, int fid, int r, int c, List<PostCell> ps = null)
        {
            return this.GetRtLink_(kk, fid, r, c, ps);
        }


        /// <summary>
        /// Callers that already hold the book pass it in, and LoadCase runs only when none is
        /// given. Posted cells are merged before the link is evaluated.
        /// </summary>
        private ApiResult GetRtLink_(string kk, int fid, int r, int c, List<PostCell> ps = null, WebBookRepo book = null)
        {
            if (book == null)
            {
                book = this.LoadCase(kk);
            }

            if (ps != null)
            {
                book.UpdateArrV(ps, false);
            }

            return this._GetRtLink(book, fid, r, c);
        }
        /// <summary>
        /// Decides what a field link opens. A URL returns the URL, a 网盘 link returns a netdisk
        /// listing path, and any other link returns an opencase result with the target case, open
        /// mode, original-case handling and any values to transfer.
        /// </summary>
        ApiResult _GetRtLink(WebBookRepo book, int fid, int r, int c)
        {
            var tab = book.rtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fid));
            var rtif = tab.Fields.FirstOrDefault(f => f.Id == fid);
            var rtifLink = rtif.FldLinks[0];
            // Links of type 自定义 pick their link definition per cell (r+1, c+1). No definition for
            // that cell gives an empty result.
            if (rtif.LinkType == Enum_LinkType.自定义)
            {
                rtifLink = book.GetFldLinkOptionRt(tab, rtif, r + 1, c + 1);
                if (rtifLink == null)
                    return Api();
            }

            if (rtif.LinkType == Enum_LinkType.URL)
            {
                var url = book.GetFldLinkUrl(rtifLink, r + 1, c + 1);
                return Api(new
                {
                    type = "url",
                    url = url
                });
            }
            else if (rtif.LinkType == Enum_LinkType.网盘)
            {
                var url = book.GetFldLinkNetDisk(rtifLink, r + 1, c + 1);
                if (!string.IsNullOrEmpty(url))
                {
                    // A value without "|" is first resolved by NfsHelper into a link path.
                    if (url.IndexOf("|") == -1)
                    {
                        url = NfsHelper.GetLinkPath(this.st, url);
                    }
                    // A trailing separator means a folder. Otherwise the last segment is the file.
                    // "a/b/c.txt" gives name "a/b" with fn "c.txt", and "a/b/" gives name "a/b"
                    // with no fn.
                    var sep = url.IndexOf('/') > -1 ? "/" : "\\";
                    var file = "";
                    if (url.EndsWith(sep))
                    {
                        url = url.Substring(0, url.Length - 1);
                    }
                    else
                    {
                        file = url.Substring(url.LastIndexOf(sep) + 1);
                        url = url.Substring(0, url.LastIndexOf(sep));
                    }
                    url = "nfs/list/?name=" + HttpUtility.UrlEncode(url);
                    if (!string.IsNullOrEmpty(file))
                    {
                        url = url + "&fn=" + HttpUtility.UrlEncode(file);
                    }
                }
                return Api(new
                {
                    type = "netdisk",
                    url = url
                });
            }
            var rtId = rtifLink.LinkRtId;

            var rcId = "";
            var wiid = 0;
            var lIsNew = false;
            var tRcId = "";
            var rcAddSet = false;
            var linkRcId = "";

            // The link's parameters are evaluated at the cell, and cESM uses the resulting array
            // to find the target case id, whether it is an add-set case, the linked work item and
            // whether it is new.
            var param = book.GetFldLinkParam(rtifLink, r + 1, c + 1);
            var arr = book.GetFldLinkParamArr(param);
            var mESM = new cESM();
            mESM.Connect(this.st, "", Util.localDbKey(this.st));
            if (!mESM.GetLinkCaseRcId(ref tRcId, ref arr, arr.GetLength(1) - 1, rtifLink.LinkRtId, ref rcId, ref rcAddSet, ref linkRcId, ref wiid, ref lIsNew, (int)rtifLink.LinkEditMode))
                this.EchoError(mESM);

            var creAsReadOnly = false;
            // A Copy link with no target case has nothing to copy and returns an empty result.
            if (rtifLink.LinkEditMode == CESEnum_linkOpenType.Copy && String.IsNullOrEmpty(rcId))
            {
                return Api();
            }
            bool cmja = false;

            // cmja records the ChangeMenu permission on the target template. It is only checked
            // for links that are not add-set, and it is returned as addSetRt.
            if (!rcAddSet)
            {
                cmja = mESM.GetTmpAcl_withUser(rtId, this.thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.ChangeMenu);
            }

            // Copy, or Duplicate with an existing case, opens a copy read-only. With CheckAuth the
            // user also needs ShowAll on the target template, or the result is "noauth".
            if (rtifLink.LinkEditMode == CESEnum_linkOpenType.Copy || (rtifLink.LinkEditMode == CESEnum_linkOpenType.Duplicate && rcId != "")) //open new copy of existing report
            {
                if (rtifLink.CheckAuth)
                {
                    if (!mESM.GetTmpAcl_withUser(rtId, this.thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.ShowAll))
                    {
                        return Api("noauth");
                    }
                }
                creAsReadOnly = true;
            }
            else if (rtifLink.LinkEditMode == CESEnum_linkOpenType.New || (rtifLink.LinkEditMode == CESEnum_linkOpenType.Empty && rcId == "") || (rtifLink.LinkEditMode == CESEnum_linkOpenType.Duplicate && rcId == "")) //open new form
            {
                // New, or Empty or Duplicate with no target case, opens a new form and needs Write
                // on the target template, or the result is "noauth".
                if (!mESM.GetTmpAcl_withUser(rtId, this.thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.Write))
                {
                    return Api("noauth");
                }

            }

            else
            {
                // Any other mode opens the target case. A user without ChangeMenu gets it
                // read-only, after a ShowAll check when CheckAuth is set, and add-set cases are
                // always read-only.
                if (!mESM.GetTmpAcl_withUser(rtId, this.thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.ChangeMenu))
                {
                    if (rtifLink.CheckAuth)
                    {
                        if (!mESM.GetTmpAcl_withUser(rtId, this.thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.ShowAll))
                            this.EchoError(mESM);
                    }
                    creAsReadOnly = true;


                }
                if (rcAddSet)
                {
                    creAsReadOnly = true;
                }
            }

            // A new linked case also opens read-only. openMode is 1 for read-only and 0 otherwise,
            // and it is always 0 when there is no target case id.
            creAsReadOnly |= lIsNew;
            int mOpenMode = creAsReadOnly ? 1 : 0;
            dynamic ret = new
            {
                type = "opencase",
                rtId = rtId,
                rcId = rcId,
                openMode = String.IsNullOrEmpty(rcId) ? 0 : mOpenMode,
                closeOriCase = rtifLink.CloseOriCase,
                saveOriCase = rtifLink.SaveOriCase,
                linkWiId = linkRcId,
                addSetRt = cmja ? 1 : 0,
                wiLink = lIsNew && cmja && (rtifLink.LinkEditMode == CESEnum_linkOpenType.Edit || rtifLink.LinkEditMode == CESEnum_linkOpenType.Empty) && !String.IsNullOrEmpty(rcId),
            };

            var transPara = book.GetFldLinkTransPara(param);
            var hasTransPara = transPara.Count > 0;
            var td = "";
            if (hasTransPara)
            {
                // Values to transfer are cached under "t" + current ticks, with 5 as the lifetime
                // argument. The key goes to the client as td, and CaseOpen or CaseNew reads it
                // back.
                td = "t" + DateTime.Now.Ticks.ToString();
                WebCache.Set<Dictionary<string, ArrayList>>(td, transPara, 5);
                ret = Util.Mixin(ret, new { td = td });
            }
            // Only links without CheckAuth get a token. It is Md5(rcId + td + session id), which
            // CaseOpen and CaseNew compare to decide pubTrans.
            var tk = !rtifLink.CheckAuth ? Util.Md5(rcId + td + this.st.loginInfo.sesId) : null;
            if (tk != null)
            {
                ret = Util.Mixin(ret, new { tk = tk });
            }

            return Api(ret);
        }

        /// <summary>
        /// Changes the chart type of one chart in the template and exports its image again from the
        /// current cells. A template with no charts, or no chart whose fileName equals filePath,
        /// returns an empty result.
        /// </summary>
        private ApiResult UpdateChart(string filePath, int chartType, WebBookRepo oWebBook)
        {
            XmlNode xnChartInfo = oWebBook.GetTpRoot().GetElementsByTagName("charts")[0];
            if (xnChartInfo == null || xnChartInfo.ChildNodes.Count == 0) //no cahrts
            {
                return this.Api();
            }
            XmlElement oEChart = xnChartInfo.SelectSingleNode("chart[@fileName='" + filePath + "']") as XmlElement;

            if (oEChart == null)
            {
                return Api(); //not found
            }
            // The client's chart type number is mapped to the Excel chart type. It is written on
            // the chart and on every series so all of them draw the same way.
            XlChartType xcType = EsMsChart.GetowCType2xlType((owcChartType)chartType);
            Util.SetAttribute(oEChart, "ChartType", (int)xcType);
            foreach (XmlElement xmlSeriesers in oEChart.GetElementsByTagName("series"))
            {
                Util.SetAttribute(xmlSeriesers, "ChartType", (int)xcType);
            }

            try
            {
                var f = new ESFormat(oWebBook.GetTpRoot().SelectSingleNode("WebContent").SelectSingleNode("sts") as XmlElement);
                EsMsChart.ExportOneChartImage(oEChart, oWebBook.m_oXlBookData.cells, f, oWebBook.GetTpRoot());
                return Api();
            }
            catch (Exception e)
            {
                return Api(-1, e.Message);
            }
        }

        /// <summary>
        /// Changes a chart's type from the request fields p (image path) and t (chart type) after
        /// joining the client's data into the book. A missing p or t returns error -1 with the
        /// R84219 text.
        /// </summary>
        public ApiResult GetChart(string kk, string data)
        {
            string targetPath = Request["p"];
            string chartType = Request["t"];
            var webBook = this.LoadCase(kk);
            webBook.m_oXlBookData.cells = Util.JoinClnArrvToSession(data, webBook, false);
            if (String.IsNullOrWhiteSpace(targetPath) || String.IsNullOrWhiteSpace(chartType))
            {
                return Api(-1, mRm.GetString("R84219"));
            }

            // Only the last path segment of p is kept and placed under the site's chart folder,
            // and a trailing "?1" is then stripped. "x/c1.png?1" therefore becomes the chart
            // folder plus "c1.png".
            targetPath = Util.MapPath("~/chart/") + targetPath.Substring(targetPath.LastIndexOf("/") + 1);
            if (targetPath.EndsWith("?1"))
            {
                targetPath = targetPath.Substring(0, targetPath.Length - 2);
            }
            return UpdateChart(targetPath, Convert.ToInt32(chartType), webBook);
        }



        /// <summary>
        /// Puts a stored picture or link file, numbered no, into cell (sh, r, c). tk must equal
        /// Md5(no + session id); any other token raises FileNotFoundException before any file is
        /// looked at.
        /// </summary>
        public ApiResult FillFileOrPic(string kk, int sh, int r, int c, string tk, string no, bool reload = false)
        {
            if (tk != Util.Md5(no + this.st.loginInfo.sesId))
            {
                throw new FileNotFoundException();
            }
            // The session work folder is searched for a file name starting with no, and the
            // ordinal-first match wins. When there is none, or when reload is set, the file is
            // fetched with picToLocal as a picture for numbers starting with "P" and as a link
            // otherwise.
            var picFile = Directory.GetFiles(Util.SesWorkDir(this.st)).Where(t => Path.GetFileName(t).StartsWith(no)).OrderBy(t => t, StringComparer.Ordinal).FirstOrDefault();
            if (string.IsNullOrEmpty(picFile) | reload)
            {
                var dao = new cESM();
                dao.Connect(this.st);
                picFile = dao.picToLocal(no, no.StartsWith("P") ? (int)CESEnum_PicOrLink.Pic : (int)CESEnum_PicOrLink.Link);
                if (string.IsNullOrEmpty(picFile))
                {
                    this.EchoError(dao);
                }
            }
            var wb = this.LoadCase(kk);

            // A name with an underscore after its first character loses everything up to that
            // underscore, so "P12_a.jpg" shows as "a.jpg".
            var picFileName = Path.GetFileName(picFile);
            if (picFileName.IndexOf("_") > 0)
            {
                picFileName = picFileName.Substring(picFileName.IndexOf("_") + 1);
            }
            var cell = Util.GetCell(wb.m_oXlBookData.cells, sh + 1, r + 1, c + 1);
            var dispName = "";
            // For cells with sbt "71", a file that is not a zip is wrapped in a new zip named "t"
            // + ticks under WorkDir. A display name longer than 100 characters is cut to 89
            // characters plus "...", since 100 minus the 8-character suffix minus 3 is 89. A zip
            // file shows its name without ".zip".
            if (cell.sbt == "71")
            {
                if (!picFile.EndsWith(".zip"))
                {
                    var org = picFile;
                    picFile = WorkDir + Path.DirectorySeparatorChar + "t" + DateTime.Now.Ticks + ".zip";
                    var zip = ZipFile.Create(picFile);
                    zip.BeginUpdate();
                    zip.Add(org, picFileName);
                    zip.CommitUpdate();
                    zip.Close();
                    var name = picFileName;
                    var suffix = string.Format(" ({0}).zip", 1);
                    if (name.Length > 100)
                    {
                        name = name.Substring(0, 100 - (suffix.Length) - 3) + "...";
                    }
                    dispName = name;
                }
                else
                {
                    dispName = picFileName.Substring(0, picFileName.Length - ".zip".Length);
                }
            }

            // Cells with bt "6" take the file as a picture, and all others as a link.
            wb.UpdateFile(cell.bt == "6" ? "pic" : "link", sh, r, c, picFileName, picFile, dispName);

            var url = Util.MakeRelative(picFile);
            return Api(new
            {
                val = picFileName,
                vpath = url,
                disp = dispName
            });
        }

        /// <summary>
        /// Lists the current user's saved signatures, with their file paths made relative.
        /// Installations with a feature level below 5 get an empty list. showSignPad comes from the
        /// first standard of field fid.
        /// </summary>
        public ApiResult GetUserSignList(int fid, string kk)
        {
            var webBook = this.LoadCase(kk);
            var signList = new ESSignatures();
            if (this.thisConn.m_stateForBradeTix.loginInfo.feature >= 5)
            {
                var eSSingnatureRepository = new ESSignatureRepo();
                eSSingnatureRepository.Connect(this.thisConn.m_stateForBradeTix);
                signList = eSSingnatureRepository.GetUserSign(this.thisConn.m_stateForBradeTix.loginInfo.userId);
                foreach (var signature in signList)
                {
                    if (signature.SignatureFilePath != "")
                    {
                        signature.SignatureFilePath = Util.MakeRelative(signature.SignatureFilePath);
                    }
                }
            }

            var rtif = webBook.xlTables.GetFld(fid);
            var useSignPad = rtif.m_oFldStdList[0].FldSign.UseSignPad;

            return Api(new { signList, showSignPad = useSignPad });
        }

        /// <summary>
        /// Stores an uploaded signature image in the user's work folder as RandCode(5) + "_" + file
        /// name and returns its relative path. Feature levels below 5 are refused, and forbidden
        /// file names get 403.
        /// </summary>
        public ApiResult UploadSignFile(IFormFile file, string filePath)
        {
            if (this.st.loginInfo.feature < 5)
            {
                return this.Api(-1, "system don't support Signature");
            }
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return this.Api(-1, "forbidden 403", null, 403);
            }
            var f = this.st.loginInfo.workDir + Path.DirectorySeparatorChar + RandomHelper.RandCode(5) + "_" + Path.GetFileName(file.FileName);
            file.SaveAs(f);

            return Api(Util.MakeRelative(f));
        }

        /// <summary>
        /// Reads a VAT invoice image or PDF with cloud OCR and maps the result onto the fields
        /// bound to field fldId. Single values go to codes and ocrStrings, and item rows go to
        /// listCodes and listContent. Feature levels below 7, forbidden names and missing cloud
        /// keys are refused before any OCR call.
        /// </summary>
        public ApiResult OcrUpload(IFormFile file, string kk, int fldId, int stdId)
        {
            if (this.st.loginInfo.feature < 7)
            {
                return Api(-1, "system don't support OCR");
            }
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return this.Api(-1, "forbidden 403", null, 403);
            }
            var filepath = this.st.loginInfo.workDir + Path.DirectorySeparatorChar + RandomHelper.RandCode(5) + "_" + Path.GetFileName(file.FileName);
            file.SaveAs(filepath);
            ESHomeRepo homedao = new ESHomeRepo();
            homedao.Connect(this.st);
            ESHome esHome = homedao.GetOne(true);
            if (string.IsNullOrWhiteSpace(esHome.TencentCloudId) || string.IsNullOrWhiteSpace(esHome.TencentCloudKey))
            {
                return Api(-1, Util.GetString(mRm, "R84301", "请在系统管理当中设置腾讯云密钥。"));
            }
            VatInvoiceOCRHelper ocr = new VatInvoiceOCRHelper(esHome.TencentCloudId, esHome.TencentCloudKey);

            // The file counts as PDF when its lower-cased name ends with "pdf".
            var isPdf = file.FileName.ToLower().EndsWith("pdf");
            var ocrinfo = ocr.ReadVatInvoiceOCR(filepath, isPdf, 1);
            if (!String.IsNullOrWhiteSpace(ocrinfo.Error))
            {
                return Api(-1, ocrinfo.Error);
            }

            var webBook = this.LoadCase(kk);

            var rtif = webBook.xlTables.GetFld(fldId);
            var esStdOCRDao = new ESStdOCRRepo();
            string codes = "";
            esStdOCRDao.Connect(this.st);
            var stdOcr = esStdOCRDao.GetOne(stdId);
            List<String> ocrStrings = new List<string>();
            int fillStyle = 0;
            // Bind slot i pairs with OCR result part i by position. Slots with a bound field and
            // OCRPartType 0 take single values by part name, and a part missing from Infos gives
            // "". fillStyle is the style of the table holding the first such field.
            for (int i = 0; i <= rtif.m_oFldIdBinds.Count - 1; i++)
            {
                ESRtFldStd_BindTo fld = rtif.m_oFldIdBinds[i];
                string name = stdOcr.ResultParts[i].PartName;
                if (fld.BindRtfId != 0 && fld.OCRPartType == 0)
                {
                    Pubfunc.f_appItemToList("F" + fld.BindRtfId.ToString(), ref codes, ",");
                    ocrStrings.Add(ocrinfo.Infos.ContainsKey(name) ? ocrinfo.Infos[name] : "");
                    if (fillStyle == 0)
                        fillStyle = (int)webBook.rtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fld.BindRtfId)).Style;
                }
            }

            int listFldCount = 0;
            // listContent has one row per OCR item. Its width is the number of non-empty bind
            // slots among 41 to 50.
            for (int i = 41; i <= 50; i++)
            {
                if (rtif.m_oFldIdBinds[i].BindRtfId != 0) listFldCount++;
            }
            string[,] listContent = new string[ocrinfo.Items.Count, listFldCount];
            int listI = 0, listJ = 0;
            string listcodes = "";
            int listStyle = 0;
            foreach (var item in ocrinfo.Items)
            {
                listJ = 0;
                for (int i = 0; i <= rtif.m_oFldIdBinds.Count - 1; i++)
                {
                    ESRtFldStd_BindTo fld = rtif.m_oFldIdBinds[i];
                    string name = stdOcr.ResultParts[i].PartName;
                    if (fld.BindRtfId != 0 && fld.OCRPartType == 1)
                    {
                        Pubfunc.f_appItemToList("F" + fld.BindRtfId.ToString(), ref listcodes, ",");
                        // List cells take the item's property named after the result part, read by
                        // reflection, in bind order. listStyle is the style of the table holding
                        // the first list field.
                        listContent[listI, listJ] = item.GetType().GetProperty(name).GetValue(item).ToString();
                        listJ++;
                        if (listStyle == 0)
                            listStyle = (int)webBook.rtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fld.BindRtfId)).Style;
                    }
                }
                listI++;
            }
            return Api(new { codes, ocrStrings, fillStyle, listCodes = listcodes, listContent, listStyle, uploadfile = Util.MakeRelative(filepath) });
        }
        /// <summary>
        /// Formats value v with the style of field fid and returns the formatted value, fc and
        /// srcUrl as getValByStyle sets them.
        /// </summary>
        public ApiResult RequestFmt(string kk, string fid, string v)
        {
            var wk = this.LoadCase(kk);
            var fc = "";
            var srcUrl = "";
            wk.moFormat.getValByStyle(fid, ref v, ref fc, ref srcUrl);
            return Api(new
            {
                v = v,
                fc = fc,
                srcUrl = srcUrl
            });
        }
        /// <summary>
        /// Exports the session book as an Excel file, and for some export types as PDF, with
        /// protection, a watermark and attached files. The file or files are stored under the cache
        /// and returned as a download result.
        /// </summary>
        public ApiResult Export(string kk, bool protect, List<string> names, List<PostCell> ps = null, bool attach = true, CESEnum_ExportFileType type = CESEnum_ExportFileType.允许灵活配置)
        {
            var webBook = this.LoadCase(kk);
            if (ps != null)
            {
                webBook.UpdateArrV(ps, false);
            }

            // The case XML and the old template XML together describe the data and the styles
            // handed to ExcelOption below.
            string xml = webBook.makeRcXml(null, true);


            string stsXmlString = webBook.TpXml_old;

            // Output goes to a per-case folder workDir/kk, created when missing. The zip step
            // reads every file in this folder.
            var path = this.st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + kk;
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            var macs = new cTmpRepo();
            macs.Connect(this.st);
            var tmp = macs.GetOne(webBook.thisBook.RtId, CESEnum_KeyName.ID, false, true);
            string srcFileName = "";
            string formatType = "";
            if (!macs.GetTmpFile(webBook.thisBook.RtId, ref srcFileName, ref formatType, (CESEnum_fileFormat)tmp.FileFormat, true))
            {
                throw new Exception(macs.ErrDescription);
            }
            // Unless the template lets the user change protection, the template's ProtectOnExport
            // replaces the client's protect flag.
            if (!tmp.Prop.ProtectOnExportChg)
            {
                protect = tmp.Prop.ProtectOnExport;
            }
            string sPassword = "";
            string waterMark = "";
            if (protect)
            {
                sPassword = tmp.Prop.ProtectPwd;

                // Without a template password, a key is read from ESTmpSafeRepo for the session.
                // Users with a LinkId above 0 read it through the "ESSystem" connection.
                if (string.IsNullOrEmpty(sPassword))
                {
                    string key = "";
                    var repo = new ESTmpSafeRepo();
                    var userRepo = new ESUserRepo();
                    userRepo.Connect(this.st);
                    if (userRepo.GetOne(this.st.loginInfo.userId, null, false, false, false, false, null).LinkId > 0)
                    {
                        repo.Connect(this.st, "ESSystem");
                    }
                    else
                    {
                        repo.Connect(this.st);
                    }

                    if (!repo.GetPwd(this.st.loginInfo.sesId, ref key))
                    {
                        throw new Exception(repo.ErrDescription);
                    }
                    sPassword = key;
                }

                if (tmp.Prop.ESWaterMarking != null)
                {
                    // Watermark type 1 uses a picture file with the template's image extension.
                    // Every other type renders the template text to a PNG.
                    if (tmp.Prop.ESWaterMarking.WaterMarking.Type == 1)
                    {
                        waterMark = st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + RandomHelper.RandCode(10) + tmp.Prop.ESWaterMarking.WaterMarking.ImageFormat;
                    }
                    else
                    {
                        waterMark = st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + RandomHelper.RandCode(10) + ".png";
                        var dic = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        var dao = new cESM();
                        dao.Connect(this.st);
                        dao.getUserInfo(ref dic, this.st.loginInfo.userId, true);
                        // Text placeholders "<key>" are replaced with the user's info.
                        // "<T{table}.F{field}>" placeholders are then replaced with values of
                        // fixed tables read from the case XML, so "<T3.F12>" takes the v attribute
                        // at d/t[@i='3']/r/f[@i='12'].
                        var txt = tmp.Prop.ESWaterMarking.WaterMarking.Word;

                        var doc = new XmlDocument();
                        doc.LoadXml(xml);

                        //取出相关填报人的信息
                        var rtTables = this.GetRtTables(webBook.thisBook.RtId);
                        foreach (var key in dic.Keys)
                        {
                            txt = txt.Replace(string.Format("<{0}>", key), dic[key].ToString());
                        }
                        for (int i = 0; i < rtTables.Count; i++)
                        {
                            var tab = rtTables[i];
                            if (tab.Style == CESEnum_TabStyle.尺寸完整固定)
                            {
                                for (int j = 0; j < tab.Fields.Count; j++)
                                {
                                    var rtif = tab.Fields[j];
                                    var cellTag = "T" + tab.Id + ".F" + rtif.Id;
                                    cellTag = string.Format("<{0}>", cellTag);
                                    var cell = doc.DocumentElement.SelectSingleNode(string.Format("d/t[@i='{0}']/r/f[@i='{1}']", tab.Id.ToString(), rtif.Id.ToString())) as XmlElement;
                                    if (cell != null)
                                    {
                                        txt = txt.Replace(cellTag, Pubfunc.getNodeAttr(cell, "v", ""));
                                    }
                                }
                            }
                        }
                        tmp.Prop.ESWaterMarking.WaterMarking.Word = txt;
                    }
                    // CreatePic receives the planned path by ref and creates the watermark image
                    // there.
                    tmp.Prop.ESWaterMarking.WaterMarking.CreatePic(ref waterMark);
                }

            }

            // The file name is built from the requested parts in order. "tmp" adds the template
            // name, "date" the date as yyyy-MM-dd, "filler" the user name, and a number adds the
            // value of that field's first cell. With no part at all, the current ticks are used.
            List<string> lstNames = new List<string>();
            foreach (var item in names)
            {
                if (item == "tmp")
                {
                    lstNames.Add(tmp.Name);
                }
                if (item == "date")
                {
                    lstNames.Add(DateTime.Now.ToString("yyyy-MM-dd"));
                }
                if (item == "filler")
                {
                    lstNames.Add(this.st.loginInfo.userName);
                }
                if (Regex.IsMatch(item, @"^\d+$"))
                {

                    var fld = webBook.xlTables.GetFld(int.Parse(item));
                    if (fld != null)
                    {
                        var vcc = Util.GetCell(webBook.m_oXlBookData.cells, fld.sheetId, fld.Rng.r1, fld.Rng.c1);
                        lstNames.Add(vcc.v);
                    }
                }
            }


            string fileName = string.Join("_", lstNames.ToArray());
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = DateTime.Now.Ticks.ToString();
            }

            // Attached files are collected from every picture and file field. Fixed tables
            // contribute their first cell, and expanding tables every cell of the field's range in
            // their direction. A cell's src is used when present, and its value otherwise.
            if (attach)
            {
                List<cell> imgcells = new List<cell>();
                foreach (XlTable tab in webBook.xlTables)
                {
                    foreach (var f in tab.Flds)
                    {
                        if (f.BaseType == CESEnum_BaseType.图片 || f.BaseType == CESEnum_BaseType.文件)
                        {
                            if (tab.Style == CESEnum_TabStyle.尺寸完整固定)
                            {
                                var r = Util.GetCell(webBook.m_oXlBookData.cells, tab.SheetId, f.Rng.r1, f.Rng.c1);
                                imgcells.Add(r);
                            }
                            else if (tab.Style == CESEnum_TabStyle.尺寸随内容扩展_从上向下)
                            {
                                for (int r = f.Rng.r1; r <= f.Rng.r2; r++)
                                {
                                    var item = Util.GetCell(webBook.m_oXlBookData.cells, tab.SheetId, r, f.Rng.c1);
                                    imgcells.Add(item);
                                }
                            }
                            else if (tab.Style == CESEnum_TabStyle.尺寸随内容扩展_从左向右)
                            {
                                for (int c = f.Rng.c1; c <= f.Rng.c2; c++)
                                {
                                    var item = Util.GetCell(webBook.m_oXlBookData.cells, tab.SheetId, f.Rng.r1, c);
                                    imgcells.Add(item);
                                }
                            }
                            else if (tab.Style == CESEnum_TabStyle.尺寸随内容扩展_横纵展开)
                            {
                                for (int r = f.Rng.r1; r <= f.Rng.r2; r++)
                                {
                                    for (int c = f.Rng.c1; c <= f.Rng.c2; c++)
                                    {
                                        var item = Util.GetCell(webBook.m_oXlBookData.cells, tab.SheetId, r, c);
                                        imgcells.Add(item);
                                    }
                                }
                            }

                        }
                    }

                }
                var vs = new List<string>();
                foreach (var item in imgcells)
                {
                    if (!string.IsNullOrEmpty(item.src))
                    {
                        vs.Add(item.src);
                    }
                    else if (!string.IsNullOrEmpty(item.v))
                    {
                        vs.Add(item.v);
                    }
                }
                // Values starting with "L" are fetched into the export folder in one call. Other
                // values are copied in only when they map inside the site root and exist.
                var tlinks = vs.Where(it => it.StartsWith("L")).ToList();
                if (tlinks.Count > 0)
                {
                    var dao = new ESCasePic();
                    dao.Connect(this.st);
                    dao.GetLinksToLocal(string.Join(",", tlinks.ToArray()), path);
                }

                //将本地的附件数据拷到导出文件目录下
                foreach (var file in vs.Where(it => !it.StartsWith("L")))
                {
                    var filePath = MapInsideRoot(file);
                    if (filePath != null && System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Copy(filePath, path + Path.DirectorySeparatorChar + Path.GetFileName(filePath), true);
                    }

                }
            }
            var sw = new ESWebCln();

            // ExcelOption writes the workbook into the export folder, and a nonzero ErrNumber
            // raises its description as an exception.
            sw.ExcelOption(srcFileName, path, fileName, stsXmlString, xml, sPassword, tmp.Prop.SelLockedCell, waterMark);

            if (sw.ErrNumber != 0)
            {
                throw new Exception(sw.ErrDesc);
            }
            // A fixed export type on the template overrides the one the client asked for.
            if (tmp.Prop.ExportFileType != CESEnum_ExportFileType.允许灵活配置)
            {
                type = tmp.Prop.ExportFileType;
            }
            // The flexible type and the PDF type both add a PDF next to the workbook. The PDF type
            // then deletes the workbook, leaving only the PDF and the attachments.
            if (type == CESEnum_ExportFileType.允许灵活配置 || type == CESEnum_ExportFileType.拒绝导出_需要选择本地存储后下载并在本地打开_Excel文件转PDF文件)
            {
                var toPdf = path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(fileName) + ".pdf";
                PdfOperator.Excel2PDF(path + Path.DirectorySeparatorChar + fileName + Path.GetExtension(srcFileName), toPdf);

            }
            if (type == CESEnum_ExportFileType.拒绝导出_需要选择本地存储后下载并在本地打开_Excel文件转PDF文件)
            {
                System.IO.File.Delete(path + Path.DirectorySeparatorChar + fileName + Path.GetExtension(srcFileName));
            }
            // Files named "P" + digits + "_1" are removed from the export folder before packing.
            foreach (var item in Directory.GetFiles(path))
            {
                if (Regex.IsMatch(Path.GetFileNameWithoutExtension(item), @"^P\d+_1$"))
                {
                    System.IO.File.Delete(item);
                }
            };
            var files = System.IO.Directory.GetFiles(path, "*");
            string toDownLoad = files[0];
            // One file is downloaded as it is. Several files are zipped into workDir/fileName.zip
            // with paths relative to the export folder.
            if (files.Length > 1)
            {
                toDownLoad = this.st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + fileName + ".zip";
                ZipFile zip = ZipFile.Create(toDownLoad);
                zip.BeginUpdate();
                foreach (var item in files)
                {
                    zip.Add(item, item.Substring(path.Length + 1));
                }

                zip.CommitUpdate();
                zip.Close();
            }

            var title = Util.GetString(mRm, "R84310", "存本地");
            var text = title;
            DBHelper.LogAction(this.st, title, text, webBook.thisBook.RtId, webBook.thisBook.RcId, webBook.thisBook.WiId, CESEnum_LogType.webFill);

            // The download key is the session id, "_", the current ticks and a random number from
            // 0 to 999. Util.FileResult builds the response from the file saved under that key.
            var key2 = this.st.loginInfo.sesId + "_" + DateTime.Now.Ticks.ToString() + System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000);
            Util.SaveFile(this.Cache, null, Path.GetFileName(toDownLoad), "", key2, -1, "", "", toDownLoad);
            return Api(Util.FileResult(this.Cache, key2));
        }

        /// <summary>
        /// Downloads the Word files that rules left in workDir/wordTmpFile. An empty folder raises
        /// FileNotFoundException.
        /// </summary>
        public FileResult GetRuleWordFile()
        {
            var fileArr = Directory.GetFiles(this.st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + "wordTmpFile" + System.IO.Path.DirectorySeparatorChar);
            if (fileArr.Length == 0)
            {
                throw new FileNotFoundException();
            }
            string toDownload = this.st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + "t" + DateTime.Now.Ticks;
            // One file is moved to a name "t" + ticks and served with its original name. Several
            // files are zipped under that name, the sources are deleted, and the zip is served as
            // "word.zip".
            if (fileArr.Length == 1)
            {
                string filename = Path.GetFileName(fileArr[0]);
                System.IO.File.Move(fileArr[0], toDownload);


                return this.PhysicalFile(toDownload, "application/octet-stream", filename);

            }
            else
            {
                ZipFile zip = ZipFile.Create(toDownload);
                zip.BeginUpdate();
                foreach (var file in fileArr)
                {
                    zip.Add(file, Path.GetFileName(file));
                }
                zip.CommitUpdate();
                zip.Close();

                foreach (var file in fileArr)
                {
                    System.IO.File.Delete(file);
                }

            }
            return this.PhysicalFile(toDownload, "application/octet-stream", "word.zip");
        }

        /// <summary>
        /// Puts signature signid into field fid of the session book.
        /// </summary>
        public ApiResult SignContent(string kk, int fid, int signid)
        {

            var webBook = this.LoadCase(kk);

            webBook.SetSignContent(fid, signid);

            return Api();
        }

        /// <summary>
        /// Runs rules for a Wps book. The posted values are set first so the rules read what the
        /// user currently sees, and the cell range is passed as given, with -1 meaning no range.
        /// </summary>
        public ApiResult WpsRules(string useBy, string kk, List<string> rules, List<RuleInputParam> inputs, string ps, int sh = -1, int r1 = -1, int c1 = -1, int r2 = -1, int c2 = -1)
        {
            var webBook = this.LoadCase(kk);
            webBook.JsCaseBook.SetVals(ps);
            var result = webBook.ApplyRules_Wps(useBy, rules, inputs, sh, r1, c1, r2, c2);
            return Api(result);
        }
        /// <summary>
        /// Runs the change handling of the listed fields for a Wps book after setting the posted
        /// values.
        /// </summary>
        public ApiResult WpsFldChange(string kk, List<int> flds, List<RuleInputParam> inputs, string ps, int sh = -1, int r1 = -1, int c1 = -1, int r2 = -1, int c2 = -1)
        {

            var webBook = this.LoadCase(kk);
            webBook.JsCaseBook.SetVals(ps);
            var result = webBook.FldChange_Wps(flds, inputs, sh, r1, c1, r2, c2);
            return Api(result);
        }

        /// <summary>
        /// Wps version of GetDynamicStd. It sets the posted values, resolves variables with
        /// WpsRules and returns the standard without the autoList option.
        /// </summary>
        public ApiResult WpsGetDynamicStd(string kk, int fid, int r, int c, string ps)
        {
            var wbk = this.LoadCase(kk);
            wbk.JsCaseBook.SetVals(ps);
            var agent = new cRuleAgent();
            agent.Connect(this.st, localDbKey: this.thisConn.localDBKey);
            agent.InitForApp(wbk.thisBook.RtId, this.st.loginInfo.userId, wbk.thisBook.RcId, wbk.thisBook.kk, wbk.thisBook.wftName);

            var rtifs = wbk.rtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fid));
            var rtif = rtifs.Fields.FirstOrDefault(f => f.Id == fid);

            string exp = rtif.OpCondSpec;

            string varExp = agent.getRepVar(exp);
            var depOnZb = rtifs.Style != CESEnum_TabStyle.尺寸完整固定;
            var rng = depOnZb ? new XlRng()
            {
                r1 = r + 1,
                r2 = r + 1,
                c1 = c + 1,
                c2 = c + 1,
                wpsSheetId = 0,
            } : null;
            new WpsRules(wbk, this.st).Rule_GetRepVar(varExp, rtifs.Id, depOnZb, rng, true);

            var rs = agent.ApplySimple(exp, 0, 1);
            if (rs == null)
                this.EchoError(agent);

            int stdId = 0;
            ESRtFldStd std = null;
            if (rs.rowCount > 0 && !rs.get_fieldIsNull(0))
            {
                stdId = rs.get_fieldsInt(0, 0);
                std = rtif.FldStdList.FirstOrDefault(it => it.StdId == stdId);
            }
            if (std == null)
            {
                return Api();
            }
            return Api(new
            {
                id = stdId,
                readOnly = rtif.StdMia,
                type = std.StdType,
            });
        }

        /// <summary>
        /// Runs the Wps presave step with any rule inputs after setting the posted values, and
        /// returns what the book produces.
        /// </summary>
        public ApiResult WpsPreSave(string kk, string ps, List<RuleInputParam> inputs = null)
        {
            var webBook = this.LoadCase(kk);
            webBook.JsCaseBook.SetVals(ps);
            var ret = webBook.WpsPreSave(inputs);
            return Api(ret);
        }
        /// <summary>
        /// Moves the data range of an expanding table in a Wps book. Row types use the top-down
        /// style and others the left-right style, and the delta is plus val, or minus val for "del"
        /// types.
        /// </summary>
        public ApiResult WpsExpandRowCol(string kk, string type, int val, int sh, int r, int c
                , int @base = 0)
        {
            var webBook = this.LoadCase(kk);
            var sheetId = sh + 1;
            var style = type.Contains("row") ? CESEnum_TabStyle.尺寸随内容扩展_从上向下 : CESEnum_TabStyle.尺寸随内容扩展_从左向右;

            webBook.AdjustDtRng(style, sheetId, @base, (type.StartsWith("del") ? -1 : 1) * val);

            return Api();
        }

        /// <summary>
        /// Saves a Wps book. submit "tmpwi" saves a temporary to-do item, "back" returns the work
        /// item, and "save" does a normal save; "tmpwi", "back" and unknown values end with an
        /// empty result.
        /// </summary>
        public ApiResult WpsCaseSave(string kk
            , string sNextWfts = ""
            , string submit = "save"
            , string ps = ""
            )
        {
            var webBook = this.LoadCase(kk);
            string sCom = "";
            string newWiId = "";


            // Values, pictures and links, and then the grid go into the local store, in this
            // order, before any save branch runs.
            webBook.JsCaseBook.SetVals(ps);
            webBook.JsCaseBook.SavePicLink2LocalDb();
            webBook.JsCaseBook.xl_2_localDb();

            if (submit == "tmpwi")
            {
                var sErr = "";

                try
                {
                    bool saveResult = webBook.CaseSave(true, sNextWfts, ref newWiId, ref sCom, 1, ref sErr, 0, "", null, true);
                    if (!saveResult)
                    {
                        return Api(-1, sErr);
                    }
                }

                catch (Exception error)
                {
                    return Api(-852, error.Message);
                }

            }



            if (submit == "back")
            {
                var wiId = "";
                var csaveResult = "";
                try
                {
                    string error = "";
                    var savePath = Path.Combine(WorkDir, webBook.thisBook.kk);
                    var fileName = webBook.CreateRcFile(webBook.moTpRoot_old, savePath, false, ref error, "", null, true);
                    if (!string.IsNullOrEmpty(error))
                    {
                        EchoError(-1, error);
                    }
                    var dao = new cESM();
                    dao.Connect(this.st, "", this.thisConn.localDBKey);

                    cSaveResult lsResult = new cSaveResult();
                    if (!dao.BackWorkItem(webBook.thisBook.WiId, ref csaveResult, webBook.thisBook.RcId, webBook.thisBook.RtId, webBook.thisBook.kk, ref wiId, ref lsResult, false, fileName))
                    {
                        this.EchoError(dao);
                    }

                }
                catch (Exception error)
                {
                    return Api(-1, error.Message);
                }

            }


            // The save result merges MakeResult with the company text and the new work item ids.
            // ids parses "t:id" items the same way RequestCal does.
            if (submit == "save")
            {
                string sErr = "";
                bool isNew = webBook.thisBook.IsNew;
                var saveRes = webBook.CaseSave(false, sNextWfts, ref newWiId, ref sCom, 1, ref sErr);

                if (!saveRes)
                {
                    return Api(-1, sErr);
                }
                dynamic callback = Util.Mixin(
                    webBook.JsCaseBook.MakeResult(),
                    new
                    {
                        com = sCom,
                        nwi = newWiId,
                    });
                if (!string.IsNullOrEmpty(newWiId))
                {
                    dynamic result = Util.ToArray(newWiId, ",").Select(it =>
                     new
                     {
                         t = it.IndexOf(":") == -1 ? it : it.Substring(0, it.IndexOf(":")),
                         id = it.IndexOf(":") == -1 ? "" : it.Substring(it.IndexOf(":") + 1)
                     });
                    callback = Util.Mixin(callback, new
                    {
                        ids = result,
                    });
                }

                // When a Word-file rule fired, as in CaseSave, each file in wordTmpFile is moved
                // to "t" + ticks + "_" + its index. Its relative path is returned under its
                // original name.
                if (webBook.thisBook.RulesAll.Exists(t => t.Type == Enum_RuleType.CreateWordFileOnSaveOrNew && (t.Op.Split(',').Contains("1") || (isNew && t.Op.Split(',').Contains("0")))))
                {
                    var filePaths = Directory.GetFiles(this.st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + "wordTmpFile" + System.IO.Path.DirectorySeparatorChar);
                    if (filePaths.Length != 0)
                    {
                        Dictionary<string, string> paths = new Dictionary<string, string>();
                        foreach (var file in filePaths)
                        {
                            var request = this.st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + "t" + DateTime.Now.Ticks + "_" + paths.Count();
                            var name = Path.GetFileName(file);
                            System.IO.File.Move(file, request);
                            paths.Add(name, Util.MakeRelative(request));

                        }
                        callback = Util.Mixin(callback, new
                        {
                            wordFilePath = paths
                        });
                    }
                }

                var r = Api(callback);
                return r;
            }
            return Api();
        }

        /// <summary>
        /// Stores a file uploaded into a field of a Wps book and returns its URL, an MD5 for merged
        /// or hash-signed fields, and decoded barcodes for fields that generate 2D barcode content.
        /// Fields of the OCR图片 type are handed to OcrUpload.
        /// </summary>
        public ApiResult WpsFileUpload(IFormFile file, string kk, int fid, string type = "pic")
        {
            var webBook = this.LoadCase(kk);
            XlField rtif = webBook.xlTables.GetFld(fid);
            if (rtif.SpecialBaseType == (int)CESEnum_SpecialBaseType.OCR图片)
            {
                return OcrUpload(file, kk, fid, rtif.StdId);
            }
            var is2D = rtif.IsMerge || (rtif.PropBinds.Count > 0 && rtif.PropBinds.Exists(it => it.Type == FldPropType.计算哈希签名ImageMd5));
            var scanBC = rtif.Is2dBarcode && rtif.m_oFldStdList.Count > 0
                && rtif.m_oFldStdList[0].UseTypeOf2dBarcode == CesEnum_UseTypeOf2dBarcode._生成条码内容;
            if (file == null)
                return Api(-1, mRm.GetString("R84273"));

            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return this.Api(-1, "forbidden 403", null, 403);
            }

            // The stored name is "t" + ticks + "_" + the name's hash code, with the extension kept
            // only for pictures. String hash codes in .NET Core differ between process runs.
            var f = "t" + DateTime.Now.Ticks + "_" + (file.FileName).GetHashCode();
            if (type == "pic")
            {
                f += System.IO.Path.GetExtension(file.FileName);
            }
            var f1 = this.st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + f;
            file.SaveAs(f1);

            var md5 = is2D ? Util.ComputeMd5(f1) : null;
            Dictionary<int, string> bcs = scanBC ? webBook.WpsDecodeBarCode(rtif, f1) : null;
            return Api(new
            {
                fn = file.FileName,
                md5 = md5,
                url = Util.MakeRelative(f1),
                bcs = bcs,
            });
        }

        /// <summary>
        /// Decodes barcode text txt for field fid of the session book and returns the decoded
        /// values.
        /// </summary>
        public ApiResult WpsDecodeBarCode(string kk, int fid, string txt)
        {
            var webBook = this.LoadCase(kk);
            XlField rtif = webBook.xlTables.GetFld(fid);
            var bcs = webBook.WpsDecodeBarCode(rtif, "", txt);
            return Api(new
            {
                bcs = bcs,
            });
        }

        /// <summary>
        /// 检查是否打开某一个表单
        /// </summary>
        /// <param name="kk"></param>
        public ApiResult WpsCheckWbExists(string kk)
        {
            // Loading the case is the check: the action returns an empty result when kk is open in
            // the session.
            var wv = this.LoadCase(kk);
            return this.Api();
        }

        /// <summary>
        /// Returns the relative path of stored picture or link no. It uses the same token rule as
        /// FillFileOrPic but searches the user's work folder and never forces a new fetch.
        /// </summary>
        public ApiResult WpsGetPicLink(string no, string tk, CESEnum_PicOrLink type)
        {
            if (tk != Util.Md5(no + this.st.loginInfo.sesId))
            {
                throw new FileNotFoundException();
            }
            var picFile = Directory.GetFiles(this.st.loginInfo.workDir).Where(t => Path.GetFileName(t).StartsWith(no)).OrderBy(t => t, StringComparer.Ordinal).FirstOrDefault();
            if (string.IsNullOrEmpty(picFile))
            {
                var dao = new cESM();
                dao.Connect(this.st);

                picFile = dao.picToLocal(no, (int)type);
                if (string.IsNullOrEmpty(picFile))
                {
                    this.EchoError(dao);
                }
            }


            return Api(new { path = Util.MakeRelative(picFile) });
        }

        /// <summary>
        /// Anonymous access. Only paths starting with "chart/", in any case, that stay inside the
        /// chart folder are served, and a missing file throws FileNotFoundException.
        /// </summary>
        [AllowAnonymous]
        public FileResult WpsGetFile(string path, string name)
        {
            // Both tests must pass. The full-path test adds a trailing separator, so a sibling
            // folder whose name starts with "chart" does not count as inside it.
            if (!path.ToLower().StartsWith("chart/")
                || !Path.GetFullPath(Util.MapPath("~/" + path)).StartsWith(Path.GetFullPath(Util.MapPath("~/chart")) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException();
            }
            path = Util.MapPath("~/" + path);
            if (!System.IO.File.Exists(path))
            {
                throw new FileNotFoundException();
            }

            if (string.IsNullOrEmpty(name))
            {
                name = Path.GetFileName(path);
            }

            // The content type is "images/" for names ending in an image extension and
            // "application/" otherwise, followed by the path's extension, so "a.png" gives
            // "images/png".
            const string RegexString = @"(bmp|jpg|jpeg|png|gif)$";
            bool flag = Regex.IsMatch(name, RegexString, RegexOptions.IgnoreCase);
            var contentType = (flag ? "images/" : "application/") + Path.GetExtension(path).TrimStart('.');

            return this.PhysicalFile(path, contentType, name);
        }


        /// <summary>
        /// Returns the size, last write time and URL of a stored file for field fid. The MD5 is
        /// added only when the field has an ImageMd5 binding. A path outside the site root raises
        /// FileNotFoundException.
        /// </summary>
        public ApiResult WpsGetFileProp(string kk, int fid, string vpath)
        {
            var webBook = this.LoadCase(kk);
            XlField rtif = webBook.xlTables.GetFld(fid);

            var hid2d = rtif.PropBinds.Count > 0 && rtif.PropBinds.Exists(it => it.Type == FldPropType.计算哈希签名ImageMd5);
            var path = MapInsideRoot(vpath);
            if (path == null)
            {
                throw new FileNotFoundException();
            }
            var name = Path.GetFileName(path);

            var md5 = hid2d ? Util.ComputeMd5(path, true) : null;

            FileInfo fileinfo = new FileInfo(path);
            return Api(new
            {
                size = fileinfo.Length,
                md5 = md5,
                url = vpath,
                mtime = fileinfo.LastWriteTime
            });
        }

        /// <summary>
        /// Maps a virtual path under the site root and returns the full path, or null when it
        /// resolves outside. The root gets a trailing separator so a sibling such as "/siteX" is
        /// not taken as inside "/site/". A vpath of "../x" resolves outside and yields null.
        /// </summary>
        private static string MapInsideRoot(string vpath)
        {
            var root = Path.GetFullPath(Util.MapPath("~/"));
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(Util.MapPath("~/" + vpath));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Stores the barcode cell sizes on the session book. A null or empty list returns at once
        /// without loading the case.
        /// </summary>
        public ApiResult WpsInitBarcodeSize(string kk, List<FldCellSize> sizes = null)
        {
            if (sizes == null || sizes.Count == 0)
            {
                return Api();
            }

            var webBook = this.LoadCase(kk);
            webBook.thisBook.BarcodeSize = sizes;
            return Api();
        }

        /// <summary>
        /// Writes a web-fill log entry with the function and description, tagged with the book's
        /// template, case and work item ids.
        /// </summary>
        public ApiResult WpsSaveLog(string kk, string func, string desc)
        {
            var webBook = this.LoadCase(kk);


            var caseInfo = webBook.thisBook;
            DBHelper.LogAction(this.st, func, desc, caseInfo.RtId, caseInfo.RcId, caseInfo.WiId, CESEnum_LogType.webFill);
            return Api();

        }
        /// <summary>
        /// Changes the lock of the book's case. A missing case, or one already in the requested
        /// state, is left alone; otherwise OpenLock is called with -1 for both other arguments.
        /// </summary>
        public ApiResult WpsSetLock(string kk, bool @lock)
        {
            var webBook = this.LoadCase(kk);
            var caseInfo = webBook.thisBook;
            var cab = new cRepCaseRepo();
            cab.Connect(this.st);

            var c = cab.GetOne(caseInfo.RcId);
            if (c == null || c.Locked == @lock)
                return Api();
            if (!cab.OpenLock(caseInfo.RcId, -1, -1))
                this.EchoError(cab);
            return Api();
        }

        /// <summary>
        /// Wps sends one-based r and c, while _GetRtLink adds one itself, so one is subtracted
        /// here.
        /// </summary>
        public ApiResult WpsFldLink(string kk, int fid, int r, int c, string ps)
        {
            var wbk = this.LoadCase(kk);
            wbk.JsCaseBook.SetVals(ps);
            return this._GetRtLink(wbk, fid, r - 1, c - 1);
        }

        /// <summary>
        /// Tells the client whether the book may save itself after a fill, after merging the posted
        /// cells.
        /// </summary>
        public ApiResult CanAutoSaveAfterFill(string kk, List<PostCell> ps = null)
        {
            var webBook = this.LoadCase(kk);
            if (ps != null)
            {
                webBook.UpdateArrV(ps, false);
            }

            return Api(new { autoSave = webBook.CanAutoSaveAfterFill() });
        }

        /// <summary>
        /// Returns the users filtered by userIds and a department tree built from the departments
        /// filtered by deptIds.
        /// </summary>
        public ApiResult GetUsers(string deptIds = "", string userIds = "")
        {
            var dao = new ESUserRepo();
            dao.Connect(this.st);
            var lstUsers = dao.GetList("", 0, -1, "", false, userIds, true, 0, false, true, false);
            if (lstUsers == null)
                this.EchoError(dao);
            var users = lstUsers.Select(t => new
            {
                id = t.Id,
                name = t.Name,
                login = t.Login,
                path = t.DeptPath,
                dept = t.DeptName,
                roles = t.RoleNames
            });
            var depdao = new ESDeptRepo();
            depdao.Connect(this.st);
            var lstDepts = depdao.GetList(-1, deptIds);
            if (lstDepts == null)
                this.EchoError(dao);
            MenuItem menu = new MenuItem();
            foreach (var d in lstDepts)
            {
                var current = menu;
                // Each department's dotted path is walked from the root. Only segments that are
                // ids in the fetched list become nodes, and the last one gets the name and path.
                // Path "1.5.9" with departments 1 and 9 fetched gives node 1 with child 9.
                var splits = d.Path.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < splits.Length; i++)
                {
                    var key = splits[i];
                    if (lstDepts.FirstOrDefault(o => o.Id.ToString() == key) != null)
                    {
                        var temptcur = current.Children.Where(m => m.Id == key).FirstOrDefault();
                        if (temptcur == null)
                        {
                            temptcur = new MenuItem() { Id = key };
                            current.Children.Add(temptcur);
                        }
                        current = temptcur;
                    }
                }
                current.Name = d.Name;
                current.Data = d.Path;
            }
            return Api(new { users = users, dept = menu.Children });

        }

        /// <summary>
        /// Looks up a template by name and returns its tables and fields with ids, aliases, types
        /// and head marks, plus the fields this user may fill by AI.
        /// </summary>
        public ApiResult GetRtTmpByName(string name)
        {
            var macs = new cTmpRepo();
            macs.Connect(this.st);
            var tmp = macs.GetOneByName(name, false, false);
            if (tmp == null)
                this.EchoError(macs);
            var rtDao = new ESRtTableRepo();
            rtDao.Connect(this.st);
            var tabs = rtDao.GetRtTablesOnRt(tmp.RtId, true);

            var aiFillFlds = new cESM();
            aiFillFlds.Connect(this.st, "", Util.localDbKey(this.st));
            var aiFlds = aiFillFlds.GetAiFillFlds(tmp.RtId, this.st.loginInfo.userId);

            var res = new
            {
                rtId = tmp.RtId,
                rtName = tmp.RtName,
                tables = tabs.Select(t => new
                {
                    name = t.Name,
                    alias = t.Alias,
                    tId = t.DtId,
                    style = t.Style,
                    sheetId = t.SheetId,
                    fields = t.Fields.Select(f => new
                    {
                        id = f.Id,
                        name = f.Name,
                        alias = f.Alias,
                        specialBaseType = f.SpecialBaseType,
                        baseType = f.BaseType,
                        headMark = f.HeadMark
                    })
                }),
                aiFillFlds = aiFlds
            };

            return Api(res);
        }


        /// <summary>
        /// Creates and saves one new case of template name per JSON object in data; an array holds
        /// several such objects.
        /// </summary>
        public ApiResult SaveCaseByAi(string name, string data)
        {
            var macs = new cTmpRepo();
            macs.Connect(this.st);
            var tmp = macs.GetOneByName(name, false, false);
            if (tmp == null)
                this.EchoError(macs);

            var aiFillFlds = new cESM();
            aiFillFlds.Connect(this.st, "", Util.localDbKey(this.st));
            var aiFlds = aiFillFlds.GetAiFillFlds(tmp.RtId, this.st.loginInfo.userId);

            var rtDao = new ESRtTableRepo();
            rtDao.Connect(this.st);
            var tabs = rtDao.GetRtTablesOnRt(tmp.RtId, true);


            var json = JsonConvert.DeserializeObject<JToken>(data);
            List<JObject> jsons = new List<JObject>();
            if (json.Type == JTokenType.Array)
            {
                for (JToken item = json.First; item != null; item = item.Next)
                {
                    jsons.Add((JObject)item);
                }
            }
            else
            {
                jsons.Add((JObject)json);
            }


            foreach (JObject o in jsons)
            {
                var transPara = ReadJsonData(o, tabs);
                // Only fields listed by GetAiFillFlds survive. Other keys are removed before the
                // case is created.
                foreach (var k in transPara.Keys.ToArray())
                {
                    if (!aiFlds.Contains(k))
                    {
                        transPara.Remove(k);
                    }
                }
                // The not-null check is switched off for these saves.
                this._SaveCaseByAi(tmp.RtId, transPara, false);
            }

            return Api();
        }

        /// <summary>
        /// Creates a case with transPara, writes it to the local store, optionally checks required
        /// cells, runs presave rules, saves and checks the book in. Any exception is passed to
        /// EchoError with its message.
        /// </summary>
        private bool _SaveCaseByAi(string rtId, Dictionary<string, ArrayList> transPara, bool validNotNull = true)
        {
            try
            {
                var webBook = new WebBookRepo(this.st);
                if (!webBook.CaseNew(rtId, "", transPara, false, 0))
                    this.EchoError(webBook);
                XlRng range = null;
                if (!webBook.moBaseBook.xl_2_localDb(range))
                {
                    this.EchoError(webBook);
                }
                string newWiId = "";
                string sErr = "";

                if (validNotNull)
                {


                    ArrayList errSpec = new ArrayList();
                    var errSheetNo = -1;
                    bool bResult = false;
                    webBook.ValidNotNull(ref bResult, ref errSheetNo, ref errSpec);
                    if (!bResult)
                    {
                        this.EchoError(-1, "valid not null fail");
                    }
                }
                if (webBook.thisBook.RulesPreSave != null && webBook.thisBook.RulesPreSave.Count > 0)
                {
                    webBook.ApplyRulesOnAutoIdsBeforeSave();
                    webBook.ApplyRules("presave", webBook.thisBook.RulesPreSave.Select(t => t.Id).ToList());
                    if (!webBook.moBaseBook.xl_2_localDb(null))
                    {
                        this.EchoError(webBook);
                    }
                }
                // The same variable receives both the new work item ids and the company text.
                var saveRes = webBook.CaseSave(false, "", ref newWiId, ref newWiId, 0, ref sErr);
                if (!saveRes)
                {
                    this.EchoError(-1, sErr);
                }

                WebBookRepo.CheckInBook(this.st, webBook.thisBook);
                return true;
            }
            catch (Exception e)
            {
                this.EchoError(-1, e.Message);
                return false;
            }
        }


        /// <summary>
        /// Values with a trailing "%" for numeric fields become fractions, so "15%" gives 0.15. All
        /// other values pass through as strings.
        /// </summary>
        private object GetJsonValForFill(string val, ESRtTable tab, string fld)
        {
            var f = tab.Fields.Item(fld);
            if (f != null && val.EndsWith("%") && f.BaseType == CESEnum_BaseType.数值)
            {
                return double.Parse(val.TrimEnd('%')) / 100;
            }
            return val;
        }
        /// <summary>
        /// Turns one JSON object into fill parameters keyed by field id, each holding an ArrayList
        /// of values in row order. A table is matched by name or alias, and its value may be one
        /// object or an array of row objects. Tables missing from the JSON are skipped.
        /// </summary>
        private Dictionary<string, ArrayList> ReadJsonData(JObject json, ESRtTables tables)
        {
            var result = new Dictionary<string, ArrayList>();

            foreach (var tbl in tables)
            {
                var node = json[tbl.Name];
                if (node == null && !string.IsNullOrEmpty(tbl.Alias))
                {
                    node = json[tbl.Alias];
                }
                if (node != null)
                {
                    var items = new List<JToken>();
                    if (node.Type == JTokenType.Object)
                    {
                        items.Add(node);
                    }
                    else if (node.Type == JTokenType.Array)
                    {
                        for (JToken item = node.First; item != null; item = item.Next)
                        {
                            items.Add(item);
                        }
                    }

                    // A field counts as present when any row holds it by name or alias. It is
                    // keyed "F" + id and later read by its name.
                    var fields = new Dictionary<string, string>();
                    foreach (var fld in tbl.Fields)
                    {
                        foreach (var item in items)
                        {
                            var fldName = "";
                            if (item[fld.Name] != null)
                            {
                                fldName = fld.Name;
                            }
                            else if (!string.IsNullOrEmpty(fld.Alias) && item[fld.Alias] != null)
                            {
                                fldName = fld.Alias;
                            }
                            if (!string.IsNullOrEmpty(fldName))
                            {

                                if (!fields.ContainsKey("F" + fld.Id))
                                {
                                    fields.Add("F" + fld.Id, fld.Name);
                                }
                            }
                        }
                    }
                    // Tables other than 横纵展开 give one list per field, in row order. Trimming "F"
                    // from the key leaves the field id.
                    if (tbl.Style != CESEnum_TabStyle.尺寸随内容扩展_横纵展开)
                    {
                        foreach (var key in fields.Keys)
                        {
                            var arr = new ArrayList();
                            for (int i = 0; i < items.Count; i++)
                            {
                                var val = items[i][fields[key]];
                                arr.Add(GetJsonValForFill(val.ToString(), tbl, key));
                            }
                            result.Add(key.Trim('F'), arr);
                        }
                    }
                    else
                    {
                        // Cross tables split fields by HeadMark: 1 marks column headers, 2 row
                        // headers and 0 the data field. Each row becomes a tuple of column-header
                        // values, a tuple of row-header values and a data value.
                        List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
                        for (int i = 0; i < items.Count; i++)
                        {
                            var row = new Dictionary<string, string>();
                            foreach (var key in fields.Keys)
                            {
                                var val = items[i][fields[key]];

                                row.Add(key, GetJsonValForFill(val.ToString(), tbl, key).ToString());
                            }
                            rows.Add(row);
                        }
                        List<string> columns = new List<string>();
                        List<string> columnTitles = new List<string>();
                        List<string> rowTitles = new List<string>();

                        List<string> titles = new List<string>();
                        string dataCain = "";
                        foreach (var fld in tbl.Fields)
                        {
                            var key = "F" + fld.Id;
                            if (fields.ContainsKey(key))
                            {
                                if (fld.HeadMark == 1)
                                {
                                    columns.Add(key);
                                }
                                if (fld.HeadMark == 2)
                                {
                                    rowTitles.Add(key);
                                }
                                if (fld.HeadMark == 0)
                                {
                                    dataCain = key;
                                }
                            }
                        }
                        List<List<string>> matrix = new List<List<string>>();
                        List<string> vals = new List<string>();

                        foreach (var row in rows)
                        {
                            List<string> line = new List<string>();
                            foreach (var f in columns)
                            {
                                if (row.ContainsKey(f))
                                {
                                    vals.Add(row[f]);
                                }
                                else
                                {
                                    vals.Add("");
                                }
                            }
                            // Header tuples are compared as JSON strings, so each distinct tuple
                            // is listed once in order of first appearance. Missing header values
                            // count as "".
                            var content = JsonConvert.SerializeObject(vals);
                            if (!columnTitles.Contains(content))
                            {
                                columnTitles.Add(content);
                            }
                            line.Add(content);
                            vals.Clear();
                            foreach (var f in rowTitles)
                            {
                                if (row.ContainsKey(f))
                                {
                                    vals.Add(row[f]);
                                }
                                else
                                {
                                    vals.Add("");
                                }
                            }
                            content = JsonConvert.SerializeObject(vals);
                            if (!titles.Contains(content))
                            {
                                titles.Add(content);
                            }
                            line.Add(content);
                            vals.Clear();
                            if (row.ContainsKey(dataCain))
                            {
                                line.Add(row[dataCain]);
                            }
                            else
                            {
                                line.Add("");
                            }

                            matrix.Add(line);


                        }

                        // Each header field receives its values from the distinct tuples. Rows
                        // {Q1, N, 5} and {Q2, N, 7} give column header ["Q1", "Q2"], row header
                        // ["N"] and data [5, 7].
                        for (int i = 0; i < columns.Count; i++)
                        {
                            ArrayList arr = new ArrayList();
                            for (int j = 0; j < columnTitles.Count; j++)
                            {
                                vals = JsonConvert.DeserializeObject<List<string>>(columnTitles[j]);
                                arr.Add(vals[i]);
                            }
                            result.Add(columns[i].Trim('F'), arr);
                        }
                        for (int i = 0; i < rowTitles.Count; i++)
                        {
                            ArrayList arr = new ArrayList();
                            for (int j = 0; j < titles.Count; j++)
                            {
                                vals = JsonConvert.DeserializeObject<List<string>>(titles[j]);
                                arr.Add(vals[i]);
                            }
                            result.Add(rowTitles[i].Trim('F'), arr);
                        }

                        ArrayList arr1 = new ArrayList();
                        foreach (var d in matrix)
                        {
                            arr1.Add(d[2]);
                        }
                        result.Add(dataCain.Trim('F'), arr1);
                    }


                }
                else
                {
                    continue;
                }
            }
            return result;

        }

        /// <summary>
        /// Data sent to the client's save dialog by GetSaveWinInfo.
        /// </summary>
        public class SaveWinInfo
        {
            public string RtName;
            public string UserName;
            public string TimeDesc;
            /// <summary>
            /// 1 shows the workflow panel, and 0 hides it when there is no work item or no next
            /// task.
            /// </summary>
            public int PanelWf;
            public int hidMbHasNextTask;
            /// <summary>
            /// One row per next task, holding its name, routing attributes and ids.
            /// </summary>
            public DataTable TaskUserList;
        }
    }
}
