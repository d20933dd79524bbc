/*
 * Starts the local server on two free loopback ports before each test and stops it afterwards,
 * then drives its HTTP API with an HttpClient. The temporary database is seeded with one product
 * holding a stock of 4. xUnit builds a new instance for each test, so every test gets its own
 * server and its own seeded data.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Xunit;

namespace Punto_de_Venta.Tests;

/// <summary>The phone link, started on free ports of this machine, against a temp database.</summary>
public class ServidorLocalTests : BaseDatosTemporal, IAsyncLifetime
{
    private readonly ServidorLocal _servidor = new();
    private HttpClient _cliente;

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port; the listener is stopped at
    /// once so the server can take that port.
    /// </summary>
    private static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public async Task InitializeAsync()
    {
        ProductoDB.Save(new[] { new Producto { Id = 1, Codigo = "750100", Nombre = "Jabon de barra", Precio = 15, Costo = 10, Stock = 4 } });
        // The client talks only to the first port; the second is just passed on to IniciarAsync.
        int http = PuertoLibre();
        await _servidor.IniciarAsync(http, PuertoLibre());
        _cliente = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{http}") };
    }

    public async Task DisposeAsync()
    {
        _cliente.Dispose();
        await _servidor.DetenerAsync();
        Assert.False(_servidor.EstaCorriendo);
    }

    [Fact]
    public async Task SirveLaPaginaYBuscaProductos()
    {
        Assert.True(_servidor.EstaCorriendo);
        Assert.Contains("<html", await _cliente.GetStringAsync("/"));
        // The lowercase query "jabon" finds "Jabon de barra", so the search ignores case, and the
        // JSON field names come back in camel case.
        var lista = await _cliente.GetFromJsonAsync<JsonElement>("/api/productos?q=jabon");
        Assert.Equal("Jabon de barra", lista[0].GetProperty("nombre").GetString());
    }

    [Fact]
    public async Task StockSeSumaYSeFijaSinBajarDeCero()
    {
        // Adding with sumar: a stock of 4 plus 6 gives 10.
        var r = await _cliente.PostAsJsonAsync("/api/stock", new { codigo = "750100", cantidad = 6, sumar = true });
        Assert.Equal(10m, (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("stock").GetDecimal());
        // "1" is the product's Id, not its code, yet the call still reaches it; setting -3 leaves
        // the stock at 0 rather than below.
        await _cliente.PostAsJsonAsync("/api/stock", new { codigo = "1", cantidad = -3, sumar = false });
        Assert.Equal(0m, ProductoDB.Load().Single().Stock);
    }

    [Fact]
    public async Task VerEnInventarioDiceSiElCodigoExiste()
    {
        var existe = await (await _cliente.PostAsJsonAsync("/api/inventario", new { codigo = "750100" })).Content.ReadFromJsonAsync<JsonElement>();
        var nuevo = await (await _cliente.PostAsJsonAsync("/api/inventario", new { codigo = "111" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(existe.GetProperty("existe").GetBoolean());
        Assert.False(nuevo.GetProperty("existe").GetBoolean());
    }
}
