/*
 * Turns a messy spreadsheet into product rows by sending its raw rows to Gemini in batches of
 * fifty, then checking what comes back. NormalizarArchivoAsync reads the rows, drops blank rows
 * and a header-looking first row, and builds one system prompt that lists the existing categories.
 * For each batch, InvocarLoteConBackoffAsync retries transient failures and parses the reply
 * through DeserializarListaFlexible. Rows the model leaves out are reported as unprocessed, and
 * the rows it returns are rounded, clamped and defaulted before
 * ImportarExportarService.EvaluarProductosParaPreview builds the final preview. Cancellation is
 * checked before every batch and every attempt.
 */
using System.Text.Json;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Servicios;

/// <summary>
/// Normaliza filas crudas (importacion desordenada tipo Excel mal estructurado) con Gemini antes del Preview.
/// La IA convierte datos sucios (simbolos $/MXN, nombres en mayusculas, columnas desordenadas) a
/// filas limpias y compatibles con el esquema de productos. Reutilizamos EvaluarProductosParaPreview.
/// </summary>
public static class NormalizadorImportacionIA
{
    /// <summary>
    /// Rows per request. For example, 120 data rows give Ceiling(120/50) = 3 batches of 50, 50 and
    /// 20.
    /// </summary>
    private const int TamanoLote = 50;
    /// <summary>
    /// Counts retries after the first call, so a batch gets at most 4 calls (intento 0 to 3).
    /// </summary>
    private const int MaxReintentosPorLote = 3;

