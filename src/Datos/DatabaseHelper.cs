/*
 * Locates the SQLite database file, builds its connection string, and creates or upgrades the
 * schema of a point-of-sale store. InicializarBaseDeDatos is the entry point: it makes the folder,
 * opens a connection through GetConnection, sets the journal mode, creates any missing tables and
 * indexes, then calls ActualizarEsquemaVentas to add columns absent from older files and clear
 * dangling references. DbFolder, DbPath and ConnectionString are recomputed from environment
 * variables and the file system on every read, so each new connection follows the current
 * environment.
 */
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta.Datos;

public static class DatabaseHelper
{
    public static string DbFolder
    {
        get
        {
            var environmentFolder = Environment.GetEnvironmentVariable("POS_DB_FOLDER");
            // A non-empty POS_DB_FOLDER overrides the default location; an empty value counts as
            // unset.
            if (!string.IsNullOrEmpty(environmentFolder))
            {
                return environmentFolder;
            }

            // Default location: the per-user application data folder joined with POS_DataStorage.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "POS_DataStorage");
        }
    }

    public static string DbPath
    {
        get
        {
            var environmentDatabaseName = Environment.GetEnvironmentVariable("POS_DB_NAME");
            var databaseName = string.IsNullOrEmpty(environmentDatabaseName)
                ? "pos_data.db"
                : environmentDatabaseName;

            // Example with no overrides: if DbFolder/BaseDatos/pos_data.db exists it is used;
            // otherwise DbFolder/pos_data.db is used. A brand-new database is therefore created in
            // DbFolder itself, because the BaseDatos path is chosen only for a file that already
            // exists.
            var preferredPath = Path.Combine(DbFolder, "BaseDatos", databaseName);
            if (File.Exists(preferredPath))
            {
                return preferredPath;
            }

            return Path.Combine(DbFolder, databaseName);
        }
    }

    /// <summary>
    /// Rebuilt on every access. ReadWriteCreate makes SQLite create the file when it is absent, but
    /// not its folder, which is why InicializarBaseDeDatos creates the directory first.
    /// DefaultTimeout is the command timeout in seconds.
    /// </summary>
    public static string ConnectionString =>
        new SqliteConnectionStringBuilder
        {
            DataSource = DbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Default,
            DefaultTimeout = 30
        }.ToString();

    public static void ActualizarEsquemaVentas()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using (var pragmaCommand = connection.CreateCommand())
        {
            pragmaCommand.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA foreign_keys = OFF;";
            pragmaCommand.ExecuteNonQuery();
        }

