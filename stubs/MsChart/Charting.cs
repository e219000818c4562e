// Stand-in for the .NET Framework chart control System.Web.UI.DataVisualization.Charting, which
// neither .NET nor NuGet serves here, with the members EsMsChart calls. It keeps the chart's
// settings and, on SaveImage, draws the series' points with SkiaSharp: columns and bars, lines and
// areas, points, pies and doughnuts, with the title; 3D, axes' styles, labels and legends are kept
// but not drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace System.Web.UI.DataVisualization.Charting
{
    public enum SeriesChartType
    {
        Point, FastPoint, Bubble, Line, Spline, StepLine, FastLine, Bar, StackedBar, StackedBar100, Column, StackedColumn,
        StackedColumn100, Area, SplineArea, StackedArea, StackedArea100, Pie, Doughnut, Stock, Candlestick, Range, SplineRange,
        RangeBar, RangeColumn, Radar, Polar, ErrorBar, BoxPlot, Renko, ThreeLineBreak, Kagi, PointAndFigure, Funnel, Pyramid,
    }
    public enum ChartDashStyle { NotSet, Dash, DashDot, DashDotDot, Dot, Solid }
    public enum MarkerStyle { None, Square, Circle, Diamond, Triangle, Cross, Star4, Star5, Star6, Star10 }
    public enum TickMarkStyle { None, OutsideArea, InsideArea, AcrossAxis }
    public enum Docking { Top, Right, Bottom, Left }
    public enum AxisType { Primary, Secondary }
    public enum ChartImageFormat { Jpeg, Png, Bmp, Tiff, Gif, Emf, EmfDual, EmfPlus }
    public enum DateTimeIntervalType { Auto, Number, Years, Months, Weeks, Days, Hours, Minutes, Seconds, Milliseconds, NotSet }
}

namespace System.Web.UI.DataVisualization.Charting
{
    public class NamedList<T> : List<T>
    {
        private readonly Func<string, T> m_create;
        internal NamedList(Func<string, T> create) { m_create = create; }
        public T Add(string name) { T item = m_create(name); Add(item); return item; }
    }

    public class ElementPosition
    {
        public float X, Y, Width, Height;
        public ElementPosition() { }
        public ElementPosition(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
    }

    public class ChartArea3DStyle
    {
        public bool Enable3D { get; set; }
        public bool IsClustered { get; set; }
    }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public double Interval { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
        public Color LineColor { get; set; }
        public int LineWidth { get; set; } = 1;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
    }

    public class TickMark : Grid
    {
        public TickMarkStyle TickMarkStyle { get; set; } = TickMarkStyle.OutsideArea;
    }

    public class LabelStyle
    {
        public bool Enabled { get; set; } = true;
        public Font Font { get; set; }
        public Color ForeColor { get; set; }
        public string Format { get; set; } = "";
        public double Interval { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
        public bool IsEndLabelVisible { get; set; } = true;
        public int Angle { get; set; }
    }

    public class Axis
    {
        public string Title { get; set; } = "";
        public Font TitleFont { get; set; }
        public Color TitleForeColor { get; set; }
        public Grid MajorGrid { get; } = new Grid();
        public Grid MinorGrid { get; } = new Grid { Enabled = false };
        public TickMark MajorTickMark { get; } = new TickMark();
        public TickMark MinorTickMark { get; } = new TickMark { Enabled = false };
        public LabelStyle LabelStyle { get; set; } = new LabelStyle();
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public double Interval { get; set; }
        public bool IsReversed { get; set; }
        public bool IsLogarithmic { get; set; }
        public bool IsLabelAutoFit { get; set; }
        public Color LineColor { get; set; }
        public int LineWidth { get; set; } = 1;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
    }

    public class ChartArea
    {
        public string Name { get; set; }
        public Color BackColor { get; set; } = Color.White;
        public ElementPosition Position { get; set; } = new ElementPosition();
        public ElementPosition InnerPlotPosition { get; set; } = new ElementPosition();
        public ChartArea3DStyle Area3DStyle { get; } = new ChartArea3DStyle();
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public Axis AxisX2 { get; } = new Axis();
        public Axis AxisY2 { get; } = new Axis();
        public ChartArea() { }
        public ChartArea(string name) { Name = name; }
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; } = new double[] { 0 };
        public string AxisLabel { get; set; } = "";
        public string Label { get; set; } = "";
        public string LegendText { get; set; } = "";
        public bool IsEmpty { get; set; }
        public Color Color { get; set; }
        public Color LabelForeColor { get; set; }
        public Font Font { get; set; }
        public bool IsValueShownAsLabel { get; set; }
        private readonly Dictionary<string, string> m_props = new Dictionary<string, string>();
        /// <summary>A custom property of the point (Exploded, ...).</summary>
        public string this[string name]
        {
            get { return m_props.TryGetValue(name, out string v) ? v : ""; }
            set { m_props[name] = value; }
        }
    }

