/*
 * Entity for public.registros, rows keyed to a user through IdUsuario; PersonasCRUD.eliminar
 * deletes a person's rows before deleting that person.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Punto_de_Venta.Modelo
{
    //clase para la tabla de registros
    [Table("registros", Schema = "public")]
    class Registros
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id_registro")]
        public int IdRegistro { get; set; }

        [Column("id_usuario")]
        public int IdUsuario { get; set; }

        /// <summary>
        /// Tipo is free text; no values are checked here.
        /// </summary>
        [Column("tipo")]
        public string Tipo { get; set; }

        [Column("fecha")]
        public DateTime Fecha { get; set; }
    }
}
