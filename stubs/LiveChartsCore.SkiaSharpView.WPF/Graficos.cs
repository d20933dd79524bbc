// STAND-IN for LiveChartsCore.SkiaSharpView.WPF, which is not served here: the CartesianChart and
// PieChart controls with the properties the statistics view binds. Each draws its series through
// the served LiveChartsCore.SkiaSharpView (SKCartesianChart / SKPieChart render an image) and
// shows that image; it draws again when its data or size change.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public abstract class GraficoImagen : Control
    {
        private readonly Image _imagen = new() { Stretch = System.Windows.Media.Stretch.None };

        protected GraficoImagen()
        {
            AddVisualChild(_imagen);
            SizeChanged += (_, _) => Redibujar();
            Loaded += (_, _) => Redibujar();
        }

        protected override int VisualChildrenCount => 1;
        protected override System.Windows.Media.Visual GetVisualChild(int index) => _imagen;

        protected override Size ArrangeOverride(Size finalSize)
        {
            _imagen.Arrange(new Rect(finalSize));
            return finalSize;
        }

        /// <summary>
        /// The chart is redrawn only when a property is replaced, on load or on resize. Adding to a
        /// bound series collection or editing its values leaves the image unchanged, unlike
        /// LiveCharts, whose controls follow those changes. The picture is static, with no
        /// tooltips, hover or animation.
        /// </summary>
        protected static void AlCambiar(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((GraficoImagen)d).Redibujar();

        protected abstract InMemorySkiaSharpChart CrearGrafico(int ancho, int alto);

        private void Redibujar()
        {
            int ancho = (int)ActualWidth, alto = (int)ActualHeight;
            if (ancho <= 0 || alto <= 0 || !IsLoaded)
                return;
            var grafico = CrearGrafico(ancho, alto);
            grafico.Background = SKColors.Transparent;
            using var png = new MemoryStream();
            grafico.SaveImage(png, SKEncodedImageFormat.Png, 100);
            png.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = png;
            bitmap.EndInit();
            bitmap.Freeze();
            _imagen.Source = bitmap;
        }
    }

    public class CartesianChart : GraficoImagen
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart), new PropertyMetadata(null, AlCambiar));
        public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
            nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, AlCambiar));
        public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
            nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, AlCambiar));
        public static readonly DependencyProperty ZoomModeProperty = DependencyProperty.Register(
            nameof(ZoomMode), typeof(ZoomAndPanMode), typeof(CartesianChart), new PropertyMetadata(ZoomAndPanMode.None));

        public IEnumerable<ISeries> Series { get => (IEnumerable<ISeries>)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
        public IEnumerable<ICartesianAxis> XAxes { get => (IEnumerable<ICartesianAxis>)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }
        public IEnumerable<ICartesianAxis> YAxes { get => (IEnumerable<ICartesianAxis>)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }
        /// <summary>Kept for the binding; a drawn image is not zoomed or panned.</summary>
        public ZoomAndPanMode ZoomMode { get => (ZoomAndPanMode)GetValue(ZoomModeProperty); set => SetValue(ZoomModeProperty, value); }

        protected override InMemorySkiaSharpChart CrearGrafico(int ancho, int alto)
        {
            var grafico = new SKCartesianChart { Width = ancho, Height = alto, Series = Series ?? Array.Empty<ISeries>() };
            if (XAxes != null) grafico.XAxes = XAxes;
            if (YAxes != null) grafico.YAxes = YAxes;
            return grafico;
        }
    }

    public class PieChart : GraficoImagen
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(IEnumerable<ISeries>), typeof(PieChart), new PropertyMetadata(null, AlCambiar));

        public IEnumerable<ISeries> Series { get => (IEnumerable<ISeries>)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }

        protected override InMemorySkiaSharpChart CrearGrafico(int ancho, int alto) =>
            new SKPieChart { Width = ancho, Height = alto, Series = Series ?? Array.Empty<ISeries>() };
    }
}
