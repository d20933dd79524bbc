/*
 * Exercises the point-of-sale core against a real SQLite database provided through the
 * BaseDatosTemporal base class; the schema test expects the tables to exist before it creates
 * anything. Each test builds products, carts or sales in memory, stores them through the static DB
 * and manager classes, then reloads them to check stock, shift links, debts, promotion discounts,
 * held sales, PIN hashing, schema upgrade, ticket text, scale parsing and the licence gate. Inside
 * a test the order matters: a shift must be open before a sale is registered, or the sale cannot
 * be linked to it.
 */
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Xunit;

namespace Punto_de_Venta.Tests;

/// <summary>The jobs that the data layer carries: sales, credit, shifts, promotions, held sales.</summary>
public class NucleoTests : BaseDatosTemporal
{
    /// <summary>
    /// Cost and profit are each half the price, so Costo plus Ganancia equals Precio; a price of 20
    /// gives 10 and 10.
    /// </summary>
    private static Producto NuevoProducto(int id, decimal precio, decimal stock) =>
        new() { Id = id, Codigo = "C" + id, Nombre = "Producto " + id, Categoria = "General", Costo = precio / 2, Ganancia = precio / 2, Precio = precio, Stock = stock };

    private static DetalleVenta Linea(Producto p, decimal cantidad) =>
        new() { ProductoId = p.Id, Nombre = p.Nombre, Categoria = p.Categoria, Cantidad = cantidad, Costo = p.Costo, Ganancia = p.Ganancia, Precio = p.Precio };

    [Fact]
    public void VentaMixtaPagadaBajaStockYQuedaEnElTurnoAbierto()
    {
        var refresco = NuevoProducto(1, 20m, 10m);
        ProductoDB.Save(new[] { refresco });
        var turno = TurnoCajaManager.AbrirTurno(500m);

        var venta = new Venta { Total = 60m, MetodoPago = "Mixto", PagoEfectivo = 40m, PagoTarjeta = 20m, PagoCon = 60m, Productos = { Linea(refresco, 3m) } };
        // The product list is the source for the stock change: 10 minus 3 sold leaves 7.
        VentaDB.RegistrarVentaConStock(venta, new[] { refresco });

        Assert.Equal(7m, ProductoDB.Load().Single().Stock);
        var guardada = VentaDB.Load().Single();
        Assert.Equal(turno.Id, guardada.CorteCajaId);
        Assert.Equal(40m, guardada.PagoEfectivo);
        Assert.Equal(20m, guardada.PagoTarjeta);
        Assert.Single(guardada.Productos);
        // 3 units times a per-unit Ganancia of 10 (half of the price 20) gives 30.
        Assert.Equal(30m, guardada.GananciaTotal);
    }

    [Fact]
    public void VentaFiadaCreaYLuegoAumentaAlDeudor()
    {
        var pan = NuevoProducto(2, 10m, 5m);
        ProductoDB.Save(new[] { pan });
        // MontoOriginal already holds the 30 owed from the first sale.
        var deudor = new Deudor { Id = 1, Nombre = "Pedro", MontoOriginal = 30m, Concepto = "Fiado" };

        VentaDB.RegistrarFiadoConStock(new Venta { Total = 30m, Estado = "Fiado", MetodoPago = "Fiado", Productos = { Linea(pan, 3m) } }, new[] { pan }, new[] { deudor });
        // The caller raises the debt itself before the second call, and the single stored debtor
        // of 50 shows that the second save updates the debtor instead of adding a new one.
        deudor.MontoOriginal += 20m;
        VentaDB.RegistrarFiadoConStock(new Venta { Total = 20m, Estado = "Fiado", MetodoPago = "Fiado", Productos = { Linea(pan, 2m) } }, new[] { pan }, new[] { deudor });

        var guardado = PrestamoDB.Load().Single();
        Assert.Equal(50m, guardado.MontoOriginal);
        // 5 in stock, minus 3 and then 2, leaves 0.
        Assert.Equal(0m, ProductoDB.Load().Single().Stock);
        Assert.Equal(2, VentaDB.Load().Count(v => v.Estado == "Fiado"));
    }

