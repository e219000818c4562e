/*
 * Synchronous wrapper that blocks on the bundling library's style RenderAsync for the given bundle
 * paths.
 */
using Microsoft.AspNetCore.Html;
using static Karambolo.AspNetCore.Bundling.ViewHelpers.Styles;

namespace MiviBex.Common;

public static class Styles
{
    public static IHtmlContent Render(params string[] paths) 
    {
        return RenderAsync(paths).Result;
    }
}
