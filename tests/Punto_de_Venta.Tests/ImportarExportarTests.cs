/*
 * Checks product import and each export by reading the files back. The xlsx and csv templates each
 * import as one product. A mixed CSV is previewed in each import mode and then confirmed. The free
 * plan stops at 400 products. Each xlsx or csv export is read back with LeerFilasCrudas. A preview
 * only counts and classifies the rows, and ConfirmarImportacion writes what a preview decided.
 */
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Xunit;

namespace Punto_de_Venta.Tests;

public class ImportarExportarTests : BaseDatosTemporal
{
    private string Ruta(string nombre) => Path.Combine(Carpeta, nombre);

    [Theory]
    [InlineData(".xlsx")]
    [InlineData(".csv")]
    public void PlantillaSeImportaDeVuelta(string extension)
    {
        var ruta = Ruta("plantilla" + extension);
        if (extension == ".xlsx") ImportarExportarService.GenerarPlantillaProductosXlsx(ruta);
        else ImportarExportarService.GenerarPlantillaProductosCsv(ruta);

        var preview = ImportarExportarService.PrevisualizarImportacion(ruta, false, ModoImportacion.CrearYActualizar);
        Assert.Empty(preview.Errores);
        var resultado = ImportarExportarService.ConfirmarImportacion(preview);

        // The template holds one sample product, which imports as a new row.
        Assert.Equal(1, resultado.Creados);
        var producto = ProductoDB.Load().Single();
        Assert.Equal("Refresco 600 ml", producto.Nombre);
        Assert.Equal(18m, producto.Precio);
        Assert.Equal(24m, producto.Stock);
    }

    private string ArchivoMixto()
    {
        // Azucar already exists with code 100, stock 4 and price 30, so the file's row for it is
        // an update.
        ProductoDB.Save(new[] { new Producto { Id = 1, Codigo = "100", Nombre = "Azucar", Categoria = "Abarrotes", Costo = 20, Precio = 30, Ganancia = 10, Stock = 4 } });
        var ruta = Ruta("lista.csv");
        // The header uses an accent and mixed case. Row 2 updates Azucar with the comma-decimal
        // price "32,50". Row 3 creates Frijol. Row 4 repeats code 200. Row 5 has no code and a
        // zero price. Row 6 has the price "caro". Row 7 is empty.
        File.WriteAllLines(ruta, new[]
        {
            "Código,NOMBRE,Precio,Costo,Stock",
            "100,Azucar,\"32,50\",21,6",
            "200,Frijol,25,18,10",
            "200,Frijol repetido,25,18,10",
            ",Sin precio,0,0,1",
            "300,Arroz,caro,10,1",
            ",,,,",
        });
        return ruta;
    }

    [Fact]
    public void ArchivoConFilasBuenasRepetidasYMalasEnCadaModo()
    {
        var ruta = ArchivoMixto();

        var actualizar = ImportarExportarService.PrevisualizarImportacion(ruta, true, ModoImportacion.CrearYActualizar);
        // One product is created (Frijol), one updated (Azucar), none skipped and three rejected
        // (rows 4 to 6). The empty row 7 is not counted.
        Assert.Equal((1, 1, 0, 3), (actualizar.Creados, actualizar.Actualizados, actualizar.Omitidos, actualizar.Rechazados));
        Assert.Equal(3, actualizar.Errores.Count);
        // Row numbers count the header as row 1, so row 4 is the repeated code 200.
        Assert.Contains(actualizar.Filas, f => f.NumeroFila == 4 && f.Estado == "Rechazado");
        Assert.Contains(actualizar.Filas, f => f.NumeroFila == 6 && f.Detalle.Contains("Precio"));

        var soloNuevos = ImportarExportarService.PrevisualizarImportacion(ruta, true, ModoImportacion.SoloNuevos);
        // In SoloNuevos the existing Azucar is skipped instead of updated.
        Assert.Equal((1, 0, 1), (soloNuevos.Creados, soloNuevos.Actualizados, soloNuevos.Omitidos));

        var sumar = ImportarExportarService.PrevisualizarImportacion(ruta, true, ModoImportacion.SumarStockYCrear);
        var resultado = ImportarExportarService.ConfirmarImportacion(sumar);
        Assert.Equal((1, 1, 3), (resultado.Creados, resultado.Actualizados, resultado.Rechazados));
        var productos = ProductoDB.Load();
        var azucar = productos.Single(p => p.Codigo == "100");
        // Summing adds the file's 6 to the stock of 4, giving 10, and leaves the price at 30.
        Assert.Equal((10m, 30m), (azucar.Stock, azucar.Precio));
        // The new Frijol takes the next free Id, 2.
        Assert.Equal(2, productos.Single(p => p.Codigo == "200").Id);

        ImportarExportarService.ConfirmarImportacion(ImportarExportarService.PrevisualizarImportacion(ruta, true, ModoImportacion.CrearYActualizar));
        // A later CrearYActualizar pass reads "32,50" as 32.5 and overwrites the price.
        Assert.Equal(32.5m, ProductoDB.Load().Single(p => p.Codigo == "100").Precio);
    }

