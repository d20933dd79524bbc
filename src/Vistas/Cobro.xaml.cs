using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Globalization;
using SkiaSharp;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using LiveChartsCore.Measure;

namespace Punto_de_Venta.Vistas
{
    /// <summary>
    /// Lógica del punto de venta (Cobro).
    /// </summary>
    public partial class Cobro : UserControl, ILimpiarSeleccion, IManejadorEscape
    {
        // --- NUEVOS CAMPOS PARA OPTIMIZACIÓN ---
        private DispatcherTimer? _typingTimer;
        private bool _procesandoPago = false;

        /// <summary>Reloj en vivo de la barra superior.</summary>
        private readonly DispatcherTimer _clockTimer;

        private int _saleNumber;
        private bool _modalAbierto;
        private bool _actualizandoNombreDeudor;
        
        // Catálogo de productos cargado desde la base de datos
        private List<Producto> _catalog = new();
        private List<Promocion> _promocionesCargadas = new();
        // Índice de promociones aplicables por producto.
        private Dictionary<int, List<Promocion>> _promosPorProducto = new();
        private List<Promocion> _combosCargados = new();

        /// <summary>
        /// Items del carrito de compra.
        /// </summary>
        public ObservableCollection<ItemCarrito> Cart { get; } = new();

        /// <summary>Ventas en espera.</summary>
        private readonly ObservableCollection<VentaEnEspera> _ventasEnEspera = new();

        /// <summary>Sugerencias de nombres de deudores.</summary>
        private List<string> _sugerenciasDeudores = new();

        /// <summary>Productos rápidos configurables.</summary>
        private readonly ObservableCollection<ProductoRapidoConfig> _productosRapidos = new();

        /// <summary>Buffer temporal para capturar la tecla presionada en el modal.</summary>
        private string _teclaCapturadaTemporal = string.Empty;

        /// <summary>Controla el parpadeo de "Compra realizada" para no amontonar timers.</summary>
        private bool _purchaseFeedbackVisible;

        public Cobro()
        {
            InitializeComponent();
            DataContext = this;
            // Bindings in this control format numbers, dates and currency with Mexican culture.
            Language = XmlLanguage.GetLanguage("es-MX");
            Cart.CollectionChanged += Cart_CollectionChanged;
            
            if (VentasEnEsperaListBox != null)
            {
                VentasEnEsperaListBox.ItemsSource = _ventasEnEspera;
            }
            
            RefreshSummary();

            // Inicia reloj en vivo.
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Formatted with en-US, not the control's es-MX language, to show a fixed "AM"/"PM"
            // suffix, e.g. 14:05 shows as "2:05 PM". The direct cast throws if ClockText is not
            // found.
            _clockTimer.Tick += (_, _) => ClockText.Text =
    DateTime.Now.ToString("h:mm tt", CultureInfo.GetCultureInfo("en-US"));
            _clockTimer.Start();

            // Encendido inicial y chequeo dinámico de alerta de vaciado rápido
            ActualizarVisibilidadEmptyState();

            // Re-filtrar productos 150ms después de que el usuario deja de escribir.
            _typingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _typingTimer.Tick += (s, args) =>
            {
                // Stopping inside Tick makes each Start produce a single refresh, 150 ms after the
                // timer was last started.
                _typingTimer.Stop();
                RefreshSuggestions();
            };

            // Cerrar popup cuando el foco sale del SearchBox (y no va al popup).
            var searchBoxForPopup = (TextBox?)FindName("SearchBox");
            if (searchBoxForPopup != null)
            {
                searchBoxForPopup.LostKeyboardFocus += (s, e) =>
                {
                    // Deferred to Input priority so the check runs after focus has moved; at
                    // LostKeyboardFocus time the popup cannot yet report whether it received
                    // focus, and closing at once would shut it while the user clicks into it.
                    Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    {
                        if (SuggestionsPopup != null && !SuggestionsPopup.IsKeyboardFocusWithin)
                            SuggestionsPopup.IsOpen = false;
                    }));
                };
            }

            // Listeners para bloquear/capturar foco en modales dinámicos
            PreviewGotKeyboardFocus += Cobro_PreviewGotKeyboardFocus;

