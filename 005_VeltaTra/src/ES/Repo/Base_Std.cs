/*
 * Holds standard value items, each a Val, Key and Fkey string, in an ESStdValSet that can be
 * written to and rebuilt from XML. ToXml_ writes one StdVal element per item under a StdVals root,
 * and FromXml_ reads such an element's children back.
 */
using CLDBCommon;
using System.Xml;

namespace ES.Repo
{
	public class CESType_StdValItem
	{
		public string Val;
		public string Key;
		public string Fkey;
	}
	
	public class ESStdValSet : BOList<CESType_StdValItem>
    {
		/// <summary>
		/// add
		/// </summary>
		/// <param name="v"></param>
		public void Add(string v, string k = "", string fk = "")
		{
			var item = new CESType_StdValItem()
			{
				Val = v,
				Key = k,
				Fkey = fk
			};
			// key and fk default to empty strings when omitted.
			Add(item);
		}

        #region xml

        /// <summary>
        /// to xml
        /// </summary>
        /// <param name="xml"></param>
        internal XmlElement ToXml_(XmlDocument xml)
        {
            var root = xml.CreateElement("StdVals");
            XmlElement node = null;
            foreach (var x in this)
            {
                node = xml.CreateElement("StdVal");
                root.AppendChild(node);
                node.SetAttribute("fkey", x.Fkey);
                node.SetAttribute("key", x.Key);
                node.SetAttribute("val", x.Val);
            }
            return root;
        }
        /// <summary>
        /// from xml
        /// </summary>
        /// <param name="node"></param>
        internal void FromXml_(XmlElement node)
        {
			// Clear runs first so loading replaces the list rather than appending. Every child
			// must be an element, because the foreach casts each node to XmlElement.
			Clear();
            foreach (XmlElement child in node.ChildNodes)
            {
                Add(Pubfunc.getNodeAttr(child, "val"), Pubfunc.getNodeAttr(child, "key"), Pubfunc.getNodeAttr(child, "fkey"));
            }
        }
        #endregion
    }
}