    /// <summary>
    /// Lee el archivo crudo y lo envia por bloques ("batches") a Gemini. La IA deduce nombre, codigo, precio y descarta
    /// columnas-basura. Reintenta cada lote con backoff exponencial ante fallos transitorios (429/5xx/red).
    /// Luego transforma JSON -> filas normalizadas y las evalua con EvaluarProductosParaPreview.
    /// </summary>
    public static async Task<(ResultadoPreviewImportacion Resultado, List<(int NumeroFila, Producto Producto, string? Observacion)> Aceptados)> NormalizarArchivoAsync(
        string filePath,
        bool esPremium,
        ModoImportacion modo,
        IProgress<string>? progreso = null,
        CancellationToken ct = default)
    {
        var filasCrudas = ImportarExportarService.LeerFilasCrudas(filePath);
        if (filasCrudas.Count == 0)
        {
            return (new ResultadoPreviewImportacion { Errores = { "El archivo no contiene filas validas para normalizar." } }, new List<(int, Producto, string?)>());
        }

        // Categorias existentes: el prompt se invoca por lote, reutilizamos la misma instruccion de sistema.
        var categoriasExistentes = ProductoDB.Load()
            .Select(p => p.Categoria?.Trim())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList()!;

        // The first raw row is sent with every batch as column context, even when it was not
        // recognised as a header.
        var encabezado = filasCrudas[0];
        var filasConIndice = new List<(int Numero, List<string> Celdas)>();
        for (var i = 0; i < filasCrudas.Count; i++)
        {
            var fila = filasCrudas[i];
            if (fila.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }
            // Only the first row is tested, so a header on any later row is sent to the model as a
            // product row.
            if (i == 0 && PareceEncabezado(fila))
            {
                continue;
            }
            // Stores the 1-based file position. Skipped blank rows still use up numbers, so the
            // numbers match what the user sees (i = 3 gives row 4).
            filasConIndice.Add((i + 1, fila));
        }

        if (filasConIndice.Count == 0)
        {
            return (new ResultadoPreviewImportacion { Errores = { "No se encontraron filas de productos para normalizar." } }, new List<(int, Producto, string?)>());
        }

        var instruccionSistema = ConstruirPromptSistema(categoriasExistentes);
        var normalizadosTotales = new List<ProductoNormalizadoIA>();
        var filasOmitidasPorIA = new List<(int Numero, List<string> Celdas)>();
        var totalLotes = (int)Math.Ceiling(filasConIndice.Count / (double)TamanoLote);

        for (var loteIdx = 0; loteIdx < totalLotes; loteIdx++)
        {
            ct.ThrowIfCancellationRequested();
            progreso?.Report($"Normalizando lote {loteIdx + 1} de {totalLotes} con Gemini...");

            // Takes a consecutive slice. Batch 2 of the example covers rows 51 to 100 of the
            // filtered list.
            var lote = filasConIndice.Skip(loteIdx * TamanoLote).Take(TamanoLote).ToList();
            var promptLote = ConstruirPromptLote(encabezado, lote);
            var productosLote = await InvocarLoteConBackoffAsync(instruccionSistema, promptLote, loteIdx + 1, totalLotes, progreso, ct).ConfigureAwait(false);

            // Fallback por posicion: solo si la respuesta trae la misma cantidad de filas que el lote
            // se completa el numeroFila faltante con el de la fila en la misma posicion.
            if (productosLote.Count == lote.Count)
            {
                for (var i = 0; i < productosLote.Count; i++)
                {
                    // Assumes the reply keeps input order. A missing or zero numeroFila takes the
                    // number of the source row at the same index.
                    if (productosLote[i].NumeroFila <= 0)
                    {
                        productosLote[i].NumeroFila = lote[i].Numero;
                    }
                }
            }

            // Detectamos filas que Gemini omitio en su respuesta para reportarlas al usuario
            // en el preview (igual que los rechazos de validacion).
            var filasRespondidas = new HashSet<int>();
            foreach (var item in productosLote)
            {
                // The first item for a given row number wins. Later duplicates and items without a
                // positive number are dropped, but any positive number is accepted, even one that
                // does not belong to this batch.
                if (item.NumeroFila > 0 && filasRespondidas.Add(item.NumeroFila))
                {
                    normalizadosTotales.Add(item);
                }
            }

            foreach (var fuente in lote)
            {
                // Any source row whose number never came back is queued to be reported as left out
                // by the model.
                if (!filasRespondidas.Contains(fuente.Numero))
                {
                    filasOmitidasPorIA.Add(fuente);
                }
            }
        }

        // Reporte de rechazos por omision de la IA: se agregan como filas "No procesado (IA)" al resultado del preview.
        var resultado = new ResultadoPreviewImportacion();
        var aceptados = new List<(int NumeroFila, Producto Producto, string? Observacion)>();

        foreach (var (numeroFila, celdasBrutas) in filasOmitidasPorIA)
        {
            // Shows up to the first four non-blank cells. Anything longer than 70 characters is
            // cut to 67 characters plus "..." so the total stays at 70.
            var descripcionCruda = string.Join(" | ", celdasBrutas.Where(c => !string.IsNullOrWhiteSpace(c)).Take(4));
            if (descripcionCruda.Length > 70) descripcionCruda = descripcionCruda[..67] + "...";
            var mensajeOmision = $"Fila {numeroFila}: omitida por la IA en la respuesta JSON (datos: '{descripcionCruda}').";
            
            // Left-out rows count as rejected and go into the preview before any normalized row.
            resultado.Rechazados++;
            resultado.Errores.Add(mensajeOmision);
            resultado.Filas.Add(new FilaImportacionPreview
            {
                NumeroFila = numeroFila,
                Estado = "No procesado (IA)",
                Nombre = string.IsNullOrWhiteSpace(descripcionCruda) ? $"Fila #{numeroFila}" : descripcionCruda,
                Detalle = "⚠️ La IA omitió esta fila en su respuesta. Revísala o impórtala manualmente."
            });
        }

        foreach (var item in normalizadosTotales)
        {
            var nombre = (item.Nombre ?? string.Empty).Trim();
            // A name that is blank after Trim rejects the row, whatever its prices are.
            if (string.IsNullOrWhiteSpace(nombre))
            {
                resultado.Rechazados++;
                var mensaje = $"Fila {item.NumeroFila}: nombre vacio tras normalizar.";
                resultado.Errores.Add(mensaje);
                resultado.Filas.Add(new FilaImportacionPreview { NumeroFila = item.NumeroFila, Estado = "Rechazado", Detalle = mensaje });
                continue;
            }

            var precio = item.Precio ?? 0m;
            var costo = item.Costo ?? 0m;

            // Rejects only when both values are zero or missing. A price of 0 with a cost of 12
            // continues, and the price is later raised to 12.
            if (precio <= 0m && costo <= 0m)
            {
                resultado.Rechazados++;
                var mensaje = $"Fila {item.NumeroFila} ({nombre}): precio de venta en $0.00 o ausente tras normalizar.";
                resultado.Errores.Add(mensaje);
                resultado.Filas.Add(new FilaImportacionPreview
                {
                    NumeroFila = item.NumeroFila,
                    Estado = "Rechazado",
                    Codigo = (item.Codigo ?? string.Empty).Trim(),
                    Nombre = nombre,
                    Categoria = string.IsNullOrWhiteSpace(item.Categoria) ? "General" : item.Categoria.Trim(),
                    Detalle = mensaje
                });
                continue;
            }

            var observacionesFila = new List<string>();
            if (!string.IsNullOrWhiteSpace(item.Observacion))
            {
                observacionesFila.Add(item.Observacion.Trim());
            }
            // Tests the raw values before they are clamped, so the note records that a negative
            // input was replaced.
            if ((item.Costo ?? 0m) < 0m || (item.Stock ?? 0m) < 0m)
            {
                observacionesFila.Add("⚠️ Valores negativos ajustados a 0");
            }

            // Rounds to cents and then clamps at zero. A cost of -3.456 becomes 0.
            var costoFinal = Math.Max(0m, Math.Round(costo, 2));
            var precioFinal = Math.Max(0m, Math.Round(precio, 2));

            // Blindaje económico: si falta precio de venta se iguala al costo
            if (precioFinal <= 0m && costoFinal > 0m)
            {
                precioFinal = costoFinal;
                observacionesFila.Add("⚠️ Sin precio de venta: se igualó al costo");
            }

            // Alerta no destructiva para el cajero si el producto queda bajo costo
            if (costoFinal > precioFinal && precioFinal > 0m)
            {
                // Added only when the price is positive. For example, cost 20 and price 15 add
                // this note and an "[Aviso IA]" entry to Errores, but the product is still
                // accepted.
                var avisoProducto = $"⚠️ Costo (${costoFinal:0.00}) supera Precio (${precioFinal:0.00})";
                observacionesFila.Add(avisoProducto);
                resultado.Errores.Add($"[Aviso IA] Fila {item.NumeroFila} ({nombre}): {avisoProducto}");
            }

            var gananciaReportada = item.Ganancia ?? 0m;
            // A nonzero reported profit is kept only when price >= cost; otherwise price minus
            // cost is used. Price 18.50 and cost 12 with no reported profit give 6.50, and cost 20
            // with price 15 always gives -5.
            var gananciaFinal = Math.Round(gananciaReportada != 0m && precioFinal >= costoFinal ? gananciaReportada : precioFinal - costoFinal, 2);
            var stockFinal = Math.Max(0m, Math.Round(item.Stock ?? 0m, 3));
            // Stock and minimum stock keep three decimals for fractional quantities. The minimum
            // defaults to 5 when the model sends none.
            var stockMinimoFinal = Math.Max(0m, Math.Round(item.StockMinimo ?? 5m, 3));
            var categoriaFinal = string.IsNullOrWhiteSpace(item.Categoria) ? "General" : item.Categoria.Trim();
            var pedirCantidadAlCobrar = item.PedirCantidadAlCobrar ?? false;

            // PedirCantidadAlCobrar is forced to false whenever the product is sold by weight.
            var producto = new Producto
            {
                Codigo = (item.Codigo ?? string.Empty).Trim(),
                Nombre = nombre,
                Categoria = categoriaFinal,
                Costo = costoFinal,
                Precio = precioFinal,
                Ganancia = gananciaFinal,
                Stock = stockFinal,
                StockMinimo = stockMinimoFinal,
                SeVendePorPeso = item.SeVendePorPeso ?? false,
                PedirCantidadAlCobrar = pedirCantidadAlCobrar && !(item.SeVendePorPeso ?? false)
            };

            // Identical notes, compared without regard to case, appear once and are joined with "
            // | ". No notes gives null.
            var observacionFinal = observacionesFila.Count > 0
                ? string.Join(" | ", observacionesFila.Distinct(StringComparer.OrdinalIgnoreCase))
                : null;

            aceptados.Add((item.NumeroFila, producto, observacionFinal));
        }

        // The evaluator receives the result that already holds the rejections counted above. Its
        // preview is returned together with the accepted list built here.
        var previewReal = ImportarExportarService.EvaluarProductosParaPreview(aceptados, esPremium, modo, resultado);
        return (previewReal, aceptados);
    }
    /// <summary>
    /// Invoca Gemini para un lote, reintentando con backoff exponencial (1.5s, 3.5s, 7.5s + jitter)
    /// ante fallos transitorios (HTTP 429/500/502/503/504, red, JSON invalido o respuestas vacias de Gemini).
    /// </summary>
    private static async Task<List<ProductoNormalizadoIA>> InvocarLoteConBackoffAsync(
        string instruccionSistema,
        string promptLote,
        int numeroLote,
        int totalLotes,
        IProgress<string>? progreso,
        CancellationToken ct)
    {
        Exception? ultimoError = null;
        // Wait before retry n+1. Random jitter of 100 to 449 ms is added, so the first retry waits
        // 1600 to 1949 ms.
        var demorasMs = new[] { 1500, 3500, 7500 };

        for (var intento = 0; intento <= MaxReintentosPorLote; intento++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Sends the same system prompt and batch on every attempt.
                var respuesta = await GeminiService.GenerarJsonTextoAsync(instruccionSistema, promptLote, ct).ConfigureAwait(false);
                var lista = DeserializarListaFlexible(respuesta);
                if (lista != null)
                {
                    return lista;
                }

                // This message matches no transient pattern, so it is not retried and escapes on
                // the first attempt.
                throw new InvalidOperationException("Gemini devolvió un JSON sin arreglo de productos.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrows only when this method's own token was cancelled. Any other
                // OperationCanceledException goes to the transient filter below.
                throw;
            }
            catch (Exception ex) when (intento < MaxReintentosPorLote && EsErrorTransitorioReintentable(ex))
            {
                ultimoError = ex;
                var espera = demorasMs[Math.Min(intento, demorasMs.Length - 1)] + Random.Shared.Next(100, 450);
                PosLogger.Warn("NormalizadorImportacionIA.InvocarLoteConBackoffAsync", $"Lote {numeroLote}/{totalLotes} intento {intento + 1} falló ({ex.Message}). Reintentando en {espera}ms...");
                progreso?.Report($"Lote {numeroLote}/{totalLotes}: reintentando ({intento + 1}/{MaxReintentosPorLote})...");
                // The wait also honours cancellation, so a cancel during backoff stops at once.
                await Task.Delay(espera, ct).ConfigureAwait(false);
            }
        }

        throw ultimoError ?? new InvalidOperationException($"No se pudo procesar el lote {numeroLote} con Gemini.");
    }

