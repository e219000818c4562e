/*
 * Exports a spreadsheet template, Word template or dashboard, together with any dependent
 * templates, into a set of named memory streams, and imports such a set back into the connected
 * database. The set holds one encrypted XML manifest (.esx), the template files, optional data
 * workbooks (.esd), pictures and work-directory resources. On export, ExportXmlNode adds one Tmp
 * element per template id under a shared root, using TmpSpec, TmpWordSpec or DashBoardSpec, and
 * each of these adds files through AddFile. On import, the manifest is decrypted and user scopes
 * are remapped. Each template is then imported in two passes: first its definition, tables and
 * data, then its views, rules, workflow and related parts, which read the rtId that the first pass
 * stored on each node. Log lines, errors and progress go to the events, and the files dictionary,
 * the cached lists and the scratch XmlDocument are instance state shared by every call.
 */
using CLDBCommon;
using VeltaTra;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows;
using System.Xml;

namespace EsWeb.Utility
{
    /// <summary>
    /// Holds the connection, the long-lived repositories and the name-to-stream file set for one
    /// export or import run; the same instance carries that state between calls.
    /// </summary>
    public class ExportTmp
    {
        /// <summary>
        /// Receives a (title, message) pair for each reported step; both AddExportResult and
        /// AddImportResult raise it.
        /// </summary>
        public event Action<string, string> LogAction;

        /// <summary>
        /// Receives error text. When it has a subscriber, EchoError reports through it and the
        /// calling method carries on; without one, EchoError throws.
        /// </summary>
        public event Action<string> ErrorAction;

        /// <summary>
        /// Raised by AddFile with each file name and stream as the file is added to the set.
        /// </summary>
        public event Action<string, MemoryStream> FileAction;

        /// <summary>
        /// Receives the progress value computed by UpdProg, which is the current progress fraction
        /// scaled by 99 and truncated.
        /// </summary>
        public event Action<int> ProgressAction;

        /// <summary>
        /// 资源管理器
        /// </summary>
        private ResourceManager mRm = Resources.res.ResourceManager;

        /// <summary>
        /// 文件名
        /// </summary>
        public string Name = "";

        /// <summary>
        /// 导出的所有文件
        /// </summary>
        private Dictionary<string, MemoryStream> files = new Dictionary<string, MemoryStream>();

        /// <summary>
        /// Word template repository; ExportXmlNode caches its GetAll result in m_oWords, and
        /// CheckUnique calls GetAll again for each check.
        /// </summary>
        private ESTmpWordRepo m_oWordRepo = new ESTmpWordRepo();

        /// <summary>
        /// Main template repository, used for template definitions, template files, sheets,
        /// dependent views and CSS on export, and for SaveCss on import.
        /// </summary>
        private cTmpRepo m_oRtRepo = new cTmpRepo();

        /// <summary>
        /// List of all Word templates, loaded on first use by ExportXmlNode and kept for the life
        /// of the instance, so templates added later are not seen by this instance.
        /// </summary>
        private ESTmpWords m_oWords = null;

        /// <summary>
        /// Print property repository; TmpSpec re-initialises it for each template before loading
        /// and reading its properties.
        /// </summary>
        private ESSheetPropRepo m_oPrtPropRepo = new ESSheetPropRepo();

        /// <summary>
        /// Second template repository; ImportWebCss uses it for pictures and CheckUnique uses it to
        /// list existing templates.
        /// </summary>
        private cTmpRepo m_oTmpRepo = new cTmpRepo();

        /// <summary>
        /// Scratch document that every XML fragment is created in or loaded into. Root elements
        /// come from CreateElement and loaded fragments are moved under them, so every node shares
        /// this owner document; XmlNode.AppendChild rejects a node owned by another XmlDocument
        /// unless it is first passed through ImportNode.
        /// </summary>
        private XmlDocument m_oXml = new XmlDocument();

        /// <summary>
        /// Dashboard repository used to list dashboards, load one by id and find its dependent
        /// views.
        /// </summary>
        private ESBIDashBoardRepo m_oDashBoardRepo = new ESBIDashBoardRepo();

        /// <summary>
        /// List of all dashboards, loaded on first use by ExportXmlNode and kept like m_oWords.
        /// </summary>
        private ESBIDashBoards m_oDashBoards = null;

        /// <summary>
        /// Key passed to EncryptSM4 in Export and to DecryptSM4 or Decrypt3 in GetEsx; the export
        /// and import sides must use the same value, or GetEsx cannot read the manifest.
        /// </summary>
        private const string cstTmpExportEncrpytedKey = "TMP_EXPORT_KEY_PLACEHOLDER";
        /// <summary>
        /// 数据服务器连接
        /// </summary>
        private CESTypeConnState st;

        /// <summary>
        /// Stores the connection and connects the five long-lived repositories; every other
        /// repository in this class is created and connected inside the method that uses it.
        /// </summary>
        public ExportTmp(CESTypeConnState st)
        {
            this.st = st;
            // Each repository is connected with the same connection and two empty strings, the
            // pattern used for every repository in this class.
            m_oTmpRepo.Connect(st, "", "");
            m_oRtRepo.Connect(st, "", "");
            m_oWordRepo.Connect(st, "", "");
            m_oPrtPropRepo.Connect(st, "", "");
            m_oDashBoardRepo.Connect(st, "", "");
        }

        /// <summary>
        /// Looks up a resource string by code, falling back to defaultText, then fills '@'
        /// placeholders from args in order. Each arg replaces the first '@' still present, so extra
        /// args are ignored and extra placeholders stay as they are; a null arg inserts nothing.
        /// </summary>
        private string LoadResString(string code, string defaultText = "", params object[] args)
        {
            string t = Util.GetString(mRm, code, defaultText);
            if (args.Length > 0)
            {
                foreach (var arg in args)
                {
                    if (t.IndexOf("@") >= 0)
                    {
                        // Example: text "保存视图 @ 出错" with arg "V1" is cut around the first '@' and
                        // becomes "保存视图 V1 出错".
                        t = t.Substring(0, t.IndexOf("@")) + arg?.ToString() + t.Substring(t.IndexOf("@") + 1);
                    }
                }
            }
            return t;
        }

        /// <summary>
        /// Adds the stream to the shared set and then notifies FileAction. Dictionary.Add throws
        /// ArgumentException if a file of the same name is already in the set.
        /// </summary>
        private void AddFile(string name, MemoryStream ms)
        {
            files.Add(name, ms);
            FileAction?.Invoke(name, ms);
        }

        /// <summary>
        /// Builds a workbook of the records for the standards that the template's fields use when
        /// their StdType is AutoIdRec, or returns null when no field uses that type.
        /// </summary>
        private MemoryStream ExportAutoId(ESRtTables tabs)
        {
            var repo = new ESStdAutoIdRepo();
            repo.Connect(st, "", "");
            List<int> std = new List<int>();
            foreach (ESRtTable t in tabs)
            {
                foreach (ESRtField f in t.Fields.Where(t => t.StdType == CESEnum_StdType.AutoIdRec))
                {
                    std.Add(f.StdId);
                }
            }
            // Distinct ids joined with commas; for example, fields with StdId 3, 5 and 3 give
            // "3,5". An empty result means no such field, so the method stops before querying.
            string stdStr = String.Join(",", std.Distinct());
            if (string.IsNullOrEmpty(stdStr))
            {
                return null;
            }
            // The comma list is passed as one argument, and the result goes into a single sheet
            // named ES_IdRec.
            IESRecordset rs = repo.GetIdRecRecords(stdStr);

            DataSet ds = new DataSet();
            DataTable dt = rs.ToDataTable();
            // The sheet name set here becomes the table name that ImportDataAutoId later passes to
            // the auto-id repository.
            dt.TableName = "ES_IdRec";
            ds.Tables.Add(dt);

            var ms = ExportUtil.Export2Excel(ds);
            return ms;
        }

        /// <summary>
        /// Reads the location records of one template into a single ES_Location sheet; ImportData
        /// reads the first table of this workbook as the location info.
        /// </summary>
        private MemoryStream ExportLocation(string rtId)
        {
            var repo = new ESLocationRepo();
            repo.Connect(st, "", "");
            IESRecordset rs = repo.GetData(rtId);

            DataSet ds = new DataSet();
            DataTable dt = rs.ToDataTable();
            // Fixed sheet name for the single location table.
            dt.TableName = "ES_Location";
            ds.Tables.Add(dt);

            var ms = ExportUtil.Export2Excel(ds);

            return ms;
        }

