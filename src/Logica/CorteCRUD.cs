/*
 * Reads and adds Corte rows, each call using its own short-lived context.
 */
using Punto_de_Venta.Modelo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Punto_de_Venta.Logica
{
    class CorteCRUD
    {
        public List<Corte> ConsultarCorteDelDia(DateTime fecha)
        {
            using (var contexto = new PostgresSQLContext())
            {
                DateTime fechaHoy = fecha;

                // Matching Year, Month and Day ignores the time of day, and grouping by user keeps
                // the highest IdCorte: user 3 with cortes 10 and 14 that day yields only 14, and a
                // day with no rows yields an empty list.
                var ultimosCortesPorUsuarioEnFecha = contexto.Cortes
                    .Where(c => c.FechaCorte.Year == fechaHoy.Year &&
                                c.FechaCorte.Month == fechaHoy.Month &&
                                c.FechaCorte.Day == fechaHoy.Day)
                    .GroupBy(c => c.IdUsuario)
                    .Select(g => g.OrderByDescending(c => c.IdCorte).FirstOrDefault())
                    .ToList();

                return ultimosCortesPorUsuarioEnFecha;
            }
        }


        public void AgregarNuevoCorte(Corte nuevoCorte)
        {
            // A null argument is ignored without error.
            if (nuevoCorte != null)
            {
                using (var contexto = new PostgresSQLContext())
                {
                    contexto.Cortes.Add(nuevoCorte);
                    contexto.SaveChanges();
                }
            }

         

        }
    }
}
