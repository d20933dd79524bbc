/*
 * Code-behind for a WPF settings screen that loads the stored AppConfig into the form, mirrors
 * edits into a ticket preview and a WhatsApp message preview, and writes everything back when the
 * save button is clicked. Side panels are switched by MostrarPanel, and premium-only features are
 * gated through LicenciaService at three points: labels get lock markers, clicks show a premium
 * message, and saves force default values. _config is the shared in-memory copy:
 * CargarDatosFormulario replaces it from disk, SaveConfig_Click and a few direct handlers persist
 * it. _isCargando stays true until the first Loaded pass finishes, so selection handlers that save
 * straight to disk stay silent during that pass. Other handlers test the scale, list and restore
 * backups, upload to Google Drive, and start or stop the local server and customer screen.
 */
using System.IO; using System.Net.Sockets; using System.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing.Printing;
using Microsoft.Win32;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas;

namespace Punto_de_Venta
{
    public partial class Configuracion : UserControl, Vistas.IManejadorEscape
    {
        /// <summary>
        /// In-memory settings shared by every handler; it is replaced wholesale by
        /// CargarDatosFormulario and saved by SaveConfig_Click, CmbModoBascula_SelectionChanged and
        /// BtnAbrirAsistenteIA_Click.
        /// </summary>
        private AppConfig _config = new AppConfig();
        /// <summary>
        /// True from construction until Configuracion_Loaded finishes, so
        /// CmbModoBascula_SelectionChanged does not save while the form is being filled in; it also
        /// tells the visibility handler whether a reload is allowed.
        /// </summary>
        private bool _isCargando = true;
        /// <summary>
        /// Re-entry guard for TestScale_Click, so a second click does not open the serial port
        /// again while a test is still awaiting.
        /// </summary>
        private bool _isTestingScale = false;
        /// <summary>
        /// Accent colour picked in this session; it can differ from _config.ColorAcentoHex until a
        /// save, and RevertirColorSiNoSeGuardo compares the two.
        /// </summary>
        private string _selectedColorHex = "#007AFF";

        /// <summary>
        /// The lock markers are applied right after InitializeComponent, before Loaded, so the
        /// sidebar already reflects the licence on its first render.
        /// </summary>
        public Configuracion()
        {
            InitializeComponent();
            ActualizarIndicadoresPremiumUI();
            this.Loaded += Configuracion_Loaded;
        }

        /// <summary>
        /// Relabels the sidebar, ticket fields, accent, PIN and Drive controls from the current
        /// licence state; it runs at construction, on Loaded, every time the control becomes
        /// visible and after a language change on save, so it must stay safe to call repeatedly.
        /// </summary>
        public void ActualizarIndicadoresPremiumUI()
        {
            bool esPremium = Servicios.LicenciaService.EsPremium();

            if (NavServidorLocalBtn != null)
            {
                var textoServer = Servicios.IdiomaService.Obtener("SettingsNavServer", "🌐  Servidor Local");
                // The lock comes from replacing the emoji inside the localized text, so if a
                // translation lacks that emoji the Replace changes nothing and no lock appears.
                NavServidorLocalBtn.Content = esPremium ? textoServer : textoServer.Replace("🌐", "🔒");
            }
            if (NavWhatsAppBtn != null)
            {
                var textoWhatsApp = Servicios.IdiomaService.Obtener("SettingsNavWhatsApp", "📱  WhatsApp");
                NavWhatsAppBtn.Content = esPremium ? textoWhatsApp : textoWhatsApp.Replace("📱", "🔒");
            }
            if (NavIABtn != null)
            {
                // Unlike the other entries, this label is not looked up through IdiomaService and
                // stays in Spanish in any language.
                NavIABtn.Content = esPremium ? "✨  Asistente IA" : "🔒  Asistente IA";
            }

            // A non-premium user can be left on the AI panel, for example after the licence state
            // changes while the screen is open, so that panel is swapped for the print panel with
            // the ticket preview shown.
            if (!esPremium)
            {
                // Redirigir automaticamente si el panel IA estaba abierto
                if (PanelIA != null && PanelIA.Visibility == Visibility.Visible)
                {
                    MostrarPanel(PanelImpresion, true);
                }
            }

            // 2. Campos Textuales del Comprobante Bloqueados por UI
            if (BusinessSubtitleBox != null)
            {
                // Disabling, not hiding, keeps the fields visible with a tooltip explaining the
                // restriction; CargarDatosFormulario separately blanks their contents for
                // non-premium users.
                BusinessSubtitleBox.IsEnabled = esPremium;
                BusinessSubtitleBox.ToolTip = esPremium ? null : "Personalizacion de ticket exclusiva de Version Premium";
            }
            if (BusinessAddressBox != null)
            {
                BusinessAddressBox.IsEnabled = esPremium;
                BusinessAddressBox.ToolTip = esPremium ? null : "Personalizacion de ticket exclusiva de Version Premium";
            }
            if (FooterMessageBox != null)
            {
                FooterMessageBox.IsEnabled = esPremium;
                FooterMessageBox.ToolTip = esPremium ? null : "Personalizacion de ticket exclusiva de Version Premium";
            }

            // 3. Color de Acento Personalizado (Bloqueado por UI)
            if (LblColorAcentoTitulo != null)
            {
                var tituloAcento = Servicios.IdiomaService.Obtener("SettingsAccentTitle", "Color de Acento");
                LblColorAcentoTitulo.Text = esPremium ? tituloAcento : tituloAcento + " 🔒";
            }
            if (LblColorAcentoDesc != null)
            {
                var descAcento = Servicios.IdiomaService.Obtener("SettingsAccentDesc", "Elige el color principal para los botones, selecciones y resaltados del sistema.");
                LblColorAcentoDesc.Text = esPremium ? descAcento : descAcento + " (Premium)";
            }

            // 4. PIN de Seguridad Administrativo
            if (LblPinAdminTitulo != null)
            {
                var tituloPin = Servicios.IdiomaService.Obtener("SettingsSecurityPinTitle", "Solicitar PIN de administrador");
                LblPinAdminTitulo.Text = esPremium ? tituloPin : tituloPin + " 🔒";
            }
            if (LblPinAdminDesc != null)
            {
                var descPin = Servicios.IdiomaService.Obtener("SettingsSecurityPinDesc", "Se pedira contrasena al entrar a todos los apartados excepto Cobro.");
                LblPinAdminDesc.Text = esPremium ? descPin : descPin + " (Premium)";
            }

            // 5. Respaldo en Google Drive
            if (BtnRespaldoDrive != null)
            {
                var textoBtnDrive = Servicios.IdiomaService.Obtener("SettingsDriveUploadBtn", "☁️ Subir Respaldo a Google Drive");
                BtnRespaldoDrive.Content = esPremium ? textoBtnDrive : textoBtnDrive + " 🔒";
            }
            if (LblRespaldoAutoTitulo != null)
            {
                var tituloAutoDrive = Servicios.IdiomaService.Obtener("SettingsDriveAuto", "Respaldo automatico en segundo plano");
                LblRespaldoAutoTitulo.Text = esPremium ? tituloAutoDrive : tituloAutoDrive + " 🔒";
            }
        }