        /// <summary>
        /// Builds the Tmp element for a spreadsheet template and adds its files. Child parts are
        /// appended in a fixed order: template spec, print properties, sheets, workflow, Tables,
        /// views, WebApis, rules, operation groups, actions, CSS and mobile module. Some parts are
        /// added only when present. The template file (.es), optional data workbooks and CSS
        /// pictures go into the file set. Import later looks up these children by element name.
        /// </summary>
        private XmlElement TmpSpec(cTmp oTmp, bool withData = false)
        {
            //导出属性
            XmlElement root = m_oXml.CreateElement("Tmp");
            root.SetAttribute("rtName", oTmp.RtName);

            // The template spec is generated with the work directory as its argument.
            var xml = oTmp.ToXml(st.loginInfo.workDir);
            // LoadXml replaces the scratch document's content; the new DocumentElement is then
            // moved under root, so the next LoadXml cannot disturb it.
            m_oXml.LoadXml(xml);

            XmlElement oSpec = m_oXml.DocumentElement;
            root.AppendChild(oSpec);

            //导出工作簿属性
            m_oPrtPropRepo.Init(oTmp.RtId, 0);
            // Init must come before Load, and Load before Prop, for Prop to return this template's
            // print properties.
            m_oPrtPropRepo.Load(false);
            m_oXml.LoadXml(m_oPrtPropRepo.Prop());
            root.AppendChild(m_oXml.DocumentElement);
            AddExportResult(LoadResString("R84222", "导出模板属性"), LoadResString("R84223", "导出成功"));

            //导出模板文件,这里只导出表样文件,日志文件暂时不导出了
            string fileFormat = "es";
            // The file name is built before GetTmpFile runs and always ends in ".es", even if
            // GetTmpFile changes fileFormat through its ref argument; ImportTmpFile looks the file
            // up by rtName plus ".es".
            string fileName = ToFileName(oTmp.RtName) + "." + fileFormat;
            string sFile = "";
            // GetTmpFile fills sFile with a path on disk that GetMemoryStream then reads.
            if (!m_oRtRepo.GetTmpFile(oTmp.RtId, ref sFile, ref fileFormat, CESEnum_fileFormat.Max, true))
            {
                EchoError(m_oRtRepo);
            }

            // GetMemoryStream opens the file with FileMode.Open, so a path that does not exist
            // makes FileStream throw FileNotFoundException.
            AddFile(fileName, GetMemoryStream(sFile));

            AddExportResult(LoadResString("R84224", "导出模板文件"), LoadResString("R84223", "导出成功"));

            // GetSheets fills oTmp.Sheets through the ref argument, and the next line serialises
            // them.
            if (!m_oRtRepo.GetSheets(ref oTmp))
            {
                EchoError(m_oRtRepo);
            }
            string x1 = oTmp.Sheets.ToXml(true);
            m_oXml.LoadXml(x1);
            oSpec = m_oXml.DocumentElement;
            root.AppendChild(oSpec);
            AddExportResult(LoadResString("R84225", "导出工作簿属性"), LoadResString("R84223", "导出成功"));

            //导出工作流
            cWorkflowRepo oWflo = new cWorkflowRepo();
            oWflo.Connect(st, "", "");

            // The hasWf flag is 0 or 1; ImportWorkFlow skips any node whose flag is not "1".
            if (!oWflo.HasWorkflow(oTmp.RtId, false))
            {
                Util.SetAttribute(root, "hasWf", 0);
            }
            else
            {
                cWorkflow dWflo;

                // Loads the workflow for this template id; the boolean arguments are passed
                // exactly as the repository expects them.
                dWflo = oWflo.GetOne(oTmp.RtId, false, true, false, false);
                if (dWflo == null)
                {
                    EchoError(oWflo);
                }
                Util.SetAttribute(root, "hasWf", 1);
                string xml2 = "";
                if (!dWflo.ToXml(ref xml2))
                {
                    EchoError(dWflo);
                }
                m_oXml.LoadXml(xml2);
                oSpec = m_oXml.DocumentElement;
                root.AppendChild(oSpec);

                AddExportResult(LoadResString("R84226", "导出工作流"), LoadResString("R84223", "导出成功"));
            }

            //导出表定义
            ESRtTableRepo oTabRepo = new ESRtTableRepo();
            oTabRepo.Connect(st, "", "");
            // Loads the template's table definitions, including the fields that the hasDt flag and
            // the data export read.
            ESRtTables dTabs = oTabRepo.GetAll(oTmp.RtId, true, false, true, false);
            if (dTabs == null)
            {
                EchoError(oTabRepo);
            }

            {
                // A Tables element is appended even when the template has no tables; ImportTabs
                // then sees no child nodes and creates nothing.
                oSpec = m_oXml.CreateElement("Tables");
                int iTab = 0;
                if (dTabs.Count() > 0)
                {
                    AddExportResult(LoadResString("R84227", "导出数据表："), "");

                    foreach (ESRtTable t in dTabs)
                    {
                        iTab++;
                        string xml3 = "";
                        if (!t.ToXml(ref xml3))
                        {
                            EchoError(t);
                        }

                        m_oXml.LoadXml(xml3);
                        XmlElement xn1 = m_oXml.DocumentElement;
                        // hasDt is 1 only when data is exported and the table has at least one
                        // field; for example, withData true and a table with no fields gives 0.
                        Util.SetAttribute(xn1, "hasDt", withData && t.Fields.Count() > 0 ? 1 : 0);
                        oSpec.AppendChild(xn1);
                        // Log lines are numbered from 1 in table order, for example "    2.
                        // Orders".
                        AddExportResult("    " + iTab.ToString() + ". " + t.Name, LoadResString("R84223", "导出成功"));
                    }
                }
                root.AppendChild(oSpec);

                //导出数据
                if (withData)
                {
                    // Data goes into three workbooks named after the template's Name: table data
                    // in .esd, auto-id records in _autoId.esd and locations in _location.esd.
                    var ms = ExportExl(oTmp.RtId, dTabs);
                    AddFile(ToFileName(oTmp.Name) + ".esd", ms);
                    ms = ExportAutoId(dTabs);
                    AddFile(ToFileName(oTmp.Name) + "_autoId.esd", ms);
                    ms = ExportLocation(oTmp.RtId);
                    AddFile(ToFileName(oTmp.Name) + "_location.esd", ms);
                }
            }

            //导出依赖视图
            string sv = m_oRtRepo.GetDependViews(oTmp.RtId);
            ESDBViewRepo vr = new ESDBViewRepo();
            vr.Connect(st, "", "");
            // Each view's XML is loaded and moved under a new Views element, one child per view.
            if (!string.IsNullOrEmpty(sv))
            {
                ESDBViews vs = vr.GetAll(sv);
                XmlElement vsn = m_oXml.CreateElement("Views");
                foreach (ESDBView v in vs)
                {
                    string xml3 = "";
                    v.ToXml(ref xml3);
                    m_oXml.LoadXml(xml3);
                    oSpec = m_oXml.DocumentElement;
                    vsn.AppendChild(oSpec);
                }
                root.AppendChild(vsn);
            }

            //导出WebApi
            var webApiRepo = new ESWebApiRepo();
            webApiRepo.Connect(st, "", "");
            var xml4 = webApiRepo.ToXml(oTmp.RtId);
            // The WebApi export reports failure through ErrNumber rather than a return value; an
            // empty result adds nothing.
            if (webApiRepo.ErrNumber != 0)
            {
                EchoError(webApiRepo);
            }
            if (!string.IsNullOrEmpty(xml4))
            {
                m_oXml.LoadXml(xml4);
                oSpec = m_oXml.DocumentElement;
                root.AppendChild(oSpec);
            }

            //导出计算公式
            cRuleBaseRepo dRules = new cRuleBaseRepo();
            dRules.Connect(st, "", "");
            // Table rules for this template are selected, including disabled ones; TmpWordSpec
            // uses the same filter but leaves ContainDisabled unset.
            CESType_FilterRule typFilter = new CESType_FilterRule();
            typFilter.SuperRuleType = (int)CESEnum_SuperRuleType.TableRule;
            typFilter.rtIds = oTmp.RtId;
            typFilter.ContainDisabled = true;
            cRules rs = dRules.GetAll(typFilter);
            if (rs == null)
            {
                EchoError(dRules);
            }

            string xml5 = "";
            if (!dRules.ToXml(rs, ref xml5))
            {
                EchoError(dRules);
            }
            m_oXml.LoadXml(xml5);
            oSpec = m_oXml.DocumentElement;
            root.AppendChild(oSpec);

            AddExportResult(LoadResString("R84228", "导出表间公式"), LoadResString("R84223", "导出成功"));

            //导出计算操作组
            cTmpOpGroupRepo cgRepo = new cTmpOpGroupRepo();
            cgRepo.Connect(st, "", "");
            // The operation groups are serialised from the rule set loaded above together with the
            // template id.
            string xml6 = cgRepo.ToXml(rs, oTmp.RtId);
            if (!string.IsNullOrEmpty(xml6))
            {
                m_oXml.LoadXml(xml6);
                oSpec = m_oXml.DocumentElement;
                root.AppendChild(oSpec);

                AddExportResult(LoadResString("R84682", "导出自定义操作组"), LoadResString("R84223", "导出成功"));
            }

            //组合操作
            cTmpActionRepo actionRepo = new cTmpActionRepo();
            actionRepo.Connect(st, "", "");
            var xml7 = actionRepo.ToXml(oTmp.RtId);
            if (!string.IsNullOrEmpty(xml7))
            {
                m_oXml.LoadXml(xml7);
                oSpec = m_oXml.DocumentElement;
                root.AppendChild(oSpec);
                AddExportResult(LoadResString("R83704", "导出模板附加动作"), LoadResString("R84223", "导出成功"));
            }

            //是否导出WebPage的样式
            if (Util.GetAttribute(root.SelectSingleNode("TmpProp"), "makeWeb") == "1")
            {
                // Runs only when the TmpProp child appended above has makeWeb="1": the page CSS is
                // exported, followed by every picture listed under its pics element.
                var xmlCss = m_oRtRepo.GetCss(oTmp.RtId, true);
                m_oXml.LoadXml(xmlCss);
                oSpec = m_oXml.DocumentElement;
                root.AppendChild(oSpec);
                //导出图片
                foreach (XmlElement pic in oSpec.SelectSingleNode("pics"))
                {
                    // Each picture's file name is its name attribute followed by its type
                    // attribute, read from the work directory.
                    var picName = pic.GetAttribute("name") + pic.GetAttribute("type");
                    // Pictures go straight into the dictionary rather than through AddFile, so
                    // FileAction is not raised for them; a duplicate name still throws.
                    files.Add(picName, GetMemoryStream(st.loginInfo.workDir + Path.DirectorySeparatorChar + picName));
                }
            }

            //导出手机应用模块
            if (this.st.loginInfo.feature >= 2)
            {
                // The mobile module is exported only when loginInfo.feature is at least 2, the
                // same threshold ImportMbModule applies on import.
                var oMbFuncInfoRepo = new MbFuncInfoRepository(this.st);
                var xmlMu = oMbFuncInfoRepo.ToXml(oTmp.RtId);
                if (oMbFuncInfoRepo.ErrNumber != 0)
                {
                    EchoError(oMbFuncInfoRepo.ErrDescription);
                }

                if (!string.IsNullOrEmpty(xmlMu))
                {
                    m_oXml.LoadXml(xmlMu);
                    oSpec = m_oXml.DocumentElement;
                    root.AppendChild(oSpec);
                    AddExportResult(LoadResString("R84229", "导出手机应用模块"), LoadResString("R84223", "导出成功"));
                }
            }

            //记录讯息 begin
            DBHelper.LogAction(st, Util.GetString(mRm, "R84694", "导出模板"), oTmp.Name, oTmp.RtId, "", "", CESEnum_LogType.Log);

            // Returns the filled element; ExportXmlNode appends it under the Tmps root.
            return root;
        }

        /// <summary>
        /// 导出Excel
        /// </summary>
        private MemoryStream ExportExl(string rtId, ESRtTables tabs)
        {
            //获取 数据
            ESRtTableRepo repo = new ESRtTableRepo();
            // The repository reads the rows of all given tables into one accessor that holds one
            // recordset per table.
            repo.Connect(st, "", "");
            // GetRtData fills this accessor through its ref argument.
            IDBAccessor data = new IDBAccessor();
            if (!repo.GetRtData(ref data, rtId, tabs, false))
            {
                EchoError(repo);
            }

            DataSet ds = new DataSet();
            // Recordset index, advanced only for tables that get a sheet.
            int iTab = -1; 
            foreach (ESRtTable t in tabs)
            {
                // Only tables that are Created and have fields get a sheet. With tables A
                // (created, with fields), B (not created) and C (created, with fields), A reads
                // recordset 0 and C reads recordset 1.
                if (t.Created && t.Fields.Count() > 0)
                {
                    iTab++;
                    // Each sheet is named after its table.
                    DataTable dt = data.get_rsListItem(iTab).ToDataTable();
                    dt.TableName = t.Name;
                    ds.Tables.Add(dt);
                }
            }
            //输出Excel
            var ms = ExportUtil.Export2Excel(ds);
            return ms;
        }

