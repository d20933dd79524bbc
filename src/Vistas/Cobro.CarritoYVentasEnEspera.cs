/*
 * Drives the cart side of the checkout screen. Products are added to or merged into the observable
 * Cart, and every change goes through RefreshSummary, which recomputes the gross subtotal, the
 * promotion discount and the whole-peso net total, then pushes them to the labels and the customer
 * display. CalcularCambioVisual uses the same net total and compares it with the cash typed, or
 * with the sum of the mixed payments. From that it colors the change panel and enables or disables
 * the finalize button. Held sales are copied out of the cart into a persistent store, listed in an
 * overlay, and later loaded back into the cart or deleted, with the in-memory list reloaded from
 * the store after each save. Cart lines must be subscribed to CartItem_PropertyChanged while in
 * the cart and unsubscribed before removal, and FocusSearch returns keyboard focus to the search
 * box whenever no overlay is open.
 */
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Printing;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;

namespace Punto_de_Venta.Vistas
{
    public partial class Cobro : UserControl, ILimpiarSeleccion, IManejadorEscape
    {
        /// <summary>
        /// Recomputes the payment panel from the typed amounts each time it runs. Controls are
        /// looked up by name and any missing one is skipped, except ChangeText, whose absence ends
        /// the method before anything changes.
        /// </summary>
        private void CalcularCambioVisual()
        {
            var changeTxt = FindName("ChangeText") as System.Windows.Controls.TextBlock;
            var changeLabel = FindName("ChangeLabel") as System.Windows.Controls.TextBlock;
            var changeBorder = FindName("ChangeContainerBorder") as Border;
            var scaleTransform = FindName("ChangeScaleTransform") as ScaleTransform;
            var errorTxt = FindName("PaymentMessage") as System.Windows.Controls.TextBlock;
            var finBtn = FindName("FinalizeButton") as System.Windows.Controls.Button;

            // Amounts are read with Mexican number formatting first, where the comma groups
            // thousands and the dot marks decimals, so "1,250.50" reads as 1250.50.
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo("es-MX");

            if (changeTxt == null) return;

            decimal recibido = 0; decimal faltaSumar = 0;
            // In mixed mode the three boxes are summed. An empty or unparsable box adds zero,
            // since TryParse leaves its out value at zero on failure. Example: cash "100", card
            // "120.50" and transfer "" give 220.50.
            if (RbMixto?.IsChecked == true)
            {
                decimal.TryParse(MixedCashBox?.Text, NumberStyles.Number, cultureInfo, out decimal mEfectivo);
                decimal.TryParse(MixedCardBox?.Text, NumberStyles.Number, cultureInfo, out decimal mTarjeta);
                decimal.TryParse(MixedTransferBox?.Text, NumberStyles.Number, cultureInfo, out decimal mTransf);
                recibido = mEfectivo + mTarjeta + mTransf;
            }
            else
            {
                // Single-method payments try es-MX and then en-US. If both fail, recibido stays
                // zero and the whole total shows as missing.
                if (!decimal.TryParse(CashReceivedBox?.Text, NumberStyles.Number, cultureInfo, out recibido))
                    decimal.TryParse(CashReceivedBox?.Text, NumberStyles.Number, CultureInfo.GetCultureInfo("en-US"), out recibido);
            }

            // CalcularTotalNeto already rounds the net total to whole pesos, so rounding to two
            // places here leaves the amount unchanged.
            decimal total = Math.Round(ObtenerTotalNetoVenta(), 2); 

            // Equality counts as covered: with a total of 220 and 220 received, the change shows
            // $0.00 and finalizing is enabled. An empty cart gives a total of zero, so any amount,
            // even zero, takes this branch.
            if (recibido >= total)
            {
                // Mostramos cambio a entregar en VERDE esmeralda
                decimal cambio = recibido - total;
                // Example: a total of 220 and 250 received give cambio 30, shown as "$30.00" in
                // es-MX currency format.
                changeTxt.Text = cambio.ToString("C2", cultureInfo);
                changeTxt.Foreground = new SolidColorBrush(Color.FromRgb(46, 204, 113)); // #2ECC71 Esmeralda

                if (changeLabel != null)
                {
                    changeLabel.Text = "CAMBIO A ENTREGAR";
                    changeLabel.Foreground = new SolidColorBrush(Color.FromRgb(46, 204, 113)); // #2ECC71 Esmeralda
                }

                if (changeBorder != null)
                {
                    changeBorder.Background = new SolidColorBrush(Color.FromArgb(24, 46, 204, 113)); // rgba(46, 204, 113, 0.09)
                    changeBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(60, 46, 204, 113)); // rgba(46, 204, 113, 0.23)
                }

                if (errorTxt != null) errorTxt.Text = string.Empty;
                if (finBtn != null) finBtn.IsEnabled = true;
            }
            else
            {
                // Mostramos dinero faltante en ROJO
                faltaSumar = total - recibido;
                // The shortfall is a positive number, so the minus sign is added by hand: a total
                // of 220 and 200 received show "-$20.00".
                changeTxt.Text = "-" + faltaSumar.ToString("C2", cultureInfo);
                changeTxt.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60)); // #E74C3C

