/*
 * Holds one sync request or reply and converts it to and from a single XML element. FromXml parses
 * an incoming string into the public fields. A handler then fills in Err and the DistServer
 * details, and ToXml writes the same object back as a Message element with one DistServer child.
 * ClientIp and ClientPort never appear in the XML: the queue sets them from the socket's remote
 * endpoint, and Addr joins them back into the connection key.
 */
using System;
using System.Xml;


public class DistServer
{
    public string DistServerName { get; set; }
    public string DistServerIp { get; set; }
    public int DistServerPort { get; set; }
    public string WinLogin { get; set; }
    public string WinPwd { get; set; }
    public string RootPath { get; set; }
}

public class SyncMsg
{
    /// <summary>
    /// One document serves both directions. ToXml only creates detached elements from it and reads
    /// their OuterXml, so repeated calls do not pile up content.
    /// </summary>
    XmlDocument m_oXml = new XmlDocument();

    public string Db;
    public string ClientIp;
    public int ClientPort;
    public CESEnum_Syncop Op;
    public string SubServerName;
    public string SubServerNo;
    public DistServer DistServer = new DistServer();
    public string Err;

    public string Addr()
    {
        return ClientIp + ":" + ClientPort.ToString();
    }

    public string ToXml()
    {
        try
        {
            XmlElement root = m_oXml.CreateElement("Message");

            // Op is sent as its integer value and cast back in FromXml, so both ends must agree on
            // the enum numbering.
            root.SetAttribute("Op", ((int)Op).ToString());
            root.SetAttribute("Db", Db);
            root.SetAttribute("SubServerName", SubServerName);
            root.SetAttribute("SubServerNo", SubServerNo);
            root.SetAttribute("Err", Err);

            XmlElement xe = m_oXml.CreateElement("DistServer");
            xe.SetAttribute("DistServerName", DistServer.DistServerName);
            xe.SetAttribute("DistServerIp", DistServer.DistServerIp);
            xe.SetAttribute("DistServerPort", DistServer.DistServerPort.ToString());
            xe.SetAttribute("WinLogin", DistServer.WinLogin);
            xe.SetAttribute("WinPwd", DistServer.WinPwd);
            xe.SetAttribute("RootPath", DistServer.RootPath);

            root.AppendChild(xe);


            return root.OuterXml;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    public bool FromXml(string s)
    {
        try
        {
            if (string.IsNullOrEmpty(s))
                return false;

            try
            {
                // With the resolver cleared, LoadXml does not fetch external DTDs or entities.
                m_oXml.XmlResolver = null;
                m_oXml.LoadXml(s);

            }
            catch (Exception ex)
            {
                throw ex;
            }

            XmlElement root = m_oXml.DocumentElement;


            // A fresh DistServer makes sure a reused SyncMsg keeps no values from an earlier
            // parse.
            DistServer = new DistServer();

            XmlElement rootDistServer = (XmlElement)root.SelectSingleNode("DistServer");

            // Every read passes a default to Pubfunc.getNodeAttr: 0 for numbers and an empty
            // string for text.
            Op = (CESEnum_Syncop)Pubfunc.getNodeAttr(root, "Op", 0);
            Db = Pubfunc.getNodeAttr(root, "Db", "");
            SubServerName = Pubfunc.getNodeAttr(root, "SubServerName", "");
            SubServerNo = Pubfunc.getNodeAttr(root, "SubServerNo", "");
            Err = Pubfunc.getNodeAttr(root, "Err", "");
            DistServer.DistServerName = Pubfunc.getNodeAttr(rootDistServer, "DistServerName", "");
            DistServer.DistServerIp = Pubfunc.getNodeAttr(rootDistServer, "DistServerIp", "");
            DistServer.DistServerPort = Pubfunc.getNodeAttr(rootDistServer, "DistServerPort", 0);
            DistServer.WinLogin = Pubfunc.getNodeAttr(rootDistServer, "WinLogin", "");
            DistServer.WinPwd = Pubfunc.getNodeAttr(rootDistServer, "WinPwd", "");
            DistServer.RootPath = Pubfunc.getNodeAttr(rootDistServer, "RootPath", "");

            return true;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }


}
