/*
 * Runs the point-of-sale screen. The cashier builds a cart in dataGridView1 by typing a product
 * code and pressing Enter (button3_Click) or by using the product picker, then changes quantities
 * with the F5–F9 shortcuts that nearly every control repeats. After each change totales recomputes
 * the row subtotals and the IVA-inclusive totals in the summary boxes. Registering a sale
 * (Registrar, or Enter in tbx_pago) runs realizarVenta, which in one transaction inserts the sale
 * header, one carrito row per cart line and one stock decrement per line. It then prints a ticket
 * built as fixed-width text in the hidden richTextBox1 and resets the form with clear. Most cart
 * code reads cells by column index, so it depends on the column order set in the designer.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SQLite;
using Punto_de_Venta.Clases.Models;
using Punto_de_Venta.Almacen;
using Punto_de_Venta.clientes;
using Punto_de_Venta.Clases;

namespace Punto_de_Venta.Ventas
{
    public partial class vender : Form
    {
        private String n = "";
        private String em = "";
        /// <summary>
        /// vender_Load compares this with the exact, case-sensitive text "Administrador". Any other
        /// value hides the sales-query menu item.
        /// </summary>
        private String privilegios = "";
        /// <summary>
        /// clear resets this to empty.
        /// </summary>
        public String no_cliente = "";
        funciones fun = new funciones();
        /// <summary>
        /// button4_Click fills slots 0–13 from the first 14 columns of the matched clientes row,
        /// and slot 13 is also shown in lbl_persona. A failed lookup leaves earlier values in
        /// place.
        /// </summary>
        public String[] cliente = new String[15];
        /// <summary>
        /// getDataEmpresa fills all 20 slots from the matched empresas row. The ticket header reads
        /// slots 2, 4, 5, 6, 7 and 10, and the logo path reads slots 0 and 19. If no row matches,
        /// the slots keep their previous values, which are null before the first successful lookup.
        /// </summary>
        public String[] empresa = new String[20];
        public String[] datosVenta = new String[12];
        /// <summary>
        /// realizarVenta sets this to true after a stored sale. clear sets it back to false.
        /// </summary>
        private bool venta = false;
        /// <summary>
        /// Shared by ticket and DocumentToPrint_PrintPage. ticket opens it over the finished ticket
        /// text. Each PrintPage call continues reading from where the previous page stopped, which
        /// is how a long ticket flows onto further pages.
        /// </summary>
        private System.IO.StringReader printReader;
        /// <summary>
        /// clear resets this to empty along with the rest of the sale state.
        /// </summary>
        public String opcionVenta = "";
        public String comprobante = "";
        /// <summary>
        /// Only stores the three values. vender_Load and the handlers read them later, so nothing
        /// here touches the database or the controls before InitializeComponent creates them.
        /// </summary>
        public vender(String nick,String empresa,String _privilegios)
        {
            this.n = nick;
            this.em = empresa;
            privilegios = _privilegios;
            InitializeComponent();
        }

        /// <summary>
        /// Opens the product picker modally with this form as owner. When it closes, totals are
        /// recomputed so the summary matches whatever the cart holds, and focus returns to the code
        /// box for the next scan.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            new Almacen.selectProducto(0,em).ShowDialog(this);
            totales();
            tbx_idproduct.Focus();
        }

        /// <summary>
        /// Adds the product whose code is in tbx_idproduct. The first query only checks that the
        /// code exists; an unknown code opens almacenarProductos with that code and leaves the box
        /// untouched. A code already in the cart gains one unit while Cantidad is below Disponible,
        /// and otherwise nothing changes. A new code becomes a row with quantity 1, but only if the
        /// stored stock is above zero. For example, a row with Cantidad 3 and Disponible 3 stays at
        /// 3 and no second row is added.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            conexion c = new conexion();
            bool f = false;
            c.conexionDB().Open();
            string tt = "select * from almacen where id_producto=@id";
            c.comando = new SQLiteCommand(tt, c.conexionDB());
            c.comando.Parameters.AddWithValue("@id", tbx_idproduct.Text);
            c.lector = c.comando.ExecuteReader();
            // Read only decides whether the code exists. The product values are read again by a
            // second query further down, and only when a new row is needed.
            if (c.lector.Read()) { f = true;} else { 
                new almacenarProductos(tbx_idproduct.Text,0).ShowDialog();
            }
            c.lector.Close();
            c.conexionDB().Close();
            if (f)
            {
                bool band = false;
                // Column indices used by index-based code throughout this class: 0 ID, 1 Nombre, 2
                // Precio, 3 Cantidad, 4 Subtotal, 5 Disponible, 6 Medida, 7 Descuento, 8 ColIVA.
                // Reordering the columns in the designer changes what every [n, row] access reads.
                for (int i = 0; i < dataGridView1.Rows.Count; i++)
                {
                    if (dataGridView1[0, i].Value.ToString() == tbx_idproduct.Text)
                    {
                        // Both cells go through Convert.ToInt32, so this path works with
                        // whole-number quantities and Disponible values.
                        if (Convert.ToInt32(dataGridView1[3, i].Value) < Convert.ToInt32(dataGridView1[5, i].Value))
                        {
                            int c1 = Convert.ToInt32(dataGridView1[3, i].Value);
                            dataGridView1[3, i].Value = (c1 + 1).ToString();
                        }
                        // band is set even when the row is already at its limit. That is why a
                        // product at full stock never gets a duplicate row.
                        band = true;
                    }
                }

                if (!band)
                {
                    c.conexionDB().Open();
                    tt = "select * from almacen where id_producto=@id";
                    c.comando = new SQLiteCommand(tt, c.conexionDB());
                    c.comando.Parameters.AddWithValue("@id", tbx_idproduct.Text);
                    c.lector = c.comando.ExecuteReader();
                    if (c.lector.Read())
                    {
                        // Stock must be at least 1. Zero or a negative amount shows the alert and
                        // adds nothing.
                        if (Convert.ToInt32(c.lector["cantidad"].ToString()) > 0)
                        {
                            // Rows.Add(1) appends one empty row. AllowUserToAddRows is false, so
                            // there is no placeholder row and RowCount - 1 is the new row.
                            dataGridView1.Rows.Add(1);
                            int fila = dataGridView1.RowCount - 1;
                            dataGridView1["ID", fila].Value = c.lector["id_producto"].ToString();
                            dataGridView1["Nombre", fila].Value = c.lector["nombre"].ToString();
                            dataGridView1["Precio", fila].Value = c.lector["precio_venta"].ToString();
                            dataGridView1["Cantidad", fila].Value = 1.ToString();
                            // Subtotal starts equal to the unit price because the quantity is 1.
                            // totales rewrites it right after this method.
                            dataGridView1["Subtotal", fila].Value = c.lector["precio_venta"].ToString();
                            // The stock at the moment the product is added becomes the row's
                            // Disponible. It is the ceiling for every later increase or edit of
                            // Cantidad in this form.
                            dataGridView1["Disponible", fila].Value = c.lector["cantidad"].ToString();
                            dataGridView1["Medida", fila].Value = c.lector["medida"].ToString();
                            // The tax rate is stored as text. totales adds IVA only when this text
                            // is exactly "16".
                            dataGridView1["ColIVA", fila].Value = c.lector["tasa"].ToString();
                            // This is an integer 0, not a string. The Descuento column's N2 style
                            // displays it as a number, and totales and realizarVenta read it
                            // through ToString.
                            dataGridView1["Descuento", fila].Value = 0;
                        }
                        else {
                            MessageBox.Show("No cuentas con suficiente producto","Alerta",MessageBoxButtons.OK,MessageBoxIcon.Error);
                        }
                    }
                    c.lector.Close();
                    c.conexionDB().Close();
                }
                // The box is cleared only when the code existed, so a code that opened the
                // registration dialog stays visible for another try.
                tbx_idproduct.Clear();
            }
            
            c.lector.Dispose();
            c.comando.Dispose();
            c.conexionDB().Dispose();
            // Totals are recomputed on every path, including the unknown-code path.
            totales();
            tbx_idproduct.Focus();
        }

        /// <summary>
        /// Proposes the next sale number, sets which columns the cashier may edit, hides the sales
        /// query for non-administrators, and binds the three catalogs. Precio and Cantidad are
        /// editable while ID, Nombre and Subtotal are locked. Disponible, Medida, Descuento and
        /// ColIVA keep the grid default, and ending an edit in any column goes through
        /// dataGridView1_CellEndEdit.
        /// </summary>
        private void vender_Load(object sender, EventArgs e)
        {
            funciones funciones = new funciones();
            // tbx_venta only shows this number here. button1_Click recomputes it just before the
            // insert.
            tbx_venta.Text = (no_venta() + 1).ToString();
            dataGridView1.Columns[0].ReadOnly = true;
            dataGridView1.Columns[1].ReadOnly = true;
            dataGridView1.Columns[2].ReadOnly = false;
            dataGridView1.Columns[3].ReadOnly = false;
            dataGridView1.Columns[4].ReadOnly = true;
            if (privilegios != "Administrador")
            {
                verVentasToolStripMenuItem.Visible = false;
            }
            FormasDePago();
            MetodosDePago();
            UsoCFDI();
            // Selects the entry whose clave is "G03". It must run after UsoCFDI has bound the
            // catalog, because before that the combo has no values to match.
            cbx_usoCfdi.SelectedValue = "G03";
        }
        private void FormasDePago()
        {
            Clases.Models.CatalogoFormasDePago fpm = new Clases.Models.CatalogoFormasDePago();
            cbx_FormaPago.DataSource = fpm.Fill();
            cbx_FormaPago.ValueMember = "clave";
            cbx_FormaPago.DisplayMember = "descripcion";
        }
        private void MetodosDePago()
        {
            Clases.Models.MetodoPago mpf = new Clases.Models.MetodoPago();
            cbx_MetodoPago.DataSource = mpf.Fill();
            cbx_MetodoPago.ValueMember = "clave";
            cbx_MetodoPago.DisplayMember = "descripcion";
        }
        private void UsoCFDI()
        {
            Clases.Models.CatalogoUsoCFDI ucp = new Clases.Models.CatalogoUsoCFDI();
            cbx_usoCfdi.DataSource = ucp.Fill();
            cbx_usoCfdi.ValueMember = "clave";
            cbx_usoCfdi.DisplayMember = "descripcion";
        }
        /// <summary>
        /// Returns the highest id_venta across the whole ventas table, with no company filter, by
        /// reading only the first row of a descending sort. An empty table gives 0. Callers add 1,
        /// so an empty table leads to sale number 1, and stored ids 1, 2 and 7 lead to 8.
        /// </summary>
        private int no_venta() {
            
            conexion c = new conexion();
            int ult_venta = 0;
            c.conexionDB().Open();
            string sql = "SELECT ventas.id_venta FROM ventas ORDER BY ventas.id_venta DESC";
            c.comando = new SQLiteCommand(sql, c.conexionDB());
            c.lector = c.comando.ExecuteReader();
            // A value that is not an integer makes Convert.ToInt32 throw, and the exception
            // reaches the caller before the connection is closed.
            if (c.lector.Read()) { ult_venta = Convert.ToInt32(c.lector[0].ToString()); } 
            c.conexionDB().Close();
            c.lector.Dispose();
            c.conexionDB().Dispose();
            c.comando.Dispose();
            return ult_venta;
            
        }
        /// <summary>
        /// Recomputes every row's Subtotal and the five summary boxes from the grid. Prices are
        /// treated as IVA-inclusive. For a 16% row the base is price / 1.16 and IVA is 16% of that
        /// base; any other rate adds the full amount to the subtotal with no IVA. Example: Precio
        /// 116, Cantidad 2, ColIVA "16" gives unit base 100.0000, IVA 16 × 2 = 32.00, base 200.00
        /// and a Subtotal cell of 232. With Descuento 10 the boxes show 200.00, 32.00, 232.00,
        /// 10.00 and a total of 222.00.
        /// </summary>
        private void totales() {
            double suma1 = 0;
            double suma2 = 0;
            double descuentos = 0;
            for (int i = 0; i < dataGridView1.Rows.Count; i++)
            {
                // Precio and Cantidad are parsed outside the try. A null or non-numeric value in
                // either throws out of totales into whichever handler called it.
                double precio = Convert.ToDouble(dataGridView1["Precio", i].Value.ToString());
                double cantidad = Convert.ToDouble(dataGridView1["Cantidad", i].Value.ToString());
                try
                {
                    if (dataGridView1["Descuento", i].Value.ToString() != String.Empty && dataGridView1["Descuento", i].Value.ToString() != null)
                    {
                        descuentos +=  Convert.ToDouble(dataGridView1["Descuento", i].Value.ToString());
                    }
                }
                catch {
                    dataGridView1["Descuento", i].Value = "0.00";
                }
                // Stored as unrounded double text, for example "232" or "37.5". The ticket prints
                // at most 9 characters of it.
                dataGridView1["Subtotal", i].Value = (precio * cantidad).ToString();

                // This is a string match. "16" is taxed, while "16.00", "0.16" or an empty rate
                // take the else branch and add no IVA.
                if(dataGridView1["ColIVA", i].Value.ToString() == "16")
                {
                    double temp0 = suma2;

                    // The unit base is rounded to 4 decimals before taking 16%, the row IVA is
                    // rounded to 2, and the row base is rounded to 2 on its own. Base plus IVA can
                    // therefore differ from price × quantity by a cent. Example: Precio 10 gives
                    // 10 / 1.16 = 8.62068… → 8.6207 × 0.16 = 1.379312 → 1.38, and a base of 8.62,
                    // which sum to 10.00.
                    double iva = precio / 1.16;
                    iva = (Convert.ToDouble(iva.ToString("0.0000")) * 0.16);
                    iva = iva * cantidad;
                    suma2 = temp0 + Convert.ToDouble(iva.ToString("0.00"));

                    double temp1 = suma1;
                    double baseGravable = precio / 1.16 * cantidad;
                    suma1 = temp1 + Convert.ToDouble(baseGravable.ToString("0.00"));
                }
                else
                {
                    // Rows that are not taxed at 16% add the unrounded full amount.
                    suma1 += precio * cantidad;                                    
                }

            }
            // When this text actually changes, tbx_descuento's TextChanged handler calls totales
            // again, which computes the same values from the unchanged grid.
            tbx_descuento.Text = descuentos.ToString("0.00");
            tbx_subtotal.Text = suma1.ToString("0.00");
            tbx_iva.Text = suma2.ToString("0.00");
            // This is base plus IVA, i.e. the sum of the IVA-inclusive row amounts before any
            // discount. The ticket prints this figure as its Subtotal.
            tbx_subtotal2.Text = (suma1 + suma2).ToString("0.00");
            // The summed discounts come off last. Discounts larger than the amount give a negative
            // total.
            tbx_total.Text = ((suma1 + suma2) - descuentos).ToString("0.00");
        }
        /// <summary>
        /// Loads the empresas row whose rfc equals em into the 20 slots of empresa and reports
        /// whether one was found. The row must have at least 20 columns, since indexes 0 through 19
        /// are read unconditionally. Each call opens and closes its own connection.
        /// </summary>
        private bool getDataEmpresa() {
            conexion c = new conexion();
            bool retorno = false;
            c.conexionDB().Open();
            c.comando = new SQLiteCommand("select * from empresas where rfc=@rfc",c.conexionDB());
            c.comando.Parameters.AddWithValue("@rfc", em);
            c.lector = c.comando.ExecuteReader();
            if (c.lector.Read()) {
                retorno = true;
                empresa[0] = c.lector[0].ToString();
                empresa[1] = c.lector[1].ToString();
                empresa[2] = c.lector[2].ToString();
                empresa[3] = c.lector[3].ToString();
                empresa[4] = c.lector[4].ToString();
                empresa[5] = c.lector[5].ToString();
                empresa[6] = c.lector[6].ToString();
                empresa[7] = c.lector[7].ToString();
                empresa[8] = c.lector[8].ToString();
                empresa[9] = c.lector[9].ToString();
                empresa[10] = c.lector[10].ToString();
                empresa[11] = c.lector[11].ToString();
                empresa[12] = c.lector[12].ToString();
                empresa[13] = c.lector[13].ToString();
                empresa[14] = c.lector[14].ToString();
                empresa[15] = c.lector[15].ToString();
                empresa[16] = c.lector[16].ToString();
                empresa[17] = c.lector[17].ToString();
                empresa[18] = c.lector[18].ToString();
                empresa[19] = c.lector[19].ToString();
            }
            c.conexionDB().Close();
            c.lector.Dispose();
            c.conexionDB().Dispose();
            c.comando.Dispose();
            return retorno;
        }
        /// <summary>
        /// Fills richTextBox1 with the ticket text, then shows the printer dialog. Cancel skips
        /// printing, but the sale has already been committed by realizarVenta. The PrintPage
        /// handler is attached to a new PrintDocument on each call, so it runs once per page of
        /// this job only.
        /// </summary>
        private void ticket() {
            llenarRichTbx();
            
            System.Drawing.Printing.PrintDocument OPrintDoc = new System.Drawing.Printing.PrintDocument();
            System.Windows.Forms.PrintDialog oPDialog = new PrintDialog();
            oPDialog.Document = OPrintDoc;
            if (DialogResult.OK == oPDialog.ShowDialog())
            {
                // The reader is created only after OK, right before Print, so each job reads the
                // ticket from its first line.
                printReader = new System.IO.StringReader(richTextBox1.Text);
                OPrintDoc.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(DocumentToPrint_PrintPage);
                OPrintDoc.Print();
            }
        }

        /// <summary>
        /// Draws as many ticket lines as fit into the MarginBounds height, using richTextBox1's
        /// font. The designer sets that font to Consolas, whose fixed-width characters keep the
        /// padded columns from llenarRichTbx aligned on paper. The company logo is then drawn on
        /// top if its file exists.
        /// </summary>
        public void DocumentToPrint_PrintPage(System.Object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            System.IO.StringReader reader = printReader;
            float LinesPerPage = 0;
            float YPosition = 0;
            int Count = 0;
            // Keeps 2% of the left margin as the x offset: MarginBounds.Left 100 gives 100 − 98 =
            // 2.
            float LeftMargin = float.Parse((e.MarginBounds.Left - Convert.ToDouble(e.MarginBounds.Left) * 0.98).ToString());
            float TopMargin = float.Parse((e.MarginBounds.Top - Convert.ToDouble(e.MarginBounds.Left) * 0.98).ToString());
            String Line = null;
            System.Drawing.Font PrintFont = richTextBox1.Font;
            System.Drawing.SolidBrush PrintBrush = new SolidBrush(Color.Black);
            // Lines per page is the margin height divided by one line's height. For example, a
            // height of 900 with a line height of 13 allows 69 lines; the float result is compared
            // directly with Count.
            LinesPerPage = e.MarginBounds.Height / PrintFont.GetHeight(e.Graphics);
            // Count is checked before ReadLine. Once the page is full, no further line is consumed
            // and Line still holds the last line drawn.
            while (Count < LinesPerPage && ((Line = reader.ReadLine()) != null))
            {
                YPosition = LeftMargin + (Count * PrintFont.GetHeight(e.Graphics));
                e.Graphics.DrawString(Line, PrintFont, PrintBrush, LeftMargin, YPosition, new StringFormat());
                Count++;
            }
            // A non-null Line means the loop stopped on a full page, so another page is requested.
            // If the text ended exactly at the bottom, the next call reads null at once and that
            // final page carries only the logo.
            if (Line != null)
            {
                e.HasMorePages = true;
            }
            else
            {
                e.HasMorePages = false;
            }
            // Builds the logo path from a fixed directory plus empresa[0] and empresa[19].
            // llenarRichTbx has already called getDataEmpresa, so these slots hold the current
            // company's values.
            string g = "C:\\database\\data_"+empresa[0]+"/"+empresa[19];
            if (System.IO.File.Exists(g))
            {
                System.Drawing.Image returnImage = System.Drawing.Image.FromFile(g);
                // The image is scaled to 250 × 100 whatever its original aspect ratio, then drawn
                // near the top of every page over the text.
                Bitmap b = new Bitmap(returnImage, 250, 100);
                e.Graphics.DrawImage(b, 5, -10, 250, 100);
            }
            PrintBrush.Dispose();
        }
        /// <summary>
        /// Builds the ticket as plain text: company header, folio and date, then one table line per
        /// cart row, then totals and payment. Each table line has quantity padded or cut to 5
        /// characters, name to 27 and subtotal to 9, separated by single spaces, for 43 characters
        /// per line. Example: Cantidad "2", Nombre "Refresco", Subtotal "232" gives "2" plus 4
        /// spaces, a space, "Refresco" plus 19 spaces, a space, then "232" plus 6 spaces.
        /// </summary>
        private void llenarRichTbx() {

            // Reloads the company each time. If no row matches, the header uses whatever empresa
            // already holds.
            getDataEmpresa();
            richTextBox1.Text = "";
            string df = empresa[2] + " " + empresa[4] + "\nCOL. " + empresa[6] + ", " + empresa[10] + "\n" + empresa[7] + ", CP: " + empresa[5] + "";
            // The folio is tbx_venta's current text, and the date uses the current culture's short
            // date format.
            richTextBox1.Text += "\n\n\n\n\n\n                            \n" + df + "\nFolio: "+tbx_venta.Text+"               "+ DateTime.Today.ToShortDateString() +"\n";
            richTextBox1.Text += "-------------------------------------------\n";
            richTextBox1.Text += "Cant  Concepto                    Sub     \n";
            richTextBox1.Text += "-------------------------------------------\n";
            for (int i = 0; i < dataGridView1.Rows.Count; i++)
            {
                // If a cell is null or otherwise fails, the exception text is shown. The partly
                // built line gets no newline, so the next row continues on the same text line.
                try
                {
                    for (int j = 0; j < 5; j++)
                    {
                        if (j < dataGridView1[3, i].Value.ToString().Length)
                            richTextBox1.Text += dataGridView1[3, i].Value.ToString()[j];
                        else
                            richTextBox1.Text += " ";
                    }
                    richTextBox1.Text += " ";
                    for (int j = 0; j < 27; j++)
                    {
                        if (j < dataGridView1[1, i].Value.ToString().Length)
                            richTextBox1.Text += dataGridView1[1, i].Value.ToString()[j];
                        else
                            richTextBox1.Text += " ";
                    }
                    richTextBox1.Text += " ";
                    for (int j = 0; j < 9; j++)
                    {
                        if (j < dataGridView1[4, i].Value.ToString().Length)
                            richTextBox1.Text += dataGridView1[4, i].Value.ToString()[j];
                        else
                            richTextBox1.Text += " ";
                    }
                    richTextBox1.Text += "\n";
                }
                catch (Exception eqw) { MessageBox.Show(eqw.ToString()); }
            }

            // The totals are copied as the text of boxes that totales already formatted with two
            // decimals.
            richTextBox1.Text += "-------------------------------------------\n\n";
            richTextBox1.Text += "Subtotal:                  $ "+tbx_subtotal2.Text+"\n\n";
            richTextBox1.Text += "Descuento:                 $ " + tbx_descuento.Text + "\n\n";
            richTextBox1.Text += "Total:                     $ " + tbx_total.Text + "\n\n";
            // Payment and change are read straight from their boxes. This is why realizarVenta
            // calls ticket before clear empties them.
            richTextBox1.Text += "Monto de Pago:             $ "+tbx_pago.Text+"\n";
            richTextBox1.Text += "Cambio:                    $ "+tbx_cambio.Text+"\n\n";
            richTextBox1.Text += "Gracias por su compra!!!\n\n";
        }
        /// <summary>
        /// Recomputes tbx_venta immediately before registering, so the id used is the current
        /// highest id plus one even if other sales were stored after the form opened. An exception
        /// thrown outside realizarVenta's own try, such as a failing no_venta, is reported here
        /// instead.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                tbx_venta.Text = (no_venta()+1).ToString();
                realizarVenta();
                
            }
            catch (Exception ew)
            {
                MessageBox.Show("Ocurrio un problema durante el registro de la venta: "+ew,"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Resets the form for the next sale but keeps the selected client in tbx_rfc and
        /// tbx_nombre. Rows go first, so when tbx_descuento.Clear raises its TextChanged, totales
        /// runs on an empty grid and writes 0.00 back into all the summary boxes, including the
        /// discount. tbx_pago.Clear makes its TextChanged write "0.00" into tbx_cambio, which is
        /// why tbx_cambio is cleared after it.
        /// </summary>
        private void clear()
        {
            dataGridView1.Rows.Clear();
            tbx_venta.Text = (no_venta() + 1).ToString();
            tbx_idproduct.Text = "";
            tbx_total.Text = "0.00";
            tbx_idproduct.Focus();
            lbl_persona.Text = "";
            no_cliente = "";
            opcionVenta = "";
            tbx_pago.Clear();
            tbx_cambio.Clear();
            tbx_descuento.Clear();
            // realizarVenta sets this back to true right after calling clear.
            venta = false;
        }
        /// <summary>
        /// Registers the sale only when there is at least one cart row, a non-empty tbx_rfc (the
        /// designer fills it with a default, so the check fails only if that was cleared) and a Yes
        /// at the confirmation. The sale header, every cart line and every stock decrement run
        /// between BeginTransaction and Commit. Any exception before the Commit goes to Rollback;
        /// one after it clears the form. Either shows a message.
        /// </summary>
        private void realizarVenta() {
            
            // Rows.Count counts only real rows, because AllowUserToAddRows is false.
            if (dataGridView1.Rows.Count > 0)
            {
                if (tbx_rfc.Text != "")
                {
                    if (MessageBox.Show("¿Desea realizar la venta?", "Confirmar Venta", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        conexion c = new conexion();
                        bool confirmada = false;
                        try
                        {
                            // Builds the date as year/month/day with no zero padding, so a
                            // single-digit month or day stays one digit.
                            string dt = DateTime.Now.Year + "/" + DateTime.Now.Month + "/" + DateTime.Now.Day + "";
                            c.conexionDB().Open();
                            c.trans = c.conexionDB().BeginTransaction();
                            // The insert has no column list. Its 22 values must match the ventas
                            // table's column count and order, with literals in positions 6, 8, 9,
                            // 10 and 17.
                            string ins = "insert into ventas values(@id,@usuario,@fecha,@rfc,@empresa,'',@formaPago,'si','Venta','no',@noCuenta,@metodoPago,@condiciones,@nombre,@descuento,@pago,'Pendiente',@moneda,@tipoCambio,@subtotal,@iva,@usoCfdi)";
                            c.comando = new SQLiteCommand(ins, c.conexionDB());
                            // The id comes from tbx_venta, which button1_Click refreshed from
                            // no_venta just before this call. A non-numeric text throws here,
                            // before the first insert.
                            c.comando.Parameters.AddWithValue("@id", Convert.ToInt32(tbx_venta.Text));
                            c.comando.Parameters.AddWithValue("@usuario", n);
                            c.comando.Parameters.AddWithValue("@fecha", dt);
                            c.comando.Parameters.AddWithValue("@rfc", tbx_rfc.Text);
                            c.comando.Parameters.AddWithValue("@empresa", em);
                            // SelectedValue.ToString throws when no catalog item is selected. That
                            // happens before Commit, so the catch rolls the transaction back.
                            c.comando.Parameters.AddWithValue("@formaPago", cbx_FormaPago.SelectedValue.ToString());
                            c.comando.Parameters.AddWithValue("@noCuenta", tbx_noCuenta.Text);
                            c.comando.Parameters.AddWithValue("@metodoPago", cbx_MetodoPago.SelectedValue.ToString());
                            c.comando.Parameters.AddWithValue("@condiciones", tbx_condicionesPago.Text);
                            c.comando.Parameters.AddWithValue("@nombre", tbx_nombre.Text);
                            // The discount, base subtotal and IVA are stored as the formatted text
                            // that totales wrote into the boxes.
                            c.comando.Parameters.AddWithValue("@descuento", tbx_descuento.Text);
                            c.comando.Parameters.AddWithValue("@pago", tbx_pago.Text);
                            c.comando.Parameters.AddWithValue("@moneda", cbx_moneda.Text);
                            c.comando.Parameters.AddWithValue("@tipoCambio", tbx_tipoCambio.Text);
                            c.comando.Parameters.AddWithValue("@subtotal", tbx_subtotal.Text);
                            c.comando.Parameters.AddWithValue("@iva", tbx_iva.Text);
                            c.comando.Parameters.AddWithValue("@usoCfdi", cbx_usoCfdi.SelectedValue.ToString());
                            c.comando.ExecuteNonQuery();
                            // Writes one carrito row and one stock decrement per cart row, all
                            // through this same conexion, before the single Commit below.
                            for (int i = 0; i < dataGridView1.Rows.Count; i++)
                            {
                                string t1 = dataGridView1["ID", i].Value.ToString();
                                // Cantidad is parsed as a double, so fractional quantities reach
                                // both carrito and restarProducto unchanged.
                                Double t2 = Convert.ToDouble(dataGridView1["Cantidad", i].Value.ToString());
                                Double t3 = Convert.ToDouble(dataGridView1["Precio", i].Value.ToString());
                                // totales has already replaced null or unparsable discounts with
                                // "0.00", so this parse normally sees a number.
                                Double t4 = Convert.ToDouble(dataGridView1["Descuento", i].Value.ToString());
                                // Positional insert with six values; the carrito column order must
                                // match.
                                string ins2 = "insert into carrito values(@producto,@venta,@cantidad,@precio,@empresa,@descuento)";
                                c.comando = new SQLiteCommand(ins2, c.conexionDB());
                                c.comando.Parameters.AddWithValue("@producto", t1);
                                c.comando.Parameters.AddWithValue("@venta", Convert.ToInt32(tbx_venta.Text));
                                c.comando.Parameters.AddWithValue("@cantidad", t2);
                                // The price is stored as two-decimal text, while quantity and
                                // discount go in as doubles.
                                c.comando.Parameters.AddWithValue("@precio", t3.ToString("0.00"));
                                c.comando.Parameters.AddWithValue("@empresa", em);
                                c.comando.Parameters.AddWithValue("@descuento", t4);
                                c.comando.ExecuteNonQuery();
                                // Passes this conexion so the decrement runs on the same open
                                // connection. restarProducto replaces c.comando, which is why
                                // every loop pass creates its own insert command first.
                                restarProducto(c, t1, t2);
                            }
                            c.trans.Commit();
                            // Set immediately after Commit so the catch can tell a stored sale
                            // from a failed one. From this point nothing is rolled back.
                            confirmada = true;
                            MessageBox.Show("Producto Vendido", "Producto Vendido", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // The ticket is printed before clear so it reads this sale's cart,
                            // totals and payment.
                            ticket();
                            clear();
                            // Set after clear, because clear resets it to false.
                            venta = true;
                        }
                        catch (Exception sql)
                        {
                            if (confirmada) { clear(); venta = true; }
                            else if (c.trans != null) c.trans.Rollback();
                            MessageBox.Show("Ocurrio un problema: " + sql, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        finally
                        {
                            // Runs on every path, including after a rollback or after a failure
                            // raised once the commit had succeeded.
                            if (c.trans != null) c.trans.Dispose();
                            c.conexionDB().Close();
                            c.conexionDB().Dispose();
                        }
                        
                    }
                }
                else {
                    // Reached only when tbx_rfc is empty.
                    MessageBox.Show("No es posible registrar la venta debido a que no tienes un cliente seleccionado", "Selecciona un cliente", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show("No es posible realizar una venta vacia.", "Error en la Venta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
        }
        /// <summary>
        /// Sets the archivo column of the sale matched by both company RFC and id; if nothing
        /// matches, nothing changes. It opens and closes its own connection, so it takes no part in
        /// realizarVenta's transaction. The id is bound as a string.
        /// </summary>
        private void asignarArchivoVenta(string rfc_empresa, string archivo, string id)
        {
            conexion c = new conexion();
            c.conexionDB().Open();
            string query = "update ventas set archivo=@archivo where rfc_empresa=@rfcEmpresa and id_venta=@id";
            c.comando = new SQLiteCommand(query, c.conexionDB());
            c.comando.Parameters.AddWithValue("@archivo", archivo);
            c.comando.Parameters.AddWithValue("@rfcEmpresa", rfc_empresa);
            c.comando.Parameters.AddWithValue("@id", id);
            c.comando.ExecuteNonQuery();
            c.conexionDB().Close();
            c.conexionDB().Dispose();
            c.comando.Dispose();
        }

        /// <summary>
        /// Subtracts the sold quantity in SQL on the caller's connection and command slot, without
        /// reading the stored amount first. A product code with no almacen row makes the update
        /// change nothing.
        /// </summary>
        private void restarProducto(conexion c, string producto, double cantidad)
        {
            c.comando = new SQLiteCommand("update almacen set cantidad=cantidad-@cantidad where id_producto=@producto", c.conexionDB());
            c.comando.Parameters.AddWithValue("@cantidad", cantidad);
            c.comando.Parameters.AddWithValue("@producto", producto);
            c.comando.ExecuteNonQuery();

        }

        /// <summary>
        /// Enter (character 13) adds the typed code exactly as clicking Agregar does. Every other
        /// key types normally.
        /// </summary>
        private void tbx_idproduct_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)13)
            {
                this.button3_Click(sender, e);
            }
        }

        /// <summary>
        /// Every row removal recomputes the totals, whether it comes from F9, the menu, or the
        /// Rows.Clear in clear.
        /// </summary>
        private void dataGridView1_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            totales();
        }

        /// <summary>
        /// Moves the keystroke into tbx_idproduct as that box's entire new text and puts the caret
        /// after it with Select(1, 0). KeyChar 0 keeps tbx_venta unchanged. Typing "7" here leaves
        /// tbx_idproduct holding "7" with the caret at position 1, ready for the rest of the code.
        /// </summary>
        private void tbx_venta_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Text = e.KeyChar.ToString() ?? "";
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = (char)0;
        }

        /// <summary>
        /// Moves focus to the code box and swallows the key. Unlike tbx_venta_KeyPress, the typed
        /// character is not carried over.
        /// </summary>
        private void tbx_total_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = (char)0;
        }

        /// <summary>
        /// Leaves Alt+F4 unhandled so the default close still happens. No other key is touched
        /// here.
        /// </summary>
        private void vender_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Alt && e.KeyCode == Keys.F4)
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Shortcut set for the code box. F5 opens the picker, F6 jumps to the payment box, F7 adds
        /// one unit to the current row up to Disponible, F8 removes one unit but never below 1, and
        /// F9 deletes the current row. Each branch needs at least one row and recomputes the totals
        /// after a change.
        /// </summary>
        private void tbx_idproduct_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    // This F7 branch works in doubles, unlike the copies in the other handlers.
                    // Cantidad 1.5 with Disponible 3 becomes 2.5, and the cell then holds a double
                    // instead of text.
                    if (Convert.ToDouble(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToDouble(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToDouble(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    // Decreases stop at 1: 2 becomes 1, and 1 stays 1. Convert.ToInt32 means the
                    // value must be a whole number.
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0) {
                    // RemoveAt already raises RowsRemoved, which calls totales, so the next line
                    // makes a second identical pass.
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same F5–F9 shortcuts while the grid has focus. F7 and F8 use Convert.ToInt32, so a
        /// Cantidad text such as "1.5" makes the conversion throw instead of changing the row.
        /// </summary>
        private void dataGridView1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
            
        }

        /// <summary>
        /// Menu version of F9. It removes the current row only when the cart has rows.
        /// </summary>
        private void eliminarProductoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (dataGridView1.Rows.Count > 0)
            {
                dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                totales();
            }
        }

        /// <summary>
        /// Menu version of F5. It opens the picker, then refreshes the totals and refocuses the
        /// code box.
        /// </summary>
        private void agregarProductoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new Almacen.selectProducto(0,em).ShowDialog(this);
            totales();
            tbx_idproduct.Focus();
        }

        /// <summary>
        /// Copies the pressed character into tbx_idproduct and puts the caret after it so a scan
        /// can start from this button. KeyChar is not cleared here.
        /// </summary>
        private void button2_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Text = e.KeyChar.ToString() ?? "";
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
        }

        /// <summary>
        /// Same redirection for the Agregar button. Focus lands in the code box with the caret
        /// after the copied character.
        /// </summary>
        private void button3_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Text = e.KeyChar.ToString() ?? "";
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
        }

        /// <summary>
        /// Only focuses the payment box. The sale is registered from there with Enter, or with the
        /// Registrar button.
        /// </summary>
        private void venderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tbx_pago.Focus();
        }

        /// <summary>
        /// Every character except Tab (9) starts a new code in tbx_idproduct, so scanning while the
        /// grid has focus still adds products. Tab is left alone so it keeps moving between cells.
        /// </summary>
        private void dataGridView1_KeyPress(object sender, KeyPressEventArgs e)
        {

            if (e.KeyChar != (char)09)
            {
                tbx_idproduct.Text = e.KeyChar.ToString() ?? "";
                tbx_idproduct.Focus();
                tbx_idproduct.Select(1, 0);
            }
        }

        /// <summary>
        /// Menu version of F7, with integer arithmetic. Cantidad is raised by one only while it is
        /// below Disponible.
        /// </summary>
        private void aumentarProductoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (dataGridView1.Rows.Count > 0)
            {
                if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                {
                    dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                    totales();
                }
            }
        }

        /// <summary>
        /// Menu version of F8. Cantidad never drops below 1.
        /// </summary>
        private void disminuirProductoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (dataGridView1.Rows.Count > 0)
            {
                if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                {
                    dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                    totales();
                }
            }
        }

        /// <summary>
        /// F5–F9 shortcuts repeated for the picker button, with integer quantity arithmetic.
        /// </summary>
        private void button2_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// F5–F9 shortcuts repeated for the Agregar button.
        /// </summary>
        private void button3_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// F5–F9 shortcuts repeated for the read-only total box.
        /// </summary>
        private void tbx_total_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// F5–F9 shortcuts for the Registrar button, except that F6 does nothing.
        /// </summary>
        private void button1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                // F6 leaves focus on Registrar instead of moving it to the payment box.
                return;
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Carries a keystroke from Registrar into the code box, as the other button KeyPress
        /// handlers do.
        /// </summary>
        private void button1_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Text = e.KeyChar.ToString() ?? "";
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
        }

        /// <summary>
        /// Closes the form without checking for an unfinished cart.
        /// </summary>
        private void salirAltF4ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Empty, but the designer subscribes it to label2.Click. Deleting the method also requires
        /// removing that subscription, or the form will not compile.
        /// </summary>
        private void label2_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Typed characters never reach the name box. Focus jumps to the code box and the key is
        /// discarded.
        /// </summary>
        private void tbx_nombre_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = (char)0;
        }

        /// <summary>
        /// Opens the client dialog modally with this form as owner, then looks up the client using
        /// whatever tbx_rfc and tbx_nombre hold once it closes; both boxes are public. A match
        /// copies 14 columns into cliente and shows column 13 in lbl_persona.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            new clientes.Clientes("venta").ShowDialog(this);
            conexion c = new conexion();
            c.conexionDB().Open();
            c.comando = new SQLiteCommand("select * from clientes where rfc=@rfc and  nombre=@nombre", c.conexionDB());
            c.comando.Parameters.AddWithValue("@rfc", tbx_rfc.Text);
            c.comando.Parameters.AddWithValue("@nombre", tbx_nombre.Text);
            c.lector = c.comando.ExecuteReader();
            // The lookup needs both RFC and name to match. When nothing matches, cliente and
            // lbl_persona keep their earlier values.
            if (c.lector.Read())
            {
                cliente[0] = c.lector[0].ToString();
                cliente[1] = c.lector[1].ToString();
                cliente[2] = c.lector[2].ToString();
                cliente[3] = c.lector[3].ToString();
                cliente[4] = c.lector[4].ToString();
                cliente[5] = c.lector[5].ToString();
                cliente[6] = c.lector[6].ToString();
                cliente[7] = c.lector[7].ToString();
                cliente[8] = c.lector[8].ToString();
                cliente[9] = c.lector[9].ToString();
                cliente[10] = c.lector[10].ToString();
                cliente[11] = c.lector[11].ToString();
                cliente[12] = c.lector[12].ToString();
                cliente[13] = c.lector[13].ToString();
                lbl_persona.Text = cliente[13];
                
            }
            c.lector.Close();
            c.lector.Dispose();
            c.comando.Dispose();
            c.conexionDB().Close();
            c.conexionDB().Dispose();
        }

        /// <summary>
        /// Opens the client editor for the current RFC and name. An empty RFC shows a prompt
        /// instead.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            if (tbx_rfc.Text != "")
            {
                clientes.modCliente mc = new clientes.modCliente(tbx_rfc.Text, tbx_nombre.Text);
                mc.ShowDialog();
            }
            else
            {
                MessageBox.Show("Selecciona un cliente", "Atencion", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Runs after a cell edit. A quantity above Disponible is set back to Disponible. Otherwise
        /// an empty price becomes 1 and Subtotal is recomputed. A parse error sets the edited
        /// quantity, or otherwise the price, to 1. totales runs in every case and rewrites every Subtotal, including that of a clamped
        /// row.
        /// </summary>
        private void dataGridView1_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                // Reads the row through CurrentRow rather than e.RowIndex, which works because the
                // edited cell's row is the current one when CellEndEdit fires.
                if (Convert.ToDouble(dataGridView1["Cantidad", dataGridView1.CurrentRow.Index].Value.ToString()) <= Convert.ToDouble(dataGridView1["Disponible", dataGridView1.CurrentRow.Index].Value.ToString()))
                {
                    if (dataGridView1[2, dataGridView1.CurrentRow.Index].Value.ToString() == "")
                    {
                        dataGridView1[2, dataGridView1.CurrentRow.Index].Value = 1;
                    }
                    // Subtotal is Precio times Cantidad stored as text: 12.5 × 3 gives "37.5".
                    dataGridView1[4, dataGridView1.CurrentRow.Index].Value = Convert.ToDouble(dataGridView1[2, dataGridView1.CurrentRow.Index].Value) * Convert.ToDouble(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + "";
                }
                else
                {
                    // Clamps the quantity: Cantidad 8 with Disponible 5 becomes 5. Subtotal is
                    // left for the totales call in finally.
                    dataGridView1["Cantidad", dataGridView1.CurrentRow.Index].Value = dataGridView1["Disponible", dataGridView1.CurrentRow.Index].Value;
                }

            }
            catch (Exception ew)
            {
                MessageBox.Show("Error al modificar el precio: " + ew.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Column 3 is Cantidad. An error while editing any other column resets Precio
                // (column 2) to 1.
                dataGridView1[e.ColumnIndex == 3 ? 3 : 2, dataGridView1.CurrentRow.Index].Value = 1;
            }
            finally
            {
                totales();
            }
        }

        /// <summary>
        /// Opens the sales query non-modally with the company and cashier values, so selling can
        /// continue while it is open.
        /// </summary>
        private void verVentasToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new consultaGeneralVentas(em,n).Show();
        }

        /// <summary>
        /// Typing in the RFC box is discarded and focus moves to the code box. The RFC therefore
        /// changes through code such as the client dialog.
        /// </summary>
        private void tbx_rfc_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = (char)0;
        }

        /// <summary>
        /// Empty, but subscribed to groupBox2.Enter in the designer.
        /// </summary>
        private void groupBox2_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Discards every typed character and leaves focus where it is.
        /// </summary>
        private void comboBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.KeyChar = (char)0;
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Empty, but the designer subscribes it to tbx_venta.KeyUp.
        /// </summary>
        private void tbx_venta_KeyUp(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// F12 opens commandLine non-modally. Each press opens another window.
        /// </summary>
        private void tbx_venta_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F12)
            {
                new commandLine().Show();
            }
        }

        /// <summary>
        /// Empty, but subscribed to tbx_idproduct.TextChanged in the designer.
        /// </summary>
        private void tbx_idproduct_TextChanged(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Opens the invoice query modally with the same company and cashier values as the sales
        /// query.
        /// </summary>
        private void consultaDeFacturasToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new facturacion.consultaGeneralFacturas(em,n).ShowDialog();
        }

        /// <summary>
        /// Uses the ID (column 0) of the current row whatever cell was double-clicked, and shows
        /// the product details modally.
        /// </summary>
        private void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            new Punto_de_Venta.Almacen.ConsultaProd(dataGridView1[0,dataGridView1.CurrentRow.Index].Value.ToString()).ShowDialog();
        }

        /// <summary>
        /// Change is computed, never typed. Keystrokes here are swallowed and focus returns to the
        /// code box.
        /// </summary>
        private void tbx_cambio_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = (char)0;
        }

        /// <summary>
        /// Enter registers the sale through button1_Click and Backspace is allowed. Otherwise only
        /// digits and a single '.' get through, with at most two decimals. Example: from "12.3" the
        /// scan counts the point (0→1) and the '3' (1→2), so a digit is accepted and gives "12.34".
        /// The next key then hits the limit on the '4' and is rejected. The count covers the whole
        /// text, not the caret position, so once two decimals exist no digit can be inserted before
        /// the point either.
        /// </summary>
        private void tbx_pago_KeyPress(object sender, KeyPressEventArgs e)
        {

            if (e.KeyChar == (char)13) { this.button1_Click(sender,e); }
            else if (e.KeyChar == 8) e.Handled = false;
            else
            {
                const char ValidChar = '.';
                bool insert_ok = false;
                int NumDips = 0;
                for (int i = 0; i < tbx_pago.Text.Length; i++)
                {
                    // Counting begins at the point itself, so the point plus two digits fill the
                    // limit.
                    if (tbx_pago.Text[i] == ValidChar) insert_ok = true;
                    if (insert_ok && NumDips++ >= 2)
                    {
                        e.Handled = true;
                        return;
                    }

                }
                // A '.' is accepted only when the text has none yet. Letters, signs and other
                // characters are rejected.
                if (e.KeyChar >= '0' && e.KeyChar <= '9') e.Handled = false;
                else if (e.KeyChar == ValidChar) e.Handled = insert_ok;
                else e.Handled = true;
            }
            
            
        }

        private void tbx_rfc_TextChanged(object sender, EventArgs e)
        {

        }

        private void label5_Click(object sender, EventArgs e)
        {

        }

        private void label7_Click(object sender, EventArgs e)
        {

        }

        private void lbl_persona_Click(object sender, EventArgs e)
        {

        }

        private void tbx_nombre_TextChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Change is payment minus total, redone on every edit of the payment box. An empty or
        /// unparsable payment shows 0.00.
        /// </summary>
        private void tbx_pago_TextChanged(object sender, EventArgs e)
        {
            double cambio = 0;
            double pago;
            if (tbx_pago.Text != "" && double.TryParse(tbx_pago.Text, out pago))
            {
                // With a total of 222.00, a payment of 250 gives 28.00 and a payment of 200 gives
                // −22.00. The total is parsed from the text totales formatted.
                cambio = pago - Convert.ToDouble(tbx_total.Text);
            }
            tbx_cambio.Text = cambio.ToString("0.00");
        }

        /// <summary>
        /// F5–F9 shortcuts repeated for a payment-type control, with integer quantity arithmetic.
        /// </summary>
        private void cbx_tipoPago_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same F5–F9 shortcut set for the account-number box.
        /// </summary>
        private void tbx_noCuenta_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same F5–F9 shortcut set for a payment-form control.
        /// </summary>
        private void tbx_formaPago_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same F5–F9 shortcut set for the payment-conditions box.
        /// </summary>
        private void tbx_condicionesPago_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same F5–F9 shortcut set for the subtotal box. Its text is rewritten by totales after
        /// every change.
        /// </summary>
        private void tbx_subtotal_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
            
        }

        /// <summary>
        /// Same F5–F9 shortcut set for the IVA box.
        /// </summary>
        private void tbx_iva_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
            
        }

        /// <summary>
        /// Same F5–F9 shortcut set for the RFC box, so the cart can still be adjusted while the
        /// client fields have focus.
        /// </summary>
        private void tbx_rfc_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same F5–F9 shortcut set for the client name box.
        /// </summary>
        private void tbx_nombre_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        private void niceTab1_KeyPress(object sender, KeyPressEventArgs e)
        {

        }

        /// <summary>
        /// Same F5–F9 shortcut set for the tab control that holds the cart grid.
        /// </summary>
        private void niceTab1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Swallows the key and returns focus to the code box. Unlike the button2 and button3
        /// handlers, it does not copy the character.
        /// </summary>
        private void button4_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
             e.KeyChar = (char)0;
        }

        /// <summary>
        /// Same behavior as button4_KeyPress for the Detalles button.
        /// </summary>
        private void button5_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = (char)0;
        }

        /// <summary>
        /// Moves focus to the code box without clearing KeyChar.
        /// </summary>
        private void tbx_subtotal_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
        }

        /// <summary>
        /// Moves focus to the code box without clearing KeyChar, like the subtotal box.
        /// </summary>
        private void tbx_iva_KeyPress(object sender, KeyPressEventArgs e)
        {
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
        }

        /// <summary>
        /// Same F5–F9 shortcut set for the read-only change box.
        /// </summary>
        private void tbx_cambio_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same F5–F9 shortcut set for the add-client button.
        /// </summary>
        private void button4_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same F5–F9 shortcut set for the Detalles button.
        /// </summary>
        private void button5_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// The designer wires this to tbx_descuento's KeyDown. It carries the same F5–F9 shortcut
        /// set as the other boxes.
        /// </summary>
        private void textBox1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                new Almacen.selectProducto(0,em).ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)
            {
                tbx_pago.Focus();
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1;
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Every change to the discount box recomputes the totals. totales then writes the sum of
        /// the Descuento column back into this box, so the header discount shown is that sum rather
        /// than the typed figure.
        /// </summary>
        private void tbx_descuento_TextChanged(object sender, EventArgs e)
        {
            totales();
        }

        /// <summary>
        /// Same digit, single-point and two-decimal filter as tbx_pago_KeyPress, without the Enter
        /// shortcut. Enter is therefore rejected like any other non-digit.
        /// </summary>
        private void tbx_descuento_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 8)
            {
                e.Handled = false;
                return;
            }
            const char ValidChar = '.';
            bool insert_ok = false;
            int NumDips = 0;
            for (int i = 0; i < tbx_descuento.Text.Length; i++)
            {
                if (tbx_descuento.Text[i] == ValidChar) insert_ok = true;
                if (insert_ok && NumDips++ >= 2)
                {
                    e.Handled = true;
                    return;
                }

            }
            if (e.KeyChar >= '0' && e.KeyChar <= '9') e.Handled = false;
            else if (e.KeyChar == ValidChar) e.Handled = insert_ok;
            else e.Handled = true;
        }

        private void cbx_tipoPago_SelectedIndexChanged(object sender, EventArgs e)
        {

        }
    }
}
