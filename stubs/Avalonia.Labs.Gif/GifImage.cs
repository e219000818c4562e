// Stand-in for Avalonia.Labs.Gif's GifImage, which NuGet does not serve here. Written from its
// callers (frm_Waiting and frm_About bind Source to an avares:// Uri): it loads the image from the
// Uri and draws its first frame, scaled to fit; it does not animate.
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Avalonia.Labs.Gif
{
    public class GifImage : Controls.Control
    {
        public static readonly StyledProperty<Uri> SourceProperty =
            AvaloniaProperty.Register<GifImage, Uri>(nameof(Source));

        private Bitmap m_oFrame;

        static GifImage()
        {
            AffectsRender<GifImage>(SourceProperty);
            SourceProperty.Changed.AddClassHandler<GifImage>((g, _) => g.Load());
        }

        public Uri Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        private void Load()
        {
            m_oFrame?.Dispose();
            m_oFrame = null;
            if (Source == null) return;
            using var s = Source.IsAbsoluteUri && Source.Scheme == "avares" ? AssetLoader.Open(Source) : File.OpenRead(Source.IsAbsoluteUri ? Source.LocalPath : Source.OriginalString);
            m_oFrame = new Bitmap(s);
        }

        public override void Render(DrawingContext context)
        {
            if (m_oFrame == null) return;
            var size = m_oFrame.Size;
            var scale = Math.Min(Bounds.Width / size.Width, Bounds.Height / size.Height);
            var w = size.Width * scale; var h = size.Height * scale;
            context.DrawImage(m_oFrame, new Rect(0, 0, size.Width, size.Height), new Rect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h));
        }
    }
}
