/*
 * Reads and writes rows of a SQLite Productos table through connections from DatabaseHelper, and
 * maps each row to a Producto. Every query that returns products selects the same twelve columns
 * in the same order, because LeerProducto reads them by position. The LeerEntero, LeerTexto and
 * LeerDecimal helpers fall back to defaults instead of throwing on NULL or unconvertible cells.
 * Load returns all rows, BuscarListaMovil returns a ranked and limited list for a text query, and
 * BuscarPorCodigoOId returns the single best match. Save upserts a batch in one transaction and
 * gives new ids to products whose Id is zero or negative.
 */
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Modelos;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Punto_de_Venta.Datos
{
    public static class ProductoDB
    {
        /// <summary>
        /// Returns 0 for NULL and for any value Convert.ToInt32 cannot convert, such as the text
        /// "abc" or a number outside the int range, so one bad cell never aborts reading a row; the
        /// invariant culture makes text like "12" convert the same under any machine locale.
        /// </summary>
        private static int LeerEntero(SqliteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal)) return 0;
            try
            {
                return Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Converts whatever storage type the cell has to text. NULL or a failed conversion yields
        /// valorPorDefecto, which is empty unless the caller passes one, as LeerProducto does with
        /// "General" for the category.
        /// </summary>
        private static string LeerTexto(SqliteDataReader reader, int ordinal, string valorPorDefecto = "")
        {
            if (reader.IsDBNull(ordinal)) return valorPorDefecto;
            try
            {
                return Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? valorPorDefecto;
            }
            catch
            {
                return valorPorDefecto;
            }
        }

        private static decimal LeerDecimal(SqliteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal)) return 0m;
            try
            {
                var val = reader.GetValue(ordinal);
                // Matches the boxed runtime type first so numeric cells convert directly;
                // Microsoft.Data.Sqlite returns REAL cells as double and INTEGER cells as long, so
                // a stored 12.5 comes back as 12.5m and a stored 3 as 3m.
                if (val is decimal d) return d;
                if (val is double db) return Convert.ToDecimal(db);
                if (val is float f) return Convert.ToDecimal(f);
                if (val is long l) return Convert.ToDecimal(l);
                if (val is int i) return Convert.ToDecimal(i);

                // Any other type, usually text, is parsed with the invariant culture, so "12.50"
                // gives 12.50m on any locale; text that still does not parse gives 0.
                var parsed = Convert.ToString(val, CultureInfo.InvariantCulture);
                if (decimal.TryParse(parsed, NumberStyles.Any, CultureInfo.InvariantCulture, out var dec))
                    return dec;

                return 0m;
            }
            catch
            {
                // Reached when a conversion throws, for example Convert.ToDecimal on NaN or on a
                // double too large for decimal; the cell is then read as 0.
                return 0m;
            }
        }

        /// <summary>
        /// Reads by ordinal, so every SELECT that feeds this method must list its columns in
        /// exactly this order. The FieldCount checks let a ten-column result still build a product,
        /// with ContarComoUnaPieza false and StockMinimo 5. The flags are true only when the stored
        /// value is exactly 1, so a stored 2 reads as false.
        /// </summary>
        private static Producto LeerProducto(SqliteDataReader reader)
        {
            return new Producto
            {
                Id = LeerEntero(reader, 0),
                Codigo = LeerTexto(reader, 1),
                Nombre = LeerTexto(reader, 2),
                Categoria = LeerTexto(reader, 3, "General"),
                Costo = LeerDecimal(reader, 4),
                Ganancia = LeerDecimal(reader, 5),
                Precio = LeerDecimal(reader, 6),
                Stock = LeerDecimal(reader, 7),
                PedirCantidadAlCobrar = LeerEntero(reader, 8) == 1,
                SeVendePorPeso = LeerEntero(reader, 9) == 1,
                ContarComoUnaPieza = reader.FieldCount > 10 && LeerEntero(reader, 10) == 1,
                StockMinimo = (reader.FieldCount > 11 && !reader.IsDBNull(11)) ? LeerDecimal(reader, 11) : 5m
            };
        }

        /// <summary>
        /// Opens its own connection and returns every product in ascending Id order; an empty table
        /// gives an empty list. The COALESCE calls supply the same defaults that LeerProducto would
        /// use for NULL columns.
        /// </summary>
        public static List<Producto> Load()
        {
            List<Producto> products = new List<Producto>();
            using (var conn = DatabaseHelper.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                SELECT Id, Codigo, Nombre, Categoria, Costo, Ganancia, Precio, Stock, PedirCantidadAlCobrar, SeVendePorPeso, COALESCE(ContarComoUnaPieza, 0), COALESCE(StockMinimo, 5) 
                FROM Productos 
                ORDER BY Id ASC;";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        products.Add(LeerProducto(reader));
                    }
                }
            }
            return products;
        }

        /// <summary>
        /// A null or blank query returns the first limite products by Id. Otherwise it returns up
        /// to limite products whose code or name contains the query, whose code contains the query
        /// without its leading zeros, or whose Id equals the query as a number.
        /// </summary>
        public static List<Producto> BuscarListaMovil(string query, int limite = 150)
        {
            var lista = new List<Producto>();

            using (var conn = DatabaseHelper.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                if (string.IsNullOrWhiteSpace(query))
                {
                    cmd.CommandText = @"
                    SELECT Id, Codigo, Nombre, Categoria, Costo, Ganancia, Precio, Stock, PedirCantidadAlCobrar, SeVendePorPeso, COALESCE(ContarComoUnaPieza, 0), COALESCE(StockMinimo, 5)
                    FROM Productos
                    ORDER BY Id ASC
                    LIMIT @limite;";
                    cmd.Parameters.AddWithValue("@limite", limite);
                }
                else
                {
                    // idBuscado is -1 for text that is not an int, which Save never stores because
                    // it replaces ids of zero or less. Example: "00123" gives soloNumeros "123"
                    // and idBuscado 123, while "000" gives an empty soloNumeros, which switches
                    // off both zero-stripped conditions through the @sinCeros <> '' test.
                    var cerebray = query.Trim();

                    // Quitamos ceros a la izquierda
                    string soloNumeros = cerebray.TrimStart('0');
                    int idBuscado = int.TryParse(cerebray, out int idEnt) ? idEnt : -1;

                    // Ranking: an exact code comes first, then a code that equals the query once
                    // leading zeros are stripped from both, then a name that starts with the
                    // query, then the rest, with ties broken by name. For the query "0123", code
                    // "0123" ranks 0, codes "123" and "00123" rank 1, and a name "0123 cable"
                    // ranks 2. SQLite LIKE ignores ASCII case by default.
                    cmd.CommandText = @"
                    SELECT Id, Codigo, Nombre, Categoria, Costo, Ganancia, Precio, Stock, PedirCantidadAlCobrar, SeVendePorPeso, COALESCE(ContarComoUnaPieza, 0), COALESCE(StockMinimo, 5)
                    FROM Productos
                    WHERE Codigo LIKE @like
                       OR Nombre LIKE @like
                       OR (@sinCeros <> '' AND Codigo LIKE @likeSinCeros)
                       OR Id = @idBuscado
                    ORDER BY
                        CASE
                            WHEN Codigo = @exacto THEN 0
                            WHEN @sinCeros <> '' AND LTRIM(Codigo, '0') = @sinCeros THEN 1
                            WHEN Nombre LIKE @empieza THEN 2
                            ELSE 3
                        END,
                        Nombre ASC
                    LIMIT @limite;";

                    cmd.Parameters.AddWithValue("@exacto", cerebray);
                    cmd.Parameters.AddWithValue("@sinCeros", soloNumeros);
                    cmd.Parameters.AddWithValue("@like", $"%{cerebray}%");
                    cmd.Parameters.AddWithValue("@likeSinCeros", $"%{soloNumeros}%");
                    cmd.Parameters.AddWithValue("@empieza", $"{cerebray}%");
                    cmd.Parameters.AddWithValue("@idBuscado", idBuscado);
                    cmd.Parameters.AddWithValue("@limite", limite);
                }

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lista.Add(LeerProducto(reader));
                    }
                }
            }

            return lista;
        }

        /// <summary>
        /// MAX over an empty table is NULL, which COALESCE turns into 0, so the first id is 1; with
        /// ids up to 7 the result is 8.
        /// </summary>
        public static int ObtenerSiguienteId()
        {
            using (SqliteConnection conn = DatabaseHelper.GetConnection())
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COALESCE(MAX(Id), 0) + 1 FROM Productos;";
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
                }
            }
        }

        /// <summary>
        /// Same calculation, but it runs on the caller's connection and transaction, so it sees
        /// rows inserted earlier in that uncommitted transaction. Save relies on this to give
        /// consecutive new products in one batch distinct ids.
        /// </summary>
        internal static int ObtenerSiguienteIdInternal(SqliteConnection conn, SqliteTransaction tr)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tr;
                cmd.CommandText = "SELECT COALESCE(MAX(Id), 0) + 1 FROM Productos;";
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
            }
        }

        /// <summary>
        /// A null or blank code returns false without querying. The comparison ignores surrounding
        /// spaces and ASCII case, so " ab1 " matches a stored "AB1". excluirId lets a check made
        /// while editing a product skip that product's own row.
        /// </summary>
        public static bool ExisteCodigo(string codigo, int? excluirId = null)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return false;
            using (SqliteConnection conn = DatabaseHelper.GetConnection())
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = excluirId.HasValue
                        ? "SELECT 1 FROM Productos WHERE LOWER(TRIM(Codigo)) = LOWER(TRIM(@codigo)) AND Id <> @excluirId LIMIT 1;"
                        : "SELECT 1 FROM Productos WHERE LOWER(TRIM(Codigo)) = LOWER(TRIM(@codigo)) LIMIT 1;";
                    cmd.Parameters.AddWithValue("@codigo", codigo.Trim());
                    if (excluirId.HasValue)
                    {
                        cmd.Parameters.AddWithValue("@excluirId", excluirId.Value);
                    }
                    return cmd.ExecuteScalar() != null;
                }
            }
        }

        /// <summary>
        /// Deletes the row with this Id; an Id with no row changes nothing, and no result is
        /// reported.
        /// </summary>
        public static void Delete(int id)
        {
            using (SqliteConnection conn = DatabaseHelper.GetConnection())
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM Productos WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// All products are written in one transaction, so either the whole batch is stored or,
        /// when any statement throws, the transaction is rolled back and the exception rethrown.
        /// The command and its parameters are built once and reused for every product.
        /// </summary>
        public static void Save(IEnumerable<Producto> products)
        {
            using (SqliteConnection conn = DatabaseHelper.GetConnection())
            {
                using (SqliteTransaction tr = conn.BeginTransaction())
                {
                    try
                    {
                        using (SqliteCommand cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = tr;
                            // ON CONFLICT(Id) turns the insert into an update of every column when
                            // the Id already exists; SQLite accepts this only if Id has a unique
                            // or primary-key constraint.
                            cmd.CommandText = @"
                    INSERT INTO Productos (Id, Codigo, Nombre, Categoria, Costo, Ganancia, Precio, Stock, PedirCantidadAlCobrar, SeVendePorPeso, ContarComoUnaPieza, StockMinimo)
                    VALUES (@id, @codigo, @nombre, @categoria, @costo, @ganancia, @precio, @stock, @pedirCantidad, @seVendePorPeso, @contarComoUnaPieza, @stockMinimo)
                    ON CONFLICT(Id) DO UPDATE SET 
                        Codigo = excluded.Codigo,
                        Nombre = excluded.Nombre,
                        Categoria = excluded.Categoria,
                        Costo = excluded.Costo,
                        Ganancia = excluded.Ganancia,
                        Precio = excluded.Precio,
                        Stock = excluded.Stock,
                        PedirCantidadAlCobrar = excluded.PedirCantidadAlCobrar,
                        SeVendePorPeso = excluded.SeVendePorPeso,
                        ContarComoUnaPieza = excluded.ContarComoUnaPieza,
                        StockMinimo = excluded.StockMinimo;";

                            var pId = cmd.Parameters.Add("@id", SqliteType.Integer);
                            var pCodigo = cmd.Parameters.Add("@codigo", SqliteType.Text);
                            var pNombre = cmd.Parameters.Add("@nombre", SqliteType.Text);
                            var pCat = cmd.Parameters.Add("@categoria", SqliteType.Text);
                            var pCosto = cmd.Parameters.Add("@costo", SqliteType.Real);
                            var pGanancia = cmd.Parameters.Add("@ganancia", SqliteType.Real);
                            var pPrecio = cmd.Parameters.Add("@precio", SqliteType.Real);
                            var pStock = cmd.Parameters.Add("@stock", SqliteType.Real);
                            var pPedirCant = cmd.Parameters.Add("@pedirCantidad", SqliteType.Integer);
                            var pPeso = cmd.Parameters.Add("@seVendePorPeso", SqliteType.Integer);
                            var pPiezas = cmd.Parameters.Add("@contarComoUnaPieza", SqliteType.Integer);
                            var pStockMin = cmd.Parameters.Add("@stockMinimo", SqliteType.Real);

                            foreach (var p in products)
                            {
                                // Ids of zero or less mark new products. The new id is written
                                // back into the object so the caller sees it; with a current
                                // maximum of 7, two new products in one batch get 8 and 9 because
                                // the second lookup sees the first insert.
                                if (p.Id <= 0)
                                {
                                    p.Id = ObtenerSiguienteIdInternal(conn, tr);
                                }

                                pId.Value = p.Id;
                                // A null Codigo or Nombre is stored as empty text and a null
                                // category as "General", the same default that LeerProducto uses
                                // on read.
                                pCodigo.Value = p.Codigo ?? string.Empty;
                                pNombre.Value = p.Nombre ?? string.Empty;
                                pCat.Value = p.Categoria ?? "General";
                                // Decimals are stored as REAL doubles and come back through the
                                // double branch of LeerDecimal.
                                pCosto.Value = Convert.ToDouble(p.Costo);
                                pGanancia.Value = Convert.ToDouble(p.Ganancia);
                                pPrecio.Value = Convert.ToDouble(p.Precio);
                                pStock.Value = Convert.ToDouble(p.Stock);
                                // Booleans are stored as 1 or 0, matching the == 1 test in
                                // LeerProducto.
                                pPedirCant.Value = p.PedirCantidadAlCobrar ? 1 : 0;
                                pPeso.Value = p.SeVendePorPeso ? 1 : 0;
                                pPiezas.Value = p.ContarComoUnaPieza ? 1 : 0;
                                pStockMin.Value = Convert.ToDouble(p.StockMinimo);

                                cmd.ExecuteNonQuery();
                            }
                            // Commits only after every product has been written; an empty
                            // collection commits an empty transaction.
                            tr.Commit();
                        }
                    }
                    catch
                    {
                        tr.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the single best match for a scanned or typed code, an Id or an exact name, or
        /// null for blank input or no match.
        /// </summary>
        public static Producto? BuscarPorCodigoOId(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return null;

            string cerebray = query.Trim();

            // Versiones limpias y con cero a la izquierda
            string soloNumeros = cerebray.TrimStart('0');
            // conCero lets a query of "123" find a stored code "0123". soloNumeros lets a query of
            // "00123" find a stored "123". idBuscado is -1 when the text is not an int.
            string conCero = "0" + cerebray;

            int idBuscado = int.TryParse(cerebray, out int idEnt) ? idEnt : -1;

            using (var conn = DatabaseHelper.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Codes and names are compared trimmed and without regard to case. Priority runs
                // from the exact code to the code without leading zeros to the Id. Matches only
                // through the added zero or through the name rank last. LIMIT 1 keeps the first
                // row, and rows of equal rank have no specified order among themselves.
                cmd.CommandText = @"
                SELECT Id, Codigo, Nombre, Categoria, Costo, Ganancia, Precio, Stock, PedirCantidadAlCobrar, SeVendePorPeso, COALESCE(ContarComoUnaPieza, 0), COALESCE(StockMinimo, 5) 
                FROM Productos 
                WHERE TRIM(Codigo) = @limpio COLLATE NOCASE
                   OR (@sinCeros <> '' AND LTRIM(TRIM(Codigo), '0') = @sinCeros COLLATE NOCASE)
                   OR TRIM(Codigo) = @conCero COLLATE NOCASE
                   OR Id = @idBuscado
                   OR TRIM(Nombre) = @limpio COLLATE NOCASE
                ORDER BY
                    CASE
                        WHEN TRIM(Codigo) = @limpio COLLATE NOCASE THEN 0
                        WHEN @sinCeros <> '' AND LTRIM(TRIM(Codigo), '0') = @sinCeros COLLATE NOCASE THEN 1
                        WHEN Id = @idBuscado THEN 2
                        ELSE 3
                    END
                LIMIT 1;";

                cmd.Parameters.AddWithValue("@limpio", cerebray);
                cmd.Parameters.AddWithValue("@sinCeros", soloNumeros);
                cmd.Parameters.AddWithValue("@conCero", conCero);
                cmd.Parameters.AddWithValue("@idBuscado", idBuscado);

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return LeerProducto(reader);
                    }
                }
            }
            // Reached when the query matched no row.
            return null;
        }
    }
}
