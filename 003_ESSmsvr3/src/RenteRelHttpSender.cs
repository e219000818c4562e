using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Xml;
using CLDBCommon;

/// <summary>
/// Sends one SMS through the HTTP gateway of the SMS settings (cRenteRelSetting).
/// SendSmsToUrl holds
/// {mobile} and {content}, which take the number and the text (the text URL-encoded when
/// EncodeUrl is set); a gateway whose PlatformInfo (&lt;root .../&gt;) says method="POST" gets
/// the form of its other attributes plus mobile and content. A reply that holds SuccessFlag
/// means sent. Errors: 1 the gateway refused the message, 2 the gateway cannot be reached,
/// 3 no gateway is set (2 and 3 end the centre's send loop).
/// </summary>
public class RenteRelHttpSender : ESBaseObj
{
    public override DBMSTypes DBMSType2 { get; set; }
    public string SendSmsToUrl { get; set; } = "";
    public string SuccessFlag { get; set; } = "";
    public bool EncodeUrl { get; set; } = false;
    public string PlatformInfo { get; set; } = "";

    public bool SendOneMsg(string mobilePhone, string smText)
    {
        ClearErr();
        if (string.IsNullOrWhiteSpace(SendSmsToUrl))
        {
            SetErr("SMS gateway URL is not set.", 3);
            return false;
        }
        XmlElement info = null;
        if (!string.IsNullOrEmpty(PlatformInfo))
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(PlatformInfo);
            info = doc.DocumentElement;
        }
        string url = SendSmsToUrl.Replace("{mobile}", mobilePhone).Replace("{content}", EncodeUrl ? Uri.EscapeDataString(smText) : smText);
        string reply;
        try
        {
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                if (info != null && info.GetAttribute("method") == "POST")
                {
                    Dictionary<string, string> form = new Dictionary<string, string>();
                    foreach (XmlAttribute a in info.Attributes)
                        if (a.Name != "platformId" && a.Name != "method") form[a.Name] = a.Value;
                    form["mobile"] = mobilePhone;
                    form["content"] = smText;
                    reply = http.PostAsync(url, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
                }
                else
                {
                    reply = http.GetStringAsync(url).Result;
                }
            }
        }
        catch (Exception ex)
        {
            SetErr((ex.InnerException ?? ex).Message, 2);
            return false;
        }
        if (!reply.Contains(SuccessFlag))
        {
            SetErr(reply, 1);
            return false;
        }
        return true;
    }
}
