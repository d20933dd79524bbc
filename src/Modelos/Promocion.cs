using System;

namespace Punto_de_Venta.Modelos
{
    public class Promocion
    {
        public int Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public TipoPromocion Tipo { get; set; }
        public bool Activa { get; set; } = true;

        // Campos de Vigencia (Nullable si no tiene fecha)
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFin { get; set; }


        // Campos para NxM (Llevate N Paga M)
        public int CantidadMinima { get; set; } = 1;
        /// <summary>
        /// Used together with CantidadMinima for the NxM rule.
        /// </summary>
        public int ProductoIdPrincipal { get; set; }

        // Campos opcionales (Dependiendo del Tipo de Promoción)
        public decimal PrecioEspecial { get; set; }          // Para Mayoreo, BOGO, NxM

        public int ProductoIdSecundario { get; set; }        // Para Combos
        public decimal PrecioComboTotal { get; set; }        // Para Combos

        public decimal PorcentajeDescuento { get; set; }     // Para Global

        // Propiedades visuales para la UI
        public bool EstaVencida => FechaFin.HasValue && DateTime.Today > FechaFin.Value.Date;
        /// <summary>
        /// Compares dates only, so a promotion ending on a given day is still valid for that whole
        /// day.
        /// </summary>
        public bool PorIniciar => FechaInicio.HasValue && DateTime.Today < FechaInicio.Value.Date;
        public string VigenciaTexto
        {
            get
            {
                // Expired and upcoming states are checked first so they take precedence over the
                // plain range text.
                if (EstaVencida) return $"Vencida ({FechaFin:dd/MM/yyyy})";
                if (PorIniciar) return $"Inicia {FechaInicio:dd/MM/yyyy}";
                if (FechaInicio.HasValue && FechaFin.HasValue) return $"{FechaInicio:dd/MM/yyyy} - {FechaFin:dd/MM/yyyy}";
                if (FechaFin.HasValue) return $"Hasta {FechaFin:dd/MM/yyyy}";
                if (FechaInicio.HasValue) return $"Desde {FechaInicio:dd/MM/yyyy}";
                return "Indefinida";
            }
        }

        // ¿Está Activa HOY?
        public bool EstaVigente()
        {
            // Unlike EstaVencida and PorIniciar, this also requires Activa. Both ends are
            // inclusive, with times ignored.
            if (!Activa) return false;
            
            var now = DateTime.Today;
            if (FechaInicio.HasValue && now < FechaInicio.Value.Date) return false;
            if (FechaFin.HasValue && now > FechaFin.Value.Date) return false;
            
            return true;
        }
    }
}
