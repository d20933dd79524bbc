/*
 * Manages customer records, which are Persona rows with TipoPersona 3, on a WPF page through one
 * PersonasCRUD instance that all handlers share. The grid is filled when the page is built and
 * again after each save or delete. A row's button copies that row into the edit fields. The hidden
 * txt_id then decides whether saving inserts (0) or updates. When venta is true, a save also puts
 * a new seleccionar_cliente page into the host window's selection frame.
 */
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Punto_de_Venta
{
    /// <summary>
    /// Interaction logic for clientes.xaml
    /// </summary>
    public partial class clientes : Page
    {
        /// <summary>
        /// When true, the page must be hosted in a clientes_ventana, because the save handler casts
        /// the parent window to that type.
        /// </summary>
        public bool venta { get; set; }
        PersonasCRUD personasCRUD = new PersonasCRUD();

        public clientes()
        {
            InitializeComponent();
            llenar_tabla();
        }

        /// <summary>
        /// RFC, name and address are required, but the phone is not; on any empty field an info box
        /// is shown and false returned.
        /// </summary>
        private bool verificacion_campos() {
            if (RFC.Text.Equals("") || nombre.Text.Equals("") || direccion.Text.Equals("")) {
                new MessageBoxCustom("¡Necesita llenar todos los campos!", MessageType.Info, MessageButtons.Ok).ShowDialog();
                return false;
            }
            return true;
        }

        public void llenar_tabla() {
            // Fetches the whole list again on each call and keeps only type 3 rows, so other
            // person types never appear in this grid.
            List<Persona> lp = personasCRUD.listar().Where(p => p.TipoPersona == 3).ToList();
            dg_db.ItemsSource = lp;
        }

        /// <summary>
        /// Walks up the visual tree to find the nearest element of the given type.
        /// </summary>
        private TargetType GetParent<TargetType>(DependencyObject o) where TargetType : DependencyObject
        {
            // Recurses from the element toward the root, returning the first match or null if the
            // root is passed; for a row button this finds its DataGridRow.
            return o == null ? null : o is TargetType ? (TargetType)o : this.GetParent<TargetType>(System.Windows.Media.VisualTreeHelper.GetParent(o));
        }

        private void Seleccionar(object sender, RoutedEventArgs e)
        {
            try
            {
                // The DataContext is read as dynamic, so property names resolve at runtime and a
                // missing one throws into the catch below.
                dynamic selectedCell = ((Button)e.Source).DataContext;

                DataGridRow selectedRow = this.GetParent<DataGridRow>((Button)sender);

                int index = dg_db.Items.IndexOf(selectedRow.Item);

                txt_id.Text = Convert.ToString(selectedCell.IdPersona);
                // Stored as index plus one, so a value of 0 means nothing is selected, which the
                // delete handler relies on.
                txt_index.Text = Convert.ToString(index + 1);
                RFC.Text = selectedCell.Documento;
                nombre.Text = selectedCell.Nombre;
                direccion.Text = selectedCell.Direccion;
                tel.Text = selectedCell.Telefono;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        private void click_btn_guardar(object sender, RoutedEventArgs e)
        {
            if (verificacion_campos() == false) {
                return;
            }

            // Clave and usuario are left blank and TipoPersona is 3 so the record counts as a
            // customer; FechaCreacion is reset on updates too.
            Persona persona = new Persona
            {
                Documento= RFC.Text.Trim(),
                Nombre = nombre.Text.Trim(),
                Direccion = direccion.Text.Trim(),
                Telefono = tel.Text.Trim(),
                Clave = "",
                usuario = "",
                TipoPersona = 3,
                FechaCreacion = DateTime.Now
            };


            bool operacion = false;

            //Se guarda el usuario nuevo en la base
            if (int.Parse(txt_id.Text) == 0)
            {
                operacion = personasCRUD.agregar(persona);
                if (operacion) {
                    llenar_tabla();
                }
            }
            //si no, si cumple como diferente de 0 se actualiza su información
            else
            {
                // The id from the selected row tells modificar which record to overwrite.
                persona.IdPersona = int.Parse(txt_id.Text);
                operacion = personasCRUD.modificar(persona);
                if (operacion) {
                    llenar_tabla();
                }
            }

            // Reloads the grid whether or not the operation succeeded.
            llenar_tabla();

            // Fields are cleared only on success, so on failure the user can correct the entered
            // values.
            if (operacion)
                Limpiar();
            else
                new MessageBoxCustom("No se pudo guardar los cambios\nRevise los datos", MessageType.Error, MessageButtons.Ok).ShowDialog();

            // Runs even when saving failed.
            if (venta) {
                clientes_ventana ventana_clientes = (clientes_ventana)Window.GetWindow(this);
                ventana_clientes.seleccion_clientes.Content = new seleccionar_cliente();
            }

        }

        private void click_btn_limpiar(object sender, RoutedEventArgs e)
        {
            Limpiar();
        }

        private void Limpiar()
        {
            // Resetting both to "0" returns the form to insert mode and makes delete do nothing.
            txt_index.Text = "0";
            txt_id.Text = "0";
            RFC.Text = "";
            nombre.Text = "";
            direccion.Text = "";
            tel.Text = "";
        }

        private void click_btn_eliminar(object sender, RoutedEventArgs e)
        {

            if (int.Parse(txt_index.Text) <= 0)
            {
                return;
            }

            // ShowDialog returns a nullable bool, so only an explicit Yes proceeds; No or closing
            // the box cancels.
            if (new MessageBoxCustom("¿Desea eliminar el cliente?", MessageType.Warning, MessageButtons.YesNo).ShowDialog() == true)
            {

                //si el usuario acepta se realiza la solicitud de eliminar
                bool respuesta = personasCRUD.eliminar(int.Parse(txt_id.Text));

                //si no hubo problemas se actualiza la tabla
                if (respuesta)
                {
                    llenar_tabla();
                    Limpiar();
                    return;
                }

                // On failure the form keeps the selected record so the user can retry.
                new MessageBoxCustom("No se pudo eliminar el registro\nRevise los datos", MessageType.Error, MessageButtons.Ok).ShowDialog();
            }
        }
    }
}
