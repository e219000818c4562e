// Stand-in for Avalonia.HtmlRenderer's HtmlPanel, which NuGet does not serve here. Written from its
// caller (frm_WebView binds Text to an HTML string): it shows the document's text, with block tags
// as line breaks and entities decoded, in a scrolling panel; it does not lay out styles or images.
using System.Net;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TheArtOfDev.HtmlRenderer.Avalonia
{
    public class HtmlPanel : ScrollViewer
    {
        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<HtmlPanel, string>(nameof(Text));

        private readonly TextBlock m_oText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };

        protected override Type StyleKeyOverride => typeof(ScrollViewer);

        static HtmlPanel()
        {
            TextProperty.Changed.AddClassHandler<HtmlPanel>((p, _) => p.m_oText.Text = ToPlainText(p.Text));
        }

        public HtmlPanel()
        {
            Content = m_oText;
        }

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        private static string ToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            var s = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+", " ");
            s = Regex.Replace(s, @"<\s*(br|/p|/div|/li|/tr|/h[1-6]|hr)[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]*>", "");
            s = WebUtility.HtmlDecode(s);
            return Regex.Replace(s, @" *\n *", "\n").Trim();
        }
    }
}
