/*
 * Renders a background-colour editor for a table component. A side list shows one tinted item per
 * colour slot: body, header and, for ChartType 1, summary. A single spectrum picker edits
 * whichever slot is selected. Colours come from the component in ViewBag, with defaults for blank
 * entries, and are serialized into the page as colorList, keyed by the same names the items carry
 * in data-key. In the browser, choosing an item rebuilds the picker for that key, and each change
 * writes the value back into colorList and onto the item. On load, the first item is selected and
 * its dropdown opened.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using MiviBex.Common;
    using MiviBex.Model;

    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Views/Analysis/_CEColorBg.cshtml")]
    internal sealed class Views_Analysis__CEColorBg : RazorPage<object>
    {
        /// <summary>
        /// Builds the colour data first, then writes markup in order. The ChartType branch is the
        /// only part whose structure varies.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // The controller must put an ES_BIComponentModel in ViewBag.Component. The as cast
            // yields null for a missing or different object, and the next line then throws before
            // anything is written.
            var comp =  ViewBag.Component as ES_BIComponentModel;
            var styleObj = comp.GetStylesJson();
            // Each slot falls back when its stored value is null or empty: body to #ffffff, header
            // and summary to #28a3ef. A stored header value of #ff0000 stays #ff0000. These
            // property names must match the data-key attributes, because the script looks colours
            // up in colorList by that key.
            var seleColors=new { TableBGColor=string.IsNullOrEmpty(styleObj.TableBGColor) ? "#ffffff":styleObj.TableBGColor, TableHeadBGColor = string.IsNullOrEmpty(styleObj.TableHeadBGColor) ? "#28a3ef":styleObj.TableHeadBGColor, TableFootBGColor=string.IsNullOrEmpty(styleObj.TableFootBGColor) ? "#28a3ef":styleObj.TableFootBGColor };

            WriteLiteral("<link rel=\"stylesheet\" type=\"text/css\"");
            BeginWriteAttribute("href", " href=\"", 618, "\"", 668, 1);
            WriteAttributeValue("", 625, Url.Content("~/Styles/color-spectrum.css"), 625, 43, false);
            EndWriteAttribute();
            WriteLiteral(@">
<style>
    .sp-container, .sp-replacer, .sp-replacer:hover, .sp-replacer.sp-active {
        border: solid 1px #dddddd;
        color: #111;
    }

    .bg-row li {
        border: 1px solid #ccc;
        padding-top: 5px;
        padding-bottom: 5px;
        margin: 5px;
        background-color: white;
        cursor: pointer;
    }
</style>
<script type='text/javascript'");
            BeginWriteAttribute("src", " src='", 1064, "'", 1108, 1);
            WriteAttributeValue("", 1070, Url.Content("~/Scripts/color-toc.js"), 1070, 38, false);
            EndWriteAttribute();
            WriteLiteral(@"></script>
<script type='text/javascript'");
            BeginWriteAttribute("src", " src='", 1151, "'", 1200, 1);
            WriteAttributeValue("", 1157, Url.Content("~/Scripts/color-prettify.js"), 1157, 43, false);
            EndWriteAttribute();
            WriteLiteral(@"></script>
<script type=""text/javascript""");
            // Must precede the inline script, which calls .spectrum when the document is ready.
            BeginWriteAttribute("src", " src=\"", 1243, "\"", 1292, 1);
            WriteAttributeValue("", 1249, Url.Content("~/Scripts/color-spectrum.js"), 1249, 43, false);
            EndWriteAttribute();
            WriteLiteral(@"></script>
<script type='text/javascript'");
            BeginWriteAttribute("src", " src='", 1335, "'", 1380, 1);
            WriteAttributeValue("", 1341, Url.Content("~/Scripts/color-docs.js"), 1341, 39, false);
            EndWriteAttribute();
            WriteLiteral(@"></script>
<form id=""postForm"">
    <div class=""sidebar"" style=""float: left; margin-left: 5px; margin-right: 10px; width: 180px; height: 290px; max-height: 400px; border: 1px solid #ccc;"">
        <div class=""sui-row"" style=""margin-left: 2px; text-align: center; padding-top: 5px;"">
            <ul class=""bg-row"" style=""overflow-y: auto; height: 250px; max-height: 350px;"">
                <li data-key=""TableBGColor""");
            // The style is built from three values: fixed text, then the HTML-encoded slot colour,
            // then fixed text. With the default body colour this gives
            // style="background-color:#ffffff;list-style:none".
            BeginWriteAttribute("style", " style=\"", 1804, "\"", 1870, 3);
            WriteAttributeValue("", 1812, "background-color:", 1812, 17, true);
            WriteAttributeValue("", 1829, seleColors.TableBGColor, 1829, 25, false);
            WriteAttributeValue("", 1854, ";list-style:none", 1854, 16, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                    <font color=\"#333\">");
            Write(Html.Raw2(LangHelper.GetString("R65830","表格背景颜色")));
            WriteLiteral(@"</font>
                </li>
                <li data-key=""TableHeadBGColor""");
            BeginWriteAttribute("style", " style=\"", 2044, "\"", 2115, 3);
            WriteAttributeValue("", 2052, "background-color:", 2052, 17, true);
            WriteAttributeValue("", 2069, seleColors.TableHeadBGColor, 2069, 30, false);
            WriteAttributeValue("", 2099, ";list-style:none", 2099, 16, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                    <font color=\"#333\">");
            Write(Html.Raw2(LangHelper.GetString("R65831","表头背景颜色")));
            WriteLiteral("</font>\r\n                </li>\r\n");
            // The summary slot is written only when ChartType is 1. For other types the list has
            // two items, and colorList still holds TableFootBGColor but no item can select it.
            if (comp.ChartType == 1)
            {
                WriteLiteral("                    <li data-key=\"TableFootBGColor\"");
                BeginWriteAttribute("style", " style=\"", 2341, "\"", 2411, 3);
                WriteAttributeValue("", 2349, "background-color:", 2349, 17, true);
                WriteAttributeValue("", 2366, seleColors.TableFootBGColor, 2366, 29, false);
                WriteAttributeValue("", 2395, ";list-style:none", 2395, 16, true);
                EndWriteAttribute();
                WriteLiteral(">\r\n                        <font color=\"#333\">");
                Write(Html.Raw2(LangHelper.GetString("R65832","汇总背景颜色")));
                WriteLiteral("</font>\r\n                    </li>\r\n");
            }
            WriteLiteral(@"            </ul>
        </div>
    </div>
    <div class=""content"" style=""margin-left: 10px; height: 290px; overflow: hidden; border: 1px solid #ccc; background-color: white"">
        <div class=""sui-row"" style=""margin-top: 3px; height: 290px;"">
            <div class=""content sui-form"" style=""padding-left: 15px; overflow: hidden; color: black; background-color: white"">
                <div class=""control-group"">
                    <input class=""chose-color"" />
                    <span id=""title""></span>
                </div>
            </div>
        </div>
    </div>
</form>

<script>
    var colorList = ");
            // Written unencoded so it forms a JavaScript object. The script reads and updates it
            // by slot key, so the serialized keys must be the three property names.
            Write(Html.Raw(ConvertHelper.ToJson(seleColors)));
            // loadColorPanel re-creates the single picker on .chose-color each time it is called
            // and captures the key in change. move forwards to change so dragging recolours the
            // slot live. change copies the text in .sp-input into colorList[key] and onto the item
            // whose data-key matches. With init true, the dropdown opens after 500 ms; otherwise
            // the picker is shown at once.
            WriteLiteral(@";
 
    //加载颜色面板
    var loadColorPanel = function(key, color, init) {
        //console.log('color:' + color);
        var opts = {
            allowEmpty: true,
            color: color,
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
                opts.change(color);               
            },
            show: function () {},
            beforeShow: function () {},
            hide: function (color) {
                updateBorders(color);
                $('.sp-container').removeClass('sp-hidden');
            },
            change: function(color){
                console.log(key);
                colorList[key] = $('.sp-input').val(); 
                $('.bg-row >li').each(function(idx){
                    if($(this).attr('data-key') == key){
                        $(this).css('background-color', $('.sp-input').val());
                    }
                });
            }
        };
        opts.showSelectionPalette = true;
        opts.palette = [
                [""rgb(0, 0, 0)"", ""rgb(67, 67, 67)"", ""rgb(102, 102, 102)"", ""rgb(153, 153, 153)"", ""rgb(183, 183, 183)"",
                ""rgb(204, 204, 204)"", ""rgb(217, 217, 217)"", ""rgb(239, 239, 239)"", ""rgb(243, 243, 243)"", ""rgb(255, 255, 255)"",
                ""rgb(152, 0, 0)"", ""rgb(255, 0, 0)"", ""rgb(255, 153, 0)"", ""rgb(255, 255, 0)"", ""rgb(0, 255, 0)"",
                ""rgb(0, 255, 255)"", ""rgb(74, 134, 232)"", ""rgb(0, 0, 255)"", ""rgb(153, 0, 255)"", ""rgb(255, 0, 255)"",
                ""rgb(230, 184, 175)"", ""rgb(244, 204, 204)"", ""rgb(252, 229, 205)"", ""rgb(255, 242, 204)"", ""rgb(217, 234, 211)"",
                ""rgb(208, 224, 227)"", ""rgb(201, 218, 248)"", ""rgb(207, 226, 243)""");
            // The palette continues across consecutive WriteLiteral calls, which write back to
            // back, so the emitted script is unaffected.
            WriteLiteral(@", ""rgb(217, 210, 233)"", ""rgb(234, 209, 220)"",
                ""rgb(221, 126, 107)"", ""rgb(234, 153, 153)"", ""rgb(249, 203, 156)"", ""rgb(255, 229, 153)"", ""rgb(182, 215, 168)"",
                ""rgb(162, 196, 201)"", ""rgb(164, 194, 244)"", ""rgb(159, 197, 232)"", ""rgb(180, 167, 214)"", ""rgb(213, 166, 189)"",
                ""rgb(204, 65, 37)"", ""rgb(224, 102, 102)"", ""rgb(246, 178, 107)"", ""rgb(255, 217, 102)"", ""rgb(147, 196, 125)"",
                ""rgb(118, 165, 175)"", ""rgb(109, 158, 235)"", ""rgb(111, 168, 220)"", ""rgb(142, 124, 195)"", ""rgb(194, 123, 160)"",
                ""rgb(166, 28, 0)"", ""rgb(204, 0, 0)"", ""rgb(230, 145, 56)"", ""rgb(241, 194, 50)"", ""rgb(106, 168, 79)"",
                ""rgb(69, 129, 142)"", ""rgb(60, 120, 216)"", ""rgb(61, 133, 198)"", ""rgb(103, 78, 167)"", ""rgb(166, 77, 121)"",
                ""rgb(133, 32, 12)"", ""rgb(153, 0, 0)"", ""rgb(180, 95, 6)"", ""rgb(191, 144, 0)"", ""rgb(56, 118, 29)"",
                ""rgb(19, 79, 92)"", ""rgb(17, 85, 204)"", ""rgb(11, 83, 148)"", ""rgb(53, 28, 117)"", ""rgb(116, 27, 71)"",
  ");
            // After the palette comes the item click handler. It rebuilds the picker with the
            // clicked key's stored colour, puts the item text in #title, and moves the black
            // border to that item. The ready handler does the same for the first item, opens the
            // dropdown through init, and leaves #title empty.
            WriteLiteral(@"              ""rgb(91, 15, 0)"", ""rgb(102, 0, 0)"", ""rgb(120, 63, 4)"", ""rgb(127, 96, 0)"", ""rgb(39, 78, 19)"",
                ""rgb(12, 52, 61)"", ""rgb(28, 69, 135)"", ""rgb(7, 55, 99)"", ""rgb(32, 18, 77)"", ""rgb(76, 17, 48)""]
        ];
        $("".chose-color"").spectrum(opts);     

        if(init){
            setTimeout(function () {                 
                $('.sp-dd').click();
            }, 500);
        }else{
            $("".chose-color"").spectrum(""show"");
        }
    };

    //点击指标，加载颜色面板
    $('.bg-row >li').click(function () {
        var key = $(this).attr('data-key');
        var text = $(this).text();
 
        loadColorPanel(key, colorList[key], false);
        $('#title').html(text);

        $('.bg-row >li').css(""border-color"", ""#ccc"");
        $(this).css(""border-color"", ""black"");
    });

    $(function () {
        var key = $("".bg-row >li:first"").attr('data-key');
        loadColorPanel(key, colorList[key], true);
        var text = $("".bg-row >li:first"").text();
        $('.bg-row >li').css(""border-color"", ""#ccc"");
        $("".bg-row >li:first"").css(""border-color"", ""black"");
    });
</script>
");
        }

        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        /// <summary>
        /// Resolves the ~/ paths against the application base path and is injected before
        /// ExecuteAsync.
        /// </summary>
        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        /// <summary>
        /// Provides Raw for writing the colour JSON into the script.
        /// </summary>
        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591
