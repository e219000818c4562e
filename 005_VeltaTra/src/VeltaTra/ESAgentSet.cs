/*
 * Holds one agent assignment record and keeps its list of agent users as an XML element inside a
 * private XmlDocument. The AgentUsers string property swaps that element for parsed XML text and
 * rejects empty or unparsable text with error 31701. AddAgent_ appends one AgentUser child per
 * agent, and AgentUserCount and AgentUsers_ read the list back. AfterSave_ copies ClientID into
 * ClientID_0, so ClientID_0 holds the last saved value.
 */
namespace VeltaTra
{
    using CLDBCommon;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Xml;

    public class ESAgentSet
    {
        /// <summary>
        /// Element whose children are the agent entries; the constructor creates it as an empty,
        /// unattached "AgentUsers" element, and the setter later points it at the loaded document's
        /// root.
        /// </summary>
        private XmlElement m_oAus;
        public int Id;
        public int ClientID;
        internal int ClientID_0;
        public int style;
        public DateTime BeginTime;
        public DateTime DueTime;
        public DateTime CreateTime;
        public DateTime RevokeTime;
        public int State;
        private XmlDocument m_oXml = new XmlDocument();

        public ESAgentSet()
        {
            this.BeginTime = DateTime.Now;
            this.DueTime = DateTime.Now;
            this.m_oAus = this.m_oXml.CreateElement("AgentUsers");
        }
        internal void AfterSave_()
        {
            this.ClientID_0 = this.ClientID;
        }
        public string AgentUsers
        {
            set
            {
                // Old children are removed before validation, so a rejected value still leaves the
                // previous list emptied.
                while (this.m_oAus.HasChildNodes)
                {
                    this.m_oAus.RemoveChild(this.m_oAus.ChildNodes.Item(0));
                }
                if (string.IsNullOrEmpty(value))
                {
                    throw new ESUserInputException(31701, new string[0]);
                }
                try
                {
                    // LoadXml replaces the whole document, and the root of the given text becomes
                    // the list whatever its element name is.
                    this.m_oXml.LoadXml(value);
                    this.m_oAus = this.m_oXml.DocumentElement;
                }
                catch
                {
                    throw new ESUserInputException(31701, new string[0]);
                }
            }
            get
            {
                if (this.m_oAus == null)
                {
                    return "";
                }
                // OuterXml includes the element itself, so the returned text can be passed back to
                // the setter.
                return this.m_oAus.OuterXml;
            }
        }
        /// <summary>
        /// The two numbers are written as decimal text, while tmpIds is stored exactly as given.
        /// </summary>
        internal void AddAgent_(int agentId, int tmpScope, string tmpIds)
        {
            if (this.m_oAus == null)
            {
                this.m_oAus = this.m_oXml.CreateElement("AgentUsers");
            }
            XmlElement element = this.m_oXml.CreateElement("AgentUser");
            element.SetAttribute("AgentUserID", agentId.ToString());
            element.SetAttribute("AgentSphere", tmpScope.ToString());
            element.SetAttribute("TmpIDs", tmpIds);
            this.m_oAus.AppendChild(element);
        }
        internal int AgentUserCount
        {
            get
            {
                if (this.m_oAus == null)
                {
                    return 0;
                }
                // Counts every child node, so after LoadXml any text or comment children are
                // counted along with AgentUser elements.
                return this.m_oAus.ChildNodes.Count;
            }
        }
        internal XmlElement AgentUsers_
        {
            get { return this.m_oAus; }
        }
    }

}
