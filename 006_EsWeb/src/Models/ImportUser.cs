/*
 * Serves an organisation import across three department sources: ES, Wx and, when the login
 * feature level is at least 4, Ding. The connection-state constructor builds these collections and
 * empty selections, while the parameterless one leaves every member null. Each tree method loads
 * its collection on first use only, then recursively emits a JSON array of nodes with text, tags
 * holding the id, and nested nodes. The SetSelected methods look a department up by id in the
 * loaded collection.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using ESBasic;
using LdapForNet;
using NPOI.SS.Formula.Functions;



namespace EsWeb.Models
{
    public class ImportUser: ESBaseObj
    {
        private ESDepts m_oESDepts;
        private WxDepts m_oWXDepts;
        private WxDept m_oSelectedWXDept;
        private ESDept m_oSelectedESDept;

        //dingding 
        private DingDepts m_oDingDepts;
        private DingDept m_oSelectedDingDept;

        public int NewDeptId = 0;

        public override CLDBCommon.DBMSTypes DBMSType2 { get; set; }

        public Dictionary<string, int> NewUserDeptIdList = new Dictionary<string, int>();
        public Dictionary<string, int[]> DingNewUserDeptIdList = new Dictionary<string, int[]>();

        public ImportUser()
        {

        }

        /// <summary>
        /// Ding members are created only when loginInfo.feature is 4 or more; below that they stay
        /// null, and the Ding methods here throw NullReferenceException.
        /// </summary>
        public ImportUser(CESTypeConnState st)
        {
            m_oESDepts = new ESDepts(st);
            m_oWXDepts = new WxDepts(st);

            m_oSelectedWXDept = new WxDept();
            m_oSelectedESDept = new ESDept();

            this.SelectedWXUsers = new WxUsers(st);
            this.SelectedESUsers = new ESUsers2(st);

            if (st.loginInfo.feature >= 4)
            {
                m_oDingDepts = new DingDepts(st);
                m_oSelectedDingDept = new DingDept();
                this.SelectedDingUsers = new DingUsers(st);
            }
        }

        /// <summary>
        /// 在微信通讯簿中选中的人员。外网版有效
        /// </summary>
        public WxUsers SelectedWXUsers { get; set; }
        /// <summary>
        /// 在电子流中选中的人员。内网版有效
        /// </summary>
        public ESUsers2 SelectedESUsers { get; set; }

        /// <summary>
        /// 在钉钉通讯簿中选中的人员
        /// </summary>
        public DingUsers SelectedDingUsers { get; set; }

        /// <summary>
        /// 是否在导入组织架构时创建根节点
        /// </summary>
        public bool CreateRoot { get; set; }


        #region ESDepts, 电子流组织结构

        // 获取全部电子流组织
        public ESDepts GetAllESDepts()
        {
            return m_oESDepts;
        }

        // 选中行
        public ESDept GetSelectedESDept()
        {
            return m_oSelectedESDept;
        }

        // 刷新选中行
        public void SetSelectedESDept(int deptId)
        {
            // The indexer throws KeyNotFoundException for an id that is not loaded, so
            // GetESDeptTree must have filled m_oESDepts first.
            m_oSelectedESDept = m_oESDepts[deptId];
        }

        /// <summary>
        /// 获取电子流组织架构树, Json字符串
        /// </summary>
        /// <returns></returns>
        public string GetESDeptTree()
        {
            // Loads only while the collection is empty, so later calls reuse the first load;
            // unlike the Wx and Ding trees, no error is checked after loading.
            if (m_oESDepts.Count == 0)
            {
                m_oESDepts.GetAll();
            }

            return _GetESDeptsJsonString(0);
        }

        // 构建json字符串， 电子流组织架构
        private string _GetESDeptsJsonString(int parentId)
        {
            // Emits the departments whose SuperId equals parentId, each followed by its children
            // from a recursive call, then drops the trailing comma. Only the top call (parentId 0)
            // adds the brackets. Example: A (Id 1, SuperId 0) and B (Id 2, SuperId 1) give
            // [{"text":"A","tags":"1","nodes":[{"text":"B","tags":"2"}]}]. Every level scans all
            // departments.
            string strJson = "";

            if (parentId == 0)
            {
                strJson = "[";
            }

            foreach (ESDept tmp in m_oESDepts.Values
                .Where(dept => dept.SuperId == parentId))
            {
                strJson += "{\"text\":\"" + tmp.Name + "\",\"tags\":\"" + tmp.Id.ToString() + "\"" ;

                string childDeptStr = _GetESDeptsJsonString(tmp.Id);

                // A leaf gets no nodes key at all rather than an empty array.
                if(childDeptStr != "")
                {
                    strJson += ",\"nodes\":[" + childDeptStr + "]";
                }

                strJson += "},";
            }

            // A level with no children returns an empty string, which tells the caller to leave
            // out nodes.
            strJson = (strJson == "") ? "" : strJson.Substring(0, strJson.Length - 1);

            if (parentId == 0)
                strJson += "]";

            return strJson;
        }

        #endregion



        #region WxDepts, 微信组织架构

        // 获取全部微信组织
        public WxDepts GetAllWxDepts()
        {
            return m_oWXDepts;
        }

        // 选中行
        public WxDept GetSelectedWXDept()
        {
            return m_oSelectedWXDept;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an id not among the loaded Wx departments.
        /// </summary>
        public void SetSelectedWXDept(int deptId)
        {
            m_oSelectedWXDept = m_oWXDepts[deptId];
        }
        /// <summary>
        /// 获取微信组织架构树, Json字符串
        /// </summary>
        /// <returns></returns>
        public string GetWXDeptTree()
        {
            if (m_oWXDepts.Count == 0)
            {
                m_oWXDepts.GetAll();
                // A failed load copies the collection's error into this object and returns an
                // empty string instead of a tree.
                if (m_oWXDepts.ErrInfo.ErrNumber != 0)
                {
                    SetErr(m_oWXDepts.ErrInfo);
                    return "";
                }
            }

            return _GetWXDeptsJsonString(0);
        }

        // 构建微信组织json字符串
        private string _GetWXDeptsJsonString(int parentId)
        {
            // Builds the same structure as _GetESDeptsJsonString, but over Wx departments linked
            // by parentid, with 0 as the top-level parent.
            string strJson = "";

            if (parentId == 0)
            {
                strJson = "[";
            }

            foreach (WxDept tmp in m_oWXDepts.Values
                .Where(dept => dept.parentid == parentId))
            {
                strJson += "{\"text\":\"" + tmp.name + "\",\"tags\":\"" + tmp.id.ToString() + "\"";

                string childDeptStr = _GetWXDeptsJsonString(tmp.id);

                if(childDeptStr != "")
                {
                    strJson += ",\"nodes\":[" + childDeptStr + "]";
                }

                strJson += "},";
            }

            strJson = (strJson == "") ? "" : strJson.Substring(0, strJson.Length - 1);

            if (parentId == 0)
                strJson += "]";

            return strJson;
        }

        #endregion




        #region DingDepts, 钉钉组织结构

        // 获取全部钉钉组织
        public DingDepts GetAllDingDepts()
        {
            return m_oDingDepts;
        }

        // 选中行
        public DingDept GetSelectedDingDept()
        {
            return m_oSelectedDingDept;
        }

        // 刷新选中行
        public void SetSelectedDingDept(int deptId)
        {
            m_oSelectedDingDept = m_oDingDepts[deptId];
        }

        /// <summary>
        /// 获取钉钉组织架构树, Json字符串
        /// </summary>
        /// <returns></returns>
        public string GetDingDeptTree()
        {
            if (m_oDingDepts.Count == 0)
            {
                m_oDingDepts.GetAll();
                if (m_oDingDepts.ErrInfo.ErrNumber != 0)
                {
                    SetErr(m_oDingDepts.ErrInfo);
                    return "";
                }
            }

            // The Ding tree is rooted at department id 1 rather than 0.
            return _GetDingDeptsJsonString(1);
        }

        // 构建钉钉组织, json字符串
        private string _GetDingDeptsJsonString(int parentId)
        {
            // Only the call for parentId 1 writes the outer array and department 1 itself, and it
            // puts the rest under that node's nodes; deeper calls return just the comma-joined
            // children. Example: root 1 "R" with child 2 "C" gives
            // [{"text":"R","tags":"1","nodes":[{"text":"C","tags":"2"}]}]. Department 1 must be
            // loaded, or the indexer throws KeyNotFoundException.
            string strJson = "";
            string childJson = "";
            string childDeptStr = "";

            if (parentId == 1)
            {
                strJson = "[";
                DingDept dept = m_oDingDepts[parentId];
                strJson += "{\"text\":\"" + dept.name + "\",\"tags\":\"" + dept.id.ToString() + "\"";
            }

            foreach (DingDept tmp in m_oDingDepts.Values
                .Where(dept => dept.parentid == parentId))
            {
                childJson += "{\"text\":\"" + tmp.name + "\",\"tags\":\"" + tmp.id.ToString() + "\"";

                childDeptStr = _GetDingDeptsJsonString(tmp.id);

                if (childDeptStr != "")
                {
                    childJson += ",\"nodes\":[" + childDeptStr + "]";
                }

                childJson += "},";
            }

            childJson = (childJson == "") ? "" : childJson.Substring(0, childJson.Length - 1);

            if (parentId == 1)
            {
                if(childJson != "")
                {
                    strJson += ",\"nodes\":[" + childJson + "]";
                }

                strJson += "}]";
            }

            // In a non-root call strJson is still empty, so the children string is returned.
            return ((strJson == "") ? childJson : strJson);
        }

        #endregion

    }
}
