/*
 * Builds a PDF financial report for a date range from the given sales, register cuts (cortes) and
 * cash movements, and writes it to filePath. Summary totals and a per-product ranking are computed
 * first. A QuestPDF document is then laid out in a fixed order: summary cards, an optional chart
 * image, a table of register cuts, and the top products by revenue. The method catches no
 * exceptions, so any failure while generating or writing the file reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.WPF;
using Microsoft.Win32;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Vistas;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace Punto_de_Venta
{
    public partial class Graficas : UserControl, System.ComponentModel.INotifyPropertyChanged, IManejadorEscape
    {
        // 👇 AQUÍ ESTÁ LA FUNCIÓN PDF 👇
        private void GenerarPdfReporteGlobal(string filePath, DateTime start, DateTime end, List<Venta> sales, List<CorteCaja> cortes, List<MovimientoCaja> movimientos, byte[]? chartImage)
        {
            // es-MX formatting sets the currency symbol and separators for every "C2" amount and
            // for the dates passed this culture.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
            // Both totals cover every sale, including ones sold on credit ("Fiado"), so the Venta
            // Total card can be larger than the cash actually received.
            var tVentas = sales.Sum(s => s.Total);
            var tGanancia = sales.Sum(s => s.GananciaTotal);

            // A movement counts as an expense when its Tipo is "Salida" or "Gasto", ignoring case;
            // any other Tipo is left out of both expense and inflow totals.
            var fGastos = movimientos.Where(m => m.Tipo.Equals("Salida", StringComparison.OrdinalIgnoreCase) || m.Tipo.Equals("Gasto", StringComparison.OrdinalIgnoreCase)).ToList();
            var tGastos = fGastos.Sum(m => m.Monto);
            // Manual cash inflows are movements of type "Entrada" or "Abono", ignoring case.
            var tEntCajaManual = movimientos.Where(m => m.Tipo.Equals("Entrada", StringComparison.OrdinalIgnoreCase) || m.Tipo.Equals("Abono", StringComparison.OrdinalIgnoreCase)).Sum(m => m.Monto);
            // A sale counts as cash only if neither its Estado nor its MetodoPago is "Fiado", so
            // credit sales stay out of the balance.
            var tVentasCaja = sales.Where(s => !string.Equals(s.Estado, "Fiado", StringComparison.OrdinalIgnoreCase) && !string.Equals(s.MetodoPago, "Fiado", StringComparison.OrdinalIgnoreCase)).Sum(s => s.Total);
            // Example: cash sales 1000, inflows 200 and expenses 150 give a net balance of 1050.
            var balanceNeto = (tVentasCaja + tEntCajaManual) - tGastos;

            // Product names are compared ignoring case, so "Coca" and "coca" are merged under the
            // spelling seen first.
            var dT = new Dictionary<string, (decimal Cant, decimal Total)>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in sales)
            {
                // Sales with detail lines are aggregated from those lines; sales without them fall
                // back to the parsed ProductosResumen text.
                if (v.Productos.Count > 0)
                {
                    foreach (var d in v.Productos)
                    {
                        // For a name not seen before, GetValueOrDefault yields (0, 0). Revenue
                        // adds Precio × Cantidad, so 2 units at 15.50 add 31.00.
                        var c = dT.GetValueOrDefault(d.Nombre); dT[d.Nombre] = (c.Cant + d.Cantidad, c.Total + (d.Precio * d.Cantidad));
                    }
                }
                else
                {
                    foreach (var i in ParseLegacySummary(v.ProductosResumen))
                    {
                        // Only the quantity grows here. A product that appears only in
                        // summary-text sales keeps a revenue of 0, so it ranks below any product
                        // with revenue.
                        var c = dT.GetValueOrDefault(i.Producto); dT[i.Producto] = (c.Cant + i.Cantidad, c.Total);
                    }
                }
            }
            // Products are ranked by revenue, with ties broken by quantity, and at most ten are
            // kept.
            var topList = dT.OrderByDescending(x => x.Value.Total).ThenByDescending(x => x.Value.Cant).Take(10).ToList();

            // The single page definition flows onto as many A4 pages as the content needs.
            // GeneratePdf renders the document and writes it to filePath.
            QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Segoe UI"));

                    page.Header().Column(col =>
                    {
                        col.Item().Text("REPORTE FINANCIERO GLOBAL").FontSize(18).SemiBold().FontColor(Colors.Blue.Darken2);
                        // A single date is shown when start and end fall on the same calendar day;
                        // otherwise both ends of the range are shown.
                        var periodStr = start.Date == end.Date ? start.ToString("dd/MM/yyyy", culture) : $"{start:dd/MM/yyyy} al {end:dd/MM/yyyy}";
                        col.Item().Text($"Periodo Analizado: {periodStr}").FontSize(11).FontColor(Colors.Grey.Darken2);
                        col.Item().PaddingVertical(5).LineHorizontal(1f).LineColor(Colors.Grey.Lighten2);
                    });

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.Spacing(10);
                            // The four RelativeItem cards share the row width equally, with 10
                            // points of spacing between them.
                            row.RelativeItem().Background(Colors.Blue.Lighten5).Padding(10).Column(c => { c.Item().Text("Venta Total").FontSize(10).FontColor(Colors.Grey.Darken2); c.Item().Text(tVentas.ToString("C2", culture)).FontSize(14).Bold().FontColor(Colors.Blue.Darken2); });
                            row.RelativeItem().Background(Colors.Green.Lighten5).Padding(10).Column(c => { c.Item().Text("Ganancia Bruta").FontSize(10).FontColor(Colors.Grey.Darken2); c.Item().Text(tGanancia.ToString("C2", culture)).FontSize(14).Bold().FontColor(Colors.Green.Darken2); });
                            row.RelativeItem().Background(Colors.Red.Lighten5).Padding(10).Column(c => { c.Item().Text("Gastos / Salidas").FontSize(10).FontColor(Colors.Grey.Darken2); c.Item().Text(tGastos.ToString("C2", culture)).FontSize(14).Bold().FontColor(Colors.Red.Darken2); });
                            row.RelativeItem().Background(Colors.Grey.Lighten4).Padding(10).Column(c => { c.Item().Text("Balance Neto").FontSize(10).FontColor(Colors.Grey.Darken2); c.Item().Text(balanceNeto.ToString("C2", culture)).FontSize(14).Bold().FontColor(Colors.Black); });
                        });

                        // The chart section is skipped entirely when no image bytes are supplied;
                        // otherwise the image is placed in a 240-point-high box.
                        if (chartImage != null)
                        {
                            col.Item().PaddingTop(15).Text("ANALISIS VISUAL").FontSize(12).SemiBold().FontColor(Colors.Grey.Darken3);
                            col.Item().Height(240).PaddingTop(5).Image(chartImage);
                        }

                        // The heading and the table are both omitted when there are no cuts for
                        // the period.
                        if (cortes.Any())
                        {
                            col.Item().PaddingTop(20).Text("CORTES DE CAJA (TURNOS) DEL PERIODO").FontSize(12).SemiBold().FontColor(Colors.Grey.Darken3);
                            col.Item().PaddingTop(5).Table(table =>
                            {
                                // ID and the three amount columns have fixed widths; the date
                                // column takes the remaining width.
                                table.ColumnsDefinition(c => { c.ConstantColumn(50); c.RelativeColumn(); c.ConstantColumn(80); c.ConstantColumn(80); c.ConstantColumn(80); });
                                table.Header(h => { h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("ID").SemiBold(); h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Fecha de Cierre").SemiBold(); h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Esperado").SemiBold().AlignRight(); h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Contado").SemiBold().AlignRight(); h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Diferencia").SemiBold().AlignRight(); });
                                // Cuts are listed in chronological order by FechaHora, whatever
                                // order they were passed in.
                                foreach (var corte in cortes.OrderBy(x => x.FechaHora))
                                {
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(3).Text(corte.Id.ToString());
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(3).Text(corte.FechaHora.ToString("dd/MM/yyyy hh:mm tt", culture));
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(3).Text(corte.TotalEsperado.ToString("C2", culture)).AlignRight();
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(3).Text(corte.TotalContado.ToString("C2", culture)).AlignRight();
                                    // An open shift is always blue. For a closed shift, a zero
                                    // difference is green, a surplus is orange and a shortfall is
                                    // red; for example, Diferencia -25 is red.
                                    var colorFia = string.Equals(corte.Estado, "Abierto", StringComparison.OrdinalIgnoreCase) ? Colors.Blue.Darken2 : (corte.Diferencia == 0 ? Colors.Green.Darken2 : (corte.Diferencia > 0 ? Colors.Orange.Darken2 : Colors.Red.Darken2));
                                    // An open shift shows a label instead of an amount because its
                                    // difference is not final. A zero difference reads "Exacto",
                                    // and any other value is printed as currency.
                                    var txtFia = string.Equals(corte.Estado, "Abierto", StringComparison.OrdinalIgnoreCase) ? "Turno Abierto" : (corte.Diferencia == 0 ? "Exacto" : corte.Diferencia.ToString("C2", culture));
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(3).Text(txtFia).FontColor(colorFia).Bold().AlignRight();
                                }
                            });
                        }

                        // This section is omitted when no product names were collected.
                        if (topList.Any())
                        {
                            col.Item().PaddingTop(20).Text("TOP 10 PRODUCTOS CON MAYOR INGRESO").FontSize(12).SemiBold().FontColor(Colors.Grey.Darken3);
                            col.Item().PaddingTop(5).Table(table =>
                            {
                                table.ColumnsDefinition(c => { c.ConstantColumn(30); c.RelativeColumn(); c.ConstantColumn(60); c.ConstantColumn(80); });
                                table.Header(h => { h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("#").SemiBold(); h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Producto").SemiBold(); h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Cant.").SemiBold().AlignRight(); h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Ingreso").SemiBold().AlignRight(); });
                                // count numbers the rows 1 to at most 10, following the ranking
                                // order of topList.
                                int count = 1;
                                foreach (var p in topList)
                                {
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(2).Text(count++.ToString());
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(2).Text(p.Key);
                                    // "0.###" shows up to three decimals and drops trailing zeros,
                                    // so 2.500 prints as 2.5 and 3 prints as 3.
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(2).Text(p.Value.Cant.ToString("0.###", culture)).AlignRight();
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(2).Text(p.Value.Total.ToString("C2", culture)).AlignRight();
                                }
                            });
                        }
                    });
                    // The footer uses the current local time, not the report period. The current
                    // page and total page numbers are filled in by QuestPDF when the document is
                    // rendered.
                    page.Footer().AlignCenter().Text(x => { x.Span("Generado el: " + DateTime.Now.ToString("dd/MM/yyyy hh:mm tt", culture) + "  |  Pagina "); x.CurrentPageNumber(); x.Span(" de "); x.TotalPages(); });
                });
            }).GeneratePdf(filePath);
        }
    }
}
