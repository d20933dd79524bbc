/*
 * Runs the data jobs behind the views against the temporary database: sales and their cancellation
 * with stock, debtor payments tied to an open cash shift, interest over elapsed periods,
 * promotions, products, restock batches, label bytes and the notebook. Most tests write through a
 * store class and read back through it, so the checks cover what was persisted. The interest test
 * checks the in-memory Deudor alone.
 */
using System.Text;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Xunit;

namespace Punto_de_Venta.Tests;

/// <summary>The WPF-free part of the history, inventory, debtors, promotions, labels and notebook jobs.</summary>
public class VistasDatosTests : BaseDatosTemporal
{
    [Fact]
    public void VentaCanceladaDevuelveSuStockUnaSolaVez()
    {
        var p = new Producto { Id = 1, Codigo = "1", Nombre = "Leche", Precio = 25m, Stock = 10m };
        ProductoDB.Save(new[] { p });
        var venta = new Venta { Total = 75m, PagoCon = 75m, MetodoPago = "Efectivo", Productos = { new DetalleVenta { ProductoId = 1, Nombre = "Leche", Cantidad = 3m, Precio = 25m } } };
        // Registering the sale takes 3 of the 10 units in stock; the cancel calls find the sale by
        // venta.Id.
        VentaDB.RegistrarVentaConStock(venta, new[] { p });

        // An empty product list is passed, yet stock returns to 10, so the restock does not depend
        // on that list.
        VentaDB.CancelarVentaConStock(venta.Id, Array.Empty<Producto>());

        Assert.Equal(10m, ProductoDB.Load().Single().Stock);
        Assert.Equal("Cancelada", VentaDB.Load().Single().Estado);
        // A second cancel of the same sale throws and stock stays at 10, so the 3 units come back
        // only once.
        Assert.Throws<InvalidOperationException>(() => VentaDB.CancelarVentaConStock(venta.Id, Array.Empty<Producto>()));
        Assert.Equal(10m, ProductoDB.Load().Single().Stock);
    }

    [Fact]
    public void AbonoDeDeudorQuedaEnUnaTransaccionConSuMovimientoYSuVenta()
    {
        var deudor = new Deudor { Nombre = "Rosa", MontoOriginal = 500m };
        PrestamoDB.Save(new[] { deudor });
        var abonoVenta = new Venta { Total = 200m, PagoCon = 200m, PagoEfectivo = 200m, Estado = "Abono", MetodoPago = "Efectivo", Productos = { new DetalleVenta { Nombre = "Abono Rosa", Cantidad = 1m, Precio = 200m } } };
        deudor.TotalAbonado += 200m;
        deudor.Abonos.Add(new Abono { Monto = 200m });

        // With no cash shift open the payment is refused and nothing is stored: the saved total
        // paid stays 0 even though the object in memory already shows 200.
        Assert.Throws<InvalidOperationException>(() => PrestamoDB.RegistrarAbonoAtomico(new[] { deudor }, "Entrada", 200m, "Abono Rosa", abonoVenta));
        Assert.Equal(0m, PrestamoDB.Load().Single().TotalAbonado);

        var turno = TurnoCajaManager.AbrirTurno(100m);
        PrestamoDB.RegistrarAbonoAtomico(new[] { deudor }, "Entrada", 200m, "Abono Rosa", abonoVenta);

        var leido = PrestamoDB.Load().Single();
        Assert.Equal((200m, 300m), (leido.TotalAbonado, leido.SaldoRestante));
        Assert.Single(leido.Abonos);
        // The shift expects 100 opening cash plus the 200 cash payment, which is 300, and the
        // payment sale is linked to that shift's Id.
        Assert.Equal(300m, TurnoCajaManager.ObtenerTurnoActivo().TotalEsperado);
        var venta = VentaDB.Load().Single();
        Assert.Equal(("Abono", turno.Id), (venta.Estado, venta.CorteCajaId));
    }

    [Fact]
    public void InteresSeCobraPorPeriodosTranscurridos()
    {
        var semanal = new Deudor { MontoOriginal = 1000m, TotalAbonado = 400m, TieneInteres = true, PorcentajeInteres = 5m, TipoInteres = "PorcentajeSaldo", FrecuenciaInteres = "Semanal", FechaInicioInteres = DateTime.Now.AddDays(-20) };
        // Twenty days of weekly interest is 2 whole periods; 5% of the 600 still owed is 30 each,
        // so 60, and the balance is 1000 - 400 + 60 = 660.
        Assert.Equal(2, semanal.PeriodosInteresTranscurridos);
        Assert.Equal(60m, semanal.InteresCalculado);
        Assert.Equal(660m, semanal.SaldoRestante);

        var fijo = new Deudor { MontoOriginal = 100m, TieneInteres = true, PorcentajeInteres = 15m, TipoInteres = "MontoFijo", FrecuenciaInteres = "Unico", FechaInicioInteres = DateTime.Now };
        Assert.Equal(15m, fijo.InteresCalculado);

        semanal.ConsolidarInteresYReiniciarPeriodo();
        // Consolidating moves the 60 into InteresAcumulado and restarts the period count at 0.
        Assert.Equal((60m, 0), (semanal.InteresAcumulado, semanal.PeriodosInteresTranscurridos));
    }

