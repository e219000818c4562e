/*
 * Keeps one user's layout settings (tree width, main block heights per rt, and column widths per
 * rt table and per query) as an XML tree stored in the GridLayout column of ES_UserOption, keyed
 * by UserId. GetInfo loads that XML into m_oRoot. The setters create or update rt/t/f and qry/f
 * nodes under the root, and the getters read them back. Save writes the whole root back. Without a
 * prior GetInfo, Save writes only what was set since construction.
 */
using System.Xml;


    /// <summary>
    /// 记录网格布局的设置，在第一次加载时，会检查如果没有对应的设置项时，就保存一份； 
    /// 软件将读取xml中的字段宽度进行设置。主UI的块尺寸也保存在这里， 
    /// </summary>
    public class ESGridLayout : BOSet
    {
        XmlDocument m_oXml = new XmlDocument();
        /// <summary>
        /// Created in the constructor without being appended to m_oXml. It is replaced by the
        /// loaded document element in GetInfo.
        /// </summary>
        XmlElement m_oRoot;

        public int UserId;

        public ESGridLayout()
        {
            Init_();
            m_oRoot = m_oXml.CreateElement("root");
        }

        public int treeWidth
        {
            get
            {
                // Missing root or missing attribute both give 0.
                if (m_oRoot == null)
                {
                    return 0;
                }
                return Pubfunc.getNodeAttr(m_oRoot, "treeWidth", 0);
            }
            set
            {
                if (m_oRoot == null)
                { m_oRoot = m_oXml.CreateElement("root"); }
                m_oRoot.SetAttribute("treeWidth", value.ToString());
            }
        }


        /// <summary>
        /// Returns false only on query failure. With no row or empty text it returns true and keeps
        /// the current root. LoadXml is not guarded, so malformed stored XML throws.
        /// </summary>
        public bool GetInfo(int userId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("UserId", userId, "=");
            if (MainTable.GetOne() == false)
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            if (MainTable.RecordNum == 0)
            { return true; }

            string s = MainTable.GetFldText("GridLayout", 0);
            if (string.IsNullOrEmpty(s))
            { return true; }
            m_oXml.LoadXml(s);
            m_oRoot = m_oXml.DocumentElement;
            return true;
        }

        public bool Save(int userId)
        {
            ClearErr();
            ClearValues();
            MainTable.SetFldValue("UserId", userId, userId, 0);
            // The entire tree is stored as text, replacing whatever was stored for the user.
            MainTable.SetFldValue("GridLayout", m_oRoot.OuterXml);
            return Update();
        }

        /// <summary>
        /// 设置或保存Rt界面的块大小
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="mainHeigth"></param>
        public void SetMainHeight(string rtId,string rtName, string mainHeigth)
        {
            // The rt node is looked up by id and created if missing. name and mainHeigth are
            // overwritten on every call.
            XmlElement oEle = Pubfunc.getNode(m_oRoot, string.Format("rt[@id='{0}']", rtId));
            if (oEle == null)
            {
                oEle = m_oXml.CreateElement("rt") as XmlElement;
                m_oRoot.AppendChild(oEle);
                oEle.SetAttribute("id", rtId);                
            }
            oEle.SetAttribute("name", rtName);
            oEle.SetAttribute("mainHeigth", mainHeigth);
        }


        public double GetMainHeight(string rtId )
        {
            XmlElement oEle = Pubfunc.getNode(m_oRoot, string.Format("rt[@id='{0}']", rtId));
            if (oEle == null)
            {
                return 0;
            }
            // The attribute name must stay spelled "mainHeigth" to match SetMainHeight. A missing
            // or non-numeric value gives 0.
            string s = Pubfunc.getNodeAttr(oEle, "mainHeigth", "");
            double d = 0;
            if (double.TryParse(s, out d))
            { return d; }
            return 0;
        }


        public void SetRtFldWidth(string rtId, string dtId,string dtName, string fldId,string fldName,  string w)
        {
            XmlElement oRt, oDt, oFld;
            oRt = Pubfunc.getNode(m_oRoot, string.Format("rt[@id='{0}']", rtId));
            if (oRt == null)
            {
                oRt = m_oXml.CreateElement("rt") as XmlElement;
                m_oRoot.AppendChild(oRt);
                oRt.SetAttribute("id", rtId);                
            }
            oDt = Pubfunc.getNode(oRt, string.Format("t[@id='{0}']", dtId));
            if (oDt == null)
            { oDt = m_oXml.CreateElement("t") as XmlElement; oRt.AppendChild(oDt); oDt.SetAttribute("id", dtId);oDt.SetAttribute("name", dtName); }
            // Field nodes match on both id and name, so the same id under a new name adds a second
            // f node. The table name is set only when the t node is created.
            oFld = Pubfunc.getNode(oDt, string.Format("f[@id='{0}' and @name='{1}']", fldId,fldName));
            if (oFld == null)
            { oFld = m_oXml.CreateElement("f") as XmlElement; oDt.AppendChild(oFld); oFld.SetAttribute("id", fldId);oFld.SetAttribute("name", fldName); }
            oFld.SetAttribute("width", w);            
        }

        /// <summary>
        /// 取字段宽度列表
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="fldIds"></param>
        /// <param name="fldWs"></param>
        /// <returns></returns>
        public bool GetRtFldWidth(string rtId, string dtId,ref string fldIds, ref string fldWs, ref string fldNames)
        {
            // fldIds and fldWs are reset but fldNames is not. Each f node adds one entry to each
            // list in document order, with "0" for a missing id or width.
            fldIds = "";
            fldWs = "";
            XmlNodeList nodes = m_oRoot.SelectNodes(string.Format("rt[@id ='{0}']/t[@id='{1}']/f", rtId, dtId));
            if (nodes.Count == 0)
            { return true; }
            foreach (XmlElement fld in nodes)
            {
                Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(fld, "id","0"), ref fldIds, ",", true);
                Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(fld, "width", "0"), ref fldWs, ",", true);
                Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(fld, "name", ""), ref fldNames, ",", true);
            }
            return true;

        }

        public void SetQryFldName(string qryId,  string fldId, string fldName, string w)
        {
            XmlElement oRt,oFld;
            oRt = Pubfunc.getNode(m_oRoot, string.Format("qry[@id='{0}']", qryId));
            if (oRt == null)
            {
                oRt = m_oXml.CreateElement("qry") as XmlElement;
                m_oRoot.AppendChild(oRt);
                oRt.SetAttribute("id", qryId);                
            }
            
            // Query field nodes match on id only, and their name is set only on creation. The
            // width is updated every time.
            oFld = Pubfunc.getNode(oRt, string.Format("f[@id='{0}']", fldId));
            if (oFld == null)
            { oFld = m_oXml.CreateElement("f") as XmlElement; oRt.AppendChild(oFld); oFld.SetAttribute("id", fldId); oFld.SetAttribute("name", fldName); }
            oFld.SetAttribute("width", w);
        }
        
        public bool GetQryFldName(string qryId, ref string fldIds, ref string fldWs)
        {
            fldIds = "";
            fldWs = "";
            // With no nodes both lists come back empty and the result is still true.
            XmlNodeList nodes = m_oRoot.SelectNodes(string.Format("qry[@id ='{0}']/f", qryId));
            if (nodes.Count == 0)
            { return true; }
            foreach (XmlElement fld in nodes)
            {
                Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(fld, "id", "0"), ref fldIds,",",false);
                Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(fld, "width", "0"), ref fldWs,",",false);
            }
            return true;
        }


        /// <summary>
        /// 初始化；
        /// </summary>
        protected override void Init_()
        {
            // One ES_UserOption row per user: UserId is the key and GridLayout holds the XML text.
            base.SetMainTable("ES_UserOption", ""/*InDB*/, "", ""/*fltKey*/, ""/*LocalDBKey*/, ""/*altw*/);

            #region Main字段
            AddFldInMain("UserId", CLDBCommon.ESDataTypes.TypeInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), ""/*InDB*/, 0, true);
            AddFldInMain("GridLayout", CLDBCommon.ESDataTypes.TypeString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), ""/*InDB*/, 0, false);
            #endregion

        }

        /// <summary>
        /// Empty because GetInfo and Save read and write the columns directly.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
