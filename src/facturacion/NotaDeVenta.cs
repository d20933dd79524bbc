/*
 * Builds a letter-size sales-note PDF from a CFDI XML file and saves it next to that file.
 * generarPDF first calls verSetting, which reads the background, text and header colours from the
 * SQLite documento table into fields. It then loads the XML through verCFDI and reads the first
 * empresas row for the logo and address. Next it writes the logo, the date and folio, and the
 * emitter and receiver blocks. After that it writes either a table of payment-related documents or
 * a table of concepts with the amount in words and the total, and closes with a fixed notice and a
 * credits row. The three private helpers each look up a description for a catalogue key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Punto_de_Venta.Clases.Models;

namespace Punto_de_Venta.facturacion
{
    /// <summary>
    /// Keeps per-call drawing state in fields: colours that verSetting sets and generarPDF reads,
    /// plus company data that generarPDF both fills and uses, so verSetting has to run before any
    /// font or cell is built.
    /// </summary>
    class NotaDeVenta
    {
        string rfcEmpresa;
        private string cadenaOriginal = "";
        private string selloEmisor = "";
        private string selloSAT = "";
        private string cadenaComplemento = "";
        private string csdEmisor = "";
        private string folioFiscal = "";
        private string fecha_emi = "";
        private string fecha_cer = "";
        /// <summary>
        /// Only indices 0 to 6 are filled, from the empresas row: 0 phone, 1 street, 2 number, 3
        /// exterior number, 4 colonia, 5 city, 6 state.
        /// </summary>
        private string[] datosEmpresas = new string[20];
        /// <summary>
        /// Set by verSetting from the first documento row; a field keeps its previous value (null
        /// at first) when its column holds none of the colour names it checks.
        /// </summary>
        BaseColor encabezado, texto, colorFondo;
        /// <summary>
        /// Maps the Spanish colour names in the first three columns of the first documento row to
        /// iTextSharp colours. Column 0 is the background, column 1 the text and column 2 the
        /// header colour. If the table has no row, none of the fields is touched.
        /// </summary>
        public void verSetting()
        {
            conexion enlace = new conexion(); 
            enlace.conexionDB().Open();
            enlace.comando = new System.Data.SQLite.SQLiteCommand("select * from documento", enlace.conexionDB());
            enlace.lector = enlace.comando.ExecuteReader();
            if (enlace.lector.Read())
            {
                // The background accepts six names, and "Gris" maps to LightGray here, while the
                // text and header columns map it to Gray and do not accept "Amarillo".
                if (enlace.lector[0].ToString() == "Azul")
                    colorFondo = iTextSharp.text.BaseColor.Blue;
                else if (enlace.lector[0].ToString() == "Blanco")
                    colorFondo = iTextSharp.text.BaseColor.White;
                else if (enlace.lector[0].ToString() == "Gris")
                    colorFondo = iTextSharp.text.BaseColor.LightGray;
                else if (enlace.lector[0].ToString() == "Negro")
                    colorFondo = iTextSharp.text.BaseColor.Black;
                else if (enlace.lector[0].ToString() == "Verde")
                    colorFondo = iTextSharp.text.BaseColor.Green;
                else if (enlace.lector[0].ToString() == "Amarillo")
                    colorFondo = iTextSharp.text.BaseColor.Yellow;

                if (enlace.lector[1].ToString() == "Azul")
                    texto = iTextSharp.text.BaseColor.Blue;
                else if (enlace.lector[1].ToString() == "Blanco")
                    texto = iTextSharp.text.BaseColor.White;
                else if (enlace.lector[1].ToString() == "Gris")
                    texto = iTextSharp.text.BaseColor.Gray;
                else if (enlace.lector[1].ToString() == "Negro")
                    texto = iTextSharp.text.BaseColor.Black;
                else if (enlace.lector[1].ToString() == "Verde")
                    texto = iTextSharp.text.BaseColor.Green;

                if (enlace.lector[2].ToString() == "Azul")
                    encabezado = iTextSharp.text.BaseColor.Blue;
                else if (enlace.lector[2].ToString() == "Blanco")
                    encabezado = iTextSharp.text.BaseColor.White;
                else if (enlace.lector[2].ToString() == "Gris")
                    encabezado = iTextSharp.text.BaseColor.Gray;
                else if (enlace.lector[2].ToString() == "Negro")
                    encabezado = iTextSharp.text.BaseColor.Black;
                else if (enlace.lector[2].ToString() == "Verde")
                    encabezado = iTextSharp.text.BaseColor.Green;

            }
            // The reader is disposed before the connection so the command's results are released
            // first.
            enlace.lector.Dispose();
            enlace.conexionDB().Dispose();
        }
        /// <summary>
        /// Renders xmlFile as a PDF in the same folder with the same base name and returns that
        /// base name, e.g. "C:\ventas\F001.xml" produces "C:\ventas\F001.pdf" and returns "F001".
        /// </summary>
        public string generarPDF(string xmlFile)
        {
            // Must run before the fonts below are created, because each font takes its colour from
            // the fields at creation time.
            verSetting();
            verCFDI xml = new verCFDI();
            xml.cargarXML(xmlFile);
            // Margins are 1 point left and right and 40 points top and bottom, so tables span
            // almost the full page width.
            Document doc = new Document(PageSize.Letter, 1, 1, 40, 40);

            string filefull = Path.GetFullPath(Path.GetDirectoryName(xmlFile) + "\\" + Path.GetFileNameWithoutExtension(xmlFile) + ".pdf");
            // FileMode.Create overwrites any PDF already at that path.
            System.IO.FileStream fs = new FileStream(filefull, FileMode.Create);

            PdfWriter pw = PdfWriter.GetInstance(doc, fs);
            doc.Open();

            // Heading font: 8 pt bold in the header colour. The two 8 pt normal fonts use the text
            // colour, and white8 is the same at 6 pt.
            Font negro = FontFactory.GetFont("Helvetica", 8, Font.BOLD, encabezado);//font for the backgournd black headers
            Font white = FontFactory.GetFont("Helvetica", 8, Font.NORMAL, texto);

            Font white8 = FontFactory.GetFont("Helvetica", 6, Font.NORMAL, texto);//fonte for text inside documen
            Font negroS = FontFactory.GetFont("Helvetica", 8, Font.NORMAL, texto);//font for text inside document

            conexion enlace = new conexion();
            enlace.conexionDB().Open();
            enlace.comando = new System.Data.SQLite.SQLiteCommand("select * from empresas", enlace.conexionDB());
            enlace.lector = enlace.comando.ExecuteReader();

            string LogoEmpresa = "";
            // Only the first company row is used; the logo file name and the address parts are
            // kept for the emitter block.
            if (enlace.lector.Read())
            {
                LogoEmpresa = enlace.lector["logo"].ToString();//get the logo
                datosEmpresas[0] = enlace.lector["telefono"].ToString();
                datosEmpresas[1] = enlace.lector["calle"].ToString();
                datosEmpresas[2] = enlace.lector["numero"].ToString();
                datosEmpresas[3] = enlace.lector["numero_ext"].ToString();
                datosEmpresas[4] = enlace.lector["colonia"].ToString();
                datosEmpresas[5] = enlace.lector["ciudad"].ToString();
                datosEmpresas[6] = enlace.lector["estado"].ToString();


            }
            enlace.Dispose();
            // The logo is looked up in a fixed folder whose name includes the emitter RFC taken
            // from the XML, so a different RFC in the XML selects a different folder.
            String rutaImagen = @"C:\database\data_" + xml.Rfc() + "/" + LogoEmpresa;//path iamge logo            
            Image gif = null;
            if (File.Exists(rutaImagen))
            {
                gif = Image.GetInstance(rutaImagen);
            }
            
            //#### Add Logo

            PdfPTable tableHeader = new PdfPTable(1);
            // With one column, the single relative width of 10 gives the column the whole table
            // width.
            float[] widthsHeaders = new float[] { 10f };

            tableHeader.SetWidths(widthsHeaders);

            // Without a logo file no cell is added, so only the spacing of this table appears.
            if (File.Exists(rutaImagen))
            {
                PdfPCell borderless = new PdfPCell(gif);

                borderless.BorderColor = BaseColor.White;
                borderless.Rowspan = 6;
                tableHeader.AddCell(borderless);
            }
            tableHeader.SpacingAfter = 10f;
            tableHeader.SpacingBefore = 10f;
            doc.Add(tableHeader);
            //#### Fecha de Emision
            PdfPTable infoFechaHeader = new PdfPTable(1);
            infoFechaHeader.SetWidths(widthsHeaders);

            // Fecha de emision
            PdfPCell borderlessFechaEmision = new PdfPCell(new Phrase(
                "Fecha y hora de Emisión: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), negroS));

            // A white border on a white page makes the BOX border invisible while keeping its
            // space.
            borderlessFechaEmision.BorderColor = iTextSharp.text.BaseColor.White;
            borderlessFechaEmision.Border = Rectangle.BOX;
            infoFechaHeader.AddCell(borderlessFechaEmision);

            //no.folio            
            PdfPCell borderlessFolio = new PdfPCell(new Phrase(
               "Folio: " + xml.folio(), negroS));
            borderlessFolio.BorderColor = iTextSharp.text.BaseColor.White;
            borderlessFolio.Border = Rectangle.BOX;
            infoFechaHeader.AddCell(borderlessFolio);

            //#### Finaliza Fecha de Emision
            infoFechaHeader.SpacingAfter = 10f;
            infoFechaHeader.SpacingBefore = 10f;
            doc.Add(infoFechaHeader);

            PdfPTable table1 = new PdfPTable(2);
            // Two equal relative widths split the row in half, emitter on the left and receiver on
            // the right.
            float[] widths = new float[] { 5f, 5f };

            table1.SetWidths(widths);

            PdfPCell cell = new PdfPCell(new Phrase("Emisor", negro));

            cell.BackgroundColor = colorFondo;
            cell.BorderColor = colorFondo;
            cell.Border = Rectangle.BOX;
            table1.AddCell(cell);

            cell = new PdfPCell(new Phrase("Receptor", negro));
            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.BackgroundColor = colorFondo;
            cell.BorderColor = colorFondo;
            cell.Border = Rectangle.BOX;
            table1.AddCell(cell);


            //Emisor data
            string textoEmisor = xml.nombre() + "\nRFC: " + xml.Rfc() + "\n" + datosEmpresas[1];
            // Each address part is appended only when it is not the empty string. For example
            // street "Reforma", exterior "12" and colonia "Centro" give "Reforma No. 12, Col.
            // Centro".
            if (datosEmpresas[3] != "")
                textoEmisor += " No. " + datosEmpresas[3];
            if (datosEmpresas[4] != "")
                textoEmisor += ", Col. " + datosEmpresas[4];
            if (datosEmpresas[5] != "")
                textoEmisor += "\nCiudad " + datosEmpresas[5];
            if (datosEmpresas[6] != "")
                textoEmisor += ", " + datosEmpresas[6];
            if (datosEmpresas[0] != "")
                textoEmisor += "\nTelefono: " + datosEmpresas[0];

            cell = new PdfPCell(new Phrase(textoEmisor, white));
            cell.BackgroundColor = iTextSharp.text.BaseColor.White;
            cell.BorderColor = colorFondo;
            cell.Border = Rectangle.BOX;
            cell.PaddingBottom = 8f;
            cell.PaddingTop = 4f;
            table1.AddCell(cell);

            //receptor data
            string receptorText = xml.nombreReceptor() + "\nRFC: " + xml.RfcReceptor() + "\n" + xml.CalleReceptor();
            // A value of "-" is treated like an empty field and left out, along with its label.
            if (xml.NumeroExtReceptor() != "-" && xml.NumeroExtReceptor() != "") receptorText += " No. " + xml.NumeroExtReceptor();
            if (xml.NumeroIntReceptor() != "-" && xml.NumeroIntReceptor() != "") receptorText += ", Int. " + xml.NumeroIntReceptor();
            if (xml.ColoniaReceptor() != "-" && xml.ColoniaReceptor() != "") receptorText += ", Col. " + xml.ColoniaReceptor();
            // The locality is shown only when it differs from the municipality and is not empty.
            // For example "Cholula" and "San Andrés" give "Cholula, San Andrés ", while "Puebla"
            // and "Puebla" give just "Puebla ".
            if (xml.LocalidadReceptor() == xml.MunicipioReceptor() || xml.LocalidadReceptor() == "") receptorText += "\n" + xml.MunicipioReceptor() + " ";
            else receptorText += "\n" + xml.LocalidadReceptor() + ", " + xml.MunicipioReceptor() + " ";
            if (xml.EstadoReceptor() != "") receptorText += xml.EstadoReceptor() + ", ";
            if (xml.PaisReceptor() != "") receptorText += "Pais: " + xml.PaisReceptor();
            if (xml.codigoPostalReceptor() != "") receptorText += ". CP: " + xml.codigoPostalReceptor();

            cell = new PdfPCell(new Phrase(receptorText, white));
            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.BackgroundColor = iTextSharp.text.BaseColor.White;
            cell.BorderColor = colorFondo;
            cell.Border = Rectangle.BOX;
            table1.AddCell(cell);
            doc.Add(table1);

            double iva = Convert.ToDouble(xml.iva());
            double sub = Convert.ToDouble(xml.subtotal());
            double retencionIVA = Convert.ToDouble(xml.retIva());
            double retencionISR = Convert.ToDouble(xml.retIsr());
            double total = Convert.ToDouble(xml.total());

            List<DocumentoRelacionado> pagos = xml.Pago_DocumentosRelacionados();
            // A non-empty list of related documents means the XML is a payment receipt, which gets
            // the payments layout. Otherwise the concepts table, amount in words and total are
            // written.
            if (pagos.Count > 0)
            {
                PdfPTable table2 = new PdfPTable(1);
                float[] ww = new float[] { 10f};

                table1.SetWidths(widths);
                PdfPCell celda2 = new PdfPCell(new Phrase("Datos del Comprobante de Recepcion de Pagos", negro));
                celda2.HorizontalAlignment = Element.ALIGN_CENTER;
                celda2.BackgroundColor = colorFondo;
                celda2.BorderColor = colorFondo;
                celda2.Border = Rectangle.BOX;
                table2.AddCell(celda2);
                string textoDatos2 = "";

                // The summary shows only the first related document's ID. The format
                // "$#,###,##0.00" renders 1234.5 as "$1,234.50" and 0 as "$0.00".
                textoDatos2 = string.Format("ID Documento Relacionado: {0}\nFecha de Pago: {1}\nMonto: {2} {3}\nForma de Pago: {4}",
                    pagos[0].IdDocumento,
                    xml.Pago_FechaPago(), xml.Pago_Monto().ToString("$#,###,##0.00"),
                    xml.Pago_MonedaP(),
                    xml.Pago_FormaDePagoP());

                celda2 = new PdfPCell(new Phrase(textoDatos2, white));
                celda2.HorizontalAlignment = Element.ALIGN_CENTER;
                celda2.BackgroundColor = iTextSharp.text.BaseColor.White;
                celda2.BorderColor = colorFondo;
                celda2.Border = Rectangle.BOX;
                table2.AddCell(celda2);
                doc.Add(table2);

                PdfPTable table5 = new PdfPTable(6);
                // Six equal relative widths give each column one sixth of the table.
                float[] cw = new float[] { 0.55f, 0.55f, 0.55f, 0.55f, 0.55f, 0.55f };

                table5.SetWidths(cw);
                string[] listado = new string[] { "Folio", "Metodo de Pago", "No. Parcialidad", "Saldo Anterior", "Importe Pagado", "Saldo Insoluto" };


                // The heading cells take the background colour and the heading font, with white
                // 0.5 pt borders.
                foreach (String unCampo in listado)
                {
                    PdfPCell celdaT = new PdfPCell(new Phrase(unCampo, negro));
                    celdaT.BackgroundColor = iTextSharp.text.BaseColor.White;
                    celdaT.BorderColor = iTextSharp.text.BaseColor.White;
                    celdaT.Border = Rectangle.BOX;
                    celdaT.HorizontalAlignment = Element.ALIGN_CENTER;
                    celdaT.VerticalAlignment = Element.ALIGN_MIDDLE;
                    celdaT.Colspan = 1;
                    celdaT.HorizontalAlignment = 1; //0=Left, 1=Centre, 2=Right
                    celdaT.BackgroundColor = colorFondo;
                    celdaT.BorderWidthBottom = 0.5f;
                    celdaT.BorderWidthLeft = 0.5f;
                    celdaT.BorderWidthRight = 0.5f;
                    celdaT.BorderWidthTop = 0.5f;
                    celdaT.PaddingBottom = 10f;
                    celdaT.PaddingTop = 4f;

                    table5.AddCell(celdaT);
                }

                int registros = pagos.Count;

                // Each related document adds one row of six cells, in the order of the headings.
                for (int x = 0; x < registros; x++)
                {
                    DocumentoRelacionado unDocRel = pagos[x];

                    // v runs from 1 to 6, so the cases used per row are the related invoice
                    // number, payment method, installment number, previous balance, amount paid
                    // and remaining balance.
                    for (int v = 1; v < 7; v++)
                    {
                        PdfPCell subcelda = new PdfPCell();
                        switch (v)
                        {
                            case 0:
                                subcelda = new PdfPCell(new Phrase(unDocRel.IdDocumento.ToString(), white));
                                subcelda.HorizontalAlignment = 1;
                                break;
                            case 1:
                                subcelda = new PdfPCell(new Phrase(unDocRel.NoFacturaRel.ToString(), white));
                                
                                subcelda.HorizontalAlignment = 1;
                                break;
                            case 2:
                                subcelda = new PdfPCell(new Phrase(unDocRel.MetodoDePagoDR, white));

                                subcelda.HorizontalAlignment = Element.ALIGN_LEFT;
                                break;
                            case 3:
                                subcelda = new PdfPCell(new Phrase(unDocRel.NumParcialidad.ToString(), white));
                                subcelda.HorizontalAlignment = Element.ALIGN_LEFT;
                                break;
                            case 4:
                                subcelda = new PdfPCell(new Phrase(unDocRel.ImpSaldoAnt.ToString("$#,###,##0.00"), white));
                                subcelda.HorizontalAlignment = Element.ALIGN_LEFT;
                                break;
                            case 5:
                                subcelda = new PdfPCell(new Phrase(unDocRel.ImpPago.ToString("$#,###,##0.00"), white));
                                subcelda.HorizontalAlignment = Element.ALIGN_RIGHT;
                                break;
                            case 6:
                                subcelda = new PdfPCell(new Phrase(unDocRel.ImpSaldoInsoluto.ToString("$#,###,##0.00"), white));
                                subcelda.HorizontalAlignment = Element.ALIGN_RIGHT;
                                break;
                        }

                        subcelda.VerticalAlignment = Element.ALIGN_MIDDLE;
                        subcelda.Colspan = 1;
                        subcelda.BorderColor = iTextSharp.text.BaseColor.LightGray;
                        // In iTextSharp 2 is the value of Rectangle.BOTTOM.
                        subcelda.Border = 2;
                        subcelda.BorderWidthBottom = 0.3f;
                        subcelda.BorderWidthLeft = 0.3f;
                        subcelda.BorderWidthRight = 0.3f;
                        subcelda.BorderWidthTop = 0.3f;
                        subcelda.PaddingBottom = 5f;
                        subcelda.PaddingTop = 2f;

                        table5.AddCell(subcelda);
                    }
                }

                table5.SpacingBefore = 10f;
                table5.SpacingAfter = 10f;
                doc.Add(table5);

            }
            else
            {
                PdfPTable table4 = new PdfPTable(6);
                // Relative widths total 5.0, so the concept column gets 2.25 / 5 = 45% and each
                // other column 11%.
                float[] aw = new float[] { 0.55f, 0.55f, 2.25f, 0.55f, 0.55f, 0.55f };

                table4.SetWidths(aw);
                string[] list = new string[] { "Cantidad", "Clave", "Concepto", "Unidad de Medida", "Precio Unitario", "Importe" };


                foreach (String unCampo in list)
                {
                    PdfPCell celdaT = new PdfPCell(new Phrase(unCampo, negro));
                    celdaT.BackgroundColor = iTextSharp.text.BaseColor.White;
                    celdaT.BorderColor = iTextSharp.text.BaseColor.White;
                    celdaT.Border = Rectangle.BOX;
                    celdaT.HorizontalAlignment = Element.ALIGN_CENTER;
                    celdaT.VerticalAlignment = Element.ALIGN_MIDDLE;
                    celdaT.Colspan = 1;
                    celdaT.HorizontalAlignment = 1; //0=Left, 1=Centre, 2=Right
                    celdaT.BackgroundColor = colorFondo;
                    celdaT.BorderWidthBottom = 0.5f;
                    celdaT.BorderWidthLeft = 0.5f;
                    celdaT.BorderWidthRight = 0.5f;
                    celdaT.BorderWidthTop = 0.5f;
                    celdaT.PaddingBottom = 10f;
                    celdaT.PaddingTop = 4f;

                    table4.AddCell(celdaT);
                }

                try
                {
                    // Each row of this array is one concept. The cases below read column 0 for
                    // quantity, 6 for key, 1 for description, 2 for unit, 3 for unit price and 4
                    // for amount.
                    string[,] conceptos = xml.conceptos();

                    for (int x = 0; x < conceptos.GetLength(0); ++x)
                    {
                        for (int v = 0; v < 6; v++)
                        {
                            PdfPCell subcelda = new PdfPCell();
                            switch (v)
                            {
                                case 0:
                                    subcelda = new PdfPCell(new Phrase(conceptos[x, 0], white));
                                    subcelda.HorizontalAlignment = 1;
                                    break;
                                case 1:
                                    subcelda = new PdfPCell(new Phrase(conceptos[x, 6], white));
                                    subcelda.HorizontalAlignment = Element.ALIGN_LEFT;
                                    break;
                                case 2:
                                    subcelda = new PdfPCell(new Phrase(conceptos[x, 1], white));

                                    subcelda.HorizontalAlignment = Element.ALIGN_LEFT;
                                    break;
                                case 3:
                                    subcelda = new PdfPCell(new Phrase(conceptos[x, 2], white));
                                    subcelda.HorizontalAlignment = Element.ALIGN_RIGHT;
                                    break;
                                case 4:
                                    // Price and amount are parsed as doubles before formatting, so
                                    // a value that is not numeric throws here and is reported by
                                    // the catch below.
                                    subcelda = new PdfPCell(new Phrase(Convert.ToDouble(conceptos[x, 3]).ToString("$#,###,##0.00"), white));
                                    subcelda.HorizontalAlignment = Element.ALIGN_RIGHT;
                                    break;
                                case 5:
                                    subcelda = new PdfPCell(new Phrase(Convert.ToDouble(conceptos[x, 4]).ToString("$#,###,##0.00"), white));
                                    subcelda.HorizontalAlignment = Element.ALIGN_RIGHT;
                                    break;
                            }

                            subcelda.VerticalAlignment = Element.ALIGN_MIDDLE;
                            subcelda.Colspan = 1;
                            subcelda.BorderColor = iTextSharp.text.BaseColor.LightGray;
                            subcelda.Border = 2;
                            subcelda.BorderWidthBottom = 0.3f;
                            subcelda.BorderWidthLeft = 0.3f;
                            subcelda.BorderWidthRight = 0.3f;
                            subcelda.BorderWidthTop = 0.3f;
                            subcelda.PaddingBottom = 5f;
                            subcelda.PaddingTop = 2f;

                            table4.AddCell(subcelda);
                        }
                    }
                }
                catch (Exception exs)
                {
                    System.Windows.Forms.MessageBox.Show(exs.ToString());
                }

                table4.SpacingBefore = 10f;
                table4.SpacingAfter = 10f;
                doc.Add(table4);

                //#### Final del concepto

                //##### cantidad con letra        
                PdfPTable table3 = new PdfPTable(1);
                float[] widths2 = new float[] { 10f };

                table3.SetWidths(widths2);

                cantidadLetra cant = new cantidadLetra();
                // The total is formatted with two decimals before conversion to words, e.g. 1500
                // becomes "1500.00".
                string textoCant = "Cantidad Con Letra: " + cant.IngresarCantidad(total.ToString("0.00"));
                PdfPCell conLetra = new PdfPCell(new Phrase(textoCant, white));
                conLetra.VerticalAlignment = Element.ALIGN_MIDDLE;
                conLetra.Colspan = 2;
                conLetra.Rowspan = 12;
                conLetra.BorderColor = iTextSharp.text.BaseColor.LightGray;
                conLetra.Border = Rectangle.BOX;
                conLetra.BorderWidthBottom = 0.3f;
                conLetra.BorderWidthLeft = 0.3f;
                conLetra.BorderWidthRight = 0.3f;
                conLetra.BorderWidthTop = 0.3f;
                conLetra.PaddingBottom = 5f;
                conLetra.PaddingTop = 2f;

                table3.AddCell(conLetra);

                // An empty white cell separates the amount in words from the total line.
                conLetra = new PdfPCell(new Phrase("", negro));
                conLetra.VerticalAlignment = Element.ALIGN_MIDDLE;
                conLetra.HorizontalAlignment = Element.ALIGN_CENTER;
                conLetra.BorderColor = iTextSharp.text.BaseColor.White;
                conLetra.BackgroundColor = iTextSharp.text.BaseColor.White;
                conLetra.BorderWidthBottom = 0.3f;
                conLetra.BorderWidthLeft = 0.3f;
                conLetra.BorderWidthRight = 0.3f;
                conLetra.BorderWidthTop = 0.3f;
                conLetra.PaddingBottom = 5f;
                conLetra.PaddingTop = 2f;

                table3.AddCell(conLetra);

                // The total is printed in the heading font and right-aligned, using the same
                // currency format as the table amounts.
                conLetra = new PdfPCell(new Phrase("Total: " + Convert.ToDouble(total).ToString("$#,###,##0.00"), negro));
                conLetra.HorizontalAlignment = Element.ALIGN_RIGHT;
                conLetra.VerticalAlignment = Element.ALIGN_MIDDLE;
                conLetra.BorderColor = iTextSharp.text.BaseColor.LightGray;
                conLetra.Border = Rectangle.BOX;
                conLetra.BorderWidthBottom = 0.3f;
                conLetra.BorderWidthLeft = 0.3f;
                conLetra.BorderWidthRight = 0.3f;
                conLetra.BorderWidthTop = 0.3f;
                conLetra.PaddingBottom = 5f;
                conLetra.PaddingTop = 2f;

                table3.AddCell(conLetra);

                table3.SpacingBefore = 10f;
                doc.Add(table3);
            }
            // "Este documento es una Nota de Venta"
            PdfPTable tableComentario = new PdfPTable(1);
            PdfPCell comment = new PdfPCell(new Phrase("ESTE DOCUMENTO ES UNA NOTA DE VENTA", negro));
            comment.HorizontalAlignment = Element.ALIGN_CENTER;
            comment.BorderColor = iTextSharp.text.BaseColor.LightGray;
            comment.BackgroundColor = colorFondo;
            comment.PaddingBottom = 4f;
            comment.PaddingTop = 2f;
            tableComentario.AddCell(comment);

            tableComentario.SpacingBefore = 10f;
            tableComentario.SpacingAfter = 10f;
            doc.Add(tableComentario);

            //developer logo
            PdfPTable tableDerechos = new PdfPTable(2);
            float[] DWW = new float[] { 1f, 5f };

            tableDerechos.SetWidths(DWW);
            // The relative file name is resolved against the process's current working directory.
            // When the image is missing the credits cell is the only cell added.
            if (File.Exists("logsyslogo.png"))
            {
                Image foto = Image.GetInstance("logsyslogo.png");
                // The logo is forced to 90 by 30 points whatever its original aspect ratio.
                foto.ScaleAbsolute(90, 30);
                PdfPCell logo = new PdfPCell(foto);
                logo.Rowspan = 2;
                logo.HorizontalAlignment = Element.ALIGN_CENTER;
                logo.BorderColor = iTextSharp.text.BaseColor.White;
                tableDerechos.AddCell(logo);
            }

            // A fixed credits text in the small body font.
            PdfPCell derechos = new PdfPCell(new Phrase("BelvaVio: Agencia de Desarrollo de Sistemas Computacionales y Sitios Web\nwww.belvavio.example", negroS));
            derechos.HorizontalAlignment = Element.ALIGN_CENTER;
            derechos.PaddingBottom = 4f;
            derechos.PaddingTop = 4f;
            derechos.BorderColor = iTextSharp.text.BaseColor.White;
            tableDerechos.AddCell(derechos);

            tableDerechos.SpacingBefore = 10f;
            tableDerechos.SpacingAfter = 10f;
            doc.Add(tableDerechos);

            // Closing the document writes out the PDF, so every table has to be added before this
            // point.
            doc.Close();

            // Returns the name without folder or extension, the same as the XML's base name.
            return Path.GetFileNameWithoutExtension(filefull);
        }
        /// <summary>
        /// Looks up a payment-form key in the catalogue that Fill returns and gives its
        /// description, or an empty string when no entry has that key. When keys repeat, the first
        /// match wins.
        /// </summary>
        private string FormasDePago(string cve)
        {
            Punto_de_Venta.Clases.Models.CatalogoFormasDePago cf = new Clases.Models.CatalogoFormasDePago();
            var cp = cf.Fill()
               .Where(x => x.clave == cve)
               .FirstOrDefault();

            if (cp != null)
            {
                return cp.descripcion;
            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Same lookup as FormasDePago, over the payment-method catalogue.
        /// </summary>
        private string MetodosDePago(string cve)
        {
            Punto_de_Venta.Clases.Models.MetodoPago mp = new Clases.Models.MetodoPago();
            var cp = mp.Fill()
               .Where(x => x.clave == cve)
               .FirstOrDefault();

            if (cp != null)
            {
                return cp.descripcion;
            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Same lookup as FormasDePago, over the CFDI-use catalogue; a null or unknown key returns
        /// an empty string.
        /// </summary>
        private string UsoCFDI(string cve)
        {
            Punto_de_Venta.Clases.Models.CatalogoUsoCFDI ucfdi = new Clases.Models.CatalogoUsoCFDI();
            var cp = ucfdi.Fill()
               .Where(x => x.clave == cve)
               .FirstOrDefault();

            if (cp != null)
            {
                return cp.descripcion;
            }
            else
            {
                return string.Empty;
            }
        }

    }
}