    [Fact]
    public void PlanGratuitoNoPasaDeCuatrocientosProductos()
    {
        // The 399 products with Ids 2 to 400, plus Azucar added by ArchivoMixto, make exactly 400.
        ProductoDB.Save(Enumerable.Range(2, 399).Select(i => new Producto { Id = i, Codigo = "X" + i, Nombre = "P" + i, Precio = 1 }));
        var ruta = ArchivoMixto();

        var preview = ImportarExportarService.PrevisualizarImportacion(ruta, false, ModoImportacion.CrearYActualizar);
        Assert.True(preview.LimiteFreeAlcanzado);
        // Frijol would be product 401, so nothing is created, while updating Azucar is still
        // allowed.
        Assert.Equal(0, preview.Creados);
        Assert.Equal(1, preview.Actualizados);
        Assert.True(ImportarExportarService.ConfirmarImportacion(preview).LimiteFreeAlcanzado);
        // Confirming the capped preview leaves the count at 400.
        Assert.Equal(400, ProductoDB.Load().Count);
    }

    [Theory]
    [InlineData(".xlsx")]
    [InlineData(".csv")]
    public void CadaExportacionSeLeeDeVuelta(string extension)
    {
        bool xlsx = extension == ".xlsx";
        // The comma in the name checks that the CSV export quotes the field and that reading it
        // back keeps it as one cell.
        var productos = new List<Producto> { new() { Id = 7, Codigo = "777", Nombre = "Cafe, molido", Precio = 99.5m, Stock = 3 } };
        var ventas = new List<Venta> { new() { Id = 3, Total = 120m, MetodoPago = "Tarjeta", Estado = "Cerrada" } };
        var deudores = new List<Deudor> { new() { Id = 2, Nombre = "Ana", MontoOriginal = 300m, TotalAbonado = 100m } };
        // The cut export takes no list, so opening a shift with 250 gives it a row to write.
        TurnoCajaManager.AbrirTurno(250m);

        // One helper picks the xlsx or csv writer and builds the file name from its letter plus
        // the extension.
        void Exportar(string nombre, Action<string> enXlsx, Action<string> enCsv) => (xlsx ? enXlsx : enCsv)(Ruta(nombre + extension));
        Exportar("p", r => ImportarExportarService.ExportarProductosXlsx(productos, r), r => ImportarExportarService.ExportarProductosCsv(productos, r));
        Exportar("v", r => ImportarExportarService.ExportarVentasXlsx(ventas, r), r => ImportarExportarService.ExportarVentasCsv(ventas, r));
        Exportar("d", r => ImportarExportarService.ExportarPrestamosXlsx(deudores, r), r => ImportarExportarService.ExportarPrestamosCsv(deudores, r));
        Exportar("c", ImportarExportarService.ExportarCortesXlsx, ImportarExportarService.ExportarCortesCsv);

        // Row 0 is the header, so row 1 is the first exported record, and its first three cells
        // are the Id, code and name.
        Assert.Equal(new[] { "7", "777", "Cafe, molido" }, ImportarExportarService.LeerFilasCrudas(Ruta("p" + extension))[1].Take(3));
        var venta = ImportarExportarService.LeerFilasCrudas(Ruta("v" + extension));
        // The export keeps the payment method in column 3 and the total in column 4, and 120m
        // reads back as "120".
        Assert.Equal(("Tarjeta", "120"), (venta[1][3], venta[1][4]));
        var deudor = ImportarExportarService.LeerFilasCrudas(Ruta("d" + extension));
        // Column 7 holds the balance, 300 − 100 = 200.
        Assert.Equal(("Ana", "200"), (deudor[1][1], deudor[1][7]));
        var corte = ImportarExportarService.LeerFilasCrudas(Ruta("c" + extension));
        // The shift opened above reads back as "Abierto", with its opening cash of 250 in column
        // 4.
        Assert.Equal(("Abierto", "250"), (corte[1][3], corte[1][4]));
    }
}
