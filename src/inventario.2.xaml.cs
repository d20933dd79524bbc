/*
 * WPF inventory page for viewing and editing products. It loads the categories into LocaleCombo
 * and shows the chosen category's products in dg_inventario. Pressing a row's button copies that
 * product into the edit form; saving adds or modifies the product, and the form also supports
 * delete, stock dialogs and delayed partial searches by code or name. txt_id is the state these
 * handlers share: "0" means a new product, and any other value is the id of the product being
 * edited. The grid and the main-window menus are disabled while a row is being edited, and limpiar
 * turns them back on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using Punto_de_Venta.Modelo;
using Punto_de_Venta.Logica;
using Punto_de_Venta.Paginas;

namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para inventario.xaml
    /// </summary>
    public partial class inventario : Page
    {
        /// <summary>
        /// Categories from the most recent llenar_combobox call, bound as the combo's ItemsSource;
        /// each reload replaces the list instead of updating it.
        /// </summary>
        private List<Categoria> lstc = new List<Categoria>();
        /// <summary>
        /// List loaded by llenar_tabla. Category changes and searches set the grid's ItemsSource
        /// directly, so this field can hold an older list than the one on screen.
        /// </summary>
        List<ProductoViewModel> productos = new List<ProductoViewModel>();
        /// <summary>
        /// Both search handlers clear this list on every text change; the grid itself is filled
        /// from the CRUD query result.
        /// </summary>
        List<ProductoViewModel> filterModeLisstNombre = new List<ProductoViewModel>();
        List<ProductoViewModel> filterModeLisst = new List<ProductoViewModel>();
        /// <summary>
        /// One ProductoCRUD instance is reused for every query and write on this page.
        /// </summary>
        ProductoCRUD productoCRUD = new ProductoCRUD();

        public inventario()
        {
            InitializeComponent();
            tb_codigo.Focus();
            // Must run before llenar_tabla, which returns early when no category is selected.
            llenar_combobox();
            llenar_tabla();
        }

        /// <summary>
        /// Walks up the visual tree one parent at a time until it reaches an element of TargetType.
        /// It returns null when the root is passed without a match; for example, a Button inside a
        /// grid cell resolves to its DataGridRow.
        /// </summary>
        private TargetType GetParent<TargetType>(DependencyObject o) where TargetType : DependencyObject
        {
            if (o == null || o is TargetType)
                return (TargetType)o;
            else
                return GetParent<TargetType>(VisualTreeHelper.GetParent(o));
        }

        /// <summary>
        /// Undoes deshabilitar_menus; the cast requires the page to be hosted in a MainWindow, or
        /// it throws InvalidCastException.
        /// </summary>
        private void habilitar_menus() {
            dg_inventario.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_cliente.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_configuracion.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_estadisticas.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_ventas.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_tareas.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_precios.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_salir.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_usuarios.IsEnabled = true;
        }
        /// <summary>
        /// Locks the grid and the navigation menus while a product is loaded in the form, so the
        /// user finishes or clears the edit before moving on.
        /// </summary>
        private void deshabilitar_menus() {
            dg_inventario.IsEnabled = false;
            ((MainWindow)Window.GetWindow(this)).menu_cliente.IsEnabled = false;
            ((MainWindow)Window.GetWindow(this)).menu_configuracion.IsEnabled = false;
            ((MainWindow)Window.GetWindow(this)).menu_estadisticas.IsEnabled = false;
            ((MainWindow)Window.GetWindow(this)).menu_ventas.IsEnabled = false;
            ((MainWindow)Window.GetWindow(this)).menu_tareas.IsEnabled = false;
            ((MainWindow)Window.GetWindow(this)).menu_precios.IsEnabled = false;
            ((MainWindow)Window.GetWindow(this)).menu_salir.IsEnabled = false;
            ((MainWindow)Window.GetWindow(this)).menu_usuarios.IsEnabled = false;
        }


        private void LocaleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem can be null, for example while the ItemsSource is being replaced.
            if (LocaleCombo.SelectedItem == null) { return; }
            Categoria c = (Categoria)LocaleCombo.SelectedItem;
            // Sets the grid directly without updating productos.
            dg_inventario.ItemsSource = productoCRUD.productos_por_categorias(c.IdCategoria);
        }

        /// <summary>
        /// Puts the form back into "new product" mode: with txt_id at "0", btn_guardar inserts and
        /// btn_eliminar does nothing.
        /// </summary>
        private void limpiar() {
            txt_id.Text = "0";
            txt_index.Text = "0";
            tb_codigo.Text = "";
            tb_nombre.Text = "";
            tb_descripcion.Text = "";
            LocaleCombo.SelectedIndex = 0;
            tb_stock.Text = "";
            tb_p_compra.Text = "";
            tb_p_venta.Text = "";

            // The wholesale fields get "0" rather than empty so that they pass the empty-field
            // check in btn_guardar.
            tb_prec_mayoreo.Text = "0";
            tb_pzas_mayoreo.Text = "0";
            chkbox_mayoreo.IsChecked = false;

            // Seleccionar locks the code box while editing; it is unlocked here for new entries.
            tb_codigo.IsEnabled = true;

            habilitar_menus();
            tb_codigo.Focus();
        }
        private void llenar_combobox()
        {
            // Reloads the categories from the data layer; btn_agregar_nueva_categoria calls this
            // after its dialog closes, so new categories appear, and the selection returns to the
            // first entry.
            lstc = new CategoriasCRUD().listar_categorias();
            LocaleCombo.ItemsSource = lstc;
            LocaleCombo.DisplayMemberPath = "DescripcionCategoria";
            LocaleCombo.SelectedValuePath = "IdCategoria";
            LocaleCombo.SelectedIndex = 0;
        }

        public void llenar_tabla()

        {
            // With no category selected, for example when the list is empty, the grid keeps
            // whatever it showed before.
            if (LocaleCombo.SelectedItem == null) { return; }
            Categoria c = (Categoria)LocaleCombo.SelectedItem;
            productos = productoCRUD.productos_por_categorias(c.IdCategoria);
            dg_inventario.ItemsSource = productos;
        }

        /// <summary>
        /// Copies the clicked row's item into the form by reading properties by name through
        /// reflection. If a property is missing, GetProperty returns null, the GetValue call
        /// throws, and the message is shown. Menus are disabled first, so an exception leaves them
        /// disabled until limpiar runs.
        /// </summary>
        private void Seleccionar(object sender, RoutedEventArgs e)
        {
            try
            {
                deshabilitar_menus();

                var item = ((Button)e.Source).DataContext;
                var row = GetParent<DataGridRow>((Button)sender);
                int index = dg_inventario.Items.IndexOf(row.Item);
                txt_id.Text = Convert.ToString(item.GetType().GetProperty("IdProducto").GetValue(item, null));
                // Stores the 1-based row position: the third row has index 2 and shows "3".
                txt_index.Text = Convert.ToString(index + 1);
                tb_codigo.Text = Convert.ToString(item.GetType().GetProperty("Codigo").GetValue(item, null));
                // The code can't be edited while an existing product is loaded; limpiar re-enables
                // it.
                tb_codigo.IsEnabled = false;
                tb_nombre.Text = (string)item.GetType().GetProperty("Nombre").GetValue(item, null);
                tb_descripcion.Text = (string)item.GetType().GetProperty("Descripcion").GetValue(item, null);
                tb_stock.Text = Convert.ToString(item.GetType().GetProperty("Stock").GetValue(item, null));
                tb_p_venta.Text = Convert.ToString(item.GetType().GetProperty("PrecioVenta").GetValue(item, null));
                tb_p_compra.Text = Convert.ToString(item.GetType().GetProperty("PrecioCompra").GetValue(item, null));
                tb_prec_mayoreo.Text = Convert.ToString(item.GetType().GetProperty("PrecioMayoreo").GetValue(item, null));
                tb_pzas_mayoreo.Text = Convert.ToString(item.GetType().GetProperty("PiezasMayoreo").GetValue(item, null));
                string mayoreo = Convert.ToString(item.GetType().GetProperty("Cajas").GetValue(item, null));
                // Only the exact string "si" checks the box. "Si", "no" or a null value
                // (Convert.ToString gives "") leave it unchecked.
                bool checkMayoreo = mayoreo == "si";
                chkbox_mayoreo.IsChecked = checkMayoreo;
                

                // Finds the category by matching its description text, not its id. The first match
                // wins, and with no match the combo keeps its current selection.
                foreach (Categoria entry in LocaleCombo.Items)
                {
                    if(entry.DescripcionCategoria == Convert.ToString(item.GetType().GetProperty("DescripcionCategoria").GetValue(item, null)))
                    {
                        int indexLocaleCombo = LocaleCombo.Items.IndexOf(entry);
                        LocaleCombo.SelectedIndex = indexLocaleCombo;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Opens the stock dialog modally for the row's product. ShowDialog blocks until it closes,
        /// and the grid is then reloaded whatever the dialog's outcome.
        /// </summary>
        private void AgregarStock(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = ((Button)e.Source).DataContext;
                AgregarStock ventanacantidad = new AgregarStock();
                ventanacantidad.id_producto = Convert.ToInt32(item.GetType().GetProperty("IdProducto").GetValue(item, null));
                ventanacantidad.ShowDialog();
                llenar_tabla();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        /// <summary>
        /// Same flow as AgregarStock except that cajas is set to true before the dialog opens.
        /// </summary>
        private void AgregarStockCajas(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = ((Button)e.Source).DataContext;
                AgregarStock ventanacantidad = new AgregarStock();
                ventanacantidad.cajas = true;
                ventanacantidad.id_producto = Convert.ToInt32(item.GetType().GetProperty("IdProducto").GetValue(item, null));
                ventanacantidad.ShowDialog();
                llenar_tabla();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }
        private void btn_agregar_nueva_categoria(object sender, RoutedEventArgs e)
        {
            // Modal category editor; after it closes, the combo is rebuilt and its selection reset
            // to the first category.
            categorias ventanacategoria = new categorias();
            ventanacategoria.ShowDialog();
            llenar_combobox();
        }

        private void btn_guardar(object sender, RoutedEventArgs e)
        {
            // limpiar resets wholesale price and pieces to "0", but the user may clear them too.
            if (
                LocaleCombo.SelectedValue == null ||
                tb_codigo.Text.Equals("") ||
                tb_nombre.Text.Equals("") ||
                tb_descripcion.Text.Equals("") ||
                tb_stock.Text.Equals("") ||
                tb_p_venta.Text.Equals("") ||
                tb_p_compra.Text.Equals("") ||
                tb_prec_mayoreo.Text.Equals("") ||
                tb_pzas_mayoreo.Text.Equals(""))
            {
                var customMsg = new MessageBoxCustom("Necesario llenar todos los campos", MessageType.Warning, MessageButtons.Ok);
                customMsg.ShowDialog();
                return;
            }

            // The Int32 and decimal conversions throw FormatException on text such as "1.2.3", and
            // this method doesn't catch it. Commas are replaced by dots before each decimal is
            // parsed with the es-PE culture.
            Producto p = new Producto()
            {
                IdProducto = Int32.Parse(txt_id.Text),
                Codigo = tb_codigo.Text.Trim(),
                Nombre = tb_nombre.Text.Trim(),
                Descripcion = tb_descripcion.Text.Trim(),
                Categoria = Convert.ToInt32(LocaleCombo.SelectedValue.ToString()),
                Stock = Convert.ToDecimal(tb_stock.Text.Trim().Replace(',', '.'), new CultureInfo("es-PE")),
                PrecioCompra = Convert.ToDecimal(tb_p_compra.Text.Trim().Replace(',', '.'), new CultureInfo("es-PE")),
                PrecioVenta = Convert.ToDecimal(tb_p_venta.Text.Trim().Replace(',', '.'), new CultureInfo("es-PE")),
                Mayoreo = chkbox_mayoreo.IsChecked.Value,
                PrecioMayoreo = Convert.ToDecimal(tb_prec_mayoreo.Text.Trim().Replace(',', '.'), new CultureInfo("es-PE")),
                PiezaMayoreo = Convert.ToInt32(tb_pzas_mayoreo.Text.Trim())
            };

            bool response = false;
            // An id of 0 inserts with the current time as creation date; any other id updates that
            // product. The grid is reloaded only on success.
            if (Int32.Parse(txt_id.Text) == 0)
            {
                p.FechaCreacion = DateTime.Now;
                response = productoCRUD.agregar(p);
                if (response)
                {
                    llenar_tabla();
                }
            }
            else
            {
                response = productoCRUD.modificar(p);
                if (response)
                {
                    llenar_tabla();
                }
            }

            // On success the form is cleared, which re-enables the menus; on failure the entered
            // data stays so it can be corrected.
            if (response)
            {
                limpiar();
                tb_codigo.Focus();
            }
            else 
            {
                var customMsg = new MessageBoxCustom("No se pudo guardar los cambios\nRevise los datos", MessageType.Error, MessageButtons.Ok);
                customMsg.ShowDialog();
            }

        }
        private void btn_limpiar(object sender, RoutedEventArgs e)
        {
            limpiar();
        }
        private void btn_eliminar(object sender, RoutedEventArgs e)
        {
            // Acts only when a saved product is loaded (id above 0).
            if (Int32.Parse(txt_id.Text) > 0) {

                MessageBoxCustom createNewCategory = new MessageBoxCustom("¿Desea eliminar el producto?", MessageType.Warning, MessageButtons.YesNo);
                var isTrue = createNewCategory.ShowDialog();
                // ShowDialog returns bool?; only true, the Yes answer, deletes.
                if (isTrue == true)
                {
                    bool response = productoCRUD.eliminar(Int32.Parse(txt_id.Text));
                    if (response)
                    {
                        // limpiar runs before the reload so txt_id is back at "0" and the menus
                        // are enabled again.
                        limpiar();
                        llenar_tabla();
                    }
                    else
                    {
                        var customMsg = new MessageBoxCustom("No se pudo eliminar el producto.", MessageType.Warning, MessageButtons.Ok);
                        customMsg.ShowDialog();
                    }
                }
            }
        }
        /// <summary>
        /// Setting Handled to true cancels the typed text when it contains any character that isn't
        /// a digit, so "5" goes through and "a" is blocked.
        /// </summary>
        private void num_val_num(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        /// <summary>
        /// Lets digits, commas and dots through, so "1,5" and "1.5" are both accepted; repeated
        /// separators are not blocked here and fail later when btn_guardar parses the text.
        /// </summary>
        private void num_val_tb(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9,.]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Searches only when the code box holds 4 or more characters. Each text change creates its
        /// own one-shot 300 ms timer whose handler captures that moment's term, so typing "ABCDE"
        /// starts two timers, for "ABCD" and "ABCDE", and each runs a query.
        /// </summary>
        private void searchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchTerm = tb_codigo.Text;
            filterModeLisstNombre.Clear();
            if (!string.IsNullOrEmpty(searchTerm) && searchTerm.Length > 3)
            {
                var timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(300);
                timer.Tick += (s, args) =>
                {
                    // Update the dataGrid.ItemsSource with the filtered data
                    dg_inventario.ItemsSource = productoCRUD.listar_productos_codigo_parcial(searchTerm);
                    // Stopping inside Tick makes the timer fire once.
                    timer.Stop();
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Same delayed search as searchBox_TextChanged, but it uses the name box and lower-cases
        /// the term before passing it to the name query.
        /// </summary>
        private void searchBox_TextChanged_Nombre(object sender, TextChangedEventArgs e)
        {
            string searchTerm = tb_nombre.Text.ToLower();
            filterModeLisstNombre.Clear();
            if (!string.IsNullOrEmpty(searchTerm) && searchTerm.Length > 3)
            {
                var timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(300);
                timer.Tick += (s, args) =>
                {
                    // Update the dataGrid.ItemsSource with the filtered data
                    dg_inventario.ItemsSource = productoCRUD.listar_productos_nombre_parcial(searchTerm);
                    timer.Stop();
                };
                timer.Start();
            }
        }


    }
}
