/*
 * Holds a data-initialization task: the base auto-task fields plus the rt it belongs to and an XML
 * configuration in XmlData. ShowDesc parses that XML and turns it into a multi-line description:
 * data source, main table, detail tables with their join fields, workflow option and filler.
 */
using System;
using System.Xml;
using CLDBCommon;

    /// <summary>
    /// 数据库的任务
    /// </summary>
    public class ESInitDataTask : ESAutoTask
    {
        /// <summary>
        /// 基础构造
        /// </summary>
        public ESInitDataTask() : base()
        {
            // The type is fixed here, so tasks built in code match the TaskType filter used when
            // tasks are queried.
            this.TaskType = CESEnum_AutoTaskType.InitData;
        }

        /// <summary>
        /// 配置信息
        /// </summary>
        public string XmlData = "";

        /// <summary>
        /// 表的Id
        /// </summary>
        public int TaskId = 0;

        /// <summary>
        /// 任务所属表
        /// </summary>
        public string RtId = "";

        /// <summary>
        /// 界面显示
        /// </summary>
        /// <returns></returns>
        public string ShowDesc()
        {
            // An empty configuration gives an empty description. Otherwise the XML must parse and
            // contain a para element, or an exception is thrown.
            if (string.IsNullOrEmpty(this.XmlData))
                return "";
            string strSpace = "    ";
            string strLineBreak = System.Environment.NewLine;
            string strResult = "";
            XmlDocument dom = new XmlDocument();
            dom.LoadXml(this.XmlData);
            XmlElement para = (XmlElement)dom.DocumentElement.SelectSingleNode("para")!;

            // A missing ds counts as 0, the data-table source. Any other value is shown as a file
            // source.
            strResult += ResourceExternal.LoadResString("86816", "数据来自：") + (Pubfunc.getNodeAttr(para, "ds", 0) == 0 ? ResourceExternal.LoadResString("86817", "数据表") : ResourceExternal.LoadResString("86818", "文件")) + strLineBreak;
            

            strResult += strLineBreak;
            strResult += ResourceExternal.LoadResString("86819", "主表：") + Pubfunc.getNodeAttr(para, "mt", "") + strLineBreak;
            

            strResult += strLineBreak;
            // Each t element gives one detail-table entry, and each of its jion elements gives one
            // indented "pk=fk" line. Example: pk="Id" and fk="OrderId" show the main-key text,
            // then Id, "=", the detail-field text, then OrderId.
            foreach (XmlElement xmlT in para.SelectNodes("t")!)
            {
                strResult += ResourceExternal.LoadResString("86820", "明细表：") + Pubfunc.getNodeAttr(xmlT, "name", "") + strLineBreak;
                strResult += strSpace + ResourceExternal.LoadResString("86821", "条件：") + strLineBreak;
                foreach (XmlElement xmlJoin in xmlT.SelectNodes("jion")!)
                {
                    strResult += strSpace + strSpace + ResourceExternal.LoadResString("86822", "主键字段：") + Pubfunc.getNodeAttr(xmlJoin, "pk", "") + "=" + ResourceExternal.LoadResString("86823", "明细字段：") + Pubfunc.getNodeAttr(xmlJoin, "fk", "") + strLineBreak;
                }
            }
            

            strResult += strLineBreak;
            // Only wfOption values 1 and 2 add a workflow section. Value 2 also lists the workflow
            // name from wftName.
            int iFlow = Pubfunc.getNodeAttr(para, "wfOption", 0);
            if (iFlow == 1)
            {
                strResult += ResourceExternal.LoadResString("86824", "流程：") + strLineBreak;
                strResult += strSpace + ResourceExternal.LoadResString("86825", "导入数据视为流程第一步的暂存，在填报人的待办事宜中。") + strLineBreak;
                strResult += strLineBreak;
            }
            else if (iFlow == 2)
            {
                strResult += ResourceExternal.LoadResString("86824", "流程：") + strLineBreak;
                strResult += strSpace + ResourceExternal.LoadResString("86826", "导入数据视为流程的以下步骤已完成，后续步骤待办。") + strLineBreak;
                string strFlow = Pubfunc.getNodeAttr(para, "wftName", "");
                strResult += strSpace + strSpace + strFlow + strLineBreak;
                strResult += strLineBreak;
            }

            int iFillerOption = Pubfunc.getNodeAttr(para, "fillerOption", 0);
            string strFiller = Pubfunc.getNodeAttr(para, "filler", "");
            string strFillerField = Pubfunc.getNodeAttr(para, "fillerField", "");
            // fillerOption 0 shows the fixed filler name. Any other value shows the main-table
            // field that holds the filler's name.
            if (iFillerOption == 0)
            {
                strResult += ResourceExternal.LoadResString("86827", "填报人：") + strFiller + strLineBreak;
                
            }
            else
            {
                strResult += ResourceExternal.LoadResString("86827", "填报人：") + strLineBreak;
                strResult += strSpace + ResourceExternal.LoadResString("86828", "主表此字段表示填报人姓名：") + strFillerField + strLineBreak;
                
            }
            return strResult;
        }
    }

    /// <summary>
    /// 数据库任务集合
    /// </summary>
    public class ESInitDataTasks : BOList<ESInitDataTask>
    {
        public ESInitDataTasks() : base()
        {
        }
    }
