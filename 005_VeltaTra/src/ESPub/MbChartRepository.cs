/*
 * Stores chart definitions in ES_MbChart together with their items, which a nested
 * MbChartItemRepository handles. Reading a chart also loads its items; Save inserts the chart,
 * copies the new ChartId into every item and saves them in one transaction, and Delete removes the
 * chart row and then each item. FromXml and ToXml_One move charts in and out of XML, turning TabId
 * into RtName and DtName through ESRtTables on export and back into a table id on import. Only the
 * CESTypeConnState constructor creates the item repository that reading, saving, deleting and
 * JoinTrans rely on.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using System.Runtime.InteropServices;
using System.Xml;
using System.ComponentModel.Design;
using ESPub;

namespace ESPub
{
    /// <summary>
    /// 图表
    /// </summary>
    [Guid("6D99E557-AC21-4df1-BD71-80CBBD1F85D2")]
    public class MbChartRepository : BOSet
    {
        private MbChartItemRepository m_oMbChartItemRep;

        /// <summary>
        /// 初始化对象代表的数据库表等相关
        /// </summary>
        protected override void Init_()
        {
            MainTable.SetTableName("ES_MbChart", "");

            // ChartId is the key tied to CESEnum_SysId.SysIdMbChartId; Save reads it back after
            // Add2DB to learn the id given to the new row.
            MainTable.AddField("ChartId", ESDataTypes.ESInt, "", "", 0, true, CESEnum_SysId.SysIdMbChartId);
            MainTable.AddField("PageId", ESDataTypes.ESInt);
            MainTable.AddField("RangeId", ESDataTypes.ESInt);
            MainTable.AddField("TabId", ESDataTypes.ESInt);
            MainTable.AddField("ShowTitle", ESDataTypes.ESInt);
            MainTable.AddField("Exchange", ESDataTypes.ESInt);
            MainTable.AddField("Title", ESDataTypes.ESText);
            MainTable.AddField("Type", ESDataTypes.ESText);
            MainTable.AddField("Style", ESDataTypes.ESText);
            MainTable.AddField("Ind", ESDataTypes.ESInt);
            MainTable.AddField("UpdTime", ESDataTypes.ESDate);
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public MbChartRepository()
        {
            Init_();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="st">st</param>
        public MbChartRepository(CESTypeConnState st)
            : this()
        {
            Connect(st, "", "");
            m_oMbChartItemRep = new MbChartItemRepository(st);
        }

        /// <summary>
        /// 设置公共事务连接
        /// </summary>
        /// <param name="x"></param>
        public void JoinTrans(BaseDBOperator x)
        {
            // Joins the base, reconnects the tables with _ConnectTablesToDba, then joins the item
            // repository, so chart rows and item rows go through the same operator x.
            base.JoinTrans(x);
            this._ConnectTablesToDba();
            m_oMbChartItemRep.JoinTrans(x);
        }

        private MbChart _GetBO(int i = 0)
        {
            MbChart x = new MbChart();
            x.ChartId = MainTable.GetFldValue<int>("ChartId", i);
            x.TabId = MainTable.GetFldValue<int>("TabId", i);
            x.PageId = MainTable.GetFldValue<int>("PageId", i);
            x.RangeId = MainTable.GetFldValue<int>("RangeId", i);
            x.ShowTitle = MainTable.GetFldValue<int>("ShowTitle", i);
            x.Exchange = MainTable.GetFldValue<int>("Exchange", i);
            x.Title = MainTable.GetFldValue<string>("Title", i);
            x.Ind = MainTable.GetFldValue<int>("Ind", i);
            x.Type = MainTable.GetFldValue<string>("Type", i);
            x.Style = MainTable.GetFldValue<string>("Style", i);

            // Each chart read issues its own item query, so GetAll costs one extra query per chart
            // on the page.
            x.Items = m_oMbChartItemRep.GetAll(x.ChartId);

            return x;
        }
        /// <summary>
        /// Writes PageId, which _GetBO reads back, so charts loaded from the database keep their
        /// page.
        /// </summary>
        private void _SetBO(MbChart x)
        {
            MainTable.SetFldValue("ChartId", x.ChartId);
            MainTable.SetFldValue("TabId", x.TabId);
            MainTable.SetFldValue("PageId", x.PageId);
            MainTable.SetFldValue("RangeId", x.RangeId);
            MainTable.SetFldValue("ShowTitle", x.ShowTitle);
            MainTable.SetFldValue("Exchange", x.Exchange);
            MainTable.SetFldValue("Title", x.Title);
            MainTable.SetFldValue("Ind", x.Ind);
            MainTable.SetFldValue("Type", x.Type);
            MainTable.SetFldValue("Style", x.Style);
        }

        /// <summary>
        /// 返回匹配的所有MbChart对象
        /// </summary>
        /// <param name="pageId">页面id</param>
        /// <returns>所有对象</returns>
        public List<MbChart> GetAll(int pageId)
        {
            List<MbChart> listAll = new List<MbChart>();

            ClearValuesAndFilter();
            MainTable.SetFilter("PageId", pageId);

            // A failed query returns the same empty list as a page without charts, and the
            // MainTable error is not copied to this object.
            if (!MainTable.GetList(false, "", "", false, 0, false))
            {
                return listAll;
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                listAll.Add(_GetBO(i));
            }

            return listAll;
        }
        /// <summary>
        /// 返回指定的MbChart对象
        /// </summary>
        /// <param name="chartId">id</param>
        /// <returns></returns>
        public MbChart GetOne(int chartId)
        {
            MbChart oMbChart = new MbChart();

            ClearValuesAndFilter();
            MainTable.SetFilter("ChartId", chartId);

            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            oMbChart=_GetBO();
            return oMbChart;
        }

        /// <summary>
        /// 保存记录
        /// </summary>
        /// <param name="x">对象</param>
        /// <returns>是否成功</returns>
        public bool Save(MbChart x)
        {
            bool bInTrans = false;

            try
            {
                BeginTrans(ref bInTrans);

                ClearValuesAndFilter();
                _SetBO(x);

                // Save always inserts through Add2DB, so saving a chart loaded earlier writes a
                // further row and x.ChartId is replaced by the new key.
                if (!MainTable.Add2DB(-1, "", false, -1, false, true))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                x.ChartId = MainTable.GetFldValue<int>("ChartId", 0);

                // Items must be non-null here; a null list throws in the foreach and the catch
                // reports false. Each item gets the new ChartId before its own Save, and the first
                // failing item returns false before CommitTrans.
                foreach (MbChartItem v in x.Items)
                {
                    v.ChartId = x.ChartId;

                    if (!m_oMbChartItemRep.Save(v))
                    {
                        SetErr(m_oMbChartItemRep.ErrInfo);
                        return false;
                    }
                }

                return CommitTrans(ref bInTrans);
            }
            catch (System.Exception e)
            {
                this.SetErr("Error in MbChartRepository.Save: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bInTrans);
            }
        }

        /// <summary>
        /// 删除记录
        /// </summary>
        /// <param name="x">对象</param>
        /// <returns>是否成功</returns>
        public bool Delete(MbChart x)
        {
            bool bInTrans = false;

            try
            {
                BeginTrans(ref bInTrans);

                ClearValuesAndFilter();
                MainTable.SetFilter("ChartId", x.ChartId);
                if (!MainTable.Delete(true, 0, -1))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                // With no items the chart delete is committed at once.
                if(x.Items == null)
                {
                    return CommitTrans(ref bInTrans);
                }    

                // Only the items present in x.Items are passed to the item repository's Delete,
                // one at a time.
                foreach (MbChartItem v in x.Items)
                {
                    if (!m_oMbChartItemRep.Delete(v))
                    {
                        SetErr(m_oMbChartItemRep.ErrInfo);
                        return false;
                    }
                }

                return CommitTrans(ref bInTrans);
            }
            catch (System.Exception e)
            {
                this.SetErr("Error in MbChartRepository.Delete: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bInTrans);
            }
        }

        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }

        /// <summary>
        /// XMLToObject
        /// </summary>
        /// <param name="node">node</param>
        /// <param name="rtts">rtts</param>
        /// <param name="chartId">chartId</param>
        /// <param name="pageId">pageId</param>
        /// <returns>boolean</returns>
        public bool FromXml(XmlElement node,ESRtTables rtts,int pageId, ref int chartId)
        {
            // A null node means nothing to import and succeeds. Child elements named MbChart are
            // imported in document order; the first failure stops the loop, and chartId ends
            // holding the id of the last chart saved.
            if (node == null)
            {
                return true;
            }
            foreach (XmlElement v in node.ChildNodes)
            {
                if (v.Name != "MbChart")
                {
                    continue;
                }
                if (!this._FromXml(v, rtts,pageId,ref chartId))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// XMLToObject
        /// </summary>
        /// <param name="node">node</param>
        /// <param name="rtts">rtts</param>
        /// <param name="pageId">pageId</param>
        /// <param name="chartId">chartId</param>
        /// <returns></returns>
        public bool _FromXml(XmlElement node, ESRtTables rtts, int pageId, ref int chartId)
        {
            if (node == null)
            {
                return true;
            }
            Int32 tId = 0;
            string sRtName = node.GetAttribute("RtName");
            string sDtName = node.GetAttribute("DtName");

            // The chart's table is found by DtName, and its id becomes TabId; an unknown DtName
            // ends the import with an error before anything is saved.
            var oRttInfo = rtts.Item(sDtName);
            if (oRttInfo == null)
            {
                SetErr(sRtName +" not found.", CESEnum_ErrType.Customed);
                return false;
            }
            tId = oRttInfo.Id;

            MbChart x = new MbChart();
            // ChartId is reset to 0 and PageId comes from the argument, so an imported chart
            // always becomes a new row on the given page.
            x.ChartId = 0;
            x.PageId = pageId;
            // ShowTitle and Ind must be integers: GetAttribute returns an empty string for a
            // missing attribute and Int32.Parse throws on it, with no catch in this method;
            // Exchange uses TryParse, so a missing or non-numeric value gives 0.
            x.ShowTitle = Int32.Parse(node.GetAttribute("ShowTitle"));
            x.Title = node.GetAttribute("Title");
            x.TabId = tId;
            x.Type = node.GetAttribute("Type");
            x.Style = node.GetAttribute("Style");
            x.Ind = Int32.Parse(node.GetAttribute("Ind"));
            int iExchange;
            Int32.TryParse(node.GetAttribute("Exchange"), out iExchange);
            x.Exchange = iExchange;
           
            // A fresh item repository on the same state st converts the MbChartItems child into
            // listTemp against the same rtts before the chart is saved.
            XmlElement oXmlElement = (XmlElement)node.SelectSingleNode("MbChartItems");
            MbChartItemRepository oRep = new MbChartItemRepository(this.st);
            List<MbChartItem> listTemp = new List<MbChartItem>();
            if (!oRep.FromXml(oXmlElement, rtts, ref listTemp))
            {
                SetErr(oRep.ErrInfo);
                return false;
            }
            x.Items = listTemp;

            // Save writes chart and items together; on success the new ChartId is returned through
            // chartId.
            if (!this.Save(x))
            {
                return false;
            }
            chartId = x.ChartId;
            return true;
        }


        /// <summary>
        /// 返回一个Mb的xml
        /// </summary>
        /// <param name="chartId">chartId</param>
        /// <param name="rtts">Rt表集合</param>
        /// <returns>图表定义XML</returns>
        internal string ToXml_One(int chartId, ESRtTables rtts)
        {
            try
            {
                // The temporary MbChart element is only a container: the chart element from _ToXml
                // goes into an MbCharts element under it, and InnerXml then yields that MbCharts
                // element with the chart inside, the shape FromXml reads as its node.
                MbChart x = GetOne(chartId);

                XmlDocument oDoc = new XmlDocument();
                XmlElement oCharts = oDoc.CreateElement("MbChart");
                XmlElement oCharts1 = oDoc.CreateElement("MbCharts");

                // LoadXml replaces oDoc's content with the single chart element; the two wrapper
                // elements were created on oDoc but never added to it, so they survive the load
                // and share its owner document with the loaded element they adopt.
                oDoc.LoadXml(_ToXml(x, rtts));

                XmlElement oE = oDoc.DocumentElement;
                oCharts1.AppendChild(oE);
                oCharts.AppendChild(oCharts1);

                return oCharts.InnerXml;
            }
            catch (System.Exception e)
            {
                throw (e);
            }
        }

        private string _ToXml(MbChart x, ESRtTables rtts)
        {
            string sRtName = "";
            string sDtName = "";

            // When TabId is not in rtts, RtName and DtName are written as empty strings.
            if (rtts.ContainsId(x.TabId))
            {
                ESRtTable item = rtts.ItemById(x.TabId);
                sRtName = item.RtName;
                sDtName = item.Name;
            }

            XmlDocument oDocSub = new XmlDocument();
            // ChartId, PageId and TabId are not written: the table travels as RtName and DtName,
            // and the page comes from FromXml's pageId argument on import.
            XmlElement oMbChart = oDocSub.CreateElement("MbChart");
            oMbChart.SetAttribute("ShowTitle", x.ShowTitle.ToString());
            oMbChart.SetAttribute("Title", x.Title);
            oMbChart.SetAttribute("Type", x.Type);
            oMbChart.SetAttribute("Ind", x.Ind.ToString());
            oMbChart.SetAttribute("Style", x.Style);
            oMbChart.SetAttribute("Exchange", x.Exchange.ToString());
            oMbChart.SetAttribute("RtName", sRtName);
            oMbChart.SetAttribute("DtName", sDtName);

            MbChartItemRepository oMbChartItemRep = new MbChartItemRepository(this.st);
            // The item XML replaces the element's children, so the chart element's content is
            // exactly the item repository's output.
            oMbChart.InnerXml = oMbChartItemRep.ToXml(x.Items, rtts);

            return oMbChart.OuterXml;
        }

    }
}
