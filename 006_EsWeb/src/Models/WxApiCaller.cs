/*
 * Calls the WeChat public-account HTTP API (api.weixin.qq.com) and builds XML replies to incoming
 * messages. Each API method first calls GetAccessToken, which fetches a token with the app id and
 * secret and caches it in m_sAccessToken with an expiry in m_dAccessTokenExpire. The method then
 * formats that cached token into its URL constant, sends a GET or a JSON POST through WebUtility,
 * and returns the raw response text, or an "error" string built from m_err when nothing comes
 * back. ProcMsg picks a reply from the message content and hands it to ReturnTextMsg or
 * ReturnMaterialMsg, which serialize WxMsg or WxNewsMsg objects to XML. CallByName runs any public
 * parameterless string method by its name.
 */
using CLDBCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Xml;

namespace EsWeb.Models
{
    public class WxApiCaller:ESBaseObj
    {
        /// <summary>
        /// Each API template takes the access token as {0}; the token template takes app id and
        /// secret instead, and the two user templates also take an openid as {1}.
        /// </summary>
        private const String cstUrlGetAccessToken = "https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}";
        private const String cstUrlGetMenu = "https://api.weixin.qq.com/cgi-bin/menu/get?access_token={0}";
        private const String cstUrlGetMenuInfo = "https://api.weixin.qq.com/cgi-bin/get_current_selfmenu_info?access_token={0}";
        private const String cstUrlCreateMenu = "https://api.weixin.qq.com/cgi-bin/menu/create?access_token={0}";
        private const String cstUrlGetUsers = "https://api.weixin.qq.com/cgi-bin/user/get?access_token={0}&next_openid={1}";
        private const String cstUrlGetUserInfo = "https://api.weixin.qq.com/cgi-bin/user/info?access_token={0}&openid={1}&lang=zh_CN";
        private const String cstUrlGetMaterialCount = "https://api.weixin.qq.com/cgi-bin/material/get_materialcount?access_token={0}";
        private const String cstUrlGetMaterialList = "https://api.weixin.qq.com/cgi-bin/material/batchget_material?access_token={0}";

        private const String cstEncodingAESKey = "YOUR_ENCODING_AES_KEY";
        private const String cstAppId = "YOUR_APP_ID";
        private const String cstAppSecret = "YOUR_APP_SECRET";
        private const string cstMpId = "YOUR_MP_ID";

        public override CLDBCommon.DBMSTypes DBMSType2 { get ; set ; }

        /// <summary>
        /// Cached token, empty until the first successful fetch; every API method reads this field
        /// directly after calling GetAccessToken.
        /// </summary>
        private string m_sAccessToken = "";
		/// <summary>
		/// Local time after which the cached token is fetched again; it starts at construction
		/// time, so it has already passed on first use.
		/// </summary>
		private DateTime m_dAccessTokenExpire = DateTime.Now;

		/// <summary>
		/// Takes the credentials from the class constants; Token is left null here.
		/// </summary>
		public WxApiCaller()
        {
            AppId = cstAppId;
            AppSecret = cstAppSecret;
            EncodingAESKey = cstEncodingAESKey;
        }

        /// <summary>
        /// Sets all four credential properties; the cached token starts empty, so the first API
        /// call fetches one with these values.
        /// </summary>
        public WxApiCaller(String appId, String appSecret, String token, string encodingAESKey)
        {
            AppId = appId;
            AppSecret = appSecret;
            Token = token;
            EncodingAESKey = encodingAESKey;
        }

        public String Token { get; set; }
        public String EncodingAESKey { get; set; }
        public String AppId { get; set; }
        public String AppSecret { get; set; }

