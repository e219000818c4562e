/*
 * Turns API outcomes into JSON HTTP responses. ApiResult serializes its own public fields with
 * Util._jsonSerializerSettings, which writes camel-case names and leaves out nulls, and it sets
 * the status code only when code is nonzero. code itself is never written to the body.
 * ApiException puts the code in parentheses before the message unless the code is -1.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;


namespace EsWeb
{
    public class ApiException : Exception
    {
        public ApiException(int code, string desc)
                : base(code == -1 ? desc : ("(" + code.ToString() + ") " + desc))
        {
        }
    }

    public class ApiResult : ActionResult
    {
        public int ret;
        public string msg;
        public object data;
        public string err;

        [JsonIgnore]
        public int code = 0;

        public override Task ExecuteResultAsync(ActionContext context)
        {
            if (this.code != 0)
            {
                context.HttpContext.Response.StatusCode = this.code;
            }

            context.HttpContext.Response.ContentType = "application/json";

            return context.HttpContext.Response.WriteAsync(JsonConvert.SerializeObject(this, Util._jsonSerializerSettings));
        }
    }
}
