using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using DriveDataFile = Google.Apis.Drive.v3.Data.File;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Punto_de_Venta.Datos;

namespace Punto_de_Venta.Servicios;

public static class BackupService
{
    public class RespaldoItem
    {
        public string Nombre { get; set; } = string.Empty;
        public string Origen { get; set; } = "Local"; // "Local" o "Drive"
        public DateTime Fecha { get; set; }
        public string RutaLocal { get; set; } = string.Empty;
        public string DriveFileId { get; set; } = string.Empty;
        public long TamanoBytes { get; set; }

        /// <summary>
        /// Size is shown in KB with one decimal, using the current culture; for example, 1536 bytes
        /// shows as 1.5 KB.
        /// </summary>
        public string DisplayTexto => $"[{Origen}] {Fecha:dd/MM/yyyy HH:mm:ss} - {Nombre} ({TamanoBytes / 1024.0:0.0} KB)";
        public override string ToString() => DisplayTexto;
    }

    public static string AppDataFolder => DatabaseHelper.DbFolder;

    /// <summary>
    /// Resuelve la carpeta local donde se almacenarán los respaldos del sistema:
    /// 1) Si se pasa una ruta propia al método, se usa esa.
    /// 2) Sino, se consulta AppConfig.RutaRespaldos.
    /// 3) Sino, se cae a "{AppData}\...\Backups" como última red de seguridad.
    /// Crea el directorio si aún no existe. Nunca lanza excepciones por problemas de IO de config;
    /// en caso de ruta inválida cae al default.
    /// </summary>
    public static string ObtenerCarpetaRespaldos(string? rutaPersonalizada = null)
    {
        // A blank argument means the configured path is used; a config read failure counts as no
        // path.
        if (string.IsNullOrWhiteSpace(rutaPersonalizada))
        {
            try { rutaPersonalizada = AppConfig.Load().RutaRespaldos; }
            catch (Exception ex)
            {
                PosLogger.Warn("BackupService.ObtenerCarpetaRespaldos", ex.Message);
                rutaPersonalizada = null;
            }
        }

        // A path that cannot be created falls through to the default rather than failing the
        // backup.
        if (!string.IsNullOrWhiteSpace(rutaPersonalizada))
        {
            try
            {
                if (!Directory.Exists(rutaPersonalizada))
                    Directory.CreateDirectory(rutaPersonalizada);
                return rutaPersonalizada;
            }
            catch (Exception ex)
            {
                PosLogger.Warn("BackupService.CrearCarpetaPersonalizada", $"No se pudo usar '{rutaPersonalizada}': {ex.Message}");
                // Caer al default en lugar de propagar: el respaldo es un proceso crítico y conviene
                // que con tal de generar algo, no que falle por una ruta de red caída.
            }
        }

        // The default folder is returned as is; GenerarRespaldo creates whichever folder it
        // receives.
        return Path.Combine(AppDataFolder, "Backups");
    }

