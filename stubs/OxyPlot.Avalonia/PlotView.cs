// Stand-in for OxyPlot.Avalonia, which NuGet does not serve here. Written from its callers
// (UC_LoginStats.axaml binds PlotView.Model and sets IsMouseWheelEnabled; Program calls
// OxyPlotModule.EnsureLoaded). PlotView renders the PlotModel at the control's size through
// OxyPlot.SkiaSharp's exporter and shows the picture; it has no pan or zoom.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace OxyPlot.Avalonia
{
    public static class OxyPlotModule
    {
        /// <summary>Loads the OxyPlot assemblies before the first chart is shown.</summary>
        public static void EnsureLoaded()
        {
            _ = typeof(PlotModel).Assembly;
            _ = typeof(OxyPlot.SkiaSharp.PngExporter).Assembly;
        }
    }

    public class PlotView : Control
    {
        public static readonly StyledProperty<PlotModel> ModelProperty =
            AvaloniaProperty.Register<PlotView, PlotModel>(nameof(Model));

        public static readonly StyledProperty<bool> IsMouseWheelEnabledProperty =
            AvaloniaProperty.Register<PlotView, bool>(nameof(IsMouseWheelEnabled), true);

        private Bitmap m_oLast;

        static PlotView()
        {
            AffectsRender<PlotView>(ModelProperty);
        }

        public PlotModel Model
        {
            get => GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public bool IsMouseWheelEnabled
        {
            get => GetValue(IsMouseWheelEnabledProperty);
            set => SetValue(IsMouseWheelEnabledProperty, value);
        }

        public override void Render(DrawingContext context)
        {
            var w = (int)Bounds.Width; var h = (int)Bounds.Height;
            if (Model == null || w < 2 || h < 2) return;
            using var ms = new MemoryStream();
            new OxyPlot.SkiaSharp.PngExporter { Width = w, Height = h }.Export(Model, ms);
            ms.Position = 0;
            // Kept until the next render: the drawing is replayed after Render returns.
            m_oLast?.Dispose();
            m_oLast = new Bitmap(ms);
            context.DrawImage(m_oLast, new Rect(0, 0, w, h));
        }
    }
}
