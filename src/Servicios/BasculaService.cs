/*
 * Reads a weight from a serial scale through one shared SerialPort that stays open between reads
 * and is reopened only when the port settings change. ObtenerPesoAsync (saved configuration) and
 * ProbarConexionAsync (UI overrides) take the single-slot semaphore. LeerPesoDesdePuertoAsync then
 * gets or opens the port and runs EjecutarLecturaUnicaAsync once, or for the Auto protocol once
 * per entry of a fixed list of attempts. Each read may write a request command, polls ReadExisting
 * until a timeout, and passes the accumulated text to IntentarExtraerUltimaTramaCompletaValida,
 * which splits it into terminated frames and asks TryParsePeso for a kilogram value. Serial errors
 * close the shared port so the next read reopens it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace Punto_de_Venta.Servicios;

/// <summary>
/// Servicio para integración serial con básculas digitales.
/// Soporta modos petición (P, W, SI, ENQ), continuo y universal, con lock de concurrencia
/// y un puerto persistente reutilizado entre lecturas.
/// </summary>
public static class BasculaService
{
    // Puerto activo reutilizado para no reabrir/cerrar el COM en cada lectura
    private static SerialPort? _puertoActivo;
    /// <summary>
    /// Both read entry points hold this single slot for the whole read, so two reads never use the
    /// port at the same time; CerrarConexionPersistente waits on it for only 500 ms.
    /// </summary>
    private static readonly SemaphoreSlim _serialLock = new(1, 1);
    /// <summary>
    /// Identifies the settings the open port was built with (port|baud|data|parity|stop|newline);
    /// it is emptied whenever the port is closed, so the next read always rebuilds the port.
    /// </summary>
    private static string _configuracionActivaKey = string.Empty;
    /// <summary>
    /// Used as the SerialPort read and write timeouts and as the polling window of non-Auto reads;
    /// Auto attempts use their own shorter windows.
    /// </summary>
    private const int TimeoutLecturaMs = 1400;

    /// <summary>
    /// If port enumeration throws, the error is logged as a warning and an empty array is returned,
    /// so callers get a list in every case.
    /// </summary>
    public static string[] ObtenerPuertosDisponibles()
    {
        try { return SerialPort.GetPortNames(); }
        catch (Exception ex)
        {
            PosLogger.Warn("BasculaService.ObtenerPuertosDisponibles", ex);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Indica si el protocolo configurado corresponde al modo streaming.
    /// </summary>
    public static bool EsProtocoloContinuo(string? protocolo)
    {
        // A null, empty or whitespace protocol never counts as streaming.
        if (string.IsNullOrWhiteSpace(protocolo))
            return false;

        // This is a case-insensitive substring test, so values such as "Continuo 9600" or
        // "CONTINUOUS" both select streaming.
        return protocolo.Contains("Continuo", StringComparison.OrdinalIgnoreCase) ||
               protocolo.Contains("Continuous", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normaliza variantes de protocolo almacenadas en configuración.
    /// </summary>
    private static string NormalizarProtocolo(string? protocolo)
    {
        // Having no protocol gives the same P request as the final fallback.
        if (string.IsNullOrWhiteSpace(protocolo))
            return "PeticionP";

        var valor = protocolo.Trim();
        // The tests run in this order and the first match wins, so a value containing "Universal"
        // and "Continuo" maps to Auto, and one containing "CAS" maps to PeticionW before the ENQ
        // test is reached.
        if (valor.Equals("Auto", StringComparison.OrdinalIgnoreCase) ||
            valor.Contains("Universal", StringComparison.OrdinalIgnoreCase))
            return "Auto";

        if (EsProtocoloContinuo(valor))
            return "Continuo";

        if (valor.Equals("PeticionW", StringComparison.OrdinalIgnoreCase) ||
            valor.Contains("CAS", StringComparison.OrdinalIgnoreCase) ||
            valor.Contains("Ohaus", StringComparison.OrdinalIgnoreCase))
            return "PeticionW";

        if (valor.Equals("PeticionS", StringComparison.OrdinalIgnoreCase) ||
            valor.Contains("SICS", StringComparison.OrdinalIgnoreCase) ||
            valor.Contains("Mettler", StringComparison.OrdinalIgnoreCase))
            return "PeticionS";

        // Any value containing ENQ ends up here only when none of the earlier tests matched.
        if (valor.Equals("PeticionENQ", StringComparison.OrdinalIgnoreCase) ||
            valor.Contains("ENQ", StringComparison.OrdinalIgnoreCase))
            return "PeticionENQ";

        return "PeticionP";
    }

    /// <summary>
    /// Maps a normalized protocol to the text written before reading. Continuo yields null, so
    /// nothing is sent, and any other value, Auto included, falls to "P\r".
    /// </summary>
    private static string? ObtenerComandoPeticion(string protocoloNormalizado) => protocoloNormalizado switch
    {
        "Continuo" => null,
        "PeticionW" => "W\r\n",
        "PeticionS" => "SI\r\n",
        "PeticionENQ" => "\x05",
        _ => "P\r"
    };

    /// <summary>
    /// Cierra el puerto COM persistente.
    /// </summary>
    public static void CerrarConexionPersistente()
    {
        // Evitar bloqueo indefinido: si hay lectura/escritura en curso, forzar cierre
        if (!_serialLock.Wait(500))
        {
            // The lock was not obtained within 500 ms, so the port is closed without holding it,
            // and Release is skipped because nothing was acquired.
            CerrarPuertoInterno();
            return;
        }
        try { CerrarPuertoInterno(); }
        finally { _serialLock.Release(); }
    }

    /// <summary>
    /// The shared fields are cleared before the port is touched, so even if Close or Dispose
    /// throws, the service forgets the port and the next read opens a new one; errors from both
    /// calls are swallowed.
    /// </summary>
    private static void CerrarPuertoInterno()
    {
        var port = _puertoActivo;
        _puertoActivo = null;
        _configuracionActivaKey = string.Empty;
        if (port is null)
            return;

        try
        {
            if (port.IsOpen) port.Close();
        }
        catch { /* ignorado: cierre best-effort */ }

        try { port.Dispose(); } catch { }
    }

    /// <summary>
    /// Prueba el puerto usando el protocolo seleccionado en la UI antes de guardar.
    /// </summary>
    public static async Task<(bool Success, decimal Peso, string ErrorMessage)> ProbarConexionAsync(
        string puerto,
        int baudRate = 0,
        string? protocolo = null,
        CancellationToken cancellationToken = default,
        int? dataBitsOverride = null,
        string? parityOverride = null,
        string? stopBitsOverride = null)
    {
        // A blank port name returns a failure without taking the lock or touching any port.
        if (string.IsNullOrWhiteSpace(puerto))
            return (false, 0m, "No se ha seleccionado ningun puerto COM.");

        // Each argument left empty falls back to the saved configuration, and a baud rate of 0 or
        // less becomes 9600 below; the line terminator always comes from configuration.
        var config = AppConfig.Load(false);
        var protoEfectivo = NormalizarProtocolo(string.IsNullOrWhiteSpace(protocolo) ? config.BasculaProtocolo : protocolo);
        var dataBits = dataBitsOverride ?? config.BasculaDataBits;
        var parity = string.IsNullOrWhiteSpace(parityOverride) ? config.BasculaParity : parityOverride;
        var stopBits = string.IsNullOrWhiteSpace(stopBitsOverride) ? config.BasculaStopBits : stopBitsOverride;

        // If cancellation happens while waiting, WaitAsync throws before the try block, so no
        // Release runs for a lock that was never taken.
        await _serialLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The test goes through the persistent port. Matching settings reuse it; different
            // ones close it and open a replacement, which later ObtenerPesoAsync calls will then
            // find and replace back if their settings differ.
            return await LeerPesoDesdePuertoAsync(
                    puerto.Trim(),
                    baudRate > 0 ? baudRate : 9600,
                    dataBits,
                    parity,
                    stopBits,
                    config.BasculaNewLine,
                    protoEfectivo,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _serialLock.Release();
        }
    }

    /// <summary>
    /// Obtiene el peso actual leyendo desde el buffer serial (petición P/W/SI/ENQ, streaming continuo o universal).
    /// </summary>
    public static async Task<(bool Success, decimal Peso, string ErrorMessage)> ObtenerPesoAsync(
        CancellationToken cancellationToken = default)
    {
        // Settings are reloaded on every call, so configuration changes apply to the next
        // weighing; a disabled scale or a blank port returns a message without opening anything.
        var config = AppConfig.Load(false);
        if (!config.BasculaHabilitada)
            return (false, 0m, "La bascula esta desactivada en la configuracion.");

        var puerto = config.BasculaPuerto?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(puerto))
            return (false, 0m, "No se ha configurado un puerto COM para la bascula.");

        // A non-positive configured rate falls back to 9600, for example 0 becomes 9600.
        var baudRate = config.BasculaBaudRate > 0 ? config.BasculaBaudRate : 9600;
        var protoEfectivo = NormalizarProtocolo(config.BasculaProtocolo);

        await _serialLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LeerPesoDesdePuertoAsync(
                    puerto,
                    baudRate,
                    config.BasculaDataBits,
                    config.BasculaParity,
                    config.BasculaStopBits,
                    config.BasculaNewLine,
                    protoEfectivo,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _serialLock.Release();
        }
    }

    /// <summary>
    /// Returns the shared port when it is open and was built from exactly the same normalized
    /// settings; otherwise it closes whatever is open, opens a new port and stores both the port
    /// and its key for later calls.
    /// </summary>
    private static SerialPort ObtenerOAbrirPuertoPersistente(
        string puerto,
        int baudRate,
        int dataBitsConfig,
        string? parityConfig,
        string? stopBitsConfig,
        string? newLineConfig)
    {
        // Only 7 or 8 data bits are kept; any other value, for example 0 or 9, becomes 8.
        var dataBits = dataBitsConfig == 7 || dataBitsConfig == 8 ? dataBitsConfig : 8;
        var parity = ResolverParity(parityConfig);
        var stopBits = ResolverStopBits(stopBitsConfig);
        var newLine = NormalizarNewLine(newLineConfig);
        // The port name is upper-cased inside the key, so "com3" and "COM3" with equal settings
        // reuse the same open port.
        var key = $"{puerto.ToUpperInvariant()}|{baudRate}|{dataBits}|{parity}|{stopBits}|{newLine}";

        // A port whose IsOpen is false is reopened even when its key matches.
        if (_puertoActivo is { IsOpen: true } activo && string.Equals(_configuracionActivaKey, key, StringComparison.Ordinal))
            return activo;

        CerrarPuertoInterno();

        // Encoding.ASCII turns received bytes above 127 into '?', which is harmless for numeric
        // frames.
        var port = new SerialPort(puerto, baudRate, parity, dataBits, stopBits)
        {
            ReadTimeout = TimeoutLecturaMs,
            WriteTimeout = TimeoutLecturaMs,
            NewLine = newLine,
            Encoding = Encoding.ASCII
        };

        // Algunas básculas requieren DTR/RTS activos en startup del puerto
        try
        {
            port.DtrEnable = true;
            port.RtsEnable = true;
        }
        catch { /* no todos los drivers permiten ajustar estas líneas */ }

        // If Open throws, the new port is not stored and the fields stay cleared, and the
        // exception reaches LeerPesoDesdePuertoAsync, which turns it into a failure result.
        port.Open();
        _puertoActivo = port;
        _configuracionActivaKey = key;
        return port;
    }

    /// <summary>
    /// Gets the port, runs one read for a fixed protocol or up to five reads for Auto, and returns
    /// (success, kilograms, message); a success always carries an empty message.
    /// </summary>
    private static async Task<(bool Success, decimal Peso, string ErrorMessage)> LeerPesoDesdePuertoAsync(
        string puerto,
        int baudRate,
        int dataBitsConfig,
        string? parityConfig,
        string? stopBitsConfig,
        string? newLineConfig,
        string protocoloNormalizado,
        CancellationToken cancellationToken)
    {
        try
        {
            var port = ObtenerOAbrirPuertoPersistente(puerto, baudRate, dataBitsConfig, parityConfig, stopBitsConfig, newLineConfig);
            // The frame terminator is normalized here for the frame splitter, separately from the
            // NewLine set on the port.
            var newLineConfigurado = NormalizarNewLine(newLineConfig);
            if (string.Equals(protocoloNormalizado, "Auto", StringComparison.Ordinal))
            {
                // Auto tries these in order and stops at the first valid weight: a 320 ms listen
                // that sends nothing and drops the first partial frame, then each request command
                // for 450 ms, so a complete miss takes about 320 + 4 × 450 = 2120 ms plus polling
                // overhead.
                var atempts = new (string? Comando, bool DescartarPrimera, int TimeoutMs)[]
                {
                    // Flujo continuo: básculas que emiten tramas periódicas sin petición explícita
                    (null, true, 320),
                    ("P\r", false, 450),
                    ("W\r\n", false, 450),
                    ("SI\r\n", false, 450),// Mettler-Toledo SICS
                    ("\x05", false, 450)   // ENQ
                };

                // Keeps the last non-empty raw buffer across attempts so the error message can
                // show what the scale actually sent.
                var ultimoBuffer = string.Empty;
                foreach (var intento in atempts)
                {
                    var respuestaAuto = await EjecutarLecturaUnicaAsync(
                        port,
                        intento.Comando,
                        intento.DescartarPrimera,
                        newLineConfigurado,
                        intento.TimeoutMs,
                        cancellationToken).ConfigureAwait(false);

                    if (respuestaAuto.Success)
                        return (true, respuestaAuto.Peso, string.Empty);

                    if (!string.IsNullOrWhiteSpace(respuestaAuto.Buffer))
                        ultimoBuffer = respuestaAuto.Buffer;
                }

                var errorAuto = string.IsNullOrWhiteSpace(ultimoBuffer)
                    ? "La bascula no respondio en modo Universal (continuo, P, W, SI, ENQ)."
                    : $"Trama incompleta o no valida de la bascula: '{LimpiarTextoLog(ultimoBuffer)}'";
                return (false, 0m, errorAuto);
            }

            // In continuous mode nothing is written and the first frame is dropped because
            // listening starts mid-stream; request modes keep the first frame because the reply
            // follows the command.
            var esContinuo = string.Equals(protocoloNormalizado, "Continuo", StringComparison.Ordinal);
            var comandoPeticion = ObtenerComandoPeticion(protocoloNormalizado);
            var resultado = await EjecutarLecturaUnicaAsync(
                port,
                comandoPeticion,
                esContinuo,
                newLineConfigurado,
                TimeoutLecturaMs,
                cancellationToken).ConfigureAwait(false);

            if (resultado.Success)
                return (true, resultado.Peso, string.Empty);

            // An empty buffer means the scale was silent until the timeout; otherwise the raw
            // text, escaped and cut to 60 characters, is shown.
            var error = string.IsNullOrWhiteSpace(resultado.Buffer)
                ? "La bascula no respondio en el tiempo limite."
                : $"Trama incompleta o no valida de la bascula: '{LimpiarTextoLog(resultado.Buffer)}'";
            return (false, 0m, error);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without closing the port, so the open port stays available
            // for the next read.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException)
        {
            // Cerrar el puerto persistente para forzar reapertura limpia en la próxima lectura
            CerrarPuertoInterno();
            // Expected serial failures are logged as warnings with their message, and other
            // exceptions below are logged as errors; both close the port first.
            PosLogger.Warn("BasculaService.LeerPesoDesdePuertoAsync", $"Puerto {puerto} reiniciado tras fallo serial: {ex.Message}");
            return (false, 0m, $"Error de comunicacion con la bascula ({puerto}): {ex.Message}");
        }
        catch (Exception ex)
        {
            CerrarPuertoInterno();
            PosLogger.Error("BasculaService.LeerPesoDesdePuertoAsync", ex, $"Puerto={puerto}");
            return (false, 0m, ex.Message);
        }
    }

    /// <summary>
    /// Clears both buffers so leftover bytes from an earlier exchange are not taken as the new
    /// reply, writes the request if there is one, then polls ReadExisting every 25 ms until
    /// timeoutMs passes, re-parsing the whole accumulated text after each new chunk.
    /// </summary>
    private static async Task<(bool Success, decimal Peso, string Buffer)> EjecutarLecturaUnicaAsync(
        SerialPort port,
        string? comandoPeticion,
        bool descartarPrimeraTramaIncompleta,
        string newLineConfigurado,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        port.DiscardInBuffer();
        port.DiscardOutBuffer();

        if (!string.IsNullOrEmpty(comandoPeticion))
            port.Write(comandoPeticion);

        var acumulador = new StringBuilder(128);
        var sw = Stopwatch.StartNew();

        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fragmento = port.ReadExisting();
            if (!string.IsNullOrEmpty(fragmento))
            {
                acumulador.Append(fragmento);

                // The whole buffer is parsed each time, so a frame split across two chunks is
                // found once its terminator arrives.
                if (IntentarExtraerUltimaTramaCompletaValida(
                    acumulador.ToString(),
                    descartarPrimeraTramaIncompleta,
                    newLineConfigurado,
                    out var pesoDetectado))
                {
                    // Si quedan bytes pendientes, esperar brevemente y quedarse con la trama más reciente.
                    if (port.BytesToRead > 0)
                    {
                        // Only one extra 20 ms wait and read is made; if the added text holds a
                        // newer valid frame its weight replaces the earlier one, otherwise the
                        // earlier one is kept.
                        await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                        var fragmentoCola = port.ReadExisting();
                        if (!string.IsNullOrEmpty(fragmentoCola))
                        {
                            acumulador.Append(fragmentoCola);

                            if (IntentarExtraerUltimaTramaCompletaValida(
                                acumulador.ToString(),
                                descartarPrimeraTramaIncompleta,
                                newLineConfigurado,
                                out var pesoPorCola))
                            {
                                pesoDetectado = pesoPorCola;
                            }
                        }
                    }

                    return (true, pesoDetectado, acumulador.ToString());
                }
            }

            // The delay observes the token, so cancellation is noticed within one polling
            // interval.
            await Task.Delay(25, cancellationToken).ConfigureAwait(false);
        }

        // Intento final con todo lo acumulado al agotarse el tiempo
        var bufferFinal = acumulador.ToString();
        if (IntentarExtraerUltimaTramaCompletaValida(
            bufferFinal,
            descartarPrimeraTramaIncompleta,
            newLineConfigurado,
            out var pesoFinal))
        {
            return (true, pesoFinal, bufferFinal);
        }

        // On failure the raw buffer is returned so the caller can tell silence (empty) from
        // unreadable frames.
        return (false, 0m, bufferFinal);
    }

    /// <summary>
    /// Toma la última trama candidata que esté completa (cerrada por newLine). Descarta la parcial al inicio
    /// (trama vieja cortada) y cualquier candidato posterior que no sea un peso valido.
    /// </summary>
    public static bool IntentarExtraerUltimaTramaCompletaValida(
        string bufferCrudo,
        bool descartarPrimeraTramaIncompleta,
        string? terminadorConfigurado,
        out decimal peso)
    {
        // The output is 0 on every false return.
        peso = 0m;
        if (string.IsNullOrEmpty(bufferCrudo))
            return false;

        // Normalizar el terminador configurado a \n antes del split (por defecto \r\n).
        var normalizado = bufferCrudo;
        // A custom terminator such as "#" is first turned into \n; the three standard ones are
        // skipped here because the next line converts all of them.
        if (!string.IsNullOrEmpty(terminadorConfigurado) &&
            terminadorConfigurado != "\r\n" && terminadorConfigurado != "\r" && terminadorConfigurado != "\n")
        {
            normalizado = normalizado.Replace(terminadorConfigurado, "\n", StringComparison.Ordinal);
        }
        // After this line every CR, CRLF and LF is a single \n; for example
        // "ST,+1.250kg\r\nST,+1.3" becomes "ST,+1.250kg\nST,+1.3".
        normalizado = normalizado.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

        // With no terminator there is no complete frame, so nothing is parsed.
        var ultimoLF = normalizado.LastIndexOf('\n');
        if (ultimoLF < 0)
            return false;

        // Sólo tramas cerradas por newLine. La última (abierta) queda fuera.
        var cerradas = normalizado.Substring(0, ultimoLF).Split('\n');
        // When discarding, index 0 is skipped because it may be the tail of a frame cut when
        // reading began; for example one closed frame with discard on gives Length 1 ≤ 1 and
        // returns false.
        int inicio = descartarPrimeraTramaIncompleta ? 1 : 0;
        if (cerradas.Length <= inicio)
            return false;

        // Recorre de la última hacia atrás y se queda con la trama más reciente válida.
        for (int i = cerradas.Length - 1; i >= inicio; i--)
        {
            // Blank frames and frames without a parsable non-negative number are skipped, so an
            // empty line between frames does not end the search.
            var trama = cerradas[i].Trim();
            if (!string.IsNullOrWhiteSpace(trama) && TryParsePeso(trama, out var pesoTrama))
            {
                peso = pesoTrama;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Extrae un peso decimal de una respuesta serial cruda (ej: "+12.500kg").
    /// Soporta decimales con punto o coma y convierte gramos y libras a kilogramos.
    /// </summary>
    public static bool TryParsePeso(string? respuesta, out decimal peso)
    {
        peso = 0m;
        if (string.IsNullOrWhiteSpace(respuesta))
            return false;

        // Allows an optional sign, which may follow a comma, and at most three decimals, and the
        // number may not touch other digits, dots or commas. So "1.2345" and "1,250.5" give no match at all instead of a
        // partial number.
        var matches = Regex.Matches(
            respuesta,
            @"((?:(?<![\d.])[+-]\s*|(?<![\d.,+-]))\d+(?:[.,]\d{1,3})?)(?![\d.,])",
            RegexOptions.CultureInvariant);

        if (matches.Count == 0)
            return false;

        // Matches are tried from last to first, so the rightmost number wins; for example "01
        // +0.850kg" matches "01" and "+0.850" and yields 0.850.
        for (int i = matches.Count - 1; i >= 0; i--)
        {
            var match = matches[i];
            // Whitespace between the sign and the digits is removed and a decimal comma becomes a
            // dot, so "- 1,5" becomes "-1.5".
            var normalizado = Regex.Replace(match.Value, @"\s+", string.Empty);
            normalizado = normalizado.Replace(',', '.');

            if (!decimal.TryParse(
                normalizado,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var pesoCandidato))
            {
                continue;
            }

            // A negative reading is skipped and an earlier match is tried, so "-0.200kg" alone
            // yields false.
            if (pesoCandidato < 0)
                continue;

            // Conversión automática gr/lbs para normalizar a kilogramos
            if (Regex.IsMatch(respuesta, @"(?<![a-zA-Z])(?:gr?s?|gramos?)(?![a-zA-Z])", RegexOptions.IgnoreCase) &&
                !Regex.IsMatch(respuesta, @"(?<![a-zA-Z])lbs?(?![a-zA-Z])", RegexOptions.IgnoreCase) &&
                !Regex.IsMatch(respuesta, @"(?<![a-zA-Z])kgs?(?![a-zA-Z])", RegexOptions.IgnoreCase))
            {
                // The unit tests look at the whole text, not at the match. Grams convert only when
                // no lb or kg token appears, so "1250 g" gives 1.250; pounds multiply by
                // 0.45359237 and round to three places, so "2 lb" gives 0.907.
                pesoCandidato = Math.Round(pesoCandidato / 1000m, 3, MidpointRounding.AwayFromZero);
            }
            else if (Regex.IsMatch(respuesta, @"(?<![a-zA-Z])lbs?(?![a-zA-Z])", RegexOptions.IgnoreCase))
            {
                pesoCandidato = Math.Round(pesoCandidato * 0.45359237m, 3, MidpointRounding.AwayFromZero);
            }

            // A number with no recognized unit is returned unchanged.
            peso = pesoCandidato;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts English or Spanish names and single letters, ignoring case and surrounding spaces;
    /// anything unrecognized, for example "none" or "x", becomes None.
    /// </summary>
    private static Parity ResolverParity(string? parityConfig)
    {
        if (string.IsNullOrWhiteSpace(parityConfig))
            return Parity.None;

        return parityConfig.Trim().ToLowerInvariant() switch
        {
            "even" or "par" or "e" => Parity.Even,
            "odd" or "impar" or "o" => Parity.Odd,
            "mark" or "m" => Parity.Mark,
            "space" or "s" => Parity.Space,
            _ => Parity.None
        };
    }

    /// <summary>
    /// Only "2"/"two" and "1.5"/"onepointfive" change the value; everything else, including "1" and
    /// unknown text, gives One.
    /// </summary>
    private static StopBits ResolverStopBits(string? stopBitsConfig)
    {
        if (string.IsNullOrWhiteSpace(stopBitsConfig))
            return StopBits.One;

        return stopBitsConfig.Trim().ToLowerInvariant() switch
        {
            "2" or "two" => StopBits.Two,
            "1.5" or "onepointfive" => StopBits.OnePointFive,
            _ => StopBits.One
        };
    }

    /// <summary>
    /// Interpreta secuencias escape (\r\n, \r, \n) y asi resuelve un delimitador
    /// estricto para el buffer serial.
    /// </summary>
    private static string NormalizarNewLine(string? newLineConfig)
    {
        // Null or empty means CRLF; otherwise the typed escape text, such as the literal
        // characters \r\n from a settings field, becomes real CR and LF characters.
        if (string.IsNullOrEmpty(newLineConfig))
            return "\r\n";

        var normalizado = newLineConfig
            .Replace("\\r\\n", "\r\n", StringComparison.Ordinal)
            .Replace("\\r", "\r", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal);

        // Other text, for example "|", passes through unchanged and is used as the terminator.
        return string.IsNullOrEmpty(normalizado) ? "\r\n" : normalizado;
    }

    /// <summary>
    /// Shows CR and LF as visible \r and \n and caps the text at 60 characters plus "..." so error
    /// messages stay short and on one line.
    /// </summary>
    private static string LimpiarTextoLog(string texto)
    {
        if (string.IsNullOrEmpty(texto))
            return string.Empty;

        var sanitizado = texto.Replace("\r", @"\r").Replace("\n", @"\n");
        return sanitizado.Length <= 60 ? sanitizado : sanitizado[..60] + "...";
    }
}
