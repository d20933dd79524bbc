/*
 * Code for the checkout view that handles weighing products, loading promotions, product search
 * suggestions, adding and removing cart lines, and the quick restock overlay. Typing in the search
 * box restarts the `_typingTimer` debounce, and `RefreshSuggestions` ranks `_catalog` matches into
 * the popup. Enter or a click goes through `AddSearchedProduct` or `AddSuggestion`, which pick the
 * add path from the product's flags. A product sold by weight enters `Cart` with quantity 0 and
 * waits in `_itemEnPesaje` until `ConfirmarPesaje` sets its weight or `CancelScale_Click` removes
 * it. `Cart`, `_catalog`, `_itemEnPesaje`, the timer and the promotion collections are state
 * shared with the other parts of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Resources;
using System.Windows.Markup;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using System.Windows.Controls.Primitives;
using System.Globalization;

namespace Punto_de_Venta.Vistas
{
    public partial class Cobro : UserControl, ILimpiarSeleccion, IManejadorEscape
    {
        /// <summary>
        /// Reads the scale and fills the weight box. On success the weight is written with three
        /// decimals in invariant format, so 1.25 becomes "1.250". That assignment raises
        /// `ScaleValueInput_TextChanged`, and the result is also recalculated directly below. On
        /// failure the input box is left untouched, so the cashier can type the weight by hand.
        /// </summary>
        private async System.Threading.Tasks.Task ConsultarBasculaAsync()
        {
            ScaleStatusText.Text = "⏳ Conectando con la bascula...";
            
            var (exitoso, peso, error) = await Servicios.BasculaService.ObtenerPesoAsync();
            
            if (exitoso)
            {
                ScaleValueInput.Text = peso.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                // A successful read of exactly 0 is reported as a connected scale with an empty
                // plate rather than as an error.
                ScaleStatusText.Text = peso > 0 ? $"✅ Lectura recibida: {peso:0.000} kg" : "✅ Báscula conectada (plato vacío: 0.000 kg)";
                ActualizarCalculoPesaje();
            }
            else
            {
                // Uses a generic hint when the service returns no message, and otherwise shows the
                // service's own error text.
                ScaleStatusText.Text = string.IsNullOrEmpty(error) 
                    ? "⚠️ Ingresa el peso manual si la bascula esta apagada." 
                    : "⚠️ " + error;
            }
        }

        /// <summary>
        /// Only previews the result in `ScaleResultText` and never touches the cart line. In price
        /// mode the input is money: with a price of 80 and an input of 40, it shows 0.500 kg. In
        /// weight mode the input is kilos: 0.750 at a price of 80 shows $60.00 in es-MX currency
        /// format. It does nothing while no item is being weighed.
        /// </summary>
        private void ActualizarCalculoPesaje()
        {
            if (_itemEnPesaje == null) return;

            var invariant = CultureInfo.GetCultureInfo("en-US");
            var mx = CultureInfo.GetCultureInfo("es-MX");
            
            bool modoPrecio = TabModoPrecio.IsChecked == true;
            
            // Tries the en-US culture first and falls back to es-MX only if that parse fails. The
            // same two-step parse is repeated in `ConfirmarPesaje`, so the preview and the stored
            // quantity read the text the same way.
            if (decimal.TryParse(ScaleValueInput.Text.Trim(), NumberStyles.Number, invariant, out decimal valorEntrada) ||
                decimal.TryParse(ScaleValueInput.Text.Trim(), NumberStyles.Number, mx, out valorEntrada))
            {
                if (modoPrecio)
                {
                    // Input es dinero, calcular peso proporcional
                    decimal pesoCalculado = _itemEnPesaje.Precio > 0 ? (valorEntrada / _itemEnPesaje.Precio) : 0;
                    ScaleResultText.Text = $"{pesoCalculado:0.000} kg";
                    ScaleResultText.Foreground = (System.Windows.Media.Brush)FindResource("ThemeTextForeground");
                }
                else
                {
                    // Input es peso, calcular dinero total
                    decimal dineroCalculado = valorEntrada * _itemEnPesaje.Precio;
                    ScaleResultText.Text = dineroCalculado.ToString("C2", mx);
                    ScaleResultText.Foreground = (System.Windows.Media.Brush)FindResource("SystemGreen");
                }
            }
            else
            {
                // Empty or unparseable input shows a zero in the unit of the current mode rather
                // than keeping a stale result.
                ScaleResultText.Text = modoPrecio ? "0.000 kg" : "$0.00";
            }
        }

        /// <summary>
        /// Fires on every keystroke and also when `ConsultarBasculaAsync` writes the reading, so
        /// the preview always follows the box.
        /// </summary>
        private void ScaleValueInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            ActualizarCalculoPesaje();
        }

        /// <summary>
        /// Enter confirms the weight. Marking the event handled keeps the key from routing on to
        /// other handlers.
        /// </summary>
        private void ScaleValueInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ConfirmarPesaje();
                e.Handled = true;
            }
        }

        /// <summary>
        /// This handler is `async void`, so the try/catch keeps an exception from the awaited scale
        /// call from escaping to the dispatcher; it is logged instead.
        /// </summary>
        private async void RereadScale_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The scale returns kilos, so weight mode is forced first. Otherwise the reading
                // would be treated as money in price mode.
                TabModoPeso.IsChecked = true; // Forzar modo peso en lectura
                await ConsultarBasculaAsync();
            }
            catch (Exception ex)
            {
                Punto_de_Venta.Servicios.PosLogger.Error("Cobro.RereadScale_Click", ex);
            }
        }

        /// <summary>
        /// Closes the weighing overlay. The line is removed only if its quantity is still exactly
        /// 0, meaning it was added for weighing and never confirmed; a line that already has a
        /// weight stays in the cart.
        /// </summary>
        private void CancelScale_Click(object sender, RoutedEventArgs e)
        {
            // Cerrar overlay sin asignar peso
            ScaleOverlay.Visibility = Visibility.Collapsed;
            
            // Si el producto se agregó con cantidad 0 pero el usuario canceló, quitarlo del carrito
            if (_itemEnPesaje != null && _itemEnPesaje.Cantidad == 0m)
            {
                // Detaches the change handler before removing, so the removed line no longer
                // raises cart updates.
                _itemEnPesaje.PropertyChanged -= CartItem_PropertyChanged;
                Cart.Remove(_itemEnPesaje);
                ActualizarVisibilidadEmptyState();
            }
            
            _itemEnPesaje = null;
            // `FindName` can return null, so the grid is only touched if it exists. The selection
            // moves to the last remaining line, or is cleared when the cart is empty.
            var grid = FindName("CartGrid") as DataGrid;
            if (grid != null)
            {
                var lastItem = Cart.LastOrDefault();
                grid.SelectedItem = lastItem;
                if (lastItem != null)
                {
                    grid.ScrollIntoView(lastItem);
                }
            }
            FocusSearch();
        }

        private void ConfirmScale_Click(object sender, RoutedEventArgs e)
        {
            ConfirmarPesaje();
        }

        /// <summary>
        /// Writes the final quantity onto the line being weighed. With no such line it only hides
        /// the overlay.
        /// </summary>
        private void ConfirmarPesaje()
        {
            if (_itemEnPesaje == null)
            {
                ScaleOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            var invariant = CultureInfo.GetCultureInfo("en-US");
            var mx = CultureInfo.GetCultureInfo("es-MX");

            // `&&` binds tighter than `||`, so this reads as (both parses fail) or (value ≤ 0). A
            // failed parse leaves the value at 0, which the second test would also catch. Zero and
            // negative inputs are rejected, and the overlay stays open with the text selected for
            // retyping.
            if (!decimal.TryParse(ScaleValueInput.Text.Trim(), NumberStyles.Number, invariant, out decimal valorEntrada) && 
                !decimal.TryParse(ScaleValueInput.Text.Trim(), NumberStyles.Number, mx, out valorEntrada) ||
                valorEntrada <= 0m)
            {
                ToastNotification.Show("Ingresa una cantidad valida mayor a 0", ToastType.Warning);
                ScaleValueInput.Focus();
                ScaleValueInput.SelectAll();
                return;
            }

            bool modoPrecio = TabModoPrecio.IsChecked == true;
            decimal pesoFinal = valorEntrada;

            // In price mode money is converted to kilos. For example, 30 at a price of 120 gives
            // 0.25. A price of zero or less gives 0.
            if (modoPrecio)
            {
                pesoFinal = _itemEnPesaje.Precio > 0 ? (valorEntrada / _itemEnPesaje.Precio) : 0m;
            }

            // Asignar cantidad redondeada a 3 decimales
            _itemEnPesaje.Cantidad = Math.Round(pesoFinal, 3);

            // Runs after `Cantidad` is assigned, so the summary reflects the new weight. Rounding
            // to 3 decimals turns 50/120 = 0.41666… into 0.417.
            RefreshSummary();
            ScaleOverlay.Visibility = Visibility.Collapsed;
            
            ToastNotification.Show(
                $"Peso registrado: {_itemEnPesaje.Cantidad:0.000} kg en '{_itemEnPesaje.Nombre}'",
                ToastType.Success
            );
            
            FocusSearch();
        }

        /// <summary>
        /// Any exception from the database load leaves an empty list, so checkout keeps working
        /// with no promotions. `_promocionesCargadas` keeps every promotion, while the two indexes
        /// below hold only promotions that pass `EstaVigente`. Both indexes are rebuilt from
        /// scratch on every call, replacing the previous ones.
        /// </summary>
        private void CargarPromocionesDesdeDb()
        {
            // Cargar TODAS las promos desde la base de datos.
            try
            {
                _promocionesCargadas = Punto_de_Venta.Datos.PromocionDbStore.LoadAll();
            }
            catch
            {
                _promocionesCargadas = new List<Modelos.Promocion>();
            }

            // Construir índice por producto de las promos vigentes; los combos van aparte.
            _promosPorProducto = new Dictionary<int, List<Modelos.Promocion>>();
            _combosCargados = new List<Modelos.Promocion>();

            foreach (var promo in _promocionesCargadas)
            {
                if (!promo.EstaVigente()) continue;

                // Combos go into their own list and never enter the per-product index, even though
                // they also have a main product id.
                if (promo.Tipo == Modelos.TipoPromocion.Combo)
                {
                    _combosCargados.Add(promo);
                    continue;
                }

                // The list for a product is created on its first current promotion. Later
                // promotions for the same id are appended in load order, so one product can have
                // several.
                if (!_promosPorProducto.TryGetValue(promo.ProductoIdPrincipal, out var lista))
                {
                    lista = new List<Modelos.Promocion>();
                    _promosPorProducto[promo.ProductoIdPrincipal] = lista;
                }

                lista.Add(promo);
            }
        }

        /// <summary>
        /// While the control is hidden, any open popup is closed and the debounce is not restarted.
        /// This keeps a late search from reopening suggestions on another tab.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this.IsVisible)
            {
                // Cerrar popup si el usuario cambia de tab rápidamente
                var popup = this.FindName("SuggestionsPopup") as Popup;
                if (popup != null) popup.IsOpen = false;
                return;
            }

            var searchBox = (TextBox)this.FindName("SearchBox");
            var placeholder = (TextBlock)this.FindName("SearchPlaceholder");
            
            // The placeholder shows only when the text is truly empty; whitespace alone hides it.
            placeholder.Visibility = string.IsNullOrEmpty(searchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (_purchaseFeedbackVisible)
            {
                ClearPurchaseFeedback();
            }

            // El debounce decide cuándo busca.
            _typingTimer!.Stop();
            // Stopping and then starting restarts the interval, so the search runs only after
            // typing pauses. The `!` assumes the timer already exists before the first text
            // change.
            _typingTimer.Start();
        }

        /// <summary>
        /// Ranks catalog matches in a single pass. Each product lands in at most one bucket,
        /// because every code tier ends with `continue` and the name tiers are an else-if chain.
        /// Within each code tier (exact, prefix, contains), products whose name also starts with
        /// the query are placed first. Catalog order is kept inside each bucket, and buckets are
        /// created with `??=` only when needed.
        /// </summary>
        private void RefreshSuggestions()
        {
            var searchBox = (TextBox)this.FindName("SearchBox");
            var suggestionsList = (ListBox)this.FindName("SuggestionsList");
            var suggestionsPopup = (Popup)this.FindName("SuggestionsPopup");
            var query = searchBox.Text.Trim();

            // An empty query clears `ItemsSource` and closes the popup, so old suggestions don't
            // survive.
            if (query.Length == 0)
            {
                // No autocompletar mientras el campo está vacío: limpiar fuente
                // para que no sobreviva una sugerencia vieja.
                suggestionsList.ItemsSource = null;
                suggestionsPopup.IsOpen = false;
                return;
            }

            // An ID match requires the text to round-trip exactly. "7" matches ID 7, but "007"
            // parses to 7 and fails the string comparison, so it is not treated as an ID.
            var exactId = int.TryParse(query, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) &&
                          id.ToString(CultureInfo.InvariantCulture) == query;

            // Filtrado en UN SOLO recorrido con prioridad EXACTA-PRIMERO:
            // 0 codigo exacto · 1 prefijo codigo · 2 contiene codigo ·
            // 3 prefijo nombre · 4 contiene nombre o ID exacto.
            List<Producto>? exactCode = null;
            List<Producto>? exactCodePartialName = null;
            List<Producto>? codePrefix = null;
            List<Producto>? codePrefixPartialName = null;
            List<Producto>? codeContain = null;
            List<Producto>? codeContainPartialName = null;
            List<Producto>? namePrefix = null;
            List<Producto>? nameContain = null;

            foreach (var product in _catalog)
            {
                var code = product.Codigo;
                var productNombre = product.Nombre;
                // Despite its name, this flag is true only when the name starts with the query,
                // not when it merely contains it.
                var nameOnlyIncludesQuery = !string.IsNullOrEmpty(productNombre) &&
                                            productNombre.StartsWith(query, StringComparison.OrdinalIgnoreCase);

                if (!string.IsNullOrEmpty(code))
                {
                    if (string.Equals(code, query, StringComparison.OrdinalIgnoreCase))
                    {
                        if (nameOnlyIncludesQuery)
                        {
                            exactCodePartialName ??= new List<Producto>();
                            exactCodePartialName.Add(product);
                        }
                        else
                        {
                            exactCode ??= new List<Producto>();
                            exactCode.Add(product);
                        }
                        continue;
                    }
                    if (code.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                    {
                        if (nameOnlyIncludesQuery)
                        {
                            codePrefixPartialName ??= new List<Producto>();
                            codePrefixPartialName.Add(product);
                        }
                        else
                        {
                            codePrefix ??= new List<Producto>();
                            codePrefix.Add(product);
                        }
                        continue;
                    }
                    if (code.Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        if (nameOnlyIncludesQuery)
                        {
                            codeContainPartialName ??= new List<Producto>();
                            codeContainPartialName.Add(product);
                        }
                        else
                        {
                            codeContain ??= new List<Producto>();
                            codeContain.Add(product);
                        }
                        continue;
                    }
                }

                // Nombre puro (sin coincidencia previa por código).
                if (nameOnlyIncludesQuery)
                {
                    namePrefix ??= new List<Producto>();
                    namePrefix.Add(product);
                }
                else if (!string.IsNullOrEmpty(productNombre) &&
                         productNombre.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    nameContain ??= new List<Producto>();
                    nameContain.Add(product);
                }
                else if (exactId && product.Id == id)
                {
                    nameContain ??= new List<Producto>();
                    nameContain.Add(product);
                }
            }

            // The capacity is the sum of the bucket sizes, so the `AddRange` calls below never
            // reallocate.
            var orderedMatches = new List<Producto>(
                (exactCodePartialName?.Count ?? 0) +
                (exactCode?.Count ?? 0) +
                (codePrefixPartialName?.Count ?? 0) +
                (codePrefix?.Count ?? 0) +
                (codeContainPartialName?.Count ?? 0) +
                (codeContain?.Count ?? 0) +
                (namePrefix?.Count ?? 0) +
                (nameContain?.Count ?? 0));
            if (exactCodePartialName != null) orderedMatches.AddRange(exactCodePartialName);
            if (exactCode != null) orderedMatches.AddRange(exactCode);
            if (codePrefixPartialName != null) orderedMatches.AddRange(codePrefixPartialName);
            if (codePrefix != null) orderedMatches.AddRange(codePrefix);
            if (codeContainPartialName != null) orderedMatches.AddRange(codeContainPartialName);
            if (codeContain != null) orderedMatches.AddRange(codeContain);
            if (namePrefix != null) orderedMatches.AddRange(namePrefix);
            if (nameContain != null) orderedMatches.AddRange(nameContain);

            suggestionsList.ItemsSource = orderedMatches;
            // Preselecting the first item lets Enter in `AddSearchedProduct` take the top
            // suggestion. Visibility is checked again because the debounce can fire after the view
            // is hidden.
            suggestionsList.SelectedIndex = orderedMatches.Count > 0 ? 0 : -1;
            suggestionsPopup.IsOpen = orderedMatches.Count > 0 && this.IsVisible;
        }

        /// <summary>
        /// With no current selection, any offset jumps to the first item. Otherwise the index is
        /// clamped: with 5 items, index 4 plus 1 stays at 4, and index 0 minus 1 stays at 0.
        /// </summary>
        private void MoveSuggestionSelection(int offset)
        {
            var suggestionsList = (ListBox)this.FindName("SuggestionsList");
            if (suggestionsList.Items.Count == 0)
            {
                return;
            }

            var currentIndex = suggestionsList.SelectedIndex;
            var nextIndex = currentIndex < 0 ? 0 : Math.Clamp(currentIndex + offset, 0, suggestionsList.Items.Count - 1);
            suggestionsList.SelectedIndex = nextIndex;
            suggestionsList.ScrollIntoView(suggestionsList.SelectedItem);
        }

        private void SuggestionItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the clicked item's data is a `Producto`, and marks the click handled
            // so it goes no further.
            if (sender is ListBoxItem item && item.DataContext is Producto product)
            {
                AddSuggestion(product);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Stops the debounce so a pending search can't reopen the popup for text that is about to
        /// be cleared. If a modal is already open, nothing is added. Flags are checked in order:
        /// `SeVendePorPeso`, then `ContarComoUnaPieza`, then `PedirCantidadAlCobrar`.
        /// </summary>
        private void AddSuggestion(Producto product)
        {
            _typingTimer?.Stop();

            var popupSugg = this.FindName("SuggestionsPopup") as Popup;
            if (popupSugg != null)
            {
                popupSugg.IsOpen = false;
            }

            if (ObtenerModalActivo() != null)
            {
                return;
            }

            decimal qty = 1m;

            // A weighed product is added with quantity 0. Its real quantity comes later from
            // `ConfirmarPesaje`, and `CancelScale_Click` removes it if it stays at 0.
            if (product.SeVendePorPeso)
            {
                // Abrir overlay de báscula (la cantidad real se asignará en ConfirmarPesaje)
                AddProduct(product, 0m);

                var grid = (DataGrid)this.FindName("CartGrid");
                // Selects the first cart line with this product id, which can be an earlier line
                // for the same product.
                var addedItem = Cart.FirstOrDefault(item => item.ProductoId == product.Id);
                if (addedItem != null && grid != null)
                {
                    grid.SelectedItem = addedItem;
                    grid.ScrollIntoView(addedItem);
                }

                var search = (TextBox)this.FindName("SearchBox");
                search?.Clear();
                ActualizarVisibilidadEmptyState();
                AnimarEntradaProducto();
                AbrirModalPesaje();
            }
            else if (product.ContarComoUnaPieza)
            {
                var modal = new CantidadModal(product.Nombre);
                var win = Window.GetWindow(this);
                if (win != null) modal.Owner = win;
                
                // Invoking an empty action at Render priority lets pending render work finish
                // first. The closed popup is drawn before `ShowDialog` blocks the thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                
                modal.ShowDialog();
                // Cancelling the quantity dialog clears the search box and adds nothing.
                if (!modal.Confirmado)
                {
                    var search = (TextBox)this.FindName("SearchBox");
                    search?.Clear();
                    FocusSearch();
                    return;
                }
                
                decimal factor = modal.CantidadResult;
                // For these products the dialog value multiplies the price and cost of a single
                // line; it is not a line quantity.
                AddProductContarComoUnaPieza(product, factor);
                
                var search2 = (TextBox)this.FindName("SearchBox");
                search2?.Clear();
                FocusSearch();
                ActualizarVisibilidadEmptyState();
                AnimarEntradaProducto();
            }
            else
            {
                if (product.PedirCantidadAlCobrar)
                {
                    var modal = new CantidadModal(product.Nombre);
                    var win = Window.GetWindow(this);
                    if (win != null) modal.Owner = win;
                    
                    System.Windows.Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    
                    modal.ShowDialog();
                    if (!modal.Confirmado)
                    {
                        var search = (TextBox)this.FindName("SearchBox");
                        search?.Clear();
                        FocusSearch();
                        return;
                    }
                    qty = modal.CantidadResult;
                }

                AddProduct(product, qty);

                var grid = (DataGrid)this.FindName("CartGrid");
                var addedItem = Cart.FirstOrDefault(item => item.ProductoId == product.Id);
                if (addedItem != null && grid != null)
                {
                    grid.SelectedItem = addedItem;
                    grid.ScrollIntoView(addedItem);
                }

                var search3 = (TextBox)this.FindName("SearchBox");
                search3?.Clear();
                FocusSearch();
                ActualizarVisibilidadEmptyState();
                AnimarEntradaProducto();
            }
        }

        /// <summary>
        /// Always adds a new line with quantity 1. The price is base price × factor, rounded to 2
        /// decimals. With price 25, cost 18 and factor 2.5, the line gets a price of 62.50, a cost
        /// of 45.00 and a profit of 17.50. A price of zero or less uses 1 as the base, so a factor
        /// of 3 gives 3.00. A blank category is stored as "N/A".
        /// </summary>
        private void AddProductContarComoUnaPieza(Producto product, decimal factor)
        {
            var basePrecio = product.Precio > 0 ? product.Precio : 1m;
            var baseCosto = product.Costo;
            var precioFinal = Math.Round(basePrecio * factor, 2);
            var costoFinal = Math.Round(baseCosto * factor, 2);
            var gananciaFinal = precioFinal - costoFinal;

            var item = new ItemCarrito
            {
                ProductoId = product.Id,
                Codigo = product.Codigo,
                Nombre = product.Nombre,
                Costo = costoFinal,
                Ganancia = gananciaFinal,
                Precio = precioFinal,
                Categoria = string.IsNullOrWhiteSpace(product.Categoria) ? "N/A" : product.Categoria,
                Cantidad = 1m, // se suma 1
                SeVendePorPeso = false,
                ContarComoUnaPieza = true
            };

            ActualizarVisibilidadEmptyState();
            // Subscribes before the line enters `Cart`, so later edits to the line are tracked
            // from the start.
            item.PropertyChanged += CartItem_PropertyChanged;
            Cart.Add(item);

            if (CartGrid != null)
            {
                CartGrid.SelectedItem = item;
                CartGrid.ScrollIntoView(item);
            }

            RefreshSummary();
        }

        /// <summary>
        /// Handles Enter in the search box. Precedence is: the highlighted suggestion while the
        /// popup is open, then an exact code or ID match, then the first partial match, and finally
        /// quick add with the typed text. An empty query only closes the popup and refocuses the
        /// search box.
        /// </summary>
        private void AddSearchedProduct()
        {
            _typingTimer?.Stop();

            var query = ((TextBox)this.FindName("SearchBox")).Text.Trim();
            if (query.Length == 0)
            {
                var popupMenu = this.FindName("SuggestionsPopup") as Popup;
                if (popupMenu != null) popupMenu.IsOpen = false;
                FocusSearch();
                return;
            }

            // Enter agrega primero la sugerencia resaltada o una coincidencia
            // exacta (código o ID).
            var idSearch = int.TryParse(query, out var id);
            var querySpan = query.AsSpan();
            Producto? exactMatch = null;
            foreach (var product in _catalog)
            {
                if (!string.IsNullOrEmpty(product.Codigo) &&
                    product.Codigo.Trim().AsSpan().Equals(querySpan, StringComparison.OrdinalIgnoreCase))
                {
                    exactMatch = product;
                    break;
                }

                if (idSearch && product.Id == id)
                {
                    exactMatch = product;
                }
            }

            var popup = this.FindName("SuggestionsPopup") as Popup;
            if (popup != null && popup.IsOpen)
            {
                // The selected suggestion takes priority over the exact match, so an item the
                // cashier moved to with the arrows is the one added.
                if (((ListBox)this.FindName("SuggestionsList"))?.SelectedItem is Producto highlighted)
                {
                    popup.IsOpen = false;
                    AddSuggestion(highlighted);
                    return;
                }
            }

            if (exactMatch != null)
            {
                var popupExact = this.FindName("SuggestionsPopup") as Popup;
                if (popupExact != null) popupExact.IsOpen = false;
                AddSuggestion(exactMatch);
                return;
            }

            var popupClose = this.FindName("SuggestionsPopup") as Popup;
            if (popupClose != null) popupClose.IsOpen = false;

            // Prioridad: código que EMPIEZA → nombre que EMPIEZA →
            // nombre que CONTIENE.
            Producto? codeStartMatch = null;
            Producto? nameStartMatch = null;
            Producto? nameContainMatch = null;
            // Keeps the first catalog product for each kind of partial match: code prefix, then
            // name prefix, then name contains. The code prefix wins when several kinds are found.
            foreach (var product in _catalog)
            {
                var code = product.Codigo;
                if (codeStartMatch == null && !string.IsNullOrWhiteSpace(code) &&
                    code.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                {
                    codeStartMatch = product;
                }

                var productNombre = product.Nombre;
                if (!string.IsNullOrWhiteSpace(productNombre))
                {
                    if (nameStartMatch == null && productNombre.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                    {
                        nameStartMatch = product;
                    }
                    else if (nameContainMatch == null && productNombre.Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        nameContainMatch = product;
                    }
                }
            }

            var partialMatch = codeStartMatch ?? nameStartMatch ?? nameContainMatch;

            if (partialMatch == null)
            {
                // When nothing matches at all, the typed text is handed to `OpenQuickAdd`.
                OpenQuickAdd(query);
                return;
            }

            ActualizarVisibilidadEmptyState();
            AddSuggestion(partialMatch);
        }

        /// <summary>
        /// Removes the selected line, or the last line if nothing is selected. An empty cart just
        /// returns focus to search. The handler is detached before removal, and the selection moves
        /// to the new last line.
        /// </summary>
        private void RemoveSelectedProduct()
        {
            var grid = (DataGrid)this.FindName("CartGrid");
            var selectedItem = grid?.SelectedItem as ItemCarrito ?? Cart.LastOrDefault();

            if (selectedItem == null)
            {
                FocusSearch();
                return;
            }

            selectedItem.PropertyChanged -= CartItem_PropertyChanged;
            Cart.Remove(selectedItem);

            var nextItem = Cart.LastOrDefault();
            if (grid != null)
            {
                grid.SelectedItem = nextItem;
                if (nextItem != null)
                {
                    grid.ScrollIntoView(nextItem);
                }
            }

            // The message uses the removed line's name, which is still available after removal.
            ToastNotification.Show($"Se quito '{selectedItem.Nombre}' del carrito", ToastType.Info);
            ActualizarVisibilidadEmptyState();
            FocusSearch();
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Closes the suggestions and resets the overlay. The amount defaults to 1, the labels are
        /// cleared, and focus goes to the scan box so a scanner can feed it directly.
        /// </summary>
        private void OpenQuickRestockModal()
        {
            var sugPopup = this.FindName("SuggestionsPopup") as Popup;
            if (sugPopup != null)
            {
                sugPopup.IsOpen = false;
            }

            QrScanCodeBox.Clear();
            QrAddAmountBox.Text = "1";
            QrFoundProductLabel.Text = string.Empty;
            QrStatusMessage.Text = string.Empty;
            QuickRestockOverlay.Visibility = Visibility.Visible;
            QrScanCodeBox.Focus();
            Keyboard.Focus(QrScanCodeBox);
        }

        private void CloseQuickRestock_Click(object sender, RoutedEventArgs e)
        {
            CloseQuickRestock();
        }

        private void CloseQuickRestock()
        {
            QuickRestockOverlay.Visibility = Visibility.Collapsed;
            FocusSearch();
        }

        /// <summary>
        /// Only Enter triggers a lookup. Blank text is ignored without handling the key. The
        /// product matches case-insensitively on code or exactly on its ID text, and the first
        /// catalog match is taken.
        /// </summary>
        private void QrScanCodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            var code = QrScanCodeBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }

            var product = _catalog.FirstOrDefault(p => 
                string.Equals(p.Codigo, code, StringComparison.OrdinalIgnoreCase) || 
                p.Id.ToString(CultureInfo.InvariantCulture) == code);

            if (product != null)
            {
                QrFoundProductLabel.Text = $"✅ {product.Nombre} (Stock actual: {product.Stock})";
                QrStatusMessage.Text = string.Empty;
                // On a match, focus moves to the amount box with its text selected, so typing
                // replaces the default 1.
                QrAddAmountBox.Focus();
                QrAddAmountBox.SelectAll();
            }
            else
            {
                QrFoundProductLabel.Text = string.Empty;
                QrStatusMessage.Text = "⚠️ Producto no encontrado con ese codigo.";
                // On a miss, the code stays selected so the next scan overwrites it.
                QrScanCodeBox.SelectAll();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Enter in the amount box runs the same confirmation as the confirm button.
        /// </summary>
        private void QrAddAmountBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ConfirmQuickRestockProcess();
                e.Handled = true;
            }
        }

        private void ConfirmQuickRestock_Click(object sender, RoutedEventArgs e)
        {
            ConfirmQuickRestockProcess();
        }
    }
}
