/*
 * Drives the inventory screen. It loads products and restock batches from ProductoDB and LoteDB
 * into observable collections, and shows products through a view whose filter combines a
 * stock-status radio choice with a debounced text search. Grid selection fills an edit form under
 * the _isUpdatingForm guard. Adding, modifying and deleting go through CanWrite, TryReadForm and
 * TrySave, so the in-memory list changes only after the database call succeeds. Three overlays
 * (quick restock, batch creation, batch application) act as local modals: Escape closes them in a
 * fixed order, and a preview focus handler keeps focus inside the visible one. Internal methods
 * let a mobile scanner select, prefill or create products in the same collections.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Vistas;

namespace Punto_de_Venta
{
    public partial class Inventario : UserControl, ILimpiarSeleccion, Punto_de_Venta.Vistas.IManejadorEscape
    {
        /// <summary>
        /// Ticks once per second to write the time into ClockText. It is started in the
        /// constructor, stopped on Unloaded and restarted by UserControl_Loaded when it is not
        /// running.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _clockTimer;
        /// <summary>
        /// Debounces the search box. Each keystroke restarts this 150 ms timer, and only when it
        /// fires does ProductsView re-run the filter, so typing a 10-character code quickly causes
        /// one refresh instead of ten.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchDebounceTimer;

        /// <summary>
        /// Saved restock batches. LoteDB.Save is always handed this whole list, so it has to hold
        /// every stored batch before a new one is appended.
        /// </summary>
        public ObservableCollection<LoteRestock> Lotes { get; } = new ObservableCollection<LoteRestock>();
        /// <summary>
        /// Lines of the batch being built in the batch-creation overlay. The list is cleared each
        /// time that overlay opens and copied into the new LoteRestock with ToList when the batch
        /// is saved.
        /// </summary>
        public ObservableCollection<LoteItem> NuevoLoteItems { get; } = new ObservableCollection<LoteItem>();
        /// <summary>
        /// In-memory catalog behind the grid and behind every code, name and ID lookup in this
        /// control. New and modified products enter it only after their ProductoDB save succeeds,
        /// while stock additions are applied first and subtracted back when the save fails.
        /// </summary>
        public ObservableCollection<Producto> Products { get; } = new ObservableCollection<Producto>();
        /// <summary>
        /// Default collection view over Products, with ProductMatchesSearch as its filter. The code
        /// calls Refresh after each change of search text, stock filter or stock so the grid
        /// re-evaluates which rows pass.
        /// </summary>
        public System.ComponentModel.ICollectionView ProductsView { get; }
        /// <summary>
        /// Product currently selected in the grid, or null. When set, Enter in the margin box and
        /// F1 modify it instead of adding a new product, and the quick-restock preset buttons add
        /// to its stock.
        /// </summary>
        private Producto? _selectedProduct;
        /// <summary>
        /// Set when the initial catalog load throws. CanWrite then refuses the add, modify, delete,
        /// batch-apply and preset quick-restock writes, and the flag is never cleared, even after a
        /// later successful reload.
        /// </summary>
        private bool _loadFailed;
        /// <summary>
        /// True while code fills or clears the form, so the checkbox Checked handlers skip their
        /// mutual-exclusion logic. Without it, loading a product with two sale flags set would
        /// uncheck the first as soon as the second box was set.
        /// </summary>
        private bool _isUpdatingForm;
        /// <summary>
        /// Compared against the Tag of the clicked stock radio button. Any value other than "Low"
        /// or "Out" leaves stock unfiltered.
        /// </summary>
        private string _currentStockFilter = "All"; // "All", "Low", "Out"
        /// <summary>
        /// Lets UserControl_IsVisibleChanged skip the reload the first time the control is shown,
        /// because the constructor has just loaded the catalog.
        /// </summary>
        private bool _primeraVisibilidad = true;
        /// <summary>
        /// Only SaveNewLote checks this flag; applying an existing batch to stock does not depend
        /// on it.
        /// </summary>
        private bool _lotesLoadFailed;

        /// <summary>
        /// The view and its filter are set up before any product is added, and DataContext points
        /// at the control itself so bindings resolve against its public collections. The product
        /// load and the batch load are separate try blocks, so a failure in one leaves the other
        /// usable.
        /// </summary>
        public Inventario()
        {
            InitializeComponent();
            // Gives the control's bindings the es-MX language for formatting. The clock below
            // formats with en-US explicitly, so it is not affected.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("es-MX");

            ProductsView = CollectionViewSource.GetDefaultView(Products);
            ProductsView.Filter = new Predicate<object>(ProductMatchesSearch);

            DataContext = this;

            try
            {
                // A throw during loading can leave Products empty or only partly filled; either
                // way _loadFailed blocks later writes through CanWrite.
                foreach (var product in ProductoDB.Load())
                {
                    Products.Add(product);
                }
            }
            catch (Exception ex)
            {
                _loadFailed = true;
                ToastNotification.Show("Error al cargar inventario: " + ex.Message, ToastType.Error);
            }

            // The count label, next free ID and button states are computed even after a failed
            // load, from whatever Products holds at this point.
            UpdateProductCount();
            SetNextId();
            UpdateSelectionActions();

            try
            {
                // If batches fail to load, the list stays empty, a message is shown and saving
                // batches is refused so the stored ones are not overwritten.
                foreach (var l in LoteDB.Load()) Lotes.Add(l);
            }
            catch (Exception ex)
            {
                // Only batch saving checks this flag; the product catalog stays usable.
                _lotesLoadFailed = true;
                ToastNotification.Show("Error al cargar lotes: " + ex.Message, ToastType.Error);
            }

            // Wires the three sale-mode checkboxes to handlers that keep at most one of them
            // checked. Only Checked is handled, so unchecking one box never changes the others.
            if (AskQuantityCheckBox != null && ScaleWeighCheckBox != null && CountAsOnePieceCheckBox != null)
            {
                AskQuantityCheckBox.Checked += AskQuantityCheckBox_Checked;
                ScaleWeighCheckBox.Checked += ScaleWeighCheckBox_Checked;
                CountAsOnePieceCheckBox.Checked += CountAsOnePieceCheckBox_Checked;
            }

            // The time is formatted with en-US so the AM/PM marker reads like "3:05 PM" regardless
            // of the es-MX language set above.
            _clockTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
            _clockTimer.Start();

            // Interceptor global de foco: si un modal está activo, el foco no puede escapar del modal.
            PreviewGotKeyboardFocus += Inventario_PreviewGotKeyboardFocus;

            // Re-reads the license on every Loaded, so the batch and quick-link buttons show their
            // locked or unlocked text for the current license state.
            Loaded += (_, _) => ActualizarIndicadoresPremiumUI();

            // Stops both timers when the control leaves the visual tree. UserControl_Loaded
            // restarts only the clock, because the debounce timer starts again on the next
            // keystroke.
            Unloaded += (_, _) =>
            {
                _clockTimer.Stop();
                _searchDebounceTimer.Stop();
            };

            // Assigned after the Unloaded handler above is attached. That handler only reads the
            // field when Unloaded actually fires, and the constructor has finished by then.
            _searchDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            _searchDebounceTimer.Tick += (_, _) =>
            {
                // Stopping first makes the timer one-shot: it refreshes once per pause in typing
                // instead of every 150 ms.
                _searchDebounceTimer.Stop();
                ProductsView.Refresh();
            };
        }

        /// <summary>
        /// Recarga la colección Products desde la base de datos.
        /// </summary>
        public void RecargarCatalogoDesdeBD()
        {
            // Unlike the constructor, a failure here is only logged and no toast is shown.
            // Products keeps whatever was added before the exception, which can be nothing because
            // it was cleared first.
            try
            {
                Products.Clear();
                foreach (var producto in ProductoDB.Load())
                    Products.Add(producto);
                // Refresh re-applies the current search text and stock filter to the freshly
                // loaded items.
                ProductsView.Refresh();
                UpdateProductCount();
            }
            catch (Exception ex)
            {
                Punto_de_Venta.Servicios.PosLogger.Error("Inventario.RecargarCatalogoDesdeBD", ex);
            }
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible does anything; hiding the control runs none of this.
            if ((bool)e.NewValue)
            {
                ActualizarIndicadoresPremiumUI();

                // Recarga siempre al volver a esta vista (excepto la primera vez, donde ya se cargó en el constructor).
                bool recargar = !_primeraVisibilidad;
                // The local copy taken just above is what the queued action reads, so clearing the
                // field here cannot change this call's decision.
                _primeraVisibilidad = false;

                // Un solo BeginInvoke para todo: evita race condition entre recarga y enfoque.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    // The queued work can run after the control has been hidden again, so it
                    // returns without reloading or taking focus.
                    if (!IsVisible) return;
                    if (recargar)
                        RecargarCatalogoDesdeBD();
                    // Focus goes to the control and its keyboard focus before the search box, so
                    // the PreviewKeyDown shortcuts still have a focused target when SearchBox is
                    // null.
                    Focus();
                    System.Windows.Input.Keyboard.Focus(this);
                    SearchBox?.Focus();
                }));
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Restarts the clock only when Unloaded stopped it; the null check covers a Loaded
            // event raised before the constructor assigned the timer.
            if (_clockTimer != null && !_clockTimer.IsEnabled)
            {
                _clockTimer.Start();
            }
            // Queues focus to ProductCodeBox; UserControl_IsVisibleChanged separately queues focus
            // to SearchBox.
            FocusSearch();
        }

        // --- Modales locales de Reabastecimiento Rapido y Lotes ---
        public bool ManejarEscape()
        {
            // Closes at most one overlay per call, checking quick restock first, then batch
            // creation, then batch application. Returning true tells the caller that Escape was
            // consumed. The close handlers never read their arguments, so null is passed for both.
            if (QuickRestockOverlay != null && QuickRestockOverlay.Visibility == Visibility.Visible)
            {
                CloseQuickRestock_Click(null!, null!);
                return true;
            }
            if (GestorLotesOverlay != null && GestorLotesOverlay.Visibility == Visibility.Visible)
            {
                CloseGestorLotes_Click(null!, null!);
                return true;
            }
            if (LotesOverlay != null && LotesOverlay.Visibility == Visibility.Visible)
            {
                CloseLotesModal_Click(null!, null!);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Indica si actualmente hay algún modal superpuesto visible.
        /// </summary>
        public bool TieneModalActivo => ObtenerModalActivo() != null;

        /// <summary>
        /// Uses the same priority order as ManejarEscape, so the overlay that keeps focus is the
        /// one Escape would close.
        /// </summary>
        private UIElement? ObtenerModalActivo()
        {
            if (QuickRestockOverlay != null && QuickRestockOverlay.Visibility == Visibility.Visible) return QuickRestockOverlay;
            if (GestorLotesOverlay != null && GestorLotesOverlay.Visibility == Visibility.Visible) return GestorLotesOverlay;
            if (LotesOverlay != null && LotesOverlay.Visibility == Visibility.Visible) return LotesOverlay;
            return null;
        }

        private void Inventario_PreviewGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Runs on every focus change inside the control. With an overlay visible,
            // ModalFocusHelper.ProtegerFoco rules on the move; with none, focus moves freely.
            var modal = ObtenerModalActivo();
            if (modal != null)
                ModalFocusHelper.ProtegerFoco(e, modal);
        }

        /// <summary>
        /// Handled in the tunneling preview phase, so these shortcuts fire before the focused
        /// TextBox sees the key.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // An open overlay takes priority: Escape then only closes it and the view stays
                // open.
                if (ManejarEscape())
                {
                    e.Handled = true;
                    return;
                }
                
                // With no overlay open, Escape hides the control and asks the main window to
                // return to its menu. If the main window is not a MainWindow, the control is only
                // collapsed.
                Visibility = Visibility.Collapsed;
                if (Application.Current.MainWindow is MainWindow mw)
                    mw.RegresarAlMenu();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.F9)
            {
                // F9 prints a label for the selected product, behind the same premium check as the
                // other label paths.
                ImprimirEtiquetaSeleccionada();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.F1)
            {
                // F1 reuses the Modify button path. After the CanWrite check it does nothing
                // unless a product is selected.
                ModifyButton_Click(null!, null!);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.E && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                // The modifier test only requires Control to be among the held keys, so
                // Ctrl+Shift+E also opens the quick-link window.
                BtnEnlaceRapido_Click(null!, null!);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.F && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                // Ctrl+F switches between the search box and the code box.
                if (SearchBox.IsFocused) FocusCodeBox();
                else SearchBox.Focus();
                // Marks the key handled in both directions of the toggle, so the F never reaches
                // the box that had focus.
                e.Handled = true;
            }
        }

        public void ActualizarIndicadoresPremiumUI()
        {
            // The license is read once here and used for both buttons, so both always show the
            // same locked or unlocked state.
            bool isPremium = Punto_de_Venta.Servicios.LicenciaService.EsPremium();
            if (BtnCargarLote != null)
            {
                // Text comes from IdiomaService keys, with the Spanish text given as the second
                // argument.
                BtnCargarLote.Content = isPremium ? Servicios.IdiomaService.Obtener("InvLoadBatchBtn", "📦 Cargar Lote") : Servicios.IdiomaService.Obtener("InvLoadBatchLocked", "🔒 Lotes");
            }
            if (BtnEnlaceRapidoInventario != null)
            {
                BtnEnlaceRapidoInventario.Content = isPremium ? Servicios.IdiomaService.Obtener("InvQuickLinkBtn", "Enlace R") : Servicios.IdiomaService.Obtener("InvQuickLinkLocked", "🔒 Enlace R");
            }
            // The count label is refreshed too, because its "/ 400" suffix also depends on the
            // license.
            UpdateProductCount();
        }

        #region Lotes Logic (Cargar y Crear)

        private void OpenLotesModal_Click(object sender, RoutedEventArgs e)
        {
            // Non-premium users only get the premium message and the overlay stays closed.
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium()) { Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Gestion de Lotes"); return; }
            // Clearing the selection and the item list makes the overlay open with no batch chosen
            // and no stale lines.
            LotesListBox.SelectedItem = null;
            LoteItemsBox.ItemsSource = null;
            LotesOverlay.Visibility = Visibility.Visible;
            Punto_de_Venta.Vistas.ModalFocusHelper.EnfocarModal(LotesOverlay);
        }

        private void CloseLotesModal_Click(object sender, RoutedEventArgs e)
        {
            LotesOverlay.Visibility = Visibility.Collapsed;
            // Returns focus to the code box so scanning can continue after the modal closes.
            FocusCodeBox();
        }

        private void LotesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection leaves the previous item list in place; OpenLotesModal clears it
            // explicitly.
            if (LotesListBox.SelectedItem is LoteRestock loteSeleccionado)
            {
                LoteItemsBox.ItemsSource = loteSeleccionado.Articulos;
            }
        }

        private void ApplyLote_Click(object sender, RoutedEventArgs e)
        {
            // Pattern match both rejects a missing selection and gives the typed batch used below.
            if (LotesListBox.SelectedItem is not LoteRestock lote)
            {
                ToastNotification.Show("Selecciona un lote de la lista primero.", ToastType.Warning);
                return;
            }
            // The write check comes after the selection check, so a missing selection is reported
            // first.
            if (!CanWrite()) return;

            var productosAfectados = new System.Collections.Generic.List<Producto>();
            var cantidadesAgregadas = new System.Collections.Generic.List<decimal>();
            foreach (var item in lote.Articulos)
            {
                // A line matches by barcode ignoring case, or by the product ID as invariant text;
                // unmatched lines are skipped silently. For example, a line with code "A1" and
                // quantity 3 adds 3 to the product coded "a1". If two lines hit the same product,
                // it is listed twice, so the toast count is per matched line.
                var prod = Products.FirstOrDefault(p => string.Equals(p.Codigo, item.Codigo, StringComparison.OrdinalIgnoreCase) || p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == item.Codigo);
                if (prod != null)
                {
                    // Stock is changed in memory before saving, and the two parallel lists record
                    // exactly what was added for the rollback below.
                    prod.Stock += item.Cantidad;
                    productosAfectados.Add(prod);
                    cantidadesAgregadas.Add(item.Cantidad);
                }
            }

            int afectados = productosAfectados.Count;
            if (afectados > 0)
            {
                // Only the matched products are saved, not the whole catalog.
                if (TrySave(productosAfectados))
                {
                    // Refresh re-evaluates the Low and Out filters against the new stock values.
                    ProductsView.Refresh();
                    ToastNotification.Show($"Lote ingresado. Se actualizo el stock de {afectados} articulos.", ToastType.Success);
                    CloseLotesModal_Click(null!, null!);
                }
                else
                {
                    // Walks both lists by index and subtracts each recorded quantity, so a product
                    // matched twice is restored in full. For example, stock 10 with lines of 2 and
                    // 3 goes to 15 and back to 10.
                    for (int i = 0; i < productosAfectados.Count; i++)
                        productosAfectados[i].Stock -= cantidadesAgregadas[i];
                }
            }
            else
            {
                // Reached when no line matched; nothing is saved or changed.
                ToastNotification.Show("No se encontro ningun articulo de este lote en tu catalogo actual.", ToastType.Warning);
            }
        }

        private void OpenGestorLotes_Click(object sender, RoutedEventArgs e)
        {
            // Non-premium users only get the premium message and the overlay stays closed.
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium()) { Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Creacion de Lotes"); return; }
            // Every field is reset and NuevoLoteItems is cleared, so lines from a previous unsaved
            // batch are discarded on each open.
            NuevoLoteNombreBox.Clear();
            NuevoLoteProveedorBox.Clear();
            GestorLoteCodigoBox.Clear();
            GestorLoteCantidadBox.Text = "1";
            GestorLoteProductoEncontrado.Text = "Esperando codigo...";
            NuevoLoteItems.Clear();
            GestorLotesOverlay.Visibility = Visibility.Visible;
            // Focus is queued at Input priority so it runs after the overlay's change to visible
            // has been processed.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => NuevoLoteNombreBox.Focus()));
        }

        private void CloseGestorLotes_Click(object sender, RoutedEventArgs e)
        {
            // Closing keeps the typed fields and lines until the next open resets them. Unlike the
            // other overlays, focus is not moved back to the code box.
            GestorLotesOverlay.Visibility = Visibility.Collapsed;
        }

        private void NuevoLoteNombreBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter walks the overlay's fields in order: name, supplier, code, then quantity.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                NuevoLoteProveedorBox.Focus();
                e.Handled = true;
            }
        }

        private void NuevoLoteProveedorBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                GestorLoteCodigoBox.Focus();
                e.Handled = true;
            }
        }

        private void GestorLoteCodigoBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter here only looks the product up to show its name and move to the quantity.
            // Nothing is added until the quantity is confirmed, and ProcesarIngresoAlLote repeats
            // the lookup from the box text.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                string code = GestorLoteCodigoBox.Text.Trim();
                // A blank code leaves the key unhandled and changes no label.
                if (string.IsNullOrWhiteSpace(code)) return;

                var prod = Products.FirstOrDefault(p => string.Equals(p.Codigo, code, StringComparison.OrdinalIgnoreCase) || p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == code);
                if (prod != null)
                {
                    GestorLoteProductoEncontrado.Text = $"✅ {prod.Nombre}";
                    GestorLoteCantidadBox.Focus();
                    // Selecting the quantity lets the next typed number replace the default 1.
                    GestorLoteCantidadBox.SelectAll();
                }
                else
                {
                    GestorLoteProductoEncontrado.Text = "⚠️ Producto no encontrado.";
                    // Selecting the rejected code lets the next scan overwrite it.
                    GestorLoteCodigoBox.SelectAll();
                }
                e.Handled = true;
            }
        }

        private void GestorLoteCantidadBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter in the quantity box and the add button both end up in
                // ProcesarIngresoAlLote.
                ProcesarIngresoAlLote();
                e.Handled = true;
            }
        }

        private void AddProductToNewLote_Click(object sender, RoutedEventArgs e)
        {
            ProcesarIngresoAlLote();
        }

        private void ProcesarIngresoAlLote()
        {
            // Reads the code box again instead of trusting the label, so a code edited after the
            // lookup is what gets added.
            string code = GestorLoteCodigoBox.Text.Trim();
            // A line is accepted by barcode ignoring case, or by the product ID as text.
            var prod = Products.FirstOrDefault(p => string.Equals(p.Codigo, code, StringComparison.OrdinalIgnoreCase) || p.Id.ToString() == code);
            if (prod == null)
            {
                ToastNotification.Show("Busca un producto valido antes de añadirlo.", ToastType.Warning);
                return;
            }

            // Accepts comma or point decimals through TryParseDecimalFlexible, so "2,5" becomes
            // 2.5. Zero, negative and unparsable values are refused.
            if (!TryParseDecimalFlexible(GestorLoteCantidadBox.Text, out decimal amt) || amt <= 0)
            {
                ToastNotification.Show("Ingresa una cantidad valida mayor a 0.", ToastType.Warning);
                return;
            }

            // The line keeps the trimmed code as typed, not the product's own Codigo, and
            // ApplyLote later matches it by the same rules. Adding the same code twice creates two
            // separate lines.
            NuevoLoteItems.Add(new LoteItem { Codigo = code, Nombre = prod.Nombre, Cantidad = amt });

            // Resets the entry fields so the next scan starts a fresh line with quantity 1.
            GestorLoteCodigoBox.Clear();
            GestorLoteCantidadBox.Text = "1";
            GestorLoteProductoEncontrado.Text = "Esperando codigo...";
            GestorLoteCodigoBox.Focus();
        }

        private void SaveNewLote_Click(object sender, RoutedEventArgs e)
        {
            string nombre = NuevoLoteNombreBox.Text.Trim();
            // A batch needs a non-blank name and at least one line; the supplier may be empty.
            if (string.IsNullOrWhiteSpace(nombre) || NuevoLoteItems.Count == 0)
            {
                ToastNotification.Show("El lote debe tener un nombre y al menos 1 producto.", ToastType.Warning);
                return;
            }

            var nuevo = new LoteRestock
            {
                Nombre = nombre,
                Proveedor = NuevoLoteProveedorBox.Text.Trim(),
                Articulos = NuevoLoteItems.ToList()
            };

            // This check runs after the object is built but before Lotes changes, so a refused
            // save leaves the list as loaded.
            if (_lotesLoadFailed)
            {
                ToastNotification.Show("Los lotes guardados no estan disponibles para escritura", ToastType.Error);
                return;
            }

            // The batch is appended first because LoteDB.Save receives the whole list, not just
            // the new batch.
            Lotes.Add(nuevo);
            try
            {
                LoteDB.Save(Lotes);
                ToastNotification.Show($"Lote '{nombre}' guardado con exito.", ToastType.Success);
                CloseGestorLotes_Click(null!, null!);
            }
            catch (Exception ex)
            {
                // The overlay stays open when the save throws.
                ToastNotification.Show("Error al guardar: " + ex.Message, ToastType.Error);
            }
        }
        #endregion

        #region Enlace Rapido / Etiquetas Hook
        private void BtnEnlaceRapido_Click(object sender, RoutedEventArgs e)
        {
            // Non-premium users only get the premium message and no window opens.
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium()) { Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Enlace Rapido"); return; }
            var win = new Punto_de_Venta.Vistas.EnlaceRapidoModal { Owner = Window.GetWindow(this) };
            // ShowDialog blocks until the window closes, and only then does the catalog reload
            // below run.
            win.ShowDialog();
            
            // Refrescar catálogo de inventario
            try
            {
                // Reloads Products from ProductoDB so the grid reflects the database after the
                // dialog. Errors here are swallowed and no message is shown.
                Products.Clear();
                foreach (var producto in ProductoDB.Load()) Products.Add(producto);
                ProductsView.Refresh();
            }
            catch { }
        }

        private void ImprimirEtiquetaSeleccionada()
        {
            // Non-premium users only get the premium message and nothing is printed.
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium()) { Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Impresion de Etiquetas"); return; }
            // Prefers the tracked selection and falls back to the grid's selected item.
            var selected = _selectedProduct ?? ProductGrid.SelectedItem as Producto;
            if (selected == null)
            {
                ToastNotification.Show("Selecciona primero un producto de la tabla para imprimir su etiqueta.", ToastType.Warning);
                return;
            }

            var cfg = AppConfig.Load();
            // Printing is refused unless RawPrinterHelper accepts the configured printer name as a
            // physical printer.
            if (!Punto_de_Venta.Servicios.RawPrinterHelper.EsImpresoraFisicaValida(cfg.ImpresoraSeleccionada))
            {
                ToastNotification.Show("No hay una impresora termica fisica configurada en Ajustes.", ToastType.Warning);
                return;
            }

            // A product with no code prints its numeric ID instead; for example, product 42 with
            // an empty Codigo prints barcode "42". The lookups elsewhere accept the ID as a code
            // too.
            string codigoBarras = !string.IsNullOrWhiteSpace(selected.Codigo) ? selected.Codigo!.Trim() : selected.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

            try
            {
                byte[] etiquetaRaw = Punto_de_Venta.Servicios.EtiquetaPrinter.GenerarBytesEtiqueta(
                    cfg.NombreNegocio,
                    selected.Nombre,
                    codigoBarras,
                    selected.Precio,
                    1
                );

                // The generated bytes go straight to the printer as a raw job; a false result and
                // a thrown exception get different messages.
                bool ok = Punto_de_Venta.Servicios.RawPrinterHelper.SendBytesToPrinter(cfg.ImpresoraSeleccionada, etiquetaRaw, "Etiqueta Codigo de Barras");
                if (ok)
                {
                    ToastNotification.Show($"🏷️ Etiqueta de \"{selected.Nombre}\" enviada a imprimir.", ToastType.Success);
                }
                else
                {
                    ToastNotification.Show("No se pudo enviar la etiqueta a la impresora termica.", ToastType.Error);
                }
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al generar etiqueta: " + ex.Message, ToastType.Error);
            }
        }
        #endregion

        private void FocusSearch()
        {
            // Queued at Input priority so focus is set after the current loading work has been
            // processed.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                ProductCodeBox.Focus();
                System.Windows.Input.Keyboard.Focus(ProductCodeBox);
            });
        }

        private void FilterStock_Click(object sender, RoutedEventArgs e)
        {
            // The filter value comes from the clicked radio button's Tag. Clicking the filter that
            // is already active skips the refresh.
            if (sender is RadioButton rb && rb.Tag is string filterTag)
            {
                if (_currentStockFilter == filterTag) return;
                _currentStockFilter = filterTag;
                ProductsView.Refresh();
            }
        }

        private bool ProductMatchesSearch(object item)
        {
            // Any item that is not a Producto is hidden.
            if (item is not Producto product) return false;

            // 1. Filtrar por estatus de Stock (Bajo / Agotado)
            if (_currentStockFilter == "Low" && !product.EsStockBajo) return false;
            // The stock filter runs before the text test, so a product hidden by it never reaches
            // the search.
            if (_currentStockFilter == "Out" && !product.EsStockAgotado) return false;

            // 2. Filtrar por texto de búsqueda
            string searchText = SearchBox.Text.Trim();
            // An empty search shows every product that passed the stock filter.
            if (searchText.Length == 0) return true;

            // A product passes if the text appears anywhere in its ID, code or name, ignoring
            // case. For example, "12" shows product 112, any code containing "12" and any name
            // containing "12".
            if (product.Id.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(searchText, StringComparison.OrdinalIgnoreCase)) return true;
            
            string? codigo = product.Codigo;
            if (!string.IsNullOrEmpty(codigo) && codigo.Contains(searchText, StringComparison.OrdinalIgnoreCase)) return true;
            
            string? nombre = product.Nombre;
            return !string.IsNullOrEmpty(nombre) && nombre.Contains(searchText, StringComparison.OrdinalIgnoreCase);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder reacts at once, while the grid refresh waits for the debounce timer.
            SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Stop followed by Start restarts the 150 ms countdown on every keystroke.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void AskQuantityCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The three sale modes exclude each other: checking one unchecks the other two.
            // Setting IsChecked to false raises Unchecked, not Checked, so these handlers never
            // call each other.
            if (_isUpdatingForm) return;
            if (ScaleWeighCheckBox != null && ScaleWeighCheckBox.IsChecked == true)
                ScaleWeighCheckBox.IsChecked = false;
            if (CountAsOnePieceCheckBox != null && CountAsOnePieceCheckBox.IsChecked == true)
                CountAsOnePieceCheckBox.IsChecked = false;
        }

        private void ScaleWeighCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Same exclusion rule, applied when the product is marked as sold by weight.
            if (_isUpdatingForm) return;
            if (AskQuantityCheckBox != null && AskQuantityCheckBox.IsChecked == true)
                AskQuantityCheckBox.IsChecked = false;
            if (CountAsOnePieceCheckBox != null && CountAsOnePieceCheckBox.IsChecked == true)
                CountAsOnePieceCheckBox.IsChecked = false;
        }

        private void CountAsOnePieceCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Same exclusion rule, applied when the product is marked to count as one piece.
            if (_isUpdatingForm) return;
            if (AskQuantityCheckBox != null && AskQuantityCheckBox.IsChecked == true)
                AskQuantityCheckBox.IsChecked = false;
            if (ScaleWeighCheckBox != null && ScaleWeighCheckBox.IsChecked == true)
                ScaleWeighCheckBox.IsChecked = false;
        }

        private void FocusCodeBox()
        {
            // Both logical and keyboard focus are set so the box really receives typed or scanned
            // input.
            ProductCodeBox.Focus();
            System.Windows.Input.Keyboard.Focus(ProductCodeBox);
            // Selecting all text lets the next scan replace the old code instead of appending to
            // it.
            ProductCodeBox.SelectAll();
        }

        private void ProductGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also fires when code sets SelectedItem, including to null in ClearSelectionAndForm,
            // which then clears the form here too.
            _selectedProduct = ProductGrid.SelectedItem as Producto;
            // Delete and Modify are enabled only while a product is selected and the initial load
            // did not fail.
            UpdateSelectionActions();

            if (_selectedProduct is null)
            {
                ClearForm();
                return;
            }

            try
            {
                // The flag is set inside try and reset in finally, so a throw while filling cannot
                // leave the checkbox handlers disabled.
                _isUpdatingForm = true;

                ProductIdBox.Text = _selectedProduct.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                ProductCodeBox.Text = _selectedProduct.Codigo ?? string.Empty;
                ProductNameBox.Text = _selectedProduct.Nombre ?? string.Empty;
                // A missing category shows as "N/A", the same default TryReadForm writes back for
                // a blank box.
                ProductCategoryBox.Text = _selectedProduct.Categoria ?? "N/A";
                // Stock shows up to three decimals with an invariant point and no trailing zeros,
                // so 2.5 shows as "2.5" and 3 as "3". TryParseDecimalFlexible reads it back the
                // same way.
                StockBox.Text = _selectedProduct.Stock.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                if (MinStockBox != null)
                {
                    MinStockBox.Text = _selectedProduct.StockMinimo.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                }
                // Cost and margin show two decimals, so 10 becomes "10.00". No price is written to
                // the form, because TryReadForm derives the price as cost plus margin.
                ProductCostBox.Text = _selectedProduct.Costo.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                ProductMarginBox.Text = _selectedProduct.Ganancia.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

                // Setting the checkboxes here raises Checked, but the _isUpdatingForm guard stops
                // the exclusion logic, so a product's stored flags show exactly as saved.
                if (AskQuantityCheckBox != null)
                    AskQuantityCheckBox.IsChecked = _selectedProduct.PedirCantidadAlCobrar;
                if (ScaleWeighCheckBox != null)
                    ScaleWeighCheckBox.IsChecked = _selectedProduct.SeVendePorPeso;
                if (CountAsOnePieceCheckBox != null)
                    CountAsOnePieceCheckBox.IsChecked = _selectedProduct.ContarComoUnaPieza;
            }
            finally
            {
                _isUpdatingForm = false;
            }
        }

        private void ProductCodeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Any key other than Enter passes through to the text box untouched.
            if (e.Key != System.Windows.Input.Key.Enter) return;
            
            string code = ProductCodeBox.Text.Trim();
            // Enter on an empty code skips straight to the name, so products can be added without
            // a barcode.
            if (string.IsNullOrWhiteSpace(code))
            {
                ProductNameBox.Focus();
                e.Handled = true;
                return;
            }

            // Busca producto en la lista
            var existingProduct = Products.FirstOrDefault(p =>
                string.Equals(p.Codigo, code, StringComparison.OrdinalIgnoreCase));

            if (existingProduct != null)
            {
                // Selecting the product raises ProductGrid_SelectionChanged, which fills the form
                // before focus moves on.
                SelectProduct(existingProduct);
                // Si existe cargamos el producto y enfocamos campo de precio/costo para modificarlo rápido
                ProductCostBox.Focus();
                ProductCostBox.SelectAll();
            }
            else
            {
                // Si es un código nuevo, pasamos directo al nombre
                ProductNameBox.Focus();
                ProductNameBox.SelectAll();
            }
            e.Handled = true;
        }

        private void ProductNameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in each field moves to the next one in a fixed chain: name, category, stock,
            // minimum stock, cost, margin.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ProductCategoryBox.Focus();
                ProductCategoryBox.SelectAll();
                e.Handled = true;
            }
        }

        private void ProductCategoryBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                StockBox.Focus();
                StockBox.SelectAll();
                e.Handled = true;
            }
        }

        private void StockBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // The minimum-stock box is skipped when it does not exist.
                if (MinStockBox != null)
                {
                    MinStockBox.Focus();
                    MinStockBox.SelectAll();
                }
                else
                {
                    ProductCostBox.Focus();
                    ProductCostBox.SelectAll();
                }
                e.Handled = true;
            }
        }

        private void MinStockBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ProductCostBox.Focus();
                ProductCostBox.SelectAll();
                e.Handled = true;
            }
        }

        private void ProductCostBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ProductMarginBox.Focus();
                ProductMarginBox.SelectAll();
                e.Handled = true;
            }
        }

        private void ProductMarginBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter in the last field submits: modify when a product is selected, otherwise
                // add. Either path runs the full validation in TryReadForm.
                if (_selectedProduct != null)
                {
                    ModifyButton_Click(sender, e); // Confirma modificación automática
                }
                else
                {
                    AddButton_Click(sender, e); // Confirma registro automático
                }
                e.Handled = true;
            }
        }

        private void CostOrMargin_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in this order: write permission, form validity, the 400-product cap for
            // non-premium licenses, duplicate name, duplicate code, then ID allocation.
            if (!CanWrite()) return;
            if (!TryReadForm(out var code, out var name, out var cost, out var margin, out var price, out var category, out var stock, out var minStock)) return;

            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium())
            {
                // The cap counts Products in memory, so with 400 products a non-premium user
                // cannot add a 401st.
                if (Products.Count >= 400)
                {
                    Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Limite de 400 productos en inventario");
                    return;
                }
            }

            if (HasDuplicateName(name))
            {
                ShowValidationError("Ya existe un producto con ese nombre.", nameof(ProductNameBox));
                return;
            }

            if (HasDuplicateCode(code))
            {
                ShowValidationError("Ya existe un producto con ese codigo de barras.", nameof(ProductCodeBox));
                return;
            }

            int id;
            try
            {
                // GetNextId's checked addition throws when the highest in-memory ID is
                // int.MaxValue, and the add is then refused rather than producing a wrapped
                // negative ID.
                id = GetNextId();
            }
            catch (OverflowException)
            {
                ShowValidationError("Limite numerico de ID alcanzado.", nameof(ProductNameBox));
                return;
            }

            var newProduct = new Producto
            {
                Id = id,
                Codigo = code,
                Nombre = name,
                Categoria = category,
                Costo = cost,
                Ganancia = margin,
                Precio = price,
                Stock = stock,
                StockMinimo = minStock,
                PedirCantidadAlCobrar = AskQuantityCheckBox?.IsChecked ?? false,
                SeVendePorPeso = ScaleWeighCheckBox?.IsChecked ?? false,
                ContarComoUnaPieza = CountAsOnePieceCheckBox?.IsChecked ?? false
            };

            // On a failed save the method returns with the form and Products unchanged.
            if (!TrySave([newProduct])) return;

            Products.Add(newProduct);
            // Clearing the search text lets the new product appear unless the stock filter hides
            // it. The clear also restarts the debounce timer, and the direct Refresh shows the row
            // at once.
            SearchBox.Clear();
            ProductsView.Refresh();
            UpdateProductCount();
            ToastNotification.Show($"Producto '{newProduct.Nombre}' registrado", ToastType.Success);
            ClearSelectionAndForm();
            FocusCodeBox();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The selection is captured before the confirmation dialog, and the database delete
            // runs before Products is touched, so a failed delete leaves the list intact.
            if (!CanWrite()) return;
            if (_selectedProduct is null) return;
            var selected = _selectedProduct;
            // Falls back to the application's main window when the control is not hosted in a
            // window.
            var owner = Window.GetWindow(this) ?? Application.Current.MainWindow!;
            var result = CustomMessageBox.Show(owner, $"¿Seguro que deseas eliminar '{selected.Nombre}' del inventario?", "Confirmar Eliminacion", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
            try
            {
                ProductoDB.Delete(selected.Id);
                Products.Remove(selected);
                ClearSelectionAndForm();
                UpdateProductCount();
                FocusCodeBox();
                ToastNotification.Show($"Producto '{selected.Nombre}' eliminado", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al eliminar de la base de datos: " + ex.Message, ToastType.Error);
            }
        }

        private void ModifyButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CanWrite()) return;
            if (_selectedProduct is null) return;
            // The form is read and validated before the duplicate checks, so a bad number is
            // reported before a name clash.
            if (!TryReadForm(out var code, out var name, out var cost, out var margin, out var price, out var category, out var stock, out var minStock)) return;

            // The selected product's own ID is excluded, so keeping its current name or code does
            // not count as a duplicate.
            if (HasDuplicateName(name, _selectedProduct.Id))
            {
                ShowValidationError("Ya existe otro producto con ese nombre.", nameof(ProductNameBox));
                return;
            }

            if (HasDuplicateCode(code, _selectedProduct.Id))
            {
                ShowValidationError("Ya existe otro producto con ese codigo de barras.", nameof(ProductCodeBox));
                return;
            }

            var original = _selectedProduct;
            // A new object is built instead of editing the selected one, so a failed save leaves
            // the in-memory product as it was.
            var updated = new Producto
            {
                Id = original.Id,
                Codigo = code,
                Nombre = name,
                Categoria = category,
                Costo = cost,
                Ganancia = margin,
                Precio = price,
                Stock = stock,
                StockMinimo = minStock,
                PedirCantidadAlCobrar = AskQuantityCheckBox?.IsChecked ?? false,
                SeVendePorPeso = ScaleWeighCheckBox?.IsChecked ?? false,
                ContarComoUnaPieza = CountAsOnePieceCheckBox?.IsChecked ?? false
            };

            if (!TrySave([updated])) return;

            // On success the new object replaces the old one at the same index. If IndexOf finds
            // nothing, Products keeps the old entry even though the database was updated.
            var index = Products.IndexOf(original);
            if (index >= 0)
            {
                Products[index] = updated;
            }
            ProductsView.Refresh();
            UpdateProductCount();
            ToastNotification.Show($"Producto '{updated.Nombre}' actualizado", ToastType.Success);
            ClearSelectionAndForm();
            FocusCodeBox();
        }

        public void LimpiarSeleccion()
        {
            // ILimpiarSeleccion entry point; it does the same as the clear button, including
            // moving focus to the code box.
            ClearSelectionButton_Click(this, new RoutedEventArgs());
        }

        private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            ClearSelectionAndForm();
            FocusCodeBox();
        }

        private void ClearSelectionAndForm()
        {
            // Setting SelectedItem to null raises SelectionChanged when something was selected.
            // The explicit steps after it make the reset complete even when no event fires.
            ProductGrid.SelectedItem = null;
            _selectedProduct = null;
            UpdateSelectionActions();
            ClearForm();
            // Shows the ID the next add is expected to get; AddButton_Click asks GetNextId again
            // when it saves.
            SetNextId(); // Se mantiene el ID automático incremental
        }

        private bool TryReadForm(out string code, out string name, out decimal cost, out decimal margin, out decimal price, out string category, out decimal stock, out decimal minStock)
        {
            // Fields are validated in the order name, stock, minimum stock, cost, margin. It stops
            // at the first error and focuses that box, and the out values hold their defaults when
            // it returns false.
            code = ProductCodeBox.Text.Trim();
            name = ProductNameBox.Text.Trim();
            category = ProductCategoryBox.Text.Trim();
            
            if (string.IsNullOrWhiteSpace(category))
            {
                category = "N/A"; // Valor por defecto si no se llena
            }
            
            string costText = ProductCostBox.Text.Trim();
            string marginText = ProductMarginBox.Text.Trim();
            cost = 0;
            margin = 0;
            price = 0;
            stock = 0;
            // Minimum stock defaults to 5 when the box is missing or blank, matching the "5" that
            // ClearForm writes.
            minStock = 5m;

            if (name.Length == 0)
            {
                ShowValidationError("El nombre del producto es obligatorio.", nameof(ProductNameBox));
                return false;
            }

            // A blank stock box fails to parse, so stock is required even though ClearForm fills
            // it with "0".
            if (!TryParseDecimalFlexible(StockBox.Text, out stock) || stock < 0)
            {
                ShowValidationError("Introduce un stock valido igual o mayor que cero.", nameof(StockBox));
                return false;
            }

            if (MinStockBox != null && !string.IsNullOrWhiteSpace(MinStockBox.Text))
            {
                if (!TryParseDecimalFlexible(MinStockBox.Text, out minStock) || minStock < 0)
                {
                    ShowValidationError("Introduce un stock minimo valido igual o mayor que cero.", nameof(MinStockBox));
                    return false;
                }
            }

            // Parseo robusto con coma o punto decimal
            var cultureUs = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            var cultureEs = System.Globalization.CultureInfo.GetCultureInfo("es-ES");

            // Cost and margin try en-US first, then es-ES. "12.50" parses in en-US; "12,50" fails
            // there because these styles allow no group separator, then parses as 12.50 in es-ES.
            // No sign is allowed, so "-1" fails both parses, and a blank box fails too, which
            // makes both fields required.
            if ((!decimal.TryParse(costText, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite, cultureUs, out cost) &&
                 !decimal.TryParse(costText, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite, cultureEs, out cost)) || cost < 0)
            {
                ShowValidationError("Introduce un costo decimal valido igual o mayor que cero.", nameof(ProductCostBox));
                return false;
            }

            if ((!decimal.TryParse(marginText, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite, cultureUs, out margin) &&
                 !decimal.TryParse(marginText, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite, cultureEs, out margin)) || margin < 0)
            {
                ShowValidationError("Introduce una ganancia decimal valida igual o mayor que cero.", nameof(ProductMarginBox));
                return false;
            }

            // Price is always derived, never entered: cost 10.00 and margin 2.50 give price 12.50.
            price = cost + margin;
            return true;
        }

        private bool HasDuplicateName(string name, int? excludedId = null)
        {
            // Whole-name comparison ignoring case. With excludedId null, no int Id equals it, so
            // every product is checked.
            return Products.Any(product =>
                product.Id != excludedId &&
                string.Equals(product.Nombre, name, StringComparison.OrdinalIgnoreCase));
        }

        private bool HasDuplicateCode(string code, int? excludedId = null)
        {
            if (string.IsNullOrWhiteSpace(code)) return false; // Los códigos vacíos no se validan repetidos

            // Same exclusion rule as HasDuplicateName, applied to barcodes compared ignoring case.
            return Products.Any(product =>
                product.Id != excludedId &&
                string.Equals(product.Codigo, code, StringComparison.OrdinalIgnoreCase));
        }

        private bool CanWrite()
        {
            // Shows the error toast itself, so callers only need to return on false.
            if (!_loadFailed) return true;
            ToastNotification.Show("El archivo de inventario no esta disponible para escritura", ToastType.Error);
            return false;
        }

        private bool TrySave(System.Collections.Generic.IEnumerable<Producto> products)
        {
            try
            {
                // Wraps ProductoDB.Save so callers get a bool. The error toast is shown here, and
                // each caller decides how to undo its in-memory changes.
                ProductoDB.Save(products);
                return true;
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al guardar inventario: " + ex.Message, ToastType.Error);
                return false;
            }
        }

        private static bool TryParseDecimalFlexible(string? text, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Turns every comma into a point and parses with the invariant culture, so "2,5" and
            // "2.5" both give 2.5. A leading sign is allowed and group separators are not, so
            // "1,234.5" becomes "1.234.5" and fails. Callers check the sign themselves.
            string normalized = text.Trim().Replace(',', '.');
            return decimal.TryParse(normalized, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private void ShowValidationError(string message, string controlName)
        {
            ToastNotification.Show(message, ToastType.Warning);
            // Finds the box by its XAML name, which is why callers pass nameof of the field. A
            // name that does not resolve to a TextBox only shows the toast.
            if (FindName(controlName) is TextBox box)
            {
                box.Focus();
                box.SelectAll();
            }
        }

        private void UpdateSelectionActions()
        {
            // The buttons follow both the selection and the load state, so after a failed load
            // they stay disabled whatever is selected.
            bool canModify = _selectedProduct is not null && !_loadFailed;
            DeleteButton.IsEnabled = canModify;
            ModifyButton.IsEnabled = canModify;
        }

        internal void UpdateProductCount()
        {
            if (CantProd != null)
            {
                // For example, 57 products give "57" with a premium license and "57 / 400"
                // without.
                string limiteStr = Punto_de_Venta.Servicios.LicenciaService.EsPremium() ? $"{Products.Count}" : $"{Products.Count} / 400";
                CantProd.Text = Punto_de_Venta.Servicios.IdiomaService.ObtenerFormato("InvCountLabel", "Cantidad de prod: " + limiteStr, limiteStr);
            }
        }

        private int GetNextId()
        {
            // The result is the larger of one past the highest in-memory ID and the database's
            // next ID. With IDs 1, 2 and 7 in memory and the database reporting 5, the result is
            // 8. An empty list counts as 0, so memory alone gives at least 1.
            int maxInventory = checked(Products.Select(product => product.Id).DefaultIfEmpty(0).Max() + 1);
            int maxDb = ProductoDB.ObtenerSiguienteId();
            return Math.Max(maxInventory, maxDb);
        }

        private void SetNextId()
        {
            try
            {
                // The shown ID is only a preview; on overflow the box is left blank instead of
                // throwing.
                ProductIdBox.Text = GetNextId().ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                ProductIdBox.Text = string.Empty;
            }
        }

        private void ClearForm()
        {
            // The guard keeps the checkbox handlers quiet while the three boxes are reset.
            _isUpdatingForm = true;
            try
            {
                ProductCodeBox.Clear();
                ProductNameBox.Clear();
                ProductCategoryBox.Clear();
                // Stock 0 and minimum 5 are defaults TryReadForm accepts, so a new product needs
                // only a name, cost and margin.
                StockBox.Text = "0";
                if (MinStockBox != null)
                {
                    MinStockBox.Text = "5";
                }
                ProductCostBox.Clear();
                ProductMarginBox.Clear();

                if (AskQuantityCheckBox != null) AskQuantityCheckBox.IsChecked = false;
                if (ScaleWeighCheckBox != null) ScaleWeighCheckBox.IsChecked = false;
                if (CountAsOnePieceCheckBox != null) CountAsOnePieceCheckBox.IsChecked = false;
            }
            finally
            {
                _isUpdatingForm = false;
            }
        }

        private void SelectProduct(Producto product)
        {
            // Assigning SelectedItem raises ProductGrid_SelectionChanged, which loads the form,
            // and the scroll brings the row into view.
            ProductGrid.SelectedItem = product;
            ProductGrid.ScrollIntoView(product);
        }

        // ==========================================
        // Cajita Visual de Reabastecimiento Rápido
        // ==========================================
        private void OpenQuickRestockModal_Click(object sender, RoutedEventArgs e)
        {
            // Resets the overlay on each open. The amount starts at 1, so a scan followed by Enter
            // and Enter adds one unit.
            QrScanCodeBox.Clear();
            QrAddAmountBox.Text = "1";
            QrFoundProductLabel.Text = string.Empty;
            QrStatusMessage.Text = string.Empty;

            QuickRestockOverlay.Visibility = Visibility.Visible;
            // Both logical and keyboard focus go to the scan box, so a scanner's input lands there
            // as soon as the overlay opens.
            QrScanCodeBox.Focus();
            System.Windows.Input.Keyboard.Focus(QrScanCodeBox);
        }

        private void CloseQuickRestock_Click(object sender, RoutedEventArgs e)
        {
            CloseQuickRestock();
        }

        private void CloseQuickRestock()
        {
            // Closing returns focus to the main code box, the same as the other overlay close
            // paths.
            QuickRestockOverlay.Visibility = Visibility.Collapsed;
            FocusCodeBox();
        }

        private void QuickRestock_Click(object sender, RoutedEventArgs e)
        {
            // The preset buttons act on the product selected in the grid, not on the code scanned
            // in the overlay.
            if (!CanWrite()) return;
            
            if (_selectedProduct is null || !(sender is Button b) || !(b.Tag is string tagStr))
            {
                ToastNotification.Show("Selecciona un producto para reabastecer", ToastType.Warning);
                return;
            }

            // Each preset button carries its amount in Tag, parsed invariantly. A Tag that does
            // not parse ends the click silently.
            if (!decimal.TryParse(tagStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal addAmount)) return;

            decimal original = _selectedProduct.Stock;
            // The base is the stock box value when it parses, so an unsaved edit to the stock
            // field is included. For example, stored stock 4, the box showing 6 and a +5 button
            // give 11.
            decimal current = TryParseDecimalFlexible(StockBox.Text, out decimal form) ? form : original;
            decimal newStock = current + addAmount;

            // The stock box and the in-memory product are both updated before the save, so the
            // form and the grid agree.
            StockBox.Text = newStock.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            _selectedProduct.Stock = newStock; // Actualización en memoria
            try
            {
                ProductoDB.Save([_selectedProduct]); // Guardar cambio inmediato en la BD
                ProductsView.Refresh(); // Refrescar la tabla
                ToastNotification.Show($"+{addAmount} pzas añadidas ({_selectedProduct.Nombre}). Stock: {newStock}", ToastType.Success);
            }
            catch (Exception ex)
            {
                // Rollback restores both the in-memory stock and the stock box to the value held
                // before the click.
                _selectedProduct.Stock = original;
                StockBox.Text = original.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                ToastNotification.Show("Error al guardar reabastecimiento: " + ex.Message, ToastType.Error);
            }
        }

        private void QrScanCodeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter here only looks the product up and moves to the amount; nothing changes until
            // ConfirmQuickRestockProcess runs.
            if (e.Key != System.Windows.Input.Key.Enter) return;

            string code = QrScanCodeBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                // Blank input leaves Enter unhandled and the labels unchanged.
                return;
            }

            var prod = Products.FirstOrDefault(p => string.Equals(p.Codigo, code, StringComparison.OrdinalIgnoreCase) || p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == code);
            if (prod != null)
            {
                QrFoundProductLabel.Text = $"✅ {prod.Nombre} (Stock actual: {prod.Stock})";
                QrStatusMessage.Text = string.Empty;
                QrAddAmountBox.Focus();
                QrAddAmountBox.SelectAll();
            }
            else
            {
                QrFoundProductLabel.Text = string.Empty;
                QrStatusMessage.Text = "⚠️ Producto no encontrado con ese codigo.";
                QrScanCodeBox.SelectAll();
            }
            e.Handled = true;
        }

        private void QrAddAmountBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ConfirmQuickRestockProcess();
                e.Handled = true;
            }
        }

        private void ConfirmQuickRestock_Click(object sender, RoutedEventArgs e)
        {
            ConfirmQuickRestockProcess();
        }

        private void ConfirmQuickRestockProcess()
        {
            // Re-reads the code box and repeats the lookup, so the product restocked is whatever
            // code the box holds now. Unlike the preset buttons, it ignores the grid selection and
            // the form's stock box.
            string code = QrScanCodeBox.Text.Trim();
            string amtStr = QrAddAmountBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(code))
            {
                QrStatusMessage.Text = "Escanea o escribe un codigo.";
                QrScanCodeBox.Focus();
                return;
            }

            var prod = Products.FirstOrDefault(p => string.Equals(p.Codigo, code, StringComparison.OrdinalIgnoreCase) || p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == code);
            if (prod == null)
            {
                QrStatusMessage.Text = "Producto no encontrado.";
                QrScanCodeBox.Focus();
                return;
            }

            if (!TryParseDecimalFlexible(amtStr, out decimal addAmount) || addAmount <= 0)
            {
                QrStatusMessage.Text = "Ingresa una cantidad valida mayor a 0.";
                QrAddAmountBox.Focus();
                QrAddAmountBox.SelectAll();
                return;
            }

            // Stock rises in memory before the save and is subtracted back if TrySave fails. For
            // example, stock 10 plus "2,5" gives 12.5, or 10 again after a failed save.
            prod.Stock += addAmount;
            if (TrySave([prod]))
            {
                ProductsView.Refresh();
                ToastNotification.Show($"+{addAmount} pzas añadidas a '{prod.Nombre}'. Nuevo Stock: {prod.Stock}", ToastType.Success);
                // On success the overlay stays open, ready for the next scan, with the last
                // product shown as a reminder.
                QrScanCodeBox.Clear();
                QrAddAmountBox.Text = "1";
                QrFoundProductLabel.Text = $"Ultimo: {prod.Nombre} (Stock: {prod.Stock})";
                QrStatusMessage.Text = string.Empty;
                QrScanCodeBox.Focus();
            }
            else
            {
                prod.Stock -= addAmount; // revertir
                QrStatusMessage.Text = "Error al guardar en disco.";
            }
        }

        internal bool SeleccionarProductoDesdeMovil(string codigo)
        {
            // Blank input returns false at once, without searching or showing a toast.
            if (string.IsNullOrWhiteSpace(codigo)) return false;
            
            string codigoLimpio = codigo.Trim();
            // An all-zero code becomes empty here, and the empty check below stops it from
            // matching every product whose code is blank or all zeros.
            string sinCeros = codigoLimpio.TrimStart('0');
            
            // Búsqueda inteligente comparando sin ceros a la izquierda
            var existing = Products.FirstOrDefault(p => 
                string.Equals(p.Codigo?.Trim(), codigoLimpio, StringComparison.OrdinalIgnoreCase) || 
                (!string.IsNullOrEmpty(sinCeros) && string.Equals(p.Codigo?.Trim().TrimStart('0'), sinCeros, StringComparison.OrdinalIgnoreCase)) ||
                p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == codigoLimpio);
                
            if (existing != null)
            {
                SelectProduct(existing);
                ToastNotification.Show($"[Movil] '{existing.Nombre}' seleccionado en inventario", ToastType.Info);
                return true;
            }
            // No match returns false with no toast, leaving the next step to the caller.
            return false;
        }

        internal void CargarNuevoCodigoDesdeMovil(string codigo)
        {
            // Clearing the selection first puts the form in add mode. Only the code is filled in;
            // the user completes the rest.
            ClearSelectionAndForm();
            ProductCodeBox.Text = codigo?.Trim() ?? string.Empty;
            ProductNameBox.Focus();
            System.Windows.Input.Keyboard.Focus(ProductNameBox);
            ToastNotification.Show($"[Movil] Codigo '{codigo}' cargado al formulario", ToastType.Info);
        }

        internal bool CrearProductoDesdeMovil(string? codigo, string nombre, decimal precio, decimal costo, decimal stock, string? categoria)
        {
            // Returns false with no message here for a blank name, a duplicate name or code, or
            // the non-premium 400-product cap. It also returns false when TrySave fails, after
            // TrySave has shown its toast.
            if (string.IsNullOrWhiteSpace(nombre)) return false;
            
            string cod = codigo?.Trim() ?? string.Empty;
            string nom = nombre.Trim();
            
            // Blank codes pass the duplicate check, so several codeless products can be created
            // this way.
            if (HasDuplicateName(nom) || HasDuplicateCode(cod)) return false;
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium() && Products.Count >= 400) return false;
            
            int newId;
            // If GetNextId throws for any reason, the database's next ID is used on its own.
            try { newId = GetNextId(); }
            catch { newId = ProductoDB.ObtenerSiguienteId(); }
            
            // Unlike the form, the price here is given and the margin derived, floored at 0: price
            // 15 and cost 18 store margin 0 while price stays 15. A blank category becomes
            // "General", and the sale-mode flags and minimum stock are not set here.
            var newProd = new Producto
            {
                Id = newId,
                Codigo = cod,
                Nombre = nom,
                Precio = precio,
                Costo = costo,
                Stock = stock,
                Categoria = string.IsNullOrWhiteSpace(categoria) ? "General" : categoria.Trim(),
                Ganancia = Math.Max(0, precio - costo)
            };
            
            if (TrySave([newProd]))
            {
                // The product joins Products only after the save succeeds, and is then counted and
                // selected so the form shows it.
                Products.Add(newProd);
                ProductsView.Refresh();
                UpdateProductCount();
                SelectProduct(newProd);
                ToastNotification.Show($"[Movil] Producto '{newProd.Nombre}' registrado", ToastType.Success);
                return true;
            }
            return false;
        }
    }
}
