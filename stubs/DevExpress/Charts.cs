// Stand-in for DevExpress WPF (charts): holds the series data and draws lines and side-by-side bars.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace DevExpress.Xpf.Charts
{
    public enum ScaleType { Qualitative }
    public enum HorizontalPosition { RightOutside }
    public enum VerticalPosition { Top }

    public class Legend
    {
        /// <summary>
        /// These positions are stored but never read: OnRender always draws the legend at the
        /// right, below the titles, while DevExpress places the legend by these values.
        /// </summary>
        public HorizontalPosition HorizontalPosition { get; set; }
        public VerticalPosition VerticalPosition { get; set; }
    }

    public class AxisTitle
    {
        public object Content { get; set; }
    }

    public class AxisX2D
    {
        public AxisTitle Title { get; set; }
    }

    public class Title : ContentControl
    {
        /// <summary>
        /// Dock is stored but never read: every title is drawn centred above the plot, in
        /// collection order, while in DevExpress Dock puts a title on the chosen side.
        /// </summary>
        public Dock Dock { get; set; }
    }

    public class SeriesPoint
    {
        public SeriesPoint(string argument, double value)
        {
            Argument = argument;
            Value = value;
        }

        public string Argument { get; }
        public double Value { get; }
    }

    public class ChartHitInfo
    {
        public SeriesPoint SeriesPoint { get; internal set; }
    }

    public abstract class Series
    {
        public string DisplayName { get; set; }
        public Brush Brush { get; set; }
        /// <summary>
        /// Ignored by OnRender, and the enum here has only Qualitative: arguments always become
        /// evenly spaced categories in first-seen order, while DevExpress also has Numerical and
        /// DateTime scales that space arguments by value.
        /// </summary>
        public ScaleType ArgumentScaleType { get; set; }
        public ObservableCollection<SeriesPoint> Points { get; } = new ObservableCollection<SeriesPoint>();
    }

    public class SplineSeries2D : Series { }

    public class BarSideBySideSeries2D : Series { }

    [ContentProperty(nameof(Series))]
    public class XYDiagram2D
    {
        internal event EventHandler Changed;

        public XYDiagram2D()
        {
            Series.CollectionChanged += (s, e) =>
            {
                foreach (Series x in e.NewItems ?? new Series[0]) x.Points.CollectionChanged += (s2, e2) => Changed?.Invoke(this, EventArgs.Empty);
                Changed?.Invoke(this, EventArgs.Empty);
            };
        }

        public AxisX2D AxisX { get; set; }
        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();
    }

    /// <summary>Arguments are categories in first-seen order; lines join the points, bars stand side by side.</summary>
    [ContentProperty(nameof(Diagram))]
    public class ChartControl : Control
    {
        static readonly Brush[] Palette = { Brushes.SteelBlue, Brushes.OrangeRed, Brushes.SeaGreen, Brushes.Goldenrod, Brushes.MediumPurple, Brushes.Gray };
        XYDiagram2D diagram;
        readonly List<KeyValuePair<Rect, SeriesPoint>> bars = new List<KeyValuePair<Rect, SeriesPoint>>();

        public ChartControl()
        {
            Titles.CollectionChanged += (s, e) => InvalidateVisual();
        }

        public XYDiagram2D Diagram
        {
            get => diagram;
            set
            {
                diagram = value;
                diagram.Changed += (s, e) => InvalidateVisual();
                InvalidateVisual();
            }
        }

        public Legend Legend { get; set; }
        public ObservableCollection<Title> Titles { get; } = new ObservableCollection<Title>();

        /// <summary>SeriesPoint is the bar under the point, or null.</summary>
        public ChartHitInfo CalcHitInfo(Point point) =>
            new ChartHitInfo { SeriesPoint = bars.LastOrDefault(b => b.Key.Contains(point)).Value };

        /// <summary>Takes 500 x 300 where the space is unbounded (e.g. in a popup).</summary>
        protected override Size MeasureOverride(Size constraint)
        {
            Size size = base.MeasureOverride(constraint);
            return new Size(double.IsInfinity(constraint.Width) ? 500 : size.Width, double.IsInfinity(constraint.Height) ? 300 : size.Height);
        }

        protected override void OnRender(DrawingContext dc)
        {
            bars.Clear();
            Size size = RenderSize;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(size));
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            FormattedText Text(object s, double em) => new FormattedText(Convert.ToString(s), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, em, Brushes.Black, dpi);

            double top = 4;
            foreach (Title t in Titles)
            {
                FormattedText ft = Text(t.Content, 16);
                dc.DrawText(ft, new Point(Math.Max(0, (size.Width - ft.Width) / 2), top));
                top += ft.Height + 4;
            }

            List<Series> series = diagram?.Series.ToList() ?? new List<Series>();
            Brush[] brushes = series.Select((s, i) => s.Brush ?? Palette[i % Palette.Length]).ToArray();
            double right = size.Width - 8;
            if (Legend != null && series.Count > 0)
            {
                FormattedText[] names = series.Select(s => Text(s.DisplayName, 12)).ToArray();
                right -= names.Max(n => n.Width) + 24;
                for (int i = 0; i < names.Length; i++)
                {
                    dc.DrawRectangle(brushes[i], null, new Rect(right + 8, top + 8 + i * 18, 12, 12));
                    dc.DrawText(names[i], new Point(right + 24, top + 6 + i * 18));
                }
            }

            double bottom = size.Height - 24;
            object axisTitle = diagram?.AxisX?.Title?.Content;
            if (axisTitle != null)
            {
                FormattedText ft = Text(axisTitle, 12);
                bottom -= ft.Height;
                dc.DrawText(ft, new Point(Math.Max(0, (size.Width - ft.Width) / 2), size.Height - ft.Height - 2));
            }

            var args = new Dictionary<string, int>();
            foreach (SeriesPoint p in series.SelectMany(s => s.Points))
                if (p.Argument != null && !args.ContainsKey(p.Argument)) args.Add(p.Argument, args.Count);
            if (args.Count == 0) return;

            var plot = new Rect(56, top + 8, Math.Max(1, right - 56), Math.Max(1, bottom - top - 8));
            List<BarSideBySideSeries2D> barSeries = series.OfType<BarSideBySideSeries2D>().ToList();
            double min = series.SelectMany(s => s.Points).Min(p => p.Value), max = series.SelectMany(s => s.Points).Max(p => p.Value);
            if (barSeries.Count > 0) { min = Math.Min(min, 0); max = Math.Max(max, 0); }
            if (max <= min) max = min + 1;
            double Y(double v) => plot.Bottom - (v - min) / (max - min) * plot.Height;
            double step = plot.Width / args.Count;

            var grid = new Pen(Brushes.LightGray, 1);
            for (int i = 0; i <= 4; i++)
            {
                double v = min + (max - min) * i / 4, y = Y(v);
                dc.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y));
                FormattedText ft = Text(v.ToString("0.##"), 10);
                dc.DrawText(ft, new Point(plot.Left - ft.Width - 4, y - ft.Height / 2));
            }
            dc.DrawRectangle(null, new Pen(Brushes.Gray, 1), plot);

            double labelWidth = args.Keys.Max(a => Text(a, 10).Width) + 8;
            int every = Math.Max(1, (int)Math.Ceiling(labelWidth / step));
            foreach (KeyValuePair<string, int> a in args)
            {
                if (a.Value % every != 0) continue;
                FormattedText ft = Text(a.Key, 10);
                dc.DrawText(ft, new Point(plot.Left + step * (a.Value + 0.5) - ft.Width / 2, plot.Bottom + 2));
            }

            for (int i = 0; i < series.Count; i++)
            {
                List<SeriesPoint> points = series[i].Points.Where(p => p.Argument != null).ToList();
                if (points.Count == 0) continue;
                if (series[i] is BarSideBySideSeries2D bar)
                {
                    double width = step * 0.8 / barSeries.Count, offset = step * 0.1 + width * barSeries.IndexOf(bar);
                    foreach (SeriesPoint p in points)
                    {
                        var r = new Rect(new Point(plot.Left + step * args[p.Argument] + offset, Y(p.Value)), new Point(plot.Left + step * args[p.Argument] + offset + width, Y(0)));
                        dc.DrawRectangle(brushes[i], null, r);
                        bars.Add(new KeyValuePair<Rect, SeriesPoint>(r, p));
                    }
                }
                else
                {
                    // Points are joined by straight segments, so a SplineSeries2D shows as a
                    // polyline here, while DevExpress draws a smoothed curve through them.
                    var line = new StreamGeometry();
                    using (StreamGeometryContext g = line.Open())
                    {
                        Point At(SeriesPoint p) => new Point(plot.Left + step * (args[p.Argument] + 0.5), Y(p.Value));
                        g.BeginFigure(At(points[0]), false, false);
                        g.PolyLineTo(points.Skip(1).Select(At).ToList(), true, true);
                    }
                    dc.DrawGeometry(null, new Pen(brushes[i], 2), line);
                }
            }
        }
    }
}
