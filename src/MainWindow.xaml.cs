/*
 * Hosts the main window of a point-of-sale desktop app. The window has a dashboard whose buttons
 * and digit keys open cached UserControl views in one content area, and Escape or the view's own
 * escape handler leads back to the dashboard. Around that navigation it runs a standby screen
 * driven by an inactivity timer and a global input hook, a clock that also re-checks for cash
 * shifts left open on earlier days, and license gating that changes labels and blocks premium
 * features. Three overlays handle bulk product import from Excel or CSV (with a preview that can
 * be rebuilt through Gemini normalization) and export to QuestPDF documents or Excel/CSV tables. A
 * background loop makes local and optional Google Drive backups on an interval, and closing is
 * held back until a final backup has been attempted. InstanciaActual gives static callers the live
 * window, and the view cache keyed by type name is how the license, stock and refresh methods
 * reach views that are already open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Colors = QuestPDF.Helpers.Colors;

namespace Punto_de_Venta
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor to the most recently created window and read by
        /// NavegarAActivacion; null until a MainWindow has been constructed.
        /// </summary>
        public static MainWindow? InstanciaActual { get; private set; }

        /// <summary>
        /// Holds one view instance per type name, created on the first AbrirVista call and kept for
        /// the window's lifetime, so a view keeps its state between visits. Keys are
        /// typeof(T).Name, which is why lookups elsewhere in this class use literal names such as
        /// "Inventario" and "Cobro"; renaming a view class changes its key.
        /// </summary>
        private readonly Dictionary<string, UserControl> _vistasCache = new();
        /// <summary>
        /// Controls the background backup loop: its token is checked by the loop condition and is
        /// also passed to the ten-second Task.Delay.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _ctsAutoBackup = new();
        /// <summary>
        /// Static next-due time for the automatic backup. ReiniciarTemporizadorRespaldo writes it
        /// and the background loop reads it every ten seconds; it is DateTime.MinValue until the
        /// first reschedule.
        /// </summary>
        private static DateTime _proximoRespaldoAuto = DateTime.MinValue;
        /// <summary>
        /// Ticks once a second to refresh the header clock and to detect a change of day.
        /// </summary>
        private readonly DispatcherTimer _clockTimer;
        /// <summary>
        /// Set by the first close request when the shutdown sequence starts; later close requests
        /// and queued UI callbacks check it and then do nothing.
        /// </summary>
        private bool _isShuttingDown;
        /// <summary>
        /// Becomes true only after the closing backup has been attempted, and MainWindow_Closing
        /// lets the window close only once it is set.
        /// </summary>
        private bool _backupCierreCompletado;
        /// <summary>
        /// Anchor for the mouse-move threshold. Only a move of more than 5 units away from this
        /// point counts as activity, and the anchor moves only when that happens.
        /// </summary>
        private Point _lastMousePosition;
        /// <summary>
        /// True only when the config enables standby with a positive minute count; every restart of
        /// _inactivityTimer is gated on it.
        /// </summary>
        private bool _reposoHabilitado;
        /// <summary>
        /// Stopped when standby shows and restarted by counted input, so a Tick means the whole
        /// interval passed with no counted input.
        /// </summary>
        private DispatcherTimer? _inactivityTimer;
        /// <summary>
        /// Refreshes the standby clock every second, and runs only while the standby overlay is
        /// visible.
        /// </summary>
        private DispatcherTimer? _standbyClockTimer;
        /// <summary>
        /// Business name shown in the header. It is cached so AbrirVista and RegresarAlMenu can
        /// rebuild the title without reloading the config.
        /// </summary>
        private string _nombreNegocioActual = "Punto de Venta";
        /// <summary>
        /// Untranslated title of the open view, empty on the dashboard; ActualizarNombreNegocioEnUI
        /// translates it when rebuilding the header.
        /// </summary>
        private string _vistaActualTitulo = string.Empty;
        /// <summary>
        /// Starts at today, so the first clock tick does not repeat the pending-shift check that
        /// MainWindow_Loaded already makes.
        /// </summary>
        private DateTime _ultimoDiaVerificadoTurno = DateTime.Today;

        // --- MIGRACION MASIVA DESDE EXCEL / CSV ---
        private string _archivoImportacionActual = string.Empty;
        /// <summary>
        /// Last preview result. The summary labels and the confirm button both read it, and
        /// BtnConfirmarImportacion passes it unchanged to ConfirmarImportacion, so what gets saved
        /// is what was last previewed.
        /// </summary>
        private ResultadoPreviewImportacion _previewImportacionActual = new();
        /// <summary>
        /// False while the mode combo is reset in code, so the SelectionChanged handler does not
        /// build a preview before the file path and IA state are in place.
        /// </summary>
        private bool _previewImportacionInicializado;

        /// <summary>
        /// When true, previews are rebuilt from _itemsNormalizadosIA instead of re-reading the
        /// file; it is reset whenever a new file is chosen.
        /// </summary>
        private bool _normalizadoConIA;
        /// <summary>
        /// Rows returned by the IA normalizer, each with its source row number and origin text.
        /// They are kept so a mode change can be re-evaluated without calling the service again.
        /// </summary>
        private List<(int Fila, Producto Producto, string Origen)>? _itemsNormalizadosIA;
        /// <summary>
        /// Token source for the running normalization. It is replaced on each run, and cancelled
        /// and cleared when the preview overlay closes.
        /// </summary>
        private System.Threading.CancellationTokenSource? _normalizacionIaCts;

        /// <summary>
        /// Hides the daily assistant note five seconds after it appears; a new timer replaces it
        /// each time the note is shown.
        /// </summary>
        private DispatcherTimer? _timerNotaAsistente;
        /// <summary>
        /// Limits the daily-note check to once per window session, since ActualizarEstadoLicenciaUI
        /// runs again on every language change and on the cloud license check.
        /// </summary>
        private bool _notaDiariaVerificadaEnSesion;

        /// <summary>
        /// Order matters in the constructor. InitializeComponent must run before any named element
        /// is touched, and both standby timers must exist before ActualizarConfiguracionReposo sets
        /// the interval. The QuestPDF settings are set before any export can build a document, and
        /// the backup loop starts before the window is shown.
        /// </summary>
        public MainWindow()
        {
            InstanciaActual = this;
            InitializeComponent();
            try
            {
                // Cargar icono explícitamente al objeto Window para evitar ambigüedades entre Window.Icon y System.Drawing.Icon en WinForms
                this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Imagenes/GARVIVEX_icono.ico"));
            }
            catch
            {
            }
            
            // Schedules the first backup one interval from now and starts the polling loop on a
            // pool thread.
            IniciarRespaldoAutomaticoSilencioso();

            // The pending-shift warning, the customer display and the first-run guide wait for
            // Loaded, so this window already exists on screen as the owner of their dialogs.
            Loaded += new RoutedEventHandler(MainWindow_Loaded);

            // The standby clock timer is created here but only started when the standby overlay
            // appears.
            _standbyClockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _standbyClockTimer.Tick += (s, args) => ActualizarRelojReposo();

            // The inactivity timer gets its interval from ActualizarConfiguracionReposo just
            // below; without a positive minute setting it is never started.
            _inactivityTimer = new DispatcherTimer();
            _inactivityTimer.Tick += (s, args) => MostrarPantallaReposo();

            // The config is loaded once and shared by the standby settings and the header name.
            AppConfig c = AppConfig.Load(false);
            ActualizarConfiguracionReposo(c);

            // Hooks the input manager of the UI thread rather than this window's own events, so
            // input in any window on this thread also resets the inactivity countdown.
            InputManager.Current.PreProcessInput += Global_PreProcessInput;

            // Configurar licencia gratuita de QuestPDF para uso en aplicaciones desktop y habilitar fuentes del sistema
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            QuestPDF.Settings.UseSystemFonts = true;

            // Passing the already loaded config avoids a second read from disk.
            ActualizarNombreNegocioEnUI(c);

            // The timer is started only after Closing is wired, and UpdateClock is called once up
            // front so the clock text is filled before the first tick a second later.
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (_, _) => UpdateClock();
            Closing += MainWindow_Closing;
            UpdateClock();
            _clockTimer.Start();

            // Applies the license-dependent labels from the locally known state; the cloud check
            // below may refresh them again.
            ActualizarEstadoLicenciaUI();
            // While an import or export overlay is open, focus changes go through
            // MainWindow_PreviewGotKeyboardFocus.
            PreviewGotKeyboardFocus += MainWindow_PreviewGotKeyboardFocus;
            // A language change re-runs the header, license label and clock updates through
            // OnIdiomaCambiado.
            IdiomaService.IdiomaCambiado += OnIdiomaCambiado;

            // Verificar en nube en segundo plano al inicio (no bloquea al usuario)
            _ = Task.Run(async () =>
            {
                try
                {
                    // A null result means the check gave no answer, and the UI is left as it is;
                    // any other result triggers a refresh. Because of ConfigureAwait(false), the
                    // code after this await may run off the UI thread, which is why the update
                    // goes through the dispatcher.
                    bool? result = await Servicios.LicenciaService.VerificarEnNubeAsync().ConfigureAwait(false);
                    if (result == null) return;
                    // Actualizar UI en el hilo principal y además refrescar la Activacion si está en caché
                    if (!_isShuttingDown)
                    {
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        // Skips the update once the dispatcher is shutting down, since work queued
                        // to a stopped dispatcher would not run.
                        if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                        {
                            _ = dispatcher.InvokeAsync(() =>
                            {
                                // Checked again inside the callback, because a close may have
                                // started between queuing and running.
                                if (_isShuttingDown) return;
                                ActualizarEstadoLicenciaUI();
                                // Si la pantalla de Activacion está cargada, recargarla con el nuevo estado
                                if (_vistasCache.TryGetValue("Activacion", out var av) && av is Activacion a)
                                    a.ActualizarEstadoVisual();
                            });
                        }
                    }
                }
                catch (Exception ex) { PosLogger.Warn("MainWindow.VerificarEnNubeAsync", ex.Message); }
            });
        }

        /// <summary>
        /// Handler for IdiomaService.IdiomaCambiado, which may be raised on any thread. It passes
        /// null so the header reloads the config from disk.
        /// </summary>
        private void OnIdiomaCambiado(object? sender, EventArgs e)
        {
            if (_isShuttingDown) return;
            var dispatcher = this.Dispatcher;
            // Does nothing once the window or its dispatcher is shutting down.
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;

            if (dispatcher.CheckAccess())
            {
                // Estamos en el hilo de UI — ejecutar directamente, es síncrono y fiable
                ActualizarNombreNegocioEnUI(null);
                ActualizarEstadoLicenciaUI();
                UpdateClock();
            }
            else
            {
                // Estamos en un hilo secundario — encolar en el dispatcher
                _ = dispatcher.InvokeAsync(() =>
                {
                    if (_isShuttingDown) return;
                    ActualizarNombreNegocioEnUI(null);
                    ActualizarEstadoLicenciaUI();
                    UpdateClock();
                });
            }
        }

        /// <summary>
        /// Closing takes two passes. The first request cancels the close and starts
        /// EjecutarCierreSeguroAsync, which calls Close again after the backup; on that pass
        /// _backupCierreCompletado lets the close through. Requests that arrive while the backup is
        /// running are cancelled and ignored. The customer display is closed on every pass.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            PantallaClienteService.Cerrar();
            if (_backupCierreCompletado)
            {
                return;
            }

            // The close is cancelled before _isShuttingDown is checked, so repeated close clicks
            // during the backup are held too.
            e.Cancel = true;
            if (_isShuttingDown)
            {
                return;
            }

            _isShuttingDown = true;
            _ = EjecutarCierreSeguroAsync();
        }

        /// <summary>
        /// Runs the shutdown steps in order: stop the local server, write a closing backup to the
        /// configured folder, and if that throws, try again with a null path. Each step catches its
        /// own errors, so a failed step does not stop the window from closing. After the
        /// ConfigureAwait(false) await the rest may run on a pool thread, so Close is posted
        /// through the Dispatcher.
        /// </summary>
        private async Task EjecutarCierreSeguroAsync()
        {
            try { await App.DetenerServidorLocalAsync().ConfigureAwait(false); }
            catch (Exception ex) { PosLogger.Warn("MainWindow.Cierre.ServidorLocal", ex.Message); }

            try
            {
                AppConfig c = AppConfig.Load(false);
                BackupService.GenerarRespaldo("Cierre", c.RutaRespaldos);
            }
            catch (Exception ex)
            {
                PosLogger.Warn("MainWindow.Cierre.BackupRuta", ex.Message);
                // Retries with a null path instead of the configured backup folder.
                try { BackupService.GenerarRespaldo("Cierre", null); }
                catch (Exception ex2) { PosLogger.Error("MainWindow.Cierre.BackupFallback", ex2); }
            }

            // Set before Close is posted, so the re-entered Closing handler lets the window close
            // even when both backup attempts failed.
            _backupCierreCompletado = true;
            _ = Dispatcher.InvokeAsync(() => Close());
        }

        /// <summary>
        /// Runs once the window is shown: the pending-shift warning first, then the customer
        /// display when it is enabled, then the first-run guide.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Revisa si hay cortes activos en días anteriores y despliega aviso elegante y notificación visual
            VerificarTurnoPendienteDeDiasAnteriores();

            // Abrir segunda pantalla si así está habilitado en config al inicio
            var cfg = AppConfig.Load(false);
            if (cfg.SegundaPantallaHabilitada)
                PantallaClienteService.Abrir(this);

            MostrarGuiaPrimeraVez();
        }

        /// <summary>
        /// Shows the usage tip only on the first run. The flag is saved before the message appears,
        /// so a failure in the dialog does not bring it back on the next launch; any exception is
        /// swallowed.
        /// </summary>
        private void MostrarGuiaPrimeraVez()
        {
            try
            {
                var cfg = AppConfig.Load(false);
                if (cfg.GuiaInicioMostrada)
                    return;
                cfg.GuiaInicioMostrada = true;
                cfg.Save();

                // Only the language code "en", in any case, gets the English text; every other
                // value gets Spanish.
                bool esIngles = string.Equals(cfg.Idioma, "en", StringComparison.OrdinalIgnoreCase);
                string titulo = esIngles ? "Quick Navigation Tip" : "Consejo rapido de uso";
                string mensaje = esIngles
                    ? "Welcome!\n\n• Double-click on any record (sales, products, debtors, or cuts) to view its details.\n• Press the ESC key at any time to go back."
                    : "¡Bienvenido!\n\n• Haz doble clic sobre cualquier registro (ventas, productos, deudores o cortes) para ver sus detalles.\n• Presiona la tecla ESC en cualquier momento para volver atras.";

                ToastNotification.ReproducirSonidoAlerta();
                Punto_de_Venta.Vistas.CustomMessageBox.ShowWithDelay(this, mensaje, titulo, 5);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks TurnoCajaManager for a shift still open from an earlier day and, if there is one,
        /// shows both a warning toast and a modal box with its opening date and time. It is called
        /// on load and whenever UpdateClock sees the date change. Errors are swallowed so the clock
        /// tick keeps running.
        /// </summary>
        public void VerificarTurnoPendienteDeDiasAnteriores()
        {
            try
            {
                CorteCaja? pendiente = TurnoCajaManager.ObtenerTurnoPendienteDeDiasAnteriores();
                if (pendiente != null)
                {
                    // Invariant culture keeps the day/month/year order and the 12-hour AM/PM time
                    // the same whatever the machine language is.
                    string fechaFormateada = pendiente.FechaHora.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    string horaFormateada = pendiente.FechaHora.ToString("hh:mm tt", CultureInfo.InvariantCulture);
                    string mensaje = $"Tiene un turno pendiente por cerrar del dia {fechaFormateada} ({horaFormateada}). Por favor realiza el corte de caja en Ventas.";

                    ToastNotification.Show(mensaje, ToastType.Warning);
                    Punto_de_Venta.Vistas.CustomMessageBox.Show(this, mensaje, "Turno Pendiente de Cierre", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the header text and the window title from the business name. Passing null
        /// reloads the config, and a blank name falls back to the default. The header reads "name -
        /// translated view title", or just the name on the dashboard; for example, name "Tienda"
        /// with view "Ventas" gives "Tienda - " followed by the translation of "Ventas".
        /// </summary>
        public void ActualizarNombreNegocioEnUI(AppConfig? config = null)
        {
            if (config == null)
            {
                config = AppConfig.Load(false);
            }

            string nombreNegocio = !string.IsNullOrWhiteSpace(config?.NombreNegocio) ? config.NombreNegocio : "Punto de Venta";
            _nombreNegocioActual = nombreNegocio;

            try
            {
                string tituloVista = IdiomaService.TraducirTexto(_vistaActualTitulo);
                string headerTitle = string.IsNullOrEmpty(tituloVista) ? _nombreNegocioActual : _nombreNegocioActual + " - " + tituloVista;

                // Actualizar el título de la nueva barra de titulo moderna de MainWindow.xaml
                if (TxtMiniLogo != null)
                {
                    TxtMiniLogo.Text = headerTitle;
                }
                else if (FindName("TxtMiniLogo") is TextBlock miniLogo)
                {
                    // The FindName fallbacks cover a null TxtMiniLogo field; only the first
                    // element found is updated.
                    miniLogo.Text = headerTitle;
                }
                else if (FindName("TxtTituloDashboard") is TextBlock tituloDash)
                {
                    tituloDash.Text = headerTitle;
                }

                // Actualizar el titulo de la ventana principal
                this.Title = nombreNegocio + " - " + IdiomaService.Obtener("MainSubtitleDefault", "Punto de Venta");
            }
            catch { }
        }

        /// <summary>
        /// Applies the standby settings. The timer is always stopped first, then restarted with the
        /// configured minutes only when standby is enabled and the minutes are positive. With 5
        /// minutes, the overlay appears after 5 minutes without counted input; with 0 minutes or a
        /// null config, standby stays off. Calling it again after a settings change restarts the
        /// countdown from zero.
        /// </summary>
        public void ActualizarConfiguracionReposo(AppConfig config)
        {
            _inactivityTimer?.Stop();
            _reposoHabilitado = config != null && config.PantallaReposoHabilitada && config.PantallaReposoMinutos > 0;
            if (_reposoHabilitado)
            {
                // config cannot be null here, because _reposoHabilitado is only true for a
                // non-null config.
                _inactivityTimer!.Interval = TimeSpan.FromMinutes(config!.PantallaReposoMinutos);
                _inactivityTimer.Start();
            }
        }

        /// <summary>
        /// Decides what counts as user activity: a key down, a mouse button down, the wheel, or a
        /// mouse move of more than 5 units on either axis from the last anchor. Counted activity
        /// hides the standby overlay and restarts the inactivity countdown. Example: from an anchor
        /// at (100,100), a move to (103,104) is ignored, while a move to (106,100) counts and
        /// becomes the new anchor.
        /// </summary>
        private void Global_PreProcessInput(object? sender, PreProcessInputEventArgs e)
        {
            bool isUserInput = false;

            if (e.StagingItem.Input is KeyboardEventArgs keyArgs)
            {
                // Both the preview and the bubbling key-down events are accepted, so a key press
                // counts at whichever stage reaches the hook.
                if (keyArgs.RoutedEvent == Keyboard.PreviewKeyDownEvent || keyArgs.RoutedEvent == Keyboard.KeyDownEvent)
                {
                    isUserInput = true;
                }
            }
            else if (e.StagingItem.Input is MouseEventArgs mouseArgs)
            {
                if (mouseArgs.RoutedEvent == Mouse.PreviewMouseDownEvent || mouseArgs.RoutedEvent == Mouse.MouseDownEvent || mouseArgs.RoutedEvent == Mouse.MouseWheelEvent)
                {
                    isUserInput = true;
                }
                else if (mouseArgs.RoutedEvent == Mouse.MouseMoveEvent)
                {
                    // The position is taken relative to this window, so the anchor and the
                    // comparison use one coordinate space.
                    Point currentPos = mouseArgs.GetPosition(this);
                    if (Math.Abs(currentPos.X - _lastMousePosition.X) > 5 || Math.Abs(currentPos.Y - _lastMousePosition.Y) > 5)
                    {
                        isUserInput = true;
                        _lastMousePosition = currentPos;
                    }
                }
            }

            if (isUserInput)
            {
                if (StandbyOverlay.Visibility == Visibility.Visible)
                {
                    OcultarPantallaReposo();
                }

                if (_reposoHabilitado)
                {
                    // Stop followed by Start restarts the full interval instead of continuing the
                    // old countdown.
                    _inactivityTimer!.Stop();
                    _inactivityTimer.Start();
                }
            }
        }

        /// <summary>
        /// Enters standby. It stops the inactivity countdown, dismisses other visible windows
        /// except toasts, closes the Cobro suggestions popup and starts the standby clock, then
        /// shows the overlay over a blurred main grid.
        /// </summary>
        private void MostrarPantallaReposo()
        {
            _inactivityTimer?.Stop();

            // 1. Cerrar modales de advertencia o confirmación abiertos en otras ventanas (AutorizacionModal, CustomMessageBox)
            //    Esto evita que el overlay de reposo aparezca detrás de ventanas huérfanas de advertencia.
            try
            {
                // The window list is copied with ToList before any window is closed, because
                // closing a window changes Application.Current.Windows while it is being
                // enumerated.
                foreach (var win in Application.Current.Windows.OfType<Window>()
                                                                .Where(w => w != this 
                                                                         && !(w is ToastNotification) 
                                                                         && w.IsVisible)
                                                                .ToList())
                {
                    // Setting DialogResult closes a window shown with ShowDialog and makes that
                    // call return false. For a window not shown as a dialog it throws, and the
                    // catch falls back to Close.
                    try { win.DialogResult = false; } catch { try { win.Close(); } catch { } }
                }
            }
            catch { }

            // 2. Ocultar el SuggestionsPopup del POS si está abierto
            try
            {
                if (ContenedorVistas?.Content is Punto_de_Venta.Vistas.Cobro cobroView)
                {
                    // The popup is looked up by name because it belongs to the Cobro view's own
                    // XAML.
                    var popup = cobroView.FindName("SuggestionsPopup") as System.Windows.Controls.Primitives.Popup;
                    if (popup != null)
                    {
                        popup.IsOpen = false;
                    }
                }
            }
            catch { }

            // Fills the standby clock at once instead of waiting a second for its first tick.
            ActualizarRelojReposo();
            _standbyClockTimer?.Start();
            
            try 
            { 
                // Re-anchors the mouse at its current position, so the next small movement does
                // not dismiss standby straight away.
                _lastMousePosition = Mouse.GetPosition(this); 
            } 
            catch 
            { 
            }
            
            StandbyOverlay.Visibility = Visibility.Visible;
            // OcultarPantallaReposo removes this blur by setting Effect back to null.
            MainGrid.Effect = new BlurEffect { Radius = 15 };
        }

        /// <summary>
        /// Leaves standby and, when standby is enabled, starts a fresh inactivity countdown.
        /// </summary>
        private void OcultarPantallaReposo()
        {
            StandbyOverlay.Visibility = Visibility.Collapsed;
            _standbyClockTimer?.Stop();
            MainGrid.Effect = null;
            if (_reposoHabilitado)
            {
                _inactivityTimer?.Stop();
                _inactivityTimer?.Start();
            }
        }

        /// <summary>
        /// The time uses the en-US 12-hour format without a leading zero, for example 9:05 PM. The
        /// date uses es-MX names, and ToTitleCase capitalizes every word, so a weekday such as
        /// lunes becomes Lunes and the connecting de becomes De.
        /// </summary>
        private void ActualizarRelojReposo()
        {
            var now = DateTime.Now;
            StandbyClockText.Text = now.ToString("h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"));

            if (FindName("StandbyDateText") is TextBlock txtDate)
            {
                var culture = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
                txtDate.Text = culture.TextInfo.ToTitleCase(now.ToString("dddd, d 'de' MMMM 'de' yyyy", culture));
            }
        }

        /// <summary>
        /// Any click on the overlay itself leaves standby.
        /// </summary>
        private void StandbyOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OcultarPantallaReposo();
        }

        /// <summary>
        /// A double click toggles between maximized and normal. A single press starts a window
        /// drag, which needs the left button held, as it is inside this handler.
        /// </summary>
        private void ModernTitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
            }
            else
            {
                this.DragMove();
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
             // Goes through the normal Closing handler, so the closing backup still runs.
             this.Close();
        }

        // ==========================================
        // LÓGICA DE NAVEGACIÓN
        // ==========================================
        private void UpdateClock()
        {
            // Called every second by _clockTimer and on every language change. The first tick
            // after midnight sees a new date, stores it and re-runs the pending-shift check, so a
            // shift left open across midnight is flagged without restarting the app.
            DateTime now = DateTime.Now;
            var culture = CultureInfo.GetCultureInfo("es-MX");

            // Verifica cambio de día en tiempo real durante la sesión
            if (now.Date != _ultimoDiaVerificadoTurno)
            {
                _ultimoDiaVerificadoTurno = now.Date;
                VerificarTurnoPendienteDeDiasAnteriores();
            }

            if (FindName("ClockText") is TextBlock clockText)
            {
                // hh:mm:ss tt in en-US gives a zero-padded 12-hour clock such as 09:05:07 PM,
                // while the date below keeps the es-MX day and month names.
                clockText.Text = now.ToString("hh:mm:ss tt", CultureInfo.GetCultureInfo("en-US"));
            }

            if (FindName("DateText") is TextBlock dateText)
            {
                dateText.Text = now.ToString("dddd, d 'de' MMMM 'de' yyyy", culture);
            }
        }

        /// <summary>
        /// Shows view T in the content area in place of the dashboard. The first call creates T
        /// with its parameterless constructor and caches it under its type name; later calls reuse
        /// the same instance. Two views get shorter header titles. Focus is deferred to Loaded
        /// priority so the view is in the visual tree before it takes focus.
        /// </summary>
        public void AbrirVista<T>() where T : UserControl, new()
        {
            string nombreVista = typeof(T).Name;
            _vistaActualTitulo = nombreVista switch
            {
                "CodigosBarrasWindow" => "Etiquetas",
                "LibretaContactos" => "Libreta",
                _ => nombreVista
            };
            
            if (TxtMiniLogo != null)
            {
                // Uses the untranslated title here; ActualizarNombreNegocioEnUI later rebuilds the
                // header with the translated one.
                TxtMiniLogo.Text = _nombreNegocioActual + " - " + _vistaActualTitulo;
            }

            if (!_vistasCache.ContainsKey(nombreVista))
            {
                _vistasCache[nombreVista] = new T();
            }

            // Forces the cached instance to be visible even if it was collapsed while it was not
            // shown.
            _vistasCache[nombreVista].Visibility = Visibility.Visible;

            GridDashboard.Visibility = Visibility.Collapsed;
            ContenedorVistas.Content = _vistasCache[nombreVista];
            ContenedorVistas.Visibility = Visibility.Visible;
            AnimarEntradaElemento(ContenedorVistas);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                _vistasCache[nombreVista].Focus();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Returns to the dashboard. It clears the view title and the content area, while the view
        /// stays in the cache with its state. It then shows and animates the dashboard and gives
        /// focus back to the window at Input priority, so keys route to the window again for the
        /// digit shortcuts.
        /// </summary>
        public void RegresarAlMenu()
        {
            _vistaActualTitulo = string.Empty;
            if (TxtMiniLogo != null)
            {
                TxtMiniLogo.Text = _nombreNegocioActual;
            }

            ContenedorVistas.Visibility = Visibility.Collapsed;
            ContenedorVistas.Content = null;
            if (GridDashboard != null)
            {
                GridDashboard.Visibility = Visibility.Visible;
                AnimarEntradaElemento(GridDashboard);
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Focus();
                Keyboard.Focus(this);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Refreshes everything that depends on the license or the language: translated navigation
        /// labels, a lock mark on premium-only labels when the license is not premium, the
        /// assistant button, the daily note, and the premium indicators of views already in the
        /// cache.
        /// </summary>
        public void ActualizarEstadoLicenciaUI()
        {
            bool esPremium = Servicios.LicenciaService.EsPremium();

            // Refrescar etiquetas de navegación y botones según el idioma seleccionado
            if (TxtTituloPromociones != null)
                TxtTituloPromociones.Text = IdiomaService.Obtener("MainNavPromos", "Promociones");
            
            if (TxtTituloPrestamos != null)
                TxtTituloPrestamos.Text = IdiomaService.Obtener("MainNavCredits", "Prestamos");

            string etiq = IdiomaService.Obtener("MainNavBarcodes", "Etiquetas");
            if (TxtTituloEtiquetas != null)
                TxtTituloEtiquetas.Text = esPremium ? etiq : etiq + " 🔒";
            
            string exp = IdiomaService.Obtener("MainNavExport", "Exportar");
            if (TxtTituloExportar != null)
                TxtTituloExportar.Text = esPremium ? exp : exp + " 🔒";

            if (BtnNormalizarIA != null)
                BtnNormalizarIA.Content = esPremium ? "✨ Normalizar con IA" : "✨ Normalizar con IA 🔒";

            if (BtnAsistenteFlotante != null)
                BtnAsistenteFlotante.Visibility = esPremium ? Visibility.Visible : Visibility.Collapsed;

            // Nota diaria del asistente: solo con Premium activo (la funcion es 100% Premium)
            if (esPremium)
                MostrarNotaDiariaAsistenteSiCorresponde();
            else if (NotaAsistenteFlotante != null)
                NotaAsistenteFlotante.Visibility = Visibility.Collapsed;

            // Views that have not been opened yet are absent from the cache and are skipped.
            if (_vistasCache.TryGetValue("Configuracion", out var vConfig) &&
                vConfig is Configuracion configVista)
            {
                configVista.ActualizarIndicadoresPremiumUI();
            }

            if (_vistasCache.TryGetValue("Cobro", out var vCobro) &&
                vCobro is Punto_de_Venta.Vistas.Cobro cobroVista)
            {
                cobroVista.ActualizarIndicadoresPremiumUI();
            }

            if (_vistasCache.TryGetValue("Inventario", out var vInv) &&
                vInv is Inventario invVista)
            {
                invVista.ActualizarIndicadoresPremiumUI();
            }

            if (_vistasCache.TryGetValue("Ventas", out var vVentas) &&
                vVentas is Ventas ventasVista)
            {
                ventasVista.ActualizarIndicadoresPremiumUI();
            }

            // Recargar gráficos para mostrar / ocultar proyección premium y banners de promoción
            if (_vistasCache.TryGetValue("Graficas", out var vGraf) &&
                vGraf is Graficas graficasVista)
            {
                graficasVista.RefreshData();
            }
        }

        /// <summary>
        /// Actualiza el stock de un producto en la vista de Inventario y Cobro desde código móvil,
        /// sin cambiar de pantalla — útil cuando el celular apunta a productos en Inventario mientras
        /// el POS está vacío, o mientras hacen una venta.
        /// </summary>
        public void ActualizarStockDesdeMovil(string codigo, decimal nuevoStock, string nombreProducto,
            decimal cantidadModificada, bool esSuma)
        {
            // Leading zeros are stripped for a second comparison, so a scanned code 00750 matches
            // a catalog code 750, and the other way round. An all-zero code strips to empty, and
            // that comparison is then skipped; otherwise it would match every product whose code
            // is empty or all zeros.
            string limpio = codigo?.Trim() ?? string.Empty;
            string sinCeros = limpio.TrimStart('0');

            // ── Actualizar en catálogo de Inventario ────
            if (_vistasCache.TryGetValue("Inventario", out var invEntry) &&
                invEntry is Inventario inventarioCtrl)
            {
                // The first product that passes any of the three tests is used. The tests are not
                // ranked, so an Id match on an earlier product wins over an exact code match on a
                // later one.
                var prod = inventarioCtrl.Products.FirstOrDefault(p =>
                    string.Equals(p.Codigo?.Trim(), limpio, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(sinCeros) && string.Equals(p.Codigo?.Trim().TrimStart('0'), sinCeros, StringComparison.OrdinalIgnoreCase)) ||
                    p.Id.ToString() == limpio);

                if (prod != null)
                {
                    // Only the in-memory item is changed and the view refreshed; this method
                    // writes nothing to the database.
                    prod.Stock = nuevoStock;
                    inventarioCtrl.ProductsView?.Refresh();
                    inventarioCtrl.UpdateProductCount();
                }
            }

            // ── Actualizar catálogo de Cobro (cache en memoria + tarjeta de producto) ──
            if (_vistasCache.TryGetValue("Cobro", out var cobroEntry) &&
                cobroEntry is Punto_de_Venta.Vistas.Cobro cobroCtrl)
            {
                // Cobro receives the original code as passed in, not the trimmed one.
                cobroCtrl.ActualizarStockEnCatalogo(codigo, nuevoStock);
            }

            // ── Toast ──────────────────────────────────
            ToastNotification.Show(
                esSuma
                    ? $"[Movil] +{cantidadModificada} pzas a '{nombreProducto}'. Stock: {nuevoStock}"
                    : $"[Movil] '{nombreProducto}': stock fijado en {nuevoStock}",
                ToastType.Success);
        }

        /// <summary>
        /// AbrirVista sets Content synchronously, so the type check right after it finds the
        /// Inventario instance.
        /// </summary>
        public void AbrirInventarioYSeleccionar(string codigo)
        {
            // Navega a Inventario y pre-llena la búsqueda con el código escaneado
            this.AbrirVista<Inventario>();
            if (ContenedorVistas?.Content is Inventario inv)
                inv.SeleccionarProductoDesdeMovil(codigo);
        }

        public void AbrirInventarioYNuevoCodigo(string codigo)
        {
            // Navega a Inventario y abre el flujo de nuevo producto con el código pre-cargado
            this.AbrirVista<Inventario>();
            if (ContenedorVistas?.Content is Inventario inv)
                inv.CargarNuevoCodigoDesdeMovil(codigo);
        }

        /// <summary>
        /// Returns the Inventario result, or false if the content area does not hold an Inventario
        /// after navigation.
        /// </summary>
        public bool CrearProductoEnInventarioDesdeMovil(string codigo, string nombre,
            decimal precio, decimal costo, decimal stock, string categoria)
        {
            this.AbrirVista<Inventario>();
            if (ContenedorVistas?.Content is Inventario inv)
                return inv.CrearProductoDesdeMovil(codigo, nombre, precio, costo, stock, categoria);
            return false;
        }

        private void BtnEstadoLicencia_Click(object sender, RoutedEventArgs e)
        {
            this.AbrirVista<Activacion>();
        }

        /// <summary>
        /// Can be called from any thread: Invoke blocks until the navigation has run on the UI
        /// thread. Does nothing when no window exists.
        /// </summary>
        public static void NavegarAActivacion()
        {
            InstanciaActual?.Dispatcher.Invoke(() => InstanciaActual.AbrirVista<Activacion>());
        }

        private void Cobro_Click(object sender, RoutedEventArgs e) => this.AbrirVista<Punto_de_Venta.Vistas.Cobro>();
        private void Prestamos_Click(object sender, RoutedEventArgs e) => this.AbrirVista<Prestamos>();
        /// <summary>
        /// Premium-only: a user without premium sees the premium message and the view is not
        /// opened.
        /// </summary>
        private void CodigosDeBarras_Click(object sender, RoutedEventArgs e)
        {
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium())
            {
                Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Generacion e Impresion de Etiquetas");
                return;
            }
            this.AbrirVista<CodigosBarrasWindow>();
        }
        
        /// <summary>
        /// Inventario, Ventas, Graficas, Configuracion and Promociones all go through
        /// SolicitarAutorizacion first; Cobro, Prestamos, Libreta and the label generator do not.
        /// </summary>
        private void Inventario_Click(object sender, RoutedEventArgs e)
        {
            if (SolicitarAutorizacion())
            {
                this.AbrirVista<Inventario>();
            }
        }

        private void Ventas_Click(object sender, RoutedEventArgs e)
        {
            if (SolicitarAutorizacion())
            {
                this.AbrirVista<Ventas>();
            }
        }

        private void Graficas_Click(object sender, RoutedEventArgs e)
        {
            if (SolicitarAutorizacion())
            {
                this.AbrirVista<Graficas>();
            }
        }
        
        private void Configuracion_Click(object sender, RoutedEventArgs e)
        {
            if (SolicitarAutorizacion())
            {
                this.AbrirVista<Configuracion>();
            }
        }

        private void Promociones_Click(object sender, RoutedEventArgs e)
        {
            if (SolicitarAutorizacion())
            {
                this.AbrirVista<Promociones>();
            }
        }

        private void Libreta_Click(object sender, RoutedEventArgs e) => this.AbrirVista<Punto_de_Venta.Vistas.LibretaContactos>();

        /// <summary>
        /// While an overlay is open, focus changes are handed to ModalFocusHelper.ProtegerFoco
        /// together with that overlay. The import preview takes precedence over export, and export
        /// over the base import overlay, in the same order Window_PreviewKeyDown checks them.
        /// </summary>
        private void MainWindow_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            UIElement? modalActivo = null;
            
            if (ImportarPreviewOverlay != null && ImportarPreviewOverlay.Visibility == Visibility.Visible)
                modalActivo = ImportarPreviewOverlay;
            else if (ExportarOverlay != null && ExportarOverlay.Visibility == Visibility.Visible)
                modalActivo = ExportarOverlay;
            else if (ImportarOverlay != null && ImportarOverlay.Visibility == Visibility.Visible)
                modalActivo = ImportarOverlay;

            if (modalActivo != null)
            {
                Punto_de_Venta.Vistas.ModalFocusHelper.ProtegerFoco(e, modalActivo);
            }
        }

        /// <summary>
        /// Routes keys for the whole window in a fixed order: standby overlay, import preview,
        /// export overlay, import overlay, F12 for the assistant, then Escape and Ctrl+L for the
        /// open view, and last the digit shortcuts on the dashboard. Each branch that acts sets
        /// Handled and returns, so the lower branches never see the key.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // ESCAPE PRIORITY: Si el overlay de reposo (Standby) está visible, apagarlo y salir
            if (StandbyOverlay != null && StandbyOverlay.Visibility == Visibility.Visible)
            {
                OcultarPantallaReposo();
                e.Handled = true;
                return;
            }

            // PRIORIDAD MODAL: Si el preview de importación está activo, permitir ESC o F12
            if (ImportarPreviewOverlay != null && ImportarPreviewOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    CerrarImportarPreview();
                    e.Handled = true;
                }
                else if (e.Key == Key.F12)
                {
                    ToastNotification.Show("Cierra primero el modal actual antes de abrir el Asistente IA.", ToastType.Warning);
                    e.Handled = true;
                }
                // Any other key returns unhandled: it still reaches the overlay's controls, but
                // the shortcuts below are skipped while the overlay is open.
                return;
            }

            // PRIORIDAD MODAL: Si el exportador de ventas está activo, permitir ESC o F12
            if (ExportarOverlay != null && ExportarOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    CerrarExportar();
                    e.Handled = true;
                }
                else if (e.Key == Key.F12)
                {
                    ToastNotification.Show("Cierra primero el modal actual antes de abrir el Asistente IA.", ToastType.Warning);
                    e.Handled = true;
                }
                return;
            }

            // PRIORIDAD MODAL: Si el importador de productos está activo, permitir ESC o F12
            if (ImportarOverlay != null && ImportarOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    CerrarImportar();
                    e.Handled = true;
                }
                else if (e.Key == Key.F12)
                {
                    ToastNotification.Show("Cierra primero el modal actual antes de abrir el Asistente IA.", ToastType.Warning);
                    e.Handled = true;
                }
                return;
            }

            // Atajo rápido global para abrir el Asistente IA con F12 (si no hay modales abiertos)
            if (e.Key == Key.F12)
            {
                // A view that reports TieneModalActivo blocks F12 in the same way the window
                // overlays do.
                if (ContenedorVistas.Visibility == Visibility.Visible)
                {
                    if (ContenedorVistas.Content is Punto_de_Venta.Vistas.IManejadorEscape manejadorModalCheck && manejadorModalCheck.TieneModalActivo)
                    {
                        ToastNotification.Show("Cierra primero el modal actual antes de abrir el Asistente IA.", ToastType.Warning);
                        e.Handled = true;
                        return;
                    }
                }
                AbrirAsistenteIA();
                e.Handled = true;
                return;
            }

            // 1. PRIORIDAD DE ESCAPE: Si la vista contenida expone el contrato IManejadorEscape y tiene un modal
            // interno abierto (ej. doble ESC en Cobro), dejamos que se encargue primero.
            if (ContenedorVistas.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    // Delegar el ESCAPE primero a la vista hija si tiene un modal interno activo
                    if (ContenedorVistas.Content is Punto_de_Venta.Vistas.IManejadorEscape manejador)
                    {
                        // If ManejarEscape returns true, the view consumed Escape, for example by
                        // closing an inner modal; if it returns false, Escape falls through to
                        // returning to the menu.
                        if (manejador.ManejarEscape())
                        {
                            e.Handled = true;
                            return;
                        }
                    }

                    // Si no manejó ningún modal interno, regresa al menú principal
                    RegresarAlMenu();
                    e.Handled = true;
                    return;
                }
                
                // Atajo global de Ctrl + L para limpiar selección en la vista activa
                if (e.Key == Key.L && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    // Ctrl+L is handled only when the view implements ILimpiarSeleccion; otherwise
                    // the key continues unhandled.
                    if (ContenedorVistas.Content is ILimpiarSeleccion limpiador)
                    {
                        limpiador.LimpiarSeleccion();
                        e.Handled = true;
                        return;
                    }
                }
            }

            // 2. ATAJOS DEL MENÚ PRINCIPAL: Solo disparan si no hay vistas ni modales abiertos
            if (ContenedorVistas.Visibility != Visibility.Visible)
            {
                // D1 to D9 are the top-row digit keys, not the number pad. Each runs the same
                // handler as its dashboard button, including the PIN and premium checks.
                switch (e.Key)
                {
                    case Key.D1: Cobro_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.D2: Ventas_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.D3: Inventario_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.D4: Prestamos_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.D5: Graficas_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.D6: Configuracion_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.D7: Exportar_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.D8: Promociones_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.D9: Libreta_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                }
            }
        }

        /// <summary>
        /// Returns true without prompting unless the config asks for the admin PIN and the license
        /// is premium. Otherwise it shows AutorizacionModal, owned by this window, and returns its
        /// Autorizado value after the modal closes.
        /// </summary>
        private bool SolicitarAutorizacion()
        {
            var config = AppConfig.Load(false);
            if (!config.SolicitarPinAdmin || !Punto_de_Venta.Servicios.LicenciaService.EsPremium())
            {
                return true;
            }

            AutorizacionModal modal = new AutorizacionModal();
            modal.Owner = this;
            modal.ShowDialog();
            return modal.Autorizado;
        }

        // ==========================================
        // LOGICA DE IMPORTACION DESDE EXCEL Y CSV
        // ==========================================
        private void AbrirModalImportar_Click(object sender, RoutedEventArgs e)
        {
            // Makes the base import overlay visible and gives it focus, so Escape and the focus
            // handling apply to it.
            if (FindName("ImportarOverlay") is Grid overlay)
            {
                overlay.Visibility = Visibility.Visible;
                overlay.Focus();
            }
        }

        private void ImportarOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a click on the dimmed backdrop itself closes the overlay; a click inside a
            // child control has a different OriginalSource.
            if (FindName("ImportarOverlay") is Grid overlay && e.OriginalSource == overlay)
            {
                CerrarImportar();
            }
        }

        private void CerrarImportar()
        {
            if (FindName("ImportarOverlay") is Grid overlay)
            {
                overlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Writes an empty template in the format picked by the saved file's extension: .xlsx gives
        /// an Excel file, and any other extension gives a CSV.
        /// </summary>
        private void DescargarPlantillaImportacion_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Guardar plantilla de productos",
                Filter = "Archivo Excel (*.xlsx)|*.xlsx|Archivo CSV (*.csv)|*.csv",
                DefaultExt = ".xlsx",
                AddExtension = true,
                FileName = "Plantilla_Productos.xlsx"
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                if (string.Equals(Path.GetExtension(dialog.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    ImportarExportarService.GenerarPlantillaProductosXlsx(dialog.FileName);
                }
                else
                {
                    ImportarExportarService.GenerarPlantillaProductosCsv(dialog.FileName);
                }
                ToastNotification.Show("Plantilla guardada exitosamente.", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo guardar la plantilla: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Starts a new import. It remembers the file, discards any previous IA normalization,
        /// resets the mode to the first entry without triggering a preview, builds the preview once
        /// and opens the preview overlay. If the file cannot be read, a toast is shown and the
        /// preview overlay stays closed.
        /// </summary>
        private void EjecutarImportacion_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Archivos Excel y CSV (*.xlsx;*.csv)|*.xlsx;*.csv|Archivo Excel (*.xlsx)|*.xlsx|Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
                Title = "Seleccionar lista de productos para importar a SQLite"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    _archivoImportacionActual = openFileDialog.FileName;
                    _normalizadoConIA = false;
                    _itemsNormalizadosIA = null;
                    TxtPreviewArchivoNombre.Text = Path.GetFileName(_archivoImportacionActual);

                    // With the flag false, the SelectionChanged handler returns early, so the
                    // index change does not build a preview from stale state; the one preview is
                    // built by the call below.
                    _previewImportacionInicializado = false;
                    CmbModoImportacion.SelectedIndex = 0;
                    _previewImportacionInicializado = true;
                    RecalcularPreviewImportacion();

                    if (BtnNormalizarIA != null)
                        BtnNormalizarIA.Content = Servicios.LicenciaService.EsPremium() ? "✨ Normalizar con IA" : "✨ Normalizar con IA 🔒";

                    if (FindName("ImportarPreviewOverlay") is Grid overlay)
                    {
                        overlay.Visibility = Visibility.Visible;
                        overlay.Focus();
                    }
                }
                catch (Exception ex)
                {
                    ToastNotification.Show("Error al leer el archivo: " + ex.Message, ToastType.Error);
                }
            }
        }

        /// <summary>
        /// Maps the Tag of the selected combo item to an import mode. A missing item, a non-string
        /// Tag or an unknown tag falls back to CrearYActualizar.
        /// </summary>
        private ModoImportacion ObtenerModoImportacionSeleccionado()
        {
            if (CmbModoImportacion.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                return tag switch
                {
                    "SoloNuevos" => ModoImportacion.SoloNuevos,
                    "SumarStockYCrear" => ModoImportacion.SumarStockYCrear,
                    _ => ModoImportacion.CrearYActualizar
                };
            }
            return ModoImportacion.CrearYActualizar;
        }

        /// <summary>
        /// Builds the preview for the current file and mode. After an IA normalization it
        /// re-evaluates the stored normalized rows instead of reading the file again, so switching
        /// modes keeps the IA result. Confirm is enabled only if at least one product would be
        /// saved, and it is disabled on any error.
        /// </summary>
        private void RecalcularPreviewImportacion()
        {
            if (!_previewImportacionInicializado || string.IsNullOrWhiteSpace(_archivoImportacionActual))
            {
                return;
            }

            try
            {
                _previewImportacionActual = (_normalizadoConIA && _itemsNormalizadosIA != null)
                    ? ImportarExportarService.EvaluarProductosParaPreview(_itemsNormalizadosIA, Servicios.LicenciaService.EsPremium(), ObtenerModoImportacionSeleccionado(), null)
                    : ImportarExportarService.PrevisualizarImportacion(_archivoImportacionActual, Servicios.LicenciaService.EsPremium(), ObtenerModoImportacionSeleccionado());

                GridImportPreview.ItemsSource = _previewImportacionActual.Filas;

                TxtResumenNuevos.Text = $"Nuevos: {_previewImportacionActual.Creados}";
                TxtResumenActualizar.Text = $"Actualizar: {_previewImportacionActual.Actualizados}";
                TxtResumenOmitidos.Text = $"Omitidos: {_previewImportacionActual.Omitidos}";
                TxtResumenRechazados.Text = $"Rechazados: {_previewImportacionActual.Rechazados}";

                // The error export button appears only when the preview produced error lines.
                BtnExportarErrores.Visibility = _previewImportacionActual.Errores.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                BtnConfirmarImportacion.IsEnabled = _previewImportacionActual.ProductosParaGuardar.Count > 0;
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al analizar archivo: " + ex.Message, ToastType.Error);
                BtnConfirmarImportacion.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reloads data only for the view currently on screen; hidden cached views are not touched.
        /// Each view type has its own reload method, and the first matching type wins.
        /// </summary>
        public void RefrescarCatalogoVistaActiva()
        {
            if (ContenedorVistas.Visibility != Visibility.Visible)
            {
                return;
            }

            if (ContenedorVistas.Content is Inventario invView)
            {
                invView.RecargarCatalogoDesdeBD();
                return;
            }

            if (ContenedorVistas.Content is Punto_de_Venta.Vistas.Cobro cobroView)
            {
                cobroView.RecargarCatalogoDesdeBD();
                return;
            }

            if (ContenedorVistas.Content is Prestamos prestamosView)
            {
                prestamosView.RecargarDesdeBD();
                return;
            }

            if (ContenedorVistas.Content is Promociones promoView)
            {
                promoView.RecargarDesdeBD();
            }
        }

        /// <summary>
        /// Fades the element in from 0 to 1 over 170 ms and slides it up 10 units over 190 ms, both
        /// easing out. An existing TranslateTransform is reused; any other RenderTransform on the
        /// element is replaced with a new TranslateTransform.
        /// </summary>
        internal static void AnimarEntradaElemento(UIElement? elemento)
        {
            if (elemento == null)
            {
                return;
            }

            TranslateTransform? translate = elemento.RenderTransform as TranslateTransform;
            if (translate == null)
            {
                translate = new TranslateTransform();
                elemento.RenderTransform = translate;
            }

            CubicEase easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = easing
            };
            DoubleAnimation slideUp = new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(190))
            {
                EasingFunction = easing
            };

            elemento.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            translate.BeginAnimation(TranslateTransform.YProperty, slideUp);
        }

        /// <summary>
        /// Shows the assistant note at most once per session and once per calendar day. The day is
        /// tracked in a marker file under the roaming AppData folder that holds a date as
        /// yyyy-MM-dd. If the file already holds today, the note is skipped; otherwise today is
        /// written first. If the file cannot be read or written, the note is not shown at all.
        /// </summary>
        private void MostrarNotaDiariaAsistenteSiCorresponde()
        {
            if (_notaDiariaVerificadaEnSesion || NotaAsistenteFlotante == null)
            {
                return;
            }
            // Set before the file check, so later license refreshes in this session skip the whole
            // check even when the note was not shown.
            _notaDiariaVerificadaEnSesion = true;

            string hoy = DateTime.Today.ToString("yyyy-MM-dd");
            string rutaMarcador = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "POS_DataStorage",
                "ia_nota_vista.txt");

            // Si ya se mostro la nota hoy, no volver a mostrarla
            try
            {
                if (File.Exists(rutaMarcador) &&
                    string.Equals(File.ReadAllText(rutaMarcador).Trim(), hoy, StringComparison.Ordinal))
                {
                    return;
                }

                string? carpeta = Path.GetDirectoryName(rutaMarcador);
                if (!string.IsNullOrEmpty(carpeta))
                {
                    Directory.CreateDirectory(carpeta);
                }
                // Written before the note appears, so a second launch on the same day finds today
                // and skips the note.
                File.WriteAllText(rutaMarcador, hoy);
            }
            catch
            {
                // Si no se pudo persistir el marcador, no mostrar la nota
                return;
            }

            NotaAsistenteFlotante.Visibility = Visibility.Visible;
            AnimarEntradaElemento(NotaAsistenteFlotante);

            // Stops any previous timer before replacing it, so an old Tick cannot hide the new
            // note early.
            _timerNotaAsistente?.Stop();
            _timerNotaAsistente = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _timerNotaAsistente.Tick += (_, _) =>
            {
                _timerNotaAsistente!.Stop();
                OcultarNotaAsistente();
            };
            _timerNotaAsistente.Start();
        }

        /// <summary>
        /// Fades the note out over 220 ms and collapses it when the fade completes. The held
        /// opacity of 0 is overwritten by the fade-in the next time AnimarEntradaElemento runs on
        /// the note.
        /// </summary>
        private void OcultarNotaAsistente()
        {
            if (NotaAsistenteFlotante == null || NotaAsistenteFlotante.Visibility != Visibility.Visible)
            {
                return;
            }

            DoubleAnimation fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            fade.Completed += (_, _) =>
            {
                if (NotaAsistenteFlotante != null)
                {
                    NotaAsistenteFlotante.Visibility = Visibility.Collapsed;
                }
            };
            NotaAsistenteFlotante.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// A click on the note stops its auto-hide timer, hides it at once without the fade and
        /// opens the assistant.
        /// </summary>
        private void NotaAsistenteFlotante_Click(object sender, MouseButtonEventArgs e)
        {
            _timerNotaAsistente?.Stop();
            if (NotaAsistenteFlotante != null)
            {
                NotaAsistenteFlotante.Visibility = Visibility.Collapsed;
            }
            AbrirAsistenteIA();
        }

        private void BtnAsistenteFlotante_Click(object sender, RoutedEventArgs e)
        {
            AbrirAsistenteIA();
        }

        /// <summary>
        /// Premium-only. It opens AsistenteModal as a blocking dialog, so this call returns only
        /// after the assistant closes.
        /// </summary>
        public void AbrirAsistenteIA()
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Asistente IA (Gemini)");
                return;
            }

            // El asistente se abre como modal del MainWindow actual.
            var modal = new Punto_de_Venta.Vistas.AsistenteModal(this);
            modal.ShowDialog();
        }

        /// <summary>
        /// An async void event handler; the try/catch keeps exceptions from the normalization from
        /// reaching the dispatcher unhandled.
        /// </summary>
        private async void BtnNormalizarIA_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await NormalizarImportacionConIAAsync();
            }
            catch (Exception ex)
            {
                PosLogger.Error("MainWindow.BtnNormalizarIA_Click", ex);
                ToastNotification.Show("Error al normalizar con IA: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Sends the current import file to the IA normalizer and, if the preview overlay is still
        /// open, makes the result the active preview. It needs premium, a chosen file and a
        /// configured Gemini key, and cancels any earlier run first. Both buttons are disabled
        /// while it runs, and the finally block always restores the normalize button.
        /// </summary>
        private async Task NormalizarImportacionConIAAsync()
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Normalizacion de Importaciones con IA");
                return;
            }

            if (string.IsNullOrWhiteSpace(_archivoImportacionActual))
            {
                return;
            }

            if (!Servicios.GeminiService.EstaConfigurada())
            {
                ToastNotification.Show("Configura tu API Key de Gemini en Configuracion -> Asistente IA.", ToastType.Warning);
                return;
            }

            // The previous token source is cancelled and disposed before a new one is created, so
            // only the latest run can update the preview.
            _normalizacionIaCts?.Cancel();
            _normalizacionIaCts?.Dispose();
            _normalizacionIaCts = new System.Threading.CancellationTokenSource();
            var ct = _normalizacionIaCts.Token;

            BtnNormalizarIA.IsEnabled = false;
            BtnConfirmarImportacion.IsEnabled = false;
            BtnNormalizarIA.Content = "✨ Normalizando...";

            try
            {
                // Created on the UI thread, so Progress posts each message back to that thread;
                // messages that arrive after cancellation are ignored.
                var progreso = new Progress<string>(msg =>
                {
                    if (!ct.IsCancellationRequested)
                    {
                        BtnNormalizarIA.Content = "✨ " + msg;
                    }
                });

                // The normalizer returns both a ready preview and the normalized rows it was built
                // from.
                var (preview, itemsNormalizados) = await Servicios.NormalizadorImportacionIA.NormalizarArchivoAsync(
                    _archivoImportacionActual,
                    Servicios.LicenciaService.EsPremium(),
                    ObtenerModoImportacionSeleccionado(),
                    progreso,
                    ct);

                // Si el modal fue cerrado mientras se procesaba o el usuario cancelo, abortar
                if (ct.IsCancellationRequested || ImportarPreviewOverlay == null || ImportarPreviewOverlay.Visibility != Visibility.Visible)
                {
                    return;
                }

                // With the flag set, later mode changes re-evaluate these rows instead of the raw
                // file.
                _itemsNormalizadosIA = itemsNormalizados;
                _normalizadoConIA = true;
                _previewImportacionActual = preview;

                GridImportPreview.ItemsSource = _previewImportacionActual.Filas;
                TxtResumenNuevos.Text = $"Nuevos: {_previewImportacionActual.Creados}";
                TxtResumenActualizar.Text = $"Actualizar: {_previewImportacionActual.Actualizados}";
                TxtResumenOmitidos.Text = $"Omitidos: {_previewImportacionActual.Omitidos}";
                TxtResumenRechazados.Text = $"Rechazados: {_previewImportacionActual.Rechazados}";
                BtnExportarErrores.Visibility = _previewImportacionActual.Errores.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                BtnConfirmarImportacion.IsEnabled = _previewImportacionActual.ProductosParaGuardar.Count > 0;
                ToastNotification.Show("Catalogo normalizado con Gemini AI.", ToastType.Success);
            }
            catch (OperationCanceledException)
            {
                // El usuario cerro el modal durante la normalizacion: terminar silenciosamente
                return;
            }
            catch (Exception ex)
            {
                PosLogger.Error("MainWindow.NormalizarImportacionConIAAsync", ex);
                // When the run was cancelled, the error is logged but no toast appears and the
                // confirm button stays disabled.
                if (!ct.IsCancellationRequested)
                {
                    ToastNotification.Show("Error al normalizar con IA: " + ex.Message, ToastType.Error);
                    BtnConfirmarImportacion.IsEnabled = _previewImportacionActual.ProductosParaGuardar.Count > 0;
                }
            }
            finally
            {
                BtnNormalizarIA.Content = Servicios.LicenciaService.EsPremium() ? "✨ Normalizar con IA" : "✨ Normalizar con IA 🔒";
                BtnNormalizarIA.IsEnabled = true;
            }
        }

        private void CmbModoImportacion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RecalcularPreviewImportacion();
        }

        /// <summary>
        /// Saves the preview's error lines to a text file, one per line, in UTF-8 with a byte order
        /// mark. The suggested file name carries the current date and time as yyyyMMdd_HHmm.
        /// </summary>
        private void BtnExportarErrores_Click(object sender, RoutedEventArgs e)
        {
            if (_previewImportacionActual.Errores.Count == 0)
            {
                return;
            }

            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Guardar reporte de errores de importacion",
                Filter = "Archivo de texto (*.txt)|*.txt",
                DefaultExt = ".txt",
                AddExtension = true,
                FileName = $"Errores_Importacion_{DateTime.Now:yyyyMMdd_HHmm}.txt"
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                File.WriteAllLines(dialog.FileName, _previewImportacionActual.Errores, new System.Text.UTF8Encoding(true));
                ToastNotification.Show("Reporte de errores guardado.", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo guardar el reporte: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Saves exactly the last preview through ConfirmarImportacion, then closes both import
        /// overlays and reloads the visible view. The toast becomes a warning when any rows were
        /// rejected. If the save throws, both overlays stay open.
        /// </summary>
        private void BtnConfirmarImportacion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResultadoImportacion final = ImportarExportarService.ConfirmarImportacion(_previewImportacionActual);
                CerrarImportarPreview();
                CerrarImportar(); // Cierra también el modal base de importar

                RefrescarCatalogoVistaActiva();

                ToastNotification.Show(
                    $"Importacion lista: {final.Creados} nuevos, {final.Actualizados} actualizados, {final.Rechazados} rechazados.",
                    final.Rechazados > 0 ? ToastType.Warning : ToastType.Success);
            }
            catch (Exception ex)
            {
                PosLogger.Error("MainWindow.BtnConfirmarImportacion_Click", ex);
                ToastNotification.Show("Error al guardar en base de datos: " + ex.Message, ToastType.Error);
            }
        }

        private void BtnCancelarPreview_Click(object sender, RoutedEventArgs e)
        {
            CerrarImportarPreview();
        }

        private void ImportarPreviewOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (FindName("ImportarPreviewOverlay") is Grid overlay && e.OriginalSource == overlay)
            {
                CerrarImportarPreview();
            }
        }

        private void ImportarPreviewOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CerrarImportarPreview();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closing the preview also cancels a running IA normalization and clears the grid. The
        /// file path and the last preview stay in memory until the next file is chosen.
        /// </summary>
        private void CerrarImportarPreview()
        {
            _normalizacionIaCts?.Cancel();
            _normalizacionIaCts?.Dispose();
            _normalizacionIaCts = null;

            if (FindName("ImportarPreviewOverlay") is Grid overlay)
            {
                overlay.Visibility = Visibility.Collapsed;
            }
            GridImportPreview.ItemsSource = null;
        }

        // ==========================================
        // LOGICA DE EXPORTAR A PDF
        // ==========================================
        private void Exportar_Click(object sender, RoutedEventArgs e)
        {
            // Premium-only; opens the export options overlay instead of exporting straight away.
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium())
            {
                Punto_de_Venta.Servicios.LicenciaService.MostrarMensajePremium("Exportacion de Datos");
                return;
            }

            // En lugar de exportar de inmediato, desplegar el modal magico de opciones
            if (FindName("ExportarOverlay") is Grid overlay)
            {
                overlay.Visibility = Visibility.Visible;
                overlay.Focus();
            }
        }

        private void ExportarOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (FindName("ExportarOverlay") is Grid overlay && e.OriginalSource == overlay)
            {
                CerrarExportar();
            }
        }

        private void ExportarOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CerrarExportar();
                e.Handled = true;
            }
        }

        private void CerrarExportar()
        {
            if (FindName("ExportarOverlay") is Grid overlay)
            {
                overlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Closes the export overlay and shows the exception message as an error toast.
        /// </summary>
        private void MostrarErrorExportacion(Exception exception)
        {
            CerrarExportar();
            ToastNotification.Show("No se pudo generar el reporte: " + exception.Message, ToastType.Error);
        }

        /// <summary>
        /// Shared PDF flow: ask for a path, run the generator, then open the file with the shell's
        /// default handler. The overlay is closed in every case, including when the dialog is
        /// cancelled or generation throws.
        /// </summary>
        private void ExportarPdf(string suggestedName, Action<string> generatePdfAction)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Guardar reporte en PDF",
                Filter = "Archivo PDF (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                FileName = suggestedName
            };

            try
            {
                // Nothing is generated when the dialog is cancelled.
                if (dialog.ShowDialog(this) == true)
                {
                    string filePath = dialog.FileName;
                    generatePdfAction(filePath);

                    // UseShellExecute is needed for a plain file path to open in its associated
                    // application.
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                    ToastNotification.Show("Reporte PDF generado exitosamente", ToastType.Success);
                }
            }
            catch (Exception ex)
            {
                MostrarErrorExportacion(ex);
            }
            finally
            {
                CerrarExportar();
            }
        }

        /// <summary>
        /// Collects sales from today minus six days through today, which is seven calendar days. It
        /// loads that range with open sales included, drops sales whose Estado is "Cancelada" or
        /// "Abono", and re-checks the range by calendar day. If today is the 10th of a month, days
        /// 4 to 10 are covered.
        /// </summary>
        private void ExportarVentas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DateTime hoy = DateTime.Today;
                DateTime inicioSemana = hoy.AddDays(-6);

                var List = VentaDB.LoadPorRangoFechas(inicioSemana, hoy, 5000, incluirAbiertas: true)
                                  .Where(sale =>
                {
                    // Compared by calendar day, so sales at any time today are included.
                    DateTime d = sale.FechaHora.Date;
                    return sale.Estado != "Cancelada" && sale.Estado != "Abono" && d >= inicioSemana && d <= hoy;
                })
                                  .ToList();

                ExportarPdf("Reporte_Ventas_Semanal.pdf", path => GenerarPdfVentas(List, path));
            }
            catch (Exception ex)
            {
                MostrarErrorExportacion(ex);
            }
        }

        private void ExportarProductos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The catalog is read inside the generator lambda, so it is loaded only after a
                // path has been chosen.
                ExportarPdf("Catalogo_Productos.pdf", path => GenerarPdfProductos(Punto_de_Venta.Datos.ProductoDB.Load(), path));
            }
            catch (Exception ex)
            {
                MostrarErrorExportacion(ex);
            }
        }

        private void ExportarPrestamos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportarPdf("Libreta_Deudores.pdf", path => GenerarPdfPrestamos(Punto_de_Venta.Datos.PrestamoDB.Load(), path));
            }
            catch (Exception ex)
            {
                MostrarErrorExportacion(ex);
            }
        }

        /// <summary>
        /// Only a selected item whose Tag is "xlsx", in any case, chooses Excel; no selection or
        /// any other tag means CSV.
        /// </summary>
        private bool UsarFormatoExcel()
        {
            if (CmbFormatoTabla?.SelectedItem is ComboBoxItem item)
            {
                return string.Equals(item.Tag?.ToString(), "xlsx", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Shared table export: one dialog whose title, filter and extension follow the chosen
        /// format, then the matching generator, then opening the file. As with ExportarPdf, the
        /// overlay closes whatever happens.
        /// </summary>
        private void ExportarTabla(string baseName, Action<string> generateXlsxAction, Action<string> generateCsvAction)
        {
            bool usarExcel = UsarFormatoExcel();
            string ext = usarExcel ? ".xlsx" : ".csv";

            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = usarExcel ? "Guardar archivo Excel (.xlsx)" : "Guardar archivo CSV",
                Filter = usarExcel ? "Archivo Excel (*.xlsx)|*.xlsx" : "Archivo CSV (*.csv)|*.csv",
                DefaultExt = ext,
                AddExtension = true,
                FileName = baseName + ext
            };

            try
            {
                if (dialog.ShowDialog(this) == true)
                {
                    string filePath = dialog.FileName;
                    if (usarExcel)
                    {
                        generateXlsxAction(filePath);
                    }
                    else
                    {
                        generateCsvAction(filePath);
                    }
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                    ToastNotification.Show(usarExcel ? "Archivo Excel exportado exitosamente" : "Archivo CSV exportado exitosamente", ToastType.Success);
                }
            }
            catch (Exception ex)
            {
                MostrarErrorExportacion(ex);
            }
            finally
            {
                CerrarExportar();
            }
        }

        private void ExportarProductosCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Products are loaded before the dialog and shared by both generators, so they are
                // read even if the save is cancelled.
                var prods = Punto_de_Venta.Datos.ProductoDB.Load();
                ExportarTabla($"Catalogo_Productos_{DateTime.Now:yyyy-MM-dd}",
                    path => ImportarExportarService.ExportarProductosXlsx(prods, path),
                    path => ImportarExportarService.ExportarProductosCsv(prods, path));
            }
            catch (Exception ex)
            {
                MostrarErrorExportacion(ex);
            }
        }

        private void ExportarVentasCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ventas = Punto_de_Venta.Datos.VentaDB.Load();
                ExportarTabla($"Ventas_{DateTime.Now:yyyy-MM-dd}",
                    path => ImportarExportarService.ExportarVentasXlsx(ventas, path),
                    path => ImportarExportarService.ExportarVentasCsv(ventas, path));
            }
            catch (Exception ex)
            {
                MostrarErrorExportacion(ex);
            }
        }

        private void ExportarCortesCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The method groups are passed directly, because these generators take only the
                // path.
                ExportarTabla($"Cortes_Caja_{DateTime.Now:yyyy-MM-dd}",
                    ImportarExportarService.ExportarCortesXlsx,
                    ImportarExportarService.ExportarCortesCsv);
            }
            catch (Exception ex)
            {
                MostrarErrorExportacion(ex);
            }
        }

        private void ExportarPrestamosCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var deudores = Punto_de_Venta.Datos.PrestamoDB.Load();
                ExportarTabla($"Prestamos_{DateTime.Now:yyyy-MM-dd}",
                    path => ImportarExportarService.ExportarPrestamosXlsx(deudores, path),
                    path => ImportarExportarService.ExportarPrestamosCsv(deudores, path));
            }
            catch (Exception ex)
            {
                MostrarErrorExportacion(ex);
            }
        }
        /// <summary>
        /// Builds an A4 catalog with 1 cm margins, with products ordered by Id. Fixed column widths
        /// are in points, and the name column takes the remaining width. Money columns use es-MX
        /// currency format. Stock shows up to three decimals with the current culture's separator,
        /// so 2.5 prints with one decimal and 3 prints as 3.
        /// </summary>
        private static void GenerarPdfProductos(System.Collections.Generic.IEnumerable<Punto_de_Venta.Modelos.Producto> products, string filePath)
        {
            var productList = products.OrderBy(p => p.Id).ToList();
            var culture = CultureInfo.GetCultureInfo("es-MX");

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Segoe UI"));

                    page.Header().Column(col =>
                    {
                        col.Item().Text("CATALOGO DE PRODUCTOS").SemiBold().FontSize(18).FontColor(Colors.Blue.Darken2);
                        col.Item().Text($"Total de productos registrados: {productList.Count}").FontSize(11).FontColor(Colors.Grey.Darken1);
                        col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                    });

                    page.Content().PaddingVertical(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(30);  // ID
                            columns.ConstantColumn(90);  // Codigo
                            columns.RelativeColumn();    // Nombre
                            columns.ConstantColumn(40);  // Stock
                            columns.ConstantColumn(55);  // Costo
                            columns.ConstantColumn(55);  // Ganancia
                            columns.ConstantColumn(60);  // Precio
                        });

                        table.Header(header =>
                        {
                            header.Cell().Text("ID").SemiBold();
                            header.Cell().Text("CODIGO").SemiBold();
                            header.Cell().Text("NOMBRE").SemiBold();
                            header.Cell().Text("STOCK").SemiBold();
                            header.Cell().Text("COSTO").SemiBold().AlignRight();
                            header.Cell().Text("GANANCIA").SemiBold().AlignRight();
                            header.Cell().Text("PRECIO").SemiBold().AlignRight();
                        });

                        foreach (var item in productList)
                        {
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3).Text(item.Id.ToString());
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3).Text(item.Codigo ?? "");
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3).Text(item.Nombre);
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3).Text(item.Stock.ToString("0.###"));
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3).Text(item.Costo.ToString("C2", culture)).AlignRight();
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3).Text(item.Ganancia.ToString("C2", culture)).AlignRight();
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3).Text(item.Precio.ToString("C2", culture)).SemiBold().AlignRight();
                        }
                    });

                    // The footer shows the page number and the total page count on every page.
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Pagina ");
                        x.CurrentPageNumber();
                        x.Span(" de ");
                        x.TotalPages();
                    });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Uses the same page setup as the product catalog, for debtors ordered by Id. The header
        /// shows the sum of SaldoRestante over all debtors, settled ones included; for balances of
        /// 150 and 0 it shows 150 in es-MX currency. Each row shows the name with the concept
        /// beneath, the amounts, and a status in green when settled and orange when pending.
        /// </summary>
        private static void GenerarPdfPrestamos(System.Collections.Generic.IEnumerable<Punto_de_Venta.Modelos.Deudor> debtors, string filePath)
        {
            var debtorList = debtors.OrderBy(d => d.Id).ToList();
            var culture = CultureInfo.GetCultureInfo("es-MX");

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Segoe UI"));

                    page.Header().Column(col =>
                    {
                        col.Item().Text("REPORTE DE PRESTAMOS Y DEUDAS").SemiBold().FontSize(18).FontColor(Colors.Blue.Darken2);
                        col.Item().Text("TOTAL SALDO PENDIENTE POR COBRAR: " + debtorList.Sum(d => d.SaldoRestante).ToString("C2", culture)).FontSize(12).FontColor(Colors.Red.Darken2).SemiBold();
                        col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                    });

                    page.Content().PaddingVertical(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(30);  // ID
                            columns.RelativeColumn();    // Cliente/Concepto
                            columns.ConstantColumn(70);  // Deuda
                            columns.ConstantColumn(70);  // Abonado
                            columns.ConstantColumn(80);  // Restante
                            columns.ConstantColumn(70);  // Estado
                        });

                        table.Header(header =>
                        {
                            header.Cell().Text("ID").SemiBold();
                            header.Cell().Text("CLIENTE / CONCEPTO").SemiBold();
                            header.Cell().Text("DEUDA").SemiBold().AlignRight();
                            header.Cell().Text("ABONADO").SemiBold().AlignRight();
                            header.Cell().Text("RESTANTE").SemiBold().AlignRight();
                            header.Cell().Text("ESTADO").SemiBold().AlignCenter();
                        });

                        foreach (var debtor in debtorList)
                        {
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).Text(debtor.Id.ToString());
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).Column(col =>
                            {
                                col.Item().Text(debtor.Nombre).SemiBold();
                                col.Item().Text(debtor.Concepto ?? "").FontSize(9).FontColor(Colors.Grey.Darken2);
                            });
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).Text(debtor.MontoOriginal.ToString("C2", culture)).AlignRight();
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).Text(debtor.TotalAbonado.ToString("C2", culture)).AlignRight();
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).Text(debtor.SaldoRestante.ToString("C2", culture)).SemiBold().AlignRight();
                            
                            string estadoTxt = debtor.EstaSaldada ? "SALDADA" : "PENDIENTE";
                            QuestPDF.Infrastructure.Color estadoColor = debtor.EstaSaldada ? Colors.Green.Medium : Colors.Orange.Medium;
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).Text(estadoTxt).FontColor(estadoColor).SemiBold().AlignCenter();
                        }
                    });

                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Pagina ");
                        x.CurrentPageNumber();
                        x.Span(" de ");
                        x.TotalPages();
                    });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Builds the weekly sales PDF for today and the six days before it, one section per day,
        /// oldest first. The window is recomputed here rather than taken from the caller, so sales
        /// outside it are ignored. Day totals come from each sale's Total and GananciaTotal and are
        /// added into the week totals shown at the end.
        /// </summary>
        private static void GenerarPdfVentas(System.Collections.Generic.IReadOnlyCollection<Punto_de_Venta.Modelos.Venta> sales, string filePath)
        {
            var culture = CultureInfo.GetCultureInfo("es-MX");
            DateTime today = DateTime.Today;
            var weekStart = today.AddDays(-6);
            decimal totalWeek = 0;
            decimal totalProfitWeek = 0;

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Segoe UI"));

                    page.Header().Column(col =>
                    {
                        col.Item().Text("RESUMEN DE VENTAS (SEMANAL)").SemiBold().FontSize(18).FontColor(Colors.Blue.Darken2);
                        col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                    });

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        // Days with no sales still get a section, with a placeholder row and zero
                        // totals.
                        for (var day = weekStart; day <= today; day = day.AddDays(1))
                        {
                            var dailySales = sales.Where(s => s.FechaHora.Date == day).ToList();
                            decimal dailyTotal = dailySales.Sum(s => s.Total);
                            decimal dailyProfit = dailySales.Sum(s => s.GananciaTotal);

                            totalWeek += dailyTotal;
                            totalProfitWeek += dailyProfit;

                            col.Item().PaddingTop(10).Text("Dia: " + day.ToString("dd/MM/yyyy", culture)).Bold().FontSize(12);
                            col.Item().PaddingTop(5).PaddingBottom(5).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(40);
                                    columns.RelativeColumn();
                                    columns.ConstantColumn(80);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Cant").SemiBold();
                                    header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Producto").SemiBold();
                                    header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text("Subtotal").SemiBold().AlignRight();
                                });

                                // Line items come from the sale's product list when it has
                                // entries; otherwise the comma-separated summary text is parsed,
                                // and those items carry no subtotal.
                                var itemsDelDia = new System.Collections.Generic.List<(string Nombre, decimal Cant, decimal Sub)>();
                                foreach (var s in dailySales)
                                {
                                    if (s.Productos.Count > 0)
                                    {
                                        itemsDelDia.AddRange(s.Productos.Select(p => (p.Nombre, p.Cantidad, p.Subtotal)));
                                    }
                                    else if (!string.IsNullOrWhiteSpace(s.ProductosResumen))
                                    {
                                        foreach (var p in s.ProductosResumen.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                                        {
                                            // Matches "name xqty" with the quantity at the end:
                                            // "Refresco x2" gives Refresco with quantity 2, and
                                            // "Queso x1.5" gives 1.5. An entry without that
                                            // suffix, or whose quantity does not parse, counts as
                                            // 1 of the whole text.
                                            var m = Regex.Match(p, @"^(?<name>.+?)\s+x(?<qty>[\d\.]+)$");
                                            if (m.Success && decimal.TryParse(m.Groups["qty"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var qty))
                                            {
                                                itemsDelDia.Add((m.Groups["name"].Value.Trim(), qty, 0m));
                                            }
                                            else
                                            {
                                                itemsDelDia.Add((p.Trim(), 1m, 0m));
                                            }
                                        }
                                    }
                                }

                                // Items are grouped by name ignoring case and sorted, and each
                                // group's key is the spelling of its first item. A group whose
                                // subtotals sum to zero, such as one built only from summary text,
                                // shows a dash instead of an amount.
                                var summarized = itemsDelDia
                                    .GroupBy(i => i.Nombre, StringComparer.OrdinalIgnoreCase)
                                    .OrderBy(g => g.Key);

                                bool sinVentas = true;
                                foreach (var item in summarized)
                                {
                                    sinVentas = false;
                                    decimal totalCant = item.Sum(x => x.Cant);
                                    decimal totalSub = item.Sum(x => x.Sub);

                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(2).Text(totalCant.ToString("0.###", culture));
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(2).Text(item.Key);
                                    table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten4).PaddingVertical(2).Text(totalSub > 0 ? totalSub.ToString("C2", culture) : "-").AlignRight();
                                }

                                if (sinVentas)
                                {
                                    table.Cell().ColumnSpan(3).Text("(Sin ventas registradas)").Italic().FontColor(Colors.Grey.Medium);
                                }
                            });

                            // Shown after the table even on days without sales, where both amounts
                            // are zero.
                            col.Item().PaddingBottom(10).AlignRight().Text("Total del dia: " + dailyTotal.ToString("C2", culture) + " | Ganancia: " + dailyProfit.ToString("C2", culture)).SemiBold().FontColor(Colors.Green.Darken2);
                            col.Item().LineHorizontal(1).LineColor(Colors.Grey.Lighten3);
                        }

                        // Placed after the loop, so the week totals include every day.
                        col.Item().PaddingTop(20).Background(Colors.Grey.Lighten4).Padding(10).Column(totals =>
                        {
                            totals.Item().Text("GRAN TOTAL SEMANAL: " + totalWeek.ToString("C2", culture)).Bold().FontSize(14);
                            totals.Item().Text("GANANCIA TOTAL SEMANAL: " + totalProfitWeek.ToString("C2", culture)).Bold().FontSize(14).FontColor(Colors.Green.Darken2);
                        });
                    });

                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Pagina ");
                        x.CurrentPageNumber();
                        x.Span(" de ");
                        x.TotalPages();
                    });
                });
            }).GeneratePdf(filePath);
        }
        /// <summary>
        /// Sets the next automatic backup to now plus the configured interval; a zero or negative
        /// interval, or any error loading the config, uses 60 minutes. Example: an interval of 30
        /// set at 10:00 makes the next backup due at 10:30. Each call pushes the next backup out by
        /// a full interval, and the method is static so it can be called without a window instance.
        /// </summary>
        public static void ReiniciarTemporizadorRespaldo()
        {
            try
            {
                var c = AppConfig.Load(false);
                int minutos = c.IntervaloRespaldoMinutos > 0 ? c.IntervaloRespaldoMinutos : 60;
                _proximoRespaldoAuto = DateTime.Now.AddMinutes(minutos);
            }
            catch
            {
                _proximoRespaldoAuto = DateTime.Now.AddMinutes(60);
            }
        }

        /// <summary>
        /// Starts the automatic backup loop on a pool thread. Every ten seconds it compares the
        /// clock with _proximoRespaldoAuto. When a backup is due it reschedules first, then writes
        /// a local backup to the configured folder, then uploads to Google Drive when the
        /// auto-backup setting is on and a user is signed in. Each step logs and swallows its own
        /// errors so the loop keeps running; cancelling _ctsAutoBackup ends it.
        /// </summary>
        private void IniciarRespaldoAutomaticoSilencioso()
        {
            ReiniciarTemporizadorRespaldo();

            _ = Task.Run(async () =>
            {
                while (!_ctsAutoBackup.Token.IsCancellationRequested)
                {
                    try
                    {
                        // The token also cancels this delay, so the loop exits without waiting out
                        // the ten seconds.
                        await Task.Delay(TimeSpan.FromSeconds(10), _ctsAutoBackup.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    if (DateTime.Now >= _proximoRespaldoAuto)
                    {
                        // Rescheduling before the backup means a slow or failing backup does not
                        // lead to a new attempt every ten seconds.
                        ReiniciarTemporizadorRespaldo();

                        try
                        {
                            var cfg = AppConfig.Load(false);
                            BackupService.GenerarRespaldo("Auto", cfg.RutaRespaldos);
                        }
                        catch (Exception ex)
                        {
                            PosLogger.Warn("MainWindow.AutoBackupLocal", ex.Message);
                        }

                        if (Punto_de_Venta.Properties.Settings.Default.RespaldoAutoActivo && GoogleDriveBackupService.UsuarioEstaAutenticado())
                        {
                            try
                            {
                                // The Drive upload runs after the local backup attempt, whether or
                                // not that attempt succeeded.
                                await GoogleDriveBackupService.RespaldarEnDriveAsync(null, true).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                PosLogger.Warn("MainWindow.AutoBackupDrive", ex.Message);
                            }
                        }
                    }
                }
            }, _ctsAutoBackup.Token);
        }
    }
}
