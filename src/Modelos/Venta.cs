using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Punto_de_Venta.Modelos
{
    public class Venta : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public int? CorteCajaId { get; set; } // Nullable if not on a shift, though usually it will have it
        public DateTime FechaHora { get; set; } = DateTime.Now;
        public decimal Total { get; set; }

        // Desglose del pago por método
        public decimal PagoEfectivo { get; set; }
        public decimal PagoTarjeta { get; set; }
        public decimal PagoTransferencia { get; set; }
        
        private decimal _cantidadTotalGuardada;
        public string MetodoPago { get; set; } = "Efectivo";
        public decimal PagoCon { get; set; }
        public decimal Cambio
        {
            // Derived from PagoCon and Total. It is 0 for "Fiado" or when the customer underpays.
            // For example, 500 against 387.50 gives 112.50. Assignments are ignored.
            get => Estado == "Fiado" || PagoCon < Total ? 0 : PagoCon - Total;
            set { } // Se mantiene la propiedad para pasar la conexión y compatibilidad
        }

        public string Categoria { get; set; } = "N/A";
        
        private string _estado = "Abierta";
        /// <summary>Estado de la venta (p. ej. "Abierta", "Fiado" o "Abono").</summary>
        public string Estado
        {
            get => _estado;
            set
            {
                if (_estado != value) { _estado = value; OnPropertyChanged(); }
            }
        }
        
        private string _productosResumenGuardado = string.Empty;
        public string ProductosResumen 
        { 
            get {
                if (Productos.Count > 0) {
                    // Live detail lines take priority over the stored summary. Payments ("Abono")
                    // list names only, without quantities.
                    return string.Join(", ", Productos.Select(p => Estado == "Abono" ? p.Nombre : $"{p.Nombre} x{p.Cantidad:0.###}"));
                }
                return _productosResumenGuardado;
            }
            set => _productosResumenGuardado = value ?? string.Empty;
        }
        
        public decimal CantidadTotal 
        { 
            get {
                if (Productos != null && Productos.Count > 0)
                {
                    decimal total = 0;
                    foreach(var p in Productos)
                    {
                        // Weighed lines, flagged lines and fractional quantities each count as one
                        // piece. Other lines add their quantity, so 3 units plus 0.75 kg gives 4.
                        if (p.ContarComoUnaPieza || p.SeVendePorPeso || p.Cantidad % 1 != 0)
                        {
                            total += 1;
                        }
                        else
                        {
                            total += p.Cantidad;
                        }
                    }
                    return total;
                }
                // Without detail lines, the stored count is rounded up, so 2.5 gives 3.
                return Math.Ceiling(_cantidadTotalGuardada);
            } 
            set => _cantidadTotalGuardada = value;
        } // Para cantidad de piezas "resumidas" (kg cuentan como 1 si aplica)
        
        public List<DetalleVenta> Productos { get; set; } = new();

        /// <summary>
        /// Per-unit cost times quantity. Without detail lines it reports 0, not an unknown value.
        /// </summary>
        public decimal CostoTotal
        {
            get 
            {
                if (Productos.Count > 0) return Productos.Sum(p => p.Costo * p.Cantidad);
                return 0; // N/A: No tenemos información de costos de la venta sin detalle
            }
        }
        public decimal GananciaTotal
        {
            get
            {
                if (Productos.Count > 0) return Productos.Sum(p => p.Ganancia * p.Cantidad);
                return 0; // N/A
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// These totals are computed, so call this after changing Productos, Total, PagoCon or
        /// Estado. Only this method announces Cambio.
        /// </summary>
        public void NotifyTotalesChanged()
        {
            OnPropertyChanged(nameof(CantidadTotal));
            OnPropertyChanged(nameof(ProductosResumen));
            OnPropertyChanged(nameof(CostoTotal));
            OnPropertyChanged(nameof(GananciaTotal));
            OnPropertyChanged(nameof(Cambio));
        }
        
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class DetalleVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        public int ProductoId { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Categoria { get; set; } = "N/A";
        public decimal Cantidad { get; set; }
        public decimal Costo { get; set; }
        public decimal Ganancia { get; set; }
        public decimal Precio { get; set; }
        /// <summary>
        /// Unrounded. For weight lines, 0.75 kg at 80 gives 60.
        /// </summary>
        public decimal Subtotal => Precio * Cantidad;
        
        /// <summary>Si el producto se vendió por peso (kg), los decimales de cantidad son válidos.</summary>
        public bool SeVendePorPeso { get; set; }
        
        /// <summary>Aplica solo a productos por peso: cuentan como 1 pieza (1 kg o fracción) en el contador de piezas del ticket.</summary>
        public bool ContarComoUnaPieza { get; set; }
    }
}
