/*
 * Runs a chat window where the user talks to the Gemini assistant about the point of sale. Typed
 * text, the Enter key and the suggestion buttons all lead to EnviarConsultaAsync. It checks the
 * premium license and the API key, then sends the stored history plus the new user turn to
 * GeminiService along with the tool declarations from AsistenteHerramientasPOS. Only an
 * uncancelled, successful reply appends both turns to _historialApi. The _ocupado flag and one
 * CancellationTokenSource per query keep queries from overlapping and stop them when the window
 * closes.
 */
using Punto_de_Venta.Servicios;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Punto_de_Venta.Vistas;

public partial class AsistenteModal : Window
{
    // CancellationTokenSource de la consulta en vuelo. Se cancela al cerrar la ventana para no
    // dejar iterar el ciclo de herramientas (hasta 6 conexiones) contra una ventana ya cerrada.
    private CancellationTokenSource _consultaCts;

    /// <summary>
    /// Bound to ChatList in the constructor, so each item added through AgregarMensajeVisual
    /// appears as a new bubble.
    /// </summary>
    private readonly ObservableCollection<MensajeChatIA> _mensajes = new ObservableCollection<MensajeChatIA>();

    // Historial multi-turno en el formato de Gemini.
    private readonly List<object> _historialApi = new List<object>();

    /// <summary>
    /// Stays true from the start of a query until its finally block, so the Enter key, the send
    /// button and EnviarConsultaAsync itself all refuse a second query meanwhile.
    /// </summary>
    private bool _ocupado;

    public AsistenteModal(Window owner = null)
    {
        InitializeComponent();
        if (owner != null) Owner = owner;

        ChatList.ItemsSource = _mensajes;
        AgregarMensajeVisual("Gemini", "Hola. Puedes consultarme o pedirme modificar inventario, prestamos/abonos y promociones, o revisar ventas del dia.", false);

        Loaded += (_, _) =>
        {
            PromptBox.Focus();
            Keyboard.Focus(PromptBox);
        };
        // Closing cancels the query in flight and Closed disposes its source afterwards, so a
        // pending await sees the cancellation before the source goes away.
        Closing += (_, _) => _consultaCts?.Cancel();
        Closed += (_, _) => { _consultaCts?.Dispose(); _consultaCts = null; };

        ActualizarBarraCuota();
    }

