/*
 * Entity Framework 6 context over PostgreSQL through Npgsql: the DbSet properties give the CRUD
 * classes table access, and three methods call database functions through raw SQL, mapping result
 * rows onto GananciasDiarias or GananciasDiariasPorProducto.
 */
using Punto_de_Venta.Modelo;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using NpgsqlTypes;
using Npgsql;

namespace Punto_de_Venta.Logica
{
    class PostgresSQLContext : DbContext
    {
        /// <summary>
        /// Conexion.CN is handed to the DbContext constructor, which reads it as either a
        /// connection string or a configured connection name.
        /// </summary>
        public PostgresSQLContext() : base(Conexion.CN)
        {
        }

        /// <summary>
        /// Each set maps to the table named in its entity's Table attribute.
        /// </summary>
        public DbSet<Categoria> Categorias { get; set; }
        public DbSet<DetalleVenta> DetallesVenta { get; set; }
        public DbSet<Producto> Productos { get; set; }
        public DbSet<Registros> Registros { get; set; }
        public DbSet<Venta> Ventas { get; set; }
        public DbSet<Tienda> Tiendas { get; set; }
        public DbSet<Persona> Personas { get; set; }
        public DbSet<TipoPersona> TiposPersona { get; set; }
        public DbSet<Corte> Cortes { get; set; }


        /// <summary>
        /// NpgsqlDbType.Date sends only the date part, so any time on startDate or endDate is
        /// dropped. SqlQuery fills GananciasDiarias by matching result column names to its
        /// properties; with AsParallel and no AsOrdered, the list is not guaranteed to keep the
        /// function's row order.
        /// </summary>
        public List<GananciasDiarias> GetGananciasBetweenDates(DateTime startDate, DateTime endDate)
        {

            var startDateParam = new NpgsqlParameter("@startDate", NpgsqlDbType.Date) { Value = startDate };
            var endDateParam = new NpgsqlParameter("@endDate", NpgsqlDbType.Date) { Value = endDate };


            return Database.SqlQuery<GananciasDiarias>("SELECT * FROM get_ganancias_between_dates(@startDate, @endDate)", startDateParam, endDateParam).AsParallel().ToList();
        }

        /// <summary>
        /// Calls the same function name with four arguments, which PostgreSQL resolves to the
        /// overload taking two dates and two integers.
        /// </summary>
        public List<GananciasDiarias> GetGananciasBetweenDatesAndUser(DateTime startDate, DateTime endDate, int filtroUsuario, int idUsuario)
        {
            // Definir los parámetros necesarios para la función PostgreSQL
            var startDateParam = new NpgsqlParameter("@startDate", NpgsqlDbType.Date) { Value = startDate };
            var endDateParam = new NpgsqlParameter("@endDate", NpgsqlDbType.Date) { Value = endDate };
            var filtroUsuarioParam = new NpgsqlParameter("@filtroUsuario", NpgsqlDbType.Integer) { Value = filtroUsuario };
            var idUsuarioParam = new NpgsqlParameter("@idUsuario", NpgsqlDbType.Integer) { Value = idUsuario };

            // Ejecutar la función PostgreSQL a través de Entity Framework
            return Database.SqlQuery<GananciasDiarias>("SELECT * FROM get_ganancias_between_dates(@startDate, @endDate, @filtroUsuario, @idUsuario)",
                                                        startDateParam, endDateParam, filtroUsuarioParam, idUsuarioParam).AsParallel().ToList();
        }



        /// <summary>
        /// Calls get_detalle_venta_by_date_range with the product id first and then the date range,
        /// filling GananciasDiariasPorProducto by column name.
        /// </summary>
        public List<Modelo.GananciasDiariasPorProducto> GetGananciasBetweenDatesPerProduct(int id_producto, DateTime startDate, DateTime endDate)
        {
            var p_id_productoParam = new NpgsqlParameter("@p_id_producto", NpgsqlDbType.Integer) { Value = id_producto };
            var startDateParam = new NpgsqlParameter("@p_startDate", NpgsqlDbType.Date) { Value = startDate };
            var endDateParam = new NpgsqlParameter("@p_endDate", NpgsqlDbType.Date) { Value = endDate };

            return Database.SqlQuery<GananciasDiariasPorProducto>("SELECT * FROM get_detalle_venta_by_date_range(@p_id_producto,@p_startDate, @p_endDate)", p_id_productoParam, startDateParam, endDateParam).AsParallel().ToList();
        }
    }
}
