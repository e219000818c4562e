/*
 * Reads ServerConfigWS.xml from the application base directory to find the mobile open-interface
 * URL and which of its methods are configured. Each failure is thrown inside and caught at the
 * end, so callers receive the message in configErr, which is also logged, rather than an
 * exception.
 */
using System;
using System.IO;
using System.Xml;

public class modXml
{
	public modXml()
	{
	}

	public static void GetMbOpeninterfaceInfo(ref string url, ref bool useWorkItemSubmited, ref bool useReminder, ref string configErr)
	{
		try
		{
			string configPath = AppDomain.CurrentDomain.BaseDirectory + "ServerConfigWS.xml";
			if (!File.Exists(configPath))
			{
				throw new Exception("not found file:" + configPath);
			}
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.Load(configPath);
			XmlElement documentElement = xmlDocument.DocumentElement;
			if (documentElement == null)
			{
				throw new Exception("The content of the file ServerConfigWS.xml is incorrect");
			}
			// The root element's enable attribute must be exactly 1.
			if (documentElement.GetAttribute("enable") != "1")
			{
				throw new Exception("ServerConfigWS.xml中未设置enable=1，WebService未启用，消息将不会被发送到第三方平台。");
			}
			XmlNodeList xmlNodeList = documentElement.SelectNodes("//interfaces/interface/ws");
			for (int i = 0; i < xmlNodeList.Count; i++)
			{
				XmlElement xmlElement = (XmlElement)xmlNodeList.Item(i);
				// url keeps the last ws value whose path matches below.
				string wsUrl = xmlElement.GetAttribute("url");
				// The URL match ignores case and only needs the path to appear somewhere in the
				// value.
				if (string.IsNullOrEmpty(wsUrl) || wsUrl.ToLower().IndexOf("/api/mbopeninterface".ToLower()) == -1)
				{
					continue;
				}
				url = wsUrl;
				// Only the first method child of each ws is checked; once a flag is true it is
				// never cleared, including a true value passed in.
				XmlElement xmlElement2 = (XmlElement)xmlElement.SelectSingleNode("method");
				if (xmlElement2 != null && xmlElement2.HasAttribute("name"))
				{
					if (!useWorkItemSubmited)
					{
						useWorkItemSubmited = xmlElement2.GetAttribute("name").ToLower() == "submitwi".ToLower();
					}
					if (!useReminder)
					{
						useReminder = xmlElement2.GetAttribute("name").ToLower() == "SendReminder".ToLower();
					}
				}
			}
			// Catches a file with no matching ws element, where url keeps its incoming value.
			if (string.IsNullOrEmpty(url))
			{
				throw new Exception("The content of the file ServerConfigWS.xml is incorrect");
			}
		}
		catch (Exception ex)
		{
			configErr = ex.Message;
			modLogFile.WriteLog_("modXml.GetMbOpeninterfaceInfo() error:" + ex.Message);
		}
	}
}
