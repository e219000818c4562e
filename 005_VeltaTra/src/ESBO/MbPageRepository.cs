/*
 * Manages the pages of a scenario in the ES_MbPage table: listing them, inserting them, deleting
 * all of them at once, and moving them to and from XML. Importing goes from FromXml to _FromXml,
 * which saves each page to get a new PageId. It then hands the page's MbRanges and MbCharts child
 * elements to MbRangeRepository and MbChartRepository, keyed by that id. Exporting goes from ToXml
 * to _ToXml. Each page becomes an MbPage element whose inner XML comes from
 * MbRangeRepository.ToXml_ByPage. PageId and ScenarioId are left out of the XML because an import
 * always assigns new ones.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;

    #region 结构

    /// <summary>
    /// 页面
    /// </summary>
    public class MbPage
    {
        public int PageId { get; set; }

        public int ScenarioId { get; set; }

        /// <summary>
        /// 页标题
        /// </summary>
        public string PageTitle { get; set; }

        public int PageOrder { get; set; }
    }

    #endregion

    #region repo
    /// <summary>
    /// 仓储：页面
    /// </summary>
    public class MbPageRepository : BOSet
    {
        protected override void Init_()
        {
            this.MainTable.SetTableName("ES_MbPage");
            // PageId is tied to the SysIdMbPageId sequence; after an insert, Save reads the value
            // back from this field.
            this.MainTable.AddField("PageId", ESDataTypes.int32, "", "", 0, true, CESEnum_SysId.SysIdMbPageId);
            this.MainTable.AddField("ScenarioId", ESDataTypes.int32);
            this.MainTable.AddField("PageTitle", ESDataTypes.Str);
            this.MainTable.AddField("PageOrder", ESDataTypes.int32);
            this.MainTable.AddField("UpdTime", ESDataTypes.DateTime);
        }

        public MbPageRepository() { Init_(); }

        public MbPageRepository(CESTypeConnState st) : this()
        {
            this.Connect(st);
        }

        #region get & save

        /// <summary>
        /// Reads row i of the current result; UpdTime is registered as a field but is not mapped
        /// onto MbPage.
        /// </summary>
        private MbPage _GetBO(int i = 0)
        {
            MbPage res = new MbPage();
            res.PageId = this.MainTable.GetFldValue<int>("PageId", i);
            res.ScenarioId = this.MainTable.GetFldValue<int>("ScenarioId", i);
            res.PageTitle = this.MainTable.GetFldValue<string>("PageTitle", i);
            res.PageOrder = this.MainTable.GetFldValue<int>("PageOrder", i);
            return res;
        }
        private void _SetBO(MbPage x)
        {
            this.MainTable.SetFldValue("PageId", x.PageId);
            this.MainTable.SetFldValue("ScenarioId", x.ScenarioId);
            this.MainTable.SetFldValue("PageTitle", x.PageTitle);
            this.MainTable.SetFldValue("PageOrder", x.PageOrder);
        }

        /// <summary>
        /// Returns every page of one scenario; if the query fails, the result is an empty list
        /// rather than null.
        /// </summary>
        public List<MbPage> GetAll(int scenarioId)
        {
            List<MbPage> res = new List<MbPage>();
            ClearValuesAndFilter();
            // 整理查询条件
            this.MainTable.SetFilter("ScenarioId", scenarioId);
            if (!MainTable.GetList())
            {
                return res;
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                res.Add(_GetBO(i));
            }
            return res;
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Save(MbPage x)
        {
            bool OurTrans = false;
            try
            {
                BeginTrans(ref OurTrans);
                this.ClearValuesAndFilter();
                this._SetBO(x);
                if (!this.MainTable.Add2DB())
                {
                    // Returning here skips CommitTrans, and the finally block's EndTrans handles
                    // the open transaction.
                    return false;
                }
                // The stored PageId is copied onto x so callers such as _FromXml can use the new
                // id at once.
                x.PageId = this.MainTable.GetFldValue<int>("PageId");              
                return CommitTrans(ref OurTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbPageRepository.Save: " + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(OurTrans);
            }
        }

        /// <summary>
        /// 清空
        /// </summary>
        /// <param name="scenarioId"></param>
        /// <returns></returns>
        public bool Clear(int scenarioId)
        {
            bool OurTrans = false;
            try
            {
                BeginTrans(ref OurTrans);
                this.ClearValuesAndFilter();
                // 整理查询条件
                this.MainTable.SetFilter("ScenarioId", scenarioId);
                if (!MainTable.Delete())
                {
                    return false;
                }
                return CommitTrans(ref OurTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbPageRepository.Clear: " + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(OurTrans);
            }
        }

        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }

        #endregion

        #region xml相关
        /// <summary>
        /// 送入xml
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public bool FromXml(System.Xml.XmlElement node, int scenarioId, ESRtTables rtts)
        {
            // A missing node counts as success, and only child elements named MbPage are imported.
            if (node == null) return true;
            foreach (System.Xml.XmlElement it in node.ChildNodes)
            {
                if (it.Name != "MbPage") continue;
                if (!_FromXml(it, scenarioId, rtts))
                {
                    // Import stops at the first page that fails; pages saved before it are not
                    // rolled back here.
                    return false;
                }
            }
            return true;
        }

        public bool _FromXml(System.Xml.XmlElement node, int scenarioId, ESRtTables rtts)
        {
            if (node == null) return true;
            MbPage x = new MbPage();
            // PageId starts at 0 because Save assigns the real id from the table.
            x.PageId = 0;
            x.ScenarioId = scenarioId;
            x.PageTitle = node.GetAttribute("PageTitle");
            // A missing or non-numeric PageOrder makes int.Parse throw out of this method, since
            // it is outside any try block.
            x.PageOrder = int.Parse(node.GetAttribute("PageOrder"));

            if (!this.Save(x))
            {
                return false;
            }
            // 获取组件列表
            System.Xml.XmlElement rangeXml = (System.Xml.XmlElement)node.SelectSingleNode("MbRanges");
            MbRangeRepository rangeRepo = new MbRangeRepository(this.st);
            // Ranges are imported with the new PageId, so they attach to the page just created.
            if (!rangeRepo.FromXml(rangeXml, x.PageId, rtts, scenarioId))
            {
                this.SetErr(rangeRepo.ErrInfo);
                return false;
            }
            // forTabId starts at 0 for each page and is passed by ref for
            // MbChartRepository.FromXml to read or update.
            int forTabId = 0;
            // 获取图形列表
            System.Xml.XmlElement chartXml = (System.Xml.XmlElement)node.SelectSingleNode("MbCharts");
            MbChartRepository chartRepo = new MbChartRepository(this.st);
            if (!chartRepo.FromXml(chartXml, rtts, x.PageId, ref forTabId))
            {
                this.SetErr(chartRepo.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 转换成xml字符串
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        internal string ToXml(MbScenario x, ESRtTables rtts)
        {
            try
            {
                // A scenario with no pages exports an empty string instead of an empty element.
                if (x.PageList.Count == 0)
                {
                    return "";
                }
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                System.Xml.XmlElement el = null;
                System.Xml.XmlElement scenario = doc.CreateElement("MbPage");
                System.Xml.XmlElement pages = doc.CreateElement("MbPages");
                scenario.AppendChild(pages);
                foreach (var page in x.PageList)
                {
                    // Each page string is parsed back into doc, and its root element is moved
                    // under MbPages, so the pages stay in PageList order.
                    doc.LoadXml(_ToXml(page, rtts, x.LinkType));
                    el = doc.DocumentElement;
                    pages.AppendChild(el);
                }
                // The result is the MbPages element itself; for example, two pages give
                // "<MbPages><MbPage .../><MbPage .../></MbPages>".
                return scenario.InnerXml;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Only PageTitle and PageOrder are written as attributes, the two values _FromXml reads
        /// back.
        /// </summary>
        private string _ToXml(MbPage x, ESRtTables rtts, int linkType)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement node = doc.CreateElement("MbPage");
            node.SetAttribute("PageTitle", x.PageTitle);
            node.SetAttribute("PageOrder", x.PageOrder.ToString());
            MbRangeRepository rangeRepo = new MbRangeRepository(this.st);
            // Setting InnerXml parses the string from ToXml_ByPage, so that string must be valid
            // XML to be added here.
            node.InnerXml = rangeRepo.ToXml_ByPage(x.PageId, rtts, linkType);
            return node.OuterXml;
        }
        #endregion
    }
    #endregion
