/*
 * Reads and writes point-of-sale sales in SQLite: one Ventas header row per sale, VentasDetalle
 * rows for its sold items, and the Productos stock changes that go with selling and cancelling.
 * Both loaders first read headers into a dictionary keyed by sale Id, then attach detail rows to
 * matching headers and skip detail rows whose sale was not loaded. Every write path opens its own
 * connection and transaction and sends the header and detail inserts through InsertInternal, so Id
 * assignment, cash-register cut assignment and the mixed-payment text are decided in one place.
 * Stock is reduced after a sale and added back on cancellation inside the same transaction as the
 * sale change, so an exception rolls all of it back. Mixed payments are stored as a pipe-separated
 * MetodoPago string that both loaders decode into the three payment amounts.
 */
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Modelos;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;

namespace Punto_de_Venta.Datos
{
    /// <summary>
    /// Persistencia de ventas finales en SQLite.
    /// </summary>
    public static class VentaDB
    {
        /// <summary>
        /// Loads every sale with its items, with no filter or limit.
        /// TurnoCajaManager.ValidarEsquemaBD is called on the connection before either query runs.
        /// </summary>
        public static List<Venta> Load()
        {
            // Keyed by sale Id so the second pass can find each detail row's sale directly. A
            // repeated Id would replace the earlier entry.
            var ventasById = new Dictionary<int, Venta>();

            using var conn = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(conn);

            using (var cmd = conn.CreateCommand())
            {
                // COALESCE turns NULL split-payment, summary and quantity columns into 0 or an
                // empty string, so the GetDouble and GetString calls below do not meet NULL there.
                // InsertInternal does not write ProductosResumen or CantidadTotal, so any NULL
                // left in them reads as '' and 0.
                cmd.CommandText = @"SELECT Id, FechaHora, Total, PagoCon, Cambio, Estado, MetodoPago, COALESCE(PagoEfectivo, 0), COALESCE(PagoTarjeta, 0), COALESCE(PagoTransferencia, 0), CorteCajaId, COALESCE(ProductosResumen, ''), COALESCE(CantidadTotal, 0) FROM Ventas ORDER BY Id ASC;";
                
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var id = reader.GetInt32(0);
                    var fechaTexto = reader.GetString(1);
                    var total = Convert.ToDecimal(reader.GetDouble(2));
                    var pagoCon = Convert.ToDecimal(reader.GetDouble(3));
                    var cambio = Convert.ToDecimal(reader.GetDouble(4));
                    var estado = reader.GetString(5);
                    var metodoRaw = reader.GetString(6);
                    var metodo = metodoRaw;
                    var pEfectivo = Convert.ToDecimal(reader.GetDouble(7));
                    var pTarjeta = Convert.ToDecimal(reader.GetDouble(8));
                    var pTrans = Convert.ToDecimal(reader.GetDouble(9));
                    // Stays null when the column is NULL. That is the same value InsertInternal
                    // writes when no positive cut Id was set.
                    int? corteId = reader.FieldCount > 10 && !reader.IsDBNull(10) ? reader.GetInt32(10) : (int?)null;

                    // Decodes the format InsertInternal writes. Example:
                    // "Mixto|E:150.50|T:49.50|Tr:0" sets MetodoPago to "Mixto" and the amounts to
                    // 150.50, 49.50 and 0, replacing the column values read above. A "Tr:" part
                    // never matches the "T:" test because its second character is 'r'. TryParse
                    // writes 0 when a part does not parse, so a malformed part yields 0 rather
                    // than the column value.
                    if (metodoRaw != null && metodoRaw.StartsWith("Mixto|"))
                    {
                        metodo = "Mixto";
                        var parts = metodoRaw.Split('|');
                        foreach (var p in parts)
                        {
                            if (p.StartsWith("E:")) decimal.TryParse(p.Substring(2), NumberStyles.Any, CultureInfo.InvariantCulture, out pEfectivo);
                            if (p.StartsWith("T:")) decimal.TryParse(p.Substring(2), NumberStyles.Any, CultureInfo.InvariantCulture, out pTarjeta);
                            if (p.StartsWith("Tr:")) decimal.TryParse(p.Substring(3), NumberStyles.Any, CultureInfo.InvariantCulture, out pTrans);
                        }
                    }

                    // Dates are tried with es-MX first, then invariant culture. If both fail, the
                    // sale keeps DateTime.MinValue.
                    if (!DateTime.TryParse(fechaTexto, CultureInfo.GetCultureInfo("es-MX"), DateTimeStyles.None, out var fechaHora))
                    {
                        DateTime.TryParse(fechaTexto, CultureInfo.InvariantCulture, DateTimeStyles.None, out fechaHora);
                    }

                    // Items start empty and are filled by the second query.
                    ventasById[id] = new Venta
                    {
                        Id = id,
                        CorteCajaId = corteId,
                        FechaHora = fechaHora,
                        Total = total,
                        PagoCon = pagoCon,
                        Cambio = cambio,
                        Estado = estado,
                        MetodoPago = metodo,
                        PagoEfectivo = pEfectivo,
                        PagoTarjeta = pTarjeta,
                        PagoTransferencia = pTrans,
                        ProductosResumen = reader.GetString(11),
                        CantidadTotal = Convert.ToDecimal(reader.GetDouble(12)),
                        Productos = new List<DetalleVenta>()
                    };
                }
            }

