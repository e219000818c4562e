/*
 * Saves the string form of the request's first SOAP header in session under "header" for
 * ServiceOperationTuner, then passes the message on. A request with no header leaves any earlier
 * session value in place.
 */
using Microsoft.AspNetCore.Http;
using SoapCore.Extensibility;
using System;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace EsWeb.WebService
{
    public class SoapMessageProcessor : ISoapMessageProcessor
    {
        public Task<Message> ProcessMessage(Message message, HttpContext context, Func<Message, Task<Message>> next)
        {
            if (message.Headers.Count > 0)
            {
                context.Session.SetString("header", message.Headers[0].ToString());
            }
            return next(message);
        }
    }
}
