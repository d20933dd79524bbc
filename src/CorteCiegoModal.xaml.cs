/*
 * Runs a blind cash count: the user enters how many of each bill they have, plus coins, without
 * seeing the expected total. Every text change recomputes the counted sum. The first confirmation,
 * from the action button or Enter on the last box, locks the inputs and shows the expected total,
 * the counted total and the difference. A second confirmation sets Realizado to true and closes
 * the window. The coin entry mode is read from AppConfig in the constructor. The owner window is
 * blurred while the dialog is open, and callers read Realizado and TotalContadoResult after it
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using System.Windows.Media.Effects;

namespace Punto_de_Venta
{
    public partial class CorteCiegoModal : Window
    {
        /// <summary>
        /// Supplied by the caller and kept hidden until the first confirmation, so the count cannot
        /// be matched to it.
        /// </summary>
        private readonly decimal _totalEsperado;
        private readonly bool _contarMonedasIndividualmente;
        /// <summary>
        /// Drives the two-step flow in ProcesarPaso: false until the first call, after which the
        /// next call finishes the count.
        /// </summary>
        private bool _conteoConfirmado = false;
        /// <summary>
        /// Rebuilt from all boxes on every text change. TotalContadoResult exposes it even when the
        /// dialog was cancelled.
        /// </summary>
        private decimal _totalCalculado = 0;
        /// <summary>
        /// Used both to format currency and as the first culture tried when parsing coin amounts.
        /// </summary>
        private readonly CultureInfo _culture = CultureInfo.GetCultureInfo("es-MX");
        private BlurEffect? _blurEffect;

        public decimal TotalContadoResult => _totalCalculado;
        /// <summary>
        /// Set to true only by the second ProcesarPaso call. Cancel and Escape close with it false.
        /// </summary>
        public bool Realizado { get; private set; } = false;

        public CorteCiegoModal(decimal totalEsperado)
        {
            InitializeComponent();
            Loaded += (_, _) => MainWindow.AnimarEntradaElemento(Content as UIElement);
            _totalEsperado = totalEsperado;
            
            // Cargar configuración
            var cfg = AppConfig.Load(false);
            // Read once here, so the coin mode stays fixed for the life of this dialog.
            _contarMonedasIndividualmente = cfg.ContarMonedasIndividualmente;
            
            // Adaptar interfaz según modo de conteo
            if (_contarMonedasIndividualmente)
            {
                // Modo individual: desglose de cada moneda (más altura, título actualizado)
                this.Height = 690;
                this.SubtituloCorte.Text = "Ingresa el desglose de billetes y monedas";
                
                PanelBox10.Visibility = Visibility.Visible;
                PanelBoxCoins.Visibility = Visibility.Collapsed;
                PanelMonedasIndividuales.Visibility = Visibility.Visible;
            }
            else
            {
                // Modo agrupado: una sola caja de monedas (altura por defecto, título original)
                this.Height = 580;
                this.SubtituloCorte.Text = "Ingresa los billetes de distinto valor";
                
                PanelBox10.Visibility = Visibility.Collapsed;
                PanelBoxCoins.Visibility = Visibility.Visible;
                PanelMonedasIndividuales.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The blur is applied only when the caller set Owner before showing the dialog.
            if (Owner != null)
            {
                _blurEffect = new BlurEffect
                {
                    Radius = 12,
                    RenderingBias = RenderingBias.Performance
                };
                Owner.Effect = _blurEffect;
            }
            Box500.Focus();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            // Clears the blur however the dialog was closed: finish, cancel, Escape or the window
            // close button.
            if (Owner != null) Owner.Effect = null;
        }

        private void Denomination_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // TextChanged can fire during InitializeComponent, before CountedAmountBox is
            // assigned. This guard skips those early calls.
            if (CountedAmountBox == null) return;

            // Parse integer values for bills
            int.TryParse(Box500.Text.Trim(), out int num500); 
            // TryParse leaves 0 for empty or non-numeric text, so a blank box counts as zero
            // bills.
            int.TryParse(Box200.Text.Trim(), out int num200); 
            int.TryParse(Box100.Text.Trim(), out int num100); 
            int.TryParse(Box50.Text.Trim(), out int num50); 
            int.TryParse(Box20.Text.Trim(), out int num20); 

            // Clamps negative counts so a typed "-3" adds nothing instead of subtracting.
            num500 = Math.Max(0, num500);
            num200 = Math.Max(0, num200);
            num100 = Math.Max(0, num100);
            num50 = Math.Max(0, num50);
            num20 = Math.Max(0, num20);

            decimal montoMonedas = 0;

            if (_contarMonedasIndividualmente)
            {
                // Calcular suma desagregada de cada moneda individual
                int.TryParse(Box10?.Text.Trim(), out int num10);
                int.TryParse(Box5?.Text.Trim(), out int num5);
                int.TryParse(Box2?.Text.Trim(), out int num2);
                int.TryParse(Box1?.Text.Trim(), out int num1);

                num10 = Math.Max(0, num10);
                num5 = Math.Max(0, num5);
                num2 = Math.Max(0, num2);
                num1 = Math.Max(0, num1);

                // Unlike the boxes above, this box holds a money amount rather than a count, so
                // decimals are allowed.
                string valCentavos = BoxCentavos?.Text.Trim() ?? string.Empty;
                decimal centavos = 0;
                if (!string.IsNullOrEmpty(valCentavos))
                {
                    // Tries es-MX first and falls back to the invariant culture. If both fail, the
                    // amount stays 0.
                    if (!decimal.TryParse(valCentavos, NumberStyles.Number, _culture, out centavos))
                        decimal.TryParse(valCentavos, NumberStyles.Number, CultureInfo.InvariantCulture, out centavos);
                    centavos = Math.Max(0m, centavos);
                }

                // Example: 3 tens, 1 five and 0.50 in centavos give 30 + 5 + 0.50 = 35.50.
                montoMonedas = (num10 * 10m) + (num5 * 5m) + (num2 * 2m) + (num1 * 1m) + centavos;
            }
            else
            {
                // Modo agrupado: una sola caja de monedas sueltas
                string valoresMonedas = BoxCoins?.Text.Trim() ?? string.Empty;
                decimal cantidadMonedas = 0;
                if (!string.IsNullOrEmpty(valoresMonedas))
                {
                    if (!decimal.TryParse(valoresMonedas, NumberStyles.Number, _culture, out cantidadMonedas))
                        decimal.TryParse(valoresMonedas, NumberStyles.Number, CultureInfo.InvariantCulture, out cantidadMonedas);
                    cantidadMonedas = Math.Max(0m, cantidadMonedas);
                }
                // In grouped mode the single box already holds the coin total in money, so it is
                // added as is.
                montoMonedas = cantidadMonedas;
            }

            // Example: 2 of 500, 1 of 20 and 35.50 in coins give 1000 + 20 + 35.50 = 1055.50.
            _totalCalculado = (num500 * 500m) + (num200 * 200m) + (num100 * 100m) + (num50 * 50m) + (num20 * 20m) + montoMonedas;
            
            CountedAmountBox.Text = _totalCalculado.ToString("C2", _culture);
        }

        private void Denomination_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter moves focus through the boxes in denomination order. The last box in the
                // chain calls ProcesarPaso instead.
                if (sender == Box500) Box200.Focus();
                else if (sender == Box200) Box100.Focus();
                else if (sender == Box100) Box50.Focus();
                else if (sender == Box50) Box20.Focus();
                else if (sender == Box20)
                {
                    // Which box follows Box20 depends on the coin mode, matching the panel the
                    // constructor made visible.
                    if (_contarMonedasIndividualmente && Box10 != null) Box10.Focus();
                    else BoxCoins.Focus();
                }
                else if (sender == Box10) Box5?.Focus();
                else if (sender == Box5) Box2?.Focus();
                else if (sender == Box2) Box1?.Focus();
                else if (sender == Box1)
                {
                    if (BoxCentavos != null) BoxCentavos.Focus();
                    else ProcesarPaso();
                }
                else if (sender == BoxCentavos || sender == BoxCoins)
                {
                    ProcesarPaso();
                }
                // Marks every Enter as handled, including Enter from boxes that match no branch.
                e.Handled = true;
            }
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            ProcesarPaso();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Realizado = false;
            Close();
        }

        private void ProcesarPaso()
        {
            if (!_conteoConfirmado)
            {
                _conteoConfirmado = true;

                // Disabling the boxes stops further TextChanged recalculation, so the total shown
                // in the audit stays fixed.
                Box500.IsEnabled = false; Box200.IsEnabled = false; Box100.IsEnabled = false;
                Box50.IsEnabled = false; Box20.IsEnabled = false;
                
                if (_contarMonedasIndividualmente)
                {
                    if (Box10 != null) Box10.IsEnabled = false;
                    if (Box5 != null) Box5.IsEnabled = false;
                    if (Box2 != null) Box2.IsEnabled = false;
                    if (Box1 != null) Box1.IsEnabled = false;
                    if (BoxCentavos != null) BoxCentavos.IsEnabled = false;
                }
                else
                {
                    if (BoxCoins != null) BoxCoins.IsEnabled = false;
                }

                ExpectedText.Text = _totalEsperado.ToString("C2", _culture);
                CountedText.Text = _totalCalculado.ToString("C2", _culture);

                // A positive result means more cash than expected and a negative one means less.
                // Example: counted 1055.50 against expected 1060 gives -4.50, a shortage.
                decimal diff = _totalCalculado - _totalEsperado;
                if (diff == 0)
                {
                    DifferenceText.Text = "$0.00 (Exacto)";
                    DifferenceText.Foreground = System.Windows.Media.Brushes.ForestGreen;
                }
                else if (diff > 0)
                {
                    // The currency format adds no sign to positive values, so "+" is prepended to
                    // mark the surplus.
                    DifferenceText.Text = "+" + diff.ToString("C2", _culture) + " (Sobrante)";
                    DifferenceText.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;
                }
                else
                {
                    DifferenceText.Text = diff.ToString("C2", _culture) + " (Faltante)";
                    DifferenceText.Foreground = System.Windows.Media.Brushes.Firebrick;
                }

                AuditPanel.Visibility = Visibility.Visible;
                // The same button now triggers the finishing branch on its next click.
                ActionBtn.Content = "Finalizar Corte";
                // Moves focus to the button so the user can finish with another key press without
                // reaching for the mouse.
                ActionBtn.Focus();
            }
            else
            {
                Realizado = true;
                Close();
            }
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handled in the window's preview phase, so Escape cancels from any focused box at
            // either step.
            if (e.Key == Key.Escape)
            {
                Realizado = false;
                Close();
                e.Handled = true;
            }
        }
    }
}
