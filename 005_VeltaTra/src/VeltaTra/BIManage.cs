/*
 * Models BI data tables and analysis topics as plain objects and serializes them into nested XML
 * strings. Each list class derives from BOList<T>, walks its items through Count and Item(i), and
 * writes one element per item whose attributes hold that item's values. A nested list is first
 * serialized to a string by its own ToXml. That string is reparsed with LoadXml into the caller's
 * XmlDocument, and the parsed root is moved under the parent element, so the tree is built
 * bottom-up from string fragments. Most ids are written twice, as Name and Name_0, both taken from
 * the unsuffixed property, and each serialized boolean becomes "1" or "0".
 */
using System;
using Newtonsoft.Json;
using System.Data.Common;
using System.Data;
using System.Drawing;

using System.Net.NetworkInformation;




namespace VeltaTra
{
    #region BIMSG
    /// <summary>
    /// Pairs an integer status with a message string. It has no behaviour of its own, and its two
    /// public fields start as 0 and null until a caller sets them.
    /// </summary>
    public class BIMSG
    {
        public int status;
        public string msg;
    }
    #endregion

    #region ESBIChartColors
    /// <summary>
    /// 图表颜色组
    /// </summary>
    public class ESBIChartColors : BOList<ESBIChartColor>
    {
    }
    #endregion

    #region ESBIChartColor
    /// <summary>
    /// Per-field chart styling record held in public fields rather than properties. A new instance
    /// is a bar chart in the blue default colour, with AFId, AxisMaxVal and AxisIndex all 0, so the
    /// series sits on the leftmost axis unless AxisIndex is set to 1.
    /// </summary>
    public class ESBIChartColor
    {
        /// <summary>
        /// 字段映射ID
        /// </summary>
        public int AFId;
        /// <summary>
        /// 纵坐标刻度
        /// </summary>
        public int AxisMaxVal;
        /// <summary>
        /// 纵坐标所属轴的位置，取值0-最左侧，1-最右侧
        /// </summary>
        public int AxisIndex;
        /// <summary>
        /// 颜色(开发红色：#F62E36、警示橙色：#FFA454、安全绿色：#09CA4A、通知青色：#06A7E1、主题蓝色：#1299ec)
        /// </summary>
        public string Color = "#1299ec";
        /// <summary>
        /// 图表类型：bar-柱形图,column-条形图,pie-饼图,line-线图,area-面积图,multigauge-仪表图
        /// </summary>
        public string ChartType = "bar";
    }
    #endregion

    #region ESBITableReFlds
    /// <summary>
    /// 关联组的属性列表
    /// </summary>
    public class ESBITableReFlds : BOList<ESBITableReFld>
    {
        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // The document here only creates nodes: the BITableReFlds root is never added to doc,
            // and OuterXml on a detached element still renders the element together with all its
            // children.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlBITableReFlds = doc.CreateElement("BITableReFlds");
            System.Xml.XmlElement xmlBITableReFld = null;
            ESBITableReFld tablereFld = null;
            // Items are visited in index order, so the XML children follow the list order. An
            // empty list skips the loop and returns the self-closing root <BITableReFlds />.
            for (int i = 0; i < Count; i++)
            {
                tablereFld = Item(i);
                xmlBITableReFld = doc.CreateElement("BITableReFld");
                xmlBITableReFld.SetAttribute("LTableFldId", tablereFld.LTableFldId.ToString());
                // The _0 attribute is filled from LTableFldId, not from LTableFldId_0, so the two
                // attributes always carry the same number. For LTableFldId = 12 the element gets
                // LTableFldId="12" LTableFldId_0="12". ReId and RTableFldId below follow the same
                // pattern.
                xmlBITableReFld.SetAttribute("LTableFldId_0", tablereFld.LTableFldId.ToString());
                xmlBITableReFld.SetAttribute("ReId", tablereFld.ReId.ToString());
                xmlBITableReFld.SetAttribute("ReId_0", tablereFld.ReId.ToString());
                xmlBITableReFld.SetAttribute("RTableFldId", tablereFld.RTableFldId.ToString());
                xmlBITableReFld.SetAttribute("RTableFldId_0", tablereFld.RTableFldId.ToString());
                xmlBITableReFlds.AppendChild(xmlBITableReFld);
            }

