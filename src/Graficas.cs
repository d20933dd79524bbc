/*
 * Shows sales charts and cash-shift audits for a chosen date period. Picking a period (day, week,
 * month, year, or a premium-only custom range) sets _currentPeriod. RecargarDatosDesdeDisco then
 * turns that period into a date range with ObtenerRangoPeriodoActual and reloads the catalog,
 * sales, shifts and cash movements into in-memory lists, and RefreshData is called. Picking a
 * chart view only sets _currentView and calls RefreshData, reusing the lists already loaded.
 * Escape closes open layers one at a time before returning to the menu, and keyboard focus is held
 * inside whichever modal overlay is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.SKCharts;
using LiveChartsCore.SkiaSharpView.VisualElements;
using Microsoft.Win32;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace Punto_de_Venta
{
    public partial class Graficas : UserControl, INotifyPropertyChanged, IManejadorEscape
    {
        private readonly CultureInfo _mexicanCulture = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>
        /// Ticks once a second to update ClockText. Unloaded stops it and UserControl_Loaded starts
        /// it again, so the clock resumes when the control is shown again.
        /// </summary>
        private readonly DispatcherTimer _clockTimer;
        private List<Producto> _catalog;
        /// <summary>
        /// Together with _customStart, this is read only when _currentPeriod is Custom.
        /// ApplyCustomDate_Click keeps the pair ordered so that start is never after end.
        /// </summary>
        private DateTime _customEnd = DateTime.Today;
        private DateTime _customStart = DateTime.Today;
        private List<CorteCaja> _cortes;
        private ChartView _currentView;

        /// <summary>
        /// Until a period button or a custom range is applied, this holds the enum's default value.
        /// </summary>
        private Period _currentPeriod;

        // Datos puros en memoria
        private List<Venta> _sales;

        /// <summary>
        /// Like the other lists, this is reassigned on each reload and never left null, because
        /// every load failure is replaced with an empty list.
        /// </summary>
        private List<MovimientoCaja> _movimientos;
        public ObservableCollection<MovimientoCaja> MovimientosDelTurnoList { get; } = new ObservableCollection<MovimientoCaja>();

        /// <summary>
        /// Setting DataContext to the control itself lets the XAML bindings resolve against the
        /// public series, axes and collections declared below.
        /// </summary>
        public Graficas()
        {
            InitializeComponent();
            DataContext = this;
            // Inicializar los datos en memoria para que no estén nulos
            _catalog = new List<Producto>();
            // The lists start empty so printing and drawing can run before the first load from
            // disk.
            _sales = new List<Venta>();
            _cortes = new List<CorteCaja>();
            _movimientos = new List<MovimientoCaja>();

            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Formats with en-US and "h:mm tt", so a time shows as, for example, "3:05 PM",
            // independent of the es-MX culture held in _mexicanCulture.
            _clockTimer.Tick += delegate { ClockText.Text = DateTime.Now.ToString("h:mm tt", CultureInfo.GetCultureInfo("en-US")); };
            _clockTimer.Start();
            this.PreviewGotKeyboardFocus += Graficas_PreviewGotKeyboardFocus;

            Unloaded += delegate { _clockTimer.Stop(); };


            // Premium labels are set once here and set again each time the control becomes
            // visible, so a licence activated elsewhere shows up on return.
            ActualizarIndicadoresPremiumUI();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public ISeries[] SeriesPrincipal { get; private set; } = Array.Empty<ISeries>();
        public ISeries[] SeriesPie { get; private set; } = Array.Empty<ISeries>();
        public Axis[] EjesXPrincipal { get; private set; } = Array.Empty<Axis>();
        public Axis[] EjesYPrincipal { get; private set; } = Array.Empty<Axis>();
        public ObservableCollection<TopProductoItem> TopProductos { get; } = [];
        public ObservableCollection<CorteAuditoriaItem> CortesAuditoria { get; } = [];
        public ObservableCollection<FilaTablaMetricasItem> FilasTablaMetricas { get; } = [];

        /// <summary>Prints the row's shift (a CorteAuditoriaItem) on the thermal printer.</summary>
        public ICommand ImprimirReporteCortePdf_1mmCommand => new ComandoImprimirCorte(this);

        /// <summary>
        /// CanExecute accepts only a CorteAuditoriaItem, and this is what makes the cast in Execute
        /// hold. CanExecuteChanged has empty accessors, so the bound UI is never told to re-query.
        /// </summary>
        private sealed class ComandoImprimirCorte(Graficas vista) : ICommand
        {
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => parameter is CorteAuditoriaItem;
            public void Execute(object parameter) => vista.ImprimirCorte((CorteAuditoriaItem)parameter);
        }

        /// <summary>
        /// Looks the shift up by TurnoId among the shifts loaded for the current period only. If
        /// the row no longer matches a loaded shift, it returns without any message.
        /// </summary>
        private void ImprimirCorte(CorteAuditoriaItem item)
        {
            var corte = _cortes.FirstOrDefault(c => c.Id == item.TurnoId);
            if (corte == null) return;
            var config = AppConfig.Load(false);
            if (!TicketService.EsImpresoraConfiguradaValida(config.ImpresoraSeleccionada))
            {
                ToastNotification.Show("No hay una impresora configurada en Ajustes.", ToastType.Warning);
                return;
            }
            // The ticket text is built from the shift and the configuration, and the configured
            // character width is passed to the printer call. Success and failure are both reported
            // by toast, with the printer's error text on failure.
            if (TicketService.ImprimirTextoFisico(config.ImpresoraSeleccionada, TicketService.GenerarTextoCorteCaja(corte, config), out string error, config.AnchoTicketCaracteres))
                ToastNotification.Show($"Corte del turno #{corte.Id} enviado a imprimir.", ToastType.Success);
            else
                ToastNotification.Show("No se pudo imprimir el corte: " + error, ToastType.Error);
        }

        /// <summary>
        /// Each control is checked for null before use. If it is not premium, the same label gets a
        /// lock prefix, so text and lock state come from one place.
        /// </summary>
        public void ActualizarIndicadoresPremiumUI()
        {
            var esPremium = LicenciaService.EsPremium();

            // 1. Rango Custom
            if (CustomButton != null)
            {
                CustomButton.Content = esPremium ? "  Rango  " : "  🔒 Rango  ";
            }

            if (BtnExportarPdf != null)
            {
                string baseTexto = IdiomaService.Obtener("ChartsExportPdf", "Exportar Reporte (PDF)");
                BtnExportarPdf.Content = esPremium ? baseTexto : "🔒 " + baseTexto;
            }
        }

        /// <summary>
        /// Week covers seven days, today and the six before it. Month runs from day 1 to the last
        /// day of the current month, so in a 30-day month it covers days 1 to 30, including days
        /// not yet reached. Year runs from January 1 to today. Custom drops the time part. Any
        /// other value falls back to today only.
        /// </summary>
        private void ObtenerRangoPeriodoActual(out DateTime start, out DateTime end)
        {
            var today = DateTime.Today;
            start = today;
            end = today;

            switch (_currentPeriod)
            {
                case Period.Day:
                    start = today;
                    end = today;
                    break;

                case Period.Week:
                    start = today.AddDays(-6);
                    end = today;
                    break;

                case Period.Month:
                    start = new DateTime(today.Year, today.Month, 1);
                    end = start.AddMonths(1).AddDays(-1);
                    break;

                case Period.Year:
                    start = new DateTime(today.Year, 1, 1);
                    end = today;
                    break;
                case Period.Custom:
                    start = _customStart.Date;
                    end = _customEnd.Date;
                    break;
            }
        }

        /// <summary>
        /// Each source is loaded in its own try block, so one failing source does not block the
        /// others, and a null result becomes an empty list. The catalog must load before the sales,
        /// because HydrateSaleProfit reads _catalog to fill in costs.
        /// </summary>
        private void RecargarDatosDesdeDisco()
        {
            ObtenerRangoPeriodoActual(out var inicio, out var fin);
            try
            {
                _catalog = ProductoDB.Load() ?? new List<Producto>();
            }
            catch (Exception ex)
            {
                PosLogger.Warn("Graficas.CargarCatalogo", ex.Message);
                _catalog = new List<Producto>();
            }

            try
            {
                // Sales whose Estado is exactly "Cancelada" or "Abono" are dropped here; this
                // comparison is case-sensitive. Each sale left is then completed with cost and
                // profit data.
                _sales = VentaDB.LoadPorRangoFechas(inicio, fin, 10000, false)
                    .Where(s => s.Estado != "Cancelada" && s.Estado != "Abono")
                    .ToList();
                foreach (var sale in _sales) HydrateSaleProfit(sale);
            }
            catch (Exception ex)
            {
                PosLogger.Error("Graficas.CargarVentas", ex);
                _sales = new List<Venta>();
            }

            try
            {
                _cortes = CorteCajaDB.LoadPorRangoFechas(inicio, fin) ?? new List<CorteCaja>();
            }
            catch (Exception ex)
            {
                PosLogger.Warn("Graficas.CargarCortes", ex.Message);
                _cortes = new List<CorteCaja>();
            }

            try
            {
                _movimientos = MovimientoCajaDB.LoadPorRangoFechas(inicio, fin) ?? new List<MovimientoCaja>();
            }
            catch (Exception ex)
            {
                PosLogger.Warn("Graficas.CargarMovimientos", ex.Message);
                _movimientos = new List<MovimientoCaja>();
            }
        }

        /// <summary>
        /// Work is deferred to Input priority, and IsVisible is checked again, because the control
        /// may have been hidden before the callback runs. Every time it is shown, it refreshes the
        /// premium labels, reloads from disk and redraws.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (!IsVisible) return;
                    Focus();
                    System.Windows.Input.Keyboard.Focus(this);
                    ActualizarIndicadoresPremiumUI();
                    RecargarDatosDesdeDisco();
                    RefreshData();
                }));
        }

        /// <summary>
        /// Two paths. Sales with detail lines get cost and profit copied from a catalog product
        /// that matches by Id or by name (ignoring case), but only for lines where both values are
        /// at most zero and only when that product's profit is above zero. Sales with no lines but
        /// with a summary string get lines rebuilt from it. Once lines are rebuilt, a later call
        /// takes the first path.
        /// </summary>
        private void HydrateSaleProfit(Venta sale)
        {
            if (string.Equals(sale.Estado, "Abono", StringComparison.OrdinalIgnoreCase)) return;

            if (sale.Productos.Count > 0)
            {
                foreach (var item in sale.Productos)
                    if (item.Ganancia <= 0m && item.Costo <= 0m)
                    {
                        var product = _catalog.FirstOrDefault(p =>
                            p.Id == item.Id || string.Equals(p.Nombre, item.Nombre, StringComparison.OrdinalIgnoreCase));
                        if (product is not null && product.Ganancia > 0m)
                        {
                            item.Costo = product.Costo;
                            item.Ganancia = product.Ganancia;
                        }
                    }
            }
            else if (!string.IsNullOrWhiteSpace(sale.ProductosResumen))
            {
                foreach (var item in ParseLegacySummary(sale.ProductosResumen))
                {
                    var name = item.Item1;
                    var amount = item.Item2;
                    var product = _catalog.FirstOrDefault(p => string.Equals(p.Nombre, name, StringComparison.OrdinalIgnoreCase));
                    var unitCost = product?.Costo ?? 0m;
                    var unitProfit = product?.Ganancia ?? 0m;
                    // If no product matches, the price falls back to the sale's average unit
                    // price. A total of 300 over 4 units gives 75, and a zero total or a zero
                    // quantity gives 0.
                    var unitPrice = product?.Precio ??
                                    (sale.Total > 0m && sale.CantidadTotal > 0m
                                        ? sale.Total / sale.CantidadTotal
                                        : 0m);

                    // Unmatched names still produce a line, with Id 0, cost and profit 0, and
                    // category "N/A", so the quantity is still counted.
                    sale.Productos.Add(new DetalleVenta
                    {
                        Id = product?.Id ?? 0,
                        ProductoId = product?.Id ?? 0,
                        VentaId = sale.Id,
                        Nombre = name,
                        Cantidad = amount,
                        Costo = unitCost,
                        Ganancia = unitProfit,
                        Precio = unitPrice,
                        Categoria = product?.Categoria ?? "N/A"
                    });
                }
            }

            // Runs on both paths, including when nothing changed.
            sale.NotifyTotalesChanged();
        }

        /// <summary>
        /// Restarts the clock if Unloaded stopped it, and places focus on the day button so the
        /// period keys work at once.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_clockTimer != null && !_clockTimer.IsEnabled)
            {
                _clockTimer.Start();
            }
            DayButton.Focus();
        }

        /// <summary>
        /// Closes one layer per press, in this order: help, movements, then the custom-range panel.
        /// Returns true when a layer was closed. Closing the custom panel this way keeps the period
        /// and range that were applied before.
        /// </summary>
        public bool ManejarEscape()
        {
            if (HelpOverlay != null && HelpOverlay.Visibility == Visibility.Visible)
            {
                HelpOverlay.Visibility = Visibility.Collapsed;
                return true;
            }

            if (MovimientosOverlay != null && MovimientosOverlay.Visibility == Visibility.Visible)
            {
                MovimientosOverlay.Visibility = Visibility.Collapsed;
                return true;
            }

            if (CustomPeriodContainer != null && CustomPeriodContainer.Visibility == Visibility.Visible)
            {
                RestoreNormalPeriods();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the help and movements overlays count as modal. The custom-range panel does not
        /// trap focus, even though Escape closes it.
        /// </summary>
        public bool TieneModalActivo => ObtenerModalActivo() != null;

        private UIElement ObtenerModalActivo()
        {
            if (HelpOverlay != null && HelpOverlay.Visibility == Visibility.Visible) return HelpOverlay;
            if (MovimientosOverlay != null && MovimientosOverlay.Visibility == Visibility.Visible) return MovimientosOverlay;
            return null;
        }

        /// <summary>
        /// While a modal overlay is open, each focus change inside the control is passed to
        /// ModalFocusHelper together with that overlay.
        /// </summary>
        private void Graficas_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var modalActivo = ObtenerModalActivo();
            if (modalActivo != null)
            {
                ModalFocusHelper.ProtegerFoco(e, modalActivo);
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Repeats are ignored so that holding Escape cannot close an overlay and then also
            // leave the screen.
            if (e.IsRepeat) return;

            if (e.Key == Key.Escape)
            {
                if (ManejarEscape())
                {
                    e.Handled = true;
                    return;
                }

                // Nothing was open to close, so the control hides itself and asks the main window
                // to go back to the menu.
                Visibility = Visibility.Collapsed;
                if (Application.Current.MainWindow is MainWindow main) main.RegresarAlMenu();
                e.Handled = true;
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpOverlay.Visibility = Visibility.Visible;
            HelpOverlay.Focus();
        }

        private void CloseHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpOverlay.Visibility = Visibility.Collapsed;
        }

        private void HelpOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a click on the backdrop element itself closes the help overlay. Clicks that
            // start on its content have a different OriginalSource and leave it open.
            if (e.OriginalSource == HelpOverlay) HelpOverlay.Visibility = Visibility.Collapsed;
        }

        private void RestoreNormalPeriods()
        {
            NormalPeriodContainer.Visibility = Visibility.Visible;
            CustomPeriodContainer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The four period buttons share one pattern: set the period, close the custom panel, then
        /// reload, because the date range has changed, and redraw.
        /// </summary>
        private void DayButton_Click(object sender, RoutedEventArgs e)
        {
            _currentPeriod = Period.Day;
            RestoreNormalPeriods();
            RecargarDatosDesdeDisco();
            RefreshData();
        }

        private void WeekButton_Click(object sender, RoutedEventArgs e)
        {
            _currentPeriod = Period.Week;
            RestoreNormalPeriods();
            RecargarDatosDesdeDisco();
            RefreshData();
        }

        private void MonthButton_Click(object sender, RoutedEventArgs e)
        {
            _currentPeriod = Period.Month;
            RestoreNormalPeriods();
            RecargarDatosDesdeDisco();
            RefreshData();
        }

        private void YearButton_Click(object sender, RoutedEventArgs e)
        {
            _currentPeriod = Period.Year;
            RestoreNormalPeriods();
            RecargarDatosDesdeDisco();
            RefreshData();
        }

        private void CustomButton_Click(object sender, RoutedEventArgs e)
        {
            // Without premium, the custom panel never opens and a premium message is shown
            // instead.
            if (!LicenciaService.EsPremium())
            {
                LicenciaService.MostrarMensajePremium("Personalizacion de fechas");
                return;
            }

            NormalPeriodContainer.Visibility = Visibility.Collapsed;
            CustomPeriodContainer.Visibility = Visibility.Visible;

            // The pickers are filled with the last applied range, or with today before any range
            // has been applied.
            StartDatePicker.SelectedDate = _customStart;
            EndDatePicker.SelectedDate = _customEnd;
        }

        private void ApplyCustomDate_Click(object sender, RoutedEventArgs e)
        {
            // If either date is empty, nothing happens and the panel stays open.
            if (StartDatePicker.SelectedDate.HasValue && EndDatePicker.SelectedDate.HasValue)
            {
                _customStart = StartDatePicker.SelectedDate.Value;
                _customEnd = EndDatePicker.SelectedDate.Value;

                // Reversed picks are swapped, so choosing day 20 as start and day 5 as end gives a
                // range from day 5 to day 20.
                if (_customStart > _customEnd)
                {
                    var temp = _customEnd;
                    _customEnd = _customStart;
                    _customStart = temp;
                }

                _currentPeriod = Period.Custom;
                RestoreNormalPeriods();
                RecargarDatosDesdeDisco();
                RefreshData();
            }
        }

        private void CancelCustomDate_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the previous period and range. Dates typed into the pickers are not stored
            // until Apply is used.
            RestoreNormalPeriods();
        }

        private void BtnDesbloquearPremium_Click(object sender, RoutedEventArgs e)
        {
            // Navegar a Activacion usando el MainWindow
            if (Window.GetWindow(this) is MainWindow mainWin)
            {
                mainWin.AbrirVista<Punto_de_Venta.Vistas.Activacion>();
            }
        }

        // --- EVENTOS DE FILTROS ---
        private void NavFinanzas_Click(object sender, RoutedEventArgs e)
        {
            // View buttons only change which chart RefreshData builds. Data is not reloaded,
            // because the date range has not changed.
            _currentView = ChartView.Finanzas;
            RefreshData();
        }

        private void NavMetodos_Click(object sender, RoutedEventArgs e)
        {
            _currentView = ChartView.MetodosPago;
            RefreshData();
        }

        private void NavCategorias_Click(object sender, RoutedEventArgs e)
        {
            _currentView = ChartView.Categorias;
            RefreshData();
        }

        private void NavHorasBtn_Click(object sender, RoutedEventArgs e)
        {
            _currentView = ChartView.HorasPico;
            RefreshData();
        }

        private void NavRentabilidadBtn_Click(object sender, RoutedEventArgs e)
        {
            _currentView = ChartView.Rentabilidad;
            RefreshData();
        }

        private void NavRotacionBtn_Click(object sender, RoutedEventArgs e)
        {
            _currentView = ChartView.Rotacion;
            RefreshData();
        }

        private void NavParetoBtn_Click(object sender, RoutedEventArgs e)
        {
            _currentView = ChartView.Pareto;
            RefreshData();
        }
        
        private void NavCortesBtn_Click(object sender, RoutedEventArgs e)
        {
            // Shift audits use the _cortes list loaded for the current period, which is also the
            // list ImprimirCorte searches.
            _currentView = ChartView.CortesCaja;
            RefreshData();
        }
    }
}
