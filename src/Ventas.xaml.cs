/*
 * Shows the sales history for a chosen period in a WPF control, with a text search, summary
 * figures, ticket reprint, PDF export, cancellation of a sale with stock returned, and the blind
 * cash close of the open shift. The period buttons or date pickers set _filtroInicio and
 * _filtroFin. RecargarDatosDesdeBD then reloads the product catalog, the cash movements and the
 * sales. It adds in-memory "Abono" rows for payment movements that have no matching sale, fills in
 * profit data and refills Sales. SalesView filters and sorts Sales for the grid, and
 * RefreshMetrics totals it for the header. The selected row drives details, reprint and
 * cancellation, while _loadFailed blocks writes after a failed load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32; // Para SaveFileDialog
using QuestPDF.Fluent; // Para motor de PDF
using QuestPDF.Helpers;
using System.Diagnostics; // Para Process.Start() (Abrir PDF)

namespace Punto_de_Venta
{
    public partial class Ventas : UserControl, ILimpiarSeleccion, Punto_de_Venta.Vistas.IManejadorEscape
    {
        /// <summary>
        /// Updates the clock label once a second. It is stopped on Unloaded and restarted on
        /// Loaded, so it doesn't tick while the control is out of the visual tree.
        /// </summary>
        private readonly DispatcherTimer _clockTimer;
        /// <summary>
        /// Row currently selected in the grid, or null. Only SalesGrid_SelectionChanged sets it;
        /// the details, reprint and return handlers read it.
        /// </summary>
        private Modelos.Venta? _selectedSale;
        /// <summary>
        /// Set when RecargarDatosDesdeBD throws and cleared at the start of the next reload.
        /// CanWrite and the return button's enabled state read it, so cancel and cash close stay
        /// blocked until a load succeeds.
        /// </summary>
        private bool _loadFailed;
        
        /// <summary>
        /// Inclusive bounds of the period. The start is midnight of the first day and the end is
        /// the last tick of the last day; for "Dia" that is 00:00:00 to 23:59:59.9999999 of today.
        /// The database query, MatchesFilter, RefreshMetrics and the export file name all use them.
        /// </summary>
        private DateTime _filtroInicio;
        private DateTime _filtroFin;

        /// <summary>
        /// Grid source. It is cleared and refilled on every reload, and SalesView is its default
        /// collection view.
        /// </summary>
        public ObservableCollection<Modelos.Venta> Sales { get; } = new();
        /// <summary>
        /// Sorted, filtered view of Sales. The export reads its rows from here, so the PDF holds
        /// exactly what the grid shows, search text included.
        /// </summary>
        public ICollectionView SalesView { get; }
        /// <summary>
        /// Catalog used by HydrateSaleProfit to look up cost, gain and weight flags. It becomes an
        /// empty list when loading fails, so hydration then finds no products instead of throwing.
        /// </summary>
        private List<Modelos.Producto> _catalog = new();
        /// <summary>
        /// Cash movements for the period and the active shift. They are the source of the in-memory
        /// Abono rows and of the expense and balance figures.
        /// </summary>
        private List<Modelos.MovimientoCaja> _movimientos = new();

        /// <summary>
        /// One of "Dia", "Semana", "Mes" or "Custom", taken from a button Tag. It controls the pill
        /// styles, whether date picker changes apply, and whether the balance is computed from the
        /// open shift.
        /// </summary>
        private string _periodoSeleccionado = "Dia";

        public Ventas()
        {
            InitializeComponent();
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("es-MX");
            // Sorting by date and then by Id, both descending, puts sales with the same timestamp
            // in newest-id-first order.
            SalesView = CollectionViewSource.GetDefaultView(Sales);
            SalesView.SortDescriptions.Clear();
            SalesView.SortDescriptions.Add(new SortDescription(nameof(Modelos.Venta.FechaHora), ListSortDirection.Descending));
            SalesView.SortDescriptions.Add(new SortDescription(nameof(Modelos.Venta.Id), ListSortDirection.Descending));
            // MatchesFilter reads SearchBox and the period bounds, so each change to them is
            // followed by SalesView.Refresh.
            SalesView.Filter = MatchesFilter;
            
            // The XAML binds to Sales and SalesView through this DataContext.
            DataContext = this;

            // Only sets the range to today. Data is first loaded when the control becomes visible,
            // in UserControl_IsVisibleChanged.
            ActualizarRangoPeriodo("Dia");
            // Starts disabled. SalesGrid_SelectionChanged enables it only for an "Abierta" or
            // "Fiado" sale.
            ReturnButton.IsEnabled = false;
            ActualizarEstiloBotonesPeriodo();
            ActualizarIndicadoresPremiumUI();

            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The clock uses the en-US culture for its AM/PM marker, while the rest of the view
            // formats with es-MX.
            _clockTimer.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("h:mm tt", CultureInfo.GetCultureInfo("en-US"));
            _clockTimer.Start();

            Unloaded += (_, _) => _clockTimer.Stop();
            Loaded += (_, _) => { if (!_clockTimer.IsEnabled) _clockTimer.Start(); };
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Premium labels refresh at once. The reload is queued at ContextIdle so it runs after
            // pending layout and input. The IsVisible check inside skips the work if the control
            // was hidden again before the queued action ran.
            if ((bool)e.NewValue)
            {
                ActualizarIndicadoresPremiumUI();
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    if (!IsVisible) return;
                    // Reload runs before the pending-shift warning and before focus is set.
                    // FocusSearch queues another ContextIdle action, so the search box gets focus
                    // after the Focus calls below.
                    RecargarDatosDesdeBD();
                    VerificarTurnoPendienteDeDiasAnteriores();
                    FocusSearch();
                    Focus();
                    Keyboard.Focus(this);
                }));
            }
        }

        /// <summary>
        /// Only warns with a toast about an unclosed shift from an earlier day. Any exception is
        /// logged as a warning and does not stop the view from loading.
        /// </summary>
        private void VerificarTurnoPendienteDeDiasAnteriores()
        {
            try
            {
                var pendiente = TurnoCajaManager.ObtenerTurnoPendienteDeDiasAnteriores();
                if (pendiente != null)
                {
                    // InvariantCulture keeps the "/" separators in dd/MM/yyyy whatever the current
                    // culture is.
                    string fechaPendiente = pendiente.FechaHora.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    ToastNotification.Show($"Atencion: Tienes un turno pendiente por cerrar del dia {fechaPendiente}.", ToastType.Warning);
                }
            }
            catch (Exception ex)
            {
                Servicios.PosLogger.Warn("Ventas.VerificarTurnoPendiente", ex.Message);
            }
        }

        /// <summary>
        /// Public so it can be called from outside as well as on visibility. Each button is
        /// relabeled with a lock prefix when EsPremium is false, and the null checks skip any named
        /// button that does not exist.
        /// </summary>
        public void ActualizarIndicadoresPremiumUI()
        {
            bool esPremium = Punto_de_Venta.Servicios.LicenciaService.EsPremium();

            if (BtnExportarExcel != null)
            {
                BtnExportarExcel.Content = esPremium ? "📥 Exportar Excel (F8)" : "🔒 Exportar Excel (F8)";
            }

            if (BtnPeriodoSemana != null)
            {
                BtnPeriodoSemana.Content = esPremium ? "Semana" : "🔒 Semana";
            }
            if (BtnPeriodoMes != null)
            {
                BtnPeriodoMes.Content = esPremium ? "Mes" : "🔒 Mes";
            }
            if (BtnPeriodoCustom != null)
            {
                BtnPeriodoCustom.Content = esPremium ? "Personalizado" : "🔒 Rango";
            }
        }

        /// <summary>
        /// The catalog and active-shift lookups log their failures and carry on. A failure in the
        /// sales load or in any later step sets _loadFailed and shows an error box, and the grid
        /// stays empty because Sales was already cleared.
        /// </summary>
        private void RecargarDatosDesdeBD()
        {
            try
            {
                // Clearing first means a failed load leaves an empty grid rather than stale rows
                // from the last period.
                Sales.Clear();
                _loadFailed = false;

                try { _catalog = Punto_de_Venta.Datos.ProductoDB.Load(); }
                catch (Exception ex) { Servicios.PosLogger.Warn("Ventas.RecargarCatalogo", ex.Message); _catalog = new List<Modelos.Producto>(); }

                Modelos.CorteCaja? turnoActivo = null;
                try { turnoActivo = TurnoCajaManager.ObtenerTurnoActivo(); }
                catch (Exception ex) { Servicios.PosLogger.Warn("Ventas.ObtenerTurnoActivo", ex.Message); }

                // Null when there is no open shift or the lookup failed. It is passed on so the
                // movement query can also take that shift's movements.
                int? turnoActivoId = turnoActivo?.Id;
                CargarMovimientosCaja(turnoActivoId);
                
                // Loads at most 5000 sales in the range. incluirAbiertas includes sales of the
                // still-open shift, whose state is "Abierta".
                var loadedSales = Punto_de_Venta.Datos.VentaDB.LoadPorRangoFechas(_filtroInicio, _filtroFin, 5000, incluirAbiertas: true);

                // In-memory Abono rows get ids starting one above the highest loaded sale id, so
                // they don't collide with loaded ids. If the highest id is 120, the rows get 121,
                // 122 and so on; with no sales they start at 1.
                int tempId = (loadedSales.Count > 0 ? loadedSales.Max(s => s.Id) : 0) + 1;
                // Only movements whose concept starts with "Abono de " (ignoring case) become
                // rows.
                foreach (var mov in _movimientos.Where(m => m.Concepto != null && m.Concepto.StartsWith("Abono de ", StringComparison.OrdinalIgnoreCase)))
                {
                    // A movement counts as already listed when a loaded sale in state "Abono" has
                    // the same total and a timestamp less than 2 minutes away in either direction.
                    // A 150.00 movement at 10:00:30 matches an Abono sale of 150.00 at 10:01:45,
                    // which is 1.25 minutes apart.
                    bool alreadyInSales = loadedSales.Any(s => string.Equals(s.Estado, "Abono", StringComparison.OrdinalIgnoreCase) && s.Total == mov.Monto && Math.Abs((s.FechaHora - mov.FechaHora).TotalMinutes) < 2);
                    if (!alreadyInSales)
                    {
                        // The payment method comes from the concept's ending, and any concept that
                        // ends in neither "en tarjeta" nor "en transferencia" counts as cash. A
                        // concept ending "en tarjeta" gives MetodoPago "Tarjeta" and puts the
                        // whole amount in PagoTarjeta.
                        bool isTarjeta = mov.Concepto.EndsWith("en tarjeta", StringComparison.OrdinalIgnoreCase);
                        bool isTransferencia = mov.Concepto.EndsWith("en transferencia", StringComparison.OrdinalIgnoreCase);
                        bool isEfectivo = !isTarjeta && !isTransferencia;
                        int assignedId = tempId++;

                        // The row is built in memory with the whole amount paid and zero change.
                        // It has one line carrying the movement's concept, with cost and gain at
                        // zero, so it adds nothing to profit, and nothing here writes it back to
                        // the database.
                        var abonoVentaMock = new Modelos.Venta
                        {
                            Id = assignedId,
                            FechaHora = mov.FechaHora,
                            Total = mov.Monto,
                            PagoCon = mov.Monto,
                            Cambio = 0m,
                            Estado = "Abono",
                            MetodoPago = isEfectivo ? "Efectivo" : isTarjeta ? "Tarjeta" : "Transferencia",
                            PagoEfectivo = isEfectivo ? mov.Monto : 0m,
                            PagoTarjeta = isTarjeta ? mov.Monto : 0m,
                            PagoTransferencia = isTransferencia ? mov.Monto : 0m,
                            Productos = new List<Modelos.DetalleVenta>
                            {
                                new Modelos.DetalleVenta
                                {
                                    // Zero ids match no catalog product. HydrateSaleProfit returns
                                    // early for Abono rows anyway.
                                    Id = 0,
                                    ProductoId = 0,
                                    VentaId = assignedId,
                                    Nombre = mov.Concepto,
                                    Cantidad = 1m,
                                    Costo = 0m,
                                    Ganancia = 0m,
                                    Precio = mov.Monto,
                                    Categoria = "Abono"
                                }
                            }
                        };
                        loadedSales.Add(abonoVentaMock);
                    }
                }

                // Rows are added already in the view's sort order, and profit is filled in before
                // each row enters the bound collection.
                var sortedSales = loadedSales.OrderByDescending(s => s.FechaHora).ThenByDescending(s => s.Id);
                foreach (var sale in sortedSales)
                {
                    HydrateSaleProfit(sale);
                    Sales.Add(sale);
                }

                // Refresh applies the filter and sort to the new rows, and then the header figures
                // are recomputed from Sales.
                SalesView.Refresh();
                RefreshMetrics();
            }
            catch (Exception ex)
            {
                // Blocks cancel and cash close through CanWrite and keeps the return button
                // disabled until a later reload succeeds.
                _loadFailed = true;
                Servicios.PosLogger.Error("Ventas.RecargarDatosDesdeBD", ex);
                Vistas.CustomMessageBox.Show(Application.Current.MainWindow, ex.Message, "No se pudo cargar el historial", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads movements in the period range, passing the active shift id when there is one. A
        /// null result or an exception leaves an empty list, so metrics and Abono rows see no
        /// movements instead of failing.
        /// </summary>
        private void CargarMovimientosCaja(int? corteActivoId = null)
        {
            try
            {
                // Obtenemos todos los movimientos de caja (filtrando por el corte de caja activo o por fechas afectadas)
                _movimientos = Modelos.MovimientoCajaDB.LoadPorRangoFechas(_filtroInicio, _filtroFin, corteActivoId) ?? new List<Modelos.MovimientoCaja>();
            }
            catch (Exception ex)
            {
                Servicios.PosLogger.Warn("Ventas.CargarMovimientosCaja", ex.Message);
                _movimientos = new List<Modelos.MovimientoCaja>();
            }
        }

        /// <summary>
        /// The period comes from the clicked button's Tag. Without premium only "Dia" is accepted;
        /// a refused click leaves the range, the styles and the loaded data unchanged.
        /// </summary>
        public void BtnPeriodo_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string periodo)
            {
                if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium() && periodo != "Dia")
                {
                    Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Filtro de Historial Avanzado");
                    return;
                }

                _periodoSeleccionado = periodo;
                ActualizarRangoPeriodo(periodo);
                ActualizarEstiloBotonesPeriodo();
                
                // The date pickers are shown only for the custom range.
                CustomDatePanel.Visibility = periodo == "Custom" ? Visibility.Visible : Visibility.Collapsed;
                
                // A new range needs a database reload, because the query itself is bounded by the
                // dates and not only the view filter.
                RecargarDatosDesdeBD();
            }
        }

        /// <summary>
        /// Ignored unless "Custom" is the current period. Dates picked earlier still take effect
        /// when Custom is clicked, because ActualizarRangoPeriodo reads the pickers then.
        /// </summary>
        public void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_periodoSeleccionado == "Custom")
            {
                _filtroInicio = (DatePickerDesde.SelectedDate ?? DateTime.Today).Date;
                // An empty picker counts as today. With only "Desde" set, the range runs from that
                // day to the end of today.
                _filtroFin = (DatePickerHasta.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
                
                // Reversed dates are swapped and normalised. If "Desde" is a later day than
                // "Hasta", the range becomes midnight of the earlier day through the last tick of
                // the later day.
                if (_filtroInicio > _filtroFin)
                {
                    var temp = _filtroInicio;
                    _filtroInicio = _filtroFin.Date;
                    _filtroFin = temp.Date.AddDays(1).AddTicks(-1);
                }
                RecargarDatosDesdeBD();
            }
        }

        /// <summary>
        /// Sets both bounds for the named period. An unknown name leaves them as they were.
        /// </summary>
        private void ActualizarRangoPeriodo(string periodo)
        {
            DateTime ahora = DateTime.Now;
            switch (periodo)
            {
                case "Dia":
                    _filtroInicio = DateTime.Today;
                    _filtroFin = DateTime.Today.AddDays(1).AddTicks(-1);
                    break;
                case "Semana":
                    // Days since Monday, because DayOfWeek numbers Sunday as 0 and Monday as 1.
                    // For Sunday this is (7 + (0 − 1)) % 7 = 6, for Wednesday (7 + 2) % 7 = 2 and
                    // for Monday 0, so the week always runs Monday to Sunday.
                    int diffToMonday = (7 + (ahora.DayOfWeek - DayOfWeek.Monday)) % 7;
                    _filtroInicio = ahora.Date.AddDays(-1 * diffToMonday);
                    // The end is the last tick of Sunday.
                    _filtroFin = _filtroInicio.AddDays(7).AddTicks(-1);
                    break;
                case "Mes":
                    // The month runs from the 1st to the last tick of its last day. AddMonths
                    // handles months of 28 to 31 days.
                    _filtroInicio = new DateTime(ahora.Year, ahora.Month, 1);
                    _filtroFin = _filtroInicio.AddMonths(1).AddTicks(-1);
                    break;
                case "Custom":
                    _filtroInicio = (DatePickerDesde.SelectedDate ?? DateTime.Today).Date;
                    _filtroFin = (DatePickerHasta.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
                    break;
            }
        }

        private void ActualizarEstiloBotonesPeriodo()
        {
            SetPillStyle(BtnPeriodoDia, _periodoSeleccionado == "Dia");
            SetPillStyle(BtnPeriodoSemana, _periodoSeleccionado == "Semana");
            SetPillStyle(BtnPeriodoMes, _periodoSeleccionado == "Mes");
            SetPillStyle(BtnPeriodoCustom, _periodoSeleccionado == "Custom");
        }

        /// <summary>
        /// The active pill takes its background and accent from theme resources through
        /// SetResourceReference, so it follows theme changes. An inactive pill gets a transparent
        /// background and the muted foreground. A null button is skipped.
        /// </summary>
        private static void SetPillStyle(Button btn, bool active)
        {
            if (btn == null) return;
            if (active)
            {
                btn.SetResourceReference(Button.BackgroundProperty, "ThemeSurfaceBackground");
                btn.SetResourceReference(Button.ForegroundProperty, "ThemeAccent");
            }
            else
            {
                btn.Background = System.Windows.Media.Brushes.Transparent;
                btn.SetResourceReference(Button.ForegroundProperty, "ThemeMutedForeground");
            }
        }

        /// <summary>
        /// Items that are not Venta are hidden, and rows outside the period are dropped before the
        /// search text is looked at. An empty search shows every row in range. Otherwise the search
        /// matches the id, two es-MX date formats or the product summary, ignoring case; "12"
        /// matches sale 312, any sale whose date text contains 12, or a summary containing 12.
        /// </summary>
        private bool MatchesFilter(object item)
        {
            if (item is not Modelos.Venta sale) return false;

            if (sale.FechaHora < _filtroInicio || sale.FechaHora > _filtroFin)
                return false;

            var search = SearchBox.Text.Trim();
            if (search.Length == 0) return true;

            return sale.Id.ToString(CultureInfo.InvariantCulture).Contains(search, StringComparison.OrdinalIgnoreCase)
                || sale.FechaHora.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("es-MX")).Contains(search, StringComparison.OrdinalIgnoreCase)
                || sale.FechaHora.ToString("d", CultureInfo.GetCultureInfo("es-MX")).Contains(search, StringComparison.OrdinalIgnoreCase)
                || sale.ProductosResumen.Contains(search, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The placeholder shows only while the box is empty. The filter runs again on every
        /// keystroke, but metrics are not recomputed, so the header figures always cover the whole
        /// period, not the search result.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            SalesView.Refresh();
        }

        /// <summary>
        /// Works from Sales, not SalesView, so search text never changes the figures. Sales, pieces
        /// and profit leave out "Cancelada" and "Abono" rows; the balance is computed in one of two
        /// ways shown below.
        /// </summary>
        private void RefreshMetrics()
        {
            var culture = CultureInfo.GetCultureInfo("es-MX");
            var filteredSales = Sales.Where(s => s.FechaHora >= _filtroInicio && s.FechaHora <= _filtroFin && !string.Equals(s.Estado, "Cancelada", StringComparison.OrdinalIgnoreCase) && !string.Equals(s.Estado, "Abono", StringComparison.OrdinalIgnoreCase)).ToList();

            // 1. Ingresos Totales del Periodo
            decimal totalIngresos = filteredSales.Sum(s => s.Total);
            
            // 2. Productos vendidos / piezas
            int totalPiezas = 0;
            // A line counts as a single piece when it is flagged ContarComoUnaPieza, is sold by
            // weight or has a fractional quantity; otherwise its whole quantity counts. 3 sodas
            // plus 0.75 kg of cheese give 3 + 1 = 4. Sales without lines add CantidadTotal rounded
            // up, so 2.5 adds 3.
            foreach (var v in filteredSales)
            {
                if (v.Productos != null && v.Productos.Count > 0)
                {
                    foreach (var p in v.Productos)
                    {
                        bool isPieza = p.ContarComoUnaPieza || p.SeVendePorPeso || p.Cantidad % 1 != 0;
                        if (isPieza) totalPiezas += 1;
                        else totalPiezas += (int)p.Cantidad;
                    }
                }
                else
                {
                    totalPiezas += (int)Math.Ceiling(v.CantidadTotal);
                }
            }

            // 3. Ganancia Total del Periodo
            decimal totalGanancia = filteredSales.Sum(s => s.GananciaTotal);

            // 4. Egresos/Gastos de Caja del Periodo
            decimal totalGastos = _movimientos.Where(m => m.FechaHora >= _filtroInicio && m.FechaHora <= _filtroFin && 
                (m.Tipo.Equals("Salida", StringComparison.OrdinalIgnoreCase) || m.Tipo.Equals("Gasto", StringComparison.OrdinalIgnoreCase))).Sum(m => m.Monto);

            decimal totalEntradasExtras = _movimientos.Where(m => m.FechaHora >= _filtroInicio && m.FechaHora <= _filtroFin && 
                m.Tipo.Equals("Entrada", StringComparison.OrdinalIgnoreCase)).Sum(m => m.Monto);

            decimal totalFondos = _movimientos.Where(m => m.FechaHora >= _filtroInicio && m.FechaHora <= _filtroFin && 
                m.Tipo.Equals("Fondo", StringComparison.OrdinalIgnoreCase)).Sum(m => m.Monto);

            // 5. Balance Neto en Efectivo
            decimal ventasEnEfectivo = filteredSales
                .Where(s => !string.Equals(s.Estado, "Fiado", StringComparison.OrdinalIgnoreCase))
                .Sum(s => string.Equals(s.MetodoPago, "Efectivo", StringComparison.OrdinalIgnoreCase) ? s.Total : 
                          string.Equals(s.MetodoPago, "Mixto", StringComparison.OrdinalIgnoreCase) ? Math.Max(0m, s.PagoEfectivo - s.Cambio) : 0m);

            decimal balanceNeto;
            // With a shift open and the "Dia" period, the balance is the shift's opening fund plus
            // cash from "Abierta" sales plus the shift's entries minus its exits, for example 500
            // + 1,200 + 100 − 300 = 1,500. In every other case it is funds plus extra entries plus
            // cash sales minus expenses over the period.
            var turnoActivoParaBalance = TurnoCajaManager.ObtenerTurnoActivo();
            if (turnoActivoParaBalance != null && _periodoSeleccionado == "Dia")
            {
                // State "Abierta" alone selects the shift's sales here. This leaves out Fiado,
                // cancelled and Abono rows without applying the period filter again.
                decimal efectivoVentasTurno = Sales
                    .Where(s => string.Equals(s.Estado, "Abierta", StringComparison.OrdinalIgnoreCase))
                    .Sum(s => string.Equals(s.MetodoPago, "Efectivo", StringComparison.OrdinalIgnoreCase) ? s.Total :
                              string.Equals(s.MetodoPago, "Mixto", StringComparison.OrdinalIgnoreCase) ? Math.Max(0m, s.PagoEfectivo - s.Cambio) : 0m);
                
                // The shift's movements are matched by CorteCajaId rather than by date.
                decimal totalEntradasTurno = _movimientos.Where(m => m.CorteCajaId == turnoActivoParaBalance.Id && m.Tipo.Equals("Entrada", StringComparison.OrdinalIgnoreCase)).Sum(m => m.Monto);
                decimal totalSalidasTurno = _movimientos.Where(m => m.CorteCajaId == turnoActivoParaBalance.Id && (m.Tipo.Equals("Salida", StringComparison.OrdinalIgnoreCase) || m.Tipo.Equals("Gasto", StringComparison.OrdinalIgnoreCase))).Sum(m => m.Monto);

                balanceNeto = turnoActivoParaBalance.FondoInicial + efectivoVentasTurno + totalEntradasTurno - totalSalidasTurno;
            }
            else
            {
                balanceNeto = (totalFondos + totalEntradasExtras + ventasEnEfectivo) - totalGastos;
            }

            // Actualizar Textos en Pantalla
            TotalSalesTodayText.Text = totalIngresos.ToString("C2", culture);
            TotalProfitText.Text = totalGanancia.ToString("C2", culture);
            TotalProductsSoldText.Text = $"{totalPiezas} pzas";
            MetricGastosText.Text = totalGastos.ToString("C2", culture);
            MetricBalanceText.Text = balanceNeto.ToString("C2", culture);
        }

        /// <summary>
        /// Abono rows are skipped. Lines are matched to the catalog by ProductoId first and then by
        /// name, ignoring case, and the weight flag is always copied. Cost and gain are copied only
        /// when both stored values are zero or less and the catalog gain is positive, so recorded
        /// figures are kept. A sale without lines gets lines built from its summary text; these
        /// lines stay in Productos.
        /// </summary>
        private void HydrateSaleProfit(Modelos.Venta sale)
        {
            if (string.Equals(sale.Estado, "Abono", StringComparison.OrdinalIgnoreCase)) return;
            if (sale.Productos.Count > 0)
            {
                foreach (var item in sale.Productos)
                {
                    var product = _catalog.FirstOrDefault(p => p.Id == item.ProductoId) ?? _catalog.FirstOrDefault(p => string.Equals(p.Nombre, item.Nombre, StringComparison.OrdinalIgnoreCase));
                    if (product != null)
                    {
                        item.SeVendePorPeso = product.SeVendePorPeso;
                        if (item.Ganancia <= 0 && item.Costo <= 0 && product.Ganancia > 0)
                        {
                            item.Costo = product.Costo;
                            item.Ganancia = product.Ganancia;
                        }
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(sale.ProductosResumen))
            {
                foreach (var summaryItem in ParseProductSummary(sale.ProductosResumen))
                {
                    var name = summaryItem.Name;
                    var quantity = summaryItem.Quantity;
                    var product = _catalog.FirstOrDefault(p => string.Equals(p.Nombre, name, StringComparison.OrdinalIgnoreCase));
                    var unitCost = product?.Costo ?? 0m;
                    var unitGain = product?.Ganancia ?? 0m;
                    // Unit price comes from the catalog. Failing that, it is the sale's average
                    // price: a total of 300 over 4 units gives 75. It is 0 when either value is
                    // not positive.
                    var unitPrice = product?.Precio ?? (sale.Total > 0 && sale.CantidadTotal > 0 ? sale.Total / sale.CantidadTotal : 0m);
                    sale.Productos.Add(new Modelos.DetalleVenta
                    {
                        Id = product?.Id ?? 0,
                        ProductoId = product?.Id ?? 0,
                        VentaId = sale.Id,
                        Nombre = name,
                        Cantidad = quantity,
                        Costo = unitCost,
                        Ganancia = unitGain,
                        Precio = unitPrice,
                        Categoria = product?.Categoria ?? "N/A"
                    });
                }
            }

            // Called after the lines may have been filled in or changed, so that values derived
            // from them are notified.
            sale.NotifyTotalesChanged();
        }

        /// <summary>
        /// Focuses the search box once the control is loaded.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) => FocusSearch();

        /// <summary>
        /// Reports Escape as not handled here; UserControl_PreviewKeyDown handles Escape itself.
        /// </summary>
        public bool ManejarEscape()
        {
            return false;
        }

        /// <summary>
        /// Escape returns to the menu through MainWindow and is marked handled even when the main
        /// window is of another type. F7 and F8 call the reprint and export handlers with null
        /// arguments, which works because neither handler reads sender or e.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (Application.Current.MainWindow is MainWindow mw)
                {
                    mw.RegresarAlMenu();
                }
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F7)
            {
                ReprintTicketButton_Click(null!, null!);
                e.Handled = true;
            }
            else if (e.Key == Key.F8)
            {
                ExportButton_Click(null!, null!);
                e.Handled = true;
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => FocusSearch();

        /// <summary>
        /// Queued at ContextIdle so it runs after pending layout and input. The control is focused
        /// before the search box, and the null check covers a call made before the named element
        /// exists.
        /// </summary>
        private void FocusSearch()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                if (SearchBox != null)
                {
                    Focus();
                    SearchBox.Focus();
                    Keyboard.Focus(SearchBox);
                }
            }));
        }

        /// <summary>
        /// Clearing the selection raises SelectionChanged when a row was selected, which clears
        /// _selectedSale and disables the return button.
        /// </summary>
        public void LimpiarSeleccion()
        {
            SalesGrid.SelectedItem = null;
            FocusSearch();
        }

        private void SalesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedSale = SalesGrid.SelectedItem as Modelos.Venta;
            // Enabled only after a successful load and for states exactly "Abierta" or "Fiado".
            // The == comparison is case-sensitive.
            ReturnButton.IsEnabled = !_loadFailed && (_selectedSale?.Estado == "Abierta" || _selectedSale?.Estado == "Fiado");
        }

        /// <summary>
        /// A double-click opens the details only when a sale is selected.
        /// </summary>
        private void SalesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_selectedSale != null)
                ViewDetailsButton_Click(sender, e);
        }

        /// <summary>
        /// With lines, each one shows name, quantity, unit price and line profit, Ganancia ×
        /// Cantidad, so 3 × 5.00 = 15.00. Without lines the names and quantities come from the
        /// summary text. A blank summary yields no items and the "no hay productos" text.
        /// </summary>
        private void ViewDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSale == null)
            {
                ToastNotification.Show("Selecciona una venta de la lista", ToastType.Warning);
                return;
            }

            string productsText;
            if (_selectedSale.Productos.Count > 0)
            {
                productsText = string.Join(Environment.NewLine, _selectedSale.Productos.Select(p => $"• {p.Nombre} — {p.Cantidad} pza(s) a {p.Precio.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))} (Ganancia: {(p.Ganancia * p.Cantidad).ToString("C2", CultureInfo.GetCultureInfo("es-MX"))})"));
            }
            else
            {
                var parsed = ParseProductSummary(_selectedSale.ProductosResumen);
                productsText = parsed.Count == 0 ? "No hay productos guardados en el resumen de esta venta." : string.Join(Environment.NewLine, parsed.Select(item => $"• {item.Name} — {item.Quantity} pieza(s)"));
            }

            decimal gananciaVenta = _selectedSale.GananciaTotal;
            string message = $"Venta #{_selectedSale.Id}\nFecha: {_selectedSale.FechaHora.ToString("dd/MM/yyyy hh:mm tt", CultureInfo.GetCultureInfo("es-MX"))}\nEstado: {_selectedSale.Estado}\n\n{productsText}\n\nTotal: {_selectedSale.Total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}\nGanancia total de esta venta: {gananciaVenta.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}";
            Vistas.CustomMessageBox.Show(Application.Current.MainWindow, message, "Datos de venta", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Sends a copy of the selected sale's ticket to the configured printer.
        /// </summary>
        private void ReprintTicketButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSale == null)
            {
                ToastNotification.Show("Selecciona una venta para reimprimir el comprobante", ToastType.Warning);
                return;
            }

            // Without premium, only the newest row in Sales (by date, then by Id) can be
            // reprinted. This includes in-memory Abono rows when one of them is the newest.
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium())
            {
                var lastSale = Sales.OrderByDescending(s => s.FechaHora).ThenByDescending(s => s.Id).FirstOrDefault();
                if (lastSale == null || _selectedSale.Id != lastSale.Id)
                {
                    Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Reimpresion de Tickets Historicos");
                    return;
                }
            }

            var config = AppConfig.Load(false);
            // A printer check happens before the ticket text is built, so a missing printer stops
            // here with a warning.
            if (!Servicios.TicketService.EsImpresoraConfiguradaValida(config.ImpresoraSeleccionada))
            {
                ToastNotification.Show("No hay una impresora configurada en Ajustes.", ToastType.Warning);
                return;
            }

            try
            {
                // The amount paid on the ticket is PagoCon when positive, else PagoEfectivo when
                // positive, else Total. A card sale with both at 0 prints its total as paid.
                string texto = Servicios.TicketService.GenerarTextoTicket(
                    _selectedSale,
                    _selectedSale.Productos,
                    _selectedSale.PagoCon > 0 ? _selectedSale.PagoCon : (_selectedSale.PagoEfectivo > 0 ? _selectedSale.PagoEfectivo : _selectedSale.Total),
                    _selectedSale.Cambio,
                    config);

                string errorSpooler;
                // On failure the spooler message is shown when there is one, and a generic
                // connection message otherwise.
                bool exito = Servicios.TicketService.ImprimirTextoFisico(config.ImpresoraSeleccionada, texto, out errorSpooler);

                if (exito)
                {
                    ToastNotification.Show($"🖨️ Copia del Ticket #{_selectedSale.Id} enviada a imprimir.", ToastType.Success);
                }
                else
                {
                    ToastNotification.Show(string.IsNullOrWhiteSpace(errorSpooler) ? "No se pudo conectar con la impresora." : $"Impresion fallida: {errorSpooler}", ToastType.Error);
                }
            }
            catch (Exception ex)
            {
                // On an exception the details dialog opens first, so the user still sees the
                // sale's data, and then the error toast appears.
                ViewDetailsButton_Click(null!, null!);
                ToastNotification.Show($"Impresion fallida: {ex.Message}", ToastType.Error);
            }
        }

        /// <summary>
        /// Premium only; an empty view gives a warning. Rows come from SalesView, so the current
        /// search applies to the PDF too.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium())
            {
                Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Exportacion de Historial");
                return;
            }

            if (SalesView.IsEmpty)
            {
                ToastNotification.Show("No hay ventas en este periodo para exportar.", ToastType.Warning);
                return;
            }

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Archivo PDF (*.pdf)|*.pdf",
                FileName = $"ReporteVentas_{_filtroInicio:ddMMyyyy}_al_{_filtroFin:ddMMyyyy}.pdf",
                Title = "Exportar Historial de Ventas"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    var culture = CultureInfo.GetCultureInfo("es-MX");
                    var ventasFiltradas = SalesView.Cast<Modelos.Venta>().ToList();

                    // Total sales leave out "Cancelada" and "Abono" rows, but profit leaves out
                    // only "Cancelada"; in-memory Abono rows carry zero gain. Both compare states
                    // with !=, which is case-sensitive.
                    decimal totalVentas = ventasFiltradas.Where(v => v.Estado != "Cancelada" && v.Estado != "Abono").Sum(v => v.Total);
                    decimal totalGanancia = ventasFiltradas.Where(v => v.Estado != "Cancelada").Sum(v => v.GananciaTotal);

                    // Configurar licencia Community de QuestPDF
                    QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
                    // Both are global QuestPDF settings set before building the document. System
                    // fonts let "Segoe UI" come from the installed fonts.
                    QuestPDF.Settings.UseSystemFonts = true;

                    // The document is built in memory, written to the chosen path by GeneratePdf
                    // and then opened with the shell's default handler. An exception in any of
                    // these steps ends in the error toast.
                    Document.Create(container =>
                    {
                        container.Page(page =>
                        {
                            // Landscape A4 with a 1 cm margin on every side.
                            page.Size(PageSizes.A4.Landscape());
                            page.Margin(1, QuestPDF.Infrastructure.Unit.Centimetre);
                            page.PageColor(QuestPDF.Helpers.Colors.White);
                            page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Segoe UI"));

                            // HEADER BONITO
                            page.Header()
                                .Column(col =>
                                {
                                    col.Item().Text("REPORTE DE VENTAS").FontSize(18).SemiBold().FontColor(QuestPDF.Helpers.Colors.Blue.Darken2);
                                    col.Item().Text($"Periodo: {_filtroInicio:dd/MM/yyyy} al {_filtroFin:dd/MM/yyyy}").FontSize(11).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(QuestPDF.Helpers.Colors.Grey.Lighten2);
                                });

                            // CONTENIDO DE LA TABLA
                            page.Content()
                                .PaddingVertical(10)
                                .Table(table =>
                                {
                                    // Seven fixed-width columns in points, plus one relative
                                    // column that takes the remaining width for the product
                                    // summary.
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.ConstantColumn(40);  // ID
                                        columns.ConstantColumn(85);  // Fecha
                                        columns.ConstantColumn(60);  // Estado
                                        columns.ConstantColumn(60);  // Pago
                                        columns.ConstantColumn(40);  // Cant
                                        columns.ConstantColumn(60);  // Total
                                        columns.ConstantColumn(60);  // Ganancia
                                        columns.RelativeColumn();    // Productos
                                    });

                                    // ENCABEZADO DE TABLA
                                    table.Header(header =>
                                    {
                                        header.Cell().Text("ID").SemiBold();
                                        header.Cell().Text("FECHA").SemiBold();
                                        header.Cell().Text("ESTADO").SemiBold();
                                        header.Cell().Text("PAGO").SemiBold();
                                        header.Cell().Text("CANT.").SemiBold().AlignRight();
                                        header.Cell().Text("TOTAL").SemiBold().AlignRight();
                                        header.Cell().Text("GANANCIA").SemiBold().AlignRight();
                                        header.Cell().Text("PRODUCTOS").SemiBold().AlignStart();
                                    });

                                    // FILAS DE VENTAS
                                    foreach (var v in ventasFiltradas)
                                    {
                                        // Cancelled sales are still listed but drawn in red.
                                        var colorCelda = v.Estado == "Cancelada" ? QuestPDF.Helpers.Colors.Red.Medium : QuestPDF.Helpers.Colors.Black;
                                        
                                        // Each sale adds eight cells, which fill one row in column
                                        // order. Adding a column needs a matching definition,
                                        // header cell and row cell.
                                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(4).Text(v.Id.ToString()).FontColor(colorCelda);
                                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(4).Text(v.FechaHora.ToString("dd/MM/yyyy HH:mm")).FontColor(colorCelda);
                                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(4).Text(v.Estado).FontColor(colorCelda);
                                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(4).Text(v.MetodoPago).FontColor(colorCelda);
                                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(4).Text(v.CantidadTotal.ToString()).AlignRight().FontColor(colorCelda);
                                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(4).Text(v.Total.ToString("C2", culture)).AlignRight().FontColor(colorCelda);
                                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(4).Text(v.GananciaTotal.ToString("C2", culture)).AlignRight().FontColor(colorCelda);
                                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(4).PaddingLeft(10).Text(v.ProductosResumen).FontSize(8).FontColor(colorCelda);
                                    }
                                });

                            // FOOTER CON PAGINACION Y TOTALES GENERALES
                            page.Footer()
                                .Column(f =>
                                {
                                    // The footer appears on every page with the same grand totals
                                    // computed before rendering, followed by the page numbering.
                                    f.Item().PaddingBottom(5).Row(row =>
                                    {
                                        row.RelativeItem().Text($"Ventas validas: {totalVentas.ToString("C2", culture)}").Bold().FontSize(11).FontColor(QuestPDF.Helpers.Colors.Blue.Darken2);
                                        row.RelativeItem().AlignRight().Text($"Ganancia valida: {totalGanancia.ToString("C2", culture)}").Bold().FontSize(11).FontColor(QuestPDF.Helpers.Colors.Green.Darken2);
                                    });
                                    f.Item().LineHorizontal(1).LineColor(QuestPDF.Helpers.Colors.Grey.Lighten2);
                                    f.Item().AlignCenter().PaddingTop(5).Text(x =>
                                    {
                                        x.Span("Pagina ");
                                        x.CurrentPageNumber();
                                        x.Span(" de ");
                                        x.TotalPages();
                                    });
                                });
                        });
                    })
                    .GeneratePdf(saveFileDialog.FileName);

                    // Abrir automáticamente
                    Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                    ToastNotification.Show("✅ Reporte PDF generado exitosamente.", ToastType.Success);
                }
                catch (Exception ex)
                {
                    ToastNotification.Show($"Error al generar PDF: {ex.Message}", ToastType.Error);
                }
            }
        }

        /// <summary>
        /// Cancels the selected sale and returns its products to stock.
        /// </summary>
        private void ReturnButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CanWrite() || _selectedSale == null) return;

            // A "Fiado" sale gets its own confirmation about the debt before the general one, so
            // it is confirmed twice.
            if (_selectedSale.Estado == "Fiado")
            {
                var resultFiado = Vistas.CustomMessageBox.Show(Application.Current.MainWindow, "Esta venta fue fiada. Al cancelarla se repondra el inventario, pero recuerda ajustar la deuda manualmente en Prestamos si aplica.\n\n¿Deseas continuar?", "Devolucion de Fiado", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (resultFiado != MessageBoxResult.Yes) return;
            }

            // Any state other than "Abierta" or "Fiado" is refused; cancelled and Abono rows are
            // among them.
            if (_selectedSale.Estado != "Abierta" && _selectedSale.Estado != "Fiado")
            {
                ToastNotification.Show("Solo se pueden devolver ventas abiertas del turno o fiadas", ToastType.Warning);
                return;
            }

            var result = Vistas.CustomMessageBox.Show(Application.Current.MainWindow, "¿Deseas marcar esta venta como devuelta/cancelada?", "Confirmar devolucion", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Stock is added to freshly loaded products, not to _catalog, so the amounts
                // returned are applied to current database values.
                var productos = Punto_de_Venta.Datos.ProductoDB.Load();
                var productosActualizados = new List<Modelos.Producto>();

                // Stock is rebuilt here from the summary text matched by product name. The history
                // fills Productos from that summary too, so the lines in memory don't tell; when
                // the sale has detail rows, CancelarVentaConStock uses those and ignores this list.
                if (!string.IsNullOrWhiteSpace(_selectedSale.ProductosResumen))
                {
                    var summaryItems = ParseProductSummary(_selectedSale.ProductosResumen);
                    foreach (var itemResumen in summaryItems)
                    {
                        var productoOriginal = productos.FirstOrDefault(p => string.Equals(p.Nombre, itemResumen.Name, StringComparison.OrdinalIgnoreCase));
                        if (productoOriginal != null)
                        {
                            // Quantities of the same product accumulate and the product is listed
                            // once. "Pan x2, Pan x3" adds 5.
                            productoOriginal.Stock += (decimal)itemResumen.Quantity;
                            if (!productosActualizados.Contains(productoOriginal))
                                productosActualizados.Add(productoOriginal);
                        }
                    }
                }

                // After the database call succeeds the in-memory state changes, and the catalog is
                // reloaded for profit lookups; a failure in that reload is ignored.
                Punto_de_Venta.Datos.VentaDB.CancelarVentaConStock(_selectedSale.Id, productosActualizados);
                _selectedSale.Estado = "Cancelada";
                
                try { _catalog = Punto_de_Venta.Datos.ProductoDB.Load(); } catch { }

                ToastNotification.Show($"Venta #{_selectedSale.Id} cancelada. Stock reincorporado", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al cancelar venta: " + ex.Message, ToastType.Error);
                // Returning on error leaves the view, the metrics and the button unchanged.
                return;
            }

            // The cancelled sale drops out of the totals, and the button is disabled because its
            // state is no longer returnable.
            SalesView.Refresh();
            RefreshMetrics();
            ReturnButton.IsEnabled = false;
        }

        /// <summary>
        /// Requires a writable state and an open shift. It computes the cash expected in the
        /// drawer, asks for a blind count, shows the difference and closes the shift only after a
        /// final confirmation.
        /// </summary>
        private void CashCloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CanWrite()) return;

            var turnoActivo = TurnoCajaManager.ObtenerTurnoActivo();
            if (turnoActivo == null)
            {
                ToastNotification.Show("No hay ningun turno abierto. Primero debe registrar un Fondo de Caja.", ToastType.Info);
                return;
            }

            // 1. Obtener el fondo inicial y calcular ventas y movimientos del turno actual
            decimal fonditoInicial = turnoActivo.FondoInicial;
            decimal entradasTurno = 0m;
            decimal salidasTurno = 0m;
            
            // Loads sales from the day the shift opened up to midnight after today. Then it keeps
            // "Abierta" sales with no shift id (null or ≤ 0) or this shift's id.
            var ventasAjustadas = Punto_de_Venta.Datos.VentaDB.LoadPorRangoFechas(turnoActivo.FechaHora.Date, DateTime.Today.AddDays(1), 5000, incluirAbiertas: true);
            var turnoActual = ventasAjustadas.Where(s => 
                s.Estado.Equals("Abierta", StringComparison.OrdinalIgnoreCase) && 
                (s.CorteCajaId == null || s.CorteCajaId <= 0 || s.CorteCajaId == turnoActivo.Id)
            ).ToList();

            // Cash, card and transfer totals of the shift's sales come from TurnoCajaManager.
            var totales = TurnoCajaManager.CalcularTotalesVentasTurno(turnoActual);
            decimal ventasEfectivo = totales.Efectivo;
            decimal ventasTarjeta = totales.Tarjeta;
            decimal ventasTransferencia = totales.Transferencia;

            using (var conn = Punto_de_Venta.Datos.DatabaseHelper.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Entries and exits of the shift are summed in SQL, and COALESCE turns "no
                // movements" into 0. The id is bound as a parameter.
                cmd.CommandText = @"
                    SELECT 
                        COALESCE(SUM(CASE WHEN Tipo = 'Entrada' THEN Monto ELSE 0 END), 0) AS Entradas,
                        COALESCE(SUM(CASE WHEN Tipo = 'Salida' OR Tipo = 'Gasto' THEN Monto ELSE 0 END), 0) AS Salidas
                    FROM MovimientosCaja WHERE CorteCajaId = @id;";
                cmd.Parameters.AddWithValue("@id", turnoActivo.Id);
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    entradasTurno = Convert.ToDecimal(reader.GetDouble(0));
                    salidasTurno = Convert.ToDecimal(reader.GetDouble(1));
                }
            }

            // Expected cash is the fund plus cash sales plus entries minus exits, so 500 + 2,000 +
            // 150 − 400 = 2,250. Card and transfer sales are not part of it.
            decimal efectivoEnSistema = fonditoInicial + ventasEfectivo + entradasTurno - salidasTurno;

            // 2. Mostrar el nuevo Corte a Ciegas
            var modalCiego = new CorteCiegoModal(efectivoEnSistema)
            {
                Owner = Application.Current.MainWindow
            };
            
            // ShowDialog blocks until the count is finished. Realizado false means the user
            // cancelled, and nothing is saved.
            modalCiego.ShowDialog();
            
            if (!modalCiego.Realizado)
            {
                return; // El usuario canceló el cierre
            }

            decimal efectivoContado = modalCiego.TotalContadoResult;
            // The difference is counted minus expected. Positive means surplus, negative means
            // shortfall, and zero means exact. Counting 2,200 against 2,250 gives −50, a shortfall
            // whose minus sign comes from the currency format.
            decimal diferencia = efectivoContado - efectivoEnSistema;

            var culture = CultureInfo.GetCultureInfo("es-MX");
            string textoDiferencia = diferencia == 0 ? "$0.00 (Exacto)" : 
                                    diferencia > 0 ? $"+{diferencia.ToString("C2", culture)} (Sobrante)" : 
                                    $"{diferencia.ToString("C2", culture)} (Faltante)";

            // The report total adds all three methods, although only cash is in the drawer figure.
            decimal totalVentasReporte = ventasEfectivo + ventasTarjeta + ventasTransferencia;

            string mensaje = $"--- RESUMEN DE CORTE DE CAJA ---\n\n" +
                             $"Fondo Inicial:           {fonditoInicial.ToString("C2", culture)}\n" +
                             $"(+) Ventas en Efectivo:  {ventasEfectivo.ToString("C2", culture)}\n" +
                             $"(+) Entradas Extras:     {entradasTurno.ToString("C2", culture)}\n" +
                             $"(-) Gastos / Retiros:    {salidasTurno.ToString("C2", culture)}\n" +
                             $"---------------------------------\n" +
                             $"EFECTIVO EN SISTEMA:     {efectivoEnSistema.ToString("C2", culture)}\n" +
                             $"EFECTIVO CONTADO:        {efectivoContado.ToString("C2", culture)}\n" +
                             $"DIFERENCIA:              {textoDiferencia}\n\n" +
                             $"--- OTROS METODOS (NO EN CAJON) ---\n" +
                             $"Ventas con Tarjeta:      {ventasTarjeta.ToString("C2", culture)}\n" +
                             $"Ventas Transferencia:    {ventasTransferencia.ToString("C2", culture)}\n" +
                             $"TOTAL VENTAS DEL TURNO:  {totalVentasReporte.ToString("C2", culture)}\n\n" +
                             $"¿Deseas confirmar el cierre de caja?";

            // Answering No leaves the shift open and nothing is recorded.
            var result = Vistas.CustomMessageBox.Show(Application.Current.MainWindow, mensaje, "Confirmar Cierre de Caja", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // 3. Registrar el corte exitoso en curso
                TurnoCajaManager.CerrarTurno(turnoActivo, efectivoContado, textoDiferencia, ventasEfectivo);
                RecargarDatosDesdeBD();
                ToastNotification.Show("Corte de caja finalizado exitosamente", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al registrar auditoria: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Shows the blocked-writes toast whenever it returns false.
        /// </summary>
        private bool CanWrite()
        {
            if (!_loadFailed) return true;
            ToastNotification.Show("Error al acceder a base de datos de ventas, cambios bloqueados", ToastType.Error);
            return false;
        }

        /// <summary>
        /// Splits the summary on commas, trimming chunks and dropping empty ones. A chunk ending in
        /// whitespace, "x" (either case) and digits gives a name and quantity, and any other chunk
        /// counts as quantity 1. "Refresco 600ml x3, Pan dulce x2, Chicle" gives (Refresco 600ml,
        /// 3), (Pan dulce, 2) and (Chicle, 1). A name containing a comma becomes separate items.
        /// </summary>
        private static List<(string Name, int Quantity)> ParseProductSummary(string summary)
        {
            var items = new List<(string Name, int Quantity)>();
            var chunks = summary.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var chunk in chunks)
            {
                var match = System.Text.RegularExpressions.Regex.Match(chunk, @"^(?<name>.+?)\s+x(?<quantity>\d+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // NumberStyles.None accepts digits only. A quantity too large for int fails
                // TryParse, so the whole chunk becomes the name with quantity 1.
                if (match.Success && int.TryParse(match.Groups["quantity"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity))
                {
                    items.Add((match.Groups["name"].Value.Trim(), quantity));
                }
                else
                {
                    items.Add((chunk.Trim(), 1));
                }
            }

            return items;
        }
    }
}
