/*
 * Replaces the standard message box with a borderless, transparent, maximized window that covers
 * the screen. Its title and text are translated through IdiomaService, and its buttons are built
 * in code for the OK, YesNo and OKCancel layouts. The static Show overloads all lead to one
 * overload that constructs the dialog, blocks on ShowDialog and returns Resultado, which a button
 * click or Escape sets before closing. ShowWithDelay adds a countdown that keeps the single OK
 * button disabled and Escape ignored until the given number of seconds has passed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta.Vistas
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Keeps its default value, MessageBoxResult.None, if the window closes without a button
        /// click or Escape.
        /// </summary>
        public MessageBoxResult Resultado { get; private set; }
        private int _segundosRestantes;
        private DispatcherTimer? _timerBloqueo;

        private CustomMessageBox(Window? owner, string mensaje, string titulo, MessageBoxButton botones, MessageBoxImage icono, int segundosBloqueo = 0)
        {
            InitializeComponent();

            // A negative delay is clamped to 0, which means no countdown.
            _segundosRestantes = Math.Max(0, segundosBloqueo);

            // FORZAR ESTILO PREMIUM: Ignoramos el icono genérico de Windows
            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.Background = System.Windows.Media.Brushes.Transparent;

            // Configurar comportamiento de Overlay y Dueño
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Maximizing a transparent, borderless window lets its content cover the whole screen
            // as an overlay.
            this.WindowState = WindowState.Maximized; // Ocupa toda la pantalla para el overlay

            // Without an explicit owner, the main window is used only if it is visible, so a
            // dialog shown before the main window appears has no owner.
            if (owner != null)
            {
                this.Owner = owner;
            }
            else if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                this.Owner = Application.Current.MainWindow;
            }

            // Navegación cíclica del teclado dentro del diálogo
            System.Windows.Input.KeyboardNavigation.SetTabNavigation(this, System.Windows.Input.KeyboardNavigationMode.Cycle);
            // Tab, arrow and Ctrl+Tab navigation all wrap around inside the dialog instead of
            // leaving it.
            System.Windows.Input.KeyboardNavigation.SetDirectionalNavigation(this, System.Windows.Input.KeyboardNavigationMode.Cycle);
            System.Windows.Input.KeyboardNavigation.SetControlTabNavigation(this, System.Windows.Input.KeyboardNavigationMode.Cycle);

            // Interceptar Teclas a nivel Ventana
            this.PreviewKeyDown += CustomMessageBox_PreviewKeyDown;

            // Aplicar Textos (Traducencia Estricta)
            TxtTitle.Text = IdiomaService.TraducirTexto(titulo);
            TxtMessage.Text = IdiomaService.TraducirTexto(mensaje);

            // Generar Botones con Foco Automático
            ConfigurarBotones(botones);

            // Animación de Entrada de la Tarjeta
            this.Loaded += (_, _) => MainWindow.AnimarEntradaElemento(this.Content as UIElement);
            // The countdown timer is stopped when the window closes, so its ticks do not keep
            // running against a closed dialog.
            this.Closed += (_, _) => _timerBloqueo?.Stop();
        }

        private void CustomMessageBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // During the countdown Escape is swallowed, so the dialog cannot be dismissed
                // before OK is enabled.
                if (_segundosRestantes > 0)
                {
                    e.Handled = true;
                    return;
                }

                // A one-column layout maps Escape to OK; any two-column layout, including YesNo,
                // returns Cancel rather than No.
                Resultado = BotonesGrid.Columns == 1 ? MessageBoxResult.OK : MessageBoxResult.Cancel;
                this.Close();
                e.Handled = true;
            }
        }

        private void ConfigurarBotones(MessageBoxButton botones)
        {
            BotonesGrid.Children.Clear();

            if (botones == MessageBoxButton.OK)
            {
                // Columns is set before CrearBoton runs because CrearBoton reads it to make the
                // lone OK button the cancel button as well.
                BotonesGrid.Columns = 1;
                var btnOk = CrearBoton(_segundosRestantes > 0 ? $"OK ({_segundosRestantes}s)" : "OK", MessageBoxResult.OK, true);
                if (_segundosRestantes > 0)
                {
                    btnOk.IsEnabled = false;
                    // Worked example: with 3 seconds the button starts as OK (3s), and the ticks
                    // show OK (2s) and then OK (1s). The third tick reaches 0, stops the timer,
                    // and enables and focuses the button, about three seconds after the dialog is
                    // built.
                    _timerBloqueo = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _timerBloqueo.Tick += (_, _) =>
                    {
                        _segundosRestantes--;
                        if (_segundosRestantes > 0)
                        {
                            btnOk.Content = $"OK ({_segundosRestantes}s)";
                        }
                        else
                        {
                            _timerBloqueo?.Stop();
                            btnOk.Content = "OK";
                            btnOk.IsEnabled = true;
                            btnOk.Focus();
                            System.Windows.Input.Keyboard.Focus(btnOk);
                        }
                    };
                    _timerBloqueo.Start();
                }
                BotonesGrid.Children.Add(btnOk);
            }
            else if (botones == MessageBoxButton.YesNo)
            {
                BotonesGrid.Columns = 2;
                // Agregamos en orden visual: No | Sí
                BotonesGrid.Children.Add(CrearBoton("No", MessageBoxResult.No, false));
                BotonesGrid.Children.Add(CrearBoton(IdiomaService.EsIngles() ? "Yes" : "Si", MessageBoxResult.Yes, true));
            }
            else if (botones == MessageBoxButton.OKCancel)
            {
                BotonesGrid.Columns = 2;
                BotonesGrid.Children.Add(CrearBoton(IdiomaService.EsIngles() ? "Cancel" : "Cancelar", MessageBoxResult.Cancel, false));
                BotonesGrid.Children.Add(CrearBoton("OK", MessageBoxResult.OK, true));
            }
        }

        /// <summary>
        /// A button is default when primary, and cancel when it yields Cancel or No or is the
        /// primary button of a one-column grid. The primary button takes keyboard focus once
        /// loaded, and every click stores its result and closes the window.
        /// </summary>
        private Button CrearBoton(string texto, MessageBoxResult resultadoAlClic, bool esPrimario)
        {
            var btn = new Button
            {
                Content = texto,
                Style = esPrimario ? (Style)FindResource("AlertPrimaryButtonStyle") : (Style)FindResource("AlertButtonStyle"),
                IsDefault = esPrimario,
                IsCancel = resultadoAlClic == MessageBoxResult.Cancel || resultadoAlClic == MessageBoxResult.No || (BotonesGrid.Columns == 1 && esPrimario)
            };

            if (esPrimario)
            {
                // Focus is deferred to Loaded so the button is already in the visual tree when it
                // asks for focus; Keyboard.Focus is called alongside Focus.
                btn.Loaded += (s, e) => {
                    btn.Focus();
                    System.Windows.Input.Keyboard.Focus(btn); // Inject focus into WPF Input Manager
                };
            }

            btn.Click += (s, e) =>
            {
                Resultado = resultadoAlClic;
                this.Close();
            };

            return btn;
        }
        /// <summary>
        /// The body is empty, so a mouse press on the backdrop neither closes the dialog nor sets
        /// Resultado.
        /// </summary>
        private void Fondo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // BLOQUEAR EL CLIC FUERA. El usuario debe presionar un botón.
        }

        // ==========================================
        // MÉTODOS ESTÁTICOS EMULANDO WPF MESSAGEBOX
        // ==========================================
        public static MessageBoxResult Show(string mensaje) => Show(null, mensaje, "Mensaje", MessageBoxButton.OK, MessageBoxImage.None);
        public static MessageBoxResult Show(string mensaje, string titulo) => Show(null, mensaje, titulo, MessageBoxButton.OK, MessageBoxImage.None);
        public static MessageBoxResult Show(string mensaje, string titulo, MessageBoxButton botones) => Show(null, mensaje, titulo, botones, MessageBoxImage.None);
        public static MessageBoxResult Show(string mensaje, string titulo, MessageBoxButton botones, MessageBoxImage icono) => Show(null, mensaje, titulo, botones, icono);
        public static MessageBoxResult Show(Window? owner, string mensaje) => Show(owner, mensaje, "Mensaje", MessageBoxButton.OK, MessageBoxImage.None);
        public static MessageBoxResult Show(Window? owner, string mensaje, string titulo) => Show(owner, mensaje, titulo, MessageBoxButton.OK, MessageBoxImage.None);
        public static MessageBoxResult Show(Window? owner, string mensaje, string titulo, MessageBoxButton botones) => Show(owner, mensaje, titulo, botones, MessageBoxImage.None);

        /// <summary>
        /// ShowDialog returns only after a button or Escape closes the window, so Resultado already
        /// holds the choice. No delay is passed here, so dialogs from these overloads never run the
        /// countdown.
        /// </summary>
        public static MessageBoxResult Show(Window? owner, string mensaje, string titulo, MessageBoxButton botones, MessageBoxImage icono)
        {
            var msg = new CustomMessageBox(owner, mensaje, titulo, botones, icono);
            msg.ShowDialog(); // Modal bloqueante como el original
            return msg.Resultado;
        }

        /// <summary>
        /// The delay only takes effect with the OK layout, which is the layout this method always
        /// uses.
        /// </summary>
        public static MessageBoxResult ShowWithDelay(Window? owner, string mensaje, string titulo, int segundos)
        {
            var msg = new CustomMessageBox(owner, mensaje, titulo, MessageBoxButton.OK, MessageBoxImage.Information, segundos);
            msg.ShowDialog();
            return msg.Resultado;
        }
    }
}
