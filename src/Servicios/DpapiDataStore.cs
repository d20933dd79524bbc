/*
 * Implements the Google APIs IDataStore by storing each key in its own file, named key +
 * ".secure", inside one folder. The value is serialized to JSON with Newtonsoft, encoded as UTF-8
 * and protected with Windows DPAPI for the current user. Reading reverses these steps and returns
 * default when the file is missing, empty, or cannot be decrypted or parsed, so data written under
 * another Windows account reads as absent. Deletes swallow file errors, while StoreAsync lets
 * encryption and I/O exceptions propagate. Every method runs synchronously and returns a completed
 * task.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Google.Apis.Util.Store;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace Punto_de_Venta.Servicios;

public class DpapiDataStore : IDataStore
{
    private readonly string _folderPath;

    /// <summary>
    /// Creates the folder up front so later writes need no existence check.
    /// </summary>
    public DpapiDataStore(string folderPath)
    {
        _folderPath = folderPath;
        if (!Directory.Exists(_folderPath))
        {
            Directory.CreateDirectory(_folderPath);
        }
    }

    /// <summary>
    /// Deletes every file in the folder, not only .secure files, and skips any file that cannot be
    /// deleted.
    /// </summary>
    public Task ClearAsync()
    {
        if (Directory.Exists(_folderPath))
        {
            foreach (var file in Directory.GetFiles(_folderPath))
            {
                try { File.Delete(file); } catch { }
            }
        }
        return Task.CompletedTask;
    }

    public Task DeleteAsync<T>(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            throw new ArgumentException("La clave no puede estar vacia", nameof(key));
        }

        var filePath = GetFilePath(key);
        if (File.Exists(filePath))
        {
            try { File.Delete(filePath); } catch { }
        }

        return Task.CompletedTask;
    }

    public Task<T?> GetAsync<T>(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            throw new ArgumentException("La clave no puede estar vacia", nameof(key));
        }

        var filePath = GetFilePath(key);
        if (File.Exists(filePath))
        {
            try
            {
                var cipherBytes = File.ReadAllBytes(filePath);
                if (cipherBytes.Length > 0)
                {
                    // Desencriptar los bytes crudos por DPAPI a nivel de usuario de Windows
                    var plainBytes = ProtectedData.Unprotect(cipherBytes, null, DataProtectionScope.CurrentUser);
                    var json = Encoding.UTF8.GetString(plainBytes);
                    return Task.FromResult(JsonConvert.DeserializeObject<T>(json));
                }
            }
            catch (Exception)
            {
                // Si la desencriptacion falla o el archivo esta danado, retornar null implica que sea causa de reinicio de OAuth
            }
        }

        return Task.FromResult(default(T));
    }

    public Task StoreAsync<T>(string key, T value)
    {
        if (string.IsNullOrEmpty(key))
        {
            throw new ArgumentException("La clave no puede estar vacia", nameof(key));
        }

        var filePath = GetFilePath(key);
        var json = JsonConvert.SerializeObject(value);
        var plainBytes = Encoding.UTF8.GetBytes(json);

        // Encriptar con DPAPI antes de escribir a disco
        var cipherBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);

        // Escribir a un archivo temporal y luego reemplazar el definitivo
        var tempPath = filePath + ".tmp";
        // The old file is replaced only after the new bytes are fully written to the .tmp file, so
        // a write that fails partway leaves the previous value in place.
        File.WriteAllBytes(tempPath, cipherBytes);
        File.Move(tempPath, filePath, true);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks only that the file decrypts to non-whitespace text, without deserializing it; any
    /// exception gives false.
    /// </summary>
    public bool TieneTokenValido(string key)
    {
        try
        {
            string filePath = GetFilePath(key);
            if (!File.Exists(filePath)) return false;

            var cipherBytes = File.ReadAllBytes(filePath);
            if (cipherBytes.Length == 0) return false;

            byte[] clearBytes = ProtectedData.Unprotect(cipherBytes, null, DataProtectionScope.CurrentUser);
            if (clearBytes == null || clearBytes.Length == 0) return false;

            string json = Encoding.UTF8.GetString(clearBytes);
            return !string.IsNullOrWhiteSpace(json);
        }
        catch
        {
            return false;
        }
    }

    private string GetFilePath(string key)
    {
        return Path.Combine(_folderPath, key + ".secure");
    }
}