        // SQLite has no ADD COLUMN IF NOT EXISTS, so every statement is attempted on each run.
        // SQLite only adds a NOT NULL column to an existing table when it has a non-null default,
        // which is why each NOT NULL column here carries a DEFAULT that existing rows receive. The
        // two indexes come last because they need CorteCajaId to exist. Fresh files also depend on
        // this list, since the Ventas CREATE lacks ProductosResumen and CantidadTotal.
        string[] migraciones = {
            "ALTER TABLE Ventas ADD COLUMN ProductosResumen TEXT NOT NULL DEFAULT '';",
            "ALTER TABLE Ventas ADD COLUMN CantidadTotal REAL NOT NULL DEFAULT 0;",
            "ALTER TABLE Ventas ADD COLUMN MetodoPago TEXT NOT NULL DEFAULT 'Efectivo';",
            "ALTER TABLE Ventas ADD COLUMN PagoEfectivo REAL DEFAULT 0;",
            "ALTER TABLE Ventas ADD COLUMN PagoTarjeta REAL DEFAULT 0;",
            "ALTER TABLE Ventas ADD COLUMN PagoTransferencia REAL DEFAULT 0;",
            "ALTER TABLE Ventas ADD COLUMN Estado TEXT NOT NULL DEFAULT 'Completada';",
            "ALTER TABLE Ventas ADD COLUMN CorteCajaId INTEGER NULL;",
            "ALTER TABLE MovimientosCaja ADD COLUMN CorteCajaId INTEGER NULL;",
            "ALTER TABLE CortesCaja ADD COLUMN FechaHoraCierre TEXT NULL;",
            "ALTER TABLE Productos ADD COLUMN PedirCantidadAlCobrar INTEGER NOT NULL DEFAULT 0;",
            "ALTER TABLE Productos ADD COLUMN SeVendePorPeso INTEGER NOT NULL DEFAULT 0;",
            "ALTER TABLE Productos ADD COLUMN ContarComoUnaPieza INTEGER NOT NULL DEFAULT 0;",
            "ALTER TABLE Productos ADD COLUMN StockMinimo REAL NOT NULL DEFAULT 5;",
            "ALTER TABLE VentasDetalle ADD COLUMN SeVendePorPeso INTEGER NOT NULL DEFAULT 0;",
            "ALTER TABLE Deudores ADD COLUMN TieneInteres INTEGER NOT NULL DEFAULT 0;",
            "ALTER TABLE Deudores ADD COLUMN PorcentajeInteres REAL NOT NULL DEFAULT 0;",
            "ALTER TABLE Deudores ADD COLUMN TipoInteres TEXT NOT NULL DEFAULT 'PorcentajeSaldo';",
            "ALTER TABLE Deudores ADD COLUMN FrecuenciaInteres TEXT NOT NULL DEFAULT 'Unico';",
            "ALTER TABLE Deudores ADD COLUMN FechaInicioInteres TEXT;",
            "ALTER TABLE Deudores ADD COLUMN InteresAcumulado REAL NOT NULL DEFAULT 0;",
            "ALTER TABLE Deudores ADD COLUMN LimiteCredito REAL NOT NULL DEFAULT 0;",
            "ALTER TABLE CortesCaja ADD COLUMN VentasTarjeta REAL NOT NULL DEFAULT 0;",
            "ALTER TABLE CortesCaja ADD COLUMN VentasTransferencia REAL NOT NULL DEFAULT 0;",
            "ALTER TABLE VentasDetalle ADD COLUMN ContarComoUnaPieza INTEGER NOT NULL DEFAULT 0;",
            "CREATE INDEX IF NOT EXISTS IX_Ventas_CorteCajaId ON Ventas(CorteCajaId);",
            "CREATE INDEX IF NOT EXISTS IX_Movimientos_CorteCajaId ON MovimientosCaja(CorteCajaId);"
        };

