/*
 * Stores promotions in a SQLite Promociones table and maps each row to a Promocion. AsegurarTabla
 * creates the table if it is missing before each public operation uses its connection. A static
 * flag keeps that from running more than once per process. LoadAll returns every promotion, newest
 * Id first. As it reads, it switches off promotions that are still active but that EstaVencida
 * reports as expired, both in the returned objects and in the table. Save inserts when Id is 0 and
 * updates otherwise, and reports failure through a bool and a message instead of throwing; Update
 * delegates to it.
 */
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Modelos;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Punto_de_Venta.Datos
{
    public static class PromocionDbStore
    {
        /// <summary>
        /// Shared by all calls. It is set only after the CREATE statement succeeds, so a failed
        /// attempt is retried on the next call.
        /// </summary>
        private static bool _tablaAsegurada = false;
        private static void AsegurarTabla(SqliteConnection conn)
        {
            if (_tablaAsegurada) return; // Ya se aseguró en el ciclo de vida del PV
            using (var cmd = conn.CreateCommand())
            {
                // Dates are TEXT columns holding the yyyy-MM-dd form that Save writes.
                // ProductoIdSecundario is nullable so a promotion without a second product stores
                // NULL.
                cmd.CommandText = @"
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
                    );";
                cmd.ExecuteNonQuery();
            }
            _tablaAsegurada = true;
        }

        public static List<Promocion> LoadAll()
        {
            var promos = new List<Promocion>();
            // Ids of expired promotions are collected here and updated only after the reader has
            // been disposed and the whole table has been read.
            var idsVencidasDesactivar = new List<int>();
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    AsegurarTabla(conn);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                        SELECT Id, Nombre, Tipo, Activa, FechaInicio, FechaFin,
                               ProductoIdPrincipal, CantidadMinima, PrecioEspecial,
                               ProductoIdSecundario, PrecioComboTotal, PorcentajeDescuento
                        FROM Promociones
                        ORDER BY Id DESC;";

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL or unparsable date becomes null. Parsed dates keep only
                                // their date part, so any stored time of day is dropped.
                                DateTime? fechaInicio = null;
                                if (!reader.IsDBNull(4) &&
                                    DateTime.TryParse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtInicio))
                                {
                                    fechaInicio = dtInicio.Date;
                                }

                                DateTime? fechaFin = null;
                                if (!reader.IsDBNull(5) &&
                                    DateTime.TryParse(reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtFin))
                                {
                                    fechaFin = dtFin.Date;
                                }

                                // Tipo is stored as the enum member's name, and a name that does
                                // not parse falls back to the default TipoPromocion. A NULL
                                // ProductoIdSecundario reads as 0, mirroring Save, which writes
                                // NULL for 0 or less.
                                var promo = new Promocion
                                {
                                    Id = reader.GetInt32(0),
                                    Nombre = reader.GetString(1),
                                    Tipo = Enum.TryParse<TipoPromocion>(reader.GetString(2), out var tipoVal) ? tipoVal : default(TipoPromocion),
                                    Activa = reader.GetInt32(3) == 1,
                                    FechaInicio = fechaInicio,
                                    FechaFin = fechaFin,
                                    ProductoIdPrincipal = reader.GetInt32(6),
                                    CantidadMinima = reader.GetInt32(7),
                                    PrecioEspecial = Convert.ToDecimal(reader.GetDouble(8)),
                                    ProductoIdSecundario = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                                    PrecioComboTotal = Convert.ToDecimal(reader.GetDouble(10)),
                                    PorcentajeDescuento = Convert.ToDecimal(reader.GetDouble(11))
                                };

                                // Only promotions still marked active are checked. Each expired
                                // one is turned off in the object returned to the caller, and its
                                // id is queued so the table is updated too.
                                if (promo.Activa && promo.EstaVencida)
                                {
                                    promo.Activa = false;
                                    idsVencidasDesactivar.Add(promo.Id);
                                }

                                promos.Add(promo);
                            }
                        }
                    }

                    // One UPDATE per queued id, reusing a single parameter; each runs on its own,
                    // outside any transaction.
                    if (idsVencidasDesactivar.Count > 0)
                    {
                        using (var cmdUpdate = conn.CreateCommand())
                        {
                            cmdUpdate.CommandText = "UPDATE Promociones SET Activa = 0 WHERE Id = @id;";
                            var p = cmdUpdate.Parameters.Add("@id", SqliteType.Integer);
                            foreach (var idVenc in idsVencidasDesactivar)
                            {
                                p.Value = idVenc;
                                cmdUpdate.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            // If anything threw, promos holds only the rows read before the failure, possibly
            // none, and no error reaches the caller.
            return promos;
        }

        /// <summary>
        /// An Id of 0 inserts a new row; any other Id updates the row with that Id, and the result
        /// is true only if such a row exists. Any exception, including a null Nombre failing at
        /// Trim, returns false with the exception's message in mensajeError.
        /// </summary>
        public static bool Save(Promocion promo, out string mensajeError)
        {
            mensajeError = string.Empty;
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    AsegurarTabla(conn);
                    using (var cmd = conn.CreateCommand())
                    {
                        bool esNueva = promo.Id == 0;
                        if (esNueva)
                        {
                            cmd.CommandText = @"
                        INSERT INTO Promociones (
                            Nombre, Tipo, Activa, FechaInicio, FechaFin,
                            ProductoIdPrincipal, CantidadMinima, PrecioEspecial,
                            ProductoIdSecundario, PrecioComboTotal, PorcentajeDescuento
                        ) VALUES (
                            @nom, @tipo, @act, @fi, @ff,
                            @p1, @cant, @esp,
                            @p2, @combo, @desc
                        );
                        SELECT last_insert_rowid();";
                        }
                        else
                        {
                            cmd.CommandText = @"
                        UPDATE Promociones SET
                            Nombre = @nom,
                            Tipo = @tipo,
                            Activa = @act,
                            FechaInicio = @fi,
                            FechaFin = @ff,
                            ProductoIdPrincipal = @p1,
                            CantidadMinima = @cant,
                            PrecioEspecial = @esp,
                            ProductoIdSecundario = @p2,
                            PrecioComboTotal = @combo,
                            PorcentajeDescuento = @desc
                        WHERE Id = @id;";
                            cmd.Parameters.AddWithValue("@id", promo.Id);
                        }

                        cmd.Parameters.AddWithValue("@nom", promo.Nombre.Trim());
                        cmd.Parameters.AddWithValue("@tipo", promo.Tipo.ToString());
                        cmd.Parameters.AddWithValue("@act", promo.Activa ? 1 : 0);
                        // Dates are written as yyyy-MM-dd with the invariant culture, the form
                        // LoadAll parses back; a missing date is stored as NULL.
                        cmd.Parameters.AddWithValue("@fi", promo.FechaInicio.HasValue ? promo.FechaInicio.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DBNull.Value);
                        cmd.Parameters.AddWithValue("@ff", promo.FechaFin.HasValue ? promo.FechaFin.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DBNull.Value);
                        cmd.Parameters.AddWithValue("@p1", promo.ProductoIdPrincipal);
                        cmd.Parameters.AddWithValue("@cant", promo.CantidadMinima);
                        cmd.Parameters.AddWithValue("@esp", Convert.ToDouble(promo.PrecioEspecial));
                        // A secondary product id of 0 or less is stored as NULL, which LoadAll
                        // reads back as 0.
                        if (promo.ProductoIdSecundario > 0)
                            cmd.Parameters.AddWithValue("@p2", promo.ProductoIdSecundario);
                        else
                            cmd.Parameters.AddWithValue("@p2", DBNull.Value);
                        cmd.Parameters.AddWithValue("@combo", Convert.ToDouble(promo.PrecioComboTotal));
                        cmd.Parameters.AddWithValue("@desc", Convert.ToDouble(promo.PorcentajeDescuento));

                        if (esNueva)
                        {
                            // ExecuteScalar returns the value of the trailing SELECT
                            // last_insert_rowid(), the id SQLite just assigned; that id is copied
                            // into promo.Id. A null or zero result leaves the Id unchanged and
                            // reports false.
                            int newId = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                            if (newId > 0) promo.Id = newId;
                            return newId > 0;
                        }
                        else
                        {
                            return cmd.ExecuteNonQuery() > 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mensajeError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Behaves exactly like Save, so a promotion whose Id is 0 is inserted rather than updated.
        /// </summary>
        public static bool Update(Promocion promo, out string mensajeError)
        {
            return Save(promo, out mensajeError);
        }

        /// <summary>
        /// Returns true only when a row was removed; a missing id or any exception returns false.
        /// </summary>
        public static bool Delete(int id)
        {
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    AsegurarTabla(conn);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM Promociones WHERE Id = @id;";
                        cmd.Parameters.AddWithValue("@id", id);
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Holds a count of applied promotions, a total discount and messages. The list starts empty
    /// rather than null, so items can be added to it straight away.
    /// </summary>
    public class ResultadoPromocion
    {
        public int PromocionesAplicadasCount { get; set; }
        public decimal DescuentoTotal { get; set; }
        public List<string> MensajesPromocion { get; set; } = new List<string>();
    }
}
