/*
 * Opens the cash drawer by sending a fixed raw byte command to a printer, taken from the argument
 * or, when that is blank, from the saved configuration. It first rejects a printer that
 * RawPrinterHelper does not accept as physical, then asks TicketService for the printer's state. A
 * not-ready state fails, while a warning is kept in error and the command is still sent. Every
 * failure, exceptions included, comes back as false with a message instead of being thrown.
 */
using System.Runtime.InteropServices;

namespace Punto_de_Venta.Servicios;

public static class CajonService
{
    /// <summary>
    /// Convenience overload that discards the error message.
    /// </summary>
    public static bool AbrirCajon(string? nombreImpresora = null) => AbrirCajon(out _, nombreImpresora);

    public static bool AbrirCajon(out string error, string? nombreImpresora = null)
    {
        error = string.Empty;
        try
        {
            var impresoraDestino = nombreImpresora;
            if (string.IsNullOrWhiteSpace(impresoraDestino))
                impresoraDestino = AppConfig.Load(false).ImpresoraSeleccionada;

            if (!RawPrinterHelper.EsImpresoraFisicaValida(impresoraDestino))
            {
                error = "No hay una impresora fisica configurada para el cajon de dinero.";
                return false;
            }

            // Secuencia estándar ESC/POS para abrir cajón de dinero (pin 2 y pin 5)
            // ESC p 0 25 250 | ESC p 1 25 250
            var (listaParaImprimir, esAdvertencia, mensajeEstado) = TicketService.VerificarEstadoImpresora(impresoraDestino);
            if (!listaParaImprimir)
            {
                error = mensajeEstado;
                PosLogger.Warn("CajonService.AbrirCajon", error);
                return false;
            }

            // A warning does not stop the command; if sending then fails, this warning text stays
            // as the error instead of the generic message.
            if (esAdvertencia)
            {
                error = mensajeEstado;
                PosLogger.Warn("CajonService.AbrirCajon.AdvertenciaImpresora", error);
            }

            byte[] drawerCommand = new byte[] { 27, 112, 0, 25, 250, 27, 112, 1, 25, 250 };
            if (!RawPrinterHelper.SendBytesToPrinter(impresoraDestino, drawerCommand, "Apertura Cajon POS"))
            {
                if (string.IsNullOrEmpty(error))
                    error = $"No se pudo enviar el pulso de apertura de cajon a '{impresoraDestino}'.";
                PosLogger.Warn("CajonService.AbrirCajon", error);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            PosLogger.Error("CajonService.AbrirCajon", ex, "Impresora=" + nombreImpresora);
            return false;
        }
    }
}
