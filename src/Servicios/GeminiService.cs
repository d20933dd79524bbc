/*
 * Sends requests to the Gemini generateContent REST API and keeps a per-day usage record on disk.
 * The public methods each build an anonymous-object payload: plain JSON generation, JSON
 * deserialized to a type, a web-search request with a no-tool retry, and a multi-step tool-calling
 * chat loop. Every request goes through EnviarPeticionAsync, which checks the premium license and
 * configuration, chooses the proxy or the direct URL, applies a per-call timeout, turns HTTP
 * failures into InvalidOperationException and records usage. Usage lives in one JSON file that is
 * read and rewritten under a shared lock, and the counts reset when the stored date is not today.
 * ObtenerEstadoCuota reads that record to report remaining requests against a per-model estimated
 * daily limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Punto_de_Venta.Servicios
{
    /// <summary>
    /// Cliente de Gemini API con soporte de Function Calling (Tool Use).
    /// Desbloquea el acceso a herramientas nativas de Google (Google Search Grounding).
    /// </summary>
    public static class GeminiService
    {
        // Objeto para sincronizar el registro de uso de forma segura entre hilos
        private static readonly object UsoLock = new object();
        /// <summary>
        /// Holds only the current day's counts, because loading discards any record whose date
        /// differs from today.
        /// </summary>
        private static readonly string UsoPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "POS_DataStorage",
            "gemini_uso.json");

        /// <summary>
        /// The shared client never times out by itself, so the limit that applies is the per-call
        /// one set through a linked CancellationTokenSource in EnviarPeticionAsync (25, 30, 35 or
        /// 60 seconds depending on the caller).
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Case-insensitive matching lets JSON keys produced by the model bind to the target type's
        /// properties in GenerarJsonAsync regardless of their casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Uses the same condition EnviarPeticionAsync enforces before sending: an API key or a
        /// proxy URL. It does not check the premium license, so a true result does not guarantee
        /// that a request will be allowed.
        /// </summary>
        public static bool EstaConfigurada()
        {
            var cfg = AppConfig.Load(false);
            return !string.IsNullOrWhiteSpace(cfg.ObtenerGeminiApiKey()) || !string.IsNullOrWhiteSpace(cfg.GeminiProxyUrl);
        }

        /// <summary>
        /// Example: a flash model has a limit of 1000; with 250 requests recorded, restantes is 750
        /// and porcentaje is 75.0. A recorded 429 forces restantes to 0 whatever the count is. Only
        /// the file read runs under the lock, while configuration is loaded before it.
        /// </summary>
        public static EstadoCuotaGemini ObtenerEstadoCuota()
        {
            var cfg = AppConfig.Load(false);
            string modelo = ResolverModeloActivo(cfg);
            int limiteDiarioEstimado = ObtenerLimiteDiarioEstimado(modelo);

            lock (UsoLock)
            {
                var uso = CargarUsoDiarioSinLock();
                // Math.Max keeps the remaining count at zero when the recorded requests exceed the
                // estimate, for example 1200 requests against 1000.
                int restantes = uso.LimiteAgotado ? 0 : Math.Max(0, limiteDiarioEstimado - uso.Peticiones);
                double porcentaje = limiteDiarioEstimado > 0 ? Math.Round((restantes * 100.0) / limiteDiarioEstimado, 1) : 0;

                return new EstadoCuotaGemini
                {
                    Modelo = modelo,
                    PeticionesHoy = uso.Peticiones,
                    LimiteDiarioEstimado = limiteDiarioEstimado,
                    RestantesEstimados = restantes,
                    PorcentajeRestante = Math.Clamp(porcentaje, 0, 100),
                    TokensHoy = uso.Tokens,
                    LimiteAgotado = uso.LimiteAgotado
                };
            }
        }

        /// <summary>
        /// Resolves the model name the same way EnviarPeticionAsync does, so the reported model
        /// matches the one actually called: a blank name becomes the default, other names are
        /// trimmed, and names starting with "gemini-2.5" are replaced by the default.
        /// </summary>
        private static string ResolverModeloActivo(AppConfig cfg)
        {
            string modelo = string.IsNullOrWhiteSpace(cfg.GeminiModelo) ? "gemini-3.5-flash-lite" : cfg.GeminiModelo.Trim();
            // Forzar sustitución silenciosa de modelos deprecados
            if (modelo.StartsWith("gemini-2.5", StringComparison.OrdinalIgnoreCase))
            {
                modelo = "gemini-3.5-flash-lite";
            }
            return modelo;
        }

        /// <summary>
        /// The order of the checks matters. "pro" is tested first, and "flash-lite" is tested
        /// before "flash" because a flash-lite name also contains "flash". For example,
        /// "gemini-3.5-flash-lite" gives 1500 and a plain flash name gives 1000.
        /// </summary>
        private static int ObtenerLimiteDiarioEstimado(string modelo)
        {
            if (modelo.Contains("pro", StringComparison.OrdinalIgnoreCase))
            {
                return 250;
            }

            if (modelo.Contains("flash-lite", StringComparison.OrdinalIgnoreCase))
            {
                return 1500;
            }

            if (modelo.Contains("flash", StringComparison.OrdinalIgnoreCase))
            {
                return 1000;
            }

            // Límite por defecto para modelos desconocidos o de reciente lanzamiento
            return 1500;
        }

        /// <summary>
        /// The caller must hold UsoLock. The stored record is returned only when its Fecha equals
        /// today's yyyy-MM-dd. A missing, unreadable or malformed file, or an older date, yields a
        /// fresh zeroed record for today, and this is how the daily counts reset.
        /// </summary>
        private static RegistroUsoDiario CargarUsoDiarioSinLock()
        {
            string hoy = DateTime.Today.ToString("yyyy-MM-dd");
            try
            {
                if (File.Exists(UsoPath))
                {
                    string raw = File.ReadAllText(UsoPath);
                    var registro = JsonSerializer.Deserialize<RegistroUsoDiario>(raw);
                    if (registro != null && string.Equals(registro.Fecha, hoy, StringComparison.Ordinal))
                    {
                        return registro;
                    }
                }
            }
            catch
            {
            }

            return new RegistroUsoDiario { Fecha = hoy };
        }

        /// <summary>
        /// The caller must hold UsoLock. The folder is created if needed and the file is
        /// overwritten whole. Any failure is swallowed, so usage tracking can never make an API
        /// call fail.
        /// </summary>
        private static void GuardarUsoDiarioSinLock(RegistroUsoDiario uso)
        {
            try
            {
                string? dir = Path.GetDirectoryName(UsoPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string raw = JsonSerializer.Serialize(uso);
                File.WriteAllText(UsoPath, raw);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loading, incrementing and saving all happen under one lock so that concurrent calls in
        /// this process do not lose increments. A success clears LimiteAgotado, so one successful
        /// call after a 429 makes the remaining-count estimate apply again.
        /// </summary>
        private static void RegistrarPeticionExitosa(int tokens)
        {
            lock (UsoLock)
            {
                var uso = CargarUsoDiarioSinLock();
                uso.Peticiones += 1;
                // Zero, which is what EnviarPeticionAsync passes when the response has no
                // usageMetadata, leaves the token total unchanged.
                if (tokens > 0)
                {
                    uso.Tokens += tokens;
                }
                uso.LimiteAgotado = false;
                GuardarUsoDiarioSinLock(uso);
            }
        }

        /// <summary>
        /// Called on HTTP 429. It marks the day as exhausted without adding to the request count.
        /// </summary>
        private static void RegistrarLimiteAlcanzado()
        {
            lock (UsoLock)
            {
                var uso = CargarUsoDiarioSinLock();
                uso.LimiteAgotado = true;
                GuardarUsoDiarioSinLock(uso);
            }
        }

        /// <summary>
        /// Shape of the usage file. Fecha is the yyyy-MM-dd day that the counts belong to.
        /// </summary>
        private sealed class RegistroUsoDiario
        {
            public string Fecha { get; set; } = string.Empty;
            public int Peticiones { get; set; }
            public int Tokens { get; set; }
            public bool LimiteAgotado { get; set; }
        }

        /// <summary>Genera un texto JSON a partir de instrucciones y prompt.</summary>
        public static async Task<string> GenerarJsonTextoAsync(
            string instruccionSistema,
            string promptUsuario,
            CancellationToken ct = default)
        {
            // responseMimeType asks the API for JSON output, and the low temperature keeps that
            // output stable between calls.
            var payload = new
            {
                system_instruction = new
                {
                    parts = new[] { new { text = instruccionSistema } }
                },
                contents = new[]
                {
                    new { role = "user", parts = new[] { new { text = promptUsuario } } }
                },
                generationConfig = new
                {
                    temperature = 0.1,
                    responseMimeType = "application/json"
                }
            };

            // Uses a 60-second limit instead of the default 25 seconds.
            using var doc = await EnviarPeticionAsync(payload, ct, 60).ConfigureAwait(false);
            string texto = ExtraerTextoRespuesta(doc);
            if (string.IsNullOrWhiteSpace(texto))
            {
                // Missing text and whitespace-only text both end up here, because
                // ExtraerTextoRespuesta trims its result.
                throw new InvalidOperationException("Gemini devolvio una respuesta vacia.");
            }
            // Strips any markdown code fence that wraps the JSON before the text is returned or
            // deserialized.
            return LimpiarBloqueJson(texto);
        }

        /// <summary>Genera JSON y lo deserializa al tipo indicado.</summary>
        public static async Task<T> GenerarJsonAsync<T>(
            string instruccionSistema,
            string promptUsuario,
            CancellationToken ct = default)
        {
            // A response that is not valid JSON makes Deserialize throw JsonException. A literal
            // null deserializes to null and is reported below as an InvalidOperationException.
            string json = await GenerarJsonTextoAsync(instruccionSistema, promptUsuario, ct).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<T>(json, JsonOpts);
            if (result == null)
            {
                throw new InvalidOperationException("No se pudo interpretar el JSON devuelto por Gemini.");
            }
            return result;
        }

        /// <summary>
        /// Búsqueda en internet real usando la herramienta nativa googleSearch de Gemini.
        /// </summary>
        public static async Task<string> BuscarInformacionInternetAsync(
            string consulta,
            CancellationToken ct = default)
        {
            // The same prompt is used for the grounded attempt and for the fallback. The 70-75%
            // cost rule is an instruction to the model and is not computed here.
            string prompt =
                "Busca en internet informacion comercial actualizada en Mexico (pesos mexicanos MXN) sobre:\n"
                + consulta
                + "\n\nDevuelve una lista clara y estructurada con: nombre comercial completo "
                + "(incluyendo marca y presentacion/gramaje), categoria sugerida de tienda/abarrotes, "
                + "precio de venta al publico sugerido en MXN, costo estimado de compra "
                + "(aprox. 70-75% del precio si no hay dato exacto) y codigo de barras EAN/UPC "
                + "solo si es verificado.";

            // The first attempt enables the googleSearch tool, with a 35-second limit.
            var payload = new
            {
                system_instruction = new
                {
                    parts = new[]
                    {
                        new
                        {
                            text =
                                "Eres un investigador de catalogo comercial para tiendas de abarrotes y miscelaneas en Mexico. "
                                + "Usa busqueda web para obtener productos reales, marcas y precios vigentes en MXN."
                        }
                    }
                },
                contents = new[]
                {
                    new { role = "user", parts = new[] { new { text = prompt } } }
                },
                tools = new[] { new { googleSearch = new { } } },
                generationConfig = new { temperature = 0.2 }
            };

            // Only errors whose message starts with "Error de Gemini (400)", the generic
            // non-success message built in EnviarPeticionAsync, fall through to the fallback.
            // Timeouts, 401/403, 429 and other statuses propagate. A successful but empty answer
            // also falls through.
            try
            {
                using var doc = await EnviarPeticionAsync(payload, ct, 35).ConfigureAwait(false);
                string texto = ExtraerTextoRespuesta(doc);
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    return texto;
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("Error de Gemini (400)", StringComparison.OrdinalIgnoreCase))
            {
            }

            // The fallback sends the same prompt without tools, so the model answers from its own
            // knowledge, with a 30-second limit.
            var fallbackPayload = new
            {
                system_instruction = new
                {
                    parts = new[]
                    {
                        new
                        {
                            text =
                                "Eres un especialista en catalogo comercial de tiendas de abarrotes en Mexico. "
                                + "Proporciona productos reales, marcas y precios sugeridos realistas en MXN."
                        }
                    }
                },
                contents = new[]
                {
                    new { role = "user", parts = new[] { new { text = prompt } } }
                },
                generationConfig = new { temperature = 0.2 }
            };

            using var fallbackDoc = await EnviarPeticionAsync(fallbackPayload, ct, 30).ConfigureAwait(false);
            string fallbackTexto = ExtraerTextoRespuesta(fallbackDoc);
            // The caller always gets text: a fixed message replaces an empty fallback answer.
            return string.IsNullOrWhiteSpace(fallbackTexto)
                ? "No se encontraron resultados en internet para esa consulta."
                : fallbackTexto;
        }

        /// <summary>
        /// Gemini Function Calling: envía el historial de chat + la definición de herramientas disponibles.
        /// Gemini devuelve texto o un functionCall, el cliente ejecuta la herramienta y pasa el resultado
        /// de vuelta automáticamente hasta obtener una respuesta final con lenguaje natural.
        /// </summary>
        public static async Task<string> EjecutarChatConHerramientasAsync(
            string instruccionSistema,
            List<object> historialContents,
            List<object> declaracionesHerramientas,
            Func<string, JsonElement, Task<object>> ejecutorHerramienta,
            int maxPasos = 6,
            CancellationToken ct = default)
        {
            // The history is copied into a new list so that appending turns does not change the
            // caller's list. The items themselves are the same objects.
            var contents = new List<object>(historialContents);

            // Each iteration sends the whole conversation once. With maxPasos at zero or below,
            // nothing is sent and the step-limit message is returned.
            for (int paso = 0; paso < maxPasos; paso++)
            {
                // Si no hay herramientas, omitimos el campo tools.
                object payload;
                if (declaracionesHerramientas.Count > 0)
                {
                    payload = new
                    {
                        system_instruction = new { parts = new[] { new { text = instruccionSistema } } },
                        contents,
                        tools = new[] { new { functionDeclarations = declaracionesHerramientas } },
                        generationConfig = new { temperature = 0.3 }
                    };
                }
                else
                {
                    payload = new
                    {
                        system_instruction = new { parts = new[] { new { text = instruccionSistema } } },
                        contents,
                        generationConfig = new { temperature = 0.3 }
                    };
                }

                // Uses the default 25-second limit. doc is disposed at the end of each iteration,
                // so anything kept across iterations must be detached from it.
                using var doc = await EnviarPeticionAsync(payload, ct).ConfigureAwait(false);
                var root = doc.RootElement;

                // An empty or missing candidates array ends the loop with a fixed message instead
                // of throwing.
                if (!root.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0)
                {
                    return "No obtuve respuesta del modelo.";
                }

                var candidate = candidates[0];
                if (!candidate.TryGetProperty("content", out var content) ||
                    !content.TryGetProperty("parts", out var parts))
                {
                    // When content or parts are missing, the candidate's finishReason, if present,
                    // is put into the message returned to the caller.
                    string razon = candidate.TryGetProperty("finishReason", out var fr) ? fr.GetString() ?? "desconocido" : "sin contenido";
                    return $"Gemini no pudo completar la respuesta (motivo: {razon}).";
                }

                // Recopilar todas las llamadas a herramientas y el texto de la misma respuesta
                var llamadasHerramienta = new List<(string Nombre, JsonElement Argumentos)>();
                var sbText = new StringBuilder();

                foreach (var part in parts.EnumerateArray())
                {
                    // functionCall is tested before text, so a part that has both counts only as a
                    // call. A call with an empty or blank name is ignored.
                    if (part.TryGetProperty("functionCall", out var fc) && fc.TryGetProperty("name", out var n))
                    {
                        string nombre = n.GetString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(nombre))
                        {
                            // Clone gives an element that does not depend on doc. When args is
                            // missing, the executor receives a default JsonElement whose ValueKind
                            // is Undefined.
                            JsonElement args = fc.TryGetProperty("args", out var a) ? a.Clone() : default;
                            llamadasHerramienta.Add((nombre, args));
                        }
                    }
                    else if (part.TryGetProperty("text", out var txt))
                    {
                        sbText.Append(txt.GetString());
                    }
                }

                if (llamadasHerramienta.Count == 0)
                {
                    // A turn with no tool calls is the final answer. "Listo." is returned when the
                    // model also produced no text.
                    return sbText.Length > 0 ? sbText.ToString().Trim() : "Listo.";
                }

                // A la API de Gemini se le deben regresar SIEMPRE todos los functionResponse
                // de las herramientas llamadas en el mismo turno dentro de un solo mensaje.
                contents.Add(JsonSerializer.Deserialize<JsonElement>(content.GetRawText()));

                // The model's call turn has just been re-parsed from its raw text, so it survives
                // the disposal of doc and precedes the responses in contents. The responses are
                // built in the same order as the calls.
                var responseParts = new List<object>();
                foreach (var (nombre, argumentos) in llamadasHerramienta)
                {
                    object resultado;
                    try
                    {
                        // An exception from the executor is turned into an error object, so the
                        // model sees the failure and the loop continues instead of aborting.
                        resultado = await ejecutorHerramienta(nombre, argumentos).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        resultado = new { error = ex.Message };
                    }

                    responseParts.Add(new
                    {
                        functionResponse = new
                        {
                            name = nombre,
                            response = new { content = resultado }
                        }
                    });
                }

                // All responses of this turn go in one user message. The next iteration resends
                // the full contents, including this message.
                contents.Add(new { role = "user", parts = responseParts });
            }

            // Reached only when every one of the maxPasos turns ended in at least one tool call.
            return "Se alcanzo el limite de pasos para completar la tarea.";
        }

        /// <summary>Lógica central para enviar la petición REST HTTP POST a Gemini.</summary>
        private static async Task<JsonDocument> EnviarPeticionAsync(object payload, CancellationToken ct, int timeoutSegundos = 25)
        {
            // The license is checked before configuration is read or anything is sent, so
            // non-premium callers fail here even with a valid key.
            if (!LicenciaService.EsPremium())
            {
                throw new InvalidOperationException("Las funciones de IA (Gemini) son exclusivas de la version Premium.");
            }

            var cfg = AppConfig.Load(false);
            string? apiKey = cfg.ObtenerGeminiApiKey();
            string proxyUrl = cfg.GeminiProxyUrl?.Trim() ?? string.Empty;
            // Same resolution as ResolverModeloActivo. It only affects the direct URL, because a
            // proxy URL is used exactly as configured.
            string modelo = string.IsNullOrWhiteSpace(cfg.GeminiModelo) ? "gemini-3.5-flash-lite" : cfg.GeminiModelo.Trim();

            // Rescate de seguridad en tiempo de ejecución contra nombres de modelos discontinuados
            if (modelo.StartsWith("gemini-2.5", StringComparison.OrdinalIgnoreCase))
            {
                modelo = "gemini-3.5-flash-lite";
            }

            if (string.IsNullOrWhiteSpace(apiKey) && string.IsNullOrWhiteSpace(proxyUrl))
            {
                throw new InvalidOperationException("Configura tu API Key de Gemini en Configuracion antes de usar la IA.");
            }

            // The proxy takes precedence when both are set. The key header is still added whenever
            // a key exists, including requests to the proxy.
            string url = !string.IsNullOrWhiteSpace(proxyUrl)
                ? proxyUrl
                : $"https://generativelanguage.googleapis.com/v1beta/models/{Uri.EscapeDataString(modelo)}:generateContent";

            string json = JsonSerializer.Serialize(payload);
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                req.Headers.Add("x-goog-api-key", apiKey);
            }

            // The linked source cancels either when the caller's token fires or when the timeout
            // elapses. The exception filters below use ct to tell the two cases apart.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSegundos));

            HttpResponseMessage resp;
            try
            {
                resp = await Http.SendAsync(req, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancellation by the caller is rethrown unchanged. Any other cancellation can
                // only be the timeout, and it is reported as an InvalidOperationException.
                throw;
            }
            catch (OperationCanceledException)
            {
                throw new InvalidOperationException(
                    $"Gemini tardo demasiado en responder ({timeoutSegundos}s). " +
                    "Prueba con el modelo gemini-3.5-flash-lite o verifica tu conexion.");
            }

            using (resp)
            {
                string body;
                try
                {
                    // Reading the body uses the same deadline as sending, so the limit covers the
                    // whole exchange.
                    body = await resp.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new InvalidOperationException(
                        $"Gemini tardo demasiado en responder ({timeoutSegundos}s). " +
                        "Prueba con el modelo gemini-3.5-flash-lite o verifica tu conexion.");
                }

                // 401 and 403 give a key error. 429 records the exhausted state before throwing.
                // Other statuses give the generic "Error de Gemini (code)" message, whose prefix
                // BuscarInformacionInternetAsync matches.
                if (!resp.IsSuccessStatusCode)
                {
                    if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new InvalidOperationException("API Key de Gemini invalida o sin permisos.");
                    }

                    if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        RegistrarLimiteAlcanzado();
                        throw new InvalidOperationException("Limite de peticiones de Gemini alcanzado. Intenta de nuevo en unos segundos.");
                    }

                    string detalleError = ExtraerErrorApi(body);
                    throw new InvalidOperationException(
                        $"Error de Gemini ({(int)resp.StatusCode}): {detalleError}");
                }

                // A success body that is not JSON makes Parse throw, and in that case no usage is
                // recorded. The caller owns the returned document and disposes it.
                var doc = JsonDocument.Parse(body);
                int tokensUsados = 0;
                if (doc.RootElement.TryGetProperty("usageMetadata", out var usage) &&
                    usage.TryGetProperty("totalTokenCount", out var totalTokens) &&
                    totalTokens.TryGetInt32(out int tokensEncontrados))
                {
                    tokensUsados = tokensEncontrados;
                }

                // Only responses that parsed successfully are counted, together with their
                // totalTokenCount when present.
                RegistrarPeticionExitosa(tokensUsados);
                return doc;
            }
        }

        /// <summary>
        /// Reads only the first candidate and joins the text of its parts, skipping others such as
        /// functionCall parts. It returns an empty string when there are no candidates or no parts.
        /// </summary>
        private static string ExtraerTextoRespuesta(JsonDocument doc)
        {
            var root = doc.RootElement;
            if (!root.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0)
            {
                return string.Empty;
            }

            var candidate = candidates[0];
            if (!candidate.TryGetProperty("content", out var content) ||
                !content.TryGetProperty("parts", out var parts))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var part in parts.EnumerateArray())
            {
                if (part.TryGetProperty("text", out var txt))
                {
                    sb.Append(txt.GetString());
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Example: "```json\n{\"a\":1}\n```" loses its first 7 characters, then its trailing 3,
        /// and is trimmed to {"a":1}. Only fences at the very start and end are removed.
        /// </summary>
        private static string LimpiarBloqueJson(string texto)
        {
            string limpio = texto.Trim();
            if (limpio.StartsWith("```json", StringComparison.OrdinalIgnoreCase))
            {
                limpio = limpio[7..];
            }
            else if (limpio.StartsWith("```", StringComparison.OrdinalIgnoreCase))
            {
                limpio = limpio[3..];
            }
            if (limpio.EndsWith("```", StringComparison.OrdinalIgnoreCase))
            {
                limpio = limpio[..^3];
            }
            return limpio.Trim();
        }

        /// <summary>
        /// Prefers error.message from a JSON error body. A whitespace-only body gives a fixed text.
        /// </summary>
        private static string ExtraerErrorApi(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return "Sin detalle de error.";
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var error) &&
                    error.TryGetProperty("message", out var msg))
                {
                    return msg.GetString() ?? body;
                }
            }
            catch (JsonException)
            {
            }

            // Used for bodies that are not JSON and for JSON without error.message. The text is
            // cut to 200 characters so that long pages do not flood the exception message.
            return body.Length > 200 ? body[..200] : body;
        }
    }
}
