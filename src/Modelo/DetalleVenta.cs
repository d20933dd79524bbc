/*
 * Entity for one row of public.detalle_venta, carrying the IdVenta of the Venta it belongs to.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Punto_de_Venta.Modelo
{
    //clase para la tabla de detalle_venta
    [Table("detalle_venta", Schema = "public")]
    class DetalleVenta
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id_detalle_venta")]
        public int IdDetalleVenta { get; set; }
        [Column("id_venta")]
        public int IdVenta { get; set; }
        /// <summary>
        /// Despite its name, Producto is the plain integer id_producto, not a navigation to a
        /// Producto entity.
        /// </summary>
        [Column("id_producto")]
        public int Producto { get; set; }
        [Column("venta_caja")]
        public bool VentaCaja { get; set; }
        [Column("precio_compra")]
        public decimal PrecioCompra { get; set; }
        [Column("cantidad")]
        public decimal Cantidad { get; set; }
        [Column("cantidad_caja")]
        public decimal CantidadCaja { get; set; }
        [Column("precio_venta")]
        public decimal PrecioVenta { get; set; }
        /// <summary>
        /// SubTotal is stored as given; nothing in this class derives it from the quantities and
        /// prices.
        /// </summary>
        [Column("subtotal")]
        public decimal SubTotal { get; set; }
        [Column("fecha_registro")]
        public DateTime FechaRegistro { get; set; }
    }
}
