using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para provedores.xaml
    /// </summary>
    public partial class provedores : Page
    {
        /// <summary>
        /// The page has no content or logic yet.
        /// </summary>
        public provedores()
        {
            InitializeComponent();
        }
    }
}
