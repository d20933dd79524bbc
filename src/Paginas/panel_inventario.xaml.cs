/*
 * Hosts the inventory views in one content area, opening on the general list; each button builds a
 * new page, so inventario_grafico requeries products and categories whenever it is shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para panel_inventario.xaml
    /// </summary>
    public partial class panel_inventario : Page
    {
        public panel_inventario()
        {
            InitializeComponent();
            _panel_inventario.Content = new inventario();
        }

        private void general(object sender, RoutedEventArgs e)
        {
            _panel_inventario.Content = new inventario();
        }

        private void detalles(object sender, RoutedEventArgs e)
        {
            _panel_inventario.Content = new inventario_grafico();
        }
    }
}
