/*
 * Maps mobile-side table settings onto one ES_MbRtts row with its ES_MbRtfs field rows, and
 * imports them from XML. FromXml walks each child element and resolves its Title against the
 * runtime tables in rtts to get table and field ids. From these it builds an MbTable with its
 * MbField list and passes it to Add. Add clears the buffers, copies the object in through _SetBO
 * and _SetBO_Field, and writes the main row and its sub rows inside one transaction. GetIndexSpec
 * turns the bracketed field names in IndexDesc into bracketed field ids.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ES
{
    /// <summary>
    /// 移动端表格数据仓库
    /// </summary>
    public class MbTableRepository : BOSet
    {
        /// <summary>
        /// RttId is the key of the main table, while sub rows are keyed by RttId plus RtfId. The
        /// cascade foreign key ties ES_MbRtfs.RttId to the main RttId, so deleting a table row also
        /// removes its field rows.
        /// </summary>
        protected override void Init_()
        {
            //主表
            MainTable.SetTableName("ES_MbRtts", "");
            MainTable.AddField("RttId", CLDBCommon.ESDataTypes.Int, "", "", 0, true);
            MainTable.AddField("RtId", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            MainTable.AddField("Title", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            MainTable.AddField("ShowStyle", CLDBCommon.ESDataTypes.Int, "", "", 0);
            MainTable.AddField("IndexSpec", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            MainTable.AddField("IndexDesc", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            MainTable.AddField("SortNo", CLDBCommon.ESDataTypes.Int, "", "", 0);
            MainTable.AddField("R", CLDBCommon.ESDataTypes.Int, "", "", 0);
            MainTable.AddField("W", CLDBCommon.ESDataTypes.Int, "", "", 0);
            MainTable.AddField("UpdTime", CLDBCommon.ESDataTypes.DateTime, "", "", 0);
            //子表
            AddSubTable("ES_MbRtfs", "");
            AddFldInSub("ES_MbRtfs", "RttId", CLDBCommon.ESDataTypes.Int, "", "", 0, true);
            AddFldInSub("ES_MbRtfs", "RtfId", CLDBCommon.ESDataTypes.Int, "", "", 0, true);
            AddFldInSub("ES_MbRtfs", "Title", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            AddFldInSub("ES_MbRtfs", "SortNo", CLDBCommon.ESDataTypes.Int, "", "", 0);
            AddFldInSub("ES_MbRtfs", "IfHasExcelFunc", CLDBCommon.ESDataTypes.Int, "", "", 0);
            AddFldInSub("ES_MbRtfs", "R", CLDBCommon.ESDataTypes.Int, "", "", 0);
            AddFldInSub("ES_MbRtfs", "W", CLDBCommon.ESDataTypes.Int, "", "", 0);
            AddFldInSub("ES_MbRtfs", "UpdTime", CLDBCommon.ESDataTypes.DateTime, "", "", 0);
            AddFk("ES_MbRtfs", "RttId", "RttId", Enum_DelAction.cascade);
        }

        public MbTableRepository()
        {
            // Init_ must run before Connect or any read or write, because every field name used by
            // the methods below is registered there.
            Init_();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the schema is registered before Connect is
        /// called.
        /// </summary>
        public MbTableRepository(CESTypeConnState st) : this()
        {
            Connect(st);
        }

        //业务方法
        /// <summary>
        /// 新增Table
        /// </summary>
        /// <param name="x"></param>
        private void _SetBO(MbTable x)
        {
            // Only these main-table fields are copied; UpdTime is declared in the schema but this
            // method never sets it.
            MainTable.SetFldValue("RttId", x.RttId);//主键Id
            MainTable.SetFldValue("RtId", x.RtId);//实体Id
            MainTable.SetFldValue("Title", x.Title);//标题
            MainTable.SetFldValue("ShowStyle", x.ShowStyle);//展示形式，0卡片，1列表
            MainTable.SetFldValue("IndexSpec", x.IndexSpec);//索引,多个用逗号隔开
            MainTable.SetFldValue("IndexDesc", x.IndexDesc);//索引名称
            MainTable.SetFldValue("SortNo", x.SortNo);//排序
            MainTable.SetFldValue("R", x.R);//是否可读(0不可读，1角色可读，按角色区分，2角色可编辑)
            MainTable.SetFldValue("W", x.W);//是否可写(0不可写，1角色可写，按角色区分)

            //子表 添加所有字段
            int idx = 0;//序号
            // idx gives each field its own sub-table row in the order of x.Fields: the first
            // MbField fills row 0, the second row 1, and so on. FromXml always sets Fields, even
            // to an empty list, so this loop gets a list from that path.
            foreach (MbField item in x.Fields)
            {
                _SetBO_Field(item, idx);
                idx++;
            }
        }

        /// <summary>
        /// 添加字段
        /// </summary>
        /// <param name="x"></param>
        /// <param name="index"></param>
        private void _SetBO_Field(MbField x,int index=0)
        {
            // index selects which sub-table row to fill, and the sub table is looked up by name on
            // every call.
            BOTable tbl = SubTable("ES_MbRtfs");
            tbl.SetFldValue("RttId", x.RttId, index);
            tbl.SetFldValue("RtfId", x.RtfId, index);//实体字段Id
            tbl.SetFldValue("Title", x.Title, index);//标题
            tbl.SetFldValue("SortNo", x.SortNo, index);//排序
            tbl.SetFldValue("IfHasExcelFunc", x.IfHasExcelFunc, index);//是否支持Excel函数编写
            tbl.SetFldValue("R", x.R, index);//是否可读(0不可读，1角色可读，按角色区分，2角色可编辑)
            tbl.SetFldValue("W", x.W, index);//是否可写(0不可写，1角色可写，按角色区分)
        }

        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="x"></param>
        public bool Add(MbTable x)
        {
            // The same trans flag goes through BeginTrans and CommitTrans and reaches EndTrans in
            // finally. The early false return, the commit and the catch path therefore all pass
            // through EndTrans.
            bool trans = false;
            try
            {
                BeginTrans(ref trans);
                // The repository's tables are reused across calls, so clearing first keeps values
                // or filters left by an earlier call out of this insert.
                ClearValuesAndFilter();
                _SetBO(x);
                // On a false result the method returns without committing; the finally block still
                // calls EndTrans.
                if (!Add(true, "", true))
                {
                    return false;
                }
                return CommitTrans(ref trans);
            }
            catch (Exception err)
            {
                // Exceptions become an error message and a false result instead of being rethrown.
                SetErr("Error in MbTableRepository.Add: " + err.Message);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }

        /// <summary>
        /// 从xml加载配置
        /// </summary>
        /// <param name="node"></param>
        /// <param name="rtId"></param>
        /// <param name="rtts"></param>
        /// <returns></returns>
        public bool FromXml(XmlElement node, string rtId, ESRtTables rtts)
        {
            // A missing node means there is nothing to import, and the call succeeds.
            if (node == null) return true;
            foreach (XmlElement item in node.ChildNodes)
            {
                // Child elements whose Title is not a key in rtts are skipped silently.
                if (rtts.ContainsKey(item.GetAttribute("Title"))) 
                {
                    ESRtTable rtt = rtts.Item(item.GetAttribute("Title"));
                    int rttId = rtt.Id;
                    MbTable tbl = new MbTable();
                    tbl.RttId = rttId;
                    tbl.RtId = rtId;
                    tbl.Title = item.GetAttribute("Title");
                    // GetAttribute returns an empty string for a missing attribute, so int.Parse
                    // throws here and below when ShowStyle, SortNo, R or W is absent. FromXml does
                    // not catch that exception, so it reaches the caller.
                    tbl.ShowStyle =int.Parse(item.GetAttribute("ShowStyle"));
                    // IndexSpec is derived from IndexDesc using the table id resolved above, so
                    // both describe fields of the same table.
                    tbl.IndexSpec = GetIndexSpec(item.GetAttribute("IndexDesc"), rttId, rtts);
                    tbl.IndexDesc = item.GetAttribute("IndexDesc");
                    tbl.SortNo = int.Parse(item.GetAttribute("SortNo"));
                    tbl.R = int.Parse(item.GetAttribute("R"));
                    tbl.W = int.Parse(item.GetAttribute("W"));
                    List<MbField> fields = new List<MbField>();
                    // Fields is assigned before it is filled, so a table with no MbFields node or
                    // no matching fields is still added, just with no sub rows.
                    tbl.Fields = fields;
                    XmlElement fieldNode = (XmlElement)item.SelectSingleNode("MbFields");
                    if (fieldNode != null)
                    {
                        foreach (XmlElement field in fieldNode)
                        {
                            // Field elements are matched by Title against this table's field
                            // collection; the ones that do not match are dropped.
                            if (rtt.Fields.ContainsKey(field.GetAttribute("Title")))
                            {
                                int rtfId = rtt.Fields.Item(field.GetAttribute("Title")).Id;
                                MbField tblField = new MbField();
                                tblField.RttId = rttId;
                                tblField.RtfId = rtfId;
                                tblField.Title = field.GetAttribute("Title");
                                tblField.SortNo = int.Parse(field.GetAttribute("SortNo"));
                                tblField.IfHasExcelFunc = int.Parse(field.GetAttribute("IfHasExcelFunc")); 
                                tblField.R = int.Parse(field.GetAttribute("R"));
                                tblField.W = int.Parse(field.GetAttribute("W"));
                                fields.Add(tblField);
                            }
                        }
                    }
                    // Each table is written by its own Add call. The first failure stops the loop
                    // and returns false, and later elements are not imported.
                    if(!Add(tbl))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 将IndexDesc的名称转为id:[字段名]->< 字段id >
        /// </summary>
        /// <param name="indexDesc"></param>
        /// <param name="rttId"></param>
        /// <param name="rtts"></param>
        /// <returns></returns>
        private string GetIndexSpec(string indexDesc,int rttId,ESRtTables rtts)
        {
            // A null or empty IndexDesc yields an empty spec.
            if (string.IsNullOrEmpty(indexDesc))
                return "";

            string result = "";
            string[] strNames = indexDesc.Split(new char[] { ',' });
            string indexName;
            foreach (string strName in strNames)
            {
                // Each entry loses its first and last character, so it must be wrapped, as in
                // [Name]. For example, take IndexDesc "[Name],[Code]" where table rttId has field
                // Name with id 3 and field Code with id 7. The result is "<3>,<7>".
                indexName = strName.Substring(1, strName.Length - 2);
                // Every table in rtts is scanned for the one whose Id equals rttId. Only the first
                // field with a matching Name is used, and a name with no match adds nothing.
                foreach (ESRtTable rtt in rtts)
                {
                    if (rtt.Id == rttId)
                    {
                        foreach (ESRtField field in rtt.Fields)
                        {
                            if (field.Name == indexName)
                            {
                                result += ",<" + field.Id + ">";
                                break;
                            }
                        }
                    }
                }
            }
            // Every piece was appended with a leading comma, so the first comma is cut off.
            if (result != "")
                result = result.Substring(1);

            return result;
        }
    }
}
