/*
 * Exception type that is created from an IActionResult; it derives directly from Exception and
 * adds no members.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;

namespace MiviBex.Web;

public class HttpResponseException: Exception
{
    public HttpResponseException(IActionResult ret)
    {

    }
}
