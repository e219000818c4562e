/*
 * Defines the settings of a workflow step: deadline, roles, authorisation scopes, rules, notices,
 * field permissions, data transfers and join conditions. Each list type derives from BOList and
 * has a ToXml_ that writes entries by their table, field, role or rule names. Its FromXml_ first
 * clears the list, then turns those names back into ids by looking them up in the ESRoles,
 * ESDepts, ESRtTables or cRules passed in, and drops entries whose names no longer resolve.
 * cWftAuth combines a role list and a scope list, and its FromXml must load roles before scopes,
 * because the role names gathered on load decide whether a job scope is kept.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ESBaseComm
{
    /// <summary>
    /// 工作流截止期限定义
    /// </summary>
    public class CESType_wftDeadLine
    {

        /// <summary>
        /// Plain record with no XML methods of its own; the two name strings start as empty text
        /// rather than null.
        /// </summary>
        public CESEnum_wfdlType IfDeadLine;
        public CESEnum_wftimeUnit TdUnit;
        public int TdNum;
        public int DlDay;
        public int DlWk;
        public DateTime DlTime;
        public CESEnum_wfrmdManner IfRemind;
        public CESEnum_wftimeUnit RmdUnit;
        public int RmdNum;
        public CESEnum_wftimeUnit ReUnit;
        public int ReNum;
        public bool RemindWithMail;
        public bool AutoCommit;
        public bool AutoCommitExecRuleQry;
        public string DlFldName = "";
        public string DlDtName = "";
        public int DlRtfId;
        public bool IfRmdTime;
        public DateTime RmdStartTime;
        public DateTime RmdEndTime;
    }
    /// <summary>
    /// 工作流角色的定义
    /// </summary>
    public class CESType_wftRole
    {
        public int RoleId;
        public CESEnum_wfDeptScope DeptScope;
        /// <summary>
        /// DeptIds and DeptNames are filled together in cWftRoles.FromXml_, one resolved department
        /// at a time, so the n-th id matches the n-th name.
        /// </summary>
        public string DeptIds="";
        public string DeptNames="";
        public string RoleName="";
    }

    /// <summary>
    /// 工作流角色列表
    /// </summary>
    public class cWftRoles : BOList<CESType_wftRole>
    {
        public void Add(CESType_wftRole item)
        {
            // Keys the entry by the role id as text, while FromXml_ adds loaded roles keyed by
            // role name, so the key scheme depends on how an entry got in.
            Add(item.RoleId.ToString(), item);
        }

        #region ToXml_(oXml)
        /// <summary>
        /// Writes only RoleName, DeptScope as its integer and DeptNames; RoleId and DeptIds are
        /// left out and rebuilt from the names by FromXml_.
        /// </summary>
        internal XmlElement ToXml_(XmlDocument oXml)
        {
            try
            {
                XmlElement root = oXml.CreateElement("Roles");

                // An empty list still yields an empty Roles element, so the parent always gets a
                // child to append.
                if (this.Count == 0)
                {
                    return root;
                }

                XmlElement oElem = null;
                foreach (CESType_wftRole role in this)
                {
                    oElem = oXml.CreateElement("Role");
                    root.AppendChild(oElem);

                    oElem.SetAttribute("RoleName", role.RoleName);

                    oElem.SetAttribute("DeptScope", ((int)role.DeptScope).ToString());
                    oElem.SetAttribute("DeptNames", role.DeptNames);
                }
                return root;

            }
            #region Catch
            catch (Exception ee)
            {
                throw ee;
            }
            #endregion
        }
        #endregion

        #region FromXml_(authNode)
        /// <summary>
        /// Rebuilds the list from Roles/Role elements and appends each resolved role name to
        /// roleDisp. roleDisp is appended to, not reset, so the caller passes it in empty;
        /// cWftAuth.FromXml later hands it to the scope loader.
        /// </summary>
        internal void FromXml_(System.Xml.XmlElement rolesNode, ref string roleDisp,ESRoles roles, ESDepts depts)
        {
            Clear();

            CESType_wftRole role = null;
            string RoleName = "";
            string DeptName = "";
            string[] nams = null;
            foreach (XmlElement rolesElem in rolesNode.ChildNodes)
            {
                role = new CESType_wftRole();

                RoleName = Pubfunc.getNodeAttr(rolesElem, "RoleName");

                // A role name not found in the current ESRoles is skipped entirely: it is neither
                // added nor shown in roleDisp.
                if (roles.ContainsKey(RoleName))
                {
                    Pubfunc.f_appItemToList(RoleName, ref roleDisp);

                    role.RoleName = RoleName;
                    role.RoleId = roles.Item(RoleName).Id;

                    DeptName = Pubfunc.getNodeAttr(rolesElem, "DeptNames");
 
                    if (!string.IsNullOrEmpty(DeptName))
                    {
                        // DeptNames is a comma list of department full names; e.g.
                        // "Sales,Sales/East" gives two names, each matched exactly against
                        // ESDept.FullName.
                        nams = DeptName.Split(',');
                        for(int i=0; i< nams.Length ; i++)
                        {
                            // The first department with a matching full name wins, and unmatched
                            // names are dropped, so DeptIds and DeptNames hold only departments
                            // that still exist.
                            foreach (ESDept dept in depts)
                            {
                                if (dept.FullName == nams[i])
                                {
                                    Pubfunc.f_appItemToList(dept.Id.ToString(), ref role.DeptIds);  
                                    Pubfunc.f_appItemToList(dept.FullName, ref role.DeptNames);
                                    break;
                                }
                            }
                        }
                    }
                    // Read after the department loop so the check below can see whether any
                    // department resolved; a missing attribute gives 0.
                    role.DeptScope = (CESEnum_wfDeptScope)Pubfunc.getNodeAttr(rolesElem, "DeptScope", 0);

                    // An assigned-department scope left with no resolved departments is widened to
                    // NoLimitDept instead of keeping an empty assignment.
                    if (role.DeptScope == CESEnum_wfDeptScope.AssignedDept && string.IsNullOrEmpty(role.DeptIds))
                    {
                        role.DeptScope = CESEnum_wfDeptScope.NoLimitDept;
                    }

                    // Calls the base keyed Add with the role name as key, not the RoleId-keyed Add
                    // above.
                    Add(role.RoleName, role);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// 工作流授权范围
    /// </summary>
    public class CESType_wftAuthScope
    {
        /// <summary>
        /// ScopeType decides which of the other fields mean anything: byField uses RtfIds, RtfNames
        /// and RtfMeaning; Actor uses ActorType and Relation; User uses UserIds; job uses RoleDisp.
        /// </summary>
        public CESEnum_wfScopeType ScopeType;
        public string Relation = "";
        public string RtfIds = "";
        public string RoleDisp = "";
        public string RtfNames = "";
        public string UserIds = "";
        public CESEnum_wfMean RtfMeaning;
        public CESEnum_wftActorType ActorType;
    }

    /// <summary>
    /// 工作流授权范围列表
    /// </summary>
    public class cWftAuthScopes : BOList<CESType_wftAuthScope>
    {
        public void Add(CESType_wftAuthScope item)
        {
            // Keys each scope by its ScopeType integer, so the key is the scope kind rather than
            // anything unique inside it.
            Add(((int)item.ScopeType).ToString(), item);
        }

        #region ToXml_(oXml)
        internal XmlElement ToXml_(XmlDocument oXml)
        {
            try
            {
                XmlElement root = oXml.CreateElement("AuthScopes");

                XmlElement oElem = null;
                foreach (CESType_wftAuthScope authScope in this)
                {

                    oElem = oXml.CreateElement("AuthScope");
                    root.AppendChild(oElem);

                    oElem.SetAttribute("ScopeType", ((int)authScope.ScopeType).ToString());
                    // Only the attributes of the scope's own type are written; a job scope writes
                    // just ScopeType and gets its role text back from the roles on load.
                    if (authScope.ScopeType == CESEnum_wfScopeType.byField)
                    {
                        oElem.SetAttribute("rtfNames", authScope.RtfNames);
                        oElem.SetAttribute("rtfMeaning", ((int)authScope.RtfMeaning).ToString());
                    }
                    else if (authScope.ScopeType == CESEnum_wfScopeType.Actor)
                    {
                        oElem.SetAttribute("ActorType", ((int)authScope.ActorType).ToString());
                        oElem.SetAttribute("relation", authScope.Relation);
                    }
                    else if (authScope.ScopeType == CESEnum_wfScopeType.User)
                    {
                        oElem.SetAttribute("UserIds", authScope.UserIds);
                    }
                }
                return root;

            }
            #region Catch
            catch (Exception ee)
            {
                throw ee;
            }
            #endregion
        }
        #endregion

        #region FromXml_(scopesNode)
        /// <summary>
        /// Rebuilds the scopes from AuthScope elements. roleDisp is the comma list of role names
        /// produced by cWftRoles.FromXml_, and rtts resolves field names to ids. A scope is added
        /// only when fldFound ends true.
        /// </summary>
        internal void FromXml_(System.Xml.XmlElement scopesNode, string roleDisp, ESRtTables rtts)
        {
            Clear();

            CESType_wftAuthScope authScope = null;

            string[] flds = null;
            string flds0 = "";
            bool fldFound = false;
            string dtName = "";
            string rtfName = "";
            ESRtField rtf = null;

            foreach (XmlElement scopesElem in scopesNode.ChildNodes)
            {
                authScope = new CESType_wftAuthScope();

                // A missing ScopeType attribute reads as 0; a value outside the four handled cases
                // leaves fldFound false, so the element is dropped.
                authScope.ScopeType = (CESEnum_wfScopeType)Pubfunc.getNodeAttr(scopesElem, "ScopeType", 0);

                fldFound = false;
                switch (authScope.ScopeType)
                {
                    case CESEnum_wfScopeType.job:
                        // A job scope survives only if at least one role resolved, since its
                        // content is just that role list.
                        if (!string.IsNullOrEmpty(roleDisp))
                        {
                            authScope.RoleDisp = roleDisp;
                            fldFound = true;
                        }
                        break;

                    case CESEnum_wfScopeType.Actor:
                        authScope.ActorType = (CESEnum_wftActorType)Pubfunc.getNodeAttr(scopesElem, "ActorType", 0);
                        authScope.Relation = Pubfunc.getNodeAttr(scopesElem, "relation");
                        fldFound = true;
                        break;
                    case CESEnum_wfScopeType.byField:
                        // Accepts two layouts: a single DTName plus rtfName pair, joined here into
                        // "table.field", or an rtfNames comma list already in "table.field" form
                        // as ToXml_ writes it.
                        if (scopesElem.Attributes.GetNamedItem("DTName") != null)
                        {
                            flds0 = Pubfunc.getNodeAttr(scopesElem, "DTName") + "." + Pubfunc.getNodeAttr(scopesElem, "rtfName");
                        }
                        else
                        {
                            flds0 = Pubfunc.getNodeAttr(scopesElem, "rtfNames");
                        }
                        if (!string.IsNullOrEmpty(flds0))
                        {
                            // E.g. "Order.Amount,Order.Owner" splits into two items, each split at
                            // "." into table and field and looked up in rtts.
                            flds = flds0.Split(',');
                            for (int i = 0; i < flds.Length; i++)
                            {
                                Pubfunc.SplitStr(flds[i],".",ref dtName,  ref rtfName);
                                
                                rtf = rtts.FindFld(dtName, rtfName);

                                // Fields that no longer exist are left out of both RtfIds and
                                // RtfNames, keeping the two lists aligned.
                                if (rtf != null)
                                {
                                    Pubfunc.f_appItemToList(rtf.Id.ToString(), ref authScope.RtfIds);
                                    Pubfunc.f_appItemToList(flds[i], ref authScope.RtfNames);
                                }
                            }
                            // RtfMeaning is read only when some field text was present; otherwise
                            // it keeps its default.
                            authScope.RtfMeaning = (CESEnum_wfMean)Pubfunc.getNodeAttr(scopesElem, "rtfMeaning", 0);
                        }
                        // A byField scope is kept only if at least one field resolved to an id.
                        fldFound = !string.IsNullOrEmpty(authScope.RtfIds);
                        break;
                    case CESEnum_wfScopeType.User:
                        authScope.UserIds = Pubfunc.getNodeAttr(scopesElem, "UserIds");
                        fldFound = true;
                        break;
                }
                // Actor and User scopes always set fldFound, so they are added even with empty
                // attribute values.
                if (fldFound)
                {
                    Add(authScope);
                }
            }

        }
        #endregion

    }

    /// <summary>
    /// 工作流授权
    /// </summary>
    public class cWftAuth
    {

        /// <summary>
        /// AuthType Assign means no role or scope list is used: FromXml stops before loading them,
        /// and falls back to Assign when no scope survives loading.
        /// </summary>
        public CESEnum_wfAuthType AuthType;
        public bool ExceptCom;
        public bool LogicAnd;


        /// <summary>
        /// Roles can be replaced through its setter, while Scopes is read-only and always the same
        /// instance.
        /// </summary>
        private cWftRoles m_oWftRoles = new cWftRoles();
        public cWftAuthScopes Scopes
        {
            get
            {
                return m_oWftScopes;
            }
        } private cWftAuthScopes m_oWftScopes = new cWftAuthScopes();

        #region PublicMember

        #region Roles
        public cWftRoles Roles
        {
            get
            {
                return m_oWftRoles;
            }
            set
            {
                m_oWftRoles = value;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Reports through the ref flags whether this authorisation refers to the initiator
        /// (starter), the sender, or all actors. Flags are only ever set to true, never cleared, so
        /// the caller must start them false. Scopes are checked first, then role department scopes.
        /// </summary>
        internal void GetRelatedActor(ref bool starter, ref bool sender, ref bool allActor)
        {
            foreach (CESType_wftAuthScope item in this.Scopes)
            {
                if (item.ScopeType == CESEnum_wfScopeType.Actor)
                {
                    if (item.ActorType == CESEnum_wftActorType.initiator)
                    {
                        starter = true;
                    }
                    if (item.ActorType == CESEnum_wftActorType.sender)
                    {
                        sender = true;
                    }
                    if (item.ActorType == CESEnum_wftActorType.AllActor)
                    {
                        allActor = true;
                    }
                }
            }
            // Once both starter and sender are true, the role loop can add nothing to them.
            // allActor comes only from the scope loop, so returning here loses nothing.
            if (starter && sender)
            {
                return;
            }
            // Department scopes tied to the creator count as starter-related; the other relative
            // scopes (same, sub or super dept, same or equal org) count as sender-related. E.g. a
            // role with sameDeptAsCreator sets starter; one with SubDept sets sender.
            foreach (CESType_wftRole item in this.Roles)
            {
                if (item.DeptScope == CESEnum_wfDeptScope.sameDeptAsCreator ||
                    item.DeptScope == CESEnum_wfDeptScope.sameOrgAsCreator ||
                    item.DeptScope == CESEnum_wfDeptScope.equalOrgAsCreator)
                {
                    starter = true;
                }
                if (item.DeptScope == CESEnum_wfDeptScope.sameDept ||
                    item.DeptScope == CESEnum_wfDeptScope.sameOrg ||
                    item.DeptScope == CESEnum_wfDeptScope.SubDept ||
                    item.DeptScope == CESEnum_wfDeptScope.equalOrg ||
                    item.DeptScope == CESEnum_wfDeptScope.SuperDept)
                {
                    sender = true;
                }
            }
        }
        #region ToXml_(oXml)
        /// <summary>
        /// Booleans are written as "1" or "0", and FromXml treats any non-zero number as true.
        /// </summary>
        internal XmlElement ToXml_(XmlDocument oXml)
        {
            try
            {
                XmlElement root = oXml.CreateElement("Auth");

                root.SetAttribute("AuthType", ((int)this.AuthType).ToString());
                root.SetAttribute("ExceptCom", ExceptCom ? "1" : "0");
                root.SetAttribute("LogicAnd", LogicAnd ? "1" : "0");
                XmlElement rolesElem = this.Roles.ToXml_(oXml);
                root.AppendChild(rolesElem);

                rolesElem = Scopes.ToXml_(oXml);
                root.AppendChild(rolesElem);

                return root;

            }
            #region Catch
            catch (Exception ee)
            {
                throw ee;
            }
            #endregion
        }
        #endregion

        #region FromXml_(authNode)
        /// <summary>
        /// Reads the header attributes first. For AuthType Assign it returns before touching Roles
        /// and Scopes, so whatever they held before stays in place.
        /// </summary>
        internal void FromXml(System.Xml.XmlElement authNode,ESRoles roles, ESDepts depts,ESRtTables rtts)
        {
            this.AuthType = (CESEnum_wfAuthType)Pubfunc.getNodeAttr(authNode, "AuthType", 0);
            this.ExceptCom = Pubfunc.getNodeAttr(authNode, "ExceptCom", 0) == 0 ? false : true;
            this.LogicAnd = Pubfunc.getNodeAttr(authNode, "LogicAnd", 0) == 0 ? false : true;

            if (this.AuthType == CESEnum_wfAuthType.Assign)
            {
                return;
            }

            // Roles must be loaded before scopes because roleDisp, filled here, decides whether a
            // job scope is kept.
            this.Roles.Clear();
            XmlElement oElem = null;

            // Without a Roles element roleDisp stays empty, so any job scope in the same node is
            // dropped.
            oElem = (XmlElement)authNode.SelectSingleNode("Roles");
            string roleDisp = "";
            if (oElem != null)
            {
                this.Roles.FromXml_(oElem, ref roleDisp, roles, depts);
            }

            Scopes.Clear();
            oElem = (XmlElement)authNode.SelectSingleNode("AuthScopes");
            // Called on whatever SelectSingleNode returned, with no null check, unlike the Roles
            // branch above.
            Scopes.FromXml_(oElem, roleDisp, rtts);
            // If every scope was dropped because its names no longer resolved, the authorisation
            // is downgraded to Assign.
            if(Scopes.Count==0)
            {
                this.AuthType = CESEnum_wfAuthType.Assign;
            }
        }
        #endregion
    }

    
   /// <summary>
   /// 工作流规则
   /// </summary>
    public class CESType_wftRule
    {
        public Enum_RuleType RuleType;
        public string RuleId = "";
        public string RuleName="";
        public string RuleOp="";
    }
    /// <summary>
    /// 工作流规则
    /// </summary>
    public class cWftRules : BOList<CESType_wftRule>
    {
        /// <summary>
        /// 增加规则
        /// </summary>
        /// <param name="item"></param>
        public void Add(CESType_wftRule item)
        {
            // Keyed by RuleId; FromXml_ fills RuleId from the cRules entry before adding.
            Add(item.RuleId, item);
        }
        #region ToXml_(oXml)
        /// <summary>
        /// Only RuleName is written; type, operator and id are taken from the current cRules on
        /// load.
        /// </summary>
        internal XmlElement ToXml_(XmlDocument oXml)
        {
            try
            {
                XmlElement root = oXml.CreateElement("Rules");
                XmlElement oElem = null;
                foreach (CESType_wftRule wr in this)
                {
                    oElem = oXml.CreateElement("Rule");
                    root.AppendChild(oElem);
                    oElem.SetAttribute("RuleName", wr.RuleName);
                }
                return root;

            }
            #region Catch
            catch (Exception ee)
            {
                throw ee;
            }
            #endregion
        }
        #endregion

        #region FromXml_(authNode)
        internal void FromXml_(System.Xml.XmlElement root, cRules rules)
        {
            Clear();

            CESType_wftRule wftRule = null;
            string ruleName="";
            cRuleBase rule=null;
            foreach (XmlElement rt in root.ChildNodes)
            {
                ruleName = Pubfunc.getNodeAttr(rt, "RuleName");
                // Rules are looked up by name; a name missing from cRules is skipped, so a renamed
                // or deleted rule simply drops out.
                rule = rules.Item(ruleName);
                if (rule == null)
                {
                    continue;
                }
                wftRule = new CESType_wftRule();
                // All four values come from the looked-up rule, not from the XML element.
                wftRule.RuleName = rule.RuleName; ;
                wftRule.RuleOp = rule.Op;
                wftRule.RuleType = rule.RuleType;
                wftRule.RuleId = rule.RuleId;
                Add(wftRule);
            }
        }
        #endregion
    }
    /// <summary>
    /// 工作流通告项目
    /// </summary>
    public class CESType_wftNotice
    {
        /// <summary>
        /// NoticeTitle and NoticeSpec hold the id form (&lt;T3.F12&gt;) after loading, while the
        /// internal NoticeDescTitle and NoticeDesc keep the name form (&lt;Table.Field&gt;) as
        /// read.
        /// </summary>
        public CESEnum_wftNoticeType NoticeType;
        public string NoticeTitle = "";
        public string NoticeSpec = "";

        internal string NoticeDesc = "";
        internal string DtName = "";
        internal string NoticeDescTitle = "";
    }
    /// <summary>
    /// 工作流通告列表
    /// </summary>
    public class cWftNotices : BOList<CESType_wftNotice>
    {
        public void Add(CESType_wftNotice item)
        {
            // The notice type is used both as the text key and as the integer id, so GetSpec_ can
            // find a notice by type with ContainsId and ItemById.
            Add(((int)item.NoticeType).ToString(), item, (int)item.NoticeType);
        }

        /// <summary>
        /// Builds built-in template text for a notice type. Each placeholder is written as
        /// &lt;variable&gt; using the RulePubFunc system-variable names, with label text from
        /// GetErrMsg. Types not listed get an empty title and spec.
        /// </summary>
        public void DefaultNotice(CESEnum_wftNoticeType noticeType, ref string title, ref string spec)
        {
            title = "";
            spec = "";
            switch (noticeType)
            {
                case CESEnum_wftNoticeType.Todo:
                case CESEnum_wftNoticeType.deadLine:
                    title = string.Format("{0}<{1}>(<{2}>)",
                        GetErrMsg(35538),
                        RulePubFunc.cst_SysVar_tmpName,
                        RulePubFunc.cst_SysVar_currentTask);
                    spec = string.Format("{0}<{1}>", GetErrMsg(35539), RulePubFunc.cst_SysVar_CreBy);                                        
                    spec = spec + string.Format("\r\n{0}<{1}>", GetErrMsg(35540), RulePubFunc.cst_SysVar_currentDateTime);
                    spec = spec + string.Format("\r\n{0}<{1}>", GetErrMsg(35541), RulePubFunc.cst_SysVar_DlDate);
                    spec = spec + string.Format("\r\n{0}<{1}>", GetErrMsg(35542), RulePubFunc.cst_SysVar_caseDesc);
                    break;

                case CESEnum_wftNoticeType.done:
                    title = string.Format("{0}<{1}>(<{2}>){3}", GetErrMsg(35538), RulePubFunc.cst_SysVar_tmpName,
                        RulePubFunc.cst_SysVar_currentTask,GetErrMsg(35546));

                    // The done message text carries a " @ " marker, with its spaces, which is
                    // replaced by the completer placeholder; if the text lacks that exact marker
                    // nothing is substituted.
                    spec = GetErrMsg(35547).Replace(" @ ", string.Format("<{0}>", RulePubFunc.cst_SysVar_ComBy));
                    spec = spec + string.Format("\r\n{0}<{1}>", GetErrMsg(35542), RulePubFunc.cst_SysVar_caseDesc);

                    break;

                // Short channels get no title and a one-line spec of creator and case description.
                case CESEnum_wftNoticeType.sms:
                case CESEnum_wftNoticeType.news:
                case CESEnum_wftNoticeType.wxAndding:
                    spec = string.Format("<{0}>,<{1}>", RulePubFunc.cst_SysVar_CreBy, RulePubFunc.cst_SysVar_caseDesc);
                    break;
            }
        }
        /// <summary>
        /// Returns the title and spec to use for a notice type: empty when the type is not
        /// configured, the built-in defaults when it is configured with an empty spec, and the
        /// stored title and spec otherwise.
        /// </summary>
        internal void GetSpec_(CESEnum_wftNoticeType noticeType, ref string title, ref string spec)
        {
            title = "";
            spec = "";
            if (!this.ContainsId((int)noticeType))
            {
                return;
            }
            CESType_wftNotice notice = this.ItemById((int)noticeType);
            // Only an empty spec triggers defaults; a stored title is ignored in that case and
            // replaced by the default title.
            if (String.IsNullOrEmpty(notice.NoticeSpec))
            {
                DefaultNotice(noticeType, ref title, ref spec);
                return;
            }
            title = notice.NoticeTitle;
            spec = notice.NoticeSpec;
        }

        #region ToXml_(oXml)
        internal XmlElement ToXml_(XmlDocument oXml)
        {
            try
            {
                XmlElement root = oXml.CreateElement("Notices");

                XmlElement oElem = null;
                foreach (CESType_wftNotice notice in this)
                {
                    oElem = oXml.CreateElement("Notice");
                    root.AppendChild(oElem);
                    oElem.SetAttribute("noticeType", ((int)notice.NoticeType).ToString());
                    // NoticeTitle and NoticeSpec are written, as the designer sets them and the run
                    // reads them; FromXml_ reads them back (a field named by table and field name
                    // becomes its ids).
                    oElem.SetAttribute("noticeTitle", notice.NoticeTitle);

                    oElem.SetAttribute("noticeSpec", notice.NoticeSpec);
                    oElem.SetAttribute("DTName", notice.DtName);
                }
                return root;

            }
            #region Catch
            catch (Exception ee)
            {
                throw ee;
            }
            #endregion
        }
        #endregion
        #region FromXml_(authNode)
        /// <summary>
        /// Keeps the loaded text as read in the internal fields and stores the id-converted copies
        /// in NoticeTitle and NoticeSpec.
        /// </summary>
        internal void FromXml_(System.Xml.XmlElement root, ESRtTables rtts)
        {
            Clear();

            CESType_wftNotice notice = null;

            foreach (XmlElement rt in root.ChildNodes)
            {
                notice = new CESType_wftNotice();
                notice.NoticeType = (CESEnum_wftNoticeType)Pubfunc.getNodeAttr(rt, "noticeType", 0);
                notice.NoticeDescTitle = Pubfunc.getNodeAttr(rt, "noticeTitle");
                notice.NoticeTitle = _NoticeDesc2Spec(notice.NoticeDescTitle, rtts);
                notice.NoticeDesc  = Pubfunc.getNodeAttr(rt, "noticeSpec");
                notice.NoticeSpec = _NoticeDesc2Spec(notice.NoticeDesc, rtts);
                Add(notice);
            }
        }
        /// <summary>
        /// Converts name placeholders to id placeholders for simple-style tables only; fields of
        /// other table styles stay in name form. String.Replace is case-sensitive, so
        /// "&lt;order.amount&gt;" would not match table "Order".
        /// </summary>
        private string _NoticeDesc2Spec(string desc, ESRtTables rtts)
        {
            string spec = desc;
            foreach (ESRtTable rtt in rtts)
            {
                if (rtt.Style == CESEnum_TabStyle.simple)
                {
                    foreach (ESRtField rtf in rtt.Fields)
                    {
                        // E.g. table Order with id 3 and field Amount with id 12 turns
                        // "<Order.Amount>" into "<T3.F12>".
                        spec = spec.Replace(string.Format("<{0}.{1}>", rtt.Name, rtf.Name), string.Format("<T{0}.F{1}>", rtt.Id, rtf.Id));
                    }
                }
            }
            return spec;
        }
        #endregion
    }

    /// <summary>
    /// 工作流字段定义
    /// </summary>
    public class CESType_wftFld
    {
        public int RttId;
        public int RtfId;
        public string DtName = "";
        public string RtfName = "";
        public bool Editable;
        public bool Hidden;
        public CESEnum_TabStyle Style;
        public bool DelData;
        public bool ClearAtBack;
        public string TabAlias = "";
        public string FldAlias = "";
        public string AutoCommitData = "";
        public bool IsVirtual;
        /// <summary>
        /// BaseType defaults to esBaseTypeNum; neither ToXml_ nor FromXml_ of the list touches it.
        /// </summary>
        public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
    }
    
    /// <summary>
    /// 工作流字段列表
    /// </summary>
    public class cWftFlds : BOList<CESType_wftFld>
    {
         public void Add(CESType_wftFld item)
        {
            // Keyed by "table.field" text with RtfId as the integer id; two entries with the same
            // names share a key.
            Add(item.DtName + "." + item.RtfName, item,item.RtfId);
        }
         #region ToXml_(oXml)
         internal XmlElement ToXml_(XmlDocument oXml)
         {
             try
             {
                 XmlElement root = oXml.CreateElement("Flds");

                 XmlElement oElem = null;
                 foreach (CESType_wftFld  fw in this)
                 {
                     oElem = oXml.CreateElement("Fld");
                     root.AppendChild(oElem);
                     oElem.SetAttribute("rtfName", fw.RtfName);
                     oElem.SetAttribute("DTName", fw.DtName);
                     oElem.SetAttribute("EditAble", fw.Editable ? "1" : "0");
                     oElem.SetAttribute("Hidden", fw.Hidden ? "1" : "0");
                     // RecAuthDisp is always written empty.
                     oElem.SetAttribute("RecAuthDisp", "");
                     oElem.SetAttribute("AutoCommitData",fw.AutoCommitData);
                     oElem.SetAttribute("delData", fw.DelData ? "1" : "0");
                     oElem.SetAttribute("ClearAtBack", fw.ClearAtBack ? "1" : "0");
                 }
                 return root;

             }
             #region Catch
             catch (Exception ee)
             {
                 throw ee;
             }
             #endregion
         }
        #endregion
        #region FromXml_(root)
         /// <summary>
         /// Each Fld element is resolved through rtts by table and field name; unresolved fields
         /// are dropped. The flag attributes are read only for resolved fields, and any non-zero
         /// value counts as true.
         /// </summary>
         internal void FromXml_(XmlElement fldsNode, ESRtTables rtts)
         {
             CESType_wftFld fld = null;
             ESRtField rt = null;

             Clear();
             foreach (XmlElement flds in fldsNode.ChildNodes)
             {
                 fld = new CESType_wftFld();
                 fld.AutoCommitData = Pubfunc.getNodeAttr(flds, "AutoCommitData");
                 fld.DtName = Pubfunc.getNodeAttr(flds, "DTName");
                 fld.RtfName = Pubfunc.getNodeAttr(flds, "rtfName");
                 rt = rtts.FindFld(fld.DtName, fld.RtfName);
                 
                 if (rt != null)
                 {
                     fld.RtfId = rt.Id;
                     fld.Editable = Pubfunc.getNodeAttr(flds, "EditAble", 0) != 0;
                     fld.Hidden = Pubfunc.getNodeAttr(flds, "Hidden", 0) != 0;
                     fld.DelData = Pubfunc.getNodeAttr(flds, "delData", 0) != 0;
                     fld.ClearAtBack = Pubfunc.getNodeAttr(flds, "ClearAtBack", 0) != 0;
                     Add(fld);
                 }
             }
         }
        #endregion
    }

    /// <summary>
    /// 工作流数据更新
    /// </summary>
    public class CESType_wftDataTran
    {
        /// <summary>
        /// The From side names the source field (table, field and real column), the To side the
        /// target field; both styles default to simple.
        /// </summary>
        public int IfIndex=0;
        public int RttIdFrom;
        public int RtfIdFrom;
        public string DtNameFrom = "";
        public string RtfNameTo="";
        public string RtfNameFrom="";

        public int RtfIdTo;
        public int RttIdTo;
        public string DtName="";
        public string FldRealName_From="";
        public string FldRealName_To="";
        public string RefName_From="";
        public string RefName_To="";
        public CESEnum_TabStyle Style_From=CESEnum_TabStyle.simple;
        public CESEnum_TabStyle Style_To= CESEnum_TabStyle.simple;
    }
    
    /// <summary>
    /// 工作流数据更新列表
    /// </summary>
    public class cWftDataTrans : BOList<CESType_wftDataTran>
    {
        public void Add(CESType_wftDataTran item)
        {
            // Keyed and numbered by RtfIdTo, the target field id.
            Add(item.RtfIdTo.ToString(), item, item.RtfIdTo);
        }
        #region ToXml_(oXml)
        
        /// <summary>
        /// Builds a query that reads each source field aliased as its target field, filtered by the
        /// kk column of each source table. Single quotes in kk are doubled, and a null kk becomes
        /// empty text. E.g. one entry from field 10 of table 5 to field 20, with kk "a'b", gives
        /// "select distinct F10 as F20 from T5 where T5.kk='a''b'".
        /// </summary>
        internal string SelectSql_Local_(string kk)
        {
            string strFld="";
           
            string T="";
            string Where="";
            string safeKk = (kk ?? "").Replace("'", "''");
            foreach(CESType_wftDataTran wdt in this)
            {
                Pubfunc.f_appItemToList(string.Format("F{0} as F{1}",wdt.RtfIdFrom,wdt.RtfIdTo),ref strFld);
                Pubfunc.f_appItemToList(string.Format("T{0}",wdt.RttIdFrom),ref T);
                // Each source table adds its own kk condition, joined with " and ".
                Pubfunc.f_appItemToList(string.Format("T{0}.kk='{1}'",wdt.RttIdFrom,safeKk),ref Where," and ");
            }
            // With no entries there is nothing to select, so an empty string is returned instead
            // of a malformed query.
            if (string.IsNullOrEmpty(strFld))
            {
                return "";
            }
            return string.Format("select distinct {0} from {1} where {2}",strFld,T, Where);
        }
        /// <summary>
        /// Same shape as SelectSql_Local_, but it uses each source's RefName_From and
        /// FldRealName_From with an ExcelServerRcId filter, and does not add distinct.
        /// </summary>
        internal string SelectSql_Db_(string rcId)
        {
            string strFld = "";

            string T = "";
            string Where = "";
            string safeRcId = (rcId ?? "").Replace("'", "''");
            foreach (CESType_wftDataTran wdt in this)
            {
                Pubfunc.f_appItemToList(string.Format("{0}.{1} as F{2}", wdt.RefName_From, wdt.FldRealName_From, wdt.RtfIdTo), ref strFld);
                Pubfunc.f_appItemToList(string.Format("{0}",wdt.RefName_From), ref T);
                Pubfunc.f_appItemToList(string.Format("{0}.ExcelServerRcId='{1}'", wdt.RefName_From, safeRcId), ref Where," and ");
            }
            if (string.IsNullOrEmpty(strFld))
            {
                return "";
            }
            return string.Format("select {0} from {1} where {2}", strFld, T, Where);
        }        
        /// <summary>
        /// Returns the F-names of target fields that belong to the first simple-style target table
        /// met, and reports that table's id through mainTableRttId; the id is 0 and the list empty
        /// when no target is simple-style.
        /// </summary>
        internal string MainFldNames_(ref int mainTableRttId)
        {
            string strFlds="";
            int mainRttId = 0;

            foreach(CESType_wftDataTran dt in this)
            {
                if (dt.Style_To == CESEnum_TabStyle.simple)
                {
                    // The main table is fixed by the first simple-style entry; later entries for
                    // other simple tables are ignored.
                    if (mainRttId == 0) { mainRttId = dt.RttIdTo; }
                    if (dt.RttIdTo == mainRttId)
                    {
                        Pubfunc.f_appItemToList(string.Format("F{0}", dt.RtfIdTo), ref strFlds);
                    }
                }
            }
            mainTableRttId = mainRttId;
            return strFlds;
        }
        /// <summary>
        /// 针对具体RT转换
        /// </summary>
        /// <param name="toRttId"></param>
        /// <returns></returns>
        internal List<int> ToRtfIdList_(int toRttId)
        {
            // Keeps list order and any duplicate target ids.
            List<int> rtfs = new List<int>();
            foreach (CESType_wftDataTran dt in this)
            {                
                if (dt.RttIdTo == toRttId)
                {
                    rtfs.Add(dt.RtfIdTo);
                }
            }
            return rtfs;
        }
        /// <summary>
        /// 转换的表
        /// </summary>
        internal List<int> ToRttIdList_
        {
            get
            {
                // A new list is built on each access, holding distinct target table ids in
                // first-appearance order.
                List<int> rtfs = new List<int>();
                foreach (CESType_wftDataTran dt in this)
                {
                    if (!rtfs.Contains(dt.RttIdTo))
                    {
                        rtfs.Add(dt.RttIdTo);
                    }
                }
                return rtfs;
            }
        }
        internal XmlElement ToXml_(XmlDocument oXml)
        {
            try
            {

                XmlElement root = oXml.CreateElement("DataTrans");

                XmlElement oElem = null;
                foreach (CESType_wftDataTran cESType_recupdatefrom in this)
                {
                    oElem = oXml.CreateElement("DataTran");
                    root.AppendChild(oElem);
                    oElem.SetAttribute("ifIndex", cESType_recupdatefrom.IfIndex.ToString());
                    // The source is written as "table.field" in one attribute, which FromXml_
                    // splits back at the ".".
                    oElem.SetAttribute("rtfIdFromName", cESType_recupdatefrom.DtNameFrom + "." + cESType_recupdatefrom.RtfNameFrom);
                    oElem.SetAttribute("ToDTName", cESType_recupdatefrom.DtName);
                    oElem.SetAttribute("rtfIdToName", cESType_recupdatefrom.RtfNameTo);
                    oElem.SetAttribute("rtfIdTo", cESType_recupdatefrom.RtfIdTo.ToString());
         
                }
                return root;

            }
            #region Catch
            catch (Exception ee)
            {
                throw ee;
            }
            #endregion
        }
        #endregion

        #region FromXml_(root)
        /// <summary>
        /// Reads DataTran elements, resolving each source "table.field" through rtts and skipping
        /// entries whose source field no longer exists. The target id is taken from the XML only
        /// when saveas is true; otherwise RtfIdTo stays 0.
        /// </summary>
        internal void FromXml_(XmlElement root,  string rtIdNew, ESRtTables rtts,bool saveas=false)
        {
            Clear();           
             string fldName="";
            string tabName ="";
            ESRtField rtf;
            CESType_wftDataTran dataTran = null;
            foreach (XmlElement elem in root.ChildNodes)
            {
                dataTran = new CESType_wftDataTran();
                dataTran.IfIndex = Pubfunc.getNodeAttr(elem, "ifIndex", 0);
                dataTran.RtfNameFrom = Pubfunc.getNodeAttr(elem, "rtfIdFromName");
                dataTran.RtfNameTo = Pubfunc.getNodeAttr(elem, "rtfIdToName");
                dataTran.DtName = Pubfunc.getNodeAttr(elem, "ToDTName");
                if (saveas)
                {
                    dataTran.RtfIdTo = Pubfunc.getNodeAttr(elem, "rtfIdTo", 0);
                }
                // After the split, RtfNameFrom holds just the field part and DtNameFrom the table
                // part.
                Pubfunc.SplitStr(dataTran.RtfNameFrom,".",ref tabName,ref  fldName);
                dataTran.DtNameFrom = tabName;
                dataTran.RtfNameFrom = fldName;
                rtf = rtts.FindFld(tabName,fldName);
                if (rtf == null)
                {
                    continue;
                }
                dataTran.RtfIdFrom = rtf.Id;
                // Goes through the base list's Add, not the RtfIdTo-keyed Add of this class.
                base.Add( dataTran);
            }
        }
        #endregion
    }


    /// <summary>
    /// 工作流连接条件
    /// </summary>
    public class CESType_wftJointCond
    {
        public int RtfId;
        public string RtfName="";
        public string DtName="";
    }
    
    /// <summary>
    /// 工作流连接条件列表
    /// </summary>
    public class cWftJointConds : BOList<CESType_wftJointCond>
    {
        #region ToXml_(oXml)
        /// <summary>
        /// Only the table and field names are written; RtfId is found again on load.
        /// </summary>
        internal XmlElement ToXml_(XmlDocument oXml)
        {
            try
            {
                XmlElement root = oXml.CreateElement("JointConds");

                XmlElement oElem = null;
                foreach (CESType_wftJointCond zz in this)
                {
                    oElem = oXml.CreateElement("JointCond");
                    root.AppendChild(oElem);
                    oElem.SetAttribute("rtfName", zz.RtfName);
                    oElem.SetAttribute("DTName", zz.DtName);
                }
                return root;

            }
            #region Catch
            catch (Exception ee)
            {
                throw ee;
            }
            #endregion
        }
        #endregion

        #region FromXml_(root)
        /// <summary>
        /// Entries whose table and field names no longer resolve in rtts are skipped; the rest get
        /// their current field id.
        /// </summary>
        internal void FromXml_(XmlElement root, ESRtTables rtts)
        {
            Clear();
            CESType_wftJointCond doc = null;
            ESRtField rtf;
            foreach (XmlElement elem in root.ChildNodes)
            {
                doc = new CESType_wftJointCond();
                doc.DtName = Pubfunc.getNodeAttr(elem, "DTName");
                doc.RtfName = Pubfunc.getNodeAttr(elem, "rtfName");
                rtf = rtts.FindFld(doc.DtName, doc.RtfName);
                if (rtf == null)
                {
                    continue;
                }
                doc.RtfId = rtf.Id;
                base.Add(doc);
            }
        }
        #endregion

    }
}
