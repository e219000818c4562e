/*
 * Imports a mobile template from XML and stores it in ES_MbTmp, keyed by RtId. FromXml builds one
 * MbTmp from the node's attributes and converts its IndexDesc of table.field names into ids with
 * GetIndexSpec. It writes the template through Add, then hands the MbTables child node to
 * MbTableRepository.FromXml with the same rtId and rtts. Add and Delete each wrap one table
 * operation in a transaction and report failures through SetErr.
 */
using System;
using System.Xml;

namespace ES
{
    /// <summary>
    /// 移动端模板数据仓库
    /// </summary>
    public class MbTmpRepository : BOSet
    {
        protected override void Init_()
        {
            //主表
            MainTable.SetTableName("ES_MbTmp");
            MainTable.AddField("RtId", CLDBCommon.ESDataTypes.Varchar, "", "", 0, true);
            MainTable.AddField("Title", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            MainTable.AddField("IndexSpec", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            MainTable.AddField("IndexDesc", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            MainTable.AddField("OnlyShowCompletedFlds", CLDBCommon.ESDataTypes.Int, "", "", 0);
            MainTable.AddField("UpdTime", CLDBCommon.ESDataTypes.DateTime, "", "", 0);
        }

        public MbTmpRepository()
        {
            Init_();
        }

        public MbTmpRepository(CESTypeConnState st) : this()
        {
            Connect(st);
        }

        //业务方法
        private MbTmp _GetBO(int i = 0)
        {
            MbTmp r = new MbTmp();
            r.RtId= MainTable.GetFldValue<string>("RtId", i);
            r.Title = MainTable.GetFldValue<string>("Title", i);
            r.IndexSpec= MainTable.GetFldValue<string>("IndexSpec", i);
            r.IndexDesc = MainTable.GetFldValue<string>("IndexDesc", i);
            // Only a stored 1 reads as true, matching the 1 or 0 written by _SetBO.
            r.OnlyShowCompletedFlds = MainTable.GetFldValue<int>("OnlyShowCompletedFlds", i) == 1 ? true : false;
            return r;
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="x"></param>
        private void _SetBO(MbTmp x)
        {
            MainTable.SetFldValue("RtId", x.RtId);
            MainTable.SetFldValue("Title", x.Title);
            MainTable.SetFldValue("IndexSpec", x.IndexSpec);
            MainTable.SetFldValue("IndexDesc", x.IndexDesc);
            MainTable.SetFldValue("OnlyShowCompletedFlds", x.OnlyShowCompletedFlds?1: 0);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public bool Delete(string rtId)
        {
            bool trans = false;
            try
            {
                BeginTrans(ref trans);
                ClearValuesAndFilter();
                MainTable.SetFilter("rtId", rtId);
                // A false result returns before the commit, and EndTrans still runs in finally.
                if (!MainTable.Delete(true)) return false;
                return CommitTrans(ref trans);
            }
            catch (Exception err)
            {
                SetErr("Error in MbTmpRepository.Delete: " + err.Message);
                return false;
            }
            finally 
            { EndTrans(trans); }
        }

        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="x"></param>
        public bool Add(MbTmp x)
        {
            bool trans = false;
            try
            {
                BeginTrans(ref trans);
                ClearValuesAndFilter();
                _SetBO(x);
                // Add2DB is called on the main table directly, so its ErrInfo is copied up on
                // failure.
                if (!MainTable.Add2DB())
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                return CommitTrans(ref trans);
            }
            catch (Exception err)
            {
                SetErr("Error in MbTmpRepository.Add: " + err.Message);
                return false;
            }
            finally 
            { EndTrans(trans); }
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
            // A missing node succeeds with nothing written.
            if (node == null) return true;
            
            MbTmp tmp = new MbTmp();
            tmp.RtId = rtId;
            tmp.Title = node.GetAttribute("Title");
            tmp.IndexDesc = node.GetAttribute("IndexDesc");
            tmp.IndexSpec = GetIndexSpec(tmp.IndexDesc,rtts);
            // GetAttribute returns an empty string for a missing attribute, so int.Parse throws in
            // that case, and the exception is not caught here.
            tmp.OnlyShowCompletedFlds = (int.Parse(node.GetAttribute("OnlyShowCompleteFlds")) == 1);
            // If the template cannot be added, no tables are imported.
            if (!Add(tmp))
                return false;

            XmlElement tablesNode = (XmlElement)node.SelectSingleNode("MbTables");
            // The table repository is built on the same connection state st. A missing MbTables
            // node arrives as null, which MbTableRepository.FromXml treats as success.
            MbTableRepository mbTableRepo = new MbTableRepository(st);
            return mbTableRepo.FromXml(tablesNode, rtId, rtts);
        }

        /// <summary>
        /// 将IndexDesc的名称转为id:[表名.字段名]->< T表id.F字段id >
        /// </summary>
        /// <param name="indexDesc"></param>
        /// <param name="rtts"></param>
        /// <returns></returns>
        private string GetIndexSpec(string indexDesc, ESRtTables rtts)
        {
            if (string.IsNullOrEmpty(indexDesc))
                return "";

            string result = "";
            string[] strNames = indexDesc.Split(new char[] { ',' });
            string[] indexName;
            foreach (string strName in strNames)
            {
                // Each entry loses its outer characters and is split on the dot into a table name
                // and a field name, so it is expected to look like [Table.Field].
                indexName = strName.Substring(1, strName.Length - 2).Split(new char[] { '.' });
                // For example, take IndexDesc "[Orders.Amount]" where table Orders has id 2 and
                // its field Amount has id 9. The result is "<T2.F9>", and several entries are
                // joined with commas.
                foreach (ESRtTable rtt in rtts)
                {
                    if (rtt.Name == indexName[0])
                    {
                        // The table part is appended as soon as the table name matches, before the
                        // field loop runs. Only the first field with a matching name is added.
                        result += ",<T" + rtt.Id+".";
                        foreach (ESRtField field in rtt.Fields)
                        {
                            if (field.Name == indexName[1])
                            {
                                result += "F" + field.Id + ">";
                                break;
                            }
                        }
                    }
                }
            }
            // The leading comma of the first piece is removed.
            if (result != "")
                result = result.Substring(1);

            return result;
        }
    }
}
