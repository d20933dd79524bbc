/*
 * Declares the venta entity and VentaEstadistica, an unmapped class with the same fields plus
 * nomUsuario; it has no DbSet, so EF never reads or writes it directly.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Punto_de_Venta.Modelo
{
    [Table("venta", Schema = "public")]
    class Venta
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id_venta")]
        public int IdVenta {  get; set; }
        [Column("tipo_documento")]
        public string TipoDocumento {  get; set; }
        /// <summary>
        /// A unique index on numero_documento makes a second sale with the same NumeroDocumento
        /// fail to save wherever that index exists.
        /// </summary>
        [Column("numero_documento")]
        [Index(IsUnique =true)]
        public string NumeroDocumento { get; set; }
        /// <summary>
        /// Any sale with a given IdUsuario stops PersonasCRUD.eliminar from deleting that person.
        /// </summary>
        [Column("id_usuario")]
        public int IdUsuario { get; set; }
        [Column("documento_cliente")]
        public string DocumentoCliente { get; set; }
        [Column("nombre_cliente")]
        public string NombreCliente { get; set; }
        [Column("total_pagar")]
        public decimal TotalPagar { get; set; }
        [Column("pago_con")]
        public decimal PagoCon { get; set; }
        [Column("cambio")]
        public decimal Cambio { get; set; }
        [Column("fecha_registro")]
        public DateTime FechaRegistro { get; set; }
    }

    public class VentaEstadistica
    {
        public int IdVenta { get; set; }
        public string TipoDocumento { get; set; }
        public string NumeroDocumento { get; set; }
        public int IdUsuario { get; set; }
        /// <summary>
        /// nomUsuario has no matching column in venta, so whatever builds this object must fill it.
        /// </summary>
        public string nomUsuario { get; set; }
        public string DocumentoCliente { get; set; }
        public string NombreCliente { get; set; }
        public decimal TotalPagar { get; set; }
        public decimal PagoCon { get; set; }
        public decimal Cambio { get; set; }
        public DateTime FechaRegistro { get; set; }
    }
}
