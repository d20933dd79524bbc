/*
 * Appends timestamped ERROR, WARN and INFO entries to logs\pos_errores.log under
 * DatabaseHelper.DbFolder. Every entry passes through EscribirLineaSegura, which serialises
 * writers with a lock, creates the folder if needed, rotates the file at 2 MB into a single
 * pos_errores.old.log, and swallows any failure.
 */
using System;
using System.IO;
using System.Text;
using Punto_de_Venta.Datos;

namespace Punto_de_Venta.Servicios;

/// <summary>
/// Logger minimalista sin dependencias externas.
/// Escribe en logs\pos_errores.log dentro de la carpeta de datos, rotando el archivo al superar 2 MB.
/// </summary>
public static class PosLogger
{
    /// <summary>
    /// Serialises writers within this process only.
    /// </summary>
    private static readonly object _logLock = new();
    private const long MaxLogSizeBytes = 2L * 1024 * 1024; // 2 MB

    private static string LogFilePath => Path.Combine(DatabaseHelper.DbFolder, "logs", "pos_errores.log");

    /// <summary>
    /// A null exception writes nothing. Only the first inner exception's type and message are
    /// logged, without its stack trace.
    /// </summary>
    public static void Error(string origen, Exception ex, string? detalle = null)
    {
        if (ex == null) return;
        var sb = new StringBuilder();
        sb.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] [ERROR] [")
          .Append(origen).Append("] ");
        if (!string.IsNullOrWhiteSpace(detalle))
        {
            sb.Append(detalle).Append(" | ");
        }
        sb.Append(ex.GetType().Name).Append(": ").AppendLine(ex.Message);
        if (!string.IsNullOrWhiteSpace(ex.StackTrace))
        {
            sb.AppendLine(ex.StackTrace);
        }
        if (ex.InnerException != null)
        {
            sb.Append("  --> Inner ").Append(ex.InnerException.GetType().Name).Append(": ")
              .AppendLine(ex.InnerException.Message);
        }
        EscribirLineaSegura(sb.ToString());
    }

    public static void Warn(string origen, string mensaje)
    {
        // Blank messages are ignored rather than written as empty entries.
        if (string.IsNullOrWhiteSpace(mensaje)) return;
        EscribirLineaSegura($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [WARN] [{origen}] {mensaje}{Environment.NewLine}");
    }

    public static void Warn(string origen, Exception ex)
    {
        if (ex == null) return;
        // Writes only the exception type and message; no stack trace is included.
        Warn(origen, $"{ex.GetType().Name}: {ex.Message}");
    }

    public static void Info(string origen, string mensaje)
    {
        if (string.IsNullOrWhiteSpace(mensaje)) return;
        EscribirLineaSegura($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [INFO] [{origen}] {mensaje}{Environment.NewLine}");
    }

    private static void EscribirLineaSegura(string texto)
    {
        try
        {
            lock (_logLock)
            {
                var ruta = LogFilePath;
                var carpeta = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(carpeta) && !Directory.Exists(carpeta))
                {
                    Directory.CreateDirectory(carpeta);
                }

                // Rotacion simple: si supera 2MB mueve el archivo actual a .old.log y empieza uno nuevo.
                if (File.Exists(ruta) && new FileInfo(ruta).Length >= MaxLogSizeBytes)
                {
                    var rutaOld = Path.Combine(carpeta ?? DatabaseHelper.DbFolder, "pos_errores.old.log");
                    if (File.Exists(rutaOld))
                    {
                        File.Delete(rutaOld);
                    }
                    File.Move(ruta, rutaOld);
                }

                // Appends with UTF-8, so the emoji and accented text from other services are
                // written intact.
                File.AppendAllText(ruta, texto, Encoding.UTF8);
            }
        }
        catch
        {
            // El logger nunca debe propagar excepciones ni tumbar el hilo de ejecucion.
        }
    }
}