        /// <summary>
        /// Returns a status string, not the token, while a cached token is still valid, and the raw
        /// JSON response after a fetch; callers rely on the side effect on m_sAccessToken rather
        /// than on the return value.
        /// </summary>
        public string GetAccessToken()
        {
			// The cached token is reused only while it is both non-empty and unexpired; otherwise
			// a new one is requested.
			if (m_sAccessToken != "" && m_dAccessTokenExpire > DateTime.Now)
			{
				return "m_sAccessToken exists, ="+m_sAccessToken+", m_dAccessTokenExpire=" +m_dAccessTokenExpire.ToShortTimeString();
			}
			var url = string.Format(cstUrlGetAccessToken, AppId, AppSecret);
			// m_err, inherited from the base class, is passed by ref; its ErrDescription is what
			// gets reported when the call returns nothing.
			var data = WebUtility.GetData(ref m_err, url);
			if (string.IsNullOrEmpty(data))
			{
                StateManager.log.log("Get AccessToken Error : " + data + "\r\nm_err.ErrDescription : " + m_err.ErrDescription);
                return "error："+m_err.ErrDescription;
			}
			// The response is expected to carry access_token and expires_in; if either is missing
			// or unreadable, the catch below only logs it and the data is still returned.
			JObject o = JObject.Parse(data);
			try
			{
				m_sAccessToken = o["access_token"].ToString();
				int expires_in = (int)o["expires_in"];
				// For example, an expires_in of 7200 received at 10:00 sets the expiry to 12:00,
				// so calls made before then reuse the token.
				m_dAccessTokenExpire = DateTime.Now.AddSeconds(expires_in);//重新设置时间
			}
			catch (Exception ex)
			{
				StateManager.log.log("Get AccessToken Error : " + ex.Message + "\r\nResult:" + data);
			}

			return data;
        }

        public string GetMaterialCount()
		{
			GetAccessToken();
			// GetAccessToken reports no failure through its return value, so the cached field is
			// checked instead; the same check repeats in each API method below.
			if (string.IsNullOrEmpty(m_sAccessToken))
			{
                return "error: 没有 Access Token。";
			}
			var url = string.Format(cstUrlGetMaterialCount, m_sAccessToken);

			var data = WebUtility.GetData(ref m_err, url);
			if (string.IsNullOrEmpty(data))
			{
				return "error："+ m_err.ErrDescription;
			}
			return data;
		}

		public string GetMaterialList()
		{
			GetAccessToken();
			if (string.IsNullOrEmpty(m_sAccessToken))
			{
				return "error: 没有 Access Token。";
			}
			var url = string.Format(cstUrlGetMaterialList, m_sAccessToken);
            // Requests the first 20 items of type news, starting at offset 0; later items would
            // need another request with a larger offset.
            var dat = JsonConvert.SerializeObject(new { type = "news", offset = 0, count = 20 });
			var data = WebUtility.PostJsonData(ref m_err, url, dat);
			if (string.IsNullOrEmpty(data))
			{
				return "error：" + m_err.ErrDescription;
			}
			return data;
		}

		public string GetMenu()
		{
            GetAccessToken();
            if (string.IsNullOrEmpty(m_sAccessToken))
            {
                return "error: 没有 Access Token。";
            }
            var url = string.Format(cstUrlGetMenu, m_sAccessToken);

            var data = WebUtility.GetData(ref m_err, url);
            if (string.IsNullOrEmpty(data))
            {
                return "error："+m_err.ErrDescription;
            }

            return data;
        }

        /// <summary>
        /// Builds a fixed menu of three top-level buttons: a click button, a parent holding two
        /// sub-buttons (one view, one click), and a view button. It then posts the menu through
        /// CreateMenu.
        /// </summary>
        public string CreateMenuTest()
        {
            string strMenu = "";
            JArray btns = new JArray();
            btns.Add(new JObject(
                new JProperty("type", "click"),
                new JProperty("name", "菜单一"),
                new JProperty("key", "V1001_MENU1"),
                new JProperty("url", "http://wx.dormero.example/TestWxApi/ClickedMenu")
             ));
            JArray subBtns = new JArray();
            subBtns.Add(new JObject(
                new JProperty("type", "view"),
                new JProperty("name", "搜索"),
                new JProperty("url", "http://wx.dormero.example/WxApp/DoQry?wx=YOUR_MP_ID&id=1")
            ));
            subBtns.Add(new JObject(
                new JProperty("type", "click"),
                new JProperty("name", "子菜单一"),
                new JProperty("key", "V1001_MENU2")
            ));
            btns.Add(new JObject(
                new JProperty("name", "菜单二"),
                new JProperty("sub_button", subBtns)
            ));
            btns.Add(new JObject(
                new JProperty("type", "view"),
                new JProperty("name", "帮助"),
                new JProperty("url", "http://www.dormero.example")
             ));
            strMenu = new JObject(
                new JProperty("button", btns)
            ).ToString();

            return CreateMenu(strMenu);
        }

