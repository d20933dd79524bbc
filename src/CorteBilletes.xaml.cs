/*
 * Saves a cash-register count typed into the window as a new Corte record through CorteCRUD, then
 * closes the window. validador_numero handles text input by blocking non-digit keystrokes, and
 * hacerCorte reads every field and writes the record. IdUsuario must be set by the caller before
 * saving, since it goes into the record and into tb_id_usuario.
 */
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para CorteBilletes.xaml
    /// </summary>
    public partial class CorteBilletes : Window
    {
        public CorteBilletes()
        {
            InitializeComponent();
        }

        internal int IdUsuario { get; set; }

        private void validador_numero(object sender, TextCompositionEventArgs e)
        {
            // Matches any run of non-digit characters; setting Handled cancels the keystroke, so
            // "7" is accepted while "a" or "." is rejected.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void hacerCorte(object sender, RoutedEventArgs e)
        {
            tb_id_usuario.Text = this.IdUsuario.ToString();

            // A failed TryParse leaves the value at 0, so an empty field or a count above 32767 is
            // stored as zero instead of stopping the save.
            short.TryParse(cant_1000.Text.Trim(), out short _1000);
            short.TryParse(cant_500.Text.Trim(), out short _500);
            short.TryParse(cant_200.Text.Trim(), out short _200);
            short.TryParse(cant_100.Text.Trim(), out short _100);
            short.TryParse(cant_50.Text.Trim(), out short _50);
            short.TryParse(cant_20.Text.Trim(), out short _20);
            short.TryParse(cant_10.Text.Trim(), out short _10);
            short.TryParse(cant_5.Text.Trim(), out short _5);
            short.TryParse(cant_2.Text.Trim(), out short _2);
            short.TryParse(cant_1.Text.Trim(), out short _1);
            short.TryParse(cant__50.Text.Trim(), out short __50);
            short.TryParse(cant_tarjeta.Text.Trim(), out short TarjetaCantidad);
            // Parsed with the current culture; unparsable text becomes 0.
            Decimal.TryParse(monto_tarjeta.Text.Trim(), out decimal TarjetaMonto);

            // FechaCorte takes the local clock time at the moment of the click.
            Corte corteNuevo = new Corte()
            {
                IdUsuario = this.IdUsuario,
                _1000 = _1000,
                _500 = _500,
                _200 = _200,
                _100 = _100,
                _50 = _50,
                _20 = _20,
                _10 = _10,
                _5 = _5,
                _2 = _2,
                _1 = _1,
                __50 = __50,
                TarjetaCantidad = TarjetaCantidad,
                TarjetaMonto = TarjetaMonto,
                FechaCorte = DateTime.Now
            };

            CorteCRUD corteCtrl = new CorteCRUD();
            corteCtrl.AgregarNuevoCorte(corteNuevo);
            this.Close();
        }
    }
}
