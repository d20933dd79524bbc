namespace Punto_de_Venta.Modelos
{
    public class Producto
    {
        public int Id { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Categoria { get; set; } = "N/A";
        public decimal Costo { get; set; }
        public decimal Ganancia { get; set; }
        public decimal Precio { get; set; }
        public decimal Stock { get; set; }
        /// <summary>
        /// Stock equal to the minimum already counts as low.
        /// </summary>
        public decimal StockMinimo { get; set; } = 5;
        public bool EsStockAgotado => Stock <= 0;
        /// <summary>
        /// Zero or negative stock is out of stock, not low, so the two flags are never true
        /// together.
        /// </summary>
        public bool EsStockBajo => Stock > 0 && Stock <= StockMinimo;

        /// <summary>
        /// Cuando es true, este producto requiere que el cajero indique la cantidad al agregarlo a la venta,
        /// sin importar cómo se agregue (barcode, búsqueda rápida, doble clic en el panel).
        /// </summary>
        public bool PedirCantidadAlCobrar { get; set; }

        /// <summary>
        /// Cuando es true, el producto se vende por peso (kg). El ticket muestra el peso y el importe separados,
        /// y la búsqueda/barcode piden cantidad con decimales siempre.
        /// </summary>
        public bool SeVendePorPeso { get; set; }

        /// <summary>
        /// Solo aplica si SeVendePorPeso = true. Cuando es true, para efectos del contador de piezas en el ticket
        /// este producto cuenta como 1 pieza independientemente del peso.
        /// </summary>
        public bool ContarComoUnaPieza { get; set; }
    }
}
