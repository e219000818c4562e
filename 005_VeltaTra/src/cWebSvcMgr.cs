/*
 * Manages the web-service hooks that run after data is saved. _LoadConfig reads Settings.xml from
 * the application base directory, and then the interface file it names. It stores the interfaces
 * element for later lookups and marks the configuration loaded only when every step succeeds.
 * AfterSave_ loads the configuration and always clears the work-item ids gathered for the save.
 * _ProcWiOnSave_GetWiData turns work items into a <wis> element holding one <wi> per row, with
 * columns as attributes. The lookups under m_oRootInterfaces need _LoadConfig to have succeeded
 * first. _AutoCommitData reads queued XML files from Commit/<method>, and _InvokeWebMethodSoap11
 * wraps parameters in a SOAP 1.1 envelope.
 */
using CLDBCommon;
using System;
using System.IO;
using System.Xml;


class cWebSvcMgr : BaseDBOperator
{
    #region "变量定义"
    /// <summary>
    /// 是否已加载配置
    /// </summary>
    private bool m_bConfigLoaded = false;
    /// <summary>
    /// 是否启用外部接口功能
    /// </summary>
    private bool m_bEnableWebSvc = false;
    /// <summary>
    /// 是否自动重新提交数据
    /// </summary>
    private bool m_bAutoCommit = false;
    /// <summary>
    /// Set from the writeLog attribute; a case-insensitive "true" enables it.
    /// </summary>
    private bool m_bWriteLog = false;
    /// <summary>
    /// Emptied by _Clear after every AfterSave_, so ids from one save never carry over into the
    /// next.
    /// </summary>
    private string m_sWiIdsOnSave = "";
    /// <summary>
    /// Owner document for the elements built in _ProcWiOnSave_GetWiData. _AutoCommitData also loads
    /// each queued file into it, which replaces its content.
    /// </summary>
    private XmlDocument m_oXml = new XmlDocument();
    /// <summary>
    /// Stays null until _LoadConfig reaches the interface file. _ProcWiOnSave_callWebService
    /// dereferences it directly.
    /// </summary>
    private XmlElement m_oRootInterfaces = null;
    #endregion

    #region "方法"
    /// <summary>
    /// 读取配置
    /// </summary>
    private void _LoadConfig()
    {
        // The flag is set only at the very end. A missing Settings.xml, missing root, missing ws
        // node or empty ws_appConfig all return early without setting it, so every later call
        // tries to read the files again.
        if (m_bConfigLoaded)
        {
            return;
        }

        try
        {
            XmlDocument oXml = new XmlDocument();
            string sFullPath = AppDomain.CurrentDomain.BaseDirectory + "Settings.xml";
            if (!File.Exists(sFullPath))
            {
                return;
            }

            oXml.Load(sFullPath);
            XmlElement root = oXml.DocumentElement;
            if (root == null)
            {
                return;
            }

            // This is an absolute path, so the root element must be named Settings.
            XmlElement wsNode = (XmlElement)root.SelectSingleNode("/Settings/ws");
            if (wsNode == null)
            {
                return;
            }

            // Values are lowercased before comparison, so "True" and "TRUE" count as true as well.
            m_bAutoCommit = Pubfunc.getNodeAttr(wsNode, "autoCommit", "true").ToLower() == "true";
            m_bWriteLog = Pubfunc.getNodeAttr(wsNode, "writeLog", "true").ToLower() == "true";
            string sWsAppConfig = Pubfunc.getNodeAttr(wsNode, "ws_appConfig", "");
            if (sWsAppConfig == "")
            {
                return;
            }

            // The path is taken relative to the application base directory, and the same
            // XmlDocument is reused for this second file.
            sFullPath = AppDomain.CurrentDomain.BaseDirectory + sWsAppConfig;
            oXml.Load(sFullPath);
            root = oXml.DocumentElement;
            // "//interfaces" takes the first interfaces element at any depth.
            m_oRootInterfaces = (XmlElement)root.SelectSingleNode("//interfaces");
            if (m_oRootInterfaces == null)
            {
                ThrowError("<interfaces> not exists.");
            }

            m_bConfigLoaded = true;
        }
        catch (Exception ex)
        {
            // The error is recorded and the flag stays false, so the next call retries.
            SetErr("Error in cWebSvcMgr.LoadConfig: " + ex.Message, CESEnum_ErrType.Customed, "");
            m_bConfigLoaded = false;
        }
    }

    private void _Clear()
    {
        m_sWiIdsOnSave = "";
    }
    #endregion

    #region "事件接口实现"
    /// <summary>
    /// The finally block clears the pending ids even when the method returns early.
    /// </summary>
    internal void AfterSave_()
    {
        _LoadConfig();
        try
        {
            if (!m_bEnableWebSvc)
            {
                return;
            }
        }
        finally
        {
            _Clear();
        }
    }

