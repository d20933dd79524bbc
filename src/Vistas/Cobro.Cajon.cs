/*
 * Opens the cash drawer and, if that fails, shows a warning toast that points the user to the
 * thermal printer settings.
 */
using Punto_de_Venta;
using Punto_de_Venta.Servicios;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Punto_de_Venta.Vistas
{
    public partial class Cobro : UserControl, ILimpiarSeleccion, IManejadorEscape
    {
        private void IniciarAutoAbridoCajon()
        {
            // A false return from AbrirCajon counts as failure.
            if (!CajonService.AbrirCajon(null))
            {
                // Dispatcher.Invoke shows the toast on this control's UI thread, even when called
                // from another thread.
                Dispatcher.Invoke(() => ToastNotification.Show("No se pudo abrir el cajon. Verifica la impresora termica en Ajustes.", ToastType.Warning));
            }
        }
    }
}
