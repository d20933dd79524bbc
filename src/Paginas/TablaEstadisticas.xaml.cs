using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using System.Windows;

namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para TablaEstadisticas.xaml
    /// </summary>
    public partial class TablaEstadisticas : Window
    {
        /// <summary>
        /// Window with no logic beyond building its controls from the XAML.
        /// </summary>
        public TablaEstadisticas()
        {
            InitializeComponent();
        }
    }
}