    // Pinta la barra de cuota y el contador de tokens del día. Se llama al abrir y tras
    // cada consulta.
    private void ActualizarBarraCuota()
    {
        var estado = GeminiService.ObtenerEstadoCuota();
        PbCuotaIA.Value = estado.PorcentajeRestante;
        if (estado.LimiteAgotado)
        {
            TxtCuotaIA.Text = $"Limite alcanzado hoy ({estado.PeticionesHoy} peticiones · {estado.Modelo})";
            PbCuotaIA.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
        }
        else
        {
            TxtCuotaIA.Text = $"Limite diario estimado: {estado.PorcentajeRestante:0.#}% restante ({estado.RestantesEstimados}/{estado.LimiteDiarioEstimado} · {estado.Modelo})";
            // Thresholds are strict: 45% gives green, 20% gives amber, and exactly 10% gives red
            // because 10 is not greater than 10.
            PbCuotaIA.Foreground = estado.PorcentajeRestante > 30
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94))
                : (estado.PorcentajeRestante > 10
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11))
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)));
        }
        TxtTokensIA.Text = $"{estado.TokensHoy:N0} tokens hoy";
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void PromptBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !_ocupado)
        {
            _ = EnviarConsultaAsync(PromptBox.Text);
            e.Handled = true;
        }
    }

    private void BtnEnviar_Click(object sender, RoutedEventArgs e)
    {
        if (_ocupado) return;
        _ = EnviarConsultaAsync(PromptBox.Text);
    }

    /// <summary>
    /// These handlers skip the busy check, but EnviarConsultaAsync returns early while _ocupado is
    /// set.
    /// </summary>
    private void BtnSugerenciaStock_Click(object sender, RoutedEventArgs e) => _ = EnviarConsultaAsync("¿Que productos tienen stock bajo o agotado?");
    private void BtnSugerenciaVentas_Click(object sender, RoutedEventArgs e) => _ = EnviarConsultaAsync("¿Cuanto vendi hoy, cual fue mi ganancia neta y que se vendio mas?");
    private void BtnSugerenciaDeudores_Click(object sender, RoutedEventArgs e) => _ = EnviarConsultaAsync("¿Quienes tienen fiados pendientes y cuanto deben en total?");

    private async Task EnviarConsultaAsync(string texto)
    {
        // Null becomes an empty string, so empty or whitespace-only input returns before any UI
        // change.
        var pregunta = (texto ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(pregunta) || _ocupado) return;

        if (!LicenciaService.EsPremium())
        {
            LicenciaService.MostrarMensajePremium("Asistente IA (Gemini)");
            return;
        }
        if (!GeminiService.EstaConfigurada())
        {
            ToastNotification.Show("Configura tu API Key de Gemini en Configuracion -> Asistente IA.", ToastType.Warning);
            return;
        }

        _ocupado = true;
        BtnEnviar.IsEnabled = false;
        BtnEnviar.Content = "Pensando...";

        PromptBox.Clear();
        AgregarMensajeVisual("Tu", pregunta, true);

        var turnoUsuario = new { role = "user", parts = new[] { new { text = pregunta } } };
        // Builds a copy of the history with the new turn, so a failed or cancelled call leaves
        // _historialApi untouched.
        var contenidosApi = new List<object>(_historialApi) { turnoUsuario };

        // Because _ocupado blocks overlapping queries, the previous source here has already
        // finished; this step mainly releases it before a new one is created.
        _consultaCts?.Cancel();
        _consultaCts?.Dispose();
        _consultaCts = new CancellationTokenSource();
        var ct = _consultaCts.Token;

        try
        {
            var declaraciones = AsistenteHerramientasPOS.ObtenerDeclaraciones();
            // The tool callback passes this window to each tool, and ct lets a window close end
            // the loop between calls.
            string respuesta = await GeminiService.EjecutarChatConHerramientasAsync(
                AsistenteHerramientasPOS.InstruccionSistema,
                contenidosApi,
                declaraciones,
                (nombre, args) => AsistenteHerramientasPOS.EjecutarHerramientaAsync(nombre, args, this),
                6,
                ct
            );
            // If the window closed while the call was pending, the reply is discarded and no
            // history or bubble is added.
            if (ct.IsCancellationRequested) return;

            _historialApi.Add(turnoUsuario);
            _historialApi.Add(new { role = "model", parts = new[] { new { text = respuesta } } });
            AgregarMensajeVisual("Gemini", respuesta, false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other errors show as a "Sistema" bubble with the exception message, unless they came
            // from a closed window.
            if (!ct.IsCancellationRequested)
                AgregarMensajeVisual("Sistema", ex.Message, false);
        }
        finally
        {
            // Runs on success, error and cancellation alike, so the button always comes back as
            // "Enviar".
            _ocupado = false;
            BtnEnviar.IsEnabled = true;
            BtnEnviar.Content = "Enviar";
            ActualizarBarraCuota();
            // After the window has closed, the focus step is skipped.
            if (IsLoaded && IsVisible) PromptBox.Focus();
        }
    }

    private void AgregarMensajeVisual(string autor, string texto, bool esUsuario)
    {
        // Theme resources may be missing, so each brush falls back to a fixed color.
        var accentBrush = TryFindResource("ThemeAccent") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 122, 255));
        var surfaceBrush = TryFindResource("ThemeSurfaceBackground") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40));
        var textBrush = TryFindResource("ThemeTextForeground") as Brush ?? Brushes.White;
        var mutedBrush = TryFindResource("ThemeMutedForeground") as Brush ?? Brushes.LightGray;

        _mensajes.Add(new MensajeChatIA
        {
            Autor = autor,
            Texto = texto,
            EsUsuario = esUsuario,
            Alineacion = esUsuario ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            Fondo = esUsuario ? accentBrush : surfaceBrush,
            ColorAutor = esUsuario ? Brushes.White : mutedBrush,
            ColorTexto = esUsuario ? Brushes.White : textBrush
        });
        // Scrolling is queued at Loaded priority so the new bubble is laid out first and the
        // scroll reaches its true end.
        Dispatcher.BeginInvoke(new Action(() => ChatScroll.ScrollToEnd()), DispatcherPriority.Loaded);
    }
}
