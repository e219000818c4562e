/*
 * Middleware sets the thread culture for each request from Accept-Language. Entries are tried in
 * header order, and the first that parses and maps to a key in App.supports_langs wins. Otherwise
 * the first entry of the pipe-separated "Cultures" setting is used, or "zh-cn" if it is empty. For
 * example, "fr-CA,fr;q=0.9" selects fr-CA because its id reduces to "fr". With no supported entry,
 * a "Cultures" value of "en|zh-cn" gives "en".
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using MiviBex.Common;

/// <summary>
/// 中间件，处理浏览器语言
/// </summary>
public class LangMiddleware
{
    private readonly RequestDelegate next;
    private void SetLang(HttpRequest request)
    {
        var hs = request.Headers.AcceptLanguage.SelectMany(v => (v ?? "").Split(','))
            .Select(v => v.Trim()).Where(v => v.Length > 0).ToArray();
        string defcul = ConfigHelper.GetValue("Cultures", "zh-cn").Split(new char[] { '|' },
            StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrEmpty(defcul)) defcul = "zh-cn";
        if (hs != null && hs.Length > 0)
        {
            foreach (var h in hs)
            {
                try
                {
                    // Strips the quality suffix, so "en;q=0.8" becomes "en"; weights are ignored
                    // and header order alone decides.
                    string lang = Regex.Replace(h, ";q=.*?$", "");
                    // Unknown names make CreateSpecificCulture throw; the catch moves on to the
                    // next entry.
                    CultureInfo cult = CultureInfo.CreateSpecificCulture(lang);
                    string lid = cult.Name.ToLower();
                    if (!lid.StartsWith("zh-")) lid = lid.Split('-')[0];
                    if (!App.supports_langs.ContainsKey(lid)) continue; //不支持的语言别染指，若不支持的语言，则采用默认
                    System.Threading.Thread.CurrentThread.CurrentCulture = cult;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = cult;
                }
                catch
                {
                    continue;
                }
                // Reached only after a supported culture was set; skipped entries never get here,
                // so the default below is applied only when none matched.
                return;
            }
        }
        System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(defcul); //不要执行两次
        System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
    }

    public LangMiddleware(RequestDelegate next)
    {
        this.next = next;
    }

    public Task InvokeAsync(Microsoft.AspNetCore.Http.HttpContext context)
    {
        SetLang(context.Request);
        return next(context);
    }
    
}
