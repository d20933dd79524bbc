/*
 * Licence screen that sets the status text, its theme colour and the detail text from
 * LicenciaService.EsPremium, both on load and after every server check. During a check the button
 * is disabled and VerificarEnNubeAsync is awaited. Then this view and the main window's licence
 * display are refreshed. A null answer means no reply and replaces the detail text. A false answer
 * raises a warning toast, and true leaves only the refreshed texts.
 */
using System.Windows;
using System.Windows.Controls;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta.Vistas
{
    /// <summary>
    /// Shows whether this PC has the Premium licence and asks the licence server when the user
    /// checks it. The activation (a one-time payment) is linked to this PC by that server.
    /// </summary>
    public partial class Activacion : UserControl
    {
        public Activacion()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) => ActualizarEstadoVisual();

        public void ActualizarEstadoVisual()
        {
            bool premium = LicenciaService.EsPremium();
            TxtEstado.Text = premium ? "✅ Este equipo tiene la version Premium activa." : "🔒 Version gratuita";
            // SetResourceReference, unlike a fixed brush, follows the named theme resource if it
            // changes later.
            TxtEstado.SetResourceReference(TextBlock.ForegroundProperty, premium ? "SystemGreen" : "ThemeTextForeground");
            TxtDetalle.Text = premium
                ? "Todas las funciones estan disponibles."
                : "La activacion Premium es un pago unico que queda vinculado a esta PC. Despues de pagar, verifica aqui la activacion.";
        }

        private async void BtnVerificar_Click(object sender, RoutedEventArgs e)
        {
            BtnVerificar.IsEnabled = false;
            TxtDetalle.Text = "Consultando el servidor de licencias...";
            try
            {
                bool? respuesta = await LicenciaService.VerificarEnNubeAsync();
                // The refresh runs before the answer is inspected, so the no-reply message
                // overwrites the detail text just set here.
                ActualizarEstadoVisual();
                MainWindow.InstanciaActual?.ActualizarEstadoLicenciaUI();
                if (respuesta == null)
                    TxtDetalle.Text = "No hubo respuesta del servidor de licencias. Revisa la conexion a internet.";
                else if (respuesta == false)
                    ToastNotification.Show("El servidor de licencias no encontro una activacion para este equipo.", ToastType.Warning);
            }
            finally
            {
                // Runs even if the check throws, so the button is never left disabled; the
                // exception still leaves the async void handler.
                BtnVerificar.IsEnabled = true;
            }
        }

        private void BtnRegresar_Click(object sender, RoutedEventArgs e) => MainWindow.InstanciaActual?.RegresarAlMenu();
    }
}
