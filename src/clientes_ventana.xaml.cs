/*
 * Hosts client selection in a content control that starts on the seleccionar_cliente page. The add
 * button replaces that content with a clientes view that has venta set and deleting disabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para clientes_ventana.xaml
    /// </summary>
    public partial class clientes_ventana : Window
    {
        public clientes_ventana()
        {
            InitializeComponent();
            seleccion_clientes.Source = new Uri("Paginas/seleccionar_cliente.xaml", UriKind.Relative);


        }
 
        private void btn_Agregar(object sender, RoutedEventArgs e)
        {

            clientes abrir_clientes = new clientes();
            abrir_clientes.btn_eliminar.IsEnabled = false;
            abrir_clientes.venta = true;
            seleccion_clientes.Content = abrir_clientes;
        }

       

        /// <summary>
        /// Public string fields for other code to set and read.
        /// </summary>
        public string id_ { get; set; }

        public string RFC_ { get; set; }

        public string nombre_ { get; set; }

        public string direccion_ { get; set; }

        public string tel_ { get; set; }
    }
}
