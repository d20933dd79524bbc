/*
 * Loads and saves cash-register cut records between the SQLite table CortesCaja and CorteCaja
 * objects. Each public method opens its own connection and calls TurnoCajaManager.ValidarEsquemaBD
 * on it before running any command. Load returns every row ordered by Id. LoadPorRangoFechas
 * narrows rows with a coarse SQL filter and then a precise check in C#. Save upserts a batch
 * inside a single transaction. Money is kept as REAL and converted to or from decimal at each
 * boundary, and dates are written as round-trip "o" text but read with an es-MX parse first, then
 * an invariant one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Datos
{
    public static class CorteCajaDB
    {
        /// <summary>
        /// Reads all rows in Id order and maps each one to a CorteCaja, applying the same defaults
        /// and date parsing as LoadPorRangoFechas.
        /// </summary>
        public static List<CorteCaja> Load()
        {
            var cortes = new List<CorteCaja>();
            using var connection = DatabaseHelper.GetConnection();
            // Runs on the same connection before the SELECT, as in every method here.
            TurnoCajaManager.ValidarEsquemaBD(connection);
            using var command = connection.CreateCommand();
            // COALESCE makes a NULL Estado read as "Cerrado" and NULL card or transfer sales read
            // as 0, so the IsDBNull checks on columns 9, 11 and 12 act as a second layer of the
            // same defaults.
            command.CommandText = @"
                SELECT Id, FechaHora, FondoInicial, VentasEfectivo, EntradasEfectivo, SalidasEfectivo, TotalEsperado, TotalContado, Observaciones, COALESCE(Estado, 'Cerrado'), FechaHoraCierre, COALESCE(VentasTarjeta, 0), COALESCE(VentasTransferencia, 0) 
                FROM CortesCaja 
                ORDER BY Id ASC;";
            
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                int id = reader.GetInt32(0);
                string fechaStr = reader.GetString(1);
                // Columns 2 to 7 are read with no null check, so the code expects them to be
                // non-null. Each REAL is read as a double and converted to decimal.
                decimal fondo = Convert.ToDecimal(reader.GetDouble(2));
                decimal ventasEfec = Convert.ToDecimal(reader.GetDouble(3));
                decimal entradas = Convert.ToDecimal(reader.GetDouble(4));
                decimal salidas = Convert.ToDecimal(reader.GetDouble(5));
                decimal totalEsper = Convert.ToDecimal(reader.GetDouble(6));
                decimal contado = Convert.ToDecimal(reader.GetDouble(7));
                string obs = reader.IsDBNull(8) ? string.Empty : reader.GetString(8);
                string estado = reader.IsDBNull(9) ? "Cerrado" : reader.GetString(9);
                string? fechaCierreStr = reader.IsDBNull(10) ? null : reader.GetString(10);
                decimal ventasTarj = reader.IsDBNull(11) ? 0m : Convert.ToDecimal(reader.GetDouble(11));
                decimal ventasTransf = reader.IsDBNull(12) ? 0m : Convert.ToDecimal(reader.GetDouble(12));

                DateTime fdt = DateTime.MinValue;
                // es-MX is tried first, so day/month text such as "dd/MM/yyyy" reads day first.
                // Round-trip "o" strings parse under either culture. If both parses fail, TryParse
                // leaves fdt at DateTime.MinValue.
                if (!DateTime.TryParse(fechaStr, CultureInfo.GetCultureInfo("es-MX"), DateTimeStyles.None, out fdt))
                {
                    DateTime.TryParse(fechaStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out fdt);
                }

                DateTime? fcdt = null;
                if (!string.IsNullOrEmpty(fechaCierreStr))
                {
                    // The closing time is parsed only with the invariant culture. Empty or
                    // unparseable text leaves FechaHoraCierre null.
                    if (DateTime.TryParse(fechaCierreStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    {
                        fcdt = parsed;
                    }
                }

                cortes.Add(new CorteCaja
                {
                    Id = id,
                    FechaHora = fdt,
                    FechaHoraCierre = fcdt,
                    Estado = estado,
                    FondoInicial = fondo,
                    VentasEfectivo = ventasEfec,
                    VentasTarjeta = ventasTarj,
                    VentasTransferencia = ventasTransf,
                    EntradasEfectivo = entradas,
                    SalidasEfectivo = salidas,
                    TotalEsperado = totalEsper,
                    TotalContado = contado,
                    Observaciones = obs
                });
            }
            return cortes;
        }

        /// <summary>
        /// Returns open cuts plus cuts whose start time lies in the whole days from inicio through
        /// fin. The SQL only prefilters, and the check in C# decides which rows are kept.
        /// </summary>
        public static List<CorteCaja> LoadPorRangoFechas(DateTime inicio, DateTime fin)
        {
            var cortes = new List<CorteCaja>();
            var rangoInicio = inicio.Date;
            // The range is half-open, [inicio.Date, fin.Date + 1 day). For example, if inicio and
            // fin are both 18:00 on the same day, the range runs from that midnight up to, but not
            // including, the next midnight.
            var rangoFin = fin.Date.AddDays(1);
            // The bounds are plain yyyy-MM-dd text so SQLite can compare them as strings against
            // stored "o" values. Those values begin with the same yyyy-MM-dd prefix, so a time on
            // the last day sorts below the next day's bound.
            var inicioIso = rangoInicio.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var finIso = rangoFin.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            using var connection = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(connection);
            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT Id, FechaHora, FondoInicial, VentasEfectivo, EntradasEfectivo, SalidasEfectivo, TotalEsperado, TotalContado, Observaciones, COALESCE(Estado, 'Cerrado'), FechaHoraCierre, COALESCE(VentasTarjeta, 0), COALESCE(VentasTransferencia, 0) 
                FROM CortesCaja 
                WHERE (FechaHora >= @inicioIso AND FechaHora < @finIso)
                   OR Estado = 'Abierto'
                   OR substr(FechaHora, 5, 1) != '-'
                ORDER BY Id ASC;";
            command.Parameters.AddWithValue("@inicioIso", inicioIso);
            command.Parameters.AddWithValue("@finIso", finIso);
            
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                int id = reader.GetInt32(0);
                string fechaStr = reader.GetString(1);
                
                string estado = reader.IsDBNull(9) ? "Cerrado" : reader.GetString(9);

                DateTime fdt = DateTime.MinValue;
                if (!DateTime.TryParse(fechaStr, CultureInfo.GetCultureInfo("es-MX"), DateTimeStyles.None, out fdt))
                {
                    DateTime.TryParse(fechaStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out fdt);
                }

                // This is the exact filter. Open cuts are kept whatever their date, and other rows
                // are kept only when their parsed start lies in the range. A row whose date could
                // not be parsed has MinValue and falls outside the range.
                if (string.Equals(estado, "Abierto", StringComparison.OrdinalIgnoreCase) || (fdt >= rangoInicio && fdt < rangoFin))
                {
                    // The remaining columns are read only for rows that pass the filter.
                    decimal fondo = Convert.ToDecimal(reader.GetDouble(2));
                    decimal ventasEfec = Convert.ToDecimal(reader.GetDouble(3));
                    decimal entradas = Convert.ToDecimal(reader.GetDouble(4));
                    decimal salidas = Convert.ToDecimal(reader.GetDouble(5));
                    decimal totalEsper = Convert.ToDecimal(reader.GetDouble(6));
                    decimal contado = Convert.ToDecimal(reader.GetDouble(7));
                    string obs = reader.IsDBNull(8) ? string.Empty : reader.GetString(8);
                    string? fechaCierreStr = reader.IsDBNull(10) ? null : reader.GetString(10);
                    decimal ventasTarj = reader.IsDBNull(11) ? 0m : Convert.ToDecimal(reader.GetDouble(11));
                    decimal ventasTransf = reader.IsDBNull(12) ? 0m : Convert.ToDecimal(reader.GetDouble(12));

                    DateTime? fcdt = null;
                    if (!string.IsNullOrEmpty(fechaCierreStr))
                    {
                        if (DateTime.TryParse(fechaCierreStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                        {
                            fcdt = parsed;
                        }
                    }

                    cortes.Add(new CorteCaja
                    {
                        Id = id,
                        FechaHora = fdt,
                        FechaHoraCierre = fcdt,
                        Estado = estado,
                        FondoInicial = fondo,
                        VentasEfectivo = ventasEfec,
                        VentasTarjeta = ventasTarj,
                        VentasTransferencia = ventasTransf,
                        EntradasEfectivo = entradas,
                        SalidasEfectivo = salidas,
                        TotalEsperado = totalEsper,
                        TotalContado = contado,
                        Observaciones = obs
                    });
                }
            }
            return cortes;
        }

        /// <summary>
        /// Inserts or updates every given cut in one transaction. An empty sequence just commits.
        /// Any exception rolls back every row written so far and is rethrown.
        /// </summary>
        public static void Save(IEnumerable<CorteCaja> cortes)
        {
            using var connection = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(connection);
            using var transaction = connection.BeginTransaction();
            
            try
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // On an existing Id the row is overwritten, except that a NULL closing time keeps
                // the stored FechaHoraCierre. Estado is never sent as NULL, so its COALESCE always
                // takes the new value.
                command.CommandText = @"
                    INSERT INTO CortesCaja (Id, FechaHora, FechaHoraCierre, Estado, FondoInicial, VentasEfectivo, VentasTarjeta, VentasTransferencia, EntradasEfectivo, SalidasEfectivo, TotalEsperado, TotalContado, Observaciones)
                    VALUES (@id, @fecha, @fechaCierre, @estado, @fondo, @ventas, @ventasTarj, @ventasTransf, @entradas, @salidas, @esperado, @contado, @obs)
                    ON CONFLICT(Id) DO UPDATE SET
                        FechaHora = excluded.FechaHora,
                        FechaHoraCierre = COALESCE(excluded.FechaHoraCierre, CortesCaja.FechaHoraCierre),
                        Estado = COALESCE(excluded.Estado, CortesCaja.Estado),
                        FondoInicial = excluded.FondoInicial,
                        VentasEfectivo = excluded.VentasEfectivo,
                        VentasTarjeta = excluded.VentasTarjeta,
                        VentasTransferencia = excluded.VentasTransferencia,
                        EntradasEfectivo = excluded.EntradasEfectivo,
                        SalidasEfectivo = excluded.SalidasEfectivo,
                        TotalEsperado = excluded.TotalEsperado,
                        TotalContado = excluded.TotalContado,
                        Observaciones = excluded.Observaciones;";
                
                // Parameters are created once with fixed SQLite types. Only their values are
                // rebound for each cut, and the single command is re-executed for each one.
                var paramId = command.Parameters.Add("@id", SqliteType.Integer);
                var paramFecha = command.Parameters.Add("@fecha", SqliteType.Text);
                var paramFechaCierre = command.Parameters.Add("@fechaCierre", SqliteType.Text);
                var paramEstado = command.Parameters.Add("@estado", SqliteType.Text);
                var paramFondo = command.Parameters.Add("@fondo", SqliteType.Real);
                var paramVentas = command.Parameters.Add("@ventas", SqliteType.Real);
                var paramVentasTarj = command.Parameters.Add("@ventasTarj", SqliteType.Real);
                var paramVentasTransf = command.Parameters.Add("@ventasTransf", SqliteType.Real);
                var paramEntradas = command.Parameters.Add("@entradas", SqliteType.Real);
                var paramSalidas = command.Parameters.Add("@salidas", SqliteType.Real);
                var paramEsperado = command.Parameters.Add("@esperado", SqliteType.Real);
                var paramContado = command.Parameters.Add("@contado", SqliteType.Real);
                var paramObs = command.Parameters.Add("@obs", SqliteType.Text);

                foreach (var c in cortes)
                {
                    paramId.Value = c.Id;
                    // The round-trip "o" format starts with yyyy-MM-dd, which is the form
                    // LoadPorRangoFechas compares as text.
                    paramFecha.Value = c.FechaHora.ToString("o", CultureInfo.InvariantCulture);
                    // A null closing time is sent as DBNull so the upsert keeps any stored closing
                    // time.
                    paramFechaCierre.Value = c.FechaHoraCierre.HasValue ? (object)c.FechaHoraCierre.Value.ToString("o", CultureInfo.InvariantCulture) : DBNull.Value;
                    // A blank or whitespace Estado is stored as "Cerrado", the same default the
                    // loaders apply when reading.
                    paramEstado.Value = string.IsNullOrWhiteSpace(c.Estado) ? "Cerrado" : c.Estado;
                    // Decimals are stored as doubles in REAL columns, so values pass through
                    // double precision on each save and load.
                    paramFondo.Value = Convert.ToDouble(c.FondoInicial);
                    paramVentas.Value = Convert.ToDouble(c.VentasEfectivo);
                    paramVentasTarj.Value = Convert.ToDouble(c.VentasTarjeta);
                    paramVentasTransf.Value = Convert.ToDouble(c.VentasTransferencia);
                    paramEntradas.Value = Convert.ToDouble(c.EntradasEfectivo);
                    paramSalidas.Value = Convert.ToDouble(c.SalidasEfectivo);
                    paramEsperado.Value = Convert.ToDouble(c.TotalEsperado);
                    paramContado.Value = Convert.ToDouble(c.TotalContado);
                    // A null Observaciones is stored as an empty string, which is what the loaders
                    // return for NULL.
                    paramObs.Value = c.Observaciones ?? string.Empty;

                    command.ExecuteNonQuery();
                }
                
                // The commit runs only after every cut has executed without error.
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
    }
}
