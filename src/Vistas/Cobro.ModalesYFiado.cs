/*
 * Manages the modal overlays on the Cobro sales screen. Escape and backdrop clicks close the
 * visible overlay, and keyboard focus is held inside it while it is open. It also runs quick stock
 * top-ups, quick registration of an unknown scanned code as a new product priced at cost plus
 * margin, and debtor-name entry for the credit overlay, with suggestions drawn from stored
 * PrestamoDB records. The members share _catalog, _procesandoPago, _actualizandoNombreDeudor and
 * _sugerenciasDeudores with the other parts of the class. The order of overlays in
 * ObtenerModalActivo matches CerrarModalActivo, so Escape closes the same overlay whose focus is
 * being protected.
 */
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Punto_de_Venta.Vistas
{
    public partial class Cobro : UserControl, ILimpiarSeleccion, IManejadorEscape
    {
        /// <summary>
        /// Returns true when CerrarModalActivo closed something, so one Escape press closes only
        /// one overlay or the suggestions popup. Only when nothing was open does it call
        /// LimpiarEventosCarrito and return false, signalling that Escape was not used to close
        /// anything.
        /// </summary>
        public bool ManejarEscape()
        {
            if (CerrarModalActivo())
            {
                return true;
            }

            LimpiarEventosCarrito();
            return false;
        }

        /// <summary>
        /// True when any of the eight overlays is visible; the suggestions popup is not counted
        /// here, although CerrarModalActivo does close it.
        /// </summary>
        public bool TieneModalActivo => ObtenerModalActivo() != null;

        /// <summary>
        /// Checks the overlays in a fixed order and returns the first visible one. If several are
        /// visible at once, the earlier one in the list wins: with CreditOverlay shown over
        /// PaymentOverlay this returns CreditOverlay. The null checks guard named elements that are
        /// not yet assigned.
        /// </summary>
        private UIElement? ObtenerModalActivo()
        {
            if (QuickRestockOverlay != null && QuickRestockOverlay.Visibility == Visibility.Visible)
                return QuickRestockOverlay;
            if (CreditOverlay != null && CreditOverlay.Visibility == Visibility.Visible)
                return CreditOverlay;
            if (ScaleOverlay != null && ScaleOverlay.Visibility == Visibility.Visible)
                return ScaleOverlay;
            if (QuickAddOverlay != null && QuickAddOverlay.Visibility == Visibility.Visible)
                return QuickAddOverlay;
            if (CashMovementOverlay != null && CashMovementOverlay.Visibility == Visibility.Visible)
                return CashMovementOverlay;
            if (VentasEnEsperaOverlay != null && VentasEnEsperaOverlay.Visibility == Visibility.Visible)
                return VentasEnEsperaOverlay;
            if (ProductosRapidosOverlay != null && ProductosRapidosOverlay.Visibility == Visibility.Visible)
                return ProductosRapidosOverlay;
            if (PaymentOverlay != null && PaymentOverlay.Visibility == Visibility.Visible)
                return PaymentOverlay;
            return null;
        }

        /// <summary>
        /// Tunnelling focus guard: while an overlay is visible, every focus change is passed with
        /// that overlay to ModalFocusHelper.ProtegerFoco; with no overlay visible, focus moves
        /// freely.
        /// </summary>
        private void Cobro_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var modal = ObtenerModalActivo();
            if (modal != null)
            {
                ModalFocusHelper.ProtegerFoco(e, modal);
            }
        }

        /// <summary>
        /// Same priority order as ObtenerModalActivo, and it closes only the first visible overlay
        /// per call. The scale overlay is closed through its cancel handler with synthetic event
        /// args, and the payment overlay is hidden directly before focus returns to the search box.
        /// </summary>
        private bool CerrarModalActivo()
        {
            if (QuickRestockOverlay != null && QuickRestockOverlay.Visibility == Visibility.Visible)
            {
                CloseQuickRestock();
                return true;
            }

            if (CreditOverlay != null && CreditOverlay.Visibility == Visibility.Visible)
            {
                CloseCreditOverlay();
                return true;
            }

            if (ScaleOverlay != null && ScaleOverlay.Visibility == Visibility.Visible)
            {
                CancelScale_Click(this, new RoutedEventArgs());
                return true;
            }

            if (QuickAddOverlay != null && QuickAddOverlay.Visibility == Visibility.Visible)
            {
                CloseQuickAdd();
                return true;
            }

            if (CashMovementOverlay != null && CashMovementOverlay.Visibility == Visibility.Visible)
            {
                CloseCashMovement();
                return true;
            }

            if (VentasEnEsperaOverlay != null && VentasEnEsperaOverlay.Visibility == Visibility.Visible)
            {
                CloseVentasEnEspera();
                return true;
            }

            if (ProductosRapidosOverlay != null && ProductosRapidosOverlay.Visibility == Visibility.Visible)
            {
                CloseProductosRapidos();
                return true;
            }

            if (PaymentOverlay != null && PaymentOverlay.Visibility == Visibility.Visible)
            {
                PaymentOverlay.Visibility = Visibility.Collapsed;
                FocusSearch();
                return true;
            }

            // Cerrar el panel de sugerencias de autocompletado si esta abierto
            var popupEscape = (Popup)FindName("SuggestionsPopup");
            // Reached only when no overlay is visible, so an open suggestions list is closed after
            // every overlay is gone. FindName yields null when no element has that name, and the
            // null check covers that case.
            if (popupEscape != null && popupEscape.IsOpen)
            {
                popupEscape.IsOpen = false;
                return true;
            }

            return false;
        }

        private void PaymentOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_procesandoPago) return; // No cerrar si estamos procesando el cobro
            // OriginalSource equals the overlay only when the click lands on the backdrop itself,
            // not on the dialog content inside it, so clicks within the dialog never close it.
            if (e.OriginalSource == PaymentOverlay)
            {
                PaymentOverlay.Visibility = Visibility.Collapsed;
                FocusSearch();
            }
        }

        private void QuickRestockOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same backdrop-only rule as the payment overlay, but without a processing guard.
            if (e.OriginalSource == QuickRestockOverlay)
            {
                CloseQuickRestock();
            }
        }

        public void LimpiarSeleccion()
        {
            // Index -1 removes the grid selection before focus goes back to the search box.
            CartGrid.SelectedIndex = -1;
            FocusSearch();
        }

        /// <summary>
        /// Async void handler; the catch logs whatever ProcesarPreviewKeyDownAsync throws so the
        /// exception does not escape the handler onto the dispatcher.
        /// </summary>
        private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                await ProcesarPreviewKeyDownAsync(e);
            }
            catch (Exception ex)
            {
                PosLogger.Error("Cobro.UserControl_PreviewKeyDown", ex, null);
            }
        }

        /// <summary>
        /// Finds the product by code, adds the typed amount to its stock and saves only that
        /// product. On a save failure the in-memory stock is put back, so the catalog keeps
        /// matching what was last stored.
        /// </summary>
        private void ConfirmQuickRestockProcess()
        {
            string code = QrScanCodeBox.Text.Trim();
            string amountStr = QrAddAmountBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(code))
            {
                QrStatusMessage.Text = "Escanea o escribe un codigo.";
                QrScanCodeBox.Focus();
                return;
            }

            // A match is accepted on Codigo, ignoring case, or on the Id written in invariant
            // digits, so typing "15" also finds the product whose Id is 15. The first match in
            // catalog order wins.
            var producto = _catalog.FirstOrDefault(p =>
                string.Equals(p.Codigo, code, StringComparison.OrdinalIgnoreCase) ||
                p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == code);

            if (producto == null)
            {
                QrStatusMessage.Text = "Producto no encontrado.";
                QrScanCodeBox.Focus();
                return;
            }

            var estiloCantidad = System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite |
                                 System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint;
            // Commas become dots before parsing, so "2,5" is read as 2.5. Zero, negative or
            // unparsable amounts keep the form open with the amount selected for retyping.
            if (!decimal.TryParse(amountStr.Trim().Replace(',', '.'), estiloCantidad, System.Globalization.CultureInfo.InvariantCulture, out decimal amount) || amount <= 0)
            {
                QrStatusMessage.Text = "Ingresa una cantidad entera mayor a 0.";
                QrAddAmountBox.Focus();
                QrAddAmountBox.SelectAll();
                return;
            }

            // Stock is raised before Save so the saved record carries the new value; the catch
            // subtracts the same amount to undo it.
            producto.Stock += amount;

            try
            {
                Punto_de_Venta.Datos.ProductoDB.Save(new[] { producto });
                ToastNotification.Show($"+{amount} pzas añadidas a '{producto.Nombre}'. Nuevo Stock: {producto.Stock}", ToastType.Success);

                QrScanCodeBox.Clear();
                // Resets the amount to 1 and returns focus to the code box, so the next scan can
                // follow at once.
                QrAddAmountBox.Text = "1";
                QrFoundProductLabel.Text = $"Ultimo: {producto.Nombre} (Stock: {producto.Stock})";
                QrStatusMessage.Text = string.Empty;
                QrScanCodeBox.Focus();
            }
            catch (Exception ex)
            {
                producto.Stock -= amount; // Revert
                QrStatusMessage.Text = "Error al guardar en disco.";
                ToastNotification.Show("Error al guardar: " + ex.Message, ToastType.Error);
            }
        }

        // ---- LOGICA DE AUTOREGISTRO RAPIDO (QUICK ADD) ----
        private void OpenQuickAdd(string code)
        {
            // Cerrar el panel de sugerencias si esta abierto
            var popup = (System.Windows.Controls.Primitives.Popup)FindName("SuggestionsPopup");
            popup.IsOpen = false;

            // Prefills the scanned code and the default category, and clears every other field and
            // checkbox so nothing from an earlier registration carries over.
            QuickCodeBox.Text = code;
            QuickNameBox.Clear();
            QuickCategoryBox.Text = "Abarrotes";
            QuickCostBox.Clear();
            QuickMarginBox.Clear();
            QuickPriceBox.Clear();
            QuickValidationMessage.Text = string.Empty;

            // Limpiar casillas de configuracion operativa
            QuickChkCantidad.IsChecked = false;
            QuickChkBascula.IsChecked = false;
            QuickChkContar1Pz.IsChecked = false;

            QuickAddOverlay.Visibility = Visibility.Visible;
            QuickNameBox.Focus(); // Pasamos el focus al nombre para que escriba rapido
        }

        private void CloseQuickAdd()
        {
            // Clearing the search box removes the unknown code that opened this form before focus
            // returns there for the next scan.
            QuickAddOverlay.Visibility = Visibility.Collapsed;
            // Limpiar barra de busqueda y regresar focus a ella para seguir escaneando
            ((System.Windows.Controls.TextBox)FindName("SearchBox")).Clear();
            FocusSearch();
        }

        private void CancelQuickAdd_Click(object sender, RoutedEventArgs e)
        {
            CloseQuickAdd();
        }

        private void QuickCostOrMargin_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged fires while the XAML is still loading, before these boxes are assigned.
            if (QuickCostBox == null || QuickMarginBox == null || QuickPriceBox == null) return;

            // Text is tried with en-US first, then es-ES, with thousands separators turned off.
            // "1.5" parses under en-US, while "1,5" fails en-US and parses as 1.5 under es-ES.
            var ci = System.Globalization.CultureInfo.GetCultureInfo("en-US"); // Punto para decimales
            var ciEs = System.Globalization.CultureInfo.GetCultureInfo("es-ES"); // Coma para decimales local
            var estilo = System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands;

            var strCosto = QuickCostBox.Text.Trim();
            var strMargen = QuickMarginBox.Text.Trim();

            bool isCostoOk = decimal.TryParse(strCosto, estilo, ci, out decimal cost) ||
                             decimal.TryParse(strCosto, estilo, ciEs, out cost);

            bool isMargenOk = decimal.TryParse(strMargen, estilo, ci, out decimal margin) ||
                              decimal.TryParse(strMargen, estilo, ciEs, out margin);

            // Blank, unparsable or negative input empties the price box instead of showing a stale
            // value.
            if (isCostoOk && isMargenOk && cost >= 0 && margin >= 0)
            {
                // The margin is an absolute amount, not a percentage: cost 10 and margin 2.5
                // display as "12.50". The en-US format always uses a dot.
                decimal price = cost + margin;
                QuickPriceBox.Text = price.ToString("0.00", ci);
            }
            else
            {
                QuickPriceBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Enter moves name to category to cost to margin, selecting each box's text. Enter in the
        /// margin box is handled by QuickMarginBox_KeyDown, which saves. Enter is marked handled
        /// whichever box sent it.
        /// </summary>
        private void QuickField_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender == QuickNameBox)
                {
                    QuickCategoryBox.Focus();
                    QuickCategoryBox.SelectAll();
                }
                else if (sender == QuickCategoryBox)
                {
                    QuickCostBox.Focus();
                    QuickCostBox.SelectAll();
                }
                else if (sender == QuickCostBox)
                {
                    QuickMarginBox.Focus();
                    QuickMarginBox.SelectAll();
                }
                e.Handled = true;
            }
        }

        private void QuickMarginBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Guardar y volver a preparar el input para nuevo escaneo
                SaveAndAddProduct();
                e.Handled = true;
            }
        }

        private void SaveQuickAdd_Click(object sender, RoutedEventArgs e)
        {
            SaveAndAddProduct();
        }

        /// <summary>
        /// Checks run in order: name, cost, margin, then the free-plan limit. Any failure shows a
        /// message, focuses the offending field where there is one, and returns before the catalog
        /// or storage change.
        /// </summary>
        private void SaveAndAddProduct()
        {
            string code = QuickCodeBox.Text.Trim();
            string nombre = QuickNameBox.Text.Trim();
            // A blank category falls back to "Abarrotes", the same default OpenQuickAdd puts in
            // the box.
            string categoria = string.IsNullOrWhiteSpace(QuickCategoryBox.Text) ? "Abarrotes" : QuickCategoryBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(nombre))
            {
                QuickValidationMessage.Text = "El nombre es obligatorio.";
                ToastNotification.Show("El nombre del producto es obligatorio", ToastType.Warning);
                QuickNameBox.Focus();
                return;
            }

            var ci = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            var ciEs = System.Globalization.CultureInfo.GetCultureInfo("es-ES");
            var estilo = System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands;

            decimal cost;
            // && binds tighter than ||, so this reads: both parses fail, or cost is negative. If
            // the en-US parse succeeds, es-ES is not tried. Empty text fails both parses.
            if (!decimal.TryParse(QuickCostBox.Text.Trim(), estilo, ci, out cost) &&
                !decimal.TryParse(QuickCostBox.Text.Trim(), estilo, ciEs, out cost) ||
                cost < 0)
            {
                QuickValidationMessage.Text = "Costo no valido.";
                ToastNotification.Show("Introduce un costo valido", ToastType.Warning);
                QuickCostBox.Focus();
                return;
            }

            decimal margin;
            if (!decimal.TryParse(QuickMarginBox.Text.Trim(), estilo, ci, out margin) &&
                !decimal.TryParse(QuickMarginBox.Text.Trim(), estilo, ciEs, out margin) ||
                margin < 0)
            {
                QuickValidationMessage.Text = "Ganancia no valida.";
                ToastNotification.Show("Introduce una ganancia valida", ToastType.Warning);
                QuickMarginBox.Focus();
                return;
            }

            // Validación de Plan FREE (Límite de inventario a 400 productos)
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium() && _catalog.Count >= 400)
            {
                QuickValidationMessage.Text = "Limite de 400 productos alcanzado.";
                Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Limite de 400 productos en inventario");
                return;
            }

            // The new Id is the highest existing Id plus one, so Ids 3, 7 and 12 give 13, and an
            // empty catalog gives 1.
            int maxId = _catalog.Select(p => p.Id).DefaultIfEmpty(0).Max() + 1;

            // Precio is recomputed from the parsed cost and margin rather than read from
            // QuickPriceBox. Unset checkboxes, whose IsChecked is null, count as false.
            var nuevoProd = new Producto
            {
                Id = maxId,
                Codigo = code,
                Nombre = nombre,
                Categoria = categoria,
                Costo = cost,
                Ganancia = margin,
                Precio = cost + margin,
                PedirCantidadAlCobrar = QuickChkCantidad.IsChecked ?? false,
                SeVendePorPeso = QuickChkBascula.IsChecked ?? false,
                ContarComoUnaPieza = QuickChkContar1Pz.IsChecked ?? false
            };

            try
            {
                // The extended list is built first and assigned to _catalog only after Save
                // succeeds, so a failed save leaves the catalog unchanged and the form open with
                // the error.
                var nuevaLista = _catalog.Append(nuevoProd).ToList();
                Punto_de_Venta.Datos.ProductoDB.Save(new[] { nuevoProd });
                _catalog = nuevaLista;
            }
            catch (Exception ex)
            {
                QuickValidationMessage.Text = "Error al guardar: " + ex.Message;
                ToastNotification.Show("Error al guardar producto: " + ex.Message, ToastType.Error);
                return;
            }

            // Cerrar popup y enfocar buscador para escanear el siguiente producto de inmediato
            CloseQuickAdd();

            // Notificar al cajero que el producto se guardo correctamente
            ToastNotification.Show("Producto '" + nuevoProd.Nombre + "' registrado", ToastType.Success);

            // Agregar los datos a cache local de sugerencias para buscarlo inmediatamente mientras siguen escaneando
            AddSuggestion(nuevoProd);
        }

        private void CashMovementButton_Click(object sender, RoutedEventArgs e)
        {
            // Only opens the cash movement overlay; it takes no input from this handler.
            OpenCashMovement();
        }

        private void CreditButton_Click(object sender, RoutedEventArgs e)
        {
            StartCreditProcess();
        }
        /// <summary>
        /// Resets the credit form, loads debtor names for suggestions, then shows the overlay. The
        /// flag around Clear makes DebtorNameBox_TextChanged ignore this programmatic change.
        /// </summary>
        private void StartCreditProcess()
        {
            CreditValidationMessage.Text = string.Empty;
            _actualizandoNombreDeudor = true;
            DebtorNameBox.Clear();
            _actualizandoNombreDeudor = false;
            if (DebtorSuggestionsBox != null)
            {
                DebtorSuggestionsBox.Visibility = Visibility.Collapsed;
            }

            if (DebtorSuggestionsList != null)
            {
                DebtorSuggestionsList.ItemsSource = null;
            }

            try
            {
                // Names are trimmed, blanks dropped, duplicates removed ignoring case (the first
                // spelling is kept), then sorted. For example "Luis", "Ana" and " ana " become
                // "Ana", "Luis".
                _sugerenciasDeudores = PrestamoDB.Load()
                    .Select(d => d.Nombre?.Trim())
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                // If loading fails, an empty list means suggestions simply never appear; the
                // credit flow still opens.
                _sugerenciasDeudores = new List<string>();
            }

            CreditOverlay.Visibility = Visibility.Visible;
            // Focus is queued at Input priority so it runs after the visibility change has been
            // processed; a collapsed element cannot take keyboard focus.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                DebtorNameBox.Focus();
                Keyboard.Focus(DebtorNameBox);
            }));
        }
        private void CloseCreditOverlay()
        {
            // Focus returns to the mixed-payment cash box when RbMixto is checked, otherwise to
            // CashReceivedBox, with the text selected so typing replaces it.
            if (DebtorSuggestionsBox != null) DebtorSuggestionsBox.Visibility = Visibility.Collapsed;
            CreditOverlay.Visibility = Visibility.Collapsed;
            if (RbMixto.IsChecked == true)
            {
                MixedCashBox.Focus();
                MixedCashBox.SelectAll();
            }
            else
            {
                var cashReceivedBox = (TextBox)FindName("CashReceivedBox");
                cashReceivedBox.Focus();
                cashReceivedBox.SelectAll();
            }
        }

        private void CancelCredit_Click(object sender, RoutedEventArgs e)
        {
            CloseCreditOverlay();
        }

        private void DebtorNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Programmatic changes, guarded by _actualizandoNombreDeudor, and a template not yet
            // loaded are ignored. An empty query or an empty name list hides the suggestions.
            if (_actualizandoNombreDeudor || DebtorSuggestionsBox == null || DebtorSuggestionsList == null) return;
            string query = DebtorNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(query) || _sugerenciasDeudores.Count == 0)
            {
                DebtorSuggestionsBox.Visibility = Visibility.Collapsed;
                DebtorSuggestionsList.ItemsSource = null;
                return;
            }

            // Case-insensitive substring match capped at six names: "an" matches both "Ana" and
            // "Juan".
            var matches = _sugerenciasDeudores
                .Where(n => n.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Take(6)
                .ToList();

            // The list is hidden when nothing matches, or when the only match already equals the
            // typed text ignoring case.
            if (matches.Count == 0 || (matches.Count == 1 && string.Equals(matches[0], query, StringComparison.OrdinalIgnoreCase)))
            {
                DebtorSuggestionsBox.Visibility = Visibility.Collapsed;
                DebtorSuggestionsList.ItemsSource = null;
                return;
            }

            DebtorSuggestionsList.ItemsSource = matches;
            DebtorSuggestionsBox.Visibility = Visibility.Visible;
        }

        private void DebtorNameBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down jumps into the list only when it is visible and has items, selecting the first
            // one. Otherwise the key keeps its normal behaviour in the text box.
            if (e.Key == Key.Down && DebtorSuggestionsBox?.Visibility == Visibility.Visible)
            {
                // Mover foco a la primera sugerencia al bajar
                if (DebtorSuggestionsList?.Items.Count > 0)
                {
                    DebtorSuggestionsList.SelectedIndex = 0;
                    DebtorSuggestionsList.Focus();
                    e.Handled = true;
                }
            }
        }

        private void DebtorSuggestionsList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SeleccionarSugerenciaDeudor();
        }

        private void DebtorSuggestionsList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter takes the highlighted name. Escape only hides the list and returns to the name
            // box, and is marked handled so it goes no further.
            if (e.Key == Key.Enter)
            {
                SeleccionarSugerenciaDeudor();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (DebtorSuggestionsBox != null) DebtorSuggestionsBox.Visibility = Visibility.Collapsed;
                DebtorNameBox.Focus();
                e.Handled = true;
            }
        }

        private void SeleccionarSugerenciaDeudor()
        {
            // Selection arrives from a click or Enter, and nothing happens when no item is
            // selected. The flag keeps the assigned text from reopening the list, and the caret is
            // placed after the name.
            string? selected = DebtorSuggestionsList?.SelectedItem as string;
            if (selected == null) return;
            _actualizandoNombreDeudor = true;
            DebtorNameBox.Text = selected;
            DebtorNameBox.CaretIndex = selected.Length;
            _actualizandoNombreDeudor = false;
            if (DebtorSuggestionsBox != null) DebtorSuggestionsBox.Visibility = Visibility.Collapsed;
            DebtorNameBox.Focus();
        }

        private void DebtorNameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the name box confirms the credit directly, the same as the confirm button.
            if (e.Key == Key.Enter)
            {
                ConfirmCreditProcess();
                e.Handled = true;
            }
        }

        private void ConfirmCredit_Click(object sender, RoutedEventArgs e)
        {
            ConfirmCreditProcess();
        }
    }
}