        public string CreateMenu(string menuData)
        {
            GetAccessToken();
            if (string.IsNullOrEmpty(m_sAccessToken))
            {
                return "error: 没有 Access Token。";
            }
            // Logs the menu JSON before it is posted.
            StateManager.log.log(menuData);
            var url = string.Format(cstUrlCreateMenu, m_sAccessToken);

            var data = WebUtility.PostJsonData(ref m_err, url, menuData);
            if (string.IsNullOrEmpty(data))
            {
                return "error："                    + m_err.ErrDescription+"\n"+menuData;
            }

            // The posted menu JSON is appended after a newline on both success and failure, so the
            // caller sees what was sent.
            return data+"\n"+menuData;
        }

        public string GetMenuInfoTest()
        {
            return GetMenuInfo();
        }

        public string GetMenuInfo()
        {
            GetAccessToken();
            if (string.IsNullOrEmpty(m_sAccessToken))
            {
                return "error: 没有 Access Token。";
            }
            var url = string.Format(cstUrlGetMenuInfo, m_sAccessToken);

            var data = WebUtility.GetData(ref m_err, url);
            if (string.IsNullOrEmpty(data))
            {
                return "error："
                    + m_err.ErrDescription;
            }

            return data;
        }

        public string GetUsers()
        {
            GetAccessToken();
            if (string.IsNullOrEmpty(m_sAccessToken))
            {
                return "error: 没有 Access Token。";
            }
            // next_openid is left empty and only one request is made, so any part of the list
            // beyond this first response is not fetched here.
            var url = string.Format(cstUrlGetUsers, m_sAccessToken,"");

            var data = WebUtility.GetData(ref m_err, url);
            if (string.IsNullOrEmpty(data))
            {
                return "error："
                    + m_err.ErrDescription;
            }

            return data;
        }

        public string GetUserInfo(string openId)
        {
            GetAccessToken();
            if (string.IsNullOrEmpty(m_sAccessToken))
            {
                return "error: 没有 Access Token。";
            }
            var url = string.Format(cstUrlGetUserInfo, m_sAccessToken, openId);

            var data = WebUtility.GetData(ref m_err, url);
            if (string.IsNullOrEmpty(data))
            {
                return "error："
                    + m_err.ErrDescription;
            }

            return data;
        }

        /// <summary>
        /// Builds the XML reply to an incoming text message. The reply goes back to the sender
        /// (FromUserName) from the account that received the message (ToUserName). Content "1"
        /// echoes the text with a greeting, and "2" returns the two-article news message. Any other
        /// content, including null, gets the help text listing both options.
        /// </summary>
        public string ProcMsg(WxMsg wxMsg)
        {
            string toUser = wxMsg.FromUserName;
            string data = "";
            switch(wxMsg.Content)
            {
                case "1":
                    data = ReturnTextMsg("回复："+wxMsg.Content + "\n  你好", toUser, wxMsg.ToUserName);
                    break;
                case "2":
                    // This reply's sender is the message's recipient, wxMsg.ToUserName.
                    data = ReturnMaterialMsg(toUser, wxMsg.ToUserName);
                    break;
                default:
					data = ReturnTextMsg("输入如下内容：\n1: 返回文字消息\n2: 返回图文消息\n", toUser, wxMsg.ToUserName);
					break;
            }

            return data;
        }

