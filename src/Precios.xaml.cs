/*
 * Price-check page: typing or scanning a barcode and pressing Enter looks the product up through
 * ProductoCRUD and shows its name, description and sale price, then clears the box for the next
 * code.
 */
using MaterialDesignThemes.Wpf;
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para Precios.xaml
    /// </summary>
    public partial class Precios : Page
    {
        ProductoCRUD productosCRUD = new ProductoCRUD();

        List<Categoria> lstc = new List<Categoria>();
        public Precios()
        {
            InitializeComponent();
            tb_codigo_barras.Focus();
        }

        private void txtcodigoproducto_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Producto p = productosCRUD.buscar_producto_codigo(tb_codigo_barras.Text.Trim());

                if (p != null)
                {
                    nombre_producto.Text = p.Nombre;
                    descripcion_producto.Text = p.Descripcion;
                    // Formats the price with exactly two decimals using es-PE number rules, after
                    // a literal dollar sign.
                    precio_producto.Text = "$" + p.PrecioVenta.ToString("0.00", new CultureInfo("es-PE"));
                }

                // Runs whether or not a product was found, so an unknown code leaves the previous
                // product's details on screen.
                tb_codigo_barras.Text = "";
                tb_codigo_barras.Focus();
            }
        }
    }
}
