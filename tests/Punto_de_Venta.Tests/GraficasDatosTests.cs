/*
 * Exercises the reads behind the statistics view and the cash-cut ticket. Sales, cash cuts and
 * cash movements are stored at day offsets from noon today and read back by date range and by
 * shift. The ticket test checks the totals, the difference and the ticket width.
 */
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Xunit;

namespace Punto_de_Venta.Tests;

/// <summary>The reads the statistics view rests on: by date range and by shift; and the shift print.</summary>
public class GraficasDatosTests : BaseDatosTemporal
{
    /// <summary>
    /// Noon keeps every whole-day offset well inside its calendar day.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today.AddHours(12);

    [Fact]
    public void VentasPorRangoIncluyenLasAbiertasSoloSiSePide()
    {
        VentaDB.Insert(new Venta { FechaHora = Hoy.AddDays(-10), Total = 10m, Estado = "Cerrada" });
        VentaDB.Insert(new Venta { FechaHora = Hoy.AddDays(-9), Total = 20m, Estado = "Abierta" });
        VentaDB.Insert(new Venta { FechaHora = Hoy, Total = 30m, Estado = "Cerrada" });

        // The closed sale from 10 days ago falls outside a range that starts 6 days back, so only
        // today's 30 remains.
        var semana = VentaDB.LoadPorRangoFechas(Hoy.AddDays(-6), Hoy, 5000, incluirAbiertas: false);
        Assert.Equal(new[] { 30m }, semana.Select(v => v.Total));
        var conAbiertas = VentaDB.LoadPorRangoFechas(Hoy.AddDays(-6), Hoy, 5000, incluirAbiertas: true);
        // The open sale from 9 days ago is returned even though it falls outside the 6-day range,
        // so with incluirAbiertas the open sales come back whatever their date.
        Assert.Equal(new[] { 20m, 30m }, conAbiertas.Select(v => v.Total).OrderBy(t => t));
    }

    [Fact]
    public void CortesYMovimientosPorRangoYPorTurno()
    {
        CorteCajaDB.Save(new[] { new CorteCaja { Id = 1, FechaHora = Hoy.AddDays(-30), Estado = "Cerrado", FondoInicial = 100m } });
        // Opening the shift with 200 stores a "Fondo" movement, and the 50 taken out adds a
        // "Salida" movement. The two are checked below.
        var turno = TurnoCajaManager.AbrirTurno(200m);
        TurnoCajaManager.RegistrarMovimientoEfectivo("Salida", 50m, "Gas");

        // The range (Hoy, Hoy) finds the shift opened at the current time, so the range covers
        // whole days.
        var cortes = CorteCajaDB.LoadPorRangoFechas(Hoy, Hoy);
        Assert.Equal(new[] { turno.Id }, cortes.Select(c => c.Id));
        Assert.Equal(2, CorteCajaDB.LoadPorRangoFechas(Hoy.AddDays(-31), Hoy).Count);

        // A shift stored by an older version with a day-first date keeps its day.
        using (var conn = DatabaseHelper.GetConnection())
        using (var cmd = conn.CreateCommand())
        {
            // The row is inserted through raw SQL so that its date is stored as day/month text.
            cmd.CommandText = "INSERT INTO CortesCaja (Id, FechaHora, FondoInicial) VALUES (50, '05/03/2024 10:00:00', 0)";
            cmd.ExecuteNonQuery();
        }
        var marzo5 = new DateTime(2024, 3, 5);
        // '05/03/2024' has to be read as 5 March at 10:00, not as 3 May.
        Assert.Equal(marzo5.AddHours(10), CorteCajaDB.LoadPorRangoFechas(marzo5, marzo5).Single(c => c.Id == 50).FechaHora);

        var movimientos = MovimientoCajaDB.LoadPorRangoFechas(Hoy, Hoy);
        Assert.Equal(new[] { "Fondo", "Salida" }, movimientos.Select(m => m.Tipo));
        // Without a shift id, today's movements fall outside a range that ends yesterday.
        Assert.Empty(MovimientoCajaDB.LoadPorRangoFechas(Hoy.AddDays(-5), Hoy.AddDays(-1)));
        // With the shift's id, both of its movements come back even though the dates exclude them.
        Assert.Equal(2, MovimientoCajaDB.LoadPorRangoFechas(Hoy.AddDays(-5), Hoy.AddDays(-1), turno.Id).Count);
        Assert.Equal(50m, MovimientoCajaDB.LoadPorCorteCajaId(turno.Id).Single(m => m.Tipo == "Salida").Monto);
    }

    [Fact]
    public void TicketDelCorteLlevaTotalesYDiferencia()
    {
        // 500 + 1200 + 100 − 300 gives the 1500 expected, and 1490 counted leaves a difference of
        // −10.
        var corte = new CorteCaja { Id = 7, Estado = "Cerrado", FondoInicial = 500m, VentasEfectivo = 1200m, EntradasEfectivo = 100m, SalidasEfectivo = 300m, TotalEsperado = 1500m, TotalContado = 1490m, FechaHoraCierre = Hoy };
        var texto = TicketService.GenerarTextoCorteCaja(corte, new AppConfig { NombreNegocio = "Tienda", AnchoTicketCaracteres = 32 });

        Assert.Contains("Turno: #7", texto);
        Assert.Contains("$1,500.00", texto);
        Assert.Contains("-$10.00", texto);
        // Every line must fit the 32-character width from the config, not counting a trailing \r.
        Assert.All(texto.Split('\n'), l => Assert.True(l.TrimEnd('\r').Length <= 32, l));
    }
}
