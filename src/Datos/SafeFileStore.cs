using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Punto_de_Venta.Datos
{
    public static class SafeFileStore
    {
        /// <summary>
        /// One lock for the whole process serializes every write through this class, for any path.
        /// Two writers therefore never share a .tmp file.
        /// </summary>
        private static readonly object FileLock = new object();

        public static void WriteAllLinesAtomic(string destinationPath, IEnumerable<string> lines, Encoding? encoding = null)
        {
            encoding = encoding ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            var folder = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) Directory.CreateDirectory(folder);

            // The temp and backup files sit beside the destination, so Replace and Move stay on
            // the same volume.
            string tempFile = destinationPath + ".tmp";
            string backupFile = destinationPath + ".bak";

            lock (FileLock)
            {
                // 1) Escribir a archivo temporal
                using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                using (var sw = new StreamWriter(fs, encoding))
                {
                    foreach (var ln in lines)
                        sw.WriteLine(ln);
                    sw.Flush();
                    // Forces the data to disk before the swap, so the replaced file holds the
                    // complete new content.
                    fs.Flush(flushToDisk: true);
                }

                // 2) Reemplazar de forma atómica en la medida de lo posible
                if (File.Exists(destinationPath))
                {
                    try
                    {
                        // Swaps in one step. The old content is kept in .bak until the swap
                        // succeeds.
                        File.Replace(tempFile, destinationPath, backupFile, ignoreMetadataErrors: true);
                        // Si Replace funciona, eliminamos backup si todo fue bien
                        // Si el backup no se puede borrar, el destino ya tiene el contenido nuevo
                        try { if (File.Exists(backupFile)) File.Delete(backupFile); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                    catch
                    {
                        // Si Replace falla, intentar una estrategia alternativa: mover
                        File.Delete(destinationPath);
                        File.Move(tempFile, destinationPath);
                    }
                }
                else
                {
                    // File.Move fails if the target exists; this branch runs only when it did not.
                    File.Move(tempFile, destinationPath);
                }
            }
        }
    }
}
