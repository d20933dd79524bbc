/*
 * Keeps held sales in the SQLite table VentasEnEspera, and each method opens and disposes its own
 * connection from DatabaseHelper.GetConnection. Save turns the cart into JSON, inserts one row and
 * writes the new row id back onto the object. Load first deletes rows older than 48 hours, then
 * reads the rest with the highest Id first and rebuilds each cart from its JSON. Delete removes
 * one row by Id. Dates are stored as round-trip "o" text, and the purge compares that text against
 * a cutoff in the same format.
 */
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Modelos;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Punto_de_Venta.Datos
{
    public static class VentaEnEsperaDB
    {
        public static List<VentaEnEspera> Load()
        {
            var lista = new List<VentaEnEspera>();
            using var conn = DatabaseHelper.GetConnection();

            // Any failure in the purge is swallowed, so a failed cleanup never stops the read
            // below.
            try
            {
                // The cutoff is 48 hours before now: if it is 10:00 on a Thursday, rows dated
                // before 10:00 on Tuesday are deleted.
                var limite = DateTime.Now.AddHours(-48).ToString("o", CultureInfo.InvariantCulture);
                using var cmdPurge = conn.CreateCommand();
                cmdPurge.CommandText = "DELETE FROM VentasEnEspera WHERE FechaHora < @limite;";
                cmdPurge.Parameters.AddWithValue("@limite", limite);
                cmdPurge.ExecuteNonQuery();
            }
            catch { }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    SELECT Id, FechaHora, Identificador, TotalNeto, TotalItems, CarritoJson 
                    FROM VentasEnEspera 
                    ORDER BY Id DESC;";

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int id = r.GetInt32(0);
                string fechaTxt = r.GetString(1);
                string ident = r.GetString(2);
                // Totals are read as doubles and turned into decimal, the reverse of the
                // conversion Save uses.
                decimal totalNeto = Convert.ToDecimal(r.GetDouble(3));
                decimal totalItems = Convert.ToDecimal(r.GetDouble(4));
                string json = r.GetString(5);

                // Falls back to invariant culture; if both parses fail, fecha stays DateTime.MinValue.
                if (!DateTime.TryParse(fechaTxt, CultureInfo.GetCultureInfo("es-MX"), DateTimeStyles.None, out var fecha))
                    DateTime.TryParse(fechaTxt, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha);

                List<ItemCarrito>? items = null;
                // Bad JSON is swallowed and leaves items null, and null becomes an empty cart, so
                // a damaged row still loads with its totals.
                try { items = JsonSerializer.Deserialize<List<ItemCarrito>>(json); } catch { }

                lista.Add(new VentaEnEspera
                {
                    Id = id,
                    FechaHora = fecha,
                    Identificador = ident,
                    TotalNeto = totalNeto,
                    TotalItems = totalItems,
                    Items = items ?? new List<ItemCarrito>()
                });
            }

            return lista;
        }

        public static int Save(VentaEnEspera venta)
        {
            using var conn = DatabaseHelper.GetConnection();
            using var cmd = conn.CreateCommand();

            // Only the items go into JSON; the totals are stored in their own columns and are not
            // recomputed from the items.
            var json = JsonSerializer.Serialize(venta.Items);

            // The insert and last_insert_rowid run in one command on one connection, so the scalar
            // result is this row's id.
            cmd.CommandText = @"
                INSERT INTO VentasEnEspera (FechaHora, Identificador, TotalNeto, TotalItems, CarritoJson)
                VALUES (@fecha, @ident, @total, @items, @json);
                SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("@fecha", venta.FechaHora.ToString("o", CultureInfo.InvariantCulture));
            // A null Identificador is stored as an empty string, because Load reads that column
            // with GetString.
            cmd.Parameters.AddWithValue("@ident", venta.Identificador ?? string.Empty);
            cmd.Parameters.AddWithValue("@total", Convert.ToDouble(venta.TotalNeto));
            cmd.Parameters.AddWithValue("@items", Convert.ToDouble(venta.TotalItems));
            cmd.Parameters.AddWithValue("@json", json);

            // A null scalar gives 0, and that 0 is also assigned to venta.Id.
            var id = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            venta.Id = id;
            return id;
        }

        public static void Delete(int id)
        {
            using var conn = DatabaseHelper.GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM VentasEnEspera WHERE Id = @id;";
            cmd.Parameters.AddWithValue("@id", id);
            // If no row has this id, nothing is deleted and no error is raised.
            cmd.ExecuteNonQuery();
        }
    }
}
