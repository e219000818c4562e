/*
 * Turns a report template and one of its records into the form data the MB client shows, then
 * serves that client's per-cell requests against the same book. A WebBookRepo, the book, is opened
 * or created by MakeFuncBook (or restored by Init). The scenario and template tables are loaded
 * next, and the book's sheet cells are serialized into ESWeb10.DataTable rows and fields. Later
 * calls do several jobs: recalculation and rules, tree and list popups, adding and deleting rows,
 * file, barcode, ID-card and OCR input, hyperlinks, saving, and withdrawing a work item. Most of
 * these store the passed book in m_oBaseBook, so private helpers and ArrVResult read that same
 * book. m_oMbTables20 must be loaded before any table data is built, and failures are reported
 * through m_err.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using CLDBCommon;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using Microsoft.AspNetCore.Http;
using Microsoft.VisualBasic.CompilerServices;
using ESWeb10;
using ESWeb10.ESWeb10;

namespace EsWeb.Models
{
    /// <summary>
    /// 表格业务模型。
    /// </summary>
    public class EsFuncBook
    {
        /// <summary>
        /// Error holder shared by every method. Failing paths fill it and return null or false, and
        /// callers read it through err(). Only some entry points call Reset first, so a stale error
        /// can still be present after a later call that succeeds.
        /// </summary>
        private CESError m_err = new CESError();                // 错误对象
        /// <summary>
        /// The book the current request works on. Init and MakeFuncBook set it, and most public
        /// methods overwrite it with their webBook argument. ArrVResult, GetCaseBook, GetESFormat,
        /// MakeListTree and the table builders read it implicitly, so one of those setters must run
        /// before they do.
        /// </summary>
        private EsWeb.Utility.ESWebCore.WebBookRepo m_oBaseBook = null!;
        /// <summary>
        /// Request context supplied by the constructor and replaceable through BindCtx. Session is
        /// derived from it on every access.
        /// </summary>
        private HttpContext HttpContext { get; set; } = null!;
        /// <summary>
        /// Session key for link transfer parameters. OpenLink and QryOpenLink write this entry, and
        /// MakeFuncBook reads it and removes it when hasTransData is set and no parameters were
        /// passed in.
        /// </summary>
        private const string TransData = "_TransData";
        private ISession Session => HttpContext.Session;
        /// <summary>
        /// Function name of the loaded scenario. GetMbScenario sets it and MakeDataSendToMb sends
        /// it as the form title, so the scenario has to be loaded before the payload is built.
        /// </summary>
        private string m_sFuncName = "";
        /// <summary>
        /// Template table and field metadata. Init or GetMbTables sets it. MakeDataTables iterates
        /// it, MakeErrMsg checks error cells against it, and RequestCal scans its cross tables.
        /// </summary>
        private ESMbTables20 m_oMbTables20 = null!;

        /// <summary>
        /// Internal access to the current book for code in the same assembly.
        /// </summary>
        internal EsWeb.Utility.ESWebCore.WebBookRepo WebBook => m_oBaseBook;
        /// <summary>
        /// 获取当前表格的字段、状态等信息
        /// </summary>
        public ESMbTables20 MbTables20 => m_oMbTables20;

        /// <summary>
        /// Resource manager for localized prompts. Util.GetString is given a key and a fallback
        /// text, and that fallback appears next to each key in this class.
        /// </summary>
        private System.Resources.ResourceManager Rm => Resources.res.ResourceManager;

        /// <summary>
        /// 表格对象构造函数
        /// </summary>
        public EsFuncBook(ConnInfo conn, HttpContext httpContext)
        {
            // Only the connection and context are stored here. Until Init or MakeFuncBook runs,
            // the book and the tables stay unset.
            thisConn = conn;
            HttpContext = httpContext;
        }
        /// <summary>
        /// Rebinds the context, so every later Session access goes to the new request's session.
        /// </summary>
        internal void BindCtx(HttpContext httpContext) => HttpContext = httpContext;

        /// <summary>
        /// 错误信息。
        /// </summary>
        /// <returns></returns>
        public CESError err()
        {
            // Returns the shared error object itself, so the caller sees the state left by the
            // most recent failure.
            return m_err;
        }

        /// <summary>
        /// 获取模板内部结果集数据
        /// </summary>
        public System.Collections.ArrayList ArrVResult => new(m_oBaseBook.mhResult.Values);

        /// <summary>
        /// 获取模板XML配置信息
        /// </summary>
        /// <returns></returns>
        public string GetStsXmlToJson() => m_oBaseBook.thisBook.StsXmlToJson;

        /// <summary>
        /// Shorthand for the connection state. It supplies the repositories' connection and the
        /// login info (userId, userName, sesId) used throughout.
        /// </summary>
        private CESTypeConnState st => thisConn.m_stateForBradeTix;

        /// <summary>
        /// Set once in the constructor. It provides m_stateForBradeTix and localDBKey to every
        /// repository and agent created here.
        /// </summary>
        private ConnInfo thisConn = null!;

        #region Interface

        /// <summary>
        /// 处理文件型字段上传/删除时提交的信息
        /// </summary>
        /// <param name="webBook">WebBook对象池</param>
        /// <param name="opType">表格控件操作对象的类型</param>
        /// <param name="extraParas">额外参数，如"test.txt|0-10-12-422"，"|"前为原始文件名，"|"后为文件位置的字符串</param>
        /// <param name="fileFullPathOnServer">服务端的文件路径</param>
        /// <param name="sourceFileName">原始文件名称</param>
        /// <param name="forBarcode">是否是从二维码解析文件</param>
        /// <param name="barcodeText">二维码</param>
        /// <param name="data">数据对象</param>
        /// <param name="displayName">显示名</param>
        /// <returns>接口是否成功执行</returns>
        public bool ProcFileWithExistsFile(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string opType, string extraParas
           , string fileFullPathOnServer, string sourceFileName, string forBarcode = "", string barcodeText = "", DataRequestCalToMb? data = null, string displayName = "")
        {
            // Only inserts need a file already stored on the server. Delete operations go on with
            // an empty path.
            if (opType == "InsertImage" || opType == "InsertFile")
            {
                if (string.IsNullOrEmpty(fileFullPathOnServer))
                {
                    return false;
                }
            }
            // Tag passed to UpdateFile: "pic" for the two image operations, "file" for everything
            // else.
            string picFile = (opType == "InsertImage" || opType == "DeleteImage") ? "pic" : "file";//标签，pic或file
            // extraParas must contain '|'. Without one, Split('|')[1] on the next line throws
            // IndexOutOfRangeException.
            string localpath = extraParas.Split('|')[0];
            // The part after '|' has the form "sh-r-c-fId". When it does not match CellParam's
            // pattern, all four values stay 0.
            CellParam param = new CellParam(extraParas.Split('|')[1]);

            // Row and column arrive 1-based and go to UpdateFile zero-based. For example
            // "test.txt|0-10-12-422" updates sheet 0, row 9, column 11 with local name "test.txt".
            webBook.UpdateFile(picFile, param.sh, param.r - 1, param.c - 1, localpath, fileFullPathOnServer, displayName);
            // For a barcode upload the decoded values are written into the fields bound to this
            // cell. The caller's data object then receives the ops, the changed cells and any
            // regenerated tables from that result.
            if (forBarcode == "1" && data is not null)
            {
                DataRequestCalToMb DataRequestCalToMbNow = SplitBarcodeText(webBook, extraParas, barcodeText)!;
                data.ops = DataRequestCalToMbNow.ops;
                data.resArrV = DataRequestCalToMbNow.resArrV;
                data.tables = DataRequestCalToMbNow.tables;
            }
            // Returns true whenever the path check passes. UpdateFile's outcome is not inspected.
            return true;
        }

        /// <summary>
        /// 字段属性绑定发生变化时，按绑定的接口重新计算并返回局部数据。
        /// </summary>
        /// <remarks>主要是用于下面的SetValue,ReqCal,AddRow方法</remarks>
        /// <returns></returns>
        public DataRequestCalToMb? BindChange(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string activeId, double latitude = 0, double longitude = 0)
        {
            // activeId is "sh_r_c" with 1-based row and column. A missing part or a non-numeric
            // part throws.
            string[] strs = activeId.Split('_');
            int sh = int.Parse(strs[0]);
            int iRow = int.Parse(strs[1]);
            int iCol = int.Parse(strs[2]);
            List<string> interfaceNames = new();
            // FldPropBind fills interfaceNames with the interfaces bound to the changed field. The
            // cell is passed zero-based, together with the optional coordinates.
            webBook.FldPropBind(sh, iRow - 1, iCol - 1, interfaceNames, latitude, longitude, true);

            // When interfaces were found, RequestCal runs with requestType 1 (only the
            // recalculation bit) and the names joined by commas as its manual rule list. For
            // example ["A","B"] becomes "A,B". Returns null when nothing is bound.
            return interfaceNames.Count > 0 ? RequestCal(webBook, 1, activeId, string.Join(",", interfaceNames)) : (DataRequestCalToMb?)null;
        }

        /// <summary>
        /// WebBook 获取模板实例对象
        /// </summary>
        /// <returns></returns>
        public CaseBookInfo GetCaseBook()
        {
            // Returns the case info of m_oBaseBook, so a book must already be loaded.
            return m_oBaseBook.thisBook;
        }

        /// <summary>
        /// Restores state without going back to the template repositories. Both objects are built
        /// from data the caller already holds: the table list and a SessionCaseBook.
        /// </summary>
        internal void Init(List<ESMbTable20> tables, SessionCaseBook bk)
        {
            // The metadata wrapper and the book share the same connection state.
            m_oMbTables20 = new(thisConn.m_stateForBradeTix, tables);
            m_oBaseBook = new(thisConn.m_stateForBradeTix, bk);
        }

        /// <summary>
        /// 判断表格的执行填报后是否自动保存功能
        /// </summary>
        public bool CanAutoSaveAfterFill()
        {
            // Delegates to the current book, so m_oBaseBook must be set.
            return m_oBaseBook.CanAutoSaveAfterFill();
        }

        /// <summary>
        /// 获取表格WebBook对象实例
        /// </summary>
        /// <returns></returns>
        public EsWeb.Utility.ESWebCore.WebBookRepo GetBaseBook(string thisBookKey, string @params = "")
        {
            // Each call builds a new push-result object over the current template tables and book
            // tables. That object is attached to the book before any cells are merged.
            ESWeb10.ESWeb10.IEsWebPushResult pushResult = new();
            pushResult.Init(m_oMbTables20, m_oBaseBook.xlTables);
            m_oBaseBook.SetPushResult(pushResult);
            // Client-side cell values in @params are merged into the book's cells, and the merged
            // array replaces the book's cell data.
            m_oBaseBook.m_oXlBookData.cells = Util.JoinClnArrvToSession(@params, m_oBaseBook, false);
            return m_oBaseBook;
        }

        /// <summary>
        /// 是否是从链接进入的。
        /// </summary>
        /// <param name="rcId"></param>
        /// <param name="tk"></param>
        /// <returns></returns>
        public bool IsOpenByLink(string rcId, string tk)
        {
            // The token is the MD5 of the record id plus the current session id, so a token
            // matches only while sesId is the one it was made with. GetLinkToken produces exactly
            // the value compared here.
            return Util.Md5(rcId + st.loginInfo.sesId) == tk;
        }

        /// <summary>
        /// 获取打开链接报表ID
        /// </summary>
        /// <param name="rcId"></param>
        /// <returns></returns>
        public string GetLinkToken(string rcId)
        {
            // Produces the tk query value that OpenLink and QryOpenLink append when a link does
            // not require an authorization check.
            return Util.Md5(rcId + st.loginInfo.sesId);
        }

        /// <summary>
        /// 根据模板的数据表生成默认的区域定义，每张数据表一个区域，每个字段一个区域项。
        /// </summary>
        /// <param name="oESRtTables">模板的数据表集合</param>
        /// <returns>区域定义列表</returns>
        public static System.Collections.Generic.List<MbRange> MakeDefaultMbRanges(ESRtTables oESRtTables)
        {
            // Produces one range per data table and one item per field, in the collection's order.
            // Empty tables give an empty list.
            System.Collections.Generic.List<MbRange> listrangeGrid = new();
            foreach (ESRtTable xlTab in oESRtTables)
            {
                List<MbRangeItem> colArr = new();
                foreach (var field in xlTab.Fields)
                {
                    // ItemId and RtfId both take the field id, and RangeId takes the table id. The
                    // title is the alias, or the field name when the alias is empty. All layout
                    // options get fixed defaults: one column, no input style, not required, Normal
                    // show type. StyleFactor is the JSON of the base type and standard type.
                    colArr.Add(new MbRangeItem()
                    {
                        BaseType = (int)field.BaseType
                           , ItemId = field.Id
                           , RangeId = field.RttId
                           , RtfId = field.Id
                           , Title = !string.IsNullOrEmpty(field.Alias) ? field.Alias : field.Name
                           , RttId = field.RttId
                           , ColSpan = 1
                           , InputStyle = ""
                           , DynamicLayout = ""
                           , HideLabel = 0
                           , HeadMark = field.HeadMark
                           , NotNull = false
                           , StdId = field.StdId
                           , StdType = field.StdType
                           , fldAliasOrName = field.Name
                           , ShowType = Enum_MbInventoryItemAdvShowType.Normal
                           , DataType = field.DataType
                           , SwitchOpt = ""
                           , TAOpt = ""
                           , StyleFactor = ConvertHelper.ToJson(new StyleFactor((int)field.BaseType, (int)field.StdType))
                    });
                }

                // The range id and TabId are both the table id. The range title is hidden (0), one
                // column per row is used, and field labels sit to the left.
                listrangeGrid.Add(new MbRange()
                {
                    RangeId = xlTab.Id
                   , RangeShowTitle = 0
                   , RangeTitle = xlTab.Name
                   , TabId = xlTab.Id
                   , Items = colArr
                   , ColNumEachNum = 1
                   , FldTitlePos = Enum_RangeFldTitlePos.Left
                   , FstRowLabel = 0
                   , DftState = 0
                   , LeftFixColNum = 0
                   , ListTitleFldId = 0
                   , FontSize = 0
                   , CrossMark = 0
                });
            }

            // Order follows the tables, so the default scenario shows panes in template table
            // order.
            return listrangeGrid;
        }

        /// <summary>
        /// 取模板定义
        /// </summary>
        /// <param name="scenarioObj"></param>
        /// <returns></returns>
        private bool GetMbScenario(ref MbScenario scenarioObj, string rtId, int tId, bool readOnly = false)
        {
            // Resolves the scenario used to lay out the form. It tries the repository in a fixed
            // order and builds a default when nothing usable is stored. The result goes to
            // scenarioObj and the function name to m_sFuncName.
            MbScenarioRepository repo = new MbScenarioRepository(st);
            MbScenario? mbSce;
            // A non-zero tId (MakeFuncBook passes the book's wftId) first looks for a DetailAdd
            // scenario for that step. An absent scenario, or one without ranges, falls back to the
            // template's FillIn scenario with step 0.
            if (tId != 0)
            {
                mbSce = repo.GetOne(rtId, Enum_ScenarioType.DetailAdd, tId);
                if (mbSce is null || mbSce.RangeList is null || mbSce.RangeList.Count == 0)
                {
                    mbSce = repo.GetOne(rtId, Enum_ScenarioType.FillIn, 0);
                }
            }
            else
            {
                // Without a step, the read-only flag chooses between the ReadOnly and FillIn
                // scenarios.
                mbSce = repo.GetOne(rtId, readOnly ? Enum_ScenarioType.ReadOnly : Enum_ScenarioType.FillIn, 0);
            }

            // A missing scenario, or one with ScenarioId 0, is replaced by a generated multi-pane
            // scenario. It holds one range per template table. LinkId is set to rtId so that
            // GetMbTables can load the same template afterwards.
            if (mbSce is null or { ScenarioId: 0 })
            {
                mbSce = new MbScenario()
                {
                    TId = tId
                };
                ESRtTableRepo rtTableRepo = new();
                rtTableRepo.Connect(st, "", "");
                var tabs = rtTableRepo.GetAll(rtId, true, false, false, false);
                // When the template tables cannot be read, the repository's error is copied into
                // m_err and scenarioObj is left unchanged.
                if (tabs is null)
                {
                    m_err.SetError(rtTableRepo.ErrInfo);
                    return false;
                }
                System.Collections.Generic.List<MbRange> MbRanges = EsFuncBook.MakeDefaultMbRanges(tabs);
                mbSce.ShowType = Enum_ScenarioShowType.MutiPane;
                mbSce.RangeList = MbRanges;
                mbSce.LinkId = rtId;
            }

            // Reached for both stored and generated scenarios. The title for the payload is taken
            // here.
            scenarioObj = mbSce;
            m_sFuncName = mbSce.FuncName;
            return true;
        }

        /// <summary>
        /// 获取具有对应模板的表格对象
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="scenarioType"></param>
        /// <param name="tId"></param>
        /// <returns></returns>
        public bool GetMbTables(string rtId, Enum_ScenarioType scenarioType, int tId)
        {
            // m_oMbTables20 is replaced before loading. If GetAll fails, the field holds the new,
            // unloaded object and the error is copied into m_err.
            m_oMbTables20 = new ESMbTables20(thisConn.m_stateForBradeTix);
            if (!m_oMbTables20.GetAll(rtId, scenarioType, tId))//获取模板属性，这个模板属性用的字段比模板定义的少，用了CveltaTra的模板属性定义
            {
                m_err.SetError(m_oMbTables20.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 取Func定义
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        private bool CheckFuncEnable(string rtId, ref MbFuncInfo func)
        {
            // Loads the function bound to the template and refuses disabled ones.
            MbFuncInfoRepository repo = new MbFuncInfoRepository(st);
            MbFuncInfo mbf = repo.GetFuncInfoByLinkId(rtId, true);
            // A missing or disabled function gives error -2000 with the function name, which is
            // empty when null, in front of the localized prompt. func is left untouched in that
            // case.
            if (mbf is null || !mbf.Enable)
            {
                m_err.SetError(-2000, (mbf is null ? "" : mbf.FuncName) + " " + Util.GetString(Rm, "R84653", "模板未启用，请在后台启用该模板"), "", CESEnum_ErrType.Prompt);
                return false;
            }
            func = mbf;
            return true;
        }


        /// <summary>
        /// 打开已有表格或新建表格，并生成发送给MB客户端的表格数据
        /// </summary>
        /// <param name="rtId">该模板的模板系统编号</param>
        /// <param name="rcId">该模板的表格系统编号，为空时是新建</param>
        /// <param name="wiId">工作项系统编号</param>
        /// <param name="isReadOnly">是否是只读模式，true是只读</param>
        /// <param name="flag">操作标识，如redo、update、newOne、copy</param>
        /// <returns>成功则返回表格数据，否则返回null</returns>
        public DataRepCaseToMb? MakeFuncBook(ref MbScenario scenarioObj, ref MbFuncInfo mbfunc, ref System.Collections.Generic.List<ESMbTable20> mbTables, ref string rcId, ref string wiId
           , ref bool bNfsErr, string rtId, bool isReadOnly, string flag, bool addRecent = true, bool hasTransData = false
            , Dictionary<string, ArrayList>? TransPara = null, string sLastKK = "", bool isLink = false, bool ignoreNfsErr = false
            , cUserTmpAcl? userTmpAcl = null, EsWeb.Utility.ESWebCore.WebBookRepo? copyBook = null, bool noCheckAuth = false)
        {
            // Opens or creates the record and builds the whole payload for the client. Any failure
            // sets m_err and returns null.
            m_err.Reset();
            if (!CheckFuncEnable(rtId, ref mbfunc))
            {
                return null;
            }
            // The new book becomes m_oBaseBook before it is opened. If opening fails, the field
            // still refers to this partly loaded book.
            EsWeb.Utility.ESWebCore.WebBookRepo webBook = new EsWeb.Utility.ESWebCore.WebBookRepo(thisConn.m_stateForBradeTix);
            // Conditional formatting is applied in RequestCal only when the function enables it.
            webBook.AppApplyConditionFormat = mbfunc.ApplyConditionFormat;
            m_oBaseBook = webBook;

            string sRtId = rtId;
            bool bReadOnly = isReadOnly;
            // One agent is shared by Undo, CaseOpen, CaseNew and SaveURecent, and it is connected
            // to the local database key.
            cESM cUtil = new();
            cUtil.Connect(thisConn.m_stateForBradeTix, "", thisConn.localDBKey);
            // For "redo" and "update" (case-insensitive), the record's state is checked first.
            // Failure of the check, or a record that cannot be redone, stops with error 817,
            // "locked".
            if (string.Compare(flag, "redo", true) == 0 || string.Compare(flag, "update", true) == 0)
            {
                cRepCaseRepo caseRepo = new();
                caseRepo.Connect(thisConn.m_stateForBradeTix);
                string sSecu = "", sRcState = "", strWinId = "";
                bool bVerState = false;
                string? strOnlyToUserId = null;
                bool bCanRedo = false, bLock = false;
                int iScore = 0;
                if (!caseRepo.CheckState(rcId, ref sRcState, ref strWinId, ref bVerState, ref sSecu, ref strOnlyToUserId, ref bCanRedo, ref bLock, ref iScore))
                {
                    m_err.SetError(caseRepo.ErrNumber, caseRepo.ErrDescription, "", CESEnum_ErrType.Prompt);
                    return null;
                }
                if (!bCanRedo)
                {
                    m_err.SetError(817, Util.GetString(Rm, "R83158", "本报表已被锁定，不能修改或删除。"), "", CESEnum_ErrType.Prompt);
                    return null;
                }
            }

            // A redo with a work item first undoes that work item and then forces edit mode. An
            // update of an existing record also forces edit mode. Any other flag keeps the
            // caller's read-only setting.
            if (string.Compare(flag, "redo", true) == 0 && !string.IsNullOrEmpty(wiId))
            {
                string strRcId = "", strRtId = "";
                cSaveResult cSaveResult = new();
                if (!cUtil.Undo(wiId, ref strRcId, ref strRtId, ref cSaveResult, false))
                {
                    m_err.SetError(cUtil.ErrNumber, cUtil.ErrDescription, "", CESEnum_ErrType.Prompt);
                    return null;
                }
                bReadOnly = false;
            }
            else if (string.Compare(flag, "update", true) == 0 && !string.IsNullOrEmpty(rcId))
            {
                bReadOnly = false;
            }

            // Transfer parameters left in the session by a link are read once and removed. If the
            // key is absent, TransPara stays null.
            if (hasTransData && TransPara == null)
            {
                TransPara = Session.Get<Dictionary<string, ArrayList>>(TransData);
                Session.Remove(TransData);
            }

            // An existing record or work item is opened unless the flag is exactly "copy". A copy,
            // or a call with no ids, creates a new record from the template.
            if ((!string.IsNullOrEmpty(rcId) || !string.IsNullOrEmpty(wiId)) && flag != "copy")
            {
                // On failure the book's NfsErr is passed back through bNfsErr, so the caller can
                // tell that kind of failure apart from the others.
                if (!webBook.CaseOpen(rcId, wiId, false, sLastKK, TransPara, bReadOnly, isLink, false, false, "", ignoreNfsErr, false, cUtil, false, noCheckAuth))
                {
                    m_err.SetError(webBook.ErrNumber, webBook.ErrDescription, "", CESEnum_ErrType.Prompt);
                    if (webBook is not null && webBook.thisBook is not null)
                    {
                        bNfsErr = webBook.thisBook.NfsErr;
                    }
                    return null;
                }
            }
            else
            {
                // The new record is created for the logged-in user, with the optional temporary
                // ACL.
                if (!webBook.CaseNew(sRtId, sLastKK, TransPara, isLink, st.loginInfo.userId, 0, false, cUtil, userTmpAcl, 0))
                {
                    m_err.SetError(webBook.ErrNumber, webBook.ErrDescription, "", CESEnum_ErrType.Prompt);
                    return null;
                }
            }

            webBook.GetAutoChgByWaterMarking(mbfunc);

            // A copy starts from a fresh record and then takes the data of copyBook, which must
            // not be null when the flag is "copy".
            if (flag == "copy")
            {
                webBook.CopyFrom(copyBook!);
            }
            // For new records and copies, the generated record and work item ids are returned
            // through the ref parameters.
            if (string.Compare(flag, "newOne", true) == 0 || string.Compare(flag, "copy", true) == 0)
            {
                rcId = webBook.thisBook.RcId;
                wiId = webBook.thisBook.WiId;
            }

            // The scenario depends on the opened book's workflow step and read-only state, so it
            // can only be resolved after the open.
            if (!GetMbScenario(ref scenarioObj, sRtId, webBook.thisBook.wftId, webBook.thisBook.IsReadOnly))
            {
                return null;
            }

            // Template tables are loaded through the scenario's LinkId, type and step. A generated
            // scenario carries rtId as its LinkId.
            if (!GetMbTables(scenarioObj.LinkId, scenarioObj.ScenarioType, scenarioObj.TId))
            {
                return null;
            }
            mbTables = m_oMbTables20.MbTables;

            // This table is never filled, so the "treeSpec" lookup below yields null and the
            // payload carries no tree spec.
            System.Collections.Hashtable hTab2GridNote = new System.Collections.Hashtable();

            // The template is recorded in the user's recent list unless the caller turns this off.
            if (addRecent)
            {
                cUtil.SaveURecent(thisConn.m_stateForBradeTix.loginInfo.userId, Enum_URecType.Case, sRtId);
            }
            // The book info and cell data are cached in the session under the book key kk, for
            // later requests on the same form.
            Session.SetCaseBook(webBook.thisBook.kk, new()
            {
                bookInfo = webBook.thisBook,
                xlBookData = webBook.m_oXlBookData
            });

            // The payload is built from the book that was just opened, which is also m_oBaseBook.
            return MakeDataSendToMb(webBook, (System.Collections.Hashtable?)hTab2GridNote["treeSpec"]);
        }

        /// <summary>
        /// 根据字段ID找到该字段的RC
        /// </summary>
        /// <param name="xlTabs"></param>
        /// <param name="tId"></param>
        /// <param name="fId"></param>
        /// <param name="pos"></param>
        /// <param name="r"></param>
        /// <param name="c"></param>
        public void GetRCByFldId(EsWeb.Utility.ESWebCore.XlTables xlTabs, int tId, int fId, int pos, ref int r, ref int c)
        {
            // Finds the first table with the given TabId that contains the field, and throws when
            // there is none. The cell is the field's top-left position moved by pos according to
            // the table style. byRow adds pos to the row, and byCol adds it to the column. Cross
            // splits pos over the field's column width: with c1=3 and c2=5 (width 3), pos 7 moves
            // 2 rows and 1 column. Other styles ignore pos.
            var T = xlTabs.Tables.Where(t => t.TabId == tId && t.Flds.Exists(f => f.fldId == fId)).FirstOrDefault()!;
            var F = T.Fld(EsWeb.Utility.ESWebCore.XlField.MakeLocalName(fId));
            r = F.Rng.r1;
            c = F.Rng.c1;
            if (T.Style == CESEnum_TabStyle.byRow)
            {
                r += pos;
            }
            else if (T.Style == CESEnum_TabStyle.byCol)
            {
                c += pos;
            }
            else if (T.Style == CESEnum_TabStyle.Cross)
            {
                int cnt = F.Rng.c2 - F.Rng.c1 + 1;
                int r_ = pos / cnt;
                int	c_ = pos % cnt;
                r += r_;
                c += c_;
            }
        }

        /// <summary>
        /// Copies the object's error number, description and source into m_err as a prompt.
        /// </summary>
        private void SetError(ESBaseObj obj)
        {
            m_err.SetError(obj.ErrNumber, obj.ErrDescription, obj.ErrSource, CESEnum_ErrType.Prompt);
        }

        /// <summary>
        /// 弹Tree的Pop对话框时候调动的函数，服务器端数据绑定
        /// </summary>
        /// <param name="treeId"></param>
        /// <returns></returns>
        public System.Data.DataTable GetTreeFromLocal(CLDBCommon.IDBAccessor localDba, int treeId)
            => Util.ToDataTable(localDba.SelectTable("Tree_" + treeId.ToString(), "k,v,fk", null, "", "", ""), null, "");

        /// <summary>
        /// activeId is "sh_fldId_offset" here, not the "sh_r_c" form used by BindChange and
        /// RequestCal. The offset is the record position passed to GetRCByFldId.
        /// </summary>
        public DataTreeToMb? GetPopTreeData(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string activeId, int treeId)
        {
            m_oBaseBook = webBook;
            // 根据字段取到树的值
            string[] strs = activeId.Split('_');
            int Sh = Convert.ToInt32(strs[0]);//sheetId
            int iFldId = Convert.ToInt32(strs[1]);
            int Offset = Convert.ToInt32(strs[2]);
            ESStdTreeRepo treeRepo = new();
            treeRepo.Connect(st, "", "");
            // An unknown tree returns null without setting m_err.
            var tree = treeRepo.GetOne(treeId);
            if (tree == null)
            {
                return null;
            }

            int count = 0;
            // Finds the template table owning the field and that field's standard entry for this
            // tree. Both lookups throw when nothing matches.
            var Rt = webBook.rtTables.FirstOrDefault(t => t.Fields.Exists(f => f.Id == iFldId))!;
            var fldStd = Rt.Fields.FirstOrDefault(f => f.Id == iFldId)!.FldStdList.FirstOrDefault(t => t.StdId == tree.Id)!;
            // Only DsType 1 trees with a field-level filter get it. The filter spec replaces the
            // tree's expression. With FilterNoMatch the range stays null and false is passed to
            // Rule_GetRepVar. Otherwise the single clicked cell is passed.
            if (tree.Ds.DsType == 1 && !string.IsNullOrEmpty(fldStd.StdFilter))
            {
                bool bFilterNoMatch = false;
                if (!string.IsNullOrEmpty(fldStd.StdFilter))
                {
                    tree.ExpSpec = fldStd.StdFilterSpec;
                    bFilterNoMatch = fldStd.FilterNoMatch;
                }

                Rules fp = new(webBook, st);
                int iRtfRow = 0;
                int iRtfCol = 0;
                // The clicked cell is located from the field id and offset, so the rule variables
                // are bound to that record.
                GetRCByFldId(webBook.xlTables, Sh, iFldId, Offset, ref iRtfRow, ref iRtfCol);
                XlRng? xlRng = null;
                if (!bFilterNoMatch)
                {
                    xlRng = new();
                    xlRng.SetRng(iRtfRow, iRtfCol, iRtfRow, iRtfCol);
                }
                cRuleAgent ruleAgent = new();
                ruleAgent.Connect(st, "", thisConn.localDBKey);
                var bkInfo = webBook.thisBook;
                ruleAgent.InitForApp(bkInfo.RtId, st.loginInfo.userId, bkInfo.RcId, bkInfo.kk, bkInfo.wftName);
                // The agent expands the expression's variables. The result is applied to the
                // owning table before the tree data is built.
                string sRepVar = ruleAgent.getRepVar(tree.ExpSpec);
                fp.Rule_GetRepVar(sRepVar, Rt.Id, !bFilterNoMatch, xlRng!, false);
            }

            var bookInf = webBook.thisBook;
            // Fills the local table "Tree_<id>". A failure is recorded in m_err, but whatever rows
            // already exist are still returned.
            if (!treeRepo.CreateLocalData(Util.localDbKey(st), tree, ref count, bookInf.RtId, bookInf.kk, webBook.localDba))
            {
                SetError(treeRepo);
            }

            // Display options come from the field's standard entry. separateFill is sent as 0 or
            // 1.
            DataTreeToMb treeResult = new()
            {
                mia = fldStd.StdMia,
                multiSel = fldStd.MultiSel,
                separateFill = fldStd.TreeSeparateFill == false ? 0 : 1,
                leafOnly = tree.LeafOnly,
                retType = fldStd.TreeRtnType,
                sortByNode = fldStd.SortByNode,
                splitChar = tree.SplitChar,
                distinct = tree.Distinct
            };

            // Rows are read from columns k, v and fk in that order. fldStd.StdId equals tree.Id
            // because of the lookup above.
            foreach (DataRow row in GetTreeFromLocal(webBook.localDba, fldStd.StdId).Rows)
            {
                DataTreeToMb.DataNodeOfTree node = new()
                {
                    k = row[0].ToString()!,
                    v = row[1].ToString()!,
                    fk = row[2].ToString()!
                };
                treeResult.nodes.Add(node);
            }
            return treeResult;
        }

        /// <summary>
        /// 生成 数据列表Grid指标 PopList
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private System.Collections.Generic.List<DataTreeToMb.DataNodeOfTree>? MakeListTree(ESStdList list)
        {
            // Builds the group tree for a list popup under a root node whose key and value are the
            // localized "all" text. Returns null on a query error or when there is nothing to
            // group.
            string sFirst = Util.GetString(Rm, "R80010", "全部");
            System.Collections.Generic.List<DataTreeToMb.DataNodeOfTree> result = new();
            DataTreeToMb.DataNodeOfTree node = new()
            {
                k = sFirst,
                v = sFirst,
                d = "",
                fk = ""
            };
            result.Add(node);
            // Grouped lists run the group query against the current book's key and turn each
            // result row into a chain of nodes.
            if (list.HasGrp)
            {
                ESStdListRepo listrepo = new();
                listrepo.Connect(st, "", Util.localDbKey(st));
                var rs = listrepo.ExecuteGrp(list, 0, 1, null, "", "", m_oBaseBook.thisBook.kk);
                if (listrepo.ErrNumber != 0)
                {
                    SetError(listrepo);
                    return null;
                }
                // A list with no fields or an empty group result gives null, and the callers then
                // send no tree.
                if (list.CountListFld == 0 || rs.rowCount == 0)
                {
                    return null;
                }
                // Ids of the group fields in definition order. They are matched to result columns
                // by position when node descriptions are built.
                int[] fIds = list.GetStdFlds().Where(t => t.IsGrp).Select(t => t.FldId).ToArray();

                System.Data.DataTable dt = Util.ToDataTable(rs, null, "");
                // Extra result columns are dropped when their name matches no group field's
                // display name, case-insensitively. The loop runs backwards so that RemoveAt does
                // not shift columns it has not visited yet.
                if (dt.Columns.Count > fIds.Count())
                {
                    for (int i = dt.Columns.Count - 1; i >= 0; --i)
                    {
                        if (list.GetStdFlds().Where(t => string.Equals(t.DispName, dt.Columns[i].ColumnName, StringComparison.OrdinalIgnoreCase) && t.IsGrp).FirstOrDefault() == null)
                        {
                            dt.Columns.RemoveAt(i);
                        }
                    }
                }

                // Each value becomes a child of the previous one, and keys accumulate. A row
                // ("A","X") adds k=sFirst-A with fk=sFirst and d "F<id1>:A". It then adds
                // k=sFirst-A-X with fk=sFirst-A and d "F<id1>:A,F<id2>:X". ToGrpCond parses that d
                // format back into a filter.
                foreach (DataRow rw in dt.Rows)
                {
                    string fk = sFirst;
                    int index = 0;
                    var list_prd = new System.Collections.Generic.List<string>();
                    foreach (var item in rw.ItemArray)
                    {
                        list_prd.Add("F" + fIds[index].ToString() + ":" + item?.ToString());

                        node = new()
                        {
                            fk = fk,
                            v = item!.ToString()!,
                            d = string.Join(",", list_prd),
                            k = fk + "-" + item.ToString()
                        };
                        result.Add(node);
                        fk = node.k;
                        ++index;
                    }
                }
                return result;
            }
            else if (list.GrpType == CESEnum_ListGrpType.Tree)
            {
                CESType_ListFld? grpFld = list.GetStdFlds().Where(f => f.TreeId != 0).FirstOrDefault();
                ESStdTreeRepo repo = new();
                repo.Connect(st, "", "");
                var tree = repo.GetOne(grpFld!.TreeId);
                int count = 0;
                if (!repo.CreateLocalData(thisConn.localDBKey, tree, ref count, "", "", m_oBaseBook.localDba))
                {
                    SetError(repo);
                    return null;
                }
                var dt = GetTreeFromLocal(m_oBaseBook.localDba, tree.Id);
                // When the field stores a tree key, the node description is the key, otherwise the
                // display value. Top-level nodes get the root as their parent so they hang under
                // "all".
                bool hide_fld = grpFld.TreeFldId != 0;
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    DataTreeToMb.DataNodeOfTree treeNode = new()
                    {
                        k = row["k"].ToString()!,
                        v = row["v"].ToString()!,
                        d = hide_fld ? row["k"].ToString()! : row["v"].ToString()!,
                        fk = row["fk"].ToString()!
                    };
                    if (string.IsNullOrEmpty(treeNode.fk))
                    {
                        treeNode.fk = sFirst;
                    }
                    result.Add(treeNode);
                }
                return result;
            }
            // Lists with neither kind of grouping have no tree.
            return null;
        }

        /// <summary>
        /// Converts a selected group node back into a filter. Empty text, or the root text alone,
        /// means no group filter and returns null.
        /// </summary>
        private CESType_DataFilterCond? ToGrpCond(string text, ESStdList std)
        {
            string sFirst = Util.GetString(Rm, "R80010", "全部");
            if (string.IsNullOrEmpty(text) || text == sFirst)
            {
                return null;
            }
            CESType_DataFilterCond cond = new();
            if (std.HasGrp)
            {
                // The "all" prefix and its comma are removed, so "sFirst,F12:A" becomes "F12:A".
                if (text.StartsWith(sFirst + ","))
                {
                    text = text[(sFirst.Length + 1)..];
                }
                // f matches "F<digits>", v matches lazily up to the next ",F<digits>:" or the end,
                // and n captures that separator. For "F12:A,F13:B" the first match gives F12=A
                // with n=",F13:". The text is then cut at n.Index+1, leaving "F13:B". The text
                // must start with F<digits>: or Result throws.
                var reg = @"^(?<f>F\d+):(?<v>.*?)((?<n>,F\d+:)|$)";
                //fid1:12,fid2:13;

                while (text.Length > 0)
                {
                    var match = Regex.Match(text, reg);
                    CESType_DataFilterCondItem CondItem = new()
                    {
                        FName = std.ListFld(match.Result("${f}")[1..]).RealName,
                        op = "=",
                        v = match.Result("${v}")
                        ,
                        BaseType = (CESEnum_BaseType)std.ListFld(match.Result("${f}")[1..]).BaseType
                    };

                    cond.CondList.Add(CondItem);
                    // Without a following separator the last pair has been consumed.
                    if (!match.Groups["n"].Success)
                    {
                        break;
                    }

                    text = text[(match.Groups["n"].Index + 1)..];
                }
                return cond;
            }
            else if (std.GrpType == CESEnum_ListGrpType.Tree)
            {
                CESType_ListFld? grpFld = std.GetStdFlds().Where(f => f.TreeId != 0).FirstOrDefault();
                CESType_DataFilterCondItem CondItem = new()
                {
                    op = "=",
                    FName = std.TreeLinkFldName(),
                    v = text
                    ,
                    BaseType = std.TreeLinkFldBaseType()
                };
                cond.CondList.Add(CondItem);
            }
            // For a list with neither grouping kind, non-empty text gives an empty condition.
            return cond;
        }

        /// <summary>
        /// Builds one page (20 rows) of a standard list opened from a form cell. The list is
        /// filtered by the field's standard filter, the selected group node, the client filters and
        /// the search keyword. Besides the rows it returns the fill mappings, display formats and
        /// layout.
        /// </summary>
        public DataListToMb? GetPopListData(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string activeId, int listId, int pageBaseOne, string? search, string treeName, bool first = false, System.Collections.Generic.List<MbListFilter>? filters = null)
        {
            m_err.Reset();
            m_oBaseBook = webBook;
            // 根据字段取到树的值
            string[] strs = activeId.Split('_');
            int Sh = Convert.ToInt32(strs[0]);//sheetId
            int iFldId = Convert.ToInt32(strs[1]);
            int Offset = Convert.ToInt32(strs[2]);
            ESStdListRepo listRepo = new();
            listRepo.Connect(st, "", "");
            // An unknown list returns null with m_err already reset.
            var list = listRepo.GetOne(listId);
            if (list == null)
            {
                return null;
            }

            int count = 0;
            bool multiSel = false;
            string strListField = "";
            var thisBook = webBook.thisBook;
            var rtTabs = webBook.rtTables;
            var Rt = rtTabs.FirstOrDefault(t => t.Fields.Exists(f => f.Id == iFldId))!;
            var fld = Rt.Fields.FirstOrDefault(f => f.Id == iFldId)!;
            var fldStd = fld.FldStdList.FirstOrDefault(t => t.StdId == list.Id)!;
            // A field-level filter overrides the list's expression and group spec on the fetched
            // list object. FilterNoMatch decides whether the clicked cell range is passed when the
            // variables are bound.
            bool bFilterNoMatch = false;//多列多角
            if (!string.IsNullOrEmpty(fldStd.StdFilter))
            {
                list.ExpSpec = fldStd.StdFilterSpec;
                list.GrpSpec = fldStd.ListGrpSpec;
                bFilterNoMatch = fldStd.FilterNoMatch;
            }



            // ListFill maps list fields to form fields as "from->to", with an optional ":1"
            // meaning locked. When it is empty, the first return-text field, or else the first
            // list field, is mapped to the clicked field. For example "5->12" when field 5 returns
            // text and the clicked field is 12.
            multiSel = fldStd.MultiSel;
            strListField = fldStd.ListFill;
            if (string.IsNullOrEmpty(strListField))
            {
                strListField = list.GetStdFlds().Where(f => f.IsReturnText).Select(f => f.FldId.ToString()).FirstOrDefault()!;
                if (!string.IsNullOrEmpty(strListField))
                {
                    strListField += "->" + iFldId.ToString();
                }
                else
                {
                    strListField = list.GetStdFlds()[0].FldId.ToString() + "->" + iFldId.ToString();
                }
            }

            // "5:1->12,7->13" gives {from 5, to 12, locked} and {from 7, to 13, not locked}.
            var ListFldQ = Regex.Matches(strListField, @"(?<f>\d+)(?<l>(\:1)?)->(?<t>\d+)").Cast<Match>()
                .Select(m => new { from = int.Parse(m.Result("${f}")), to = int.Parse(m.Result("${t}")), @lock = m.Result("${l}") != "" });
            // Field descriptors sent to the client use the display name, or the field name when
            // the display name is empty.
            var ListFldNameIdQ = list.GetStdFlds().Select(t => new { id = t.FldId, name = string.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName, baseType = t.BaseType });

            // 多列多角
            Rules fp = new(webBook, st);
            int iRtfRow = 0;
            int iRtfCol = 0;
            // Rule variables are bound to the clicked record before the list query runs, in the
            // same way as in GetPopTreeData.
            GetRCByFldId(webBook.xlTables, Sh, iFldId, Offset, ref iRtfRow, ref iRtfCol);
            XlRng? xlRng = null;
            if (!bFilterNoMatch)
            {
                xlRng = new XlRng();
                xlRng.SetRng(iRtfRow, iRtfCol, iRtfRow, iRtfCol);
            }

            cRuleAgent ruleAgent = new cRuleAgent();
            ruleAgent.Connect(st, "", thisConn.localDBKey);
            ruleAgent.InitForApp(thisBook.RtId, thisConn.m_stateForBradeTix.loginInfo.userId, thisBook.RcId, thisBook.kk, thisBook.wftName, rtTabs);
            string sRepVar = ruleAgent.getRepVar(list.ExpSpec);
            fp.Rule_GetRepVar(sRepVar, Rt.Id, !bFilterNoMatch, xlRng!, false);
            DataListToMb oData = new();
            oData.multi = multiSel;
            // The group tree is sent only on the first request. Later paging requests carry rows
            // only.
            if (first)
            {
                if (list.HasGrp || list.GrpType == CESEnum_ListGrpType.Tree)
                {
                    DataTreeToMb tree = new();
                    tree.mia = false;
                    tree.multiSel = false;
                    tree.leafOnly = false;
                    var nodeList = MakeListTree(list);
                    if (nodeList is not null)
                    {
                        tree.nodes.AddRange(nodeList);
                    }
                    oData.treeNodes = tree;
                }
            }

            // With LimitExpand, when the table cannot grow in its fill direction, the client may
            // fill only as many records as remain from the clicked cell to the table's end. For
            // byRow with r2=20 and the click on row 15, the limit is 6. Cross tables pick the part
            // by HeadMark (1 downward, 2 rightward) and read table "T<id>_<mark>".
            if (fldStd.LimitExpand)
            {
                if ((Rt.Style == CESEnum_TabStyle.byRow && !Rt.ExtDownward) || (Rt.Style == CESEnum_TabStyle.byCol && !Rt.ExtRightward) || (Rt.Style == CESEnum_TabStyle.Cross && ((fld.HeadMark == 1 && !Rt.ExtDownward) || (fld.HeadMark == 2 && !Rt.ExtRightward))))
                {
                    XlTable xlt = webBook.xlTables.GetByName("T" + Rt.Id.ToString() + (Rt.Style == CESEnum_TabStyle.Cross ? ("_" + fld.HeadMark) : ""))!;
                    int iLimit = 1;
                    if (xlt.Style == CESEnum_TabStyle.byRow)
                    {
                        iLimit = xlt.Rng.r2 - iRtfRow + 1;
                    }
                    if (xlt.Style == CESEnum_TabStyle.byCol)
                    {
                        iLimit = xlt.Rng.c2 - iRtfCol + 1;
                    }

                    oData.limitNum = iLimit;
                }
            }
            oData.mergeFill = fldStd.MergeFill;
            oData.separatorChar = fldStd.SeparatorChar;

            // Lists that must be opened through a filter return only the tree on the first
            // request.
            if (list.ShowByFilter && first)//第一次打开列表并且需要点击过滤条件才可展开列表所有列表，所以只返回树
            {
                return oData;
            }

            // For each list field index i, every mapping whose source is that field adds fmIdx i,
            // toFId and fromFId to the fill info. Locked mappings also carry s=-1.
            oData.fillInfo = new System.Collections.ArrayList();
            for (int i = 0; i < list.CountListFld; i++)
            {
                foreach (var item in ListFldQ.Where(t => t.from == list.ListFld(i).FldId).ToList())
                {
                    Hashtable hFillInfo = new Hashtable();
                    hFillInfo.Add("fmIdx", i);
                    hFillInfo.Add("toFId", item.to);
                    hFillInfo.Add("fromFId", item.from);
                    if (item.@lock)
                    {
                        hFillInfo.Add("s", -1);
                    }
                    oData.fillInfo.Add(hFillInfo);
                }
            }
            //获取列表数据
            var rs = listRepo.Execute(list, ref count, 20, pageBaseOne, ToGrpCond(treeName, list), ToFilterCond(filters!, list), Util.ToKeywordFilter(search!), "", CESEnum_OrdType.None, thisBook.RtId, thisBook.kk, localDbKey: Util.localDbKey(st));
            // A failed query copies the repository error and returns null.
            if (rs == null)
            {
                SetError(listRepo);
                return null;
            }

            // Hidden columns are still sent in each row's values but are left out of the
            // searchable index text.
            List<string> hideFlds = list.GetStdFlds().Where(t => t.Hidden).Select(t => string.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName).ToList();//算显示名称和算字段名称一样

            oData.page = pageBaseOne;
            // Page size is fixed at 20, and the page count is at least 1. For example 45 rows give
            // ceil(2.25)=3 pages, and 0 rows give 1 page.
            oData.totalPage = (int)Math.Max(1, Math.Ceiling((count * 1.0d) / 20));
            oData.rowCount = count;

            // fmts and flds describe the columns of the rows built below.
            var dt = Util.ToDataTable(rs, null, "");
            oData.fmts = Util.GetStdListFmtMb(st, list, null);
            oData.flds = ListFldNameIdQ;

            #region 扩展属性匹配
            // Values of extended-attribute columns are gathered across all rows and resolved into
            // links with one call afterwards.
            System.Collections.Generic.List<string> listExAttrFldDispName = list.GetStdFlds().Where(f => f.BaseType == (int)CESEnum_BaseType.ExAttr).Select(t => string.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName).ToList();//算显示名称和算字段名称一样
            List<string> listLinks = new();
            #endregion 扩展属性匹配

            // Every column except _rowNum goes into the row's values in column order. Only visible
            // columns are joined with commas into the index text.
            foreach (DataRow rw in dt.Rows)
            {
                DataListToMb.DataItemOfList item = new DataListToMb.DataItemOfList();
                string indexText = "";
                foreach (DataColumn col in dt.Columns)
                {
                    if (string.Equals(col.ColumnName, "_rowNum", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    object cellVal = rw[col.ColumnName];
                    if (cellVal == null)
                    {
                        cellVal = "";
                    }

                    if (!hideFlds.Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        Pubfunc.f_appItemToList(cellVal.ToString()!, ref indexText, ",");
                    }

                    item.v.Add(cellVal);
                }
                #region 扩展属性匹配
                // Each extended-attribute display name must exist as a column, and empty values
                // are skipped.
                foreach (string fldDispName in listExAttrFldDispName)
                {
                    object cellVal = rw[fldDispName];
                    if (cellVal == null)
                    {
                        cellVal = "";
                    }
                    if (!string.IsNullOrEmpty(cellVal.ToString()))
                    {
                        listLinks.Add(cellVal.ToString()!);
                    }
                }
                #endregion 扩展属性匹配
                item.index = indexText;
                oData.items.Add(item);
            }

            if (listLinks.Count > 0)
            {
                oData.links = CacheHelper.GetLinks(st, listLinks);
            }

            // fIds runs parallel to each row's values and maps every column to the list field with
            // the same display name (case-insensitive). It is 0 when no field matches.
            oData.fIds = dt.Columns.Cast<DataColumn>().Where(col => !string.Equals(col.ColumnName, "_rowNum", StringComparison.OrdinalIgnoreCase)).Select(col => list.GetStdFlds().Where(f => string.Equals(f.DispName, col.ColumnName, StringComparison.OrdinalIgnoreCase)).Select(f => f.FldId).FirstOrDefault()).ToList();
            oData.name = list.Name;

            #region 列表布局

            // The layout is computed on the server. The title is the first visible return-text
            // field, or else the first visible non-image field. The description holds the other
            // visible non-image fields, and the icon is the first visible image field. Any slot
            // left empty is 0.
            oData.layout = new ();
            var listFlds = list.GetStdFlds();
            //铺陈方式采取新的方式，由服务器计算列表布局结果返回给MB客户端，MB客户端不再计算布局。目前先采取由列表的第一个有返回值并且不隐藏的字段为标题，
            //其他，除了图片的，为详细描述，如果没有，则字段按列表定义的顺序排
            oData.layout.TitleFld = listFlds.Where(f => f.IsReturnText && (f.Hidden == false)).Select(f => f.FldId).FirstOrDefault();
            if (oData.layout.TitleFld == 0)
            {
                oData.layout.TitleFld = listFlds.Where(f => f.BaseType != (int)CESEnum_BaseType.Image && (f.Hidden == false)).Select(f => f.FldId).FirstOrDefault();
            }
            oData.layout.DescFlds = listFlds.Where(f => f.BaseType != (int)CESEnum_BaseType.Image && f.Hidden == false && f.FldId != oData.layout.TitleFld).Select(f => f.FldId).ToArray();
            oData.layout.IconFld = listFlds.Where(f => f.BaseType == (int)CESEnum_BaseType.Image && f.Hidden == false).Select(f => f.FldId).FirstOrDefault();
            #endregion 列表布局

            return oData;
        }

        /// <summary>
        /// MB客户端弹出框搜索请求报文体
        /// </summary>
        public static CESType_DataFilterCond? ToFilterCond(System.Collections.Generic.List<MbListFilter> filters, ESStdList std)
        {
            // Converts client popup filters into list conditions. Null filters give null, filters
            // without values are skipped, and each remaining filter's main item is appended last.
            if (filters == null)
            {
                return null;
            }

            CESType_DataFilterCond cond = new();
            foreach (MbListFilter it in filters)
            {
                System.Collections.Generic.List<string> vals = it.Vals;
                if (vals.Count == 0)
                {
                    continue;
                }
                CESType_DataFilterCondItem item = new();
                // The filter's field must exist in the list, otherwise the next line throws.
                CESType_ListFld fld = std.GetStdFlds().Where(t => t.FldId == it.FldId).FirstOrDefault()!;
                item.FName = fld.RealName;
                item.BaseType = (CESEnum_BaseType)fld.BaseType;
                item.Logic = "and";
                item.DateValueType = (CesEnum_FilterDateType)it.ItemData;
                // Tree fields and single values become one equality on the first value.
                if (fld.TreeId != 0 || vals.Count == 1)
                {
                    item.op = "=";
                    item.v = vals[0];
                }
                else
                {
                    // With UseText, every value except the last becomes its own equality item with
                    // Logic "or", and the first of them opens "(". The main item holds the last
                    // value and closes ")". For [a,b,c] the items are (=a or, =b or, =c and).
                    if (it.UseText)
                    {
                        for (int t = 0; t < vals.Count - 1; t++)
                        {
                            CESType_DataFilterCondItem next = new();
                            next.Logic = "or";
                            next.FName = fld.RealName;
                            next.BaseType = (CESEnum_BaseType)fld.BaseType;
                            next.op = "=";
                            next.v = vals[t];
                            if (t == 0)
                            {
                                next.LeftBracket = "(";
                            }

                            cond.CondList.Add(next);
                        }

                        item.op = "=";
                        item.v = vals[vals.Count - 1];
                        item.RightBracket = ")";
                    }
                    else if (fld.BaseType == (int)CESEnum_BaseType.Date || fld.BaseType == (int)CESEnum_BaseType.Number)
                    {
                        if (vals.Count != 2 || (string.IsNullOrEmpty(vals[0]) && string.IsNullOrEmpty(vals[1])))
                        {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(vals[0]) && !string.IsNullOrEmpty(vals[1]))
                        {
                            item.op = "between";
                            item.v = vals[0];
                            item.v1 = vals[1];
                        }
                        else if (!string.IsNullOrEmpty(vals[0]))
                        {
                            item.op = it.ItemData != (int)CesEnum_FilterDateType.Custom ? "=" : ">=";
                            item.v = vals[0];
                        }
                        else
                        {
                            item.op = "<=";
                            item.v = vals[1];
                        }
                    }
                    else
                    {
                        // Other field types build the same bracketed chain of equalities as
                        // UseText.
                        for (int t = 0; t < vals.Count - 1; t++)
                        {
                            CESType_DataFilterCondItem next = new();
                            next.Logic = "or";
                            next.FName = fld.RealName;
                            next.BaseType = (CESEnum_BaseType)fld.BaseType;
                            next.op = "=";
                            next.v = vals[t];
                            if (t == 0)
                            {
                                next.LeftBracket = "(";
                            }

                            cond.CondList.Add(next);
                        }

                        item.Logic = "and";
                        item.op = "=";
                        item.v = vals[vals.Count - 1];
                        item.RightBracket = ")";
                    }
                }
                cond.CondList.Add(item);
            }
            return cond;
        }

        /// <summary>
        /// （ MB客户端）超级用户 列表视图弹出框
        /// </summary>
        public DataListToMb? GetPopListDataView(int listId, int pageBaseOne, string search, string treeName, bool first = false, System.Collections.Generic.List<MbListFilter>? filters = null)
        {
            // A blank book with empty case info is installed so that MakeListTree has a book key
            // and local database to read. This discards any book held before.
            m_oBaseBook = new(thisConn.m_stateForBradeTix) { thisBook = new() };
            // 根据字段取到树的值

            ESStdListRepo listRepo = new();
            listRepo.Connect(st, "", "");
            var list = listRepo.GetOne(listId);
            if (list == null)
            {
                return null;
            }
            // Unlike GetPopListData there is no form field here, so no fill mappings, filter
            // override, variable binding or expansion limit apply. The query also runs without a
            // template id and book key.
            var ListFldNameIdQ = list.GetStdFlds().Select(t => new { id = t.FldId, name = string.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName, baseType = t.BaseType });

            DataListToMb oData = new();
            if (first)
            {
                if (list.HasGrp || list.GrpType == CESEnum_ListGrpType.Tree)
                {
                    DataTreeToMb tree = new();
                    tree.mia = false;
                    tree.multiSel = false;
                    tree.leafOnly = false;
                    var nodeList = MakeListTree(list);
                    if (nodeList is not null)
                    {
                        tree.nodes.AddRange(nodeList);
                    }
                    oData.treeNodes = tree;
                }
            }
            // count receives the total row count from Execute and drives the paging values below.
            int count = 0;
            //获取列表数据
            var rs = listRepo.Execute(list, ref count, 20, pageBaseOne, ToGrpCond(treeName, list), ToFilterCond(filters!, list), Util.ToKeywordFilter(search), "", CESEnum_OrdType.None, localDbKey: Util.localDbKey(st));
            if (rs == null)
            {
                SetError(listRepo);
                return null;
            }
            // Rows, links, fIds and layout are built exactly as in GetPopListData.
            List<string> hideFlds = list.GetStdFlds().Where(t => t.Hidden).Select(t => string.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName).ToList();//算显示名称和算字段名称一样
            oData.page = pageBaseOne;
            oData.totalPage = (int)Math.Max(1, Math.Ceiling((count * 1.0d) / 20));
            oData.rowCount = count;
            oData.fillInfo = new System.Collections.ArrayList();
            var dt = Util.ToDataTable(rs, null, "");
            oData.fmts = Util.GetStdListFmtMb(st, list, null);
            oData.flds = ListFldNameIdQ;

            #region 扩展属性匹配
            System.Collections.Generic.List<string> listExAttrFldDispName = list.GetStdFlds().Where(f => f.BaseType == (int)CESEnum_BaseType.ExAttr).Select(t => string.IsNullOrEmpty(t.DispName) ? t.FldName : t.DispName).ToList();//算显示名称和算字段名称一样
            List<string> listLinks = new();
            #endregion 扩展属性匹配

            foreach (DataRow rw in dt.Rows)
            {
                DataListToMb.DataItemOfList item = new();
                string indexText = "";
                foreach (DataColumn col in dt.Columns)
                {
                    if (string.Equals(col.ColumnName, "_rowNum", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    object cellVal = rw[col.ColumnName];
                    if (cellVal == null)
                    {
                        cellVal = "";
                    }

                    if (!hideFlds.Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        Pubfunc.f_appItemToList(cellVal.ToString()!, ref indexText, ",");
                    }

                    item.v.Add(cellVal);
                }
                #region 扩展属性匹配
                foreach (string fldDispName in listExAttrFldDispName)
                {
                    object cellVal = rw[fldDispName];
                    if (cellVal == null)
                    {
                        cellVal = "";
                    }
                    if (!string.IsNullOrEmpty(cellVal.ToString()))
                    {
                        listLinks.Add(cellVal.ToString()!);
                    }
                }
                #endregion 扩展属性匹配

                item.index = indexText;
                oData.items.Add(item);
            }

            if (listLinks.Count > 0)
            {
                oData.links = CacheHelper.GetLinks(st, listLinks);
            }

            oData.fIds = dt.Columns.Cast<DataColumn>().Where(col => !string.Equals(col.ColumnName, "_rowNum", StringComparison.OrdinalIgnoreCase)).Select(col => list.GetStdFlds().Where(f => string.Equals(f.DispName, col.ColumnName, StringComparison.OrdinalIgnoreCase)).Select(f => f.FldId).FirstOrDefault()).ToList();
            oData.name = list.Name;

            #region 列表布局
            oData.layout = new();
            var listFlds = list.GetStdFlds();
            //铺陈方式采取新的方式，由服务器计算列表布局结果返回给MB客户端，MB客户端不再计算布局。目前先采取由列表的第一个有返回值并且不隐藏的字段为标题，
            //其他，除了图片的，为详细描述，如果没有，则字段按列表定义的顺序排
            oData.layout.TitleFld = listFlds.Where(f => f.IsReturnText && (f.Hidden == false)).Select(f => f.FldId).FirstOrDefault();
            if (oData.layout.TitleFld == 0)
            {
                oData.layout.TitleFld = listFlds.Where(f => f.BaseType != (int)CESEnum_BaseType.Image && (f.Hidden == false)).Select(f => f.FldId).FirstOrDefault();
            }
            oData.layout.DescFlds = listFlds.Where(f => f.BaseType != (int)CESEnum_BaseType.Image && f.Hidden == false && f.FldId != oData.layout.TitleFld).Select(f => f.FldId).ToArray();
            oData.layout.IconFld = listFlds.Where(f => f.BaseType == (int)CESEnum_BaseType.Image && f.Hidden == false).Select(f => f.FldId).FirstOrDefault();
            #endregion 列表布局

            return oData;
        }

        /// <summary>
        /// Describes a query as tables: the main data table is marked IsMain and sub-tables follow
        /// in order. Field names use the alias when it is set.
        /// </summary>
        public static List<TblDef> ToTblDef(cESQry qry)
        {
            List<TblDef> tabs = new() { new TblDef()
            {
                Name = qry.Ds.DtName, Id = qry.Ds.DtId, IsMain = true
               , Flds = new(qry.Flds.Select(f => new FldDef() { Name = string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, Id = f.FldId, Type = (int)f.BaseType }))
            } };
            if (qry.SubTabs.Count > 0)
            {
                tabs.AddRange(qry.SubTabs.Select(t => new TblDef()
                {
                    Name = t.DtName, Id = t.DtId
                   , Flds = new(t.Flds.Select(f => new FldDef() { Name = string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, Id = f.FldId, Type = (int)f.BaseType }))
                }));
            }
            return tabs;
        }

        /// <summary>
        /// One definition per template table, including style, standard type and id, and the
        /// primary-key flag used when filters are built.
        /// </summary>
        public static List<TblDef> ToTblDef(ESRtTables tabs)
        {
            List<TblDef> reps = new();
            reps.AddRange(tabs.Select(t => new TblDef()
            {
                Name = t.Name, Id = t.Id, Style = t.Style
               , Flds = new(t.Fields.Select(f => new FldDef() { Id = f.Id, Name = string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, Type = (int)f.BaseType, StdType = (int)f.StdType, StdId = f.StdId, IsPk = f.IsPk }))
            }));
            return reps;
        }

        /// <summary>
        /// Null filters leave xml unchanged. Otherwise the query's tables provide the field lookup
        /// for the XML builder.
        /// </summary>
        public static void ToFilterCond(cESQry qry, System.Collections.Generic.List<MbListFilter> filters, ref string? xml)
        {
            if (filters is null)
            {
                return;
            }
            List<TblDef> tabs = ToTblDef(qry);
            ToFilterCond(tabs, filters, ref xml);
        }

        /// <summary>
        /// Same as the query overload, with the template tables providing the lookup.
        /// </summary>
        public static void ToFilterCond(ESRtTables rtTables, System.Collections.Generic.List<MbListFilter> filters, ref string? xml)
        {
            if (filters is null)
            {
                return;
            }
            List<TblDef> tabs = ToTblDef(rtTables);
            ToFilterCond(tabs, filters, ref xml);
        }

        /// <summary>
        /// Appends filter conditions to a "filter" XML document. The existing conditions are first
        /// grouped in brackets, and then the new group is wrapped in brackets.
        /// </summary>
        private static void ToFilterCond(List<TblDef> tabs, System.Collections.Generic.List<MbListFilter> filters, ref string? xml)
        {
            if (filters is null)
            {
                return;
            }
            var doc = new XmlDocument();
            XmlElement root;
            if (!string.IsNullOrEmpty(xml))
            {
                // Existing XML must contain at least one filter/cond node. The first node gets "("
                // prepended to its leftBracket, and the last gets ")" appended to its
                // rightBracket.
                doc.LoadXml(xml);
                var nodes = doc.SelectNodes("filter/cond")!;
                Util.SetAttribute(nodes[0], "leftBracket", "(" + Util.GetAttribute(nodes[0], "leftBracket"));
                Util.SetAttribute(nodes[nodes.Count - 1], "rightBracket", Util.GetAttribute(nodes[nodes.Count - 1], "rightBracket") + ")");
                root = doc.DocumentElement!;
            }
            else
            {
                root = doc.CreateElement("filter");
            }
            List<XmlElement> conds = new();
            foreach (MbListFilter it in filters)
            {
                System.Collections.Generic.List<string> vals = it.Vals;
                if (vals.Count == 0)
                {
                    continue;
                }

                // The first table containing the filter's field supplies the table and field
                // attributes. An unknown field id throws.
                var t = tabs.Find(t => t.Flds.Where(f => f.Id == it.FldId).Count() > 0)!;
                var fld = t.Flds.Where(f => f.Id == it.FldId).FirstOrDefault()!;
                XmlElement cond = doc.CreateElement("cond");
                Util.SetAttribute(cond, "rttId", t.Id);
                cond.SetAttribute("rtTName", t.Name);
                Util.SetAttribute(cond, "rtfId", fld.Id);
                cond.SetAttribute("rtfName", fld.Name);
                cond.SetAttribute("type", "0");
                Util.SetAttribute(cond, "itemData", it.ItemData);
                Util.SetAttribute(cond, "dataType", fld.Type);
                cond.SetAttribute("logic", "and");
                // Standard type 4 and single values become one "=" condition on the first value,
                // with an empty v2.
                if (fld.StdType == 4 || vals.Count == 1)
                {
                    cond.SetAttribute("op1", "=");
                    cond.SetAttribute("v1", vals[0]);
                    cond.SetAttribute("v2", "");
                }

                else
                {
                    // UseText builds the same or-chain as the list version. The extra nodes carry
                    // itemData "0", and the main node holds the last value with ")".
                    if (it.UseText)
                    {
                        for (int i = 0; i < vals.Count - 1; i++)
                        {
                            XmlElement next = doc.CreateElement("cond");
                            Util.SetAttribute(next, "rttId", t.Id);
                            next.SetAttribute("rtTName", t.Name);
                            Util.SetAttribute(next, "rtfId", fld.Id);
                            next.SetAttribute("rtfName", fld.Name);
                            next.SetAttribute("type", "0");
                            next.SetAttribute("itemData", "0");
                            Util.SetAttribute(next, "dataType", fld.Type);
                            next.SetAttribute("logic", "or");
                            next.SetAttribute("op1", "=");
                            next.SetAttribute("v1", vals[i]);
                            next.SetAttribute("v2", "");
                            if (i == 0)
                            {
                                next.SetAttribute("leftBracket", "(");
                            }
                            conds.Add(next);
                        }

                        cond.SetAttribute("logic", "and");
                        cond.SetAttribute("op1", "=");
                        cond.SetAttribute("v1", vals[vals.Count - 1]);
                        cond.SetAttribute("v2", "");
                        cond.SetAttribute("rightBracket", ")");
                    }
                    else if (fld.Type == (int)CESEnum_BaseType.Date || fld.Type == (int)CESEnum_BaseType.Number)
                    {
                        if (vals.Count != 2 || (string.IsNullOrEmpty(vals[0]) && string.IsNullOrEmpty(vals[1])))
                        {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(vals[0]) && !string.IsNullOrEmpty(vals[1]))
                        {
                            cond.SetAttribute("op1", "between");
                            cond.SetAttribute("v1", vals[0]);
                            cond.SetAttribute("v2", vals[1]);
                        }
                        else if (!string.IsNullOrEmpty(vals[0]))
                        {
                            cond.SetAttribute("op1", it.ItemData != (int)CesEnum_FilterDateType.Custom ? "=" : ">=");
                            cond.SetAttribute("v1", vals[0]);
                            cond.SetAttribute("v2", "");
                        }
                        else
                        {
                            cond.SetAttribute("op1", "<=");
                            cond.SetAttribute("v1", vals[1]);
                            cond.SetAttribute("v2", "");
                        }
                    }
                    else
                    {
                        for (int k = 0; k < vals.Count - 1; k++)
                        {
                            XmlElement next = doc.CreateElement("cond");
                            Util.SetAttribute(next, "rttId", t.Id);
                            next.SetAttribute("rtTName", t.Name);
                            Util.SetAttribute(next, "rtfId", fld.Id);
                            next.SetAttribute("rtfName", fld.Name);
                            next.SetAttribute("type", "0");
                            next.SetAttribute("itemData", "0");
                            Util.SetAttribute(next, "dataType", fld.Type);
                            next.SetAttribute("logic", "or");
                            next.SetAttribute("op1", "=");
                            next.SetAttribute("v1", vals[k]);
                            next.SetAttribute("v2", "");
                            if (k == 0)
                            {
                                next.SetAttribute("leftBracket", "(");
                            }
                            conds.Add(next);
                        }

                        cond.SetAttribute("logic", "and");
                        cond.SetAttribute("op1", "=");
                        cond.SetAttribute("v1", vals[vals.Count - 1]);
                        cond.SetAttribute("v2", "");
                        cond.SetAttribute("rightBracket", ")");
                    }
                }
                conds.Add(cond);
            }
            // The whole new group is bracketed once more. Values [a,b] on a text field give
            // leftBracket "((" on the a node and rightBracket "))" on the b node.
            if (conds.Count > 0)
            {
                conds[0].SetAttribute("leftBracket", "(" + conds[0].GetAttribute("leftBracket"));
                conds[conds.Count - 1].SetAttribute("rightBracket", conds[conds.Count - 1].GetAttribute("rightBracket") + ")");
            }

            foreach (var cond in conds)
            {
                root.AppendChild(cond);
            }

            // xml receives the root's markup. With no input XML and no conditions this is an empty
            // filter element.
            xml = root.OuterXml;
        }

        /// <summary>
        ///用户签字
        /// </summary>
        /// <param name="UserId">用户Id</param>
        public DataUserSignToMb? GetUserSigns(int UserId = 0)
        {
            // Lists the signatures of a user, by default the logged-in one. Each URL is the
            // session work virtual directory plus "/" and the signature file name.
            m_err.Reset();
            if (UserId == 0)
            {
                UserId = st.loginInfo.userId;
            }

            DataUserSignToMb token_data = new();
            token_data.UserId = UserId.ToString();

            ESSignatureRepo ussRepo = new();
            ussRepo.Connect(st, "", "");
            var uss = ussRepo.GetUserSign(UserId);

            foreach (var us in uss)
            {
                Hashtable ht = new();
                ht.Add("SignId", us.SignId);
                ht.Add("SignDesc", us.SignDesc);
                ht.Add("SignName", us.SignatureName);
                ht.Add("SignUrl", Util.SesWorkVirtualDir(st) + "/" + us.SignatureName);
                token_data.SignsInfo.Add(ht);
            }
            return token_data;
        }

        /// <summary>
        /// 获取表格中签章字段的签章定义
        /// </summary>
        /// <param name="webBook"></param>
        /// <param name="rtfId">字段ID</param>
        /// <param name="rttId">数据表ID</param>
        /// <returns></returns>
        public ESRtFldSign GetFldSign(EsWeb.Utility.ESWebCore.WebBookRepo webBook, int rtfId, int rttId)
        {
            m_oBaseBook = webBook;
            // Returns the signature definition of the field's first standard entry. It throws when
            // the table, the field or the entry is missing.
            return m_oBaseBook.EsTables.Item(EsWeb.Utility.ESWebCore.XlTable.MakeLocalName(rttId)).Fields.Item(EsWeb.Utility.ESWebCore.XlField.MakeLocalName(rtfId)).FldStdList[0].FldSign;
        }

        public bool SetSignContent(EsWeb.Utility.ESWebCore.WebBookRepo webBook, int rtfId, int rttId, int signId)
        {
            m_oBaseBook = webBook;
            // Delegates to the book with the field and signature ids.
            return m_oBaseBook.SetSignContent(rtfId, signId);
        }

        /// <summary>
        /// 获取动态清单对应数据
        /// </summary>
        /// <param name="webBook">表格webbok</param>
        /// <param name="fid">字段id</param>
        /// <param name="Sh">sheet索引</param>
        /// <param name="R">行</param>
        /// <param name="C">列</param>
        /// <returns></returns>
        public DataDynamicListToMb GetDynamicInfo(EsWeb.Utility.ESWebCore.WebBookRepo webBook, int fid, int Sh, int R, int C)
        {
            // Resolves a field's dynamic list. The rule variables are bound at the cell, and the
            // field's condition spec is run. The first value of the result is taken as the
            // standard id to switch the field to.
            XlField fld = webBook.xlTables.GetFld(fid)!;//获取字段
            XlTable thisTab = fld.Parent!;//获取字段所在模板
            cRuleAgent ruleAgent = new();
            ruleAgent.Connect(st, "", Util.localDbKey(st));
            var bkInf = webBook.thisBook;
            ruleAgent.InitForApp(bkInf.RtId, st.loginInfo.userId, bkInf.RcId, bkInf.kk, bkInf.wftName);

            string condSpec = fld.opCondSpec;//字段中动态清单的脚本规则

            Rules fp = new(webBook, st);//用于多列多角
            string sRepVar = ruleAgent.getRepVar(condSpec);
            // Every table style except Single binds the variables for all records.
            bool bAll = !(thisTab.Style == CESEnum_TabStyle.Single);
            XlRng xlRng = new();
            xlRng.SetRng(R, C, R, C, Sh);
            fp.Rule_GetRepVar(sRepVar, thisTab.TabId, bAll, xlRng, true);

            IESRecordset rs = ruleAgent.ApplySimple(condSpec!, 0, 1);
            // An empty result gives 0. The field is then left as it is, and 0 is returned for
            // style and mia.
            int xlTabId = rs.rowCount != 0 ? Conversions.ToInteger(rs.get_fields(0, 0)) : 0;//读取动态清单的值
            int style = 0, mia = 0;
            bool multiSelList = false;
            if (xlTabId != 0)
            {
                // The matching standard entry is copied onto the field. Style, mia and
                // multi-select are taken only when that left the field with a standard name.
                SetFldStdInfoOnDynamic(fld, xlTabId.ToString(), CESEnum_StdType.None);
                if (fld.stdName != "")
                {
                    mia = fld.StdMia;
                    style = (int)webBook.stdType2TdStyleNew(fld);
                    multiSelList = fld.multiSelList;
                }
            }
            // sn is the field's StdId after any switch, which is the old id when nothing matched.
            return new DataDynamicListToMb()
            {
                sn = fld.StdId.ToString()
               , style = style.ToString()
               , mia = mia.ToString()
               , bMultiSel = multiSelList
            };
        }

        /// <summary>
        /// Switches a field to one of its own standard entries. With type None the match is by id
        /// text, otherwise by name and type. The first match is copied, and with no match the field
        /// is unchanged.
        /// </summary>
        private void SetFldStdInfoOnDynamic(XlField f, string stdNameOrId, CESEnum_StdType stdType)
        {
            ESRtFldStd? oldFldStd = null;
            if (stdType == CESEnum_StdType.None)
            {
                foreach (ESRtFldStd oFldStd in f.m_oFldStdList!)
                {
                    if (oFldStd.StdId.ToString() == stdNameOrId)
                    {
                        oldFldStd = oFldStd;
                        break;
                    }
                }
            }
            else
            {
                foreach (ESRtFldStd oFldStd in f.m_oFldStdList!)
                {
                    if (oFldStd.StdName == stdNameOrId && oFldStd.StdType == stdType)
                    {
                        oldFldStd = oFldStd;
                        break;
                    }
                }
            }
            if (oldFldStd != null)
            {
                f.StdType = oldFldStd.StdType;
                f.StdId = oldFldStd.StdId;
                f.stdName = oldFldStd.StdName;
                f.StdFilter = oldFldStd.StdFilter;
                f.StdFilterSpec = oldFldStd.StdFilterSpec;
                f.StdMia = oldFldStd.StdMia ? 1 : 0;
                f.TreeSeparateFill = oldFldStd.TreeSeparateFill;
                f.multiSelList = oldFldStd.MultiSel;
                f.ListFill = oldFldStd.ListFill;
            }
        }

        /// <summary>
        /// Saves without the workflow check. The sheet is written into the local database first,
        /// then CaseSave runs with its first flag set. On failure the error list from CaseSave
        /// becomes the message.
        /// </summary>
        public bool SaveTempWi(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string locationInfos)
        {
            m_oBaseBook = webBook;
            string sRcId = "", sUpdId = "", sErrFldIds = "";
            if (!webBook.moBaseBook.xl_2_localDb(null))
            {
                m_err.SetError(-1, webBook.moBaseBook.ErrDescription, "", CESEnum_ErrType.Prompt);
                return false;
            }
            if (!webBook.CaseSave(true, "", ref sRcId, ref sUpdId, 0, ref sErrFldIds, 0, locationInfos))
            {
                m_err.SetError(sErrFldIds, CESEnum_ErrType.Prompt);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the message for failed required-field checks. The loop runs backwards so that
        /// RemoveAt keeps unvisited indexes valid. Entries whose table or field is not in tablelst
        /// are removed from the caller's list, and SaveCase relies on that.
        /// </summary>
        private string MakeErrMsg(System.Collections.ArrayList arrErrSpec, List<ESMbTable20> tablelst)
        {
            if (arrErrSpec == null)
            {
                return "error";
            }

            string sOut = "";
            System.Collections.Generic.List<string> lstPrompt = new();
            string sPrompt;
            for (int i = arrErrSpec.Count - 1; i >= 0; --i)
            {
                System.Collections.Generic.Dictionary<string, object> hCell = (System.Collections.Generic.Dictionary<string, object>)arrErrSpec[i]!;
                ESMbTable20? t = tablelst.Find(x => x.RttId == int.Parse(hCell["tId"].ToString()!));
                if (t is null)
                {
                    arrErrSpec.RemoveAt(i);
                    continue;
                }
                // A table that needs at least one row adds a "fill at least one row" line for that
                // table.
                if (hCell.ContainsKey("trequired"))
                {
                    sPrompt = string.Format(Util.GetString(Rm, "R83159", "{0} 至少需要填一行"), t.Title);
                    sOut += sPrompt + "\n";
                    continue;
                }
                ESMbField20? f = t.Fields.Find(x => x.RtfId == int.Parse(hCell["fId"].ToString()!));
                if (f is null)
                {
                    arrErrSpec.RemoveAt(i);
                    continue;
                }
                // A custom prompt is added once. A prompt already contained in the text is
                // skipped.
                if (hCell.ContainsKey("pp"))
                {
                    sPrompt = hCell["pp"].ToString()!;
                    if (sOut.IndexOf(sPrompt) < 0)
                    {
                        sOut += (sPrompt + "\n");
                    }

                    continue;
                }
                // Plain required fields contribute their title, or their name when the title is
                // empty.
                lstPrompt.Add(string.IsNullOrEmpty(f.Title) ? f.Name : f.Title);
            }

            // Any collected field names replace the whole text with "请输入 " plus the names. Because
            // of the backward loop, errSpec [A,B] yields "请输入 B,A".
            if (lstPrompt.Count > 0)
            {
                sOut = Util.GetString(Rm, "R83160", "请输入 ") + string.Join(",", lstPrompt);
            }

            return sOut;
        }

        /// <summary>
        /// 保存工作项
        /// </summary>
        /// <param name="webBook">WebPool</param>
        /// <param name="selectedTaskUsers">已经分配好的用户名信息</param>
        /// <param name="location">成功后要跳转的页面位置</param>
        /// <param name="saveTempWi">是否保存为临时工作项</param>
        /// <returns></returns>
        public DataSaveCaseToMb? SaveCase(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string selectedTaskUsers = "", string location = "", bool saveTempWi = false, ISession? stateBase = null)
        {
            // Runs in a fixed order: formulas on auto ids, before-save rules, sheet to local
            // database, required-field check, next-step user selection, signatures, CaseSave,
            // result messages, check-in. Each stage can stop with null or with a result that
            // carries errDesc.
            m_oBaseBook = webBook;
            string sRcId = "", sUpdId = "", sErrFldIds = "";

            DataSaveCaseToMb dataSaveCaseToMb = new();
            // Recalculated cells go into the result's dataCal so the client sees them even when
            // saving stops later.
            m_oBaseBook.CalFormulasOnAutoIdsBeforeSave(dataSaveCaseToMb.dataCal.resArrV);
            if (!ApplyRuleBeforeCaseSave(ref dataSaveCaseToMb.dataCal.ops, dataSaveCaseToMb.dataCal.tables, ref dataSaveCaseToMb.dataCal.resArrV))
            {
                return null;
            }

            if (!m_oBaseBook.moBaseBook.xl_2_localDb(null))
            {
                SetError(m_oBaseBook.moBaseBook);
                return null;
            }

            bool bValid = false;
            int iErrFldId = 0;
            // ValidNotNull reports the failing cells through errSpec.
            if (!m_oBaseBook.ValidNotNull(ref bValid, ref iErrFldId, ref dataSaveCaseToMb.errSpec))
            {
                SetError(m_oBaseBook);
                return null;
            }

            // A failed check returns only when errors remain after MakeErrMsg pruned those outside
            // the template tables. Otherwise saving continues.
            if (!bValid)
            {
                dataSaveCaseToMb.errDesc = MakeErrMsg(dataSaveCaseToMb.errSpec, m_oMbTables20.MbTables);
                if (dataSaveCaseToMb.errSpec.Count > 0)
                {
                    return dataSaveCaseToMb;
                }
            }

            CaseBookInfo bookProp = m_oBaseBook.thisBook;
            // 在保存之前先检查下一步骤，并将可选择的用户信息返回传递到页面
            string strTasks = "";
            cESM cesm = new();
            cesm.Connect(st, "", Util.localDbKey(st));
            // Only books in a workflow step ask for the next steps. strTasks receives their XML.
            if (bookProp.wftId > 0)
            {
                //取得下一个步骤信息
                cesm.CheckNextWfts(bookProp.kk, bookProp.RtId, bookProp.RcId, bookProp.piId, bookProp.wftId, ref strTasks);
            }

            // Sending a work item with branches and no chosen users stops before saving. For each
            // Task node the allowed users are gathered and stored in session "usersinfo" for
            // GetUserList. GetAttribute returns "" for a missing attribute, so a missing ExceptCom
            // or AllUser counts as true.
            if (bookProp.WiId != "" && selectedTaskUsers == "" && strTasks != "")
            {//若发送，并且没有传入分配的用户信息，那么需要检查 下一步骤是否需要选择用户 strTasks不为空，则有分枝
                XmlDocument d = new();
                d.LoadXml(strTasks);
                XmlElement r = d.DocumentElement!;
                System.Collections.Generic.List<string> taskInfo = new();
                System.Collections.Generic.List<ESUsers> us = new();
                XmlNodeList tasks = r.SelectNodes("Task")!;
                foreach (XmlElement node in tasks)
                {
                    string taskId = node.GetAttribute("Id");
                    string wftName = node.GetAttribute("Name");
                    bool exceptCom = node.GetAttribute("ExceptCom") != "0";
                    string sAssignedUserNames = node.GetAttribute("AssignedUsers");
                    bool bAllUser = node.GetAttribute("AllUser") != "0";

                    ESUsers users = new();
                    if (bAllUser || sAssignedUserNames != "")
                    {
                        users = EsWeb.Utility.ESWebCore.WebCore.GetUsers(st, "", 0, -1, "", false, sAssignedUserNames!, true, 0);//对二分支的全部用户进行ACL检查
                    }

                    // With all users allowed and none assigned, the current user is removed by
                    // name.
                    if (exceptCom)
                    {//除去自己
                        if (bAllUser && sAssignedUserNames == "")
                        {
                            users.Remove(thisConn.m_stateForBradeTix.loginInfo.userName);
                        }
                    }
                    us.Add(users);
                    taskInfo.Add(taskId + "@" + wftName);
                }
                //为了处理二分支，先保存用户，下个界面再处理
                Session.Set("usersinfo", us);
                // Tasks are sent as "id@name" joined by "#". The save happens later, after the
                // client chooses users.
                dataSaveCaseToMb.tasksInfo = string.Join("#", taskInfo);
                if (taskInfo.Count > 0)
                {
                    return dataSaveCaseToMb;
                }
            }

            // Signatures whose bound fields changed stop the save with a prompt to sign again.
            if (!m_oBaseBook.SaveSign())
            {
                dataSaveCaseToMb.errDesc = "签章绑定字段发生修改，请重新签章";
                return dataSaveCaseToMb;
            }

            bool bIsNew = bookProp.IsNew;
            // The third argument is fixed at 1. On failure the error list from CaseSave is
            // preferred over the book's own error.
            if (!webBook.CaseSave(saveTempWi, selectedTaskUsers, ref sRcId, ref sUpdId, 1, ref sErrFldIds, 0, location))//控制器中禁止了保存时同时填充其他报表，故此处要传0
            {
                if (!string.IsNullOrEmpty(sErrFldIds))
                {
                    m_err.SetError(sErrFldIds, CESEnum_ErrType.Prompt);
                }
                else
                {
                    SetError(webBook);
                }

                dataSaveCaseToMb.errDesc = m_err.ErrDescription;
                return dataSaveCaseToMb;
            }

            // sUpdId from CaseSave is used as the success prompt, and the record id is returned as
            // updId.
            case_saveLast(bookProp, dataSaveCaseToMb, sUpdId);
            dataSaveCaseToMb.updId = sRcId;

            Session.Remove("usersinfo");
            // && binds tighter than ||, so the book is checked in after close-on-save, after
            // silent next prompts, or in any workflow step. It is removed from the session unless
            // a new record keeps its fields for the next one (PromptNext with fields that must not
            // be cleared), or printing is prompted.
            if (bookProp.CloseAfterSave || (bookProp.PromptNext && bookProp.PromptNextSilent || bookProp.wftId != 0))
            {
                //只有 !(保存是新建并且启用了清空字段提示窗)  ,清空字段的confirm框时不能清空
                CheckInAtLeave(st, bookProp, stateBase, (!bIsNew || !bookProp.PromptNext || !m_oBaseBook.Tabs.HasNoClearFlds) && !bookProp.PromptPrint);
            }

            return dataSaveCaseToMb;
        }

        /// <summary>
        /// Chooses the success message or the "fill the next one?" prompt. It always returns true.
        /// </summary>
        private bool case_saveLast(CaseBookInfo bookProp, DataSaveCaseToMb dataSaveCaseToMb, string savePrompt = "")
        {
            string s = savePrompt != "" ? savePrompt : Util.GetString(Rm, "R83161", "保存成功！");
            // For a new record with the next prompt enabled, the key and template are kept in the
            // session so the next record can start from them.
            if (bookProp.IsNew && bookProp.PromptNext)//只有新建才启用清空 功能
            {
                Session.Set("lastKK", bookProp.kk);
                Session.Set("lastRepref", bookProp.RtId);
            }

            if (bookProp.bLogoutAfterCommit)//提交后退出
            {
                // The popNext attribute on the template root decides between a plain success
                // message and the next prompt. The default is 0.
                int iPopNext = Util.GetAttributeInt(m_oBaseBook.moTpRoot!, "popNext", 0);//empty report,if user have auth or not
                // After a logout-on-commit save of an existing record, no message is set.
                if (bookProp.IsNew)
                {
                    if (iPopNext == 0)
                    {
                        dataSaveCaseToMb.okDesc = s;
                    }
                    else if (iPopNext != 0)
                    {
                        dataSaveCaseToMb.promptMsg = s + Util.GetString(Rm, "R81767", "保存成功。是否填写下一张？");
                    }
                }
            }
            else if (bookProp.IsNew && bookProp.PromptNext)
            {
                dataSaveCaseToMb.promptMsg = s + Util.GetString(Rm, "R81767", "保存成功。是否填写下一张？");
                dataSaveCaseToMb.promptNextSilent = bookProp.PromptNextSilent;
            }
            else
            {
                // Saves configured to be silent send an empty success text.
                if (bookProp.NoPromptAfterSave)
                {
                    s = "";
                }

                dataSaveCaseToMb.okDesc = s;
            }
            return true;
        }

        /// <summary>
        /// 弹出用户对话框时取得相关的用户列表
        /// </summary>
        /// <param name="type">弹出对话框的类型，根部门取用户为dept,通过角色取用户为role</param>
        /// <param name="cls">获取用户集合的范围，比如分枝中是按什么部门查询，则传入部门Id,如果是们按角色查询，则传入角色Id</param>
        public DataUsersInfoToMb? GetUserList(string type, string cls, int position)
        {
            // Builds the user and group lists for one branch of the users stored by SaveCase.
            // position is 1-based into that list, and a missing session entry or a bad index
            // throws. type must be exactly "Dept" to select departments.
            DataUsersInfoToMb data = new();
            bool dept = true;
            if (type != "Dept")
            {
                dept = false;
            }

            //4:user 3:dept 1:class 2:allClass 0：allUser
            string sUsers = "";
            string sClasss = "";
            ESUsers users = (Session.Get<System.Collections.Generic.List<ESUsers>>("usersinfo"))![position - 1];
            // Without cls both lists are built. Items are "id,name" (departments
            // "id,name,superId") joined with "&".
            if (cls == "")
            {
                sClasss = "";
                if (dept)
                {
                    ESDeptRepo depeRepo = new();
                    depeRepo.Connect(st, "", "");
                    foreach (ESUser depa in users)
                    {
                        var depts = depeRepo.GetOne(depa.DeptId, false);
                        // Each user's department path is split on '.', and every ancestor
                        // department is fetched by id and listed.
                        string[] dep = depts.Path.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int j = 0; j < dep.Length; j++)
                        {
                            string element = dep[j];

                            //将 部门名称 中含有& 和 ,的特殊字符替换掉于是在javascipt 执行userListObject.setCls(val, showval); 时不会出错
                            ESDept deptNode = depeRepo.GetOne(Convert.ToInt32(element), false);
                            // '&' and ',' in department names are replaced with '_' because both
                            // characters separate the list items.
                            if (deptNode.Name.Contains("&") || deptNode.Name.Contains(","))
                            {
                                deptNode.Name = deptNode.Name.Replace("&", "_").Replace(",", "_");
                            }

                            Pubfunc.f_appItemToList(deptNode.Id + "," + deptNode.Name + "," + deptNode.SuperId, ref sClasss, "&");
                        }

                        Pubfunc.f_appItemToList(depa.Id + "," + depa.Name, ref sUsers, "&");
                    }
                }
                else
                {
                    new ESUserRoles();
                    ESUserRoleRepo userRole = new();
                    userRole.Connect(st, "", "");
                    foreach (ESUser authuser in users)
                    {
                        foreach (ESUserRole role in userRole.GetList(authuser.Id, true, false))
                        {
                            // Roles with id 1 and the role named "Creator" are not offered.
                            if (role.RoleId != 1 && !(role.RoleName == "Creator"))
                                Pubfunc.f_appItemToList(role.RoleId + "," + role.RoleName, ref sClasss, "&");
                        }
                        Pubfunc.f_appItemToList(authuser.Id + "," + authuser.Name, ref sUsers, "&");
                    }
                }
                data.sClassInfos = sClasss;
                data.sUserInfos = sUsers;
            }
            else
            {
                if (dept)
                {
                    foreach (ESUser user in users)
                    {
                        // cls is a comma list of department ids, wrapped in commas for whole-id
                        // matching. "3,7" becomes ",3,7,", which contains ",7," for department 7
                        // but not for 17.
                        if (("," + cls + ",").Contains("," + user.DeptId + ","))
                        {
                            Pubfunc.f_appItemToList(user.Id + "," + user.Name, ref sUsers, "&");
                        }
                    }
                }
                else
                {
                    new ESRoles();
                    ESRoleRepo roleRepo = new();
                    roleRepo.Connect(st, "", "");
                    ESRoles? roles = null;
                    // The roles named by cls are loaded. A user is listed for each role whose name
                    // appears in the user's comma-separated RoleNames.
                    roles = roleRepo.GetList(cls);

                    foreach (ESRole role in roles)
                    {
                        foreach (ESUser authuser in users)
                        {
                            if (("," + authuser.RoleNames + ",").Contains("," + role.Name + ","))
                            {
                                Pubfunc.f_appItemToList(authuser.Id + "," + authuser.Name, ref sUsers, "&");
                            }
                        }
                    }
                }
                data.sUserInfos = sUsers;
                data.sClassInfos = "";
            }
            return data;
        }

        /// <summary>
        /// 在保存之前先检查是否需要执行保存前规则。
        /// </summary>
        private bool ApplyRuleBeforeCaseSave(ref System.Collections.Generic.Dictionary<string, System.Collections.ArrayList> ops, System.Collections.ArrayList dataTabels, ref System.Collections.ArrayList resArrV)
        {
            // Runs auto-identify and before-save rules for this template, step and operation (add
            // for new records, update otherwise). Without such rules it returns true and changes
            // nothing.
            bool bIsNew = false, bHasRecChg = false;
            //获取自动识别类型的保存前表格规则
            cRuleBaseRepo ruleBaseRepo = new();
            ruleBaseRepo.Connect(thisConn.m_stateForBradeTix);
            CESType_FilterRule filter = new CESType_FilterRule()
            {
                rtIds = m_oBaseBook.thisBook.RtId
               , RuleType = ((int)Enum_RuleType.AutoIdent).ToString() + "," + ((int)Enum_RuleType.SaveBefore).ToString()
               , wftId = m_oBaseBook.thisBook.wftId
               , Op = (m_oBaseBook.thisBook.IsNew ? ((int)Enum_RuleOp.ReportAdd) : ((int)Enum_RuleOp.ReportUpdate)).ToString()
            };

            // A null rule set copies the repository error and stops the save.
            cRules rules = ruleBaseRepo.GetAll(filter);
            if (rules is null)
            {
                m_err.SetError(ruleBaseRepo.ErrNumber, ruleBaseRepo.ErrDescription, "", CESEnum_ErrType.Prompt);
                return false;
            }
            var ruleIdArr = rules.Select(r => r.RuleId).ToList();
            //获取自动识别类型的保存前表格规则结束
            if (ruleIdArr.Count == 0)
            {
                return true;
            }

            string sErrMsg = string.Empty, sExtraInfo = string.Empty;
            // Auto ids are applied before the rules run, so the rules see them.
            m_oBaseBook.ApplyRulesOnAutoIdsBeforeSave();
            Rules fp = new(m_oBaseBook, thisConn.m_stateForBradeTix);
            fp.Rule_Apply("manualApply", ruleIdArr, null, ref bHasRecChg, ref bIsNew, ref sExtraInfo, ref sErrMsg, false, -1, -1, -1, -1, -1, true);

            // Record-level changes made by the rules reload the ops from the local database.
            if (bHasRecChg)
            {
                ops = EsWeb.Utility.ESWebCore.localDB.GetOpsHash(m_oBaseBook.localDba!, m_oBaseBook.thisBook.kk);
            }

            // When Rule_Apply sets the flag in this position (named bChangeString in RequestCal),
            // full tables are rebuilt. Otherwise the whole cell array is sent as resArrV.
            if (bIsNew)
            {
                //建维护的话 必须 使用 Makedatatables方法 添加表结构信息
                MakeDataTables(dataTabels, m_oMbTables20, m_oBaseBook.xlTables, m_oBaseBook.m_oXlBookData.cells, m_oBaseBook.moFormat);
            }
            else
            {
                resArrV = new(m_oBaseBook.m_oXlBookData.cells.ToArray());
            }

            return true;
        }
        #endregion

        #region 插行删行

        /// <summary>
        /// 请求增加行-插入行
        /// </summary>
        /// <param name="tId"></param>
        /// <param name="crossTabInput">交叉表分区，-1无意义，1是行，2是列</param>
        /// <param name="num">是个数</param>
        /// <returns></returns>
        public DataAddRowToMb? AddRow(EsWeb.Utility.ESWebCore.WebBookRepo webBook, int tId, int crossTabInput, int num = 1)
        {
            // Adds num rows or columns at the end of a table and returns the new part. The table
            // is the "t" node with attribute i equal to tId, and an unknown id stops with an
            // error.
            m_oBaseBook = webBook;
            System.Xml.XmlElement? tElement = (System.Xml.XmlElement?)webBook.moTsNode.SelectSingleNode("t[@i=" + tId.ToString() + "]");
            if (tElement is null)
            {
                m_err.SetError(-1, "数据表不存在，无法插行。");
                return null;
            }

            //要插行或列
            string sRowOrColumn = "r";
            // Attribute s holds the table style. byCol tables grow by columns, all others by rows.
            if (Util.GetAttributeInt(tElement, "s", 0) == (int)CESEnum_TabStyle.byCol)
            {
                sRowOrColumn = "c";
            }

            int beginRC = 0;
            if (Util.GetAttributeInt(tElement, "s", 0) == (int)CESEnum_TabStyle.Cross)//交叉表较复杂，需要分开判断
            {
                // Cross tables grow downward for 1 or 0, starting after attribute r2, and
                // rightward for any other value, starting after c2.
                if (crossTabInput is 1 or 0)//行维度插行 或传0让服务器找到该表格应该插行还是插列
                {
                    sRowOrColumn = "r";
                    beginRC = Util.GetAttributeInt(tElement, "r2", 0);
                    m_oBaseBook.ExpandForm("r", num, beginRC, tElement, true, false, true);
                }
                else//列维度插行
                {
                    sRowOrColumn = "c";
                    beginRC = Util.GetAttributeInt(tElement, "c2", 0);
                    m_oBaseBook.ExpandForm("c", num, beginRC, tElement, true, false, true);
                }
            }
            else
            {
                // For other tables the end comes from the first child node's r2 or c2.
                beginRC = Util.GetAttributeInt(tElement!.FirstChild, sRowOrColumn + "2", 0);

                m_oBaseBook.ExpandForm(sRowOrColumn, num, beginRC, tElement, true, false, true);
            }

            // New records start one past the old end. With r2=12 the payload starts at row 13.
            return GetResponseAfterAddRow_(m_oBaseBook, sRowOrColumn, beginRC + 1);
        }

        public DataAddRowToMb? GetRow(EsWeb.Utility.ESWebCore.WebBookRepo webBook, XlTable t, int row)
        {
            m_oBaseBook = webBook;
            // row is an offset from the table's first row or column, depending on its style.
            return GetResponseAfterAddRow_(m_oBaseBook, t.Style == CESEnum_TabStyle.byRow ? "r" : "c", (t.Style == CESEnum_TabStyle.byRow ? t.Rng.r1 : t.Rng.c1) + row);
        }

        /// <summary>
        /// 删行时请求的接口
        /// </summary>
        /// <param name="tId"></param>
        /// <param name="rnBaseZero">rn从0开始</param>
        /// <param name="crossTabInput"></param>
        public DataDelRowToMb DeleteRow(EsWeb.Utility.ESWebCore.WebBookRepo webBook, int tId, int rnBaseZero, int crossTabInput = -1)
        {
            // Deletes one record and returns only the cells changed by the deletion.
            m_oBaseBook = webBook;
            RemoveData(tId, rnBaseZero, crossTabInput);

            return new DataDelRowToMb()
            {
                resArrV = ArrVResult
            };
        }

        /// <summary>
        /// 删除数据表中的一行或一列
        /// </summary>
        /// <param name="tId"></param>
        /// <param name="rnBaseZero">第几行，从0开始!</param>
        /// <param name="crossTabInput">-1无意义</param>
        /// <returns></returns>
        private bool RemoveData(int tId, int rnBaseZero, int crossTabInput = -1)
        {
            // Cross tables are addressed by their part, "<name>_<crossTabInput>".
            string sLocalName = EsWeb.Utility.ESWebCore.XlTable.MakeLocalName(tId);

            System.Xml.XmlElement? tElement = (XmlElement?)m_oBaseBook.moTsNode.SelectSingleNode("t[@i=" + tId.ToString() + "]");
            if (Util.GetAttributeInt(tElement!, "s", 0) == (int)CESEnum_TabStyle.Cross)//交叉表较复杂，需要分开判断
            {
                sLocalName += "_" + crossTabInput.ToString();
            }

            EsWeb.Utility.ESWebCore.XlTable? xlt = m_oBaseBook.xlTables.GetByName(sLocalName);
            if (xlt is null)
            {
                m_err.SetError(-1, "数据表不存在，无法插行。", "RemoveData");
                return false;
            }

            int iRcCount = 0;
            // The position is absolute: the table start plus rnBaseZero. With r1=4, rnBaseZero 2
            // deletes row 6.
            int iDelRC = 0;//删除的行的绝对下标，要传绝对下标
            string sRowOrCol = "";
            if (xlt.Style == CESEnum_TabStyle.byRow)
            {
                sRowOrCol = "r";
                iRcCount = xlt.Rng.r2;
                iDelRC = xlt.Rng.r1 + rnBaseZero;
            }
            else if (xlt.Style == CESEnum_TabStyle.byCol)
            {
                sRowOrCol = "c";
                iRcCount = xlt.Rng.c2;
                iDelRC = xlt.Rng.c1 + rnBaseZero;
            }
            else if (xlt.Style == CESEnum_TabStyle.Cross)//不认为交叉表会加载多页数据
            {
                // In a cross table, 2 deletes a column. Any other value deletes a row.
                if (crossTabInput == 2)
                {
                    sRowOrCol = "c";
                    iRcCount = xlt.Rng.c2;
                    iDelRC = xlt.Rng.c1 + rnBaseZero;
                }
                else//前台没有传交叉表分区
                {
                    sRowOrCol = "r";
                    iRcCount = xlt.Rng.r2;
                    iDelRC = xlt.Rng.r1 + rnBaseZero;
                }
            }

            // One record is appended at the end before the requested one is deleted, so the table
            // keeps its number of records.
            m_oBaseBook.ExpandForm(sRowOrCol, 1, iRcCount, tElement, true, false, true);
            if (m_oBaseBook.mhResult is not null)
            {
                // Clearing the results first leaves ArrVResult with only the cells changed by
                // DelRC.
                m_oBaseBook.mhResult.Clear();
            }

            // The table's first field identifies the table for the deletion.
            m_oBaseBook.DelRC(sRowOrCol, 1, iDelRC, xlt.Fld(0).fldId, 0, 0, 0);
            return true;
        }

        public DataRequestCalToMb? SplitBarcodeText(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string extraParas, string barcodeText)
        {
            int photoRtfId = 0;
            // Barcode text fills the fields bound to the cell. The photo field id is only set for
            // ID cards.
            return SetValueForBindFldStd(webBook, extraParas, barcodeText, ImgOpType.Barcode, ref photoRtfId);
        }

        public DataRequestCalToMb? SetIdCardInfo(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string extraParas, string idCardText, ref int photoRtfId)
        {
            // photoRtfId returns the field that should receive the ID-card photo.
            return SetValueForBindFldStd(webBook, extraParas, idCardText, ImgOpType.IdCard, ref photoRtfId);
        }

        public DataRequestCalToMb? SetOcrInfo(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string extraParas, string idCardText, OCRInfo ocrInfo)
        {
            int photoRtfId = 0;
            // OCR results come from ocrInfo. The text argument is passed along but not used by the
            // VAT invoice branch.
            return SetValueForBindFldStd(webBook, extraParas, idCardText, ImgOpType.VatInvoice, ref photoRtfId, ocrInfo);
        }

        private DataRequestCalToMb? SetValueForBindFldStd(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string extraParas, string valueText, ImgOpType opType, ref int photoRtfId, OCRInfo? ocrInfo = null)
        {
            // extraParas is "name|sh-r-c-fId". Row and column are used as given, without the
            // 1-based conversion done in ProcFileWithExistsFile, and the sheet part is ignored.
            string[] extraParaArray = extraParas.Split('|')[1].Split('-');
            int r = Conversions.ToInteger(extraParaArray[1]);
            int c = Conversions.ToInteger(extraParaArray[2]);
            int fId = Conversions.ToInteger(extraParaArray[3]);
            m_oBaseBook = webBook;
            bool bSaveFileData = false;
            bool bApplyRuleChanged = false;
            Dictionary<string, ArrayList>? ops = null;
            switch (opType)
            {
                case ImgOpType.Barcode:
                    {
                        if (!m_oBaseBook.SplitBarcodeText(fId, r, c, valueText, ref bApplyRuleChanged, ref bSaveFileData))
                        {
                            return null;
                        }
                        break;
                    }
                case ImgOpType.IdCard:
                    {
                        if (!m_oBaseBook.SetIdCardInfo(fId, r, c, valueText, ref bApplyRuleChanged, ref bSaveFileData, ref photoRtfId))
                        {
                            return null;
                        }
                        break;
                    }
                case ImgOpType.VatInvoice:
                    {
                        if (!m_oBaseBook.SetOCRInfo(fId, r, c, ocrInfo!, ref bApplyRuleChanged, ref bSaveFileData))
                        {
                            return null;
                        }
                        break;
                    }
            }
            // Rule-driven record changes reload the ops from the local database.
            if (bApplyRuleChanged)
            {
                ops = EsWeb.Utility.ESWebCore.localDB.GetOpsHash(webBook.localDba!, m_oBaseBook.thisBook.kk);
            }

            DataRequestCalToMb result = new();
            // When file data was saved, full tables are rebuilt. Otherwise only the changed cells
            // are sent.
            if (bSaveFileData)
            {
                MakeDataTables(result.tables, m_oMbTables20, webBook.xlTables, webBook.m_oXlBookData.cells, webBook.moFormat);
            }
            else
            {
                result.resArrV = ArrVResult;
            }
            if (bApplyRuleChanged && ops != null)
            {
                result.ops = ops;
            }
            return result;
        }

        public DataRequestCalToMb? RequestCal(EsWeb.Utility.ESWebCore.WebBookRepo webBook, int requestType, string activeId, string manualApplyRules)
        {
            m_oBaseBook = webBook;
            // requestType is a bit set: 1 recalculates, 2 runs the cell's own rules, 8 adds the
            // active cell to conditional formatting, 16 runs data validation, 32 runs
            // MakeAutoIdByPosition, 64 runs EncodeByPosition. For example 17 recalculates and
            // validates.
            bool cal = (requestType & 1) == 1;
            bool rules_first = (requestType & 2) == 2;
            bool rules_fill_indicator = (requestType & 8) == 8;
            bool rules_dayu_duanhao = (requestType & 32) == 32;
            bool rules_enCode = (requestType & 64) == 64;
            bool dataValidation = (requestType & 16) == 16;
            string[] pos = activeId.Split('_');
            // activeId is "sh_r_c" with a zero-based sheet, which becomes 1-based here. Row and
            // column are used as given.
            int iSh = int.Parse(pos[0]) + 1;
            int iR = int.Parse(pos[1]);
            int iC = int.Parse(pos[2]);

            bool bChangeString = false;
            bool bRecChg = false;
            Dictionary<string, System.Collections.ArrayList>? moOps = null;

            if (cal)
            {
                // Only formulas depending on the changed cell are collected, and calculation runs
                // only when some are needed.
                m_oBaseBook.moCalculator.getNeedCalCellsByParam(iSh, iR, iC, m_oBaseBook.m_hAllFormula, ref m_oBaseBook.m_hFormulaCells);
                if (m_oBaseBook.NeedCalFormulas)
                {
                    m_oBaseBook.CalFormulas();
                }
            }

            string sRules = "";
            if (rules_first)
            {
                // Finds the field whose range covers the cell on that sheet. Its "rules" attribute
                // lists rule ids separated by commas.
                XmlElement? f = (XmlElement?)m_oBaseBook.moTsNode.SelectSingleNode("t/f[@sh='" + iSh.ToString() + "' and @r1<=" + iR.ToString() +
                                                              " and @r2>=" + iR.ToString() + " and @c1<=" + iC.ToString() + " and @c2>=" + iC.ToString() + "]");

                if (f is not null && f.Attributes.GetNamedItem("rules") is not null)
                {
                    sRules = f.GetAttribute("rules");
                }

                if (!string.IsNullOrEmpty(sRules))
                {
                    Rules fp = new(webBook, thisConn.m_stateForBradeTix);
                    string msg1 = "", msg2 = "";
                    if (!fp.Rule_Apply("first", sRules.Split(',').ToList(), null, ref bRecChg, ref bChangeString, ref msg1, ref msg2,
                        false, iSh, iR, iC, -1, -1, true))
                    {
                        // A failing rule stops the request with null.
                        return null;
                    }
                }
            }

            if (rules_dayu_duanhao)
            {
                m_oBaseBook.MakeAutoIdByPosition(iSh, iR, iC);
            }

            if (rules_enCode)
            {
                m_oBaseBook.EncodeByPosition(iSh, iR, iC);
            }

            // Manual rules arrive as "id#extra" items. Only the id part is kept, so "12#a,15" runs
            // rules 12 and 15.
            if (!string.IsNullOrEmpty(manualApplyRules))
            {
                List<string> rules = new();
                string msg1 = "", msg2 = "";
                foreach (string x in manualApplyRules.Split(','))
                {
                    string[] s = x.Split('#');
                    rules.Add(s[0]);
                }

                Rules fp = new(webBook, thisConn.m_stateForBradeTix);
                if (!fp.Rule_Apply("manualApply", rules, null, ref bRecChg, ref bChangeString, ref msg1, ref msg2,
                    false, iSh, iR, iC, -1, -1, true))
                {
                    return null;
                }
            }

            if (bRecChg)
            {
                moOps = EsWeb.Utility.ESWebCore.localDB.GetOpsHash(webBook.localDba!, webBook.thisBook.kk);
            }

            // Validation runs for the whole report at this cell, and its results go into mhResult.
            if (dataValidation)
            {
                //现在数据变化了就重新校验整个报表的数据. 此处简单的用了第一种校验方式，由于数据校验并不是一个实时的内存数据结构，
                //因此它需要一次性把与某个数据相关的其它数据也传给后台，这样才能有效的用到。
                m_oBaseBook.CalDataValidation(ref m_oBaseBook.mhResult, iSh, iR, iC, null);
            }

            //自动条件格式计算
            //只有appman条件格式应用设置为true时，才进行该设置
            if (webBook.AppApplyConditionFormat)
            {
                Dictionary<string, ESWebFmtCond>? fcs = m_oBaseBook.moWebContentHelper.GetAllFcs(webBook.thisBook.kk, 0, 0, 0);
                if (fcs != null && fcs.Count > 0)
                {
                    List<string> lstChanged = new();
                    if (m_oBaseBook.mhResult != null && m_oBaseBook.mhResult.Count > 0)
                    {
                        foreach (var item in m_oBaseBook.mhResult.Keys)
                        {
                            int intsh = Convert.ToInt32(item.Split('-')[0]);
                            int intr = Convert.ToInt32(item.Split('-')[1]);
                            int intc = Convert.ToInt32(item.Split('-')[2]);

                            lstChanged.Add($"{intsh + 1}-{intr}-{intc}");
                        }
                    }
                    if (rules_fill_indicator)
                    {
                        lstChanged.Add($"{iSh}-{iR}-{iC}");
                    }
                    var findfcs = m_oBaseBook.moWebContentHelper.getFmtConditionByParam(fcs, lstChanged);
                    if (findfcs.Count > 0)
                    {
                        m_oBaseBook.moCalculator.appFmtCondition(findfcs, ref m_oBaseBook.mhResult);
                    }
                }
            }

            DataRequestCalToMb result = new();

            // 检查是否有表格需要被交叉表关联上，如果有，则跳转到交叉表的表上面（实际操作上，只对交叉表的“列”，进行表格重新生成的时
            // 候会用到！）
            bool hasAffactedCrossTable = false;
            // Changed field ids are collected once, on the first cross table found. They are read
            // from the "f" entry of each changed cell.
            System.Collections.Generic.List<int>? chgFlds = null;
            foreach (ESMbTable20 tab in m_oMbTables20.MbTables)
            {
                if (tab.Style != (int)CESEnum_TabStyle.Cross)
                {
                    continue;
                }
                if (chgFlds is null)
                {
                    chgFlds = new();
                    if (ArrVResult is not null)
                    {
                        foreach (object it in ArrVResult)
                        {
                            var mCell = it as System.Collections.Generic.Dictionary<string, object>;
                            if (mCell is not null && mCell.ContainsKey("f"))
                            {
                                int fld = (int)mCell["f"];
                                if (!chgFlds.Contains(fld))
                                {
                                    chgFlds.Add(fld);
                                }
                            }
                        }
                    }
                }
                // Any cross table holding a changed field makes the response rebuild full tables.
                if (tab.Fields.Exists(f => chgFlds.Contains(f.RtfId)))
                {
                    hasAffactedCrossTable = true;
                    break;
                }
            }

            // Either a rule change of structure or an affected cross table sends full tables.
            // Otherwise only the changed cells are sent.
            if (bChangeString | hasAffactedCrossTable)
            {
                MakeDataTables(result.tables, m_oMbTables20, m_oBaseBook.xlTables, m_oBaseBook.m_oXlBookData.cells, m_oBaseBook.moFormat);
            }
            else
            {
                result.resArrV = ArrVResult;
            }

            // Ops are sent only when rules changed records.
            if (bRecChg && moOps is not null)
            {
                result.ops = moOps;
            }

            return result;
        }

        #endregion 插行删行

        #region 表格数据生成

        /// <summary>
        /// 插行后生成从指定行列开始的表格数据
        /// </summary>
        private DataAddRowToMb GetResponseAfterAddRow_(EsWeb.Utility.ESWebCore.WebBookRepo webBook, string rcFlag, int beginRC)
        {
            m_err.Reset();
            DataAddRowToMb result = new();
            // Only records from beginRC on are serialized, so the client appends them to the rows
            // it already has.
            MakeDataTables(result.tables, m_oMbTables20, webBook.xlTables, webBook.m_oXlBookData.cells, webBook.moFormat, rcFlag, beginRC);
            return result;
        }

        /// <summary>
        /// 生成打开表格时发送给MB客户端的数据
        /// </summary>
        private DataRepCaseToMb MakeDataSendToMb(EsWeb.Utility.ESWebCore.WebBookRepo webBook, System.Collections.Hashtable? treeSpec)
        {
            // Assembles the full open payload: key, title, flags, the manual and before-save rule
            // menus, all tables, the ops and the form control data.
            DataRepCaseToMb result = new();
            string kk = webBook.thisBook.kk;
            result.canDeleteDetails = webBook.thisBook.CanDeleteDetails;
            result.kk = kk;
            result.title = m_sFuncName;
            result.qryOnly = webBook.thisBook.QryOnly;
            if (treeSpec != null)
            {
                result.treeSpec = treeSpec;
            }

            // Rule lists are sent only when they are non-empty. Before-save rules are never shown
            // in the menu.
            if (webBook.thisBook.RulesManul.Count > 0)
            {
                result.rulesManual = webBook.thisBook.RulesManul.Select(it => new RuleItem() { id = it.Id, name = it.Name, type = (int)it.Type, menu = it.Menu }).ToList();
            }

            if (webBook.thisBook.RulesPreSave.Count > 0)
            {
                result.rulesPreSave = webBook.thisBook.RulesPreSave.Select(it => new RuleItem() { id = it.Id, name = it.Name, type = (int)it.Type, menu = false }).ToList();
            }

            MakeDataTables(result.tables, m_oMbTables20, webBook.xlTables, webBook.m_oXlBookData.cells, webBook.moFormat);
            result.ops = EsWeb.Utility.ESWebCore.localDB.GetOpsHash(webBook.localDba, kk);
            // Form control data is read from m_oBaseBook, which MakeFuncBook set to this same
            // book.
            result.fcops = m_oBaseBook.m_oXlBookData.formControlDatas;
            return result;
        }

        /// <summary>
        /// 按模板的数据表生成表格数据，交叉表单独处理
        /// </summary>
        private void MakeDataTables(System.Collections.ArrayList dataTables, ESMbTables20 mbTables20, EsWeb.Utility.ESWebCore.XlTables xlTables, List<List<List<cell>>> arrV, EsWeb.Utility.ESWebCore.ESFormat format, string rcFlag = "", int beginRC = 0)
        {
            // Cross tables are built from their three parts. Every other style is built from its
            // single sheet table.
            foreach (ESMbTable20 tab in mbTables20.MbTables)
            {
                if (tab.Style != (int)CESEnum_TabStyle.Cross)
                {
                    MakeDataTables_(dataTables, tab, xlTables, arrV, m_oBaseBook.moFormat, rcFlag, beginRC);
                }
                else
                {
                    MakeDataTables_cross(dataTables, tab, xlTables, arrV, m_oBaseBook.moFormat);
                }
            }
        }

        /// <summary>
        /// 生成单表、纵向表、横向表的表格数据
        /// </summary>
        private void MakeDataTables_(System.Collections.ArrayList dataTables, ESMbTable20 mbTable, EsWeb.Utility.ESWebCore.XlTables xlTables, List<List<List<cell>>> arrV, EsWeb.Utility.ESWebCore.ESFormat format, string rcFlag = "", int beginRC = 0)
        {
            // The sheet table for the template table must exist under its local name, otherwise
            // the code after this throws.
            XlTable xlt = xlTables.GetByName(XlTable.MakeLocalName(mbTable.RttId))!;
            ESWeb10.DataTable table = new()
            {
                id = mbTable.RttId,
                title = mbTable.Title,
                style = (int)xlt.Style,
                sh = xlt.SheetId - 1,
                maxRn = xlt.MaxRn,
                extDownward = xlt.ExtDownward,
                extRightward = xlt.ExtRightward
            };

            // A Single table always has one record, and other styles have RecNum records.
            int endRow = xlt.Style == CESEnum_TabStyle.Single ? 1 : xlt.RecNum;
            int beginRow = 1;
            // With rcFlag, output starts at the record holding beginRC when the style and range
            // match. For r1=5 and beginRC 13, beginRow is 9. A non-matching table sets beginRow
            // past the end and sends its fields without cells.
            if (!string.IsNullOrEmpty(rcFlag) && xlt.Style != CESEnum_TabStyle.Single)
            {
                if (rcFlag == "r" && xlt.Style == CESEnum_TabStyle.byRow && beginRC >= xlt.Rng.r1 && beginRC <= xlt.Rng.r2)
                {
                    beginRow = beginRC - xlt.Rng.r1 + 1;
                }
                else if (rcFlag == "c" && xlt.Style == CESEnum_TabStyle.byCol && beginRC >= xlt.Rng.c1 && beginRC <= xlt.Rng.c2)
                {
                    beginRow = beginRC - xlt.Rng.c1 + 1;
                }
                else
                {
                    beginRow = endRow + 1;
                }
            }

            string indexSpec = table.rowIndexSpec;
            string[]? indexParts = null;
            if (!string.IsNullOrEmpty(indexSpec) && xlt.Style != CESEnum_TabStyle.Single)
            {
                // The index spec is a comma list of parts. Each part's first and last characters
                // are removed to leave a field id, and the whole part is replaced by that field's
                // value in the record.
                indexParts = indexSpec.Split(',');
            }

            for (int row = beginRow; row <= endRow; row++)
            {
                ESWeb10.DataTable.DataRow dataRow = new();
                table.rows.Add(dataRow);
                dataRow.indexText = "";
                if (indexParts is not null)
                {
                    string indexText = indexSpec;
                    foreach (string part in indexParts)
                    {
                        // byRow records step down and byCol records step right. A cross table
                        // reaching this point throws.
                        int fldId = int.Parse(part.Substring(1, part.Length - 2));
                        XlField indexFld = xlt.Fld(XlField.MakeLocalName(fldId));
                        int r = indexFld.Rng.r1;
                        int c = indexFld.Rng.c1;
                        if (xlt.Style == CESEnum_TabStyle.byRow)
                        {
                            r += row - 1;
                        }
                        else if (xlt.Style == CESEnum_TabStyle.byCol)
                        {
                            c += row - 1;
                        }
                        else
                        {
                            throw new Exception("交叉表暂未实现。");
                        }
                        cell cellData = Util.GetCell(m_oBaseBook.m_oXlBookData.cells, xlt.SheetId, r, c);
                        indexText = indexText.Replace(part, string.IsNullOrEmpty(cellData.v) ? "" : cellData.v);
                    }
                    dataRow.indexText = indexText;
                }
            }

            // Cells are filled field by field, so each row's cell list follows the template field
            // order.
            foreach (ESMbField20 mbFld in mbTable.Fields)
            {
                XlField xlFld = xlt.Fld(XlField.MakeLocalName(mbFld.RtfId));
                ESWeb10.DataTable.DataField dataFld = new()
                {
                    id = mbFld.RtfId,
                    name = mbFld.Name,
                    title = mbFld.Title,
                    baseType = (int)xlFld.BaseType,
                    timeFmt = (int)xlFld.TimeFmt,
                    locType = xlFld.LocType,
                    r = xlFld.Rng.r1,
                    c = xlFld.Rng.c1,
                    l = xlFld.l,
                    notNull = xlFld.NotNull,
                    notNullPrompt = xlFld.notNullPrompt,
                    mia = xlFld.StdMia,
                    specialBaseType = xlFld.SpecialBaseType,
                    hidden = mbFld.Hidden
                };
                cell headCell = Util.GetCell(arrV, xlt.SheetId, dataFld.r, dataFld.c);
                dataFld.multiSelList = xlFld.multiSelList;
                // dvt and fpb come from the field's first cell.
                dataFld.dvt = string.IsNullOrEmpty(headCell.dvt) ? 0 : int.Parse(headCell.dvt);
                dataFld.ignoreChar = xlFld.IgnoreChar;
                dataFld.fillPrompt = xlFld.FillPrompt;
                dataFld.fpb = headCell.fpb == "1";
                table.flds.Add(dataFld);

                for (int row = beginRow; row <= endRow; row++)
                {
                    ESWeb10.DataTable.DataRow dataRow = (ESWeb10.DataTable.DataRow)table.rows[row - beginRow]!;
                    int r = xlFld.Rng.r1;
                    int c = xlFld.Rng.c1;
                    if (xlt.Style != CESEnum_TabStyle.Single)
                    {
                        if (xlt.Style == CESEnum_TabStyle.byRow)
                        {
                            r += row - 1;
                        }
                        else if (xlt.Style == CESEnum_TabStyle.byCol)
                        {
                            c += row - 1;
                        }
                        else
                        {
                            throw new Exception("交叉表暂未实现。");
                        }
                    }

                    ESWeb10.DataTable.DataRow.DataCell dataCell = new();
                    cell cellData = Util.GetCell(arrV, xlt.SheetId, r, c);
                    // Hidden fields always send state -3. Other cells send their stored state when
                    // it is present.
                    if (mbFld.Hidden)
                    {
                        dataCell.s = -3;
                    }
                    else if (!string.IsNullOrEmpty(cellData.s))
                    {
                        dataCell.s = int.Parse(cellData.s);
                    }

                    dataCell.v = string.IsNullOrEmpty(cellData.v) ? "" : cellData.v;
                    if (!string.IsNullOrEmpty(cellData.txt))
                    {
                        dataCell.txt = cellData.txt;
                    }

                    dataCell.format = format.getValFormat(mbFld.RtfId.ToString());
                    if (!string.IsNullOrEmpty(cellData.link))
                    {
                        // The link is "Style:link:r:c" using the absolute cell position.
                        dataCell.lnk = xlt.Style.ToString() + ":" + cellData.link + ":" + r.ToString() + ":" + c.ToString();
                    }

                    // 锁定状态下按原状态生成清单信息，生成后再恢复锁定
                    bool locked = dataCell.s == -1;
                    if (locked && !string.IsNullOrEmpty(cellData.sOld))
                    {
                        dataCell.sOld = int.Parse(cellData.sOld);
                        dataCell.s = dataCell.sOld;
                    }

                    // State codes decide the extra info: 1 to 4 send sn and mia, 6 sends mia from
                    // barcodeMia, 7 sends sn, and 9 sends the cell's fid as sn.
                    if (!string.IsNullOrEmpty(cellData.sn) && (dataCell.s == 1 || dataCell.s == 2 || dataCell.s == 3 || dataCell.s == 4))
                    {
                        dataCell.sn = cellData.sn;
                        dataCell.mia = cellData.mia == "1" ? 1 : 0;
                    }
                    else if (!string.IsNullOrEmpty(cellData.sn) && dataCell.s == 6)
                    {
                        dataCell.mia = int.Parse(cellData.barcodeMia);
                    }
                    else if (!string.IsNullOrEmpty(cellData.sn) && dataCell.s == 7)
                    {
                        dataCell.sn = cellData.sn;
                    }
                    else if (dataCell.s == 9)
                    {
                        dataCell.sn = cellData.fid;
                    }

                    if (locked && !string.IsNullOrEmpty(cellData.sOld))
                    {
                        dataCell.s = -1;
                    }

                    if (!string.IsNullOrEmpty(cellData.src))
                    {
                        dataCell.src = cellData.src;
                    }

                    if (!string.IsNullOrEmpty(cellData.auto))
                    {
                        dataCell.auto = int.Parse(cellData.auto);
                    }

                    if (!string.IsNullOrEmpty(cellData.st))
                    {
                        dataCell.st = cellData.st;
                    }

                    dataCell.xlcss = cellData.css;
                    dataRow.cells.Add(dataCell);
                }
            }

            dataTables.Add(table);
        }

        /// <summary>
        /// 生成交叉表的表格数据，行维度、列维度与数据区分别取自 _1、_2、_0 三张表
        /// </summary>
        private void MakeDataTables_cross(System.Collections.ArrayList dataTables, ESMbTable20 mbTable, EsWeb.Utility.ESWebCore.XlTables xlTables, List<List<List<cell>>> arrV, EsWeb.Utility.ESWebCore.ESFormat format)
        {
            // A cross table is held as three sheet tables: _1 for the row part, _2 for the column
            // part and _0 for the data area. All three must exist.
            string localName = XlTable.MakeLocalName(mbTable.RttId);
            XlTable rowTab = xlTables.GetByName(localName + "_1")!;
            XlTable colTab = xlTables.GetByName(localName + "_2")!;
            XlTable dataTab = xlTables.GetByName(localName + "_0")!;
            ESWeb10.DataTable table = new()
            {
                id = mbTable.RttId,
                title = mbTable.Title,
                style = (int)CESEnum_TabStyle.Cross,
                sh = rowTab.SheetId - 1,
                maxRn = rowTab.MaxRn * colTab.MaxRn,
                extDownward = rowTab.ExtDownward,
                extRightward = rowTab.ExtRightward
            };

            int rowCount = rowTab.MaxRn;
            int colCount = colTab.MaxRn;
            // A part without a maximum uses its current record count.
            if (rowCount == 0)
            {
                rowCount = rowTab.RecNum;
            }
            if (colCount == 0)
            {
                colCount = colTab.RecNum;
            }

            string indexSpec = table.rowIndexSpec;
            string[]? indexParts = null;
            if (!string.IsNullOrEmpty(indexSpec))
            {
                indexParts = indexSpec.Split(',');
            }

            table.countRn = rowCount;
            table.countCn = colCount;
            // One data row is created for each row and column pair, with row as the outer loop.
            for (int row = 1; row <= rowCount; row++)
            {
                for (int col = 1; col <= colCount; col++)
                {
                    ESWeb10.DataTable.DataRow dataRow = new();
                    table.rows.Add(dataRow);
                    dataRow.indexText = "";
                    if (indexParts is not null)
                    {
                        string indexText = indexSpec;
                        foreach (string part in indexParts)
                        {
                            string fldName = XlField.MakeLocalName(int.Parse(part.Substring(1, part.Length - 2)));
                            // An index field is looked up in the row, column and data parts in
                            // that order.
                            XlField indexFld = rowTab.Fld(fldName) ?? colTab.Fld(fldName) ?? dataTab.Fld(fldName);
                            int r = indexFld.Rng.r1;
                            int c = indexFld.Rng.c1;
                            // Row-part fields move with the row, column-part fields with the
                            // column, and data-area fields with both.
                            if (indexFld.Parent!.Style == CESEnum_TabStyle.byRow)
                            {
                                r += row - 1;
                            }
                            else if (indexFld.Parent.Style == CESEnum_TabStyle.byCol)
                            {
                                c += col - 1;
                            }
                            else
                            {
                                r += row - 1;
                                c += col - 1;
                            }
                            cell cellData = Util.GetCell(arrV, rowTab.SheetId, r, c);
                            indexText = indexText.Replace(part, !string.IsNullOrEmpty(cellData.v) ? cellData.v : "");
                        }
                        dataRow.indexText = indexText;
                    }
                }
            }

            foreach (ESMbField20 mbFld in mbTable.Fields)
            {
                string fldName = XlField.MakeLocalName(mbFld.RtfId);
                // The field's part decides both its position stepping and the style written into
                // its links.
                XlField? xlFld = rowTab.Fld(fldName);
                CESEnum_TabStyle fldStyle = rowTab.Style;
                if (xlFld is null)
                {
                    xlFld = colTab.Fld(fldName);
                    fldStyle = colTab.Style;
                    if (xlFld is null)
                    {
                        xlFld = dataTab.Fld(fldName);
                        fldStyle = dataTab.Style;
                    }
                }

                ESWeb10.DataTable.DataField dataFld = new()
                {
                    id = mbFld.RtfId,
                    name = mbFld.Name,
                    title = mbFld.Title,
                    baseType = (int)xlFld!.BaseType,
                    timeFmt = (int)xlFld.TimeFmt,
                    locType = xlFld.LocType,
                    r = xlFld.Rng.r1,
                    c = xlFld.Rng.c1,
                    l = xlFld.l,
                    notNull = xlFld.NotNull,
                    notNullPrompt = xlFld.notNullPrompt,
                    mia = xlFld.StdMia,
                    specialBaseType = xlFld.SpecialBaseType,
                    hidden = mbFld.Hidden,
                    headMark = xlFld.headMark,
                    multiSelList = xlFld.multiSelList
                };
                cell headCell = Util.GetCell(arrV, rowTab.SheetId, dataFld.r, dataFld.c);
                if (!string.IsNullOrEmpty(headCell.link))
                {
                    // A link on the field's first cell gives the field an open-link parameter
                    // "Style:link:r:c".
                    dataFld.openLinkParam = rowTab.Style.ToString() + ":" + headCell.link + ":" + dataFld.r.ToString() + ":" + dataFld.c.ToString();
                }
                if (!string.IsNullOrEmpty(headCell.dvt))
                {
                    dataFld.dvt = int.Parse(headCell.dvt);
                }
                dataFld.fpb = headCell.fpb == "1";
                table.flds.Add(dataFld);

                for (int col = 1; col <= colCount; col++)
                {
                    for (int row = 1; row <= rowCount; row++)
                    {
                        // The cell for (row, col) is stored in data row (col-1)*rowCount+row-1.
                        // With rowCount 3, col 2 and row 1 that is row 3.
                        ESWeb10.DataTable.DataRow dataRow = (ESWeb10.DataTable.DataRow)table.rows[(col - 1) * rowCount + row - 1]!;
                        int r = xlFld.Rng.r1;
                        int c = xlFld.Rng.c1;
                        if (xlFld.Parent!.Style == CESEnum_TabStyle.byRow)
                        {
                            r += row - 1;
                        }
                        else if (xlFld.Parent.Style == CESEnum_TabStyle.byCol)
                        {
                            c += col - 1;
                        }
                        else
                        {
                            r += row - 1;
                            c += col - 1;
                        }

                        ESWeb10.DataTable.DataRow.DataCell dataCell = new();
                        cell cellData = Util.GetCell(arrV, rowTab.SheetId, r, c);
                        // Hidden fields send state -3. States 1 to 4 and 6 add standard info as in
                        // the plain tables, without the locked-state handling.
                        if (mbFld.Hidden)
                        {
                            dataCell.s = -3;
                        }
                        else if (!string.IsNullOrEmpty(cellData.s))
                        {
                            dataCell.s = int.Parse(cellData.s);
                        }

                        dataCell.v = !string.IsNullOrEmpty(cellData.v) ? cellData.v : "";
                        dataCell.format = format.getValFormat(mbFld.RtfId.ToString());
                        if (!string.IsNullOrEmpty(cellData.sn) && (dataCell.s == 1 || dataCell.s == 2 || dataCell.s == 3 || dataCell.s == 4))
                        {
                            dataCell.sn = cellData.sn;
                            dataCell.mia = cellData.mia == "1" ? 1 : 0;
                        }
                        else if (!string.IsNullOrEmpty(cellData.sn) && dataCell.s == 6)
                        {
                            dataCell.mia = int.Parse(cellData.barcodeMia);
                        }

                        if (!string.IsNullOrEmpty(cellData.src))
                        {
                            dataCell.src = cellData.src;
                        }

                        if (!string.IsNullOrEmpty(cellData.auto))
                        {
                            dataCell.auto = int.Parse(cellData.auto);
                        }

                        if (!string.IsNullOrEmpty(cellData.link))
                        {
                            dataCell.lnk = fldStyle.ToString() + ":" + cellData.link + ":" + r.ToString() + ":" + c.ToString();
                        }

                        dataCell.xlcss = cellData.css;
                        dataRow.cells.Add(dataCell);
                    }
                }
            }

            dataTables.Add(table);
        }

        #endregion 表格数据生成

        #region 打开链接及打开待分配节点

        /// <summary>
        /// 表格中的超链接。
        /// </summary>
        public DataOpenLinkToMb? OpenLink(EsWeb.Utility.ESWebCore.WebBookRepo webBook, int rtfId, int r, int c, int rowIndex = 0)
        {
            /*
             * 将只读报表中链接转化为http请求
             */
            //获取字段信息（包括转跳的模板、模板信息）
            var rttbs = webBook.rtTables;
            // Resolves a hyperlink in a form cell into a URL for the client. The field's template
            // table and its first link come first, and for list tables the record offset is added
            // to the row or column.
            var rtt = rttbs.FirstOrDefault(t => t.Fields.Exists(f => f.Id == rtfId));//所在的模板

            var rtf = rtt!.Fields.FirstOrDefault(f => f.Id == rtfId);//所在的模板字段
            var rl = ((System.Collections.Generic.List<ESRtFldLink>)rtf!.FldLinks)[0];
            if (rtt.Style == CESEnum_TabStyle.byRow)
            {
                r += rowIndex;
            }

            if (rtt.Style == CESEnum_TabStyle.byCol)
            {
                c += rowIndex;
            }

            // 链接在报表数据中配置
            if (rtf.LinkType == Enum_LinkType.RefForm)
            {
                rl = webBook.GetFldLinkOptionRt(rtt, rtf, r, c);
                if (rl == null)
                {
                    return null;
                }
            }

            DataOpenLinkToMb result = new();
            result.iLinkType = rtf.LinkType;
            if (rtf.LinkType == Enum_LinkType.RefUrl)
            {
                // RefUrl links return the URL built from the cell.
                string linkUrl = webBook.GetFldLinkUrl(rl, r, c);
                result.sUrl = linkUrl;
            }
            else if (rtf.LinkType == Enum_LinkType.NetDisk)
            {
                // NetDisk links are handled by the book, and the result holds only the link type.
                webBook.GetFldLinkNetDisk(rl, r, c);
            }
            else
            {
                string linkRtId = rl.LinkRtId;
                string sLinkRcId = "";
                int iAllowEdit = 0;
                bool bNoCheckAcl = false;
                string sLastKK = "";
                bool bUseLastWiIdOnUpdate = false;
                string sExLinkTabsSpecToJson = "";
                // Link parameters are read from the cell and passed as an array to find the target
                // record id and the edit options.
                List<LinkPara> LinkParas = webBook.GetFldLinkParam(rl, r, c);
                object[,] arrPara = webBook.GetFldLinkParamArr(LinkParas);
                cESM util = new();
                util.Connect(st, "", Util.localDbKey(st));
                // Failures in lookups and permission checks here are recorded in m_err, and the
                // URL is still built.
                if (!util.GetLinkCaseRcId(ref sExLinkTabsSpecToJson, ref arrPara, arrPara.GetLength(1) - 1, rl.LinkRtId, ref sLinkRcId, ref bUseLastWiIdOnUpdate, ref sLastKK, ref iAllowEdit, ref bNoCheckAcl, (int)rl.LinkEditMode))
                {
                    SetError(util);
                }
                bool bCanEdit = false;
                // Viewing, or updating an existing record, needs read permission only when the
                // link checks authorization, and it marks the link editable.
                if (rl.LinkEditMode == CESEnum_linkOpenType.ViewForm || (rl.LinkEditMode == CESEnum_linkOpenType.UpdateOrAppend && sLinkRcId != ""))
                {
                    if (rl.CheckAuth && !util.GetTmpAcl_withUser(linkRtId, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.En_Read))
                    {
                        SetError(util);
                    }

                    bCanEdit = true;
                }
                else if (rl.LinkEditMode == CESEnum_linkOpenType.AppendData || (rl.LinkEditMode == CESEnum_linkOpenType.UpdateOrAppendData && sLinkRcId == "") || (rl.LinkEditMode == CESEnum_linkOpenType.UpdateOrAppend && sLinkRcId == ""))
                {
                    if (!util.GetTmpAcl_withUser(linkRtId, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.En_Write))
                    {
                        SetError(util);
                    }
                }
                else
                {
                    // In the remaining modes bCanEdit becomes true when modify permission is
                    // missing (after the read check) or when the last work item is reused.
                    if (!util.GetTmpAcl_withUser(linkRtId, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.En_Modify))
                    {
                        if (rl.CheckAuth && !util.GetTmpAcl_withUser(linkRtId, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.En_Read))
                        {
                            SetError(util);
                        }

                        bCanEdit = true;
                    }

                    if (bUseLastWiIdOnUpdate)
                    {
                        bCanEdit = true;
                    }
                }

                // Links that skip the ACL check are always treated as editable.
                bCanEdit |= bNoCheckAcl;

                // Transfer parameters go to the session under the TransData key, and newform URLs
                // tell MakeFuncBook to read them through hasTransData.
                Dictionary<string, ArrayList>? TransPara = webBook.GetFldLinkTransPara(LinkParas);
                bool hasTransData = TransPara.Count > 0;
                if (hasTransData)
                {
                    Session.Set(TransData, TransPara);
                }

                // Links without an authorization check carry a session-bound token for the target
                // record.
                string? tk = !rl.CheckAuth ? GetLinkToken(sLinkRcId) : null;
                string url = "";
                // 第0只查看，第1编辑，第2新填充，第3只查看或编辑，第4查看编辑或新填充
                if (rl.LinkEditMode == CESEnum_linkOpenType.ViewForm)
                {
                    url = string.Format("showform?rtId={0}&rcId={1}&op=0&u=0&d=0&undo=0", linkRtId, sLinkRcId);
                }
                else if (rl.LinkEditMode == CESEnum_linkOpenType.UpdateData)
                {
                    if (bCanEdit)
                    {
                        url = string.Format("showform?rtId={0}&rcId={1}&op=0&u=0&d=0&undo=0", linkRtId, sLinkRcId);
                    }
                    else
                    {
                        url = string.Format("showform?rtId={0}&rcId={1}&op=1", linkRtId, sLinkRcId);
                    }
                }
                else if (rl.LinkEditMode == CESEnum_linkOpenType.AppendData)
                {
                    url = string.Format("newform?rtId={0}&hasTransData={1}", linkRtId, hasTransData ? 1 : 0);
                }
                else if (rl.LinkEditMode == CESEnum_linkOpenType.UpdateOrAppendData)
                {
                    if (!string.IsNullOrEmpty(sLinkRcId))
                    {
                        if (bCanEdit)
                        {
                            url = string.Format("showform?rtId={0}&rcId={1}&op=0&u=0&d=0&undo=0", linkRtId, sLinkRcId);
                        }
                        else
                        {
                            url = string.Format("showform?rtId={0}&rcId={1}&op=1", linkRtId, sLinkRcId);
                        }
                    }
                    else
                    {
                        url = string.Format("newform?rtId={0}&hasTransData={1}", linkRtId, hasTransData ? 1 : 0);
                    }
                }
                else if (rl.LinkEditMode == CESEnum_linkOpenType.UpdateOrAppend)
                {
                    if (bCanEdit)
                    {
                        url = string.Format("showform?rtId={0}&rcId={1}&op=0&u=0&d=0&undo=0", linkRtId, sLinkRcId);
                    }
                    else
                    {
                        url = string.Format("newform?rtId={0}&hasTransData={1}", linkRtId, hasTransData ? 1 : 0);
                    }
                }
                if (tk is not null)
                {
                    url += "&tk=" + tk;
                }

                if (rtf.LinkType != Enum_LinkType.RefUrl)
                {
                    url += "&flushAfterSave=0";
                }

                if (rtf.LinkType != Enum_LinkType.RefUrl)
                {
                    url += "&flushAfterSave=0";
                }

                result.sUrl = url;
                result.sRtId = linkRtId;
            }

            return result;
        }

        /// <summary>
        /// 查询型表格中的超链接。
        /// </summary>
        public DataOpenLinkToMb? QryOpenLink(int dtId, int fldId, System.Collections.Generic.Dictionary<int, string> data, Qry20 qry)
        {
            // Resolves a hyperlink in a query result row. data maps field ids to the row's values.
            // The field is searched in the main table and then in the sub-tables by dtId, and an
            // unknown table or field throws.
            m_err.Reset();
            string sRtId = "";

            cESQryFld? oQryFld = null;
            QryFlds20? tbFlds = null;
            if (qry.Ds.DtId == dtId)
            {
                tbFlds = qry.Flds;
            }
            else
            {
                for (int i = 0; i <= qry.SubTabs.Count - 1; i++)
                {
                    if (qry.SubTabs[i].DtId == dtId)
                    {
                        tbFlds = qry.SubTabs[i].Flds;
                        break;
                    }
                }
            }

            foreach (cESQryFld fld in tbFlds!)
            {
                if (fld.FldId == fldId)
                {
                    oQryFld = fld;
                    break;
                }
            }
            cQryFldLink? oFldLi = null;
            string sOpCondSpecLinkRt;
            // RefForm links find the target template by running the link's condition spec with
            // each "[table].[field]" token replaced by the row's value.
            if (oQryFld!.LinkType == Enum_LinkType.RefForm)
            {
                sOpCondSpecLinkRt = oQryFld.OpCondSpecLinkRt;
                System.Text.RegularExpressions.MatchCollection mcs = System.Text.RegularExpressions.Regex.Matches(sOpCondSpecLinkRt, @"\[(\w+)\].\[(\w+)\]");
                for (int i = 0; i <= mcs.Count - 1; i += 1)
                {
                    string sExField = mcs[i].Groups[2].Value;
                    cESQryFld? fld = tbFlds.Item(sExField);
                    bool isNumberType = fld is not null && fld.BaseType == CESEnum_BaseType.Number;
                    string fldVal = data[tbFlds.Item(sExField).FldId] ?? "";
                    // Numeric fields whose value parses as a number are inserted unquoted.
                    // Anything else is quoted with single quotes doubled: 12.5 stays 12.5, and
                    // it's becomes 'it''s'.
                    string literal = isNumberType && double.TryParse(fldVal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
                        ? fldVal
                        : "'" + fldVal.Replace("'", "''") + "'";
                    sOpCondSpecLinkRt = sOpCondSpecLinkRt.Replace(mcs[i].Value, literal);
                }

                cRuleAgent agent = new();
                agent.Connect(thisConn.m_stateForBradeTix, "");
                var rs = agent.ApplySimple(sOpCondSpecLinkRt, 0, 1);
                // No result row means the target template cannot be determined.
                if (rs.eof)
                {
                    m_err.SetError(Util.GetString(Rm, "R83162", "未能打开链接模板"));
                    return null;
                }

                // The first column names the target template, and the field link with that
                // LinkRtId is used.
                sRtId = rs.get_fieldsText(0);
                oFldLi = oQryFld.FldLinks.FirstOrDefault(t => t.LinkRtId == sRtId);
            }
            else if (oQryFld.LinkType == Enum_LinkType.RefTable)
            {
                oFldLi = ((System.Collections.Generic.List<cQryFldLink>)oQryFld.FldLinks)[0];
                sRtId = oFldLi.LinkRtId;
            }
            else if (oQryFld.LinkType == Enum_LinkType.RefUrl)
            {
                oFldLi = ((System.Collections.Generic.List<cQryFldLink>)oQryFld.FldLinks)[0];
            }

            // LinkPara is a comma list of "name=fldId" items, optionally followed by ":a:b". Rows
            // 0 to 4 of lstPara hold name, type, value and the two flags per parameter. allowEdit
            // is the column index and ends at count-1.
            string[] sFldArr = oFldLi!.LinkPara.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int iPartCount = sFldArr.Length;
            int allowEdit = -1;
            var lstPara = new object[6, iPartCount];//参数列表：待查看表的字段描述(自定义名称)，字段类型，值，allowEdit
            cESQryFld? oQryFldTmp = null;
            for (int j = 0; j <= iPartCount - 1; j += 1)
            {
                string[] barFldArr = sFldArr[j].Split(':');
                string[] fldArr = barFldArr[0].Split('=');

                int iExFldId = Convert.ToInt32(fldArr[1]);
                oQryFldTmp = tbFlds.ItemById(iExFldId);
                allowEdit += 1;

                lstPara[0, allowEdit] = fldArr[0];
                lstPara[1, allowEdit] = oQryFldTmp!.BaseType;
                lstPara[2, allowEdit] = data[iExFldId];
                lstPara[3, allowEdit] = 1;
                lstPara[4, allowEdit] = 0;

                // Explicit ":a:b" sets both flags. Otherwise they depend on the edit mode: modes
                // below 2 give (1,0), UpdateOrAppend gives (1,1), and the rest give (0,1). Row 4
                // is the flag GetFldLinkTransPara reads.
                if (barFldArr.Length >= 2)
                {
                    lstPara[3, allowEdit] = int.Parse(barFldArr[1]);
                    lstPara[4, allowEdit] = int.Parse(barFldArr[2]);
                }
                else if ((int)oFldLi.LinkEditMode < 2)
                {
                    lstPara[3, allowEdit] = 1;
                    lstPara[4, allowEdit] = 0;
                }
                else if (oFldLi.LinkEditMode == CESEnum_linkOpenType.UpdateOrAppend)
                {
                    lstPara[3, allowEdit] = 1;
                    lstPara[4, allowEdit] = 1;
                }
                else
                {
                    lstPara[3, allowEdit] = 0;
                    lstPara[4, allowEdit] = 1;
                }
            }

            string sLinkUrl = "";
            // RefUrl 模式
            if (oQryFld.LinkType == Enum_LinkType.RefUrl)
            {
                sLinkUrl = oFldLi.LinkToUrl;

                // "{id}" placeholders take the row's value for that field id, one at a time until
                // none is left. "a?x={505}" with value 7 becomes "a?x=7".
                if (sLinkUrl.Contains("{"))
                {
                    while (true)
                    {
                        //找到左右大括号 {505} {}
                        int left = sLinkUrl.IndexOf("{");
                        if (left is -1)
                        {
                            break;
                        }

                        int right = sLinkUrl.IndexOf("}");
                        string full = sLinkUrl.Substring(left, right - left + 1);//{505}
                        string txt = full[1..^1];
                        object fldVal = data[Convert.ToInt32(txt)];
                        sLinkUrl = sLinkUrl[..left] + fldVal?.ToString() + sLinkUrl[(right + 1)..];
                    }
                }

                // Named parameters are appended URL-encoded as "name=value" pairs joined by "&".
                // "?" is added when the URL has none.
                string fromUrl = "";
                for (int k = 0; k <= allowEdit; k += 1)
                {
                    if (lstPara[0, k] is not null && !string.IsNullOrEmpty(lstPara[0, k].ToString()))
                    {
                        Pubfunc.f_appItemToList(lstPara[0, k] + "=" + System.Web.HttpUtility.UrlEncode(lstPara[2, k]?.ToString()), ref fromUrl, "&");
                    }
                }

                if (!string.IsNullOrEmpty(fromUrl))
                {
                    if (sLinkUrl.IndexOf('?') < 0)
                    {
                        sLinkUrl += "?";
                    }

                    sLinkUrl += fromUrl;
                }

                if (!sLinkUrl.StartsWith("http"))
                {
                    sLinkUrl = "http://" + sLinkUrl;
                }
            }
            // RefForm 模式
            else
            {
                string sLinkRcId = "";
                int iAllowEdit = 0;
                bool bNoCheckAcl = false;
                string sLastKK = "";
                bool bUseLastWiIdOnUpdate = false;
                string sExLinkTabsSpecToJson = "";

                cESM util = new();
                util.Connect(thisConn.m_stateForBradeTix, "", thisConn.localDBKey);
                if (!util.GetLinkCaseRcId(ref sExLinkTabsSpecToJson, ref lstPara, lstPara.GetLength(1) - 1, oFldLi.LinkRtId, ref sLinkRcId, ref bUseLastWiIdOnUpdate, ref sLastKK, ref iAllowEdit, ref bNoCheckAcl, (int)oFldLi.LinkEditMode))
                {
                    m_err.SetError(Util.GetString(Rm, "R83162", "未能打开链接模板"));
                    return null;
                }

                // View and update modes need an existing record.
                if (oFldLi.LinkEditMode < CESEnum_linkOpenType.AppendData && string.IsNullOrEmpty(sLinkRcId))
                {
                    m_err.SetError(Util.GetString(Rm, "R83162", "未能打开链接模板"));
                    return null;
                }

                bool bCanEdit = false;
                // Each mode group checks its permission on the target template, and a denial
                // returns null with a localized message.
                if (oFldLi.LinkEditMode is CESEnum_linkOpenType.ViewForm or CESEnum_linkOpenType.UpdateOrAppend)
                {
                    if (!string.IsNullOrEmpty(sLinkRcId) && oFldLi.CheckAuth && !util.GetTmpAcl_withUser(sRtId, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.En_Read))
                    {
                        m_err.SetError(Util.GetString(Rm, "R83163", "没有权限打开此链接"));
                        return null;
                    }
                }
                if (oFldLi.LinkEditMode is CESEnum_linkOpenType.AppendData or CESEnum_linkOpenType.UpdateOrAppendData or CESEnum_linkOpenType.UpdateOrAppend)
                {
                    if (string.IsNullOrEmpty(sLinkRcId) && !util.GetTmpAcl_withUser(sRtId, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.En_Write))
                    {
                        m_err.SetError(Util.GetString(Rm, "R83163", "没有权限打开此链接"));
                        return null;
                    }
                }
                if (oFldLi.LinkEditMode is CESEnum_linkOpenType.UpdateData or CESEnum_linkOpenType.UpdateOrAppendData)
                {
                    if (!string.IsNullOrEmpty(sLinkRcId) && !util.GetTmpAcl_withUser(sRtId, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.En_Modify))
                    {
                        if (oFldLi.CheckAuth && !util.GetTmpAcl_withUser(sRtId, thisConn.m_stateForBradeTix.loginInfo.userId, Enum_TmpAcl.En_Read))
                        {
                            m_err.SetError(Util.GetString(Rm, "R83163", "没有权限打开此链接"));
                            return null;
                        }
                        bCanEdit = true;
                    }
                }

                // Reusing the last work item, or skipping ACL checks, makes the link editable.
                if (bUseLastWiIdOnUpdate | bNoCheckAcl)
                {
                    bCanEdit = true;
                }

                // Marks the session as opened through a link.
                Session.Set("isLink", true);
                if (oFldLi.LinkEditMode is CESEnum_linkOpenType.ViewForm or CESEnum_linkOpenType.UpdateOrAppend or CESEnum_linkOpenType.UpdateOrAppendData or CESEnum_linkOpenType.UpdateData)
                {
                    // Existing records open in showform, with "op=0" when editable and "op=1"
                    // otherwise. Append modes without a record open newform.
                    if (!string.IsNullOrEmpty(sLinkRcId))
                    {
                        sLinkUrl = string.Format("../form/showform?rtId={0}&rcId={1}", sRtId, sLinkRcId);
                        if (bUseLastWiIdOnUpdate)
                        {
                            sLinkUrl += "&lstWiId=" + sLastKK;
                        }

                        if (bCanEdit)
                        {
                            sLinkUrl += "&op=0";
                        }
                        else
                        {
                            sLinkUrl += "&op=1";
                        }
                    }
                }
                if (oFldLi.LinkEditMode is CESEnum_linkOpenType.AppendData or CESEnum_linkOpenType.UpdateOrAppendData or CESEnum_linkOpenType.UpdateOrAppend)
                {
                    if (string.IsNullOrEmpty(sLinkRcId))
                    {
                        sLinkUrl = string.Format("../form/newform?rtId={0}", sRtId);
                    }
                }

                if (!string.IsNullOrEmpty(sLinkUrl))
                {
                    // Only parameters flagged in row 4 are transferred through the session, and
                    // the URL then carries hasTransData=1.
                    Dictionary<string, ArrayList> cn = GetFldLinkTransPara(lstPara);
                    if (cn.Count > 0)
                    {
                        Session.Set(TransData, cn);
                        sLinkUrl += "&hasTransData=1";
                    }
                    string? tk = !oFldLi.CheckAuth ? GetLinkToken(sLinkRcId) : null;
                    if (tk is not null)
                    {
                        sLinkUrl += "&tk=" + tk;
                    }
                }
            }

            return new DataOpenLinkToMb()
            {
                iLinkType = oQryFld.LinkType,
                sUrl = sLinkUrl,
                sRtId = sRtId
            };
        }

        //例如：一个表中的一个超链，跳转到另一个表中，根据第二个表的单据Id去查找符合条件的单据（也就是让第一个表中某一些字段作为参数传到第二个表中，用于精确
        //定位一个单据）.其中第一个表中的那一些字段被当成了跳转参数，他们的当前值信息及引用的方式信息就被称为：跳转参数信息。
        /// <summary>
        /// 得到线性表形式的 待转入表-跳转传入参数信息。
        /// </summary>
        /// <param name="arrPara">在表格超链接中 从待解析的表格传到的 跳转传入参数，第0行为名称，第2行为值，第4行为是否传入</param>
        /// <returns>
        /// 以参数名称（不区分大小写）为键、对应值列表为值的字典
        /// </returns>
        internal System.Collections.Generic.Dictionary<string, System.Collections.ArrayList> GetFldLinkTransPara(object[,] arrPara)
        {
            // Keys are case-insensitive, and repeated names collect their values in order. Two
            // flagged "id" parameters give {"id": [v1, v2]}. Row 4 must hold a boxed int for the
            // cast.
            System.Collections.Generic.Dictionary<string, System.Collections.ArrayList> hParaList = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < arrPara.GetLength(1); i++)
            {
                if ((int)arrPara[4, i] == 1)
                {
                    string key = arrPara[0, i].ToString()!;
                    object val = arrPara[2, i];
                    if (hParaList.ContainsKey(key))
                    {
                        hParaList[key].Add(val);
                    }
                    else
                    {
                        System.Collections.ArrayList valList = new();
                        valList.Add(val);
                        hParaList.Add(key, valList);
                    }
                }
            }
            return hParaList;
        }

        /// <summary>
        /// 获取上传的图片(根据OYM参数)
        /// </summary>
        /// <param name="linkno"></param>
        /// <param name="src"></param>
        /// <returns></returns>
        public void DownloadLinkFile(string linkno, ref string src)
        {
            // Fetches the linked picture locally in mode 2. An empty result leaves src as it was.
            // Otherwise src becomes the path relative to the site.
            cESM cESM = new();
            cESM.Connect(thisConn.m_stateForBradeTix, "");
            string localPath = cESM.picToLocal(linkno, 2);
            if (string.IsNullOrEmpty(localPath))
            {
                return;
            }

            src = Util.MakeRelative(localPath);
        }
        #endregion 打开链接及打开待分配节点
        #region 撤销打开打印

        /// <summary>
        /// 撤销模板，主要是沿用了原来ESWeb的逻辑
        /// </summary>
        /// <param name="errNum"></param>
        /// <param name="errDesc"></param>
        /// <returns></returns>
        public bool BackWorkItem(EsWeb.Utility.ESWebCore.WebBookRepo webBook, ISession stateBase, ref int errNum, ref string errDesc)
        {
            // Withdraws the current work item. The sheet is written to the local database, a
            // record file is created from the previous template root in the book's work directory,
            // and the work item is sent back with that file. On success the book is checked in and
            // removed from the session.
            m_err.Reset();
            m_oBaseBook = webBook;
            EsWeb.Utility.ESWebCore.XlRng? xlRng = null;
            if (!webBook.moBaseBook.xl_2_localDb(xlRng))
            {
                errNum = webBook.moBaseBook.ErrNumber;
                errDesc = webBook.moBaseBook.ErrDescription;
                return false;
            }
            string rcFile = "";
            string rcDir = System.IO.Path.Combine(Util.SesWorkDir(st), webBook.thisBook.kk);
            string savedRcFileName = webBook.CreateRcFile(webBook.moTpRoot_old!, rcDir, false, ref rcFile, "");
            // A non-empty rcFile output is an error text, and it is returned as errDesc with -1.
            if (!string.IsNullOrEmpty(rcFile))
            {
                errNum = -1;
                errDesc = rcFile;
                return false;
            }

            cESM cESM = new();
            cESM.Connect(thisConn.m_stateForBradeTix, "", thisConn.localDBKey);
            EsWeb.Utility.ESWebCore.CaseBookInfo thisBook = webBook.thisBook;
            string regID = "", okDesc = "", wiId = thisBook.WiId;
            cSaveResult cSaveResult = new();
            if (!cESM.BackWorkItem(wiId, ref okDesc, thisBook.RcId, thisBook.RtId, thisBook.kk, ref regID, ref cSaveResult, false, savedRcFileName))
            {
                errNum = cESM.ErrNumber;
                errDesc = cESM.ErrDescription;
                return false;
            }
            CheckInAtLeave(st, webBook.thisBook, stateBase, true);

            return true;
        }

        /// <summary>
        /// 离开表格时签入表格，并按需从会话中移除表格
        /// </summary>
        public static void CheckInAtLeave(CESTypeConnState st, EsWeb.Utility.ESWebCore.CaseBookInfo bookInfo, ISession? stateBase, bool removeBookFromSession = true)
        {
            // The book is checked in. It is removed from the session's form state only when
            // removal is requested and a session is given.
            EsWeb.Utility.ESWebCore.WebBookRepo.CheckInBook(st, bookInfo, removeBookFromSession, null);
            if (removeBookFromSession && stateBase != null)
            {
                StateManager.RemoveForm(bookInfo.kk, stateBase);
            }
        }
        #endregion 撤销打开打印

        #region Export&Upload
        /// <summary>
        /// 标识以下方法都是读写文件类的方法。（读写文件类的方法存在跨域问题，详见 esweb10/case/case_download）
        /// </summary>
        public EsWeb.Utility.ESWebCore.ESFormat GetESFormat()
        {
            // Returns the current book's format object, so m_oBaseBook must be set.
            return m_oBaseBook.moFormat;
        }
        #endregion Export&Upload

        /// <summary>
        /// Parsed form of the "sh-r-c-fId" cell address used in file parameters.
        /// </summary>
        public class CellParam
        {
            public int r;
            public int c;
            public int sh;
            public int fId;

            /// <summary>
            ///例如："0-16-8-350"
            /// </summary>
            /// <param name="sh_r_c_fId"></param>
            public CellParam(string sh_r_c_fId)
            {
                // The whole string must be four digit groups joined by '-'. For "0-16-8-350" the
                // values are sheet 0, row 16, column 8, field 350. A mismatch leaves all four at
                // 0, and over-long digit groups make int.Parse throw OverflowException.
                Match oMat = Regex.Match(sh_r_c_fId, @"^(?<sh>\d+)-(?<r>\d+)-(?<c>\d+)-(?<fid>\d+)$");
                if (oMat.Success)
                {
                    sh = int.Parse(oMat.Result("${sh}"));
                    r = int.Parse(oMat.Result("${r}"));
                    c = int.Parse(oMat.Result("${c}"));
                    fId = int.Parse(oMat.Result("${fid}"));
                }
            }
        }
    }
}