    public class DataPointCollection : List<DataPoint>
    {
        public void DataBindY(params IEnumerable[] yValues)
        {
            Clear();
            foreach (object y in yValues[0]) Add(new DataPoint { YValues = new[] { ToDouble(y) }, IsEmpty = y == null });
        }

        public void DataBindXY(IEnumerable xValues, params IEnumerable[] yValues)
        {
            Clear();
            List<object> xs = xValues.Cast<object>().ToList();
            int i = 0;
            foreach (object y in yValues[0])
            {
                object x = i < xs.Count ? xs[i] : null;
                Add(new DataPoint { XValue = i + 1, AxisLabel = Convert.ToString(x) ?? "", YValues = new[] { ToDouble(y) }, IsEmpty = y == null });
                i++;
            }
        }

        public DataPoint AddXY(object x, params object[] y)
        {
            DataPoint p = new DataPoint { XValue = Count + 1, AxisLabel = Convert.ToString(x) ?? "", YValues = y.Select(ToDouble).ToArray() };
            Add(p);
            return p;
        }

        private static double ToDouble(object v)
        {
            return v != null && double.TryParse(Convert.ToString(v, Globalization.CultureInfo.InvariantCulture), Globalization.NumberStyles.Float, Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
        }
    }

    public class Series
    {
        public string Name { get; set; }
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
        public string ChartArea { get; set; } = "";
        public DataPointCollection Points { get; } = new DataPointCollection();
        public AxisType YAxisType { get; set; }
        public AxisType XAxisType { get; set; }
        public Color Color { get; set; }
        public Color BorderColor { get; set; }
        public int BorderWidth { get; set; } = 1;
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public MarkerStyle MarkerStyle { get; set; }
        public int MarkerSize { get; set; } = 5;
        public Color MarkerColor { get; set; }
        public bool IsValueShownAsLabel { get; set; }
        public string Label { get; set; } = "";
        public string LegendText { get; set; } = "";
        public bool IsVisibleInLegend { get; set; } = true;
        public bool IsXValueIndexed { get; set; }
        private readonly Dictionary<string, string> m_props = new Dictionary<string, string>();
        /// <summary>A custom property of the series (PieLabelStyle, DrawingStyle, ...).</summary>
        public string this[string name]
        {
            get { return m_props.TryGetValue(name, out string v) ? v : ""; }
            set { m_props[name] = value; }
        }
        public Series() { }
        public Series(string name) { Name = name; }
    }

    public class Title
    {
        public string Text { get; set; } = "";
        public Font Font { get; set; }
        public Color ForeColor { get; set; }
        public Docking Docking { get; set; } = Docking.Top;
        public Title() { }
        public Title(string text) { Text = text; }
    }

    public class Legend
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public Docking Docking { get; set; } = Docking.Right;
        public Font Font { get; set; }
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public Color BorderColor { get; set; }
        public int BorderWidth { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; }
        public StringAlignment Alignment { get; set; } = StringAlignment.Near;
        public Legend() { }
        public Legend(string name) { Name = name; }
    }

    public class Chart
    {
        public NamedList<ChartArea> ChartAreas { get; } = new NamedList<ChartArea>(n => new ChartArea(n));
        public NamedList<Series> Series { get; } = new NamedList<Series>(n => new Series(n));
        public NamedList<Title> Titles { get; } = new NamedList<Title>(n => new Title(n));
        public NamedList<Legend> Legends { get; } = new NamedList<Legend>(n => new Legend(n));
        public Color BackColor { get; set; } = Color.White;
        public Color BorderlineColor { get; set; }
        public int BorderlineWidth { get; set; }
        public ChartDashStyle BorderlineDashStyle { get; set; }
        public int Width { get; set; } = 300;
        public int Height { get; set; } = 300;

        private static SkiaSharp.SKColor Sk(Color c, SkiaSharp.SKColor dft)
        {
            return c.IsEmpty ? dft : new SkiaSharp.SKColor(c.R, c.G, c.B, c.A);
        }

        private static readonly SkiaSharp.SKColor[] Palette =
        {
            new SkiaSharp.SKColor(65, 140, 240), new SkiaSharp.SKColor(252, 180, 65), new SkiaSharp.SKColor(224, 64, 10),
            new SkiaSharp.SKColor(5, 100, 146), new SkiaSharp.SKColor(191, 191, 191), new SkiaSharp.SKColor(26, 59, 105),
        };

