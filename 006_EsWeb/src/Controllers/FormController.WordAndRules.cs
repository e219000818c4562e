/*
 * Builds the XML parameters for a task that initializes a form's tables from existing rows, and
 * exports Word or PDF documents from a Word template, either per record or from values entered on
 * the form page. MakeInitXmlPara writes a para element naming the main table, key fields, filler
 * and workflow options, plus one t element per sub-table with its join fields. SaveTaskSetting
 * reads such a para, copies each listed table's rows that have no ExcelServerRcId into a datas
 * element, and with ds=1 deletes those rows afterward and commits. ExportWord fills one shared
 * data dictionary, first from the template's query rules (ApplyRule) and then from the user's
 * field values (MakeInputFldData), and passes it to XmlWord.FillDataToWord. Generated files are
 * stored in Cache under a token, and a file result is returned for that token.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using System.IO;
using System.Linq;
using System.Data;
using System.Text;
using System.Web;
using System.Xml;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using CLDBCommon;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using EsWeb.Utility;
using EsWeb.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using LdapForNet.Utils;
using System.Text.Encodings.Web;

namespace EsWeb.Controllers
{
    public partial class FormController : BaseApiController    {
        #region 填表

        #region 配置

        #region Init

        /// <summary>
        /// 保存Task配置参数
        /// </summary>
        private string SaveTaskSetting(CLDBCommon.IDBAccessor dba, string para, ESRtTables rtts)
        {
            // ds is declared outside the try so the finally block can read it; the catch resets it
            // to 0 so no rows are deleted after a failure.
            int ds = 0;
            // Real names of the tables whose rows were read, in read order; the finally block
            // deletes from exactly these tables.
            List<string> delNames = new List<string>();
            try
            {
                XmlDocument doc = new XmlDocument();
                // para is wrapped in a root element so it parses as one document even with several
                // top-level nodes; every XML result of this method therefore has root as its outer
                // element.
                doc.LoadXml("<root>" + para + "</root>");
                XmlElement root = doc.DocumentElement;
                // Expects a para element directly under root, as MakeInitXmlPara produces; mt is
                // the main table name and ds the delete-after-read flag.
                XmlElement cfgNode = (XmlElement)root.SelectSingleNode("para");
                string mt = Pubfunc.getNodeAttr(cfgNode, "mt", "");
                ds = Pubfunc.getNodeAttr(cfgNode, "ds", 0);
                int cnt = 0;
                // Only the main table's unlinked rows are counted; here the table is addressed by
                // RefName, while the reads below use each table's RealName.
                var sql = string.Format("select count(1) from {0} where ExcelServerRcId is null", rtts.Item(mt).RefName);
                using (var rs = dba.ExecQuery(sql, new cESParams(), "", 0, 0, 0))
                {
                    cnt = (int)rs.get_fieldsInt(0);
                }
                // With ds=1 and no unlinked main-table rows, an empty string is returned; delNames
                // is still empty at this point, so the cleanup only commits.
                if (ds == 1 && cnt == 0)
                {
                    //删除数据
                    return "";
                }
                // With ds=0 the wrapped parameter comes back unchanged and no rows are read; any
                // other ds value goes on to read rows, but only ds=1 deletes them afterward.
                if (ds == 0)
                {
                    return doc.OuterXml;
                }
                // datas is appended to root beside para, so the returned XML carries both the
                // configuration and the rows.
                XmlElement tsNode = doc.CreateElement("datas");
                root.AppendChild(tsNode);
                //把数据插入
                var sqlFormat = "select {0} from {1} where ExcelServerRcId is null";
                var flds = "";
                var datas = cfgNode.SelectNodes("t");
                
                // Index 0 is the main table and indexes 1..n map to the t elements in order; with
                // two sub-tables the loop runs three times and emits three data elements.
                foreach (int i in Enumerable.Range(0, datas.Count + 1))
                {
                    XmlElement tNode = doc.CreateElement("data");
                    tsNode.AppendChild(tNode);
                    //取表名
                    ESRtTable rtTable;
                    if (i == 0)
                    {
                        rtTable = rtts.Item(mt);
                    }
                    else
                    {
                        XmlElement eleDt = (XmlElement)datas.Item(i - 1);
                        // A sub-table is resolved from the name attribute that MakeInitXmlPara
                        // wrote.
                        rtTable = rtts.Item(eleDt.GetAttribute("name"));
                    }
                    // rttId ties each data element back to its table definition.
                    Util.SetAttribute(tNode, "rttId", rtTable.Id);
                    delNames.Add(rtTable.RealName);
                    flds = "";
                    //拼fields
                    foreach (var fld in rtTable.Fields)
                    {
                        // Each column is aliased as F plus the field id, so a field with Id 7 is
                        // selected as F7 and the result columns are named by these aliases.
                        Pubfunc.f_appItemToList($"{fld.RealName} as F{fld.Id.ToString()}", ref flds, ",", false);
                    }
                    sql = string.Format(sqlFormat, flds, rtTable.RealName);
                    using (var rs = dba.ExecQuery(sql, new cESParams(), "", 0, 0, 0))
                    {
                        while (!rs.eof)
                        {
                            // Each result row becomes a row element holding one f element per
                            // column, with the value converted to text and defaulting to "".
                            XmlElement rNode = doc.CreateElement("row");
                            tNode.AppendChild(rNode);
                            for (int j = 0; j < rs.fieldCount; j++)
                            {
                                var fNode = doc.CreateElement("f");
                                fNode.SetAttribute("id", rs.get_fieldName(j));
                                fNode.SetAttribute("v", rs.get_fields(j, "").ToString());
                                rNode.AppendChild(fNode);
                            }
                            rs.MoveNext();
                        }
                    }
                }
                return doc.OuterXml;
            }
            catch (System.Exception ex)
            {
                // Resetting ds skips the delete-and-commit in the finally block; the exception
                // message is passed on to EchoError.
                ds = 0;
                this.EchoError(-1, ex.Message);
            }
            finally
            {
                // This cleanup runs even after an early return, but not after an exception: with ds=1 it
                // deletes the unlinked rows from every table already added to delNames, then
                // commits. When the main table had no such rows, delNames is empty and only the
                // commit runs.
                if (ds == 1)
                {
                    //清空
                    var delSql = "delete from {0} where ExcelServerRcId is null";
                    var xert = "";
                    foreach (var rName in delNames)
                    {
                        xert = string.Format(delSql, rName);
                        // Each delete runs separately through ExecSql, which takes the statement
                        // by ref.
                        dba.ExecSql(ref xert, null, "", false);
                    }
                    // Commits the deletes on the same accessor that read the rows.
                    dba.CommitTrans();
                }
            }
            // Reached only when the catch block completes without leaving the method.
            return "";
        }

        /// <summary>
        /// 通用多表写入任务配置
        /// </summary>
        private string MakeInitXmlPara(string rtId, InitDataModel initdata, ESRtTables tabs, int filler, string fillerFld, int wftType, int wftId, int ds)
        {
            // The para element built here is what SaveTaskSetting later parses, after wrapping it
            // in root.
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("para"));

            var mt = tabs.Find(t => t.Id == initdata.MainTblId);
            // Identity columns are excluded from the key, because, per the error text, an
            // initialization may not use an auto-numbered field as its unique key.
            var pkfs = mt.Fields.Where(f => f.IsPk && !f.IsIdentity);
            // When no such field exists the error is echoed; should execution continue, pk and tp
            // become empty strings.
            if (pkfs.Count() == 0)
            {
                this.EchoError(-1, Util.GetString(mRm, "R54962", "系统初始化的时候不能使用系统自动编号类型的字段作为唯一主键"));
            }
            // pk is the comma-joined key field names, for example "Code,Dept" for two key fields.
            root.SetAttribute("pk", string.Join(",", pkfs.Select(f => f.Name).ToArray()));
            // Each key field's base type, in the order of pk: a number (1) is filtered by having a value.
            root.SetAttribute("tp", string.Join(",", pkfs.Select(f => (int)f.BaseType)));
            root.SetAttribute("rtid", rtId);
            root.SetAttribute("mt", mt.Name);
            root.SetAttribute("fillerOption", filler.ToString());
            // filler holds the current login user name, while fillerOption carries the numeric
            // filler setting.
            root.SetAttribute("filler", st.loginInfo.userName);
            root.SetAttribute("fillerField", fillerFld);
            root.SetAttribute("wfOption", wftType.ToString());
            //=0:不控制工作流,=1:直接套用工作流，=2：加入审核流程,=3：加入审核流程3+1模式
            root.SetAttribute("wftId", wftType == 0 ? "0" : wftId.ToString());
            // ds is passed through so SaveTaskSetting knows whether to read and then delete the
            // source rows.
            Util.SetAttribute(root, "ds", ds);
            
            //子表 
            foreach (int tabId in initdata.Tables.Keys)
            {
                if (tabId == initdata.MainTblId) continue;
                XmlElement tEl = doc.CreateElement("t");
                tEl.SetAttribute("name", tabs.Find(t => t.Id == tabId).Name);
                foreach (InitDataRelModel s in initdata.Rels[tabId])
                {
                    // Each relation pairs a main-table field (pk) with a sub-table field (fk) in
                    // one jion element.
                    XmlElement jionEl = doc.CreateElement("jion");
                    jionEl.SetAttribute("pk", s.MainFld);
                    jionEl.SetAttribute("fk", s.SubFld);
                    tEl.AppendChild(jionEl);
                }
                root.AppendChild(tEl);
            }
            return doc.OuterXml;
        }

        #endregion

        #region Word

        /// <summary>
        /// 获取文档已经使用了的标准
        /// </summary>
        private List<ESDBFieldWord> GetWordStdFlds(string rtId)
        {
            ESDBTableWordRepo r = new ESDBTableWordRepo();
            r.Connect(st);
            // Loads every word table defined for the template; a null result is reported through
            // the repository's error.
            ESDBTablesWord repo = r.GetAll(new CESType_FilterTable()
            {
                rtId = rtId,
            });
            if (repo == null) { this.EchoError(r); }
            // Collects fields that carry a standard (StdId not 0), plus fields whose ids appear in
            // an enum field's default list.
            List<ESDBFieldWord> flds = new List<ESDBFieldWord>();
            var ids = "";
            var idsKeep = "";
            int id = 0;
            foreach (var item in repo)
            {
                foreach (var item1 in item.Fields)
                {
                    if (item1.StdId != 0)
                    {
                        flds.Add(item1);
                        id = item1.Id;
                        // idsKeep records the ids already added, so the second pass never adds the
                        // same field twice.
                        Pubfunc.f_appItemToList(id.ToString(), ref idsKeep, ",", false);
                        //枚举默认值也要处理
                        if (item1.StdType == CESEnum_StdType.Enum && !string.IsNullOrEmpty(item1.ListFill))
                        {
                            var ms = item1.ListFill.Split(',');
                            for (int i = 0; i < ms.Length; i++)
                            {
                                // ListFill is a comma list of pairs separated by "->", and the
                                // part after the arrow is taken as a field id; "A->12,B->15" adds
                                // 12 and 15 to ids.
                                Pubfunc.f_appItemToList(ms[i].Split(new string[] { "->" }, StringSplitOptions.None)[1], ref ids, ",", false);
                            }
                        }
                    }
                }
            }
            // The second pass runs only when some enum default list named field ids.
            if (ids.Length > 0)
            {
                foreach (var item in repo)
                {
                    foreach (var item1 in item.Fields)
                    {
                        //在fids中排除已经存在的
                        id = item1.Id;
                        if (!Pubfunc.f_itemExists(id.ToString(), idsKeep, ","))
                        {
                            id = item1.Id;
                            if (Pubfunc.f_itemExists(id.ToString(), ids, ","))
                            {//如果有，一定该字段选择了外部帮助机制。
                                flds.Add(item1);
                            }
                        }
                    }
                }
            }
            return flds;
        }

        /// <summary>
        /// Returns what the export form needs: the rule-used template parameters, the standards in
        /// use, drop-down options and a suggested file name.
        /// </summary>
        public ApiResult GetWordParams(string rtId)
        {
            ESTmpWordRepo repo = new ESTmpWordRepo();
            repo.Connect(st);
            ESTmpWord tmp = repo.GetOne(rtId, CESEnum_KeyName.RefName, false);
            if (tmp == null) { this.EchoError(repo); }
            var sUsedParamNames = "";
            cRuleQryRepo r1 = new cRuleQryRepo();
            r1.Connect(st);
            var sFilter = new CESType_FilterRule();
            sFilter.rtIds = rtId;
            // SuperRuleType 1 selects the query rules, the same filter ApplyRule uses.
            sFilter.SuperRuleType = 1;
            var qryRules = r1.GetAll(sFilter);
            if (qryRules == null) { this.EchoError(r1); }
            if (qryRules.Count > 0)
            {
                cRuleAgent agent = new cRuleAgent();
                agent.Connect(st);
                var spec = "";
                foreach (var item in qryRules)
                {
                    // getInputVar returns "name:value" items separated by commas; only each name
                    // before the colon is kept, without duplicates.
                    spec = agent.getInputVar(((cRuleBase)item).RuleSpec);
                    if (spec.Length > 0)
                    {
                        foreach (var spe in spec.Split(','))
                        { Pubfunc.f_appItemToList(spe.Split(':')[0], ref sUsedParamNames, ",", false); }
                    }
                }
            }
            //字典参数
            var stdPs = from t in tmp.Params
                        where Pubfunc.f_itemExists(t.ParamName, sUsedParamNames, ",")
                        select new { Name = t.ParamName, ParamType = t.ParamType, StdType = t.StdType, StdName = t.StdName, StdId = t.StdId, MultiLine = t.MultiLine, ParamCaptionP = t.ParamDesc, DataSrc = "", Fill = t.ListFill, ParamId = t.ParamId, IsParam = true };
            //数据库表字典、枚举
            var stds = from t in GetWordStdFlds(rtId)
                       where t.StdType != CESEnum_StdType.SimpleType
                       select new { Name = t.Name, ParamType = t.BaseType, StdId = t.StdId, StdName = t.StdName, StdType = t.StdType, MultiLine = "", Fill = t.ListFill, ParamId = t.Id, IsParam = false };

            // Template parameters are returned as ps only when a query rule uses them, and only
            // non-simple standards are returned as stds; Union makes each drop-down standard id
            // distinct, so each one's SQL runs once and Add never meets a duplicate key.
            Dictionary<int, object> stdDropDownOptions = new Dictionary<int, object>();
            var resId = stdPs.Where(p => p.StdType == CESEnum_StdType.DropDown).Select(p => p.StdId)
                .Union(stds.Where(f => f.StdType == CESEnum_StdType.DropDown).Select(f => f.StdId));
            foreach (var wordStdId in resId)
            {
                stdDropDownOptions.Add(wordStdId, ExecStdDropDown(wordStdId));
            }

            // Suggested file name: the template name, a hyphen, and today's date in year-month-day
            // form.
            var tmpName = tmp.Name + "-" + DateTime.Now.ToString("yyyy-MM-dd");
            return Api(new { ps = stdPs, stds = stds, options = stdDropDownOptions, name = tmpName });
        }
        //带SQL的下拉字典，要执行一次SQL
        private DataTable ExecStdDropDown(int stdId)
        {
            ESStdDropdownRepo repo = new ESStdDropdownRepo();
            repo.Connect(st);
            ESStdDropdown dd = repo.GetOne(stdId);
            if (dd == null) { this.EchoError(repo);  }
            // Runs the drop-down standard's SQL and returns the resulting rows as a DataTable.
            var rs = repo.Execute(dd);
            if (rs == null) { this.EchoError(repo); }
            return rs.ToDataTable();
        }
        private ESRtTablesWord GetRtTablesWord(string rtId)
        {
            ESRtTableWordRepo rr = new ESRtTableWordRepo();
            rr.Connect(st);
            var rtt = rr.GetRtTablesOnRt(rtId);
            if (rtt == null) { this.EchoError(rr); }
            return rtt;
        }
        private ESTmpWord GetWordTmp(string rtId, bool withTmpFile = false, bool getSub = false)
        {
            ESTmpWordRepo repo = new ESTmpWordRepo();
            repo.Connect(st);
            // withTmpFile and getSub are passed straight through to GetOne; a null template is
            // reported through the repository's error.
            ESTmpWord tmp = repo.GetOne(rtId, CESEnum_KeyName.RefName, withTmpFile, "", false, getSub);
            if (tmp == null) { this.EchoError(repo); }
            return tmp;
        }

        [ActionName("ExportWordByRcAsync")]
        public ApiResult ExportWordByRcAsync(string rtId, string[] rcIds = null)
        {
            // Session id, ticks and a random number from 0 to 999 make a key unique to this
            // request, so concurrent exports do not share a cache entry.
            var key = $"{st.loginInfo.sesId}_{DateTime.Now.Ticks}{System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000)}";
            var handler = new ManualResetEvent(false);
            Action<object> act = (obj) =>
            {
                try
                {
                    ExportWordByRc(rtId, rcIds, key);
                    handler.Set();
                }
                catch (Exception)
                {
                }
            };
            // An entry with progress 0 is stored under the key before the thread starts, so the
            // front end can poll it at once.
            Util.SaveFile(Cache, null, "", "", key, 0, "", "", ""); //立即写入个进度信息，方便前端取

            // The export runs on its own thread and stores its file under the same key with
            // progress 100.
            var th = new Thread(new ParameterizedThreadStart(act.Invoke));
            th.Start();
            // Waits at most two seconds: a fast export returns its finished file, otherwise the
            // progress-0 entry is returned and the client keeps polling. If the export throws, the
            // handler is never set and the wait runs to its timeout.
            handler.WaitOne(2000);
            return Api(Util.FileResult(Cache, key));
        }
        /// <summary>
        /// 按记录打印
        /// </summary>
        public ApiResult ExportWordByRc(string rtId, string[] rcIds = null, string tk = "")
        {
            // The record ids are passed on as one comma-joined string.
            var ids = string.Join(",", rcIds);
            //准备工作目录(xsl打印模版将输出在该工作目录)
            if (string.IsNullOrEmpty(tk))
                tk = "t" + DateTime.Now.Ticks;
            // A fresh subdirectory named by ticks under the session work directory ensures every
            // file found in it later comes from this run.
            var exportDirPath = Util.SesWorkDir(st) + System.IO.Path.DirectorySeparatorChar + DateTime.Now.Ticks;
            if (!System.IO.Directory.Exists(exportDirPath)) { System.IO.Directory.CreateDirectory(exportDirPath); }
            var tmp = GetWordTmp(rtId, withTmpFile: true, getSub: true);
            var m1 = new cESM();
            m1.Connect(st);
            // CreateWordByRc writes the generated documents for the records into this directory.
            if (!m1.CreateWordByRc(tmp, ids, exportDirPath))
            {
                this.EchoError(m1);
            }
            ESLogItem reLog = new ESLogItem(mRm.GetString("R84196"), $"{mRm.GetString("R84109")}:{tmp.RtName}," + mRm.GetString("R84196"), CESEnum_AppNo.RtData, CESEnum_LogType.DBDataPrint, "")
            {
                RtId = tmp.RtId,
                RtName = tmp.RtName
            };
            Util.AddLog(st, reLog);
            var f1= System.IO.Directory.GetFiles(exportDirPath);
            // More than one file is zipped into a single archive named after the template; a
            // single file is stored as it is, with a content type built from its extension.
            if (f1.Length > 1)
            {
                var ms = ExportUtil.Zip(f1.ToDictionary(f => System.IO.Path.GetFileName(f), f => ExportUtil.GetMemoryStream(f)));
                Util.SaveFile(Cache, ms, tmp.Name + ".zip", "application/octet-stream", tk, 100, "", "", "");
            }
            else
            {
                var curF = f1[0];
                Util.SaveFile(Cache, ExportUtil.GetMemoryStream(curF), System.IO.Path.GetFileName(curF), "application/" + System.IO.Path.GetExtension(curF), tk, 100, "", "", "");
            }
            // The work directory is removed once the result has been stored in Cache under tk.
            System.IO.Directory.Delete(exportDirPath, recursive: true);
            return Api(Util.FileResult(Cache, tk));
        }
        /// <summary>
        /// 直接导出Word模版(来自表单页面)
        /// </summary>
        public ApiResult ExportWord(string rtId, List<NameValueParam<string, string>> ps, List<NameValueParam<string, string>> stds)
        {
            var tmp = GetWordTmp(rtId, true, true);
            var tabs = GetRtTables(rtId);
            var data = new Dictionary<string, Dictionary<string, object>>();
            // Parameter names are matched ignoring case; a null list becomes an empty dictionary.
            var userParams = ps == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : ps.ToDictionary(it => it.Name, it => it.Value, StringComparer.OrdinalIgnoreCase);
            // Query rules fill data first; MakeInputFldData then adds only fields not yet present
            // in data, so values already placed there for a field are kept.
            ApplyRule(rtId, data, userParams, tabs);
            Dictionary<string, string> KVS = stds == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : stds.ToDictionary(it => it.Name, it => it.Value, StringComparer.OrdinalIgnoreCase);
            // System variables are added to KVS before the field values are merged into data.
            this.AppendInputFldSysVar(rtId, KVS); //读入系统变量替代
            MakeInputFldData(data, KVS, tabs);
            // The output name is derived from the filled data using the base-field naming rule.
            var outName = tmp.MakeFileName(CESEnum_TmpWordNamingRule.BaseFld, data, "", tabs); //生成的Word的文件名
            // The output file gets a unique ticks-based name in the session work directory; its
            // extension is .pdf for the Word export type and the template's own extension
            // otherwise.
            var outPathFile = Util.SesWorkDir(st) + System.IO.Path.DirectorySeparatorChar + DateTime.Now.Ticks + (tmp.ExportFileType == CESEnum_ExportFileType.Word ? ".pdf" : tmp.FileExt(true));//打印范本指定输出比如.pdf
            var res = XmlWord.FillDataToWord(tmp, data, outPathFile, st, true); //生成word
            var m = new List<object>();
            // For Word or WordAndPdf, the generated file, if present, is stored under a "tw"
            // token.
            if (tmp.ExportFileType == CESEnum_ExportFileType.Word || tmp.ExportFileType == CESEnum_ExportFileType.WordAndPdf)
            {
                var tk = "tw" + DateTime.Now.Ticks;
                if (System.IO.File.Exists(outPathFile))
                {
                    Util.SaveFile(Cache, ExportUtil.GetMemoryStream(outPathFile), outName + tmp.FileExt(true), "application/docx", tk, 100, "", "", "");
                    m.Add(Util.FileResult(Cache, tk));
                }
            }

            if (tmp.ExportFileType == CESEnum_ExportFileType.Pdf || tmp.ExportFileType == CESEnum_ExportFileType.WordAndPdf)
            {
                var tk = "tp" + DateTime.Now.Ticks;
                // The PDF is looked for at the same path with a .pdf extension; each file that
                // exists adds one entry, so pms holds zero, one or two results.
                var outPathWord = System.IO.Path.GetDirectoryName(outPathFile) +System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileNameWithoutExtension(outPathFile) + ".pdf";
                if (System.IO.File.Exists(outPathWord))
                {
                    Util.SaveFile(Cache, ExportUtil.GetMemoryStream(outPathWord), outName + ".pdf", "application/pdf", tk, 100, "", "", "");
                    m.Add(Util.FileResult(Cache, tk));
                }
            }
            return Api(new { absPath = res, pms = m });
        }

        /// <summary>
        /// 取Word文件
        /// </summary>
        public Microsoft.AspNetCore.Mvc.ActionResult CreateWordFileUrl(string rtId, string sRcIds)
        {
            // Only runs when the connection's feature level is above 3; otherwise an empty Api
            // result is returned.
            if (thisConn.feature > 3)
            {
                var w = st.loginInfo.workDir;
                ESTmpWordRepo repo = new ESTmpWordRepo();
                repo.Connect(st);
                ESTmpWord tmp = repo.GetOne(rtId, CESEnum_KeyName.RefName, true, "", false, true);
                cESM m = new cESM();
                m.Connect(st);
                // Documents are written straight into the user's work directory w; the zip path
                // below is w followed directly by the file name.
                if (!m.CreateWordByRc(tmp, sRcIds, w))
                {
                    this.EchoError(m);
                }
                var n = new ESLogItem(mRm.GetString("R84196"), $"{mRm.GetString("R84109")}:{tmp.RtName}," + mRm.GetString("R84196"), CESEnum_AppNo.RtData, CESEnum_LogType.DBDataPrint, "");
                n.RtId = tmp.RtId;
                n.RtName = tmp.RtName;
                ESLogRepo r1 = new ESLogRepo();
                r1.Connect(st);
                r1.Add(n);
                string fileName = tmp.Name + ".zip";
                ICSharpCode.SharpZipLib.Zip.ZipOutputStream s = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(System.IO.File.Create(w + fileName));
                ICSharpCode.SharpZipLib.Checksum.Crc32 crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
                // Level 0 stores entries without compression; each entry's size and CRC32 are set
                // before PutNextEntry.
                s.SetLevel(0);
                var path = st.loginInfo.workDir;
                var folder = new System.IO.DirectoryInfo(path);
                try
                {
                    // Every file in the work directory except the zip itself goes into the
                    // archive, including files that were already there.
                    foreach (var file in folder.GetFiles())
                    {
                        if (file.Name != fileName)
                        {
                            FileStream fs = System.IO.File.OpenRead(file.FullName);
                            byte[] buffer = new byte[fs.Length];
                            fs.Read(buffer, 0, buffer.Length);
                            ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(file.Name);
                            entry.DateTime = System.DateTime.Now;
                            entry.Size = fs.Length;
                            fs.Close();
                            crc.Reset();
                            crc.Update(buffer);
                            entry.Crc = crc.Value;
                            s.PutNextEntry(entry);
                            s.Write(buffer, 0, buffer.Length);
                        }
                    }
                }
                catch (Exception ee)
                {
                    // On failure the error message is returned; the finally block still finishes
                    // and closes the zip stream.
                    return Api(-1, ee.Message);
                }
                finally
                {
                    s.Finish();
                    s.Close();
                }
                // After zipping, every other file in the work directory is deleted, and then the
                // wordPic subdirectory.
                foreach (var file in folder.GetFiles())
                {
                    if (file.Name != fileName)
                    { file.Delete(); }
                }
                var outdir = st.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + "wordPic";
                if (System.IO.Directory.Exists(outdir))
                {
                    System.IO.Directory.Delete(outdir, true);
                }
                // 打开文件
                Microsoft.AspNetCore.Mvc.ActionResult fileResult = null;
                // The zip is read into memory so it can be deleted before the response is sent;
                // UrlEncode turns spaces into "+", which are then replaced with %20.
                using (FileStream fs = new FileStream(w + fileName, System.IO.FileMode.Open))
                {
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, (int)fs.Length);
                    fileResult = this.File(buffer, "application/octet-stream", HttpUtility.UrlEncode(fileName).Replace("+", "%20"));
                    fs.Close();
                }
                if (System.IO.File.Exists(w + fileName))
                {
                    System.IO.File.Delete(w + fileName);
                }
                return fileResult;
            }
            return Api();
        }

        #endregion

        #region 规则和数据处理

        /// <summary>
        /// 配置Agente环境变量
        /// </summary>
        private void SetAgentVars(cRuleAgent agent, string spec, Dictionary<string, string> ps)
        {
            // Rebuilds each "name:value" input item with its value from ps, or empty when absent;
            // with ps holding Code=A1, "Code:x,Dept:y" becomes "Code:A1,Dept:". Lookup case
            // follows ps's comparer, which ExportWord makes case-insensitive.
            var p = from t in agent.getInputVar(spec).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    let c1 = t.Substring(0, t.IndexOf(":"))
                    select c1 + ":" + (ps.ContainsKey(c1) ? ps[c1] : string.Empty);
            agent.InputVar = string.Join(",", p);
        }
        /// <summary>
        /// 运行查得规则
        /// </summary>
        private void ApplyRule(string rtId, Dictionary<string, Dictionary<string, object>> data, Dictionary<string, string> ps, ESRtTables tabs)
        {
            cRuleQryRepo r1 = new cRuleQryRepo();
            r1.Connect(st);
            var qryRules = r1.GetAll(new CESType_FilterRule()
            {
                rtIds = rtId,
                SuperRuleType=1
            });
            if (qryRules == null) { this.EchoError(r1); }
            cRuleAgent acn = new cRuleAgent();
            // The agent is connected with this connection's local database key.
            acn.Connect(st, "", thisConn.localDBKey);
            cRuleQry QryRule = null;
            foreach (var item in qryRules)
            {
                // All query rules are queued first, then popped one at a time until the agent is
                // empty, in the order the agent returns them.
                acn.AppendRuleObj(item, true);
            }
            while (!acn.IsEmpty)
            {
                cRuleBase r = null; //获取查得公式
                acn.Pop(ref r);
                QryRule = (cRuleQry)r;
                // Input variables are set again before each rule, so every rule sees the current
                // values from ps.
                SetAgentVars(acn, QryRule.RuleSpec, ps);//agent参数
                using (var rs = acn.ApplySimple(QryRule.RuleSpec, 0, 1, "", "", rtId, "", null))
                {
                    if (rs == null)
                    {
                        this.EchoError(acn);
                    }
                    // Rule_doAfterQry_ writes the rule's result into data before the record set is
                    // disposed.
                    Rule_doAfterQry_(rs, data, QryRule, tabs); //回填文档数据
                }
            }
        }
        /// <summary>
        /// 获取照片
        /// </summary>
        private Dictionary<string, string> GetPics(string nos, string dir)
        {
            ESCasePic p = new ESCasePic();
            p.Connect(st);
            // Copies the pictures for a comma list of picture numbers into dir; the returned map
            // is keyed by picture number, and its values become the field values.
            return p.GetPicsToLocal(nos, dir, true);
        }
        /// <summary>
        /// 生成Word文档数据
        /// </summary>
        private void MakeInputFldData(Dictionary<string, Dictionary<string, object>> data, Dictionary<string, string> kvs, ESRtTables tabs)
        {
            // With no input values there is nothing to merge, and data is left as the rules filled
            // it.
            if (kvs.Count == 0) return;

            List<string> pics = new List<string>();
            foreach (var tabItem in tabs)
            {
                // A first pass collects picture numbers from file fields whose value is P followed
                // by digits, such as "P123".
                var fs = tabItem.Fields.Where(f => kvs.ContainsKey(f.Name) && f.BaseType == CESEnum_BaseType.FileBlob);
                foreach (var f in fs)
                {
                    if (kvs[f.Name] != null && System.Text.RegularExpressions.Regex.IsMatch(kvs[f.Name], "^P\\d+$"))
                    {
                        pics.Add(kvs[f.Name]);
                    }
                }
            }
            //图片
            Dictionary<string, string> picDatas = new Dictionary<string, string>();
            if (pics.Count > 0)
            {
                // All collected pictures are fetched in one call into the session work directory.
                picDatas = GetPics(string.Join(",", (from t in pics select t)), Util.SesWorkDir(st));
            }
            foreach (var tabItem in tabs)
            {
                #region 整理出dict1

                // Table key is "T", the table id, "|" and the numeric style; table 5 with style 1
                // gives "T5|1".
                string tabKey = "T" + tabItem.Id.ToString() + "|" + ((int)tabItem.Style).ToString();
                var fldItems = tabItem.Fields.Where(f => kvs.ContainsKey(f.Name));
                foreach (var fItem in fldItems)
                {
                    // A table entry is created only once that table has a matching input field, so
                    // tables without input get no entry.
                    if (!data.ContainsKey(tabKey))
                    {
                        data[tabKey] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    }
                    var tabRow = data[tabKey];
                    // A field already in the row, for example from a query rule, is left
                    // unchanged.
                    if (!tabRow.ContainsKey(fItem.Name))
                    {
                        var newVals = new ArrayList();

                        var wd = new WordData();
                        wd.BaseType = fItem.BaseType;
                        wd.DataFormat = fItem.DataFormat;
                        // A file field gets the local picture path only when that picture was
                        // fetched; otherwise Val stays unset.
                        if (fItem.BaseType == CESEnum_BaseType.FileBlob)
                        {
                            if (kvs[fItem.Name] != null && picDatas.ContainsKey(kvs[fItem.Name]))
                            {
                                wd.Val = picDatas[kvs[fItem.Name]];
                            }
                        }
                        else
                        {
                            wd.Val = kvs[fItem.Name];
                        }
                        // Each field holds an ArrayList of row values, so a new field is padded to
                        // the length of the first existing column: with 3 rows there, the loop
                        // adds 2 copies and the Add below adds the third, all the same WordData
                        // object.
                        if (tabRow.Count > 0)
                        {
                            var fNameItem1 = tabRow.Values.FirstOrDefault();
                            if (fNameItem1 != null)
                            {
                                for (int i = 1; i < (fNameItem1 as ArrayList).Count; i++)
                                {
                                    newVals.Add(wd);
                                }
                            }
                        }
                        newVals.Add(wd);
                        tabRow.Add(fItem.Name, newVals);
                    }
                }

                #endregion
            }


        }


        #endregion

        #endregion

        #endregion

    }
}
