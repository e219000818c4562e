using System.Collections.Generic;
using CLDBCommon;

namespace EsWeb.Utility
{
    /// <summary>
    /// The BI dashboards (ES_BIDashBoard, kept by the BI web app) that the portal links to.
    /// </summary>
    public static class BIHelper
    {
        /// <summary>Id and name of every dashboard in use (Status 1), by name.</summary>
        public static Dictionary<int, string> GetDashBoardList(CESTypeConnState st)
        {
            var list = new Dictionary<int, string>();
            var dba = DBHelper.CreateDba(st);
            var ps = new cESParams();
            ps.SetInt(0, "Status", 1);
            var rs = dba.SelectTable("ES_BIDashBoard", "ObjId,BoardName", ps, "BoardName");
            if (dba.errNumber != 0)
            {
                throw new System.Exception(dba.errDescription);
            }
            while (!rs.eof)
            {
                list[rs.get_fieldsInt(0)] = rs.get_fieldsText(1, "");
                rs.MoveNext();
            }
            return list;
        }
    }
}
