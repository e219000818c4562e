namespace EsWeb.Controllers
{
    /// <summary>
    /// Base of the system administration controller (SysAdminController), which works on the ESSystem
    /// database; written from its caller.
    /// </summary>
    public class SysManageController : BaseApiController
    {
    }
}
