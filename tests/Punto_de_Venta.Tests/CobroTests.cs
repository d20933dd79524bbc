using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Xunit;

namespace Punto_de_Venta.Tests;

/// <summary>What the checkout does through the WPF-free classes it calls.</summary>
public class CobroTests : BaseDatosTemporal
{
    [Fact]
    public void ProductoAgregadoRapidoSeGuardaYSeVende()
    {
        var rapido = new Producto { Id = ProductoDB.ObtenerSiguienteId(), Codigo = "999001", Nombre = "Temporal", Categoria = "Articulos Varios", Costo = 8m, Ganancia = 4m, Precio = 12m, Stock = 0m };
        ProductoDB.Save(new[] { rapido });
        Assert.Equal("Temporal", ProductoDB.BuscarPorCodigoOId("999001").Nombre);

        var venta = new Venta { Total = 24m, PagoCon = 50m, PagoEfectivo = 50m, MetodoPago = "Efectivo", Productos = { new DetalleVenta { ProductoId = rapido.Id, Nombre = rapido.Nombre, Cantidad = 2m, Precio = 12m, Costo = 8m, Ganancia = 4m } } };
        VentaDB.RegistrarVentaConStock(venta, new[] { rapido });

        var guardada = VentaDB.Load().Single();
        Assert.Equal(26m, guardada.Cambio);
        Assert.Equal(8m, guardada.GananciaTotal);
        Assert.Equal(0m, ProductoDB.Load().Single().Stock);
    }

    [Fact]
    public void VentaFiadaSeRechazaPasadoElLimiteDelDeudor()
    {
        var deudor = new Deudor { Nombre = "Luis", MontoOriginal = 300m, TotalAbonado = 100m, LimiteCredito = 250m };
        PrestamoDB.Save(new[] { deudor });
        var leido = PrestamoDB.Load().Single();

        Assert.False(leido.ExcederiaLimite(50m));
        Assert.True(leido.ExcederiaLimite(50.01m));
        Assert.Equal(50m, leido.CreditoDisponible);
        Assert.False(new Deudor { Nombre = "Sin limite", MontoOriginal = 10_000m }.ExcederiaLimite(1_000m));
    }
}
