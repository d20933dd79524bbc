/*
 * Hosts the configuration sub-pages in one content area, opening on Datos; each button builds a
 * new page, so Datos reloads the store record and settings on every switch.
 */
using System.Windows;
using System.Windows.Controls;

namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para panel_configuracion.xaml
    /// </summary>
    public partial class panel_configuracion : Page
    {
        public panel_configuracion()
        {
            InitializeComponent();
            _panel_configuracion.Content = new Datos();
        }

        private void vista_temas(object sender, RoutedEventArgs e)
        {
            _panel_configuracion.Content = new configuracion();
        }

        private void vista_datos(object sender, RoutedEventArgs e)
        {
            _panel_configuracion.Content = new Datos();
        }
    }
}
