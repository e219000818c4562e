/*
 * WfNode is one display row in a workflow's processing record. ESWfSchedule.GetList reads the work
 * items for a work item id and merges consecutive items that share a WiId into one node, joining
 * extra to-do users and differing previous-item ids with commas. It also swaps status placeholders
 * for resource texts. When the self-only check for the process and the current user is true, only
 * items the user completed or is assigned to are kept, and showSelf reports this. The repositories
 * get a connection only through the constructor that takes a CESTypeConnState.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using EsWeb.Utility;

namespace EsWeb.Models
{
    /// <summary>
    /// 流程处理流水记录
    /// </summary>
    public class WfNode
    {
        /// <summary>
        /// 前置处理
        /// </summary>
        public string PrevWi { get; set; }

        /// <summary>
        /// 待处理人
        /// </summary>
        public string ToDoUser { get; set; }

        /// <summary>
        /// 节点名字
        /// </summary>
        public string TaskName { get; set; }

        /// <summary>
        /// 处理流水描述
        /// </summary>
        public string WiDesc { get; set; }

        /// <summary>
        /// 完成日期
        /// </summary>
        public string ComDate { get; set; }

        /// <summary>
        /// 节点完成人
        /// </summary>
        public string ComByName { get; set; }

        /// <summary>
        /// 当前状态
        /// </summary>
        public int State { get; set; }

        /// <summary>
        /// 处理记录流水id
        /// </summary>
        public string WiId { get; set; }

        /// <summary>
        /// 完成人
        /// </summary>
        public int ComBy { get; set; }

        /// <summary>
        /// 状态描述
        /// </summary>
        public string StateDesc { get; set; }

        /// <summary>
        /// 流水类型
        /// </summary>
        public int WiType { get; set; }

        /// <summary>
        /// 案件id
        /// </summary>
        public string RcId { get; set; }
    }

    public class ESWfSchedule
    {
        /// <summary>
        /// Set from the login only in the connection-state constructor; it stays 0 with the
        /// parameterless one.
        /// </summary>
        int m_iUserId;
        protected System.Resources.ResourceManager mRm = Resources.res.ResourceManager;
        WxWorkItemsRepository m_WxWorkItemsRepository = new WxWorkItemsRepository();
        WxWfSelfAclUserRepository m_WxWfSelfAclUserRepository = new WxWfSelfAclUserRepository();
        public ESWfSchedule()
        {

        }
        public ESWfSchedule(CESTypeConnState st)
        {
            m_WxWorkItemsRepository = new WxWorkItemsRepository(st);
            m_WxWfSelfAclUserRepository = new WxWfSelfAclUserRepository(st);
            m_iUserId = st.loginInfo.userId;
        }

        /// <summary>
        /// 获取流程处理流水
        /// </summary>
        /// <returns></returns>
        public List<WfNode> GetList(string wiId, ref bool showSelf)
        {
            var workItems = new List<WfNode>();
            List<WorkItem> nodeList;
            nodeList = m_WxWorkItemsRepository.GetList(wiId);
            int j = 0;
            string sPrevWi = "";
            string prevWi = "";
            // The process id derived from wiId decides whether this user sees only their own
            // items.
            string piId = m_WxWorkItemsRepository.GetPiId(wiId);
            bool bSelfAcl = m_WxWfSelfAclUserRepository.IsShowSelf(piId, m_iUserId);
            showSelf = bSelfAcl;
            foreach (var item in nodeList)
            {
                // Without the self-only flag every item is kept; with it, only items whose ComBy
                // or UserId equals the current user are kept.
                if (!bSelfAcl || (bSelfAcl && (item.ComBy == m_iUserId || item.UserId == m_iUserId)))
                {
                    if (sPrevWi.CompareTo(item.WiId) != 0 || sPrevWi.CompareTo("") == 0)
                    {
                        var node = new WfNode();
                        sPrevWi = item.WiId;
                        // Remembers the first PrevWi of the group; later items are compared only
                        // against this value when deciding whether to append.
                        prevWi = item.PrevWi;
                        node.WiId = item.WiId;
                        node.TaskName = item.TaskName;
                        node.ToDoUser = item.toDoUser;
                        node.PrevWi = item.PrevWi;
                        node.WiDesc = item.WiDesc;
                        // The completion date is shown only for state 2 with a non-empty date;
                        // otherwise it is blank.
                        if (item.State == 2 && item.ComDate.CompareTo("") != 0)
                        {
                            node.ComDate = item.ComDate;
                        }
                        else
                        {
                            node.ComDate = "";
                        }
                        node.ComByName = item.ComByName;
                        node.ComBy = item.ComBy;
                        node.WiType = item.WiType;
                        node.RcId = item.RcId;
                        node.State = item.State;

                        // An exact placeholder match replaces the whole text. Otherwise only the
                        // first of staging, returned or opened found inside the text is replaced,
                        // and anything else is kept as is.
                        switch (item.StateDesc)
                        {
                            case "%unfinished%":
                                node.StateDesc = item.StateDesc.Replace("%unfinished%", Util.GetString(mRm, "R115", "未完成"));
                                break;
                            case "%finished%":
                                node.StateDesc = item.StateDesc.Replace("%finished%", Util.GetString(mRm, "R114", "已完成"));
                                break;
                            case "%notdeal%":
                                node.StateDesc = item.StateDesc.Replace("%notdeal%", Util.GetString(mRm, "R210", "不需要处理"));
                                break;
                            default:
                                if (item.StateDesc.IndexOf("%staging%") >= 0)
                                {
                                    node.StateDesc = item.StateDesc.Replace("%staging%", Util.GetString(mRm, "R206", "暂存"));
                                }
                                else if (item.StateDesc.IndexOf("%returned%") >= 0)
                                {
                                    node.StateDesc = item.StateDesc.Replace("%returned%", Util.GetString(mRm, "R208", "被退回"));
                                }
                                else if (item.StateDesc.IndexOf("%opened%") >= 0)
                                {
                                    node.StateDesc = item.StateDesc.Replace("%opened%", Util.GetString(mRm, "R209", "被打开"));
                                }
                                else node.StateDesc = item.StateDesc;
                                break;
                        }
                        workItems.Add(node);
                        // j equals the number of nodes, so workItems[j - 1] in the merge branch is
                        // always the node currently being built.
                        j++;
                    }
                    else
                    {
                        // Empty to-do users are not appended, which avoids stray commas.
                        if (item.toDoUser.CompareTo("") != 0)
                        {
                            workItems[j - 1].ToDoUser = workItems[j - 1].ToDoUser + "," + item.toDoUser;
                        }
                        if (item.PrevWi.CompareTo(prevWi) != 0)
                        {
                            workItems[j - 1].PrevWi = workItems[j - 1].PrevWi + "," + item.PrevWi;
                        }
                    }
                }

            }
            return workItems;
        }
    }
}
