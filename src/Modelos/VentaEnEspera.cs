/*
 * Describes a sale set aside under a label, holding its cart items, totals and timestamp, plus
 * read-only strings for listing it.
 */
using System;
using System.Collections.Generic;

namespace Punto_de_Venta.Modelos
{
    public class VentaEnEspera
    {
        public int Id { get; set; }
        public DateTime FechaHora { get; set; } = DateTime.Now;
        public string Identificador { get; set; } = string.Empty; // Ej: "Mesa 3", "Cliente: Pedro", "Espera #1"
        public decimal TotalNeto { get; set; }
        public decimal TotalItems { get; set; }
        
        // Representación de los items serializada
        public List<ItemCarrito> Items { get; set; } = new List<ItemCarrito>();
        
        // Propiedades visuales no mapeadas a la base de datos directamente necesariamente
        public string TotalNetoFormateado => TotalNeto.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
        /// <summary>
        /// The singular form appears only when TotalItems is exactly 1; fractional totals such as
        /// 1.5 use the plural.
        /// </summary>
        public string TotalItemsFormateado => $"{TotalItems} {(TotalItems == 1 ? "articulo" : "articulos")}";
        /// <summary>
        /// Pinned to en-US so the AM/PM marker does not depend on the machine culture.
        /// </summary>
        public string HoraFormateada => FechaHora.ToString("hh:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        public string TiempoTranscurrido 
        { 
            get 
            {
                // Truncates rather than rounds: 59.9 minutes shows 59 min and 90 minutes shows 1
                // h. A FechaHora in the future gives a negative span that falls into the first
                // branch.
                var diff = DateTime.Now - FechaHora;
                if (diff.TotalMinutes < 1) return "Hace un momento";
                if (diff.TotalMinutes < 60) return $"Hace {(int)diff.TotalMinutes} min";
                if (diff.TotalHours < 24) return $"Hace {(int)diff.TotalHours} h";
                return $"Hace {(int)diff.TotalDays} d";
            }
        }
    }
}
