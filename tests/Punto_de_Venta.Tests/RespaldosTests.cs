/*
 * Runs the backup service against the base class's temporary folder and database: a backup zip is
 * written and listed, old automatic zips are pruned to the configured limit, and a zip is compared
 * with the live product table. The last test reaches a private helper by reflection to check how
 * Drive files are sorted into zip folders. It then follows the last-backup text through the saved
 * configuration.
 */
using System.IO.Compression;
using System.Reflection;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Xunit;

namespace Punto_de_Venta.Tests;

public class RespaldosTests : BaseDatosTemporal
{
    [Fact]
    public void RespaldoLlevaLaBaseYLaConfiguracionYSeLista()
    {
        ProductoDB.Save(new[] { new Producto { Id = 1, Codigo = "A", Nombre = "Arroz" } });
        AppConfig.Load(true).Save();

        Assert.True(BackupService.GenerarRespaldo("Manual"));

        // Single requires exactly one backup, so the test expects the folder to start with none.
        var copia = BackupService.ListarRespaldosLocales().Single();
        Assert.StartsWith("Backup_Manual_", copia.Nombre);
        using var zip = ZipFile.OpenRead(copia.RutaLocal);
        Assert.Contains(zip.Entries, e => e.FullName == "pos_data.db");
        Assert.Contains(zip.Entries, e => e.FullName == "config.json");
    }

    [Fact]
    public void RespaldosViejosSeRecortanAlLimite()
    {
        var config = AppConfig.Load(true);
        config.MaxRespaldosLocales = 2;
        config.Save();
        var carpeta = Path.Combine(Carpeta, "Backups");
        Directory.CreateDirectory(carpeta);
        // Write times are set one, two and three hours back, so with a limit of 2 the oldest file,
        // number 3, is the one expected to go.
        for (int i = 1; i <= 3; i++)
        {
            var ruta = Path.Combine(carpeta, $"Backup_Auto_{i}.zip");
            File.WriteAllText(ruta, "x");
            File.SetLastWriteTime(ruta, DateTime.Now.AddHours(-i));
        }

        BackupService.LimpiarRespaldosAntiguos(carpeta);

        // Names are sorted before comparing because Directory.GetFiles returns them in no fixed
        // order.
        Assert.Equal(new[] { "Backup_Auto_1.zip", "Backup_Auto_2.zip" }, Directory.GetFiles(carpeta).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void ZipSeComparaConLosProductosActuales()
    {
        ProductoDB.Save(new[] { new Producto { Id = 1, Codigo = "A", Nombre = "Arroz" }, new Producto { Id = 2, Codigo = "B", Nombre = "Frijol" } });
        Assert.True(BackupService.GenerarRespaldo());
        var zip = BackupService.ListarRespaldosLocales().Single().RutaLocal;

        ProductoDB.Delete(2);
        // The store now holds products 1, 3 and 4, so this Save adds to the table rather than
        // replacing it; the backup still holds 1 and 2.
        ProductoDB.Save(new[] { new Producto { Id = 3, Codigo = "C", Nombre = "Sal" }, new Producto { Id = 4, Nombre = "Sin codigo" } });

        var d = BackupService.AnalizarDiferenciasZip(zip);
        // The counts fit two current products absent from the backup (3 and 4) and one backed-up
        // product absent now (2).
        Assert.Equal((3, 2, 2, 1), (d.ProductosActuales, d.ProductosEnRespaldo, d.ProductosAEliminar, d.ProductosAAgregar));
        Assert.Throws<FileNotFoundException>(() => BackupService.AnalizarDiferenciasZip(Path.Combine(Carpeta, "no.zip")));
    }

    [Fact]
    public void DriveOrdenaElZipYDiceCuandoFueElUltimoRespaldo()
    {
        // The helper is private and static, so it is looked up with NonPublic | Static and invoked
        // with a null target, the root folder and the file.
        var ruta = typeof(GoogleDriveBackupService).GetMethod("ObtenerRutaEntradaZip", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Entrada(string relativa)
        {
            var archivo = Path.Combine(Carpeta, relativa);
            Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
            File.WriteAllText(archivo, "x");
            return (string)ruta.Invoke(null, new object[] { Carpeta, new FileInfo(archivo) })!;
        }
        // A file already under Tickets keeps its path, a loose Ticket_ file moves into Tickets,
        // config.json into Configuracion, pos_log.txt into Logs, and anything else into Otros, all
        // with forward slashes.
        Assert.Equal("Tickets/Ticket_9.txt", Entrada("Tickets/Ticket_9.txt"));
        Assert.Equal("Tickets/Ticket_5.txt", Entrada("Ticket_5.txt"));
        Assert.Equal("Configuracion/config.json", Entrada("config.json"));
        Assert.Equal("Logs/pos_log.txt", Entrada("pos_log.txt"));
        Assert.Equal("Otros/notas.md", Entrada("notas.md"));

        // The text follows the date kept in the configuration: none recorded, just recorded ("a
        // moment ago"), and a date saved three hours back read as 3 hours.
        Assert.Equal("Ultimo respaldo: Sin respaldos registrados", GoogleDriveBackupService.ObtenerTextoUltimoRespaldo());
        GoogleDriveBackupService.RegistrarRespaldoExitoso();
        Assert.Equal("Ultimo respaldo hace un momento", GoogleDriveBackupService.ObtenerTextoUltimoRespaldo());
        var config = AppConfig.Load(false);
        config.UltimoRespaldoDriveFecha = DateTime.Now.AddHours(-3);
        config.Save();
        Assert.Equal("Ultimo respaldo hace 3 horas", GoogleDriveBackupService.ObtenerTextoUltimoRespaldo());
    }
}
