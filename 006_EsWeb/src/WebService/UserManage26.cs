
/*
 * SOAP user-management operations that take and return JSON strings. Each method checks the header
 * credentials. On failure it returns EnableErr's failure reply for the same JSON; otherwise it
 * delegates to the matching UserManageCore method, which applies the change in every application
 * database.
 */
namespace EsWeb.WebService
{
    public class UserManage26 : IUserManage26
    {
        public string AddUser(string json)
        {
            if (!this.header.IsValid())
            {
                return m_oUserManage.EnableErr(json);
            }
            return m_oUserManage.AddUser(json);
        }
        public string UpdateUser(string json)
        {
            if (!this.header.IsValid())
            {
                return m_oUserManage.EnableErr(json);
            }
            return m_oUserManage.UpdateUser(json);
        }
        public string DeleteUser(string json)
        {
            if (!this.header.IsValid())
            {
                return m_oUserManage.EnableErr(json);
            }
            return m_oUserManage.DeleteUser(json);
        }
        public string DisableUser(string json)
        {
            if (!this.header.IsValid())
            {
                return m_oUserManage.EnableErr(json);
            }
            return m_oUserManage.DisableUser(json);
        }

        public string EnableUser(string json)
        {
            if (!this.header.IsValid())
            {
                return m_oUserManage.EnableErr(json);
            }
            return m_oUserManage.EnableUser(json);
        }

        /// <summary>
        /// Replaced on each request by ServiceOperationTuner through this field name.
        /// </summary>
        private header header = new header();
        private UserManageCore m_oUserManage = new UserManageCore();
    }
}
