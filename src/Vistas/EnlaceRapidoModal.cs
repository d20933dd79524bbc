/*
 * Links a scanned barcode to an existing product in a small window. The two boxes are filled in
 * order: Enter in the code box moves focus to the search box, and text typed there filters the
 * in-memory catalog loaded on Window_Loaded into a suggestion popup. Picking a suggestion stores
 * it in _productoSeleccionado. BtnEnlazar_Click needs that product and a code before it checks the
 * code and writes it with a parameterized UPDATE. After a successful link the catalog is reloaded
 * and both boxes are cleared, so the next code can be scanned at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Vistas
{
    public partial class EnlaceRapidoModal : Window
    {
        /// <summary>
        /// Products that the suggestion box searches; if loading throws, this stays empty and no
        /// suggestions appear.
        /// </summary>
        private List<Producto> _catalogo = new List<Producto>();
        /// <summary>
        /// Set only by picking from the suggestion list and cleared once the search text stops
        /// matching its name; linking refuses to run while it is null.
        /// </summary>
        private Producto? _productoSeleccionado;

        public EnlaceRapidoModal()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try { _catalogo = ProductoDB.Load(); } catch { }
            TxtCodigo.Focus();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void TxtCodigo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (!string.IsNullOrWhiteSpace(TxtCodigo.Text))
                {
                    TxtBusqueda.Focus();
                }
                e.Handled = true;
            }
        }

        private void TxtBusqueda_TextChanged(object sender, TextChangedEventArgs e)
        {
            string query = TxtBusqueda.Text.Trim();
            // Editing the text after a pick drops the selection, so a product can't be linked
            // under a name the box no longer shows. The comparison uses the untrimmed text, so
            // even an added space clears it.
            if (_productoSeleccionado != null && TxtBusqueda.Text != _productoSeleccionado.Nombre)
            {
                _productoSeleccionado = null;
            }
            // ListaSugerencias_SelectionChanged sets _productoSeleccionado before writing the name
            // into the box, so the TextChanged raised by that write lands here and closes the
            // popup instead of reopening it.
            if (query.Length == 0 || (_productoSeleccionado != null && TxtBusqueda.Text == _productoSeleccionado.Nombre))
            {
                PopupSugerencias.Visibility = Visibility.Collapsed;
                return;
            }

            // Case-insensitive substring match on name or category, capped at 10 rows, so a query
            // can match a product through its category even when its name doesn't contain the
            // text.
            var coincidencias = _catalogo
                .Where(p => (p.Nombre != null && p.Nombre.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                            (p.Categoria != null && p.Categoria.Contains(query, StringComparison.OrdinalIgnoreCase)))
                .Take(10)
                .ToList();

            if (coincidencias.Any())
            {
                ListaSugerencias.ItemsSource = coincidencias;
                ListaSugerencias.DisplayMemberPath = "Nombre";
                PopupSugerencias.Visibility = Visibility.Visible;
            }
            else
            {
                PopupSugerencias.Visibility = Visibility.Collapsed;
            }
        }

        private void TxtBusqueda_KeyDown(object sender, KeyEventArgs e)
        {
            // Selecting row 0 fires ListaSugerencias_SelectionChanged, which picks that product
            // and returns focus to the search box right away.
            if (e.Key == Key.Down && PopupSugerencias.Visibility == Visibility.Visible)
            {
                ListaSugerencias.Focus();
                if (ListaSugerencias.Items.Count > 0)
                {
                    ListaSugerencias.SelectedIndex = 0;
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter in the search box runs the same checks and save as the button; the handler
                // doesn't use its arguments.
                BtnEnlazar_Click(null!, null!);
                e.Handled = true;
            }
        }

        private void ListaSugerencias_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListaSugerencias.SelectedItem is Producto p)
            {
                _productoSeleccionado = p;
                TxtBusqueda.Text = p.Nombre;
                PopupSugerencias.Visibility = Visibility.Collapsed;
                TxtBusqueda.Focus();
                TxtBusqueda.CaretIndex = TxtBusqueda.Text.Length;
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnEnlazar_Click(object sender, RoutedEventArgs e)
        {
            string codigo = TxtCodigo.Text.Trim();
            if (string.IsNullOrWhiteSpace(codigo))
            {
                ToastNotification.Show("Escanea un codigo primero", ToastType.Warning);
                TxtCodigo.Focus();
                return;
            }

            if (_productoSeleccionado == null)
            {
                ToastNotification.Show("Busca y selecciona un producto", ToastType.Warning);
                TxtBusqueda.Focus();
                return;
            }

            // The selected product's Id is passed along with the code; per the warning, a true
            // result means the code is already held by another product, and the code is selected
            // so it can be rescanned.
            if (ProductoDB.ExisteCodigo(codigo, _productoSeleccionado.Id))
            {
                ToastNotification.Show("Ese codigo de barras ya pertenece a otro producto", ToastType.Warning);
                TxtCodigo.Focus();
                TxtCodigo.SelectAll();
                return;
            }

            try
            {
                using var conn = DatabaseHelper.GetConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE Productos SET Codigo = @codigo WHERE Id = @id;";
                cmd.Parameters.AddWithValue("@codigo", codigo);
                cmd.Parameters.AddWithValue("@id", _productoSeleccionado.Id);
                cmd.ExecuteNonQuery();

                ToastNotification.Show($"Codigo enlazado a '{_productoSeleccionado.Nombre}'", ToastType.Success);
                
                // Reloaded so later searches see the updated product; the selection is cleared
                // before the boxes so the TextChanged from clearing can't reuse the old pick.
                _catalogo = ProductoDB.Load();
                _productoSeleccionado = null;
                TxtCodigo.Clear();
                TxtBusqueda.Clear();
                TxtCodigo.Focus();
            }
            catch (Exception ex)
            {
                ToastNotification.Show($"Error al guardar: {ex.Message}", ToastType.Error);
            }
        }
    }
}
