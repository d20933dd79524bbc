/*
 * Pairs a text name with a decimal quantity.
 */
namespace Punto_de_Venta
{
    public class InvCategoria
    {
        public string nombre { get; set; }
        public decimal cantidad { get; set; }
    }
}
