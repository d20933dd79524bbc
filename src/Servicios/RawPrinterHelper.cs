/*
 * Checks that a configured printer name is a real, installed, non-virtual printer, and sends a
 * byte array to it as one raw spooler job. SendBytesToPrinter opens the printer, starts a document
 * of data type RAW, writes every byte on a single page, then ends the page and the document and
 * closes the handle, in that order. Failures return false instead of throwing, and exceptions are
 * logged.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace Punto_de_Venta.Servicios;

/// <summary>
/// Sends raw ESC/POS bytes to a Windows printer through the spooler (winspool.drv), bypassing the
/// printer driver's rendering.
/// </summary>
public static class RawPrinterHelper
{
    /// <summary>
    /// The field order must match the native DOC_INFO_1 layout (document name, output file, data
    /// type). The Unicode strings pair with the W entry points; pOutputFile is left null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DOCINFO
    {
        public string pDocName;
        public string pOutputFile;
        public string pDataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// Matched as case-insensitive substrings, so a name like "Microsoft Print to PDF" is rejected.
    /// </summary>
    private static readonly string[] Virtuales = { "PDF", "XPS", "OneNote", "Fax", "Send To", "Enviar a" };

    /// <summary>
    /// A configured name (TicketService's rule) that is installed in Windows and is not a virtual
    /// printer (PDF, XPS, OneNote, fax), which can't take raw ESC/POS bytes.
    /// </summary>
    public static bool EsImpresoraFisicaValida(string nombreImpresora)
    {
        if (!TicketService.EsImpresoraConfiguradaValida(nombreImpresora))
            return false;
        var nombre = nombreImpresora.Trim();
        if (Virtuales.Any(v => nombre.Contains(v, StringComparison.OrdinalIgnoreCase)))
            return false;
        try
        {
            // Names are compared exactly after trimming. If enumerating installed printers throws,
            // the method logs the error and returns false.
            foreach (string instalada in PrinterSettings.InstalledPrinters)
            {
                if (string.Equals(instalada, nombre, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (Exception ex)
        {
            PosLogger.Warn("RawPrinterHelper.EsImpresoraFisicaValida", ex);
        }
        return false;
    }

    public static bool SendBytesToPrinter(string nombreImpresora, byte[] datos, string nombreDocumento)
    {
        if (string.IsNullOrWhiteSpace(nombreImpresora) || datos == null || datos.Length == 0)
            return false;
        IntPtr hPrinter = IntPtr.Zero;
        try
        {
            // If the open fails, hPrinter stays at zero, so the finally block skips ClosePrinter.
            if (!OpenPrinter(nombreImpresora.Trim(), out hPrinter, IntPtr.Zero))
                return false;
            var doc = new DOCINFO { pDocName = nombreDocumento, pDataType = "RAW" };
            // Level 1 tells the spooler to read doc as DOC_INFO_1.
            if (!StartDocPrinter(hPrinter, 1, doc))
                return false;
            bool ok = false;
            if (StartPagePrinter(hPrinter))
            {
                // A partial write counts as failure: 100 of 120 bytes returns false.
                ok = WritePrinter(hPrinter, datos, datos.Length, out int escritos) && escritos == datos.Length;
                // The page and document are closed even after a failed write, so the job does not
                // stay open. Their results are ignored.
                EndPagePrinter(hPrinter);
            }
            EndDocPrinter(hPrinter);
            return ok;
        }
        catch (Exception ex)
        {
            PosLogger.Warn("RawPrinterHelper.SendBytesToPrinter", ex);
            return false;
        }
        finally
        {
            if (hPrinter != IntPtr.Zero)
                ClosePrinter(hPrinter);
        }
    }
}