        /// <summary>
        /// Builds the Tmp element for a dashboard, flagged dashBoard="1". It first has the
        /// dashboard write its XML for the folder dashBoard_&lt;ObjId&gt; under the work directory,
        /// then adds the XML of its dependent views. Finally it packs every file under that folder
        /// into the file set, named by its path relative to the folder. For example, folder
        /// "/w/dashBoard_7" and file "/w/dashBoard_7/img/a.png" give the name "/img/a.png", with
        /// the leading separator kept. The local array named files hides the field, but AddFile
        /// still writes to the field.
        /// </summary>
        private XmlElement DashBoardSpec(ESBIDashBoard dashBoard)
        {
            //仪表板特殊处理
            string appath = st.loginInfo.workDir;
            // The folder name is derived from the dashboard's ObjId, and the same folder is
            // scanned for files at the end of this method.
            string path = Path.Combine(appath, "dashBoard_" + dashBoard.ObjId);
            // ToXml runs before the folder is scanned, so whatever it places in that folder is
            // packed with the dashboard.
            var xml = dashBoard.ToXml(path);
            //导出属性
            XmlElement root = m_oXml.CreateElement("Tmp");
            root.SetAttribute("rtName", dashBoard.BoardName);
            // The dashBoard flag is what GetImport and Import test to choose the dashboard import
            // path.
            Util.SetAttribute(root, "dashBoard", 1);

            m_oXml.LoadXml(xml);

            XmlElement oSpec = m_oXml.DocumentElement;
            root.AppendChild(oSpec);
            AddExportResult(LoadResString("R83922", "导出仪表板属性"), LoadResString("R84223", "导出成功"));

            // Dependent views are resolved from the dashboard object, then exported exactly as in
            // TmpSpec.
            string sv = m_oDashBoardRepo.GetDependViews(dashBoard);
            if (!string.IsNullOrEmpty(sv))
            {
                var vr = new ESDBViewRepo();
                vr.Connect(st, "", "");
                ESDBViews vs = vr.GetAll(sv);
                XmlElement vsn = m_oXml.CreateElement("Views");
                foreach (ESDBView v in vs)
                {
                    string xml3 = "";
                    v.ToXml(ref xml3);
                    m_oXml.LoadXml(xml3);
                    oSpec = m_oXml.DocumentElement;
                    vsn.AppendChild(oSpec);
                }
                root.AppendChild(vsn);
            }

            //打包文档到zip文件中
            if (Directory.Exists(path))
            {
                // Every file in every subdirectory is included.
                var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
                foreach (var item in files)
                {
                    // The name keeps everything after the folder path, so it starts with a
                    // directory separator.
                    AddFile(item.Substring(path.Length), GetMemoryStream(item));
                }
            }

            AddExportResult(LoadResString("R83921", "导出仪表板"), LoadResString("R84223", "导出成功"));

            // The log entry records the dashboard's Name with an empty template id.
            DBHelper.LogAction(st, Util.GetString(mRm, "R83921", "导出仪表板"), dashBoard.Name, "", "", "", CESEnum_LogType.Log);

            return root;
        }

        /// <summary>
        /// Builds the Tmp element for a Word template, flagged wordTmp="1". It appends the template
        /// spec, parameters, tables, Word field standards, dependent views and table rules, and
        /// adds the template file as rtName plus ".es". When data is requested it adds a single
        /// .esd workbook; there are no auto-id or location files.
        /// </summary>
        private XmlElement TmpWordSpec(ESTmpWord oTmp, bool withData = false)
        {
            //导出属性
            var xml = oTmp.ToXml(st.loginInfo.workDir);
            // The root is created after ToXml has run, but the XML is loaded only below, so the
            // root and the loaded spec still share m_oXml.
            XmlElement root = m_oXml.CreateElement("Tmp");
            root.SetAttribute("rtName", oTmp.RtName);
            // The wordTmp flag is the attribute Import and GetImport test first when choosing the
            // import path.
            Util.SetAttribute(root, "wordTmp", 1);

            m_oXml.LoadXml(xml);
            XmlElement oSpec = m_oXml.DocumentElement;
            root.AppendChild(oSpec);
            AddExportResult(LoadResString("R84222", "导出模板属性"), LoadResString("R84223", "导出成功"));

            //导出参数定义
            xml = oTmp.Params.ToXml();
            // The parameter definitions become the second child of the Word template element.
            m_oXml.LoadXml(xml);
            oSpec = m_oXml.DocumentElement;
            root.AppendChild(oSpec);
            AddExportResult(LoadResString("R84230", "导出word模板参数"), LoadResString("R84223", "导出成功"));

            //导出模板文件,这里只导出表样文件,日志文件暂时不导出了
            string fileName = ToFileName(oTmp.RtName) + ".es";
            // The template file path comes straight from oTmp.TmpFile, with no repository call.
            AddFile(fileName, GetMemoryStream(oTmp.TmpFile));

            AddExportResult(LoadResString("R84224", "导出模板文件"), LoadResString("R84223", "导出成功"));

            //导出表定义
            ESRtTableRepo oTabRepo = new ESRtTableRepo();
            oTabRepo.Connect(st, "", "");
            // Same table query as in TmpSpec.
            ESRtTables dTabs = oTabRepo.GetAll(oTmp.RtId, true, false, true, false);
            if (dTabs == null)
            {
                EchoError(oTabRepo);
            }

            // Unlike TmpSpec, the Tables element and the data workbook are added only when the
            // template has at least one table.
            oSpec = m_oXml.CreateElement("Tables");
            // With no tables, no Tables element is appended and no .esd file is written.
            if (dTabs.Count > 0)
            {
                AddExportResult(LoadResString("R84227", "导出数据表："), "");
                for (int i = 0; i < dTabs.Count; ++i)
                {
                    string xml3 = "";
                    ESRtTable tab = dTabs[i];
                    if (!tab.ToXml(ref xml3))
                    {
                        EchoError(tab);
                    }

                    m_oXml.LoadXml(xml3);
                    XmlElement xn1 = m_oXml.DocumentElement;
                    // Same hasDt rule as in TmpSpec: 1 only with data and at least one field.
                    Util.SetAttribute(xn1, "hasDt", withData && tab.Fields.Count() > 0 ? 1 : 0);
                    oSpec.AppendChild(xn1);
                    AddExportResult("    " + (i + 1).ToString() + "." + tab.Name, LoadResString("R84223", "导出成功"));
                }

                root.AppendChild(oSpec);

                if (withData)
                {
                    // The Word data workbook is named after RtName, the name ImportTmpFileWord
                    // looks for.
                    string fileNameEsd = ToFileName(oTmp.RtName) + ".esd";
                    var ms = ExportExl(oTmp.RtId, dTabs);
                    AddFile(fileNameEsd, ms);
                }
            }

            //导出word模板字段属性
            CESType_FilterTable typFilter = new CESType_FilterTable();
            typFilter.rtId = oTmp.RtId;
            ESDBTableWordRepo fldStdRepo = new ESDBTableWordRepo();
            fldStdRepo.Connect(st, "", "");
            var tws = fldStdRepo.GetAll(typFilter, true, false, true);
            // When the field standard query returns null, this part is skipped without a log line.
            if (tws != null)
            {
                var xml2 = tws.ToXml_Std();
                m_oXml.LoadXml(xml2);
                oSpec = m_oXml.DocumentElement;
                root.AppendChild(oSpec);
            }

            //导出依赖视图
            ESTmpWordRepo repo = new ESTmpWordRepo();
            ESDBViewRepo viewRepo = new ESDBViewRepo();
            string xml1 = "";
            repo.Connect(st, "", "");
            viewRepo.Connect(st, "", "");
            // A separate ESTmpWordRepo instance is connected just to find dependent views; xml1 is
            // reused for each view.
            string sv = repo.GetDependViews(oTmp.RtId);
            if (!string.IsNullOrEmpty(sv))
            {
                ESDBViews vs = viewRepo.GetAll(sv);
                XmlElement vsn = m_oXml.CreateElement("Views");
                foreach (ESDBView v in vs)
                {
                    v.ToXml(ref xml1);
                    m_oXml.LoadXml(xml1);
                    oSpec = m_oXml.DocumentElement;
                    vsn.AppendChild(oSpec);
                }
                root.AppendChild(vsn);
            }

            //导出字段数据规范
            {
                cRuleBaseRepo dRules = new cRuleBaseRepo();
                dRules.Connect(st, "", "");
                // Table rules are selected without the ContainDisabled flag that TmpSpec sets.
                CESType_FilterRule typFilter1 = new CESType_FilterRule();
                typFilter1.SuperRuleType = (int)CESEnum_SuperRuleType.TableRule;
                typFilter1.rtIds = oTmp.RtId;
                cRules rs = dRules.GetAll(typFilter1);
                if (rs == null)
                {
                    EchoError(dRules);
                }

                string xml3 = "";
                if (!dRules.ToXml(rs, ref xml3))
                {
                    EchoError(dRules);
                }
                m_oXml.LoadXml(xml3);
                oSpec = m_oXml.DocumentElement;
                root.AppendChild(oSpec);

                AddExportResult(LoadResString("R84228", "导出表间公式"), LoadResString("R84223", "导出成功"));
            }

            //记录讯息 begin
            DBHelper.LogAction(st, Util.GetString(mRm, "R84695", "导出word模板"), oTmp.Name, oTmp.RtId, "", "", CESEnum_LogType.Log);

            return root;
        }

        /// <summary>
        /// 获取XML节点
        /// </summary>
        private void ExportXmlNode(string rtId, XmlElement oRoot, bool withData = false, bool isDepand = false)
        {
            // Caches are filled once per instance and reused by every later call, including
            // dependency exports.
            if (m_oWords == null)
            {
                m_oWords = m_oWordRepo.GetAll();
            }
            // Dashboards are cached on the same terms as Word templates.
            if (m_oDashBoards == null)
            {
                m_oDashBoards = m_oDashBoardRepo.GetAll();
            }
            //根据文件类型,打包
            if (m_oWords.Exists(t => t.RtId == rtId))
            {
                // Word templates are checked first, so an id that matches a Word template is never
                // looked up as a dashboard or spreadsheet template.
                var oTmp = m_oWordRepo.GetOne(rtId, CESEnum_KeyName.rtId, true, "", true, false);
                if (oTmp == null)
                {
                    EchoError(m_oWordRepo);
                }
                // Only the main template sets Name, which becomes the .esx file name; dependencies
                // only add an indented log line.
                if (!isDepand)
                {
                    Name = ToFileName(oTmp.RtName);
                }
                else
                {
                    AddExportResult("    " + oTmp.RtName, "");
                }
                var tmpNode = TmpWordSpec(oTmp, withData);
                oRoot.AppendChild(tmpNode);
            }
            else if (m_oDashBoards.Exists(t => t.ObjId.ToString() == rtId))
            {
                // The id matched some ObjId.ToString(), so int.Parse gets back that same number.
                var oTmp = m_oDashBoardRepo.GetOne(int.Parse(rtId), true, true);
                if (oTmp == null)
                {
                    EchoError(m_oDashBoardRepo);
                }
                if (!isDepand)
                {
                    Name = ToFileName(oTmp.Name);
                }
                else
                {
                    AddExportResult("    " + oTmp.Name, "");
                }
                var tmpNode = DashBoardSpec(oTmp);
                oRoot.AppendChild(tmpNode);
            }
            else
            {
                //根据Id 读模板定义
                cTmp oTmp = m_oRtRepo.GetOne(rtId, CESEnum_KeyName.rtId, false, true);
                // Any id that matched neither list is treated as a spreadsheet template.
                if (oTmp == null)
                {
                    EchoError(m_oRtRepo);
                }
                if (!isDepand)
                {
                    // For spreadsheet templates the .esx name comes from Name, while the
                    // dependency log line shows RtName.
                    Name = ToFileName(oTmp.Name);
                }
                else
                {
                    AddExportResult("    " + oTmp.RtName, "");
                }
                var tmpNode = TmpSpec(oTmp, withData);
                oRoot.AppendChild(tmpNode);
            }


        }

