/*
 * Entity for the public.corte table, holding per-user rows read and added by CorteCRUD.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Punto_de_Venta.Modelo
{
    //clase para la tabla de corte
    [Table("corte", Schema = "public")]

    class Corte
    {
        /// <summary>
        /// Generated by the database; CorteCRUD keeps the highest IdCorte per user and day as that
        /// user's latest row.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id_corte")]
        public int IdCorte { get; set; }
        
        [Column("id_usuario")]
        public int IdUsuario { get; set; } 

        /// <summary>
        /// The column name contains a dot, which no C# identifier can, so the property is named
        /// __50 and the Column attribute carries the real name.
        /// </summary>
        [Column("_.50")]
        public Int16 __50 { get; set; }

        /// <summary>
        /// Each of these Int16 properties holds only values from -32768 to 32767.
        /// </summary>
        [Column("_1")]
        public Int16 _1 { get; set; }

        [Column("_2")]
        public Int16 _2 { get; set; }

        [Column("_5")]
        public Int16 _5 { get; set; }

        [Column("_10")]
        public Int16 _10 { get; set; }

        [Column("_20")]
        public Int16 _20 { get; set; }

        [Column("_50")]
        public Int16 _50 { get; set; }

        [Column("_100")]
        public Int16 _100 { get; set; }

        [Column("_200")]
        public Int16 _200 { get; set; }

        [Column("_500")]
        public Int16 _500 { get; set; }

        [Column("_1000")]
        public Int16 _1000 { get; set; }

        [Column("tarjeta_cantidad")]
        public int TarjetaCantidad { get; set; }

        [Column("tarjeta_monto")]
        public decimal TarjetaMonto { get; set; }

        /// <summary>
        /// CorteCRUD compares only the year, month and day of this value.
        /// </summary>
        [Column("fecha_corte")]
        public DateTime FechaCorte { get; set; }
       
    }
}
