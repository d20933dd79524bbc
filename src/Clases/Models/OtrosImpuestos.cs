/*
 * Public property bag for one extra tax line; Importe is stored, not derived from Tasa.
 */
namespace Punto_de_Venta.Clases.Models
{
    public class OtrosImpuestos
    {
        public string Nombre { get; set; }
        public double Tasa { get; set; }
        public double Importe { get; set; }
        public string TipoImpuesto { get; set; }
    }
}
