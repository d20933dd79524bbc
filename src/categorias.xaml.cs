/*
 * Manages categories: a grid loaded directly from PostgresSQLContext, plus a form and save, clear
 * and delete buttons that go through CategoriasCRUD. Seleccionar copies a row into the form;
 * saving or deleting then reloads the grid and resets the form, where txt_id is "0" when no
 * existing category is loaded.
 */
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para categorias.xaml
    /// </summary>
    public partial class categorias : Window
    {
        /// <summary>
        /// One CRUD instance is shared by every button handler for the window's lifetime.
        /// </summary>
        CategoriasCRUD catCRUD = new CategoriasCRUD();

        public categorias()
        {
            InitializeComponent();
            llenar_tabla();
        }


        private void llenar_tabla()
        {
            using (var db = new PostgresSQLContext())
            {
                // ToList reads all rows before the context is disposed, so the grid holds a fixed
                // list that changes only when this method runs again.
                dg_categorias.ItemsSource = db.Categorias.ToList();
            }
        }

        private void btn_guardar(object sender, RoutedEventArgs e)
        {
            if (tb_Nombre.Text.Trim().Equals("")) 
            {
                new MessageBoxCustom("¡Debes llenar el campo Nombre!", MessageType.Info, MessageButtons.Ok).ShowDialog();
            }

            else
            {
                // int.Parse throws if txt_id is not integer text; limpiar keeps it at "0".
                Categoria nuevo = new Categoria() 
                {
                    IdCategoria = int.Parse(txt_id.Text),
                    DescripcionCategoria = tb_Nombre.Text.Trim()
                };

                bool modificado = false;

                // modificar is tried first and agregar runs only when it returns false.
                if (int.Parse(txt_id.Text)>=0) 
                {
                    // A cleared form (id 0) also enters this branch; a negative id saves nothing
                    // and shows no message.
                    modificado = catCRUD.modificar(nuevo);
                    if (modificado == false) 
                    {
                        catCRUD.agregar(nuevo);
                    }
                    // The reset and reload run after either modificar or agregar.
                    limpiar();
                    llenar_tabla();
                }
            }


        }

        private void limpiar()
        {
            txt_id.Text = "0";
            txt_index.Text = "0";
            tb_Nombre.Text = "";
        }

        private void btn_limpiar(object sender, RoutedEventArgs e)
        {
            limpiar();
        }

        private void btn_eliminar(object sender, RoutedEventArgs e)
        {
            // Only ids above 0 can be deleted, so a cleared form does nothing.
            if (int.Parse(txt_id.Text) > 0)
            {
                if (new MessageBoxCustom("¿Desea Eliminar la categoria " + tb_Nombre.Text + "?", MessageType.Warning, MessageButtons.YesNo).ShowDialog() == true)
                {
                    // The grid and form refresh only when eliminar reports success; otherwise the
                    // form keeps its values.
                    bool eliminado = catCRUD.eliminar(int.Parse(txt_id.Text));
                    if (eliminado)
                    {
                        llenar_tabla();
                        limpiar();
                    }
                }
            }

        }

        /// <summary>
        /// Walks up the visual tree one parent at a time until it finds a TargetType or runs out of
        /// parents, so it returns null when no ancestor matches.
        /// </summary>
        private TargetType GetParent<TargetType>(DependencyObject o) where TargetType : DependencyObject
        {
            if (o == null || o is TargetType) return (TargetType)o;
            return GetParent<TargetType>(VisualTreeHelper.GetParent(o));
        }

        private void Seleccionar(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dynamic lookup resolves property names at run time; a missing property
                // throws and is caught below.
                dynamic elemento_seleccionado = ((Button)e.Source).DataContext;
                
                DataGridRow registro = GetParent<DataGridRow>((Button)sender);
                int index = dg_categorias.Items.IndexOf(registro.Item);
                txt_id.Text = Convert.ToString(elemento_seleccionado.IdCategoria);
                // Stored one-based, so the first grid row shows 1.
                txt_index.Text = Convert.ToString(index + 1);
                tb_Nombre.Text = Convert.ToString(elemento_seleccionado.DescripcionCategoria);

            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message);
            }

        }
    }
}