    /// <summary>
    /// 发起审批后，在保存时将变化信息发送给WebService
    /// </summary>
    private void _ProcWiOnSave(string wiIds, string wiIdsIsNew)
    {
        XmlElement wiRoot = _ProcWiOnSave_GetWiData(wiIds, wiIdsIsNew);
        if (wiRoot == null)
        {
            return;
        }

        int n = wiRoot.ChildNodes.Count;
    }

    /// <summary>
    /// 取审批实例数据
    /// </summary>
    /// <param name="wiIds">所有相关审批实例ID</param>
    /// <param name="wiIdsIsNew">本次新发起的审批实例ID</param>
    private XmlElement _ProcWiOnSave_GetWiData(string wiIds, string wiIdsIsNew)
    {
        string sql = "";
        if (!string.IsNullOrEmpty(wiIdsIsNew))
        {
            // Every branch must list the same columns in the same order, because UNION ALL matches
            // columns by position.
            sql += "select '" + m_oConnState.db + "' as db,0 as op, ";
            sql += "wi.wiId, wi.wiDesc, wi.creDate, wi.creBy,wi.creByName, creU.userLogin as creLogin,";
            sql += "0 as state,wi.state1,wi.isFirst,wi.comDate, ";
            sql += "u.userId as comBy,u.UserName as comByName,u.userLogin as comLogin ";
            sql += "from ES_WorkItem wi, ES_Witodo todo, ES_User u, ES_User creU ";
            // The ID list is split on commas into separate quoted literals, as in the link query below.
            sql += "where wi.state=0 and wi.wiid in ('" + wiIdsIsNew.Replace("'", "''").Replace(",", "','") + "') and ";
            sql += " wi.wiId = todo.wiId And u.userId=todo.userId";
            sql += " and wi.creBy=creU.userId";

            sql += " union all ";
            sql += "select '" + m_oConnState.db + "' as db,0 as op, ";
            sql += "wi.wiId, wi.wiDesc, wi.creDate, wi.creBy,wi.creByName, creU.userLogin as creLogin,";
            sql += "1 as state,wi.state1,wi.isFirst,wi.comDate, ";
            sql += "wi.comBy,wi.comByName,creU.userLogin as comLogin ";
            sql += "from ES_WorkItem wi, ES_User creU ";
            sql += "where wi.state=2 and wi.wiid in ('" + wiIdsIsNew.Replace("'", "''").Replace(",", "','") + "') ";
            sql += " and wi.creBy=creU.userId";
        }

        string wiIds2 = wiIds;
        Pubfunc.f_setMinus(ref wiIds2, wiIdsIsNew, ',');
        if (!string.IsNullOrEmpty(wiIds2))
        {
            // UNION ALL is added only after an existing branch, so the statement never starts with
            // it.
            if (!string.IsNullOrEmpty(sql))
            {
                sql += " union all ";
            }
            sql += "select '" + m_oConnState.db + "' as db,1 as op, ";
            sql += "wi.wiId, wi.wiDesc, wi.creDate, wi.creBy,wi.creByName, creU.userLogin as creLogin,";
            sql += "1 as state,wi.state1,wi.isFirst,wi.comDate, ";
            sql += "wi.comBy,wi.comByName,'' as comLogin ";
            sql += "from ES_WorkItem wi, ES_User creU ";
            sql += "where wi.state=2 and wi.wiid in ('" + wiIds2.Replace("'", "''").Replace(",", "','") + "') ";
            sql += " and wi.creBy=creU.userId";
        }

        //新发起审批后会生成待办，原审批实例的状态会由3（流转）变为0（已发起），这类审批实例要一并发送，需要取所有相关审批实例
        string wiIdsA = wiIds.Replace("'", "''").Replace(",", "','");

        if (!string.IsNullOrEmpty(sql))
        {
            sql += " union all ";
        }
        sql += "select '" + m_oConnState.db + "' as db,0 as op, ";
        sql += "wi.wiId, wi.wiDesc, wi.creDate, wi.creBy,wi.creByName, creU.userLogin as creLogin,";
        sql += "0 as state,wi.state1,wi.isFirst,wi.comDate,";
        sql += "u.userId as comBy,u.UserName as comByName,u.userLogin as comLogin ";
        sql += "from ES_WorkItem wi,";
        sql += "(select * from ES_WiLink";
        sql += "  Union";
        sql += "  select a.prevWiId,b.WiId from ES_WiLink a, ES_WiLink b where a.Wiid = b.prevWiid";
        sql += ") wl, ES_Witodo todo, ES_User u, ES_User creU ";
        sql += "where ";
        sql += " wi.state=0 and ";
        sql += " wl.prevWiId in ('" + wiIdsA + "') and wl.WiId=todo.wiId and";
        sql += " wi.wiId = todo.wiId And u.userId=todo.userId";
        sql += " and wi.creBy=creU.userId";

        // The parameter list is empty because every value is written into the SQL text, with
        // single quotes doubled.
        cESParams oParams = new cESParams();
        IESRecordset rs = m_oDba.ExecQuery(sql, oParams);

        XmlElement root = m_oXml.CreateElement("wis");
        XmlElement wiEle = null;
        // Each row becomes one <wi> element with an attribute for each column, named after that
        // column. The root is created by m_oXml but never appended to it.
        while (!rs.eof)
        {
            wiEle = m_oXml.CreateElement("wi");
            root.AppendChild(wiEle);
            for (int i = 0; i < rs.fieldCount; i++)
            {
                wiEle.SetAttribute(rs.get_fieldName(i),
                    rs.get_fields(i, "").ToString());
            }
            rs.MoveNext();
        }

        return root;
    }

