/*
 * Turns lists of sales into three column charts and two metric tables for the same view. Each
 * chart builder sets the title, totals the sales into a dictionary or array, sorts or trims the
 * result, then replaces SeriesPrincipal, EjesXPrincipal and EjesYPrincipal and calls
 * NotifyChartProperties so the bound chart redraws. The table builders clear FilasTablaMetricas
 * and add rows that carry text and a pair of badge brushes. All of them share _catalog,
 * _mexicanCulture for currency text and ObtenerColorTextoEje for axis label colour.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using Punto_de_Venta.Modelos;
using SkiaSharp;

namespace Punto_de_Venta
{
    public partial class Graficas : UserControl, INotifyPropertyChanged, Vistas.IManejadorEscape
    {
        /// <summary>
        /// Counts pieces sold per category and charts the seven largest.
        /// </summary>
        private void CargarGraficaCategorias(List<Venta> sales)
        {
            ChartTitleText.Text = "Categorias con Mayor Volumen de Piezas";
            // Keys ignore case, so "Bebidas" and "bebidas" add up in one bar.
            var units = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var sale in sales)
            {
                // Sales with product detail are counted item by item; sales without it fall back
                // to parsing the ProductosResumen text.
                if (sale.Productos.Count > 0)
                {
                    foreach (var item in sale.Productos)
                    {
                        // A blank or "N/A" category is looked up in the catalog by product Id, and
                        // becomes "General" if no match is found; any other category is trimmed
                        // before use.
                        var cat = string.IsNullOrWhiteSpace(item.Categoria) || item.Categoria == "N/A"
                            ? _catalog.FirstOrDefault(c => c.Id == item.Id)?.Categoria ?? "General"
                            : item.Categoria.Trim();

                        // Items flagged to count as one piece, sold by weight, or with a
                        // fractional quantity add 1 each. For example, 2.5 kg adds 1, while 3
                        // whole units add 3.
                        var amount = (item.ContarComoUnaPieza || item.SeVendePorPeso || item.Cantidad % 1 != 0) ? 1m : item.Cantidad;
                        units[cat] = units.GetValueOrDefault(cat) + amount;
                    }
                }
                else
                {
                    // Each summary entry gives a product name and a quantity; the category is
                    // found by a name match that ignores case.
                    foreach (var (name, qty) in ParseLegacySummary(sale.ProductosResumen))
                    {
                        var cat = _catalog.FirstOrDefault(c => string.Equals(c.Nombre, name, StringComparison.OrdinalIgnoreCase))?.Categoria ?? "General";
                        units[cat] = units.GetValueOrDefault(cat) + qty;
                    }
                }
            }

            // Only the seven highest totals are kept, in descending order, and that same order
            // feeds both the bar values and the axis labels.
            var sorted = units.OrderByDescending(c => c.Value).Take(7).ToList();
            // With no data, a single zero bar labelled "Sin ventas" still gives the chart
            // something to draw.
            if (sorted.Count == 0) sorted.Add(new KeyValuePair<string, decimal>("Sin ventas", 0m));

            SeriesPrincipal = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Name = "Piezas Vendidas",
                    Values = sorted.Select(c => (double)c.Value).ToArray(),
                    Fill = new SolidColorPaint(new SKColor(0, 122, 255)),
                    MaxBarWidth = 44
                }
            };

            EjesXPrincipal = new[] { new Axis { Labels = sorted.Select(c => c.Key).ToArray(), LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje()), TextSize = 13 } };
            EjesYPrincipal = new[] { new Axis { MinLimit = 0, LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje()), TextSize = 12 } };
            NotifyChartProperties();
        }

        /// <summary>
        /// Sums sale totals (money, not visit counts) per hour of the day.
        /// </summary>
        private void CargarGraficaHorasPico(List<Venta> sales)
        {
            ChartTitleText.Text = "Horas Pico de Clientes";
            // The default range of 8 to 22 widens to take in the earliest and latest sale hours. A
            // sale at 6 makes the range 6..22, which is 17 columns.
            int rangeStart = 08;
            int rangeEnd = 22;
            if (sales.Count > 0)
            {
                int minHour = sales.Min(s => s.FechaHora.Hour);
                int maxHour = sales.Max(s => s.FechaHora.Hour);
                rangeStart = Math.Min(rangeStart, minHour);
                rangeEnd = Math.Max(rangeEnd, maxHour);
            }

            // Both ends are included, hence the +1.
            int total = rangeEnd - rangeStart + 1;
            var hours = Enumerable.Range(rangeStart, total).ToArray();
            var totals = new double[hours.Length];

            foreach (var sale in sales)
            {
                int hour = sale.FechaHora.Hour;
                // Every sale hour lies within the widened range, so IndexOf finds a column for
                // each sale.
                int index = Array.IndexOf(hours, hour);
                if (index >= 0) totals[index] += (double)sale.Total;
            }

            // Converts to 12-hour labels: 0 becomes 12am, 9 becomes 9am, 12 becomes 12pm and 13
            // becomes 1pm.
            var labels = hours.Select(h => h == 0 ? "12am" : h > 12 ? $"{h - 12}pm" : h == 12 ? "12pm" : $"{h}am").ToArray();

            SeriesPrincipal = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Name = "Venta en esa Hora",
                    Values = totals,
                    Fill = new SolidColorPaint(new SKColor(255, 149, 0)),
                    MaxBarWidth = 26
                }
            };

            EjesXPrincipal = new[] { new Axis { Labels = labels, LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje()), TextSize = 11 } };
            // Y-axis values are shown as whole-peso currency in the Mexican culture.
            EjesYPrincipal = new[] { new Axis { MinLimit = 0, Labeler = v => v.ToString("C0", _mexicanCulture), LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje()), TextSize = 12 } };
            NotifyChartProperties();
        }

        /// <summary>
        /// Ranks products by total profit, taking only sales that carry product detail.
        /// </summary>
        private void CargarGraficaRentabilidad(List<Venta> sales)
        {
            ChartTitleText.Text = "Top 7 Articulos que Dejan Mayor Ganancia Real ($)";
            var profits = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var sale in sales)
                foreach (var det in sale.Productos)
                {
                    // Ganancia is multiplied by Cantidad. For example, 5 × 3 adds 15 to the
                    // product's total.
                    var profit = det.Ganancia * det.Cantidad;
                    // Entries are keyed by product name with case ignored, so the same name across
                    // sales adds into one bar.
                    profits[det.Nombre] = profits.GetValueOrDefault(det.Nombre) + profit;
                }

            var sorted = profits.OrderByDescending(x => x.Value).Take(7).ToList();
            // With no product detail, a single "Sin datos" zero bar is shown instead.
            if (sorted.Count == 0) sorted.Add(new KeyValuePair<string, decimal>("Sin datos", 0m));

            SeriesPrincipal = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Name = "Ganancia Generada",
                    Values = sorted.Select(x => (double)x.Value).ToArray(),
                    Fill = new SolidColorPaint(new SKColor(52, 199, 89)),
                    MaxBarWidth = 40
                }
            };

            EjesXPrincipal = new[] { new Axis { Labels = sorted.Select(x => x.Key).ToArray(), LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje()), TextSize = 12 } };
            EjesYPrincipal = new[] { new Axis { MinLimit = 0, Labeler = v => v.ToString("C0", _mexicanCulture), LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje()), TextSize = 12 } };
            NotifyChartProperties();
        }

        // --- TABLAS DE METRICAS FINANCIERAS ---

        private static SolidColorBrush CrearBrocha(byte a, byte r, byte g, byte b) => new SolidColorBrush(Color.FromArgb(a, r, g, b));
        /// <summary>
        /// The four-argument overload builds the translucent badge backgrounds (alpha 30). This one
        /// builds the opaque foreground in the matching colour.
        /// </summary>
        private static SolidColorBrush CrearBrocha(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

        /// <summary>
        /// Fills five fixed rows comparing sales, cost, gross profit, expenses and net result. All
        /// amounts come from the caller.
        /// </summary>
        private void CargarTablaFinanzas(decimal venta, decimal costo, decimal ganancia, decimal gastos)
        {
            ChartTitleText.Text = "Tabla Financiera: Venta vs Inversion vs Ganancia vs Gastos";
            FilasTablaMetricas.Clear();

            // Net profit subtracts expenses from gross profit; cost is not subtracted again here.
            decimal utilidadNeta = ganancia - gastos;
            // Margin is gross profit over sales. For example, 350 of 1000 gives 35.0%, which is at
            // or above 30 and so marked "Saludable". Zero sales give 0 and avoid dividing by zero.
            decimal margenPct = venta > 0 ? (ganancia / venta) * 100m : 0m;

            FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                "Venta Total Bruta", 
                venta.ToString("C2", _mexicanCulture), 
                "100% de los ingresos", 
                "Ingreso Base",
                CrearBrocha(30, 0, 122, 255),
                CrearBrocha(0, 122, 255)));

            // Cost is shown as a share of sales. When sales are zero the text is just "0%".
            FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                "Costo de Mercancia (Inversion)", 
                costo.ToString("C2", _mexicanCulture), 
                venta > 0 ? $"{(costo / venta * 100m):F1}% de venta" : "0%", 
                "Costo Base",
                CrearBrocha(30, 142, 142, 147),
                CrearBrocha(142, 142, 147)));

            FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                "Ganancia Bruta", 
                ganancia.ToString("C2", _mexicanCulture), 
                $"{margenPct:F1}% margen", 
                margenPct >= 30m ? "Saludable" : "Bajo Margen",
                CrearBrocha(30, 52, 199, 89),
                CrearBrocha(52, 199, 89)));

            FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                "Gastos y Salidas de Caja", 
                gastos.ToString("C2", _mexicanCulture), 
                venta > 0 ? $"{(gastos / venta * 100m):F1}% de venta" : "0%", 
                gastos > 0 ? "Egresos" : "Sin Gastos",
                CrearBrocha(30, 239, 68, 68),
                CrearBrocha(239, 68, 68)));

            // Both the label and the colours follow the sign of the net result: green for zero or
            // more, red below zero.
            FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                "Utilidad Neta del Periodo", 
                utilidadNeta.ToString("C2", _mexicanCulture), 
                "Ganancia menos gastos", 
                utilidadNeta >= 0 ? "Superavit" : "Deficit",
                utilidadNeta >= 0 ? CrearBrocha(30, 52, 199, 89) : CrearBrocha(30, 239, 68, 68),
                utilidadNeta >= 0 ? CrearBrocha(52, 199, 89) : CrearBrocha(239, 68, 68)));
        }

        /// <summary>
        /// Splits income by payment method, adding debt payments recorded as cash movements.
        /// </summary>
        private void CargarTablaMetodosPago(List<Venta> sales, List<MovimientoCaja> movimientos)
        {
            ChartTitleText.Text = "Tabla de Distribucion por Metodo de Pago";
            FilasTablaMetricas.Clear();

            decimal efectivo = 0m;
            decimal tarjeta = 0m;
            decimal transferencia = 0m;
            decimal fiado = 0m;

            foreach (var sale in sales)
            {
                // The fiado check comes first, so a sale whose Estado is Fiado counts as pending
                // even if its MetodoPago names another method.
                if (string.Equals(sale.Estado, "Fiado", StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(sale.MetodoPago, "Fiado", StringComparison.OrdinalIgnoreCase))
                {
                    fiado += sale.Total;
                }
                else if (string.Equals(sale.MetodoPago, "Efectivo", StringComparison.OrdinalIgnoreCase))
                {
                    efectivo += sale.Total;
                }
                else if (string.Equals(sale.MetodoPago, "Tarjeta", StringComparison.OrdinalIgnoreCase))
                {
                    tarjeta += sale.Total;
                }
                else if (string.Equals(sale.MetodoPago, "Transferencia", StringComparison.OrdinalIgnoreCase))
                {
                    transferencia += sale.Total;
                }
                else if (string.Equals(sale.MetodoPago, "Mixto", StringComparison.OrdinalIgnoreCase))
                {
                    // Only cash kept after change counts, floored at zero. Paying 500 cash with
                    // 100 change plus 200 by card adds 400 to cash and 200 to card. Methods that
                    // match none of these branches add nothing.
                    efectivo += Math.Max(0m, sale.PagoEfectivo - sale.Cambio);
                    tarjeta += sale.PagoTarjeta;
                    transferencia += sale.PagoTransferencia;
                }
            }

            // Movements whose concept starts with "Abono" are counted by their ending: "en
            // tarjeta" goes to card, "en transferencia" goes to transfer, and anything else goes
            // to cash.
            foreach (var mov in movimientos.Where(m => m.Concepto != null && m.Concepto.StartsWith("Abono", StringComparison.OrdinalIgnoreCase)))
            {
                if (mov.Concepto.EndsWith("en tarjeta", StringComparison.OrdinalIgnoreCase))
                    tarjeta += mov.Monto;
                else if (mov.Concepto.EndsWith("en transferencia", StringComparison.OrdinalIgnoreCase))
                    transferencia += mov.Monto;
                else
                    efectivo += mov.Monto;
            }

            // Fiado is part of the total, so every percentage is a share of collected plus pending
            // amounts.
            decimal total = efectivo + tarjeta + transferencia + fiado;

            // This local function reads total, so it must only run after total has been computed.
            void AgregarMetodo(string nombre, decimal monto, Brush badgeBg, Brush badgeFg)
            {
                // For example, 600 in cash out of 1000 shows "60.0% del total" with a "60%" badge.
                decimal pct = total > 0 ? (monto / total * 100m) : 0m;
                FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                    nombre,
                    monto.ToString("C2", _mexicanCulture),
                    $"{pct:F1}% del total",
                    $"{pct:F0}%",
                    badgeBg,
                    badgeFg));
            }

            // The four rows are always added in this order, even when an amount is zero.
            AgregarMetodo("Efectivo en Caja", efectivo, CrearBrocha(30, 52, 199, 89), CrearBrocha(52, 199, 89));
            AgregarMetodo("Tarjeta Bancaria (TPV)", tarjeta, CrearBrocha(30, 0, 122, 255), CrearBrocha(0, 122, 255));
            AgregarMetodo("Transferencia SPEI", transferencia, CrearBrocha(30, 175, 82, 222), CrearBrocha(175, 82, 222));
            AgregarMetodo("Pendiente de Cobro (Fiado)", fiado, CrearBrocha(30, 255, 149, 0), CrearBrocha(255, 149, 0));
        }
    }
}
