/*
 * A named restock batch: a supplier name and a list of items, each identified by product code and
 * name, with a decimal quantity.
 */
using System.Collections.Generic;

namespace Punto_de_Venta.Modelos
{
    public class LoteRestock
    {
        public string Nombre { get; set; } = string.Empty;
        public List<LoteItem> Articulos { get; set; } = new List<LoteItem>();
        public string Proveedor { get; set; } = string.Empty;
    }

    public class LoteItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
    }
}