    //取数据，调用
    private void _ProcWiOnSave_callWebService(XmlElement wiRoot)
    {
        // Matches an interface named save with action after whose ws/method has std='insert'.
        // m_oRootInterfaces must already have been set by _LoadConfig.
        XmlElement interfaceNode = (XmlElement)m_oRootInterfaces.SelectSingleNode(
            "interface[@name='save' and @action='after' and ./ws/method[@std='insert']]");
        if (interfaceNode == null)
        {
            return;
        }
    }

    /// <summary>
    /// 调用WebService
    /// </summary>
    private void _InvokeWebService(XmlElement nodeInterface, 
                XmlNodeList objNodes, 
                string keyAttName)
    {
        string protocol = "";
        string url = "";
        string nameSpace = "";
        string methodName = "";
        // The four values are filled by reference from the interface node.
        _GetMethodInfo(nodeInterface, ref protocol, ref url,
            ref nameSpace, ref methodName);
    }
    #endregion

    /// <summary>
    /// 取WebService方法信息
    /// </summary>
    private void _GetMethodInfo(XmlElement nodeInterface, 
            ref string protocol,
            ref string url,
            ref string nameSpace,
            ref string methodName)
    {
        // Children are taken by position: the interface's first child must be the ws element, and
        // the ws element's first child must be the method. An XML comment in first place would
        // make the XmlElement cast fail.
        XmlElement wsNode = (XmlElement)nodeInterface.ChildNodes.Item(0);
        protocol = wsNode.GetAttribute("protocol");
        url = wsNode.GetAttribute("url");
        nameSpace = wsNode.GetAttribute("namespace");
        // The namespace attribute must be non-empty, because an empty string makes Substring
        // throw. For example, "urn:svc" becomes "urn:svc/", while "urn:svc/" is left as it is.
        if (nameSpace.Substring(nameSpace.Length - 1, 1) != "/")
        {
            nameSpace = nameSpace + "/";
        }

        XmlElement methodNode = (XmlElement)wsNode.ChildNodes.Item(0);
        methodName = methodNode.GetAttribute("name");
    }

    #region "自动提交"
    /// <summary>
    /// 自动重新提交
    /// </summary>
    private bool _AutoCommitData(string protocol,
        string url,
        string webMethod,
        string nameSpace)
    {
        // Queued files live in <base directory>/Commit/<webMethod>. If that folder is missing, the
        // method returns false without scanning.
        string sCommitDir = AppDomain.CurrentDomain.BaseDirectory + "Commit" +
                    Path.DirectorySeparatorChar.ToString() + webMethod;
        if (!Directory.Exists(sCommitDir))
        {
            return false;
        }

        DirectoryInfo oDir = new DirectoryInfo(sCommitDir);
        XmlNodeList dataEles = null;
        string parms = "";
        foreach (FileInfo fI in oDir.GetFiles())
        {
            if (string.IsNullOrEmpty(fI.Name))
            {
                continue;
            }

            // FileInfo.Extension includes the leading dot. Files other than .xml are skipped.
            if (fI.Extension != ".xml")
            {
                continue;
            }

            // Each file replaces the content of m_oXml. parms is rebuilt for each file by joining
            // the outer XML of every child of /root, so the root element must be named root. The
            // extension check is case-sensitive, so ".XML" files are skipped.
            m_oXml.Load(fI.FullName);
            parms = "";
            dataEles = m_oXml.DocumentElement.SelectNodes("/root/*");
            foreach (XmlElement dataEle in dataEles)
            {
                parms = parms + dataEle.OuterXml;
            }
        }
        return false;
    }

    private bool _InvokeWebMethod(string protocol,
            string url,
            string webMethod,
            string nameSpace,
            string parms)
    {
        return false;
    }

    /// <summary>
    /// SOAP 1.1
    /// </summary>
    private bool _InvokeWebMethodSoap11(string protocol,
        string url,
        string webMethod,
        string nameSpace,
        string parms)
    {
        string soapEnvelope = "";
        soapEnvelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>";
        // The method element sits in nameSpace and wraps parms as raw XML, so parms must already
        // be a well-formed fragment. For example, webMethod "Insert" with parms "<a>1</a>" gives
        // <Insert xmlns="urn:svc/"><a>1</a></Insert> inside the Body.
        soapEnvelope = soapEnvelope + "<" + webMethod + " xmlns=\"" + nameSpace + "\">" + parms + "</" + webMethod + ">";
        soapEnvelope = soapEnvelope + "</soap:Body></soap:Envelope>";

        return false;
    }
    #endregion
}
