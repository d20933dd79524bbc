/*
 * A cart line for a sale, holding product data, unit price and a quantity. Setting the quantity
 * raises property-change events for both the quantity and its derived subtotal.
 */
using System.ComponentModel;

namespace Punto_de_Venta.Modelos
{
    public class ItemCarrito : INotifyPropertyChanged
    {
        public int ProductoId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Categoria { get; set; } = "N/A";
        public decimal Costo { get; set; }
        public decimal Ganancia { get; set; }
        public decimal Precio { get; set; }

        private decimal _cantidad = 1m;
        public decimal Cantidad
        {
            get => _cantidad;
            set
            {
                // Quantities are kept to three decimals, so 1.23456 becomes 1.235. A set that
                // rounds to the current value returns early and raises no events.
                decimal normalizada = Math.Round(value, 3);
                if (_cantidad == normalizada) return;
                _cantidad = normalizada;
                OnPropertyChanged(nameof(Cantidad));
                // Subtotal has no backing field and derives from Cantidad, so its change has to be
                // announced from this setter.
                OnPropertyChanged(nameof(Subtotal));
            }
        }
        
        public bool SeVendePorPeso { get; set; }
        public bool ContarComoUnaPieza { get; set; }
        
        public decimal Subtotal => Precio * Cantidad;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
