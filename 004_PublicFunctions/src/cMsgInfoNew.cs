/*
 * Converts a UserInfo and a MsgInfo pair to and from one <Message> XML element, with UserInfo and
 * MsgInfo child elements whose fields are stored as attributes. The message body sits in a Body
 * element inside MsgInfo. ToXml and FromXml share one XmlDocument, and FromXml replaces both
 * objects with fresh ones built from the XML. ClientIp and ClientPort are read but never written,
 * so a round trip leaves them null and 0.
 */
using System;

using System.Xml;

public class cMsgInfoNew
{
	/// <summary>
	/// 储存用户连接信息
	/// </summary>
	public UserInfo UserInfo = new UserInfo();
	/// <summary>
	/// 储存发送消息的基本信息（具体的用户)
	/// </summary>
	public MsgInfo MsgInfo = new MsgInfo();

	/// <summary>
	/// Owner document for the elements ToXml creates and the document FromXml loads into; it is
	/// shared by both methods.
	/// </summary>
	private XmlDocument m_oXml = new XmlDocument();

	public cMsgInfoNew()
    {
    }

    /// <summary>
    /// 将消息转成Xml格式
    /// </summary>
    /// <returns></returns>
    public string ToXml()
    {
        // Serializes the current objects. The elements are created but never appended to m_oXml,
        // so repeated calls do not build up content.
        XmlElement oMsg;
        XmlElement oNode;
        XmlElement oNode2;

        try
        {
            oMsg = m_oXml.CreateElement("Message");
            oNode = m_oXml.CreateElement("UserInfo");
            oNode.SetAttribute("SessionId", this.UserInfo.SessionId);
            oNode.SetAttribute("Uid", this.UserInfo.Uid);
            oNode.SetAttribute("Server", this.UserInfo.Server);
            oNode.SetAttribute("Db", this.UserInfo.Db);
            oNode.SetAttribute("UserLogin", this.UserInfo.UserLogin);
            oNode.SetAttribute("UserName", this.UserInfo.UserName);
            // IsIm is written as 1 or 0, and FromXml treats only the exact string 1 as true.
            oNode.SetAttribute("IsIm", this.UserInfo.IsIm ? "1" : "0");
            oNode.SetAttribute("ToJid", this.UserInfo.ToJid);
            oMsg.AppendChild(oNode);

            oNode = m_oXml.CreateElement("MsgInfo");
            // Enums are written as integers, and FromXml casts them back without checking that the
            // value is defined.
            oNode.SetAttribute("ESop", ((int)this.MsgInfo.ESop).ToString());
            oNode.SetAttribute("StopSesIds", this.MsgInfo.StopSesIds);
            oNode.SetAttribute("SourceType", ((int)this.MsgInfo.SourceType).ToString());
            oNode.SetAttribute("SourceId", this.MsgInfo.SourceId);
            oNode.SetAttribute("FromDisp", this.MsgInfo.FromDisp);
            oMsg.AppendChild(oNode);

            oNode2 = m_oXml.CreateElement("Body");
            oNode2.InnerText = this.MsgInfo.Body;
            // Body is appended to the MsgInfo element, not to Message; FromXml looks for it in the
            // same place.
            oNode.AppendChild(oNode2);

            return oMsg.OuterXml;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    /// <summary>
    /// 从XML格式的文本解析消息
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public bool FromXml(string s)
    {
        XmlElement oElement;
        XmlElement oUserInfo;
        XmlElement oMsgInfo;
        XmlNode oNode;

        try
        {
            // Null or empty input returns false, leaving the current UserInfo and MsgInfo
            // untouched.
            if (string.IsNullOrEmpty(s)) return false;
            try
            {
                // Malformed XML throws XmlException here, which is rethrown to the caller.
                m_oXml.LoadXml(s);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            oElement = m_oXml.DocumentElement;

            // Fresh objects mean any attribute missing from the XML ends up with its default
            // value, not the previous one.
            this.UserInfo = new UserInfo();
            this.MsgInfo = new MsgInfo();

            // The root element's name is not checked. Both UserInfo and MsgInfo children must
            // exist, otherwise the HasAttribute calls below throw NullReferenceException.
            oUserInfo = (XmlElement)oElement.SelectSingleNode("UserInfo");
            oMsgInfo = (XmlElement)oElement.SelectSingleNode("MsgInfo");

            if (oUserInfo.HasAttribute("SessionId"))
                this.UserInfo.SessionId = oUserInfo.GetAttribute("SessionId");
            if (oUserInfo.HasAttribute("Uid"))
                this.UserInfo.Uid = oUserInfo.GetAttribute("Uid");
            if (oUserInfo.HasAttribute("Server"))
                this.UserInfo.Server = oUserInfo.GetAttribute("Server");
            if (oUserInfo.HasAttribute("Db"))
                this.UserInfo.Db = oUserInfo.GetAttribute("Db");
            if (oUserInfo.HasAttribute("ClientIp"))
                this.UserInfo.ClientIp = oUserInfo.GetAttribute("ClientIp");
            if (oUserInfo.HasAttribute("ClientPort"))
                this.UserInfo.ClientPort = int.Parse(oUserInfo.GetAttribute("ClientPort"));
            if (oUserInfo.HasAttribute("UserLogin"))
                this.UserInfo.UserLogin = oUserInfo.GetAttribute("UserLogin");
            if (oUserInfo.HasAttribute("UserName"))
                this.UserInfo.UserName = oUserInfo.GetAttribute("UserName");
            if (oUserInfo.HasAttribute("IsIm"))
                this.UserInfo.IsIm = oUserInfo.GetAttribute("IsIm") == "1";
            if (oUserInfo.HasAttribute("ToJid"))
                this.UserInfo.ToJid = oUserInfo.GetAttribute("ToJid");

            if (oMsgInfo.HasAttribute("ESop"))
                this.MsgInfo.ESop = (CESEnum_IMesop)int.Parse(oMsgInfo.GetAttribute("ESop"));

            if (oMsgInfo.HasAttribute("StopSesIds"))
                this.MsgInfo.StopSesIds = oMsgInfo.GetAttribute("StopSesIds");

            if (oMsgInfo.HasAttribute("SourceType"))
                this.MsgInfo.SourceType = (CESEnum_ImQSourceType)int.Parse(oMsgInfo.GetAttribute("SourceType"));

            if (oMsgInfo.HasAttribute("SourceId"))
                this.MsgInfo.SourceId = oMsgInfo.GetAttribute("SourceId");

            if (oMsgInfo.HasAttribute("FromDisp"))
                this.MsgInfo.FromDisp = oMsgInfo.GetAttribute("FromDisp");

            // A missing Body element leaves Body null rather than empty.
            oNode = oMsgInfo.SelectSingleNode("Body");
            if (oNode != null)
            {
                this.MsgInfo.Body = oNode.InnerText;
            }

            return true;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

 
}