        /// <summary>
        /// Public entry for a news reply when there is no incoming message to answer; the cstMpId
        /// constant is used as the sender.
        /// </summary>
        public string ReturnMaterialMsg(string toUser)
        {
            return ReturnMaterialMsg(toUser, cstMpId);
        }

        /// <summary>
        /// Builds a news message holding two fixed articles and returns its XML.
        /// </summary>
        private string ReturnMaterialMsg(string toUser, string fmUser)
        {
			WxNewsMsg newsMsg = new WxNewsMsg();
			newsMsg.ToUserName = toUser;
			newsMsg.FromUserName = fmUser;
			// Set by hand to match the two Articles added below; adding or removing an article
			// means changing this count as well.
			newsMsg.ArticleCount = 2;

			WxNewsMsg.MsgItem msgItem = new WxNewsMsg.MsgItem();
			msgItem.Title = "刷一刷，看看能拿多少年终奖";
			msgItem.Description = "刷一下身份证，全年的工资奖金，全出来了啊！额，交税光荣......\n我们财务的电脑，怎么变得和12306的取票机一样高大上？\n因为，你们财务用的系统是勤哲Excel服务器做的嘛......";

            msgItem.PicUrl = "http://mmbiz.qpic.cn/mmbiz_jpg/wrXX7lBcd4nEfaialbWFN7fPdliaL3plnRwrD8LibzAXCTwtYkJzavEK5d4aOArtOSZEpPHeyHzwmNe54PuPx1udA/0?wx_fmt=jpeg";
            msgItem.Url = "http://mp.weixin.qq.com/s?__biz=MzA3NTY1ODIzMg==&mid=300361831&idx=1&sn=2d8f812770c917a420e49c09c1148e97&chksm=0b7eaef03c0927e617a1a7ceecc6c583e071d5575ba199c2c2d9b12267d64043203d71a67193#rd";
			newsMsg.Articles.Add(msgItem);

			msgItem = new WxNewsMsg.MsgItem();
			msgItem.Title = "勤哲Excel服务器在电厂管理中的应用";
			msgItem.Description = "勤哲Excel服务器在电厂管理中的应用 企业简介：某水电站处在珠江流域的南盘江上，位于广西、贵州、云";
			msgItem.PicUrl = "http://mmbiz.qpic.cn/mmbiz/wrXX7lBcd4nFF3aCGLQYTsCQpCZYNEEFJ9J2cdALWp3k7ialDJIf8pKdxWc3AV7Zuf01Peic67HfbYfk9UuVg4fA/0";
			msgItem.Url = "http://mp.weixin.qq.com/s?__biz=MzA3NTY1ODIzMg==&mid=200361816&idx=1&sn=cf7798dd1c9f6705a807e4470b14c8b5#rd";
			newsMsg.Articles.Add(msgItem);

			return newsMsg.ToXml();
        }

        /// <summary>
        /// Wraps text in a WxMsg sent from fmUser to toUser, logs its XML and returns the same XML;
        /// ToXml runs twice, once for the log and once for the result.
        /// </summary>
        public string ReturnTextMsg(string text, string toUser, string fmUser)
		{
			WxMsg msg = new WxMsg();
			msg.ToUserName = toUser;
			msg.FromUserName = fmUser;
            msg.Content = text;

            Log.Instance().log(msg.ToXml());
            return msg.ToXml();
        }

        /// <summary>
        /// Appends value to node as a CDATA section created by doc, so the text is not escaped as
        /// markup; node must belong to doc.
        /// </summary>
        private void NewSubCDataNode(XmlNode node, XmlDocument doc, string value)
        {
            XmlCDataSection cdata = doc.CreateCDataSection(value);
            node.AppendChild(cdata);
        }

        /// <summary>
        /// Runs a public method of this object by name with no arguments and returns its string
        /// result. An unknown name makes GetMethod return null, and the call then throws. A method
        /// that needs parameters, or one that does not return a string, also throws.
        /// </summary>
        public string CallByName(string methodName)
        {
            var info = this.GetType().GetMethod(methodName);
            var result = (string)info.Invoke(this, null);
            return result;
        }
    }
}
