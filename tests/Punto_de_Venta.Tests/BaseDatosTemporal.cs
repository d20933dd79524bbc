/*
 * Gives each test a fresh temporary folder, database and config, and removes them afterwards.
 * Parallel tests are turned off for the whole assembly because the folder is passed through
 * process-wide environment variables and a cached config, which concurrent tests would overwrite.
 */
using Punto_de_Venta;
using Punto_de_Venta.Datos;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Punto_de_Venta.Tests;

/// <summary>Each test gets its own folder (POS_DB_FOLDER) with a new database and config.</summary>
public abstract class BaseDatosTemporal : IDisposable
{
    protected readonly string Carpeta;

    protected BaseDatosTemporal()
    {
        Carpeta = Path.Combine(Path.GetTempPath(), "pos_test_" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("POS_DB_FOLDER", Carpeta);
        Environment.SetEnvironmentVariable("POS_DB_NAME", null);
        // The cache is cleared before the database is created, so the config is read again for the
        // new folder.
        AppConfig.InvalidarCache();
        DatabaseHelper.InicializarBaseDeDatos();
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and clearing them lets the
        // folder be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        AppConfig.InvalidarCache();
        try { Directory.Delete(Carpeta, true); } catch { }
    }
}
