/*
 * Reads sales from the PostgreSQL context: single tickets, date-range lists, each ticket's lines
 * joined to their products, the database statistics functions, and each cashier's day totals for
 * the cut. Every public method opens its own context and disposes it before returning, so each
 * query is materialized inside the using block with FirstOrDefault, ToList, Sum or Count. The
 * three cut methods share VentasDelDia, which loads one cashier's sales for one calendar day and
 * leaves the cash or card split to the caller in memory. ProductoViewModel only carries product
 * and category data.
 */
using Punto_de_Venta.Modelo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Punto_de_Venta.Logica
{
    /// <summary>
    /// Sales of the older (PostgreSQL) version: tickets and their lines, the statistics functions of
    /// the database, and the day's totals a cashier's cut is checked against. A card sale is stored
    /// with PagoCon = -1 (Ventas.2: cobroTarjeta).
    /// </summary>
    class VentasCRUD
    {
        /// <summary>
        /// Returns null when no sale has that id.
        /// </summary>
        public Venta consultar(int idVenta)
        {
            using (var context = new PostgresSQLContext())
            {
                return context.Ventas.FirstOrDefault(v => v.IdVenta == idVenta);
            }
        }

        /// <summary>
        /// If several sales share a document number, the query has no ordering, so which one comes
        /// back is not fixed; with no match it returns null.
        /// </summary>
        public Venta consultar_ticket(string numeroDocumento)
        {
            using (var context = new PostgresSQLContext())
            {
                return context.Ventas.FirstOrDefault(v => v.NumeroDocumento == numeroDocumento);
            }
        }

        public List<Venta> listar_venta_2_fechas(DateTime inicio, DateTime fin)
        {
            // The end date becomes midnight of the following day and is used as an exclusive
            // bound, so every sale on the last day counts; for example, inicio 3 May 15:00 and fin
            // 5 May 09:00 select from 3 May 00:00 up to before 6 May 00:00. A fin earlier than
            // inicio gives an empty list.
            DateTime desde = inicio.Date, hasta = fin.Date.AddDays(1);
            using (var context = new PostgresSQLContext())
            {
                // ToList must run inside the using block, because a deferred query would execute
                // after the context is disposed.
                return context.Ventas.Where(v => v.FechaRegistro >= desde && v.FechaRegistro < hasta)
                    .OrderBy(v => v.FechaRegistro).ToList();
            }
        }

        /// <summary>Las lineas de la venta con el nombre y codigo de cada producto.</summary>
        public List<ProductoTicket> consultar_detalle_venta(int idVenta)
        {
            using (var context = new PostgresSQLContext())
            {
                // This is an inner join, so a line whose Producto has no matching product row is
                // dropped. Quantities and prices come from the stored line, while the wholesale
                // fields come from the product row as it is now.
                return context.DetallesVenta.Where(d => d.IdVenta == idVenta)
                    .Join(context.Productos, d => d.Producto, p => p.IdProducto, (d, p) => new ProductoTicket
                    {
                        IdProducto = p.IdProducto,
                        Codigo = p.Codigo,
                        NombreProducto = p.Nombre,
                        VentaCaja = d.VentaCaja,
                        Mayoreo = p.Mayoreo,
                        PiezaMayoreo = p.PiezaMayoreo,
                        PrecioMayoreo = p.PrecioMayoreo,
                        Cantidad = d.Cantidad,
                        CantidadCaja = d.CantidadCaja,
                        PrecioCompra = d.PrecioCompra,
                        PrecioVenta = d.PrecioVenta,
                        Subtotal = d.SubTotal
                    }).ToList();
            }
        }

        /// <summary>
        /// The dates go to the database function exactly as given, without the whole-day rounding
        /// used in listar_venta_2_fechas.
        /// </summary>
        public List<GananciasDiarias> listar_ventas_2fechas(DateTime inicio, DateTime fin)
        {
            using (var context = new PostgresSQLContext())
            {
                return context.GetGananciasBetweenDates(inicio, fin);
            }
        }

        /// <summary>
        /// Per-product overload; it passes its dates through the same way.
        /// </summary>
        public List<GananciasDiariasPorProducto> listar_ventas_2fechas(int idProducto, DateTime inicio, DateTime fin)
        {
            using (var context = new PostgresSQLContext())
            {
                return context.GetGananciasBetweenDatesPerProduct(idProducto, inicio, fin);
            }
        }

        /// <summary>Las ventas del cajero en el dia del corte.</summary>
        private static List<Venta> VentasDelDia(PostgresSQLContext context, int idUsuario, DateTime dia)
        {
            // One calendar day: any time from midnight on dia up to, but not including, the next
            // midnight.
            DateTime desde = dia.Date, hasta = dia.Date.AddDays(1);
            // Only documents of type "Venta" count toward the cut. The database filter runs first,
            // and the caller then splits the list by payment in memory.
            return context.Ventas.Where(v => v.IdUsuario == idUsuario && v.TipoDocumento == "Venta"
                && v.FechaRegistro >= desde && v.FechaRegistro < hasta).ToList();
        }

        public decimal ventas_usuario_corte_efectivo(int idUsuario, DateTime dia)
        {
            using (var context = new PostgresSQLContext())
            {
                // Cash is every sale not marked as card; with no sales the Sum is 0.
                return VentasDelDia(context, idUsuario, dia).Where(v => v.PagoCon != -1).Sum(v => v.TotalPagar);
            }
        }

        public decimal ventas_usuario_corte_tarjeta(int idUsuario, DateTime dia)
        {
            using (var context = new PostgresSQLContext())
            {
                return VentasDelDia(context, idUsuario, dia).Where(v => v.PagoCon == -1).Sum(v => v.TotalPagar);
            }
        }

        public int ventas_usuario_corte_conteo_tarjetas(int idUsuario, DateTime dia)
        {
            using (var context = new PostgresSQLContext())
            {
                // Each cut method runs its own query, so a full cut costs three round trips.
                return VentasDelDia(context, idUsuario, dia).Count(v => v.PagoCon == -1);
            }
        }
    }

    /// <summary>Un producto con la descripcion de su categoria, para tablas y autocompletado.</summary>
    class ProductoViewModel
    {
        public int IdProducto { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public int IdCattedoria { get; set; }
        public string DescripcionCategoria { get; set; }
        public decimal Stock { get; set; }
        public decimal PrecioCompra { get; set; }
        public decimal PrecioVenta { get; set; }
        public string Cajas { get; set; }
        public int PiezasMayoreo { get; set; }
        public decimal PrecioMayoreo { get; set; }
    }
}
