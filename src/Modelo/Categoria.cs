/*
 * Entity for the public.categoria table, mapping each property to the named column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Punto_de_Venta.Modelo
{
    //clase para la tabla de categoria
    [Table("categoria", Schema = "public")]
    class Categoria
    {
        /// <summary>
        /// Identity means the database assigns the id on insert and EF writes it back into the
        /// object after SaveChanges.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id_categoria")]
        public int IdCategoria { get; set; }


        [Column("descripcion_categoria")]
        public string DescripcionCategoria { get; set; }

        [Column("estado")]
        public bool Estado { get; set; }

        [Column("fecha_creacion")]
        public DateTime FechaCreacion { get; set; }
    }
}
