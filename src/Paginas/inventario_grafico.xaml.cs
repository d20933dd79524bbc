/*
 * Shows inventory totals, a grid of product counts per category and a column chart of stock per
 * product for the category picked from the grid. The constructor creates the chart collections and
 * sets the page as its own DataContext so bindings find them, then listar_categorias caches all
 * products and builds the grid rows. Seleccionar filters that cached list by the chosen category
 * and rebuilds the chart series and labels.
 */
using LiveCharts;
using LiveCharts.Wpf;
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para inventario_grafico.xaml
    /// </summary>
    public partial class inventario_grafico : Page
    {
        List<Producto> productos;
        List<InvCategoria> productos_cantidad;
        ProductoCRUD productoCRUD = new ProductoCRUD();
        CategoriasCRUD categoriaCRUD = new CategoriasCRUD();

        public SeriesCollection SeriesCollection { get; set; }
        public List<string> Labels { get; set; }
        public Func<double, string> Formatter { get; set; }
        public inventario_grafico()
        {
            InitializeComponent();

            SeriesCollection = new SeriesCollection();
            Labels = new List<string>();
            // Axis values use the "N" format of the current culture, e.g. 1234.5 becomes
            // "1,234.50" under en-US.
            Formatter = value => value.ToString("N");

            tb_productos_registrados.Text = productoCRUD.obtener_productos_totales_registrados().ToString();
            tb_stock_total.Text = productoCRUD.obtener_stock_completo().ToString();
            productos_cantidad = new List<InvCategoria>();
            // The grid is bound to this same list instance; since List<T> sends no change notices,
            // listar_categorias calls Items.Refresh after refilling it.
            dg_inventario.ItemsSource = productos_cantidad;

            this.DataContext = this;

            listar_categorias();
        }

        private void listar_categorias()
        {
            // Cleared first so a repeated call does not duplicate rows.
            productos_cantidad.Clear();
            productos = productoCRUD.listar_productos();
            foreach (Categoria c in categoriaCRUD.listar_categorias())
            {                
                productos_cantidad.Add(new InvCategoria
                {
                    id = c.IdCategoria,
                    nombre = c.DescripcionCategoria,
                    cantidad = productoCRUD.contar_productos_categoria(c.IdCategoria)
                });
            }
            dg_inventario.Items.Refresh();
        }

        private void Seleccionar(object sender, System.Windows.RoutedEventArgs e)
        {
            // The clicked button's DataContext is the grid row's InvCategoria; dynamic resolves id
            // and nombre at run time.
            dynamic rows = ((Button)e.Source).DataContext;

            // Grafico
            this.SeriesCollection.Clear();
            Labels.Clear();

            //cantidades de productos segun la categoria seleccionada
            List<double> Productos_cantidad = new List<double>();

            var resultPr = from pr in productos
                           where pr.Categoria == rows.id
                           select pr;

            // Values and labels are appended together, so the i-th column lines up with the i-th
            // label.
            foreach (var item in resultPr)
            {
                // Stock is converted because the series holds doubles.
                Productos_cantidad.Add(Convert.ToDouble(item.Stock));
                Labels.Add(item.Nombre + " " + item.Descripcion);
            }

            this.SeriesCollection.Add(
            new ColumnSeries
            {
                Title = rows.nombre,
                Values = new ChartValues<double>(Productos_cantidad)
            });
        }
    }

    public class InvCategoria
    {
        public int id { get; set; }
        public string nombre { get; set; }
        public int cantidad { get; set; }

        public InvCategoria()
        {
        }
    }
}
