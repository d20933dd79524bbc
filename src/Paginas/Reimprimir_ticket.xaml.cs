/*
 * Reprints the ticket of a past sale. The constructor loads the sale and its detail lines into the
 * grid and totals them. The print button builds header, subheader, item, total and footer lists
 * from store settings and the sale, hands them to Print_Ticket and prints. The item list is filled
 * once while totalling. The other lists are cleared on every click, so repeated prints don't pile
 * up lines.
 */
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using Punto_de_Venta.Properties;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para Reimprimir_ticket.xaml
    /// </summary>
    public partial class Reimprimir_ticket : Window
    {

        /// <summary>
        /// Printer helper that receives each section list and prints the ticket from them.
        /// </summary>
        private Print_Ticket ticket_ = new Print_Ticket();
        List<ticket_items> ti_item = new List<ticket_items>();
        List<ticket_header> ti_header = new List<ticket_header>();
        List<ticket_subheader> ti_subheader = new List<ticket_subheader>();
        List<ticket_footer> ti_footer = new List<ticket_footer>();
        List<ticket_total> ti_total = new List<ticket_total>();

        VentasCRUD ventaCRUD = new VentasCRUD();
        Venta oVenta;
        List<ProductoTicket> oDetalleVenta;
        public Reimprimir_ticket(int ID_venta)
        {
            InitializeComponent();
            listar_venta(ID_venta);
        }
        void listar_venta(int id)
        {
            oVenta = ventaCRUD.consultar(id);

            // When the sale can't be loaded, an error box is shown and the grid and total stay
            // empty.
            if (oVenta == null)
            {
                MessageBoxCustom message = new MessageBoxCustom("¡Error al cargar los datos, Consulta a soporte!", MessageType.Error, MessageButtons.Ok);
                message.ShowDialog();
                return;
            }

            Fecha.Content = oVenta.FechaRegistro;
            VentasCRUD ventaCLD = new VentasCRUD();
            oDetalleVenta = ventaCLD.consultar_detalle_venta(id);
            dg_venta.ItemsSource = oDetalleVenta;
           
            // total() must run after oDetalleVenta is set, since it walks that list.
            total();
        }

        void total()
        {
            decimal costo_venta;
            costo_venta = 0;

            foreach (ProductoTicket item in oDetalleVenta)
            {
                // The amount to pay is the sum of the line subtotals, not a stored sale total. For
                // example, subtotals 30.00 and 12.50 give 42.50.
                costo_venta += item.Subtotal;

                ti_item.Add(new ticket_items
                {
                    Cantidad = item.Cantidad.ToString(),
                    Nombre = item.NombreProducto,
                    Total = item.Subtotal.ToString(),
                });
            }

            // The TOTAL line of the printed ticket reads this text back, so it is the value that
            // gets printed.
            total_pagar.Text = costo_venta.ToString();
        }

        private void click_imprimir_venta(object sender, RoutedEventArgs e)
        {
            // ti_item is not cleared here because it was filled once when the sale was loaded;
            // clearing it would print a ticket with no items.
            ti_header.Clear();
            ti_subheader.Clear();
            ti_total.Clear();
            ti_footer.Clear();

            ti_header.Add(new ticket_header
            {
                txt_1 = Settings.Default.s_nombre_tienda
            });

            ti_header.Add(new ticket_header
            {
                txt_1 = "EXPEDIDO EN:"
            });

            ti_header.Add(new ticket_header
            {
                txt_1 = Settings.Default.s_num_calle
            });

            ti_header.Add(new ticket_header
            {
                txt_1 = Settings.Default.s_col_cp
            });

            ti_header.Add(new ticket_header
            {
                txt_1 = Settings.Default.s_cd_estado
            });

            ti_header.Add(new ticket_header
            {
                txt_1 = Settings.Default.s_rfc
            });

            // An empty entry leaves a blank line after the store's address block.
            ti_header.Add(new ticket_header
            {
                txt_1 = ""
            });

            //retornando el header
            ticket_.header_ticket = ti_header;

            ti_subheader.Add(new ticket_subheader
            {
                txt_1 = "TICKET #" + oVenta.NumeroDocumento
            });

            ticket_.subheader_ticket = ti_subheader;
            //items
            ticket_.items_ticket = ti_item;

            ti_total.Add(new ticket_total
            {
                texto = "",
                cantidad = ""
            });

            ti_total.Add(new ticket_total
            {
                texto = "TOTAL : $",
                cantidad = total_pagar.Text
            });

            ti_total.Add(new ticket_total
            {
                texto = "",
                cantidad = ""
            });

            // A PagoCon of -1 marks a card sale. Instead of the amount received and the change,
            // the ticket states that payment was by card.
            if (oVenta.PagoCon != -1)
            {
                ti_total.Add(new ticket_total
                {
                    texto = "RECIBIDO : $",
                    cantidad = oVenta.PagoCon.ToString()
                });

                ti_total.Add(new ticket_total
                {
                    texto = "CAMBIO : $",
                    cantidad = oVenta.Cambio.ToString()
                });
            }
            else
            {
                ti_total.Add(new ticket_total
                {
                    texto = "RECIBIDO: ",
                    cantidad = "PAGO CON TARJETA"
                });
            }

            ti_total.Add(new ticket_total
            {
                texto = "",
                cantidad = ""
            });

            ticket_.total_ticket = ti_total;

            ti_footer.Add(new ticket_footer
            {
                text = Settings.Default.s_saludo

            });

            PersonasCRUD personasCRUD = new PersonasCRUD();

            // The cashier's name comes from the person whose id matches the sale's IdUsuario.
            ti_footer.Add(new ticket_footer
            {
                text = "Lo Atendio: " + personasCRUD.encontrar_persona_id(oVenta.IdUsuario).Nombre
            });

            ticket_.footer_ticket = ti_footer;


            // Card sales print the ticket twice, and cash sales print it once.
            if (oVenta.PagoCon == -1)
            {
                ticket_.imprimir_ticket();
            }
            ticket_.imprimir_ticket();
        }
    }
}
