/*
 * Describes cash movements in and out of the till and reads them from the MovimientosCaja SQLite
 * table. Each loader opens its own connection and calls TurnoCajaManager.ValidarEsquemaBD on it
 * before querying. Every row is mapped the same way. The stored date text is parsed first with the
 * invariant culture and then with es-MX. The amount is read as a double and converted to decimal,
 * and a NULL shift id becomes 0. Results come back ordered by Id.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Datos;

namespace Punto_de_Venta.Modelos
{
    public class MovimientoCaja
    {
        public int Id { get; set; }
        public DateTime FechaHora { get; set; } = DateTime.Now;
        public string Tipo { get; set; } = "Salida";
        public decimal Monto { get; set; }
        public string Concepto { get; set; } = string.Empty;
        /// <summary>
        /// 0 stands for no shift; the loaders store 0 here whenever the column is NULL.
        /// </summary>
        public int CorteCajaId { get; set; }
    }

    public static class MovimientoCajaDB
    {
        /// <summary>
        /// Returns every movement regardless of date or shift. A date that neither culture can
        /// parse stays DateTime.MinValue, the default TryParse writes on failure, and the row is
        /// still kept.
        /// </summary>
        public static List<MovimientoCaja> Load()
        {
            var ms = new List<MovimientoCaja>();
            using var conn = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(conn);
            
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id, FechaHora, Tipo, Monto, Concepto, CorteCajaId FROM MovimientosCaja ORDER BY Id ASC;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string fechaStr = r.GetString(1);
                DateTime fecha;
                // The es-MX parse runs only when the invariant parse fails, and it overwrites
                // fecha either way.
                if (!DateTime.TryParse(fechaStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fecha))
                    DateTime.TryParse(fechaStr, System.Globalization.CultureInfo.GetCultureInfo("es-MX"), System.Globalization.DateTimeStyles.None, out fecha);

                ms.Add(new MovimientoCaja
                {
                    Id = r.GetInt32(0),
                    FechaHora = fecha,
                    Tipo = r.GetString(2),
                    Monto = Convert.ToDecimal(r.GetDouble(3)),
                    Concepto = r.GetString(4),
                    CorteCajaId = r.IsDBNull(5) ? 0 : r.GetInt32(5)
                });
            }
            return ms;
        }

        /// <summary>
        /// Returns movements dated from the day of inicio through the whole day of fin. When
        /// corteActivoId is positive, every movement of that shift is added even if it falls
        /// outside the range. Times of day on inicio and fin are ignored.
        /// </summary>
        public static List<MovimientoCaja> LoadPorRangoFechas(DateTime inicio, DateTime fin, int? corteActivoId = null)
        {
            var ms = new List<MovimientoCaja>();
            DateTime iniDate = inicio.Date;
            // The upper bound is exclusive. A fin of 14:00 on some day becomes midnight at the
            // start of the next day, so all of fin's day is included.
            DateTime finExclusive = fin.Date.AddDays(1);
            string inicioIso = iniDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // yyyy-MM-dd text sorts in date order, so SQLite can compare stored FechaHora strings
            // against these bounds as text. A stored value made of the start date followed by a
            // time compares greater than the bare start date, so it is included.
            string finIso = finExclusive.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            using var conn = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(conn);
            
            using var cmd = conn.CreateCommand();
            // Usamos filtrado ISO lexicográfico SQL de serie puro: FechaHora >= 'inicio' AND FechaHora < 'fin'
            // También incluye movimientos del corte abierto actual para no perderlos si son muy recientes
            cmd.CommandText = @"
                SELECT Id, FechaHora, Tipo, Monto, Concepto, CorteCajaId
                FROM MovimientosCaja
                WHERE (FechaHora >= @inicioIso AND FechaHora < @finIso)
                   OR (@corteId > 0 AND CorteCajaId = @corteId)
                   OR substr(FechaHora, 5, 1) != '-'
                ORDER BY Id ASC;";
            cmd.Parameters.AddWithValue("@inicioIso", inicioIso);
            cmd.Parameters.AddWithValue("@finIso", finIso);
            // A null corteActivoId is sent as 0, which turns off the shift clause because it
            // requires @corteId > 0.
            cmd.Parameters.AddWithValue("@corteId", corteActivoId ?? 0);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string fechaStr = r.GetString(1);
                DateTime fecha;
                if (!DateTime.TryParse(fechaStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fecha))
                    DateTime.TryParse(fechaStr, System.Globalization.CultureInfo.GetCultureInfo("es-MX"), System.Globalization.DateTimeStyles.None, out fecha);

                int corteId = r.IsDBNull(5) ? 0 : r.GetInt32(5);

                // Validar filtrado exacto de rango
                if (!(corteActivoId.HasValue && corteActivoId.Value > 0 && corteId == corteActivoId.Value))
                {
                    // A date that failed both parses is DateTime.MinValue and is dropped here
                    // unless it belongs to the active shift.
                    if (fecha < iniDate || fecha >= finExclusive)
                        continue;
                }

                ms.Add(new MovimientoCaja
                {
                    Id = r.GetInt32(0),
                    FechaHora = fecha,
                    Tipo = r.GetString(2),
                    Monto = Convert.ToDecimal(r.GetDouble(3)),
                    Concepto = r.GetString(4),
                    CorteCajaId = corteId
                });
            }
            return ms;
        }

        public static List<MovimientoCaja> LoadPorCorteCajaId(int corteId)
        {
            var ms = new List<MovimientoCaja>();
            // Ids of 0 or less return an empty list without touching the database. Rows with a
            // NULL shift id can't match the query either, since NULL = @corteId is never true in
            // SQL.
            if (corteId <= 0) return ms;

            using var conn = DatabaseHelper.GetConnection();
            TurnoCajaManager.ValidarEsquemaBD(conn);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id, FechaHora, Tipo, Monto, Concepto, CorteCajaId FROM MovimientosCaja WHERE CorteCajaId = @corteId ORDER BY Id ASC;";
            cmd.Parameters.AddWithValue("@corteId", corteId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string fechaStr = r.GetString(1);
                DateTime fecha;
                if (!DateTime.TryParse(fechaStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fecha))
                    DateTime.TryParse(fechaStr, System.Globalization.CultureInfo.GetCultureInfo("es-MX"), System.Globalization.DateTimeStyles.None, out fecha);

                ms.Add(new MovimientoCaja
                {
                    Id = r.GetInt32(0),
                    FechaHora = fecha,
                    Tipo = r.GetString(2),
                    Monto = Convert.ToDecimal(r.GetDouble(3)),
                    Concepto = r.GetString(4),
                    CorteCajaId = r.IsDBNull(5) ? 0 : r.GetInt32(5)
                });
            }
            return ms;
        }

        public static void Save(IEnumerable<MovimientoCaja> movimientos)
        {
        }
    }
}
