/*
 * Client picker page hosted in a clientes_ventana dialog: it fills a grid with each person whose
 * TipoPersona is 3. A row button copies that person's details onto the window and closes it with a
 * true dialog result.
 */
using Punto_de_Venta.Logica;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para seleccionar_cliente.xaml
    /// </summary>
    public partial class seleccionar_cliente : Page
    {
        PersonasCRUD personasCRUD = new PersonasCRUD();
        public seleccionar_cliente()
        {
            InitializeComponent();
            llenar_tabla();
        }

        public void llenar_tabla()
        {
            // Loads the full list from PersonasCRUD and filters it in memory.
            var consulta = (from Persona in personasCRUD.listar() where Persona.TipoPersona == 3 select Persona).ToList();

            // Projects to an anonymous type with only the grid's columns, and Seleccionar reads
            // these property names back.
            var nuevalista = from persona in consulta select new { persona.IdPersona, persona.Documento, persona.Nombre, persona.Direccion, persona.Telefono };

            dg_db.ItemsSource = nuevalista.ToList();
        }

        private void Seleccionar(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's DataContext is the row's anonymous object, so dynamic binding reads
                // its properties.
                dynamic cliente_seleccionado = ((Button)e.Source).DataContext;

                ((clientes_ventana)Window.GetWindow(this)).id_ = Convert.ToString(cliente_seleccionado.IdPersona);
                ((clientes_ventana)Window.GetWindow(this)).RFC_ = cliente_seleccionado.Documento;
                ((clientes_ventana)Window.GetWindow(this)).nombre_ = cliente_seleccionado.Nombre;
                ((clientes_ventana)Window.GetWindow(this)).direccion_ = cliente_seleccionado.Direccion;
                ((clientes_ventana)Window.GetWindow(this)).tel_ = cliente_seleccionado.Telefono;
                
                ((clientes_ventana)Window.GetWindow(this)).DialogResult = true;

                ((clientes_ventana)Window.GetWindow(this)).Close();
            }
            catch (Exception ex)
            {
                // Any failure is reported here, for example a host window that is not a
                // clientes_ventana or a window not shown as a dialog when DialogResult is set, and
                // it leaves the window open.
                MessageBox.Show(ex.Message);
                return;
            }

        }
    }
}