                if (changeLabel != null)
                {
                    changeLabel.Text = "FALTA POR CUBRIR";
                    changeLabel.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60)); // #E74C3C
                }

                if (changeBorder != null)
                {
                    changeBorder.Background = new SolidColorBrush(Color.FromArgb(20, 231, 76, 60)); // rgba(231, 76, 60, 0.08)
                    changeBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 231, 76, 60)); // rgba(231, 76, 60, 0.19)
                }

                if (errorTxt != null) errorTxt.Text = "El dinero recibido no cubre el total.";
                // The finalize button stays disabled until a later recalculation finds the amount
                // covered.
                if (finBtn != null) finBtn.IsEnabled = false;
            }

            // Micro animación visual de punch-scale (100% a 104% y regresa) en 60ms
            if (scaleTransform != null)
            {
                // One animation instance drives both axes so they scale together. With AutoReverse
                // the pulse takes 60 ms up and 60 ms back, 120 ms in all.
                DoubleAnimation anim = new DoubleAnimation
                {
                    From = 1.0,
                    To = 1.04, // Micro escala modesta de 1.04x
                    Duration = TimeSpan.FromMilliseconds(60), // obligatorio 60ms
                    AutoReverse = true // Para que regrese automáticamente a 100%
                };
                // Starting an animation on a property that is already animating replaces the
                // running one, so rapid typing restarts the pulse instead of stacking scales.
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            }
        }

        /// <summary>
        /// Moves focus to the search box twice: once right away, and once queued on the application
        /// dispatcher at Input priority. The second attempt takes back focus that other work in the
        /// current event may grab. Both attempts give up while any of the listed overlays is
        /// visible, so focus stays with the open modal.
        /// </summary>
        private void FocusSearch()
        {
            // Usamos Dispatcher para mayor confiabilidad en MainWindow
            void DoFocus()
            {
                // No forzar foco si hay algún modal de pago u otros overlays abiertos.
                // Esto evita robar el foco al almacenar la Ventana principal al cerrar
                // popups o al activarse temporalmente la aplicación desde el Backoffice.
                if (CashMovementOverlay.IsVisible || 
                    CreditOverlay.IsVisible || 
                    PaymentOverlay.IsVisible ||
                    QuickAddOverlay.IsVisible ||
                    QuickRestockOverlay.IsVisible ||
                    VentasEnEsperaOverlay.IsVisible ||
                    ScaleOverlay.IsVisible)
                {
                    return;
                }

                // Focus() and Keyboard.Focus together set logical and keyboard focus. The caret
                // goes to the end so the next scan or keystroke appends to any text already in the
                // box.
                var txt = FindName("SearchBox") as TextBox;
                if (txt != null)
                {
                    txt.Focus();
                    Keyboard.Focus(txt);
                    txt.CaretIndex = txt.Text.Length;
                }
            }

            DoFocus();
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(DoFocus));
        }

        /// <summary>
        /// Handlers are detached before Clear because clearing the collection does not unsubscribe
        /// its items. An item still referenced elsewhere would otherwise keep triggering
        /// RefreshSummary on this screen.
        /// </summary>
        private void LimpiarEventosCarrito()
        {
            foreach (var item in Cart)
                item.PropertyChanged -= CartItem_PropertyChanged;

            Cart.Clear();
            ActualizarVisibilidadEmptyState();
        }

        /// <summary>
        /// A left click anywhere on the grid returns focus to the search box unless a modal overlay
        /// is open. FocusSearch repeats the same overlay check.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (CashMovementOverlay.IsVisible || 
                CreditOverlay.IsVisible || 
                PaymentOverlay.IsVisible ||
                QuickAddOverlay.IsVisible ||
                QuickRestockOverlay.IsVisible ||
                VentasEnEsperaOverlay.IsVisible ||
                ScaleOverlay.IsVisible)
            {
                return;
            }

            FocusSearch();
        }

        /// <summary>
        /// Writes the search message line and sets the flag that records a message is showing:
        /// green on success, red otherwise. The SearchMessage element is required here because its
        /// lookup result is used directly.
        /// </summary>
        private void ShowPurchaseFeedback(bool success, string message)
        {
            var messageText = FindName("SearchMessage") as System.Windows.Controls.TextBlock;
            messageText.Text = message;
            messageText.Foreground = success ? Brushes.ForestGreen : Brushes.Firebrick;
            _purchaseFeedbackVisible = true;
        }

        /// <summary>
        /// Empties the message and resets its color to red, so text written later without setting a
        /// color appears red.
        /// </summary>
        private void ClearPurchaseFeedback()
        {
            var messageText = FindName("SearchMessage") as System.Windows.Controls.TextBlock;
            messageText.Text = string.Empty;
            messageText.Foreground = Brushes.Firebrick;
            _purchaseFeedbackVisible = false;
        }

        /// <summary>
        /// Adds a product to the cart or raises the quantity of its existing line, matched by
        /// product id, so each product has at most one line. The stock warnings are shown before
        /// the add and do not prevent it.
        /// </summary>
        private void AddProduct(Producto product, decimal cantidad = 1)
        {
            var existing = Cart.FirstOrDefault(item => item.ProductoId == product.Id);
            // newCantidad is the quantity the line will have after this add and is used only for
            // the stock checks. For a product not yet in the cart it equals cantidad.
            var newCantidad = (existing?.Cantidad ?? 0m) + cantidad;
            var messageText = FindName("SearchMessage") as System.Windows.Controls.TextBlock;

            // Stock is checked only for products that neither ask for a quantity at checkout nor
            // count as one piece.
            if (!product.PedirCantidadAlCobrar && !product.ContarComoUnaPieza)
            {
                // Zero or negative stock is tested first, so such a product gets the no-stock
                // message and not the over-stock one. Example with stock 3: a line at 2 plus 1
                // gives 3 and "Ultima pieza", while a line at 3 plus 1 gives 4 and the over-stock
                // warning.
                if (product.Stock <= 0)
                {
                    messageText.Text = $"⚠️ '{product.Nombre}' no tiene existencias.";
                    messageText.Foreground = Brushes.DarkOrange;
                    _purchaseFeedbackVisible = true;
                    ToastNotification.Show($"'{product.Nombre}' no tiene existencias", ToastType.Warning);
                }
                else if (newCantidad > product.Stock)
                {
                    messageText.Text = "⚠️ Supera las existencias en inventario.";
                    messageText.Foreground = Brushes.Crimson;
                    _purchaseFeedbackVisible = true;
                    ToastNotification.Show($"Se superan las existencias de '{product.Nombre}'", ToastType.Warning);
                }
                else if (newCantidad == product.Stock)
                {
                    messageText.Text = "⚠️ Ultima pieza.";
                    messageText.Foreground = Brushes.DarkGoldenrod;
                    _purchaseFeedbackVisible = true;
                    ToastNotification.Show($"Ultima pieza de '{product.Nombre}'", ToastType.Info);
                }
                else
                {
                    // While the quantity stays below stock, any earlier warning is cleared.
                    messageText.Text = string.Empty;
                    _purchaseFeedbackVisible = false;
                }
            }

            if (existing is not null)
            {
                // Quantities keep three decimals, which allows for weighed products. Math.Round
                // rounds halves to even, so 1 kg plus 0.3335 kg gives 1.334.
                existing.Cantidad = Math.Round(existing.Cantidad + cantidad, 3);
                if (CartGrid is not null)
                {
                    // The changed line is selected and scrolled into view so the cashier sees
                    // which line grew. RefreshSummary runs explicitly before the early return.
                    CartGrid.SelectedItem = existing;
                    CartGrid.ScrollIntoView(existing);
                }
                RefreshSummary();
                return;
            }

            // A new line takes its fields from the product, and a blank category is stored as
            // "N/A".
            var item = new ItemCarrito
            {
                ProductoId = product.Id,
                Codigo = product.Codigo,
                Nombre = product.Nombre,
                Costo = product.Costo,
                Ganancia = product.Ganancia,
                Precio = product.Precio,
                Categoria = string.IsNullOrWhiteSpace(product.Categoria) ? "N/A" : product.Categoria,
                Cantidad = Math.Round(cantidad, 3),
                SeVendePorPeso = product.SeVendePorPeso,
                ContarComoUnaPieza = product.ContarComoUnaPieza
            };
            // Subscribing before the add makes edits to the line's quantity or price recalculate
            // the totals. LimpiarEventosCarrito and the held-sale methods detach this handler
            // again.
            item.PropertyChanged += CartItem_PropertyChanged;
            Cart.Add(item);
            ActualizarVisibilidadEmptyState();

            if (CartGrid is not null)
            {
                CartGrid.SelectedItem = item;
                CartGrid.ScrollIntoView(item);
            }

            RefreshSummary();
        }

        /// <summary>
        /// Updates the cached stock of the catalog product whose code matches, so later stock
        /// checks in AddProduct use the new value. A product matches on its code ignoring case and
        /// surrounding spaces, on its code with leading zeros removed, or on its id as text. The
        /// first product that meets any of these is updated.
        /// </summary>
        internal void ActualizarStockEnCatalogo(string codigo, decimal nuevoStock)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return;

            var limpio = codigo.Trim();
            // Example: "  00123 " gives limpio "00123" and sinCeros "123", which also matches a
            // product coded "0123". A code made only of zeros gives an empty sinCeros, and the
            // guard skips the zero-stripped comparison so it doesn't match a product coded "0".
            var sinCeros = limpio.TrimStart('0');

            var producto = _catalog.FirstOrDefault(p =>
                string.Equals(p.Codigo?.Trim(), limpio, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(sinCeros) && string.Equals(p.Codigo?.Trim().TrimStart('0'), sinCeros, StringComparison.OrdinalIgnoreCase)) ||
                p.Id.ToString() == limpio);

            // With no match the catalog is left unchanged and nothing is reported.
            if (producto != null)
            {
                producto.Stock = nuevoStock;
            }
        }

        /// <summary>
        /// Returns the same net total that RefreshSummary shows, computed separately from the
        /// current cart. A null or empty cart returns zero without evaluating promotions.
        /// </summary>
        private decimal ObtenerTotalNetoVenta()
        {
            if (Cart == null || Cart.Count == 0) return 0m;
            decimal subtotalBruto = Cart.Sum(item => item.Subtotal);
            var resultadoPromo = PromocionEngine.EvaluarIndexado(Cart, _promosPorProducto, _combosCargados);
            return CalcularTotalNeto(subtotalBruto, resultadoPromo);
        }

        /// <summary>
        /// Subtracts the promotion discount, floors the result at zero and rounds to whole pesos
        /// with halves away from zero. Examples: 250.40 minus 30 gives 220; 100.50 with no discount
        /// gives 101; a discount larger than the subtotal gives 0.
        /// </summary>
        private static decimal CalcularTotalNeto(decimal subtotalBruto, ResultadoPromocion resultadoPromo)
        {
            return Math.Round(Math.Max(0m, subtotalBruto - resultadoPromo.DescuentoTotal), 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Both handlers recompute the whole summary, whether lines were added or removed or a
        /// line's properties changed.
        /// </summary>
        private void Cart_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RefreshSummary();
        private void CartItem_PropertyChanged(object? sender, PropertyChangedEventArgs e) => RefreshSummary();

        /// <summary>
        /// Recomputes counts and totals from scratch on every call, then updates the labels and the
        /// customer display. The three summary TextBlocks must exist, since their lookups are cast
        /// directly.
        /// </summary>
        private void RefreshSummary()
        {
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo("es-MX");
            // Counts lines, not quantities: one line of 3 units and one of 0.5 kg show 2.
            int totalUnits = Cart.Count; // Cuenta el número de partidas distintas/escaneadas
            decimal subtotalBruto = Cart.Sum(item => item.Subtotal);
            // The evaluator receives the whole cart along with the per-product promotions and the
            // loaded combos, and its discount total and applied-promotion count feed both the
            // labels and the display.
            var resultadoPromo = PromocionEngine.EvaluarIndexado(Cart, _promosPorProducto, _combosCargados);
            decimal total = CalcularTotalNeto(subtotalBruto, resultadoPromo);

            ((System.Windows.Controls.TextBlock)FindName("ProductCountText")).Text = totalUnits.ToString(cultureInfo);
            ((System.Windows.Controls.TextBlock)FindName("TotalText")).Text = total.ToString("C2", cultureInfo);
            ((System.Windows.Controls.TextBlock)FindName("SaleNumberText")).Text = $"#{_saleNumber}";

            if (FindName("PromotionsCountText") is System.Windows.Controls.TextBlock promoTxt)
            {
                promoTxt.Text = resultadoPromo.PromocionesAplicadasCount.ToString(cultureInfo);
            }

            // IMPORTANTE: Sincronizar el cálculo también con el display de pantalla secundaria
            var config = AppConfig.Load();
            // The configuration is loaded on every refresh to get the business name. The customer
            // display receives the gross subtotal, the discount and the net total as separate
            // values.
            string negocioNombre = config.NombreNegocio;
            PantallaClienteService.ActualizarCarrito(Cart, subtotalBruto, resultadoPromo.DescuentoTotal, total, negocioNombre);
        }
        /// <summary>
        /// Replaces the in-memory held-sale list with what the store returns and updates the badge.
        /// If Load throws, the earlier list and badge stay as they were and the error goes only to
        /// debug output.
        /// </summary>
        private void CargarVentasEnEsperaDesdeDb()
        {
            try
            {
                var db = Datos.VentaEnEsperaDB.Load();
                _ventasEnEspera.Clear();
                foreach (var item in db)
                {
                    _ventasEnEspera.Add(item);
                }
                ActualizarBadgeVentasEnEspera();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[CARGAR_VENTAS_ESPERA_ERROR] " + ex.Message);
            }
        }

        private void ActualizarBadgeVentasEnEspera()
        {
            // The badge shows the count, for example "En espera (2)". The empty-list hint is
            // visible only when the count is zero.
            int conteo = _ventasEnEspera.Count;
            if (TxtVentasEsperaBadge != null)
            {
                TxtVentasEsperaBadge.Text = $"En espera ({conteo})";
            }
            if (TxtVentasEsperaVacio != null)
            {
                TxtVentasEsperaVacio.Visibility = conteo == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds a label for a held sale from its highest-subtotal line, the number of other lines
        /// and the current time. Example: three lines whose largest is "Name" give "Name y 2
        /// articulos mas (14:05)". An empty or null collection gives "Venta (14:05)".
        /// </summary>
        private string GenerarIdentificadorInteligente(IReadOnlyCollection<ItemCarrito> items)
        {
            string horaStr = DateTime.Now.ToString("HH:mm");
            if (items == null || items.Count == 0)
            {
                return $"Venta ({horaStr})";
            }

            // OrderByDescending is stable, so when subtotals tie, the line that appears first in
            // the cart is chosen.
            var itemPrincipal = items.OrderByDescending(i => i.Subtotal).FirstOrDefault();
            string nombrePrincipal = itemPrincipal != null ? itemPrincipal.Nombre : "Producto";

            // Truncar si el nombre es muy largo
            if (nombrePrincipal.Length > 24)
            {
                // A name longer than 24 characters keeps its first 24, with trailing spaces
                // trimmed, plus "...", so a 30-character name becomes at most 27 characters.
                nombrePrincipal = nombrePrincipal.Substring(0, 24).Trim() + "...";
            }

            // Other lines are counted, not units: one line of 5 units gives just the name and the
            // time.
            int adicionales = items.Count - 1;
            if (adicionales > 0)
            {
                if (adicionales == 1)
                {
                    return $"{nombrePrincipal} y 1 articulo mas ({horaStr})";
                }
                else
                {
                    return $"{nombrePrincipal} y {adicionales} articulos mas ({horaStr})";
                }
            }
            else
            {
                return $"{nombrePrincipal} ({horaStr})";
            }
        }

        /// <summary>
        /// Saves the current cart as a held sale and empties the cart, for premium licenses only.
        /// With mostrarToast false, as in recovery, both the empty-cart warning and the success
        /// message are suppressed.
        /// </summary>
        private void PausarVentaActual(bool mostrarToast = true)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Ventas en Espera");
                return;
            }

            if (Cart == null || Cart.Count == 0)
            {
                if (mostrarToast)
                {
                    ToastNotification.Show("No hay productos en el carrito para pausar.", ToastType.Warning);
                }
                return;
            }

            try
            {
                // Total and label are computed before the cart is touched, from the same lines
                // that are saved.
                decimal totalNeto = ObtenerTotalNetoVenta();
                string identificador = GenerarIdentificadorInteligente(Cart);

                var venta = new Modelos.VentaEnEspera
                {
                    FechaHora = DateTime.Now,
                    Identificador = identificador,
                    TotalNeto = totalNeto,
                    TotalItems = Cart.Count,
                    Items = Cart.Select(i => new ItemCarrito
                    {
                        ProductoId = i.ProductoId,
                        Codigo = i.Codigo,
                        Nombre = i.Nombre,
                        Costo = i.Costo,
                        Ganancia = i.Ganancia,
                        Precio = i.Precio,
                        Categoria = i.Categoria,
                        Cantidad = i.Cantidad,
                        SeVendePorPeso = i.SeVendePorPeso,
                        ContarComoUnaPieza = i.ContarComoUnaPieza
                    }).ToList()
                };

                // Saving comes before clearing, so if Save throws, the catch shows an error and
                // the cart is left intact.
                Datos.VentaEnEsperaDB.Save(venta);

                foreach (var item in Cart)
                    item.PropertyChanged -= CartItem_PropertyChanged;

                Cart.Clear();
                ActualizarVisibilidadEmptyState();
                RefreshSummary();
                // The held list is reloaded from the store instead of appended to, so it shows
                // what Save persisted.
                CargarVentasEnEsperaDesdeDb();

                if (mostrarToast)
                {
                    ToastNotification.Show($"Venta en pausa: {identificador}", ToastType.Success);
                }

                FocusSearch();
            }
            catch (Exception ex)
            {
                ToastNotification.Show($"Error al pausar la venta: {ex.Message}", ToastType.Error);
            }
        }

        /// <summary>
        /// Opens the held-sales overlay after refreshing the list from the store. When there is at
        /// least one sale, the first one is selected and the list focused, so Enter or Delete act
        /// on it right away.
        /// </summary>
        private void AbrirModalVentasEnEspera()
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Ventas en Espera");
                return;
            }

            CargarVentasEnEsperaDesdeDb();

            if (VentasEnEsperaOverlay != null)
            {
                VentasEnEsperaOverlay.Visibility = Visibility.Visible;
                
                // Seleccionar y enfocar el primer elemento si hay alguno
                if (VentasEnEsperaListBox != null && _ventasEnEspera.Count > 0)
                {
                    VentasEnEsperaListBox.SelectedIndex = 0;
                    VentasEnEsperaListBox.Focus();
                }
            }
        }

        private void CloseVentasEnEspera()
        {
            if (VentasEnEsperaOverlay != null)
            {
                VentasEnEsperaOverlay.Visibility = Visibility.Collapsed;
            }
            FocusSearch();
        }

        /// <summary>
        /// The sender decides the action. Any sender other than BtnVentasEnEsperaBadge pauses a
        /// non-empty cart in one step. The badge, or any sender when the cart is empty, opens the
        /// list.
        /// </summary>
        private void BtnVentasEnEspera_Click(object sender, RoutedEventArgs e)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Ventas en Espera");
                return;
            }

            // ATAJO INTELIGENTE: Si se hace click en el botón básico "PENDIENTES" y hay carrito activo con artículos,
            // lo pausamos directamente con un clic para ahorrar un paso, en caso contrario abrimos el modal.
            if (sender != BtnVentasEnEsperaBadge && Cart.Count > 0)
            {
                PausarVentaActual(true);
            }
            else
            {
                AbrirModalVentasEnEspera();
            }
        }

        private void CloseVentasEnEspera_Click(object sender, RoutedEventArgs e)
        {
            CloseVentasEnEspera();
        }

        private void VentasEnEsperaOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Cerrar al hacer click en el área oscurecida (fuera de la tarjeta del modal)
            if (e.OriginalSource == VentasEnEsperaOverlay)
            {
                CloseVentasEnEspera();
            }
        }

        /// <summary>
        /// Enter recovers, Delete discards and Escape closes. Marking each key handled stops it
        /// from routing further.
        /// </summary>
        private void VentasEnEsperaListBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                RecuperarVentaSeleccionada();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                DescartarVentaSeleccionada();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CloseVentasEnEspera();
                e.Handled = true;
            }
        }

        private void VentasEnEsperaListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            RecuperarVentaSeleccionada();
        }

        private void RecuperarVentaEnEspera_Click(object sender, RoutedEventArgs e)
        {
            RecuperarVentaSeleccionada();
        }

        private void DescartarVentaEnEspera_Click(object sender, RoutedEventArgs e)
        {
            DescartarVentaSeleccionada();
        }

        /// <summary>
        /// Loads the selected held sale into the cart and removes it from the store. If the current
        /// cart has items, it is paused first with the user's consent; otherwise the recovery is
        /// cancelled and the cart left alone.
        /// </summary>
        private void RecuperarVentaSeleccionada()
        {
            var seleccionada = VentasEnEsperaListBox?.SelectedItem as Modelos.VentaEnEspera;
            if (seleccionada == null)
            {
                ToastNotification.Show("Selecciona una venta de la lista para recuperarla.", ToastType.Warning);
                return;
            }

            // Si el carrito actual tiene artículos, debemos confirmar o pausar automáticamente
            if (Cart != null && Cart.Count > 0)
            {
                var win = Window.GetWindow(this);
                var result = win != null
                    ? CustomMessageBox.Show(win,
                        "Hay articulos en la venta actual.\n\n" +
                        "Deseas pausar la venta actual y recuperar la venta seleccionada?",
                        "Venta en curso",
                        MessageBoxButton.YesNo)
                    : CustomMessageBox.Show(
                        "Hay articulos en la venta actual.\n\n" +
                        "Deseas pausar la venta actual y recuperar la venta seleccionada?",
                        "Venta en curso",
                        MessageBoxButton.YesNo);

                if (result == MessageBoxResult.Yes)
                {
                    PausarVentaActual(mostrarToast: false);
                    // Items left in the cart after pausing mean the pause did not happen (no
                    // premium license or a failed save), so recovery stops instead of overwriting
                    // the current sale.
                    if (Cart.Count > 0) return;
                }
                else
                {
                    // No hacer nada, dejar la venta actual intacta
                    return;
                }
            }

            try
            {
                // Limpiar eventos del carrito actual
                foreach (var item in Cart)
                    item.PropertyChanged -= CartItem_PropertyChanged;

                Cart.Clear();

                // Cargar artículos de la venta seleccionada
                if (seleccionada.Items != null)
                {
                    // The stored line objects themselves are placed in the cart and subscribed,
                    // not copies of them.
                    foreach (var item in seleccionada.Items)
                    {
                        item.PropertyChanged += CartItem_PropertyChanged;
                        Cart.Add(item);
                    }
                }

                // Seleccionar y desplazar al último artículo recuperado
                var ultimo = Cart.LastOrDefault();
                if (CartGrid != null && ultimo != null)
                {
                    CartGrid.SelectedItem = ultimo;
                    CartGrid.ScrollIntoView(ultimo);
                }

                // Eliminar de la BD de ventas en espera
                Datos.VentaEnEsperaDB.Delete(seleccionada.Id);
                // Pausing reloads _ventasEnEspera from the store, which can replace the instance
                // that was selected. The sale is therefore looked up by Id, with the selected
                // object as a fallback.
                _ventasEnEspera.Remove(_ventasEnEspera.FirstOrDefault(v => v.Id == seleccionada.Id) ?? seleccionada);
                ActualizarBadgeVentasEnEspera();
                ActualizarVisibilidadEmptyState();
                RefreshSummary();

                CloseVentasEnEspera();
                ToastNotification.Show($"Venta recuperada: {seleccionada.Identificador}", ToastType.Success);
                FocusSearch();
            }
            catch (Exception ex)
            {
                ToastNotification.Show($"Error al recuperar la venta: {ex.Message}", ToastType.Error);
            }
        }

        private void DescartarVentaSeleccionada()
        {
            var seleccionada = VentasEnEsperaListBox?.SelectedItem as Modelos.VentaEnEspera;
            if (seleccionada == null)
            {
                ToastNotification.Show("Selecciona una venta de la lista para descartarla.", ToastType.Warning);
                return;
            }

            // The confirmation is owned by the hosting window when there is one, and shown without
            // an owner otherwise.
            var win = Window.GetWindow(this);
            var result = win != null
                ? CustomMessageBox.Show(win,
                    "Deseas eliminar permanentemente esta venta en espera?\n\n" +
                    $"{seleccionada.Identificador} - {seleccionada.TotalNetoFormateado}",
                    "Descartar venta en espera",
                    MessageBoxButton.YesNo)
                : CustomMessageBox.Show(
                    "Deseas eliminar permanentemente esta venta en espera?\n\n" +
                    $"{seleccionada.Identificador} - {seleccionada.TotalNetoFormateado}",
                    "Descartar venta en espera",
                    MessageBoxButton.YesNo);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                Datos.VentaEnEsperaDB.Delete(seleccionada.Id);
                // The selected instance is removed directly, since no reload happens between
                // selection and removal here.
                _ventasEnEspera.Remove(seleccionada);
                ActualizarBadgeVentasEnEspera();
                
                ToastNotification.Show("Venta en espera eliminada.", ToastType.Info);
            }
            catch (Exception ex)
            {
                ToastNotification.Show($"Error al descartar la venta: {ex.Message}", ToastType.Error);
            }
        }


        /// <summary>
        /// Rebuilds the quick-product list from the config, filling each entry's product name from
        /// the current catalog by id. Entries whose product is missing are still listed with their
        /// stored name. Catalog ids must be unique, since ToDictionary throws on a duplicate key.
        /// </summary>
        private void CargarProductosRapidosDesdeConfig()
        {
            _productosRapidos.Clear();
            var config = AppConfig.Load();
            if (config.ProductosRapidos != null)
            {
                var catalogDict = _catalog.ToDictionary(p => p.Id);
                foreach (var rapido in config.ProductosRapidos)
                {
                    if (catalogDict.TryGetValue(rapido.ProductoId, out var producto))
                    {
                        rapido.NombreProducto = producto.Nombre;
                    }
                    _productosRapidos.Add(rapido);
                }
            }
            if (QuickProdsListBox != null) 
                QuickProdsListBox.ItemsSource = _productosRapidos;
            ActualizarBadgeProductosRapidos();
        }

        private void ActualizarBadgeProductosRapidos()
        {
            // The badge shows the count, for example "⚡ Rapidos (3)", and the empty hint appears
            // only at zero.
            if (TxtProductosRapidosBadge != null)
            {
                TxtProductosRapidosBadge.Text = $"⚡ Rapidos ({_productosRapidos.Count})";
            }
            if (TxtQuickProdsEmpty != null)
            {
                TxtQuickProdsEmpty.Visibility = _productosRapidos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void GuardarProductosRapidosEnConfig()
        {
            // The whole configuration is loaded before saving, so other settings are written back
            // as read and only the quick-product list is replaced.
            var config = AppConfig.Load();
            config.ProductosRapidos = _productosRapidos.ToList();
            config.Save();
            ActualizarBadgeProductosRapidos();
            System.Diagnostics.Debug.WriteLine($"[PRODUCTOS_RAPIDOS_SAVE] Persistido correctamente en AppConfig.json. Total registros: {_productosRapidos.Count}");
        }

        private void BtnProductosRapidos_Click(object sender, RoutedEventArgs e)
        {
            AbrirModalProductosRapidos();
        }

        /// <summary>
        /// Does nothing if the overlay is missing. Otherwise it reloads quick products and resets
        /// the search text, the filtered choices, the captured key, the quantity (to 1) and the
        /// validation message, so each opening starts from a blank form. It then shows the overlay
        /// and focuses the search box.
        /// </summary>
        private void AbrirModalProductosRapidos()
        {
            if (ProductosRapidosOverlay == null) return;

            CargarProductosRapidosDesdeConfig();
            
            if (QuickProdSearchBox != null)
            {
                QuickProdSearchBox.Clear();
            }
            
            RefrescarComboProductosRapidos(string.Empty);

            // Clearing the captured key means no shortcut carries over from an earlier opening
            // until a new key is pressed.
            _teclaCapturadaTemporal = string.Empty;
            if (QuickKeyCaptureBox != null)
            {
                QuickKeyCaptureBox.Text = "Presiona tecla...";
            }

            if (QuickProdQtyBox != null)
            {
                QuickProdQtyBox.Text = "1";
            }

            if (QuickProdValidationText != null)
            {
                QuickProdValidationText.Text = string.Empty;
                QuickProdValidationText.Visibility = Visibility.Collapsed;
            }

            ProductosRapidosOverlay.Visibility = Visibility.Visible;
            QuickProdSearchBox?.Focus();
        }

        /// <summary>
        /// Hides the overlay and returns focus to the search box, which FocusSearch does unless
        /// another listed overlay is still visible.
        /// </summary>
        private void CloseProductosRapidos()
        {
            if (ProductosRapidosOverlay != null)
            {
                ProductosRapidosOverlay.Visibility = Visibility.Collapsed;
            }
            FocusSearch();
        }

        private void CloseProductosRapidos_Click(object sender, RoutedEventArgs e)
        {
            CloseProductosRapidos();
        }
    }
}