            // Returning text rather than the element is what lets ESBITableRelations.ToXml, which
            // works with its own XmlDocument, reparse this list and attach it under each relation.
            return xmlBITableReFlds.OuterXml;
        }
    }
    #endregion

    #region ESBitableReFld
    /// <summary>
    /// One field pair of a table relation: a left-table field and a right-table field joined under
    /// relation ReId. Only the unsuffixed properties reach the XML, each written as both a plain
    /// attribute and a _0 attribute.
    /// </summary>
    public class ESBITableReFld
    {
        /// <summary>
        /// 左表字段ID
        /// </summary>
        public int LTableFldId { get; set; }
        /// <summary>
        /// ESBITableReFlds.ToXml does not read this property; the LTableFldId_0 attribute it writes
        /// takes the value of LTableFldId.
        /// </summary>
        public int LTableFldId_0 { get; set; } 
        /// <summary>
        /// 关联ID
        /// </summary>
        public int ReId { get; set; }
        public int ReId_0 { get; set; } 
        /// <summary>
        /// 右表字段ID
        /// </summary>
        public int RTableFldId { get; set; }
        public int RTableFldId_0 { get; set; }
    }
    #endregion

    #region ESBITableRelation
    /// <summary>
    /// 数据表关联关系属性列表
    /// </summary>
    public class ESBITableRelations : BOList<ESBITableRelation>
    {
        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // One XmlDocument both creates the BITableRelation elements and parses each relation's
            // field list. AppendChild only accepts nodes owned by the same document, so both jobs
            // must use this single instance.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlBITableRelations = doc.CreateElement("BITableRelations");
            System.Xml.XmlElement xmlBITableRelation = null;
            ESBITableRelation tableRelation = null;
            for (int i = 0; i < Count; i++)
            {
                tableRelation = Item(i);
                xmlBITableRelation = doc.CreateElement("BITableRelation");
                xmlBITableRelation.SetAttribute("LGroupId", tableRelation.LGroupId.ToString());
                xmlBITableRelation.SetAttribute("LGroupId_0", tableRelation.LGroupId.ToString());
                xmlBITableRelation.SetAttribute("LNodeId", tableRelation.LNodeId.ToString());
                xmlBITableRelation.SetAttribute("LNodeId_0", tableRelation.LNodeId.ToString());
                xmlBITableRelation.SetAttribute("ReId", tableRelation.ReId.ToString());
                xmlBITableRelation.SetAttribute("ReId_0", tableRelation.ReId.ToString());
                // ReType is the only value on this element without a _0 twin, so it appears once,
                // as its integer join code.
                xmlBITableRelation.SetAttribute("ReType", tableRelation.ReType.ToString());
                xmlBITableRelation.SetAttribute("RGroupId", tableRelation.RGroupId.ToString());
                xmlBITableRelation.SetAttribute("RGroupId_0", tableRelation.RGroupId.ToString());
                xmlBITableRelation.SetAttribute("RNodeId", tableRelation.RNodeId.ToString());
                xmlBITableRelation.SetAttribute("RNodeId_0", tableRelation.RNodeId.ToString());
                xmlBITableRelation.SetAttribute("TableId", tableRelation.TableId.ToString());
                xmlBITableRelation.SetAttribute("TableId_0", tableRelation.TableId.ToString());

                // LoadXml discards whatever doc held and parses the field list's XML string. A
                // null ReFldList makes this line throw NullReferenceException, and the rest of the
                // relation list is then not serialized.
                doc.LoadXml(tableRelation.ReFldList.ToXml());
                // AppendChild moves the parsed root out of doc into the relation element and
                // leaves doc without a root, so the next iteration's LoadXml starts clean. A
                // relation with two field pairs becomes <BITableRelation
                // ...><BITableReFlds><BITableReFld .../><BITableReFld
                // .../></BITableReFlds></BITableRelation>.
                xmlBITableRelation.AppendChild(doc.DocumentElement);

                xmlBITableRelations.AppendChild(xmlBITableRelation);
            }

            // Each BITableRelation carries exactly one BITableReFlds child, which is empty when
            // the relation has no field pairs.
            return xmlBITableRelations.OuterXml;
        }
    }
    /// <summary>
    /// 数据表关联关系
    /// </summary>
    public class ESBITableRelation
    {
        /// <summary>
        /// 关联组的属性列表
        /// </summary>
        public ESBITableReFlds ReFldList { get; set; }
        /// <summary>
        /// 编辑表关联关系的时候，左表的二级关联组ID
        /// </summary>
        public int LGroupId { get; set; }
        /// <summary>
        /// ESBITableRelations.ToXml does not read this property; the LGroupId_0 attribute comes
        /// from LGroupId. The other _0 properties of this class are handled the same way.
        /// </summary>
        public int LGroupId_0 { get; set; }
        /// <summary>
        /// 编辑表关联关系的时候，左表的三级关联组ID
        /// </summary>
        public int LNodeId { get; set; }
        public int LNodeId_0 { get; set; }
        /// <summary>
        /// 关联关系ID
        /// </summary>
        public int ReId { get; set; }
        public int ReId_0 { get; set; }
        /// <summary>
        /// 关联类型：0-左连接，1-内连接（默认）、2-右连接
        /// </summary>
        public int ReType { get; set; }
        /// <summary>
        /// 编辑表关联关系的时候，右表的二级关联组ID
        /// </summary>
        public int RGroupId { get; set; }
        public int RGroupId_0 { get; set; }
        /// <summary>
        /// 编辑表关联关系的时候，右表的三级关联组ID
        /// </summary>
        public int RNodeId { get; set; }
        public int RNodeId_0 { get; set; }
        /// <summary>
        /// 关联到的数据表ID
        /// </summary>
        public int TableId { get; set; }
        public int TableId_0 { get; set; }
    }
    #endregion

    #region ESBITableReNode

    /// <summary>
    /// 数据表三级关联组列表
    /// </summary>
    public class ESBITableReNodes : BOList<ESBITableReNode>
    {
        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // This list has no nested child list, so doc only acts as the factory for the
            // BITableReNode elements and is never reloaded.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlBITableReNodes = doc.CreateElement("BITableReNodes");
            System.Xml.XmlElement xmlBITableReNode = null;
            ESBITableReNode tablereNode = null;
            for (int i = 0; i < Count; i++)
            {
                tablereNode = Item(i);
                xmlBITableReNode = doc.CreateElement("BITableReNode");

                xmlBITableReNode.SetAttribute("GroupId", tablereNode.GroupId.ToString());
                xmlBITableReNode.SetAttribute("GroupId_0", tablereNode.GroupId.ToString());
                // Margin is a string set directly as the attribute value. Special XML characters
                // in it are escaped when OuterXml renders the element, not here.
                xmlBITableReNode.SetAttribute("Margin", tablereNode.Margin);
                xmlBITableReNode.SetAttribute("NodeId", tablereNode.NodeId.ToString());
                xmlBITableReNode.SetAttribute("NodeId_0", tablereNode.NodeId.ToString());
                xmlBITableReNode.SetAttribute("NodeTableId", tablereNode.NodeTableId.ToString());
                xmlBITableReNode.SetAttribute("NodeTableId_0", tablereNode.NodeTableId.ToString());
                xmlBITableReNode.SetAttribute("TableId", tablereNode.TableId.ToString());
                xmlBITableReNode.SetAttribute("TableId_0", tablereNode.TableId.ToString());

                xmlBITableReNodes.AppendChild(xmlBITableReNode);
            }

            // The root holds one BITableReNode per item, in list order, and each node carries its
            // GroupId, NodeId, NodeTableId and TableId in both plain and _0 form.
            return xmlBITableReNodes.OuterXml;
        }
    }
    /// <summary>
    /// 数据表三级关联组
    /// </summary>
    public class ESBITableReNode
    {
        /// <summary>
        /// 所属的二级关联组ID
        /// </summary>
        public int GroupId { get; set; }
        public int GroupId_0 { get; set; }
        /// <summary>
        /// 边缘
        /// </summary>
        public string Margin { get; set; }
        /// <summary>
        /// 节点ID
        /// </summary>
        public int NodeId { get; set; }
        public int NodeId_0 { get; set; }
        /// <summary>
        /// 本节点数据表ID
        /// </summary>
        public int NodeTableId { get; set; }
        public int NodeTableId_0 { get; set; }
        /// <summary>
        /// 下级关联到的数据表ID
        /// </summary>
        public int TableId { get; set; }
        public int TableId_0 { get; set; }
    }
    #endregion

    #region ESBITableReGroup
    /// <summary>
    /// 数据表二级关联组列表
    /// </summary>
    public class ESBITableReGroups : BOList<ESBITableReGroup>
    {
        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // A flat list like the relation nodes: no child lists are reparsed, so every
            // BITableReGroup element has attributes only.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlBITableReGroups = doc.CreateElement("BITableReGroups");
            System.Xml.XmlElement xmlBITableReGroup = null;
            ESBITableReGroup tableReGroup = null;
            for (int i = 0; i < Count; i++)
            {
                tableReGroup = Item(i);
                xmlBITableReGroup = doc.CreateElement("BITableReGroup");

                // FilterCond and RuleSpec are free text passed straight to SetAttribute.
                // Characters such as <, & or quotes are escaped when OuterXml is produced, so a
                // condition like a<5 & b>2 comes back unchanged after LoadXml.
                xmlBITableReGroup.SetAttribute("FilterCond", tableReGroup.FilterCond);
                xmlBITableReGroup.SetAttribute("GroupId", tableReGroup.GroupId.ToString());
                xmlBITableReGroup.SetAttribute("GroupId_0", tableReGroup.GroupId.ToString());
                xmlBITableReGroup.SetAttribute("Margin", tableReGroup.Margin);
                xmlBITableReGroup.SetAttribute("RuleSpec", tableReGroup.RuleSpec);
                xmlBITableReGroup.SetAttribute("TableId", tableReGroup.TableId.ToString());
                xmlBITableReGroup.SetAttribute("TableId_0", tableReGroup.TableId.ToString());

                xmlBITableReGroups.AppendChild(xmlBITableReGroup);
            }

            // An empty group list yields <BITableReGroups />, which ESBITable.ToXml still appends
            // as a child of the table element.
            return xmlBITableReGroups.OuterXml;
        }
    }
    /// <summary>
    /// 数据表二级关联组
    /// </summary>
    public class ESBITableReGroup
    {
        /// <summary>
        /// 过滤条件
        /// </summary>
        public string FilterCond { get; set; }
        /// <summary>
        /// 关联组ID
        /// </summary>
        public int GroupId { get; set; }
        public int GroupId_0 { get; set; }
        /// <summary>
        /// 边缘
        /// </summary>
        public string Margin { get; set; }
        /// <summary>
        /// 规则说明
        /// </summary>
        public string RuleSpec { get; set; }
        /// <summary>
        /// 关联到的数据表ID
        /// </summary>
        public int TableId { get; set; }
        public int TableId_0 { get; set; }
    }
    #endregion

    #region ESBITableLogicFld
    /// <summary>
    /// 逻辑汇总字段列表
    /// </summary>
    public class ESBITableLogicFlds : BOList<ESBITableLogicFld>
    {
        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // Flat list of source-to-destination field mappings; each item becomes one
            // BITableLogicFld element with attributes only.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlBITableLogicFlds = doc.CreateElement("BITableLogicFlds");
            System.Xml.XmlElement xmlBITableLogicFld = null;
            ESBITableLogicFld tableLogicFld = null;
            for (int i = 0; i < Count; i++)
            {
                tableLogicFld = Item(i);
                xmlBITableLogicFld = doc.CreateElement("BITableLogicFld");
                // Source and destination field ids are written per item, each twice. An item with
                // SrcTableFldId 3 and DesTableFldId 9 gets DesTableFldId="9" DesTableFldId_0="9"
                // ... SrcTableFldId="3" SrcTableFldId_0="3".
                xmlBITableLogicFld.SetAttribute("DesTableFldId", tableLogicFld.DesTableFldId.ToString());
                xmlBITableLogicFld.SetAttribute("DesTableFldId_0", tableLogicFld.DesTableFldId.ToString());
                xmlBITableLogicFld.SetAttribute("LogicId", tableLogicFld.LogicId.ToString());
                xmlBITableLogicFld.SetAttribute("LogicId_0", tableLogicFld.LogicId.ToString());
                xmlBITableLogicFld.SetAttribute("SrcTableFldId", tableLogicFld.SrcTableFldId.ToString());
                xmlBITableLogicFld.SetAttribute("SrcTableFldId_0", tableLogicFld.SrcTableFldId.ToString());

                xmlBITableLogicFlds.AppendChild(xmlBITableLogicFld);
            }

            return xmlBITableLogicFlds.OuterXml;
        }
    }
    /// <summary>
    /// 逻辑汇总字段
    /// </summary>
    public class ESBITableLogicFld
    {
        /// <summary>
        /// 目标表数据表字段ID
        /// </summary>
        public int DesTableFldId { get; set; }
        public int DesTableFldId_0 { get; set; }
        /// <summary>
        /// 逻辑ID
        /// </summary>
        public int LogicId { get; set; }
        public int LogicId_0 { get; set; }
        /// <summary>
        /// 源数据表字段ID
        /// </summary>
        public int SrcTableFldId { get; set; }
        public int SrcTableFldId_0 { get; set; }
    }
    #endregion

    #region ESBITableLogic
    /// <summary>
    /// 逻辑汇总数据表列表
    /// </summary>
    public class ESBITableLogics : BOList<ESBITableLogic>
    {

        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // A single document creates the BITableLogic elements and also parses each logic's
            // field list, so the parsed roots share an owner with the elements they are appended
            // to.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlBITableLogics = doc.CreateElement("BITableLogics");
            System.Xml.XmlElement xmlBITableLogic = null;
            ESBITableLogic tableLogic = null;
            for (int i = 0; i < Count; i++)
            {
                tableLogic = Item(i);
                xmlBITableLogic = doc.CreateElement("BITableLogic");

                xmlBITableLogic.SetAttribute("DesTableId", tableLogic.DesTableId.ToString());
                xmlBITableLogic.SetAttribute("DesTableId_0", tableLogic.DesTableId.ToString());
                xmlBITableLogic.SetAttribute("LogicId", tableLogic.LogicId.ToString());
                xmlBITableLogic.SetAttribute("LogicId_0", tableLogic.LogicId.ToString());
                xmlBITableLogic.SetAttribute("SrcTableId", tableLogic.SrcTableId.ToString());
                xmlBITableLogic.SetAttribute("SrcTableId_0", tableLogic.SrcTableId.ToString());
                xmlBITableLogic.SetAttribute("TableId", tableLogic.TableId.ToString());
                xmlBITableLogic.SetAttribute("TableId_0", tableLogic.TableId.ToString());
                // The logic's field list is parsed into doc and moved under this element, one
                // level below the logic's own attributes. A null FldList throws
                // NullReferenceException here.
                doc.LoadXml(tableLogic.FldList.ToXml());
                xmlBITableLogic.AppendChild(doc.DocumentElement);

                xmlBITableLogics.AppendChild(xmlBITableLogic);
            }

            // The returned XML has the shape <BITableLogics><BITableLogic
            // ...><BITableLogicFlds>...</BITableLogicFlds></BITableLogic>...</BITableLogics>, with
            // one logic element per list item.
            return xmlBITableLogics.OuterXml;
        }
    }

    /// <summary>
    /// 逻辑汇总数据表
    /// </summary>
    public class ESBITableLogic
    {

        /// <summary>
        /// 逻辑汇总字段列表
        /// </summary>
        public ESBITableLogicFlds FldList { get; set; }

        /// <summary>
        /// 目标表数据表ID
        /// </summary>
        public int DesTableId { get; set; }
        public int DesTableId_0 { get; set; }
        /// <summary>
        /// 逻辑ID
        /// </summary>
        public int LogicId { get; set; }
        public int LogicId_0 { get; set; }
        /// <summary>
        /// 源数据表ID
        /// </summary>
        public int SrcTableId { get; set; }
        public int SrcTableId_0 { get; set; }

        /// <summary>
        /// Serialized as the TableId and TableId_0 attributes of BITableLogic, next to the source
        /// and destination table ids.
        /// </summary>
        public int TableId { get; set; }
        public int TableId_0 { get; set; }
    }
    #endregion


    #region ESBITableWmMatch
    /// <summary>
    /// 地图匹配列表
    /// </summary>
    public class ESBITableGeoMatchs : BOList<ESBITableGeoMatch>
    {
        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // Flat list of geo matches that ESBITableFields.ToXml nests under each BITableField
            // element.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlBITableGeoMatchs = doc.CreateElement("BITableGeoMatchs");
            System.Xml.XmlElement xmlBITableGeoMatch = null;
            ESBITableGeoMatch wmMatch = null;
            for (int i = 0; i < Count; i++)
            {
                wmMatch = Item(i);
                xmlBITableGeoMatch = doc.CreateElement("BITableGeoMatch");

                // GeoId and UserGeoName are written once each. Only TableFldId gets the paired _0
                // attribute.
                xmlBITableGeoMatch.SetAttribute("GeoId", wmMatch.GeoId.ToString());
                xmlBITableGeoMatch.SetAttribute("TableFldId", wmMatch.TableFldId.ToString());
                xmlBITableGeoMatch.SetAttribute("TableFldId_0", wmMatch.TableFldId.ToString());
                xmlBITableGeoMatch.SetAttribute("UserGeoName", wmMatch.UserGeoName);

                xmlBITableGeoMatchs.AppendChild(xmlBITableGeoMatch);
            }

            // An empty match list returns <BITableGeoMatchs />, which still becomes a child of its
            // field element.
            return xmlBITableGeoMatchs.OuterXml;
        }
    }

    /// <summary>
    /// 数据表地图匹配
    /// </summary>
    public class ESBITableGeoMatch
    {
        /// <summary>
        /// 地图ID
        /// </summary>
        public int GeoId { get; set; }
        /// <summary>
        /// 数据表字段ID
        /// </summary>
        public int TableFldId { get; set; }
        public int TableFldId_0 { get; set; }
        /// <summary>
        /// 地图区名称
        /// </summary>
        public string UserGeoName { get; set; }
    }
    #endregion

    #region ESBITableField
    /// <summary>
    /// 数据表字段列表
    /// </summary>
    public class ESBITableFields : BOList<ESBITableField>
    {
        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // The document creates the field elements and also parses each field's geo-match list,
            // so every parsed root can be appended to a field element owned by the same document.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlBITableFields = doc.CreateElement("BITableFields");
            System.Xml.XmlElement xmlBITableField = null;
            ESBITableField tableField = null;
            for (int i = 0; i < Count; i++)
            {
                tableField = Item(i);
                xmlBITableField = doc.CreateElement("BITableField");

                xmlBITableField.SetAttribute("CalFormula", tableField.CalFormula);
                xmlBITableField.SetAttribute("FldId", tableField.FldId.ToString());
                xmlBITableField.SetAttribute("FldId_0", tableField.FldId.ToString());
                // GeoType, OrderNum and SumMode are integer codes written once each, with no _0
                // twin.
                xmlBITableField.SetAttribute("GeoType", tableField.GeoType.ToString());
                xmlBITableField.SetAttribute("OrderNum", tableField.OrderNum.ToString());
                xmlBITableField.SetAttribute("Rename", tableField.Rename);
                xmlBITableField.SetAttribute("SrcReNodeId", tableField.SrcReNodeId.ToString());
                xmlBITableField.SetAttribute("SrcReNodeId_0", tableField.SrcReNodeId.ToString());
                xmlBITableField.SetAttribute("SrcTableFldId", tableField.SrcTableFldId.ToString());
                xmlBITableField.SetAttribute("SrcTableFldId_0", tableField.SrcTableFldId.ToString());
                xmlBITableField.SetAttribute("SumMode", tableField.SumMode.ToString());
                xmlBITableField.SetAttribute("TableFldId", tableField.TableFldId.ToString());
                xmlBITableField.SetAttribute("TableFldId_0", tableField.TableFldId.ToString());
                xmlBITableField.SetAttribute("TableId", tableField.TableId.ToString());
                xmlBITableField.SetAttribute("TableId_0", tableField.TableId.ToString());

                // DtName and FldName are set after the id attributes, so they appear last among
                // the attributes of the field element.
                xmlBITableField.SetAttribute("DtName", tableField.DtName);
                xmlBITableField.SetAttribute("FldName", tableField.FldName);

                // Every field gets a BITableGeoMatchs child, which is empty when the field has no
                // matches. A null BITableGeoMatchList throws NullReferenceException before this
                // field is appended.
                doc.LoadXml(tableField.BITableGeoMatchList.ToXml());
                xmlBITableField.AppendChild(doc.DocumentElement);

                xmlBITableFields.AppendChild(xmlBITableField);
            }

            // Each BITableField element holds its attributes followed by exactly one
            // BITableGeoMatchs child.
            return xmlBITableFields.OuterXml;
        }
    }

    /// <summary>
    /// 数据表字段
    /// </summary>
    public class ESBITableField
    {
        /// <summary>
        /// 计算公式
        /// </summary>
        public string CalFormula { get; set; }
        /// <summary>
        /// 字段ID
        /// </summary>
        public int FldId { get; set; }
        public int FldId_0 { get; set; }
        /// <summary>
        /// 地理类型：<br/>
        /// 0-省市县区多级的单层4级节点地图<br/>
        /// 1-省市县区街道多级的单层5级节点地图<br/>
        /// 2-省市地区多级的单层3级节点地图
        /// </summary>
        public int GeoType { get; set; }
        /// <summary>
        /// 序号
        /// </summary>
        public int OrderNum { get; set; }
        /// <summary>
        /// 重命名
        /// </summary>
        public string Rename { get; set; }
        /// <summary>
        /// 源关联节点ID
        /// </summary>
        public int SrcReNodeId { get; set; }
        public int SrcReNodeId_0 { get; set; }
        /// <summary>
        /// 源数据表字段ID（用作关联、逻辑汇总字段的父节点）
        /// </summary>
        public int SrcTableFldId { get; set; }
        public int SrcTableFldId_0 { get; set; }
        /// <summary>
        /// 汇总方式：0-求和，1-计数，2-最小值，3-最大值，4-平均值（默认），5-加权平均
        /// </summary>
        public int SumMode { get; set; }
        /// <summary>
        /// 数据表字段ID
        /// </summary>
        public int TableFldId { get; set; }
        public int TableFldId_0 { get; set; }

        /// <summary>
        /// 数据表ID
        /// </summary>
        public int TableId { get; set; }
        public int TableId_0 { get; set; }
        /// <summary>
        /// 数据表地图匹配
        /// </summary>
        public ESBITableGeoMatchs BITableGeoMatchList { get; set; }
        /// <summary>
        /// 数据表名称（VO用）
        /// </summary>
        public string DtName { get; set; }
        /// <summary>
        /// 实体字段名，属性名大写（VO用）
        /// </summary>
        public string FldName { get; set; }
    }
    #endregion
     
    #region ESBITable
    /// <summary>
    /// 数据表列表
    /// </summary>
    public class ESBITables : BOList<ESBITable>
    {
        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // Each table is serialized by ESBITable.ToXml, which builds its tree in a separate
            // XmlDocument. Reparsing that string here is what allows the table element to be
            // appended under BITables, because a node owned by another document cannot be appended
            // directly.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlBITables = doc.CreateElement("BITables");

            for (int i = 0; i < Count; i++)
            {
                ESBITable table = Item(i);
                // A null entry in the list throws NullReferenceException on this call, and so does
                // a table whose five child lists are not all set.
                doc.LoadXml(table.ToXml());
                // Moving the root out of doc leaves doc empty, so the next table's LoadXml does
                // not collide with the previous one.
                xmlBITables.AppendChild(doc.DocumentElement);
            }

            return xmlBITables.OuterXml;
        }
    }

    /// <summary>
    /// 数据表
    /// </summary>
    public class ESBITable
    {
        /// <summary>
        /// Plain field that starts as false. ToXml does not write it, so its value is not part of
        /// the XML form.
        /// </summary>
        public bool ExistsInDB = false;
        /// <summary>
        /// 数据表字段列表
        /// </summary>
        public ESBITableFields FieldList { get; set; }

        /// <summary>
        /// 是否内建：0-用户建立表，1-内建表
        /// </summary>
        public int BuiltIn { get; set; }
        /// <summary>
        /// 所属分类ID
        /// </summary>
        public int ClassId { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 创建人
        /// </summary>
        public string CreateUser { get; set; }
        /// <summary>
        /// 创建人ID
        /// </summary>
        public int CreateUserId { get; set; }
        /// <summary>
        /// 查询的数据视图的名称
        /// </summary>
        public string DataView { get; set; }
        /// <summary>
        /// 0-自定义数据源,1-单表，2-两表全连接，3-左连接，4-右连接，5-二表内连接，10-链接数据库
        /// </summary>
        public int DBType { get; set; }

        /// <summary>
        /// 数据源ID
        /// </summary>
        public int DtId { get; set; }

        /// <summary>
        /// 过滤条件
        /// </summary>
        public string FilterCond { get; set; }

        /// <summary>
        /// 是否生成数据视图：1-是，0-否
        /// </summary>
        public bool GenDataView { get; set; }

        /// <summary>
        /// 识别ID
        /// </summary>
        public int ObjId { get; set; }
        /// <summary>
        /// 规则说明
        /// </summary>
        public string RuleSpec { get; set; }
        /// <summary>
        /// 数据表ID
        /// </summary>
        public int TableId { get; set; }
        /// <summary>
        /// ToXml does not read this property; the TableId_0 attribute is filled from TableId.
        /// </summary>
        public int TableId_0 { get; set; }
        /// <summary>
        /// 数据表名
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// 逻辑汇总数据表列表
        /// </summary>
        public ESBITableLogics LogicsList { get; set; }
        /// <summary>
        /// 数据表二级关联组列表
        /// </summary>
        public ESBITableReGroups ReGroupsList { get; set; }
        /// <summary>
        /// 数据表三级关联组列表
        /// </summary>
        public ESBITableReNodes ReNodesList { get; set; }
        /// <summary>
        /// 数据表关联关系列表
        /// </summary>
        public ESBITableRelations RelationsList { get; set; }

        /// <summary>
        /// 实体类全名
        /// </summary>
        public string ClassFullName { get; set; }

        /// <summary>
        /// 转化成XML
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // Only part of the table's state is written: ClassId, CreateTime, CreateUser,
            // CreateUserId, DtId, ObjId and ExistsInDB do not appear on the BITable element.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlTable = doc.CreateElement("BITable");
            xmlTable.SetAttribute("BuiltIn", BuiltIn.ToString());
            xmlTable.SetAttribute("DataView", DataView);
            xmlTable.SetAttribute("DBType", DBType.ToString());
            xmlTable.SetAttribute("FilterCond", FilterCond);
            // The boolean is mapped to "1" or "0" instead of .NET's "True" or "False" text, which
            // matches the 1/0 meaning given for this flag.
            xmlTable.SetAttribute("GenDataView", GenDataView == true ? "1" : "0");
            xmlTable.SetAttribute("RuleSpec", RuleSpec);
            xmlTable.SetAttribute("TableName", TableName);
            xmlTable.SetAttribute("ClassFullName", ClassFullName);
            xmlTable.SetAttribute("TableId", TableId.ToString());
            xmlTable.SetAttribute("TableId_0", TableId.ToString());

            // The five child lists are appended in a fixed order: fields, logics, relation groups,
            // relation nodes, relations. Before each LoadXml, doc is empty again because the
            // previous AppendChild moved its root into xmlTable. A null list among the five throws
            // NullReferenceException and stops the whole table.
            doc.LoadXml(FieldList.ToXml());
            xmlTable.AppendChild(doc.DocumentElement);

            doc.LoadXml(LogicsList.ToXml());
            xmlTable.AppendChild(doc.DocumentElement);

            doc.LoadXml(ReGroupsList.ToXml());
            xmlTable.AppendChild(doc.DocumentElement);

            doc.LoadXml(ReNodesList.ToXml());
            xmlTable.AppendChild(doc.DocumentElement);

            doc.LoadXml(RelationsList.ToXml());
            xmlTable.AppendChild(doc.DocumentElement);

            // A table with one field and empty other lists renders as <BITable
            // ...><BITableFields><BITableField ...><BITableGeoMatchs
            // /></BITableField></BITableFields><BITableLogics /><BITableReGroups /><BITableReNodes
            // /><BITableRelations /></BITable>.
            return xmlTable.OuterXml;
        }
    }
    #endregion
       
    #region ESBIAnalyseFilter
    /// <summary>
    /// 分析过滤条件
    /// </summary>
    public class ESBIAnalyseFilter
    {
        /// <summary>
        /// 主题ID
        /// </summary>
        public int CId { get; set; }
        public int CId_0 { get; set; }
        /// <summary>
        /// 过滤条件
        /// </summary>
        public string FilterCond { get; set; }

        /// <summary>
        /// 规则说明
        /// </summary>
        public string RuleSpec { get; set; }

        /// <summary>
        /// 转化成xml
        /// </summary>
        ///<returns></returns>
        public string ToXml()
        {
            // The filter is a single element with no children. CId is written as both CId and
            // CId_0, and the CId_0 property is not read.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlAnalyseFilter = doc.CreateElement("AnalyseFilter");
            xmlAnalyseFilter.SetAttribute("CId", CId.ToString());
            xmlAnalyseFilter.SetAttribute("CId_0", CId.ToString());
            xmlAnalyseFilter.SetAttribute("FilterCond", FilterCond);
            xmlAnalyseFilter.SetAttribute("RuleSpec", RuleSpec);
            // FilterCond and RuleSpec are escaped by the XML writer when rendered, so any
            // condition text reaches the caller as well-formed XML.
            return xmlAnalyseFilter.OuterXml;
        }
    }
    #endregion

    #region ESBIAnalyseFld
    /// <summary>
    /// 分析字段列表
    /// </summary>
    public class ESBIAnalyseFlds : BOList<ESBIAnalyseFld>
    {

        /// <summary>
        /// 转化成xml
        /// </summary>
        ///<returns></returns>
        public string ToXml()
        {
            // Flat list: each analysis field becomes one AnalyseFld element with attributes only,
            // in list order.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlAnalyseFlds = doc.CreateElement("AnalyseFlds");
            System.Xml.XmlElement xmlAnalyseFld = null;
            ESBIAnalyseFld analyseFld = null;
            for (int i = 0; i < Count; i++)
            {
                analyseFld = Item(i);
                xmlAnalyseFld = doc.CreateElement("AnalyseFld");

                xmlAnalyseFld.SetAttribute("AFId", analyseFld.AFId.ToString());
                xmlAnalyseFld.SetAttribute("AFId_0", analyseFld.AFId.ToString());
                // Axis, DateGroupType, FastCalMode, FormatNum, FormatType, OrderNum, OrderType,
                // Status and SumMode are written once each as integer codes. Only AFId, CId,
                // DrillId and TableFldId get _0 twins.
                xmlAnalyseFld.SetAttribute("Axis", analyseFld.Axis.ToString());
                xmlAnalyseFld.SetAttribute("CId", analyseFld.CId.ToString());
                xmlAnalyseFld.SetAttribute("CId_0", analyseFld.CId.ToString());
                // The value goes through int.ToString, so a DateGroupType of -1 is written as the
                // text -1 and a value of 2 as 2.
                xmlAnalyseFld.SetAttribute("DateGroupType", analyseFld.DateGroupType.ToString());
                // The drill marker is copied unchanged, so a field used for drilling keeps its -1
                // in both DrillId and DrillId_0.
                xmlAnalyseFld.SetAttribute("DrillId", analyseFld.DrillId.ToString());
                xmlAnalyseFld.SetAttribute("DrillId_0", analyseFld.DrillId.ToString());
                xmlAnalyseFld.SetAttribute("FastCalMode", analyseFld.FastCalMode.ToString());
                xmlAnalyseFld.SetAttribute("FormatNum", analyseFld.FormatNum.ToString());
                // FormatPrefix, FormatSuffix, FormatUnit, Rename and Styles are strings set as
                // given, with escaping left to OuterXml.
                xmlAnalyseFld.SetAttribute("FormatPrefix", analyseFld.FormatPrefix);
                xmlAnalyseFld.SetAttribute("FormatSuffix", analyseFld.FormatSuffix);
                xmlAnalyseFld.SetAttribute("FormatType", analyseFld.FormatType.ToString());
                xmlAnalyseFld.SetAttribute("FormatUnit", analyseFld.FormatUnit);
                xmlAnalyseFld.SetAttribute("OrderNum", analyseFld.OrderNum.ToString());
                xmlAnalyseFld.SetAttribute("OrderType", analyseFld.OrderType.ToString());
                xmlAnalyseFld.SetAttribute("Rename", analyseFld.Rename);
                xmlAnalyseFld.SetAttribute("Status", analyseFld.Status.ToString());
                xmlAnalyseFld.SetAttribute("Styles", analyseFld.Styles);
                xmlAnalyseFld.SetAttribute("SumMode", analyseFld.SumMode.ToString());
                xmlAnalyseFld.SetAttribute("TableFldId", analyseFld.TableFldId.ToString());
                xmlAnalyseFld.SetAttribute("TableFldId_0", analyseFld.TableFldId.ToString());
                // ThousandSymbol is written as "1" for true and "0" for false, the same encoding
                // this model uses for every boolean it serializes.
                xmlAnalyseFld.SetAttribute("ThousandSymbol", analyseFld.ThousandSymbol == true ? "1" : "0");

                xmlAnalyseFlds.AppendChild(xmlAnalyseFld);
            }

            return xmlAnalyseFlds.OuterXml;
        }
    }

    /// <summary>
    /// 分析字段
    /// </summary>
    public class ESBIAnalyseFld
    {
        /// <summary>
        /// 字段映射ID
        /// </summary>
        public int AFId { get; set; }
        public int AFId_0 { get; set; }
        /// <summary>
        /// X轴刻度显示位置：0-顶部，1-底部
        /// </summary>
        public int Axis { get; set; }
        /// <summary>
        /// 主题ID
        /// </summary>
        public int CId { get; set; }
        public int CId_0 { get; set; }
        /// <summary>
        /// 日期分组方式：0-年（orderNum的值是4位的年度数字）、1-年月（orderNum的值是6位的年份加月份数字，如201802）、
        /// 2-年月日（orderNum的值是8位的年份加月份加天数字，如20180201）、3-特定值（orderNum的值是聚合的值）、-1-不分组
        /// </summary>
        public int DateGroupType { get; set; }
        /// <summary>
        /// 下钻ID，当且仅当当前字段被用来下钻时设置为-1，否则设置为0
        /// </summary>
        public int DrillId { get; set; }
        public int DrillId_0 { get; set; }
        /// <summary>
        /// 快速计算方式：0-不快速计算，1-同期值，2-环比，3-环比%，4-行占比，5-列占比，6-同比，7-同比%，8-排名，9-列占比%，10-/全局和
        /// </summary>
        public int FastCalMode { get; set; }
        /// <summary>
        /// 格式化小数点后数位
        /// </summary>
        public int FormatNum { get; set; }
        /// <summary>
        /// 前缀
        /// </summary>
        public string FormatPrefix { get; set; }
        /// <summary>
        /// 格式化后缀
        /// </summary>
        public string FormatSuffix { get; set; }
        /// <summary>
        /// 格式化类型：0-按千格式化，1-按万格式化，2-按百万格式化，3-按千万格式化，4-按亿格式化，5-百分数格式化，6-无格式化
        /// </summary>
        public int FormatType { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public string FormatUnit { get; set; }
        /// <summary>
        /// 顺序序号
        /// </summary>
        public int OrderNum { get; set; }
        /// <summary>
        /// 排序方式：0-按字段值正序排, 1-按字段值倒序排, 2-按值正序排, 3-按值倒序排
        /// </summary>
        public int OrderType { get; set; }
        /// <summary>
        /// 重命名
        /// </summary>
        public string Rename { get; set; }
        /// <summary>
        /// 状态：0-关闭，1-可用
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// 样式
        /// </summary>
        public string Styles { get; set; }
        /// <summary>
        /// 汇总方式：0-求和，1-计数，2-最小值，3-最大值，4-平均值，5-加权平均
        /// </summary>
        public int SumMode { get; set; }
        /// <summary>
        /// 数据表字段ID
        /// </summary>
        public int TableFldId { get; set; }
        public int TableFldId_0 { get; set; }
        /// <summary>
        /// 千位分隔符:true-显示，false-不显示
        /// </summary>
        public bool ThousandSymbol { get; set; }
    }
    #endregion

    #region ESBIAnalyseDrill
    /// <summary>
    /// 分析主题使用的下钻方案
    /// </summary>
    public class ESBIAnalyseDrills : BOList<ESBIAnalyseDrill>
    {
        /// <summary>
        /// 转化成xml
        /// </summary>
        ///<returns></returns>
        public string ToXml()
        {
            // Flat list of drill schemes; each item becomes one AnalyseDrill element that carries
            // its whole configuration as attributes.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlAnalyseDrills = doc.CreateElement("AnalyseDrills");
            System.Xml.XmlElement xmlAnalyseDrill = null;
            ESBIAnalyseDrill analyseDrill = null;
            for (int i = 0; i < Count; i++)
            {
                analyseDrill = Item(i);
                xmlAnalyseDrill = doc.CreateElement("AnalyseDrill");

                // Auto is written as "1" for true and "0" for false.
                xmlAnalyseDrill.SetAttribute("Auto", analyseDrill.Auto == true ? "1" : "0");
                xmlAnalyseDrill.SetAttribute("CId", analyseDrill.CId.ToString());
                xmlAnalyseDrill.SetAttribute("CId_0", analyseDrill.CId.ToString());
                // CodeRange is free text written unchanged, so both its LIKE-prefixed form and its
                // numeric form reach the XML exactly as stored.
                xmlAnalyseDrill.SetAttribute("CodeRange", analyseDrill.CodeRange);
                xmlAnalyseDrill.SetAttribute("CodeShowTableFldId", analyseDrill.CodeShowTableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("CodeShowTableFldId_0", analyseDrill.CodeShowTableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("CodeTableFldId", analyseDrill.CodeTableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("CodeTableFldId_0", analyseDrill.CodeTableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("DrillId", analyseDrill.DrillId.ToString());
                xmlAnalyseDrill.SetAttribute("DrillId_0", analyseDrill.DrillId.ToString());
                xmlAnalyseDrill.SetAttribute("KeyParentTableFldId", analyseDrill.KeyParentTableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("KeyParentTableFldId_0", analyseDrill.KeyParentTableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("KeyShowTableFldId", analyseDrill.KeyShowTableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("KeyShowTableFldId_0", analyseDrill.KeyShowTableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("KeyTableFldId", analyseDrill.KeyTableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("KeyTableFldId_0", analyseDrill.KeyTableFldId.ToString());
                // The four level name fields are each written as a plain and a _0 attribute, both
                // taken from the unsuffixed property, so four levels produce eight attributes.
                xmlAnalyseDrill.SetAttribute("Level1TableFldId", analyseDrill.Level1TableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("Level1TableFldId_0", analyseDrill.Level1TableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("Level2TableFldId", analyseDrill.Level2TableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("Level2TableFldId_0", analyseDrill.Level2TableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("Level3TableFldId", analyseDrill.Level3TableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("Level3TableFldId_0", analyseDrill.Level3TableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("Level4TableFldId", analyseDrill.Level4TableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("Level4TableFldId_0", analyseDrill.Level4TableFldId.ToString());
                xmlAnalyseDrill.SetAttribute("Name", analyseDrill.Name);
                xmlAnalyseDrill.SetAttribute("StdId", analyseDrill.StdId.ToString());
                xmlAnalyseDrill.SetAttribute("StdId_0", analyseDrill.StdId.ToString());
                xmlAnalyseDrill.SetAttribute("StdName", analyseDrill.StdName);
                // StdType is an enum. Casting it to int writes its numeric code, such as 10,
                // rather than the member name that calling ToString on the enum would produce.
                xmlAnalyseDrill.SetAttribute("StdType", ((int)analyseDrill.StdType).ToString());
                // Type is written once, as its integer drill-mode code.
                xmlAnalyseDrill.SetAttribute("Type", analyseDrill.Type.ToString());

                xmlAnalyseDrills.AppendChild(xmlAnalyseDrill);
            }

            return xmlAnalyseDrills.OuterXml;
        }
    }

    /// <summary>
    /// 分析主题使用的下钻方案
    /// </summary>
    public class ESBIAnalyseDrill
    {
        /// <summary>
        /// 自动判断真下钻是否可以深入下去
        /// </summary>
        public bool Auto { get; set; }
        /// <summary>
        /// 主题ID
        /// </summary>
        public int CId { get; set; }
        public int CId_0 { get; set; }
        /// <summary>
        /// 数据范围：LIKE开头时表示二级码标字段的路径字段，大于0时表示二级码标字段的级次开关字段
        /// </summary>
        public string CodeRange { get; set; }
        /// <summary>
        /// 路径展示字段
        /// </summary>
        public int CodeShowTableFldId { get; set; }
        public int CodeShowTableFldId_0 { get; set; }
        /// <summary>
        /// 二级码标字段
        /// </summary>
        public int CodeTableFldId { get; set; }
        public int CodeTableFldId_0 { get; set; }
        /// <summary>
        /// 下钻ID
        /// </summary>
        public int DrillId { get; set; }
        public int DrillId_0 { get; set; }
        /// <summary>
        /// 真下钻节点父键ID，值为空表示检索该节点的数据行入口
        /// </summary>
        public int KeyParentTableFldId { get; set; }
        public int KeyParentTableFldId_0 { get; set; }
        /// <summary>
        /// 真下钻节点名称字段
        /// </summary>
        public int KeyShowTableFldId { get; set; }
        public int KeyShowTableFldId_0 { get; set; }
        /// <summary>
        /// 真下钻节点键ID，值为空表示检索该节点的数据行入口
        /// </summary>
        public int KeyTableFldId { get; set; }
        public int KeyTableFldId_0 { get; set; }
        /// <summary>
        /// 第一级名称字段
        /// </summary>
        public int Level1TableFldId { get; set; }
        public int Level1TableFldId_0 { get; set; }
        /// <summary>
        /// 第二级名称字段
        /// </summary>
        public int Level2TableFldId { get; set; }
        public int Level2TableFldId_0 { get; set; }
        /// <summary>
        /// 第三级名称字段
        /// </summary>
        public int Level3TableFldId { get; set; }
        public int Level3TableFldId_0 { get; set; }
        /// <summary>
        /// 第四级名称字段
        /// </summary>
        public int Level4TableFldId { get; set; }
        public int Level4TableFldId_0 { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 代码标准ID，如果该ID大于0，则采用StdCode联系，并从StdTable、StdFld获取数据，
        /// NodeFld--被标值对应的字段号（StdType==1、111、5时无需此项）
        /// ValFld---标值对应的字段号
        /// NodeAlias--代替NodeFld和ValFld的显示别名
        /// </summary>
        public int StdId { get; set; }
        public int StdId_0 { get; set; }
        /// <summary>
        /// 代码标准名称
        /// </summary>
        public string StdName { get; set; }
        /// <summary>
        /// 代码类型：0-无代码集，采用嵌套分层类型，1-一级列表代码集，10-二级列表代码集，20-三级列表代码集，30-四级列表代码集，-1-二级码标，
        /// 2-一级树型代码集（父ID独立分列），20-二级树型代码集（父ID独立分列），5-一级树型代码集（父ID嵌套分列）57-二级树型代码集（父ID嵌套分列）
        /// </summary>
        public CESEnum_StdType StdType { get; set; }
        /// <summary>
        /// 下钻方式 1-列表代码集自动多层下钻  11-树集合代码集自动多层下钻  10-列表代码集手工层级数下钻  110-树集合代码集手工层级数下钻
        /// </summary>
        public int Type { get; set; }
    }
    #endregion


    #region ESBILinkages
    /// <summary>
    /// 分析关联集列表
    /// </summary>
    public class ESBILinkages : BOList<ESBILinkage>
    {

        /// <summary>
        /// 转化成xml
        /// </summary>
        ///<returns></returns>
        public string ToXml()
        {
            // Each Linkage element is created in this document, and the same document parses the
            // optional manual list, so the nodes stay under one owner.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlLinkages = doc.CreateElement("Linkages");
            System.Xml.XmlElement xmlLinkage = null;
            ESBILinkage linkage = null;
            for (int i = 0; i < Count; i++)
            {
                linkage = Item(i);
                xmlLinkage = doc.CreateElement("Linkage");
                // Auto is written as "1" or "0", like the other booleans here.
                xmlLinkage.SetAttribute("Auto", linkage.Auto == true ? "1" : "0");
                xmlLinkage.SetAttribute("CId", linkage.CId.ToString());
                xmlLinkage.SetAttribute("CId_0", linkage.CId.ToString());
                xmlLinkage.SetAttribute("DesCId", linkage.DesCId.ToString());
                xmlLinkage.SetAttribute("DesCId_0", linkage.DesCId.ToString());
                // ManualList is the only nested list whose ToXml call is guarded by a null check.
                // A linkage without one becomes a Linkage element with attributes and no children,
                // instead of throwing.
                if (linkage.ManualList != null)
                {
                    // ESBILinkAgeManuals.ToXml in turn nests each manual's field list, so the
                    // output chain is Linkage > LinkAgeManuals > LinkAgeManual > LinkAgeManualFlds
                    // > LinkAgeManualFld.
                    doc.LoadXml(linkage.ManualList.ToXml());
                    xmlLinkage.AppendChild(doc.DocumentElement);
                }
                xmlLinkages.AppendChild(xmlLinkage);
            }

            return xmlLinkages.OuterXml;
        }
    }

    /// <summary>
    /// 分析关联集
    /// </summary>
    public class ESBILinkage
    {
        /// <summary>
        /// 自动关联：false-采用系统自动关联，true-采用手工关联集关系
        /// </summary>
        public bool Auto { get; set; }
        /// <summary>
        /// 主钻主题主键
        /// </summary>
        public int CId { get; set; }
        /// <summary>
        /// ESBILinkages.ToXml does not read this property; the CId_0 attribute is filled from CId.
        /// </summary>
        public int CId_0 { get; set; }
        /// <summary>
        /// 次钻主题主键
        /// </summary>
        public int DesCId { get; set; }
        public int DesCId_0 { get; set; }
        /// <summary>
        /// 手工关联集列表
        /// </summary>
        public ESBILinkAgeManuals ManualList { get; set; }
    }
    #endregion

    #region ESBILinkAgeManual
    /// <summary>
    /// 主次钻手工关联
    /// </summary>
    public class ESBILinkAgeManuals : BOList<ESBILinkAgeManual>
    {

        /// <summary>
        /// 转化成xml
        /// </summary>
        ///<returns></returns>
        public string ToXml()
        {
            // A single document creates the manual elements and also parses each manual's field
            // list, so the parsed roots can be appended here.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlLinkAgeManuals = doc.CreateElement("LinkAgeManuals");
            System.Xml.XmlElement xmlLinkAgeManual = null;
            ESBILinkAgeManual linkAgeManual = null;
            for (int i = 0; i < Count; i++)
            {
                linkAgeManual = Item(i);
                xmlLinkAgeManual = doc.CreateElement("LinkAgeManual");

                xmlLinkAgeManual.SetAttribute("ActionAFId", linkAgeManual.ActionAFId.ToString());
                xmlLinkAgeManual.SetAttribute("ActionAFId_0", linkAgeManual.ActionAFId.ToString());
                // ActionType is written once as its integer code, and ManualName once as text. The
                // remaining ids are written in plain and _0 form.
                xmlLinkAgeManual.SetAttribute("ActionType", linkAgeManual.ActionType.ToString());
                xmlLinkAgeManual.SetAttribute("CId", linkAgeManual.CId.ToString());
                xmlLinkAgeManual.SetAttribute("CId_0", linkAgeManual.CId.ToString());
                xmlLinkAgeManual.SetAttribute("DesChildCId", linkAgeManual.DesChildCId.ToString());
                xmlLinkAgeManual.SetAttribute("DesChildCId_0", linkAgeManual.DesChildCId.ToString());
                xmlLinkAgeManual.SetAttribute("DesCId", linkAgeManual.DesCId.ToString());
                xmlLinkAgeManual.SetAttribute("DesCId_0", linkAgeManual.DesCId.ToString());
                xmlLinkAgeManual.SetAttribute("ManualId", linkAgeManual.ManualId.ToString());
                xmlLinkAgeManual.SetAttribute("ManualId_0", linkAgeManual.ManualId.ToString());
                xmlLinkAgeManual.SetAttribute("ManualName", linkAgeManual.ManualName);

                // The field list is not null-checked, so a manual with a null FldList throws
                // NullReferenceException even though its parent ManualList was checked.
                doc.LoadXml(linkAgeManual.FldList.ToXml());
                xmlLinkAgeManual.AppendChild(doc.DocumentElement);

                xmlLinkAgeManuals.AppendChild(xmlLinkAgeManual);
            }

            // Each LinkAgeManual element ends with exactly one LinkAgeManualFlds child, which is
            // empty when the manual has no fields.
            return xmlLinkAgeManuals.OuterXml;
        }
    }

    /// <summary>
    /// 主次钻手工关联
    /// </summary>
    public class ESBILinkAgeManual
    {
        /// <summary>
        /// 主次钻手工关联字段列表
        /// </summary>
        public ESBILinkAgeManualFlds FldList { get; set; }

        /// <summary>
        /// 行为列ID
        /// </summary>
        public int ActionAFId { get; set; }
        public int ActionAFId_0 { get; set; }
        /// <summary>
        /// 操作类型：0-跳转(当前表按行为列关联,单表查询)，1-超级过滤(虚拟表过滤) ，10-超级展开(虚拟表过滤+关联当前表，作为下级的侧边栏)，2-多表关联（折线和柱线图专用多表查询）,20-汇总上移，21-同级展开，22-统级同级展开
        /// </summary>
        public int ActionType { get; set; }
        /// <summary>
        /// 主钻主题主键
        /// </summary>
        public int CId { get; set; }
        public int CId_0 { get; set; }
        /// <summary>
        /// 目标数据表的关联ID
        /// </summary>
        public int DesChildCId { get; set; }
        public int DesChildCId_0 { get; set; }
        /// <summary>
        /// 次钻主题主键
        /// </summary>
        public int DesCId { get; set; }
        public int DesCId_0 { get; set; }
        /// <summary>
        /// 手工关联集ID
        /// </summary>
        public int ManualId { get; set; }
        public int ManualId_0 { get; set; }
        /// <summary>
        /// 手工关联集名称
        /// </summary>
        public string ManualName { get; set; }
    }
    #endregion

    #region ESBILinkAgeManualFld
    /// <summary>
    /// 主次钻手工关联字段列表
    /// </summary>
    public class ESBILinkAgeManualFlds : BOList<ESBILinkAgeManualFld>
    {

        /// <summary>
        /// 转化成xml
        /// </summary>
        ///<returns></returns>
        public string ToXml()
        {
            // Flat list at the bottom of the linkage chain; its elements have attributes only and
            // no further nesting.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement xmlLinkAgeManualFlds = doc.CreateElement("LinkAgeManualFlds");
            System.Xml.XmlElement xmlLinkAgeManualFld = null;
            ESBILinkAgeManualFld linkAgeManualFld = null;
            for (int i = 0; i < Count; i++)
            {
                linkAgeManualFld = Item(i);
                xmlLinkAgeManualFld = doc.CreateElement("LinkAgeManualFld");
                // A source field id, a destination field id and the owning manual id are written
                // per item, each twice, so TableFldId 5 gives TableFldId="5" TableFldId_0="5".
                xmlLinkAgeManualFld.SetAttribute("DesTableFldId", linkAgeManualFld.DesTableFldId.ToString());
                xmlLinkAgeManualFld.SetAttribute("DesTableFldId_0", linkAgeManualFld.DesTableFldId.ToString());
                xmlLinkAgeManualFld.SetAttribute("ManualId", linkAgeManualFld.ManualId.ToString());
                xmlLinkAgeManualFld.SetAttribute("ManualId_0", linkAgeManualFld.ManualId.ToString());
                xmlLinkAgeManualFld.SetAttribute("TableFldId", linkAgeManualFld.TableFldId.ToString());
                xmlLinkAgeManualFld.SetAttribute("TableFldId_0", linkAgeManualFld.TableFldId.ToString());
                xmlLinkAgeManualFlds.AppendChild(xmlLinkAgeManualFld);
            }

            // An empty field list returns <LinkAgeManualFlds />, which the calling manual still
            // appends as its child.
            return xmlLinkAgeManualFlds.OuterXml;
        }
    }

    /// <summary>
    /// 主次钻手工关联字段
    /// </summary>
    public class ESBILinkAgeManualFld
    {

        /// <summary>
        /// 目标表关联字段ID
        /// </summary>
        public int DesTableFldId { get; set; }
        /// <summary>
        /// ESBILinkAgeManualFlds.ToXml does not read this property; the DesTableFldId_0 attribute
        /// comes from DesTableFldId.
        /// </summary>
        public int DesTableFldId_0 { get; set; }
        /// <summary>
        /// 手工关联集字段ID
        /// </summary>
        public int ManualId { get; set; }
        public int ManualId_0 { get; set; }
        /// <summary>
        /// 数据表字段ID
        /// </summary>
        public int TableFldId { get; set; }
        public int TableFldId_0 { get; set; }
    }
    #endregion
}