    [Fact]
    public void TurnoAbiertoConMovimientosSeCierraConElConteo()
    {
        var turno = TurnoCajaManager.AbrirTurno(500m);
        TurnoCajaManager.RegistrarMovimientoEfectivo("Entrada", 100m, "Cambio del banco");
        TurnoCajaManager.RegistrarMovimientoEfectivo("Salida", 30m, "Hielo");
        // A sale with no lines moves only cash, not stock.
        VentaDB.RegistrarVentaConStock(new Venta { Total = 200m, PagoCon = 200m, PagoEfectivo = 200m, MetodoPago = "Efectivo" }, Array.Empty<Producto>());

        // Expected cash is 500 opening + 100 in − 30 out + 200 cash sale = 770, so a count of 760
        // gives a difference of −10.
        TurnoCajaManager.CerrarTurno(TurnoCajaManager.ObtenerTurnoActivo(), 760m, "Sin novedad", 0m);

        Assert.Null(TurnoCajaManager.ObtenerTurnoActivo());
        var cerrado = CorteCajaDB.Load().Single(c => c.Id == turno.Id);
        Assert.Equal("Cerrado", cerrado.Estado);
        Assert.Equal(770m, cerrado.TotalEsperado);
        Assert.Equal(-10m, cerrado.Diferencia);
        // Closing the shift also marks its sales as "Cerrada".
        Assert.Equal("Cerrada", VentaDB.Load().Single().Estado);
        // With no active shift left, a cash movement must be refused.
        Assert.Throws<InvalidOperationException>(() => TurnoCajaManager.RegistrarMovimientoEfectivo("Entrada", 1m, "caja cerrada"));
    }

    [Fact]
    public void PromocionDeVolumenYComboSeAplicanAlCarrito()
    {
        var carrito = new List<ItemCarrito>
        {
            new() { ProductoId = 1, Nombre = "Jabon", Precio = 15m, Cantidad = 7m },
            new() { ProductoId = 2, Nombre = "Torta", Precio = 40m, Cantidad = 1m },
            new() { ProductoId = 3, Nombre = "Refresco", Precio = 20m, Cantidad = 1m },
        };
        var promociones = new List<Promocion>
        {
            new() { Nombre = "3x40", Tipo = TipoPromocion.Volumen, ProductoIdPrincipal = 1, CantidadMinima = 3, PrecioEspecial = 40m },
            new() { Nombre = "Combo", Tipo = TipoPromocion.Combo, ProductoIdPrincipal = 2, ProductoIdSecundario = 3, PrecioComboTotal = 50m },
            new() { Nombre = "Vencida", Tipo = TipoPromocion.Volumen, ProductoIdPrincipal = 1, CantidadMinima = 1, PrecioEspecial = 1m, FechaFin = DateTime.Today.AddDays(-1) },
        };

        var resultado = PromocionEngine.Evaluar(carrito, promociones);

        // Two blocks of three soaps save 5 each; the combo saves 10; the expired one is ignored.
        Assert.Equal(20m, resultado.DescuentoTotal);
        // Two soap blocks and the combo give three discounts but only two promotions, so the count
        // is per rule, not per block.
        Assert.Equal(2, resultado.PromocionesAplicadasCount);
    }

    [Fact]
    public void VentaEnEsperaSeGuardaYSeLeeConSusArticulos()
    {
        var espera = new VentaEnEspera { Identificador = "Mesa 3", TotalNeto = 45m, TotalItems = 3m, Items = { new ItemCarrito { ProductoId = 9, Nombre = "Cafe", Precio = 15m, Cantidad = 3m } } };
        // The returned id is the key later used to compare with the reloaded row and to delete it.
        int id = VentaEnEsperaDB.Save(espera);

        var leida = VentaEnEsperaDB.Load().Single();
        Assert.Equal(id, leida.Id);
        Assert.Equal("Mesa 3", leida.Identificador);
        Assert.Equal(3m, leida.Items.Single().Cantidad);

        VentaEnEsperaDB.Delete(id);
        Assert.Empty(VentaEnEsperaDB.Load());
    }

    [Fact]
    public void PinAntiguoSeAceptaYSeGuardaConPbkdf2()
    {
        var config = AppConfig.Load(true);
        Assert.Empty(config.PinAdminHash);
        // The stored value is a plain SHA-256 hash; a successful check rewrites it in PBKDF2 form,
        // even after a failed attempt.
        config.PinAdminHash = AppConfig.CalcularSha256("2468");

        Assert.False(config.ValidarPin("1357"));
        Assert.True(config.ValidarPin("2468"));
        Assert.StartsWith("PBKDF2$", config.PinAdminHash);

        // Clearing the cache and reloading proves that the PBKDF2 upgrade was saved, not only
        // changed in memory.
        AppConfig.InvalidarCache();
        var releida = AppConfig.Load(true);
        Assert.StartsWith("PBKDF2$", releida.PinAdminHash);
        Assert.True(releida.ValidarPin("2468"));
        Assert.False(releida.ValidarPin("2469"));
    }

    [Fact]
    public void EsquemaSeCreaEnBaseNuevaYSeActualizaEnUnaAntigua()
    {
        using (var conn = DatabaseHelper.GetConnection())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Productos','Ventas','VentasDetalle','MovimientosCaja','Deudores','Abonos','CortesCaja','Promociones','VentasEnEspera','NotasContactos');";
            // The list names ten tables, so a count of 10 means every one of them exists.
            Assert.Equal(10L, (long)cmd.ExecuteScalar());
        }

