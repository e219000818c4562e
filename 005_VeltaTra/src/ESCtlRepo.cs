/*
 * Holds settings and display types for a client: AI settings that build websocket and HTTP
 * addresses, an advert list rendered into a self-contained carousel HTML page, login option
 * records, a customisation record persisted through BOItem, and IM settings that pick a port for
 * each client IP. The types do not call one another; callers fill their properties, and each
 * method derives a string or number from its own data. ToViewHtml is the largest piece. It encodes
 * every ad field into an item template and joins the items. It then puts the result, a slide width
 * and a layout class into one HTML template whose script animates the slides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CLDBCommon;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web;


/// <summary>
/// One entry of the JSON array stored in ESAiSetting.AiUrl; an empty server marks a fallback entry,
/// used when no entry names the requested server.
/// </summary>
public class AiUrl
{
    public string server { get; set; }
    public string url { get; set; }
}

public class ESAiSetting
{
    public bool UseAi { get; set; }
    public string AiUrl { get; set; }
    public int AimPort { get; set; }
    public int AimPortSSL { get; set; }
    public string McpSvrUrl { get; set; }
    /// <summary>
    /// With forWeb set, only the port number comes back as text, and no scheme, host or path is
    /// included. Otherwise a full socket.io websocket address is built, using wss and AimPortSSL
    /// when ssl is true, else ws and AimPort. Example: server h, ssl true and AimPortSSL 8443 give
    /// scheme wss, host h, port 8443, path /aim/socket.io/ and the EIO=4 websocket query.
    /// </summary>
    public string GetAiWs(string server,bool ssl=false,bool forWeb=false)
    {
        if (forWeb)
        {
            return (ssl ? this.AimPortSSL : this.AimPort).ToString();
        }
        return $"{(ssl?"wss":"ws")}://{server}:{(ssl ? this.AimPortSSL : this.AimPort)}/aim/socket.io/?EIO=4&transport=websocket";
    }
    /// <summary>
    /// AiUrl is parsed as a JSON array of server/url pairs on every call. An exact server match
    /// wins and stops the scan. Entries with an empty server are fallbacks, and the last such entry
    /// seen before a match is kept. Example: the list [("", a), ("s1", b)] gives b for s1 and a for
    /// s2.
    /// </summary>
    public string GetAiUrl(string server)
    {
        var l = JsonConvert.DeserializeObject<List<AiUrl>>(this.AiUrl);
        string url = "";
        foreach (var i in l)
        {
            if (string.IsNullOrEmpty(i.server))
            {
                url = i.url;
            }
            else if (server == i.server)
            {
                url = i.url;
                break;
            }
        }
        if (!url.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) && !url.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
            url = "http://" + url;
        return url;
    }   
     
}

/// <summary>
/// One advert slide. Type 1 shows the image full-size and hides the title and description through
/// the full class. View is read only on the first ad of a list, and it picks the layout for the
/// whole carousel.
/// </summary>
public class Ad
{
    public int Type { get; set; }
    public string Title { get; set; }
    public string TitleStyle { get; set; }
    public string Desc { get; set; }
    public string Img { get; set; }
    public string Link { get; set; }
    public int View { get; set; }
    /// <summary>
    /// The page template has three markers: #CLS# becomes the layout class, #W# the slide width in
    /// pixels, and #ADS# the joined item markup. The script places slides at multiples of that
    /// width and moves the last slide left of the first when there are more than two. It advances
    /// every 3000 ms, pauses while the mouse is over the carousel, and never moves a list of one
    /// slide or none.
    /// </summary>
    public static string ToViewHtml(List<Ad> list)
    {
        string temp = @"<!DOCTYPE html><html lang=""zh""><head><title></title>
<style> * {  margin: 0; padding: 0;  }
 .win .desc { width: 100% !important; padding: 5px; box-sizing: border-box; float: unset; height: unset; display: block; }
 .win .img { width: 100% !important; height: auto !important; padding-left:0px!important; }
 .item.full .img { width: 280px; height: 350px; overflow:hidden; }
 .img { overflow:hidden; }
 .carousel.web { width: 640px; height: 300px; }
 .carousel.web .carousel__container { height: 300px; }
 .web .img { float:left; }
 .web .desc { }
 .carousel { width: 280px; height: 350px; margin:auto; }
 .carousel__arrow { visibility: hidden; font-style:normal; font-weight:bolder; }
 .carousel:hover .carousel__arrow { visibility: visible; }
 .carousel__container { position: relative; height: 350px; }
 .carousel { position: relative; }
 .carousel--horizontal { overflow-x: hidden; }
 .el-container { display: -webkit-box; display: -ms-flexbox; display: flex; -webkit-box-orient: horizontal; -webkit-box-direction: normal; -ms-flex-direction: row; flex-direction: row; -webkit-box-flex: 1; -ms-flex: 1; flex: 1; -ms-flex-preferred-size: auto; flex-basis: auto; -webkit-box-sizing: border-box; box-sizing: border-box; min-width: 0px; }
 html, body { width: 100%; height: 100%; overflow: hidden; font-size: 14px; font-family: ""Microsof JhengHei"", ""Microsoft YaHei"", ""serif"", ""sans-serif""; }
 .carousel__arrow { border: none; outline: none; padding: 0; margin: 0; height: 36px; width: 36px; cursor: pointer; -webkit-transition: .3s; transition: .3s; border-radius: 50%; background-color: rgba(31, 45, 61, 0.11); color: #ffffff; position: absolute; top: 50%; z-index: 10; -webkit-transform: translateY(-50%); transform: translateY(-50%); text-align: center; font-size: 12px; }
 .carousel__arrow--left { left: 16px; }
 .carousel__arrow--right { right: 16px; }
 .carousel__arrow:hover { background-color: rgba(31, 45, 61, 0.23); }
 .carousel__item { position: absolute; top: 0px; left: 0px; width: 100%; height: 100%; display: inline-block; overflow: hidden; z-index: 0; }
 .carousel__item.is-active { z-index: 2; }
 .carousel__item.is-animating { -webkit-transition: -webkit-transform .4s ease-in-out; transition: -webkit-transform .4s ease-in-out; transition: transform .4s ease-in-out; transition: transform .4s ease-in-out, -webkit-transform .4s ease-in-out; }
 .carousel .item { height: 100%; }
 .carousel .item .title { display: block; line-height: 32px; font-size: 18px; padding-left: 10px; }
 .keepspace { white-space: pre-wrap !important; }
 .carousel .item .desc { line-height: 1.5em; font-size: 13px; float: right; width: 356px; height: 240px; margin-top: 15px; }
 .carousel .item .img { width: 240px; height: 240px; border: 1px solid gray; display: block; border: none; padding-left: 10px; }
 .carousel .item.full .title, .carousel .item.full .desc { display: none; }
 .carousel .item.full .img { position: absolute; top: 0px; padding-left: 0px; width: auto; height: auto; }
 .carousel__arrow i { cursor: pointer;  font-style:normal; font-weight:bolder; }
 .link { cursor: pointer; } 
 .item img[src=''] { display:none; } 
</style></head><body>
    <div class=""carousel #CLS# carousel--horizontal""> 
        <div class=""carousel__container"">
            <button class=""carousel__arrow carousel__arrow--left"" type=""button""><i class=""arrow-left"">&lt</i></button>
            <button class=""carousel__arrow carousel__arrow--right"" type=""button""><i class=""arrow-right"">&gt</i></button>
#ADS#
        </div>
    </div>
    <script>
        var stop = true;
        var timer = null;
        var w = #W#;
        // IE8 / IE7
        if (/MSIE 8.0/g.test(navigator.userAgent) || /MSIE 7.0/g.test(navigator.userAgent)) {
 
            var hasCls = function (el, clsName) {
                clsName = clsName.substring(1);
                var arr = el.className.split("" "");
                var cls = """";
                for (var i = 0; i < arr.length; i++) {
                    if (arr[i] && arr[i] == clsName) return true;
                }
                return false;
            }
            var getbycls = function (cls, all) {
                if (all && document.querySelectorAll) return document.querySelectorAll(cls);
                if (!all && document.querySelector) return document.querySelector(cls);
                var list = [];
                var els = document.all;
                for (i = 0; i < els.length; i++) {
                    if (hasCls(els[i], cls)) {
                        if (!all) return els[i];
                        list.push(els[i])
                    }
                }
                return list;
            }
            var changePage = function (next, init) {
                var list = getbycls("".carousel__item"", true);
                if (list.length <= 1) return;
                if (init) {
                    var val = 0;
                    for (var i = 0; i < list.length; i++) {
                        var it = list[i];
                        if (i == list.length - 1 && list.length > 2) val = -w;
                        it.style[""left""] = """" + val + ""px"";
                        val += w;
                    }
                    return;
                }
                for (var i = 0; i < list.length; i++) {
                    var it = list[i];
                    var val = parseInt(it.style[""left""].replace(""px"",""""));
                    if (next) {
                        if (val == -w)   it.style[""left""] = (list.length - 1) * w + ""px"";
                        
                    } else {
                        if (val == w * (list.length - 1)) it.style[""left""] = -w + ""px"";
                    }
                }
                setTimeout(function () {
                    for (var i = 0; i < list.length; i++) {
                        var it = list[i];
                        var val = parseInt(it.style[""left""].replace(""px"", """"));
                        val = val - (next ? w : -w);
                        it.style[""left""] = val + ""px"";
                    }
                }, 0);
            };
            changePage(false, true);
            var func = function () {
                changePage(true);
                timer = setTimeout(func, 3000);
            };
            timer = setTimeout(func, 3000);
            var el = getbycls("".carousel"");
            el.onmouseover = function () {
                stop = true;
                clearTimeout(timer);
            };
            el.onmouseout = function () {
                stop = false;
                timer = setTimeout(func, 3000);
            };
            getbycls("".carousel__arrow--left"").onclick = function () {
                changePage(false)
            };
            getbycls("".carousel__arrow--right"").onclick = function () {
                changePage(true)
            };

        }else{

            var changePage = function (next, init) {
                var list = document.querySelectorAll("".carousel__item"");
                if (list.length <= 1) return;
                if (init) {
                    var val = 0;
                    for (var i = 0; i < list.length; i++) {
                        var it = list[i];
                        if (i == list.length - 1 && list.length > 2) val = -w;
                        it.style[""transform""] = ""translateX("" + val + ""px) scale(1)"";
                        val += w;
                    }
                    return;
                }
                for (var i = 0; i < list.length; i++) {
                    var it = list[i];
                    var val = parseInt(/translateX\(((-)?\d+)px\)/.exec(it.style[""transform""])[1]);
                    if (next) {
                        if (val == -w) {
                            it.classList.remove(""is-animating"");
                            it.style[""transform""] = ""translateX("" + ((list.length - 1) * w) + ""px) scale(1)"";
                        }
                    } else {
                        if (val == w * (list.length - 1)) {
                            it.classList.remove(""is-animating"");
                            it.style[""transform""] = ""translateX("" + (-w) + ""px) scale(1)"";
                        }
                    }
                }
                setTimeout(function () {
                    for (var i = 0; i < list.length; i++) {
                        var it = list[i];
                        it.classList.remove(""is-active"");
                        it.classList.remove(""is-animating"");
                        var val = parseInt(/translateX\(((-)?\d+)px\)/.exec(it.style[""transform""])[1]);
                        val = val - (next ? w : -w);
                        if (val == 0) { it.classList.add(""is-active""); it.classList.add(""is-animating""); }
                        if (val == (next ? -w : w)) it.classList.add(""is-animating"");
                        it.style[""transform""] = ""translateX("" + val + ""px) scale(1)"";
                    }
                }, 0);
            };
            changePage(false, true);
            var func = function () {
                changePage(true);
                timer = setTimeout(func, 3000);
            };
            timer = setTimeout(func, 3000);
            var el = document.querySelector("".carousel"");
            el.addEventListener(""mouseover"", function () {
                stop = true;
                clearTimeout(timer);
            });
            el.addEventListener(""mouseout"", function () {
                stop = false;
                timer = setTimeout(func, 3000);
            });
            document.querySelector("".carousel__arrow--left"").addEventListener(""click"", function () {
                changePage(false)
            });
            document.querySelector("".carousel__arrow--right"").addEventListener(""click"", function () {
                changePage(true)
            });
        }
    </script>
</body>
</html>";
        // Item placeholders: {0} title, {1} image source, {2} description, {3} full-size class,
        // {4} click handler attribute, {5} link class, {6} title style attribute.
        string tempItem = @"<div class=""carousel__item {5}"" {4}>
    <div class=""item {3}"">
        <span class=""title"" {6}>{0}</span><span class=""img""><img src=""{1}""></span>
        <span class=""desc keepspace"">{2}</span>
    </div>
</div>";
        StringBuilder sbAds = new StringBuilder();
        // An empty list keeps the win layout; otherwise the first ad's View alone decides, so all
        // slides share one layout. View 0 gives win with width 350, and any other value gives web
        // with width 640.
        string cls = "win";
        if (list.Count > 0)
        {
            cls = list[0].View == 0 ? "win" : "web";
        }
        // This width is the step the script shifts each slide by, so it has to match the slide
        // width that the layout class sets in the CSS.
        int w = cls == "win" ? 350 : 640;
        foreach (var l in list)
        {
            string lk = "";
            if (!string.IsNullOrEmpty(l.Link))
            {
                // The link is escaped for a JavaScript string literal first and HTML-encoded
                // second, because it sits inside a quoted script argument inside an HTML
                // attribute. The browser decodes the attribute before it runs the script, so the
                // two steps must come in this order.
                lk = $@"onclick=""javascript:window.open('{HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(l.Link))}')""";
            }
            
            string titleStyleStr = "";
            if (!string.IsNullOrEmpty(l.TitleStyle))
            {
                // TitleStyle is a JSON object mapping CSS properties to values, and it becomes
                // inline CSS. For example, {"color":"red","font-size":"20px"} becomes
                // color:red;font-size:20px; and is HTML-encoded into a style attribute. Invalid
                // JSON throws out of this method.
                var titleStyle = JsonConvert.DeserializeObject<Dictionary<string, string>>(l.TitleStyle);
                if (titleStyle != null)
                {
                    string titleStyle2 = string.Join("", titleStyle.Select(t => $"{t.Key}:{t.Value};").ToArray());
                    titleStyleStr = $@"style=""{HttpUtility.HtmlEncode(titleStyle2)}""";
                }
            }
            // Title, image and description are HTML-encoded before formatting. The link class,
            // which gives the pointer cursor, is added only when a click handler was built.
            sbAds.AppendLine(string.Format(tempItem, HttpUtility.HtmlEncode(l.Title), HttpUtility.HtmlEncode(l.Img), HttpUtility.HtmlEncode(l.Desc), l.Type == 1 ? "full" : "", lk, string.IsNullOrEmpty(lk)?"":"link", titleStyleStr));
        }
        return temp.Replace("#ADS#", sbAds.ToString()).Replace("#W#",w.ToString()).Replace("#CLS#", cls);
    }
}

public class LoginType
{
    public string Server { get; set; }
    public int Port { get; set; }
    public string AppName { get; set; }
    public string Types { get; set; }
}

public class LoginUiOpt
{
    public string Server { get; set; }
    public bool RegUserEnabled { get; set; }
    public bool ResetPwdEnabled { get; set; }
    public bool ShowSavePwd { get; set; }
    public bool ShowAutoLogin { get; set; }
}

/// <summary>
/// Customisation record persisted through BOItem. The constructor gives every option an explicit
/// default: ResetPwd is the only flag that starts true, and LoginTypes starts as an empty list
/// rather than null.
/// </summary>
public class cTpCustomSetting : BOItem
{
    public cTpCustomSetting():base()
    {
        ShowSavePwd = false;
        CustomIcon = false;
        CustomHeaderImg = false;
        CustomNewsImg = false;
        NewsUrl = "";
        WindowCaption = "";
        HasLoginTitle = false;
        Title = "";
        RegUseEnabled = false;
        Version = "";
        ResetPwd = true;
        ShowAutoLogin = false;
        ConsolidatedAccount = false;
        Ads = "";
        RegEmailRequired = false;
        LoginTypes = new List<LoginType>();
        AdminCantViewLog = false;
        AdminCantDelLog = false;
        HideESHelper = false;
    }
    public bool ShowSavePwd { get; set; }
    public bool CustomIcon { get; set; }
    public bool CustomHeaderImg { get; set; }
    public bool CustomNewsImg { get; set; }
    public string NewsUrl { get; set; }
    public string WindowCaption { get; set; }
    public bool HasLoginTitle { get; set; }
    public string Title { get; set; }
    public bool RegUseEnabled { get; set; }
    public string Version { get; set; }
    public bool ResetPwd { get; set; }
    public bool ShowAutoLogin { get; set; }
    public bool ConsolidatedAccount { get; set; }
    public string Ads { get; set; }
    public bool RegEmailRequired { get; set; }
    public List<LoginType> LoginTypes { get; set; }
    /// <summary>
    /// These three options are public fields, not properties like the rest of the record.
    /// </summary>
    public bool AdminCantViewLog;
    public bool AdminCantDelLog;
    public bool HideESHelper;
    /// <summary>
    /// Empty override, so saving this record runs no extra step after the save, unlike the sync
    /// records that mark themselves as existing.
    /// </summary>
    internal override void AfterSave_()
    {
    }
}

/// <summary>
/// IM settings; ImListenPort, 5222 by default, is the port returned whenever no per-IP entry
/// applies.
/// </summary>
public class ESImSetting
{
    public bool UseIm = false;
    public int ImListenPort = 5222;
    public bool EnableETalk = false;
    public bool ImFileSend = false;
    public bool ImScreenShot = false;
    public string ImConnIpPort = "";
    /// <summary>
    /// ImConnIpPort holds pipe-separated ip:port pairs, and the first pair whose ip equals the
    /// argument, ignoring case, supplies the port. Example: a:6000|b:6001 with ip b returns 6001,
    /// and with ip c returns ImListenPort.
    /// </summary>
    public int GetConnPort(string ip)
    {
        try
        {
            if (string.IsNullOrEmpty(ip))
            {
                return ImListenPort;
            }
            if (string.IsNullOrEmpty(ImConnIpPort))
            {
                return ImListenPort;
            }
            string [] arrs = ImConnIpPort.Split('|');
            string[] iparr;
            foreach (var p in arrs)
            {
                iparr = p.Split(':');
                if (iparr[0].ToLower() == ip.ToLower())
                {
                    return int.Parse(iparr[1]); 
                }
            }
            return ImListenPort;
        }catch(Exception ex)
        {
            return ImListenPort;
        }
    }
}
