/*
 * Runs the checkout side of the point-of-sale view. It records credit sales ("Fiado") against a
 * named debtor, opens a cash shift or logs cash movements, switches the payment-method panels and
 * finalizes paid sales. Both sale paths build a Venta whose line prices are scaled by the ratio of
 * net total to cart subtotal, save it through VentaDB, lower stock in the in-memory _catalog,
 * clear the cart, fetch the next sale number and return focus to search. StartPayment resets the
 * radio buttons and boxes that FinalizePaymentAsync later reads. Cash movements other than "Fondo"
 * need an active shift from TurnoCajaManager, and "Fondo" is what opens one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta.Vistas;

public partial class Cobro : UserControl, ILimpiarSeleccion, IManejadorEscape, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Saves the current cart as a credit sale. It either adds the sale to the debtor's open
    /// account or creates a new debtor record, then saves the sale and debtor in one VentaDB call.
    /// Any failure after validation is caught and shown as a toast, and the cart is left as it was.
    /// </summary>
    private void ConfirmCreditProcess()
    {
        string debtorName = DebtorNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(debtorName))
        {
            CreditValidationMessage.Text = "Introduce el nombre del cliente.";
            ToastNotification.Show("Introduce el nombre del cliente", ToastType.Warning);
            DebtorNameBox.Focus();
            return;
        }
        // The factor spreads any discount or promotion in the net total across the lines. For
        // example, a subtotal of 200 with a net total of 180 gives 0.9, so a 50.00 item is stored
        // at 45.00. An empty or zero subtotal keeps the factor at 1.
        decimal total = ObtenerTotalNetoVenta();
        decimal subtotal = Cart.Sum(item => item.Subtotal);
        decimal factor = ((subtotal > 0m) ? (total / subtotal) : 1m);
        try
        {
            List<Deudor> debtors = PrestamoDB.Load();
            string cartSummary = string.Join(", ", Cart.Select(i => $"{i.Nombre} x{i.Cantidad:0.###}"));
            // The name match ignores case, and only accounts still owing money count. When several
            // match, the highest Id wins, so new credit goes to the newest open account.
            Deudor debtor = (from d in debtors
                            where string.Equals(d.Nombre, debtorName, StringComparison.OrdinalIgnoreCase) && d.SaldoRestante > 0m
                            orderby d.Id descending
                            select d).FirstOrDefault();
            Deudor targetDebtor;
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo("es-MX");
            if (debtor != null)
            {
                if (debtor.ExcederiaLimite(total))
                {
                    string message = $"'{debtorName}' excede su limite de credito ({debtor.LimiteCredito.ToString("C2", cultureInfo)}). Saldo actual: {debtor.SaldoRestante.ToString("C2", cultureInfo)}, disponible: {debtor.CreditoDisponible.ToString("C2", cultureInfo)}.";
                    CreditValidationMessage.Text = message;
                    ToastNotification.Show(message, ToastType.Warning);
                    DebtorNameBox.Focus();
                    return;
                }
                // This runs before MontoOriginal grows, so whatever it consolidates is based on
                // the balance before this sale.
                debtor.ConsolidarInteresYReiniciarPeriodo();
                debtor.MontoOriginal += total;
                // Each credit sale appends a "dd/MM: item xqty, ..." entry, so Concepto keeps a
                // running history of what was taken on credit.
                debtor.Concepto += $" | {DateTime.Now:dd/MM}: {cartSummary}";
                targetDebtor = debtor;
            }
            else
            {
                // With no open balance, this looks for the newest record under the same name that
                // has a credit limit. Its phone and limit are carried over to the new account.
                Deudor previousDebtor = (from d in debtors
                                where string.Equals(d.Nombre, debtorName, StringComparison.OrdinalIgnoreCase) && d.TieneLimiteCredito
                                orderby d.Id descending
                                select d).FirstOrDefault();
                // A new account starts from zero, so the whole total is compared straight to the
                // inherited limit.
                if (previousDebtor != null && total > previousDebtor.LimiteCredito)
                {
                    string limitMessage = $"'{debtorName}' excede su limite de credito ({previousDebtor.LimiteCredito.ToString("C2", cultureInfo)}). Disponible: {previousDebtor.LimiteCredito.ToString("C2", cultureInfo)}.";
                    CreditValidationMessage.Text = limitMessage;
                    ToastNotification.Show(limitMessage, ToastType.Warning);
                    DebtorNameBox.Focus();
                    return;
                }
                // The free-tier cap counts every loaded record, paid-off ones included. Once there
                // are 5 records, no new debtor can be created without premium, although existing
                // open accounts can still be charged.
                if (!LicenciaService.EsPremium() && debtors.Count >= 5)
                {
                    CreditValidationMessage.Text = "Limite de 5 prestamos alcanzado.";
                    LicenciaService.MostrarMensajePremium("Limite de 5 prestamos");
                    return;
                }
                // Id 0 marks a record that does not exist yet. With no previous record, the phone
                // is empty and the limit is 0.
                targetDebtor = new Deudor
                {
                    Id = 0,
                    Nombre = debtorName,
                    Telefono = previousDebtor?.Telefono ?? string.Empty,
                    LimiteCredito = (previousDebtor?.LimiteCredito ?? 0m),
                    Concepto = $"{DateTime.Now:dd/MM}: {cartSummary}",
                    MontoOriginal = total
                };
            }
            // A credit sale records no payment. The method is "N/A", received and change are zero,
            // and Estado "Fiado" sets it apart from paid sales.
            Venta sale = new Venta
            {
                Id = 0,
                FechaHora = DateTime.Now,
                Total = total,
                MetodoPago = "N/A",
                PagoCon = 0m,
                Cambio = 0m,
                Estado = "Fiado",
                Productos = Cart.Select(item =>
                    {
                        // Each unit price is scaled by the factor and rounded to cents. Ganancia
                        // is then taken from that scaled price, not the list price.
                        decimal precio = Math.Round(item.Precio * factor, 2);
                        return new DetalleVenta
                        {
                            Id = item.ProductoId,
                            ProductoId = item.ProductoId,
                            VentaId = 0,
                            Nombre = item.Nombre,
                            Cantidad = Math.Round(item.Cantidad, 3),
                            Costo = item.Costo,
                            Ganancia = precio - item.Costo,
                            Precio = precio,
                            Categoria = item.Categoria,
                            SeVendePorPeso = item.SeVendePorPeso,
                            ContarComoUnaPieza = item.ContarComoUnaPieza
                        };
                    }).ToList()
            };
            // The sale and the debtor are saved together in one call. The empty product array
            // means no separate product list is passed for stock.
            VentaDB.RegistrarFiadoConStock(sale, Array.Empty<Producto>(), new[] { targetDebtor });
            // This repeats the stock deduction on the local catalog so searches show current stock
            // without a reload. It is clamped at zero, so selling 3 with 2 in stock leaves 0.
            foreach (ItemCarrito cartItem in Cart)
            {
                Producto product = _catalog.FirstOrDefault(p => p.Id == cartItem.ProductoId);
                if (product != null)
                {
                    product.Stock = Math.Max(0m, product.Stock - cartItem.Cantidad);
                }
            }
            AppConfig config = AppConfig.Load(false);
            // The digital ticket copy gets 0 received and 0 change because nothing was paid.
            TicketService.GuardarCopiaDigital(sale, sale.Productos, 0m, 0m, config);
            PantallaClienteService.MostrarGraciasPorSuCompra(sale.Total, 0m, 0m);
            LimpiarEventosCarrito();
            // Read again only after the sale and the debtor are saved.
            _saleNumber = VentaDB.ObtenerSiguienteId();
            RefreshSummary();
            // Both overlays are hidden because the credit form is reached from the payment screen.
            CreditOverlay.Visibility = Visibility.Collapsed;
            PaymentOverlay.Visibility = Visibility.Collapsed;
            SearchBox.Clear();
            ShowPurchaseFeedback(success: true, $"Fiado registrado a '{debtorName}' por {total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}.");
            ToastNotification.Show($"Fiado a {debtorName} registrado ({total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))})", ToastType.Success);
            FocusSearch();
        }
        catch (Exception ex)
        {
            // After a failure the catalog is reloaded so local stock matches the database again.
            // If that reload fails too, it is ignored so the original error is still reported.
            try
            {
                _catalog = ProductoDB.Load();
            }
            catch
            {
            }
            ToastNotification.Show("Error critico al guardar prestamo: " + ex.Message, ToastType.Error);
        }
    }

    /// <summary>
    /// Resets the cash-movement form, with "Salida" selected by default. Focus is queued at Input
    /// priority so it runs after the overlay becomes visible and can take keyboard focus.
    /// </summary>
    private void OpenCashMovement()
    {
        SuggestionsPopup.IsOpen = false;
        MovementAmountBox.Clear();
        MovementConceptBox.Clear();
        MovementValidationMessage.Text = string.Empty;
        RbSalida.IsChecked = true;
        CashMovementOverlay.Visibility = Visibility.Visible;
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
        {
            MovementAmountBox.Focus();
            Keyboard.Focus(MovementAmountBox);
        }));
    }

    private void CloseCashMovement()
    {
        CashMovementOverlay.Visibility = Visibility.Collapsed;
        FocusSearch();
    }

    private void CancelCashMovement_Click(object sender, RoutedEventArgs e)
    {
        CloseCashMovement();
    }

    /// <summary>
    /// Enter in the amount field moves to the concept field instead of submitting, so both values
    /// are entered from the keyboard.
    /// </summary>
    private void MovementAmountBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            MovementConceptBox.Focus();
            MovementConceptBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter in the concept field submits the same way the Save button does.
    /// </summary>
    private void MovementConceptBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            SaveCashMovement_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Validates and records a cash movement. "Fondo" opens a shift with a starting float, while
    /// "Entrada" and "Salida" add to the active shift. On success the overlay closes and the fields
    /// are cleared. On failure the message stays inside the overlay.
    /// </summary>
    private void SaveCashMovement_Click(object sender, RoutedEventArgs e)
    {
        MovementValidationMessage.Text = string.Empty;
        string tipo = "Salida";
        // The checks run in order and later ones overwrite earlier ones, so "Salida" applies only
        // when neither other option is checked.
        if (RbEntrada.IsChecked == true) tipo = "Entrada";
        if (RbFondo.IsChecked == true) tipo = "Fondo";

        // The amount is parsed in the current culture. "Fondo" accepts 0, so a shift can open with
        // an empty drawer, while "Entrada" and "Salida" need more than 0. Text that does not parse
        // is rejected like a bad amount.
        if (!decimal.TryParse(MovementAmountBox.Text, out var montoEfectivo) || (tipo == "Fondo" ? (montoEfectivo < 0) : (montoEfectivo <= 0)))
        {
            MovementValidationMessage.Text = tipo == "Fondo" ? "Ingresa un monto valido mayor o igual a 0." : "Ingresa un monto valido mayor a 0.";
            ToastNotification.Show(MovementValidationMessage.Text, ToastType.Warning);
            MovementAmountBox.Focus();
            return;
        }
        
        string concepto = MovementConceptBox.Text.Trim();
        if (string.IsNullOrEmpty(concepto))
        {
            MovementValidationMessage.Text = "Debes ingresar un concepto o motivo.";
            ToastNotification.Show(MovementValidationMessage.Text, ToastType.Warning);
            MovementConceptBox.Focus();
            return;
        }

        try
        {
            // Only one shift can be open at a time, so "Fondo" is refused while one is active.
            if (tipo == "Fondo")
            {
                if (TurnoCajaManager.ObtenerTurnoActivo() != null)
                {
                    MovementValidationMessage.Text = "Ya existe un turno abierto. Cierra la caja primero.";
                    ToastNotification.Show(MovementValidationMessage.Text, ToastType.Warning);
                    return;
                }
                TurnoCajaManager.AbrirTurno(montoEfectivo, concepto);
            }
            else
            {
                // "Entrada" and "Salida" have no shift to belong to until a "Fondo" has opened
                // one.
                if (TurnoCajaManager.ObtenerTurnoActivo() == null)
                {
                    MovementValidationMessage.Text = "Debes abrir caja (ingresar un Fondo) primero.";
                    ToastNotification.Show(MovementValidationMessage.Text, ToastType.Warning);
                    return;
                }
                TurnoCajaManager.RegistrarMovimientoEfectivo(tipo, montoEfectivo, concepto);
            }
            // C2 here uses the current culture, not the es-MX culture used for sale amounts.
            ToastNotification.Show($"Se registro {tipo} por {montoEfectivo:C2}", ToastType.Success);
            CashMovementOverlay.Visibility = Visibility.Collapsed;
            MovementAmountBox.Clear();
            MovementConceptBox.Clear();
            FocusSearch();
        }
        catch (Exception ex)
        {
            MovementValidationMessage.Text = "Error: " + ex.Message;
            ToastNotification.Show(MovementValidationMessage.Text, ToastType.Error);
        }
    }

    /// <summary>
    /// Shows the panel for the chosen payment method and pre-fills amounts. The null check is
    /// needed because radio buttons can raise Checked while the XAML is still loading, before every
    /// named control is set.
    /// </summary>
    private void PaymentMethod_Changed(object sender, RoutedEventArgs e)
    {
        if (RbMixto == null || RbEfectivo == null) return;

        decimal total = Math.Round(ObtenerTotalNetoVenta(), 2);

        if (RbMixto.IsChecked == true)
        {
            SinglePaymentLabel.Visibility = Visibility.Collapsed;
            SinglePaymentContainer.Visibility = Visibility.Collapsed;
            MixedPaymentContainer.Visibility = Visibility.Visible;

            // Every mixed box starts at "0", so a box left blank still parses to zero in
            // FinalizePaymentAsync.
            MixedCashBox.Text = "0";
            MixedCardBox.Text = "0";
            MixedTransferBox.Text = "0";
            
            MixedCashBox.Focus();
            MixedCashBox.SelectAll();
        }
        else
        {
            SinglePaymentLabel.Visibility = Visibility.Visible;
            MixedPaymentContainer.Visibility = Visibility.Collapsed;

            if (RbEfectivo.IsChecked == true)
            {
                SinglePaymentContainer.Visibility = Visibility.Visible;
                SinglePaymentLabel.Text = "Dinero Recibido";
                CashReceivedBox.IsReadOnly = false;
                CashReceivedBox.Clear();
                CashReceivedBox.Focus();
            }
            else if (RbTarjeta.IsChecked == true)
            {
                SinglePaymentContainer.Visibility = Visibility.Visible;
                SinglePaymentLabel.Text = "Monto en Terminal";
                // Card and transfer pay the exact total. It is written with invariant formatting
                // (e.g. "180.00") so the invariant parse in FinalizePaymentAsync reads it back,
                // and the change comes to zero.
                CashReceivedBox.Text = total.ToString("0.00", CultureInfo.InvariantCulture);
                CashReceivedBox.IsReadOnly = true; // Tarjeta no se edita para dar cambio fuera
                CalcularCambioVisual();
            }
            else if (RbTransferencia.IsChecked == true)
            {
                SinglePaymentContainer.Visibility = Visibility.Visible;
                SinglePaymentLabel.Text = "Monto por Transferencia";
                CashReceivedBox.Text = total.ToString("0.00", CultureInfo.InvariantCulture);
                CashReceivedBox.IsReadOnly = true;
                CalcularCambioVisual();
            }
        }
    }

    private void StartPayment_Click(object sender, RoutedEventArgs e)
    {
        StartPayment();
    }

    /// <summary>
    /// Opens the payment overlay for a non-empty cart. Promotions and held sales are reloaded from
    /// the database before RefreshSummary, so the summary is computed after that reload.
    /// </summary>
    private void StartPayment()
    {
        if (Cart.Count == 0)
        {
            ShowPurchaseFeedback(success: false, "No hay productos para cobrar.");
            ToastNotification.Show("El carrito esta vacio", ToastType.Warning);
            FocusSearch();
            return;
        }
        CargarPromocionesDesdeDb();
        CargarVentasEnEsperaDesdeDb();
        RefreshSummary();
        SuggestionsPopup.IsOpen = false;
        PaymentOverlay.Visibility = Visibility.Visible;
        PaymentMessage.Text = string.Empty;
        ChangeText.Text = 0m.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        FinalizeButton.IsEnabled = false;
        
        // The handler is also called directly because setting IsChecked to true when it is already
        // true raises no Checked event, and the panels would stay in their old state.
        RbEfectivo.IsChecked = true;
        PaymentMethod_Changed(this, new RoutedEventArgs());
        
        // Focus is queued so it runs after the overlay is shown. The checks skip it if the overlay
        // was closed or the method changed in the meantime.
        Dispatcher.BeginInvoke(new Action(delegate
        {
            if (PaymentOverlay.Visibility == Visibility.Visible && RbEfectivo.IsChecked == true)
            {
                CashReceivedBox.Focus();
            }
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Exceptions escaping an async void handler would reach the dispatcher, so everything from
    /// FinalizePaymentAsync is caught, logged and shown as a toast here.
    /// </summary>
    private async void FinalizeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await FinalizePaymentAsync();
        }
        catch (Exception ex)
        {
            PosLogger.Error("Cobro.FinalizeButton_Click", ex);
            ToastNotification.Show("Error inesperado al finalizar cobro: " + ex.Message, ToastType.Error);
        }
    }

    /// <summary>
    /// Validates the payment, saves the sale off the UI thread, resets the view, then runs drawer,
    /// digital copy and printing on a background task. _procesandoPago makes a second click return
    /// at once while an earlier call is still awaiting.
    /// </summary>
    private async Task FinalizePaymentAsync()
    {
        if (_procesandoPago)
        {
            return;
        }
        CultureInfo cultureInfo = CultureInfo.GetCultureInfo("es-MX");
        decimal total = Math.Round(ObtenerTotalNetoVenta(), 2);
        decimal subtotal = Cart.Sum(item => item.Subtotal);
        decimal factor = ((subtotal > 0m) ? (total / subtotal) : 1m);
        decimal amountReceived = 0m;
        decimal pEfectivo = 0m;
        decimal pTarjeta = 0m;
        decimal pTransferencia = 0m;
        string paymentMethod = "Efectivo";

        if (RbMixto.IsChecked == true)
        {
            paymentMethod = "Mixto";
            // Commas become dots before an invariant parse, so "12,50" reads as 12.50. A box that
            // fails to parse leaves its amount at 0, because TryParse sets the out value to zero.
            decimal.TryParse((MixedCashBox.Text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out pEfectivo);
            decimal.TryParse((MixedCardBox.Text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out pTarjeta);
            decimal.TryParse((MixedTransferBox.Text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out pTransferencia);
            
            if (pEfectivo < 0 || pTarjeta < 0 || pTransferencia < 0)
            {
                PaymentMessage.Text = "Los montos de pago no pueden ser negativos.";
                ToastNotification.Show("No se permiten montos negativos en pago mixto", ToastType.Warning);
                return;
            }

            amountReceived = pEfectivo + pTarjeta + pTransferencia;
        }
        else
        {
            paymentMethod = RbTarjeta.IsChecked == true ? "Tarjeta" : (RbTransferencia.IsChecked == true ? "Transferencia" : "Efectivo");
            // If the invariant parse fails, the raw text is tried again under es-MX. If that fails
            // too, the amount stays 0 and the coverage check below rejects it.
            if (!decimal.TryParse((CashReceivedBox.Text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amountReceived))
            {
                decimal.TryParse(CashReceivedBox.Text, NumberStyles.Number, cultureInfo, out amountReceived);
            }

            if (paymentMethod == "Efectivo") pEfectivo = amountReceived;
            else if (paymentMethod == "Tarjeta") pTarjeta = amountReceived;
            else if (paymentMethod == "Transferencia") pTransferencia = amountReceived;
        }

        // The amount must reach the rounded total. For example, 179.99 received against 180.00 is
        // rejected, and 180.00 passes.
        if (amountReceived < total || Cart.Count == 0)
        {
            PaymentMessage.Text = "El dinero recibido no cubre el total.";
            ToastNotification.Show("El dinero recibido no cubre el total", ToastType.Warning);
            return;
        }

        // Change can only come from cash. With a total of 100 paid as 80 card plus 50 cash, change
        // is 30 and is allowed. A card-only 150 would give 50 change against 0 cash and is
        // refused.
        decimal change = Math.Max(0m, amountReceived - total);
        if (change > pEfectivo)
        {
            PaymentMessage.Text = "No puedes dar cambio de pagos con tarjeta o transferencia.";
            ToastNotification.Show("El cambio supera el efectivo recibido", ToastType.Warning);
            return;
        }

        try
        {
            // The flag is set inside the try so the finally always clears it, even when the save
            // throws.
            _procesandoPago = true;

            Venta sale = new Venta
            {
                Id = 0,
                FechaHora = DateTime.Now,
                Total = total,
                PagoCon = amountReceived,
                Cambio = change,
                Estado = "Abierta",
                MetodoPago = paymentMethod,
                PagoEfectivo = pEfectivo,
                PagoTarjeta = pTarjeta,
                PagoTransferencia = pTransferencia,
                Productos = Cart.Select(item =>
                {
                    decimal precio = Math.Round(item.Precio * factor, 2);
                    return new DetalleVenta
                    {
                        Id = item.ProductoId,
                        ProductoId = item.ProductoId,
                        VentaId = 0,
                        Nombre = item.Nombre,
                        Cantidad = Math.Round(item.Cantidad, 3),
                        Costo = item.Costo,
                        Ganancia = precio - item.Costo,
                        Precio = precio,
                        Categoria = item.Categoria,
                        SeVendePorPeso = item.SeVendePorPeso,
                        ContarComoUnaPieza = item.ContarComoUnaPieza
                    };
                }).ToList()
            };

            // The database write runs on a worker thread so the UI stays responsive. The id shown
            // in the success toast is read from sale after the save.
            await Task.Run(delegate
            {
                VentaDB.RegistrarVentaConStock(sale, Array.Empty<Producto>());
            });
            int id = sale.Id;
            foreach (ItemCarrito cartItem in Cart)
            {
                Producto product = _catalog.FirstOrDefault(p => p.Id == cartItem.ProductoId);
                if (product != null)
                {
                    product.Stock = Math.Max(0m, product.Stock - cartItem.Cantidad);
                }
            }
            PantallaClienteService.MostrarGraciasPorSuCompra(sale.Total, amountReceived, change);
            LimpiarEventosCarrito();
            _saleNumber = VentaDB.ObtenerSiguienteId();
            RefreshSummary();
            PaymentOverlay.Visibility = Visibility.Collapsed;
            SearchBox.Clear();
            ShowPurchaseFeedback(success: true, "Venta liquidada (" + paymentMethod + ").");
            ToastNotification.Show($"Venta #{id} finalizada exitosamente ({paymentMethod})", ToastType.Success);
            FocusSearch();
            // The config is read only after the UI has been reset. When printing is not automatic
            // and PreguntarAntesDeImprimir is on, the cashier is asked.
            AppConfig cobroConfig = AppConfig.Load(false);
            
            bool imprimir = cobroConfig.ImprimirTicketAutomatico;
            if (!imprimir && cobroConfig.PreguntarAntesDeImprimir)
            {
                MessageBoxResult r = CustomMessageBox.Show(Window.GetWindow(this) ?? Application.Current.MainWindow, "¿Deseas imprimir el ticket de esta venta?", "Ticket de Venta", MessageBoxButton.YesNo, MessageBoxImage.Question);
                imprimir = (r == MessageBoxResult.Yes);
            }

            await Task.Run(delegate
            {
                // The drawer opens only when cash changed hands: a cash sale, or a mixed sale with
                // a cash part. A failed open is reported only when the selected printer passes
                // EsImpresoraFisicaValida.
                if (paymentMethod == "Efectivo" || (paymentMethod == "Mixto" && pEfectivo > 0))
                {
                    try
                    {
                        if (!CajonService.AbrirCajon(out string cajonMensaje, cobroConfig.ImpresoraSeleccionada) && RawPrinterHelper.EsImpresoraFisicaValida(cobroConfig.ImpresoraSeleccionada))
                        {
                            ToastNotification.Show(string.IsNullOrWhiteSpace(cajonMensaje) ? "No se pudo abrir el cajon de dinero." : ("Cajon: " + cajonMensaje), ToastType.Warning);
                        }
                    }
                    catch (Exception ex)
                    {
                        PosLogger.Error("Cobro.FinalizePaymentAsync.AbrirCajon", ex);
                        ToastNotification.Show("No se pudo enviar el pulso al cajon de dinero.", ToastType.Warning);
                    }
                }

                try
                {
                    // A failed digital copy is only logged as a warning, so it never blocks drawer
                    // or printing feedback.
                    TicketService.GuardarCopiaDigital(sale, sale.Productos, amountReceived, change, cobroConfig);
                }
                catch (Exception ex)
                {
                    PosLogger.Warn("Cobro.FinalizePaymentAsync.GuardarCopiaDigital", ex);
                }

                if (imprimir)
                {
                    try
                    {
                        // A failed print is reported only when the configured printer is valid. A
                        // successful print that still returns a message shows that message as a
                        // warning.
                        bool printSuccess = TicketService.ImprimirFisico(sale, sale.Productos, amountReceived, change, cobroConfig, out var printError);
                        if (!printSuccess && TicketService.EsImpresoraConfiguradaValida(cobroConfig.ImpresoraSeleccionada))
                        {
                            ToastNotification.Show(string.IsNullOrWhiteSpace(printError) ? "No se pudo imprimir el ticket en la impresora configurada." : ("No se pudo imprimir el ticket: " + printError), ToastType.Warning);
                        }
                        else if (printSuccess && !string.IsNullOrWhiteSpace(printError))
                        {
                            ToastNotification.Show("⚠\uFE0F " + printError, ToastType.Warning);
                        }
                    }
                    catch (Exception ex)
                    {
                        PosLogger.Error("Cobro.FinalizePaymentAsync.ImprimirFisico", ex);
                        ToastNotification.Show("Error al enviar ticket a la impresora: " + ex.Message, ToastType.Warning);
                    }
                }
            });
            return;
        }
        catch (OverflowException ex)
        {
            PosLogger.Error("Cobro.FinalizePaymentAsync.Overflow", ex);
            PaymentMessage.Text = "No se puede asignar un folio nuevo a la venta.";
            ToastNotification.Show("No se puede asignar folio a la venta", ToastType.Error);
            return;
        }
        catch (Exception ex)
        {
            // As with credit sales, the catalog is reloaded so local stock matches the database
            // after a failed save. If the reload fails, it is ignored.
            PosLogger.Error("Cobro.FinalizePaymentAsync", ex);
            try
            {
                _catalog = ProductoDB.Load();
            }
            catch
            {
            }
            PaymentMessage.Text = "Error critico en BD: " + ex.Message;
            ToastNotification.Show("Error critico al guardar venta en base de datos: " + ex.Message, ToastType.Error);
            return;
        }
        finally
        {
            _procesandoPago = false;
        }
    }

    /// <summary>
    /// Lets only digits and one decimal separator into the amount box. Typing "5" into "12" is
    /// allowed. "." into "12" is allowed, but "," into "12.5" is blocked because a separator
    /// already exists. A pasted "a1" is blocked because it is neither all digits nor a single
    /// separator.
    /// </summary>
    private void CashReceivedBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!(sender is TextBox textBox))
        {
            return;
        }
        bool flag = textBox.Text.Contains('.') || textBox.Text.Contains(',');
        e.Handled = !e.Text.All(char.IsDigit) && (e.Text.Length != 1 || (e.Text[0] != '.' && e.Text[0] != ',')) || (flag && e.Text.Length == 1 && (e.Text[0] == '.' || e.Text[0] == ','));
    }

    /// <summary>
    /// Recomputes the displayed change on every edit of the single amount box.
    /// </summary>
    private void CashReceivedBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        CalcularCambioVisual();
    }

    /// <summary>
    /// Every mixed-payment box shares this handler, so the change updates after any of the three
    /// amounts is edited.
    /// </summary>
    private void MixedPaymentBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        CalcularCambioVisual();
    }
}