            using (var cmd = conn.CreateCommand())
            {
                // Reads every detail row without a WHERE clause. Rows are matched to their sales
                // in memory.
                cmd.CommandText = @"SELECT Id, VentaId, ProductoId, Nombre, Cantidad, Costo, Ganancia, Precio, Categoria, COALESCE(SeVendePorPeso, 0), COALESCE(ContarComoUnaPieza, 0) FROM VentasDetalle;";

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var ventaId = reader.GetInt32(1);
                    // A detail row whose VentaId has no loaded header is skipped rather than
                    // raising an error.
                    if (!ventasById.TryGetValue(ventaId, out var venta))
                        continue;

                    // Both Id and ProductoId take the ProductoId column (index 2), matching
                    // InsertInternal, which sets each item's Id to its product id before writing.
                    // The detail row's own Id in column 0 is not read. Each flag is true only when
                    // the stored integer is exactly 1, and COALESCE has already turned NULL into
                    // 0.
                    venta.Productos.Add(new DetalleVenta
                    {
                        Id = reader.GetInt32(2),
                        ProductoId = reader.GetInt32(2),
                        VentaId = ventaId,
                        Nombre = reader.GetString(3),
                        Cantidad = Convert.ToDecimal(reader.GetDouble(4)),
                        Costo = Convert.ToDecimal(reader.GetDouble(5)),
                        Ganancia = Convert.ToDecimal(reader.GetDouble(6)),
                        Precio = Convert.ToDecimal(reader.GetDouble(7)),
                        Categoria = reader.GetString(8),
                        SeVendePorPeso = reader.FieldCount > 9 && reader.GetInt32(9) == 1,
                        ContarComoUnaPieza = reader.FieldCount > 10 && reader.GetInt32(10) == 1
                    });
                }
            }