        /// <summary>
        /// 导出模板
        /// </summary>
        public Dictionary<string, MemoryStream> Export(string rtId, bool withData = false, List<string> depends = null)
        {
            // Clears the shared set so the returned dictionary holds only this export. It is the
            // same object that is returned, so a later Export on this instance empties a
            // dictionary already given to a caller.
            files.Clear();
            //创建XmlElement
            XmlElement oRoot = m_oXml.CreateElement("Tmps");

            //添加是否含数据参数
            Util.SetAttribute(oRoot, "withData", withData ? 1 : 0);

            // The main template is exported first, so it is root.FirstChild; GetImport and Import
            // both rely on that.
            ExportXmlNode(rtId, oRoot, withData);

            // Must follow ExportXmlNode, which sets Name from the main template.
            string fileNameEsx = Name + ".esx";

            // Each dependency id is exported as another Tmp element after the main one, with
            // isDepand set.
            if (depends != null && depends.Count > 0)
            {
                AddExportResult(LoadResString("R84231", "导出依赖模板："), "");

                foreach (var item in depends)
                {
                    ExportXmlNode(item, oRoot, withData, true);
                }
            }

            //保存用户名在本数据库中
            ESUserRepo uRepo = new ESUserRepo();
            uRepo.Connect(st, "", "");
            // Every AuthScope with ScopeType=3 anywhere in the tree has its UserIds turned into a
            // UserNames list; Import maps these names back to ids in the target database.
            foreach (XmlNode n in oRoot.SelectNodes("//AuthScope[@ScopeType=3]"))
            {
                // UserIds holds a comma-separated id list; when it is empty, the scope is left as
                // it is.
                var names = Util.GetAttribute(n, "UserIds");
                if (!string.IsNullOrEmpty(names))
                {
                    // The ids string is passed as the repository's id filter, and the names of the
                    // users found are joined with commas.
                    var users = uRepo.GetList("", 0, -1, "", false, names, false, 0, false);

                    names = String.Join(",", users.Select(u => u.Name));
                    Util.SetAttribute(n, "UserNames", names);
                }
            }

            // The whole manifest is SM4-encrypted with the class key; GetEsx reverses this.
            string xml2 = DBHelper.EncryptSM4(oRoot.OuterXml, cstTmpExportEncrpytedKey);

            // GetEsx recognises this exact header and uses it to choose SM4 decryption; text
            // without it is decrypted with Decrypt3 instead.
            xml2 = "<?xml encoding=\"UTF-8\" enctype=\"1\" ?>\n" + xml2;
            AddFile(fileNameEsx, new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml2)));

            //将用到的资源文件添加



            string appath = st.loginInfo.workDir;
            // Resources under the extmp folder of the work directory are added to the set; the
            // local files array again hides the field.
            string path = Path.Combine(appath, "extmp");
            if (Directory.Exists(path))
            {
                // Every file in every subdirectory is included.
                var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
                foreach (var item in files)
                {
                    // Names keep the part from the last "extmp" segment onward; with '/' as
                    // separator, "/w/extmp/a/b.css" becomes "extmp/a/b.css", the prefix Import
                    // checks for when writing resources back.
                    AddFile(item.Substring(item.LastIndexOf("extmp" + Path.DirectorySeparatorChar.ToString())), GetMemoryStream(item));
                }
            }