        // Each statement runs on its own, so one failure does not stop the rest. On an already
        // upgraded file the column exists and SQLite reports a duplicate column name, which is
        // expected and ignored. Any other error, such as a table that does not exist, is logged as
        // a warning and the loop moves on.
        foreach (var sql in migraciones)
        {
            try
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (SqliteException ex) when (ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase))
            {
            }
            catch (Exception ex)
            {
                PosLogger.Warn("DatabaseHelper.ActualizarEsquemaVentas", $"Aviso aplicando migracion '{sql}': {ex.Message}");
            }
        }

        // Runs after the migrations because the last two statements read CorteCajaId, which may
        // have just been added. Example: a sale with CorteCajaId 0, or 12 when no CortesCaja row
        // has Id 12, gets NULL. Detail rows whose VentaId has no sale, and payments whose DeudorId
        // has no debtor, are deleted.
        string[] limpiezaSeguraSql = {
            "DELETE FROM VentasDetalle WHERE VentaId NOT IN (SELECT Id FROM Ventas);",
            "DELETE FROM Abonos WHERE DeudorId NOT IN (SELECT Id FROM Deudores);",
            "UPDATE MovimientosCaja SET CorteCajaId = NULL WHERE CorteCajaId IS NOT NULL AND (CorteCajaId <= 0 OR CorteCajaId NOT IN (SELECT Id FROM CortesCaja));",
            "UPDATE Ventas SET CorteCajaId = NULL WHERE CorteCajaId IS NOT NULL AND (CorteCajaId <= 0 OR CorteCajaId NOT IN (SELECT Id FROM CortesCaja));"
        };

        // A failure is logged together with its SQL and the remaining statements still run;
        // nothing is rethrown to the caller.
        foreach (var sql in limpiezaSeguraSql)
        {
            try
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                PosLogger.Error("DatabaseHelper.Saneamiento", ex, sql);
            }
        }
    }

    public static SqliteConnection GetConnection()
    {
        var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using (var pragmaCommand = connection.CreateCommand())
        {
            pragmaCommand.CommandText = @"PRAGMA busy_timeout = 5000; PRAGMA foreign_keys = ON;";
            pragmaCommand.ExecuteNonQuery();
        }

        return connection;
    }

    public static void InicializarBaseDeDatos()
    {
        // SQLite does not create missing directories, so the folder has to exist before the first
        // connection opens.
        if (!Directory.Exists(DbFolder))
        {
            Directory.CreateDirectory(DbFolder);
        }

        using var connection = GetConnection();

        using (var pragmaCommand = connection.CreateCommand())
        {
            // WAL mode is stored in the database file and lets readers work while one connection
            // writes; synchronous NORMAL applies to this connection only.
            pragmaCommand.CommandText = "PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL; PRAGMA busy_timeout = 5000;";
            pragmaCommand.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        // Every statement uses IF NOT EXISTS, so an existing database keeps its tables unchanged
        // here, and newer columns reach such files only through ActualizarEsquemaVentas. Ventas
        // and MovimientosCaja reference CortesCaja before it is created, which SQLite accepts
        // because foreign-key targets are not checked at CREATE time.
        command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Productos (
                    Id INTEGER PRIMARY KEY,
                    Codigo TEXT NOT NULL,
                    Nombre TEXT NOT NULL,
                    Categoria TEXT NOT NULL,
                    Costo REAL NOT NULL,
                    Ganancia REAL NOT NULL,
                    Precio REAL NOT NULL,
                    Stock REAL NOT NULL,
                    PedirCantidadAlCobrar INTEGER NOT NULL DEFAULT 0,
                    SeVendePorPeso INTEGER NOT NULL DEFAULT 0,
                    ContarComoUnaPieza INTEGER NOT NULL DEFAULT 0,
                    StockMinimo REAL NOT NULL DEFAULT 5
                );
                CREATE INDEX IF NOT EXISTS IX_Productos_Codigo ON Productos(Codigo);
                CREATE INDEX IF NOT EXISTS IX_Productos_Nombre ON Productos(Nombre);

                CREATE TABLE IF NOT EXISTS Ventas (
                    Id INTEGER PRIMARY KEY,
                    FechaHora TEXT NOT NULL,
                    Total REAL NOT NULL,
                    PagoCon REAL NOT NULL DEFAULT 0,
                    Cambio REAL NOT NULL DEFAULT 0,
                    Estado TEXT NOT NULL DEFAULT 'Completada',
                    MetodoPago TEXT NOT NULL,
                    PagoEfectivo REAL DEFAULT 0,
                    PagoTarjeta REAL DEFAULT 0,
                    PagoTransferencia REAL DEFAULT 0,
                    CorteCajaId INTEGER NULL,
                    FOREIGN KEY (CorteCajaId) REFERENCES CortesCaja(Id) ON DELETE SET NULL
                );
                CREATE INDEX IF NOT EXISTS IX_Ventas_FechaHora ON Ventas(FechaHora);

                CREATE TABLE IF NOT EXISTS VentasDetalle (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    VentaId INTEGER NOT NULL,
                    ProductoId INTEGER NOT NULL,
                    Nombre TEXT NOT NULL,
                    Cantidad REAL NOT NULL,
                    Costo REAL NOT NULL,
                    Ganancia REAL NOT NULL,
                    Precio REAL NOT NULL,
                    Categoria TEXT NOT NULL,
                    SeVendePorPeso INTEGER NOT NULL DEFAULT 0,
                    ContarComoUnaPieza INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (VentaId) REFERENCES Ventas(Id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS IX_VentasDetalle_VentaId ON VentasDetalle(VentaId);

                CREATE TABLE IF NOT EXISTS MovimientosCaja (
                    Id INTEGER PRIMARY KEY,
                    FechaHora TEXT NOT NULL,
                    Tipo TEXT NOT NULL,
                    Monto REAL NOT NULL,
                    Concepto TEXT NOT NULL,
                    CorteCajaId INTEGER NULL,
                    FOREIGN KEY (CorteCajaId) REFERENCES CortesCaja(Id) ON DELETE SET NULL
                );
                CREATE INDEX IF NOT EXISTS IX_Movimientos_FechaHora ON MovimientosCaja(FechaHora);

                CREATE TABLE IF NOT EXISTS Deudores (
                    Id INTEGER PRIMARY KEY,
                    Nombre TEXT NOT NULL,
                    Telefono TEXT,
                    Concepto TEXT,
                    MontoOriginal REAL NOT NULL,
                    TotalAbonado REAL NOT NULL DEFAULT 0,
                    TieneInteres INTEGER NOT NULL DEFAULT 0,
                    PorcentajeInteres REAL NOT NULL DEFAULT 0,
                    TipoInteres TEXT NOT NULL DEFAULT 'PorcentajeSaldo',
                    FrecuenciaInteres TEXT NOT NULL DEFAULT 'Unico',
                    FechaInicioInteres TEXT,
                    InteresAcumulado REAL NOT NULL DEFAULT 0,
                    LimiteCredito REAL NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS Abonos (
                    Id INTEGER PRIMARY KEY,
                    DeudorId INTEGER NOT NULL,
                    Fecha TEXT NOT NULL,
                    Monto REAL NOT NULL,
                    FOREIGN KEY (DeudorId) REFERENCES Deudores(Id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS CortesCaja (
                    Id INTEGER PRIMARY KEY,
                    FechaHora TEXT NOT NULL,
                    FechaHoraCierre TEXT NULL,
                    Estado TEXT NOT NULL DEFAULT 'Cerrado',
                    FondoInicial REAL NOT NULL,
                    VentasEfectivo REAL NOT NULL DEFAULT 0,
                    VentasTarjeta REAL NOT NULL DEFAULT 0,
                    VentasTransferencia REAL NOT NULL DEFAULT 0,
                    EntradasEfectivo REAL NOT NULL DEFAULT 0,
                    SalidasEfectivo REAL NOT NULL DEFAULT 0,
                    TotalEsperado REAL NOT NULL DEFAULT 0,
                    TotalContado REAL NOT NULL DEFAULT 0,
                    Observaciones TEXT
                );

                CREATE TABLE IF NOT EXISTS Promociones (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Nombre TEXT NOT NULL,
                    Tipo TEXT NOT NULL,
                    Activa INTEGER NOT NULL DEFAULT 1,
                    FechaInicio TEXT NULL,
                    FechaFin TEXT NULL,
                    ProductoIdPrincipal INTEGER NOT NULL,
                    CantidadMinima INTEGER DEFAULT 1,
                    PrecioEspecial REAL DEFAULT 0.0,
                    ProductoIdSecundario INTEGER NULL,
                    PrecioComboTotal REAL DEFAULT 0.0,
                    PorcentajeDescuento REAL DEFAULT 0.0
                );

                CREATE TABLE IF NOT EXISTS VentasEnEspera (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FechaHora TEXT NOT NULL,
                    Identificador TEXT NOT NULL,
                    TotalNeto REAL NOT NULL,
                    TotalItems REAL NOT NULL,
                    CarritoJson TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS IX_VentasEnEspera_FechaHora ON VentasEnEspera(FechaHora);

                CREATE TABLE IF NOT EXISTS NotasContactos (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Titulo TEXT NOT NULL,
                    Telefono TEXT,
                    Contenido TEXT,
                    FechaModificacion TEXT NOT NULL,
                    EsFijado INTEGER NOT NULL DEFAULT 0
                );
                CREATE INDEX IF NOT EXISTS IX_NotasContactos_Fecha ON NotasContactos(FechaModificacion);
            ";
        command.ExecuteNonQuery();
        // Runs after all tables exist, on a second connection opened while this one is still open.
        ActualizarEsquemaVentas();
    }
}