            // Returns the dictionary's values without the explicit Id sort that LoadPorRangoFechas
            // applies.
            return ventasById.Values.ToList();
        }

        /// <summary>
        /// Carga ventas filtradas por rango de fechas y limitada a un máximo de registros (para optimizar el Dashboard).
        /// </summary>
        public static List<Venta> LoadPorRangoFechas(DateTime inicio, DateTime fin, int limiteMaximo = 5000, bool incluirAbiertas = true)
        {
            // Same two-pass shape as Load, but the header query narrows rows in SQL and the rows
            // are filtered again in C# after their dates are parsed.
            var ventasById = new Dictionary<int, Venta>();

            using var conn = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(conn);

            // The range covers whole days: fin moves to midnight after its date and is used as an
            // exclusive bound. Example: inicio and fin on the same day at 15:30 give a window from
            // 00:00 that day up to, but not including, 00:00 the next day.
            var dInicio = inicio.Date;
            var dFin = fin.Date.AddDays(1);
            // The bounds are yyyy-MM-dd text because SQL compares FechaHora as text. Round-trip
            // ISO values from InsertInternal begin with yyyy-MM-dd, so a time such as T18:00 on
            // the fin day still sorts below the next day's string.
            var inicioIso = dInicio.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var finIso = dFin.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A non-positive limit falls back to 5000, so 0 and -1 both become 5000.
            var limite = limiteMaximo > 0 ? limiteMaximo : 5000;

            using (var cmd = conn.CreateCommand())
            {
                // Rows are selected three ways: ISO text inside the range, open sales when
                // requested, and any FechaHora whose fifth character is not '-'. That last group
                // is text not in yyyy-MM-dd form, which SQL cannot range-compare, so the C# date
                // check below decides it. LIMIT keeps the highest Ids first and applies before the
                // C# filter, so the result can hold fewer than limite sales even when more match.
                cmd.CommandText = @"
                    SELECT Id, FechaHora, Total, PagoCon, Cambio, Estado, MetodoPago,
                           COALESCE(PagoEfectivo, 0), COALESCE(PagoTarjeta, 0), COALESCE(PagoTransferencia, 0), CorteCajaId,
                           COALESCE(ProductosResumen, ''), COALESCE(CantidadTotal, 0)
                    FROM Ventas
                    WHERE (FechaHora >= @inicioIso AND FechaHora < @finIso)
                       OR (@incluirAbiertas = 1 AND Estado = 'Abierta')
                       OR substr(FechaHora, 5, 1) != '-'
                    ORDER BY Id DESC
                    LIMIT @limite;";
                
                cmd.Parameters.AddWithValue("@inicioIso", inicioIso);
                cmd.Parameters.AddWithValue("@finIso", finIso);
                cmd.Parameters.AddWithValue("@incluirAbiertas", incluirAbiertas ? 1 : 0);
                cmd.Parameters.AddWithValue("@limite", limite);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var id = reader.GetInt32(0);
                    var fechaTexto = reader.GetString(1);
                    var estado = reader.GetString(5);

                    if (!DateTime.TryParse(fechaTexto, CultureInfo.GetCultureInfo("es-MX"), DateTimeStyles.None, out var fechaHora))
                    {
                        DateTime.TryParse(fechaTexto, CultureInfo.InvariantCulture, DateTimeStyles.None, out fechaHora);
                    }

                    // Open sales skip the date check when incluirAbiertas is set, and this state
                    // comparison ignores case. Any other row is dropped when its date falls
                    // outside [dInicio, dFin). That includes a row whose text failed both parses
                    // and so kept DateTime.MinValue.
                    var incluirLocal = incluirAbiertas && string.Equals(estado, "Abierta", StringComparison.OrdinalIgnoreCase);
                    if (!incluirLocal && (fechaHora < dInicio || fechaHora >= dFin))
                        continue;

                    // The remaining columns are read only for rows that passed the filter.
                    var total = Convert.ToDecimal(reader.GetDouble(2));
                    var pagoCon = Convert.ToDecimal(reader.GetDouble(3));
                    var cambio = Convert.ToDecimal(reader.GetDouble(4));
                    var metodoRaw = reader.GetString(6);
                    var metodo = metodoRaw;
                    var pEfectivo = Convert.ToDecimal(reader.GetDouble(7));
                    var pTarjeta = Convert.ToDecimal(reader.GetDouble(8));
                    var pTrans = Convert.ToDecimal(reader.GetDouble(9));
                    int? corteId = reader.FieldCount > 10 && !reader.IsDBNull(10) ? reader.GetInt32(10) : (int?)null;

                    // Same mixed-payment decoding as in Load. A failed part parse writes 0 over
                    // the column value.
                    if (metodoRaw != null && metodoRaw.StartsWith("Mixto|"))
                    {
                        metodo = "Mixto";
                        var parts = metodoRaw.Split('|');
                        foreach (var p in parts)
                        {
                            if (p.StartsWith("E:")) decimal.TryParse(p.Substring(2), NumberStyles.Any, CultureInfo.InvariantCulture, out pEfectivo);
                            if (p.StartsWith("T:")) decimal.TryParse(p.Substring(2), NumberStyles.Any, CultureInfo.InvariantCulture, out pTarjeta);
                            if (p.StartsWith("Tr:")) decimal.TryParse(p.Substring(3), NumberStyles.Any, CultureInfo.InvariantCulture, out pTrans);
                        }
                    }

                    ventasById[id] = new Venta
                    {
                        Id = id,
                        CorteCajaId = corteId,
                        FechaHora = fechaHora,
                        Total = total,
                        PagoCon = pagoCon,
                        Cambio = cambio,
                        Estado = estado,
                        MetodoPago = metodo,
                        PagoEfectivo = pEfectivo,
                        PagoTarjeta = pTarjeta,
                        PagoTransferencia = pTrans,
                        ProductosResumen = reader.GetString(11),
                        CantidadTotal = Convert.ToDecimal(reader.GetDouble(12)),
                        Productos = new List<DetalleVenta>()
                    };
                }
            }

            // Skipping the detail query when no sale passed also avoids calling Min and Max on an
            // empty key set, which would throw.
            if (ventasById.Count > 0)
            {
                // Detail rows are fetched for the Id span of the loaded sales. Sales inside that
                // span that were filtered out are skipped by the lookup below. Example: loaded Ids
                // 10 and 50 fetch details for 10 through 50, and rows for 11 to 49 are dropped
                // unless those sales were loaded too.
                var minId = ventasById.Keys.Min();
                var maxId = ventasById.Keys.Max();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                    SELECT Id, VentaId, ProductoId, Nombre, Cantidad, Costo, Ganancia, Precio, Categoria,
                           COALESCE(SeVendePorPeso, 0), COALESCE(ContarComoUnaPieza, 0)
                    FROM VentasDetalle
                    WHERE VentaId BETWEEN @minId AND @maxId;";
                    
                    cmd.Parameters.AddWithValue("@minId", minId);
                    cmd.Parameters.AddWithValue("@maxId", maxId);

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var ventaId = reader.GetInt32(1);
                        if (!ventasById.TryGetValue(ventaId, out var venta))
                            continue;

                        venta.Productos.Add(new DetalleVenta
                        {
                            Id = reader.GetInt32(2),
                            ProductoId = reader.GetInt32(2),
                            VentaId = ventaId,
                            Nombre = reader.GetString(3),
                            Cantidad = Convert.ToDecimal(reader.GetDouble(4)),
                            Costo = Convert.ToDecimal(reader.GetDouble(5)),
                            Ganancia = Convert.ToDecimal(reader.GetDouble(6)),
                            Precio = Convert.ToDecimal(reader.GetDouble(7)),
                            Categoria = reader.GetString(8),
                            SeVendePorPeso = reader.FieldCount > 9 && reader.GetInt32(9) == 1,
                            ContarComoUnaPieza = reader.FieldCount > 10 && reader.GetInt32(10) == 1
                        });
                    }
                }
            }

            // The result is sorted ascending by Id, although SQL returned the rows newest first.
            return ventasById.Values.OrderBy(v => v.Id).ToList();
        }

        /// <summary>
        /// Returns one above the current maximum Id, or 1 on an empty table, where MAX gives NULL
        /// and COALESCE maps it to 0. It runs on its own connection outside any transaction. Insert
        /// checks again for an Id that is already taken.
        /// </summary>
        public static int ObtenerSiguienteId()
        {
            using var conn = DatabaseHelper.GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT COALESCE(MAX(Id), 0) + 1 FROM Ventas;";
            
            var result = cmd.ExecuteScalar();
            return Convert.ToInt32(result ?? 1);
        }

        /// <summary>
        /// Same query as ObtenerSiguienteId, but run inside the caller's transaction, so it sees
        /// rows that transaction has already inserted.
        /// </summary>
        internal static int ObtenerSiguienteIdInternal(SqliteConnection conn, SqliteTransaction tr)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tr;
            cmd.CommandText = @"SELECT COALESCE(MAX(Id), 0) + 1 FROM Ventas;";
            var result = cmd.ExecuteScalar();
            return Convert.ToInt32(result ?? 1);
        }

        /// <summary>
        /// Keeps a caller-supplied Id when it is positive and unused; otherwise it assigns a fresh
        /// one. Either way, sale.Id holds the stored Id after the call. The existence check and the
        /// insert share one transaction, which is rolled back together on any exception before the
        /// exception is rethrown.
        /// </summary>
        public static void Insert(Venta sale)
        {
            using var conn = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(conn);

            using var tr = conn.BeginTransaction();

            try
            {
                // Si el ID es 0 o ya existe en otra sesión, forzar recalculo seguro
                if (sale.Id <= 0 || ExisteVentaIdInternal(conn, tr, sale.Id))
                {
                    sale.Id = ObtenerSiguienteIdInternal(conn, tr);
                }

                InsertInternal(conn, tr, sale);

                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Registra venta + actualización de stock en una sola transacción atómica.
        /// </summary>
        public static void RegistrarVentaConStock(Venta sale, IEnumerable<Producto> productosModificados)
        {
            // Unlike Insert, this always assigns a fresh Id and ignores any Id already on sale.
            // The header, items and stock decrease commit together or not at all.
            using var conn = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(conn);
            using var tr = conn.BeginTransaction();

            try
            {
                sale.Id = ObtenerSiguienteIdInternal(conn, tr);
                InsertInternal(conn, tr, sale);
                // Runs after InsertInternal has normalized each item's ProductoId, so the decrease
                // uses the same ids that were written to VentasDetalle.
                DescontarStockInternal(conn, tr, sale.Productos);

                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// PrestamoDB.SaveInternal runs first with the debtors, on the same connection and
        /// transaction. The sale is then inserted and stock reduced as in RegistrarVentaConStock.
        /// An exception at any step also rolls back the debtor save.
        /// </summary>
        public static void RegistrarFiadoConStock(Venta sale, IEnumerable<Producto> productosModificados, IEnumerable<Deudor> debtors)
        {
            using var conn = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(conn);
            using var tr = conn.BeginTransaction();

            try
            {
                PrestamoDB.SaveInternal(conn, tr, debtors);

                sale.Id = ObtenerSiguienteIdInternal(conn, tr);
                InsertInternal(conn, tr, sale);

                DescontarStockInternal(conn, tr, sale.Productos);

                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Cancela la venta y devuelve stock en una transacción atómica.
        /// Los productos a reponer se leen del detalle guardado en BD (fuente de verdad).
        /// </summary>
        /// <param name="ventaId">Id de la venta a cancelar</param>
        /// <param name="productosModificados">
        /// Ya no se usa como fuente principal — se deja por compatibilidad con llamadas anteriores
        /// pero el stock se repone desde VentasDetalle, no desde esta lista.
        /// </param>
        public static void CancelarVentaConStock(int ventaId, IEnumerable<Producto> productosModificados)
        {
            using var conn = DatabaseHelper.GetConnection();
            using var tr = conn.BeginTransaction();

            try
            {
                // 1. Marcar como cancelada
                int affected;
                // The Estado condition makes cancellation one-shot. A second call updates zero
                // rows and throws, and the catch rolls back, so this method does not return stock
                // twice for one sale.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tr;
                    cmd.CommandText = @"UPDATE Ventas SET Estado = 'Cancelada' WHERE Id = @id AND Estado != 'Cancelada';";
                    cmd.Parameters.AddWithValue("@id", ventaId);
                    affected = cmd.ExecuteNonQuery();
                }

                if (affected == 0)
                    throw new InvalidOperationException("La venta ya se encuentra cancelada o no existe.");

                // 2. Leer artículos vendidos desde VentasDetalle (fuente de verdad)
                var devueltos = new List<(int ProductoId, string Nombre, decimal Cantidad)>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tr;
                    cmd.CommandText = @"SELECT ProductoId, Nombre, Cantidad FROM VentasDetalle WHERE VentaId = @id;";
                    cmd.Parameters.AddWithValue("@id", ventaId);
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // A NULL becomes 0, an empty name and 0 quantity. Only positive quantities
                        // are kept, so a line with a NULL or zero quantity returns no stock.
                        var pid   = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                        var name  = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                        var cant  = reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetDouble(2));
                        if (cant > 0) devueltos.Add((pid, name, cant));
                    }
                }

                // 3. Reponer stock
                if (devueltos.Count > 0)
                {
                    // Adds quantities back to current stock rather than writing absolute values.
                    // The fallback branch runs whenever devueltos is empty, which includes detail
                    // rows that all had non-positive quantities. That branch overwrites stock with
                    // the values carried on the Producto objects.
                    ReponerStockPorDeltaInternal(conn, tr, devueltos);
                }
                else if (productosModificados != null)
                {
                    // Fallback: si el detalle ya fue limpiado, usar la lista pasada
                    ActualizarStockInternal(conn, tr, productosModificados);
                }

                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        // ─── Métodos internos auxiliares ──────────────────────────────────────────

        private static bool ExisteVentaIdInternal(SqliteConnection conn, SqliteTransaction tr, int id)
        {
            // ExecuteScalar returns null when the query yields no row, so a non-null result means
            // the Id is already taken.
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tr;
            cmd.CommandText = @"SELECT 1 FROM Ventas WHERE Id = @id LIMIT 1;";
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteScalar() != null;
        }

        /// <summary>
        /// Each line first tries the product Id. When that Id is not positive or matches no row, it
        /// falls back to comparing UPPER(TRIM(...)) of both names, and that UPDATE changes every
        /// product whose normalized name matches. Both commands are built once with typed
        /// parameters, and only the parameter values change for each line.
        /// </summary>
        private static void ReponerStockPorDeltaInternal(SqliteConnection conn, SqliteTransaction tr,
                                                         IEnumerable<(int ProductoId, string Nombre, decimal Cantidad)> devueltos)
        {
            using var cmdById = conn.CreateCommand();
            cmdById.Transaction = tr;
            cmdById.CommandText = @"UPDATE Productos SET Stock = Stock + @cantidad WHERE Id = @id;";
            var pId   = cmdById.Parameters.Add("@id", SqliteType.Integer);
            var pCant = cmdById.Parameters.Add("@cantidad", SqliteType.Real);

            using var cmdByName = conn.CreateCommand();
            cmdByName.Transaction = tr;
            cmdByName.CommandText = @"UPDATE Productos SET Stock = Stock + @cantidad WHERE UPPER(TRIM(Nombre)) = UPPER(TRIM(@nombre));";
            var pNombre = cmdByName.Parameters.Add("@nombre", SqliteType.Text);
            var pCant2  = cmdByName.Parameters.Add("@cantidad", SqliteType.Real);

            foreach (var (productoId, nombre, cantidad) in devueltos)
            {
                if (cantidad <= 0) continue;
                var filasAfectadas = 0;

                if (productoId > 0)
                {
                    pId.Value   = productoId;
                    // Decimal quantities go to REAL parameters as double. Example: returning 1.5
                    // of a weighed product to a stock of 2 leaves 3.5.
                    pCant.Value = Convert.ToDouble(cantidad);
                    filasAfectadas = cmdById.ExecuteNonQuery();
                }

                // A line with no matching Id and a blank name changes nothing.
                if (filasAfectadas == 0 && !string.IsNullOrWhiteSpace(nombre))
                {
                    pNombre.Value = nombre.Trim();
                    pCant2.Value  = Convert.ToDouble(cantidad);
                    cmdByName.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Stock cannot fall below zero: MAX(0, ...) clamps it, so selling 5 from a stock of 3
        /// leaves 0 rather than -2. Items with no positive id or quantity are skipped. An id with
        /// no product row updates nothing and raises no error.
        /// </summary>
        private static void DescontarStockInternal(SqliteConnection conn, SqliteTransaction tr, IEnumerable<DetalleVenta> vendidos)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tr;
            cmd.CommandText = @"UPDATE Productos SET Stock = MAX(0, Stock - @cantidad) WHERE Id = @id;";

            var pId   = cmd.Parameters.Add("@id", SqliteType.Integer);
            var pCant = cmd.Parameters.Add("@cantidad", SqliteType.Real);

            foreach (var item in vendidos)
            {
                // Falls back to item.Id when ProductoId is not positive, the same rule
                // InsertInternal applies.
                var productoId = item.ProductoId > 0 ? item.ProductoId : item.Id;
                if (productoId <= 0 || item.Cantidad <= 0) continue;
                pId.Value   = productoId;
                pCant.Value = Convert.ToDouble(item.Cantidad);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes each product's Stock as an absolute value taken from the Producto object, not as
        /// a delta.
        /// </summary>
        private static void ActualizarStockInternal(SqliteConnection conn, SqliteTransaction tr, IEnumerable<Producto> productosModificados)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tr;
            cmd.CommandText = @"UPDATE Productos SET Stock = @stock WHERE Id = @id;";

            var pId = cmd.Parameters.Add("@id", SqliteType.Integer);
            var pStock = cmd.Parameters.Add("@stock", SqliteType.Real);

            foreach (var p in productosModificados)
            {
                pId.Value = p.Id;
                pStock.Value = Convert.ToDouble(p.Stock);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one header row and its detail rows on the caller's connection and transaction. It
        /// neither commits nor rolls back, so the caller decides atomicity. It changes sale in
        /// place: Id when it is not positive, CorteCajaId for "Abierta" or "Abono" sales, and each
        /// item's ids.
        /// </summary>
        internal static void InsertInternal(SqliteConnection conn, SqliteTransaction tr, Venta sale)
        {
            if (sale.Id <= 0) sale.Id = ObtenerSiguienteIdInternal(conn, tr);

            // A null Estado is stored as "Abierta", and that defaulted value also drives the cut
            // lookup below.
            string estadoVenta = sale.Estado ?? "Abierta";

            // Only "Abierta" and "Abono" sales without a positive CorteCajaId get a cut: the one
            // with the highest Id among cuts in Estado 'Abierto'. If no such cut exists,
            // CorteCajaId keeps its value and is written as NULL. Sales in other states are not
            // assigned a cut here.
            if (sale.CorteCajaId == null || sale.CorteCajaId <= 0)
            {
                if (string.Equals(estadoVenta, "Abierta", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(estadoVenta, "Abono", StringComparison.OrdinalIgnoreCase))
                {
                    using var cmdStoreCorte = conn.CreateCommand();
                    cmdStoreCorte.Transaction = tr;
                    cmdStoreCorte.CommandText = @"SELECT Id FROM CortesCaja WHERE Estado = 'Abierto' ORDER BY Id DESC LIMIT 1;";
                    var idCorte = cmdStoreCorte.ExecuteScalar();
                    if (idCorte != null && idCorte != DBNull.Value)
                    {
                        sale.CorteCajaId = Convert.ToInt32(idCorte);
                    }
                }
            }

            // A null MetodoPago is stored as "Efectivo". Mixto amounts are formatted with the
            // invariant culture so the '.' decimal point matches the loaders' invariant parse. For
            // 150.50 cash, 49.50 card and no transfer the text is "Mixto|E:150.50|T:49.50|Tr:0".
            // The amounts are also written to their own columns.
            string metodoPagoDB = sale.MetodoPago ?? "Efectivo";
            if (metodoPagoDB == "Mixto")
            {
                metodoPagoDB = $"Mixto|E:{sale.PagoEfectivo.ToString(CultureInfo.InvariantCulture)}|T:{sale.PagoTarjeta.ToString(CultureInfo.InvariantCulture)}|Tr:{sale.PagoTransferencia.ToString(CultureInfo.InvariantCulture)}";
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tr;
                cmd.CommandText = @"
                    INSERT INTO Ventas (Id, FechaHora, Total, PagoCon, Cambio, Estado, MetodoPago, PagoEfectivo, PagoTarjeta, PagoTransferencia, CorteCajaId)
                    VALUES (@id, @fecha, @total, @pago, @cambio, @estado, @metodo, @pEfec, @pTarj, @pTrans, @corteId);";
                
                cmd.Parameters.AddWithValue("@id", sale.Id);
                // The round-trip "o" format starts with yyyy-MM-dd, which the range query's text
                // bounds and its fifth-character check rely on.
                cmd.Parameters.AddWithValue("@fecha", sale.FechaHora.ToString("o", CultureInfo.InvariantCulture));
                // Money is stored as REAL by converting decimal to double. The loaders convert it
                // back with Convert.ToDecimal.
                cmd.Parameters.AddWithValue("@total", Convert.ToDouble(sale.Total));
                cmd.Parameters.AddWithValue("@pago", Convert.ToDouble(sale.PagoCon));
                cmd.Parameters.AddWithValue("@cambio", Convert.ToDouble(sale.Cambio));
                cmd.Parameters.AddWithValue("@estado", estadoVenta);
                cmd.Parameters.AddWithValue("@metodo", metodoPagoDB);
                cmd.Parameters.AddWithValue("@pEfec", Convert.ToDouble(sale.PagoEfectivo));
                cmd.Parameters.AddWithValue("@pTarj", Convert.ToDouble(sale.PagoTarjeta));
                cmd.Parameters.AddWithValue("@pTrans", Convert.ToDouble(sale.PagoTransferencia));
                // Only a positive cut Id is stored; null or a non-positive value becomes NULL.
                cmd.Parameters.AddWithValue("@corteId", sale.CorteCajaId.HasValue && sale.CorteCajaId.Value > 0 ? (object)sale.CorteCajaId.Value : (object)DBNull.Value);

                cmd.ExecuteNonQuery();
            }

            // A sale with null or empty Productos stores only the header row.
            if (sale.Productos != null && sale.Productos.Count > 0)
            {
                using var detailCommand = conn.CreateCommand();
                detailCommand.Transaction = tr;
                detailCommand.CommandText = @"
                    INSERT INTO VentasDetalle (VentaId, ProductoId, Nombre, Cantidad, Costo, Ganancia, Precio, Categoria, SeVendePorPeso, ContarComoUnaPieza)
                    VALUES (@vId, @pId, @nom, @cant, @costo, @gan, @precio, @cat, @peso, @contar1);";

                // Parameters are created once with fixed SQLite types, and only their values
                // change per item, so one command serves all rows.
                var pVId = detailCommand.Parameters.Add("@vId", SqliteType.Integer);
                var pPId = detailCommand.Parameters.Add("@pId", SqliteType.Integer);
                var pNom = detailCommand.Parameters.Add("@nom", SqliteType.Text);
                var pCant = detailCommand.Parameters.Add("@cant", SqliteType.Real);
                var pCosto = detailCommand.Parameters.Add("@costo", SqliteType.Real);
                var pGan = detailCommand.Parameters.Add("@gan", SqliteType.Real);
                var pPrecio = detailCommand.Parameters.Add("@precio", SqliteType.Real);
                var pCat = detailCommand.Parameters.Add("@cat", SqliteType.Text);
                var pPeso = detailCommand.Parameters.Add("@peso", SqliteType.Integer);
                var pContar = detailCommand.Parameters.Add("@contar1", SqliteType.Integer);

                foreach (var item in sale.Productos)
                {
                    // Normalizes each item in place so its Id, ProductoId and VentaId match what
                    // is written; the loaders likewise set both ids from the ProductoId column.
                    // When neither id is positive, 0 is written as the product id, and
                    // DescontarStockInternal later skips that item.
                    var productoId = item.ProductoId > 0 ? item.ProductoId : item.Id;
                    item.ProductoId = productoId;
                    item.Id = productoId;
                    item.VentaId = sale.Id;

                    pVId.Value = sale.Id;
                    pPId.Value = productoId;
                    pNom.Value = item.Nombre ?? string.Empty;
                    pCant.Value = Convert.ToDouble(item.Cantidad);
                    pCosto.Value = Convert.ToDouble(item.Costo);
                    pGan.Value = Convert.ToDouble(item.Ganancia);
                    pPrecio.Value = Convert.ToDouble(item.Precio);
                    // A null category becomes "N/A", and the booleans below are stored as 1 or 0,
                    // the form the loaders test with == 1.
                    pCat.Value = item.Categoria ?? "N/A";
                    pPeso.Value = item.SeVendePorPeso ? 1 : 0;
                    pContar.Value = item.ContarComoUnaPieza ? 1 : 0;

                    detailCommand.ExecuteNonQuery();
                }
            }
        }
    }
}
