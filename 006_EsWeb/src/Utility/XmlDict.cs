/*
 * Reads XML into dictionaries of attribute name to value. ToListNode parses the text, selects
 * nodes by XPath, and builds one XmlDict per node from that node's attributes. Blank input yields
 * an empty list, and malformed XML makes LoadXml throw.
 */
using System.Collections.Generic;
using System.Xml;

namespace EsWeb.Utility
{
    public class XmlDict : Dictionary<string, string>
    {
        /// <summary>
        /// Copies every attribute with Add, so each node must have an attribute collection.
        /// </summary>
        void LoadNode(XmlNode node)
        {
            foreach (XmlAttribute item in node.Attributes)
            {
                this.Add(item.Name, item.Value);
            }
        }

         public static List<XmlDict> ToListNode(string xml, string xpath)
        {
            XmlDocument doc = new XmlDocument();
            List<XmlDict> arrList = new List<XmlDict>();
            if (string.IsNullOrWhiteSpace(xml))
                return arrList;

            doc.LoadXml(xml);
            var nodes = doc.SelectNodes(xpath);
            foreach (XmlNode node in nodes)
            {
                XmlDict dict = new XmlDict();
                dict.LoadNode(node);
                arrList.Add(dict);
            }
            return arrList;
        }
    }
}
