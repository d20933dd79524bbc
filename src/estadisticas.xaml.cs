/*
 * Shows a page where sales in a date range are listed with each seller's name, filtered by
 * transaction type, opened as ticket detail lines with a total, and printed again as a ticket. The
 * date pickers and the type combo call listar_ventas, which fills dg_venta. A row's ticket button
 * or a ticket number typed into the search box loads oVenta and oDetalleVenta; total() then fills
 * ti_item and tb_total. imprimir_ticket reads that shared state to build the header, subheader,
 * total and footer sections on ticket_, so a ticket must be loaded first or printing does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using Punto_de_Venta.Paginas;
using Punto_de_Venta.Properties;

namespace Punto_de_Venta;

public partial class estadisticas : Page
{
    private VentasCRUD ventasCRUD = new VentasCRUD();

    /// <summary>
    /// Sale whose ticket is loaded, set by click_ver_ticket or buscar_ticket and read when
    /// printing.
    /// </summary>
    private Modelo.Venta oVenta;

    private List<ProductoTicket> oDetalleVenta;

    private Print_Ticket ticket_ = new Print_Ticket();

    /// <summary>
    /// Item lines built by total(); imprimir_ticket hands this list to ticket_ without rebuilding
    /// it.
    /// </summary>
    private List<ticket_items> ti_item = [];

    private List<ticket_header> ti_header = [];

    private List<ticket_subheader> ti_subheader = [];

    private List<ticket_footer> ti_footer = [];

    private List<ticket_total> ti_total = [];

    private VentasCRUD ventaCRUD = new VentasCRUD();

    public estadisticas()
    {
        InitializeComponent();
        llenar_combobox();
    }

    private void llenar_combobox()
    {
        var list = new[]
        {
            new
            {
                TEXTO = "Todas",
                VALOR = "Todo"
            },
            new
            {
                TEXTO = "Ventas",
                VALOR = "Venta"
            },
            new
            {
                TEXTO = "Cancelaciones",
                VALOR = "Cancelacion"
            },
            new
            {
                TEXTO = "Devolución",
                VALOR = "Devolucion"
            },
            new
            {
                TEXTO = "Mermas",
                VALOR = "Merma"
            }
        };

        LocaleCombo.ItemsSource = list;
        LocaleCombo.DisplayMemberPath = "TEXTO";
        LocaleCombo.SelectedValuePath = "VALOR";
        // Setting SelectedIndex raises SelectionChanged, so if LocaleCombo_SelectionChanged is
        // attached the page lists today's sales as soon as it is built.
        LocaleCombo.SelectedIndex = 0;
    }

    private void listar_ventas(DateTime startDate, DateTime endDate, string typeTransaction)
    {
        List<Modelo.Venta> list = ventasCRUD.listar_venta_2_fechas(startDate, endDate);

        if (list != null)
        {
            // Each distinct user is looked up once, so ten sales by two sellers cost two person
            // lookups.
            var userIds = list.Select(v => v.IdUsuario).Distinct().ToList();

            PersonasCRUD personasCRUD = new PersonasCRUD();
            List<Persona> personas = new List<Persona>();

            foreach (var userId in userIds)
            {
                personas.Add(personasCRUD.encontrar_persona_id(userId));
            }

            // Combinar las dos listas mediante un join
            List<VentaEstadistica> ventasWithUsers = new List<VentaEstadistica>();
            // This is an inner join, so a sale only appears if a looked-up person has an IdPersona
            // equal to the sale's IdUsuario.
            var joinedResult = from venta in list
                join persona in personas on venta.IdUsuario equals persona.IdPersona
                select new VentaEstadistica
                {
                    IdVenta = venta.IdVenta,
                    TipoDocumento = venta.TipoDocumento,
                    NumeroDocumento = venta.NumeroDocumento,
                    IdUsuario = venta.IdUsuario,
                    nomUsuario = persona.Nombre,
                    TotalPagar = venta.TotalPagar,
                    PagoCon = venta.PagoCon,
                    Cambio = venta.Cambio,
                    FechaRegistro = venta.FechaRegistro
                };

            ventasWithUsers.AddRange(joinedResult);

            // verificar si se va a filtrar por tipo de operacion
            if (!typeTransaction.Equals("Todo"))
            {
                // The match is exact and case-sensitive, e.g. "Venta" keeps only rows whose
                // TipoDocumento is "Venta".
                dg_venta.ItemsSource = ventasWithUsers.Where(venta => venta.TipoDocumento == typeTransaction).ToList();
            }
            else
            {
                dg_venta.ItemsSource = ventasWithUsers;
            }
        }
        else
        {
            MessageBoxCustom reportMessageBox = new MessageBoxCustom("¡Error al cargar datos, consulte a soporte!",
                MessageType.Error, MessageButtons.Ok);
            reportMessageBox.ShowDialog();
        }
    }

    private void Dp_fecha_fin_CalendarClosed(object sender, RoutedEventArgs e)
    {
        if (dp_fecha_fin.SelectedDate == null || dp_fecha_inicio.SelectedDate == null)
            return;

        DateTime start;
        DateTime end;

        start = dp_fecha_inicio.SelectedDate.Value.Date;
        // Adding one day to the end date's midnight makes the range cover the whole last day:
        // start on the 3rd and end on the 5th give 3rd 00:00 to 6th 00:00.
        end = dp_fecha_fin.SelectedDate.Value.Date.AddDays(1);

        // The day is added before this check, so an end date one day before the start still passes
        // (start on the 5th, end on the 4th makes start and end both 5th 00:00); the warning only
        // shows when the end is two or more days earlier.
        if (start <= end)
        {
            listar_ventas(start, end, (string)LocaleCombo.SelectedValue);
            // The chart button is only turned on after both pickers hold a date, which VerVentas
            // depends on when it reads both values without a null check.
            ver_ventas.IsEnabled = true;
        }
        else
        {
            MessageBoxCustom errorMessageBox = new MessageBoxCustom("¡La Fecha de fin debe ser mayor a la fecha de inicio!",
                MessageType.Warning, MessageButtons.Ok);
            errorMessageBox.ShowDialog();
        }
    }

    private void Dp_fecha_inicio_CalendarClosed(object sender, RoutedEventArgs e)
    {
        // The end picker stays disabled until a start date has been picked.
        if (dp_fecha_inicio.Text.Equals(""))
        {
            return;
        }
        else
        {
            dp_fecha_fin.IsEnabled = true;
        }
    }

    private void VerVentas(object sender, RoutedEventArgs e)
    {
        DateTime value1 = dp_fecha_inicio.SelectedDate!.Value;
        DateTime date = value1.Date;
        DateTime? selectedDate = dp_fecha_fin.SelectedDate;
        DateTime date2 = selectedDate!.Value.Date;

        // Only the day parts are compared, so equal dates are accepted here.
        if (date > date2)
        {
            MessageBoxCustom info = new MessageBoxCustom("¡La fecha final debe ser mayor o igual que la fecha de inicio!",
                MessageType.Info, MessageButtons.Ok);
            info.ShowDialog();
            return;
        }

        value1 = dp_fecha_inicio.SelectedDate!.Value;
        date = value1.Date;

        selectedDate = dp_fecha_fin.SelectedDate;
        value1 = selectedDate!.Value;
        date2 = value1.Date;

        // As in the listing, the chart receives the day after the end date as its upper bound.
        DateTime date3 = date2.AddDays(1.0);

        VerGrafica verGrafica = new VerGrafica(date, date3);
        verGrafica.ShowDialog();
    }

    private void validador_numero(object sender, TextCompositionEventArgs e)
    {
        var pattern = "[^0-9]+";
        Regex regex = new Regex(pattern);

        // Marking the event handled drops the typed text when it holds any non-digit, so only
        // digits get through.
        e.Handled = regex.IsMatch(e.Text);
    }

    private void Exportar(object sender, RoutedEventArgs e)
    {
        
    }

    /// <summary>
    /// All five lists are reused between tickets; without clearing them, a second ticket would add
    /// its lines after the first one's.
    /// </summary>
    private void limpiar_listas()
    {
        ti_item.Clear();
        ti_header.Clear();
        ti_subheader.Clear();
        ti_footer.Clear();
        ti_total.Clear();
    }

    public void click_ver_ticket(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is its row item, read dynamically, so IdVenta is resolved at
        // run time and a row without that member fails only when clicked.
        dynamic dataContext = ((Button)e.Source).DataContext;
        // The lists are cleared before total() refills ti_item for the new sale.
        limpiar_listas();
        oVenta = ventaCRUD.consultar(dataContext.IdVenta);

        if (oVenta == null)
        {
            MessageBoxCustom reportMessageBox = new MessageBoxCustom("¡Error al cargar los datos, Consulta a soporte!",
                MessageType.Error, MessageButtons.Ok);
            reportMessageBox.ShowDialog();
            return;
        }

        oDetalleVenta = new VentasCRUD().consultar_detalle_venta(dataContext.IdVenta);
        dg_ticket.ItemsSource = oDetalleVenta;
        total();
    }

    private void total()
    {
        // Adds up the line subtotals and builds the printable item lines in one pass. For example,
        // subtotals 10.50 and 4.50 give "Total: $15.00" in tb_total.
        decimal num = default(decimal);
        foreach (ProductoTicket item in oDetalleVenta)
        {
            num += item.Subtotal;
            ti_item.Add(new ticket_items
            {
                Cantidad = item.Cantidad.ToString(),
                Nombre = item.NombreProducto,
                Total = item.Subtotal.ToString(),
                VentaCaja = item.VentaCaja
            });
        }

        tb_total.Text = "Total: $" + num;
    }

    private void imprimir_ticket(object sender, RoutedEventArgs e)
    {
        // oDetalleVenta is only set after a ticket is opened or found, so before that the button
        // does nothing.
        if (oDetalleVenta != null)
        {
            // ti_item is not cleared here because it is built by total(); the other four sections
            // are rebuilt each time, so printing the same ticket again does not duplicate them.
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
            ti_header.Add(new ticket_header
            {
                txt_1 = ""
            });
            ticket_.header_ticket = ti_header;
            ti_subheader.Add(new ticket_subheader
            {
                txt_1 = "TICKET #" + oVenta.NumeroDocumento
            });
            ticket_.subheader_ticket = ti_subheader;
            ticket_.items_ticket = ti_item;
            // Entries with empty text and amount act as blank spacer lines around the total block.
            ti_total.Add(new ticket_total
            {
                texto = "",
                cantidad = ""
            });
            ti_total.Add(new ticket_total
            {
                texto = "TOTAL : $",
                cantidad = tb_total.Text
            });
            ti_total.Add(new ticket_total
            {
                texto = "",
                cantidad = ""
            });
            // A PagoCon of -1 is printed as a card payment with no amount received or change.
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
            ti_footer.Add(new ticket_footer
            {
                text = "Lo Atendio: " + new PersonasCRUD().encontrar_persona_id(oVenta.IdUsuario).Nombre
            });
            ticket_.footer_ticket = ti_footer;

            // With a card payment the ticket is printed twice; otherwise it is printed once.
            if (oVenta.PagoCon == -1)
            {
                ticket_.imprimir_ticket();
            }
            ticket_.imprimir_ticket();
        }
    }

    private void buscar_ticket(object sender, KeyEventArgs e)
    {
        // A search only runs when Enter is pressed and the box holds more than whitespace.
        if (e.Key != Key.Return || tb_buscar_ticket.Text.Trim().Equals(""))
        {
            return;
        }

        Modelo.Venta encontrada = ventasCRUD.consultar_ticket(tb_buscar_ticket.Text.Trim());
        if (encontrada != null)
        {
            // When no sale matches, nothing else changes, so the previously loaded ticket stays
            // current for printing.
            oVenta = encontrada;
            PersonasCRUD personasCRUD = new PersonasCRUD();
            Persona persona = personasCRUD.encontrar_persona_id(oVenta.IdUsuario);

            // The found sale is shown as a single-row list, this time with the customer fields
            // filled.
            List<VentaEstadistica> ventasWithUsers = new List<VentaEstadistica>
            {
                new VentaEstadistica
                {
                    IdVenta = oVenta.IdVenta,
                    TipoDocumento = oVenta.TipoDocumento,
                    NumeroDocumento = oVenta.NumeroDocumento,
                    IdUsuario = oVenta.IdUsuario,
                    nomUsuario = persona.Nombre,
                    DocumentoCliente = oVenta.DocumentoCliente,
                    NombreCliente = oVenta.NombreCliente,
                    TotalPagar = oVenta.TotalPagar,
                    PagoCon = oVenta.PagoCon,
                    Cambio = oVenta.Cambio,
                    FechaRegistro = oVenta.FechaRegistro
                }
            };

            dg_venta.ItemsSource = ventasWithUsers;
            limpiar_listas();

            // This local instance hides the ventasCRUD field for the rest of the method.
            VentasCRUD ventasCRUD = new VentasCRUD();
            oDetalleVenta = ventasCRUD.consultar_detalle_venta(oVenta.IdVenta);

            dg_ticket.ItemsSource = oDetalleVenta;
            total();
        }

        // The box is emptied whether or not a sale was found.
        tb_buscar_ticket.Text = "";
    }

    private void mostrar_cortes(object sender, RoutedEventArgs e)
    {
        CorteEstadistica corteEstadistica = new CorteEstadistica();
        // The dialog is modal, so the page waits until it is closed.
        corteEstadistica.ShowDialog();
    }

    private void LocaleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        string selectType = (string)LocaleCombo.SelectedValue;

        if (dp_fecha_fin.SelectedDate != null && dp_fecha_inicio.SelectedDate != null)
        {
            DateTime value1 = dp_fecha_inicio.SelectedDate!.Value;
            DateTime startDate = value1.Date;
            value1 = dp_fecha_fin.SelectedDate!.Value;
            // Same whole-day range as the date pickers: the end bound is the day after the end
            // date.
            DateTime endDate = value1.Date.AddDays(1.0);

            // The check is strict here, so an end date one day before the start produces no new
            // listing, and the grid keeps its previous rows.
            if (startDate < endDate)
            {
                listar_ventas(startDate, endDate, selectType);
            }
        }
        else
        {
            // With no dates chosen, the listing runs from midnight today up to the current moment.
            DateTime startDate = DateTime.Today;
            DateTime endDate = DateTime.Now;

            listar_ventas(startDate, endDate, selectType);
        }
    }
}
