/*
 * Runs a point-of-sale page where products are scanned or picked into a grid, the total and change
 * are kept up to date, and the finished sale is saved and printed. A product code is looked up
 * into the static pr field, and agregar then either adds a new line or raises the quantity of the
 * matching unit-priced line. Every edit path recomputes line subtotals and then calls
 * calcularTotal. When the sale is finished, terminar_venta writes one Venta plus one DetalleVenta
 * per line, lowers stock, and builds the receipt through campos_tiket. Removing a line records a
 * separate "Cancelacion" sale, and a payment text of "-1" marks a card payment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Punto_de_Venta.Modelo;
using Punto_de_Venta.Logica;
using System.Text.RegularExpressions;
using System.IO.Ports;
using Punto_de_Venta.Paginas;
using MaterialDesignThemes.Wpf;
using System.Globalization;
namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para ventas.xaml
    /// </summary>
    public partial class ventas : Page
    {
        /// <summary>
        /// Index of the grid row being edited. cambiar_cantidad or cambiar_precio sets it before
        /// the edit panel opens, and enviar_cantidad or enviar_precio reads it when Enter is
        /// pressed.
        /// </summary>
        private int fila;
        /// <summary>
        /// Static, so it is shared by every instance of the page, and each new page overwrites it.
        /// It is saved as IdUsuario on every sale and cancellation record.
        /// </summary>
        static int _IdPersona;
        public List<ProductoTicket> prod_ticket { get; set; } = new List<ProductoTicket>();
        /// <summary>
        /// Static product from the last code lookup, and null when the last code was not found.
        /// agregar and agregar_nuevo read it, so txt_codigoproducto_KD must succeed before them.
        /// </summary>
        static Producto pr;
        /// <summary>
        /// Sum of all line subtotals. Only calcularTotal writes it.
        /// </summary>
        private decimal Total { get; set; }
        /// <summary>
        /// Payment minus Total. A negative value stops terminar_venta before anything is saved.
        /// </summary>
        private decimal Cambio { get; set; }
        Print_Ticket ticket_ = new Print_Ticket();
        /// <summary>
        /// These receipt lists are only appended to in this page. campos_tiket and terminar_venta
        /// fill them, and they are assigned to ticket_ before printing.
        /// </summary>
        private List<ticket_items> ti_item = new List<ticket_items>();
        private List<ticket_header> ti_header = new List<ticket_header>();
        private List<ticket_subheader> ti_subheader = new List<ticket_subheader>();
        private List<ticket_footer> ti_footer = new List<ticket_footer>();
        private List<ticket_total> ti_total = new List<ticket_total>();
        /// <summary>
        /// Stays "mostrador" until a client is picked in mostrar_clientes. It is saved as
        /// DocumentoCliente.
        /// </summary>
        private string RFC = "mostrador";
        private ProductoCRUD productosCRUD = new ProductoCRUD();
        private VentasCRUD ventasCRUD = new VentasCRUD();
        private PersonasCRUD personasCRUD = new PersonasCRUD();
        /// <summary>
        /// idpersona defaults to 0. The grid is bound to a plain List that sends no change notices,
        /// so every change to prod_ticket is followed by dg_venta.Items.Refresh().
        /// </summary>
        public ventas(int idpersona = 0)
        {
            InitializeComponent();
            _IdPersona = idpersona;
            tb_cod_producto.Focus();
            dg_venta.ItemsSource = prod_ticket;
            gr_cambio_precio.Visibility = Visibility.Collapsed;
            gr_cambio_cantidad.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Does nothing unless Total is above zero and the payment box holds something other than
        /// "" or the card marker "-1". In those cases Cambio keeps its previous value.
        /// </summary>
        private void calcular_cambio()
        {
            if (((Total > 0) & tb_pago.Text.Equals("") == false))
            {
                if (tb_pago.Text.Equals("-1") == false)
                {
                    try
                    {
                        // Parsed with the current culture. For example, Total 87.50 and payment
                        // "100" give Cambio 12.50, shown as "$12.50".
                        Cambio = Convert.ToDecimal(tb_pago.Text.Trim(), new CultureInfo(CultureInfo.CurrentCulture.Name)) - Total;
                        tb_cambio.Text = "$" + Cambio.ToString("0.00", new CultureInfo(CultureInfo.CurrentCulture.Name));
                    }
                    catch
                    {
                        // On text that does not parse, Cambio becomes -Total. That is negative
                        // because Total is above zero here, so terminar_venta stops.
                        Cambio = -Total;
                        new MessageBoxCustom("Error en el metodo de pago", MessageType.Error, MessageButtons.Ok).ShowDialog();

                    }
                }
            }
        }
        /// <summary>
        /// Builds a new unit-priced line (VentaCaja false) from pr with Cantidad 1 and CantidadCaja
        /// set to the box piece count. The caller supplies the price and subtotal.
        /// </summary>
        private void agregar_nuevo(decimal loc_precio_venta, decimal subtotal)
        {
            prod_ticket.Add(new ProductoTicket() { IdProducto = pr.IdProducto, Codigo = pr.Codigo, Mayoreo = pr.Mayoreo, VentaCaja = false, NombreProducto = pr.Nombre, PrecioMayoreo = pr.PrecioMayoreo, PiezaMayoreo = pr.PiezaMayoreo, Cantidad = 1, CantidadCaja = pr.PiezaMayoreo, PrecioCompra = pr.PrecioCompra, PrecioVenta = loc_precio_venta, Subtotal = subtotal });
        }
        /// <summary>
        /// Adds cantidad_decimal units of pr to the ticket, then refreshes the grid, recomputes the
        /// total, and clears and refocuses the code box for the next scan.
        /// </summary>
        public void agregar(decimal cantidad_decimal)
        {
            decimal loc_precio_venta = pr.PrecioVenta;
            decimal subtotal = 0;
            int cant = prod_ticket.Count();
            // A code box holding "0" counts as no selected product. Nothing is added in that case.
            if (tb_cod_producto.Text.Equals("0") == true)
            {
                new MessageBoxCustom("Debe seleccionar un producto primero", MessageType.Warning, MessageButtons.Ok).ShowDialog();
            }
            else
            {
                if (cant > 0)
                {
                    // Only a unit-priced line of the same product is merged. If that product
                    // exists only as a box line, a separate unit line is added.
                    if (prod_ticket.Any(ProductoTicket => ProductoTicket.IdProducto == pr.IdProducto && ProductoTicket.VentaCaja == false) == true)
                    {
                        ProductoTicket datos_cantidad = prod_ticket.Where(ProductoTicket => ProductoTicket.IdProducto == pr.IdProducto && ProductoTicket.VentaCaja == false).ToList().ElementAt(0);
                        try
                        {
                            datos_cantidad.Cantidad += cantidad_decimal;
                            // The subtotal grows from its current value rather than being
                            // recomputed. For example, 2 × 15.00 = 30.00 plus one unit gives
                            // Cantidad 3 and Subtotal 45.00. A subtotal overridden through
                            // enviar_precio keeps its override and gets the unit price added on
                            // top.
                            datos_cantidad.Subtotal = datos_cantidad.Subtotal + (cantidad_decimal * datos_cantidad.PrecioVenta);
                        }
                        catch
                        {
                            // Decimal arithmetic that overflows throws and lands here. The line's
                            // price and the quantity it would have reached are appended to
                            // log.txt.
                            new MessageBoxCustom("Revise la cantidad en su inventario", MessageType.Warning, MessageButtons.Ok).ShowDialog();

                            File.AppendAllText("log.txt", "________________________________" + Environment.NewLine +
                            "Revise inventario caso 1 : "+Environment.NewLine +
                            "Precio: "+ datos_cantidad.PrecioVenta.ToString() + Environment.NewLine + "Cantidad: " + (datos_cantidad.Cantidad+ cantidad_decimal).ToString() + Environment.NewLine +
                            "ID: " + pr.IdProducto.ToString() + " Cantidad : ");
                        }
                    }
                    else
                    {
                        // The product is not yet a unit line on the ticket, so a new line is
                        // started at the catalog price.
                        subtotal = cantidad_decimal * loc_precio_venta;
                        agregar_nuevo(loc_precio_venta, subtotal);
                    }
                }
                else
                {
                    // With an empty ticket there is nothing to merge with, so the first line is
                    // always new.
                    subtotal = cantidad_decimal * loc_precio_venta;
                    agregar_nuevo(loc_precio_venta, subtotal);
                }
                dg_venta.Items.Refresh();
                calcularTotal();
                tb_cod_producto.Text = "";
                tb_cod_producto.Focus();
            }
        }
        /// <summary>
        /// Sums every line's Subtotal. An empty ticket gives 0 and shows "$0.00".
        /// </summary>
        private void calcularTotal()
        {
            decimal suma = 0;
            foreach (var detalle in prod_ticket)
            {
                suma += detalle.Subtotal;
            }
            Total = suma;
            tb_total.Text = "$" + Total.ToString("0.00", new CultureInfo(CultureInfo.CurrentCulture.Name));
        }
        /// <summary>
        /// Walks up the visual tree until it reaches an element of TargetType, for example from a
        /// button inside a cell up to its DataGridRow. It returns null when the root is passed
        /// without a match.
        /// </summary>
        private TargetType GetParent<TargetType>(DependencyObject o) where TargetType : DependencyObject
        {
            if (o == null || o is TargetType)
            {
                return (TargetType)o;
            }

            return GetParent<TargetType>(VisualTreeHelper.GetParent(o));
        }
        /// <summary>
        /// Permite solo numeros
        /// </summary> 
        private void num_val_numero(object sender, TextCompositionEventArgs e)
        {
            // Input rejected here is never inserted. Once the box already contains a period,
            // another period is rejected, so at most one decimal point can be typed.
            TextBox _sender = (TextBox)sender;
            Regex regex = _sender.Text.Contains(".") ? new Regex("[^0-9]+") : new Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        /// <summary>
        /// Para montos
        /// </summary>
        private void num_val_dinero(object sender, TextCompositionEventArgs e)
        {
            // Same as num_val_numero, and it also accepts one leading minus sign.
            TextBox _sender = (TextBox)sender;
            bool containsPeriod = _sender.Text.Contains(".");
            bool startsWithHyphen = _sender.Text.StartsWith("-");

            if (e.Text == "-")
            {
                // Allow the '-' only if it's not already there and it's at the beginning
                e.Handled = startsWithHyphen || (_sender.CaretIndex != 0);
            }
            else
            {
                // If a period is already present, only allow digits
                // Otherwise, allow digits and one period anywhere, including the start
                Regex regex = containsPeriod ? new Regex("[^0-9]+") : new Regex("[^0-9.]+");
                e.Handled = regex.IsMatch(e.Text);
            }
        }
        private void Arqueo(object sender, RoutedEventArgs e)
        {
        }
        private bool txt_codigoproducto_KD()
        {
            // Overwrites the shared pr with the lookup result, including null when the trimmed
            // code is unknown.
            pr = productosCRUD.buscar_producto_codigo(tb_cod_producto.Text.Trim());
            if (pr != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        //Mostrar codigo del producto al buscar
        private void txtcodigoproducto_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (tb_cod_producto.Text.Trim().Equals("") == false)
                {
                    // A known code adds one unit and recomputes the change, so a payment already
                    // typed stays consistent with the new total.
                    if (txt_codigoproducto_KD())
                    {
                        agregar(1);
                        calcular_cambio();
                    }
                    else
                    {
                        new MessageBoxCustom("¡Producto no registrado!", MessageType.Error, MessageButtons.Ok).ShowDialog();
                        // Moving focus away and back raises tb_cod_producto_GotFocus, which clears
                        // the unknown code from the box.
                        tb_pago.Focus();
                        tb_cod_producto.Focus();
                    }
                }
            }

            //Cuando aprieten F6, F7 o F8 se envia a la caja para pago
            if (e.Key == Key.F6 || e.Key == Key.F7 || e.Key == Key.F8)
            {
                // Any of F6, F7 or F8 jumps straight to the payment box, whatever the state of the
                // code box.
                tb_pago.Focus();
            }
        }
        private void Eliminar(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns bool?, so only an explicit true confirms the removal.
            bool? create = new MessageBoxCustom("¿Se eliminará este articulo?", MessageType.Warning, MessageButtons.YesNo).ShowDialog();
            if(create == true)
            {
                DataGridRow datagridrow = GetParent<DataGridRow>(sender as Button);
                // ItemsSource is prod_ticket itself, so a grid index is also a prod_ticket index.
                int datagridindex = dg_venta.Items.IndexOf(datagridrow.Item);
                // The cancellation record is written from the line before the line is removed and
                // the total is recomputed.
                CancelacionArticulo(prod_ticket.ElementAt(datagridindex));
                prod_ticket.RemoveAt(datagridindex);
                calcularTotal();
                dg_venta.Items.Refresh();
                tb_cod_producto.Focus();
            }
            
        }
        /// <summary>
        /// Set to true in terminar_venta when the payment is the card marker -1. campos_tiket then
        /// prints "PAGO CON TARJETA" instead of the received amount and change.
        /// </summary>
        bool Tarjeta { get; set; }
        private void toggleButton_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            // Verificar el estado del botón ToggleButton
            if (btn_tipo_documento.IsChecked.GetValueOrDefault() == true)
            {
                // Crear instancia de la ventana ChecadorEmergente
                ChecadorEmergente Chmerge = new ChecadorEmergente();
                // The window opens without blocking. Unchecking the button right after lets it act
                // like a push button.
                Chmerge.Show();
                btn_tipo_documento.IsChecked = false;
            }
        }
        private void cambiar_mayoreo(object sender, RoutedEventArgs e)
        {
            ToggleButton casilla = (sender as ToggleButton);
            if (casilla != null)
            {
                object valor = casilla.DataContext;
                // The checkbox's DataContext is the ProductoTicket in its row, so its grid index
                // addresses prod_ticket.
                int datagridindex = dg_venta.Items.IndexOf(valor);

                if (casilla.IsChecked == true)
                {
                    // Switching to box sale resets Cantidad to 1 and prices the line at
                    // PrecioMayoreo, for example 1 × 180.00 = 180.00.
                    prod_ticket.ElementAt(datagridindex).VentaCaja = true;
                    prod_ticket.ElementAt(datagridindex).Cantidad = 1;
                    prod_ticket.ElementAt(datagridindex).Subtotal = prod_ticket.ElementAt(datagridindex).Cantidad * prod_ticket.ElementAt(datagridindex).PrecioMayoreo;
                }
                else
                {
                    // Switching back to unit sale also resets Cantidad to 1 and prices the line at
                    // PrecioVenta, so any quantity entered before the switch is lost.
                    prod_ticket.ElementAt(datagridindex).VentaCaja = false;
                    prod_ticket.ElementAt(datagridindex).Cantidad = 1;
                    prod_ticket.ElementAt(datagridindex).Subtotal = prod_ticket.ElementAt(datagridindex).Cantidad * prod_ticket.ElementAt(datagridindex).PrecioVenta;
                }
                dg_venta.Items.Refresh();
                calcularTotal();
                tb_cod_producto.Focus();
            }

        }
        private void calcular_cambio(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in the payment box recomputes the change without finishing the sale.
                calcular_cambio();
            }
        }

        /// <summary>
        /// Sobrecarga de metodo para terinar ventas
        /// </summary>
        private void terminar_venta(object sender, KeyEventArgs e)
        {
            // Any of F9 to F12 finishes the sale.
            if (e.Key == Key.F9 || e.Key == Key.F10 || e.Key == Key.F11 || e.Key == Key.F12)
            {
                terminar_venta();
            }
        }

        //Limpiar  textbox al hacer click
        private void tb_cod_producto_GotFocus(object sender, RoutedEventArgs e)
        {
            // Every time the code box gets focus, it is cleared and id_producto is reset to "0".
            id_producto.Text = "0";
            tb_cod_producto.Text = ("");
        }
        
        private void tb_cod_producto_LostFocus(object sender, RoutedEventArgs e)
        {
            if (tb_cod_producto.Text.Trim().Equals("") == false)
            {
                // Only looks the product up so pr is ready. Nothing is added to the ticket on
                // leaving the box.
                txt_codigoproducto_KD();
            }
        }

        private void cambiar_cantidad (object sender, RoutedEventArgs e)
        {
            try
            {
                // If the cell is not inside a row, datagridrow is null and the next line throws.
                // The catch logs that to log.txt, and no panel opens.
                DataGridRow datagridrow = GetParent<DataGridRow>(sender as DataGridCell);
                fila = dg_venta.Items.IndexOf(datagridrow.Item);
                // Disabling both side panels keeps the user in the quantity box until Enter is
                // pressed.
                gr_izq.IsEnabled = false;
                gr_der.IsEnabled = false;
                gr_cambio_cantidad.Visibility = Visibility.Visible;
                tb_actualiza_cantidad.Focus();
            }
            catch (Exception err)
            {
                File.AppendAllText("log.txt", err.Message + Environment.NewLine + this.GetType().ToString() + Environment.NewLine);
            }
        }
        private void enviar_cantidad(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (decimal.TryParse(tb_actualiza_cantidad.Text, out decimal nueva_cantidad))
                {
                    // The typed value is the new total quantity, and only the difference is
                    // applied. For example, current 3 and typed 5 gives +2, ending at 5. Typing
                    // the current quantity, or text that does not parse, changes nothing.
                    decimal cantidad_n = nueva_cantidad - prod_ticket.ElementAt(fila).Cantidad;
                    if (cantidad_n!=0)
                    {
                        prod_ticket.ElementAt(fila).Cantidad += cantidad_n;
                        if (prod_ticket.ElementAt(fila).VentaCaja == true)
                        {
                            // A box line is priced per box and a unit line per unit. For example,
                            // 4 boxes at 180.00 give 720.00.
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
                // The panel closes on every Enter, whether or not the text parsed.
                gr_cambio_cantidad.Visibility = Visibility.Collapsed;
                gr_izq.IsEnabled = true;
                gr_der.IsEnabled = true;
                tb_cod_producto.Focus();
                tb_actualiza_cantidad.Text = "";
            }
        }

        private void cambiar_precio(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same row lookup and logging as cambiar_cantidad, but it opens the price panel.
                DataGridRow datagridrow = GetParent<DataGridRow>(sender as DataGridCell);
                fila = dg_venta.Items.IndexOf(datagridrow.Item);
                gr_izq.IsEnabled = false;
                gr_der.IsEnabled = false;
                gr_cambio_precio.Visibility = Visibility.Visible;
                tb_actualiza_precio.Focus();
            }
            catch(Exception err)
            {
                File.AppendAllText("log.txt", err.Message + Environment.NewLine + this.GetType().ToString() + Environment.NewLine);
            }
        }
        private void enviar_precio(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (decimal.TryParse(tb_actualiza_precio.Text, out decimal nuevo_precio))
                {
                    // The typed value replaces the line Subtotal, while PrecioVenta stays
                    // unchanged. For example, 3 × 10.00 = 30.00 overridden with 25 lowers the
                    // total by 5. A later quantity change recomputes from PrecioVenta and drops
                    // the override.
                    prod_ticket.ElementAt(fila).Subtotal = nuevo_precio;
                    dg_venta.Items.Refresh();
                    calcularTotal();
                }
                gr_cambio_precio.Visibility = Visibility.Collapsed;
                gr_izq.IsEnabled = true;
                gr_der.IsEnabled = true;
                tb_cod_producto.Focus();
                tb_actualiza_precio.Text = "";
            }
        }
        //Evento para mostrar lista de clientes y seleccionar alguno
        private void mostrar_clientes(object sender, RoutedEventArgs e)
        {
            // Modal, so the name and RFC are read only after the client window closes.
            clientes_ventana cv = new clientes_ventana();
            cv.ShowDialog();
            tb_nom_cliente.Text = cv.nombre_;
            RFC = cv.RFC_;
        }
        //Evento para mostrar lista de productos y seleccionar alguno
        private void click_buscar_prod(object sender, RoutedEventArgs e)
        {
            // This local pr hides the static product field. txt_codigoproducto_KD still fills the
            // static one from the code box.
            producto_ventana pr = new producto_ventana();
            pr.ShowDialog();
            if(pr.codigo != null)
            {
                tb_cod_producto.Text = pr.codigo;
                txt_codigoproducto_KD();
                // A code returned by the search window adds one unit, the same as scanning it.
                agregar(1);
            }
            else
            {
                tb_cod_producto.Focus();
            }

        }
        /// <summary>
        /// Builds and prints the receipt. The sale is found by id, or by document number if that
        /// lookup returns null, and the cashier name comes from the sale's IdUsuario.
        /// </summary>
        private void campos_tiket(int ID, string numeroDocumento)
        {
            Venta venta = ventasCRUD.consultar(ID);
            if(venta is null)
            {
                venta = ventasCRUD.consultar_ticket(numeroDocumento);
            }
            Persona persona_name = new Persona();
            if (venta != null)
                persona_name = personasCRUD.encontrar_persona_id(venta.IdUsuario);
            // Store name and address lines come from application settings, followed by a blank
            // line.
            ti_header.Add(new ticket_header() { txt_1 = Punto_de_Venta.Properties.Settings.Default.s_nombre_tienda });
            ti_header.Add(new ticket_header() { txt_1 = "EXPEDIDO EN:" });
            ti_header.Add(new ticket_header() { txt_1 = Punto_de_Venta.Properties.Settings.Default.s_num_calle });
            ti_header.Add(new ticket_header() { txt_1 = Punto_de_Venta.Properties.Settings.Default.s_col_cp });
            ti_header.Add(new ticket_header() { txt_1 = Punto_de_Venta.Properties.Settings.Default.s_cd_estado });
            ti_header.Add(new ticket_header() { txt_1 = Punto_de_Venta.Properties.Settings.Default.s_rfc });
            ti_header.Add(new ticket_header() { txt_1 = "" });
            ticket_.header_ticket = ti_header;
            ti_subheader.Add(new ticket_subheader() { txt_1 = "TICKET #" + venta.NumeroDocumento });
            ticket_.subheader_ticket = ti_subheader;
            ticket_.items_ticket = ti_item;
            ti_total.Add(new ticket_total() { texto = "", cantidad = "" });
            // Amounts are copied from the text boxes as displayed, so they keep the "$" and the
            // culture formatting used there.
            ti_total.Add(new ticket_total() { texto = "TOTAL : ", cantidad = tb_total.Text });
            ti_total.Add(new ticket_total() { texto = "", cantidad = "" });
            
            if (!Tarjeta)
            {
                ti_total.Add(new ticket_total() { texto = "RECIBIDO : $", cantidad = tb_pago.Text });
                ti_total.Add(new ticket_total() { texto = "CAMBIO : ", cantidad = tb_cambio.Text });
            }
            else
            {
                ti_total.Add(new ticket_total() { texto = "RECIBIDO: ", cantidad = "PAGO CON TARJETA" });
            }
            ti_total.Add(new ticket_total() { texto = "", cantidad = "" });
            ticket_.total_ticket = ti_total;
            ti_footer.Add(new ticket_footer() { text = Punto_de_Venta.Properties.Settings.Default.s_saludo });
            // If no sale was found, persona_name stays a new Persona, and its Nombre is printed as
            // it is.
            ti_footer.Add(new ticket_footer() { text = "Lo Atendio: "+persona_name.Nombre });
            ticket_.footer_ticket = ti_footer;
            ticket_.imprimir_ticket();
        }
        /// <summary>
        /// Returns the next daily counter for document numbers made of the date as ddMMyyyy plus
        /// four digits. The highest number with today's prefix is found by string comparison, which
        /// matches numeric order while suffixes stay four digits. For example, a last suffix of
        /// "0007" returns 8.
        /// </summary>
        private int GetTicketNumberForDate(DateTime currentDate)
        {
            using (var dbContext = new PostgresSQLContext())
            {
                string formattedDate = currentDate.ToString("ddMMyyyy");

                string lastTicketNumber = dbContext.Ventas
                    .Where(v => v.NumeroDocumento.StartsWith(formattedDate))
                    .Max(v => v.NumeroDocumento);

                if (string.IsNullOrEmpty(lastTicketNumber))
                {
                    // No document for the day yet, so the counter starts at 0.
                    return 0;
                }
                string suffix = lastTicketNumber.Substring(formattedDate.Length);

                if (int.TryParse(suffix, out int lastNumber))
                {
                    return lastNumber + 1;
                }
                // A suffix that is not an integer gives -1.
                return -1;
            }
        }
        private void CancelacionArticulo(ProductoTicket pr)
        {
            // The removed line is saved as a sale with TipoDocumento "Cancelacion", zero
            // TotalPagar and PagoCon, and the line subtotal stored in Cambio. Stock is not touched
            // here, because stock only drops when a sale is finished.
            Venta venta = new Venta() { TipoDocumento = "Cancelacion", IdUsuario = _IdPersona, DocumentoCliente = RFC, NombreCliente = tb_nom_cliente.Text.Trim(), TotalPagar = 0, PagoCon = 0, Cambio = pr.Subtotal };
            DateTime currentDateTime = DateTime.Now;
            // Cancellations and sales share one daily counter, since both use the same date
            // prefix.
            int ticketNumB = GetTicketNumberForDate(currentDateTime);
            string numeroDocumento = currentDateTime.ToString("ddMMyyyy") + ticketNumB.ToString("D4");
            venta.NumeroDocumento = numeroDocumento;
            venta.FechaRegistro = DateTime.Now;
            int id_venta = ventasCRUD.agregar(venta);
            bool ok_detalleventa = false;
            List<DetalleVenta> venta_detalle_list = new List<DetalleVenta>();
            // One detail row copies the removed line as it was, including its quantity and its
            // possibly overridden subtotal.
            DetalleVenta venta_detalle = new DetalleVenta() { IdVenta = id_venta, Producto = pr.IdProducto, Cantidad = pr.Cantidad, CantidadCaja = pr.CantidadCaja, VentaCaja = pr.VentaCaja, PrecioVenta = pr.PrecioVenta, PrecioCompra = pr.PrecioCompra, SubTotal = pr.Subtotal };
            venta_detalle.FechaRegistro = DateTime.Now;
            ok_detalleventa = ventasCRUD.agregar_detalles_venta(venta_detalle);
        }
        private void terminar_venta()
        {
            // Needs at least one line and a non-empty payment box. Otherwise the call does
            // nothing.
            if (prod_ticket.Count() > 0 && tb_pago.Text.Equals("") == false)
            {
                // The card marker "-1" together with a positive Cambio left over from an earlier
                // cash calculation asks the user to recalculate. cobroTarjeta sets Cambio to 0
                // first, so this does not fire there.
                if (tb_pago.Text.Equals("-1") && Cambio > 0)
                {
                    new MessageBoxCustom("¡Recalcule el cambio nuevamente!", MessageType.Warning, MessageButtons.Ok).ShowDialog();
                }
                else
                {
                    // A card payment skips the calculation inside calcular_cambio and keeps Cambio
                    // at 0. A short cash payment or unparseable text leaves Cambio negative and
                    // ends the call without saving.
                    calcular_cambio();
                    if (Cambio < 0)
                    {
                        return;
                    }
                    // The card marker "-1" is stored as PagoCon -1, and that is checked below.
                    Venta venta = new Venta() { TipoDocumento = "Venta", IdUsuario = _IdPersona, DocumentoCliente = RFC, NombreCliente = tb_nom_cliente.Text.Trim(), TotalPagar = Total, PagoCon = Convert.ToDecimal(tb_pago.Text, new CultureInfo(CultureInfo.CurrentCulture.Name)), Cambio = Cambio };
                    DateTime currentDateTime = DateTime.Now;
                    int ticketNum = GetTicketNumberForDate(currentDateTime);
                    string numeroDocumento = currentDateTime.ToString("ddMMyyyy") + ticketNum.ToString("D4");
                    venta.NumeroDocumento = numeroDocumento;
                    venta.FechaRegistro = DateTime.Now;

                    int id_venta = ventasCRUD.agregar(venta);
                    bool ok_detalleventa = true;
                    foreach (var pr in prod_ticket)
                    {
                        DetalleVenta detalleVenta = new DetalleVenta();
                        if (pr.VentaCaja)
                        {
                            // A box line lowers stock by boxes times pieces per box, for example 2
                            // × 12 = 24 pieces. A unit line lowers it by Cantidad.
                            productosCRUD.control_stock(pr.IdProducto, -(pr.Cantidad * pr.PiezaMayoreo));
                            // For box lines, the detail stores PrecioMayoreo as its sale price.
                            detalleVenta = new DetalleVenta() { IdVenta = id_venta, Producto = pr.IdProducto, Cantidad = pr.Cantidad, CantidadCaja = pr.CantidadCaja, VentaCaja = pr.VentaCaja, PrecioVenta = pr.PrecioMayoreo, PrecioCompra = pr.PrecioCompra, SubTotal = pr.Subtotal };
                        }
                        else
                        {
                            productosCRUD.control_stock(pr.IdProducto, -(pr.Cantidad));
                            detalleVenta = new DetalleVenta() { IdVenta = id_venta, Producto = pr.IdProducto, Cantidad = pr.Cantidad, CantidadCaja = pr.CantidadCaja, VentaCaja = pr.VentaCaja, PrecioCompra = pr.PrecioCompra, PrecioVenta = pr.PrecioVenta, SubTotal = pr.Subtotal };
                        }
                        detalleVenta.FechaRegistro = DateTime.Now;
                        // The insert is called before the && check, so every line is still
                        // inserted after one insert has failed. Any failure leaves the flag false.
                        ok_detalleventa = ventasCRUD.agregar_detalles_venta(detalleVenta) && ok_detalleventa;

                        // Receipt lines are collected in the same pass, for campos_tiket to print.
                        ti_item.Add(new ticket_items() { Cantidad = pr.Cantidad.ToString(), Nombre = pr.NombreProducto, Total = pr.Subtotal.ToString(), VentaCaja = pr.VentaCaja });
                    }
                    // The sale id and the results of all detail inserts are checked before the
                    // receipt is printed.
                    if (ok_detalleventa && id_venta != 0)
                    {
                        if (venta.PagoCon == -1)
                        {
                            Tarjeta = true;
                        }
                        campos_tiket(id_venta, numeroDocumento);
                        try
                        {
                            // Both outcomes ask the main window to reset the sale page. Any
                            // exception there, such as a main window of another type, is ignored.
                            MainWindow main = (MainWindow)Application.Current.MainWindow;
                            main.ResetVentas();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        // Stock changes and saved rows are left as they are, and only the warning
                        // is shown.
                        new MessageBoxCustom("No se pudo completar la venta, o hay un error de registro, contacte a soporte y guarde el ticket", MessageType.Warning, MessageButtons.Ok).ShowDialog();
                        try
                        {
                            MainWindow main = (MainWindow)Application.Current.MainWindow;
                            main.ResetVentas();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// REEMPLAZO PARA EL EVENTO CLICK
        /// </summary>
        private void terminar_venta(object sender, RoutedEventArgs e)
        {
            terminar_venta();
        }
        private void cobroTarjeta(object sender, RoutedEventArgs e)
        {
            // Puts the card marker in the payment box and zeroes the change, then finishes the
            // sale the same way as for cash.
            tb_pago.Text = "-1";
            tb_cambio.Text = "0";
            Cambio = 0;
            terminar_venta();
        }
    }
}
