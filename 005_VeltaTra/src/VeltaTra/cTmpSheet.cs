/*
 * Describes template worksheets and converts a list of them to and from a compact XML string. Each
 * sheet has short attribute names under a "bk" root. The list also works out a protection summary
 * from the sheets' IfProtect flags. ToXml and FromXml share one XmlDocument field, so one list
 * should not run both at the same time.
 */
using System.Xml;

using CLDBCommon;

namespace VeltaTra
{
    /// <summary>
    /// 模板工作表
    /// </summary>
    public class cTmpSheet
    {
        public int Id;
        public string No = "";
        public string Name = "";
        public int R1;
        public int C1;
        public int Rn;
        public int Cn;
        public bool IfProtect = false;
        public string Flds = "";
        public string Tabs = "";
    }

    /// <summary>
    /// List of sheets keyed by Name and Id through the three-argument Add inherited from BOList.
    /// </summary>
    public class cTmpSheets:BOList<cTmpSheet>
    {

        /// <summary>
        /// Uses the sheet's Name as the key and its Id as the numeric id.
        /// </summary>
        public void Add(cTmpSheet item)
        {
            this.Add(item.Name, item, item.Id);
        }

        /// <summary>
        /// Counts protected sheets. For example, 3 of 3 gives protectAll, 0 of 3 gives noProtect,
        /// and 1 of 3 gives protectPartial.
        /// </summary>
        public CESEnum_ProtectType ProtectType
        {
            get
            {
                int iProtectedCount = 0;
                int numAll = this.Count;
                // An empty list counts as not protected, so it never reports protectAll.
                if (numAll == 0)
                {
                    return CESEnum_ProtectType.noProtect;
                }
                foreach (cTmpSheet x in this)
                {
                    if (x.IfProtect)
                    {
                        iProtectedCount = iProtectedCount + 1;
                    }
                }
                if (iProtectedCount == numAll)
                {
                    return CESEnum_ProtectType.protectAll;
                }
                if (iProtectedCount == 0)
                {
                    return CESEnum_ProtectType.noProtect;
                }
                return CESEnum_ProtectType.protectPartial;
                
            }

        }

        #region Xml

        /// <summary>
        /// Shared document: FromXml replaces its content with LoadXml, and ToXml only uses it to
        /// create elements.
        /// </summary>
        private XmlDocument m_oXml = new XmlDocument();
        /// <summary>
        /// 导出工作表到XML字符串
        /// </summary>
        /// <param name="exportTabs"></param>
        /// <returns></returns>
        public string ToXml(bool exportTabs=true)
        {
            // The root is created but never appended to the document, so only its OuterXml is
            // returned.
            XmlElement oRoot = m_oXml.CreateElement("bk");
            XmlElement oNode;
            cTmpSheet oSheet;
            for(int i=0;i<this.Count;i++)
            {
                oSheet = this.Item(i);
                oNode = m_oXml.CreateElement("sh");
                oNode.SetAttribute("i", oSheet.Id.ToString());
                oNode.SetAttribute("no",oSheet.No);
                oNode.SetAttribute("n", oSheet.Name);
                oNode.SetAttribute("r1", oSheet.R1.ToString());
                oNode.SetAttribute("c1", oSheet.C1.ToString());
                oNode.SetAttribute("rn", oSheet.Rn.ToString());
                oNode.SetAttribute("cn", oSheet.Cn.ToString());
                oNode.SetAttribute("p", oSheet.IfProtect?"1":"0");
                // With exportTabs false, both tabs and flds are written as empty strings, so a
                // later FromXml loses them.
                oNode.SetAttribute("tabs", exportTabs?oSheet.Tabs:"");
                oNode.SetAttribute("flds", exportTabs ? oSheet.Flds : "");
                oRoot.AppendChild(oNode);
            }

            return oRoot.OuterXml;
        }
        /// <summary>
        /// 从表单到工作表
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public bool FromXml(string s)
        {
            try
            {
                // The list is cleared first, so a failed parse leaves it empty or holding only the
                // sheets read before the failure.
                this.Clear();
                m_oXml.LoadXml(s);
                XmlElement oRoot = m_oXml.DocumentElement;
                cTmpSheet oSheet = null;
                // Each child is cast to XmlElement; a non-element child throws, and the catch
                // below turns that into false.
                foreach (XmlElement n in oRoot.ChildNodes)
                {
                    oSheet = new cTmpSheet();
                    oSheet.Id = Pubfunc.getNodeAttr(n, "i", 0);
                    oSheet.No = Pubfunc.getNodeAttr(n, "no", "");
                    oSheet.Name = Pubfunc.getNodeAttr(n, "n", "");
                    oSheet.R1 = Pubfunc.getNodeAttr(n, "r1", 0);
                    oSheet.C1 = Pubfunc.getNodeAttr(n, "c1", 0);
                    oSheet.Rn = Pubfunc.getNodeAttr(n, "rn", 0);
                    oSheet.Cn = Pubfunc.getNodeAttr(n, "cn", 0);
                    // Only "1" marks a sheet protected, which matches the "1" and "0" written by
                    // ToXml.
                    oSheet.IfProtect = (Pubfunc.getNodeAttr(n, "p", 0) == 1);
                    oSheet.Tabs = Pubfunc.getNodeAttr(n, "tabs", "");
                    oSheet.Flds = Pubfunc.getNodeAttr(n, "flds", "");
                    this.Add(oSheet);
                }

                return true;
            }
            catch
            {
                // Any exception, including malformed XML, is reported only as false.
                return false;
            }
        }
        #endregion
    }
}
