/*
 * Renders a single-colour picker fragment. It reads the selColor request value, then writes a
 * stylesheet, four colour scripts, a form with one labelled input, and an inline script that turns
 * that input into a spectrum picker preset to the requested colour. The request value reaches the
 * browser only inside a JavaScript string literal, after the encoding step just before that
 * literal. Output order matters, because the plugin scripts must be written before the inline
 * script that calls them.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using MiviBex.Common;

    /// <summary>
    /// Keys the class to /Views/Analysis/_CEColor.cshtml, the path by which the view engine locates
    /// this partial.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Views/Analysis/_CEColor.cshtml")]
    internal sealed class Views_Analysis__CEColor : MiviBex.Web.PageBase
    {
        /// <summary>
        /// Writes the whole fragment in one pass, in source order. Its only inputs are the request
        /// value and the localized strings.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Read before any output because the inline script needs it. If this comes back null,
            // the encoding step further down substitutes an empty string.
            var selColor = ConvertHelper.ToString(Request["selColor"]);

            WriteLiteral("<link rel=\"stylesheet\" type=\"text/css\"");
            // The last argument says one value follows. That value is not marked literal, so the
            // resolved URL is HTML-encoded as it is written between the quotes.
            BeginWriteAttribute("href", " href=\"", 227, "\"", 277, 1);
            // Url.Content replaces the leading ~ with the application base path; under base path
            // /app this becomes /app/Styles/color-spectrum.css.
            WriteAttributeValue("", 234, Url.Content("~/Styles/color-spectrum.css"), 234, 43, false);
            EndWriteAttribute();
            WriteLiteral(@">
<style>
.sp-container, .sp-replacer, .sp-replacer:hover, .sp-replacer.sp-active {
    border: solid 1px #dddddd;
    color: #111;
}
</style>
<script type='text/javascript'");
            BeginWriteAttribute("src", " src='", 458, "'", 502, 1);
            WriteAttributeValue("", 464, Url.Content("~/Scripts/color-toc.js"), 464, 38, false);
            EndWriteAttribute();
            WriteLiteral(@"></script>
<script type='text/javascript'");
            BeginWriteAttribute("src", " src='", 545, "'", 594, 1);
            WriteAttributeValue("", 551, Url.Content("~/Scripts/color-prettify.js"), 551, 43, false);
            EndWriteAttribute();
            WriteLiteral(@"></script>
<script type=""text/javascript""");
            // These are plain blocking script tags, so they run in the order written.
            // color-spectrum.js therefore exists before the inline script calls .spectrum.
            BeginWriteAttribute("src", " src=\"", 637, "\"", 686, 1);
            WriteAttributeValue("", 643, Url.Content("~/Scripts/color-spectrum.js"), 643, 43, false);
            EndWriteAttribute();
            WriteLiteral(@"></script>
<script type='text/javascript'");
            BeginWriteAttribute("src", " src='", 729, "'", 774, 1);
            WriteAttributeValue("", 735, Url.Content("~/Scripts/color-docs.js"), 735, 39, false);
            EndWriteAttribute();
            WriteLiteral(@"></script>
<form id=""postForm"">
    <div class=""sui-row"" style=""margin-top:3px;height:290px;"">
        <div class=""content sui-form"" style=""padding-left:10px;overflow: hidden;color:black;background-color:white"">
            <div class=""control-group"">");
            Write(Html.Raw2(LangHelper.GetString("R65251","")));
            WriteLiteral(@": 
                <input class=""chose-color"" />               
            </div>
");
            WriteLiteral(@"        </div>    
    </div>
</form>
<script>
    var selColor = '");
            Write(Html.Raw(JavaScriptEncoder.Default.Encode(selColor ?? string.Empty)));
            WriteLiteral(@"';
   
$(function () {
    var opts = {
        allowEmpty: true,
        color: selColor,
        showInput: true,
        containerClassName: ""full-spectrum"",
        showInitial: false,
        showAlpha: true,
        showPalette: true,
        showSelectionPalette: true,
        maxPaletteSize: 10,
        preferredFormat: ""hex"",
        localStorageKey: ""spectrum.demo"",
        move: function (color) {
            updateBorders(color);
        },
        show: function () {
        },
        beforeShow: function () {
        },
        hide: function (color) {
            updateBorders(color);
            $('.sp-container').removeClass('sp-hidden');
        }
    };
    var func = function () { $('.sp-dd').click(); $('.sp-alpha-handle').attr('title', '");
            // func runs 500 ms after the picker is created. It opens the dropdown, sets this
            // localized tooltip on the alpha handle and clicks the preview swatch.
            Write(Html.Raw2(LangHelper.GetString("R65317","")));
            WriteLiteral(@"'); $("".sp-preview-inner"").click(); };

   // if (bg == 0) {
        opts.showSelectionPalette = true;
        opts.palette = [
               [""rgb(0, 0, 0)"", ""rgb(67, 67, 67)"", ""rgb(102, 102, 102)"", ""rgb(153, 153, 153)"",""rgb(183, 183, 183)"",
               ""rgb(204, 204, 204)"", ""rgb(217, 217, 217)"", ""rgb(239, 239, 239)"", ""rgb(243, 243, 243)"", ""rgb(255, 255, 255)"",
               ""rgb(152, 0, 0)"", ""rgb(255, 0, 0)"", ""rgb(255, 153, 0)"", ""rgb(255, 255, 0)"", ""rgb(0, 255, 0)"",
               ""rgb(0, 255, 255)"", ""rgb(74, 134, 232)"", ""rgb(0, 0, 255)"", ""rgb(153, 0, 255)"", ""rgb(255, 0, 255)"",
               ""rgb(230, 184, 175)"", ""rgb(244, 204, 204)"", ""rgb(252, 229, 205)"", ""rgb(255, 242, 204)"", ""rgb(217, 234, 211)"",
               ""rgb(208, 224, 227)"", ""rgb(201, 218, 248)"", ""rgb(207, 226, 243)"", ""rgb(217, 210, 233)"", ""rgb(234, 209, 220)"",
               ""rgb(221, 126, 107)"", ""rgb(234, 153, 153)"", ""rgb(249, 203, 156)"", ""rgb(255, 229, 153)"", ""rgb(182, 215, 168)"",
               ""rgb(162, 196, 201)"", ""rgb(164");
            // The palette array continues across consecutive WriteLiteral calls, which write back
            // to back, so the split does not change the emitted script.
            WriteLiteral(@", 194, 244)"", ""rgb(159, 197, 232)"", ""rgb(180, 167, 214)"", ""rgb(213, 166, 189)"",
               ""rgb(204, 65, 37)"", ""rgb(224, 102, 102)"", ""rgb(246, 178, 107)"", ""rgb(255, 217, 102)"", ""rgb(147, 196, 125)"",
               ""rgb(118, 165, 175)"", ""rgb(109, 158, 235)"", ""rgb(111, 168, 220)"", ""rgb(142, 124, 195)"", ""rgb(194, 123, 160)"",
               ""rgb(166, 28, 0)"", ""rgb(204, 0, 0)"", ""rgb(230, 145, 56)"", ""rgb(241, 194, 50)"", ""rgb(106, 168, 79)"",
               ""rgb(69, 129, 142)"", ""rgb(60, 120, 216)"", ""rgb(61, 133, 198)"", ""rgb(103, 78, 167)"", ""rgb(166, 77, 121)"",
               ""rgb(133, 32, 12)"", ""rgb(153, 0, 0)"", ""rgb(180, 95, 6)"", ""rgb(191, 144, 0)"", ""rgb(56, 118, 29)"",
               ""rgb(19, 79, 92)"", ""rgb(17, 85, 204)"", ""rgb(11, 83, 148)"", ""rgb(53, 28, 117)"", ""rgb(116, 27, 71)"",
               ""rgb(91, 15, 0)"", ""rgb(102, 0, 0)"", ""rgb(120, 63, 4)"", ""rgb(127, 96, 0)"", ""rgb(39, 78, 19)"",
               ""rgb(12, 52, 61)"", ""rgb(28, 69, 135)"", ""rgb(7, 55, 99)"", ""rgb(32, 18, 77)"", ""rgb(76, 17, 48)""]
        ");
            // The else branch below sits inside a JavaScript block comment, so the browser ignores
            // it and only the palette above applies.
            WriteLiteral(@"];        
    /*} else {
        opts.showSelectionPalette = false;
        opts.palette = [
                [""rgb(0, 0, 0)"", ""rgb(67, 67, 67)"", ""rgb(102, 102, 102)"", ""rgb(153, 153, 153)"", ""rgb(183, 183, 183)"",
                ""rgb(204, 204, 204)"", ""rgb(217, 217, 217)"", ""rgb(239, 239, 239)"", ""rgb(243, 243, 243)"", ""rgb(255, 255, 255)"",
                ""rgb(152, 0, 0)"", ""rgb(255, 0, 0)"", ""rgb(255, 153, 0)"", ""rgb(255, 255, 0)"", ""rgb(0, 255, 0)"",
                ""rgb(0, 255, 255)"", ""rgb(74, 134, 232)"", ""rgb(0, 0, 255)"", ""rgb(153, 0, 255)"", ""rgb(255, 0, 255)"",
                ""rgb(230, 184, 175)"", ""rgb(244, 204, 204)"", ""rgb(252, 229, 205)"", ""rgb(255, 242, 204)"", ""rgb(217, 234, 211)"",
                ""rgb(208, 224, 227)"", ""rgb(201, 218, 248)"", ""rgb(207, 226, 243)"", ""rgb(217, 210, 233)"", ""rgb(234, 209, 220)"",
                ""rgb(221, 126, 107)"", ""rgb(234, 153, 153)"", ""rgb(249, 203, 156)""],
        ];      
        $('.icon-cloud-upload').click(function () { $('.uploadfile').click(); });
        func =");
            WriteLiteral(@" function () { $('.sp-dd').click(); $('.sp-alpha-handle').attr('title', '透明度'); $('.sp-top-inner').hide(); $('.sp-fill').hide(); };
    }*/
    $("".chose-color"").spectrum(opts);
    setTimeout(func, 500);    
});
</script>");
        }

        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        /// <summary>
        /// Resolves every ~/ script and stylesheet path here. Like the other [RazorInject]
        /// properties, it is set by dependency injection before ExecuteAsync runs.
        /// </summary>
        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        /// <summary>
        /// Supplies Raw, used to emit the encoded request value unchanged.
        /// </summary>
        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591
