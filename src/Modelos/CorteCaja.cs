/*
 * Holds the figures of one cash-register shift: opening and closing times, state, float, sales by
 * payment method, cash in and out, and the expected and counted totals.
 */
namespace Punto_de_Venta.Modelos
{
    public class CorteCaja
    {
        public int Id { get; set; }
        public DateTime FechaHora { get; set; } = DateTime.Now;
        public DateTime? FechaHoraCierre { get; set; }
        public string Estado { get; set; } = "Cerrado";
        public string Observaciones { get; set; } = string.Empty;
        public decimal FondoInicial { get; set; }
        public decimal VentasEfectivo { get; set; }
        public decimal VentasTarjeta { get; set; }
        public decimal VentasTransferencia { get; set; }
        public decimal EntradasEfectivo { get; set; }
        public decimal SalidasEfectivo { get; set; }
        public decimal TotalEsperado { get; set; }
        public decimal TotalContado { get; set; }
        /// <summary>
        /// Computed on each read and never stored: counted 950 against expected 1000 gives -50, so
        /// a negative value means less cash was counted than expected.
        /// </summary>
        public decimal Diferencia => TotalContado - TotalEsperado;
    }
}
