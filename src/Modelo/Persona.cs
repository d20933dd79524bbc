/*
 * Entity for public.persona, which PersonasCRUD searches by usuario and Clave at login and edits
 * field by field.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Punto_de_Venta.Modelo
{
    [Table("persona", Schema = "public")]
    internal class Persona
    {
        /// <summary>
        /// Generated by the database; Venta and Registros rows refer to it through their IdUsuario
        /// columns.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id_persona")]
        public int IdPersona { get; set; }

        [Column("documento")]
        public string Documento { get; set; }

        [Column("nombre")]
        public string Nombre { get; set; }

        [Column("direccion")]
        public string Direccion { get; set; }

        [Column("telefono")]
        public string Telefono { get; set; }

        [Column("clave")]
        public string Clave { get; set; }

        /// <summary>
        /// Holds the id_tipo_persona key, not an object; encontrar_administradores filters on the
        /// value 1, and obtener_tipo_persona resolves it through TiposPersona.Find.
        /// </summary>
        [Column("id_tipo_persona")]
        public int TipoPersona { get; set; }

        [Column("estado")]
        public bool Estado { get; set; }

        [Column("usuario")]
        public string usuario { get; set; }

        [Column("fecha_creacion")]
        public DateTime FechaCreacion { get; set; }
    }
}
