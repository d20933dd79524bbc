/*
 * Lists four promotion kinds: Volumen, Combo, PorcentajeSegundo and Mayoreo.
 */
namespace Punto_de_Venta.Modelos
{
    public enum TipoPromocion
    {
        Volumen,
        Combo,
        PorcentajeSegundo,
        Mayoreo
    }
}
