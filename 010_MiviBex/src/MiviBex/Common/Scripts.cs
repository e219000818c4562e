/*
 * Synchronous wrapper over the bundling library's script renderer; it blocks on RenderAsync and
 * returns the tags for the given bundle paths.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using static Karambolo.AspNetCore.Bundling.ViewHelpers.Scripts;

namespace MiviBex.Common;

public static class Scripts
{
    public static IHtmlContent Render(params string[] paths) 
    {
        return RenderAsync(paths).Result;
    }
}
