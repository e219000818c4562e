#pragma warning disable 1591
// The generated half of the precompiled _ToolZoom view that the commit lacks (written as Razor
// generates it for its sibling views): the injected helpers, and the assembly attributes through
// which MVC finds the four precompiled views.
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Help_Msg), @"mvc.1.0.view", @"/Views/Help/Msg.cshtml")]
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Analysis__CEColor), @"mvc.1.0.view", @"/Views/Analysis/_CEColor.cshtml")]
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Analysis__CEColorBg), @"mvc.1.0.view", @"/Views/Analysis/_CEColorBg.cshtml")]
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Analysis__ToolZoom), @"mvc.1.0.view", @"/Views/Analysis/_ToolZoom.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    internal sealed partial class Views_Analysis__ToolZoom
    {
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591