    /// <summary>A payment folds the earned interest in first (as Prestamos does), so it lowers the balance by itself only.</summary>
    [Fact]
    public void AbonoNoRevaluaElInteresGanadoYElUnicoSeCobraUnaVez()
    {
        var deudor = new Deudor { Nombre = "Ana", MontoOriginal = 1000m, TieneInteres = true, PorcentajeInteres = 10m, TipoInteres = "PorcentajeSaldo", FrecuenciaInteres = "Mensual", FechaInicioInteres = DateTime.Now.AddMonths(-2).AddDays(-1) };
        // Two whole months at 10% of 1000 add 100 each, 1200 in all; the second month is not
        // charged on the first month's interest, which would give 1210.
        Assert.Equal(1200m, deudor.SaldoRestante);
        deudor.ConsolidarInteresYReiniciarPeriodo();
        deudor.TotalAbonado += 600m;
        PrestamoDB.Save(new[] { deudor });
        // Because interest was consolidated before the 600 payment, the stored balance is 1200 -
        // 600 = 600.
        Assert.Equal(600m, PrestamoDB.Load().Single().SaldoRestante);

        var unico = new Deudor { MontoOriginal = 1000m, TieneInteres = true, PorcentajeInteres = 10m, TipoInteres = "PorcentajeSaldo", FrecuenciaInteres = "Unico" };
        unico.ConsolidarInteresYReiniciarPeriodo();
        unico.PorcentajeInteres = 5m;
        unico.ConsolidarInteresYReiniciarPeriodo();
        // Only the first consolidation charges the one-time 10%; the second, at 5%, adds nothing,
        // so 1000 + 100 = 1100.
        Assert.Equal(1100m, unico.SaldoRestante);
    }

    [Fact]
    public void PromocionSeGuardaActivaDesactivaBorraYVence()
    {
        var promo = new Promocion { Nombre = "2x30", Tipo = TipoPromocion.Volumen, ProductoIdPrincipal = 1, CantidadMinima = 2, PrecioEspecial = 30m };
        Assert.True(PromocionDbStore.Save(promo, out _));
        Assert.True(promo.Id > 0);

        promo.Activa = false;
        Assert.True(PromocionDbStore.Update(promo, out _));
        Assert.False(PromocionDbStore.LoadAll().Single().Activa);

        var vencida = new Promocion { Nombre = "Ayer", Tipo = TipoPromocion.Mayoreo, ProductoIdPrincipal = 2, CantidadMinima = 3, PrecioEspecial = 9m, FechaFin = DateTime.Today.AddDays(-1) };
        PromocionDbStore.Save(vencida, out _);
        // A promotion whose end date was yesterday is loaded as inactive.
        Assert.False(PromocionDbStore.LoadAll().Single(p => p.Nombre == "Ayer").Activa);

        Assert.True(PromocionDbStore.Delete(promo.Id));
        // Deleting an Id that is already gone returns false.
        Assert.False(PromocionDbStore.Delete(promo.Id));
        Assert.Single(PromocionDbStore.LoadAll());
    }

    [Fact]
    public void ProductoSeGuardaSeBorraYDaElSiguienteId()
    {
        Assert.Equal(1, ProductoDB.ObtenerSiguienteId());
        ProductoDB.Save(new[] { new Producto { Id = 1, Codigo = "A1", Nombre = "Uno" }, new Producto { Id = 5, Codigo = "A5", Nombre = "Cinco" } });
        // The next Id is the highest Id plus one: 1 when empty, 6 with Ids 1 and 5, and 2 after 5
        // is deleted.
        Assert.Equal(6, ProductoDB.ObtenerSiguienteId());
        Assert.True(ProductoDB.ExisteCodigo("A5"));
        // excluirId leaves that product out, so a product's own code does not count as taken when
        // it is checked against itself.
        Assert.False(ProductoDB.ExisteCodigo("A5", excluirId: 5));

        ProductoDB.Delete(5);
        Assert.Equal(new[] { "Uno" }, ProductoDB.Load().Select(p => p.Nombre));
        Assert.Equal(2, ProductoDB.ObtenerSiguienteId());
    }

    [Fact]
    public void LoteDeResurtidoSeGuardaYSeLee()
    {
        LoteDB.Save(new[] { new LoteRestock { Nombre = "Lunes", Proveedor = "Lala", Articulos = { new LoteItem { Codigo = "1", Nombre = "Leche", Cantidad = 12m } } } });
        var lote = LoteDB.Load().Single();
        Assert.Equal(("Lunes", "Lala", 12m), (lote.Nombre, lote.Proveedor, lote.Articulos.Single().Cantidad));
    }

    [Fact]
    public void EtiquetaLlevaCodigoDeBarrasPrecioYCopias()
    {
        var una = EtiquetaPrinter.GenerarBytesEtiqueta("Abarrotes", "Jabon de barra", "7501{2", 15.5m);
        var texto = Encoding.Latin1.GetString(una);
        // Going by the assertion, the barcode is written after a "{B" prefix and its brace is
        // doubled; the price goes out with two decimals.
        Assert.Contains("{B7501{{2", texto);
        Assert.Contains("15.50", texto);
        Assert.Contains("Jabon de barra", texto);
        // Three copies must come to at least three single labels minus 8 bytes.
        Assert.True(EtiquetaPrinter.GenerarBytesEtiqueta("Abarrotes", "Jabon de barra", "7501{2", 15.5m, 3).Length >= 3 * una.Length - 8);
        // A barcode made of Ñ characters is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => EtiquetaPrinter.GenerarBytesEtiqueta("A", "B", "ÑÑ", 1m));
    }

    [Fact]
    public void NotaDeLibretaSeGuardaYSeBorra()
    {
        var bienvenida = LibretaDB.CargarTodos();
        // A fresh database already holds one note.
        Assert.Single(bienvenida);

        int id = LibretaDB.Guardar(new NotaContacto { Titulo = "Plomero", Telefono = "5512345678", Contenido = "Viene los martes" });
        Assert.Contains(LibretaDB.CargarTodos(), n => n.Id == id && n.Telefono == "5512345678");

        LibretaDB.Eliminar(id);
        Assert.DoesNotContain(LibretaDB.CargarTodos(), n => n.Id == id);
    }
}
