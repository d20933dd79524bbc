// STAND-IN for LiveCharts.Wpf 0.9, which is not served here: SeriesCollection, ChartValues<T>,
// LineSeries, ColumnSeries, Axis (Title, Labels, LabelFormatter) and a CartesianChart (Series,
// LegendLocation, AxisX, AxisY) that draws lines and columns with plain WPF drawing, again each
// time a series or its values change.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace LiveCharts
{
    public enum LegendLocation { None, Top, Bottom, Left, Right }

    public class ChartValues<T> : ObservableCollection<T>
    {
        public ChartValues(IEnumerable<T> values) : base(values) { }
    }

    public class SeriesCollection : ObservableCollection<Wpf.Series> { }
}

namespace LiveCharts.Wpf
{
    public abstract class Series
    {
        public string Title { get; set; }
        public IEnumerable Values { get; set; }
        internal double[] Numeros() => Values?.Cast<object>().Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray() ?? Array.Empty<double>();
    }

    public class LineSeries : Series { }

    public class ColumnSeries : Series { }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(Axis), new PropertyMetadata(null, Redibujar));
        public static readonly DependencyProperty LabelsProperty = DependencyProperty.Register(nameof(Labels), typeof(IList<string>), typeof(Axis), new PropertyMetadata(null, Redibujar));
        public static readonly DependencyProperty LabelFormatterProperty = DependencyProperty.Register(nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis), new PropertyMetadata(null, Redibujar));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public IList<string> Labels { get => (IList<string>)GetValue(LabelsProperty); set => SetValue(LabelsProperty, value); }
        public Func<double, string> LabelFormatter { get => (Func<double, string>)GetValue(LabelFormatterProperty); set => SetValue(LabelFormatterProperty, value); }

        internal CartesianChart Grafico;

        private static void Redibujar(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((Axis)d).Grafico?.InvalidateVisual();
    }

    public class CartesianChart : FrameworkElement
    {
        private static readonly Brush[] Colores =
        {
            new SolidColorBrush(Color.FromRgb(33, 150, 243)), new SolidColorBrush(Color.FromRgb(244, 67, 54)),
            new SolidColorBrush(Color.FromRgb(76, 175, 80)), new SolidColorBrush(Color.FromRgb(255, 152, 0)),
            new SolidColorBrush(Color.FromRgb(156, 39, 176)), new SolidColorBrush(Color.FromRgb(0, 150, 136)),
        };

        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(CartesianChart), new PropertyMetadata(null, AlCambiarSeries));
        public static readonly DependencyProperty LegendLocationProperty = DependencyProperty.Register(nameof(LegendLocation), typeof(LegendLocation), typeof(CartesianChart),
            new FrameworkPropertyMetadata(LegendLocation.None, FrameworkPropertyMetadataOptions.AffectsRender));

        public SeriesCollection Series { get => (SeriesCollection)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
        public LegendLocation LegendLocation { get => (LegendLocation)GetValue(LegendLocationProperty); set => SetValue(LegendLocationProperty, value); }
        public ObservableCollection<Axis> AxisX { get; } = new();
        public ObservableCollection<Axis> AxisY { get; } = new();

        public CartesianChart()
        {
            AxisX.CollectionChanged += AlCambiarEjes;
            AxisY.CollectionChanged += AlCambiarEjes;
        }

        /// <summary>Axes join the logical tree so their bindings see the chart's DataContext.</summary>
        private void AlCambiarEjes(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Axis eje in e.NewItems ?? Array.Empty<Axis>())
            {
                eje.Grafico = this;
                AddLogicalChild(eje);
            }
            InvalidateVisual();
        }

        private static void AlCambiarSeries(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grafico = (CartesianChart)d;
            if (e.OldValue is SeriesCollection viejas) viejas.CollectionChanged -= grafico.AlCambiarColeccion;
            // Only series added to the collection after it is assigned get their Values watched.
            // Series already in it when Series is set, or a Values collection replaced later,
            // redraw only on some other change, whereas LiveCharts updates on all of these.
            if (e.NewValue is SeriesCollection nuevas) nuevas.CollectionChanged += grafico.AlCambiarColeccion;
            grafico.InvalidateVisual();
        }

        private void AlCambiarColeccion(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Series s in e.NewItems ?? Array.Empty<Series>())
                if (s.Values is INotifyCollectionChanged valores) valores.CollectionChanged += (_, _) => InvalidateVisual();
            InvalidateVisual();
        }

        private FormattedText Texto(string texto, double tamano, Brush color) =>
            new(texto ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), tamano, color, 1.0);

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            var series = Series?.ToList() ?? new List<Series>();
            var valores = series.Select(s => s.Numeros()).ToList();
            int puntos = valores.Select(v => v.Length).DefaultIfEmpty(0).Max();
            if (puntos == 0 || ActualWidth < 60 || ActualHeight < 60) return;

            // Only the first X axis and the first Y axis are used; LiveCharts can draw several and
            // assign series to them.
            var ejeX = AxisX.FirstOrDefault();
            var ejeY = AxisY.FirstOrDefault();
            double max = Math.Max(0, valores.SelectMany(v => v).DefaultIfEmpty(0).Max());
            double min = Math.Min(0, valores.SelectMany(v => v).DefaultIfEmpty(0).Min());
            if (max == min) max = min + 1;

            double izquierda = 70, arriba = 10, abajo = 40;
            double derecha = LegendLocation == LegendLocation.Right ? 150 : 10;
            var area = new Rect(izquierda, arriba, Math.Max(10, ActualWidth - izquierda - derecha), Math.Max(10, ActualHeight - arriba - abajo));
            var ejes = new Pen(Brushes.Gray, 1);
            dc.DrawLine(ejes, area.BottomLeft, area.TopLeft);
            dc.DrawLine(ejes, area.BottomLeft, area.BottomRight);
            double Y(double v) => area.Bottom - (v - min) / (max - min) * area.Height;

            var formato = ejeY?.LabelFormatter ?? (v => v.ToString("N0", CultureInfo.CurrentCulture));
            for (int i = 0; i <= 4; i++)
            {
                double v = min + (max - min) * i / 4;
                var t = Texto(formato(v), 11, Brushes.Gray);
                dc.DrawText(t, new Point(area.Left - t.Width - 6, Y(v) - t.Height / 2));
            }

            double paso = area.Width / puntos;
            var etiquetas = ejeX?.Labels;
            for (int i = 0; i < puntos && etiquetas != null && i < etiquetas.Count; i++)
            {
                var t = Texto(etiquetas[i], 10, Brushes.Gray);
                dc.DrawText(t, new Point(area.Left + paso * (i + 0.5) - t.Width / 2, area.Bottom + 4));
            }
            if (!string.IsNullOrEmpty(ejeX?.Title))
            {
                var t = Texto(ejeX.Title, 11, Brushes.DimGray);
                dc.DrawText(t, new Point(area.Left + (area.Width - t.Width) / 2, area.Bottom + 20));
            }

            var columnas = series.Where(s => s is ColumnSeries).ToList();
            double anchoColumna = columnas.Count == 0 ? 0 : paso * 0.8 / columnas.Count;
            for (int s = 0; s < series.Count; s++)
            {
                var color = Colores[s % Colores.Length];
                var v = valores[s];
                if (series[s] is ColumnSeries)
                {
                    int k = columnas.IndexOf(series[s]);
                    for (int i = 0; i < v.Length; i++)
                    {
                        double x = area.Left + paso * i + paso * 0.1 + anchoColumna * k;
                        dc.DrawRectangle(color, null, new Rect(new Point(x, Y(Math.Max(0, v[i]))), new Point(x + anchoColumna, Y(Math.Min(0, v[i])))));
                    }
                }
                else
                {
                    // Lines are straight segments with dots and no area fill, while a LiveCharts
                    // LineSeries by default is smoothed and filled below.
                    var pluma = new Pen(color, 2);
                    for (int i = 0; i < v.Length; i++)
                    {
                        var p = new Point(area.Left + paso * (i + 0.5), Y(v[i]));
                        if (i > 0) dc.DrawLine(pluma, new Point(area.Left + paso * (i - 0.5), Y(v[i - 1])), p);
                        dc.DrawEllipse(color, null, p, 3, 3);
                    }
                }
                // Only a Right legend is drawn; Top, Bottom and Left show none here, though
                // LiveCharts draws them.
                if (LegendLocation == LegendLocation.Right)
                {
                    dc.DrawRectangle(color, null, new Rect(area.Right + 12, arriba + s * 20 + 4, 10, 10));
                    dc.DrawText(Texto(series[s].Title, 11, Brushes.DimGray), new Point(area.Right + 28, arriba + s * 20));
                }
            }
        }
    }
}
