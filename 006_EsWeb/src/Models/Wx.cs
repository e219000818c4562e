/*
 * Builds the JSON body of a two-level menu from a flat list of items, and writes or reads the XML
 * envelopes of text and news messages. WxMenu keeps every WxMenuItem in one list. Items with an
 * empty SuperName become top-level buttons, and the rest go under the top-level item whose Name
 * equals their SuperName, with each level sorted by Ord. WxMsg.FromXml turns incoming XML into
 * fields, while WxMsg.ToXml and WxNewsMsg.ToXml write fields back out, wrapping text values in
 * CDATA through WxMsgHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace EsWeb.Models
{
    /// <summary>
    /// Wx 的菜单项
    /// </summary>
    public class WxMenuItem
    {
        public string Name { get; set; }

        /// <summary>
        /// 菜单类型，click/view
        /// </summary>
        public CESEnum_WxMenuType TypeId { get; set; }
        /// <summary>
        /// Only the constructor sets this, from menuType, and assigning TypeId later does not
        /// change it. This string is what ToJson writes as "type".
        /// </summary>
        private string m_sType = "";

        public string Type
        {
            get { return m_sType; }
        }
        /// <summary>
        /// 菜单的响应动作类型对应的Key，click时使用
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// 菜单的响应动作类型对应的Url，view时使用
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 所隶属于的父菜单的名称
        /// </summary>
        public string SuperName { get; set; }
        /// <summary>
        /// 顺序号
        /// </summary>
        public int Ord { get; set; }

        /// <summary>
        /// urlRelative is stored as given and is joined to WxMenu.AppRoot only when serialised. Key
        /// is written only for click items, and the URL only for view items.
        /// </summary>
        public WxMenuItem(string name, string key, int ord = 0,
            CESEnum_WxMenuType menuType = CESEnum_WxMenuType.view, string urlRelative = "", string superName="")
        {
            Name = name;
            TypeId = menuType;
            m_sType = _TypeDesc(menuType);
            Key = key;
            Url = urlRelative;
            Ord = ord;
            SuperName = superName;
        }

        /// <summary>
        /// Any enum value other than click or view maps to an empty string.
        /// </summary>
        private string _TypeDesc(CESEnum_WxMenuType type)
        {
            string s = "";
            switch(type)
            {
                case CESEnum_WxMenuType.click:
                    s = "click";
                    break;
                case CESEnum_WxMenuType.view:
                    s = "view";
                    break;
                default:
                    s = "";
                    break;
            }
            return s;
        }
    }

    /// <summary>
    /// 微信菜单
    /// </summary>
    public class WxMenu
    {
        /// <summary>
        /// Holds top-level and child items together; the hierarchy exists only through SuperName
        /// and is rebuilt on each ToJson call.
        /// </summary>
        private List<WxMenuItem> m_oList = new List<WxMenuItem>();

        public int AgentId { get; set; }
        public string AppRoot { get; set; }
        public int appId { get; set; }

        public WxMenu(int agentId, string appRoot, int appId)
        {
            AgentId = agentId;
            AppRoot = appRoot;
            this.appId = appId;
            // Runs last so the three default buttons see AgentId and appId already set; items
            // added later with AddItem join them.
            _InitDefaultMenu();
        }

        private void _InitDefaultMenu()
        {
            string param = AgentId + "?appId=" + appId;
            AddItem(new WxMenuItem("待办", "DK1", 1, CESEnum_WxMenuType.view, "wxlink/todo/"+param));
            AddItem(new WxMenuItem("已处理", "DK3", 2, CESEnum_WxMenuType.view, "wxlink/done/"+ param));
            AddItem(new WxMenuItem("工作台", "DK2", 3, CESEnum_WxMenuType.view, "wxlink/main/"+ param));
        }

        public void AddItem(WxMenuItem item)
        {
            m_oList.Add(item);
        }


        /// <summary>
        /// Writes "key":"value", or "key":value when withQuotes is false. withComma is false for an
        /// object's last field so that the closing brace follows directly.
        /// </summary>
        private void _AddKeyValuePair(System.Text.StringBuilder sb, string key, string value, bool withQuotes=true, bool withComma=true)
        {
            sb.Append("\"" + key + "\"");
            sb.Append(":");
            if(withQuotes)
            {
                sb.Append("\"" + value + "\"");
            }
            else
            {
                sb.Append(value);
            }
            if(withComma)
            {
                sb.Append(",");
            }
        }

        private void _AddKey(System.Text.StringBuilder sb, string key)
        {
            sb.Append("\"" + key + "\"");
        }

        /// <summary>
        /// Writes type and name, then key for a click item or AppRoot plus Url for a view item.
        /// </summary>
        private void _ItemToJson(System.Text.StringBuilder sb, WxMenuItem x)
        {
            sb.Append("{");
            _AddKeyValuePair(sb, "type", x.Type, true, true);
            _AddKeyValuePair(sb, "name", x.Name, true, true);
            switch (x.TypeId)
            {
                case CESEnum_WxMenuType.click:
                    _AddKeyValuePair(sb, "key", x.Key, true, false);
                    break;
                case CESEnum_WxMenuType.view:
                    _AddKeyValuePair(sb, "url", AppRoot + x.Url, true, false);
                    break;
            }
            sb.Append("}");
        }

        /// <summary>
        /// Example: top-level A (Ord 1, view, Url "a"), plus B (Ord 2) with child C (SuperName "B",
        /// click, Key "K"), give
        /// {"button":[{"type":"view","name":"A","url":"&lt;AppRoot&gt;a"},{"name":"B","sub_button":[{"type":"click","name":"C","key":"K"}]}]}.
        /// A parent with children writes only its name, never its own type, key or url.
        /// </summary>
        public string ToJson()
        {
            // Items whose SuperName names no top-level item are never written. Ties in Ord keep
            // insertion order because orderby is a stable sort.
            var first = from x in m_oList
                        where string.IsNullOrEmpty(x.SuperName)
                        orderby x.Ord
                        select x;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            IEnumerable<WxMenuItem> second = null;
            sb.Append("{");
            _AddKey(sb, "button");
            sb.Append(":[");

            // Each flag stays true until the first element at its level is written, so a comma
            // precedes every element except the first.
            bool bFirstLevel = true;
            bool bSecondLevel = true;
            foreach (var item in first)
            {
                if (!bFirstLevel)
                {
                    sb.Append(",");
                }
                // Children are matched by exact, case-sensitive name, so two top-level items with
                // the same Name would both receive the same children.
                second = from x in m_oList
                         where x.SuperName == item.Name
                         orderby x.Ord
                         select x;
                if (second == null || second.Count() == 0)
                {
                    _ItemToJson(sb, item);
                }
                else
                {
                    sb.Append("{");
                    _AddKeyValuePair(sb, "name", item.Name, true, true);
                    _AddKey(sb, "sub_button");
                    sb.Append(":[");
                    // Reset for every parent so the first child of each sub_button array gets no
                    // leading comma.
                    bSecondLevel = true;
                    foreach (var item2 in second)
                    {
                        if (!bSecondLevel)
                        {
                            sb.Append(",");
                        }
                        _ItemToJson(sb, item2);
                        if (bSecondLevel) { bSecondLevel = false; }
                    }
                    sb.Append("]");
                    sb.Append("}");
                }
                if (bFirstLevel) { bFirstLevel = false; }
            }
            sb.Append("]");
            sb.Append("}");

            return sb.ToString();
        }
        public int Count()
        {
            return m_oList.Count();
        }

        public WxMenuItem Item(int index)
        {
            // The index follows insertion order, not Ord order; an index outside 0..Count()-1
            // throws ArgumentOutOfRangeException.
            return m_oList[index];
        }
    }

    /// <summary>
    /// 微信消息处理的辅助类
    /// </summary>
    public class WxMsgHelper
    {
        /// <summary>
        /// CDATA lets values containing &lt; or &amp; be stored without entity escaping. The
        /// section is appended after any existing children of node.
        /// </summary>
        public static void NewSubCDataNode(XmlNode node, XmlDocument doc, string value)
        {
            XmlCDataSection cdata;
            cdata = doc.CreateCDataSection(value);
            node.AppendChild(cdata);
        }
    }

    /// <summary>
    /// 接收到的微信消息
    /// </summary>
    public class WxMsg
    {
        //固定参数
        public string ToUserName = "";
        public string FromUserName = "";
        /// <summary>
        /// Captured once at construction in the current culture's default date format, not as Unix
        /// seconds.
        /// </summary>
        public string CreateTime = DateTime.Now.ToString();
        public string MsgType = "text";
        public string Content = "";  //长度最多为2048

        /// <summary>
        /// root is created by doc but never attached to it, so OuterXml yields just
        /// &lt;xml&gt;...&lt;/xml&gt; with no XML declaration. Elements appear in the fixed order
        /// ToUserName, FromUserName, CreateTime, MsgType, Content.
        /// </summary>
        public string ToXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("xml");
            XmlNode node;
            //创建ToUserName
            node = doc.CreateNode(XmlNodeType.Element, "ToUserName", "");
            root.AppendChild(node);
            WxMsgHelper.NewSubCDataNode(node, doc, ToUserName);
            //创建fromUserName
            node = doc.CreateNode(XmlNodeType.Element, "FromUserName", "");
            root.AppendChild(node);
            WxMsgHelper.NewSubCDataNode(node, doc, FromUserName);
            //创建CreateTime
            node = doc.CreateNode(XmlNodeType.Element, "CreateTime", "");
            // CreateTime is written as plain text, unlike the CDATA fields around it.
            node.InnerText = CreateTime;
            root.AppendChild(node);
            //创建MsgType
            node = doc.CreateNode(XmlNodeType.Element, "MsgType", "");
            root.AppendChild(node);
            WxMsgHelper.NewSubCDataNode(node, doc, MsgType);
            //创建Content
            node = doc.CreateNode(XmlNodeType.Element, "Content", "");
            root.AppendChild(node);
            WxMsgHelper.NewSubCDataNode(node, doc, Content);

            return root.OuterXml;
        }

        /// <summary>
        /// Returns null when the text fails to parse or has no MsgType child under the root. Values
        /// come from each element's first child, so CDATA and plain text both work. An empty
        /// element has no first child, though; any exception after the object is created is logged,
        /// and the message built so far is returned. CreateTime is not read, so it keeps the time
        /// of parsing.
        /// </summary>
        public static WxMsg FromXml(string xml)
        {
            WxMsg wxmsg = null;
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
                XmlNode root = doc.DocumentElement; ;

                // The XPath "MsgType" is relative to root, so only a direct child of the root
                // element matches.
                XmlNode node = root.SelectSingleNode("MsgType");
                if (node == null)
                {
                    return wxmsg;
                }
                wxmsg = new WxMsg();
                wxmsg.MsgType = node.FirstChild.Value;
                node = root.SelectSingleNode("ToUserName");
                if (node != null)
                {
                    wxmsg.ToUserName = node.FirstChild.Value;
                }
                node = root.SelectSingleNode("FromUserName");
                if (node != null)
                {
                    wxmsg.FromUserName = node.FirstChild.Value;
                }
                node = root.SelectSingleNode("Content");
                if (node != null)
                {
                    wxmsg.Content = node.FirstChild.Value;
                }
            }
            catch (Exception ex)
            {
                Log.Instance().log("error: " + ex.ToString());
            }

            return wxmsg;

        }



    }

    /// <summary>
    /// 将要发送的微信图文消息
    /// </summary>
    public class WxNewsMsg
    {
        /// <summary>
        /// 单条图文消息
        /// </summary>
        public class MsgItem
        {
            public string Title = "";
            public string Description = "";
            public string PicUrl = "";
            public string Url = "";
        }
        public string ToUserName = "";
        public string FromUserName = "";
        public string CreateTime = DateTime.Now.ToString();
        public string MsgType = "news";
        /// <summary>
        /// Written to ArticleCount as given rather than derived from Articles.Count, so callers
        /// keep the two in step.
        /// </summary>
        public int ArticleCount = 1;  //图文消息个数，限制为8条以内
        public List<MsgItem> Articles = new List<MsgItem>();

        public string ToXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("xml");
            XmlNode node;
            //创建ToUserName
            node = doc.CreateNode(XmlNodeType.Element, "ToUserName", "");
            root.AppendChild(node);
            WxMsgHelper.NewSubCDataNode(node, doc, ToUserName);
            //创建fromUserName
            node = doc.CreateNode(XmlNodeType.Element, "FromUserName", "");
            root.AppendChild(node);
            WxMsgHelper.NewSubCDataNode(node, doc, FromUserName);
            //创建CreateTime
            node = doc.CreateNode(XmlNodeType.Element, "CreateTime", "");
            node.InnerText = CreateTime;
            root.AppendChild(node);
            //创建MsgType
            node = doc.CreateNode(XmlNodeType.Element, "MsgType", "");
            root.AppendChild(node);
            WxMsgHelper.NewSubCDataNode(node, doc, MsgType);
            //创建ArticleCount
            node = doc.CreateNode(XmlNodeType.Element, "ArticleCount", "");
            node.InnerText = ArticleCount.ToString();
            root.AppendChild(node);
            //创建Articles
            //一个root节点：Articles，通过item来指定每个图文消息

            node = doc.CreateNode(XmlNodeType.Element, "Articles", "");
            root.AppendChild(node);
            // par steps into each new item element and climbs back to Articles after its four
            // children. Two articles give
            // <Articles><item>Title,Description,PicUrl,Url</item><item>...</item></Articles>.
            XmlNode par = node;
            foreach (var art in Articles)
            {
                node = doc.CreateNode(XmlNodeType.Element, "item", "");
                par.AppendChild(node);
                par = node;

                node = doc.CreateNode(XmlNodeType.Element, "Title", "");
                par.AppendChild(node);
                WxMsgHelper.NewSubCDataNode(node, doc, art.Title);

                node = doc.CreateNode(XmlNodeType.Element, "Description", "");
                par.AppendChild(node);
                WxMsgHelper.NewSubCDataNode(node, doc, art.Description);

                node = doc.CreateNode(XmlNodeType.Element, "PicUrl", "");
                par.AppendChild(node);
                WxMsgHelper.NewSubCDataNode(node, doc, art.PicUrl);

                node = doc.CreateNode(XmlNodeType.Element, "Url", "");
                par.AppendChild(node);
                WxMsgHelper.NewSubCDataNode(node, doc, art.Url);

                // Without this step the next item would nest inside the previous one.
                par = par.ParentNode;
            }

            return root.OuterXml;
        }
    }
}
