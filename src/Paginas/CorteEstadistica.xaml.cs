/*
 * Shows the cash-register cuts of one day. Loading a date fetches that day's cuts and fills a
 * combo with the person behind each cut. Selecting a person shows that cut's counted denominations
 * and declared card figures beside the totals the sales records give for the same user and cut
 * date. The fetched cuts stay in a field so the selection handler can find the chosen one. Closing
 * the date picker on a date reloads everything.
 */
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para CorteEstadistica.xaml
    /// </summary>
    public partial class CorteEstadistica : Window
    {

        private List<Corte> cortes { get; set; }
        public CorteEstadistica()
        {
            InitializeComponent();
            cargar_cortes(DateTime.Today);
        }

        private void cargar_cortes(DateTime date)
        {
            // The cuts come from the query on the next line. The people list is built in the same
            // order as the cuts, one entry per cut, so a user with two cuts is listed twice.
            cortes = new List<Corte>();
            CorteCRUD corteCRUD = new CorteCRUD();
            PersonasCRUD p = new PersonasCRUD();
            cortes = corteCRUD.ConsultarCorteDelDia(date);
            List<Persona> personas = new List<Persona>();
            foreach (Corte corte in cortes)
            {
                personas.Add(p.encontrar_persona_id(corte.IdUsuario));
            }
            LocaleCombo.ItemsSource = personas;

            LocaleCombo.DisplayMemberPath = "Nombre";
            LocaleCombo.SelectedValuePath = "IdPersona";
            // The first person becomes the initial selection, so the first cut of the day is the
            // one shown first.
            LocaleCombo.SelectedIndex = 0;
        }

        private void llenar_tablas_corte(object sender, SelectionChangedEventArgs e)
        {
                if (LocaleCombo.SelectedItem != null)
                {
                // SelectedValue is the chosen person's IdPersona. It is matched against each cut's
                // IdUsuario, and the first cut of that user is used.
                int idPersonaSeleccionado = (int)LocaleCombo.SelectedValue;

                if (cortes != null)
                {
                    Corte corte = cortes.FirstOrDefault(c => c.IdUsuario == idPersonaSeleccionado);

                    cant_1000.Text = corte._1000.ToString();
                    cant_500.Text = corte._500.ToString();
                    cant_200.Text = corte._200.ToString();
                    cant_100.Text = corte._100.ToString();
                    cant_50.Text = corte._50.ToString();
                    cant_20.Text = corte._20.ToString();
                    cant_10.Text = corte._10.ToString();
                    cant_5.Text = corte._5.ToString();
                    cant_2.Text = corte._2.ToString();
                    cant_1.Text = corte._1.ToString();
                    cant__50.Text = corte.__50.ToString();

                    cantidad_tarjeta.Text = corte.TarjetaCantidad.ToString();
                    tb_tarjeta_total_reportado.Text = corte.TarjetaMonto.ToString();
                    sumar_efectivo_tarjeta(corte);

                    VentasCRUD ventasCRUD = new VentasCRUD();

                    // The system totals are those of the cut's own day.
                    decimal efectivo_total_sistema = ventasCRUD.ventas_usuario_corte_efectivo(corte.IdUsuario, corte.FechaCorte);
                    // The cash and card figures queried here are what the sales records say for
                    // this user on the cut's date, for comparison with what was reported.
                    decimal tarjeta_total_sistema = ventasCRUD.ventas_usuario_corte_tarjeta(corte.IdUsuario, corte.FechaCorte);
                    tb_efectivo_sistema.Text = efectivo_total_sistema.ToString();
                    tb_tarjeta_sistema.Text = tarjeta_total_sistema.ToString();
                    tb_total_sistema.Text = (efectivo_total_sistema + tarjeta_total_sistema).ToString();

                    cantidad_tarjeta_sistema.Text = ventasCRUD.ventas_usuario_corte_conteo_tarjetas(corte.IdUsuario, corte.FechaCorte).ToString();
                }

                }
        }

        private void sumar_efectivo_tarjeta(Corte corte)
        {
            // Each count is multiplied by its face value, and __50 counts pieces worth 0.5.
            // Example: 2 of 1000, 3 of 50 and 1 of 0.5 give 2000 + 150 + 0.5 = 2150.5.
            decimal efectivo = (decimal)(corte._1000 * 1000 + corte._500 * 500 + corte._200 * 200 + corte._100 * 100 + corte._50 * 50 +
                    corte._20 * 20 + corte._10 * 10 + corte._5 * 5 + corte._2 * 2 + corte._1 + corte.__50 * 0.5);
            // The reported total adds the card amount the user declared to the counted cash, to
            // compare with the system total shown beside it.
            decimal total = corte.TarjetaMonto + efectivo;
            tb_efectivo_total_reportado.Text = efectivo.ToString();
            tb_total_reportado.Text = total.ToString();

        }

        private void Dp_fecha_inicio_CalendarClosed(object sender, RoutedEventArgs e)
        {
            // Closing the calendar without picking a date keeps the current cuts. Otherwise only
            // the date part of the selection is used to reload.
            if (dp_fecha.SelectedDate.HasValue == false)
            {
                return;
            }
            else
            {
                cargar_cortes(dp_fecha.SelectedDate.Value.Date);
            }
            
        }
    }
}
