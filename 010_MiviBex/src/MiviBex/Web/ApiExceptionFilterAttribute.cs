/*
 * Exception filter for API actions that logs the failing request, including its posted form
 * fields, and replaces the response with a fixed JSON failure object so the exception detail is
 * not returned to the caller.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Web;
using MiviBex.Common;

namespace MiviBex.Web;

public class ApiExceptionFilterAttribute:ExceptionFilterAttribute
{
    //写异常日志
    public override void OnException(ExceptionContext context)
    {
        //记录异常请求
        var request = context.HttpContext.Request;
        if (request is not null)
        {
            // Form is read only for POST requests with a form content type, because reading Form
            // for other content types throws inside this handler.
            var param = request.Method == HttpMethods.Post && request.HasFormContentType ? request.Form.ToString2() : "";
            LogHelper.Error("ApiExceptionFilter->param:" + param + ", request:" + context.HttpContext.Request.ToString2() + ", exception:" + context.Exception);
        }
        // The 500 is carried in the JSON body; the JsonResult itself sets no HTTP status code.
        context.Result = new JsonResult(new RetInfo { status=500,msg= "Request fail" });
        base.OnException(context);
    }
}
