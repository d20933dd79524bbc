using System.Windows.Media;

namespace Punto_de_Venta
{
    /// <summary>
    /// Datos de presentación para una tabla de corte de caja.
    /// </summary>
    public sealed record CorteAuditoriaItem(
        int TurnoId,
        string FechaHoraFormateada,
        string FolioTexto,
        string EsperadoFormateado,
        string ContadoFormateado,
        string DiferenciaFormateada,
        Brush BadgeBackground,
        Brush BadgeForeground);

    /// <summary>
    /// Datos de presentación para una fila genérica de métricas comerciales.
    /// </summary>
    public sealed record FilaTablaMetricasItem(
        string Concepto,
        string ValorPrincipal,
        string ValorSecundario,
        string PorcentajeOEstado,
        Brush BadgeBackground,
        Brush BadgeForeground);
}
