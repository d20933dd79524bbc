/*
 * Fills the bound collections behind the cash-cut history table, the five-row top-products list
 * and the per-shift movements overlay, and supplies small chart and style helpers. The two loaders
 * and the overlay opener clear their collection before refilling it, so calling them again
 * replaces the earlier rows. Double-clicking a cut row opens the movements overlay, and the close
 * button collapses it again. ParseLegacySummary feeds CargarTopProductos for sales that hold only
 * a text summary. CapturarControlWpf renders a laid-out control to PNG bytes and returns null when
 * it cannot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using Microsoft.Win32;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using SkiaSharp;

namespace Punto_de_Venta
{
    public partial class Graficas : UserControl, INotifyPropertyChanged, IManejadorEscape
    {
        private enum ChartView
        {
            Finanzas,
            MetodosPago,
            Categorias,
            HorasPico,
            Rentabilidad,
            CortesCaja,
            Rotacion,
            Pareto
        }

        private enum Period
        {
            Day,
            Week,
            Month,
            Year,
            Custom
        }

        // ── Helper: Captura un control WPF y lo convierte en PNG bytes ──
        private byte[]? CapturarControlWpf(FrameworkElement control)
        {
            try
            {
                // A control that is not laid out or is collapsed has zero size, and a bitmap
                // cannot have a zero dimension, so it returns null instead.
                if (control.ActualWidth == 0 || control.ActualHeight == 0) return null;

                // The size is truncated to whole pixels and the height gets 10 extra pixels; at 96
                // DPI one pixel equals one layout unit, so a 300.7 × 200.2 control gives a 300 ×
                // 210 bitmap.
                RenderTargetBitmap rtb = new RenderTargetBitmap(
                    (int)control.ActualWidth,
                    (int)control.ActualHeight + 10,
                    96, 96,
                    PixelFormats.Pbgra32);
                rtb.Render(control);

                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));

                // The encoder writes into memory, and ToArray copies the bytes out so the stream
                // can be disposed.
                using (var ms = new MemoryStream())
                {
                    enc.Save(ms);
                    return ms.ToArray();
                }
            }
            catch
            {
                // Any render or encode failure gives the same null as the zero-size case, so
                // callers only need one check.
                return null;
            }
        }

        // ── Historial de Corte de Caja ──
        private void CargarTablaCortes(List<CorteCaja> cortes)
        {
            ChartTitleText.Text = "Historial de Corte de Caja";
            // The collection is cleared before the empty check, so an empty period shows an empty
            // table and not the previous rows.
            CortesAuditoria.Clear();
            if (cortes.Count == 0) return;

            foreach (var c in cortes.OrderByDescending(x => x.FechaHora))
            {
                var dif = c.Diferencia;
                string diffTexto;
                Brush bg, fg;

                // The "Abierto" state is tested first and case-insensitively, so an open shift
                // shows "Turno Abierto" whatever its Diferencia holds.
                if (string.Equals(c.Estado, "Abierto", StringComparison.OrdinalIgnoreCase))
                {
                    diffTexto = "Turno Abierto";
                    // Each background uses the text colour's hue at alpha 30 of 255, a light tint
                    // behind the stronger foreground.
                    bg = new SolidColorBrush(Color.FromArgb(30, 0, 122, 255));
                    fg = new SolidColorBrush(Color.FromRgb(0, 122, 255));
                }
                else if (dif == 0m)
                {
                    diffTexto = "$0.00 Exacto";
                    bg = new SolidColorBrush(Color.FromArgb(30, 52, 199, 89));
                    fg = new SolidColorBrush(Color.FromRgb(40, 160, 70));
                }
                else if (dif > 0m)
                {
                    // Only surpluses get an explicit "+"; for shortages the culture's negative
                    // currency pattern marks the amount. A Diferencia of 12.5 gives "+", then the
                    // currency text for 12.50, then " Sobrante".
                    diffTexto = "+" + dif.ToString("C2", _mexicanCulture) + " Sobrante";
                    bg = new SolidColorBrush(Color.FromArgb(30, 255, 149, 0));
                    fg = new SolidColorBrush(Color.FromRgb(215, 120, 0));
                }
                else
                {
                    diffTexto = dif.ToString("C2", _mexicanCulture) + " Faltante";
                    bg = new SolidColorBrush(Color.FromArgb(30, 255, 59, 48));
                    fg = new SolidColorBrush(Color.FromRgb(215, 40, 30));
                }

                CortesAuditoria.Add(new CorteAuditoriaItem(
                    c.Id,
                    c.FechaHora.ToString("dd/MM/yyyy h:mm tt", CultureInfo.InvariantCulture),
                    $"Turno #{c.Id}",
                    c.TotalEsperado.ToString("C2", _mexicanCulture),
                    c.TotalContado.ToString("C2", _mexicanCulture),
                    diffTexto,
                    bg,
                    fg));
            }
        }

        // ── Top 5 de productos más vendidos en el período ──
        private void CargarTopProductos(List<Venta> sales)
        {
            TopProductos.Clear();
            // Names are matched case-insensitively, so "Café" and "café" add to one entry;
            // GetValueOrDefault starts new names at (0, 0).
            var stats = new Dictionary<string, (decimal Cantidad, decimal Ingreso)>(StringComparer.OrdinalIgnoreCase);

            foreach (var sale in sales)
            {
                // Itemised lines take priority; when a sale has them, its text summary is skipped
                // by the continue below.
                if (sale.Productos.Count > 0)
                {
                    foreach (var detail in sale.Productos)
                    {
                        var current = stats.GetValueOrDefault(detail.Nombre);
                        // Revenue adds price times quantity, so 3 units at 25 add 75.
                        stats[detail.Nombre] = (current.Cantidad + detail.Cantidad, current.Ingreso + detail.Precio * detail.Cantidad);
                    }

                    continue;
                }

                foreach (var item in ParseLegacySummary(sale.ProductosResumen))
                {
                    var current = stats.GetValueOrDefault(item.Producto);
                    // Summaries carry no prices, so only the quantity grows. A product seen only
                    // in summaries keeps Ingreso 0 and ranks below every product with revenue.
                    stats[item.Producto] = (current.Cantidad + item.Cantidad, current.Ingreso);
                }
            }

            // Products are ranked by revenue, then by units sold when revenue ties, and only the
            // first five are kept.
            var topList = stats.OrderByDescending(x => x.Value.Ingreso)
                .ThenByDescending(x => x.Value.Cantidad)
                .Take(5)
                .ToList();

            for (int i = 0; i < topList.Count; i++)
            {
                TopProductos.Add(new TopProductoItem(i + 1, topList[i].Key, topList[i].Value.Cantidad, topList[i].Value.Ingreso));
            }

            // Rellenar con filas "Sin datos" hasta tener 5
            for (int i = topList.Count; i < 5; i++)
            {
                // Filler ranks continue after the real rows, so the list always ends with exactly
                // five rows ranked 1 to 5.
                TopProductos.Add(new TopProductoItem(i + 1, "Sin datos", 0m, 0m));
            }
        }

        // ── Eventos: Doble-clic en fila de Corte para ver desglose de movimientos ──
        private void CorteItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double click acts, and only on an element whose DataContext is an audit row.
            if (e.ClickCount == 2 && sender is FrameworkElement fe && fe.DataContext is CorteAuditoriaItem item)
            {
                AbrirHistorialMovimientos(item.TurnoId, item.FolioTexto);
            }
        }

        private void AbrirHistorialMovimientos(int turnoId, string folioTexto)
        {
            // The list is cleared first so movements of the previously opened shift do not remain.
            MovimientosDelTurnoList.Clear();

            List<MovimientoCaja> movsEnTurno;
            try
            {
                // Movements come from the database, ordered oldest first.
                movsEnTurno = MovimientoCajaDB.LoadPorCorteCajaId(turnoId)
                    .OrderBy(m => m.FechaHora)
                    .ToList();
            }
            catch (Exception ex)
            {
                PosLogger.Warn("Graficas.AbrirHistorialMovimientos", ex.Message);
                // If the load throws, the message is logged and the movements already held in
                // memory for the same shift are used, in the same order.
                movsEnTurno = _movimientos.Where(m => m.CorteCajaId == turnoId).OrderBy(m => m.FechaHora).ToList();
            }

            foreach (var mov in movsEnTurno)
            {
                MovimientosDelTurnoList.Add(mov);
            }

            MovimientosModalTitle.Text = $"Movimientos del {folioTexto}";
            MovimientosTurnoGrid.ItemsSource = MovimientosDelTurnoList;
            MovimientosOverlay.Visibility = Visibility.Visible;
        }

        private void CloseMovimientosOverlay_Click(object sender, RoutedEventArgs e)
        {
            // Collapsing only hides the overlay; the list stays filled until the next open clears
            // it.
            MovimientosOverlay.Visibility = Visibility.Collapsed;
        }

        private void ActualizarEstiloBotonPeriodo(Button btn, bool selected)
        {
            if (selected)
            {
                // Resource references make selected buttons follow theme changes.
                btn.SetResourceReference(Button.BackgroundProperty, "ThemeSurfaceBackground");
                btn.SetResourceReference(Button.ForegroundProperty, "ThemeTextForeground");
            }
            else
            {
                // Setting a fixed Transparent value replaces any resource reference on Background,
                // so the next selection must set the reference again.
                btn.Background = Brushes.Transparent;
                btn.SetResourceReference(Button.ForegroundProperty, "ThemeMutedForeground");
            }
        }

        private void ActualizarEstiloBotonSidebar(Button btn, bool selected)
        {
            if (selected)
            {
                btn.SetResourceReference(Button.BackgroundProperty, "ThemeInputBackground");
                btn.SetResourceReference(Button.ForegroundProperty, "ThemeAccent");
            }
            else
            {
                btn.Background = Brushes.Transparent;
                btn.SetResourceReference(Button.ForegroundProperty, "ThemeTextForeground");
            }
        }

        // Color del texto de los ejes X e Y (#1C1C1E) para máximo contraste
        private SKColor ObtenerColorTextoEje()
        {
            // The axis text colour is fixed and does not follow the theme resources used by the
            // buttons.
            return new SKColor(0x1C, 0x1C, 0x1E); // #1C1C1E
        }

        private void NotifyChartProperties()
        {
            // Raising these three notifications after the chart properties are replaced makes
            // bindings read the new series and axes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeriesPrincipal)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EjesXPrincipal)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EjesYPrincipal)));
        }

        private static IEnumerable<(string Producto, int Cantidad)> ParseLegacySummary(string? summary)
        {
            if (string.IsNullOrWhiteSpace(summary))
            {
                yield break;
            }

            // Entries are split on commas and trimmed, and empty entries are dropped.
            foreach (var part in summary.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The lazy group captures the name, then whitespace, an "x" or "X" and trailing
                // digits, so "Pan dulce x3" gives ("Pan dulce", 3).
                var match = Regex.Match(part, @"^(.*?)\s+x(\d+)$", RegexOptions.IgnoreCase);
                // A count too large for int fails TryParse and falls through to the default below.
                if (match.Success && int.TryParse(match.Groups[2].Value, out var qty))
                {
                    yield return (match.Groups[1].Value.Trim(), qty);
                    continue;
                }

                // Any other entry counts as one unit named by the whole text, so "Pan dulce" gives
                // ("Pan dulce", 1).
                yield return (part.Trim(), 1);
            }
        }
    }

    /// <summary>
    /// Posicion is the 1-based rank, and Cantidad is decimal because itemised quantities are summed
    /// as decimals.
    /// </summary>
    public sealed record TopProductoItem(int Posicion, string Nombre, decimal Cantidad, decimal Ingreso);
}
