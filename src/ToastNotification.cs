/*
 * Shows a short coloured message in a borderless, transparent, topmost window 12 units inside the
 * bottom-right corner of the work area. A DispatcherTimer closes it after three seconds, or five
 * for errors. Show moves onto the application's dispatcher when needed, builds the window, shows
 * it so its size is known, and only then positions it. ReproducirSonidoAlerta separately plays the
 * system exclamation sound.
 */
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Punto_de_Venta
{
    /// <summary>
    /// A small borderless window in the bottom-right corner of the work area that closes itself
    /// after a few seconds. Show may be called from any thread.
    /// </summary>
    public class ToastNotification : Window
    {
        private ToastNotification(string mensaje, ToastType tipo)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            SizeToContent = SizeToContent.WidthAndHeight;
            // The background colour is chosen by type, and any ToastType other than Success,
            // Warning and Error gets blue.
            Content = new Border
            {
                Background = new SolidColorBrush(tipo switch
                {
                    ToastType.Success => Color.FromRgb(46, 160, 67),
                    ToastType.Warning => Color.FromRgb(230, 145, 20),
                    ToastType.Error => Color.FromRgb(215, 58, 73),
                    _ => Color.FromRgb(0, 122, 255),
                }),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 10, 16, 10),
                MaxWidth = 420,
                Child = new TextBlock { Text = mensaje, Foreground = Brushes.White, FontSize = 14, TextWrapping = TextWrapping.Wrap },
            };
        }

        public static void Show(string mensaje, ToastType tipo)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // If no application is running, or its dispatcher is already shutting down, the
            // message is dropped without error.
            if (dispatcher == null || dispatcher.HasShutdownStarted) return;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => Show(mensaje, tipo)));
                return;
            }

            var toast = new ToastNotification(mensaje, tipo);
            toast.Show();
            var area = SystemParameters.WorkArea;
            // Placement reads ActualWidth and ActualHeight, which are set only once Show has sized
            // the window to its content. For example, a work area right edge of 1920 and a width
            // of 300 give Left = 1920 - 300 - 12 = 1608.
            toast.Left = area.Right - toast.ActualWidth - 12;
            toast.Top = area.Bottom - toast.ActualHeight - 12;

            var temporizador = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tipo == ToastType.Error ? 5 : 3) };
            temporizador.Tick += (_, _) => { temporizador.Stop(); toast.Close(); };
            temporizador.Start();
        }

        public static void ReproducirSonidoAlerta()
        {
            try
            {
                SystemSounds.Exclamation.Play();
            }
            catch
            {
            }
        }
    }
}
