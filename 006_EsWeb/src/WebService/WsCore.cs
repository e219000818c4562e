/*
 * Serves web-service calls against the database named in InitConn. InitConn must run first,
 * because every method connects its repositories with the connection state st. Query methods run a
 * repository call, collect the names of date-typed columns and convert the recordsets into
 * DataTables. They then build an XmlDataDocument whose date nodes are rewritten as yyyy-MM-dd
 * HH:mm:ss. The NewCase methods create an empty case from a template and fill it from an Excel
 * workbook. They load the case into the local database, run the template's rules and optional
 * validation, then save it, reporting failure through an error string.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;

using System.Xml;
using System.Data;
using System.Resources;
using System.Security;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using CLDBCommon;


using EsWeb.Models;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using RenreLix;
using Pubfunc = Aldetra.EasyShare.PublicFunctions.Pubfunc;

namespace EsWeb.WebService
{
    public class WsCore
    {
        /// <summary>
        /// Taken from StateManager.StaticConn in InitConn; null until then.
        /// </summary>
        CESTypeConnState st;

        ResourceManager mRm;

        public WsCore()
        {
            mRm = Resources.res.ResourceManager;
        }      

        public void InitConn(string db)
        {
            // userId is forced to 1 on this state, so queries and saves run with that user id. db
            // is assigned only when it differs.
            st = StateManager.StaticConn;

            st.loginInfo.userId = 1;

            if (db != st.db)
            {
                st.db = db;
            }
        }

        public XmlDataDocument MakeConfigErr()
        {
            XmlDataDocument xd = new XmlDataDocument();
            XmlElement x1 = xd.CreateElement("errMsg");
            xd.AppendChild(x1);
            x1.InnerText = Util.GetString(mRm, "R84731", "请确认安装目录中的WebServiceConfig.config文件是否存在，并已设置开启WebService，如果设置了验证密码，请确认密码填写正确。");
            return xd;
        }

        public string MakeConfigErrStr()
        {
            return Util.GetString(mRm, "R84731", "请确认安装目录中的WebServiceConfig.config文件是否存在，并已设置开启WebService，如果设置了验证密码，请确认密码填写正确。");
        }

        public XmlDataDocument GetTodolistByLoginName(string loginName, string outerFields, string orderBy)
        {
            if (string.IsNullOrEmpty(loginName))
            {
                throw new Exception();
            }

            // The login name is XML-escaped before it goes into the Param attribute, e.g. O'Neil
            // becomes O&apos;Neil, so a quote or angle bracket stays inside the value. An empty
            // name throws a bare Exception.
            var queryParams = $"<Params><Param name='UserLoginName' value='{SecurityElement.Escape(loginName)}'/></Params>";

            return GetTodolist(queryParams, outerFields, orderBy);
        }

        public XmlDataDocument GetTodolist(string queryParams, string outerFields, string orderBy)
        {
            string dateFields = "";

            var dt = GetTodolist(ref dateFields, queryParams, outerFields, orderBy);

            return Dt2XmlDataDocument(dt, dateFields);
        }

        /// <summary>
        /// Fills dateFields with the comma-separated names of the result's date columns so the
        /// caller can reformat them. It returns null, leaving dateFields untouched, when the
        /// repository gives no recordset.
        /// </summary>
        internal DataTable GetTodolist(ref string dateFields, string queryParams, string outerFields, string orderBy)
        {
            cESDbQueryRepo Repo = new cESDbQueryRepo();

            Repo.Connect(st);

            IESRecordset rs = Repo.GetToDoList(queryParams, outerFields, orderBy);

            if (Repo.ErrNumber != 0)
            {
                throw new Exception(Repo.ErrNumber.ToString() + Repo.ErrDescription);
            }

            if (rs == null)
            {
                return null ;
            }

            dateFields = GetDateFieldsInRs(rs);

            return Util.ToDataTable(rs);
        }

        public XmlDataDocument GetReports(string queryParams, string outerFields, string orderBy, int perPage, int page)
        {
            string dateFields = "";

            var dt = GetReports(ref dateFields, queryParams, outerFields, orderBy, perPage, page);

            return Dt2XmlDataDocument(dt, dateFields);
        }

        /// <summary>
        /// Same steps as GetTodolist, with perPage and page passed straight to the repository.
        /// </summary>
        DataTable GetReports(ref string dateFields, string queryParams, string outerFields, string orderBy, int perPage, int page)
        {
            cESDbQueryRepo Repo = new cESDbQueryRepo();

            Repo.Connect(st);

            IESRecordset rs = Repo.GetReports(queryParams, outerFields, orderBy, perPage, page);

            if (Repo.ErrNumber != 0)
            {
                throw new Exception(Repo.ErrNumber.ToString() + Repo.ErrDescription);
            }

            if (rs == null)
            {
                return null;
            }

            dateFields = GetDateFieldsInRs(rs);

            return Util.ToDataTable(rs);
        }

        public XmlDataDocument GetReportData(string rcId)
        {
            string dateFields = "";

            var ds = GetReportData(ref dateFields, rcId);

            return Ds2XmlDataDocument(ds, dateFields);
        }


        /// <summary>
        /// The repository reports how many tables the report has and their names as a comma list.
        /// Each table is fetched by index and named from that list, so the list needs at least
        /// tCount entries. Date fields of the tables are joined with "|", e.g. "a,b" and "c" give
        /// "a,b|c", and tables without dates add nothing. Zero tables yields null.
        /// </summary>
        DataSet GetReportData(ref string dateFields, string rcId)
        {
            cESDbQueryRepo Repo = new cESDbQueryRepo();

            Repo.Connect(st);

            string tNames = "";
            int tCount = Repo.GetReportData(rcId, ref tNames);

            if (Repo.ErrNumber != 0)
            {
                throw new Exception(Repo.ErrNumber.ToString() + Repo.ErrDescription);
            }

            if (tCount == 0)
            {
                return null;
            }

            dateFields = "";

            DataSet ds = new DataSet("DataSet");

            string[] tNameArr = tNames.Split(",");
            for (int i = 0; i < tCount; i++)
            {
                IESRecordset rs = Repo.GetReportDataOfOneTable(i);

                string f = GetDateFieldsInRs(rs);
                if(!string.IsNullOrEmpty(f))
                {
                    if(!string.IsNullOrEmpty(dateFields))
                    {
                        dateFields += "|";
                    }
                    dateFields += f;
                }

                DataTable dt = Util.ToDataTable(rs);
                dt.TableName = tNameArr[i];

                ds.Tables.Add(dt);
            }

            return ds;
        }

        /// <summary>
        /// Builds a synchronized XML view of the DataSet and rewrites each date element's text.
        /// dateFields "a,b|c" becomes "a|b|c", then "a|.//b|.//c", then the XPath ".//a|.//b|.//c",
        /// which matches those elements at any depth. Convert.ToDateTime throws FormatException on
        /// text it cannot parse. With no tables the result is null.
        /// </summary>
        private XmlDataDocument Ds2XmlDataDocument(DataSet ds, string dateFields)
        {
            XmlDataDocument xd = null ;

            if (ds != null && ds.Tables.Count > 0)
            {
                xd = new XmlDataDocument(ds);

                if (xd.DocumentElement == null)
                {
                    return xd;
                }

                if (!string.IsNullOrEmpty(dateFields))
                {
                    string sXpath = dateFields.Replace(",", "|");
                    sXpath = sXpath.Replace("|", "|.//");
                    sXpath = ".//" + sXpath;

                    var nDateFields = xd.DocumentElement.SelectNodes(sXpath);

                    // Constraints are switched off on the DataSet before the node edits, which
                    // write through to its rows.
                    ds.EnforceConstraints = false;

                    foreach (XmlNode e in nDateFields)
                    {
                        e.InnerText = Convert.ToDateTime(e.InnerText.ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }

            }

            return xd;

        }

        /// <summary>
        /// Wraps a single table in a DataSet named "DataSet" so it goes through the same
        /// conversion. A null table gives null.
        /// </summary>
        private XmlDataDocument Dt2XmlDataDocument(DataTable dt, string dateFields = "")
        {
            if (dt == null)
            {
                return null;
            }

            DataSet ds = new DataSet("DataSet");
            ds.Tables.Add(dt);

            return Ds2XmlDataDocument(ds, dateFields);
        }


        /// <summary>
        /// Names pass through SqlHelper.GetSysFldNameIgnoreCase, so the XPath uses those mapped
        /// names. An empty string means there are no date columns, and Ds2XmlDataDocument then
        /// skips reformatting.
        /// </summary>
        private string GetDateFieldsInRs(IESRecordset rs)
        {

            List<string> fList = new List<string>();
            for (int i = 0; i < rs.fieldCount; i++)
            {
                ESDataTypes type = rs.get_fieldType(i);
                if (type == ESDataTypes.ESDataType_Date)
                {
                    fList.Add(SqlHelper.GetSysFldNameIgnoreCase(rs.get_fieldName(i)));
                }
            }
            return string.Join(",", fList);
        }

        /// <summary>
        /// 获取可新建的案件类型列表
        /// </summary>
        /// <param name="loginName">用户登录名</param>
        public XmlDataDocument GetCanNewCaseTmplist(string loginName)
        {
            var dt = GetTmplist_(loginName, "C");

            return Dt2XmlDataDocument(dt);
        }

        /// <summary>
        /// authType is upper-cased, so "c" acts like "C", and it must be one of R, C, U or D.
        /// Exactly one of the four flags given to GetAllByUserAuth is true. The user is looked up
        /// by login name, fetching only UserId. Returns null when no template matches, otherwise
        /// one row of RtName, ClassName and ClassFullName per template.
        /// </summary>
        internal DataTable GetTmplist_(string loginName, string authType)
        {
            authType = authType.ToUpper();

            if (string.IsNullOrEmpty(loginName))
            {
                throw new Exception(Util.GetString(mRm, "R84297", "参数 loginName 需要输入值"));
            }

            if (string.IsNullOrEmpty(authType))
            {
                throw new Exception(Util.GetString(mRm, "R84299", "参数 authType 需要输入值"));
            }

            if (!Pubfunc.f_itemExists(authType, "R,C,U,D", ","))
            {
                throw new Exception(Util.GetString(mRm, "RR84298", "参数 authType 需要在以下范围取值：R,C,U,D"));
            }

            ESUserRepo useRepo = new ESUserRepo();
            useRepo.Connect(st);
            var u = useRepo.GetOne(loginName, CESEnum_KeyName.keyLoginName, null, false, false, false, false, "UserId");
            if (useRepo.ErrNumber != 0)
            {
                throw new Exception(useRepo.ErrNumber.ToString() + useRepo.ErrDescription);
            }

            int userId = u.Id;

            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(st);
             
            var tmps = tmpRepo.GetAllByUserAuth(userId, authType == "R", authType == "C", authType == "U", authType == "D");

            if (tmpRepo.ErrNumber != 0)
            {
                throw new Exception(tmpRepo.ErrNumber.ToString() + tmpRepo.ErrDescription);
            }

            if(tmps == null || tmps.Count == 0)
            {
                return null;
            }

            DataTable dt = new DataTable();

            DataColumn c = new DataColumn();
            c.ColumnName = "RtName";
            dt.Columns.Add(c);

            c = new DataColumn();
            c.ColumnName = "ClassName";
            dt.Columns.Add(c);

            c = new DataColumn();
            c.ColumnName = "ClassFullName";
            dt.Columns.Add(c);

            for (int i = 0; i < tmps.Count; i++)
            {
                cTmp rt = tmps[i];

                DataRow r = dt.NewRow();
                r[0] = rt.Name;
                r[1] = rt.ClassName;
                r[2] = rt.ClassFullName;

                dt.Rows.Add(r);
            }

            return dt;
        }



        cTmp GetTmp(string rtName)
        {
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(st);

            var tmp = tmpRepo.GetOne(rtName, CESEnum_KeyName.keyName);

            return tmp;
        }
        /// <summary>
        /// 新建案件(上传excel)
        /// </summary>
        /// <param name="rtName">案件类型名称</param>
        public string NewCase(string rtName, string base64, ExcelType type)
        {
            cTmp tmp = GetTmp(rtName);

            if (!Directory.Exists(Util.SesWorkDir(st)))
            {
                Directory.CreateDirectory(Util.SesWorkDir(st));
            }

            // The decoded upload is written to the session work directory under a ticks-based
            // name, with the extension chosen by type. It is deleted once the import returns.
            // Convert.FromBase64String throws FormatException on malformed input.
            string path = Path.Combine(Util.SesWorkDir(st), ( DateTime.Now.Ticks.ToString() + (type == ExcelType.XLS ? ".xls" : ".xlsx")));

            Util.Save(Convert.FromBase64String(base64), path);

            string errMsg = "";

            NewCaseByXl(tmp, path, ref errMsg);

            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }

            // An empty string means the case was saved. Otherwise it holds the error text, or JSON
            // of validation errors.
            return errMsg;
        }
        /// <summary>
        /// 新建案件(填报excel文件)
        /// </summary>
        /// <param name="rtName">报表类型名称</param>
        /// <param name="filePath">文件服务器路径</param>
        public string NewCase(string rtName, string filePath)
        {
            cTmp tmp = GetTmp(rtName);

            string errMsg = "";

            // The file at filePath is deleted after the import returns, whether or not it
            // succeeded.
            NewCaseByXl(tmp, filePath, ref errMsg);

            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }

            return errMsg;
        }

        /// <summary>
        /// 新建案件(填报excel文件)
        /// </summary>
        /// <param name="tmp">报表类型</param>
        /// <param name="path">文件服务器路径</param>
        /// <param name="errMsg">出错信息</param>
        /// <param name="attrs">新建时指定的属性</param>
        public bool NewCaseByXl(cTmp tmp, string path, ref string errMsg, Dictionary<string, string> attrs = null)
        {
            var localDbKey = Util.localDbKey(st);
            WebBookRepo oCase = new WebBookRepo(st);
            var oWebContentHelper = new WebContentHelper(oCase.localDba);
            oWebContentHelper.CreateTab();

            // Starts a new, empty case for the template as the current user. On failure its
            // description is returned through errMsg.
            if (!oCase.CaseNew(tmp.RtId, "", null, false, st.loginInfo.userId, 0, false, null, null, 0))
            {
                errMsg = oCase.ErrDescription;
                return false;
            }

            XmlElement tRoot = (XmlElement)oCase.GetTpRoot().SelectSingleNode("ts");

            // In the template's ts element, fields with nn=1 whose s is 1 or 2 get nn reset to 0.
            // The copy handed to SaveByXl carries that change.
            foreach (XmlElement e in tRoot.SelectNodes("./t/f[@nn=1]"))
            {
                string s = e.GetAttribute("s");
                if (s == "1" || s == "2")
                {
                    Util.SetAttribute(e, "nn", 0);
                }
            }
            string xml = tRoot.OuterXml;

            SaveByXl obj = new SaveByXl();

            // SaveByXl reads the workbook at path against the template XML and returns the filled
            // record XML. That XML is then loaded into the local database under localDbKey, and
            // any exception there becomes errMsg.
            string xml2 = obj.GetXmls(xml, path, null);
            if (obj.ErrNumber != 0)
            {
                errMsg = obj.ErrDesc;
                return false;
            }

            XmlDocument xCase = new XmlDocument();
            xCase.LoadXml(xml2);
            XmlElement rc = xCase.DocumentElement;


            try
            {
                var oDba = DBHelper.CreateDba2Local(localDbKey);

                localDB.RcXml2LocalDB(rc, oCase.thisBook.RtId, oCase.thisBook.kk, oDba, localDbKey, true, true, attrs);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;

                return false;
            }

            // The loaded data is shown into the case before the rules run. ApplyRulesAtPreSave
            // writes the rule results back to the local database, and only then do validation and
            // CaseSave run.
            oCase.showDataOnOpenCase_(false, false, false ,false );

            ApplyRulesAtPreSave(oCase);

            // Validation runs only when the template's CheckValid property is set. Any error
            // entries are returned as JSON, and the case is not saved.
            if (tmp.Prop.CheckValid)
            {
                //检查数据合法性
                Dictionary<string, Dictionary<string, object>> dErr = new Dictionary<string, Dictionary<string, object>>();
                oCase.AppDataValidation(ref dErr);
                if (dErr.Count != 0)
                {
                    errMsg = JsonConvert.SerializeObject(dErr);
                    return false;
                }
            }

            string l, s2;
            l = s2 = "";
            // CaseSave fills errMsg itself when it fails.
            if (!oCase.CaseSave(false, "", ref l, ref s2, 0, ref errMsg, st.loginInfo.userId, "", null))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Collects the ids of item rules and workflow calculation expressions for this template,
        /// workflow and operation, then applies them all with calculate-all on. A failed rule query
        /// leaves ruleIds empty, which Split turns into a single empty id. Afterwards XlCaseBook
        /// takes the book's data, template and tabs with a fresh local database accessor, and
        /// xl_2_localDb writes the results back.
        /// </summary>
        private void ApplyRulesAtPreSave(WebBookRepo oWebBook)
        {
            cRuleQrys qrys = new cRuleQrys();
            cRuleQryRepo qrysRepo = new cRuleQryRepo();

            //调用规则
            string ruleIds = "";
            qrysRepo.Connect(oWebBook.m_conn);
            CESType_FilterRule finder = new CESType_FilterRule
            {
                rtIds = oWebBook.thisBook.RtId,
                RuleType = ((int)CESEnum_RuleType.reptItemRule).ToString() + "," + ((int)CESEnum_RuleType.wftCalcExpr).ToString()
            };

            // wftId falls back to 0 when the case has no positive workflow id.
            finder.wftId = oWebBook.thisBook.wftId > 0 ? oWebBook.thisBook.wftId : 0;
            // Op is OpNew for a new case, otherwise OpModify.
            finder.Op = (oWebBook.thisBook.IsNew ? (int)CESEnum_DGB.OpNew : (int)CESEnum_DGB.OpModify).ToString();

            qrys = qrysRepo.GetAll(finder);

            if (qrysRepo.ErrNumber == 0)
            {
                for (int i = 0; i < qrys.Count; i++)
                {
                    // Appends each RuleId to the comma-separated ruleIds list.
                    Pubfunc.f_appItemToList(qrys[i].RuleId, ref ruleIds, ",", false);

                }
            }

            oWebBook.showDataOnOpenCase_(false, false, false, false);

            Rules _rules = new Rules(oWebBook, oWebBook.m_conn);

            bool recalc = false;
            bool bAppBefore = false;
            bool bCalcAll = true;
            string sSelId, sSummary;
            sSelId = sSummary = "";
            _rules.Rule_Apply("manualApply", new List<string>(ruleIds.Split(',')), null, ref recalc, ref bAppBefore, ref sSelId, ref sSummary, bCalcAll);

            XlCaseBook xlCaseBook = new XlCaseBook
            {
                m_oXlBookData = oWebBook.m_oXlBookData,
                thisBook = oWebBook.thisBook,
                m_oTabs = oWebBook.Tabs,
                m_oDba = DBHelper.CreateDba2Local(Util.localDbKey(oWebBook.m_conn))
            };
            xlCaseBook.xl_2_localDb(null, "", false);
        }

    }
}
