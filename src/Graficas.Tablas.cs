/*
 * Builds the rows of the analytics tables and the top-five product list from a list of sales. Each
 * table loader sets the chart title, clears FilasTablaMetricas, and totals sale details into
 * case-insensitive dictionaries keyed by category, hour or product name. It then adds one
 * FilaTablaMetricasItem per ranked entry, holding formatted text and a pair of brushes. Several
 * loaders handle sales whose Productos list is empty by parsing ProductosResumen with
 * ParseLegacySummary and looking up price, category or stock in _catalog by name. The two top-list
 * loaders fill TopProductos and pad it to exactly five items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas;
using Microsoft.Win32;

namespace Punto_de_Venta
{
    public partial class Graficas : UserControl, INotifyPropertyChanged, IManejadorEscape
    {
        /// <summary>
        /// Totals units and revenue per category and lists the categories by units sold, adding a
        /// placeholder row when there are none.
        /// </summary>
        private void CargarTablaCategorias(List<Venta> sales)
        {
            ChartTitleText.Text = "Tabla de Ventas por Categoria";
            FilasTablaMetricas.Clear();

            // Both dictionaries ignore case, so "Bebidas" and "bebidas" are merged into one row.
            Dictionary<string, decimal> unitsByCategory = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, decimal> revenueByCategory = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            foreach (Venta sale in sales)
            {
                if (sale.Productos.Count > 0)
                {
                    foreach (DetalleVenta detail in sale.Productos)
                    {
                        // The detail's own category wins unless it is blank or "N/A". Otherwise
                        // the catalog entry with the same Id is used, and "General" is used when
                        // no entry matches or its category is null.
                        string categoryName = !string.IsNullOrWhiteSpace(detail.Categoria) && detail.Categoria != "N/A"
                            ? detail.Categoria.Trim()
                            : _catalog.FirstOrDefault(c => c.Id == detail.Id)?.Categoria ?? "General";

                        // Lines sold by weight, flagged to count as one piece, or with a
                        // fractional quantity add exactly 1 unit. For example, 2.5 kg adds 1
                        // piece, while 3 whole units add 3. Revenue on the next lines still uses
                        // the real Cantidad, so 2.5 × 40 adds 100.
                        decimal usedQty = detail.ContarComoUnaPieza || detail.SeVendePorPeso || detail.Cantidad % 1 != 0 ? 1m : detail.Cantidad;

                        unitsByCategory[categoryName] = unitsByCategory.GetValueOrDefault(categoryName) + usedQty;
                        revenueByCategory[categoryName] = revenueByCategory.GetValueOrDefault(categoryName) + (detail.Precio * detail.Cantidad);
                    }
                }
                else
                {
                    // Legacy sales carry only names and integer quantities. Category and price
                    // come from the first catalog product whose name matches ignoring case. An
                    // unmatched name still adds units, but under "General" and with zero revenue.
                    foreach (var parsedItem in ParseLegacySummary(sale.ProductosResumen))
                    {
                        string productName = parsedItem.Producto;
                        int quantity = parsedItem.Cantidad;

                        Producto exactProduct = _catalog.FirstOrDefault(c => string.Equals(c.Nombre, productName, StringComparison.OrdinalIgnoreCase));
                        string categoryName = exactProduct?.Categoria ?? "General";
                        unitsByCategory[categoryName] = unitsByCategory.GetValueOrDefault(categoryName) + quantity;
                        revenueByCategory[categoryName] = revenueByCategory.GetValueOrDefault(categoryName) + ((exactProduct?.Precio ?? 0m) * quantity);
                    }
                }
            }

            decimal totalUnits = unitsByCategory.Values.Sum();
            // Rows are ranked by units, not revenue.
            foreach (var kvp in unitsByCategory.OrderByDescending(x => x.Value))
            {
                decimal revenue = revenueByCategory.GetValueOrDefault(kvp.Key);
                // Share of total units; for example, 30 units out of 120 shows "25.0% volumen".
                // The guard avoids division by zero when every quantity is zero.
                decimal pct = totalUnits > 0 ? (kvp.Value / totalUnits) * 100 : 0;

                FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                    kvp.Key,
                    $"{kvp.Value} piezas",
                    revenue.ToString("C2", _mexicanCulture),
                    $"{pct:F1}% volumen",
                    CrearBrocha(30, 0, 122, 255),
                    CrearBrocha(0, 122, 255)
                ));
            }

            if (FilasTablaMetricas.Count == 0)
            {
                FilasTablaMetricas.Add(new FilaTablaMetricasItem("Sin ventas en el periodo", "0 piezas", "$0.00", "0%", Brushes.Transparent, Brushes.Gray));
            }
        }

        /// <summary>
        /// Lists one row per hour with sales total, transaction count and a peak flag. The rows
        /// always cover at least 8 to 22, so this table never needs a placeholder row.
        /// </summary>
        private void CargarTablaHorasPico(List<Venta> sales)
        {
            ChartTitleText.Text = "Tabla de Horarios y Ventas (Horas Pico)";
            FilasTablaMetricas.Clear();

            int minHour = 8;
            int maxHour = 22;

            if (sales.Count > 0)
            {
                int actualMinHour = sales.Min(s => s.FechaHora.Hour);
                int actualMaxHour = sales.Max(s => s.FechaHora.Hour);

                // The range only widens: sales at 6 and 23 give hours 6 through 23, which is 18
                // rows. Because the range spans the earliest and latest sale hours, every sale
                // finds its hour in the dictionary.
                minHour = Math.Min(minHour, actualMinHour);
                maxHour = Math.Max(maxHour, actualMaxHour);
            }

            int displayedHoursCount = maxHour - minHour + 1;
            int[] dynamicXAxisHours = Enumerable.Range(minHour, displayedHoursCount).ToArray();

            // Every displayed hour is seeded with zero so that hours without sales still produce a
            // row.
            var salesByHour = new Dictionary<int, (decimal total, int transactions)>();
            foreach (int h in dynamicXAxisHours)
            {
                salesByHour[h] = (0m, 0);
            }

            foreach (var sale in sales)
            {
                int hour = sale.FechaHora.Hour;
                if (salesByHour.ContainsKey(hour))
                {
                    var current = salesByHour[hour];
                    salesByHour[hour] = (current.total + sale.Total, current.transactions + 1);
                }
            }

            decimal maxTotal = salesByHour.Values.Select(v => v.total).DefaultIfEmpty(0m).Max();

            foreach (int h in dynamicXAxisHours)
            {
                var data = salesByHour[h];
                // Converts to a 12-hour label: 0 gives "12:00 AM", 9 gives "9:00 AM", 12 gives
                // "12:00 PM" and 13 gives "1:00 PM".
                string timeLabel = h == 0 ? "12:00 AM" : (h > 12 ? $"{h - 12}:00 PM" : (h == 12 ? "12:00 PM" : $"{h}:00 AM"));

                // An hour is a peak when its total reaches 75% of the busiest hour; for example, a
                // maximum of 2,000 sets the threshold at 1,500. The maxTotal > 0 test keeps a day
                // with no sales from marking every hour as a peak.
                bool isPeak = maxTotal > 0 && data.total >= (maxTotal * 0.75m);

                FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                    timeLabel,
                    data.total.ToString("C2", _mexicanCulture),
                    $"{data.transactions} transaccion(es)",
                    isPeak ? "Hora Pico" : "Flujo Normal",
                    isPeak ? CrearBrocha(30, 255, 149, 0) : CrearBrocha(30, 142, 142, 147),
                    isPeak ? CrearBrocha(255, 149, 0) : CrearBrocha(142, 142, 147)
                ));
            }
        }

        /// <summary>
        /// Ranks up to 20 products by profit and shows the margin for each. Only sales with
        /// Productos details contribute; legacy summaries are not parsed here.
        /// </summary>
        private void CargarTablaRentabilidad(List<Venta> sales)
        {
            ChartTitleText.Text = "Tabla de Rentabilidad y Margen Real por Articulo";
            FilasTablaMetricas.Clear();

            var profitData = new Dictionary<string, (decimal qty, decimal profit, decimal revenue)>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in sales)
            {
                foreach (var d in v.Productos)
                {
                    // A name not yet seen yields the default tuple (0, 0, 0), so the first line
                    // starts from zero.
                    var current = profitData.GetValueOrDefault(d.Nombre);
                    // Uses the same unit rule as the category table, while profit and revenue use
                    // the real quantity.
                    decimal usedQty = d.ContarComoUnaPieza || d.SeVendePorPeso || d.Cantidad % 1 != 0 ? 1m : d.Cantidad;
                    profitData[d.Nombre] = (
                        current.qty + usedQty,
                        current.profit + (d.Ganancia * d.Cantidad),
                        current.revenue + (d.Precio * d.Cantidad)
                    );
                }
            }

            foreach (var kvp in profitData.OrderByDescending(x => x.Value.profit).Take(20))
            {
                // Margin is profit over revenue; for example, 150 profit on 600 revenue gives
                // "25.0% margen". Zero revenue shows 0%.
                decimal marginPct = kvp.Value.revenue > 0 ? (kvp.Value.profit / kvp.Value.revenue) * 100 : 0;

                FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                    kvp.Key,
                    kvp.Value.profit.ToString("C2", _mexicanCulture),
                    $"{kvp.Value.qty} piezas vendidas",
                    $"{marginPct:F1}% margen",
                    CrearBrocha(30, 52, 199, 89),
                    CrearBrocha(52, 199, 89)
                ));
            }

            if (FilasTablaMetricas.Count == 0)
            {
                FilasTablaMetricas.Add(new FilaTablaMetricasItem("Sin datos registrados", "$0.00", "0 piezas", "0%", Brushes.Transparent, Brushes.Gray));
            }
        }

        /// <summary>
        /// Estimates how many days of stock remain for the 20 most-sold products over a period of
        /// diasPeriodo days.
        /// </summary>
        private void CargarTablaRotacion(List<Venta> sales, int diasPeriodo)
        {
            ChartTitleText.Text = "Tabla de Rotacion de Inventario y Stock";
            FilasTablaMetricas.Clear();

            // Clamped to at least 1, so a zero or negative period never divides by zero.
            int days = Math.Max(1, diasPeriodo);
            var totals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            foreach (Venta sale in sales)
            {
                if (sale.Productos.Count > 0)
                {
                    foreach (DetalleVenta detail in sale.Productos)
                    {
                        decimal usedQty = detail.ContarComoUnaPieza || detail.SeVendePorPeso || detail.Cantidad % 1 != 0 ? 1m : detail.Cantidad;
                        totals[detail.Nombre] = totals.GetValueOrDefault(detail.Nombre) + usedQty;
                    }
                }
                else
                {
                    foreach (var parsedItem in ParseLegacySummary(sale.ProductosResumen))
                    {
                        string productName = parsedItem.Producto;
                        int quantity = parsedItem.Cantidad;
                        totals[productName] = totals.GetValueOrDefault(productName) + quantity;
                    }
                }
            }

            foreach (var kvp in totals.OrderByDescending(x => x.Value).Take(20))
            {
                // A product missing from the catalog reads as zero stock and is therefore flagged
                // at risk.
                var product = _catalog.FirstOrDefault(c => string.Equals(c.Nombre, kvp.Key, StringComparison.OrdinalIgnoreCase));
                decimal currentStock = product?.Stock ?? 0m;
                // For example, 30 pieces over 10 days gives 3 per day; a stock of 9 then lasts 3
                // days, which is critical. With no consumption the value is set to 999, which is
                // never critical unless stock is 0 or less.
                decimal dailyConsumption = kvp.Value / days;
                decimal daysOfInventory = dailyConsumption > 0 ? currentStock / dailyConsumption : 999m;

                bool isCritical = currentStock <= 0 || daysOfInventory <= 3;

                FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                    kvp.Key,
                    $"{kvp.Value:0.###} pzas ({dailyConsumption:0.#}/dia)",
                    $"Stock actual: {currentStock:0.###} pzas",
                    isCritical ? "Riesgo Agotar" : "Stock Seguro",
                    isCritical ? CrearBrocha(30, 239, 68, 68) : CrearBrocha(30, 52, 199, 89),
                    isCritical ? CrearBrocha(239, 68, 68) : CrearBrocha(52, 199, 89)
                ));
            }

            if (FilasTablaMetricas.Count == 0)
            {
                FilasTablaMetricas.Add(new FilaTablaMetricasItem("Sin movimientos registrados", "0 pzas", "0 pzas", "N/A", Brushes.Transparent, Brushes.Gray));
            }
        }

        /// <summary>
        /// Classifies up to 25 products into ABC classes by cumulative share of revenue. Legacy
        /// items are priced from the catalog by name, and unmatched names add 0.
        /// </summary>
        private void CargarTablaPareto(List<Venta> sales)
        {
            ChartTitleText.Text = "Tabla de Clasificacion ABC (Analisis 80/20)";
            FilasTablaMetricas.Clear();

            var productRevenues = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (Venta v in sales)
            {
                if (v.Productos.Count > 0)
                {
                    foreach (DetalleVenta d in v.Productos)
                    {
                        productRevenues[d.Nombre] = productRevenues.GetValueOrDefault(d.Nombre) + (d.Precio * d.Cantidad);
                    }
                }
                else
                {
                    foreach (var parsedItem in ParseLegacySummary(v.ProductosResumen))
                    {
                        string name = parsedItem.Producto;
                        int qty = parsedItem.Cantidad;
                        var product = _catalog.FirstOrDefault(c => string.Equals(c.Nombre, name, StringComparison.OrdinalIgnoreCase));
                        decimal price = product?.Precio ?? 0m;
                        productRevenues[name] = productRevenues.GetValueOrDefault(name) + (price * qty);
                    }
                }
            }

            decimal totalRevenue = productRevenues.Values.Sum();
            // With no revenue the percentages cannot be computed, so a single placeholder row is
            // shown instead.
            if (totalRevenue <= 0)
            {
                FilasTablaMetricas.Add(new FilaTablaMetricasItem("Sin ventas en el periodo", "$0.00", "0%", "N/A", Brushes.Transparent, Brushes.Gray));
                return;
            }

            var sortedProducts = productRevenues.OrderByDescending(x => x.Value).ToList();
            decimal cumulative = 0m;

            // The running total is divided by the revenue of all products, not only the 25 shown.
            // Revenues of 500, 300, 150 and 50 out of 1,000 give 50% (A), 80% (A), 95% (B) and
            // 100% (C). The boundaries are inclusive.
            foreach (var kvp in sortedProducts.Take(25))
            {
                cumulative += kvp.Value;
                decimal cumulativePct = (cumulative / totalRevenue) * 100;

                string category = cumulativePct <= 80m ? "Clase A (80%)" : (cumulativePct <= 95m ? "Clase B (15%)" : "Clase C (5%)");
                Brush colorBg = cumulativePct <= 80m ? CrearBrocha(30, 52, 199, 89) : (cumulativePct <= 95m ? CrearBrocha(30, 255, 149, 0) : CrearBrocha(30, 239, 68, 68));
                Brush colorFore = cumulativePct <= 80m ? CrearBrocha(52, 199, 89) : (cumulativePct <= 95m ? CrearBrocha(255, 149, 0) : CrearBrocha(239, 68, 68));

                FilasTablaMetricas.Add(new FilaTablaMetricasItem(
                    kvp.Key,
                    kvp.Value.ToString("C2", _mexicanCulture),
                    $"Acumulado: {cumulativePct:F1}%",
                    category,
                    colorBg,
                    colorFore
                ));
            }
        }

        /// <summary>
        /// Fills the top-five list with products that combine low stock and high sales.
        /// </summary>
        private void CargarTopRotacion(List<Venta> sales)
        {
            TopProductos.Clear();
            var productQuantities = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var sale in sales)
            {
                if (sale.Productos.Count > 0)
                {
                    foreach (var d in sale.Productos)
                    {
                        // Sums the raw Cantidad here, without the one-piece rule used by the
                        // tables.
                        productQuantities[d.Nombre] = productQuantities.GetValueOrDefault(d.Nombre) + d.Cantidad;
                    }
                }
                else
                {
                    foreach (var parsedItem in ParseLegacySummary(sale.ProductosResumen))
                    {
                        string n = parsedItem.Producto;
                        int c = parsedItem.Cantidad;
                        productQuantities[n] = productQuantities.GetValueOrDefault(n) + c;
                    }
                }
            }

            var ranking = new List<(string name, decimal rotSold, decimal stockLeft)>();
            foreach (var kvp in productQuantities)
            {
                var match = _catalog.FirstOrDefault(c => string.Equals(c.Nombre, kvp.Key, StringComparison.OrdinalIgnoreCase));
                // Only names found in the catalog are ranked, because stock comes from the
                // catalog.
                if (match != null)
                {
                    ranking.Add((kvp.Key, kvp.Value, match.Stock));
                }
            }

            // Lowest remaining stock comes first, and ties are broken by the larger quantity sold.
            var top5 = ranking.OrderBy(x => x.stockLeft).ThenByDescending(x => x.rotSold).Take(5).ToList();
            for (int i = 0; i < top5.Count; i++)
            {
                TopProductos.Add(new TopProductoItem(i + 1, top5[i].name, top5[i].stockLeft, top5[i].rotSold));
            }

            // Pads with "Sin datos" entries so the list always has five positions, numbered 1 to
            // 5.
            for (int i = top5.Count; i < 5; i++)
            {
                TopProductos.Add(new TopProductoItem(i + 1, "Sin datos", 0m, 0m));
            }
        }

        /// <summary>
        /// Fills the top-five list with the products that earned the most profit, using only sales
        /// with Productos details. Ties on profit go to the larger quantity.
        /// </summary>
        private void CargarTopProductosPorUtilidad(List<Venta> sales)
        {
            TopProductos.Clear();
            var profitData = new Dictionary<string, (decimal qty, decimal utilidad)>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in sales)
            {
                foreach (var d in v.Productos)
                {
                    var current = profitData.GetValueOrDefault(d.Nombre);
                    profitData[d.Nombre] = (current.qty + d.Cantidad, current.utilidad + (d.Ganancia * d.Cantidad));
                }
            }

            var ranking = profitData.OrderByDescending(x => x.Value.utilidad).ThenByDescending(x => x.Value.qty).Take(5).ToList();
            for (int i = 0; i < ranking.Count; i++)
            {
                // The constructor receives quantity and profit in the slots where the rotation
                // list passes stock and quantity sold.
                TopProductos.Add(new TopProductoItem(i + 1, ranking[i].Key, ranking[i].Value.qty, ranking[i].Value.utilidad));
            }

            for (int i = ranking.Count; i < 5; i++)
            {
                TopProductos.Add(new TopProductoItem(i + 1, "Sin datos", 0m, 0m));
            }
        }
    }
}
