/*
 * Renders a message page: it decodes the message and optional redirect URL from the view data,
 * writes a delayed redirect script only for relative or http/https URLs, and shows the message
 * HTML-encoded with the login wording turned into a link when allowed. IsNavigableUrl decides
 * whether the redirect script is emitted, and showLogin, set early, chooses how the login wording
 * is rendered.
 */
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using System.Text.Encodings.Web;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Help/Msg.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Help_Msg : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
  
    ViewBag.Title = MiviBex.Common.LangHelper.GetString("R65020", "");

#nullable restore
#line 11 "D:\MiviBex_DocHelper\CysaRia.Web\Views\Help\Msg.cshtml"
  
    // The message arrives URL-encoded; ViewBag.Msg is used when it has text, otherwise the
    // ViewData "Msg" entry is decoded instead.
    if (!String.IsNullOrWhiteSpace(ViewBag.Msg))
    {
        ViewBag.Msg = System.Web.HttpUtility.UrlDecode(ViewBag.Msg);
    }
    else
    {
        ViewBag.Msg = System.Web.HttpUtility.UrlDecode((dynamic)ViewData["Msg"]);
    }

    if (String.IsNullOrWhiteSpace(ViewBag.Url))
    {
        ViewBag.Url = ViewData["Url"];
    }

    // True when there is no ShowLoginUrl entry or the entry compares equal to the literal "1".
    bool showLogin = ViewData["ShowLoginUrl"] == null || ViewData["ShowLoginUrl"] == "1";

#line default
#line hidden
WriteLiteral("\r\n");

#line default
#line hidden
#nullable disable
#nullable restore
#line 31 "D:\MiviBex_DocHelper\CysaRia.Web\Views\Help\Msg.cshtml"
     // The redirect is written only for a non-blank URL that passes IsNavigableUrl, so a scheme
     // such as javascript: never reaches location.href.
     if (!String.IsNullOrWhiteSpace((string)ViewBag.Url) && IsNavigableUrl((string)ViewBag.Url))
    {
        

#line default
#line hidden
#nullable disable
WriteLiteral(@"    <script type=""text/javascript"">
        setTimeout(function () {
            window.location.href = '");
#nullable restore
#line 34 "D:\MiviBex_DocHelper\CysaRia.Web\Views\Help\Msg.cshtml"
                               // JavaScript-encoding keeps the URL inside the quoted string
                               // literal, and Html.Raw stops it from being HTML-encoded a second
                               // time.
                               Write(Html.Raw(JavaScriptEncoder.Default.Encode((string)ViewBag.Url)));

#line default
#line hidden
#nullable disable
WriteLiteral("\';\r\n        }, 3000);\r\n    </script>\r\n");
#nullable restore
#line 36 "D:\MiviBex_DocHelper\CysaRia.Web\Views\Help\Msg.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("<style>\r\nH2 a{\r\n    color: #28a3ef;\r\n}\r\n</style>\r\n");
#nullable restore
#line 42 "D:\MiviBex_DocHelper\CysaRia.Web\Views\Help\Msg.cshtml"
Write(MiviBex.Common.Scripts.Render(Url.Content("~/Scripts/jquery-3.7.1.js")));

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n<div class=\"sui-row\" style=\"width:50%;padding-left:10px;min-width:600px;margin:0 auto;" +
"\">\r\n    <div id=\"global-msg\" class=\"sui-msg msg-success msg-block msg-large remember\" style" +
"=\"display:block;\">\r\n        <div class=\"msg-con\" style=\"text-align:center;color:orange;\">\r\n " +
"           <h2>\r\n");
#nullable restore
#line 47 "D:\MiviBex_DocHelper\CysaRia.Web\Views\Help\Msg.cshtml"
                  
                    // The message is HTML-encoded first, so the login text is searched for in its
                    // encoded form and only the added anchor is raw markup.
                    string msgText = HtmlEncoder.Default.Encode((string)ViewBag.Msg);
                    string loginText = MiviBex.Common.LangHelper.GetString("R65134", "");
                    string encodedLogin = HtmlEncoder.Default.Encode(loginText);
                    if (showLogin)
                    {
                        // Each occurrence becomes a link; for example "Please Login again" with
                        // login text "Login" renders as "Please <a href='/Account/Login'>Login</a>
                        // again".
                        Write(Html.Raw(msgText.Replace(encodedLogin, "<a href='" + HtmlEncoder.Default.Encode(Url.Content("~/Account/Login")) + "'>" + encodedLogin + "</a>")));
                    }
                    else
                    {
                        // Without the link, each occurrence of the login text followed by a space
                        // loses that space.
                        Write(Html.Raw(msgText.Replace(HtmlEncoder.Default.Encode(loginText + " "), encodedLogin)));
                    }
                

#line default
#line hidden
#nullable disable
// The navbar is hidden when the page's frame count differs from its parent's, which indicates the
// page is shown inside a frame.
WriteLiteral("            </h2>\r\n        </div>\r\n    </div>\r\n</div>\r\n<script>\r\n    if (w" +
"indow.frames.length != parent.frames.length) {\r\n        $(\'.sui-navbar\').hide()" +
";\r\n    }   \r\n</script>");
        }
        #pragma warning restore 1998
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;

        private static bool IsNavigableUrl(string url)
        {
            string trimmed = url.Trim();
            int colon = trimmed.IndexOf(':');
            int delimiter = trimmed.IndexOfAny(new[] { '/', '?', '#' });
            if (colon < 0 || (delimiter >= 0 && delimiter < colon))
            {
                return true;
            }
            string scheme = trimmed.Substring(0, colon);
            return scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                || scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
        }
    }
}
#pragma warning restore 1591
