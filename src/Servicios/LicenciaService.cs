namespace Punto_de_Venta.Servicios;

/// <summary>
/// The Premium licence: a one-time activation that the licence server links to this PC. The
/// program is Premium only while the server has confirmed this machine in this run; nothing
/// else (no key, file or setting) turns it on.
/// </summary>
public static class LicenciaService
{
    private static bool _confirmadaPorServidor;

    public static bool EsPremium() => _confirmadaPorServidor;

    /// <summary>Asks the licence server about this PC. Null when there is no answer.</summary>
    public static async Task<bool?> VerificarEnNubeAsync()
    {
        try
        {
            bool? respuesta = await ServidorLicencias.ConsultarAsync(Environment.MachineName).ConfigureAwait(false);
            if (respuesta != null)
                _confirmadaPorServidor = respuesta.Value;
            return respuesta;
        }
        catch (Exception ex)
        {
            PosLogger.Warn("LicenciaService.VerificarEnNubeAsync", ex);
            return null;
        }
    }

    /// <summary>Tells that the function is Premium and, if the user wants, opens the activation view.</summary>
    public static void MostrarMensajePremium(string funcion)
    {
        var respuesta = Vistas.CustomMessageBox.Show(
            $"\"{funcion}\" es una funcion de la version Premium.\n\n¿Deseas ver como activarla?",
            "Version Premium", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
        if (respuesta == System.Windows.MessageBoxResult.Yes)
            MainWindow.NavegarAActivacion();
    }
}
