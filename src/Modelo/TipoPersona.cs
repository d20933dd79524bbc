/*
 * Lookup entity for public.tipo_persona, whose id matches Persona.TipoPersona and is fetched by
 * PersonasCRUD.obtener_tipo_persona.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Punto_de_Venta.Modelo
{
    //clase para la tabla de tipo_persona
    [Table("tipo_persona", Schema = "public")]
    public class TipoPersona
    {
        /// <summary>
        /// Identity key assigned by the database and read back after insert.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id_tipo_persona")]
        public int IdTipoPersona { get; set; }

        [Column("descripcion")]
        public string Descripcion { get; set; }

        [Column("estado")]
        public bool Estado { get; set; }

        [Column("fecha_creacion")]
        public DateTime FechaCreacion { get; set; }
    }
}
