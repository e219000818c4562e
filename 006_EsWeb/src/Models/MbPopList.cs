/*
 * Turns a list page from the ESWeb10 layer into a dictionary for the client: paging values, one
 * entry per item with the values to fill into target fields, and tree nodes when there are any.
 * Errors are reported inside the same dictionary rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace EsWeb.Models
{
    public class MbPopList
    {
        BOTable m_oDt = new BOTable();
        int m_iPageSize = 20;

        int m_iTotalCount;
        int m_iPageCount;
        int m_iPageNo;

        public MbTree tree;
        public int Mia { get; set; }      
        
        public Dictionary<string, object> GetListData(ESWeb10.DataListToMb data)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            try
            {
                r.Add("pn", data.totalPage);
                r.Add("p", data.page);
                r.Add("n", data.rowCount);
                r.Add("name", data.name);

                ArrayList list = new ArrayList();
                foreach (ESWeb10.DataListToMb.DataItemOfList item in data.items)
                {
                    Dictionary<string, object> itemObj = new Dictionary<string, object>();
                    itemObj.Add("v", item.index);
                    Dictionary<string, object> fillValues = new Dictionary<string, object>();
                    List<object> fromTos = new List<object>();
                    int toFId, olevel; string key = "";
                    // Each fill rule takes item value fmIdx and stores it under the target field
                    // id, with ":" and the rule's s added when present, e.g. toFId 8 and s "x"
                    // give key "8:x".
                    foreach (Hashtable row in data.fillInfo)
                    {
                        toFId = (int)row["toFId"];
                        olevel = (int)row["fmIdx"];
                        key = toFId.ToString();
                        if (row.ContainsKey("s"))
                        {
                            key += ":" + row["s"]?.ToString();
                        }
                        fillValues.Add(key, item.v[olevel].ToString());
                        fromTos.Add(new { fromFld = (int)row["fromFId"], toFld = (int)row["toFId"] });
                    }
                    itemObj.Add("d", fillValues);
                    itemObj.Add("a", item.v);
                    itemObj.Add("ft", fromTos);
                    list.Add(itemObj);
                }
                r.Add("list", list);
                r.Add("fids", data.fIds);
                r.Add("limitNum", data.limitNum);
                r.Add("mergeFill", data.mergeFill);
                r.Add("separatorChar", data.separatorChar);

                if(data.treeNodes.nodes.Count>0)
                {
                    var m_Mt = new MbTree();
                    r.Add("treeNodes", m_Mt.GetTreeData(data.treeNodes));
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as two fill rules yielding the same key, sets err to -1 and
                // adds the message; entries added before the failure stay in the result.
                r["err"] = -1;
                r.Add("msg", ex.Message);
            }
            return r;
        }
    }
}
