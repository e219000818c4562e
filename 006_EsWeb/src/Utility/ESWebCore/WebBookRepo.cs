/*
 * Holds the server-side state of one open form record (thisBook, the cell grid in m_oXlBookData,
 * table definitions, template XML and a calculator) and drives opening, creating and saving it.
 * CaseOpen and CaseNew first get or create the record through cESM, then load the template design,
 * build an empty XlBookData, read workflow task flags and apply passed-in parameters. They then
 * take one of two paths: for non-WPS logins they build template XML, fill the cell grid and run
 * open-time rules; for WPS logins they assemble JsCaseBook instead. Both paths finish by filling
 * signatures, bound field values, rules and dropdown data. The session constructor rebuilds the
 * repo from a SessionCaseBook on later requests. CaseSave verifies the checkout, prepares an
 * upload file, saves through cESM, refreshes fields and then checks the record in or out again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using EsWeb.Controllers;
using EsWeb.Utility.Im;
using EsWeb.Models;
using EsWeb.Utility.ESWebCore;
using CLDBCommon;
using Fleck;
using Newtonsoft.Json;
using NPOI.Util;
using System.Text;
using ESBasic;
using System.Data.Common;
using Microsoft.AspNetCore.Http;

namespace EsWeb.Utility.ESWebCore
{
    public partial class WebBookRepo : ESBaseObj
    {
        /// <summary>
        /// Record ids and flags (RcId, WiId, RtId, kk, IsNew, IsReadOnly, isWps and so on); set by
        /// CaseOpen, CaseNew or the session constructor and read by almost every method below.
        /// </summary>
        public CaseBookInfo thisBook;
        /// <summary>
        /// Cell grid indexed [sheet][row][col], all zero-based, plus style dictionaries;
        /// FillSignature and SetBindFldVal index it with 1-based field ranges minus one.
        /// </summary>
        public XlBookData m_oXlBookData;
        public ESCalculator moCalculator;

        private const int kDpi = 96;
        private const int kPtPerInch = 72;
        private const int cstRows = 0;
        private const int cstCols = 0;
        private const int cstWidthExcursion = 0;
        private const int cstHeightExcursion = 0;
        private const string cstHeaderHeight = "22px";
        private const string cstHeaderWidth = "38px";

        // 临时表单相关对象, cTmp和EsTables是有些重复的
        private cTmp m_oTmp;
        /// <summary>
        /// Runtime table definitions; the session constructor reloads them from the local database
        /// by RtId.
        /// </summary>
        private ESRtTables m_oESTabs;
        private XlTables m_oTabs;
        private cRuleQrys m_oRuleQrys;
        private cRules m_oRuleUpds;
        /// <summary>
        /// Connection state whose loginInfo (workDir, sesId, userId, loginType, feature) decides
        /// paths and gates features throughout.
        /// </summary>
        internal CESTypeConnState m_conn;
        internal XmlElement moBkRoot;
        internal XmlElement moTsNode;
        internal XmlElement moWebContentRoot;
        internal XmlElement moCsRoot;
        internal XmlElement moCssRoot;
        internal XmlElement moTpRoot;
        internal XmlElement moTpRoot_old;
        private XmlElement moOptions;
        private XmlElement moChartsRoot;
        private XmlElement moStsRoot;
        private XmlElement moAutoFilter;
        private IDBAccessor m_oLocalDba;
        public ESFormat moFormat;
        public ESFormat moIfFormat;

        /// <summary>
        /// Init always installs a fresh EsWebPushResult; SetPushResult or the session constructor
        /// may replace it.
        /// </summary>
        private IPushResult m_oPushResult; // 2017-09-03.用于记录单元格的变化.
        /// <summary>
        /// Stays null unless SetPushResult is called or the session constructor gets
        /// pCacheCellsChanged = true.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> mhResult; // 2017-09-04.SelectTable函数进行数据库查询,记录查询结果,避免重新查询数据库
        public override DBMSTypes DBMSType2 { get; set; }

        private ESSignRcInfos m_oSignRcs; // 要签收的节点信息
        private bool m_bExpended;  // 是否已经扩充了。
        public string m_sFldsHasAuth; // 当前表单设了全允许权限的字段。
        public ESShareDocUpdStack m_oESShareDocUpdStack;
        /// <summary>
        /// Set from OpenRes.openTime when the record is opened, and from the database clock after
        /// each successful CaseSave.
        /// </summary>
        public DateTime m_dOpenTime; // 打开时间是动态的（后台的）。

        private Dictionary<string, string> m_hBarcodeTabs = new Dictionary<string, string>();

        public bool AppApplyConditionFormat = false;
        private WebContentHelper m_oWebContentHelper;
        private CESType_FillProp m_oFillProp;
        private JsCaseBook _JsCaseBook;
        public Dictionary<string, ESWebFormula> m_hFormulaCells = new Dictionary<string, ESWebFormula>(); // 保存表达式表，其他表的字段就不用每次都取此表了。
        public ESWebAllFormula m_hAllFormula = new ESWebAllFormula(); // 保存前端计算的表达式列表(如果与业务逻辑共用一套，客户端占用webserver资源很大，故独立出来)
        private cRules m_oRule = new cRules();
        private List<object> chartList = new List<object>();
        /// <summary>
        /// Built in Init over m_oLocalDba, so it exists as soon as either constructor returns.
        /// </summary>
        internal WebContentHelper moWebContentHelper
        {
            get
            {
                return m_oWebContentHelper;
            }
        }
        public ESRtTables EsTables
        {
            get
            {
                return this.m_oESTabs;
            }
        }

        /// <summary>
        /// Only valid once moTpRoot is set; CaseOpen and CaseNew build it only on the non-WPS path,
        /// and the session constructor only when thisBook.TpXml is non-empty.
        /// </summary>
        public string TpXml
        {
            get
            {
                return this.moTpRoot.OuterXml;
            }
        }
        /// <summary>
        /// Right after CaseOpen or CaseNew, moTpRoot_old is the same element as moTpRoot, so this
        /// returns the same XML as TpXml until the session constructor loads the two separately.
        /// </summary>
        public string TpXml_old
        {
            get
            {
                return this.moTpRoot_old.OuterXml;
            }
        }

        public  CaseBookInfo GetBookProp
        {
            get
            {
                return this.thisBook;
            }
        }
        /// <summary>
        /// Same object as Tabs; EsTables and rtTables likewise both return m_oESTabs.
        /// </summary>
        internal XlTables xlTables
        {
            get
            {
                return this.m_oTabs;
            }
        }
        internal ESRtTables rtTables
        {
            get
            {
                return this.m_oESTabs;
            }
        }
        public XlTables Tabs
        {
            get
            {
                return this.m_oTabs;
            }
        }

        internal cRuleQrys RuleQrys
        {
            get
            {
                return this.m_oRuleQrys;
            }
        }
        public XmlElement BkRoot
        {
            get
            {
                return this.moBkRoot;
            }
        }

        public XmlElement GetTpRoot()
        {
            return this.moTpRoot;
        }

        public XmlElement GetTsNode()
        {
            return this.moTsNode;
        }

        private IDBAccessor _localDba;
        /// <summary>
        /// Created on first read, separately from m_oLocalDba built in Init, so this class holds
        /// two accessors to the same local database key.
        /// </summary>
        internal IDBAccessor localDba
        {
            get
            {
                if (_localDba == null)
                {
                    _localDba = DBHelper.CreateDba2Local(Util.localDbKey(m_conn), "");
                }
                return _localDba;
            }
        }

        private XlCaseBook _moBaseBook;
        /// <summary>
        /// Built once on first read by copying the current references to book data, book info,
        /// tables, local accessor and calculator; fields reassigned afterwards are not seen by the
        /// cached instance.
        /// </summary>
        internal XlCaseBook moBaseBook
        {
            get
            {
                if (_moBaseBook == null)
                {
                    _moBaseBook = new XlCaseBook();
                    _moBaseBook.m_oXlBookData = this.m_oXlBookData;
                    _moBaseBook.thisBook = this.thisBook;
                    _moBaseBook.m_oTabs = this.Tabs;
                    _moBaseBook.m_oDba = this.localDba;
                    _moBaseBook.moCalculator = this.moCalculator;
                }
                return _moBaseBook;
            }
        }

        /// <summary>
        /// Resource lookup for the message codes used in errMsg and in captions.
        /// </summary>
        System.Resources.ResourceManager mRm = EsWeb.Resources.res.ResourceManager;

        /// <summary>
        /// Leaves thisBook, m_oXlBookData and the tables null until CaseOpen or CaseNew fills them.
        /// </summary>
        public WebBookRepo(CESTypeConnState conn)
        {
            this.Init(conn);
        }

        /// <summary>
        /// Shares the push result with the calculator and starts an empty query-result cache,
        /// discarding any cached results.
        /// </summary>
        internal void SetPushResult(IPushResult result)
        {
            this.m_oPushResult = result;
            moCalculator.m_oPushResult = result;
            this.mhResult = new Dictionary<string, Dictionary<string, object>>();
        }

        // 用于刷新单元格格式等。
        public WebBookRepo(CESTypeConnState conn, SessionCaseBook sessionBk, bool pCacheCellsChanged = false)
        {
            // Init runs first because the lines below call Util.localDbKey(m_conn), which needs
            // m_conn set.
            this.Init(conn);

            this.thisBook = sessionBk.bookInfo;
            this.m_oXlBookData = sessionBk.xlBookData;
            this.m_oTabs = sessionBk.xlTables;
            ESRtTableRepo repo = new ESRtTableRepo();
            repo.Connect(this.m_conn, "", Util.localDbKey(m_conn));
            // The book info, cell data and table definitions come from the session object; only
            // the runtime tables are read again from the local database.
            this.m_oESTabs = repo.GetAll_Local(this.thisBook.RtId, DBHelper.CreateDba2Local(Util.localDbKey(m_conn), ""));

            // Replaces the push result Init created and adds a result cache, so cell changes made
            // during this request can be gathered.
            if (pCacheCellsChanged)
            {
                this.mhResult = new Dictionary<string, Dictionary<string, object>>();
                this.m_oPushResult = new EsWebPushResult();
            }

            // The old template is restored only when a current one exists; each is parsed into its
            // own document, so unlike right after CaseOpen the two roots are separate elements
            // here.
            if (!string.IsNullOrEmpty(this.thisBook.TpXml))
            {
                this.LoadTpRoot(this.thisBook.TpXml);

                if (!string.IsNullOrEmpty(this.thisBook.TpXml_old))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(this.thisBook.TpXml_old);

                    this.moTpRoot_old = doc.DocumentElement;
                }
            }
        }

        /// <summary>
        /// Shared by both constructors; m_oLocalDba must be created before WebContentHelper, which
        /// is built on top of it.
        /// </summary>
        private void Init(CESTypeConnState conn)
        {
            this.m_oPushResult = new EsWebPushResult();
            this.m_conn = conn;
            this.m_oLocalDba = DBHelper.CreateDba2Local(Util.localDbKey(m_conn), "");
            this.DBMSType2 = conn.dbmsType;
            this.m_oWebContentHelper = new WebContentHelper(this.m_oLocalDba);
        }

        /// <summary>
        /// Returns false with errMsg set on checkout, signature, file or save failures, and throws
        /// if the final check-in fails. saveTempWi = true means a temporary save: no upload file is
        /// produced and no check-in happens.
        /// </summary>
        public bool CaseSave(
            bool saveTempWi,
            string sNextWfts,
            ref string openIds,
            ref string savePrompt,
            // 2022-11-16,暂存时候，不要在ESView这边处理，应该返回参数前台来处理：目前没有下一环节时弹窗提交页面不能触发或者点弹窗未提交页面也会保存
            int hidMbHasNextTask,
            ref string errMsg,
            int userId = 0,
            string location = "",
            cTmp cTmp = null,
            bool keepTmpCheckout = false,
            CLDBCommon.DBAgent dbAgent = null,
            ESShareDocUpdStack updStack = null,
            string picNamesForShareDoc = "",
            string linkNamesForShareDoc = ""
        )
        {
            cESM oESM = new cESM();
            oESM.Connect(m_conn, "", Util.localDbKey(m_conn));
            bool bOk = false;
            // New records and shared documents skip the checkout test; for the rest, bOk false
            // means this session no longer holds the checkout, reported as R84099.
            if (!thisBook.IsNew && !thisBook.EnableShareDoc)
            {
                //如果已经检出了。提交的时候再检也未考虑之前可能被别人强制检入了
                if (!oESM.CheckoutState(thisBook.RcId, thisBook.WiId, m_conn.loginInfo.sesId, ref bOk))
                {
                    errMsg = oESM.ErrDescription;
                    return false;
                }
                if (!bOk)
                {
                    errMsg = mRm.GetString("R84099");
                    return false;
                }
            }
            string sShareChange = "";
            // The chosen next tasks are passed on only when the page reports a next task
            // (hidMbHasNextTask == 1); otherwise an empty list is sent.
            sNextWfts = hidMbHasNextTask == 1 ? sNextWfts : "";
            string atAuthUsers = "";
            // Signatures are saved before any file is built, so a signature failure leaves the
            // work directory untouched.
            if (!SaveSign())
            {
                errMsg = mRm.GetString("R84215");
                return false;
            }

            // 当前数据薄对应的工作目录
            string baseDir = m_conn.loginInfo.workDir + Path.DirectorySeparatorChar + thisBook.kk;
            string mbUploadPath = "";
            // Final saves of non-WPS books generate the upload file from the old template root; an
            // error message from CreateRcFile aborts the save after cleaning up.
            if (!saveTempWi && !thisBook.isWps)
            {
                string err = "";
                // 如果是宏压缩形式则这里是生成替代文件,否则不产生替代文件
                mbUploadPath = CreateRcFile(moTpRoot_old, baseDir, true, ref err, "", cTmp);
                if (!string.IsNullOrEmpty(err))
                {
                    DeleteRcFile(baseDir);
                    errMsg = err;
                    return false;
                }
            }

            // js版应该要把临时数据序列化到工作目录里面去;因为保存方法里面可能还需要用到相关信息。
            // 如果是js版,对应的应该是json数据、图片等。文件名与excel版的不一致！！！
            if (!saveTempWi && thisBook.isWps)
            {
                string str = Path.Combine(m_conn.loginInfo.workDir, thisBook.kk + "_");
                if (File.Exists(str))
                {
                    mbUploadPath = str + Path.GetExtension(thisBook.XlsFilePath);
                    File.Copy(str, mbUploadPath, true);
                    File.Delete(str);
                }
            }

            string rcId = "";
            string autoSaveFillRtfVal = "";
            // The main save; rcId returns the fields to refresh and sShareChange the work items to
            // notify, and mbUploadPath stays empty for temporary saves.
            if (!oESM.CaseSave(thisBook.kk, thisBook.RtId, thisBook.RcId, ref rcId, ref savePrompt, ref openIds,
                    ref sShareChange, ref atAuthUsers, ref autoSaveFillRtfVal, thisBook.IsNew, thisBook.WiId, thisBook.wftId,
                    thisBook.wftName, saveTempWi, userId, sNextWfts, thisBook.bWiIsReadOnly, mbUploadPath
                , location, false, dbAgent, updStack))
            {
                DeleteRcFile(baseDir);
                errMsg = oESM.ErrDescription;
                return false;
            }

            // A non-empty fill value is saved again through ESWebBook with the ToCaseOrg fill
            // type.
            if (!string.IsNullOrEmpty(autoSaveFillRtfVal))
            {
                // 表单填充值，需要保存组织参与，所以必须重新通过ESServer保存
                ESWebBook eb = new ESWebBook();
                eb.connect(this.m_conn);
                eb.ReSave(m_conn.db, autoSaveFillRtfVal, (int)ESCommonDefine.TmpFillType.ToCaseOrg, m_conn.loginInfo.appId);
            }
            // The update stack is stored before MakeUpdStackPicsForShareDoc, which reads this
            // field and appends picture and link entries to it.
            this.m_oESShareDocUpdStack = updStack;
            this.MakeUpdStackPicsForShareDoc(picNamesForShareDoc, linkNamesForShareDoc);

            DateTime dToday = System.DateTime.Today;
            DateTime dNow = System.DateTime.Now;
            // Starts from the local clock and then takes the database server's date and time.
            DBHelper.GetSysDate(DBHelper.CreateDba(m_conn, ""), ref dToday, ref dNow);
            this.m_dOpenTime = dNow;// 为了性能，某些时候需要后台一直保持打开时间，不需要刷新前端显示这个时间
            //查看页面,共享文档也要存储批注图片到数据库
            if (thisBook.EnableShareDoc)
            {
                if (!string.IsNullOrEmpty(picNamesForShareDoc) || !string.IsNullOrEmpty(linkNamesForShareDoc))
                {
                    ESShareDocRepo shareDocRepo = new ESShareDocRepo();
                    shareDocRepo.Connect(m_conn);
                    shareDocRepo.Update(m_oESShareDocUpdStack);
                }
            }
            if (thisBook.IsNew) thisBook.IsNew = false; // 2013-09-12.如果是只暂存不提交，这里是不会进入CaseBookDisplay.aspx页面的，极有可能会产生重复的记录，把IsNew这里修改为false,当然如果是提交工作项就会进入这个页面

            // On success the working directory is removed here, just as on each failure path
            // above.
            DeleteRcFile(baseDir);

            // 如果自动取数有表达式,则进行计算
            if (!string.IsNullOrEmpty(rcId))
            {
                if (!thisBook.isWps)
                {
                    this.showDataOnFlds(flds: rcId, CallByOpenCase: false);
                }
                else
                {
                    new WpsRules(this, m_conn).FillDataWithLocalDb(rcId, false, false);
                }
            }
            // 执行规则完成之后保存退回信息和记录退回提交信息(包括退回提交的状态变化信息)
            if (!saveTempWi)
            {
                // 先清除本身的工作项的临时，再签入
                if (!string.IsNullOrEmpty(thisBook.WiId) && !oESM.CheckIn(thisBook.RcId, thisBook.WiId))
                {
                    throw new Exception(oESM.ErrDescription);
                }

                Pubfunc.f_appItemToList(thisBook.WiId, ref sShareChange, ",", false);
                ImMsg.SendWiMsg2ESServer(m_conn, sShareChange);
            }
            else if (keepTmpCheckout)
            {
                DateTime mdOpenTime = System.DateTime.Now;
                if (!oESM.CheckOut(ref mdOpenTime, false, ref thisBook.RcId, ref thisBook.WiId))
                {
                    errMsg = oESM.ErrDescription;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds one picture entry per matching case_pic row and one link entry per matching
        /// case_link row to the shared-document update stack, then writes the whole list back as
        /// JSON.
        /// </summary>
        private void MakeUpdStackPicsForShareDoc(string picNamesForShareDoc, string linkNamesForShareDoc)
        {
            // Does nothing without a stack or without any names.
            if (m_oESShareDocUpdStack == null) return;
            if (string.IsNullOrEmpty(picNamesForShareDoc) && string.IsNullOrEmpty(linkNamesForShareDoc)) return;

            cESParams parms;
            IESRecordset rec;
            List<tUpdInfo> tUpdInfos = new List<tUpdInfo>();
            string updStack = m_oESShareDocUpdStack.UpdStack;
            // Existing entries are kept, so new entries are appended after them.
            if (!string.IsNullOrEmpty(updStack))
            {
                tUpdInfos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<tUpdInfo>>(updStack);
            }
            if (!string.IsNullOrEmpty(picNamesForShareDoc))
            {
                parms = new cESParams();
                DBHelper.SetCol(ref parms, "kk", this.thisBook.kk, ESDataTypes.eTypeChar);
                // Several names become an IN list: quotes are doubled and commas turned into
                // "','", e.g. "a,b" gives "('a','b')"; a single name is matched by equality.
                if (picNamesForShareDoc.Contains(","))
                {
                    picNamesForShareDoc = "('" + picNamesForShareDoc.Replace("'", "''").Replace(",", "','") + "')";
                    DBHelper.SetCol(ref parms, "name", picNamesForShareDoc, ESDataTypes.eTypeChar, false, " in ", true);
                }
                else
                {
                    DBHelper.SetCol(ref parms, "name", picNamesForShareDoc, ESDataTypes.eTypeChar);
                }
                rec = m_oLocalDba.SelectTable("case_pic", "no,rtfId,sh,r,c", parms, "", "", "");
                using (rec)
                {
                    while (!rec.eof)
                    {
                        XlRng rng = new XlRng();
                        // Row, column and sheet come from the record with 1 as the default; -1 is
                        // passed for the end row and column.
                        rng.SetRng(rec.get_fieldsInt("r", 1), rec.get_fieldsInt("c", 1), -1, -1, rec.get_fieldsInt("sh", 1));
                        object[,] val = new object[1, 1];
                        val[0, 0] = rec.get_fieldsText("no");
                        tUpdInfos.Add(new tUpdInfo()
                        {
                            Rng = rng,
                            Bt = CESEnum_BaseType.ePic,
                            Val = val,
                            fId = rec.get_fieldsInt("rtfId", 0),
                            Lock = thisBook.LockSyncData || Util.GetCell(m_oXlBookData.cells, rng.sheetIdx, rng.r1, rng.c1).s == "-1"
                        });
                        rec.MoveNext();
                    }
                }
            }
            if (!string.IsNullOrEmpty(linkNamesForShareDoc))
            {
                parms = new cESParams();
                DBHelper.SetCol(ref parms, "kk", this.thisBook.kk, ESDataTypes.eTypeChar);
                if (linkNamesForShareDoc.Contains(","))
                {
                    linkNamesForShareDoc = "('" + linkNamesForShareDoc.Replace("'", "''").Replace(",", "','") + "')";
                    // Links are matched on the key rtfId_r_c, e.g. rtfId 5, row 3, column 2 is
                    // "5_3_2".
                    DBHelper.SetCol(ref parms, @"[rtfId]||'_'||[r]||'_'||[c]", linkNamesForShareDoc, ESDataTypes.eTypeChar, false, " in ", true);
                }
                else
                {
                    DBHelper.SetCol(ref parms, @"[rtfId]||'_'||[r]||'_'||[c]", linkNamesForShareDoc, ESDataTypes.eTypeChar);
                }
                rec = m_oLocalDba.SelectTable("case_link", "no,rtfId,sh,r,c", parms, "", "", "");
                using (rec)
                {
                    while (!rec.eof)
                    {
                        XlRng rng = new XlRng();
                        rng.SetRng(rec.get_fieldsInt("r", 1), rec.get_fieldsInt("c", 1), -1, -1, rec.get_fieldsInt("sh", 1));
                        object[,] val = new object[1, 1];
                        val[0, 0] = rec.get_fieldsText("no");
                        tUpdInfos.Add(new tUpdInfo()
                        {
                            Rng = rng,
                            Bt = CESEnum_BaseType.eLink,
                            Val = val,
                            fId = rec.get_fieldsInt("rtfId", 0),
                            Lock = thisBook.LockSyncData || Util.GetCell(m_oXlBookData.cells, rng.sheetIdx, rng.r1, rng.c1).s == "-1"
                        });
                        rec.MoveNext();
                    }
                }
            }
            // Replaces the stack with the old entries plus the new ones.
            m_oESShareDocUpdStack.UpdStack = Newtonsoft.Json.JsonConvert.SerializeObject(tUpdInfos);
        }

        /// <summary>
        /// Sets workflow permission flags on the book from its task; skipped when there is no work
        /// item or the book is read-only. Returns false with m_err set if the task cannot be read.
        /// </summary>
        private bool GetWiTaskInfo_(ref CaseBookInfo thisBook)
        {
            #region 取工作项任务信息
            if (!string.IsNullOrWhiteSpace(thisBook.WiId) && !thisBook.IsReadOnly)
            {
                cWorkflowRepo wfRepo = new cWorkflowRepo();
                wfRepo.Connect(m_oLocalDba);
                cWfTask wfTask = wfRepo.GetOneTask(thisBook.wftId);
                if (wfRepo.ErrNumber != 0)
                {
                    m_err = wfRepo.ErrInfo;
                    return false;
                }

                // Temporary saves are allowed for every task co-manner except eNoCompeteWi.
                if (wfTask.Flag != CESEnum_wftaskCoManner.eNoCompeteWi)
                    thisBook.CanSaveTempWi = true;

                if (wfTask.NoTempSave) thisBook.NoTempSave = true;

                //退回任务选项
                if (!thisBook.IsNew && wfTask.CanReturn && thisBook.isFirst != 2)
                    thisBook.CanUntreadWi = true;

                // 工作项第一次编辑时，按钮名称应为“提交”
                if (!thisBook.IsNew)
                    thisBook.IsNewWi = !thisBook.WiIsTempSaved;

                if (wfTask.SaveCaption.Length > 0)
                {
                    thisBook.BtnSaveCaption = wfTask.SaveCaption;
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Read-only wins over new, new over query-only, and anything else is an edit; e.g. a new
        /// editable book for template "T" gets the default "填报: T".
        /// </summary>
        private string GetCaption_(string tmpName)
        {
            if (thisBook.IsReadOnly)
            {
                return VBFuncs.GetString(mRm, "R80404", "查看") + ": " + tmpName;
            }
            if (thisBook.IsNew)
            {
                return VBFuncs.GetString(mRm, "R80755", "填报: ") + tmpName;
            }
            if (thisBook.QryOnly)
            {
                return VBFuncs.GetString(mRm, "R80366", "查询: ") + tmpName;
            }
            return VBFuncs.GetString(mRm, "R80257", "编辑") + ": " + tmpName;
        }

        /// <summary>
        /// Opens an existing record: marks it open, loads it through cESM, then builds the book
        /// state in the order described at the top. Returns false with m_err set (and NfsErr on
        /// load failure) without throwing.
        /// </summary>
        public bool CaseOpen(
            string rcId,
            string wiId = "",
            bool onlyShowCompletedFlds = false,
            string lastKK = "",
            Dictionary<string, ArrayList> TransPara = null,
            bool IsReadOnly = true,
            bool isLink = false,
            bool isNotice = false,
            bool getFile = false,
            string localPath = "",
            bool ignoreNfsErr = false,
            bool forExport = false,
            cESM esm = null,
            bool enableShareDoc = false,
            bool noCheckAuth = false)// 相关盖红章, isLink/isNotice
        {
            cOpenResult OpenRes = new cOpenResult();

            cESM oESM = null;
            // A caller-supplied cESM is reused; otherwise a new one is connected to the local
            // database key.
            if (esm != null)
                oESM = esm;
            else
            {
                oESM = new cESM();
                oESM.Connect(m_conn, "", Util.localDbKey(m_conn));
            }
            bool bOk = false;
            if (!oESM.MarkOpen(rcId, wiId, IsReadOnly, ref bOk))
            {
                m_err = oESM.ErrInfo;
                return false;
            }
            this.thisBook = new CaseBookInfo();
            this.thisBook.RcId = rcId;
            this.thisBook.WiId = wiId;
            this.thisBook.IsReadOnly = IsReadOnly;
            this.thisBook.IsNotice = isNotice;
            this.thisBook.IsLink = isLink;
            // WPS logins are hidden and use the JsCaseBook path, except when exporting, where
            // forExport forces the non-WPS path.
            this.thisBook.Visible = m_conn.loginInfo.loginType != CESEnum_LoginType.eWps;
            this.thisBook.isWps = m_conn.loginInfo.loginType==CESEnum_LoginType.eWps&&!forExport;
            this.thisBook.IsNew = false;//add on 2022-1-8  公开公告链接查看特殊情况isnew需reset 否则填充值数据有误
            // 是否有传递参数
            if (TransPara != null)
                thisBook.hasTransData = true;
            // 查看 || 公开链接 || 流程申请 ||非登录状态公开链接，绕过权限检查
            if (!oESM.CaseOpen(ref OpenRes, rcId, this.thisBook.IsReadOnly,
                this.thisBook.WiId,
                (this.thisBook.IsNotice || this.thisBook.IsLink || noCheckAuth),
                onlyShowCompletedFlds, getFile, localPath, false, ignoreNfsErr, enableShareDoc))
            {
                this.thisBook.NfsErr = OpenRes.nfsErr;
                m_err = oESM.ErrInfo;
                return false;
            }

            this.thisBook.RtId = OpenRes.rtId; 
            bool isFromFile = OpenRes.withFile;
            this.thisBook.kk = OpenRes.kk;
            this.thisBook.wftId = OpenRes.wftId;
            this.thisBook.wftName = OpenRes.wftName;
            this.thisBook.piId = OpenRes.piId;
            string lockFlds = OpenRes.lockFlds;
            string hideFlds = OpenRes.hideFlds;
            this.thisBook.WiIsTempSaved = OpenRes.wiIsTempSaved;
            this.thisBook.isFirst = OpenRes.isFirst; // 工作项是否第一次编辑
            this.thisBook.bLogoutAfterCommit = OpenRes.logoutAfterCommit;
            this.thisBook.bSaveRetData = OpenRes.saveRetData;
            this.thisBook.bWiIsReadOnly = OpenRes.taskReadOnly;
            this.thisBook.XlsFilePath = OpenRes.fileName;
            this.thisBook.CaseLocked = OpenRes.locked; // 2021-09-29
            string processedValsToClt = OpenRes.changedFlds;
            this.m_dOpenTime = OpenRes.openTime;

            // 一定要先获取临时表单信息
            if (!this.GetTmpDesignInfo(false, null))
            {
                return false;
            }

            // Empty containers only; MakeArrv or JsCaseBook.ShowData fills them later.
            this.m_oXlBookData = new XlBookData()
            {
                kk = this.thisBook.kk,
                tmpName = m_oTmp.RtName,
                caption = GetCaption_(m_oTmp.RtName),
                cells = new List<List<List<cell>>>(),
                sheets = new List<sheet>(),
                cssLst = new Dictionary<string, cssXl>(),
                cssFonts = new Dictionary<string, cssfont>(),
                cssBorders = new Dictionary<string, cssborder>()
            };

            if (!GetWiTaskInfo_(ref thisBook)) return false;

            bool hasTransDataFlds = false;
            // 传递参数处理
            this.ProcTransData_(ref processedValsToClt, this.thisBook.RtId, lastKK, ref hasTransDataFlds, TransPara);

            Dictionary<int, string> sheetNames = new Dictionary<int, string>();
            // js版不需要moTpRoot
            if (!thisBook.isWps)
            {
                if (!this.MakeTpRoot_(ref this.moTpRoot, sheetNames))
                {
                    return false; // m_err 已经在函数里被设置。
                }
                // Same element, not a copy; CaseSave later builds the upload file from this root.
                this.moTpRoot_old = this.moTpRoot;

                XmlElement View = null;
                if (thisBook.Visible)
                {
                    this.ProcView_(ref View, hasTransDataFlds, lockFlds, hideFlds);
                }
                // Stored on the book info so the session constructor can restore both roots on
                // later requests.
                this.thisBook.TpXml = this.TpXml;
                this.thisBook.TpXml_old = this.TpXml_old;
                // 2019-09-04. 是否禁止某些附加功能由模板决定，与操作权限无关
                this.thisBook.StsXmlToJson = JsonConvert.SerializeXmlNode(this.moStsRoot).Replace("\"@", "\"");
            }

            this.GetTables();
            this.GetAutoSaveFillRtfValFromLocal();

            //显示单元格数据:必须是在单元格格式设置好之后
            if (!thisBook.isWps)
            {
                // On open no changed fields are passed; CaseNew passes the processed values
                // instead.
                this.MakeArrv(sheetNames, ChangedFlds: "");
                XmlElement ts = (XmlElement)(((XmlNode)moTpRoot).SelectSingleNode("ts"));
                String doRule = "";
                // The rules found here, as a comma-separated list, run under the event "PageLoad"
                // for visible books and "autofilling" otherwise.
                Rules.GetOpenDoRule_(ref m_oRuleQrys, this.thisBook, ts, out doRule, processedValsToClt);
                //精灵规则中有指向本模板的规则
                if (doRule.Length > 0)
                {
                    this.ApplyRules(
                        this.thisBook.Visible ? "PageLoad" : "autofilling",
                        new List<string>(doRule.Split(',')), null, -1, -1, -1, false, false);
                }
            }
            else
            {
                //jsCaseBook组装
                this.JsCaseBook.ShowData(lockFlds, hideFlds, processedValsToClt);
                this.WpsInitPrtAcl();//后台控制功能菜单

                // The WPS path reports each signature field with its validity in the data sent to
                // the client.
                foreach (XlTable xltable in this.m_oTabs.Tables) //取签名
                {
                    foreach (XlField xlfld in xltable.Flds)
                    {
                        if (xlfld.IsSignature)
                        {
                            this.JsCaseBook.m_oDataToCln.signs.Add(new Sign()
                            {
                                fldId = xlfld.fldId,
                                valid = validSign(xlfld)
                            });
                        }
                    }
                }
            }

            // Runs on both paths; InitRules_ is needed by JsCaseBook as well.
            this.FillSignature();
            this.SetBindFldVal();
            this.InitRules_(); //所有模式都需要初始化规则，否则传入为defaultinput属性，jsCaseBook后台方法需要的是rules，为了尽量少改动原来代码
            // 下拉列表和复选框的选项
            m_oXlBookData.cboDatas = localDB.GetCboDatas(m_oLocalDba, this.thisBook.kk);
            // Form control data is loaded only for feature level 7 and above.
            if (m_conn.loginInfo.feature >= 7)
            {
                m_oXlBookData.formControlDatas = localDB.GetFormControlDatas(m_oLocalDba, this.thisBook.kk);
            }
            return true;
        }

        /// <summary>
        /// Creates a record through cESM.CaseNew and builds the same state as CaseOpen, with
        /// passed-in values applied as changed cells. Returns false with m_err set; recent use is
        /// recorded last and only after success.
        /// </summary>
        public bool CaseNew(
            string rtId, string lastKK = "", Dictionary<string, ArrayList> TransPara = null, bool isLink = false,
            int userId = 0, int recentUseNum = 0, bool isWps = false, cESM esm = null, cUserTmpAcl userTmpAcl = null, int wftId = 0)
        {
            cESM oESM = null;
            if (esm != null)
                oESM = esm;
            else
            {
                oESM = new cESM();
                oESM.Connect(m_conn, "", Util.localDbKey(m_conn));
            }

            // isWps follows the login type alone; Visible is false for WPS logins.
            this.thisBook = new CaseBookInfo() { RtId = rtId, IsLink = isLink, Visible = m_conn.loginInfo.loginType != CESEnum_LoginType.eWps, isWps = m_conn.loginInfo.loginType == CESEnum_LoginType.eWps };
            // 是否有传递参数
            if (TransPara != null)
                thisBook.hasTransData = true;

            string rcId = ""; string wiId = ""; string piId = ""; string wftName = ""; string kk = "";
            string fileName = ""; string lockFlds = ""; string hideFlds = ""; string processedValsToClt = "";
            string taskConfirmInfo = "";
            // wftId is passed by ref here, so the value passed in is overwritten by
            // cESM.CaseNew.
            if (!oESM.CaseNew(rtId, ref fileName, ref rcId, ref wiId, ref piId, ref wftId,
                ref wftName, ref kk, ref lockFlds, ref hideFlds, ref processedValsToClt, ref this.thisBook.bLogoutAfterCommit, userId, taskConfirmInfo))
            {
                m_err = oESM.ErrInfo;
                return false;
            }
            this.thisBook.wftId = wftId;
            this.thisBook.RcId = rcId;
            this.thisBook.WiId = wiId;
            this.thisBook.piId = piId;
            this.thisBook.wftName = wftName;
            this.thisBook.kk = kk;
            this.thisBook.XlsFilePath = fileName;
            // 一定要先获取临时表单信息
            if (!this.GetTmpDesignInfo(true, userTmpAcl))
            {
                return false;
            }

            this.m_oXlBookData = new XlBookData()
            {
                kk = this.thisBook.kk,
                tmpName = m_oTmp.RtName,
                caption = GetCaption_(m_oTmp.RtName),
                cells = new List<List<List<cell>>>(),
                sheets = new List<sheet>(),
                cssLst = new Dictionary<string, cssXl>(),
                cssFonts = new Dictionary<string, cssfont>(),
                cssBorders = new Dictionary<string, cssborder>(),
            };

            if (!GetWiTaskInfo_(ref thisBook)) return false;

            // 传递参数处理
            bool hasTransDataFlds = false;
            this.ProcTransData_(ref processedValsToClt, rtId, lastKK, ref hasTransDataFlds, TransPara);
            Dictionary<int, string> sheetNames = new Dictionary<int, string>();
            // js版不需要moTpRoot
            if (!thisBook.isWps)
            {
                if (!this.MakeTpRoot_(ref this.moTpRoot, sheetNames))
                {
                    return false; // m_err 已经在函数里被设置。
                }
                this.moTpRoot_old = this.moTpRoot;

                XmlElement View = null;
                if (thisBook.Visible)
                {
                    this.ProcView_(ref View, hasTransDataFlds, lockFlds, hideFlds);
                }
                this.thisBook.TpXml = this.TpXml;
                this.thisBook.TpXml_old = this.TpXml_old;
                // 2019-09-04. 是否禁止某些附加功能由模板决定，与操作权限无关
                this.thisBook.StsXmlToJson = JsonConvert.SerializeXmlNode(this.moStsRoot).Replace("\"@", "\"");
            }

            this.GetTables();

            if (!thisBook.isWps)
            {
                // Processed values go in as changed fields, so passed-in data shows in the new
                // grid.
                this.MakeArrv(sheetNames, processedValsToClt);
                XmlElement ts = (XmlElement)(((XmlNode)moTpRoot).SelectSingleNode("ts"));
                String doRule;
                Rules.GetOpenDoRule_(ref m_oRuleQrys, this.thisBook, ts, out doRule, processedValsToClt);
                //精灵规则中有指向本模板的规则
                if (doRule.Length > 0)
                {

                    this.ApplyRules(
                        this.thisBook.Visible ? "PageLoad" : "autofilling",
                        new List<string>(doRule.Split(',')), null, -1, -1, -1, false, false);
                }
            }
            else
            {
                //jsCaseBook组装
                this.JsCaseBook.ShowData(lockFlds, hideFlds, processedValsToClt);
                this.WpsInitPrtAcl();//后台控制功能菜单
            }
            //取电子印章 

            this.FillSignature();
            this.SetBindFldVal();
            this.InitRules_();
            m_oXlBookData.cboDatas = localDB.GetCboDatas(m_oLocalDba, this.thisBook.kk);
            if (m_conn.loginInfo.feature >= 7)
            {
                m_oXlBookData.formControlDatas = localDB.GetFormControlDatas(m_oLocalDba, this.thisBook.kk);
            }

            // Recent use is saved only for a positive count.
            if (recentUseNum > 0)
                oESM.SaveURecent(m_conn.loginInfo.userId, Enum_URecType.eTab, rtId, recentUseNum);
            return true;
        }

        /// <summary>
        /// Puts the user's signature picture into empty signature cells of single-style tables.
        /// Runs only at feature level 5 and above and only for editable books.
        /// </summary>
        private void FillSignature()
        {
            try
            {
                if (m_conn.loginInfo.feature < 5) return;
                if (thisBook.IsReadOnly || thisBook.bWiIsReadOnly || thisBook.QryOnly) return;

                ESSignatureRepo repo = new ESSignatureRepo();
                repo.Connect(m_conn);
                var sigs = repo.GetUserSign(m_conn.loginInfo.userId);
                if (sigs.Count == 0)
                    return;

                ESSignature sig = null;
                // The first signature with a file path is used, and its path is rewritten to a
                // relative one on that object.
                foreach (ESSignature tmp in sigs)
                {
                    if (tmp.SignatureFilePath != "")
                    {
                        sig = tmp;
                        sig.SignatureFilePath = Util.MakeRelative(sig.SignatureFilePath);
                        break;
                    }
                }
                if (sig == null)
                    return;

                // The relative path is resolved under the application root; the picture name is
                // the file name of that path.
                string srcFile = Util.MapPath("~/" + sig.SignatureFilePath);
                string picName = Path.GetFileName(srcFile);

                foreach (XlTable tab in this.Tabs)
                {
                    foreach (XlField fld in tab.Flds)
                    {
                        // Only fields flagged as signatures that also use the signature control
                        // type are filled.
                        if (fld.IsSignature && fld.CtlType == CESxlEnum_ctlType.eXlSignature)
                        {
                            int sheetIdx = fld.sheetId - 1;
                            if (tab.Style == CESEnum_TabStyle.eSingle)
                            {
                                // Field ranges and sheetId are 1-based and the grid is 0-based,
                                // e.g. sheetId 1, r1 3, c1 2 means cells[0][2][1].
                                int row = fld.Rng.r1 - 1;
                                int col = fld.Rng.c1 - 1;
                                cell cell = m_oXlBookData.cells[sheetIdx][row][col];
                                //开始赋值
                                if (string.IsNullOrEmpty(cell.v))
                                {
                                    //格式：pic,sheetIdx,r(从0开始的行号),c(0起始列号),溢出信息,文件路径,base64编码
                                    //前后台传递，前后台拼接，就是为了前后台均能通用（不依赖于客户端的info值）
                                    if (cell.s == "7")
                                    {
                                        // Only an empty cell with style code "7" is filled: the
                                        // file is registered, the cell gets the picture name and
                                        // relative path, and the field is linked to the signature
                                        // id.
                                        UpdateFile("pic", sheetIdx, row, col, picName, srcFile, "");
                                        cell.v = picName;
                                        cell.src = sig.SignatureFilePath;
                                        this.SetSignContent(fld.fldId, sig.SignId);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For editable books, runs FldPropBind on every cell of fields that have cell-type
        /// property binds; fillFlds restricts the work to fields whose LocalName is in that list,
        /// and an empty value means all fields.
        /// </summary>
        public void SetBindFldVal(string fillFlds = "")
        {
            try
            {
                if (thisBook.IsReadOnly) return;

                // These login types pass a fresh empty list to FldPropBind; any other login type
                // passes null.
                bool canAutoFilling = m_conn.loginInfo.loginType == CESEnum_LoginType.eWeb ||
                    m_conn.loginInfo.loginType == CESEnum_LoginType.eWechat ||
                    m_conn.loginInfo.loginType == CESEnum_LoginType.eDing ||
                    m_conn.loginInfo.loginType == CESEnum_LoginType.ePDA ||
                    m_conn.loginInfo.loginType == CESEnum_LoginType.eWps ||
                    m_conn.loginInfo.loginType == CESEnum_LoginType.eWeixin ||
                    m_conn.loginInfo.loginType == CESEnum_LoginType.eWebCore;
                int iSheetIdx;
                int iRow;
                int iCol;
                foreach (XlTable tab in this.m_oTabs.Tables)
                {
                    foreach (XlField fld in tab.Flds)
                    {
                        if (string.IsNullOrEmpty(fillFlds) || Pubfunc.ItemExists(fld.LocalName, fillFlds))
                        {
                            if (fld.PropBinds != null && fld.PropBinds.Count > 0)
                            {
                                iSheetIdx = fld.sheetId - 1;
                                iRow = fld.Rng.r1 - 1;
                                iCol = fld.Rng.c1 - 1;
                                foreach (ESRtFldPropBind oBind in fld.PropBinds)
                                {
                                    if (oBind.Type == FldPropType.cell)
                                    {
                                        // Single tables bind one cell, horizontal ones each row
                                        // from r1 to r2 in column c1, vertical ones each column
                                        // from c1 to c2 in row r1; e.g. rows 2 to 4 give grid rows
                                        // 1, 2 and 3.
                                        if (tab.Style == CESEnum_TabStyle.eSingle)
                                        {
                                            object curval = this.m_oXlBookData.cells[iSheetIdx][iRow][iCol].v;
                                            // The last argument is true only when specific fields
                                            // were requested.
                                            this.FldPropBind(iSheetIdx, iRow, iCol, canAutoFilling ? new List<string>() : null, 0, 0, !string.IsNullOrEmpty(fillFlds));
                                        }
                                        else if (tab.Style == CESEnum_TabStyle.eHorizontal)
                                        {
                                            for (int r = fld.Rng.r1; r <= fld.Rng.r2; r++)
                                            {
                                                object curval = this.m_oXlBookData.cells[iSheetIdx][r - 1][iCol].v;
                                                this.FldPropBind(iSheetIdx, r - 1, iCol, canAutoFilling ? new List<string>() : null, 0, 0, !string.IsNullOrEmpty(fillFlds));
                                            }
                                        }
                                        else if (tab.Style == CESEnum_TabStyle.eVertical)
                                        {
                                            for (int c = fld.Rng.c1; c <= fld.Rng.c2; c++)
                                            {
                                                object curval = this.m_oXlBookData.cells[iSheetIdx][iRow][c - 1].v;
                                                this.FldPropBind(iSheetIdx, iRow, c - 1, canAutoFilling ? new List<string>() : null, 0, 0, !string.IsNullOrEmpty(fillFlds));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
