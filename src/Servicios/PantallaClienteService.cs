/*
 * Keeps a single customer-facing mirror window and places it on a non-primary monitor when one
 * exists. ActualizarCarrito stores a copy of the cart and totals in static fields even while the
 * window is closed, so Abrir can show the current sale as soon as it opens. Every update to the
 * window is marshalled through its dispatcher. EstadoCambiado is raised on open, on Cerrar, and
 * when the window is closed from its own frame. The secondary monitor is found with the Win32
 * EnumDisplayMonitors and GetMonitorInfo calls.
 */
using System.Windows;
using System.Windows.Media;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Vistas;

namespace Punto_de_Venta.Servicios;

/// <summary>
/// Maneja el ciclo de vida de la ventana de pantalla espejo del cliente (segundo monitor).
/// </summary>
public static class PantallaClienteService
{
    private static PantallaClienteWindow? _ventana;
    private static IReadOnlyList<ItemCarrito> _ultimoCarrito = Array.Empty<ItemCarrito>();
    /// <summary>
    /// Shown until a non-blank business name arrives through ActualizarCarrito.
    /// </summary>
    private static string _ultimoNombreNegocio = "ZendeRia";
    private static decimal _ultimoSubtotal = 0;
    private static decimal _ultimoDescuento = 0;
    private static decimal _ultimoTotalNeto = 0;

    /// <summary>
    /// IsLoaded keeps this false for a window that was created but not yet shown.
    /// </summary>
    public static bool EstaAbierta => _ventana != null && _ventana.IsLoaded;

    public static event Action? EstadoCambiado;

    /// <summary>
    /// Returns the new state: true when the window was opened, false when it was closed.
    /// </summary>
    public static bool Alternar(Window owner)
    {
        if (EstaAbierta)
        {
            Cerrar();
            return false;
        }

        Abrir(owner);
        return true;
    }

    public static void Abrir(Window owner)
    {
        if (EstaAbierta)
        {
            _ventana!.Activate();
            return;
        }

        var venta = new PantallaClienteWindow();
        // Clears the reference when the user closes the window directly, so EstaAbierta and any
        // listeners stay in step.
        venta.Closed += (_, _) =>
        {
            _ventana = null;
            EstadoCambiado?.Invoke();
        };
        
        _ventana = venta;

        var monitor = ObtenerMonitorSecundario();
        if (monitor != null)
        {
            var b = monitor.Value;
            venta.WindowStartupLocation = WindowStartupLocation.Manual;
            venta.WindowState = WindowState.Normal;

            // Win32 gives monitor bounds in physical pixels, while WPF sizes use
            // device-independent units. With the owner at 150% (M11 = 1.5), a monitor starting at
            // x = 1920 gives Left = 1280. The owner's scale is used, not the target monitor's.
            double dpiScaleX = 1;
            double dpiScaleY = 1;
            
            var source = (object?)owner != null ? PresentationSource.FromVisual(owner) : null;
            if (source?.CompositionTarget != null)
            {
                dpiScaleX = source.CompositionTarget.TransformToDevice.M11;
                dpiScaleY = source.CompositionTarget.TransformToDevice.M22;
            }

            venta.Left = b.Left / dpiScaleX;
            venta.Top = b.Top / dpiScaleY;
            venta.Width = (b.Right - b.Left) / dpiScaleX;
            venta.Height = (b.Bottom - b.Top) / dpiScaleY;
            
            // Shown first at the target bounds and then maximized, so it maximizes on that
            // monitor.
            venta.Show();
            venta.WindowState = WindowState.Maximized;
        }
        else
        {
            // Si no hay monitor secundario, la ventana se centra en la pantalla
            venta.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            venta.Show();
        }
        
        // Replays the last stored cart, so a window opened mid-sale shows it right away.
        venta.ActualizarCarrito(_ultimoCarrito, _ultimoSubtotal, _ultimoDescuento, _ultimoTotalNeto, _ultimoNombreNegocio);
        EstadoCambiado?.Invoke();
    }

    public static void Cerrar()
    {
        if (_ventana == null) return;
        // The field is cleared before Close, and any exception thrown while closing is swallowed.
        var cierre = _ventana;
        _ventana = null;
        try { cierre.Close(); } catch { }
        EstadoCambiado?.Invoke();
    }

    public static void ActualizarCarrito(IReadOnlyList<ItemCarrito> carrito, decimal subtotal, decimal descuento, decimal totalNeto, string nombreNegocio)
    {
        // Copies the list, not the items, so later changes to the caller's list do not alter the
        // snapshot.
        _ultimoCarrito = new List<ItemCarrito>(carrito);
        _ultimoSubtotal = subtotal;
        _ultimoDescuento = descuento;
        _ultimoTotalNeto = totalNeto;
        if (!string.IsNullOrWhiteSpace(nombreNegocio)) _ultimoNombreNegocio = nombreNegocio;
        // Safe to call from any thread. The queued lambda reads the fields when it runs and so
        // shows the latest values.
        _ventana?.Dispatcher.InvokeAsync(() => _ventana?.ActualizarCarrito(_ultimoCarrito, _ultimoSubtotal, _ultimoDescuento, _ultimoTotalNeto, _ultimoNombreNegocio));
    }

    public static void MostrarGraciasPorSuCompra(decimal total, decimal pagoCon, decimal cambio)
    {
        // Not stored, so nothing happens if the window is closed, and the message is not replayed
        // on a later open.
        _ventana?.Dispatcher.InvokeAsync(() => _ventana?.MostrarPagoCompletado(total, pagoCon, cambio));
    }

    private const uint MONITORINFOF_PRIMARY = 1;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Returns the full bounds (rcMonitor, not the work area) of the first non-primary monitor
    /// found. It returns null when there is only the primary monitor or when the interop call
    /// fails.
    /// </summary>
    private static RECT? ObtenerMonitorSecundario()
    {
        RECT? secundario = null;
        try
        {
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMon, IntPtr _, ref RECT _, IntPtr _) =>
            {
                // cbSize must hold the struct size before GetMonitorInfo will fill it.
                var info = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(hMon, ref info))
                {
                    if ((info.dwFlags & MONITORINFOF_PRIMARY) == 0)
                    {
                        secundario = info.rcMonitor;
                        return false; // Detiene la enumeracion
                    }
                }
                return true;
            }, IntPtr.Zero);
        }
        catch { }
        return secundario;
    }
}
