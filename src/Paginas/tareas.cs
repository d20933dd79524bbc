/*
 * Builds a list of returned or wasted products for the user given to the constructor, and saves it
 * as a sale record with a negated total. A return is saved as "Devolucion" after an administrator
 * dialog, and a waste as "Merma" by users whose TipoPersona is 1. Saving adjusts stock for each
 * line and, for returns, prints a ticket. Products are added by typing a code and pressing Enter
 * or by picking one in a search window. Lines of the same product merge unless they are in box
 * mode, and inline panels edit a line's quantity or subtotal, with calcularTotal keeping the total
 * in step. The static pr is set by each code lookup and read by agregar, while fila is set when an
 * edit panel opens and read when Enter is pressed. After saving, or on Escape with an empty list,
 * habilitar_menus moves to the Precios page and re-enables the main menus.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;

namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para tareas.xaml
    /// </summary>
    public partial class tareas : Page
    {
        /// <summary>
        /// Used for product lookups by code and for the stock call made for each line when a return
        /// or waste is saved.
        /// </summary>
        ProductoCRUD productosCRUD = new ProductoCRUD();
        /// <summary>
        /// Static, so each new instance overwrites it for all of them; it is written as IdUsuario
        /// on every saved Venta.
        /// </summary>
        private static int _IdPersona;
        /// <summary>
        /// Static; holds the product from the latest code lookup in txt_codigoproducto_KD, which
        /// agregar and agregar_nuevo read, so a lookup must come first; a failed lookup leaves it
        /// null.
        /// </summary>
        private static Producto pr;
        /// <summary>
        /// Bound as the grid's ItemsSource in the constructor; because it is a plain List, each
        /// change is followed by dg_venta.Items.Refresh() for the grid to show it.
        /// </summary>
        List<ProductoTicket> prod_ticket = new List<ProductoTicket>();
        Print_Ticket ticket_ = new Punto_de_Venta.Print_Ticket();
        /// <summary>
        /// ti_item gets one entry per line in btndevolver_Click and is handed to the printer in
        /// campos_tiket; the other ticket lists here are filled only in campos_tiket.
        /// </summary>
        List<ticket_items> ti_item = new List<ticket_items>();
        List<ticket_header> ti_header = new List<ticket_header>();
        List<ticket_subheader> ti_subheader = new List<ticket_subheader>();
        List<ticket_footer> ti_footer = new List<ticket_footer>();
        List<ticket_total> ti_total = new List<ticket_total>();

        /// <summary>
        /// Row index recorded by cambiar_cantidad or cambiar_precio and read by enviar_cantidad or
        /// enviar_precio when Enter is pressed.
        /// </summary>
        int fila;

        /// <summary>
        /// Sum of line subtotals from calcularTotal; both save handlers negate it for TotalPagar.
        /// </summary>
        decimal total;
        private decimal Total { get; set; }

        PersonasCRUD personasCRUD = new PersonasCRUD();
        VentasCRUD ventasCRUD = new VentasCRUD();

        public tareas(int idpersona = 0)
        {
            InitializeComponent();
            _IdPersona = idpersona;
            // The waste button is made visible only when the person's TipoPersona is 1; otherwise
            // its visibility is left as it is.
            if (personasCRUD.encontrar_persona_id(idpersona).TipoPersona == 1)
            {
                btnMermar.Visibility = Visibility.Visible;
            }
            tb_cod_producto.Focus();
            dg_venta.ItemsSource = prod_ticket;
            // Both edit panels start hidden; cambiar_precio and cambiar_cantidad show them.
            gr_cambio_precio.Visibility = Visibility.Hidden;
            gr_cambio_cantidad.Visibility = Visibility.Hidden;



        }//tareas

        //deshabilitar y habilitar menús
        private void habilitar_menus()
        {
            // Navigates to the Precios page first, then enables each main menu item of the hosting
            // MainWindow; this is the exit path after saving and on Escape with an empty list.
            NavigationService.Navigate(new Paginas.Precios());
            ((MainWindow)Window.GetWindow(this)).menu_cliente.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_configuracion.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_estadisticas.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_ventas.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_inventario.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_precios.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_salir.IsEnabled = true;
            ((MainWindow)Window.GetWindow(this)).menu_usuarios.IsEnabled = true;
        }




        private void calcularTotal()
        {
            // Recomputes from zero on every call; subtotals 10.5 and 4 give 14.5, shown as
            // "$14.50" with the culture's decimal separator, so a comma culture shows "$14,50".
            total = 0;
            foreach (ProductoTicket item in prod_ticket)
            {
                total += item.Subtotal;
            }
            Total = total;
            tb_total.Text = "$" + Total.ToString("0.00", new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name));
        }

        private void agregar_nuevo(decimal loc_precio_venta, decimal subtotal)
        {
            // The new entry is a unit line (VentaCaja false) with Cantidad 1 and the given
            // subtotal; CantidadCaja is PiezaMayoreo truncated toward zero by Decimal.ToInt32, so
            // 12.9 becomes 12.
            prod_ticket.Add(new ProductoTicket()
            {
                IdProducto = pr.IdProducto,
                Codigo = pr.Codigo,
                Mayoreo = pr.Mayoreo,
                VentaCaja = false,
                NombreProducto = pr.Nombre,
                PrecioMayoreo = pr.PrecioMayoreo,
                PiezaMayoreo = pr.PiezaMayoreo,
                Cantidad = 1,
                CantidadCaja = Decimal.ToInt32(pr.PiezaMayoreo),
                PrecioCompra = pr.PrecioCompra,
                PrecioVenta = loc_precio_venta,
                Subtotal = subtotal
            });
        }

        public void agregar(decimal cantidad_decimal)
        {
            // pr is read before the "0" check, so a successful lookup must have set pr before this
            // method runs.
            decimal loc_precio_venta = pr.PrecioVenta;
            decimal subtotal = 0;
            int cuantos = prod_ticket.Count();
            // A code box holding "0" only shows a warning and leaves the list unchanged.
            if (tb_cod_producto.Text.Equals("0"))
            {
                MessageBoxCustom msg = new MessageBoxCustom("Debe seleccionar un producto primero", MessageType.Warning, MessageButtons.Ok);
                msg.ShowDialog();
            }
            else
            {
                if (cuantos > 0)
                {
                    // Merging only targets a unit line of the same product; box lines are never
                    // merged, so scanning a product whose only line is in box mode adds a separate
                    // unit line.
                    if (prod_ticket.Any(ProductoTicket => ProductoTicket.IdProducto == pr.IdProducto && ProductoTicket.VentaCaja == false))
                    {
                        ProductoTicket xy = prod_ticket.Where(ProductoTicket => ProductoTicket.IdProducto == pr.IdProducto && ProductoTicket.VentaCaja == false).ToList().ElementAt(0);
                        // Quantity and subtotal grow at the line's stored PrecioVenta: a line with
                        // Cantidad 2 and PrecioVenta 15 becomes Cantidad 3 with 15 more in
                        // Subtotal when 1 is added.
                        xy.Cantidad += cantidad_decimal;
                        xy.Subtotal += (cantidad_decimal) * xy.PrecioVenta;



                    }
                    else
                    {
                        subtotal = cantidad_decimal * loc_precio_venta;
                        agregar_nuevo(loc_precio_venta, subtotal);
                    }
                }
                else
                {

                    // With an empty list the product is always added as a new line.
                    subtotal = cantidad_decimal * loc_precio_venta;
                    agregar_nuevo(loc_precio_venta, subtotal);
                }
                // After the grid refresh and total recalculation, the code box is cleared and
                // focused so the next code can be scanned straight away.
                dg_venta.Items.Refresh();
                calcularTotal();
                tb_cod_producto.Text = "";
                tb_cod_producto.Focus();
            }




        }

        //validar_textbox
        private bool txt_codigoproducto_KD()
        {
            // The code is trimmed before the lookup, and the result replaces pr even when it is
            // null.
            pr = productosCRUD.buscar_producto_codigo(tb_cod_producto.Text.Trim());

            if (pr != null)
            {
                return true;
            }
            return false;
        }
        private void txtcodigoproducto_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter acts; a blank or whitespace code is ignored without a message.
            if (e.Key == Key.Return)
            {
                if (!tb_cod_producto.Text.Trim().Equals(""))
                {
                    if (txt_codigoproducto_KD())
                    {
                        // Each Enter adds one unit, and repeating a code merges into the product's
                        // existing unit line through agregar.
                        agregar(1);
                        calcularTotal();
                    }
                    else
                    {
                        MessageBoxCustom msg = new MessageBoxCustom("¡Producto no registrado!", MessageType.Error, MessageButtons.Ok);
                        msg.ShowDialog();
                    }
                }



            }
        }

        private void num_val_tb(object sender, TextCompositionEventArgs e)
        {
            // The pattern matches any run of characters other than digits, comma and dot; Handled
            // set to true blocks that input, so both separators pass with no limit on how many are
            // typed.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9,.]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void click_buscar_prod(object sender, RoutedEventArgs e)
        {
            // The search window is modal, so codigo is read only after it closes; null means
            // nothing was chosen.
            var producto_ventana_ = new producto_ventana();
            producto_ventana_.ShowDialog();
            if (producto_ventana_.codigo != null)
            {
                // The chosen code is placed in the code box so agregar's "0" check and its later
                // clearing work on it, then it is looked up and added as one unit.
                tb_cod_producto.Text = producto_ventana_.codigo;
                txt_codigoproducto_KD();
                agregar(1);
            }
            else
            {
                tb_cod_producto.Focus();
            }

        }

        /// <summary>
        /// Returns the next sequence number for the date: 0 when the day has no document yet, the
        /// last number plus 1 otherwise, and -1 when the part after the date does not parse as an
        /// int.
        /// </summary>
        private int GetTicketNumberForDate(DateTime currentDate)
        {
            string lastDocumentNumber;
            using (var Context = new PostgresSQLContext())
            {
                // Document numbers are the date as ddMMyyyy followed by a sequence, so this prefix
                // filter selects that day's records of every type.
                string formattedDate = currentDate.ToString("ddMMyyyy"); // Date portion

                // Find the last document with the date portion
                lastDocumentNumber = Context.Ventas
                    .Where(v => v.NumeroDocumento.StartsWith(formattedDate))
                    .Max(v => v.NumeroDocumento);

                // When no document matches, Max yields null, which this check turns into 0.
                if (string.IsNullOrEmpty(lastDocumentNumber))
                {
                    // No sales found, start a new sequence
                    return 0;
                }

                // Extract the sequential number from the last document number
                string sequentialNumber = lastDocumentNumber.Substring(formattedDate.Length);

                // Example: a last number made of the date followed by "0007" leaves the suffix
                // "0007", which parses as 7, so 8 is returned.
                if (int.TryParse(sequentialNumber, out int lastNumber))
                {
                    // Increment the sequential number for the new sale
                    return lastNumber + 1;
                }
            }

            // Failed to parse, return an error code
            return -1;
        }


        //Seccion para procesar merma
        private void btnMermar_Click(object sender, RoutedEventArgs e)
        {
            //añade una venta y sus detalles en en la base
            if (prod_ticket.Count > 0)
            {
                // The waste record stores the negated total, so a total of 14.5 is saved as
                // TotalPagar -14.5, with no payment and no change.
                Venta objventa = new Venta()
                {
                    TipoDocumento = "Merma",
                    IdUsuario = _IdPersona,
                    DocumentoCliente = "",
                    NombreCliente = "mostrador",
                    TotalPagar = -total,
                    PagoCon = 0,
                    Cambio = 0
                };
                DateTime currentDate = DateTime.Now;
                int ticketNumber = GetTicketNumberForDate(currentDate);
                // The sequence is padded to four digits with D4 and appended to the date, so 0
                // gives "0000" and 8 gives "0008".
                string ticketNumberString = currentDate.ToString("ddMMyyyy") + ticketNumber.ToString("D4");

                objventa.NumeroDocumento = ticketNumberString;//se asinga ultimo numero de venta correlativo a el documento
                objventa.FechaRegistro = DateTime.Now;
                // The id returned here links every detail row to this record.
                int idventageneradaResultado = ventasCRUD.agregar(objventa);

                bool detalleventaagregadoResultado = false;

                List<DetalleVenta> detalleVenta = new List<DetalleVenta>();
                foreach (ProductoTicket item in prod_ticket)
                {
                    DetalleVenta objdetalleventa = new DetalleVenta();



                    // Box lines send Cantidad times PiezaMayoreo units to control_stock, so 2
                    // boxes of 12 pieces send 24, and they record PrecioMayoreo; unit lines send
                    // Cantidad and record PrecioVenta.
                    if (item.VentaCaja)
                    {
                        productosCRUD.control_stock(item.IdProducto, item.Cantidad * item.PiezaMayoreo);

                        objdetalleventa = new DetalleVenta
                        {

                            IdVenta = idventageneradaResultado,
                            Producto = item.IdProducto,
                            Cantidad = item.Cantidad,
                            VentaCaja = item.VentaCaja,
                            PrecioVenta = item.PrecioMayoreo,
                            SubTotal = -item.Subtotal
                        };
                    }
                    else
                    {
                        productosCRUD.control_stock(item.IdProducto, item.Cantidad);
                        objdetalleventa = new DetalleVenta
                        {
                            IdVenta = idventageneradaResultado,
                            Producto = item.IdProducto,
                            Cantidad = item.Cantidad,
                            VentaCaja = item.VentaCaja,
                            PrecioVenta = item.PrecioVenta,
                            SubTotal = -item.Subtotal

                        };

                    }
                    // Each detail carries the line's negated subtotal and its own timestamp, taken
                    // as it is inserted.
                    objdetalleventa.FechaRegistro = DateTime.Now;
                    detalleventaagregadoResultado = ventasCRUD.agregar_detalles_venta(objdetalleventa);
                    //aquí en vez de imprimir ticket se guarda en BD

                }//fin de foreach
                // No ticket is printed for waste; once every line is stored the page leaves
                // through habilitar_menus.
                habilitar_menus();
            }//fin de if

        }//fin del método para presionar el botón


        //Seccion de devoluciones;
        private void btndevolver_Click(object sender, RoutedEventArgs e)
        {
            //añade una venta y sus detalles en en la base
            if (prod_ticket.Count > 0)
            {
                // relogueo para hacer devolucion
                bool autorizado = true;
                // The modal dialog must leave autorizado true before anything is saved; any other
                // result only shows the invalid-password message.
                AutorizacionAdministrador autorizacion = new AutorizacionAdministrador();
                autorizacion.ShowDialog();

                if (autorizacion.autorizado == true)
                {
                    Venta objventa = new Venta()
                    {
                        TipoDocumento = "Devolucion",
                        IdUsuario = _IdPersona,
                        DocumentoCliente = "",
                        NombreCliente = "mostrador",
                        TotalPagar = -total,
                        PagoCon = 0,
                        Cambio = 0
                    };
                    DateTime currentDate = DateTime.Now;
                    int ticketNumber = GetTicketNumberForDate(currentDate);
                    // Numbered with the same daily sequence as waste, since GetTicketNumberForDate
                    // counts every record whose document number starts with the date.
                    string ticketNumberString = currentDate.ToString("ddMMyyyy") + ticketNumber.ToString("D4");

                    objventa.NumeroDocumento = ticketNumberString;//se asinga ultimo numero de venta correlativo a el documento
                    objventa.FechaRegistro = DateTime.Now;
                    int idventageneradaResultado = ventasCRUD.agregar(objventa);

                    bool detalleventaagregadoResultado = false;

                    List<DetalleVenta> detalleVenta = new List<DetalleVenta>();
                    foreach (ProductoTicket item in prod_ticket)
                    {
                        DetalleVenta objdetalleventa = new DetalleVenta();



                        // Same stock and price rules as the waste path, but these details also
                        // record CantidadCaja and PrecioCompra.
                        if (item.VentaCaja)
                        {
                            productosCRUD.control_stock(item.IdProducto, item.Cantidad * item.PiezaMayoreo);

                            objdetalleventa = new DetalleVenta
                            {

                                IdVenta = idventageneradaResultado,
                                Producto = item.IdProducto,
                                Cantidad = item.Cantidad,
                                CantidadCaja = item.CantidadCaja,
                                PrecioCompra = item.PrecioCompra,
                                VentaCaja = item.VentaCaja,
                                PrecioVenta = item.PrecioMayoreo,
                                SubTotal = -item.Subtotal
                            };
                        }
                        else
                        {
                            productosCRUD.control_stock(item.IdProducto, item.Cantidad);
                            objdetalleventa = new DetalleVenta
                            {
                                IdVenta = idventageneradaResultado,
                                Producto = item.IdProducto,
                                Cantidad = item.Cantidad,
                                CantidadCaja = item.CantidadCaja,
                                VentaCaja = item.VentaCaja,
                                PrecioCompra = item.PrecioCompra,
                                PrecioVenta = item.PrecioVenta,
                                SubTotal = -item.Subtotal

                            };

                        }
                        objdetalleventa.FechaRegistro = DateTime.Now;

                        detalleventaagregadoResultado = ventasCRUD.agregar_detalles_venta(objdetalleventa);
                        // Each line is also queued for the printed ticket, with its subtotal as
                        // positive text.
                        ti_item.Add(new ticket_items() { Cantidad = item.Cantidad.ToString(), Nombre = item.NombreProducto, Total = item.Subtotal.ToString(), VentaCaja = item.VentaCaja });

                    }//fin de foreach
                    //id de venta y id de detalle
                    if(detalleventaagregadoResultado && idventageneradaResultado != 0)
                    {
                        campos_tiket(idventageneradaResultado, ticketNumberString);
                    }
                    // The page is left whether or not the ticket was printed.
                    habilitar_menus();

                }//fin de if si la autorización fue válida
                else
                {
                    var messageBoxCustom = new MessageBoxCustom("Contraseña invalida", MessageType.Warning, MessageButtons.Ok);
                    messageBoxCustom.ShowDialog();
                }

            }//fin de if

        }//fin del método para presionar el botón

        private void cancelar_devoluciones(object sender, KeyEventArgs e)
        {
            // Escape with pending lines only warns, so this way out works only once the list is
            // empty.
            if (e.Key == Key.Escape)
            {
                if (prod_ticket.Count > 0)
                {
                    var messageBoxCustom = new MessageBoxCustom("     Cacele todas las " + Environment.NewLine + " devoluciones en proceso", MessageType.Warning, MessageButtons.Ok);
                    messageBoxCustom.ShowDialog();
                }
                else
                {
                    habilitar_menus();
                }
            }
        }

        private void devolver_bd(ProductoTicket prod_ticket)
        {
        }

        private void btncancelar(object sender, RoutedEventArgs e)
        {
            var messageBoxCustom = new MessageBoxCustom("¿Cancelar devoluciones?", MessageType.Confirmation, MessageButtons.YesNo);
            // ShowDialog returns a nullable bool whose Value is read directly; answering yes
            // passes each line to devolver_bd and then empties the list.
            if (messageBoxCustom.ShowDialog().Value)
            {
                foreach (ProductoTicket item in prod_ticket)
                {
                    devolver_bd(item);
                }
                prod_ticket.Clear();
                dg_venta.Items.Refresh();
            }
        }

        /// <summary>
        /// Climbs the visual tree one parent at a time until a node of the requested type is
        /// reached; if the root is passed without a match it returns null.
        /// </summary>
        private TargetType GetParent<TargetType>(DependencyObject o) where TargetType : DependencyObject
        {
            if (o == null || o is TargetType)
                return (TargetType)o;
            return GetParent<TargetType>(VisualTreeHelper.GetParent(o));
        }

        private void cambiar_cantidad(object sender, RoutedEventArgs e)
        {
            // sender must be a DataGridCell; the index of its row's item in the grid becomes fila.
            var row = GetParent<DataGridRow>((DataGridCell)sender);
            // you can now use the row object to do what you want
            fila = dg_venta.Items.IndexOf(row.Item);

            // Disabling the left panel and the grid keeps fila pointing at the same line until
            // Enter closes the panel.
            gr_izq.IsEnabled = false;
            dg_venta.IsEnabled = false;

            gr_cambio_cantidad.Visibility = Visibility.Visible;
            tb_actualiza_cantidad.Focus();
        }

        private void enviar_cantidad(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (decimal.TryParse(tb_actualiza_cantidad.Text, out decimal nueva_cantidad))
                {
                    // cant is the difference between the entered quantity and the current one, and
                    // a difference of zero skips the refresh. The text is parsed with the current
                    // culture, and text that does not parse, such as "." alone, changes nothing.
                    decimal cant = (nueva_cantidad - prod_ticket.ElementAt(fila).Cantidad);

                    if (cant != 0)
                    {
                        prod_ticket.ElementAt(fila).Cantidad += cant;

                        // Example: moving a unit line from 3 to 5 at PrecioVenta 12 gives cant 2
                        // and Subtotal 60; box lines multiply by PrecioMayoreo instead.
                        if (prod_ticket.ElementAt(fila).VentaCaja == true)
                        {
                            prod_ticket.ElementAt(fila).Subtotal = prod_ticket.ElementAt(fila).Cantidad * prod_ticket.ElementAt(fila).PrecioMayoreo;
                        }
                        else
                        {
                            prod_ticket.ElementAt(fila).Subtotal = prod_ticket.ElementAt(fila).Cantidad * prod_ticket.ElementAt(fila).PrecioVenta;
                        }

                        dg_venta.Items.Refresh();
                        calcularTotal();
                    }
                }
                // Whether or not the text parsed, the panel closes, the controls are re-enabled
                // and the box is cleared for the next edit.
                gr_cambio_cantidad.Visibility = Visibility.Hidden;
                gr_izq.IsEnabled = true;
                dg_venta.IsEnabled = true;
                tb_cod_producto.Focus();
                tb_actualiza_cantidad.Text = "";


            }
        }

        private void cambiar_precio(object sender, RoutedEventArgs e)
        {
            // Same row lookup and locking as cambiar_cantidad, but it opens the price panel read
            // by enviar_precio.
            var row = GetParent<DataGridRow>((DataGridCell)sender);
            // you can now use the row object to do what you want
            fila = dg_venta.Items.IndexOf(row.Item);

            gr_izq.IsEnabled = false;
            dg_venta.IsEnabled = false;

            gr_cambio_precio.Visibility = Visibility.Visible;
            tb_actualiza_precio.Focus();
        }

        private void enviar_precio(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (decimal.TryParse(tb_actualiza_precio.Text, out decimal nuevo_precio))
                {
                    prod_ticket.ElementAt(fila).Subtotal = nuevo_precio;
                    dg_venta.Items.Refresh();
                    calcularTotal();
                }
                gr_cambio_precio.Visibility = Visibility.Hidden;
                gr_izq.IsEnabled = true;
                dg_venta.IsEnabled = true;
                tb_cod_producto.Focus();
                tb_actualiza_precio.Text = "";
            }
        }

        private void cambiar_mayoreo(object sender, RoutedEventArgs e)
        {
            //aqui buscamos el producto que se cambio en el datagrid por venta por caja
            var toggleButton = sender as System.Windows.Controls.Primitives.ToggleButton;

            //si el botón es diferente a null, hacemos pruebas de los valores para saber qué botón se oprimió
            if (toggleButton != null)
            {
                // The toggle's DataContext is the row's ProductoTicket, so its grid index locates
                // the same entry in prod_ticket.
                object item_enc = toggleButton.DataContext;
                int row = dg_venta.Items.IndexOf(item_enc);

                // Both directions reset Cantidad to 1; checked prices the line at PrecioMayoreo,
                // so one box at 100 gives Subtotal 100, and unchecked prices it at PrecioVenta.
                if (toggleButton.IsChecked == true)
                {
                    prod_ticket.ElementAt(row).VentaCaja = true;
                    prod_ticket.ElementAt(row).Cantidad = 1;
                    prod_ticket.ElementAt(row).Subtotal = prod_ticket.ElementAt(row).Cantidad * prod_ticket.ElementAt(row).PrecioMayoreo;
                }
                else
                {
                    prod_ticket.ElementAt(row).VentaCaja = false;
                    prod_ticket.ElementAt(row).Cantidad = 1;
                    prod_ticket.ElementAt(row).Subtotal = prod_ticket.ElementAt(row).Cantidad * prod_ticket.ElementAt(row).PrecioVenta;
                }
                dg_venta.Items.Refresh();
                calcularTotal();
                tb_cod_producto.Focus();
            }

        }
        private void num_val_dinero(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // starts_with_letter holds whether the text already begins with '-'.
            bool dotExists = textBox.Text.Contains(".");
            bool starts_with_letter = textBox.Text.StartsWith("-");

            // A minus is accepted only at caret position 0 and only when none is present, so
            // typing "-" after "5" is blocked.
            if (e.Text == "-")
            {
                // Allow minus sign
                e.Handled = starts_with_letter || (textBox.CaretIndex != 0);
            }
            else
            {
                System.Text.RegularExpressions.Regex regex;
                // Once a dot is present only digits pass, so at most one dot can be typed; commas
                // are always blocked here.
                if (dotExists)
                {
                    regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
                }
                else
                {
                    regex = new System.Text.RegularExpressions.Regex("[^0-9.]+");
                }
                e.Handled = regex.IsMatch(e.Text);
            }
        }

        /// <summary>
        /// Builds and prints the return ticket from the saved record, the ti_item entries queued by
        /// btndevolver_Click and the on-screen total.
        /// </summary>
        private void campos_tiket(int ID, string numeroDocumento)
        {
            //hacer revisión y traer datos de venta y detalleventa de la base
            Venta objventa = ventasCRUD.consultar(ID);
            // If the lookup by id finds nothing, the record is looked up again by its document
            // number.
            if(objventa == null)
            {
                objventa = ventasCRUD.consultar_ticket(numeroDocumento);
            }
            // A default Persona is kept when no record is found, and the footer uses its Nombre.
            Persona objPersonaOtraVenta = new Persona();
            if (objventa != null)
                objPersonaOtraVenta = personasCRUD.encontrar_persona_id(objventa.IdUsuario);

            //header 
            ti_header.Add(new ticket_header()
            {
                txt_1 = "--DEVOLUCION--"
            });
            // The header is the title line followed by a blank line.
            ti_header.Add(new ticket_header()
            {
                txt_1 = ""
            });
            ticket_.header_ticket = ti_header;

            //subheader ticket
            ti_subheader.Add(new ticket_subheader()
            {
                txt_1 = "TICKET #" + objventa.NumeroDocumento
            });
            ticket_.subheader_ticket = ti_subheader;

            //productos devueltos
            ticket_.items_ticket = ti_item;

            //total 
            ti_total.Add(new ticket_total()
            {
                texto = "",
                cantidad = ""
            });

            // The amount is the text of tb_total, which already includes "$", printed after the
            // "TOTAL : -" label; the blank entries around it pad the ticket.
            ti_total.Add(new ticket_total()
            {
                texto = "TOTAL : -",
                cantidad = tb_total.Text
            });

            ti_total.Add(new ticket_total()
            {
                texto = "",
                cantidad = "",

            });
            ti_total.Add(new ticket_total()
            {
                texto = "",
                cantidad =""
            });

            ticket_.total_ticket = ti_total;


            // The footer names the person whose id was saved as IdUsuario on the record.
            ti_footer.Add(new ticket_footer()
            {
                text = "TURNO:" + objPersonaOtraVenta.Nombre
            });

            //footer ticket
            ticket_.footer_ticket = ti_footer;

            // Printing comes last, after every part of the ticket has been assigned to ticket_.
            ticket_.imprimir_ticket();
        }//fin de campos_tiket

    }//fin de clase



}//fin de namespace
