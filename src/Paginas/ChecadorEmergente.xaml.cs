/*
 * A pop-up price checker: it opens with focus on the barcode box. Pressing Enter looks up the
 * typed code through ProductoCRUD and shows the product's name, description and sale price. Escape
 * closes the window.
 */
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using Punto_de_Venta.Properties;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para ChecadorEmergente.xaml
    /// </summary>
    public partial class ChecadorEmergente : Window
    {
        ProductoCRUD productoCRUD = new ProductoCRUD();
        public ChecadorEmergente()
        {
            InitializeComponent();
            tb_codigo_barras.Focus();
        }

        private void txtcodigoproducto_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return starts a lookup; other keys just fill the box. The code is trimmed
            // before the search, so surrounding spaces don't stop a match.
            if (e.Key == Key.Return)
            {
                // If no product matches, the previous product's name, price and description are
                // cleared, and so is the code box.
                Producto producto = productoCRUD.buscar_producto_codigo(tb_codigo_barras.Text.Trim());
                if (producto != null) {
                    nombre_producto.Text = producto.Nombre;
                    descripcion_producto.Text = producto.Descripcion;
                    // The sale price is shown with exactly two decimals using the es-PE culture
                    // and a dollar sign in front, so a price of 12.5 appears with two digits after
                    // the separator.
                    precio_producto.Text = "$"+ producto.PrecioVenta.ToString("0.00", new CultureInfo("es-PE"));
                } else {
                    nombre_producto.Text = "";
                    descripcion_producto.Text = "";
                    precio_producto.Text = "";
                }
                // The box is emptied and refocused whether or not a product was found, so the next
                // code can be typed at once.
                tb_codigo_barras.Text = "";
                tb_codigo_barras.Focus();
            }
        }

        private void cerrar(object sender, KeyEventArgs e)
        {
            // Escape closes the checker; any other key is ignored by this handler.
            if (e.Key == Key.Escape)
            {
                this.Close();
            }

        }
    }
}
