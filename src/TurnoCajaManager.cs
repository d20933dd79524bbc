/*
 * Manages cash-register shifts stored in SQLite: opening a shift with a starting float, recording
 * cash movements against it, and closing it by recomputing totals from the Ventas and
 * MovimientosCaja tables. ObtenerTurnoActivo is the shared lookup. AbrirTurno returns an existing
 * open shift instead of creating a second one, and RegistrarMovimientoEfectivo refuses to write
 * when no shift is open. Missing columns are added by ValidarEsquemaBD the first time a connection
 * passes through the lookup, open or close paths. Every write runs inside a transaction that is
 * rolled back and rethrown on failure. Amounts are decimal in code but are written and read as
 * REAL (double).
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta
{
    public static class TurnoCajaManager
    {
        /// <summary>
        /// Process-wide flag: once a call to ValidarEsquemaBD finishes, later calls return
        /// immediately without touching the database.
        /// </summary>
        private static bool _esquemaValidado = false;

        /// <summary>
        /// Each ALTER TABLE runs in its own try block with the error discarded, so a column that
        /// already exists (SQLite rejects a duplicate column) does not stop the remaining
        /// additions. The flag is set even if every statement fails.
        /// </summary>
        public static void ValidarEsquemaBD(SqliteConnection conn)
        {
            if (_esquemaValidado) return;

            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "ALTER TABLE CortesCaja ADD COLUMN FechaHoraCierre TEXT;";
                cmd.ExecuteNonQuery();
            }
            catch { }

            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "ALTER TABLE CortesCaja ADD COLUMN VentasTarjeta REAL NOT NULL DEFAULT 0;";
                cmd.ExecuteNonQuery();
            }
            catch { }

            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "ALTER TABLE CortesCaja ADD COLUMN VentasTransferencia REAL NOT NULL DEFAULT 0;";
                cmd.ExecuteNonQuery();
            }
            catch { }

            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "ALTER TABLE MovimientosCaja ADD COLUMN CorteCajaId INTEGER NULL;";
                cmd.ExecuteNonQuery();
            }
            catch { }

            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "ALTER TABLE Ventas ADD COLUMN CorteCajaId INTEGER NULL;";
                cmd.ExecuteNonQuery();
            }
            catch { }

            _esquemaValidado = true;
        }

        /// <summary>
        /// Looks up the open shift on one connection, then writes on a fresh connection and
        /// transaction. Throws InvalidOperationException when no shift is open, so nothing is
        /// written.
        /// </summary>
        public static void RegistrarMovimientoEfectivo(string tipo, decimal monto, string concepto)
        {
            var activo = ObtenerTurnoActivo();
            if (activo == null)
            {
                throw new InvalidOperationException("No se pueden registrar movimientos. La caja esta cerrada.");
            }

            using var conn = DatabaseHelper.GetConnection();
            using var tr = conn.BeginTransaction();

            try
            {
                // The shared helper does the insert and the summary update, so both commit or roll
                // back together here.
                RegistrarMovimientoEnTransaccion(conn, tr, activo.Id, tipo, monto, concepto);
                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// The caller owns the connection and transaction and must commit. Inserts one
        /// MovimientosCaja row, then adjusts the running totals of shift corteId to match it.
        /// </summary>
        internal static void RegistrarMovimientoEnTransaccion(SqliteConnection conn, SqliteTransaction tr, int corteId, string tipo, decimal monto, string concepto)
        {
            using var cmdIns = conn.CreateCommand();
            cmdIns.Transaction = tr;
            cmdIns.CommandText = "INSERT INTO MovimientosCaja (FechaHora, Tipo, Monto, Concepto, CorteCajaId) VALUES (@fecha, @tipo, @monto, @concepto, @corteId);";
            // Round-trip "o" format; CerrarTurno compares these stored texts against the shift's
            // opening time written the same way.
            cmdIns.Parameters.AddWithValue("@fecha", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            cmdIns.Parameters.AddWithValue("@tipo", tipo);
            cmdIns.Parameters.AddWithValue("@monto", Convert.ToDouble(monto));
            cmdIns.Parameters.AddWithValue("@concepto", concepto);
            cmdIns.Parameters.AddWithValue("@corteId", corteId);
            cmdIns.ExecuteNonQuery();

            // Actualizar el resumen en CortesCaja
            using var cmdUpd = conn.CreateCommand();
            cmdUpd.Transaction = tr;

            // Entrada adds to EntradasEfectivo and TotalEsperado; Salida or Gasto adds to
            // SalidasEfectivo and subtracts from TotalEsperado. Example: TotalEsperado 500 and a
            // Gasto of 120 gives SalidasEfectivo +120 and TotalEsperado 380. Matching ignores
            // case.
            if (tipo.Equals("Entrada", StringComparison.OrdinalIgnoreCase))
            {
                cmdUpd.CommandText = "UPDATE CortesCaja SET EntradasEfectivo = EntradasEfectivo + @monto, TotalEsperado = TotalEsperado + @monto WHERE Id = @id;";
            }
            else if (tipo.Equals("Salida", StringComparison.OrdinalIgnoreCase) || tipo.Equals("Gasto", StringComparison.OrdinalIgnoreCase))
            {
                cmdUpd.CommandText = "UPDATE CortesCaja SET SalidasEfectivo = SalidasEfectivo + @monto, TotalEsperado = TotalEsperado - @monto WHERE Id = @id;";
            }

            cmdUpd.Parameters.AddWithValue("@monto", Convert.ToDouble(monto));
            cmdUpd.Parameters.AddWithValue("@id", corteId);
            // Any other tipo leaves CommandText empty, so only the movement row is inserted and
            // the shift totals stay as they were.
            if (!string.IsNullOrEmpty(cmdUpd.CommandText))
                cmdUpd.ExecuteNonQuery();
        }

        /// <summary>
        /// Opens its own connection, makes sure the schema columns exist, and returns the newest
        /// shift with Estado 'Abierto', or null when there is none. If several rows are open, the
        /// highest Id wins because of ORDER BY Id DESC LIMIT 1.
        /// </summary>
        public static CorteCaja? ObtenerTurnoActivo()
        {
            using var conn = DatabaseHelper.GetConnection();
            ValidarEsquemaBD(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT Id, FechaHora, FechaHoraCierre, Estado, FondoInicial, VentasEfectivo, EntradasEfectivo, SalidasEfectivo, TotalEsperado, TotalContado, Observaciones
                                FROM CortesCaja
                                WHERE Estado = 'Abierto'
                                ORDER BY Id DESC
                                LIMIT 1;";

            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                int id = r.GetInt32(0);
                string fechaInicioStr = r.GetString(1);
                string? fechaFinStr = r.IsDBNull(2) ? null : r.GetString(2);

                // The parse result is not checked; if the text does not parse, fInicio keeps its
                // default value, DateTime.MinValue.
                DateTime.TryParse(fechaInicioStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fInicio);

                DateTime? fchCierre = null;
                // The closing time stays null when the column is NULL, empty or not parseable.
                if (!string.IsNullOrEmpty(fechaFinStr) && DateTime.TryParse(fechaFinStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fFin))
                {
                    fchCierre = fFin;
                }

                return new CorteCaja
                {
                    Id = id,
                    FechaHora = fInicio,
                    FechaHoraCierre = fchCierre,
                    Estado = r.GetString(3),
                    FondoInicial = Convert.ToDecimal(r.GetDouble(4)),
                    VentasEfectivo = Convert.ToDecimal(r.GetDouble(5)),
                    EntradasEfectivo = Convert.ToDecimal(r.GetDouble(6)),
                    SalidasEfectivo = Convert.ToDecimal(r.GetDouble(7)),
                    TotalEsperado = Convert.ToDecimal(r.GetDouble(8)),
                    TotalContado = Convert.ToDecimal(r.GetDouble(9)),
                    Observaciones = r.IsDBNull(10) ? string.Empty : r.GetString(10)
                };
            }

            return null;
        }

        /// <summary>
        /// Returns the open shift only when it started on an earlier calendar day than today (local
        /// clock), e.g. a shift opened yesterday and never closed. Any exception during the lookup
        /// is swallowed and reported as null.
        /// </summary>
        public static CorteCaja? ObtenerTurnoPendienteDeDiasAnteriores()
        {
            try
            {
                var activo = ObtenerTurnoActivo();
                if (activo != null && activo.FechaHora.Date < DateTime.Today)
                {
                    return activo;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Splits an in-memory list of sales into cash, card and transfer totals. A null list
        /// yields zeros, and methods not listed here are skipped.
        /// </summary>
        public static (decimal Efectivo, decimal Tarjeta, decimal Transferencia) CalcularTotalesVentasTurno(IEnumerable<Venta> ventas)
        {
            decimal efectivo = 0, tarjeta = 0, transferencia = 0;

            if (ventas == null) return (0, 0, 0);

            foreach (var v in ventas)
            {
                if (v.MetodoPago.Equals("Efectivo", StringComparison.OrdinalIgnoreCase))
                {
                    efectivo += v.Total;
                }
                else if (v.MetodoPago.Equals("Tarjeta", StringComparison.OrdinalIgnoreCase))
                {
                    tarjeta += v.Total;
                }
                else if (v.MetodoPago.Equals("Transferencia", StringComparison.OrdinalIgnoreCase))
                {
                    transferencia += v.Total;
                }
                else if (v.MetodoPago.Equals("Mixto", StringComparison.OrdinalIgnoreCase))
                {
                    // For mixed payments, cash counts net of change and is clamped at zero.
                    // Example: PagoEfectivo 200, Cambio 50 adds 150; PagoEfectivo 20, Cambio 50
                    // adds 0.
                    efectivo += Math.Max(0, v.PagoEfectivo - v.Cambio);
                    tarjeta += Math.Max(0, v.PagoTarjeta);
                    transferencia += Math.Max(0, v.PagoTransferencia);
                }
            }

            // Each total is rounded to two decimals only after summing.
            return (Math.Round(efectivo, 2), Math.Round(tarjeta, 2), Math.Round(transferencia, 2));
        }

        /// <summary>
        /// Closes a shift in one transaction. Steps: attach unassigned movements, sum them,
        /// recompute sales by payment method from Ventas, write the closing summary, and mark the
        /// sales closed. The ventasEfectivo argument is used only when no open sales are found.
        /// </summary>
        public static void CerrarTurno(CorteCaja turnoActivo, decimal totalContadoFisico, string observacionesCierre, decimal ventasEfectivo)
        {
            using var conn = DatabaseHelper.GetConnection();
            ValidarEsquemaBD(conn);
            using var tr = conn.BeginTransaction();

            try
            {
                // Asociar movimientos huérfanos de este periodo con este turno
                using (var cmdAsoc = conn.CreateCommand())
                {
                    cmdAsoc.Transaction = tr;
                    // Movements with a null or non-positive CorteCajaId and a timestamp at or
                    // after the shift's opening are assigned to this shift. The comparison is on
                    // text, so it relies on both sides using the "o" format.
                    cmdAsoc.CommandText = @"
                        UPDATE MovimientosCaja
                        SET CorteCajaId = @idTurno
                        WHERE (CorteCajaId IS NULL OR CorteCajaId <= 0)
                          AND FechaHora >= @fechaApertura;";
                    cmdAsoc.Parameters.AddWithValue("@idTurno", turnoActivo.Id);
                    cmdAsoc.Parameters.AddWithValue("@fechaApertura", turnoActivo.FechaHora.ToString("o", CultureInfo.InvariantCulture));
                    cmdAsoc.ExecuteNonQuery();
                }

                using var cmdSumEConf = conn.CreateCommand();
                cmdSumEConf.Transaction = tr;
                // Fondo rows are not counted, so the opening float enters the total only once,
                // through FondoInicial. COALESCE returns 0 rather than NULL when no rows match, so
                // GetDouble below can read it.
                cmdSumEConf.CommandText = "SELECT COALESCE(SUM(CASE WHEN Tipo = 'Entrada' THEN Monto ELSE 0 END), 0) AS TotalEntradas, COALESCE(SUM(CASE WHEN Tipo = 'Salida' OR Tipo = 'Gasto' THEN Monto ELSE 0 END), 0) AS TotalSalidas FROM MovimientosCaja WHERE CorteCajaId = @idTurno;";
                cmdSumEConf.Parameters.AddWithValue("@idTurno", turnoActivo.Id);

                decimal totalEntradas = 0;
                decimal totalSalidas = 0;

                using (var rConf = cmdSumEConf.ExecuteReader())
                {
                    if (rConf.Read())
                    {
                        totalEntradas = Convert.ToDecimal(rConf.GetDouble(0));
                        totalSalidas = Convert.ToDecimal(rConf.GetDouble(1));
                    }
                }

                // Recalcular ventas reales desde la tabla Ventas
                decimal vEfectivoReal = 0;
                decimal vTarjetaReal = 0;
                decimal vTransferenciaReal = 0;
                int conteoVentasReal = 0;

                using (var cmdVentas = conn.CreateCommand())
                {
                    cmdVentas.Transaction = tr;
                    // Reads the open sales that belong to this shift or to no shift. This is the
                    // same filter the closing UPDATE uses later, so the sales summed here are the
                    // ones that get closed.
                    cmdVentas.CommandText = @"
                        SELECT Total, Cambio, MetodoPago, COALESCE(PagoEfectivo, 0), COALESCE(PagoTarjeta, 0), COALESCE(PagoTransferencia, 0)
                        FROM Ventas
                        WHERE Estado = 'Abierta'
                          AND (CorteCajaId = @idTurno OR CorteCajaId IS NULL OR CorteCajaId <= 0);";
                    cmdVentas.Parameters.AddWithValue("@idTurno", turnoActivo.Id);

                    using (var rVentas = cmdVentas.ExecuteReader())
                    {
                        while (rVentas.Read())
                        {
                            conteoVentasReal++;
                            decimal vTotal = Convert.ToDecimal(rVentas.GetDouble(0));
                            decimal vCambio = Convert.ToDecimal(rVentas.GetDouble(1));
                            string vMetodo = rVentas.IsDBNull(2) ? string.Empty : rVentas.GetString(2);
                            decimal vPagoE = Convert.ToDecimal(rVentas.GetDouble(3));
                            decimal vPagoT = Convert.ToDecimal(rVentas.GetDouble(4));
                            decimal vPagoTr = Convert.ToDecimal(rVentas.GetDouble(5));

                            // A MetodoPago of the form "Mixto|E:300|T:100" supplies the split
                            // amounts itself and replaces the column values for the parts present.
                            // A part that fails to parse sets its amount to 0. The method is then
                            // treated as plain "Mixto".
                            if (vMetodo.StartsWith("Mixto|", StringComparison.OrdinalIgnoreCase))
                            {
                                var partes = vMetodo.Split('|');
                                foreach (var parte in partes)
                                {
                                    if (parte.StartsWith("E:", StringComparison.OrdinalIgnoreCase))
                                        decimal.TryParse(parte.Substring(2), NumberStyles.Any, CultureInfo.InvariantCulture, out vPagoE);
                                    else if (parte.StartsWith("T:", StringComparison.OrdinalIgnoreCase))
                                        decimal.TryParse(parte.Substring(2), NumberStyles.Any, CultureInfo.InvariantCulture, out vPagoT);
                                    else if (parte.StartsWith("Tr:", StringComparison.OrdinalIgnoreCase))
                                        decimal.TryParse(parte.Substring(3), NumberStyles.Any, CultureInfo.InvariantCulture, out vPagoTr);
                                }
                                vMetodo = "Mixto";
                            }

                            if (vMetodo.Equals("Efectivo", StringComparison.OrdinalIgnoreCase))
                            {
                                vEfectivoReal += vTotal;
                            }
                            else if (vMetodo.Equals("Tarjeta", StringComparison.OrdinalIgnoreCase))
                            {
                                vTarjetaReal += vTotal;
                            }
                            else if (vMetodo.Equals("Transferencia", StringComparison.OrdinalIgnoreCase))
                            {
                                vTransferenciaReal += vTotal;
                            }
                            else if (vMetodo.Equals("Mixto", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same net-of-change rule as CalcularTotalesVentasTurno: cash paid
                                // minus change, never below zero.
                                vEfectivoReal += Math.Max(0, vPagoE - vCambio);
                                vTarjetaReal += Math.Max(0, vPagoT);
                                vTransferenciaReal += Math.Max(0, vPagoTr);
                            }
                        }
                    }
                }

                // Cash sales come from the query whenever at least one sale was read; otherwise
                // the caller's figure is used. Card and transfer totals always come from the
                // query.
                decimal ventasEfectivoFinal = conteoVentasReal > 0 ? Math.Round(vEfectivoReal, 2) : ventasEfectivo;
                decimal ventasTarjetaFinal = Math.Round(vTarjetaReal, 2);
                decimal ventasTransferenciaFinal = Math.Round(vTransferenciaReal, 2);

                // Only cash sits in the drawer, so card and transfer are left out. Example: fondo
                // 500, cash sales 1200, entradas 100, salidas 150 gives 1650 expected.
                decimal totalEsperado = turnoActivo.FondoInicial + ventasEfectivoFinal + totalEntradas - totalSalidas;

                using var cmdUpdCorte = conn.CreateCommand();
                cmdUpdCorte.Transaction = tr;
                // The Estado = 'Abierto' condition means a shift that is already closed is not
                // rewritten. The counted total is stored next to the expected total so the two can
                // be compared.
                cmdUpdCorte.CommandText = "UPDATE CortesCaja SET FechaHoraCierre = @fechaCierre, Estado = 'Cerrado', VentasEfectivo = @ventasEfectivo, VentasTarjeta = @ventasTarjeta, VentasTransferencia = @ventasTransferencia, EntradasEfectivo = @entradas, SalidasEfectivo = @salidas, TotalEsperado = @esperado, TotalContado = @contado, Observaciones = @obs WHERE Id = @idTurno AND Estado = 'Abierto';";
                cmdUpdCorte.Parameters.AddWithValue("@fechaCierre", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                cmdUpdCorte.Parameters.AddWithValue("@ventasEfectivo", Convert.ToDouble(ventasEfectivoFinal));
                cmdUpdCorte.Parameters.AddWithValue("@ventasTarjeta", Convert.ToDouble(ventasTarjetaFinal));
                cmdUpdCorte.Parameters.AddWithValue("@ventasTransferencia", Convert.ToDouble(ventasTransferenciaFinal));
                cmdUpdCorte.Parameters.AddWithValue("@entradas", Convert.ToDouble(totalEntradas));
                cmdUpdCorte.Parameters.AddWithValue("@salidas", Convert.ToDouble(totalSalidas));
                cmdUpdCorte.Parameters.AddWithValue("@esperado", Convert.ToDouble(totalEsperado));
                cmdUpdCorte.Parameters.AddWithValue("@contado", Convert.ToDouble(totalContadoFisico));
                cmdUpdCorte.Parameters.AddWithValue("@obs", observacionesCierre);
                cmdUpdCorte.Parameters.AddWithValue("@idTurno", turnoActivo.Id);
                cmdUpdCorte.ExecuteNonQuery();

                // Asociar y cerrar ventas en el mismo turno
                using var cmdCerrarVentas = conn.CreateCommand();
                cmdCerrarVentas.Transaction = tr;
                // Runs after the summary update within the same transaction, assigning any
                // unassigned open sales to this shift as it closes them.
                cmdCerrarVentas.CommandText = @"
                    UPDATE Ventas
                    SET Estado = 'Cerrada',
                        CorteCajaId = @idTurno
                    WHERE Estado = 'Abierta'
                      AND (CorteCajaId = @idTurno OR CorteCajaId IS NULL OR CorteCajaId <= 0);";
                cmdCerrarVentas.Parameters.AddWithValue("@idTurno", turnoActivo.Id);
                cmdCerrarVentas.ExecuteNonQuery();

                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// If a shift is already open it is returned unchanged, and fondoInicial and concepto are
        /// ignored. Otherwise it inserts a new shift whose TotalEsperado starts at the float, plus
        /// a matching Fondo movement.
        /// </summary>
        public static CorteCaja AbrirTurno(decimal fondoInicial, string concepto = "Fondo de apertura")
        {
            var activo = ObtenerTurnoActivo();
            if (activo != null)
            {
                return activo;
            }

            using var conn = DatabaseHelper.GetConnection();
            ValidarEsquemaBD(conn);
            using var tr = conn.BeginTransaction();

            try
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tr;
                // The batch's INSERT returns no rows, so ExecuteScalar gets its value from
                // last_insert_rowid(), which is the new shift's Id.
                cmd.CommandText = @"INSERT INTO CortesCaja (FechaHora, Estado, FondoInicial, VentasEfectivo, EntradasEfectivo, SalidasEfectivo, TotalEsperado, TotalContado, Observaciones)
                                    VALUES (@fecha, 'Abierto', @fondo, 0, 0, 0, @fondo, 0, @obs);
                                    SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@fecha", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@fondo", Convert.ToDouble(fondoInicial));
                cmd.Parameters.AddWithValue("@obs", concepto);

                long id = Convert.ToInt64(cmd.ExecuteScalar());

                using var cmdMov = conn.CreateCommand();
                cmdMov.Transaction = tr;
                // The float movement is inserted directly rather than through
                // RegistrarMovimientoEnTransaccion, so the shift totals are not changed a second
                // time. CerrarTurno's sums also skip the Fondo type.
                cmdMov.CommandText = "INSERT INTO MovimientosCaja (FechaHora, Tipo, Monto, Concepto, CorteCajaId) VALUES (@fecha, 'Fondo', @monto, @concepto, @corteId);";
                cmdMov.Parameters.AddWithValue("@fecha", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                cmdMov.Parameters.AddWithValue("@monto", Convert.ToDouble(fondoInicial));
                cmdMov.Parameters.AddWithValue("@concepto", concepto);
                cmdMov.Parameters.AddWithValue("@corteId", id);
                cmdMov.ExecuteNonQuery();

                tr.Commit();

                // Built in memory rather than read back. FechaHora is a new DateTime.Now that may
                // differ slightly from the stored text, and the other totals keep their default
                // values.
                return new CorteCaja
                {
                    Id = (int)id,
                    FechaHora = DateTime.Now,
                    Estado = "Abierto",
                    FondoInicial = fondoInicial,
                    TotalEsperado = fondoInicial,
                    Observaciones = concepto
                };
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }
    }
}
