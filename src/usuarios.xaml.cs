/*
 * Manages user accounts on a WPF page. The constructor fills the role combo and loads every person
 * whose TipoPersona is not 3 into the dg_db grid, keeping them in _usuarios. Typing in tb_usuario
 * filters that list by user name. Selecting a row copies its values into the form and records its
 * 1-based grid position in txt_index. Saving then inserts or updates through PersonasCRUD
 * depending on txt_index and txt_id, and deleting requires a selected row. limpiar resets both
 * fields to "0", and that value is what separates a new record from an edit.
 */
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para usuarios.xaml
    /// </summary>
    public partial class usuarios : Page
    {
        /// <summary>
        /// Result of the last load from personasCRUD; the search handler filters this list rather
        /// than the grid.
        /// </summary>
        private List<Persona> _usuarios = new List<Persona>();
        PersonasCRUD personasCRUD = new PersonasCRUD();
        /// <summary>
        /// Reused buffer for search results, cleared on every text change.
        /// </summary>
        private List<Persona> filterModeLisst = new List<Persona>();

        public usuarios()
        {
            InitializeComponent();

            llenar_combo();
            llenar_tabla();
        }

        private void llenar_combo()
        {
            LocaleCombo.Items.Add("Administrador");
            LocaleCombo.Items.Add("Empleado");
            // Index 1 selects Empleado by default; the save handler maps index 0 to TipoPersona 1
            // and index 1 to TipoPersona 2.
            LocaleCombo.SelectedIndex = 1;
        }

        public void llenar_tabla()
        {
            // Persons with TipoPersona 3 are left out, so only the two roles offered in the combo
            // appear.
            _usuarios = personasCRUD.listar().Where(p => p.TipoPersona != 3).ToList();

            dg_db.ItemsSource = _usuarios;
        }

        private void searchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            filterModeLisst.Clear();

            if (tb_usuario.Text.Equals(""))
            {
                filterModeLisst.AddRange(_usuarios);
            }
            else
            {
                foreach (var p in _usuarios)
                {
                    // Contains is ordinal and case-sensitive, so typing "ana" does not match
                    // "Ana".
                    if (p.usuario.Contains(tb_usuario.Text))
                    {
                        filterModeLisst.Add(p);
                    }
                }
            }

            // A fresh copy is bound so the grid does not share the buffer that the next keystroke
            // clears.
            dg_db.ItemsSource = filterModeLisst.ToList();
        }

        private void click_btn_guardar(object sender, RoutedEventArgs e)
        {
            bool agrego = false;

            // Nombre is not checked; only the user name and both password boxes must be non-empty.
            if (!tb_usuario.Text.Equals("") && !tb_PasswordBox.Password.ToString().Equals("") && !tb_PasswordBox2.Password.ToString().Equals(""))
            {
                if (tb_PasswordBox.Password.ToString().Equals(tb_PasswordBox2.Password.ToString()))
                {
                    // txt_id must hold an integer or int.Parse throws; it is "0" for a new record
                    // and the selected person's id after Seleccionar.
                    Persona persona = new Persona
                    {
                        IdPersona = int.Parse(txt_id.Text),
                        Documento = "",
                        Nombre = tb_nombre.Text,
                        Direccion = "",
                        Telefono = "",
                        usuario = tb_usuario.Text.Trim(),
                        Clave = tb_PasswordBox.Password.ToString(),
                        Estado = (bool)chkb_estatus.IsChecked,
                        TipoPersona = LocaleCombo.SelectedIndex + 1 // 1 o 2
                    };

                    // Insert happens when nothing is selected and the id is 0.
                    // Otherwise the record goes to modificar.
                    if (txt_index.Text.Equals("0") && txt_id.Text.Equals("0"))
                    {
                        agrego = personasCRUD.agregar(persona);

                        if(agrego)
                        {
                            llenar_tabla();
                        }
                    }
                    else
                    {
                        agrego = personasCRUD.modificar(persona);

                        if (agrego)
                        {
                            llenar_tabla();
                        }

                    }
                }
                else
                {
                    var popup = new MessageBoxCustom("¡La contraseña no coincide!", MessageType.Warning, MessageButtons.Ok);
                    popup.ShowDialog();
                }
            }
            else
            {
                var popup = new MessageBoxCustom("¡Todos los campos deben estar llenos!", MessageType.Warning, MessageButtons.Ok);
                popup.ShowDialog();
            }

            // On success the form goes back to insert mode through limpiar.
            if (agrego)
            {
                limpiar();
            }
            else
            {
                var popup = new MessageBoxCustom($"No se pudo guardar los cambios\nRevise los datos", MessageType.Warning, MessageButtons.Ok);
                popup.ShowDialog();
            }
        }

        /// <summary>
        /// Both txt_id and txt_index return to "0", so the next save inserts.
        /// </summary>
        private void limpiar()
        {
            txt_id.Text = "0";
            txt_index.Text = "0";
            tb_nombre.Text = "";
            tb_usuario.Text = "";
            tb_PasswordBox.Password = "";
            tb_PasswordBox2.Password = "";
            chkb_estatus.IsChecked = false;
        }

        private void click_btn_limpiar(object sender, RoutedEventArgs e)
        {
            limpiar();
        }

        private void click_btn_eliminar(object sender, RoutedEventArgs e)
        {
            // txt_index stays 0 until a row is selected, so delete does nothing without a
            // selection; the id, not the index, is passed to eliminar.
            if(int.Parse(txt_index.Text) > 0)
            {
                var popup = new MessageBoxCustom("¿Desea eliminar el cliente?", MessageType.Warning, MessageButtons.YesNo);

                // The dialog's result is cast to bool, and deletion proceeds only when it is true.
                if ((bool)popup.ShowDialog())
                {
                    bool elimino = personasCRUD.eliminar(int.Parse(txt_id.Text));

                    if (elimino)
                    {
                        llenar_tabla();
                        limpiar();
                    }
                    else
                    {
                        var popup2 = new MessageBoxCustom($"No se pudo eliminar el registro\nRevise los datos", MessageType.Error, MessageButtons.Ok);
                        popup2.ShowDialog();
                    }
                }
            } 
        }

        /// <summary>
        /// Walks up the visual tree one parent at a time until it reaches a TargetType or runs out
        /// of parents, in which case it returns null; the cast through object lets either outcome
        /// be returned as TargetType.
        /// </summary>
        private TargetType GetParent<TargetType>(DependencyObject o) where TargetType : DependencyObject
        {
            if (o == null || o is TargetType) return (TargetType)(object)o;

            return this.GetParent<TargetType>(VisualTreeHelper.GetParent(o));
        }

        private void Seleccionar(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clicked button's DataContext is the row's bound item, read through dynamic
                // below.
                dynamic item = ((Button)e.Source).DataContext;

                var dataRow = GetParent<DataGridRow>((System.Windows.Controls.Button)sender);

                int indice = dg_db.Items.IndexOf(dataRow.Item);

                txt_id.Text = Convert.ToString(item.IdPersona);
                // Stored 1-based so the first row gives "1" and stays distinct from the "0" that
                // means no selection; for the third row IndexOf returns 2 and "3" is stored.
                txt_index.Text = Convert.ToString(indice + 1);

                tb_nombre.Text = item.Nombre;
                tb_usuario.Text = item.usuario;
                chkb_estatus.IsChecked = item.Estado;
            }
            catch (Exception ex)
            {
                // Any failure while reading the row is shown in a message box instead of
                // propagating.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
