/*
 * SOAP header carrying User and Password; IsValid defers to the shared ServiceConfig check.
 */
using SoapCore.ServiceModel;

namespace EsWeb.WebService
{
    public class header : SoapHeaderAttribute
    {
        public string User
        {
            get;set;
        }
        public string Password
        {
            get;set;
        }
        public bool IsValid()
        {
            return ServiceConfig.Config.Valid(this.User, this.Password);
        }
    }
}
