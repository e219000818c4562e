using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Controllers
{
    /// <summary>
    /// Base of the system administration controller (SysAdminController), which works on the ESSystem
    /// database.
    /// </summary>
    public class SysManageController : BaseApiController
    {
        /// <summary>The departments of the application the session is on (null when they can't be read).</summary>
        protected List<ESDept> GetDeptList(string pId)
        {
            var repo = new ESDeptRepo();
            repo.Connect(thisConn.m_stateForBradeTix, "", "");
            var deptList = repo.GetList(-1, "");
            if (deptList == null)
                EchoError(repo);
            return deptList.ToList();
        }
    }
}