    /// <summary>
    /// This never throws. It returns false when AppDataFolder is missing, when there is nothing to
    /// pack, or on any error. On success it prunes only the folder it wrote to.
    /// </summary>
    public static bool GenerarRespaldo(string prefijo = "Auto", string? rutaPersonalizada = null)
    {
        // Snapshot consistente obtenido con SQLite -> usa el backup API de sqlite que garantiza
        // integridad incluso estando WAL activo y con conexiones abiertas (la API pide el lock).
        string tempDbSnapshot = Path.Combine(Path.GetTempPath(), $"pos_snapshot_{Guid.NewGuid():N}.db");
        try
        {
            if (!Directory.Exists(AppDataFolder)) return false;

            string dirPath = ObtenerCarpetaRespaldos(rutaPersonalizada);
            Directory.CreateDirectory(dirPath);

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            string zipName = $"Backup_{prefijo}_{timestamp}.zip";
            string zipPath = Path.Combine(dirPath, zipName);

            // Evitar colisiones si dos respaldos se generan en el mismo segundo (manual + auto).
            if (File.Exists(zipPath))
                zipName = $"Backup_{prefijo}_{timestamp}_{Guid.NewGuid().ToString("N")[..4]}.zip";
            // ZipFile.Open in Create mode refuses an existing file, so a second backup in the same
            // second gets four random hex characters appended to its name instead of failing.
            zipPath = Path.Combine(dirPath, zipName);

            // Crear snapshot SQLite consistente
            string dbPath = DatabaseHelper.DbPath;
            bool usarSnapshotDb = false;
            if (File.Exists(dbPath))
            {
                using (var src = DatabaseHelper.GetConnection())
                using (var dst = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={tempDbSnapshot}"))
                {
                    dst.Open();
                    // The SQLite backup API copies every page into the temp file while other
                    // connections stay open, so the zip gets a consistent image rather than a
                    // half-written file.
                    src.BackupDatabase(dst);
                }
                // Soltar el pool para que el file handle de la snapshot se libere antes de copiarla al ZIP.
                using (var clearConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={tempDbSnapshot}"))
                    Microsoft.Data.Sqlite.SqliteConnection.ClearPool(clearConn);
                usarSnapshotDb = File.Exists(tempDbSnapshot);
            }

            // Otros archivos de configuración o logs siguen igual
            var extensionesExtra = new[] { ".txt", ".json" };
            // The live database file is never read directly, because only .txt and .json files
            // pass this filter; the database travels as the snapshot. The Backups and
            // GoogleDriveTokenStore subtrees are skipped so earlier zips and stored tokens are not
            // packed.
            var archivosExtra = Directory.GetFiles(AppDataFolder, "*", SearchOption.AllDirectories)
                .Where(file =>
                {
                    var relativePath = file.Length > AppDataFolder.Length
                        ? file[AppDataFolder.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        : Path.GetFileName(file);

                    if (relativePath.StartsWith("Backups", StringComparison.OrdinalIgnoreCase) ||
                        relativePath.StartsWith("GoogleDriveTokenStore", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    return extensionesExtra.Contains(Path.GetExtension(file).ToLowerInvariant());
                })
                .ToList();

            // No empty zip is created when there is neither a snapshot nor an extra file.
            if (!usarSnapshotDb && archivosExtra.Count == 0) return false;

            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                if (usarSnapshotDb)
                {
                    // Guardar la snapshot con la ruta relativa de la BD dentro del zip
                    string entryDbName = Path.GetRelativePath(AppDataFolder, dbPath).Replace('\\', '/');
                    if (entryDbName.StartsWith("..", StringComparison.Ordinal))
                        entryDbName = Path.GetFileName(dbPath);

                    using var src = new FileStream(tempDbSnapshot, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var dest = zip.CreateEntry(entryDbName, CompressionLevel.Optimal).Open();
                    src.CopyTo(dest);
                }

                foreach (var file in archivosExtra)
                {
                    string entryName = Path.GetRelativePath(AppDataFolder, file).Replace('\\', '/');
                    // FileShare.ReadWrite allows reading files another handle still has open for
                    // writing, such as logs.
                    using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var dest = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
                    src.CopyTo(dest);
                }
            }

            LimpiarRespaldosAntiguos(dirPath);
            return true;
        } catch (Exception ex) {
            PosLogger.Error("BackupService.GenerarRespaldo", ex, $"Prefijo={prefijo}");
            return false;
        } finally {
            // The temp snapshot is removed on every path, and a failed delete is only logged.
            try { if (File.Exists(tempDbSnapshot)) File.Delete(tempDbSnapshot); }
            catch (Exception ex) { PosLogger.Warn("BackupService.GenerarRespaldo.Cleanup", ex.Message); }
        }
    }

    public static void LimpiarRespaldosAntiguos(string carpeta)
    {
        try
        {
            if (!Directory.Exists(carpeta)) return;
            // Default 5; se respeta lo que el usuario haya configurado en AppConfig.
            int maxConservar = 5;
            try
            {
                var cfg = AppConfig.Load();
                if (cfg.MaxRespaldosLocales > 0) maxConservar = cfg.MaxRespaldosLocales;
            }
            catch (Exception ex) { PosLogger.Warn("BackupService.LimpiarRespaldosAntiguos.Config", ex.Message); }

            // Only Backup_*.zip files count toward the limit, and every prefix shares it,
            // including PreRestauracion. Files are ordered newest first by LastWriteTime, so with
            // 7 files and a limit of 5 the 2 oldest are deleted.
            var archivos = Directory.GetFiles(carpeta, "Backup_*.zip")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            if (archivos.Count > maxConservar)
            {
                var aBorrar = archivos.Skip(maxConservar);
                foreach (var vBorrar in aBorrar)
                {
                    try
                    {
                        vBorrar.Delete();
                    }
                    catch (Exception exDel)
                    {
                        PosLogger.Warn("BackupService.LimpiarRespaldosAntiguos.Delete", $"{vBorrar.FullName}: {exDel.Message}");
                    }
                }
            }
        } catch (Exception ex) {
            PosLogger.Error("BackupService.LimpiarRespaldosAntiguos", ex);
        }
    }

    public static List<RespaldoItem> ListarRespaldosLocales(string? rutaPersonalizada = null)
    {
        var lista = new List<RespaldoItem>();
        // The set ignores case, so a configured folder equal to the default is scanned only once.
        var carpetas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ObtenerCarpetaRespaldos(rutaPersonalizada) };
        carpetas.Add(Path.Combine(AppDataFolder, "Backups")); // Siempre mostrar también el default por si el usuario ya tenía backups ahí.

        foreach (var dirPath in carpetas)
        {
            if (!Directory.Exists(dirPath)) continue;
            // Any *.zip is listed here, including zips that pruning never deletes because they do
            // not match Backup_*.zip.
            foreach (var f in Directory.GetFiles(dirPath, "*.zip"))
            {
                try
                {
                    var fi = new FileInfo(f);
                    lista.Add(new RespaldoItem
                    {
                        Nombre = fi.Name,
                        Origen = "Local",
                        Fecha = fi.LastWriteTime,
                        RutaLocal = fi.FullName,
                        TamanoBytes = fi.Length
                    });
                }
                catch { }
            }
        }

        // Evitar duplicados si la ruta personalizada coincide con la carpeta por defecto.
        return lista.GroupBy(r => r.RutaLocal, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderByDescending(r => r.Fecha)
                    .ToList();
    }

    public class ResumenDiferenciasBackup
    {
        public int ProductosActuales { get; set; }
        public int ProductosEnRespaldo { get; set; }
        public int ProductosAEliminar { get; set; }
        public int ProductosAAgregar { get; set; }
    }

    /// <summary>
    /// This throws FileNotFoundException for a missing path and InvalidDataException when the zip
    /// holds no .db. Only product keys are compared, not other tables or field values.
    /// </summary>
    public static ResumenDiferenciasBackup AnalizarDiferenciasZip(string zipPath)
    {
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            throw new FileNotFoundException("El archivo de respaldo seleccionado no existe.", zipPath);

        string tempBackupDir = Path.Combine(Path.GetTempPath(), $"pos_diff_{Guid.NewGuid():N}.db");
        try
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Directory entries have an empty Name and are skipped. Sorting on the bool puts
                // pos_data.db first; otherwise the first .db entry in zip order is used.
                var dbEntry = archive.Entries
                    .Where(e => !string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(e => e.Name.Equals("pos_data.db", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();

                if (dbEntry == null)
                    throw new InvalidDataException("El respaldo ZIP no contiene una base de datos SQLite (.db) valida.");

                dbEntry.ExtractToFile(tempBackupDir, overwrite: true);
            }

            var productosActuales = LeerClavesProductos(DatabaseHelper.DbPath);
            var productosRespaldo = LeerClavesProductos(tempBackupDir);

            // Keys in the current database but absent from the backup would be lost, and the
            // reverse would be gained. For example, current {A,B,C} and backup {B,C,D} give 1 to
            // remove and 1 to add.
            int productosAEliminar = productosActuales.Count(c => !productosRespaldo.Contains(c));
            int productosAAgregar = productosRespaldo.Count(c => !productosActuales.Contains(c));

            return new ResumenDiferenciasBackup
            {
                ProductosActuales = productosActuales.Count,
                ProductosEnRespaldo = productosRespaldo.Count,
                ProductosAEliminar = productosAEliminar,
                ProductosAAgregar = productosAAgregar
            };
        }
        finally
        {
            // Liberar todos los file handles del SQLite temporal antes de borrarlo, sino el File.Delete revienta.
            using (var clearConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={tempBackupDir}"))
                Microsoft.Data.Sqlite.SqliteConnection.ClearPool(clearConn);
            try { if (File.Exists(tempBackupDir)) File.Delete(tempBackupDir); }
            catch (Exception ex) { PosLogger.Warn("BackupService.AnalizarDiferenciasZip.Cleanup", ex.Message); }
        }
    }

    /// <summary>
    /// Each product is keyed by its trimmed Codigo, or by "ID:{Id}" when Codigo is empty. The set
    /// ignores case, so "abc" and "ABC" collapse into one key, and the count can be lower than the
    /// row count. A missing file gives an empty set.
    /// </summary>
    private static HashSet<string> LeerClavesProductos(string dbPath)
    {
        var claves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(dbPath)) return claves;

        // Read-only mode keeps the analysis from writing to either file. A database without a
        // Productos table throws SqliteException.
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
        conn.Open();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, COALESCE(Codigo, '') FROM Productos;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            int id = reader.GetInt32(0);
            string codigo = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
            claves.Add(string.IsNullOrEmpty(codigo) ? $"ID:{id}" : codigo);
        }

        return claves;
    }


    /// <summary>
    /// The steps run in this order: extract and verify the backup before touching anything live,
    /// then take a safety backup, stop the server, release handles, replace the database, copy the
    /// extras, and reinitialise. Failures are logged and rethrown.
    /// </summary>
    public static void RestaurarDesdeZip(string zipPath)
    {
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            throw new FileNotFoundException("El archivo de respaldo seleccionado no existe.", zipPath);

        // Paso 1: extraer el ZIP a carpeta temporal — garantiza que el zip sea válido antes de tocar nada.
        string tempDir = Path.Combine(Path.GetTempPath(), $"pos_restore_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);

        // This is captured before any step runs, so the finally block still knows whether to
        // restart the server when a step throws.
        bool servidorEstabaCorriendo = App.EsServidorLocalActivo();

        try
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                string fullTempDir = Path.GetFullPath(tempDir);
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    string destPath = Path.GetFullPath(Path.Combine(tempDir, entry.FullName));
                    // Entries that resolve outside tempDir are dropped silently, not reported.
                    if (!destPath.StartsWith(fullTempDir, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                    string? destDirEntry = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(destDirEntry)) Directory.CreateDirectory(destDirEntry);
                    entry.ExtractToFile(destPath, overwrite: true);
                }
            }

            // Paso 2: localizar la BD en el ZIP y verificar integridad ANTES de tocar la BD actual.
            // Si el ZIP está dañado o no es válido, la restauración se aborta sin afectar nada.
            string? dbFile = Directory.GetFiles(tempDir, "*.db", SearchOption.AllDirectories)
                .OrderByDescending(f => Path.GetFileName(f).Equals("pos_data.db", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(dbFile) || !File.Exists(dbFile))
                throw new InvalidDataException("El respaldo ZIP no contiene una base de datos SQLite (.db) valida.");

            using (var checkConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbFile};Mode=ReadOnly"))
            {
                checkConn.Open();
                using var checkCmd = checkConn.CreateCommand();
                checkCmd.CommandText = "PRAGMA integrity_check;";
                var result = checkCmd.ExecuteScalar()?.ToString();
                // A healthy database returns the single row "ok". Otherwise the first problem
                // message ends up in the exception text.
                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"La base de datos del respaldo fallo la verificacion de integridad: {result}");
            }
            // Clearing the pool for this path releases the handle on the extracted file, so it can
            // be copied and the temp folder deleted later.
            using (var clearConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbFile};Mode=ReadOnly"))
                Microsoft.Data.Sqlite.SqliteConnection.ClearPool(clearConn);

            // Paso 3: respaldo de seguridad automático antes de sobreescribir (incluye WAL si estaba activo).
            if (!GenerarRespaldo("PreRestauracion") && File.Exists(DatabaseHelper.DbPath))
                throw new IOException("No se pudo generar el respaldo de seguridad previo; la restauracion se cancelo sin modificar la base de datos actual.");

            // Paso 4: detener servidor web para liberar el file lock sobre la BD.
            if (servidorEstabaCorriendo)
            {
                // This blocks until the server stops. A failure to stop is only logged, and the
                // later File.Copy may then hit a locked file.
                try { App.DetenerServidorLocalAsync().GetAwaiter().GetResult(); }
                catch (Exception srvEx) { PosLogger.Warn("BackupService.RestaurarDesdeZip.DetenerServidor", srvEx.Message); }
            }

            // ClearAllPools cierra TODAS las conexiones activas del proceso y libera los file handles.
            // Sin esto, File.Copy sobre la BD puede fallar con "file in use" si hay conexiones WAL abiertas.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Paso 5: reemplazar la BD actual con la del respaldo.
            string destDb = DatabaseHelper.DbPath;
            string? destDir = Path.GetDirectoryName(destDb);
            if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

            // Eliminar archivos WAL/SHM viejos de la BD actual antes de colocar la nueva.
            // Si sobreviven con el hash de WAL anterior, GetConnection() lanzará "database disk image is malformed".
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                string walShm = destDb + suffix;
                if (File.Exists(walShm))
                {
                    try { File.Delete(walShm); }
                    catch (Exception ex) { PosLogger.Warn("BackupService.RestaurarDesdeZip.DeleteWal", walShm + ": " + ex.Message); }
                }
            }

            // If the file is still locked, this throws, and the whole restore is logged and
            // rethrown with the live database left as it was.
            File.Copy(dbFile, destDb, overwrite: true);

            // Segunda pasada por si se generaron archivos WAL entre el Delete y el Copy (raro pero posible).
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                string walShm = destDb + suffix;
                if (File.Exists(walShm))
                {
                    try { File.Delete(walShm); }
                    catch (Exception ex) { PosLogger.Warn("BackupService.RestaurarDesdeZip.DeleteWalPost", walShm + ": " + ex.Message); }
                }
            }

            // Paso 6: restaurar archivos extras (config.json, logs, etc.) si existen en el zip.
            var extrasBase = Path.GetFullPath(AppDataFolder);
            // Every extracted file is visited, but the extension filter below skips the .db files,
            // since the database was already placed.
            foreach (var file in Directory.GetFiles(tempDir, "*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // No sobreescribir tokens de Google ni la BD (ya manejada arriba).
                if (ext is not (".json" or ".txt")) continue;

                var fileName = Path.GetFileName(file);
                // Proteger tokens y credenciales: se excluye credentials.json y cualquier archivo con "token" en el nombre.
                if (fileName.Contains("token", StringComparison.OrdinalIgnoreCase) ||
                    fileName.Equals("credentials.json", StringComparison.OrdinalIgnoreCase)) continue;

                // Los archivos guardados bajo el prefijo de subcarpeta "Otros/" se restauran en su lugar
                // real dentro del AppData, quitando ese prefijo.
                var relativo = Path.GetRelativePath(tempDir, file);
                if (relativo.Replace('\\', '/').StartsWith("Otros/", StringComparison.OrdinalIgnoreCase))
                    relativo = relativo["Otros".Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                string destFile = Path.GetFullPath(Path.Combine(AppDataFolder, relativo));
                // Guard de seguridad: asegurar que el destino quede dentro de AppDataFolder (anti zip-slip).
                if (!destFile.StartsWith(extrasBase, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    string? destDir2 = Path.GetDirectoryName(destFile);
                    if (!string.IsNullOrEmpty(destDir2)) Directory.CreateDirectory(destDir2);
                    File.Copy(file, destFile, overwrite: true);

                    // config.json vive en dos rutas posibles (AppData y AppData/Configuracion segun la
                    // version de AppConfig). Si ya existe en la otra ubicación, se actualiza también ahí
                    // para que AppConfig.Load() encuentre los ajustes restaurados.
                    if (fileName.Equals("config.json", StringComparison.OrdinalIgnoreCase))
                    {
                        string pathRaiz = Path.Combine(AppDataFolder, "config.json");
                        string pathConfigDir = Path.Combine(AppDataFolder, "Configuracion", "config.json");
                        if (!string.Equals(destFile, pathRaiz, StringComparison.OrdinalIgnoreCase) && File.Exists(pathRaiz))
                            File.Copy(file, pathRaiz, overwrite: true);
                        else if (!string.Equals(destFile, pathConfigDir, StringComparison.OrdinalIgnoreCase) && File.Exists(pathConfigDir))
                            File.Copy(file, pathConfigDir, overwrite: true);
                    }
                }
                catch (Exception ex) { PosLogger.Warn("BackupService.RestaurarDesdeZip.ExtraFile", $"{destFile}: {ex.Message}"); }
            }

            // Paso 7: invalidar cache de AppConfig y reinicializar esquema SQL.
            AppConfig.InvalidarCache();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            DatabaseHelper.InicializarBaseDeDatos();
        }
        catch (Exception ex)
        {
            PosLogger.Error("BackupService.RestaurarDesdeZip", ex, zipPath);
            throw;
        }
        finally
        {
            // Reiniciar servidor únicamente si estaba corriendo o si la config lo indica como habilitado.
            if (servidorEstabaCorriendo || AppConfig.Load(true).ServidorLocalHabilitado)
            {
                _ = Task.Run(async () =>
                {
                    try { await App.IniciarServidorLocalAsync(); }
                    catch (Exception ex) { PosLogger.Warn("BackupService.RestaurarDesdeZip.ReiniciarServidor", ex.Message); }
                });
            }

            // The temp extraction folder is removed whether the restore succeeded or not.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); }
            catch (Exception ex) { PosLogger.Warn("BackupService.RestaurarDesdeZip.Cleanup", ex.Message); }
        }
    }
}
