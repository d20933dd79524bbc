/*
 * Recalculates the sales dashboard for the selected period and view. RefreshData turns
 * _currentPeriod into an inclusive day range and filters sales, cash cuts and cash movements by
 * it. It then computes the KPI totals, writes them to the text blocks and highlights the active
 * period and sidebar buttons. Next it shows one container, either the cuts table, a data table or
 * a chart, depending on the view and on the saved display mode, and fills it.
 * CargarGraficaFinanciera is one such filler: it replaces the main chart's series and axes and
 * then calls NotifyChartProperties.
 */
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SkiaSharp;
using Punto_de_Venta.Modelos;
using System.ComponentModel;
using Punto_de_Venta.Vistas;

namespace Punto_de_Venta
{
    public partial class Graficas : UserControl, INotifyPropertyChanged, IManejadorEscape
    {
        /// <summary>
        /// Reads the shared state _currentPeriod, _currentView, _customStart, _customEnd, _sales,
        /// _cortes, _movimientos and _catalog, so it must run again after any of them changes. Both
        /// ends of the computed range are whole dates and are inclusive.
        /// </summary>
        public void RefreshData()
        {
            DateTime hoyFecha = DateTime.Today;
            DateTime start = hoyFecha;
            DateTime end = hoyFecha;

            // If no case matches, start and end both stay at today, which gives the same range as
            // Period.Day.
            switch (_currentPeriod)
            {
                case Period.Day:
                    start = hoyFecha;
                    end = hoyFecha;
                    break;
                case Period.Week:
                    // Seven days including today: AddDays(-6) plus today gives 6 + 1 = 7 days.
                    start = hoyFecha.AddDays(-6);
                    end = hoyFecha;
                    break;
                case Period.Month:
                    start = new DateTime(hoyFecha.Year, hoyFecha.Month, 1);
                    // End is the month's last day, even when it is still in the future. In a
                    // 30-day month, start.AddMonths(1) is day 1 of the next month, and AddDays(-1)
                    // brings it back to day 30.
                    end = start.AddMonths(1).AddDays(-1);
                    break;
                case Period.Year:
                    start = new DateTime(hoyFecha.Year, 1, 1);
                    end = hoyFecha;
                    break;
                case Period.Custom:
                    // Time of day is dropped here. If _customStart falls after _customEnd, every
                    // filter below returns an empty list and all totals become zero.
                    start = _customStart.Date;
                    end = _customEnd.Date;
                    break;
            }

            // Both sides are compared by .Date, so a sale late on the end day still counts.
            List<Venta> filteredSales = _sales.Where(s => s.FechaHora.Date >= start && s.FechaHora.Date <= end).ToList();
            List<CorteCaja> filteredCortes = _cortes.Where(c => c.FechaHora.Date >= start && c.FechaHora.Date <= end).ToList();

            // Stock value is taken from the whole catalog, so unlike the other KPIs it does not
            // depend on the selected period.
            decimal inversionTotal = _catalog.Sum(x => x.Costo * x.Stock);
            
            decimal ventaTotal = filteredSales.Sum(s => s.Total);
            decimal gananciaNeta = filteredSales.Sum(s => s.GananciaTotal);
            // Cost is derived, not summed, and is clamped so it never goes negative. With sales of
            // 1000 and profit of 1200 the difference is -200, which shows as 0.
            decimal costoTotal = Math.Max(0, ventaTotal - gananciaNeta);
            int transacciones = filteredSales.Count;
            // The zero guard prevents division by zero when the period has no sales.
            decimal ticketPromedio = transacciones > 0 ? ventaTotal / transacciones : 0;
            decimal margenPorcentaje = ventaTotal > 0 ? (gananciaNeta / ventaTotal) * 100 : 0;

            // Extraer los movimientos de caja del rango seleccionado
            var activeMovimientos = _movimientos.Where(m => m.FechaHora.Date >= start && m.FechaHora.Date <= end).ToList();
            // Only the types "Salida" and "Gasto" count as expenses, matched without regard to
            // case. Any other Tipo goes into neither this sum nor the one below.
            decimal gastosTotal = activeMovimientos
                .Where(m => m.Tipo.Equals("Salida", StringComparison.OrdinalIgnoreCase) || m.Tipo.Equals("Gasto", StringComparison.OrdinalIgnoreCase))
                .Sum(m => m.Monto);

            // Only "Entrada" and "Abono" movements add to the period's extra income.
            decimal ingresosExtraPeriodo = activeMovimientos
                .Where(m => m.Tipo.Equals("Entrada", StringComparison.OrdinalIgnoreCase) || m.Tipo.Equals("Abono", StringComparison.OrdinalIgnoreCase))
                .Sum(m => m.Monto);

            // Cálculo de recaudación neta de caja: ventas liquidadas (no fiado) + entradas directas - gastos
            decimal recaudacionNeta = filteredSales
                .Where(s => !string.Equals(s.Estado, "Fiado", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(s.MetodoPago, "Fiado", StringComparison.OrdinalIgnoreCase))
                .Sum(s => s.Total) + ingresosExtraPeriodo - gastosTotal;

            // Update KPIs
            KpiVentaTotal.Text = ventaTotal.ToString("C2", _mexicanCulture);
            KpiTicketPromedio.Text = $"Ticket prom: {ticketPromedio.ToString("C2", _mexicanCulture)}";
            KpiTransacciones.Text = $"{transacciones} venta(s)";
            KpiCostoTotal.Text = costoTotal.ToString("C2", _mexicanCulture);
            KpiGananciaNeta.Text = gananciaNeta.ToString("C2", _mexicanCulture);
            KpiGastosTotal.Text = gastosTotal.ToString("C2", _mexicanCulture);
            KpiBalanceNeto.Text = recaudacionNeta.ToString("C2", _mexicanCulture);
            InversionTotal.Text = inversionTotal.ToString("C", _mexicanCulture);
            KpiMargenPorcentaje.Text = $"Margen: {margenPorcentaje:F1}%";

            // Toggle period buttons styling
            ActualizarEstiloBotonPeriodo(DayButton, _currentPeriod == Period.Day);
            ActualizarEstiloBotonPeriodo(WeekButton, _currentPeriod == Period.Week);
            ActualizarEstiloBotonPeriodo(MonthButton, _currentPeriod == Period.Month);
            ActualizarEstiloBotonPeriodo(YearButton, _currentPeriod == Period.Year);
            ActualizarEstiloBotonPeriodo(CustomButton, _currentPeriod == Period.Custom);

            // Toggle chart view buttons styling
            ActualizarEstiloBotonSidebar(NavFinanzasBtn, _currentView == ChartView.Finanzas);
            ActualizarEstiloBotonSidebar(NavMetodosBtn, _currentView == ChartView.MetodosPago);
            ActualizarEstiloBotonSidebar(NavCategoriasBtn, _currentView == ChartView.Categorias);
            ActualizarEstiloBotonSidebar(NavHorasBtn, _currentView == ChartView.HorasPico);
            ActualizarEstiloBotonSidebar(NavRentabilidadBtn, _currentView == ChartView.Rentabilidad);
            ActualizarEstiloBotonSidebar(NavRotacionBtn, _currentView == ChartView.Rotacion);
            ActualizarEstiloBotonSidebar(NavParetoBtn, _currentView == ChartView.Pareto);
            ActualizarEstiloBotonSidebar(NavCortesBtn, _currentView == ChartView.CortesCaja);

            // Every container is collapsed first so that only the one made visible below stays
            // shown. TableViewContainer and PremiumChartOverlay are null-checked, while the other
            // three are used directly.
            MainChartView.Visibility = Visibility.Collapsed;
            PieChartView.Visibility = Visibility.Collapsed;
            CortesContainerView.Visibility = Visibility.Collapsed;
            if (TableViewContainer != null) TableViewContainer.Visibility = Visibility.Collapsed;
            if (PremiumChartOverlay != null) PremiumChartOverlay.Visibility = Visibility.Collapsed;

            // Change main chart based on selected view
            if (_currentView == ChartView.CortesCaja)
            {
                // The cash-cut view always uses the table and ignores the display-mode setting.
                if (TableViewContainer != null) TableViewContainer.Visibility = Visibility.Visible;
                CortesContainerView.Visibility = Visibility.Visible;
                CargarTablaCortes(filteredCortes);
            }
            else
            {
                // The settings are loaded again on every refresh. A null result leaves isTablas
                // false, so the charts are shown.
                var settings = AppConfig.Load(false);
                bool isTablas = string.Equals(settings?.ModoVisualizacionMetricas, "Tablas", StringComparison.OrdinalIgnoreCase);

                // Table mode needs TableViewContainer to exist; if it is null the code falls
                // through to the chart branch.
                if (isTablas && TableViewContainer != null)
                {
                    TableViewContainer.Visibility = Visibility.Visible;
                    switch (_currentView)
                    {
                        case ChartView.Finanzas:
                            CargarTablaFinanzas(ventaTotal, costoTotal, gananciaNeta, gastosTotal);
                            break;
                        case ChartView.MetodosPago:
                            // The movement list is filtered again with the same range, so it holds
                            // the same items as activeMovimientos.
                            CargarTablaMetodosPago(filteredSales, _movimientos.Where(m => m.FechaHora.Date >= start && m.FechaHora.Date <= end).ToList());
                            break;
                        case ChartView.Categorias:
                            CargarTablaCategorias(filteredSales);
                            break;
                        case ChartView.HorasPico:
                            CargarTablaHorasPico(filteredSales);
                            break;
                        case ChartView.Rentabilidad:
                            CargarTablaRentabilidad(filteredSales);
                            break;
                        case ChartView.Rotacion:
                            // The day count is inclusive: Day gives 0 + 1 = 1 and Week gives 6 + 1
                            // = 7. Month always counts the full month length, including days that
                            // have not happened yet.
                            CargarTablaRotacion(filteredSales, (end - start).Days + 1);
                            break;
                        case ChartView.Pareto:
                            CargarTablaPareto(filteredSales);
                            break;
                    }
                }
                else
                {
                    // Payment methods and Pareto are drawn on PieChartView. Every other chart view
                    // uses MainChartView.
                    if (_currentView == ChartView.MetodosPago)
                    {
                        PieChartView.Visibility = Visibility.Visible;
                        CargarGraficaMetodosPago(filteredSales, _movimientos.Where(m => m.FechaHora.Date >= start && m.FechaHora.Date <= end).ToList());
                    }
                    else if (_currentView == ChartView.Pareto)
                    {
                        PieChartView.Visibility = Visibility.Visible;
                        CargarGraficaPareto(filteredSales);
                    }
                    else
                    {
                        MainChartView.Visibility = Visibility.Visible;
                        switch (_currentView)
                        {
                            case ChartView.Finanzas:
                                CargarGraficaFinanciera(ventaTotal, costoTotal, gananciaNeta, gastosTotal);
                                break;
                            case ChartView.Categorias:
                                CargarGraficaCategorias(filteredSales);
                                break;
                            case ChartView.HorasPico:
                                CargarGraficaHorasPico(filteredSales);
                                break;
                            case ChartView.Rentabilidad:
                                CargarGraficaRentabilidad(filteredSales);
                                break;
                            case ChartView.Rotacion:
                                CargarGraficaRotacion(filteredSales, (end - start).Days + 1);
                                break;
                        }
                    }
                }
            }

            // Cargar Top Productos dinámicamente según la vista seleccionada
            switch (_currentView)
            {
                // The side list follows the view. Rentabilidad and Rotacion have their own
                // rankings, and every other view, CortesCaja included, falls to the default
                // best-sellers list.
                case ChartView.Rentabilidad:
                    TopListTitleText.Text = "Top Rentables (Utilidad)";
                    CargarTopProductosPorUtilidad(filteredSales);
                    break;
                case ChartView.Rotacion:
                    TopListTitleText.Text = "Productos con Mayor Riesgo (Poco Stock)";
                    CargarTopRotacion(filteredSales);
                    break;
                default:
                    TopListTitleText.Text = "Top Productos Vendidos";
                    CargarTopProductos(filteredSales);
                    break;
            }
        }

        /// <summary>
        /// Draws four single-value column series that sit side by side under one shared category.
        /// The costo value is labelled "Inversion" and the ganancia value "Ganancia Bruta".
        /// </summary>
        private void CargarGraficaFinanciera(decimal venta, decimal costo, decimal ganancia, decimal gastos)
        {
            ChartTitleText.Text = "Venta Total vs Costo vs Ganancia vs Gastos";

            // The decimal inputs are cast to double because these series hold double values. Each
            // series has its own Fill color, and MaxBarWidth limits how wide each bar can get.
            SeriesPrincipal = new ISeries[]
            {
                new ColumnSeries<double> 
                { 
                    Name = "Venta Total", 
                    Values = new double[] { (double)venta }, 
                    Fill = new SolidColorPaint(new SKColor(0, 122, 255)),
                    MaxBarWidth = 40 
                },
                new ColumnSeries<double> 
                { 
                    Name = "Inversion", 
                    Values = new double[] { (double)costo }, 
                    Fill = new SolidColorPaint(new SKColor(142, 142, 147)),
                    MaxBarWidth = 40 
                },
                new ColumnSeries<double> 
                { 
                    Name = "Ganancia Bruta", 
                    Values = new double[] { (double)ganancia }, 
                    Fill = new SolidColorPaint(new SKColor(52, 199, 89)),
                    MaxBarWidth = 40 
                },
                new ColumnSeries<double> 
                { 
                    Name = "Gastos de Caja", 
                    Values = new double[] { (double)gastos }, 
                    Fill = new SolidColorPaint(new SKColor(239, 68, 68)),
                    MaxBarWidth = 40 
                }
            };

            EjesXPrincipal = new Axis[] 
            { 
                new Axis 
                { 
                    // A single label matches the single value index that all four series share.
                    Labels = new List<string> { "Total del Periodo" },
                    LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje()),
                    TextSize = 13
                } 
            };

            EjesYPrincipal = new Axis[] 
            { 
                new Axis 
                { 
                    // MinLimit = 0 keeps the baseline at zero even when every value is zero, and
                    // the labeler prints whole currency amounts with no decimals.
                    MinLimit = 0,
                    Labeler = v => v.ToString("C0", _mexicanCulture),
                    LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje()),
                    TextSize = 12
                } 
            };

            // Called only after SeriesPrincipal, EjesXPrincipal and EjesYPrincipal have all been
            // replaced, so it runs once with the finished set.
            NotifyChartProperties();
        }
    }
}
