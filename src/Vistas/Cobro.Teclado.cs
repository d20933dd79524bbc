/*
 * Routes every keystroke previewed by the checkout view through a fixed priority chain.
 * Auto-repeated presses are ignored, and a payment in progress swallows all keys. After that, the
 * first visible overlay (scale, quick restock, credit, held sales, payment, cash movement, quick
 * add), the open suggestions popup or another active modal claims the key and ends processing.
 * Only when none of these is showing do the global function-key shortcuts, the configurable
 * quick-product hotkeys and the search, add, pay, delete and exit keys apply. Keys a branch does
 * not act on are left unhandled, so they still reach the focused control.
 */
using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Punto_de_Venta.Clases;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta.Vistas
{
    public partial class Cobro : UserControl, ILimpiarSeleccion, IManejadorEscape
    {
        /// <summary>
        /// Awaited only on the Enter path of the payment overlay. Everything before that await runs
        /// synchronously inside the key event, which is why each branch sets e.Handled before it
        /// can yield.
        /// </summary>
        private async Task ProcesarPreviewKeyDownAsync(KeyEventArgs e)
        {
            // Repeated events are dropped without being handled, so holding a key runs its action
            // once while the repeats still reach the focused control.
            if (e.IsRepeat) return;

            if (_procesandoPago)
            {
                e.Handled = true; // Bloquear cualquier acción del teclado durante el cobro
                return;
            }

            // El buscador visual de la báscula tiene prioridad absoluta para Escape.
            // Si no detenemos la propagación aquí, Cobro regresaría al menú.
            if (ScaleOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    CancelScale_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                // Returning for every other key stops the shortcuts below from firing behind the
                // scale overlay, while leaving the key unhandled for the overlay's own inputs.
                return;
            }

            // Reposición Rápida activa: Escape cierra aunque el foco visual viva dentro del modal.
            if (QuickRestockOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    CloseQuickRestock();
                    e.Handled = true;
                }
                return;
            }

            // Fiado activo: el buscador interno de clientes es el nuevo flujo primario.
            if (CreditOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    // The first Escape only hides an open debtor suggestion list; a second Escape
                    // closes the credit overlay.
                    if (DebtorSuggestionsBox != null && DebtorSuggestionsBox.Visibility == Visibility.Visible)
                    {
                        DebtorSuggestionsBox.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        CloseCreditOverlay();
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter)
                {
                    // Enter confirms the credit sale unless focus is inside the debtor suggestion
                    // list, where the key is left unhandled for the list. A null list also counts
                    // as not focused.
                    if (DebtorSuggestionsList?.IsKeyboardFocusWithin != true)
                    {
                        ConfirmCreditProcess();
                        e.Handled = true;
                    }
                }
                return;
            }

            // Prioridad Máxima: Si el modal de Ventas en Espera está abierto, escuchar solo controles del modal
            if (VentasEnEsperaOverlay != null && VentasEnEsperaOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    CloseVentasEnEspera();
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter)
                {
                    RecuperarVentaSeleccionada();
                    e.Handled = true;
                }
                else if (e.Key == Key.Delete)
                {
                    DescartarVentaSeleccionada();
                    e.Handled = true;
                }
                return;
            }

            // Prioridad 2: Si el modal de pago está abierto, solo escuchar controles del modal
            if (PaymentOverlay != null && PaymentOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.F1) { RbEfectivo.IsChecked = true; e.Handled = true; }
                else if (e.Key == Key.F2) { RbTarjeta.IsChecked = true; e.Handled = true; }
                else if (e.Key == Key.F3) { RbTransferencia.IsChecked = true; e.Handled = true; }
                else if (e.Key == Key.F7) { RbMixto.IsChecked = true; e.Handled = true; }
                else if (e.Key == Key.F6)
                {
                    StartCreditProcess();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    PaymentOverlay.Visibility = Visibility.Collapsed;
                    FocusSearch();
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter)
                {
                    var msg = (TextBlock)FindName("PaymentMessage");
                    // While a payment message is showing, Enter only clears it and puts the cursor
                    // back in the amount field: the mixed cash box in mixed mode, otherwise the
                    // cash received box. Payment is attempted only on the next Enter.
                    if (!string.IsNullOrWhiteSpace(msg?.Text))
                    {
                        msg.Text = string.Empty;
                        if (RbMixto.IsChecked == true)
                        {
                            MixedCashBox.Focus();
                            MixedCashBox.SelectAll();
                        }
                        else
                        {
                            var input = (TextBox)FindName("CashReceivedBox");
                            input?.Focus();
                            input?.SelectAll();
                        }
                        e.Handled = true;
                        return;
                    }

                    // Evitar que el "Enter" rebote en el modal del Multi-Pago
                    e.Handled = true;

                    // Handled is set before this await because once the method yields, the key
                    // event has already finished routing and a later assignment could not stop it.
                    await FinalizePaymentAsync();
                }
                return;
            }

            if (CashMovementOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    CloseCashMovement();
                    e.Handled = true;
                }
                return;
            }

            if (QuickAddOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    CloseQuickAdd();
                    e.Handled = true;
                }
                return;
            }

            var suggestionsPopup = (Popup)FindName("SuggestionsPopup");
            // Si hay sugerencias abiertas, flechas abajo/arriba navegan la lista
            if (suggestionsPopup != null && suggestionsPopup.IsOpen)
            {
                // Only the arrows and Escape are consumed while the popup is open; any other key,
                // including Enter, falls through to the branches below.
                if (e.Key == Key.Down || e.Key == Key.Up)
                {
                    MoveSuggestionSelection(e.Key == Key.Down ? 1 : -1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    suggestionsPopup.IsOpen = false;
                    e.Handled = true;
                    return;
                }
            }

            // Any other modal reported by ObtenerModalActivo blocks every shortcut below, and only
            // Escape is acted on, closing that modal.
            if (ObtenerModalActivo() != null)
            {
                if (e.Key == Key.Escape)
                {
                    CerrarModalActivo();
                    e.Handled = true;
                }
                return;
            }

            // F10: Abrir Entrada Rápida (no requiere producto seleccionado)
            if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))
            {
                // F10 usually arrives as Key.System with SystemKey set to F10 because Windows
                // treats it as a menu key, so both forms are checked.
                OpenQuickRestockModal();
                e.Handled = true;
                return;
            }

            // F8: Abrir Modal de Pesaje (Báscula / Fruta y Verdura)
            if (e.Key == Key.F8)
            {
                AbrirModalPesaje();
                e.Handled = true;
                return;
            }

            // F5: Abrir cajón de efectivo
            if (e.Key == Key.F5)
            {
                // The drawer is opened on a thread-pool task so the key handler does not wait on
                // the printer. The warning toast is marshalled back with Dispatcher.Invoke because
                // UI elements must be touched on the UI thread. The task is discarded, so its
                // completion is not observed.
                _ = Task.Run(() =>
                {
                    if (!CajonService.AbrirCajon())
                    {
                        Dispatcher.Invoke(() => ToastNotification.Show("No se pudo abrir el cajon. Verifica la impresora termica en Ajustes.", ToastType.Warning));
                    }
                });
                e.Handled = true;
                return;
            }

            // F2: Abrir Ventas en Espera
            if (e.Key == Key.F2)
            {
                // Marked handled first, so F2 is consumed on every path, including the
                // premium-only message.
                e.Handled = true;
                if (!LicenciaService.EsPremium())
                {
                    LicenciaService.MostrarMensajePremium("Ventas en Espera");
                }
                else
                {
                    if (Cart.Count > 0)
                    {
                        // With items in the cart the current sale is parked first. The held-sales
                        // list opens only if parking actually emptied the cart; otherwise the sale
                        // stays on screen.
                        PausarVentaActual();
                        if (Cart.Count == 0) AbrirModalVentasEnEspera();
                    }
                    else
                    {
                        AbrirModalVentasEnEspera();
                    }
                }
                return;
            }

            // F4: Abrir Movimientos de Caja (Retiros/Ingresos/Gastos)
            if (e.Key == Key.F4)
            {
                OpenCashMovement();
                e.Handled = true;
                return;
            }

            // Productos Rapidos: atajos de teclado configurables.
            if (_productosRapidos.Count > 0)
            {
                // Alt combinations arrive as Key.System, so the real key is taken from SystemKey
                // before being formatted with the current modifiers. The result is compared
                // case-insensitively with each entry's Tecla, and the first match runs and ends
                // processing. An empty formatted string skips the lookup.
                Key teclaEvento = (e.Key == Key.System) ? e.SystemKey : e.Key;
                string teclaPresionada = FormatearAtajoTecla(teclaEvento, Keyboard.Modifiers);
                if (!string.IsNullOrEmpty(teclaPresionada))
                {
                    var rapido = _productosRapidos.FirstOrDefault(r =>
                        string.Equals(r.Tecla, teclaPresionada, StringComparison.OrdinalIgnoreCase));

                    if (rapido != null)
                    {
                        EjecutarProductoRapido(rapido);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Tab is consumed here, so in this state it never moves focus between controls; both
            // Tab and Ctrl+Left send focus back to the search box.
            if (((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.Left) || e.Key == Key.Tab)
            {
                FocusSearch();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                // Shift+Enter must be tested before plain Enter, or it would add the searched
                // product instead of starting payment. The flag is set only while StartPayment
                // runs and is reset in finally even if that call throws, so it rejects only Enter
                // presses handled while the call is still running.
                if (_modalAbierto) return; // Prevenir ráfagas de teclas apiladas
                if (suggestionsPopup != null) suggestionsPopup.IsOpen = false;
                try
                {
                    _modalAbierto = true;
                    StartPayment();
                }
                finally { _modalAbierto = false; }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // Same guard as above, this time around AddSearchedProduct; Key.Return is the same
                // enum value as Key.Enter.
                if (_modalAbierto) return; // Prevenir ráfagas de teclas apiladas
                try
                {
                    _modalAbierto = true;
                    AddSearchedProduct();
                }
                finally { _modalAbierto = false; }
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                var searchBox = (TextBox)FindName("SearchBox");
                // Delete removes the selected cart line only when the search box is unfocused or
                // empty, so it still deletes text while a search is being typed. If the box is not
                // found, nothing happens.
                if (searchBox != null && (!searchBox.IsKeyboardFocusWithin || string.IsNullOrEmpty(searchBox.Text)))
                {
                    RemoveSelectedProduct();
                    FocusSearch();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                // With nothing open, Escape leaves checkout: cart event handlers are detached
                // before returning to the menu. If the main window is not a MainWindow, the key is
                // still consumed but nothing else happens.
                if (!CerrarModalActivo())
                {
                    if (Application.Current.MainWindow is MainWindow mw)
                    {
                        LimpiarEventosCarrito();
                        mw.RegresarAlMenu();
                    }
                }
                e.Handled = true;
            }
        }
    }
}
