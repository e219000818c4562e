/*
 * SOAP query operations. Each public method checks the request's header credentials and returns
 * the WsCore config-error document if they fail. Otherwise it points WsCore at the db argument and
 * forwards the query. ServiceOperationTuner replaces the header field per call by reflection on
 * the name "header", so renaming it stops credentials reaching these checks.
 */
using System.Xml;

namespace EsWeb.WebService
{
    public class DataQuery26 : IDataQuery26
    {
        /// <summary>
        /// 获取未办任务列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="loginName"></param>
        /// <param name="outerFields"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        public XmlDataDocument GetToDoListByLoginName(string db, string loginName, string outerFields, string orderBy)
        {
            if (!this.header.IsValid())
            {
                return m_oWsCore.MakeConfigErr();
            }

            m_oWsCore.InitConn(db);
            return m_oWsCore.GetTodolistByLoginName(loginName, outerFields, orderBy);
        }

        /// <summary>
        /// 获取未办任务列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="queryParams"></param>
        /// <param name="outerFields"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        public XmlDataDocument GetToDoList(string db, string queryParams, string outerFields, string orderBy)
        {
            if (!this.header.IsValid())
            {
                return m_oWsCore.MakeConfigErr();
            }

            m_oWsCore.InitConn(db);
            return m_oWsCore.GetTodolist(queryParams, outerFields, orderBy);
        }

        public XmlDataDocument GetReportsByName(string db, string reportName, string queryParams, string outerFields, string orderBy, int perPage, int page)
        {
            //添加reportName 参数
            string newParams = "";
            // Adds a Param named RtName carrying reportName to the query parameters, then reuses
            // GetReports.
            if (string.IsNullOrEmpty(queryParams))
            {
                // The name is concatenated into markup, so it is escaped: "A&B" becomes
                // value='A&amp;B'.
                newParams = "<Params><Param name='RtName' value='" + System.Security.SecurityElement.Escape(reportName) + "'/></Params>";
            }
            else
            {
                // queryParams must be well-formed XML with a root element, and a parse error is
                // not caught here. The new Param goes under that root whatever its name.
                // SetAttribute values are escaped when OuterXml is written.
                var doc = new XmlDocument();
                doc.LoadXml(queryParams);
                var child = doc.CreateElement("Param");
                child.SetAttribute("name", "RtName");
                child.SetAttribute("value", reportName);
                doc.DocumentElement.AppendChild(child);
                newParams = doc.OuterXml;
            }
            return this.GetReports(db, newParams, outerFields, orderBy, perPage, page);
        }

        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="queryParams"></param>
        /// <param name="outerFields"></param>
        /// <param name="orderBy"></param>
        /// <param name="perPage"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        private XmlDataDocument GetReports(string db, string queryParams, string outerFields, string orderBy, int perPage, int page)
        {
            // Does its own header check, like the public methods.
            if (!this.header.IsValid())
            {
                return m_oWsCore.MakeConfigErr();
            }

            m_oWsCore.InitConn(db);
            return m_oWsCore.GetReports(queryParams, outerFields, orderBy, perPage, page);
        }

        public XmlDataDocument GetReportData(string db, string rcId)
        {
            if (!this.header.IsValid())
            {
                return m_oWsCore.MakeConfigErr();
            }

            m_oWsCore.InitConn(db);
            return m_oWsCore.GetReportData(rcId);
        }

        public XmlDataDocument GetCanNewCaseTmpListByLoginName(string db, string loginName)
        {
            if (!this.header.IsValid())
            {
                return m_oWsCore.MakeConfigErr();
            }

            m_oWsCore.InitConn(db);
            return m_oWsCore.GetCanNewCaseTmplist(loginName);
        }

        /// <summary>
        /// A default header has null User and Password. ServiceConfig accepts that only when the
        /// service is on and authentication is off.
        /// </summary>
        private header header = new header();
        /// <summary>
        /// InitConn runs before every query so this instance works on the db of the current call.
        /// </summary>
        private WsCore m_oWsCore = new WsCore();
    }
}
