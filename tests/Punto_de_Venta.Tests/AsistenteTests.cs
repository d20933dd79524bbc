/*
 * Checks what the AI jobs do before they make any request. One test scans the executor's source
 * for the parameter names it reads and matches them against the tool declarations. Another reads
 * the estimated daily quota for two configured models. A third feeds the AI normalizer a file
 * without rows and then a file with one. Each test runs in the temporary database and config
 * folder the base class sets up.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Punto_de_Venta.Servicios;
using Xunit;

namespace Punto_de_Venta.Tests;

/// <summary>What the AI jobs do before any request (which the licence check refuses here).</summary>
public class AsistenteTests : BaseDatosTemporal
{
    [Fact]
    public void CadaArgumentoDeclaradoLoLeeElEjecutor()
    {
        // Five levels up from bin/<configuration>/<framework> under the test project is the
        // repository root, so this reaches src/Servicios from the build output.
        var servicios = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "Servicios"));
        // The two partial files are joined so that a name read in either one counts as read.
        var ejecutor = File.ReadAllText(Path.Combine(servicios, "AsistenteHerramientasPOS.Ejecutor.cs")) + File.ReadAllText(Path.Combine(servicios, "AsistenteHerramientasPOS.Auxiliares.cs"));
        // Names the executor reads: Extraer*(args, "x"), TienePropiedad(args, "x"), TryGetProperty("x"),
        // ResolverProductoPromocion(args, "id", "busqueda", ...).
        var leidos = new HashSet<string>(Regex.Matches(ejecutor, @"(?:\(\s*(?:args|item)\s*,\s*|TryGetProperty\(|ResolverProductoPromocion\(args,\s*""\w+"",\s*)""(\w+)""")
            .Select(m => m.Groups[1].Value).Concat(Regex.Matches(ejecutor, @"ResolverProductoPromocion\(args,\s*""(\w+)""").Select(m => m.Groups[1].Value)));

        // The declarations are serialized and walked as plain JSON, so the test does not rely on
        // their C# types. Any object that has both a "name" and a "parameters" property counts as
        // a tool.
        var json = JsonSerializer.Serialize(AsistenteHerramientasPOS.ObtenerDeclaraciones());
        using var doc = JsonDocument.Parse(json);
        var herramientas = new List<JsonElement>();
        void Buscar(JsonElement e)
        {
            // Once an object counts as a tool, its children are not searched, so a nested object
            // with the same two keys is not counted a second time.
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("name", out _) && e.TryGetProperty("parameters", out _)) herramientas.Add(e);
            else if (e.ValueKind == JsonValueKind.Object) foreach (var p in e.EnumerateObject()) Buscar(p.Value);
            else if (e.ValueKind == JsonValueKind.Array) foreach (var x in e.EnumerateArray()) Buscar(x);
        }
        Buscar(doc.RootElement);
        // The test fixes the number of tools at 27, so adding or removing a declaration means
        // changing this number.
        Assert.Equal(27, herramientas.Count);

        var sinLeer = new List<string>();
        foreach (var herramienta in herramientas)
        {
            var nombre = herramienta.GetProperty("name").GetString();
            // The tool name must appear in quotes in the executor text, so a tool with no literal
            // name there fails here.
            Assert.Contains("\"" + nombre + "\"", ejecutor);
            var props = herramienta.GetProperty("parameters").GetProperty("properties");
            // Each unread parameter is kept as "tool.parameter", so a failure lists all of them at
            // once instead of stopping at the first.
            sinLeer.AddRange(props.EnumerateObject().Select(p => p.Name).Where(n => !leidos.Contains(n)).Select(n => nombre + "." + n));
        }
        Assert.Empty(sinLeer);
    }

    [Fact]
    public void CuotaEstimadaSegunElModelo()
    {
        var config = AppConfig.Load(true);
        config.GeminiModelo = "gemini-2.5-flash";
        // The config is saved before each query so that ObtenerEstadoCuota sees the model just
        // set.
        config.Save();
        var estado = GeminiService.ObtenerEstadoCuota();
        // Although "gemini-2.5-flash" was saved, the test expects the state to name
        // "gemini-3.5-flash-lite" with an estimate of 1500 a day.
        Assert.Equal(("gemini-3.5-flash-lite", 1500), (estado.Modelo, estado.LimiteDiarioEstimado));
        // The remaining count is only bounded, between 0 and the 1500 limit, not pinned to one
        // value.
        Assert.InRange(estado.RestantesEstimados, 0, 1500);

        config.GeminiModelo = "gemini-3.5-pro";
        config.Save();
        Assert.Equal(250, GeminiService.ObtenerEstadoCuota().LimiteDiarioEstimado);
    }

    [Fact]
    public async Task NormalizadorLeeLasFilasAntesDePedirYSinLicenciaNoPide()
    {
        var soloEncabezado = Path.Combine(Carpeta, "vacio.csv");
        // The second line has only empty cells, so the file has a header and no product row.
        File.WriteAllLines(soloEncabezado, new[] { "Producto,Precio", ",," });
        var (resultado, aceptados) = await NormalizadorImportacionIA.NormalizarArchivoAsync(soloEncabezado, false, ModoImportacion.CrearYActualizar);
        // With no rows the method gives back an error in the result instead of throwing, and it
        // accepts nothing.
        Assert.Contains("No se encontraron filas de productos para normalizar.", resultado.Errores);
        Assert.Empty(aceptados);

        var conFilas = Path.Combine(Carpeta, "lista.csv");
        File.WriteAllLines(conFilas, new[] { "Producto,Precio", "Cafe soluble,45" });
        // Once a real row exists, the call is expected to throw InvalidOperationException with
        // "Premium" in its message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => NormalizadorImportacionIA.NormalizarArchivoAsync(conFilas, false, ModoImportacion.CrearYActualizar));
        Assert.Contains("Premium", error.Message);
    }
}