            // Sincronizar los 3 CheckBoxes de alta rápida de forma exclusiva
            if (QuickChkCantidad != null && QuickChkBascula != null && QuickChkContar1Pz != null)
            {
                // Checking one box unchecks the other two, so at most one is checked and all three
                // may be unchecked. Setting IsChecked to false raises Unchecked, not Checked, so
                // these handlers do not call each other in a loop.
                QuickChkCantidad.Checked += (s, e) => {
                    QuickChkBascula.IsChecked = false;
                    QuickChkContar1Pz.IsChecked = false;
                };
                QuickChkBascula.Checked += (s, e) => {
                    QuickChkCantidad.IsChecked = false;
                    QuickChkContar1Pz.IsChecked = false;
                };
                QuickChkContar1Pz.Checked += (s, e) => {
                    QuickChkCantidad.IsChecked = false;
                    QuickChkBascula.IsChecked = false;
                };
            }

            // Al destruirse el control: detener timers para que no dispare tras cerrarse.
            Unloaded += UserControl_Unloaded;
        }

        /// <summary>
        /// Carga el catálogo y reinicia el reloj. El foco va al buscador para que
        /// pueda capturar códigos de barras y teclear sin intervención del cajero.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ActualizarIndicadoresPremiumUI();
            VerificarTurnoPendienteDeDiasAnteriores();
            try
            {
                _catalog = ProductoDB.Load();
                _saleNumber = VentaDB.ObtenerSiguienteId();
                CargarPromocionesDesdeDb();
                CargarVentasEnEsperaDesdeDb();
                CargarProductosRapidosDesdeConfig();
                RefreshSuggestions();
                // Not awaited; the hardware check handles its own errors, so a slow printer query
                // never delays loading.
                _ = ActualizarEstadoHardwareAsync();
            }
            catch (Exception ex)
            {
                PosLogger.Error("Cobro.UserControl_Loaded", ex);
                // On any failure the rest of the loading in the try block is skipped, and an empty
                // catalogue leaves the screen usable but with no suggestions.
                _catalog = new List<Producto>();

                var popupSafe = FindName("SuggestionsPopup") as Popup;
                if (popupSafe != null) popupSafe.IsOpen = false;

                ToastNotification.Show(
                    $"No se pudo cargar el catalogo: {ex.Message}",
                    ToastType.Error);
            }

            if (Cart != null)
            {
                LimpiarEventosCarrito();
            }
            RefreshSummary();

            var searchBox = (TextBox?)FindName("SearchBox");
            if (searchBox is not null)
            {
                searchBox.Text = string.Empty;
                searchBox.Focus();
                Keyboard.Focus(searchBox);
            }

            // Desselecciona de forma segura por si la ventana conserva estado previo
            var cartGridSafe = FindName("CartGrid") as DataGrid;
            if (cartGridSafe != null)
            {
                cartGridSafe.SelectedIndex = -1;
            }

            // También reinicia el reloj por si lo habían detenido.
            if (_clockTimer is not null && !_clockTimer.IsEnabled) _clockTimer.Start();
        }

        /// <summary>
        /// Cuando el usuario sale de Cobrar (cierra la ventana), se detienen los
        /// timers para que ningún evento dispare sobre un control ya destruido.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Loaded restarts the clock, but the typing timer only runs again on its next Start.
            _clockTimer?.Stop();
            _typingTimer?.Stop();
        }

        /// <summary>
        /// Controla la visibilidad del panel vacío animado del carrito de compras.
        /// </summary>
        private void ActualizarVisibilidadEmptyState()
        {
            // Counts the grid's items, so the empty state follows what the grid shows.
            bool tieneItems = CartGrid.Items.Count > 0;
            EmptyCartPanel.Visibility = tieneItems ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Refresca el catálogo interno desde la base de datos. Público: permite a MainWindow actualizar la caché del POS después de importar CSV.
        /// </summary>
        public void RecargarCatalogoDesdeBD()
        {
            try
            {
                // A failed reload leaves an empty catalogue without any message to the cashier.
                _catalog = ProductoDB.Load();
            }
            catch
            {
                _catalog = new List<Producto>();
            }
        }

        /// <summary>
        /// Al mostrarse Cobrar refresca catálogo, promociones, ventas en espera,
        /// productos rápidos y estado del hardware, y devuelve el foco al buscador.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                ActualizarIndicadoresPremiumUI();
                VerificarTurnoPendienteDeDiasAnteriores();

                // Refrescar catalogo (productos nuevos/modificados) y resincronizar
                // los items del carrito para no seguir cobrando a precios viejos.
                try
                {
                    _catalog = ProductoDB.Load();
                }
                catch
                {
                    _catalog = new List<Producto>();
                }

                // An empty catalogue, including one left by a failed load, skips the resync so
                // cart items keep their last known data instead of being matched against nothing.
                // Cart items whose product Id is no longer in the catalogue are left as they are.
                if (Cart.Count > 0 && _catalog.Count > 0)
                {
                    // ToDictionary needs unique product Ids; a duplicate Id throws
                    // ArgumentException here.
                    var lookup = _catalog.ToDictionary(p => p.Id);
                    foreach (var item in Cart)
                    {
                        if (lookup.TryGetValue(item.ProductoId, out var fresh))
                        {
                            item.Nombre = fresh.Nombre;
                            item.Costo = fresh.Costo;
                            // Only items not already flagged ContarComoUnaPieza take the catalogue
                            // price and profit; flagged items keep the price they carry in the
                            // cart. The check reads the item's current flag before the line below
                            // overwrites it from the catalogue, so moving that assignment above
                            // this check would change which items get repriced.
                            if (!item.ContarComoUnaPieza)
                            {
                                item.Precio = fresh.Precio;
                                item.Ganancia = fresh.Ganancia;
                            }
                            item.Categoria = fresh.Categoria;
                            item.SeVendePorPeso = fresh.SeVendePorPeso;
                            item.ContarComoUnaPieza = fresh.ContarComoUnaPieza;
                        }
                    }
                    RefreshSummary();
                }

                CargarPromocionesDesdeDb();
                CargarVentasEnEsperaDesdeDb();
                CargarProductosRapidosDesdeConfig();

                _ = ActualizarEstadoHardwareAsync();

                // Deferred so focus and text selection are set after the visibility change has
                // been processed, leaving the search box ready for a barcode scan.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    Focus();
                    Keyboard.Focus(SearchBox);
                    SearchBox?.Focus();
                    SearchBox?.SelectAll();
                }));
            }
        }

        private void VerificarTurnoPendienteDeDiasAnteriores()
        {
            try
            {
                CorteCaja? turnoPendiente = TurnoCajaManager.ObtenerTurnoPendienteDeDiasAnteriores();
                if (turnoPendiente != null)
                {
                    // Invariant culture keeps the date as dd/MM/yyyy whatever the system culture
                    // is.
                    string fechaCorte = turnoPendiente.FechaHora.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    ToastNotification.Show($"Atencion: Tienes un turno pendiente por cerrar del dia {fechaCorte}.", ToastType.Warning);
                }
            }
            catch { }
        }

        /// <summary>
        /// Scales the total to 106% over 90 ms and back again, 180 ms in all. Each axis gets its
        /// own animation object.
        /// </summary>
        private void AnimarEntradaProducto()
        {
            var animacionX = new DoubleAnimation
            {
                From = 1.0,
                To = 1.06,
                Duration = TimeSpan.FromMilliseconds(90),
                AutoReverse = true,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            var animacionY = new DoubleAnimation
            {
                From = 1.0,
                To = 1.06,
                Duration = TimeSpan.FromMilliseconds(90),
                AutoReverse = true,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            TotalScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, animacionX);
            TotalScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, animacionY);
        }

        // ------------------------------------------------------------------
        // LÓGICA DE ACCESORIOS Y HARDWARE PREMIUM (SPRINT 6)
        // ------------------------------------------------------------------

        /// <summary>
        /// Sondeo asíncrono del estado de hardware configurado (Cuadradito Báscula y Impresora visual).
        /// </summary>
        private async Task ActualizarEstadoHardwareAsync()
        {
            try
            {
                var config = AppConfig.Load(false);

                // 1. Actualizar Semáforo de Báscula
                if (config.BasculaHabilitada && !string.IsNullOrWhiteSpace(config.BasculaPuerto))
                {
                    var puertos = Servicios.BasculaService.ObtenerPuertosDisponibles();
                    
                    // A scale counts as connected only when its configured port appears in the
                    // list of available ports, compared without regard to case. This does not
                    // check that the device answers.
                    bool basculaActiva = Array.Exists(puertos, p => 
                        string.Equals(p, config.BasculaPuerto, StringComparison.OrdinalIgnoreCase));

                    if (basculaActiva)
                    {
                        DotScaleStatus.Fill = new SolidColorBrush(Color.FromRgb(46, 204, 113)); // Verde Éxito (#2ECC71)
                        StatusScaleBadge.Opacity = 1.0;
                        StatusScaleBadge.ToolTip = $"Bascula conectada en {config.BasculaPuerto}";
                    }
                    else
                    {
                        DotScaleStatus.Fill = new SolidColorBrush(Color.FromRgb(142, 142, 147)); // Gris Apagado (#8E8E93)
                        StatusScaleBadge.Opacity = 0.5;
                        StatusScaleBadge.ToolTip = $"Puerto {config.BasculaPuerto} no detectado en el equipo";
                    }
                }
                else
                {
                    DotScaleStatus.Fill = new SolidColorBrush(Color.FromRgb(142, 142, 147));
                    StatusScaleBadge.Opacity = 0.5;
                    StatusScaleBadge.ToolTip = "Bascula deshabilitada en ajustes";
                }

                // 2. Actualizar Semáforo de Impresora
                string nombreImpresora = config.ImpresoraSeleccionada?.Trim() ?? string.Empty;
                // The printer is queried only when a valid printer is configured and printing is
                // enabled in at least one way, either by asking first or by printing
                // automatically. Otherwise it shows grey as disabled.
                bool impresionHabilitada = TicketService.EsImpresoraConfiguradaValida(nombreImpresora) &&
                                           (config.PreguntarAntesDeImprimir || config.ImprimirTicketAutomatico);
                
                bool existe = false;
                bool offline = false;
                string error = string.Empty;

                if (impresionHabilitada)
                {
                    // The printer query runs on a worker thread so the UI does not stall. The
                    // continuation resumes on the UI thread, where the brushes below can be set.
                    // Item1 means the printer exists, Item2 that it is offline, Item3 carries the
                    // error text.
                    var estado = await Task.Run(() => TicketService.VerificarEstadoImpresora(nombreImpresora));
                    existe = estado.Item1;
                    offline = estado.Item2;
                    error = estado.Item3;
                }

                // Three states: green when found and online, amber when found but offline, grey
                // otherwise.
                if (existe && !offline)
                {
                    DotPrinterStatus.Fill = new SolidColorBrush(Color.FromRgb(46, 204, 113)); // Verde Premium
                    StatusPrinterBadge.Opacity = 1.0;
                    StatusPrinterBadge.ToolTip = $"Impresora lista: {nombreImpresora}";
                }
                else if (existe && offline)
                {
                    DotPrinterStatus.Fill = new SolidColorBrush(Color.FromRgb(243, 156, 18)); // Amarillo Alerta
                    StatusPrinterBadge.Opacity = 1.0;
                    StatusPrinterBadge.ToolTip = error;
                }
                else
                {
                    DotPrinterStatus.Fill = new SolidColorBrush(Color.FromRgb(142, 142, 147)); // Gris
                    StatusPrinterBadge.Opacity = 0.5;
                    StatusPrinterBadge.ToolTip = !impresionHabilitada
                        ? "Impresora desactivada en ajustes"
                        : string.IsNullOrWhiteSpace(error)
                            ? $"Impresora no encontrada: {nombreImpresora}"
                            : error;
                }
            }
            catch (Exception ex)
            {
                PosLogger.Warn("Cobro.ActualizarEstadoHardwareAsync", ex.Message);
                // Guarded separately because these are the same controls whose update may have
                // failed, and an exception here would escape the fire-and-forget task.
                try
                {
                    DotScaleStatus.Fill = new SolidColorBrush(Color.FromRgb(142, 142, 147));
                    StatusScaleBadge.Opacity = 0.5;
                    DotPrinterStatus.Fill = new SolidColorBrush(Color.FromRgb(142, 142, 147));
                    StatusPrinterBadge.Opacity = 0.5;
                }
                catch { }
            }
        }

        /// <summary>
        /// Activa o desactiva en vivo las características Premium en los botones de compras.
        /// </summary>
        public void ActualizarIndicadoresPremiumUI()
        {
            // Only the pause button text depends on the licence; the other two labels are always
            // the same.
            bool esPremium = LicenciaService.EsPremium();

            if (BtnPausarVenta != null)
            {
                BtnPausarVenta.Content = esPremium ? "Pausar / Espera (F2)" : "🔒 Espera (F2)";
            }

            if (RbMixto != null)
            {
                RbMixto.Content = "Mixto (F7)";
            }

            if (CreditButton != null)
            {
                CreditButton.Content = "FIAR (F6)";
            }
        }

        // ------------------------------------------------------------------
        // LÓGICA DE PESAJE PREMIUM CONFIGURABLE Y ULTRARRÁPIDO (SPRINT 6)
        // ------------------------------------------------------------------

        private ItemCarrito? _itemEnPesaje;

        /// <summary>
        /// Abre el modal Ultrarrápido de pesaje con verificación de báscula física.
        /// </summary>
        private void AbrirModalPesaje()
        {
            // Fire-and-forget: AbrirModalPesajeAsync catches and reports its own exceptions.
            _ = AbrirModalPesajeAsync();
        }

        private async Task AbrirModalPesajeAsync()
        {
            try
            {
                // 1. Identificar item a pesar (seleccionado en grilla o el último del carrito)
                // Item choice order: the selected grid row, then the last cart item, then a
                // catalogue product whose code or name matches the search text exactly, ignoring
                // case.
                _itemEnPesaje = CartGrid.SelectedItem as ItemCarrito ?? Cart.LastOrDefault();

                if (_itemEnPesaje is null)
                {
                    // Intentar buscar el producto por código o nombre escrito en el buscador
                    string codigoBuscado = SearchBox.Text.Trim();
                    if (!string.IsNullOrEmpty(codigoBuscado))
                    {
                        var p = _catalog.FirstOrDefault(prod =>
                            string.Equals(prod.Codigo, codigoBuscado, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(prod.Nombre, codigoBuscado, StringComparison.OrdinalIgnoreCase));
                        if (p != null)
                        {
                            // A product found this way is added with quantity 1, and that quantity
                            // is then replaced by the weighing.
                            AddProduct(p, 1m);
                            _itemEnPesaje = Cart.LastOrDefault();
                        }
                    }
                }

                if (_itemEnPesaje is null)
                {
                    ToastNotification.Show("Añade o selecciona un producto para pesar", ToastType.Warning);
                    FocusSearch();
                    return;
                }

                // 2. Pintar datos del producto en el Overlay
                ScaleProductNameText.Text = _itemEnPesaje.Nombre ?? "";
                // Always labelled per kg, whatever the product's SeVendePorPeso value.
                ScalePricePerKgText.Text = _itemEnPesaje.Precio.ToString("C2", CultureInfo.GetCultureInfo("es-MX")) + " / kg";

                var config = AppConfig.Load(false);
                bool defaultPrecio = config.BasculaModoPrecio;
                
                // Seleccionar modo default configurado
                if (defaultPrecio)
                {
                    TabModoPrecio.IsChecked = true;
                }
                else
                {
                    TabModoPeso.IsChecked = true;
                    // Restaurar peso previo si ya se pesó antes
                    ScaleValueInput.Text = _itemEnPesaje.Cantidad > 0 ? _itemEnPesaje.Cantidad.ToString("0.000", CultureInfo.InvariantCulture) : "0.000";
                }

                // Recalcular y desplegar
                ActualizarCalculoPesaje();
                ScaleOverlay.Visibility = Visibility.Visible;
                ScaleValueInput.Focus();
                ScaleValueInput.SelectAll();

                // 3. Inicia consulta asíncrona de la báscula real
                if (!defaultPrecio)
                {
                    // The physical scale is read only in weight mode; in amount mode the cashier
                    // types the money to spend and the weight is derived from it.
                    await ConsultarBasculaAsync();
                }
                else
                {
                    ScaleStatusText.Text = "Modo inverso activo: Escribe el monto en pesos.";
                }
            }
            catch (Exception ex)
            {
                PosLogger.Error("Cobro.AbrirModalPesajeAsync", ex);
                ToastNotification.Show($"Error al abrir modal de pesaje: {ex.Message}", ToastType.Error);
            }
        }

        private void ScaleMode_Checked(object sender, RoutedEventArgs e)
        {
            // Checked also fires while the XAML sets the initial IsChecked, before the control is
            // loaded and before any item is chosen; both cases are ignored.
            if (!IsLoaded || _itemEnPesaje is null) return;

            bool isPrecio = TabModoPrecio.IsChecked == true;

            if (isPrecio)
            {
                ScaleInputLabel.Text = "MONTO A GASTAR ($)";
                ScaleResultLabel.Text = "Peso equivalente:";
                // Switching to amount mode always clears the input to "0.00". Switching to weight
                // mode restores the item's current quantity.
                ScaleValueInput.Text = "0.00";
                ScaleStatusText.Text = "Modo inverso activo: Escribe el monto en pesos.";
            }
            else
            {
                ScaleInputLabel.Text = "PESO DETECTADO (KG)";
                ScaleResultLabel.Text = "Importe total:";
                ScaleValueInput.Text = _itemEnPesaje.Cantidad > 0 ? _itemEnPesaje.Cantidad.ToString("0.000", CultureInfo.InvariantCulture) : "0.000";
                ScaleStatusText.Text = "Listo para leer bascula.";
            }

            ScaleValueInput.Focus();
            ScaleValueInput.SelectAll();
            ActualizarCalculoPesaje();
        }
    }
}
