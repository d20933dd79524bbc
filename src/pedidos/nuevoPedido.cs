/*
 * Builds a purchase order to a supplier in dataGridView1, either row by row from the almacen table
 * or all at once from a CFDI XML file, and keeps the total boxes in step through totales(), which
 * most edits, shortcuts and removals call. Registering checks the cart, then writes the pedidos
 * row, one carritoPedidos row per line and the stock changes or new almacen products through one
 * conexion inside a transaction, commits, prints a text ticket and clears the form. The company
 * RFC em, fixed by the constructor, scopes the queries, inserts and file paths, and grid cells are
 * addressed both by column index and by column name.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Printing;
using Punto_de_Venta.Clases.Models;

namespace Punto_de_Venta.pedidos
{
    public partial class nuevoPedido : Form
    {
        /// <summary>
        /// em is set once by the constructor and goes into every company-specific query, insert and
        /// path in this form; n is only read, as the second argument to the two consultation forms,
        /// and keeps its empty initial value within this file.
        /// </summary>
        string n = "", em = "";        //n: nombre usuario;  em: rfc empresa         
        /// <summary>
        /// Reset to an empty string by clear(); nothing else in this file writes it.
        /// </summary>
        public string no_proveedor = "";
        funciones fun = new funciones();
        /// <summary>
        /// button4_Click fills indexes 0 to 13 from the proveedores row that matches both tbx_rfc
        /// and tbx_nombre, and shows index 13 in lbl_persona.
        /// </summary>
        public string[] proveedor = new string[15];
        /// <summary>
        /// getDataEmpresa() fills indexes 0 to 19 by column position from the empresas row whose
        /// rfc is em; the ticket header reads several of them, and the print handler uses indexes 0
        /// and 19 to build the logo path.
        /// </summary>
        public string[] empresa = new string[20];   //variable para almacenar datos de la empresa
        public string[] datosVenta = new string[12];    //variable para guardar los datos de las ventas
        bool venta = false; //bandera para facturar despues de la venta
        public string opcionVenta = ""; //bandera para abrir datos de la venta
        public string comprobante = "";
        /// <summary>
        /// ticket() stores a fresh reader here before printing, and the PrintPage handler sets it
        /// back to null once the last line is drawn, so the next print job starts again from the
        /// first line of richTextBox1.
        /// </summary>
        System.IO.StringReader lectorTicket;   //texto pendiente de imprimir entre paginas

        /// <summary>
        /// em is stored before InitializeComponent, so it is already set when the Load handler and
        /// every later event handler read it.
        /// </summary>
        public nuevoPedido(string empresa)
        {
            em = empresa;
            InitializeComponent();
        }        

        //metodo para seleccionar producto
        private void button2_Click(object sender, EventArgs e)
        {
            // The picker runs modally with this form as owner, so totales() and the refocus run
            // only after it closes, and the totals reflect whatever rows the grid holds at that
            // moment.
            Almacen.selectProducto sp = new Almacen.selectProducto(1, em);
            sp.ShowDialog(this);
            totales();
            tbx_idproduct.Focus();
        }

        //metodo para agregar producto a la venta
        private void button3_Click(object sender, EventArgs e)
        {
            // The typed ID is looked up in almacen twice: the first query only decides whether the
            // product exists at all, and the second, run only when no cart row already carries
            // that ID, reads the fields for a new row.
            conexion cn = new conexion();
            cn.conexionDB().Open();
            bool existe = false;
            // The ID is passed as a parameter, so any text typed into tbx_idproduct is matched
            // literally against id_producto.
            string sql = "select * from almacen where id_producto=@id";
            cn.comando = new System.Data.SQLite.SQLiteCommand(sql, cn.conexionDB());
            cn.comando.Parameters.AddWithValue("@id", tbx_idproduct.Text);
            cn.lector = cn.comando.ExecuteReader();

            // Only the presence of a first row matters here; its column values are not read until
            // the second query.
            if (cn.lector.Read())
            {
                existe = true;
            }
            else
            {
                //seleccionar producto sin codigo
                Almacen.almacenarProductos a = new Almacen.almacenarProductos(tbx_idproduct.Text,0);
                // An unknown ID opens almacenarProductos with the typed text; nothing is added to
                // the cart in this call even if the product gets saved there, so the user has to
                // press Agregar or Enter again to add it.
                a.ShowDialog();
            }
            // The first reader is closed before the connection is closed and possibly reopened for
            // the second query below.
            cn.lector.Close();
            cn.conexionDB().Close();

            if (existe == true)
            {
                bool sumar = false;
                // Every cart row is scanned, not only the first. Any row whose ID text equals the
                // typed ID sets sumar, even when its quantity could not be raised, so an ID
                // already in the cart never gets a second row.
                for (int a = 0; a < dataGridView1.Rows.Count; a++)
                {
                    
                    if (dataGridView1[0, a].Value.ToString() == tbx_idproduct.Text)
                    {
                        // The quantity is raised by one only while column 3 is below the value in
                        // column 5. Example: 2 and 5 give 3; with 5 and 5 the row stays as it is,
                        // but sumar is still set.
                        if (Convert.ToInt32(dataGridView1[3, a].Value) < Convert.ToInt32(dataGridView1[5, a].Value))
                        {
                            int cantidad = Convert.ToInt32(dataGridView1[3, a].Value);
                            // The new quantity is stored as text, like every value this method
                            // writes; totales() calls ToString() before parsing, so text and
                            // numeric cell values both work there.
                            dataGridView1[3, a].Value = (cantidad + 1).ToString();
                        }
                        sumar = true;
                    }
                }
                
                    if (sumar == false)
                    {
                        // Reopened for the second lookup. This branch runs only when the product
                        // exists in almacen and is not in the cart yet.
                        cn.conexionDB().Open();
                        sql = "select * from almacen where id_producto=@id";
                        cn.comando = new System.Data.SQLite.SQLiteCommand(sql, cn.conexionDB());
                        cn.comando.Parameters.AddWithValue("@id", tbx_idproduct.Text);
                        cn.lector = cn.comando.ExecuteReader();
                        if (cn.lector.Read())
                        {
                            // A product with a stock of zero or less is not added and only the
                            // alert is shown; the typed ID is still cleared afterwards.
                            if (Convert.ToInt32(cn.lector["cantidad"].ToString()) > 0)
                            {
                                // Rows.Add(1) appends one empty row, which is then the last row,
                                // so RowCount - 1 addresses it in each assignment below.
                                dataGridView1.Rows.Add(1);
                                dataGridView1[0, dataGridView1.RowCount - 1].Value = cn.lector["id_producto"].ToString();
                                dataGridView1[1, dataGridView1.RowCount - 1].Value = cn.lector["nombre"].ToString();                                
                                // Price and Subtotal both start as precio_venta, because the new
                                // row starts with a quantity of 1; totales() rewrites Subtotal as
                                // price times quantity right afterwards.
                                dataGridView1[2, dataGridView1.RowCount - 1].Value = cn.lector["precio_venta"].ToString();
                                dataGridView1[3, dataGridView1.RowCount - 1].Value = 1.ToString();
                                dataGridView1[4, dataGridView1.RowCount - 1].Value = cn.lector["precio_venta"].ToString();
                                dataGridView1[5, dataGridView1.RowCount - 1].Value = cn.lector["cantidad"].ToString();
                                dataGridView1[6, dataGridView1.RowCount - 1].Value = cn.lector["medida"].ToString();
                                // The tasa text lands in the ColIVA combo column, whose items are
                                // "16", "0" and "Exento"; totales() adds IVA for a row only when
                                // this cell reads exactly "16".
                                dataGridView1[7, dataGridView1.RowCount - 1].Value = cn.lector["tasa"].ToString();
                                // Descuento is given "0" so that totales() has a number to parse;
                                // totales() calls ToString() on this cell and on Precio, Cantidad
                                // and ColIVA, so none of them may be left null on any row.
                                dataGridView1["Descuento", dataGridView1.RowCount - 1].Value = "0";
                                
                            }
                            else
                            {
                                MessageBox.Show("No cuentas con suficiente producto", "Alerta", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        cn.lector.Close();
                        cn.conexionDB().Close();
                    }
                    // The input is cleared only on this path; when the ID was unknown it stays in
                    // the box for the registration form and for the next attempt.
                    tbx_idproduct.Clear();
            }
            // Reached on every path. When no second query ran, these are the reader and command
            // left over from the first lookup.
            cn.lector.Dispose();
            cn.comando.Dispose();
            cn.conexionDB().Dispose();
            // Recalculates for every outcome, including the unknown-ID and no-stock paths, and
            // returns the focus to the ID box for the next entry.
            totales();
            tbx_idproduct.Focus();
        }

        //Carga el numero de venta+1
        private void vender_Load(object sender, EventArgs e)
        {
            funciones f = new funciones();
            // The proposed number is the highest id_pedido plus one, so an empty pedidos table
            // gives 1. button1_Click reads it again just before registering.
            tbx_venta.Text = (no_venta() + 1).ToString();
            // Column indexes follow the designer order: 0 ID, 1 Nombre, 2 Precio, 3 Cantidad, 4
            // Subtotal. Name and Subtotal become read-only while ID, price and quantity stay
            // editable; edits to those end in dataGridView1_CellEndEdit.
            dataGridView1.Columns[0].ReadOnly = false;
            dataGridView1.Columns[1].ReadOnly = true;
            dataGridView1.Columns[2].ReadOnly = false;
            dataGridView1.Columns[3].ReadOnly = false;
            dataGridView1.Columns[4].ReadOnly = true;
            // These three catalog fills must come before the SelectedValue assignment below,
            // because that value is matched against the clave values they bind.
            FormasDePago();
            MetodosDePago();
            UsoCFDI();
            // Selects the usage whose clave is "G03" from the list bound just above.
            cbx_usoCfdi.SelectedValue = "G03";
        }
        /// <summary>
        /// Metodo para llenar el Combobox de las Formas de Pago
        /// </summary>
        void FormasDePago()
        {
            // ValueMember is clave, so SelectedValue yields the key that realizarVenta stores as
            // formaPago and that verXML assigns from the XML.
            CatalogoFormasDePago formasDePago = new CatalogoFormasDePago();
            cbx_FormaPago.DataSource = formasDePago.Fill();
            cbx_FormaPago.ValueMember = "clave";
            cbx_FormaPago.DisplayMember = "descripcion";
        }
        /// <summary>
        /// Metodo para llenar el combobox de los Metodos de Pago
        /// </summary>
        void MetodosDePago()
        {
            // ValueMember is clave, so SelectedValue holds the key written as metodoPago and set
            // by verXML from the XML.
            MetodoPago metodosDePago = new MetodoPago();
            cbx_MetodoPago.DataSource = metodosDePago.Fill();
            cbx_MetodoPago.ValueMember = "clave";
            cbx_MetodoPago.DisplayMember = "descripcion";
        }

        /// <summary>
        /// Metodo para llenar el combobox del uso del CFDI
        /// </summary>
        void UsoCFDI()
        {
            // Bound by clave, which lets vender_Load preselect "G03" by key.
            CatalogoUsoCFDI usosCdfi = new CatalogoUsoCFDI();
            cbx_usoCfdi.DataSource = usosCdfi.Fill();
            cbx_usoCfdi.ValueMember = "clave";
            cbx_usoCfdi.DisplayMember = "descripcion";
        }
        //obtener el ultimo numero de pedido
        private int no_venta()
        {
            // Reads only the first row of a descending sort, which is the highest id_pedido, and
            // returns 0 when the table is empty. Example: ids 3, 7 and 12 give 12, so the form
            // proposes 13.
            conexion cn = new conexion();
            int residuo = 0;
            cn.conexionDB().Open();
            string sql = "SELECT pedidos.id_pedido FROM pedidos ORDER BY pedidos.id_pedido DESC";
            cn.comando = new System.Data.SQLite.SQLiteCommand(sql, cn.conexionDB());
            cn.lector = cn.comando.ExecuteReader();
            if (cn.lector.Read())
            {
                // The value goes through ToString before conversion, so a stored id that is not a
                // whole number would throw here.
                residuo = Convert.ToInt32(cn.lector[0].ToString());
            }
            cn.conexionDB().Close();
            cn.lector.Dispose();
            cn.conexionDB().Dispose();
            cn.comando.Dispose();
            return residuo;
        }

        //método recalcular totales
        private void totales()
        {
            // Rebuilds every figure from the grid on each call, so it can be called after any
            // change. Example: one row at 100.00 × 2 with Descuento 10 and IVA "16" gives subtotal
            // 200.00, IVA (200 − 10) × 0.16 = 30.40, tbx_subtotal2 230.40 and total 230.40 − 10 =
            // 220.40. The text of tbx_descuento does not enter these sums; only the per-row
            // Descuento cells do.
            double subtotal = 0;
            double iva = 0;
            double descuentos = 0;
            // An empty grid skips the loop and writes 0.00 to all four boxes. Each row needs
            // non-null Precio, Cantidad, Descuento and ColIVA cells parseable in the current
            // culture.
            for (int a = 0; a < dataGridView1.Rows.Count; a++)
            {
                //recalcular subtotal
                double precio = Convert.ToDouble(dataGridView1["Precio", a].Value.ToString());
                double cantidad = Convert.ToDouble(dataGridView1["Cantidad", a].Value.ToString());
                // Subtotal is rewritten on every row, so a value typed or loaded into that cell is
                // always replaced by Precio × Cantidad with two decimals.
                dataGridView1["Subtotal", a].Value = (precio * cantidad).ToString("0.00");

                //recalcular subtotal con descuento
                double descuento = Convert.ToDouble(dataGridView1["Descuento", a].Value.ToString());
                // Row discounts are summed whatever the row's IVA, and only the total subtracts
                // them.
                descuentos += descuento;

                //calcular total de iva
                if (dataGridView1["ColIVA", a].Value.ToString() == "16")//obtiene solo los productos con iva
                {
                    // IVA is taken on the discounted row amount and rounded to two decimals per
                    // row before it is added. Example: subtotal 33.33 with no discount gives
                    // 5.3328, added as 5.33.
                    iva += double.Parse(((Convert.ToDouble(dataGridView1["Subtotal", a].Value.ToString()) - descuento) * 0.16).ToString("0.00"));
                    // Both branches add the full, undiscounted row subtotal; they differ only in
                    // the IVA step.
                    subtotal += Convert.ToDouble(dataGridView1["Subtotal", a].Value.ToString());
                }
                else
                {
                    subtotal += Convert.ToDouble(dataGridView1["Subtotal", a].Value.ToString());
                }
            }
            // tbx_subtotal shows the line subtotals, tbx_subtotal2 adds IVA, and tbx_total then
            // subtracts the summed row discounts.
            tbx_subtotal.Text = subtotal.ToString("0.00");
            tbx_iva.Text = (iva).ToString("0.00");
            tbx_subtotal2.Text = (subtotal + iva).ToString("0.00");
            tbx_total.Text = (subtotal + iva - descuentos).ToString("0.00");            
        }

        //obtener datos empresa
        private Boolean getDataEmpresa()
        {
            // Loads the empresas row whose rfc is em into empresa[0..19] by column position, so
            // the array layout follows the table's column order. With no match it returns false
            // and leaves the array unchanged.
            conexion c = new conexion();
            bool datos = false;
            c.conexionDB().Open();
            c.comando = new System.Data.SQLite.SQLiteCommand("select * from empresas where rfc=@rfc", c.conexionDB());
            c.comando.Parameters.AddWithValue("@rfc", em);
            c.lector = c.comando.ExecuteReader();
            if (c.lector.Read())
            {
                datos = true;
                // Every column from 0 to 19 is read, so the empresas table must have at least 20
                // columns or this read throws.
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
                empresa[11] = c.lector[11].ToString();  //año edicion
                empresa[12] = c.lector[12].ToString();  //tipo de letra
                empresa[13] = c.lector[13].ToString();  //tamaño de letra
                empresa[14] = c.lector[14].ToString();  //tipo impresion
                empresa[15] = c.lector[15].ToString();  //emisor
                empresa[16] = c.lector[16].ToString();  //regimen fiscal
                empresa[17] = c.lector[17].ToString();  //leyenda
                empresa[18] = c.lector[18].ToString();  //cp expedicion
                empresa[19] = c.lector[19].ToString();  //Detalles del ticket
            }
            // The return value is not checked by llenarRichTbx; if no row matched, entries that
            // were never filled are null and join the ticket text as empty strings.
            c.conexionDB().Close();
            c.lector.Dispose();
            c.conexionDB().Dispose();
            c.comando.Dispose();
            return datos;
        }
        #region impresion ticket

        private void ticket()
        {
            // The ticket text is built before the dialog opens; cancelling the dialog prints
            // nothing but leaves that text in richTextBox1.
            llenarRichTbx();
            PrintDocument p = new PrintDocument();
            PrintDialog pdform = new PrintDialog();
            pdform.Document = p;
            if (pdform.ShowDialog() == DialogResult.OK)
            {

                // A new reader on the full ticket text is stored in lectorTicket, where the
                // PrintPage handler continues reading from one page to the next.
                System.IO.StringReader texto = new System.IO.StringReader(richTextBox1.Text);
                lectorTicket = texto;
                // The handler is attached to a new PrintDocument on each call, so it only serves
                // this print job.
                p.PrintPage += new PrintPageEventHandler(DocumentToPrint_PrintPage);
                // Print() raises PrintPage once per page until the handler sets HasMorePages to
                // false.
                p.Print();
            }
        }
        //impresion de ticket anexo
        public void DocumentToPrint_PrintPage(object sender, PrintPageEventArgs e)
        {
            // Falls back to a reader over the current ticket text when none is pending, so the
            // handler can also run without ticket() having stored one.
            if (lectorTicket == null) lectorTicket = new System.IO.StringReader(richTextBox1.Text);
            System.IO.StringReader texto = lectorTicket;
            float nLineasPorPag = 0;
            float YPositionPorPagina = 0;
            int Conteo = 0;
            // Drawing starts at 2 % of the page's left margin, close to the paper edge. Example:
            // with a left margin of 100 hundredths of an inch, leftMargin is 100 − 98 = 2.
            float leftMargin = (float)(e.MarginBounds.Left - Convert.ToDouble(e.MarginBounds.Left) * .98);
            float topMargin = (float)(e.MarginBounds.Top - Convert.ToDouble(e.MarginBounds.Left) * .98);
            string linea = null;
            Font fuenteImprimir = richTextBox1.Font;
            // Calculate the number of lines per page.
            SolidBrush sb = new SolidBrush(Color.Black);
            // Lines per page is the margin height divided by the font's line height. Example: 900
            // and 13 give about 69.2, so Conteo 0 to 69 draws 70 lines.
            nLineasPorPag = e.MarginBounds.Height / fuenteImprimir.GetHeight(e.Graphics);
            // Conteo is tested before ReadLine, so when the page is full no further line is read
            // and lost; the next page resumes at the following line.
            while (Conteo < nLineasPorPag && ((linea = texto.ReadLine()) != null))
            {
                // The vertical position also starts from leftMargin, so the first line sits that
                // small offset from the top of the page.
                YPositionPorPagina = leftMargin + (Conteo * fuenteImprimir.GetHeight(e.Graphics));
                e.Graphics.DrawString(linea, fuenteImprimir, sb, leftMargin, YPositionPorPagina, new StringFormat());
                Conteo++;
            }
            // linea is non-null only when the loop stopped on the page limit, so another page is
            // requested. When the reader ran dry, the stored reader is dropped so a later job
            // starts over.
            if (linea != null)
            {
                e.HasMorePages = true;
            }
            else
            {
                e.HasMorePages = false;
                lectorTicket = null;
            }            
            // The logo comes from the company's data folder, named by empresa[0], and file
            // empresa[19], so getDataEmpresa() must have filled empresa before printing, as
            // llenarRichTbx does.
            string path = @"C:\database\data_" + this.empresa[0] + @"/" + empresa[19];
            Image i = Image.FromFile(path);
            // The logo is scaled to 250 × 100 and drawn at the top of every page, over the blank
            // lines the ticket text starts with.
            Bitmap nBMP = new Bitmap(i, 250, 100);
            e.Graphics.DrawImage(nBMP, 5, -10, 250, 100);
            sb.Dispose();
        }

        private void llenarRichTbx()
        {
            // Refreshes empresa from the database on each ticket, so changes to the company row
            // show up without reopening the form.
            getDataEmpresa();
            richTextBox1.Text = "";

            // The header is built from empresa positions 2, 4, 6, 10, 7 and 5, that is, from those
            // columns of the empresas row, in that order.
            string cab = empresa[2] + " " + empresa[4] + "\n" +
           "COL. " + empresa[6] + ", " + empresa[10] + "\n" +
           empresa[7] + ", CP: " + empresa[5];

            //Cargamos cabecera
            richTextBox1.Text += "\n\n\n\n\n\n                            \n" + cab + "\nFolio: " + tbx_venta.Text + "               " + DateTime.Today.ToShortDateString() + "\n";
            //Cargamos los productos del carrito
            richTextBox1.Text += "-------------------------------------------\n";
            // Item lines are a fixed layout of 5 characters for quantity, a space, 27 for the
            // name, a space and 9 for the subtotal, 43 in all, which lines up in the Consolas font
            // richTextBox1 uses.
            richTextBox1.Text += "Cant  Concepto                    Sub     \n";
            richTextBox1.Text += "-------------------------------------------\n";
            for (int a = 0; a < dataGridView1.Rows.Count; a++)
            {
                // Any exception in a row, such as a null cell, ends that row's output at the
                // failing column, and the loop moves on to the next row without stopping the
                // ticket.
                try
                {
                    //imprime cantidad
                    for (int i = 0; i < 5; i++)
                    {
                        // Each field is padded with spaces or cut to its width. Example: quantity
                        // "12" becomes "12   ", and a 40-character name keeps only its first 27
                        // characters.
                        if (i < dataGridView1[3, a].Value.ToString().Length)
                            richTextBox1.Text += dataGridView1[3, a].Value.ToString()[i];
                        else
                            richTextBox1.Text += " ";
                    }
                    richTextBox1.Text += " ";
                    //imprime nombre
                    for (int i = 0; i < 27; i++)
                    {
                        if (i < dataGridView1[1, a].Value.ToString().Length)
                            richTextBox1.Text += dataGridView1[1, a].Value.ToString()[i];
                        else
                            richTextBox1.Text += " ";
                    }
                    richTextBox1.Text += " ";
                    //imprime subtotal

                    for (int i = 0; i < 9; i++)
                    {
                        // The subtotal is printed from column 4 as text, so "1234.50" fills 7 of
                        // its 9 places and gets 2 spaces after it.
                        if (i < dataGridView1[4, a].Value.ToString().Length)
                            richTextBox1.Text += dataGridView1[4, a].Value.ToString()[i];
                        else
                            richTextBox1.Text += " ";
                    }
                    richTextBox1.Text += "\n";
                }
                catch (Exception)
                {
                }
            }            
            
            richTextBox1.Text += "-------------------------------------------\n\n";
            // The Subtotal line shows tbx_subtotal2, that is, subtotal plus IVA, followed by the
            // form-level discount text and the total.
            richTextBox1.Text += "Subtotal:                  $ " + tbx_subtotal2.Text + "\n";
            richTextBox1.Text += "Descuento:                 $ " + tbx_descuento.Text + "\n";
            richTextBox1.Text += "Total:                     $ " + tbx_total.Text + "\n\n";
            richTextBox1.Text += "Datos de compra a proveedor\n\n";
        }
        #endregion


        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                // The order number is read again just before registering, so a pedidos row added
                // since the form loaded does not get its number reused.
                tbx_venta.Text = (no_venta() + 1).ToString();
                realizarVenta();
            }
            catch (Exception v)
            {
                // Catches whatever realizarVenta lets through, including failures from no_venta()
                // itself, and shows the full exception text.
                MessageBox.Show("Ocurrio un problema durante el registro de la venta: " + v, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        //método para limpiar componentes
        private void clear()
        {
            // Clearing the grid empties the cart; tbx_total is reset directly, while tbx_subtotal,
            // tbx_iva and tbx_subtotal2 return to 0.00 only when a totales() call follows, as from
            // RowsRemoved or from tbx_descuento's TextChanged when it had text.
            dataGridView1.Rows.Clear();
            // Proposes the next number right away, so the form is ready for another order after a
            // registration.
            tbx_venta.Text = (no_venta() + 1).ToString();
            tbx_idproduct.Text = "";
            tbx_total.Text = "0.00";
            tbx_rfc.Clear();
            tbx_nombre.Clear();
            tbx_idproduct.Focus();
            lbl_persona.Text = "";
            no_proveedor = "";
            opcionVenta = "";//no borrar
            tbx_descuento.Clear();
            venta = false;
        }
        private String encriptar(string txt)
        {
            return txt;
        }

        //relizar venta
        private void realizarVenta()
        {
            // Checks run in this order: the cart has rows, every row has an ID, tbx_rfc is filled,
            // and the user confirms. Each failing check only shows a message and writes nothing.
            bool actualizar = false;
            if (dataGridView1.Rows.Count > 0)
            {
                bool emptyId = false;
                for (int i = 0; i < dataGridView1.Rows.Count; i++)
                {
                    // Null and empty IDs both count as missing, because the ID becomes the key for
                    // carritoPedidos and almacen.
                    if (dataGridView1[0, i].Value == null || dataGridView1[0, i].Value.ToString() == string.Empty)
                    {
                        emptyId = true;
                    }
                }

                if (!emptyId)
                {
                    if (tbx_rfc.Text != "" )
                    {
                        if (MessageBox.Show("¿Desea registrar el pedido?", "Pregunta", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            // The price answer only affects sumarProducto for products already in
                            // almacen; new products always get their price from the grid.
                            if (MessageBox.Show("¿Deseas actualizar precios?", "Pregunta", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                actualizar = true;
                            }
                            // ExisteProveedor and ExisteProducto open their own connections, so
                            // they see only committed data, not rows inserted earlier through c in
                            // this transaction.
                            conexion c = new conexion();
                            bool registrado = false;
                            try
                            {
                                //fecha
                                string fecha = DateTime.Now.Year + "/" + DateTime.Now.Month + "/" + DateTime.Now.Day;
                                c.conexionDB().Open();
                                // Every write below goes through c and is committed only after the
                                // last cart row has been processed; a failure before the commit
                                // rolls all of them back.
                                c.trans = c.conexionDB().BeginTransaction();

                                // añadir proveedor
                                if (!ExisteProveedor(tbx_rfc.Text))
                                {
                                    // The supplier row is created from tbx_rfc and tbx_nombre
                                    // only, inside the same transaction as the order.
                                    AgregarProveedor(c);
                                }

                                // code is the XML file name without folder or extension, and an
                                // empty string when no XML was loaded; it is stored as the order's
                                // archivo and names the copied file.
                                string code = System.IO.Path.GetFileNameWithoutExtension(tbx_xml.Text);
                                // The insert is positional, so the pedidos columns must be exactly
                                // these thirteen in this order; the order number is concatenated
                                // as a whole number and the other values are parameters.
                                string sql = "insert into pedidos values(" + Convert.ToInt32(tbx_venta.Text) + ",@fecha,@rfc,@empresa,@archivo,@formaPago,'si','Venta',@noCuenta,@metodoPago,@condiciones,@nombre,@descuento)";
                                c.comando = new System.Data.SQLite.SQLiteCommand(sql, c.conexionDB());
                                c.comando.Parameters.AddWithValue("@fecha", fecha);
                                c.comando.Parameters.AddWithValue("@rfc", tbx_rfc.Text);
                                c.comando.Parameters.AddWithValue("@empresa", em);
                                c.comando.Parameters.AddWithValue("@archivo", code);
                                // Convert.ToString gives an empty string when nothing is selected,
                                // so a missing payment form or method is stored as "" rather than
                                // failing.
                                c.comando.Parameters.AddWithValue("@formaPago", Convert.ToString(cbx_FormaPago.SelectedValue));
                                c.comando.Parameters.AddWithValue("@noCuenta", tbx_noCuenta.Text);
                                c.comando.Parameters.AddWithValue("@metodoPago", Convert.ToString(cbx_MetodoPago.SelectedValue));
                                c.comando.Parameters.AddWithValue("@condiciones", tbx_condicionesPago.Text);
                                c.comando.Parameters.AddWithValue("@nombre", tbx_nombre.Text);
                                // The form-level discount is stored as typed, which may be an
                                // empty string.
                                c.comando.Parameters.AddWithValue("@descuento", tbx_descuento.Text);
                                c.comando.ExecuteNonQuery();

                                for (int a = 0; a < dataGridView1.Rows.Count; a++)
                                {
                                    // Quantity, price and discount are parsed in the current
                                    // culture and written back into the SQL text as quoted
                                    // strings; the price is rounded to two decimals.
                                    string id = dataGridView1[0, a].Value.ToString();
                                    double cantidad = Convert.ToDouble(dataGridView1[3, a].Value.ToString());
                                    double precio = Convert.ToDouble(dataGridView1[2, a].Value.ToString());
                                    double descuento = Convert.ToDouble(dataGridView1["Descuento", a].Value.ToString());
                                    string sql2 = "insert into carritoPedidos values(@id,'" + Convert.ToInt32(tbx_venta.Text) + "','" + cantidad + "','" + precio.ToString("0.00") + "',@empresa,'" + descuento + "')";
                                    c.comando = new System.Data.SQLite.SQLiteCommand(sql2, c.conexionDB());
                                    c.comando.Parameters.AddWithValue("@id", id);
                                    c.comando.Parameters.AddWithValue("@empresa", em);
                                    c.comando.ExecuteNonQuery();

                                    // Per row, a product already in almacen gets its stock
                                    // increased, and optionally its price updated, while an
                                    // unknown product is inserted with the row's data.
                                    if (ExisteProducto(id))
                                    {
                                        string tasa = dataGridView1["ColIVA", a].Value.ToString();
                                        sumarProducto(c, id, cantidad, precio, actualizar,tasa);    //suma productos comprados
                                    }
                                    else
                                    {
                                        agregarProducto(c,a);     //agrega producto nuevo
                                    }
                                }
                                // Once the commit succeeds registrado is set, and any later
                                // exception from the ticket, clear or XML copy takes the
                                // "registered" branch below without a rollback.
                                c.trans.Commit();
                                registrado = true;
                                MessageBox.Show("Pedido registrado", "Producto Vendido", MessageBoxButtons.OK, MessageBoxIcon.Information);

                                //mostrar ticket
                                ticket();
                                // clear() must come after ticket(), which reads the grid,
                                // tbx_venta and the total boxes; clear() also loads the next order
                                // number.
                                clear();
                                venta = true;
                                //copiar el xml
                                if (tbx_xml.Text != string.Empty) 
                                {
                                    // The XML is copied into the company's folder as code.xml only
                                    // when no file of that name exists; the folder has to exist
                                    // already, or File.Copy throws and the registered-but-failed
                                    // message appears.
                                    string newPath = string.Format(@"C:/facturasDir/{0}/",em) + code + ".xml";
                                    if (!File.Exists(newPath)) 
                                    {
                                        File.Copy(tbx_xml.Text, newPath, true);
                                    }
                                }
                                // Cleared here and not in clear(), so the XML path is reset only
                                // after a registration.
                                tbx_xml.Text = "";
                            }
                            catch (Exception exc)
                            {
                                // A committed order cannot be rolled back, so this branch only
                                // reports the problem and resets the form.
                                if (registrado)
                                {
                                    MessageBox.Show("El pedido se registro, pero ocurrio un problema: " + exc, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    clear();
                                    tbx_xml.Text = "";
                                    venta = true;
                                }
                                else
                                {
                                    MessageBox.Show("Ocurrio un problema: " + exc, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    // Undoes the supplier, order, cart and stock writes made
                                    // through c before the failure.
                                    c.trans.Rollback();
                                }
                            }
                            finally
                            {
                                // Runs on every path, after a commit or a rollback.
                                c.trans.Dispose();
                                c.conexionDB().Close();
                                c.conexionDB().Dispose();
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("No es posible registrar el pedido debido a que no tienes un proveedor seleccionado", "Selecciona un proveedor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else 
                {
                    MessageBox.Show("Coloca numeros de identificacion a tus productos", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show("No es posible realizar un pedido vacio.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        //asigna un archivo a la venta
        private void asignarArchivoVenta(string rfc_empresa, string archivo, string id)
        {
            // Sets the archivo of the pedidos row that matches both rfc_empresa and id_venta, on
            // its own connection outside any transaction; closing is left to c.Dispose().
            conexion c = new conexion();
            c.conexionDB().Open();
            string sql = "update pedidos set archivo=@archivo where rfc_empresa=@rfcEmpresa and id_venta=@id";
            c.comando = new System.Data.SQLite.SQLiteCommand(sql, c.conexionDB());
            c.comando.Parameters.AddWithValue("@archivo", archivo);
            c.comando.Parameters.AddWithValue("@rfcEmpresa", rfc_empresa);
            c.comando.Parameters.AddWithValue("@id", id);
            c.comando.ExecuteNonQuery();
            c.Dispose();
        }
        //verifica si existe un producto
        private bool ExisteProducto(string id)
        {
            // Returns true when any almacen row has this id, using its own connection; closing is
            // left to c.Dispose().
            bool retorno = false;
            conexion c = new conexion();
            c.conexionDB().Open();
            string sql = "select * from almacen where id_producto=@id";
            c.comando = new System.Data.SQLite.SQLiteCommand(sql, c.conexionDB());
            c.comando.Parameters.AddWithValue("@id", id);
            c.lector = c.comando.ExecuteReader();
            if (c.lector.Read())
            {
                retorno = true;
            }
            c.Dispose();
            return retorno;
        }
        private bool ExisteProveedor(string rfc)
        {
            // Returns true when any proveedores row has this rfc; as with ExisteProducto, it reads
            // outside realizarVenta's transaction.
            bool retorno = false;
            conexion c = new conexion();
            c.conexionDB().Open();
            string sql = "select * from proveedores where rfc=@rfc";
            c.comando = new System.Data.SQLite.SQLiteCommand(sql, c.conexionDB());
            c.comando.Parameters.AddWithValue("@rfc", rfc);
            c.lector = c.comando.ExecuteReader();
            if (c.lector.Read())
            {
                retorno = true;
            }
            c.Dispose();
            return retorno;
        }
        private void AgregarProveedor(conexion c)
        {
            // Runs on the caller's conexion, so it belongs to the order's transaction; only rfc
            // and nombre are set and the remaining columns get empty strings.
            c.comando = new System.Data.SQLite.SQLiteCommand("insert into proveedores values(@rfc,@nombre,'','','','','','','','','','','','')", c.conexionDB());
            c.comando.Parameters.AddWithValue("@rfc", tbx_rfc.Text);
            c.comando.Parameters.AddWithValue("@nombre", tbx_nombre.Text);
            c.comando.ExecuteNonQuery();
        }
        //suma inventario de productos
        private void sumarProducto(conexion c, string producto, double cantidad, double precio, bool actualizar, string tasa)
        {
            // Stock always grows by the ordered quantity; with actualizar the selling price is
            // also replaced by the grid price, raised by 16 % when tasa is "16".
            if (actualizar)
            {
                if (tasa == "16")
                {
                    // Example: 250 becomes 250 + 40 = 290.
                    precio = precio + (precio * 0.16);
                }
                // Quantity and price are written into the SQL as the double's current-culture
                // text; example: 3 gives "cantidad=cantidad+3".
                c.comando = new System.Data.SQLite.SQLiteCommand("update almacen set cantidad=cantidad+" + cantidad + ",precio_venta='" + precio + "' where id_producto=@producto", c.conexionDB());
            }
            else
            {
                c.comando = new System.Data.SQLite.SQLiteCommand("update almacen set cantidad=cantidad+" + cantidad + " where id_producto=@producto", c.conexionDB());
            }
            c.comando.Parameters.AddWithValue("@producto", producto);
            c.comando.ExecuteNonQuery();
        }
        //agrega un nuevo producto al almacen
        private void agregarProducto(conexion c,int indice)
        {
            // Every cell read here must be non-null; ClaveProducto and Medida are hidden columns
            // that verXML fills for rows loaded from XML.
            string id = dataGridView1[0, indice].Value.ToString();
            string nombre = dataGridView1[1, indice].Value.ToString();
            string descripcion = dataGridView1["ClaveProducto", indice].Value.ToString();            
            double precio = Convert.ToDouble(dataGridView1[2, indice].Value.ToString());
            string cantidad = dataGridView1[3, indice].Value.ToString();         
            string medida = dataGridView1[6, indice].Value.ToString();
            string tasa = dataGridView1["ColIVA", indice].Value.ToString();

            // Example: price 100 with tasa "16" is stored as 116.
            if (tasa == "16")
            {
                precio = precio + (precio * 0.16);
            }

            // precio_compra and precio_venta both receive the same value, which includes the 16 %
            // whenever tasa is "16"; marca and img are left empty.
            string sql = "insert into almacen (id_producto,nombre,descripcion,marca,precio_compra,precio_venta,cantidad,medida,tasa,img) " +
                "values(@id,@nombre,@descripcion,'',@precio,@precio,@cantidad,@medida,@tasa,'')";
            c.comando = new System.Data.SQLite.SQLiteCommand(sql, c.conexionDB());
            c.comando.Parameters.AddWithValue("@id", id);
            c.comando.Parameters.AddWithValue("@nombre", nombre);
            c.comando.Parameters.AddWithValue("@descripcion", descripcion);
            c.comando.Parameters.AddWithValue("@precio", precio.ToString());
            c.comando.Parameters.AddWithValue("@cantidad", cantidad);
            c.comando.Parameters.AddWithValue("@medida", medida);
            c.comando.Parameters.AddWithValue("@tasa", tasa);
            c.comando.ExecuteNonQuery();
        }
        //buscar producto por id click
        private void tbx_idproduct_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter (character 13) runs the same lookup as the Agregar button.
            if (e.KeyChar == (char)13)
            {
                button3_Click(sender, e);
            }
        }
        //recalcular totales al eliminar filas
        private void dataGridView1_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            // Raised by RemoveAt and by clearing the rows, so every removal path recalculates,
            // including clear().
            totales();
        }

        private void tbx_venta_KeyPress(object sender, KeyPressEventArgs e)
        {
            // A key typed in the order number box becomes the first character of the product ID,
            // and the caret goes after it so typing continues there.
            tbx_idproduct.Text = e.KeyChar.ToString() == null ? "" : e.KeyChar.ToString();
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            // Setting KeyChar to '\0' discards the character in tbx_venta, so the order number
            // cannot be changed by typing.
            e.KeyChar = '\0';
        }

        private void tbx_total_KeyPress(object sender, KeyPressEventArgs e)
        {
            // The character is dropped rather than copied, and only the focus moves to the ID box.
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = '\0';
        }

        private void vender_KeyDown(object sender, KeyEventArgs e)
        {
            // With KeyPreview left at its default, this runs only when the form itself has the
            // key; leaving Handled false lets Alt+F4 close the form as usual.
            if (e.Alt == true && e.KeyCode == Keys.F4)
            {
                e.Handled = false;
            }
        }

        private void tbx_idproduct_KeyDown(object sender, KeyEventArgs e)
        {
            // F5 opens the product picker in mode 0 and recalculates when it closes, F6 moves
            // focus to Registrar, F7 and F8 raise or lower the current row's quantity, and F9
            // removes the current row. The same block is repeated in the KeyDown handlers below.
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                // F6 only moves the focus; pressing Enter or Space on the focused button then
                // clicks it.
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    // Raised only while Cantidad stays below the value in column 5; the new value
                    // is stored as an int.
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    // Quantity never drops below 1 this way; F9 is the only key that takes a row
                    // out.
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    // RemoveAt raises RowsRemoved, which already runs totales(); the explicit call
                    // repeats the same result.
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block as tbx_idproduct_KeyDown, so F5–F9 also work while the grid has
        /// focus.
        /// </summary>
        private void dataGridView1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Menu version of F9; it removes the current row only when the grid has rows.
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
        /// Opens the picker in mode 0 like F5, while the "..." button next to the ID box uses mode
        /// 1.
        /// </summary>
        private void agregarProductoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
            sp.ShowDialog(this);
            totales();
            tbx_idproduct.Focus();
        }

        private void button2_KeyPress(object sender, KeyPressEventArgs e)
        {
            // A key pressed on the "..." button starts a new product ID with that character and
            // moves typing to the ID box.
            tbx_idproduct.Text = e.KeyChar.ToString() == null ? "" : e.KeyChar.ToString();
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
        }

        private void button3_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Same redirect for the Agregar button, so typing while it has focus goes on in the ID
            // box.
            tbx_idproduct.Text = e.KeyChar.ToString() == null ? "" : e.KeyChar.ToString();
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
        }

        private void venderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The menu item goes through button1_Click, so it gets the same renumbering and error
            // message as the button.
            button1_Click(sender, e);
        }

        private void dataGridView1_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Tab is left alone so that focus can still move out of the grid; any other key starts
            // a new ID in the ID box. This runs only while no cell is being edited, since an
            // editing control receives the keys itself.
            if (e.KeyChar != '\t')
            {
                tbx_idproduct.Text = e.KeyChar.ToString() == null ? "" : e.KeyChar.ToString();
                tbx_idproduct.Focus();
                tbx_idproduct.Select(1, 0);
            }
        }

        /// <summary>
        /// Menu version of F7, with the same limit against column 5.
        /// </summary>
        private void aumentarProductoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (dataGridView1.Rows.Count > 0)
            {
                if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                {
                    dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                    totales();
                }
            }
        }

        /// <summary>
        /// Menu version of F8, stopping at a quantity of 1.
        /// </summary>
        private void disminuirProductoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (dataGridView1.Rows.Count > 0)
            {
                if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                {
                    dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block, on the product "..." button.
        /// </summary>
        private void button2_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block, on the Agregar button.
        /// </summary>
        private void button3_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block, on the read-only total box.
        /// </summary>
        private void tbx_total_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block on the Registrar button, except that F6 does nothing here because
        /// the focus is already on it.
        /// </summary>
        private void button1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            { 
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        private void button1_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Keys typed on Registrar start a new product ID, so a scan is not lost when the focus
            // sits on the button.
            tbx_idproduct.Text = e.KeyChar.ToString() == null ? "" : e.KeyChar.ToString();
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
        }

        private void salirAltF4ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Closes the form.
            this.Close();
        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        private void tbx_nombre_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Typing into tbx_nombre is discarded and the focus returns to the ID box, so its text
            // comes from code such as verXML.
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = '\0';
        }

        private void button4_Click(object sender, EventArgs e)
        {
            // The supplier form opens modally first; the lookup below uses whatever tbx_rfc and
            // tbx_nombre hold once it closes, and if no row matches both, proveedor and
            // lbl_persona keep their previous values.
            Punto_de_Venta.proveedores.Proveedores c = new Punto_de_Venta.proveedores.Proveedores("venta");
            c.ShowDialog(this);
            conexion a = new conexion();
            a.conexionDB().Open();
            a.comando = new System.Data.SQLite.SQLiteCommand("select * from proveedores where rfc=@rfc and  nombre=@nombre", a.conexionDB());
            a.comando.Parameters.AddWithValue("@rfc", tbx_rfc.Text);
            a.comando.Parameters.AddWithValue("@nombre", tbx_nombre.Text);
            a.lector = a.comando.ExecuteReader();
            if (a.lector.Read())
            {
                proveedor[0] = a.lector[0].ToString();
                proveedor[1] = a.lector[1].ToString();
                proveedor[2] = a.lector[2].ToString();
                proveedor[3] = a.lector[3].ToString();
                proveedor[4] = a.lector[4].ToString();
                proveedor[5] = a.lector[5].ToString();
                proveedor[6] = a.lector[6].ToString();
                proveedor[7] = a.lector[7].ToString();
                proveedor[8] = a.lector[8].ToString();
                proveedor[9] = a.lector[9].ToString();
                proveedor[10] = a.lector[10].ToString();
                proveedor[11] = a.lector[11].ToString();
                proveedor[12] = a.lector[12].ToString();
                proveedor[13] = a.lector[13].ToString();
                // lbl_persona shows column 13 of the supplier row.
                lbl_persona.Text = proveedor[13];
            }
            a.lector.Close();
            a.lector.Dispose();
            a.comando.Dispose();
            a.conexionDB().Close();
            a.conexionDB().Dispose();
        }

        private void button5_Click(object sender, EventArgs e)
        {
            // Opens the supplier editor only when an RFC is present; otherwise it warns and does
            // nothing else.
            if (tbx_rfc.Text != "")
            {
                Punto_de_Venta.proveedores.modProveedor m = new Punto_de_Venta.proveedores.modProveedor(tbx_rfc.Text, tbx_nombre.Text);
                m.ShowDialog();
            }
            else
            {
                MessageBox.Show("Selecciona un proveedor", "Atencion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void dataGridView1_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Works on CurrentRow rather than e.RowIndex. An empty price becomes 1, then Subtotal
            // is price × quantity; example: 12.5 and 4 give "50", which totales() in finally
            // rewrites as "50.00".
            try
            {
                if (dataGridView1[2, dataGridView1.CurrentRow.Index].Value.ToString() == "")
                {
                    // The replacement price is the number 1, not text; later code calls ToString()
                    // before parsing, so both forms work.
                    dataGridView1[2, dataGridView1.CurrentRow.Index].Value = 1;
                }
                //actualizar subtotal de producto
                dataGridView1[4, dataGridView1.CurrentRow.Index].Value = "" + (Convert.ToDouble(dataGridView1[2, dataGridView1.CurrentRow.Index].Value) * Convert.ToDouble(dataGridView1[3, dataGridView1.CurrentRow.Index].Value));
            }
            catch (Exception err)
            {
                MessageBox.Show("Error al modificar el precio: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On a parse error, the quantity is reset to 1 if it was the edited cell,
                // otherwise the price.
                dataGridView1[e.ColumnIndex == 3 ? 3 : 2, dataGridView1.CurrentRow.Index].Value = 1;
            }
            finally
            {
                // Runs even after the reset in catch, so the totals follow the corrected cell.
                totales();
            }
        }
        //ver pedidos
        private void verVentasToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opened non-modally, so this form stays usable while the order list is shown.
            consultaGeneralPedidos con = new consultaGeneralPedidos(em, n);
            con.Show();
        }

        private void tbx_rfc_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Typing into tbx_rfc is discarded, so the RFC comes from code, as in verXML.
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = '\0';
        }

        private void groupBox2_Enter(object sender, EventArgs e)
        {

        }

        private void comboBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Discards every typed character.
            e.KeyChar = '\0';
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void tbx_venta_KeyUp(object sender, KeyEventArgs e)
        {

        }

        private void tbx_venta_KeyDown(object sender, KeyEventArgs e)
        {
            // F12 in the order number box opens commandLine non-modally.
            if (e.KeyCode == Keys.F12)
            {
                commandLine com = new commandLine();
                com.Show();
            }
        }

        private void tbx_idproduct_TextChanged(object sender, EventArgs e)
        {

        }

        private void consultaDeFacturasToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opened modally with the same em and n as the order list.
            Punto_de_Venta.facturacion.consultaGeneralFacturas c = new Punto_de_Venta.facturacion.consultaGeneralFacturas(em, n);
            c.ShowDialog();
        }

        private void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            
        }

        private void tbx_cambio_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Same redirect as the other read-only boxes: the character is dropped and the ID box
            // takes the focus.
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = '\0';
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
        /// Same shortcut block as tbx_idproduct_KeyDown.
        /// </summary>
        private void cbx_tipoPago_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block as tbx_idproduct_KeyDown.
        /// </summary>
        private void tbx_noCuenta_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block as tbx_idproduct_KeyDown.
        /// </summary>
        private void tbx_formaPago_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block as tbx_idproduct_KeyDown.
        /// </summary>
        private void tbx_condicionesPago_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block, on the read-only subtotal box.
        /// </summary>
        private void tbx_subtotal_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block, on the read-only IVA box.
        /// </summary>
        private void tbx_iva_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block, on the RFC box.
        /// </summary>
        private void tbx_rfc_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        /// <summary>
        /// Same shortcut block, on the name box.
        /// </summary>
        private void tbx_nombre_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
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
        /// Same shortcut block, for the tab control that holds the grid.
        /// </summary>
        private void niceTab1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        private void button4_KeyPress(object sender, KeyPressEventArgs e)
        {
            // A key on the supplier "..." button is discarded and the focus goes to the ID box.
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = '\0';
        }

        private void button5_KeyPress(object sender, KeyPressEventArgs e)
        {
            // A key on Detalles is discarded and the focus goes to the ID box.
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = '\0';
        }

        private void tbx_subtotal_KeyPress(object sender, KeyPressEventArgs e)
        {
            // The subtotal box is read-only; keys are dropped and the focus goes to the ID box.
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = '\0';
        }

        private void tbx_iva_KeyPress(object sender, KeyPressEventArgs e)
        {
            // The IVA box is read-only; keys are dropped and the focus goes to the ID box.
            tbx_idproduct.Focus();
            tbx_idproduct.Select(1, 0);
            e.KeyChar = '\0';
        }

        private void tbx_cambio_KeyDown(object sender, KeyEventArgs e)
        {
            // Same shortcut block as tbx_idproduct_KeyDown.
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        private void button4_KeyDown(object sender, KeyEventArgs e)
        {
            // Same shortcut block, on the supplier "..." button.
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        private void button5_KeyDown(object sender, KeyEventArgs e)
        {
            // Same shortcut block, on the Detalles button.
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        private void textBox1_KeyDown(object sender, KeyEventArgs e)
        {
            // Attached to tbx_descuento's KeyDown; same shortcut block, so F5–F9 keep working
            // while the discount is being typed.
            if (e.KeyCode == Keys.F5)        //buscar producto
            {
                Almacen.selectProducto sp = new Almacen.selectProducto(0, em);
                sp.ShowDialog(this);
                totales();
                tbx_idproduct.Focus();
            }
            else if (e.KeyCode == Keys.F6)        //cobrar productos
            {
                button1.Focus();
            }
            else if (e.KeyCode == Keys.F7)        //aumetar producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) < Convert.ToInt32(dataGridView1[5, dataGridView1.CurrentRow.Index].Value))
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) + 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F8)        //disminuir producto en datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) > 1)
                    {
                        dataGridView1[3, dataGridView1.CurrentRow.Index].Value = (Convert.ToInt32(dataGridView1[3, dataGridView1.CurrentRow.Index].Value) - 1);
                        totales();
                    }
                }
            }
            else if (e.KeyCode == Keys.F9)        //eliminar producto del datagridview
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Rows.RemoveAt(dataGridView1.CurrentRow.Index);
                    totales();
                }
            }
        }

        private void tbx_descuento_TextChanged(object sender, EventArgs e)
        {
            // Recalculates on each change of the discount text, although totales() sums only the
            // per-row Descuento cells.
            totales();
        }

        //validar solo numeros con dos decimales
        private void tbx_descuento_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Backspace (8) is always allowed, so an over-long value can still be shortened.
            if ((int)e.KeyChar == 8)        // 8 = retroceso
            {
                e.Handled = false;
            }
            else
            {
                bool puntoR = false;
                int cant = 0;
                //BUSCA EL PUNTO EN EL TEXTBOX                
                for (int i = 0; i < tbx_descuento.Text.Length; i++)
                {
                    // The count starts at the dot itself, so the dot and one digit bring cant to 2
                    // and the next digit is still accepted, but a third character after the dot is
                    // refused. Example: "5.1" accepts one more digit, while "5.12" refuses any
                    // further character except Backspace, wherever the caret is.
                    if (tbx_descuento.Text[i] == '.') puntoR = true;
                    if (puntoR == true)
                    {
                        if ((cant)++ < 2) //SUMA 1 A CANT POR CADA NUMERO QUE HAYA DESPUES DEL PUNTO
                        {
                            e.Handled = false;
                        }
                        else
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                }
                //VALIDA QUE SEAN NUMEROS
                if (e.KeyChar >= 48 && e.KeyChar <= 57)
                    e.Handled = false;
                else if (e.KeyChar == 46)
                    e.Handled = puntoR ? true : false;
                else
                    e.Handled = true; //en caso de ser un caracter invalido el que se ingreso
            }
        }
        //boton seleccionar archivo
        private void button6_Click(object sender, EventArgs e)
        {
            // Only .xml files are offered.
            OpenFileDialog o = new OpenFileDialog();
            o.Filter = "Archivos XML CFDI (.xml)|*.xml";
            if (o.ShowDialog() == DialogResult.OK)
            {
                // verXML runs first, so tbx_xml is set only when the XML loaded without an
                // exception.
                verXML(o.FileName);
                tbx_xml.Text = o.FileName;
            }
        }
        private void verXML(string xmlFile)
        {
            // Fills the supplier and payment fields from the XML, replaces the cart with its
            // concepts, then takes the total boxes from the XML itself.
            verCFDI ver = new verCFDI();
            ver.cargarXML(xmlFile);
            tbx_rfc.Text = ver.Rfc();
            tbx_nombre.Text = ver.nombre();
            tbx_condicionesPago.Text = ver.condicionesDePago();
            // Payment method and form are selected by key; this works because both combos are
            // bound with clave as ValueMember.
            cbx_MetodoPago.SelectedValue = ver.metodoDePago();
            cbx_FormaPago.SelectedValue = ver.formaDePago();
            tbx_noCuenta.Text = ver.NumCtaPago();
            // The grid is cleared first so that row a of the grid is concept a of the XML.
            dataGridView1.Rows.Clear();
            string[,] conceptos = ver.conceptos();
            double subtotal = 0;
            // One row per concept, in the XML's order.
            for (int a = 0; a < conceptos.GetLength(0); a++)
            {  
                dataGridView1.Rows.Add(1);

                dataGridView1[0, a].Value = conceptos[a, 5];//id
                dataGridView1[1, a].Value = conceptos[a, 1];//descripcion
                dataGridView1[2, a].Value = Convert.ToDouble(conceptos[a, 3]).ToString("0.00");//precio unitario     
                dataGridView1[3, a].Value = conceptos[a, 0];//cantidad
                dataGridView1[4, a].Value = Convert.ToDouble(conceptos[a, 4]).ToString("0.00");//subtotal
                subtotal += Convert.ToDouble(conceptos[a, 4]);
                dataGridView1[6, a].Value = conceptos[a, 2];//unidad
                // totales() adds IVA for a row only when this value is exactly "16".
                dataGridView1["ColIVA", a].Value = conceptos[a, 8];//IVA
                dataGridView1["ClaveProducto", a].Value = conceptos[a, 6];//Clave producto
                // Descuento must be present for each concept, because totales() parses it on every
                // row.
                dataGridView1["Descuento", a].Value = conceptos[a, 7];//descuento
            }
            // These totals come from the concepts and from the XML rather than from totales().
            tbx_subtotal.Text = subtotal.ToString("0.00");
            tbx_subtotal2.Text = ver.subtotal();
            // Setting tbx_descuento raises TextChanged when the text changes, and totales() then
            // rewrites all four total boxes from the grid; the next two lines put the XML's IVA
            // and total back, while both subtotal boxes keep the recalculated values.
            tbx_descuento.Text = ver.descuento();
            tbx_iva.Text = ver.iva();
            tbx_total.Text = ver.total();
        }
    }
}
