/*
 * Mirrors the cashier's cart on a customer-facing window. Each call to ActualizarCarrito rebuilds
 * the shown item list and totals from the full cart. MostrarPagoCompletado swaps the totals panel
 * for a thank-you panel that shows the total, the amount paid and the change. A five-second timer
 * switches back to the totals panel, and a one-second timer keeps the clock current. A new
 * non-empty cart dismisses the thank-you panel early, and both timers stop when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Vistas;

/// <summary>
/// Render espejo del carrito para la segunda pantalla (visor del comprador).
/// Muestra ítems en tiempo real, total destacado y saludo al cobrar.
/// </summary>
public partial class PantallaClienteWindow : Window
{
    /// <summary>
    /// Bound as the list's ItemsSource; it is cleared and refilled on every cart update.
    /// </summary>
    private readonly ObservableCollection<ItemPantallaCliente> _items = new ObservableCollection<ItemPantallaCliente>();
    private readonly DispatcherTimer _relojTimer;
    private readonly DispatcherTimer _graciasTimer;
    /// <summary>
    /// Fixed es-MX culture used for the currency amounts and the clock text.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.GetCultureInfo("es-MX");

    public PantallaClienteWindow()
    {
        InitializeComponent();
        ListaProductosCliente.ItemsSource = this._items;

        this._relojTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        this._relojTimer.Tick += (_, _) => this.TxtReloj.Text = DateTime.Now.ToString("hh:mm tt", this._culture);
        this._relojTimer.Start();
        // Set right away so the clock is not blank during the first second before the first Tick.
        this.TxtReloj.Text = DateTime.Now.ToString("hh:mm tt", this._culture);

        this._graciasTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        this._graciasTimer.Tick += (_, _) =>
        {
            // Stopping here makes the thank-you panel one-shot; it reverts to the totals panel
            // once, five seconds after being shown.
            this._graciasTimer.Stop();
            this.PanelGraciasCompra.Visibility = Visibility.Collapsed;
            this.PanelResumenTotal.Visibility = Visibility.Visible;
            this.TxtEstadoCliente.Text = "Listo para atenderte";
        };

        // Stops both timers so their ticks no longer update a closed window.
        this.Closed += (_, _) =>
        {
            this._relojTimer.Stop();
            this._graciasTimer.Stop();
        };
    }

    public void ActualizarCarrito(
        IReadOnlyList<ItemCarrito> carrito,
        decimal subtotal,
        decimal descuento,
        decimal totalNeto,
        string nombreNegocio)
    {
        if (!string.IsNullOrWhiteSpace(nombreNegocio))
        {
            this.TxtNombreNegocio.Text = nombreNegocio;
        }

        // Only a non-empty cart ends the thank-you panel early. An empty cart, such as one cleared
        // after a sale, leaves it visible until the timer runs out.
        if (carrito.Count > 0 && this.PanelGraciasCompra.Visibility == Visibility.Visible)
        {
            this._graciasTimer.Stop();
            this.PanelGraciasCompra.Visibility = Visibility.Collapsed;
            this.PanelResumenTotal.Visibility = Visibility.Visible;
        }

        this._items.Clear();
        foreach (ItemCarrito item in carrito)
        {
            // Items sold by weight show up to three decimals, so 1.25 gives "1.25 kg". Other items
            // show up to two decimals, so 3 gives "3 ×".
            var cantidadTexto = item.SeVendePorPeso
                ? $"{item.Cantidad:0.###} kg"
                : $"{item.Cantidad:0.##} ×";

            this._items.Add(new ItemPantallaCliente
            {
                Nombre = item.Nombre,
                CantidadTexto = cantidadTexto,
                PrecioUnitarioTexto = $"{item.Precio.ToString("C2", this._culture)} c/u",
                SubtotalTexto = item.Subtotal.ToString("C2", this._culture)
            });
        }

        var vacio = this._items.Count == 0;
        this.PanelBienvenidaCliente.Visibility = vacio ? Visibility.Visible : Visibility.Collapsed;
        // The singular word is used only for exactly one item.
        this.TxtConteoArticulosHeader.Text = $"{this._items.Count} {(this._items.Count == 1 ? "articulo" : "articulos")}";

        // A weighed item counts as one unit whatever its weight. For example, 2 units of one
        // product plus 0.5 kg of another shows "3".
        this.TxtCantidadTotal.Text = carrito.Sum(i => i.SeVendePorPeso ? 1m : i.Cantidad)
            .ToString("0.##", this._culture);

        this.TxtSubtotal.Text = subtotal.ToString("C2", this._culture);

        // The discount row appears only for a positive discount; zero or a negative value hides
        // it.
        if (descuento > 0)
        {
            this.FilaDescuento.Visibility = Visibility.Visible;
            this.TxtDescuento.Text = "-" + descuento.ToString("C2", this._culture);
        }
        else
        {
            this.FilaDescuento.Visibility = Visibility.Collapsed;
        }

        this.TxtTotalPagar.Text = totalNeto.ToString("C2", this._culture);

        // While the thank-you panel is visible, the status keeps "¡Venta completada!" instead of
        // being overwritten.
        if (this.PanelGraciasCompra.Visibility != Visibility.Visible)
        {
            this.TxtEstadoCliente.Text = vacio
                ? "Listo para atenderte"
                : "Registrando tus productos...";
        }
    }

    public void MostrarPagoCompletado(decimal total, decimal pagoCon, decimal cambio)
    {
        // Stopping before Start restarts the full five-second countdown if another payment arrives
        // while the panel is still showing.
        this._graciasTimer.Stop();
        this.TxtGraciasTotal.Text = total.ToString("C2", this._culture);
        this.TxtGraciasPagoCon.Text = pagoCon.ToString("C2", this._culture);
        this.TxtGraciasCambio.Text = cambio.ToString("C2", this._culture);

        this.TxtEstadoCliente.Text = "¡Venta completada!";
        this.PanelResumenTotal.Visibility = Visibility.Collapsed;
        this.PanelGraciasCompra.Visibility = Visibility.Visible;

        this._graciasTimer.Start();
    }
}

/// <summary>
/// Display-only row holding text that is already formatted, so the list binds plain strings.
/// </summary>
public sealed class ItemPantallaCliente
{
    public string Nombre { get; init; } = string.Empty;
    public string CantidadTexto { get; init; } = string.Empty;
    public string PrecioUnitarioTexto { get; init; } = string.Empty;
    public string SubtotalTexto { get; init; } = string.Empty;
}