    /// <summary>
    /// Decides retries by exception type and then by substrings of the message.
    /// </summary>
    private static bool EsErrorTransitorioReintentable(Exception ex)
    {
        // Network failures and malformed JSON are retried before any message check runs.
        if (ex is System.Net.Http.HttpRequestException || ex is JsonException)
        {
            return true;
        }

        // Permanent markers are checked before status codes, so a message containing both
        // "Premium" and "503" is not retried.
        var mensaje = ex.Message ?? string.Empty;

        // Errores permanentes: no reintentar (API key invalida, sin permisos, funcion Premium, API Key sin configurar).
        if (mensaje.Contains("invalida", StringComparison.OrdinalIgnoreCase) ||
            mensaje.Contains("sin permisos", StringComparison.OrdinalIgnoreCase) ||
            mensaje.Contains("Premium", StringComparison.OrdinalIgnoreCase) ||
            mensaje.Contains("Configura tu API Key", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Plain substring tests: "500" anywhere in the message, even inside another number, counts
        // as transient.
        return mensaje.Contains("429", StringComparison.OrdinalIgnoreCase) ||
               mensaje.Contains("Limite de peticiones", StringComparison.OrdinalIgnoreCase) ||
               mensaje.Contains("500", StringComparison.OrdinalIgnoreCase) ||
               mensaje.Contains("502", StringComparison.OrdinalIgnoreCase) ||
               mensaje.Contains("503", StringComparison.OrdinalIgnoreCase) ||
               mensaje.Contains("504", StringComparison.OrdinalIgnoreCase) ||
               mensaje.Contains("tardo demasiado", StringComparison.OrdinalIgnoreCase) ||
               mensaje.Contains("respuesta vacia", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts either a bare array or an object that wraps one. JsonDocument.Parse throws
    /// JsonException on invalid text, and that exception is retryable.
    /// </summary>
    private static List<ProductoNormalizadoIA>? DeserializarListaFlexible(string json)
    {
        var opciones = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        using var doc = JsonDocument.Parse(json);

        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            // Names are matched without regard to case, so the camelCase keys requested in the
            // prompt bind to the model's properties.
            return JsonSerializer.Deserialize<List<ProductoNormalizadoIA>>(json, opciones);
        }

        if (doc.RootElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var propiedad in doc.RootElement.EnumerateObject())
            {
                if (propiedad.Value.ValueKind == JsonValueKind.Array)
                {
                    // Si Gemini devuelve un objeto envoltura, deserializamos unicamente el primer arreglo interno.
                    return JsonSerializer.Deserialize<List<ProductoNormalizadoIA>>(propiedad.Value.GetRawText(), opciones);
                }
            }
        }

        // Any other root, or an object with no array property, counts as success with zero items,
        // so every row in the batch is then reported as left out.
        return new List<ProductoNormalizadoIA>();
    }


    /// <summary>
    /// Lower-cases the joined cells and looks for column-like words. Accents are not removed, so
    /// "código" does not match "codigo", and a product row that merely contains a word such as
    /// "costo" is treated as a header.
    /// </summary>
    private static bool PareceEncabezado(List<string> fila)
    {
        var texto = string.Join(" ", fila).ToLowerInvariant();
        return texto.Contains("nombre") || texto.Contains("producto") || texto.Contains("descripcion") ||
               texto.Contains("precio") || texto.Contains("codigo") || texto.Contains("stock") ||
               texto.Contains("costo") || texto.Contains("existencia");
    }

    /// <summary>
    /// Instruccion de sistema (rol + reglas estructurales) que se reutiliza en todos los lotes.
    /// Gemini limpia simbolos, valida que el precio sea numerico y asigna la categoria correcta.
    /// </summary>
    private static string ConstruirPromptSistema(List<string> categoriasExistentes)
    {
        // Built-in category list, used only when no product in the database has a category.
        var listaCategorias = categoriasExistentes.Count > 0
            ? string.Join(", ", categoriasExistentes)
            : "General, Abarrotes, Bebidas, Dulces, Limpieza, Lacteos";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Eres un experto normalizador de catalogos para un Punto de Venta en Mexico.");
        sb.AppendLine("Recibiras filas crudas de un archivo Excel/CSV con posibles columnas desordenadas, simbolos de moneda ($/MXN), textos en mayusculas o categorias inconsistentes.");
        sb.AppendLine("Devuelve EXCLUSIVAMENTE un arreglo JSON de objetos con estas propiedades exactas:");
        // These key names are what DeserializarListaFlexible binds, and numeroFila is what the
        // batch loop uses to match replies to source rows.
        sb.AppendLine("numeroFila (int), codigo (string), nombre (string), categoria (string), costo (decimal), precio (decimal), ganancia (decimal), stock (decimal), stockMinimo (decimal), seVendePorPeso (bool), pedirCantidadAlCobrar (bool), observacion (string).");
        sb.AppendLine("Reglas:");
        sb.AppendLine("1. NO omitas ninguna fila recibida; devuelve exactamente un objeto por cada fila de entrada conservando su numeroFila exacto.");
        sb.AppendLine("2. Limpia simbolos de moneda y texto en numeros (ej. '$18.50 MXN' -> 18.50).");
        sb.AppendLine("3. Estandariza nombres a formato limpio (ej. 'COCA COLA 600ML' -> 'Coca Cola 600ml') sin inventar datos.");
        sb.AppendLine($"4. Reutiliza estas categorias existentes cuando encajen: [{listaCategorias}]. Si ninguna encaja, asigna una categoria corta y clara.");
        sb.AppendLine("5. Si falta ganancia, calcula precio - costo. Si falta costo, pon 0 y ganancia = precio. Si no hay columna de stock minimo, usa 5.");
        sb.AppendLine("6. Marca seVendePorPeso=true si el producto indica venta a granel o por kilo/gramo (kg, gr, granel).");
        sb.AppendLine("7. Si notas algo sospechoso (precio <= 0 o precio < costo), anotalo brevemente en observacion.");
        return sb.ToString();
    }

    /// <summary>
    /// Produces {"encabezado":[...],"filas":[{"numero":n,"celdas":[...]}]}. Each numero is the file
    /// row number the model is told to echo back as numeroFila.
    /// </summary>
    private static string ConstruirPromptLote(List<string> encabezado, List<(int Numero, List<string> Celdas)> lote)
    {
        return JsonSerializer.Serialize(new
        {
            encabezado,
            filas = lote.Select(x => new { numero = x.Numero, celdas = x.Celdas })
        });
    }
}
