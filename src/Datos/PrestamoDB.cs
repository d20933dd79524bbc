/*
 * Stores debtors and their payments (abonos) in SQLite. Load reads every debtor row into a
 * dictionary keyed by Id, then attaches each payment row to its debtor. Save and
 * RegistrarAbonoAtomico each open a connection and a transaction and pass it to SaveInternal,
 * which upserts each debtor and its payments and gives a new Id to any with Id zero or below.
 * RegistrarAbonoAtomico also needs an active cash shift and writes a cash movement and a sale in
 * the same transaction, so all of it commits or rolls back together. Delete removes payments
 * before their debtor, also in one transaction.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using Punto_de_Venta.Modelos;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Punto_de_Venta.Datos
{
    public static class PrestamoDB
    {
        /// <summary>
        /// Builds the full debtor list from two queries on one connection. A payment whose DeudorId
        /// matches no loaded debtor is dropped. Empty tables give an empty list.
        /// </summary>
        public static List<Deudor> Load()
        {
            // Lets the second query find a payment's debtor by Id without scanning. If two rows
            // share an Id, the later one replaces the earlier.
            var deudoresDict = new Dictionary<int, Deudor>();

            using var conn = DatabaseHelper.GetConnection();

            // 1. Cargar Deudores
            using (var cmdDeudores = conn.CreateCommand())
            {
                // Column ordinals here must match the GetX indexes below. COALESCE already fills
                // NULLs for columns 6–9, 11 and 12, so the IsDBNull checks on those act only as a
                // second default. FechaInicioInteres (column 10) is not coalesced and is handled
                // in C#.
                cmdDeudores.CommandText = "SELECT Id, Nombre, Telefono, Concepto, MontoOriginal, TotalAbonado, COALESCE(TieneInteres, 0), COALESCE(PorcentajeInteres, 0), COALESCE(TipoInteres, 'PorcentajeSaldo'), COALESCE(FrecuenciaInteres, 'Unico'), FechaInicioInteres, COALESCE(InteresAcumulado, 0), COALESCE(LimiteCredito, 0) FROM Deudores ORDER BY Id ASC;";
                using var reader = cmdDeudores.ExecuteReader();

                while (reader.Read())
                {
                    int id = reader.GetInt32(0);
                    // Nombre is read with no null check, so a NULL name throws. Money columns are
                    // read as REAL and converted to decimal. FechaInicioInteres is parsed with
                    // RoundtripKind to match the "o" format SaveInternal writes, and falls back to
                    // DateTime.Now when NULL or unparsable.
                    var deudor = new Deudor
                    {
                        Id = id,
                        Nombre = reader.GetString(1),
                        Telefono = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                        Concepto = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                        MontoOriginal = Convert.ToDecimal(reader.GetDouble(4)),
                        TotalAbonado = Convert.ToDecimal(reader.GetDouble(5)),
                        TieneInteres = !reader.IsDBNull(6) && reader.GetInt32(6) != 0,
                        PorcentajeInteres = reader.IsDBNull(7) ? 0 : Convert.ToDecimal(reader.GetDouble(7)),
                        TipoInteres = reader.IsDBNull(8) ? "PorcentajeSaldo" : reader.GetString(8),
                        FrecuenciaInteres = reader.IsDBNull(9) ? "Unico" : reader.GetString(9),
                        FechaInicioInteres = reader.IsDBNull(10) || !DateTime.TryParse(reader.GetString(10), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var fechaInt) ? DateTime.Now : fechaInt,
                        InteresAcumulado = reader.IsDBNull(11) ? 0 : Convert.ToDecimal(reader.GetDouble(11)),
                        LimiteCredito = reader.IsDBNull(12) ? 0 : Convert.ToDecimal(reader.GetDouble(12)),
                        Abonos = new List<Abono>()
                    };

                    deudoresDict[id] = deudor;
                }
            }

            // 2. Cargar Abonos y emparejarlos
            using (var cmdAbonos = conn.CreateCommand())
            {
                // Descending Id order means each debtor's Abonos list ends up with the highest Id
                // first.
                cmdAbonos.CommandText = "SELECT Id, DeudorId, Fecha, Monto FROM Abonos ORDER BY Id DESC;";
                using var reader = cmdAbonos.ExecuteReader();

                while (reader.Read())
                {
                    int deudorId = reader.GetInt32(1);
                    // Rows for debtors that no longer exist are skipped, not loaded as orphans.
                    if (deudoresDict.TryGetValue(deudorId, out var deudor))
                    {
                        // If neither the es-MX nor the invariant parse succeeds, TryParse leaves
                        // fechaAbono at DateTime.MinValue and the abono is still added with that
                        // date.
                        string fechaRaw = reader.GetString(2);
                        // Parse robusto: intenta fecha local (que tambien lee ISO) primero, luego Invariant
                        DateTime fechaAbono;
                        // Unlike FechaInicioInteres, this uses DateTimeStyles.None rather than
                        // RoundtripKind, so the Kind stored by the "o" format is not kept. A UTC
                        // value written with a trailing Z comes back converted to local time.
                        if (!DateTime.TryParse(fechaRaw, System.Globalization.CultureInfo.GetCultureInfo("es-MX"),
                            System.Globalization.DateTimeStyles.None, out fechaAbono))
                        {
                            DateTime.TryParse(fechaRaw, System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out fechaAbono);
                        }

                        deudor.Abonos.Add(new Abono
                        {
                            Id = reader.GetInt32(0),
                            DeudorId = deudorId,
                            Fecha = fechaAbono,
                            Monto = Convert.ToDecimal(reader.GetDouble(3))
                        });
                    }
                }
            }

            // Only the dictionary's values are returned. Each debtor already holds its own Abonos
            // list.
            return deudoresDict.Values.ToList();
        }

        /// <summary>
        /// Guarda o actualiza los deudores (incluyendo sus abonos anidados) dentro de una sola transacción atómica.
        /// </summary>
        public static void Save(IEnumerable<Deudor> debtors)
        {
            using var conn = DatabaseHelper.GetConnection();
            // The transaction makes the whole batch atomic. A failure on any debtor or payment
            // undoes every row written before it.
            using var transaction = conn.BeginTransaction();

            try
            {
                SaveInternal(conn, transaction, debtors);
                transaction.Commit();
            }
            catch
            {
                // The rollback undoes database rows only. Ids that SaveInternal has already
                // assigned to new Deudor and Abono objects stay on those objects.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Registra un abono atómico de un cliente y mueve la caja 
        /// asegurando que el dinero y la deuda coincidan sin desfases.
        /// </summary>
        public static void RegistrarAbonoAtomico(IEnumerable<Deudor> debtors, string tipoMovimiento, decimal monto, string conceptoMovimiento, Modelos.Venta ventaAbono)
        {
            // Checked before any connection is opened, so a closed register throws
            // InvalidOperationException with nothing written.
            var turnoActivo = TurnoCajaManager.ObtenerTurnoActivo();
            if (turnoActivo == null)
            {
                throw new InvalidOperationException("No se pueden registrar movimientos. La caja esta cerrada.");
            }

            using var conn = DatabaseHelper.GetConnection();
            using var transaction = conn.BeginTransaction();

            try
            {
                // 1. Guardar deudas y abonos
                SaveInternal(conn, transaction, debtors);

                // 2. Registrar movimiento de caja en la misma transaccion usando el helper real
                TurnoCajaManager.RegistrarMovimientoEnTransaccion(conn, transaction, turnoActivo.Id, tipoMovimiento, monto, conceptoMovimiento);

                // 3. Registrar la venta "dummy" para asegurar que sume en el total
                int nextVentaId = VentaDB.ObtenerSiguienteIdInternal(conn, transaction);
                // The sale Id is taken inside the same transaction and copied to every product's
                // VentaId before the insert, so the product rows point at the new sale. These
                // in-memory assignments stay even if the transaction later rolls back.
                ventaAbono.Id = nextVentaId;
                foreach (var p in ventaAbono.Productos) p.VentaId = nextVentaId;

                VentaDB.InsertInternal(conn, transaction, ventaAbono);

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Takes the next Id as MAX(Id)+1 within the caller's transaction. An empty table gives 0+1
        /// = 1; Ids 1, 2 and 7 give 8. The ?? 1 covers a null scalar.
        /// </summary>
        internal static int ObtenerSiguienteDeudorIdInternal(SqliteConnection conn, SqliteTransaction tr)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tr;
            cmd.CommandText = "SELECT COALESCE(MAX(Id), 0) + 1 FROM Deudores;";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
        }

        internal static int ObtenerSiguienteAbonoIdInternal(SqliteConnection conn, SqliteTransaction tr)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tr;
            cmd.CommandText = "SELECT COALESCE(MAX(Id), 0) + 1 FROM Abonos;";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
        }

        /// <summary>
        /// The caller owns the transaction and must commit or roll it back. Both commands are built
        /// once and their parameter values are reassigned for each row. ON CONFLICT(Id) makes every
        /// write an upsert: existing Ids are updated and new ones inserted.
        /// </summary>
        internal static void SaveInternal(SqliteConnection conn, SqliteTransaction tr, IEnumerable<Deudor> debtors)
        {
            using var cmdDeudor = conn.CreateCommand();
            cmdDeudor.Transaction = tr;
            cmdDeudor.CommandText = @"
                INSERT INTO Deudores (Id, Nombre, Telefono, Concepto, MontoOriginal, TotalAbonado, TieneInteres, PorcentajeInteres, TipoInteres, FrecuenciaInteres, FechaInicioInteres, InteresAcumulado, LimiteCredito)
                VALUES (@id, @nom, @tel, @con, @monto, @abonado, @tieneInt, @pctInt, @tipoInt, @frecInt, @fechaInt, @intAcum, @limiteCredito)
                ON CONFLICT(Id) DO UPDATE SET 
                    Nombre = excluded.Nombre,
                    Telefono = excluded.Telefono,
                    Concepto = excluded.Concepto,
                    MontoOriginal = excluded.MontoOriginal,
                    TotalAbonado = excluded.TotalAbonado,
                    TieneInteres = excluded.TieneInteres,
                    PorcentajeInteres = excluded.PorcentajeInteres,
                    TipoInteres = excluded.TipoInteres,
                    FrecuenciaInteres = excluded.FrecuenciaInteres,
                    FechaInicioInteres = excluded.FechaInicioInteres,
                    InteresAcumulado = excluded.InteresAcumulado,
                    LimiteCredito = excluded.LimiteCredito;";
            // The parameter objects are kept in locals so the loop can set Value without looking
            // them up by name.
            var pId = cmdDeudor.Parameters.Add("@id", SqliteType.Integer);
            var pNom = cmdDeudor.Parameters.Add("@nom", SqliteType.Text);
            var pTel = cmdDeudor.Parameters.Add("@tel", SqliteType.Text);
            var pCon = cmdDeudor.Parameters.Add("@con", SqliteType.Text);
            var pMonto = cmdDeudor.Parameters.Add("@monto", SqliteType.Real);
            var pAbonado = cmdDeudor.Parameters.Add("@abonado", SqliteType.Real);
            var pTieneInt = cmdDeudor.Parameters.Add("@tieneInt", SqliteType.Integer);
            var pPctInt = cmdDeudor.Parameters.Add("@pctInt", SqliteType.Real);
            var pTipoInt = cmdDeudor.Parameters.Add("@tipoInt", SqliteType.Text);
            var pFrecInt = cmdDeudor.Parameters.Add("@frecInt", SqliteType.Text);
            var pFechaInt = cmdDeudor.Parameters.Add("@fechaInt", SqliteType.Text);
            var pIntAcum = cmdDeudor.Parameters.Add("@intAcum", SqliteType.Real);
            var pLimiteCredito = cmdDeudor.Parameters.Add("@limiteCredito", SqliteType.Real);

            using var cmdAbono = conn.CreateCommand();
            cmdAbono.Transaction = tr;
            cmdAbono.CommandText = @"
                INSERT INTO Abonos (Id, DeudorId, Fecha, Monto)
                VALUES (@aId, @dId, @fecha, @monto)
                ON CONFLICT(Id) DO UPDATE SET
                    DeudorId = excluded.DeudorId,
                    Fecha = excluded.Fecha,
                    Monto = excluded.Monto;";
            var pAId = cmdAbono.Parameters.Add("@aId", SqliteType.Integer);
            var pDId = cmdAbono.Parameters.Add("@dId", SqliteType.Integer);
            var pFecha = cmdAbono.Parameters.Add("@fecha", SqliteType.Text);
            var pMontoAbono = cmdAbono.Parameters.Add("@monto", SqliteType.Real);

            // This only writes the debtors and payments it is given. Debtors missing from the
            // sequence, or payments removed from a list, are not deleted from the tables.
            foreach (var d in debtors)
            {
                if (d.Id <= 0)
                {
                    // The insert for each debtor runs before the next lookup, so new debtors get
                    // consecutive Ids. If the highest Id is 7, two new debtors get 8, then 9.
                    d.Id = ObtenerSiguienteDeudorIdInternal(conn, tr);
                }

                pId.Value = d.Id;
                // Null strings are stored as empty text, matching how Load turns NULL Telefono and
                // Concepto into empty strings.
                pNom.Value = d.Nombre ?? string.Empty;
                pTel.Value = d.Telefono ?? string.Empty;
                pCon.Value = d.Concepto ?? string.Empty;
                pMonto.Value = Convert.ToDouble(d.MontoOriginal);
                pAbonado.Value = Convert.ToDouble(d.TotalAbonado);
                pTieneInt.Value = d.TieneInteres ? 1 : 0;
                pPctInt.Value = Convert.ToDouble(d.PorcentajeInteres);
                // Blank values get the same defaults that Load and its COALESCE apply, so a round
                // trip gives the same text.
                pTipoInt.Value = string.IsNullOrWhiteSpace(d.TipoInteres) ? "PorcentajeSaldo" : d.TipoInteres;
                pFrecInt.Value = string.IsNullOrWhiteSpace(d.FrecuenciaInteres) ? "Unico" : d.FrecuenciaInteres;
                // An unset date (default(DateTime)) is stored as the current time. The "o" format
                // keeps full precision and Kind so Load can parse it with RoundtripKind.
                pFechaInt.Value = (d.FechaInicioInteres == default(DateTime) ? DateTime.Now : d.FechaInicioInteres).ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                pIntAcum.Value = Convert.ToDouble(d.InteresAcumulado);
                pLimiteCredito.Value = Convert.ToDouble(d.LimiteCredito);
                cmdDeudor.ExecuteNonQuery();

                // A null Abonos list skips the payments but still saves the debtor.
                if (d.Abonos != null)
                {
                    foreach (var a in d.Abonos)
                    {
                        if (a.Id <= 0)
                        {
                            // Runs after the debtor's upsert and before this payment's insert, so
                            // several new payments in one save get consecutive Ids the same way
                            // new debtors do.
                            a.Id = ObtenerSiguienteAbonoIdInternal(conn, tr);
                        }

                        // Sets the payment's owner to the debtor it is listed under. A payment
                        // already stored under another debtor is moved here by the upsert.
                        a.DeudorId = d.Id;

                        pAId.Value = a.Id;
                        pDId.Value = d.Id;
                        // Stored with "o". Load reads this back trying es-MX first and then the
                        // invariant culture.
                        pFecha.Value = a.Fecha.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                        pMontoAbono.Value = Convert.ToDouble(a.Monto);
                        cmdAbono.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when a debtor row was removed. If no debtor has this Id, any payments
        /// with that DeudorId are still deleted and committed, and the method returns false.
        /// </summary>
        public static bool Delete(int id)
        {
            using var conn = DatabaseHelper.GetConnection();
            using var transaction = conn.BeginTransaction();

            try
            {
                // Primero borramos los abonos para mantener la integridad referencial
                using (var cmdAbonos = conn.CreateCommand())
                {
                    cmdAbonos.Transaction = transaction;
                    cmdAbonos.CommandText = "DELETE FROM Abonos WHERE DeudorId = @id;";
                    cmdAbonos.Parameters.AddWithValue("@id", id);
                    cmdAbonos.ExecuteNonQuery();
                }

                // Luego el deudor
                int rows;
                using (var cmdDeudor = conn.CreateCommand())
                {
                    cmdDeudor.Transaction = transaction;
                    cmdDeudor.CommandText = "DELETE FROM Deudores WHERE Id = @id;";
                    cmdDeudor.Parameters.AddWithValue("@id", id);
                    rows = cmdDeudor.ExecuteNonQuery();
                }

                transaction.Commit();
                // rows holds the count from the debtor delete only. Deleted payments do not affect
                // the result.
                return rows > 0;
            }
            catch
            {
                // Undoes the payment delete too, so payments are never removed without their
                // debtor when the second statement fails.
                transaction.Rollback();
                throw;
            }
        }
    }
}