        /// <summary>Draws the chart (PNG whatever the format asked) into the file.</summary>
        public void SaveImage(string fileName, ChartImageFormat format)
        {
            using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(Math.Max(Width, 1), Math.Max(Height, 1)));
            var canvas = surface.Canvas;
            canvas.Clear(Sk(BackColor, SkiaSharp.SKColors.White));
            using var paint = new SkiaSharp.SKPaint { IsAntialias = true, TextSize = 12 };
            float top = 4;
            foreach (Title t in Titles)
            {
                paint.Color = Sk(t.ForeColor, SkiaSharp.SKColors.Black);
                top += paint.TextSize;
                canvas.DrawText(t.Text ?? "", Width / 2f - paint.MeasureText(t.Text ?? "") / 2, top, paint);
                top += 4;
            }
            var plot = new SkiaSharp.SKRect(30, top + 6, Width - 10, Height - 20);
            var pies = Series.Where(s => s.ChartType == SeriesChartType.Pie || s.ChartType == SeriesChartType.Doughnut).ToList();
            var others = Series.Except(pies).ToList();
            if (pies.Count > 0)
            {
                Series s = pies[0];
                double sum = s.Points.Sum(p => Math.Abs(p.YValues[0]));
                float size = Math.Min(plot.Width, plot.Height), a = -90;
                var oval = new SkiaSharp.SKRect(plot.MidX - size / 2, plot.MidY - size / 2, plot.MidX + size / 2, plot.MidY + size / 2);
                for (int i = 0; i < s.Points.Count && sum > 0; i++)
                {
                    float sweep = (float)(360 * Math.Abs(s.Points[i].YValues[0]) / sum);
                    paint.Color = Sk(s.Points[i].Color, Palette[i % Palette.Length]);
                    paint.Style = SkiaSharp.SKPaintStyle.Fill;
                    using var path = new SkiaSharp.SKPath();
                    path.MoveTo(oval.MidX, oval.MidY);
                    path.ArcTo(oval, a, sweep, false);
                    path.Close();
                    canvas.DrawPath(path, paint);
                    a += sweep;
                }
                if (s.ChartType == SeriesChartType.Doughnut)
                {
                    paint.Color = Sk(BackColor, SkiaSharp.SKColors.White);
                    canvas.DrawCircle(oval.MidX, oval.MidY, size / 4, paint);
                }
            }
            if (others.Count > 0)
            {
                var ys = others.SelectMany(s => s.Points).Select(p => p.YValues[0]).ToList();
                double max = Math.Max(ys.DefaultIfEmpty(0).Max(), 0), min = Math.Min(ys.DefaultIfEmpty(0).Min(), 0);
                if (max == min) max = min + 1;
                int n = others.Max(s => s.Points.Count);
                float Y(double v) => plot.Bottom - (float)((v - min) / (max - min)) * plot.Height;
                paint.Color = SkiaSharp.SKColors.Gray;
                paint.Style = SkiaSharp.SKPaintStyle.Stroke;
                canvas.DrawLine(plot.Left, plot.Top, plot.Left, plot.Bottom, paint);
                canvas.DrawLine(plot.Left, Y(0), plot.Right, Y(0), paint);
                for (int si = 0; si < others.Count; si++)
                {
                    Series s = others[si];
                    paint.Color = Sk(s.Color, Palette[si % Palette.Length]);
                    float slot = plot.Width / Math.Max(n, 1);
                    bool bars = s.ChartType.ToString().Contains("Column") || s.ChartType.ToString().Contains("Bar");
                    SkiaSharp.SKPoint? last = null;
                    for (int i = 0; i < s.Points.Count; i++)
                    {
                        if (s.Points[i].IsEmpty) { last = null; continue; }
                        float y = Y(s.Points[i].YValues[0]);
                        if (bars)
                        {
                            float w = slot / (others.Count + 1), x = plot.Left + i * slot + w * (si + 0.5f);
                            paint.Style = SkiaSharp.SKPaintStyle.Fill;
                            canvas.DrawRect(new SkiaSharp.SKRect(x, Math.Min(y, Y(0)), x + w, Math.Max(y, Y(0))), paint);
                        }
                        else
                        {
                            var pt = new SkiaSharp.SKPoint(plot.Left + (i + 0.5f) * slot, y);
                            paint.Style = SkiaSharp.SKPaintStyle.Stroke;
                            paint.StrokeWidth = Math.Max(s.BorderWidth, 1);
                            if (last != null && s.ChartType != SeriesChartType.Point) canvas.DrawLine(last.Value, pt, paint);
                            if (s.MarkerStyle != MarkerStyle.None || s.ChartType == SeriesChartType.Point) canvas.DrawCircle(pt, 3, paint);
                            last = pt;
                        }
                    }
                }
            }
            using var image = surface.Snapshot();
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using var fs = IO.File.Create(fileName);
            data.SaveTo(fs);
        }
    }
}
