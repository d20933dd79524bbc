/*
 * Holds one related-document record as plain settable properties, with no logic or validation of
 * its own.
 */
namespace Punto_de_Venta.Clases.Models
{
    class DocumentoRelacionado
    {
        public int id { get; set; }
        public string RfcEmpresa { get; set; }
        public int ComplementosId { get; set; }
        public int NoFacturaRel { get; set; }
        public string IdDocumento { get; set; }
        public string MonedaDR { get; set; }
        public string TipoCambioDR { get; set; }
        public string MetodoDePagoDR { get; set; }
        public int NumParcialidad { get; set; }
        /// <summary>
        /// ImpSaldoAnt, ImpPago and ImpSaldoInsoluto are separate doubles that nothing here keeps
        /// consistent, so callers must set each one.
        /// </summary>
        public double ImpSaldoAnt { get; set; }
        public double ImpPago { get; set; }
        public double ImpSaldoInsoluto { get; set; }
    }
}
