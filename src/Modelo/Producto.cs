/*
 * Declares the mapped producto entity and ProductoTicket, an unmapped class with no DbSet that
 * gathers per-item values such as name, quantities, prices and subtotal in one object.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Punto_de_Venta.Modelo
{
    [Table("producto", Schema = "public")]
    public class Producto
    {

        /// <summary>
        /// Assigned by the database on insert and read back by EF after SaveChanges.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id_producto")]
        public int IdProducto { get; set; }

        /// <summary>
        /// The EF6 Index attribute with IsUnique declares a unique index on codigo, so a second
        /// product with the same Codigo is rejected wherever that index exists in the database.
        /// </summary>
        [Index(IsUnique = true)]
        [Column("codigo")]
        public string Codigo { get; set; }

        [Column("nombre")]
        public string Nombre { get; set; }

        [Column("descripcion")]
        public string Descripcion { get; set; }

        /// <summary>
        /// Categoria is the integer id_categoria of a Categoria row, not the object itself.
        /// </summary>
        [Column("id_categoria")]
        public int Categoria { get; set; }

        [Column("precio_compra")]
        public decimal PrecioCompra { get; set; }

        [Column("precio_venta")]
        public decimal PrecioVenta { get; set; }

        /// <summary>
        /// Mayoreo, PiezaMayoreo and PrecioMayoreo are three separate columns; nothing here ties
        /// them together or checks them.
        /// </summary>
        [Column("mayoreo")]
        public bool Mayoreo { get; set; }

        [Column("piezas_mayoreo")]
        public int PiezaMayoreo { get; set; }

        [Column("precio_mayoreo")]
        public decimal PrecioMayoreo { get; set; }

        [Column("stock")]
        public decimal Stock { get; set; }

        [Column("estado")]
        public bool Estado { get; set; }

        [Column("fecha_creacion")]
        public DateTime FechaCreacion { get; set; }
    }

    public class ProductoTicket
    {
        public int IdProducto { get; set; }
        public string Codigo { get; set; }
        public string NombreProducto { get; set; }
        public bool VentaCaja { get; set; }
        public bool Mayoreo { get; set; }
        public int PiezaMayoreo { get; set; }
        public decimal PrecioMayoreo { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CantidadCaja { get; set; }
        public decimal PrecioCompra { get; set; }
        public decimal PrecioVenta { get; set; }
        public decimal Subtotal { get; set; }

    }
}
