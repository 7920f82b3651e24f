// Stand-in for the LiveCharts package (namespaces LiveCharts and LiveCharts.Wpf), which the
// registry here does not serve. It holds only what BelsaNor uses: chart values, a series
// collection, line series and a plain chart control that draws each series as a line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
    }

    public class SeriesCollection : ObservableCollection<Wpf.LineSeries>
    {
    }

    public class ChartPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace LiveCharts.Wpf
{
    public class LineSeries
    {
        public string Title { get; set; }
        public IList Values { get; set; }
        /// <summary>
        /// Stored but never read by CartesianChart here, so no point markers are drawn whatever it
        /// holds; in LiveCharts it sets the marker shape drawn at each point, and null turns
        /// markers off.
        /// </summary>
        public Geometry PointGeometry { get; set; }
        public Func<ChartPoint, string> LabelPoint { get; set; }
    }

    /// <summary>
    /// Draws every series as a polyline scaled to the control, with a legend line per series that
    /// shows its title and the label of its last point.
    /// </summary>
    public class CartesianChart : FrameworkElement
    {
        private static readonly Brush[] _palette = { Brushes.SteelBlue, Brushes.OrangeRed, Brushes.SeaGreen, Brushes.Goldenrod, Brushes.MediumPurple };

        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(CartesianChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSeriesChanged));

        public SeriesCollection Series
        {
            get => (SeriesCollection)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (CartesianChart)d;
            if (e.OldValue is SeriesCollection oldSeries)
            {
                oldSeries.CollectionChanged -= chart.OnSeriesCollectionChanged;
            }
            if (e.NewValue is SeriesCollection newSeries)
            {
                newSeries.CollectionChanged += chart.OnSeriesCollectionChanged;
            }
            chart.WatchValues();
        }

        private void OnSeriesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            WatchValues();
            InvalidateVisual();
        }

        private void OnValuesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        private void WatchValues()
        {
            foreach (var values in Series?.Select(s => s.Values).OfType<INotifyCollectionChanged>() ?? Enumerable.Empty<INotifyCollectionChanged>())
            {
                values.CollectionChanged -= OnValuesChanged;
                values.CollectionChanged += OnValuesChanged;
            }
        }

        /// <summary>
        /// Draws only the polylines and a title-and-last-value label for each series, with no axes,
        /// tooltips or animation, whereas LiveCharts' CartesianChart adds default axes and animates
        /// changes.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            if (Series == null)
                return;

            var lines = Series.Select(s => s.Values?.Cast<object>().Select(Convert.ToDouble).ToList() ?? new List<double>()).ToList();
            if (lines.All(points => points.Count == 0))
                return;

            double min = lines.SelectMany(points => points).Min();
            double range = Math.Max(lines.SelectMany(points => points).Max() - min, 1e-9);
            double width = ActualWidth;
            double height = ActualHeight;
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            for (int s = 0; s < Series.Count; s++)
            {
                var series = Series[s];
                var points = lines[s];
                if (points.Count == 0)
                    continue;

                var pen = new Pen(_palette[s % _palette.Length], 1.5);
                double step = points.Count > 1 ? width / (points.Count - 1) : 0;
                for (int i = 1; i < points.Count; i++)
                {
                    drawingContext.DrawLine(pen,
                        new Point((i - 1) * step, height - (points[i - 1] - min) / range * height),
                        new Point(i * step, height - (points[i] - min) / range * height));
                }

                var last = new ChartPoint { X = points.Count - 1, Y = points[^1] };
                string label = series.LabelPoint != null ? series.LabelPoint(last) : last.Y.ToString("N2", CultureInfo.CurrentCulture);
                var text = new FormattedText($"{series.Title}: {label}", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, pen.Brush, dpi);
                drawingContext.DrawText(text, new Point(4, 4 + s * 16));
            }
        }
    }
}
