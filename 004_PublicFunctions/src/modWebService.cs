/*
 * Forwards queued messages to a mobile open-interface web service. Init must run first: it loads
 * the service URL, the two method flags and any configuration error through modXml, and loads the
 * enabled app ids from the database agent. SendMsg2Wx then checks the message's app and type,
 * chooses the method, and posts the message JSON through CallMbOpenInterface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

public class modWebService
{
	private static bool m_bWorkItemSubmited;

	private static bool m_bReminder;

	public const string cstController = "/api/mbopeninterface";

	public const string cstMethod_submitwi = "submitwi";

	public const string cstMethod_SendReminder = "SendReminder";

	private static string m_sUrl = "";

	private static string m_sConfigErr = "";

	private static List<int> m_oWxDDApp = new List<int>();

	public modWebService()
	{
	}

	public static void Init()
	{
		modXml.GetMbOpeninterfaceInfo(ref m_sUrl, ref m_bWorkItemSubmited, ref m_bReminder, ref m_sConfigErr);
		m_oWxDDApp = Global.g_DBAgent.GetWxDDApp();
		modLogFile.WriteLog_($"读取移动端消息设置完毕，{((m_oWxDDApp != null && m_oWxDDApp.Count > 0) ? "会" : "不会")}发送微信/钉钉/飞书消息。");
	}

	private static bool CallMbOpenInterface(string url, string json, ref string errmsg, string type = "post")
	{
		try
		{
			errmsg = "";
			Encoding uTF = Encoding.UTF8;
			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Accept = "text/html,application/xhtml+xml,*/*";
			httpWebRequest.ContentType = "application/json";
			httpWebRequest.Method = type.ToUpper();
			byte[] bytes = uTF.GetBytes(json);
			httpWebRequest.ContentLength = bytes.Length;
			httpWebRequest.GetRequestStream().Write(bytes, 0, bytes.Length);
			HttpWebResponse obj = (HttpWebResponse)httpWebRequest.GetResponse();
			using (StreamReader streamReader = new StreamReader(obj.GetResponseStream(), Encoding.UTF8))
			{
				errmsg = streamReader.ReadToEnd();
			}
			// Success means an empty response body; any returned text becomes errmsg and the call
			// reports failure. Exceptions, including error HTTP statuses raised by GetResponse,
			// also return false with their message.
			return string.IsNullOrEmpty(errmsg);
		}
		catch (Exception ex)
		{
			errmsg = ex.Message;
			return false;
		}
	}

	public static bool SendMsg2Wx(cImq imq, ref string errmsg)
	{
		if (m_oWxDDApp == null || !m_oWxDDApp.Contains(imq.AppId))
		{
			errmsg = "没有找到此消息对应的微信、钉钉应用，不会发送此条消息。请配置应用后重启消息服务。";
			return false;
		}
		// A non-empty configuration error recorded by Init blocks every send.
		errmsg = m_sConfigErr;
		if (!string.IsNullOrEmpty(errmsg))
		{
			return false;
		}
		try
		{
			string methodName;
			// M, Q and C go to submitwi; S, E, R and the three Notify types go to SendReminder.
			// Each needs its flag set from the configuration.
			switch (imq.SourceType)
			{
			case CESEnum_ImQSourceType.M:
			case CESEnum_ImQSourceType.Q:
			case CESEnum_ImQSourceType.C:
			{
				if (!m_bWorkItemSubmited)
				{
					errmsg = "ServerConfigWS.xml中未配置消息的发送地址。";
					return false;
				}
				methodName = "submitwi";
				break;
			}
			case CESEnum_ImQSourceType.S:
			case CESEnum_ImQSourceType.E:
			case CESEnum_ImQSourceType.R:
			case CESEnum_ImQSourceType.NotifyAll:
			case CESEnum_ImQSourceType.NotifyUser:
			case CESEnum_ImQSourceType.NotifyOnline:
			{
				if (!m_bReminder)
				{
					errmsg = "ServerConfigWS.xml中未配置消息的发送地址。";
					return false;
				}
				methodName = "SendReminder";
				break;
			}
			default:
				errmsg = "未知的消息类型";
				return false;
			}
			// Example: a URL ending in /api/mbopeninterface yields
			// .../api/mbopeninterface/submitwi.
			return CallMbOpenInterface(m_sUrl + "/" + methodName, imq.ToJson(), ref errmsg);
		}
		catch (Exception ex)
		{
			errmsg = ex.Message;
			modLogFile.WriteLog_(errmsg);
			return false;
		}
	}
}
