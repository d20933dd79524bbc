/*
 * Exports the chart screen's data for the selected period to a PDF, but only for premium licenses.
 * It turns _currentPeriod into an inclusive date range, filters _sales, _cortes and _movimientos
 * to it, and captures the visible chart as an image. It then asks for a path and hands everything
 * to GenerarPdfReporteGlobal.
 */
using System;
using LiveChartsCore;
using Punto_de_Venta.Modelos;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Win32;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta
{
    public partial class Graficas : UserControl
    {
        private void ExportarReporteDia_Click(object sender, RoutedEventArgs e)
        {
            // Non-premium users get the premium message and nothing is exported.
            if (!LicenciaService.EsPremium())
            {
                LicenciaService.MostrarMensajePremium("Exportar Reporte de Graficas");
                return;
            }

            DateTime now = DateTime.Today;
            DateTime start = now, end = now;

            // Week means today plus the six days before it, seven days in all. Month runs from day
            // 1 to the month's last day: in a 30-day month, day 1 plus one month minus one day
            // gives day 30.
            switch (_currentPeriod)
            {
                case Period.Day:
                    start = now; end = now;
                    break;
                case Period.Week:
                    start = now.AddDays(-6); end = now;
                    break;
                case Period.Month:
                    start = new DateTime(now.Year, now.Month, 1);
                    end = start.AddMonths(1).AddDays(-1);
                    break;
                case Period.Year:
                    start = new DateTime(now.Year, 1, 1); end = now;
                    break;
                case Period.Custom:
                    start = _customStart.Date; end = _customEnd.Date;
                    break;
            }

            // Only the calendar date is compared, so time of day is ignored and both ends are
            // included.
            var filteredSales = _sales.Where(s => s.FechaHora.Date >= start && s.FechaHora.Date <= end).ToList();
            var filteredRetiros = _cortes.Where(c => c.FechaHora.Date >= start && c.FechaHora.Date <= end).ToList();
            var filteredAbonos = _movimientos.Where(m => m.FechaHora.Date >= start && m.FechaHora.Date <= end).ToList();

            // Abonos alone are not enough to export.
            if (filteredSales.Count == 0 && filteredRetiros.Count == 0)
            {
                ToastNotification.Show("No hay datos en este periodo para exportar.", ToastType.Warning);
                return;
            }

            // Stays null when neither chart view is visible.
            byte[]? chartImageBytes = null;
            if (MainChartView.Visibility == Visibility.Visible)
            {
                chartImageBytes = CapturarControlWpf(MainChartView);
            }
            else if (PieChartView.Visibility == Visibility.Visible)
            {
                chartImageBytes = CapturarControlWpf(PieChartView);
            }

            var sfd = new SaveFileDialog
            {
                Filter = "Archivo PDF (*.pdf)|*.pdf",
                FileName = $"Reporte_Financiero_{start:ddMMyyyy}_al_{end:ddMMyyyy}.pdf",
                Title = "Exportar Reporte Global a PDF"
            };

            if (sfd.ShowDialog() == true)
            {
                try
                {
                    QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
                    QuestPDF.Settings.UseSystemFonts = true;
                    GenerarPdfReporteGlobal(sfd.FileName, start, end, filteredSales, filteredRetiros, filteredAbonos, chartImageBytes);
                    ToastNotification.Show("✅ Reporte exportado a PDF exitosamente.", ToastType.Success);
                    // This is inside the try, so a failure to open the saved file shows an error
                    // toast after the success toast.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ToastNotification.Show("Error al generar el PDF: " + ex.Message, ToastType.Error);
                }
            }
        }
    }
}
