/*
 * Turns sales and shift cuts into fixed-width plain-text tickets, then sends them to a Windows
 * printer or writes them to a text file. GenerarTextoTicket builds the sale text from the business
 * configuration, licence tier and UI language, and GuardarCopiaDigital saves that text under the
 * database folder. ImprimirFisico passes the text to ImprimirTextoFisico. That method validates
 * the printer name and asks VerificarEstadoImpresora about installation and queue state. It then
 * draws the lines in a monospaced font through PrintDocument. Column width comes from
 * AnchoTicketCaracteres, with 32 used whenever that is zero or negative.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Servicios;

public static class TicketService
{
    /// <summary>
    /// Computed on each access from DatabaseHelper.DbFolder, so the ticket folder always sits
    /// beside the current database folder.
    /// </summary>
    private static string TicketsFolder => Path.Combine(DatabaseHelper.DbFolder, "Tickets");

    /// <summary>
    /// Most lines are centred, padded or cut to the configured width, but AlinearDerecha never
    /// cuts, so a long total or payment line can exceed it. pagoCon is printed only for
    /// single-method sales; cambio is printed for those and for mixed ones, and neither is printed
    /// for credit sales.
    /// </summary>
    public static string GenerarTextoTicket(Venta venta, IEnumerable<DetalleVenta> items, decimal pagoCon, decimal cambio, AppConfig config)
    {
        var sb = new StringBuilder();
        // Amounts use es-MX formatting whatever the UI language, so English tickets keep the same
        // number and currency format.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("es-MX");

        int anchoCaracteres = config.AnchoTicketCaracteres > 0 ? config.AnchoTicketCaracteres : 32;

        // Encabezado (usa la configuración del negocio)
        if (!string.IsNullOrWhiteSpace(config.NombreNegocio))
            sb.AppendLine(CentrarTexto(config.NombreNegocio.Trim(), anchoCaracteres));
        // Business line and address are printed only under a premium licence; the business name is
        // printed for every tier.
        if (LicenciaService.EsPremium())
        {
            if (!string.IsNullOrWhiteSpace(config.GiroNegocio))
                sb.AppendLine(CentrarTexto(config.GiroNegocio.Trim(), anchoCaracteres));
            if (!string.IsNullOrWhiteSpace(config.DireccionNegocio))
                sb.AppendLine(CentrarTexto(config.DireccionNegocio.Trim(), anchoCaracteres));
        }

        bool isEnglish = IdiomaService.EsIngles();
        sb.AppendLine(new string('-', anchoCaracteres));
        sb.AppendLine($"{(isEnglish ? "Receipt" : "Folio")}: #{venta.Id}");
        sb.AppendLine($"{(isEnglish ? "Date" : "Fecha")}: {venta.FechaHora:dd/MM/yyyy hh:mm tt}");
        // The stored method goes through TraducirTexto first. The comparisons below then map any
        // known Spanish method name still left after that call.
        string metodoPagoTexto = isEnglish ? IdiomaService.TraducirTexto(venta.MetodoPago) : venta.MetodoPago;
        if (isEnglish && string.Equals(metodoPagoTexto, "Efectivo", StringComparison.OrdinalIgnoreCase)) metodoPagoTexto = "Cash";
        else if (isEnglish && string.Equals(metodoPagoTexto, "Tarjeta", StringComparison.OrdinalIgnoreCase)) metodoPagoTexto = "Card";
        else if (isEnglish && string.Equals(metodoPagoTexto, "Transferencia", StringComparison.OrdinalIgnoreCase)) metodoPagoTexto = "Transfer";
        else if (isEnglish && string.Equals(metodoPagoTexto, "Mixto", StringComparison.OrdinalIgnoreCase)) metodoPagoTexto = "Mixed";
        else if (isEnglish && string.Equals(metodoPagoTexto, "Fiado", StringComparison.OrdinalIgnoreCase)) metodoPagoTexto = "Credit";
        sb.AppendLine($"{(isEnglish ? "Method" : "Metodo")}: {metodoPagoTexto}");
        sb.AppendLine(new string('-', anchoCaracteres));

        if (isEnglish)
        {
            // The wider column header is used from 42 columns up; narrower tickets get the short
            // labels.
            if (anchoCaracteres >= 42)
                sb.AppendLine("QTY  DESCRIPTION            PRICE   AMOUNT");
            else
                sb.AppendLine("QTY DESCRIPTION     PRICE AMOUNT");
        }
        else
        {
            if (anchoCaracteres >= 42)
                sb.AppendLine("CANT DESCRIPCION           PRECIO  IMPORTE");
            else
                sb.AppendLine("CANT DESCRIPCION  PRECIO IMPORTE");
        }
        sb.AppendLine(new string('-', anchoCaracteres));

        foreach (var item in items)
        {
            // Each item becomes one line: quantity and name on the left, and the line subtotal
            // (Precio × Cantidad) right-aligned without a currency symbol.
            string nombre = $"{item.Cantidad}x {item.Nombre}";
            decimal subtotal = item.Precio * item.Cantidad;
            string precioStr = subtotal.ToString("0.00", culture);

            // When name, price and one space overflow, the name is cut to leave a one-space gap
            // and a trailing dot. At width 32 with '34.00', a 32-character name becomes 25
            // characters plus '.', leaving 32 - 26 - 5 = 1 space.
            if (nombre.Length + precioStr.Length + 1 > anchoCaracteres)
            {
                if (nombre.Length > anchoCaracteres - precioStr.Length - 1)
                {
                    nombre = nombre.Substring(0, Math.Max(1, anchoCaracteres - precioStr.Length - 2)) + ".";
                }
            }

            // Math.Max keeps at least one space even when espacios is zero or negative, so a line
            // with an extremely long price can exceed the width.
            int espacios = anchoCaracteres - nombre.Length - precioStr.Length;
            string linea = $"{nombre}{new string(' ', Math.Max(1, espacios))}{precioStr}";
            sb.AppendLine(linea);
        }

        sb.AppendLine(new string('-', anchoCaracteres));
        // The total uses the es-MX C2 currency format, unlike the item amounts.
        sb.AppendLine(AlinearDerecha("TOTAL: " + venta.Total.ToString("C2", culture), anchoCaracteres));

        // Credit is detected from the raw MetodoPago or the sale's Estado, compared as exact
        // Spanish strings, so the translated method text above has no effect here.
        if (venta.MetodoPago == "Fiado" || venta.Estado == "Fiado")
        {
            sb.AppendLine(AlinearDerecha(isEnglish ? "ACCOUNTS RECEIVABLE (CREDIT)" : "CUENTA POR COBRAR (FIADO)", anchoCaracteres));
        }
        else if (venta.MetodoPago == "Mixto")
        {
            sb.AppendLine(AlinearDerecha(isEnglish ? "MIXED PAYMENT BREAKDOWN" : "PAGO MIXTO DESGLOSADO", anchoCaracteres));
            // Only the nonzero parts of a mixed payment are listed, followed by the change.
            if (venta.PagoEfectivo > 0) sb.AppendLine(AlinearDerecha((isEnglish ? "Cash" : "Efectivo") + ": " + venta.PagoEfectivo.ToString("C2", culture), anchoCaracteres));
            if (venta.PagoTarjeta > 0) sb.AppendLine(AlinearDerecha((isEnglish ? "Card" : "Tarjeta") + ": " + venta.PagoTarjeta.ToString("C2", culture), anchoCaracteres));
            if (venta.PagoTransferencia > 0) sb.AppendLine(AlinearDerecha("Transfer.: " + venta.PagoTransferencia.ToString("C2", culture), anchoCaracteres));
            sb.AppendLine(AlinearDerecha((isEnglish ? "CHANGE" : "CAMBIO") + ": " + cambio.ToString("C2", culture), anchoCaracteres));
        }
        else
        {
            sb.AppendLine(AlinearDerecha((isEnglish ? "PAID WITH" : "PAGO CON") + ": " + pagoCon.ToString("C2", culture), anchoCaracteres));
            sb.AppendLine(AlinearDerecha((isEnglish ? "CHANGE" : "CAMBIO") + ": " + cambio.ToString("C2", culture), anchoCaracteres));
        }

        sb.AppendLine(new string('-', anchoCaracteres));
        string mensajePie = isEnglish ? "THANK YOU FOR YOUR PURCHASE\nCome back soon" : "GRACIAS POR SU COMPRA\nVuelva pronto";
        // A custom MensajePie replaces the default footer only for premium licences, and only when
        // it is not blank.
        var mensajeFinal = LicenciaService.EsPremium()
            ? (string.IsNullOrWhiteSpace(config.MensajePie) ? mensajePie : config.MensajePie)
            : mensajePie;
        // Splitting on all three newline forms lets a footer typed with any line ending print as
        // separate centred lines.
        var lineasPie = mensajeFinal.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        foreach (var t in lineasPie)
        {
            sb.AppendLine(CentrarTexto(t.Trim(), anchoCaracteres));
        }

        // Adds blank lines at the end. ImprimirTextoFisico trims trailing newlines before drawing,
        // so these remain only in the returned text and the saved copy.
        sb.AppendLine("\n");

        return sb.ToString();
    }

    /// <summary>
    /// Reports whether printing may be attempted (Puede), whether something needs attention
    /// (Advertencia), and a Spanish message. Queue problems still return Puede true with a warning.
    /// Puede is false only for a missing configuration or a printer not found among the installed
    /// printers.
    /// </summary>
    public static (bool Puede, bool Advertencia, string Mensaje) VerificarEstadoImpresora(string printerName)
    {
        if (!EsImpresoraConfiguradaValida(printerName))
            return (false, false, "No hay una impresora configurada.");

        var nombre = printerName.Trim();
        bool instalada = false;
        // If enumerating printers throws, instalada stays false and the printer is reported as not
        // installed.
        try
        {
            foreach (string installed in PrinterSettings.InstalledPrinters)
            {
                if (string.Equals(installed, nombre, StringComparison.OrdinalIgnoreCase))
                {
                    instalada = true;
                    // Keeps the installed name's own casing for the messages and the WMI lookup,
                    // since the match above ignored case.
                    nombre = installed;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            PosLogger.Warn("TicketService.VerificarEstadoImpresora.InstalledPrinters", ex);
        }

        if (!instalada)
            return (false, true, $"La impresora '{nombre}' no se encuentra instalada en Windows.");

        try
        {
            // Backslashes and single quotes are escaped so the name can sit inside a single-quoted
            // WQL string literal.
            string nombreEscapado = nombre.Replace("\\", "\\\\").Replace("'", "\\'");
            var query = new System.Management.ObjectQuery($"SELECT WorkOffline, PrinterStatus, DetectedErrorState, PrinterState FROM Win32_Printer WHERE Name = '{nombreEscapado}'");
            // The timeout bounds how long the query can wait. An error or timeout during the query
            // ends in the catch below, and the printer is then reported as ready.
            var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromMilliseconds(1200), ReturnImmediately = true, Rewindable = false };
            using var searcher = new System.Management.ManagementObjectSearcher(new System.Management.ManagementScope(@"\\.\root\cimv2"), query, options);
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject printer in results)
            {
                using (printer)
                {
                    bool workOffline = printer["WorkOffline"] is bool wOff && wOff;
                    uint detectedState = printer["DetectedErrorState"] != null ? Convert.ToUInt32(printer["DetectedErrorState"]) : 0;
                    uint printerState = printer["PrinterState"] != null ? Convert.ToUInt32(printer["PrinterState"]) : 0;

                    // The checks run in a fixed order and the first match returns. A printer that
                    // reports both no paper and offline is therefore reported as out of paper.
                    if (detectedState == 4 || (printerState & 0x00000010) != 0) // Out of paper / No Paper
                        return (true, true, $"La impresora '{nombre}' reporta que no tiene papel.");

                    if (detectedState == 8 || (printerState & 0x00000008) != 0) // Paper jam
                        return (true, true, $"La impresora '{nombre}' tiene un atasco de papel.");

                    if (detectedState == 6 || (printerState & 0x00800000) != 0) // Door open
                        return (true, true, $"La tapa de la impresora '{nombre}' está abierta.");

                    if (workOffline || detectedState == 9 || (printerState & 0x00000080) != 0 || (printerState & 0x00001000) != 0) // Offline / Not available
                        return (true, true, $"La impresora '{nombre}' está fuera de línea (Offline) o desconectada.");

                    if (detectedState == 10 || detectedState == 11 || (printerState & 0x00000002) != 0) // General Error
                        return (true, true, $"La impresora '{nombre}' reporta un estado de error en la cola de Windows.");
                }
            }
        }
        catch (Exception ex)
        {
            PosLogger.Warn("TicketService.VerificarEstadoImpresora.WMI", ex);
        }

        // Reached when WMI returned no matching rows, none of the rows matched a problem, or the
        // query failed.
        return (true, false, $"Impresora lista: {nombre}");
    }

    public static void GuardarCopiaDigital(Venta venta, IEnumerable<DetalleVenta> items, decimal pagoCon, decimal cambio, AppConfig config)
    {
        try
        {
            // CreateDirectory does nothing when the folder exists. The file for a given sale Id is
            // overwritten on every call.
            Directory.CreateDirectory(TicketsFolder);
            
            // Guardar en formato de texto para máxima fidelidad con la impresora
            string textTicket = GenerarTextoTicket(venta, items, pagoCon, cambio, config);
            string textFile = Path.Combine(TicketsFolder, $"Ticket_{venta.Id}.txt");
            File.WriteAllText(textFile, textTicket, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // Any failure is only logged, so saving the copy never throws to the caller.
            PosLogger.Warn("TicketService.GuardarCopiaDigital", ex);
        }
    }

    /// <summary>
    /// Treats a blank name, a name starting with '(' and any name containing 'Ninguna' or 'None'
    /// (case-insensitive) as no printer configured.
    /// </summary>
    public static bool EsImpresoraConfiguradaValida(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return false;
        var valor = printerName.Trim();
        return !valor.StartsWith("(", StringComparison.Ordinal)
               && !valor.Contains("Ninguna", StringComparison.OrdinalIgnoreCase)
               && !valor.Contains("None", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overload for callers that don't need the warning or error text.
    /// </summary>
    public static bool ImprimirFisico(Venta venta, IEnumerable<DetalleVenta> items, decimal pagoCon, decimal cambio, AppConfig config)
    {
        return ImprimirFisico(venta, items, pagoCon, cambio, config, out _);
    }

    /// <summary>
    /// Returns false without building the text when no printer is configured. Otherwise both the
    /// result and the message come from ImprimirTextoFisico.
    /// </summary>
    public static bool ImprimirFisico(
        Venta venta,
        IEnumerable<DetalleVenta> items,
        decimal pagoCon,
        decimal cambio,
        AppConfig config,
        out string advertenciaOError)
    {
        advertenciaOError = string.Empty;
        if (!EsImpresoraConfiguradaValida(config.ImpresoraSeleccionada))
        {
            advertenciaOError = "No hay una impresora configurada.";
            return false;
        }

        var textoTicket = GenerarTextoTicket(venta, items, pagoCon, cambio, config);
        return ImprimirTextoFisico(config.ImpresoraSeleccionada, textoTicket, out advertenciaOError, config.AnchoTicketCaracteres);
    }

    /// <summary>
    /// Returns true once PrintDocument.Print completes without throwing. error can still hold a
    /// queue warning then, so true with a non-empty error means the ticket was sent despite a
    /// reported problem.
    /// </summary>
    public static bool ImprimirTextoFisico(string printerName, string textoTicket, out string error, int anchoCaracteresConfig = 0)
    {
        error = string.Empty;
        if (!EsImpresoraConfiguradaValida(printerName))
        {
            error = "No hay una impresora configurada.";
            return false;
        }

        var estado = VerificarEstadoImpresora(printerName);
        if (!estado.Puede)
        {
            error = estado.Mensaje;
            PosLogger.Warn("TicketService.ImprimirTextoFisico", error);
            return false;
        }

        if (estado.Advertencia)
        {
            error = estado.Mensaje;
            PosLogger.Warn("TicketService.ImprimirTextoFisico.AdvertenciaCola", estado.Mensaje);
        }

        try
        {
            // Line endings are normalised to '\n' and trailing ones removed, so only content lines
            // are drawn. Null or empty text gives zero lines.
            var lineasFuente = (textoTicket ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
            var lineas = string.IsNullOrEmpty(lineasFuente) ? Array.Empty<string>() : lineasFuente.Split('\n');
            // Captured by the PrintPage handler below, which advances it across pages so each page
            // resumes where the previous one stopped.
            int indiceLinea = 0;

            // Rollo de 58 mm cuando el ancho es de 32 columnas o menos; en otro caso, 80 mm.
            int anchoCaracteres = anchoCaracteresConfig > 0 ? anchoCaracteresConfig : (AppConfig.Load(forzarLectura: false).AnchoTicketCaracteres > 0 ? AppConfig.Load(forzarLectura: false).AnchoTicketCaracteres : 32);
            bool esRollo58mm = anchoCaracteres <= 32;
            // PaperSize takes hundredths of an inch: 228 is about 58 mm and 315 about 80 mm. The
            // printable targets, 188 and 283, are in the same unit.
            int anchoPapelHundredths = esRollo58mm ? 228 : 315;
            float anchoImprimibleObjetivo = esRollo58mm ? 188f : 283f;

            using var printDoc = new PrintDocument();
            printDoc.PrintController = new StandardPrintController();
            printDoc.OriginAtMargins = false;
            printDoc.PrinterSettings.PrinterName = printerName.Trim();

            try
            {
                printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                // Si el driver acepta el tamaño, se documenta 58 o 80 mm según el ancho configurado.
                var paper = printDoc.DefaultPageSettings.PaperSize;
                // The driver's paper is replaced only when it is missing or larger than 3.5 × 9.5
                // inches, as a sheet size such as Letter is. Smaller roll sizes reported by the
                // driver are kept.
                if (paper == null || paper.Width > 350 || paper.Height > 950)
                {
                    // The height fits every line at 14 hundredths plus three lines of slack, and
                    // never goes under 1.4 inches: 30 lines give 33 × 14 = 462.
                    int heightUnits = Math.Max(140, (int)Math.Ceiling((lineas.Length + 3) * 14f));
                    printDoc.DefaultPageSettings.PaperSize = new PaperSize("TicketPOS", anchoPapelHundredths, heightUnits);
                }
            }
            catch (Exception ex)
            {
                // Page-setting errors are only logged, and printing goes on with whatever the
                // driver already has.
                PosLogger.Warn("TicketService.ImprimirTextoFisico.PaperSize", ex);
            }

            printDoc.PrintPage += (sender, e) =>
            {
                // With no graphics or no lines, nothing is drawn and the job ends after this page.
                if (e.Graphics == null || lineas.Length == 0)
                {
                    e.HasMorePages = false;
                    return;
                }

                using var fmt = new StringFormat(StringFormat.GenericTypographic)
                {
                    FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces
                };

                // A page or clip width of 40 or less is treated as unreported, and the next
                // fallback is used instead.
                float pageWidth = e.PageBounds.Width > 40 ? e.PageBounds.Width : anchoImprimibleObjetivo;
                float drawingWidth = e.Graphics.VisibleClipBounds.Width > 40 ? e.Graphics.VisibleClipBounds.Width : pageWidth;
                // Two units are left free at the right edge. A result under 120 is replaced by the
                // roll's target width.
                float printableWidth = Math.Min(anchoImprimibleObjetivo, drawingWidth) - 2f;
                if (printableWidth < 120f) printableWidth = anchoImprimibleObjetivo;

                float fontSize = esRollo58mm ? 7.75f : 8.25f;
                // A row of 'M's at the full column count has the width of any full line, since
                // Consolas is monospaced.
                string sample = new string('M', anchoCaracteres);
                var font = new Font("Consolas", fontSize, FontStyle.Regular);
                try
                {
                    // Reducción automática de seguridad: nunca permite que el render exceda el ancho útil real.
                    while (fontSize > 5.75f)
                    {
                        // Shrinks the font in 0.25 pt steps until the sample fits. The loop stops
                        // at 5.75 pt even if the text still overflows. Each font replaced here is
                        // disposed here, and the last one is disposed in finally.
                        float w = e.Graphics.MeasureString(sample, font, int.MaxValue, fmt).Width;
                        if (w <= printableWidth) break;
                        font.Dispose();
                        fontSize -= 0.25f;
                        font = new Font("Consolas", fontSize, FontStyle.Regular);
                    }

                    float lineHeight = font.GetHeight(e.Graphics) + 1.0f;
                    // Solo se reduce la fuente si la línea es más ancha que el área útil.
                    float leftX = 1.0f;
                    float topY = 2.0f;
                    // A page height of 60 or less is treated as unknown, and 3200 is used instead,
                    // giving one very long page.
                    float usableBottom = e.PageBounds.Height > 60 ? e.PageBounds.Height - 6f : 3200f;

                    while (indiceLinea < lineas.Length)
                    {
                        // Lines that would cross the bottom limit wait for the next page.
                        if (topY + lineHeight > usableBottom)
                            break;

                        e.Graphics.DrawString(lineas[indiceLinea], font, Brushes.Black, new PointF(leftX, topY), fmt);
                        topY += lineHeight;
                        indiceLinea++;
                    }

                    // Asking for another page runs this handler again, and it resumes at
                    // indiceLinea.
                    e.HasMorePages = indiceLinea < lineas.Length;
                }
                finally
                {
                    font.Dispose();
                }
            };

            printDoc.Print();
            return true;
        }
        catch (Exception ex)
        {
            // Driver and spooler exceptions come back as the message text and a false result,
            // after being logged with the printer name.
            error = ex.Message;
            PosLogger.Error("TicketService.ImprimirTextoFisico", ex, $"Impresora={printerName}");
            return false;
        }
    }

    /// <summary>
    /// Runs a fixed sample sale through GenerarTextoTicket so the current configuration, licence
    /// tier and language can be previewed without a real sale.
    /// </summary>
    public static string GenerarTicketMuestra(AppConfig config)
    {
        bool isEn = IdiomaService.EsIngles();
        var ventaDummy = new Venta { Id = 101, FechaHora = DateTime.Now, Total = 45.00m, MetodoPago = isEn ? "Cash" : "Efectivo" };
        var itemsDummy = new List<DetalleVenta>
        {
            new DetalleVenta { Nombre = isEn ? "Cola Soda 600ml" : "Refresco Coca 600", Cantidad = 1, Precio = 18.00m },
            new DetalleVenta { Nombre = isEn ? "Chokis Cookies" : "Galletas Chokis", Cantidad = 2, Precio = 17.00m }
        };
        return GenerarTextoTicket(ventaDummy, itemsDummy, 50.00m, 5.00m, config);
    }

    /// <summary>
    /// The shift's cash-cut report (ticket Z) for the thermal printer: opening and closing,
    /// float, sales by method, cash in and out, expected, counted and the difference.
    /// </summary>
    public static string GenerarTextoCorteCaja(CorteCaja corte, AppConfig config)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
        int ancho = config.AnchoTicketCaracteres > 0 ? config.AnchoTicketCaracteres : 32;
        var sb = new StringBuilder();
        // Puts the label on the left and right-aligns the amount in the remaining columns. At
        // width 32, 'Fondo inicial' (13) and '$500.00' (7) get 12 spaces between them. A label and
        // amount that together exceed the width are printed unpadded.
        void Linea(string etiqueta, decimal valor) => sb.AppendLine(etiqueta + AlinearDerecha(valor.ToString("C2", culture), ancho - etiqueta.Length));

        if (!string.IsNullOrWhiteSpace(config.NombreNegocio))
            sb.AppendLine(CentrarTexto(config.NombreNegocio.Trim(), ancho));
        sb.AppendLine(CentrarTexto("CORTE DE CAJA (Z)", ancho));
        sb.AppendLine(new string('-', ancho));
        // The shift header lines are always in Spanish, unlike the sale ticket.
        sb.AppendLine($"Turno: #{corte.Id} ({corte.Estado})");
        sb.AppendLine($"Apertura: {corte.FechaHora:dd/MM/yyyy hh:mm tt}");
        // The closing time is printed only once the shift has one.
        if (corte.FechaHoraCierre.HasValue)
            sb.AppendLine($"Cierre:   {corte.FechaHoraCierre:dd/MM/yyyy hh:mm tt}");
        sb.AppendLine(new string('-', ancho));
        Linea("Fondo inicial", corte.FondoInicial);
        Linea("Ventas efectivo", corte.VentasEfectivo);
        Linea("Ventas tarjeta", corte.VentasTarjeta);
        Linea("Ventas transf.", corte.VentasTransferencia);
        Linea("Entradas", corte.EntradasEfectivo);
        Linea("Salidas", corte.SalidasEfectivo);
        sb.AppendLine(new string('-', ancho));
        Linea("Esperado", corte.TotalEsperado);
        Linea("Contado", corte.TotalContado);
        // Diferencia comes from CorteCaja as counted minus expected, so it prints negative when
        // less cash was counted.
        Linea("Diferencia", corte.Diferencia);
        if (!string.IsNullOrWhiteSpace(corte.Observaciones))
            sb.AppendLine("Obs: " + corte.Observaciones.Trim());
        return sb.ToString();
    }

    /// <summary>
    /// Pads only on the left, by half the spare columns rounded down: 'TOTAL' at width 32 gets 13
    /// spaces. Text as long as the width or longer is cut to exactly the width.
    /// </summary>
    public static string CentrarTexto(string texto, int ancho)
    {
        if (texto.Length < ancho)
            return new string(' ', (ancho - texto.Length) / 2) + texto;
        return texto.Substring(0, ancho);
    }

    /// <summary>
    /// Pads on the left up to the width. Unlike CentrarTexto, longer text is returned whole rather
    /// than cut.
    /// </summary>
    public static string AlinearDerecha(string texto, int ancho)
    {
        if (texto.Length < ancho)
            return new string(' ', ancho - texto.Length) + texto;
        return texto;
    }
}
