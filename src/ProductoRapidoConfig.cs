/*
 * Quick-product entry kept in AppConfig.ProductosRapidos; Cantidad defaults to one when omitted.
 */
namespace Punto_de_Venta
{
    public class ProductoRapidoConfig
    {
        public int ProductoId { get; set; }
        public string NombreProducto { get; set; } = string.Empty;
        public string Tecla { get; set; } = string.Empty;
        public decimal Cantidad { get; set; } = decimal.One;
    }
}
