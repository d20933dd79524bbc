/*
 * Shows a countdown dialog offering to apply a downloaded update. A one-second DispatcherTimer
 * counts the seconds down and refreshes the badge, progress bar and message on each tick. At zero
 * it closes the dialog as if the update button had been pressed. The timer starts only once the
 * window is Loaded and stops on Closed, so no ticks arrive before the window is shown or after it
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta.Vistas
{
    public partial class ActualizacionModal : Window
    {
        private readonly DispatcherTimer _timer;
        private int _segundosRestantes;

        /// <summary>
        /// The caller reads this after the dialog closes. It is true on timeout or on the update
        /// button, and false on the other button.
        /// </summary>
        public bool ActualizarAhora { get; private set; }

        public ActualizacionModal(string version, int segundos = 15)
        {
            InitializeComponent();

            // Clamped to at least 3, so segundos = 0 or a negative value still gives a 3-second
            // countdown. The bar maximum is fixed here, so it drains from full to empty.
            _segundosRestantes = Math.Max(3, segundos);
            BarraTiempo.Maximum = _segundosRestantes;
            BarraTiempo.Value = _segundosRestantes;
            TxtSubtitulo.Text = IdiomaService.ObtenerFormato("UpdateSubtitle", "Se descargo la nueva version {0}.", version);
            ActualizarTextoContador();

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += Timer_Tick;

            Loaded += (_, _) => _timer.Start();
            Closed += (_, _) => _timer.Stop();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _segundosRestantes--;
            ActualizarTextoContador();

            if (_segundosRestantes <= 0)
            {
                _timer.Stop();
                ActualizarAhora = true;
                // Setting DialogResult is only valid for a window opened with ShowDialog, which is
                // why this dialog must be shown modally.
                DialogResult = true;
                Close();
            }
        }

        private void ActualizarTextoContador()
        {
            int segundos = Math.Max(0, _segundosRestantes);
            TxtSegundosBadge.Text = $"{segundos}s";
            BarraTiempo.Value = segundos;
            TxtContador.Text = IdiomaService.ObtenerFormato("UpdateCountdownMsg", "La aplicacion se actualizara y reiniciara en {0} segundos...", segundos);
        }

        private void BtnActualizarAhora_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            ActualizarAhora = true;
            DialogResult = true;
            Close();
        }

        private void BtnAlCerrar_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            ActualizarAhora = false;
            DialogResult = false;
            Close();
        }
    }
}
