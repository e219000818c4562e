// Message codes of the role log entries, in the role
// range (1200 + n) after the codes ESRoleRepo itself declares.
namespace VELTATRA
{
    public static class ErrCodesVeltaTra
    {
        public enum ErrCode
        {
            role_no_change_save = 1240,
            role_no_change_save_ins_upd = 1241,
            role_no_change_save_ins = 1242,
            role_no_change_save_upd = 1243,
            role_name_record_batch = 1244,
            role_name_record_single = 1245,
        }
    }
}
