/*
 * Entity for public.tienda, exposed through PostgresSQLContext.Tiendas; each property maps to the
 * column named in its attribute, and the id is generated by the database on insert.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Punto_de_Venta.Modelo
{
    [Table("tienda", Schema = "public")]
    class Tienda
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id_tienda")]
        public int IdTienda { get; set; }

        [Column("documento")]
        public string Documento { get; set; }

        [Column("razon_social")]
        public string RazonSocial { get; set; }

        [Column("correo")]
        public string Correo { get; set; }

        [Column("telefono")]
        public string Telefono { get; set; }
    }
}
