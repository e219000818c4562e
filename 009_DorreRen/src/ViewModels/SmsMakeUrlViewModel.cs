/*
 * Lets the user pick an SMS platform and enter its credentials, then builds the send settings that
 * the caller reads back through Url, SuccessFlag, EncodeUrl, PlatformInfo and PlatformId. Init
 * fills the platform list and reloads saved settings from the PlatformInfo XML. SelectionChanged
 * switches the visible panels and reloads or blanks the fields for the newly chosen platform. Ok
 * validates the fields, then either composes a query-string URL with the credentials embedded or
 * writes the credentials as attributes of a root XML element. The m_oXml document is shared by all
 * three and overwritten by each, and the syraria password is hashed only after PwdChanged has been
 * called.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Views;
using MsBox.Avalonia.Enums;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

namespace DorreRen.ViewModels
{
    /// <summary>
    /// 设置短信服务器参数
    /// </summary>
    public partial class SmsMakeUrlViewModel : ViewModelBase
    {
        /// <summary>
        /// Request URL built by Ok. For the four query-string platforms it holds the literal
        /// {mobile} and {content} placeholders; for the XML platforms it is only the endpoint.
        /// </summary>
        private string m_sUrl;
        /// <summary>
        /// Text that Ok pairs with the URL for each platform, exposed through SuccessFlag.
        /// </summary>
        private string m_sSuccessFlag;
        /// <summary>
        /// Starts as the value passed to Init. Ok forces it false for every platform except smsCn
        /// and duanxinCm; for smsCn it chooses the URL variant that carries encode=utf8.
        /// </summary>
        private bool m_bEncodeUrl;
        /// <summary>
        /// Saved settings XML: Init seeds it, SelectionChanged reads it, and Ok replaces it, with
        /// an empty string for platforms that write no XML.
        /// </summary>
        private string m_sPlatformInfo;
        //==密码未修改时不再重复摘要
        private bool m_bPwdChanged = false;
        public string Url { get { return m_sUrl; } }
        public string SuccessFlag { get { return m_sSuccessFlag; } }
        public bool EncodeUrl { get { return m_bEncodeUrl; } }
        public string PlatformInfo { get { return m_sPlatformInfo; } }
        /// <summary>
        /// Parses the selected entry's key on every read, so it throws if the selection is null or
        /// its key is not an integer.
        /// </summary>
        public int PlatformId { get
            {
                return int.Parse(SmsMakeUrlModel.SmsPlatformListSelected.key.ToString());
            } }

        [ObservableProperty]
        private SmsMakeUrlModel _SmsMakeUrlModel = new SmsMakeUrlModel();
        /// <summary>
        /// Scratch document shared by InitPlatformInfo, SelectionChanged and Ok; each overwrites it
        /// through LoadXml or RemoveAll before use.
        /// </summary>
        private XmlDocument m_oXml = new XmlDocument();

        public SmsMakeUrlViewModel()
        {
        }

        /// <summary>
        /// Each call appends eight entries to SmsPlatformList, selects the first, and then lets
        /// InitPlatformInfo reselect the saved platform. A failure in either step, such as
        /// malformed platformInfo XML, is shown as an error instead of being thrown.
        /// </summary>
        public void Init(bool encodeUrl, string platformInfo)
        {
            m_bEncodeUrl = encodeUrl;
            m_sPlatformInfo = platformInfo;
            try
            {
                // The insertion order sets the list indexes that InitPlatformInfo and
                // SelectionChanged rely on: index 4 is yunMAS, 5 is syrariaSms, 6 is aliYunSms and
                // 7 is tencentSms.
                SmsMakeUrlModel.SmsPlatformList.Add(new ComboBoxKeyValue((int)SmsPlatform.smsCn, ResourceControl.LoadResString(41372)));
                SmsMakeUrlModel.SmsPlatformList.Add(new ComboBoxKeyValue((int)SmsPlatform.sanshiba, ResourceControl.LoadResString(41374)));
                SmsMakeUrlModel.SmsPlatformList.Add(new ComboBoxKeyValue((int)SmsPlatform.duanxinCm, ResourceControl.LoadResString(41375)));
                SmsMakeUrlModel.SmsPlatformList.Add(new ComboBoxKeyValue((int)SmsPlatform.SMSService, ResourceControl.LoadResString(41376)));
                SmsMakeUrlModel.SmsPlatformList.Add(new ComboBoxKeyValue((int)SmsPlatform.yunMAS, ResourceControl.LoadResString("R41382", "云MAS平台 (http://mas.10086.cn/)")));
                SmsMakeUrlModel.SmsPlatformList.Add(new ComboBoxKeyValue((int)SmsPlatform.syrariaSms, ResourceControl.LoadResString("R41388", "企业短信平台 (http://sms.syraria.com/)")));
                SmsMakeUrlModel.SmsPlatformList.Add(new ComboBoxKeyValue((int)SmsPlatform.aliYunSms, ResourceControl.LoadResString("R41389", "阿里云短信 (https://dysmsapi.aliyuncs.com)")));
                SmsMakeUrlModel.SmsPlatformList.Add(new ComboBoxKeyValue((int)SmsPlatform.tencentSms, ResourceControl.LoadResString("R41390", "腾讯云短信 (https://sms.tencentcloudapi.com)")));
                // Default selection, kept when platformInfo is empty or names a code
                // InitPlatformInfo does not handle.
                SmsMakeUrlModel.SmsPlatformListSelected = SmsMakeUrlModel.SmsPlatformList[0];
                InitPlatformInfo(m_sPlatformInfo);
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }
        /// <summary>
        /// Reads the root element's platformId and, for codes 5 to 8, copies that platform's
        /// attributes into the model and selects the matching list entry. Any other code, including
        /// the 0 fallback, changes nothing. LoadXml throws on malformed text, and only Init catches
        /// that.
        /// </summary>
        private void InitPlatformInfo(string info)
        {
            if (string.IsNullOrEmpty(info)) { return; }
            m_oXml.LoadXml(info);
            XmlElement oEle = (XmlElement)m_oXml.SelectSingleNode("root");
            int nPlatformCode = Pubfunc.getNodeAttr(oEle, "platformId", 0);
            if (nPlatformCode == 5)
            {
                SmsMakeUrlModel.Company = Pubfunc.getNodeAttr(oEle, "companyName", "");
                SmsMakeUrlModel.User5 = Pubfunc.getNodeAttr(oEle, "userName", "");
                SmsMakeUrlModel.Sign = Pubfunc.getNodeAttr(oEle, "sign", "");
                // The stored password is loaded as written, which for syraria may already be a
                // digest; m_bPwdChanged decides whether Ok hashes it again.
                SmsMakeUrlModel.Pwd5 = Pubfunc.getNodeAttr(oEle, "pwd", "");

                // Code 5 is the platformId Ok writes for yunMAS, and list entry 4 is yunMAS.
                SmsMakeUrlModel.SmsPlatformListSelected = SmsMakeUrlModel.SmsPlatformList[4];
            }
            else if (nPlatformCode == 6)
            {
                // Code 6 is written by Ok for syrariaSms. Password holds whatever Ok stored, which
                // is the digest when the password had been edited.
                SmsMakeUrlModel.User = Pubfunc.getNodeAttr(oEle, "Account", "");
                SmsMakeUrlModel.Pwd = Pubfunc.getNodeAttr(oEle, "Password", "");

                SmsMakeUrlModel.SmsPlatformListSelected = SmsMakeUrlModel.SmsPlatformList[5];
            }
            else if (nPlatformCode == 7)
            {
                // Codes 7 (aliYunSms) and 8 (tencentSms) fill the same Key, Secret, SmsSign and
                // SmsTmp fields, but read them from differently named attributes.
                SmsMakeUrlModel.Key = Pubfunc.getNodeAttr(oEle, "keyId", "");
                SmsMakeUrlModel.Secret = Pubfunc.getNodeAttr(oEle, "keySecret", "");
                SmsMakeUrlModel.SmsSign = Pubfunc.getNodeAttr(oEle, "sign", "");
                SmsMakeUrlModel.SmsTmp = Pubfunc.getNodeAttr(oEle, "template", "");

                SmsMakeUrlModel.SmsPlatformListSelected = SmsMakeUrlModel.SmsPlatformList[6];
            }
            else if (nPlatformCode == 8)
            {
                SmsMakeUrlModel.Key = Pubfunc.getNodeAttr(oEle, "secretId", "");
                SmsMakeUrlModel.Secret = Pubfunc.getNodeAttr(oEle, "secretKey", "");
                SmsMakeUrlModel.SmsSign = Pubfunc.getNodeAttr(oEle, "sign", "");
                SmsMakeUrlModel.SmsTmp = Pubfunc.getNodeAttr(oEle, "template", "");
                SmsMakeUrlModel.SmsSdkAppId = Pubfunc.getNodeAttr(oEle, "smsSdkAppId", "");
                SmsMakeUrlModel.Region = Pubfunc.getNodeAttr(oEle, "region", "");

                SmsMakeUrlModel.SmsPlatformListSelected = SmsMakeUrlModel.SmsPlatformList[7];
            }
        }

        /// <summary>
        /// Runs Valid first, then clears m_oXml so a platform that writes no XML leaves
        /// PlatformInfo empty, then sets the URL and success text for the selected platform.
        /// PlatformInfo is replaced and the window closes with OK only after the switch completes.
        /// A validation failure, an unknown key or an exception leaves PlatformInfo as it was and
        /// keeps the dialog open.
        /// </summary>
        [RelayCommand]
        internal void Ok()
        {
            try
            {
                if (!Valid()) { return; }
                m_oXml.RemoveAll();
                switch ((SmsPlatform)int.Parse(SmsMakeUrlModel.SmsPlatformListSelected.key.ToString()))
                {
                    case SmsPlatform.smsCn:
                        if (m_bEncodeUrl)
                        {
                            // The pwd parameter is the MD5 of the trimmed password followed by the
                            // trimmed user. For example, user abc with password 123 hashes the
                            // text 123abc.
                            m_sUrl = "http://api.sms.cn/mt/?uid=" + SmsMakeUrlModel.User.Trim()
                                     + "&pwd=" + Pubfunc.MD5_Str(SmsMakeUrlModel.Pwd.Trim() + SmsMakeUrlModel.User.Trim()) +
                                     "&encode=utf8&mobile={mobile}&content={content}";
                            m_sSuccessFlag = "stat=100";
                        }
                        else
                        {
                            // Same URL without encode=utf8, used when Init was given encodeUrl
                            // false.
                            m_sUrl = "http://api.sms.cn/mt/?uid=" + SmsMakeUrlModel.User.Trim() + "&pwd=" + Pubfunc.MD5_Str(SmsMakeUrlModel.Pwd.Trim() + SmsMakeUrlModel.User.Trim()) +
                                                  "&mobile={mobile}&content={content}";
                            m_sSuccessFlag = "stat=100";
                        }
                        break;
                    case SmsPlatform.sanshiba:
                        // User and password go into the URL unhashed and untrimmed.
                        m_sUrl = "http://www.go028.cn:888/SDK/Service.asmx/sendMessage" + "?username=" + SmsMakeUrlModel.User +
                                   "&pwd=" + SmsMakeUrlModel.Pwd + "&phones={mobile}&contents={content}&scode=&setTime=";
                        m_sSuccessFlag = ">1<";
                        m_bEncodeUrl = false;
                        break;
                    case SmsPlatform.duanxinCm:
                        // Hashes the untrimmed password and upper-cases the digest text before
                        // embedding it.
                        string sMD5_pwd = Pubfunc.MD5_Str(SmsMakeUrlModel.Pwd).ToUpper();
                        m_sUrl = "http://api.duanxin.cm/?action=send&username=" + SmsMakeUrlModel.User +
                                 "&password=" + sMD5_pwd + "&phone={mobile}&content={content}";
                        m_sSuccessFlag = "100";
                        break;
                    case SmsPlatform.SMSService:
                        // Credentials are embedded as entered, with no hashing or trimming.
                        m_sUrl =  "http://202.102.112.25:8400/SMSService/sendsms?username=" + SmsMakeUrlModel.User + "&password=" + SmsMakeUrlModel.Pwd +
                                  "&receivenum={mobile}&content={content}";
                        m_sSuccessFlag = "\"retcode\":\"SUCCESS\"";
                        m_bEncodeUrl = false;
                        break;
                    case SmsPlatform.yunMAS:
                        // yunMAS and the three platforms after it put no credentials in the URL.
                        // They store them as attributes on a single root element, with a
                        // platformId from 5 to 8 that InitPlatformInfo reads back.
                        XmlElement oEle = m_oXml.CreateElement("root");
                        m_oXml.AppendChild(oEle);
                        m_sUrl = "http://112.35.1.155:1992/sms/norsubmit";
                        m_sSuccessFlag = "\"success\":true";
                        m_bEncodeUrl = false;
                        oEle.SetAttribute("platformId","5");
                        oEle.SetAttribute("companyName", SmsMakeUrlModel.Company);
                        oEle.SetAttribute("userName", SmsMakeUrlModel.User5);
                        oEle.SetAttribute("sign", SmsMakeUrlModel.Sign);
                        // The yunMAS password is stored as entered, and Valid does not require it.
                        oEle.SetAttribute("pwd", SmsMakeUrlModel.Pwd5);
                        oEle.SetAttribute("method", "POST");
                        break;
                    case SmsPlatform.syrariaSms:
                        oEle = m_oXml.CreateElement("root");
                        m_oXml.AppendChild(oEle);
                        string pwd;
                        // Without a reported edit, the value loaded from PlatformInfo is written
                        // back unchanged.
                        if (m_bPwdChanged)
                        {
                            pwd = Pubfunc.MD5_Str(SmsMakeUrlModel.Pwd).ToLower();
                        }
                        else
                        {
                            pwd = SmsMakeUrlModel.Pwd;
                        }
                        m_sUrl = "http://sms.syraria.com:8011/http/SendSms";
                        m_sSuccessFlag = ">1<";
                        m_bEncodeUrl = false;
                        oEle.SetAttribute("platformId", "6");
                        oEle.SetAttribute("Account", SmsMakeUrlModel.User);
                        oEle.SetAttribute("Password", pwd);
                        oEle.SetAttribute("method", "POST");
                        break;
                    case SmsPlatform.aliYunSms:
                        oEle = m_oXml.CreateElement("root");
                        m_oXml.AppendChild(oEle);
                        // Only the endpoint is kept as the URL; the request details live in the
                        // attributes.
                        m_sUrl = "https://dysmsapi.aliyuncs.com";
                        m_sSuccessFlag = "\"Code\": \"OK\"";
                        m_bEncodeUrl = false;
                        oEle.SetAttribute("platformId", "7");
                        oEle.SetAttribute("keyId", SmsMakeUrlModel.Key);
                        oEle.SetAttribute("keySecret", SmsMakeUrlModel.Secret);
                        oEle.SetAttribute("sign", SmsMakeUrlModel.SmsSign);
                        oEle.SetAttribute("template", SmsMakeUrlModel.SmsTmp);
                        break;
                    case SmsPlatform.tencentSms:
                        oEle = m_oXml.CreateElement("root");
                        m_oXml.AppendChild(oEle);
                        m_sUrl = "https://sms.tencentcloudapi.com";
                        m_sSuccessFlag = "\"Code\": \"OK\"";
                        m_bEncodeUrl = false;
                        // Tencent writes smsSdkAppId and region in addition to the four credential
                        // attributes the Aliyun branch writes.
                        oEle.SetAttribute("platformId", "8");
                        oEle.SetAttribute("secretId", SmsMakeUrlModel.Key);
                        oEle.SetAttribute("secretKey", SmsMakeUrlModel.Secret);
                        oEle.SetAttribute("sign", SmsMakeUrlModel.SmsSign);
                        oEle.SetAttribute("template", SmsMakeUrlModel.SmsTmp);
                        oEle.SetAttribute("smsSdkAppId", SmsMakeUrlModel.SmsSdkAppId);
                        oEle.SetAttribute("region", SmsMakeUrlModel.Region);
                        break;
                    default:
                        // Reached only for keys outside the eight handled values. Valid lets such
                        // keys pass, so this is where they stop, after m_oXml has already been
                        // cleared.
                        ShowErrorMessage("unknow sms plat form");
                        return;
                }
                // For the four URL-only platforms the document was cleared and never refilled, so
                // PlatformInfo becomes an empty string.
                m_sPlatformInfo = m_oXml.OuterXml;

                SendWinMessageOk();
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }

        /// <summary>
        /// Returns false after showing the first missing required field; yunMAS does not require a
        /// password, and the syrariaSms check looks at User.
        /// </summary>
        private bool Valid()
        {
            // Keys not listed in any case pass validation.
            switch ((SmsPlatform)int.Parse(SmsMakeUrlModel.SmsPlatformListSelected.key.ToString()))
            {
                case SmsPlatform.smsCn:
                case SmsPlatform.sanshiba:
                case SmsPlatform.duanxinCm:
                case SmsPlatform.SMSService:
                case SmsPlatform.syrariaSms:
                    if (SmsMakeUrlModel.User.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.LoadResString(41371));
                        return false;
                    }
                    break;
                case SmsPlatform.yunMAS:
                    if (SmsMakeUrlModel.Company.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.LoadResString(41383));
                        return false;
                    }
                    if (SmsMakeUrlModel.User5.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.LoadResString(41371));
                        return false;
                    }
                    if (SmsMakeUrlModel.Sign.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.LoadResString(41384));
                        return false;
                    }
                    break;
                case SmsPlatform.aliYunSms:
                case SmsPlatform.tencentSms:
                    // Error text for Key and Secret is built from the on-screen label with its
                    // trailing full-width colon removed. For example, Key Id： becomes Key Id, so
                    // the wording follows the labels SelectionChanged sets.
                    if (SmsMakeUrlModel.Key.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R41398", "请输入@"), SmsMakeUrlModel.LblKey.TrimEnd('：')));
                        return false;
                    }
                    if (SmsMakeUrlModel.Secret.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R41398", "请输入@"), SmsMakeUrlModel.LblSecret.TrimEnd('：')));
                        return false;
                    }
                    if (SmsMakeUrlModel.SmsSign.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.LoadResString("R63501", "请输入签名名称"));
                        return false;
                    }
                    if (SmsMakeUrlModel.SmsTmp.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.LoadResString("R41399", "请输入模板编码"));
                        return false;
                    }
                    // SmsSdkAppId and Region are required only for tencentSms. The key is parsed
                    // again here to tell it apart from aliYunSms.
                    if (int.Parse(SmsMakeUrlModel.SmsPlatformListSelected.key.ToString()) == (int)SmsPlatform.tencentSms && SmsMakeUrlModel.SmsSdkAppId.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R41398", "请输入@"), SmsMakeUrlModel.LblSmsSdkAppId.TrimEnd('：')));
                        return false;
                    }
                    if (int.Parse(SmsMakeUrlModel.SmsPlatformListSelected.key.ToString()) == (int)SmsPlatform.tencentSms && SmsMakeUrlModel.Region.Trim() == "")
                    {
                        ShowErrorMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R41398", "请输入@"), SmsMakeUrlModel.LblRegion.TrimEnd('：')));
                        return false;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Hides the three main panels, shows the one for the chosen platform and relabels the key
        /// fields, then reloads the fields from PlatformInfo. Panel7Visible is set only in the
        /// Aliyun/Tencent branch, so other platforms leave it as it was.
        /// </summary>
        public void SelectionChanged()
        {
            SmsMakeUrlModel.Panel0Visible = false;
            SmsMakeUrlModel.Panel5Visible = false;
            SmsMakeUrlModel.Panel6Visible = false;
            int iIndex = int.Parse(SmsMakeUrlModel.SmsPlatformListSelected.key.ToString());
            if (iIndex == (int)SmsPlatform.yunMAS)
            {
                SmsMakeUrlModel.Panel5Visible = true;
            }
            else if (iIndex == (int)SmsPlatform.aliYunSms || iIndex == (int)SmsPlatform.tencentSms)
            {
                SmsMakeUrlModel.Panel6Visible = true;
                if (iIndex == (int)SmsPlatform.aliYunSms)
                {
                    SmsMakeUrlModel.LblKey = "Key Id：";
                    SmsMakeUrlModel.LblSecret = "Key Secert：";
                    SmsMakeUrlModel.Panel7Visible = false;
                }
                else
                {
                    SmsMakeUrlModel.LblKey = "Secret Id：";
                    SmsMakeUrlModel.LblSecret = "Secret Key：";
                    SmsMakeUrlModel.Panel7Visible = true;
                }
            }
            else
            {
                SmsMakeUrlModel.Panel0Visible = true;
            }

            // With no saved settings, the current field values are kept.
            if (string.IsNullOrEmpty(m_sPlatformInfo)) { return; }
            // Unlike in Init, malformed PlatformInfo throws out of this method, since nothing here
            // catches it.
            m_oXml.LoadXml(m_sPlatformInfo);
            XmlElement oEle = (XmlElement)m_oXml.SelectSingleNode("root");
            int nPlatformCode = Pubfunc.getNodeAttr(oEle, "platformId", 0);
            // The saved platformId is compared with the selected key plus one, so a stored
            // platformId of 7 is reloaded only when the key is 6. On a mismatch, InitPlatformInfo
            // reads that platform's fields from a root with no other attributes, using the empty
            // fallbacks it passes.
            if (nPlatformCode == iIndex + 1)
            {
                InitPlatformInfo(m_sPlatformInfo);
            }
            else
            {
                InitPlatformInfo("<root platformId=\"" + (iIndex + 1) + "\"></root>");
            }
        }

        /// <summary>
        /// The flag is never cleared on this instance, so once any password edit is reported, the
        /// syraria password is hashed on every Ok.
        /// </summary>
        public void PwdChanged()
        {
            m_bPwdChanged = true;
        }

        /// <summary>
        /// Closes with Cancel and leaves Url, PlatformInfo and the other outputs as they were.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();

        }

        /// <summary>
        /// Asks the window to open frm_SmsTmp; none of the settings here change.
        /// </summary>
        [RelayCommand]
        private void Tmp()
        {
            //==调用自定义短信模板
            SendWinMessageOpenFrom(typeof(frm_SmsTmp));
        }
    }
}
