/*
 * Runs before each operation and restores the SOAP header that SoapMessageProcessor saved in
 * session. The header is deserialized and assigned to the service instance's field named "header",
 * public or private. Without a saved header, the field keeps its default.
 */
using Microsoft.AspNetCore.Http;
using SoapCore.Extensibility;
using SoapCore.ServiceModel;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace EsWeb.WebService
{
    public class ServiceOperationTuner : IServiceOperationTuner
    {
        public void Tune(HttpContext httpContext, object serviceInstance, OperationDescription operation)
        {
            var header = httpContext.Session.GetString("header");
            if (!string.IsNullOrEmpty(header))
            {
                var serializer = new XmlSerializer(typeof(header), "http://www.dormero.com/");
                var h = (header)serializer.Deserialize(new StringReader(header));
                serviceInstance.GetType().GetField("header", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(serviceInstance, h);
            }
        }
    }
}