        // The next connection is expected to open antigua.db, a second database in which an
        // old-style Ventas table is created before initialization.
        Environment.SetEnvironmentVariable("POS_DB_NAME", "antigua.db");
        using (var conn = DatabaseHelper.GetConnection())
        using (var cmd = conn.CreateCommand())
        {
            // An older version kept a sale's products only as a summary, with no detail rows.
            cmd.CommandText = "CREATE TABLE Ventas (Id INTEGER PRIMARY KEY, FechaHora TEXT NOT NULL, Total REAL NOT NULL, PagoCon REAL NOT NULL, Cambio REAL NOT NULL, ProductosResumen TEXT, CantidadTotal REAL); INSERT INTO Ventas VALUES (1, '2024-01-01T10:00:00', 99, 100, 1, 'Leche x3', 3);";
            cmd.ExecuteNonQuery();
        }
        // Initialization has to upgrade the existing table. The asserts show the new columns
        // default to "Efectivo" and "Completada", while the old summary and quantity are kept.
        DatabaseHelper.InicializarBaseDeDatos();

        var venta = VentaDB.Load().Single();
        Assert.Equal(99m, venta.Total);
        Assert.Equal("Efectivo", venta.MetodoPago);
        Assert.Equal("Completada", venta.Estado);
        Assert.Equal(("Leche x3", 3m), (venta.ProductosResumen, venta.CantidadTotal));
        // A range that starts and ends on the same date still returns the 10:00 sale, so the end
        // day is inclusive.
        var delDia = VentaDB.LoadPorRangoFechas(new DateTime(2024, 1, 1), new DateTime(2024, 1, 1)).Single();
        Assert.Equal(("Leche x3", 3m), (delDia.ProductosResumen, delDia.CantidadTotal));
    }

    [Fact]
    public void TicketLlevaNegocioArticulosYTotales()
    {
        var config = new AppConfig { NombreNegocio = "Abarrotes Lupita", AnchoTicketCaracteres = 32 };
        var venta = new Venta { Id = 15, Total = 55m, PagoCon = 100m, MetodoPago = "Efectivo" };
        var items = new[] { new DetalleVenta { Nombre = "Leche", Cantidad = 2m, Precio = 27.5m } };

        // 100 paid minus the 55 total leaves the 45 that must appear in the text.
        var texto = TicketService.GenerarTextoTicket(venta, items, 100m, 45m, config);

        Assert.Contains("Abarrotes Lupita", texto);
        Assert.Contains("#15", texto);
        Assert.Contains("Leche", texto);
        Assert.Contains("55.00", texto);
        Assert.Contains("45.00", texto);
        // Each line, once a trailing carriage return is stripped, must fit the configured 32
        // characters.
        Assert.All(texto.Split('\n'), l => Assert.True(l.TrimEnd('\r').Length <= 32, l));
    }

    [Theory]
    [InlineData("ST,GS,+  1.250kg\r\n", 1.25)]
    [InlineData("  750 g\r\n", 0.75)]
    public void PesoSeLeeDeLaTramaDeLaBascula(string trama, decimal esperado)
    {
        // The junk line comes before the frame, so the parser must pick the last complete frame:
        // 1.250kg gives 1.25, and 750 g becomes 0.75 kg.
        Assert.True(BasculaService.IntentarExtraerUltimaTramaCompletaValida("basura" + "\r\n" + trama, true, null, out var peso));
        Assert.Equal(esperado, peso);
        // A frame with no line ending is incomplete and gives no weight.
        Assert.False(BasculaService.IntentarExtraerUltimaTramaCompletaValida("ST,GS,+ 1.2", false, null, out _));
        // A negative reading after taring is no weight, and "GS" (gross) is no gram sign.
        Assert.False(BasculaService.IntentarExtraerUltimaTramaCompletaValida("ST,GS,-  1.250kg\r\n", false, null, out _));
        Assert.True(BasculaService.IntentarExtraerUltimaTramaCompletaValida("ST,GS,+  2.000lb\r\n", false, null, out var libras));
        // 2 pounds times 0.4536 kg per pound is about 0.907 kg, rounded to three decimals.
        Assert.Equal(0.907m, libras);
    }

    [Fact]
    public async Task LicenciaSinServidorQueConfirmeNoEsPremium()
    {
        // With no server confirming the licence, the app is not premium, so the text-generation
        // call is refused with a message that mentions Premium.
        Assert.False(await LicenciaService.VerificarEnNubeAsync());
        Assert.False(LicenciaService.EsPremium());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => GeminiService.GenerarJsonTextoAsync("sistema", "hola"));
        Assert.Contains("Premium", ex.Message);
    }
}
