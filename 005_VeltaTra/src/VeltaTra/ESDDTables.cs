/*
 * Data dictionary containers. CESType_DDTable describes one database object by name, type, schema
 * and catalog. DDTables is a list of those, and DDColumns is a list of CESType_DDColumn with no
 * members of its own.
 */
using CLDBCommon;
namespace VeltaTra
{
    public class CESType_DDTable
    {
        /// <summary>
        /// 表 名
        /// </summary>
        public string Name = "";
        /// <summary>
        /// 类型
        /// </summary>
        public string type = "";
        /// <summary>
        /// 模式
        /// </summary>
        public string schem = "";
        /// <summary>
        /// 目录
        /// </summary>
        public string catalog = "";
    }

    /// <summary>
    /// 数据字典表
    /// </summary>
    public class DDTables : BOList<CESType_DDTable>
    {
        /// <summary>
        /// Builds a descriptor from the strings and appends it. Schema and catalog default to empty
        /// strings.
        /// </summary>
        public void Add(string name, string objType, string schem = "", string catalog = "")
        {
            CESType_DDTable dt = new CESType_DDTable();
            dt.Name = name;
            dt.type = objType;
            dt.schem = schem;
            dt.catalog = catalog;

            base.Add(dt);
        }
    }

    public class DDColumns : BOList<CESType_DDColumn>
    {

    }
}
