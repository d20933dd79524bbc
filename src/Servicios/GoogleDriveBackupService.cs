/*
 * Packs the POS data folder into a temporary zip and uploads it to a named Google Drive folder.
 * The zip holds a consistent SQLite snapshot plus the folder's other files, sorted into category
 * folders. After a completed upload it records the time in AppConfig and trims older files in that
 * Drive folder. It can also list and download those zips for a restore. Every Drive call first
 * goes through CrearDriveServiceAsync, which loads OAuth client secrets and a DPAPI-protected
 * token store kept under the data folder. In silent mode, missing or slow authentication makes the
 * calls return false or null instead of opening a browser.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using Google.Apis.Http;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Punto_de_Venta.Datos;
using System;
using System.Collections.Generic;
using System.IO;
using File = System.IO.File;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Punto_de_Venta.Servicios
{
    public static class GoogleDriveBackupService
    {
        /// <summary>
        /// DriveFile limits access to files this app created or opened, so folder lookups and
        /// listings only see items the app itself made.
        /// </summary>
        private static readonly string[] Scopes = { DriveService.Scope.DriveFile };
        private const string ApplicationName = "GalleNixPOS";
        /// <summary>
        /// ListarRespaldosDriveAsync writes this same folder name as a literal in its query, so a
        /// rename must be made in both places.
        /// </summary>
        private const string BackupFolderName = "Respaldos Chip&Chapa POS";

        /// <summary>
        /// Returns true only when Drive reports Completed. It returns false if silent mode finds no
        /// usable authentication, or if the upload ends in a status other than Completed or Failed.
        /// Zip, auth and upload exceptions are logged and rethrown. progreso receives values from 5
        /// to 100.
        /// </summary>
        public static async Task<bool> RespaldarEnDriveAsync(IProgress<int>? progreso, bool modoSilencioso = false)
        {
            string sourceFolder = DatabaseHelper.DbFolder;
            string dbPath = DatabaseHelper.DbPath;
            
            if (!Directory.Exists(sourceFolder))
                throw new DirectoryNotFoundException("No se encontro la carpeta de origen: " + sourceFolder);

            // The timestamp plus a GUID keeps the temp names unique, so overlapping runs do not
            // share or delete each other's files.
            string tempZipPath = Path.Combine(Path.GetTempPath(), $"POS_Backup_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.zip");
            string tempDbSnapshot = Path.Combine(Path.GetTempPath(), $"POS_DriveDb_{Guid.NewGuid():N}.db");
            try
            {
                // Zipping is synchronous file I/O, so it runs on the thread pool to keep the
                // caller's thread free.
                await Task.Run(() =>
                {
                    if (File.Exists(tempZipPath))
                    {
                        File.Delete(tempZipPath);
                    }

                    bool usarSnapshotDb = false;
                    if (File.Exists(dbPath))
                    {
                        // SQLite's online backup copies the live database into the temp file as
                        // one consistent image, even while the app keeps writing. Copying the .db
                        // file directly could miss pages still held in its WAL.
                        using (SqliteConnection sourceConnection = DatabaseHelper.GetConnection())
                        using (SqliteConnection destinationConnection = new SqliteConnection($"Data Source={tempDbSnapshot}"))
                        {
                            destinationConnection.Open();
                            sourceConnection.BackupDatabase(destinationConnection);
                        }

                        using (SqliteConnection snapshotConnection = new SqliteConnection($"Data Source={tempDbSnapshot}"))
                        {
                            // Pooled connections can keep the snapshot file open. Clearing the
                            // pool releases that handle so the file can be read into the zip and
                            // deleted in finally.
                            SqliteConnection.ClearPool(snapshotConnection);
                        }

                        usarSnapshotDb = File.Exists(tempDbSnapshot);
                        if (!usarSnapshotDb)
                        {
                            throw new InvalidOperationException("No se pudo generar la copia consistente de la base de datos.");
                        }
                    }

                    var dir = new DirectoryInfo(sourceFolder);
                    using (var zipToOpen = ZipFile.Open(tempZipPath, ZipArchiveMode.Create))
                    {
                        if (usarSnapshotDb)
                        {
                            // The snapshot goes in under its path relative to the data folder, not
                            // the category layout. For example, DbFolder C:\POS and DbPath
                            // C:\POS\pos.db give the entry "pos.db". A path that climbs out of the
                            // folder falls back to the bare file name.
                            string dbRelative = Path.GetRelativePath(sourceFolder, dbPath).Replace('\\', '/');
                            if (dbRelative.StartsWith("..", StringComparison.Ordinal))
                            {
                                dbRelative = Path.GetFileName(dbPath);
                            }

                            using var snapshotDbStream = new FileStream(tempDbSnapshot, FileMode.Open, FileAccess.Read, FileShare.Read);
                            var snapshotDbEntry = zipToOpen.CreateEntry(dbRelative, CompressionLevel.Optimal);
                            using (var entryStream = snapshotDbEntry.Open())
                            {
                                snapshotDbStream.CopyTo(entryStream);
                            }
                        }

                        var files = dir.EnumerateFiles("*", SearchOption.AllDirectories);
                        foreach (FileInfo fileInfo in files)
                        {
                            // The relative path comes from cutting the folder prefix off the full
                            // name. For example, C:\POS\Backups\a.zip with folder C:\POS gives
                            // "Backups\a.zip". The skip test below matches prefixes, so
                            // "GoogleDriveTokenStore" also covers GoogleDriveTokenStore_Secure,
                            // and any top-level name beginning with "Backups" is skipped too.
                            string relativePath = fileInfo.FullName.Length > sourceFolder.Length
                                    ? fileInfo.FullName.Substring(sourceFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                    : fileInfo.Name;

                            // Excluir respaldos, tokens, claves y archivos de base de datos (la base ya va como copia consistente)
                            if (relativePath.StartsWith("Backups", StringComparison.OrdinalIgnoreCase) ||
                                relativePath.StartsWith("GoogleDriveTokenStore", StringComparison.OrdinalIgnoreCase) ||
                                relativePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                                relativePath.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                                relativePath.EndsWith(".key", StringComparison.OrdinalIgnoreCase) ||
                                relativePath.EndsWith(".db", StringComparison.OrdinalIgnoreCase) ||
                                relativePath.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase) ||
                                relativePath.EndsWith(".db-shm", StringComparison.OrdinalIgnoreCase))
                                continue;
                                
                            // Any file that cannot be opened or copied is left out without
                            // logging, and the backup continues without it.
                            try
                            {
                                // Entry names come from ObtenerRutaEntradaZip, which regroups
                                // files into Tickets, Configuracion, Logs and Otros rather than
                                // mirroring the disk layout.
                                string entryName = ObtenerRutaEntradaZip(sourceFolder, fileInfo);

                                // FileShare.ReadWrite allows reading files that other code still
                                // holds open for writing.
                                using (var fileStreamIn = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    var zipEntry = zipToOpen.CreateEntry(entryName, CompressionLevel.Optimal);
                                    using (var zipEntryStream = zipEntry.Open())
                                    {
                                        fileStreamIn.CopyTo(zipEntryStream);
                                    }
                                }
                            }
                            catch (Exception) { } // Ignorar archivos bloqueados
                        }
                    }
                });

                // This check runs after the Task.Run has finished, so an empty or missing zip
                // stops the process before any network or authentication work.
                var zipInfo = new FileInfo(tempZipPath);
                if (!zipInfo.Exists || zipInfo.Length == 0)
                {
                    throw new InvalidOperationException("No se pudo generar el archivo de respaldo comprimido.");
                }

                // Reporting 5 marks local packing as done; upload progress is then scaled from 5
                // upward.
                progreso?.Report(5);

                // Nos conectamos a Drive
                using var driveService = await CrearDriveServiceAsync(DatabaseHelper.DbFolder, modoSilencioso);
                // Null only happens in silent mode: no valid token, no client secrets, or the
                // 15-second auth timeout. The temp files are still removed by finally.
                if (driveService == null) // Modo silencioso y no hay autenticacion, abortamos
                    return false;

                // Creamos o buscamos la carpeta
                string? folderId = await ObtenerOCrearCarpetaDriveAsync(driveService, BackupFolderName);

                // folderId is null when the lookup or creation failed, since those errors are
                // swallowed. In that case no parent is set, the zip lands in the Drive root, and
                // cleanup is skipped.
                var fileMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = $"Respaldo_POS_{DateTime.Now:yyyy-MM-dd_HHmmss}.zip",
                    MimeType = "application/zip",
                    Description = "Copia de seguridad automatica de Chip&Chapa POS"
                };

                if (!string.IsNullOrEmpty(folderId))
                {
                    fileMetadata.Parents = new List<string> { folderId };
                }

                // Subimos el archivo desde un stream para un bajo consumo de memoria
                using (var uploadStream = new FileStream(tempZipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The length is read once before the upload so each progress event can work
                    // out a percentage without touching the stream.
                    long totalBytes = uploadStream.Length;
                    // Creating the request with a stream gives a media upload that reads from the
                    // file in chunks instead of loading the whole zip into memory.
                    var request = driveService.Files.Create(fileMetadata, uploadStream, "application/zip");
                    request.Fields = "id, name, size";

                    request.ProgressChanged += (Google.Apis.Upload.IUploadProgress progress) =>
                    {
                        switch (progress.Status)
                        {
                            case Google.Apis.Upload.UploadStatus.Starting:
                                progreso?.Report(5);
                                break;
                            case Google.Apis.Upload.UploadStatus.Uploading:
                                if (totalBytes > 0)
                                {
                                    // Multiplying by 100L keeps the math in long, which avoids
                                    // overflow on large files. For example, 2,500,000 of
                                    // 10,000,000 bytes gives 25. Clamping to 5–99 means 100 is
                                    // only reported on Completed.
                                    int pct = (int)((progress.BytesSent * 100L) / totalBytes);
                                    progreso?.Report(Math.Clamp(pct, 5, 99));
                                }
                                break;
                            case Google.Apis.Upload.UploadStatus.Completed:
                                progreso?.Report(100);
                                break;
                        }
                    };

                    // Ejecutamos la subida de forma asíncrona
                    var uploadResult = await request.UploadAsync();
                    // On a failed upload, the library's own exception is rethrown if there is one,
                    // otherwise a generic one. Either way it reaches the outer catch, which logs
                    // it and rethrows.
                    if (uploadResult.Status == UploadStatus.Failed)
                    {
                        throw uploadResult.Exception ?? new Exception("La subida a Google Drive no se completo.");
                    }

                    // Only a Completed upload records the date and triggers cleanup. Any other
                    // non-failed status returns false without either step.
                    bool completado = uploadResult.Status == UploadStatus.Completed;
                    // Recording and cleanup both swallow their own errors, so once the upload is
                    // done neither can turn the result into a failure.
                    if (completado)
                    {
                        // ✅ Registrar respaldo exitoso
                        RegistrarRespaldoExitoso();
                        
                        // ✅ Limpiar respaldos antiguos en Drive
                        await LimpiarRespaldosAntiguosDriveAsync(driveService, folderId);
                    }

                    return completado;
                }
            }
            catch (Exception ex)
            {
                // The silent-mode flag goes into the log context, and the bare throw keeps the
                // original stack trace for the caller.
                PosLogger.Error("GoogleDriveBackupService.RespaldarEnDriveAsync", ex, $"Silencioso={modoSilencioso}");
                throw;
            }
            finally
            {
                // finally runs on every exit, including the early false return. It deletes the
                // snapshot and then the zip. A failed delete is only warned, so the temp file
                // stays on disk.
                if (File.Exists(tempDbSnapshot))
                {
                    try
                    {
                        File.Delete(tempDbSnapshot);
                    }
                    catch (Exception ex)
                    {
                        PosLogger.Warn("GoogleDriveBackupService.CleanupSnapshot", ex.Message);
                    }
                }

                if (File.Exists(tempZipPath))
                {
                    try
                    {
                        File.Delete(tempZipPath);
                    }
                    catch (Exception ex)
                    {
                        PosLogger.Warn("GoogleDriveBackupService.CleanupZip", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Verifica si el usuario está autenticado con Google Drive
        /// </summary>
        public static bool UsuarioEstaAutenticado()
        {
            try
            {
                // This folder name must match the one CrearDriveServiceAsync uses for the token
                // store.
                string tokenFolder = Path.Combine(DatabaseHelper.DbFolder, "GoogleDriveTokenStore_Secure");

                if (!Directory.Exists(tokenFolder))
                    return false;

                // Intentamos crear el data store para verificar la existencia del token
                var dataStore = new DpapiDataStore(tokenFolder);
                // "user" is the same key passed to AuthorizeAsync, so this checks the token saved
                // by the interactive sign-in.
                return dataStore.TieneTokenValido("user");
            }
            catch (Exception ex)
            {
                PosLogger.Warn("GoogleDriveBackupService.UsuarioEstaAutenticado", ex.Message);
                // Any error while checking counts as not authenticated instead of reaching the
                // caller.
                return false;
            }
        }

        /// <summary>
        /// Registra que se realizó un respaldo exitosamente
        /// </summary>
        public static void RegistrarRespaldoExitoso()
        {
            try
            {
                // A failed load or save is only logged. A completed upload still returns true even
                // if its date was not stored.
                AppConfig config = AppConfig.Load(false);
                config.UltimoRespaldoDriveFecha = DateTime.Now;
                config.Save();
            }
            catch (Exception ex)
            {
                PosLogger.Error("GoogleDriveBackupService.RegistrarRespaldoExitoso", ex, null);
            }
        }

        /// <summary>
        /// Obtiene la fecha del último respaldo en Google Drive
        /// </summary>
        public static DateTime? ObtenerUltimaFechaRespaldo()
        {
            try
            {
                AppConfig config = AppConfig.Load(false);
                // Returns null both when no backup has been recorded and when the config cannot be
                // loaded. Callers cannot tell these two cases apart.
                return config.UltimoRespaldoDriveFecha;
            }
            catch (Exception ex)
            {
                PosLogger.Warn("GoogleDriveBackupService.ObtenerUltimaFechaRespaldo", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Obtiene el texto descriptivo del último respaldo
        /// </summary>
        public static string ObtenerTextoUltimoRespaldo()
        {
            // Formats the age of the last backup in local time. For example, 90 seconds gives
            // "hace 1 minuto", 3 h 59 min gives "hace 3 horas", 1.5 days gives "hace 1 dia", and
            // 45 days shows the absolute date.
            DateTime? ultimaFecha = ObtenerUltimaFechaRespaldo();
            if (ultimaFecha == null)
                return "Ultimo respaldo: Sin respaldos registrados";

            TimeSpan diferencia = DateTime.Now - ultimaFecha.Value;

            // Evitar "hace 0 min": si el respaldo fue sólo segundos atrás, mostrar "Hace un momento"
            if (diferencia.TotalSeconds < 0 || diferencia.TotalMinutes < 1)
                return "Ultimo respaldo hace un momento";
            if (diferencia.TotalMinutes < 60)
            {
                int mins = Math.Max(1, (int)diferencia.TotalMinutes);
                return mins == 1 ? $"Ultimo respaldo hace 1 minuto" : $"Ultimo respaldo hace {mins} minutos";
            }
            if (diferencia.TotalHours < 24)
            {
                int hrs = (int)diferencia.TotalHours;
                return hrs == 1 ? $"Ultimo respaldo hace 1 hora" : $"Ultimo respaldo hace {hrs} horas";
            }
            if (diferencia.TotalDays < 30)
            {
                int dias = (int)diferencia.TotalDays;
                return dias == 1 ? $"Ultimo respaldo hace 1 dia" : $"Ultimo respaldo hace {dias} dias";
            }

            return $"Ultimo respaldo: {ultimaFecha.Value:dd/MM/yyyy HH:mm}";
        }

        /// <summary>
        /// Maps a data-folder file to its zip entry. For example, "Tickets\T1.txt" stays
        /// "Tickets/T1.txt", a root "Ticket_0042.txt" becomes "Tickets/Ticket_0042.txt",
        /// "sub\app.json" becomes "Configuracion/app.json", and "reporte.pdf" becomes
        /// "Otros/reporte.pdf". Outside Tickets only the file name is kept, so same-named files in
        /// different subfolders produce entries with the same name.
        /// </summary>
        private static string ObtenerRutaEntradaZip(string sourceFolder, FileInfo fileInfo)
        {
            string relativePath = fileInfo.FullName.Length > sourceFolder.Length
                ? fileInfo.FullName.Substring(sourceFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : fileInfo.Name;

            // Converting backslashes to forward slashes lets the Tickets prefix test match Windows
            // paths and gives portable zip entry names.
            relativePath = relativePath.Replace('\\', '/');

            if (relativePath.StartsWith("Tickets/", StringComparison.OrdinalIgnoreCase) ||
                relativePath.Equals("Tickets", StringComparison.OrdinalIgnoreCase))
            {
                return relativePath;
            }

            string ext = fileInfo.Extension.ToLowerInvariant();
            string fileName = fileInfo.Name;

            // This test runs before the log rule, so "Ticket_log.txt" goes to Tickets rather than
            // Logs.
            if (fileName.StartsWith("Ticket_", StringComparison.OrdinalIgnoreCase) && ext == ".txt")
            {
                return "Tickets/" + fileName;
            }

            if (ext == ".db" || ext == ".db-wal" || ext == ".db-shm")
            {
                return "BaseDatos/" + fileName;
            }

            if (ext == ".json")
            {
                return "Configuracion/" + fileName;
            }

            // "log" can appear anywhere in a .txt name, so a file such as "catalogo.txt" is filed
            // under Logs.
            if (ext == ".log" || (ext == ".txt" && fileName.Contains("log", StringComparison.OrdinalIgnoreCase)))
            {
                return "Logs/" + fileName;
            }

            return "Otros/" + fileName;
        }

        /// <summary>
        /// Returns the ID of the first non-trashed folder with this exact name, creating one if
        /// none is found. Any error returns null, and the caller then uploads to the Drive root.
        /// </summary>
        private static async Task<string?> ObtenerOCrearCarpetaDriveAsync(DriveService service, string nombreCarpeta)
        {
            try
            {
                var listRequest = service.Files.List();
                listRequest.Q = $"mimeType = 'application/vnd.google-apps.folder' and name = '{nombreCarpeta}' and trashed = false";
                listRequest.Spaces = "drive";
                listRequest.Fields = "files(id, name)";
                
                var result = await listRequest.ExecuteAsync();
                if (result.Files != null && result.Files.Count > 0)
                {
                    return result.Files[0].Id;
                }

                // Si no existe, la creamos en la raíz
                var folderMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = nombreCarpeta,
                    MimeType = "application/vnd.google-apps.folder",
                    Description = "Carpeta de respaldos de Chip&Chapa POS"
                };

                // No parent is set, so the new folder is created in the root of My Drive.
                var createRequest = service.Files.Create(folderMetadata);
                createRequest.Fields = "id";
                var folder = await createRequest.ExecuteAsync();
                
                return folder.Id;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the newest maxRespaldos files in the folder and deletes the rest. The limit comes
        /// from config when it is above zero, otherwise 5. For example, 8 files with a limit of 5
        /// deletes the 3 oldest. All non-folder files count, zip or not, and every error is
        /// swallowed.
        /// </summary>
        private static async Task LimpiarRespaldosAntiguosDriveAsync(DriveService service, string? folderId)
        {
            try
            {
                // Without a folder ID the query below cannot be scoped, so nothing is deleted.
                if (string.IsNullOrEmpty(folderId)) return;

                // Configuración de límite de respaldos
                int maxRespaldos = 5;
                try
                {
                    AppConfig config = AppConfig.Load(false);
                    if (config.MaxRespaldosDrive > 0)
                        maxRespaldos = config.MaxRespaldosDrive;
                }
                catch { }

                var listRequest = service.Files.List();
                listRequest.Q = $"'{folderId}' in parents and mimeType != 'application/vnd.google-apps.folder' and trashed = false";
                listRequest.Spaces = "drive";
                listRequest.Fields = "files(id, name, createdTime)";
                // Newest-first order is what makes Skip(maxRespaldos) land on the oldest files.
                // Only this first page of up to 100 files is examined.
                listRequest.OrderBy = "createdTime desc";
                listRequest.PageSize = 100; // Traer bastantes para contar bien

                var result = await listRequest.ExecuteAsync();
                if (result.Files != null && result.Files.Count > maxRespaldos)
                {
                    // Los archivos vienen ordenados por fecha descendente (el más reciente primero)
                    // Borramos todo lo que vaya después de los primeros maxRespaldos (los más antiguos)
                    var archivosBorrar = result.Files.Skip(maxRespaldos);
                    foreach (var file in archivosBorrar)
                    {
                        try
                        {
                            // Drive v3 Files.Delete removes the file permanently instead of moving
                            // it to the trash.
                            await service.Files.Delete(file.Id).ExecuteAsync();
                        }
                        catch (Exception) { } // Ignorar si no se puede borrar un archivo individual
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Resolves OAuth client secrets in a fixed order. First it tries gdrive_client.dat,
        /// decrypted with DPAPI for the current Windows user. Next it tries the first existing
        /// credentials.json candidate, which is also encrypted into that .dat for later runs. Last
        /// it falls back to an embedded resource, which can be null. If decryption fails, for
        /// example under another Windows user, it falls through and the .dat is rewritten. The
        /// caller disposes the returned stream.
        /// </summary>
        private static Stream? ObtenerStreamCredencialesOAuth(string sourceFolder)
        {
            string configFolder = Path.Combine(sourceFolder, "Configuracion");
            string encryptedPath = Path.Combine(configFolder, "gdrive_client.dat");
            
            if (File.Exists(encryptedPath))
            {
                try
                {
                    byte[] encryptedData = File.ReadAllBytes(encryptedPath);
                    byte[] decryptedJson = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                    return new MemoryStream(decryptedJson, false);
                }
                catch { }
            }

            // Candidates are checked in order: the config folder, the data folder, the app base
            // folder, then three folders above the base folder.
            string[] candidatePaths = new[]
            {
                Path.Combine(configFolder, "credentials.json"),
                Path.Combine(sourceFolder, "credentials.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "credentials.json"),
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "credentials.json"))
            };

            foreach (string candidatePath in candidatePaths)
            {
                try
                {
                    if (File.Exists(candidatePath))
                    {
                        byte[] rawJson = File.ReadAllBytes(candidatePath);
                        try
                        {
                            Directory.CreateDirectory(configFolder);
                            byte[] encrypted = ProtectedData.Protect(rawJson, null, DataProtectionScope.CurrentUser);
                            File.WriteAllBytes(encryptedPath, encrypted);
                        }
                        catch { }
                        // The raw bytes are returned even when writing the encrypted copy failed,
                        // so authentication can go ahead either way.
                        return new MemoryStream(rawJson, false);
                    }
                }
                catch { }
            }

            // The manifest name must match the embedded resource exactly. If it does not, the
            // result is null and the caller treats the credentials as missing.
            return Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream("Punto_de_Venta.credentials.json");
        }

        /// <summary>
        /// In silent mode it returns null before any browser prompt when no valid token exists,
        /// when no client secrets are found, or when authorization takes more than 15 seconds. In
        /// interactive mode AuthorizeAsync may open a browser and wait with no timeout, and missing
        /// secrets throw. The caller owns and disposes the returned service.
        /// </summary>
        private static async Task<DriveService?> CrearDriveServiceAsync(string sourceFolder, bool modoSilencioso)
        {
            var dataStore = new DpapiDataStore(Path.Combine(sourceFolder, "GoogleDriveTokenStore_Secure"));

            // Checking the stored token first keeps silent runs from reaching AuthorizeAsync,
            // which would otherwise start an interactive sign-in.
            if (modoSilencioso && !dataStore.TieneTokenValido("user"))
            {
                return null;
            }

            UserCredential credential;
            using (Stream? stream = ObtenerStreamCredencialesOAuth(sourceFolder))
            {
                if (stream == null)
                {
                    if (modoSilencioso) return null;
                    throw new FileNotFoundException("No se encontro 'credentials.json' en la carpeta de configuracion del POS para conectar con Google Drive.");
                }

                // The timeout source exists only in silent mode. Interactive sign-in uses
                // CancellationToken.None and waits for the user.
                using var authCts = modoSilencioso ? new CancellationTokenSource(TimeSpan.FromSeconds(15)) : null;
                var authToken = authCts?.Token ?? CancellationToken.None;

                try
                {
                    credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                        GoogleClientSecrets.FromStream(stream).Secrets,
                        Scopes,
                        "user",
                        authToken,
                        dataStore);
                }
                catch (OperationCanceledException) when (modoSilencioso)
                {
                    // The when filter limits this to silent mode. A cancellation during
                    // interactive sign-in still reaches the caller.
                    return null;
                }
            }

            // Passing the credential as HttpClientInitializer attaches its access token to every
            // request and refreshes it when needed.
            return new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName
            });
        }

        /// <summary>
        /// Obtiene la lista de archivos .zip de respaldo dentro de la carpeta "Respaldos Chip&Chapa POS" en Google Drive.
        /// </summary>
        public static async Task<List<BackupService.RespaldoItem>> ListarRespaldosDriveAsync()
        {
            // Returns up to 30 of the newest non-folder files in the backup folder, keeping only
            // names ending in .zip. If other files are present, fewer than 30 zips can come back.
            // An empty list also means the folder was not found.
            var lista = new List<BackupService.RespaldoItem>();
            using var driveService = await CrearDriveServiceAsync(DatabaseHelper.DbFolder, modoSilencioso: false);
            if (driveService == null)
                return lista;

            // Buscar carpeta raíz "Respaldos Chip&Chapa POS"
            var listRoot = driveService.Files.List();
            // If several folders share this name, only the first one returned is used.
            listRoot.Q = "mimeType = 'application/vnd.google-apps.folder' and name = 'Respaldos Chip&Chapa POS' and trashed = false";
            listRoot.Spaces = "drive";
            listRoot.Fields = "files(id, name)";
            var rootResult = await listRoot.ExecuteAsync();
            string? folderId = rootResult.Files?.FirstOrDefault()?.Id;

            if (string.IsNullOrEmpty(folderId))
                return lista;

            // Listar archivos dentro de la carpeta raíz
            var listFiles = driveService.Files.List();
            listFiles.Q = $"'{folderId}' in parents and mimeType != 'application/vnd.google-apps.folder' and trashed = false";
            listFiles.Spaces = "drive";
            listFiles.Fields = "files(id, name, createdTime, size)";
            listFiles.OrderBy = "createdTime desc";
            listFiles.PageSize = 30;

            var filesResult = await listFiles.ExecuteAsync();
            if (filesResult.Files != null)
            {
                foreach (var f in filesResult.Files)
                {
                    if (!string.IsNullOrEmpty(f.Name) && f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        // A file without a creation time is dated now, and a missing size becomes
                        // 0. DriveFileId is what DescargarRespaldoDriveAsync expects later.
                        lista.Add(new BackupService.RespaldoItem
                        {
                            Nombre = f.Name,
                            Fecha = f.CreatedTimeDateTimeOffset?.LocalDateTime ?? DateTime.Now,
                            Origen = "Google Drive",
                            DriveFileId = f.Id ?? string.Empty,
                            TamanoBytes = f.Size ?? 0L
                        });
                    }
                }
            }

            return lista;
        }

        /// <summary>
        /// Descarga un archivo de respaldo de Google Drive a una ruta temporal local.
        /// Devuelve la ruta temporal donde quedó guardado el archivo .zip.
        /// </summary>
        public static async Task<string> DescargarRespaldoDriveAsync(string fileId)
        {
            // A blank ID is rejected before any authentication or network work.
            if (string.IsNullOrWhiteSpace(fileId))
                throw new ArgumentException("ID de archivo de Drive invalido.");

            // The service is created in interactive mode, so it can open a browser sign-in. The ??
            // throw turns a null result into an error.
            using var driveService = await CrearDriveServiceAsync(DatabaseHelper.DbFolder, modoSilencioso: false)
                                     ?? throw new InvalidOperationException("No se pudo conectar con Google Drive.");

            // The caller owns the downloaded temp zip and is responsible for deleting it. This
            // method does not clean it up.
            string tempZip = Path.Combine(Path.GetTempPath(), $"POS_DriveRestore_{Guid.NewGuid():N}.zip");
            var request = driveService.Files.Get(fileId);
            using (var fs = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The file stream is closed when this block ends, before the path is returned, so
                // the caller can open the file right away.
                await request.DownloadAsync(fs);
            }

            return tempZip;
        }
    }
}
