/*
 * Loads and saves the restock batch list as indented JSON in lotes.json inside
 * DatabaseHelper.DbFolder.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Datos;

public static class LoteDB
{
    private static string FilePath => Path.Combine(DatabaseHelper.DbFolder, "lotes.json");
    private static readonly string LegacyFilePath = "lotes.json";

    public static List<LoteRestock> Load()
    {
        // Prefers the file in DbFolder, then lotes.json in the working directory; with neither, or
        // a JSON null, the result is an empty list.
        var path = File.Exists(FilePath)
            ? FilePath
            : File.Exists(LegacyFilePath) ? LegacyFilePath : null;

        if (path is null)
        {
            return new List<LoteRestock>();
        }

        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<List<LoteRestock>>(json) ?? new List<LoteRestock>();
    }

    public static void Save(IEnumerable<LoteRestock> lotes)
    {
        Directory.CreateDirectory(DatabaseHelper.DbFolder);
        var json = JsonSerializer.Serialize(lotes, new JsonSerializerOptions { WriteIndented = true });
        // Always writes under DbFolder, so after one save later loads stop reading the
        // working-directory file.
        SafeFileStore.WriteAllLinesAtomic(FilePath, new[] { json }, null);
    }
}
