/*
 * Runs a first-run setup wizard window. It starts with a looping intro video and then three steps:
 * store and ticket details, printer and scale hardware, and opening cash fund plus admin PIN. The
 * current step lives in _pasoActual, and ActualizarVistaPasos rebuilds panel visibility, progress
 * bar and badges from it after every change. Language and theme switches apply at once but are
 * written to AppConfig only when a config file already exists. Finishing, skipping the intro or
 * restoring a .db backup each save the config, set _setupCompletado, open MainWindow and close
 * this window. Closing the window any other way shuts the application down through OnClosed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta.Vistas
{
    public partial class Bienvenida : Window
    {
        /// <summary>
        /// Kept within 0..3 by the navigation handlers. Siguiente only increments below 3 and
        /// Anterior only decrements above 1, so once the intro is left the buttons never return to
        /// step 0.
        /// </summary>
        private int _pasoActual = 0; // 0: Intro, 1: Configuración (Tienda/Ticket), 2: Hardware, 3: Fondo y Seguridad
        /// <summary>
        /// Set only just before handing off to MainWindow. OnClosed reads it to decide whether
        /// closing this window ends the application, so it must be true before Close() runs.
        /// </summary>
        private bool _setupCompletado = false;
        /// <summary>
        /// Reentrancy guard that is true while SincronizarControlesIdioma changes the header combo
        /// in code. The SelectionChanged handler and CambiarIdioma ignore that change instead of
        /// reapplying the language again.
        /// </summary>
        private bool _actualizandoIdioma = false;

        public Bienvenida()
        {
            InitializeComponent();
            try
            {
                // A failure to load the icon resource is swallowed, and the window keeps its
                // default icon.
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Imagenes/GARVIVEX_icono.ico"));
            }
            catch { }
            // The saved language is applied before the combos and texts are filled, so every
            // IdiomaService.Obtener call below returns strings in that language.
            var config = AppConfig.Load(forzarLectura: false);
            Punto_de_Venta.Servicios.IdiomaService.AplicarIdioma(config.Idioma);

            // Both loaders put a placeholder at index 0, and later code treats index 0 as "no
            // printer" or "auto port".
            CargarImpresoras();
            CargarPuertos();
            ActualizarVistaPasos();
            BtnThemeToggle.Content = config.ModoOscuro ? "☀️" : "🌙";

            // Pre-cargar nombre de tienda si existe
            if (!string.IsNullOrWhiteSpace(config.NombreNegocio))
            {
                TxtNombreNegocio.Text = config.NombreNegocio;
            }
            // Runs before AplicarTextosDinamicos so the header combo shows the active language
            // without triggering CambiarIdioma, thanks to the _actualizandoIdioma guard.
            SincronizarControlesIdioma();
            AplicarTextosDinamicos();

            if (CmbAnchoTicket != null)
            {
                // Maps the saved width onto the combo: above 34 characters picks index 1,
                // otherwise index 0. For example, 42 selects index 1 and 32 selects index 0.
                CmbAnchoTicket.SelectedIndex = config.AnchoTicketCaracteres > 34 ? 1 : 0;
            }

            // Called explicitly because the selection change above fires no event when the index
            // is already the one being set.
            ActualizarVistaPreviaTicket();
            ActualizarEstadoBasculaUI();

            // Precargar configuraciones premium si tiene licencia
            if (Punto_de_Venta.Servicios.LicenciaService.EsPremium())
            {
                // Runs after AplicarTextosDinamicos has put in the default footer, so saved
                // premium values overwrite those defaults. Free licenses keep the locked, cleared
                // fields.
                if (!string.IsNullOrWhiteSpace(config.DireccionNegocio))
                {
                    TxtDireccion.Text = config.DireccionNegocio;
                }
                if (!string.IsNullOrWhiteSpace(config.MensajePie))
                {
                    TxtMensajePie.Text = config.MensajePie;
                }
            }
        }

        /// <summary>
        /// Selects index 1 for English and 0 otherwise. The finally block resets the guard even if
        /// setting the selection throws, which keeps later user changes from being ignored for
        /// good.
        /// </summary>
        private void SincronizarControlesIdioma()
        {
            _actualizandoIdioma = true;
            try
            {
                bool english = Punto_de_Venta.Servicios.IdiomaService.EsIngles();
                if (CmbIdiomaHeader != null)
                {
                    CmbIdiomaHeader.SelectedIndex = english ? 1 : 0;
                }
            }
            finally
            {
                _actualizandoIdioma = false;
            }
        }

        private void CambiarIdioma(string codigo)
        {
            // Stops the change from being reapplied while the header combo is being synchronized
            // in code.
            if (_actualizandoIdioma)
            {
                return;
            }

            Punto_de_Venta.Servicios.IdiomaService.AplicarIdioma(codigo);
            var config = AppConfig.Load(forzarLectura: false);
            // Stores IdiomaActual as reported by the service after applying, not the raw code from
            // the combo Tag.
            config.Idioma = Punto_de_Venta.Servicios.IdiomaService.IdiomaActual;
            // Same rule as the theme toggle: language is persisted only into an existing file. On
            // a true first run, nothing is written until the wizard finishes or is skipped.
            if (AppConfig.ExisteArchivoConfiguracion())
            {
                config.Save();
            }

            SincronizarControlesIdioma();
            AplicarTextosDinamicos();
            if (CmbAnchoTicket != null)
            {
                // Resets the width combo to the width saved in config, so an unsaved width choice
                // is replaced on a language switch. The preview is then redrawn with it.
                CmbAnchoTicket.SelectedIndex = config.AnchoTicketCaracteres > 34 ? 1 : 0;
            }

            ActualizarVistaPreviaTicket();
            ActualizarEstadoBasculaUI();
        }

        private void AplicarTextosDinamicos()
        {
            // Index 0 is the localized "none" entry; replacing it in place relocalizes it without
            // touching the printer names after it.
            if (CmbImpresoras != null && CmbImpresoras.Items.Count > 0)
            {
                int impresoraSel = CmbImpresoras.SelectedIndex;
                CmbImpresoras.Items[0] = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomePrinterNone", "(Ninguna / Mas tarde)");
                // Replacing Items[0] can clear the selection, so the previous index is restored.
                // If nothing was selected (-1), it falls back to 0.
                CmbImpresoras.SelectedIndex = impresoraSel >= 0 ? impresoraSel : 0;
            }

            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium())
            {
                // On a free license this runs on every call and overwrites the text. Anything in
                // the address box is cleared and the footer is reset to the free default in the
                // current language.
                LblDireccion.Text = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomeAddressLocked", "Direccion (Opcional) 🔒");
                TxtDireccion.IsEnabled = false;
                TxtDireccion.Text = string.Empty;
                TxtDireccion.ToolTip = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomePremiumTicketTooltip", "Personalizacion de ticket exclusiva de Version Premium");

                LblMensajeTicket.Text = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomeTicketMsgLocked", "Mensaje del Ticket 🔒");
                TxtMensajePie.IsEnabled = false;
                TxtMensajePie.Text = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomeTicketFreeDefault", "GRACIAS POR SU COMPRA\nVuelva pronto");
                TxtMensajePie.ToolTip = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomePremiumTicketTooltip", "Personalizacion de ticket exclusiva de Version Premium");

                LblPinAdminTitulo.Text = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomePinLocked", "PIN de Administrador (4 digitos) 🔒");
                TxtPinAdmin.IsEnabled = false;
                LblPinAdminDesc.Text = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomePinLockedDesc", "El PIN de seguridad y autorizacion de cancelaciones requiere Version Premium.");

                if (BannerPromoGratis != null)
                {
                    BannerPromoGratis.Visibility = Visibility.Visible;
                }
            }
            else
            {
                if (BannerPromoGratis != null)
                {
                    BannerPromoGratis.Visibility = Visibility.Collapsed;
                }

                // On premium, the footer is replaced only when it is empty or still one of the two
                // known default texts. A language switch then swaps the default into the new
                // language while a custom message typed by the user is kept.
                if (string.IsNullOrWhiteSpace(TxtMensajePie.Text) ||
                    TxtMensajePie.Text == "Gracias por su preferencia!" ||
                    TxtMensajePie.Text == "Thank you for your business!")
                {
                    TxtMensajePie.Text = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomeTicketMsgDefault", "Gracias por su preferencia!");
                }
            }
        }

        private void CmbIdiomaHeader_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_actualizandoIdioma)
            {
                return;
            }

            // Only ComboBoxItems whose Tag is a string are acted on. The Tag is the language code
            // passed to CambiarIdioma.
            if (CmbIdiomaHeader?.SelectedItem is ComboBoxItem item && item.Tag is string codigo)
            {
                CambiarIdioma(codigo);
            }
        }

        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle does nothing unless the running application is the App type, which
            // exposes IsDarkMode and SetDarkMode.
            if (Application.Current is App app)
            {
                // Like the language, the theme is written only if the file already exists, so the
                // welcome still shows until Finalizar or Omitir saves it.
                bool isDark = !app.IsDarkMode;
                app.SetDarkMode(isDark);
                // The button shows the icon of the mode a click would switch to: a sun while dark,
                // a moon while light.
                BtnThemeToggle.Content = isDark ? "☀️" : "🌙";

                AppConfig config = AppConfig.Load(forzarLectura: false);
                config.ModoOscuro = isDark;
                if (AppConfig.ExisteArchivoConfiguracion())
                {
                    config.Save();
                }
            }
        }

        private void VideoIntro_Loaded(object sender, RoutedEventArgs e)
        {
            // Playback starts when the element is loaded. VideoIntro_MediaEnded rewinds it to the
            // start when it ends.
            VideoIntro.Play();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter acts as the primary button of the current step. Step 0 starts the wizard,
            // steps 1 and 2 advance through the same validation as Siguiente, and step 3 finishes.
            if (e.Key == Key.Enter)
            {
                if (_pasoActual == 0)
                {
                    BtnIniciarIntro_Click(this, new RoutedEventArgs());
                }
                else if (_pasoActual < 3)
                {
                    BtnSiguiente_Click(this, new RoutedEventArgs());
                }
                else if (_pasoActual == 3)
                {
                    BtnFinalizar_Click(this, new RoutedEventArgs());
                }
            }
        }

        private void CargarImpresoras()
        {
            // The "none" entry always exists at index 0, even if printer enumeration fails and the
            // failure is swallowed.
            CmbImpresoras.Items.Add(Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomePrinterNone", "(Ninguna / Mas tarde)"));
            try
            {
                foreach (var printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    // InstalledPrinters yields printer names as strings, so
                    // SelectedItem.ToString() later returns the name saved to config or used for
                    // the test print.
                    CmbImpresoras.Items.Add(printer);
                }
            }
            catch { }
            CmbImpresoras.SelectedIndex = 0;
        }

        private void CargarPuertos()
        {
            // "(Auto)" at index 0 is not localized. Finalizing with it leaves the saved scale port
            // unchanged, while the scale test uses the first detected port instead.
            CmbPuertosCOM.Items.Add("(Auto)");
            try
            {
                foreach (var puerto in Punto_de_Venta.Servicios.BasculaService.ObtenerPuertosDisponibles())
                {
                    CmbPuertosCOM.Items.Add(puerto);
                }
            }
            catch { }
            CmbPuertosCOM.SelectedIndex = 0;
        }

        private void BtnIniciarIntro_Click(object sender, RoutedEventArgs e)
        {
            _pasoActual = 1;
            // The video is stopped before step 1 is shown, since the intro panel is collapsed from
            // here on.
            VideoIntro.Stop();
            ActualizarVistaPasos();
        }

        private void ActualizarVistaPasos()
        {
            // Exactly one step panel is visible at a time, chosen by _pasoActual.
            PanelPaso0.Visibility = _pasoActual == 0 ? Visibility.Visible : Visibility.Collapsed;
            PanelPaso1.Visibility = _pasoActual == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelPaso2.Visibility = _pasoActual == 2 ? Visibility.Visible : Visibility.Collapsed;
            PanelPaso3.Visibility = _pasoActual == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Barra de botones inferior
            GridNavegacion.Visibility = _pasoActual == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Mostrar / ocultar barra de progreso e indicadores en intro
            BarraProgreso.Visibility = _pasoActual == 0 ? Visibility.Collapsed : Visibility.Visible;
            PanelPasosIndicador.Visibility = _pasoActual == 0 ? Visibility.Collapsed : Visibility.Visible;

            // The animation has only a target value, so it starts from the bar's current value.
            // Going back animates the bar downward just as going forward animates it upward.
            var progressAnim = new DoubleAnimation(_pasoActual, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            BarraProgreso.BeginAnimation(ProgressBar.ValueProperty, progressAnim);

            // Falls back to fixed brushes when the theme resources are not found.
            Brush accentBrush = TryFindResource("ThemeAccent") as Brush ?? Brushes.DodgerBlue;
            Brush mutedBrush = TryFindResource("ThemeMutedForeground") as Brush ?? Brushes.Gray;
            // The active badge background is the accent colour at alpha 30 of 255. For example, an
            // accent of (R 0, G 120, B 215) gives ARGB (30, 0, 120, 215). A non-solid accent brush
            // gives a transparent background.
            Brush activeBgBrush = accentBrush is SolidColorBrush solidAccent
                ? new SolidColorBrush(Color.FromArgb(30, solidAccent.Color.R, solidAccent.Color.G, solidAccent.Color.B))
                : Brushes.Transparent;

            // Only the badge of the current step gets the accent border, tint and text; the others
            // fall back to transparent and muted.
            BadgePaso1.BorderBrush = _pasoActual == 1 ? accentBrush : Brushes.Transparent;
            BadgePaso1.Background = _pasoActual == 1 ? activeBgBrush : Brushes.Transparent;
            TxtBadgePaso1.Foreground = _pasoActual == 1 ? accentBrush : mutedBrush;

            BadgePaso2.BorderBrush = _pasoActual == 2 ? accentBrush : Brushes.Transparent;
            BadgePaso2.Background = _pasoActual == 2 ? activeBgBrush : Brushes.Transparent;
            TxtBadgePaso2.Foreground = _pasoActual == 2 ? accentBrush : mutedBrush;

            BadgePaso3.BorderBrush = _pasoActual == 3 ? accentBrush : Brushes.Transparent;
            BadgePaso3.Background = _pasoActual == 3 ? activeBgBrush : Brushes.Transparent;
            TxtBadgePaso3.Foreground = _pasoActual == 3 ? accentBrush : mutedBrush;

            // Replays the fade and slide-in on the panel just made visible.
            if (_pasoActual == 1)
            {
                AnimarPaso(PanelPaso1);
            }
            else if (_pasoActual == 2)
            {
                AnimarPaso(PanelPaso2);
            }
            else if (_pasoActual == 3)
            {
                AnimarPaso(PanelPaso3);
            }
            else
            {
                AnimarPaso(PanelPaso0);
            }

            if (_pasoActual > 0)
            {
                // Hidden instead of Collapsed keeps each button's layout slot, so the navigation
                // bar does not shift between steps. Anterior stays hidden on step 1 because step 0
                // cannot be returned to.
                BtnAnterior.Visibility = _pasoActual > 1 ? Visibility.Visible : Visibility.Hidden;

                if (_pasoActual == 3)
                {
                    BtnSiguiente.Visibility = Visibility.Hidden;
                    BtnFinalizar.Visibility = Visibility.Visible;
                }
                else
                {
                    BtnSiguiente.Visibility = Visibility.Visible;
                    BtnFinalizar.Visibility = Visibility.Hidden;
                }

                if (_pasoActual == 1)
                {
                    // Focus goes to the first input of the step: the store name on step 1 and the
                    // cash fund on step 3.
                    TxtNombreNegocio.Focus();
                }
                if (_pasoActual == 3)
                {
                    TxtFondoCaja.Focus();
                }
            }
        }

        private void BtnSiguiente_Click(object sender, RoutedEventArgs e)
        {
            if (_pasoActual == 1)
            {
                // Only step 1 is validated here: a blank or whitespace store name blocks moving
                // on. Steps 2 and 3 have no checks until Finalizar.
                if (string.IsNullOrWhiteSpace(TxtNombreNegocio.Text))
                {
                    CustomMessageBox.Show(
                        Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomeStoreRequired", "El nombre de la tienda es obligatorio para poder continuar."),
                        Punto_de_Venta.Servicios.IdiomaService.Obtener("CommonNotice", "Aviso"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    TxtNombreNegocio.Focus();
                    return;
                }
            }

            // Upper bound of the step range. On step 3 the step stays where it is, and finishing
            // goes through Finalizar.
            if (_pasoActual < 3)
            {
                _pasoActual++;
                ActualizarVistaPasos();
            }
        }

        private void BtnAnterior_Click(object sender, RoutedEventArgs e)
        {
            // Lower bound for going back is step 1, so the intro panel is never shown again from
            // here.
            if (_pasoActual > 1)
            {
                _pasoActual--;
                ActualizarVistaPasos();
            }
        }

        private void VideoIntro_MediaEnded(object sender, RoutedEventArgs e)
        {
            VideoIntro.Position = TimeSpan.Zero;
        }

        private void BtnFinalizar_Click(object sender, RoutedEventArgs e)
        {
            // Validates the inputs, saves AppConfig, opens a cash shift for a positive amount,
            // then swaps to MainWindow. Any validation failure returns before anything is saved.
            string montoStr = TxtFondoCaja.Text.Trim();

            // Validación de números
            if (!string.IsNullOrWhiteSpace(montoStr))
            {
                // A value is accepted if it parses in either the invariant culture or es-MX.
                // NumberStyles.Any also allows signs, currency symbols and thousands separators,
                // so "1,500.50" parses as 1500.50. An empty field skips this check and opens no
                // shift later.
                if (!decimal.TryParse(montoStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _) &&
                    !decimal.TryParse(montoStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("es-MX"), out _))
                {
                    CustomMessageBox.Show(
                        Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomeCashInvalid", "El monto inicial del fondo de caja contiene caracteres invalidos. Solo usa numeros y un punto decimal."),
                        Punto_de_Venta.Servicios.IdiomaService.Obtener("CommonNotice", "Aviso"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    TxtFondoCaja.Focus();
                    TxtFondoCaja.SelectAll();
                    return;
                }
            }

            // Validación del PIN de Administrador
            if (!string.IsNullOrWhiteSpace(TxtPinAdmin.Password) && TxtPinAdmin.Password.Length < 4)
            {
                CustomMessageBox.Show(
                    Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomePinInvalid", "El PIN debe tener al menos 4 digitos numericos o dejarse vacio por ahora."),
                    Punto_de_Venta.Servicios.IdiomaService.Obtener("CommonNotice", "Aviso"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                TxtPinAdmin.Focus();
                return;
            }

            // Guardamos configuraciones en AppConfig
            var config = AppConfig.Load(forzarLectura: false);
            config.Idioma = Punto_de_Venta.Servicios.IdiomaService.IdiomaActual;
            config.NombreNegocio = TxtNombreNegocio.Text.Trim();

            // Free licenses save the free defaults whatever the controls hold: empty address, the
            // localized free footer and no admin PIN prompt.
            if (!Punto_de_Venta.Servicios.LicenciaService.EsPremium())
            {
                config.DireccionNegocio = string.Empty;
                config.MensajePie = Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomeTicketFreeDefault", "GRACIAS POR SU COMPRA\nVuelva pronto");
                config.SolicitarPinAdmin = false;
            }
            else
            {
                config.DireccionNegocio = TxtDireccion.Text.Trim();
                // A blank footer falls back to the free default text; otherwise the trimmed text
                // is saved.
                config.MensajePie = string.IsNullOrWhiteSpace(TxtMensajePie.Text) ? Punto_de_Venta.Servicios.IdiomaService.Obtener("WelcomeTicketFreeDefault", "GRACIAS POR SU COMPRA\nVuelva pronto") : TxtMensajePie.Text.Trim();

                // A PIN turns on SolicitarPinAdmin. An empty field turns it off but does not call
                // EstablecerNuevoPin, so whatever PIN is already stored is left as it is.
                if (!string.IsNullOrWhiteSpace(TxtPinAdmin.Password))
                {
                    config.EstablecerNuevoPin(TxtPinAdmin.Password.Trim());
                    config.SolicitarPinAdmin = true;
                }
                else
                {
                    config.SolicitarPinAdmin = false;
                }
            }

            // Index 0 is the "none" entry. Choosing it leaves the saved printer unchanged instead
            // of clearing it.
            if (CmbImpresoras.SelectedIndex > 0 && CmbImpresoras.SelectedItem != null)
            {
                config.ImpresoraSeleccionada = CmbImpresoras.SelectedItem.ToString() ?? string.Empty;
            }

            // The width comes from the selected item's Tag. A missing or non-numeric Tag leaves
            // the saved width unchanged.
            if (CmbAnchoTicket?.SelectedItem is ComboBoxItem anchoItem
                && int.TryParse(anchoItem.Tag?.ToString(), out int anchoSeleccionado))
            {
                config.AnchoTicketCaracteres = anchoSeleccionado;
            }

            config.BasculaHabilitada = ChkUsarBascula.IsChecked == true;

            // Index 0 is "(Auto)" and leaves the saved port unchanged, so the "Auto" fallback only
            // applies if ToString returns null.
            if (CmbPuertosCOM.SelectedIndex > 0 && CmbPuertosCOM.SelectedItem != null)
            {
                config.BasculaPuerto = CmbPuertosCOM.SelectedItem.ToString() ?? "Auto";
            }

            // Config is saved before the shift is opened. A failure to open the shift only shows a
            // warning, and setup still completes.
            config.Save();

            // Abrir turno de caja con el monto inicial
            if (decimal.TryParse(montoStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal montoFinal) ||
                decimal.TryParse(montoStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("es-MX"), out montoFinal))
            {
                if (montoFinal > 0)
                {
                    try
                    {
                        TurnoCajaManager.AbrirTurno(montoFinal, "Fondo de apertura");
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show("No se pudo registrar el fondo de caja inicial: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }

            // Set before Close so OnClosed does not shut the application down. MainWindow is made
            // the application's main window before this one closes.
            _setupCompletado = true;
            MainWindow mainWindow = new MainWindow();
            Application.Current.MainWindow = mainWindow;
            mainWindow.ActualizarNombreNegocioEnUI(config);
            mainWindow.Show();
            Close();
        }

        // Soporte para clic rápido en indicadores de progreso para navegar hacia atrás
        private void BadgePaso1_Click(object sender, MouseButtonEventArgs e)
        {
            // Badges only navigate backward: badge 1 works from steps 2 and 3, and none of them
            // moves ahead past validation.
            if (_pasoActual > 1)
            {
                _pasoActual = 1;
                ActualizarVistaPasos();
            }
        }

        private void BadgePaso2_Click(object sender, MouseButtonEventArgs e)
        {
            // Badge 2 only acts from step 3.
            if (_pasoActual > 2)
            {
                _pasoActual = 2;
                ActualizarVistaPasos();
            }
        }

        private void BadgePaso3_Click(object sender, MouseButtonEventArgs e)
        {
            if (_pasoActual > 3)
            {
                _pasoActual = 3;
                ActualizarVistaPasos();
            }
        }

        // Saltar la intro y finalizar rápidamente si el usuario ya configuró en el pasado o salta
        private void BtnOmitirIntro_Click(object sender, RoutedEventArgs e)
        {
            // Skipping ignores every wizard field. Only the current language and a placeholder
            // store name, when none is saved, are written, so later config reads find a file.
            VideoIntro.Stop();

            // Asegurar que AppConfig tenga un guardado mínimo válido
            var config = AppConfig.Load(forzarLectura: false);
            config.Idioma = Punto_de_Venta.Servicios.IdiomaService.IdiomaActual;
            if (string.IsNullOrWhiteSpace(config.NombreNegocio))
            {
                config.NombreNegocio = "Mi Tienda";
            }
            config.Save();

            _setupCompletado = true;
            MainWindow mainWindow = new MainWindow();
            Application.Current.MainWindow = mainWindow;
            mainWindow.ActualizarNombreNegocioEnUI(config);
            mainWindow.Show();
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is called only for a
            // left-button press.
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        // Animación suave de slide + fade para cada paso del asistente
        private static void AnimarPaso(UIElement paso)
        {
            // A null element is ignored. Otherwise a TranslateTransform is reused or created; any
            // other RenderTransform on the panel is replaced by it.
            if (paso == null) return;

            var transform = paso.RenderTransform as System.Windows.Media.TranslateTransform;
            if (transform == null)
            {
                transform = new System.Windows.Media.TranslateTransform();
                paso.RenderTransform = transform;
            }

            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

            // Opacity goes from 0 to 1 in 180 ms while the panel slides up 10 px to 0 in 200 ms,
            // both with the same ease-out curve. Each call restarts from those starting values.
            var fadeAnim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = ease
            };
            paso.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeAnim);

            var slideAnim = new System.Windows.Media.Animation.DoubleAnimation(10, 0, System.TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = ease
            };
            transform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideAnim);
        }

        // --- Métodos de Guía Gráfica de Ticket en Tiempo Real ---

        private void TicketPreviewInputs_Changed(object sender, TextChangedEventArgs e)
        {
            // Shared handler for the store name, address and footer boxes, so every keystroke
            // redraws the preview.
            ActualizarVistaPreviaTicket();
        }

        private void CmbAnchoTicket_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ActualizarVistaPreviaTicket();
        }

        /// <summary>
        /// Builds the ticket text used both by the on-screen preview and by the test print. It
        /// combines a temporary AppConfig from the current inputs, which is never saved, with a
        /// fixed one-item sale of 25.00 paid with 50.00.
        /// </summary>
        private string GenerarTextoTicketEjemplo()
        {
            // Obtener el ancho de caracteres desde el control (Tag del ComboBoxItem seleccionado)
            int anchoChars = 42; // Valor por defecto
            var itemSeleccionado = CmbAnchoTicket?.SelectedItem as ComboBoxItem;
            if (itemSeleccionado != null && int.TryParse(itemSeleccionado.Tag?.ToString(), out int parsedWidth))
            {
                anchoChars = parsedWidth;
            }

            // Config temporal para pruebas
            var configTemp = new AppConfig
            {
                NombreNegocio = string.IsNullOrWhiteSpace(TxtNombreNegocio?.Text) ? "MI TIENDA" : TxtNombreNegocio.Text.Trim(),
                DireccionNegocio = Punto_de_Venta.Servicios.LicenciaService.EsPremium() ? (TxtDireccion?.Text.Trim() ?? string.Empty) : string.Empty,
                MensajePie = string.IsNullOrWhiteSpace(TxtMensajePie?.Text) ? "Gracias por su preferencia!" : TxtMensajePie.Text.Trim(),
                AnchoTicketCaracteres = anchoChars
            };

            // Venta y productos dummy
            var ventaDummy = new Punto_de_Venta.Modelos.Venta
            {
                Id = 1,
                FechaHora = DateTime.Now,
                Total = 25.00m,
                PagoCon = 50.00m,
                Estado = "Abierta",
                MetodoPago = "Efectivo",
                PagoEfectivo = 25.00m,
                Productos = new System.Collections.Generic.List<Punto_de_Venta.Modelos.DetalleVenta>
                {
                    new Punto_de_Venta.Modelos.DetalleVenta { ProductoId = 1, Nombre = "Producto de prueba", Cantidad = 1m, Precio = 25.00m }
                }
            };

            // Passes the same 50.00 paid and 25.00 figures that the dummy sale carries, so the
            // preview shows payment and change lines consistent with the sale.
            return TicketService.GenerarTextoTicket(ventaDummy, ventaDummy.Productos, 50.00m, 25.00m, configTemp);
        }

        private void ActualizarVistaPreviaTicket()
        {
            // Text and selection handlers can fire while InitializeComponent is still building the
            // tree, before TxtPreviewTicket is assigned.
            if (TxtPreviewTicket == null) return;
            TxtPreviewTicket.Text = GenerarTextoTicketEjemplo();
        }

        private void ChkUsarBascula_Changed(object sender, RoutedEventArgs e)
        {
            ActualizarEstadoBasculaUI();
        }

        private void ActualizarEstadoBasculaUI()
        {
            // The port combo and the test button are usable only while the scale box is checked.
            // Null checks cover calls made during initialization.
            bool activado = ChkUsarBascula?.IsChecked == true;
            if (CmbPuertosCOM != null) CmbPuertosCOM.IsEnabled = activado;
            if (BtnProbarBascula != null) BtnProbarBascula.IsEnabled = activado;
        }

        // --- Métodos de Diagnóstico en Hardware ---

        private void BtnProbarImpresora_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 is the "none" entry, so a test needs a real printer to be chosen.
            if (CmbImpresoras.SelectedIndex <= 0 || CmbImpresoras.SelectedItem == null)
            {
                TxtPruebaHardware.Foreground = Brushes.Goldenrod;
                TxtPruebaHardware.Text = "Selecciona una impresora primero para enviar un ticket de prueba.";
                return;
            }

            string impresoraSeleccionada = CmbImpresoras.SelectedItem.ToString() ?? string.Empty;
            try
            {
                // Prints one page with the sample ticket in Consolas 8.5 at an 8,8 offset. The
                // success text means Print() returned without an exception, not that paper came
                // out.
                using var pd = new System.Drawing.Printing.PrintDocument();
                pd.PrinterSettings.PrinterName = impresoraSeleccionada;

                string textoTicket = GenerarTextoTicketEjemplo();
                pd.PrintPage += (_, args) =>
                {
                    if (args.Graphics != null)
                    {
                        using var font = new System.Drawing.Font("Consolas", 8.5f);
                        args.Graphics.DrawString(textoTicket, font, System.Drawing.Brushes.Black, new System.Drawing.PointF(8, 8));
                    }
                };
                pd.Print();

                TxtPruebaHardware.Foreground = Brushes.ForestGreen;
                TxtPruebaHardware.Text = $"Ticket de prueba enviado correctamente a '{impresoraSeleccionada}'.";
            }
            catch (Exception ex)
            {
                TxtPruebaHardware.Foreground = Brushes.Firebrick;
                TxtPruebaHardware.Text = $"No se pudo imprimir en '{impresoraSeleccionada}': {ex.Message}";
            }
        }

        private async void BtnProbarBascula_Click(object sender, RoutedEventArgs e)
        {
            // With "(Auto)" or no selection, the first detected port is tried. When none is
            // detected, an empty port name is passed to the test.
            string puertoElegido = CmbPuertosCOM.SelectedItem?.ToString() ?? string.Empty;
            if (CmbPuertosCOM.SelectedIndex <= 0)
            {
                var detectados = Punto_de_Venta.Servicios.BasculaService.ObtenerPuertosDisponibles();
                puertoElegido = detectados.Length > 0 ? detectados[0] : string.Empty;
            }

            // The button is disabled during the awaited test so it cannot be started twice.
            BtnProbarBascula.IsEnabled = false;
            TxtPruebaHardware.Foreground = Brushes.Gray;
            TxtPruebaHardware.Text = "Probando conexion con bascula...";

            try
            {
                var (conectado, peso, mensaje) = await Punto_de_Venta.Servicios.BasculaService.ProbarConexionAsync(puertoElegido);
                if (conectado)
                {
                    TxtPruebaHardware.Foreground = Brushes.ForestGreen;
                    // The weight is shown with three decimals, so 1.2 appears as "1.200 kg".
                    TxtPruebaHardware.Text = $"Bascula conectada ({puertoElegido}). Lectura actual: {peso:0.000} kg";
                }
                else
                {
                    TxtPruebaHardware.Foreground = Brushes.Firebrick;
                    TxtPruebaHardware.Text = $"Sin lectura de bascula: {mensaje}";
                }
            }
            finally
            {
                // Re-enables the controls from the checkbox state rather than forcing them on, in
                // case the box was unchecked during the test.
                ActualizarEstadoBasculaUI();
            }
        }

        private void BtnRestaurarRespaldo_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Seleccionar respaldo o catalogo de productos",
                Filter = "Respaldo o Catalogo (*.db;*.xlsx;*.csv;*.tsv;*.txt)|*.db;*.xlsx;*.csv;*.tsv;*.txt|"
                       + "Base de datos SQLite (*.db)|*.db|"
                       + "Excel (*.xlsx)|*.xlsx|"
                       + "CSV / Texto (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt"
            };

            if (openFileDialog.ShowDialog(this) == true)
            {
                try
                {
                    // A .db file is treated as a full database restore that ends the wizard. Any
                    // other allowed extension is imported as a product catalog and the wizard
                    // continues.
                    string extension = Path.GetExtension(openFileDialog.FileName);

                    if (string.Equals(extension, ".db", StringComparison.OrdinalIgnoreCase))
                    {
                        // Pooled SQLite connections can keep the database file open, so the pools
                        // are cleared before the file is overwritten.
                        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                        string destino = Punto_de_Venta.Datos.DatabaseHelper.DbPath;

                        string? dir = Path.GetDirectoryName(destino);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        // Overwrites the current database file with the chosen backup.
                        File.Copy(openFileDialog.FileName, destino, overwrite: true);

                        // Runs initialization and the sales schema update on the restored file.
                        Punto_de_Venta.Datos.DatabaseHelper.InicializarBaseDeDatos();
                        Punto_de_Venta.Datos.DatabaseHelper.ActualizarEsquemaVentas();

                        // The config is saved with a placeholder store name if none is set, so the
                        // restore counts as a finished setup, like skipping the intro.
                        var configExistente = AppConfig.Load(forzarLectura: false);
                        if (string.IsNullOrWhiteSpace(configExistente.NombreNegocio))
                        {
                            configExistente.NombreNegocio = "Mi Tienda";
                        }
                        configExistente.Save();

                        _setupCompletado = true;

                        MainWindow mainWindow = new MainWindow();
                        Application.Current.MainWindow = mainWindow;
                        mainWindow.ActualizarNombreNegocioEnUI(configExistente);
                        mainWindow.Show();
                        Close();
                    }
                    else
                    {
                        // Builds a preview in create-and-update mode, passing the license state to
                        // the import service.
                        var preview = ImportarExportarService.PrevisualizarImportacion(
                            openFileDialog.FileName,
                            LicenciaService.EsPremium(),
                            ModoImportacion.CrearYActualizar);

                        // Aborts only when there are errors and nothing would be created or
                        // updated, showing at most the first three errors. A file with some bad
                        // rows is still imported.
                        if (preview.Errores.Count > 0 && preview.Creados == 0 && preview.Actualizados == 0)
                        {
                            CustomMessageBox.Show(this,
                                string.Join("\n", preview.Errores.Take(3)),
                                "Aviso de importacion", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        var resultado = ImportarExportarService.ConfirmarImportacion(preview);

                        string mensaje = $"Catalogo importado correctamente.\n\n" +
                                         $"• Creados: {resultado.Creados}\n" +
                                         $"• Actualizados: {resultado.Actualizados}\n" +
                                         $"• Rechazados: {resultado.Rechazados}";
                        if (resultado.LimiteFreeAlcanzado)
                        {
                            mensaje += "\n\n(Se alcanzo el limite gratuito de 400 productos.)";
                        }

                        CustomMessageBox.Show(this, mensaje, "Importacion completada", MessageBoxButton.OK, MessageBoxImage.Information);

                        // After a catalog import the wizard moves to step 1 instead of finishing,
                        // because store details are still needed.
                        _pasoActual = 1;
                        VideoIntro.Stop();
                        ActualizarVistaPasos();
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures of the copy, the database setup and the import. The window
                    // stays open for another try.
                    CustomMessageBox.Show(this, "No se pudo importar el archivo: " + ex.Message,
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            // The close button ends the whole application at once, whatever step is showing.
            Application.Current.Shutdown();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closing the wizard without finishing, for example from the title bar or Alt+F4, ends
            // the application. After a hand-off, MainWindow keeps running.
            if (!_setupCompletado)
            {
                Application.Current.Shutdown();
            }
        }
    }
}
