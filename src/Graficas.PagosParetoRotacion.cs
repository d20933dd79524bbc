/*
 * Builds the datasets for three charts from a list of sales. The first is money received by
 * payment method, which also counts register movements whose concept starts with "Abono". The
 * second is an ABC (Pareto) split of product revenue, and the third is units sold against current
 * stock for the seven best-moving products. Each method sets ChartTitleText, sums values into
 * locals or case-insensitive dictionaries, then replaces SeriesPie or SeriesPrincipal (plus axes)
 * and signals the change so bound charts redraw. Pareto and rotation read item lines when a sale
 * has them and otherwise fall back to ParseLegacySummary on the sale's summary text, with prices
 * and stock looked up by name in _catalog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Vistas;

namespace Punto_de_Venta
{
    public partial class Graficas : UserControl, INotifyPropertyChanged, IManejadorEscape
    {
        private void CargarGraficaMetodosPago(List<Venta> sales, List<MovimientoCaja> movimientos)
        {
            ChartTitleText.Text = "Distribucion de Dinero Recibido por Metodo de Pago";
            double totalEfectivo = 0;
            double totalTarjeta = 0;
            double totalTransferencia = 0;
            double totalFiado = 0;

            foreach (var venta in sales)
            {
                // A sale marked Fiado by either Estado or MetodoPago goes entirely into the credit
                // slice, and the continue keeps its amounts out of every other bucket.
                if (venta.Estado == "Fiado" || venta.MetodoPago == "Fiado")
                {
                    totalFiado += (double)venta.Total;
                    continue;
                }

                // A MetodoPago that matches none of these names adds nothing to any slice.
                if (venta.MetodoPago == "Efectivo")
                    totalEfectivo += (double)venta.Total;
                else if (venta.MetodoPago == "Tarjeta")
                    totalTarjeta += (double)venta.Total;
                else if (venta.MetodoPago == "Transferencia")
                    totalTransferencia += (double)venta.Total;
                else if (venta.MetodoPago == "Mixto")
                {
                    // Cash counts only what stayed in the drawer after change, e.g. PagoEfectivo
                    // 500 and Cambio 120 add 380; Math.Max stops a larger Cambio from reducing the
                    // cash total.
                    totalEfectivo += (double)Math.Max(0, venta.PagoEfectivo - venta.Cambio);
                    totalTarjeta += (double)venta.PagoTarjeta;
                    totalTransferencia += (double)venta.PagoTransferencia;
                }
            }

            // The null check must run before StartsWith. The concept's ending picks the slice, so
            // an "Abono" ending in neither "en tarjeta" nor "en transferencia" is counted as cash.
            foreach (var mvCaja in movimientos.Where(m => m.Concepto != null && m.Concepto.StartsWith("Abono", StringComparison.OrdinalIgnoreCase)))
            {
                if (mvCaja.Concepto.EndsWith("en tarjeta", StringComparison.OrdinalIgnoreCase))
                    totalTarjeta += (double)mvCaja.Monto;
                else if (mvCaja.Concepto.EndsWith("en transferencia", StringComparison.OrdinalIgnoreCase))
                    totalTransferencia += (double)mvCaja.Monto;
                else
                    totalEfectivo += (double)mvCaja.Monto;
            }

            SeriesPie = new ISeries[]
            {
                new PieSeries<double>
                {
                    // The legend label embeds the amount formatted as currency with
                    // _mexicanCulture. The ring is four series of one value each, so each slice
                    // gets its own name and color.
                    Name = $"Efectivo ({totalEfectivo.ToString("C2", _mexicanCulture)})",
                    Values = new double[] { totalEfectivo },
                    Fill = new SolidColorPaint(new SkiaSharp.SKColor(52, 199, 89)), // Apple Green
                    InnerRadius = 60
                },
                new PieSeries<double>
                {
                    Name = $"Tarjeta ({totalTarjeta.ToString("C2", _mexicanCulture)})",
                    Values = new double[] { totalTarjeta },
                    Fill = new SolidColorPaint(new SkiaSharp.SKColor(0, 122, 255)), // Apple Blue
                    InnerRadius = 60
                },
                new PieSeries<double>
                {
                    Name = $"Transferencia ({totalTransferencia.ToString("C2", _mexicanCulture)})",
                    Values = new double[] { totalTransferencia },
                    Fill = new SolidColorPaint(new SkiaSharp.SKColor(175, 82, 222)), // Apple Purple
                    InnerRadius = 60
                },
                new PieSeries<double>
                {
                    Name = $"Fiado ({totalFiado.ToString("C2", _mexicanCulture)})",
                    Values = new double[] { totalFiado },
                    Fill = new SolidColorPaint(new SkiaSharp.SKColor(255, 149, 0)), // Apple Orange/Yellow
                    InnerRadius = 60
                }
            };
            // Assigning a new array raises nothing by itself; this event lets the binding pick up
            // the replaced series.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeriesPie)));
        }

        private void CargarGraficaPareto(List<Venta> sales)
        {
            ChartTitleText.Text = "Analisis ABC (Pareto) - Clasificacion de Catalogo";
            var revenueByProduct = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            foreach (var venta in sales)
            {
                // Itemized sales use each line's own Precio times Cantidad, so revenue reflects
                // the price actually charged.
                if (venta.Productos.Count > 0)
                {
                    foreach (var item in venta.Productos)
                        revenueByProduct[item.Nombre] = revenueByProduct.GetValueOrDefault(item.Nombre) + (item.Precio * item.Cantidad);
                    continue;
                }

                // Sales without item lines take the current catalog price for each parsed name. A
                // name missing from _catalog still gets a dictionary entry, but with 0 revenue.
                foreach (var (name, iactual) in ParseLegacySummary(venta.ProductosResumen))
                {
                    decimal price = _catalog.FirstOrDefault(c => string.Equals(c.Nombre, name, StringComparison.OrdinalIgnoreCase))?.Precio ?? 0;
                    revenueByProduct[name] = revenueByProduct.GetValueOrDefault(name) + (price * iactual);
                }
            }

            decimal totalIngresos = revenueByProduct.Values.Sum();
            // With no revenue every product value is 0, so the divisor of 1 only avoids the
            // exception and all three classes stay 0.
            if (totalIngresos == 0) totalIngresos = 1; // Evitar division por cero

            double claseA = 0, claseB = 0, claseC = 0;
            decimal acumulado = 0;

            // Each product is classed by the cumulative share including its own revenue. For
            // revenues 70, 20 and 10 the shares are 70%, 90% and 100%, giving A, B and C. A single
            // product holding 85% of revenue lands in B, leaving A empty.
            foreach (var kvp in revenueByProduct.OrderByDescending(x => x.Value))
            {
                acumulado += kvp.Value;
                decimal porcentaje = (acumulado / totalIngresos) * 100;

                if (porcentaje <= 80) claseA += (double)kvp.Value;
                else if (porcentaje <= 95) claseB += (double)kvp.Value;
                else claseC += (double)kvp.Value;
            }

            SeriesPie = new ISeries[]
            {
                new PieSeries<double>
                {
                    // The 80/15/5 figures in these names are fixed text; the slice sizes come from
                    // the classification above and can differ from them.
                    Name = "Clase A (80% Ingresos)",
                    Values = new double[] { claseA },
                    Fill = new SolidColorPaint(new SkiaSharp.SKColor(52, 199, 89)),
                    InnerRadius = 50
                },
                new PieSeries<double>
                {
                    Name = "Clase B (15% Ingresos)",
                    Values = new double[] { claseB },
                    Fill = new SolidColorPaint(new SkiaSharp.SKColor(255, 149, 0)),
                    InnerRadius = 50
                },
                new PieSeries<double>
                {
                    Name = "Clase C (5% Ingresos)",
                    Values = new double[] { claseC },
                    Fill = new SolidColorPaint(new SkiaSharp.SKColor(239, 68, 68)),
                    InnerRadius = 50
                }
            };
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeriesPie)));
        }

        private void CargarGraficaRotacion(List<Venta> sales, int diasPeriodo)
        {
            ChartTitleText.Text = "Rotacion vs Stock Actual (Top 7 Movimiento)";
            var dictVendido = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            foreach (var venta in sales)
            {
                if (venta.Productos.Count > 0)
                {
                    foreach (var item in venta.Productos)
                    {
                        // A line counted as one piece, sold by weight, or with a fractional
                        // quantity adds 1 unit, e.g. 2.5 kg adds 1 while 3 whole pieces add 3.
                        // This keeps weights from being summed as if they were pieces.
                        decimal _unidades = (item.ContarComoUnaPieza || item.SeVendePorPeso || item.Cantidad % 1m != 0)
                            ? 1m
                            : item.Cantidad;
                        dictVendido[item.Nombre] = dictVendido.GetValueOrDefault(item.Nombre) + _unidades;
                    }
                    continue;
                }

                    // Legacy summaries carry no weight or piece flags, so the parsed quantities
                    // are added as they stand.
                    foreach (var (name, cantidad) in ParseLegacySummary(venta.ProductosResumen))
                        dictVendido[name] = dictVendido.GetValueOrDefault(name) + cantidad;
            }

            var datos = new List<(string Nombre, decimal Vendido, decimal StockActual)>();
            // Only the seven names with the most units are kept, highest first, and this order
            // sets the order of the bars and labels.
            foreach (var kvp in dictVendido.OrderByDescending(x => x.Value).Take(7))
            {
                // Stock is matched by name ignoring case; a product missing from _catalog shows 0
                // stock.
                decimal stock = _catalog.FirstOrDefault(c => string.Equals(c.Nombre, kvp.Key, StringComparison.OrdinalIgnoreCase))?.Stock ?? 0;
                datos.Add((kvp.Key, kvp.Value, stock));
            }

            // The placeholder gives the axis one label and each series one zero value when nothing
            // was sold.
            if (datos.Count == 0) datos.Add(("Sin datos", 0, 0));

            // Both column series and the X labels are built from the same datos list, so the i-th
            // bar in each series and the i-th label belong to the same product.
            SeriesPrincipal = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Name = "Vendido (Periodo)",
                    Values = datos.Select(x => (double)x.Vendido).ToArray(),
                    Fill = new SolidColorPaint(new SkiaSharp.SKColor(0, 122, 255)), // Apple Blue
                    MaxBarWidth = 35
                },
                new ColumnSeries<double>
                {
                    Name = "Stock Actual Restante",
                    Values = datos.Select(x => (double)x.StockActual).ToArray(),
                    Fill = new SolidColorPaint(new SkiaSharp.SKColor(142, 142, 147)), // Apple Gray
                    MaxBarWidth = 35
                }
            };

            EjesXPrincipal = new Axis[]
            {
                new Axis
                {
                    Labels = datos.Select(x => x.Nombre).ToArray(),
                    TextSize = 11,
                    LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje())
                }
            };

            EjesYPrincipal = new Axis[]
            {
                new Axis
                {
                    // MinLimit 0 keeps the Y axis anchored at zero, so the sold and stock columns
                    // are compared from a common base.
                    MinLimit = 0,
                    TextSize = 12,
                    LabelsPaint = new SolidColorPaint(ObtenerColorTextoEje())
                }
            };
            // Unlike the pie methods, which raise only SeriesPie, this one replaces the series and
            // both axes, so it notifies through NotifyChartProperties after all three are set.
            NotifyChartProperties();
        }
    }
}
