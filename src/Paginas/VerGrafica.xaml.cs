/*
 * Charts sales over a date range with LiveCharts. The window is its own data context, exposing
 * Labels, the series collection and a currency formatter for the Y axis. It loads daily totals for
 * the range and draws them as one line. Entering a product code adds that product's daily sales
 * amounts as another line over the same labels. The clear button empties both series and labels.
 * Every drawing method shares Labels and _SeriesCollectionLINE, so the order of calls decides
 * which days appear on the axis.
 */
using LiveCharts;
using LiveCharts.Wpf;
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using Punto_de_Venta.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para VerGrafica.xaml
    /// </summary>
    public partial class VerGrafica : Window
    {
        public SeriesCollection _SeriesCollectionLINE { get; set; }
        public List<string> Labels { get; set; }
        public Func<double, string> YFormatter { get; set; }
        private DateTime startDate { get; set; }
        private DateTime endDate { get; set; }
        private List<GananciasDiarias> linea_ventas = new List<GananciasDiarias>();
        private List<GananciasDiariasPorProducto> linea_ventas_producto = new List<GananciasDiariasPorProducto>();
        private ProductoCRUD productoCRUD = new ProductoCRUD();
        private VentasCRUD ventasCRUD = new VentasCRUD();

        public VerGrafica(DateTime startDate, DateTime endDate)
        {
            InitializeComponent();
            this.startDate = startDate;
            this.endDate = endDate;

            _SeriesCollectionLINE = new SeriesCollection();
            // Y-axis values are shown in the current culture's currency format.
            YFormatter = value => value.ToString("C");
            Labels = new List<string>();

            // The window's own properties become the binding source. The first load comes after
            // this, so the chart is filled when the window opens.
            DataContext = this;
            cargar_linea_ganancia(startDate, endDate);
        }
        private void linea_totales()
        {
            // Clearing both first makes the totals line replace anything drawn before. Labels and
            // values are then added in the same order, so point i sits at label i.
            Labels.Clear();
            _SeriesCollectionLINE.Clear();

            var lst_ventas = new List<decimal>();
            foreach (GananciasDiarias venta in linea_ventas)
            {
                Labels.Add(venta.Dia);
                lst_ventas.Add(venta.Ganancias);
            }

            _SeriesCollectionLINE.Add(new LineSeries
            {
                Title = "Ventas",
                Values = new ChartValues<decimal>(lst_ventas)
            });
        }
        private void num_val_numero(object sender, TextCompositionEventArgs e)
        {
            // Any typed text containing a non-digit is rejected, so only digits reach the box.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        /// <summary>
        /// Adds a product's line on top of the current series without clearing them. Each call adds
        /// only the product's days missing from Labels and plots each point at its day's label, with
        /// zero on days without sales of that product.
        /// </summary>
        private void linea_totales_prod(string nombre)
        {
            var lst_cantidad_vendida = new List<decimal>();

            foreach (GananciasDiariasPorProducto venta in linea_ventas_producto)
            {
                if (!Labels.Contains(venta.Dia))
                    Labels.Add(venta.Dia);
                lst_cantidad_vendida.Add(venta.Cantidad_Vendida);
            }

            // For each label, that product's Subtotal_Venta on that day is summed. For example,
            // labels Mon, Tue and Wed with product sales only on Tue of 40 and 10 give 0, 50, 0.
            var lst = Labels.Select(dia => linea_ventas_producto.Where(v => v.Dia == dia).Sum(v => v.Subtotal_Venta)).ToList();
            _SeriesCollectionLINE.Add(new LineSeries
            {
                Title = nombre+": ",
                Values = new ChartValues<decimal>(lst),
            });
        }

        private void cargar_linea_ganancia(DateTime fi, DateTime ff)
        {
            linea_ventas = ventasCRUD.listar_ventas_2fechas(fi, ff);
            linea_totales();
        }
        private void txtcodigoproducto_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Blank input is ignored. A found product's sales are always queried over the
                // window's original start and end dates.
                if (tb_cod_producto.Text.Trim() != "")
                {
                    Producto producto = productoCRUD.buscar_producto_codigo(tb_cod_producto.Text.Trim());
                    if (producto != null)
                    {
                        linea_ventas_producto = ventasCRUD.listar_ventas_2fechas(producto.IdProducto, startDate, endDate);
                        linea_totales_prod(producto.Nombre);
                        tb_cod_producto.Text = "";
                        tb_cod_producto.Focus();
                    }
                    else
                    {
                        // For an unknown code, an info box is shown and the box is cleared for
                        // another try.
                        MessageBoxCustom message = new MessageBoxCustom("¡Producto inexistente!", MessageType.Info, MessageButtons.Ok);
                        message.ShowDialog();
                        tb_cod_producto.Text = "";
                        tb_cod_producto.Focus();
                    }
                }
            }
        }

        private void limpiarLineasGr(object sender, RoutedEventArgs e)
        {
            // Only the chart is emptied. A product line added afterwards starts from an empty
            // label list, so only that product's days appear on the axis.
            _SeriesCollectionLINE.Clear();
            Labels.Clear();
            tb_cod_producto.Focus();
        }
    }
}
