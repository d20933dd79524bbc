/*
 * Imports products from .xlsx or .csv files and writes products, sales, credits and cash cuts as
 * .xlsx or .csv. An import goes through LeerFilasCrudas, which reads rows as text, then
 * PrevisualizarImportacion, which maps the header and validates each row.
 * EvaluarProductosParaPreview then matches the accepted rows against the stored catalogue by
 * import mode, and ConfirmarImportacion gives new products ids and saves them. The preview result
 * carries the exact Producto objects that are later saved, so the catalogue is only written once
 * ConfirmarImportacion gets that result. The template and the exports share EscribirXlsx and
 * EscribirCsv, which take a header array and object rows in the same column order.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Servicios;

/// <summary>One row of the import preview, as the preview grid shows it.</summary>
public class FilaImportacionPreview
{
    /// <summary>
    /// Row number as in a spreadsheet: the header is row 1, so the first product is row 2. It
    /// counts only non-blank rows.
    /// </summary>
    public int NumeroFila { get; set; }
    /// <summary>
    /// This service sets it to "Rechazado", "Nuevo", "Omitido", "Sumar stock" or "Actualizar".
    /// </summary>
    public string Estado { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}

public class ResultadoPreviewImportacion
{
    /// <summary>
    /// Whole-file problems such as an empty file or no Nombre column, plus one message per rejected
    /// row, in the order they are found.
    /// </summary>
    public List<string> Errores { get; } = new();
    public List<FilaImportacionPreview> Filas { get; } = new();
    /// <summary>New products (Id 0) and the updated copies of existing ones.</summary>
    public List<Producto> ProductosParaGuardar { get; } = new();
    /// <summary>
    /// Creados counts entries with Id 0 in ProductosParaGuardar. Actualizados counts both replaced
    /// and stock-summed products. Omitidos grows only in SoloNuevos mode.
    /// </summary>
    public int Creados { get; set; }
    public int Actualizados { get; set; }
    public int Omitidos { get; set; }
    public int Rechazados { get; set; }
    /// <summary>
    /// Set as soon as any new product is refused for the free-plan limit.
    /// </summary>
    public bool LimiteFreeAlcanzado { get; set; }
}

public class ResultadoImportacion
{
    /// <summary>
    /// Creados is counted from the ids assigned at save time, not copied from the preview's
    /// counter.
    /// </summary>
    public int Creados { get; set; }
    public int Actualizados { get; set; }
    public int Rechazados { get; set; }
    public bool LimiteFreeAlcanzado { get; set; }
}

/// <summary>A product row as the AI normaliser returns it; read case-insensitively from JSON.</summary>
public class ProductoNormalizadoIA
{
    /// <summary>
    /// Every field but the row number is nullable, so a value absent from the JSON reads as null
    /// rather than as 0 or false.
    /// </summary>
    public int NumeroFila { get; set; }
    public string? Codigo { get; set; }
    public string? Nombre { get; set; }
    public string? Categoria { get; set; }
    public string? Observacion { get; set; }
    public decimal? Costo { get; set; }
    public decimal? Precio { get; set; }
    public decimal? Ganancia { get; set; }
    public decimal? Stock { get; set; }
    public decimal? StockMinimo { get; set; }
    public bool? SeVendePorPeso { get; set; }
    public bool? PedirCantidadAlCobrar { get; set; }
}

/// <summary>
/// Product import (template, preview, confirm) and the table exports, as .xlsx (ClosedXML) or
/// .csv (UTF-8 with BOM, comma separated).
/// </summary>
public static class ImportarExportarService
{
    /// <summary>
    /// Cap on the catalogue's total size without premium; it counts stored products plus new ones
    /// already accepted in the same preview.
    /// </summary>
    public const int LimiteProductosFree = 400;

    /// <summary>
    /// Invariant culture for parsing and for CSV output, so decimals always use '.' whatever the
    /// machine's regional settings are.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.InvariantCulture;

    /// <summary>
    /// Column order for the template, and for product exports after Id. On import columns are found
    /// by name, so their order in the file does not matter, and only Nombre is required.
    /// </summary>
    private static readonly string[] ColumnasProducto =
        { "Codigo", "Nombre", "Categoria", "Costo", "Precio", "Ganancia", "Stock", "StockMinimo", "SeVendePorPeso", "PedirCantidadAlCobrar" };

    // ── Template ──

    private static readonly object[] FilaEjemplo = { "7501000000017", "Refresco 600 ml", "Bebidas", 12.5m, 18m, 5.5m, 24m, 5m, "No", "No" };

    /// <summary>
    /// Writes the header plus one example row; the example's numbers are decimals, so they land as
    /// numeric cells.
    /// </summary>
    public static void GenerarPlantillaProductosXlsx(string path) => EscribirXlsx(path, "Productos", ColumnasProducto, new[] { FilaEjemplo });

    public static void GenerarPlantillaProductosCsv(string path) => EscribirCsv(path, ColumnasProducto, new[] { FilaEjemplo });

    // ── Reading ──

    /// <summary>Every non-empty row of the file's first sheet (or the CSV), header first, as text.</summary>
    public static List<List<string>> LeerFilasCrudas(string path)
    {
        // Any extension other than .xlsx, ignoring case, is parsed as CSV.
        var filas = string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)
            ? LeerXlsx(path)
            : LeerCsv(path);
        // Drops rows whose cells are all blank, including the empty line after a CSV's last
        // newline. Later row numbers are positions in this filtered list.
        return filas.Where(f => f.Any(c => !string.IsNullOrWhiteSpace(c))).ToList();
    }

    private static List<List<string>> LeerXlsx(string path)
    {
        // Only the first worksheet is read.
        using var libro = new XLWorkbook(path);
        var hoja = libro.Worksheets.First();
        // RangeUsed returns null for a sheet with no used cells.
        var rango = hoja.RangeUsed();
        if (rango == null) return new List<List<string>>();
        // Reads from column 1 to the used range's last column, so every row has the same width and
        // empty cells become empty strings.
        int columnas = rango.LastColumn().ColumnNumber();
        // GetFormattedString returns the text as displayed, so a cell formatted as currency may
        // read "$12.50", which IntentarNumero still accepts.
        return rango.Rows().Select(r => Enumerable.Range(1, columnas)
            .Select(c => hoja.Cell(r.RowNumber(), c).GetFormattedString().Trim()).ToList()).ToList();
    }

    /// <summary>Quoted fields may hold the separator, quotes ("") and line breaks.</summary>
    private static List<List<string>> LeerCsv(string path)
    {
        // The whole file is loaded at once; a leading UTF-8 byte-order mark is consumed by the
        // reader and does not reach the first field.
        var texto = File.ReadAllText(path, Encoding.UTF8);
        var filas = new List<List<string>>();
        var fila = new List<string>();
        var campo = new StringBuilder();
        // True while inside a quoted field; commas and line feeds then belong to the field.
        bool enComillas = false;
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            if (enComillas)
            {
                // A doubled quote inside a quoted field stands for one literal quote: append it
                // and skip the second. A single quote closes the field, and a quote outside quotes
                // opens one without being kept.
                if (c == '"' && i + 1 < texto.Length && texto[i + 1] == '"') { campo.Append('"'); i++; }
                else if (c == '"') enComillas = false;
                else campo.Append(c);
            }
            else if (c == '"') enComillas = true;
            else if (c == ',') { fila.Add(campo.ToString().Trim()); campo.Clear(); }
            else if (c == '\n')
            {
                // A line feed ends the row. Carriage returns are dropped below, so LF and CRLF
                // files both parse. Each field is trimmed, which also removes spaces written
                // inside the quotes at its edges.
                fila.Add(campo.ToString().Trim()); campo.Clear();
                filas.Add(fila); fila = new List<string>();
            }
            else if (c != '\r') campo.Append(c);
        }
        // Keeps a final row that has no trailing newline; after a trailing newline both are empty
        // and no extra row is added.
        if (campo.Length > 0 || fila.Count > 0)
        {
            fila.Add(campo.ToString().Trim());
            filas.Add(fila);
        }
        return filas;
    }

    /// <summary>
    /// Header matching key. It decomposes accents, drops the combining marks and every character
    /// that is not a letter or digit, then lower-cases the rest. So "Stock Mínimo", "stock_minimo"
    /// and "STOCKMINIMO" all give "stockminimo".
    /// </summary>
    private static string Clave(string texto)
    {
        var sinAcentos = new StringBuilder();
        foreach (var c in (texto ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
                sinAcentos.Append(char.ToLowerInvariant(c));
        }
        return sinAcentos.ToString();
    }

    /// <summary>"$1,250.50", "1250,5" and " 12 " read as numbers; empty reads as null.</summary>
    private static bool IntentarNumero(string texto, out decimal? valor)
    {
        // A null value with a true return means the cell was empty, and callers apply their own
        // default.
        valor = null;
        // Only '$' and ordinary spaces are removed; any other currency sign makes the parse fail.
        var limpio = (texto ?? string.Empty).Replace("$", "").Replace(" ", "").Trim();
        if (limpio.Length == 0) return true;
        // One comma, no dot and at most two digits after it is read as a decimal comma, so
        // "1250,5" becomes 1250.5 and "12,50" becomes 12.50. Any other comma is a thousands
        // separator and is removed, so "1,250" becomes 1250 and "$1,250.50" becomes 1250.50.
        if (limpio.Contains(',') && !limpio.Contains('.') && limpio.Count(c => c == ',') == 1 && limpio.Length - limpio.IndexOf(',') <= 3)
            limpio = limpio.Replace(',', '.');
        else
            limpio = limpio.Replace(",", "");
        // NumberStyles.Number accepts a leading sign, so "-3" parses here and is rejected later as
        // a negative value.
        if (!decimal.TryParse(limpio, NumberStyles.Number, Cultura, out var numero)) return false;
        valor = numero;
        return true;
    }

    /// <summary>
    /// Clave strips accents and punctuation first, so "Sí", "SI", "s" and "x" count as true.
    /// Anything else, empty included, is false.
    /// </summary>
    private static bool EsVerdadero(string texto) =>
        Clave(texto) is "si" or "s" or "1" or "true" or "verdadero" or "x" or "yes";

    // ── Preview ──

    public static ResultadoPreviewImportacion PrevisualizarImportacion(string path, bool esPremium, ModoImportacion modo)
    {
        var resultado = new ResultadoPreviewImportacion();
        var filas = LeerFilasCrudas(path);
        // Fewer than two non-blank rows means a header with no products, or nothing at all.
        if (filas.Count < 2)
        {
            resultado.Errores.Add("El archivo no contiene filas de productos.");
            return resultado;
        }

        // Header cells go through Clave, so accents, case, spaces and underscores do not matter.
        var encabezado = filas[0].Select(Clave).ToList();
        // Maps each expected column to its position, or to -1 when absent; if a header name
        // repeats, the first occurrence is used.
        var indices = ColumnasProducto.ToDictionary(c => c, c => encabezado.IndexOf(Clave(c)));
        if (indices["Nombre"] < 0)
        {
            resultado.Errores.Add("No se encontro la columna 'Nombre' en el encabezado. Usa la plantilla de productos.");
            return resultado;
        }

        var aceptados = new List<(int NumeroFila, Producto Producto, string? Observacion)>();
        // Row 0 is the header; numeroFila = i + 1 numbers the first product row as 2.
        for (int i = 1; i < filas.Count; i++)
        {
            int numeroFila = i + 1;
            var celdas = filas[i];
            // Returns empty for a missing column or for a row shorter than the header.
            string Celda(string columna) => indices[columna] >= 0 && indices[columna] < celdas.Count ? celdas[indices[columna]] : string.Empty;

            var nombre = Celda("Nombre");
            var codigo = Celda("Codigo");
            string motivo = null;
            var numeros = new Dictionary<string, decimal?>();
            // Every numeric column is tried, but only the first one that fails becomes the reason,
            // and a failed column gets no entry in numeros. The checks below read numeros only
            // while motivo is null, when all five keys are present.
            foreach (var columna in new[] { "Costo", "Precio", "Ganancia", "Stock", "StockMinimo" })
            {
                if (!IntentarNumero(Celda(columna), out var valor))
                {
                    motivo ??= $"{columna} no es un numero ('{Celda(columna)}').";
                    continue;
                }
                numeros[columna] = valor;
            }
            // An empty name replaces any number error as the reason. A row fails on price only
            // when price and cost are both zero or missing, so an empty price with cost 10 passes.
            // Negative cost, stock or price also rejects it.
            if (string.IsNullOrWhiteSpace(nombre))
                motivo = "nombre vacio.";
            else if (motivo == null && (numeros["Precio"] ?? 0m) <= 0m && (numeros["Costo"] ?? 0m) <= 0m)
                motivo = "precio de venta en $0.00 o ausente.";
            else if (motivo == null && ((numeros["Costo"] ?? 0m) < 0m || (numeros["Stock"] ?? 0m) < 0m || (numeros["Precio"] ?? 0m) < 0m))
                motivo = "valores negativos.";

            // Rejected rows go into Filas here, before any accepted row, so the preview lists
            // rejections first rather than in file order.
            if (motivo != null)
            {
                var mensaje = $"Fila {numeroFila}: {motivo}";
                resultado.Rechazados++;
                resultado.Errores.Add(mensaje);
                resultado.Filas.Add(new FilaImportacionPreview { NumeroFila = numeroFila, Estado = "Rechazado", Codigo = codigo, Nombre = nombre, Categoria = Celda("Categoria"), Detalle = mensaje });
                continue;
            }

            // Money is rounded to 2 decimals; stock below is rounded to 3 to allow weights.
            decimal costo = Math.Round(numeros["Costo"] ?? 0m, 2);
            decimal precio = Math.Round(numeros["Precio"] ?? 0m, 2);
            string? observacion = null;
            // Reached only when cost is positive. The product keeps a price equal to its cost, and
            // the row carries a note saying so.
            if (precio <= 0m)
            {
                precio = costo;
                observacion = "Sin precio de venta: se igualo al costo";
            }
            bool porPeso = EsVerdadero(Celda("SeVendePorPeso"));
            // A missing Ganancia defaults to price minus cost: cost 12.5 and price 18 give 5.5.
            // StockMinimo defaults to 5, and an empty Categoria becomes "General". A product sold
            // by weight never asks for a quantity at checkout.
            aceptados.Add((numeroFila, new Producto
            {
                Codigo = codigo,
                Nombre = nombre.Trim(),
                Categoria = string.IsNullOrWhiteSpace(Celda("Categoria")) ? "General" : Celda("Categoria"),
                Costo = costo,
                Precio = precio,
                Ganancia = Math.Round(numeros["Ganancia"] ?? precio - costo, 2),
                Stock = Math.Round(numeros["Stock"] ?? 0m, 3),
                StockMinimo = Math.Round(numeros["StockMinimo"] ?? 5m, 3),
                SeVendePorPeso = porPeso,
                PedirCantidadAlCobrar = !porPeso && EsVerdadero(Celda("PedirCantidadAlCobrar")),
            }, observacion));
        }

        return EvaluarProductosParaPreview(aceptados, esPremium, modo, resultado);
    }

    /// <summary>
    /// Matches each product with the catalogue (by code when it has one, else by name) and decides
    /// by the mode: new products are created; existing ones are updated (CrearYActualizar),
    /// skipped (SoloNuevos) or get the file's stock added (SumarStockYCrear). A product repeated
    /// in the file is rejected, and so are new products past the free plan's limit.
    /// </summary>
    public static ResultadoPreviewImportacion EvaluarProductosParaPreview(
        List<(int NumeroFila, Producto Producto, string? Observacion)> productos,
        bool esPremium,
        ModoImportacion modo,
        ResultadoPreviewImportacion? acumulado)
    {
        // Null starts a fresh result; an existing one keeps its lists and counters and is appended
        // to.
        var resultado = acumulado ?? new ResultadoPreviewImportacion();
        // Matches are made only against the stored catalogue; duplicates within the file are
        // caught separately through vistos.
        var catalogo = ProductoDB.Load();
        // Lookups ignore case and surrounding spaces. When two stored products share a code or a
        // name, the first one loaded is the match.
        var porCodigo = catalogo.Where(p => !string.IsNullOrWhiteSpace(p.Codigo))
            .GroupBy(p => p.Codigo.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var porNombre = catalogo.GroupBy(p => p.Nombre.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Each file key mapped to the row that first used it.
        var vistos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Running count for the free limit: stored products plus new ones accepted so far.
        int totalProductos = catalogo.Count;

        // Sorted by row number, so the earliest of any duplicates is kept and later ones are
        // rejected.
        foreach (var (numeroFila, producto, observacion) in productos.OrderBy(p => p.NumeroFila))
        {
            var codigo = (producto.Codigo ?? string.Empty).Trim();
            var nombre = producto.Nombre.Trim();
            var fila = new FilaImportacionPreview { NumeroFila = numeroFila, Codigo = codigo, Nombre = nombre, Categoria = producto.Categoria, Detalle = observacion ?? string.Empty };
            resultado.Filas.Add(fila);

            // The prefixes keep a code from colliding with an equal name. A row with a code is
            // keyed only by that code, so two rows with different codes but the same name both
            // pass.
            string claveArchivo = codigo.Length > 0 ? "C:" + codigo : "N:" + nombre;
            if (vistos.TryGetValue(claveArchivo, out var filaPrevia))
            {
                fila.Estado = "Rechazado";
                fila.Detalle = $"Fila {numeroFila}: repetido en el archivo (igual a la fila {filaPrevia}).";
                resultado.Rechazados++;
                resultado.Errores.Add(fila.Detalle);
                continue;
            }
            vistos[claveArchivo] = numeroFila;

            // With a code, only the code is looked up, so a row whose code is not stored counts as
            // new even when its name already exists.
            Producto? existente = codigo.Length > 0
                ? porCodigo.GetValueOrDefault(codigo)
                : porNombre.GetValueOrDefault(nombre);

            if (existente == null)
            {
                // With 399 products stored, the first new row brings the total to 400 and every
                // later new row is rejected, while updates to existing products still go through.
                if (!esPremium && totalProductos >= LimiteProductosFree)
                {
                    fila.Estado = "Rechazado";
                    fila.Detalle = $"Fila {numeroFila}: se alcanzo el limite de {LimiteProductosFree} productos de la version gratuita.";
                    resultado.Rechazados++;
                    resultado.LimiteFreeAlcanzado = true;
                    resultado.Errores.Add(fila.Detalle);
                    continue;
                }
                // Id 0 is what ConfirmarImportacion uses to recognise a new product; code and name
                // are stored trimmed.
                producto.Id = 0;
                producto.Codigo = codigo;
                producto.Nombre = nombre;
                resultado.ProductosParaGuardar.Add(producto);
                resultado.Creados++;
                totalProductos++;
                fila.Estado = "Nuevo";
                continue;
            }

            // Any mode besides SoloNuevos and SumarStockYCrear takes the default branch and
            // replaces the stored product.
            switch (modo)
            {
                case ModoImportacion.SoloNuevos:
                    fila.Estado = "Omitido";
                    fila.Detalle = "Ya existe en el inventario.";
                    resultado.Omitidos++;
                    break;
                case ModoImportacion.SumarStockYCrear:
                    // Only stock changes here; the file's price, cost and other fields are
                    // ignored. For example, 10 stored plus 24 in the file gives 34.
                    var sumado = Copiar(existente);
                    sumado.Stock = existente.Stock + producto.Stock;
                    resultado.ProductosParaGuardar.Add(sumado);
                    resultado.Actualizados++;
                    fila.Estado = "Sumar stock";
                    fila.Detalle = $"Stock {existente.Stock:0.###} + {producto.Stock:0.###} = {sumado.Stock:0.###}";
                    break;
                default:
                    // The file's row replaces the stored product under the same Id. A row without
                    // a code keeps the stored code, and ContarComoUnaPieza, which has no import
                    // column, is carried over.
                    producto.Id = existente.Id;
                    producto.Codigo = codigo.Length > 0 ? codigo : existente.Codigo;
                    producto.Nombre = nombre;
                    producto.ContarComoUnaPieza = existente.ContarComoUnaPieza;
                    resultado.ProductosParaGuardar.Add(producto);
                    resultado.Actualizados++;
                    fila.Estado = "Actualizar";
                    break;
            }
        }
        return resultado;
    }

    /// <summary>
    /// Field-by-field copy, so the object returned by ProductoDB.Load is not changed; a property
    /// missing here would be lost on a stock sum.
    /// </summary>
    private static Producto Copiar(Producto p) => new()
    {
        Id = p.Id, Codigo = p.Codigo, Nombre = p.Nombre, Categoria = p.Categoria, Costo = p.Costo, Ganancia = p.Ganancia,
        Precio = p.Precio, Stock = p.Stock, StockMinimo = p.StockMinimo, PedirCantidadAlCobrar = p.PedirCantidadAlCobrar,
        SeVendePorPeso = p.SeVendePorPeso, ContarComoUnaPieza = p.ContarComoUnaPieza,
    };

    /// <summary>Saves the preview's products in one transaction; new ones take the next free ids.</summary>
    public static ResultadoImportacion ConfirmarImportacion(ResultadoPreviewImportacion preview)
    {
        // New ids run from ProductoDB's next id upward, one per new product in list order.
        int siguienteId = ProductoDB.ObtenerSiguienteId();
        int creados = 0;
        // Products with Id <= 0 are new. Giving them ids changes the preview's own objects, so
        // afterwards none of them still count as new.
        foreach (var producto in preview.ProductosParaGuardar.Where(p => p.Id <= 0))
        {
            producto.Id = siguienteId++;
            creados++;
        }
        // Skips the save when nothing was accepted.
        if (preview.ProductosParaGuardar.Count > 0)
            ProductoDB.Save(preview.ProductosParaGuardar);
        // Updates are what remains after the new ones, so stock sums count as updates.
        return new ResultadoImportacion
        {
            Creados = creados,
            Actualizados = preview.ProductosParaGuardar.Count - creados,
            Rechazados = preview.Rechazados,
            LimiteFreeAlcanzado = preview.LimiteFreeAlcanzado,
        };
    }

    // ── Exports ──

    private static readonly string[] ColumnasExportProducto = new[] { "Id" }.Concat(ColumnasProducto).ToArray();

    /// <summary>
    /// Values follow ColumnasExportProducto: Id first, then the template columns. Booleans are
    /// written as "Si" or "No", which EsVerdadero reads back, so an exported file can be imported
    /// again.
    /// </summary>
    private static IEnumerable<object[]> FilasProductos(IEnumerable<Producto> productos) => productos.Select(p => new object[]
    {
        p.Id, p.Codigo, p.Nombre, p.Categoria, p.Costo, p.Precio, p.Ganancia, p.Stock, p.StockMinimo,
        p.SeVendePorPeso ? "Si" : "No", p.PedirCantidadAlCobrar ? "Si" : "No",
    });

    public static void ExportarProductosXlsx(IEnumerable<Producto> productos, string path) => EscribirXlsx(path, "Productos", ColumnasExportProducto, FilasProductos(productos));
    public static void ExportarProductosCsv(IEnumerable<Producto> productos, string path) => EscribirCsv(path, ColumnasExportProducto, FilasProductos(productos));

    /// <summary>
    /// The values that FilasVentas emits follow these headers in the same order.
    /// </summary>
    private static readonly string[] ColumnasVenta =
        { "Id", "Fecha", "Estado", "MetodoPago", "Total", "Efectivo", "Tarjeta", "Transferencia", "PagoCon", "Cambio", "Ganancia", "Productos" };

    private static IEnumerable<object[]> FilasVentas(IEnumerable<Venta> ventas) => ventas.Select(v => new object[]
    {
        v.Id, v.FechaHora, v.Estado, v.MetodoPago, v.Total, v.PagoEfectivo, v.PagoTarjeta, v.PagoTransferencia, v.PagoCon, v.Cambio, v.GananciaTotal, v.ProductosResumen,
    });

    public static void ExportarVentasXlsx(IEnumerable<Venta> ventas, string path) => EscribirXlsx(path, "Ventas", ColumnasVenta, FilasVentas(ventas));
    public static void ExportarVentasCsv(IEnumerable<Venta> ventas, string path) => EscribirCsv(path, ColumnasVenta, FilasVentas(ventas));

    private static readonly string[] ColumnasPrestamo =
        { "Id", "Nombre", "Telefono", "Concepto", "MontoOriginal", "Interes", "TotalAbonado", "SaldoRestante", "LimiteCredito", "Estado" };

    /// <summary>
    /// The status text is derived from EstaSaldada as "Saldada" or "Pendiente".
    /// </summary>
    private static IEnumerable<object[]> FilasPrestamos(IEnumerable<Deudor> deudores) => deudores.Select(d => new object[]
    {
        d.Id, d.Nombre, d.Telefono, d.Concepto, d.MontoOriginal, d.InteresCalculado, d.TotalAbonado, d.SaldoRestante, d.LimiteCredito, d.EstaSaldada ? "Saldada" : "Pendiente",
    });

    public static void ExportarPrestamosXlsx(IEnumerable<Deudor> deudores, string path) => EscribirXlsx(path, "Prestamos", ColumnasPrestamo, FilasPrestamos(deudores));
    public static void ExportarPrestamosCsv(IEnumerable<Deudor> deudores, string path) => EscribirCsv(path, ColumnasPrestamo, FilasPrestamos(deudores));

    private static readonly string[] ColumnasCorte =
        { "Id", "Apertura", "Cierre", "Estado", "FondoInicial", "VentasEfectivo", "VentasTarjeta", "VentasTransferencia", "Entradas", "Salidas", "Esperado", "Contado", "Diferencia", "Observaciones" };

    /// <summary>The cash cuts are read here (the callers pass these methods as groups).</summary>
    private static IEnumerable<object[]> FilasCortes() => CorteCajaDB.Load().Select(c => new object[]
    {
        c.Id, c.FechaHora, c.FechaHoraCierre, c.Estado, c.FondoInicial, c.VentasEfectivo, c.VentasTarjeta, c.VentasTransferencia,
        c.EntradasEfectivo, c.SalidasEfectivo, c.TotalEsperado, c.TotalContado, c.Diferencia, c.Observaciones,
    });

    /// <summary>
    /// Reads every cash cut from CorteCajaDB when called, so callers pass only the path.
    /// </summary>
    public static void ExportarCortesXlsx(string path) => EscribirXlsx(path, "Cortes", ColumnasCorte, FilasCortes());
    public static void ExportarCortesCsv(string path) => EscribirCsv(path, ColumnasCorte, FilasCortes());

    // ── Writers ──

    private static void EscribirXlsx(string path, string nombreHoja, string[] encabezados, IEnumerable<object[]> filas)
    {
        // Builds a new workbook with a single sheet; SaveAs writes it to path.
        using var libro = new XLWorkbook();
        var hoja = libro.Worksheets.Add(nombreHoja);
        // Headers fill row 1, which is made bold; data starts at row 2.
        for (int c = 0; c < encabezados.Length; c++)
            hoja.Cell(1, c + 1).Value = encabezados[c];
        hoja.Row(1).Style.Font.Bold = true;
        int r = 2;
        foreach (var fila in filas)
        {
            for (int c = 0; c < fila.Length; c++)
            {
                var celda = hoja.Cell(r, c + 1);
                // Decimals, ints and dates become typed cells, so spreadsheets can sum and sort
                // them. Any other value, booleans and enums included, is written as its ToString
                // text, and null leaves the cell empty.
                switch (fila[c])
                {
                    case null: break;
                    case decimal d: celda.Value = d; break;
                    case int n: celda.Value = n; break;
                    // The date format is set on each date cell and shows year to minutes.
                    case DateTime f: celda.Value = f; celda.Style.DateFormat.Format = "yyyy-mm-dd hh:mm"; break;
                    default: celda.Value = fila[c].ToString(); break;
                }
            }
            r++;
        }
        // Column widths are fitted once all rows are written.
        hoja.Columns().AdjustToContents();
        libro.SaveAs(path);
    }

    private static void EscribirCsv(string path, string[] encabezados, IEnumerable<object[]> filas)
    {
        // Numbers use the invariant culture, so 12.5 is written "12.5" and never "12,5", which
        // would split across the comma separator. Dates use a fixed 24-hour format.
        static string Campo(object valor)
        {
            var texto = valor switch
            {
                null => string.Empty,
                DateTime f => f.ToString("yyyy-MM-dd HH:mm", Cultura),
                IFormattable n => n.ToString(null, Cultura),
                _ => valor.ToString(),
            };
            // A field is quoted only when it holds a comma, quote or line break, and inner quotes
            // are doubled: He said "hi" becomes "He said ""hi""". LeerCsv undoes this.
            return texto.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + texto.Replace("\"", "\"\"") + "\"" : texto;
        }
        var lineas = new[] { string.Join(",", encabezados.Select(Campo)) }
            .Concat(filas.Select(f => string.Join(",", f.Select(Campo))));
        // UTF8Encoding(true) writes a byte-order mark so readers that look for one detect UTF-8.
        File.WriteAllLines(path, lineas, new UTF8Encoding(true));
    }
}