            // Returns the field itself, not a copy; the finalizer note on stream ownership applies
            // to it.
            return this.files;
        }

        /// <summary>
        /// The dictionary is handed to the caller by Export, or passed in by the caller to Import,
        /// so its streams belong to the caller and the finalizer leaves them open.
        /// </summary>
        ~ExportTmp()
        {
        }
        /// <summary>
        /// Export log entries go to LogAction with an optional message.
        /// </summary>
        private void AddExportResult(string title, string msg = "")
        {
            LogAction?.Invoke(title, msg);
        }

        /// <summary>
        /// Import log entries use the same LogAction event as export ones.
        /// </summary>
        private void AddImportResult(string title, string msg = "")
        {
            LogAction?.Invoke(title, msg);
        }

        /// <summary>
        /// Import errors go to ErrorAction as "title:msg" and do not throw, even when there is no
        /// subscriber.
        /// </summary>
        private void AddImportError(string title, string msg = "")
        {
            ErrorAction?.Invoke(title + ":" + msg);
        }

        /// <summary>
        /// 进度
        /// </summary>
        internal float rate = 0f;
        /// <summary>
        /// Progress already committed, as a fraction; UpdProg adds each step to it scaled by rate,
        /// which is set from outside.
        /// </summary>
        internal float prog = 0f;
        /// <summary>
        /// Reports progress without committing it unless add is true. With rate 0.25 and prog 0.5,
        /// UpdProg(0.4f) reports (int)(0.6*99) = 59 and leaves prog at 0.5. UpdProg(1, true) then
        /// reports 74 and sets prog to 0.75.
        /// </summary>
        public void UpdProg(float prog, bool add = false)
        {
            // Intermediate calls pass fractions of one step, so within one step the reported value
            // rises from prog to prog plus rate.
            float p = this.prog + prog * rate;
            if (add) this.prog = p;
            // Scaling by 99 means progress never reports 100 while prog and the scaled step stay
            // at or below 1.
            ProgressAction?.Invoke((int)(p * 99));
        }

        /// <summary>
        /// With a subscriber the error is reported and control returns to the caller, which
        /// continues with whatever result it holds; without one, a plain Exception carrying the
        /// message is thrown.
        /// </summary>
        private void EchoError(string message)
        {
            // The subscriber decides whether an error ends the run.
            if (ErrorAction != null)
            {
                ErrorAction.Invoke(message);
            }
            else
            {
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Formats repository errors as "number:description", for example "5:" followed by the
        /// description.
        /// </summary>
        private void EchoError(ESBaseObj obj)
        {
            EchoError(obj.ErrNumber.ToString() + ":" + obj.ErrDescription);
        }

        /// <summary>
        /// Replaces every character that Path.GetInvalidFileNameChars returns with '_'. That set
        /// depends on the platform: "A/B:C" becomes "A_B_C" on Windows but "A_B:C" on Linux, where
        /// ':' is allowed.
        /// </summary>
        private string ToFileName(string name)
        {
            // Export and import both pass names through this, so the same template name maps to
            // the same file name on both sides of one platform.
            var invalid = Path.GetInvalidFileNameChars();
            foreach (var item in invalid)
            {
                name = name.Replace(item, '_');
            }
            return name;
        }

        /// <summary>
        /// True only when path resolves inside baseDir. For example, with base "/w",
        /// "/w/extmp/../../etc/x" resolves to "/etc/x" and is rejected.
        /// </summary>
        private static bool IsUnderFolder(string baseDir, string path)
        {
            // An empty base directory is taken as the current directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling such as "/w2/x" from matching base "/w".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            // The comparison is ordinal and therefore case-sensitive.
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies a whole file into a new MemoryStream and leaves its position at the end; callers
        /// use WriteTo or ToArray, which ignore the position.
        /// </summary>
        private MemoryStream GetMemoryStream(string path)
        {
            // FileStream(path, FileMode.Open) asks for read-write access, so the file must exist
            // and be writable by the process.
            using (System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open))
            {
                MemoryStream ms = new MemoryStream();

                // Copies in 10 KB chunks until Read returns 0.
                byte[] buffer = new byte[10 * 1024];

                int count = 0;

                while ((count = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, count);
                }

                fileStream.Close();

                // The file stream is closed here, but the MemoryStream stays open and is owned by
                // the caller.
                return ms;
            }
        }

        #region 静态函数
        /// <summary>
        /// Summarises an exported package from the raw .esx bytes without importing anything.
        /// </summary>
        public static ImportInfo GetImport(byte[] bytes)
        {
            return GetImport(GetEsx(bytes));
        }

        /// <summary>
        /// 获取Esx文档实体
        /// </summary>
        private static XmlDocument GetEsx(byte[] bytes)
        {
            // The bytes are decoded as UTF-8, the encoding Export uses for the manifest.
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            string rstr = "";
            // Text starting with the Export header has the header cut off, and the rest goes to
            // SM4 decryption.
            if (xml.StartsWith("<?xml encoding=\"UTF-8\" enctype=\"1\" ?>"))
            {
                rstr = DBHelper.DecryptSM4(xml.Substring("<?xml encoding=\"UTF-8\" enctype=\"1\" ?>".Length), cstTmpExportEncrpytedKey);
            }
            else
            {
                // Text without the header goes to Decrypt3 with the same key.
                rstr = DBHelper.Decrypt3(xml, cstTmpExportEncrpytedKey);
            }
            // An empty decryption result is treated as an unrecognised format and throws, so no
            // import step runs.
            if (string.IsNullOrEmpty(rstr))
            {
                throw new Exception("模板格式无法识别，可能此模板是用比较旧的版本导出的，请使用最新的版本导出。");
            }
            XmlDocument doc = new XmlDocument();
            // The decrypted text must be well-formed XML, or LoadXml throws.
            doc.LoadXml(rstr);
            return doc;
        }

        /// <summary>
        /// 取得导入XML 的ImportInfo
        /// </summary>
        private static ImportInfo GetImport(XmlDocument doc)
        {
            // Fills ImportInfo from the Tmps root: the withData flag, the main template taken from
            // the first child, and each later child as a dependency.
            var info = new ImportInfo();

            XmlElement node = doc.DocumentElement;

            // withData is true only when the root attribute is exactly 1.
            info.WithData = Util.GetAttributeInt(node, "withData", 0) == 1;

            // The main template's number is read from its TmpProp child and its name from the Tmp
            // element.
            info.RtNo = Util.GetAttribute(node.FirstChild.SelectSingleNode("./TmpProp"), "rtNo");
            info.RtName = Util.GetAttribute(node.FirstChild, "rtName");
            // Type defaults to rtTable, becomes WordTmp when wordTmp="1", and becomes DashBoard
            // when dashBoard="1", which overrides both.
            info.Type = Util.GetAttribute(node.FirstChild, "wordTmp") == "1" ? CESEnum_objType.WordTmp : CESEnum_objType.rtTable;
            // Dashboard wins over the Word flag when both are set.
            if (Util.GetAttribute(node.FirstChild, "dashBoard") == "1")
            {
                info.Type = CESEnum_objType.DashBoard;
            }

            // Every child except the first is a dependency, kept in document order with the same
            // type rules.
            foreach (XmlNode depNode in node.ChildNodes)
            {
                if (depNode != node.FirstChild)
                {
                    var depName = Util.GetAttribute(depNode, "rtName");
                    var depNo = Util.GetAttribute(depNode.SelectSingleNode("./TmpProp"), "rtNo");
                    var type = Util.GetAttribute(depNode, "wordTmp") == "1" ? CESEnum_objType.WordTmp : CESEnum_objType.rtTable;
                    if (Util.GetAttribute(depNode, "dashBoard") == "1")
                    {
                        type = CESEnum_objType.DashBoard;
                    }
                    info.Depends.Add(new ImportItemInfo() { RtName = depName, RtNo = depNo, Type = type });
                }
            }
            return info;
        }
        #endregion
        /// <summary>
        /// 导入模板
        /// </summary>
        public void ImportTmpFile(XmlElement node, bool withData = false, bool delTab = false, bool delQry = false, bool depend = false)
        {
            // TmpProp holds the template's properties, including rtName and rtNo.
            XmlNode v = node.SelectSingleNode("TmpProp");

            //表样文件
            string fileName = ToFileName(Util.GetAttribute(v, "rtName")) + ".es";
            // The sheet file is looked up by the exported rtName after ToFileName, matching the
            // name TmpSpec used.
            MemoryStream input = files.ContainsKey(fileName) ? files[fileName] : null;
            if (input == null)
            {
                // Reported through EchoError, which throws without an ErrorAction subscriber; with
                // one, the method returns here.
                EchoError(LoadResString("R84232", "模版表样文件 @ 不存在", fileName));
                return;
            }

            // A fresh repository is used for this import rather than the shared m_oTmpRepo.
            cTmpRepo repo = new cTmpRepo();
            repo.Connect(st, "", "");

            //主键模式Rt_Std
            cTmp oTmp = repo.GetOne(Util.GetAttribute(v, "rtName"), CESEnum_KeyName.Rt_Std);
            // A template with this rtName that does not exist yet is marked isNew=1 on the node
            // and starts from a new object.
            if (oTmp == null)
            {
                Util.SetAttribute(node, "isNew", 1);
                oTmp = new cTmp();
            }
            string x = "";
            // When the name or number is already taken, the message filled into x is logged and
            // the import of this template stops.
            if (!repo.IsUnique(oTmp, Util.GetAttribute(v, "rtName"), Util.GetAttribute(v, "rtNo"), ref x))
            {
                AddImportResult(x);
                return;
            }
            // Fills oTmp from TmpProp; on failure the repository's error is logged with the
            // save-error text and the template is abandoned.
            if (!repo.FromXml((XmlElement)v, st.loginInfo.workDir, ref oTmp))
            {
                AddImportResult(LoadResString("R84233", "保存模板定义出错"), repo.ErrDescription);
                return;
            }

            AddImportResult(LoadResString("R84234", "导入模板属性及文件"), LoadResString("R84243", "导入成功"));

            // Intermediate progress within this template's step, not committed.
            UpdProg(0.2f);


            // The new or existing rtId is written on the node; ImportTabs, ImportWebCss and every
            // second-pass step read it from there, so this must happen before them.
            node.SetAttribute("rtId", oTmp.RtId);

            //保存工作簿
            v = node.SelectSingleNode("bk");
            // The sheet stream is written to a temporary file because SaveFile takes a path; the
            // bk element is passed as the workbook XML.
            var oTempFile = Path.GetTempFileName();
            using (System.IO.FileStream file = new System.IO.FileStream(oTempFile, System.IO.FileMode.OpenOrCreate))
            {
                input.WriteTo(file);
                file.Close();
            }
            // The file format is taken from the template object that FromXml filled in.
            if (!repo.SaveFile(oTmp.RtId, oTempFile, v.OuterXml, (CESEnum_fileFormat)oTmp.FileFormat))
            {
                AddImportResult(LoadResString("R84233", "保存模板定义出错"), repo.ErrDescription);
                return;
            }
            File.Delete(oTempFile);

            AddImportResult(LoadResString("R84235", "导入工作簿属性"), LoadResString("R84243", "导入成功"));
            UpdProg(0.4f);

            // Returns the template's table set with the imported tables in it, which the watermark
            // step needs.
            ESRtTables outTableDts = ImportTabs(node, delTab);

            // Watermark settings are applied from the node using the tables just imported.
            if (!repo.FromXml_WaterMarking(node, ref oTmp, outTableDts))
            {
                AddImportResult(LoadResString("R84233", "保存模板定义出错"), repo.ErrDescription);
                return;
            }

            UpdProg(0.6f);

            ESRtTableRepo tableRepo = new ESRtTableRepo();
            tableRepo.Connect(st, "", "");
            // Tables are read again after the import so that data import sees the current
            // definitions.
            ESRtTables dts = tableRepo.GetAll(oTmp.RtId, true, false, false);

            // Data is imported only when requested and when the matching .esd file is present; the
            // location workbook is optional.
            if (withData)
            {
                string fileNameEsd = ToFileName(oTmp.RtName) + ".esd";
                if (files.ContainsKey(fileNameEsd))
                {
                    //字段数据
                    MemoryStream oFileDt = files[fileNameEsd];
                    MemoryStream oFileLocation = null;
                    fileNameEsd = ToFileName(oTmp.RtName) + "_location.esd";
                    // Location data is used only when the _location.esd file is in the set.
                    if (files.ContainsKey(fileNameEsd))
                    {
                        oFileLocation = files[fileNameEsd];
                    }
                    ImportData(dts, oFileDt, oTmp.RtId, oTmp.RtName, oFileLocation);
                    // The streams are closed after use even though they belong to the caller's
                    // dictionary; they are not read again in this import.
                    oFileDt.Close();
                    if (oFileLocation != null)
                    {
                        oFileLocation.Close();
                    }
                }

                // The auto-id workbook is imported separately, and only when present.
                string fileNameEsData = ToFileName(oTmp.RtName) + "_autoId.esd";
                if (files.ContainsKey(fileNameEsData))
                {
                    MemoryStream oFileData = files[fileNameEsData];
                    ImportDataAutoId(node, oFileData);
                    oFileData.Close();
                }
            }

            // Last intermediate progress before the Web page CSS.
            UpdProg(0.9f);

            //导入web页样式
            if (Util.GetAttribute(node.SelectSingleNode("TmpProp"), "makeWeb") == "1")
            {
                // Runs only for templates flagged makeWeb, using the reloaded tables to remap
                // field ids.
                ImportWebCss(node, dts);
            }
        }

        /// <summary>
        /// 导入web页样式
        /// </summary>
        private void ImportWebCss(XmlElement node, ESRtTables tabs)
        {
            // Collects the exported field ids, keyed by FullName or, when FullName is empty, by
            // "TableName.FieldName".
            var oldFlds = node.SelectNodes(".//Tables/Table/Fields/Field");
            var oldFlags = new Dictionary<string, string>();
            // Dictionary.Add throws if two exported fields produce the same key.
            foreach (XmlNode f in oldFlds)
            {
                if (string.IsNullOrEmpty(Util.GetAttribute(f, "FullName")))
                {
                    oldFlags.Add(Util.GetAttribute(f.ParentNode.ParentNode, "Name") + "." + Util.GetAttribute(f, "Name"), Util.GetAttribute(f, "Id"));
                }
                else
                {
                    oldFlags.Add(Util.GetAttribute(f, "FullName"), Util.GetAttribute(f, "Id"));
                }
            }

            // Maps each old field id to the new id of the imported field with the same key; for
            // example, exported "T1.Amount" with Id 12 and imported Id 40 give "12" → "40".
            var fldsMap = new Dictionary<string, string>();
            foreach (var t in tabs)
            {
                foreach (var f in t.Fields)
                {
                    // The key is built the same way as on the exported side, so both sides must
                    // agree on FullName or table-and-name.
                    if (oldFlags.ContainsKey(string.IsNullOrEmpty(f.FullName) ? f.DtName + "." + f.Name : f.FullName))
                    {
                        fldsMap.Add(oldFlags[string.IsNullOrEmpty(f.FullName) ? f.DtName + "." + f.Name : f.FullName], f.Id.ToString());
                    }
                }
            }

            // rtId is the attribute set by ImportTmpFile for this template.
            string rtId = node.GetAttribute("rtId");

            var nodeCss = node.SelectSingleNode("WebContent");
            // Without a WebContent element nothing is changed or saved.
            if (nodeCss != null)
            {
                //替换字段编号
                foreach (XmlNode f in nodeCss.SelectNodes(".//*[@inf]"))
                {
                    // Each inf attribute is replaced by the new field id; any id that is not in
                    // the map makes the dictionary indexer throw KeyNotFoundException.
                    Util.SetAttribute(f, "inf", fldsMap[Util.GetAttribute(f, "inf")]);
                }
                //替换字段flds
                foreach (XmlNode f in nodeCss.SelectNodes(".//*[@flds]"))
                {
                    // Comma lists are split, empty entries dropped and each id mapped; "12,,15"
                    // becomes "40,41" when 15 maps to 41.
                    Util.SetAttribute(f, "flds", String.Join(",", Util.GetAttribute(f, "flds").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => fldsMap[t])));
                }

                // Existing pictures of this template are cleared before the packaged ones are
                // added again.
                this.m_oTmpRepo.ClearTmpPic(rtId);
                //处理图片
                foreach (XmlElement n in nodeCss.SelectSingleNode("pics"))
                {
                    // Each picture is looked up by name plus type, the same key TmpSpec used;
                    // pictures missing from the set keep their old attributes.
                    var picName = n.GetAttribute("name") + n.GetAttribute("type");
                    if (files.ContainsKey(picName))
                    {
                        var oTempFile = Path.GetTempFileName();
                        using (System.IO.FileStream file = new System.IO.FileStream(oTempFile, System.IO.FileMode.OpenOrCreate))
                        {
                            files[picName].WriteTo(file);
                            file.Close();
                        }
                        // AddTmpPic takes a file path and returns the new picture name, so each
                        // picture passes through a temporary file.
                        var newPic = m_oTmpRepo.AddTmpPic(rtId, oTempFile);
                        File.Delete(oTempFile);
                        // name and i both take the new picture name, and path becomes the new name
                        // plus the original type.
                        n.SetAttribute("name", newPic);
                        n.SetAttribute("i", newPic);
                        n.SetAttribute("path", newPic + n.GetAttribute("type"));
                    }
                }
                // The remapped CSS is saved for the template.
                m_oRtRepo.SaveCss(rtId, nodeCss.OuterXml);
            }
        }

        /// <summary>
        /// 导入工作流
        /// </summary>
        void ImportWorkFlow(XmlElement node)
        {
            // Only nodes exported with hasWf="1" have a workflow to import.
            if (node.GetAttribute("hasWf") != "1") return;
            XmlNode v1 = node.SelectSingleNode("workFlow");
            string rtId = node.GetAttribute("rtId");
            var rtName = node.GetAttribute("rtName");
            cWorkflowRepo repo1 = new cWorkflowRepo();
            repo1.Connect(st, "", "");
            // The workflow XML is attached to this template's rtId; failure is logged and the step
            // ends.
            if (!repo1.FromSXml(v1.OuterXml, rtId, false))
            {
                AddImportResult(LoadResString("R84236", "保存 @ 工作流定义出错", rtName), repo1.ErrDescription);
                return;
            }
            AddImportResult(LoadResString("R84237", "导入模板 @ 工作流", rtName), LoadResString("R84243", "导入成功"));
        }

        /// <summary>
        /// 导入WebApi
        /// </summary>
        void ImportWebApi(XmlElement node)
        {
            var v1 = node.SelectSingleNode("WebApis");
            // Templates without a WebApis element skip this step.
            if (v1 == null) return;
            var repo1 = new ESWebApiRepo();
            repo1.Connect(st, "", "");
            foreach (XmlNode n in v1.ChildNodes)
            {
                // Each WebApi is saved on its own; a failure is logged and the loop continues.
                if (!repo1.FromXml((XmlElement)n))
                {
                    AddImportResult(LoadResString("R83239", "保存WebApi @ 出错", Util.GetAttribute(n, "Name")),
                        repo1.ErrDescription);
                }
            }
        }

        /// <summary>
        /// 导入视图
        /// </summary>
        void ImportView(XmlElement node)
        {
            XmlNode v1 = node.SelectSingleNode("Views");
            if (v1 == null) return;
            ESDBViewRepo repo1 = new ESDBViewRepo();
            repo1.Connect(st, "", "");
            foreach (XmlNode n in v1.ChildNodes)
            {
                // An existing view with the same Name is updated; otherwise a new view is created.
                ESDBView dv = repo1.GetOne(Util.GetAttribute(n, "Name"));
                if (dv == null)
                {
                    dv = new ESDBView();
                }
                // Failures are logged per view and the loop continues.
                if (!repo1.FromXml((XmlElement)n, dv))
                {
                    AddImportResult(LoadResString("R84238", "保存视图 @ 出错", Util.GetAttribute(n, "Name")), repo1.ErrDescription);
                }
            }
        }

        /// <summary>
        /// 导入表锁定和隐藏公式
        /// </summary>
        void ImportTmpLockExp(XmlElement node)
        {
            XmlNode v = node.SelectSingleNode("TmpProp");
            cTmpRepo repo = new cTmpRepo();
            repo.Connect(st, "", "");
            // The template is looked up by rtName after the first pass created or updated it; if
            // it is not found, nothing is changed.
            cTmp oTmp = repo.GetOne(Util.GetAttribute(v, "rtName"), CESEnum_KeyName.Rt_Std);
            if (oTmp == null)
            {
                return;
            }

            //导入表的锁定公式
            string lockExp = Util.GetAttribute(v, "LockExpText");
            // Each of the three formula groups is applied only when its text is non-empty; its
            // table and join attributes are overwritten only when present, so absent attributes
            // keep the stored values.
            if (!string.IsNullOrEmpty(lockExp))
            {
                oTmp.LockExpText = lockExp;
                oTmp.IfLockByExp = Util.GetAttributeInt(v, "IfLockByExp", 0) == 1;
                // GetNamedItem tells a missing attribute apart from an empty one, so an empty
                // LockDts still clears the value.
                if (v.Attributes.GetNamedItem("LockDts") != null)
                    oTmp.LockDts = Util.GetAttribute(v, "LockDts");
                if (v.Attributes.GetNamedItem("LockJoinCond") != null)
                    oTmp.LockJoinCond = Util.GetAttribute(v, "LockJoinCond");
            }

            //导入表的删除锁定公式
            string delLockExp = Util.GetAttribute(v, "LockDeleteExpText");
            if (!string.IsNullOrEmpty(delLockExp))
            {
                oTmp.LockDeleteExpText = delLockExp;
                oTmp.IfLockDeleteByExp = Util.GetAttributeInt(v, "IfLockDeleteByExp", 0) == 1;
                if (v.Attributes.GetNamedItem("LockDeleteDts") != null)
                    oTmp.LockDeleteDts = Util.GetAttribute(v, "LockDeleteDts");
                if (v.Attributes.GetNamedItem("LockDeleteJoinCond") != null)
                    oTmp.LockDeleteJoinCond = Util.GetAttribute(v, "LockDeleteJoinCond");
            }

            //导入表的隐藏公式
            string hideExp = Util.GetAttribute(v, "HidExpText");
            if (!string.IsNullOrEmpty(hideExp))
            {
                oTmp.HidExpText = hideExp;
                oTmp.IfHidByExp = Util.GetAttributeInt(v, "IfHidByExp", 0) == 1;
                if (v.Attributes.GetNamedItem("HidDts") != null)
                    oTmp.HidDts = Util.GetAttribute(v, "HidDts");
                if (v.Attributes.GetNamedItem("HidJoinCond") != null)
                    oTmp.HidJoinCond = Util.GetAttribute(v, "HidJoinCond");
            }

            // The template is updated only when at least one of the three formulas was present.
            if (!string.IsNullOrEmpty(lockExp) || !string.IsNullOrEmpty(delLockExp) || !string.IsNullOrEmpty(hideExp))
            {
                if (!repo.UpdateProp(ref oTmp, false, false, true, false))
                {
                    // This failure goes to ErrorAction, not to the log like the other steps.
                    AddImportError(LoadResString("R84233", "保存模板定义出错", ""), repo.ErrDescription);
                }
            }
        }

        /// <summary>
        /// 导入字段属性
        /// </summary>
        void ImportFldProp(XmlElement node)
        {
            ESRtTableRepo tabRepo = new ESRtTableRepo();
            tabRepo.Connect(st, "", "");

            string rtId = node.GetAttribute("rtId");
            var rtName = node.GetAttribute("rtName");

            XmlNode v1 = node.SelectSingleNode("Tables");
            if (v1 != null && v1.HasChildNodes)
            {
                int i = 0;
                // Current tables are loaded so that each exported table can be matched by Name.
                ESRtTables tabs = tabRepo.GetAll(rtId, true, false, false, true);
                if (tabs == null)
                {
                    AddImportResult(tabRepo.ErrDescription, "");
                    return;
                }
                AddImportResult(LoadResString("R84240", "导入模板 @ 数据规范", rtName), "");
                // Tables are taken in XML order; a table with no match is skipped without a log
                // line.
                foreach (XmlNode n in v1.ChildNodes)
                {
                    i++;
                    // The counter still counts skipped tables, so with three tables and the second
                    // missing, the log shows 1. and 3.
                    ESRtTable tab = tabs.Item(Util.GetAttribute(n, "Name"));
                    if (tab != null)
                    {
                        if (!tabRepo.FldPropFromSXml(n.OuterXml, st.loginInfo.workDir, ref tab, ""))
                        {
                            AddImportResult(LoadResString("R84241", "保存数据表 @ 数据规范出错", tab.Name), tabRepo.ErrDescription);
                        }
                        else
                        {
                            AddImportResult("    " + i.ToString() + ". " + LoadResString("R84242", "模板数据表 @ 数据规范 ", tab.Name), LoadResString("R84243", "导入成功"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 导入计算公式
        /// </summary>
        void ImportRules(XmlElement node, bool delQry = false)
        {
            var v = node.SelectSingleNode("Rules") as XmlElement;
            cRuleBaseRepo rRepo = new cRuleBaseRepo();
            rRepo.Connect(st, "", "");
            if (v != null && v.HasChildNodes)
            {
                string rtId = node.GetAttribute("rtId");
                var rtName = node.GetAttribute("rtName");
                // Rules need the rtId set in the first pass; without it an error line is logged
                // and nothing is saved.
                if (string.IsNullOrEmpty(rtId))
                {
                    AddImportResult(LoadResString("R84244", "保存表间公式定义出错"), LoadResString("R84254", "缺少模板内部编号"));
                    return;
                }
                rRepo.Connect(st, "", "");
                // delQry is passed to the repository together with the rules element.
                if (!rRepo.FromXml(v, rtId, delQry))
                {
                    AddImportResult(LoadResString("R84244", "保存表间公式定义出错"), rRepo.ErrDescription);
                    return;
                }
                AddImportResult(LoadResString("R84245", "导入模板 @ 表间公式", rtName), LoadResString("R84243", "导入成功"));
            }
        }

        /// <summary>
        /// 导入手机应用模块
        /// </summary>
        void ImportMbModule(XmlElement node)
        {
            // Uses the same feature threshold as export; below it the mobile module is not
            // imported.
            if (this.st.loginInfo.feature < 2)
            {
                //单机版不要导入手机端
                return;
            }

            var module = node.SelectSingleNode("MbModule") as XmlElement;
            // An absent or empty MbModule element means there is nothing to import.
            if (module == null || !module.HasChildNodes)
            {
                return;
            }

            var repo1 = new MbFuncInfoRepository(this.st);
            string rtId = node.GetAttribute("rtId");
            if (string.IsNullOrEmpty(rtId))
            {
                return;
            }

            ESRtTableRepo oTabRepo = new ESRtTableRepo();
            oTabRepo.Connect(st, "", "");
            // The template's current tables are passed with the module; if they cannot be loaded,
            // the step ends without logging.
            ESRtTables tabs = oTabRepo.GetAll(rtId, true, false, false);
            if (tabs == null)
            {
                return;
            }

            // The module is imported against the template id and its tables.
            if (!repo1.FromXml(module, rtId, tabs))
            {
                AddImportResult(LoadResString("R84246", "导入手机应用模块"), repo1.ErrDescription);
                return;
            }

            AddImportResult(LoadResString("R84246", "导入手机应用模块"), LoadResString("R84243", "导入成功"));
        }

        /// <summary>
        /// 导入Word模板参数规范
        /// </summary>
        void ImportWordParamStd(XmlElement node)
        {
            string rtId = node.GetAttribute("rtId");
            string rtName = node.GetAttribute("rtName");

            ESTmpWordRepo repo1 = new ESTmpWordRepo();
            repo1.Connect(st, "", "");
            // Loads the Word template by the rtId the first pass set, then applies the parameter
            // standards from the node.
            ESTmpWord dTmp1 = repo1.GetOne(rtId, CESEnum_KeyName.rtId, false, "", false, false);
            if (!repo1.FromXml_ParamStd(node, dTmp1))
            {
                AddImportResult(LoadResString("R27119", "导入模板 @ 数据规范", rtName), repo1.ErrDescription);
                return;
            }
            AddImportResult(LoadResString("R27119", "导入模板 @ 数据规范", rtName), LoadResString("R84243", "导入成功"));
        }

        /// <summary>
        /// 导入WOrd字段规范
        /// </summary>
        void ImportWordFldStd(XmlElement node)
        {
            string rtId = node.GetAttribute("rtId");
            string rtName = node.GetAttribute("rtName");

            //导入Word字段规范
            CESType_FilterTable typFilter = new CESType_FilterTable();
            typFilter.rtId = rtId;
            ESDBTableWordRepo fldStdRepo = new ESDBTableWordRepo();
            fldStdRepo.Connect(st, "", "");
            // Loads the current Word field standards for the template and applies the node's
            // values to them.
            var tws = fldStdRepo.GetAll(typFilter, true, false, false);
            if (!fldStdRepo.FromXml_Std(node, tws))
            {
                AddImportResult(LoadResString("R84240", "导入模板 @ 数据规范", rtName), fldStdRepo.ErrDescription);
                return;
            }

            AddImportResult(LoadResString("R84240", "导入模板 @ 数据规范", rtName), LoadResString("R84243", "导入成功"));
        }

        /// <summary>
        /// 导入打印属性
        /// </summary>
        void ImportPrintProp(XmlNode node)
        {
            // Templates without an RTSheetProp element keep their current print properties.
            if (node.SelectSingleNode("RTSheetProp") == null)
                return;

            string rtId = Util.GetAttribute(node, "rtId");

            ESSheetPropRepo v3 = new ESSheetPropRepo();
            v3.Connect(st, "", "");
            // Same Init arguments as on export, so the properties are saved for this template id.
            v3.Init(rtId, 0);

            if (!v3.Save(node.SelectSingleNode("RTSheetProp").OuterXml, false))
            {
                AddImportResult(LoadResString("R84247", "导入自定义打印属性出错"), v3.ErrDescription);
            }
        }

        /// <summary>
        /// 导入随机码
        /// </summary>
        private void ImportDataAutoId(XmlNode node, MemoryStream ms)
        {
            DataSet ds;

            // Reads the workbook with its first row taken as headers.
            ds = ExcelHelper.ReadExcel(ms, true);

            // A workbook in which every sheet is empty imports nothing.
            if (ds.Tables.Cast<DataTable>().Where(t => t.Rows.Count > 0).Count() <= 0)
                return;

            object[] tableData = new object[ds.Tables.Count];
            int iTableIndex = 0;
            foreach (DataTable table in ds.Tables)
            {
                // One array per sheet, with row 0 holding column names and the data after it; a
                // sheet with 2 rows and 3 columns gives a 3×3 array.
                object[,] sheetData = new object[table.Rows.Count + 1, table.Columns.Count];
                for (int iCol = 0; iCol < table.Columns.Count; ++iCol)
                {
                    // Headers fill row 0, so data row n goes into array row n.
                    sheetData[0, iCol] = (string)table.Columns[iCol].ColumnName;
                }
                int iRow = 0;
                foreach (DataRow row in table.Rows)
                {
                    iRow += 1;
                    for (int iCol = 0; iCol < table.Columns.Count; ++iCol)
                    {
                        sheetData[iRow, iCol] = row[iCol];
                    }

                }
                // Arrays keep the sheet order, matching the table names collected below.
                tableData[iTableIndex] = sheetData;

                iTableIndex++;
            }
            var tabs = ds.Tables.Cast<DataTable>().Select(t => t.TableName).ToArray();
            // Collects the StdName of every FldStd whose StdType attribute is 2 across the
            // template's fields, joined with commas.
            var stdName = string.Join(",", node.SelectNodes("Tables/Table/Fields/Field/FldStds/FldStd[@StdType=2]").Cast<XmlNode>().Select(n => Util.GetAttribute(n, "StdName")));

            ESStdAutoIdRepo repo = new ESStdAutoIdRepo();
            repo.Connect(st, "", "");
            // Sheet names, sheet arrays and standard names go to the repository in one call.
            repo.ImportData(tabs, tableData, stdName);
        }

        /// <summary>
        /// 导入数据
        /// </summary>
        private void ImportData(ESRtTables tabs, MemoryStream ms, string rtId, string rtName, MemoryStream ms_lo, int fileFormat = 1)
        {


            // The data repository is used to clear and then reload the template's data.
            cESM repo = new cESM();
            repo.Connect(st, "", "");
            // Existing data is deleted before the workbook is checked, so a workbook with no rows
            // leaves the template with no data.
            repo.DelTmpData(rtId, true, rtName);

            // fileFormat 1 reads the stream as Excel; any other value reads it as Excel 2007.
            DataSet ds = ExcelHelper.ReadExcel(ms, true, fileFormat == 1 ? CESEnum_fileFormat.Excel : CESEnum_fileFormat.Excel2007);

            // A workbook with no rows stops here, after the old data is already gone.
            if (ds.Tables.Cast<DataTable>().Where(t => t.Rows.Count > 0).Count() <= 0)
                return;

            DataTable dtLocationInfo = null;
            if (ms_lo != null)
            {
                // The location workbook is read without a header row, and only its first sheet is
                // used.
                var ds_lo = ExcelHelper.ReadExcel(ms_lo, false, fileFormat == 1 ? CESEnum_fileFormat.Excel : CESEnum_fileFormat.Excel2007);
                if (ds_lo != null && ds_lo.Tables.Count > 0)
                {
                    dtLocationInfo = ds_lo.Tables[0];
                }
            }
            


            // Tables, sheets and optional location info are imported together; on failure an error
            // line is logged.
            if (!repo.ImportData15(tabs, ds, rtId, dtLocationInfo))
            {
                AddImportResult(LoadResString("R84248", "保存模板 @ 数据出错", rtName), repo.ErrDescription);
                return;
            }
        }

        /// <summary>
        /// 导入操作组
        /// </summary>
        void ImportOpGroup(XmlElement node)
        {
            // Templates without an OpGroups element skip this step.
            var ogNode = node.SelectSingleNode("OpGroups") as XmlElement;

            if (ogNode == null) return;

            string rtId = node.GetAttribute("rtId");

            cTmpOpGroupRepo repo1 = new cTmpOpGroupRepo();
            repo1.Connect(st, "", "");
            if (!repo1.FromXml(ogNode, rtId))
            {
                AddImportResult(LoadResString("R84683", "导入自定义操作组"), repo1.ErrDescription);
                return;
            }
            AddImportResult(LoadResString("R84683", "导入自定义操作组"), LoadResString("R84243", "导入成功"));
        }

        /// <summary>
        /// Loads every data domain; when that fails, EchoError reports the failure and may throw,
        /// otherwise null is returned.
        /// </summary>
        private ESDataDomains GetDataDomains()
        {
            ESDataDomainRepo dRep = new ESDataDomainRepo();
            dRep.Connect(st, "", "");
            ESDataDomains dms = dRep.GetAll("");
            if (dms == null)
            {
                EchoError(dRep);
            }
            return dms;
        }

        /// <summary>
        /// 导入数据表，返回与导入表相关及组成的数据表集合
        /// </summary>
        private ESRtTables ImportTabs(XmlElement node, bool delTab = false)
        {
            // rtId must already be on the node, set by ImportTmpFile or ImportTmpFileWord.
            string rtId = node.GetAttribute("rtId");
            ESRtTableRepo tableRepo = new ESRtTableRepo();
            tableRepo.Connect(st, "", "");
            // Current tables of the template; the imported tables are merged into this set, which
            // is returned.
            ESRtTables oldTabs = tableRepo.GetAll(rtId, true, false, false, false);
            if (oldTabs == null)
            {
                EchoError(tableRepo);
            }
            XmlNode v1 = node.SelectSingleNode("Tables");
            // With delTab, existing tables that have no same-named Table in the package are
            // deleted, or all of them when the package has no Tables element.
            if (delTab)
            {
                //删除不用的
                foreach (ESRtTable t in oldTabs)
                {
                    // Matching is by the Name attribute inside an XPath predicate built from the
                    // table name.
                    if (v1 == null || v1.SelectSingleNode("Table[@Name='" + t.Name + "']") == null)
                    {
                        if (!tableRepo.Delete(t))
                        {
                            AddImportResult(LoadResString("R27137", ""), t.Name + tableRepo.ErrDescription);
                        }
                    }
                }
            }

            //建表
            int iTab = 0;
            // Tables are created or updated only when the package has at least one Table child.
            if (v1 != null && v1.HasChildNodes)
            {
                AddImportResult(LoadResString("R84249", "导入数据表："));

                //加载已有数据领域
                var ddms = GetDataDomains();
                // The domain repository saves any data types the package brings that this database
                // lacks.
                var ddRep = new ESDataDomainRepo();
                ddRep.Connect(st, "", "");

                // Each table is reused by Name when it exists, or created.
                foreach (XmlNode n in v1.ChildNodes)
                {
                    iTab++;
                    ESRtTable t1;
                    // An existing table is taken out of the set here and added back after FromXml,
                    // so it appears once, in its updated state.
                    t1 = oldTabs.Item(Util.GetAttribute(n, "Name"));
                    if (t1 == null)
                    {
                        t1 = new ESRtTable();
                    }
                    else
                    {
                        //已经处理的，先移除
                        oldTabs.Remove(t1.Name);
                    }
                    // The table is bound to this template before FromXml fills it.
                    t1.RtId = rtId;

                    // A failed table save is logged, and the loop still moves on to its fields and
                    // the next table.
                    if (!tableRepo.FromXml((XmlElement)n, ref t1, true))
                    {
                        AddImportResult(LoadResString("R84239", "保存数据表 @ 出错", Util.GetAttribute(n, "Name")), tableRepo.ErrDescription);
                    }
                    //导入数据领
                    foreach (var f in t1.Fields)
                    {
                        // Only fields whose data type is not a known domain are looked up in the
                        // table's XML.
                        if (!ddms.ContainsKey(f.DataType))
                        {
                            //查找对应领域
                            var dd = n.SelectSingleNode("Fields/Field/Field/dataType[@Name='" + f.DataType + "']");
                            // When the package has no matching dataType element, the field's type
                            // is left as it is.
                            if (dd != null)
                            {
                                var dm = new ESDataDomain();
                                dm.Name = Util.GetAttribute(dd, "Name");
                                dm.DataLen = Util.GetAttributeInt(dd, "DataLen", 0);
                                dm.DataDec = Util.GetAttributeInt(dd, "DataDec", 0);
                                dm.BaseType = (CESEnum_BaseType)Util.GetAttributeInt(dd, "BaseType", 0);
                                dm.MatchPattern = Util.GetAttribute(dd, "MatchPattern");
                                dm.Description = Util.GetAttribute(dd, "description");
                                dm.CreUid = st.loginInfo.userId;
                                dm.CreUName = st.loginInfo.userName;
                                dm.CreTime = DateTime.Now;
                                dm.OtherCanDesign = Util.GetAttribute(dd, "otherCanDesign") == "1";
                                // Creation details come from the current login; a failed save is
                                // logged.
                                if (!ddRep.Save(ref dm))
                                {
                                    AddImportResult(LoadResString("R84250", "保存自定义数据类型 @ 出错", f.DataType), ddRep.ErrDescription);
                                }
                                // The domain is added to the known set even if saving failed, so
                                // later fields of the same type do not try again.
                                ddms.Add(f.DataType, dm, dm.Id);
                            }
                        }
                    }


                    // The table goes back into the returned set after its fields are handled.
                    oldTabs.Add(t1);
                    AddImportResult("     " + iTab.ToString() + ". " + t1.Name, LoadResString("R84243", "导入成功"));
                }
            }
            // The set is returned to callers such as ImportTmpFile.
            return oldTabs;
        }

        /// <summary>
        /// Imports a dashboard node through its repository, which reports a message that becomes
        /// the log title on success.
        /// </summary>
        private void ImportDashBoard(XmlElement node)
        {
            var repo = new ESBIDashBoardRepo();
            repo.Connect(st, "", "");
            string msg = "";
            // The repository is given the work directory along with the dashboard node.
            if (!repo.FromXml(node, ref msg, st.loginInfo.workDir))
            {
                AddImportResult(LoadResString("R83923", "保存仪表板出错"), repo.ErrDescription);
                return;
            }
            AddImportResult(msg, LoadResString("R84243", "导入成功"));
        }

        /// <summary>
        /// 导入模板
        /// </summary>
        private void ImportTmpFileWord(XmlElement node, bool delTab = false, bool withData = false)
        {
            // Same sheet-file lookup as ImportTmpFile, but for Word templates.
            XmlNode v = node.SelectSingleNode("TmpProp");

            //表样文件
            string fileName = ToFileName(Util.GetAttribute(v, "rtName")) + ".es";
            // The file name is rtName after ToFileName plus ".es", as TmpWordSpec wrote it.
            MemoryStream input = files.ContainsKey(fileName) ? files[fileName] : null;
            if (input == null)
            {
                // Logged rather than sent to EchoError, so a missing file never throws here.
                AddImportResult(LoadResString("R84232", "模版表样文件 @ 不存在"));
                return;
            }

            ESTmpWordRepo repo = new ESTmpWordRepo();
            repo.Connect(st, "", "");

            //word模板用RtName
            ESTmpWord oTmp = repo.GetOne(Util.GetAttribute(v, "rtName"), CESEnum_KeyName.Rt_Std, false, "", false, false);

            // A Word template that does not exist yet is marked isNew=1 and starts from a new
            // object.
            if (oTmp == null)
            {
                Util.SetAttribute(node, "isNew", 1);
                oTmp = new ESTmpWord();
            }

            bool noUse = false;
            bool noUse2 = false;
            // The uniqueness check fills flags through ref arguments; only noUse is read.
            repo.isUnique(Util.GetAttribute(v, "rtNo"), Util.GetAttribute(v, "rtName"), ref noUse, ref noUse2, oTmp.RtId);
            // A used number is logged, but unlike ImportTmpFile the import carries on.
            if (!noUse)
            {
                AddImportResult(LoadResString("R84251", "模板编号 @ 已被使用，请重新输入", Util.GetAttribute(v, "rtNo")));
            }

            //保存工作簿
            var oTempFile = Path.GetTempFileName();
            // The sheet stream is written to a temporary file because FromXml takes a path.
            using (System.IO.FileStream file = new System.IO.FileStream(oTempFile, System.IO.FileMode.OpenOrCreate))
            {
                input.WriteTo(file);
                file.Close();
            }

            // Properties, parameters and the file are saved in one call; on failure the template
            // is abandoned.
            if (!repo.FromXml(node, ref oTmp, oTempFile))
            {
                AddImportResult(LoadResString("R84233", "保存模板定义出错"), repo.ErrDescription);
                return;
            }
            File.Delete(oTempFile);
            // The template's rtId is stored on the node for ImportTabs and the second pass.
            node.SetAttribute("rtId", oTmp.RtId);
            AddImportResult(LoadResString("R84234", "导入模板属性及文件"), LoadResString("R84243", "导入成功"));

            // The returned set is not used here; the tables are read again below.
            ImportTabs(node, delTab);

            ESRtTableRepo tableRepo = new ESRtTableRepo();
            tableRepo.Connect(st, "", "");
            // Current tables, read after the table import, for the data load.
            ESRtTables tabs = tableRepo.GetAll(oTmp.RtId, true, false, false, false);

            // Only the .esd workbook is loaded, with no location data.
            if (withData)
            {
                string fileNameEsd = ToFileName(oTmp.RtName) + ".esd";
                if (files.ContainsKey(fileNameEsd))
                {
                    MemoryStream fileDt = files[fileNameEsd];
                    // The data is always read in format 1, that is, as Excel.
                    ImportData(tabs, fileDt, oTmp.RtId, oTmp.RtName, null, 1);
                    fileDt.Close();
                }
            }
        }

        /// <summary>
        /// 检查名称和编号是否被占用
        /// </summary>
        public List<string> CheckUnique(List<ImportItemInfo> imports, List<string> names)
        {
            // Existing Word templates and spreadsheet templates are loaded once for all checks.
            var wds = m_oWordRepo.GetAll();
            var tabs = m_oTmpRepo.GetAll();

            // Collects clashing numbers to return; clashing names are added to the caller's names
            // list.
            List<string> nos = new List<string>();
            foreach (var wno in imports.Where(t => t.Type == CESEnum_objType.WordTmp))
            {
                // A number clashes when an existing template with a different name uses it.
                // Importing "A01"/"Sales" while "Costs" holds "A01" adds "A01"; if "Sales" itself
                // holds "A01", only the name is added.
                if (wds.Exists(t => t.RtNo == wno.RtNo && t.RtName != wno.RtName))
                    nos.Add(wno.RtNo);

                // Any existing template with the same name adds that name.
                if (wds.Exists(t => t.RtName == wno.RtName))
                    names.Add(wno.RtName);
            }
            // Spreadsheet templates follow the same rules; dashboards are not checked.
            foreach (var tno in imports.Where(t => t.Type == CESEnum_objType.rtTable))
            {
                if (tabs.Exists(t => t.RtNo == tno.RtNo && t.RtName != tno.RtName))
                    nos.Add(tno.RtNo);

                if (tabs.Exists(t => t.RtName == tno.RtName))
                    names.Add(tno.RtName);
            }
            return nos;
        }

        /// <summary>
        /// 导入附加组合操作
        /// </summary>
        private void ImportTmpAction(XmlElement node)
        {
            // Templates without a TmpAction element skip this step.
            var action = (XmlElement)node.SelectSingleNode("TmpAction");

            if (action == null) return;

            var rtId = node.GetAttribute("rtId");
            var repo = new cTmpActionRepo();
            repo.Connect(st, "", "");

            // Actions are imported against the rtId from the first pass.
            if (!repo.FromXml(action, rtId))
            {
                AddImportResult(LoadResString("R83703", "导入模板附加动作"), repo.ErrDescription);
                return;
            }
            AddImportResult(LoadResString("R83703", "导入模板附加动作"), LoadResString("R84243", "导入成功"));
        }

        /// <summary>
        /// 返回导入的模板主键Id
        /// </summary>
        public string Import(Dictionary<string, MemoryStream> files, string rtNo, bool delTab = false, bool delQry = false, bool withData = false, Dictionary<string, string> depends = null)
        {
            // The caller's dictionary becomes the shared file set, and later steps read and close
            // streams in it.
            this.files = files;

            // Takes the first entry whose name ends in ".esx"; the set must contain one.
            var file = this.files.Where(t => t.Key.EndsWith(".esx")).FirstOrDefault();
            // The manifest is decrypted and parsed exactly as GetImport does.
            XmlNode root = GetEsx(file.Value.ToArray()).DocumentElement;
            //按先依赖，后主模板的顺序把依赖模板整理成集合到主模板节点下
            ESUserRepo uRepo = new ESUserRepo();
            uRepo.Connect(st, "", "");
            // Maps UserNames back to user ids in this database for every AuthScope with
            // ScopeType=3.
            foreach (XmlNode n in root.SelectNodes("//AuthScope[@ScopeType=3]"))
            {
                var names = Util.GetAttribute(n, "UserNames");
                // Names are looked up as a comma-separated list.
                var ids = uRepo.GetUserIds(names);
                // When no user matches, UserNames is removed and the exported UserIds stay;
                // otherwise UserIds is replaced.
                if (string.IsNullOrEmpty(ids))
                {
                    n.Attributes.RemoveNamedItem("UserNames");
                }
                else
                {
                    Util.SetAttribute(n, "UserIds", ids);
                }
            }

            // Resource files under extmp/ or Styles/ are written into the work directory, creating
            // folders as needed and overwriting existing files.
            foreach (var f in this.files.Keys)
            {
                if (f.StartsWith("extmp/") || f.StartsWith("Styles/"))
                {
                    var path = Path.Combine(st.loginInfo.workDir, f);
                    // Any name that resolves outside the work directory, such as "extmp/../../x",
                    // is skipped.
                    if (!IsUnderFolder(st.loginInfo.workDir, path))
                    {
                        continue;
                    }
                    // Creates missing folders before the file is written.
                    if (!Directory.Exists(Path.GetDirectoryName(path)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                    }
                    using (System.IO.FileStream newFile = new System.IO.FileStream(path, System.IO.FileMode.Create))
                    {
                        this.files[f].WriteTo(newFile);
                        newFile.Close();
                    }
                }
            }
            //依赖模板排列
            var tmps = new List<XmlElement>();
            // Only dependencies listed in depends are imported, in package order, each with the
            // rtNo given in the map.
            foreach (XmlNode t in root.ChildNodes)
            {
                if (t != root.FirstChild)
                {
                    var name = Util.GetAttribute(t, "rtName");
                    // Names are matched by rtName; each one is removed from the caller's map, so a
                    // later node with the same name is skipped.
                    if (depends != null && depends.ContainsKey(name))
                    {
                        Util.SetAttribute(t.SelectSingleNode("./TmpProp"), "rtNo", depends[name]);
                        tmps.Add((XmlElement)t);
                        // The caller's map is changed here.
                        depends.Remove(name);
                    }
                }
            }

            //主模板
            Util.SetAttribute(root.FirstChild.SelectSingleNode("./TmpProp"), "rtNo", rtNo);
            // The main template gets the caller's rtNo and is added last, after every dependency.
            tmps.Add((XmlElement)root.FirstChild);

            AddImportResult(LoadResString("R84252", "开始导入模板"));
            int iNo = 0;
            // First pass: template definitions, files, tables and data for each template, then one
            // committed progress step.
            foreach (XmlElement t in tmps)
            {
                iNo++;
                var rtName = Util.GetAttribute(t, "rtName");
                // Only the main template gets the plain import log line; dependencies are
                // numbered.
                if (t != root.FirstChild)
                {
                    AddImportResult(LoadResString("R84255", "导入依赖模板") + " " + iNo + "." + rtName);
                }
                else
                {
                    AddImportResult(LoadResString("R84253", "导入模板") + " " + rtName);
                }

                // wordTmp is tested before dashBoard; anything else is a spreadsheet template,
                // which also gets its print properties.
                if (Util.GetAttribute(t, "wordTmp") == "1")
                {
                    //导入Word模板
                    ImportTmpFileWord(t, delTab, withData);
                }
                else if (Util.GetAttribute(t, "dashBoard") == "1")
                {
                    //导入仪表板
                    ImportDashBoard(t);
                }
                else
                {
                    //导入cTmp 表样定义
                    ImportTmpFile(t, withData, delTab, delQry);

                    //导入打印行高度定义
                    ImportPrintProp(t);
                }

                //进度
                UpdProg(1, true);
            }

            // Second pass, run after every template's first pass, so each node already carries the
            // rtId these steps read.
            foreach (XmlElement t in tmps)
            {
                //导入WebApi
                ImportWebApi(t);

                //导入视图
                ImportView(t);

                //导入表锁定和隐藏
                ImportTmpLockExp(t);

                //导入字段属性
                ImportFldProp(t);

                //导入计算公式定义
                ImportRules(t, delQry);

                //导入操作组
                ImportOpGroup(t);

                //导入附加组合操作
                ImportTmpAction(t);

                // Intermediate progress only; nothing is committed until the end.
                UpdProg(0.5f);
                //	6.2	导入工作流定义
                ImportWorkFlow(t);

                //导入手机应用模块
                ImportMbModule(t);

                //导入word模板信息
                if (t.GetAttribute("wordTmp") == "1")
                {
                    // Word templates also get their parameter and field standards.
                    ImportWordParamStd(t);
                    ImportWordFldStd(t);
                }
            }

            AddImportResult(LoadResString("R84256", "导入完成"));

            // Commits the final progress step.
            UpdProg(1, true);

            // Returns the rtId stored on the main node during the first pass; the dashboard path
            // does not set it.
            return Util.GetAttribute(root.FirstChild, "rtId");
        }
    }
}
