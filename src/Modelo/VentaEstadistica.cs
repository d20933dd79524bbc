/*
 * Plain result types filled by the SqlQuery calls in PostgresSQLContext, whose property names must
 * match the columns the database functions return.
 */
namespace Punto_de_Venta.Modelo
{
    public class GananciasDiarias
    {
        public string Dia { get; set; }
        public decimal Ganancias { get; set; }
    }

    public class GananciasDiariasPorProducto
    {
        public string Dia { get; set; }
        public decimal Cantidad_Vendida { get; set; }
        public decimal Subtotal_Venta { get; set; }
    }
}
