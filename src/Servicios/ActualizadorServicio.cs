/*
 * Checks a GitHub release source for a newer version with Velopack and downloads it in the
 * background, then asks the user on the UI thread whether to restart now. Nothing happens when the
 * app is not running from a Velopack install. If the user confirms, the update is applied and the
 * app restarts. Otherwise it is queued to apply silently once the process exits, with no restart.
 * Every exception is swallowed, so callers never see a failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Punto_de_Venta.Vistas;
using Velopack;
using Velopack.Sources;

namespace Punto_de_Venta.Servicios;
public static class ActualizadorServicio
{
    private const string RepoUrl = "https://github.com/privivan/POS_Miscelanea_Taltevio";
    private const int SegundosAvisoActualizacion = 15;

    public static async Task EjecutarActualizacionSilenciosaAsync()
    {
        try
        {
            GithubSource source = new GithubSource(RepoUrl, null, false);
            UpdateManager updateManager = new UpdateManager(source, null, null);
            // Skips the whole check when the app is not running from a Velopack installation.
            if (updateManager.IsInstalled)
            {
                UpdateInfo updateInfo = await updateManager.CheckForUpdatesAsync().ConfigureAwait(continueOnCapturedContext: false);
                // A null result means there is no newer release.
                if (updateInfo != null)
                {
                    // With ConfigureAwait(false), the code after this may run off the UI thread,
                    // so the dialog below is sent through the dispatcher.
                    await updateManager.DownloadUpdatesAsync(updateInfo, null, default(System.Threading.CancellationToken)).ConfigureAwait(continueOnCapturedContext: false);
                    // La descarga en segundo plano es transparente, pero el reinicio
                    // y aplicación de la actualización requieren confirmación del usuario.
                    string version = updateInfo.TargetFullRelease.Version.ToString();
                    // Stays false when there is no dispatcher or it is shutting down, so the
                    // update is deferred rather than forcing a restart.
                    bool actualizarAhora = false;

                    Dispatcher? uiDispatcher = Application.Current?.Dispatcher;
                    if (uiDispatcher is not null && !uiDispatcher.HasShutdownStarted)
                    {
                        actualizarAhora = await uiDispatcher.InvokeAsync(() =>
                        {
                            var aviso = new ActualizacionModal(version, SegundosAvisoActualizacion);
                            Window? ventanaPrincipal = Application.Current?.MainWindow;
                            // WPF throws if Owner is set to a window that has not been shown, so
                            // ownership is set only when the main window is loaded and visible.
                            if (ventanaPrincipal is not null && ventanaPrincipal.IsLoaded && ventanaPrincipal.IsVisible)
                            {
                                aviso.Owner = ventanaPrincipal;
                            }
                            // Both the dialog result and the modal's own flag must be true; any
                            // other way of closing it defers the update.
                            return (aviso.ShowDialog() == true) && aviso.ActualizarAhora;
                        });
                    }

                    if (actualizarAhora)
                    {
                        updateManager.ApplyUpdatesAndRestart((VelopackAsset)updateInfo);
                    }
                    else
                    {
                        // The update is applied after the app exits on its own, without
                        // relaunching it.
                        updateManager.WaitExitThenApplyUpdates((VelopackAsset)updateInfo, silent: true, restart: false);
                    }
                }
            }
        }
        catch (Exception) { /* Fallo silencioso */ }
    }
}
