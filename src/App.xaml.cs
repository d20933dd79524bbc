/*
 * Starts the point-of-sale application. It blocks a second running copy, routes unhandled errors
 * to a rotating log file, and prepares the PDF library and the database. It then applies the saved
 * language, theme and accent, and opens either the welcome window or the main window. The optional
 * local server and the background updater run on thread-pool tasks, so startup does not wait for
 * them. ServidorWeb is shared by the start, stop and status methods, and SetDarkMode replaces the
 * Theme* brushes held in application resources.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas;
using LicenseType = QuestPDF.Infrastructure.LicenseType;
using Velopack;

namespace Punto_de_Venta
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field for the whole run so the named mutex object stays alive and keeps
        /// blocking later instances.
        /// </summary>
        private static Mutex _singleInstanceMutex;

        /// <summary>
        /// Created lazily on the first start attempt. Until then it stays null, which
        /// EsServidorLocalActivo reports as not running.
        /// </summary>
        public static ServidorLocal ServidorWeb { get; private set; }

        public bool IsDarkMode { get; private set; }

        /// <summary>
        /// Reuses the existing instance and only starts it when it is not already running, so
        /// repeated calls never start it twice. Failures are swallowed, so callers learn the
        /// outcome from EsServidorLocalActivo.
        /// </summary>
        public static async Task IniciarServidorLocalAsync()
        {
            try
            {
                if (ServidorWeb == null)
                {
                    ServidorWeb = new ServidorLocal();
                }
                if (!ServidorWeb.EstaCorriendo)
                {
                    await ServidorWeb.IniciarAsync(5000, 5001);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The instance is kept after stopping, so a later start reuses it.
        /// </summary>
        public static async Task DetenerServidorLocalAsync()
        {
            try
            {
                if (ServidorWeb != null)
                {
                    await ServidorWeb.DetenerAsync();
                }
            }
            catch
            {
            }
        }

        public static bool EsServidorLocalActivo()
        {
            return ServidorWeb != null && ServidorWeb.EstaCorriendo;
        }

        private static string ErrorLogPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "POS_DataStorage", "error_log.txt");

        /// <summary>
        /// Accepts any string ColorConverter parses; for example "#007AFF" gives RGB 0,122,255. A
        /// null or invalid value throws inside the try and leaves the current accent in place.
        /// </summary>
        public static void CambiarColorAcento(string codigoHexadecimal)
        {
            try
            {
                var pincel = new SolidColorBrush((Color)ColorConverter.ConvertFromString(codigoHexadecimal));
                Current.Resources["ThemeAccent"] = pincel;
            }
            catch
            {
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch
            {
            }

            // The update library's startup handling runs first, before the mutex, the error hooks
            // or any window exist.
            VelopackApp.Build().Run();

            // The Global\ prefix puts the mutex in the machine-wide namespace, so copies started
            // from other Windows sessions are blocked too.
            _singleInstanceMutex = new Mutex(true, "Global\\POS_PuntoDeVenta_SingleInstance_Mutex", out bool esInstanciaNueva);
            if (!esInstanciaNueva)
            {
                MessageBox.Show("El sistema Punto de Venta ya se encuentra en ejecucion.", "Aviso del Sistema", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            base.OnStartup(e);

            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.UseSystemFonts = true;
            QuestPDF.Settings.ThrowOnMissingFontFamilies = false;

            DatabaseHelper.InicializarBaseDeDatos();
            DatabaseHelper.ActualizarEsquemaVentas();

            // Starts from defaults, so if loading or applying the settings throws, the checks
            // below still see a valid object with the server off and an empty business name.
            AppConfig config = new AppConfig();
            try
            {
                config = AppConfig.Load(false);
                IdiomaService.AplicarIdioma(config.Idioma);
                // SetDarkMode writes its own ThemeAccent, so the saved accent must be applied
                // after it to take effect.
                SetDarkMode(config.ModoOscuro);
                CambiarColorAcento(config.ColorAcentoHex);
            }
            catch (Exception ex)
            {
                RegistrarErrorEnArchivo(ex, "Startup Init");
                SetDarkMode(false);
            }

            if (config.ServidorLocalHabilitado)
            {
                Task.Run(async () => await IniciarServidorLocalAsync());
            }

            // With no config file, Load yields defaults with an empty name, so a first run opens
            // the welcome window.
            if (!AppConfig.ExisteArchivoConfiguracion() && string.IsNullOrWhiteSpace(config.NombreNegocio))
            {
                new Bienvenida().Show();
            }
            else
            {
                new MainWindow().Show();
            }

            Task.Run(async () => await ActualizadorServicio.EjecutarActualizacionSilenciosaAsync());
        }

        private static SolidColorBrush Pincel(byte r, byte g, byte b)
        {
            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        /// <summary>
        /// Each call installs fresh brushes for the chosen palette. Both palettes set ThemeAccent,
        /// overriding any earlier CambiarColorAcento call.
        /// </summary>
        public void SetDarkMode(bool isDark)
        {
            IsDarkMode = isDark;
            string rutaLogo = "pack://application:,,,/Imagenes/GARVIVEX_logo.png";
            Current.Resources["ThemeLogo"] = new BitmapImage(new Uri(rutaLogo));

            if (isDark)
            {
                Resources["ThemeWindowBackground"] = Pincel(28, 28, 30);
                Resources["ThemeSurfaceBackground"] = Pincel(44, 44, 46);
                Resources["ThemeInputBackground"] = Pincel(58, 58, 60);
                Resources["ThemeBorder"] = Pincel(72, 72, 74);
                Resources["ThemeTextForeground"] = Pincel(242, 242, 247);
                Resources["ThemeMutedForeground"] = Pincel(142, 142, 147);
                Resources["ThemeAccent"] = Pincel(10, 132, 255);
                return;
            }

            Resources["ThemeWindowBackground"] = Pincel(242, 242, 247);
            Resources["ThemeSurfaceBackground"] = Pincel(255, 255, 255);
            Resources["ThemeInputBackground"] = Pincel(250, 250, 250);
            Resources["ThemeBorder"] = Pincel(229, 229, 234);
            Resources["ThemeTextForeground"] = Pincel(28, 28, 30);
            Resources["ThemeMutedForeground"] = Pincel(142, 142, 147);
            Resources["ThemeAccent"] = Pincel(0, 122, 255);
        }

        /// <summary>
        /// Out-of-memory errors are only logged; leaving Handled false lets that exception continue
        /// and end the application. Every other UI-thread error is logged, shown, and marked
        /// handled so the application keeps running.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e.Exception is OutOfMemoryException)
            {
                RegistrarErrorEnArchivo(e.Exception, "Falta Critica de Memoria");
                return;
            }

            RegistrarErrorEnArchivo(e.Exception, "UI Dispatcher");
            MessageBox.Show("Ocurrio un problema inesperado:\n\n" + e.Exception.Message + "\n\nLos detalles se guardaron en 'error_log.txt'.", "Aviso del Sistema", MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Handled = true;
        }

        /// <summary>
        /// This event cannot keep the process alive; it only records and reports the error. Thrown
        /// objects that are not Exceptions are ignored.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                RegistrarErrorEnArchivo(ex, "AppDomain Background");
                MessageBox.Show("Error critico en segundo plano:\n\n" + ex.Message + "\n\nSe registro el incidente en la bitacora.", "Error Critico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Marks the exception observed once it has been logged.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            RegistrarErrorEnArchivo(e.Exception, "TaskScheduler Asincrono");
            e.SetObserved();
        }

        /// <summary>
        /// Each entry is a framed block with the local time, origin, type, message and full
        /// ToString output, appended as UTF-8. Every failure is swallowed, so logging never throws
        /// from inside an exception handler.
        /// </summary>
        private static void RegistrarErrorEnArchivo(Exception ex, string origen)
        {
            try
            {
                string carpeta = Path.GetDirectoryName(ErrorLogPath);
                Directory.CreateDirectory(carpeta);

                // Past 5,242,880 bytes (5 MiB) the log becomes error_log.old, so at most two files
                // exist.
                if (File.Exists(ErrorLogPath) && new FileInfo(ErrorLogPath).Length > 5242880L)
                {
                    string rutaAnterior = Path.Combine(carpeta, "error_log.old");
                    // Deleting first is required because File.Move fails when the destination
                    // exists; File.Delete does not throw when the file is missing.
                    File.Delete(rutaAnterior);
                    File.Move(ErrorLogPath, rutaAnterior);
                }

                var sb = new StringBuilder();
                sb.AppendLine("==================================================");
                sb.AppendLine($"FECHA Y HORA: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"ORIGEN: {origen}");
                sb.AppendLine($"TIPO: {ex.GetType().FullName}");
                sb.AppendLine($"MENSAJE: {ex.Message}");
                sb.AppendLine("DETALLES (STACK TRACE):");
                sb.AppendLine(ex.ToString());
                sb.AppendLine("==================================================");
                sb.AppendLine();

                File.AppendAllText(ErrorLogPath, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