        /// <summary>
        /// Each time the screen is shown again it resets to the print tab and, after the first
        /// load, rereads AppConfig from disk, so unsaved edits from a previous visit are discarded.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == true)
            {
                ActualizarIndicadoresPremiumUI();
                // Called directly with a synthetic RoutedEventArgs; the handler ignores both
                // arguments.
                NavImpresion_Click(this, new RoutedEventArgs());
                // Recargar datos del formulario si ya terminó de cargar inicialmente
                if (!_isCargando)
                {
                    // Skipped during the first show because Configuracion_Loaded is still doing
                    // the initial load and would otherwise load twice.
                    CargarDatosFormulario();
                }
                
                // Inmediatamente asignar foco reactivo dentro del UserControl para capturar teclas
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => {
                    // Focus is deferred to Input priority so the call runs after the visibility
                    // change has been processed; keyboard focus on this control is what lets
                    // UserControl_PreviewKeyDown see Escape.
                    this.Focus();
                    System.Windows.Input.Keyboard.Focus(this);
                }));
            }
        }

        /// <summary>
        /// Clicking empty space would otherwise leave focus wherever it was, possibly outside this
        /// control, and Escape would stop reaching the PreviewKeyDown handler.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Reclamar el foco estable cuando el cajero hace click en el área vacía del panel derecho
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => {
                this.Focus();
                System.Windows.Input.Keyboard.Focus(this);
            }));
        }

        /// <summary>
        /// async void handler, so every failure is caught and logged here; an exception escaping
        /// would not reach any caller.
        /// </summary>
        private async void Configuracion_Loaded(object sender, RoutedEventArgs e)
        {
            // Set again because Loaded can fire more than once for the same instance, and each
            // pass has to suppress the save-on-change handlers.
            _isCargando = true;
            try
            {
                ActualizarIndicadoresPremiumUI();
                ChkRespaldoAuto.IsChecked = Punto_de_Venta.Properties.Settings.Default.RespaldoAutoActivo;
                ActualizarFeedbackUltimoRespaldo();
                CargarDatosFormulario();
                // Runs after CargarDatosFormulario because it selects the saved printer and serial
                // port from the freshly loaded _config.
                await CargarDispositivosAsync();
                // Set while _isCargando is still true, so the SelectionChanged handler ignores it
                // and nothing is written back to disk.
                CmbModoBascula.SelectedIndex = _config.BasculaModoPrecio ? 1 : 0; // 0 = Peso, 1 = Precio
            }
            catch (Exception ex)
            {
                PosLogger.Error("Configuracion.Configuracion_Loaded", ex, null);
            }
            finally
            {
                _isCargando = false;
            }
        }

        /// <summary>
        /// Carga los datos del archivo local de configuracion AppConfig.json en la interfaz.
        /// </summary>
        private void CargarDatosFormulario()
        {
            // Replaces the shared config object, so any unsaved changes held in the old _config
            // are dropped here.
            _config = AppConfig.Load(false);
            WhatsAppTemplateBox.Text = _config.MensajeWhatsAppRecordatorio ?? string.Empty;
            ActualizarVistaPreviaWhatsApp();

            // Cargar color de acento
            _selectedColorHex = _config.ColorAcentoHex ?? "#007AFF";
            // Previews the stored accent only inside this control's resources; the
            // application-wide accent changes only on save.
            CambiarColorAcentoLocally(_selectedColorHex);

            // Anchos de papel
            foreach (ComboBoxItem item in PaperWidthComboBox.Items)
            {
                // Tags are strings and the setting is an int, so both sides are compared as text:
                // a stored width of 48 matches an item tagged "48"; with no match the first item
                // is chosen below.
                if (item.Tag?.ToString() == _config.AnchoTicketCaracteres.ToString())
                {
                    PaperWidthComboBox.SelectedItem = item;
                    break;
                }
            }
            if (PaperWidthComboBox.SelectedItem == null && PaperWidthComboBox.Items.Count > 0) PaperWidthComboBox.SelectedIndex = 0;

            // Datos de negocio
            BusinessNameBox.Text = _config.NombreNegocio ?? string.Empty;
            // Non-premium users see fixed defaults instead of whatever is stored, and
            // SaveConfig_Click writes the same defaults back.
            if (!Servicios.LicenciaService.EsPremium())
            {
                BusinessSubtitleBox.Text = string.Empty;
                BusinessAddressBox.Text = string.Empty;
                FooterMessageBox.Text = "GRACIAS POR SU COMPRA\nVuelva pronto";
            }
            else
            {
                BusinessSubtitleBox.Text = _config.GiroNegocio ?? string.Empty;
                BusinessAddressBox.Text = _config.DireccionNegocio ?? string.Empty;
                FooterMessageBox.Text = _config.MensajePie ?? string.Empty;
            }
            DarkModeCheckBox.IsChecked = _config.ModoOscuro;
            if (CmbIdioma != null)
            {
                var codigoIdioma = Servicios.IdiomaService.NormalizarCodigo(_config.Idioma);
                // Only the normalized code "en" selects the second item; every other value,
                // including null, falls back to the first.
                CmbIdioma.SelectedIndex = codigoIdioma == "en" ? 1 : 0;
            }
            if (CmbModoMetricas != null)
            {
                // Any stored value other than "Tablas" (case-insensitive), including null, is
                // treated as "Graficas".
                string modoSel = string.Equals(_config.ModoVisualizacionMetricas, "Tablas", StringComparison.OrdinalIgnoreCase) ? "Tablas" : "Graficas";
                foreach (ComboBoxItem item in CmbModoMetricas.Items)
                {
                    if (string.Equals(item.Tag?.ToString(), modoSel, StringComparison.OrdinalIgnoreCase))
                    {
                        CmbModoMetricas.SelectedItem = item;
                        break;
                    }
                }
            }

            // Impresion
            AskBeforePrintCheckBox.IsChecked = _config.PreguntarAntesDeImprimir;
            AutoPrintCheckBox.IsChecked = _config.ImprimirTicketAutomatico;
            if (NoPrintOrSaveCheckBox != null)
            {
                // The "no print, no save" box is derived, not stored: it is checked only when both
                // printing flags are false, and SaveConfig_Click turns it back into those two
                // flags.
                NoPrintOrSaveCheckBox.IsChecked = !_config.PreguntarAntesDeImprimir && !_config.ImprimirTicketAutomatico;
            }
            BackupFolderBox.Text = _config.RutaRespaldos ?? string.Empty;

            // Seguridad
            RequirePinCheckBox.IsChecked = _config.SolicitarPinAdmin;
            if (CountCoinsIndividuallyCheckBox != null)
                CountCoinsIndividuallyCheckBox.IsChecked = _config.ContarMonedasIndividualmente;

            // Bascula
            EnableScaleCheckBox.IsChecked = _config.BasculaHabilitada;

            // Seleccion de puerto
            if (PrintersComboBox.Items.Count > 1) // Cargado
            {
                // This block runs only once CargarDispositivosAsync has filled the list; while
                // only the loading placeholder is present (Count is 1 or 0) selection is left to
                // that method.
                if (!string.IsNullOrEmpty(_config.ImpresoraSeleccionada) && PrintersComboBox.Items.Contains(_config.ImpresoraSeleccionada))
                    PrintersComboBox.SelectedItem = _config.ImpresoraSeleccionada;
                else
                    PrintersComboBox.SelectedIndex = 0;
            }

            // Seleccion serie
            if (ScalePortComboBox.Items.Count > 0 && ScalePortComboBox.Items.Contains(_config.BasculaPuerto))
                ScalePortComboBox.SelectedItem = _config.BasculaPuerto;

            // Same text-versus-int comparison as the paper width: a stored rate of 9600 matches
            // the item tagged "9600".
            foreach (ComboBoxItem item in ScaleBaudRateComboBox.Items)
            {
                if (item.Tag?.ToString() == _config.BasculaBaudRate.ToString())
                {
                    ScaleBaudRateComboBox.SelectedItem = item;
                    break;
                }
            }
            if (ScaleBaudRateComboBox.SelectedItem == null && ScaleBaudRateComboBox.Items.Count > 0) ScaleBaudRateComboBox.SelectedIndex = 0;

            // Protocolo (etiqueta guardada o Content legacy, ej. "Continuo (...)", "PeticionP (...)")
            string protocoloConfig = (_config.BasculaProtocolo ?? string.Empty).Trim();
            // Tells whether the stored label names a continuous protocol, so a legacy label can
            // still select the item tagged "Continuo".
            bool esContinuo = Servicios.BasculaService.EsProtocoloContinuo(protocoloConfig);
            foreach (var item in ScaleProtocolComboBox.Items.OfType<ComboBoxItem>())
            {
                string tagItem = item.Tag?.ToString() ?? string.Empty;
                string contenidoItem = item.Content?.ToString() ?? string.Empty;
                // Four ways to match, tried per item in list order: exact tag, any continuous
                // label against the "Continuo" item, exact legacy content text, or content
                // starting with the stored text; an empty stored value can only match an item
                // whose tag or content is empty.
                if (string.Equals(tagItem, protocoloConfig, StringComparison.OrdinalIgnoreCase) ||
                    (esContinuo && string.Equals(tagItem, "Continuo", StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals(contenidoItem, protocoloConfig, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(protocoloConfig) && contenidoItem.StartsWith(protocoloConfig, StringComparison.OrdinalIgnoreCase)))
                {
                    ScaleProtocolComboBox.SelectedItem = item;
                    break;
                }
            }
            if (ScaleProtocolComboBox.SelectedItem == null && ScaleProtocolComboBox.Items.Count > 0)
                ScaleProtocolComboBox.SelectedIndex = 1; // PeticionP por defecto

            // Paridad serial / stream
            string tagPerfil = ObtenerTagPerfilSerial(_config.BasculaDataBits, _config.BasculaParity);
            foreach (var item in ScaleSerialProfileComboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), tagPerfil, StringComparison.OrdinalIgnoreCase))
                {
                    ScaleSerialProfileComboBox.SelectedItem = item;
                    break;
                }
            }
            if (ScaleSerialProfileComboBox.SelectedItem == null && ScaleSerialProfileComboBox.Items.Count > 0)
                ScaleSerialProfileComboBox.SelectedIndex = 0;

            ActualizarVistaPreviaTicket();

            // Pantalla Reposo
            StandbyCheckBox.IsChecked = _config.PantallaReposoHabilitada;

            // Google Gemini AI Configuration
            if (GeminiApiKeyBox != null)
            {
                // The key is read through an AppConfig method rather than a plain property, and a
                // PasswordBox keeps it masked on screen.
                GeminiApiKeyBox.Password = _config.ObtenerGeminiApiKey();
            }
            if (GeminiModelCombo != null)
            {
                // A blank stored model falls back to a fixed default tag; if no item carries that
                // tag the first item is selected below.
                string modeloActual = string.IsNullOrWhiteSpace(_config.GeminiModelo) ? "gemini-3.5-flash-lite" : _config.GeminiModelo;
                foreach (ComboBoxItem item in GeminiModelCombo.Items)
                {
                    if (string.Equals(item.Tag?.ToString(), modeloActual, StringComparison.OrdinalIgnoreCase))
                    {
                        GeminiModelCombo.SelectedItem = item;
                        break;
                    }
                }
                if (GeminiModelCombo.SelectedItem == null && GeminiModelCombo.Items.Count > 0)
                {
                    GeminiModelCombo.SelectedIndex = 0;
                }
            }

            if (ChkSegundaPantalla != null)
            {
                ChkSegundaPantalla.IsChecked = _config.SegundaPantallaHabilitada;
            }
            if (CmbModoSegundaPantalla != null)
            {
                string modoActual = string.IsNullOrWhiteSpace(_config.SegundaPantallaModo) ? "CobroCliente" : _config.SegundaPantallaModo;
                foreach (ComboBoxItem item in CmbModoSegundaPantalla.Items)
                {
                    if (string.Equals(item.Tag?.ToString(), modoActual, StringComparison.OrdinalIgnoreCase))
                    {
                        CmbModoSegundaPantalla.SelectedItem = item;
                        break;
                    }
                }
                if (CmbModoSegundaPantalla.SelectedItem == null && CmbModoSegundaPantalla.Items.Count > 0)
                {
                    CmbModoSegundaPantalla.SelectedIndex = 0;
                }
            }
            // Refreshes the open/closed label for the customer screen once the mode controls are
            // set.
            ActualizarEstadoSegundaPantallaUI();
            this.Loaded += (_, _) =>
            {
                // Removing before adding means a Loaded that fires again leaves a single
                // subscription to the service's static event, not one per pass.
                Punto_de_Venta.Servicios.PantallaClienteService.EstadoCambiado -= OnSegundaPantallaEstadoCambiado;
                Punto_de_Venta.Servicios.PantallaClienteService.EstadoCambiado += OnSegundaPantallaEstadoCambiado;
                ActualizarEstadoSegundaPantallaUI();
            };
            this.Unloaded += (_, _) =>
            {
                Punto_de_Venta.Servicios.PantallaClienteService.EstadoCambiado -= OnSegundaPantallaEstadoCambiado;
            };
            // A stored minute value such as 10 matches the item tagged "10"; anything unmatched
            // falls to the default index below.
            foreach (ComboBoxItem item in CmbTiempoReposo.Items)
            {
                if (item.Tag?.ToString() == _config.PantallaReposoMinutos.ToString())
                {
                    CmbTiempoReposo.SelectedItem = item;
                    break;
                }
            }
            if (CmbTiempoReposo.SelectedItem == null) CmbTiempoReposo.SelectedIndex = 2; // 15 min default

            // Limite de Respaldos
            SeleccionarPorTag(CmbMaxRespaldosLocales, _config.MaxRespaldosLocales.ToString(), indiceDefault: 3);
            // Both retention combos default to index 3 and the interval combo to index 1 when the
            // stored number has no matching tag.
            SeleccionarPorTag(CmbMaxRespaldosDrive, _config.MaxRespaldosDrive.ToString(), indiceDefault: 3);
            SeleccionarPorTag(CmbIntervaloRespaldo, _config.IntervaloRespaldoMinutos.ToString(), indiceDefault: 1);

            // Servidor Local API (HTTPS Access)
            if (EnableLocalServerCheckBox != null)
            {
                EnableLocalServerCheckBox.IsChecked = _config.ServidorLocalHabilitado;
            }
            // Shows whether the local server is enabled and running, using the config just loaded.
            ActualizarEstadoServidorUI();

        }

        /// <summary>
        /// Selecciona un ComboBoxItem cuyo Tag coincida con el valor guardado en config.
        /// Si no existe, selecciona uno por defecto.
        /// </summary>
        private static void SeleccionarPorTag(ComboBox combo, string tagBuscado, int indiceDefault = 0)
        {
            // Tags are compared as exact text, so a stored 7 matches only "7"; with no match the
            // default index is used only if it exists, otherwise the current selection is left
            // unchanged.
            if (combo == null) return;
            foreach (ComboBoxItem item in combo.Items)
            {
                if (item.Tag?.ToString() == tagBuscado)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // Example: four items and indiceDefault 3 selects the last item; three items leave the
            // selection as it was.
            if (combo.Items.Count > indiceDefault)
                combo.SelectedIndex = indiceDefault;
        }

        /// <summary>
        /// Picking a colour is premium-only; non-premium clicks show the premium message and change
        /// nothing.
        /// </summary>
        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Color de Acento");
                return;
            }

            // Each swatch button carries its colour as a string in Tag; a button without a string
            // tag is ignored.
            if (sender is Button btn && btn.Tag is string colorHex)
            {
                _selectedColorHex = colorHex;
                CambiarColorAcentoLocally(colorHex);
            }
        }

        /// <summary>
        /// Overrides ThemeAccent only in this control's own resources, so the preview does not
        /// recolour the rest of the application.
        /// </summary>
        private void CambiarColorAcentoLocally(string codigoHexadecimal)
        {
            try
            {
                // ColorConverter throws on text it cannot parse, and the empty catch then leaves
                // the previous brush in place.
                var brushAcento = new SolidColorBrush((Color)ColorConverter.ConvertFromString(codigoHexadecimal));
                // Freezing makes the brush read-only, which WPF allows to be shared across the
                // resource tree without change tracking.
                brushAcento.Freeze();
                this.Resources["ThemeAccent"] = brushAcento;
            }
            catch { }
        }

        /// <summary>
        /// Used when leaving with Escape: if the preview colour differs from the saved one, the
        /// local preview goes back to the saved colour.
        /// </summary>
        private void RevertirColorSiNoSeGuardo()
        {
            string guardadoEnDisco = _config.ColorAcentoHex ?? "#007AFF";
            // Plain string comparison, so the same colour written in different case counts as
            // different and triggers a harmless reapply.
            if (_selectedColorHex != guardadoEnDisco)
            {
                CambiarColorAcentoLocally(guardadoEnDisco);
            }
        }

        /// <summary>
        /// Enumerates installed printers on a worker thread, then rebuilds the printer combo and
        /// the serial port list on the UI thread.
        /// </summary>
        private async Task CargarDispositivosAsync()
        {
            PrintersComboBox.Items.Clear();
            PrintersComboBox.Items.Add("Cargando impresoras...");
            PrintersComboBox.SelectedIndex = 0;
            // The combo shows a placeholder and is disabled while the printer list is read, so the
            // user cannot pick a stale entry.
            PrintersComboBox.IsEnabled = false;

            // InstalledPrinters is queried off the UI thread; any exception is swallowed and
            // yields an empty list, leaving only the "none" entry.
            var nombresImpresoras = await Task.Run(() =>
            {
                var lista = new System.Collections.Generic.List<string>();
                try
                {
                    foreach (string p in PrinterSettings.InstalledPrinters)
                        lista.Add(p);
                }
                catch { }
                return lista;
            });

            // Index 0 is always the "none" entry; SaveConfig_Click turns any item starting with
            // "(" into an empty printer name.
            PrintersComboBox.Items.Clear();
            PrintersComboBox.Items.Add("(Ninguna / Desactivada)");
            foreach (string nombre in nombresImpresoras)
                PrintersComboBox.Items.Add(nombre);
            PrintersComboBox.IsEnabled = true;

            // A saved printer that is no longer installed is not in the list, so the "none" entry
            // is selected instead.
            if (!string.IsNullOrEmpty(_config.ImpresoraSeleccionada) &&
                PrintersComboBox.Items.Contains(_config.ImpresoraSeleccionada))
                PrintersComboBox.SelectedItem = _config.ImpresoraSeleccionada;
            else
                PrintersComboBox.SelectedIndex = 0;

            // Serial ports are listed after printers, so both device lists are refreshed in the
            // same step.
            CargarPuertosSerie();
        }

        /// <summary>
        /// Maps stored serial settings to a combo tag; parity is trimmed and compared
        /// case-insensitively, and null parity counts as "None".
        /// </summary>
        private static string ObtenerTagPerfilSerial(int dataBits, string parity)
        {
            string prt = (parity ?? "None").Trim();
            // Example: 7 data bits with "even " gives "7E1"; 8 with "Odd", or any other pair,
            // gives "8N1" because only three non-default pairs are recognised.
            if (dataBits == 7 && prt.Equals("Even", StringComparison.OrdinalIgnoreCase))
                return "7E1";
            if (dataBits == 8 && prt.Equals("Even", StringComparison.OrdinalIgnoreCase))
                return "8E1";
            if (dataBits == 7 && prt.Equals("Odd", StringComparison.OrdinalIgnoreCase))
                return "7O1";
            // Fallback for every unrecognised combination, including data bits other than 7 or 8.
            return "8N1";
        }

        /// <summary>
        /// Inverse of ObtenerTagPerfilSerial: reads the selected profile tag and returns data bits,
        /// parity name and stop bits; stop bits are "One" for every profile.
        /// </summary>
        private (int dataBits, string parity, string stopBits) ObtenerParametrosPerfilSerial()
        {
            // No selection, a non-ComboBoxItem or a null tag all fall back to "8N1".
            string tag = (ScaleSerialProfileComboBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "8N1";
            return tag switch
            {
                "7E1" => (7, "Even", "One"),
                "8E1" => (8, "Even", "One"),
                "7O1" => (7, "Odd", "One"),
                _ => (8, "None", "One")
            };
        }

        /// <summary>
        /// Rebuilds the port list from what the scale service reports, keeping the saved port
        /// selected if it is present.
        /// </summary>
        private void CargarPuertosSerie()
        {
            ScalePortComboBox.Items.Clear();
            foreach (string puerto in Servicios.BasculaService.ObtenerPuertosDisponibles())
                ScalePortComboBox.Items.Add(puerto);

            // The saved port is reselected only if it still exists; otherwise the first detected
            // port is chosen.
            if (ScalePortComboBox.Items.Contains(_config.BasculaPuerto))
                ScalePortComboBox.SelectedItem = _config.BasculaPuerto;
            else if (ScalePortComboBox.Items.Count > 0)
                ScalePortComboBox.SelectedIndex = 0;
            else
            {
                // With no ports detected a "COM1" entry is added anyway, so the combo always has a
                // selection and save never stores an empty port.
                ScalePortComboBox.Items.Add("COM1");
                ScalePortComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Useful after plugging in a scale adapter while the screen is open; it rescans without
        /// reloading the rest of the form.
        /// </summary>
        private void RefreshScalePorts_Click(object sender, RoutedEventArgs e)
        {
            CargarPuertosSerie();
            ToastNotification.Show("Puertos COM actualizados", ToastType.Info);
        }

        /// <summary>
        /// Tests the scale with the values currently on the form, not the saved ones, so settings
        /// can be tried before saving.
        /// </summary>
        private async void TestScale_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during a running test return at once instead of starting a second connection.
            if (_isTestingScale) return;

            // Without a selected port "COM1" is tried; an unparsable baud tag keeps 9600.
            string puertoBase = ScalePortComboBox.SelectedItem?.ToString() ?? "COM1";
            int baudRateBase = 9600;
            if (ScaleBaudRateComboBox.SelectedItem is ComboBoxItem baudRateItem && int.TryParse(baudRateItem.Tag?.ToString(), out int parsedBase))
                baudRateBase = parsedBase;

            // The tag is preferred, then the item's content text, then "PeticionP" when nothing is
            // selected; SaveConfig_Click uses the same order.
            string protocoloBase = (ScaleProtocolComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                ?? (ScaleProtocolComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? "PeticionP";

            var (serialDataBits, serialParity, serialStopBits) = ObtenerParametrosPerfilSerial();

            // The flag is set just before the awaited call and cleared in finally, so a failed
            // test does not block later tests.
            _isTestingScale = true;

            try
            {
                ScaleTestResultText.Text = "Conectando y leyendo bascula...";
                ScaleTestResultText.Foreground = (Brush)FindResource("ThemeMutedForeground");

                // The three serial overrides come from the profile combo, so unsaved profile
                // changes take effect in the test.
                var resultado = await BasculaService.ProbarConexionAsync(
                    puertoBase,
                    baudRateBase,
                    protocoloBase,
                    dataBitsOverride: serialDataBits,
                    parityOverride: serialParity,
                    stopBitsOverride: serialStopBits);

                if (resultado.Success)
                {
                    // The weight is shown with three decimals, for example 1.5 as "1.500 kg".
                    ScaleTestResultText.Text = $"✅ Lectura exitosa: {resultado.Peso:0.000} kg";
                    ScaleTestResultText.Foreground = (Brush)FindResource("SystemGreen");
                    ToastNotification.Show($"Bascula conectada: {resultado.Peso:0.000} kg", ToastType.Success);
                }
                else
                {
                    ScaleTestResultText.Text = $"❌ Fallo: {resultado.ErrorMessage}";
                    ScaleTestResultText.Foreground = new SolidColorBrush(Color.FromRgb(255, 59, 48)); // SystemRed
                    ToastNotification.Show($"Error en bascula: {resultado.ErrorMessage}", ToastType.Error);
                }
            }
            catch (Exception ex)
            {
                PosLogger.Error("Configuracion.TestScale_Click", ex);
                ToastNotification.Show($"Error inesperado al probar bascula: {ex.Message}", ToastType.Error);
            }
            finally
            {
                _isTestingScale = false;
            }
        }

        // --- Enrutamiento Lateral / Pestañas ---
        private void NavImpresion_Click(object sender, RoutedEventArgs e) => MostrarPanel(PanelImpresion, verPreviewTicket: true);
        private void NavPersonalizacion_Click(object sender, RoutedEventArgs e) => MostrarPanel(PanelPersonalizacion, verPreviewTicket: false);
        private void NavBascula_Click(object sender, RoutedEventArgs e) => MostrarPanel(PanelBascula, verPreviewTicket: false);
        
        /// <summary>
        /// Premium gate: non-premium clicks show the premium message and the current panel stays
        /// open.
        /// </summary>
        private void NavServidorLocal_Click(object sender, RoutedEventArgs e)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Servidor Local");
                return;
            }
            MostrarPanel(PanelServidorLocal, false);
            ActualizarEstadoServidorUI();
        }

        private void NavSeguridad_Click(object sender, RoutedEventArgs e) => MostrarPanel(PanelSeguridad, verPreviewTicket: false);
        private void NavAtajos_Click(object sender, RoutedEventArgs e) => MostrarPanel(PanelAtajos, verPreviewTicket: false);

        /// <summary>
        /// Inserts the placeholder text stored in the clicked button's Tag at the caret; any
        /// selected text is kept, not replaced.
        /// </summary>
        private void BtnInsertarVarWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string variable)
            {
                if (WhatsAppTemplateBox != null)
                {
                    // Example: caret at 5 and a 3-character placeholder leaves the caret at 8,
                    // just after the inserted text.
                    int index = WhatsAppTemplateBox.CaretIndex;
                    string actual = WhatsAppTemplateBox.Text ?? string.Empty;
                    // Assigning Text raises TextChanged, which refreshes the WhatsApp preview
                    // through ActualizarVistaPreviaWhatsApp.
                    WhatsAppTemplateBox.Text = actual.Insert(index, variable);
                    WhatsAppTemplateBox.CaretIndex = index + variable.Length;
                    WhatsAppTemplateBox.Focus();
                }
            }
        }

        private void WhatsAppTemplateBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ActualizarVistaPreviaWhatsApp();
        }

        /// <summary>
        /// Builds the preview from a fixed sample debtor and a throwaway config, so editing the
        /// template never changes _config until save.
        /// </summary>
        private void ActualizarVistaPreviaWhatsApp()
        {
            if (TxtWhatsAppPreview == null || WhatsAppTemplateBox == null) return;

            // The sample has a partial payment and percentage interest, so placeholders for
            // balance, payments and interest all get values in the preview.
            var deudorDemo = new Modelos.Deudor
            {
                Nombre = "Juan Perez",
                Concepto = "Refresco 600ml x2; Papas 45g x1",
                MontoOriginal = 150,
                TotalAbonado = 50,
                TieneInteres = true,
                PorcentajeInteres = 10,
                TipoInteres = "PorcentajeSaldo",
                Abonos = new System.Collections.Generic.List<Modelos.Abono>
                {
                    new Modelos.Abono { Fecha = DateTime.Today, Monto = 50 }
                }
            };

            // Only the business name and the template are copied; an empty name box shows a fixed
            // sample name instead.
            var tempConfig = new AppConfig
            {
                NombreNegocio = string.IsNullOrWhiteSpace(BusinessNameBox?.Text) ? "Mi Tienda" : BusinessNameBox.Text.Trim(),
                MensajeWhatsAppRecordatorio = WhatsAppTemplateBox.Text
            };

            // Formatting goes through the same routine the loans screen uses, so the preview
            // matches the real message.
            TxtWhatsAppPreview.Text = Prestamos.FormatearMensajeWhatsApp(deudorDemo, tempConfig);
        }

        private void NavWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Plantilla de WhatsApp");
                return;
            }
            MostrarPanel(PanelWhatsApp, verPreviewTicket: false);
        }

        private void NavIA_Click(object sender, RoutedEventArgs e)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Asistente IA (Gemini)");
                return;
            }
            MostrarPanel(PanelIA, verPreviewTicket: false);
        }

        private void NavAyuda_Click(object sender, RoutedEventArgs e) => MostrarPanel(PanelAyuda, verPreviewTicket: false);

        /// <summary>
        /// Collapses all nine panels, shows the requested one, sizes the right preview column, then
        /// highlights the matching sidebar button.
        /// </summary>
        private void MostrarPanel(StackPanel panel, bool verPreviewTicket)
        {
            // Ocultar todos los paneles
            PanelImpresion.Visibility = Visibility.Collapsed;
            PanelPersonalizacion.Visibility = Visibility.Collapsed;
            PanelBascula.Visibility = Visibility.Collapsed;
            PanelServidorLocal.Visibility = Visibility.Collapsed;
            PanelSeguridad.Visibility = Visibility.Collapsed;
            PanelAtajos.Visibility = Visibility.Collapsed;
            PanelWhatsApp.Visibility = Visibility.Collapsed;
            PanelIA.Visibility = Visibility.Collapsed;
            PanelAyuda.Visibility = Visibility.Collapsed;

            // Mostrar panel solicitado
            panel.Visibility = Visibility.Visible;

            // Controlar Preview Column de la derecha (se colapsa en limpio evitando forros gigantes)
            PreviewColumn.Width = verPreviewTicket ? new GridLength(300) : new GridLength(0);
            // The ticket preview is 300 wide only when asked for, which among the shown callers is
            // the print panel; zero width keeps other panels at full width.
            PreviewCardBorder.Visibility = verPreviewTicket ? Visibility.Visible : Visibility.Collapsed;

            // Resaltar botones del sidebar
            ActualizarBotonSidebar(NavImpresionBtn, panel == PanelImpresion);
            // Each button is compared with the target panel, so exactly the one matching button
            // gets the active look; the personalization button is passed like the others.
            ActualizarBotonSidebar(NavPersonalizacionBtn, panel == PanelPersonalizacion);
            ActualizarBotonSidebar(NavBasculaBtn, panel == PanelBascula);
            ActualizarBotonSidebar(NavServidorLocalBtn, panel == PanelServidorLocal);
            ActualizarBotonSidebar(NavWhatsAppBtn, panel == PanelWhatsApp);
            ActualizarBotonSidebar(NavSeguridadBtn, panel == PanelSeguridad);
            ActualizarBotonSidebar(NavAtajosBtn, panel == PanelAtajos);
            ActualizarBotonSidebar(NavIABtn, panel == PanelIA);
            ActualizarBotonSidebar(NavAyudaBtn, panel == PanelAyuda);
        }

        /// <summary>
        /// This and the following support handlers copy fixed contact text to the clipboard or open
        /// it through the shell; clipboard access can throw when another process holds it, which is
        /// why each call is wrapped.
        /// </summary>
        private void BtnCopiarTelefono_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText("520000000000");
                ToastNotification.Show("Telefono copiado al portapapeles", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo copiar: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the link with its registered handler
        /// instead of treating it as an executable path.
        /// </summary>
        private void BtnAbrirWhatsAppAyuda_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://wa.me/520000000000",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo abrir WhatsApp: " + ex.Message, ToastType.Error);
            }
        }

        private void BtnCopiarCorreo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText("soporte@tienda-soporte.example");
                ToastNotification.Show("Correo copiado al portapapeles", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo copiar: " + ex.Message, ToastType.Error);
            }
        }

        private void BtnEnviarCorreo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "mailto:soporte@tienda-soporte.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo abrir el cliente de correo: " + ex.Message, ToastType.Error);
            }
        }

        private void BtnCopiarWeb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText("tienda-soporte.example");
                ToastNotification.Show("Sitio web copiado al portapapeles", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo copiar: " + ex.Message, ToastType.Error);
            }
        }

        private void BtnAbrirWeb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://tienda-soporte.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo abrir el navegador: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Shows one of three server states from two inputs: the saved enabled flag and whether the
        /// App reports the server as running.
        /// </summary>
        private void ActualizarEstadoServidorUI()
        {
            if (TxtEstadoServidor == null) return;
            // _config can be read here before a load, so a null config counts as disabled.
            bool habilitado = _config?.ServidorLocalHabilitado ?? false;
            bool activo = App.EsServidorLocalActivo();

            // Enabled but not yet running is reported as "starting", which covers the gap while
            // the background start in SaveConfig_Click runs.
            if (habilitado && activo)
            {
                TxtEstadoServidor.Text = "Activo en segundo plano (Puerto 5001)";
                // FindResource copies the brush at this moment and throws if the key is missing;
                // the other branches use resource references that follow later theme changes.
                TxtEstadoServidor.Foreground = (Brush)FindResource("SystemGreen");
            }
            else if (habilitado)
            {
                TxtEstadoServidor.Text = Punto_de_Venta.Servicios.IdiomaService.EsIngles() ? "Starting service..." : "Iniciando servicio...";
                TxtEstadoServidor.SetResourceReference(TextBlock.ForegroundProperty, "ThemeAccent");
            }
            else
            {
                TxtEstadoServidor.Text = Punto_de_Venta.Servicios.IdiomaService.EsIngles() ? "Inactive (Local server disabled)" : "Inactivo (Servidor local deshabilitado)";
                TxtEstadoServidor.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedForeground");
            }
        }

        /// <summary>
        /// Shows the detected local IP and the phone URL built from it, then refreshes the server
        /// state text.
        /// </summary>
        private void BtnExtraerIp_Click(object sender, RoutedEventArgs e)
        {
            string ipExtraida = Punto_de_Venta.Servicios.ServidorLocal.ObtenerIpLocal();
            if (TxtDireccionIp != null) TxtDireccionIp.Text = ipExtraida;
            // The URL always uses port 5001, the same port the status text names.
            if (TxtUrlMovil != null) TxtUrlMovil.Text = $"https://{ipExtraida}:5001";
            ActualizarEstadoServidorUI();
            ToastNotification.Show($"IP local detectada: {ipExtraida}", ToastType.Success);
        }

        /// <summary>
        /// Copies only a non-empty URL; an empty box does nothing and shows no message.
        /// </summary>
        private void BtnCopiarUrlMovil_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string enlace = TxtUrlMovil?.Text?.Trim() ?? string.Empty;
                if (!string.IsNullOrEmpty(enlace))
                {
                    Clipboard.SetText(enlace);
                    ToastNotification.Show("Enlace copiado al portapapeles", ToastType.Success);
                }
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo copiar: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Opens the phone URL on this machine's browser; with an empty box it falls back to the
        /// localhost address on the same port.
        /// </summary>
        private void BtnAbrirUrlMovil_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string enlace = TxtUrlMovil?.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(enlace)) enlace = "https://localhost:5001";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = enlace,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ToastNotification.Show("No se pudo abrir el navegador: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// The active button gets theme-bound background and accent foreground through resource
        /// references, so a later theme or accent change updates it without calling this again.
        /// </summary>
        private static void ActualizarBotonSidebar(Button btn, bool activo)
        {
            if (btn == null) return;
            if (activo)
            {
                btn.SetResourceReference(Control.BackgroundProperty, "ThemeInputBackground");
                btn.SetResourceReference(Control.ForegroundProperty, "ThemeAccent");
            }
            else
            {
                // Inactive buttons get a fixed transparent background and a theme-bound text
                // colour.
                btn.Background = Brushes.Transparent;
                btn.SetResourceReference(Control.ForegroundProperty, "ThemeTextForeground");
            }
        }

        // --- VISTA PREVIA COMPROBANTE ---
        private void TicketField_TextChanged(object sender, TextChangedEventArgs e) => ActualizarVistaPreviaTicket();
        /// <summary>
        /// Any change to the ticket text fields or paper width rebuilds the preview right away.
        /// </summary>
        private void PaperWidthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ActualizarVistaPreviaTicket();

        /// <summary>
        /// Scale mode is saved immediately on change, separately from the save button; index 1
        /// means price mode and index 0 weight mode.
        /// </summary>
        private void CmbModoBascula_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the call made while the XAML is still loading and the one set by
            // Configuracion_Loaded, so only a user change writes to disk.
            if (!IsLoaded || _config == null || _isCargando)
                return;

            _config.BasculaModoPrecio = CmbModoBascula.SelectedIndex == 1;
            _config.Save();
        }

        /// <summary>
        /// Renders a sample ticket from the current form text; called on every field edit and when
        /// the form is loaded.
        /// </summary>
        private void ActualizarVistaPreviaTicket()
        {
            if (PreviewTicketText == null) return;

            // 32 columns is used when no paper width is selected or its tag is not a number.
            int anchoVisualizado = 32;
            if (PaperWidthComboBox.SelectedItem is ComboBoxItem paperItem && int.TryParse(paperItem.Tag?.ToString(), out int parsedAncho))
                anchoVisualizado = parsedAncho;

            // A throwaway config keeps preview edits out of _config; null boxes fall back to a
            // fixed name or empty text.
            var tempConfig = new AppConfig
            {
                NombreNegocio = BusinessNameBox?.Text ?? "Miscelanea",
                GiroNegocio = BusinessSubtitleBox?.Text ?? string.Empty,
                DireccionNegocio = BusinessAddressBox?.Text ?? string.Empty,
                MensajePie = FooterMessageBox?.Text ?? string.Empty,
                AnchoTicketCaracteres = anchoVisualizado
            };

            // TicketService builds the sample, so the preview follows the same layout rules as
            // real tickets.
            PreviewTicketText.Text = Punto_de_Venta.Servicios.TicketService.GenerarTicketMuestra(tempConfig);
        }

        // --- SECCION RESPALDOS ---
        private void BrowseBackupFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder is only placed in the text box here; it reaches _config.RutaRespaldos
                // when the form is saved.
                var dialog = new OpenFolderDialog
                {
                    Title = "Seleccionar carpeta para respaldos automaticos",
                    Multiselect = false
                };

                if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                {
                    string path = dialog.FolderName;
                    if (!System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);
                    // Writing and deleting a probe file checks that the folder is writable; a
                    // failure jumps to the catch and the text box keeps its old value.
                    string testFile = System.IO.Path.Combine(path, ".permiso_test");
                    System.IO.File.WriteAllText(testFile, "ok");
                    System.IO.File.Delete(testFile);
                    BackupFolderBox.Text = path;
                    ToastNotification.Show("Carpeta de respaldos configurada correctamente", ToastType.Success);
                }
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al seleccionar carpeta: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Makes an immediate backup into the folder typed in the box, even if that folder has not
        /// been saved yet.
        /// </summary>
        private void BtnRespaldarAhora_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty or missing folder only shows a warning; BackupService is not called.
                string carpeta = BackupFolderBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(carpeta) || !System.IO.Directory.Exists(carpeta))
                {
                    ToastNotification.Show("Por favor, selecciona primero una carpeta de destino en 'Examinar...'", ToastType.Warning);
                    return;
                }

                // A false result is shown as an error toast; exceptions are reported by the catch
                // below.
                if (Servicios.BackupService.GenerarRespaldo("Manual", carpeta))
                    ToastNotification.Show("Respaldo manual generado exitosamente", ToastType.Success);
                else
                    ToastNotification.Show("No se pudo generar el respaldo manual. Verifica la ruta o permisos.", ToastType.Error);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al intentar generar el respaldo: " + ex.Message, ToastType.Error);
            }
        }

        // --- MANEJADOR DE ESCAPE (UniversalPageManager) ---
        public bool ManejarEscape()
        {
            // Drops the unsaved accent preview and any typed PIN so neither survives to the next
            // visit.
            RevertirColorSiNoSeGuardo();
            NewPinBox?.Clear(); 
            return false; // No navega a otra página
        }

        /// <summary>
        /// Escape leaves the screen: it restores the saved accent, clears the typed PIN, collapses
        /// this control and asks the main window to return to the menu.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                RevertirColorSiNoSeGuardo();
                NewPinBox.Clear();
                // Collapsing raises IsVisibleChanged; the reload and focus steps there run only
                // when the control becomes visible again.
                this.Visibility = Visibility.Collapsed;
                
                var main = System.Windows.Window.GetWindow(this) as MainWindow;
                if (main != null)
                {
                    main.RegresarAlMenu();
                    main.Focus();
                }
                // Marking the key handled keeps Escape from also reaching controls inside this
                // screen.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Click fires only on user toggles, so non-premium users are unchecked at once, while the
        /// programmatic IsChecked set in CargarDatosFormulario does not trigger this.
        /// </summary>
        private void RequirePinCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                RequirePinCheckBox.IsChecked = false; // Revertir
                Servicios.LicenciaService.MostrarMensajePremium("PIN de Seguridad");
            }
        }

        /// <summary>
        /// Automatic Drive backup is stored in application settings, not in AppConfig, and is saved
        /// right away instead of on the save button.
        /// </summary>
        private void ChkRespaldoAuto_Changed(object sender, RoutedEventArgs e)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                // Non-premium users can still switch it off; only turning it on is reverted and
                // answered with the premium message.
                if (ChkRespaldoAuto.IsChecked == true)
                {
                    ChkRespaldoAuto.IsChecked = false; // Revertir
                    Servicios.LicenciaService.MostrarMensajePremium("Respaldo Automatico en Drive");
                    return;
                }
            }

            // Settings.Default.Save writes the user settings at once, so the choice persists even
            // if the form is never saved.
            Punto_de_Venta.Properties.Settings.Default.RespaldoAutoActivo = ChkRespaldoAuto.IsChecked == true;
            Punto_de_Venta.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Uploads a backup to Google Drive with live progress; the button is disabled for the
        /// whole upload so it cannot start twice.
        /// </summary>
        private async void BtnRespaldoDrive_Click(object sender, RoutedEventArgs e)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Respaldo en Google Drive");
                return;
            }

            // This label is replaced in finally with the localized caption, which drops the lock
            // marker; for non-premium users the method returns before this point.
            BtnRespaldoDrive.IsEnabled = false;
            BtnRespaldoDrive.Content = "Subiendo respaldo...";
            PanelProgresoDrive.Visibility = Visibility.Visible;
            ProgressBarDrive.Value = 0;
            TxtProgresoDrive.Text = "Comprimiendo y conectando...";

            // Progress<int> posts each report to the context it was created on, here the UI
            // thread, so the bar can be updated from the upload's callbacks.
            var progress = new Progress<int>(porcentaje =>
            {
                ProgressBarDrive.Value = porcentaje;
                TxtProgresoDrive.Text = $"Subiendo a Drive: {porcentaje}%";
            });

            try
            {
                // The second argument is passed as false; a true result refreshes the last-backup
                // label below.
                bool exito = await Servicios.GoogleDriveBackupService.RespaldarEnDriveAsync(progress, false);
                if (exito)
                {
                    TxtProgresoDrive.Text = "¡Carga completada al 100%!";
                    ActualizarFeedbackUltimoRespaldo();
                    ToastNotification.Show("Respaldo subido a Google Drive exitosamente", ToastType.Success);
                }
                else
                {
                    ToastNotification.Show("No se pudo completar la subida a Google Drive", ToastType.Error);
                }
            }
            catch (FileNotFoundException fnfEx)
            {
                // A missing-file exception is shown in a dialog with its own message as the
                // explanation; it is treated as missing Drive credentials.
                Vistas.CustomMessageBox.Show(Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow, fnfEx.Message, "Credenciales de Google Drive requeridas", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                PosLogger.Error("Configuracion.BtnRespaldoDrive_Click", ex);
                ToastNotification.Show("Fallo al respaldar en Google Drive: " + ex.Message, ToastType.Error);
            }
            finally
            {
                // Al finalizar, limpiar mensajes temporales de progreso despues de 2 segundos
                try
                {
                    // The button is re-enabled before the two-second delay, so only the progress
                    // panel lingers.
                    BtnRespaldoDrive.IsEnabled = true;
                    BtnRespaldoDrive.Content = Punto_de_Venta.Servicios.IdiomaService.Obtener("SettingsDriveUploadBtn", "☁️ Subir Respaldo a Google Drive");
                    // The panel is hidden only if the control is still loaded after the wait; any
                    // failure in this cleanup is swallowed.
                    await Task.Delay(2000);
                    if (this.IsLoaded) PanelProgresoDrive.Visibility = Visibility.Collapsed;
                }
                catch { }
            }
        }

        /// <summary>
        /// Updates the last Drive backup text and tooltip, and fills the restore list with local
        /// copies the first time it is empty.
        /// </summary>
        private void ActualizarFeedbackUltimoRespaldo()
        {
            if (TxtUltimoRespaldoDrive == null) return;
            TxtUltimoRespaldoDrive.Text = Servicios.GoogleDriveBackupService.ObtenerTextoUltimoRespaldo();
            var ultFecha = Servicios.GoogleDriveBackupService.ObtenerUltimaFechaRespaldo();
            if (ultFecha.HasValue)
            {
                TxtUltimoRespaldoDrive.ToolTip = $"Fecha exacta: {ultFecha.Value:dd/MM/yyyy HH:mm:ss}";
            }
            else
            {
                TxtUltimoRespaldoDrive.ToolTip = "Sin respaldos registrados todavia";
            }

            // Autocargar si está vacío
            if (CmbCopiasDisponibles != null && CmbCopiasDisponibles.Items.Count == 0)
            {
                // Only local copies are listed here, from the folder in the box; Drive copies are
                // added only through BtnCargarCopias_Click.
                var copias = Servicios.BackupService.ListarRespaldosLocales(BackupFolderBox?.Text?.Trim());
                CmbCopiasDisponibles.ItemsSource = copias;
                if (copias.Count > 0) CmbCopiasDisponibles.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Collects local copies and, for premium users, Drive copies, then shows them newest
        /// first.
        /// </summary>
        private async void BtnCargarCopias_Click(object sender, RoutedEventArgs e)
        {
            BtnCargarCopias.IsEnabled = false;
            BtnCargarCopias.Content = Punto_de_Venta.Servicios.IdiomaService.Obtener("SettingsRestoreSearching", "Buscando...");

            try
            {
                // Uses the folder typed in the box, not the saved one.
                var copias = Servicios.BackupService.ListarRespaldosLocales(BackupFolderBox?.Text?.Trim());

                // Google Drive solo si es Premium
                if (Servicios.LicenciaService.EsPremium())
                {
                    try
                    {
                        var driveCopias = await Servicios.GoogleDriveBackupService.ListarRespaldosDriveAsync();
                        copias.AddRange(driveCopias);
                    }
                    catch (Exception driveEx)
                    {
                        // A Drive listing failure is logged as a warning and the local copies are
                        // still shown.
                        PosLogger.Warn("Configuracion.BtnCargarCopias_Click.Drive", driveEx);
                        ToastNotification.Show(
                            Punto_de_Venta.Servicios.IdiomaService.ObtenerFormato("SettingsRestoreDriveWarn", "No se pudieron listar copias de Drive: {0}", driveEx.Message),
                            ToastType.Warning);
                    }
                }

                // Sorting by date puts the newest copy at index 0, which is then preselected.
                var items = copias.OrderByDescending(c => c.Fecha).ToList();
                CmbCopiasDisponibles.ItemsSource = items;
                if (items.Count > 0)
                {
                    CmbCopiasDisponibles.SelectedIndex = 0;
                    ToastNotification.Show(
                        Punto_de_Venta.Servicios.IdiomaService.ObtenerFormato("SettingsRestoreFoundCount", "Se encontraron {0} copias de seguridad.", items.Count),
                        ToastType.Success);
                }
                else
                {
                    ToastNotification.Show(Punto_de_Venta.Servicios.IdiomaService.Obtener("SettingsRestoreNoneFound", "No se encontraron copias de seguridad disponibles."), ToastType.Info);
                }
            }
            catch (Exception ex)
            {
                PosLogger.Error("Configuracion.BtnCargarCopias_Click", ex);
                ToastNotification.Show(
                    Punto_de_Venta.Servicios.IdiomaService.ObtenerFormato("SettingsRestoreSearchErr", "Error al buscar copias: {0}", ex.Message),
                    ToastType.Error);
            }
            finally
            {
                BtnCargarCopias.IsEnabled = true;
                BtnCargarCopias.Content = Punto_de_Venta.Servicios.IdiomaService.Obtener("SettingsRestoreSearchBtn", "Buscar Copias");
            }
        }

        /// <summary>
        /// Restores the selected copy: Drive copies are first downloaded to a temporary file, the
        /// differences are computed and confirmed, then the restore runs on a worker thread.
        /// </summary>
        private async void BtnRestaurarCopia_Click(object sender, RoutedEventArgs e)
        {
            var seleccion = CmbCopiasDisponibles.SelectedItem as Punto_de_Venta.Servicios.BackupService.RespaldoItem;
            // The restore button does nothing but warn when no copy is selected, so the button
            // never stays disabled.
            if (seleccion == null)
            {
                ToastNotification.Show(Punto_de_Venta.Servicios.IdiomaService.Obtener("SettingsRestoreSelectFirst", "Selecciona primero una copia de seguridad de la lista."), ToastType.Warning);
                return;
            }

            BtnRestaurarCopia.IsEnabled = false;
            BtnRestaurarCopia.Content = Punto_de_Venta.Servicios.IdiomaService.Obtener("SettingsRestoreWorking", "Restaurando...");

            string tempDescargado = string.Empty;
            try
            {
                string rutaZip = seleccion.RutaLocal;
                // The origin is compared with the exact text "Google Drive"; any other origin uses
                // the local path.
                if (seleccion.Origen == "Google Drive")
                {
                    tempDescargado = await Servicios.GoogleDriveBackupService.DescargarRespaldoDriveAsync(seleccion.DriveFileId);
                    rutaZip = tempDescargado;
                }

                // The zip is analysed off the UI thread so the window stays responsive while the
                // product counts are computed.
                var resumen = await Task.Run(() => 
                    Servicios.BackupService.AnalizarDiferenciasZip(rutaZip)
                );

                string mensaje = Punto_de_Venta.Servicios.IdiomaService.ObtenerFormato(
                    "SettingsRestoreConfirmMsg",
                    "Se restaurara la copia:\n{0}\n\nCambios en productos:\n- Se eliminaran: {1} productos actuales\n- Se agregaran: {2} productos del respaldo\n(Total actual: {3} -> Respaldo: {4})\n\nSe creara un respaldo preventivo antes de reemplazar los datos actuales. Deseas continuar?",
                    seleccion.DisplayTexto,
                    resumen.ProductosAEliminar,
                    resumen.ProductosAAgregar,
                    resumen.ProductosActuales,
                    resumen.ProductosEnRespaldo
                );

                var confirmacion = Vistas.CustomMessageBox.Show(
                    Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow,
                    mensaje,
                    Punto_de_Venta.Servicios.IdiomaService.Obtener("SettingsRestoreConfirmTitle", "Confirmar Restauracion"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );

                // Returning inside try still runs finally, so the downloaded temp file is deleted
                // and the button restored even when the user declines.
                if (confirmacion != MessageBoxResult.Yes) return;

                // The restore itself runs on a worker thread; the success message tells the user
                // to restart so the other views reload.
                await Task.Run(() => Servicios.BackupService.RestaurarDesdeZip(rutaZip));
                ToastNotification.Show(
                    Punto_de_Venta.Servicios.IdiomaService.Obtener("SettingsRestoreSuccess", "Respaldo restaurado exitosamente. Reinicia la aplicacion para recargar todas las vistas."),
                    ToastType.Success);
            }
            catch (Exception ex)
            {
                PosLogger.Error("Configuracion.BtnRestaurarCopia_Click", ex);
                ToastNotification.Show(
                    Punto_de_Venta.Servicios.IdiomaService.ObtenerFormato("SettingsRestoreError", "Error al restaurar respaldo: {0}", ex.Message),
                    ToastType.Error);
            }
            finally
            {
                // Only the Drive download is deleted; local copies are never removed here, and a
                // failed delete is ignored.
                if (!string.IsNullOrEmpty(tempDescargado) && System.IO.File.Exists(tempDescargado))
                {
                    try { System.IO.File.Delete(tempDescargado); } catch { }
                }
                BtnRestaurarCopia.IsEnabled = true;
                BtnRestaurarCopia.Content = Punto_de_Venta.Servicios.IdiomaService.Obtener("SettingsRestoreConfirmBtn", "Restaurar Seleccionada");
            }
        }

        /// <summary>
        /// Opens the activation view through the main window; nothing happens if this control is
        /// not inside a MainWindow.
        /// </summary>
        private void BtnGestionarLicencia_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Window.GetWindow(this) is MainWindow main)
            {
                main.AbrirVista<Activacion>();
            }
        }

        private void CmbIdioma_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>Copies the form's customer-second-screen check and mode into _config.</summary>
        private void CopiarSegundaPantallaAConfig()
        {
            if (ChkSegundaPantalla != null)
            {
                _config.SegundaPantallaHabilitada = ChkSegundaPantalla.IsChecked == true;
            }
            if (CmbModoSegundaPantalla?.SelectedItem is ComboBoxItem modoSegundaPantallaItem && modoSegundaPantallaItem.Tag != null)
            {
                // A tag whose text comes back null falls back to "CobroCliente", the same default
                // CargarDatosFormulario uses.
                _config.SegundaPantallaModo = modoSegundaPantallaItem.Tag.ToString() ?? "CobroCliente";
            }
        }

        /// <summary>
        /// The service's event is queued onto this control's dispatcher, so the labels are updated
        /// on the UI thread whichever thread raised it.
        /// </summary>
        private void OnSegundaPantallaEstadoCambiado()
        {
            Dispatcher.InvokeAsync(ActualizarEstadoSegundaPantallaUI);
        }

        /// <summary>
        /// Toggles the customer screen right away, regardless of the saved enabled flag; the label
        /// is refreshed immediately after.
        /// </summary>
        private void BtnAbrirSegundaPantalla_Click(object sender, RoutedEventArgs e)
        {
            Punto_de_Venta.Servicios.PantallaClienteService.Alternar(Window.GetWindow(this));
            ActualizarEstadoSegundaPantallaUI();
        }

        /// <summary>
        /// Mirrors the service's open state into the button caption and status text; it returns
        /// early if either control is missing.
        /// </summary>
        private void ActualizarEstadoSegundaPantallaUI()
        {
            if (TxtEstadoSegundaPantalla == null || BtnAbrirSegundaPantalla == null)
            {
                return;
            }

            // The state is read from the service each time, so the text follows screens opened or
            // closed elsewhere.
            bool activa = Punto_de_Venta.Servicios.PantallaClienteService.EstaAbierta;
            BtnAbrirSegundaPantalla.Content = activa ? "Cerrar pantalla" : "Probar / Abrir";
            TxtEstadoSegundaPantalla.Text = activa
                ? "Estado: Segunda pantalla abierta y sincronizada con Cobro."
                : "Estado: Inactiva.";
        }

        /// <summary>
        /// Copies every field into _config, applies premium defaults, validates the PIN, saves,
        /// then applies side effects: server start or stop, backup timer, cleanup, theme, main
        /// window refresh and customer screen.
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The "none" entry and the loading placeholder both become an empty printer name;
                // any other item is stored as its text.
                _config.ImpresoraSeleccionada = PrintersComboBox.SelectedItem?.ToString()?.StartsWith("(") == true || PrintersComboBox.SelectedItem?.ToString()?.StartsWith("Cargando") == true ? "" : PrintersComboBox.SelectedItem?.ToString();
                if (PaperWidthComboBox.SelectedItem is ComboBoxItem paperItem && int.TryParse(paperItem.Tag?.ToString(), out int parsedAncho))
                    _config.AnchoTicketCaracteres = parsedAncho;
                _config.NombreNegocio = BusinessNameBox.Text.Trim();

                // Non-premium saves always write the default subtitle, address, footer, accent and
                // a disabled PIN requirement, whatever the form shows.
                if (!Servicios.LicenciaService.EsPremium())
                {
                    // Forzar valores predeterminados estándar si no es Premium
                    _config.GiroNegocio = string.Empty;
                    _config.DireccionNegocio = string.Empty;
                    _config.MensajePie = "GRACIAS POR SU COMPRA\nVuelva pronto";
                    _config.ColorAcentoHex = "#007AFF";
                    _config.SolicitarPinAdmin = false;
                    // NOTA: No sobreescribimos _config.MensajeWhatsAppRecordatorio para conservar
                    // las plantillas de WhatsApp editadas por el usuario
                }
                else
                {
                    _config.GiroNegocio = BusinessSubtitleBox.Text.Trim();
                    _config.DireccionNegocio = BusinessAddressBox.Text.Trim();
                    _config.MensajePie = FooterMessageBox.Text.Trim();
                    _config.ColorAcentoHex = _selectedColorHex;
                    // The PIN is asked only once one is stored or typed here. With none, every
                    // screen but Cobro would stay locked, so the save stops and asks for one.
                    _config.SolicitarPinAdmin = RequirePinCheckBox.IsChecked == true && (!string.IsNullOrWhiteSpace(_config.PinAdminHash) || NewPinBox.Password.Trim().Length >= 4);
                    // Example: the box is checked, no PIN is stored and "12" is typed, so the flag
                    // is false and the save stops here before any Save call.
                    if (RequirePinCheckBox.IsChecked == true && !_config.SolicitarPinAdmin)
                    {
                        ToastNotification.Show("Escribe un PIN de al menos 4 digitos para poder solicitarlo", ToastType.Warning);
                        NewPinBox.Focus();
                        return;
                    }
                }

                // Read once and reused for SetDarkMode further down.
                bool darkModeRequested = DarkModeCheckBox?.IsChecked == true;
                _config.ModoOscuro = darkModeRequested;
                if (CmbIdioma?.SelectedItem is ComboBoxItem idiomaItem && idiomaItem.Tag is string idiomaCode)
                {
                    _config.Idioma = Punto_de_Venta.Servicios.IdiomaService.NormalizarCodigo(idiomaCode);
                    // The language is applied before saving so the relabelled premium markers and
                    // ticket preview already use it.
                    Punto_de_Venta.Servicios.IdiomaService.AplicarIdioma(_config.Idioma);
                    ActualizarIndicadoresPremiumUI();
                    ActualizarVistaPreviaTicket();
                }

                if (CmbModoMetricas?.SelectedItem is ComboBoxItem metricasItem && metricasItem.Tag != null)
                {
                    _config.ModoVisualizacionMetricas = metricasItem.Tag.ToString() ?? "Graficas";
                }

                _config.BasculaHabilitada = EnableScaleCheckBox.IsChecked == true;
                // The scale port falls back to "COM1" when nothing is selected, matching
                // CargarPuertosSerie.
                _config.BasculaPuerto = ScalePortComboBox.SelectedItem?.ToString() ?? "COM1";
                if (ScaleBaudRateComboBox.SelectedItem is ComboBoxItem scaleBaud && int.TryParse(scaleBaud.Tag?.ToString(), out int parsedBaud))
                    _config.BasculaBaudRate = parsedBaud;
                _config.BasculaProtocolo = (ScaleProtocolComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                    ?? (ScaleProtocolComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                    ?? "PeticionP";

                // The selected profile is expanded into three separate fields, for example "7E1"
                // into 7, "Even" and "One".
                var (serialDataBits, serialParity, serialStopBits) = ObtenerParametrosPerfilSerial();
                _config.BasculaDataBits = serialDataBits;
                _config.BasculaParity = serialParity;
                _config.BasculaStopBits = serialStopBits;

                // Disabling the scale closes its persistent connection right away instead of
                // waiting for a restart.
                if (!_config.BasculaHabilitada)
                {
                    BasculaService.CerrarConexionPersistente();
                }

                if (CountCoinsIndividuallyCheckBox != null)
                    _config.ContarMonedasIndividualmente = CountCoinsIndividuallyCheckBox.IsChecked == true;

                // The manual option overrides both printing flags: with it checked both are stored
                // false even if the other boxes are checked.
                bool isManual = NoPrintOrSaveCheckBox?.IsChecked == true;
                _config.PreguntarAntesDeImprimir = !isManual && AskBeforePrintCheckBox.IsChecked == true;
                _config.ImprimirTicketAutomatico = !isManual && AutoPrintCheckBox.IsChecked == true;

                _config.RutaRespaldos = BackupFolderBox.Text.Trim();

                // Validar y asignar nuevo PIN Administrativo
                if (!string.IsNullOrWhiteSpace(NewPinBox.Password))
                {
                    // A typed PIN without premium aborts the save before either Save call, so
                    // nothing from this attempt reaches disk.
                    if (!Servicios.LicenciaService.EsPremium())
                    {
                        Servicios.LicenciaService.MostrarMensajePremium("PIN de Seguridad");
                        NewPinBox.Clear();
                        return; // Abortar guardado si intenta modificar el PIN sin ser Premium
                    }
                    string pinNuevo = NewPinBox.Password.Trim();
                    if (pinNuevo.Length < 4)
                    {
                        ToastNotification.Show("El PIN debe tener al menos 4 digitos numericos", ToastType.Warning);
                        NewPinBox.Focus();
                        return; // No guardar nada si el PIN es inseguro
                    }
                    // The PIN is handed to AppConfig, which stores it through its own method; the
                    // box is cleared afterwards.
                    _config.EstablecerNuevoPin(pinNuevo);
                    NewPinBox.Clear(); // Limpiar para no exponer en memoria
                }

                _config.PantallaReposoHabilitada = StandbyCheckBox.IsChecked == true;
                if (CmbTiempoReposo.SelectedItem is ComboBoxItem standbyItem && int.TryParse(standbyItem.Tag?.ToString(), out int parsedMin))
                    _config.PantallaReposoMinutos = parsedMin;

                // Políticas de Copia de Respaldo (Retención y frecuencia)
                if (CmbMaxRespaldosLocales.SelectedItem is ComboBoxItem respLocalItem && int.TryParse(respLocalItem.Tag?.ToString(), out int maxLocal))
                    _config.MaxRespaldosLocales = maxLocal;
                // Each retention and interval value is updated only when the selected tag parses
                // as an int; otherwise the previous value stays.
                if (CmbMaxRespaldosDrive.SelectedItem is ComboBoxItem respDriveItem && int.TryParse(respDriveItem.Tag?.ToString(), out int maxDrive))
                    _config.MaxRespaldosDrive = maxDrive;
                if (CmbIntervaloRespaldo.SelectedItem is ComboBoxItem intervaloItem && int.TryParse(intervaloItem.Tag?.ToString(), out int intervalo))
                    _config.IntervaloRespaldoMinutos = intervalo;

                // Guardar plantilla de WhatsApp
                _config.MensajeWhatsAppRecordatorio = WhatsAppTemplateBox.Text.Trim();

                // The local server can be enabled only with premium; a non-premium save always
                // stores it as disabled and stops it below.
                bool serverHab = Servicios.LicenciaService.EsPremium() && (EnableLocalServerCheckBox?.IsChecked == true);
                _config.ServidorLocalHabilitado = serverHab;

                // This first save persists everything gathered so far before the server is started
                // or stopped; a second save follows once the AI and customer screen fields are
                // copied.
                _config.Save();

                if (serverHab)
                {
                    // The start runs on the thread pool without being awaited, so the save
                    // continues at once; the status text is refreshed through the dispatcher when
                    // it finishes.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            await App.IniciarServidorLocalAsync();
                            // Skips the UI update when the application is shutting down, when the
                            // dispatcher can no longer run queued work.
                            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                                await Dispatcher.InvokeAsync(ActualizarEstadoServidorUI);
                        }
                        catch (Exception ex)
                        {
                            PosLogger.Error("Configuracion.SaveConfig_Click.IniciarServidorLocal", ex);
                        }
                    });
                }
                else
                {
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            await App.DetenerServidorLocalAsync();
                            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                                await Dispatcher.InvokeAsync(ActualizarEstadoServidorUI);
                        }
                        catch (Exception ex)
                        {
                            PosLogger.Error("Configuracion.SaveConfig_Click.DetenerServidorLocal", ex);
                        }
                    });
                }

                // Updated immediately with the saved flag, so an enabled server shows "starting"
                // until the background task reports back.
                ActualizarEstadoServidorUI();

                // Guardar Google Gemini AI API Key y Modelo
                if (Servicios.LicenciaService.EsPremium())
                {
                    if (GeminiApiKeyBox != null)
                    {
                        _config.GuardarGeminiApiKey(GeminiApiKeyBox.Password);
                    }
                    if (GeminiModelCombo?.SelectedItem is ComboBoxItem geminiModelItem && geminiModelItem.Tag != null)
                    {
                        _config.GeminiModelo = geminiModelItem.Tag.ToString() ?? "gemini-3.5-flash-lite";
                    }
                }

                // The customer screen values are copied before the second save so the Abrir or
                // Cerrar choice below reads the stored flag.
                CopiarSegundaPantallaAConfig();

                // Second save, which also persists the AI key, model and customer screen settings.
                _config.Save();

                // REINICIAR EL TEMPORIZADOR DE RESPALDO DE FORMA DINÁMICA al momento de guardar
                MainWindow.ReiniciarTemporizadorRespaldo();

                // Aplicar limpieza automatica inteligente de respaldos locales segun la nueva politica
                try
                {
                    // Old local backups are pruned under the new retention limits; any error is
                    // ignored so the save still reports success.
                    Servicios.BackupService.LimpiarRespaldosAntiguos(Servicios.BackupService.ObtenerCarpetaRespaldos(_config.RutaRespaldos));
                }
                catch { }

                // Aplicar Tema Oscuro nativo
                if (System.Windows.Application.Current is App app)
                {
                    // Theme and accent are applied application-wide only here; before this the
                    // accent existed only in this control's resources.
                    app.SetDarkMode(darkModeRequested);
                    App.CambiarColorAcento(_selectedColorHex);
                }

                // Refrescar barra de navegacion principal y temporizador de reposo
                if (System.Windows.Application.Current.MainWindow is MainWindow main)
                {
                    // The main window refreshes the business name and its standby timer from the
                    // saved config.
                    main.ActualizarNombreNegocioEnUI(_config);
                    main.ActualizarConfiguracionReposo(_config);
                }

                // Opened only with premium and the box checked; in every other case the customer
                // screen is closed, including one opened with the test button.
                if (Servicios.LicenciaService.EsPremium() && _config.SegundaPantallaHabilitada)
                {
                    Punto_de_Venta.Servicios.PantallaClienteService.Abrir(Window.GetWindow(this));
                }
                else
                {
                    Punto_de_Venta.Servicios.PantallaClienteService.Cerrar();
                }

                ActualizarEstadoSegundaPantallaUI();

                ToastNotification.Show("Configuracion guardada exitosamente", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al guardar configuracion: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Opens the Gemini API key page in the default browser; a failure to launch is silently
        /// ignored.
        /// </summary>
        private void BtnObtenerApiKeyGemini_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://aistudio.google.com/apikey",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Premium only; otherwise the current AI key, model and customer screen settings are
        /// copied into _config before the assistant window opens.
        /// </summary>
        private void BtnAbrirAsistenteIA_Click(object sender, RoutedEventArgs e)
        {
            if (!Servicios.LicenciaService.EsPremium())
            {
                Servicios.LicenciaService.MostrarMensajePremium("Asistente IA (Gemini)");
                return;
            }

            // Guardar temporalmente para probar en vivo si ya existe el campo
            if (GeminiApiKeyBox != null)
            {
                _config.GuardarGeminiApiKey(GeminiApiKeyBox.Password);
            }
            if (GeminiModelCombo?.SelectedItem is ComboBoxItem geminiModelItem && geminiModelItem.Tag != null)
            {
                _config.GeminiModelo = geminiModelItem.Tag.ToString() ?? "gemini-3.5-flash-lite";
            }

            CopiarSegundaPantallaAConfig();

            // Guardar configuraciones temporales en disco para que el Agente de IA las lea
            // de forma asíncrona en tiempo real sin tener que volver a entrar.
            _config.Save();

            // ShowDialog blocks this handler until the assistant window is closed; it is owned by
            // the window that hosts this control.
            var win = System.Windows.Window.GetWindow(this);
            var modal = new Punto_de_Venta.Vistas.AsistenteModal(win);
            modal.ShowDialog();
        }
    }
}
