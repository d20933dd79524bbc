/*
 * Checks two checkout rules through the data layer: a product added on the fly is saved and found
 * again by its code, and a credit sale is refused once it would pass the debtor's credit limit.
 */
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Xunit;

namespace Punto_de_Venta.Tests;

/// <summary>What the checkout does through the WPF-free classes it calls.</summary>
public class CobroTests : BaseDatosTemporal
{
    [Fact]
    public void ProductoAgregadoRapidoSeGuardaYSeEncuentraPorSuCodigo()
    {
        var rapido = new Producto { Id = ProductoDB.ObtenerSiguienteId(), Codigo = "999001", Nombre = "Temporal", Categoria = "Articulos Varios", Costo = 8m, Ganancia = 4m, Precio = 12m, Stock = 0m };
        ProductoDB.Save(new[] { rapido });
        Assert.Equal("Temporal", ProductoDB.BuscarPorCodigoOId("999001").Nombre);
    }

    [Fact]
    public void VentaFiadaSeRechazaPasadoElLimiteDelDeudor()
    {
        var deudor = new Deudor { Nombre = "Luis", MontoOriginal = 300m, TotalAbonado = 100m, LimiteCredito = 250m };
        PrestamoDB.Save(new[] { deudor });
        var leido = PrestamoDB.Load().Single();

        // The debtor owes 300 − 100 = 200 against a limit of 250, which leaves 50 of credit. A
        // sale of 50 fits, and 50.01 goes over.
        Assert.False(leido.ExcederiaLimite(50m));
        Assert.True(leido.ExcederiaLimite(50.01m));
        Assert.Equal(50m, leido.CreditoDisponible);
        // A debtor with no LimiteCredito set is not over the limit even with 10,000 owed.
        Assert.False(new Deudor { Nombre = "Sin limite", MontoOriginal = 10_000m }.ExcederiaLimite(1_000m));
    }
}
